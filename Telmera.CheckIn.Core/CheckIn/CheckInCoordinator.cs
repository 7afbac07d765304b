using Telmera.CheckIn.Core.Telmera;
using Telmera.CheckIn.Core.Reader;
using Telmera.CheckIn.Core.Settings;

namespace Telmera.CheckIn.Core.CheckIn;

/// <summary>
/// Turns a presented card into a <see cref="ScanResult"/>, end to end:
/// <c>card number → Telmera → coworker + avatar + latest check-in</c>.
/// Independent of any UI framework.
/// </summary>
public sealed class CheckInCoordinator
{
    /// <summary>
    /// When the coworker's newest check-in record is at least this old, the scan created no
    /// new one, so it is reported as <see cref="ScanOutcome.AlreadyCheckedIn"/> with the
    /// timestamp of that record.
    /// </summary>
    public static readonly TimeSpan RepeatScanWindow = TimeSpan.FromSeconds(90);

    private readonly TelmeraApiClient _api;
    private readonly Func<AppSettings> _settings;
    private readonly Func<DateTime> _utcNow;

    /// <param name="settings">
    /// Evaluated per scan, so a settings change takes effect on the next card with no restart.
    /// </param>
    public CheckInCoordinator(TelmeraApiClient api, Func<AppSettings> settings, Func<DateTime>? utcNow = null)
    {
        _api = api;
        _settings = settings;
        // Defaults to the system UTC clock. A supplied clock fixes "now" for the repeat-window
        // check and the reported check-in time.
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Process one presented card. Failures the UI should show to a customer come back as a
    /// <see cref="ScanResult"/> rather than exceptions; a <see cref="OperationCanceledException"/>
    /// propagates so callers can tell shutdown from failure.
    /// </summary>
    public async Task<ScanResult> ProcessAsync(CardUid card, CancellationToken ct = default)
    {
        // Read once, so every step of this scan uses the same settings even if they change
        // mid-request.
        var settings = _settings();

        // Not paired yet — say so instead of firing a request we can't authenticate.
        if (!settings.HasBusiness)
        {
            return new ScanResult(
                ScanOutcome.ConfigurationError, card,
                "The desk is not associated with a location yet.");
        }

        var presented = card.PresentedValue(settings.CardNumberFormats);

        CheckInResponse response;
        // The caller's cancellation is rethrown first; an HttpClient timeout is a failure like the
        // others. Exceptions outside the filtered list also propagate to the caller.
        try
        {
            response = await _api.CheckInByCardAsync(settings.BusinessWebAddress, presented, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // TryLogAsync swallows its own failures, so the failure result is still returned if
            // logging fails.
            await TryLogAsync(settings, $"Card {card.Hex}: check-in request failed ({ex.Message})", ct).ConfigureAwait(false);
            return new ScanResult(
                ScanOutcome.Error, card,
                $"Telmera could not be reached: {ex.Message}");
        }

        // A success flag without a Value is treated as a failure too.
        if (!response.WasSuccessful || response.Value is null)
        {
            var outcome = ClassifyFailure(response);
            var message = DescribeFailure(outcome, response, settings);
            await TryLogAsync(settings, $"Card {card.Hex}: {message}", ct).ConfigureAwait(false);
            return new ScanResult(outcome, card, message);
        }

        var value = response.Value;

        // Customer name, avatar and latest check-in are best-effort — a transient failure in
        // any of these must not block the check-in itself, which has already succeeded.
        var customerTask = SafeAsync(() => _api.GetCoworkerAsync(value.CoworkerId, ct), ct);
        var avatarTask = SafeAsync(() => _api.GetCoworkerAvatarAsync(value.CoworkerId, 256, ct), ct);
        var latestTask = SafeAsync(() => _api.GetLatestCheckinAsync(value.CoworkerId, ct), ct);
        await Task.WhenAll(customerTask, avatarTask, latestTask).ConfigureAwait(false);

        // Without coworker details, the name from the check-in answer is used and the customer is
        // assumed active.
        var customer = customerTask.Result
                       ?? new CoworkerDetails { Id = value.CoworkerId, FullName = value.FullName, Active = true };
        var latest = latestTask.Result;

        var repeat = IsRepeatScan(value, latest, _utcNow());
        // A repeat reports the time of the existing record, and a fresh check-in reports the
        // clock. FromTime is read as UTC whatever its Kind.
        var checkedInAt = repeat && latest is not null
            ? DateTime.SpecifyKind(latest.FromTime, DateTimeKind.Utc)
            : _utcNow();
        var adminUrl = settings.Environment.CustomerAdminUrl(value.CoworkerId);
        // The name falls back in order: details, check-in answer, then e.g. "Customer 42".
        var name = customer.FullName ?? value.FullName ?? $"Customer {value.CoworkerId}";

        if (repeat)
        {
            await TryLogAsync(settings,
                    $"Card {card.Hex}: {name} was already checked in (since {checkedInAt:HH:mm} UTC)", ct)
                .ConfigureAwait(false);
            return new ScanResult(ScanOutcome.AlreadyCheckedIn, card, $"{name} is already checked in.",
                customer, avatarTask.Result, checkedInAt, adminUrl);
        }

        await TryLogAsync(settings, $"Card {card.Hex}: checked in {name}", ct).ConfigureAwait(false);
        return new ScanResult(ScanOutcome.CheckedIn, card, $"{name} checked in.",
            customer, avatarTask.Result, checkedInAt, adminUrl);
    }

    /// <summary>
    /// True when the presented card is already checked in. Prefers the server's own
    /// <see cref="CheckInValue.AlreadyCheckedIn"/> when it provides one; otherwise it is true
    /// when the coworker's newest check-in record is at least <see cref="RepeatScanWindow"/> old.
    /// </summary>
    public static bool IsRepeatScan(CheckInValue value, CheckinRecord? latest, DateTime utcNow)
    {
        // An explicit false from the server also wins. The time rule applies only when the field
        // is absent.
        if (value.AlreadyCheckedIn is { } serverSaysRepeat)
        {
            return serverSaysRepeat;
        }

        // With no latest record or no CreatedOn, the scan is never a repeat.
        if (latest?.CreatedOn is not { } created)
        {
            return false;
        }

        // The boundary is inclusive. Created 10:00:00 and now 10:01:30 counts as a repeat, while
        // 10:01:29 does not.
        return utcNow - DateTime.SpecifyKind(created, DateTimeKind.Utc) >= RepeatScanWindow;
    }

    /// <summary>
    /// Map a non-successful check-in answer onto a <see cref="ScanOutcome"/>.
    /// The structured error code is checked together with the message text.
    /// </summary>
    public static ScanOutcome ClassifyFailure(CheckInResponse response)
    {
        // Null message and code become empty, so the checks below never throw. The first matching
        // rule wins.
        var message = response.Message ?? string.Empty;
        var code = response.ErrorCode ?? string.Empty;

        // No customer carries this card.
        if (code == "INVALID_CARD_NUMBER"
            || message.Contains("Invalid card number", StringComparison.OrdinalIgnoreCase))
        {
            return ScanOutcome.CardNotRecognised;
        }

        if (code == "MISSING_CUSTOMER"
            || message.Contains("without a member account", StringComparison.OrdinalIgnoreCase))
        {
            return ScanOutcome.CardNotRecognised;
        }

        // The desk is pointed at the wrong base URL or isn't paired to this location.
        if (code == "INVALID_ACCOUNT_SUBDOMAIN"
            || message.Contains("invalid account subdomain", StringComparison.OrdinalIgnoreCase))
        {
            return ScanOutcome.ConfigurationError;
        }

        if (code == "INVALID_REQUEST_DATA"
            || message.Contains("Invalid request data", StringComparison.OrdinalIgnoreCase))
        {
            return ScanOutcome.ConfigurationError;
        }

        // HTTP failures and empty/garbled envelopes are the server or environment being broken.
        if (message.StartsWith("HTTP ", StringComparison.Ordinal)
            || message.Contains("Unexpected answer", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Empty answer", StringComparison.OrdinalIgnoreCase))
        {
            return ScanOutcome.Error;
        }

        // Anything unmatched, including an empty message and code, counts as a refusal.
        return ScanOutcome.Rejected;
    }

    private static string DescribeFailure(ScanOutcome outcome, CheckInResponse response, AppSettings settings)
    {
        switch (outcome)
        {
            case ScanOutcome.CardNotRecognised:
                return "No customer has this card.";
            case ScanOutcome.ConfigurationError:
                return $"Telmera did not recognise the location '{settings.BusinessWebAddress}' on {settings.PublicDomain}. Check the environment settings.";
            case ScanOutcome.Error:
                return "Telmera answered with an error: " + response.Message;
            default:
                // A blank server message gets a generic line instead.
                return string.IsNullOrWhiteSpace(response.Message) ? "Telmera refused the check-in." : response.Message!;
        }
    }

    /// <summary>
    /// Does nothing unless scan logging is on and a device id is set. Every exception, even
    /// cancellation, is swallowed.
    /// </summary>
    private async Task TryLogAsync(AppSettings settings, string line, CancellationToken ct)
    {
        // Opt-in.
        if (!settings.LogScansToTelmera || string.IsNullOrEmpty(settings.DeviceId))
        {
            return;
        }

        try
        {
            await _api.LogAsync(settings.DeviceId, line, ct).ConfigureAwait(false);
        }
        catch
        {
            // Logging is best-effort. The check-in outcome is what the staff care about.
        }
    }

    /// <summary>
    /// Any failure, including an HttpClient timeout, ends as a null result; the caller's
    /// cancellation is rethrown.
    /// </summary>
    private static async Task<T?> SafeAsync<T>(Func<Task<T?>> work, CancellationToken ct)
    {
        try
        {
            return await work().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            // Best-effort enrichment only; the caller decides whether it's mandatory.
            return default;
        }
    }
}
