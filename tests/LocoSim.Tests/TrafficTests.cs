/*
 * Tests goods, air and helicopter traffic. `Loop` builds a closed oval of straights and curves.
 * Goods trains carry wagonloads between a barn and a factory, planes visit a runway only when a
 * terminal is near it, and a helicopter uses the hospital pad. Each test checks the phases and the
 * ledger's counts for the day.
 */
using System.Windows;
using LocoSim.Models;
using LocoSim.ViewModels;

namespace LocoSim.Tests;

public class TrafficTests
{
    /// <summary>A loop: four straights east from (0, 0), a half circle, four straights back west, and a half circle home.</summary>
    static LayoutViewModel Loop()
    {
        var vm = Railway.Line(4);
        // Eight 22.5-degree curves make each half circle, and four straights make the return run.
        foreach (var (id, pieces) in new[] { ("curve-r", 8), ("straight", 4), ("curve-r", 8) })
        {
            vm.PieceDef = TrackCatalog.Get(id);
            for (int i = 0; i < pieces; i++)
            {
                // Each piece is clicked at the last piece's open end plus its own centre, rotated
                // by `GhostRotation`, so it snaps on.
                var end = vm.Layout.OpenConnectors().First(c => c.Piece == vm.Layout.Pieces[^1]).At;
                vm.PlaceTrack(end + (Vector)Geo.Rotate(vm.PieceDef.Center, vm.GhostRotation));
            }
        }
        // No open connectors means the oval is closed.
        Assert.Empty(vm.Layout.OpenConnectors());
        return vm;
    }

    [Fact]
    public void A_goods_train_on_auto_delivers_wagonloads_between_the_farm_and_the_factory()
    {
        var vm = Loop();
        vm.SceneryKind = SceneryKind.Barn;
        vm.Tool = Tool.Scenery;
        // The barn is 45 above the top straights at y = 0, and the factory 45 below the bottom
        // ones at y = 720, which is twice the curve radius of 360.
        vm.PlaceScenery(new Point(240, -45));
        vm.SceneryKind = SceneryKind.Factory;
        vm.PlaceScenery(new Point(240, 765));
        vm.TrainRole = TrainRole.Goods;
        vm.TrainKind = TrainKind.Diesel;
        vm.Tool = Tool.Train;
        // The straights end at x = 480, and the half circle is centred on (480, 360), so (840,
        // 360) is its easternmost point.
        var train = vm.PlaceTrain(new Point(840, 360), false)!;

        vm.SetAuto(train, true);
        Railway.Run(vm, 70);

        Assert.True(vm.Layout.Ledger.Today.Wagonloads > 0);
    }

    [Fact]
    public void Planes_come_only_to_a_runway_with_a_terminal_near_it_and_land_and_take_off_again()
    {
        var vm = new LayoutViewModel { SceneryKind = SceneryKind.Runway, Tool = Tool.Scenery };
        vm.PlaceScenery(new Point(0, 0));
        vm.SceneryKind = SceneryKind.Terminal;
        // This terminal is just outside `Airports.Reach` from the runway, so no plane comes.
        vm.PlaceScenery(new Point(0, -Airports.Reach - 50));
        Railway.Run(vm, 10);
        Assert.Empty(vm.Layout.Airports.Planes);

        // A second terminal 280 away is within reach, and after 10 s a plane is on approach.
        vm.PlaceScenery(new Point(0, -280));
        Railway.Run(vm, 10);
        var plane = Assert.Single(vm.Layout.Airports.Planes);
        Assert.Equal(FlightPhase.Approach, plane.Phase);
        Assert.True(plane.Airborne);

        // Within 45 more seconds the plane reaches the gate, and one flight with people flown in
        // is logged.
        Railway.Run(vm, 45);
        Assert.Equal(FlightPhase.AtGate, plane.Phase);
        Assert.Equal(1, vm.Layout.Ledger.Today.Flights);
        Assert.True(vm.Layout.Ledger.Today.FlewIn > 0);

        // After 250 more seconds the plane has taken off and gone from the list.
        Railway.Run(vm, 250);
        Assert.DoesNotContain(plane, vm.Layout.Airports.Planes);
        Assert.True(vm.Layout.Airports.TookOff > 0);
    }

    [Fact]
    public void A_helicopter_lands_on_the_hospital_roof_and_flies_off_again()
    {
        var vm = new LayoutViewModel { SceneryKind = SceneryKind.Hospital, Tool = Tool.Scenery };
        var hospital = vm.PlaceScenery(new Point(0, 0));

        Railway.Run(vm, 35);
        var helicopter = Assert.Single(vm.Layout.Heliports.Helicopters);
        Assert.Equal(HeliPhase.OnPad, helicopter.Phase);
        // The pad is offset `Heliports.HospitalPadX` along x from the hospital's position.
        Assert.Equal(hospital.Pos + new Vector(Heliports.HospitalPadX, 0), helicopter.Pos);
        Assert.Equal(1, vm.Layout.Ledger.Today.HeliLandings);
        Assert.Equal(1, vm.Layout.Ledger.Today.Patients);

        Railway.Run(vm, 85);
        Assert.DoesNotContain(helicopter, vm.Layout.Heliports.Helicopters);
    }
}
