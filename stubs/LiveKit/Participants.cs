// A plain stand-in for LiveKit's .NET SDK, which no registry serves here.
// Participants and track publications. Publishing only assigns a sid and records the
// publication; nothing is sent anywhere.

using System.Collections.Concurrent;
using LiveKit.Proto;

namespace LiveKit.Rtc;

public abstract class Participant
{
    private protected Participant(string identity, string name)
    {
        Identity = identity;
        Name = name;
    }

    public string Identity { get; }
    public string Name { get; }
}

public sealed class LocalParticipant : Participant
{
    private readonly ConcurrentDictionary<string, LocalTrackPublication> _publications = new();

    // Without a server there is no token check, so the local identity stays empty.
    internal LocalParticipant() : base("", "") { }

    /// <summary>Gives the track a new sid ("TR_" and 12 hex digits) and records its publication.</summary>
    public Task<LocalTrackPublication> PublishTrackAsync(LocalTrack track, TrackPublishOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(track);
        ArgumentNullException.ThrowIfNull(options);
        cancellationToken.ThrowIfCancellationRequested();
        track.ThrowIfDisposed();
        var sid = "TR_" + Guid.NewGuid().ToString("N")[..12];
        var publication = new LocalTrackPublication(sid, track, options.Source);
        track.Sid = sid;
        _publications[sid] = publication;
        return Task.FromResult(publication);
    }

    /// <summary>Removes the publication with this sid; the track is left unpublished.</summary>
    public Task UnpublishTrackAsync(string sid)
    {
        if (_publications.TryRemove(sid, out var publication)) publication.LocalTrack.Sid = "";
        return Task.CompletedTask;
    }
}

public sealed class RemoteParticipant : Participant
{
    private readonly Dictionary<string, RemoteTrackPublication> _publications = new();

    internal RemoteParticipant(string identity, string name) : base(identity, name) { }

    public IReadOnlyDictionary<string, RemoteTrackPublication> TrackPublications => _publications;
}

public abstract class TrackPublication
{
    private protected TrackPublication(string sid, string name, TrackKind kind, TrackSource source)
    {
        Sid = sid;
        Name = name;
        Kind = kind;
        Source = source;
    }

    public string Sid { get; }
    public string Name { get; }
    public TrackKind Kind { get; }
    public TrackSource Source { get; }
    public abstract Track? Track { get; }
}

public sealed class LocalTrackPublication : TrackPublication
{
    internal LocalTrackPublication(string sid, LocalTrack track, TrackSource source)
        : base(sid, track.Name, track.Kind, source) => LocalTrack = track;

    internal LocalTrack LocalTrack { get; }
    public override Track? Track => LocalTrack;
}

public sealed class RemoteTrackPublication : TrackPublication
{
    internal RemoteTrackPublication(string sid, string name, TrackKind kind, TrackSource source)
        : base(sid, name, kind, source) { }

    /// <summary>Set by subscribing; stays null here because no server delivers a track.</summary>
    public override Track? Track => null;

    /// <summary>Accepted and ignored: no track arrives without a server.</summary>
    public void SetSubscribed(bool subscribed) { }
}
