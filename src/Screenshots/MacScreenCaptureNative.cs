/*
 * Declares the CoreGraphics, ImageIO and CoreFoundation calls, loaded by absolute framework path,
 * along with the option constants and rectangle struct they take. A capture lists the active
 * displays and reads each one's bounds and identity numbers. It then creates an image of a
 * rectangle, adds it to an image destination backed by a mutable CFData, and copies the encoded
 * bytes out. Objects these calls create are freed through Release.
 */
using System.Runtime.InteropServices;

namespace Sytabex.Screenshots;

/// <summary>
/// The macOS display, capture and image-encoding calls the capture service makes.
/// </summary>
internal static class MacScreenCaptureNative
{
    private const string CoreGraphics = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    private const string ImageIO = "/System/Library/Frameworks/ImageIO.framework/ImageIO";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    public const uint WindowListOptionOnScreenOnly = 1;
    public const uint NullWindowId = 0;
    public const uint WindowImageDefault = 0;
    /// <summary>
    /// CoreFoundation's code for UTF-8, passed to CFStringCreateWithCString.
    /// </summary>
    public const uint StringEncodingUtf8 = 0x08000100;

    /// <summary>
    /// Sequential layout of four doubles matches CGRect's origin-then-size layout, so it can be
    /// passed and returned by value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public readonly record struct CGRect(double X, double Y, double Width, double Height);

    /// <summary>
    /// Returns a CGError, zero on success; displayCount never exceeds maxDisplays.
    /// </summary>
    [DllImport(CoreGraphics)]
    public static extern int CGGetActiveDisplayList(uint maxDisplays, [Out] uint[] activeDisplays, out uint displayCount);

    [DllImport(CoreGraphics)]
    public static extern CGRect CGDisplayBounds(uint display);

    [DllImport(CoreGraphics)]
    public static extern int CGDisplayIsBuiltin(uint display);

    [DllImport(CoreGraphics)]
    public static extern uint CGDisplayVendorNumber(uint display);

    [DllImport(CoreGraphics)]
    public static extern uint CGDisplayModelNumber(uint display);

    [DllImport(CoreGraphics)]
    public static extern uint CGDisplaySerialNumber(uint display);

    [DllImport(CoreGraphics)]
    public static extern uint CGDisplayUnitNumber(uint display);

    /// <summary>
    /// I1 reads the native one-byte bool; the default bool marshalling would read four bytes.
    /// </summary>
    [DllImport(CoreGraphics)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool CGRequestScreenCaptureAccess();

    [DllImport(CoreGraphics)]
    public static extern IntPtr CGWindowListCreateImage(CGRect screenBounds, uint listOption, uint windowId, uint imageOption);

    [DllImport(ImageIO)]
    public static extern IntPtr CGImageDestinationCreateWithData(IntPtr data, IntPtr type, nuint count, IntPtr options);

    [DllImport(ImageIO)]
    public static extern void CGImageDestinationAddImage(IntPtr destination, MacImageHandle image, IntPtr properties);

    [DllImport(ImageIO)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool CGImageDestinationFinalize(IntPtr destination);

    [DllImport(CoreFoundation)]
    public static extern IntPtr CFDataCreateMutable(IntPtr allocator, nint capacity);

    [DllImport(CoreFoundation)]
    public static extern nint CFDataGetLength(IntPtr data);

    [DllImport(CoreFoundation)]
    public static extern IntPtr CFDataGetBytePtr(IntPtr data);

    /// <summary>
    /// On macOS the default string marshalling passes UTF-8 bytes, which matches the
    /// StringEncodingUtf8 argument.
    /// </summary>
    [DllImport(CoreFoundation)]
    public static extern IntPtr CFStringCreateWithCString(IntPtr allocator, string value, uint encoding);

    /// <summary>
    /// Frees any CoreFoundation or CoreGraphics object this code created (CFRelease).
    /// </summary>
    [DllImport(CoreFoundation, EntryPoint = "CFRelease")]
    public static extern void Release(IntPtr handle);
}
