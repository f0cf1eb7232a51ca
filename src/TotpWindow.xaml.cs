using System.Net.Http;
using System.Windows;
using SyroTro.Native.Services;

namespace SyroTro.Native;

/// <summary>
/// Opened alone by --account-totp with the challenge of a sign-in that is waiting for its second
/// factor. It finishes that sign-in and closes.
/// </summary>
public partial class TotpWindow : Window
{
    private readonly NativeAccountClient _accounts = new();
    /// <summary>
    /// Cancelled when the window closes, so a pending request ends in OperationCanceledException,
    /// which the handler ignores.
    /// </summary>
    private readonly CancellationTokenSource _closed = new();
    private readonly string _challenge;

    public TotpWindow(string challenge)
    {
        _challenge = challenge;
        InitializeComponent();
        Loaded += (_, _) => TotpDigits.FocusEntry();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Cancels before disposing so an in-flight request stops. The code is wiped so it does
        // not stay in the closed window.
        _closed.Cancel();
        _closed.Dispose();
        TotpDigits.Clear();
        base.OnClosed(e);
    }

    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        SubmitButton.IsEnabled = false;
        ShowStatus("");
        try
        {
            // The client saves the session itself, as it does for the sign-in window.
            await _accounts.VerifyTwoFactorAsync(_challenge, TotpDigits.Code, _closed.Token);
            if (!_accounts.SessionSaved)
            {
                MessageBox.Show(this,
                    "Windows не сохранила сеанс. После закрытия приложения может понадобиться повторный вход.",
                    "SyroTro", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            Close();
        }
        catch (NativeAccountException exception)
        {
            TotpDigits.Clear();
            TotpDigits.FocusEntry();
            ShowStatus(exception.Message);
        }
        catch (OperationCanceledException) when (_closed.IsCancellationRequested)
        {
        }
        // HttpClient reports its own timeout as a cancellation that the window did not ask for.
        catch (Exception exception) when (exception is HttpRequestException or ArgumentException
            or OperationCanceledException)
        {
            ShowStatus("SyroTro API не отвечает.");
        }
        finally
        {
            SubmitButton.IsEnabled = true;
        }
    }

    private void ShowStatus(string message)
    {
        StatusText.Text = message;
        StatusText.Visibility = message.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }
}
