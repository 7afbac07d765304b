using Avalonia.Media;
using Avalonia.Threading;

namespace Telmera.CheckIn.Desktop.Services;

/// <summary>Sounds the desk module can play (kiosk feedback).</summary>
public enum DeskSound { Scan, Success, AlreadyIn, Failure, Error, ReaderConnected, ReaderLost }

public interface ISoundService
{
    /// <summary>
    /// Has a setter, so sound can be switched while the kiosk runs.
    /// </summary>
    bool Enabled { get; set; }
    void Play(DeskSound sound);
}
