using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SyroTro.Native.Media;

/// <summary>
/// Waits for Stopwatch ticks more precisely than the 15.6 ms system timer allows, so a 60 FPS
/// capture loop gets a frame every 16.7 ms instead of every 15.6 or 31.2 ms.
/// </summary>
internal sealed class ScreenFrameClock : IDisposable
{
    private const uint HighResolutionTimer = 0x00000002;
    private const uint TimerAllAccess = 0x001F0003;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeWaitHandle CreateWaitableTimerExW(nint attributes, string? name, uint flags, uint access);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetWaitableTimer(SafeWaitHandle timer, ref long dueTime, int period,
        nint completionRoutine, nint argument, bool resume);

    /// <summary>
    /// The high-resolution timer wakes within about half a millisecond, so the last millisecond
    /// is spun to land on the tick.
    /// </summary>
    private static readonly long TimerSpinTicks = Stopwatch.Frequency / 1000;

    private readonly TimerHandle _timer;
    private readonly WaitHandle[] _handles;

    /// <summary>
    /// The token's handle is kept so a wait wakes as soon as the share is stopped. The
    /// high-resolution flag needs Windows 10 1803, older than the 19041 build the app targets.
    /// </summary>
    public ScreenFrameClock(CancellationToken cancellationToken)
    {
        _timer = new TimerHandle(CreateWaitableTimerExW(0, null, HighResolutionTimer, TimerAllAccess));
        _handles = [_timer, cancellationToken.WaitHandle];
    }

    /// <summary>
    /// Returns at or just after the given Stopwatch tick, at once if it has passed. Throws
    /// OperationCanceledException on cancellation, which ends the capture loop.
    /// </summary>
    public void WaitUntil(long stopwatchTicks, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var sleepTicks = stopwatchTicks - Stopwatch.GetTimestamp() - TimerSpinTicks;
        if (sleepTicks > 0)
        {
            var sleep = TimeSpan.FromTicks((long)(sleepTicks * ((double)TimeSpan.TicksPerSecond / Stopwatch.Frequency)));
            // A negative due time is relative, in 100 ns units, which are TimeSpan ticks.
            var dueTime = -sleep.Ticks;
            if (!SetWaitableTimer(_timer.SafeWaitHandle, ref dueTime, 0, 0, 0, false)) throw new Win32Exception();
            WaitHandle.WaitAny(_handles);
            cancellationToken.ThrowIfCancellationRequested();
        }
        // Sleep(1) is left out of the spin, because it could oversleep by a whole system tick.
        var spinner = new SpinWait();
        while (Stopwatch.GetTimestamp() < stopwatchTicks)
        {
            cancellationToken.ThrowIfCancellationRequested();
            spinner.SpinOnce(sleep1Threshold: -1);
        }
    }

    public void Dispose() => _timer.Dispose();

    /// <summary>
    /// Lets the native timer be waited on together with the cancellation handle.
    /// </summary>
    private sealed class TimerHandle : WaitHandle
    {
        public TimerHandle(SafeWaitHandle handle) => SafeWaitHandle = handle;
    }
}
