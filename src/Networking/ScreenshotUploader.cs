using System.Net.Http.Headers;
using Sytabex.Screenshots;

namespace Sytabex.Networking;

/// <summary>
/// Uploads one PNG for a trade in three steps: an upload lease from the journal service, a PUT of
/// the bytes to the lease's URL, then the record call that attaches the upload to the trade.
/// </summary>
internal sealed class ScreenshotUploader : IDisposable
{
    private const string ContentType = "image/png";

    private readonly SytabexApiClient _apiClient;
    private readonly Action<string> _logInfo;
    private readonly Action<string> _logWarn;
    // Its own client: the lease URL is absolute and must not get the API's bearer header.
    private readonly HttpClient _uploadHttp = new() { Timeout = TimeSpan.FromSeconds(30) };

    public ScreenshotUploader(SytabexApiClient apiClient, Action<string> logInfo, Action<string> logWarn)
    {
        _apiClient = apiClient;
        _logInfo = logInfo;
        _logWarn = logWarn;
    }

    public async Task<SendResult> UploadAsync(
        byte[] png, string tradeId, ScreenshotTrigger trigger, string filenameSuffix, CancellationToken ct)
    {
        var filename = $"{tradeId}-{trigger.ToString().ToLowerInvariant()}{filenameSuffix}.png";

        var (lease, leaseResult, leaseError) = await _apiClient.GetScreenshotUploadUrlAsync(
            tradeId, filename, ContentType, png.Length, ct);
        if (lease is null)
        {
            _logWarn($"Screenshot upload URL failed for {filename}: {leaseError ?? leaseResult.ToString()}");
            return leaseResult;
        }

        try
        {
            using var content = new ByteArrayContent(png);
            content.Headers.ContentType = new MediaTypeHeaderValue(ContentType);
            using var response = await _uploadHttp.PutAsync(lease.UploadUrl, content, ct);
            if (!response.IsSuccessStatusCode)
            {
                // The lease is not reused; the drainer's retry asks for a new one.
                _logWarn($"Screenshot PUT failed for {filename}: HTTP {(int)response.StatusCode}");
                return SendResult.ServerError;
            }
        }
        // Like the API client, only the caller's cancellation escapes; a bad URL or a timeout is a
        // retryable failure.
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logWarn($"Screenshot PUT failed for {filename}: {ex.Message}");
            return SendResult.NetworkError;
        }

        var (recordResult, recordError) = await _apiClient.RecordScreenshotAsync(
            tradeId, lease.UploadId, lease.BlobPath, filename, ContentType, png.Length, ct);
        if (recordResult == SendResult.Created)
            _logInfo($"Screenshot uploaded for trade {tradeId}: {filename}");
        else
            _logWarn($"Screenshot record failed for {filename}: {recordError ?? recordResult.ToString()}");

        return recordResult;
    }

    public void Dispose() => _uploadHttp.Dispose();
}
