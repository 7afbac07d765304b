using System.Numerics;

namespace Telmera.CheckIn.Core.Reader;

/// <summary>
/// The physical card UID as reported by the reader, bytes in card order.
/// </summary>
public sealed class CardUid : IEquatable<CardUid>
{
    public CardUid(byte[] bytes, byte sak = 0, byte? cardType = null)
    {
        if (bytes is null || bytes.Length == 0)
            throw new ArgumentException("A card UID needs at least one byte.", nameof(bytes));

        // Copied so later changes to the caller's array cannot alter this UID or its hash code.
        Bytes = (byte[])bytes.Clone();
        Sak = sak;
        CardType = cardType;
    }

    /// <summary>The UID, anti-collision bytes in card order (what the card reader sees).</summary>
    public byte[] Bytes { get; }

    public byte Sak { get; }

    /// <summary>The DLogic card-type byte, when the reader reports one.</summary>
    public byte? CardType { get; }

    /// <summary>Canonical form: uppercase hex, card order.</summary>
    public string Hex => Convert.ToHexString(Bytes);

    /// <summary>Hex with the byte order reversed.</summary>
    public string HexReversed => Convert.ToHexString(Bytes.Reverse().ToArray());

    /// <summary>Most-significant byte first, as a decimal number string.</summary>
    public string DecimalBigEndian => new BigInteger(Bytes, isUnsigned: true, isBigEndian: true).ToString();

    /// <summary>Least-significant byte first, as a decimal number string.</summary>
    public string DecimalLittleEndian => new BigInteger(Bytes, isUnsigned: true, isBigEndian: false).ToString();

    /// <summary>The UID space-separated, card order, uppercase.</summary>
    public string DisplayHex => string.Join(" ", Bytes.Select(b => b.ToString("X2")));

    /// <summary>Human name of the card type, or "Unknown".</summary>
    public string CardTypeName => CardType is { } type ? DlogicCardTypes.Name(type) : "Unknown";

    /// <summary>The card numbers to try against Telmera, in priority order (hex first).</summary>
    public IReadOnlyList<string> Candidates(CardNumberFormats formats)
    {
        // Example for bytes 04 A1 B2: Hex "04A1B2", HexReversed "B2A104", DecimalBigEndian
        // "303538", DecimalLittleEndian "11706628".
        var candidates = new List<string>();
        if (formats.HasFlag(CardNumberFormats.Hex)) candidates.Add(Hex);
        if (formats.HasFlag(CardNumberFormats.HexReversed)) candidates.Add(HexReversed);
        if (formats.HasFlag(CardNumberFormats.DecimalBigEndian)) candidates.Add(DecimalBigEndian);
        if (formats.HasFlag(CardNumberFormats.DecimalLittleEndian)) candidates.Add(DecimalLittleEndian);
        if (candidates.Count == 0) candidates.Add(Hex);

        // Identical formats collapse. A single byte 0A gives "0A", "0A", "10", "10", leaving "0A"
        // and "10".
        return candidates.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Every candidate card number, comma-separated.</summary>
    public string PresentedValue(CardNumberFormats formats)
        => string.Join(",", Candidates(formats));

    /// <summary>
    /// Only the bytes are compared; Sak and CardType do not affect equality or the hash.
    /// </summary>
    public bool Equals(CardUid? other) => other is not null && Bytes.AsSpan().SequenceEqual(other.Bytes);

    public override bool Equals(object? obj) => Equals(obj as CardUid);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.AddBytes(Bytes);
        return hash.ToHashCode();
    }

    public override string ToString() => Hex;

    /// <summary>Parses a user-pasted UID: hex digits with optional colons/dashes/spaces, or a 0x prefix.</summary>
    public static CardUid Parse(string hex)
    {
        var digits = hex.Trim();
        // Stripped before filtering, because the '0' would otherwise survive as a hex digit.
        if (digits.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            digits = digits[2..];

        // Every non-hex character is dropped, not only separators. "04:A1:B2" becomes "04A1B2".
        var cleaned = new string(digits.Where(Uri.IsHexDigit).ToArray());
        // An odd digit count is rejected rather than padded.
        if (cleaned.Length == 0 || cleaned.Length % 2 != 0)
            throw new FormatException($"'{hex}' is not a hex UID.");

        return new CardUid(Convert.FromHexString(cleaned));
    }
}
