// A plain stand-in for LiveKit's .NET SDK, which no registry serves here.
// Sources accept frames and drop them (there is no encoder or server); streams deliver no
// frames and end when their cancellation token is cancelled or the stream is disposed.

using System.Runtime.InteropServices;
using LiveKit.Proto;

namespace LiveKit.Rtc;

/// <summary>Interleaved 16-bit PCM.</summary>
public sealed class AudioFrame
{
    private readonly short[] _data;

    public AudioFrame(short[] data, int sampleRate, int numChannels, int samplesPerChannel)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(numChannels);
        ArgumentOutOfRangeException.ThrowIfNegative(samplesPerChannel);
        _data = data;
        NumChannels = numChannels;
        SamplesPerChannel = samplesPerChannel;
    }

    internal int NumChannels { get; }
    internal int SamplesPerChannel { get; }

    /// <summary>A copy of the frame's samples as little-endian bytes.</summary>
    public byte[] DataBytes => MemoryMarshal.AsBytes(_data.AsSpan(0, SamplesPerChannel * NumChannels)).ToArray();
}

public sealed class VideoFrame
{
    public VideoFrame(int width, int height, VideoBufferType type, byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        Width = width;
        Height = height;
        DataBytes = data;
    }

    public int Width { get; }
    public int Height { get; }
    public byte[] DataBytes { get; }
}

public sealed class AudioSource : IDisposable
{
    public AudioSource(int sampleRate, int numChannels, int queueSizeMs)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(numChannels);
        ArgumentOutOfRangeException.ThrowIfNegative(queueSizeMs);
    }

    /// <summary>Accepts the frame and drops it.</summary>
    public void CaptureFrame(AudioFrame frame) => ArgumentNullException.ThrowIfNull(frame);

    /// <summary>Holds nothing, since frames are dropped.</summary>
    public void Dispose() { }
}

public sealed class VideoSource : IDisposable
{
    public VideoSource(int width, int height, bool isScreencast)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
    }

    /// <summary>Accepts the frame and drops it.</summary>
    public void CaptureFrame(VideoFrame frame, long timestampUs) => ArgumentNullException.ThrowIfNull(frame);

    /// <summary>Holds nothing, since frames are dropped.</summary>
    public void Dispose() { }
}

public sealed class AudioFrameEvent
{
    internal AudioFrameEvent(AudioFrame frame) => Frame = frame;

    public AudioFrame Frame { get; }
}

public sealed class VideoFrameEvent
{
    internal VideoFrameEvent(VideoFrame frame) => Frame = frame;

    public VideoFrame Frame { get; }
}

/// <summary>Frames received on a remote audio track: none here. Enumeration waits, then ends when
/// its token is cancelled or the stream is disposed.</summary>
public sealed class AudioStream : IAsyncEnumerable<AudioFrameEvent>, IDisposable
{
    private readonly CancellationTokenSource _closed = new();

    private AudioStream() { }

    /// <summary>The format and the optional arguments are accepted and ignored, since no audio
    /// is ever decoded.</summary>
    public static AudioStream FromTrack(Track track, int sampleRate, int numChannels,
        int? capacity, int frameSizeMs, object? filter, object? filterOptions)
    {
        ArgumentNullException.ThrowIfNull(track);
        return new AudioStream();
    }

    public async IAsyncEnumerator<AudioFrameEvent> GetAsyncEnumerator(CancellationToken cancellationToken = default)
    {
        await StreamEnd.WaitAsync(_closed.Token, cancellationToken);
        yield break;
    }

    public void Dispose() => _closed.Cancel();
}

/// <summary>Frames received on a remote video track: none here. Enumeration waits, then ends when
/// its token is cancelled or the stream is disposed.</summary>
public sealed class VideoStream : IAsyncEnumerable<VideoFrameEvent>, IDisposable
{
    private readonly CancellationTokenSource _closed = new();

    private VideoStream() { }

    public static VideoStream FromTrack(Track track, VideoBufferType format, int capacity)
    {
        ArgumentNullException.ThrowIfNull(track);
        return new VideoStream();
    }

    public async IAsyncEnumerator<VideoFrameEvent> GetAsyncEnumerator(CancellationToken cancellationToken = default)
    {
        await StreamEnd.WaitAsync(_closed.Token, cancellationToken);
        yield break;
    }

    public void Dispose() => _closed.Cancel();
}

internal static class StreamEnd
{
    /// <summary>Completes, without throwing, once either token is cancelled.</summary>
    public static async Task WaitAsync(CancellationToken closed, CancellationToken cancellation)
    {
        using var either = CancellationTokenSource.CreateLinkedTokenSource(closed, cancellation);
        try { await Task.Delay(Timeout.Infinite, either.Token); }
        catch (OperationCanceledException) { }
    }
}
