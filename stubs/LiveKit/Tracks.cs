// A plain stand-in for LiveKit's .NET SDK, which no registry serves here.
// Local tracks take a source but send nothing, so muting has no effect; remote tracks carry only
// a sid, and their stats are always empty because nothing is received.

using LiveKit.Proto;

namespace LiveKit.Rtc;

public abstract class Track
{
    private protected Track(string sid, string name, TrackKind kind)
    {
        Sid = sid;
        Name = name;
        Kind = kind;
    }

    /// <summary>Empty for a local track until it is published.</summary>
    public string Sid { get; internal set; }
    public string Name { get; }
    internal TrackKind Kind { get; }
}

public abstract class LocalTrack : Track, IDisposable
{
    private bool _disposed;

    private protected LocalTrack(string name, TrackKind kind) : base("", name, kind) { }

    /// <summary>Nothing is sent, so there is nothing to silence.</summary>
    public void Mute() { }

    public void Unmute() { }

    public void Dispose() => _disposed = true;

    internal void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
}

public sealed class LocalAudioTrack : LocalTrack
{
    private LocalAudioTrack(string name) : base(name, TrackKind.KindAudio) { }

    public static LocalAudioTrack Create(string name, AudioSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        return new LocalAudioTrack(name);
    }
}

public sealed class LocalVideoTrack : LocalTrack
{
    private LocalVideoTrack(string name) : base(name, TrackKind.KindVideo) { }

    public static LocalVideoTrack Create(string name, VideoSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        return new LocalVideoTrack(name);
    }
}

public sealed class RemoteAudioTrack : Track
{
    internal RemoteAudioTrack(string sid, string name) : base(sid, name, TrackKind.KindAudio) { }
}

public sealed class RemoteVideoTrack : Track
{
    internal RemoteVideoTrack(string sid, string name) : base(sid, name, TrackKind.KindVideo) { }

    /// <summary>Always empty: nothing is received, so there is nothing to count.</summary>
    public Task<IReadOnlyList<RtcStats>> GetStatsAsync() => Task.FromResult<IReadOnlyList<RtcStats>>([]);
}
