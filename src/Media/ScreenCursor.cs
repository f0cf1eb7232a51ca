using System.Drawing;
using System.Runtime.InteropServices;

namespace SyroTro.Native.Media;

/// <summary>
/// Draws the mouse cursor into a captured frame. GDI and DXGI copies of the screen leave it out,
/// so without this viewers could not see where the presenter points.
/// </summary>
internal static class ScreenCursor
{
    private const int CursorShowing = 0x00000001;
    private const uint DrawNormal = 0x0003;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetCursorInfo(ref CursorInfo info);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetIconInfo(nint icon, out IconInfo info);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DrawIconEx(nint dc, int x, int y, nint icon, int width, int height,
        uint step, nint brush, uint flags);

    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint item);

    /// <summary>
    /// bounds is the captured area in screen coordinates, whose top-left corner is the DC's
    /// origin. A hidden cursor, or none at all on the secure desktop, draws nothing.
    /// </summary>
    public static void Draw(nint dc, Rectangle bounds)
    {
        var info = new CursorInfo { Size = Marshal.SizeOf<CursorInfo>() };
        if (!GetCursorInfo(ref info) || (info.Flags & CursorShowing) == 0 || info.Cursor == 0) return;
        if (!GetIconInfo(info.Cursor, out var icon)) return;
        // GetIconInfo hands back copies of the cursor's bitmaps, which the caller must delete.
        if (icon.Mask != 0) DeleteObject(icon.Mask);
        if (icon.Color != 0) DeleteObject(icon.Color);
        // The reported position is the hotspot, such as the arrow's tip, so the image starts
        // that far up and to the left of it.
        DrawIconEx(dc, info.Position.X - icon.HotspotX - bounds.X, info.Position.Y - icon.HotspotY - bounds.Y,
            info.Cursor, 0, 0, 0, 0, DrawNormal);
    }

    /// <summary>
    /// The Graphics stays locked while its HDC is out, so the HDC is released even when drawing
    /// fails.
    /// </summary>
    public static void Draw(Graphics graphics, Rectangle bounds)
    {
        var dc = graphics.GetHdc();
        try { Draw(dc, bounds); }
        finally { graphics.ReleaseHdc(dc); }
    }

    private struct CursorInfo
    {
        public int Size, Flags;
        public nint Cursor;
        public NativePoint Position;
    }

    private struct NativePoint
    {
        public int X, Y;
    }

    private struct IconInfo
    {
        public bool IsIcon;
        public int HotspotX, HotspotY;
        public nint Mask, Color;
    }
}
