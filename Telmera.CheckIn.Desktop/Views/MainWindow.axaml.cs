using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Telmera.CheckIn.Desktop.ViewModels;

namespace Telmera.CheckIn.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Names a folder; when set, the window saves a PNG of its content each time the visible state
    /// changes.
    /// </summary>
    private const string ScreenshotDirectoryVariable = "TELMERA_CHECKIN_SCREENSHOT_DIR";
    /// <summary>
    /// Expected as WIDTHxHEIGHT: "1280X800" is lowercased to "1280x800" and split into "1280" and
    /// "800".
    /// </summary>
    private const string WindowSizeVariable = "TELMERA_CHECKIN_WINDOW_SIZE";
    private DispatcherTimer? _screenshotTimer;
    /// <summary>
    /// Signature of the state most recently captured, so an unchanged screen is never saved twice.
    /// </summary>
    private string? _lastScreenshotSignature;
    /// <summary>
    /// Signature seen on the previous tick that still awaits confirmation before a capture.
    /// </summary>
    private string? _pendingScreenshotSignature;

    public MainWindow()
    {
        InitializeComponent();
        ApplyWindowSizeVariable();
        Opened += OnOpened;
    }

    private void ApplyWindowSizeVariable()
    {
        var value = Environment.GetEnvironmentVariable(WindowSizeVariable);
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        var parts = value.ToLowerInvariant().Split('x');
        // Malformed values, or sizes below 600x400, are ignored and the default size is kept.
        if (parts.Length == 2
            && int.TryParse(parts[0], out var width)
            && int.TryParse(parts[1], out var height)
            && width >= 600
            && height >= 400)
        {
            Width = width;
            Height = height;
            // A valid size also locks resizing so the layout stays fixed.
            CanResize = false;
        }
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        var directory = Environment.GetEnvironmentVariable(ScreenshotDirectoryVariable);
        if (string.IsNullOrWhiteSpace(directory))
        {
            return;
        }

        // Succeeds when the folder already exists.
        Directory.CreateDirectory(directory);
        // Polls once per second on the UI thread, where the content can be rendered.
        _screenshotTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _screenshotTimer.Tick += (_, _) => CaptureIfChanged(directory);
        _screenshotTimer.Start();
    }

    private void CaptureIfChanged(string directory)
    {
        // Skips content not laid out yet, since the bitmap needs at least one pixel each way.
        if (Content is not Control content
            || content.Bounds.Width < 1
            || content.Bounds.Height < 1)
        {
            return;
        }

        var signature = DescribeVisualState(content);
        if (signature == _lastScreenshotSignature)
        {
            return;
        }

        // A new signature must appear on two consecutive ticks: A is stored as pending on one tick
        // and captured on the next, so transient states are not saved.
        if (signature != _pendingScreenshotSignature)
        {
            _pendingScreenshotSignature = signature;
            return;
        }

        // Recorded before rendering so a failing capture is not retried every second.
        _lastScreenshotSignature = signature;

        try
        {
            using var bitmap = new RenderTargetBitmap(
                new PixelSize((int)content.Bounds.Width, (int)content.Bounds.Height),
                new Avalonia.Vector(96, 96));
            bitmap.Render(content);
            var path = Path.Combine(directory, $"{DateTime.Now:HHmmss}-{SafeName(signature)}.png");
            bitmap.Save(path);
        }
        catch
        {
            // Screenshot automation is diagnostic only; UI rendering must not depend on it.
        }
    }

    private static string DescribeVisualState(Control content)
    {
        // Uses the current page of a MainViewModel; otherwise the data context itself.
        var viewModel = (content.DataContext as MainViewModel)?.CurrentPage
                        ?? content.DataContext;

        if (viewModel is ScanViewModel scan)
        {
            return $"scan-{scan.State}-{scan.Badge}-{scan.Title}-{scan.ReaderStatusText}".ToLowerInvariant();
        }

        if (viewModel is SetupViewModel setup)
        {
            return $"setup-{setup.Step}-{setup.StatusTitle}-{setup.StatusDetail}-{setup.ErrorText}".ToLowerInvariant();
        }

        // Other view models are identified only by type name, and a missing one by "none".
        return viewModel?.GetType().Name ?? "none";
    }

    private static string SafeName(string signature)
    {
        // Every character that is not a letter or digit becomes '-', and the result is cut to 60
        // characters.
        var safe = new string(signature.Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());
        return safe.Length <= 60 ? safe : safe[..60];
    }
}
