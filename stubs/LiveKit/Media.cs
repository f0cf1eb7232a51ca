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
        if ((long)samplesPerChannel * numChannels > data.Length)
            throw new ArgumentException("The data holds fewer samples than the frame describes.", nameof(data));
        _data = data;
        SampleRate = sampleRate;
        NumChannels = numChannels;
        SamplesPerChannel = samplesPerChannel;
    }

    internal int SampleRate { get; }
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
        // Bgra is the only buffer type: four bytes per pixel.
        if ((long)width * height * 4 > data.Length)
            throw new ArgumentException("The data is smaller than a BGRA frame of this size.", nameof(data));
        Width = width;
        Height = height;
        Type = type;
        DataBytes = data;
    }

    public int Width { get; }
    public int Height { get; }
    internal VideoBufferType Type { get; }
    public byte[] DataBytes { get; }
}

public sealed class AudioSource : IDisposable
{
    private bool _disposed;

    public AudioSource(int sampleRate, int numChannels, int queueSizeMs)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(numChannels);
        ArgumentOutOfRangeException.ThrowIfNegative(queueSizeMs);
        SampleRate = sampleRate;
        NumChannels = numChannels;
    }

    internal int SampleRate { get; }
    internal int NumChannels { get; }

    /// <summary>Checks the frame matches the source's format, then drops it.</summary>
    public void CaptureFrame(AudioFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (frame.SampleRate != SampleRate || frame.NumChannels != NumChannels)
            throw new ArgumentException(
                $"Frame is {frame.SampleRate} Hz × {frame.NumChannels}, source is {SampleRate} Hz × {NumChannels}.",
                nameof(frame));
    }

    public void Dispose() => _disposed = true;
}

public sealed class VideoSource : IDisposable
{
    private bool _disposed;

    public VideoSource(int width, int height, bool isScreencast)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
    }

    /// <summary>Accepts the frame and drops it.</summary>
    public void CaptureFrame(VideoFrame frame, long timestampUs)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    public void Dispose() => _disposed = true;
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
