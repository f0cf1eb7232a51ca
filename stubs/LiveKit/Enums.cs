// A plain stand-in for LiveKit's .NET SDK, which no registry serves here.
// Only the enum members that SyroTro's code reads are present, plus a zero member where the
// default value must not look like a real choice.

namespace LiveKit.Proto;

public enum TrackSource
{
    SourceUnknown = 0,
    SourceCamera,
    SourceMicrophone,
    SourceScreenshare,
    SourceScreenshareAudio,
}

public enum TrackKind
{
    KindUnknown = 0,
    KindAudio,
    KindVideo,
}

public enum VideoCodec
{
    Vp8 = 0,
    H264,
}

public enum VideoBufferType
{
    Bgra = 0,
}

public enum IceCandidateType
{
    IcetypeUnknown = 0,
    IcetypeRelay,
}
