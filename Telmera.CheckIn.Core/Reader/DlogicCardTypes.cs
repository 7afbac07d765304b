/*
 * Turns the card-type byte a reader reports into a display name by looking it up in a fixed table,
 * falling back to a hex label for any byte the table lacks. CardUid.CardTypeName calls Name only
 * when a type byte is present, so this class never sees a missing type.
 */
namespace Telmera.CheckIn.Core.Reader;

/// <summary>DLogic card-type byte → name.</summary>
public static class DlogicCardTypes
{
    /// <summary>
    /// Only read, never changed after initialisation. The keys are not contiguous: 0, 22–24, 26–31,
    /// 78–79, 86–95 and everything above 96 are absent and reach the fallback in Name. Several keys
    /// share a name, for instance 35, 46 and 50 all give "MIFARE Plus S 2K", so a name does not
    /// identify a single byte.
    /// </summary>
    private static readonly Dictionary<byte, string> Names = new()
    {
        [1] = "MIFARE Ultralight",
        [2] = "MIFARE Ultralight EV1 11",
        [3] = "MIFARE Ultralight EV1 21",
        [4] = "MIFARE Ultralight C",
        [5] = "NTAG 203",
        [6] = "NTAG 210",
        [7] = "NTAG 212",
        [8] = "NTAG 213",
        [9] = "NTAG 215",
        [10] = "NTAG 216",
        [11] = "Mikron MIK640D",
        [12] = "NFC Type 2 tag",
        [13] = "NT3H1101",
        [14] = "NT3H1201",
        [15] = "NT3H2111",
        [16] = "NT3H2211",
        [17] = "NTAG 413 DNA",
        [18] = "NTAG 424 DNA",
        [19] = "NTAG 424 DNA TT",
        [20] = "NTAG 210u",
        [21] = "NTAG 213 TT",
        [25] = "MIFARE Classic 2K",
        [32] = "MIFARE Mini",
        [33] = "MIFARE Classic 1K",
        [34] = "MIFARE Classic 4K",
        [35] = "MIFARE Plus S 2K",
        [36] = "MIFARE Plus S 4K",
        [37] = "MIFARE Plus X 2K",
        [38] = "MIFARE Plus X 4K",
        [39] = "MIFARE DESFire",
        [40] = "MIFARE DESFire EV1 2K",
        [41] = "MIFARE DESFire EV1 4K",
        [42] = "MIFARE DESFire EV1 8K",
        [43] = "MIFARE DESFire EV2 2K",
        [44] = "MIFARE DESFire EV2 4K",
        [45] = "MIFARE DESFire EV2 8K",
        [46] = "MIFARE Plus S 2K",
        [47] = "MIFARE Plus X 2K",
        [48] = "MIFARE Plus EV1 2K",
        [49] = "MIFARE Plus X 2K",
        [50] = "MIFARE Plus S 2K",
        [51] = "MIFARE Plus X 2K",
        [52] = "MIFARE Plus EV1 2K",
        [53] = "MIFARE Plus S 4K",
        [54] = "MIFARE Plus X 4K",
        [55] = "MIFARE Plus EV1 4K",
        [56] = "MIFARE Plus X 4K",
        [57] = "MIFARE Plus S 4K",
        [58] = "MIFARE Plus X 4K",
        [59] = "MIFARE Plus EV1 4K",
        [60] = "MIFARE Plus SE",
        [61] = "MIFARE Plus SE",
        [62] = "MIFARE Plus SE",
        [63] = "MIFARE DESFire Light",
        [64] = "ISO 14443-4 card",
        [65] = "ISO 14443-4 type B card",
        [66] = "ISO 14443-3 type B card",
        [67] = "MIFARE Plus EV1 2K",
        [68] = "MIFARE Plus EV1 4K",
        [69] = "MIFARE DESFire EV3 2K",
        [70] = "MIFARE DESFire EV3 4K",
        [71] = "MIFARE DESFire EV3 8K",
        [72] = "MIFARE Plus EV2 2K",
        [73] = "MIFARE Plus EV2 2K",
        [74] = "MIFARE Plus EV2 2K",
        [75] = "MIFARE Plus EV2 4K",
        [76] = "MIFARE Plus EV2 4K",
        [77] = "MIFARE Plus EV2 4K",
        [80] = "ISO 15693 tag",
        [81] = "ICODE SLIX",
        [82] = "ICODE SLIX-S",
        [83] = "ICODE SLIX-L",
        [84] = "ICODE SLIX2",
        [85] = "ICODE DNA",
        [96] = "Mobile wallet (HCE)",
    };

    /// <summary>
    /// Never throws or returns null: a listed byte gives its table name, e.g. 8 gives "NTAG 213",
    /// and any other byte gives the two-digit uppercase hex form, e.g. 22 gives "Card type 0x16".
    /// </summary>
    public static string Name(byte cardType)
        => Names.TryGetValue(cardType, out var name) ? name : $"Card type 0x{cardType:X2}";
}
