using System.Text.Json.Serialization;
using Telmera.CheckIn.Core.Telmera;
using Telmera.CheckIn.Core.Reader;

namespace Telmera.CheckIn.Core.Settings;

/// <summary>The desk's persisted configuration (settings.json).</summary>
public sealed class AppSettings
{
    /// <summary>The default update feed.</summary>
    public const string DefaultUpdateFeedUrl = "https://updates.example/auto-updates/checkin-desk/";

    /// <summary>DPAPI-protected per-device token; use <see cref="DeviceKey"/> to read/write the plaintext.</summary>
    public string? DeviceKeyProtected { get; set; }

    /// <summary>
    /// Only the protected form is serialized. Reading gives null when nothing is stored or the
    /// value cannot be decrypted, and assigning null clears it.
    /// </summary>
    [JsonIgnore]
    public string? DeviceKey
    {
        get => SecretProtector.Unprotect(DeviceKeyProtected);
        set => DeviceKeyProtected = value is null ? null : SecretProtector.Protect(value);
    }

    public string? DeviceUserEmail { get; set; }

    /// <summary>DPAPI-protected password of the device's Telmera user account.</summary>
    public string? DeviceUserPasswordProtected { get; set; }

    /// <summary>The default environment preset key (see <see cref="TelmeraEnvironment.Preset"/>).</summary>
    public string EnvironmentKey { get; set; } = TelmeraEnvironment.Production.Key;

    public string ApiBaseUrl { get; set; } = TelmeraEnvironment.Production.ApiBaseUrl;

    public string PublicDomain { get; set; } = TelmeraEnvironment.Production.PublicDomain;

    public string AdminBaseUrl { get; set; } = TelmeraEnvironment.Production.AdminBaseUrl;

    [JsonIgnore]
    public TelmeraEnvironment Environment
    {
        get
        {
            var preset = TelmeraEnvironment.Preset(EnvironmentKey);
            // A preset is used only while the stored API URL still matches it, compared
            // case-insensitively. A hand-edited URL under a preset key becomes a custom
            // environment built from the stored fields.
            if (preset is null || !string.Equals(preset.ApiBaseUrl, ApiBaseUrl, StringComparison.OrdinalIgnoreCase))
                return TelmeraEnvironment.Custom(ApiBaseUrl, PublicDomain, AdminBaseUrl);
            // A stored admin URL overrides the preset's, unless it is blank.
            return preset with { AdminBaseUrl = string.IsNullOrWhiteSpace(AdminBaseUrl) ? preset.AdminBaseUrl : AdminBaseUrl };
        }
    }

    /// <summary>
    /// Copies all four fields, so the Environment getter's URL check matches the preset again.
    /// </summary>
    public void ApplyEnvironment(TelmeraEnvironment environment)
    {
        EnvironmentKey = environment.Key;
        ApiBaseUrl = environment.ApiBaseUrl;
        PublicDomain = environment.PublicDomain;
        AdminBaseUrl = environment.AdminBaseUrl;
    }

    public int? BusinessId { get; set; }

    public string? BusinessName { get; set; }

    /// <summary>The business's tenant host (its subdomain).</summary>
    public string? BusinessWebAddress { get; set; }

    [JsonIgnore]
    public DeviceCredentials? Credentials
    {
        get
        {
            // Null unless both the email and the protected password are present and the password
            // decrypts. Assigning null clears both.
            if (string.IsNullOrEmpty(DeviceUserEmail) || string.IsNullOrEmpty(DeviceUserPasswordProtected))
                return null;
            var password = SecretProtector.Unprotect(DeviceUserPasswordProtected);
            return password is null ? null : new DeviceCredentials(DeviceUserEmail, password);
        }
        set
        {
            DeviceUserEmail = value?.Email;
            DeviceUserPasswordProtected = value is null ? null : SecretProtector.Protect(value.Password);
        }
    }

    /// <summary>
    /// Both the id and the web address are needed; an id alone does not count as a business.
    /// </summary>
    [JsonIgnore]
    public bool HasBusiness => BusinessId is not null && !string.IsNullOrWhiteSpace(BusinessWebAddress);

    /// <summary>
    /// Drops the device identity (account, business, onboarding state) while keeping this machine's device id
    /// and token, so the same desk can be re-onboarded.
    /// </summary>
    public void ForgetDevice()
    {
        // DeviceId, DeviceKey, DeviceName and the environment are kept; only account, business and
        // onboarding state are cleared.
        Credentials = null;
        BusinessId = null;
        BusinessName = null;
        BusinessWebAddress = null;
        SetupCompleted = false;
    }

    public bool SetupCompleted { get; set; }

    public string DeviceId { get; set; } = string.Empty;

    public string DeviceName { get; set; } = string.Empty;

    /// <summary>Serial port override (e.g. "COM3").</summary>
    public string? ReaderPort { get; set; }

    public bool ReaderBeepEnabled { get; set; }

    public bool SoundsEnabled { get; set; } = true;

    public int ResultDisplaySeconds { get; set; } = 8;

    /// <summary>
    /// An empty set of flags still yields hex, because Candidates falls back to it.
    /// </summary>
    public CardNumberFormats CardNumberFormats { get; set; } = CardNumberFormats.All;

    /// <summary>Where the app looks for updates.</summary>
    public string UpdateFeedUrl { get; set; } = DefaultUpdateFeedUrl;

    /// <summary>Also create a Telmera check-in log per scan.</summary>
    public bool LogScansToTelmera { get; set; } = true;
}
