using System;
using System.Collections.Generic;

namespace LocoSim.Models;

/// <summary>
/// What the player selected: <see cref="Setting"/> says where the railway is;
/// <see cref="Busy"/> how much is going on. The other flags pick the kinds of
/// train, the yards and the scenery to lay, and <see cref="Seed"/> the roll.
/// </summary>
public sealed record RailwayPlan(
    RailwaySetting Setting = RailwaySetting.Countryside,
    bool Steam = true, bool HighSpeed = false, bool Monorail = false,
    Busyness Busy = Busyness.Busy,
    bool Station = true, bool GoodsYard = true, bool EngineYard = true,
    bool Town = true, bool Hills = true, bool Lake = true,
    int Seed = 0,
    bool Diesel = false, bool Trams = false,
    bool Airport = false, bool Subway = false, bool Hospital = false)
{
    /// <summary>"Surprise me" - each piece rolls on its own, but never no trains,
    /// because a board with nothing on it reads as broken rather than surprising.</summary>
    public static RailwayPlan Surprise(Random random)
    {
        // Picks uniformly from the options; an empty array would throw because Next(0) returns 0
        // and indexes past the end.
        T pick<T>(T[] options) => options[random.Next(options.Length)];
        // True with probability p, since NextDouble is in [0, 1); p = 0.5 is a coin flip.
        bool odds(double p = 0.5) => random.NextDouble() < p;

        // Each train kind rolls independently, so all four miss together about 0.25 × 0.55 × 0.55
        // × 0.6 ≈ 4.5% of the time.
        bool steam = odds(0.75), diesel = odds(0.45), high = odds(0.45), monorail = odds(0.4);
        // Steam is the fallback so at least one train kind is always on.
        if (!steam && !diesel && !high && !monorail) steam = true;
        // Arguments are positional, so their order must match the record's parameter list, where
        // diesel and the trailing flags come after Seed.
        return new(
            pick(Enum.GetValues<RailwaySetting>()),
            steam, high, monorail, pick(Enum.GetValues<Busyness>()),
            odds(0.9), odds(0.6), odds(0.6), odds(0.85), odds(0.6), odds(0.6),
            random.Next(),
            diesel, odds(0.4), odds(0.3), odds(0.35), odds(0.4));
    }
}

/// <summary>What came out: the drawn railway, its scenery, and what could not fit.</summary>
public sealed record GeneratedRailway(
    Layout Layout, string Backdrop, IReadOnlyList<string> LeftOut);
