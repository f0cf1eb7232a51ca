/*
 * Immutable records describing participants, chat messages, rooms, and a room-join request with
 * its response.
 */
namespace SyroTro.Native.Models;

public sealed record VoiceProfile(string? RegisteredOn, string[] Usernames);

/// <summary>
/// ScreenAudio and Profile have defaults of false and null, so callers may omit them and give only
/// the first five values.
/// </summary>
public sealed record ParticipantInfo(
    string Id,
    string Name,
    bool Muted,
    bool Camera,
    bool Sharing,
    bool ScreenAudio = false,
    VoiceProfile? Profile = null
);

public sealed record SessionIdentity(string Token);

public sealed record ChatMessage(string Id, string Name, string Text, long Time);

/// <summary>
/// Self, Peers and Media are all nullable, and Media defaults to null when left out.
/// </summary>
public sealed record JoinRoomResponse(
    bool Ok,
    string? Error,
    ParticipantInfo? Self,
    ParticipantInfo[]? Peers,
    SfuJoinInfo? Media = null
);

public sealed record SfuJoinInfo(string? Url, string? Token, object[]? IceServers);

public sealed record JoinRoomRequest(
    string RoomId,
    string? Name,
    bool Muted,
    bool ScreenAudioSupported,
    string MediaProtocol
);

/// <summary>
/// Count is how many people are in the room right now; Topic may be empty.
/// </summary>
public sealed record RoomInfo(string Id, string Name, string? Topic, int Count);
