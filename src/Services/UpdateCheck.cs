using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows.Threading;

namespace LocoSim.Services;

/// <summary>
/// Asks the maker's site for the newest LocoSim and reports whether there is one.
///
/// The check is one small, anonymous read of a version file. While the answer is on the way
/// the state says so; when none comes the state goes to Unknown and nothing else changes.
/// It never starts a download or an install.
/// </summary>
public sealed class UpdateCheck
{
    public enum Status
    {
        /// <summary>"Check for updates" is off: LocoSim did not even ask.</summary>
        Off,
        NotYet,
        Checking,
        /// <summary>The newest LocoSim there is.</summary>
        Latest,
        /// <summary>There is a newer LocoSim.</summary>
        Available,
        /// <summary>The check could not be finished.</summary>
        Unknown
    }

    /// <summary>
    /// The running build, trimmed to major.minor.build.
    /// </summary>
    public static Version Running { get; } = Trim(
        System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version);

    /// <summary>
    /// The file LocoSim reads: version.json in the downloads folder.
    /// </summary>
    public const string VersionUrl =
        "https://trains.example/locosim/downloads/version.json";

    /// <summary>
    /// Where the current LocoSim is. The fallback for a version.json that names no page.
    /// </summary>
    public const string DownloadUrl = "https://trains.example/locosim/";

    /// <summary>
    /// One client is shared by every check. A reply slower than 15 seconds surfaces as
    /// TaskCanceledException and is reported as the site not answering in time.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly string _versionUrl;
    private readonly System.Windows.Threading.DispatcherTimer _first = new()
        { Interval = TimeSpan.FromSeconds(10) };
    private readonly System.Windows.Threading.DispatcherTimer _timer = new()
        { Interval = TimeSpan.FromHours(6) };
    private bool _busy, _enabled;

    /// <summary>Where to point the maker — the page named in version.json, else DownloadUrl.</summary>
    public string PageUrl { get; private set; } = DownloadUrl;

    public UpdateCheck(bool enabled, string? versionUrl = null)
    {
        _enabled = enabled;
        _versionUrl = versionUrl ?? Environment.GetEnvironmentVariable("LOCOSIM_UPDATE_URL") ?? VersionUrl;
        // The initial state follows the saved setting before any tick or Start.
        State = enabled ? Status.NotYet : Status.Off;

        // The first look stops its own timer, so it fires once, ten seconds after Start.
        _first.Tick += async (_, _) => { _first.Stop(); await CheckAsync(); };
        _timer.Tick += async (_, _) => await CheckAsync();
    }

    public event Action? Changed;

    public Status State { get; private set; }
    public Version? Newest { get; private set; }
    public DateTime? CheckedAt { get; private set; }

    /// <summary>Why the last check could not be finished, in the words about to be shown. Empty otherwise.</summary>
    public string Problem { get; private set; } = "";

    /// <summary>When LocoSim opens: one look a little while after it settles, and again every
    /// few hours while it is left running.</summary>
    public void Start()
    {
        // The six-hour timer runs even when the check is off. Its ticks fall through to Off in
        // CheckAsync, so turning the setting on later needs no restart.
        _timer.Start();
        if (_enabled) _first.Start();
    }

    public void Stop() { _first.Stop(); _timer.Stop(); }

    /// <summary>"Check for updates" in the menu. Ticking it asks at once; unticking turns the
    /// check off.</summary>
    public async Task SetEnabledAsync(bool enabled)
    {
        _enabled = enabled;
        if (enabled) await CheckAsync();
        else Set(Status.Off);
    }

    public async Task CheckAsync(bool asked = false)
    {
        // Every caller runs on the dispatcher thread, and the flag is set before the first await.
        // So a timer tick and a menu click that overlap send one request. The later call returns
        // without touching State.
        if (_busy) return;
        // An explicit request (asked) runs even with the setting off. Timer ticks with the setting
        // off only report Off.
        if (!asked && !_enabled) { Set(Status.Off); return; }

        _busy = true;
        Set(Status.Checking);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, _versionUrl);
            request.Headers.UserAgent.ParseAdd($"LocoSim/{Running}");
            // The host caches by URL: the build just published has to be the build the check
            // finds.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };

            using var response = await Http.SendAsync(request);
            response.EnsureSuccessStatusCode();

            (var newest, PageUrl) = Read(await response.Content.ReadAsStringAsync());
            Newest = newest;
            Problem = "";
            CheckedAt = DateTime.Now;
            // State is set last so that Changed listeners already see the new Newest, Problem and
            // CheckedAt.
            Set(IsNewer(newest, Running) ? Status.Available : Status.Latest);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                             or JsonException or FormatException
                                             or InvalidOperationException)
        {
            // A check that cannot answer is not a layout problem. It is written down and the
            // state says it.
            Problem = ex is TaskCanceledException
                ? $"{SiteHost} didn't answer in time"
                : ex.Message.TrimEnd('.');
            BravoTra.Diagnostics.AppLog.Warn($"Update check failed: {Problem}");
            CheckedAt = DateTime.Now;
            Set(Status.Unknown);
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Changed is raised on every call, even when the state is the same as before.
    /// </summary>
    private void Set(Status state) { State = state; Changed?.Invoke(); }

    private const string SiteHost = "trains.example";
    private const string PagePath = "/locosim/";

    /// <summary>
    /// One answer, read whole. A file the check cannot read is an error, not a "you're all
    /// up to date".
    /// </summary>
    public static (Version Newest, string PageUrl) Read(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;

        // A root that is not an object, or a "version" that is missing or not a string, gives
        // null. Null then fails below as a FormatException, not as up to date.
        var text = root.ValueKind == JsonValueKind.Object
                   && root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

        // "v1.4.2" and " 1.4 " are accepted. A bare "2" fails, because Version.TryParse needs at
        // least major.minor.
        if (string.IsNullOrWhiteSpace(text) || !Version.TryParse(text.Trim().TrimStart('v', 'V'), out var newest))
            throw new FormatException($"The version file names no version LocoSim can read (\"{text}\").");

        // Where "a newer LocoSim is ready" points. Absolute HTTPS on the site's own LocoSim
        // pages only: the name in a public file says where a click goes, so it is not believed
        // blindly. Anything else falls back to DownloadUrl.
        var page = DownloadUrl;
        if (root.TryGetProperty("page", out var p) && p.ValueKind == JsonValueKind.String
            && p.GetString() is { } named
            && Uri.TryCreate(named, UriKind.Absolute, out var pageUri)
            && pageUri.Scheme == Uri.UriSchemeHttps
            && (pageUri.Host.Equals(SiteHost, StringComparison.OrdinalIgnoreCase)
                || pageUri.Host.Equals("www." + SiteHost, StringComparison.OrdinalIgnoreCase))
            && pageUri.AbsolutePath.StartsWith(PagePath, StringComparison.OrdinalIgnoreCase))
        {
            page = pageUri.ToString();
        }

        return (Trim(newest), page);
    }

    /// <summary>
    /// Whether the published build is newer than the one running. Revision numbers are
    /// ignored on both sides.
    /// </summary>
    public static bool IsNewer(Version? published, Version running) =>
        Trim(published) > Trim(running);

    /// <summary>
    /// Version reports a missing build or minor as -1, so it is clamped to 0. A null version
    /// becomes 0.0.0, which anything published is newer than.
    /// </summary>
    private static Version Trim(Version? version) =>
        version == null ? new Version(0, 0, 0)
        : new Version(version.Major, Math.Max(0, version.Minor), Math.Max(0, version.Build));
}
