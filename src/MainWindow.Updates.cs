using System.Windows;
using SyroTro.Native.Rooms;
using SyroTro.Native.Services.NativeUpdates;

namespace SyroTro.Native;

public partial class MainWindow : Window
{
    /// <summary>
    /// The release the server last announced. It may be the running version or an older one, so
    /// ApplyUpdateState compares before it offers anything.
    /// </summary>
    private Release? _update;

    /// <summary>
    /// Null until the first check ends, then whether the last one answered, so settings call the
    /// version current only on the server's word.
    /// </summary>
    private bool? _updateCheckAnswered;

    /// <summary>
    /// The account service exposes no user id, so the signed-in display name stands in for it.
    /// Guests have none, and their backup state is not kept.
    /// </summary>
    private string? CurrentUserId => _accounts.DisplayName;

    private void InitializeUpdates(bool updateRolledBack)
    {
        if (updateRolledBack)
        {
            // App restarts the old files with this flag after a failed activation. Kept in
            // _updateError, the line stays in settings when later checks rewrite the status.
            _updateError = "Обновление не удалось, вернули прежнюю версию.";
            CallStatusText.Text = _updateError;
        }
        _updateTimer.Tick += (_, _) => CheckServerHealth();
        _updateTimer.Start();
        ApplyUpdateState();
        CheckServerHealth();
    }

    private void StopUpdates()
    {
        _updateTimer.Stop();
        // Checks still in flight see the cancellation and leave the closing window alone.
        _updatesLifetime.Cancel();
    }

    private void ApplyUpdateState()
    {
        var available = IsUpdateAvailable();
        UpdateNoticeButton.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
        if (available) UpdateNoticeText.Text = $"Доступно обновление {_update!.Version}";
        RefreshMessageCenter();
    }

    /// <summary>
    /// Settings show one line per state: a failed update, whether a newer release exists and the
    /// servers that reported this user's backup complete.
    /// </summary>
    private void RefreshMessageCenter()
    {
        var lines = new List<string>();
        if (_updateError.Length > 0) lines.Add(_updateError);
        if (IsUpdateAvailable())
            lines.Add($"Доступна версия {_update!.Version}. Открой уведомление вверху, чтобы обновиться.");
        else if (_updateCheckAnswered is { } answered)
            lines.Add(answered ? "Установлена последняя версия." : "Не удалось проверить обновления. Попробуй позже.");
        if (CurrentUserId is not null)
        {
            foreach (var server in ApiClient.CompletedBackupServers(CurrentUserId))
                lines.Add($"Резервная копия на {server} готова.");
        }
        UpdateStatusText.Text = string.Join(Environment.NewLine, lines);
    }

    private void UpdateCheckFailed()
    {
        _updateCheckAnswered = false;
        RefreshMessageCenter();
    }

    /// <summary>
    /// A release without a version compares as older than any running version.
    /// </summary>
    private bool IsUpdateAvailable()
        => _update is not null && _update.Version > typeof(MainWindow).Assembly.GetName().Version;

    private void OpenUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (_update is null) return;
        new NativeUpdateWindow(_update) { Owner = this }.Show();
    }

    private void CheckUpdates_Click(object sender, RoutedEventArgs e) => CheckServerHealth();
}
