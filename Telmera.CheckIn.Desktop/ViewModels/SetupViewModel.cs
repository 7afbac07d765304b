/*
 * Runs a three-step desk setup held in Step: Configure, Associate, then ChooseLocation.
 * ContinueAsync checks the typed addresses and device name, writes them into the session settings
 * and saves them. It then calls StartAssociationAsync, which registers the device and polls
 * authentication until it succeeds. LoadLocationsAsync then either finishes with the only location
 * or shows a picker. _polling holds the token source of the running poll, and StopPolling runs
 * before every new poll, Back, Cancel, Deactivate and Finish. Finish saves the chosen location,
 * marks setup complete and hands control to MainViewModel.ShowScan.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telmera.CheckIn.Core.Telmera;
using Telmera.CheckIn.Core.Settings;
using Telmera.CheckIn.Desktop.Services;

namespace Telmera.CheckIn.Desktop.ViewModels;

/// <summary>
/// Configures the desk: connect the kiosk device to Telmera, then pick the
/// location it serves. The first stage registers the device, shows the Device ID,
/// and polls until an admin associates the registered device in Telmera.
/// </summary>
public sealed partial class SetupViewModel : ObservableObject
{
    /// <summary>
    /// Wait between authentication attempts; the wait uses the poll token, so cancelling ends it at
    /// once.
    /// </summary>
    private static readonly TimeSpan AuthPollInterval = TimeSpan.FromSeconds(4);

    private readonly DeskSession _session;
    private readonly MainViewModel _main;
    /// <summary>
    /// Token source of the running association poll, or null when none runs; each
    /// StartAssociationAsync replaces it, and only StopPolling cancels and disposes it.
    /// </summary>
    private CancellationTokenSource? _polling;

    /// <summary>
    /// A change of step also raises the three Is*Step flags the view binds to.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsConfigureStep), nameof(IsAssociateStep), nameof(IsChooseLocationStep))]
    private SetupStep _step;
    [ObservableProperty] private string _apiBaseUrl = string.Empty;
    [ObservableProperty] private string _publicDomain = string.Empty;
    [ObservableProperty] private string _adminBaseUrl = string.Empty;
    /// <summary>
    /// A change also raises IsCustomEnvironment and runs OnSelectedEnvironmentChanged, which
    /// prefills the addresses for a preset.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomEnvironment))]
    private EnvironmentOption? _selectedEnvironment;
    [ObservableProperty] private string _deviceName = string.Empty;
    [ObservableProperty] private string _deviceId = string.Empty;
    [ObservableProperty] private string _readerPort = string.Empty;
    [ObservableProperty] private bool _readerBeepEnabled;
    [ObservableProperty] private bool _readerOptionsExpanded;

    [ObservableProperty] private string _statusTitle = string.Empty;
    [ObservableProperty] private string _statusDetail = string.Empty;
    [ObservableProperty] private string _errorText = string.Empty;
    /// <summary>
    /// HasError only mirrors this flag, so the attribute makes a change here notify HasError too.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private bool _hasErrorFlag;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isWaitingForAssociation;
    [ObservableProperty] private string _copyFeedback = string.Empty;

    public SetupViewModel(DeskSession session, MainViewModel main, bool canCancel)
    {
        _session = session;
        _main = main;
        // Without Cancel, the Cancel command does nothing and the autostart variable is honoured.
        CanCancel = canCancel;

        var settings = session.Settings;

        // The offered presets, followed by a Custom entry for addresses typed by hand.
        EnvironmentOptions = EnvironmentPolicy.OfferedPresets(AppRuntime.AllEnvironments)
            .Select(p => new EnvironmentOption(p.Key, p.Name, p))
            .Append(new EnvironmentOption(TelmeraEnvironment.CustomKey, "Custom", null))
            .ToList();

        var current = settings.Environment;
        // Falls back to the last option, the Custom entry appended above, when the saved key
        // matches no offered preset.
        SelectedEnvironment = EnvironmentOptions
                                  .FirstOrDefault(o => o.Key == current.Key)
                              ?? EnvironmentOptions[^1];

        // These run after SelectedEnvironment, so the saved addresses replace the preset values
        // that the change hook has just filled in.
        ApiBaseUrl = settings.ApiBaseUrl;
        PublicDomain = settings.PublicDomain;
        AdminBaseUrl = settings.AdminBaseUrl;
        DeviceName = settings.DeviceName;
        DeviceId = settings.DeviceId;
        ReaderPort = settings.ReaderPort ?? string.Empty;
        ReaderBeepEnabled = settings.ReaderBeepEnabled;

        // Runs last, so an environment key given at launch overrides the saved choice, and its
        // preset prefill replaces the saved addresses.
        ApplyProvisioningVariables(canCancel);
    }

    /// <summary>
    /// Optional startup variables: a preselected environment, expanded reader options and an
    /// automatic start of the setup. They change nothing when the desk is launched without them.
    /// </summary>
    private void ApplyProvisioningVariables(bool canCancel)
    {
        // The key is trimmed and matched ignoring case; an unknown key leaves the current
        // selection as it is.
        var environmentKey = Environment.GetEnvironmentVariable("TELMERA_CHECKIN_ENVIRONMENT");
        if (!string.IsNullOrWhiteSpace(environmentKey)
            && EnvironmentOptions.FirstOrDefault(o => string.Equals(o.Key, environmentKey.Trim(), StringComparison.OrdinalIgnoreCase)) is { } chosen)
        {
            SelectedEnvironment = chosen;
        }

        if (string.Equals(Environment.GetEnvironmentVariable("TELMERA_CHECKIN_SHOW_READER_OPTIONS"), "1", StringComparison.Ordinal))
        {
            ReaderOptionsExpanded = true;
        }

        var auto = Environment.GetEnvironmentVariable("TELMERA_CHECKIN_AUTOSTART");

        // Autostart applies only when the page was opened without Cancel.
        if (canCancel || string.IsNullOrWhiteSpace(auto))
        {
            return;
        }
        if (string.Equals(auto, "1", StringComparison.Ordinal))
        {
            // Posted rather than called, so the continue runs later on the UI thread instead of
            // inside the constructor.
            Dispatcher.UIThread.Post(() => { _ = ContinueAsync(); });
            return;
        }
        // Any other value is read as seconds with the invariant culture; for example "2.5" waits
        // 2.5 s and then posts the same continue. Zero, negative or unparseable values start
        // nothing.
        if (double.TryParse(auto, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var seconds) && seconds > 0)
        {
            // The delay's continuation may run off the UI thread, hence the Post back to it.
            _ = Task.Delay(TimeSpan.FromSeconds(seconds)).ContinueWith(
                _ => Dispatcher.UIThread.Post(() => { _ = ContinueAsync(); }));
        }
    }

    public IReadOnlyList<EnvironmentOption> EnvironmentOptions { get; }

    /// <summary>Whether the page offers Cancel.</summary>
    public bool CanCancel { get; }

    public bool IsConfigureStep => Step == SetupStep.Configure;
    public bool IsAssociateStep => Step == SetupStep.Associate;
    public bool IsChooseLocationStep => Step == SetupStep.ChooseLocation;

    /// <summary>
    /// True for the Custom entry, whose Preset is null, and also when nothing is selected.
    /// </summary>
    public bool IsCustomEnvironment => SelectedEnvironment?.Preset is null;

    public bool HasError => HasErrorFlag;

    public string EnvironmentHint => AppRuntime.AllEnvironments
        ? "Most accounts use Production. Staging and local development are for Telmera engineers."
        : "Your Telmera account lives on Production. Custom is only for accounts Telmera hosts separately.";

    /// <summary>
    /// Read from the saved environment rather than the fields, so ContinueAsync raises its change
    /// after saving.
    /// </summary>
    public string RegisteredDevicesUrl =>
        _session.Settings.Environment.RegisteredDevicesAdminUrl;

    public string AssociateInstructions =>
        "1. Open Telmera (Settings → Registered devices).\n" +
        "2. Choose Actions → Associate registered device.\n" +
        "3. Paste the Device ID below and run the action.\n" +
        "The desk connects by itself a few seconds later.";

    /// <summary>Business locations this desk's device user can serve (step 3).</summary>
    public ObservableCollection<BusinessSummary> Locations { get; } = new();

    [ObservableProperty] private BusinessSummary? _selectedLocation;

    partial void OnSelectedEnvironmentChanged(EnvironmentOption? value)
    {
        // Prefill the fields for a preset; leave them alone for Custom so the operator keeps
        // whatever they had already typed.
        if (value?.Preset is TelmeraEnvironment env)
        {
            ApiBaseUrl = env.ApiBaseUrl;
            PublicDomain = env.PublicDomain;
            AdminBaseUrl = env.AdminBaseUrl;
        }
    }

    [RelayCommand]
    private async Task ContinueAsync()
    {
        ClearError();

        // The checks stop at the first failure and show one message; the API address must be
        // absolute with an http or https scheme.
        if (!Uri.TryCreate(ApiBaseUrl.Trim(), UriKind.Absolute, out var apiUri)
            || (apiUri.Scheme != "https" && apiUri.Scheme != "http"))
        {
            SetError("The API address must be a full URL, for example https://spaces.telmera.com");
            return;
        }
        if (string.IsNullOrWhiteSpace(PublicDomain) || PublicDomain.Contains('/'))
        {
            SetError("The public domain is the part after the location's web address, for example spaces.telmera.com");
            return;
        }
        // Unlike the API address, the admin address only has to be absolute; its scheme is not
        // checked.
        if (!Uri.TryCreate(AdminBaseUrl.Trim(), UriKind.Absolute, out _))
        {
            SetError("The admin address must be a full URL, for example https://flow.telmera.com");
            return;
        }
        if (string.IsNullOrWhiteSpace(DeviceName))
        {
            SetError("Give this desk a name; admins see it in the list of registered devices.");
            return;
        }

        var settings = _session.Settings;
        // The preset is kept only while its API address equals the typed one, ignoring case and
        // outer spaces. The typed admin address and domain go into a with-copy. Picking a preset
        // and then editing its API address therefore saves a Custom environment.
        if (SelectedEnvironment?.Preset is { } matched
            && string.Equals(matched.ApiBaseUrl, ApiBaseUrl.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            settings.ApplyEnvironment(matched with
            {
                AdminBaseUrl = AdminBaseUrl.Trim(),
                PublicDomain = PublicDomain.Trim()
            });
        }
        else
        {
            // On this path trailing slashes are stripped from both URLs; the preset path above
            // keeps them on the admin address.
            settings.ApplyEnvironment(TelmeraEnvironment.Custom(
                ApiBaseUrl.Trim().TrimEnd('/'),
                PublicDomain.Trim(),
                AdminBaseUrl.Trim().TrimEnd('/')));
        }
        settings.DeviceName = DeviceName.Trim();
        // A blank port is stored as null.
        settings.ReaderPort = string.IsNullOrWhiteSpace(ReaderPort) ? null : ReaderPort.Trim();
        settings.ReaderBeepEnabled = ReaderBeepEnabled;
        _session.SaveSettings();

        // RegisteredDevicesUrl reads the environment just saved, so the view needs an explicit
        // change notification.
        OnPropertyChanged(nameof(RegisteredDevicesUrl));
        Step = SetupStep.Associate;
        // Awaiting keeps this command running until the poll succeeds, fails or is cancelled.
        await StartAssociationAsync();
    }

    [RelayCommand]
    private void BackToConfigure()
    {
        // Cancels any running poll first, so it stops updating the status texts after the form is
        // back.
        StopPolling();
        ClearError();
        IsWaitingForAssociation = false;
        Step = SetupStep.Configure;
    }

    [RelayCommand]
    private async Task CopyDeviceIdAsync()
    {
        var ok = await _session.Desktop.CopyToClipboardAsync(DeviceId);
        CopyFeedback = ok ? "Copied" : "Select the ID and copy it";
        // Feedback clears 2.5 s later, posted back to the UI thread because the delay continuation
        // may run elsewhere.
        _ = Task.Delay(2500).ContinueWith(_ => Dispatcher.UIThread.Post(() => CopyFeedback = string.Empty));
    }

    [RelayCommand]
    private Task OpenRegisteredDevicesAsync() => _session.Desktop.OpenUrlAsync(RegisteredDevicesUrl);

    /// <summary>
    /// StartAssociationAsync cancels the previous poll itself, so a retry never leaves two polls
    /// running.
    /// </summary>
    [RelayCommand]
    private Task RetryAsync() => StartAssociationAsync();

    [RelayCommand]
    private void UseLocation()
    {
        if (SelectedLocation is null)
        {
            SetError("Pick the location this desk checks customers into.");
            return;
        }
        Finish(SelectedLocation);
    }

    [RelayCommand]
    private void Cancel()
    {
        // Guards calls made while Cancel is not offered.
        if (!CanCancel)
        {
            return;
        }
        StopPolling();
        _main.ShowScan();
    }

    /// <summary>Stops the association poll when the page leaves the screen.</summary>
    public void Deactivate() => StopPolling();

    private async Task StartAssociationAsync()
    {
        StopPolling();
        ClearError();

        var settings = _session.Settings;
        // Kept in a local so this run keeps its own token even after a later run replaces
        // _polling.
        var polling = new CancellationTokenSource();
        _polling = polling;
        var token = polling.Token;

        IsBusy = true;
        IsWaitingForAssociation = false;
        StatusTitle = "Registering this desk with Telmera…";
        StatusDetail = settings.Environment.ApiBaseUrl;

        try
        {
            // The same registration is sent again inside the loop when Telmera reports the device
            // as unknown.
            var registration = new DeviceRegistration(settings.DeviceId, settings.DeviceName, TelmeraApiClient.DeviceType);
            var register = await _session.Api.RegisterDeviceAsync(registration, token);
            // A failure whose message is "Device inactive", in any case, is not shown as an error;
            // the run goes on to poll.
            if (!register.WasSuccessful && !string.Equals(register.Message, "Device inactive",
                    StringComparison.OrdinalIgnoreCase))
            {
                SetError($"Telmera did not accept the registration: {register.Message}");
                IsBusy = false;
                return;
            }

            IsWaitingForAssociation = true;
            StatusTitle = "Waiting for an admin to associate this desk";
            StatusDetail = "This screen updates automatically.";

            // Leaves on success by return, on cancellation, or through an exception from the API
            // or the delay.
            while (!token.IsCancellationRequested)
            {
                var auth = await _session.Api.AuthenticateDeviceAsync(settings.DeviceId, settings.DeviceKey, token);
                if (auth.IsAuthenticated)
                {
                    // The credentials are saved before the locations load, so they are kept even
                    // if that load fails.
                    settings.Credentials = auth.Credentials;
                    _session.SaveSettings();
                    await LoadLocationsAsync(token);
                    return;
                }

                // During polling the detail line is the only feedback; any other status is shown
                // as a connection failure with the server's message.
                StatusDetail = auth.Status switch
                {
                    DeviceAuthStatus.NotAssociated => "Registered. Telmera is waiting for the association.",
                    DeviceAuthStatus.NotActive => "The device is registered but disabled. Enable it in Telmera (Registered devices → Active).",
                    DeviceAuthStatus.NotFound => "Telmera no longer knows this device; registering again…",
                    DeviceAuthStatus.NotAuthorised => "The device is associated but has no user. Unassociate and associate it again.",
                    DeviceAuthStatus.Denied => "Telmera refused this desk's key. Unassociate the device in Telmera (Settings → Registered devices), then associate it again.",
                    _ => $"Cannot reach Telmera ({auth.Message}). Retrying…"
                };

                // Telmera no longer knows the device: register it again so the next
                // association succeeds instead of polling forever.
                if (auth.Status == DeviceAuthStatus.NotFound)
                {
                    // The result is ignored; the next authentication round shows whether the new
                    // registration took.
                    _ = await _session.Api.RegisterDeviceAsync(registration, token);
                }

                // Throws OperationCanceledException when the poll is cancelled, which the first
                // catch below swallows.
                await Task.Delay(AuthPollInterval, token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Navigating away or a retry stopped the poll.
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
        {
            // A TaskCanceledException not caused by this token, for example an HTTP timeout, skips
            // the first catch and lands here; other exception types are not caught.
            SetError($"Cannot reach {settings.Environment.ApiBaseUrl}: {ex.Message}");
            IsWaitingForAssociation = false;
            IsBusy = false;
        }
    }

    /// <summary>
    /// The location picker (step 3) for multi-location accounts. A single visible
    /// location is chosen automatically.
    /// </summary>
    private async Task LoadLocationsAsync(CancellationToken token)
    {
        // Runs inside the poll with the same token, so cancelling the poll also cancels this
        // request.
        IsWaitingForAssociation = false;
        StatusTitle = "Associated. Loading locations…";
        StatusDetail = string.Empty;

        IReadOnlyList<BusinessSummary> businesses;
        try
        {
            businesses = await _session.Api.GetBusinessesAsync(token);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
        {
            SetError($"The desk is associated but the locations could not be loaded: {ex.Message}");
            IsBusy = false;
            return;
        }
        // IsBusy is cleared before the count checks, so each outcome below leaves the page idle.
        IsBusy = false;

        if (businesses.Count == 0)
        {
            SetError("The device user cannot see any location. Check the roles of the admin who associated the desk.");
            return;
        }
        // With one location the picker is skipped entirely.
        if (businesses.Count == 1)
        {
            Finish(businesses[0]);
            return;
        }

        Locations.Clear();
        // Sorted by name; the default is the previously saved business if it is still visible,
        // otherwise the first one after sorting.
        foreach (var business in businesses.OrderBy(b => b.Name))
        {
            Locations.Add(business);
        }
        SelectedLocation = Locations.FirstOrDefault(b => b.Id == _session.Settings.BusinessId)
                           ?? Locations[0];
        Step = SetupStep.ChooseLocation;
    }

    /// <summary>Saves the chosen location and opens the kiosk.</summary>
    private void Finish(BusinessSummary business)
    {
        // When reached from the poll, this cancels and disposes that run's own source; the run
        // returns right after, so nothing waits on the token again.
        StopPolling();
        var settings = _session.Settings;
        settings.BusinessId = business.Id;
        settings.BusinessName = business.Name;
        settings.BusinessWebAddress = business.WebAddress;
        // SetupCompleted is saved in the same write as the business fields.
        settings.SetupCompleted = true;
        _session.SaveSettings();
        _main.ShowScan();
    }

    private void StopPolling()
    {
        // Cancel before Dispose, then null, so a second call does nothing.
        _polling?.Cancel();
        _polling?.Dispose();
        _polling = null;
    }

    private void SetError(string message)
    {
        // ErrorText and HasErrorFlag are always changed together, here and in ClearError.
        ErrorText = message;
        HasErrorFlag = true;
    }

    private void ClearError()
    {
        ErrorText = string.Empty;
        HasErrorFlag = false;
    }
}
