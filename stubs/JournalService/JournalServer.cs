// Stand-in for the trading-journal web service: a loopback HTTP server under /api/v2 that keeps
// keys, accounts, net positions, trades, protective levels and screenshot uploads in memory and
// prints one line per request with what it decided.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace JournalService;

public sealed class JournalServer : IAsyncDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly WebApplication _app;
    private readonly IReadOnlyDictionary<string, string[]> _keys;
    // One lock for all state: requests are few and each touches several maps.
    private readonly object _gate = new();
    private readonly List<string> _lines = new();
    private readonly Dictionary<(string Key, string SourceAccountId), string> _brokerAccounts = new();
    private readonly Dictionary<(string Account, string Symbol), Position> _positions = new();
    private readonly Dictionary<(string Account, string ExecutionId), Outcome> _executions = new();
    private readonly Dictionary<string, string> _tradeAccounts = new();
    private readonly Dictionary<string, Upload> _uploads = new();
    private int _lastTrade;
    private int _lastUpload;

    private JournalServer(WebApplication app, IReadOnlyDictionary<string, string[]> keys)
    {
        _app = app;
        _keys = keys;
    }

    /// <summary>http://127.0.0.1:&lt;port&gt;/api/v2, with the port actually bound.</summary>
    public string ApiBaseUrl { get; private set; } = "";

    public IReadOnlyList<string> Lines
    {
        get { lock (_lines) return _lines.ToArray(); }
    }

    public static async Task<JournalServer> StartAsync(
        IReadOnlyDictionary<string, string[]> keys, string urls = "http://127.0.0.1:0")
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(urls);
        builder.Logging.ClearProviders();
        var server = new JournalServer(builder.Build(), keys);
        server.MapRoutes();
        await server._app.StartAsync();
        server.ApiBaseUrl = server._app.Urls.First().TrimEnd('/') + "/api/v2";
        return server;
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private void MapRoutes()
    {
        Map("GET", "health", (_, _, _) => new Reply(200, new { ok = true }, "-> ok"));
        Map("GET", "accounts", (key, _, _) => new Reply(200,
            new { ok = true, accounts = _keys[key].Select(id => new { id, name = "Account " + id, currency = "USD" }) },
            "-> " + string.Join(", ", _keys[key])));
        Map("POST", "broker-accounts/announce", Announce);
        Map("POST", "executions", PostExecution);
        Map("POST", "levels", PostLevels);
        Map("POST", "screenshots/upload-url", UploadUrl);
        Map("POST", "screenshots/record", RecordScreenshot);

        // The handed-out upload URL carries no bearer key, like a pre-signed storage URL; the
        // upload id is the permission.
        _app.MapPut("/uploads/{uploadId}", async (HttpContext ctx, string uploadId) =>
        {
            using var bytes = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(bytes);
            Reply reply;
            lock (_gate)
            {
                if (!_uploads.TryGetValue(uploadId, out var upload))
                {
                    reply = Fail(404, "Unknown upload " + uploadId);
                }
                else
                {
                    upload.Bytes = bytes.ToArray();
                    reply = new Reply(200, new { ok = true }, $"-> stored {upload.Bytes.Length} bytes for {upload.BlobPath}");
                }
            }

            return Send("PUT uploads/" + uploadId, reply);
        });
    }

    private void Map(string method, string route, Func<string, JsonObject, HttpContext, Reply> handler)
    {
        _app.MapMethods("/api/v2/" + route, new[] { method }, async (HttpContext ctx) =>
        {
            var header = ctx.Request.Headers.Authorization.ToString();
            var key = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..].Trim() : "";
            if (!_keys.ContainsKey(key))
                return Send($"{method} {route}", Fail(401, "Missing or unknown API key"));

            JsonObject? body = new JsonObject();
            if (method == "POST")
            {
                var text = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
                try
                {
                    body = JsonNode.Parse(text) as JsonObject;
                }
                catch (JsonException)
                {
                    body = null;
                }

                if (body is null)
                    return Send($"{method} {route}", Fail(400, "Body is not a JSON object"));
            }

            Reply reply;
            lock (_gate)
                reply = handler(key, body, ctx);
            return Send($"{method} {route}", reply);
        });
    }

    private IResult Send(string request, Reply reply)
    {
        var line = request + " " + reply.Line;
        lock (_lines)
            _lines.Add(line);
        Console.WriteLine(line);
        return Results.Json(reply.Body, JsonOptions, statusCode: reply.Status);
    }

    private Reply Announce(string key, JsonObject body, HttpContext ctx)
    {
        if (Text(body, "sourceAccountId") is not { } source)
            return Fail(400, "Missing sourceAccountId");

        // A broker account named like one of the key's journal accounts maps to it; any other
        // maps to the key's first account.
        var accounts = _keys[key];
        var account = accounts.FirstOrDefault(id => string.Equals(id, source, StringComparison.OrdinalIgnoreCase))
            ?? accounts.FirstOrDefault();
        if (account is null)
            return Fail(403, "This key has no accounts");

        _brokerAccounts[(key, source)] = account;
        return new Reply(200, new { ok = true }, $"{source} -> mapped to {account}");
    }

    private Reply PostExecution(string key, JsonObject body, HttpContext ctx)
    {
        if (Missing(body, ["source", "mode", "executionId", "symbol", "side"], ["quantity", "price", "executedAt"]) is { } missing)
            return missing;
        if (Route(key, body, out var account) is { } denied)
            return denied;

        var executionId = Text(body, "executionId")!;
        var symbol = Text(body, "symbol")!;
        var side = Text(body, "side")!;
        var quantity = Number(body, "quantity")!.Value;
        var detail = Invariant($"{account} {symbol} {side} {quantity}@{Number(body, "price")}");
        if (side is not ("buy" or "sell"))
            return Fail(422, "side must be buy or sell");
        if (quantity <= 0 || Number(body, "price") <= 0 || Number(body, "executedAt") <= 0)
            return Fail(422, "quantity, price and executedAt must be positive");

        if (_executions.TryGetValue((account, executionId), out var prior))
            return ExecutionReply("duplicate", prior, $"{detail} -> duplicate of {executionId}, trade {prior.TradeId}");

        var signed = side == "buy" ? quantity : -quantity;
        var positionKey = (account, symbol.ToUpperInvariant());
        _positions.TryGetValue(positionKey, out var position);
        Outcome outcome;
        if (position is null)
        {
            position = Open(positionKey, signed);
            outcome = new Outcome(position.TradeId, "open");
        }
        else if (Math.Sign(position.Quantity) == Math.Sign(signed))
        {
            position.Quantity += signed;
            outcome = new Outcome(position.TradeId, "add");
        }
        else if (Math.Abs(signed) < Math.Abs(position.Quantity))
        {
            position.Quantity += signed;
            outcome = new Outcome(position.TradeId, "reduce");
        }
        else if (Math.Abs(signed) == Math.Abs(position.Quantity))
        {
            _positions.Remove(positionKey);
            position.Quantity = 0;
            outcome = new Outcome(position.TradeId, "close");
        }
        else
        {
            // The fill is booked in two parts: the closing part on the old trade, the rest on a
            // new trade in the other direction.
            var opened = Open(positionKey, position.Quantity + signed);
            outcome = new Outcome(opened.TradeId, "reversal",
                position.TradeId, executionId + ":close", opened.TradeId, executionId + ":open");
            position = opened;
        }

        _executions[(account, executionId)] = outcome;
        var decision = outcome.Effect == "reversal"
            ? $"created reversal: closed trade {outcome.ClosedTradeId}, opened trade {outcome.OpenedTradeId}"
            : $"created trade {outcome.TradeId} ({outcome.Effect})";
        return ExecutionReply("created", outcome, Invariant($"{detail} -> {decision}, net {position.Quantity}"));
    }

    private Reply PostLevels(string key, JsonObject body, HttpContext ctx)
    {
        if (body["events"] is not JsonArray events || Text(body, "source") is null)
            return Fail(400, "Missing events or source");
        if (Route(key, body, out var account) is { } denied)
            return denied;

        var parsed = new List<(string Symbol, string LevelId, string Status, string Shape)>();
        foreach (var node in events)
        {
            if (node is not JsonObject item
                || Text(item, "externalLevelId") is not { } levelId
                || (Text(item, "symbol") ?? Text(item, "rawSymbol")) is not { } symbol
                || Text(item, "status") is not { } status)
            {
                return Fail(400, "Each event needs externalLevelId, symbol and status");
            }

            if (status is not ("active" or "canceled" or "filled"))
                return Fail(422, "Unknown level status " + status);
            var shape = Invariant($"{Text(item, "orderType")} {Text(item, "orderDirection")} {Number(item, "quantity")} price={Number(item, "price")} trigger={Number(item, "triggerPrice")}");
            parsed.Add((symbol.ToUpperInvariant(), levelId, status, shape));
        }

        // The batch is applied whole or not at all, because the client keeps or drops it whole.
        var tradeless = parsed.FirstOrDefault(level => !_positions.ContainsKey((account, level.Symbol))).Symbol;
        if (tradeless is not null)
            return new Reply(200, new { ok = true, status = "no_open_trade" }, $"{account} {parsed.Count} event(s) -> no_open_trade ({tradeless} has no open trade)");

        var changes = new List<string>();
        foreach (var level in parsed)
        {
            var position = _positions[(account, level.Symbol)];
            var changed = level.Status == "active"
                ? !position.Levels.TryGetValue(level.LevelId, out var held) || held != level.Shape
                : position.Levels.Remove(level.LevelId);
            if (level.Status == "active")
                position.Levels[level.LevelId] = level.Shape;
            if (changed)
                changes.Add($"{position.TradeId} {level.LevelId} {level.Status} {(level.Status == "active" ? level.Shape : "")}".TrimEnd());
        }

        var result = changes.Count > 0 ? "synced" : "unchanged";
        return new Reply(200, new { ok = true, status = result },
            $"{account} {parsed.Count} event(s) -> {result}" + (changes.Count > 0 ? ": " + string.Join("; ", changes) : ""));
    }

    private Reply UploadUrl(string key, JsonObject body, HttpContext ctx)
    {
        if (Missing(body, ["tradeId", "filename", "contentType"], ["size"]) is { } missing)
            return missing;
        var tradeId = Text(body, "tradeId")!;
        if (Number(body, "size") <= 0)
            return Fail(422, "size must be positive");
        if (!_tradeAccounts.TryGetValue(tradeId, out var account))
            return Fail(422, "Unknown trade " + tradeId);
        if (!_keys[key].Contains(account))
            return Fail(403, $"Trade {tradeId} belongs to an account this key may not use");

        var uploadId = "U-" + ++_lastUpload;
        var blobPath = $"{account}/{tradeId}/{uploadId}-{Text(body, "filename")}";
        _uploads[uploadId] = new Upload(key, tradeId, blobPath);
        var uploadUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}/uploads/{uploadId}";
        return new Reply(200, new { ok = true, uploadUrl, blobPath, uploadId }, $"{tradeId} -> lease {uploadId} {uploadUrl}");
    }

    private Reply RecordScreenshot(string key, JsonObject body, HttpContext ctx)
    {
        if (Missing(body, ["tradeId", "uploadId", "blobPath", "filename", "contentType"], ["size"]) is { } missing)
            return missing;
        var uploadId = Text(body, "uploadId")!;
        if (!_uploads.TryGetValue(uploadId, out var upload)
            || upload.Key != key
            || upload.TradeId != Text(body, "tradeId")
            || upload.BlobPath != Text(body, "blobPath"))
        {
            return Fail(422, $"Upload {uploadId} was not handed out for this trade and path");
        }

        if (upload.Bytes is null)
            return Fail(422, $"Upload {uploadId} has not been received");
        return new Reply(200, new { ok = true }, $"{upload.TradeId} {uploadId} -> recorded {upload.Bytes.Length} bytes at {upload.BlobPath}");
    }

    /// <summary>
    /// Manual sends name the journal account; automatic sends name the broker account, which goes
    /// to the account it was announced for, else the key's first account.
    /// </summary>
    private Reply? Route(string key, JsonObject body, out string account)
    {
        var accounts = _keys[key];
        if (Text(body, "accountId") is { } accountId)
        {
            account = accountId;
            return accounts.Contains(accountId) ? null : Fail(403, $"Account {accountId} is not allowed for this key");
        }

        if (Text(body, "sourceAccountId") is not { } source)
        {
            account = "";
            return Fail(400, "Missing accountId or sourceAccountId");
        }

        account = _brokerAccounts.GetValueOrDefault((key, source)) ?? accounts.FirstOrDefault() ?? "";
        return account.Length > 0 ? null : Fail(403, "This key has no accounts");
    }

    private Position Open((string Account, string Symbol) positionKey, decimal quantity)
    {
        var position = new Position("T-" + ++_lastTrade) { Quantity = quantity };
        _positions[positionKey] = position;
        _tradeAccounts[position.TradeId] = positionKey.Account;
        return position;
    }

    private static Reply ExecutionReply(string status, Outcome outcome, string line) => new(200, new
    {
        ok = true,
        status,
        outcome.TradeId,
        outcome.Effect,
        outcome.ClosedTradeId,
        outcome.ClosedExecutionId,
        outcome.OpenedTradeId,
        outcome.OpenedExecutionId,
    }, line);

    /// <summary>
    /// A 400 naming the first text or number field that is absent or of the wrong type, else null.
    /// </summary>
    private static Reply? Missing(JsonObject body, string[] texts, string[] numbers)
    {
        var missing = texts.FirstOrDefault(name => Text(body, name) is null)
            ?? numbers.FirstOrDefault(name => Number(body, name) is null);
        return missing is null ? null : Fail(400, "Missing or mistyped field " + missing);
    }

    private static Reply Fail(int status, string message) => new(status, new { ok = false, message }, $"-> {status} {message}");

    private static string? Text(JsonObject body, string name) =>
        body[name] is JsonValue value && value.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text) ? text : null;

    private static decimal? Number(JsonObject body, string name) =>
        body[name] is JsonValue value && value.TryGetValue<decimal>(out var number) ? number : null;

    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);

    private sealed record Reply(int Status, object Body, string Line);

    private sealed record Outcome(string TradeId, string Effect, string? ClosedTradeId = null,
        string? ClosedExecutionId = null, string? OpenedTradeId = null, string? OpenedExecutionId = null);

    private sealed class Position(string tradeId)
    {
        public string TradeId { get; } = tradeId;
        public decimal Quantity { get; set; }
        // Held protective levels of this trade: level id -> what defines it.
        public Dictionary<string, string> Levels { get; } = new();
    }

    private sealed class Upload(string key, string tradeId, string blobPath)
    {
        public string Key { get; } = key;
        public string TradeId { get; } = tradeId;
        public string BlobPath { get; } = blobPath;
        public byte[]? Bytes { get; set; }
    }
}
