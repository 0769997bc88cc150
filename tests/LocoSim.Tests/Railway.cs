using System.Windows;
using LocoSim.Models;
using LocoSim.ViewModels;

namespace LocoSim.Tests;

/// <summary>Builds railways the way the Workshop does: piece by piece, clicked onto the table.</summary>
static class Railway
{
    /// <summary>A straight line of <paramref name="pieces"/> straights east from (0, 0), each clicked at its middle.</summary>
    public static LayoutViewModel Line(int pieces)
    {
        var vm = new LayoutViewModel { Tool = Tool.Track };
        for (int i = 0; i < pieces; i++)
            vm.PlaceTrack(new Point(60 + 120 * i, 0));
        return vm;
    }

    /// <summary>Runs the railway on for <paramref name="seconds"/>, a tenth of a second at a time.</summary>
    public static void Run(LayoutViewModel vm, double seconds)
    {
        for (double t = 0; t < seconds; t += 0.1)
        {
            vm.StepTurntables(0.1);
            vm.Step(0.1);
        }
    }
}
