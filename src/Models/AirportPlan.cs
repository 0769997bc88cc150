using System.Windows;

namespace LocoSim.Models;

// One airport, read off where its pieces stand — the layout makes it, never the save.
public sealed record AirportPlan(SceneryItem Runway, SceneryItem Terminal, int Side, SceneryItem? Station)
{
    /// <summary>
    /// Runway frame: x runs along the runway, y across it, flipped by Side so positive y always
    /// points towards the terminal.
    /// </summary>
    public Point R(double x, double y) =>
        Runway.Pos + Geo.Dir(Runway.Rotation) * x + Geo.Right(Runway.Rotation) * (y * Side);
    public Point T(double x, double y) =>
        Terminal.Pos + Geo.Dir(Terminal.Rotation) * x + Geo.Right(Terminal.Rotation) * y;

    public Point Touchdown => R(-135, 0);
    public Point Exit => R(70, 0);
    public Point ExitOn => R(110, Airports.TaxiOffset);
    public Point Hold => R(-165, Airports.TaxiOffset);
    public Point LineUp => R(-165, 0);
    public Point Rolling => R(-130, 0);

    // The apron's near edge — the way to every gate.
    public Point ApronFront => T(0, Airports.TerminalDepth + 96);
    /// <summary>
    /// Gate indexes GateX, so it must lie from 0 to two; the stand is where the nose rests.
    /// </summary>
    public Point Stand(int gate) => T(Airports.GateX[gate], Airports.StandY);
    public Point Lane(int gate) => T(Airports.GateX[gate], Airports.LaneY);
    public double NoseIn => Terminal.Rotation - 90;

    // From the end of the landing lane to where the taxi road meets it.
    public Point Link
    {
        get
        {
            // Projects the apron front onto the runway and clamps it, so the link never lies more
            // than 165 either side of the runway's centre.
            var x = Math.Clamp((ApronFront - Runway.Pos) * Geo.Dir(Runway.Rotation),
                -Airports.TaxiOffset - 117, Airports.TaxiOffset + 117);
            return R(x, Airports.TaxiOffset);
        }
    }

    // How far along the runway — aircraft move by this, never by a west/east test.
    public double Along(Point p) => (p - Runway.Pos) * Geo.Dir(Runway.Rotation);
}
