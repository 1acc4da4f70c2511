using System.Text.Json;
using ATAS.DataFeedsCore;
using Sytabex.Networking;

namespace Sytabex.Core;

/// <summary>
/// Pure payload helper for the body of POST executions.
/// </summary>
internal static class ExecutionPayloadFactory
{
    public static string BuildJson(MyTrade trade, string targetAccountId, string source, string mode,
        ExecutionIdentity identity, bool auto)
    {
        // As for levels: manual sends carry the configured target as AccountId; automatic sends
        // carry the fill's own broker account as SourceAccountId instead, so exactly one is set.
        var request = new ExecutionRequest
        {
            AccountId = auto ? null : targetAccountId,
            SourceAccountId = auto ? identity.SourceAccountId : null,
            Source = source,
            Mode = mode,
            ExecutionId = identity.DedupeFingerprint,
            Symbol = identity.RawSymbol,
            Side = trade.OrderDirection == OrderDirections.Buy ? "buy" : "sell",
            Quantity = trade.Volume,
            Price = trade.Price,
            ExecutedAt = identity.ExecutedAtUtcMs
        };
        return JsonSerializer.Serialize(request, ApiJson.Options);
    }

    private sealed class ExecutionRequest
    {
        public string? AccountId { get; init; }
        public string? SourceAccountId { get; init; }
        public string Source { get; init; } = "";
        public string Mode { get; init; } = "";
        public string ExecutionId { get; init; } = "";
        public string? Symbol { get; init; }
        public string Side { get; init; } = "";
        public decimal Quantity { get; init; }
        public decimal Price { get; init; }
        public long ExecutedAt { get; init; }
    }
}
