using System.Windows;

namespace LocoSim.Models;

/// <summary>One signal: the track piece and the connector it faces.</summary>
public sealed record Signal(PlacedTrack Piece, int Connector);

/// <summary>The spot on a track where a train stops for a station.</summary>
public sealed record StopPoint(PlacedTrack Piece, int Route, double S, SceneryItem Station);
