using System.Diagnostics;
using System.Runtime.InteropServices;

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

/// <summary>
/// A short tone sequence for each desk sound, played in the background: through winmm on Windows,
/// elsewhere through ALSA's aplay when it is there. Sound is feedback only, so a failure is ignored.
/// </summary>
public sealed class SoundService : ISoundService
{
    private const int SampleRate = 22050;
    private const uint SoundAsync = 0x0001, SoundMemory = 0x0004;

    // Kept for the life of the program: winmm plays asynchronously from this memory.
    private static readonly Dictionary<DeskSound, byte[]> Waves = new()
    {
        [DeskSound.Scan] = Wave((880, 60)),
        [DeskSound.Success] = Wave((660, 90), (990, 160)),
        [DeskSound.AlreadyIn] = Wave((880, 90), (0, 40), (880, 90)),
        [DeskSound.Failure] = Wave((330, 300)),
        [DeskSound.Error] = Wave((240, 120), (0, 40), (180, 300)),
        [DeskSound.ReaderConnected] = Wave((523, 80), (784, 100)),
        [DeskSound.ReaderLost] = Wave((784, 80), (523, 140)),
    };

    public bool Enabled { get; set; } = true;

    public void Play(DeskSound sound)
    {
        if (!Enabled)
            return;

        if (OperatingSystem.IsWindows())
            PlaySound(Waves[sound], IntPtr.Zero, SoundAsync | SoundMemory);
        else
            _ = PlayWithAplayAsync(Waves[sound]);
    }

    private static async Task PlayWithAplayAsync(byte[] wave)
    {
        try
        {
            using var aplay = Process.Start(new ProcessStartInfo("aplay", "-q -")
            {
                RedirectStandardInput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            });
            if (aplay is null)
                return;

            await aplay.StandardInput.BaseStream.WriteAsync(wave);
            aplay.StandardInput.Close();
            await aplay.WaitForExitAsync();
        }
        catch
        {
            // No aplay or no sound device.
        }
    }

    /// <summary>A 16-bit mono WAV of the notes (frequency in Hz, 0 for silence; length in ms).</summary>
    private static byte[] Wave(params (int Hz, int Ms)[] notes)
    {
        var samples = notes.Sum(n => SampleRate * n.Ms / 1000);
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write("RIFF"u8);
        writer.Write(36 + samples * 2);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(SampleRate);
        writer.Write(SampleRate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(samples * 2);
        foreach (var (hz, ms) in notes)
        {
            for (var i = 0; i < SampleRate * ms / 1000; i++)
                writer.Write((short)(Math.Sin(2 * Math.PI * hz * i / SampleRate) * 8000));
        }

        writer.Flush();
        return stream.ToArray();
    }

    [DllImport("winmm.dll")]
    private static extern bool PlaySound(byte[] sound, IntPtr module, uint flags);
}
