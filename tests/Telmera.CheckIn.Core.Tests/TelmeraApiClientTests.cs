/*
 * Runs TelmeraApiClient against FakeTelmera with a custom environment. The tests cover device
 * authentication and what happens to the kept credentials after failures and exceptions, the
 * mapping of auth failure messages to statuses, the single retry after a 401, and the refusal to
 * send an authenticated call when there are no credentials.
 */
using System.Net;
using Telmera.CheckIn.Core.Telmera;

namespace Telmera.CheckIn.Tests;

public class TelmeraApiClientTests
{
    private static TelmeraApiClient Client(FakeTelmera fake)
        => new(new HttpClient(fake), TelmeraEnvironment.Custom("http://telmera.test", "telmera.test", "http://admin.test"));

    [Fact]
    public async Task Authentication_keeps_the_credentials_and_a_later_failure_leaves_them()
    {
        // The Value in the reply becomes the client's Credentials.
        var fake = new FakeTelmera().On("registereddevices/auth", """{"WasSuccessful":true,"Value":{"Email":"desk@example","Password":"pw"}}""");
        var client = Client(fake);

        var ok = await client.AuthenticateDeviceAsync("NXCK-AAAA-BBBB-CCCC", "key");
        Assert.True(ok.IsAuthenticated);
        Assert.Equal(new DeviceCredentials("desk@example", "pw"), client.Credentials);
        // The device key travels in the JSON body of the auth request.
        Assert.Contains("\"DeviceKey\":\"key\"", fake.SentTo("auth").Single());

        // Registering the pattern again replaces the answer, because FakeTelmera tries newer
        // routes first.
        fake.On("registereddevices/auth", """{"WasSuccessful":false,"Message":"Device not associated"}""", HttpStatusCode.BadRequest);
        var waiting = await client.AuthenticateDeviceAsync("NXCK-AAAA-BBBB-CCCC", "key");
        Assert.Equal(DeviceAuthStatus.NotAssociated, waiting.Status);
        // A failed attempt leaves the credentials from the earlier success in place.
        Assert.Equal(new DeviceCredentials("desk@example", "pw"), client.Credentials);

        // A transport exception is turned into an Error result that carries its message, rather
        // than being thrown.
        fake.On("registereddevices/auth", _ => throw new HttpRequestException("Connection refused"));
        var unreachable = await client.AuthenticateDeviceAsync("NXCK-AAAA-BBBB-CCCC", "key");
        Assert.Equal(DeviceAuthStatus.Error, unreachable.Status);
        Assert.Equal("Connection refused", unreachable.Message);

        // HttpClient reports a timeout as a TaskCanceledException wrapping a TimeoutException.
        // That too becomes Error, carrying the exception's message.
        fake.On("registereddevices/auth", _ => throw new TaskCanceledException("The request timed out.", new TimeoutException()));
        var timedOut = await client.AuthenticateDeviceAsync("NXCK-AAAA-BBBB-CCCC", "key");
        Assert.Equal(DeviceAuthStatus.Error, timedOut.Status);
        Assert.Equal("The request timed out.", timedOut.Message);
    }

    /// <summary>
    /// The message decides before the status. "Device not found, access denied" is NotFound even
    /// though it mentions access denied, and matching ignores case. Only an empty message falls
    /// back to the status: 403 gives Denied. An unrecognised message with 500 gives Error.
    /// </summary>
    [Theory]
    [InlineData("Device not found, access denied", HttpStatusCode.Unauthorized, DeviceAuthStatus.NotFound)]
    [InlineData("Device NOT ACTIVE", HttpStatusCode.OK, DeviceAuthStatus.NotActive)]
    [InlineData("Device not associated", HttpStatusCode.Unauthorized, DeviceAuthStatus.NotAssociated)]
    [InlineData("User not authorized", HttpStatusCode.OK, DeviceAuthStatus.NotAuthorised)]
    [InlineData("Access denied", HttpStatusCode.OK, DeviceAuthStatus.Denied)]
    [InlineData("", HttpStatusCode.Forbidden, DeviceAuthStatus.Denied)]
    [InlineData("Something broke", HttpStatusCode.InternalServerError, DeviceAuthStatus.Error)]
    public void Authentication_failures_are_classified_by_message_first(string message, HttpStatusCode status, DeviceAuthStatus expected)
        => Assert.Equal(expected, TelmeraApiClient.ClassifyAuthFailure(message, status));

    [Fact]
    public async Task A_401_reauthenticates_once_and_sends_again_with_the_new_credentials()
    {
        // Succeeds only when the Basic parameter is base64 of "desk@example:new", so the first
        // send, made with the old password, gets 401.
        var fake = new FakeTelmera().On("api/sys/businesses", request =>
            request.Headers.Authorization?.Parameter == Convert.ToBase64String("desk@example:new"u8.ToArray())
                ? FakeTelmera.Json("""{"Records":[{"Id":1,"Name":"Central","WebAddress":"central"}]}""")
                : new HttpResponseMessage(HttpStatusCode.Unauthorized));
        var client = Client(fake);
        client.Credentials = new DeviceCredentials("desk@example", "old");
        var reauthentications = 0;
        // The hook swaps in new credentials. The client is expected to call it exactly once and
        // then resend the request.
        client.ReauthenticateAsync = _ =>
        {
            reauthentications++;
            client.Credentials = new DeviceCredentials("desk@example", "new");
            return Task.FromResult(true);
        };

        var businesses = await client.GetBusinessesAsync();

        Assert.Equal("Central", Assert.Single(businesses).Name);
        Assert.Equal(1, reauthentications);
        // Two sends: the refused one and the retry.
        Assert.Equal(2, fake.Sent.Count);
    }

    [Fact]
    public async Task An_authenticated_call_without_credentials_sends_nothing()
    {
        var fake = new FakeTelmera();
        // With Credentials unset, the call throws before anything reaches the transport.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Client(fake).GetCoworkerAsync(42));
        Assert.Empty(fake.Sent);
    }
}
