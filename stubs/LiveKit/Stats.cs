// A plain stand-in for LiveKit's .NET SDK, which no registry serves here.
// WebRTC statistics records. Without a media server nothing fills them, so stats calls return
// empty lists of these; the shapes exist so the readers in SyroTro compile and run.

namespace LiveKit.Proto;

/// <summary>One statistics entry; at most one of its parts is set.</summary>
public sealed class RtcStats
{
    public InboundRtpStats? InboundRtp { get; set; }
    public TransportEntry? Transport { get; set; }
    public CandidatePairEntry? CandidatePair { get; set; }
    public CandidateEntry? LocalCandidate { get; set; }
    public CandidateEntry? RemoteCandidate { get; set; }
}

/// <summary>The id every statistics entry carries.</summary>
public sealed class RtcStatsId
{
    public string Id { get; set; } = "";
}

public sealed class InboundRtpStats
{
    public RtpStreamStats? Stream { get; set; }
    public ReceivedRtpStreamStats? Received { get; set; }
}

public sealed class RtpStreamStats
{
    /// <summary>"audio" or "video".</summary>
    public string Kind { get; set; } = "";
}

/// <summary>Counters that may be absent; each HasX tells whether X was reported.</summary>
public sealed class ReceivedRtpStreamStats
{
    private ulong? _packetsReceived;
    private long? _packetsLost;
    private double? _jitter;

    public ulong PacketsReceived { get => _packetsReceived ?? 0; set => _packetsReceived = value; }
    public bool HasPacketsReceived => _packetsReceived.HasValue;

    public long PacketsLost { get => _packetsLost ?? 0; set => _packetsLost = value; }
    public bool HasPacketsLost => _packetsLost.HasValue;

    /// <summary>Seconds.</summary>
    public double Jitter { get => _jitter ?? 0; set => _jitter = value; }
    public bool HasJitter => _jitter.HasValue;
}

public sealed class TransportEntry
{
    public TransportStats? Transport_ { get; set; }
}

public sealed class TransportStats
{
    public string? SelectedCandidatePairId { get; set; }
}

public sealed class CandidatePairEntry
{
    public RtcStatsId Rtc { get; set; } = new();
    public CandidatePairStats? CandidatePair_ { get; set; }
}

public sealed class CandidatePairStats
{
    private double? _currentRoundTripTime;

    public string LocalCandidateId { get; set; } = "";
    public string RemoteCandidateId { get; set; } = "";

    /// <summary>Seconds.</summary>
    public double CurrentRoundTripTime { get => _currentRoundTripTime ?? 0; set => _currentRoundTripTime = value; }
    public bool HasCurrentRoundTripTime => _currentRoundTripTime.HasValue;
}

public sealed class CandidateEntry
{
    public RtcStatsId Rtc { get; set; } = new();
    public IceCandidateStats? Candidate { get; set; }
}

public sealed class IceCandidateStats
{
    /// <summary>"udp" or "tcp".</summary>
    public string Protocol { get; set; } = "";
    public IceCandidateType CandidateType { get; set; }
}
