/*
 * Each test starts an IndicatorHost with its own settings, waits until the indicator's status
 * panel or the journal server's logged lines reach an expected state, and then checks counts of
 * those lines, the panel text, or private fields read by reflection. Every test gets a fresh
 * server built from the same Keys() map, so expected ids such as J-1 and T-1 always refer to that
 * test's first account and first trade. WaitUntil polls because these outcomes show up
 * asynchronously. A plain assert follows only a settings change or a call whose effect the panel
 * or store shows at once. The last test drives a RetryWorker directly and uses no host.
 */
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using ATAS.DataFeedsCore;
using JournalService;
using OFT.Attributes.Editors;
using Sytabex.Core;
using Sytabex.Networking;
using static Sytabex.Tests.IndicatorHost;

namespace Sytabex.Tests;

/// <summary>
/// One test per job of the indicator, driven through the stand-in SDK against the journal
/// stand-in on loopback. key-1 may use journal account J-1; key-2 may use J-1 and J-2.
/// </summary>
public sealed class IndicatorJobTests
{
    /// <summary>
    /// Connected has to equal a whole panel line, because Render returns a list and Contains on a
    /// list compares whole strings; the two POST fragments are matched as substrings of journal
    /// lines by Count.
    /// </summary>
    private const string Connected = "Connected";
    private const string Executions = "POST executions";
    private const string Announce = "POST broker-accounts/announce";

    /// <summary>
    /// A new dictionary is built on each call, so no two servers share one map; the order of
    /// key-2's accounts is the order the account picker test expects after the __auto__ entry.
    /// </summary>
    private static Dictionary<string, string[]> Keys() => new() { ["key-1"] = new[] { "J-1" }, ["key-2"] = new[] { "J-1", "J-2" } };

    /// <summary>
    /// The tuples are applied in order through Set, after the platform objects are wired and before
    /// the indicator starts.
    /// </summary>
    private static Task<IndicatorHost> Start(params (string, object)[] settings) => StartAsync(Keys(), settings);

    /// <summary>
    /// An empty key never reaches the server and shows setup guidance; bad-key is not in Keys(), so
    /// the health check fails with an authentication error.
    /// </summary>
    [Theory]
    [InlineData("", "Setup required")]
    [InlineData("key-1", Connected)]
    [InlineData("bad-key", "Authentication error")]
    public async Task Status_panel_shows_setup_guidance_or_the_health_check_outcome(string key, string state)
    {
        await using var host = await Start(("ApiKey", key), ("AccountId", "J-1"));

        await host.WaitUntil(() => host.Render().Contains(state));
        // Comparing two booleans checks both directions: the guidance line appears for the empty
        // key and is absent for the other two.
        Assert.Equal(key == "", host.Render().Contains("Enter your API key in the indicator settings."));
    }

    [Fact]
    public async Task Detailed_panel_counts_what_was_sent()
    {
        await using var host = await Start(("ApiKey", "key-1"), ("AccountId", "J-1"));
        await host.WaitUntil(() => host.Render().Contains(Connected));

        // The fill is made while the panel is still compact, and the wait for "Sent: 1" also
        // covers the time the send takes.
        host.Fill("ES", OrderDirections.Buy, 5001m);
        host.Set("HudStyle", HudStyle.Detailed);
        await host.WaitUntil(() => host.Render().Contains("Sent: 1"));

        host.Set("HudStyle", HudStyle.Compact);
        // No wait is needed here, because Render draws the current style every time it is called.
        Assert.DoesNotContain("Sent: 1", host.Render());
    }

    [Fact]
    public async Task Account_picker_lists_the_key_accounts_and_a_typed_account_outside_them_is_a_config_error()
    {
        await using var host = await Start(("ApiKey", "key-2"));
        // The items come from the ComboBoxEditor attribute on the property, the same source a
        // settings grid would use.
        var editor = TypeDescriptor.GetProperties(host.Indicator)["AccountSelection"]!.Attributes.OfType<ComboBoxEditorAttribute>().Single();
        var items = (IEnumerable<ApiAccountSummary>)editor.CreateItemsSource(host.Indicator)!;

        // The same items object is enumerated again on every poll, so this wait relies on it being
        // filled in place once discovery answers.
        await host.WaitUntil(() => items.Select(item => item.Id).SequenceEqual(new[] { "__auto__", "J-1", "J-2" }));
        // Two accounts on the key and no AccountId chosen leave the indicator unconfigured, unlike
        // the single-account case below.
        Assert.Contains("Setup required", host.Render());

        host.Set("AccountId", "J-9");
        // The check runs right after Set, so an account outside the key's list is rejected at the
        // moment it is set.
        Assert.Contains("Configuration error", host.Render());

        // Typed before discovery ends, it becomes the same error once the list arrives.
        await using var early = await Start(("ApiKey", "key-2"), ("AccountId", "J-9"));
        await early.WaitUntil(() => early.Render().Contains("Configuration error"));
    }

    [Fact]
    public async Task A_key_with_a_single_account_applies_it_by_itself()
    {
        await using var host = await Start(("ApiKey", "key-1"));

        // key-1 lists J-1 alone, so AccountId turns to J-1 without being set.
        await host.WaitUntil(() => host.Indicator.AccountId == "J-1" && host.Render().Contains(Connected));
    }

    [Fact]
    public async Task Automatic_routing_announces_the_broker_account_once_per_connection()
    {
        await using var host = await Start(("ApiKey", "key-2"), ("AccountId", "__auto__"));
        await host.WaitUntil(() => host.Count(Announce) == 1 && host.Render().Contains(Connected));

        // The same account is not announced again on this connection (an extra announcement would
        // land before the fill routed by it); a new connection announces it again.
        host.TradingManager.RaisePortfolioChanged(host.TradingManager.Portfolio!);
        host.Fill("ES", OrderDirections.Buy, 5001m);
        await host.WaitUntil(() => host.Count("J-1 ES buy 1@5001 -> created") == 1);
        // The count is still 1 after the routed fill was logged, so the repeated portfolio event
        // did not add an announcement.
        Assert.Equal(1, host.Count(Announce));

        host.Set("Enabled", false);
        // Turning Enabled off and on opens a new connection, which is expected to announce again.
        host.Set("Enabled", true);
        // Broker.Equals takes the field as an object, so a null field reads as not announced yet.
        await host.WaitUntil(() => Broker.Equals(host.Field("_lastAnnouncedSourceAccountId")));
        Assert.Equal(2, host.Count(Announce));
        Assert.Equal(2, host.Count("BRK-1 -> mapped to J-1"));
    }

    [Fact]
    public async Task A_fill_reaches_the_service_once_and_chart_only_scope_skips_other_symbols()
    {
        await using var host = await Start(("ApiKey", "key-1"), ("AccountId", "J-1"), ("InstrumentScope", InstrumentScope.ChartOnly));
        await host.WaitUntil(() => host.Render().Contains(Connected));

        // Each fill arrives live and through the realtime statistics; the position change asks
        // for a history pass, which holds both fills again.
        host.Fill("ES", OrderDirections.Buy, 5001m);
        host.Fill("NQ", OrderDirections.Buy, 18001m);
        // The time is taken after both fills, so a checkpoint reconciled at or after it proves
        // that a history pass ran once they existed.
        var afterFills = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        host.Position("ES", 1m);
        var scopeKey = ((SyncScopeSnapshot)host.Field("_currentScope")!).ScopeKey;
        // The store must show reconciliation, at least one posted execution and an empty pending
        // list, so the count below is final.
        await host.WaitUntil(() => host.Store!.GetExecutionCheckpoint(scopeKey)?.LastReconciledAtUtcMs >= afterFills
            && host.Count(Executions) > 0 && !host.Store.HasPendingItems());

        // Exactly one POST: the NQ fill lies outside the ES chart scope, and the ES fill was sent
        // once even though it arrived live, through the realtime statistics and again through
        // history.
        Assert.Equal(1, host.Count(Executions));
        Assert.Equal(1, host.Count("J-1 ES buy 1@5001 -> created trade T-1 (open)"));
    }

    [Fact]
    public async Task Chart_only_scope_counts_the_cross_traded_instruments_fills_as_the_charts()
    {
        await using var host = await Start(("ApiKey", "key-1"), ("AccountId", "J-1"), ("InstrumentScope", InstrumentScope.ChartOnly));
        await host.WaitUntil(() => host.Render().Contains(Connected));

        // Skipped live on the ES chart; the switch to NQ widens the scope at once and brings the
        // fill in from the realtime snapshot.
        host.Fill("NQ", OrderDirections.Buy, 18001m);
        host.Indicator.CrossTradingContext.Switch("NQ");
        // This assert needs no wait, so Switch updates the scope snapshot before it returns.
        Assert.Contains("NQ", ((SyncScopeSnapshot)host.Field("_currentScope")!).ChartScopeSymbols);
        // T-1 shows that the NQ fill is the first trade this server has created.
        await host.WaitUntil(() => host.Count("J-1 NQ buy 1@18001 -> created trade T-1 (open)") == 1);
    }

    [Fact]
    public async Task After_a_statistics_rebuild_the_new_realtime_fills_are_sent_and_the_old_ones_not_again()
    {
        await using var host = await Start(("ApiKey", "key-1"), ("AccountId", "J-1"));
        await host.WaitUntil(() => host.Render().Contains(Connected));
        host.Fill("ES", OrderDirections.Buy, 5001m);
        // The first fill has to be sent before the rebuild, so the test can show it is not sent a
        // second time.
        await host.WaitUntil(() => host.Count(Executions) == 1);

        // The new collections hold the first fill again; the second fill reaches them alone.
        host.Statistics.Rebuild();
        // The trade goes straight into the rebuilt realtime collection, without AddMyTrade or the
        // chart callback, so only the indicator's watch on the new collections can pick it up.
        host.Statistics.Realtime.MyTrades.Add(host.NewTrade("ES", OrderDirections.Sell, 5003m));
        // A sell of one after a buy of one leaves the position flat, so the server logs a close of
        // T-1.
        await host.WaitUntil(() => host.Count("J-1 ES sell 1@5003 -> created trade T-1 (close)") == 1 && !host.Store!.HasPendingItems());
        // Two POSTs in all: the buy from before the rebuild was not posted again.
        Assert.Equal(2, host.Count(Executions));
    }

    [Fact]
    public async Task A_stop_is_sent_active_after_its_fill_and_canceled_when_the_position_goes_flat()
    {
        await using var host = await Start(("ApiKey", "key-1"), ("AccountId", "J-1"));
        // The start's own history pass ends first, so it cannot take the position change's request.
        var scopeKey = ((SyncScopeSnapshot)host.Field("_currentScope")!).ScopeKey;
        // A checkpoint for the scope appears only after a history pass has finished.
        await host.WaitUntil(() => host.Render().Contains(Connected) && host.Store!.GetExecutionCheckpoint(scopeKey) is not null);

        // The fill reaches the history only; the position change finds it there, so the stop is
        // queued while its fill is still unsent.
        host.Fill("ES", OrderDirections.Buy, 5001m, live: false);
        // A moment passes, as it does for a broker, so the fill lies before the history pass's end.
        await Task.Delay(20);
        host.Position("ES", 1m);
        // The order is added to the realtime orders and raised as a new order right after the
        // position change, while the fill has not been sent yet.
        host.PlaceStop("SL-1", 4990m);
        // PlaceStop sets no Price, only TriggerPrice, so the logged line has an empty price field.
        await host.WaitUntil(() => host.Count("T-1 SL-1 active stop sell 1 price= trigger=4990") == 1);
        // No no_open_trade answer means the stop went out only after its fill had created T-1.
        Assert.Equal(0, host.Count("no_open_trade"));

        // A volume of zero makes the position flat, and the stop is then sent as canceled.
        host.Position("ES", 0m);
        await host.WaitUntil(() => host.Count("T-1 SL-1 canceled") == 1);
    }

    [Fact]
    public async Task A_day_loss_beyond_the_limit_shows_on_the_status_panel()
    {
        await using var host = await Start(("ApiKey", "key-1"), ("AccountId", "J-1"), ("LossWarningLimit", 500m), ("DailyLimitEnabled", true));
        // A local function is used, so each call renders the panel again from the latest position
        // event.
        bool Warned() => host.Render().Any(line => line.StartsWith("Daily loss limit reached"));

        // A realized loss of 400 stays below the 500 limit, so no warning shows; 600 in the next
        // step goes past it.
        host.Position("ES", 0m, -400m);
        Assert.False(Warned());

        host.Position("ES", 0m, -600m);
        Assert.True(Warned());

        // Warnings on with no limit left block syncing, and the panel says so until a limit is set.
        host.Set("LossWarningLimit", 0m);
        // The error shows at once after Set, with no wait.
        Assert.Contains("Configuration error", host.Render());
        host.Set("LossWarningLimit", 500m);
        // Restoring a limit lets syncing resume, which takes a reconnect, so the test waits here.
        await host.WaitUntil(() => host.Render().Contains(Connected));
    }

    [Fact]
    public async Task Reset_local_state_drops_pending_data_and_files_and_sync_starts_again()
    {
        await using var host = await Start(("ApiKey", "key-1"), ("AccountId", "J-1"));
        // Scans every JSON file in the state-v2 folder for the text, which shows whether persisted
        // state still mentions an order.
        bool FilesHold(string text) => Directory.GetFiles(Path.Combine(host.DataPath, "Sytabex", "state-v2"), "*.json")
            .Any(file => File.ReadAllText(file).Contains(text));
        await host.WaitUntil(() => host.Render().Contains(Connected));

        // A stop without an open trade stays pending: the service has no trade to attach it to.
        host.TradingManager.StopLossOrderIds.Add("SL-7");
        host.PlaceStop("SL-7", 4990m);
        // No fill has been made on this fresh server, so the level is answered with no_open_trade.
        await host.WaitUntil(() => host.Count("no_open_trade") > 0);
        Assert.True(host.Store!.HasPendingItems() && FilesHold("SL-7"));

        host.Set("ResetLocalState", true);
        Assert.False(host.Store!.HasPendingItems());
        // Both checks follow Set directly, so the reset clears the store and its files before Set
        // returns.
        Assert.False(FilesHold("SL-7"));

        await host.WaitUntil(() => host.Render().Contains(Connected));
        host.Fill("ES", OrderDirections.Buy, 5001m);
        // Syncing after the reset still creates trades on the server.
        await host.WaitUntil(() => host.Count("ES buy 1@5001 -> created") == 1);
    }

    [Fact]
    public async Task Debug_mode_writes_its_log_file()
    {
        await using var host = await Start(("ApiKey", "key-1"), ("AccountId", "J-1"));
        // Random ids keep other tests' log text from matching by chance.
        var before = "debug-" + Guid.NewGuid().ToString("N");
        var after = "debug-" + Guid.NewGuid().ToString("N");

        // This order is raised before DebugMode is on, so it must not appear in the log.
        host.Indicator.RaiseNewOrder(new Order { Id = before, AccountID = Broker, SecurityId = "ES" });
        host.Set("DebugMode", true);
        host.Indicator.RaiseNewOrder(new Order { Id = after, AccountID = Broker, SecurityId = "ES" });

        // LogPath is read from the private logger field because the host exposes no other route to
        // the file.
        var log = File.ReadAllText(((DebugLogger)host.Field("_debugLogger")!).LogPath);
        Assert.Contains("id=" + after, log);
        Assert.DoesNotContain(before, log);
    }

    [Fact]
    public async Task Disabling_stops_the_sync_and_enabling_restarts_it()
    {
        await using var host = await Start(("ApiKey", "key-1"), ("AccountId", "J-1"));
        await host.WaitUntil(() => host.Render().Contains(Connected));

        host.Set("Enabled", false);
        host.Fill("ES", OrderDirections.Buy, 5001m);
        Assert.Contains("Disabled", host.Render());
        // A fill made while disabled is not even queued.
        Assert.False(host.Store!.HasPendingItems());

        host.Set("Enabled", true);
        await host.WaitUntil(() => host.Render().Contains(Connected));
        host.Fill("ES", OrderDirections.Buy, 5002m);
        await host.WaitUntil(() => host.Count("ES buy 1@5002 -> created") == 1);
        // Only the 5002 fill was posted, so the fill made while disabled was not sent later
        // either.
        Assert.Equal(1, host.Count(Executions));
    }

    [Fact]
    public async Task Retry_worker_resends_a_failed_execution_once_its_backoff_has_elapsed()
    {
        // Nothing listens on the port until the journal starts there.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var client = new SytabexApiClient();
        client.Configure(url + "/api/v2", "key-1");
        var queue = new BoundedRetryQueue();
        // The payload is already serialized JSON and is sent as it stands.
        var item = new PendingExecution
        {
            ExecutionId = "E-1",
            PayloadJson = """{"accountId":"J-1","source":"atas","mode":"live","executionId":"E-1","symbol":"ES","side":"buy","quantity":1,"price":5001,"executedAt":1700000000000}""",
        };
        queue.Enqueue(item);
        string? tradeId = null;
        // The callback keeps the trade id the worker reports once the execution is accepted.
        var worker = new RetryWorker(queue, client, new CircuitBreaker(3), new SyncStatus(), (_, id) => tradeId = id);
        // Tick returns before its send completes, so each step polls the private _isProcessing
        // flag until it is back to 0 and the step's own condition holds.
        var processing = typeof(RetryWorker).GetField("_isProcessing", BindingFlags.Instance | BindingFlags.NonPublic)!;
        Task Tick(Func<bool> until)
        {
            worker.Tick();
            return Poll(() => (int)processing.GetValue(worker)! == 0 && until());
        }

        // With nothing listening, the first attempt fails: AttemptCount becomes 1 and the item
        // stays queued.
        await Tick(() => item.AttemptCount == 1);
        Assert.Equal(1, queue.Count);
        // After the failure, the next attempt is scheduled 10 to 15 seconds later.
        Assert.InRange(item.NextAttemptUtc - DateTime.UtcNow, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(15));

        await using var server = await JournalServer.StartAsync(Keys(), url);
        // The backoff has not run out yet, so this tick sends nothing and the server logs no line.
        await Tick(() => true);
        Assert.Empty(server.Lines);

        // A rejected key keeps the execution queued, and a new key applies after the first sends.
        client.Configure(url + "/api/v2", "bad-key");
        // Moving NextAttemptUtc back to now skips the backoff without waiting it out.
        item.NextAttemptUtc = DateTime.UtcNow;
        await Tick(() => item.AttemptCount == 2);
        // A rejected key does not drop the item: it is still the one entry in the queue.
        Assert.Equal(1, queue.Count);

        client.Configure(url + "/api/v2", "key-1");
        item.NextAttemptUtc = DateTime.UtcNow;
        await Tick(() => queue.Count == 0);
        // The server's T-1 reaches the test only through the worker's callback.
        Assert.Equal("T-1", tradeId);
        Assert.Single(server.Lines, line => line.Contains("J-1 ES buy 1@5001 -> created trade T-1"));
    }
}
