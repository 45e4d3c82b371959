using System.Text.Json;

namespace Llamp.State;

/// <summary>What one slot's window remembers between runs.</summary>
public sealed class AppState
{
    /// <summary>Folder name of the skin chosen in this slot's window; null for the built-in Default.</summary>
    public string? SkinName { get; set; }

    /// <summary>Visualiser preset name to weight (0 never plays; a preset with no entry weighs 1).</summary>
    public Dictionary<string, double> PresetWeights { get; set; } = new();
}

/// <summary>
/// One JSON file per slot under %AppData%\LLamp. A missing or unreadable file loads as an empty
/// state.
/// </summary>
public static class AppStateStore
{
    /// <summary>The slot (1–4) whose file Load and Save use.</summary>
    public static int Slot { get; set; }

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LLamp", $"state-slot{Slot}.json");

    public static AppState Load()
    {
        try
        {
            return JsonSerializer.Deserialize<AppState>(File.ReadAllText(FilePath)) ?? new AppState();
        }
        catch
        {
            return new AppState();
        }
    }

    public static void Save(AppState state)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(state));
        }
        catch (Exception ex)
        {
            DiagnosticsLog.Warn("STATE", $"save slot {Slot}: {ex.Message}");
        }
    }
}
