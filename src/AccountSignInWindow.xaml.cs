/*
 * Runs the account dialog through its steps: restoring a saved session on load, then sign-in or
 * registration, then a one-time code, then choosing a nickname, and finally closing with a true
 * dialog result. Each step calls the shared NativeAccountClient. The flags _challenge,
 * _registering, _choosingNickname and _usingRecovery decide which branch Submit_Click takes, which
 * panels are visible and which label SetBusy puts on the submit button. Client errors become field
 * messages or a status line, and cancellation after the window closes is ignored.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using SyroTro.Native.Services;

namespace SyroTro.Native;

public partial class AccountSignInWindow : Window
{
    /// <summary>
    /// Passed in by the caller, so the session it holds after this window closes is the one the
    /// caller goes on using.
    /// </summary>
    private readonly NativeAccountClient _accounts;
    /// <summary>
    /// Its token goes to every client call and is cancelled when the window closes, so the handlers
    /// swallow the OperationCanceledException that results.
    /// </summary>
    private readonly CancellationTokenSource _closed = new();
    /// <summary>
    /// Returned by RegisterAsync or SignInAsync; while it is non-null the code-entry step is active
    /// and the next submit verifies a code against it.
    /// </summary>
    private string? _challenge;
    /// <summary>
    /// Chooses between registration and sign-in, and later between VerifyEmailAsync and
    /// VerifyTwoFactorAsync.
    /// </summary>
    private bool _registering;
    /// <summary>
    /// Set only by CompleteAccount when the account has no display name; it is checked before every
    /// other branch in Submit_Click.
    /// </summary>
    private bool _choosingNickname;
    private bool _usingRecovery;
    /// <summary>
    /// Kept so UpdateCredentialsView can reapply the current busy state after changing the mode.
    /// </summary>
    private bool _busy;

    internal AccountSignInWindow(NativeAccountClient accounts)
    {
        _accounts = accounts;
        InitializeComponent();
        // The click handler doubles as the Loaded handler, so a session restore is tried as soon
        // as the window has loaded.
        Loaded += RestoreSession_Click;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Cancel comes before Dispose so awaiting calls end before the source is released.
        _closed.Cancel();
        _closed.Dispose();
        // Password boxes, challenge and code fields are emptied so no credentials stay in the
        // closed window's controls.
        PasswordInput.Clear();
        ConfirmPasswordInput.Clear();
        _challenge = null;
        ClearCodes();
        base.OnClosed(e);
    }

    private async void RestoreSession_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var restored = await _accounts.RestoreSessionAsync(_closed.Token);
            if (restored)
            {
                // Goes through CompleteAccount rather than closing directly, because a restored
                // account may still need a nickname.
                CompleteAccount();
            }
            else
            {
                ShowStatus("");
                LoginInput.Focus();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (NativeAccountException exception)
        {
            ShowStatus(exception.Message);
        }
        catch (Exception exception) when (exception is HttpRequestException or ArgumentException)
        {
            // A network failure and an ArgumentException both appear as the same message that the
            // API is not answering.
            ShowStatus("SyroTro API не отвечает.");
        }
    }

    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the controls first blocks a second submit while a call is pending; the finally
        // block enables them again.
        SetBusy(true);
        ClearFieldErrors();
        ShowStatus("");
        try
        {
            if (_choosingNickname)
            {
                await _accounts.SetDisplayNameAsync(NicknameInput.Text.Trim(), _closed.Token);
                CompleteAccount();
            }
            else if (_challenge is null && _registering)
            {
                var login = LoginInput.Text.Trim();
                var password = PasswordInput.Password;
                var confirmation = ConfirmPasswordInput.Password;
                var email = EmailInput.Text.Trim();
                bool valid = true;
                // Example: "ab" is too short, "my name" fails on the space, and "user.name_1"
                // passes; only ASCII letters and digits count.
                if (login.Length < 3 || login.Length > 32 || !login.All(value => char.IsAsciiLetterOrDigit(value)
                    || value is '-' or '.' or '_'))
                {
                    LoginError.Text = "От 3 до 32 символов: буквы, цифры, «.», «-», «_».";
                    valid = false;
                }
                if (password.Length < 8)
                {
                    PasswordError.Text = "Пароль не короче 8 символов.";
                    valid = false;
                }
                if (confirmation != password)
                {
                    ConfirmError.Text = "Пароли не совпадают.";
                    valid = false;
                }
                // All three checks run before this, so every failing field shows its error
                // together; focus moves to the first failing field in login, password,
                // confirmation order.
                if (!valid)
                {
                    PasswordInput.Clear();
                    ConfirmPasswordInput.Clear();
                    (LoginError.Text.Length > 0 ? (System.Windows.Controls.Control)LoginInput
                        : PasswordError.Text.Length > 0 ? PasswordInput
                        : ConfirmPasswordInput).Focus();
                    return;
                }
                // The email is checked only once the other fields pass, and only for an '@'.
                if (!email.Contains('@'))
                {
                    EmailError.Text = "Введи адрес для подтверждения входа.";
                    EmailInput.Focus();
                    return;
                }
                // Storing the challenge makes the next submit take the verification branch.
                _challenge = await _accounts.RegisterAsync(login, password, email,
                    _closed.Token);
                ShowCodeEntry();
                FocusCodeInput();
            }
            else if (_challenge is not null)
            {
                var code = _usingRecovery ? RecoveryInput.Text.Trim() : TotpDigits.Code;
                // The mode picks the call: email confirmation when registering, otherwise a
                // second-factor check that also accepts recovery codes.
                await (_registering
                    ? _accounts.VerifyEmailAsync(_challenge, code, _closed.Token)
                    : _accounts.VerifyTwoFactorAsync(_challenge, code, _closed.Token));
                CompleteAccount();
            }
            else
            {
                _challenge = await _accounts.SignInAsync(LoginInput.Text.Trim(), PasswordInput.Password,
                    _closed.Token);
                // No challenge means the account has no second factor and is signed in already.
                if (_challenge is null)
                {
                    CompleteAccount();
                    return;
                }
                ShowCodeEntry();
                FocusCodeInput();
            }
        }
        catch (NativeAccountException exception)
        {
            // Errors tied to a field go under that field; the rest go to the status line.
            ShowError(exception);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is HttpRequestException or ArgumentException)
        {
            ShowStatus("SyroTro API не отвечает.");
        }
        finally
        {
            // Besides enabling the controls, this sets the button label for whatever step the
            // handler left the window in.
            SetBusy(false);
        }
    }

    private void CompleteAccount()
    {
        // With no display name the dialog stays open on the nickname step; the next submit saves
        // the name and calls this method again, which then closes the dialog.
        if (_accounts.DisplayName is null)
        {
            _choosingNickname = true;
            _challenge = null;
            ClearCodes();
            LoginPanel.Visibility = TotpPanel.Visibility = AccountModeButton.Visibility =
                Visibility.Collapsed;
            ForgotPasswordButton.Visibility = Visibility.Collapsed;
            VoiceProfilePanel.Visibility = Visibility.Visible;
            Heading.Text = "Выбери никнейм";
            Description.Text = "Другие участники увидят этот никнейм. Выбери имя, отличное от логина.";
            return;
        }
        if (!_accounts.SessionSaved)
        {
            // The warning does not stop sign-in; the dialog still closes with a true result.
            MessageBox.Show(this,
                "Windows не сохранила сеанс. После закрытия приложения может понадобиться повторный вход.",
                "SyroTro", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // Setting DialogResult closes the modal window and gives the caller true.
        DialogResult = true;
    }

    private void ShowCodeEntry()
    {
        Heading.Text = _registering ? "Подтверди почту" : "Двухфакторная проверка";
        Description.Text = _registering
            ? $"Введи шестизначный код из письма на {EmailInput.Text.Trim()}."
            : "Введи код из Google Authenticator или другого приложения для кодов.";
        LoginPanel.Visibility = AccountModeButton.Visibility = Visibility.Collapsed;
        ForgotPasswordButton.Visibility = Visibility.Collapsed;
        // The recovery-code option appears only for two-factor sign-in, not for email
        // confirmation.
        RecoveryButton.Visibility = _registering ? Visibility.Collapsed : Visibility.Visible;
        TotpPanel.Visibility = Visibility.Visible;
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // Dropping the challenge means the next submit sends the credentials again, and the code
        // input returns to app-code mode.
        _challenge = null;
        ClearCodes();
        SetRecoveryMode(false);
        ShowStatus("");
        UpdateCredentialsView();
        PasswordInput.Focus();
    }

    private void UpdateCredentialsView()
    {
        Heading.Text = _registering ? "Создать аккаунт" : "Войти в SyroTro";
        Description.Text = _registering
            ? "На эту почту придёт код подтверждения."
            : "Войди в аккаунт, чтобы открыть голосовые каналы.";
        TotpPanel.Visibility = Visibility.Collapsed;
        LoginPanel.Visibility = AccountModeButton.Visibility = Visibility.Visible;
        ForgotPasswordButton.Visibility = _registering ? Visibility.Collapsed : Visibility.Visible;
        RegistrationPanel.Visibility = _registering ? Visibility.Visible : Visibility.Collapsed;
        LoginLabel.Content = _registering ? "_Логин" : "_Логин или почта";
        LoginInput.MaxLength = _registering ? 32 : 254;
        AccountModeButton.Content = _registering ? "Уже есть аккаунт? Войти" : "Создать аккаунт";
        // Reapplies the stored busy state only to refresh the submit label for the new mode.
        SetBusy(_busy);
    }

    private void Recovery_Click(object sender, RoutedEventArgs e)
    {
        ClearCodes();
        // Both code fields are cleared first, so switching never carries a half-typed code into
        // the other input.
        SetRecoveryMode(!_usingRecovery);
        ShowStatus("");
        FocusCodeInput();
    }

    private void SetRecoveryMode(bool enabled)
    {
        _usingRecovery = enabled;
        TotpDigits.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
        RecoveryInput.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        RecoveryButton.Content = enabled
            ? "Использовать код приложения" : "Использовать резервный код";
        // The description is only rewritten while the code step is showing.
        if (_challenge is not null)
        {
            Description.Text = enabled
                ? "Введи один из сохранённых резервных кодов."
                : "Введи код из Google Authenticator или другого приложения для кодов.";
        }
    }

    private void ClearCodes()
    {
        TotpDigits.Clear();
        RecoveryInput.Clear();
    }

    private void FocusCodeInput()
    {
        if (_usingRecovery)
        {
            RecoveryInput.Focus();
            RecoveryInput.SelectAll();
            return;
        }
        TotpDigits.FocusEntry();
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        LoginPanel.IsEnabled = TotpPanel.IsEnabled = AccountModeButton.IsEnabled =
            VoiceProfilePanel.IsEnabled = SubmitButton.IsEnabled = !busy;
        ForgotPasswordButton.IsEnabled = !busy;
        // Example: when registering, the label asks for a code while _challenge is null and asks
        // to confirm the email once it is set.
        SubmitButton.Content = busy ? "Проверяем…"
            : _choosingNickname ? "Сохранить никнейм"
            : _registering ? (_challenge is null ? "Получить код" : "Подтвердить почту")
            : _challenge is null ? "Войти" : "Подтвердить вход";
    }

    private void ShowStatus(string message)
    {
        StatusText.Text = message;
        // An empty message collapses the line, which is how callers clear it.
        StatusText.Visibility = message.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ForgotPassword_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Shell execute hands the address to the system's default handler; the returned
            // Process is disposed at once.
            using var _ = Process.Start(new ProcessStartInfo("https://web.talkroom.example/account/#reset")
            {
                UseShellExecute = true
            });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // If nothing can open the address, the status line tells the user to open it in a
            // browser.
            ShowStatus("Открой web.talkroom.example/account/#reset в браузере.");
        }
    }

    private void ClearFieldErrors()
    {
        LoginError.Text = PasswordError.Text = ConfirmError.Text = EmailError.Text = "";
    }

    private void ShowError(NativeAccountException exception)
    {
        // The exception's Field value chooses one of four error labels; any other value, null
        // included, goes to the status line.
        switch (exception.Field)
        {
            case "login": LoginError.Text = exception.Message; break;
            case "password": PasswordError.Text = exception.Message; break;
            case "confirm": ConfirmError.Text = exception.Message; break;
            case "email": EmailError.Text = exception.Message; break;
            default: ShowStatus(exception.Message); break;
        }
    }

    private void ToggleRegistration_Click(object sender, RoutedEventArgs e)
    {
        // Switching mode clears both passwords and all errors but keeps the login text, then
        // rebuilds the labels for the new mode.
        _registering = !_registering;
        PasswordInput.Clear();
        ConfirmPasswordInput.Clear();
        ClearFieldErrors();
        ShowStatus("");
        UpdateCredentialsView();
        LoginInput.Focus();
    }
}
