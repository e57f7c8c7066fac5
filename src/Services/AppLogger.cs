using System.Diagnostics;
using System.IO;

namespace ObsaRex.Services;

// Level + timestamp on every record, not just raw bytes. One Write() for everything,
// locked by one object. Numbered is service-only.

/// <summary>Ordered by severity; the names travel over the pipe and into the log file.</summary>
public enum LogLevel { Debug, Info, Ok, Warn, Error }

/// <summary>A single log record. Immutable — created at write time.</summary>
public record LogEntry(DateTime Time, LogLevel Level, string Message)
{
    public string ForUi() => $"{Time:HH:mm:ss.fff} [{Level.ToString().ToUpper()}] {Message}";
    /// <summary>
    /// Level padded to five characters so messages line up in the file; the UI form drops the date.
    /// </summary>
    public string ForFile() => $"{Time:yyyy-MM-dd HH:mm:ss.fff} [{Level.ToString().ToUpper(),-5}] {Message}";
    public override string ToString() => ForUi();
}

/// <summary>
/// Thread-safe file + in-memory logger with rotation.
/// </summary>
public static class AppLogger
{
    /// <summary>
    /// Resolved once, on first use, from SharedDir. Mode must be set by then, and later Mode
    /// changes do not move the log.
    /// </summary>
    private static readonly string Dir = AppEnv.SharedDir;
    private static readonly string LogPath = Path.Combine(Dir, "app.log");
    /// <summary>
    /// Only one backup: each rotation discards the previous app.log.1.
    /// </summary>
    private static readonly string BakPath = LogPath + ".1";
    private static readonly object Gate = new();
    private static readonly Queue<LogEntry> Recent = new();
    /// <summary>
    /// Checked before each append, so the file can end one record past 2 MB (2,097,152 bytes).
    /// </summary>
    private const long MaxBytes = 2 * 1024 * 1024;   // 2MB, then rotate → app.log.1
    private const int RecentMax = 1000;

    /// <summary>Fires on the logging thread for every written line.</summary>
    public static event Action<LogEntry>? Logged;

    public static void Debug(string m) => Write(LogLevel.Debug, m);
    public static void Info(string m) => Write(LogLevel.Info, m);
    public static void Ok(string m) => Write(LogLevel.Ok, m);
    public static void Warn(string m) => Write(LogLevel.Warn, m);
    public static void Error(string m) => Write(LogLevel.Error, m);

    private static void Write(LogLevel level, string message)
    {
        var entry = new LogEntry(DateTime.Now, level, message);
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                if (File.Exists(LogPath) && new FileInfo(LogPath).Length > MaxBytes)
                {
                    // If the move fails, drop the current log rather than let it grow; if that
                    // fails too, appending continues.
                    try
                    {
                        if (File.Exists(BakPath)) File.Delete(BakPath);
                        File.Move(LogPath, BakPath);
                    }
                    catch { try { File.Delete(LogPath); } catch { } }
                }
                File.AppendAllText(LogPath, entry.ForFile() + Environment.NewLine);
            }
            catch { /* logging must never throw */ }
        }

        // In-memory buffer for the UI console, and to fire Logged.
        // Debug lines go to disk only. Keep them out of the UI ring and the service
        // numbered stream so they cannot flood those outputs.
        if (level != LogLevel.Debug)
        {
            lock (Gate)
            {
                Recent.Enqueue(entry);
                while (Recent.Count > RecentMax) Recent.Dequeue();

                // In service mode, stamp every entry with a monotonic local seq so a
                // poller can ask for exactly what came after the last seq it saw.
                if (AppEnv.IsService)
                {
                    // Incremented under Gate, so seqs are unique and rising from 1; 0 means none
                    // yet. Debug entries never get one.
                    Numbered.Enqueue((++_seq, entry));
                    while (Numbered.Count > RecentMax) Numbered.Dequeue();
                }
            }
            // Raised outside the lock, on the writer's thread.
            Logged?.Invoke(entry);
        }

    }

    // Monotonic cursor over the numbered service stream.
    private static readonly Queue<(long Seq, LogEntry Entry)> Numbered = new();
    private static long _seq;

    /// <summary>Latest assigned seq (0 if none yet).</summary>
    public static long LastSeq { get { lock (Gate) return _seq; } }

    /// <summary>Entries with seq strictly greater than <paramref name="after"/>, oldest first,
    /// at most <paramref name="max"/> of the newest.</summary>
    public static List<(long Seq, LogEntry Entry)> Since(long after, int max = 300)
    {
        // If more than max entries are newer, the oldest are skipped: after 100 with 101..700 held
        // and max 300 returns 401..700. Entries already pushed out by the 1000 cap are gone.
        lock (Gate)
            return Numbered.Where(x => x.Seq > after).TakeLast(max).ToList();
    }

    /// <summary>UI-side injection — surfaces entries recorded elsewhere
    /// without writing them to the log file again.</summary>
    public static void Inject(LogEntry entry)
    {
        lock (Gate)
        {
            Recent.Enqueue(entry);
            while (Recent.Count > RecentMax) Recent.Dequeue();
        }
        Logged?.Invoke(entry);
    }

    /// <summary>
    /// Persistent log file path (for "Open log" / support gather).
    /// Note: in Service mode this is the machine-wide <see cref="AppEnv.ServiceDataDir"/>.
    /// </summary>
    public static string LogFilePath => LogPath;

    // ---- inspection ----
    /// <summary>Recent events for the UI console.</summary>
    public static LogEntry[] RecentEvents()
    {
        lock (Gate) return Recent.ToArray();
    }

    /// <summary>Entire log file contents (empty if none).</summary>
    public static string ReadAll()
    {
        // Under Gate so rotation cannot move the file mid-read; app.log.1 is not included.
        lock (Gate)
        {
            try { return File.Exists(LogPath) ? File.ReadAllText(LogPath) : ""; }
            catch { return ""; }
        }
    }

    /// <summary>Open the log file in the default text editor (creates it if absent).</summary>
    public static void OpenInEditor()
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Dir);
                if (!File.Exists(LogPath)) File.WriteAllText(LogPath, "");
            }
            // Outside the lock; UseShellExecute opens the file with its associated editor. The
            // process object is only a handle to the editor and is released at once.
            Process.Start(new ProcessStartInfo(LogPath) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) { Warn("Could not open log: " + ex.Message); }
    }

}
