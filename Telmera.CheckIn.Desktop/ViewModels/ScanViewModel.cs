/*
 * Drives the check-in desk's main screen, from reader events to a coloured result panel. Reader
 * callbacks arrive off the UI thread and are posted to the dispatcher. A presented card switches
 * the panel to Scanning and awaits the session's coordinator. Unless a newer scan or deactivation
 * intervened, the ScanResult outcome is then mapped to a brush, panel texts, a desk sound and a
 * reader light/beep pattern. A reset timer later returns the panel to idle, which clears the
 * customer fields and disposes the avatar. Activate and Deactivate attach and detach the reader
 * and update handlers behind an active flag, and Activate also starts a five-minute heartbeat and
 * a one-off device registration.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telmera.CheckIn.Core.CheckIn;
using Telmera.CheckIn.Core.Telmera;
using Telmera.CheckIn.Core.Reader;
using Telmera.CheckIn.Desktop.Services;

namespace Telmera.CheckIn.Desktop.ViewModels;

/// <summary>
/// The desk's home screen: a big status panel (idle / scanning / checked in / already in / unknown
/// card / error) plus the live uFR reader. A card goes through the shared <see cref="CheckInCoordinator"/>,
/// which reports back here on the UI thread; after a few seconds the panel winds back to idle.
/// </summary>
public sealed partial class ScanViewModel : ObservableObject
{
    // Panel colours, keyed to what a check-in outcome means.
    private static readonly IBrush IdleBrush = Brush("#0F172A");
    /// <summary>
    /// Each brush is parsed once when the type initialises; ShowResult picks one per outcome, and
    /// rejected and not-recognised cards get distinct colours from each other and from errors.
    /// </summary>
    private static readonly IBrush ScanningBrush = Brush("#B45309");
    private static readonly IBrush CheckedInBrush = Brush("#15803D");
    private static readonly IBrush AlreadyInBrush = Brush("#0F766E");
    private static readonly IBrush NotRecognisedBrush = Brush("#B91C1C");
    private static readonly IBrush RejectedBrush = Brush("#9F1239");
    private static readonly IBrush ErrorBrush = Brush("#7F1D1D");

    private readonly DeskSession _session;
    private readonly MainViewModel _main;
    /// <summary>
    /// Used as a one-shot timer: the tick calls ShowIdle, which stops it, and ShowResult recomputes
    /// its interval before every start.
    /// </summary>
    private readonly DispatcherTimer _resetTimer;
    private readonly DispatcherTimer _heartbeatTimer;
    /// <summary>
    /// Set by Activate and cleared by Deactivate; HandleCardAsync checks it after its await, so a
    /// lookup that finishes after the screen was left does not repaint the panel.
    /// </summary>
    private bool _active;

    /// <summary>
    /// Sequences scans. When a second card lands while the lookup for the first is still in
    /// flight, the older lookup may finish last — without this, its reply would overwrite the
    /// result of the newest card.
    /// </summary>
    private int _scanSequence;

    public ScanViewModel(DeskSession session, MainViewModel main)
    {
        _session = session;
        _main = main;
        // Assigns the backing field directly, so OnSoundsEnabledChanged does not run and the
        // settings are not saved again during construction.
        _soundsEnabled = session.Settings.SoundsEnabled;

        // The floor of three seconds means a setting of 0 or 1 still shows a result for 3 s;
        // ShowResult overwrites this interval on every result anyway.
        _resetTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Max(3, session.Settings.ResultDisplaySeconds)) };
        _resetTimer.Tick += (_, _) => ShowIdle();

        _heartbeatTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        // The task is discarded; SendHeartbeatAsync catches its own exceptions, so a failure never
        // surfaces from the tick.
        _heartbeatTimer.Tick += (_, _) => _ = SendHeartbeatAsync();
    }

    // ------------------------------------------------------------------ state

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle), nameof(IsScanning), nameof(IsResult))]
    private DeskState _state = DeskState.Idle;

    /// <summary>
    /// These read settings live and have no backing fields, so Activate raises their change
    /// notifications by hand; a null business name shows as blank.
    /// </summary>
    public string LocationName => _session.Settings.BusinessName ?? string.Empty;
    public string DeviceName => _session.Settings.DeviceName;
    public string EnvironmentName => _session.Settings.Environment.Name;

    // ------------------------------------------------------------------ panel

    [ObservableProperty] private IBrush _panelBrush = IdleBrush;
    [ObservableProperty] private string _title = "Present a card";
    [ObservableProperty] private string _subtitle = string.Empty;
    [ObservableProperty] private string _badge = string.Empty;

    /// <summary>
    /// Whether the panel is back to its idling appearance (dark panel, "Present a card") — the
    /// desk is ready for the next customer.
    /// </summary>
    public bool IsIdle => State == DeskState.Idle;
    public bool IsScanning => State == DeskState.Scanning;
    public bool IsResult => State == DeskState.Result;

    // ------------------------------------------------------------------ customer

    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasCustomer))] private string _customerName = string.Empty;
    [ObservableProperty] private string _customerCompany = string.Empty;
    [ObservableProperty] private string _customerPlan = string.Empty;
    [ObservableProperty] private string _customerEmail = string.Empty;
    [ObservableProperty] private string _customerPhone = string.Empty;
    [ObservableProperty] private string _checkedInAtText = string.Empty;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasAlert))] private string _alertNote = string.Empty;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasAvatar))] private Bitmap? _avatar;
    [ObservableProperty] private string _initials = string.Empty;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasAdminUrl))] private string _adminUrl = string.Empty;

    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasCard))] private string _cardUidText = string.Empty;
    [ObservableProperty] private string _cardTypeText = string.Empty;

    /// <summary>
    /// Derived flags; each is re-announced through NotifyPropertyChangedFor on its source field, so
    /// setting CustomerName also raises HasCustomer.
    /// </summary>
    public bool HasCustomer => !string.IsNullOrEmpty(CustomerName);
    public bool HasAvatar => Avatar is not null;
    public bool HasAlert => !string.IsNullOrEmpty(AlertNote);
    public bool HasAdminUrl => !string.IsNullOrEmpty(AdminUrl);
    public bool HasCard => !string.IsNullOrEmpty(CardUidText);

    // ------------------------------------------------------------------ reader / sound

    [ObservableProperty] private bool _isReaderConnected;
    [ObservableProperty] private string _readerStatusText = "Looking for a reader…";

    /// <summary>
    /// Only an idle panel is repainted; a result panel keeps its subtitle until ShowIdle runs and
    /// picks up the reader state at that point.
    /// </summary>
    partial void OnIsReaderConnectedChanged(bool value)
    {
        // The idle subtitle follows the reader.
        if (IsIdle)
            ShowIdle();
    }

    [ObservableProperty]
    private bool _soundsEnabled;

    partial void OnSoundsEnabledChanged(bool value)
    {
        // Persist straight away so the choice survives a restart.
        _session.Settings.SoundsEnabled = value;
        _session.SaveSettings();
    }

    [ObservableProperty] private string _copyFeedback = string.Empty;

    // ------------------------------------------------------------------ updates

    [ObservableProperty] private bool _hasUpdate;
    [ObservableProperty] private string _updateText = string.Empty;

    // ------------------------------------------------------------------ lifecycle

    public void Activate()
    {
        // Without this guard a second Activate would attach every handler twice, and each reader
        // event would then play its sound twice.
        if (_active)
        {
            return;
        }

        _active = true;
        ShowIdle();
        OnPropertyChanged(nameof(LocationName));
        OnPropertyChanged(nameof(DeviceName));
        OnPropertyChanged(nameof(EnvironmentName));

        var reader = _session.Reader;
        reader.Connected += OnReaderConnected;
        reader.Disconnected += OnReaderDisconnected;
        reader.LibraryError += OnReaderLibraryError;
        reader.CardPresented += OnCardPresented;

        // If the reader connected before this screen subscribed, the Connected event has already
        // fired; replaying it brings the status text and connect sound in line.
        if (reader.IsConnected && reader.Info is not null)
        {
            OnReaderConnected(reader.Info);
        }

        reader.Start();
        _heartbeatTimer.Start();
        // The first heartbeat and the device registration go out at once rather than after five
        // minutes; both run fire-and-forget.
        _ = SendHeartbeatAsync();
        _ = SendDeviceKeyAsync();

        _session.Updates.StateChanged += OnUpdateStateChanged;
        _session.Updates.Start();
        // Read once now, because an update may already be ready before the StateChanged
        // subscription existed.
        RefreshUpdateState();
    }

    public void Deactivate()
    {
        if (!_active)
        {
            return;
        }

        _active = false;
        var reader = _session.Reader;
        reader.Connected -= OnReaderConnected;
        reader.Disconnected -= OnReaderDisconnected;
        reader.LibraryError -= OnReaderLibraryError;
        reader.CardPresented -= OnCardPresented;

        // Stopping the reset timer leaves the panel as it is; the next Activate calls ShowIdle to
        // reset it.
        _resetTimer.Stop();
        _heartbeatTimer.Stop();

        // The reader keeps watching for cards; only the UI events stop.
        _session.Updates.StateChanged -= OnUpdateStateChanged;
    }

    // ------------------------------------------------------------------ commands

    [RelayCommand]
    private Task OpenCustomerAsync()
    {
        // With no admin URL a completed task is returned, so the command finishes without doing
        // anything.
        return HasAdminUrl ? _session.Desktop.OpenUrlAsync(AdminUrl) : Task.CompletedTask;
    }

    [RelayCommand]
    private async Task CopyCardUidAsync()
    {
        if (!HasCard)
        {
            return;
        }

        // Spaces are stripped, so a display form such as "04 A1 B2" is copied as "04A1B2".
        var ok = await _session.Desktop.CopyToClipboardAsync(CardUidText.Replace(" ", string.Empty));
        CopyFeedback = ok ? "Copied" : string.Empty;
        // The Task.Delay continuation runs off the UI thread, so clearing is posted back to the
        // dispatcher; a second copy within two seconds is cleared by the first copy's delay.
        _ = Task.Delay(2000).ContinueWith(_ => Dispatcher.UIThread.Post(() => CopyFeedback = string.Empty));
    }

    [RelayCommand]
    private void OpenSettings() => _main.ShowSetup(true);

    [RelayCommand]
    private void Dismiss() => ShowIdle();

    // ------------------------------------------------------------------ reader events

    private void OnReaderConnected(ReaderInfo info)
    {
        // Events arrive on the reader's background loop; marshal them to the UI thread.
        Dispatcher.UIThread.Post(() =>
        {
            IsReaderConnected = true;
            ReaderStatusText = $"Reader connected · {info.Summary}";
            _session.Sounds.Play(DeskSound.ReaderConnected);
        });
    }

    private void OnReaderDisconnected(string reason)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // The lost sound plays only on a real connected-to-disconnected transition; repeated
            // disconnect reports stay silent.
            var wasConnected = IsReaderConnected;
            IsReaderConnected = false;
            ReaderStatusText = reason;
            if (wasConnected)
            {
                _session.Sounds.Play(DeskSound.ReaderLost);
            }
        });
    }

    private void OnReaderLibraryError(string message)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Unlike a disconnect, a library error has no transition check, so the error sound
            // plays on every report.
            IsReaderConnected = false;
            ReaderStatusText = message;
            _session.Sounds.Play(DeskSound.Error);
        });
    }

    private void OnCardPresented(CardUid card)
    {
        // Posting keeps every State check and _scanSequence increment on the UI thread, so neither
        // needs locking.
        Dispatcher.UIThread.Post(() => _ = HandleCardAsync(card));
    }

    private async Task HandleCardAsync(CardUid card)
    {
        // A card presented while the previous lookup is still running is ignored.
        if (State == DeskState.Scanning)
        {
            return;
        }

        // Captured before the await and compared afterwards. For example, scan 1 starts, Dismiss
        // returns to idle, and a second card takes sequence 2; when scan 1's lookup returns, 1 !=
        // 2 and its result is dropped.
        var sequence = ++_scanSequence;

        // A tick still pending from the previous result would otherwise flip the scanning panel
        // back to idle in the middle of the lookup.
        _resetTimer.Stop();
        ShowScanning(card);
        _session.Sounds.Play(DeskSound.Scan);
        SignalReader(ReaderLight.Flash, ReaderBeep.Short);

        ScanResult result;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which ShowResult needs because it
            // sets bound properties.
            result = await _session.Coordinator.ProcessAsync(card).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Any exception becomes an Error result carrying its message, and that outcome falls
            // through to the default branch of ShowResult.
            result = new ScanResult(ScanOutcome.Error, card, ex.Message);
        }

        // A newer card may have been handled (or the screen left) while this lookup ran.
        if (sequence != _scanSequence || !_active)
        {
            return;
        }

        ShowResult(result);
    }

    // ------------------------------------------------------------------ panel states

    private void ShowScanning(CardUid card)
    {
        // Clearing first stops the previous customer's name and avatar from showing while the new
        // lookup runs.
        ClearCustomer();
        State = DeskState.Scanning;
        PanelBrush = ScanningBrush;
        Title = "Checking card…";
        Subtitle = "Asking Telmera who this card belongs to";
        Badge = "SCANNING";
        CardUidText = card.DisplayHex;
        // The type name is shown only when CardType is set; otherwise that line stays blank.
        CardTypeText = card.CardType is not null ? card.CardTypeName : string.Empty;
    }

    private void ShowResult(ScanResult result)
    {
        State = DeskState.Result;
        // The card texts are rewritten from the result rather than kept from ShowScanning.
        CardUidText = result.Card.DisplayHex;
        CardTypeText = result.Card.CardType is not null ? result.Card.CardTypeName : string.Empty;
        AdminUrl = result.AdminUrl ?? string.Empty;

        // With no customer, the fields stay as ShowScanning cleared them, so the titles below fall
        // back to their generic wording.
        if (result.Customer is { } c)
        {
            CustomerName = c.FullName ?? string.Empty;
            CustomerCompany = c.CompanyName ?? string.Empty;
            CustomerPlan = c.PlanSummary;
            CustomerEmail = c.Email ?? string.Empty;
            CustomerPhone = c.MobilePhone ?? string.Empty;
            // The note is shown only when the customer's ShowAlert flag is set; a null note
            // becomes empty, leaving HasAlert false.
            AlertNote = c.ShowAlert ? (c.AlertNote ?? string.Empty) : string.Empty;
            Initials = InitialsOf(CustomerName);
            // Missing or undecodable avatar bytes give null, in which case HasAvatar is false
            // while Initials is still filled in.
            Avatar = ToBitmap(result.Avatar);
        }

        // Null when the result carries no check-in time; otherwise it is converted to the
        // machine's local time for HH:mm display.
        var checkedInLocal = result.CheckedInAtUtc?.ToLocalTime();

        switch (result.Outcome)
        {
            case ScanOutcome.CheckedIn:
                PanelBrush = CheckedInBrush;
                Badge = "CHECKED IN";
                // Example: a customer named "Jane Doe" gives "Welcome, Jane"; with no customer the
                // title is just "Checked in".
                Title = CustomerName.Length > 0 ? $"Welcome, {FirstName(CustomerName)}" : "Checked in";
                Subtitle = result.Message;
                CheckedInAtText = checkedInLocal is { } ci ? $"Checked in at {ci:HH:mm}" : string.Empty;
                _session.Sounds.Play(DeskSound.Success);
                SignalReader(ReaderLight.LongGreen, ReaderBeep.TripleShort);
                break;

            case ScanOutcome.AlreadyCheckedIn:
                PanelBrush = AlreadyInBrush;
                Badge = "ALREADY IN";
                Title = CustomerName.Length > 0 ? $"{FirstName(CustomerName)} is already checked in" : "Already checked in";
                // Falls back to the server's message when the result carries no check-in time.
                Subtitle = checkedInLocal is { } ai ? $"Checked in at {ai:HH:mm}; nothing changed." : result.Message;
                CheckedInAtText = checkedInLocal is { } aiAt ? $"Checked in at {aiAt:HH:mm}" : string.Empty;
                _session.Sounds.Play(DeskSound.AlreadyIn);
                SignalReader(ReaderLight.LongGreen, ReaderBeep.Short);
                break;

            case ScanOutcome.CardNotRecognised:
                PanelBrush = NotRecognisedBrush;
                Badge = "UNKNOWN CARD";
                Title = "Card not recognised";
                // Customer fields stay empty here, but the card number remains on screen through
                // CardUidText and can be copied.
                Subtitle = "No customer of this location has this card. Add the number below to their record in Telmera.";
                _session.Sounds.Play(DeskSound.Failure);
                SignalReader(ReaderLight.LongRed, ReaderBeep.DoubleShort);
                break;

            case ScanOutcome.Rejected:
                PanelBrush = RejectedBrush;
                Badge = "NOT CHECKED IN";
                Title = "Check-in refused";
                Subtitle = result.Message;
                _session.Sounds.Play(DeskSound.Failure);
                SignalReader(ReaderLight.LongRed, ReaderBeep.DoubleShort);
                break;

            case ScanOutcome.ConfigurationError:
                PanelBrush = ErrorBrush;
                Badge = "SETUP";
                Title = "The desk is not configured correctly";
                Subtitle = result.Message;
                _session.Sounds.Play(DeskSound.Error);
                SignalReader(ReaderLight.Alternation, ReaderBeep.Long);
                break;

            // Covers Error, including exceptions caught in HandleCardAsync, and any outcome not
            // listed above.
            default:
                PanelBrush = ErrorBrush;
                Badge = "ERROR";
                Title = "Could not check in";
                Subtitle = result.Message;
                _session.Sounds.Play(DeskSound.Error);
                SignalReader(ReaderLight.Alternation, ReaderBeep.Long);
                break;
        }

        // Rejections and not-recognised stay up a little longer than a success.
        _resetTimer.Interval = TimeSpan.FromSeconds(Math.Max(3, _session.Settings.ResultDisplaySeconds) + (result.IsSuccess ? 0 : 4));
        _resetTimer.Start();
    }

    private void ShowIdle()
    {
        // Stopping first lets the timer's own tick, Dismiss and OnIsReaderConnectedChanged all
        // call this; the timer does not fire again until ShowResult restarts it.
        _resetTimer.Stop();
        ClearCustomer();
        State = DeskState.Idle;
        PanelBrush = IdleBrush;
        Title = "Present a card";
        Subtitle = IsReaderConnected ? "Hold the customer's card on the reader" : "Connect the uFR reader to start";
        Badge = string.Empty;
        // Card and URL fields are cleared here rather than in ClearCustomer, because ShowScanning
        // sets the card text right after clearing the customer.
        CardUidText = string.Empty;
        CardTypeText = string.Empty;
        AdminUrl = string.Empty;
    }

    private void ClearCustomer()
    {
        CustomerName = string.Empty;
        CustomerCompany = string.Empty;
        CustomerPlan = string.Empty;
        CustomerEmail = string.Empty;
        CustomerPhone = string.Empty;
        CheckedInAtText = string.Empty;
        AlertNote = string.Empty;
        Initials = string.Empty;
        // Avatar is set to null before the old bitmap is disposed, so bound views are notified of
        // the change first.
        var old = Avatar;
        Avatar = null;
        old?.Dispose();
    }

    // ------------------------------------------------------------------ plumbing

    private async Task SendHeartbeatAsync()
    {
        try
        {
            // Sends only the device id; the call is repeated by the five-minute timer while the
            // screen is active.
            await _session.Api.HeartbeatAsync(_session.Settings.DeviceId).ConfigureAwait(true);
        }
        catch
        {
            // Best effort: a lost heartbeat is not worth alarming the front desk over.
        }
    }

    private async Task SendDeviceKeyAsync()
    {
        try
        {
            var s = _session.Settings;
            // Registers the stored key together with the device's id, its name and the client's
            // fixed device type; a failure is ignored and not retried here.
            await _session.Api.RegisterDeviceAsync(new DeviceRegistration(
                s.DeviceId, s.DeviceName, TelmeraApiClient.DeviceType, s.DeviceKey)).ConfigureAwait(true);
        }
        catch
        {
            // Best effort.
        }
    }

    private void SignalReader(ReaderLight light, ReaderBeep beep)
    {
        // The beep setting mutes only the beep; the light pattern is sent either way.
        _session.Reader.Signal(light, _session.Settings.ReaderBeepEnabled ? beep : ReaderBeep.None);
    }

    [RelayCommand]
    private void RestartToUpdate()
    {
        // A false return means the restart did not happen, so the update state is read again to
        // show or hide the banner.
        if (!_session.Updates.RestartToApply())
        {
            RefreshUpdateState();
        }
    }

    private void OnUpdateStateChanged()
    {
        Dispatcher.UIThread.Post(RefreshUpdateState);
    }

    private void RefreshUpdateState()
    {
        // A null or empty ready version means no update; otherwise the version string is inserted
        // into the banner text.
        var version = _session.Updates.ReadyVersion;
        HasUpdate = !string.IsNullOrEmpty(version);
        UpdateText = HasUpdate ? $"Update {version} ready · restart" : string.Empty;
    }

    private static Bitmap? ToBitmap(byte[]? bytes)
    {
        // A null or empty blob returns null without any attempt to decode it.
        if (bytes is null || bytes.Length == 0)
        {
            return null;
        }

        try
        {
            using var ms = new MemoryStream(bytes);
            // The bitmap is built while the stream is open; the using declaration disposes the
            // stream once this method returns.
            return new Bitmap(ms);
        }
        catch
        {
            // If the blob is not a format Avalonia can read, show the initials instead.
            return null;
        }
    }

    private static string FirstName(string fullName)
    {
        // Splits on spaces and drops empty entries, so " Jane  Doe" gives "Jane"; a name made only
        // of spaces is returned unchanged.
        var first = fullName.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        return string.IsNullOrEmpty(first) ? fullName : first;
    }

    private static string InitialsOf(string fullName)
    {
        // Example: "jane ann doe" gives "JD" (first and last parts), "jane" gives "J", and an
        // empty name gives "?".
        var parts = fullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return "?";
        }

        return parts.Length == 1
            ? parts[0][..1].ToUpperInvariant()
            : (parts[0][..1] + parts[^1][..1]).ToUpperInvariant();
    }

    /// <summary>
    /// Color.Parse throws on a malformed string, and because these calls run in static
    /// initialisers, a bad literal would fail type initialisation.
    /// </summary>
    private static IBrush Brush(string hex) => new SolidColorBrush(Color.Parse(hex));
}
