using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Windows;
using SyroTro.Native.Services;

namespace SyroTro.Native;

public partial class App : Application
{
    internal NativeUpdateRuntime Updates { get; } = NativeUpdateRuntime.ForUser();
    internal bool UpdatesAllowed { get; private set; }
    private readonly CancellationTokenSource _lifetime = new();
    private Mutex? _instance;
    private RoomInvite? _pendingInvite;
    private NativeUpdateRuntime.Build? _restartUpdate;

    /// <summary>
    /// Only records the build. It is applied in OnExit. Refused when running elevated.
    /// </summary>
    internal void RestartWith(NativeUpdateRuntime.Build update)
    {
        if (!UpdatesAllowed)
        {
            throw new InvalidOperationException(
                "Открой SyroTro без прав администратора для автообновления.");
        }
        _restartUpdate = update;
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        UpdatesAllowed = !principal.IsInRole(WindowsBuiltInRole.Administrator);
        // Unelevated copies share a per-user name from the SID. Elevated copies key on the install
        // folder. C:\Apps\SyroTro\ becomes "C:-Apps-SyroTro", since a backslash acts as a
        // namespace separator in the mutex name.
        var channel = "syrotro-invites-"
            + (UpdatesAllowed
                ? identity.User!.Value
                : AppContext.BaseDirectory.TrimEnd('\\').Replace('\\', '-'));
        _instance = new Mutex(true, "Local." + channel, out var first);
        var arguments = e.Args;
        // A second copy forwards each argument as an ASCII line to the first copy, waiting up to
        // 1.5 s to connect. It exits whether or not that succeeds.
        if (!first)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", channel, PipeDirection.Out,
                    PipeOptions.CurrentUserOnly);
                pipe.Connect(1500);
                foreach (var argument in arguments)
                {
                    // Non-ASCII characters become '?' under ASCII encoding.
                    var bytes = Encoding.ASCII.GetBytes(argument + "\n");
                    pipe.Write(bytes, 0, bytes.Length);
                }
            }
            catch (TimeoutException) { }
            catch (IOException) { }
            Shutdown();
            return;
        }

        // The listener starts before any window, so a second start while the sign-in or TOTP
        // window is up is kept as _pendingInvite.
        _ = ListenForInvitesAsync(channel);
        if (e.Args.Length == 2 && e.Args[0] == "--account-totp")
        {
            // No MainWindow is created here, so WPF's MainWindow is the TOTP window. Invites then
            // take the else branch below.
            new TotpWindow(e.Args[1]).Show();
            return;
        }

        // Sign-in comes first on every other start. Closing the dialog would otherwise end the
        // application before MainWindow exists, so only an explicit Shutdown ends it until then.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var accounts = new NativeAccountClient();
        var signInWindow = new AccountSignInWindow(accounts);
        var accepted = await signInWindow.ShowDialogAsync();
        if (!accepted)
        {
            Shutdown();
            return;
        }
        MainWindow window = new(accounts, arguments.Contains("--syrotro-update-rolled-back"));
        MainWindow = window;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.Show();
        // Each invite joins a room, so only one is opened. One forwarded during sign-in is newer
        // than the start arguments and wins. MainWindow is set above, so the listener hands later
        // invites to the window itself.
        var invite = _pendingInvite ?? arguments.Select(RoomInvite.Parse).LastOrDefault(item => item is not null);
        _pendingInvite = null;
        if (invite is not null)
        {
            await window.OpenInviteAsync(invite);
        }
    }

    private async Task ListenForInvitesAsync(string channel)
    {
        while (!_lifetime.IsCancellationRequested)
        {
            try
            {
                // One server instance at a time, recreated after every connection.
                await using var pipe = new NamedPipeServerStream(channel, PipeDirection.In, 1,
                    PipeTransmissionMode.Message,
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(_lifetime.Token).ConfigureAwait(false);
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                // The 2 s limit keeps a stalled client from blocking the listener. Its
                // cancellation falls to the general catch, and the loop goes on.
                deadline.CancelAfter(TimeSpan.FromSeconds(2));
                var buffer = new byte[96];
                var length = 0;
                while (length < buffer.Length)
                {
                    var received = await pipe.ReadAsync(buffer.AsMemory(length), deadline.Token)
                        .ConfigureAwait(false);
                    if (received == 0)
                    {
                        break;
                    }
                    length += received;
                    if (pipe.IsMessageComplete)
                    {
                        break;
                    }
                }
                // A message must fit in 96 bytes, be complete and end in '\n' (10). Anything else
                // is dropped. The newline is cut before parsing. A start with no arguments sends
                // nothing and only brings the window forward.
                if (length > 0 && (!pipe.IsMessageComplete || buffer[length - 1] != 10))
                {
                    continue;
                }
                var invite = length == 0 ? null : RoomInvite.Parse(Encoding.ASCII.GetString(buffer, 0, length - 1));
                // The reads above left the UI thread, so window work is sent to the dispatcher.
                _ = Dispatcher.InvokeAsync(async () =>
                {
                    if (MainWindow is MainWindow main)
                    {
                        if (main.WindowState == WindowState.Minimized)
                        {
                            main.WindowState = WindowState.Normal;
                        }
                        main.Activate();
                        if (invite is not null)
                        {
                            await main.OpenInviteAsync(invite);
                        }
                    }
                    else
                    {
                        if (invite is not null)
                        {
                            _pendingInvite = invite;
                        }
                        if (MainWindow is { } pending)
                        {
                            if (pending.WindowState == WindowState.Minimized)
                            {
                                pending.WindowState = WindowState.Normal;
                            }
                            pending.Activate();
                        }
                    }
                });
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
            {
                break;
            }
            catch (Exception exception) when (exception is IOException or OperationCanceledException) { }
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _lifetime.Cancel();
        // OnExit cannot await, so activation blocks here. If it fails, the mutex is freed first so
        // the rolled-back process starts as the first copy.
        if (_restartUpdate is { } update && !Updates.ActivateAsync(update, ReleaseInstance).GetAwaiter().GetResult())
        {
            ReleaseInstance();
            try
            {
                using (NativeUpdateRuntime.Start(Path.Combine(AppContext.BaseDirectory, "SyroTro.exe"),
                    ["--syrotro-update-rolled-back"]))
                {
                }
            }
            catch (Win32Exception)
            {
                MessageBox.Show("Обновление не запустилось. Открой SyroTro снова с ярлыка.",
                    "SyroTro");
            }
        }
        // Safe to repeat, since the field is cleared after disposal.
        ReleaseInstance();
        base.OnExit(e);
    }

    private void ReleaseInstance()
    {
        _instance?.Dispose();
        _instance = null;
    }
}
