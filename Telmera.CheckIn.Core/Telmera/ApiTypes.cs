namespace Telmera.CheckIn.Core.Telmera;

/// <summary>The Telmera user a registered device signs in as (Basic auth).</summary>
public sealed record DeviceCredentials(string Email, string Password);

/// <summary>What a desk sends to register itself; the key is sent once the desk re-registers from the Scan screen.</summary>
public sealed record DeviceRegistration(string DeviceId, string Name, string DeviceType, string? DeviceKey = null);

/// <summary>The server's answer envelope.</summary>
public sealed class ActionConfirmation<T>
{
    public bool WasSuccessful { get; set; }
    public string? Message { get; set; }
    public T? Value { get; set; }
    public int Status { get; set; }
    public List<ActionError>? Errors { get; set; }
}

/// <summary>One error of an <see cref="ActionConfirmation{T}"/>; its Message is a code such as INVALID_CARD_NUMBER.</summary>
public sealed class ActionError
{
    public string? Message { get; set; }
}

/// <summary>A page of records.</summary>
public sealed class ApiListing<T>
{
    public List<T> Records { get; set; } = new();
}
