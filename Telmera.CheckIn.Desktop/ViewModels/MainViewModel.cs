/*
 * Picks the first page from saved desk settings, then switches CurrentPage between a reused scan
 * page and a setup page rebuilt on each visit, deactivating the page that is leaving.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Telmera.CheckIn.Desktop.Services;

namespace Telmera.CheckIn.Desktop.ViewModels;

/// <summary>
/// Root view model — decides between Setup and Scan on boot, and owns page navigation.
/// </summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
	private readonly DeskSession _session;
	private ScanViewModel? _scan;
	private SetupViewModel? _setup;

	[ObservableProperty] private object? _currentPage;

	public MainViewModel(DeskSession session)
	{
		_session = session;

		var settings = session.Settings;
		// All three conditions must hold; otherwise setup opens with cancel disabled, since no
		// scan page exists yet to return to.
		if (settings.SetupCompleted && settings.Credentials != null && settings.HasBusiness)
			ShowScan();
		else
			ShowSetup(canCancel: false);
	}

	public void ShowScan()
	{
		_setup?.Deactivate();
		_setup = null;
		// Built once and kept across setup visits; only Activate reruns.
		_scan ??= new ScanViewModel(_session, this);
		_scan.Activate();
		CurrentPage = _scan;
	}

	public void ShowSetup(bool canCancel)
	{
		_scan?.Deactivate();
		_setup = new SetupViewModel(_session, this, canCancel);
		CurrentPage = _setup;
	}

	public void Dispose()
	{
		_setup?.Deactivate();
		_scan?.Deactivate();
	}
}
