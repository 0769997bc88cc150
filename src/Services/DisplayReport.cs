using System.Windows;
using LocoSim.Rendering;

namespace LocoSim.Services;

/// <summary>
/// A monitor as the start-up display check saw it.
/// </summary>
public sealed record CheckedMonitor(Display Display, string Adapter, bool OnTable, int Hertz)
{
    public bool Integrated => DisplayCheck.IsIntegrated(Adapter);
}

public sealed record DisplayReport(
    IReadOnlyList<CheckedMonitor> Monitors,
    IReadOnlyList<string> Adapters,
    IReadOnlyList<DisplayFinding> Findings,
    int RenderTier)
{
    /// <summary>
    /// With no findings the health is Good; otherwise it is the worst finding's health, going by
    /// the enum's ordering.
    /// </summary>
    public DisplayHealth Health => Findings.Count == 0
        ? DisplayHealth.Good : Findings.Max(f => f.Health);

    /// <summary>The distinct adapters of the monitors on the layout table.</summary>
    public IReadOnlyList<string> TableAdapters =>
        Monitors.Where(m => m.OnTable).Select(m => m.Adapter).Distinct().ToList();
}

/// <summary>One plain-words finding with its detail and fix.</summary>
public sealed record DisplayFinding(DisplayHealth Health, string Title, string Detail,
    string Fix, IReadOnlyList<string>? Keep = null);
