namespace Telmera.CheckIn.Core.Reader;

/// <summary>
/// Which representations of a presented card's UID to try against Telmera.
/// </summary>
[Flags]
public enum CardNumberFormats
{
    /// <summary>
    /// These are bit flags combined with |. None selects no form, and All is the union of the four
    /// single bits, 15.
    /// </summary>
    None = 0,

    /// <summary>Big-endian hex of the card's byte UID, e.g. <c>04B1FF92BD6B26</c>.</summary>
    Hex = 1 << 0,

    /// <summary>The byte order reversed, e.g. <c>266BBD92FFB104</c>.</summary>
    HexReversed = 1 << 1,

    /// <summary>The byte UID read as a big-endian integer.</summary>
    DecimalBigEndian = 1 << 2,

    /// <summary>The byte UID read as a little-endian integer.</summary>
    DecimalLittleEndian = 1 << 3,

    /// <summary>All four forms.</summary>
    All = Hex | HexReversed | DecimalBigEndian | DecimalLittleEndian
}
