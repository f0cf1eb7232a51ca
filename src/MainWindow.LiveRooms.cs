/*
 * Builds and refreshes the live-room part of the main window: the room list, the participant cards
 * with their per-person menus, the local speaking indicators, and the reset that runs when the
 * user leaves a room. UpdateRooms stores the server's list and calls RenderRooms, which rebuilds
 * every room button. RenderParticipants rebuilds every card through CreateParticipantCard, which
 * attaches a menu from CreateParticipantMenu to each remote card. The self card's dot is stored in
 * _selfSpeakingDot, and the flag in _selfSpeaking lets a rebuilt card show the current speaking
 * state. ResetActiveRoom clears the room state first and then re-renders the chat, rooms and
 * participants from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SyroTro.Native.Models;

namespace SyroTro.Native;

public partial class MainWindow
{
    /// <summary>
    /// Replaces any running ping monitor with a new one for the given server; the returned task is
    /// not awaited, so this method returns at once.
    /// </summary>
    private void StartPingMonitor(Uri server)
    {
        // The old source is cancelled before it is disposed, because Cancel on a disposed
        // CancellationTokenSource throws ObjectDisposedException.
        _pingCancellation?.Cancel();
        _pingCancellation?.Dispose();
        // The local copy is passed to the loop so the loop keeps its own source even after a later
        // call swaps the field.
        var cancellation = _pingCancellation = new System.Threading.CancellationTokenSource();
        _ = RunPingLoopAsync(server, cancellation);
    }

    /// <summary>
    /// Stores the latest room list and marks the list ready before rendering. The hint shows an
    /// empty-server message for zero rooms, otherwise a guest or regular prompt. A pending invite
    /// is then offered without awaiting it.
    /// </summary>
    private void UpdateRooms(IReadOnlyList<RoomInfo> rooms)
    {
        _rooms = rooms;
        _roomListReady = true;
        RenderRooms();
        RoomsHint.Text = rooms.Count == 0
            ? "Сервер подключён, но доступных комнат пока нет"
            : _guestServer ? "Гостевая комната · до 5 участников" : "Выбери комнату для безопасного нативного входа";
        _ = OfferPendingInviteAsync();
    }

    /// <summary>
    /// Rebuilds the whole room list from FilteredRooms. The panel is cleared first so repeated
    /// calls never duplicate buttons.
    /// </summary>
    private void RenderRooms()
    {
        RoomListPanel.Children.Clear();
        foreach (var room in FilteredRooms())
        {
            // Room ids are matched with an ordinal comparison, so ids that differ only in case
            // count as different rooms.
            var isActive = string.Equals(room.Id, _activeRoomId, StringComparison.Ordinal);
            // Tag carries the RoomInfo, so the click handler and context menu are tied to this
            // room's data.
            var button = new Button
            {
                Tag = room,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                Padding = new Thickness(10, 9, 10, 9),
                Margin = new Thickness(0, 0, 0, 4),
                BorderThickness = new Thickness(1),
                BorderBrush = System.Windows.Media.Brushes.Transparent,
                Background = System.Windows.Media.Brushes.Transparent
            };
            if (isActive)
            {
                // SetResourceReference keeps these brushes tied to the resource key, so they
                // follow resource changes. The FindResource calls below capture the brush once at
                // render time.
                button.SetResourceReference(BorderBrushProperty, "LimeBrush");
                button.SetResourceReference(BackgroundProperty, "PanelRaisedBrush");
            }

            button.Click += RoomButton_Click;
            button.ContextMenu = CreateRoomMenu(room);
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var text = new StackPanel();
            // Favourite rooms get a star before the name; the name trims with an ellipsis instead
            // of wrapping.
            text.Children.Add(new TextBlock
            {
                Text = IsFavoriteRoom(room) ? $"★ {room.Name}" : room.Name,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = (System.Windows.Media.Brush)FindResource("TextBrush"),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            // A null or whitespace topic falls back to a fixed placeholder label.
            text.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(room.Topic) ? "Канал" : room.Topic,
                FontSize = 9,
                Margin = new Thickness(0, 2, 0, 0),
                Foreground = (System.Windows.Media.Brush)FindResource("MutedBrush"),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            var count = new TextBlock
            {
                Text = $"{room.Count} онлайн",
                FontSize = 10,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = (System.Windows.Media.Brush)FindResource("LimeBrush")
            };
            // The count sits in the Auto column, so the star-width text column takes the remaining
            // width and is the part that gets trimmed.
            Grid.SetColumn(count, 1);
            grid.Children.Add(text);
            grid.Children.Add(count);
            button.Content = grid;
            RoomListPanel.Children.Add(button);
        }
    }

    /// <summary>
    /// The old self dot's animation is removed and the field nulled before the panel is cleared. A
    /// new dot exists only if a self card is created again below.
    /// </summary>
    private void RenderParticipants()
    {
        _selfSpeakingDot?.BeginAnimation(OpacityProperty, null);
        _selfSpeakingDot = null;
        ParticipantsPanel.Children.Clear();
        // Counts the user in only while a room is active: three remote participants in a room show
        // 4. With no active room only the remote count is shown.
        ParticipantCountText.Text = (_participants.Count + (_activeRoomId is null ? 0 : 1)).ToString();
        if (_activeRoomId is null)
        {
            return;
        }

        // Self name falls back from the in-room name to the account name to the saved preference.
        // The card reads as muted when the microphone is disabled.
        ParticipantsPanel.Children.Add(CreateParticipantCard(
            _selfDisplayName ?? _accounts.DisplayName ?? _preferences.DisplayName,
            !_media.IsMicrophoneEnabled,
            true));
        // Remote cards are ordered by name with a culture-aware, case-insensitive comparer.
        foreach (var participant in _participants.Values.OrderBy(participant => participant.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            ParticipantsPanel.Children.Add(CreateParticipantCard(participant.Name, participant.Muted, false, participant.Id, participant.Profile));
        }
    }

    /// <summary>
    /// Builds one fixed-width participant card with an initial-letter avatar, a name line, and a
    /// muted or connected status line. A blank or whitespace name shows "?" in the avatar;
    /// otherwise the first UTF-16 character is upper-cased, so "anna" shows "A". Self cards also
    /// get the speaking dot; remote cards with an id get the volume menu.
    /// </summary>
    private Border CreateParticipantCard(
        string name,
        bool muted,
        bool isSelf,
        string? participantId = null,
        VoiceProfile? profile = null)
    {
        var card = new Border
        {
            Width = 148,
            Margin = new Thickness(0, 0, 9, 9),
            Padding = new Thickness(11, 9, 11, 9),
            Background = (System.Windows.Media.Brush)FindResource("PanelRaisedBrush"),
            BorderBrush = (System.Windows.Media.Brush)FindResource("BorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(11)
        };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var avatar = new Border
        {
            Width = 30,
            Height = 30,
            CornerRadius = new CornerRadius(10)
        };
        avatar.SetResourceReference(BackgroundProperty, "PanelBrush");
        avatar.Child = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(name) ? "?" : name[..1].ToUpperInvariant(),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            FontWeight = FontWeights.Bold,
            Foreground = (System.Windows.Media.Brush)FindResource("LimeBrush")
        };
        var text = new StackPanel { Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = isSelf ? $"{name} (вы)" : name,
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        text.Children.Add(new TextBlock
        {
            Text = muted ? "Микрофон выключен" : "На связи",
            FontSize = 8,
            Margin = new Thickness(0, 2, 0, 0),
            Foreground = muted
                ? (System.Windows.Media.Brush)FindResource("DangerBrush")
                : (System.Windows.Media.Brush)FindResource("LimeBrush")
        });
        Grid.SetColumn(text, 1);
        grid.Children.Add(avatar);
        // The dot has no column set, so it shares column 0 with the avatar and is pinned to its
        // lower right. It is added after the avatar, so it draws on top.
        if (isSelf)
        {
            _selfSpeakingDot = new System.Windows.Shapes.Ellipse
            {
                Width = 8,
                Height = 8,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                Visibility = Visibility.Collapsed
            };
            _selfSpeakingDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "LimeBrush");
            grid.Children.Add(_selfSpeakingDot);
            // Passing !muted && _selfSpeaking means a muted self card never shows the dot, even
            // while _selfSpeaking is true.
            UpdateSelfSpeakingDot(!muted && _selfSpeaking);
        }

        grid.Children.Add(text);
        card.Child = grid;
        // Only remote participants with a known id get a menu; the self card has none.
        if (!isSelf && participantId is not null)
        {
            card.ContextMenu = CreateParticipantMenu(name, participantId, profile);
        }
        return card;
    }

    /// <summary>
    /// Builds the context menu for one remote participant. Voice and screen-audio volumes are read,
    /// set and saved under the participant's name, not the id. Each saved value is read back from
    /// _media after setting, so preferences store what the media layer holds.
    /// </summary>
    private ContextMenu CreateParticipantMenu(string participantName, string participantId, VoiceProfile? profile)
    {
        var menu = new ContextMenu { MinWidth = 250, Padding = new Thickness(10) };
        menu.ItemContainerStyle = (Style)FindResource("ParticipantMenuItemStyle");
        var panel = new StackPanel();
        var title = new TextBlock { Text = participantName, FontWeight = FontWeights.SemiBold, Margin = new Thickness(2, 0, 2, 8) };
        var volumeLabel = new TextBlock
        {
            Text = $"Громкость · {Math.Round(_media.GetParticipantVolume(participantName) * 100)}%",
            FontSize = 10,
            Margin = new Thickness(2, 0, 2, 5)
        };
        // The 0–200 slider snaps to steps of 5 and maps to a gain of 0–2: a value of 150 sets 1.5,
        // and 100 is unity.
        var slider = new Slider
        {
            Minimum = 0,
            Maximum = 200,
            Value = _media.GetParticipantVolume(participantName) * 100,
            TickFrequency = 5,
            IsSnapToTickEnabled = true
        };
        slider.ValueChanged += (_, _) =>
        {
            _media.SetParticipantVolume(participantName, (float)(slider.Value / 100));
            _preferences.ParticipantVolumes[participantName] = _media.GetParticipantVolume(participantName);
            SavePreferencesQuietly();
            volumeLabel.Text = $"Громкость · {Math.Round(slider.Value)}%";
        };
        var mute = new Button { Content = "Заглушить для меня", Margin = new Thickness(0, 10, 0, 5), Padding = new Thickness(9, 6, 9, 6) };
        // Mute and reset only move the slider, so its ValueChanged handler applies and saves the
        // change. If the slider already holds that value, no event fires and nothing is saved.
        mute.Click += (_, _) => { slider.Value = 0; menu.IsOpen = false; };
        var reset = new Button { Content = "Сбросить громкость", Padding = new Thickness(9, 6, 9, 6) };
        reset.Click += (_, _) => { slider.Value = 100; menu.IsOpen = false; };
        panel.Children.Add(title);
        panel.Children.Add(volumeLabel);
        panel.Children.Add(slider);
        panel.Children.Add(mute);
        panel.Children.Add(reset);
        // The profile entry appears only when a profile was supplied.
        if (profile is not null)
        {
            var profileButton = new Button { Content = "Профиль", Margin = new Thickness(0, 6, 0, 0) };
            profileButton.Click += (_, _) =>
            {
                menu.IsOpen = false;
                var profilePanel = new StackPanel { Margin = new Thickness(20) };
                profilePanel.Children.Add(new TextBlock
                {
                    Text = participantName,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 18
                });
                profilePanel.Children.Add(new TextBlock
                {
                    Text = "Дата регистрации · " + string.Join(".", profile.RegisteredOn.Split('-').Reverse()),
                    Margin = new Thickness(0, 8, 0, 8)
                });
                // The first username in the list is labelled as the active one; the rest are
                // listed plainly.
                foreach (var (username, index) in profile.Usernames.Select((value, i) => (value, i)))
                {
                    profilePanel.Children.Add(new TextBlock { Text = (index == 0 ? "Активный · @" : "@") + username });
                }
                var chat = new Button { Content = "Личный чат · в разработке", IsEnabled = false, Margin = new Thickness(0, 12, 0, 0) };
                profilePanel.Children.Add(chat);
                var window = new Window
                {
                    Owner = this,
                    Title = "Профиль участника",
                    Width = 350,
                    SizeToContent = SizeToContent.Height,
                    ResizeMode = ResizeMode.NoResize,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Background = (System.Windows.Media.Brush)FindResource("PanelBrush"),
                    Foreground = (System.Windows.Media.Brush)FindResource("TextBrush"),
                    Content = profilePanel
                };
                // The profile window is modal and centred on this window, its owner.
                window.ShowDialog();
            };
            panel.Children.Add(profileButton);
        }
        menu.Items.Add(panel);

        // Screen-share audio uses a separate 0–100 slider, a gain of 0–1, with no tick snapping.
        // It is added after the profile button, so it appears below it.
        var screenVolume = new Slider
        {
            Minimum = 0,
            Maximum = 100,
            Value = _media.GetScreenAudioVolume(participantName) * 100
        };
        var screenLabel = new TextBlock
        {
            Text = $"Звук демонстрации · {screenVolume.Value:0}%",
            Margin = new Thickness(2, 10, 2, 5)
        };
        screenVolume.ValueChanged += (_, _) =>
        {
            _media.SetScreenAudioVolume(participantName, (float)(screenVolume.Value / 100));
            _preferences.ScreenAudioVolumes[participantName] = _media.GetScreenAudioVolume(participantName);
            SavePreferencesQuietly();
            screenLabel.Text = $"Звук демонстрации · {screenVolume.Value:0}%";
        };
        panel.Children.Add(screenLabel);
        panel.Children.Add(screenVolume);
        var poke = new Button { Content = "👆 Толкнуть", Margin = new Thickness(0, 8, 0, 0) };
        // The menu is closed before awaiting the server. A false result means the participant left
        // or was poked recently; a timeout has its own message, and any other exception is turned
        // into a user-facing text.
        poke.Click += async (_, _) =>
        {
            menu.IsOpen = false;
            try
            {
                var delivered = await _signaling.PokeAsync(participantId);
                ShowPokeNotice(delivered
                    ? $"Толчок отправлен: {participantName}."
                    : "Участник вышел или толчок был отправлен недавно.");
            }
            catch (TimeoutException) { ShowPokeNotice("Сервер не подтвердил отправку толчка."); }
            catch (Exception exception) { ShowPokeNotice(UserFacingError(exception)); }
        };
        panel.Children.Add(poke);
        return menu;
    }

    /// <summary>
    /// Leaves the current room: clears call, chat and video state, disables the room controls, and
    /// restores default labels. _activeRoomId is nulled before the final renders, so no room button
    /// is highlighted and the participant panel stays empty with a count of 0.
    /// </summary>
    private void ResetActiveRoom(string message)
    {
        _activeRoomId = null;
        StopCallAudio();
        _selfDisplayName = null;
        _chatSenderId = null;
        _participants.Clear();
        _showingLocalScreen = false;
        StopWatchingText.Text = "Прекратить просмотр";
        ActiveRoomTitle.Text = "Комната не выбрана";
        ActiveRoomSubtitle.Text = "Выбери комнату из списка слева";
        CallStatusTitle.Text = "Сервер подключён";
        CallStatusText.Text = message;
        LeaveButton.IsEnabled = false;
        MicrophoneButton.IsEnabled = false;
        DeafenButton.IsEnabled = false;
        ScreenShareTopButton.IsEnabled = false;
        CameraTopButton.IsEnabled = false;
        CameraBottomButton.IsEnabled = false;
        CameraTopText.Text = "Камера";
        SetControlState(CameraBottomButton, false, "Камера выключена");
        ScreenShareTopText.Text = "Демонстрация";
        SetControlState(MicrophoneButton, false, "Микрофон выключен");
        SetControlState(DeafenButton, true, "Звук включён");
        SetControlState(ScreenControlButton, false, "Демонстрация выключена");
        _pokeNoticeTimer.Stop();
        PokeNoticeText.Visibility = Visibility.Collapsed;
        ChatWarningText.Visibility = Visibility.Collapsed;
        ClearVideoSources();
        SetLocalSpeakingVisual(false);
        ChatInput.Clear();
        ChatInput.IsEnabled = false;
        ChatSendButton.IsEnabled = false;
        _chatMessages.Clear();
        RenderChat();
        RenderRooms();
        RenderParticipants();
    }

    /// <summary>
    /// Stores the speaking flag so a later card rebuild shows the right dot, then updates the dot
    /// and the large speaking ring.
    /// </summary>
    private void SetLocalSpeakingVisual(bool speaking)
    {
        _selfSpeaking = speaking;
        UpdateSelfSpeakingDot(speaking);
        // Existing animations are removed first in both branches. This stops new ones stacking,
        // and lets the plain values set below take effect.
        SpeakingRing.BeginAnimation(OpacityProperty, null);
        SpeakingRingScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, null);
        SpeakingRingScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, null);
        if (!speaking)
        {
            SpeakingRing.Opacity = 0;
            SpeakingRingScale.ScaleX = 1;
            SpeakingRingScale.ScaleY = 1;
            SelfSpeakingAvatar.BorderThickness = new Thickness(0);
            return;
        }

        // Each direction lasts 520 ms and auto-reverses, so one pulse cycle takes 1040 ms. The
        // ring grows to 1.16 times its size while opacity moves between 0.35 and 0.95.
        var duration = TimeSpan.FromMilliseconds(520);
        var scale = new System.Windows.Media.Animation.DoubleAnimation(1, 1.16, duration)
        {
            AutoReverse = true,
            RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
        };
        var opacity = new System.Windows.Media.Animation.DoubleAnimation(0.35, 0.95, duration)
        {
            AutoReverse = true,
            RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
        };
        SpeakingRing.BeginAnimation(OpacityProperty, opacity);
        // The same scale animation drives X and Y, so the ring grows evenly.
        SpeakingRingScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, scale);
        SpeakingRingScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, scale);
        SelfSpeakingAvatar.BorderBrush = (System.Windows.Media.Brush)FindResource("LimeBrush");
        SelfSpeakingAvatar.BorderThickness = new Thickness(2);
    }

    /// <summary>
    /// Does nothing when no self card exists. Otherwise it shows the dot and pulses its opacity
    /// between 0.45 and 1 over 400 ms each way, or hides it with no animation.
    /// </summary>
    private void UpdateSelfSpeakingDot(bool speaking)
    {
        if (_selfSpeakingDot is null)
        {
            return;
        }
        _selfSpeakingDot.BeginAnimation(OpacityProperty, null);
        _selfSpeakingDot.Visibility = speaking ? Visibility.Visible : Visibility.Collapsed;
        if (speaking)
        {
            _selfSpeakingDot.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(
                0.45,
                1,
                TimeSpan.FromMilliseconds(400))
            {
                AutoReverse = true,
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            });
        }
    }

    /// <summary>
    /// Drops all video state and hides the video area; any popout is closed first.
    /// </summary>
    private void ClearVideoSources()
    {
        CloseVideoPopout();
        _videoSources.Clear();
        // Of the collections cleared here, only the pending frames are cleared inside the
        // _pendingVideoGate lock.
        lock (_pendingVideoGate)
        {
            _pendingVideoFrames.Clear();
        }
        _hiddenVideoTracks.Clear();
        _selectedVideoTrackId = null;
        VideoSourceStripPanel.Children.Clear();
        VideoSourceStrip.Visibility = Visibility.Collapsed;
        // The viewed video is updated after the selection is nulled, so it sees no selected track.
        UpdateViewedVideo();
        HideCurrentVideo();
    }

    /// <summary>
    /// An async void handler, so the event fires the send without waiting for it.
    /// </summary>
    private async void SendChat_Click(object sender, RoutedEventArgs e) => await SendChatAsync();

    /// <summary>
    /// Enter sends the message; Shift+Enter and all other keys are left unhandled.
    /// </summary>
    private async void ChatInput_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter || System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift))
        {
            return;
        }

        // Handled is set before awaiting so the Enter press does not also reach the input box.
        e.Handled = true;
        await SendChatAsync();
    }
}
