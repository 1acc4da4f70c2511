using Sytabex.Core;

namespace Sytabex.Networking;

// Request and response bodies of the journal service. Names go through ApiJson.Options, so each
// property is the camel-case JSON field of the same name ("tradeId", "uploadUrl", ...).

/// <summary>
/// One journal account the API key may use; the account picker lists these.
/// </summary>
public sealed class ApiAccountSummary
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Currency { get; set; }

    /// <summary>
    /// "Name (Id)", which Sytabex parses back to the id. The automatic-routing and no-accounts
    /// entries carry sentinel ids, so they show their label alone.
    /// </summary>
    public string DisplayName =>
        AccountRouting.IsAuto(Id) || Id == AccountSelectionOptions.UnavailableSentinel
            ? Name
            : string.IsNullOrWhiteSpace(Name) ? Id : $"{Name} ({Id})";
}

internal sealed class AccountsResponse
{
    public bool Ok { get; set; }
    public List<ApiAccountSummary> Accounts { get; set; } = new();
}

/// <summary>
/// Outcome of account discovery: the accounts on success, else the mapped failure.
/// </summary>
public sealed class AccountDiscoveryResponse
{
    public bool Ok { get; set; }
    public SendResult Result { get; set; }
    public IReadOnlyList<ApiAccountSummary> Accounts { get; set; } = Array.Empty<ApiAccountSummary>();
    public string? ErrorMessage { get; set; }
    public bool IsSuccess => Ok && Result == SendResult.Created;
}

internal sealed class HealthResponse
{
    public bool? Ok { get; set; }
}

internal sealed class ErrorResponse
{
    public string? Message { get; set; }
}

/// <summary>
/// 200 body of POST executions. Effect is "reversal" when the fill closed one trade and opened
/// another (then ClosedTradeId and OpenedTradeId are set).
/// </summary>
internal class ExecutionApiResponse
{
    public bool? Ok { get; set; }
    public string? Status { get; set; }
    public string? TradeId { get; set; }
    public string? Effect { get; set; }
    public string? ClosedTradeId { get; set; }
    public string? ClosedExecutionId { get; set; }
    public string? OpenedTradeId { get; set; }
    public string? OpenedExecutionId { get; set; }
}

/// <summary>
/// What SendExecutionAsync hands the drainers: the mapped result plus the trade ids of an
/// accepted fill.
/// </summary>
internal sealed class ExecutionAcceptedResponse : ExecutionApiResponse
{
    public SendResult Result { get; set; }
    public string? ErrorMessage { get; set; }

    // A duplicate is as good as created: the service already holds the fill.
    public bool IsAccepted => Result is SendResult.Created or SendResult.Duplicate;

    public bool IsReversal =>
        string.Equals(Effect, "reversal", StringComparison.Ordinal) &&
        !string.IsNullOrWhiteSpace(ClosedTradeId) &&
        !string.IsNullOrWhiteSpace(OpenedTradeId);

    /// <summary>
    /// The trade the fill belongs to now: after a reversal the newly opened one.
    /// </summary>
    public string? PrimaryTradeId => IsReversal ? OpenedTradeId : TradeId;
}

/// <summary>
/// One change of a protective order level (stop or target), as ProtectiveOrderTracker builds it.
/// </summary>
internal sealed class LevelEventData
{
    public string EventId { get; set; } = "";
    public long OccurredAt { get; set; }
    public string RawSymbol { get; set; } = "";
    public string? Symbol { get; set; }
    public string ExternalLevelId { get; set; } = "";
    public string? ExternalOrderId { get; set; }
    public string OrderDirection { get; set; } = "";
    public string OrderType { get; set; } = "";
    public decimal? Price { get; set; }
    public decimal? TriggerPrice { get; set; }
    public decimal? Quantity { get; set; }
    public string Status { get; set; } = "";
}

/// <summary>
/// Body of POST levels; exactly one of AccountId (manual) and SourceAccountId (auto) is set.
/// </summary>
internal sealed class LevelsRequest
{
    public string? AccountId { get; set; }
    public string? SourceAccountId { get; set; }
    public string Source { get; set; } = "";
    public List<LevelEventData> Events { get; set; } = new();
}

internal sealed class LevelsApiResponse
{
    public bool? Ok { get; set; }
    public string? Status { get; set; }
}

internal sealed class AnnounceAccountRequest
{
    public string SourceAccountId { get; set; } = "";
}

internal sealed class ScreenshotUploadUrlRequest
{
    public string TradeId { get; set; } = "";
    public string Filename { get; set; } = "";
    public string ContentType { get; set; } = "";
    public int Size { get; set; }
}

internal sealed class ScreenshotUploadUrlResponse
{
    public bool Ok { get; set; }
    public string? UploadUrl { get; set; }
    public string? BlobPath { get; set; }
    public string? UploadId { get; set; }
}

internal sealed class RecordScreenshotRequest
{
    public string TradeId { get; set; } = "";
    public string UploadId { get; set; } = "";
    public string BlobPath { get; set; } = "";
    public string Filename { get; set; } = "";
    public string ContentType { get; set; } = "";
    public int Size { get; set; }
}

internal sealed class RecordScreenshotResponse
{
    public bool? Ok { get; set; }
}

/// <summary>
/// Where to PUT one screenshot, and the ids the record call needs afterwards.
/// </summary>
public sealed record ScreenshotUploadLease(string UploadUrl, string BlobPath, string UploadId);
