using System.Windows;

namespace Llamp.Theming;

/// <summary>
/// Puts a skin's resources into the application: the dictionary of the skin applied before is
/// replaced, so every DynamicResource Skin.* lookup follows the new skin.
/// </summary>
public static class SkinManager
{
    private static ResourceDictionary? _applied;

    /// <summary>The skin applied last; the main window colours its meters from its *Brush properties.</summary>
    public static Skin Current { get; private set; } = Skin.CreateDefault();

    public static void Apply(Skin skin)
    {
        var dict = skin.BuildResourceDictionary();
        var merged = Application.Current.Resources.MergedDictionaries;
        if (_applied != null) merged.Remove(_applied);
        merged.Add(dict);
        _applied = dict;
        Current = skin;
    }

    /// <summary>
    /// Applies the skin in that folder; the built-in Default for "Default" when no such folder
    /// exists. Otherwise the current skin stays and a warning is logged. True when a skin was
    /// applied.
    /// </summary>
    public static bool ApplyByName(string name)
    {
        Skin? skin;
        try
        {
            skin = SkinIO.LoadByName(name);
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Warn("SKIN", $"skin '{name}' failed to load: {ex.Message}");
            return false;
        }
        if (skin is null && string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase))
            skin = Skin.CreateDefault();
        if (skin is null)
        {
            DiagnosticsLog.Warn("SKIN", $"skin '{name}' not found; keeping '{Current.Name}'");
            return false;
        }
        Apply(skin);
        return true;
    }
}
