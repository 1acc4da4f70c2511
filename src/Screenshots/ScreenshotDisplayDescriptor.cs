namespace Sytabex.Screenshots;

/// <summary>
/// A detected display as the settings list it: a key that stays the same across restarts, and a
/// label for the grid.
/// </summary>
internal sealed record ScreenshotDisplayDescriptor(string Key, string Label);
