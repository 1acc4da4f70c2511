using System.Drawing;

namespace Sytabex.Screenshots;

/// <summary>
/// One image to capture: a single display or a rectangle spanning several, in global display
/// coordinates.
/// </summary>
internal sealed record ScreenshotCaptureTarget(string Key, string FilenameSuffix, Rectangle Bounds);
