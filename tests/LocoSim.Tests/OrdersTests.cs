/*
 * Tests the orders a train can be given: which stations it calls at, track closed to trains
 * driving themselves, pieces one train keeps off, goods routing by what lies beside the track, and
 * timetabled departures. `WithStations` and `Junction` build the layouts. `RunUntil` advances the
 * simulation the way the window does until a condition holds or the time runs out. Several tests
 * check `vm.Status` word for word, so changing a message breaks them.
 */
using System.Windows;
using LocoSim.Models;
using LocoSim.ViewModels;

namespace LocoSim.Tests;

public class OrdersTests
{
    /// <summary>A straight line with a station put beside it at each x given, in that order.</summary>
    static (LayoutViewModel Vm, List<SceneryItem> Stations) WithStations(int pieces, params double[] stations)
    {
        // `Railway.Line` clicks straights at 60, 180, 300 and so on, so n pieces run from x = 0 to
        // x = 120n.
        var vm = Railway.Line(pieces);
        vm.Tool = Tool.Scenery;
        vm.SceneryKind = SceneryKind.Station;
        // Stations go 36 units to the side of the line and are returned in the order the x values
        // are given, not ordered by x.
        var placed = stations.Select(x => vm.PlaceScenery(new Point(x, -36))).ToList();
        // The Train tool is left selected, ready for the caller's `PlaceTrain`.
        vm.Tool = Tool.Train;
        return (vm, placed);
    }

    /// <summary>
    /// A line east into a turnout at x = 600 guarded by a signal, its through road and its branch
    /// both running on to dead ends, and a train coming up to the signal.
    /// </summary>
    static (LayoutViewModel Vm, Train Train, PlacedTrack Turnout, PlacedTrack Through, PlacedTrack Branch) Junction()
    {
        var vm = Railway.Line(5);
        vm.PieceDef = TrackCatalog.Get("turnout-r");
        // Clicking at (600, 0) plus the turnout's centre puts its start on the open end of the
        // fifth straight, at x = 5 × 120 = 600.
        var turnout = vm.PlaceTrack(new Point(600, 0) + (Vector)vm.PieceDef.Center)!;
        vm.PieceDef = TrackCatalog.Get("straight");
        var through = vm.PlaceTrack(new Point(780, 0))!;
        // A second straight, from 840 to 960, whose far end is a dead end.
        vm.PlaceTrack(new Point(900, 0));
        // Connector 2 is the branch end. Its heading sets the rotation for the branch straights.
        var (at, heading, _) = turnout.ConnectorAt(2);
        vm.GhostRotation = heading;
        // A centre 60 along the heading, half a straight, puts this piece's start on the branch
        // connector. The next one, at 180, follows it.
        var branch = vm.PlaceTrack(at + Geo.Dir(heading) * 60)!;
        vm.PlaceTrack(at + Geo.Dir(heading) * 180);
        Assert.Same(turnout, through.Links[0]);
        Assert.Same(turnout, branch.Links[0]);
        vm.Tool = Tool.Signal;
        // The signal is clicked just before the joint at x = 600 on the approach side.
        vm.ToggleSignal(new Point(590, 5));
        vm.Tool = Tool.Train;
        var train = vm.PlaceTrain(new Point(420, 0), false)!;
        vm.Tool = Tool.Select;
        return (vm, train, turnout, through, branch);
    }

    /// <summary>Runs the railway a frame at a time, as the window does, until <paramref name="done"/> or the time is up.</summary>
    static void RunUntil(LayoutViewModel vm, Func<bool> done, double seconds)
    {
        // Frames are 0.1 s apart. Unlike `Railway.Run`, each frame here also calls `PassTime`.
        for (double t = 0; t < seconds && !done(); t += 0.1)
        {
            vm.StepTurntables(0.1);
            vm.Step(0.1);
            vm.PassTime(0.1);
        }
    }

    [Fact]
    public void A_train_told_to_call_at_one_station_runs_through_the_other_and_stops_there()
    {
        // Fourteen straights run to x = 1680, with stations at x = 1300 (taken as Willoughby) and
        // x = 700 (taken as Ashby).
        var (vm, stations) = WithStations(14, 1300, 700);
        var (willoughby, ashby) = (stations[0], stations[1]);
        var train = vm.PlaceTrain(new Point(400, 0), false)!;
        vm.Selected = train;
        Assert.Equal(["Willoughby", "Ashby"], vm.StopsFor(train).Select(s => s.Name));

        // Turning off Ashby leaves `CallsAt` holding only Willoughby.
        vm.SetCalls(train, ashby, false);
        Assert.Equal("Steam 1: calls at Willoughby only.", vm.Status);
        Assert.Equal([willoughby], train.CallsAt!);

        vm.SetAuto(train, true);
        // This waits up to 60 s for the train to stand at a station. That station must be
        // Willoughby, so it never stopped at Ashby.
        RunUntil(vm, () => train.Speed == 0 && Passengers.StandingAt(train, vm.Signalling) != null, 60);
        Assert.Same(willoughby, Passengers.StandingAt(train, vm.Signalling));

        // Adding back the only station left out resets `CallsAt` to null, which means every
        // station, rather than a full list.
        vm.SetCalls(train, ashby, true);
        Assert.Null(train.CallsAt);
        Assert.Equal("Steam 1: calls everywhere.", vm.Status);

        vm.SetCalls(train, willoughby, false);
        Assert.Equal("Steam 1: calls at Ashby only.", vm.Status);
        vm.CallEverywhere(train);
        Assert.Null(train.CallsAt);
        Assert.Equal("Steam 1: calls everywhere.", vm.Status);
    }

    [Fact]
    public void Track_closed_to_trains_driving_themselves_is_routed_round()
    {
        var (vm, train, turnout, through, _) = Junction();
        vm.Selected = through;

        // Closing the through road puts it on the `Closed` list of pieces.
        vm.SetClosed([through], true);
        Assert.True(through.Closed);
        Assert.Equal("Closed this piece of track to trains driving themselves: they keep off it while there's another way.", vm.Status);

        vm.SetAuto(train, true);
        // A single frame is enough for the train to set the turnout for its route. State 1 is the
        // branch, as in the `RunningTests` switch test.
        vm.Step(0.1);
        Assert.Equal(1, turnout.SwitchState);
    }

    [Fact]
    public void A_goods_train_takes_the_road_past_a_barn_rather_than_the_one_past_a_station()
    {
        var (vm, train, turnout, _, branch) = Junction();
        vm.SetRole(train, TrainRole.Goods);
        vm.Tool = Tool.Scenery;
        vm.SceneryKind = SceneryKind.Station;
        // The station sits at x = 840, beside the joint of the two through-road straights.
        vm.PlaceScenery(new Point(840, -36));
        vm.SceneryKind = SceneryKind.Barn;
        var (end, heading, _) = branch.ConnectorAt(1);
        // The barn is placed 45 units square off the branch's far end, on one side of the track.
        vm.PlaceScenery(end + Geo.Dir(heading + 90) * 45);

        vm.SetAuto(train, true);
        vm.Step(0.1);
        // Given a station on one road and a barn on the other, the goods train sets the turnout to
        // the branch.
        Assert.Equal(1, turnout.SwitchState);
    }

    [Fact]
    public void A_train_kept_off_a_piece_takes_the_other_road_and_may_use_it_again()
    {
        var (vm, train, _, through, branch) = Junction();
        vm.Selected = through;

        // Keeping off is per train and is stored in `train.KeepOff`.
        vm.SetKeptOff(train, [through], true);
        Assert.Equal("Steam 1 keeps off this piece of track while there's another way.", vm.Status);
        Assert.Equal([through], train.KeepOff!);

        vm.SetAuto(train, true);
        // This waits up to 20 s for the train to be on the branch piece.
        RunUntil(vm, () => vm.Layout.TrainOn(branch) == train, 20);
        Assert.Same(train, vm.Layout.TrainOn(branch));

        // Removing the last kept-off piece sets `KeepOff` back to null, not to an empty list.
        vm.SetKeptOff(train, [through], false);
        Assert.Null(train.KeepOff);
        Assert.Equal("Steam 1 may use this piece of track again.", vm.Status);
    }

    [Fact]
    public void A_passenger_train_on_auto_carries_people_and_the_station_board_shows_its_next_departure()
    {
        // Stations at x = 300 and x = 1400, with the train placed at 800 between them.
        var (vm, _) = WithStations(14, 300, 1400);
        var train = vm.PlaceTrain(new Point(800, 0), false)!;
        vm.TimetableOn = true;
        vm.SetAuto(train, true);

        // The run stops once the timetable has a next departure and at least one journey is
        // logged, or after 300 s.
        RunUntil(vm, () => vm.Timetable.NextFor(train) != null && vm.Layout.Ledger.Today.Journeys > 0, 300);

        Assert.True(vm.Layout.Ledger.Today.Journeys > 0);
        var (at, station) = vm.Timetable.NextFor(train)!.Value;
        // With only one train, the board for that station, capped at three lines, has exactly one
        // line.
        var line = Assert.Single(vm.Timetable.Board(vm.Signalling.StationOf(station), vm.Layout.Trains, 3));
        Assert.Equal((at, train), (line.At, line.Train));
        Assert.True(at > vm.Now);
    }
}
