using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Llamp.Audio;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Llamp.Controls;

/// <summary>
/// Video visualizer window — Butterchurn (MilkDrop) rendered inside a WebView2 control.
/// The window owns its own chrome (title bar) and an independent window state, so the
/// fullscreen toggle only affects this window, never the main player.
/// </summary>
public partial class VisualizerWindow : Window
{
    /// <summary>
    /// Pages are served from this host name, mapped onto the local asset folder, so they load over
    /// https rather than from file paths.
    /// </summary>
    private const string VirtualHost = "llamp.visualizer";

    private readonly SpectrumAnalyzer _spectrum;
    /// <summary>
    /// Both buffers hold 512 bins; the pump copies one magnitude per byte, so they must stay the
    /// same length.
    /// </summary>
    private readonly float[] _mags = new float[SpectrumAnalyzer.BinCount];
    private readonly byte[] _bytes = new byte[SpectrumAnalyzer.BinCount];

    private bool _pageReady;
    private bool _closed;

    private bool _isFullscreen;
    private bool _titleRevealedByMouse;
    private DateTime _mouseLeftTopAt = DateTime.MinValue;
    private readonly DispatcherTimer _revealTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(100),
    };
    private DateTime _mouseLeftBottomAt = DateTime.MinValue;
    private bool _bottomShown;

    /// <summary>
    /// MainWindow this visualizer was opened from. Preset vote events are posted
    /// back to it via <see cref="MainWindow.SetPresetWeight"/>.
    /// </summary>
    private readonly MainWindow _owner;

    // Magnitudes are sqrt-compressed and multiplied by this gain before being
    // clamped into the byte range sent to the page.
    private const float MagScale = 120f;

    // Spectrum is sampled and posted to the page roughly 60 times a second.
    private readonly DispatcherTimer _pump = new() { Interval = TimeSpan.FromMilliseconds(16) };

    public VisualizerWindow(MainWindow owner)
    {
        // Setting Owner keeps this window above the main player and ties its lifetime to it,
        // without making it topmost.
        Owner = owner; // keep the visualizer above the main window (not always-on-top)
        _owner = owner;
        _spectrum = owner.Spectrum;
        InitializeComponent();
        Icon = owner.Icon;
        _pump.Tick += Pump_Tick;
        _revealTimer.Tick += Reveal_Tick;
        PreviewKeyDown += Window_PreviewKeyDown;
        // WebView2 setup needs a live window handle, so it starts on Loaded rather than in the
        // constructor.
        Loaded += async (_, _) => await InitWebViewAsync();
        Closed += OnClosed;
    }

    private async Task InitWebViewAsync()
    {
        try
        {
            // The default user-data folder sits next to the running exe, which is
            // read-only when installed under Program Files -- keep it in LocalAppData.
            var udf = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LLamp", "WebView2");
            // If the folder cannot be created, the catch leaves CreationProperties unset and
            // WebView2 uses its default folder.
            System.IO.Directory.CreateDirectory(udf);
            // CreationProperties is read only when the core is first created, so it must be set
            // before EnsureCoreWebView2Async.
            Web.CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = udf };
        }
        catch { /* fall back to the default folder */ }

        try
        {
            // Default environment (backed by the installed Microsoft Edge
            // WebView2 Runtime).
            await Web.EnsureCoreWebView2Async();
        }
        catch (Exception ex)
        {
            ShowStatus("WebView2 is not available",
                "The Microsoft Edge WebView2 Runtime is required for the visualiser.\n" +
                "Install it from microsoft.com/edge/webview2, then reopen the visualiser.\n\n" +
                $"({ex.Message})");
            DiagnosticsLog.Warn("VIS", $"WebView2 init failed: {ex.Message}");
            return;
        }

        // The window may have been closed while the await was pending; touching the disposed
        // control afterwards would throw.
        if (_closed) return;

        var core = Web.CoreWebView2;
        var root = System.IO.Path.Combine(AppContext.BaseDirectory, "webview", "visualizer");
        if (!System.IO.File.Exists(System.IO.Path.Combine(root, "index.html")))
        {
            ShowStatus("Visualiser assets missing",
                $"Could not find the visualiser web assets at:\n{root}");
            DiagnosticsLog.Warn("VIS", $"assets not found at {root}");
            return;
        }

        // Allow mode lets the page fetch any file under root through the virtual host.
        core.SetVirtualHostNameToFolderMapping(VirtualHost, root,
            CoreWebView2HostResourceAccessKind.Allow);

        var settings = core.Settings;
        settings.AreDefaultContextMenusEnabled = false;
        settings.AreDevToolsEnabled = false;
        settings.IsZoomControlEnabled = false;
        // Browser accelerator keys are off so keys such as F11 are not handled by the browser
        // itself; the page forwards them as keydown messages instead.
        settings.AreBrowserAcceleratorKeysEnabled = false;

        core.WebMessageReceived += Core_WebMessageReceived;
        core.NavigationCompleted += (_, e) =>
        {
            // A failed navigation leaves _pageReady false, so the pump never posts into a page
            // that is not there.
            _pageReady = e.IsSuccess;
            if (e.IsSuccess)
            {
                // Theme and weights are sent only after navigation succeeds; messages posted
                // before the page loads would be lost.
                _pump.Start();
                SendTheme();
                SendWeights();
                // The reveal timer drives both the top-edge and bottom-edge hover logic, and it
                // starts only once the page can receive bottomBar messages.
                _revealTimer.Start();
            }
            else
            {
                ShowStatus("Visualiser failed to load", "The Butterchurn page did not load.");
            }
        };

        core.Navigate($"https://{VirtualHost}/index.html");
    }

    private void Pump_Tick(object? sender, EventArgs e)
    {
        // Ticks can still arrive after close or before the page is ready, so both flags are
        // checked first.
        if (!_pageReady || _closed) return;
        var core = Web.CoreWebView2;
        if (core == null) return;

        _spectrum.CopyMagnitudes(_mags);
        for (int i = 0; i < _bytes.Length; i++)
        {
            // The square root lifts quiet bins. For example, a magnitude of 0.25 gives 0.5 × 120 =
            // 60, and any magnitude of (255/120)² ≈ 4.5 or more saturates at 255.
            float v = MathF.Sqrt(_mags[i]) * MagScale;
            // The clamp order keeps NaN at 0, because NaN fails both comparisons and the cast
            // would otherwise be undefined.
            _bytes[i] = v <= 0 ? (byte)0 : v >= 255 ? (byte)255 : (byte)v;
        }

        // Bytes are sent as one Base64 string, which keeps each frame a single small text message.
        try { core.PostWebMessageAsString(Convert.ToBase64String(_bytes)); }
        catch { /* webview torn down mid-tick */ }
    }

    private void Core_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            var raw = e.WebMessageAsJson;
            DiagnosticsLog.Debug("VIS", $"page->host: {raw}");
            // Any parse or type error drops to the catch below, so a bad page message never
            // reaches the owner.
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (!root.TryGetProperty("type", out var typeEl)) return;

            switch (typeEl.GetString())
            {
                case "keydown":
                    if (!root.TryGetProperty("key", out var keyEl)) break;
                    switch (keyEl.GetString())
                    {
                        case "F11":
                            ToggleFullscreen();
                            break;
                        // Escape is acted on only in fullscreen; otherwise it falls through and is
                        // ignored.
                        case "Escape" when _isFullscreen:
                            ExitFullscreen();
                            break;
                    }
                    break;
                case "vote":
                    if (root.TryGetProperty("name", out var nameEl) &&
                        root.TryGetProperty("weight", out var weightEl))
                    {
                        var name = nameEl.GetString();
                        // Votes with an empty name or a non-numeric weight are dropped silently.
                        if (!string.IsNullOrEmpty(name) && weightEl.TryGetDouble(out var w))
                            _owner.SetPresetWeight(name, w);
                    }
                    break;
            }
        }
        catch { /* malformed message from page; ignore */ }
    }

    /// <summary>
    /// Post a JSON control message (object root) to the page.
    /// </summary>
    private void PostControl(object msg)
    {
        var core = Web.CoreWebView2;
        if (core == null) return;
        try { core.PostWebMessageAsJson(JsonSerializer.Serialize(msg)); }
        catch { /* webview torn down mid-send */ }
    }

    private void SendTheme()
    {
        var theme = new
        {
            type = "theme",
            fgSpectrum = BrushHex("Skin.Icon.Foreground", "#4ea1ff"),
            fgScope = BrushHex("Skin.Foreground", "#cfe8ff"),
            bg = BrushRgba("Skin.Panel.Background", "rgba(12,16,22,0.90)", 0.92),
        };
        PostControl(theme);
    }

    private void SendWeights()
    {
        var weights = _owner.GetPresetWeightsCopy();
        PostControl(new { type = "weights", weights });
    }

    private string BrushHex(string key, string fallback)
    {
        return TryGetColor(key, out var c)
            ? $"#{c.R:X2}{c.G:X2}{c.B:X2}"
            : fallback;
    }

    private string BrushRgba(string key, string fallback, double alpha)
    {
        if (!TryGetColor(key, out var c)) return fallback;
        // The invariant culture forces a dot as the decimal separator, so CSS parses 0.92 even
        // under comma locales.
        return $"rgba({c.R},{c.G},{c.B},{alpha.ToString(CultureInfo.InvariantCulture)})";
    }

    private bool TryGetColor(string key, out Color color)
    {
        try
        {
            // Only solid brushes have a single colour; gradients and missing keys fall back to the
            // default.
            if (TryFindResource(key) is SolidColorBrush b)
            {
                color = b.Color;
                return true;
            }
        }
        catch { }
        color = default;
        return false;
    }

    private void ShowStatus(string title, string body)
    {
        StatusTitle.Text = title;
        StatusBody.Text = body;
        StatusPanel.Visibility = Visibility.Visible;
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // This flag is set first so any async init continuation or tick already queued bails out
        // before touching the disposed control.
        _closed = true;
        _pump.Stop();
        _pump.Tick -= Pump_Tick;
        _revealTimer.Stop();
        try
        {
            if (Web.CoreWebView2 != null)
                Web.CoreWebView2.WebMessageReceived -= Core_WebMessageReceived;
            Web.Dispose();
        }
        catch { }
    }

    // ── Window state / fullscreen ─────────────────────────

    private void Window_StateChanged(object? sender, EventArgs e)
    {
        if (WindowState == WindowState.Maximized)
        {
            // A maximized borderless window extends past the screen by the frame width, so the
            // border is inset by that amount to keep its edge visible.
            double inset = SystemParameters.ResizeFrameVerticalBorderWidth
                         + SystemParameters.FixedFrameVerticalBorderWidth;
            RootBorder.Margin = new Thickness(inset);
            RootBorder.CornerRadius = new CornerRadius(0);
            RootBorder.BorderThickness = new Thickness(0);
            TitleMaxIcon.Data = (Geometry)Resources["IcoTitleRestore"];
        }
        else
        {
            RootBorder.Margin = new Thickness(0);
            RootBorder.CornerRadius = new CornerRadius(8);
            RootBorder.BorderThickness = new Thickness(1);
            TitleMaxIcon.Data = (Geometry)Resources["IcoTitleMax"];

            // Leaving fullscreen by other means (Win+DownArrow, taskbar, snap…)
            // should restore the title bar too — Escape handles the in-app path.
            if (_isFullscreen)
            {
                _isFullscreen = false;
                _titleRevealedByMouse = false;
                _mouseLeftTopAt = DateTime.MinValue;
                TitleBar.Visibility = Visibility.Visible;
            }
        }
    }

    private void TitleChooser_Click(object sender, RoutedEventArgs e)
        => PostControl(new { type = "toggleChooser" });

    private void TitleMinimize_Click(object sender, RoutedEventArgs e)
        => WindowState = WindowState.Minimized;

    private void TitleMaximize_Click(object sender, RoutedEventArgs e)
    {
        // While fullscreen, the maximize/restore button exits fullscreen.
        if (_isFullscreen)
            ExitFullscreen();
        else
            WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
    }

    private void TitleClose_Click(object sender, RoutedEventArgs e) => Close();

    private void ToggleFullscreen()
    {
        if (_isFullscreen)
            ExitFullscreen();
        else
            EnterFullscreen();
    }

    private void EnterFullscreen()
    {
        _isFullscreen = true;
        _titleRevealedByMouse = false;
        _mouseLeftTopAt = DateTime.MinValue;
        TitleBar.Visibility = Visibility.Collapsed;
        // The title bar is collapsed before maximizing, so the later StateChanged sees
        // _isFullscreen already set and does not undo it.
        WindowState = WindowState.Maximized;
    }

    private void ExitFullscreen()
    {
        _isFullscreen = false;
        _titleRevealedByMouse = false;
        _mouseLeftTopAt = DateTime.MinValue;
        TitleBar.Visibility = Visibility.Visible;
        // The flags are cleared before WindowState changes, so StateChanged finds _isFullscreen
        // false and skips its own reset.
        WindowState = WindowState.Normal;
    }

    private void Reveal_Tick(object? sender, EventArgs e)
    {
        if (_closed) { _revealTimer.Stop(); return; }
        if (!GetCursorPos(out var pt)) return;
        Point wp;
        // PointFromScreen throws when there is no presentation source, for example while the
        // window is closing.
        try { wp = PointFromScreen(new Point(pt.X, pt.Y)); }
        catch { return; } // window not connected to a presentation source
        UpdateTopReveal(wp);
        UpdateBottomReveal(wp);
    }

    // Top-edge reveal (fullscreen only): the title bar appears when the cursor is in
    // the top 40px and hides again once the cursor has been away for 2 s.
    private void UpdateTopReveal(Point wp)
    {
        if (!_isFullscreen) return;
        if (wp.Y >= 0 && wp.Y <= 40)
        {
            _mouseLeftTopAt = DateTime.MinValue;
            if (!_titleRevealedByMouse)
            {
                TitleBar.Visibility = Visibility.Visible;
                _titleRevealedByMouse = true;
            }
        }
        else if (_titleRevealedByMouse)
        {
            if (_mouseLeftTopAt == DateTime.MinValue)
                _mouseLeftTopAt = DateTime.UtcNow;
            // The first tick outside the strip records the time, and the bar hides 2 s later.
            // Returning to the strip resets the timer.
            if ((DateTime.UtcNow - _mouseLeftTopAt).TotalSeconds >= 2.0)
            {
                TitleBar.Visibility = Visibility.Collapsed;
                _titleRevealedByMouse = false;
                _mouseLeftTopAt = DateTime.MinValue;
            }
        }
    }

    // Bottom-edge reveal: shows the page's bottom bar when the cursor
    // approaches the bottom 64 pixels of the window, with the same
    // 2 s hide delay as the top strip above.
    private void UpdateBottomReveal(Point wp)
    {
        const double RevealZone = 64;
        // There is no lower bound on Y, so a cursor above the window still counts as inside if X
        // is in range; only the bottom strip test then decides.
        bool inWindow = wp.X >= 0 && wp.X <= ActualWidth && wp.Y <= ActualHeight;
        if (inWindow && wp.Y >= ActualHeight - RevealZone)
        {
            _mouseLeftBottomAt = DateTime.MinValue;
            if (!_bottomShown)
            {
                // The show message is posted once per entry, not on every 100 ms tick.
                PostControl(new { type = "bottomBar", show = true });
                _bottomShown = true;
            }
        }
        else if (_bottomShown)
        {
            if (_mouseLeftBottomAt == DateTime.MinValue)
                _mouseLeftBottomAt = DateTime.UtcNow;
            if ((DateTime.UtcNow - _mouseLeftBottomAt).TotalSeconds >= 2.0)
            {
                PostControl(new { type = "bottomBar", show = false });
                _bottomShown = false;
                _mouseLeftBottomAt = DateTime.MinValue;
            }
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The page also forwards its own keydown as `{type:'keydown'}` for F11/Escape.
        if (e.Key == Key.F11)
        {
            // This also fires when the WebView does not have focus; when it does, the page sends
            // the same key as a message.
            ToggleFullscreen();
            e.Handled = true;
        }
        else if (e.Key == Key.L)
        {
            // Preset chooser toggle — the same action the title bar's ▤ button performs.
            PostControl(new { type = "toggleChooser" });
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && _isFullscreen)
        {
            ExitFullscreen();
            e.Handled = true;
        }
        // Everything else is left unhandled.
    }

    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT pt);
    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
}
