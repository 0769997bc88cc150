using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;

namespace LocoSim.Models;

/// <summary>What happened on the layout, for one day.</summary>
public sealed class DayRecord
{
    public int Day { get; set; }
    public Dictionary<Cargo, int> Delivered { get; set; } = [];
    public Dictionary<string, TrainDay> Trains { get; set; } = [];
    public Dictionary<string, StationDay> Stations { get; set; } = [];
    public int Journeys { get; set; }
    public int Wagonloads => System.Linq.Enumerable.Sum(Delivered.Values);
    public int GaveUp { get; set; }
    public int Departures { get; set; }
    public int Late { get; set; }
    public double LongestCalm { get; set; }
    /// <summary>
    /// Goal names already counted today, so each goal is announced once a day; a new day starts
    /// with none.
    /// </summary>
    public List<string> Met { get; set; } = [];     // goals already counted, so each fires once
    public int Flights { get; set; }
    public int FlewIn { get; set; }
    public int FlewOut { get; set; }
    public int HeliLandings { get; set; }
    public int Patients { get; set; }

    /// <summary>
    /// Makes a train's entry on first use, so callers can add to it straight away.
    /// </summary>
    public TrainDay Train(string name) =>
        Trains.TryGetValue(name, out TrainDay d) ? d : Trains[name] = new TrainDay();

    public StationDay Station(string name) =>
        Stations.TryGetValue(name, out StationDay d) ? d : Stations[name] = new StationDay();
}

public sealed class TrainDay
{
    public int Journeys { get; set; }
    public int Wagonloads { get; set; }
    public double Distance { get; set; }
    public int Departures { get; set; }
    public int OnTime { get; set; }
}

public sealed class StationDay
{
    public int SetOff { get; set; }
    public int Arrived { get; set; }
    public int GaveUp { get; set; }
}

/// <summary>
/// One goal, as shown: how far along, and whether it can still be met. An immutable value.
/// </summary>
public sealed record Goal(string Name, string Detail, double Progress, bool Missed = false)
{
    public bool Met => Progress >= 1 && !Missed;
}

/// <summary>
/// Goals, and the record behind them: today's counts and the days before.
/// </summary>
public sealed class Ledger
{
    public DayRecord Today { get; private set; } = new();
    public List<DayRecord> Past { get; } = [];
    public const int DaysKept = 7;
    /// <summary>
    /// Seconds: the calm goal is ten minutes.
    /// </summary>
    public const double CalmFor = 600;
    public const int OnTimeGoal = 10;

    private static readonly string[] Names =
        ["Willoughby", "Ashby", "Brookfield", "Coldharbour", "Dunmore", "Elmstead", "Fernhill", "Greywater",
         "Hollins", "Ivybridge", "Kingsmead", "Larkhill", "Millbrook", "Northam", "Oakhurst", "Pendle"];

    /// <summary>The name a platform's station goes by: the Nth station gets the Nth name, numbered once the names run out.</summary>
    public static string NameOf(Layout layout, SceneryItem platform)
    {
        List<SceneryItem> buildings = [.. layout.Scenery.Where(s => SceneryItem.IsStop(s.Kind))];
        if (!buildings.Contains(platform)) return "A station";
        // Platforms that belong to one station share a number, in the order their stations first
        // appear; names then follow that number, so removing an earlier station renames the later
        // ones.
        int number = buildings.Where(b => Signalling.StationOf(buildings, b) == b).ToList()
            .IndexOf(Signalling.StationOf(buildings, platform));
        return number < 0 ? "A station"
            : number < Names.Length ? Names[number] : $"{Names[number % Names.Length]} {number / Names.Length + 1}";
    }

    /// <summary>Distance run under power.</summary>
    public void Ran(Train train, double distance)
    {
        // Coasting, and any distance of zero or below, are not counted.
        if (!train.Powered || distance <= 0) return;
        Today.Train(train.Name).Distance += distance;
    }

    /// <summary>A tick: the longest spell nobody has given up on.</summary>
    public void Tick(double dt)
    {
        Calm += dt;
        Today.LongestCalm = Math.Max(Today.LongestCalm, Calm);
    }

    public double Calm { get; private set; }
    /// <summary>
    /// Anything shown from the ledger can redraw when this number changes.
    /// </summary>
    public int Version { get; private set; }   // bumps on every change

    public void Journeys(Train train, string station, int count)
    {
        Today.Journeys += count;
        Today.Train(train.Name).Journeys += count;
        Today.Station(station).Arrived += count;
        Version++;
    }

    public void SetOff(string station, int count)
    {
        Today.Station(station).SetOff += count;
        Version++;
    }

    /// <summary>
    /// Someone gave up waiting: counted, and the calm spell starts again.
    /// </summary>
    public void GaveUp(string station, int count)
    {
        Today.GaveUp += count;
        Today.Station(station).GaveUp += count;
        // A give-up restarts the calm spell; the longest one already recorded today stays.
        Calm = 0;
        Version++;
    }

    public void Delivered(Cargo cargo, int count, string? by)
    {
        Today.Delivered[cargo] = Today.Delivered.GetValueOrDefault(cargo) + count;
        if (by != null) Today.Train(by).Wagonloads += count;
        Version++;
    }

    public void Departed(Train train, bool onTime)
    {
        TrainDay t = Today.Train(train.Name);
        t.Departures++; Today.Departures++;
        if (onTime) t.OnTime++; else Today.Late++;
        Version++;
    }
    public void Landed() { Today.Flights++; Version++; }
    public void TookOff(int people) { Today.Flights++; Today.FlewOut += people; Version++; }
    public void FlewIn(int people) { Today.FlewIn += people; Version++; }
    public void HeliLanded(bool patient) { Today.HeliLandings++; if (patient) Today.Patients++; Version++; }

    public void NewDay(int day)
    {
        // Day 0 with nothing counted is not kept, so a new start leaves no empty day in the past.
        if (Today.Day > 0 || Today.Journeys + Today.Wagonloads + Today.GaveUp > 0)
        {
            // Newest first; only the last DaysKept days are held.
            Past.Insert(0, Today);
            if (Past.Count > DaysKept) Past.RemoveAt(Past.Count - 1);
        }
        Today = new DayRecord { Day = day };
        Version++;
    }

    /// <summary>
    /// Puts today's counts back to nought without changing the day number.
    /// </summary>
    public void StartOver()
    {
        // Calm goes back to nought too, but the past days stay.
        Today = new DayRecord { Day = Today.Day };
        Calm = 0;
        Version++;
    }

    public void Numbered(int day)
    {
        if (Today.Day == day) return;
        Today.Day = day;
        Version++;
    }

    /// <param name="timetable">whether the per-departure goal is in play: it only makes sense alongside a timetable</param>
    /// <remarks>
    /// The goals change with what is on the baseboard: carrying passengers needs passenger trains and two
    /// stops, delivering goods needs a barn, a factory and a goods train.
    /// </remarks>
    public List<Goal> Goals(Layout layout, bool timetable)
    {
        var goals = new List<Goal>();
        int seats = layout.Trains.Where(t => t.Powered && t.Role == TrainRole.Passenger).Sum(Passengers.Seats);
        bool passengers = seats > 0 && layout.Scenery.Count(s => SceneryItem.IsStop(s.Kind)) >= 2;
        if (passengers)
        {
            // Three journeys per seat, rounded to the nearest 50, with 100 at least: 40 seats give
            // 120, rounded to 100; 90 seats give 270, rounded to 250.
            int target = Math.Max(100, (int)Math.Round(seats * 3 / 50.0) * 50);
            goals.Add(new Goal($"Carry {target} passengers",
                $"{Today.Journeys} of {target} journeys", (double)Today.Journeys / target));
            goals.Add(new Goal("Ten minutes with nobody giving up",
                "longest spell " + Minutes(Today.LongestCalm) + " of 10 minutes", Today.LongestCalm / CalmFor));
        }
        bool goods = layout.Scenery.Any(s => s.Kind == SceneryKind.Barn) &&
            layout.Scenery.Any(s => s.Kind == SceneryKind.Factory) &&
            layout.Trains.Any(t => t.Powered && t.Role == TrainRole.Goods);
        if (goods)
        {
            const int target = 12;
            goals.Add(new Goal($"Deliver {target} wagonloads",
                $"{Today.Wagonloads} of {target} delivered", Today.Wagonloads / (double)target));
        }
        goals.AddRange(layout.Diary.Goals(layout));
        if (timetable)
        {
            // On time is counted as departures less late ones; one late departure marks the goal
            // missed for the day.
            int onTime = Today.Departures - Today.Late;
            goals.Add(new Goal($"{OnTimeGoal} departures, every one on time",
                Today.Late > 0 ? $"{Today.Late} late" : $"{onTime} of {OnTimeGoal} on time",
                onTime / (double)OnTimeGoal, Today.Late > 0));
        }
        return goals;
    }

    /// <summary>Records any goal met for the first time today, and gives back their names.</summary>
    public List<string> CheckGoals(Layout layout, bool timetable)
    {
        var met = new List<string>();
        // Goals are worked out afresh each check, so one that leaves play and then comes back has
        // still been counted once.
        foreach (Goal g in Goals(layout, timetable).Where(g => g.Met && !Today.Met.Contains(g.Name)))
        {
            Today.Met.Add(g.Name);
            met.Add(g.Name);
            Version++;
        }
        return met;
    }

    /// <summary>
    /// 125 seconds shows as "2:05".
    /// </summary>
    private static string Minutes(double seconds) => $"{Math.Floor(seconds / 60):0}:{Math.Floor(seconds % 60):00}";

    /// <summary>Put the counts back as saved.</summary>
    public void Restore(DayRecord today, List<DayRecord> past, double calm)
    {
        Today = today ?? new DayRecord();
        Past.Clear();
        // Restoring keeps at most DaysKept past days; a missing today starts at day 0.
        if (past != null) Past.AddRange(past.Take(DaysKept));
        Calm = calm;
        Version++;
    }
}
