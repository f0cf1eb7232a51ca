/*
 * Keeps one DPAPI-encrypted token file per server origin, scoped to the current Windows user, with
 * a fixed extra entropy. Load turns a missing, unreadable, undecryptable, empty or over-long token
 * into null. Save writes a temporary file and then moves it over the old one.
 */
using System.Security.Cryptography;

namespace SyroTro.Native.Services;

/// <summary>
/// Stores the native client's identity token per server origin. Encryption is scoped to
/// the current Windows account.
/// </summary>
public sealed class ClientTokenStore
{
    static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("SyroTro.Native.client-identity.v1");
    readonly string _filePath;

    public ClientTokenStore(System.Uri serverOrigin)
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyroTro");
        var origin = serverOrigin.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped);
        // The 64-character hex hash keeps any origin usable as part of a file name.
        var originHash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(origin)));
        _filePath = Path.Combine(directory, "client-identity-" + originHash + ".dat");
    }

    public string? Load()
    {
        try
        {
            if (!File.Exists(_filePath)) return null;
            var cipher = File.ReadAllBytes(_filePath);
            var tokenBytes = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
            var token = System.Text.Encoding.UTF8.GetString(tokenBytes).Trim();
            // Accepts 1 to 16000 characters after trimming, the same limit Save enforces.
            return token.Length is > 0 and <= 16000 ? token : null;
        }
        catch (CryptographicException) { return null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    public void Save(string token)
    {
        // Blank or over-long tokens are ignored without error, and any existing file is left as it
        // was.
        if (string.IsNullOrWhiteSpace(token) || token.Length > 16000) return;
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        var cipher = ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser);
        var tempFilePath = _filePath + ".new";
        // If the write fails, only the .new file is affected. The previous token file stays intact
        // until the move replaces it.
        File.WriteAllBytes(tempFilePath, cipher);
        File.Move(tempFilePath, _filePath, overwrite: true);
    }
}
