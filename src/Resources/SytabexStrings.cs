/*
 * Typed accessors for localized UI text: labels, descriptions and group names for settings, option
 * names for scope, HUD style, position and screenshot choices, HUD state and stat labels, and
 * daily-limit messages. Every property asks one lazily created ResourceManager for its key in the
 * optional Culture and falls back to the key itself when the lookup returns null. Nothing is
 * cached per string, so each access performs a fresh lookup and a change to Culture applies to the
 * next read.
 */
namespace Sytabex.Resources;

internal static class SytabexStrings
{
    /// <summary>
    /// Holds the manager after the first ResourceManager access; it stays null until then.
    /// </summary>
    private static global::System.Resources.ResourceManager? _resourceManager;

    /// <summary>
    /// The base name must match the embedded resources' manifest name in this assembly. If no
    /// usable resources are found, ResourceManager.GetString throws
    /// MissingManifestResourceException instead of returning null, so the key fallback does not
    /// cover that case.
    /// </summary>
    public static global::System.Resources.ResourceManager ResourceManager =>
        _resourceManager ??= new global::System.Resources.ResourceManager(
            "Sytabex.Resources.SytabexStrings",
            typeof(SytabexStrings).Assembly);

    /// <summary>
    /// When null, ResourceManager resolves strings with the current UI culture; setting it changes
    /// the language of every property for the whole process.
    /// </summary>
    public static global::System.Globalization.CultureInfo? Culture { get; set; }

    /// <summary>
    /// Pattern for every property: look up the key, and if it is absent return the key text so the
    /// UI shows an identifiable name instead of null.
    /// </summary>
    public static string Enabled => ResourceManager.GetString("Enabled", Culture) ?? "Enabled";
    public static string ApiUrl => ResourceManager.GetString("ApiUrl", Culture) ?? "ApiUrl";
    public static string UseTestApiEndpoint => ResourceManager.GetString("UseTestApiEndpoint", Culture) ?? "UseTestApiEndpoint";
    public static string UseTestApiEndpointDescription => ResourceManager.GetString("UseTestApiEndpointDescription", Culture) ?? "UseTestApiEndpointDescription";
    public static string ApiKey => ResourceManager.GetString("ApiKey", Culture) ?? "ApiKey";
    public static string AccountSelection => ResourceManager.GetString("AccountSelection", Culture) ?? "AccountSelection";
    public static string AccountSelectionDescription => ResourceManager.GetString("AccountSelectionDescription", Culture) ?? "AccountSelectionDescription";
    public static string AccountSelectionAutomatic => ResourceManager.GetString("AccountSelectionAutomatic", Culture) ?? "AccountSelectionAutomatic";
    public static string AccountSelectionAutomaticDescription => ResourceManager.GetString("AccountSelectionAutomaticDescription", Culture) ?? "AccountSelectionAutomaticDescription";
    public static string AccountSelectionUnavailable => ResourceManager.GetString("AccountSelectionUnavailable", Culture) ?? "AccountSelectionUnavailable";
    public static string AccountId => ResourceManager.GetString("AccountId", Culture) ?? "AccountId";
    public static string IndicatorVersion => ResourceManager.GetString("IndicatorVersion", Culture) ?? "IndicatorVersion";
    public static string ResetLocalState => ResourceManager.GetString("ResetLocalState", Culture) ?? "ResetLocalState";
    public static string ResetLocalStateDescription => ResourceManager.GetString("ResetLocalStateDescription", Culture) ?? "ResetLocalStateDescription";
    /// <summary>
    /// Labels and descriptions for the settings pages: instrument scope, daily limits, debug, HUD
    /// and screenshot options.
    /// </summary>
    public static string InstrumentScope => ResourceManager.GetString("InstrumentScope", Culture) ?? "InstrumentScope";
    public static string DailyLimitEnabled => ResourceManager.GetString("DailyLimitEnabled", Culture) ?? "DailyLimitEnabled";
    public static string DailyProfitLimit => ResourceManager.GetString("DailyProfitLimit", Culture) ?? "DailyProfitLimit";
    public static string DailyLossLimit => ResourceManager.GetString("DailyLossLimit", Culture) ?? "DailyLossLimit";
    public static string DailyLimitScope => ResourceManager.GetString("DailyLimitScope", Culture) ?? "DailyLimitScope";
    public static string DailyLimitEnabledDescription => ResourceManager.GetString("DailyLimitEnabledDescription", Culture) ?? "DailyLimitEnabledDescription";
    public static string DailyProfitLimitDescription => ResourceManager.GetString("DailyProfitLimitDescription", Culture) ?? "DailyProfitLimitDescription";
    public static string DailyLossLimitDescription => ResourceManager.GetString("DailyLossLimitDescription", Culture) ?? "DailyLossLimitDescription";
    public static string DailyLimitScopeDescription => ResourceManager.GetString("DailyLimitScopeDescription", Culture) ?? "DailyLimitScopeDescription";
    public static string DebugMode => ResourceManager.GetString("DebugMode", Culture) ?? "DebugMode";
    public static string HudStyle => ResourceManager.GetString("HudStyle", Culture) ?? "HudStyle";
    public static string ScreenshotsEnabled => ResourceManager.GetString("ScreenshotsEnabled", Culture) ?? "ScreenshotsEnabled";
    public static string ScreenshotScope => ResourceManager.GetString("ScreenshotScope", Culture) ?? "ScreenshotScope";
    public static string ScreenshotUploadMode => ResourceManager.GetString("ScreenshotUploadMode", Culture) ?? "ScreenshotUploadMode";
    public static string ScreenshotUploadModeDescription => ResourceManager.GetString("ScreenshotUploadModeDescription", Culture) ?? "ScreenshotUploadModeDescription";
    public static string DetectScreenshotDisplays => ResourceManager.GetString("DetectScreenshotDisplays", Culture) ?? "DetectScreenshotDisplays";
    public static string DetectScreenshotDisplaysDescription => ResourceManager.GetString("DetectScreenshotDisplaysDescription", Culture) ?? "DetectScreenshotDisplaysDescription";
    public static string ScreenshotDisplaysDescription => ResourceManager.GetString("ScreenshotDisplaysDescription", Culture) ?? "ScreenshotDisplaysDescription";
    /// <summary>
    /// Eight numbered display labels, one per selectable screen in the screenshot settings.
    /// </summary>
    public static string ScreenshotDisplay1 => ResourceManager.GetString("ScreenshotDisplay1", Culture) ?? "ScreenshotDisplay1";
    public static string ScreenshotDisplay2 => ResourceManager.GetString("ScreenshotDisplay2", Culture) ?? "ScreenshotDisplay2";
    public static string ScreenshotDisplay3 => ResourceManager.GetString("ScreenshotDisplay3", Culture) ?? "ScreenshotDisplay3";
    public static string ScreenshotDisplay4 => ResourceManager.GetString("ScreenshotDisplay4", Culture) ?? "ScreenshotDisplay4";
    public static string ScreenshotDisplay5 => ResourceManager.GetString("ScreenshotDisplay5", Culture) ?? "ScreenshotDisplay5";
    public static string ScreenshotDisplay6 => ResourceManager.GetString("ScreenshotDisplay6", Culture) ?? "ScreenshotDisplay6";
    public static string ScreenshotDisplay7 => ResourceManager.GetString("ScreenshotDisplay7", Culture) ?? "ScreenshotDisplay7";
    public static string ScreenshotDisplay8 => ResourceManager.GetString("ScreenshotDisplay8", Culture) ?? "ScreenshotDisplay8";
    /// <summary>
    /// Titles used to group the settings into connection, sync, risk, display, screenshot and
    /// advanced sections.
    /// </summary>
    public static string GroupConnection => ResourceManager.GetString("GroupConnection", Culture) ?? "GroupConnection";
    public static string GroupSync => ResourceManager.GetString("GroupSync", Culture) ?? "GroupSync";
    public static string GroupRisk => ResourceManager.GetString("GroupRisk", Culture) ?? "GroupRisk";
    public static string GroupDisplay => ResourceManager.GetString("GroupDisplay", Culture) ?? "GroupDisplay";
    public static string GroupScreenshots => ResourceManager.GetString("GroupScreenshots", Culture) ?? "GroupScreenshots";
    public static string GroupAdvanced => ResourceManager.GetString("GroupAdvanced", Culture) ?? "GroupAdvanced";

    // Enum option strings
    public static string InstrumentScopeAll => ResourceManager.GetString("InstrumentScopeAll", Culture) ?? "InstrumentScopeAll";
    /// <summary>
    /// Display names for enum choices; each key pairs an enum name with its member name.
    /// </summary>
    public static string InstrumentScopeChart => ResourceManager.GetString("InstrumentScopeChart", Culture) ?? "InstrumentScopeChart";
    public static string HudStyleCompact => ResourceManager.GetString("HudStyleCompact", Culture) ?? "HudStyleCompact";
    public static string HudStyleDetailed => ResourceManager.GetString("HudStyleDetailed", Culture) ?? "HudStyleDetailed";
    public static string HudPosition => ResourceManager.GetString("HudPosition", Culture) ?? "HudPosition";
    public static string HudPositionTopRight => ResourceManager.GetString("HudPositionTopRight", Culture) ?? "HudPositionTopRight";
    public static string HudPositionTopLeft => ResourceManager.GetString("HudPositionTopLeft", Culture) ?? "HudPositionTopLeft";
    public static string HudPositionBottomRight => ResourceManager.GetString("HudPositionBottomRight", Culture) ?? "HudPositionBottomRight";
    public static string HudPositionBottomLeft => ResourceManager.GetString("HudPositionBottomLeft", Culture) ?? "HudPositionBottomLeft";
    /// <summary>
    /// StatusHudRenderer compares a chart scope label against this localized value, so a
    /// translation that matches a chart label would hide that chart's suffix in the warning row.
    /// </summary>
    public static string DailyLimitScopeAccount => ResourceManager.GetString("DailyLimitScopeAccount", Culture) ?? "DailyLimitScopeAccount";
    public static string DailyLimitScopeChart => ResourceManager.GetString("DailyLimitScopeChart", Culture) ?? "DailyLimitScopeChart";
    public static string ScreenshotScopeAll => ResourceManager.GetString("ScreenshotScopeAll", Culture) ?? "ScreenshotScopeAll";
    public static string ScreenshotScopeEachDisplay => ResourceManager.GetString("ScreenshotScopeEachDisplay", Culture) ?? "ScreenshotScopeEachDisplay";
    public static string ScreenshotScopePrimary => ResourceManager.GetString("ScreenshotScopePrimary", Culture) ?? "ScreenshotScopePrimary";
    public static string ScreenshotUploadModeStitchedAllDisplays => ResourceManager.GetString("ScreenshotUploadModeStitchedAllDisplays", Culture) ?? "ScreenshotUploadModeStitchedAllDisplays";
    public static string ScreenshotUploadModeEachDisplay => ResourceManager.GetString("ScreenshotUploadModeEachDisplay", Culture) ?? "ScreenshotUploadModeEachDisplay";

    // Top-level HUD state strings
    public static string StateConnecting => ResourceManager.GetString("StateConnecting", Culture) ?? "StateConnecting";
    public static string StateConnected => ResourceManager.GetString("StateConnected", Culture) ?? "StateConnected";
    public static string StateConfigError => ResourceManager.GetString("StateConfigError", Culture) ?? "StateConfigError";
    public static string StateAuthError => ResourceManager.GetString("StateAuthError", Culture) ?? "StateAuthError";
    public static string StateNetworkError => ResourceManager.GetString("StateNetworkError", Culture) ?? "StateNetworkError";
    public static string StateDisabled => ResourceManager.GetString("StateDisabled", Culture) ?? "StateDisabled";
    public static string StateSetupRequired => ResourceManager.GetString("StateSetupRequired", Culture) ?? "StateSetupRequired";

    // Detailed HUD stat labels
    public static string StatSent => ResourceManager.GetString("StatSent", Culture) ?? "StatSent";
    public static string StatQueue => ResourceManager.GetString("StatQueue", Culture) ?? "StatQueue";
    public static string StatDropped => ResourceManager.GetString("StatDropped", Culture) ?? "StatDropped";
    public static string StatDup => ResourceManager.GetString("StatDup", Culture) ?? "StatDup";
    /// <summary>
    /// Composite format strings filled with scope suffix {0}, signed P&amp;L {1} and limit {2};
    /// translations must keep those placeholders. The key fallback contains none, so it would be
    /// shown verbatim.
    /// </summary>
    public static string DailyLimitProfitReached => ResourceManager.GetString("DailyLimitProfitReached", Culture) ?? "DailyLimitProfitReached";
    public static string DailyLimitLossReached => ResourceManager.GetString("DailyLimitLossReached", Culture) ?? "DailyLimitLossReached";
    public static string DailyLimitReset => ResourceManager.GetString("DailyLimitReset", Culture) ?? "DailyLimitReset";
    public static string DailyLimitChartScopeUnavailable => ResourceManager.GetString("DailyLimitChartScopeUnavailable", Culture) ?? "DailyLimitChartScopeUnavailable";
    /// <summary>
    /// Shown as muted rows under the state line while setup is required, in place of any error
    /// text.
    /// </summary>
    public static string SetupGuidance => ResourceManager.GetString("SetupGuidance", Culture) ?? "SetupGuidance";
    public static string SetupUrl => ResourceManager.GetString("SetupUrl", Culture) ?? "SetupUrl";
}
