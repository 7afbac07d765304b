namespace Telmera.CheckIn.Core.Telmera;

/// <summary>
/// The three base URLs a desk PC uses to talk to Telmera:
/// <list type="bullet">
///   <item><term>API</term><description>the REST API</description></item>
///   <item><term>Public</term><description>the per-location public endpoints (card check-in), served from <c>{location}.{PublicDomain}</c></description></item>
///   <item><term>Admin</term><description>the admin UI — used only to build a "here's the customer card" link</description></item>
/// </list>
/// <see cref="Preset"/> picks one of the known environments. <see cref="Custom"/> exists for
/// tunnel hostnames, which don't follow that pattern.
/// </summary>
public sealed record TelmeraEnvironment(
    string Key,
    string Name,
    string ApiBaseUrl,
    string PublicDomain,
    string AdminBaseUrl)
{
    /// <summary>Environment key used when the user picks a hand-crafted base URL.</summary>
    public const string CustomKey = "custom";

    /// <summary>Live cloud.</summary>
    public static readonly TelmeraEnvironment Production = new(
        Key: "prod",
        Name: "Production (spaces.coworking.example)",
        ApiBaseUrl: "https://spaces.coworking.example",
        PublicDomain: "spaces.coworking.example",
        AdminBaseUrl: "https://flow.coworking.example");

    /// <summary>Pre-release cloud.</summary>
    public static readonly TelmeraEnvironment Staging = new(
        Key: "staging",
        Name: "Staging (spacesstaging.coworking.example)",
        ApiBaseUrl: "https://spacesstaging.coworking.example",
        PublicDomain: "spacesstaging.coworking.example",
        AdminBaseUrl: "https://flow.coworking.example");

    /// <summary>Demo cloud.</summary>
    public static readonly TelmeraEnvironment Demo = new(
        Key: "demo",
        Name: "Demo (spaces-demo.coworking.example)",
        ApiBaseUrl: "https://spaces-demo.coworking.example",
        PublicDomain: "spaces-demo.coworking.example",
        AdminBaseUrl: "https://flow.coworking.example");

    /// <summary>
    /// A development tunnel. The API and the public endpoints share one origin here.
    /// </summary>
    public static readonly TelmeraEnvironment LocalDev = new(
        Key: "localdev",
        Name: "Local development (devtunnel.coworking.example)",
        ApiBaseUrl: "https://devtunnel.coworking.example",
        PublicDomain: "devtunnel.coworking.example",
        AdminBaseUrl: "http://localhost:5173");

    /// <summary>
    /// The preset order here is the order a picker lists them in. Preset returns the first key
    /// match ignoring case, so keys must stay distinct regardless of case.
    /// </summary>
    public static IReadOnlyList<TelmeraEnvironment> Presets { get; } =
        new[] { Production, Staging, Demo, LocalDev };

    /// <summary>The preset with the given key, or <c>null</c> if it isn't one of the presets.</summary>
    public static TelmeraEnvironment? Preset(string key) =>
        Presets.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>A hand-crafted environment, for tunnel URLs that don't follow the cloud pattern.</summary>
    public static TelmeraEnvironment Custom(string apiBaseUrl, string publicDomain, string adminBaseUrl) =>
        new(CustomKey, "Custom", apiBaseUrl, publicDomain, adminBaseUrl);

    /// <summary>
    /// Absolute URL of an API path such as <c>api/sys/registereddevices/register</c>.
    /// </summary>
    public Uri ApiUri(string relativePath) =>
        new(CombineUrl(ApiBaseUrl, relativePath));

    /// <summary>
    /// The customer-facing site of a location, built from its web address and
    /// <see cref="PublicDomain"/> (on <see cref="LocalDev"/>, under the API's origin).
    /// A full URL passed in is accepted unchanged (minus any trailing slash).
    /// </summary>
    public string PublicSiteUrl(string webAddress)
    {
        // A null address becomes empty, and surrounding whitespace and trailing slashes are
        // stripped, so " acme/ " becomes "acme".
        var value = (webAddress ?? string.Empty).Trim().TrimEnd('/');
        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return value;
        }

        // The development tunnel serves every location from the API's own origin, by its path.
        if (Key == LocalDev.Key)
        {
            return CombineUrl(ApiBaseUrl, value);
        }

        return "https://" + value + "." + PublicDomain;
    }

    /// <summary>
    /// The location's public check-in endpoint.
    /// </summary>
    public Uri PublicCheckInUri(string webAddress) =>
        new(CombineUrl(PublicSiteUrl(webAddress), "api/public/checkin"));

    /// <summary>
    /// Deep link to a customer's coworker card in the admin UI.
    /// </summary>
    public string CustomerAdminUrl(int coworkerId) =>
        CombineUrl(AdminBaseUrl, $"ui/spaces/coworkers/{coworkerId}");

    /// <summary>
    /// The registered-devices grid in the admin UI.
    /// </summary>
    public string RegisteredDevicesAdminUrl =>
        CombineUrl(AdminBaseUrl, "ui/sys/registered-devices");

    public static string CombineUrl(string baseUrl, string relative) =>
        baseUrl.TrimEnd('/') + "/" + relative.TrimStart('/');
}
