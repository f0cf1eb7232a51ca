using System.Security;
using System.Text;
using Microsoft.Win32;

namespace SyroTro.Native.Services;

/// <summary>
/// An invite link names a server and one room on it: syrotro://host[:port]/room. It stays ASCII
/// and at most 95 characters, because App drops longer messages on its single-instance pipe.
/// </summary>
public sealed record RoomInvite(Uri Server, string RoomId)
{
    private const string Scheme = "syrotro";
    private const int MaxLength = 95;

    /// <summary>
    /// Returns null when the room can't be put into a link short enough to be forwarded.
    /// </summary>
    public static string? CreateLink(Uri server, string roomId)
    {
        var link = $"{Scheme}://{server.Authority}/{Uri.EscapeDataString(roomId)}";
        return link.Length <= MaxLength ? link : null;
    }

    /// <summary>
    /// Anything that is not exactly one link of the form CreateLink writes gives null.
    /// </summary>
    public static RoomInvite? Parse(string? value)
    {
        if (value is null || value.Length > MaxLength || !Ascii.IsValid(value)
            || !Uri.TryCreate(value, UriKind.Absolute, out var link) || link.Scheme != Scheme
            || string.IsNullOrEmpty(link.Host) || link.UserInfo.Length > 0
            || link.Query.Length > 0 || link.Fragment.Length > 0)
        {
            return null;
        }
        var path = link.AbsolutePath.TrimStart('/');
        var roomId = Uri.UnescapeDataString(path);
        if (path.Length == 0 || path.Contains('/') || string.IsNullOrWhiteSpace(roomId))
        {
            return null;
        }
        return new RoomInvite(new Uri($"https://{link.Authority}/"), roomId);
    }

    /// <summary>
    /// Makes Windows start this SyroTro.exe for syrotro: links, for the current user only. A
    /// second start hands the link to the running copy over the pipe.
    /// </summary>
    public static void RegisterLinkHandler()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{Scheme}");
            key.SetValue("", "URL:SyroTro");
            key.SetValue("URL Protocol", "");
            using var command = key.CreateSubKey(@"shell\open\command");
            command.SetValue("", $"\"{Environment.ProcessPath}\" \"%1\"");
        }
        catch (Exception e) when (e is UnauthorizedAccessException or SecurityException or IOException)
        {
            // Links then only open from a running copy; the app itself still works.
        }
    }
}
