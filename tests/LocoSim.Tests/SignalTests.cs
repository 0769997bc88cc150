/*
 * Tests signals. `ToggleSignal` puts a signal up or takes it down at the joint nearest the click.
 * `UpdateSignals` works out each aspect from what lies beyond it. A driven train that passes a red
 * signal is stopped.
 */
using System.Windows;
using LocoSim.Models;

namespace LocoSim.Tests;

public class SignalTests
{
    [Fact]
    public void A_click_at_a_joint_puts_up_a_signal_and_a_second_takes_it_down()
    {
        var vm = Railway.Line(3);

        // The click at (230, 5) is near the joint at x = 240, which is connector 1 of the second
        // piece.
        vm.ToggleSignal(new Point(230, 5));
        var signal = Assert.Single(vm.Layout.Signals);
        Assert.Equal(new Signal(vm.Layout.Pieces[1], 1), signal);

        vm.ToggleSignal(new Point(230, 5));
        Assert.Empty(vm.Layout.Signals);
        // `UndoWhat` names the last action that can be undone.
        Assert.Equal("take down a signal", vm.UndoWhat);
    }

    [Fact]
    public void A_signal_shows_green_with_the_line_clear_and_red_with_a_train_beyond_it()
    {
        var vm = Railway.Line(10);
        // The signal goes at the joint at x = 480. The aspect is only read after `UpdateSignals`
        // has run.
        vm.ToggleSignal(new Point(470, 5));
        vm.UpdateSignals();
        var signal = vm.Layout.Signals[0];
        Assert.Equal(Aspect.Green, vm.Signalling.AspectOf(signal));

        // A train at x = 900, beyond the signal, turns it red.
        vm.PlaceTrain(new Point(900, 0), false);
        vm.UpdateSignals();

        Assert.Equal(Aspect.Red, vm.Signalling.AspectOf(signal));
    }

    [Fact]
    public void A_driven_train_running_a_red_signal_is_stopped()
    {
        var vm = Railway.Line(12);
        vm.ToggleSignal(new Point(470, 5));
        // The train standing at x = 1300 keeps the signal red while the driven train at 400 runs
        // at it on full throttle.
        vm.PlaceTrain(new Point(1300, 0), false);
        var train = vm.PlaceTrain(new Point(400, 0), false)!;

        train.Throttle = 1;
        Railway.Run(vm, 20);

        Assert.Equal("Passed a red signal: emergency stop", train.Stopped);
        Assert.Equal(0, train.Speed);
        // The emergency stop holds every bogie short of x = 900.
        Assert.True(train.BogiePoints().Max(b => b.At.X) < 900);
    }
}
