/*
 * Mutable display slot with a key, a label, visibility, and selection on by default.
 */
namespace Sytabex.Core;

internal sealed class ScreenshotDisplaySlot
{
    public string Key { get; set; } = "";

    public string Label { get; set; } = "";

    public bool Visible { get; set; }

    public bool Selected { get; set; } = true;
}
