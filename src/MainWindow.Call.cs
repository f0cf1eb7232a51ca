/*
 * Runs the call side of the main window: joining and leaving rooms, peer arrivals and departures,
 * the deafen, camera and screen-share toggles, and the video strip with its main view and pop-out
 * window. Frames from the media layer can arrive off the UI thread, so they are queued per track
 * and flushed in one dispatcher pass that creates tiles, refreshes thumbnails and draws the
 * selected or popped-out track. Shared flags such as _joining, _connecting, _disconnecting and
 * _screenChanging turn away overlapping actions. After any change to the selected, hidden or
 * popped-out track, UpdateViewedVideo reports the tracks now on view to the media layer.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SyroTro.Native.Media;
using SyroTro.Native.Models;
using SyroTro.Native.Services;

namespace SyroTro.Native
{
public partial class MainWindow : Window
{
private async Task JoinRoomAsync(RoomInfo room)
{
    // Turns away a second join while a join, connect or disconnect is in progress, and ignores
    // clicks on the room that is already active.
    if (_joining || _connecting || _disconnecting || _activeRoomId == room.Id)
    {
        return;
    }

    // Any running audio test is stopped before the join is attempted, even if it is then refused
    // for lack of a server connection.
    StopAudioTest();

    if (!_signaling.IsConnected)
    {
        SettingsOverlay.Visibility = Visibility.Visible;
        ShowConnectionError("Сначала подключись к серверу SyroTro.");
        return;
    }

    try
    {
        _joining = true;
        RoomsHint.Text = "Входим в комнату…";
        // Guests always join as "Гость". Otherwise the account display name is used, falling back
        // to the saved preference name when it is null.
        var result = await _signaling.JoinRoomAsync(room.Id, !_guestServer ? _accounts.DisplayName ?? _preferences.DisplayName : "Гость");
        if (!result.Ok)
        {
            // A refusal leaves the previous room state untouched and only shows the server's
            // error, or a default text when the error is null.
            RoomsHint.Text = result.Error ?? "Сервер отклонил вход в комнату.";
            return;
        }

        if (result.Media == null)
        {
            throw new InvalidOperationException("Сервер не выдал нативную медиасессию.");
        }

        // The old room UI is cleared and media is configured from the current preferences before
        // connecting. If ConnectAsync throws, the catch block undoes both media and signaling.
        ResetActiveRoom("Подключаем медиасвязь…");
        _media.Configure(ToMediaSettings(_preferences));
        await _media.ConnectAsync(result.Media);

        // _activeRoomId is set only after media is connected. Until then OnPeerJoined and
        // OnPeerLeft ignore events, and the catch path never sees a half-joined room marked as
        // active.
        _activeRoomId = room.Id;
        _selfDisplayName = result.Self?.Name;
        _chatSenderId = result.Self?.Id;
        _participants.Clear();
        // Peers is replaced by an empty array when null, so the roster may start empty. The local
        // user is kept in the separate self fields and is not added here.
        foreach (var peer in result.Peers ?? Array.Empty<ParticipantInfo>())
        {
            _participants[peer.Id] = peer;
        }

        _chatMessages.Clear();
        RenderChat();
        ChatInput.IsEnabled = true;
        ChatSendButton.IsEnabled = true;
        ActiveRoomTitle.Text = room.Name;
        ActiveRoomSubtitle.Text = string.IsNullOrWhiteSpace(room.Topic) ? "В комнате" : room.Topic;
        CallStatusTitle.Text = "Вы в комнате";
        SetControlState(MicrophoneButton, _media.IsMicrophoneEnabled, _media.IsMicrophoneEnabled ? "Микрофон включён" : "Микрофон выключен");
        CallStatusText.Text = "Нативный голос подключён.";
        RoomsHint.Text = "Подключено к SyroTro";
        LeaveButton.IsEnabled = true;
        MicrophoneButton.IsEnabled = true;
        DeafenButton.IsEnabled = true;
        CameraTopButton.IsEnabled = true;
        CameraBottomButton.IsEnabled = true;
        ScreenShareTopButton.IsEnabled = true;
        _channelSounds.Play(ChannelSound.RoomJoined);
        RenderRooms();
        RenderParticipants();
        await StartCallAudioAsync();
    }
    catch (Exception exception)
    {
        // Cleanup failures are swallowed so that the original exception is the one shown to the
        // user.
        try
        {
            await _media.DisconnectAsync();
            await _signaling.LeaveRoomAsync();
        }
        catch
        {
        }

        // The media and the signaling room are gone, so no room is shown as joined.
        ResetActiveRoom(UserFacingError(exception));
        RoomsHint.Text = "Ошибка входа в комнату";
        ShowConnectionError(UserFacingError(exception));
    }
    finally
    {
        _joining = false;
        // The pending-invite offer is started without awaiting it, after every join attempt,
        // whether it succeeded, was refused or failed.
        _ = OfferPendingInviteAsync();
    }
}

private void OnPeerJoined(ParticipantInfo peer)
{
    if (_activeRoomId == null)
    {
        return;
    }

    // Indexing by id means a repeated join for the same id replaces the entry instead of adding a
    // duplicate.
    _participants[peer.Id] = peer;
    _channelSounds.Play(ChannelSound.ParticipantJoined);
    // The +1 adds the local user, who is not in _participants. With two peers already present, a
    // third joining shows 4.
    CallStatusText.Text = $"{peer.Name} вошёл в комнату · участников: {_participants.Count + 1}";
    RenderParticipants();
}

private void OnPeerLeft(string id)
{
    // Unknown ids are ignored, so a second leave event for the same peer plays no sound and leaves
    // the count unchanged.
    if (_activeRoomId == null || !_participants.Remove(id, out var disconnected))
    {
        return;
    }

    _channelSounds.Play(ChannelSound.ParticipantLeft);
    CallStatusText.Text = $"{disconnected.Name} вышел из комнаты · участников: {_participants.Count + 1}";
    RenderParticipants();
}

private async void DisconnectServer_Click(object sender, RoutedEventArgs e)
{
    if (_connecting || _disconnecting)
    {
        return;
    }

    _disconnecting = true;
    // Keep-alive pings are cancelled before the socket is closed.
    _pingCancellation?.Cancel();
    UpdateConnectionStatus("Отключаемся…", false);
    try
    {
        // Media is disconnected, and the leave sound played, only when a room is active. Any
        // failure is swallowed so the signaling disconnect still runs.
        if (_activeRoomId != null)
        {
            try
            {
                await _media.DisconnectAsync();
            }
            catch
            {
            }

            _channelSounds.Play(ChannelSound.RoomLeft);
        }

        await _signaling.DisconnectAsync();
    }
    catch
    {
    }
    finally
    {
        // The finally block resets the flag and the UI even when the disconnect throws, so the
        // window always ends in the disconnected state.
        _disconnecting = false;
        ResetActiveRoom("Отключено от сервера.");
        CallStatusTitle.Text = "Не подключено";
        UpdateConnectionStatus("Не подключено", false);
        _ = OfferPendingInviteAsync();
    }
}

private async void LeaveRoom_Click(object sender, RoutedEventArgs e)
{
    // Call audio stops first. Media then disconnects before the signaling leave, and failures in
    // either are ignored, so the local room state is reset regardless.
    StopCallAudio();
    try
    {
        await _media.DisconnectAsync();
        await _signaling.LeaveRoomAsync();
    }
    catch
    {
    }

    _channelSounds.Play(ChannelSound.RoomLeft);
    ResetActiveRoom("Ты покинул комнату.");
}

private Task HandleRemovedFromRoomAsync()
{
    return EndServerRoomAsync("Сервер удалил вас из комнаты.");
}

/// <summary>
/// Used when the server ends the room. Only the media side is disconnected here and no signaling
/// leave is sent.
/// </summary>
private async Task EndServerRoomAsync(string message)
{
    StopCallAudio();
    try
    {
        await _media.DisconnectAsync();
    }
    catch
    {
    }

    _channelSounds.Play(ChannelSound.RoomLeft);
    ResetActiveRoom(message);
}

private async void Deafen_Click(object sender, RoutedEventArgs e)
{
    try
    {
        // The new state is the inverse of the current one. The button shows "on" while sound is
        // not deafened, so its state is !deafened.
        var deafened = !_media.IsDeafened;
        await _media.SetDeafenedAsync(deafened);
        _channelSounds.Play(deafened ? ChannelSound.SoundDisabled : ChannelSound.SoundEnabled);
        SetControlState(DeafenButton, !deafened, deafened ? "Звук выключен" : "Звук включён");
    }
    catch (Exception exception)
    {
        ShowConnectionError(UserFacingError(exception));
    }
}

private async void ScreenShare_Click(object sender, RoutedEventArgs e)
{
    await OpenSourceOverlayAsync(false);
}

private async Task SetScreenStateAsync(
    bool enabled,
    global::Windows.Graphics.Capture.GraphicsCaptureItem? window = null,
    bool windowAudio = false)
{
    // Ignored while another screen change is running or when no room is active. The top button is
    // also disabled until the change finishes.
    if (_screenChanging || _activeRoomId == null)
    {
        return;
    }

    _screenChanging = true;
    ScreenShareTopButton.IsEnabled = false;
    // Set before sharing starts so that local screen frames arriving during the start are shown.
    // On failure it is reset to the real sharing state.
    _showingLocalScreen = enabled;
    try
    {
        if (window == null)
        {
            // With no window given, the whole screen is toggled, and screen audio is requested
            // only when enabling with the audio checkbox ticked. With a capture item, that window
            // is shared instead.
            await _media.SetScreenShareEnabledAsync(enabled, enabled && SourceScreenAudioCheck.IsChecked == true);
        }
        else
        {
            await _media.StartWindowShareAsync(window, windowAudio);
        }

        // Checked again after the await, because the room may have been left while sharing was
        // starting. The reported state comes from the media layer, not from the requested value.
        if (_activeRoomId != null)
        {
            await UpdateScreenShareStateAsync(_media.IsScreenSharing);
        }
    }
    catch (Exception exception)
    {
        _showingLocalScreen = _media.IsScreenSharing;
        CallStatusText.Text = "Не удалось запустить демонстрацию: " + exception.Message;
    }
    finally
    {
        _screenChanging = false;
        ScreenShareTopButton.IsEnabled = _activeRoomId != null;
    }
}

private async Task UpdateScreenShareStateAsync(bool enabled)
{
    _showingLocalScreen = enabled;
    ScreenShareTopText.Text = enabled ? "Остановить экран" : "Демонстрация";
    SetControlState(ScreenControlButton, enabled, enabled ? "Демонстрация включена" : "Демонстрация выключена");
    if (!enabled)
    {
        RemoveVideoSource("local-screen");
    }
    // Peer state: muted flag, null for the camera field, screen sharing, and screen audio, which
    // is reported only while sharing.
    await _signaling.SendPeerStateAsync(!_media.IsMicrophoneEnabled, null, enabled, enabled && _media.IsScreenAudioSharing);
}

private async void Camera_Click(object sender, RoutedEventArgs e)
{
    // Turning the camera on goes through the source overlay. Turning it off happens directly.
    if (!_media.IsCameraEnabled)
    {
        await OpenSourceOverlayAsync(true);
        return;
    }

    await SetCameraStateAsync(false);
}

private async Task SetCameraStateAsync(bool enabled)
{
    // Both camera buttons are disabled during the change and re-enabled in finally only if a room
    // is still active.
    CameraTopButton.IsEnabled = CameraBottomButton.IsEnabled = false;
    try
    {
        await _media.SetCameraEnabledAsync(enabled);
        CameraTopText.Text = enabled ? "Остановить камеру" : "Камера";
        SetControlState(CameraBottomButton, enabled, enabled ? "Камера включена" : "Камера выключена");
        if (!enabled)
        {
            RemoveVideoSource("local-camera");
        }
        await _signaling.SendPeerStateAsync(!_media.IsMicrophoneEnabled, enabled, _media.IsScreenSharing);
    }
    catch (Exception exception)
    {
        ShowConnectionError(UserFacingError(exception));
    }
    finally
    {
        CameraTopButton.IsEnabled = CameraBottomButton.IsEnabled = _activeRoomId != null;
    }
}

private void OnVideoFrameReceived(NativeVideoFrame frame)
{
    QueueVideoFrame(frame);
}

private void OnLocalScreenFrameReceived(NativeVideoFrame frame)
{
    // Local screen frames are dropped unless the local screen preview is currently wanted.
    if (!_showingLocalScreen)
    {
        return;
    }
    QueueVideoFrame(frame);
}

private void OnLocalCameraFrameReceived(NativeVideoFrame frame)
{
    if (!_media.IsCameraEnabled)
    {
        return;
    }
    QueueVideoFrame(frame);
}

private void QueueVideoFrame(NativeVideoFrame frame)
{
    // Only the newest frame per track is kept, so a slow UI thread skips frames instead of
    // building a backlog. The flag lets at most one flush be scheduled at a time.
    lock (_pendingVideoGate)
    {
        _pendingVideoFrames[frame.TrackId] = frame;
    }
    if (Interlocked.Exchange(ref _videoDispatchPending, 1) == 0)
    {
        Dispatcher.InvokeAsync(FlushVideoFrames, System.Windows.Threading.DispatcherPriority.Render);
    }
}

private void FlushVideoFrames()
{
    NativeVideoFrame[] frames;
    lock (_pendingVideoGate)
    {
        // The flag is cleared inside the lock that takes the snapshot, so a frame queued after
        // this point schedules its own flush.
        frames = _pendingVideoFrames.Values.ToArray();
        _pendingVideoFrames.Clear();
        Interlocked.Exchange(ref _videoDispatchPending, 0);
    }
    foreach (var frame in frames)
    {
        UpdateVideoSource(frame);
    }
    lock (_pendingVideoGate)
    {
        // Rechecked under the lock: another flush is scheduled only when frames are waiting and no
        // flush is already pending.
        if (_pendingVideoFrames.Count > 0 && Interlocked.Exchange(ref _videoDispatchPending, 1) == 0)
        {
            Dispatcher.InvokeAsync(FlushVideoFrames, System.Windows.Threading.DispatcherPriority.Render);
        }
    }
}

private void UpdateVideoSource(NativeVideoFrame frame)
{
    // Local tracks always pass. A remote frame is used only if its track is shown in the main view
    // or the pop-out and the media layer reports it as published.
    if (!frame.TrackId.StartsWith("local-", StringComparison.Ordinal)
        && ((frame.TrackId != MainViewedTrack() && frame.TrackId != PopoutViewedTrack())
            || !_media.IsVideoPublished(frame.TrackId)))
    {
        return;
    }
    var source = EnsureVideoSource(frame.TrackId, frame.ParticipantName, frame.IsScreen);
    source.Frame = frame;
    var now = Stopwatch.GetTimestamp();
    // Thumbnails are throttled to five per second. Frequency/5 ticks is 200 ms, for example
    // 2,000,000 ticks at a frequency of 10,000,000.
    if (now >= source.NextThumbnailAt)
    {
        WriteVideoFrame(source.Preview, frame);
        source.NextThumbnailAt = now + Stopwatch.Frequency / 5;
    }
    if (_selectedVideoTrackId == frame.TrackId && !_hiddenVideoTracks.Contains(frame.TrackId))
    {
        RenderSelectedVideo(frame);
    }
    if (_popoutTrackId == frame.TrackId && _videoPopoutImage != null)
    {
        WriteVideoFrame(_videoPopoutImage, frame);
    }
}

/// <summary>
/// Returns the existing tile for a track or builds a new strip button for it. The first tile
/// created while nothing is selected becomes the selection.
/// </summary>
private VideoSourceView EnsureVideoSource(string trackId, string name, bool isScreen)
{
    if (_videoSources.TryGetValue(trackId, out var existing))
    {
        return existing;
    }
    var image = new Image { Width = 116, Height = 65, Stretch = Stretch.UniformToFill };
    var label = trackId switch
    {
        "local-screen" => "Ваш экран",
        "local-camera" => "Ваша камера",
        _ => $"{name} · {(isScreen ? "демонстрация экрана" : "камера")}"
    };
    var content = new StackPanel();
    var preview = new Grid();
    preview.Children.Add(new TextBlock { Text = isScreen ? "Экран" : "Камера", VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center });
    preview.Children.Add(image);
    // The "Экран"/"Камера" text sits under the image inside the grid, so it stays visible until a
    // frame is drawn.
    content.Children.Add(new Border { Width = 118, Height = 67, Background = (Brush?)FindResource("InkBrush"), CornerRadius = new CornerRadius(8), ClipToBounds = true, Child = preview });
    content.Children.Add(new TextBlock { Text = label, FontSize = 8, Margin = new Thickness(1, 5, 1, 0), TextTrimming = TextTrimming.CharacterEllipsis });
    var button = new Button
    {
        Tag = trackId,
        Content = content,
        ToolTip = label,
        Width = 136,
        Margin = new Thickness(0, 0, 8, 0),
        Padding = new Thickness(8),
        BorderThickness = new Thickness(1)
    };
    button.Click += VideoSource_Click;
    VideoSourceStripPanel.Children.Add(button);
    var source = new VideoSourceView(button, image, name, isScreen);
    _videoSources[trackId] = source;
    VideoSourceStrip.Visibility = Visibility.Visible;
    if (_selectedVideoTrackId == null)
    {
        SelectVideoSource(trackId);
    }
    return source;
}

private void VideoSource_Click(object sender, RoutedEventArgs e)
{
    if (sender is Button { Tag: string trackId })
    {
        SelectVideoSource(trackId);
    }
}

private void SelectVideoSource(string trackId)
{
    if (!_videoSources.TryGetValue(trackId, out var source))
    {
        return;
    }
    _selectedVideoTrackId = trackId;
    // Selecting a track also un-hides it, so choosing a tile always resumes viewing it.
    _hiddenVideoTracks.Remove(trackId);
    StopWatchingText.Text = "Прекратить просмотр";
    foreach (var item in _videoSources)
    {
        // Only the selected tile gets the raised background and lime border. All others are reset
        // to the normal brushes.
        item.Value.Button.SetResourceReference(Control.BackgroundProperty,
            item.Key == trackId ? "PanelRaisedBrush" : "PanelBrush");
        item.Value.Button.SetResourceReference(Control.BorderBrushProperty,
            item.Key == trackId ? "LimeBrush" : "BorderBrush");
    }
    ShowSelectedVideo(source);
    UpdateViewedVideo();
}

private void ShowSelectedVideo(VideoSourceView source)
{
    var frame = source.Frame;
    // The last frame is drawn only if the track is not hidden and the frame is under 2 s old.
    // Frames with ReceivedAt of zero skip the age check. Otherwise the placeholder shows until new
    // frames come.
    if (frame != null && !_hiddenVideoTracks.Contains(frame.TrackId)
        && (frame.ReceivedAt == 0
            || Stopwatch.GetElapsedTime(frame.ReceivedAt) < TimeSpan.FromSeconds(2)))
    {
        RenderSelectedVideo(frame);
        return;
    }
    HideCurrentVideo();
    CallStatusText.Text = "Подключаем видео · " + source.Name;
}

private string? MainViewedTrack()
{
    // No track counts as viewed in the main window while it is minimized or the selected track is
    // hidden.
    return WindowState != WindowState.Minimized
        && _selectedVideoTrackId is { } trackId
        && !_hiddenVideoTracks.Contains(trackId)
        ? trackId
        : null;
}

private string? PopoutViewedTrack()
{
    // The pop-out counts only while it exists, is visible and is not minimized.
    if (_videoPopout is not { IsVisible: true } popout || popout.WindowState == WindowState.Minimized)
    {
        return null;
    }
    return _popoutTrackId;
}

private void UpdateViewedVideo()
{
    // Tells the media layer which tracks are on view. UpdateVideoSource uses the same two methods
    // to filter remote frames.
    _media.SetViewedVideo(MainViewedTrack(), PopoutViewedTrack());
}

private void RenderSelectedVideo(NativeVideoFrame frame)
{
    UpdateLocalScreenPreviewRate(frame.TrackId == "local-screen");
    _latestVideoFrame = frame;
    UpdateIncomingVideoStats();
    // The stats timer runs only for frames with a nonzero ReceivedAt. A zero value, as on
    // previews, stops it.
    if (frame.ReceivedAt != 0 && !_incomingVideoStatsTimer.IsEnabled)
    {
        _incomingVideoStatsTimer.Start();
    }
    if (frame.ReceivedAt == 0)
    {
        _incomingVideoStatsTimer.Stop();
    }
    WriteVideoFrame(RemoteVideoImage, frame);
    RemoteVideoImage.Visibility = Visibility.Visible;
    CallPlaceholder.Visibility = Visibility.Collapsed;
    RemoteVideoLabel.Visibility = Visibility.Visible;
    RemoteVideoLabelText.Text = frame.TrackId switch
    {
        "local-screen" => "Ваша демонстрация · предпросмотр",
        "local-camera" => "Ваша камера · предпросмотр",
        _ => $"{frame.ParticipantName} · {(frame.IsScreen ? "экран" : "камера")}"
    };
}

private void UpdateIncomingVideoStats()
{
    var frame = _latestVideoFrame;
    if (frame == null || frame.ReceivedAt == 0)
    {
        IncomingVideoStatsText.Visibility = Visibility.Collapsed;
        return;
    }
    string fpsText;
    // For example, a 1920×1080 frame at 29.97 fps under 2 s old reads "1920×1080 · 30 FPS",
    // because the format keeps at most one decimal.
    if (Stopwatch.GetElapsedTime(frame.ReceivedAt) >= TimeSpan.FromSeconds(2))
    {
        fpsText = "нет новых кадров";
    }
    else if (frame.IncomingFps is { } fps)
    {
        fpsText = $"{fps:0.#} FPS";
    }
    else
    {
        fpsText = "замер FPS…";
    }
    var text = $"{frame.Width}×{frame.Height} · {fpsText}";
    // The text is assigned only when it differs from the current text.
    if (IncomingVideoStatsText.Text != text)
    {
        IncomingVideoStatsText.Text = text;
    }
    IncomingVideoStatsText.Visibility = Visibility.Visible;
}

private static void WriteVideoFrame(Image target, NativeVideoFrame frame)
{
    // The bitmap is reused while the size matches and rebuilt on any resolution change. The stride
    // is four bytes per pixel, so a 1280-wide frame uses 5120-byte rows.
    if (target.Source is not WriteableBitmap bitmap
        || bitmap.PixelWidth != frame.Width || bitmap.PixelHeight != frame.Height)
    {
        target.Source = bitmap = new WriteableBitmap(frame.Width, frame.Height, 96, 96, PixelFormats.Bgra32, null);
    }
    bitmap.WritePixels(new Int32Rect(0, 0, frame.Width, frame.Height), frame.Bgra, frame.Width * 4, 0);
}

private void RemoveVideoSource(string trackId)
{
    // A queued frame for this track is dropped first. Otherwise the next flush would pass it to
    // UpdateVideoSource, and EnsureVideoSource would create the tile again.
    lock (_pendingVideoGate)
    {
        _pendingVideoFrames.Remove(trackId);
    }
    if (!_videoSources.Remove(trackId, out var source))
    {
        return;
    }
    VideoSourceStripPanel.Children.Remove(source.Button);
    _hiddenVideoTracks.Remove(trackId);
    VideoSourceStrip.Visibility = _videoSources.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    if (_popoutTrackId == trackId)
    {
        CloseVideoPopout();
    }
    if (_selectedVideoTrackId != trackId)
    {
        return;
    }
    _selectedVideoTrackId = null;
    // When the removed track was selected, another remaining tile is selected. If none remain, the
    // main view goes back to the placeholder.
    if (_videoSources.Keys.FirstOrDefault() is { } next)
    {
        SelectVideoSource(next);
    }
    else
    {
        HideCurrentVideo();
    }
    UpdateViewedVideo();
}

private void HideCurrentVideo()
{
    UpdateLocalScreenPreviewRate(false);
    _latestVideoFrame = null;
    _incomingVideoStatsTimer.Stop();
    UpdateIncomingVideoStats();
    RemoteVideoImage.Source = null;
    RemoteVideoImage.Visibility = Visibility.Collapsed;
    RemoteVideoLabel.Visibility = Visibility.Collapsed;
    CallPlaceholder.Visibility = Visibility.Visible;
}

private void ToggleChat_Click(object sender, RoutedEventArgs e)
{
    _chatVisible = !_chatVisible;
    ChatColumn.Width = _chatVisible ? new GridLength(278) : new GridLength(0);
    ChatPanel.Visibility = _chatVisible ? Visibility.Visible : Visibility.Collapsed;
    SetControlState(ChatControlButton, _chatVisible, _chatVisible ? "Скрыть чат" : "Открыть чат");
    if (_chatVisible && ChatInput.IsEnabled)
    {
        ChatInput.Focus();
    }
}

private void ToggleRemoteVideo_Click(object sender, RoutedEventArgs e)
{
    if (_selectedVideoTrackId is not { } trackId)
    {
        return;
    }
    // Add returns false when the track is already hidden, so the same button both hides and
    // resumes viewing.
    if (_hiddenVideoTracks.Add(trackId))
    {
        StopWatchingText.Text = "Возобновить просмотр";
        if (_popoutTrackId == trackId)
        {
            CloseVideoPopout();
        }
        HideCurrentVideo();
    }
    else
    {
        _hiddenVideoTracks.Remove(trackId);
        StopWatchingText.Text = "Прекратить просмотр";
        if (_videoSources.TryGetValue(trackId, out var source))
        {
            ShowSelectedVideo(source);
        }
    }
    UpdateViewedVideo();
}

private void OpenVideoPopout_Click(object sender, RoutedEventArgs e)
{
    if (_selectedVideoTrackId is not { } trackId
        || !_videoSources.TryGetValue(trackId, out var source))
    {
        return;
    }
    // Only one pop-out exists at a time. Any earlier one is closed before the new window is built.
    CloseVideoPopout();
    var image = new Image { Stretch = Stretch.Uniform };
    var popout = new Window
    {
        Title = $"SyroTro · {source.Name} · {(source.IsScreen ? "экран" : "камера")}",
        Width = 1000,
        Height = 620,
        MinWidth = 480,
        MinHeight = 300,
        Background = System.Windows.Media.Brushes.Black,
        Content = image,
        WindowStartupLocation = WindowStartupLocation.CenterOwner,
        Owner = this
    };
    _videoPopout = popout;
    _videoPopoutImage = image;
    _popoutTrackId = trackId;
    popout.Icon = Icon;
    popout.PreviewKeyDown += (_, args) =>
    {
        var isFullScreen = popout.WindowStyle == WindowStyle.None;
        // F11 toggles borderless full screen. Escape only leaves it, and other keys pass through
        // unhandled.
        if (args.Key != Key.F11
            && !(args.Key == Key.Escape && isFullScreen))
        {
            return;
        }
        // The state is set to Normal before the style changes. Full screen is then made by
        // maximizing the borderless window.
        popout.WindowState = WindowState.Normal;
        popout.WindowStyle = isFullScreen ? WindowStyle.SingleBorderWindow : WindowStyle.None;
        if (!isFullScreen)
        {
            popout.WindowState = WindowState.Maximized;
        }
        args.Handled = true;
    };
    UpdateLocalScreenPreviewRate(_latestVideoFrame?.TrackId == "local-screen");
    // Closing the pop-out by any path clears its fields and refreshes both the preview rate and
    // the viewed tracks.
    popout.Closed += (_, _) =>
    {
        _videoPopout = null;
        _videoPopoutImage = null;
        _popoutTrackId = null;
        UpdateLocalScreenPreviewRate(_latestVideoFrame?.TrackId == "local-screen");
        UpdateViewedVideo();
    };
    popout.StateChanged += (_, _) => UpdateViewedVideo();
    popout.IsVisibleChanged += (_, _) => UpdateViewedVideo();
    if (source.Frame != null)
    {
        // The last known frame is drawn at once, so the window does not open blank while it waits
        // for the next frame.
        WriteVideoFrame(image, source.Frame);
    }
    popout.Show();
    UpdateViewedVideo();
}

private void CloseVideoPopout()
{
    var popout = _videoPopout;
    // The fields are cleared before Close, so this window's Closed handler and any frames arriving
    // meanwhile already see no pop-out.
    _videoPopout = null;
    _videoPopoutImage = null;
    _popoutTrackId = null;
    popout?.Close();
}

private void UpdateLocalScreenPreviewRate(bool inMainView)
{
    // Full-screen preview is requested while the local screen is in the main view or in the
    // pop-out.
    _media.SetFullScreenPreview(inMainView || _popoutTrackId == "local-screen");
}
}
}
