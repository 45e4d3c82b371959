using Microsoft.Win32;

namespace Llamp;

/// <summary>
/// The Explorer right-click verb "Enqueue in LLamp" on the audio file types the player opens,
/// written for the current user only (HKCU). Its command starts this executable with
/// <c>--enqueue "%1"</c>. Neither call throws: failures are logged.
/// </summary>
public static class ShellIntegration
{
    private const string VerbKey = "LLamp.Enqueue";
    private const string VerbText = "Enqueue in LLamp";

    private static string ShellKey(string ext) => $@"Software\Classes\SystemFileAssociations\{ext}\shell\{VerbKey}";

    public static void Register()
    {
        string command = $"\"{Environment.ProcessPath}\" --enqueue \"%1\"";
        foreach (string ext in Audio.AudioReaderFactory.Extensions)
        {
            try
            {
                using var verb = Registry.CurrentUser.CreateSubKey(ShellKey(ext));
                verb.SetValue(null, VerbText);
                using var cmd = verb.CreateSubKey("command");
                cmd.SetValue(null, command);
            }
            catch (Exception ex)
            {
                DiagnosticsLog.Error("SHELL", $"register {ext}: {ex.Message}");
            }
        }
        DiagnosticsLog.Info("SHELL", $"verb registered: {command}");
    }

    public static void Unregister()
    {
        foreach (string ext in Audio.AudioReaderFactory.Extensions)
        {
            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(ShellKey(ext), throwOnMissingSubKey: false);
            }
            catch (Exception ex)
            {
                DiagnosticsLog.Error("SHELL", $"unregister {ext}: {ex.Message}");
            }
        }
        DiagnosticsLog.Info("SHELL", "verb removed");
    }
}
