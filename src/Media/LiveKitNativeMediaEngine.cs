/*
 * Runs a native call client on the LiveKit SDK. It connects to a room over wss and sends
 * microphone audio, webcam video, screen or window video and loopback system audio, and it
 * receives remote audio and video. Each incoming audio track feeds a small bounded buffer, then a
 * per-participant volume stage, then one 48 kHz mono float mixer played by a WaveOut device.
 * Incoming video is subscribed only for ids marked as viewed and is delivered as BGRA frames
 * through events. Connect, disconnect, device switches, microphone publishing and screen-share
 * changes serialize on one semaphore, while publication bookkeeping shares a separate lock. Room
 * event handlers ignore callbacks from any room that is no longer current, and ConnectAsync must
 * run before the microphone, camera or screen-share methods, which otherwise throw or return
 * early.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using SyroTro.Native.Models;
using LiveKit.Proto;
using LiveKit.Rtc;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using OpenCvSharp;
using Graphics = System.Drawing.Graphics;
using Bitmap = System.Drawing.Bitmap;
using Rectangle = System.Drawing.Rectangle;

namespace SyroTro.Native.Media;

/// <summary>
/// Disposal goes through DisposeAsync, which disconnects under the lifecycle semaphore and then
/// disposes that semaphore.
/// </summary>
public sealed class LiveKitNativeMediaEngine : INativeMediaEngine, IAsyncDisposable
{
    /// <summary>
    /// Single-slot and not reentrant: methods that already hold it call DisconnectCoreAsync,
    /// StopScreenShareAsync and similar private steps directly rather than the public wrappers,
    /// which would wait on it forever.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    /// <summary>
    /// Keyed by remote track sid. AttachAudio adds entries, and RemoveRemoteAudio takes them out
    /// only when the stored track object still matches.
    /// </summary>
    private readonly ConcurrentDictionary<string, RemoteAudio> _remoteAudio = new();
    /// <summary>
    /// Keyed by participant display name, ignoring case. Entries outlive tracks and reconnects and
    /// are applied whenever a matching track attaches.
    /// </summary>
    private readonly ConcurrentDictionary<string, float> _participantVolumes = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, float> _screenAudioVolumes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by remote track sid, with one ConsumeVideoAsync loop per entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, RemoteVideo> _remoteVideo = new();
    /// <summary>
    /// Guards _publishedVideo, _viewedVideo and the clearing of _room in DisconnectCoreAsync, so
    /// publication handlers see a consistent room.
    /// </summary>
    private readonly object _publicationGate = new();
    /// <summary>
    /// Keyed by publication sid, which is also the RemoteVideoSource id handed to the UI.
    /// </summary>
    private readonly Dictionary<string, VideoPublication> _publishedVideo = [];
    /// <summary>
    /// Holds at most the main and popout ids. Only publications listed here are kept subscribed.
    /// </summary>
    private readonly HashSet<string> _viewedVideo = new(StringComparer.Ordinal);
    /// <summary>
    /// Serializes the loopback data callback with StopScreenAudioAsync, which nulls the buffer and
    /// resampler the callback reads.
    /// </summary>
    private readonly object _screenAudioGate = new();
    /// <summary>
    /// Written on the lifecycle path and read by the screen capture thread for its once-a-second
    /// status text.
    /// </summary>
    private volatile string _screenAudioStatus = "выключен";
    /// <summary>
    /// Read once per captured screen frame to choose the preview rate.
    /// </summary>
    private volatile bool _fullScreenPreview;
    /// <summary>
    /// Used until Configure is called. These defaults do not pass through Configure's clamping.
    /// </summary>
    private NativeMediaSettings _settings = new(0, 0, 0, "primary", 1920, 1080, 60, 8000, 1920, 1080, 60, 12000);
    private Room? _room;
    private AudioSource? _microphoneSource;
    private LocalAudioTrack? _microphoneTrack;
    private WaveInEvent? _capture;
    private WaveOutEvent? _playback;
    private MixingSampleProvider? _mixer;
    private LocalParticipant? _localParticipant;
    private VideoSource? _screenSource;
    private LocalVideoTrack? _screenTrack;
    private CancellationTokenSource? _screenCancellation;
    private Task? _screenCaptureTask;
    /// <summary>
    /// Written by the capture thread with Volatile.Write. A timestamp of 0 means no current
    /// measurement.
    /// </summary>
    private double _screenSubmittedFps;
    private long _screenFpsMeasuredAt;
    private (int Width, int Height, int Fps) _screenCaptureFormat;
    private WasapiLoopbackCapture? _screenAudioCapture;
    private AudioSource? _screenAudioSource;
    private LocalAudioTrack? _screenAudioTrack;
    private BufferedWaveProvider? _screenAudioBuffer;
    private WdlResamplingSampleProvider? _screenAudioResampler;
    private VideoCapture? _cameraCapture;
    private VideoSource? _cameraSource;
    private LocalVideoTrack? _cameraTrack;
    private CancellationTokenSource? _cameraCancellation;
    private Task? _cameraCaptureTask;
    /// <summary>
    /// Speaking detector state. UpdateLocalSpeaking changes it from the microphone callback thread.
    /// </summary>
    private bool _localSpeaking;
    private int _speakingFrames;
    private int _silentFrames;
    /// <summary>
    /// Volatile because CaptureData reads it on the capture callback thread.
    /// </summary>
    private volatile bool _microphoneEnabled;

    /// <summary>
    /// Win32 monitor enumeration, used by EnumerateDisplays with a callback per monitor.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(
        IntPtr hdc,
        IntPtr clip,
        MonitorEnumProc callback,
        IntPtr data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfoEx info);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(
        string? device,
        uint deviceNumber,
        ref DisplayDevice displayDevice,
        uint flags);

    /// <summary>
    /// Switches the screen capture loop's preview rate from 5 fps to up to 60 fps.
    /// </summary>
    internal void SetFullScreenPreview(bool enabled) => _fullScreenPreview = enabled;
    /// <summary>
    /// Raised after a window capture ends on its own and StopFinishedWindowShareAsync has torn the
    /// share down.
    /// </summary>
    internal event Action? WindowShareEnded;

    public NativeMediaCapabilities Capabilities { get; } = new(true, true, true, true);

    public event Action<string>? StatusChanged;
    public event Action<bool>? LocalSpeakingChanged;
    public event Action<string>? Error;
    public event Action<NativeVideoFrame>? VideoFrameReceived;
    public event Action<NativeVideoFrame>? LocalScreenFrameReceived;
    public event Action<NativeVideoFrame>? LocalCameraFrameReceived;
    public event Action<string>? VideoTrackEnded;
    internal event Action<RemoteVideoSource>? VideoTrackPublished;
    internal event Action? TransportChanged;

    public bool IsConnected => _room?.IsConnected ?? false;

    /// <summary>
    /// Takes RTC stats from the current room and merges the two transport directions, using
    /// subscriber values first. If the room changes or drops during the await, the result is null.
    /// </summary>
    internal async Task<CallQuality?> ReadCallQualityAsync()
    {
        var room = _room;
        if (room?.IsConnected != true) return null;
        // WaitAsync throws TimeoutException after three seconds. Nothing here catches it, so the
        // caller sees it.
        var stats = await room.GetRtcStatsAsync().WaitAsync(TimeSpan.FromSeconds(3));
        // The stats may belong to a room that was replaced or disconnected while the call was
        // pending.
        if (!ReferenceEquals(_room, room) || !room.IsConnected) return null;
        var subscriber = CallQuality.Read(stats.SubscriberStats);
        var publisher = CallQuality.Read(stats.PublisherStats);
        // Round-trip time falls back to the publisher's, and the route follows whichever side
        // supplied it. Example: subscriber RTT null and publisher RTT 40 gives RTT 40 with the
        // publisher route. If both are null, the subscriber route is kept.
        return subscriber with
        {
            RoundTripMs = subscriber.RoundTripMs ?? publisher.RoundTripMs,
            Route = subscriber.RoundTripMs.HasValue || !publisher.RoundTripMs.HasValue ? subscriber.Route : publisher.Route,
        };
    }

    /// <summary>
    /// Returns the track id and its inbound packet-loss percentage. The local screen yields its own
    /// track sid with no percentage, a null or local camera id yields nothing, and an unsubscribed
    /// publication yields the id alone.
    /// </summary>
    internal async Task<(string? Id, double? Percent)> ReadVideoMarkAsync(string id)
    {
        if (id == "local-screen") return (_screenTrack?.Sid, null);
        if (id is null or "local-camera") return (null, null);
        RemoteVideoTrack? track;
        lock (_publicationGate)
            track = _publishedVideo.GetValueOrDefault(id)?.Publication.Track as RemoteVideoTrack;
        if (track is null) return (id, null);
        try
        {
            // Stats calls time out after two seconds. Only inbound RTP rows that carry both
            // counters take part.
            var rows = (await track.GetStatsAsync().WaitAsync(TimeSpan.FromSeconds(2)))
                .Select(stat => stat.InboundRtp?.Received)
                .OfType<ReceivedRtpStreamStats>()
                .Where(row => row.HasPacketsReceived && row.HasPacketsLost)
                .ToArray();
            // Negative loss counts are clamped to zero. Example: 5 lost and 95 received gives
            // expected 100 and 5 percent. With no rows, expected is 0 and the percent is null.
            var lost = rows.Sum(row => (double)Math.Max(0L, row.PacketsLost));
            var expected = lost + rows.Sum(row => (double)row.PacketsReceived);
            return (id, expected > 0 ? 100d * lost / expected : null);
        }
        catch
        {
            // Any failure, timeouts included, still returns the id, just without a percentage.
            return (id, null);
        }
    }

    /// <summary>
    /// Returns the capture loop's last submitted rate, or null when none has been measured since
    /// the last capture start or the value is three seconds old or older.
    /// </summary>
    internal double? ReadScreenSubmittedFps()
    {
        var measuredAt = Volatile.Read(ref _screenFpsMeasuredAt);
        if (measuredAt == 0 || Stopwatch.GetElapsedTime(measuredAt) >= TimeSpan.FromSeconds(3)) return null;
        return Volatile.Read(ref _screenSubmittedFps);
    }

    public bool IsMicrophoneEnabled => _microphoneEnabled;
    /// <summary>
    /// When it returns false, CaptureData drops frames and SetMicrophoneEnabledAsync refuses to
    /// enable.
    /// </summary>
    internal Func<bool>? MicrophoneGate { get; set; }
    /// <summary>
    /// The argument is true for an input device failure and false for an output device failure.
    /// </summary>
    internal event Action<bool>? AudioDeviceFailed;
    public bool IsDeafened { get; private set; }
    public bool IsCameraEnabled => _cameraTrack is not null;
    public bool IsScreenSharing => _screenTrack is not null;
    /// <summary>
    /// Both the published track and the running loopback capture are required.
    /// </summary>
    public bool IsScreenAudioSharing => _screenAudioTrack is not null && _screenAudioCapture is not null;

    /// <summary>
    /// Clamps every camera and screen field into a fixed range and keeps the other fields as given.
    /// Example: ScreenFps 240 becomes 120 and CameraWidth 100 becomes 320. Running captures keep
    /// their old format, because sizes are read only when a camera or share starts.
    /// </summary>
    public void Configure(NativeMediaSettings settings)
    {
        _settings = settings with
        {
            CameraWidth = Math.Clamp(settings.CameraWidth, 320, 1920),
            CameraHeight = Math.Clamp(settings.CameraHeight, 240, 1080),
            CameraFps = Math.Clamp(settings.CameraFps, 15, 60),
            CameraBitrateKbps = Math.Clamp(settings.CameraBitrateKbps, 500, 8000),
            ScreenWidth = Math.Clamp(settings.ScreenWidth, 640, 1920),
            ScreenHeight = Math.Clamp(settings.ScreenHeight, 360, 1080),
            ScreenFps = Math.Clamp(settings.ScreenFps, 15, 120),
            ScreenBitrateKbps = Math.Clamp(settings.ScreenBitrateKbps, 1000, 12000),
        };
    }

    /// <summary>
    /// Audio devices are listed on the caller's thread, cameras on a pool thread, and displays
    /// afterwards. Every id is an index or a display id turned into a string.
    /// </summary>
    public async Task<NativeMediaDevices> DiscoverDevicesAsync(CancellationToken cancellationToken = default)
    {
        var (microphones, speakers) = DiscoverAudioDevices();
        var cameras = await Task.Run(() =>
        {
            var devices = new List<NativeMediaDevice>();
            var named = DirectShowDeviceEnumerator.CameraNames();
            // When DirectShow reports names, a name's position in the list becomes its camera
            // index.
            if (named.Count > 0)
                return named.Select((name, index) => new NativeMediaDevice(index.ToString(), name)).ToArray();

            // The live probe is the last resort when DirectShow lists no names.
            for (var index = 0; index < 8; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var probe = new VideoCapture(index, VideoCaptureAPIs.DSHOW);
                if (!probe.IsOpened()) continue;
                var name = index < named.Count ? named[index] : $"Камера {index + 1}";
                devices.Add(new NativeMediaDevice(index.ToString(), name));
            }
            return devices.ToArray();
        }, cancellationToken);

        return new NativeMediaDevices(
            microphones,
            speakers,
            cameras,
            EnumerateDisplays());
    }

    /// <summary>
    /// Lists WaveIn and WaveOut devices by index. When any playback device exists, it puts first a
    /// "-1" entry that stands for the WaveOut default device.
    /// </summary>
    internal static (NativeMediaDevice[] Microphones, NativeMediaDevice[] Speakers) DiscoverAudioDevices()
    {
        var microphones = Enumerable.Range(0, WaveIn.DeviceCount)
            .Select(index => new NativeMediaDevice(index.ToString(), WaveIn.GetCapabilities(index).ProductName))
            .ToArray();

        var playbackCount = WaveOut.DeviceCount;
        var speakers = Enumerable.Range(0, playbackCount)
            .Select(index => new NativeMediaDevice(index.ToString(), WaveOut.GetCapabilities(index).ProductName))
            .ToList();
        if (playbackCount > 0)
        {
            var systemDefault = "Системное устройство Windows";
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                // Gets the default multimedia render endpoint only to add its friendly name to the
                // default entry's label.
                using var endpoint = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                systemDefault = $"{systemDefault} · {endpoint.FriendlyName}";
            }
            catch (COMException)
            {
                // WaveOut indexing can survive while this MMDevice API does not.
                // Keep the fixed default option even if its friendly name is unavailable.
            }
            // Id "-1" matches the fallback in ValidOutputDevice and the lower bound that
            // SwitchSpeakerAsync accepts.
            speakers.Insert(0, new NativeMediaDevice("-1", systemDefault));
        }

        return (microphones, speakers.ToArray());
    }

    /// <summary>
    /// Null when no microphone capture is open.
    /// </summary>
    internal int? ActiveMicrophoneIndex => _capture?.DeviceNumber;

    /// <summary>
    /// Null when no playback device is open, for example after an output failure while connecting.
    /// </summary>
    internal int? ActiveSpeakerIndex => _playback?.DeviceNumber;

    /// <summary>
    /// Validates the URL, replaces any previous session, wires room events, opens playback,
    /// connects, registers existing publications and opens the microphone capture. The microphone
    /// track is not published here but on the first SetMicrophoneEnabledAsync(true). Any failure
    /// after the lock is taken tears everything down and rethrows.
    /// </summary>
    public async Task ConnectAsync(SfuJoinInfo session, CancellationToken cancellationToken = default)
    {
        if (!Uri.TryCreate(session.Url, UriKind.Absolute, out var sfuUri) ||
            sfuUri.Scheme != "wss" ||
            string.IsNullOrEmpty(sfuUri.Host) ||
            !string.IsNullOrEmpty(sfuUri.UserInfo))
        {
            throw new InvalidOperationException("Для LiveKit нужен защищённый адрес wss://.");
        }

        // If cancellation comes while waiting, the semaphore is not taken and the release in
        // finally is never reached.
        await _lifecycle.WaitAsync(cancellationToken);
        try
        {
        // Called directly because the semaphore is already held.
        await DisconnectCoreAsync();
        StatusChanged?.Invoke("Подключаем нативный звук…");
        var room = new Room();
        // Set before events are wired and before connecting, so every handler's ReferenceEquals
        // check passes for this room only.
        _room = room;
        room.TrackSubscribed += TrackSubscribed;
        room.TrackUnsubscribed += TrackUnsubscribed;
        // These lambdas capture the local room, and each callee compares it with _room, so events
        // from a replaced room do nothing.
        room.TrackPublished += (_, args) => RegisterPublication(room, args.Publication, args.Participant);
        room.TrackUnpublished += (_, args) => ForgetVideoPublication(room, args.Publication.Sid);
        room.ParticipantDisconnected += (_, participant) => ForgetParticipant(room, participant.Identity);
        room.Reconnecting += (_, _) =>
        {
            if (!ReferenceEquals(_room, room)) return;
            TransportChanged?.Invoke();
            StatusChanged?.Invoke("Восстанавливаем медиасвязь…");
        };
        room.Reconnected += (_, _) =>
        {
            if (!ReferenceEquals(_room, room)) return;
            // Re-registering after a reconnect is harmless because RegisterPublication keeps an
            // existing entry for the same publication object.
            RegisterExistingPublications(room);
            TransportChanged?.Invoke();
            StatusChanged?.Invoke("Медиасвязь восстановлена");
        };
        room.Disconnected += (_, reason) =>
        {
            if (!ReferenceEquals(_room, room)) return;
            TransportChanged?.Invoke();
            StatusChanged?.Invoke($"Медиасвязь закрыта: {reason}");
        };

        // ReadFully makes the mixer return silence when it has no inputs, so playback keeps
        // running between speakers.
        _mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(48_000, 1))
        {
            ReadFully = true,
        };
        try
        {
            // ValidOutputDevice maps a stale index to -1, the default device.
            _playback = CreatePlayback(ValidOutputDevice(_settings.SpeakerDevice), _mixer);
            _playback.Play();
        }
        catch (Exception exception) when (MicrophoneInput.IsDeviceError(exception))
        {
            // A playback device error is not fatal: the session goes on without output and
            // SwitchSpeakerAsync can open one later. Other exceptions reach the outer catch and
            // disconnect.
            CloseAudioDevice(_playback);
            _playback = null;
            AudioDeviceFailed?.Invoke(false);
        }

        // With auto-subscribe off, nothing arrives until RegisterPublication subscribes audio and
        // UpdateVideoSubscription subscribes viewed video.
        await room.ConnectAsync(session.Url, session.Token, new RoomOptions
        {
            AutoSubscribe = false
        }, cancellationToken);
        RegisterExistingPublications(room);

        // A missing local participant throws into the outer catch, which disconnects.
        _localParticipant = room.LocalParticipant ?? throw new InvalidOperationException("LiveKit не вернул локального участника.");
        try
        {
            // The capture runs right away, but CaptureData drops its frames until a microphone
            // source exists and the microphone is enabled.
            _capture = StartMicrophoneCapture(ValidInputDevice(_settings.MicrophoneDevice));
        }
        catch (Exception exception) when (MicrophoneInput.IsDeviceError(exception))
        {
            AudioDeviceFailed?.Invoke(true);
        }
        StatusChanged?.Invoke("Нативный голос подключён · микрофон выключен");
        }
        catch
        {
            // Catches cancellation too, so a partly built session never stays behind.
            await DisconnectCoreAsync();
            throw;
        }
        finally { _lifecycle.Release(); }
    }

    /// <summary>
    /// The stop handler reports a failure only for the capture that is still current. Stops of
    /// replaced captures, and stops without an exception, are ignored.
    /// </summary>
    private WaveInEvent StartMicrophoneCapture(int device)
    {
        return MicrophoneInput.Open(device, CaptureData, (sender, args) =>
        {
            if (sender == _capture && args.Exception is not null)
                AudioDeviceFailed?.Invoke(true);
        });
    }

    /// <summary>
    /// Without reopen, the new capture opens first and the old one closes only after success, so an
    /// open failure leaves the previous device running. With reopen, the old capture closes first
    /// and _capture stays null meanwhile, so CaptureData drops frames.
    /// </summary>
    public async Task SwitchMicrophoneAsync(int device, bool reopen = false)
    {
        await _lifecycle.WaitAsync();
        try
        {
            var previous = _capture;
            if (!IsConnected) throw new InvalidOperationException("Сначала войди в комнату.");
            // Choosing the device already in use is a no-op unless reopen is requested.
            if (!reopen && previous?.DeviceNumber == device) return;
            if (device < 0 || device >= WaveIn.DeviceCount) throw new InvalidOperationException("Выбранный микрофон больше недоступен.");
            if (reopen)
            {
                _capture = null;
                CloseAudioDevice(previous);
                previous = null;
            }
            _capture = StartMicrophoneCapture(device);
            CloseAudioDevice(previous);
        }
        finally { _lifecycle.Release(); }
    }

    /// <summary>
    /// Builds a WaveOutEvent with 40 ms buffers, fed by the mono mixer doubled to stereo and turned
    /// into 16-bit samples. Volume starts at 0 while deafened, and the device is disposed if Init
    /// fails.
    /// </summary>
    private WaveOutEvent CreatePlayback(int device, MixingSampleProvider mixer)
    {
        var playback = new WaveOutEvent { BufferMilliseconds = 40, DeviceNumber = device };
        playback.PlaybackStopped += (sender, args) =>
        {
            // Only an errored stop of the current playback device is reported, so stopping a
            // device being replaced stays silent.
            if (sender == _playback && args.Exception is not null)
                AudioDeviceFailed?.Invoke(false);
        };
        try
        {
            // Mix in float mono and convert only at the playback boundary.
            playback.Init(new MonoToStereoSampleProvider(mixer).ToWaveProvider16());
            playback.Volume = IsDeafened ? 0 : 1;
            return playback;
        }
        catch
        {
            playback.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Builds the replacement before touching the old device. Then it stops the old one, clears the
    /// remote buffers, swaps, and starts the new one. On failure the previous device is restored
    /// and restarted, a failed restart is reported as an output failure, and the original exception
    /// is rethrown. Device -1 selects the default device.
    /// </summary>
    public async Task SwitchSpeakerAsync(int device, bool reopen = false)
    {
        await _lifecycle.WaitAsync();
        try
        {
            var previous = _playback;
            if (!IsConnected || _mixer is null) throw new InvalidOperationException("Сначала войди в комнату.");
            if (!reopen && previous?.DeviceNumber == device) return;
            if (device < -1 || device >= WaveOut.DeviceCount) throw new InvalidOperationException("Выбранные наушники или динамики больше недоступны.");
            if (reopen)
            {
                _playback = null;
                CloseAudioDevice(previous);
                previous = null;
            }
            var replacement = CreatePlayback(device, _mixer);
            try
            {
                previous?.Stop();
                // Drops up to 160 ms of queued audio per track, so the new device starts from
                // current audio.
                foreach (var remote in _remoteAudio.Values) remote.Buffer.ClearBuffer();
                _playback = replacement;
                replacement.Play();
            }
            catch
            {
                // Restore the previous device and release the replacement.
                _playback = previous;
                CloseAudioDevice(replacement);
                try { previous?.Play(); } catch { AudioDeviceFailed?.Invoke(false); }
                throw;
            }
            // The previous device is closed only after the replacement is playing.
            CloseAudioDevice(previous);
        }
        finally { _lifecycle.Release(); }
    }

    /// <summary>
    /// Drops the buffer unless connected, enabled, allowed by the gate and coming from the current
    /// capture. The bytes are read as 16-bit mono samples and sent as 48 kHz mono frames, so the
    /// capture must deliver that format.
    /// </summary>
    private void CaptureData(object? sender, WaveInEventArgs args)
    {
        var source = _microphoneSource;
        if (source is null || !IsConnected || !IsMicrophoneEnabled || MicrophoneGate?.Invoke() == false ||
            !ReferenceEquals(sender, _capture) || args.BytesRecorded < 2) return;
        try
        {
            // An odd trailing byte is dropped. Example: 1921 bytes recorded gives 960 samples.
            var samples = new short[args.BytesRecorded / 2];
            Buffer.BlockCopy(args.Buffer, 0, samples, 0, samples.Length * 2);
            UpdateLocalSpeaking(samples);
            source.CaptureFrame(new AudioFrame(samples, 48_000, 1, samples.Length));
        }
        catch (Exception exception)
        {
            Error?.Invoke("Ошибка передачи микрофона: " + exception.Message);
        }
    }

    /// <summary>
    /// Ignores events from a replaced room. A video track is attached only if the publication still
    /// holds this track object and the UI asked for it. An audio track is attached only when the
    /// sender is the current room itself.
    /// </summary>
    private void TrackSubscribed(object? sender, TrackSubscribedEventArgs args)
    {
        if (sender is Room eventRoom && !ReferenceEquals(eventRoom, _room)) return;
        if (args.Track is RemoteVideoTrack video)
        {
            lock (_publicationGate)
            {
                if (ReferenceEquals(args.Publication.Track, video) &&
                    _publishedVideo.TryGetValue(args.Publication.Sid, out var entry) &&
                    entry.Requested)
                {
                    AttachVideo(video, entry.Source);
                }
            }
            return;
        }
        lock (_publicationGate)
        {
            if (ReferenceEquals(sender, _room) && ReferenceEquals(args.Publication.Track, args.Track))
                AttachAudio(args.Track, args.Participant, args.Publication.Source);
        }
    }

    private void AttachAudio(Track track, RemoteParticipant participant, TrackSource source)
    {
        // Nothing attaches without a mixer, which exists only between ConnectAsync and
        // DisconnectCoreAsync.
        if (track is not RemoteAudioTrack audio || _mixer is not { } mixer) return;
        // The same track already attached is a no-op. A different track under the same sid
        // replaces the old entry.
        if (_remoteAudio.TryGetValue(audio.Sid, out var staleAudio))
        {
            if (ReferenceEquals(staleAudio.Track, audio)) return;
            RemoveRemoteAudio(audio.Sid, staleAudio.Track);
        }

        var cancellation = new CancellationTokenSource();
        // 160 ms of 48 kHz 16-bit mono is 15,360 bytes. Overflowing data is discarded instead of
        // growing the buffer.
        var buffer = new BufferedWaveProvider(new WaveFormat(48_000, 16, 1),
            TimeSpan.FromMilliseconds(160))
        {
            DiscardOnBufferOverflow = true,
        };
        var participantName = participant.Name;
        var isScreenAudio = source == TrackSource.SourceScreenshareAudio;
        // The starting volume comes from the screen-audio map for screen-share audio and from the
        // voice map otherwise. Both default to 1.
        var input = new VolumeSampleProvider(buffer.ToSampleProvider())
        {
            Volume = isScreenAudio ? GetScreenAudioVolume(participantName) : GetParticipantVolume(participantName),
        };
        var remote = new RemoteAudio(audio, cancellation, buffer, input, mixer, participant.Identity, participantName, isScreenAudio);
        mixer.AddMixerInput(input);
        // The input is added to the mixer before TryAdd, so if a concurrent attach wins, it is
        // removed again and this attempt leaves nothing behind.
        if (!_remoteAudio.TryAdd(audio.Sid, remote))
        {
            mixer.RemoveMixerInput(input);
            cancellation.Dispose();
            return;
        }

        StatusChanged?.Invoke("Входящий голос подключён · " + participantName);
        // Fire-and-forget: ConsumeAudioAsync removes its own entry when the stream ends or fails.
        _ = ConsumeAudioAsync(audio, remote);
    }

    /// <summary>
    /// Runs right after connecting and again after each reconnect, so publications that already
    /// exist are handled like new ones.
    /// </summary>
    private void RegisterExistingPublications(Room room)
    {
        foreach (var participant in room.RemoteParticipants.Values)
        {
            foreach (var publication in participant.TrackPublications.Values)
                RegisterPublication(room, publication, participant);
        }
    }

    /// <summary>
    /// Every remote audio publication is subscribed or attached. Video publications are recorded
    /// with a RemoteVideoSource and subscribed only if viewed. The check on _room runs under the
    /// lock, so a stale room cannot add entries after a disconnect.
    /// </summary>
    private void RegisterPublication(Room room, TrackPublication publication, RemoteParticipant participant)
    {
        if (publication is not RemoteTrackPublication remote) return;
        lock (_publicationGate)
        {
            if (!ReferenceEquals(_room, room)) return;
            if (publication.Kind == TrackKind.KindAudio)
            {
                if (publication.Track is RemoteAudioTrack audio)
                    AttachAudio(audio, participant, publication.Source);
                else
                    remote.SetSubscribed(true);
                return;
            }
            if (publication.Kind != TrackKind.KindVideo) return;
            var sid = publication.Sid;
            var name = participant.Name;
            // A video counts as a screen share by its source or by the publication name "screen"
            // or "syrotro-screen".
            var isScreen = publication.Source == TrackSource.SourceScreenshare ||
                           publication.Name is "screen" or "syrotro-screen";
            var source = new RemoteVideoSource(sid, name, isScreen);
            var entry = new VideoPublication(remote, source, participant.Identity);
            // A publication already registered for this sid keeps its entry.
            if (_publishedVideo.TryGetValue(source.Id, out var existing) &&
                ReferenceEquals(existing.Publication, remote))
            {
                // The same publication object seen again only has its subscription resynced,
                // without another VideoTrackPublished event.
                UpdateVideoSubscription(existing);
                return;
            }
            // An entry under the same sid with a different publication object is replaced. The new
            // entry starts unrequested, so the next call subscribes it if it is viewed.
            _publishedVideo[source.Id] = entry;
            UpdateVideoSubscription(entry);
            VideoTrackPublished?.Invoke(source);
        }
    }

    internal bool IsVideoPublished(string trackId)
    {
        lock (_publicationGate) return _publishedVideo.ContainsKey(trackId);
    }

    /// <summary>
    /// Replaces the viewed set with at most two ids and resyncs every publication. Example: viewed
    /// {A, B} changed to main A and no popout unsubscribes B and removes its receiver, while A is
    /// untouched.
    /// </summary>
    internal void SetViewedVideo(string? main, string? popout)
    {
        lock (_publicationGate)
        {
            _viewedVideo.Clear();
            if (main is not null) _viewedVideo.Add(main);
            if (popout is not null) _viewedVideo.Add(popout);
            foreach (var entry in _publishedVideo.Values)
                UpdateVideoSubscription(entry);
        }
    }

    /// <summary>
    /// Must run under _publicationGate. It does nothing when Requested already matches. When
    /// unsubscribing, the local receiver is removed before the SDK call. If the SDK call fails,
    /// Requested is reverted so a later call tries again.
    /// </summary>
    private void UpdateVideoSubscription(VideoPublication entry)
    {
        var subscribed = _viewedVideo.Contains(entry.Source.Id);
        if (entry.Requested == subscribed) return;
        entry.Requested = subscribed;
        if (!subscribed) RemoveRemoteVideo(entry.Source.Id);
        try { entry.Publication.SetSubscribed(subscribed); }
        catch (Exception exception)
        {
            entry.Requested = !subscribed;
            Error?.Invoke("Не удалось переключить видео: " + exception.Message);
        }
    }

    /// <summary>
    /// Runs only for the current room and a registered sid. It removes the receiver and raises
    /// VideoTrackEnded with the sid.
    /// </summary>
    private void ForgetVideoPublication(Room room, string sid)
    {
        lock (_publicationGate)
        {
            if (!ReferenceEquals(_room, room) || !_publishedVideo.Remove(sid)) return;
            RemoveRemoteVideo(sid);
            VideoTrackEnded?.Invoke(sid);
        }
    }

    /// <summary>
    /// Drops every video publication and audio track of one participant identity. The ids are
    /// copied into an array first because ForgetVideoPublication removes from _publishedVideo
    /// during the loop, and the nested lock is the same reentrant monitor.
    /// </summary>
    private void ForgetParticipant(Room room, string identity)
    {
        lock (_publicationGate)
        {
            if (!ReferenceEquals(_room, room)) return;
            foreach (var id in _publishedVideo.Values.Where(entry => entry.ParticipantId == identity)
                .Select(entry => entry.Source.Id).ToArray())
                ForgetVideoPublication(room, id);
            foreach (var audio in _remoteAudio.Values)
            {
                if (audio.ParticipantId == identity) RemoveRemoteAudio(audio.Track.Sid, audio.Track);
            }
        }
    }

    /// <summary>
    /// Runs under _publicationGate from TrackSubscribed. Like AttachAudio, it treats a repeated
    /// track object as a no-op, replaces a different track under the same sid, and backs out if a
    /// concurrent add wins.
    /// </summary>
    private void AttachVideo(RemoteVideoTrack track, RemoteVideoSource source)
    {
        if (_remoteVideo.TryGetValue(track.Sid, out var stale))
        {
            if (ReferenceEquals(stale.Track, track)) return;
            RemoveRemoteVideo(track.Sid, stale.Track);
        }
        var receiver = new RemoteVideo(track, new CancellationTokenSource());
        var cancellation = receiver.Cancellation.Token;
        if (!_remoteVideo.TryAdd(track.Sid, receiver))
        {
            receiver.Cancellation.Dispose();
            return;
        }
        _ = ConsumeVideoAsync(receiver, source, cancellation);
    }

    public float GetParticipantVolume(string participantName)
        => _participantVolumes.TryGetValue(participantName, out var volume) ? volume : 1f;

    /// <summary>
    /// Clamps to 0 to 2, so voices can be boosted up to double. Example: 3.5 is stored as 2. The
    /// value is stored even when no track is attached, and it applies to matching voice tracks,
    /// ignoring case.
    /// </summary>
    public void SetParticipantVolume(string participantName, float volume)
    {
        volume = Math.Clamp(volume, 0f, 2f);
        _participantVolumes[participantName] = volume;
        foreach (var audio in _remoteAudio.Values)
        {
            if (!audio.IsScreenAudio && string.Equals(audio.ParticipantName, participantName, StringComparison.OrdinalIgnoreCase))
                audio.Input.Volume = volume;
        }
    }

    public float GetScreenAudioVolume(string participantName)
        => _screenAudioVolumes.TryGetValue(participantName, out var volume) ? volume : 1f;

    /// <summary>
    /// Screen-share audio is clamped to 0 to 1 and cannot be amplified.
    /// </summary>
    public void SetScreenAudioVolume(string participantName, float volume)
    {
        volume = Math.Clamp(volume, 0f, 1f);
        _screenAudioVolumes[participantName] = volume;
        foreach (var audio in _remoteAudio.Values)
        {
            if (audio.IsScreenAudio && string.Equals(audio.ParticipantName, participantName, StringComparison.OrdinalIgnoreCase))
                audio.Input.Volume = volume;
        }
    }

    /// <summary>
    /// Reads the track as 48 kHz mono into its buffer and always removes its own entry at the end.
    /// While deafened, frames are read and discarded.
    /// </summary>
    private async Task ConsumeAudioAsync(RemoteAudioTrack track, RemoteAudio remote)
    {
        try
        {
            using var stream = AudioStream.FromTrack(track, 48_000, 1, null, 0, null, null);
            await foreach (var data in stream.WithCancellation(remote.Cancellation.Token))
            {
                if (IsDeafened) continue;
                var bytes = data.Frame.DataBytes;
                // Drop the queued audio instead of overflowing the buffer
                // and playing stale frames.
                if (remote.Buffer.BufferedBytes + bytes.Length > remote.Buffer.BufferLength)
                    remote.Buffer.ClearBuffer();
                // The Math.Min cap keeps one oversized frame from exceeding the buffer's capacity.
                remote.Buffer.AddSamples(bytes, 0, Math.Min(bytes.Length, remote.Buffer.BufferLength));
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            Error?.Invoke("Ошибка входящего звука: " + exception.Message);
        }
        finally
        {
            // Passing the track makes sure a newer track registered under the same sid is not
            // removed.
            RemoveRemoteAudio(track.Sid, track);
        }
    }

    /// <summary>
    /// Removes only the receiver that holds this exact track object.
    /// </summary>
    private void TrackUnsubscribed(object? sender, TrackSubscribedEventArgs args)
    {
        if (sender is Room eventRoom && !ReferenceEquals(eventRoom, _room)) return;
        if (args.Track is RemoteVideoTrack video) RemoveRemoteVideo(video.Sid, video);
        else if (args.Track is RemoteAudioTrack audio) RemoveRemoteAudio(audio.Sid, audio);
    }

    /// <summary>
    /// Reads BGRA frames and raises VideoFrameReceived with a rolling frame rate. Screen shares
    /// also write diagnostics on subscribe, on the first frame, for gaps of a second or more, on
    /// errors and at the end.
    /// </summary>
    private async Task ConsumeVideoAsync(RemoteVideo receiver, RemoteVideoSource source, CancellationToken cancellationToken)
    {
        var track = receiver.Track;
        var isScreen = source.IsScreen;
        var subscribedAt = Stopwatch.GetTimestamp();
        var lastFrameAt = 0L;
        if (isScreen)
            ScreenShareDiagnostics.Write($"subscribe track={track.Sid}");
        try
        {
            using var stream = VideoStream.FromTrack(track, VideoBufferType.Bgra, 2);
            var windowStart = 0L;
            var frames = 0;
            double? fps = null;
            long nextDiagnosticAt = Stopwatch.GetTimestamp();
            await foreach (var frameEvent in stream.WithCancellation(cancellationToken))
            {
                var now = Stopwatch.GetTimestamp();
                if (isScreen)
                {
                    if (lastFrameAt == 0)
                        ScreenShareDiagnostics.Write($"first_receive track={track.Sid} delay_ms={Stopwatch.GetElapsedTime(subscribedAt, now).TotalMilliseconds:0}");
                    else if (Stopwatch.GetElapsedTime(lastFrameAt, now).TotalSeconds >= 1)
                        ScreenShareDiagnostics.Write($"receive_gap track={track.Sid} gap_ms={Stopwatch.GetElapsedTime(lastFrameAt, now).TotalMilliseconds:0}");
                    lastFrameAt = now;
                }
                // The first frame only opens the rate window. Later frames are counted, and once a
                // window spans at least a second, fps = frames / elapsed. Example: 30 frames after
                // the opening one over 1.0 s gives 30.
                if (windowStart == 0)
                {
                    windowStart = now;
                }
                else
                {
                    frames++;
                    var elapsed = Stopwatch.GetElapsedTime(windowStart, now).TotalSeconds;
                    if (elapsed >= 1)
                    {
                        // fps stays null until the first full window, so early frames carry no
                        // rate.
                        fps = frames / elapsed;
                        if (isScreen && now >= nextDiagnosticAt)
                        {
                            ScreenShareDiagnostics.Write($"receive track={track.Sid} size={frameEvent.Frame.Width}x{frameEvent.Frame.Height} decoded_callback_fps={fps:0.0} sample_s={elapsed:0.00}");
                            // Screen receive diagnostics repeat at most every five seconds.
                            nextDiagnosticAt = now + 5 * Stopwatch.Frequency;
                        }
                        frames = 0;
                        windowStart = now;
                    }
                }
                var frame = frameEvent.Frame;
                // A cancelled receiver stops before raising a frame for a view that no longer
                // wants it.
                if (cancellationToken.IsCancellationRequested) break;
                VideoFrameReceived?.Invoke(new NativeVideoFrame(
                    track.Sid,
                    source.Name,
                    isScreen,
                    frame.Width,
                    frame.Height,
                    frame.DataBytes,
                    fps,
                    now));
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            if (isScreen)
                ScreenShareDiagnostics.Write($"receive_error track={track.Sid} error={exception.GetType().Name} code={exception.HResult:X8}");
            Error?.Invoke("Ошибка входящего видео: " + exception.Message);
        }
        finally
        {
            if (isScreen)
                ScreenShareDiagnostics.Write($"receive_end track={track.Sid} had_frames={lastFrameAt != 0} cancelled={cancellationToken.IsCancellationRequested}");
            // The key-value TryRemove succeeds only if this receiver is still registered. If
            // RemoveRemoteVideo already removed and disposed it, nothing happens here.
            if (_remoteVideo.TryRemove(new KeyValuePair<string, RemoteVideo>(track.Sid, receiver)))
                receiver.Cancellation.Dispose();
        }
    }


    /// <summary>
    /// A given track limits removal to that exact track object, and the key-value TryRemove guards
    /// against a replacement made in between. It cancels the receiver loop, then disposes its token
    /// source.
    /// </summary>
    private void RemoveRemoteVideo(string sid, RemoteVideoTrack? track = null)
    {
        if (!_remoteVideo.TryGetValue(sid, out var remote) || track is not null && !ReferenceEquals(remote.Track, track) ||
            !_remoteVideo.TryRemove(new KeyValuePair<string, RemoteVideo>(sid, remote))) return;
        remote.Cancellation.Cancel();
        remote.Cancellation.Dispose();
    }
    /// <summary>
    /// Same rules as RemoveRemoteVideo, and it also takes the input out of the mixer it was added
    /// to.
    /// </summary>
    private void RemoveRemoteAudio(string sid, RemoteAudioTrack? track = null)
    {
        if (!_remoteAudio.TryGetValue(sid, out var audio) || track is not null && !ReferenceEquals(audio.Track, track) ||
            !_remoteAudio.TryRemove(new KeyValuePair<string, RemoteAudio>(sid, audio))) return;
        audio.Cancellation.Cancel();
        audio.Mixer.RemoveMixerInput(audio.Input);
        audio.Cancellation.Dispose();
    }

    /// <summary>
    /// Publishes the microphone the first time. It then enables only if connected, with a capture
    /// and a track, and if the gate allows it. Otherwise it mutes and reports off. Example: a gate
    /// returning false leaves the track muted and the flag false. Publish errors propagate.
    /// </summary>
    public async Task SetMicrophoneEnabledAsync(bool enabled)
    {
        if (enabled && _microphoneTrack is null) await PublishMicrophoneAsync();
        enabled = enabled &&
            IsConnected &&
            _capture is not null &&
            _microphoneTrack is not null &&
            (MicrophoneGate?.Invoke() != false);
        if (enabled) _microphoneTrack?.Unmute();
        else _microphoneTrack?.Mute();
        _microphoneEnabled = enabled;
        if (!enabled) ResetLocalSpeaking();
        StatusChanged?.Invoke(enabled ? "Микрофон включён" : "Микрофон выключен");
    }

    /// <summary>
    /// Runs under the lifecycle semaphore and returns early if the microphone is already published
    /// or no session, participant or capture exists. Publishing has a six-second timeout.
    /// </summary>
    private async Task PublishMicrophoneAsync()
    {
        await _lifecycle.WaitAsync();
        try
        {
            if (_microphoneTrack is not null || !IsConnected || _localParticipant is not { } participant || _capture is null)
                return;
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(6));
            var source = new AudioSource(48_000, 1, 100);
            LocalAudioTrack? track = null;
            try
            {
                track = LocalAudioTrack.Create("microphone", source);
                // Published muted, so nothing is heard until SetMicrophoneEnabledAsync unmutes it.
                track.Mute();
                await participant.PublishTrackAsync(track, new TrackPublishOptions
                {
                    Source = TrackSource.SourceMicrophone,
                    Dtx = true,
                    Red = true,
                }, timeout.Token);
            }
            catch
            {
                track?.Dispose();
                source.Dispose();
                throw;
            }
            // The source is stored only after publishing succeeds, so CaptureData starts sending
            // frames only then.
            _microphoneSource = source;
            _microphoneTrack = track;
        }
        finally { _lifecycle.Release(); }
    }

    /// <summary>
    /// Completes synchronously. New playback devices and ConsumeAudioAsync both read IsDeafened, so
    /// the setting also covers devices opened later.
    /// </summary>
    public Task SetDeafenedAsync(bool deafened)
    {
        IsDeafened = deafened;
        // Clear anything already queued so it is not played after undeafening.
        if (deafened) foreach (var remote in _remoteAudio.Values) remote.Buffer.ClearBuffer();
        if (_playback is not null) _playback.Volume = deafened ? 0 : 1;
        StatusChanged?.Invoke(deafened ? "Звук участников выключен" : "Звук участников включён");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Does nothing when the camera is already in the requested state. This path does not take the
    /// lifecycle semaphore.
    /// </summary>
    public async Task SetCameraEnabledAsync(bool enabled)
    {
        if (enabled == IsCameraEnabled) return;
        if (!enabled)
        {
            await StopCameraAsync();
            return;
        }
        var participant = _localParticipant ?? throw new InvalidOperationException("Сначала войди в комнату.");
        StatusChanged?.Invoke("Подключаем веб-камеру…");
        var capture = await Task.Run(() =>
        {
            // Prefer DirectShow so the selected physical camera is opened
            // directly; fall back to Media Foundation.
            var candidate = new VideoCapture(_settings.CameraDevice, VideoCaptureAPIs.DSHOW);
            if (!candidate.IsOpened())
            {
                candidate.Dispose();
                candidate = new VideoCapture(_settings.CameraDevice, VideoCaptureAPIs.MSMF);
            }
            if (!candidate.IsOpened())
            {
                candidate.Dispose();
                throw new InvalidOperationException("Веб-камера не найдена или занята другим приложением.");
            }
            // These are requests to the driver. The real frame size is learned from the first
            // frame.
            candidate.Set(VideoCaptureProperties.FourCC, VideoWriter.FourCC('M', 'J', 'P', 'G'));
            candidate.Set(VideoCaptureProperties.FrameWidth, _settings.CameraWidth);
            candidate.Set(VideoCaptureProperties.FrameHeight, _settings.CameraHeight);
            candidate.Set(VideoCaptureProperties.Fps, _settings.CameraFps);
            return candidate;
        });
        using var first = new Mat();
        if (!capture.Read(first) || first.Empty())
        {
            capture.Dispose();
            throw new InvalidOperationException("Камера открылась, но не выдала видеокадр.");
        }
        // Scales down to fit the configured box but never up, keeping the aspect ratio. Example: a
        // 1280x720 camera with a 640x480 setting gives scale min(0.5, 0.667) = 0.5, so 640x360.
        var scale = Math.Min(1d, Math.Min((double)_settings.CameraWidth / first.Width, (double)_settings.CameraHeight / first.Height));
        // Sizes are rounded down to even numbers, at least 2. Example: 641 becomes 640.
        var width = Math.Max(2, ((int)Math.Round(first.Width * scale) / 2) * 2);
        var height = Math.Max(2, ((int)Math.Round(first.Height * scale) / 2) * 2);
        _cameraCapture = capture;
        _cameraSource = new VideoSource(width, height, false);
        _cameraTrack = LocalVideoTrack.Create("camera", _cameraSource);
        try
        {
            await participant.PublishTrackAsync(_cameraTrack, new TrackPublishOptions
            {
                Source = TrackSource.SourceCamera,
                Simulcast = false,
                VideoCodec = VideoCodec.H264,
                VideoEncoding = new VideoEncodingOptions
                {
                    MaxBitrate = (uint)(_settings.CameraBitrateKbps * 1000),
                    MaxFramerate = (uint)_settings.CameraFps,
                },
            });
        }
        catch
        {
            // On a publish failure, the track, source and device are all released, so
            // IsCameraEnabled stays false.
            _cameraTrack.Dispose();
            _cameraTrack = null;
            _cameraSource.Dispose();
            _cameraSource = null;
            capture.Dispose();
            _cameraCapture = null;
            throw;
        }
        _cameraCancellation = new CancellationTokenSource();
        // The loop runs on the thread pool and is awaited by StopCameraAsync.
        _cameraCaptureTask = Task.Run(() => CaptureCameraAsync(width, height, _cameraCancellation.Token));
        var delivered = capture.Get(VideoCaptureProperties.Fps);
        // The status reports the driver's frame rate, capped at 60, or 60 when the driver reports
        // none.
        StatusChanged?.Invoke($"Камера запущена · {first.Width}×{first.Height} · {(delivered > 0 ? Math.Min(60d, Math.Round(delivered)) : 60d)} FPS");
    }

    /// <summary>
    /// Reads frames, resizes with area interpolation when needed, converts BGR to BGRA, sends each
    /// frame and previews about five per second. It retries every 20 ms while reads fail, and any
    /// other error is reported and ends the loop.
    /// </summary>
    private async Task CaptureCameraAsync(int width, int height, CancellationToken cancellationToken)
    {
        using var source = new Mat();
        using var resized = new Mat();
        using var bgra = new Mat();
        var nextPreviewAt = Stopwatch.GetTimestamp();
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                if (_cameraCapture?.Read(source) is not true || source.Empty())
                {
                    await Task.Delay(20, cancellationToken);
                    continue;
                }
                var frame = source;
                if (source.Width != width || source.Height != height)
                {
                    Cv2.Resize(source, resized, new OpenCvSharp.Size(width, height), interpolation: InterpolationFlags.Area);
                    frame = resized;
                }
                Cv2.CvtColor(frame, bgra, ColorConversionCodes.BGR2BGRA);
                // Each frame gets a fresh array, so the array passed to the preview event is never
                // overwritten by the next capture.
                var buffer = new byte[width * height * 4];
                // With no row padding a single copy is enough. Otherwise rows are copied one at a
                // time, skipping the padding.
                if (bgra.Step() == width * 4)
                {
                    Marshal.Copy(bgra.Data, buffer, 0, buffer.Length);
                }
                else
                {
                    for (var y = 0; y < height; y++)
                        Marshal.Copy(bgra.Data + y * (int)bgra.Step(), buffer, y * width * 4, width * 4);
                }
                _cameraSource?.CaptureFrame(new LiveKit.Rtc.VideoFrame(width, height, VideoBufferType.Bgra, buffer),
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000L);
                var now = Stopwatch.GetTimestamp();
                if (now >= nextPreviewAt)
                {
                    LocalCameraFrameReceived?.Invoke(new NativeVideoFrame("local-camera", "Вы", false, width, height, buffer));
                    nextPreviewAt = now + Stopwatch.Frequency / 5;
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception exception)
            {
                Error?.Invoke("Ошибка камеры: " + exception.Message);
                break;
            }
        }
    }

    /// <summary>
    /// Cancels and awaits the loop before releasing the device, so no Read runs on a released
    /// capture. Unpublish errors are ignored, and the status is raised even if no camera was
    /// running.
    /// </summary>
    private async Task StopCameraAsync()
    {
        _cameraCancellation?.Cancel();
        if (_cameraCaptureTask is not null)
        {
            try { await _cameraCaptureTask; }
            catch (OperationCanceledException) { }
        }
        _cameraCancellation?.Dispose();
        _cameraCancellation = null;
        _cameraCaptureTask = null;
        _cameraCapture?.Release();
        _cameraCapture?.Dispose();
        _cameraCapture = null;
        var track = _cameraTrack;
        _cameraTrack = null;
        if (track is not null && _localParticipant is not null && !string.IsNullOrEmpty(track.Sid))
        {
            try { await _localParticipant.UnpublishTrackAsync(track.Sid); }
            catch { }
        }
        track?.Dispose();
        _cameraSource?.Dispose();
        _cameraSource = null;
        StatusChanged?.Invoke("Камера остановлена");
    }

    public Task SetScreenShareEnabledAsync(bool enabled, bool includeAudio) => ChangeScreenShareAsync(enabled, includeAudio, null);

    internal Task StartWindowShareAsync(Windows.Graphics.Capture.GraphicsCaptureItem item, bool includeAudio)
        => ChangeScreenShareAsync(true, includeAudio, item);

    /// <summary>
    /// Runs under the lifecycle semaphore. A request matching the current state is ignored, so
    /// starting a window share while already sharing does nothing.
    /// </summary>
    private async Task ChangeScreenShareAsync(bool enabled, bool includeAudio, Windows.Graphics.Capture.GraphicsCaptureItem? window)
    {
        await _lifecycle.WaitAsync();
        try
        {
        if (enabled == IsScreenSharing) return;
        if (enabled) await PublishScreenShareAsync(includeAudio, window);
        else await StopScreenShareAsync();
        }
        finally { _lifecycle.Release(); }
    }

    /// <summary>
    /// Sizes the output from the selected monitor or window, publishes the track, then starts
    /// capture and optional loopback audio. A loopback audio failure leaves the video running and
    /// adds a warning to the status.
    /// </summary>
    private async Task PublishScreenShareAsync(bool includeAudio, Windows.Graphics.Capture.GraphicsCaptureItem? window)
    {
        var participant = _localParticipant ?? throw new InvalidOperationException("Сначала войди в комнату.");
        var display = window is null ? SelectDisplay(_settings.DisplayId) : null;
        var screenWidth = display?.Width ?? window!.Size.Width;
        var screenHeight = display?.Height ?? window!.Size.Height;
        if (screenWidth <= 0 || screenHeight <= 0) throw new InvalidOperationException("Windows не вернул размер источника.");
        // Example: 3440x1440 with a 1920x1080 limit gives scale min(0.558, 0.75) = 0.558, so
        // 1920x804 after even rounding. Sources smaller than the limit keep their size.
        var screenScale = Math.Min(1d, Math.Min(
            (double)_settings.ScreenWidth / screenWidth,
            (double)_settings.ScreenHeight / screenHeight));
        var width = Math.Max(2, ((int)Math.Round(screenWidth * screenScale) / 2) * 2);
        var height = Math.Max(2, ((int)Math.Round(screenHeight * screenScale) / 2) * 2);
        _screenSource = new VideoSource(width, height, true);
        _screenTrack = LocalVideoTrack.Create("screen", _screenSource);
        // Monitors are published as H.264, single windows as VP8.
        var codec = window is null ? VideoCodec.H264 : VideoCodec.Vp8;
        var publishStartedAt = Stopwatch.GetTimestamp();
        ScreenShareDiagnostics.Write($"publish_start size={width}x{height} target_fps={_settings.ScreenFps}");
        try
        {
            await participant.PublishTrackAsync(_screenTrack, new TrackPublishOptions
            {
                Source = TrackSource.SourceScreenshare,
                Simulcast = false,
                VideoCodec = codec,
                VideoEncoding = new VideoEncodingOptions
                {
                    MaxBitrate = (uint)(_settings.ScreenBitrateKbps * 1000),
                    MaxFramerate = (uint)_settings.ScreenFps,
                },
            });
        }
        catch (Exception exception)
        {
            ScreenShareDiagnostics.Write($"publish_error elapsed_ms={Stopwatch.GetElapsedTime(publishStartedAt).TotalMilliseconds:0} error={exception.GetType().Name} code={exception.HResult:X8}");
            // A failed publish leaves no track or source, so IsScreenSharing stays false.
            _screenTrack.Dispose();
            _screenTrack = null;
            _screenSource.Dispose();
            _screenSource = null;
            throw;
        }
        // Saved so SwitchScreenMonitorAsync can restart capture with the same output size and
        // rate.
        _screenCaptureFormat = (width, height, _settings.ScreenFps);
        ScreenShareDiagnostics.Write($"publish track={_screenTrack.Sid} source={screenWidth}x{screenHeight} size={width}x{height} target_fps={_settings.ScreenFps} max_kbps={_settings.ScreenBitrateKbps} codec={codec}");
        StartScreenCapture(display, window);
        string? audioWarning = null;
        _screenAudioStatus = includeAudio ? "подключаем" : "выключен";
        if (includeAudio)
        {
            // On failure, StopScreenAudioAsync clears any half-built audio state while the video
            // track stays published.
            try { await StartScreenAudioAsync(participant); }
            catch (Exception exception)
            {
                await StopScreenAudioAsync();
                audioWarning = exception.Message;
                _screenAudioStatus = "ошибка: " + exception.Message;
            }
        }
        if (IsScreenAudioSharing) _screenAudioStatus = "включён";
        StatusChanged?.Invoke(audioWarning is null
            ? IsScreenAudioSharing
                ? $"Экран {width}×{height} · цель {_settings.ScreenFps} FPS · системный звук включён"
                : $"Демонстрация {width}×{height} · цель {_settings.ScreenFps} FPS"
            : $"Экран {width}×{height} · видео работает · системный звук не запущен: {audioWarning}");
    }

    /// <summary>
    /// Captures the default render device in loopback and publishes it as 48 kHz stereo with DTX
    /// off. On a publish failure the track, source and capture are released. The buffer keeps the
    /// device's own format, and the resampler turns it into 48 kHz.
    /// </summary>
    private async Task StartScreenAudioAsync(LocalParticipant participant)
    {
        var capture = new WasapiLoopbackCapture();
        if (capture.WaveFormat.Channels < 1)
        {
            capture.Dispose();
            throw new InvalidOperationException("Windows не вернул каналы системного звука.");
        }
        _screenAudioSource = new AudioSource(48_000, 2, 100);
        _screenAudioTrack = LocalAudioTrack.Create("screen-audio", _screenAudioSource);
        try
        {
            await participant.PublishTrackAsync(_screenAudioTrack, new TrackPublishOptions
            {
                Source = TrackSource.SourceScreenshareAudio,
                Dtx = false,
                Red = true,
            });
        }
        catch
        {
            _screenAudioTrack.Dispose();
            _screenAudioTrack = null;
            _screenAudioSource.Dispose();
            _screenAudioSource = null;
            capture.Dispose();
            throw;
        }
        _screenAudioBuffer = new BufferedWaveProvider(capture.WaveFormat)
        {
            DiscardOnBufferOverflow = true,
        };
        _screenAudioResampler = new WdlResamplingSampleProvider(_screenAudioBuffer.ToSampleProvider(), 48_000);
        // The handlers are attached before recording starts, so the first callback already finds
        // the buffer and resampler in place.
        capture.DataAvailable += CaptureScreenAudio;
        capture.RecordingStopped += ScreenAudioStopped;
        _screenAudioCapture = capture;
        capture.StartRecording();
    }

    /// <summary>
    /// Appends the loopback bytes, then sends whole 20 ms chunks as 16-bit stereo. A teardown in
    /// progress leaves the fields null, and the callback returns.
    /// </summary>
    private void CaptureScreenAudio(object? sender, WaveInEventArgs args)
    {
        lock (_screenAudioGate)
        {
            var buffer = _screenAudioBuffer;
            var resampler = _screenAudioResampler;
            var source = _screenAudioSource;
            if (buffer is null || resampler is null || source is null) return;
            buffer.AddSamples(args.Buffer, 0, args.BytesRecorded);
            var inputChannels = resampler.WaveFormat.Channels;
            // 960 frames is 20 ms at 48 kHz, multiplied by the input channel count.
            var floats = new float[960 * inputChannels];
            // Emit complete 20 ms chunks instead of every partial read.
            while (buffer.BufferedDuration >= TimeSpan.FromMilliseconds(20))
            {
                var read = resampler.Read(floats);
                // Stops if the resampler yields nothing, even when enough duration seems buffered.
                if (read <= 0) break;
                // The read count is in samples across all channels, so dividing by the channel
                // count gives frames.
                var frames = read / inputChannels;
                var pcm = new short[frames * 2];
                for (var i = 0; i < frames; i++)
                {
                    var offset = i * inputChannels;
                    var left = floats[offset];
                    // Mono input is copied to both sides. With more than two channels, the average
                    // of channels 2 and up is mixed in at 20%. Example: 6 channels gives left =
                    // 0.8 L + 0.2 times the mean of four channels.
                    var right = inputChannels > 1 ? floats[offset + 1] : left;
                    if (inputChannels > 2)
                    {
                        var center = 0f;
                        for (var channel = 2; channel < inputChannels; channel++) center += floats[offset + channel];
                        center /= inputChannels - 2;
                        left = left * 0.8f + center * 0.2f;
                        right = right * 0.8f + center * 0.2f;
                    }
                    pcm[i * 2] = FloatToPcm16(left);
                    pcm[i * 2 + 1] = FloatToPcm16(right);
                }
                source.CaptureFrame(new AudioFrame(pcm, 48_000, 2, frames));
            }
        }
    }

    /// <summary>
    /// Scales by 32767 and clamps. Example: 1.2 becomes 39320 and is clamped to 32767, while -1.0
    /// gives -32767.
    /// </summary>
    private static short FloatToPcm16(float sample) => (short)Math.Clamp(sample * short.MaxValue, short.MinValue, short.MaxValue);
    private void ScreenAudioStopped(object? sender, StoppedEventArgs args)
    {
        // Only errored stops are reported. StopScreenAudioAsync detaches this handler before
        // stopping on purpose.
        if (args.Exception is not null) Error?.Invoke("Системный звук демонстрации остановлен: " + args.Exception.Message);
    }

    /// <summary>
    /// Picks a backend (WGC for a window, DXGI or DIB for a monitor at native size, or GDI bitmaps
    /// when scaling or when DIB fails) that writes BGRA into one reused array. It sends every frame
    /// to LiveKit with a monotonic timestamp, throttles the preview, measures rates each second and
    /// paces itself at the target fps.
    /// </summary>
    private void CaptureScreen(int sourceX, int sourceY, int sourceWidth, int sourceHeight,
        int width, int height, int fps, Windows.Graphics.Capture.GraphicsCaptureItem? window,
        CancellationToken cancellationToken)
    {
        // A steady Stopwatch-based clock refuses to schedule more frames
        // than the configured FPS.
        using var clock = new ScreenFrameClock(cancellationToken);
        using var windowCapture = window is null ? null : new WindowScreenCapture(window);
        DirectScreenCapture? directCapture = null;
        // Direct capture is used only when the monitor needs no scaling. A Win32 failure falls
        // back to the GDI bitmap path.
        if (window is null && sourceWidth == width && sourceHeight == height)
        {
            try { directCapture = new DirectScreenCapture(width, height); }
            catch (System.ComponentModel.Win32Exception exception)
            {
                ScreenShareDiagnostics.Write($"capture_fallback track={_screenTrack?.Sid} win32={exception.NativeErrorCode}");
            }
        }
        using var dibCapture = directCapture;
        // The native-size GDI bitmap exists only for monitor capture without DIB, and frameBitmap
        // is added only when the output must be scaled.
        using var nativeCapture = window is null && dibCapture is null
            ? new Bitmap(sourceWidth, sourceHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb) : null;
        using var frameBitmap = window is not null || sourceWidth == width && sourceHeight == height
            ? null : new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var captureGraphics = nativeCapture is null ? null : Graphics.FromImage(nativeCapture);
        using var graphics = frameBitmap is null ? null : Graphics.FromImage(frameBitmap);
        // SourceCopy makes the scaled draw overwrite the destination instead of blending with it.
        if (graphics is not null) graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
        var bitmap = frameBitmap ?? nativeCapture!;
        // Example: a 10,000,000-tick Stopwatch at 60 fps gives 166,667 ticks per frame.
        var frameDurationTicks = (long)Math.Round((double)Stopwatch.Frequency / fps);
        var nextTicks = Stopwatch.GetTimestamp();
        var presentationTimestamp = nextTicks;
        // Frame timestamps start at wall-clock microseconds and advance by Stopwatch time, so
        // clock jumps during the share do not affect them.
        var rtpTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000L;
        var sampleTicks = nextTicks;
        var submittedFrames = 0;
        var nextDiagnosticAt = nextTicks;
        var trackSid = _screenTrack?.Sid;
        var nextPreviewTicks = nextTicks;
        var previewFrameCap = 0;
        // BGRA is the color order returned by GDI/DXGI, so frames are
        // submitted without a conversion pass.
        var bufferFormat = VideoBufferType.Bgra;
        // Pinned only for window capture, because nativeFrame wraps this array's address directly
        // and needs it to stay fixed.
        var reusableFrame = GC.AllocateUninitializedArray<byte>(width * height * 4, pinned: window is not null);
        // Drawing through nativeGraphics writes straight into reusableFrame, with 4 bytes per
        // pixel and no row padding.
        using var nativeFrame = window is null ? null : new Bitmap(
            width,
            height,
            width * 4,
            System.Drawing.Imaging.PixelFormat.Format32bppRgb,
            Marshal.UnsafeAddrOfPinnedArrayElement(reusableFrame, 0));
        using var nativeGraphics = nativeFrame is null ? null : Graphics.FromImage(nativeFrame);
        var sourceArea = new Rectangle(sourceX, sourceY, sourceWidth, sourceHeight);
        DxgiScreenCapture? dxgi = null;
        if (dibCapture is not null)
        {
            // DXGI is tried only on top of a working DIB capture, so DIB remains available as a
            // fallback at runtime.
            try { dxgi = new DxgiScreenCapture(sourceArea, reusableFrame); }
            catch (Exception exception) when (exception is SharpGen.Runtime.SharpGenException or NotSupportedException)
            {
                ScreenShareDiagnostics.Write($"capture_fallback track={trackSid} dxgi_code={exception.HResult:X8}");
            }
        }
        using var dxgiResources = dxgi;
        var firstFrameLogged = false;
        var freshFrames = 0;
        var lastFreshTicks = 0L;
        var lastWindowFrameTicks = 0L;
        var captureTicks = 0L;
        var submitTicks = 0L;
        var previewTicks = 0L;
        var waitTicks = 0L;
        // The label chooses the branch below and appears in diagnostics. It can change from dxgi
        // to gdi-dib during the run.
        var backend = windowCapture is not null ? "wgc" : dxgi is not null ? "dxgi" :
            dibCapture is null ? "gdi-bitmap" : "gdi-dib";
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var captureStarted = Stopwatch.GetTimestamp();
                var freshFrame = true;
                if (windowCapture is not null)
                {
                    // A closed window ends the method, which completes the capture task and lets
                    // StopFinishedWindowShareAsync tear the share down.
                    if (windowCapture.Closed) return;
                    freshFrame = windowCapture.TryReadFrame(width, height, reusableFrame, nativeGraphics!);
                    if (windowCapture.Closed) return;
                    // With no new window frame, nothing is sent before the first frame or within a
                    // second of the last one sent. After that, the old buffer is sent again about
                    // once a second.
                    if (!freshFrame && (!firstFrameLogged || Stopwatch.GetElapsedTime(lastWindowFrameTicks, captureStarted) < TimeSpan.FromSeconds(1)))
                    {
                        nextTicks = captureStarted + frameDurationTicks;
                        clock.WaitUntil(nextTicks, cancellationToken);
                        continue;
                    }
                    lastWindowFrameTicks = captureStarted;
                }
                else if (backend == "dxgi")
                {
                    try
                    {
                        freshFrame = dxgi!.Capture(sourceArea, reusableFrame);
                        // An unchanged DXGI frame is still sent while the last fresh frame is
                        // under a second old. It is skipped before the first capture and after the
                        // screen has stayed still for over a second.
                        if (!freshFrame && (!firstFrameLogged || Stopwatch.GetElapsedTime(lastFreshTicks, captureStarted) > TimeSpan.FromSeconds(1)))
                        {
                            nextTicks = captureStarted + frameDurationTicks;
                            clock.WaitUntil(nextTicks, cancellationToken);
                            continue;
                        }
                    }
                    catch (SharpGen.Runtime.SharpGenException exception)
                    {
                        ScreenShareDiagnostics.Write($"capture_fallback track={trackSid} dxgi_code={exception.HResult:X8}");
                        // After a DXGI error, the rest of this run uses DIB, and the current frame
                        // is captured with it.
                        backend = "gdi-dib";
                        dibCapture!.Capture(sourceArea, reusableFrame);
                    }
                }
                else if (dibCapture is not null)
                {
                    dibCapture.Capture(sourceArea, reusableFrame);
                }
                else
                {
                    // The GDI path copies the screen, draws the cursor, scales into frameBitmap if
                    // needed, then copies the pixels into reusableFrame.
                    captureGraphics!.CopyFromScreen(sourceX, sourceY, 0, 0, sourceArea.Size, System.Drawing.CopyPixelOperation.SourceCopy);
                    ScreenCursor.Draw(captureGraphics, sourceArea);
                    graphics?.DrawImage(nativeCapture!, new Rectangle(0, 0, width, height));
                    var data = bitmap.LockBits(new Rectangle(0, 0, width, height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    try
                    {
                        if (data.Stride == width * 4)
                        {
                            Marshal.Copy(data.Scan0, reusableFrame, 0, reusableFrame.Length);
                        }
                        else
                        {
                            for (var y = 0; y < height; y++)
                                Marshal.Copy(data.Scan0 + y * data.Stride, reusableFrame, y * width * 4, width * 4);
                        }
                    }
                    finally { bitmap.UnlockBits(data); }
                }
                var captured = Stopwatch.GetTimestamp();
                if (freshFrame)
                {
                    freshFrames++;
                    lastFreshTicks = captured;
                }
                captureTicks += captured - captureStarted;
                // LiveKit copies this buffer on CaptureFrame, so it is reused.
                _screenSource?.CaptureFrame(new LiveKit.Rtc.VideoFrame(width, height, bufferFormat, reusableFrame),
                    rtpTimestamp + (long)((Stopwatch.GetTimestamp() - presentationTimestamp) * (1_000_000.0 / Stopwatch.Frequency)));
                var submitted = Stopwatch.GetTimestamp();
                submitTicks += submitted - captured;
                // Throttle only the UI preview; LiveKit still receives every
                // captured frame above.
                var fullScreenPreview = _fullScreenPreview;
                // The preview cap is min(fps, 60) in full-screen and 5 otherwise. A change to the
                // cap resets the schedule so the new rate starts now.
                var viewerFrameCap = fullScreenPreview ? Math.Min(fps, 60) : 5;
                if (viewerFrameCap != previewFrameCap)
                {
                    nextPreviewTicks = submitted;
                    previewFrameCap = viewerFrameCap;
                }
                // Full-screen at 60 fps or less previews every fresh frame, and otherwise previews
                // follow the schedule. The clone keeps the UI copy apart from the reused buffer.
                if (freshFrame && (fullScreenPreview && fps <= 60 || submitted >= nextPreviewTicks))
                {
                    LocalScreenFrameReceived?.Invoke(new NativeVideoFrame("local-screen", "Вы", true, width, height, (byte[])reusableFrame.Clone()));
                    var intervalTicks = (long)Math.Round((double)Stopwatch.Frequency / viewerFrameCap);
                    // Never let several overdue ticks make the next previews
                    // fire back to back.
                    nextPreviewTicks = Math.Max(nextPreviewTicks + intervalTicks, submitted);
                }
                previewTicks += Stopwatch.GetTimestamp() - submitted;
                submittedFrames++;
                if (!firstFrameLogged)
                {
                    ScreenShareDiagnostics.Write($"first_capture track={trackSid} delay_ms={Stopwatch.GetElapsedTime(presentationTimestamp).TotalMilliseconds:0}");
                    firstFrameLogged = true;
                }
                var tick = Stopwatch.GetTimestamp();
                var sample = (double)(tick - sampleTicks) / Stopwatch.Frequency;
                // Rates and timing sums are reported and reset about once per second.
                if (sample >= 1)
                {
                    var measured = submittedFrames / sample;
                    Volatile.Write(ref _screenSubmittedFps, measured);
                    Volatile.Write(ref _screenFpsMeasuredAt, tick);
                    if (tick >= nextDiagnosticAt)
                    {
                        // Turns summed ticks into average milliseconds per sent frame. Example: 60
                        // frames whose capture totals 0.3 s give prepare_ms 5.00.
                        var averageMs = 1000d / Stopwatch.Frequency / submittedFrames;
                        ScreenShareDiagnostics.Write($"capture track={trackSid} source={sourceWidth}x{sourceHeight} size={width}x{height} target_fps={fps} submitted_fps={measured:0.0} sample_s={sample:0.00} backend={backend} prepare_ms={captureTicks * averageMs:0.00} submit_ms={submitTicks * averageMs:0.00} preview_ms={previewTicks * averageMs:0.00} wait_ms={waitTicks * averageMs:0.00}");
                        ScreenShareDiagnostics.Write($"capture_fresh track={trackSid} fps={freshFrames / sample:0.0} repeated={submittedFrames - freshFrames}");
                        nextDiagnosticAt = tick + 5 * Stopwatch.Frequency;
                    }
                    StatusChanged?.Invoke($"Демонстрация {width}×{height} · захват {freshFrames / sample:0.0}/{fps} FPS · звук: {_screenAudioStatus}");
                    sampleTicks = tick;
                    submittedFrames = 0;
                    freshFrames = 0;
                    captureTicks = submitTicks = previewTicks = waitTicks = 0;
                }
                // Keep an anchored cadence when capture or encoding is fast,
                // but never try to catch up a stalled period with a burst of
                // immediate captures.
                nextTicks += frameDurationTicks;
                var waitStarted = Stopwatch.GetTimestamp();
                // Example: at 60 fps a 50 ms capture leaves nextTicks in the past, so it moves to
                // now. The next capture starts at once, and the missed periods are not replayed.
                if (waitStarted > nextTicks) nextTicks = waitStarted;
                clock.WaitUntil(nextTicks, cancellationToken);
                waitTicks += Stopwatch.GetTimestamp() - waitStarted;
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception exception)
            {
                // Any other error is logged and reported and ends the loop. The method then
                // returns normally rather than throwing.
                ScreenShareDiagnostics.Write($"capture_error track={trackSid} error={exception.GetType().Name} code={exception.HResult:X8}");
                Error?.Invoke("Ошибка захвата экрана: " + exception.Message);
                break;
            }
        }
    }

    /// <summary>
    /// Starts CaptureScreen on a dedicated long-running thread with the saved output format.
    /// Exceptions from a window share are logged and absorbed, so the watcher's await does not
    /// throw, and only window shares get that watcher.
    /// </summary>
    private void StartScreenCapture(NativeDisplaySource? display, Windows.Graphics.Capture.GraphicsCaptureItem? window = null)
    {
        var (width, height, fps) = _screenCaptureFormat;
        _screenCancellation = new CancellationTokenSource();
        var cancellationToken = _screenCancellation.Token;
        var size = window?.Size;
        _screenCaptureTask = Task.Factory.StartNew(
            () =>
            {
                try
                {
                    CaptureScreen(
                        display?.X ?? 0,
                        display?.Y ?? 0,
                        display?.Width ?? size!.Value.Width,
                        display?.Height ?? size!.Value.Height,
                        width,
                        height,
                        fps,
                        window,
                        cancellationToken);
                }
                catch (Exception exception) when (window is not null)
                {
                    ScreenShareDiagnostics.Write($"window_capture_error error={exception.GetType().Name} code={exception.HResult:X8}");
                }
            },
            CancellationToken.None,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);
        if (window is not null) _ = StopFinishedWindowShareAsync(_screenCaptureTask, cancellationToken);
    }

    /// <summary>
    /// Waits for a window capture to end, then stops the share unless a stop was already requested
    /// or a newer capture has replaced this one. A token cancelled or disposed by
    /// StopScreenCaptureAsync makes it quit without taking the semaphore.
    /// </summary>
    private async Task StopFinishedWindowShareAsync(Task captureTask, CancellationToken cancellationToken)
    {
        await captureTask;
        try { await _lifecycle.WaitAsync(cancellationToken); }
        catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException) { return; }
        try
        {
            if (cancellationToken.IsCancellationRequested || !ReferenceEquals(_screenCaptureTask, captureTask)) return;
            // Clearing the finished task first means the stop path does not await it again.
            _screenCaptureTask = null;
            await StopScreenShareAsync();
            WindowShareEnded?.Invoke();
        }
        finally { _lifecycle.Release(); }
    }

    /// <summary>
    /// Restarts capture on another monitor while keeping the published track and output size. A
    /// different aspect ratio is stretched to fit. If a window share was running, its watcher sees
    /// a newer task and leaves the share alone.
    /// </summary>
    public async Task SwitchScreenMonitorAsync(string displayId)
    {
        await _lifecycle.WaitAsync();
        try
        {
            if (_screenTrack is null) throw new InvalidOperationException("Демонстрация уже остановлена.");
            var display = EnumerateDisplays().FirstOrDefault(item => item.Id == displayId);
            if (display is null || display.Width <= 0 || display.Height <= 0)
                throw new InvalidOperationException("Выбранный монитор недоступен.");
            await StopScreenCaptureAsync();
            StartScreenCapture(display);
        }
        finally { _lifecycle.Release(); }
    }

    /// <summary>
    /// Cancels and awaits the capture task, then discards its token source.
    /// </summary>
    private async Task StopScreenCaptureAsync()
    {
        _screenCancellation?.Cancel();
        if (_screenCaptureTask is not null)
        {
            try { await _screenCaptureTask; }
            catch (OperationCanceledException) { }
        }
        _screenCancellation?.Dispose();
        _screenCancellation = null;
        _screenCaptureTask = null;
        // A stale measurement must not declare a restarted source live.
        Volatile.Write(ref _screenFpsMeasuredAt, 0);
    }

    /// <summary>
    /// Audio is stopped first, then capture, then the track is unpublished while the participant
    /// still exists. Unpublish errors are ignored, and the status is raised even if no share was
    /// running.
    /// </summary>
    private async Task StopScreenShareAsync()
    {
        await StopScreenAudioAsync();
        await StopScreenCaptureAsync();
        var track = _screenTrack;
        _screenTrack = null;
        if (track is not null && _localParticipant is not null && !string.IsNullOrEmpty(track.Sid))
        {
            try { await _localParticipant.UnpublishTrackAsync(track.Sid); }
            catch { }
        }
        track?.Dispose();
        _screenSource?.Dispose();
        _screenSource = null;
        StatusChanged?.Invoke("Демонстрация остановлена");
    }

    /// <summary>
    /// Detaches the handlers before stopping, so an intentional stop is not reported as an error.
    /// Buffer and resampler are nulled under the lock, so a callback in flight finishes first and
    /// later ones return.
    /// </summary>
    private async Task StopScreenAudioAsync()
    {
        var capture = _screenAudioCapture;
        _screenAudioCapture = null;
        if (capture is not null)
        {
            capture.DataAvailable -= CaptureScreenAudio;
            capture.RecordingStopped -= ScreenAudioStopped;
            try { capture.StopRecording(); }
            catch { }
            capture.Dispose();
        }
        lock (_screenAudioGate)
        {
            _screenAudioBuffer = null;
            _screenAudioResampler = null;
        }
        var audioTrack = _screenAudioTrack;
        _screenAudioTrack = null;
        if (audioTrack is not null && _localParticipant is not null && !string.IsNullOrEmpty(audioTrack.Sid))
        {
            try { await _localParticipant.UnpublishTrackAsync(audioTrack.Sid); }
            catch { }
        }
        audioTrack?.Dispose();
        _screenAudioSource?.Dispose();
        _screenAudioSource = null;
        // During a failed start the screen track still exists, so the caller's error status is not
        // overwritten here.
        if (_screenTrack is null) _screenAudioStatus = "выключен";
    }

    public async Task DisconnectAsync()
    {
        await _lifecycle.WaitAsync();
        try { await DisconnectCoreAsync(); }
        finally { _lifecycle.Release(); }
    }

    /// <summary>
    /// Clears _room under the publication lock first, so late SDK events fail their room checks.
    /// Camera and screen stop while _localParticipant is still set so they can unpublish. Remote
    /// receivers and devices close before the room disconnects, and the room is disposed even if
    /// disconnecting throws. Volume maps survive.
    /// </summary>
    private async Task DisconnectCoreAsync()
    {
        var room = _room;
        lock (_publicationGate)
        {
            _room = null;
            _publishedVideo.Clear();
            _viewedVideo.Clear();
        }
        await StopCameraAsync();
        await StopScreenShareAsync();
        var capture = _capture;
        _capture = null;
        CloseAudioDevice(capture);
        foreach (var trackId in _remoteAudio.Keys) RemoveRemoteAudio(trackId);
        foreach (var trackId in _remoteVideo.Keys) RemoveRemoteVideo(trackId);
        var playback = _playback;
        _playback = null;
        _mixer = null;
        CloseAudioDevice(playback);
        _localParticipant = null;
        if (room is not null)
        {
            try { await room.DisconnectAsync(); }
            finally { room.Dispose(); }
        }
        _microphoneTrack?.Dispose();
        _microphoneTrack = null;
        _microphoneSource?.Dispose();
        _microphoneSource = null;
        _microphoneEnabled = false;
        IsDeafened = false;
        ResetLocalSpeaking();
    }

    /// <summary>
    /// Computes the RMS of samples scaled to -1..1, with hysteresis: two loud buffers in a row
    /// start speaking and twelve quiet ones end it. Example: a steady amplitude of 655 gives about
    /// 0.02, which counts as loud.
    /// </summary>
    private void UpdateLocalSpeaking(short[] samples)
    {
        if (!IsMicrophoneEnabled || samples.Length == 0)
        {
            ResetLocalSpeaking();
            return;
        }

        double total = 0;
        foreach (var sample in samples)
        {
            var normalized = sample / 32768d;
            total += normalized * normalized;
        }
        var level = Math.Sqrt(total / samples.Length);
        if (level >= 0.018)
        {
            _speakingFrames++;
            _silentFrames = 0;
            if (_speakingFrames >= 2) SetLocalSpeaking(true);
        }
        else
        {
            _speakingFrames = 0;
            _silentFrames++;
            if (_silentFrames >= 12) SetLocalSpeaking(false);
        }
    }

    private void ResetLocalSpeaking()
    {
        _speakingFrames = 0;
        _silentFrames = 0;
        SetLocalSpeaking(false);
    }

    /// <summary>
    /// Raises LocalSpeakingChanged only on a real change.
    /// </summary>
    private void SetLocalSpeaking(bool speaking)
    {
        if (_localSpeaking == speaking) return;
        _localSpeaking = speaking;
        LocalSpeakingChanged?.Invoke(speaking);
    }

    /// <summary>
    /// After disposal the semaphore is gone, so later lifecycle calls throw
    /// ObjectDisposedException.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync();
        _lifecycle.Dispose();
    }

    /// <summary>
    /// Only device errors are swallowed. Other exceptions from Dispose still propagate.
    /// </summary>
    private static void CloseAudioDevice(IDisposable? device)
    {
        try { device?.Dispose(); }
        catch (Exception exception) when (MicrophoneInput.IsDeviceError(exception)) { }
    }

    /// <summary>
    /// An out-of-range index falls back to input device 0.
    /// </summary>
    private static int ValidInputDevice(int requested) =>
        requested >= 0 && requested < WaveIn.DeviceCount ? requested : 0;
    /// <summary>
    /// An out-of-range index falls back to -1, the default output device.
    /// </summary>
    private static int ValidOutputDevice(int requested) =>
        requested >= -1 && requested < WaveOut.DeviceCount ? requested : -1;

    /// <summary>
    /// Keeps the mixer the input was added to, so removal works even after _mixer has been cleared.
    /// </summary>
    private sealed record RemoteAudio(
        RemoteAudioTrack Track,
        CancellationTokenSource Cancellation,
        BufferedWaveProvider Buffer,
        VolumeSampleProvider Input,
        MixingSampleProvider Mixer,
        string ParticipantId,
        string ParticipantName,
        bool IsScreenAudio);

    private sealed record RemoteVideo(RemoteVideoTrack Track, CancellationTokenSource Cancellation);

    /// <summary>
    /// Id is the publication sid, the same key used by _publishedVideo and SetViewedVideo.
    /// </summary>
    internal sealed record RemoteVideoSource(string Id, string Name, bool IsScreen);

    private sealed record VideoPublication(
        RemoteTrackPublication Publication,
        RemoteVideoSource Source,
        string ParticipantId)
    {
        /// <summary>
        /// Mirrors the last subscription state asked of the SDK, and UpdateVideoSubscription
        /// reverts it on failure.
        /// </summary>
        public bool Requested { get; set; }
    }

    /// <summary>
    /// Matches the id, then falls back to the primary monitor, and throws only when neither is
    /// found. The primary monitor's id is "primary", as in the default settings.
    /// </summary>
    private static NativeDisplaySource SelectDisplay(string? id)
    {
        var displays = EnumerateDisplays();
        return displays.FirstOrDefault(display => display.Id == id)
            ?? displays.FirstOrDefault(display => display.IsPrimary)
            ?? throw new InvalidOperationException("Windows не вернул доступных мониторов.");
    }

    /// <summary>
    /// Collects every monitor whose info can be read. Monitor numbers follow list order, and size
    /// and origin come from the monitor rectangle. Example: left -1920 and right 0 gives X -1920
    /// and width 1920.
    /// </summary>
    private static IReadOnlyList<NativeDisplaySource> EnumerateDisplays()
    {
        var displays = new List<NativeDisplaySource>();
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (monitor, _, _, _) =>
        {
            var info = new MonitorInfoEx { Size = Marshal.SizeOf<MonitorInfoEx>() };
            if (!GetMonitorInfo(monitor, ref info)) return true;
            var index = displays.Count + 1;
            // Bit 1 of the flags is the primary-monitor flag.
            var primary = (info.Flags & 1) != 0;
            var friendly = DisplayFriendlyName(info.Device);
            displays.Add(new NativeDisplaySource(
                primary ? "primary" : info.Device,
                $"Монитор {index} · {friendly} · {info.Monitor.Right - info.Monitor.Left}×{info.Monitor.Bottom - info.Monitor.Top}{(primary ? " · основной" : "")}",
                info.Monitor.Left,
                info.Monitor.Top,
                info.Monitor.Right - info.Monitor.Left,
                info.Monitor.Bottom - info.Monitor.Top,
                primary));
            return true;
        }, IntPtr.Zero);
        return displays;
    }

    /// <summary>
    /// Uses the adapter description when Windows gives one, or else the device name without its
    /// leading "\\.\". Example: "\\.\DISPLAY2" becomes "DISPLAY2".
    /// </summary>
    private static string DisplayFriendlyName(string deviceName)
    {
        var device = new DisplayDevice { Size = Marshal.SizeOf<DisplayDevice>() };
        return EnumDisplayDevices(deviceName, 0, ref device, 0) && !string.IsNullOrWhiteSpace(device.DeviceString)
            ? device.DeviceString.Trim()
            : deviceName.Replace(@"\\.\", string.Empty, StringComparison.Ordinal);
    }

    /// <summary>
    /// Same layout as the Win32 RECT.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// Returning true continues the enumeration.
    /// </summary>
    private delegate bool MonitorEnumProc(IntPtr monitor, IntPtr hdc, IntPtr rect, IntPtr data);

    /// <summary>
    /// Same layout as Win32 MONITORINFOEX with a 32-character device name. Size must be set before
    /// GetMonitorInfo.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MonitorInfoEx
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect Work;
        public int Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Device;
    }

    /// <summary>
    /// Same layout as Win32 DISPLAY_DEVICE. Size must be set before EnumDisplayDevices.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayDevice
    {
        public int Size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceKey;
    }
}
