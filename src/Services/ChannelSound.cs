/*
 * Names the sound cues for participant, connection, room, microphone, sound and chat events.
 */
namespace SyroTro.Native.Services;

public enum ChannelSound
{
    ParticipantJoined,
    ParticipantLeft,
    ServerConnected,
    ConnectionLost,
    RoomJoined,
    RoomLeft,
    MicrophoneEnabled,
    MicrophoneDisabled,
    SoundEnabled,
    SoundDisabled,
    ChatMessage
}
