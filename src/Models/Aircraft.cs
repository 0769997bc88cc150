using System.Windows;

namespace LocoSim.Models;

/// <summary>An airliner or helicopter moving over the runway grid.</summary>
public sealed class Aircraft
{
	public required AircraftKind Kind { get; init; }
	public required int Livery { get; init; }
	public required string Flight { get; set; }
	public required string City { get; set; }
	public required SceneryItem Runway { get; init; }
	public required SceneryItem Terminal { get; init; }
	public FlightPhase Phase { get; set; }
	/// <summary>X along the runway, Y across it in feet.</summary>
	public Point Pos { get; set; }
	public double Heading { get; set; }
	public double Altitude { get; set; }
	public double Speed { get; set; }
	public int Aboard { get; set; }
	public int Gate { get; set; }
	public int Stage { get; set; }
	public double Timer { get; set; }
	public double Due { get; set; }
	public int Leg { get; set; }
	public List<Point> Path { get; set; } = [];

	/// <summary>
	/// Seats comes from Airports.SeatsOf by kind, not from a stored value.
	/// </summary>
	public int Seats => Airports.SeatsOf(Kind);
	/// <summary>
	/// The 0.5 threshold keeps small leftover altitude on the ground from counting as flight.
	/// </summary>
	public bool Airborne => Altitude > 0.5;
	/// <summary>
	/// This is true from LineUp onward. At the gate it is true only from stage 2, since &amp;&amp;
	/// binds tighter than ||.
	/// </summary>
	public bool Departing => Phase >= FlightPhase.LineUp || Phase == FlightPhase.AtGate && Stage >= 2;
}
