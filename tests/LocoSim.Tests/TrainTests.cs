/*
 * Tests the train basics: placing a train, throttle and brake, stopping at the end of the line,
 * refusing a bad placement, and seats on passenger trains.
 */
using System.Windows;
using LocoSim.Models;

namespace LocoSim.Tests;

public class TrainTests
{
    [Fact]
    public void A_train_put_on_runs_under_throttle_and_stops_under_brake()
    {
        var vm = Railway.Line(14);
        var train = vm.PlaceTrain(new Point(400, 0), false)!;
        // A newly placed train becomes the active train.
        Assert.Same(train, vm.ActiveTrain);
        // The start is measured by the easternmost bogie.
        double start = train.BogiePoints().Max(b => b.At.X);

        train.Throttle = 1;
        Railway.Run(vm, 3);
        // After 3 s at full throttle, speed exceeds 10 and the front has moved more than 10.
        Assert.True(train.Speed > 10);
        Assert.True(train.BogiePoints().Max(b => b.At.X) > start + 10);

        train.Throttle = 0;
        train.Brake = 1;
        Railway.Run(vm, 10);
        Assert.Equal(0, train.Speed);
    }

    [Fact]
    public void A_train_that_runs_out_of_track_stops_at_the_end_of_the_line()
    {
        var vm = Railway.Line(4);
        var train = vm.PlaceTrain(new Point(460, 0), false)!;

        train.Throttle = 1;
        Railway.Run(vm, 5);

        Assert.Equal("End of the line", train.Stopped);
        Assert.Equal(0, train.Speed);
    }

    [Fact]
    public void A_train_is_not_put_on_too_close_to_another_or_on_too_little_track()
    {
        var vm = Railway.Line(6);
        vm.PlaceTrain(new Point(300, 0), false);

        // A train 20 from another is refused.
        Assert.Null(vm.PlaceTrain(new Point(320, 0), false));
        Assert.Equal("Another train is in the way.", vm.Status);

        var stub = Railway.Line(1);
        // A single 120-long straight is too short for a whole train.
        Assert.Null(stub.PlaceTrain(new Point(60, 0), false));
        Assert.Equal("Not enough track there for the whole train.", stub.Status);
    }

    [Theory]
    [InlineData(TrainKind.Steam)]
    [InlineData(TrainKind.Diesel)]
    public void A_passenger_train_has_seats(TrainKind kind)
    {
        var vm = Railway.Line(8);
        vm.TrainKind = kind;

        var train = vm.PlaceTrain(new Point(400, 0), false)!;

        // Both steam and diesel passenger trains get a positive seat count.
        Assert.True(Passengers.Seats(train) > 0);
    }
}
