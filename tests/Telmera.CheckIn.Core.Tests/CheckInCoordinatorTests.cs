/*
 * Runs CheckInCoordinator.ProcessAsync against FakeTelmera, an HTTP handler that returns canned
 * answers by URL fragment and records what was sent. Each test builds settings, a TelmeraApiClient
 * over the fake and a coordinator with a fixed clock. It then checks the outcome, message,
 * customer details and requests. The cases cover a recognised card with and without scan logging,
 * repeat detection, classification of failed answers, an unpaired desk, an unreachable or
 * timed-out server, lookups that fail after a check-in, and the development tunnel's URL.
 */
using System.Net;
using System.Net.Http.Headers;
using Telmera.CheckIn.Core.CheckIn;
using Telmera.CheckIn.Core.Reader;
using Telmera.CheckIn.Core.Settings;
using Telmera.CheckIn.Core.Telmera;

namespace Telmera.CheckIn.Tests;

public class CheckInCoordinatorTests
{
    private const string CheckInUrl = "central.spaces.coworking.example/api/public/checkin";
    /// <summary>
    /// The fixed clock handed to the coordinator, so CheckedInAtUtc and the repeat-age checks are
    /// deterministic.
    /// </summary>
    private static readonly DateTime Now = new(2026, 12, 14, 10, 0, 5, DateTimeKind.Utc);
    private static readonly CardUid Card = new([0x04, 0xA1, 0xB2], 0x08, 33);

    /// <summary>
    /// A desk counts as paired here once it has a device id, a business and credentials. Its web
    /// address "central" is the host prefix of CheckInUrl and appears in the
    /// INVALID_ACCOUNT_SUBDOMAIN message.
    /// </summary>
    private static AppSettings PairedDesk() => new()
    {
        DeviceId = "NXCK-AAAA-BBBB-CCCC",
        BusinessId = 1,
        BusinessName = "Central",
        BusinessWebAddress = "central",
        Credentials = new DeviceCredentials("desk@example", "pw"),
    };

    private static CheckInCoordinator Coordinator(FakeTelmera fake, AppSettings settings)
    {
        var api = new TelmeraApiClient(new HttpClient(fake), settings.Environment) { Credentials = settings.Credentials };
        // The third argument replaces the clock with Now.
        return new CheckInCoordinator(api, () => settings, () => Now);
    }

    /// <summary>
    /// Canned answers for checking in coworker 42 and the lookups that follow it. They give the
    /// coworker record, a three-byte PNG avatar, a latest check-in from 10:00:00 and an accepted
    /// log call.
    /// </summary>
    private static FakeTelmera RecognisedCard() => new FakeTelmera()
        .On(CheckInUrl, """{"WasSuccessful":true,"Message":"","Value":{"FullName":"Ana Lee","CoworkerId":42,"CheckedIn":true,"AlreadyCheckedIn":false}}""")
        .On("coworkers/42", """{"Id":42,"FullName":"Ana Lee","CompanyName":"Acme","Active":true}""")
        .On("getavatar/42", _ => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new ByteArrayContent([1, 2, 3]) { Headers = { ContentType = new MediaTypeHeaderValue("image/png") } }
        })
        .On("checkins?Checkin_Coworker=42", """{"Records":[{"Id":7,"CoworkerId":42,"FromTime":"2026-12-14T10:00:00","CreatedOn":"2026-12-14T10:00:00"}]}""")
        .On("registereddevices/log", """{"WasSuccessful":true}""");

    /// <summary>
    /// A log line is sent only when logging is on and the device id is non-empty.
    /// </summary>
    [Theory]
    [InlineData(true, "NXCK-AAAA-BBBB-CCCC", 1)]
    [InlineData(false, "NXCK-AAAA-BBBB-CCCC", 0)]
    [InlineData(true, "", 0)]
    public async Task A_recognised_card_is_checked_in_with_the_customer_and_logged_when_logging_is_on(bool logScans, string deviceId, int logLines)
    {
        var settings = PairedDesk();
        settings.LogScansToTelmera = logScans;
        settings.DeviceId = deviceId;
        var fake = RecognisedCard();

        var result = await Coordinator(fake, settings).ProcessAsync(Card);

        Assert.Equal(ScanOutcome.CheckedIn, result.Outcome);
        Assert.Equal("Ana Lee", result.Customer?.FullName);
        Assert.Equal("Acme", result.Customer?.CompanyName);
        Assert.Equal(new byte[] { 1, 2, 3 }, result.Avatar);
        Assert.Equal(Now, result.CheckedInAtUtc);
        // The admin link's host differs from the check-in host.
        Assert.Equal("https://flow.coworking.example/ui/spaces/coworkers/42", result.AdminUrl);
        // The card 04 A1 B2 is sent in four forms: hex, hex with bytes reversed, 0x04A1B2 as
        // decimal (303538) and 0xB2A104 as decimal (11706628).
        Assert.Contains("\"cards\":\"04A1B2,B2A104,303538,11706628\"", fake.SentTo(CheckInUrl).Single());
        var logs = fake.SentTo("registereddevices/log").ToList();
        Assert.Equal(logLines, logs.Count);
        if (logLines == 1)
            Assert.Contains("checked in Ana Lee", logs[0]);
    }

    [Fact]
    public void The_server_decides_a_repeat_and_else_a_record_at_least_90_seconds_old_does()
    {
        // A record created exactly 90 seconds before Now counts as a repeat; one created 89
        // seconds before does not.
        var created = Now.AddSeconds(-90);
        var old = new CheckinRecord { CoworkerId = 42, FromTime = created, CreatedOn = created };
        var fresh = new CheckinRecord { CoworkerId = 42, FromTime = Now, CreatedOn = Now.AddSeconds(-89) };

        // The server's AlreadyCheckedIn wins when it is set, even false against an old record.
        // Only when it is unset does the record's age decide, so an unset value must differ from
        // false. With no record, a scan is not a repeat.
        Assert.True(CheckInCoordinator.IsRepeatScan(new CheckInValue { AlreadyCheckedIn = true }, null, Now));
        Assert.False(CheckInCoordinator.IsRepeatScan(new CheckInValue { AlreadyCheckedIn = false }, old, Now));
        Assert.True(CheckInCoordinator.IsRepeatScan(new CheckInValue(), old, Now));
        Assert.False(CheckInCoordinator.IsRepeatScan(new CheckInValue(), fresh, Now));
        Assert.False(CheckInCoordinator.IsRepeatScan(new CheckInValue(), null, Now));
    }

    [Fact]
    public async Task A_repeat_reports_the_existing_check_in_time()
    {
        var fake = RecognisedCard()
            .On(CheckInUrl, """{"WasSuccessful":true,"Value":{"FullName":"Ana Lee","CoworkerId":42,"AlreadyCheckedIn":true}}""");

        var result = await Coordinator(fake, PairedDesk()).ProcessAsync(Card);

        Assert.Equal(ScanOutcome.AlreadyCheckedIn, result.Outcome);
        // The expected time is the FromTime of the record in RecognisedCard's check-ins answer
        // (10:00:00), not Now (10:00:05).
        Assert.Equal(new DateTime(2026, 12, 14, 10, 0, 0, DateTimeKind.Utc), result.CheckedInAtUtc);
    }

    /// <summary>
    /// Two server codes mean an unknown card. A bad location, or invalid data with no code, is a
    /// configuration error. Non-JSON, empty and 503 answers are errors. A refusal carries the
    /// server's message, and success with no Value gets a default one.
    /// </summary>
    [Theory]
    [InlineData(400, """{"WasSuccessful":false,"Message":"Invalid card number","Errors":[{"Message":"INVALID_CARD_NUMBER"}]}""", ScanOutcome.CardNotRecognised, "No customer has this card.")]
    [InlineData(400, """{"WasSuccessful":false,"Message":"Customer has no member account","Errors":[{"Message":"MISSING_CUSTOMER"}]}""", ScanOutcome.CardNotRecognised, "No customer has this card.")]
    [InlineData(400, """{"WasSuccessful":false,"Message":"Bad","Errors":[{"Message":"INVALID_ACCOUNT_SUBDOMAIN"}]}""", ScanOutcome.ConfigurationError, "did not recognise the location 'central'")]
    [InlineData(400, """{"WasSuccessful":false,"Message":"Invalid request data"}""", ScanOutcome.ConfigurationError, "Check the environment settings.")]
    [InlineData(200, "<html>tunnel offline</html>", ScanOutcome.Error, "Telmera answered with an error: Unexpected answer from the server.")]
    [InlineData(200, "", ScanOutcome.Error, "Telmera answered with an error: Empty answer from the server.")]
    [InlineData(503, "", ScanOutcome.Error, "Telmera answered with an error: HTTP 503 Service Unavailable")]
    [InlineData(200, """{"WasSuccessful":false,"Message":"The customer is not active"}""", ScanOutcome.Rejected, "The customer is not active")]
    [InlineData(200, """{"WasSuccessful":true,"Message":""}""", ScanOutcome.Rejected, "Telmera refused the check-in.")]
    public async Task A_failed_check_in_is_classified_and_explained(int status, string body, ScanOutcome outcome, string message)
    {
        var fake = new FakeTelmera().On(CheckInUrl, body, (HttpStatusCode)status);

        var result = await Coordinator(fake, PairedDesk()).ProcessAsync(Card);

        Assert.Equal(outcome, result.Outcome);
        Assert.Contains(message, result.Message);
        Assert.Null(result.Customer);
    }

    [Fact]
    public async Task An_unpaired_desk_sends_nothing_and_an_unreachable_server_is_an_error()
    {
        var fake = new FakeTelmera().On(CheckInUrl, _ => throw new HttpRequestException("Connection refused"));

        // Settings with only a business are unpaired. The coordinator reports a configuration
        // error and sends nothing.
        var unpaired = await Coordinator(fake, new AppSettings { BusinessId = 1 }).ProcessAsync(Card);
        Assert.Equal(ScanOutcome.ConfigurationError, unpaired.Outcome);
        Assert.Empty(fake.Sent);

        var unreachable = await Coordinator(fake, PairedDesk()).ProcessAsync(Card);
        Assert.Equal(ScanOutcome.Error, unreachable.Outcome);
        Assert.Equal("Telmera could not be reached: Connection refused", unreachable.Message);

        // A timeout, a cancellation wrapping a TimeoutException, is reported like a refused
        // connection, using the exception's message.
        fake.On(CheckInUrl, _ => throw new TaskCanceledException("The request timed out.", new TimeoutException()));
        var timedOut = await Coordinator(fake, PairedDesk()).ProcessAsync(Card);
        Assert.Equal(ScanOutcome.Error, timedOut.Outcome);
        Assert.Equal("Telmera could not be reached: The request timed out.", timedOut.Message);
    }

    [Fact]
    public async Task A_check_in_stands_when_the_customer_lookups_time_out()
    {
        // CheckInUrl does not contain this fragment, while the coworker lookups time out. The
        // check-in must still stand, with a plain message and no avatar.
        var fake = RecognisedCard().On("api/spaces/", _ => throw new TaskCanceledException("The request timed out.", new TimeoutException()));

        var result = await Coordinator(fake, PairedDesk()).ProcessAsync(Card);

        Assert.Equal(ScanOutcome.CheckedIn, result.Outcome);
        Assert.Equal("Ana Lee checked in.", result.Message);
        Assert.Null(result.Avatar);
    }

    [Fact]
    public async Task The_development_tunnel_checks_in_on_the_API_origin()
    {
        var settings = PairedDesk();
        // After LocalDev is applied, the location goes into the path on the tunnel host instead of
        // the subdomain.
        settings.ApplyEnvironment(TelmeraEnvironment.LocalDev);
        var fake = RecognisedCard().On("https://devtunnel.coworking.example/central/api/public/checkin", """{"WasSuccessful":true,"Value":{"FullName":"Ana Lee","CoworkerId":42}}""");

        var result = await Coordinator(fake, settings).ProcessAsync(Card);

        Assert.Equal(ScanOutcome.CheckedIn, result.Outcome);
    }
}
