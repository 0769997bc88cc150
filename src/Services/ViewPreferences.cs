using System.IO;
using System.Text.Json;
using LocoSim.Models;

namespace LocoSim.Services;

/// <summary>
/// The little things a maker would rather not set every time they open LocoSim: whether the
/// screen is tracking the train, how deep they have zoomed, whether the layout is running
/// with or without sound, and what time and weather it was left at. Remembered in one small
/// file.
/// </summary>
public sealed record ViewPreferences(
    bool Follow = false,
    double FollowZoom = ViewPreferences.DefaultFollowZoom,
    bool SoundOn = true,
    double TimeOfDay = 12,
    bool TimePasses = false,
    bool TimetableOn = false,
    WeatherKind Weather = WeatherKind.Clear,
    bool WeatherChanges = false,
    double Volume = 1.0,
    bool WorkshopDocked = true,
    bool CabDocked = true,
    string? BarScreen = null,
    bool WorkshopShown = true,
    string? WorkshopTab = null,
    double[]? WorkshopAt = null,
    double[]? CabAt = null,
    bool Welcomed = false,
    bool CheckForUpdates = true)
{
    /// <summary>The zoom used when following a train.</summary>
    public const double DefaultFollowZoom = 2.0;
    /// <summary>The range a remembered follow zoom is clamped to.</summary>
    public const double MinFollowZoom = 1.2;
    public const double MaxFollowZoom = 4.0;

    /// <summary>
    /// The properties are redeclared from the positional parameters. The serializer builds through
    /// the constructor, so a member absent from an older file takes the parameter default, such as
    /// WorkshopShown true.
    /// </summary>
    public bool Follow { get; init; } = Follow;
    public double FollowZoom { get; init; } = FollowZoom;
    public bool SoundOn { get; init; } = SoundOn;
    public double TimeOfDay { get; init; } = TimeOfDay;
    public bool TimePasses { get; init; } = TimePasses;
    public bool TimetableOn { get; init; } = TimetableOn;
    public WeatherKind Weather { get; init; } = Weather;
    public bool WeatherChanges { get; init; } = WeatherChanges;
    public double Volume { get; init; } = Volume;
    /// <summary>Where the speed chart last was — docked onto the layout (true) or floating over
    /// it (false). Remembered across runs.</summary>
    public bool WorkshopDocked { get; init; } = WorkshopDocked;
    /// <summary>Where the loco's cab instruments last were — docked (true) or a
    /// floating window of their own (false). Remembered across runs.</summary>
    public bool CabDocked { get; init; } = CabDocked;

    /// <summary>Which screen of the bar is displayed; null for a file that names none.</summary>
    public string? BarScreen { get; init; } = BarScreen;
    /// <summary>Whether the speed chart is open at all. Its seat is <see cref="WorkshopDocked"/>
    /// — docked or floating — and the two are separate answers, so closing a floating chart
    /// loses neither. True for a file written before the chart knew this.</summary>
    public bool WorkshopShown { get; init; } = WorkshopShown;
    /// <summary>Which instrument's tab was showing; null for a file that names none.</summary>
    public string? WorkshopTab { get; init; } = WorkshopTab;
    /// <summary>Where the bar last sat, as fractions of the screen. Null until the maker has
    /// moved it.</summary>
    public double[]? WorkshopAt { get; init; } = WorkshopAt;
    /// <summary>Where the cab's own window sat, as <see cref="WorkshopAt"/>'s fractions.</summary>
    public double[]? CabAt { get; init; } = CabAt;

    /// <summary>Whether LocoSim has been opened here before.</summary>
    public bool Welcomed { get; init; } = Welcomed;

    /// <summary>Whether LocoSim looks for a newer build. On by default.</summary>
    public bool CheckForUpdates { get; init; } = CheckForUpdates;

    /// <summary>
    /// The file sits beside the layouts in the folder LayoutStore names.
    /// </summary>
    private static string FilePath => Path.Combine(LayoutStore.Folder, "view.json");

    public static ViewPreferences Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A file holding just null deserializes to null and falls through to the defaults.
                var saved = JsonSerializer.Deserialize<ViewPreferences>(File.ReadAllText(FilePath));
                if (saved != null)
                    return saved with { FollowZoom = Math.Clamp(saved.FollowZoom, MinFollowZoom, MaxFollowZoom) };
            }
        }
        catch (Exception)
        {
        }
        return new ViewPreferences();
    }

    public void Save()
    {
        try
        {
            // The folder may not exist yet on a first run, so it is created before writing.
            Directory.CreateDirectory(LayoutStore.Folder);
            // A failed write is dropped silently. The next run then loads whatever file, or
            // defaults, was there before.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch (Exception)
        {
        }
    }
}
