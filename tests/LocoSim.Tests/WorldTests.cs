/*
 * Exercises the layout view model's world state: the clock and day count with the ledger, darkness
 * by hour, weather that changes by itself, and a goal met after ten calm minutes. Time moves only
 * once TimePasses is set. The stepping methods stand in for the running simulation.
 */
using System.Windows;
using LocoSim.Models;
using LocoSim.ViewModels;

namespace LocoSim.Tests;

public class WorldTests
{
    [Fact]
    public void With_time_passing_the_clock_runs_through_midnight_into_a_new_day_and_the_hour_sets_the_dark()
    {
        var vm = new LayoutViewModel();
        vm.TimeOfDay = 22;
        Assert.Equal(1, vm.Night.Night);

        // With TimePasses off, passing 60 leaves the hour at 22.
        vm.PassTime(60);
        Assert.Equal(22, vm.TimeOfDay);

        vm.TimePasses = true;
        // Once it is on, the same call moves 22 to 0.4 past midnight, which is 2.4 hours for 60.
        // The ledger then files day 1 in Past.
        vm.PassTime(60);
        Assert.Equal(0.4, vm.TimeOfDay, 6);
        Assert.Equal(2, vm.Day);
        Assert.Equal(2, vm.Layout.Ledger.Today.Day);
        Assert.Equal(1, vm.Layout.Ledger.Past.Single().Day);

        vm.TimeOfDay = 18;
        Assert.InRange(vm.Night.Night, 0.1, 0.9);
        vm.TimeOfDay = 8;
        Assert.Equal(0, vm.Night.Night);
    }

    /// <summary>The draw is random, but the first step picks at once and the next pick is a minute or more away.</summary>
    [Fact]
    public void Weather_left_to_change_moves_off_the_picked_kind_by_itself_and_a_pick_by_hand_stops_it()
    {
        var vm = new LayoutViewModel();
        vm.WeatherKind = WeatherKind.Snow;
        vm.WeatherChanges = true;

        // This runs up to 3600 one-second steps and stops as soon as the weather leaves Snow.
        for (int s = 0; s < 3600 && vm.WeatherKind == WeatherKind.Snow; s++)
            vm.StepWeather(1);
        Assert.NotEqual(WeatherKind.Snow, vm.WeatherKind);
        Assert.True(vm.WeatherChanges);

        // Forty more steps let the falling weather and its intensity settle on the new kind: 0 for
        // clear and 1 for any other kind.
        for (int s = 0; s < 40; s++)
            vm.StepWeather(1);
        Assert.Equal(vm.WeatherKind, vm.Weather.Falling);
        Assert.Equal(vm.WeatherKind == WeatherKind.Clear ? 0 : 1, vm.WeatherLevel.Intensity);

        vm.WeatherKind = WeatherKind.Snow;
        Assert.False(vm.WeatherChanges);
    }

    [Fact]
    public void Ten_calm_minutes_with_two_stations_meet_a_goal_and_starting_over_counts_today_afresh()
    {
        var vm = Railway.Line(8);
        vm.PlaceTrain(new Point(400, 0), false);
        vm.Tool = Tool.Scenery;
        vm.SceneryKind = SceneryKind.Station;
        vm.PlaceScenery(new Point(200, 600));
        vm.PlaceScenery(new Point(800, 600));
        int stars = 0;
        // The handler records how many goals are met whenever the ledger reports a change, which
        // shows the event fired once the goal was met.
        vm.LedgerChanged += (_, _) => stars = vm.Layout.Ledger.Today.Met.Count;

        // The run goes one past 600, so it passes the goal's ten-minute mark.
        Railway.Run(vm, 601);

        Assert.Equal("Goal met: Ten minutes with nobody giving up!", vm.Status);
        Assert.Equal("Ten minutes with nobody giving up", Assert.Single(vm.Layout.Ledger.Today.Met));
        Assert.Equal(1, stars);

        // StartOver empties today's met goals and sets every goal's progress back to 0.
        vm.Layout.Ledger.StartOver();
        Assert.Empty(vm.Layout.Ledger.Today.Met);
        Assert.All(vm.Layout.Ledger.Goals(vm.Layout, vm.TimetableOn), g => Assert.Equal(0, g.Progress));
    }
}
