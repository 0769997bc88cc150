using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using LocoSim.Models;
using LocoSim.ViewModels;
using LocoSim.Services;
using LocoSim.Rendering;
using LocoSim.Licensing;

namespace LocoSim.Views;

public partial class LayoutWindow : Window
{
    /// <summary>
    /// The workshop takes 384 units scaled by the bar when docked, and no room otherwise.
    /// </summary>
    double WorkshopRoom => WorkshopDocked ? 384 * _barScale : 0;

    public void SetCheckForUpdates(bool on)
    {
        // No change, so nothing is saved and the update service is not told.
        if (on == _prefs.CheckForUpdates) return;
        _prefs = _prefs with { CheckForUpdates = on };
        _prefs.Save();
        App.Current.Updates?.SetEnabledAsync(on);
    }

    void Welcome(bool hadRailway)
    {
        // Only asked once; the flag is saved as soon as a choice is made or it is skipped.
        if (_prefs.Welcomed) return;
        // Someone who has already used it, or whose copy came with a railway of its own,
        // is not asked.
        if (hadRailway || (App.Current.Trial is { Spent: true } && !App.Current.FullVersion))
        {
            // Marked at once, so later starts do not come back here.
            MarkWelcomed();
            return;
        }
        _welcoming = true;

        StackPanel ways = new();
        ways.Children.Add(CardButton("Show me how to build", "Your own railway from nothing, a step at a time", primary: true,
            () => { EndWelcome(); StartWalkthrough(firstStart: true); }));
        ways.Children.Add(CardButton("Build me a railway", "A new one, made to fit your screens, already running", primary: false, BuildGift));
        ways.Children.Add(CardButton("Let me explore", "Press F1 whenever you want the guide", primary: false,
            () => { EndWelcome(); TellTrialTime(); }));

        StackPanel card = new();
        card.Children.Add(new TextBlock { Text = "Welcome to LocoSim", FontSize = 20, FontWeight = FontWeights.Bold,
            Foreground = (Brush)FindResource("BrassBrush"), Margin = new Thickness(0, 0, 0, 12) });
        card.Children.Add(ways);
        ShowCard(card, WelcomeWidth);
    }

    void EndWelcome()
    {
        _welcoming = false;
        MarkWelcomed();
        HideCard();
    }

    void MarkWelcomed()
    {
        // Saving is skipped when the flag is already set.
        if (_prefs.Welcomed) return;
        _prefs = _prefs with { Welcomed = true };
        _prefs.Save();
    }

    void BuildGift()
    {
        EndWelcome();
        Focus();
        // A null result means the railway could not be built; the reader is told how to try again.
        if (_vm.BuildSurprise(new Random()) is null)
        {
            _vm.Status = "That one didn't come out. File tab › New railway makes another.";
            return;
        }
        ShowNotice("Press C to follow a train, H to ride in its cab, or W to build. F1 has everything else.");
        TellTrialTime();
    }

    // ---------------- take a tour ----------------

    void ShowMeAround_Click(object sender, RoutedEventArgs e) => StartWalkthrough(false);

    /// <summary>
    /// The walk-through: a few placements, a turnout thrown, a train put on the track and
    /// driven, with a card saying what to do next.
    ///
    /// <paramref name="firstStart"/> is the person's first ever railway: the trains on the
    /// board are not kept then.
    /// </summary>
    public void StartWalkthrough(bool firstStart = false)
    {
        // Choosing from the welcome counts as a first start, so the board is cleared of trains and
        // the welcome is marked done.
        if (_welcoming) { firstStart = true; EndWelcome(); }
        // The cab view is left so the walk-through starts from the board.
        if (_engineer is not null) ToggleEngineer();
        _vm.Tool = Tool.Select;
        _vm.ClearForLesson(keepWhatsThere: !firstStart);
        ResetView();
        if (!WorkshopShown) ShowWorkshop();             // the board's parts are what the steps point at
        // The lesson is given the room the workshop and card take, so its markers avoid them; the
        // workshop must already be shown for its width to count.
        _walkthrough = new Walkthrough(_vm.LessonStart(WorkshopRoom, CardRoomForLesson));
        // Clearing the shown step makes the first step build its card.
        _cardShows = null;
        Focus();
        StepWalkthrough(0);
    }

    /// <summary>
    /// Ends the walk-through: the card's Skip button, or Done on the finish card.
    /// </summary>
    void EndWalkthrough()
    {
        _walkthrough = null;
        HideCard(); HideRing(); HideSpots();
        Focus();
        TellTrialTime();
    }

    /// <summary>
    /// For the trial clock: true while something that should count as doing nothing is
    /// on the go. In the welcome the wait is over after a while regardless - nothing proves
    /// the reader has noticed the card.
    /// </summary>
    bool TrialClockWaits(double dt)
    {
        // During the walk-through the walk alone decides whether the clock waits.
        if (_walkthrough is { } walk) return walk.TrialClockWaits(dt);
        if (!_welcoming) return false;
        _welcomeSeconds += dt;
        // The welcome holds the clock for at most 1200 seconds in all, added up across frames.
        return _welcomeSeconds < 1200;
    }

    void StepWalkthrough(double dt)
    {
        if (_walkthrough is not { } walk) return;
        walk.Update(Walkthrough.Look(_vm.Layout, _vm.ActiveTrain, _engineer is not null), dt);

        // The lesson wants a particular turnout; show it before going on, so the rule
        // the reader is about to see is the one in the demonstration.
        if (walk.TurnoutWanted is { } want && _vm.PieceDef.Id != want && _vm.PieceDef.FlipId == want)
            _vm.PieceDef = TrackCatalog.Get(want);

        // A new step gets its own card.
        if (walk.Step != _cardShows) { _cardShows = walk.Step; ShowStep(walk); }
        PlaceRing();
        PlaceSpots(walk.Spots(_vm.Layout));
    }

    void ShowStep(Walkthrough walk)
    {
        // Each step opens the board's tab that holds what it asks for.
        var tab = walk.Step switch
        {
            WalkthroughStep.Straight or WalkthroughStep.FirstSwitch or WalkthroughStep.Curves or
            WalkthroughStep.SecondSwitch or WalkthroughStep.StraightBack
            or WalkthroughStep.CloseLoop or WalkthroughStep.JoinRoads or WalkthroughStep.Signals => "Track",
            WalkthroughStep.Station or WalkthroughStep.SecondStation => "Scenery",
            WalkthroughStep.PutTrain => "Trains",
            _ => null
        };
        if (tab is not null) _workshop?.ShowTab(tab);
        if (walk.GhostRotation is { } turn) _vm.GhostRotation = turn;
        (string, string?, string?, FrameworkElement?) shown = walk.Step switch
        {
            WalkthroughStep.Straight => ("Pick Straight, then click the marker",
                null, null, _workshop?.PieceButton("straight")),
            WalkthroughStep.FirstSwitch => ("Pick Turnout, then click the marker",
                "A switch: the line divides here. F flips a turnout, and it's flipped for you this time.", null, _workshop?.PieceButton("turnout-r")),
            WalkthroughStep.Curves => ("Pick Tight curve, and follow the markers round",
                null, null, _workshop?.PieceButton("curve-tight-r")),
            WalkthroughStep.SecondSwitch => ("Pick Turnout again, then click the marker",
                "Where the two ways will meet.", null, _workshop?.PieceButton("turnout-r")),
            WalkthroughStep.StraightBack => ("Pick Straight, then click the marker",
                null, null, _workshop?.PieceButton("straight")),
            WalkthroughStep.CloseLoop => ("Pick Flex track, then click both open ends",
                "Flex track bends to fit: this closes the loop.", null, _workshop?.PieceButton("flex")),
            WalkthroughStep.JoinRoads => ("Now click the two ends at the switches",
                "That makes a second way round.", null,
                _workshop?.PieceButton("flex")),
            WalkthroughStep.ThrowSwitch => ("Click Switches on the bar, then both markers",
                "That sets the two switches for the short way round.", null,
                RunToggle),
            WalkthroughStep.Signals => ("Pick Signal, then click both markers",
                "Red while a train is on the track beyond. Trains driving themselves choose their way at a signal.", null,
                _workshop?.PieceButton("signal")),
            WalkthroughStep.Station => ("Pick Station, then click the marker",
                null, null, _workshop?.SceneryButton(SceneryKind.Station)),
            WalkthroughStep.SecondStation => ("One more, so people have somewhere to go",
                null, null, _workshop?.SceneryButton(SceneryKind.Station)),
            WalkthroughStep.PutTrain => ("Put it on the track, then click the marker",
                null, null, _workshop?.PlaceTrainGuide),
            WalkthroughStep.OpenCab => ("Climb into the cab",
                null, "H", CabToggle),
            WalkthroughStep.Throttle => ("Open the throttle",
                null, "↑", null),
            WalkthroughStep.AutoDrive => ("Let it drive itself",
                null, "A", null),
            _ => ("That's your railway", null, null, null),
        };
        var (head, about, key, ring) = shown;

        var dock = new DockPanel { LastChildFill = true };
        // On the finish card the same button says Done and ends the walk-through.
        var skip = new Button { Style = (Style)FindResource(walk.Step == WalkthroughStep.Finished ? "Primary" : "Panel"),
            Content = walk.Step == WalkthroughStep.Finished ? "Done" : "Skip",
            Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        skip.Click += (_, _) => EndWalkthrough();
        // Docked right before the head text is added, so LastChildFill gives the words the
        // remaining width.
        DockPanel.SetDock(skip, Dock.Right);
        dock.Children.Add(skip);
        if (key is not null)
        {
            // The keycap it names, held down at the right of the words.
            var cap = new Border
            {
                Style = (Style)FindResource("Keycap"),
                BorderThickness = new Thickness(1, 1, 1, 2),
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = key, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("TextBrush") }
            };
            DockPanel.SetDock(cap, Dock.Right);
            dock.Children.Add(cap);
        }
        dock.Children.Add(new TextBlock { Text = head, FontSize = 16, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)FindResource("BrassBrush") });

        var card = new StackPanel();
        card.Children.Add(dock);
        if (walk.Step == WalkthroughStep.Finished)
            card.Children.Add(new TextBlock { Text = "It's kept for you. Save it by name on the File tab, where New railway and Showcase are too. F1 has everything else.",
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), Foreground = (Brush)FindResource("TextBrush") });
        else
        {
            if (about is not null)
                card.Children.Add(new TextBlock { Text = about, FontSize = 13, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 0), Foreground = (Brush)FindResource("TextBrush") });
            // The total of 15 is written here and has to match the number of steps the walk
            // counts.
            card.Children.Add(new TextBlock { Text = $"Step {walk.Number} of 15", FontSize = 12,
                Margin = new Thickness(0, 2, 0, 0), Foreground = (Brush)FindResource("DimTextBrush") });
        }
        ShowCard(card, CardWidth);
        ShowRing(ring);
    }

    /// <summary>
    /// Shows a card on the bar's layer. Its height changes when the content changes, so it
    /// is placed again whenever its size does.
    /// </summary>
    void ShowCard(UIElement content, double width)
    {
        // Only one card at a time; a new one replaces the old.
        HideCard();
        _card = new Border
        {
            Width = width,
            Background = new SolidColorBrush(Color.FromArgb(248, 28, 40, 34)),
            BorderBrush = (Brush)FindResource("BrassBrush"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 12, 16, 12), Child = content
        };
        // The card's height is unknown until it is laid out, so it is placed again after each size
        // change.
        _card.SizeChanged += delegate { PlaceNoticesAndDock(); };
        BarLayer.Children.Add(_card);
        PlaceNoticesAndDock();
    }

    void HideCard()
    {
        if (_card is null) return;
        BarLayer.Children.Remove(_card);
        _card = null;
        PlaceNoticesAndDock();
    }

    /// <summary>
    /// The welcome sits over the board and takes no room from it.
    /// </summary>
    double CardRoom => _card is null || _welcoming ? 0 : _card.ActualHeight + 8;

    void PlaceCard()
    {
        if (_card is null) return;
        var main = BarMain;
        Canvas.SetLeft(_card, main.Left + main.Width / 2 - _card.Width / 2);
        // The welcome sits higher up the board, but never over the bar.
        Canvas.SetTop(_card, _welcoming ? main.Top + Math.Max(main.Height * 0.3 - _card.ActualHeight / 2, 8 + BarSize.Height + 8) : main.Top + 8 + BarSize.Height + 8);
    }

    /// <summary>
    /// A button for the card: its name, with a line of what it does under it.
    /// </summary>
    Button CardButton(string title, string about, bool primary, Action act)
    {
        var b = new Button { Style = (Style)FindResource(primary ? "Primary" : "Panel"),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 6), Padding = new Thickness(14, 8, 14, 8),
            Content = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold },
                    new TextBlock { Text = about, FontSize = 12, TextWrapping = TextWrapping.Wrap }
                }
            } };
        b.Click += (_, _) => act();
        return b;
    }

    /// <summary>
    /// The circles that point at what to do, on the bar's layer;
    /// <paramref name="spots"/> are board coordinates.
    /// </summary>
    void PlaceSpots(IReadOnlyList<Point> spots)
    {
        // Extra markers stop their pulse before leaving the layer.
        while (_spots.Count > spots.Count)
        {
            var s = _spots[^1]; s.BeginAnimation(OpacityProperty, null);
            BarLayer.Children.Remove(s); _spots.RemoveAt(_spots.Count - 1);
        }
        while (_spots.Count < spots.Count)
        {
            var s = new Ellipse
            {
                Width = SpotSize, Height = SpotSize,
                Stroke = (Brush)FindResource("BrassBrush"), StrokeThickness = 3,
                Fill = new SolidColorBrush(Color.FromArgb(64, 217, 182, 92)),
                IsHitTestVisible = false
            };
            // Inserted at the bottom so markers sit under the card and the ring.
            BarLayer.Children.Insert(0, s);
            s.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(1, 0.35, TimeSpan.FromSeconds(0.6))
                { AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
            _spots.Add(s);
        }
        for (int i = 0; i < spots.Count; i++)
        {
            // Positions are converted each call, so markers follow the board as it pans or zooms.
            var p = Playfield.TransformToVisual(BarLayer).Transform(spots[i]);
            Canvas.SetLeft(_spots[i], p.X - SpotSize / 2);
            Canvas.SetTop(_spots[i], p.Y - SpotSize / 2);
        }
    }

    void HideSpots() => PlaceSpots(Array.Empty<Point>());

    /// <summary>A brass ring round what the step points at, sized to it.</summary>
    void ShowRing(FrameworkElement? around)
    {
        HideRing();
        if (around is null) return;
        _ringAround = around;
        _ring = new Border
        {
            BorderBrush = (Brush)FindResource("BrassBrush"),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(10),
            IsHitTestVisible = false
        };
        BarLayer.Children.Add(_ring);
        _ring.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(1, 0.25, TimeSpan.FromSeconds(0.7))
            { AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
        PlaceRing();
    }

    void HideRing()
    {
        if (_ring is null) return;
        // Clearing the animation stops the endless pulse.
        _ring.BeginAnimation(OpacityProperty, null);
        BarLayer.Children.Remove(_ring);
        _ring = null; _ringAround = null;
    }

    void PlaceRing()
    {
        // A target that is hidden or not on the bar's layer cannot be measured there, so the ring
        // is hidden until it is.
        if (_ring is null || _ringAround is not { } around || !around.IsVisible || !around.IsDescendantOf(BarLayer))
        { if (_ring is not null) _ring.Visibility = Visibility.Collapsed; return; }
        _ring.Visibility = Visibility.Visible;
        var p = around.TransformToAncestor(BarLayer).Transform(new Point(0, 0));
        // The ring is 3 units larger on each side than what it surrounds.
        Canvas.SetLeft(_ring, p.X - 3);
        Canvas.SetTop(_ring, p.Y - 3);
        _ring.Width = around.ActualWidth + 6;
        _ring.Height = around.ActualHeight + 6;
    }

    /// <summary>
    /// Tints the ground and the sky for the weather; a see-through backdrop gets neither.
    /// </summary>
    void ApplyWeatherLook()
    {
        var (intensity, wet, snow) = _vm.WeatherLevel;
        // A see-through backdrop gets neither tint.
        Fill(GroundTint, IsSeeThroughFor(_vm.Backdrop) ? Colors.Transparent : Weather.GroundTint((intensity, wet, snow)));
        Fill(SkyShade, IsSeeThroughFor(_vm.Backdrop) ? Colors.Transparent : Weather.SkyTint((intensity, wet, snow)));
    }

    /// <summary>A clear level draws nothing at all.</summary>
    static void Fill(Rectangle shade, Color color)
    {
        // A fully transparent colour collapses the shade, so it is not drawn at all.
        shade.Visibility = color.A == 0 ? Visibility.Collapsed : Visibility.Visible;
        // A frozen brush cannot change, and WPF has no changes to track on it.
        var brush = new SolidColorBrush(color); brush.Freeze();
        shade.Fill = brush;
    }

    /// <summary>
    /// The weather scene's own loop: slides the field and the flecks by the wind's
    /// direction and speed, refits the flecks when the weather changes, and keeps a
    /// wind-blown field of flecks where the table is - dropping one at the upwind
    /// end as one leaves through the downwind, so the eye sees it travel.
    /// </summary>
    void UpdateWeather(double dt)
    {
        var w = _vm.Weather;
        var table = new Rect(_vm.WorldOf(new Point(0, 0)), _vm.WorldOf(new Point(_windowSize.Width, _windowSize.Height)));
        // At least three cells for any falling weather, even on a tiny table, then scaled by
        // intensity; Clear wants none.
        int want = w.Falling == WeatherKind.Clear ? 0
            : (int)Math.Ceiling(w.Intensity * Math.Max(3, table.Width * table.Height / TablePerCell));
        // Cells use the tile of the kind they were made for, so a change of kind removes them all
        // and builds new ones below.
        if (w.Falling != _cellsOf)  // a new shape: refit the drops
        {
            foreach (var c in _cells) WeatherLayer.Children.Remove(c.Rect);
            _cells.Clear();
            _cellsOf = w.Falling;
        }
        while (_cells.Count > want)
        {
            WeatherLayer.Children.Remove(_cells[^1].Rect);
            _cells.RemoveAt(_cells.Count - 1);
        }
        while (_cells.Count < want) _cells.Add(NewCell(w.Falling, table, anywhere: true));
        // Nothing to move once the weather is clear.
        if (_cells.Count == 0) return;
        bool snow = w.Falling == WeatherKind.Snow;
        var step = Geo.Dir(w.Drift) * w.DriftSpeed * dt;
        var speed = (snow ? 38 : 520) * dt;
        var opacity = Math.Min(1, 0.35 + w.Intensity * 0.65);
        // At full night the flecks keep 55% of their opacity; for example intensity 0.5 gives
        // 0.675, then about 0.37.
        opacity *= 1 - 0.45 * _vm.Night.Item1;  // dimmer at night
        for (int i = 0; i < _cells.Count; i++)
        {
            var cell = _cells[i];
            cell.Pos += step;
            // A cell counts as gone only once its whole 440-unit square is off the table, so a
            // partly visible cell keeps drifting until it leaves.
            if (!table.IntersectsWith(new Rect(cell.Pos, new Size(CellSize, CellSize))))
            {
                WeatherLayer.Children.Remove(cell.Rect);
                _cells[i] = cell = NewCell(w.Falling, table, anywhere: false);
            }
            Canvas.SetLeft(cell.Rect, cell.Pos.X);
            Canvas.SetTop(cell.Rect, cell.Pos.Y);
            cell.Sway += dt;
            // The tile repeats every 128 units, so wrapping the slide at 128 keeps it small with
            // no visible jump.
            cell.Slide.Y = (cell.Slide.Y + speed) % WeatherTiles.Tile;
            // Snow sways sideways on a sine of its own clock, while rain slants at 0.18 of its
            // fall speed.
            cell.Slide.X = snow ? 6 * Math.Sin(cell.Sway * 0.9)
                                  : (cell.Slide.X - speed * 0.18) % WeatherTiles.Tile;
            cell.Rect.Opacity = opacity;
        }
    }

    /// <summary>
    /// A fresh square of the weather's sheet, <see cref="CellSize"/> across with soft edges,
    /// placed anywhere over the table or just inside its upwind edge.
    /// </summary>
    WeatherCell NewCell(WeatherKind kind, Rect table, bool anywhere)
    {
        var slide = new TranslateTransform();
        var brush = new ImageBrush(WeatherTiles.For(kind)) { TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, WeatherTiles.Tile, WeatherTiles.Tile), ViewportUnits = BrushMappingMode.Absolute, Transform = slide };
        var rect = new Rectangle { Width = CellSize, Height = CellSize, Fill = brush, OpacityMask = WeatherTiles.SoftEdge, IsHitTestVisible = false };
        WeatherLayer.Children.Add(rect);
        // The wind blows toward Drift, so a fresh fleck comes in at the upwind edge.
        Point pos;
        if (anywhere)
            pos = new Point(table.Left - 220 + _weatherRandom.NextDouble() * table.Width,
                            table.Top - 220 + _weatherRandom.NextDouble() * table.Height);
        else
        {
            var up = -Geo.Dir(_vm.Weather.Drift);
            pos = new Point(table.Left + _weatherRandom.NextDouble() * table.Width,
                            table.Top + _weatherRandom.NextDouble() * table.Height);
            // The fresh cell goes just inside the upwind edge, overlapping the table by one unit,
            // so the test above does not drop it straight away.
            if (Math.Abs(up.X) > Math.Abs(up.Y)) pos.X = up.X < 0 ? table.Left - CellSize + 1 : table.Right - 1;
            else pos.Y = up.Y < 0 ? table.Top - CellSize + 1 : table.Bottom - 1;
        }
        // A random start for the sway clock keeps snow cells from swaying in step.
        return new WeatherCell { Rect = rect, Slide = slide, Pos = pos, Sway = _weatherRandom.NextDouble() * 6 };
    }
}
