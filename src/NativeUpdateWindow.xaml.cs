using System.Windows;
using System.Windows.Input;
using SyroTro.Native.Services;
using SyroTro.Native.Services.NativeUpdates;

namespace SyroTro.Native;

/// <summary>
/// Update card that shows the version and release notes of an available release.
/// </summary>
public partial class NativeUpdateWindow : Window
{
    readonly Release _release;
    /// <summary>
    /// Closing the card ends a download in progress, and the runtime removes what it wrote.
    /// </summary>
    readonly CancellationTokenSource _download = new();
    NativeUpdateRuntime.Build? _build;

    internal NativeUpdateWindow(Release release)
    {
        InitializeComponent();
        _release = release;
        Heading.Text = $"Обновление SyroTro {release.Version}";
        Notes.Text = release.Notes;
        Closed += (_, _) => _download.Cancel();
    }

    void Later_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// The first press downloads and verifies the release; once a build is ready the same button
    /// restarts into it.
    /// </summary>
    async void Primary_Click(object sender, RoutedEventArgs e)
    {
        var app = (App)Application.Current;
        if (_build is not null)
        {
            try
            {
                app.RestartWith(_build);
            }
            catch (InvalidOperationException error)
            {
                // An elevated start may not replace the files; pressing again would not change that.
                Status.Text = error.Message;
                Primary.IsEnabled = false;
                return;
            }
            Primary.IsEnabled = false;
            // App applies the build in OnExit, which runs once the main window has closed.
            Application.Current.MainWindow.Close();
            return;
        }
        Primary.IsEnabled = false;
        Status.Text = "Скачиваем обновление…";
        DownloadProgress.Value = 0;
        DownloadProgress.Visibility = Visibility.Visible;
        try
        {
            _build = await app.Updates.DownloadAsync(_release,
                new Progress<double>(value => DownloadProgress.Value = value), _download.Token);
            Status.Text = "Обновление скачано и проверено.";
            Primary.Content = "Перезапустить и обновить";
        }
        catch (OperationCanceledException) when (_download.IsCancellationRequested)
        {
            // The card was closed, and there is nothing left to show.
            return;
        }
        catch (InvalidDataException)
        {
            Status.Text = "Скачанный выпуск не прошёл проверку и удалён. Попробуй ещё раз.";
            DownloadProgress.Visibility = Visibility.Collapsed;
        }
        catch (Exception)
        {
            // Async void would crash the app on an escaping exception; network, disk and archive
            // errors all leave the card ready for another try.
            Status.Text = "Не удалось скачать обновление. Проверь сеть и попробуй ещё раз.";
            DownloadProgress.Visibility = Visibility.Collapsed;
        }
        Primary.IsEnabled = true;
    }

    void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // Marking the key handled keeps Escape from also reaching the focused notes box or a
        // button while the window closes.
        e.Handled = true;
        Close();
    }
}
