/*
 * Decides whether orders and executions belong to the current sync scope. Resolve builds a
 * SyncScopeSnapshot from the instrument scope, the selected account and the chart symbol with its
 * aliases. The Matches methods compare an item's account and candidate symbols against that
 * snapshot. Symbols for an Order or MyTrade are gathered from several security fields, some read
 * by reflection, and every comparison trims values and ignores case.
 */
using System.Reflection;
using ATAS.DataFeedsCore;

namespace Sytabex.Core;

internal static class ScopeResolver
{
    public static SyncScopeSnapshot Resolve(
        InstrumentScope instrumentScope,
        string? selectedPortfolioAccountId,
        string? chartSymbol,
        IEnumerable<string>? chartScopeAliases = null)
    {
        var canonicalChartSymbol = NormalizeSymbol(chartSymbol);
        // The chart symbol is placed first, so when it and an alias differ only by case, the chart
        // symbol's spelling is the one Distinct keeps. For example, chart " ES " with aliases "es"
        // and "NQ" becomes "ES", "es", "NQ", then "ES", "NQ", and is joined as "ES|NQ".
        var chartScopeSymbols = new[] { canonicalChartSymbol }
            .Concat(chartScopeAliases ?? Array.Empty<string>())
            .Select(NormalizeSymbol)
            .Where(symbol => !string.IsNullOrWhiteSpace(symbol))
            .Select(symbol => symbol!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(symbol => symbol, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // An empty symbol list becomes null rather than an empty string, and a blank account id
        // also becomes null.
        return new SyncScopeSnapshot(
            instrumentScope,
            NormalizeValue(selectedPortfolioAccountId),
            canonicalChartSymbol,
            chartScopeSymbols.Count == 0 ? null : string.Join("|", chartScopeSymbols));
    }

    /// <summary>
    /// Checks run in a fixed order: snapshot validity, then the trimmed account compared without
    /// case, and only then the symbol. AllInstruments skips the symbol test entirely.
    /// </summary>
    public static bool MatchesExecution(string? accountId, string? rawSymbol, in SyncScopeSnapshot scope)
    {
        if (!scope.IsValid)
        {
            return false;
        }

        if (!string.Equals(NormalizeValue(accountId), scope.SelectedPortfolioAccountId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (scope.InstrumentScope == InstrumentScope.AllInstruments)
        {
            return true;
        }

        return MatchesChartScopeSymbol(rawSymbol, scope);
    }

    public static bool MatchesExecution(MyTrade trade, in SyncScopeSnapshot scope) =>
        MatchesExecution(trade.AccountID, ResolveTradeMatchSymbols(trade), scope);

    /// <summary>
    /// Passes if any one candidate symbol is in the chart scope; an empty sequence never matches
    /// under ChartScopeSymbol scope.
    /// </summary>
    public static bool MatchesExecution(
        string? accountId,
        IEnumerable<string?> rawSymbols,
        in SyncScopeSnapshot scope)
    {
        if (!scope.IsValid)
        {
            return false;
        }

        if (!string.Equals(NormalizeValue(accountId), scope.SelectedPortfolioAccountId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (scope.InstrumentScope == InstrumentScope.AllInstruments)
        {
            return true;
        }

        foreach (var rawSymbol in rawSymbols)
        {
            if (MatchesChartScopeSymbol(rawSymbol, scope))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Applies the same three checks as the single-symbol MatchesExecution.
    /// </summary>
    public static bool MatchesOrder(string? accountId, string? rawSymbol, in SyncScopeSnapshot scope)
    {
        if (!scope.IsValid)
        {
            return false;
        }

        if (!string.Equals(NormalizeValue(accountId), scope.SelectedPortfolioAccountId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (scope.InstrumentScope == InstrumentScope.AllInstruments)
        {
            return true;
        }

        return MatchesChartScopeSymbol(rawSymbol, scope);
    }

    public static bool MatchesOrder(Order order, in SyncScopeSnapshot scope) =>
        MatchesOrder(order.AccountID, ResolveOrderMatchSymbols(order), scope);

    public static bool MatchesOrder(
        string? accountId,
        IEnumerable<string?> rawSymbols,
        in SyncScopeSnapshot scope)
    {
        if (!scope.IsValid)
        {
            return false;
        }

        if (!string.Equals(NormalizeValue(accountId), scope.SelectedPortfolioAccountId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (scope.InstrumentScope == InstrumentScope.AllInstruments)
        {
            return true;
        }

        foreach (var rawSymbol in rawSymbols)
        {
            if (MatchesChartScopeSymbol(rawSymbol, scope))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Prefers the trade's own SecurityId and falls back to the attached Security's SecurityId;
    /// null when both are blank.
    /// </summary>
    public static string? ResolveTradeScopeSymbol(MyTrade trade) =>
        NormalizeSymbol(trade.SecurityId) ?? NormalizeSymbol(trade.Security?.SecurityId);

    public static string? ResolveOrderScopeSymbol(Order order) =>
        NormalizeSymbol(order.SecurityId) ?? NormalizeSymbol(order.Security?.SecurityId);

    /// <summary>
    /// Adds Security.Instrument as a last fallback after the scope symbol.
    /// </summary>
    public static string? ResolveTradeSymbol(MyTrade trade) =>
        ResolveTradeScopeSymbol(trade) ?? NormalizeSymbol(trade.Security?.Instrument);

    public static string? ResolveOrderSymbol(Order order) =>
        ResolveOrderScopeSymbol(order) ?? NormalizeSymbol(order.Security?.Instrument);

    public static IReadOnlyList<string> ResolveTradeMatchSymbols(MyTrade trade) =>
        ResolveSecurityMatchSymbols(trade.SecurityId, trade.Security);

    public static IReadOnlyList<string> ResolveOrderMatchSymbols(Order order) =>
        ResolveSecurityMatchSymbols(order.SecurityId, order.Security);

    /// <summary>
    /// Reads SecurityId by reflection, so any object exposing that public property works; a missing
    /// property, a null value or a blank value all give null.
    /// </summary>
    public static string? ResolveChartSymbol(object? security)
    {
        if (security is null)
        {
            return null;
        }

        var securityId = NormalizeSymbol(ReadPropertyAsString(security, "SecurityId"));
        if (!string.IsNullOrWhiteSpace(securityId))
        {
            return securityId;
        }

        return null;
    }

    /// <summary>
    /// Trims and maps null or whitespace to null; for example, " CL " becomes "CL" and "  " becomes
    /// null.
    /// </summary>
    public static string? NormalizeSymbol(string? symbol)
    {
        var normalized = NormalizeValue(symbol);
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }

    /// <summary>
    /// A blank raw symbol never matches; otherwise membership in ChartScopeSymbols ignores case.
    /// </summary>
    private static bool MatchesChartScopeSymbol(string? rawSymbol, in SyncScopeSnapshot scope)
    {
        var normalizedRawSymbol = NormalizeSymbol(rawSymbol);
        return !string.IsNullOrWhiteSpace(normalizedRawSymbol) &&
               scope.ChartScopeSymbols.Contains(normalizedRawSymbol, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Candidates are listed in priority order: the passed id, Security.SecurityId, a reflected
    /// Code property, Instrument, then the security's text form. Blanks are dropped and
    /// case-insensitive duplicates keep their first spelling. With a null security, only the passed
    /// id can remain.
    /// </summary>
    private static IReadOnlyList<string> ResolveSecurityMatchSymbols(string? securityId, Security? security) =>
        new[]
            {
                NormalizeSymbol(securityId),
                NormalizeSymbol(security?.SecurityId),
                NormalizeSymbol(ReadPropertyAsString(security, "Code")),
                NormalizeSymbol(security?.Instrument),
                NormalizeSymbol(security?.ToString())
            }
            .Where(symbol => !string.IsNullOrWhiteSpace(symbol))
            .Select(symbol => symbol!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Only a public instance property is found; a missing property or a null value gives null.
    /// </summary>
    private static string? ReadPropertyAsString(object? instance, string name)
    {
        if (instance is null)
        {
            return null;
        }

        return instance.GetType().GetProperty(name)?.GetValue(instance)?.ToString();
    }

    private static string? NormalizeValue(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
