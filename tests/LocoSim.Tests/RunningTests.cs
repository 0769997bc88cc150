/*
 * Tests trains being driven and shunted: through a thrown switch, on auto, sent to an engine shed,
 * uncoupled and coupled again. `Loop` makes a closed circle of curves. `OnLoop` turns an angle
 * into a point on that circle, for clicking track, trains and scenery onto it. `Railway.Line`
 * gives the straight runs. Throttle, brake and reverser are set directly, and `Railway.Run`
 * advances time in tenth-second frames.
 */
using System.Windows;
using LocoSim.Models;
using LocoSim.ViewModels;

namespace LocoSim.Tests;

public class RunningTests
{
    /// <summary>A closed circle of sixteen curves, each clicked at its middle, centred on (0, 360).</summary>
    static LayoutViewModel Loop()
    {
        // Sixteen curves of 22.5 degrees each close a full circle.
        var vm = new LayoutViewModel { Tool = Tool.Track, PieceDef = TrackCatalog.Get("curve-r") };
        for (int i = 0; i < 16; i++)
            vm.PlaceTrack(OnLoop(22.5 * i + 11.25));
        return vm;
    }

    /// <summary>The point on the loop at an angle clockwise from its top.</summary>
    static Point OnLoop(double degrees) =>
        new(360 * Math.Sin(Geo.Rad(degrees)), 360 - 360 * Math.Cos(Geo.Rad(degrees)));

    [Fact]
    public void A_thrown_switch_sends_a_train_down_the_branch_and_cannot_be_thrown_under_it()
    {
        var vm = Railway.Line(3);
        vm.PieceDef = TrackCatalog.Get("turnout-r");
        // The three straights end at x = 360, and the turnout is clicked so that its start lands
        // there.
        var turnout = vm.PlaceTrack(new Point(360, 0) + (Vector)vm.PieceDef.Center)!;
        vm.PieceDef = TrackCatalog.Get("straight");
        // The through road gets one more straight but the branch gets none, so the branch ends at
        // the turnout's branch connector.
        vm.PlaceTrack(new Point(540, 0));
        vm.TrainKind = TrainKind.Diesel;
        vm.CarCount = 2;
        var train = vm.PlaceTrain(new Point(200, 0), false)!;

        // State 1 is the branch.
        Assert.True(vm.ThrowSwitch(turnout));
        Assert.Equal(1, turnout.SwitchState);

        train.Throttle = 0.5;
        // Eight seconds at half throttle takes the train over the turnout and onto the open end of
        // the branch.
        Railway.Run(vm, 8);
        Assert.Equal("End of the line", train.Stopped);
        // The rear is more than 20 below y = 0, so the branch turns toward positive y.
        Assert.True(train.End(1).Sample().Position.Y > 20);

        // With the train standing on the turnout, the throw is refused and the state stays at 1.
        Assert.False(vm.ThrowSwitch(turnout));
        Assert.Equal("Can't throw a switch under Diesel 1.", vm.Status);
        Assert.Equal(1, turnout.SwitchState);
    }

    [Fact]
    public void A_train_on_auto_drives_itself_round_and_is_handed_back_to_stop()
    {
        var vm = Loop();
        var train = vm.PlaceTrain(OnLoop(45), false)!;
        var start = train.End(1).Sample().Position;

        vm.SetAuto(train, true);
        Assert.StartsWith("Steam 1 is driving itself", vm.Status);
        Railway.Run(vm, 5);
        // The rear end must have moved more than 100 units in the 5 seconds.
        Assert.True((train.End(1).Sample().Position - start).Length > 100);

        vm.SetAuto(train, false);
        Assert.Equal("Steam 1 is yours to drive.", vm.Status);
        Railway.Run(vm, 5);
        // Once handed back, the train comes to a stand within 5 seconds.
        Assert.Equal(0, train.Speed);
    }

    [Fact]
    public void An_engine_sent_to_the_shed_drives_there_and_stays()
    {
        var vm = Loop();
        var train = vm.PlaceTrain(OnLoop(45), false)!;
        // With no shed over the track, the order is refused with a message.
        vm.SendToShed(train);
        Assert.StartsWith("There's no engine shed over the track.", vm.Status);

        vm.Tool = Tool.Scenery;
        vm.SceneryKind = SceneryKind.EngineShed;
        // The shed goes on the circle at 200 degrees. A single frame runs before the train is sent
        // there.
        var shed = vm.PlaceScenery(OnLoop(200));
        Railway.Run(vm, 0.1);
        vm.SendToShed(train);
        Assert.Equal("Steam 1 is on its way to the engine shed.", vm.Status);

        Railway.Run(vm, 30);
        Assert.Equal("Steam 1 is in the engine shed.", vm.Status);
        Assert.False(train.Auto);
        Assert.Equal(0, train.Speed);
        // The middle car must end up within 60 units of the shed's position.
        Assert.True((train.Cars[train.Cars.Count / 2].Front.Sample().Position - shed.Pos).Length < 60);

        vm.SendToShed(train);
        Assert.Equal("Steam 1 is in the engine shed already.", vm.Status);
    }

    [Fact]
    public void A_car_left_standing_is_coupled_on_again_when_the_engine_backs_gently_into_it()
    {
        var vm = Railway.Line(8);
        vm.TrainKind = TrainKind.Diesel;
        vm.CarCount = 4;
        var train = vm.PlaceTrain(new Point(600, 0), false)!;

        // The last car becomes a new train, named from its cars as "Wagons 1", and the engine
        // keeps three of its four cars.
        Assert.True(vm.UncoupleLast(train, 1));
        Assert.Equal("Diesel 1 left 1 car standing: Wagons 1.", vm.Status);
        Assert.Equal(["Diesel 1", "Wagons 1"], vm.Trains.Select(t => t.Name));

        // The engine draws forward for 1.5 s, brakes for 1 s, then backs at throttle 0.2 for 4 s
        // into the standing car.
        train.Throttle = 0.3;
        Railway.Run(vm, 1.5);
        train.Throttle = 0;
        train.Brake = 1;
        Railway.Run(vm, 1);
        train.Reverser = -1;
        train.Brake = 0;
        train.Throttle = 0.2;
        Railway.Run(vm, 4);

        Assert.Equal("Diesel 1 coupled on to Wagons 1 (1 car).", vm.Status);
        Assert.Same(train, Assert.Single(vm.Trains));
        // The wagon train is merged back in, and the engine has all four cars again.
        Assert.Equal(4, train.Cars.Count);
    }

    [Fact]
    public void A_moving_train_or_an_engine_with_only_its_tender_is_not_uncoupled()
    {
        var vm = Railway.Line(8);
        var moving = vm.PlaceTrain(new Point(900, 0), false)!;
        moving.Throttle = 1;
        Railway.Run(vm, 1);
        Assert.False(vm.UncoupleLast(moving, 1));
        Assert.Equal("Stop Steam 1 before uncoupling.", vm.Status);

        // Two cars here are the engine and its tender, and this is what "nothing to uncouple"
        // refers to.
        vm.CarCount = 2;
        var engine = vm.PlaceTrain(new Point(200, 0), false)!;
        Assert.False(vm.UncoupleLast(engine, 1));
        Assert.Equal("Steam 2 has nothing to uncouple.", vm.Status);
        Assert.Equal(2, vm.Trains.Count);
    }
}
