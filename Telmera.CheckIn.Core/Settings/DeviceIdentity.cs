/*
 * Makes and checks a desk's identity strings: NewId turns 12 random bytes into a prefixed id in
 * four dash-separated groups, NewKey turns 32 random bytes into a URL-safe key, and LooksValid and
 * LooksLikeKey test those shapes. SettingsStore.Load fills a blank id or name and replaces a key
 * failing LooksLikeKey.
 */
using System.Security.Cryptography;

namespace Telmera.CheckIn.Core.Settings;

/// <summary>
/// A desk's identity: a short public id (<c>NXCK-XXXX-XXXX-XXXX</c>) and a long random key.
/// </summary>
public static class DeviceIdentity
{
    public const string Prefix = "NXCK";

    /// <summary>Base32 without the look-alikes 0/O and 1/I.</summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public static string NewId()
    {
        Span<byte> bytes = stackalloc byte[12];
        RandomNumberGenerator.Fill(bytes);

        var chars = new char[12];
        // 256 is a multiple of the alphabet's 32 characters, so the modulo spreads bytes evenly:
        // byte 200 gives 200 % 32 = 8, which is 'J'.
        for (var i = 0; i < chars.Length; i++)
            chars[i] = Alphabet[bytes[i] % Alphabet.Length];

        var body = new string(chars);
        return $"{Prefix}-{body[..4]}-{body[4..8]}-{body[8..]}";
    }

    /// <summary>Base64url (=padding stripped) of 32 random bytes — 43 chars, ~256 bits.</summary>
    public static string NewKey()
    {
        Span<byte> bytes = stackalloc byte[32];
        RandomNumberGenerator.Fill(bytes);
        // 32 bytes encode to 44 base64 characters ending in one '=', so trimming leaves 43, the
        // minimum LooksLikeKey accepts.
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static bool LooksLikeKey(string? key)
        => key is { Length: >= 43 and <= 256 } && key.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    public static bool LooksValid(string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            return false;

        var parts = deviceId.Trim().ToUpperInvariant().Split('-');
        return parts.Length == 4
            && parts[0] == Prefix
            && parts.Skip(1).All(p => p.Length == 4 && p.All(Alphabet.Contains));
    }

    public static string DefaultDeviceName()
    {
        var machine = Environment.MachineName;
        return string.IsNullOrWhiteSpace(machine) ? "Check-in desk" : $"Check-in desk ({machine})";
    }
}
