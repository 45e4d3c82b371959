using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace VelnoVik.Wpf.About;

public partial class VelnoVikAboutControl
{
    private const string VelnoVikUrl = "https://apps.example";

    /// <summary>
    /// Empty by default; a blank slug is ignored by OnSlugChanged, so the link URLs stay as they
    /// were and empty links open nothing.
    /// </summary>
    public static readonly DependencyProperty AppSlugProperty =
        DependencyProperty.Register(
            nameof(AppSlug), typeof(string), typeof(VelnoVikAboutControl),
            new PropertyMetadata(string.Empty, OnSlugChanged));

    public static readonly DependencyProperty AppVersionProperty =
        DependencyProperty.Register(
            nameof(AppVersion), typeof(string), typeof(VelnoVikAboutControl),
            new PropertyMetadata(string.Empty, OnFooterChanged));

    public static readonly DependencyProperty TosUrlProperty =
        DependencyProperty.Register(
            nameof(TosUrl), typeof(string), typeof(VelnoVikAboutControl),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty PrivacyUrlProperty =
        DependencyProperty.Register(
            nameof(PrivacyUrl), typeof(string), typeof(VelnoVikAboutControl),
            new PropertyMetadata(string.Empty));

    // ─── Theme brushes ─────────────────────────────────────────────────────────
    // Let the host pass its active theme brushes through. Defaults: transparent
    // panel, near-black text, mid-grey muted, royal blue accent.

    public static readonly DependencyProperty PanelBackgroundProperty =
        DependencyProperty.Register(
            nameof(PanelBackground), typeof(Brush), typeof(VelnoVikAboutControl),
            new PropertyMetadata(Brushes.Transparent));

    public static readonly DependencyProperty TextForegroundProperty =
        DependencyProperty.Register(
            nameof(TextForeground), typeof(Brush), typeof(VelnoVikAboutControl),
            new PropertyMetadata(new SolidColorBrush(Color.FromRgb(0x20, 0x20, 0x20))));

    /// <summary>
    /// Changing this rebuilds the footers because the mail link copies the brush when it is created
    /// instead of binding to it.
    /// </summary>
    public static readonly DependencyProperty MutedForegroundProperty =
        DependencyProperty.Register(
            nameof(MutedForeground), typeof(Brush), typeof(VelnoVikAboutControl),
            new PropertyMetadata(new SolidColorBrush(Color.FromRgb(0x77, 0x77, 0x77)), OnFooterChanged));

    public static readonly DependencyProperty AccentBrushProperty =
        DependencyProperty.Register(
            nameof(AccentBrush), typeof(Brush), typeof(VelnoVikAboutControl),
            new PropertyMetadata(new SolidColorBrush(Color.FromRgb(0x2F, 0x6F, 0xED))));

    public VelnoVikAboutControl()
    {
        InitializeComponent();
        // Loaded can fire more than once, for example after re-parenting, and each time rebuilds
        // the footer content from scratch.
        Loaded += (_, _) =>
        {
            RefreshTagline();
            RefreshFooters();
        };
    }

    public string AppSlug
    {
        get => (string)GetValue(AppSlugProperty);
        set => SetValue(AppSlugProperty, value);
    }

    private static void OnSlugChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not VelnoVikAboutControl control) return;
        // Clearing the slug leaves the previously built URLs in place.
        if (e.NewValue is not string slug || string.IsNullOrWhiteSpace(slug)) return;
        control.TosUrl = AboutContent.BuildTosUrl(slug);
        control.PrivacyUrl = AboutContent.BuildPrivacyUrl(slug);
    }

    public string AppVersion
    {
        get => (string)GetValue(AppVersionProperty);
        set => SetValue(AppVersionProperty, value);
    }

    public string TosUrl
    {
        get => (string)GetValue(TosUrlProperty);
        set => SetValue(TosUrlProperty, value);
    }

    public string PrivacyUrl
    {
        get => (string)GetValue(PrivacyUrlProperty);
        set => SetValue(PrivacyUrlProperty, value);
    }

    public Brush PanelBackground
    {
        get => (Brush)GetValue(PanelBackgroundProperty);
        set => SetValue(PanelBackgroundProperty, value);
    }

    public Brush TextForeground
    {
        get => (Brush)GetValue(TextForegroundProperty);
        set => SetValue(TextForegroundProperty, value);
    }

    public Brush MutedForeground
    {
        get => (Brush)GetValue(MutedForegroundProperty);
        set => SetValue(MutedForegroundProperty, value);
    }

    public Brush AccentBrush
    {
        get => (Brush)GetValue(AccentBrushProperty);
        set => SetValue(AccentBrushProperty, value);
    }

    /// <summary>
    /// The cast is valid because both properties using this callback are registered on this control
    /// type.
    /// </summary>
    private static void OnFooterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((VelnoVikAboutControl)d).RefreshFooters();
    }

    private void RefreshTagline()
    {
        if (TaglineText is null) return;
        TaglineText.Text = AboutContent.Tagline;
    }

    private void RefreshFooters()
    {
        // Returns when the named elements do not exist yet; the Loaded handler repeats the refresh
        // later.
        if (CopyrightText is null || VersionText is null) return;

        var year = DateTime.Now.Year;
        var start = AboutContent.CopyrightYearStart;
        // For example, a start of 2021 in 2024 gives "2021–2024", while a start of 2024 or later
        // gives just "2024".
        var years = start < year ? $"{start}–{year}" : $"{year}";
        var name = AboutContent.CopyrightHolder;

        var nameLink = new Hyperlink(new Run(name))
        {
            NavigateUri = new Uri("mailto:" + AboutContent.CopyrightEmail),
            Foreground = MutedForeground,
            TextDecorations = null
        };
        // A Hyperlink outside a navigation host does not open its target itself, so the mailto URI
        // goes through the shell here and the event is marked handled.
        nameLink.RequestNavigate += (_, e) =>
        {
            OpenUrl(e.Uri.AbsoluteUri);
            e.Handled = true;
        };
        // The link is drawn without an underline at rest and underlined only while the pointer is
        // over it.
        nameLink.MouseEnter += (_, _) => nameLink.TextDecorations = TextDecorations.Underline;
        nameLink.MouseLeave += (_, _) => nameLink.TextDecorations = null;

        // Clearing first stops repeated refreshes from appending duplicate text.
        CopyrightText.Inlines.Clear();
        CopyrightText.Inlines.Add(new Run($"© {years} "));
        CopyrightText.Inlines.Add(nameLink);

        // For example, "1.5" shows as "v1.5"; a blank version leaves the label empty.
        VersionText.Text = string.IsNullOrWhiteSpace(AppVersion) ? string.Empty : $"v{AppVersion}";
    }

    private void Logo_Click(object sender, RoutedEventArgs e) => OpenUrl(VelnoVikUrl);

    private void Tos_Click(object sender, RoutedEventArgs e) => OpenUrl(TosUrl);

    private void Privacy_Click(object sender, RoutedEventArgs e) => OpenUrl(PrivacyUrl);

    private static void OpenUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        try
        {
            // UseShellExecute lets the OS pick the default handler for http and mailto URLs; it is
            // off by default on .NET Core, where starting a URL without it fails.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // Quietly ignore if no default browser is available.
        }
    }
}
