using System.Security.Cryptography;
using System.Text;

namespace SyroTro.Native.Services;

// Persists only this client's opaque session token.
internal sealed partial class NativeAccountSessionStore
{
    // Protects the UTF-8 token for the current Windows user.
    private static readonly byte[] Entropy = "SyroTro.Native.account-session.v1"u8.ToArray();
    private readonly string _path;

    public NativeAccountSessionStore(string? storagePath = null)
    {
        // Default file: %LocalAppData%\SyroTro\account-session.dat, shared by every window of
        // the same Windows user.
        _path = storagePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SyroTro", "account-session.dat");
    }

    /// <summary>
    /// 43 is the unpadded base64url length of 32 bytes (32 × 4 / 3, rounded up). Only letters,
    /// digits, '-' and '_' are allowed.
    /// </summary>
    public static bool IsToken(string token)
        => token is not null && token.Length == 43 && token.All(value =>
            char.IsAsciiLetterOrDigit(value) || value is '-' or '_');

    public bool Save(string token)
    {
        // A unique temporary name per save keeps two windows saving at once from writing the same
        // temporary file.
        string temporaryPath = $"{_path}.{Guid.NewGuid():N}";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllBytes(temporaryPath,
                ProtectedData.Protect(Encoding.UTF8.GetBytes(token),
                    Entropy, DataProtectionScope.CurrentUser));
            // Write-then-move means a reader sees the old file or the new one, never a partly
            // written one.
            File.Move(temporaryPath, _path, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or CryptographicException)
        {
            // Cleanup failures are ignored; the caller only needs to learn that saving failed.
            try { File.Delete(temporaryPath); }
            catch (Exception cleanup) when (cleanup is IOException
                or UnauthorizedAccessException) { }
            return false;
        }
    }

    public void Forget(string token)
    {
        try
        {
            // A newer window/process may already have replaced the session;
            // a stale window must not erase that different unexpired token.
            if (Load() == token)
            {
                File.Delete(_path);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
