using System.Security.Cryptography;
using System.Text;

namespace SyroTro.Native.Services;

internal sealed partial class NativeAccountSessionStore
{
    /// <summary>
    /// Returns the saved token, or null when the file is absent, unreadable, written for another
    /// Windows user or holds no valid token.
    /// </summary>
    public string? Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return null;
            }
            string token = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser));
            return IsToken(token) ? token : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or CryptographicException)
        {
            return null;
        }
    }
}
