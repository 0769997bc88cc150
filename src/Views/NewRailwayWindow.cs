/*
 * Runs a question-by-question wizard that gathers answers for a new railway and hands them to the
 * layout view model to build. The answers live in fields: a RailwayPlan record that each click
 * replaces with a `with` copy, plus time, weather, timetable and screen choices that stay in this
 * window. Go shows a page by calling its builder from _pages, which draws the page fresh from
 * those fields and sets the heading. Surprise fills every field at random and jumps to the
 * summary. Build passes the plan to the view model, then sets time and weather on it, and shows
 * counts and anything left out in place of the page.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using BravoTra.Diagnostics;
using LocoSim.Models;
using LocoSim.ViewModels;

namespace LocoSim.Views;

// Six questions, the way you'd run a model for a young visitor: where are we, what runs on it,
// how busy is it, what else would you like, and when is it. Then it builds, and does what it
// was asked (time keeps going if time was asked to pass). It replaces the layout on the table
// (Undo brings the old one back), and it says what it left out, because a child will ask.
public sealed class NewRailwayWindow : Window
{
    /// <summary>
    /// Supplies the monitor list and BuildRailway, and after a successful build receives the time,
    /// weather and timetable settings.
    /// </summary>
    private readonly LayoutViewModel _vm;
    private readonly TextBlock _title = new() { FontSize = 20, FontWeight = FontWeights.Bold };
    private readonly TextBlock _progress = new();
    private readonly ContentControl _page = new() { Margin = new Thickness(18, 8, 18, 8) };
    private readonly Button _back, _next, _build, _surprise;
    /// <summary>
    /// Holds page builders, not pages: each call makes new controls from the current answers, so
    /// going Back shows them as last chosen. The summary is added last; the table page is added
    /// only when there is more than one monitor.
    /// </summary>
    private readonly List<Func<FrameworkElement>> _pages = [];
    private readonly Random _random = new();

    /// <summary>
    /// Holds the starting answers before any question is seen. Each choice replaces this record
    /// with a copy made through `with`, so it carries every answer across pages and is what Build
    /// hands over.
    /// </summary>
    private RailwayPlan _plan = new(
        RailwaySetting.Countryside, true, false, false,
        Busyness.Busy, true, true, true, true, true, true,
        Environment.TickCount, false, false, false, false, false);
    /// <summary>
    /// Kept in the window rather than in the plan; only ApplyTimeAndWeather turns them into view
    /// model settings, after the railway is built.
    /// </summary>
    private enum WeatherChoice { Clear, Rain, Snow, Changes }
    private enum TimeChoice { Morning, Noon, Dusk, Night, Passing }
    private WeatherChoice _weather = WeatherChoice.Clear;
    private TimeChoice _time = TimeChoice.Noon;
    private bool _timetable;
    private bool _allScreens;   // false: stays on the bar's screen; true: spills over all of them
    /// <summary>
    /// Index into _pages of the page on view; Back and Next step it by one.
    /// </summary>
    private int _at;
    /// <summary>
    /// Set by a successful build and cleared by Go and by a failed build; while it is set, the next
    /// Build redraws the seed before building.
    /// </summary>
    private GeneratedRailway? _built;

    public NewRailwayWindow(LayoutViewModel vm)
    {
        AppLog.Info("New railway opened");
        _vm = vm;
        Title = "LocoSim: New railway"; Width = 640; Height = 600; ResizeMode = ResizeMode.CanResize;
        MinWidth = 560; MinHeight = 400; ShowInTaskbar = false;
        FontFamily = new FontFamily("Segoe UI");
        Background = (Brush)FindResource("PanelBrush"); Foreground = (Brush)FindResource("TextBrush");
        _title.Foreground = (Brush)FindResource("BrassBrush");
        _progress.Style = (Style)FindResource("Note");

        // The target index is clamped in Go, so it can never step outside the page list.
        _back = Footer("Back", () => Go(_at - 1), "The question before");
        _next = Footer("Next", () => Go(_at + 1), "On to the next question", primary: true);
        _build = Footer("Build it", Build, "Make the railway and set it running (it replaces the layout on the table; Undo brings that back, and if you've changed it, it's kept in the Load list)", primary: true);
        _surprise = Footer("Surprise me", Surprise, "Answer every question at random, and see what it makes");

        Border header = new() { Background = (Brush)FindResource("PanelDeepBrush"), BorderBrush = (Brush)FindResource("PanelLineBrush"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(18, 12, 18, 10), Child = new StackPanel { Children = { _title, _progress } } };
        DockPanel buttons = new() { LastChildFill = false };
        DockPanel.SetDock(_surprise, Dock.Left);
        buttons.Children.Add(_surprise);
        // Each button docked Right sits to the left of those docked before it, so the footer reads
        // Back, Next, Build it from left to right, with Surprise me alone on the left.
        foreach (Button button in new[] { _build, _next, _back })
        {
            DockPanel.SetDock(button, Dock.Right);
            buttons.Children.Add(button);
        }
        Border footer = new() { Background = (Brush)FindResource("PanelDeepBrush"), BorderBrush = (Brush)FindResource("PanelLineBrush"), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(14, 8, 14, 8), Child = buttons };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        // Header and footer are docked first, so the scroll viewer is the last child and fills the
        // space left between them.
        Content = new DockPanel
        {
            Children =
            {
                header,
                footer,
                new ScrollViewer { Content = _page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            }
        };

        PanelChrome.Apply(this, "New railway");

        _pages.Add(SettingPage);
        _pages.Add(TrainsPage);
        _pages.Add(BusyPage);
        _pages.Add(ExtrasPage);
        _pages.Add(TimePage);
        // The monitor count is read once here, so the page list is fixed for the life of the
        // window.
        if (_vm.Monitors.Count > 1) _pages.Add(TablePage);
        _pages.Add(SummaryPage);

        // PreviewKeyDown tunnels down from the window, so Escape closes it before any focused card
        // or button handles the key.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        // Showing the first page also sets its heading, the progress text and the footer buttons.
        Go(0);
    }

    private void Go(int page)
    {
        // Leaving the result view drops the built railway, so a later Build keeps the plan's
        // current seed instead of redrawing it.
        _built = null;
        _at = Math.Clamp(page, 0, _pages.Count - 1);
        _page.Content = _pages[_at]();
        // Example: with the table page there are seven pages, so index 2 reads "Question 3 of 6";
        // the summary is not counted as a question.
        _progress.Text = _at == _pages.Count - 1 ? "Ready to build" : $"Question {_at + 1} of {_pages.Count - 1}";
        _back.Visibility = _at > 0 ? Visibility.Visible : Visibility.Collapsed;
        _next.Visibility = _at < _pages.Count - 1 ? Visibility.Visible : Visibility.Collapsed;
        _build.Content = "Build it"; // may have been "Another like it"
        _build.Visibility = _at == _pages.Count - 1 ? Visibility.Visible : Visibility.Collapsed;
        _surprise.Visibility = Visibility.Visible;
        CheckNext();
    }

    /// <summary>
    /// Next stays disabled until at least one kind of train is chosen. Multi calls this after every
    /// toggle, and Go calls it on every page change, including the jump made by Surprise.
    /// </summary>
    private void CheckNext() => _next.IsEnabled = _plan.Steam || _plan.Diesel || _plan.HighSpeed || _plan.Monorail;

    private FrameworkElement SettingPage()
    {
        _title.Text = "Where is your railway?";
        // Picking Winter turns the weather to snow only if it is still clear, so rain or changing
        // weather chosen earlier is kept; picking another setting later does not undo the snow.
        return Choices("The backdrop, and what grows and stands round the track.",
            Single("setting", "Countryside", detail: "Green fields, oaks and a farm", chosen: _plan.Setting == RailwaySetting.Countryside,
                () => _plan = _plan with { Setting = RailwaySetting.Countryside }),
            Single("setting", "Winter", detail: "Snow on the ground, pines and rocks", chosen: _plan.Setting == RailwaySetting.Winter,
                () => { _plan = _plan with { Setting = RailwaySetting.Winter }; if (_weather == WeatherChoice.Clear) _weather = WeatherChoice.Snow; }),
            Single("setting", "Desert", detail: "Sand, rocks and scrub under a hot sun", chosen: _plan.Setting == RailwaySetting.Desert,
                () => _plan = _plan with { Setting = RailwaySetting.Desert }));
    }

    private FrameworkElement TrainsPage()
    {
        _title.Text = "What runs on it?";
        return Choices("Choose one or more. Steam and diesel take the main line (both: they take turns); high-speed trains get a line of their own, and the monorail a ring high over everything.",
            Multi("Steam trains", "Passenger trains calling at the station, and a goods train working the yard", _plan.Steam, on => _plan = _plan with { Steam = on }),
            Multi("Diesel trains", "Red and silver diesels hauling coaches, and the goods train if there are diesels", _plan.Diesel, on => _plan = _plan with { Diesel = on }),
            Multi("High-speed trains", "Sleek and fast, under the wires", _plan.HighSpeed, on => _plan = _plan with { HighSpeed = on }),
            Multi("Monorail", "Gliding round on the beam, high up", _plan.Monorail, on => _plan = _plan with { Monorail = on }));
    }

    private FrameworkElement BusyPage()
    {
        _title.Text = "How busy is it?";
        return Choices("How many trains run. Signals keep them apart, and they all drive themselves - take any of them over in the cab.",
            Single("busy", "Quiet", detail: "One train on each line", chosen: _plan.Busy == Busyness.Quiet, () => _plan = _plan with { Busy = Busyness.Quiet }),
            Single("busy", "Busy", detail: "Two passenger trains taking turns on the main line", chosen: _plan.Busy == Busyness.Busy, () => _plan = _plan with { Busy = Busyness.Busy }),
            Single("busy", "Rush hour", detail: "Three on the main line, and two on each of the others", chosen: _plan.Busy == Busyness.RushHour, () => _plan = _plan with { Busy = Busyness.RushHour }));
    }

    private FrameworkElement ExtrasPage()
    {
        _title.Text = "What else would you like?";
        return Choices("Choose as many as you like. Anything that won't fit the table is left out, and you'll be told.",
            Multi("A station", "A platform loop, so trains can pass, with people waiting", _plan.Station, on => _plan = _plan with { Station = on }),
            Multi("A goods yard", "A loop where the goods train leaves wagons and collects them (steam)", _plan.GoodsYard, on => _plan = _plan with { GoodsYard = on }),
            Multi("An engine yard", "A turntable and an engine shed, with an engine in it (steam)", _plan.EngineYard, on => _plan = _plan with { EngineYard = on }),
            Multi("A town", "Streets of houses and shops in the middle, a church, people about", _plan.Town, on => _plan = _plan with { Town = on }),
            Multi("Trams in the streets", "Tram lines down streets of their own, a tram on one and a trolley car on the other", _plan.Trams, on => _plan = _plan with { Trams = on }),
            Multi("An airport", "A runway, a terminal and a control tower, planes flying in and out with people for the trains", _plan.Airport, on => _plan = _plan with { Airport = on }),
            Multi("A subway", "A line under the ground, its stations' entrances on the table, a subway train running end to end", _plan.Subway, on => _plan = _plan with { Subway = on }),
            Multi("A hospital", "With a mediport on its roof: air ambulances fly in, and helicopters to and from the airport's heliport", _plan.Hospital, on => _plan = _plan with { Hospital = on }),
            Multi("A mountain and a tunnel", "The line runs through a mountain at one end", _plan.Hills, on => _plan = _plan with { Hills = on }),
            Multi("A lake and bridges", "The line crosses a lake on bridges at the other end", _plan.Lake, on => _plan = _plan with { Lake = on }));
    }

    private FrameworkElement TimePage()
    {
        _title.Text = "When, and what's the weather?";
        StackPanel panel = new();
        panel.Children.Add(Heading("TIME OF DAY"));
        // The two rows need different group names: both sit in one panel, and one shared name
        // would make time and weather a single exclusive set.
        panel.Children.Add(Row(
            Single("time", "Morning", detail: null, chosen: _time == TimeChoice.Morning, () => _time = TimeChoice.Morning),
            Single("time", "Noon", detail: null, chosen: _time == TimeChoice.Noon, () => _time = TimeChoice.Noon),
            Single("time", "Dusk", detail: null, chosen: _time == TimeChoice.Dusk, () => _time = TimeChoice.Dusk),
            Single("time", "Night", detail: null, chosen: _time == TimeChoice.Night, () => _time = TimeChoice.Night),
            Single("time", "Let time pass", detail: null, chosen: _time == TimeChoice.Passing, () => _time = TimeChoice.Passing)));
        panel.Children.Add(Heading("WEATHER"));
        panel.Children.Add(Row(
            Single("weather", "Clear", detail: null, chosen: _weather == WeatherChoice.Clear, () => _weather = WeatherChoice.Clear),
            Single("weather", "Rain", detail: null, chosen: _weather == WeatherChoice.Rain, () => _weather = WeatherChoice.Rain),
            Single("weather", "Snow", detail: null, chosen: _weather == WeatherChoice.Snow, () => _weather = WeatherChoice.Snow),
            Single("weather", "Changes by itself", detail: null, chosen: _weather == WeatherChoice.Changes, () => _weather = WeatherChoice.Changes)));
        panel.Children.Add(Heading("TIMETABLE"));
        panel.Children.Add(Multi("Run to timetable", "Times drawn up from each train's first trip round, boards at the station (time passes)",
            _timetable, on => _timetable = on));
        return panel;
    }

    private FrameworkElement TablePage()
    {
        _title.Text = "How much of the table?";
        int count = _vm.Monitors.Count;
        // The count is read again here, and it is the same number that decided whether this page
        // exists.
        return Choices($"A bigger table has room for more: on a wide one the high-speed line runs beside the main line, not over it.",
            Single("table", "This screen", detail: "Only the screen the bar is on", chosen: !_allScreens, () => _allScreens = false),
            Single("table", $"All {count} screens", detail: "Across the whole table", chosen: _allScreens, () => _allScreens = true));
    }

    private FrameworkElement SummaryPage()
    {
        _title.Text = "Your railway";
        StackPanel panel = new();
        panel.Children.Add(Note("It replaces the layout on the table (Undo brings that back). Build it, and if you don't like it, build another like it."));
        // Describe runs now, so the summary reflects the answers as they stand when the page is
        // drawn.
        foreach (string line in Describe()) panel.Children.Add(Line(line));
        return panel;
    }

    private IEnumerable<string> Describe()
    {
        List<string> trains = [];
        if (_plan.Steam) trains.Add("steam");
        if (_plan.Diesel) trains.Add("diesel");
        if (_plan.HighSpeed) trains.Add("high-speed");
        if (_plan.Monorail) trains.Add("monorail");
        // Example: steam and diesel at Busy gives "Set in the countryside, with steam and diesel
        // trains, busy." Rush hour has its own wording, because the lowercased enum name would
        // read "rushhour".
        yield return $"Set in the {_plan.Setting.ToString().ToLowerInvariant()}, with {Join(trains)} trains, {(_plan.Busy == Busyness.RushHour ? "at rush hour" : _plan.Busy.ToString().ToLowerInvariant())}.";

        List<string> extras = [];
        if (_plan.Station) extras.Add("a station");
        if (_plan.GoodsYard) extras.Add("a goods yard");
        if (_plan.EngineYard) extras.Add("an engine yard");
        if (_plan.Town) extras.Add("a town");
        if (_plan.Trams) extras.Add("trams");
        if (_plan.Airport) extras.Add("an airport");
        if (_plan.Subway) extras.Add("a subway");
        if (_plan.Hospital) extras.Add("a hospital");
        if (_plan.Hills) extras.Add("a mountain and tunnel");
        if (_plan.Lake) extras.Add("a lake and bridges");
        // No extras at all is described as the bare line, not as "with no".
        yield return extras.Count == 0 ? "Just the line itself." : "With " + Join(extras) + ".";

        string when = _time == TimeChoice.Passing ? "time passing" : _time.ToString().ToLowerInvariant();
        // Rain and snow use their lowercased names; clear and changing weather get their own
        // phrasing.
        string weather = _weather == WeatherChoice.Clear ? "clear skies" : _weather == WeatherChoice.Changes ? "weather that changes" : _weather.ToString().ToLowerInvariant();
        yield return $"At {when}, in {weather}{(_timetable ? ", running to timetable" : "")}.";
        // Matches the table page, which is shown only when there is more than one screen.
        if (_vm.Monitors.Count > 1)
            yield return _allScreens ? $"Across all {_vm.Monitors.Count} screens." : "On the bar's screen.";
    }

    /// <summary>
    /// Empty gives "no", so a plan without trains reads "with no trains". Example: steam, diesel
    /// and monorail gives "steam, diesel and monorail", with the last item joined by "and" and no
    /// comma before it.
    /// </summary>
    private static string Join(List<string> items) => items.Count switch
    {
        0 => "no",
        1 => items[0],
        _ => string.Join(", ", items.Take(items.Count - 1)) + " and " + items[^1]
    };

    private void Build()
    {
        // "Another like it" is the same plan with a different shuffle.
        if (_built is not null) _plan = _plan with { Seed = _random.Next() };
        // Only InvalidOperationException is shown as a message in the page; any other exception is
        // not caught here and leaves the click handler.
        try { _built = _vm.BuildRailway(_plan, _allScreens); }
        catch (InvalidOperationException e)
        {
            _page.Content = new StackPanel { Children = { Note("That one didn't come out: " + e.Message), Note("Try another like it, or change an answer.") } };
            // Cleared, since no railway exists now; the seed is redrawn so the next try shuffles
            // the same answers differently.
            _built = null;
            _plan = _plan with { Seed = _random.Next() };
            return;
        }
        // Reached only after a successful build, so a failure leaves the view model's earlier time
        // and weather as they were.
        ApplyTimeAndWeather();
        ShowBuilt(_built);
    }

    // Time and weather afterwards, because they're not part of the railway and the generator
    // knows nothing of them: they're how the whole table is lit and what's falling.
    private void ApplyTimeAndWeather()
    {
        // The timetable is switched off first, and on again only if it was asked for
        _vm.TimetableOn = false;
        _vm.TimePasses = _time == TimeChoice.Passing;
        // Noon and "Let time pass" both give 12, so passing time starts from the same value as
        // noon; dusk is 18.5, between the whole numbers used for the other choices.
        _vm.TimeOfDay = _time switch { TimeChoice.Morning => 8, TimeChoice.Dusk => 18.5, TimeChoice.Night => 22, _ => 12 };
        _vm.WeatherChanges = _weather == WeatherChoice.Changes;
        // "Changes by itself" starts from Clear, with WeatherChanges set just above.
        _vm.WeatherKind = _weather switch { WeatherChoice.Rain => WeatherKind.Rain, WeatherChoice.Snow => WeatherKind.Snow, _ => WeatherKind.Clear };
        if (_timetable) _vm.TimetableOn = true;
    }

    private void ShowBuilt(GeneratedRailway built)
    {
        _title.Text = "Built - and running";
        // Replaces the "Question n of m" text, since the page now shows a result rather than a
        // question.
        _progress.Text = "Have a look at the table";
        Layout layout = built.Layout;
        StackPanel panel = new();
        int pieces = layout.Pieces.Count;
        // Names are copied into a list so Join can place "and" before the last one.
        List<string> trains = [.. layout.Trains.Select(t => t.Name)];
        panel.Children.Add(Line($"{pieces} pieces of track, {layout.Signals.Count} signals, {layout.Scenery.Count} things standing round it."));
        panel.Children.Add(Line(trains.Count == 0 ? "No trains." : "Trains: " + Join(trains) + "."));
        if (built.LeftOut.Count > 0)
        {
            panel.Children.Add(Heading("LEFT OUT"));
            // Each left-out entry is capitalised and given a full stop, so "the airport" is shown
            // as "The airport."
            foreach (string line in built.LeftOut) panel.Children.Add(Note("• " + char.ToUpperInvariant(line[0]) + line[1..] + "."));
            // The hint appears only when things were left out, more than one screen exists, and
            // only one was used.
            if (_vm.Monitors.Count > 1 && !_allScreens) panel.Children.Add(Note("Building across all the screens gives it more room."));
        }
        panel.Children.Add(Note("Every train is driving itself. Click one and open the cab (H) to take it over, or send an engine to the shed."));
        _page.Content = panel;
        // The footer is set here directly rather than through Go, which would replace this view
        // and clear _built. Back returns to the last question before the summary.
        _back.Visibility = Visibility.Visible; _next.Visibility = Visibility.Collapsed;
        // Renaming the button tells the user the next press reshuffles; Go renames it back on any
        // page change.
        _build.Content = "Another like it"; _build.Visibility = Visibility.Visible;
        _surprise.Visibility = Visibility.Visible;
    }

    private void Surprise()
    {
        // Replaces the whole plan, trains and extras included, so answers given so far are
        // discarded.
        _plan = RailwayPlan.Surprise(_random);
        _time = Pick(Enum.GetValues<TimeChoice>());
        // Winter always gets snow and the desert always gets clear skies; any other setting picks
        // one of the four weathers with equal odds, Changes included.
        _weather = _plan.Setting == RailwaySetting.Winter ? WeatherChoice.Snow : _plan.Setting == RailwaySetting.Desert ? WeatherChoice.Clear : Pick(Enum.GetValues<WeatherChoice>());
        // True about one time in four.
        _timetable = Chance(0.25);
        // With a single screen this stays false, matching the missing table page.
        _allScreens = _vm.Monitors.Count > 1 && Chance(0.5);
        // Jumping to the summary through Go also clears _built, so the first build of a surprise
        // keeps the seed it was drawn with.
        Go(_pages.Count - 1);
    }

    // Builders

    private Button Footer(string text, Action act, string tip, bool primary = false)
    {
        Button button = new() { Style = (Style)FindResource(primary ? "Primary" : "Panel"), Content = text, ToolTip = tip, MinWidth = 90, Margin = new Thickness(4, 2, 4, 2) };
        // The handler ignores its sender and arguments and just runs the action, so one builder
        // serves every footer button.
        button.Click += (_, _) => act();
        return button;
    }

    private FrameworkElement Choices(string note, params FrameworkElement[] choices)
    {
        StackPanel panel = new() { Children = { Note(note) } };
        // Two columns: cards fill row by row, so the ten extras make five rows, and an odd number
        // of cards leaves the last row half filled.
        UniformGrid grid = new() { Columns = 2, Margin = new Thickness(0, 6, 0, 0), Children = { } };
        foreach (var c in choices) grid.Children.Add(c);
        panel.Children.Add(grid);
        return panel;
    }

    private static FrameworkElement Row(params FrameworkElement[] choices)
    {
        // A WrapPanel lets the five time cards move onto a second line when the window is
        // narrowed.
        WrapPanel panel = new();
        foreach (var c in choices) panel.Children.Add(c);
        return panel;
    }

    // One of several, in a group of their own.
    private RadioButton Single(string group, string title, string? detail, bool chosen, Action pick)
    {
        RadioButton button = new()
        {
            Style = (Style)FindResource("Choice"), GroupName = group, IsChecked = chosen,
            Content = Card(title, detail),
        };
        if (detail is not null) button.MinHeight = 64; // cards with a note all keep the same height
        // Click is raised only by the user, not when IsChecked is set above, so redrawing a page
        // never rewrites the answers. Clicking a card that is already chosen runs pick again and
        // stores the same value.
        button.Click += (_, _) => pick();
        return button;
    }

    // One or more
    private ToggleButton Multi(string title, string note, bool on, Action<bool> set)
    {
        ToggleButton button = new()
        {
            Style = (Style)FindResource("Toggle"), IsChecked = on,
            Content = Card(title, note),
            MinHeight = 64,
        };
        // A ToggleButton flips IsChecked before it raises Click, so the handler reads the new
        // state; `== true` treats a null state as off.
        button.Click += (_, _) => { set(button.IsChecked == true); CheckNext(); };
        return button;
    }

    private FrameworkElement Card(string title, string? detail)
    {
        StackPanel panel = new() { Margin = new Thickness(4, 2, 4, 2) };
        panel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, FontSize = 14, TextAlignment = TextAlignment.Center });
        // MaxWidth makes long notes wrap inside the card instead of widening the grid column.
        if (detail is not null) panel.Children.Add(new TextBlock { Text = detail, Foreground = (Brush)FindResource("DimTextBrush"), FontSize = 12, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, MaxWidth = 250 });
        return panel;
    }

    private TextBlock Heading(string text) => new() { Text = text, Style = (Style)FindResource("Heading") };
    private TextBlock Note(string text) => new() { Text = text, Style = (Style)FindResource("Note") };

    private static TextBlock Line(string text) =>
        new() { Text = text, FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 6, 2, 2) };

    /// <summary>
    /// Random.Next(n) returns a number from 0 to n - 1, so every option is equally likely.
    /// </summary>
    private T Pick<T>(params T[] options) => options[_random.Next(options.Length)];

    /// <summary>
    /// NextDouble is uniform on [0, 1), so an odds value of 0.25 comes true about a quarter of the
    /// time.
    /// </summary>
    private bool Chance(double odds = 0.5) => _random.NextDouble() < odds;
}
