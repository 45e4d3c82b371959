/*
 * Converts between a Skin and its JSON manifest by reflection: every public writable Color, double
 * and Brush property of Skin becomes an entry keyed by its property name, and reading lays those
 * entries over Skin.CreateDefault. Brushes travel as PaintSpec records of kind solid, gradient or
 * image; image paths are stored as bare file names and resolved against the skin's folder when
 * loading, and image brushes also record their nine-slice insets in Skin.SliceArt. Skins are
 * discovered as folders under SkinsRoot that contain skin.json.
 */
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Llamp.Theming;

/// <summary>One installed skin: a folder under the skins folder that holds a manifest.</summary>
public sealed record SkinInfo(string FolderName);

/// <summary>
/// The skin folder format: one folder per skin under %AppData%\LLamp\skins, each holding one
/// manifest (<see cref="SkinManifest"/>) whose image paths are relative to the folder.
/// </summary>
public static class SkinIO
{
    public const string ManifestFileName = "skin.json";
    private const int SchemaVersion = 1;

    public static string SkinsRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LLamp", "skins");

    /// <summary>The settable properties of one type, in a fixed order so the text never changes.</summary>
    private static PropertyInfo[] Props(Type type) => typeof(Skin)
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.CanWrite && p.PropertyType == type)
        .OrderBy(p => p.Name, StringComparer.Ordinal)
        .ToArray();

    /// <summary>
    /// The inverse of FromManifest; both walk the same sorted property lists, so keys match by
    /// property name.
    /// </summary>
    public static string ToManifestJson(Skin skin)
    {
        var manifest = new SkinManifest
        {
            SchemaVersion = SchemaVersion,
            Name = skin.Name,
            Colors = Props(typeof(Color)).ToDictionary(p => p.Name, p => ColorText((Color)p.GetValue(skin)!)),
            Values = Props(typeof(double)).ToDictionary(p => p.Name, p => (double)p.GetValue(skin)!),
            Brushes = Props(typeof(Brush)).ToDictionary(p => p.Name, p => ToPaint(skin, p.Name, (Brush)p.GetValue(skin)!)),
        };
        // Serialized through the source-generated SkinManifestContext rather than runtime
        // reflection.
        return JsonSerializer.Serialize(manifest, SkinManifestContext.Default.SkinManifest);
    }

    /// <summary>
    /// Builds a skin from a manifest. A key the manifest lacks keeps the built-in Default's value;
    /// an unknown key is ignored. Image paths are resolved against <paramref name="folder"/>.
    /// </summary>
    public static Skin FromManifest(SkinManifest manifest, string? folder = null)
    {
        // Starting from the Default skin is what lets absent keys keep their default values.
        var skin = Skin.CreateDefault();
        // A null manifest name keeps the default's name.
        typeof(Skin).GetProperty(nameof(Skin.Name))!.SetValue(skin, manifest.Name ?? skin.Name);
        // A null Colors dictionary skips every colour, the same as an empty one.
        foreach (var p in Props(typeof(Color)))
            if (manifest.Colors?.TryGetValue(p.Name, out var text) == true)
                p.SetValue(skin, ParseColor(text));
        foreach (var p in Props(typeof(double)))
            if (manifest.Values?.TryGetValue(p.Name, out var value) == true)
                p.SetValue(skin, value);
        // ToBrush also records image art in skin.SliceArt as a side effect.
        foreach (var p in Props(typeof(Brush)))
            if (manifest.Brushes?.TryGetValue(p.Name, out var paint) == true)
                p.SetValue(skin, ToBrush(skin, p.Name, paint, folder));
        return skin;
    }

    public static string SaveToFolder(Skin skin, string dir)
    {
        // Writes only the manifest; image files are not copied, and an existing skin.json is
        // overwritten.
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, ManifestFileName);
        File.WriteAllText(path, ToManifestJson(skin));
        return path;
    }

    public static IReadOnlyList<SkinInfo> ListSkins()
    {
        // No skins folder yet yields an empty list rather than an exception.
        if (!Directory.Exists(SkinsRoot)) return Array.Empty<SkinInfo>();
        // Folders without a manifest are skipped; the order ignores case.
        return Directory.GetDirectories(SkinsRoot)
            .Where(d => File.Exists(Path.Combine(d, ManifestFileName)))
            .Select(d => new SkinInfo(Path.GetFileName(d)))
            .OrderBy(s => s.FolderName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Loads the skin in that folder; null when the folder or its manifest is missing.</summary>
    public static Skin? LoadByName(string folderName)
    {
        string dir = Path.Combine(SkinsRoot, folderName);
        string path = Path.Combine(dir, ManifestFileName);
        if (!File.Exists(path)) return null;
        // Malformed JSON throws from Deserialize; only a literal null document yields null.
        var manifest = JsonSerializer.Deserialize(File.ReadAllText(path), SkinManifestContext.Default.SkinManifest);
        return manifest is null ? null : FromManifest(manifest, dir);
    }

    private static PaintSpec ToPaint(Skin skin, string prop, Brush brush)
    {
        switch (brush)
        {
            case SolidColorBrush solid:
                return new PaintSpec { Type = "solid", Color = ColorText(solid.Color) };
            // Only the first and last stops survive. The angle comes from the start-to-end vector:
            // (0,0) to (1,1) gives atan2(1,1) = 45 degrees, rounded to six places so the text
            // stays stable.
            case LinearGradientBrush { GradientStops.Count: > 0 } linear:
                var d = linear.EndPoint - linear.StartPoint;
                return new PaintSpec
                {
                    Type = "gradient",
                    From = ColorText(linear.GradientStops[0].Color),
                    To = ColorText(linear.GradientStops[^1].Color),
                    Angle = Math.Round(Math.Atan2(d.Y, d.X) * 180 / Math.PI, 6),
                };
            case ImageBrush image:
                // Insets come from SliceArt when the property has art, otherwise zero.
                var insets = skin.SliceArt.TryGetValue(prop, out var art) ? art.Insets : new Thickness();
                return new PaintSpec
                {
                    Type = "image",
                    Image = image.ImageSource is BitmapImage { UriSource: { } uri } ? Path.GetFileName(uri.LocalPath) : null,
                    NineSlice = new NineSlice { Left = insets.Left, Top = insets.Top, Right = insets.Right, Bottom = insets.Bottom },
                    Stretch = image.Stretch.ToString(),
                };
            default:
                // Any other brush kind has no manifest form; it is written as transparent.
                return new PaintSpec { Type = "solid", Color = ColorText(Colors.Transparent) };
        }
    }

    private static Brush ToBrush(Skin skin, string prop, PaintSpec paint, string? folder)
    {
        Brush brush;
        switch (paint.Type)
        {
            case "gradient":
                // Two stops, the first colour at offset 0 and the second at 1, along the given
                // angle.
                brush = new LinearGradientBrush(ParseColor(paint.From), ParseColor(paint.To), paint.Angle);
                break;
            case "image":
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // Relative to the skin folder, or to SkinsRoot when none is given; GetFullPath
                // makes the path absolute, as an absolute Uri needs.
                bitmap.UriSource = new Uri(Path.GetFullPath(Path.Combine(folder ?? SkinsRoot, paint.Image ?? "")));
                // OnLoad decodes the whole file during EndInit, so the file is not held open
                // afterwards; freezing lets the image be shared across threads.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze();
                var n = paint.NineSlice ?? new NineSlice();
                skin.SliceArt[prop] = new NineSliceArt { Source = bitmap, Insets = new Thickness(n.Left, n.Top, n.Right, n.Bottom) };
                brush = new ImageBrush(bitmap)
                {
                    Stretch = Enum.TryParse<Stretch>(paint.Stretch, true, out var s) ? s : Stretch.Fill,
                };
                break;
            // Any other type, "solid" included, becomes a solid brush.
            default:
                brush = new SolidColorBrush(ParseColor(paint.Color));
                break;
        }
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// ARGB in hex, so opaque red is written "#FFFF0000".
    /// </summary>
    private static string ColorText(Color c) => $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>
    /// A missing colour reads as fully transparent; an unparsable string throws from the converter.
    /// </summary>
    private static Color ParseColor(string? text)
        => (Color)ColorConverter.ConvertFromString(text ?? "#00000000");
}
