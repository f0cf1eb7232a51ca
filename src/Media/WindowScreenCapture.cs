using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace SyroTro.Native.Media;

/// <summary>
/// One application window the user may share. The ComboBox shows ToString, which is the title.
/// </summary>
internal sealed record ShareableWindow(nint Handle, string Title)
{
    public override string ToString() => Title;
}

/// <summary>
/// Captures one window through Windows.Graphics.Capture, which keeps working while the window is
/// covered by others, unlike a copy of the screen.
/// </summary>
internal sealed class WindowScreenCapture : IDisposable
{
    private const int ExtendedStyle = -20;
    private const long ToolWindow = 0x00000080;
    private const uint Owner = 4;
    private const int Cloaked = 14;

    /// <summary>
    /// The IID of IGraphicsCaptureItem, which CreateForWindow is asked for.
    /// </summary>
    private static readonly Guid CaptureItemIid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");

    /// <summary>
    /// The IID of ID3D11Texture2D, which a captured surface is asked for.
    /// </summary>
    private static readonly Guid TextureIid = new("6F15AAF2-D208-4E89-9AB4-489535D34F9C");

    private delegate bool EnumWindowsProc(nint window, nint parameter);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);

    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")] private static extern nint GetWindow(nint window, uint command);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern nint GetWindowLongPtr(nint window, int index);
    [DllImport("user32.dll")] private static extern int GetWindowTextLengthW(nint window);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextW(nint window, char[] text, int length);

    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint window, int attribute, out int value, int size);

    [DllImport("d3d11.dll", ExactSpelling = true)]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

    [ComImport]
    [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop
    {
        nint CreateForWindow(nint window, in Guid iid);
        nint CreateForMonitor(nint monitor, in Guid iid);
    }

    [ComImport]
    [Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDirect3DDxgiInterfaceAccess
    {
        nint GetInterface(in Guid iid);
    }

    private readonly GraphicsCaptureItem _item;
    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly IDirect3DDevice _captureDevice;
    private readonly Direct3D11CaptureFramePool _framePool;
    private readonly GraphicsCaptureSession _session;
    private SizeInt32 _poolSize;
    private ID3D11Texture2D? _staging;
    private volatile bool _closed;

    /// <summary>
    /// False on Windows before 10 1903 and wherever the check itself fails, which hides window
    /// sharing instead of offering a share that can't start.
    /// </summary>
    public static bool IsSupported { get; } = CheckSupported();

    /// <summary>
    /// The capture starts here; frames queue in a free-threaded pool, so the capture thread can
    /// read them without a dispatcher.
    /// </summary>
    public WindowScreenCapture(GraphicsCaptureItem item)
    {
        _item = item;
        try
        {
            D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport, null, out var device).CheckError();
            _device = device!;
            _context = _device.ImmediateContext;
            using (var dxgiDevice = _device.QueryInterface<IDXGIDevice>())
            {
                Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice.NativePointer, out var inspectable));
                // FromAbi takes its own reference, so the one CreateDirect3D11DeviceFromDXGIDevice
                // returned is released.
                try { _captureDevice = MarshalInterface<IDirect3DDevice>.FromAbi(inspectable); }
                finally { Marshal.Release(inspectable); }
            }
            _poolSize = item.Size;
            // Two buffers let Windows fill one while the other is read.
            _framePool = Direct3D11CaptureFramePool.CreateFreeThreaded(_captureDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, _poolSize);
            _session = _framePool.CreateCaptureSession(item);
            item.Closed += ItemClosed;
            _session.StartCapture();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Set once the window is closed; no frame comes after that.
    /// </summary>
    public bool Closed => _closed;

    public static IReadOnlyList<ShareableWindow> ListWindows()
    {
        var windows = new List<ShareableWindow>();
        var ownProcess = (uint)Environment.ProcessId;
        EnumWindows((window, _) =>
        {
            // Only windows a user would call an application window are listed: visible, titled,
            // not tool palettes, not dialogs owned by another window, not hidden by DWM (such as
            // suspended store apps or windows on another virtual desktop), and not SyroTro's own.
            if (!IsWindowVisible(window) || GetWindow(window, Owner) != 0) return true;
            if ((GetWindowLongPtr(window, ExtendedStyle) & ToolWindow) != 0) return true;
            if (DwmGetWindowAttribute(window, Cloaked, out var cloaked, sizeof(int)) == 0 && cloaked != 0) return true;
            GetWindowThreadProcessId(window, out var processId);
            if (processId == ownProcess) return true;
            var length = GetWindowTextLengthW(window);
            if (length == 0) return true;
            var text = new char[length + 1];
            var title = new string(text, 0, GetWindowTextW(window, text, text.Length)).Trim();
            if (title.Length > 0) windows.Add(new ShareableWindow(window, title));
            return true;
        }, 0);
        return windows;
    }

    /// <summary>
    /// Throws when the window has gone or can't be captured; the dialog shows that as an
    /// unavailable preview.
    /// </summary>
    public static GraphicsCaptureItem SelectWindow(ShareableWindow window)
    {
        var interop = GraphicsCaptureItem.As<IGraphicsCaptureItemInterop>();
        var pointer = interop.CreateForWindow(window.Handle, CaptureItemIid);
        // FromAbi takes its own reference, so the one CreateForWindow returned is released.
        try { return GraphicsCaptureItem.FromAbi(pointer); }
        finally { Marshal.Release(pointer); }
    }

    /// <summary>
    /// Draws the newest queued frame into the caller's width×height bitmap, which graphics draws
    /// into and pixels holds, and says whether there was one. Older queued frames are skipped,
    /// because only the latest picture matters to viewers.
    /// </summary>
    public bool TryReadFrame(int width, int height, byte[] pixels, Graphics graphics)
    {
        Direct3D11CaptureFrame? frame = null;
        for (var next = _framePool.TryGetNextFrame(); next is not null; next = _framePool.TryGetNextFrame())
        {
            frame?.Dispose();
            frame = next;
        }
        if (frame is null) return false;
        using (frame)
        {
            var content = frame.ContentSize;
            var access = frame.Surface.As<IDirect3DDxgiInterfaceAccess>();
            using var texture = new ID3D11Texture2D(access.GetInterface(TextureIid));
            var description = texture.Description;
            // A resized window keeps arriving in the old buffer size until the pool is rebuilt;
            // the frames after this one come in the new size.
            if (content.Width != _poolSize.Width || content.Height != _poolSize.Height)
            {
                _poolSize = content;
                _framePool.Recreate(_captureDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, _poolSize);
            }
            if (_staging is null || _staging.Description.Width != description.Width || _staging.Description.Height != description.Height)
            {
                _staging?.Dispose();
                _staging = _device.CreateTexture2D(new Texture2DDescription
                {
                    Width = description.Width,
                    Height = description.Height,
                    Format = Format.B8G8R8A8_UNorm,
                    ArraySize = 1,
                    MipLevels = 1,
                    SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Staging,
                    CPUAccessFlags = CpuAccessFlags.Read
                });
            }
            _context.CopyResource(_staging, texture);
            // Only the window's content is read; while it shrinks, the rest of the buffer is stale.
            var sourceWidth = Math.Min(content.Width, (int)description.Width);
            var sourceHeight = Math.Min(content.Height, (int)description.Height);
            var mapped = _context.Map(_staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
            try
            {
                // The window keeps its proportions inside the frame; a window resized during the
                // share, or a preview box of another shape, gets black bars.
                var scale = Math.Min((double)width / sourceWidth, (double)height / sourceHeight);
                var drawWidth = Math.Max(1, (int)Math.Round(sourceWidth * scale));
                var drawHeight = Math.Max(1, (int)Math.Round(sourceHeight * scale));
                if (drawWidth != width || drawHeight != height) graphics.Clear(Color.Black);
                using var source = new Bitmap(sourceWidth, sourceHeight, (int)mapped.RowPitch, PixelFormat.Format32bppRgb, mapped.DataPointer);
                graphics.DrawImage(source, new Rectangle((width - drawWidth) / 2, (height - drawHeight) / 2, drawWidth, drawHeight),
                    0, 0, sourceWidth, sourceHeight, GraphicsUnit.Pixel);
            }
            finally
            {
                _context.Unmap(_staging, 0);
            }
        }
        return true;
    }

    public void Dispose()
    {
        // This runs on partly built state from the constructor, so every member is checked first.
        _item.Closed -= ItemClosed;
        _session?.Dispose();
        _framePool?.Dispose();
        _staging?.Dispose();
        _captureDevice?.Dispose();
        _context?.Dispose();
        _device?.Dispose();
    }

    private void ItemClosed(GraphicsCaptureItem sender, object args) => _closed = true;

    private static bool CheckSupported()
    {
        try { return GraphicsCaptureSession.IsSupported(); }
        catch (Exception) { return false; }
    }
}
