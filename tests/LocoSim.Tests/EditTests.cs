/*
 * Works the editing tools through the view model alone, with no window: each test builds a line or
 * an empty layout, calls the tools with table points, and checks the status text, the pieces'
 * positions and links, the counts and the undo label.
 */
using System.Windows;
using LocoSim.Models;
using LocoSim.ViewModels;

namespace LocoSim.Tests;

public class EditTests
{
    [Fact]
    public void Flex_track_refuses_too_sharp_a_bend_and_joins_two_open_ends()
    {
        var vm = Railway.Line(2);
        vm.PlaceTrack(new Point(400, 60));
        var far = vm.PlaceTrack(new Point(660, 0))!;
        vm.Tool = Tool.Flex;

        vm.FlexClick(new Point(244, 3));
        Assert.Equal("Now click the open end to join it to.", vm.Status);

        vm.FlexClick(new Point(338, 62));
        Assert.StartsWith("Too sharp a bend (radius 57, at least 200 needed).", vm.Status);
        // A refused bend adds no piece, so the count stays at the line's two plus the two just
        // placed.
        Assert.Equal(4, vm.Layout.Pieces.Count);

        vm.FlexClick(new Point(597, 2));
        var flex = vm.Layout.Pieces[^1];
        Assert.StartsWith("Joined.", vm.Status);
        Assert.Equal(TrackCatalog.FlexId, flex.Def.Id);
        // Its first link goes to the line's second piece and its second to the far piece placed at
        // (660, 0).
        Assert.Same(vm.Layout.Pieces[1], flex.Links[0]);
        Assert.Same(far, flex.Links[1]);
    }

    [Fact]
    public void The_land_tab_raises_a_hill_and_a_mountain_and_digs_a_lake()
    {
        var vm = new LayoutViewModel();
        string[] tags = ["Hill", "Mountain", "Lake"];
        var undo = new List<string?>();
        // Each kind goes 600 further along x, and the undo label is read right after each
        // placement.
        for (int i = 0; i < tags.Length; i++)
        {
            vm.TerrainKind = Enum.Parse<TerrainKind>(tags[i]);
            vm.Tool = Tool.Terrain;
            vm.PlaceTerrain(new Point(600 * i, 0));
            undo.Add(vm.UndoWhat);
        }

        Assert.Equal([TerrainKind.Hill, TerrainKind.Mountain, TerrainKind.Lake], vm.Layout.Terrain.Select(t => t.Kind));
        Assert.Equal([0, 600, 1200], vm.Layout.Terrain.Select(t => t.Center.X));
        // The hill and the mountain stand at the heights of levels 1 and 2, while the lake's
        // centre lies 10 below the ground.
        Assert.Equal([Levels.HeightOf(1), Levels.HeightOf(2), -10], vm.Layout.Terrain.Select(t => vm.Layout.GroundHeight(t.Center)));
        // The hill is wider than it is deep, so its slope runs on furthest along its length.
        Assert.True(vm.Layout.GroundHeight(new Point(195, 0)) > 0);
        Assert.Equal(["raise a hill", "raise a mountain", "dig a lake"], undo);
    }

    [Fact]
    public void A_dragged_selection_snaps_onto_an_open_end_it_is_let_go_near()
    {
        var vm = Railway.Line(4);
        var pieces = vm.Layout.Pieces.ToList();
        vm.Tool = Tool.Select;
        vm.SelectIn(new Rect(250, -50, 300, 100), false);
        Assert.StartsWith("2 pieces of track selected.", vm.Status);

        var key = new object();
        Assert.True(vm.CanMoveGroup());
        // Both moves pass the same key and add up to (-477, 4), which the snap then turns into
        // exact positions.
        vm.MoveGroup(new Vector(-300, 20), key);
        vm.MoveGroup(new Vector(-177, -16), key);
        vm.Snap();

        Assert.Equal(new Point(-240, 0), pieces[2].Pos);
        Assert.Equal(new Point(-120, 0), pieces[3].Pos);
        // Once snapped, the moved pieces sit at x -240 and -120, the second one's second link goes
        // to the line's first piece, and the line's second piece is left with no second link.
        Assert.Same(pieces[0], pieces[3].Links[1]);
        Assert.Null(pieces[1].Links[1]);
    }

    [Fact]
    public void Copied_track_pastes_at_the_mouse_and_delete_takes_the_pasted_track_up()
    {
        var vm = Railway.Line(3);
        vm.Tool = Tool.Select;
        vm.SelectIn(new Rect(-1e6, -1e6, 2e6, 2e6), false);

        vm.CopyGroup();
        Assert.Equal("Copied: 3 pieces of track. Ctrl+V pastes it at the mouse.", vm.Status);
        // The pasted pieces keep a spacing of 120 and lie at y 300. The group now holds them, so
        // the delete below takes up only these, and the pieces left all stay at y 0.
        vm.Paste(new Point(180, 300));
        Assert.Equal("Pasted: 3 pieces of track.", vm.Status);
        Assert.Equal(6, vm.Layout.Pieces.Count);
        Assert.Equal([new Point(0, 300), new Point(120, 300), new Point(240, 300)], vm.Group.Cast<PlacedTrack>().Select(p => p.Pos));

        Assert.True(vm.DeleteGroup("delete the selection"));
        Assert.Equal("Deleted: 3 pieces of track.", vm.Status);
        Assert.Equal([0, 0, 0], vm.Layout.Pieces.Select(p => p.Pos.Y));
        Assert.Empty(vm.Group);
    }

    [Fact]
    public void Track_a_train_stands_on_is_not_deleted_but_a_selected_piece_clear_of_it_is()
    {
        var vm = Railway.Line(8);
        vm.Tool = Tool.Train;
        var train = vm.PlaceTrain(new Point(300, 0), false)!;
        vm.Tool = Tool.Select;
        vm.Selected = vm.Layout.Pieces[2];

        // The status names the train standing on the selected piece, so the delete is refused and
        // all eight pieces stay.
        Assert.False(vm.DeleteGroup("delete the selection"));
        Assert.Equal(train.Name + " is on that track. Move it or remove the train first.", vm.Status);
        Assert.Equal(8, vm.Layout.Pieces.Count);

        var last = vm.Layout.Pieces[^1];
        // The last piece is clear of the train, so removing it leaves seven, and the undo label
        // names the kind of piece removed.
        vm.Selected = last;
        vm.RemoveSelected();
        Assert.Equal(7, vm.Layout.Pieces.Count);
        Assert.DoesNotContain(last, vm.Layout.Pieces);
        Assert.Equal("remove the straight", vm.UndoWhat);
    }
}
