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

    /// <summary>
    /// Without that timer a wait can overshoot by a whole system tick, so the last 16 ms are spun.
    /// </summary>
    private static readonly long FallbackSpinTicks = Stopwatch.Frequency * 16 / 1000;

    private readonly TimerHandle? _timer;
    private readonly WaitHandle[] _handles;

    /// <summary>
    /// The token's handle is kept so a wait wakes as soon as the share is stopped. Windows before
    /// 10 1803 refuse the high-resolution flag; there, and where kernel32 is absent, the clock
    /// falls back to managed waits.
    /// </summary>
    public ScreenFrameClock(CancellationToken cancellationToken)
    {
        try
        {
            var handle = CreateWaitableTimerExW(0, null, HighResolutionTimer, TimerAllAccess);
            if (handle.IsInvalid) handle.Dispose();
            else _timer = new TimerHandle(handle);
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
        }
        _handles = _timer is null ? [cancellationToken.WaitHandle] : [_timer, cancellationToken.WaitHandle];
    }

    /// <summary>
    /// Returns at or just after the given Stopwatch tick, at once if it has passed. Throws
    /// OperationCanceledException on cancellation, which ends the capture loop.
    /// </summary>
    public void WaitUntil(long stopwatchTicks, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var sleepTicks = stopwatchTicks - Stopwatch.GetTimestamp() - (_timer is null ? FallbackSpinTicks : TimerSpinTicks);
        if (sleepTicks > 0)
        {
            var sleep = TimeSpan.FromTicks((long)(sleepTicks * ((double)TimeSpan.TicksPerSecond / Stopwatch.Frequency)));
            if (_timer is not null)
            {
                // A negative due time is relative, in 100 ns units, which are TimeSpan ticks.
                var dueTime = -sleep.Ticks;
                if (!SetWaitableTimer(_timer.SafeWaitHandle, ref dueTime, 0, 0, 0, false)) throw new Win32Exception();
                sleep = Timeout.InfiniteTimeSpan;
            }
            WaitHandle.WaitAny(_handles, sleep);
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

    public void Dispose() => _timer?.Dispose();

    /// <summary>
    /// Lets the native timer be waited on together with the cancellation handle.
    /// </summary>
    private sealed class TimerHandle : WaitHandle
    {
        public TimerHandle(SafeWaitHandle handle) => SafeWaitHandle = handle;
    }
}
