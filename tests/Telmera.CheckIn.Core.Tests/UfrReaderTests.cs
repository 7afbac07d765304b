using System.Collections.Concurrent;
using Telmera.CheckIn.Core.Reader;

namespace Telmera.CheckIn.Tests;

public class UfrReaderTests
{
    [Fact]
    public void Cards_and_the_reader_coming_and_going_are_raised_once_and_signals_reach_the_reader()
    {
        using var file = new ReaderCardFile();
        // Events are queued through a BlockingCollection so the test thread can wait for each one
        // in turn.
        var events = new BlockingCollection<string>();
        using var reader = new UfrReader(() => null);
        reader.Connected += info => events.Add($"connected {info.ModelName}");
        reader.CardPresented += card => events.Add($"card {card.Hex} {card.CardType}");
        reader.CardRemoved += () => events.Add("removed");
        reader.Disconnected += reason => events.Add("disconnected");
        reader.LibraryError += message => events.Add(message);
        // Waits up to five seconds for the next event. If none arrives, "nothing" makes the
        // assertion fail instead of the test hanging.
        string Next() => events.TryTake(out var e, TimeSpan.FromSeconds(5)) ? e : "nothing";

        reader.Start();
        // Calling Start a second time must still give a single connected event.
        reader.Start();
        Assert.Equal("connected uFR stand-in", Next());
        Assert.True(reader.IsConnected);

        file.Write("04A1B2C3 33");
        Assert.Equal("card 04A1B2C3 33", Next());
        // The card stays on the reader for 700 ms, and no second event may appear in that time.
        Assert.False(events.TryTake(out _, TimeSpan.FromMilliseconds(700)));

        reader.Signal(ReaderLight.LongGreen, ReaderBeep.DoubleShort);
        Assert.Contains("light=1 beep=3", file.Signals);

        // An empty file means no card. A deleted file, below, means no reader.
        file.Write(string.Empty);
        Assert.Equal("removed", Next());

        file.Remove();
        Assert.Equal("disconnected", Next());
        Assert.False(reader.IsConnected);
    }
}
