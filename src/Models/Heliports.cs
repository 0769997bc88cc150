namespace LocoSim.Models;

using System.Windows;

/// <summary>
/// A landing pad on a hospital or terminal roof, with the height it stands at and the
/// heading an aircraft settles to on it.
/// </summary>
public sealed record Helipad(SceneryItem Owner, Point Pos, double Height, double Heading);

/// <summary>
/// One aircraft in the air, and where it is in what it is doing about it. Inbound and
/// Outbound are the two legs off the map; the rest work a pad it has been sent to.
/// </summary>
public sealed class Helicopter
{
    public required HeliKind Kind { get; init; }
    public required string Callsign { get; init; }
    public HeliPhase Phase { get; set; }
    public Point Pos { get; set; }
    public double Heading { get; set; }
    public double Altitude { get; set; }
    public double Speed { get; set; }
    /// <summary>Seconds left on whatever the phase is waiting out.</summary>
    public double Timer { get; set; }
    /// <summary>0..1 while the rotors build up or wind down.</summary>
    public double Rotor { get; set; }
    public SceneryItem? To { get; set; }
    /// <summary>Off-table point an outbound flight is heading for.</summary>
    public Point Away { get; set; }
}

public sealed class Heliports
{
    // Hospital footprint and roof height; its pad sits HospitalPadX along its axis.
    public const double HospitalLength = 76, HospitalDepth = 50, HospitalHeight = 26;
    public const double HospitalPadX = 20;
    public const double TerminalHeight = 19;
    public const double TerminalPadX = -66;
    public const double PadSize = 24;
    /// <summary>The helipad sits proud of the deck, so landing sets the aircraft on
    /// something solid instead of flush with it.</summary>
    public const double PadDeck = 1;
    public const double Length = 17, RotorSpan = 15;
    private const double Cruise = 105;
    /// <summary>Cruising height - clear of every building.</summary>
    private const double CruiseHeight = 170;
    /// <summary>How far from its pad a flight enters the table, and how far it flies
    /// when it leaves.</summary>
    private const double OffTable = 1500;
    /// <summary>How far over the pad an aircraft stops while it lets down.</summary>
    private const double Overhead = 34;
    private const double DescentRate = 11, ClimbRate = 16;
    private static readonly string[] AmbulanceCalls = ["Medic", "Lifeline", "Angel", "Rescue"];
    private static readonly string[] CharterCalls = ["Skylink", "Heli", "Rotor", "Kestrel"];

    public List<Helicopter> Helicopters { get; } = [];
    public int Version { get; private set; }
    private readonly Random _random = new();
    private double _nextArrival = 8;

    /// <summary>Every pad on the map, as buildings currently stand - a hospital that has
    /// since been bulldozed simply is not in the list, and its helicopter has nowhere to
    /// be.</summary>
    public static List<Helipad> Find(Layout layout)
    {
        var pads = new List<Helipad>();
        foreach (var s in layout.Scenery)
            if (s.Kind == SceneryKind.Hospital)
                // The roof pad, just above the hospital's deck.
                pads.Add(new(s, s.Pos + Geo.Dir(s.Rotation) * HospitalPadX,
                    HospitalHeight + PadDeck, s.Rotation));
            else if (s.Kind == SceneryKind.Terminal)
                // At one end of the terminal's roof.
                pads.Add(new(s, s.Pos + Geo.Dir(s.Rotation) * TerminalPadX,
                    TerminalHeight + PadDeck, s.Rotation));
        return pads;
    }

    /// <summary>What an aircraft over this spot stands above - a hospital's or a
    /// terminal's roof where it covers the spot, otherwise the ground.</summary>
    public static double SurfaceUnder(Layout layout, Point p)
    {
        foreach (var b in layout.Scenery)
            if (b.Kind == SceneryKind.Terminal || b.Kind == SceneryKind.Hospital)
            {
                var v = p - b.Pos;
                var along = v * Geo.Dir(b.Rotation);
                var across = v * Geo.Right(b.Rotation);
                if (b.Kind == SceneryKind.Hospital
                    && Math.Abs(along) <= HospitalLength / 2
                    && Math.Abs(across) <= HospitalDepth / 2)
                    return HospitalHeight;
                if (b.Kind == SceneryKind.Terminal
                    && Math.Abs(along) <= Airports.TerminalLength / 2
                    && Math.Abs(across) <= Airports.TerminalDepth / 2)
                    return TerminalHeight;
            }
        return layout.GroundHeight(p);
    }

    /// <summary>Restores a saved fleet.</summary>
    public void Restore(IEnumerable<Helicopter> helicopters)
    {
        Helicopters.Clear();
        Helicopters.AddRange(helicopters);
        Version++;
    }

    public void Step(Layout layout, double dt)
    {
        var pads = Find(layout);

        // Anything tied to a pad that has since been removed: one settling onto it or
        // sitting on it goes with it, any other flies off.
        foreach (var heli in Helicopters.Where(h => h.To != null && pads.All(p => p.Owner != h.To)).ToList())
        {
            // Descending or OnPad aircraft are removed outright, since there is no roof left to
            // set down on or lift from.
            if (heli.Phase is HeliPhase.Descending or HeliPhase.OnPad) Helicopters.Remove(heli);
            else Leave(layout, heli);
            Version++;
        }

        _nextArrival -= dt;
        if (_nextArrival <= 0)
        {
            // Next arrival falls 25 to 60 seconds later, whether or not this one spawns.
            _nextArrival = 25 + _random.NextDouble() * 35;
            // At most one aircraft more than there are pads; with no pads the cap is one, but
            // FreePad then returns null anyway.
            if (Helicopters.Count < pads.Count + 1)
            {
                var pad = FreePad(pads, null);
                if (pad != null)
                {
                    // Hospital pads always get ambulances; terminal pads get an ambulance one time
                    // in five.
                    var kind = pad.Owner.Kind == SceneryKind.Hospital || _random.NextDouble() < 0.2
                        ? HeliKind.AirAmbulance : HeliKind.Charter;
                    // Starts OffTable away on a random bearing, already at cruise height and speed
                    // with rotors at full.
                    var start = pad.Pos + Geo.Dir(_random.NextDouble() * 360) * OffTable;
                    Helicopters.Add(new()
                        { Kind = kind, Callsign = CallsignFor(kind),
                          Phase = HeliPhase.Inbound, Pos = start,
                          Heading = Geo.HeadingOf(pad.Pos - start), Altitude = CruiseHeight,
                          Speed = Cruise, Rotor = 1, To = pad.Owner });
                    Version++;
                }
            }
        }

        // Iterates a copy because Fly can remove an aircraft when its outbound leg ends.
        foreach (var heli in Helicopters.ToList()) Fly(layout, heli, pads, dt);
    }

    private string CallsignFor(HeliKind kind) =>
        $"{(kind == HeliKind.AirAmbulance ? AmbulanceCalls : CharterCalls)[_random.Next(4)]} {_random.Next(1, 30)}";

    private Helipad? FreePad(List<Helipad> pads, SceneryItem? except)
    {
        // A pad is free only if no aircraft is bound for it, so each pad serves at most one
        // aircraft at a time.
        var free = pads.Where(p => p.Owner != except && Helicopters.All(h => h.To != p.Owner)).ToList();
        return free.Count == 0 ? null : free[_random.Next(free.Count)];
    }

    /// <summary>One tick of one aircraft - heading and throttle first, altitude second, then
    /// the move, so the rotors and the icon agree about what it is doing.</summary>
    private void Fly(Layout layout, Helicopter heli, List<Helipad> pads, double dt)
    {
        var pad = pads.FirstOrDefault(p => p.Owner == heli.To);
        switch (heli.Phase)
        {
            // An Inbound or Descending aircraft whose pad is gone matches no case and idles here;
            // Step already removed or diverted it.
            case HeliPhase.Inbound when pad != null:
                var gap = pad.Pos - heli.Pos;
                var dist = gap.Length;
                // Slow down on the way in so the approach over the pad is not also fast.
                var want = Math.Clamp(dist * 0.45, 6, Cruise);
                // Braking is capped at 30 per second and acceleration at 20, so the speed never
                // jumps.
                heli.Speed += Math.Clamp(want - heli.Speed, -30 * dt, 20 * dt);
                // Descends over the last 200 to get level with the pad - anywhere earlier
                // would aim it at the roof from across the map.
                var ceiling = Math.Max(CruiseHeight, pad.Height + Overhead);
                // From 260 down to 60 away the height falls linearly from ceiling to the pad plus
                // Overhead; e.g. 160 away is halfway.
                var above = dist < 260 ? pad.Height + Overhead + (ceiling - pad.Height - Overhead) * Math.Max(0, dist - 60) / 200 : ceiling;
                heli.Altitude += Math.Clamp(above - heli.Altitude, -25 * dt, 25 * dt);
                if (dist > 1)
                    heli.Heading = Turn(heli.Heading, Geo.HeadingOf(gap), 70 * dt);
                // Closes on the spot, so a high throttle cannot step straight past it.
                var closing = Math.Min(dist, heli.Speed * dt);
                if (dist > 1e-2) heli.Pos += gap / dist * closing;
                heli.Rotor = Math.Min(1, heli.Rotor + dt);
                // Both the position and the height, within 3, must match before the final vertical
                // let-down starts.
                if (dist < 1.5 && Math.Abs(heli.Altitude - (pad.Height + Overhead)) < 3)
                {
                    heli.Pos = pad.Pos;
                    heli.Speed = 0;
                    heli.Phase = HeliPhase.Descending;
                }
                break;
            case HeliPhase.Descending when pad != null:
                heli.Heading = Turn(heli.Heading, pad.Heading, 30 * dt);
                // Clamped at pad height, so the landing test below always fires and never goes
                // through the roof.
                heli.Altitude = Math.Max(pad.Height, heli.Altitude - DescentRate * dt);
                if (heli.Altitude <= pad.Height)
                {
                    heli.Phase = HeliPhase.OnPad;
                    // Ambulances at a hospital wait 30 seconds and others 18, plus a random extra
                    // of up to RotorSpan.
                    heli.Timer = (heli.Kind == HeliKind.AirAmbulance && pad.Owner.Kind == SceneryKind.Hospital ? 30 : 18) + _random.NextDouble() * RotorSpan;
                    // Counts the landing once, at the moment of touchdown, flagging
                    // ambulance-at-hospital landings separately.
                    layout.Ledger.HeliLanded(heli.Kind == HeliKind.AirAmbulance && pad.Owner.Kind == SceneryKind.Hospital);
                    Version++;
                }
                break;
            case HeliPhase.OnPad:
                heli.Timer -= dt;
                // Rotor idles down while on the pad and winds back up over the last seconds.
                var target = heli.Timer > 3 ? 0.3 : 1;
                heli.Rotor += Math.Clamp(target - heli.Rotor, -0.25 * dt, 0.4 * dt);
                if (heli.Timer <= 0 && heli.Rotor > 0.97)
                {
                    // Half the time it flies on to another free pad before it goes.
                    if (pad != null && _random.NextDouble() < 0.5 && FreePad(pads, pad.Owner) is { } next) heli.To = next.Owner;
                    else Leave(layout, heli);
                    // Lifting is set after Leave, which leaves OnPad aircraft in their phase so
                    // they climb off the roof first.
                    heli.Phase = HeliPhase.Lifting;
                    Version++;
                }
                break;
            case HeliPhase.Lifting:
                {
                    // Climbs until clear of whatever stands under it.
                    var roof = SurfaceUnder(layout, heli.Pos) + Overhead;
                    heli.Altitude += ClimbRate * dt;
                    if (heli.Altitude >= roof)
                        heli.Phase = heli.To == null ? HeliPhase.Outbound : HeliPhase.Inbound;
                    break;
                }
            case HeliPhase.Outbound:
                var away = heli.Away - heli.Pos;
                heli.Speed = Math.Min(Cruise, heli.Speed + 18 * dt);
                heli.Altitude = Math.Min(CruiseHeight, heli.Altitude + 20 * dt);
                heli.Heading = Turn(heli.Heading, Geo.HeadingOf(away), 60 * dt);
                heli.Pos += Geo.Dir(heli.Heading) * heli.Speed * dt;
                // Removed once within 40 of its off-table point.
                if (away.Length < 40)
                {
                    Helicopters.Remove(heli);
                    Version++;
                }
                break;
        }
    }

    /// <summary>Sends the aircraft off the table, heading away from the layout's centre.</summary>
    private void Leave(Layout layout, Helicopter heli)
    {
        var b = layout.Bounds();
        // An empty layout has no centre, so its own position stands in and the direction becomes
        // random below.
        var centre = b.IsEmpty ? heli.Pos : new Point(b.X + b.Width / 2, b.Y + b.Height / 2);
        var from = heli.Pos - centre;
        // Aim outwards from the centre, with some spread.
        var heading = (from.Length < 1 ? _random.NextDouble() * 360 : Geo.HeadingOf(from)) + (_random.NextDouble() - 0.5) * 60;
        heli.To = null;
        heli.Away = heli.Pos + Geo.Dir(heading) * OffTable;
        // One on the pad or lifting off finishes the lift first.
        if (heli.Phase != HeliPhase.OnPad && heli.Phase != HeliPhase.Lifting)
            heli.Phase = HeliPhase.Outbound;
    }

    /// <summary>Rotates the nearer way to <paramref name="to"/>, at most <paramref name="most"/>
    /// degrees - the short way, so an aircraft briefly pointed away from its course never
    /// fights itself over which side it is going round.</summary>
    private static double Turn(double from, double to, double most)
    {
        // Wraps the difference into -180..180, so a change from 350 to 10 reads as +20, not -340.
        var delta = Geo.Norm(to - from + 180) - 180;
        return Geo.Norm(from + Math.Clamp(delta, -most, most));
    }
}
