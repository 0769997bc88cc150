using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using BravoTra.Diagnostics;

namespace LocoSim.Licensing;

/// <summary>
/// How long someone may play without a code: 30 minutes on the first day,
/// then 15 minutes a day after that. Time is counted only while the app is
/// running — not once when it closes — and how much a person has used is
/// kept on this computer, so closing and reopening the app doesn't give the
/// time back.
/// </summary>
public sealed class TrialAllowance
{
    public const int FirstDayMinutes = 30;
    public const int DailyMinutes = 15;

    /// <summary>How much unsaved play builds up before it is written out.</summary>
    private const double SaveEverySeconds = 15;

    private double _unsavedSeconds;
    private bool _changed;
    private string _path = "";
    private Func<DateTime> _now = () => DateTime.Now;

    /// <summary>The day the used time belongs to, as yyyy-MM-dd.</summary>
    public string? Day { get; set; }
    /// <summary>How much has been played on that day, in seconds.</summary>
    public double UsedSeconds { get; set; }
    /// <summary>Once this is set the first-day allowance has gone.</summary>
    public bool FirstDayOver { get; set; }

    /// <summary>
    /// Only Day, UsedSeconds and FirstDayOver are stored; the values worked out from them stay out
    /// of the file.
    /// </summary>
    [JsonIgnore]
    public int MinutesToday {
        get {
            // This getter can move Day forward and reset UsedSeconds, so reading the allowance
            // also marks it for saving.
            CatchUpToToday();
            return FirstDayOver ? DailyMinutes : FirstDayMinutes;
        }
    }

    /// <summary>
    /// For example, on the first day 1800 seconds are allowed; after 1000 used, SecondsLeft is 800
    /// and MinutesLeft rounds 13.3 up to 14.
    /// </summary>
    [JsonIgnore] public double SecondsLeft => Math.Max(0, MinutesToday * 60 - UsedSeconds);
    [JsonIgnore] public int MinutesLeft => (int)Math.Ceiling(SecondsLeft / 60);
    [JsonIgnore] public bool Spent => SecondsLeft <= 0.0;

    /// <summary>
    /// Read what was recorded before. A missing or unreadable file is just a
    /// fresh day's first-day allowance — the trial never stops someone
    /// because a file would not read.
    /// </summary>
    public static TrialAllowance Load(string? folder = null, Func<DateTime>? now = null)
    {
        folder ??= Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LocoSim");
        var path = Path.Combine(folder, "trial.json");
        TrialAllowance allowance;
        try {
            // A file holding the JSON literal null deserializes to null and falls back to a fresh
            // allowance.
            allowance = JsonSerializer.Deserialize<TrialAllowance>(File.ReadAllText(path)) ?? new();
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) {
            AppLog.Warn("The trial's time couldn't be read", ex);
            allowance = new();
        }
        allowance._path = path;
        // An injected clock replaces DateTime.Now so day changes can be driven from outside.
        allowance._now = now ?? allowance._now;
        // A negative saved value would add time beyond the allowance, so it is clamped to zero.
        allowance.UsedSeconds = Math.Max(0, allowance.UsedSeconds);
        return allowance;
    }

    /// <summary>Record a stretch of play.</summary>
    public void AddTime(double seconds)
    {
        // The first recorded play fixes the day. Until then Day stays null and CatchUpToToday does
        // nothing.
        Day ??= Today();
        CatchUpToToday();
        UsedSeconds += seconds;
        _changed = true;
        _unsavedSeconds += seconds;
        // Writing waits until at least 15 seconds of play have built up, so frequent small ticks
        // don't each touch the disk.
        if (_unsavedSeconds >= SaveEverySeconds) Save();
    }

    public void Save()
    {
        if (!_changed) return;
        // The flags are cleared before the write is tried, so a failed write is not retried until
        // more time is added.
        _changed = false;
        _unsavedSeconds = 0;
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(this));
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private string Today() => _now().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// When the day changes the used time starts again from zero, and after
    /// the first day the daily allowance comes back. Running the clock back
    /// keeps what was already used.
    /// </summary>
    private void CatchUpToToday()
    {
        if (Day == null) return;
        var today = Today();
        // Ordinal comparison orders these as dates only because Today() writes a fixed-width
        // yyyy-MM-dd in the invariant culture; changing that format breaks the comparison.
        var comparison = string.CompareOrdinal(today, Day);
        if (comparison == 0) return;
        // Only a move forward clears the used time and ends the first day. A clock set backward
        // just takes the earlier date and keeps UsedSeconds, so it gives no fresh allowance.
        if (comparison > 0) {
            UsedSeconds = 0;
            FirstDayOver = true;
        }
        Day = today;
        _changed = true;
    }
}
