/*
 * Holds the persisted state records and the helpers that store their values and find their files.
 * Each record is a mutable property bag whose string fields default to empty text, except those
 * left nullable. Decimals are written and read as invariant-culture text, so a value saved under
 * one locale parses the same under another. StatePathResolver normalizes an API URL and an account
 * id, joins them, hashes the result with SHA-256 and uses the hex digest to name a scoped file
 * under state-v2. Next to it sits a fixed legacy state-v1 path.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Sytabex.Core;

namespace Sytabex.Persistence;

internal sealed class PersistedSymbolSession
{
    public string AccountId { get; set; } = "";
    public string RawSymbol { get; set; } = "";
    public decimal SignedQuantity { get; set; }
    /// <summary>
    /// Null means no execution time has been recorded for this session.
    /// </summary>
    public long? LastSeenExecutionUtcMs { get; set; }
    public string? LastTradeId { get; set; }
    public bool PendingEntryScreenshot { get; set; }
    public bool PendingExitScreenshot { get; set; }
}

internal sealed class PersistedOrderProjection
{
    public string AccountId { get; set; } = "";
    public string RawSymbol { get; set; } = "";
    public string ExternalOrderId { get; set; }
    public string ExternalLevelId { get; set; } = "";
    public string OrderDirection { get; set; } = "";
    public string OrderType { get; set; } = "";
    public string Symbol { get; set; }
    public decimal? Price { get; set; }
    public decimal? TriggerPrice { get; set; }
    public decimal? Quantity { get; set; }
    public string Fingerprint { get; set; } = "";
}

internal sealed class PersistedScopeWatermark
{
    public string ScopeKey { get; set; } = "";
    public long LastSeenUtcMs { get; set; }
}

internal sealed class PersistedExecutionCheckpoint
{
    public string ScopeKey { get; set; } = "";
    public long LastExecutedAtUtcMs { get; set; }
    public long LastReconciledAtUtcMs { get; set; }
}

internal sealed class PersistedRejectedExecution
{
    public string ExecutionId { get; set; } = "";
    public long RejectedAtUtcMs { get; set; }
    public string LastError { get; set; }
}

internal sealed class PersistedScreenshotIntent
{
    public string IntentId { get; set; } = "";
    public string TradeId { get; set; } = "";
    public string RawSymbol { get; set; } = "";
    public string CaptureTarget { get; set; }
    public string Trigger { get; set; } = "";
    public long CreatedUtcMs { get; set; }
    public long NextAttemptUtcMs { get; set; }
    public int AttemptCount { get; set; }
    public string LastError { get; set; }
}

internal sealed class PersistedContext
{
    public string SelectedPortfolioAccountId { get; set; }
    public string ChartSymbol { get; set; }
}

internal static class PersistenceValue
{
    /// <summary>
    /// Null stays null; invariant culture keeps "." as the separator, so 1234.5m becomes "1234.5"
    /// in any locale and round-trips through the parsers below.
    /// </summary>
    public static string FormatDecimal(decimal? value) =>
        value?.ToString(CultureInfo.InvariantCulture);

    public static decimal? ParseNullableDecimal(object value)
    {
        // Null, DBNull and blank text all mean no value; any other text must be a valid decimal or
        // decimal.Parse throws.
        if (value == null || value is DBNull) return null;
        var text = value.ToString();
        if (string.IsNullOrWhiteSpace(text)) return null;
        return decimal.Parse(text, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Unlike the nullable parser, this has no empty case: blank or non-numeric text makes
    /// decimal.Parse throw.
    /// </summary>
    public static decimal ParseDecimal(object value) =>
        decimal.Parse(value.ToString() ?? "0", CultureInfo.InvariantCulture);
}

internal static class StatePathResolver
{
    public static StatePathInfo Resolve(string dataPath, string apiUrl, string accountId)
    {
        string normalizedApiUrl = NormalizeApiUrl(apiUrl);
        string normalizedAccountId = NormalizeAccountId(accountId);
        // The separator keeps the URL and account parts distinct inside the hashed key.
        string canonicalKey = normalizedApiUrl + "|" + normalizedAccountId;
        // Lower-case SHA-256 hex gives a 64-character file name with no path characters, and the
        // same normalized pair always maps to the same file.
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalKey)))
            .ToLowerInvariant();
        string scopedPath = Path.Combine(dataPath, "Sytabex", "state-v2", hash + ".json");
        // The legacy path ignores URL and account, so every scope sees the same file.
        string legacyPath = Path.Combine(dataPath, "Sytabex", "state-v1.json");
        return new StatePathInfo(scopedPath, legacyPath, hash, normalizedApiUrl, normalizedAccountId);
    }

    internal static string NormalizeApiUrl(string apiUrl)
    {
        var normalized = (apiUrl ?? string.Empty).Trim().TrimEnd('/');
        // Replacing the last character maps both "/api/v1" and "/api/v2" to "/api/vx", so the two
        // API versions share one state file.
        if (normalized.EndsWith("/api/v1", StringComparison.OrdinalIgnoreCase)
            || normalized.EndsWith("/api/v2", StringComparison.OrdinalIgnoreCase))
            return normalized[..^1] + "x";
        return normalized;
    }

    internal static string NormalizeAccountId(string accountId)
    {
        var normalized = (accountId ?? string.Empty).Trim();
        // Every id that AccountRouting treats as auto collapses to one AutoSentinel key, so they
        // share a single scoped state file.
        return AccountRouting.IsAuto(normalized) ? AccountRouting.AutoSentinel : normalized;
    }
}
