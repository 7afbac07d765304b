/*
 * Checks the reader value types on their own: the card-number candidates built from a UID, parsing
 * of a pasted UID, and the model name and summary taken from a reader's description text.
 */
using Telmera.CheckIn.Core.Reader;

namespace Telmera.CheckIn.Tests;

public class ReaderTypesTests
{
    [Fact]
    public void Card_candidates_follow_the_formats_and_collapse_duplicates()
    {
        var card = new CardUid([0x04, 0xA1, 0xB2]);
        // The expected order is hex, reversed-byte hex, then the decimal of each. For example,
        // 0x04A1B2 is 303538 and 0xB2A104 is 11706628.
        Assert.Equal(["04A1B2", "B2A104", "303538", "11706628"], card.Candidates(CardNumberFormats.All));
        Assert.Equal(["11706628"], card.Candidates(CardNumberFormats.DecimalLittleEndian));
        Assert.Equal(["04A1B2"], card.Candidates(CardNumberFormats.None));
        // A one-byte UID reads the same reversed, so the duplicates collapse and only "0A" and its
        // decimal 10 remain.
        Assert.Equal(["0A", "10"], new CardUid([0x0A]).Candidates(CardNumberFormats.All));
    }

    [Fact]
    public void A_pasted_uid_is_parsed_and_an_odd_one_refused()
    {
        // Spaces, a 0x prefix, colons and dashes are dropped, and letters come out upper case. An
        // odd number of digits, or no digits at all, throws.
        Assert.Equal("04A1B2", CardUid.Parse(" 0x04:a1-B2 ").Hex);
        Assert.Throws<FormatException>(() => CardUid.Parse("04A1B"));
        Assert.Throws<FormatException>(() => CardUid.Parse("0x"));
    }

    [Fact]
    public void The_reader_model_comes_from_its_description()
    {
        ReaderInfo Info(string description, string firmware = "1.9") => new(1, 12345678, description, firmware, "", "", "");

        Assert.Equal("ScanLite 308", Info("uFR\r\nReaderType: ScanLite 308\r\n").ModelName);
        Assert.Equal("uFR Nano", Info(" uFR Nano ").ModelName);
        // A line of equals signs is passed over, and the next line is taken.
        Assert.Equal("uFR Classic", Info("=====\nuFR Classic\nmore").ModelName);
        Assert.Null(Info("  ").ModelName);
        Assert.Equal("ScanLite 308 · S/N 12345678 · fw 1.9", Info("ReaderType: ScanLite 308").Summary);
        // Empty parts are left out of the summary along with their separators.
        Assert.Equal("S/N 12345678", Info("", "").Summary);
    }
}
