/*
 * Mirrors the trader's executions, protective order levels and screenshots from an ATAS chart to a
 * remote sync API, and draws a status HUD on the chart. InitializeLifetime builds the long-lived
 * parts: status, renderer, feed adapter, order tracker and a state store chosen by API URL and
 * account id. It then subscribes to platform events and a timer, and calls
 * StartOrRefreshTransport, which builds a fresh API client, circuit breaker, drainers and
 * execution coordinator under _transportLock. Platform callbacks and the timer refresh the sync
 * scope, write order-level observations into the store under _orderSyncLock and start drains, each
 * guarded by an interlocked flag so that only one run of each kind is in flight. Settings pass
 * through SetProperty, whose guards can refuse connection changes. A session generation counter
 * lets async work drop results that belong to a transport already replaced.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ATAS.DataFeedsCore;
using ATAS.Indicators;
using OFT.Attributes;
using OFT.Attributes.Editors;
using OFT.Localization;
using OFT.Rendering.Context;
using Utils.Common.Logging;
using Sytabex.Core;
using Sytabex.Networking;
using Sytabex.Persistence;
using Sytabex.Rendering;
using Sytabex.Resources;
using Sytabex.Screenshots;

namespace Sytabex
{
    [DisplayName("Sytabex")]
    [TypeDescriptionProvider(typeof(SytabexSettingsTypeDescriptionProvider))]
    public class Sytabex : Indicator
    {
        /// <summary>
        /// ResolveApiUrl falls back to one of the first two URLs, chosen by UseTestApiEndpoint,
        /// only when no override is set. LegacyV1ApiUrl is never used as a target:
        /// NormalizeApiUrlOverride compares overrides against it and discards a match, so an old
        /// override falls through to the normal choice.
        /// </summary>
        private const string DefaultApiUrl = "https://sync.example/api/v2";
        private const string TestApiUrl = "https://test.sync.example/api/v2";
        private const string LegacyV1ApiUrl = "https://sync.example/api/v1";
        /// <summary>
        /// The environment variable is read before the override file under the platform data path,
        /// and both go through NormalizeApiUrlOverride. Both are read again on every ResolveApiUrl
        /// call, including the calls made by ValidateSettings and CanIngestSyncData.
        /// </summary>
        private const string ApiUrlOverrideEnvironmentVariable = "SYTABEX_ATAS_API_URL";
        private const string ApiUrlOverrideFileName = "api-url.txt";

        /// <summary>
        /// OnTimerTick runs at this period. Each tick re-resolves the scope, refreshes the
        /// daily-limit monitor and queue depth, and starts a due health check, a pending order
        /// snapshot and all four drains.
        /// </summary>
        private static readonly TimeSpan RetryTickInterval = TimeSpan.FromSeconds(2);
        /// <summary>
        /// This is the minimum gap between health checks, measured from _lastHealthCheckUtcMs.
        /// StartOrRefreshTransport and the local state reset set that field to 0, so the first
        /// check of a new session is due at once.
        /// </summary>
        private static readonly TimeSpan HealthCheckInterval = TimeSpan.FromMinutes(5);
        /// <summary>
        /// This value is converted to milliseconds and passed, with the session start time, to
        /// RemoveStaleRealtimeExecutionsBeforeSession when the transport starts.
        /// </summary>
        private static readonly TimeSpan MaxRealtimeExecutionObservationDelay = TimeSpan.FromMinutes(5);
        /// <summary>
        /// These are the times the DetectScreenshotDisplays and ResetLocalState checkboxes stay
        /// ticked in the grid before the async helpers clear them again.
        /// </summary>
        private static readonly TimeSpan DetectScreensFeedbackDuration = TimeSpan.FromMilliseconds(500);
        private static readonly TimeSpan ResetLocalStateFeedbackDuration = TimeSpan.FromMilliseconds(500);
        /// <summary>
        /// This is the default delay used by the one-argument ScheduleAccountDiscovery, which API
        /// key edits call. Each new schedule cancels the pending delay, so several edits within
        /// this window end in a single accounts request.
        /// </summary>
        private static readonly TimeSpan AccountDiscoveryDelay = TimeSpan.FromMilliseconds(700);

        private string _apiKey = "";

        /// <summary>
        /// This value is shown in the account combo box. SetAccountSelectionValue keeps it in line
        /// with _accountId. It can also hold a typed value that matches no discovered account, and
        /// in that case AccountId is left unchanged.
        /// </summary>
        private string _accountSelection = "";

        /// <summary>
        /// This is the target account id. When it is empty, IsSetupRequired is true and no
        /// transport starts. When AccountRouting.IsAuto accepts it,
        /// AnnounceCurrentBrokerAccountAsync reports the selected platform portfolio to the API.
        /// </summary>
        private string _accountId = "";

        private bool _useTestApiEndpoint;

        private bool _enabled = true;
        /// <summary>
        /// This version is persisted with the settings. ApplyConfigurationMigrations maps the
        /// legacy screenshot scope when the value is below 3, then raises it to the current
        /// version, so the migration runs once per saved configuration.
        /// </summary>
        private int _configVersion;
        private bool _resetLocalStateFeedback;
        private InstrumentScope _instrumentScope;
        private bool _dailyLimitEnabled;
        private decimal _dailyProfitLimit;
        private decimal _dailyLossLimit;
        private DailyLimitScope _dailyLimitScope;
        private bool _screenshotsEnabled;
        private bool _detectScreenshotDisplaysFeedback;
        private ScreenshotUploadMode _screenshotUploadMode;
        private string _selectedScreenshotDisplayKeys = string.Empty;
        /// <summary>
        /// These eight fixed slots back ScreenshotDisplay1 to ScreenshotDisplay8.
        /// RefreshScreenshotDisplays fills them in detection order and hides the unused ones. The
        /// loop is bounded by the slot count, so a ninth or later display gets no checkbox.
        /// </summary>
        private readonly ScreenshotDisplaySlot[] _screenshotDisplaySlots = new[]
        {
            new ScreenshotDisplaySlot(),
            new ScreenshotDisplaySlot(),
            new ScreenshotDisplaySlot(),
            new ScreenshotDisplaySlot(),
            new ScreenshotDisplaySlot(),
            new ScreenshotDisplaySlot(),
            new ScreenshotDisplaySlot(),
            new ScreenshotDisplaySlot()
        };
        /// <summary>
        /// The legacy screenshot scope is read only by ApplyConfigurationMigrations, for
        /// configurations older than version 3.
        /// </summary>
        private ScreenshotScope _legacyScreenshotScope;
        private HudStyle _hudStyle;
        private HudPosition _hudPosition;
        private string _legacyRiskFormatSlot = string.Empty;
        private bool _debugMode;

        /// <summary>
        /// The screen capture service is created once per indicator. Its IsAvailable flag gates
        /// display detection, the screenshot settings and ScreenshotsOperational.
        /// </summary>
        private readonly IScreenCaptureService _screenCaptureService = ScreenCaptureServiceFactory.Create();
        /// <summary>
        /// The lock order is _transportLock first, then _orderSyncLock. StartOrRefreshTransport
        /// reaches LoadOrderProjectionForCurrentScope while holding the transport lock, and
        /// ResetLocalStateFromSettings nests both locks in that order.
        /// </summary>
        private readonly object _transportLock = new();
        /// <summary>
        /// This lock guards replacement of _currentScope, the order tracker, _orderProjectionLoaded
        /// and every ApplyLevelObservationLocked write, so a scope change cannot interleave with
        /// writing a level observation.
        /// </summary>
        private readonly object _orderSyncLock = new();
        /// <summary>
        /// This lock guards only the reference and contents of _availableAccounts. Readers copy the
        /// list or search it while holding the lock.
        /// </summary>
        private readonly object _accountSelectionLock = new();
        private readonly object _accountSelectionSourcesLock = new();
        /// <summary>
        /// Whenever discovery returned at least one account, the first entry is the auto-routing
        /// item, followed by the deduplicated accounts sorted by name.
        /// </summary>
        private List<ApiAccountSummary> _availableAccounts = new();
        /// <summary>
        /// The combo-box sources are held weakly so that closed settings editors can be collected.
        /// Dead entries are pruned on register and on each refresh.
        /// </summary>
        private readonly List<WeakReference<AccountSelectionItemsSource>> _accountSelectionSources = new();
        /// <summary>
        /// This tracker decides whether a position change should request an execution reconcile. It
        /// is cleared whenever a new state store is opened and on teardown.
        /// </summary>
        private readonly PositionSyncReconcileTracker _positionSyncReconcileTracker = new();

        /// <summary>
        /// The state store and session ledger belong to the state identity (data path, API URL,
        /// account id). They survive transport restarts and are replaced only by
        /// EnsureStateStoreForCurrentIdentity, the local state reset or teardown.
        /// </summary>
        private SytabexStateStore? _stateStore;
        private SymbolSessionLedger? _symbolSessionLedger;
        /// <summary>
        /// These per-session parts are built by StartOrRefreshTransport only after every gate
        /// passes, and set to null by StopTransportCore. Code that uses them checks for null first.
        /// </summary>
        private SytabexApiClient? _apiClient;
        private CircuitBreaker? _circuitBreaker;
        private SyncStatus? _syncStatus;
        private StatusHudRenderer? _hudRenderer;
        private TradingStatisticsFeedAdapter? _feedAdapter;
        private ExecutionSyncCoordinator? _executionSyncCoordinator;
        private ExecutionOutboxDrainer? _executionDrainer;
        private LevelOutboxDrainer? _levelDrainer;
        private ScreenshotIntentDrainer? _screenshotDrainer;
        private ScreenshotUploader? _screenshotUploader;
        private ProtectiveOrderTracker? _orderTracker;
        private DebugLogger? _debugLogger;
        private DailyLimitWarningMonitor? _dailyLimitMonitor;
        /// <summary>
        /// Async session work receives this token through GetTransportToken. Stopping the transport
        /// cancels it. When no session exists, the token is CancellationToken.None.
        /// </summary>
        private CancellationTokenSource? _sessionCts;
        /// <summary>
        /// Account discovery has its own token source and generation, separate from the transport,
        /// so it can run while the transport is stopped or not yet configured.
        /// </summary>
        private CancellationTokenSource? _accountDiscoveryCts;
        private int _accountDiscoveryGeneration;
        /// <summary>
        /// This flag is set only after the platform services are present and every subscription is
        /// in place. Handlers, settings guards and restarts check it, so nothing runs against
        /// half-built state.
        /// </summary>
        private bool _lifetimeInitialized;
        /// <summary>
        /// The generation is incremented by every transport start, stop and local state reset.
        /// RunHealthCheckAsync captures it before awaiting, and ignores its result when the value
        /// has moved on.
        /// </summary>
        private int _sessionGeneration;
        private int _scopeGeneration;
        /// <summary>
        /// Each of these flags is 0 when idle and 1 while a run is in flight.
        /// Interlocked.CompareExchange sets a flag, and the finally block of the matching Run
        /// method or snapshot clears it.
        /// </summary>
        private int _isExecutionDrainRunning;
        private int _isExecutionSyncRunning;
        private int _isLevelDrainRunning;
        private int _isScreenshotDrainRunning;
        private int _isHealthCheckRunning;
        private int _isOrderSnapshotRunning;
        /// <summary>
        /// This starts true, so the first tick after a session starts takes an order snapshot.
        /// Order callbacks, scope changes and statistics rebuilds set it again.
        /// ProcessOrderSnapshotAsync clears it under the lock.
        /// </summary>
        private bool _ordersDirty = true;
        /// <summary>
        /// This decides whether the next snapshot seeds the tracker (false) or reconciles against
        /// what it already holds (true). Resetting the tracker sets it back to false.
        /// </summary>
        private bool _orderProjectionLoaded;
        /// <summary>
        /// This holds Unix milliseconds of the last health check attempt, set before the request is
        /// sent so that a failed check also waits a full interval.
        /// </summary>
        private long _lastHealthCheckUtcMs;
        /// <summary>
        /// The current scope snapshot is compared by ScopeKey only. It is replaced under
        /// _orderSyncLock, and many readers copy it first and then use the copy.
        /// </summary>
        private SyncScopeSnapshot _currentScope;
        /// <summary>
        /// This is the identity key of the open store. A matching key lets
        /// EnsureStateStoreForCurrentIdentity keep the current store open.
        /// </summary>
        private string? _stateIdentityKey;
        /// <summary>
        /// This remembers the legacy state path that was last logged, so the "ignored" message is
        /// written once per path rather than on every restart.
        /// </summary>
        private string? _ignoredLegacyStatePath;
        /// <summary>
        /// StartOrRefreshTransport clears this on each start, so every new session announces the
        /// broker account again once it connects.
        /// </summary>
        private string? _lastAnnouncedSourceAccountId;
        /// <summary>
        /// This is the cross-trading object currently subscribed through reflection. It is null
        /// when none was found or when subscribing failed.
        /// </summary>
        private object? _crossTradingContext;
        private readonly object _crossTradingContextLock = new();
        /// <summary>
        /// The handler delegate is created once in the constructor, so RemoveEventHandler receives
        /// the same instance that AddEventHandler registered.
        /// </summary>
        private readonly EventHandler _crossTradingInstrumentChangedHandler;

        [Display(ResourceType = typeof(SytabexStrings), Name = "Enabled", GroupName = "GroupConnection", Order = 10)]
        public bool Enabled
        {
            get => _enabled;
            // The guard receives the requested Enabled value. The other connection guards pass the
            // current Enabled instead.
            set => SetProperty(ref _enabled, value, OnEnabledChanged, CanApplyEnabledChange, nameof(Enabled));
        }

        [Display(ResourceType = typeof(SytabexStrings), Name = "UseTestApiEndpoint", Description = "UseTestApiEndpointDescription", GroupName = "GroupAdvanced", Order = 210)]
        public bool UseTestApiEndpoint
        {
            get => _useTestApiEndpoint;
            set => SetProperty(ref _useTestApiEndpoint, value, OnUseTestApiEndpointChanged, CanApplyUseTestApiEndpointChange, nameof(UseTestApiEndpoint));
        }

        [Display(ResourceType = typeof(SytabexStrings), Name = "ApiKey", GroupName = "GroupConnection", Order = 20)]
        public string ApiKey
        {
            get => _apiKey;
            set
            {
                // Trimming turns a whitespace-only key into an empty one. An empty key makes
                // IsSetupRequired true, and ScheduleAccountDiscovery then clears the account list.
                var normalized = value?.Trim() ?? string.Empty;
                SetProperty(ref _apiKey, normalized, OnApiKeyChanged, CanApplyApiKeyChange, nameof(ApiKey));
            }
        }

        [Display(ResourceType = typeof(SytabexStrings), Name = "AccountSelection", Description = "AccountSelectionDescription", GroupName = "GroupConnection", Order = 30)]
        [ComboBoxEditor(typeof(AccountSelectionItemsSource), DisplayMember = "DisplayName", ValueMember = "Id", IsTextEditable = false)]
        public string AccountSelection
        {
            get => _accountSelection;
            // This setter bypasses SetProperty. ApplyAccountSelection maps the chosen combo entry
            // to AccountId, and runs the account guard and restart only when the entry matches a
            // discovered account.
            set => ApplyAccountSelection(value);
        }

        [Display(ResourceType = typeof(SytabexStrings), Name = "AccountId", GroupName = "GroupAdvanced", Order = 220)]
        public string AccountId
        {
            get => _accountId;
            set
            {
                var normalized = value?.Trim() ?? string.Empty;
                SetProperty(ref _accountId, normalized, OnAccountIdChanged, CanApplyAccountIdChange, nameof(AccountId));
            }
        }

        [Display(ResourceType = typeof(SytabexStrings), Name = "IndicatorVersion", GroupName = "GroupAdvanced", Order = 230)]
        [ReadOnly(true)]
        public string IndicatorVersion => Core.IndicatorVersion.DisplayVersion;

        [Display(ResourceType = typeof(SytabexStrings), Name = "ResetLocalState", Description = "ResetLocalStateDescription", GroupName = "GroupAdvanced", Order = 240)]
        public bool ResetLocalState
        {
            get => _resetLocalStateFeedback;
            set
            {
                // Only a true write acts, so the checkbox works as a button. The grid can write
                // false later without effect, and the feedback flag is reset by the delayed
                // helper.
                if (!value)
                {
                    return;
                }

                _resetLocalStateFeedback = true;
                RaisePropertyChanged(nameof(ResetLocalState));
                // The reset runs synchronously inside the setter, before the delayed feedback
                // reset is started.
                ResetLocalStateFromSettings();
                ClearResetLocalStateFeedbackAsync();
            }
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public int ConfigVersion
        {
            get => _configVersion;
            // This setter bypasses SetProperty and raises no change notification. The value is
            // persisted and is meant to be read only by ApplyConfigurationMigrations.
            set => _configVersion = value;
        }

        [Display(ResourceType = typeof(SytabexStrings), Name = "InstrumentScope", GroupName = "GroupSync", Order = 55)]
        public InstrumentScope InstrumentScope
        {
            get => _instrumentScope;
            set => SetProperty(ref _instrumentScope, value, OnInstrumentScopeChanged, CanApplyInstrumentScopeChange, nameof(InstrumentScope));
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string LegacyRiskFormatSlot
        {
            get => _legacyRiskFormatSlot;
            set => _legacyRiskFormatSlot = value ?? string.Empty;
        }

        [Display(ResourceType = typeof(SytabexStrings), Name = "DailyLimitEnabled", Description = "DailyLimitEnabledDescription", GroupName = "GroupRisk", Order = 60)]
        public bool DailyLimitEnabled
        {
            get => _dailyLimitEnabled;
            // The risk settings have no guard. Through OnDailyLimitSettingChanged they still
            // restart the transport, because ValidateSettings checks them.
            set => SetProperty(ref _dailyLimitEnabled, value, OnDailyLimitSettingChanged, null, nameof(DailyLimitEnabled));
        }

        [Display(ResourceType = typeof(SytabexStrings), Name = "DailyProfitLimit", Description = "DailyProfitLimitDescription", GroupName = "GroupRisk", Order = 62)]
        [Range(typeof(decimal), "0", "1000000000")]
        public decimal ProfitWarningLimit
        {
            get => _dailyProfitLimit;
            // NormalizeRiskLimit maps any value of zero or below to 0 and rounds to two places
            // away from zero. For example, -5 becomes 0, 12.345 becomes 12.35, and 12.344 becomes
            // 12.34.
            set => SetProperty(ref _dailyProfitLimit, NormalizeRiskLimit(value), OnDailyLimitSettingChanged, null, nameof(ProfitWarningLimit));
        }

        [Display(ResourceType = typeof(SytabexStrings), Name = "DailyLossLimit", Description = "DailyLossLimitDescription", GroupName = "GroupRisk", Order = 64)]
        [Range(typeof(decimal), "0", "1000000000")]
        public decimal LossWarningLimit
        {
            get => _dailyLossLimit;
            set => SetProperty(ref _dailyLossLimit, NormalizeRiskLimit(value), OnDailyLimitSettingChanged, null, nameof(LossWarningLimit));
        }

        [Display(ResourceType = typeof(SytabexStrings), Name = "DailyLimitScope", Description = "DailyLimitScopeDescription", GroupName = "GroupRisk", Order = 66)]
        public DailyLimitScope DailyLimitScope
        {
            get => _dailyLimitScope;
            // A scope change only rebuilds the monitor. Unlike the two limits and the enable flag,
            // it does not restart the transport.
            set => SetProperty(ref _dailyLimitScope, value, RebuildDailyLimitMonitor, null, nameof(DailyLimitScope));
        }

        [Display(ResourceType = typeof(SytabexStrings), Name = "ScreenshotsEnabled", GroupName = "GroupScreenshots", Order = 70)]
        public bool ScreenshotsEnabled
        {
            get => _screenshotsEnabled;
            set => SetProperty(ref _screenshotsEnabled, value, OnScreenshotsEnabledChanged, null, nameof(ScreenshotsEnabled));
        }

        [Display(ResourceType = typeof(SytabexStrings), Name = "ScreenshotUploadMode", Description = "ScreenshotUploadModeDescription", GroupName = "GroupScreenshots", Order = 72)]
        public ScreenshotUploadMode ScreenshotUploadMode
        {
            get => _screenshotUploadMode;
            // There is no change callback. The screenshot drainer reads this property through a
            // delegate on each run, so a new mode applies without a transport restart.
            set => SetProperty(ref _screenshotUploadMode, value, null, null, nameof(ScreenshotUploadMode));
        }

        [Display(ResourceType = typeof(SytabexStrings), Name = "DetectScreenshotDisplays", Description = "DetectScreenshotDisplaysDescription", GroupName = "GroupScreenshots", Order = 74)]
        public bool DetectScreenshotDisplays
        {
            get => _detectScreenshotDisplaysFeedback;
            set
            {
                // As with ResetLocalState, only true acts. The refresh is told to refresh the open
                // settings editor as well when the set of displays changed.
                if (!value)
                {
                    return;
                }

                _detectScreenshotDisplaysFeedback = true;
                RaisePropertyChanged(nameof(DetectScreenshotDisplays));
                RefreshScreenshotDisplays(true);
                ClearDetectScreenshotDisplaysFeedbackAsync();
            }
        }

        [Display(ResourceType = typeof(SytabexStrings), Name = "ScreenshotDisplay1", Description = "ScreenshotDisplaysDescription", GroupName = "GroupScreenshots", Order = 76)]
        public bool ScreenshotDisplay1
        {
            // Reading a slot can trigger display detection when no slot is visible yet. A hidden
            // slot always reads false.
            get => GetScreenshotDisplaySlotSelected(0);
            set => SetScreenshotDisplaySlotSelected(0, value);
        }

        [Display(ResourceType = typeof(SytabexStrings), Name = "ScreenshotDisplay2", Description = "ScreenshotDisplaysDescription", GroupName = "GroupScreenshots", Order = 77)]
        public bool ScreenshotDisplay2
        {
            get => GetScreenshotDisplaySlotSelected(1);
            set => SetScreenshotDisplaySlotSelected(1, value);
        }

        [Display(ResourceType = typeof(SytabexStrings), Name = "ScreenshotDisplay3", Description = "ScreenshotDisplaysDescription", GroupName = "GroupScreenshots", Order = 78)]
        public bool ScreenshotDisplay3
        {
            get => GetScreenshotDisplaySlotSelected(2);
            set => SetScreenshotDisplaySlotSelected(2, value);
        }

        [Display(ResourceType = typeof(SytabexStrings), Name = "ScreenshotDisplay4", Description = "ScreenshotDisplaysDescription", GroupName = "GroupScreenshots", Order = 79)]
        public bool ScreenshotDisplay4
        {
            get => GetScreenshotDisplaySlotSelected(3);
            set => SetScreenshotDisplaySlotSelected(3, value);
        }

        [Display(ResourceType = typeof(SytabexStrings), Name = "ScreenshotDisplay5", Description = "ScreenshotDisplaysDescription", GroupName = "GroupScreenshots", Order = 80)]
        public bool ScreenshotDisplay5
        {
            get => GetScreenshotDisplaySlotSelected(4);
            set => SetScreenshotDisplaySlotSelected(4, value);
        }

        [Display(ResourceType = typeof(SytabexStrings), Name = "ScreenshotDisplay6", Description = "ScreenshotDisplaysDescription", GroupName = "GroupScreenshots", Order = 81)]
        public bool ScreenshotDisplay6
        {
            get => GetScreenshotDisplaySlotSelected(5);
            set => SetScreenshotDisplaySlotSelected(5, value);
        }

        [Display(ResourceType = typeof(SytabexStrings), Name = "ScreenshotDisplay7", Description = "ScreenshotDisplaysDescription", GroupName = "GroupScreenshots", Order = 82)]
        public bool ScreenshotDisplay7
        {
            get => GetScreenshotDisplaySlotSelected(6);
            set => SetScreenshotDisplaySlotSelected(6, value);
        }

        [Display(ResourceType = typeof(SytabexStrings), Name = "ScreenshotDisplay8", Description = "ScreenshotDisplaysDescription", GroupName = "GroupScreenshots", Order = 83)]
        public bool ScreenshotDisplay8
        {
            get => GetScreenshotDisplaySlotSelected(7);
            set => SetScreenshotDisplaySlotSelected(7, value);
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string SelectedScreenshotDisplayKeys
        {
            get => _selectedScreenshotDisplayKeys;
            set
            {
                // Incoming keys are parsed and normalized before the slots are synced. For
                // example, "B", "A" and "b" on separate lines become "A" and "B" joined by
                // Environment.NewLine: "b" is dropped as a case-insensitive duplicate of "B", and
                // the rest are sorted.
                _selectedScreenshotDisplayKeys = NormalizeScreenshotDisplayKeys(ParseScreenshotDisplayKeys(value));
                SyncScreenshotDisplaySelectionFromPersistedKeys();
            }
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public ScreenshotScope ScreenshotScope
        {
            get => _legacyScreenshotScope;
            set => _legacyScreenshotScope = value;
        }

        [Display(ResourceType = typeof(SytabexStrings), Name = "HudStyle", GroupName = "GroupDisplay", Order = 90)]
        public HudStyle HudStyle
        {
            get => _hudStyle;
            set => SetProperty(ref _hudStyle, value, null, null, nameof(HudStyle));
        }

        [Display(ResourceType = typeof(SytabexStrings), Name = "HudPosition", GroupName = "GroupDisplay", Order = 92)]
        public HudPosition HudPosition
        {
            get => _hudPosition;
            set => SetProperty(ref _hudPosition, value, null, null, nameof(HudPosition));
        }

        [Display(ResourceType = typeof(SytabexStrings), Name = "DebugMode", GroupName = "GroupAdvanced", Order = 250)]
        public bool DebugMode
        {
            get => _debugMode;
            // ApplyDebugModeChange creates a new DebugLogger when the mode is on and drops it when
            // it is off, so DebugLog becomes a no-op.
            set => SetProperty(ref _debugMode, value, ApplyDebugModeChange, null, nameof(DebugMode));
        }

        public Sytabex()
            : base(isCumulativeCalculationPossible: false)
        {
            _crossTradingInstrumentChangedHandler = (_, _) => OnCrossTradingInstrumentChanged();

            // Custom drawing must be enabled for OnRender to be called. Only the Final layout is
            // subscribed, and OnRender ignores any other layout.
            EnableCustomDrawing = true;
            SubscribeToDrawingEvents(DrawingLayouts.Final);
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();

            // Migrations run before InitializeLifetime so that the migrated upload mode and the
            // synced account selection are in place before the transport and its screenshot
            // drainer start.
            ApplyConfigurationMigrations();
            RefreshScreenshotDisplays();

            InitializeLifetime();
        }

        protected override void OnCalculate(int bar, decimal value)
        {
            // Bar values are ignored. The calculation pass is used only as one more trigger for
            // noticing scope changes.
            RefreshScopeContextIfChanged("calculate");
        }

        protected override void OnNewMyTrade(MyTrade myTrade)
        {
            DebugLog($"Chart callback OnNewMyTrade observed: {myTrade.SecurityId} {myTrade.OrderDirection} {myTrade.Volume}@{myTrade.Price} IsNew={myTrade.IsNew}");
            RefreshScopeContextIfChanged("trade event");
            // The timestamp detail is computed only in debug mode. The trade then goes to the same
            // handler that the feed adapter calls.
            if (DebugMode)
            {
                var normalizedTimeUtcMs = AtasTimestampNormalizer.ToUnixTimeMilliseconds(myTrade.Time);
                DebugLog($"Chart callback OnNewMyTrade ingesting live execution. accountId={myTrade.AccountID}, securityId={myTrade.SecurityId}, rawSymbol={ScopeResolver.ResolveTradeSymbol(myTrade) ?? "<null>"}, {AtasTimestampNormalizer.Describe(myTrade.Time, normalizedTimeUtcMs)}");
            }
            HandleRealtimeTradeEvent(new TradingStatisticsTradeEvent(TradingStatisticsTradeEventKind.Added, myTrade));
        }

        protected override void OnNewOrder(Order order)
        {
            DebugLog($"Chart callback OnNewOrder observed: {DescribeOrder(order)}");
            // Chart order callbacks go through HandleOrderChartCallback, which marks orders dirty
            // and also starts an immediate snapshot on top of handling the single event.
            HandleOrderChartCallback(new TradingStatisticsOrderEvent(TradingStatisticsOrderEventKind.Added, order));
        }

        protected override void OnOrderChanged(Order order)
        {
            DebugLog($"Chart callback OnOrderChanged observed: {DescribeOrder(order)}");
            HandleOrderChartCallback(new TradingStatisticsOrderEvent(TradingStatisticsOrderEventKind.Changed, order));
        }

        protected override void OnPositionChanged(Position position)
        {
            RefreshScopeContextIfChanged("position changed");
            // The monitor gets the chart-scope symbols and local time (DateTime.Now), the same
            // inputs used by OnRender and the timer tick.
            _dailyLimitMonitor?.OnPositionChangedForScopeSymbols(
                position,
                ResolveCurrentChartScopeSymbols(),
                DateTime.Now);
            HandlePositionSyncHint(position);
        }

        protected override void OnRender(RenderContext context, DrawingLayouts layout)
        {
            // Nothing is drawn before InitializeLifetime has created the status and renderer, or
            // after teardown has set them to null.
            if (layout != DrawingLayouts.Final || _syncStatus == null || _hudRenderer == null)
            {
                return;
            }

            var snapshot = _syncStatus.GetSnapshot();
            // The warning snapshot is null when no monitor exists, which happens when daily limits
            // are off or both limits are zero.
            var dailyLimitWarning = _dailyLimitMonitor?.RefreshForScopeSymbols(ResolveCurrentChartScopeSymbols(), DateTime.Now);
            _hudRenderer.Render(context, snapshot, dailyLimitWarning, HudStyle, HudPosition);
        }

        public override void Dispose()
        {
            // Teardown runs before base.Dispose, so subscriptions and the transport are stopped
            // while the base indicator is still intact.
            TeardownLifetime();
            base.Dispose();
        }

        public override string ToString() => "Sytabex";

        private void InitializeLifetime()
        {
            // Repeated initialization is a no-op. A failed attempt leaves the flag false, so a
            // later call tries again.
            if (_lifetimeInitialized)
            {
                return;
            }

            // The status and renderer are created outside the try block, so a failure below can
            // still show ConfigError with the exception message on the HUD.
            _syncStatus = new SyncStatus();
            _hudRenderer = new StatusHudRenderer();
            ApplyDebugModeChange();

            try
            {
                // A missing provider or missing settings throws into the catch block below.
                // _lifetimeInitialized then stays false and no events or timer are subscribed.
                if (TradingStatisticsProvider is null)
                {
                    throw new InvalidOperationException("ATAS trading statistics provider is unavailable.");
                }

                if (PlatformSettings is null)
                {
                    throw new InvalidOperationException("ATAS platform settings are unavailable.");
                }

                _feedAdapter = new TradingStatisticsFeedAdapter(TradingStatisticsProvider);
                _orderTracker = new ProtectiveOrderTracker(DebugLog);
                // The scope is resolved before the store is opened, because
                // EnsureStateStoreForCurrentIdentity persists this scope and loads its order
                // projections.
                _currentScope = ResolveCurrentScope();
                EnsureStateStoreForCurrentIdentity("initialize");
                // The feed adapter delivers order events, trade events, statistics rebuilds and
                // text hints to these four handlers. All of them check session state themselves.
                _feedAdapter.Start(
                    HandleRealtimeOrderEvent,
                    HandleRealtimeTradeEvent,
                    HandleStatisticsRebuilt,
                    HandleProviderHint);
                SubscribePlatformEvents();
                SubscribeCrossTradingEvents();
                SubscribeToTimer(RetryTickInterval, OnTimerTick);
                // The flag is set before the calls below, because OnScreenshotsEnabledChanged,
                // RestartTransportForConnectionSetting and the settings guards all check it.
                _lifetimeInitialized = true;

                RebuildDailyLimitMonitor();
                OnScreenshotsEnabledChanged();
                // The first account discovery runs with no delay. Later discoveries triggered by
                // key edits are debounced.
                ScheduleAccountDiscovery("initialize", TimeSpan.Zero);
                StartOrRefreshTransport("initialize");
                LoggerHelper.LogInfo(this, "Sytabex indicator initialized");
            }
            catch (Exception ex)
            {
                _syncStatus.TransitionTo(StatusState.ConfigError, ex.Message);
                LoggerHelper.LogError(this, "Sytabex failed to initialize: {0}", ex.Message);
            }
        }

        private void TeardownLifetime()
        {
            // If the indicator was never initialized, or initialization failed, there is nothing
            // to undo.
            if (!_lifetimeInitialized)
            {
                return;
            }

            // The transport is stopped first, so session work is cancelled before the feed adapter
            // and store it uses are disposed.
            StopTransport();
            CancelAccountDiscovery();

            // Each cleanup step has its own try block, so a failure in one does not skip the rest.
            try
            {
                if (TradingManager is not null)
                {
                    TradingManager.PortfolioSelected -= TradingManagerOnPortfolioSelected;
                    TradingManager.PortfolioChanged -= TradingManagerOnPortfolioChanged;
                    TradingManager.SecuritySelected -= TradingManagerOnSecuritySelected;
                }

                UnsubscribeCrossTradingEvents();
            }
            catch
            {
            }

            try
            {
                _feedAdapter?.Dispose();
            }
            catch
            {
            }

            try
            {
                _stateStore?.Dispose();
            }
            catch
            {
            }

            try
            {
                _hudRenderer?.Dispose();
            }
            catch
            {
            }

            // Setting these fields to null makes every handler and timer path take its null-check
            // early return until the indicator is initialized again.
            _stateStore = null;
            _symbolSessionLedger = null;
            _feedAdapter = null;
            _executionSyncCoordinator = null;
            _orderTracker = null;
            _hudRenderer = null;
            _dailyLimitMonitor = null;
            _debugLogger = null;
            _syncStatus = null;
            _stateIdentityKey = null;
            _ignoredLegacyStatePath = null;
            // Setting an empty account list also pushes an empty list to every open combo box
            // source.
            UpdateAvailableAccounts(Array.Empty<ApiAccountSummary>());
            _positionSyncReconcileTracker.Clear();
            _lifetimeInitialized = false;
        }

        private void StartOrRefreshTransport(string reason)
        {
            // The whole restart runs under the transport lock, so two restarts cannot build
            // sessions at the same time.
            lock (_transportLock)
            {
                StopTransportCore();

                // Incrementing the generation makes any in-flight health check from the old
                // session discard its result.
                _sessionGeneration++;
                _lastHealthCheckUtcMs = 0;
                _lastAnnouncedSourceAccountId = null;
                // The store is brought in line with the current API URL and account id even when
                // the transport will not start below. For example, changing AccountId while
                // disabled still switches stores.
                EnsureStateStoreForCurrentIdentity(reason);

                // A null status means the indicator is not set up for its lifetime, so only the
                // store step above applies.
                if (_syncStatus is null)
                {
                    return;
                }

                // The gates run in a fixed order: disabled, then setup required, then validation
                // errors. Each one leaves the session parts null, so CanRunHealthCheck fails and
                // the Observe methods do nothing.
                if (!Enabled)
                {
                    _syncStatus.TransitionTo(StatusState.Disabled);
                    DebugLog($"Transport not started ({reason}): indicator disabled");
                    return;
                }

                if (IsSetupRequired())
                {
                    _syncStatus.TransitionTo(StatusState.SetupRequired, SytabexStrings.SetupGuidance);
                    DebugLog($"Transport not started ({reason}): setup required");
                    return;
                }

                // The same errors are joined with "; " for the HUD and with ", " for the log.
                var validationErrors = ValidateSettings();
                if (validationErrors.Count > 0)
                {
                    _syncStatus.TransitionTo(StatusState.ConfigError, string.Join("; ", validationErrors));
                    LoggerHelper.LogWarn(this, "Sytabex config invalid: {0}", string.Join(", ", validationErrors));
                    return;
                }

                // One timestamp serves both the stale cleanup and the coordinator's
                // sessionStartedAtUtcMs, so both use the same session start.
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // The removed execution count and reset session count are logged only when at
                // least one of them is nonzero.
                var staleCleanup = _stateStore!.RemoveStaleRealtimeExecutionsBeforeSession(
                    now,
                    (long)MaxRealtimeExecutionObservationDelay.TotalMilliseconds);
                if (staleCleanup.RemovedExecutionCount > 0 || staleCleanup.ResetOpenSessionCount > 0)
                {
                    LoggerHelper.LogWarn(
                        this,
                        "Sytabex removed stale replayed realtime executions before startup: executions={0} sessions={1}",
                        staleCleanup.RemovedExecutionCount,
                        staleCleanup.ResetOpenSessionCount);
                }

                _sessionCts = new CancellationTokenSource();
                _apiClient = new SytabexApiClient();
                _apiClient.SetDebugLogger(DebugLog);
                _apiClient.Configure(ResolveApiUrl(), ApiKey);
                // One circuit breaker is shared by the three drainers and the health check. When
                // it is tripped, CanRunHealthCheck returns false.
                _circuitBreaker = new CircuitBreaker(3);
                // Each accepted execution reaches OnExecutionAccepted, which updates the symbol
                // session and its screenshot flags.
                _executionDrainer = new ExecutionOutboxDrainer(
                    _stateStore,
                    _apiClient,
                    _circuitBreaker,
                    _syncStatus,
                    OnExecutionAccepted,
                    message => LoggerHelper.LogWarn(this, "Sytabex {0}", message));
                // The level drainer reads AccountId through a delegate and asks the store about
                // pending executions whenever it calls that check.
                _levelDrainer = new LevelOutboxDrainer(
                    _stateStore,
                    _apiClient,
                    _circuitBreaker,
                    _syncStatus,
                    () => AccountId,
                    () => _stateStore.HasPendingExecutions(),
                    message => LoggerHelper.LogWarn(this, "Sytabex {0}", message));
                _screenshotUploader = new ScreenshotUploader(
                    _apiClient,
                    message => LoggerHelper.LogInfo(this, "Sytabex {0}", message),
                    message => LoggerHelper.LogWarn(this, "Sytabex {0}", message));
                // The operational flag, upload mode and selected display keys are read through
                // delegates when the drainer runs, so changing them needs no restart.
                _screenshotDrainer = new ScreenshotIntentDrainer(
                    _stateStore,
                    _screenshotUploader,
                    _circuitBreaker,
                    _screenCaptureService,
                    () => ScreenshotsOperational,
                    () => ScreenshotUploadMode,
                    ResolveSelectedScreenshotDisplayKeys,
                    message => LoggerHelper.LogWarn(this, "Sytabex {0}", message));
                // AccountId is passed as a value here, not as a delegate. A new account therefore
                // needs a new coordinator, and OnAccountIdChanged restarts the transport for that
                // reason.
                _executionSyncCoordinator = new ExecutionSyncCoordinator(
                    TradingStatisticsProvider!,
                    _feedAdapter!,
                    _stateStore,
                    _symbolSessionLedger!,
                    CanIngestSyncData,
                    () => _currentScope,
                    AccountId,
                    ForceCancelTrackedLevels,
                    queueDepth => _syncStatus?.UpdateQueueDepth(queueDepth),
                    DebugLog,
                    message => LoggerHelper.LogInfo(this, "Sytabex {0}", message),
                    message => LoggerHelper.LogWarn(this, "Sytabex {0}", message),
                    sessionStartedAtUtcMs: now);
                // The status stays Initializing until the first health check moves it to
                // Connected, AuthError or NetworkError.
                _syncStatus.TransitionTo(StatusState.Initializing);
                _ordersDirty = true;
                DebugLog($"Starting Sytabex transport ({reason}). targetAccountId={AccountId}, instrumentScope={InstrumentScope}, sourceScope={_currentScope.ScopeKey}");
            }

            // The health check is started after the lock is released. ObserveTask logs any fault
            // from this task that is not awaited.
            _ = ObserveTask(RunHealthCheckAsync("transport start"), "health check");
        }

        private void StopTransport()
        {
            lock (_transportLock)
            {
                StopTransportCore();
                // Stopping also increments the generation, so a health check still in flight from
                // the stopped session is ignored.
                _sessionGeneration++;

                // Disabled is shown only when Enabled is false. Other stops, such as teardown,
                // keep the current status.
                if (_syncStatus is not null && !Enabled)
                {
                    _syncStatus.TransitionTo(StatusState.Disabled);
                }
            }
        }

        private void StopTransportCore()
        {
            try
            {
                // The token is cancelled before it is disposed, so awaiting work sees cancellation
                // rather than a disposed source. Each step swallows its own errors.
                _sessionCts?.Cancel();
            }
            catch
            {
            }

            try
            {
                _sessionCts?.Dispose();
            }
            catch
            {
            }

            try
            {
                _screenshotUploader?.Dispose();
            }
            catch
            {
            }

            try
            {
                _apiClient?.Dispose();
            }
            catch
            {
            }

            // The drainers and coordinator are not disposed, only released. With the fields null,
            // the timer's Observe methods return at once.
            _sessionCts = null;
            _apiClient = null;
            _circuitBreaker = null;
            _executionSyncCoordinator = null;
            _executionDrainer = null;
            _levelDrainer = null;
            _screenshotDrainer = null;
            _screenshotUploader = null;
        }

        private void OnTimerTick()
        {
            RefreshScopeContextIfChanged("timer");
            _dailyLimitMonitor?.RefreshForScopeSymbols(ResolveCurrentChartScopeSymbols(), DateTime.Now);

            if (_stateStore is not null && _syncStatus is not null)
            {
                // The queue depth shown on the HUD is re-read from the store on every tick,
                // including when no transport is running.
                _syncStatus.UpdateQueueDepth(_stateStore.GetPendingItemCount());
            }

            // A health check starts only when a session exists, the breaker is not tripped and the
            // interval has passed.
            if (CanRunHealthCheck())
            {
                _ = ObserveTask(RunHealthCheckAsync("timer"), "health check");
            }

            if (_ordersDirty)
            {
                _ = ObserveTask(ProcessOrderSnapshotAsync(), "order snapshot");
            }

            // Each Observe method returns at once when its part is null or when a run of the same
            // kind is already in flight.
            ObserveExecutionSync();
            ObserveExecutionDrain();
            ObserveLevelDrain();
            ObserveScreenshotDrain();
        }

        private async Task RunHealthCheckAsync(string reason)
        {
            // The check is repeated because both the timer and StartOrRefreshTransport start this
            // task, and the earlier check may be stale by the time it runs.
            if (!CanRunHealthCheck())
            {
                return;
            }

            // CompareExchange moves the flag from 0 to 1 only if it was 0. When it was already 1,
            // another check is in flight and this call returns.
            if (Interlocked.CompareExchange(ref _isHealthCheckRunning, 1, 0) != 0)
            {
                return;
            }

            try
            {
                // The generation and token are captured before the await, so the check afterwards
                // can tell whether the session changed meanwhile.
                var generation = _sessionGeneration;
                var ct = GetTransportToken();
                _lastHealthCheckUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                var previousState = _syncStatus?.State;
                var (healthy, error, statusCode) = await _apiClient!.HealthCheckAsync(ct);
                // For example, if a check starts at generation 4 and the user edits the API key
                // before it returns, the restart moves the generation to 5 and the old result is
                // dropped without touching the status.
                if (generation != _sessionGeneration || ct.IsCancellationRequested || _syncStatus is null || _circuitBreaker is null)
                {
                    return;
                }

                if (!healthy)
                {
                    // HTTP 401 and 403 count as auth failures and are recorded on the circuit
                    // breaker. Any other failure shows NetworkError and leaves the breaker
                    // untouched.
                    if (statusCode is 401 or 403)
                    {
                        _syncStatus.TransitionTo(StatusState.AuthError, error);
                        _circuitBreaker.RecordAuthFailure();
                        LoggerHelper.LogWarn(this, "Sytabex health check auth failed ({0}): {1}", reason, error);
                    }
                    else
                    {
                        _syncStatus.TransitionTo(StatusState.NetworkError, error);
                        LoggerHelper.LogWarn(this, "Sytabex health check failed ({0}): {1}", reason, error);
                    }

                    return;
                }

                // The broker account is announced only on a transition into Connected, not after
                // every successful check.
                _syncStatus.TransitionTo(StatusState.Connected);
                if (previousState != StatusState.Connected)
                {
                    DebugLog($"Sytabex connected ({reason})");
                    _ = ObserveTask(AnnounceCurrentBrokerAccountAsync("connected"), "broker account announcement");
                }
            }
            finally
            {
                Interlocked.Exchange(ref _isHealthCheckRunning, 0);
            }
        }

        private async Task ProcessOrderSnapshotAsync()
        {
            // Snapshots need ingestion allowed and the feed adapter, tracker and store present. A
            // skipped snapshot leaves _ordersDirty set for a later tick.
            if (!CanIngestSyncData() || _feedAdapter is null || _orderTracker is null || _stateStore is null)
            {
                return;
            }

            // The same interlocked pattern as the drains: a snapshot already running makes this
            // call return.
            if (Interlocked.CompareExchange(ref _isOrderSnapshotRunning, 1, 0) != 0)
            {
                return;
            }

            try
            {
                lock (_orderSyncLock)
                {
                    // The flag is cleared inside the lock, before work starts. An order callback
                    // that arrives during the snapshot sets it again, so the next tick takes
                    // another snapshot.
                    _ordersDirty = false;

                    var currentScope = _currentScope;
                    // With an invalid scope the dirty flag is already cleared, so no further
                    // snapshot runs until an event marks orders dirty again.
                    if (!currentScope.IsValid)
                    {
                        return;
                    }

                    // Only working orders that are recognized as protective and match the current
                    // scope are kept.
                    var trackedOrders = _feedAdapter.SnapshotOrders()
                        .Where(IsTrackableProtectiveOrder)
                        .Where(order => ScopeResolver.MatchesOrder(order, in currentScope))
                        .ToList();

                    // The first snapshot after a load seeds the tracker. Later snapshots reconcile
                    // against it, and the resulting events are queued for the level drain.
                    var events = _orderProjectionLoaded
                        ? _orderTracker.ReconcileSnapshot(trackedOrders)
                        : _orderTracker.SeedFromSnapshot(trackedOrders);
                    _orderProjectionLoaded = true;
                    // This builds the SymbolsToReplace set. In ChartOnly scope it is the chart
                    // symbols plus the snapshot's order symbols. Otherwise it is every symbol with
                    // stored projections for the account plus the snapshot's symbols. For example,
                    // if stored projections exist for ES and NQ and the snapshot holds only ES
                    // orders, both symbols are replaced and NQ gets no projections.
                    var symbolsToReplace = currentScope.InstrumentScope == InstrumentScope.ChartOnly
                        ? currentScope.ChartScopeSymbols
                            .Concat(trackedOrders.Select(ScopeResolver.ResolveOrderSymbol).Where(symbol => !string.IsNullOrWhiteSpace(symbol)).Select(symbol => symbol!))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList()
                        : _stateStore.GetTrackedOrderProjectionSymbols(currentScope.SelectedPortfolioAccountId)
                            .Concat(trackedOrders.Select(ScopeResolver.ResolveOrderSymbol).Where(symbol => !string.IsNullOrWhiteSpace(symbol)).Select(symbol => symbol!))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList();
                    ApplyLevelObservationLocked(
                        currentScope.SelectedPortfolioAccountId!,
                        symbolsToReplace,
                        events);
                }
            }
            catch (Exception ex)
            {
                // A failed snapshot is only logged. Because the dirty flag was already cleared,
                // the snapshot runs again only when some event marks orders dirty.
                LoggerHelper.LogWarn(this, "Sytabex order snapshot failed: {0}", ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref _isOrderSnapshotRunning, 0);
            }
        }

        private void HandleRealtimeOrderEvent(TradingStatisticsOrderEvent orderEvent)
        {
            // The scope is refreshed first, so the order is matched against the scope that is
            // current now.
            RefreshScopeContextIfChanged("order event");

            if (!CanIngestSyncData() || _orderTracker is null || _stateStore is null)
            {
                return;
            }

            // A Cleared event carries no order. It only marks orders dirty, so the next tick takes
            // a full snapshot.
            if (orderEvent.Kind == TradingStatisticsOrderEventKind.Cleared)
            {
                _ordersDirty = true;
                return;
            }

            var order = orderEvent.Order;
            if (order is null)
            {
                return;
            }

            IReadOnlyList<LevelEventData>? events = null;
            string? symbol = null;

            lock (_orderSyncLock)
            {
                var currentScope = _currentScope;
                if (!currentScope.IsValid || !ScopeResolver.MatchesOrder(order, in currentScope))
                {
                    return;
                }

                symbol = ScopeResolver.ResolveOrderSymbol(order);
                if (string.IsNullOrWhiteSpace(symbol)
                    || string.IsNullOrWhiteSpace(currentScope.SelectedPortfolioAccountId))
                {
                    return;
                }

                // A tracked order is still processed even if it is no longer recognized, so
                // changes to an order already followed, and its removal, reach the tracker.
                if (!_orderTracker.HasTrackedOrder(order) && !IsRecognizedProtectiveOrder(order))
                {
                    return;
                }

                // A Removed event goes to OnOrderRemoved. Added and Changed events both go to
                // OnOrderChanged.
                events = orderEvent.Kind switch
                {
                    TradingStatisticsOrderEventKind.Removed => _orderTracker.OnOrderRemoved(order),
                    _ => _orderTracker.OnOrderChanged(order)
                };
                // Only this order's symbol is replaced, together with the tracker's projections
                // for it.
                ApplyLevelObservationLocked(
                    currentScope.SelectedPortfolioAccountId,
                    new[] { symbol },
                    events);
            }

            // The queue depth update and the level drain run outside the lock.
            _syncStatus?.UpdateQueueDepth(_stateStore.GetPendingItemCount());
            ObserveLevelDrain();
        }

        private void HandleRealtimeTradeEvent(TradingStatisticsTradeEvent tradeEvent)
        {
            RefreshScopeContextIfChanged("trade statistics event");
            // Without a running session there is no coordinator, and the event is not passed on.
            // The execution drain is then asked to run.
            _executionSyncCoordinator?.HandleRealtimeTradeEvent(tradeEvent, _currentScope);
            ObserveExecutionDrain();
        }

        private void HandlePositionSyncHint(Position position)
        {
            if (!CanIngestSyncData() || _stateStore is null || _executionSyncCoordinator is null)
            {
                return;
            }

            if (!PositionSyncHint.TryCreate(position, _currentScope.SelectedPortfolioAccountId, out var hint))
            {
                DebugLog("Position change ignored for execution reconcile because account or symbol could not be resolved.");
                return;
            }

            if (!_currentScope.IsValid || !ScopeResolver.MatchesExecution(hint.AccountId, hint.RawSymbol, in _currentScope))
            {
                DebugLog($"Position change ignored outside execution scope. accountId={hint.AccountId}, rawSymbol={hint.RawSymbol}, scope={_currentScope.ScopeKey}");
                return;
            }

            // When the reconcile tracker declines the hint, nothing further happens for this
            // position change.
            if (!_positionSyncReconcileTracker.ShouldRequestReconcile(hint))
            {
                return;
            }

            var reason = hint.IsFlat == true ? "position changed flat: " + hint.RawSymbol : "position changed quantity: " + hint.RawSymbol;
            _executionSyncCoordinator.RequestReconcile(reason);
            DebugLog($"Position change requested execution reconcile. accountId={hint.AccountId}, rawSymbol={hint.RawSymbol}, openQuantity={hint.OpenQuantity?.ToString(CultureInfo.InvariantCulture) ?? "<unknown>"}, isFlat={hint.IsFlat?.ToString() ?? "<unknown>"}");
            ObserveExecutionSync();
            // Only a hint that is known to be flat cancels tracked levels. An unknown flat state
            // (null) requests the reconcile only.
            if (hint.IsFlat == true)
            {
                ForceCancelTrackedLevels(hint.AccountId, hint.RawSymbol, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                ObserveLevelDrain();
            }
        }

        private void HandleOrderChartCallback(TradingStatisticsOrderEvent orderEvent)
        {
            // The dirty flag is set before the event is handled, so the snapshot that follows runs
            // even if the event itself is filtered out.
            _ordersDirty = true;
            HandleRealtimeOrderEvent(orderEvent);
            _ = ObserveTask(ProcessOrderSnapshotAsync(), "order snapshot");
        }

        private void HandleStatisticsRebuilt()
        {
            // A rebuild marks orders dirty and asks the coordinator to bootstrap executions again.
            _ordersDirty = true;
            _executionSyncCoordinator?.HandleStatisticsRebuilt();
            DebugLog("Trading statistics rebuilt; execution bootstrap and order snapshot requested.");
        }

        private void HandleProviderHint(string hint)
        {
            DebugLog($"Trading statistics provider hint: {hint}");
        }

        private void OnExecutionAccepted(PersistedExecution execution, ExecutionAcceptedResponse outcome)
        {
            if (_symbolSessionLedger is null)
            {
                return;
            }

            DebugLog($"Accepted execution {execution.ExecutionId}: result={outcome.Result} effect={outcome.Effect ?? "standard"} tradeId={outcome.TradeId ?? ""} closedTradeId={outcome.ClosedTradeId ?? ""} openedTradeId={outcome.OpenedTradeId ?? ""}");

            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // When post-accept side effects are allowed and screenshots work, the ledger applies
            // the outcome. Otherwise the session is updated directly.
            if (execution.AllowPostAcceptSideEffects && ScreenshotsOperational)
            {
                _symbolSessionLedger.ApplyAcceptedExecution(
                    execution.AccountId,
                    execution.RawSymbol,
                    outcome,
                    now);
            }
            else
            {
                var session = _stateStore?.GetSymbolSession(execution.AccountId, execution.RawSymbol);
                if (session is not null)
                {
                    session.LastTradeId = outcome.PrimaryTradeId;
                    // The first-seen time is set only when missing, so an earlier value is kept.
                    session.LastSeenExecutionUtcMs ??= now;
                    if (execution.AllowPostAcceptSideEffects)
                    {
                        // Side effects are allowed but screenshots are off or unavailable, so the
                        // pending entry and exit screenshot flags are cleared and no capture is
                        // left waiting.
                        session.PendingEntryScreenshot = false;
                        session.PendingExitScreenshot = false;
                    }

                    _stateStore?.UpsertSymbolSession(session);
                }
            }
        }

        private void RefreshScopeContextIfChanged(string reason)
        {
            if (_stateStore is null)
            {
                return;
            }

            // The scope is resolved outside the lock, since that reads platform state and the
            // store. The lock is held only for the compare and swap.
            var resolved = ResolveCurrentScope();
            lock (_orderSyncLock)
            {
                // Only the ScopeKey is compared. Changes that leave the key equal do nothing here.
                if (resolved.ScopeKey == _currentScope.ScopeKey)
                {
                    return;
                }

                DebugLog($"Scope changed ({reason}): {_currentScope.ScopeKey} -> {resolved.ScopeKey}");
                _scopeGeneration++;
                _currentScope = resolved;
                // On a real change the new context is persisted, the tracker is reloaded from the
                // stored projections of the new scope, and orders are marked dirty so the next
                // snapshot reconciles.
                PersistContext();
                LoadOrderProjectionForCurrentScopeLocked();
                _ordersDirty = true;
            }

            // The bootstrap request is made after the lock is released.
            _executionSyncCoordinator?.RequestBootstrap("scope changed (" + reason + ")");
        }

        private void LoadOrderProjectionForCurrentScope()
        {
            if (_stateStore is null || _orderTracker is null)
            {
                return;
            }

            lock (_orderSyncLock)
            {
                LoadOrderProjectionForCurrentScopeLocked();
            }
        }

        private void LoadOrderProjectionForCurrentScopeLocked()
        {
            if (_stateStore is null || _orderTracker is null)
            {
                return;
            }

            // The tracker is reset before the validity check, so an invalid scope leaves it empty
            // and unloaded, and the next snapshot seeds it.
            _orderTracker.Reset();
            _orderProjectionLoaded = false;

            if (!_currentScope.IsValid)
            {
                return;
            }

            IReadOnlyList<PersistedOrderProjection> projections;
            // An all-instruments scope loads every projection for the account. A ChartOnly scope
            // loads one query per chart scope symbol.
            if (_currentScope.InstrumentScope != InstrumentScope.ChartOnly)
            {
                projections = _stateStore.GetOrderProjections(_currentScope.SelectedPortfolioAccountId!);
            }
            else
            {
                projections = _currentScope.ChartScopeSymbols
                    .SelectMany(symbol => _stateStore.GetOrderProjections(_currentScope.SelectedPortfolioAccountId!, symbol))
                    .ToList();
            }

            // After seeding from stored projections, the next snapshot reconciles against them
            // instead of seeding again.
            _orderTracker.SeedFromProjection(projections);
            _orderProjectionLoaded = true;
        }

        private void ForceCancelTrackedLevels(string sourceAccountId, string rawSymbol, long occurredAtUtcMs)
        {
            if (_orderTracker is null
                || _stateStore is null
                || string.IsNullOrWhiteSpace(sourceAccountId)
                || string.IsNullOrWhiteSpace(rawSymbol))
            {
                return;
            }

            lock (_orderSyncLock)
            {
                // When the tracker returns no events for the symbol, nothing is written and the
                // queue depth stays as it is.
                var events = _orderTracker.ForceCancelBySymbol(rawSymbol, occurredAtUtcMs);
                if (events.Count == 0)
                {
                    return;
                }

                ApplyLevelObservationLocked(
                    sourceAccountId,
                    new[] { rawSymbol },
                    events);
            }

            _syncStatus?.UpdateQueueDepth(_stateStore.GetPendingItemCount());
        }

        private void ApplyLevelObservationLocked(
            string sourceAccountId,
            IReadOnlyCollection<string> symbolsToReplace,
            IReadOnlyCollection<LevelEventData> events)
        {
            if (_stateStore is null || _orderTracker is null)
            {
                return;
            }

            // Blank entries are dropped and duplicates are removed case-insensitively. For
            // example, "es", "ES" and " " become the single entry "es".
            var normalizedSymbols = symbolsToReplace
                .Where(symbol => !string.IsNullOrWhiteSpace(symbol))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // When there are neither symbols nor events, the store is not touched.
            if (normalizedSymbols.Count == 0 && events.Count == 0)
            {
                return;
            }

            // An empty symbol list keeps every projection for the account. Otherwise only
            // projections whose symbol is in the list are kept.
            var projections = _orderTracker.GetProjectionSnapshot(sourceAccountId)
                .Where(item => normalizedSymbols.Count == 0 || normalizedSymbols.Contains(item.RawSymbol, StringComparer.OrdinalIgnoreCase))
                .ToList();

            // Each event is stored with attempt count 0, and its first attempt time equals its
            // occurrence time.
            var persistedEvents = events
                .Select(levelEvent => new PersistedLevelEvent
                {
                    EventId = levelEvent.EventId,
                    AccountId = sourceAccountId,
                    RawSymbol = levelEvent.RawSymbol,
                    EventJson = LevelPayloadFactory.SerializeEvent(levelEvent),
                    ObservedAtUtcMs = levelEvent.OccurredAt,
                    NextAttemptUtcMs = levelEvent.OccurredAt,
                    AttemptCount = 0
                })
                .ToList();

            // A single store call writes the symbol replacement, the projections and the events
            // together.
            _stateStore.ApplyLevelObservation(sourceAccountId, new PersistedLevelObservation
            {
                SymbolsToReplace = normalizedSymbols,
                Projections = projections,
                Events = persistedEvents
            });
        }

        private SyncScopeSnapshot ResolveCurrentScope()
        {
            var selectedAccountId = ResolveSelectedPortfolioAccountId();
            // The aliases merge the active cross-trading symbol with the symbols of open sessions
            // for the selected account.
            return ScopeResolver.Resolve(InstrumentScope, selectedAccountId, ResolveChartSymbol(), ResolveCurrentScopeAliases(selectedAccountId));
        }

        private void PersistContext()
        {
            _stateStore?.SetContext(new PersistedContext
            {
                SelectedPortfolioAccountId = _currentScope.SelectedPortfolioAccountId,
                ChartSymbol = _currentScope.ChartSymbol
            });
        }

        private string? ResolveSelectedPortfolioAccountId()
        {
            // A blank portfolio account id is treated as no selection (null). Other values are
            // trimmed.
            var value = TradingManager?.Portfolio?.AccountID;
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        private async Task AnnounceCurrentBrokerAccountAsync(string reason)
        {
            // The announcement applies only when the indicator is enabled, a key is set and
            // AccountId is the auto-routing sentinel.
            if (!_enabled
                || string.IsNullOrWhiteSpace(ApiKey)
                || !AccountRouting.IsAuto(AccountId))
            {
                return;
            }

            var sourceAccountId = ResolveSelectedPortfolioAccountId();
            if (string.IsNullOrWhiteSpace(sourceAccountId))
            {
                return;
            }

            // An account already announced in this session is skipped. The comparison is ordinal
            // and case-sensitive.
            if (string.Equals(sourceAccountId, _lastAnnouncedSourceAccountId, StringComparison.Ordinal))
            {
                return;
            }

            var ct = GetTransportToken();
            var body = JsonSerializer.Serialize(new AnnounceAccountRequest
            {
                SourceAccountId = sourceAccountId
            }, ApiJson.Options);
            // A separate client is used and disposed at the end. The transport token lets a stop
            // cancel the request.
            using var client = new SytabexApiClient();
            client.SetDebugLogger(DebugLog);
            client.Configure(ResolveApiUrl(), ApiKey);
            var (result, error) = await client.AnnounceBrokerAccountAsync(body, ct);
            if (ct.IsCancellationRequested)
            {
                return;
            }

            // Only Created is remembered. Any other result is logged, and the next trigger tries
            // again.
            if (result == SendResult.Created)
            {
                _lastAnnouncedSourceAccountId = sourceAccountId;
                DebugLog($"Announced broker account ({reason}): sourceAccountId={sourceAccountId}");
                LoggerHelper.LogInfo(this, "Sytabex announced broker account ({0})", reason);
            }
            else
            {
                LoggerHelper.LogWarn(this, "Sytabex broker account announcement failed ({0}): {1}", reason, error ?? result.ToString());
            }
        }

        private IReadOnlyList<string> ResolveCurrentChartScopeSymbols()
        {
            // When the current scope has no chart symbols, a ChartOnly scope is resolved just to
            // obtain them for the daily-limit monitor.
            if (_currentScope.ChartScopeSymbols.Count > 0)
            {
                return _currentScope.ChartScopeSymbols;
            }

            var selectedAccountId = ResolveSelectedPortfolioAccountId();
            return ScopeResolver.Resolve(
                InstrumentScope.ChartOnly,
                selectedAccountId,
                ResolveChartSymbol(),
                ResolveCurrentScopeAliases(selectedAccountId)).ChartScopeSymbols;
        }

        private IReadOnlyList<string> ResolveCurrentScopeAliases(string? selectedAccountId)
        {
            return ResolveCrossTradingExecutionSymbols()
                .Concat(ResolveOpenSessionSymbols(selectedAccountId))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private IReadOnlyList<string> ResolveOpenSessionSymbols(string? selectedAccountId)
        {
            if (_stateStore is null || string.IsNullOrWhiteSpace(selectedAccountId))
            {
                return Array.Empty<string>();
            }

            // Open sessions of the selected account are mapped to normalized symbols. Blank
            // results and case-insensitive duplicates are dropped.
            return _stateStore.GetOpenSymbolSessions()
                .Where(session => string.Equals(session.AccountId, selectedAccountId, StringComparison.OrdinalIgnoreCase))
                .Select(session => ScopeResolver.NormalizeSymbol(session.RawSymbol))
                .Where(symbol => !string.IsNullOrWhiteSpace(symbol))
                .Select(symbol => symbol!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private void SubscribePlatformEvents()
        {
            if (TradingManager is null)
            {
                return;
            }

            TradingManager.PortfolioSelected += TradingManagerOnPortfolioSelected;
            TradingManager.PortfolioChanged += TradingManagerOnPortfolioChanged;
            TradingManager.SecuritySelected += TradingManagerOnSecuritySelected;
        }

        private void SubscribeCrossTradingEvents()
        {
            // The context is resolved through reflection outside the lock. Only the compare and
            // the subscription happen under it.
            var context = ResolveCrossTradingContext();
            lock (_crossTradingContextLock)
            {
                if (context is null || ReferenceEquals(context, _crossTradingContext))
                {
                    return;
                }

                // Any earlier context is unsubscribed first, so at most one subscription exists at
                // a time.
                UnsubscribeCrossTradingEventsLocked();

                try
                {
                    // The event is looked up by name, including non-public members. If it is
                    // missing, _crossTradingContext stays null, and
                    // ResolveCrossTradingExecutionSymbols tries to subscribe again on later calls.
                    var eventInfo = context.GetType().GetEvent(
                        "CrossTradingInstrumentChanged",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (eventInfo is null)
                    {
                        return;
                    }

                    eventInfo.AddEventHandler(context, _crossTradingInstrumentChangedHandler);
                    _crossTradingContext = context;
                    DebugLog("Subscribed to ATAS cross-trading instrument changes.");
                }
                catch (Exception ex)
                {
                    _crossTradingContext = null;
                    DebugLog($"Failed to subscribe ATAS cross-trading changes: {ex.Message}");
                }
            }
        }

        private void UnsubscribeCrossTradingEvents()
        {
            lock (_crossTradingContextLock)
            {
                UnsubscribeCrossTradingEventsLocked();
            }
        }

        private void UnsubscribeCrossTradingEventsLocked()
        {
            if (_crossTradingContext is null)
            {
                return;
            }

            try
            {
                _crossTradingContext.GetType()
                    .GetEvent(
                        "CrossTradingInstrumentChanged",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.RemoveEventHandler(_crossTradingContext, _crossTradingInstrumentChangedHandler);
            }
            catch (Exception ex)
            {
                DebugLog($"Failed to unsubscribe ATAS cross-trading changes: {ex.Message}");
            }
            finally
            {
                // The field is cleared even when removing the handler fails, so a later subscribe
                // starts clean.
                _crossTradingContext = null;
            }
        }

        private void TradingManagerOnPortfolioSelected(Portfolio portfolio)
        {
            RefreshScopeContextIfChanged("portfolio selected");
            // Portfolio events also try an announcement once the indicator is initialized.
            // Duplicates are skipped by the announced-account check.
            if (_lifetimeInitialized)
            {
                _ = ObserveTask(AnnounceCurrentBrokerAccountAsync("portfolio selected"), "broker account announcement");
            }
        }

        private void TradingManagerOnPortfolioChanged(Portfolio portfolio)
        {
            RefreshScopeContextIfChanged("portfolio changed");
            if (_lifetimeInitialized)
            {
                _ = ObserveTask(AnnounceCurrentBrokerAccountAsync("portfolio changed"), "broker account announcement");
            }
        }

        private void TradingManagerOnSecuritySelected(Security? _)
        {
            RefreshScopeContextIfChanged("security selected");
        }

        private void OnCrossTradingInstrumentChanged()
        {
            RefreshScopeContextIfChanged("cross-trading instrument changed");
            // Orders are marked dirty and a bootstrap is requested even when the scope key did not
            // change, because RefreshScopeContextIfChanged requests one only on a key change.
            _ordersDirty = true;
            _executionSyncCoordinator?.RequestBootstrap("cross-trading instrument changed");
        }

        private bool CanApplyEnabledChange(bool next) => CanApplyConnectionSettingChange(nameof(Enabled), next);

        private void OnEnabledChanged()
        {
            // Before initialization, only the field changes. InitializeLifetime later reads the
            // value when it starts the transport.
            if (!_lifetimeInitialized)
            {
                return;
            }

            if (Enabled)
            {
                StartOrRefreshTransport("enabled");
            }
            else
            {
                StopTransport();
            }
        }

        private void OnUseTestApiEndpointChanged()
        {
            // An endpoint change clears the discovered accounts, starts discovery against the new
            // URL without delay and restarts the transport.
            ClearDiscoveredAccountSelection();
            ScheduleAccountDiscovery("api endpoint changed", TimeSpan.Zero);
            RestartTransportForConnectionSetting();
        }

        private bool CanApplyUseTestApiEndpointChange(bool _) => CanApplyConnectionSettingChange(nameof(UseTestApiEndpoint), Enabled);

        private void OnApiKeyChanged()
        {
            ClearDiscoveredAccountSelection();
            // Key edits use the debounced discovery delay, so typing does not send a request per
            // keystroke.
            ScheduleAccountDiscovery("api key changed");
            RestartTransportForConnectionSetting();
        }

        private bool CanApplyApiKeyChange(string _) => CanApplyConnectionSettingChange(nameof(ApiKey), Enabled);

        private void OnAccountIdChanged()
        {
            // The combo selection follows the new id before the restart, which builds a
            // coordinator for that id.
            SyncAccountSelectionFromAccountId();
            RestartTransportForConnectionSetting();
        }

        private bool CanApplyAccountIdChange(string _) => CanApplyConnectionSettingChange(nameof(AccountId), Enabled);

        private void RestartTransportForConnectionSetting()
        {
            if (!_lifetimeInitialized)
            {
                return;
            }

            StartOrRefreshTransport("connection setting changed");
        }

        private void OnInstrumentScopeChanged()
        {
            // A scope change does not restart the transport. The coordinator reads the scope
            // through a delegate.
            RefreshScopeContextIfChanged("instrument scope changed");
        }

        private bool CanApplyInstrumentScopeChange(InstrumentScope _) => CanApplyConnectionSettingChange(nameof(InstrumentScope), Enabled);

        public IReadOnlyList<ApiAccountSummary> GetAccountSelectionItems()
        {
            lock (_accountSelectionLock)
            {
                // EnsureNotEmpty is given a copy of the list, together with the text for the
                // unavailable entry, so callers never receive the live list.
                return AccountSelectionOptions.EnsureNotEmpty(_availableAccounts.ToList(), SytabexStrings.AccountSelectionUnavailable);
            }
        }

        private static ApiAccountSummary CreateAutoRoutingAccountItem()
        {
            return new ApiAccountSummary
            {
                Id = AccountRouting.AutoSentinel,
                Name = SytabexStrings.AccountSelectionAutomatic,
                Currency = null
            };
        }

        public void RegisterAccountSelectionItemsSource(AccountSelectionItemsSource source)
        {
            lock (_accountSelectionSourcesLock)
            {
                // Dead references are pruned, and a source already registered is not added twice.
                // Discovery may then start for the editor.
                _accountSelectionSources.RemoveAll(reference => !reference.TryGetTarget(out _));
                if (!_accountSelectionSources.Any(reference => reference.TryGetTarget(out var existing) && ReferenceEquals(existing, source)))
                {
                    _accountSelectionSources.Add(new WeakReference<AccountSelectionItemsSource>(source));
                }
            }

            EnsureAccountDiscoveryForSettingsEditor();
        }

        private void EnsureAccountDiscoveryForSettingsEditor()
        {
            // Discovery for the editor starts only when a key is set, no accounts are known and no
            // discovery is pending.
            if (string.IsNullOrWhiteSpace(ApiKey) || HasDiscoveredAccounts() || _accountDiscoveryCts is not null)
            {
                return;
            }

            ScheduleAccountDiscovery("settings editor opened", TimeSpan.Zero);
        }

        private void RefreshScreenshotDisplays(bool refreshSettingsEditor = false)
        {
            if (!_screenCaptureService.IsAvailable)
            {
                return;
            }

            var displays = _screenCaptureService.DetectDisplays();
            // The persisted keys are read as a case-insensitive set. An empty set means every
            // detected display is selected.
            var selectedKeys = new HashSet<string>(ParseScreenshotDisplayKeys(_selectedScreenshotDisplayKeys), StringComparer.OrdinalIgnoreCase);
            var hasPersistedSelection = selectedKeys.Count > 0;
            var changed = false;
            for (var i = 0; i < _screenshotDisplaySlots.Length; i++)
            {
                var slot = _screenshotDisplaySlots[i];
                // A slot with no display is cleared and hidden but left Selected, so it cannot
                // count as an unselected display.
                if (i >= displays.Count)
                {
                    changed |= slot.Visible || !string.IsNullOrWhiteSpace(slot.Label);
                    slot.Key = string.Empty;
                    slot.Label = string.Empty;
                    slot.Visible = false;
                    slot.Selected = true;
                    RaiseScreenshotDisplaySlotPropertyChanged(i);
                    continue;
                }

                var display = displays[i];
                changed |= !slot.Visible
                    || !string.Equals(slot.Label, display.Label, StringComparison.Ordinal)
                    || !string.Equals(slot.Key, display.Key, StringComparison.OrdinalIgnoreCase);
                slot.Key = display.Key;
                slot.Label = display.Label;
                slot.Visible = true;
                // For example, with persisted key "A" and displays A and B, slot 1 is selected and
                // slot 2 is not. With no persisted keys, both are selected.
                slot.Selected = !hasPersistedSelection || selectedKeys.Contains(display.Key);
                RaiseScreenshotDisplaySlotPropertyChanged(i);
            }

            // The type descriptors are refreshed only when visibility, labels or keys changed. The
            // open editor is refreshed only on explicit detection.
            if (changed)
            {
                TypeDescriptor.Refresh(this);
                TypeDescriptor.Refresh(typeof(Sytabex));
                if (refreshSettingsEditor)
                {
                    RefreshSettingsEditor();
                }
            }
        }

        private void SyncScreenshotDisplaySelectionFromPersistedKeys()
        {
            // Without visible slots nothing is synced. The persisted keys stay stored until
            // displays are detected.
            if (!_screenshotDisplaySlots.Any(slot => slot.Visible))
            {
                return;
            }

            var selectedKeys = new HashSet<string>(
                ParseScreenshotDisplayKeys(_selectedScreenshotDisplayKeys),
                StringComparer.OrdinalIgnoreCase);
            var hasPersistedSelection = selectedKeys.Count > 0;
            var anySelected = false;
            for (var i = 0; i < _screenshotDisplaySlots.Length; i++)
            {
                var slot = _screenshotDisplaySlots[i];
                if (!slot.Visible)
                {
                    continue;
                }

                slot.Selected = !hasPersistedSelection || selectedKeys.Contains(slot.Key);
                // anySelected records whether a persisted key matched a visible display. If none
                // matched, for example because a stored display is gone, every visible slot is
                // selected. The stored keys are left as they are.
                anySelected |= slot.Selected && hasPersistedSelection;
                RaiseScreenshotDisplaySlotPropertyChanged(i);
            }

            if (hasPersistedSelection && !anySelected)
            {
                SelectAllScreenshotDisplaySlots();
            }
        }

        private void UpdatePersistedScreenshotDisplaySelection()
        {
            // Writing back stores an empty string for "all selected". For example, with visible A,
            // B and C: selecting A and C stores "A" and "C" on separate lines, selecting all three
            // stores empty, and clearing all three reselects all and stores empty.
            var visibleKeys = _screenshotDisplaySlots
                .Where(slot => slot.Visible)
                .Select(slot => slot.Key)
                .Where(key => !string.IsNullOrWhiteSpace(key))
                .ToList();
            if (visibleKeys.Count == 0)
            {
                _selectedScreenshotDisplayKeys = string.Empty;
                return;
            }

            var selectedKeys = _screenshotDisplaySlots
                .Where(slot => slot.Visible && slot.Selected && !string.IsNullOrWhiteSpace(slot.Key))
                .Select(slot => slot.Key)
                .ToList();
            if (selectedKeys.Count == 0)
            {
                SelectAllScreenshotDisplaySlots();
                _selectedScreenshotDisplayKeys = string.Empty;
                return;
            }

            _selectedScreenshotDisplayKeys = selectedKeys.Count == visibleKeys.Count
                ? string.Empty
                : NormalizeScreenshotDisplayKeys(selectedKeys);
        }

        private void SelectAllScreenshotDisplaySlots()
        {
            for (var i = 0; i < _screenshotDisplaySlots.Length; i++)
            {
                var slot = _screenshotDisplaySlots[i];
                if (!slot.Visible)
                {
                    continue;
                }

                slot.Selected = true;
                RaiseScreenshotDisplaySlotPropertyChanged(i);
            }
        }

        internal void EnsureScreenshotDisplaysDetectedForSettings()
        {
            EnsureScreenshotDisplaysDetected();
        }

        internal bool ScreenshotsAvailable => _screenCaptureService.IsAvailable;

        internal bool IsScreenshotDisplaySlotVisible(int index)
        {
            return _screenshotDisplaySlots[index].Visible;
        }

        internal string GetScreenshotDisplaySlotLabelForSettings(int index)
        {
            return GetScreenshotDisplaySlotLabel(index);
        }

        private bool GetScreenshotDisplaySlotSelected(int index)
        {
            EnsureScreenshotDisplaysDetected();
            // A hidden slot reads false, whatever its Selected flag holds.
            return _screenshotDisplaySlots[index].Visible
                && _screenshotDisplaySlots[index].Selected;
        }

        private void EnsureScreenshotDisplaysDetected()
        {
            // Detection runs once, the first time a slot is read while none is visible yet.
            if (!_screenCaptureService.IsAvailable || _screenshotDisplaySlots.Any(slot => slot.Visible))
            {
                return;
            }

            RefreshScreenshotDisplays();
        }

        private void RefreshSettingsEditor()
        {
            try
            {
                // The editor's public Refresh method is called through reflection. If the owner
                // interface, editor or method is missing, nothing happens, and failures are only
                // debug-logged.
                if (this is not IPropertiesEditorOwner owner)
                {
                    return;
                }

                var editor = owner.PropertiesEditor;
                editor?.GetType()
                    .GetMethod("Refresh", BindingFlags.Public | BindingFlags.Instance)
                    ?.Invoke(editor, null);
            }
            catch (Exception ex)
            {
                DebugLog($"Settings editor refresh failed: {ex.Message}");
            }
        }

        private async void ClearDetectScreenshotDisplaysFeedbackAsync()
        {
            try
            {
                await Task.Delay(DetectScreensFeedbackDuration);
                _detectScreenshotDisplaysFeedback = false;
                RaisePropertyChanged(nameof(DetectScreenshotDisplays));
            }
            catch (Exception ex)
            {
                DebugLog($"Detect screens feedback reset failed: {ex.Message}");
            }
        }

        private async void ClearResetLocalStateFeedbackAsync()
        {
            try
            {
                await Task.Delay(ResetLocalStateFeedbackDuration);
                _resetLocalStateFeedback = false;
                RaisePropertyChanged(nameof(ResetLocalState));
            }
            catch (Exception ex)
            {
                DebugLog($"Reset local state feedback reset failed: {ex.Message}");
            }
        }

        private void SetScreenshotDisplaySlotSelected(int index, bool selected)
        {
            var slot = _screenshotDisplaySlots[index];
            // Writes to hidden slots and writes that repeat the current value are ignored.
            if (!slot.Visible || slot.Selected == selected)
            {
                return;
            }

            slot.Selected = selected;
            // The persisted key string is updated before the change is raised.
            UpdatePersistedScreenshotDisplaySelection();
            RaiseScreenshotDisplaySlotPropertyChanged(index);
        }

        private void RaiseScreenshotDisplaySlotPropertyChanged(int index)
        {
            var propertyName = index switch
            {
                0 => nameof(ScreenshotDisplay1),
                1 => nameof(ScreenshotDisplay2),
                2 => nameof(ScreenshotDisplay3),
                3 => nameof(ScreenshotDisplay4),
                4 => nameof(ScreenshotDisplay5),
                5 => nameof(ScreenshotDisplay6),
                6 => nameof(ScreenshotDisplay7),
                7 => nameof(ScreenshotDisplay8),
                _ => string.Empty
            };
            RaisePropertyChanged(propertyName);
        }

        private string GetScreenshotDisplaySlotLabel(int index)
        {
            if (!_screenshotDisplaySlots[index].Visible)
            {
                // A hidden slot shows a 1-based placeholder, so index 0 reads "Display 1".
                return $"Display {index + 1}";
            }

            return _screenshotDisplaySlots[index].Label;
        }

        private IReadOnlyCollection<string> ResolveSelectedScreenshotDisplayKeys()
        {
            return ParseScreenshotDisplayKeys(_selectedScreenshotDisplayKeys);
        }

        private static IReadOnlyList<string> ParseScreenshotDisplayKeys(string? value)
        {
            // Keys are split on CR and LF, trimmed, with blanks dropped and duplicates removed
            // case-insensitively. The first spelling of each key is kept.
            return (value ?? string.Empty)
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(key => !string.IsNullOrWhiteSpace(key))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static string NormalizeScreenshotDisplayKeys(IEnumerable<string> keys)
        {
            // The keys are joined with Environment.NewLine and sorted case-insensitively, so the
            // same selection always persists as the same text.
            return string.Join(
                Environment.NewLine,
                keys
                    .Where(key => !string.IsNullOrWhiteSpace(key))
                    .Select(key => key.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(key => key, StringComparer.OrdinalIgnoreCase));
        }

        private void ApplyAccountSelection(string? value)
        {
            var normalized = value?.Trim() ?? string.Empty;
            // Both the unavailable sentinel and a blank value clear the selection without touching
            // AccountId.
            if (string.Equals(normalized, AccountSelectionOptions.UnavailableSentinel, StringComparison.Ordinal))
            {
                SetAccountSelectionValue(string.Empty);
                return;
            }

            if (string.IsNullOrWhiteSpace(normalized))
            {
                SetAccountSelectionValue(string.Empty);
                return;
            }

            // A value that matches no discovered account stays in the combo only. AccountId and
            // the transport are left unchanged.
            var selected = ResolveDiscoveredAccount(normalized);
            if (selected is null)
            {
                SetAccountSelectionValue(normalized);
                return;
            }

            ApplyAccountIdFromSelection(selected);
        }

        private ApiAccountSummary? ResolveDiscoveredAccount(string value)
        {
            var normalized = value.Trim();
            // A match is found by display name, by id, or by the id inside trailing parentheses,
            // all case-insensitive. The first match in list order wins.
            var parsedId = TryParseAccountIdFromDisplayName(normalized);
            lock (_accountSelectionLock)
            {
                return _availableAccounts.FirstOrDefault(account =>
                    string.Equals(account.DisplayName, normalized, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(account.Id, normalized, StringComparison.OrdinalIgnoreCase)
                    || !string.IsNullOrWhiteSpace(parsedId) &&
                       string.Equals(account.Id, parsedId, StringComparison.OrdinalIgnoreCase));
            }
        }

        private bool HasDiscoveredAccounts()
        {
            lock (_accountSelectionLock)
            {
                return _availableAccounts.Count > 0;
            }
        }

        private void ApplyAccountIdFromSelection(ApiAccountSummary selected)
        {
            var nextAccountId = selected.Id.Trim();
            if (string.IsNullOrWhiteSpace(nextAccountId))
            {
                return;
            }

            // When the guard refuses, the combo is synced back to the current AccountId.
            if (!CanApplyAccountIdFromSelection(nextAccountId))
            {
                SyncAccountSelectionFromAccountId();
                return;
            }

            // The same id, ignoring case, only refreshes the selection and the AccountId display.
            // There is no restart.
            if (string.Equals(_accountId, nextAccountId, StringComparison.OrdinalIgnoreCase))
            {
                SetAccountSelectionValue(nextAccountId);
                RaisePropertyChanged(nameof(AccountId));
                return;
            }

            // The field is set directly, bypassing SetProperty and OnAccountIdChanged, so the
            // restart is requested explicitly here.
            _accountId = nextAccountId;
            SetAccountSelectionValue(nextAccountId);
            RaisePropertyChanged(nameof(AccountId));
            RestartTransportForConnectionSetting();
        }

        private bool CanApplyAccountIdFromSelection(string nextAccountId)
        {
            // A change is always allowed when the id is the same or no account is set yet.
            // Otherwise the connection guard decides, using the current Enabled value.
            if (string.Equals(_accountId, nextAccountId, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(_accountId))
            {
                return true;
            }

            return CanApplyConnectionSettingChange(nameof(AccountId), Enabled);
        }

        private static string? TryParseAccountIdFromDisplayName(string value)
        {
            // For example, "Main (ACC-1)" yields "ACC-1", while "Main", "Main ()" and "x (a) y"
            // yield null. The last one fails because it does not end with ")".
            var openParen = value.LastIndexOf('(');
            var closeParen = value.EndsWith(")", StringComparison.Ordinal) ? value.Length - 1 : -1;
            if (openParen < 0 || closeParen <= openParen)
            {
                return null;
            }

            var parsedId = value.Substring(openParen + 1, closeParen - openParen - 1).Trim();
            return string.IsNullOrWhiteSpace(parsedId) ? null : parsedId;
        }

        private void SyncAccountSelectionFromAccountId()
        {
            // An empty id clears the selection. A discovered match shows the account's own Id.
            // Otherwise the raw id is shown only when the selection is empty, so a typed value is
            // not overwritten.
            if (string.IsNullOrWhiteSpace(AccountId))
            {
                SetAccountSelectionValue(string.Empty);
                return;
            }

            var selected = ResolveDiscoveredAccount(AccountId);
            if (selected is not null)
            {
                SetAccountSelectionValue(selected.Id);
                return;
            }

            if (string.IsNullOrWhiteSpace(_accountSelection))
            {
                SetAccountSelectionValue(AccountId);
            }
        }

        private void SetAccountSelectionValue(string value)
        {
            // The field is set at once, but the change notification is marshalled to the GUI
            // thread.
            _accountSelection = value;
            DoActionInGuiThread(() => RaisePropertyChanged(nameof(AccountSelection)));
        }

        private void ScheduleAccountDiscovery(string reason)
        {
            ScheduleAccountDiscovery(reason, AccountDiscoveryDelay);
        }

        private void ScheduleAccountDiscovery(string reason, TimeSpan delay)
        {
            // Any earlier discovery is cancelled first. A blank key clears the list. An unparsable
            // URL returns and leaves the current list as it is.
            CancelAccountDiscovery();

            if (string.IsNullOrWhiteSpace(ApiKey))
            {
                UpdateAvailableAccounts(Array.Empty<ApiAccountSummary>());
                return;
            }

            if (!Uri.TryCreate(ResolveApiUrl(), UriKind.Absolute, out _))
            {
                return;
            }

            var cts = new CancellationTokenSource();
            _accountDiscoveryCts = cts;
            // The new generation is captured for this run. Any later schedule or cancel increments
            // the counter, which makes this run stale.
            var generation = Interlocked.Increment(ref _accountDiscoveryGeneration);
            _ = ObserveTask(RunAccountDiscoveryAsync(reason, delay, generation, cts.Token), "account discovery");
        }

        private async Task RunAccountDiscoveryAsync(string reason, TimeSpan delay, int generation, CancellationToken ct)
        {
            try
            {
                if (delay > TimeSpan.Zero)
                {
                    await Task.Delay(delay, ct);
                }

                // Staleness is checked after the delay and again after the request, so a
                // superseded run never writes account state.
                if (!IsCurrentAccountDiscovery(generation, ct))
                {
                    return;
                }

                using var client = new SytabexApiClient();
                client.SetDebugLogger(DebugLog);
                client.Configure(ResolveApiUrl(), ApiKey);

                var result = await client.GetAccountsAsync(ct);
                if (!IsCurrentAccountDiscovery(generation, ct))
                {
                    return;
                }

                // A failed request clears both the account list and the selection.
                if (!result.IsSuccess)
                {
                    ClearDiscoveredAccountSelection();
                    LoggerHelper.LogWarn(
                        this,
                        "Sytabex account discovery failed ({0}): {1}",
                        reason,
                        result.ErrorMessage ?? result.Result.ToString());
                    return;
                }

                UpdateAvailableAccounts(result.Accounts);
                // When the API returns exactly one account, it is applied through the usual guard.
                // When it returns none, the selection is cleared.
                if (result.Accounts.Count == 1)
                {
                    ApplyAccountIdFromSelection(result.Accounts[0]);
                }
                else if (result.Accounts.Count == 0)
                {
                    SetAccountSelectionValue(string.Empty);
                }
                else
                {
                    SyncAccountSelectionFromAccountId();
                    // An account ID outside the discovered list fails validation, so the transport
                    // restarts to show the config error instead of dropping fills while connected.
                    if (!string.IsNullOrWhiteSpace(AccountId) && ResolveDiscoveredAccount(AccountId) is null)
                    {
                        RestartTransportForConnectionSetting();
                    }
                }

                LoggerHelper.LogInfo(
                    this,
                    "Sytabex account discovery completed ({0}): accounts={1}",
                    reason,
                    result.Accounts.Count);
            }
            finally
            {
                // Only the latest run clears the field, so a superseded run cannot remove a newer
                // run's token source.
                if (generation == Volatile.Read(ref _accountDiscoveryGeneration))
                {
                    _accountDiscoveryCts = null;
                }
            }
        }

        private bool IsCurrentAccountDiscovery(int generation, CancellationToken ct)
        {
            return !ct.IsCancellationRequested
                && generation == Volatile.Read(ref _accountDiscoveryGeneration);
        }

        private void UpdateAvailableAccounts(IReadOnlyList<ApiAccountSummary> accounts)
        {
            lock (_accountSelectionLock)
            {
                // Blank and auto-sentinel ids are dropped, duplicates are grouped by trimmed id
                // case-insensitively with the first kept, and the rest is sorted by name then id.
                // For example, entries a/Z, "A "/Y and b/X become X(b), Z(a).
                var deduped = accounts
                    .Where(account => !string.IsNullOrWhiteSpace(account.Id) && !AccountRouting.IsAuto(account.Id))
                    .GroupBy(account => account.Id.Trim(), StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .OrderBy(account => account.Name, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(account => account.Id, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // The auto-routing item is prepended whenever the incoming list was non-empty.
                // This check counts entries before filtering.
                _availableAccounts = accounts.Count > 0
                    ? new List<ApiAccountSummary> { CreateAutoRoutingAccountItem() }.Concat(deduped).ToList()
                    : deduped;
            }

            // The open sources get the same list that GetAccountSelectionItems returns, including
            // the unavailable placeholder when it is empty.
            RefreshAccountSelectionItemSources(GetAccountSelectionItems());
        }

        private void RefreshAccountSelectionItemSources(IReadOnlyList<ApiAccountSummary> accounts)
        {
            // The list is copied before the GUI hop. Dead references are removed by iterating in
            // reverse, so the remaining indexes stay valid.
            var snapshot = accounts.ToList();
            DoActionInGuiThread(() =>
            {
                var activeSources = new List<AccountSelectionItemsSource>();
                lock (_accountSelectionSourcesLock)
                {
                    for (var i = _accountSelectionSources.Count - 1; i >= 0; i--)
                    {
                        if (_accountSelectionSources[i].TryGetTarget(out var source))
                        {
                            activeSources.Add(source);
                        }
                        else
                        {
                            _accountSelectionSources.RemoveAt(i);
                        }
                    }
                }

                foreach (var source in activeSources)
                {
                    source.ReplaceItems(snapshot);
                }
            });
        }

        private void ClearDiscoveredAccountSelection()
        {
            UpdateAvailableAccounts(Array.Empty<ApiAccountSummary>());
            SetAccountSelectionValue(string.Empty);
        }

        private void CancelAccountDiscovery()
        {
            // Incrementing the generation makes an in-flight run stale even if it has not yet
            // observed its token.
            Interlocked.Increment(ref _accountDiscoveryGeneration);
            try
            {
                _accountDiscoveryCts?.Cancel();
            }
            catch
            {
            }

            try
            {
                _accountDiscoveryCts?.Dispose();
            }
            catch
            {
            }

            _accountDiscoveryCts = null;
        }

        private void ApplyConfigurationMigrations()
        {
            // The combo is synced from the persisted AccountId on every initialization, not only
            // during a migration.
            SyncAccountSelectionFromAccountId();

            // For example, a saved legacy scope of EachDisplay maps to EachDisplay, and any other
            // legacy value maps to StitchedAllDisplays.
            if (_configVersion < 3)
            {
                _screenshotUploadMode = MapLegacyScreenshotScope(_legacyScreenshotScope);
            }

            if (_configVersion >= Core.IndicatorVersion.CurrentConfigVersion)
            {
                return;
            }

            _configVersion = Core.IndicatorVersion.CurrentConfigVersion;
        }

        private static ScreenshotUploadMode MapLegacyScreenshotScope(ScreenshotScope scope)
        {
            return scope switch
            {
                ScreenshotScope.EachDisplay => ScreenshotUploadMode.EachDisplay,
                _ => ScreenshotUploadMode.StitchedAllDisplays
            };
        }

        private string ResolveApiUrl()
        {
            // The order of precedence is environment variable, then override file, then the test
            // or default URL.
            var envOverride = NormalizeApiUrlOverride(
                Environment.GetEnvironmentVariable(ApiUrlOverrideEnvironmentVariable));
            if (!string.IsNullOrWhiteSpace(envOverride))
            {
                return envOverride;
            }

            var fileOverride = ReadApiUrlOverrideFile();
            if (!string.IsNullOrWhiteSpace(fileOverride))
            {
                return fileOverride;
            }

            if (!UseTestApiEndpoint)
            {
                return DefaultApiUrl;
            }

            return TestApiUrl;
        }

        private string ReadApiUrlOverrideFile()
        {
            try
            {
                var dataPath = PlatformSettings?.DataPath;
                if (string.IsNullOrWhiteSpace(dataPath))
                {
                    return string.Empty;
                }

                // The override file sits in a Sytabex folder under the platform data path. A
                // missing file or a read error counts as no override.
                var path = System.IO.Path.Combine(dataPath, "Sytabex", ApiUrlOverrideFileName);
                if (!System.IO.File.Exists(path))
                {
                    return string.Empty;
                }

                return NormalizeApiUrlOverride(System.IO.File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                DebugLog($"Failed to read API URL override file: {ex.Message}");
                return string.Empty;
            }
        }

        private static string NormalizeApiUrlOverride(string? apiUrl)
        {
            // Whitespace and trailing slashes are removed. A blank result, or one equal to the
            // legacy v1 URL, counts as no override.
            var normalized = (apiUrl ?? string.Empty).Trim().TrimEnd('/');
            if (string.IsNullOrWhiteSpace(normalized)
                || string.Equals(normalized, LegacyV1ApiUrl, StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            return normalized;
        }

        private void OnScreenshotsEnabledChanged()
        {
            // Capture access is requested only after initialization and only when screenshots are
            // enabled and the capture service is available.
            if (!_lifetimeInitialized || !ScreenshotsOperational)
            {
                return;
            }

            _screenCaptureService.RequestCaptureAccess();
        }

        private bool ScreenshotsOperational => ScreenshotsEnabled && _screenCaptureService.IsAvailable;

        private void ResetLocalStateFromSettings()
        {
            // Without platform settings there is no data path, so nothing is stopped or deleted.
            if (PlatformSettings is null)
            {
                LoggerHelper.LogWarn(this, "Sytabex local state reset skipped: ATAS platform settings are unavailable.");
                return;
            }

            LocalStateResetResult resetResult;
            // The locks are taken in the order transport, then orderSync. C# locks are reentrant,
            // so the nested StartOrRefreshTransport and projection-loading calls do not block.
            lock (_transportLock)
            {
                StopTransportCore();
                _sessionGeneration++;
                _lastHealthCheckUtcMs = 0;

                lock (_orderSyncLock)
                {
                    try
                    {
                        // The store is disposed and the fields are set to null before the files
                        // are deleted.
                        _stateStore?.Dispose();
                    }
                    catch
                    {
                    }

                    _stateStore = null;
                    _symbolSessionLedger = null;
                    _executionSyncCoordinator = null;
                    _orderTracker?.Reset();
                    _orderProjectionLoaded = false;
                    _ordersDirty = true;
                    _stateIdentityKey = null;
                    _ignoredLegacyStatePath = null;

                    resetResult = SytabexStateStore.ResetLocalStateFiles(PlatformSettings.DataPath);

                    // The store is reopened and the transport restarted only while the indicator
                    // is initialized. Otherwise they come up at the next initialization.
                    if (_lifetimeInitialized)
                    {
                        EnsureStateStoreForCurrentIdentity("local state reset");
                        _syncStatus?.UpdateQueueDepth(0);
                    }
                }

                if (_lifetimeInitialized)
                {
                    StartOrRefreshTransport("local state reset");
                }
            }

            // Skipped files are logged with both counts, and each error goes to the debug log.
            if (resetResult.SkippedFileCount > 0)
            {
                LoggerHelper.LogWarn(
                    this,
                    "Sytabex local state reset completed with skipped files: deleted={0} skipped={1}",
                    resetResult.DeletedFileCount,
                    resetResult.SkippedFileCount);
                foreach (var error in resetResult.Errors)
                {
                    DebugLog($"Local state reset skipped file: {error}");
                }
            }
            else
            {
                LoggerHelper.LogInfo(this, "Sytabex local state reset completed: deleted={0}", resetResult.DeletedFileCount);
            }
        }

        private void EnsureStateStoreForCurrentIdentity(string reason)
        {
            if (PlatformSettings is null)
            {
                throw new InvalidOperationException("ATAS platform settings are unavailable.");
            }

            // The resolver derives the store path, a legacy path and an identity key from the data
            // path, the resolved API URL and AccountId.
            var statePath = StatePathResolver.Resolve(PlatformSettings.DataPath, ResolveApiUrl(), AccountId);
            // A legacy state file is only logged, once per path. It is never opened.
            if (System.IO.File.Exists(statePath.LegacyPath)
                && !string.Equals(_ignoredLegacyStatePath, statePath.LegacyPath, StringComparison.OrdinalIgnoreCase))
            {
                _ignoredLegacyStatePath = statePath.LegacyPath;
                LoggerHelper.LogInfo(this, "Sytabex legacy local state ignored: {0}", statePath.LegacyPath);
            }

            // When the identity is unchanged and a store is open, the store is kept, so restarts
            // do not reopen files.
            if (_stateStore is not null
                && string.Equals(_stateIdentityKey, statePath.IdentityKey, StringComparison.Ordinal))
            {
                return;
            }

            try
            {
                _stateStore?.Dispose();
            }
            catch
            {
            }

            // Every new store has its screenshot replay state reset. The ledger is rebuilt around
            // the store, the reconcile tracker is cleared, and the scope context and order
            // projections are loaded.
            _stateStore = new SytabexStateStore(statePath.Path);
            _stateStore.SetStateIdentityMetadata(statePath.NormalizedApiUrl, statePath.NormalizedAccountId, statePath.IdentityKey);
            var screenshotReplayReset = _stateStore.ResetScreenshotReplayState();
            _symbolSessionLedger = new SymbolSessionLedger(_stateStore);
            _stateIdentityKey = statePath.IdentityKey;
            _positionSyncReconcileTracker.Clear();
            PersistContext();
            LoadOrderProjectionForCurrentScope();

            LoggerHelper.LogInfo(this, "Sytabex using scoped local state ({0}): identity={1} path={2}", reason, statePath.IdentityKey, statePath.Path);
            DebugLog($"Using scoped state store ({reason}): identity={statePath.IdentityKey} apiUrl={statePath.NormalizedApiUrl} accountId={statePath.NormalizedAccountId} path={statePath.Path}");

            if (screenshotReplayReset.ClearedScreenshotIntentCount > 0
                || screenshotReplayReset.ClearedPendingSessionCount > 0)
            {
                LoggerHelper.LogInfo(
                    this,
                    "Sytabex cleared stale screenshot replay state: intents={0} sessions={1}",
                    screenshotReplayReset.ClearedScreenshotIntentCount,
                    screenshotReplayReset.ClearedPendingSessionCount);
            }
        }

        private void ApplyDebugModeChange()
        {
            // Turning debug mode on creates a new logger. Turning it off sets the logger to null,
            // which makes DebugLog a no-op.
            _debugLogger = DebugMode ? new DebugLogger() : null;

            if (_debugLogger != null)
            {
                LoggerHelper.LogInfo(this, "Sytabex debug mode enabled. Log file: {0}", _debugLogger.LogPath);
            }
        }

        /// <summary>
        /// These settings also take part in ValidateSettings, so the transport restarts to show or
        /// clear the config error that gates syncing.
        /// </summary>
        private void OnDailyLimitSettingChanged()
        {
            RebuildDailyLimitMonitor();
            RestartTransportForConnectionSetting();
        }

        private void RebuildDailyLimitMonitor()
        {
            // The monitor exists only when limits are enabled and at least one limit is positive.
            // Every rebuild starts it again from the current local time.
            if (!DailyLimitEnabled || (ProfitWarningLimit <= 0 && LossWarningLimit <= 0))
            {
                _dailyLimitMonitor = null;
                return;
            }

            _dailyLimitMonitor = new DailyLimitWarningMonitor(
                DailyLimitScope,
                ProfitWarningLimit,
                LossWarningLimit,
                DateTime.Now,
                message => LoggerHelper.LogWarn(this, "Sytabex {0}", message),
                (_, next) => LoggerHelper.LogWarn(this, "Sytabex {0}", FormatDailyLimitWarning(next)),
                _ => LoggerHelper.LogInfo(this, "Sytabex {0}", SytabexStrings.DailyLimitReset));
        }

        private bool CanApplyConnectionSettingChange(string propertyName, bool nextEnabled)
        {
            // Before initialization or without a store, every change is allowed.
            if (!_lifetimeInitialized || _stateStore is null)
            {
                return true;
            }

            // ConnectionSettingGuard decides from the property, the next enabled state, and
            // whether the store has open sessions or pending items.
            var blockReason = ConnectionSettingGuard.GetBlockReason(
                propertyName,
                nextEnabled,
                _stateStore.HasOpenSessions(),
                _stateStore.HasPendingItems());
            if (blockReason is null)
            {
                return true;
            }

            var message = "Sytabex rejected '" + propertyName + "' change: " + blockReason;
            LoggerHelper.LogWarn(this, message);
            try
            {
                // A refusal is logged and raised as a platform alert. Failures while raising the
                // alert are ignored.
                AddAlert("alert1", message);
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// A refused change keeps the field but still raises the change, so the settings grid
        /// shows the old value again.
        /// </summary>
        private void SetProperty<T>(ref T field, T value, Action? onChanged, Func<T, bool>? canApply, string propertyName)
        {
            // An equal value skips both the guard and the notification.
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }

            if (canApply is not null && !canApply(value))
            {
                RaisePropertyChanged(propertyName);
                return;
            }

            field = value;
            RaisePropertyChanged(propertyName);
            // The change callback runs only after the field is stored and the change is raised.
            onChanged?.Invoke();
        }

        private bool CanIngestSyncData()
        {
            // These checks match the gates in StartOrRefreshTransport, so ingestion stops under
            // the same conditions that keep the transport down.
            if (!_lifetimeInitialized || _syncStatus is null)
            {
                return false;
            }

            if (!Enabled)
            {
                return false;
            }

            if (IsSetupRequired())
            {
                return false;
            }

            return ValidateSettings().Count == 0;
        }

        private bool CanRunHealthCheck()
        {
            if (_apiClient is null || _syncStatus is null || _circuitBreaker is null)
            {
                return false;
            }

            if (_circuitBreaker.IsTripped)
            {
                return false;
            }

            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // For example, with the last check at 1,000,000 ms and a 300,000 ms interval, the next
            // check is due from 1,300,000 ms. A value of 0 makes it due at once.
            return now - _lastHealthCheckUtcMs >= (long)HealthCheckInterval.TotalMilliseconds;
        }

        private CancellationToken GetTransportToken()
        {
            // Without a session, this returns CancellationToken.None.
            return _sessionCts?.Token ?? CancellationToken.None;
        }

        private bool IsSetupRequired()
        {
            return string.IsNullOrWhiteSpace(ApiKey)
                   || string.IsNullOrWhiteSpace(AccountId);
        }

        private List<string> ValidateSettings()
        {
            var errors = new List<string>();
            var apiUrl = ResolveApiUrl();

            if (string.IsNullOrWhiteSpace(apiUrl))
            {
                errors.Add("API URL is required");
            }
            else if (!Uri.TryCreate(apiUrl, UriKind.Absolute, out var uri) ||
                     (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            {
                errors.Add("API URL must be a valid HTTP(S) URL");
            }

            if (string.IsNullOrWhiteSpace(ApiKey))
            {
                errors.Add("API Key is required");
            }

            if (string.IsNullOrWhiteSpace(AccountId))
            {
                errors.Add("Account ID is required");
            }
            else if (HasDiscoveredAccounts() && ResolveDiscoveredAccount(AccountId) is null)
            {
                errors.Add("Account ID is not permitted for this API key");
            }

            if (ProfitWarningLimit < 0)
            {
                errors.Add("Profit warning limit must be zero or greater");
            }

            if (LossWarningLimit < 0)
            {
                errors.Add("Loss warning limit must be zero or greater");
            }

            // Enabling daily limits while both limits are zero is a config error, which is why
            // limit changes restart the transport.
            if (DailyLimitEnabled && ProfitWarningLimit <= 0 && LossWarningLimit <= 0)
            {
                errors.Add("Enable at least one profit or loss warning limit");
            }

            return errors;
        }

        /// <summary>
        /// Cancellation is swallowed silently, and any other exception is logged, so a task started
        /// and not awaited never ends in an unobserved fault.
        /// </summary>
        private async Task ObserveTask(Task task, string context)
        {
            try
            {
                await task;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                DebugLog($"Async error during {context}: {ex}");
                LoggerHelper.LogError(this, "Sytabex async error during {0}: {1}", context, ex.Message);
            }
        }

        private static string FormatDailyLimitWarning(DailyLimitWarningSnapshot snapshot)
        {
            // The suffix appears only for Chart scope with a label that is not the account label.
            // For example, a label "ES" gives " (ES)".
            var scopeSuffix = snapshot.Scope == DailyLimitScope.Chart && !string.IsNullOrWhiteSpace(snapshot.ScopeLabel)
                && snapshot.ScopeLabel != SytabexStrings.DailyLimitScopeAccount
                ? " (" + snapshot.ScopeLabel + ")"
                : string.Empty;
            var pnl = FormatSignedAmount(snapshot.DailyPnl);

            return snapshot.Breach switch
            {
                DailyLimitBreach.Profit => string.Format(CultureInfo.CurrentCulture, SytabexStrings.DailyLimitProfitReached, scopeSuffix, pnl, FormatAmount(snapshot.ProfitLimit)),
                DailyLimitBreach.Loss => string.Format(CultureInfo.CurrentCulture, SytabexStrings.DailyLimitLossReached, scopeSuffix, pnl, FormatAmount(snapshot.LossLimit)),
                _ => string.Empty
            };
        }

        private static string FormatSignedAmount(decimal value)
        {
            // For example, -1234.5 gives "-1,234.50" under en-US, and 0 gives "+0.00". The amount
            // itself is formatted without a sign.
            var sign = value >= 0 ? "+" : "-";
            return sign + FormatAmount(Math.Abs(value));
        }

        private static string FormatAmount(decimal value) => value.ToString("N2", CultureInfo.CurrentCulture);

        private static decimal NormalizeRiskLimit(decimal value)
        {
            if (value <= 0)
            {
                return 0;
            }

            return Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }

        private void DebugLog(string message)
        {
            // Without a logger, messages are dropped.
            _debugLogger?.Write(message);
        }

        private void ObserveExecutionSync()
        {
            if (_executionSyncCoordinator is null)
            {
                return;
            }

            // The flag set here is cleared in the finally block of the matching Run method. The
            // same pattern applies to every drain below.
            if (Interlocked.CompareExchange(ref _isExecutionSyncRunning, 1, 0) != 0)
            {
                return;
            }

            _ = ObserveTask(RunExecutionSyncAsync(_executionSyncCoordinator), "execution sync");
        }

        private async Task RunExecutionSyncAsync(ExecutionSyncCoordinator coordinator)
        {
            try
            {
                // The scope and token are read when the sync starts. A scope change during the run
                // is handled by a later run.
                await coordinator.SyncAsync(_currentScope, GetTransportToken());
            }
            finally
            {
                Interlocked.Exchange(ref _isExecutionSyncRunning, 0);
            }
        }

        private void ObserveExecutionDrain()
        {
            if (_executionDrainer is null)
            {
                return;
            }

            if (Interlocked.CompareExchange(ref _isExecutionDrainRunning, 1, 0) != 0)
            {
                return;
            }

            _ = ObserveTask(RunExecutionDrainAsync(_executionDrainer), "execution drain");
        }

        private async Task RunExecutionDrainAsync(ExecutionOutboxDrainer drainer)
        {
            try
            {
                await drainer.DrainAsync(GetTransportToken());
            }
            finally
            {
                Interlocked.Exchange(ref _isExecutionDrainRunning, 0);
            }
        }

        private void ObserveLevelDrain()
        {
            if (_levelDrainer is null)
            {
                return;
            }

            if (Interlocked.CompareExchange(ref _isLevelDrainRunning, 1, 0) != 0)
            {
                return;
            }

            _ = ObserveTask(RunLevelDrainAsync(_levelDrainer), "level drain");
        }

        private async Task RunLevelDrainAsync(LevelOutboxDrainer drainer)
        {
            try
            {
                await drainer.DrainAsync(GetTransportToken());
            }
            finally
            {
                Interlocked.Exchange(ref _isLevelDrainRunning, 0);
            }
        }

        private void ObserveScreenshotDrain()
        {
            if (_screenshotDrainer is null)
            {
                return;
            }

            if (Interlocked.CompareExchange(ref _isScreenshotDrainRunning, 1, 0) != 0)
            {
                return;
            }

            _ = ObserveTask(RunScreenshotDrainAsync(_screenshotDrainer), "screenshot drain");
        }

        private async Task RunScreenshotDrainAsync(ScreenshotIntentDrainer drainer)
        {
            try
            {
                await drainer.DrainAsync(GetTransportToken());
            }
            finally
            {
                Interlocked.Exchange(ref _isScreenshotDrainRunning, 0);
            }
        }

        private string? ResolveChartSymbol() => ScopeResolver.ResolveChartSymbol(TradingManager?.Security);

        private IReadOnlyList<string> ResolveCrossTradingExecutionSymbols()
        {
            var values = new List<string>();
            var context = ResolveCrossTradingContext();
            // When a different context object appears, it is subscribed here, so instrument
            // changes are caught even if the context was missing at initialization.
            if (context is not null && !ReferenceEquals(context, _crossTradingContext))
            {
                SubscribeCrossTradingEvents();
            }

            if (context is not null)
            {
                // The display name is added only when IsCrossTradingActive reads exactly true. A
                // false, missing or non-bool value adds nothing.
                var isActive = ReadBoolProperty(context, "IsCrossTradingActive");
                if (isActive == true)
                {
                    var displayName = ReadStringProperty(context, "CurrentCrossTradingDisplayName");
                    if (!string.IsNullOrWhiteSpace(displayName))
                    {
                        values.Add(displayName);
                    }
                }
            }

            return values
                .Select(ScopeResolver.NormalizeSymbol)
                .Where(symbol => !string.IsNullOrWhiteSpace(symbol))
                .Select(symbol => symbol!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private object? ResolveCrossTradingContext()
        {
            // The indicator's own CrossTradingContext property is tried first, then the one on its
            // DataProvider. Any reflection failure returns null.
            var direct = ReadObjectProperty(this, "CrossTradingContext");
            if (direct is not null)
            {
                return direct;
            }

            var dataProvider = ReadObjectProperty(this, "DataProvider");
            return dataProvider is null
                ? null
                : ReadObjectProperty(dataProvider, "CrossTradingContext");
        }

        private static bool? ReadBoolProperty(object instance, string name)
        {
            try
            {
                var value = instance.GetType()
                    .GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.GetValue(instance);
                // A missing property, a non-bool value or an exception all give null, so callers
                // must test for true explicitly.
                return value is bool boolValue ? boolValue : null;
            }
            catch
            {
                return null;
            }
        }

        private static object? ReadObjectProperty(object instance, string name)
        {
            try
            {
                return instance.GetType()
                    .GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.GetValue(instance);
            }
            catch
            {
                return null;
            }
        }

        private static string? ReadStringProperty(object instance, string name)
        {
            try
            {
                return instance.GetType()
                    .GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.GetValue(instance)?.ToString();
            }
            catch
            {
                return null;
            }
        }

        private bool IsTrackableProtectiveOrder(Order order)
        {
            // Only working orders are considered, and they must also be recognized as protective.
            if (!ProtectiveOrderTracker.IsWorkingOrderForTracking(order))
            {
                return false;
            }

            return IsRecognizedProtectiveOrder(order);
        }

        private bool IsRecognizedProtectiveOrder(Order order)
        {
            var atasRecognized = false;
            if (TradingManager is not null)
            {
                try
                {
                    // Platform classification errors are logged and treated as not recognized, so
                    // the session-based fallbacks below still apply.
                    atasRecognized = TradingManager.IsStopLossOrder(order) || TradingManager.IsTakeProfitOrder(order);
                }
                catch (Exception ex)
                {
                    DebugLog($"Failed to classify ATAS protective order: {ex.Message}");
                }
            }

            var rawSymbol = ScopeResolver.ResolveOrderSymbol(order);
            PersistedSymbolSession? exactSession = null;
            IReadOnlyList<PersistedSymbolSession>? openSessions = null;
            // Sessions are looked up by the order's account, then by the scope account, and
            // finally among all open sessions with the same symbol, limited to the scope account
            // when one is selected.
            if (_stateStore is not null && !string.IsNullOrWhiteSpace(rawSymbol))
            {
                if (!string.IsNullOrWhiteSpace(order.AccountID))
                {
                    exactSession = _stateStore.GetSymbolSession(order.AccountID, rawSymbol);
                }

                if (exactSession is null && !string.IsNullOrWhiteSpace(_currentScope.SelectedPortfolioAccountId))
                {
                    exactSession = _stateStore.GetSymbolSession(_currentScope.SelectedPortfolioAccountId, rawSymbol);
                }

                if (exactSession is null)
                {
                    openSessions = _stateStore.GetOpenSymbolSessions()
                        .Where(candidate => string.Equals(candidate.RawSymbol, rawSymbol, StringComparison.OrdinalIgnoreCase))
                        .Where(candidate => string.IsNullOrWhiteSpace(_currentScope.SelectedPortfolioAccountId)
                            || string.Equals(candidate.AccountId, _currentScope.SelectedPortfolioAccountId, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                }
            }

            // The classifier combines the platform's own answer with the session data. The
            // branches below only write debug logs for fallback matches and for rejected limit and
            // stop orders.
            var recognized = ProtectiveOrderClassifier.IsRecognized(order, atasRecognized, exactSession, openSessions);
            if (!atasRecognized && recognized && exactSession is not null)
            {
                DebugLog($"Protective order classified via session-direction fallback: {DescribeOrder(order)} signedQty={exactSession.SignedQuantity}");
            }
            else if (!atasRecognized && recognized && openSessions is not null && openSessions.Count > 0)
            {
                DebugLog($"Protective order classified via open-session fallback: {DescribeOrder(order)} sessions={openSessions.Count}");
            }
            else if (!recognized && order.Type is OrderTypes.Limit or OrderTypes.Stop or OrderTypes.StopLimit)
            {
                DebugLog($"Protective order rejected by classifier: {DescribeOrder(order)} scopeAccount={_currentScope.SelectedPortfolioAccountId ?? "<null>"}");
            }

            return recognized;
        }

        private static string DescribeOrder(Order order)
        {
            // The description lists account, security, instrument, state, type, direction, prices,
            // quantities, cancel flag, time and ids, and is used only in debug logs.
            return string.Join(", ",
                "accountId=" + order.AccountID,
                "securityId=" + order.SecurityId,
                "instrument=" + (order.Security?.Instrument ?? "<null>"),
                $"state={order.State}",
                $"type={order.Type}",
                $"direction={order.Direction}",
                $"price={order.Price}",
                $"triggerPrice={order.TriggerPrice}",
                $"quantity={order.QuantityToFill}",
                $"unfilled={order.Unfilled}",
                $"canceled={order.Canceled}",
                $"time={order.Time:O}",
                "id=" + order.Id,
                $"extId={order.ExtId}");
        }
    }
}
