// Stand-in for the Telmera web API, which cannot be had on a development machine. It serves the calls
// that TelmeraApiClient makes, plus the two admin pages the desk opens, computing every answer from
// data.json (locations, coworkers, cards, avatars) and its in-memory state (registered devices,
// associations, check-ins, heartbeats, log lines). Start it with:
//   dotnet run --project stubs/TelmeraServer --urls http://localhost:5080
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();

var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!;
var devices = new Dictionary<string, Device>(StringComparer.OrdinalIgnoreCase);
var checkins = new List<Checkin>();
var logs = new List<string>();
var gate = new object();

IResult Envelope(bool ok, string message, object? value = null, string? code = null, int status = 200) =>
    Results.Json(new { WasSuccessful = ok, Message = message, Value = value, Status = status, Errors = code is null ? [] : new[] { new { Message = code } } },
        statusCode: status);

// Basic auth: the email and password of an associated device's user.
bool Authorised(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        return false;
    var pair = Encoding.ASCII.GetString(Convert.FromBase64String(header[6..].Trim()));
    lock (gate)
        return devices.Values.Any(d => d is { Associated: true, Active: true } && $"{d.Email}:{d.Password}" == pair);
}

var api = app.MapGroup("api/sys/registereddevices");
api.MapPost("register", (DeviceRequest r) =>
{
    lock (gate)
    {
        if (devices.TryGetValue(r.DeviceId, out var device) && !device.Active)
            return Envelope(false, "Device inactive", status: 400);
        device ??= devices[r.DeviceId] = new Device { Id = r.DeviceId };
        device.Name = r.Name ?? device.Name;
        device.Type = r.DeviceType ?? device.Type;
        device.Key = r.DeviceKey ?? device.Key;
        return Envelope(true, "Device registered");
    }
});
api.MapPost("auth", (DeviceRequest r) =>
{
    lock (gate)
    {
        if (!devices.TryGetValue(r.DeviceId, out var device))
            return Envelope(false, "Device not found", status: 400);
        if (!device.Active)
            return Envelope(false, "Device not active", status: 400);
        if (!device.Associated)
            return Envelope(false, "Device not associated", status: 400);
        device.Key ??= r.DeviceKey;
        if (device.Key != r.DeviceKey)
            return Envelope(false, "Access denied", status: 401);
        return Envelope(true, "Authenticated", new { device.Email, device.Password });
    }
});
api.MapPost("heartbeat", (DeviceRequest r) =>
{
    lock (gate)
    {
        if (!devices.TryGetValue(r.DeviceId, out var device))
            return Results.NotFound();
        device.LastHeartbeat = DateTime.UtcNow;
        return Results.Ok();
    }
});
api.MapPost("log", (DeviceRequest r) =>
{
    var line = $"{DateTime.UtcNow:O} {r.DeviceId}: {r.Log}";
    Console.WriteLine(line);
    lock (gate)
        logs.Add(line);
    return Envelope(true, "Logged");
});

app.MapGet("api/sys/businesses", (HttpRequest request, int? size) => !Authorised(request) ? Results.Unauthorized() : Results.Json(new
{
    Records = data.Locations.OrderBy(l => l.Name).Take(size ?? 200)
        .Select(l => new { l.Id, l.Name, WebAddress = $"{request.Scheme}://{request.Host}/{l.Path}", l.Email })
}));
app.MapGet("api/spaces/coworkers/{id:int}", (HttpRequest request, int id) =>
{
    if (!Authorised(request))
        return Results.Unauthorized();
    var coworker = data.Coworkers.FirstOrDefault(c => c.Id == id);
    lock (gate)
        return coworker is null ? Results.NotFound() : Results.Json(coworker with { Avatar = null, CheckedIn = checkins.Any(c => c.CoworkerId == id && c.ToTime is null) });
});
app.MapGet("api/spaces/coworkers/getavatar/{id:int}", (HttpRequest request, int id) =>
{
    if (!Authorised(request))
        return Results.Unauthorized();
    // A data URL: "data:image/png;base64,…".
    var avatar = data.Coworkers.FirstOrDefault(c => c.Id == id)?.Avatar;
    if (avatar is null)
        return Results.NotFound();
    var comma = avatar.IndexOf(',');
    return Results.Bytes(Convert.FromBase64String(avatar[(comma + 1)..]), avatar[5..avatar.IndexOf(';')]);
});
app.MapGet("api/spaces/checkins", (HttpRequest request, [Microsoft.AspNetCore.Mvc.FromQuery(Name = "Checkin_Coworker")] int coworker, int? size) =>
{
    if (!Authorised(request))
        return Results.Unauthorized();
    lock (gate)
        return Results.Json(new { Records = checkins.Where(c => c.CoworkerId == coworker).OrderByDescending(c => c.FromTime).Take(size ?? 20).ToList() });
});

app.MapPost("{location}/api/public/checkin", (string location, CheckInRequest r) =>
{
    var place = data.Locations.FirstOrDefault(l => string.Equals(l.Path, location, StringComparison.OrdinalIgnoreCase));
    if (place is null)
        return Envelope(false, "Invalid account subdomain", code: "INVALID_ACCOUNT_SUBDOMAIN", status: 400);
    if (string.IsNullOrWhiteSpace(r.Cards))
        return Envelope(false, "Invalid request data", code: "INVALID_REQUEST_DATA", status: 400);

    var cards = r.Cards.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    bool Holds(string? number) => number is not null && cards.Contains(number, StringComparer.OrdinalIgnoreCase);
    var coworker = data.Coworkers.FirstOrDefault(c => c.LocationId == place.Id && (Holds(c.AccessCardId) || Holds(c.KeyFobNumber)));
    if (coworker is null)
        return Envelope(false, "Invalid card number", code: "INVALID_CARD_NUMBER", status: 400);
    if (!coworker.Active)
        return Envelope(false, $"{coworker.FullName}'s membership is not active.", status: 400);

    lock (gate)
    {
        var already = checkins.Any(c => c.CoworkerId == coworker.Id && c.ToTime is null);
        if (!already)
        {
            var now = DateTime.UtcNow;
            checkins.Add(new Checkin(checkins.Count + 1, coworker.Id, now, null, now));
        }

        return Envelope(true, already ? "Already checked in" : "Checked in",
            new { coworker.FullName, CoworkerId = coworker.Id, CheckedIn = true, AlreadyCheckedIn = already });
    }
});

app.MapGet("ui/sys/registered-devices", () =>
{
    var rows = new StringBuilder();
    lock (gate)
    {
        foreach (var d in devices.Values)
        {
            var id = WebUtility.HtmlEncode(d.Id);
            rows.Append($"<tr><td>{id}</td><td>{WebUtility.HtmlEncode(d.Name)}</td><td>{WebUtility.HtmlEncode(d.Type)}</td>")
                .Append($"<td>{(d.Associated ? "Associated" : "Waiting")}{(d.Active ? "" : ", disabled")}</td><td>{d.LastHeartbeat:u}</td><td>")
                .Append(d.Associated ? "" : $"<form method=post action=\"registered-devices/{id}/associate\"><button>Associate</button></form>")
                .Append($"<form method=post action=\"registered-devices/{id}/active\"><button>{(d.Active ? "Disable" : "Enable")}</button></form></td></tr>");
        }
    }

    return Results.Content($"<html><body><h1>Registered devices</h1><table border=1><tr><th>Device ID</th><th>Name</th><th>Type</th><th>State</th><th>Last heartbeat</th><th></th></tr>{rows}</table></body></html>", "text/html");
});
app.MapPost("ui/sys/registered-devices/{id}/associate", (string id) =>
{
    lock (gate)
    {
        if (!devices.TryGetValue(id, out var device))
            return Results.NotFound();
        // Association makes the device's Telmera user.
        device.Associated = true;
        device.Email = $"{id.ToLowerInvariant()}@devices.telmera.test";
        device.Password = Convert.ToBase64String(RandomNumberGenerator.GetBytes(18));
    }

    return Results.Redirect("/ui/sys/registered-devices");
}).DisableAntiforgery();
app.MapPost("ui/sys/registered-devices/{id}/active", (string id) =>
{
    lock (gate)
    {
        if (!devices.TryGetValue(id, out var device))
            return Results.NotFound();
        device.Active = !device.Active;
    }

    return Results.Redirect("/ui/sys/registered-devices");
}).DisableAntiforgery();
app.MapGet("ui/spaces/coworkers/{id:int}", (int id) => data.Coworkers.FirstOrDefault(c => c.Id == id) is { } c
    ? Results.Content($"<html><body><h1>{WebUtility.HtmlEncode(c.FullName)}</h1><p>Card: {WebUtility.HtmlEncode(c.AccessCardId ?? c.KeyFobNumber)}</p></body></html>", "text/html")
    : Results.NotFound());

app.Run();

internal sealed record Data(List<Location> Locations, List<Coworker> Coworkers);

internal sealed record Location(int Id, string Name, string Path, string? Email);

internal sealed record Coworker(
    int Id, int LocationId, string FullName, string? Email, string? CompanyName, string? MobilePhone, string? TariffName,
    string? AccessCardId, string? KeyFobNumber, bool Active, bool ShowAlert, string? AlertNote, string? Avatar)
{
    public bool CheckedIn { get; init; }
}

internal sealed record Checkin(int Id, int CoworkerId, DateTime FromTime, DateTime? ToTime, DateTime CreatedOn);

internal sealed record DeviceRequest(string DeviceId, string? Name, string? DeviceType, string? DeviceKey, string? Log);

internal sealed record CheckInRequest(string? Cards);

internal sealed class Device
{
    public required string Id { get; init; }
    public string? Name { get; set; }
    public string? Type { get; set; }
    public string? Key { get; set; }
    public bool Active { get; set; } = true;
    public bool Associated { get; set; }
    public string? Email { get; set; }
    public string? Password { get; set; }
    public DateTime? LastHeartbeat { get; set; }
}
