/*
 * Tests of the core sync pieces, covering scope resolution, the dedupe fingerprint of a fill and
 * the JSON body of an execution. Every case builds the same sell fill of 2 ESM5 through Fill,
 * varying only the id, price or account. Identify turns a fill into an identity by passing its
 * time as Unix milliseconds.
 */
using System.Globalization;
using System.Text.Json;
using ATAS.DataFeedsCore;
using Sytabex.Core;

namespace Sytabex.Tests;

public sealed class CoreSnapshotTests
{
    /// <summary>
    /// Fixed UTC time with milliseconds, so the payload's executedAt can be checked exactly against
    /// this value.
    /// </summary>
    private static readonly DateTime FillTime = new(2025, 3, 4, 14, 30, 15, 250, DateTimeKind.Utc);

    private static MyTrade Fill(string id = "F-1", decimal price = 5000.5m, string account = "ACC-1") => new()
    {
        Id = id,
        AccountID = account,
        SecurityId = "ESM5",
        Security = new Security { SecurityId = "ESM5", Instrument = "ES" },
        OrderDirection = OrderDirections.Sell,
        Volume = 2m,
        Price = price,
        Time = FillTime
    };

    /// <summary>
    /// Every fingerprint test goes through this path, so the fills differ only in the fields each
    /// test changes.
    /// </summary>
    private static ExecutionIdentity Identify(MyTrade trade) =>
        ExecutionIdentityBuilder.Build(trade, AtasTimestampNormalizer.ToUnixTimeMilliseconds(trade.Time));

    /// <summary>
    /// An invalid snapshot must also match no execution: the match is asserted equal to validity
    /// for account ACC-1 and symbol ES. A whitespace-only account or chart symbol counts as absent.
    /// </summary>
    [Theory]
    [InlineData(InstrumentScope.AllInstruments, "ACC-1", null, true)]
    [InlineData(InstrumentScope.ChartOnly, "ACC-1", "ES", true)]
    [InlineData(InstrumentScope.ChartOnly, "ACC-1", " ", false)]
    [InlineData(InstrumentScope.AllInstruments, " ", "ES", false)]
    public void Scope_needs_an_account_and_in_chart_only_scope_a_chart_symbol(
        InstrumentScope scope, string? account, string? chartSymbol, bool valid)
    {
        var snapshot = ScopeResolver.Resolve(scope, account, chartSymbol);

        Assert.Equal(valid, snapshot.IsValid);
        Assert.Equal(valid, ScopeResolver.MatchesExecution("ACC-1", "ES", snapshot));
    }

    [Fact]
    public void Scope_held_before_the_first_resolve_is_invalid_and_has_no_chart_symbols()
    {
        // The default value stands for a scope not yet resolved, and its key must not equal the
        // key of any resolved scope.
        var before = default(SyncScopeSnapshot);

        Assert.False(before.IsValid);
        Assert.Empty(before.ChartScopeSymbols);
        Assert.NotEqual(before.ScopeKey, ScopeResolver.Resolve(InstrumentScope.AllInstruments, "ACC-1", null).ScopeKey);
    }

    [Fact]
    public void Same_scope_written_differently_resolves_equal_with_the_same_key()
    {
        var first = ScopeResolver.Resolve(InstrumentScope.ChartOnly, "ACC-1", "ES", new[] { "NQ" });
        // Surrounding spaces are trimmed and the empty alias is dropped. The lower-case "es"
        // merges with the chart symbol, leaving ES and NQ.
        var second = ScopeResolver.Resolve(InstrumentScope.ChartOnly, " ACC-1 ", " ES ", new[] { "NQ", "es", "" });

        // Uses the == operator, so the snapshots are compared by value, not by reference.
        Assert.True(first == second);
        Assert.Equal(first.ScopeKey, second.ScopeKey);
        Assert.Equal(new[] { "ES", "NQ" }, second.ChartScopeSymbols);
    }

    [Theory]
    [InlineData(InstrumentScope.AllInstruments, "ACC-1", "ES", "NQ")]
    [InlineData(InstrumentScope.ChartOnly, "ACC-2", "ES", "NQ")]
    [InlineData(InstrumentScope.ChartOnly, "ACC-1", "ES", "")]
    [InlineData(InstrumentScope.ChartOnly, "ACC-1", "YM", "NQ")]
    public void Scope_key_changes_with_scope_account_or_chart_symbols(
        InstrumentScope scope, string account, string chartSymbol, string alias)
    {
        // Each case changes one thing from this baseline: the scope, the account, the chart
        // symbol, or the alias. The empty alias is dropped, which leaves the chart symbols as just
        // ES.
        var baseline = ScopeResolver.Resolve(InstrumentScope.ChartOnly, "ACC-1", "ES", new[] { "NQ" });
        var changed = ScopeResolver.Resolve(scope, account, chartSymbol, new[] { alias });

        Assert.True(baseline != changed);
        Assert.NotEqual(baseline.ScopeKey, changed.ScopeKey);
    }

    [Theory]
    [InlineData("F-1")]
    [InlineData("")]
    public void Fingerprint_is_the_same_for_one_fill_seen_live_in_the_snapshot_and_in_history(string id)
    {
        var live = Identify(Fill(id));
        var snapshot = Identify(Fill(id));
        var culture = CultureInfo.CurrentCulture;
        ExecutionIdentity history;
        try
        {
            // History may come back under another culture and with another decimal scale.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            history = Identify(Fill(id, price: 5000.50m));
        }
        finally
        {
            // Restored in finally, so a failing assertion cannot leave the thread in de-DE for
            // later tests.
            CultureInfo.CurrentCulture = culture;
        }

        Assert.Equal(live.DedupeFingerprint, snapshot.DedupeFingerprint);
        Assert.Equal(live.DedupeFingerprint, history.DedupeFingerprint);
        Assert.Equal("ESM5", live.RawSymbol);
        Assert.Equal("ACC-1", live.SourceAccountId);
    }

    [Theory]
    [InlineData("F-1", "F-2", 5000.5, 5000.5)]
    [InlineData("", "", 5000.5, 5000.75)]
    public void Fingerprint_differs_for_different_fills(string firstId, string secondId, double firstPrice, double secondPrice)
    {
        // In the second case both ids are empty, so the price alone must set the fingerprints
        // apart.
        var first = Identify(Fill(firstId, (decimal)firstPrice));
        var second = Identify(Fill(secondId, (decimal)secondPrice));

        Assert.NotEqual(first.DedupeFingerprint, second.DedupeFingerprint);
    }

    [Theory]
    [InlineData(false, "accountId", "JOURNAL-9", "sourceAccountId")]
    [InlineData(true, "sourceAccountId", "ACC-1", "accountId")]
    public void Execution_payload_names_the_target_account_manually_and_the_broker_account_automatically(
        bool auto, string presentKey, string expectedAccount, string absentKey)
    {
        var trade = Fill();
        var identity = Identify(trade);

        // In auto mode the account argument is the sentinel, and the body must carry the fill's
        // broker account as sourceAccountId with no accountId. In manual mode it carries JOURNAL-9
        // as accountId only.
        var json = ExecutionPayloadFactory.BuildJson(
            trade, auto ? AccountRouting.AutoSentinel : "JOURNAL-9", "atas", "live", identity, auto);

        var body = JsonDocument.Parse(json).RootElement;
        Assert.Equal(expectedAccount, body.GetProperty(presentKey).GetString());
        Assert.False(body.TryGetProperty(absentKey, out _));
        // The dedupe fingerprint is sent as the execution id.
        Assert.Equal(identity.DedupeFingerprint, body.GetProperty("executionId").GetString());
        Assert.Equal("ESM5", body.GetProperty("symbol").GetString());
        Assert.Equal("sell", body.GetProperty("side").GetString());
        // Quantity stays positive for a sell, and the direction is given only by side.
        Assert.Equal(2m, body.GetProperty("quantity").GetDecimal());
        Assert.Equal(5000.5m, body.GetProperty("price").GetDecimal());
        Assert.Equal(new DateTimeOffset(FillTime).ToUnixTimeMilliseconds(), body.GetProperty("executedAt").GetInt64());
        Assert.Equal("live", body.GetProperty("mode").GetString());
    }
}
