using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Telmera.CheckIn.Core.Settings;
using Telmera.CheckIn.Core.Telmera;
using Telmera.CheckIn.Desktop;
using Telmera.CheckIn.Desktop.Services;
using Telmera.CheckIn.Desktop.ViewModels;
using Telmera.CheckIn.Desktop.Views;
using Velopack;

[assembly: AvaloniaTestApplication(typeof(Telmera.CheckIn.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telmera.CheckIn.Tests;

public static class TestApp
{
    /// <summary>As Program.Main: Velopack first, then the app.</summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        VelopackApp.Build().Run();
        // The headless platform lets windows be created and shown with no display.
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}

/// <summary>A desk as App builds it, with its settings in a temporary folder and only the HTTP transport faked.</summary>
internal sealed class Desk : IDisposable
{
    /// <summary>
    /// Each desk gets its own folder, so desks never share a settings file.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("telmera-desk-").FullName;

    public Desk(HttpMessageHandler fake, Action<AppSettings>? configure = null)
    {
        Store = new SettingsStore(Path.Combine(_folder, "settings.json"));
        var settings = Store.Load();
        // Load has already created an identity; configure then edits the settings, and Save writes
        // them back so the file and the session start from the same state.
        configure?.Invoke(settings);
        Store.Save(settings);
        Session = new DeskSession(Store, settings, fake);
        Main = new MainViewModel(Session);
        Window = new MainWindow { DataContext = Main };
        // The window is shown so the views exist just as they would in the running app.
        Window.Show();
    }

    public SettingsStore Store { get; }
    public DeskSession Session { get; }
    public MainViewModel Main { get; }
    public MainWindow Window { get; }

    /// <summary>
    /// Pre-fills a finished setup against a custom server, so the desk opens straight at the scan
    /// screen.
    /// </summary>
    public static void Configured(AppSettings settings)
    {
        settings.ApplyEnvironment(TelmeraEnvironment.Custom("http://telmera.test", "telmera.test", "http://admin.telmera.test"));
        settings.Credentials = new DeviceCredentials("desk@telmera.test", "pw");
        settings.BusinessId = 1;
        settings.BusinessName = "Central";
        settings.BusinessWebAddress = "central";
        settings.SetupCompleted = true;
    }

    /// <summary>
    /// Polls every 50 ms, running queued UI jobs on each pass, and fails the test once the deadline
    /// passes with the condition still false.
    /// </summary>
    public static async Task Until(Func<bool> condition, int seconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "The desk did not get there in time.");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
    }

    public void Dispose()
    {
        // Torn down in order: window, view model, session, and finally the folder holding the
        // settings file.
        Window.Close();
        Main.Dispose();
        Session.Dispose();
        Directory.Delete(_folder, recursive: true);
    }
}

public class DeskTests
{
    private const string Locations = """{"Records":[{"Id":1,"Name":"Central","WebAddress":"central"},{"Id":2,"Name":"Harbour","WebAddress":"harbour"}]}""";

    [AvaloniaFact]
    public void An_unconfigured_desk_opens_setup_without_cancel_and_a_configured_one_the_scan_screen()
    {
        using var fresh = new Desk(new FakeTelmera());
        var setup = Assert.IsType<SetupViewModel>(fresh.Main.CurrentPage);
        Assert.False(setup.CanCancel);
        Assert.True(setup.IsConfigureStep);

        using var configured = new Desk(new FakeTelmera(), Desk.Configured);
        Assert.IsType<ScanViewModel>(configured.Main.CurrentPage);
    }

    /// <summary>
    /// Registration succeeds at once. The first auth answers "not associated" and every later one
    /// succeeds, so setup is seen waiting before it moves on. Full URLs make the routes match only
    /// the address typed into setup.
    /// </summary>
    private static FakeTelmera AssociatingServer(string businesses)
    {
        // Shared across calls by the closure below, so ++auths == 1 holds only for the first auth
        // request.
        var auths = 0;
        return new FakeTelmera()
            .On("http://telmera.test/api/sys/registereddevices/register", """{"WasSuccessful":true}""")
            .On("http://telmera.test/api/sys/registereddevices/auth", _ => ++auths == 1
                ? FakeTelmera.Json("""{"WasSuccessful":false,"Message":"Device not associated"}""", System.Net.HttpStatusCode.BadRequest)
                : FakeTelmera.Json("""{"WasSuccessful":true,"Value":{"Email":"desk@telmera.test","Password":"pw"}}"""))
            .On("http://telmera.test/api/sys/businesses", businesses);
    }

    private static async Task<SetupViewModel> ContinueToTheStandIn(Desk desk)
    {
        var setup = Assert.IsType<SetupViewModel>(desk.Main.CurrentPage);
        // The option without a preset is the custom one, whose address fields are filled in next.
        setup.SelectedEnvironment = setup.EnvironmentOptions.Single(o => o.Preset is null);
        // Typed with a trailing slash; the saved address is expected without it.
        setup.ApiBaseUrl = "http://telmera.test/";
        setup.PublicDomain = "telmera.test";
        setup.AdminBaseUrl = "http://admin.telmera.test";
        // A blank name has to keep setup on the configure step with an error.
        setup.DeviceName = " ";

        await setup.ContinueCommand.ExecuteAsync(null);
        Assert.True(setup.IsConfigureStep);
        Assert.Contains("Give this desk a name", setup.ErrorText);

        setup.DeviceName = "Front desk";
        // Not awaited: the command keeps running through registration and the wait for
        // association, and the callers follow its progress by polling.
        _ = setup.ContinueCommand.ExecuteAsync(null);
        return setup;
    }

    [AvaloniaFact]
    public async Task Setup_registers_at_the_chosen_address_waits_for_the_association_and_takes_the_only_location()
    {
        var fake = AssociatingServer("""{"Records":[{"Id":1,"Name":"Central","WebAddress":"central"}]}""");
        using var desk = new Desk(fake);

        var setup = await ContinueToTheStandIn(desk);
        // Reached after the first auth answers "not associated".
        await Desk.Until(() => setup.IsWaitingForAssociation);
        Assert.Equal("Registered. Telmera is waiting for the association.", setup.StatusDetail);
        // The second auth succeeds, and with only one location, setup finishes without asking.
        await Desk.Until(() => desk.Main.CurrentPage is ScanViewModel);

        Assert.Contains("\"Name\":\"Front desk\"", fake.SentTo("/register").First());
        var saved = desk.Store.Load();
        Assert.Equal("http://telmera.test", saved.ApiBaseUrl);
        Assert.Equal(new DeviceCredentials("desk@telmera.test", "pw"), saved.Credentials);
        Assert.Equal("central", saved.BusinessWebAddress);
        Assert.True(saved.SetupCompleted);
    }

    [AvaloniaFact]
    public async Task Setup_says_so_when_Telmera_does_not_answer_the_registration()
    {
        using var desk = new Desk(new FakeTelmera().On("http://telmera.test/api/sys/registereddevices/register",
            _ => throw new TaskCanceledException("The request timed out.", new TimeoutException())));

        var setup = await ContinueToTheStandIn(desk);
        await Desk.Until(() => setup.HasError);

        // The error names the address that was used, followed by the exception's message.
        Assert.Equal("Cannot reach http://telmera.test: The request timed out.", setup.ErrorText);
        Assert.False(setup.IsWaitingForAssociation);
    }

    [AvaloniaFact]
    public async Task Setup_with_several_locations_asks_which_one()
    {
        using var desk = new Desk(AssociatingServer(Locations));

        var setup = await ContinueToTheStandIn(desk);
        // Given a longer deadline, because the desk goes through the association wait first.
        await Desk.Until(() => setup.IsChooseLocationStep, seconds: 20);
        Assert.Equal(["Central", "Harbour"], setup.Locations.Select(l => l.Name));

        setup.SelectedLocation = null;
        // With nothing selected, the command shows an error and setup stays where it is.
        setup.UseLocationCommand.Execute(null);
        Assert.Equal("Pick the location this desk checks customers into.", setup.ErrorText);

        setup.SelectedLocation = setup.Locations[1];
        setup.UseLocationCommand.Execute(null);
        Assert.IsType<ScanViewModel>(desk.Main.CurrentPage);
        Assert.Equal("harbour", desk.Store.Load().BusinessWebAddress);
    }

    [AvaloniaFact]
    public async Task A_card_on_the_reader_checks_its_customer_in_and_an_unknown_one_is_said_so()
    {
        using var card = new ReaderCardFile();
        var fake = new FakeTelmera()
            .On("central.telmera.test/api/public/checkin", request =>
                request.Content!.ReadAsStringAsync().Result.Contains("04A1B2C3")
                    ? FakeTelmera.Json("""{"WasSuccessful":true,"Value":{"FullName":"Ana Lee","CoworkerId":101,"AlreadyCheckedIn":false}}""")
                    : FakeTelmera.Json("""{"WasSuccessful":false,"Message":"Invalid card number","Errors":[{"Message":"INVALID_CARD_NUMBER"}]}""", System.Net.HttpStatusCode.BadRequest))
            .On("api/spaces/coworkers/101", """{"Id":101,"FullName":"Ana Lee","CompanyName":"Acme Ltd","Active":true}""");
        using var desk = new Desk(fake, Desk.Configured);
        var scan = Assert.IsType<ScanViewModel>(desk.Main.CurrentPage);
        await Desk.Until(() => scan.IsReaderConnected);
        Assert.Equal("Hold the customer's card on the reader", scan.Subtitle);

        card.Write("04A1B2C3 33");
        await Desk.Until(() => scan.IsResult);
        Assert.Equal("CHECKED IN", scan.Badge);
        // The greeting uses only the first word of FullName, so "Ana Lee" becomes "Ana".
        Assert.Equal("Welcome, Ana", scan.Title);
        Assert.Equal("Acme Ltd", scan.CustomerCompany);
        // Built from the admin address, followed by the coworker path and id 101.
        Assert.Equal("http://admin.telmera.test/ui/spaces/coworkers/101", scan.AdminUrl);

        // Dismissed first, so the next card produces a fresh result.
        scan.DismissCommand.Execute(null);
        card.Write("0A0B0C0D");
        await Desk.Until(() => scan.IsResult);
        Assert.Equal("UNKNOWN CARD", scan.Badge);
    }

    /// <summary>Holds every request until released, then hands it on.</summary>
    private sealed class HeldTransport(HttpMessageHandler inner, Task release) : DelegatingHandler(inner)
    {
        /// <summary>
        /// Every request waits for the release task, so a lookup stays in flight until the test
        /// completes that task.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            await release;
            return await base.SendAsync(request, ct);
        }
    }

    [AvaloniaFact]
    public async Task Settings_opened_during_a_lookup_cancel_back_to_a_scan_screen_that_takes_the_next_card()
    {
        using var card = new ReaderCardFile();
        var release = new TaskCompletionSource();
        var fake = new FakeTelmera().On("central.telmera.test/api/public/checkin",
            """{"WasSuccessful":false,"Message":"Invalid card number","Errors":[{"Message":"INVALID_CARD_NUMBER"}]}""", System.Net.HttpStatusCode.BadRequest);
        using var desk = new Desk(new HeldTransport(fake, release.Task), Desk.Configured);
        var scan = Assert.IsType<ScanViewModel>(desk.Main.CurrentPage);
        await Desk.Until(() => scan.IsReaderConnected);
        card.Write("04A1B2C3");
        // The check-in request is being held, so the scan screen stays in its scanning state.
        await Desk.Until(() => scan.IsScanning);

        scan.OpenSettingsCommand.Execute(null);
        var setup = Assert.IsType<SetupViewModel>(desk.Main.CurrentPage);
        Assert.True(setup.CanCancel);
        // Released only after settings are open, so the lookup ends while the scan screen is
        // hidden.
        release.SetResult();
        // A request to registereddevices/log is taken as the sign that the lookup has finished. No
        // route matches it, so the fake answers 404.
        await Desk.Until(() => fake.SentTo("registereddevices/log").Any());
        // Runs what the finished lookup queued to the UI thread before setup is cancelled.
        Dispatcher.UIThread.RunJobs();
        setup.CancelCommand.Execute(null);

        // Cancel returns to the same scan instance, which is idle rather than showing the result
        // that arrived in the meantime.
        Assert.Same(scan, desk.Main.CurrentPage);
        Assert.True(scan.IsIdle);
        card.Write("0A0B0C0D");
        await Desk.Until(() => scan.IsResult);
        Assert.Equal("UNKNOWN CARD", scan.Badge);
    }

    [AvaloniaFact]
    public void The_sounds_toggle_switches_sounds_at_once_and_is_kept()
    {
        using var desk = new Desk(new FakeTelmera(), Desk.Configured);
        var scan = Assert.IsType<ScanViewModel>(desk.Main.CurrentPage);

        // Setting the toggle alone, with no save step, must reach both the session's sounds and
        // the saved file.
        scan.SoundsEnabled = false;

        Assert.False(desk.Session.Sounds.Enabled);
        Assert.False(desk.Store.Load().SoundsEnabled);
    }
}
