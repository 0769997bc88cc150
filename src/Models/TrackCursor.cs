using System.Windows;

namespace LocoSim.Models;

public struct TrackCursor
{
    public PlacedTrack Piece;
    public int Route; public double S;
    public int Dir;
    public TrackCursor(PlacedTrack piece, int route, double s, int dir) => (Piece, Route, S, Dir) = (piece, route, s, dir);

    public readonly (Point Position, double Heading, double Rise) Sample()
    {
        var (position, heading, rise) = Piece.Sample(Route, S);
        return (position, Dir < 0 ? Geo.Norm(heading + 180) : heading, rise);
    }

    /// Advances along the ballast, crossing piece ends through connections; false at a buffer.
    /// Never onto or off a piece that is turning.
    public bool Move(double distance)
    {
        if (Piece.Turning && distance != 0) return false;
        var travel = Math.Sign(distance);
        var remaining = Math.Abs(distance);
        // The guard bounds the walk round a loop of short pieces. After 200 hops it returns true
        // even if distance remains.
        for (var guard = 0; guard < 200 && remaining > 0; guard++)
        {
            var route = Piece.Def.Routes[Route];
            // Dir times travel is the signed way S moves along the route.
            var s = S + Dir * travel * remaining;
            if (s >= 0 && s <= route.Length) { S = s; return true; }
            int exit;
            // The overshoot past the route end is carried onto the next piece.
            if (s > route.Length) { remaining = s - route.Length; S = route.Length; exit = route.To; }
            else { remaining = -s; S = 0; exit = route.From; }
            if (exit < 0 || Piece.Links[exit] is not { } next) return false;
            var ConnectorIndex = Piece.LinkConnectors[exit];
            var NextRoute = next.RouteFrom(ConnectorIndex);
            if (NextRoute < 0 || next.Turning) return false;   // a buffer, or a piece mid-turn
            var enterFrom = next.Def.Routes[NextRoute].From == ConnectorIndex;
            Piece = next; Route = NextRoute;
            S = enterFrom ? 0 : next.Def.Routes[NextRoute].Length;
            // Dir is stored relative to the sign of travel, so travel that enters at the From end
            // moves S upward.
            Dir = enterFrom ? travel : -travel;
        }
        return true;
    }

    /// The stretches of track ahead of the cursor, nearest first, up to a distance: each piece's
    /// route in turn, ending at a buffer, an open end or a turning piece.
    public readonly IEnumerable<Stretch> Ahead(double maxDistance)
    {
        var piece = Piece;
        var route = Route;
        var dir = Dir;
        var s = S;
        var distance = 0.0;
        for (var guard = 0; guard < 200; guard++)
        {
            var run = piece.Def.Routes[route];
            var length = dir > 0 ? run.Length - s : s;
            var exit = dir > 0 ? run.To : run.From;
            var ends = exit < 0 || piece.Links[exit] is not { } next
                       || next.Turning || piece.Turning                 // never across an open turn
                       || next.RouteFrom(piece.LinkConnectors[exit]) < 0; // a buffer behind a siding
            yield return new Stretch(piece, route, s, dir, distance, distance + length, exit, ends);
            distance += length;
            if (ends || distance >= maxDistance) yield break;
            var onward = piece.Links[exit];
            var enter = piece.LinkConnectors[exit];
            route = onward.RouteFrom(enter);
            // Unlike Move, dir here is absolute, because Ahead always looks forward along the
            // cursor's Dir.
            var entersHere = onward.Def.Routes[route].From == enter;
            s = entersHere ? 0 : onward.Def.Routes[route].Length;
            dir = entersHere ? 1 : -1;
            piece = onward;
        }
    }

    /// The first switch ahead in the direction of travel that is entered from its switch end,
    /// and how far along it lies, stepping six units at a time; null at a buffer or beyond the
    /// distance.
    public readonly (PlacedTrack Piece, double Distance)? NextFacingSwitch(int travel, double maxDistance)
    {
        // Moves a copy of this struct, so the caller's cursor stays where it is.
        var c = this;
        var ran = 0.0;
        var last = c.Piece;
        while (ran < maxDistance)
        {
            if (!c.Move(travel * 6)) return null;
            ran += 6;
            // A piece is tested only once, on the step that first lands on it.
            if (ReferenceEquals(c.Piece, last)) continue;
            last = c.Piece;
            var route = last.Def.Routes[c.Route];
            // The connector the cursor came in by, which for a facing switch is its switch end.
            var exit = c.Dir * travel > 0 ? route.From : route.To;
            if (exit >= 0 && exit == last.Def.SwitchConnector) return (last, ran);
        }
        return null;
    }
}
