namespace LocoSim.Models;

/// <summary>One mid-day traffic event. It can be a football crowd travelling
/// by train, a harvest moving wagonloads to the factory, or engineering
/// works.</summary>
public sealed class DayEvent
{
    public EventKind Kind { get; set; }
    public double Start { get; set; }
    public double End { get; set; }
    public SceneryItem At { get; set; } = null!;
    public SceneryItem? To { get; set; }                    // crowd: destination
    public PlacedTrack? Piece { get; set; }                 // engineering works
    public int Count { get; set; }                          // crowd size / wagons
    public int Baseline { get; set; }
    public EventState State { get; set; } = EventState.Coming;
    /// <summary>
    /// Start and End are hours of the day, the values that Clock formats.
    /// </summary>
    public double Final { get; set; }
    public bool WasClosed { get; set; }

    /// <summary>
    /// Only a crowd uses To, which must be set for a crowd. Any kind that is not a crowd or a
    /// harvest is shown as engineering works.
    /// </summary>
    public string Name(Layout layout) => Kind switch
    {
        EventKind.Crowd => $"Football crowd: {Count} from {Ledger.NameOf(layout, At)} to {Ledger.NameOf(layout, To!)} by {Clock(End)}",
        EventKind.Harvest => $"Harvest: {Count} wagonloads of grain to the factory by {Clock(End)}",
        _ => $"Engineering works at {(At is null ? "the line" : Ledger.NameOf(layout, At))}, {Clock(Start)} to {Clock(End)}",
    };

    public static string Clock(double hour) => DayNight.Clock(hour);
}
