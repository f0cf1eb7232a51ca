using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using SyroTro.Native.Services.NativeUpdates;

namespace SyroTro.Native.Services;

/// <summary>
/// Downloads a release into a verified build and puts that build in place of the running files.
/// </summary>
public sealed class NativeUpdateRuntime
{
    /// <summary>
    /// A downloaded release whose hash matched, extracted into its own folder.
    /// </summary>
    public sealed record Build(string Folder);

    /// <summary>
    /// Downloads read the body as a stream, so the client's 100 s timeout covers only the wait for
    /// the headers and a slow line can take as long as it needs.
    /// </summary>
    static readonly HttpClient DefaultClient = new();
    readonly string _folder;
    readonly string _installFolder;
    readonly HttpClient _client;

    internal NativeUpdateRuntime(string folder, string? installFolder = null, HttpClient? client = null)
    {
        _folder = folder;
        _installFolder = installFolder ?? AppContext.BaseDirectory;
        _client = client ?? DefaultClient;
    }

    /// <summary>
    /// Downloads live in %LocalAppData%\SyroTro\updates, which the user can always write, even
    /// when the app is installed where only an administrator can.
    /// </summary>
    public static NativeUpdateRuntime ForUser() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyroTro", "updates"));

    /// <summary>
    /// Reports progress in percent, as a ProgressBar counts by default. Throws
    /// InvalidDataException when the bytes do not match the release's SHA-256; the archive and
    /// the build folder are then removed.
    /// </summary>
    public async Task<Build> DownloadAsync(Release release, IProgress<double> progress, CancellationToken cancellationToken)
    {
        // A fresh name per download keeps a half-written earlier attempt from mixing into this one.
        var name = $"{release.Version}-{Guid.NewGuid():N}";
        var archive = Path.Combine(_folder, name + ".zip");
        var folder = Path.Combine(_folder, name);
        Directory.CreateDirectory(_folder);
        try
        {
            using var response = await _client.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var target = File.Create(archive))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    // The hash is taken from the bytes as they arrive, so the file on disk is
                    // never read back before it is trusted.
                    hash.AppendData(buffer, 0, read);
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    received += read;
                    if (total > 0) progress.Report(100.0 * received / total.Value);
                }
            }
            if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Скачанный файл не совпал с контрольной суммой выпуска.");
            ZipFile.ExtractToDirectory(archive, folder);
            progress.Report(100);
            return new Build(folder);
        }
        catch
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
            throw;
        }
        finally
        {
            File.Delete(archive);
        }
    }

    /// <summary>
    /// Runs on the thread pool, because App's OnExit blocks on the result from the UI thread and
    /// an await that came back to that thread would never resume.
    /// </summary>
    public Task<bool> ActivateAsync(Build build, Action releaseInstance)
        => Task.Run(() => Activate(build, releaseInstance));

    bool Activate(Build build, Action releaseInstance)
    {
        // The backup sits inside the install folder: a rename within one volume works for files
        // that are in use, which a copy to another drive could not delete afterwards.
        var backup = Path.Combine(_installFolder, ".update-backup");
        var moved = new List<string>();
        var placed = new List<string>();
        try
        {
            // The previous update's backup held the files of a process that has long exited.
            if (Directory.Exists(backup)) Directory.Delete(backup, recursive: true);
            foreach (var file in Directory.EnumerateFiles(build.Folder, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(build.Folder, file);
                var target = Path.Combine(_installFolder, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                if (File.Exists(target))
                {
                    // Windows refuses to overwrite a running exe or a loaded DLL but lets it be
                    // renamed, so the old file moves aside before the new one is copied in.
                    var saved = Path.Combine(backup, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(saved)!);
                    File.Move(target, saved);
                    moved.Add(relative);
                }
                File.Copy(file, target);
                placed.Add(relative);
            }
            // The new copy must find the single-instance mutex free, or it would only forward its
            // arguments to this exiting copy and quit.
            releaseInstance();
            using (Start(Path.Combine(_installFolder, "SyroTro.exe"), [])) { }
            return true;
        }
        catch (Exception)
        {
            // The copied files go first, so each old file moves back into a free place.
            foreach (var relative in placed) File.Delete(Path.Combine(_installFolder, relative));
            foreach (var relative in moved)
                File.Move(Path.Combine(backup, relative), Path.Combine(_installFolder, relative));
            return false;
        }
    }

    public static Process Start(string path, string[] args)
    {
        var start = new ProcessStartInfo(path) { UseShellExecute = false };
        // ArgumentList quotes each argument, so a space or quote inside one cannot split it.
        foreach (var argument in args) start.ArgumentList.Add(argument);
        return Process.Start(start)!;
    }
}
