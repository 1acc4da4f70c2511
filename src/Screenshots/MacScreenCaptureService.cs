using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Sytabex.Core;

namespace Sytabex.Screenshots;

/// <summary>
/// Captures the screen through CoreGraphics and encodes PNG through ImageIO. Displays are read
/// again on every call, so attached or removed screens are seen without a restart.
/// </summary>
[SupportedOSPlatform("macos")]
internal sealed class MacScreenCaptureService : IScreenCaptureService
{
    private const int MaxDisplays = 16;

    /// <summary>
    /// A stitched target's key lists the keys of the displays it spans, so it can be resolved again
    /// from a persisted intent.
    /// </summary>
    private const string StitchedKeyPrefix = "stitched:";

    public bool IsAvailable => true;

    /// <summary>
    /// The system prompts only the first time; later calls just report the current permission.
    /// </summary>
    public void RequestCaptureAccess() => MacScreenCaptureNative.CGRequestScreenCaptureAccess();

    public IReadOnlyList<ScreenshotDisplayDescriptor> DetectDisplays()
        => ReadDisplays().Select(display => new ScreenshotDisplayDescriptor(display.Key, display.Label)).ToList();

    public IReadOnlyList<ScreenshotCaptureTarget> ResolveTargets(ScreenshotUploadMode mode, IReadOnlyCollection<string>? selectedDisplayKeys = null)
    {
        var displays = ReadDisplays();
        var selected = displays
            .Where(display => selectedDisplayKeys?.Contains(display.Key, StringComparer.OrdinalIgnoreCase) == true)
            .ToList();
        // No selection, or one matching no attached display, means all displays, as in the settings.
        if (selected.Count == 0)
            selected = displays;

        if (mode == ScreenshotUploadMode.EachDisplay)
            return selected.Select(ToTarget).ToList();

        return selected.Count == 0 ? [] : [Stitch(selected)];
    }

    public ScreenshotCaptureTarget? ResolveTarget(string key)
    {
        var displays = ReadDisplays();
        if (!key.StartsWith(StitchedKeyPrefix, StringComparison.Ordinal))
        {
            var display = displays.FirstOrDefault(d => string.Equals(d.Key, key, StringComparison.OrdinalIgnoreCase));
            return display is null ? null : ToTarget(display);
        }

        // A stitched image spans the displays still attached; it is gone only when all of them are.
        var keys = key[StitchedKeyPrefix.Length..].Split('+');
        var spanned = displays.Where(d => keys.Contains(d.Key, StringComparer.OrdinalIgnoreCase)).ToList();
        return spanned.Count == 0 ? null : Stitch(spanned);
    }

    public Task<byte[]?> CaptureAsync(ScreenshotCaptureTarget target, CancellationToken ct)
        => Task.Run(() => CapturePng(target.Bounds), ct);

    // The uploader appends the suffix right after the trigger; the one stitched image needs none.
    private static ScreenshotCaptureTarget ToTarget(MacNativeDisplay display)
        => new(display.Key, "-display-" + display.DisplayId, display.Bounds);

    private static ScreenshotCaptureTarget Stitch(List<MacNativeDisplay> displays)
        => new(StitchedKeyPrefix + string.Join('+', displays.Select(display => display.Key)), "",
            displays.Select(display => display.Bounds).Aggregate(Rectangle.Union));

    private static List<MacNativeDisplay> ReadDisplays()
    {
        var ids = new uint[MaxDisplays];
        if (MacScreenCaptureNative.CGGetActiveDisplayList((uint)ids.Length, ids, out var count) != 0)
            return [];

        // The system lists the main display first.
        return ids.Take((int)count).Select((id, index) => ReadDisplay(id, index)).ToList();
    }

    /// <summary>
    /// The key comes from the monitor's vendor, model and serial and the framebuffer's unit number,
    /// which stay the same across restarts, unlike the order of the display list.
    /// </summary>
    private static MacNativeDisplay ReadDisplay(uint id, int index)
    {
        var rect = MacScreenCaptureNative.CGDisplayBounds(id);
        var bounds = new Rectangle((int)rect.X, (int)rect.Y, (int)rect.Width, (int)rect.Height);
        var deviceName = MacScreenCaptureNative.CGDisplayIsBuiltin(id) != 0 ? "Built-in display" : "External display";
        var key = $"{MacScreenCaptureNative.CGDisplayVendorNumber(id):x}-{MacScreenCaptureNative.CGDisplayModelNumber(id):x}"
            + $"-{MacScreenCaptureNative.CGDisplaySerialNumber(id):x}-{MacScreenCaptureNative.CGDisplayUnitNumber(id):x}";
        var isPrimary = index == 0;
        var label = $"{index + 1}. {deviceName} {bounds.Width}x{bounds.Height}{(isPrimary ? " (main)" : "")}";
        return new MacNativeDisplay(id, deviceName, key, label, isPrimary, bounds);
    }

    private static byte[]? CapturePng(Rectangle bounds)
    {
        using var image = new MacImageHandle(MacScreenCaptureNative.CGWindowListCreateImage(
            new MacScreenCaptureNative.CGRect(bounds.X, bounds.Y, bounds.Width, bounds.Height),
            MacScreenCaptureNative.WindowListOptionOnScreenOnly,
            MacScreenCaptureNative.NullWindowId,
            MacScreenCaptureNative.WindowImageDefault));
        if (image.IsInvalid)
            return null;

        var data = MacScreenCaptureNative.CFDataCreateMutable(IntPtr.Zero, 0);
        var type = MacScreenCaptureNative.CFStringCreateWithCString(IntPtr.Zero, "public.png", MacScreenCaptureNative.StringEncodingUtf8);
        var destination = MacScreenCaptureNative.CGImageDestinationCreateWithData(data, type, 1, IntPtr.Zero);
        try
        {
            MacScreenCaptureNative.CGImageDestinationAddImage(destination, image, IntPtr.Zero);
            if (!MacScreenCaptureNative.CGImageDestinationFinalize(destination))
                return null;

            var png = new byte[MacScreenCaptureNative.CFDataGetLength(data)];
            Marshal.Copy(MacScreenCaptureNative.CFDataGetBytePtr(data), png, 0, png.Length);
            return png;
        }
        finally
        {
            MacScreenCaptureNative.Release(destination);
            MacScreenCaptureNative.Release(type);
            MacScreenCaptureNative.Release(data);
        }
    }
}
