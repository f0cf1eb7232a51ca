/*
 * Builds the camera and screen-sharing quality presets, holds per-source view state, and runs a
 * background server health check. CheckServerHealth starts a request to the server's health
 * endpoint and times it. It does not wait for that request to finish. On success, the UI thread
 * receives the ping, any update release and the backup-complete flag, then refreshes update state,
 * the account name and the message center. The request uses a token linked to _updatesLifetime, so
 * cancelling that source suppresses both results and error display.
 */
namespace SyroTro.Native;

using System;
using System.Net.Http;
using System.Diagnostics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SyroTro.Native.Media;
using SyroTro.Native.Rooms;

public partial class MainWindow : Window
{
    /// <summary>
    /// Sends no cookies and does not follow redirects, so a 3xx response is returned as-is;
    /// requests give up after 15 seconds.
    /// </summary>
    private static readonly HttpClient FeedbackClient = new(new HttpClientHandler
        {
            UseCookies = false,
            AllowAutoRedirect = false
        }) { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// The 5-second timeout throws into the general catch below, which shows the dash.
    /// </summary>
    private static readonly HttpClient HealthClient = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>
    /// Each entry gives id, display name, width, height and fps, ordered by resolution and then
    /// frame rate, highest first.
    /// </summary>
    private static readonly MediaQuality[] CameraQualities =
    {
        new("1080p60", "До 1080p · до 60 FPS", 1920, 1080, 60),
        new("1080p30", "До 1080p · до 30 FPS", 1920, 1080, 30),
        new("720p60", "До 720p · до 60 FPS", 1280, 720, 60),
        new("720p30", "До 720p · до 30 FPS", 1280, 720, 30)
    };

    /// <summary>
    /// Same layout as the camera presets, with an extra 120 fps tier per resolution.
    /// </summary>
    private static readonly MediaQuality[] ScreenQualities =
    {
        new("1080p120", "1080p · 120 FPS — игровой", 1920, 1080, 120),
        new("1080p60", "1080p · 60 FPS — стабильный", 1920, 1080, 60),
        new("1080p30", "1080p · 30 FPS — экономный", 1920, 1080, 30),
        new("720p120", "720p · 120 FPS — игровой", 1280, 720, 120),
        new("720p60", "720p · 60 FPS — стабильный", 1280, 720, 60),
        new("720p30", "720p · 30 FPS — экономный", 1280, 720, 30)
    };

    private sealed record MediaQuality(string Id, string Name, int Width, int Height, int Fps);

    private sealed class VideoSourceView
    {
        public VideoSourceView(Button button, Image preview, string name, bool isScreen)
        {
            Button = button;
            Preview = preview;
            Name = name;
            IsScreen = isScreen;
        }

        public Button Button { get; }
        public Image Preview { get; }
        public string Name { get; }
        public bool IsScreen { get; }
        public NativeVideoFrame? Frame { get; set; }
        public long NextThumbnailAt { get; set; }
    }

    private void CheckServerHealth()
    {
        var server = NormalizeServerOrigin(_preferences.ServerUrl);
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_updatesLifetime.Token);

        async Task Check()
        {
            try
            {
                var started = Stopwatch.StartNew();
                using var response = await HealthClient.GetAsync(new Uri(server, "/api/health"), cancellation.Token);
                started.Stop();
                if (!response.IsSuccessStatusCode && !cancellation.IsCancellationRequested) Dispatcher.Invoke(UpdateCheckFailed);
                if (!response.IsSuccessStatusCode || cancellation.IsCancellationRequested) return;
                using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellation.Token));
                // A missing "update" leaves the element Undefined, so the object check below skips
                // deserializing and the previous _update stays.
                document.RootElement.TryGetProperty("update", out var update);
                // True only if backup.complete is present and true; a non-boolean value makes
                // GetBoolean throw into the general catch.
                var backup = document.RootElement.TryGetProperty("backup", out var backupElement)
                    && backupElement.TryGetProperty("complete", out var complete) && complete.GetBoolean();
                Dispatcher.Invoke(() =>
                {
                    // Checked again on the UI thread because cancellation can arrive between the
                    // response and this dispatch.
                    if (cancellation.IsCancellationRequested) return;
                    // The elapsed time is clamped, so a 0 ms round trip shows as 1 ms.
                    PingText.Text = $" · ping {Math.Max(1, started.ElapsedMilliseconds)} ms";
                    _updateCheckAnswered = true;
                    if (update.ValueKind == JsonValueKind.Object)
                        _update = update.Deserialize<Services.NativeUpdates.Release>(ApiClient.Json);
                    ApplyUpdateState();
                    // Falls back from the account name to preferences to the OS user; "a_b" is
                    // shown as "a b".
                    AccountText.Text = NormalizeDisplayName((_accounts.DisplayName ?? _preferences
                        .DisplayName ?? Environment.UserName).Replace("_", " ", StringComparison.Ordinal));
                    if (CurrentUserId is not null) ApiClient.SetBackupServerComplete(CurrentUserId, server.ToString(), backup);
                    RefreshMessageCenter();
                });
            }
            catch (Exception) when (cancellation.IsCancellationRequested)
            {
            }
            catch (Exception)
            {
                // A timeout, bad JSON or wrong type shows a dash. A non-success status returns
                // early and leaves the last ping. Both count as a failed update check.
                Dispatcher.Invoke(() =>
                {
                    PingText.Text = " · ping —";
                    UpdateCheckFailed();
                });
            }
        }

        // Starts the check without awaiting it, so this method returns before the request
        // completes.
        _ = Check();
    }
}
