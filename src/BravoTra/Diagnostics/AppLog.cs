using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BravoTra.Diagnostics;

/// <summary>The tool's log. Entries are written to daily files under the user's local application data
/// folder (<see cref="Init"/>), and the last lines are kept in memory as well so they can be offered for
/// copying (<see cref="Tail"/>). Every method swallows its own failures: a failure to write the log is
/// silent.</summary>
public static class AppLog
{
    const long MostFileBytes = 5 * 1000 * 1000;
    const int KeepFiles = 10;
    const int KeepLines = 300;
    const int MostTailChars = 150_000;

    /// <summary><c>LocalApplicationData\(name)</c>, a per-user folder. <c>BaseFolder\Logs</c> is where
    /// the <c>log-…</c> files go.</summary>
    public static string BaseFolder { get; private set; } = "";
    public static string Folder { get; private set; } = "";

    /// <summary>
    /// Guards Recent, _file and file appends; Tail takes it too, so it never reads a half-written
    /// line from this process.
    /// </summary>
    static readonly object Gate = new();
    static readonly Queue<string> Recent = new();
    static string? _file;

    /// <summary>Sets where the logs live and deletes the old ones before anything is written.</summary>
    public static void Init(string appFolderName)
    {
        BaseFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appFolderName);
        Folder = Path.Combine(BaseFolder, "Logs");
        try
        {
            Directory.CreateDirectory(Folder);
            // Most recently written first: the newest ten files are kept.
            foreach (var old in new DirectoryInfo(Folder).GetFiles("log-*.txt")
                .OrderByDescending(f => f.LastWriteTimeUtc).Skip(KeepFiles))
                try { old.Delete(); } catch { }
        }
        catch { }
    }

    public static void Info(string message) => Write("INFO", message, null);
    public static void Warn(string message, Exception? ex = null) => Write("WARN", message, ex);
    public static void Error(string message, Exception? ex = null) => Write("ERROR", message, ex);

    /// <summary>The last lines of the log, read from disk with sharing that allows a writer holding the
    /// file open (share Read | Write | Delete). Falls back to what was written this session if there is
    /// no file to read. At most 150,000 characters are returned.</summary>
    public static string Tail()
    {
        lock (Gate)
        {
            try
            {
                if (Folder.Length > 0 && Directory.Exists(Folder))
                {
                    // Only the three most recent files, and only those matching the log name.
                    var files = new DirectoryInfo(Folder).GetFiles("log-*.txt").OrderBy(f => f.LastWriteTimeUtc).TakeLast(3);
                    var lines = new Queue<string>();
                    foreach (var f in files)
                    {
                        using var fs = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                        using var r = new StreamReader(fs, Encoding.UTF8);
                        for (string? line; (line = r.ReadLine()) is not null;)
                        {
                            lines.Enqueue(line);
                            // Keeps a sliding window of the last 300 lines across the files read
                            // oldest first, so the newest file's lines survive.
                            if (lines.Count > KeepLines) _ = lines.Dequeue();
                        }
                    }
                    if (lines.Count > 0)
                    {
                        var all = string.Join(Environment.NewLine, lines);
                        // Cuts from the front so the newest text is kept; e.g. 160,000 characters
                        // lose their first 10,000.
                        return all.Length <= MostTailChars ? all : all[^MostTailChars..];
                    }
                }
            }
            catch { }
            // Also reached when the files exist but are all empty, or when reading throws.
            return string.Join(Environment.NewLine, Recent);
        }
    }

    static void Write(string level, string message, Exception? ex)
    {
        try
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] ({Environment.CurrentManagedThreadId}) {message}";
            if (ex is not null) line += Environment.NewLine + ex;
            lock (Gate)
            {
                // Splits so an exception's stack trace counts as many lines, each trimmed of its
                // carriage return, keeping the in-memory copy at 300 lines.
                foreach (var part in line.Split('\n'))
                {
                    Recent.Enqueue(part.TrimEnd('\r'));
                    if (Recent.Count > KeepLines) _ = Recent.Dequeue();
                }
                // Before Init there is no folder, so entries are only kept in memory.
                if (Folder.Length == 0) return;
                File.AppendAllText(CurrentFile(), line + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch { }
    }

    /// <summary>Today's file in local time, rolling over at midnight and to a numbered file at 5 MB.
    /// Called with the gate held.</summary>
    static string CurrentFile()
    {
        var day = $"log-{DateTime.Now:yyyyMMdd}";
        // Reuses the cached path only while it still names today's file and is under the cap; a
        // deleted file counts as usable and is recreated by the append.
        if (_file is not null && Path.GetFileName(_file).StartsWith(day)
            && (!File.Exists(_file) || new FileInfo(_file).Length < MostFileBytes))
            return _file;

        // Probes log-YYYYMMDD.txt, then -2, -3 and so on, returning the first that is missing or
        // under 5,000,000 bytes. A file only rolls after the write that pushes it past the cap, so
        // files can end slightly above it.
        for (int part = 1; ; part++)
        {
            var path = Path.Combine(Folder, part == 1 ? day + ".txt" : $"{day}-{part}.txt");
            if (!File.Exists(path) || new FileInfo(path).Length < MostFileBytes) return _file = path;
        }
    }
}
