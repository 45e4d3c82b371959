namespace Llamp;

/// <summary>
/// Last-resort crash trap: writes the exception to
/// %appdata%\LLamp\crash.log so a startup failure that can't surface a UI
/// (e.g. a thrown XAML resource error) is still diagnosable.
/// </summary>
public static class CrashLog
{
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LLamp");

    public static string FilePath => Path.Combine(Dir, "crash.log");

    public static void Log(string source, Exception? ex)
    {
        try
        {
            // The folder under ApplicationData is created on every call, so the first crash can be
            // written.
            Directory.CreateDirectory(Dir);
            File.AppendAllText(FilePath,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {source}\n{ex}\n\n");
        }
        catch { /* logging must never throw */ }
    }
}
