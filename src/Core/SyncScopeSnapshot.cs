namespace Sytabex.Core;

/// <summary>
/// The account and instruments that fills and orders are synced for, as ScopeResolver builds it.
/// Compared by value, so two resolves of the same scope are equal; the default value (before the
/// first resolve) has no account and is invalid.
/// </summary>
internal readonly record struct SyncScopeSnapshot(
    InstrumentScope InstrumentScope,
    string? SelectedPortfolioAccountId,
    string? ChartSymbol,
    string? JoinedChartScopeSymbols)
{
    /// <summary>
    /// Split from the joined "ES|NQ" form, which ScopeResolver already sorts and de-duplicates;
    /// empty, not null, on the default value.
    /// </summary>
    public IReadOnlyList<string> ChartScopeSymbols =>
        string.IsNullOrEmpty(JoinedChartScopeSymbols)
            ? Array.Empty<string>()
            : JoinedChartScopeSymbols.Split('|');

    /// <summary>
    /// Keys the stored execution checkpoint, so it changes with the scope, the account and the
    /// chart symbols alike.
    /// </summary>
    public string ScopeKey => $"{InstrumentScope}:{SelectedPortfolioAccountId}:{JoinedChartScopeSymbols}";

    /// <summary>
    /// Nothing can be matched without an account, nor in chart-only scope without a chart symbol.
    /// </summary>
    public bool IsValid =>
        !string.IsNullOrWhiteSpace(SelectedPortfolioAccountId)
        && (InstrumentScope != InstrumentScope.ChartOnly || ChartScopeSymbols.Count > 0);
}
