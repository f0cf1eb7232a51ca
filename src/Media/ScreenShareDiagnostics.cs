using System.Globalization;
using System.Net.Http.Json;
using SyroTro.Native.Services;

namespace SyroTro.Native.Media;

/// <summary>
/// Keeps a local log of screen-share events and, only while the user has opted in, sends the
/// lines written since the last upload to the saved SyroTro server.
/// </summary>
internal static class ScreenShareDiagnostics
{
    /// <summary>
    /// Past this size the log keeps only its newest half, so a long session can't fill the disk.
    /// </summary>
    private const long MaxLogBytes = 1024 * 1024;

    /// <summary>
    /// Lines wait here while the server is unreachable. The oldest go first past this count, so a
    /// long outage can't grow memory without bound.
    /// </summary>
    private const int MaxPendingLines = 2000;

    private static readonly object Gate = new();
    private static readonly Queue<(long Sequence, string Line)> Pending = new();
    private static string _logPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SyroTro", "screen-share.log");
    private static PreferencesStore _preferences = new();

    /// <summary>
    /// AllowAutoRedirect is off like the feedback client's, so the lines go only to the saved
    /// server and never on to wherever a redirect points.
    /// </summary>
    private static HttpClient _client = new(new HttpClientHandler
        {
            UseCookies = false,
            AllowAutoRedirect = false
        }) { Timeout = TimeSpan.FromSeconds(15) };
    private static long _sequence;
    private static bool _uploadEnabled;
    private static int _uploading;

    public static string LogPath => _logPath;

    /// <summary>
    /// Called from capture and receive threads, so it takes a lock and swallows file errors: a
    /// full disk or a locked log must never stop a share.
    /// </summary>
    public static void Write(string message)
    {
        var line = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture) + " " + message;
        lock (Gate)
        {
            // Only lines written while opted in are queued, so opting in later never sends what
            // was logged before.
            if (_uploadEnabled)
            {
                Pending.Enqueue((++_sequence, line));
                if (Pending.Count > MaxPendingLines) Pending.Dequeue();
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_logPath)!);
                using (var stream = new FileStream(_logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (var writer = new StreamWriter(stream))
                {
                    writer.WriteLine(line);
                }
                if (new FileInfo(_logPath).Length > MaxLogBytes) TrimLog();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Turning the upload off drops the queued lines, so nothing written before the opt-out is
    /// sent after it.
    /// </summary>
    public static void EnableUpload(bool enabled)
    {
        lock (Gate)
        {
            _uploadEnabled = enabled;
            if (!enabled) Pending.Clear();
        }
    }

    /// <summary>
    /// Sends the queued lines as one JSON request. Only a success removes them; a failure keeps
    /// them for the next tick. It never throws, because a timer awaits it from an async void
    /// handler.
    /// </summary>
    public static async Task UploadAsync()
    {
        // A slow request can outlast the 30 s timer. A second upload while one is in flight would
        // send the same lines again, so it is skipped.
        if (Interlocked.Exchange(ref _uploading, 1) == 1) return;
        try
        {
            string[] lines;
            long lastSequence;
            lock (Gate)
            {
                if (!_uploadEnabled || Pending.Count == 0) return;
                lines = Pending.Select(entry => entry.Line).ToArray();
                lastSequence = _sequence;
            }
            // The server is read at every upload, so a server changed in the settings gets the
            // lines written after the change.
            var endpoint = new Uri(new Uri(_preferences.Load().ServerUrl), "/api/diagnostics/screen-share");
            using var response = await _client.PostAsJsonAsync(endpoint, new { lines });
            if (!response.IsSuccessStatusCode) return;
            lock (Gate)
            {
                // Lines queued during the request have higher numbers and stay for the next
                // upload. An opt-out during the request has already emptied the queue.
                while (Pending.Count > 0 && Pending.Peek().Sequence <= lastSequence) Pending.Dequeue();
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException
            or UriFormatException)
        {
        }
        finally
        {
            Volatile.Write(ref _uploading, 0);
        }
    }

    /// <summary>
    /// Points the log, the saved preferences and the HTTP client at a test's folder and handler,
    /// and starts from an empty queue with the upload off.
    /// </summary>
    internal static void Configure(string folder, HttpMessageHandler handler)
    {
        lock (Gate)
        {
            _logPath = Path.Combine(folder, "screen-share.log");
            _preferences = new PreferencesStore(Path.Combine(folder, "preferences.json"));
            _client = new HttpClient(handler);
            _uploadEnabled = false;
            Pending.Clear();
        }
    }

    /// <summary>
    /// Keeps the newest half of the log, cut at a line start so the first kept line is whole.
    /// </summary>
    private static void TrimLog()
    {
        var text = File.ReadAllText(_logPath);
        var start = text.IndexOf('\n', text.Length / 2) + 1;
        File.WriteAllText(_logPath, text[start..]);
    }
}
