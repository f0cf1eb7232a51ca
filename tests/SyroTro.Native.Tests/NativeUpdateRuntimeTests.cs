/*
 * Runs NativeUpdateRuntime against temporary "updates" and "install" folders and a handler that
 * serves one archive. The download tests build zips in memory and check the SHA-256 against the
 * archive. They also check that only the extracted build is left and that a mismatch leaves
 * nothing. The activation tests write a build and an installed copy, then check that files are
 * swapped in and that the new executable starts only after the release callback returns. If that
 * start fails, the old files come back. The start relies on a shell script with its Unix execute
 * bit.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using SyroTro.Native.Rooms;
using SyroTro.Native.Services;
using SyroTro.Native.Services.NativeUpdates;
using Xunit;

namespace SyroTro.Native.Tests;

public sealed class NativeUpdateRuntimeTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("syrotro-updates-").FullName;
    private string Updates => Path.Combine(_folder, "updates");
    private string Install => Path.Combine(_folder, "install");

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task AnnouncedReleaseDownloadsIntoAVerifiedBuild()
    {
        var archive = Zip(("SyroTro.exe", "new app"), ("runtimes/native.dll", "native"));
        // The release is read the way CheckServerHealth reads the health reply's update object.
        var release = JsonSerializer.Deserialize<Release>(
            $$"""{"version":"2.1.0","notes":"Исправления","url":"http://127.0.0.1/syrotro.zip","sha256":"{{Convert.ToHexString(SHA256.HashData(archive)).ToLowerInvariant()}}"}""",
            ApiClient.Json)!;
        var progress = new Recorder();

        var build = await Runtime(archive).DownloadAsync(release, progress, CancellationToken.None);

        Assert.Equal(new Version(2, 1, 0), release.Version);
        Assert.Equal("new app", File.ReadAllText(Path.Combine(build.Folder, "SyroTro.exe")));
        Assert.Equal("native", File.ReadAllText(Path.Combine(build.Folder, "runtimes", "native.dll")));
        // Recorder keeps every report in order, so the last value is the final one.
        Assert.Equal(100, progress.Values[^1]);
        // Only the extracted build is left; the archive itself is removed.
        Assert.Equal([build.Folder], Directory.GetFileSystemEntries(Updates));
    }

    [Fact]
    public async Task TamperedDownloadIsRefusedAndLeavesNothing()
    {
        var release = new Release(new Version(2, 1, 0), "", new Uri("http://127.0.0.1/syrotro.zip"),
            Convert.ToHexString(SHA256.HashData(Zip(("SyroTro.exe", "published")))));

        await Assert.ThrowsAsync<InvalidDataException>(() => Runtime(Zip(("SyroTro.exe", "tampered")))
            .DownloadAsync(release, new Recorder(), CancellationToken.None));

        // The failed archive and any partial extraction are both gone.
        Assert.Empty(Directory.GetFileSystemEntries(Updates));
    }

    /// <summary>
    /// Uses a shell script and Unix file modes, so the test is not meant for Windows.
    /// </summary>
    [Fact, System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public async Task ActivationPutsTheBuildInPlaceAndStartsIt()
    {
        var marker = Path.Combine(_folder, "started");
        // The script writes its arguments into the marker file, so the marker shows that it ran.
        var build = Build(("SyroTro.exe", $"#!/bin/sh\necho \"$@\" > '{marker}'\n"), ("runtimes/native.dll", "new"));
        File.SetUnixFileMode(Path.Combine(build.Folder, "SyroTro.exe"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // settings.json is not in the build and must survive the swap.
        Installed(("SyroTro.exe", "old app"), ("runtimes/native.dll", "old"), ("settings.json", "kept"));
        bool? startedBeforeRelease = null;

        // The pause gives a script started too early the time to write its marker.
        var activated = await Runtime().ActivateAsync(build, () =>
        {
            Thread.Sleep(300);
            startedBeforeRelease = File.Exists(marker);
        });

        Assert.True(activated);
        // False means the new executable started only after the callback returned.
        Assert.False(startedBeforeRelease);
        Assert.StartsWith("#!/bin/sh", File.ReadAllText(Path.Combine(Install, "SyroTro.exe")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(Install, "runtimes", "native.dll")));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(Install, "settings.json")));
        // Waits up to 50 × 100 ms, which is 5 s, for the script that was started.
        for (var wait = 0; wait < 50 && !File.Exists(marker); wait++) await Task.Delay(100);
        Assert.True(File.Exists(marker));
    }

    [Fact]
    public async Task FailedStartRestoresTheOldFiles()
    {
        // Without the execute bit the start fails after every file was already replaced.
        var build = Build(("SyroTro.exe", "not runnable"), ("runtimes/native.dll", "new"), ("added.dll", "new"));
        Installed(("SyroTro.exe", "old app"), ("runtimes/native.dll", "old"));

        var activated = await Runtime().ActivateAsync(build, () => { });

        Assert.False(activated);
        Assert.Equal("old app", File.ReadAllText(Path.Combine(Install, "SyroTro.exe")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(Install, "runtimes", "native.dll")));
        // A file the build added is removed, not just overwritten back.
        Assert.False(File.Exists(Path.Combine(Install, "added.dll")));
    }

    private NativeUpdateRuntime Runtime(byte[]? download = null)
        => new(Updates, Install, new HttpClient(new Download(download ?? [])));

    private NativeUpdateRuntime.Build Build(params (string Name, string Text)[] files)
        => new(Write(Path.Combine(_folder, "build"), files));

    private void Installed(params (string Name, string Text)[] files) => Write(Install, files);

    private static string Write(string folder, (string Name, string Text)[] files)
    {
        foreach (var (name, text) in files)
        {
            var path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }
        return folder;
    }

    private static byte[] Zip(params (string Name, string Text)[] files)
    {
        using var stream = new MemoryStream();
        // The archive must be disposed before ToArray so that its closing records are written.
        // ToArray still works after the archive closes the MemoryStream.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            foreach (var (name, text) in files)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(text);
            }
        }
        return stream.ToArray();
    }

    private sealed class Download(byte[] body) : HttpMessageHandler
    {
        /// <summary>
        /// Any other path gets 404.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(request.RequestUri!.AbsolutePath == "/syrotro.zip"
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    /// <summary>
    /// Progress&lt;T&gt; posts to the thread pool, so its last report could arrive after the
    /// download returned; this one records synchronously.
    /// </summary>
    private sealed class Recorder : IProgress<double>
    {
        public List<double> Values { get; } = [];
        public void Report(double value) => Values.Add(value);
    }
}
