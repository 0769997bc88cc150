using LocoSim.Models;

namespace LocoSim.Tests;

public class WalkthroughTests
{
    [Fact]
    public void The_walkthrough_moves_on_as_the_table_meets_each_step()
    {
        var lesson = new Walkthrough(new System.Windows.Point(0, 0));
        var vm = Railway.Line(1);

        lesson.Update(Walkthrough.Look(vm.Layout, null, false), 0.1);
        Assert.Equal(WalkthroughStep.FirstSwitch, lesson.Step);
        Assert.NotEmpty(lesson.Spots(vm.Layout));
    }
}
