using System.Windows;

namespace LocoSim.Models;

/// <summary>
/// Deterministic demo railways for tests and the Showcase command. The standard
/// sample is generated (RailwayGenerator) rather than hand-drawn.
/// </summary>
public static class SampleLayout
{
    /// <summary>The plan behind the standard test layout.</summary>
    public static readonly RailwayPlan Plan = new(RailwaySetting.Countryside, true, false, false, Busyness.Quiet,
        true, false, false, true, true, true, 7, false, false, false, false, false);

    /// <summary>
    /// Generates the standard layout's railway into <paramref name="area"/>. Every train
    /// is taken off automatic running and brought to a stand.
    /// </summary>
    public static Layout Create(Rect area)
    {
        // The plan is fixed, so the same area always yields the same railway for tests.
        Layout layout = RailwayGenerator.Create(area, Plan).Layout;
        foreach (Train t in layout.Trains)
        {
            // Auto is cleared first so nothing drives the train back up to speed once it is
            // stopped.
            t.Auto = false;
            t.Throttle = 0;
            t.Speed = 0;
        }
        return layout;
    }

    /// <summary>
    /// Stands the first powered train on a ground-level straight, nearest
    /// <paramref name="near"/> first. Returns true only when every bogie ends up inside
    /// <paramref name="clear"/>; otherwise the train is left on the nearest straight that takes it.
    /// </summary>
    public static bool StandTrain(Layout layout, Rect clear, Point near)
    {
        Train? train = layout.Trains.FirstOrDefault(t => t.Powered);
        if (train is null) return false;

        // Open ground-level straights, nearest to the requested spot first.
        var lines = layout.Pieces
            .Where(p => p.Def.Id == "straight" && p.Level == 0 && !p.Closed)
            .OrderBy(p => (p.Sample(0, p.Def.Routes[0].Length * 0.6).At - near).LengthSquared);
        foreach (PlacedTrack piece in lines)
        {
            // Each train is offered a spot 60% along the straight, facing the way its lead car
            // already faces; pieces it will not fit on are skipped.
            if (!train.StandAt(new TrackCursor(piece, 0, piece.Def.Routes[0].Length * 0.6, train.Cars[0].Front.Dir)))
                continue;
            // A train that fits but pokes outside the clear area is still tried on the next
            // straight.
            if (train.BogiePoints().All(b => clear.Contains(b.At)))
                return true;
        }
        // Second pass: nothing was fully clear, so the train is put back on the nearest straight
        // that takes it and false is returned.
        foreach (PlacedTrack piece in lines)
        {
            if (train.StandAt(new TrackCursor(piece, 0, piece.Def.Routes[0].Length * 0.6, train.Cars[0].Front.Dir)))
                return false;
        }
        return false;
    }
}
