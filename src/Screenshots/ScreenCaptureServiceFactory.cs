using Sytabex.Core;

namespace Sytabex.Screenshots;

/// <summary>
/// Picks the capture service for the running system; only macOS can capture.
/// </summary>
internal static class ScreenCaptureServiceFactory
{
    public static IScreenCaptureService Create()
        => OperatingSystem.IsMacOS() ? new MacScreenCaptureService() : new UnavailableScreenCaptureService();

    /// <summary>
    /// Detects no displays and captures nothing, so the screenshot settings stay hidden.
    /// </summary>
    private sealed class UnavailableScreenCaptureService : IScreenCaptureService
    {
        public bool IsAvailable => false;

        public void RequestCaptureAccess()
        {
        }

        public IReadOnlyList<ScreenshotDisplayDescriptor> DetectDisplays() => [];

        public IReadOnlyList<ScreenshotCaptureTarget> ResolveTargets(ScreenshotUploadMode mode, IReadOnlyCollection<string>? selectedDisplayKeys = null) => [];

        public ScreenshotCaptureTarget? ResolveTarget(string key) => null;

        public Task<byte[]?> CaptureAsync(ScreenshotCaptureTarget target, CancellationToken ct) => Task.FromResult<byte[]?>(null);
    }
}
