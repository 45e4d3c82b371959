using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Llamp;

/// <summary>
/// Structured diagnostics logging with per-severity file sinks, backed by Serilog.
///
/// Files under %AppData%\LLamp\logs:
///   debug\llamp-debug-*.log → Debug and Verbose lines (rolls hourly and at 10 MB, 2 files)
///   llamp-info.log    → Information only (2 MB × 20)
///   llamp-warn.log    → Warnings only (2 MB × 20)
///   llamp-error.log   → Errors and above (2 MB × 20)
/// Level switching: LoggingLevelSwitch — `LLAMP_LOG_LEVEL=Debug|Information|Warning|
/// Error|Fatal` (else Debug).
/// </summary>
public static class DiagnosticsLog
{
    private static readonly string LogDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LLamp", "logs");

    private static readonly string DebugDir = Path.Combine(LogDir, "debug");

    // Panic-button snapshot lands here; one timestamped tail copy per click.
    private static readonly string SnapshotDir = Path.Combine(LogDir, "snapshots");

    private static readonly object Gate = new();
    private static ILogger? _log;
    private static LoggingLevelSwitch _levelSwitch = new(LogEventLevel.Debug);

    /// <summary>Line layout shared by every sink.</summary>
    private const string Template =
        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] [{Cat}] {Message:lj}{NewLine}{Exception}";

    /// <summary>2 MB per file, rolled by size, 20 files per severity.</summary>
    private const long SizeCap = 2L * 1024 * 1024;

    public static void Init()
    {
        lock (Gate)
        {
            // Init is idempotent; a second call after a successful start does nothing, but a call
            // after Shutdown builds a fresh logger.
            if (_log != null) return;
            try
            {
                Directory.CreateDirectory(LogDir);
                Directory.CreateDirectory(DebugDir);
                Directory.CreateDirectory(SnapshotDir);
                // An unset or unparseable LLAMP_LOG_LEVEL yields null from ParseLevel, so the
                // switch falls back to Debug; numeric strings such as "3" also parse, since
                // Enum.TryParse accepts them.
                _levelSwitch = new LoggingLevelSwitch(ParseLevel(
                    Environment.GetEnvironmentVariable("LLAMP_LOG_LEVEL")) ?? LogEventLevel.Debug);
                // Each severity gets its own sub-logger with a level filter, so every event lands
                // in exactly one file: Verbose and Debug, Information, Warning, then Error and
                // Fatal.
                _log = new LoggerConfiguration()
                    .MinimumLevel.ControlledBy(_levelSwitch)
                .WriteTo.Logger(lc => lc
                    .Filter.ByIncludingOnly(e => e.Level <= LogEventLevel.Debug)
                    .WriteTo.File(Path.Combine(DebugDir, "llamp-debug-.log"),
                        outputTemplate: Template,
                        fileSizeLimitBytes: 10L * 1024 * 1024,
                        shared: true,
                        rollingInterval: RollingInterval.Hour,
                        rollOnFileSizeLimit: true,
                        retainedFileCountLimit: 2))
                .WriteTo.Logger(lc => lc
                    .Filter.ByIncludingOnly(e => e.Level == LogEventLevel.Information)
                    .WriteTo.File(Path.Combine(LogDir, "llamp-info.log"),
                        outputTemplate: Template,
                        fileSizeLimitBytes: SizeCap,
                        rollOnFileSizeLimit: true,
                        shared: true,
                        retainedFileCountLimit: 20))
                .WriteTo.Logger(lc => lc
                    .Filter.ByIncludingOnly(e => e.Level == LogEventLevel.Warning)
                    .WriteTo.File(Path.Combine(LogDir, "llamp-warn.log"),
                        outputTemplate: Template,
                        fileSizeLimitBytes: SizeCap,
                        rollOnFileSizeLimit: true,
                        shared: true,
                        retainedFileCountLimit: 20))
                .WriteTo.Logger(lc => lc
                    .Filter.ByIncludingOnly(e => e.Level >= LogEventLevel.Error)
                    .WriteTo.File(Path.Combine(LogDir, "llamp-error.log"),
                        outputTemplate: Template,
                        fileSizeLimitBytes: SizeCap,
                        rollOnFileSizeLimit: true,
                        shared: true,
                        retainedFileCountLimit: 20))
                    .CreateLogger();
                // This first line goes through the normal Write path, so it lands in the info file
                // and only appears once _log is set.
                Info("APP", $"LLamp logging started (level={_levelSwitch.MinimumLevel})");
            }
            catch { /* logging must never break the app */ }
        }
    }

    public static void Debug(string category, string message) => Write(LogEventLevel.Debug, category, message);
    public static void Info(string category, string message) => Write(LogEventLevel.Information, category, message);
    public static void Warn(string category, string message) => Write(LogEventLevel.Warning, category, message);
    public static void Error(string category, string message) => Write(LogEventLevel.Error, category, message);

    /// <summary>Periodic state line for the debug stream.</summary>
    public static void Heartbeat(string message) => Write(LogEventLevel.Debug, "HEARTBEAT", message);

    /// <summary>
    /// Panic-button target: mark the moment in the log, then snapshot the tail of
    /// the debug stream into its own timestamped file so a user report is
    /// self-contained. Never throws — logging must not break UI.
    /// </summary>
    public static void Panic(string note)
    {
        // The marker is written at Warning, so it lands in the warn file and not in the debug tail
        // the snapshot copies.
        Write(LogEventLevel.Warning, "PANIC", $"########## USER PANIC MARKER -- {note} ##########");
        SnapshotDebugTail(note);
    }

    public static void Shutdown()
    {
        lock (Gate)
        {
            // After disposal _log is nulled, so later Write calls become no-ops instead of hitting
            // a disposed logger.
            try { (_log as IDisposable)?.Dispose(); }
            catch { /* logging must never break the app */ }
            _log = null;
        }
    }

    private static void Write(LogEventLevel level, string category, string message)
    {
        // Reads the field once into a local, so a concurrent Shutdown that nulls it cannot cause a
        // null dereference mid-call; before Init or after Shutdown every write is dropped
        // silently.
        var log = _log;
        if (log == null) return;
        try
        {
            // "Cat" carries the category into the shared line template.
            log.ForContext("Cat", category).Write(level, "{Message}", message);
        }
        catch { /* logging must never break the app */ }
    }

    /// <summary>
    /// Parses the level override:
    ///   LLAMP_LOG_LEVEL=Debug|Information|Warning|Error|Fatal
    /// </summary>
    private static LogEventLevel? ParseLevel(string? s)
        => Enum.TryParse<LogEventLevel>(s, ignoreCase: true, out var l) ? l : null;

    /// <summary>Two newest debug-*.log files (incl. the live one), last 2000 lines,
    /// into logs/snapshots/panic-yyyyMMdd-HHmmss.log. FileShare.ReadWrite so Serilog
    /// can keep writing while we read.</summary>
    private static void SnapshotDebugTail(string note)
    {
        try
        {
            // Ordering by last write time, not by name, keeps the live file last even across the
            // hourly and size-based roll suffixes.
            var files = new DirectoryInfo(DebugDir).GetFiles("llamp-debug-*.log")
                .OrderBy(f => f.LastWriteTime).ToList();
            // With 0 or 1 files the snapshot simply holds fewer lines; an empty debug folder still
            // produces a snapshot file with a zero-line header.
            if (files.Count > 2) files = files.GetRange(files.Count - 2, 2);
            var tail = new List<string>();
            foreach (var f in files)
                tail.AddRange(ReadAllLinesShared(f.FullName));
            // Example: a 1500-line older file plus an 800-line live file gives 2300 lines, trimmed
            // to the last 2000.
            if (tail.Count > 2000)        // tail of that, if combined (rotation boundary)
                tail = tail.GetRange(tail.Count - 2000, 2000);
            // The name has one-second resolution, so two panics in the same second write to the
            // same path and the later one replaces the earlier.
            File.WriteAllText(
                Path.Combine(SnapshotDir, $"panic-{DateTime.Now:yyyyMMdd-HHmmss}.log"),
                $"==== PANIC SNAPSHOT {DateTime.Now:yyyy-MM-dd HH:mm:ss} -- {note} ====\n" +
                $"(recent debug tail, {tail.Count} lines)\n\n" +
                string.Join("\n", tail) + "\n");
        }
        catch { /* logging must never break the app */ }
    }

    /// <summary>Read a .log file with shared read/write access (works while a logger has it open).</summary>
    private static IEnumerable<string> ReadAllLinesShared(string path)
    {
        // FileShare.ReadWrite is required because the file sink may hold the live file open for
        // writing.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(fs);
        var lines = new List<string>();
        string? line;
        while ((line = reader.ReadLine()) != null)
            lines.Add(line);
        return lines;
    }
}
