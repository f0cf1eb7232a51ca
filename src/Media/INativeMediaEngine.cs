/*
 * Defines a media engine that joins an SFU session, sends microphone, camera and screen with
 * optional screen audio, and reports its state through events. It finds devices, takes settings
 * through Configure, and keeps a volume for each participant name. Disposal is asynchronous.
 */
using SyroTro.Native.Models;

namespace SyroTro.Native.Media;

public interface INativeMediaEngine : IAsyncDisposable
{
    NativeMediaCapabilities Capabilities { get; }
    bool IsConnected { get; }
    bool IsMicrophoneEnabled { get; }
    bool IsDeafened { get; }
    bool IsCameraEnabled { get; }
    bool IsScreenSharing { get; }
    bool IsScreenAudioSharing { get; }

    event Action<string> StatusChanged;
    event Action<bool> LocalSpeakingChanged;
    event Action<string> Error;
    event Action<NativeVideoFrame>? VideoFrameReceived;
    event Action<NativeVideoFrame>? LocalScreenFrameReceived;
    event Action<NativeVideoFrame>? LocalCameraFrameReceived;
    event Action<string>? VideoTrackEnded;

    Task<NativeMediaDevices> DiscoverDevicesAsync(CancellationToken cancellationToken = default);
    void Configure(NativeMediaSettings settings);
    /// <summary>
    /// Devices are chosen by integer, with reopen as an option, here and for the speaker.
    /// </summary>
    Task SwitchMicrophoneAsync(int device, bool reopen = false);
    Task SwitchSpeakerAsync(int device, bool reopen = false);
    Task ConnectAsync(SfuJoinInfo session, CancellationToken cancellationToken = default);
    Task DisconnectAsync();
    Task SetMicrophoneEnabledAsync(bool enabled);
    Task SetDeafenedAsync(bool deafened);
    Task SetCameraEnabledAsync(bool enabled);
    Task SetScreenShareEnabledAsync(bool enabled, bool includeAudio);
    /// <summary>
    /// The volume is read and written by participant name as a float.
    /// </summary>
    float GetParticipantVolume(string participantName);
    void SetParticipantVolume(string participantName, float volume);
}
