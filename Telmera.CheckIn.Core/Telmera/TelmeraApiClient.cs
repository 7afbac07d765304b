using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telmera.CheckIn.Core.Telmera;

/// <summary>Outcome of <see cref="TelmeraApiClient.AuthenticateDeviceAsync" />: the server's verdict, the credentials to keep, and its message.</summary>
public sealed record DeviceAuthResult(DeviceAuthStatus Status, DeviceCredentials? Credentials, string Message)
{
    /// <summary>
    /// Both must hold: an Authenticated status that came back without credentials still counts as
    /// not authenticated.
    /// </summary>
    public bool IsAuthenticated => Status == DeviceAuthStatus.Authenticated && Credentials != null;
}

/// <summary>A business of the organisation.</summary>
public sealed class BusinessSummary
{
    public int Id { get; set; }
    public string? Email { get; set; }
    public string Name { get; set; } = string.Empty;
    public string WebAddress { get; set; } = string.Empty;

    public override string ToString()
    {
        return Name;
    }
}

/// <summary>The Value returned by the public check-in service.</summary>
public sealed class CheckInValue
{
    public string? FullName { get; set; }
    public int CoworkerId { get; set; }
    public bool CheckedIn { get; set; }
    public bool? AlreadyCheckedIn { get; set; }
    public string? SessionExpire { get; set; }
    public double SessionTimeOut { get; set; }
}

/// <summary>The coworker fields read back after a check-in, used to confirm it on screen.</summary>
public sealed class CoworkerDetails
{
    public int Id { get; set; }
    public string? FullName { get; set; }
    public string? Salutation { get; set; }
    public string? Email { get; set; }
    public string? CompanyName { get; set; }
    public string? MobilePhone { get; set; }

    /// <summary>Every plan assigned to the coworker.</summary>
    public string? CoworkerContractTariffNames { get; set; }

    /// <summary>The coworker's plan name.</summary>
    public string? TariffName { get; set; }
    public string? InvoicingBusinessName { get; set; }

    /// <summary>The coworker's access card ID.</summary>
    public string? AccessCardId { get; set; }
    public string? KeyFobNumber { get; set; }
    public bool Active { get; set; }
    public bool ShowAlert { get; set; }
    public string? AlertNote { get; set; }
    public bool CheckedIn { get; set; }

    /// <summary>The IDs of every Team the coworker belongs to.</summary>
    public List<int>? Teams { get; set; }

    /// <summary>The coworker's team names.</summary>
    public string? TeamNames { get; set; }

    /// <summary>The name to show for the plan: every assigned plan when known, otherwise the plan name.</summary>
    [JsonIgnore]
    public string PlanSummary => string.IsNullOrWhiteSpace(CoworkerContractTariffNames) ? (string.IsNullOrWhiteSpace(TariffName) ? string.Empty : TariffName!) : CoworkerContractTariffNames!;
}

/// <summary>A coworker check-in/out record: FromTime with a blank ToTime means checked in.</summary>
public sealed class CheckinRecord
{
    public int Id { get; set; }
    public int CoworkerId { get; set; }
    public DateTime FromTime { get; set; }
    public DateTime? ToTime { get; set; }
    public DateTime? CreatedOn { get; set; }
}

/// <summary>The envelope the public check-in service returns.</summary>
public sealed record CheckInResponse(bool WasSuccessful, string Message, CheckInValue? Value, string? ErrorCode);

/// <summary>Telmera web API client authenticated with a registered device's credentials (Basic auth).</summary>
public sealed class TelmeraApiClient
{
    /// <summary>The device type the application registers.</summary>
    public const string DeviceType = "NexCheckIn";

    private const string DevicesPath = "api/sys/registereddevices";

    /// <summary>
    /// A null naming policy sends property names exactly as declared (DeviceId, and the lowercase
    /// "cards" in the check-in body). Reading ignores case and accepts numbers sent as strings,
    /// e.g. "42" for an int Id.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = null,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };

    private readonly HttpClient _http;

    public TelmeraApiClient(HttpClient http, TelmeraEnvironment environment)
    {
        _http = http;
        Environment = environment;

        // The HttpClient is supplied by the caller and may already carry these headers. Checking
        // first avoids appending a second value each time a client is built on the same instance.
        if (!_http.DefaultRequestHeaders.Contains("User-Agent"))
        {
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("Telmera-CheckIn-Desk/1.0");
        }

        if (!_http.DefaultRequestHeaders.Contains("ngrok-skip-browser-warning"))
        {
            _http.DefaultRequestHeaders.Add("ngrok-skip-browser-warning", "1");
        }
    }

    /// <summary>The environment the client calls.</summary>
    public TelmeraEnvironment Environment { get; set; }

    /// <summary>
    /// Set by a successful AuthenticateDeviceAsync and read on every authenticated send, so a retry
    /// after reauthentication picks up the new values.
    /// </summary>
    public DeviceCredentials? Credentials { get; set; }

    /// <summary>Called on 401 to refresh <see cref="Credentials"/>; the request is then sent again.</summary>
    public Func<CancellationToken, Task<bool>>? ReauthenticateAsync { get; set; }

    public async Task<ActionConfirmation<JsonElement>> RegisterDeviceAsync(DeviceRegistration registration, CancellationToken ct = default)
    {
        using var response = await _http.PostAsJsonAsync(Environment.ApiUri($"{DevicesPath}/register"), new
        {
            DeviceId = registration.DeviceId,
            Name = registration.Name,
            DeviceType = registration.DeviceType,
            DeviceKey = registration.DeviceKey
        }, Json, ct).ConfigureAwait(false);

        return await ReadConfirmationAsync<JsonElement>(response, ct).ConfigureAwait(false);
    }

    /// <summary>Exchanges DeviceId + DeviceKey for the device's API credentials; stores them on success and returns the server verdict.</summary>
    public async Task<DeviceAuthResult> AuthenticateDeviceAsync(string deviceId, string deviceKey, CancellationToken ct = default)
    {
        try
        {
            // Sent without Basic auth, so it works before Credentials is set, and a 401 here never
            // triggers ReauthenticateAsync.
            using var response = await _http.PostAsJsonAsync(Environment.ApiUri($"{DevicesPath}/auth"), new { DeviceId = deviceId, DeviceKey = deviceKey }, Json, ct).ConfigureAwait(false);
            var confirmation = await ReadConfirmationAsync<DeviceCredentials>(response, ct).ConfigureAwait(false);
            var message = confirmation.Message ?? string.Empty;
            // A successful envelope still counts as a failure unless it carries a non-empty Email
            // and Password.
            if (confirmation.WasSuccessful && confirmation.Value is { Email.Length: > 0, Password.Length: > 0 })
            {
                // Credentials are only replaced on success; a failed attempt leaves any previous
                // credentials in place.
                Credentials = confirmation.Value;
                return new DeviceAuthResult(DeviceAuthStatus.Authenticated, confirmation.Value, message);
            }

            return new DeviceAuthResult(ClassifyAuthFailure(message, response.StatusCode), null, message);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The caller's cancellation propagates instead of becoming an Error result; an
            // HttpClient timeout is a TaskCanceledException too and becomes one below.
            throw;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException or IOException)
        {
            // Transport, JSON and I/O failures become an Error result carrying the exception text.
            return new DeviceAuthResult(DeviceAuthStatus.Error, null, exception.Message);
        }
    }

    /// <summary>Maps a failed authentication to its status by the server's message, falling back to the HTTP status.</summary>
    public static DeviceAuthStatus ClassifyAuthFailure(string message, HttpStatusCode statusCode)
    {
        // The first match wins, so order matters: "device not found, access denied" yields
        // NotFound, not Denied. Matching is by case-insensitive substring.
        if (message.Contains("not found", StringComparison.OrdinalIgnoreCase)) return DeviceAuthStatus.NotFound;
        if (message.Contains("not active", StringComparison.OrdinalIgnoreCase)) return DeviceAuthStatus.NotActive;
        if (message.Contains("not associated", StringComparison.OrdinalIgnoreCase)) return DeviceAuthStatus.NotAssociated;
        if (message.Contains("not authorised", StringComparison.OrdinalIgnoreCase) || message.Contains("not authorized", StringComparison.OrdinalIgnoreCase)) return DeviceAuthStatus.NotAuthorised;
        // 401 and 403 map to Denied only when no earlier phrase matched the message.
        if (message.Contains("denied", StringComparison.OrdinalIgnoreCase) || statusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) return DeviceAuthStatus.Denied;
        return DeviceAuthStatus.Error;
    }

    public async Task HeartbeatAsync(string deviceId, CancellationToken ct = default)
    {
        // Sent without Basic auth. The body is ignored, and any non-success status throws
        // HttpRequestException.
        using var response = await _http.PostAsJsonAsync(Environment.ApiUri($"{DevicesPath}/heartbeat"), new { DeviceId = deviceId }, Json, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>Sends a log line for the device. Returns true when the server confirmed it.</summary>
    public async Task<bool> LogAsync(string deviceId, string log, CancellationToken ct = default)
    {
        using var response = await _http.PostAsJsonAsync(Environment.ApiUri($"{DevicesPath}/log"), new { DeviceId = deviceId, Log = log }, Json, ct).ConfigureAwait(false);
        // A non-success status returns false without reading the body.
        if (!response.IsSuccessStatusCode)
        {
            return false;
        }

        return (await ReadConfirmationAsync<JsonElement>(response, ct).ConfigureAwait(false)).WasSuccessful;
    }

    /// <summary>Lists the organisation's businesses; empty when none are returned.</summary>
    public async Task<IReadOnlyList<BusinessSummary>> GetBusinessesAsync(CancellationToken ct = default)
    {
        // At most 200 businesses, ordered by name, in one request. A 404 yields null, which
        // becomes an empty list.
        var listing = await GetAuthenticatedAsync<ApiListing<BusinessSummary>>(Environment.ApiUri("api/sys/businesses?size=200&orderBy=Name"), ct).ConfigureAwait(false);
        return listing?.Records ?? new List<BusinessSummary>();
    }

    /// <summary>Reads a coworker by ID, or null when no such record exists.</summary>
    public Task<CoworkerDetails?> GetCoworkerAsync(int coworkerId, CancellationToken ct = default)
    {
        // Null only on 404; any other non-success status throws.
        return GetAuthenticatedAsync<CoworkerDetails>(Environment.ApiUri($"api/spaces/coworkers/{coworkerId}"), ct);
    }

    /// <summary>Fetches the coworker's avatar; null when the request fails, the answer is not an image, or it is empty.</summary>
    public async Task<byte[]?> GetCoworkerAvatarAsync(int coworkerId, int size = 256, CancellationToken ct = default)
    {
        // A factory rather than a request, because a sent HttpRequestMessage cannot be sent again
        // on the 401 retry. The size is used for both width and height.
        using var response = await SendAuthenticatedAsync(() => new HttpRequestMessage(HttpMethod.Get, Environment.ApiUri($"api/spaces/coworkers/getavatar/{coworkerId}?width={size}&height={size}")), ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        // A missing Content-Type becomes an empty string and so yields null.
        var mediaType = response.Content.Headers.ContentType?.MediaType ?? string.Empty;
        if (!mediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        return bytes.Length > 0 ? bytes : null;
    }

    /// <summary>The coworker's most recent check-in record (the latest FromTime), or null when there is none.</summary>
    public async Task<CheckinRecord?> GetLatestCheckinAsync(int coworkerId, CancellationToken ct = default)
    {
        // Descending by FromTime with size=1, so the single record returned is the latest.
        var listing = await GetAuthenticatedAsync<ApiListing<CheckinRecord>>(Environment.ApiUri($"api/spaces/checkins?Checkin_Coworker={coworkerId}&orderBy=FromTime&dir=Descending&size=1"), ct).ConfigureAwait(false);
        return listing?.Records.FirstOrDefault();
    }

    /// <summary>Checks a card in (or out) through the public check-in endpoint. Success is judged on the envelope's WasSuccessful, not the HTTP status.</summary>
    public async Task<CheckInResponse> CheckInByCardAsync(string webAddress, string presentedCards, CancellationToken ct = default)
    {
        // The public endpoint is called without Basic auth, so it works without Credentials and
        // gets no retry on 401.
        using var request = new HttpRequestMessage(HttpMethod.Post, Environment.PublicCheckInUri(webAddress))
        {
            Content = JsonContent.Create(new { cards = presentedCards }, options: Json)
        };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        var confirmation = await ReadConfirmationAsync<CheckInValue>(response, ct).ConfigureAwait(false);
        // Only used when the envelope parsed but had no Message: empty on success, otherwise e.g.
        // "HTTP 500".
        var message = confirmation.Message ?? (response.IsSuccessStatusCode ? string.Empty : $"HTTP {(int)response.StatusCode}");
        // Only the first error's message is kept; null when there are no errors.
        return new CheckInResponse(confirmation.WasSuccessful, message, confirmation.Value, confirmation.Errors?.FirstOrDefault()?.Message);
    }

    private async Task<T?> GetAuthenticatedAsync<T>(Uri uri, CancellationToken ct)
    {
        using var response = await SendAuthenticatedAsync(() => new HttpRequestMessage(HttpMethod.Get, uri), ct).ConfigureAwait(false);
        // A 404 maps to default (null for the reference types used here). A 401 has already been
        // retried by SendAuthenticatedAsync.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return default;
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Retries at most once, and only after a 401 when ReauthenticateAsync is set. The caller owns
    /// and must dispose the returned response.
    /// </summary>
    private async Task<HttpResponseMessage> SendAuthenticatedAsync(Func<HttpRequestMessage> createRequest, CancellationToken ct)
    {
        var response = await SendOnceAsync(createRequest, ct).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.Unauthorized || ReauthenticateAsync == null)
        {
            return response;
        }

        // The 401 response is released before the second request is sent.
        response.Dispose();
        await ReauthenticateAsync(ct).ConfigureAwait(false);
        return await SendOnceAsync(createRequest, ct).ConfigureAwait(false);
    }

    private Task<HttpResponseMessage> SendOnceAsync(Func<HttpRequestMessage> createRequest, CancellationToken ct)
    {
        var request = createRequest();
        // Throws before anything is sent when the device has no credentials.
        var credentials = Credentials ?? throw new InvalidOperationException("The device is not authenticated.");
        // Email E and Password P are joined as "E:P" and base64-encoded. Encoding.ASCII turns any
        // non-ASCII character into '?'.
        var token = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{credentials.Email}:{credentials.Password}"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", token);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return _http.SendAsync(request, ct);
    }

    private static async Task<ActionConfirmation<T>> ReadConfirmationAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        // The body is read whatever the status, so a server envelope on a 4xx is still returned
        // with its own message.
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(body))
        {
            // An empty body becomes a failure, with status text such as "HTTP 503 Service
            // Unavailable".
            return new ActionConfirmation<T>
            {
                WasSuccessful = false,
                Message = response.IsSuccessStatusCode ? "Empty answer from the server." : $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}",
                Status = (int)response.StatusCode
            };
        }

        try
        {
            // A body of "null" deserialises to null and falls through; non-JSON throws
            // JsonException and also falls through.
            var confirmation = JsonSerializer.Deserialize<ActionConfirmation<T>>(body, Json);
            if (confirmation != null)
            {
                return confirmation;
            }
        }
        catch (JsonException)
        {
            // Not a confirmation envelope; surface it below.
        }

        return new ActionConfirmation<T>
        {
            WasSuccessful = false,
            Message = response.IsSuccessStatusCode ? "Unexpected answer from the server." : $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}",
            Status = (int)response.StatusCode
        };
    }
}
