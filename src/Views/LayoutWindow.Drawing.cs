using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LocoSim.Models;
using LocoSim.Rendering;
using LocoSim.Services;
using LocoSim.ViewModels;

namespace LocoSim.Views;

public partial class LayoutWindow : Window
{
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        ReserveBarWidths();   // before anything that places it
        PlaceOnScreens();

        // Create the VM's monitors before anything measures the layout.
        _ = _vm.Monitors;

        _vm.LayoutChanged += Vm_LayoutChanged;
        _vm.SwitchesThrown += Vm_SwitchesThrown;
        _vm.TrainsChanged += Vm_TrainsChanged;
        _vm.FreightChanged += Vm_FreightChanged;
        _vm.PassengersChanged += Vm_PassengersChanged;
        _vm.AirportsChanged += Vm_AirportsChanged;
        _vm.LedgerChanged += Vm_LedgerChanged;
        _vm.OrdersChanged += Vm_OrdersChanged;
        _vm.EventsChanged += Vm_EventsChanged;
        _vm.PropertyChanged += Vm_PropertyChanged;

        bool recoveredLayout = false;
        if (!_swapped)
        {
            // The layout you made last time comes back where you left it, with its backdrop.
            var opened = LayoutStore.OpenAutosave();
            // A layout counts as recovered when a non-empty one came back or anything was set
            // aside, even if what came back was empty; the welcome is told which.
            recoveredLayout = (opened.Layout is not null && !opened.Layout.IsEmpty) || opened.Note is not null;
            if (opened.Layout is { IsEmpty: false } saved)
                _vm.Replace(saved, opened.Backdrop);
            else
                _vm.LoadStarter();

            // Something was in the way, so it was set aside under another name. Say so.
            if (opened.Note is { } note)
                Dispatcher.BeginInvoke(new Action(() => TellAboutRecovery(note)));
            // Warming up comes only after the autosave has been read and the layout replaced or
            // the starter loaded.
            LayoutStore.WarmUp();
        }

        DrawBackdrop();
        DrawLayout();
        BuildTrainVisuals();
        LoadCamera();
        ApplyWeatherLook();
        ShowUndoButtons();
        TopBar.SizeChanged += (_, _) => PlaceBar();
        HookUpdates();
        ShowTime();
        ShowSound();
        Vm_LedgerChanged(this, EventArgs.Empty);
        CreateWorkshop();
        CheckDisplays();

        // A swapped-in window skips both the welcome and the --drive start; those belong to the
        // first window only.
        if (!_swapped && !Environment.GetCommandLineArgs().Contains("--drive"))
        {
            if (Environment.GetCommandLineArgs().Contains("--welcome"))
            {
                // --welcome always shows the welcome, even on a later run.
                _prefs = _prefs with { Welcomed = false };
                // With --welcome the welcome is told no layout came back, whatever was recovered.
                recoveredLayout = false;
            }
            // The welcome knows whether a layout came back.
            Welcome(recoveredLayout);
        }
        ShowTrial();
        _clock.Start();
        CompositionTarget.Rendering += OnFrame;
        Focus();

        if (_reopenCab)
            OpenEngineer();

        // A backdrop that wants a different kind of window than this one means starting over in one.
        if (IsSeeThroughFor(_vm.Backdrop) != AllowsTransparency)
            Dispatcher.BeginInvoke(new Action(SwapWindow));

        // `--drive` puts the first train on the move, throttled up, with the cab open.
        if (!_swapped && Environment.GetCommandLineArgs().Contains("--drive"))
        {
            if (_vm.Layout.Trains.FirstOrDefault() is { } train)
            {
                train.Throttle = 0.6;
                _vm.ActiveTrain = train;
                OpenEngineer();
            }
        }
    }

    public bool IsShuttingDown { get; private set; }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Set first, so anything still running while the window tears down can see it is going.
        IsShuttingDown = true;
        CompositionTarget.Rendering -= OnFrame;

        _vm.LayoutChanged -= Vm_LayoutChanged;
        _vm.SwitchesThrown -= Vm_SwitchesThrown;
        _vm.TrainsChanged -= Vm_TrainsChanged;
        _vm.FreightChanged -= Vm_FreightChanged;
        _vm.PassengersChanged -= Vm_PassengersChanged;
        _vm.AirportsChanged -= Vm_AirportsChanged;
        _vm.LedgerChanged -= Vm_LedgerChanged;
        _vm.OrdersChanged -= Vm_OrdersChanged;
        _vm.EventsChanged -= Vm_EventsChanged;
        _vm.PropertyChanged -= Vm_PropertyChanged;
        UnhookUpdates();
        SaveViewState();
        CloseWorkshop();

        // A failed autosave is swallowed so closing still finishes and the trial is still saved.
        try { LayoutStore.Autosave(_vm.Layout, _vm.Backdrop); } catch { }
        App.Current.Trial?.Save();

        // Sounds keep playing through a swap, since the new window carries on with the same world.
        if (!_swapping)
            TrainSounds.Stop();
    }

    // Both windows remember the same world — where everything is, when it is (and whether it moves by
    // itself), whether the timetable runs, the weather, the workshop's seat. So the one that's leaving
    // saves the lot, and the next one picks it up.
    private void SaveViewState()
    {
        SaveWorkshop();
        SaveCamera();
        _prefs = _prefs with { TimeOfDay = _vm.TimeOfDay, TimePasses = _vm.TimePasses, TimetableOn = _vm.TimetableOn,
                               Weather = _vm.WeatherKind, WeatherChanges = _vm.WeatherChanges };
        _prefs.Save();
    }

    // Changing backdrops has to change the window: a picture wants an opaque one, while the see-through
    // backdrops show the real desktop through glass — and a window can only make that change when it's built.
    private void SwapWindow()
    {
        // Guards against a second queued swap, and against one that is no longer needed because
        // the backdrop changed back before it ran.
        if (_swapping || IsSeeThroughFor(_vm.Backdrop) == AllowsTransparency) return;
        _swapping = true;
        // State is saved before the new window is built, so its load picks up this window's
        // camera, time, weather and workshop.
        SaveViewState();

        // The second argument reopens the engineer's cab in the new window if it was open here.
        var next = new LayoutWindow(true, _engineer is not null);
        // MainWindow moves to the new window before this one closes, so the application does not
        // treat this close as the main window going away.
        Application.Current.MainWindow = next;
        next.Show();
        Close();
    }

    private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(LayoutViewModel.Backdrop):
                // When the new backdrop wants a different kind of window, nothing is redrawn here;
                // the replacement window draws itself.
                if (IsSeeThroughFor(_vm.Backdrop) != AllowsTransparency)
                    Dispatcher.BeginInvoke(new Action(SwapWindow));
                else
                {
                    DrawBackdrop();
                    DrawLayout();
                    ApplyNight();
                    ApplyWeatherLook();
                }
                break;
            case nameof(LayoutViewModel.Selected):
                DrawLayout();
                DrawCrowds();
                // Selecting a train changes which block lamps the signals show.
                DrawSignals();   // the train's block lamps
                break;
            case nameof(LayoutViewModel.Tool):
                RunToggle.IsChecked = _vm.Tool == Tool.Run;
                DrawGhost();
                break;
            case nameof(LayoutViewModel.PieceDef):
            case nameof(LayoutViewModel.GhostRotation):
            case nameof(LayoutViewModel.Level):
            case nameof(LayoutViewModel.Style):
            case nameof(LayoutViewModel.SceneryKind):
            case nameof(LayoutViewModel.TerrainKind):
            case nameof(LayoutViewModel.TerrainSize):
            case nameof(LayoutViewModel.FlexStart):
                DrawGhost();
                break;
            case nameof(LayoutViewModel.Status):
                // While the walkthrough takes clicks on the table, hint statuses are not shown as
                // notices; other statuses still are.
                if (_walkthrough is { ClicksOnTable: true } && _vm.StatusIsHint) break;
                ShowNotice(_vm.Status);
                break;
            case nameof(LayoutViewModel.TimePasses):
                ShowTime();
                break;
            case nameof(LayoutViewModel.ActiveTrain):
                ActiveTrainChanged();
                break;
            case nameof(LayoutViewModel.Night):
                ApplyNight();
                break;
            case nameof(LayoutViewModel.WeatherLevel):
                ApplyWeatherLook();
                break;
            case nameof(LayoutViewModel.UndoWhat):
            case nameof(LayoutViewModel.RedoWhat):
                ShowUndoButtons();
                break;
        }
    }

    // ------------------------------------------------------------------ drawing
    private void DrawBackdrop()
    {
        BackdropHost.Render(dc => BackdropRenderer.Draw(dc, _vm.Backdrop, _windowSize));
    }

    /// The ground you can build on, in world coordinates, one rectangle per monitor.
    private List<Rect> GroundAreas()
    {
        // Each rectangle runs from the world point under a monitor's top-left corner to the one
        // under its bottom-right, so it follows the current view; with no monitors the list is
        // empty.
        return _vm.Monitors.Select(m => new Rect(_vm.WorldOf(m.TopLeft), _vm.WorldOf(m.BottomRight))).ToList();
    }

    /// The band a piece belongs in: its level plus its lowest offset, clamped to the three visual bands.
    private static int Band(PlacedTrack p) => Math.Clamp(p.Level + p.Def.MinOffset, 0, 2);

    private void DrawLayout()
    {
        var layout = _vm.Layout;
        // The land colour depends on the backdrop, which is why a backdrop change redraws the
        // whole layout.
        var land = Rendering.Paint.LandFor(_vm.Backdrop);

        // The land first, under the track and the bridges.
        var ground = GroundAreas();
        // Terrain layer: the only pass with just the first style flag set.
        TerrainHost.Render(dc =>
            LayoutRenderer.Draw(dc, layout, new LayoutStyleOptions(true, false, false), land, ground));

        // The track in three strata, each band's pieces in its own layer together with the terrain.
        var selected = (Func<PlacedTrack, bool>)_vm.InGroup;
        var tracks = new[] { TrackLowHost, TrackMidHost, TrackHighHost };
        for (int band = 0; band < 3; band++)
        {
            var only = new Layout();
            // Band clamps to 0..2, so a piece with a level plus offset of 3 or more is drawn in
            // the high layer and one below 0 in the low layer, and every piece lands in exactly
            // one of the three layers.
            only.Pieces.AddRange(layout.Pieces.Where(p => Band(p) == band));
            // Every band layer carries the whole terrain, not a share of it, so pieces in each
            // layer are drawn with the terrain alongside.
            only.Terrain.AddRange(layout.Terrain);
            tracks[band].Render(dc => LayoutRenderer.Draw(dc, only, new LayoutStyleOptions(false, false, false), land, selected: selected));
        }

        // The scenery, and the roofs above it.
        double namesPpd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Scenery layer: the only pass with the third style flag set, and it gets the DPI for
        // drawing names.
        SceneryHost.Render(dc => LayoutRenderer.Draw(dc, layout, new LayoutStyleOptions(false, false, true), land, ground, roofsOnly: true, namesPpd: namesPpd));
        // Roof layer, drawn with scenery turned off, sits above the scenery.
        RoofHost.Render(dc => LayoutRenderer.Draw(dc, layout, new LayoutStyleOptions(true, true, false), land, ground, scenery: false, roofsOnly: true));

        BuildBridges();
        // Signals are recomputed before they are drawn so they match the layout just drawn.
        _vm.UpdateSignals();
        DrawSignals();
        DrawSceneryLights();
        DrawBoards();
        DrawGhost();
        UpdateTrainVisuals();

        // Changes that don't pass through the animation loop settle themselves.
        if (!_gliding && !_following) SettleStillLayers();
    }

    // The stations' departure boards while the timetable runs, and the airports' flight boards always.
    private void DrawBoards()
    {
        // Recording the timetable version, the on/off state and the next due time lets the frame
        // loop tell when the boards are stale; they are redrawn at least two seconds apart.
        _boardsDrawn = _vm.Timetable.Version;
        _boardsShown = _vm.TimetableOn;
        _boardsDue = false;
        _boardsNext = DateTime.Now.AddSeconds(2);
        double ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        BoardHost.Render(dc =>
        {
            if (_vm.TimetableOn)
                BoardRenderer.DrawAll(dc, _vm.Layout, _vm.Timetable, _vm.Signalling, ppd);
            // Flight boards are drawn whether or not the timetable runs.
            BoardRenderer.DrawFlights(dc, _vm.Layout, ppd);
        });
    }

    // ------------------------------------------------------------ day & night
    private void ApplyNight()
    {
        var (dark, _) = _vm.Night;

        // A see-through window gets no shade over the desktop.
        var shade = IsSeeThroughFor(_vm.Backdrop) ? Colors.Transparent : DayNight.Shade(_vm.Night);
        // A fully transparent shade is collapsed rather than drawn.
        NightShade.Visibility = shade.A == 0 ? Visibility.Collapsed : Visibility.Visible;
        var shadeBrush = new SolidColorBrush(shade);
        // A frozen brush cannot be changed afterwards and can be shared without further change
        // tracking.
        shadeBrush.Freeze();
        NightShade.Fill = shadeBrush;

        // Below 0.02 darkness the train and plane lights are hidden, the same cut-off the scenery
        // lights use.
        TrainLights.Visibility = dark > 0.02 ? Visibility.Visible : Visibility.Collapsed;
        TrainLights.Opacity = dark;
        PlaneLights.Visibility = TrainLights.Visibility;
        PlaneLights.Opacity = dark;

        DrawSceneryLights();
        DrawSignals();
        UpdateTrainVisuals();
    }

    private void DrawSceneryLights()
    {
        double dark = _vm.Night.Item1;
        LightsHost.Render(dc =>
        {
            if (dark <= 0.02) return;
            dc.PushOpacity(dark);
            NightRenderer.DrawScenery(dc, _vm.Layout);
            dc.Pop();
        });
    }

    // The switch lamps and the signals, lit for how dark it is, with the selected train's blocks.
    private void DrawSignals()
    {
        // The signalling version drawn is recorded so a later change can be noticed and the
        // signals redrawn.
        _signalsDrawn = _vm.Signalling.Version;
        var train = _vm.Selected as Train;
        SignalHost.Render(dc =>
        {
            TrackRenderer.DrawSwitchLamps(dc, _vm.Layout);
            SignalRenderer.DrawAll(dc, _vm.Layout, _vm.Signalling, _vm.Night.Item1, train);
        });
    }

    // Thrown switches change the lamps and the signals.
    private void Vm_SwitchesThrown(object? sender, EventArgs e) => DrawSignals();

    private void DrawGhost()
    {
        GhostHost.Render(dc =>
        {
            // With no pointer position over the table, the ghost layer is left empty.
            if (_mouse is not { } m) return;

            // While a box is being dragged only the box is drawn, whatever the tool.
            if (_boxFrom is { } a)
            {
                // A rubber band around the things inside it.
                var box = new Rect(a, m);
                dc.DrawRectangle(Rendering.Paint.Brush(0xFFD54A, 28), Rendering.Paint.Dashed(Rendering.Paint.Rgb(0xFFD54A), 1.5, 5, 4), box);
                return;
            }

            switch (_vm.Tool)
            {
                case Tool.Track:
                {
                    var (pos, rot, lvl, snapped, matched) = _vm.GhostPose(m);
                    var ghost = new PlacedTrack(_vm.PieceDef, pos, rot, lvl, _vm.Style);
                    // Red means the piece fits nothing; green that it snapped to a connector; blue
                    // that it matched but did not snap.
                    var c = !matched ? Rendering.Paint.Rgb(0xE53935)
                                     : snapped ? Rendering.Paint.Rgb(0x3BE36B) : Rendering.Paint.Rgb(0x4FA3FF);
                    dc.PushOpacity(0.75);
                    TrackRenderer.DrawPiece(dc, ghost, _vm.Layout, c);
                    dc.Pop();

                    // Which level it will land on, and ↕ when the piece can be raised and lowered.
                    var ft = new FormattedText(Levels.Name(lvl) + (_vm.PieceDef.MaxOffset != _vm.PieceDef.MinOffset ? " ↕" : ""),
                        System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12,
                        Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                    var at = ghost.WorldCenter + new Vector(-ft.Width / 2, 22);
                    dc.DrawRoundedRectangle(Rendering.Paint.Brush(0, 150), null, new Rect(at.X - 5, at.Y - 2, ft.Width + 10, ft.Height + 4), 6, 6);
                    dc.DrawText(ft, at);
                    break;
                }
                case Tool.Flex:
                    DrawFlexGhost(dc, m);
                    break;
                // With no signal spot under the pointer this case does not match and nothing is
                // drawn.
                case Tool.Signal when _vm.SignalSpot(m) is { } post:
                {
                    // An existing post is drawn stronger and ringed in red; a new spot is fainter
                    // and ringed in yellow.
                    bool on = _vm.Layout.Signals.Contains(post);
                    dc.PushOpacity(on ? 0.9 : 0.6);
                    SignalRenderer.Draw(dc, post, on ? _vm.Signalling.AspectOf(post) : null);
                    dc.Pop();
                    var (sAt, sAng, _) = post.Piece.ConnectorAt(post.Connector);
                    dc.DrawEllipse(null, Rendering.Paint.Pen(on ? (uint)0xE53935 : 0xFFD54A, 2, 255),
                        sAt - Geo.Dir(sAng) * 8 + Geo.Right(sAng) * 22, 13, 13);
                    break;
                }
                case Tool.Scenery:
                    // The engine shed snaps to where it would stand over the track, turned to match.
                    dc.PushOpacity(0.7);
                    (Point At, double Angle) sat = _vm.SceneryKind == SceneryKind.EngineShed
                        && _vm.ShedOver(m) is { } over ? (over.Item1, over.Item2) : (m, _vm.GhostRotation);
                    // The last argument picks the winter look only for the backdrop named exactly
                    // "Winter".
                    SceneryRenderer.Draw(dc, _vm.SceneryKind, sat.At, sat.Angle, 0, false, _vm.Backdrop == "Winter");
                    dc.Pop();
                    break;
                case Tool.Terrain:
                    // The patch is an ellipse whose second radius is 0.7 of the size: a size of
                    // 100 gives 100 by 70.
                    double span = _vm.TerrainSize, span2 = span * 0.7;
                    var patch = new TerrainPatch(_vm.TerrainKind, m, span, span2);
                    // The patch, and the outer edge of its slope.
                    dc.DrawEllipse(Rendering.Paint.Brush(0xFFFFFF, 30), Rendering.Paint.Dashed(Colors.White, 2, 5, 4), m, span, span2);
                    if (patch.Slope > 0)
                        dc.DrawEllipse(null, Rendering.Paint.Dashed(Color.FromArgb(120, 255, 255, 255), 1, 3, 4),
                            m, span + patch.Slope, span2 + patch.Slope);
                    break;
                // Only track this train kind can run on, within 24 of the pointer, can take the
                // marker.
                case Tool.Train when _vm.Layout.NearestTrack(m, 24,
                        p => Train.RunsOn(_vm.TrainKind, p.Style), false) is { Item1: { } onto, Item2: var conn, Item3: var along }:
                {
                    var (at, ang, _) = onto.Sample(conn, along);
                    if (_trainReversed) ang += 180;                       // pointing its nose the other way
                    var fd = Geo.Dir(ang);
                    dc.DrawEllipse(Rendering.Paint.Brush(0x3BE36B, 200), Rendering.Paint.Pen(0xFFFFFF, 1.5), at, 7, 7);
                    dc.DrawLine(Rendering.Paint.Pen(0xFFFFFF, 3), at, at + fd * 30);
                    dc.DrawLine(Rendering.Paint.Pen(0xFFFFFF, 3), at + fd * 30, at + fd * 22 + Geo.Right(ang) * 6);
                    dc.DrawLine(Rendering.Paint.Pen(0xFFFFFF, 3), at + fd * 30, at + fd * 22 - Geo.Right(ang) * 6);
                    break;
                }
                case Tool.Run:
                {
                    var sw = _vm.Layout.NearestTrack(m, 30, p => p.Def.IsSwitch, false);
                    // A turntable under the pointer takes precedence over a nearby switch.
                    if (TurntableAt(m) is { } table)
                    {
                        // Over a turntable: its ring, and the stall nearest the pointer.
                        dc.DrawEllipse(null, Rendering.Paint.Pen(0xFFD54A, 3), table.WorldCenter, 82, 82);
                        // The turntable ring radius of 82 sits just outside the 80 that
                        // TurntableAt treats as standing on the table.
                        dc.DrawEllipse(Rendering.Paint.Brush(0xFFD54A, 255), Rendering.Paint.Pen(0xFFFFFF, 1.5), table.ConnectorAt(Turntables.StallNearest(table, m)).Item1, 7, 7);
                    }
                    else if (sw is { Item1: { } p })
                        dc.DrawEllipse(null, Rendering.Paint.Pen(0xFFD54A, 3), p.WorldCenter, 48, 48);
                    break;
                }
            }
        });
    }

    // The open ends, the one picked, and the piece(s) the run would lay. When there are none (over the
    // length limit, an angle nothing fits at), a dashed join line from the start and its note.
    private void DrawFlexGhost(DrawingContext dc, Point m)
    {
        var flexStart = _vm.FlexStart;
        foreach (var (op, oi, oa, _, _) in _vm.Layout.OpenConnectors())
        {
            // Both the piece and the connector index must match for an end to count as the picked
            // start.
            bool picked = flexStart is ({ } fp, var fi) && ReferenceEquals(op, fp) && oi == fi;
            dc.DrawEllipse(null, picked ? Rendering.Paint.Pen(0xFFD54A, 3.5, 255) : Rendering.Paint.Pen(0xFFFFFF, 1.5, 150), oa, picked ? 13 : 10, picked ? 13 : 10);
        }

        if (_vm.OpenEndNear(m) is { Item1: not null, Item3: var target })
            dc.DrawEllipse(null, Rendering.Paint.Pen(0xFFFFFF, 3), target, 13, 13);

        var (preview, note) = _vm.FlexPreview(m);
        if (preview is not null)
        {
            dc.PushOpacity(0.75);
            TrackRenderer.DrawPiece(dc, preview, _vm.Layout, Rendering.Paint.Rgb(0x3BE36B));
            dc.Pop();
        }
        else if (note is not null && flexStart is ({ } sp, var si))
        {
            var sAt = sp.ConnectorAt(si).Item1;
            dc.DrawLine(Rendering.Paint.Dashed(Rendering.Paint.Rgb(0xE53935), 3, 6, 4), sAt, m);
            var noteText = new FormattedText(note, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12, Brushes.White,
                VisualTreeHelper.GetDpi(this).PixelsPerDip) { MaxTextWidth = 280 };
            var at = m + new Vector(18, 14);
            dc.DrawRoundedRectangle(Rendering.Paint.Brush(0x8B1A1A, 210), null, new Rect(at.X - 6, at.Y - 3, noteText.Width + 12, noteText.Height + 6), 6, 6);
            dc.DrawText(noteText, at);
        }
    }

    private void BuildBridges()
    {
        // Bridges are rebuilt from scratch each time, one per turntable, so removed turntables
        // lose theirs.
        Bridges.Children.Clear();
        _bridges.Clear();
        foreach (var table in _vm.Layout.Pieces.Where(p => p.Def.IsTurntable))
        {
            var v = new BridgeVisual();
            Bridges.Children.Add(v);
            _bridges[table] = v;
        }
        PlaceBridges();
    }

    // Each bridge sits over the road its turntable is set to.
    private void PlaceBridges()
    {
        foreach (var (table, visual) in _bridges)
        {
            // The modulo keeps an ever-growing SwitchState inside the connector list: with 12
            // connectors, a state of 14 samples connector 2, and the bridge is placed at 72 along
            // it.
            var (at, angle, _) = table.Sample(table.SwitchState % table.Def.Connectors.Count, TrackCatalog.TurntableRadius);
            visual.Place(at, angle);
        }
    }

    /// Whichever turntable the point is standing on.
    private PlacedTrack? TurntableAt(Point w) =>
        _vm.Layout.Pieces.FirstOrDefault(p => p.Def.IsTurntable && (p.WorldCenter - w).Length <= 80);

    // ------------------------------------------------- per-train visuals
    private Canvas TrainCanvas(int band) => band switch { 0 => TrainsLow, 1 => TrainsMid, _ => TrainsHigh };

    // Built when a layout opens or is replaced. Each car gets a shadow with its body above it, and its
    // lamps in the light layer.
    private void BuildTrainVisuals()
    {
        // Every car is rebuilt; all go into the low layer first, and UpdateTrainVisuals at the end
        // brings them up to date.
        foreach (var c in new[] { TrainsLow, TrainsMid, TrainsHigh, TrainLights }) c.Children.Clear();
        _cars.Clear(); _carLights.Clear();
        foreach (var train in _vm.Layout.Trains)
            foreach (var car in train.Cars)
            {
                var shadow = new CarVisual(car.Kind, true);
                var body = new CarVisual(car.Kind, false, car);
                // The body is kept above its own shadow within the same canvas.
                Panel.SetZIndex(shadow, 0); Panel.SetZIndex(body, 1);
                TrainsLow.Children.Add(shadow); TrainsLow.Children.Add(body);
                _cars[car] = (body, shadow, 0);

                var lights = new CarLightsVisual(car.Kind);
                TrainLights.Children.Add(lights);
                _carLights[car] = lights;
            }
        UpdateTrainVisuals();
    }
}
