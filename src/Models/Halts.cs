namespace LocoSim.Models;

using System.Windows;

/// <summary>
/// Places an additional station on the line an existing station already serves, beside
/// the piece of track that lies as far from it as the room around allows.
/// </summary>
public static class Halts
{
    /// <summary>How far to the side of the track the new platform's centre sits.</summary>
    public const double Back = 36.0;

    /// <summary>Where a new halt can go on <paramref name="line"/>: a spot beside one of its
    /// plain pieces, and the heading that faces the platform onto that piece. Null if the
    /// line has no piece where anything fits.</summary>
    public static (Point Pos, double Heading)? Find(Layout layout, IEnumerable<PlacedTrack> line,
        Point station, Func<Point, bool> free, Func<PlacedTrack, double> score)
    {
        // Midpoints of every switch and turntable on the whole layout, not just this line; a
        // candidate piece closer than 260 to any of them is skipped.
        var junctionMids = layout.Pieces.Where(p => p.Def.IsSwitch || p.Def.IsTurntable).Select(p => p.Sample(0, p.Def.Routes[0].Length / 2).At).ToList();
        (Point Pos, double Heading, double Score)? best = null;

        foreach (var piece in line)
        {
            // Only flat, ground-level plain track qualifies: switches, turntables, raised pieces
            // and pieces whose connectors change level are all passed over.
            if (piece.Def.IsSwitch || piece.Def.IsTurntable || piece.Level != 0) continue;
            if (piece.Def.Connectors.Any(c => c.LevelOffset != 0)) continue;

            var span = piece.Def.Routes[0].Length;
            var (mid, trackHeading, height) = piece.Sample(0, span / 2);
            if (layout.IsCovered(mid, height) || layout.IsRaised(mid, height) || layout.IsWater(mid)) continue;
            // A piece whose midpoint is under 450 from the existing station is never chosen,
            // however well it scores.
            if ((mid - station).Length < 450) continue;
            if (junctionMids.Any(s => (s - mid).Length < 260)) continue;

            // Both sides of the piece are tried; whichever side passes every test and scores
            // higher wins.
            foreach (var side in new[] { 1, -1 })
            {
                var pos = mid + Geo.Right(trackHeading) * side * Back;
                // The platform points along the line rather than across it.
                var heading = side < 0 ? trackHeading : trackHeading + 180;
                // The platform's front edge has to reach this very piece.
                var over = layout.NearestTrack(pos + (Vector)Geo.Rotate(new Point(0, 18), heading), 45, null, false);
                // The probe from the platform's front edge must find this same piece, not a
                // neighbour that happens to run closer.
                if (over == null || over.Value.Item1 == null || over.Value.Item1 != piece) continue;
                // Samples at -50, 0 and 50 across the platform's facing, each at its own local
                // height, so a partly covered spot is rejected too.
                if (new[] { -50.0, 0, 50 }.Any(o => layout.IsCovered(pos + Geo.Dir(heading + 90) * o, layout.GroundHeight(pos + Geo.Dir(heading + 90) * o))))
                    continue;
                if (!free(pos)) continue;

                var s = score(piece);
                // Ties keep the first spot found, since only a strictly higher score replaces it.
                if (best == null || s > best.Value.Score) best = (pos, heading, s);
            }
        }
        // Null only when every piece and side failed a test, including when the line is empty.
        return best is { } b ? (b.Pos, b.Heading) : null;
    }

    /// <summary>Adds a station on the line of the first station that touches track, as far
    /// from it as possible. False when no station touches track or no spot fits.</summary>
    public static bool AddFarthest(Layout layout, System.Windows.Rect area)
    {
        // The first station whose front edge lies on a track, and the piece it lies on.
        SceneryItem? station = null;
        PlacedTrack? piece = null;
        foreach (var s in layout.Scenery.Where(s => s.Kind == SceneryKind.Station))
        {
            // Same front-edge probe as in Find, so the first station found is one whose platform
            // actually meets a track.
            var hit = layout.NearestTrack(s.Pos + (Vector)Geo.Rotate(new Point(0, 18), s.Rotation), 45, null, false);
            if (hit != null && hit.Value.Item1 != null) { station = s; piece = hit.Value.Item1; break; }
        }
        if (station == null || piece == null) return false;

        var at = station.Pos;
        var size = SceneryItem.RadiusOf(SceneryKind.Station);
        var line = layout.LineOf(piece);
        // The free test keeps the whole square footprint inside the area, off lakes with a 1.4
        // margin and off any raised terrain.
        var pick = Find(layout, line, at, p =>
            area.Contains(new Rect(p.X - size, p.Y - size, size * 2, size * 2))
            && !layout.Terrain.Any(t => t.Kind == TerrainKind.Lake ? t.Reach(p) < 1.4 : t.HeightAt(p) > 0)
            // Nothing built may stand within reach of the station's footprint.
            && !layout.Scenery.Any(s => !IsNature(s) && (s.Pos - p).Length < s.Radius + size + 4),
            piece => (piece.Sample(0, 0).At - at).Length);
        if (pick == null) return false;

        // Nature items overlapping the new footprint are cleared first; built items already made
        // the spot fail the free test.
        layout.Scenery.RemoveAll(s => IsNature(s) && (s.Pos - pick.Value.Pos).Length < s.Radius + size);
        layout.Scenery.Add(new SceneryItem(SceneryKind.Station, pick.Value.Pos, pick.Value.Heading, 3));
        // Two lamps flank the platform.
        foreach (var o in new double[] { -52, 52 })
            layout.Scenery.Add(new SceneryItem(SceneryKind.Lamp,
                pick.Value.Pos + (Vector)Geo.Rotate(new Point(o, 22), pick.Value.Heading), 0, 0));
        return true;
    }

    internal static bool IsNature(SceneryItem s) => SceneryItem.GroupOf(s.Kind) == "Nature";
}
