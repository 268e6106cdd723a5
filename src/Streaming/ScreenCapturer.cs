using System.Runtime.InteropServices;
using IxriTro.Displays;

namespace IxriTro.Streaming;

/// <summary>One captured screen image: top-down 32-bit BGRA rows, Width * 4 bytes each.</summary>
public sealed class CapturedFrame
{
    public int Width { get; init; }
    public int Height { get; init; }
    public byte[] Bgra { get; init; } = Array.Empty<byte>();
}

/// <summary>
/// Copies one display's pixels with GDI, the way that works on every Windows and every GPU.
/// Called by ScreenStreamHub's capture thread once per frame.
/// </summary>
public static class ScreenCapturer
{
    private const uint SrcCopy = 0x00CC0020;
    /// <summary>Includes layered (semi-transparent) windows, such as tooltips and menus, in the copy.</summary>
    private const uint CaptureBlt = 0x40000000;
    private const int Halftone = 4;
    private const uint BiRgb = 0, DibRgbColors = 0;

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int Size, Width, Height;
        public short Planes, BitCount;
        public uint Compression, SizeImage;
        public int XPelsPerMeter, YPelsPerMeter;
        public uint ClrUsed, ClrImportant;
    }

    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr window);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr window, IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateDIBSection(IntPtr dc, ref BitmapInfoHeader info, uint usage, out IntPtr bits, IntPtr section, uint offset);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr dest, int x, int y, int width, int height, IntPtr source, int sourceX, int sourceY, uint rop);
    [DllImport("gdi32.dll")] private static extern bool StretchBlt(IntPtr dest, int x, int y, int width, int height, IntPtr source, int sourceX, int sourceY, int sourceWidth, int sourceHeight, uint rop);
    [DllImport("gdi32.dll")] private static extern int SetStretchBltMode(IntPtr dc, int mode);
    [DllImport("gdi32.dll")] private static extern bool SetBrushOrgEx(IntPtr dc, int x, int y, IntPtr previous);
    [DllImport("gdi32.dll")] private static extern bool GdiFlush();

    /// <summary>
    /// The display's pixels as top-down BGRA, scaled down to <paramref name="maxWidth"/> when it is
    /// wider (keeping the aspect), with an even width and height because the yuv420p encoder needs
    /// them. Null for a null display, and when Windows refuses the copy, as it does while the
    /// secure desktop (a UAC prompt, the lock screen) is up; the caller then skips the frame.
    /// </summary>
    public static CapturedFrame? CaptureFrame(DisplayInfo? display, int maxWidth)
    {
        if (display == null || display.Width <= 0 || display.Height <= 0) return null;
        var scaled = display.Width > maxWidth;
        // For example, 5120x1440 at 4096 gives 4096x1152. Without scaling, an odd edge is cut off
        // by one pixel rather than the whole picture being stretched by one.
        var width = (scaled ? maxWidth : display.Width) & ~1;
        var height = (scaled ? (int)((long)display.Height * maxWidth / display.Width) : display.Height) & ~1;
        if (width < 2 || height < 2) return null;

        var screen = GetDC(IntPtr.Zero);
        if (screen == IntPtr.Zero) return null;
        IntPtr memory = IntPtr.Zero, bitmap = IntPtr.Zero, previous = IntPtr.Zero;
        try
        {
            memory = CreateCompatibleDC(screen);
            // A negative height makes the section top-down, so its rows are in the order the encoder reads.
            var header = new BitmapInfoHeader
            {
                Size = Marshal.SizeOf<BitmapInfoHeader>(), Width = width, Height = -height,
                Planes = 1, BitCount = 32, Compression = BiRgb,
            };
            bitmap = CreateDIBSection(screen, ref header, DibRgbColors, out var bits, IntPtr.Zero, 0);
            if (memory == IntPtr.Zero || bitmap == IntPtr.Zero || bits == IntPtr.Zero) return null;
            previous = SelectObject(memory, bitmap);

            bool copied;
            if (scaled)
            {
                // HALFTONE averages the pixels it drops, so scaled-down text stays readable; it
                // needs the brush origin set after the mode.
                SetStretchBltMode(memory, Halftone);
                SetBrushOrgEx(memory, 0, 0, IntPtr.Zero);
                copied = StretchBlt(memory, 0, 0, width, height, screen, display.Left, display.Top,
                    display.Width, display.Height, SrcCopy | CaptureBlt);
            }
            else
            {
                copied = BitBlt(memory, 0, 0, width, height, screen, display.Left, display.Top, SrcCopy | CaptureBlt);
            }
            if (!copied) return null;

            // GDI may batch the copy; it must be done before the section's memory is read.
            GdiFlush();
            var bgra = new byte[width * height * 4];
            Marshal.Copy(bits, bgra, 0, bgra.Length);
            return new CapturedFrame { Width = width, Height = height, Bgra = bgra };
        }
        finally
        {
            if (previous != IntPtr.Zero) SelectObject(memory, previous);
            if (bitmap != IntPtr.Zero) DeleteObject(bitmap);
            if (memory != IntPtr.Zero) DeleteDC(memory);
            ReleaseDC(IntPtr.Zero, screen);
        }
    }
}
