/*
 * Shows a live summary of the layout's current day in a WPF window, reading everything from the
 * view model's layout and its ledger. The constructor builds a fixed frame: a header with the
 * title and a time note, a scrolling page, and a button bar. Refresh then builds a fresh stack of
 * sections and puts it into the page. A DispatcherTimer calls Refresh once a second from Loaded
 * until Closed, and the Start over button resets the ledger and refreshes at once. GoalRow, Tile,
 * Table, Heading and Note are small builders used by Refresh, and all of them take their brushes
 * and styles from FindResource.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BravoTra.Diagnostics;
using LocoSim.Models;
using LocoSim.Rendering;
using LocoSim.ViewModels;

namespace LocoSim.Views;

/// <summary>
/// The day's report: how today has gone with the railway.
///
/// A live score - today's goals with a bar each, the day so far in numbers,
/// every train and station, and the days before. It refreshes every second
/// while it is open.
/// </summary>
public sealed class ReportWindow : Window
{
    /// <summary>
    /// Multiplying a distance in track units by this gives miles: 14400 units times 1/7200 is 2.0,
    /// shown as "2.0" in the trains table.
    /// </summary>
    private const double MilesPerUnit = 1d / 7200d;   // one mile is 7200 units of track

    /// <summary>
    /// Kept rather than copied out, so each refresh reads the layout and clock as they are at that
    /// tick.
    /// </summary>
    private readonly LayoutViewModel _vm;
    /// <summary>
    /// A DispatcherTimer raises Tick on the window's UI thread, so Refresh can build and swap
    /// controls directly.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly TextBlock _title = new()
    {
        FontSize = 20,
        FontWeight = FontWeights.Bold,
        Text = "The railway's day",
    };

    /// <summary>
    /// Rewritten on every refresh, either with the day number and clock or, on day 0, with a note
    /// that time is standing still.
    /// </summary>
    private readonly TextBlock _when = new();
    /// <summary>
    /// The only part of the window whose content changes; the header and button bar around it are
    /// built once.
    /// </summary>
    private readonly ContentControl _page = new() { Margin = new Thickness(18, 4, 18, 12) };

    /// <summary>Start today again from nothing - the days before are kept.</summary>
    private readonly Button _startOver;

    public ReportWindow(LayoutViewModel vm)
    {
        AppLog.Info("Day's report opened");
        _vm = vm;

        Title = "LocoSim: The day's report";
        Width = 660;
        Height = 680;
        ShowInTaskbar = false;
        FontFamily = new FontFamily("Segoe UI");
        // FindResource throws when a key is found in neither the window's nor the application's
        // resources, so every brush and style key used here must exist before the window is built.
        Background = (Brush)FindResource("PanelBrush");
        Foreground = (Brush)FindResource("TextBrush");
        _title.Foreground = (Brush)FindResource("BrassBrush");
        _when.Style = (Style)FindResource("Note");

        _startOver = new Button
        {
            Style = (Style)FindResource("Panel"),
            Content = "Start over",
            MinWidth = 90,
            Margin = new Thickness(4, 2, 4, 2),
            ToolTip = "Count today again from nothing (the days before are kept)",
        };
        // Refreshing straight after the reset shows zeroed figures at once instead of up to a
        // second later, when the timer next ticks.
        _startOver.Click += (_, _) =>
        {
            vm.Layout.Ledger.StartOver();
            Refresh();
        };

        var close = new Button
        {
            Style = (Style)FindResource("Panel"),
            Content = "Close",
            MinWidth = 90,
            Margin = new Thickness(4, 2, 4, 2),
        };
        close.Click += (_, _) => Close();

        var head = new Border
        {
            Background = (Brush)FindResource("PanelDeepBrush"),
            BorderBrush = (Brush)FindResource("PanelLineBrush"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(18, 12, 18, 10),
            Child = new StackPanel { Children = { _title, _when } },
        };

        // LastChildFill is off so Close stays docked at the right instead of stretching across the
        // space left by Start over.
        var buttons = new Border
        {
            Background = (Brush)FindResource("PanelDeepBrush"),
            BorderBrush = (Brush)FindResource("PanelLineBrush"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(14, 8, 14, 8),
            Child = new DockPanel
            {
                LastChildFill = false,
                Children = { _startOver, close },
            },
        };
        DockPanel.SetDock(_startOver, Dock.Left);
        DockPanel.SetDock(close, Dock.Right);

        // DockPanel docks children in order, so head and buttons take the top and bottom first,
        // and the ScrollViewer, added last, fills the middle by the default LastChildFill.
        Content = new DockPanel
        {
            Children =
            {
                head,
                buttons,
                new ScrollViewer { Content = _page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            },
        };
        DockPanel.SetDock(head, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);

        PanelChrome.Apply(this, "The day's report");

        // PreviewKeyDown tunnels from the window down, so Escape closes it even while a button or
        // the scroll area has focus.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };

        _timer.Tick += (_, _) => Refresh();
        // Ticks run only while the window is shown; stopping on Closed keeps a closed window from
        // being rebuilt every second.
        Loaded += (_, _) => _timer.Start();
        Closed += (_, _) => _timer.Stop();

        // Filling the page here means the window is not blank during the first second before the
        // timer ticks.
        Refresh();
    }

    // ------------------------------------------------------------------
    // The report
    // ------------------------------------------------------------------

    private void Refresh()
    {
        // Each section is added to a new StackPanel, and the page content is swapped only once
        // every section has been built.
        var layout = _vm.Layout;
        var ledger = layout.Ledger;
        var today = ledger.Today;

        // A day number of 0 is treated as time standing still, so everything so far counts as one
        // day.
        _when.Text = today.Day > 0
            ? $"Day {today.Day}, {_vm.Clock} on the table's clock. A new day begins at midnight; the last 7 " +
              "are kept."
            : "Since you started: time is standing still, so it's all one day. Let time pass (the play button in the bar) " +
              "to count day by day.";

        var stack = new StackPanel();

        // ---------------- The goals ----------------
        var goals = ledger.Goals(layout, _vm.TimetableOn);
        stack.Children.Add(Heading("TODAY'S GOALS"));
        // With no goals the note is shown and the loop below adds no rows.
        if (goals.Count == 0)
        {
            stack.Children.Add(Note("No goals for this railway yet: they need two stations and a passenger train, a " +
                                    "farm and a factory with a goods train, or running to timetable."));
        }

        foreach (var goal in goals)
        {
            stack.Children.Add(GoalRow(goal));
        }

        // ---------------- Today's events ----------------
        stack.Children.Add(Heading("TODAY'S EVENTS"));
        // This note only explains; any events the diary already holds are still listed by the loop
        // below.
        if (!_vm.TimePasses)
        {
            stack.Children.Add(Note("Events - football crowds, the harvest, engineering works - happen while time " +
                                    "passes. Let time pass with the play button in the bar."));
        }
        else if (layout.Diary.Events.Count == 0)
        {
            stack.Children.Add(Note("Nothing special today."));
        }

        foreach (var ev in layout.Diary.Events)
        {
            // Each known state has its own wording, and any other state value reads "over".
            var text = ev.State switch
            {
                EventState.Coming => $"from {DayEvent.Clock(ev.Start)}",
                EventState.On => "under way",
                EventState.Met => "done in time",
                EventState.Missed => "not done in time",
                _ => "over",
            };
            stack.Children.Add(new TextBlock
            {
                Text = ev.Name(layout) + " - " + text,
                FontSize = 13,
                Margin = new Thickness(2, 2, 2, 2),
                TextWrapping = TextWrapping.Wrap,
            });
        }

        // ---------------- The day so far ----------------
        stack.Children.Add(Heading("TODAY"));
        var tiles = new WrapPanel();
        tiles.Children.Add(Tile(today.Journeys.ToString(), "journeys"));
        tiles.Children.Add(Tile(today.GaveUp.ToString(), "gave up waiting"));
        // A cargo with no entry today shows 0 rather than failing the lookup.
        tiles.Children.Add(Tile(today.Delivered.GetValueOrDefault(Cargo.Grain).ToString(), "wagons of grain"));
        tiles.Children.Add(Tile(today.Delivered.GetValueOrDefault(Cargo.Supplies).ToString(), "wagons of supplies"));
        // The on-time tile appears only after a departure is counted, so "0/0" is never shown; 12
        // departures with 3 late shows "9/12".
        if (today.Departures > 0)
        {
            tiles.Children.Add(Tile($"{today.Departures - today.Late}/{today.Departures}", "departures on time"));
        }

        stack.Children.Add(tiles);

        // ---------------- Each train ----------------
        stack.Children.Add(Heading("TRAINS"));
        // Powered trains and trains with a record today are merged by name, so a train with
        // figures today is listed even if it is no longer powered, and a train without a record
        // gets an empty TrainDay. Sorting weighs a wagonload as ten journeys: 4 journeys and 2
        // wagonloads scores 24 and comes above 20 journeys; ties go by name.
        var names = layout.Trains.Where(t => t.Powered).Select(t => t.Name)
                          .Union(today.Trains.Keys)
                          .Distinct()
                          .Select(name => (name, day: today.Trains.GetValueOrDefault(name) ?? new TrainDay()))
                          .OrderByDescending(t => t.day.Journeys + t.day.Wagonloads * 10)
                          .ThenBy(t => t.name)
                          .ToList();

        // The On time header is left blank unless some train has departures, matching the blank
        // last cell of trains without any.
        var anyOnTime = names.Any(t => t.day.Departures > 0);
        var rows = names.Select(t => new[]
        {
            t.name,
            t.day.Journeys.ToString(),
            t.day.Wagonloads.ToString(),
            (t.day.Distance * MilesPerUnit).ToString("0.0"),
            t.day.Departures > 0 ? $"{t.day.OnTime}/{t.day.Departures}" : "",
        }).ToList();

        stack.Children.Add(names.Count == 0
            ? Note("No trains on the table.")
            : Table(new[] { "Train", "Journeys", "Wagonloads", "Miles", anyOnTime ? "On time" : "" }, rows));

        // ---------------- The stations ----------------
        var stops = layout.Scenery.Where(s => SceneryItem.IsStop(s.Kind)).Select(_vm.Signalling.StationOf).Distinct().ToList();
        // The stop items are mapped to stations and duplicates removed, so a station with several
        // stop items gets one row; with no stops the whole section is left out.
        if (stops.Count > 0)
        {
            stack.Children.Add(Heading("STATIONS"));
            var stationRows = stops.Select(s =>
            {
                // The ledger keys station figures by name, so a station without an entry today
                // shows zeros, while Waiting now is read live from the passengers.
                var name = Ledger.NameOf(layout, s);
                var day = today.Stations.GetValueOrDefault(name) ?? new StationDay();
                return new[] { name, day.SetOff.ToString(), day.Arrived.ToString(), day.GaveUp.ToString(),
                               layout.Passengers.WaitingAt(s).ToString() };
            }).ToList();
            stack.Children.Add(Table(new[] { "Station", "Set off", "Arrived", "Gave up", "Waiting now" }, stationRows));
        }

        // ---------------- The airport ----------------
        if (layout.Scenery.Any(s => s.Kind == SceneryKind.Runway) || today.Flights > 0)
        {
            // The section shows if there is a runway or any flight was counted today, so today's
            // figures stay visible after the runway is removed.
            stack.Children.Add(Heading("AIRPORT"));
            var airport = new WrapPanel();
            airport.Children.Add(Tile(today.Flights.ToString(), "flights"));
            airport.Children.Add(Tile(today.FlewIn.ToString(), "flew in"));
            airport.Children.Add(Tile(today.FlewOut.ToString(), "flew out"));
            // Sums the waiting counts across every entry in ToFly.
            airport.Children.Add(Tile(layout.Airports.ToFly.Values.Sum().ToString(), "waiting to fly"));
            stack.Children.Add(airport);
        }

        // ---------------- The helicopters ----------------
        if (layout.Scenery.Any(s => s.Kind is SceneryKind.Terminal or SceneryKind.Hospital) ||
            today.HeliLandings > 0)
        {
            // As with the airport, either a terminal or hospital, or a landing counted today, is
            // enough to show this section.
            stack.Children.Add(Heading("HELICOPTERS"));
            var helicopters = new WrapPanel();
            helicopters.Children.Add(Tile(today.HeliLandings.ToString(), "landings"));
            helicopters.Children.Add(Tile(today.Patients.ToString(), "patients flown in"));
            helicopters.Children.Add(Tile(layout.Heliports.Helicopters.Count.ToString(), "flying now"));
            stack.Children.Add(helicopters);
        }

        // ---------------- The days before ----------------
        if (ledger.Past.Count > 0)
        {
            stack.Children.Add(Heading("THE DAYS BEFORE"));
            // A record with day 0 is labelled "Before"; the goals met are joined with commas, or
            // shown as "-" when there are none.
            var before = ledger.Past.Select(d => new[]
            {
                d.Day > 0 ? $"Day {d.Day}" : "Before",
                d.Journeys.ToString(),
                d.GaveUp.ToString(),
                d.Wagonloads.ToString(),
                d.Met.Count == 0 ? "-" : string.Join(", ", d.Met),
            }).ToList();
            stack.Children.Add(Table(new[] { "Day", "Journeys", "Gave up", "Wagonloads", "Goals met" }, before));
        }

        // Replacing the content drops the previous refresh's whole tree in one step.
        _page.Content = stack;
    }

    private FrameworkElement GoalRow(Goal goal)
    {
        var gold = (Brush)FindResource("BrassBrush");
        // Missed is checked before Met, so a goal flagged both is painted as missed; otherwise met
        // goals are brass and open goals use the chosen brush.
        var fill = goal.Missed ? Paint.Brush(0xb0503a, 255) : goal.Met ? gold : (Brush)FindResource("ChosenBrush");

        // The outer bar is 200 wide with a 1-pixel border on each side, leaving 198 inside;
        // progress is clamped, so 0.5 fills 99, anything over 1 fills it all and a negative value
        // leaves it empty.
        var bar = new Border
        {
            Width = 200,
            Height = 12,
            CornerRadius = new CornerRadius(6),
            Background = (Brush)FindResource("ChoiceBrush"),
            BorderBrush = (Brush)FindResource("PanelLineBrush"),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new Border
            {
                Width = Math.Clamp(goal.Progress, 0, 1) * 198,
                HorizontalAlignment = HorizontalAlignment.Left,
                CornerRadius = new CornerRadius(5),
                Background = fill,
            },
        };

        // The note under the name uses the same order as the colour: missed first, then met, else
        // the plain detail.
        var text = new StackPanel
        {
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock
                {
                    Text = (goal.Met ? "★ " : "") + goal.Name,
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = goal.Met ? gold : (Brush)FindResource("TextBrush"),
                },
                Note(goal.Missed ? "Missed today: " + goal.Detail
                                 : goal.Met ? "Met! " + goal.Detail : goal.Detail),
            },
        };

        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(2, 4, 2, 4),
            Children = { bar, text },
        };
    }

    /// <summary>
    /// Shows a large brass figure over a small label; MinWidth keeps tiles in a WrapPanel close to
    /// one size when figures are short.
    /// </summary>
    private Border Tile(string figure, string what)
    {
        return new Border
        {
            Background = (Brush)FindResource("ChoiceBrush"),
            BorderBrush = (Brush)FindResource("PanelLineBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(2, 2, 6, 6),
            MinWidth = 104,
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = figure,
                        FontSize = 20,
                        FontWeight = FontWeights.Bold,
                        Foreground = (Brush)FindResource("BrassBrush"),
                    },
                    new TextBlock
                    {
                        Text = what,
                        Style = (Style)FindResource("Note"),
                        Margin = new Thickness(0),
                    },
                },
            },
        };
    }

    /// <summary>
    /// Builds a star-sized grid where the first column is 1.6 times as wide as each other one: with
    /// five columns the first gets 1.6 of 5.6 parts, about 29 percent.
    /// </summary>
    private Grid Table(string[] headers, List<string[]> rows)
    {
        var grid = new Grid { Margin = new Thickness(2, 2, 2, 6) };
        for (var c = 0; c < headers.Length; c++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = c == 0 ? new GridLength(1.6, GridUnitType.Star) : new GridLength(1, GridUnitType.Star),
            });
        }

        // Row 0 holds the headers, so data row r is placed in grid row r + 1.
        grid.RowDefinitions.Add(new RowDefinition());
        for (var c = 0; c < headers.Length; c++)
        {
            Cell(headers[c], 0, c, head: true);
        }

        for (var r = 0; r < rows.Count; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition());
            // The header count sets the columns: extra cells in a row are dropped and a short row
            // leaves its last cells empty.
            for (var c = 0; c < headers.Length && c < rows[r].Length; c++)
            {
                Cell(rows[r][c], r + 1, c, head: false);
            }
        }

        return grid;

        // Captures grid from the enclosing method, so each cell is added straight to the table
        // being built.
        void Cell(string text, int row, int col, bool head)
        {
            // Long text is cut with an ellipsis instead of wrapping, keeping rows one line high;
            // the first column is left-aligned and the figures right-aligned.
            var cell = new TextBlock
            {
                Text = text,
                FontSize = head ? 11 : 13,
                Margin = new Thickness(4, 2, 4, 2),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = (Brush)FindResource(head ? "DimTextBrush" : "TextBrush"),
                FontWeight = head ? FontWeights.SemiBold : FontWeights.Normal,
                TextAlignment = col == 0 ? TextAlignment.Left : TextAlignment.Right,
            };
            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, col);
            grid.Children.Add(cell);
        }
    }

    /// <summary>
    /// Shared by every section title so they all use the Heading style.
    /// </summary>
    private TextBlock Heading(string text) => new()
    {
        Text = text,
        Style = (Style)FindResource("Heading"),
    };

    /// <summary>
    /// Used for explanations, empty-state messages and goal details, all in the Note style.
    /// </summary>
    private TextBlock Note(string text) => new()
    {
        Text = text,
        Style = (Style)FindResource("Note"),
    };
}
