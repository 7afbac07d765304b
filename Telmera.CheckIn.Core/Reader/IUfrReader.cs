namespace Telmera.CheckIn.Core.Reader;

/// <summary>
/// A uFR NFC reader reduced to the signals the kiosk flow needs: a card arriving
/// and the reader coming and going.
/// </summary>
public interface IUfrReader : IDisposable
{
    /// <summary>Raised when a reader is connected.</summary>
    event Action<ReaderInfo> Connected;

    /// <summary>Raised when the reader goes away.</summary>
    event Action<string> Disconnected;

    /// <summary>Raised when a card is presented.</summary>
    event Action<CardUid> CardPresented;

    /// <summary>Raised when the card is removed.</summary>
    event Action CardRemoved;

    /// <summary>Raised for a library error.</summary>
    event Action<string> LibraryError;

    /// <summary>
    /// True between a Connected and the following Disconnected event. Start begins the polling that
    /// raises both, and Stop releases the reader.
    /// </summary>
    bool IsConnected { get; }
    ReaderInfo Info { get; }

    /// <summary>Begin background connection polling.</summary>
    void Start();

    /// <summary>Stop polling and release the reader.</summary>
    void Stop();

    /// <summary>
    /// Drive the light and buzzer.
    /// </summary>
    void Signal(ReaderLight light, ReaderBeep beep);
}
