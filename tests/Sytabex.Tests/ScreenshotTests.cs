/*
 * Tests the screenshot path from capture availability, through the settings grid, to the drainer
 * that turns queued screenshot intents into uploads. Before each test, a journal server starts
 * with one API key mapped to account ACC-1, and the shared API client is pointed at it. The
 * drainer tests queue an intent in a state file under a per-test temp folder. They then run the
 * drainer over a fake two-display screen and check both the store's ready intents and the lines
 * the server logged.
 */
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using JournalService;
using Sytabex.Core;
using Sytabex.Networking;
using Sytabex.Persistence;
using Sytabex.Screenshots;
using SytabexIndicator = Sytabex.Sytabex;

namespace Sytabex.Tests;

public sealed class ScreenshotTests : IAsyncLifetime
{
    /// <summary>
    /// Every fake capture returns this array, so the server's record line must report exactly its
    /// length.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
    /// <summary>
    /// These settings must appear in the grid only when capture is available; display slots beyond
    /// the detected displays are checked separately.
    /// </summary>
    private static readonly string[] ScreenshotSettings =
        ["ScreenshotsEnabled", "ScreenshotUploadMode", "DetectScreenshotDisplays", "ScreenshotDisplay1", "ScreenshotDisplay2"];

    /// <summary>
    /// A unique folder per test instance keeps runs from sharing a state file; DisposeAsync removes
    /// it.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "sytabex-shots-" + Guid.NewGuid().ToString("N"));
    private readonly SytabexApiClient _client = new();
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before each test, hence the null-forgiving
    /// initializer.
    /// </summary>
    private JournalServer _server = null!;

    public async Task InitializeAsync()
    {
        // Only key-a is known and it may post for ACC-1 alone, which is the account OpenTrade's
        // execution uses.
        _server = await JournalServer.StartAsync(new Dictionary<string, string[]> { ["key-a"] = ["ACC-1"] });
        _client.Configure(_server.ApiBaseUrl, "key-a");
    }

    public async Task DisposeAsync()
    {
        // The client is disposed before the server stops, then the temp folder is removed if a
        // test created it.
        _client.Dispose();
        await _server.DisposeAsync();
        if (Directory.Exists(_root))
            Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public void Factory_CapturesOnlyOnMacOS()
    {
        var service = ScreenCaptureServiceFactory.Create();

        // Availability must match macOS exactly; elsewhere the service must detect no displays and
        // resolve no targets.
        Assert.Equal(OperatingSystem.IsMacOS(), service.IsAvailable);
        if (!service.IsAvailable)
        {
            Assert.Empty(service.DetectDisplays());
            Assert.Empty(service.ResolveTargets(ScreenshotUploadMode.EachDisplay));
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void SettingsGrid_ShowsScreenshotSettingsOnlyWhereCaptureIsAvailable(bool available)
    {
        var indicator = new SytabexIndicator();
        // On this system the factory gives the unavailable service; the available case swaps in the fake screen.
        if (available)
            typeof(SytabexIndicator).GetField("_screenCaptureService", BindingFlags.Instance | BindingFlags.NonPublic)!
                .SetValue(indicator, new FakeScreen());
        // ScreenshotsAvailable follows the service held by the indicator, so replacing the private
        // field is enough to flip it.
        Assert.Equal(available, indicator.ScreenshotsAvailable);

        // TypeDescriptor is what a property grid reads, so this sees the same set of properties
        // the settings grid would show.
        var properties = TypeDescriptor.GetProperties(indicator);

        Assert.NotNull(properties["ApiKey"]);
        Assert.All(ScreenshotSettings, name => Assert.Equal(available, properties[name] is not null));
        // Only detected displays get a slot, named by the display's label.
        Assert.Null(properties["ScreenshotDisplay3"]);
        // The fake's second display is labelled Right screen, so its slot takes that label as its
        // display name.
        if (available)
            Assert.Equal("Right screen", properties["ScreenshotDisplay2"]!.DisplayName);
    }

    [Fact]
    public async Task Drainer_ExpandsIntentPerTarget_ThenUploadsEachToTheTrade()
    {
        // A real execution opens a trade on the server, so the uploads have a trade to attach to.
        var tradeId = await OpenTrade();
        using var store = NewStore();
        store.UpsertScreenshotIntent(Intent(tradeId));
        var screen = new FakeScreen();
        // Both callbacks are ignored; outcomes are checked through the store and the server log
        // instead.
        using var uploader = new ScreenshotUploader(_client, _ => { }, _ => { });
        var drainer = NewDrainer(store, uploader, screen);

        // First drain: the intent with an empty CaptureTarget is split into one intent per target,
        // and nothing is uploaded yet.
        await drainer.DrainAsync(CancellationToken.None);

        // The mode and selected keys come straight from the drainer's delegates; the fake still
        // returns both displays although only right is selected.
        Assert.Equal((ScreenshotUploadMode.EachDisplay, "right"), (screen.Mode, Assert.Single(screen.SelectedKeys!)));
        // Expanded ids append the target key to the original id, e.g. tradeId:Entry becomes
        // tradeId:Entry:left and tradeId:Entry:right.
        Assert.Equal(
            [$"{tradeId}:Entry:left", $"{tradeId}:Entry:right"],
            store.GetReadyScreenshotIntents(10, long.MaxValue).Select(intent => intent.IntentId).Order());
        Assert.DoesNotContain(_server.Lines, line => line.StartsWith("POST screenshots/upload-url"));

        // Second drain uploads the expanded intents and removes them from the queue.
        await drainer.DrainAsync(CancellationToken.None);

        Assert.Empty(store.GetReadyScreenshotIntents(10, long.MaxValue));
        // Each recorded file name ends with the trade id, the lowercased trigger and the target's
        // suffix, e.g. -tradeId-entry-left.png.
        foreach (var suffix in new[] { "-left", "-right" })
            Assert.Contains(_server.Lines, line => line.StartsWith("POST screenshots/record")
                && line.Contains($"recorded {Png.Length} bytes") && line.EndsWith($"-{tradeId}-entry{suffix}.png"));
    }

    [Fact]
    public async Task Drainer_KeepsIntentQueued_WhenNoTargetsExist()
    {
        using var store = NewStore();
        store.UpsertScreenshotIntent(Intent("T-9"));
        using var uploader = new ScreenshotUploader(_client, _ => { }, _ => { });

        // With an empty target list the intent cannot be expanded.
        await NewDrainer(store, uploader, new FakeScreen { Targets = [] }).DrainAsync(CancellationToken.None);

        var kept = Assert.Single(store.GetReadyScreenshotIntents(10, long.MaxValue));
        // The original intent stays queued with one attempt counted and the reason kept as its
        // last error.
        Assert.Equal(("T-9:Entry", 1, "No screenshot targets available"), (kept.IntentId, kept.AttemptCount, kept.LastError));
        // Nothing reaches the server when there is nothing to capture.
        Assert.Empty(_server.Lines);
    }

    private SytabexStateStore NewStore() => new(Path.Combine(_root, "state.json"));

    /// <summary>
    /// Screenshots are always enabled here, the mode is EachDisplay and only the right display is
    /// selected.
    /// </summary>
    private static ScreenshotIntentDrainer NewDrainer(SytabexStateStore store, ScreenshotUploader uploader, FakeScreen screen)
        => new(store, uploader, new CircuitBreaker(3), screen, () => true,
            () => ScreenshotUploadMode.EachDisplay, () => ["right"]);

    /// <summary>
    /// An empty CaptureTarget is the form the drainer expands into per-target intents.
    /// </summary>
    private static PersistedScreenshotIntent Intent(string tradeId) => new()
    {
        IntentId = tradeId + ":Entry",
        TradeId = tradeId,
        RawSymbol = "ES",
        Trigger = "Entry",
        CaptureTarget = "",
        CreatedUtcMs = 1,
    };

    private async Task<string> OpenTrade()
    {
        // The server answers a buy fill on ACC-1 with the trade it opened; that id becomes the
        // intent's TradeId.
        var response = await _client.SendExecutionAsync(
            """{"accountId":"ACC-1","source":"atas","mode":"live","executionId":"e1","symbol":"ES","side":"buy","quantity":1,"price":5000,"executedAt":1700000000000}""");
        return response.PrimaryTradeId!;
    }

    /// <summary>
    /// The screen double: two displays, each captured as the same few PNG bytes.
    /// </summary>
    private sealed class FakeScreen : IScreenCaptureService
    {
        /// <summary>
        /// Two side-by-side 100 by 100 regions; init lets a test swap the list, as the no-targets
        /// test does.
        /// </summary>
        public List<ScreenshotCaptureTarget> Targets { get; init; } =
            [new("left", "-left", new Rectangle(0, 0, 100, 100)), new("right", "-right", new Rectangle(100, 0, 100, 100))];

        /// <summary>
        /// These hold the last arguments given to ResolveTargets, so tests can check what the
        /// drainer asked for.
        /// </summary>
        public ScreenshotUploadMode Mode { get; private set; }
        public IReadOnlyCollection<string>? SelectedKeys { get; private set; }

        public bool IsAvailable => true;

        public void RequestCaptureAccess()
        {
        }

        public IReadOnlyList<ScreenshotDisplayDescriptor> DetectDisplays() => [new("left", "Left screen"), new("right", "Right screen")];

        /// <summary>
        /// Mode and keys are only recorded; every target is returned regardless.
        /// </summary>
        public IReadOnlyList<ScreenshotCaptureTarget> ResolveTargets(ScreenshotUploadMode mode, IReadOnlyCollection<string>? selectedDisplayKeys = null)
        {
            (Mode, SelectedKeys) = (mode, selectedDisplayKeys);
            return Targets;
        }

        /// <summary>
        /// Matches by key among Targets and gives null when none has that key.
        /// </summary>
        public ScreenshotCaptureTarget? ResolveTarget(string key) => Targets.FirstOrDefault(target => target.Key == key);

        public Task<byte[]?> CaptureAsync(ScreenshotCaptureTarget target, CancellationToken ct) => Task.FromResult<byte[]?>(Png);
    }
}
