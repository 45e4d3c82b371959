/*
 * Reads the embedded about-screen JSON at most once, on first use, and exposes its fields as
 * properties. Each property falls back to a built-in default when the resource is absent or the
 * key is missing, so callers always get a value. The two URL builders fill a slug into the Terms
 * and Privacy templates.
 */
using System;
using System.Reflection;
using System.Text.Json.Nodes;

namespace VelnoVik.Wpf.About;

internal static class AboutContent
{
    private static readonly Lazy<JsonNode?> _root = new Lazy<JsonNode?>(Load);

    private static JsonNode? Root => _root.Value;

    internal static string Tagline =>
        Root?["tagline"]?.GetValue<string>() ?? "Visit for more apps you might love!";

    internal static string CopyrightHolder =>
        Root?["copyright_holder"]?.GetValue<string>() ?? "Sample Author";

    internal static string CopyrightEmail =>
        Root?["copyright_email"]?.GetValue<string>() ?? "author@mail.example";

    /// <summary>
    /// With no configured start year this is the current year, and the footer then shows a single
    /// year rather than a range.
    /// </summary>
    internal static int CopyrightYearStart =>
        Root?["copyright_year_start"]?.GetValue<int>() ?? DateTime.Now.Year;

    internal static string TosUrlTemplate =>
        Root?["tos_url_template"]?.GetValue<string>() ?? "https://apps.example/{appSlug}/tos.html";

    internal static string PrivacyUrlTemplate =>
        Root?["privacy_url_template"]?.GetValue<string>() ?? "https://apps.example/{appSlug}/privacy.html";

    internal static string BuildTosUrl(string slug) =>
        TosUrlTemplate.Replace("{appSlug}", slug);

    internal static string BuildPrivacyUrl(string slug) =>
        PrivacyUrlTemplate.Replace("{appSlug}", slug);

    private static JsonNode? Load()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // The manifest name must match exactly; a null stream makes Root null and every property
        // use its default.
        using var stream = assembly.GetManifestResourceStream("about-content.json");
        if (stream is null) return null;
        return JsonNode.Parse(stream);
    }
}
