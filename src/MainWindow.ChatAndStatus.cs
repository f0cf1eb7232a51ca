/*
 * Handles the main window's chat panel, connection status display, server address and name checks,
 * saved volumes and shutdown. Chat text goes out through the signaling service with a five-second
 * limit between sends. Incoming messages are dropped if their id is already listed, the list keeps
 * the newest 200, and the panel is rebuilt from that list on every change. Status updates play a
 * sound when the connection state changes and clear the room list while disconnected. Closing the
 * window is cancelled once, teardown runs asynchronously, and then a second close is let through
 * once `_shutdownConfirmed` is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using SyroTro.Native.Models;
using SyroTro.Native.Services;

namespace SyroTro.Native;

public partial class MainWindow : Window
{
    private async Task SendChatAsync()
    {
        // The room is captured before the await, so later checks can tell whether the user left or
        // switched rooms while the send was in flight.
        var roomId = _activeRoomId;
        if (roomId is null || !ChatSendButton.IsEnabled) return;

        var text = ChatInput.Text.Trim();
        if (text.Length == 0) return;
        // The timestamp is set only after a successful send, so a failed send does not start the
        // wait. Example: a send at 0 s blocks another attempt at 3 s, but one at 6 s goes through.
        if (_lastChatSend is { } last && Stopwatch.GetElapsedTime(last) < TimeSpan.FromSeconds(5))
        {
            ChatWarningText.Text = "Сообщения можно отправлять раз в 5 секунд.";
            ChatWarningText.Visibility = Visibility.Visible;
            return;
        }
        ChatWarningText.Visibility = Visibility.Collapsed;

        try
        {
            ChatInput.IsEnabled = false;
            ChatSendButton.IsEnabled = false;
            await _signaling.SendChatAsync(text);
            _lastChatSend = Stopwatch.GetTimestamp();
            // The box is cleared only if the user is still in the same room and has not edited the
            // text during the await. Otherwise their new input is kept.
            if (_activeRoomId == roomId && ChatInput.Text.Trim() == text) ChatInput.Clear();
        }
        catch (Exception exception)
        {
            // A refused message is shown beside the chat; the connection itself is not lost.
            ChatWarningText.Text = UserFacingError(exception);
            ChatWarningText.Visibility = Visibility.Visible;
        }
        finally
        {
            // If the room changed during the send, the controls are left as they are.
            if (_activeRoomId == roomId)
            {
                ChatInput.IsEnabled = true;
                ChatSendButton.IsEnabled = true;
                ChatInput.Focus();
            }
        }
    }

    private void AppendChatMessage(ChatMessage message)
    {
        // Messages arriving with no active room, or repeating a listed id, are ignored.
        if (_activeRoomId is null || _chatMessages.Any(existing => existing.Id == message.Id)) return;
        _chatMessages.Add(message);
        // The oldest entries are dropped first: with 205 messages, the first 5 are removed.
        if (_chatMessages.Count > 200)
            _chatMessages.RemoveRange(0, _chatMessages.Count - 200);
        PlayIncomingChatSound(message);
        RenderChat();
    }

    private void RenderChat()
    {
        UpdateRoomChatSoundButton();
        // The whole panel is rebuilt on every call. The 200-message cap bounds the cost.
        ChatMessagesPanel.Children.Clear();
        ChatCountText.Text = _chatMessages.Count.ToString();
        if (_chatMessages.Count == 0)
        {
            ChatEmptyText.Text = _activeRoomId is null ? "Войди в комнату, чтобы написать сообщение." : "Пока нет сообщений. Напиши первым.";
            // The same empty-state panel element is re-added after each Clear.
            ChatMessagesPanel.Children.Add(ChatEmptyPanel);
            return;
        }

        foreach (var message in _chatMessages)
        {
            var row = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(new TextBlock { Text = message.Name, FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("TextBrush") });
            // A time of 0 or less shows the render moment, so that label can change on later
            // re-renders.
            var time = message.Time > 0
                ? DateTimeOffset.FromUnixTimeMilliseconds(message.Time).ToLocalTime()
                : DateTimeOffset.Now;
            header.Children.Add(new TextBlock { Text = time.ToString("HH:mm"), FontSize = 8, Margin = new Thickness(7, 2, 0, 0), Foreground = (Brush)FindResource("MutedBrush") });
            row.Children.Add(header);
            row.Children.Add(new TextBlock { Text = message.Text, FontSize = 10, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0), Foreground = (Brush)FindResource("TextSecondaryBrush") });
            ChatMessagesPanel.Children.Add(row);
        }

        ChatScrollViewer.ScrollToEnd();
    }

    private void UpdateConnectionStatus(string status, bool connected)
    {
        // Sounds play only on transitions tracked by `_wasSignalingConnected`. The lost-connection
        // sound is skipped once shutdown is confirmed.
        if (connected && !_wasSignalingConnected)
            _channelSounds.Play(ChannelSound.ServerConnected);
        else if (!connected && _wasSignalingConnected && !_shutdownConfirmed)
            _channelSounds.Play(ChannelSound.ConnectionLost);
        _wasSignalingConnected = connected;
        ConnectionStatusText.Text = status;
        // The bookmark button works only when no connect or disconnect is underway, and then
        // either while disconnected or on a guest server.
        ServerBookmarkButton.IsEnabled = !_connecting && !_disconnecting && (!connected || _guestServer);
        BookmarkConnectText.Text = connected ? "Подключено" : _connecting ? "Подключаемся…" : "Подключить";
        if (!connected)
        {
            // While disconnected, the room list is emptied and redrawn. The hint depends on
            // whether a connect attempt is running.
            _roomListReady = false;
            PingText.Text = string.Empty;
            _rooms = [];
            RenderRooms();
            RoomsHint.Text = _connecting ? "Подключаемся к серверу…" : "Подключись к серверу, чтобы увидеть комнаты";
        }
        // Resource references are used instead of fixed brushes, so a later change to these
        // resources is picked up.
        ConnectionDot.SetResourceReference(Ellipse.FillProperty, connected ? "LimeBrush" : "MutedBrush");
        ConnectionChip.SetResourceReference(Border.BackgroundProperty, connected ? "PanelRaisedBrush" : "PanelBrush");
        ConnectionChip.SetResourceReference(Border.BorderBrushProperty, connected ? "LimeBrush" : "BorderBrush");
        ConnectionStatusText.SetResourceReference(TextBlock.ForegroundProperty, connected ? "TextBrush" : "TextSecondaryBrush");
        PingText.SetResourceReference(TextBlock.ForegroundProperty, connected ? "TextSecondaryBrush" : "MutedBrush");
    }

    private void ShowConnectionError(string message)
    {
        ConnectionErrorText.Text = message;
        ConnectionErrorText.Visibility = Visibility.Visible;
        // A step that fails while the server stays connected, such as a busy camera, keeps the
        // connected state and the room list.
        UpdateConnectionStatus(_signaling.IsConnected ? "Подключено к серверу" : "Ошибка подключения", _signaling.IsConnected);
    }

    private static Uri NormalizeServerOrigin(string value)
    {
        // Only absolute HTTPS addresses with a host, no user info, no query and no fragment pass.
        if (!Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var origin) ||
            origin.Scheme != Uri.UriSchemeHttps ||
            string.IsNullOrEmpty(origin.Host) ||
            !string.IsNullOrEmpty(origin.UserInfo) ||
            !string.IsNullOrEmpty(origin.Query) ||
            !string.IsNullOrEmpty(origin.Fragment))
        {
            throw new ArgumentException("Укажи корректный HTTPS-адрес сервера без логина, параметров и фрагмента.");
        }
        return new Uri(origin.GetLeftPart(UriPartial.Authority));
    }

    private static string NormalizeDisplayName(string value)
    {
        var displayName = value?.Trim() ?? string.Empty;
        // Length is counted after trimming, so an all-whitespace name becomes empty and is
        // rejected.
        if (displayName.Length is < 1 or > 32)
            throw new ArgumentException("Имя должно содержать от 1 до 32 символов.");
        return displayName;
    }

    /// <summary>
    /// Argument exceptions carry the readable messages thrown by the normalizers above, so they are
    /// shown as they are.
    /// </summary>
    private static string UserFacingError(Exception exception) => exception switch
    {
        ArgumentException => exception.Message,
        TimeoutException => "Сервер не ответил вовремя. Проверь адрес и сеть.",
        _ => "Не удалось подключиться к SyroTro. Проверь HTTPS-адрес сервера и повтори попытку."
    };

    private static Dictionary<string, float> RestoreVolumes(
        Dictionary<string, float>? saved,
        Action<string, float> apply)
    {
        // Keys compare case-insensitively. Identities that differ only by case end up in one
        // entry, the later one winning, but `apply` is still called for each.
        Dictionary<string, float> restored = new(StringComparer.OrdinalIgnoreCase);
        if (saved == null) return restored;
        foreach ((string identity, float volume) in saved)
        {
            // Blank identities and NaN or infinite volumes are skipped.
            if (string.IsNullOrWhiteSpace(identity) || !float.IsFinite(volume)) continue;
            restored[identity] = volume;
            apply(identity, volume);
        }
        return restored;
    }

    private void SavePreferencesQuietly()
    {
        // File and permission errors are swallowed. Any other exception still propagates.
        try { _preferencesStore.Save(_preferences); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private async void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // This early return lets the second close, scheduled at the end of teardown, go through.
        if (_shutdownConfirmed) return;
        e.Cancel = true;
        // Close requests that arrive while teardown is running are cancelled and otherwise
        // ignored.
        if (_shutdownInProgress) return;
        _shutdownInProgress = true;
        StopUpdates();
        StopAudioTest();
        StopCallAudio();
        _screenDiagnosticsTimer.Stop();
        _pokeNoticeTimer.Stop();
        _incomingVideoStatsTimer.Stop();

        try
        {
            _pingCancellation?.Cancel();
            _pingCancellation?.Dispose();
            if (_activeRoomId is not null)
            {
                // The room is left before media and signaling are disposed. Each step swallows its
                // own failure so the remaining steps still run.
                try { await _signaling.LeaveRoomAsync(); }
                catch { }
            }
            try { await _media.DisposeAsync(); }
            catch { }
            try { await _signaling.DisposeAsync(); }
            catch { }
            _channelSounds.Dispose();
            _chatSounds.Dispose();
        }
        catch { }
        finally
        {
            _shutdownConfirmed = true;
            // Close is queued on the dispatcher rather than called inside this handler. The
            // handler then runs again and returns early because shutdown is confirmed.
            _ = Dispatcher.InvokeAsync(Close);
        }
    }
}
