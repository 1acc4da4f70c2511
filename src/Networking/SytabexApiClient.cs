/*
 * Wraps one HttpClient for every call made to the Sytabex API: health, account discovery,
 * executions, levels, broker-account announcements and the two-step screenshot upload. Configure
 * must run before any request, because each call resolves its relative path against the stored
 * base address and relies on the bearer header that Configure sets. Every call follows the same
 * shape. It sends, reads the body as text and traces both to the optional debug logger. It then
 * turns the HTTP status and JSON body into a SendResult and message through MapResponse,
 * MapLevelsResponse or MapErrorResponse. Timeouts and transport failures also come back as
 * results; only cancellation by the caller's token leaves as an exception.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Sytabex.Networking;

public sealed class SytabexApiClient : IDisposable
{
    /// <summary>
    /// Shared for the client's lifetime. The 10-second Timeout applies per request and surfaces as
    /// a TaskCanceledException, which the methods report as "Request timed out".
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Null until Configure runs. Requests dereference it with the ! operator, so a call made
    /// before Configure fails while building its Uri inside the try and comes back through the
    /// general catch as an "Unexpected error".
    /// </summary>
    private Uri? _baseAddress;
    /// <summary>
    /// Optional trace sink; payloads and response bodies are written to it verbatim.
    /// </summary>
    private Action<string>? _debugLog;

    public SytabexApiClient()
    {
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        _http.DefaultRequestHeaders.Add("User-Agent", "Sytabex-ATAS/1.0");
    }

    /// <summary>
    /// Builds the HttpClient over the given handler with the same timeout and User-Agent as the
    /// public constructor. As HttpClient does by default, disposing this client also disposes that
    /// handler.
    /// </summary>
    internal SytabexApiClient(HttpMessageHandler handler)
    {
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
        _http.DefaultRequestHeaders.Add("User-Agent", "Sytabex-ATAS/1.0");
    }

    public void Configure(string baseUrl, string apiKey)
    {
        // Forces exactly one trailing slash; without it a base path's last segment would be
        // replaced by relative paths like "executions". The base is kept in a field because
        // HttpClient.BaseAddress cannot change once a request has been sent.
        var normalizedBase = baseUrl.TrimEnd('/') + "/";
        _baseAddress = new Uri(normalizedBase);
        // Set on the shared default headers, so every later request carries this key; calling
        // Configure again replaces both base and key.
        _http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", apiKey);
        _debugLog?.Invoke("Configured API client for " + normalizedBase);
    }

    public void SetDebugLogger(Action<string>? debugLog)
    {
        _debugLog = debugLog;
    }

    public async Task<(bool Success, string? Error, int? StatusCode)> HealthCheckAsync(
        CancellationToken ct = default)
    {
        try
        {
            _debugLog?.Invoke("HTTP GET health");
            // The relative name is appended to the base path: a base path ending in "/api/"
            // resolves to "/api/health".
            var response = await _http.GetAsync(new Uri(_baseAddress!, "health"), ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            _debugLog?.Invoke($"HTTP health response {(int)response.StatusCode}: {body}");

            if (!response.IsSuccessStatusCode)
            {
                // Uses the server's error message when the body parses as an error object,
                // otherwise text such as "HTTP 503".
                var message = TryParseError(body);
                return (false, message ?? $"HTTP {(int)response.StatusCode}",
                    (int)response.StatusCode);
            }

            var health = JsonSerializer.Deserialize<HealthResponse>(body, ApiJson.Options);
            // Ok is compared with true, so a missing or false value counts as failure. The status
            // reported on this path is the literal 200 even when the reply was another 2xx code.
            if (health is null || health.Ok != true)
                return (false, "Unexpected response", 200);

            return (true, null, 200);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Caller cancellation is rethrown untouched. This clause must come before the
            // TaskCanceledException one, because TaskCanceledException derives from
            // OperationCanceledException. The next clause treats any cancellation the caller did
            // not request as the HttpClient Timeout.
            throw;
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the caller's token is not cancelled, so it is treated as the
            // 10-second Timeout elapsing.
            _debugLog?.Invoke("HTTP health request timed out");
            return (false, "Request timed out", null);
        }
        catch (HttpRequestException ex)
        {
            _debugLog?.Invoke($"HTTP health request failed: {ex}");
            return (false, ex.Message, null);
        }
        catch (Exception ex)
        {
            // Catches everything else, including a JsonException from an unparseable success body
            // and the missing base address case.
            _debugLog?.Invoke($"HTTP health unexpected failure: {ex}");
            return (false, "Unexpected error: " + ex.Message, null);
        }
    }

    public async Task<AccountDiscoveryResponse> GetAccountsAsync(CancellationToken ct = default)
    {
        try
        {
            _debugLog?.Invoke("HTTP GET accounts");
            var response = await _http.GetAsync(new Uri(_baseAddress!, "accounts"), ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            _debugLog?.Invoke($"HTTP accounts response {(int)response.StatusCode}: {body}");

            // Only exactly 200 is parsed. Any other 2xx code falls through to MapErrorResponse and
            // comes back as ServerError.
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                var accounts = JsonSerializer.Deserialize<AccountsResponse>(body, ApiJson.Options);
                if (accounts is not null && accounts.Ok)
                {
                    // Created doubles as the success marker for discovery. Accounts with a blank
                    // Id are dropped, so Ok can be true with an empty list.
                    return new AccountDiscoveryResponse
                    {
                        Ok = true,
                        Result = SendResult.Created,
                        Accounts = accounts.Accounts
                            .Where(account => !string.IsNullOrWhiteSpace(account.Id))
                            .ToList(),
                    };
                }

                // A 200 whose body is JSON null or lacks ok true is reported as ServerError.
                return new AccountDiscoveryResponse
                {
                    Result = SendResult.ServerError,
                    ErrorMessage = "Unexpected 200 response",
                };
            }

            var (acctResult, acctErr) = MapErrorResponse(response, body);
            return new AccountDiscoveryResponse { Result = acctResult, ErrorMessage = acctErr };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            _debugLog?.Invoke("HTTP accounts request timed out");
            return new AccountDiscoveryResponse
            {
                Result = SendResult.NetworkError,
                ErrorMessage = "Request timed out",
            };
        }
        catch (HttpRequestException ex)
        {
            _debugLog?.Invoke($"HTTP accounts request failed: {ex}");
            return new AccountDiscoveryResponse
            {
                Result = SendResult.NetworkError,
                ErrorMessage = ex.Message,
            };
        }
        catch (Exception ex)
        {
            _debugLog?.Invoke($"HTTP accounts unexpected failure: {ex}");
            return new AccountDiscoveryResponse
            {
                Result = SendResult.NetworkError,
                ErrorMessage = "Unexpected error: " + ex.Message,
            };
        }
    }

    internal async Task<ExecutionAcceptedResponse> SendExecutionAsync(
        string payloadJson, CancellationToken ct = default)
    {
        try
        {
            // The full execution JSON goes to the debug log before sending.
            _debugLog?.Invoke("HTTP POST executions payload: " + payloadJson);
            using var content = new StringContent(payloadJson, Encoding.UTF8, "application/json");
            var response = await _http.PostAsync(new Uri(_baseAddress!, "executions"), content, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            _debugLog?.Invoke($"HTTP executions response {(int)response.StatusCode}: {body}");

            // Non-2xx replies do not throw here. Only a JSON parse error inside MapResponse
            // reaches the catch blocks, as an "Unexpected error" NetworkError.
            return MapResponse(response, body);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            _debugLog?.Invoke("HTTP executions request timed out");
            return new ExecutionAcceptedResponse
            {
                Result = SendResult.NetworkError,
                ErrorMessage = "Request timed out",
            };
        }
        catch (HttpRequestException ex)
        {
            _debugLog?.Invoke($"HTTP executions request failed: {ex}");
            return new ExecutionAcceptedResponse
            {
                Result = SendResult.NetworkError,
                ErrorMessage = ex.Message,
            };
        }
        catch (Exception ex)
        {
            _debugLog?.Invoke($"HTTP executions unexpected failure: {ex}");
            return new ExecutionAcceptedResponse
            {
                Result = SendResult.NetworkError,
                ErrorMessage = "Unexpected error: " + ex.Message,
            };
        }
    }

    /// <summary>
    /// Level replies go through MapLevelsResponse, where several success statuses map to results
    /// other than Created.
    /// </summary>
    public async Task<(SendResult Result, string? ErrorMessage)> SendLevelsAsync(
        string payloadJson, CancellationToken ct = default)
    {
        try
        {
            _debugLog?.Invoke("HTTP POST levels payload: " + payloadJson);
            using var content = new StringContent(payloadJson, Encoding.UTF8, "application/json");
            var response = await _http.PostAsync(new Uri(_baseAddress!, "levels"), content, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            _debugLog?.Invoke($"HTTP levels response {(int)response.StatusCode}: {body}");

            return MapLevelsResponse(response, body);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            _debugLog?.Invoke("HTTP levels request timed out");
            return (SendResult.NetworkError, "Request timed out");
        }
        catch (HttpRequestException ex)
        {
            _debugLog?.Invoke($"HTTP levels request failed: {ex}");
            return (SendResult.NetworkError, ex.Message);
        }
        catch (Exception ex)
        {
            _debugLog?.Invoke($"HTTP levels unexpected failure: {ex}");
            return (SendResult.NetworkError, "Unexpected error: " + ex.Message);
        }
    }

    internal async Task<(SendResult Result, string? ErrorMessage)> AnnounceBrokerAccountAsync(
        string payloadJson, CancellationToken ct = default)
    {
        try
        {
            _debugLog?.Invoke("HTTP POST broker-accounts/announce payload: " + payloadJson);
            using var content = new StringContent(payloadJson, Encoding.UTF8, "application/json");
            var response = await _http.PostAsync(new Uri(_baseAddress!, "broker-accounts/announce"), content, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            _debugLog?.Invoke($"HTTP broker-accounts/announce response {(int)response.StatusCode}: {body}");

            // Any success status counts as confirmation. Anything else routes
            // through MapErrorResponse to surface the HTTP status as a
            // SendResult + message.
            if (response.IsSuccessStatusCode)
                return (SendResult.Created, null);

            return MapErrorResponse(response, body);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            _debugLog?.Invoke("HTTP broker-accounts/announce request timed out");
            return (SendResult.NetworkError, "Request timed out");
        }
        catch (HttpRequestException ex)
        {
            _debugLog?.Invoke($"HTTP broker-accounts/announce request failed: {ex}");
            return (SendResult.NetworkError, ex.Message);
        }
        catch (Exception ex)
        {
            _debugLog?.Invoke($"HTTP broker-accounts/announce unexpected failure: {ex}");
            return (SendResult.NetworkError, "Unexpected error: " + ex.Message);
        }
    }

    public async Task<(ScreenshotUploadLease? Lease, SendResult Result, string? ErrorMessage)> GetScreenshotUploadUrlAsync(
        string tradeId, string filename, string contentType, int size, CancellationToken ct = default)
    {
        try
        {
            // Describes the file before it is uploaded. The lease returned on success carries the
            // upload URL plus a blob path and upload id, the same kinds of values
            // RecordScreenshotAsync takes.
            var request = new ScreenshotUploadUrlRequest
            {
                TradeId = tradeId,
                Filename = filename,
                ContentType = contentType,
                Size = size,
            };

            var payload = JsonSerializer.Serialize(request, ApiJson.Options);
            _debugLog?.Invoke("HTTP POST screenshots/upload-url payload: " + payload);
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            var response = await _http.PostAsync(new Uri(_baseAddress!, "screenshots/upload-url"), content, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            _debugLog?.Invoke($"HTTP screenshots/upload-url response {(int)response.StatusCode}: {body}");

            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                var parsed = JsonSerializer.Deserialize<ScreenshotUploadUrlResponse>(body, ApiJson.Options);
                // All three lease fields must be non-blank; a 200 missing any of them yields no
                // lease and ServerError.
                if (parsed is not null &&
                    parsed.Ok &&
                    !string.IsNullOrWhiteSpace(parsed.UploadUrl) &&
                    !string.IsNullOrWhiteSpace(parsed.BlobPath) &&
                    !string.IsNullOrWhiteSpace(parsed.UploadId))
                {
                    // Created here means only that a lease was granted; this call uploads nothing.
                    return (new ScreenshotUploadLease(parsed.UploadUrl, parsed.BlobPath, parsed.UploadId), SendResult.Created, null);
                }

                return (null, SendResult.ServerError, "Unexpected 200 response");
            }

            var (errResult, errMsg) = MapErrorResponse(response, body);
            return (null, errResult, errMsg);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            _debugLog?.Invoke("HTTP screenshots/upload-url request timed out");
            return (null, SendResult.NetworkError, "Request timed out");
        }
        catch (HttpRequestException ex)
        {
            _debugLog?.Invoke($"HTTP screenshots/upload-url request failed: {ex}");
            return (null, SendResult.NetworkError, ex.Message);
        }
        catch (Exception ex)
        {
            _debugLog?.Invoke($"HTTP screenshots/upload-url unexpected failure: {ex}");
            return (null, SendResult.NetworkError, "Unexpected error: " + ex.Message);
        }
    }

    public async Task<(SendResult Result, string? ErrorMessage)> RecordScreenshotAsync(
        string tradeId,
        string uploadId,
        string blobPath,
        string filename,
        string contentType,
        int size,
        CancellationToken ct = default)
    {
        try
        {
            var request = new RecordScreenshotRequest
            {
                TradeId = tradeId,
                UploadId = uploadId,
                BlobPath = blobPath,
                Filename = filename,
                ContentType = contentType,
                Size = size,
            };

            var payload = JsonSerializer.Serialize(request, ApiJson.Options);
            _debugLog?.Invoke("HTTP POST screenshots/record payload: " + payload);
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            var response = await _http.PostAsync(new Uri(_baseAddress!, "screenshots/record"), content, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            _debugLog?.Invoke($"HTTP screenshots/record response {(int)response.StatusCode}: {body}");

            // Same exact-200 rule as GetAccountsAsync: other 2xx codes come back as ServerError
            // via MapErrorResponse.
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                var parsed = JsonSerializer.Deserialize<RecordScreenshotResponse>(body, ApiJson.Options);
                if (parsed is not null && parsed.Ok == true)
                    return (SendResult.Created, null);

                return (SendResult.ServerError, "Unexpected 200 response");
            }

            return MapErrorResponse(response, body);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            _debugLog?.Invoke("HTTP screenshots/record request timed out");
            return (SendResult.NetworkError, "Request timed out");
        }
        catch (HttpRequestException ex)
        {
            _debugLog?.Invoke($"HTTP screenshots/record request failed: {ex}");
            return (SendResult.NetworkError, ex.Message);
        }
        catch (Exception ex)
        {
            _debugLog?.Invoke($"HTTP screenshots/record unexpected failure: {ex}");
            return (SendResult.NetworkError, "Unexpected error: " + ex.Message);
        }
    }

    /// <summary>
    /// A 200 with ok true is keyed on its status string; any other 200 becomes ServerError, and
    /// other codes take their result from MapErrorResponse. A JsonException from a malformed 200
    /// body is not caught here and reaches SendExecutionAsync's general catch.
    /// </summary>
    private static ExecutionAcceptedResponse MapResponse(HttpResponseMessage response, string body)
    {
        if (response.StatusCode == System.Net.HttpStatusCode.OK)
        {
            var parsed = JsonSerializer.Deserialize<ExecutionApiResponse>(body, ApiJson.Options);
            if (parsed is not null && parsed.Ok == true)
            {
                // Status matching is exact and case-sensitive, so "Created" or any unknown value
                // becomes ServerError, which RetryWorker retries with backoff. Both known statuses
                // copy the same trade and execution ids.
                return parsed.Status switch
                {
                    "created" => new ExecutionAcceptedResponse
                    {
                        Result = SendResult.Created,
                        TradeId = parsed.TradeId,
                        Effect = parsed.Effect,
                        ClosedTradeId = parsed.ClosedTradeId,
                        ClosedExecutionId = parsed.ClosedExecutionId,
                        OpenedTradeId = parsed.OpenedTradeId,
                        OpenedExecutionId = parsed.OpenedExecutionId,
                    },
                    "duplicate" => new ExecutionAcceptedResponse
                    {
                        Result = SendResult.Duplicate,
                        TradeId = parsed.TradeId,
                        Effect = parsed.Effect,
                        ClosedTradeId = parsed.ClosedTradeId,
                        ClosedExecutionId = parsed.ClosedExecutionId,
                        OpenedTradeId = parsed.OpenedTradeId,
                        OpenedExecutionId = parsed.OpenedExecutionId,
                    },
                    _ => new ExecutionAcceptedResponse
                    {
                        Result = SendResult.ServerError,
                        ErrorMessage = "Unknown status: " + parsed.Status,
                    },
                };
            }
            return new ExecutionAcceptedResponse
            {
                Result = SendResult.ServerError,
                ErrorMessage = "Unexpected 200 response",
            };
        }

        var (result, message) = MapErrorResponse(response, body);
        return new ExecutionAcceptedResponse { Result = result, ErrorMessage = message };
    }

    private static (SendResult Result, string? ErrorMessage) MapLevelsResponse(
        HttpResponseMessage response, string body)
    {
        if (response.StatusCode == System.Net.HttpStatusCode.OK)
        {
            var parsed = JsonSerializer.Deserialize<LevelsApiResponse>(body, ApiJson.Options);
            if (parsed is not null && parsed.Ok == true)
            {
                // Only "synced" maps to Created. The other three recognised strings are successful
                // replies with their own results, and matching is case-sensitive.
                return parsed.Status switch
                {
                    "synced" => (SendResult.Created, null),
                    "unchanged" => (SendResult.Unchanged, null),
                    "no_open_trade" => (SendResult.NoOpenTrade, null),
                    "ambiguous_trade" => (SendResult.AmbiguousTrade, null),
                    _ => (SendResult.ServerError, "Unknown status: " + parsed.Status),
                };
            }
            return (SendResult.ServerError, "Unexpected 200 response");
        }

        return MapErrorResponse(response, body);
    }

    private static (SendResult Result, string? ErrorMessage) MapErrorResponse(
        HttpResponseMessage response, string body)
    {
        // Example: a 503 whose body carries message "down" gives (ServerError, "down"). A 404 with
        // an empty body gives (ServerError, "HTTP 404") through the default arm, as does any
        // unlisted code below 500.
        var statusCode = (int)response.StatusCode;
        var errorMessage = TryParseError(body) ?? $"HTTP {statusCode}";

        if (statusCode >= 500)
            return (SendResult.ServerError, errorMessage);

        // In RetryWorker, only 400 and 422 lead to the item being dropped. 401 and 403 feed the
        // circuit breaker, while 402, 429 and every ServerError are retried with backoff.
        return statusCode switch
        {
            400 => (SendResult.InvalidRequest, errorMessage),
            401 => (SendResult.Unauthorized, errorMessage),
            402 => (SendResult.ServerError, errorMessage),
            403 => (SendResult.Forbidden, errorMessage),
            422 => (SendResult.Unprocessable, errorMessage),
            429 => (SendResult.RateLimited, errorMessage),
            _ => (SendResult.ServerError, errorMessage),
        };
    }

    /// <summary>
    /// Returns null for an empty or non-JSON body, because the parse throws and is swallowed. It
    /// also returns null for a JSON null or a missing message, so callers fall back to "HTTP n".
    /// </summary>
    private static string? TryParseError(string body)
    {
        try
        {
            var err = JsonSerializer.Deserialize<ErrorResponse>(body, ApiJson.Options);
            return err?.Message;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Later requests hit a disposed HttpClient; the resulting ObjectDisposedException is reported
    /// by the general catch as an "Unexpected error" NetworkError.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
