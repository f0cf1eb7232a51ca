/*
 * Builds and shows an anonymous feedback dialog in code, and holds the timers, media engine,
 * signaling client, preferences and room/video state shared by the rest of the window. The
 * constructor loads and migrates preferences, pushes stored volumes into the media engine and
 * applies the theme. After InitializeComponent it subscribes to signaling and media events and
 * routes most of them through the Dispatcher to the UI thread. It then fills the settings controls
 * from preferences inside the _loading bracket and configures the media engine. The remaining
 * handlers open settings, the account window and the browser, connect to the guest server, sign
 * out and start or stop audio tests.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using SyroTro.Native.Models;
using SyroTro.Native.Services;
using SyroTro.Native.Media;

namespace SyroTro.Native;
public partial class MainWindow : Window
{
    /// <summary>
    /// Builds a modal, borderless feedback window entirely in code. Brushes are set with
    /// SetResourceReference rather than fixed values, so the dialog follows the current theme
    /// resources. ShowDialog at the end blocks this handler until the dialog closes.
    /// </summary>
    private void OpenFeedback_Click(object sender, RoutedEventArgs e)
    {
        var title = new TextBlock { Text = "Баги и предложения", FontSize = 20, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        // IsCancel makes Esc activate this button, and in a window opened with ShowDialog a cancel
        // button also closes that window.
        var close = new Button { Content = "Закрыть", IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(10, 6, 10, 6) };
        close.SetResourceReference(BackgroundProperty, "PanelRaisedBrush");
        var header = new DockPanel();
        // Docking the button right before adding the title lets the title, as the last child, fill
        // the remaining width.
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(title);

        var description = new TextBlock
        {
            Text = "Опиши, что сломалось или что стоит добавить.",
            Margin = new Thickness(0, 8, 0, 16)
        };
        description.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        // MaxLength stops typing at 2000 characters, so the counter below cannot pass 2000 / 2000
        // from typed input.
        var input = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MaxLength = 2000,
            Height = 150,
            Padding = new Thickness(12, 10, 12, 10),
            FontSize = 13,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            BorderThickness = new Thickness(1)
        };
        input.SetResourceReference(BackgroundProperty, "InkBrush");
        input.SetResourceReference(ForegroundProperty, "TextBrush");
        input.SetResourceReference(TextBoxBase.CaretBrushProperty, "TextBrush");
        input.SetResourceReference(BorderBrushProperty, "BorderBrush");
        AutomationProperties.SetName(input, "Описание бага или предложения");
        var status = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0),
            Visibility = Visibility.Collapsed
        };
        status.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        var count = new TextBlock { Text = "0 / 2000", VerticalAlignment = VerticalAlignment.Center };
        count.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        // The counter uses the raw length including surrounding whitespace, while the submit
        // handler trims, so the posted text can be shorter than shown.
        input.TextChanged += (_, _) => count.Text = $"{input.Text.Length} / 2000";

        // IsDefault lets Enter submit when focus is elsewhere; inside the multi-line input,
        // AcceptsReturn makes Enter insert a new line instead.
        var submit = new Button { Content = "Отправить анонимно", IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(14, 8, 14, 8) };
        submit.SetResourceReference(BackgroundProperty, "LimeBrush");
        submit.SetResourceReference(ForegroundProperty, "LimeInkBrush");
        var actions = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
        DockPanel.SetDock(submit, Dock.Right);
        actions.Children.Add(submit);
        actions.Children.Add(count);

        var content = new StackPanel { Margin = new Thickness(22) };
        content.Children.Add(header);
        content.Children.Add(description);
        content.Children.Add(input);
        content.Children.Add(status);
        content.Children.Add(actions);
        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Child = content
        };
        card.SetResourceReference(BackgroundProperty, "PanelBrush");
        card.SetResourceReference(BorderBrushProperty, "BorderBrush");
        // AllowsTransparency only works with WindowStyle.None, and the transparent background lets
        // the card's 14-pixel rounded corners show without a square frame behind them.
        var window = new Window
        {
            Owner = this,
            Icon = Icon,
            Title = "Баги и предложения",
            Width = 470,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = card,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            FontFamily = FontFamily
        };
        window.SetResourceReference(ForegroundProperty, "TextBrush");
        var endpoint = new Uri(new Uri(_preferences.ServerUrl), "/api/feedback");
        // lastText and submissionId live as long as the dialog and carry across submit clicks.
        string? lastText = null;
        var submissionId = Guid.Empty;
        submit.Click += async (_, _) =>
        {
            var text = input.Text.Trim();
            status.Visibility = Visibility.Visible;
            if (text.Length == 0)
            {
                status.Text = "Опиши баг или предложение перед отправкой.";
                return;
            }
            // Resending unchanged text after a failure reuses the same submissionId; edited text
            // gets a new one. On the first send lastText is null, so Guid.Empty is never posted.
            if (!string.Equals(text, lastText, StringComparison.Ordinal))
            {
                lastText = text;
                submissionId = Guid.NewGuid();
            }
            // Locking both controls while the request is pending blocks a second post and edits
            // mid-flight; finally restores them on every path, including the early return for a
            // rejected response.
            submit.IsEnabled = false;
            input.IsReadOnly = true;
            status.Text = "Отправляем…";
            try
            {
                // The anonymous object serializes to a JSON body with text and submissionId
                // properties.
                using var response = await FeedbackClient.PostAsJsonAsync(endpoint,
                    new { text, submissionId });
                if (!response.IsSuccessStatusCode)
                {
                    // Status 429 gets its own retry-later message; any other non-success status
                    // gets the generic rejection. In both cases the text stays in the input.
                    status.Text = response.StatusCode == HttpStatusCode.TooManyRequests
                        ? "Слишком много предложений. Попробуй позже."
                        : "Сервер не принял предложение.";
                    return;
                }
                // Clearing lastText after success means sending the same text again counts as a
                // new submission with a fresh id.
                input.Clear();
                lastText = null;
                status.Text = "Сообщение отправлено. Спасибо!";
            }
            catch (Exception error) when (error is HttpRequestException or OperationCanceledException)
            {
                // Only HttpRequestException and cancellation, which includes HttpClient timeouts,
                // are caught here. The form keeps the text for a retry with the same id.
                status.Text = "Сервер не ответил. Текст остался в форме.";
            }
            finally
            {
                submit.IsEnabled = true;
                input.IsReadOnly = false;
            }
        };
        // Focus is deferred to Loaded because the input must be in a loaded visual tree before it
        // can take keyboard focus.
        window.Loaded += (_, _) => input.Focus();
        window.ShowDialog();
    }
    /// <summary>
    /// Runs every 30 ms at Input priority, so its ticks are queued ahead of lower-priority
    /// dispatcher work.
    /// </summary>
    private readonly DispatcherTimer _talkTimer = new(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(30) };
    private readonly DispatcherTimer _audioDeviceTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private NativeMediaDevice[] _lastMicrophones = Array.Empty<NativeMediaDevice>();
    private NativeMediaDevice[] _lastSpeakers = Array.Empty<NativeMediaDevice>();
    private readonly ChannelSoundService _chatSounds = new();
    private readonly CancellationTokenSource _updatesLifetime = new();
    private readonly DispatcherTimer _updateTimer = new() { Interval = TimeSpan.FromHours(2) };
    private string _updateError = "";
    /// <summary>
    /// Stopping before starting restarts the 8-second countdown, so each new poke keeps the notice
    /// up for a full 8 s from the latest one; the timer's tick hides it.
    /// </summary>
    private void ShowPokeNotice(string message)
    {
        PokeNoticeText.Text = message;
        PokeNoticeText.Visibility = Visibility.Visible;
        _pokeNoticeTimer.Stop();
        _pokeNoticeTimer.Start();
    }
    /// <summary>
    /// Colors the button lime when active and with the danger brush otherwise. The same description
    /// becomes the tooltip and the automation name, so screen readers announce the current state.
    /// </summary>
    private static void SetControlState(Button button, bool active, string description)
    {
        button.SetResourceReference(ForegroundProperty, active ? "LimeBrush" : "DangerBrush");
        button.ToolTip = description;
        AutomationProperties.SetName(button, description);
    }
    private readonly PreferencesStore _preferencesStore = new();
    private readonly SyroTroSignalingClient _signaling = new();
    private readonly ChannelSoundService _channelSounds = new();
    private readonly LiveKitNativeMediaEngine _media = new();
    private LauncherPreferences _preferences = new();
    private readonly DispatcherTimer _screenDiagnosticsTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private IReadOnlyList<RoomInfo> _rooms = Array.Empty<RoomInfo>();
    private readonly List<ChatMessage> _chatMessages = [];
    private readonly Dictionary<string, ParticipantInfo> _participants = new();
    private readonly DispatcherTimer _incomingVideoStatsTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// Track-keyed collections use ordinal comparers, so ids match case-sensitively and character
    /// by character.
    /// </summary>
    private readonly Dictionary<string, VideoSourceView> _videoSources = new(StringComparer.Ordinal);
    private readonly Dictionary<string, NativeVideoFrame> _pendingVideoFrames = new(StringComparer.Ordinal);
    private readonly object _pendingVideoGate = new();
    private readonly HashSet<string> _hiddenVideoTracks = new(StringComparer.Ordinal);
    private readonly DispatcherTimer _pokeNoticeTimer = new() { Interval = TimeSpan.FromSeconds(8) };
    private readonly DispatcherTimer _audioTestTimer = new();
    /// <summary>
    /// Preferences are loaded first because RestoreVolumes receives the stored volume maps along
    /// with the matching media-engine setters, and its results replace those maps in the record.
    /// </summary>
    internal MainWindow(NativeAccountClient accounts, bool updateRolledBack = false)
    {
        _accounts = accounts;
        _preferences = _preferencesStore.Load();
        _preferences = _preferences with
        {
            ParticipantVolumes = RestoreVolumes(_preferences.ParticipantVolumes, _media.SetParticipantVolume),
            ScreenAudioVolumes = RestoreVolumes(_preferences.ScreenAudioVolumes, _media.SetScreenAudioVolume)
        };
        if (_preferences.MediaSettingsVersion < 1)
        {
            // Одноразово возвращаем выбор устройства вывода в «авто».
            _preferences = _preferences with { SpeakerDevice = -1, MediaSettingsVersion = 1 };
            // Saving right away keeps the version at 1 on the next start, so later speaker choices
            // are not reset again.
            SavePreferencesQuietly();
        }
        NativeThemeService.Apply(_preferences.ThemeId);
        // Named controls such as HeaderVersion exist only after InitializeComponent, so every
        // control access below comes after this call.
        InitializeComponent();
        var version = typeof(MainWindow).Assembly.GetName().Version;
        HeaderVersion.Text = $"Native · {version}";
        SettingsVersion.Text = $"Нативный SyroTro {version}";
        UploadScreenDiagnosticsCheck.IsChecked = _preferences.UploadScreenDiagnostics;
        ScreenShareDiagnostics.EnableUpload(_preferences.UploadScreenDiagnostics);
        // Every 30 seconds the timer calls the diagnostics upload; the checkbox state was passed
        // to EnableUpload just above.
        _screenDiagnosticsTimer.Tick += async (_, _) => await ScreenShareDiagnostics.UploadAsync();
        _screenDiagnosticsTimer.Start();
        _pokeNoticeTimer.Tick += (_, _) =>
        {
            _pokeNoticeTimer.Stop();
            PokeNoticeText.Visibility = Visibility.Collapsed;
        };
        _incomingVideoStatsTimer.Tick += (_, _) => UpdateIncomingVideoStats();

        // Each event is re-posted with Dispatcher.InvokeAsync so UI state is touched only on the
        // window's thread. The returned operation is discarded.
        _signaling.RoomsUpdated += (rooms, isCurrent) => _ = Dispatcher.InvokeAsync(() =>
        {
            // isCurrent is checked when the queued call runs, so a rooms update that went stale
            // while waiting, or that arrives during disconnect, is dropped.
            if (_disconnecting || !isCurrent()) return;
            UpdateRooms(rooms);
        });
        _signaling.ChatReceived += message => _ = Dispatcher.InvokeAsync(() => AppendChatMessage(message));
        _signaling.Poked += name => _ = Dispatcher.InvokeAsync(() =>
        {
            // Pokes outside a room are ignored; in a room they show the notice and reuse the
            // participant-joined sound.
            if (_activeRoomId == null) return;
            ShowPokeNotice($"👆 {name} хочет привлечь твоё внимание.");
            _channelSounds.Play(ChannelSound.ParticipantJoined);
        });
        // Not dispatched: saving the token touches no UI, so it runs on whichever thread raises
        // the event.
        _signaling.IdentityReceived += (origin, token) =>
        {
            try { new ClientTokenStore(origin).Save(token); }
            catch { /* Не мешаем подключению, если диск временно недоступен. */ }
        };
        _signaling.StatusChanged += status => _ = Dispatcher.InvokeAsync(() => UpdateConnectionStatus(status, _signaling.IsConnected));
        _signaling.ConnectionError += error => _ = Dispatcher.InvokeAsync(() => ShowConnectionError(error));
        _signaling.RemovedFromRoom += () => _ = Dispatcher.InvokeAsync(HandleRemovedFromRoomAsync);
        _signaling.CallTransferred += () => _ = Dispatcher.InvokeAsync(() => EndServerRoomAsync("Звонок перенесён на другое устройство."));
        _signaling.PeerJoined += peer => _ = Dispatcher.InvokeAsync(() => OnPeerJoined(peer));
        _signaling.PeerLeft += id => _ = Dispatcher.InvokeAsync(() => OnPeerLeft(id));
        _signaling.PeerStateChanged += peer => _ = Dispatcher.InvokeAsync(() =>
        {
            // Only peers already in _participants are updated; unknown ids are ignored rather than
            // added, so new peers enter only through PeerJoined.
            if (_activeRoomId == null || !_participants.ContainsKey(peer.Id)) return;
            _participants[peer.Id] = peer;
            RenderParticipants();
        });
        _media.StatusChanged += status => _ = Dispatcher.InvokeAsync(() => CallStatusText.Text = status);
        _media.TransportChanged += () => _ = Dispatcher.InvokeAsync(() =>
        {
            // A transport change restarts the talk-timer logic and reapplies the microphone state
            // without awaiting it.
            RefreshTalkTimer();
            _ = ApplyMicrophoneStateAsync();
        });
        _media.LocalSpeakingChanged += speaking => _ = Dispatcher.InvokeAsync(() => SetLocalSpeakingVisual(speaking));
        _media.Error += error => _ = Dispatcher.InvokeAsync(() => CallStatusText.Text = "Ошибка медиа: " + error);
        // Unlike the other media events, the frame events are subscribed directly, without
        // Dispatcher wrapping.
        _media.VideoFrameReceived += OnVideoFrameReceived;
        _media.VideoTrackPublished += source => _ = Dispatcher.InvokeAsync(() =>
        {
            // Publication is checked again when the queued call runs, so a track that is no longer
            // published by then gets no view.
            if (_media.IsVideoPublished(source.Id))
                EnsureVideoSource(source.Id, source.Name, source.IsScreen);
        });
        _media.LocalScreenFrameReceived += OnLocalScreenFrameReceived;
        _media.WindowShareEnded += () => _ = Dispatcher.InvokeAsync(async () =>
        {
            // Skipped when not in a room or when screen sharing is still active.
            if (_activeRoomId == null || _media.IsScreenSharing) return;
            try
            {
                await UpdateScreenShareStateAsync(false);
                CallStatusText.Text = "Демонстрация окна завершилась.";
            }
            catch (Exception error) { CallStatusText.Text = UserFacingError(error); }
        });
        _media.LocalCameraFrameReceived += OnLocalCameraFrameReceived;
        _media.VideoTrackEnded += id => _ = Dispatcher.InvokeAsync(() => RemoveVideoSource(id));
        StateChanged += (_, _) => UpdateViewedVideo();

        // _loading brackets the control setup below and is cleared only after every picker, slider
        // and sound setting holds its saved value.
        _loading = true;
        InitializeCallAudio();
        ServerUrlInput.Text = _preferences.ServerUrl;
        // An account display name wins over the stored one and locks the field as read-only;
        // without an account the stored name stays editable.
        DisplayNameInput.Text = _accounts.DisplayName ?? _preferences.DisplayName;
        DisplayNameInput.IsReadOnly = _accounts.DisplayName != null;
        ThemePicker.ItemsSource = NativeThemeService.Themes;
        ThemePicker.SelectedValue = _preferences.ThemeId;
        ChannelSoundsCheck.IsChecked = _preferences.ChannelSoundsEnabled;
        ChannelSoundVolume.Value = _preferences.ChannelSoundVolume;
        ChannelSoundVolumeText.Text = $"{_preferences.ChannelSoundVolume}%";
        CameraQualityPicker.ItemsSource = CameraQualities;
        // QualityId turns the stored width, height and fps into the picker's selected value. The
        // settings and source pickers share the same lists and stored values.
        CameraQualityPicker.SelectedValue = QualityId(_preferences.CameraWidth, _preferences.CameraHeight, _preferences.CameraFps);
        ScreenQualityPicker.ItemsSource = ScreenQualities;
        ScreenQualityPicker.SelectedValue = QualityId(_preferences.ScreenWidth, _preferences.ScreenHeight, _preferences.ScreenFps);
        SourceCameraQualityPicker.ItemsSource = CameraQualities;
        SourceCameraQualityPicker.SelectedValue = QualityId(_preferences.CameraWidth, _preferences.CameraHeight, _preferences.CameraFps);
        SourceScreenQualityPicker.ItemsSource = ScreenQualities;
        SourceScreenQualityPicker.SelectedValue = QualityId(_preferences.ScreenWidth, _preferences.ScreenHeight, _preferences.ScreenFps);
        CameraBitrateSlider.Value = _preferences.CameraBitrateKbps;
        ScreenBitrateSlider.Value = _preferences.ScreenBitrateKbps;
        // The media engine is configured only after all values above are loaded.
        _media.Configure(ToMediaSettings(_preferences));
        BuildThemeCards();
        _channelSounds.Enabled = _preferences.ChannelSoundsEnabled;
        _channelSounds.Volume = _preferences.ChannelSoundVolume;
        _channelSounds.OutputDevice = _preferences.SpeakerDevice;
        LoadChatSoundSettings();
        UpdateRailSoundsState();
        _loading = false;
        BookmarkServerAddress.Text = new Uri(_preferences.ServerUrl).Host;
        UpdateConnectionStatus("Не подключено", false);
        InitializeUpdates(updateRolledBack);
        RoomInvite.RegisterLinkHandler();
        // The device refresh waits for Loaded so it runs after the window is shown.
        Loaded += async (_, _) => await RefreshMediaDevicesAsync();
    }
    private void OpenSettings_Click(object sender, RoutedEventArgs e) => SettingsOverlay.Visibility = Visibility.Visible;
    private void OpenAccountSettings_Click(object sender, RoutedEventArgs e)
    {
        var window = new AccountSecurityWindow(_accounts) { Owner = this };
        window.ShowDialog();
    }
    private void OpenVoiceProfile_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute is needed to open a URL in the default browser. Start can return
            // null, hence the null-conditional Dispose.
            Process.Start(new ProcessStartInfo("https://web.voicehub.example/account/#settings")
            {
                UseShellExecute = true
            })?.Dispose();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Win32Exception is raised when no handler can open the address; the user is then told
            // where to go manually.
            AccountStatusText.Text = "Не удалось открыть браузер. Открой web.voicehub.example/account/#settings.";
        }
    }
    private async void OpenGuestServer_Click(object sender, RoutedEventArgs e)
    {
        // The guest server uses the stored display name rather than the account name, and
        // closeSettings: false keeps the settings overlay open.
        await ConnectServerAsync(GuestServerUrl, _preferences.DisplayName, closeSettings: false);
    }
    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing once shutdown has begun; disabling the button prevents a second sign-out
        // request while one is pending.
        if (_shutdownInProgress) return;
        SignOutButton.IsEnabled = false;
        AccountStatusText.Text = "Завершаем сеанс…";
        try
        {
            await _accounts.SignOutAsync();
            // Если пользователь успел закрыть окно, повторное закрытие уже не нужно.
            if (!_shutdownInProgress) Close();
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or NativeAccountException)
        {
            // Only network, cancellation and account errors are caught; the window stays open so
            // the user can retry.
            AccountStatusText.Text = "Не удалось завершить сеанс на сервере. Попробуй снова.";
        }
        finally { SignOutButton.IsEnabled = !_shutdownInProgress; }
    }
    private void SelectServerAddress_Click(object sender, RoutedEventArgs e)
    {
        ServerUrlInput.Text = $"https://{((Button)sender).Content}";
    }
    private void CloseSettings_Click(object sender, RoutedEventArgs e) => CloseSettings();
    /// <summary>
    /// Closing settings cancels any talk-key capture still waiting for a key and stops a running
    /// audio test before the overlay is hidden.
    /// </summary>
    private void CloseSettings()
    {
        if (_assigningTalkKey)
        {
            CancelTalkKeyAssignment();
        }
        StopAudioTest();
        SettingsOverlay.Visibility = Visibility.Collapsed;
    }
    private void CheckMicrophone_Click(object sender, RoutedEventArgs e)
    {
        // Повторное нажатие останавливает уже запущенную проверку вместо
        // запуска второго звукового потока.
        if (_testingMicrophone) StopAudioTest();
        else StartAudioTest(microphone: true);
    }
    /// <summary>
    /// Unlike the microphone check, there is no toggle here: each click starts the speaker test.
    /// </summary>
    private void CheckSpeakers_Click(object sender, RoutedEventArgs e) => StartAudioTest(microphone: false);
}
