/*
 * Holds one UI color scheme as init-only brush, color and number properties, and publishes it as a
 * WPF ResourceDictionary under fixed "Skin.*" keys. CreateDefault builds the stock scheme from
 * opaque RGB colors that it wraps in frozen solid or vertical-gradient brushes.
 * BuildResourceDictionary copies brush properties as-is, turns some Color properties into new
 * frozen SolidColorBrush values and stores others as raw Color values. It then adds bitmap paths
 * and insets for any SliceArt entry keyed by a property name. The meter, peak, pitch and marker
 * colors can also be read through lazily cached frozen brushes, which are built once per instance
 * on first read.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Llamp.Theming;

/// <summary>
/// A frozen, render-ready color set for the UI chrome.
/// <para>
/// Brushes are pre-frozen value objects so they can be handed straight to a
/// <see cref="ResourceDictionary"/> and shared across the UI.
/// </para>
/// </summary>
public sealed class Skin
{
    // Lazily created, frozen solid-brush views of the meter, pitch and marker colors.
    private Brush? _meterGreenOn, _meterGreenOff, _meterOrangeOn, _meterOrangeOff;
    /// <summary>
    /// Each cache field stays null until its matching *Brush property is first read, then holds
    /// that brush for the rest of the instance's life.
    /// </summary>
    private Brush? _meterRedOn, _meterRedOff, _limOn, _limOff, _peakScanning, _peakFinal;
    private Brush? _pitchLedOn, _pitchLedOff, _markGrip, _markButton, _markBorder, _markForeground;

    /// <summary>
    /// Defaults to "Default"; nothing in this class reads it back.
    /// </summary>
    public string Name { get; init; } = "Default";

    // --- Button chrome -----------------------------------------------------
    public Brush ButtonBackground { get; init; } = Brushes.Transparent;
    public Brush ButtonBorder { get; init; } = Brushes.Transparent;
    public Brush ButtonHoverBackground { get; init; } = Brushes.Transparent;
    public Brush ButtonPressedBackground { get; init; } = Brushes.Transparent;
    /// <summary>
    /// A plain double; it stays 0.0 unless an initializer sets it (CreateDefault uses 0.4). It is
    /// published unchanged under "Skin.Button.DisabledOpacity".
    /// </summary>
    public double ButtonDisabledOpacity { get; init; }

    // --- Toggle --------------------------------------------------------------
    public Brush ToggleCheckedBackground { get; init; } = Brushes.Transparent;
    public Brush ToggleCheckedBorder { get; init; } = Brushes.Transparent;

    /// <summary>Foreground for toolbar icons.</summary>
    public Color IconForeground { get; init; }

    /// <summary>The general window body text.
    /// Default <see cref="System.Windows.Media.Colors.Black"/>; secondary text
    /// uses <see cref="CaptionForeground"/> instead.</summary>
    public Color Foreground { get; init; }

    /// <summary>De-emphasized caption text. Default
    /// <see cref="System.Windows.Media.Colors.Gray"/>.</summary>
    public Color CaptionForeground { get; init; }

    /// <summary>Playlist row text for the currently-playing entry.</summary>
    public Color PlaylistPlayingForeground { get; init; }

    /// <summary>Drag-reorder drop-line fill in the playlist.</summary>
    public Color DropLineBackground { get; init; }

    /// <summary>Border around the indicator circles.</summary>
    public Color IndicatorBorder { get; init; }

    // --- Body & top strip -----------------------------------------------------
    public Brush WindowBackground { get; init; } = Brushes.White;
    /// <summary>
    /// Unlike most brush properties, which default to Transparent, the window and playlist
    /// backgrounds default to opaque White.
    /// </summary>
    public Brush PlaylistBackground { get; init; } = Brushes.White;
    public Brush PanelBackground { get; init; } = Brushes.Transparent;
    public Brush PanelBorder { get; init; } = Brushes.Transparent;
    /// <summary>Background behind the level meters. Darker than
    /// <see cref="PanelBackground"/> by default.</summary>
    public Brush MeterPanelBackground { get; init; } = Brushes.Transparent;
    /// <summary>
    /// WindowBorder is the only Color property with an initializer. Every other Color property left
    /// unset keeps default(Color), whose alpha is zero, so that element draws fully transparent.
    /// </summary>
    public Color WindowBorder { get; init; } = Color.FromRgb(181, 185, 189);

    // --- LCD strips -----------------------------------------------------------
    public Brush LcdBezel { get; init; } = Brushes.Transparent;

    // --- Sliders --------------------------------------------------------------
    public Brush SliderTrack { get; init; } = Brushes.Transparent;
    public Brush SliderTrackBorder { get; init; } = Brushes.Transparent;
    /// <summary>
    /// CreateDefault gives the thumb fills LinearGradientBrush values, so XAML that uses these
    /// resources must accept any Brush and not assume a SolidColorBrush.
    /// </summary>
    public Brush SliderThumb { get; init; } = Brushes.Transparent;
    public Brush SliderThumbBorder { get; init; } = Brushes.Transparent;
    public Brush SliderThumbHover { get; init; } = Brushes.Transparent;
    public Brush SliderThumbHoverBorder { get; init; } = Brushes.Transparent;
    public Brush SliderThumbPressed { get; init; } = Brushes.Transparent;
    public Brush SliderThumbPressedBorder { get; init; } = Brushes.Transparent;
    public Brush SliderTick { get; init; } = Brushes.Transparent;

    // Horizontal slider variants.
    public Brush SliderTrackH { get; init; } = Brushes.Transparent;
    /// <summary>
    /// The H variants are separate properties and resource keys. CreateDefault gives them the same
    /// colors as the vertical set, but a skin may set either set without touching the other.
    /// </summary>
    public Brush SliderTrackBorderH { get; init; } = Brushes.Transparent;
    public Brush SliderThumbH { get; init; } = Brushes.Transparent;
    public Brush SliderThumbBorderH { get; init; } = Brushes.Transparent;
    public Brush SliderThumbHoverH { get; init; } = Brushes.Transparent;
    public Brush SliderThumbHoverBorderH { get; init; } = Brushes.Transparent;
    public Brush SliderThumbPressedH { get; init; } = Brushes.Transparent;
    public Brush SliderThumbPressedBorderH { get; init; } = Brushes.Transparent;

    // --- Checkbox -------------------------------------------------------------
    public Brush CheckboxBackground { get; init; } = Brushes.Transparent;
    public Brush CheckboxBorder { get; init; } = Brushes.Transparent;
    public Brush CheckboxHoverBackground { get; init; } = Brushes.Transparent;
    public Brush CheckboxHoverBorder { get; init; } = Brushes.Transparent;
    public Brush CheckboxGlyph { get; init; } = Brushes.Transparent;

    // --- Defaults button ------------------------------------------------------
    public Brush DefaultsButtonBackground { get; init; } = Brushes.Transparent;
    public Brush DefaultsButtonBorder { get; init; } = Brushes.Transparent;
    /// <summary>
    /// Defaults to Black rather than Transparent and, being a Brush, is stored directly instead of
    /// going through the Br helper.
    /// </summary>
    public Brush DefaultsButtonForeground { get; init; } = Brushes.Black;
    public Brush DefaultsButtonHoverBackground { get; init; } = Brushes.Transparent;
    public Brush DefaultsButtonHoverBorder { get; init; } = Brushes.Transparent;
    public Brush DefaultsButtonPressedBackground { get; init; } = Brushes.Transparent;
    public Brush DefaultsButtonPressedBorder { get; init; } = Brushes.Transparent;

    // --- LCD readouts ---------------------------------------------------------
    public Color PositionLcdLit { get; init; }
    /// <summary>
    /// The position and length LCD colors and backgrounds are published as raw Color values through
    /// Cl. XAML must use them where a Color is expected, not a Brush.
    /// </summary>
    public Color PositionLcdDim { get; init; }

    /// <summary>The position LCD's inset recess — the dark plate behind the glowing digits.</summary>
    public Color PositionLcdBackground { get; init; }

    public Color LengthLcdLit { get; init; }
    public Color LengthLcdDim { get; init; }

    /// <summary>The length LCD's inset recess.</summary>
    public Color LengthLcdBackground { get; init; }

    /// <summary>Intensity of the length LCD when idle.</summary>
    public double LengthLcdIdleIntensity { get; init; }
    /// <summary>
    /// Stored as a Color but published as a new frozen brush under "Skin.Lcd.ModeLabel.Foreground".
    /// </summary>
    public Color LcdModeLabelForeground { get; init; }

    // --- Level meters ---------------------------------------------------------
    public Color MeterGreenOn { get; init; }
    /// <summary>
    /// The meter, peak, pitch-off and marker colors are not written into the resource dictionary at
    /// all. They reach the UI only through the cached *Brush properties below. LimOff and
    /// PitchLedOn are the exceptions, being published as brushes as well.
    /// </summary>
    public Color MeterGreenOff { get; init; }
    public Color MeterOrangeOn { get; init; }
    public Color MeterOrangeOff { get; init; }
    public Color MeterRedOn { get; init; }
    public Color MeterRedOff { get; init; }
    public Color LimOn { get; init; }
    public Color LimOff { get; init; }
    public Color PeakScanning { get; init; }
    public Color PeakFinal { get; init; }

    // --- Spectral analyzer ----------------------------------------------------
    public Color SpectralBass { get; init; }
    /// <summary>
    /// Each spectral color is published twice: as a raw Color under "Skin.Spectral.X" and as a
    /// frozen brush under "Skin.Spectral.XBrush".
    /// </summary>
    public Color SpectralMid { get; init; }
    public Color SpectralTreble { get; init; }
    public Color SpectralBackground { get; init; }
    public Color PitchLedOn { get; init; }
    public Color PitchLedOff { get; init; }

    // --- Markers strip --------------------------------------------------------
    public Color MarkGripBackground { get; init; }
    public Color MarkButtonBackground { get; init; }
    public Color MarkBorder { get; init; }
    public Color MarkForeground { get; init; }

    // --- Tab strip ------------------------------------------------------------
    public Color TabBackground { get; init; }
    /// <summary>
    /// Tab and scroll-bar colors are kept as Color values but are published only as frozen brushes.
    /// </summary>
    public Color TabForeground { get; init; }
    public Color TabSelectedBackground { get; init; }
    public Color TabSelectedForeground { get; init; }
    public Color TabHoverBackground { get; init; }
    public Color TabBorder { get; init; }

    // --- Scroll bar -----------------------------------------------------------
    public Color ScrollBarBackground { get; init; }
    public Color ScrollBarThumb { get; init; }
    public Color ScrollBarThumbHover { get; init; }

    /// <summary>
    /// Returns the ButtonBackground instance itself, with no cache or copy, so it is the same
    /// object stored under "Skin.Button.Background".
    /// </summary>
    public Brush ButtonBackgroundBrush => ButtonBackground;
    /// <summary>
    /// Each of these properties builds a frozen brush from its Color on first read and hands back
    /// that same instance afterwards. Because the colors are init-only, the cached brush cannot go
    /// out of step with its color.
    /// </summary>
    public Brush MeterGreenOnBrush => B(ref _meterGreenOn, MeterGreenOn);
    public Brush MeterGreenOffBrush => B(ref _meterGreenOff, MeterGreenOff);
    public Brush MeterOrangeOnBrush => B(ref _meterOrangeOn, MeterOrangeOn);
    public Brush MeterOrangeOffBrush => B(ref _meterOrangeOff, MeterOrangeOff);
    public Brush MeterRedOnBrush => B(ref _meterRedOn, MeterRedOn);
    public Brush MeterRedOffBrush => B(ref _meterRedOff, MeterRedOff);
    public Brush LimOnBrush => B(ref _limOn, LimOn);
    public Brush LimOffBrush => B(ref _limOff, LimOff);
    public Brush PeakScanningBrush => B(ref _peakScanning, PeakScanning);
    public Brush PeakFinalBrush => B(ref _peakFinal, PeakFinal);
    public Brush PitchLedOnBrush => B(ref _pitchLedOn, PitchLedOn);
    public Brush PitchLedOffBrush => B(ref _pitchLedOff, PitchLedOff);
    public Brush MarkGripBackgroundBrush => B(ref _markGrip, MarkGripBackground);
    public Brush MarkButtonBackgroundBrush => B(ref _markButton, MarkButtonBackground);
    public Brush MarkBorderBrush => B(ref _markBorder, MarkBorder);
    public Brush MarkForegroundBrush => B(ref _markForeground, MarkForeground);

    /// <summary>
    /// The ??= operator assigns only while the cache is null. For example, the first read of
    /// MeterRedOnBrush creates and stores a frozen brush of (255, 69, 58) in the default skin, and
    /// later reads return that same object. Passing the field by ref lets one helper fill any of
    /// the cache fields.
    /// </summary>
    private static Brush B(ref Brush? cache, Color c)
        => cache ??= Frozen(c);

    // --- Bitmap art -----------------------------------------------------------
    /// <summary>Nine-slice bitmap art, keyed by the name of the brush property it
    /// accompanies.</summary>
    public System.Collections.Generic.Dictionary<string, NineSliceArt> SliceArt { get; init; }
        = new System.Collections.Generic.Dictionary<string, NineSliceArt>();

    /// <summary>Build a fresh ResourceDictionary keyed by the Skin.* resource names.</summary>
    public ResourceDictionary BuildResourceDictionary()
    {
        // A new dictionary is built on each call, so callers can merge or replace it freely.
        // Brush-typed properties are shared by reference across all dictionaries built from the
        // same Skin.
        var d = new ResourceDictionary();
        // Wraps a Color in a new SolidColorBrush and freezes it before storing it. Two calls with
        // the same color give two distinct brush objects.
        void Br(string key, Color c)
        {
            var b = new SolidColorBrush(c); b.Freeze(); d[key] = b;
        }
        // Stores the Color value itself, for resources consumed as a Color rather than a Brush.
        void Cl(string key, Color c) => d[key] = c;

        // Brushes and colors, keyed by resource name.
        d["Skin.Button.Background"] = ButtonBackground;
        d["Skin.Button.Border"] = ButtonBorder;
        d["Skin.Button.HoverBackground"] = ButtonHoverBackground;
        d["Skin.Button.PressedBackground"] = ButtonPressedBackground;
        // Numeric settings are stored as boxed doubles, not brushes.
        d["Skin.Button.DisabledOpacity"] = ButtonDisabledOpacity;
        d["Skin.Toggle.CheckedBackground"] = ToggleCheckedBackground;
        d["Skin.Toggle.CheckedBorder"] = ToggleCheckedBorder;
        Br("Skin.Icon.Foreground", IconForeground);
        Br("Skin.Foreground", Foreground);
        Br("Skin.Caption.Foreground", CaptionForeground);
        Br("Skin.Playlist.PlayingForeground", PlaylistPlayingForeground);
        Br("Skin.DropLine.Background", DropLineBackground);
        d["Skin.Window.Background"] = WindowBackground;
        d["Skin.Playlist.Background"] = PlaylistBackground;
        d["Skin.Panel.Background"] = PanelBackground;
        d["Skin.Panel.Border"] = PanelBorder;
        d["Skin.Meter.PanelBackground"] = MeterPanelBackground;
        Br("Skin.Window.Border", WindowBorder);
        Br("Skin.Indicator.Border", IndicatorBorder);
        // Of the meter-area colors, only LimOff and PitchLedOn get resource keys; the rest are
        // reached through the cached brush properties.
        Br("Skin.Lim.Off", LimOff);
        Br("Skin.Pitch.LedOn", PitchLedOn);
        d["Skin.Lcd.Bezel"] = LcdBezel;
        Cl("Skin.Lcd.Position.Lit", PositionLcdLit);
        Cl("Skin.Lcd.Position.Dim", PositionLcdDim);
        Cl("Skin.Lcd.Position.Bg", PositionLcdBackground);
        Cl("Skin.Lcd.Length.Lit", LengthLcdLit);
        Cl("Skin.Lcd.Length.Dim", LengthLcdDim);
        Cl("Skin.Lcd.Length.Bg", LengthLcdBackground);
        d["Skin.Lcd.Length.IdleIntensity"] = LengthLcdIdleIntensity;
        Br("Skin.Lcd.ModeLabel.Foreground", LcdModeLabelForeground);
        Cl("Skin.Spectral.Bass", SpectralBass);
        Cl("Skin.Spectral.Mid", SpectralMid);
        Cl("Skin.Spectral.Treble", SpectralTreble);
        Cl("Skin.Spectral.Bg", SpectralBackground);
        // These are the brush forms of the four spectral colors published as Color values just
        // above.
        Br("Skin.Spectral.BassBrush", SpectralBass);
        Br("Skin.Spectral.MidBrush", SpectralMid);
        Br("Skin.Spectral.TrebleBrush", SpectralTreble);
        Br("Skin.Spectral.BgBrush", SpectralBackground);
        d["Skin.Slider.Track"] = SliderTrack;
        d["Skin.Slider.TrackBorder"] = SliderTrackBorder;
        d["Skin.Slider.Thumb"] = SliderThumb;
        d["Skin.Slider.ThumbBorder"] = SliderThumbBorder;
        d["Skin.Slider.ThumbHover"] = SliderThumbHover;
        d["Skin.Slider.ThumbHoverBorder"] = SliderThumbHoverBorder;
        d["Skin.Slider.ThumbPressed"] = SliderThumbPressed;
        d["Skin.Slider.ThumbPressedBorder"] = SliderThumbPressedBorder;
        d["Skin.Slider.Tick"] = SliderTick;
        d["Skin.Slider.TrackH"] = SliderTrackH;
        d["Skin.Slider.TrackBorderH"] = SliderTrackBorderH;
        d["Skin.Slider.ThumbH"] = SliderThumbH;
        d["Skin.Slider.ThumbBorderH"] = SliderThumbBorderH;
        d["Skin.Slider.ThumbHoverH"] = SliderThumbHoverH;
        d["Skin.Slider.ThumbHoverBorderH"] = SliderThumbHoverBorderH;
        d["Skin.Slider.ThumbPressedH"] = SliderThumbPressedH;
        d["Skin.Slider.ThumbPressedBorderH"] = SliderThumbPressedBorderH;
        d["Skin.Checkbox.Background"] = CheckboxBackground;
        d["Skin.Checkbox.Border"] = CheckboxBorder;
        d["Skin.Checkbox.HoverBackground"] = CheckboxHoverBackground;
        d["Skin.Checkbox.HoverBorder"] = CheckboxHoverBorder;
        d["Skin.Checkbox.Glyph"] = CheckboxGlyph;
        d["Skin.DefaultsButton.Background"] = DefaultsButtonBackground;
        d["Skin.DefaultsButton.Border"] = DefaultsButtonBorder;
        d["Skin.DefaultsButton.Foreground"] = DefaultsButtonForeground;
        d["Skin.DefaultsButton.HoverBackground"] = DefaultsButtonHoverBackground;
        d["Skin.DefaultsButton.HoverBorder"] = DefaultsButtonHoverBorder;
        d["Skin.DefaultsButton.PressedBackground"] = DefaultsButtonPressedBackground;
        d["Skin.DefaultsButton.PressedBorder"] = DefaultsButtonPressedBorder;
        Br("Skin.Tab.Background", TabBackground);
        Br("Skin.Tab.Foreground", TabForeground);
        Br("Skin.Tab.SelectedBackground", TabSelectedBackground);
        Br("Skin.Tab.SelectedForeground", TabSelectedForeground);
        Br("Skin.Tab.HoverBackground", TabHoverBackground);
        Br("Skin.Tab.Border", TabBorder);
        Br("Skin.ScrollBar.Background", ScrollBarBackground);
        Br("Skin.ScrollBar.Thumb", ScrollBarThumb);
        Br("Skin.ScrollBar.ThumbHover", ScrollBarThumbHover);

        // NineSliceArt bitmap-path resources (keyed <name>.Source / <name>.Insets).
        Slice(d, "Skin.Window.Background.Slice", nameof(WindowBackground));
        Slice(d, "Skin.Playlist.Background.Slice", nameof(PlaylistBackground));
        Slice(d, "Skin.Panel.Background.Slice", nameof(PanelBackground));
        Slice(d, "Skin.Lcd.Bezel.Slice", nameof(LcdBezel));
        Slice(d, "Skin.Slider.Track.Slice", nameof(SliderTrack));
        Slice(d, "Skin.Slider.TrackH.Slice", nameof(SliderTrackH));

        // The dictionary holds no back-reference to this Skin; later reads of the cached *Brush
        // properties do not change it.
        return d;
    }

    /// <summary>
    /// Copies one SliceArt entry into the dictionary under two derived keys. For example, an entry
    /// keyed "LcdBezel" with base key "Skin.Lcd.Bezel.Slice" yields "Skin.Lcd.Bezel.Slice.Source"
    /// and "Skin.Lcd.Bezel.Slice.Insets".
    /// </summary>
    private void Slice(ResourceDictionary d, string baseKey, string prop)
    {
        // With the dictionary's default initializer the lookup is ordinal and case-sensitive, so
        // an entry must be keyed exactly as the property name, such as "SliderTrackH". If no entry
        // matches, neither key is written and lookups of those resource names find nothing.
        if (SliceArt.TryGetValue(prop, out var a))
        {
            // The Source and Insets values are stored as they are, with no check or conversion.
            d[baseKey + ".Source"] = a.Source;
            d[baseKey + ".Insets"] = a.Insets;
        }
    }

    /// <summary>
    /// Returns a new Skin on each call. All its brushes are frozen solid or gradient brushes, its
    /// colors are opaque, and SliceArt is left empty, so no ".Slice" keys appear in its resource
    /// dictionary.
    /// </summary>
    public static Skin CreateDefault() => new()
    {
        Name = "Default",
        ButtonBackground = Frozen(Rgb(236, 236, 236)),
        ButtonBorder = Frozen(Rgb(191, 191, 191)),
        ButtonHoverBackground = Frozen(Rgb(221, 238, 255)),
        ButtonPressedBackground = Frozen(Rgb(187, 216, 245)),
        ButtonDisabledOpacity = 0.4,
        ToggleCheckedBackground = Frozen(Rgb(127, 201, 127)),
        ToggleCheckedBorder = Frozen(Rgb(76, 146, 76)),
        IconForeground = Rgb(34, 34, 34),
        Foreground = System.Windows.Media.Colors.Black,
        CaptionForeground = System.Windows.Media.Colors.Gray,
        PlaylistPlayingForeground = System.Windows.Media.Colors.DarkGreen,
        DropLineBackground = Rgb(0x1E, 0x88, 0xE5),
        WindowBackground = Frozen(Rgb(255, 255, 255)),
        PlaylistBackground = Frozen(Rgb(255, 255, 255)),
        PanelBackground = Frozen(Rgb(244, 244, 244)),
        PanelBorder = Frozen(Rgb(221, 221, 221)),
        MeterPanelBackground = Frozen(Rgb(26, 26, 26)),
        WindowBorder = Rgb(181, 185, 189),
        LcdBezel = Brushes.Transparent,
        IndicatorBorder = Rgb(85, 85, 85),
        PositionLcdLit = Rgb(50, 215, 75),
        PositionLcdDim = Rgb(18, 42, 24),
        PositionLcdBackground = Rgb(14, 20, 15),
        LengthLcdLit = Rgb(255, 59, 48),
        LengthLcdDim = Rgb(58, 18, 15),
        LengthLcdBackground = Rgb(20, 10, 9),
        LengthLcdIdleIntensity = 0.4,
        LcdModeLabelForeground = Rgb(176, 85, 78),
        MeterGreenOn = Rgb(50, 215, 75),
        MeterGreenOff = Rgb(16, 56, 24),
        MeterOrangeOn = Rgb(255, 159, 10),
        MeterOrangeOff = Rgb(61, 39, 2),
        MeterRedOn = Rgb(255, 69, 58),
        MeterRedOff = Rgb(61, 20, 17),
        LimOn = Rgb(255, 48, 48),
        LimOff = Rgb(58, 10, 10),
        PeakScanning = System.Windows.Media.Colors.Gray,
        PeakFinal = System.Windows.Media.Colors.Black,
        SpectralBass = Rgb(255, 59, 48),
        SpectralMid = Rgb(59, 255, 87),
        SpectralTreble = Rgb(53, 139, 255),
        SpectralBackground = Rgb(0, 0, 0),
        PitchLedOn = Rgb(50, 215, 75),
        PitchLedOff = Rgb(16, 56, 24),
        MarkGripBackground = Rgb(85, 85, 85),
        MarkButtonBackground = Rgb(192, 42, 42),
        MarkBorder = Rgb(48, 48, 48),
        MarkForeground = System.Windows.Media.Colors.White,
        SliderTrack = Frozen(Rgb(231, 234, 234)),
        SliderTrackBorder = Frozen(Rgb(200, 204, 207)),
        SliderThumb = VGrad(Rgb(253, 253, 253), Rgb(227, 227, 227)),
        SliderThumbBorder = Frozen(Rgb(172, 172, 172)),
        SliderThumbHover = VGrad(Rgb(234, 243, 251), Rgb(218, 236, 252)),
        SliderThumbHoverBorder = Frozen(Rgb(126, 180, 234)),
        SliderThumbPressed = VGrad(Rgb(208, 231, 248), Rgb(182, 218, 242)),
        SliderThumbPressedBorder = Frozen(Rgb(86, 157, 229)),
        SliderTick = Frozen(Rgb(96, 96, 96)),
        SliderTrackH = Frozen(Rgb(231, 234, 234)),
        SliderTrackBorderH = Frozen(Rgb(200, 204, 207)),
        SliderThumbH = VGrad(Rgb(253, 253, 253), Rgb(227, 227, 227)),
        SliderThumbBorderH = Frozen(Rgb(172, 172, 172)),
        SliderThumbHoverH = VGrad(Rgb(234, 243, 251), Rgb(218, 236, 252)),
        SliderThumbHoverBorderH = Frozen(Rgb(126, 180, 234)),
        SliderThumbPressedH = VGrad(Rgb(208, 231, 248), Rgb(182, 218, 242)),
        SliderThumbPressedBorderH = Frozen(Rgb(86, 157, 229)),
        CheckboxBackground = Frozen(Rgb(255, 255, 255)),
        CheckboxBorder = Frozen(Rgb(112, 112, 112)),
        CheckboxHoverBackground = Frozen(Rgb(243, 249, 255)),
        CheckboxHoverBorder = Frozen(Rgb(85, 147, 255)),
        CheckboxGlyph = Frozen(Rgb(33, 33, 33)),
        DefaultsButtonBackground = VGrad(Rgb(241, 241, 241), Rgb(227, 227, 227)),
        DefaultsButtonBorder = Frozen(Rgb(173, 173, 173)),
        DefaultsButtonForeground = Frozen(Rgb(0, 0, 0)),
        DefaultsButtonHoverBackground = VGrad(Rgb(235, 244, 253), Rgb(220, 236, 252)),
        DefaultsButtonHoverBorder = Frozen(Rgb(0, 120, 215)),
        DefaultsButtonPressedBackground = VGrad(Rgb(204, 228, 247), Rgb(182, 216, 240)),
        DefaultsButtonPressedBorder = Frozen(Rgb(0, 92, 192)),
        TabBackground = Rgb(239, 239, 239),
        TabForeground = Rgb(0, 0, 0),
        TabSelectedBackground = Rgb(255, 255, 255),
        TabSelectedForeground = Rgb(0, 0, 0),
        TabHoverBackground = Rgb(229, 241, 251),
        TabBorder = Rgb(172, 172, 172),
        ScrollBarBackground = Rgb(240, 240, 240),
        ScrollBarThumb = Rgb(205, 205, 205),
        ScrollBarThumbHover = Rgb(166, 166, 166),
    };

    /// <summary>
    /// Color.FromRgb sets alpha to 255, so every color built here is fully opaque. For example,
    /// Rgb(0x1E, 0x88, 0xE5) is (30, 136, 229) at full alpha.
    /// </summary>
    private static Color Rgb(byte r, byte g, byte b) => Color.FromRgb(r, g, b);

    /// <summary>
    /// Builds the frozen solid brush used by CreateDefault and by the lazy cache helper B.
    /// </summary>
    private static SolidColorBrush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        // A frozen Freezable cannot be changed afterwards and can be used from any thread. One
        // instance can therefore be shared by many elements and resource dictionaries without
        // being copied.
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Builds a frozen two-stop vertical gradient, used for the slider thumbs and the
    /// defaults-button backgrounds in CreateDefault.
    /// </summary>
    private static LinearGradientBrush VGrad(Color top, Color bottom)
    {
        // An angle of 90 degrees runs the gradient straight down, so the top color is at the
        // element's top edge and the bottom color at its bottom edge.
        var b = new LinearGradientBrush(top, bottom, 90.0);
        b.Freeze();
        return b;
    }

}
