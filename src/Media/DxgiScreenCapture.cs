/*
 * Captures one monitor's desktop image into a caller-owned BGRA byte array through DXGI desktop
 * duplication, then draws the mouse cursor over it. The constructor finds the output matching the
 * given bounds and creates a device, duplication and CPU-readable staging texture on it. It also
 * pins the destination array behind a GDI+ bitmap. Each Capture copies the newest frame into the
 * array, so both calls need the same bounds and array. Dispose releases everything and also runs
 * when construction fails.
 */
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;

namespace SyroTro.Native.Media;

internal sealed class DxgiScreenCapture : IDisposable {
    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private ID3D11Texture2D? _staging;
    private IDXGIOutputDuplication? _duplication;
    /// <summary>
    /// Stays unallocated until the pin succeeds, so Dispose checks IsAllocated after a construction
    /// that failed early.
    /// </summary>
    private GCHandle _pinnedDestination;
    private Bitmap? _cursorBitmap;
    private Graphics? _cursorGraphics;

    public DxgiScreenCapture(Rectangle bounds, byte[] destination) {
        try {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            for (uint adapterIndex = 0; factory.EnumAdapters1(adapterIndex, out var adapter).Success; adapterIndex++) {
                using (adapter) {
                    for (uint outputIndex = 0; adapter.EnumOutputs(outputIndex, out var output).Success; outputIndex++) {
                        using (output) {
                            var description = output.Description;
                            var rect = description.DesktopCoordinates;
                            // Only an attached, unrotated output whose desktop rectangle equals
                            // bounds exactly is used, since the staging texture and row copies
                            // assume that width and height.
                            if (!description.AttachedToDesktop || description.Rotation != ModeRotation.Identity || rect.Left != bounds.Left ||
                                rect.Top != bounds.Top || rect.Right != bounds.Right || rect.Bottom != bounds.Bottom) {
                                continue;
                            }

                            D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport, null, out _device).CheckError();
                            _context = _device.ImmediateContext;
                            using var output1 = output.QueryInterface<IDXGIOutput1>();
                            _duplication = output1.DuplicateOutput(_device);
                            // Staging usage with CPU read access is what lets Map expose the
                            // copied frame to the CPU.
                            _staging = _device.CreateTexture2D(new Texture2DDescription {
                                Width = (uint)bounds.Width,
                                Height = (uint)bounds.Height,
                                Format = Format.B8G8R8A8_UNorm,
                                ArraySize = 1,
                                MipLevels = 1,
                                SampleDescription = new SampleDescription(1, 0),
                                Usage = ResourceUsage.Staging,
                                CPUAccessFlags = CpuAccessFlags.Read
                            });
                            // Pinned so the Bitmap can keep a raw pointer into the array; stride
                            // width*4 at 32bpp matches the BGRA layout, so cursor drawing writes
                            // straight into the captured pixels.
                            _pinnedDestination = GCHandle.Alloc(destination, GCHandleType.Pinned);
                            _cursorBitmap = new Bitmap(bounds.Width, bounds.Height, bounds.Width * 4,
                                PixelFormat.Format32bppRgb, _pinnedDestination.AddrOfPinnedObject());
                            _cursorGraphics = Graphics.FromImage(_cursorBitmap);
                            return;
                        }
                    }
                }
            }
            throw new NotSupportedException("DXGI output unavailable.");
        }
        catch {
            Dispose();
            throw;
        }
    }

    public bool Capture(Rectangle bounds, byte[] destination) {
        // Waits at most 4 ms; on timeout there is no new frame, and false is returned with the
        // destination unchanged.
        var acquireResult = _duplication!.AcquireNextFrame(4, out var frameInfo, out var resource);
        if (acquireResult == Vortice.DXGI.ResultCode.WaitTimeout) return false;
        acquireResult.CheckError();

        try {
            using var frameResource = resource;
            using var texture = frameResource.QueryInterface<ID3D11Texture2D>();
            _context!.CopyResource(_staging!, texture);
            var mapped = _context.Map(_staging!, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
            try {
                int destinationRow = bounds.Width * 4;
                // Without row padding the mapped data is one block, copied in a single call. For a
                // width of 1366 a row is 5464 bytes; if RowPitch were 5504, the loop copies 5464
                // bytes per row from offset y*5504.
                if (mapped.RowPitch == (ulong)destinationRow) {
                    Marshal.Copy(mapped.DataPointer, destination, 0, destination.Length);
                }
                else {
                    for (int y = 0; y < bounds.Height; y++) {
                        Marshal.Copy(mapped.DataPointer + checked((int)((ulong)y * mapped.RowPitch)), destination, y * destinationRow, destinationRow);
                    }
                }
            }
            finally {
                // Unmapped before ReleaseFrame, and the frame is released on every path because
                // DXGI requires that before the next AcquireNextFrame.
                _context.Unmap(_staging!, 0);
            }
        }
        finally {
            _duplication.ReleaseFrame();
        }

        // The cursor is drawn after the copy so it stays on top of the frame. A frame without a
        // mouse update carries no pointer state, so only a reported hidden pointer is left out.
        if (frameInfo.LastMouseUpdateTime == 0 || frameInfo.PointerPosition.Visible) ScreenCursor.Draw(_cursorGraphics!, bounds);
        return true;
    }

    public void Dispose() {
        // Graphics and bitmap are disposed first so nothing still points into the array once it is
        // unpinned.
        _cursorGraphics?.Dispose();
        _cursorBitmap?.Dispose();
        if (_pinnedDestination.IsAllocated) _pinnedDestination.Free();
        _staging?.Dispose();
        _duplication?.Dispose();
        _context?.Dispose();
        _device?.Dispose();
    }
}
