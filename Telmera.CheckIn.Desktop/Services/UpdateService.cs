using Velopack;

namespace Telmera.CheckIn.Desktop.Services;

/// <summary>
/// Checks the update feed every few hours and downloads a new version, which waits for a restart.
/// Only an installed desk checks; a run from the build checks nothing.
/// </summary>
public sealed class UpdateService
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(4);
    private readonly UpdateManager _manager;
    private Timer? _timer;
    private VelopackAsset? _ready;

    public UpdateService(string feedUrl) => _manager = new UpdateManager(feedUrl);

    /// <summary>Raised, from a background thread, when <see cref="ReadyVersion"/> changes.</summary>
    public event Action? StateChanged;

    /// <summary>The version downloaded and waiting for a restart; null when none.</summary>
    public string? ReadyVersion => _ready?.Version.ToString();

    public void Start()
    {
        if (_timer is not null || !_manager.IsInstalled)
            return;

        _ready = _manager.UpdatePendingRestart;
        _timer = new Timer(_ => _ = CheckAsync(), null, TimeSpan.Zero, CheckInterval);
    }

    /// <returns>False when no update waits; otherwise the desk exits into the update.</returns>
    public bool RestartToApply()
    {
        if (_ready is null)
            return false;

        _manager.ApplyUpdatesAndRestart(_ready);
        return true;
    }

    private async Task CheckAsync()
    {
        try
        {
            var update = await _manager.CheckForUpdatesAsync().ConfigureAwait(false);
            if (update is null)
                return;

            await _manager.DownloadUpdatesAsync(update).ConfigureAwait(false);
            _ready = update.TargetFullRelease;
            StateChanged?.Invoke();
        }
        catch
        {
            // An unreachable feed is tried again at the next check.
        }
    }
}
