/*
 * Immutable records list the available microphones, speakers, cameras and displays, and hold the
 * chosen devices with the capture size, frame rate and bitrate for camera and screen.
 */
using System.Collections.Generic;

namespace SyroTro.Native.Media;

public sealed record NativeMediaDevices(
    IReadOnlyList<NativeMediaDevice> Microphones,
    IReadOnlyList<NativeMediaDevice> Speakers,
    IReadOnlyList<NativeMediaDevice> Cameras,
    IReadOnlyList<NativeDisplaySource> Displays
);

/// <summary>
/// Audio and camera devices are selected by integer, while the display is selected by a string
/// identifier.
/// </summary>
public sealed record NativeMediaSettings(
    int MicrophoneDevice,
    int SpeakerDevice,
    int CameraDevice,
    string DisplayId,
    int CameraWidth,
    int CameraHeight,
    int CameraFps,
    int CameraBitrateKbps,
    int ScreenWidth,
    int ScreenHeight,
    int ScreenFps,
    int ScreenBitrateKbps
);
