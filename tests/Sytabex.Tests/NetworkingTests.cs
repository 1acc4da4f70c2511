/*
 * Tests SytabexApiClient, CircuitBreaker and ScreenshotUploader against a small HttpListener on
 * loopback that answers with whatever each test sets in Respond and keeps every request it
 * receives. Requests holds method, path, content type and body in arrival order, so a test can
 * check both what the client sent and how the client turned the reply into a SendResult, an error
 * message and a trade id. xUnit builds a new instance for each test and calls Dispose after it, so
 * every test gets its own listener and client. ThrowingHandler stands in for the network when a
 * test needs a send to fail before any request is made.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Sytabex.Networking;
using Sytabex.Screenshots;

namespace Sytabex.Tests;

public sealed class NetworkingTests : IDisposable
{
    private readonly Loopback _server = new();
    private readonly SytabexApiClient _client = new();

    /// <summary>
    /// BaseUrl ends with a slash, so appending api/v2 gives the /api/v2/... paths the tests check.
    /// </summary>
    public NetworkingTests() => _client.Configure(_server.BaseUrl + "api/v2", "key-1");

    public void Dispose()
    {
        _client.Dispose();
        _server.Dispose();
    }

    /// <summary>
    /// Rows, traced: a reversal's primary trade id is openedTradeId T2 rather than tradeId T1; an
    /// unknown status becomes ServerError naming that status; an empty or non-JSON error body falls
    /// back to "HTTP" plus the code; a JSON error body supplies its message.
    /// </summary>
    [Theory]
    [InlineData(200, "{\"ok\":true,\"status\":\"created\",\"tradeId\":\"T1\"}", SendResult.Created, null, "T1")]
    [InlineData(200, "{\"ok\":true,\"status\":\"duplicate\",\"tradeId\":\"T1\"}", SendResult.Duplicate, null, "T1")]
    [InlineData(200, "{\"ok\":true,\"status\":\"created\",\"tradeId\":\"T1\",\"effect\":\"reversal\",\"closedTradeId\":\"T1\",\"openedTradeId\":\"T2\"}",
        SendResult.Created, null, "T2")]
    [InlineData(200, "{\"ok\":true,\"status\":\"queued\"}", SendResult.ServerError, "Unknown status: queued", null)]
    [InlineData(400, "{\"message\":\"bad side\"}", SendResult.InvalidRequest, "bad side", null)]
    [InlineData(401, "", SendResult.Unauthorized, "HTTP 401", null)]
    [InlineData(403, "{\"message\":\"account not allowed\"}", SendResult.Forbidden, "account not allowed", null)]
    [InlineData(422, "{\"message\":\"unknown symbol\"}", SendResult.Unprocessable, "unknown symbol", null)]
    [InlineData(429, "", SendResult.RateLimited, "HTTP 429", null)]
    [InlineData(503, "not json", SendResult.ServerError, "HTTP 503", null)]
    public async Task SendExecution_MapsStatusToWhatTheDrainerActsOn(
        int status, string body, SendResult expected, string? message, string? primaryTradeId)
    {
        // The answer ignores method and path, so every request gets the row's status and body.
        _server.Respond = (_, _) => (status, body);

        var response = await _client.SendExecutionAsync("{\"executionId\":\"E1\"}");

        Assert.Equal(expected, response.Result);
        Assert.Equal(message, response.ErrorMessage);
        Assert.Equal(primaryTradeId, response.PrimaryTradeId);
        // Across the rows, IsAccepted is true exactly when a primary trade id was parsed.
        Assert.Equal(primaryTradeId is not null, response.IsAccepted);
        Assert.Equal(("POST", "/api/v2/executions"), (_server.Requests[0].Method, _server.Requests[0].Path));
    }

    [Theory]
    [InlineData("synced", SendResult.Created)]
    [InlineData("unchanged", SendResult.Unchanged)]
    [InlineData("no_open_trade", SendResult.NoOpenTrade)]
    [InlineData("ambiguous_trade", SendResult.AmbiguousTrade)]
    public async Task SendLevels_MapsOutcomeStatus(string status, SendResult expected)
    {
        _server.Respond = (_, _) => (200, $"{{\"ok\":true,\"status\":\"{status}\"}}");

        // The listener never reads the request body, so an empty JSON object is enough here.
        var (result, error) = await _client.SendLevelsAsync("{}");

        Assert.Equal(expected, result);
        Assert.Null(error);
    }

    [Fact]
    public async Task SendExecution_TimeoutIsRetryableNetworkError()
    {
        // The handler fails every send with TaskCanceledException, which the client reports as a
        // timeout; the URL below is never contacted.
        using var client = new SytabexApiClient(new ThrowingHandler(new TaskCanceledException("timeout")));
        client.Configure("http://127.0.0.1:9/api/v2", "key-1");

        var response = await client.SendExecutionAsync("{}");

        Assert.Equal(SendResult.NetworkError, response.Result);
        Assert.Equal("Request timed out", response.ErrorMessage);
    }

    [Fact]
    public async Task GetAccounts_DropsBlankIdsAndShowsNameWithId()
    {
        // The second account's id is only whitespace, so it is dropped.
        _server.Respond = (_, _) => (200,
            "{\"ok\":true,\"accounts\":[{\"id\":\"A12\",\"name\":\"Main\",\"currency\":\"USD\"},{\"id\":\" \",\"name\":\"Ghost\"}]}");

        var result = await _client.GetAccountsAsync();

        Assert.True(result.IsSuccess);
        var account = Assert.Single(result.Accounts);
        Assert.Equal("Main (A12)", account.DisplayName);
        // An account with no separate id suffix shows its name alone, as the Automatic entry does.
        Assert.Equal("Automatic", new ApiAccountSummary { Id = "__auto__", Name = "Automatic" }.DisplayName);
    }

    [Fact]
    public void CircuitBreaker_TripsOnConsecutiveAuthFailuresAndSuccessResets()
    {
        // Trace: two failures, then a success resets the count; two more leave it at 2, below 3; a
        // third in a row trips the breaker; a success clears it again.
        var breaker = new CircuitBreaker(3);
        breaker.RecordAuthFailure();
        breaker.RecordAuthFailure();
        breaker.RecordSuccess();
        breaker.RecordAuthFailure();
        breaker.RecordAuthFailure();
        Assert.False(breaker.IsTripped);

        breaker.RecordAuthFailure();
        Assert.True(breaker.IsTripped);

        breaker.RecordSuccess();
        Assert.False(breaker.IsTripped);
    }

    [Fact]
    public async Task Uploader_LeasesPutsThenRecords()
    {
        // The lease answer points uploadUrl back at this listener's /blob/1, so the PUT arrives
        // here too; any other path gets 404.
        _server.Respond = (method, path) => path switch
        {
            "/api/v2/screenshots/upload-url" => (200,
                $"{{\"ok\":true,\"uploadUrl\":\"{_server.BaseUrl}blob/1\",\"blobPath\":\"shots/1.png\",\"uploadId\":\"U1\"}}"),
            "/blob/1" when method == "PUT" => (201, ""),
            "/api/v2/screenshots/record" => (200, "{\"ok\":true}"),
            _ => (404, ""),
        };
        // Arbitrary bytes; the test checks that the PUT carries them unchanged and that the record
        // reports their length, 7.
        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
        using var uploader = new ScreenshotUploader(_client, _ => { }, _ => { });

        var result = await uploader.UploadAsync(png, "T1", ScreenshotTrigger.Entry, "-d1", CancellationToken.None);

        Assert.Equal(SendResult.Created, result);
        // The order is fixed: lease the upload URL, PUT the bytes, then record the upload.
        Assert.Equal(new[] { "/api/v2/screenshots/upload-url", "/blob/1", "/api/v2/screenshots/record" },
            _server.Requests.Select(r => r.Path));
        var put = _server.Requests[1];
        Assert.Equal(("PUT", "image/png"), (put.Method, put.ContentType));
        Assert.Equal(png, put.Body);
        // The record body links the lease's uploadId and blobPath to the trade and gives the byte
        // count.
        using var record = JsonDocument.Parse(_server.Requests[2].Body);
        Assert.Equal("U1", record.RootElement.GetProperty("uploadId").GetString());
        Assert.Equal("shots/1.png", record.RootElement.GetProperty("blobPath").GetString());
        Assert.Equal("T1", record.RootElement.GetProperty("tradeId").GetString());
        Assert.Equal(png.Length, record.RootElement.GetProperty("size").GetInt32());
    }

    [Theory]
    [InlineData(401, 500, SendResult.Unauthorized, 1)]
    [InlineData(200, 500, SendResult.ServerError, 2)]
    public async Task Uploader_StopsAtTheFailedStep(int leaseStatus, int putStatus, SendResult expected, int requests)
    {
        // The lease gets the same body whatever its status, so only the status decides the
        // outcome: a 401 lease stops after 1 request, while a 200 lease followed by a failed PUT
        // stops after 2, with nothing recorded.
        _server.Respond = (method, path) => method == "PUT"
            ? (putStatus, "")
            : (leaseStatus, $"{{\"ok\":true,\"uploadUrl\":\"{_server.BaseUrl}blob/1\",\"blobPath\":\"b\",\"uploadId\":\"U1\"}}");
        using var uploader = new ScreenshotUploader(_client, _ => { }, _ => { });

        var result = await uploader.UploadAsync(new byte[] { 1 }, "T1", ScreenshotTrigger.Exit, "", CancellationToken.None);

        // An auth failure must stay one so the drainer pauses; a failed PUT is retried by the
        // drainer and never recorded.
        Assert.Equal(expected, result);
        Assert.Equal(requests, _server.Requests.Count);
    }

    /// <summary>
    /// Every send fails with the given exception, so the client's error mapping runs without any
    /// socket.
    /// </summary>
    private sealed class ThrowingHandler(Exception exception) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromException<HttpResponseMessage>(exception);
    }

    /// <summary>
    /// HttpListener on a free 127.0.0.1 port; records each request and answers from Respond.
    /// </summary>
    private sealed class Loopback : IDisposable
    {
        private readonly HttpListener _listener = new();

        public Loopback()
        {
            // A TcpListener on port 0 gets a free port from the OS and is stopped so that
            // HttpListener can bind to the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            // The serve loop runs in the background for the life of the instance.
            _ = Task.Run(ServeAsync);
        }

        public string BaseUrl { get; }
        public Func<string, string, (int Status, string Body)> Respond { get; set; } = (_, _) => (404, "");
        public List<(string Method, string Path, string? ContentType, byte[] Body)> Requests { get; } = new();

        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose closes the listener, and the loop then ends.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }

                using var body = new MemoryStream();
                // The body is read in full before the request is logged, so Requests holds
                // complete bodies.
                await context.Request.InputStream.CopyToAsync(body);
                var path = context.Request.Url!.AbsolutePath;
                Requests.Add((context.Request.HttpMethod, path, context.Request.ContentType, body.ToArray()));
                var (status, text) = Respond(context.Request.HttpMethod, path);
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(text));
                // Closing the response sends it and lets the loop accept the next request.
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
