using System.Windows;
using System.Windows.Media;

namespace VelnoVik.Wpf.About;

public partial class AboutWindow : Window
{
    /// <param name="appVersion">App version string, e.g. "1.5". Shown in the version footer.</param>
    /// <param name="appSlug">App's kebab-case slug, e.g. "diff-compare". Drives the Terms/Privacy links.</param>
    /// <param name="panelBackground">Optional canvas fill brush. Defaults to transparent.</param>
    /// <param name="textForeground">Optional primary text colour. Defaults to near-black.</param>
    /// <param name="mutedForeground">Optional muted text colour. Defaults to mid-grey.</param>
    /// <param name="accentBrush">Optional accent brush. Defaults to royal blue.</param>
    public AboutWindow(string appVersion, string appSlug,
        Brush? panelBackground = null,
        Brush? textForeground = null,
        Brush? mutedForeground = null,
        Brush? accentBrush = null)
    {
        // Must come first, because the named About control is only assigned here.
        InitializeComponent();

        // Setting AppSlug fires the control's callback, which builds the Terms and Privacy URLs
        // right away.
        About.AppVersion = appVersion;
        About.AppSlug = appSlug;

        // Null arguments leave the control's defaults. The overrides must come before the
        // Background copy below, which reads the final brush.
        if (panelBackground is not null) About.PanelBackground = panelBackground;
        if (textForeground is not null) About.TextForeground = textForeground;
        if (mutedForeground is not null) About.MutedForeground = mutedForeground;
        if (accentBrush is not null) About.AccentBrush = accentBrush;

        // Hand the window the same background as its contents so the chrome reads as one colour.
        Background = About.PanelBackground;
    }
}
