using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace Telmera.CheckIn.Desktop.Services;

/// <summary>The system browser and the clipboard, through the main window.</summary>
public sealed class DesktopService
{
    private static Avalonia.Controls.Window? MainWindow =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    public async Task OpenUrlAsync(string url)
    {
        if (MainWindow is { } window && Uri.TryCreate(url, UriKind.Absolute, out var uri))
            await window.Launcher.LaunchUriAsync(uri);
    }

    /// <returns>False when there is no clipboard to copy to.</returns>
    public async Task<bool> CopyToClipboardAsync(string text)
    {
        if (MainWindow?.Clipboard is not { } clipboard)
            return false;

        await clipboard.SetTextAsync(text);
        return true;
    }
}
