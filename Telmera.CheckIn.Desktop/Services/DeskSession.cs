using System.Net.Http;
using Telmera.CheckIn.Core.CheckIn;
using Telmera.CheckIn.Core.Reader;
using Telmera.CheckIn.Core.Settings;
using Telmera.CheckIn.Core.Telmera;

namespace Telmera.CheckIn.Desktop.Services;

/// <summary>
/// The running desk: its settings and the parts that act on them (Telmera, the check-in coordinator,
/// the reader, sounds, the desktop and updates), shared by the screens.
/// </summary>
public sealed class DeskSession : IDisposable
{
    private readonly SettingsStore _store;
    private readonly HttpClient _http;

    /// <param name="transport">The HTTP handler to send through; the system's when null.</param>
    public DeskSession(SettingsStore store, AppSettings settings, HttpMessageHandler? transport = null)
    {
        _store = store;
        Settings = settings;
        _http = transport is null ? new HttpClient() : new HttpClient(transport);
        Api = new TelmeraApiClient(_http, settings.Environment)
        {
            // A set-up desk is authenticated from the start.
            Credentials = settings.Credentials,
            ReauthenticateAsync = ReauthenticateAsync,
        };
        Coordinator = new CheckInCoordinator(Api, () => Settings);
        Reader = new UfrReader(() => Settings.ReaderPort);
        Sounds = new SoundService { Enabled = settings.SoundsEnabled };
        Updates = new UpdateService(settings.UpdateFeedUrl);
    }

    public AppSettings Settings { get; }
    public TelmeraApiClient Api { get; }
    public CheckInCoordinator Coordinator { get; }
    public IUfrReader Reader { get; }
    public ISoundService Sounds { get; }
    public DesktopService Desktop { get; } = new();
    public UpdateService Updates { get; }

    /// <summary>Saves the settings and hands the saved environment and sound choice on.</summary>
    public void SaveSettings()
    {
        _store.Save(Settings);
        Api.Environment = Settings.Environment;
        Sounds.Enabled = Settings.SoundsEnabled;
    }

    private async Task<bool> ReauthenticateAsync(CancellationToken ct)
    {
        var auth = await Api.AuthenticateDeviceAsync(Settings.DeviceId, Settings.DeviceKey ?? string.Empty, ct).ConfigureAwait(false);
        if (!auth.IsAuthenticated)
            return false;

        Settings.Credentials = auth.Credentials;
        SaveSettings();
        return true;
    }

    public void Dispose()
    {
        Reader.Dispose();
        _http.Dispose();
    }
}
