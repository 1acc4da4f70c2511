using System.Drawing;

namespace Sytabex.Screenshots;

/// <summary>
/// A managed copy of a screen's properties that were read from the native macOS code.
/// </summary>
internal sealed record MacNativeDisplay(
    uint DisplayId,
    string DeviceName,
    string Key,
    string Label,
    bool IsPrimary,
    Rectangle Bounds
);
