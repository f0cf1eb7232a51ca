/*
 * Copies a screen region into a 32-bit bitmap held in memory, then into a caller's byte array. The
 * constructor takes the screen device context, creates a memory context and a top-down DIB section
 * of width by height, and selects the bitmap into it. Capture reuses these for every frame.
 * Dispose undoes each step that succeeded, which lets the constructor's catch call it on a
 * half-built object.
 */
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;

namespace SyroTro.Native.Media;

/// <summary>
/// Captures a monitor into a reusable BGRA DIB.
/// </summary>
internal sealed class DirectScreenCapture : IDisposable
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint GetDC(nint window);

    [DllImport("user32.dll")] private static extern int ReleaseDC(nint window, nint dc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern nint CreateCompatibleDC(nint dc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern nint CreateDIBSection(nint dc, ref BitmapHeader header, uint usage,
        out nint pixels, nint section, uint offset);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern nint SelectObject(nint dc, nint item);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool BitBlt(nint dest, int x, int y, int width, int height,
        nint src, int srcX, int srcY, uint operation);

    [DllImport("gdi32.dll")] private static extern bool GdiFlush();
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint item);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint dc);

    private readonly nint _screen, _target, _bitmap, _pixels, _previous;
    public DirectScreenCapture(int width, int height)
    {
        try
        {
            _screen = GetDC(0);
            if (_screen == 0) throw new Win32Exception();
            _target = CreateCompatibleDC(_screen);
            if (_target == 0) throw new Win32Exception();
            // Size 40 is this struct's byte size. The negative height makes row 0 the top of the
            // image, and 32 bits per pixel gives rows of width * 4 bytes with no padding.
            var header = new BitmapHeader { Size = 40, Width = width, Height = -height, Planes = 1, Bits = 32 };
            _bitmap = CreateDIBSection(_target, ref header, 0, out _pixels, 0, 0);
            if (_bitmap == 0 || _pixels == 0) throw new Win32Exception();
            _previous = SelectObject(_target, _bitmap);
            // The previous object is kept so Dispose can select it back before the bitmap is
            // deleted.
            if (_previous == 0 || _previous == new nint(-1)) throw new Win32Exception();
        }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// The bounds must fit the size given to the constructor, and destination must not exceed width
    /// * height * 4 bytes, for example 8,294,400 for 1920 by 1080.
    /// </summary>
    public void Capture(Rectangle bounds, byte[] destination)
    {
        if (!BitBlt(_target, 0, 0, bounds.Width, bounds.Height,
            _screen, bounds.X, bounds.Y, 0x00CC0020))
            throw new Win32Exception();
        ScreenCursor.Draw(_target, bounds);
        // Completes pending GDI drawing, including the cursor, before the pixel memory is read
        // directly.
        GdiFlush();
        Marshal.Copy(_pixels, destination, 0, destination.Length);
    }

    public void Dispose()
    {
        // Selecting the previous object back first means the bitmap is no longer selected into the
        // memory context when it is deleted on the next line.
        if (_previous != 0 && _previous != new nint(-1)) SelectObject(_target, _previous);
        if (_bitmap != 0) DeleteObject(_bitmap);
        if (_target != 0) DeleteDC(_target);
        if (_screen != 0) ReleaseDC(0, _screen);
    }

    private struct BitmapHeader
    {
        public int Size, Width, Height;
        public ushort Planes, Bits;
        public int Compression, ImageSize, XPixelsPerMeter, YPixelsPerMeter, ColorsUsed, ColorsImportant;
    }
}
