// A plain stand-in for LiveKit's .NET SDK, which no registry serves here.
// The room never talks to a media server: connecting records the state and creates the local
// participant, there are no remote participants, and disconnecting raises Disconnected.

using LiveKit.Proto;

namespace LiveKit.Rtc;

public sealed class RoomOptions
{
    public bool AutoSubscribe { get; set; } = true;
}

public sealed class Room : IDisposable
{
    private readonly object _gate = new();
    private readonly Dictionary<string, RemoteParticipant> _remoteParticipants = new();
    private bool _disposed;

    // Without a server no remote track, participant or transport change ever happens, so these
    // events exist for subscribers but are never raised.
#pragma warning disable CS0067
    public event EventHandler<TrackSubscribedEventArgs>? TrackSubscribed;
    public event EventHandler<TrackSubscribedEventArgs>? TrackUnsubscribed;
    public event EventHandler<TrackPublishedEventArgs>? TrackPublished;
    public event EventHandler<TrackPublishedEventArgs>? TrackUnpublished;
    public event EventHandler<RemoteParticipant>? ParticipantDisconnected;
    public event EventHandler? Reconnecting;
    public event EventHandler? Reconnected;
#pragma warning restore CS0067

    /// <summary>Raised once per disconnect, with a short reason text.</summary>
    public event EventHandler<string>? Disconnected;

    public bool IsConnected { get; private set; }

    public LocalParticipant? LocalParticipant { get; private set; }

    /// <summary>Always empty: no server means nobody else is in the room.</summary>
    public IReadOnlyDictionary<string, RemoteParticipant> RemoteParticipants => _remoteParticipants;

    public Task ConnectAsync(string url, string token, RoomOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(url);
        ArgumentNullException.ThrowIfNull(token);
        ArgumentNullException.ThrowIfNull(options);
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            LocalParticipant = new LocalParticipant();
            IsConnected = true;
        }
        return Task.CompletedTask;
    }

    public Task DisconnectAsync()
    {
        Disconnect("client initiated");
        return Task.CompletedTask;
    }

    /// <summary>Returns empty publisher and subscriber lists; there is no transport to measure.</summary>
    public Task<RoomRtcStats> GetRtcStatsAsync() => Task.FromResult(new RoomRtcStats([], []));

    public void Dispose()
    {
        Disconnect("room disposed");
        lock (_gate) _disposed = true;
    }

    private void Disconnect(string reason)
    {
        lock (_gate)
        {
            if (!IsConnected) return;
            IsConnected = false;
            LocalParticipant = null;
        }
        Disconnected?.Invoke(this, reason);
    }
}

public sealed class RoomRtcStats(IReadOnlyList<RtcStats> publisherStats, IReadOnlyList<RtcStats> subscriberStats)
{
    public IReadOnlyList<RtcStats> PublisherStats { get; } = publisherStats;
    public IReadOnlyList<RtcStats> SubscriberStats { get; } = subscriberStats;
}

/// <summary>Used for both subscription and unsubscription.</summary>
public sealed class TrackSubscribedEventArgs : EventArgs
{
    internal TrackSubscribedEventArgs(Track track, RemoteTrackPublication publication, RemoteParticipant participant)
    {
        Track = track;
        Publication = publication;
        Participant = participant;
    }

    public Track Track { get; }
    public RemoteTrackPublication Publication { get; }
    public RemoteParticipant Participant { get; }
}

/// <summary>Used for both publication and unpublication.</summary>
public sealed class TrackPublishedEventArgs : EventArgs
{
    internal TrackPublishedEventArgs(RemoteTrackPublication publication, RemoteParticipant participant)
    {
        Publication = publication;
        Participant = participant;
    }

    public RemoteTrackPublication Publication { get; }
    public RemoteParticipant Participant { get; }
}
