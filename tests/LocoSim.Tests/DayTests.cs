/*
 * Drives the view model by hand: the first step with time passing plans the day's events, all
 * still coming and every goal at zero, and a step just past the earliest event's start turns it
 * on.
 */
using LocoSim.Models;
using LocoSim.ViewModels;

namespace LocoSim.Tests;

public class DayTests
{
    [Fact]
    public void With_time_passing_the_days_events_are_planned_and_start_at_their_hour()
    {
        var vm = new LayoutViewModel();
        vm.LoadSample();
        vm.TimeOfDay = 6;
        vm.TimePasses = true;

        vm.Step(0.1);
        var planned = vm.Layout.Diary.Events;
        Assert.NotEmpty(planned);
        Assert.StartsWith("Today on the railway:", vm.Status);
        Assert.All(planned, e => Assert.Equal(EventState.Coming, e.State));
        Assert.All(vm.Layout.Diary.Goals(vm.Layout), g => Assert.Equal(0, g.Progress));

        var first = planned.MinBy(e => e.Start)!;
        vm.TimeOfDay = first.Start + 0.01;
        vm.Step(0.1);

        Assert.Equal(EventState.On, first.State);
    }
}
