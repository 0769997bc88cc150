using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using LocoSim.Models;
using LocoSim.Rendering;
using LocoSim.Services;
using LocoSim.ViewModels;

namespace LocoSim.Views;

/// <summary>
/// The layout screen, with its workshop and train window.
/// </summary>
public partial class LayoutWindow : Window
{
    /// <summary>Test stages: a time of day, a weather, and what is hidden.</summary>
    private static readonly TestStage[] Stages =
    [
        new("clear day", Hour: 12, WeatherKind.Clear),
        new("clear night", Hour: 0, WeatherKind.Clear),
        new("clear night, night lights hidden", Hour: 0, WeatherKind.Clear, Hidden.NightLights),
        new("clear night, lamps and windows hidden", Hour: 0, WeatherKind.Clear, Hidden.Lamps),
        new("clear night, trains' lights hidden", Hour: 0, WeatherKind.Clear, Hidden.TrainLights),
        new("clear night, signals hidden", Hour: 0, WeatherKind.Clear, Hidden.Signals),
        new("snow, day", Hour: 12, WeatherKind.Snow),
        new("snow, day, falling snow hidden", Hour: 12, WeatherKind.Snow, Hidden.Falling),
        new("rain, day", Hour: 12, WeatherKind.Rain),
        new("snow, night", Hour: 0, WeatherKind.Snow),
    ];

    private void EndWalkthrough_Click(object sender, RoutedEventArgs e) => EndWalkthrough();

    /// <summary>
    /// Hide defaults to None, so a stage hides nothing unless it names a layer.
    /// </summary>
    private sealed record TestStage(string Name, double Hour, WeatherKind Weather,
        Hidden Hide = Hidden.None);

    private static readonly int[] TrialWarnings = [5, 1];

    /// <summary>The visual parts of one helicopter.</summary>
    private sealed class HeliParts
    {
        public required HelicopterVisual Body;
        public required HelicopterVisual Shadow;
        public required HelicopterVisual Lights;
        public required HelicopterVisual Disc;
        public required HelicopterVisual Blades;
        public double Angle;
    }

    /// <summary>One means of leaving (or reaching) a stop on foot.</summary>
    private sealed class Walk
    {
        public required SceneryItem Platform { get; init; }
        public required Point From { get; init; }
        public required Point To { get; init; }
        public required double Time { get; init; }
        public required bool Boarding { get; init; }
        public required int Variant { get; init; }
        public double Age;
    }

    /// <summary>One bitmap that moves without being forgotten and replaced: rain's streaks and snow.</summary>
    private sealed class WeatherCell
    {
        public required Rectangle Rect { get; init; }
        public required TranslateTransform Slide { get; init; }
        public Point Pos;
        public double Sway;
    }

    /// <summary>
    /// The fields are ints in the order left, top, right, bottom, matching a native rectangle
    /// layout.
    /// </summary>
    private struct WindowRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}

/// <summary>
/// The workshop as its own window. Closing it only hides the workshop, unless it has been
/// released or the layout window is shutting down.
/// </summary>
public sealed class WorkshopFloat : Window
{
    private readonly LayoutWindow _table;
    private bool _released;

    public WorkshopFloat(LayoutWindow table)
    {
        _table = table;
        WindowStyle = WindowStyle.None;
        // WPF requires WindowStyle.None for AllowsTransparency, and the transparent background
        // lets the workshop draw its own frame.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        // It stays out of the taskbar because it belongs to the layout window.
        ShowInTaskbar = false;
        Width = 360;
        MinWidth = 300;
        MinHeight = 320;
        Title = "LocoSim Workshop";
        PreviewKeyDown += (_, e) =>
        {
            // Typing in a text box stays in the box rather than firing layout shortcuts.
            if (Keyboard.FocusedElement is TextBox)
                return;
            // Alt combinations arrive as Key.System with the real key in SystemKey, so the real
            // key is passed on. Keys the layout handles are marked handled and go no further here.
            if (_table.HandleKey(e.Key == Key.System ? e.SystemKey : e.Key))
                e.Handled = true;
        };
        Closing += OnClosing;
    }

    public void Release()
    {
        // This flag must be set before Close, because OnClosing reads it to decide whether to
        // cancel.
        _released = true;
        Close();
    }

    private void OnClosing(object sender, CancelEventArgs e)
    {
        // A released float or a shutting-down layout lets the close go ahead. Otherwise cancelling
        // would keep the window alive and could block the app from exiting.
        if (_released || _table.IsShuttingDown)
            return;
        // The close is cancelled so the same window can be shown again; the layout only hides the
        // workshop.
        e.Cancel = true;
        _table.HideWorkshop();
    }
}
