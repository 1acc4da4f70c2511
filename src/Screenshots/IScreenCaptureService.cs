/*
 * Screen capture operations: an availability check, an access request, display detection,
 * resolving targets by upload mode, selected display keys or a single key, and asynchronous
 * capture to possibly null bytes.
 */
using Sytabex.Core;

namespace Sytabex.Screenshots;

internal interface IScreenCaptureService
{
    bool IsAvailable { get; }
    void RequestCaptureAccess();
    IReadOnlyList<ScreenshotDisplayDescriptor> DetectDisplays();
    IReadOnlyList<ScreenshotCaptureTarget> ResolveTargets(ScreenshotUploadMode mode, IReadOnlyCollection<string>? selectedDisplayKeys = null);
    ScreenshotCaptureTarget? ResolveTarget(string key);
    Task<byte[]?> CaptureAsync(ScreenshotCaptureTarget target, CancellationToken ct);
}
