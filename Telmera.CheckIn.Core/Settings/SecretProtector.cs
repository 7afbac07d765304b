using System.Security.Cryptography;
using System.Text;

namespace Telmera.CheckIn.Core.Settings;

/// <summary>
/// Holds the device token and service-account password at rest, readable only by this Windows user. On other
/// platforms the value is stored readable.
/// </summary>
public static class SecretProtector
{
    /// <summary>
    /// The prefix records which scheme wrote the value, so Unprotect can read it on any platform.
    /// </summary>
    private const string DpapiPrefix = "dpapi:";
    private const string PlainPrefix = "plain:";

    /// <summary>Fixed additional entropy for DPAPI user scope.</summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Telmera.CheckInDesk.v1");

    public static string Protect(string secret)
    {
        var data = Encoding.UTF8.GetBytes(secret);
        if (OperatingSystem.IsWindows())
        {
            try
            {
                return DpapiPrefix + Convert.ToBase64String(ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser));
            }
            catch (CryptographicException)
            {
                // Fall through to plaintext rather than failing to save settings.
            }
        }

        // Base64 only, not encryption.
        return PlainPrefix + Convert.ToBase64String(data);
    }

    public static string? Unprotect(string? protectedValue)
    {
        if (string.IsNullOrEmpty(protectedValue))
            return null;

        try
        {
            if (protectedValue.StartsWith(DpapiPrefix, StringComparison.Ordinal))
            {
                // A DPAPI value cannot be read off Windows, so it is reported as missing.
                if (!OperatingSystem.IsWindows())
                    return null;

                var raw = Convert.FromBase64String(protectedValue[DpapiPrefix.Length..]);
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(raw, Entropy, DataProtectionScope.CurrentUser));
            }

            if (protectedValue.StartsWith(PlainPrefix, StringComparison.Ordinal))
                return Encoding.UTF8.GetString(Convert.FromBase64String(protectedValue[PlainPrefix.Length..]));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // Corrupt or foreign-user data — treat as missing.
        }

        // A value with neither prefix is also treated as missing.
        return null;
    }
}
