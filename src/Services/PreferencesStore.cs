/*
 * Holds the launcher's settings record, an account error type, session result records and a store
 * that reads and writes the settings as indented JSON at one path. Load only reads; Save creates
 * the folder, writes a sibling file and moves it over the target.
 */
namespace SyroTro.Native.Services;

/// <summary>
/// Each initializer is a default: System.Text.Json builds the record with its parameterless
/// constructor, so any key missing from the file keeps the value shown here.
/// </summary>
public sealed record LauncherPreferences
{
    public string ServerUrl { get; init; } = "https://syrotro.example";
    public string DisplayName { get; init; } = "Гость";
    public string ThemeId { get; init; } = "green";
    public bool ChannelSoundsEnabled { get; init; } = true;
    public int ChannelSoundVolume { get; init; } = 60;
    public int ChatSoundVolume { get; init; } = 35;
    public bool ChatQuietMode { get; init; } = false;
    public string[] SilentChatRooms { get; init; } = [];
    public bool MicrophoneEnabled { get; init; } = false;
    public bool PushToTalk { get; init; } = false;
    public bool PushToTalkEnabled { get; init; } = true;
    public int PushToTalkKey { get; init; } = 0x77; // VK_F8
    public string[] FavoriteRooms { get; init; } = [];
    public bool UploadScreenDiagnostics { get; init; } = false;
    /// <summary>
    /// Unlike the other members, this and the next dictionary have no initializer, so they are null
    /// on a new instance and whenever the file omits them.
    /// </summary>
    public Dictionary<string, float> ParticipantVolumes { get; init; }
    public Dictionary<string, float> ScreenAudioVolumes { get; init; }
    public int MicrophoneDevice { get; init; } = 0;
    public int SpeakerDevice { get; init; } = -1;
    public int CameraDevice { get; init; } = 0;
    public string DisplayId { get; init; } = "primary";
    public int CameraWidth { get; init; } = 1920;
    public int CameraHeight { get; init; } = 1080;
    public int CameraFps { get; init; } = 60;
    public int CameraBitrateKbps { get; init; } = 8000;
    public int ScreenWidth { get; init; } = 1920;
    public int ScreenHeight { get; init; } = 1080;
    public int ScreenFps { get; init; } = 60;
    public int ScreenBitrateKbps { get; init; } = 12000;
    public int MediaSettingsVersion { get; init; } = 1;
}

internal sealed class NativeAccountException(string message, string? field = null) : Exception(message)
{
    public string? Field { get; } = field;
}

internal sealed record AccountSessionDetails(string Id, string Client, DateTimeOffset? CreatedAt, bool Current, string DeviceName, DateTimeOffset? LastActiveAt);
internal sealed record AccountSessionsResult(bool SignedOut, AccountSessionDetails[] Sessions);

/// <summary>
/// Keeps LauncherPreferences as JSON beside the other files in %LocalAppData%\SyroTro, so every
/// setting the window saves is back at the next start.
/// </summary>
internal sealed class PreferencesStore(string? storagePath = null)
{
    /// <summary>
    /// One shared instance serves both directions; indenting only shapes written text, and reading
    /// keeps the default case-sensitive property-name matching.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly string _path = storagePath ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SyroTro", "preferences.json");

    /// <summary>
    /// A missing, unreadable or broken file gives the defaults, so a bad file never stops the app
    /// from starting.
    /// </summary>
    public LauncherPreferences Load()
    {
        try
        {
            // A file holding just the JSON literal null deserializes to null, which also falls
            // back to defaults.
            return System.Text.Json.JsonSerializer.Deserialize<LauncherPreferences>(
                File.ReadAllText(_path), Options) ?? new LauncherPreferences();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException)
        {
            // A missing file or folder lands here, since their exceptions derive from IOException;
            // any other exception type still propagates to the caller.
            return new LauncherPreferences();
        }
    }

    public void Save(LauncherPreferences preferences)
    {
        // Needed on the first save, when the folder may not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Write-then-move, as the session store does, so a crash never leaves half a file.
        var temporaryPath = _path + ".new";
        File.WriteAllText(temporaryPath, System.Text.Json.JsonSerializer.Serialize(preferences, Options));
        // If writing throws, the move is never reached and the previous file stays as it was.
        File.Move(temporaryPath, _path, overwrite: true);
    }
}
