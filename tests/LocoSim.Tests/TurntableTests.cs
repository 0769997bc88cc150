/*
 * Drives turntables through the layout view model, using a table placed at the east end of a short
 * line. The table is turned by hand, lined up for an automatic train, and refused while it is
 * busy. Status text says why a turn was refused. Railway.Run or StepTurntables moves the swing and
 * any hold along.
 */
using System.Windows;
using LocoSim.Models;

namespace LocoSim.Tests;

public class TurntableTests
{
    /// <summary>A short line with a turntable on its east end.</summary>
    static (LocoSim.ViewModels.LayoutViewModel Vm, PlacedTrack Table) Yard()
    {
        var vm = Railway.Line(6);
        vm.PieceDef = TrackCatalog.Get(TrackCatalog.TurntableId);
        // Adding the piece's center offset to 720,0 sets the table against the last of the six
        // pieces, and its link 0 must join that piece.
        var table = vm.PlaceTrack(new Point(720, 0) + (Vector)vm.PieceDef.Center)!;
        Assert.Same(vm.Layout.Pieces[5], table.Links[0]);
        return (vm, table);
    }

    [Fact]
    public void A_turned_table_swings_round_and_stops_turning()
    {
        var (vm, table) = Yard();

        Assert.True(vm.TurnTable(table, 4));
        Assert.True(table.Turning);
        // A turn asked for mid-swing is refused, and the table keeps its target of 4.
        Assert.False(vm.TurnTable(table, 1));
        Assert.Equal("The turntable is still turning.", vm.Status);

        // Running the layout for 10 lets the swing finish, which frees the table for new turns.
        Railway.Run(vm, 10);

        Assert.False(table.Turning);
        Assert.Equal(4, table.SwitchState);
        Assert.True(vm.TurnTable(table, 1));
    }

    [Fact]
    public void A_table_lined_up_for_a_train_that_never_comes_is_let_go()
    {
        var (vm, table) = Yard();
        var train = vm.PlaceTrain(new Point(600, 0), false)!;
        train.Auto = true;
        // Lining up for an automatic train holds the table, so a hand turn is refused until the
        // hold lapses.
        Assert.True(Turntables.LineUpFor(table, 0, train, vm.Layout));

        Assert.False(vm.TurnTable(table, 4));
        Assert.StartsWith("The turntable is lined up for", vm.Status);

        // Only turntables are stepped, so the train never arrives. Passing HoldFor plus one
        // releases the hold.
        for (double t = 0; t <= Turntables.HoldFor + 1; t += 0.1)
            vm.StepTurntables(0.1);

        Assert.True(vm.TurnTable(table, 4));
    }

    [Fact]
    public void A_table_with_another_train_on_it_is_not_lined_up()
    {
        var (vm, table) = Yard();
        vm.TrainKind = TrainKind.Diesel;
        vm.CarCount = 2;
        // An offset of 20 from the table's center puts this two-car diesel on the table itself.
        var onTable = vm.PlaceTrain(table.WorldCenter + new Vector(20, 0), false)!;
        Assert.True(Turntables.On(onTable, table).HasValue);
        var coming = vm.PlaceTrain(new Point(500, 0), false)!;

        // The train already on the table blocks the request, and removing it lets the same request
        // succeed.
        Assert.False(Turntables.LineUpFor(table, 4, coming, vm.Layout));
        vm.RemoveTrain(onTable);
        Assert.True(Turntables.LineUpFor(table, 4, coming, vm.Layout));
    }
}
