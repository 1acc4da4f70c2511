/*
 * Runs SytabexApiClient against a real journal server on loopback, where key-a may use ACC-1 and
 * ACC-2 and key-b may use ACC-3, and the client always sends with key-a. The tests cover how
 * executions net into trades per account and symbol, how level batches resolve against the open
 * trade, how a key limits accounts, and how auto-routed fills pick an account. Fill and Levels
 * build request bodies and return the server's parsed answer, so each test reads like a sequence
 * of journal calls.
 */
using System.Text.Json;
using JournalService;
using Sytabex.Core;
using Sytabex.Networking;

namespace Sytabex.Tests;

/// <summary>
/// xUnit builds a new instance for each test and calls InitializeAsync before it and DisposeAsync
/// after it, so each test starts from an empty server with no trades.
/// </summary>
public sealed class JournalServiceTests : IAsyncLifetime
{
    private JournalServer _server = null!;
    private readonly SytabexApiClient _client = new();

    public async Task InitializeAsync()
    {
        _server = await JournalServer.StartAsync(new Dictionary<string, string[]>
        {
            ["key-a"] = new[] { "ACC-1", "ACC-2" },
            ["key-b"] = new[] { "ACC-3" },
        });
        _client.Configure(_server.ApiBaseUrl, "key-a");
    }

    public async Task DisposeAsync()
    {
        _client.Dispose();
        await _server.DisposeAsync();
    }

    [Fact]
    public async Task Executions_NetPerAccountAndSymbol_GiveTradeIds()
    {
        // Net ES position: e1 +1 opens, e2 +2 adds (3), e4 -1 reduces (2), the repeated e4 changes
        // nothing, e5 -4 reverses (2 - 4 = -2), e6 +2 closes (0), and e7 +1 opens a new trade; e3
        // on NQ is tracked apart from ES.
        var open = await Fill("e1", "buy", 1);
        var add = await Fill("e2", "buy", 2);
        var otherSymbol = await Fill("e3", "buy", 1, symbol: "NQ");
        var reduce = await Fill("e4", "sell", 1);
        var duplicate = await Fill("e4", "sell", 1);
        var reversal = await Fill("e5", "sell", 4);
        var close = await Fill("e6", "buy", 2);
        var reopen = await Fill("e7", "buy", 1);

        Assert.Equal((SendResult.Created, "open"), (open.Result, open.Effect));
        Assert.Equal((SendResult.Created, "add", open.TradeId), (add.Result, add.Effect, add.TradeId));
        Assert.Equal("open", otherSymbol.Effect);
        Assert.NotEqual(open.TradeId, otherSymbol.TradeId);
        Assert.Equal(("reduce", open.TradeId), (reduce.Effect, reduce.TradeId));
        // A resent fill changes nothing and names the same trade.
        Assert.Equal((SendResult.Duplicate, "reduce", open.TradeId), (duplicate.Result, duplicate.Effect, duplicate.TradeId));
        // Net 2 long, sell 4: the long trade closes and a 2 short trade opens.
        Assert.True(reversal.IsReversal);
        Assert.Equal(open.TradeId, reversal.ClosedTradeId);
        Assert.NotNull(reversal.ClosedExecutionId);
        Assert.NotNull(reversal.OpenedExecutionId);
        Assert.DoesNotContain(reversal.OpenedTradeId, new[] { open.TradeId, otherSymbol.TradeId });
        // After a reversal the primary trade is the newly opened short, not the long trade that
        // closed.
        Assert.Equal(reversal.OpenedTradeId, reversal.PrimaryTradeId);
        // The buy of 2 brings the short from -2 to 0, so it closes the trade the reversal opened.
        Assert.Equal(("close", reversal.OpenedTradeId), (close.Effect, close.TradeId));
        Assert.Equal("open", reopen.Effect);
        Assert.DoesNotContain(reopen.TradeId, new[] { open.TradeId, reversal.OpenedTradeId });
    }

    [Fact]
    public async Task Levels_ReportSyncedUnchangedAndNoOpenTrade_AgainstTheOpenTrade()
    {
        // No fill has been sent yet, so there is no trade to attach the level to.
        Assert.Equal(SendResult.NoOpenTrade, await Levels(Level("L1", "active", 4990)));
        await Fill("e1", "buy", 1);

        Assert.Equal(SendResult.Created, await Levels(Level("L1", "active", 4990)));
        // The same level id, status and trigger produce the same event id, and the server reports
        // no change.
        Assert.Equal(SendResult.Unchanged, await Levels(Level("L1", "active", 4990)));
        // A new trigger gives a new EventId, so the moved level counts as a new sync.
        Assert.Equal(SendResult.Created, await Levels(Level("L1", "active", 4995)));
        // A batch with one symbol lacking a trade is held back whole.
        Assert.Equal(SendResult.NoOpenTrade, await Levels(Level("L2", "active", 20000, "NQ"), Level("L1", "canceled", 4995)));
        // Once the NQ level is left out, the same cancel goes through.
        Assert.Equal(SendResult.Created, await Levels(Level("L1", "canceled", 4995)));
        Assert.Equal(SendResult.Unchanged, await Levels(Level("L1", "canceled", 4995)));

        // Closing the position leaves no trade for its levels.
        await Fill("e2", "sell", 1);
        // The sell takes the net position from 1 to 0, so the new level has no open trade.
        Assert.Equal(SendResult.NoOpenTrade, await Levels(Level("L3", "active", 4980)));
    }

    [Fact]
    public async Task Keys_LimitAccounts()
    {
        var accounts = await _client.GetAccountsAsync();
        // Accounts come back in the order the key lists them.
        Assert.Equal(new[] { "ACC-1", "ACC-2" }, accounts.Accounts.Select(account => account.Id));
        // ACC-3 belongs to key-b, so key-a is forbidden from sending to it.
        Assert.Equal(SendResult.Forbidden, (await Fill("e1", "buy", 1, account: "ACC-3")).Result);
        Assert.Equal(SendResult.Forbidden, await Levels(new[] { Level("L1", "active", 4990) }, "ACC-3", auto: false));

        using var stranger = new SytabexApiClient();
        stranger.Configure(_server.ApiBaseUrl, "unknown-key");
        Assert.Equal(SendResult.Unauthorized, (await stranger.GetAccountsAsync()).Result);
        // The health check reports the raw 401 status for an unknown key.
        Assert.Equal(401, (await stranger.HealthCheckAsync()).StatusCode);
    }

    [Fact]
    public async Task AutoRouting_UsesTheAnnouncedAccount_ElseTheKeysFirst()
    {
        // The announce body is serialized with the client's ApiJson options, unlike Fill's
        // dictionary body.
        var announce = JsonSerializer.Serialize(new AnnounceAccountRequest { SourceAccountId = "ACC-2" }, ApiJson.Options);
        Assert.Equal(SendResult.Created, (await _client.AnnounceBrokerAccountAsync(announce)).Result);

        await Fill("e1", "buy", 1, account: "ACC-2", auto: true);
        // SIM-9 was never announced, so this fill goes to key-a's first account, ACC-1.
        await Fill("e2", "buy", 1, account: "SIM-9", auto: true);

        // Each fill opened a trade on the account it was routed to.
        Assert.Equal(SendResult.Created, await Levels(new[] { Level("L1", "active", 4990) }, "ACC-2", auto: false));
        Assert.Equal(SendResult.Created, await Levels(new[] { Level("L2", "active", 4990) }, "ACC-1", auto: false));
    }

    private Task<ExecutionAcceptedResponse> Fill(string executionId, string side, decimal quantity,
        string symbol = "ES", string account = "ACC-1", bool auto = false)
    {
        // With auto set, the account is sent as sourceAccountId for the server to route; price and
        // time are fixed, so executionId, side, quantity and symbol are what separate fills.
        var body = new Dictionary<string, object>
        {
            [auto ? "sourceAccountId" : "accountId"] = account,
            ["source"] = "atas",
            ["mode"] = "live",
            ["executionId"] = executionId,
            ["symbol"] = symbol,
            ["side"] = side,
            ["quantity"] = quantity,
            ["price"] = 5000.25m,
            ["executedAt"] = 1_700_000_000_000L,
        };
        return _client.SendExecutionAsync(JsonSerializer.Serialize(body));
    }

    /// <summary>
    /// Levels go to ACC-1 with an explicit account unless a test names another account.
    /// </summary>
    private Task<SendResult> Levels(params LevelEventData[] events) => Levels(events, "ACC-1", auto: false);

    private async Task<SendResult> Levels(LevelEventData[] events, string account, bool auto) =>
        (await _client.SendLevelsAsync(LevelPayloadFactory.BuildJson(events, account, "atas", auto))).Result;

    /// <summary>
    /// EventId joins level id, status and trigger, so any change to one of them makes a new event
    /// id.
    /// </summary>
    private static LevelEventData Level(string levelId, string status, decimal trigger, string symbol = "ES") => new()
    {
        EventId = $"{levelId}:{status}:{trigger}",
        OccurredAt = 1_700_000_000_000L,
        RawSymbol = symbol + "Z5",
        Symbol = symbol,
        ExternalLevelId = levelId,
        OrderDirection = "sell",
        OrderType = "stop",
        TriggerPrice = trigger,
        Quantity = 1,
        Status = status,
    };
}
