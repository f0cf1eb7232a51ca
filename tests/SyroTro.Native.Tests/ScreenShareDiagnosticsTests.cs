/*
 * Checks the static ScreenShareDiagnostics against a folder and a recording HTTP handler for each
 * test. The constructor saves preferences with the server address, and the upload address is built
 * from it, then configures the class. Every line goes to the local log with a timestamp, but only
 * lines written while upload is enabled are queued. UploadAsync sends the queue once and keeps it
 * after a failed reply, and turning upload off drops it. The log is also trimmed once it passes
 * its size limit.
 */
using System.Net;
using System.Text.Json;
using SyroTro.Native.Media;
using SyroTro.Native.Services;
using Xunit;

namespace SyroTro.Native.Tests;

/// <summary>
/// ScreenShareDiagnostics is static, so every test points it at its own folder and handler. The
/// collection runs apart from the other classes, so that no other test can write to the static log
/// while one of these reads it.
/// </summary>
[CollectionDefinition(nameof(ScreenShareDiagnosticsTests), DisableParallelization = true)]
[Collection(nameof(ScreenShareDiagnosticsTests))]
public sealed class ScreenShareDiagnosticsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("syrotro-diagnostics-").FullName;
    private readonly RecordingHandler _server = new();

    public ScreenShareDiagnosticsTests()
    {
        // The preferences file must exist before Configure, because the upload address in the
        // request comes from its ServerUrl.
        new PreferencesStore(Path.Combine(_folder, "preferences.json"))
            .Save(new LauncherPreferences { ServerUrl = "http://127.0.0.1:9" });
        ScreenShareDiagnostics.Configure(_folder, _server);
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task LogsEveryLineButUploadsOnlyOptedInLinesOnce()
    {
        ScreenShareDiagnostics.Write("capture before");
        // Nothing is queued yet, since upload is still off, so this sends no request.
        await ScreenShareDiagnostics.UploadAsync();
        ScreenShareDiagnostics.EnableUpload(true);
        ScreenShareDiagnostics.Write("capture during");
        await ScreenShareDiagnostics.UploadAsync();
        // The second upload finds an empty queue and sends nothing, so only one request is
        // recorded.
        await ScreenShareDiagnostics.UploadAsync();

        var log = File.ReadAllLines(ScreenShareDiagnostics.LogPath);
        Assert.Equal(2, log.Length);
        Assert.EndsWith(" capture before", log[0]);
        // Each line is a parseable timestamp, a space, then the text.
        Assert.True(DateTimeOffset.TryParse(log[0][..^" capture before".Length], out _));
        var request = Assert.Single(_server.Requests);
        Assert.Equal("http://127.0.0.1:9/api/diagnostics/screen-share", request.Uri.ToString());
        Assert.Equal([log[1]], request.Lines);
    }

    [Fact]
    public async Task FailedUploadKeepsLinesForTheNextTick()
    {
        // Only the first reply fails. The handler answers OK once the queue is empty.
        _server.Statuses.Enqueue(HttpStatusCode.ServiceUnavailable);
        ScreenShareDiagnostics.EnableUpload(true);
        ScreenShareDiagnostics.Write("receive_gap");
        await ScreenShareDiagnostics.UploadAsync();
        await ScreenShareDiagnostics.UploadAsync();

        Assert.Equal(2, _server.Requests.Count);
        // The second request resends the same lines, which stayed queued after the 503.
        Assert.Equal(_server.Requests[0].Lines, _server.Requests[1].Lines);
    }

    [Fact]
    public async Task OptingOutDropsLinesNotYetSent()
    {
        ScreenShareDiagnostics.EnableUpload(true);
        ScreenShareDiagnostics.Write("publish");
        // Turning upload off drops the queued line, and turning it back on does not bring it back.
        ScreenShareDiagnostics.EnableUpload(false);
        ScreenShareDiagnostics.EnableUpload(true);
        await ScreenShareDiagnostics.UploadAsync();

        Assert.Empty(_server.Requests);
    }

    [Fact]
    public void LogKeepsItsNewestHalfPastOneMegabyte()
    {
        var filler = new string('x', 1000);
        // 1100 lines of over 1000 characters each exceed 1 MiB, so trimming has to happen.
        for (var i = 0; i < 1100; i++) ScreenShareDiagnostics.Write($"line{i} {filler}");

        Assert.InRange(new FileInfo(ScreenShareDiagnostics.LogPath).Length, 1, 1024 * 1024);
        var log = File.ReadAllLines(ScreenShareDiagnostics.LogPath);
        // The oldest line is gone and the newest one is last.
        Assert.DoesNotContain(log, line => line.Contains(" line0 "));
        Assert.Contains(" line1099 ", log[^1]);
    }

    private sealed class RecordingHandler : HttpMessageHandler
    {
        public Queue<HttpStatusCode> Statuses { get; } = new();
        public List<(Uri Uri, string[] Lines)> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            using var body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken));
            Requests.Add((request.RequestUri!, body.RootElement.GetProperty("lines").EnumerateArray()
                .Select(line => line.GetString()!).ToArray()));
            // Answers with the next queued status, or OK when none is queued.
            return new HttpResponseMessage(Statuses.TryDequeue(out var status) ? status : HttpStatusCode.OK);
        }
    }
}
