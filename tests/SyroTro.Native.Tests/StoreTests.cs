/*
 * Round-trips launcher preferences through PreferencesStore files in a per-test temporary folder.
 * Saved values must load back unchanged, and a missing, truncated or "null" file must load as the
 * defaults.
 */
using SyroTro.Native.Services;

namespace SyroTro.Native.Tests;

public sealed class StoreTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, which Dispose deletes recursively.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("syrotro-stores-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void PreferencesSurviveSaveAndLoad()
    {
        // The "nested" folder does not exist yet, so Save has to create it.
        var path = Path.Combine(_folder, "nested", "preferences.json");
        var saved = new LauncherPreferences
        {
            ServerUrl = "https://rooms.example",
            PushToTalk = true,
            PushToTalkKey = 0x56,
            FavoriteRooms = ["rooms.example/lobby"],
            SilentChatRooms = ["rooms.example/music"],
            ParticipantVolumes = new() { ["Аня"] = 1.5f },
            ScreenAudioVolumes = new() { ["Аня"] = 0.25f },
            ThemeId = "teal"
        };

        // Separate store instances, so the loaded values must come from the file.
        new PreferencesStore(path).Save(saved);
        var loaded = new PreferencesStore(path).Load();

        // Record equality compares arrays by reference, so the collections are compared apart.
        Assert.Equal(saved with { FavoriteRooms = [], SilentChatRooms = [], ParticipantVolumes = null!, ScreenAudioVolumes = null! },
            loaded with { FavoriteRooms = [], SilentChatRooms = [], ParticipantVolumes = null!, ScreenAudioVolumes = null! });
        Assert.Equal(saved.FavoriteRooms, loaded.FavoriteRooms);
        Assert.Equal(saved.SilentChatRooms, loaded.SilentChatRooms);
        // The dictionaries were nulled out for the record comparison, so they are checked here by
        // key.
        Assert.Equal(1.5f, loaded.ParticipantVolumes["Аня"]);
        Assert.Equal(0.25f, loaded.ScreenAudioVolumes["Аня"]);
    }

    [Fact]
    public void MissingOrBrokenPreferencesGiveTheDefaults()
    {
        var path = Path.Combine(_folder, "preferences.json");
        var defaults = new LauncherPreferences();

        Assert.Equal(defaults.ServerUrl, new PreferencesStore(path).Load().ServerUrl);
        // Truncated JSON must still load as the defaults.
        File.WriteAllText(path, "{\"ServerUrl\": ");
        Assert.Equal(defaults.ServerUrl, new PreferencesStore(path).Load().ServerUrl);
        // A literal JSON null must also load as the defaults.
        File.WriteAllText(path, "null");
        Assert.Equal(defaults.ThemeId, new PreferencesStore(path).Load().ThemeId);
    }
}
