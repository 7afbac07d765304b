/*
 * Exercises SettingsStore and AppSettings against a real JSON file in a temporary folder that each
 * test instance creates and deletes on Dispose. The tests cover the device identity being created
 * on first load and then kept, credentials and the device key never appearing as plain text,
 * recovery from an unreadable file, the production-only policy, and how the environment is worked
 * out from the saved addresses.
 */
using Telmera.CheckIn.Core.Settings;
using Telmera.CheckIn.Core.Telmera;

namespace Telmera.CheckIn.Tests;

public sealed class SettingsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("telmera-settings-").FullName;
    private string FilePath => Path.Combine(_folder, "settings.json");

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void The_device_id_and_key_are_minted_once_and_kept()
    {
        // Load on a missing file creates an identity and writes the file straight away, which the
        // next assertion relies on.
        var first = new SettingsStore(FilePath).Load();
        Assert.True(File.Exists(FilePath));
        Assert.True(DeviceIdentity.LooksValid(first.DeviceId));
        Assert.True(DeviceIdentity.LooksLikeKey(first.DeviceKey));

        // A second store on the same path has to read back the saved identity rather than create a
        // new one.
        var again = new SettingsStore(FilePath).Load();
        Assert.Equal(first.DeviceId, again.DeviceId);
        Assert.Equal(first.DeviceKey, again.DeviceKey);
    }

    [Fact]
    public void Secrets_are_not_stored_as_plain_fields_and_cleared_ones_leave_the_file()
    {
        var store = new SettingsStore(FilePath);
        var settings = store.Load();
        settings.Credentials = new DeviceCredentials("desk@example", "s3cret-password");
        store.Save(settings);

        var text = File.ReadAllText(FilePath);
        Assert.DoesNotContain("s3cret-password", text);
        // The device key must not appear verbatim in the file either.
        Assert.DoesNotContain(settings.DeviceKey!, text);
        Assert.Equal(new DeviceCredentials("desk@example", "s3cret-password"), store.Load().Credentials);

        // After ForgetDevice, the protected password field is gone from the file entirely, not
        // just emptied.
        settings.ForgetDevice();
        store.Save(settings);
        Assert.DoesNotContain("DeviceUserPasswordProtected", File.ReadAllText(FilePath));
        Assert.Null(store.Load().Credentials);
    }

    [Fact]
    public void A_corrupt_file_falls_back_to_defaults()
    {
        // A file that is not valid JSON gives a fresh production setup with a valid device id, not
        // an exception.
        File.WriteAllText(FilePath, "{ not json");

        var settings = new SettingsStore(FilePath).Load();

        Assert.Equal(TelmeraEnvironment.Production.Key, settings.EnvironmentKey);
        Assert.True(DeviceIdentity.LooksValid(settings.DeviceId));
        Assert.False(settings.SetupCompleted);
    }

    [Fact]
    public void Only_known_non_production_presets_are_reset_when_not_allowed()
    {
        var staging = new AppSettings { DeviceId = "NXCK-AAAA-BBBB-CCCC", BusinessId = 1, BusinessWebAddress = "central", SetupCompleted = true };
        staging.ApplyEnvironment(TelmeraEnvironment.Staging);

        // EnforceProduction returns whether it changed anything. With all environments allowed,
        // staging is left as it is.
        Assert.False(EnvironmentPolicy.EnforceProduction(staging, allEnvironments: true));
        Assert.Equal("staging", staging.EnvironmentKey);

        // When only production is allowed, staging is swapped for production and the business and
        // setup flag are cleared, while the device id is kept.
        Assert.True(EnvironmentPolicy.EnforceProduction(staging, allEnvironments: false));
        Assert.Equal(TelmeraEnvironment.Production, staging.Environment);
        Assert.False(staging.HasBusiness);
        Assert.False(staging.SetupCompleted);
        Assert.Equal("NXCK-AAAA-BBBB-CCCC", staging.DeviceId);

        var custom = new AppSettings();
        custom.ApplyEnvironment(TelmeraEnvironment.Custom("http://localhost:5080", "localhost:5080", "http://localhost:5080"));
        // A custom address is not one of the known presets, so the policy leaves it alone and
        // returns false.
        Assert.False(EnvironmentPolicy.EnforceProduction(custom, allEnvironments: false));
        Assert.Equal(TelmeraEnvironment.CustomKey, custom.EnvironmentKey);
    }

    [Fact]
    public void The_environment_is_the_preset_while_its_api_address_matches()
    {
        // The upper-case scheme still counts as the demo preset's address here, and a non-blank
        // admin address overrides only that one field.
        var settings = new AppSettings { EnvironmentKey = "demo", ApiBaseUrl = "HTTPS://spaces-demo.coworking.example", AdminBaseUrl = "http://admin.test" };
        Assert.Equal(TelmeraEnvironment.Demo with { AdminBaseUrl = "http://admin.test" }, settings.Environment);

        settings.AdminBaseUrl = " ";
        // A blank admin address falls back to the preset's own.
        Assert.Equal(TelmeraEnvironment.Demo, settings.Environment);

        // Once the API address matches no preset, the environment becomes Custom, built from the
        // saved fields as they are, including the blank admin address.
        settings.ApiBaseUrl = "http://localhost:5080";
        Assert.Equal(TelmeraEnvironment.Custom("http://localhost:5080", settings.PublicDomain, " "), settings.Environment);
    }
}
