/*
 * Tests generated railways. `LayoutViewModel.BuildRailway` makes a layout from a `RailwayPlan`,
 * sized by the rectangles in `Monitors`. `SampleLayout.Create` and `LoadShowcase` make the fixed
 * ones. The tests check that a built railway actually runs and its trains call at stations, that
 * the same plan and area give the same railway, and that the showcase holds what its status
 * promises. They also check the failure cases: an error when even the main line won't fit, and a
 * report of the parts left out when something smaller won't.
 */
using System.Windows;
using LocoSim.Models;
using LocoSim.ViewModels;

namespace LocoSim.Tests;

/// <summary>New railways from the New railway window's plans, the sample and the showcase.</summary>
public class NewRailwayTests
{
    /// <summary>
    /// A single 1600 by 900 monitor serves as the table for most of these tests.
    /// </summary>
    private static readonly Rect Screen = new(0, 0, 1600, 900);

    [Fact]
    public void A_new_railway_runs_and_its_trains_call_at_its_stations()
    {
        var vm = new LayoutViewModel { Monitors = [Screen] };
        var railway = vm.BuildRailway(new RailwayPlan(Busy: Busyness.Busy, Seed: 11), allScreens: false);
        var trains = railway.Layout.Trains.Where(t => t.Auto).ToList();
        var start = trains.ToDictionary(t => t, t => t.Cars[0].Front.Sample().Position);
        var called = new HashSet<Train>();
        // The loop runs at most 3000 frames of 0.1 s, which is 300 simulated seconds. It stops
        // early once two trains have been seen calling.
        for (int i = 0; i < 3000 && called.Count < 2; i++)
        {
            vm.Step(0.1);
            // A train counts as calling only while it stands with that exact `Doing` text.
            // `UnionWith` keeps each train once however many frames it stands.
            called.UnionWith(trains.Where(t => t.Speed == 0 && t.Doing == "Calling at the station"));
        }
        Assert.Equal(3, trains.Count);
        // Each train must have moved its leading bogie more than 100 units from where it started.
        Assert.All(trains, t => Assert.True((t.Cars[0].Front.Sample().Position - start[t]).Length > 100, t.Name + " didn't move"));
        Assert.Equal(2, called.Count(t => t.Role == TrainRole.Passenger));
        Assert.Equal(trains.Count, trains.Select(t => t.Name).Distinct().Count());
    }

    [Fact]
    public void The_same_plan_and_area_give_the_same_railway()
    {
        // `Shape` flattens pieces, scenery and train positions into one string with fixed
        // decimals. Two equal strings then mean the same layout to two places.
        static string Shape(RailwayPlan plan)
        {
            var vm = new LayoutViewModel { Monitors = [Screen] };
            var layout = vm.BuildRailway(plan, allScreens: false).Layout;
            return string.Join("|", layout.Pieces.Select(p => $"{p.Def.Id}{p.Pos:F2}{p.Rotation:F1}{p.Level}{p.Style}")
                .Concat(layout.Scenery.Select(s => $"{s.Kind}{s.Pos:F2}{s.Variant}"))
                .Concat(layout.Trains.Select(t => $"{t.Name}{t.Cars[0].Front.Sample().Position:F2}")));
        }
        var plan = new RailwayPlan(RailwaySetting.Winter, Trams: true, Subway: true, Seed: 5);
        // Two separate view models built from one plan must match, so the output depends only on
        // plan and area. Changing only the seed to 6 must change it.
        Assert.Equal(Shape(plan), Shape(plan));
        Assert.NotEqual(Shape(plan), Shape(plan with { Seed = 6 }));
    }

    [Fact]
    public void The_sample_holds_a_standing_train_and_two_stations()
    {
        var area = new Rect(0, 40, 1280, 680);
        Layout layout = SampleLayout.Create(area);

        Assert.Contains(layout.Trains, t => t.Powered);
        Assert.All(layout.Trains, t => Assert.False(t.Auto || t.Speed != 0));
        // `StandTrain` reports true for this point in the sample area.
        Assert.True(SampleLayout.StandTrain(layout, area, new Point(400, 600)));
        Assert.Equal(2, layout.Scenery.Count(s => s.Kind == SceneryKind.Station));
    }

    [Fact]
    public void The_showcase_holds_what_its_status_promises()
    {
        // Two monitors side by side give a table 3200 wide for the showcase.
        var vm = new LayoutViewModel { Monitors = [Screen, new Rect(1600, 0, 1600, 900)] };
        vm.LoadShowcase();
        var layout = vm.Layout;
        var stations = layout.Scenery.Where(s => s.Kind == SceneryKind.Station).ToList();

        Assert.DoesNotContain("Left out", vm.Status);
        var express = Assert.Single(layout.Trains, t => t.Name == "Express");
        Assert.True(express.Auto && express.Kind == TrainKind.Diesel);
        // The showcase Express calls only at the first station in scenery order.
        Assert.Equal([stations[0]], express.CallsAt!);
        // Every `TrainKind` value appears on at least one showcase train.
        Assert.Equal(Enum.GetValues<TrainKind>().Order(), layout.Trains.Select(t => t.Kind).Distinct().Order());
        Assert.Contains(layout.Trains, t => t.Role == TrainRole.Goods && t.Auto);
        foreach (var kind in new[] { SceneryKind.Hospital, SceneryKind.Runway, SceneryKind.Terminal, SceneryKind.EngineShed, SceneryKind.Factory, SceneryKind.Barn })
            Assert.Contains(layout.Scenery, s => s.Kind == kind);
        Assert.Contains(layout.Pieces, p => p.Closed && p.Links.Any(l => l?.Def.IsTurntable == true));
        Assert.Contains(layout.Pieces, p => p.Level == 0 && p.Bridge == BridgeStyle.Truss);
    }

    [Fact]
    public void A_table_too_small_for_the_main_line_fails_and_what_wont_fit_is_left_out()
    {
        // A 600 by 400 table is too small even for the main line, so `BuildRailway` throws instead
        // of returning a partial railway.
        var small = new LayoutViewModel { Monitors = [new Rect(0, 0, 600, 400)] };
        var error = Assert.Throws<InvalidOperationException>(() => small.BuildRailway(new RailwayPlan(), false));
        Assert.Contains("main line", error.Message);

        var vm = new LayoutViewModel { Monitors = [Screen] };
        // With seed 2 on 1600 by 900, the airport doesn't fit. It is named in `LeftOut` and no
        // runway is placed.
        var railway = vm.BuildRailway(new RailwayPlan(Airport: true, Seed: 2), allScreens: false);
        Assert.Contains("the airport", railway.LeftOut);
        Assert.DoesNotContain(railway.Layout.Scenery, s => s.Kind == SceneryKind.Runway);
        // The status ends with the left-out parts joined by "; " and a closing full stop.
        Assert.EndsWith("Left out: " + string.Join("; ", railway.LeftOut) + ".", vm.Status);
    }
}
