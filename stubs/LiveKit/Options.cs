// A plain stand-in for LiveKit's .NET SDK, which no registry serves here.
// Publish options are only recorded; there is no encoder behind them.

namespace LiveKit.Proto;

public sealed class TrackPublishOptions
{
    public TrackSource Source { get; set; }
    public bool Dtx { get; set; }
    public bool Red { get; set; }
    public bool Simulcast { get; set; }
    public VideoCodec VideoCodec { get; set; }
    public VideoEncodingOptions? VideoEncoding { get; set; }
}

public sealed class VideoEncodingOptions
{
    public uint MaxBitrate { get; set; }
    public uint MaxFramerate { get; set; }
}
