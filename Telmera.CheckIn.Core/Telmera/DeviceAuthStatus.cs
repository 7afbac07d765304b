namespace Telmera.CheckIn.Core.Telmera;

/// <summary>What the setup UI should say about a device authentication attempt.</summary>
public enum DeviceAuthStatus
{
    /// <summary>
    /// Values are numbered from zero in declaration order, so reordering changes them.
    /// </summary>
    Authenticated,
    NotFound,
    NotActive,
    NotAssociated,
    NotAuthorised,
    Denied,
    Error
}
