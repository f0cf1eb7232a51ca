using System.Runtime.InteropServices;
using NAudio;
using NAudio.Wave;

namespace SyroTro.Native.Media;

/// <summary>
/// Opens a microphone in the one format the call sends: 48 kHz, 16-bit, mono.
/// </summary>
internal static class MicrophoneInput
{
    /// <summary>
    /// Returns the capture already recording. If starting fails, the device is released before the
    /// error is rethrown.
    /// </summary>
    public static WaveInEvent Open(int device, EventHandler<WaveInEventArgs> dataAvailable,
        EventHandler<StoppedEventArgs> recordingStopped)
    {
        // 20 ms blocks keep the voice delay low; the engine sends each block as one frame.
        var capture = new WaveInEvent
        {
            DeviceNumber = device,
            WaveFormat = new WaveFormat(48_000, 16, 1),
            BufferMilliseconds = 20
        };
        capture.DataAvailable += dataAvailable;
        capture.RecordingStopped += recordingStopped;
        try
        {
            capture.StartRecording();
            return capture;
        }
        catch
        {
            capture.Dispose();
            throw;
        }
    }

    /// <summary>
    /// True for the failures an unplugged, busy or refused audio device raises: winmm errors,
    /// COM errors from the Windows audio stack, and NAudio's refusal of a device it can't use.
    /// </summary>
    public static bool IsDeviceError(Exception exception)
        => exception is MmException or COMException or InvalidOperationException;
}
