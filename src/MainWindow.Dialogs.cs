/*
 * Builds the main window's code-made dialogs and menus and runs a background server ping. The ping
 * loop polls a health endpoint every ten seconds and writes the latency into PingText, which the
 * call-quality dialog later reads back. The settings search filters a fixed table of entries by
 * query words and makes buttons that scroll to a control or open another dialog. The call-quality
 * dialog reads media statistics and can post a mark to signaling built from the last statistics it
 * read. The sessions helper reloads the account's session list after each revoke and closes the
 * window once the account is signed out.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SyroTro.Native.Media;
using SyroTro.Native.Services;

namespace SyroTro.Native;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loops until the token is cancelled. Each pass times one health request and then waits ten
    /// seconds, so a slow request delays the next ping rather than overlapping it.
    /// </summary>
    private async Task RunPingLoopAsync(Uri server, CancellationTokenSource cancellation)
    {
        while (!cancellation.IsCancellationRequested)
        {
            try {
                var watch = Stopwatch.StartNew();
                // The relative URI replaces the path of server and keeps its scheme and host.
                using var response = await HealthClient.GetAsync(new Uri(server, "/api/health"), cancellation.Token);
                // The watch stops before the status check, so it times only the request. A
                // non-success status still throws and shows the dash.
                watch.Stop();
                response.EnsureSuccessStatusCode();
                // The text has the form " · 42 мс". RefreshQualityAsync strips the leading space
                // and dot before showing it.
                await Dispatcher.InvokeAsync(() => PingText.Text = $" · {watch.ElapsedMilliseconds} мс");
            } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { break; } catch {
                // Any other failure, including a cancellation not caused by this token, shows a
                // placeholder instead of leaving an old time in place.
                await Dispatcher.InvokeAsync(() => PingText.Text = " · ping —");
            }
            // Cancellation during the wait ends the loop at once instead of after another request.
            try { await Task.Delay(TimeSpan.FromSeconds(10), cancellation.Token); } catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Keeps the owner window and target menu so that Add can be called once per device group.
    /// </summary>
    private sealed class ContextMenuSnapshot(MainWindow owner, ContextMenu menu)
    {
        /// <summary>
        /// Adds one submenu per call. The submenu is disabled when devices is empty, and only the
        /// item equal to active is checked.
        /// </summary>
        public void Add(string heading, NativeMediaDevice[] devices, NativeMediaDevice active, bool microphone)
        {
            var group = new MenuItem { Header = heading, IsEnabled = devices.Length > 0 };
            foreach (var device in devices) {
                var item = new MenuItem { Header = device.Name, IsCheckable = true, IsChecked = device == active };
                // Errors are caught here because nothing awaits the click handler. Otherwise they
                // would escape it; instead they are shown in the audio device notice.
                item.Click += async (_, _) => {
                    try { await owner.ChangeCallDeviceAsync(device, microphone); }
                    catch (Exception error) { owner.UpdateAudioDeviceNotice(UserFacingError(error)); }
                };
                group.Items.Add(item);
            }
            menu.Items.Add(group);
        }
    }

    /// <summary>
    /// Rebuilds the result buttons from scratch on every call.
    /// </summary>
    private void RefreshSettingsSearch()
    {
        // A missing text box or null text counts as an empty query.
        var query = SettingsSearchText?.Text?.Trim() ?? "";
        var settings = new (string Label, string Keywords, Action Reveal)[]
        {
            ("Качество связи", "quality", () => CallQuality_Click(this, new RoutedEventArgs())),
            ("Устройство микрофона", "microphone audio", () => MicrophonePicker.BringIntoView()),
            ("Режим микрофона", "mic mode voice клавиша", () => MicrophoneModePicker.BringIntoView()),
            ("Камера для демонстрации", "camera image видео", () => CameraPicker.BringIntoView()),
            ("Качество демонстрации", "screen video экран", () => {
                // Outside a room this only scrolls to the picker. Inside one it closes settings
                // and opens the screen panel instead.
                if (_activeRoomId is null) { ScreenQualityPicker.BringIntoView(); return; }
                CloseSettings();
                RailScreen_Click(this, new RoutedEventArgs());
            }),
            ("Устройства и безопасность", "sessions сеансы security яндекс", () => AccountSessions_Click(this, new RoutedEventArgs())),
            ("Звук входа в комнату", "chat sound", () => ChatSoundSettings.BringIntoView()),
            ("Тема оформления", "theme тема вид", () => ThemePicker.BringIntoView()),
        };
        // Every space-separated word must appear, ignoring case, in label plus keywords. For
        // example, "mic voice" matches only the microphone-mode entry. An empty query matches
        // every entry, because All over no words is true.
        var visible = settings.Where(setting => query.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .All(word => (setting.Label + " " + setting.Keywords).Contains(word, StringComparison.OrdinalIgnoreCase))).ToArray();
        SettingsSearchResults.Children.Clear();
        foreach (var setting in visible) {
            var button = new Button { Content = setting.Label };
            button.Click += (_, _) => setting.Reveal();
            SettingsSearchResults.Children.Add(button);
        }
        // Hidden for a blank query even though all entries match, and hidden when nothing matches.
        SettingsSearchResults.Visibility = string.IsNullOrWhiteSpace(query) || visible.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// The dialog is built in code. latest holds the last statistics read by RefreshQualityAsync,
    /// and the mark handler sends them. The timer starts only after the first refresh click, so the
    /// text is empty until then. ShowDialog blocks, so the method finishes once the dialog closes.
    /// </summary>
    private async Task OpenCallQualityAssistantAsync()
    {
        CallQuality? latest = null;
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var mark = new Button { Content = "Отметить проблему", IsEnabled = _activeRoomId is not null, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(9, 5, 9, 5) };
        mark.SetResourceReference(BackgroundProperty, "PanelRaisedBrush");
        mark.SetResourceReference(Control.BorderBrushProperty, "BorderBrush");
        mark.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        var markStatus = new TextBlock { Margin = new Thickness(0, 2, 0, 8), TextWrapping = TextWrapping.Wrap };
        markStatus.SetResourceReference(ForegroundProperty, "TextSecondaryBrush");
        // The button stays disabled while the request runs, so a second click cannot send a
        // duplicate mark. finally re-enables it only if a room is still active.
        mark.Click += async (_, _) => {
            mark.IsEnabled = false;
            markStatus.Text = "Сохраняем отметку…";
            try {
                var room = _activeRoomId;
                var track = _selectedVideoTrackId;
                // For the local screen share, fps is the submitted rate. Otherwise it is the
                // latest incoming frame's rate, but only if that frame has a nonzero ReceivedAt
                // timestamp, belongs to the selected track and arrived within three seconds. In
                // every other case fps is null.
                double? fps = track == "local-screen"
                    ? _media.ReadScreenSubmittedFps()
                    : (_latestVideoFrame is { ReceivedAt: not 0 } frame && frame.TrackId == track && Stopwatch.GetElapsedTime(frame.ReceivedAt) < TimeSpan.FromSeconds(3) ? frame.IncomingFps : null);
                var (id, lossPercent) = await _media.ReadVideoMarkAsync(track);
                // The room is captured before the awaits. If there was no room, or the room
                // changed meanwhile, the mark is abandoned rather than attached to the wrong call.
                if (room is null || room != _activeRoomId) throw new InvalidOperationException("Комната изменилась.");
                // Audio loss, RTT and jitter come from latest. They are null if no refresh has
                // succeeded.
                var result = await _signaling.MarkCallAsync(new { trackId = id, fps, videoLossPercent = lossPercent, audioLossPercent = latest?.LossPercent, rttMs = latest?.RoundTripMs, jitterMs = latest?.JitterMs });
                if (!result.Ok) throw new InvalidOperationException(result.Error ?? "Сервер не подтвердил метку.");
                var moment = DateTimeOffset.FromUnixTimeMilliseconds(result.At);
                // The range spans one minute either side of the server's Unix-millisecond
                // timestamp. For example, At=1000000 gives from=940000&to=1060000.
                var range = $"from={result.At - 60_000}&to={result.At + 60_000}";
                var output = $"{moment:O} · {result.Id}" + (id is null ? "" : $" · {id}") + $"\nGrafana: {range}";
                // The clipboard can throw ExternalException, for instance when another process
                // holds it. The mark is already saved, so only the message changes.
                try { Clipboard.SetText(output); markStatus.Text = "Метка сохранена и скопирована.\n" + output; }
                catch (ExternalException) { markStatus.Text = "Метка сохранена.\n" + output; }
            } catch (Exception error) { markStatus.Text = UserFacingError(error); }
            finally { mark.IsEnabled = _activeRoomId is not null; }
        };
        // Fires every four seconds once started. The Closed handler stops it so that no refresh
        // runs after the dialog is gone.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        timer.Tick += async (_, _) => await RefreshQualityAsync();
        var dialog = CreateAccountDialog("Диагностика звонка");
        var body = new StackPanel();
        var refresh = new Button { Content = "Обновить", Margin = new Thickness(0, 0, 0, 8), HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(9, 5, 9, 5) };
        refresh.SetResourceReference(BackgroundProperty, "PanelRaisedBrush");
        refresh.SetResourceReference(Control.BorderBrushProperty, "BorderBrush");
        refresh.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        refresh.Click += async (_, _) => { timer.Start(); await RefreshQualityAsync(); };
        dialog.Closed += (_, _) => timer.Stop();
        body.Children.Add(text); body.Children.Add(refresh);
        body.Children.Add(mark);
        body.Children.Add(markStatus);
        dialog.Content = body;
        dialog.ShowDialog();
        return;
        // Shares text and latest with the handlers above. " · 42 мс" is shown as "42 мс". A null
        // result means no room. A failure clears latest so that a later mark does not send stale
        // statistics.
        async Task RefreshQualityAsync()
        {
            var ping = string.IsNullOrWhiteSpace(PingText.Text) ? "—" : PingText.Text.TrimStart(' ', '·');
            try {
                var result = latest = await _media.ReadCallQualityAsync();
                text.Text = $"Пинг до сервера: {ping}\n" + (result is null ? "Войди в комнату для замеров медиасвязи." : $"RTT медиасвязи: {Metric(result.RoundTripMs, "мс")}\nДжиттер голоса: {Metric(result.JitterMs, "мс")}\nПотери входящего голоса: {Metric(result.LossPercent, "%")}\nСоединение: {result.Route}");
            } catch {
                latest = null;
                text.Text = $"Пинг до сервера: {ping}\nНет данных о медиасвязи.";
            }
        }
    }

    /// <summary>
    /// Each call reloads the sessions, optionally first revoking one session id or "all".
    /// </summary>
    private sealed class SessionsDialogState(MainWindow owner, StackPanel list, Window dialog)
    {
        public async Task RefreshAsync(string? revoke = null)
        {
            // Disabling the list blocks a second revoke while this request is in flight.
            list.IsEnabled = false;
            try {
                var result = await owner._accounts.ManageSessionsAsync(revoke);
                // If the dialog was closed during the await, only a sign-out still matters, and
                // the owner is not closed again during shutdown.
                if (!dialog.IsVisible) {
                    if (result.SignedOut && !owner._shutdownInProgress) owner.Close();
                    return;
                }
                // A sign-out, such as after revoking every session, closes both the dialog and the
                // main window.
                if (result.SignedOut) {
                    dialog.Close();
                    owner.Close();
                    return;
                }
                list.Children.Clear();
                foreach (var session in result.Sessions) {
                    // Falls back to the client name when the device has none.
                    var name = (session.DeviceName ?? session.Client) + (session.Current ? " · этот сеанс" : "");
                    var login = session.CreatedAt?.ToLocalTime().ToString("g") ?? "неизвестно";
                    var active = session.LastActiveAt?.ToLocalTime().ToString("g") ?? "нет данных";
                    var panel = new StackPanel();
                    panel.Children.Add(new TextBlock { Text = name, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
                    var detail = new TextBlock { Text = $"{session.Client}\nВход · {login}\nПоследняя активность · {active}", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) };
                    detail.SetResourceReference(ForegroundProperty, "TextSecondaryBrush");
                    panel.Children.Add(detail);
                    var revokeButton = new Button { Content = "Завершить", HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(8, 5, 8, 5) };
                    revokeButton.SetResourceReference(BackgroundProperty, "PanelRaisedBrush");
                    // Each button calls back into RefreshAsync with its session id, so the list is
                    // rebuilt from the server's reply.
                    revokeButton.Click += async (_, _) => await RefreshAsync(session.Id);
                    panel.Children.Add(revokeButton);
                    var border = new Border { Child = panel, Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 8), CornerRadius = new CornerRadius(9), BorderThickness = new Thickness(1) };
                    border.SetResourceReference(BackgroundProperty, "InkBrush");
                    border.SetResourceReference(BorderBrushProperty, "BorderBrush");
                    list.Children.Add(border);
                }
                var signOut = new Button { Content = "Выйти на всех устройствах", Margin = new Thickness(0, 12, 0, 0) };
                signOut.Click += async (_, _) => { if (MessageBox.Show(dialog, "Завершить все сеансы, включая этот?", "SyroTro", MessageBoxButton.YesNo) == MessageBoxResult.Yes) await RefreshAsync("all"); };
                list.Children.Add(signOut);
            } catch {
                list.Children.Clear();
                var refresh = new Button { Content = "Не удалось загрузить сеансы. Повторить" };
                refresh.Click += async (_, _) => await RefreshAsync();
                list.Children.Add(refresh);
            } finally { list.IsEnabled = true; }
        }
    }

    /// <summary>
    /// Does nothing unless the microphone button is enabled and a room is active.
    /// </summary>
    private async void ToggleMicrophone()
    {
        if (!MicrophoneButton.IsEnabled || _activeRoomId is null) return;
        var armed = !MicrophoneArmed;
        // In push-to-talk mode the new state goes to PushToTalkEnabled, otherwise to
        // MicrophoneEnabled. Both are flipped from the current MicrophoneArmed value.
        _preferences = _preferences.PushToTalk ? _preferences with { PushToTalkEnabled = armed } : _preferences with { MicrophoneEnabled = armed };
        SavePreferencesQuietly();
        _channelSounds.Play(armed ? ChannelSound.MicrophoneEnabled : ChannelSound.MicrophoneDisabled);
        RefreshTalkTimer();
        // The preference is saved and the sound played before the new state is applied to media.
        await ApplyMicrophoneStateAsync();
    }
}
