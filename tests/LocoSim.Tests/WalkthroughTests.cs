/*
 * Shows the walkthrough a look at a layout with one straight laid and checks that it advances to
 * the first-switch step and marks spots on that layout.
 */
using LocoSim.Models;

namespace LocoSim.Tests;

public class WalkthroughTests
{
    [Fact]
    public void A_straight_laid_moves_the_walkthrough_on_to_the_first_switch_and_shows_where()
    {
        var lesson = new Walkthrough(new System.Windows.Point(0, 0));
        var vm = Railway.Line(1);

        lesson.Update(Walkthrough.Look(vm.Layout, null, false), 0.1);
        Assert.Equal(WalkthroughStep.FirstSwitch, lesson.Step);
        Assert.NotEmpty(lesson.Spots(vm.Layout));
    }
}
