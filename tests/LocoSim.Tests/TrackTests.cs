/*
 * Tests laying track: snapping to an open end, undo and redo, the level limit for ramps, and
 * lining an engine shed up with the track under it.
 */
using System.Windows;
using LocoSim.Models;
using LocoSim.ViewModels;

namespace LocoSim.Tests;

public class TrackTests
{
    [Fact]
    public void A_piece_laid_by_an_open_end_snaps_and_joins_it()
    {
        var vm = Railway.Line(1);
        // Clicked a little off, it still snaps onto the first piece's open end.
        var second = vm.PlaceTrack(new Point(185, 12))!;

        // `Pos` is the piece's start, not its middle. The first straight, clicked at 60, ends at
        // 120, so that is where the second starts.
        Assert.Equal(new Point(120, 0), second.Pos);
        Assert.Same(vm.Layout.Pieces[0], second.Links[0]);
        Assert.Same(second, vm.Layout.Pieces[0].Links[1]);
    }

    [Fact]
    public void Undo_takes_the_piece_up_and_redo_lays_it_again()
    {
        var vm = Railway.Line(2);

        vm.Undo();
        Assert.Single(vm.Layout.Pieces);
        Assert.StartsWith("Undid: lay a straight", vm.Status);

        vm.Redo();
        Assert.Equal(2, vm.Layout.Pieces.Count);
        // Redo lays the piece again and restores its link to the first.
        Assert.Same(vm.Layout.Pieces[0], vm.Layout.Pieces[1].Links[0]);
    }

    [Fact]
    public void A_snapped_piece_that_would_leave_the_levels_is_refused()
    {
        // `Line(0)` gives a view model with the Track tool and no pieces.
        var vm = Railway.Line(0);
        vm.Level = 2;
        vm.PlaceTrack(new Point(60, 0));
        vm.PieceDef = TrackCatalog.Get("ramp-up");

        // A ramp up from level 2 would go above the levels, so it is refused and nothing is added.
        Assert.Null(vm.PlaceTrack(new Point(180, 0)));
        Assert.Single(vm.Layout.Pieces);
        Assert.StartsWith("That would take the track above", vm.Status);
    }

    [Fact]
    public void An_engine_shed_lines_up_with_the_rail_track_under_it()
    {
        var vm = Railway.Line(2);

        var (pos, rotation) = vm.ShedOver(new Point(130, 20))!.Value;

        Assert.Equal(0, pos.Y, 3);
        // On an east–west line, the shed's rotation is a multiple of 180 degrees.
        Assert.Equal(0, rotation % 180, 3);
    }
}
