using System.Text.Json;

namespace SyroTro.Native.Rooms;

/// <summary>
/// What MainWindow shares about the servers it talks to. Every member is used from the UI thread,
/// so the state needs no locking.
/// </summary>
internal static class ApiClient
{
    /// <summary>
    /// Web defaults read the servers' camelCase JSON into the PascalCase records.
    /// </summary>
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web);

    static readonly Dictionary<(string UserId, string Server), bool> BackupComplete = new();

    /// <summary>
    /// Keeps the latest report per user and server, so a server that later reports its backup as
    /// unfinished drops out of CompletedBackupServers again.
    /// </summary>
    public static void SetBackupServerComplete(string userId, string server, bool complete)
        => BackupComplete[(userId, server)] = complete;

    public static IEnumerable<string> CompletedBackupServers(string userId)
        => BackupComplete.Where(entry => entry.Key.UserId == userId && entry.Value)
            .Select(entry => entry.Key.Server);
}
