using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BravoTra.Diagnostics;

/// <summary>Which message the crash prompt shows.</summary>
public enum CrashPromptMode { Crash, Pending, SendLogs, CrashAlreadySent }

/// <summary>How a send of logs out of settings ended.</summary>
public enum SendLogsOutcome { Canceled, Sent, Failed }

/// <summary>The user's answer to the crash prompt: whether to send, and whether to do the same
/// from now on without asking (the crash-report setting).</summary>
public readonly record struct CrashAnswer(bool Send, bool Always);

/// <summary>
/// Crash reports and logs for the tool's makers.
///
/// A fatal crash is written as a report to <c>AppLog.BaseFolder\Reports</c> before anything else,
/// so it outlives the process; it stays there until it is sent or the user declines it. Reports
/// and logs go to the report receiver whose address is the setting <c>(PRODUCT)_REPORT_URL</c>
/// (for LocoSim, the environment variable <c>LOCOSIM_REPORT_URL</c>); with no address set nothing
/// can be sent. The library shows nothing itself: the app hands it <see cref="Ask"/> for the
/// prompts and <see cref="BeforeClose"/> for what must be saved before a crash closes the app.
/// </summary>
public static class CrashReporter
{
    const int MostReports = 10;
    static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(15);
    /// <summary>Shorter while crashing: the user is waiting for the app to close.</summary>
    static readonly TimeSpan CrashSendTimeout = TimeSpan.FromSeconds(10);

    static string _product = "";
    static string _productName = "";
    static string _platform = "";
    static string _reports = "";
    static string _settings = "";
    static bool? _autoSend;
    static int _inFatal;
    /// <summary>Context and exception type of each handled error already sent this run.</summary>
    static readonly HashSet<string> HandledSent = new();

    /// <summary>Shows a prompt and returns the answer; the string is the detail to show under the
    /// message. Null means nobody can be asked: only what <see cref="AutoSend"/> allows is sent.</summary>
    public static Func<CrashPromptMode, string, CrashAnswer>? Ask { get; set; }

    /// <summary>Saves what can be saved before a crash closes the app. May be called off the UI
    /// thread.</summary>
    public static Action? BeforeClose { get; set; }

    /// <summary>The running build as major.minor.build, the same as the update check reads.</summary>
    public static string Version { get; } =
        (Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0)).ToString(3);

    /// <summary>Whether the command line asks for a test crash (<c>--test-crash [seconds]</c>).</summary>
    public static bool TestCrashRequested { get; private set; }

    /// <summary>Whether crash reports are sent without asking; null until the user has answered.
    /// Kept beside the logs, in <c>crash-reports.json</c>.</summary>
    public static bool? AutoSend
    {
        get => _autoSend;
        set
        {
            _autoSend = value;
            try
            {
                if (_settings.Length > 0)
                    File.WriteAllText(_settings, JsonSerializer.Serialize(new Settings(value)));
            }
            catch (Exception ex) { AppLog.Warn("The crash-report setting couldn't be saved", ex); }
        }
    }

    /// <summary>Turns crash reporting on, after <c>AppLog.Init</c>: where reports are kept, the
    /// saved setting, and whether a test crash was asked for.</summary>
    /// <param name="product">The product's short name, sent with each report; it also names the
    /// address setting (locosim: <c>LOCOSIM_REPORT_URL</c>).</param>
    /// <param name="productName">The name shown to the user.</param>
    /// <param name="platform">Which client this is, sent with each report.</param>
    public static void Start(string product, string productName, string platform)
    {
        _product = product;
        _productName = productName;
        _platform = platform;
        var home = AppLog.BaseFolder.Length > 0 ? AppLog.BaseFolder
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), productName);
        _reports = Path.Combine(home, "Reports");
        _settings = Path.Combine(home, "crash-reports.json");
        _autoSend = null;
        try
        {
            if (File.Exists(_settings))
                _autoSend = JsonSerializer.Deserialize<Settings>(File.ReadAllText(_settings))?.AutoSend;
        }
        catch (Exception ex) { AppLog.Warn("The crash-report setting couldn't be read", ex); }
        TestCrashRequested = Environment.GetCommandLineArgs().Contains("--test-crash");
        AppLog.Info($"{productName} {Version} ({platform}) starting on {RuntimeInformation.OSDescription}, {RuntimeInformation.FrameworkDescription}");
    }

    /// <summary>The crash pipeline: logs the crash, keeps a report on disk, sends it or asks
    /// whether to, and, when the app is <paramref name="closing"/>, saves what can be saved.
    /// Never throws.</summary>
    public static void Fatal(Exception exception, string source, bool closing)
    {
        // A crash while the first is being handled (the next frame throwing too) is only logged.
        if (Interlocked.Exchange(ref _inFatal, 1) == 1)
        {
            AppLog.Error($"Fatal ({source}) while another crash was being handled", exception);
            return;
        }
        try
        {
            AppLog.Error($"Fatal ({source})", exception);
            var body = Report("crash", source, closing, exception);
            var path = Keep(body);
            if (_autoSend == true)
            {
                var id = SendWhileCrashing(body, path);
                if (id is not null) Prompt(CrashPromptMode.CrashAlreadySent, $"Report #{id}");
            }
            else if (Prompt(CrashPromptMode.Crash, $"{exception.GetType().Name}: {exception.Message}") is { } answer)
            {
                if (answer.Always) AutoSend = answer.Send;
                if (answer.Send) SendWhileCrashing(body, path);
                else if (path is not null) Delete(path);
            }
            if (closing)
            {
                try { BeforeClose?.Invoke(); }
                catch (Exception ex) { AppLog.Error("Saving after the crash failed", ex); }
            }
        }
        catch (Exception ex) { AppLog.Error("The crash couldn't be reported", ex); }
        finally { Volatile.Write(ref _inFatal, 0); }
    }

    /// <summary>A caught error the app carries on after: logged, and sent when the user allows
    /// reports, once per context and kind of error in a run.</summary>
    public static void Handled(Exception exception, string context)
    {
        AppLog.Error($"{context}: {exception.GetType().Name}", exception);
        if (_autoSend != true) return;
        lock (HandledSent)
            if (!HandledSent.Add(context + "|" + exception.GetType().FullName)) return;
        var body = Report("handled", context, false, exception);
        _ = Task.Run(() => SendAsync(body, SendTimeout));
    }

    /// <summary>Throws the crash that <c>--test-crash</c> asks for.</summary>
    [DoesNotReturn]
    public static void ThrowTestCrash() =>
        throw new InvalidOperationException("Test crash, asked for with --test-crash");

    /// <summary>Sends the reports an earlier crash left, asking first unless the user allows
    /// reports. Sent or declined reports are removed; those that couldn't be sent wait for the
    /// next start. Never throws.</summary>
    public static async Task SendPendingAsync()
    {
        try
        {
            if (_reports.Length == 0 || !Directory.Exists(_reports)) return;
            var files = new DirectoryInfo(_reports).GetFiles("*.json").OrderByDescending(f => f.LastWriteTimeUtc).ToList();
            // The oldest beyond the last ten are dropped unsent.
            foreach (var old in files.Skip(MostReports)) Delete(old.FullName);
            files = files.Take(MostReports).ToList();
            if (files.Count == 0) return;

            if (_autoSend != true)
            {
                var answer = Prompt(CrashPromptMode.Pending,
                    $"{(files.Count == 1 ? "1 report" : $"{files.Count} reports")} from {files[^1].LastWriteTime:d MMMM yyyy}");
                if (answer is null) return;
                if (answer.Value.Always) AutoSend = answer.Value.Send;
                if (!answer.Value.Send)
                {
                    foreach (var f in files) Delete(f.FullName);
                    AppLog.Info($"{files.Count} crash report(s) declined and removed");
                    return;
                }
            }
            foreach (var f in files)
            {
                var id = await SendAsync(await File.ReadAllTextAsync(f.FullName).ConfigureAwait(false), SendTimeout).ConfigureAwait(false);
                if (id is not null) Delete(f.FullName);
            }
        }
        catch (Exception ex) { AppLog.Warn("Pending crash reports couldn't be sent", ex); }
    }

    /// <summary>Sends the end of the log, after asking; the id is the receiver's, shown to the user
    /// to quote. Never throws.</summary>
    public static async Task<(SendLogsOutcome Outcome, string? Id)> SendLogsAsync()
    {
        try
        {
            var log = AppLog.Tail();
            var lines = log.Length == 0 ? 0 : log.Split('\n').Length;
            var answer = Prompt(CrashPromptMode.SendLogs, $"The last {lines} lines of {_productName}'s log ({Math.Max(1, log.Length / 1024)} KB)");
            if (answer is not { Send: true }) return (SendLogsOutcome.Canceled, null);
            var id = await SendAsync(Report("logs", "settings", false, null, log), SendTimeout).ConfigureAwait(false);
            return id is null ? (SendLogsOutcome.Failed, null) : (SendLogsOutcome.Sent, id);
        }
        catch (Exception ex)
        {
            AppLog.Warn("The logs couldn't be sent", ex);
            return (SendLogsOutcome.Failed, null);
        }
    }

    static CrashAnswer? Prompt(CrashPromptMode mode, string details)
    {
        var ask = Ask;
        if (ask is null) return null;
        try { return ask(mode, details); }
        catch (Exception ex)
        {
            AppLog.Warn($"The crash prompt ({mode}) failed", ex);
            return null;
        }
    }

    static string Report(string kind, string source, bool closing, Exception? exception, string? log = null) =>
        JsonSerializer.Serialize(new
        {
            product = _product,
            productName = _productName,
            platform = _platform,
            version = Version,
            kind,
            source,
            closing,
            time = DateTime.UtcNow,
            os = RuntimeInformation.OSDescription,
            runtime = RuntimeInformation.FrameworkDescription,
            exception = exception is null ? null : new { type = exception.GetType().FullName, message = exception.Message, text = exception.ToString() },
            log = log ?? AppLog.Tail(),
        });

    /// <summary>Writes a report to the reports folder; null if it couldn't be written.</summary>
    static string? Keep(string body)
    {
        try
        {
            Directory.CreateDirectory(_reports);
            var path = Path.Combine(_reports, $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.json");
            File.WriteAllText(path, body, Encoding.UTF8);
            return path;
        }
        catch (Exception ex)
        {
            AppLog.Error("The crash report couldn't be kept", ex);
            return null;
        }
    }

    /// <summary>Sends the crash's report from the crashing thread and removes its kept copy once
    /// taken. The send runs on the pool, so a crashed UI thread's context is never waited on.</summary>
    static string? SendWhileCrashing(string body, string? path)
    {
        var id = Task.Run(() => SendAsync(body, CrashSendTimeout)).GetAwaiter().GetResult();
        if (id is not null && path is not null) Delete(path);
        return id;
    }

    /// <summary>
    /// Posts one report to the receiver and returns the id it gives back, or null when nothing took
    /// it (no address set, not reachable, an error status, or no id in the reply).
    ///
    /// Request: <c>POST (LOCOSIM_REPORT_URL)</c>, <c>Content-Type: application/json; charset=utf-8</c>,
    /// body <c>{"product","productName","platform","version","kind":"crash|handled|logs","source",
    /// "closing","time","os","runtime","exception":{"type","message","text"}|null,"log"}</c>; the log
    /// is at most 150,000 characters. Expected reply: a 2xx status with <c>{"id":"..."}</c> (a string
    /// or a number).
    /// </summary>
    static async Task<string?> SendAsync(string body, TimeSpan timeout)
    {
        var url = Environment.GetEnvironmentVariable(_product.ToUpperInvariant() + "_REPORT_URL");
        if (string.IsNullOrWhiteSpace(url))
        {
            AppLog.Warn("No report receiver is set, so the report wasn't sent");
            return null;
        }
        try
        {
            using var http = new HttpClient { Timeout = timeout };
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await http.PostAsync(url, content).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            string? id = null;
            if (response.IsSuccessStatusCode)
            {
                using var reply = JsonDocument.Parse(text);
                if (reply.RootElement.ValueKind == JsonValueKind.Object && reply.RootElement.TryGetProperty("id", out var value))
                    id = value.ValueKind == JsonValueKind.String ? value.GetString() : value.ValueKind == JsonValueKind.Number ? value.GetRawText() : null;
            }
            AppLog.Info($"Report receiver answered {(int)response.StatusCode}{(id is null ? ", no id" : $", report #{id}")}");
            return string.IsNullOrEmpty(id) ? null : id;
        }
        catch (Exception ex)
        {
            AppLog.Warn("The report receiver couldn't be reached", ex);
            return null;
        }
    }

    static void Delete(string path)
    {
        try { File.Delete(path); } catch (Exception ex) { AppLog.Warn("A crash report couldn't be removed", ex); }
    }

    sealed record Settings(bool? AutoSend);
}
