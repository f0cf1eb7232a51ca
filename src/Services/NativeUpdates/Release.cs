namespace SyroTro.Native.Services.NativeUpdates;

/// <summary>
/// A release as the server announces it in the "update" object of /api/health. Version is read
/// from a string such as "1.4.0". Url points at a zip of the app's files, and Sha256 is the hex
/// hash of exactly those bytes, so a download that differs in any byte is refused.
/// </summary>
public sealed record Release(Version Version, string Notes, Uri Url, string Sha256);
