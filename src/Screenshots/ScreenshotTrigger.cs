/*
 * Marks whether a screenshot is taken at entry or at exit.
 */
namespace Sytabex.Screenshots;

internal enum ScreenshotTrigger
{
    Entry,
    Exit,
}
