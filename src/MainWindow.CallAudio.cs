using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using SyroTro.Native.Media;

namespace SyroTro.Native;

public partial class MainWindow
{
    private const int MicrophoneHotkeyId = 0x5359;
    private const int WmHotkey = 0x0312;
    private const uint VkF9 = 0x78;
    private const uint ModNoRepeat = 0x4000;
    private bool _assigningTalkKey;
    private bool _talkKeyHeld;
    private bool _microphoneHotkeyRegistered;
    /// <summary>
    /// The number of the microphone the watcher lost with none left to take over. The engine still
    /// holds it, so choosing that number again must reopen it rather than be skipped as unchanged.
    /// </summary>
    private int? _lostMicrophoneIndex;

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr window, int id);

    /// <summary>
    /// In push-to-talk the button arms the talk key; otherwise it is the microphone itself.
    /// </summary>
    private bool MicrophoneArmed => _preferences.PushToTalk ? _preferences.PushToTalkEnabled : _preferences.MicrophoneEnabled;

    private void InitializeCallAudio()
    {
        MicrophoneModePicker.SelectedIndex = _preferences.PushToTalk ? 1 : 0;
        TalkKeyButton.Content = TalkKeyName();
        // The engine asks this for every captured block, so releasing the key silences the very
        // next block instead of waiting for the next state change.
        _media.MicrophoneGate = () => !_preferences.PushToTalk || _talkKeyHeld;
        _talkTimer.Tick += async (_, _) =>
        {
            // The high bit of GetAsyncKeyState is set while the key is down, whichever program has
            // the focus.
            var held = (GetAsyncKeyState(_preferences.PushToTalkKey) & 0x8000) != 0;
            if (held == _talkKeyHeld) return;
            _talkKeyHeld = held;
            await ApplyMicrophoneStateAsync();
        };
        _audioDeviceTimer.Tick += async (_, _) => await CheckAudioDevicesAsync();
        _media.AudioDeviceFailed += microphone => _ = Dispatcher.InvokeAsync(() => ReopenAudioDeviceAsync(microphone));
        // F9 is registered with Windows so it works while another program has the focus. Without
        // key repeat, holding it toggles the microphone once.
        SourceInitialized += (_, _) =>
        {
            var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            _microphoneHotkeyRegistered = RegisterHotKey(source.Handle, MicrophoneHotkeyId, ModNoRepeat, VkF9);
            source.AddHook((IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled) =>
            {
                if (message == WmHotkey && wParam.ToInt32() == MicrophoneHotkeyId)
                {
                    ToggleMicrophone();
                    handled = true;
                }
                return IntPtr.Zero;
            });
        };
        Closed += (_, _) => UnregisterHotKey(new WindowInteropHelper(this).Handle, MicrophoneHotkeyId);
    }

    private async Task StartCallAudioAsync()
    {
        (_lastMicrophones, _lastSpeakers) = LiveKitNativeMediaEngine.DiscoverAudioDevices();
        _audioDeviceTimer.Start();
        RefreshTalkTimer();
        await ApplyMicrophoneStateAsync();
    }

    private void StopCallAudio()
    {
        _talkTimer.Stop();
        _audioDeviceTimer.Stop();
        _talkKeyHeld = false;
        _lostMicrophoneIndex = null;
        UpdateAudioDeviceNotice("");
    }

    /// <summary>
    /// The key is polled only in a room and in push-to-talk, so nothing reads the keyboard
    /// otherwise.
    /// </summary>
    private void RefreshTalkTimer()
    {
        if (_activeRoomId is not null && _preferences.PushToTalk)
        {
            _talkTimer.Start();
            return;
        }
        _talkTimer.Stop();
        _talkKeyHeld = false;
    }

    private async Task ApplyMicrophoneStateAsync()
    {
        if (_activeRoomId is null) return;
        var armed = MicrophoneArmed;
        try
        {
            await _media.SetMicrophoneEnabledAsync(armed && (!_preferences.PushToTalk || _talkKeyHeld));
            SetControlState(MicrophoneButton, armed, !armed ? "Микрофон выключен"
                : _preferences.PushToTalk ? $"Рация · удерживай {TalkKeyName()}" : "Микрофон включён");
            RenderParticipants();
            await _signaling.SendPeerStateAsync(!_media.IsMicrophoneEnabled);
        }
        catch (Exception error)
        {
            CallStatusText.Text = UserFacingError(error);
        }
    }

    private void Microphone_Click(object sender, RoutedEventArgs e) => ToggleMicrophone();

    private async void MicrophoneMode_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        _preferences = _preferences with { PushToTalk = MicrophoneModePicker.SelectedIndex == 1 };
        SavePreferencesQuietly();
        RefreshTalkTimer();
        await ApplyMicrophoneStateAsync();
    }

    private void TalkKey_Click(object sender, RoutedEventArgs e)
    {
        _assigningTalkKey = true;
        TalkKeyButton.Content = "Нажми клавишу… (Esc — отмена)";
    }

    private void CancelTalkKeyAssignment()
    {
        _assigningTalkKey = false;
        TalkKeyButton.Content = TalkKeyName();
    }

    private string TalkKeyName() => KeyInterop.KeyFromVirtualKey(_preferences.PushToTalkKey).ToString();

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (_assigningTalkKey)
        {
            // The pressed key is taken whole, so it neither types into a box nor clicks a button.
            e.Handled = true;
            if (key == Key.Escape)
            {
                CancelTalkKeyAssignment();
                return;
            }
            _preferences = _preferences with { PushToTalkKey = KeyInterop.VirtualKeyFromKey(key) };
            SavePreferencesQuietly();
            CancelTalkKeyAssignment();
            return;
        }
        if (key == Key.K && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            OpenRoomSearch();
        }
    }

    private void OpenHelp_Click(object sender, RoutedEventArgs e)
        => new HelpGuideWindow(TalkKeyName(), _microphoneHotkeyRegistered) { Owner = this }.Show();

    private void DeviceMenu_Click(object sender, RoutedEventArgs e)
    {
        var (microphones, speakers) = LiveKitNativeMediaEngine.DiscoverAudioDevices();
        var menu = new ContextMenu { PlacementTarget = (UIElement)sender };
        var snapshot = new ContextMenuSnapshot(this, menu);
        // Outside a call the saved choice is marked, since no device is open yet.
        var microphoneId = (_media.ActiveMicrophoneIndex ?? _preferences.MicrophoneDevice).ToString();
        var speakerId = (_media.ActiveSpeakerIndex ?? _preferences.SpeakerDevice).ToString();
        snapshot.Add("Микрофон", microphones, microphones.FirstOrDefault(device => device.Id == microphoneId)!, true);
        snapshot.Add("Наушники и динамики", speakers, speakers.FirstOrDefault(device => device.Id == speakerId)!, false);
        menu.IsOpen = true;
    }

    /// <summary>
    /// Switches live while in a call and saves the choice either way, so the next call opens it.
    /// The settings pickers follow, so their next save keeps the choice.
    /// </summary>
    private async Task ChangeCallDeviceAsync(NativeMediaDevice device, bool microphone)
    {
        var index = int.Parse(device.Id);
        if (microphone)
        {
            if (_activeRoomId is not null) await _media.SwitchMicrophoneAsync(index, reopen: index == _lostMicrophoneIndex);
            _lostMicrophoneIndex = null;
            _preferences = _preferences with { MicrophoneDevice = index };
            MicrophonePicker.SelectedValue = device.Id;
        }
        else
        {
            if (_activeRoomId is not null) await _media.SwitchSpeakerAsync(index);
            _preferences = _preferences with { SpeakerDevice = index };
            SpeakerPicker.SelectedValue = device.Id;
            _channelSounds.OutputDevice = index;
            _chatSounds.OutputDevice = index;
        }
        _media.Configure(ToMediaSettings(_preferences));
        SavePreferencesQuietly();
        UpdateAudioDeviceNotice("");
    }

    private void UpdateAudioDeviceNotice(string message)
    {
        AudioDeviceNoticeText.Text = message;
        AudioDeviceNoticeText.Visibility = message.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Watches for plugged and unplugged devices during a call. When the open device is gone, the
    /// first remaining one (or the system output) takes over. A headset takes its microphone and
    /// its output in the same tick, so each is handled and reported on its own.
    /// </summary>
    private async Task CheckAudioDevicesAsync()
    {
        var (microphones, speakers) = LiveKitNativeMediaEngine.DiscoverAudioDevices();
        if (microphones.SequenceEqual(_lastMicrophones) && speakers.SequenceEqual(_lastSpeakers)) return;
        var lostMicrophone = _lastMicrophones.FirstOrDefault(device => device.Id == _media.ActiveMicrophoneIndex?.ToString());
        var lostSpeaker = _lastSpeakers.FirstOrDefault(device => device.Id == _media.ActiveSpeakerIndex?.ToString());
        _lastMicrophones = microphones;
        _lastSpeakers = speakers;
        var notices = new List<string>();
        if (lostMicrophone is not null && !microphones.Contains(lostMicrophone))
        {
            try
            {
                if (microphones.Length == 0)
                {
                    _lostMicrophoneIndex = _media.ActiveMicrophoneIndex;
                    notices.Add($"Микрофон «{lostMicrophone.Name}» отключён. Подключи микрофон.");
                }
                else
                {
                    await _media.SwitchMicrophoneAsync(0, reopen: true);
                    notices.Add($"Микрофон «{lostMicrophone.Name}» отключён. Теперь работает «{microphones[0].Name}».");
                }
            }
            catch (Exception error)
            {
                notices.Add(UserFacingError(error));
            }
        }
        if (lostSpeaker is not null && !speakers.Contains(lostSpeaker))
        {
            try
            {
                await _media.SwitchSpeakerAsync(-1, reopen: true);
                notices.Add($"«{lostSpeaker.Name}» отключено. Звук идёт в системное устройство Windows.");
            }
            catch (Exception error)
            {
                notices.Add(UserFacingError(error));
            }
        }
        UpdateAudioDeviceNotice(notices.Count > 0
            ? string.Join(Environment.NewLine, notices)
            : "Список звуковых устройств изменился. Выбрать другое можно в меню ▾ рядом с микрофоном.");
    }

    /// <summary>
    /// A failed device is reopened once: it may only have been reset by Windows.
    /// </summary>
    private async Task ReopenAudioDeviceAsync(bool microphone)
    {
        if (_activeRoomId is null) return;
        try
        {
            if (microphone) await _media.SwitchMicrophoneAsync(_media.ActiveMicrophoneIndex ?? _preferences.MicrophoneDevice, reopen: true);
            else await _media.SwitchSpeakerAsync(_media.ActiveSpeakerIndex ?? _preferences.SpeakerDevice, reopen: true);
            UpdateAudioDeviceNotice(microphone ? "Микрофон сбоил и был перезапущен." : "Устройство вывода сбоило и было перезапущено.");
        }
        catch (Exception)
        {
            UpdateAudioDeviceNotice(microphone
                ? "Микрофон недоступен. Проверь подключение или выбери другой в меню ▾."
                : "Наушники или динамики недоступны. Выбери другое устройство в меню ▾.");
        }
    }
}
