/*
 * Defines the data of a skin manifest and a source-generated System.Text.Json context that reads
 * and writes it. A manifest holds named colors, numeric values and brushes, each brush being a
 * PaintSpec with a color, a gradient pair and angle, or an image with nine-slice margins.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Llamp.Theming;

/// <summary>
/// Skin manifest: declarative data only, no executable code.
/// </summary>
public sealed class SkinManifest
{
    public int SchemaVersion { get; set; }
    public string Name { get; set; } = default!;
    /// <summary>
    /// The default! initializers leave these null until set, so a manifest read from JSON that
    /// lacks a key keeps it null.
    /// </summary>
    public Dictionary<string, string> Colors { get; set; } = default!;
    public Dictionary<string, double> Values { get; set; } = default!;
    public Dictionary<string, PaintSpec> Brushes { get; set; } = default!;
}

public sealed class NineSlice
{
    public double Left { get; set; }
    public double Top { get; set; }
    public double Right { get; set; }
    public double Bottom { get; set; }
}

public sealed class PaintSpec
{
    public string Type { get; set; } = default!;
    public string? Color { get; set; }
    public string? From { get; set; }
    public string? To { get; set; }
    public double Angle { get; set; }
    public string? Image { get; set; }
    /// <summary>
    /// Nullable, and the context ignores nulls when writing, so a brush without nine-slice margins
    /// is written without this field.
    /// </summary>
    public NineSlice? NineSlice { get; set; }
    public string Stretch { get; set; } = default!;
}

[JsonSerializable(typeof(SkinManifest))]
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    WriteIndented = true)]
internal partial class SkinManifestContext : JsonSerializerContext { }
