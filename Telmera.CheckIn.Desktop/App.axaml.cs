/*
 * At startup in a desktop lifetime, loads the settings and saves them back when
 * EnvironmentPolicy.EnforceProduction returns true. It then builds the shared DeskSession and the
 * main window's view model and disposes both when the app exits.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Telmera.CheckIn.Core.Settings;
using Telmera.CheckIn.Desktop.Services;
using Telmera.CheckIn.Desktop.ViewModels;
using Telmera.CheckIn.Desktop.Views;

namespace Telmera.CheckIn.Desktop;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var store = new SettingsStore(development: AppRuntime.IsDevelopment);
            var settings = store.Load();
            if (EnvironmentPolicy.EnforceProduction(settings, AppRuntime.AllEnvironments))
                store.Save(settings);

            var session = new DeskSession(store, settings);
            var main = new MainViewModel(session);
            desktop.MainWindow = new MainWindow { DataContext = main };
            desktop.Exit += (_, _) =>
            {
                // The view model is disposed before the session whose reader and HTTP client it
                // was built on.
                main.Dispose();
                session.Dispose();
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
