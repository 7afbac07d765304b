using Telmera.CheckIn.Core.Telmera;
using Telmera.CheckIn.Core.Reader;

namespace Telmera.CheckIn.Core.CheckIn;

/// <summary>
/// The result of presenting a card — everything the desk's customer-facing screen needs to
/// react, without that screen needing to know anything about Telmera. Produced by
/// <see cref="CheckInCoordinator"/>.
/// </summary>
public sealed record ScanResult(
    ScanOutcome Outcome,
    CardUid Card,
    string Message,
    CoworkerDetails? Customer = null,
    byte[]? Avatar = null,
    DateTime? CheckedInAtUtc = null,
    string? AdminUrl = null)
{
    /// <summary>Successful check-in, including a repeat of one already in effect.</summary>
    public bool IsSuccess => Outcome is ScanOutcome.CheckedIn or ScanOutcome.AlreadyCheckedIn;
}

/// <summary>What happened to a presented card.</summary>
public enum ScanOutcome
{
    /// <summary>The customer has been checked in just now.</summary>
    CheckedIn = 0,

    /// <summary>
    /// The card was presented again while its owner was still checked in. This is not an error.
    /// </summary>
    AlreadyCheckedIn = 1,

    /// <summary>No customer is registered to this card.</summary>
    CardNotRecognised = 2,

    /// <summary>Telmera refused the check-in (for a reason other than an unknown card).</summary>
    Rejected = 3,

    /// <summary>Mis-configuration of the desk itself — wrong environment or an unpaired location.</summary>
    ConfigurationError = 4,

    /// <summary>Network, server or protocol failure.</summary>
    Error = 5
}
