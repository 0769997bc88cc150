using System.Windows;
using System.Windows.Media;
using LocoSim.Models;

namespace LocoSim.Rendering;

/// <summary>
/// What one pass of <see cref="LayoutRenderer.Draw"/> puts in its layer, so the table can be
/// drawn in layers that the trains run between. A pass with none of them set draws the track.
/// </summary>
/// <param name="Terrain">The ground and the hills, mountains and lakes on it.</param>
/// <param name="Roofs">The roofs that trains run under (the engine sheds).</param>
/// <param name="Scenery">The buildings, trees and the rest, with the stations' nameboards.</param>
public readonly record struct LayoutStyleOptions(bool Terrain, bool Roofs, bool Scenery);

/// <summary>
/// The table in one pass: hands each part the options ask for on to its own renderer, the
/// ground and terrain first, then the track, the scenery and the roofs on top.
/// </summary>
public static class LayoutRenderer
{
    /// <param name="ground">The areas the ground covers, one per screen; without them no ground is
    /// drawn under the terrain.</param>
    /// <param name="selected">The pieces that get a highlight behind them.</param>
    /// <param name="scenery">False turns the landscape off: no ground, terrain or scenery, whatever
    /// the options ask, so a roof pass draws only the roofs.</param>
    /// <param name="roofsOnly">Roofs are drawn only by a pass that asks for them, so a train can
    /// run under them; otherwise a scenery pass draws them with the rest.</param>
    /// <param name="namesPpd">Pixels per dip for the stations' names.</param>
    public static void Draw(DrawingContext dc, Layout layout, LayoutStyleOptions options, Paint.Land land,
        IReadOnlyList<Rect>? ground = null, Func<PlacedTrack, bool>? selected = null,
        bool scenery = true, bool roofsOnly = false, double namesPpd = 1)
    {
        // The land's kind is the backdrop it was made for, which is what the renderers below key
        // their ground and snow on.
        var backdrop = land.Kind;
        if (options.Terrain && scenery)
        {
            if (ground != null) GroundRenderer.Draw(dc, backdrop, ground);
            TerrainRenderer.DrawAll(dc, layout, land, _ => false);
        }
        if (!options.Terrain && !options.Roofs && !options.Scenery)
            TrackRenderer.DrawLayout(dc, layout, selected);
        if (options.Scenery && scenery)
            SceneryRenderer.DrawAll(dc, layout, null, namesPpd, backdrop);
        if (options.Roofs || options.Scenery && !roofsOnly)
            SceneryRenderer.DrawRoofs(dc, layout, null, backdrop);
    }
}
