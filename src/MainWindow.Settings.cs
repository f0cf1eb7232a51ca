/*
 * Handles the window's settings and media-source screens: a short audio device test, device
 * discovery that fills the pickers, saving media and sound preferences, the camera, monitor and
 * window source overlay, themes, and connecting to a server. Every setting change replaces the
 * immutable _preferences record with a `with` copy and then persists it through
 * SavePreferencesQuietly. Media changes also pass the record through ToMediaSettings into
 * _media.Configure, which caps quality on the guest server. The main settings pickers and the
 * source overlay pickers are copied into each other on save, so both views show the same choice.
 */
using SyroTro.Native.Models;
using SyroTro.Native.Media;
using SyroTro.Native.Services;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Orientation = System.Windows.Controls.Orientation;

namespace SyroTro.Native;

public partial class MainWindow
{
    /// <summary>
    /// Runs at most one device test at a time: a microphone loopback that stops after 20 seconds,
    /// or a speaker tone that stops after 2 seconds. A failure to open the device is reported in
    /// AudioTestStatus instead of being thrown.
    /// </summary>
    private void StartAudioTest(bool microphone)
    {
        // Stopping first also detaches the timer's Tick handler, so the handler added below is
        // never attached twice.
        StopAudioTest();
        // A microphone loopback is refused while a room is active or being joined; the speaker
        // tone is still allowed.
        if (microphone && (_activeRoomId != null || _joining))
        {
            AudioTestStatus.Text = "Выйди из комнаты, чтобы проверить микрофон.";
            return;
        }
        try
        {
            // The variable is declared before construction so the failure callback can compare
            // against this exact instance.
            AudioDeviceTest? test = null;
            test = new AudioDeviceTest(
                ParseDevice(MicrophonePicker.SelectedValue),
                ParseDevice(SpeakerPicker.SelectedValue ?? -1),
                microphone,
                failed: () => Dispatcher.BeginInvoke(() =>
                {
                    // The callback is marshalled to the UI thread and ignored if this test was
                    // already stopped or replaced by a newer one, so an old device failure cannot
                    // end a newer test.
                    if (test is null || !ReferenceEquals(_audioTest, test))
                        return;
                    StopAudioTest();
                    AudioTestStatus.Text = "Звуковое устройство отключилось или недоступно.";
                }));
            _audioTest = test;
            _testingMicrophone = microphone;
            if (microphone)
                CheckMicrophoneButton.Content = "Остановить тест";
            AudioTestStatus.Text = microphone
                ? "Говори в микрофон. Звук слышен только здесь. Надень наушники."
                : "Воспроизводим тестовый тон.";
            // The same timer object is reused for every test, so its interval is set again on each
            // start.
            _audioTestTimer.Interval = TimeSpan.FromSeconds(microphone ? 20 : 2);
            _audioTestTimer.Tick += AudioTestTimer_Tick;
            _audioTestTimer.Start();
        }
        catch (Exception ex) when (ex is NAudio.MmException or InvalidOperationException or ArgumentException)
        {
            // Only device, state and argument errors are turned into this message; any other
            // exception type propagates.
            AudioTestStatus.Text = "Не удалось открыть выбранное устройство. Проверь подключение и разрешения Windows.";
        }
    }

    private void AudioTestTimer_Tick(object? sender, EventArgs e) => StopAudioTest();

    /// <summary>
    /// Resets all test state and the button and status text, and is safe to call when no test is
    /// running. Refreshing devices also calls it, so a test never keeps running on a device list
    /// that has been replaced.
    /// </summary>
    private void StopAudioTest()
    {
        _audioTestTimer.Stop();
        _audioTestTimer.Tick -= AudioTestTimer_Tick;
        _audioTest?.Dispose();
        _audioTest = null;
        _testingMicrophone = false;
        CheckMicrophoneButton.Content = "Услышать себя";
        AudioTestStatus.Text = "";
    }

    private async void OpenMediaSettings_Click(object sender, RoutedEventArgs e)
    {
        SettingsOverlay.Visibility = Visibility.Visible;
        await RefreshMediaDevicesAsync();
    }

    private async void RefreshMediaDevices_Click(object sender, RoutedEventArgs e) => await RefreshMediaDevicesAsync();

    /// <summary>
    /// Fills every picker from one device discovery and then restores the saved choices. The camera
    /// and display lists are shared with the source overlay pickers. On failure, the pickers keep
    /// their previous items and the status shows the error.
    /// </summary>
    private async Task RefreshMediaDevicesAsync()
    {
        StopAudioTest();
        MediaSettingsStatus.Text = "Ищем устройства Windows…";
        try
        {
            var devices = await _media.DiscoverDevicesAsync();
            MicrophonePicker.ItemsSource = devices.Microphones;
            SpeakerPicker.ItemsSource = devices.Speakers;
            CameraPicker.ItemsSource = devices.Cameras;
            DisplayPicker.ItemsSource = devices.Displays;
            SourceCameraPicker.ItemsSource = devices.Cameras;
            SourceDisplayPicker.ItemsSource = devices.Displays;

            // Device preferences are stored as integers and compared as strings, so the pickers'
            // selected values must be string forms of the device numbers.
            SelectOrFirst(MicrophonePicker, _preferences.MicrophoneDevice.ToString());
            SelectOrFirst(SpeakerPicker, _preferences.SpeakerDevice.ToString());
            SelectOrFirst(CameraPicker, _preferences.CameraDevice.ToString());
            SelectOrFirst(DisplayPicker, _preferences.DisplayId);
            SelectOrFirst(SourceCameraPicker, _preferences.CameraDevice.ToString());
            SelectOrFirst(SourceDisplayPicker, _preferences.DisplayId);
            MediaSettingsStatus.Text =
                $"Найдено: микрофонов {devices.Microphones.Count}, устройств вывода {devices.Speakers.Count}, камер {devices.Cameras.Count}, мониторов {devices.Displays.Count}.";
        }
        catch (Exception ex)
        {
            MediaSettingsStatus.Text = "Не удалось обновить список устройств: " + ex.Message;
        }
    }

    /// <summary>
    /// Selects the item whose selected value equals value. If none matches, it falls back to the
    /// first item, and an empty list is left with no selection.
    /// </summary>
    private static void SelectOrFirst(ComboBox picker, string value)
    {
        picker.SelectedValue = value;
        if (picker.SelectedIndex < 0 && picker.Items.Count > 0) picker.SelectedIndex = 0;
    }

    /// <summary>
    /// Skips events raised before the window finishes initializing, when the text blocks may not
    /// exist yet. The sliders hold kbps, so 2500 is shown as "2.5" and 3000 as "3".
    /// </summary>
    private void MediaSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!IsInitialized) return;
        CameraBitrateText.Text = $"{CameraBitrateSlider.Value / 1000:0.#} Мбит";
        ScreenBitrateText.Text = $"{ScreenBitrateSlider.Value / 1000:0.#} Мбит";
    }

    private void UploadScreenDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        // A null IsChecked (indeterminate) counts as disabled.
        var enabled = UploadScreenDiagnosticsCheck.IsChecked == true;
        _preferences = _preferences with { UploadScreenDiagnostics = enabled };
        ScreenShareDiagnostics.EnableUpload(enabled);
        SavePreferencesQuietly();
    }

    private void OpenScreenShareLogs_Click(object sender, RoutedEventArgs e)
    {
        var path = ScreenShareDiagnostics.LogPath;
        // The log file only exists once diagnostics have written something, so a missing file gets
        // a hint instead of an empty editor.
        if (!File.Exists(path))
        {
            MediaSettingsStatus.Text = "Журнал пока пуст. Запусти или открой демонстрацию и подожди несколько секунд.";
            return;
        }
        try
        {
            var info = new ProcessStartInfo("notepad.exe");
            info.ArgumentList.Add(path);
            // The returned process handle is released at once; the editor keeps running on its
            // own.
            Process.Start(info)?.Dispose();
        }
        catch (Win32Exception ex)
        {
            MediaSettingsStatus.Text = "Не удалось открыть журнал: " + ex.Message;
        }
    }

    /// <summary>
    /// Saves the main media settings. During a call, the microphone and then the speaker are
    /// switched first. If either switch throws, the error is shown and nothing is saved, though the
    /// button is still re-enabled by the finally block.
    /// </summary>
    private async void SaveMediaSettings_Click(object sender, RoutedEventArgs e)
    {
        if (CameraQualityPicker.SelectedItem is not MediaQuality camera ||
            ScreenQualityPicker.SelectedItem is not MediaQuality screen)
        {
            MediaSettingsStatus.Text = "Выбери качество камеры и демонстрации.";
            return;
        }

        // Read before the awaits below, so the saved microphone is the one selected when Save was
        // clicked.
        var microphone = ParseDevice(MicrophonePicker.SelectedValue);
        var saveButton = (Button)sender;
        saveButton.IsEnabled = false;
        try
        {
            if (_activeRoomId is not null)
            {
                if (MicrophonePicker.SelectedItem is NativeMediaDevice microphoneDevice)
                    await ChangeCallDeviceAsync(microphoneDevice, true);
                if (SpeakerPicker.SelectedItem is NativeMediaDevice speakerDevice)
                    await ChangeCallDeviceAsync(speakerDevice, false);
            }
        }
        catch (Exception ex)
        {
            MediaSettingsStatus.Text = "Не удалось переключить устройство: " + ex.Message;
            return;
        }
        finally
        {
            saveButton.IsEnabled = true;
        }

        // Bitrates come straight from the sliders in kbps, and "primary" is used when no display
        // is selected.
        _preferences = _preferences with
        {
            MicrophoneDevice = microphone,
            SpeakerDevice = ParseDevice(SpeakerPicker.SelectedValue),
            CameraDevice = ParseDevice(CameraPicker.SelectedValue),
            DisplayId = DisplayPicker.SelectedValue?.ToString() ?? "primary",
            CameraWidth = camera.Width,
            CameraHeight = camera.Height,
            CameraFps = camera.Fps,
            CameraBitrateKbps = (int)CameraBitrateSlider.Value,
            ScreenWidth = screen.Width,
            ScreenHeight = screen.Height,
            ScreenFps = screen.Fps,
            ScreenBitrateKbps = (int)ScreenBitrateSlider.Value
        };
        // The overlay pickers are handed to SaveSourceSelection on the next start, so they follow.
        SourceCameraQualityPicker.SelectedValue = camera.Id;
        SourceScreenQualityPicker.SelectedValue = screen.Id;
        // Camera and screen changes take effect the next time those sources start, while the
        // channel and chat sounds switch to the new speaker right away.
        _media.Configure(ToMediaSettings(_preferences));
        _channelSounds.OutputDevice = _preferences.SpeakerDevice;
        _chatSounds.OutputDevice = _preferences.SpeakerDevice;
        SavePreferencesQuietly();
        MediaSettingsStatus.Text = _activeRoomId is null
            ? "Сохранено. Настройки применятся при входе в комнату."
            : "Сохранено. Камера и экран обновятся при следующем включении.";
    }

    /// <summary>
    /// Saves the source overlay's camera, display and quality choices without changing the bitrates
    /// or audio devices. It then mirrors them into the main settings pickers and reconfigures
    /// media, in the opposite direction to SaveMediaSettings_Click.
    /// </summary>
    private void SaveSourceSelection(MediaQuality camera, MediaQuality screen)
    {
        _preferences = _preferences with
        {
            CameraDevice = ParseDevice(SourceCameraPicker.SelectedValue),
            DisplayId = SourceDisplayPicker.SelectedValue?.ToString() ?? "primary",
            CameraWidth = camera.Width, CameraHeight = camera.Height, CameraFps = camera.Fps,
            ScreenWidth = screen.Width, ScreenHeight = screen.Height, ScreenFps = screen.Fps
        };
        CameraPicker.SelectedValue = _preferences.CameraDevice.ToString();
        DisplayPicker.SelectedValue = _preferences.DisplayId;
        CameraQualityPicker.SelectedValue = camera.Id;
        ScreenQualityPicker.SelectedValue = screen.Id;
        _media.Configure(ToMediaSettings(_preferences));
        SavePreferencesQuietly();
    }

    private async void StartSourceCamera_Click(object sender, RoutedEventArgs e)
    {
        if (SourceCameraPicker.SelectedItem is null ||
            SourceCameraQualityPicker.SelectedItem is not MediaQuality camera ||
            SourceScreenQualityPicker.SelectedItem is not MediaQuality screen)
        {
            SourceOverlayStatus.Text = "Выбери камеру и качество.";
            return;
        }
        SaveSourceSelection(camera, screen);
        SourceOverlay.Visibility = Visibility.Collapsed;
        await SetCameraStateAsync(true);
    }

    /// <summary>
    /// If a screen share is already running, it switches to the selected monitor instead of
    /// starting a new share. _screenChanging blocks repeat clicks and the stop button until the
    /// switch finishes.
    /// </summary>
    private async void StartSourceScreen_Click(object sender, RoutedEventArgs e)
    {
        if (_screenChanging || _activeRoomId is null) return;
        // Only the monitor changes during a switch; quality is locked by OpenSourceOverlayAsync
        // while sharing, so it is not saved here.
        if (_media.IsScreenSharing && SourceDisplayPicker.SelectedValue is string switchDisplayId)
        {
            _screenChanging = true;
            try
            {
                await _media.SwitchScreenMonitorAsync(switchDisplayId);
                _preferences = _preferences with { DisplayId = switchDisplayId };
                DisplayPicker.SelectedValue = switchDisplayId;
                SavePreferencesQuietly();
                SourceOverlay.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                SourceOverlayStatus.Text = UserFacingError(ex);
            }
            finally { _screenChanging = false; }
            return;
        }
        // Starting a fresh share needs a display and both qualities, because SaveSourceSelection
        // stores the camera quality as well.
        if (SourceDisplayPicker.SelectedItem is null ||
            SourceCameraQualityPicker.SelectedItem is not MediaQuality camera ||
            SourceScreenQualityPicker.SelectedItem is not MediaQuality screen)
        {
            SourceOverlayStatus.Text = "Выбери монитор и качество.";
            return;
        }
        SaveSourceSelection(camera, screen);
        SourceOverlay.Visibility = Visibility.Collapsed;
        await SetScreenStateAsync(true);
    }

    private async void StopSourceScreen_Click(object sender, RoutedEventArgs e)
    {
        if (_screenChanging)
            return;
        SourceOverlay.Visibility = Visibility.Collapsed;
        await SetScreenStateAsync(false);
    }

    /// <summary>
    /// Opens the modal window picker and starts a window share with optional system audio. It does
    /// nothing if window capture is unsupported, a share is already running or changing, or there
    /// is no active room.
    /// </summary>
    private async void ShareWindow_Click(object sender, RoutedEventArgs e)
    {
        if (!WindowScreenCapture.IsSupported || _screenChanging || _media.IsScreenSharing ||
            _activeRoomId is not string roomId)
            return;
        if (SourceCameraQualityPicker.SelectedItem is not MediaQuality camera ||
            SourceScreenQualityPicker.SelectedItem is not MediaQuality screen)
            return;
        var dialog = new WindowShareDialog { Owner = this };
        // The room id is taken before the modal dialog, so if the user left or switched rooms
        // while it was open, the share is dropped.
        if (dialog.ShowDialog() != true || dialog.SelectedWindow is null || _activeRoomId != roomId)
            return;
        SaveSourceSelection(camera, screen);
        SourceOverlay.Visibility = Visibility.Collapsed;
        await SetScreenStateAsync(true, dialog.SelectedWindow, dialog.ShareSystemAudio);
    }

    private async void RefreshSourceOverlay_Click(object sender, RoutedEventArgs e)
    {
        SourceOverlayStatus.Text = "Обновляем устройства…";
        await RefreshMediaDevicesAsync();
        // The settings status holds what was found, or why the refresh failed.
        SourceOverlayStatus.Text = MediaSettingsStatus.Text;
    }

    private void CloseSourceOverlay_Click(object sender, RoutedEventArgs e) => SourceOverlay.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Sets up the shared overlay for either camera or screen selection and refreshes devices
    /// before showing the pickers. It requires an active room.
    /// </summary>
    private async Task OpenSourceOverlayAsync(bool camera)
    {
        if (_activeRoomId is null) { CallStatusText.Text = "Сначала войди в голосовой канал."; return; }
        SourceOverlayTitle.Text = camera ? "Выбор веб-камеры" : "Источник демонстрации";
        SourceOverlaySubtitle.Text = camera ? "Выбери камеру и верхний предел качества" : "Выбери монитор или отдельное окно";
        CameraSourcePanel.Visibility = camera ? Visibility.Visible : Visibility.Collapsed;
        ScreenSourcePanel.Visibility = camera ? Visibility.Collapsed : Visibility.Visible;
        // While a screen share runs, the overlay only offers a monitor switch or a stop: window
        // sharing is hidden, and the quality and audio controls are disabled.
        var sharingScreen = !camera && _media.IsScreenSharing;
        ShareWindowButton.Visibility = !camera && !sharingScreen &&
            WindowScreenCapture.IsSupported
            ? Visibility.Visible : Visibility.Collapsed;
        StopSourceScreenButton.Visibility = sharingScreen ? Visibility.Visible : Visibility.Collapsed;
        SourceScreenQualityPicker.IsEnabled = !sharingScreen;
        SourceScreenAudioCheck.IsEnabled = !sharingScreen;
        SourceOverlayStatus.Text = "Обновляем устройства…";
        SourceOverlay.Visibility = Visibility.Visible;
        await RefreshMediaDevicesAsync();
        SourceOverlayStatus.Text = string.Empty;
    }

    /// <summary>
    /// The camera rail button turns an active camera off directly; otherwise it opens the picker
    /// rather than starting a camera.
    /// </summary>
    private async void RailCamera_Click(object sender, RoutedEventArgs e)
    {
        if (_media.IsCameraEnabled) await SetCameraStateAsync(false);
        else await OpenSourceOverlayAsync(true);
    }

    private async void RailScreen_Click(object sender, RoutedEventArgs e) => await OpenSourceOverlayAsync(false);

    /// <summary>
    /// Toggles channel sounds. The "disabled" cue is played before sounds are turned off and the
    /// "enabled" cue after they are turned on, so both cues can be heard.
    /// </summary>
    private void RailSounds_Click(object sender, RoutedEventArgs e)
    {
        var enabled = !_preferences.ChannelSoundsEnabled;
        if (!enabled)
            _channelSounds.Play(ChannelSound.SoundDisabled);
        _channelSounds.Enabled = enabled;
        _preferences = _preferences with { ChannelSoundsEnabled = enabled };
        ChannelSoundsCheck.IsChecked = enabled;
        UpdateRailSoundsState();
        SavePreferencesQuietly();
        if (enabled)
            _channelSounds.Play(ChannelSound.SoundEnabled);
    }

    private void UpdateRailSoundsState()
    {
        RailSoundsIcon.Text = _preferences.ChannelSoundsEnabled ? "◖" : "×";
        RailSoundsText.Text = _preferences.ChannelSoundsEnabled ? "Звуки" : "Без звука";
    }

    /// <summary>
    /// Returns 0 for null or any non-integer value. StartAudioTest passes -1 when no speaker is
    /// selected, which parses to -1.
    /// </summary>
    private static int ParseDevice(object? value) => int.TryParse(value?.ToString(), out var result) ? result : 0;

    /// <summary>
    /// On the guest server, camera and screen are capped at 1280x720 and 30 fps, so a saved
    /// 1920x1080 at 60 is sent as 1280x720 at 30. Bitrates and devices pass through unchanged, and
    /// the stored preferences keep the uncapped values.
    /// </summary>
    private NativeMediaSettings ToMediaSettings(LauncherPreferences value)
        => new(value.MicrophoneDevice, value.SpeakerDevice, value.CameraDevice, value.DisplayId,
            _guestServer ? Math.Min(value.CameraWidth, 1280) : value.CameraWidth,
            _guestServer ? Math.Min(value.CameraHeight, 720) : value.CameraHeight,
            _guestServer ? Math.Min(value.CameraFps, 30) : value.CameraFps,
            value.CameraBitrateKbps,
            _guestServer ? Math.Min(value.ScreenWidth, 1280) : value.ScreenWidth,
            _guestServer ? Math.Min(value.ScreenHeight, 720) : value.ScreenHeight,
            _guestServer ? Math.Min(value.ScreenFps, 30) : value.ScreenFps,
            value.ScreenBitrateKbps);
    /// <summary>
    /// Maps a height of 1080 or more to "1080p" and anything lower to "720p", then appends the fps:
    /// (1920, 1080, 60) gives "1080p60" and (1280, 720, 30) gives "720p30".
    /// </summary>
    private static string QualityId(int width, int height, int fps) => $"{(height >= 1080 ? "1080p" : "720p")}{fps}";

    private void OpenThemes_Click(object sender, RoutedEventArgs e) => ThemesOverlay.Visibility = Visibility.Visible;

    private void CloseThemes_Click(object sender, RoutedEventArgs e) => ThemesOverlay.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Rebuilds one button per theme, with a swatch of the theme's accent color and its name. The
    /// border brush is looked up once when a card is built, so the cards are rebuilt after every
    /// theme change to pick up the new brush.
    /// </summary>
    private void BuildThemeCards()
    {
        ThemeCardsPanel.Children.Clear();
        foreach (var theme in NativeThemeService.Themes)
        {
            var swatch = new Border
            {
                Width = 24,
                Height = 24,
                CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(theme.Accent)),
                Margin = new Thickness(0, 0, 9, 0)
            };
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(swatch);
            content.Children.Add(new TextBlock
            {
                Text = theme.Name,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                FontWeight = FontWeights.SemiBold
            });
            var button = new Button
            {
                Tag = theme.Id,
                Content = content,
                Width = 174,
                Margin = new Thickness(4),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                BorderBrush = (Brush)FindResource("BorderBrush"),
                BorderThickness = new Thickness(1)
            };
            button.Click += ThemeCard_Click;
            ThemeCardsPanel.Children.Add(button);
        }
    }

    /// <summary>
    /// A card click only changes the picker selection; applying and saving the theme happens in
    /// ThemePicker_SelectionChanged.
    /// </summary>
    private void ThemeCard_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string id })
            ThemePicker.SelectedValue = id;
    }

    /// <summary>
    /// Ignored while _loading so restoring saved preferences does not apply and save the theme
    /// again. After applying, the lists and the connection status are redrawn so they use the new
    /// theme's resources.
    /// </summary>
    private void ThemePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || ThemePicker.SelectedValue is not string id)
            return;
        NativeThemeService.Apply(id);
        _preferences = _preferences with { ThemeId = id };
        BuildThemeCards();
        RenderRooms();
        RenderParticipants();
        RenderChat();
        UpdateConnectionStatus(ConnectionStatusText.Text, _signaling.IsConnected);
        SavePreferencesQuietly();
    }

    /// <summary>
    /// Handles both the checkbox and the volume slider. Volume is rounded to a whole percent, so
    /// 72.6 is stored and shown as 73.
    /// </summary>
    private void SoundSettings_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var enabled = ChannelSoundsCheck.IsChecked == true;
        var volume = (int)Math.Round(ChannelSoundVolume.Value);
        ChannelSoundVolumeText.Text = $"{volume}%";
        _channelSounds.Enabled = enabled;
        _channelSounds.Volume = volume;
        _preferences = _preferences with { ChannelSoundsEnabled = enabled, ChannelSoundVolume = volume };
        UpdateRailSoundsState();
        SavePreferencesQuietly();
    }

    private async void ConnectServer_Click(object sender, RoutedEventArgs e)
    {
        await ConnectServerAsync(ServerUrlInput.Text, DisplayNameInput.Text, closeSettings: true);
    }

    private async void ConnectBookmark_Click(object sender, RoutedEventArgs e)
    {
        await ConnectServerAsync(_preferences.ServerUrl, _preferences.DisplayName, closeSettings: false);
    }

    /// <summary>
    /// Connects to a server after normalizing the address. Any active room is left first, and the
    /// rooms hint and call status text are updated on success. Errors, including an invalid
    /// address, are shown through ShowConnectionError. The finally block always restores the
    /// buttons and then offers any pending invite, whether or not the connection succeeded.
    /// </summary>
    private async Task ConnectServerAsync(string serverValue, string displayNameValue, bool closeSettings)
    {
        // Ignores the request while connecting, disconnecting or joining a room is in progress.
        if (_connecting || _disconnecting || _joining) return;

        try
        {
            var server = NormalizeServerOrigin(serverValue);
            // A signed-in account's display name takes precedence over the typed one.
            var displayName = _accounts.DisplayName ?? NormalizeDisplayName(displayNameValue);
            _connecting = true;
            ConnectButton.IsEnabled = false;
            ServerBookmarkButton.IsEnabled = false;
            ConnectButtonText.Text = "Подключаемся…";
            BookmarkConnectText.Text = "Подключаемся…";
            ConnectionErrorText.Visibility = Visibility.Collapsed;
            UpdateConnectionStatus("Подключаемся к серверу…", false);
            // Stops the ping monitor of the previous connection; a new one starts only after the
            // connection succeeds.
            _pingCancellation?.Cancel();
            if (_activeRoomId is not null)
            {
                // ResetActiveRoom runs even if a disconnect throws, so the window never keeps a
                // room from the old server. The exception still reaches the outer catch.
                try
                {
                    await _signaling.DisconnectAsync();
                    await _media.DisconnectAsync();
                }
                finally { ResetActiveRoom("Меняем сервер…"); }
            }
            // The guest server is recognized by one fixed host on the default port. It is not
            // saved as the user's server or bookmarked, and ToMediaSettings caps quality for it.
            _guestServer = server.IsDefaultPort && server.IdnHost == "guest.voicehall.example";
            _connectedServer = server;
            if (!_guestServer)
            {
                _preferences = _preferences with { ServerUrl = server.AbsoluteUri.TrimEnd('/'), DisplayName = displayName };
                SavePreferencesQuietly();
                ServerUrlInput.Text = _preferences.ServerUrl;
                DisplayNameInput.Text = _preferences.DisplayName;
                BookmarkServerAddress.Text = server.Host;
            }
            // The stored client token is loaded per server, together with the account's signaling
            // token for that server.
            await _signaling.ConnectAsync(server, new ClientTokenStore(server).Load(),
                _accounts.GetSignalingToken(server));
            StartPingMonitor(server);
            RoomsHint.Text = _guestServer ? "Гостевая комната · до 5 участников" : "Выбери комнату для безопасного нативного входа";
            CallStatusTitle.Text = _guestServer ? "Гостевой сервер подключён" : "Сервер подключён";
            CallStatusText.Text = "Выбери комнату слева. Микрофон останется выключен.";
            if (closeSettings)
                CloseSettings();
        }
        catch (Exception ex)
        {
            ShowConnectionError(UserFacingError(ex));
        }
        finally
        {
            _connecting = false;
            ConnectButton.IsEnabled = true;
            // The bookmark button stays usable when not connected, or when the connection is to
            // the guest server.
            ServerBookmarkButton.IsEnabled = !_signaling.IsConnected || _guestServer;
            ConnectButtonText.Text = "Подключиться к серверу";
            BookmarkConnectText.Text = _signaling.IsConnected ? "Подключено" : "Подключить";
            // Fire-and-forget, so the finally block does not wait for the invite prompt.
            _ = OfferPendingInviteAsync();
        }
    }

    /// <summary>
    /// Room buttons carry their RoomInfo in Tag; clicks from any other sender are ignored.
    /// </summary>
    private async void RoomButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: RoomInfo room })
            await JoinRoomAsync(room);
    }
}
