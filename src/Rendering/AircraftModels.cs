using System.Windows.Media.Media3D;
using LocoSim.Models;

namespace LocoSim.Rendering;

/// <summary>
/// The 3D models: airliners by kind and livery, and a helicopter with its rotor kept
/// apart so it can spin.
///
/// They are authored in the aircraft's own space: x ahead, y up, z across the wings.
///
/// Each model is built once per kind and livery and then shared between every aircraft
/// that looks the same.
/// </summary>
public static class AircraftModels
{
    private static readonly (uint Tail, uint Stripe, uint Body)[] Liveries =
    {
        (0x1F5FAF, 0x5FA8E8, 0xF4F5F6),
        (0xE8664F, 0xF2A08A, 0xF7F4F0),
        (0x1E2A4A, 0xC9A14A, 0xDCE0E5),
        (0xF2A71B, 0xD9531E, 0xF5F3EE)
    };

    /// <summary>
    /// Keyed by the reduced livery index, so at most four models per kind are ever built. The
    /// shared instances must not be changed by callers.
    /// </summary>
    private static readonly Dictionary<(AircraftKind, int), Model3DGroup> Made = new();
    private static readonly Dictionary<HeliKind, Model3DGroup> Helis = new();
    // One rotor, shared by every helicopter.
    private static Model3DGroup? _rotor;

    /// <summary>Height of the main rotor hub above the ground, where the rotor is mounted.</summary>
    public const double HubHeight = 7.6;

    public static Model3DGroup For(AircraftKind kind, int livery)
    {
        // Any int maps to 0..3, so negatives share a livery with their positive value: -5 and 5
        // both give 1. Math.Abs(int.MinValue) throws OverflowException.
        livery = Math.Abs(livery) % Liveries.Length;
        if (Made.TryGetValue((kind, livery), out var cached)) return cached;

        var (tail, stripe, body) = Liveries[livery];
        var (length, span) = Airports.SizeOf(kind);
        // The Jumbo gets a fatter body. For a length of 200 ft the radius is 12 ft, against 10.6
        // ft for the other kinds.
        var h = length * (kind == AircraftKind.Jumbo ? 0.060 : 0.053); // fuselage radius, ft
        var hl = length / 2;
        var prop = kind == AircraftKind.Turboprop;
        var belly = prop ? 3.0 : 4.0; // belly height above the ground, ft
        // Centreline height puts the underside of the fuselage exactly at the belly height.
        var ctr = belly + h;

        var s = new MeshSet();
        const uint glass = 0x1E2A36, metal = 0xC5CBD1;

        // Fuselage in the livery's main colour, a stripe below the centreline and
        // cockpit glass at the nose.
        s[body].Cylinder(new Point3D(-hl + h * 2.2, ctr, 0), new Point3D(hl - h, ctr, 0), h, 14);
        s[body].Ball(new Point3D(hl - h, ctr, 0), h, h, 14);                // nose
        // Tail cone runs from a raised point back to the body start, so the rear tapers upward.
        s[body].Cylinder(new Point3D(-hl, ctr + h * 0.45, 0), new Point3D(-hl + h * 2.2, ctr, 0), h * 0.50, 10); // tail
        // Stripe radius is 2% over the body's so it sits just proud of the skin instead of
        // z-fighting with it.
        s[stripe].Cylinder(new Point3D(-hl * 0.6, ctr - h * 0.2, 0), new Point3D(hl * 0.7, ctr - h * 0.2, 0), h * 1.02, 14, false);
        s[glass].Block(hl - h * 1.6, ctr + h * 0.25, -h * 0.6, hl - h * 0.7, ctr + h * 0.6, h * 0.6);
        if (kind == AircraftKind.Jumbo)
            s[body].Ball(new Point3D(hl * 0.45, ctr + h * 0.6, 0), h * 0.75, h * 0.9, 12); // hump

        // Wings and tailplane, one half per side. A turboprop's wing sits high and
        // nearly straight, a jet's low and swept.
        var sweep = prop ? 0.02 : 0.20;
        // High wing sits above the centreline, low wing below it.
        var wingY = prop ? ctr + h * 0.8 : ctr - h * 0.6;
        foreach (var sgn in new[] { -1, 1 })
        {
            var rootLead = new Point3D(length * 0.10, wingY, 0);
            var rootTrail = new Point3D(-length * 0.20, wingY, 0);
            // Tips rise 3% of the span for a little dihedral, and trail by the sweep. The 2D wing
            // uses the same fractions.
            var tipLead = new Point3D(length * (0.10 - sweep), wingY + span * 0.03, sgn * span / 2);
            var tipTrail = new Point3D(-length * (0.20 + sweep), wingY + span * 0.03, sgn * span / 2);
            s[metal].Quad(rootLead, tipLead, tipTrail, rootTrail);
            s[metal].Quad(new Point3D(-length * 0.36, ctr + h * 0.4, 0), new Point3D(-length * 0.46, ctr + h * 0.5, sgn * span * 0.19),
                new Point3D(-length * 0.50, ctr + h * 0.5, sgn * span * 0.19), new Point3D(-length * 0.47, ctr + h * 0.4, 0));
        }

        // Fin: a flat blade up the tail, in the livery's tail colour.
        s[tail].Quad(new Point3D(-length * 0.30, ctr + h * 0.6, 0), new Point3D(-length * 0.44, ctr + h * 3.6, 0),
            new Point3D(-length * 0.5, ctr + h * 3.6, 0), new Point3D(-length * 0.5, ctr + h * 0.6, 0));

        // Engines under the wings, with a propeller disc in front on a turboprop.
        double[] stations = kind switch
        {
            AircraftKind.Jumbo => [0.20, 0.36],
            AircraftKind.Turboprop => [0.20],
            _ => [0.22],
        };
        foreach (var station in stations)
        {
            foreach (var sgn in new[] { -1, 1 })
            {
                var pz = sgn * span * station;
                // Jets' engines move aft with distance outboard, following the sweep. At station
                // 0.22, x = length * (0.04 - 0.088).
                var px = length * (0.04 - station * (prop ? 0.02 : 0.4));
                var py = prop ? wingY - h * 0.1 : wingY - h * 0.55;
                s[prop ? body : 0xB8BEC4].Cylinder(new Point3D(px - length * 0.10, py, pz), new Point3D(px + length * 0.04, py, pz), h * (prop ? 0.38 : 0.45), 10);
                // A thin cylinder with a large radius makes the propeller disc just ahead of the
                // nacelle.
                if (prop) s[0x2A2E32].Cylinder(new Point3D(px + length * 0.04, py, pz), new Point3D(px + length * 0.045, py, pz), length * 0.11, 14);
            }
        }
        // Gear: a nose leg and two main legs, blocks from the ground up to the belly.
        foreach (var (x, z) in new[] { (hl * 0.70, 0.0), (-length * 0.12, -h * 1.2), (-length * 0.12, h * 1.2) })
            s[0x2A2A2A].Block(x - 1.2, 0, z - 1.0, x + 1.2, belly, z + 1.0);
        // The cache is filled only after a full build. This uses plain dictionaries, so builds
        // must stay on one thread.
        return Made[(kind, livery)] = s.Build();
    }

    public static Model3DGroup Helicopter(HeliKind kind)
    {
        if (Helis.TryGetValue(kind, out var cached)) return cached;
        // Only the air ambulance differs, and every other kind gets the same colours.
        var body = kind == HeliKind.AirAmbulance ? 0xF2D21Bu : 0x1E2E4Au;
        var stripe = kind == HeliKind.AirAmbulance ? 0x2E8B3Eu : 0xEEF0F2u;
        var s = new MeshSet();

        // Fuselage: a cylinder with a ball at either end.
        s[body].Cylinder(new Point3D(-2.5, 3.6, 0), new Point3D(5, 3.6, 0), 2.9, 14);
        s[body].Ball(new Point3D(-2.5, 3.6, 0), 2.9, 2.9, 12); // tail cone
        s[body].Ball(new Point3D(5, 3.6, 0), 2.9, 2.9, 12);    // nose
        s[0x1E2A38].Ball(new Point3D(6.2, 4.2, 0), 2.3, 2.2, 12); // windscreen
        // Slightly larger radius than the body so the stripe shows through it.
        s[stripe].Cylinder(new Point3D(-2.6, 2.9, 0), new Point3D(5.2, 2.9, 0), 2.95, 14, false);
        s[body].Block(-3, 6.2, -1.4, 1.8, 7, 1.4);           // cabin hump above the centreline

        // Mast up to the hub; the rotor itself is separate.
        s[0x3A3E42].Cylinder(new Point3D(-0.5, 6.8, 0), new Point3D(-0.5, HubHeight, 0), 0.45, 8);

        // Tailboom and fin.
        s[body].Cylinder(new Point3D(-4, 4.4, 0), new Point3D(-9.6, 5.2, 0), 0.8, 8);
        s[body].Block(-10, 5, -0.25, -8.6, 8.6, 0.25);
        s[body].Block(-9.6, 5, -2.4, -8.8, 5.4, 2.4); // horizontal stab

        // Tail rotor: a thin disc facing sideways.
        s[0x2A2E32].Cylinder(new Point3D(-9.4, 6.4, 0.5), new Point3D(-9.4, 6.4, 0.7), 1.8, 10);

        // Skids: two runners, each on two struts.
        foreach (var z in new[] { -1, 1 })
        {
            s[0x2A2E32].Cylinder(new Point3D(-3, 0.35, z * 3.4), new Point3D(7, 0.35, z * 3.4), 0.35, 6);
            foreach (var strutX in new[] { 0.0, 4.5 })
                s[0x2A2E32].Block(strutX - 0.25, 0.35, z * 3.4 - 0.25, strutX + 0.25, 1.6, z * 3.4 + 0.25);
        }
        return Helis[kind] = s.Build();
    }

    /// Main rotor as separate geometry so it can spin without rebuilding the airframe:
    /// two crossed blades and a hub.
    public static Model3DGroup Rotor()
    {
        // Built once; a caller that spins it must animate its own transform, not this shared
        // group.
        if (_rotor != null) return _rotor;
        var s = new MeshSet();
        const double r = 7.5; // 15 ft blade tip to tip
        s[0x24282C].Block(-r, 0, -0.35, r, 0.2, 0.35);
        s[0x24282C].Block(-0.35, 0, -r, 0.35, 0.2, r);
        s[0x3A3E42].Cylinder(new Point3D(0, -0.2, 0), new Point3D(0, 0.5, 0), 0.7, 8);
        return _rotor = s.Build();
    }
}
