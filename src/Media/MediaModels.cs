/*
 * Immutable records describing native media: capability flags, received video frames carrying BGRA
 * pixels and size, selectable devices, and display sources with desktop position and size.
 */
namespace SyroTro.Native.Media;

public sealed record NativeMediaCapabilities(bool Microphone, bool Camera, bool Screen, bool ScreenAudio);

public sealed record NativeVideoFrame(
    string TrackId,
    string ParticipantName,
    bool IsScreen,
    int Width,
    int Height,
    byte[] Bgra,
    double? IncomingFps = null,
    long ReceivedAt = 0);

public sealed record NativeMediaDevice(string Id, string Name);

public sealed record NativeDisplaySource(
    string Id,
    string Name,
    int X,
    int Y,
    int Width,
    int Height,
    bool IsPrimary);
