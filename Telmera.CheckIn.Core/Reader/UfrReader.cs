/*
 * Drives a card reader through the native uFCoder library on one background thread. Start creates
 * the thread and Stop cancels and joins it. Run loops: it calls Open while no reader is connected
 * and Poll while one is, then waits the interval that call returns (200 ms between polls, 1 s
 * after a failed or lost open, 10 s when the library cannot be loaded). Every native call, and the
 * card and connection state they change, goes through the _native lock. Most events are raised
 * after that lock is released.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace Telmera.CheckIn.Core.Reader;

/// <summary>
/// A uFR reader through D-Logic's uFCoder library. A background thread opens the reader, reads its
/// identity, then polls for cards; a lost reader is opened again.
/// </summary>
public sealed class UfrReader : IUfrReader
{
    /// <summary>
    /// Every DllImport uses this name. ResolveLibrary handles only this name and maps it to the
    /// per-platform file from LibraryFileName.
    /// </summary>
    private const string Library = "uFCoder";
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(200);
    private static readonly TimeSpan ReconnectInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan LibraryRetryInterval = TimeSpan.FromSeconds(10);
    /// <summary>
    /// The path reported in ReaderInfo. It stays the bare file name until ResolveLibrary loads a
    /// candidate, and being static it holds one value for the whole process.
    /// </summary>
    private static string _libraryPath = LibraryFileName;

    private readonly Func<string?> _port;
    /// <summary>
    /// Guards the native calls and the thread and token fields. Start, Stop, Signal and the polling
    /// thread all take it.
    /// </summary>
    private readonly object _native = new();
    private CancellationTokenSource? _stop;
    private Thread? _thread;
    /// <summary>
    /// The card last reported. It lets a card held on the reader be reported once and its removal
    /// be noticed. Close and a NoCard poll clear it.
    /// </summary>
    private CardUid? _card;

    /// <summary>
    /// SetDllImportResolver throws if the assembly already has a resolver, so it is registered
    /// once, in the static constructor.
    /// </summary>
    static UfrReader() => NativeLibrary.SetDllImportResolver(typeof(UfrReader).Assembly, ResolveLibrary);

    /// <param name="port">The serial-port override, read at each open attempt; blank opens the first reader found.</param>
    public UfrReader(Func<string?> port) => _port = port;

    public event Action<ReaderInfo>? Connected;
    public event Action<string>? Disconnected;
    public event Action<CardUid>? CardPresented;
    public event Action? CardRemoved;
    public event Action<string>? LibraryError;

    public bool IsConnected { get; private set; }

    /// <summary>Null until a reader has connected.</summary>
    public ReaderInfo Info { get; private set; } = null!;

    private static string LibraryFileName =>
        OperatingSystem.IsWindows() ? "uFCoder.dll" : OperatingSystem.IsMacOS() ? "libuFCoder.dylib" : "libuFCoder.so";

    public void Start()
    {
        lock (_native)
        {
            // While the thread is alive, a second Start does nothing. After Stop the field is
            // null, so Start makes a new thread with a fresh token.
            if (_thread is { IsAlive: true })
                return;

            _stop = new CancellationTokenSource();
            var token = _stop.Token;
            // A background thread does not keep the process alive. The lambda captures this run's
            // token, so a later Start cannot revive an old thread.
            _thread = new Thread(() => Run(token)) { IsBackground = true, Name = "uFR reader" };
            _thread.Start();
        }
    }

    public void Stop()
    {
        Thread? thread;
        lock (_native)
        {
            _stop?.Cancel();
            thread = _thread;
            _thread = null;
        }

        // The join happens outside the lock because the thread's final Close takes the same lock.
        // Joining while holding it would deadlock.
        thread?.Join();
    }

    public void Dispose() => Stop();

    public void Signal(ReaderLight light, ReaderBeep beep)
    {
        lock (_native)
        {
            // The check sits under the lock so a Close on the polling thread cannot slip between
            // it and the native call. When no reader is open, the signal is dropped.
            if (IsConnected)
                ReaderUISignal((byte)light, (byte)beep);
        }
    }

    private void Run(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TimeSpan wait;
            try
            {
                wait = IsConnected ? Poll() : Open();
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                IsConnected = false;
                LibraryError?.Invoke($"The uFR reader library ({LibraryFileName}) could not be loaded ({ex.GetType().Name}).");
                wait = LibraryRetryInterval;
            }

            // WaitOne returns as soon as the token is cancelled, so Stop does not wait out the
            // interval.
            token.WaitHandle.WaitOne(wait);
        }

        lock (_native)
            Close();
    }

    private TimeSpan Open()
    {
        ReaderInfo info;
        lock (_native)
        {
            var port = _port();
            // A blank or whitespace port opens with ReaderOpen. Otherwise the trimmed name goes to
            // ReaderOpenEx.
            var status = string.IsNullOrWhiteSpace(port) ? ReaderOpen() : ReaderOpenEx(0, port.Trim(), 0, IntPtr.Zero);
            if (status != UfrStatus.Ok)
            {
                // This is raised on every failed attempt, so once a second while no reader
                // answers.
                Disconnected?.Invoke(string.IsNullOrWhiteSpace(port)
                    ? $"No uFR reader found ({status})"
                    : $"No uFR reader on {port.Trim()} ({status})");
                return ReconnectInterval;
            }

            // Only the out values of these calls are used; the statuses they return are discarded.
            GetReaderType(out var type);
            GetReaderSerialNumber(out var serial);
            GetReaderFirmwareVersion(out var fwMajor, out var fwMinor);
            GetReaderHardwareVersion(out var hwMajor, out var hwMinor);
            // Versions read as major.minor, so firmware 5 and 2 gives "5.2". A null string from
            // the library becomes empty.
            info = new ReaderInfo(type, serial, Marshal.PtrToStringAnsi(GetReaderDescription()) ?? string.Empty,
                $"{fwMajor}.{fwMinor}", $"{hwMajor}.{hwMinor}", Marshal.PtrToStringAnsi(GetDllVersionStr()) ?? string.Empty, _libraryPath);
            Info = info;
            // IsConnected is set last, so Poll and Signal see a connected reader only once Info is
            // filled.
            IsConnected = true;
        }

        Connected?.Invoke(info);
        return PollInterval;
    }

    private TimeSpan Poll()
    {
        UfrStatus status;
        CardUid? presented = null;
        var removed = false;
        lock (_native)
        {
            var uid = new byte[10];
            // An Ok status whose size is 0 or above 10 counts as neither a card nor NoCard, so it
            // reaches the Close branch.
            status = GetCardIdEx(out var sak, uid, out var size);
            if (status == UfrStatus.Ok && size > 0 && size <= uid.Length)
            {
                // The card keeps only the first size bytes. Its card type is null when
                // GetDlogicCardType fails.
                var card = new CardUid(uid[..size], sak, GetDlogicCardType(out var type) == UfrStatus.Ok ? type : null);
                // A card left on the reader is presented once, not on every poll.
                if (!card.Equals(_card))
                    presented = _card = card;
            }
            else if (status == UfrStatus.NoCard)
            {
                // Removal is reported only if a card was being held.
                removed = _card is not null;
                _card = null;
            }
            else
            {
                // Any other status closes the reader. IsConnected becomes false, so the check
                // below reports the loss and Run goes back to Open.
                Close();
            }
        }

        // At most one event is raised per poll, in this order of precedence.
        if (presented is not null)
            CardPresented?.Invoke(presented);
        else if (removed)
            CardRemoved?.Invoke();
        else if (!IsConnected)
        {
            Disconnected?.Invoke($"The uFR reader was lost ({status})");
            return ReconnectInterval;
        }

        return PollInterval;
    }

    private void Close()
    {
        // ReaderClose is called only for an open reader, so Run's exit after a lost reader does
        // not close it again.
        if (IsConnected)
            ReaderClose();
        IsConnected = false;
        _card = null;
    }

    private static IntPtr ResolveLibrary(string name, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // Returning IntPtr.Zero leaves a name to the runtime's default probing.
        if (name != Library)
            return IntPtr.Zero;

        // The copy beside the program first, then the system's search (PATH, LD_LIBRARY_PATH).
        foreach (var candidate in new[] { Path.Combine(AppContext.BaseDirectory, LibraryFileName), LibraryFileName })
        {
            // The first candidate that loads wins and its path is recorded. If none loads, default
            // probing runs, and a DllNotFoundException from it reaches Run.
            if (NativeLibrary.TryLoad(candidate, out var handle))
            {
                _libraryPath = candidate;
                return handle;
            }
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// P/Invoke binds on first call, so a missing library shows up in Run rather than at
    /// construction.
    /// </summary>
    [DllImport(Library)] private static extern UfrStatus ReaderOpen();
    [DllImport(Library)] private static extern UfrStatus ReaderOpenEx(uint readerType, string portName, uint portInterface, IntPtr arg);
    [DllImport(Library)] private static extern UfrStatus ReaderClose();
    [DllImport(Library)] private static extern UfrStatus GetReaderType(out uint readerType);
    [DllImport(Library)] private static extern UfrStatus GetReaderSerialNumber(out uint serialNumber);
    [DllImport(Library)] private static extern IntPtr GetReaderDescription();
    [DllImport(Library)] private static extern UfrStatus GetReaderFirmwareVersion(out byte major, out byte minor);
    [DllImport(Library)] private static extern UfrStatus GetReaderHardwareVersion(out byte major, out byte minor);
    [DllImport(Library)] private static extern IntPtr GetDllVersionStr();
    [DllImport(Library)] private static extern UfrStatus GetCardIdEx(out byte sak, byte[] uid, out byte uidSize);
    [DllImport(Library)] private static extern UfrStatus GetDlogicCardType(out byte cardType);
    [DllImport(Library)] private static extern UfrStatus ReaderUISignal(byte lightSignalMode, byte beepSignalMode);
}
