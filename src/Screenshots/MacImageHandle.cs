using Microsoft.Win32.SafeHandles;

namespace Sytabex.Screenshots;

/// <summary>
/// A managed ref to the native macOS image that is created in native macOS.
/// </summary>
internal sealed class MacImageHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    /// <summary>
    /// Creates a new native macOS image ref.
    /// </summary>
    /// <param name="handle">The native macOS pointer to the image, owned by this ref.</param>
    public MacImageHandle(IntPtr handle) : base(true) => SetHandle(handle);

    /// <summary>
    /// Releases the native macOS image the ref is pointing to.
    /// </summary>
    /// <returns>Whether releasing was successful.</returns>
    protected override bool ReleaseHandle()
    {
        // Runs at most once, and never for a zero or minus-one handle, since the base class treats
        // those as invalid.
        MacScreenCaptureNative.Release(handle);

        // Always reports success, so the runtime never treats this release as failed.
        return true;
    }
}
