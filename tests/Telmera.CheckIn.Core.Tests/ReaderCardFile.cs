using System.Runtime.InteropServices;

namespace Telmera.CheckIn.Tests;

/// <summary>The reader stand-in's card file, named to the native library through the process environment.</summary>
public sealed class ReaderCardFile : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("telmera-reader-").FullName;

    public ReaderCardFile()
    {
        Path = System.IO.Path.Combine(_folder, "card.txt");
        // Set through the C library so that native code reading the environment sees it. With
        // overwrite set to 1, each new instance replaces the previous path.
        setenv("UFR_STUB_CARD", Path, 1);
        // Starts with an empty file: a reader present but no card on it.
        Write(string.Empty);
    }

    public string Path { get; }

    public string Signals => File.Exists(Path + ".signals") ? File.ReadAllText(Path + ".signals") : string.Empty;

    public void Write(string content) => File.WriteAllText(Path, content);

    public void Remove() => File.Delete(Path);

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);
}
