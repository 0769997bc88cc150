/*
 * Runs the layout window's per-frame loop and turns mouse, wheel and key input into view-model
 * commands and camera moves. OnFrame measures time with _clock, may skip frames in see-through
 * mode, advances the simulation through _vm, and then brings cars, lights, sounds, weather,
 * signals, boards and camera up to date in a fixed order. The mouse handlers share drag,
 * box-select and pan state (_dragging, _boxFrom, _panFrom) and hold mouse capture from button down
 * to button up. IsInBar screens out events that start on the control bar. The view transform
 * _view.Matrix is panned and zoomed here, and it is inverted to place the sound listener.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LocoSim.Models;
using LocoSim.Rendering;
using LocoSim.Services;
using LocoSim.ViewModels;

namespace LocoSim.Views;

public partial class LayoutWindow : Window
{
    /// <summary>Moves every car and its shadow to its pose, and into the height band it stands in.</summary>
    private void UpdateTrainVisuals()
    {
        var layout = _vm.Layout;
        var night = _vm.Night.Night > 0.02;
        // The snapshot lets the loop write back _cars[c] without changing the collection it is
        // enumerating.
        foreach (var (c, (body, shadow, band)) in _cars.ToList())
        {
            var (p, heading, h, _) = c.Pose();
            // Height is rounded to the nearest SpotSize step and clamped to bands 0..2. For
            // example, h = 1.6 × SpotSize gives floor(2.1) = 2, and any negative height gives band
            // 0.
            var want = System.Math.Clamp((int)System.Math.Floor(h / SpotSize + 0.5), 0, 2);
            if (want != band)
            {
                // The shadow is added to the new canvas before the body, so the body draws over
                // its own shadow there.
                TrainCanvas(band).Children.Remove(shadow);
                TrainCanvas(band).Children.Remove(body);
                TrainCanvas(want).Children.Add(shadow);
                TrainCanvas(want).Children.Add(body);
                _cars[c] = (body, shadow, want);
            }
            // A covered car is faded to 0.28 opacity, and its shadow is hidden entirely.
            var covered = layout.IsCovered(p, h);
            body.Opacity = covered ? 0.28 : 1;
            shadow.Visibility = covered ? Visibility.Collapsed : Visibility.Visible;
            body.Place(p, heading);
            // CacheMode is assigned only when it differs, so an unchanged car is not touched every
            // frame.
            if (!ReferenceEquals(body.CacheMode, _carCache)) body.CacheMode = _carCache!;
            if (!ReferenceEquals(shadow.CacheMode, _carCache)) shadow.CacheMode = _carCache!;
            body.CheckLoad();
            // Lift is the height above the ground plus 2.5, and never less than 2.5. For example,
            // h 30 over ground 10 gives 22.5, and ShadowOf pushes the shadow further out as lift
            // grows.
            var lift = System.Math.Max(2.5, h - layout.GroundHeight(p) + 2.5);
            shadow.Place(p + TrackRenderer.ShadowOf(lift), heading);
            // Lights are placed only at night (Night above 0.02) and only for cars that have a
            // lights entry.
            if (night && _carLights.TryGetValue(c, out var lights))
            {
                lights.Visibility = covered ? Visibility.Collapsed : Visibility.Visible;
                lights.Place(p, heading);
                if (!ReferenceEquals(lights.CacheMode, _carCache)) lights.CacheMode = _carCache!;
            }
        }

        // End lights are set after every car has been moved.
        if (night) LightTheEnds();
    }

    /// <summary>Lights only the end cars of a powered train, by the way it runs.</summary>
    private void LightTheEnds()
    {
        foreach (var train in _vm.Layout.Trains)
        {
            // A non-zero reverser decides the direction; otherwise the sign of the speed does, and
            // a standing train counts as forward.
            var dir = train.Reverser != 0 ? train.Reverser : train.Speed < 0 ? -1 : 1;
            for (var i = 0; i < train.Cars.Count; i++)
            {
                if (!_carLights.TryGetValue(train.Cars[i], out var lights)) continue;
                var first = i == 0;
                var last = i == train.Cars.Count - 1;
                var powered = train.Powered;
                // Running forward, the first car shows a headlight at its front and the last car a
                // tail light at its back; running backward, the two swap. An unpowered train gets
                // no end lights, and a one-car train is both first and last.
                lights.SetEnds(headFront: powered && first && dir > 0, headBack: powered && last && dir < 0,
                               tailFront: powered && first && dir < 0, tailBack: powered && last && dir > 0);
            }
        }
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        var now = _clock.Elapsed;
        var dt = (now - _lastTick).TotalSeconds;
        // In see-through mode a frame is skipped until 1/fps less 2 ms has passed, using the
        // faster rate while following or gliding. _lastTick is left unchanged on a skipped frame,
        // so the next dt covers all the skipped time.
        if (AllowsTransparency && dt < 1.0 / (_following || _gliding ? SeeThroughMovingFps : SeeThroughFps) - 0.002) return;
        _lastTick = now;
        // TrialHolds can end the frame after the tick has already been taken.
        if (TrialHolds(dt)) return;
        // The timestamp taken here measures the frame's work, which is stored in _workTook at the
        // end.
        var sw = Stopwatch.GetTimestamp();
        TestFrame(dt);
        CountFrame(now.TotalSeconds, dt);
        // Bridges are placed only when StepTurntables returns true.
        if (_vm.StepTurntables(dt)) PlaceBridges();
        //	Only a layout with trains, helicopters or an airfield or hospital needs the step.
        if (_vm.Layout.Trains.Count > 0 || _vm.Layout.Heliports.Helicopters.Count > 0
            || _vm.Layout.Scenery.Any(s => s.Kind is SceneryKind.Runway or SceneryKind.Terminal or SceneryKind.Hospital))
        {
            // The simulation steps before UpdateTrainVisuals, so the cars are drawn at their new
            // poses.
            _vm.Step(dt);
            UpdateTrainVisuals();
        }
        UpdateSteam(dt);
        UpdatePlanes();
        UpdateHelicopters(dt);
        UpdateWalkers(dt);
        // One listener serves the train sounds, the in-cab check and the arrival chimes.
        var listener = Listener();
        TrainSounds.Update(_vm.Layout, _vm.ActiveTrain, listener);
        TrainSounds.SetWeather(_vm.Weather.Falling, _vm.Weather.Intensity);
        var inCab = listener.Cab is not null;
        var meadow = _vm.Backdrop == "Meadow";
        // The quiet countryside sound is on only with the Meadow backdrop, intensity under 0.1 and
        // snow under 0.2.
        TrainSounds.SetSurroundings(inCab, _vm.Night.Night,
            meadow && _vm.Weather.Intensity < 0.1 && _vm.Weather.Snow < 0.2);
        ChimeArrivals(listener);
        _vm.PassTime(dt);
        _vm.StepWeather(dt);
        UpdateWeather(dt);
        // Signals are redrawn only when Signalling.Version differs from the last drawn version.
        // Boards are redrawn on a timetable toggle, a version change or a due refresh time.
        if (_vm.Signalling.Version != _signalsDrawn) DrawSignals();
        if (_vm.TimetableOn != _boardsShown || _vm.Timetable.Version != _boardsDrawn
            || (_boardsDue && DateTime.Now >= _boardsNext)) DrawBoards();

        UpdateCamera(dt);
        ShowTiles(false);
        ShowZoom();
        KeepSaved(now.TotalSeconds);
        StepWalkthrough(dt);
        _workTook = Stopwatch.GetElapsedTime(sw).TotalSeconds;
    }

    /// <summary>
    /// The position is taken in Playfield's coordinates, which the layout calls use.
    /// </summary>
    private Point World(MouseEventArgs e) => e.GetPosition(Playfield);

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        // A right-button pan translates the view by the screen step since the last event. _panFrom
        // then advances, so each move adds only its own step.
        if (_panFrom is { } pan)
        {
            if (_following || _gliding) TookOverCamera();
            var p = e.GetPosition(this);
            var m = _view.Matrix;
            m.Translate(p.X - pan.X, p.Y - pan.Y);
            _view.Matrix = m;
            _panFrom = p;
            return;
        }

        // Moves over the bar are ignored unless a drag or box select is under way, so a captured
        // drag keeps working when the pointer crosses the bar.
        if (!_dragging && _boxFrom is null && IsInBar(e.OriginalSource as DependencyObject)) return;
        var w = World(e);
        _mouse = w;
        if (_dragging && e.LeftButton == MouseButtonState.Pressed)
        {
            if (!_dragMoved)
            {
                // A drag starts only after the pointer has moved 4 screen pixels, so a plain click
                // moves nothing. If the group cannot move, the drag is dropped and capture
                // released.
                if ((e.GetPosition(this) - _dragScreen).Length < 4) return;
                if (!_vm.CanMoveGroup()) { _dragging = false; ReleaseMouseCapture(); return; }
                _dragMoved = true;
            }
            // Each step passes the world movement since the previous event, together with the
            // _dragKey made for this one drag.
            _vm.MoveGroup(w - _dragLast, _dragKey);
            _dragLast = w;
            return;
        }

        // The ghost follows the mouse during a box select or with any tool but Select.
        if (_boxFrom is not null && e.LeftButton == MouseButtonState.Pressed) DrawGhost();
        else if (_vm.Tool != Tool.Select) DrawGhost();
    }

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (IsInBar(e.OriginalSource as DependencyObject)) return;
        Focus();
        var w = World(e);
        switch (_vm.Tool)
        {
            case Tool.Track: _vm.PlaceTrack(w); break;
            case Tool.Flex: _vm.FlexClick(w); break;
            case Tool.Signal: _vm.ToggleSignal(w); break;
            case Tool.Scenery: _vm.PlaceScenery(w); break;
            case Tool.Terrain: _vm.PlaceTerrain(w); break;
            case Tool.Train:
                // The tool goes back to Select only when PlaceTrain returns a train.
                if (_vm.PlaceTrain(w, _trainReversed) is not null) _vm.Tool = Tool.Select;
                break;
            case Tool.Run:
                //	Drive mode: the turntable turns toward where you click; a switch throws to its other road.
                if (TurntableAt(w) is { } table) _vm.TurnTableToward(table, w);
                else if (_vm.Layout.NearestTrack(w, 30, p => p.Def.IsSwitch)
                             is (PlacedTrack sw, _, _, _))
                    _vm.ThrowSwitch(sw);
                break;
            default: Select(w, e.ClickCount); break;
        }
        // The ghost is redrawn after every click, whatever the tool did.
        DrawGhost();
    }

    /// <summary>True for anything the control bar is made of. The bar lives in its own layer; hit-testing it from here is what keeps a click on a button from being taken as a grab on the table under it.</summary>
    private bool IsInBar(DependencyObject? d)
    {
        // The walk climbs visual parents for Visual and Visual3D nodes and logical parents for
        // anything else. It is true on reaching BarLayer, but not when the source is BarLayer
        // itself, so a click on the bare layer still counts as the table.
        for (var n = d; n is not null; n = n is Visual || n is System.Windows.Media.Media3D.Visual3D
                                              ? VisualTreeHelper.GetParent(n) : LogicalTreeHelper.GetParent(n))
            if (ReferenceEquals(n, BarLayer) && !ReferenceEquals(d, BarLayer)) return true;
        return false;
    }

    private void Select(Point w, int clicks)
    {
        var layout = _vm.Layout;
        // Trains win: any bogie within 14 units selects the train and makes it the active train.
        var train = layout.Trains.FirstOrDefault(t => t.BogiePoints().Any(b => (b.At - w).Length < 14));
        if (train is not null)
        {
            _vm.Selected = train;
            _vm.ActiveTrain = train;
            return;
        }

        var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        // Scenery is checked first, then track within 14 units, then terrain.
        var hit = (object?)layout.SceneryAt(w) ?? (object?)layout.NearestTrack(w, 14)?.piece ?? layout.TerrainAt(w);
        if (hit is null)
        {
            // A click on empty table starts a box select, and without Shift the current group is
            // cleared first.
            if (!shift) _vm.ClearGroup();
            _boxFrom = w;
            CaptureMouse();
            return;
        }

        // A double-click throws a switch or turns a turntable, and then carries on into selection
        // and drag like a single click.
        if (hit is PlacedTrack pt && clicks == 2 && pt.Def.IsSwitch) _vm.ThrowSwitch(pt);
        if (hit is PlacedTrack tt && clicks == 2 && tt.Def.IsTurntable) _vm.TurnTableToward(tt, w);
        // Shift toggles membership in the group and starts no drag.
        if (shift) { _vm.ToggleInGroup(hit); return; }
        // Clicking a member of the group keeps the group selected, so the whole group drags.
        if (!_vm.InGroup(hit)) _vm.Selected = hit;
        _dragging = true;
        _dragMoved = false;
        _dragLast = w;
        _dragScreen = Mouse.GetPosition(this);
        // Every drag gets a fresh key object, and all of its MoveGroup steps share it.
        _dragKey = new object();
        CaptureMouse();
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragging)
        {
            _dragging = false;
            ReleaseMouseCapture();
            // Snap runs only when the drag actually moved something.
            if (_dragMoved) _vm.Snap();
        }
        if (_boxFrom is { } from && _mouse is { } mouse)
        {
            _boxFrom = null;
            ReleaseMouseCapture();
            // A box of 3 units or less counts as a click. Rect accepts the two corners in any drag
            // direction, and Shift adds to the selection.
            if ((mouse - from).Length > 3) _vm.SelectIn(new Rect(from, mouse), Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
            DrawGhost();
        }
    }

    private void OnRightDown(object sender, MouseButtonEventArgs e)
    {
        if (IsInBar(e.OriginalSource as DependencyObject)) return;
        _panFrom = e.GetPosition(this);
        CaptureMouse();
    }

    private void OnRightUp(object sender, MouseButtonEventArgs e)
    {
        _panFrom = null;
        ReleaseMouseCapture();
    }

    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        if (IsInBar(e.OriginalSource as DependencyObject)) return;
        // Only the sign is used, so each wheel event is one step whatever its Delta.
        var dir = System.Math.Sign(e.Delta);
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            //	Without Ctrl, the wheel turns or sizes the thing being worked on
            //	rather than zooming the view: a ghost piece or the selection.
            switch (_vm.Tool)
            {
                case Tool.Track: _vm.TurnGhost(dir * 22.5); return;
                case Tool.Scenery: _vm.TurnGhost(dir * 15); return;
                case Tool.Terrain:
                    // The terrain brush steps by 10, within 40..400.
                    _vm.TerrainSize = System.Math.Clamp(_vm.TerrainSize + dir * 10, 40, 400);
                    return;
                // Group and track cases come before scenery and terrain. Select with nothing
                // matching falls through to zoom.
                case Tool.Select when _vm.Group.Count > 1 || _vm.Selected is PlacedTrack:
                    _vm.TurnGroup(dir * 22.5); return;
                case Tool.Select when _vm.Selected is SceneryItem s:
                    _vm.Remember("turn the " + SceneryItem.NameOf(s.Kind).ToLowerInvariant(), s);
                    s.Rotation = Geo.Norm(s.Rotation + dir * 15);
                    _vm.NotifyLayoutChanged();
                    return;
                case Tool.Select when _vm.Selected is TerrainPatch pd:
                    _vm.Remember("resize the " + pd.Kind.ToString().ToLowerInvariant(), pd);
                    // Rx steps by 8 and Ry by 6, each clamped within its own range.
                    pd.Rx = System.Math.Clamp(pd.Rx + dir * 8, 30, 500);
                    pd.Ry = System.Math.Clamp(pd.Ry + dir * 6, 25, 500);
                    _vm.NotifyLayoutChanged();
                    return;
            }
        }
        //	While a train is followed, the wheel brings the follow camera closer or further.
        if (_following) { FollowCloser(dir); return; }
        //	A wheel turn over a mid-glide aim takes the camera where it is now.
        if (_gliding) TookOverCamera();
        var at = e.GetPosition(this);
        // Each notch zooms by 12%, in or out.
        var amount = dir > 0 ? 1.12 : 1 / 1.12;
        var m = _view.Matrix;
        var next = m.M11 * amount;
        // M11 is read as the current scale, and a step leaving 0.2..4×TableScale is refused. For
        // example, 0.21 zooming out would give 0.1875, so the view stays put.
        if (next < 0.2 || next > 4.0 * _vm.TableScale) return;
        // ScaleAt around the cursor keeps the point under the cursor fixed.
        m.ScaleAt(amount, amount, at.X, at.Y);
        _view.Matrix = m;
        SyncCamera();
        SettleStillLayers();
        UpdateCameraButtons();
    }

    public bool HandleKey(Key key)
    {
        var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        // Ctrl+Y and Ctrl+Shift+Z redo; Ctrl+Z undoes.
        if (ctrl && key is Key.Z or Key.Y)
        {
            if (key == Key.Y || shift) _vm.Redo();
            else _vm.Undo();
            return true;
        }

        switch (key)
        {
            case Key.C when ctrl:
                _vm.CopyGroup();
                return true;
            case Key.X when ctrl:
                _vm.CutGroup();
                return true;
            case Key.V when ctrl:
                // Paste needs a known mouse position; without one the key falls through and is
                // reported as unhandled.
                if (_mouse is { } at)
                {
                    _vm.Tool = Tool.Select;
                    _vm.Paste(at);
                    return true;
                }
                break;
            case Key.D when ctrl:
                _vm.DuplicateGroup();
                return true;
            case Key.F when ctrl:
                //	Ctrl+F shows the frame readout; Ctrl+Shift+F runs the frame test.
                if (shift) ToggleFrameTest();
                else ToggleFrameReadout();
                return true;
            case Key.A when ctrl:
                _vm.Tool = Tool.Select;
                // A rectangle two million units wide stands in for the whole table.
                _vm.SelectIn(new Rect(-1e6, -1e6, 2e6, 2e6), false);
                return true;
            case Key.Escape:
                //	Escape drops an unfinished curve first, then the selection.
                if (_vm.Tool == Tool.Flex && _vm.FlexStart is not null)
                { _vm.FlexStart = null; return true; }
                // Escape clears the selection only under Select, but it always returns to Select.
                if (_vm.Tool == Tool.Select) _vm.Selected = null;
                _vm.Tool = Tool.Select;
                return true;
            // For R the group and track case comes first, then scenery, and otherwise the ghost
            // turns: 22.5° for track, 15° for other tools. Shift reverses the turn.
            case Key.R when _vm.Tool == Tool.Select && (_vm.Group.Count > 1 || _vm.Selected is PlacedTrack):
                _vm.TurnGroup(shift ? -22.5 : 22.5);
                return true;
            case Key.R when _vm.Tool == Tool.Select && _vm.Selected is SceneryItem s:
                _vm.Remember("turn the " + SceneryItem.NameOf(s.Kind).ToLowerInvariant(), s);
                s.Rotation = Geo.Norm(s.Rotation + (shift ? -15 : 15));
                _vm.NotifyLayoutChanged();
                return true;
            case Key.R:
                _vm.TurnGhost((shift ? -1 : 1) * (_vm.Tool == Tool.Track ? 22.5 : 15));
                return true;
            // F flips the train being placed; with any other tool it flips the piece. Ctrl+F is
            // caught above.
            case Key.F when _vm.Tool == Tool.Train:
                _trainReversed = !_trainReversed;
                DrawGhost();
                return true;
            case Key.F:
                _vm.FlipPiece();
                return true;
            case Key.Delete or Key.Back:
                // A non-empty group is deleted as a whole; otherwise only the selected item is
                // removed.
                if (_vm.Group.Count > 0) _vm.DeleteGroup("delete the selection");
                else _vm.RemoveSelected();
                return true;
            case Key.PageUp or Key.PageDown:
                //	With track selected, each piece changes level; otherwise the building level does.
                var dLevel = key == Key.PageUp ? 1 : -1;
                if (_vm.Tool == Tool.Select && _vm.Group.OfType<PlacedTrack>().Any())
                {
                    foreach (var piece in _vm.Group.OfType<PlacedTrack>().ToList()) _vm.ChangeLevel(piece, dLevel);
                }
                else _vm.Level = System.Math.Clamp(_vm.Level + dLevel, -1, 2);
                return true;
            case Key.H:
                ToggleEngineer();
                return true;
            case Key.W:
                ToggleWorkshop();
                return true;
            // Plain D shows the report; Ctrl+D duplicates, as handled above.
            case Key.D:
                ShowReport();
                return true;
            case Key.F1:
                ShowHelp();
                return true;
            case Key.Home:
                ResetView();
                return true;
            case Key.C:
                SetFollow(!_following, false);
                return true;
            case Key.Z:
                ZoomInOut();
                return true;
        }

        // False tells the caller the key was not used.
        return false;
    }

    private LocoSim.Services.TrainSounds.Listener Listener()
    {
        //	With the cab open, the sounds are heard from the active train.
        if (_engineer is { IsVisible: true } && _vm.ActiveTrain is { Cars.Count: > 0 } rider)
            return new LocoSim.Services.TrainSounds.Listener(default, 0, rider);
        //	Otherwise the middle of the view, reaching half its width.
        var inv = _view.Matrix;
        // A view that cannot be inverted falls back to a default point with reach 1000.
        if (!inv.HasInverse) return new LocoSim.Services.TrainSounds.Listener(default, 1000, null);
        inv.Invert();
        // The left and right middle edges of the window are mapped back into the table. For
        // example, if they land at 0 and 800, the listener sits at 400 with reach 400.
        var left = inv.Transform(new Point(0, _windowSize.Height / 2));
        var right = inv.Transform(new Point(_windowSize.Width, _windowSize.Height / 2));
        var mid = left + (right - left) / 2;
        return new LocoSim.Services.TrainSounds.Listener(mid, (right - left).Length / 2, null);
    }

    private void Workshop_Click(object sender, RoutedEventArgs e) => ToggleWorkshop();

    private void Engineer_Click(object sender, RoutedEventArgs e) => ToggleEngineer();

    public void ToggleEngineer()
    {
        if (_engineer is not null)
        {
            // Closing the window lets its Closed handler clear the state and uncheck the toggle.
            _engineer.Close();
            return;
        }
        OpenEngineer();
    }

    public void OpenEngineer()
    {
        // With no trains, the cab is not opened; a status message is shown and the toggle is
        // unchecked.
        if (_vm.Layout.Trains.Count == 0)
        {
            _vm.Status = "Put a train on the track first (Workshop, Trains).";
            CabToggle.IsChecked = false;
            return;
        }

        if (_engineer is null)
        {
            _engineer = new EngineerWindow { Owner = this };
            PlaceCab();
            _engineer.SizeChanged += (_, _) => KeepCabDocked();
            // Resetting _engineer means the next open builds a fresh window.
            _engineer.Closed += (_, _) =>
            {
                _engineer = null;
                _cabExpanded = false;
                CabToggle.IsChecked = false;
            };
            _engineer.Show();
        }
        CabToggle.IsChecked = true;
        _engineer.Activate();
    }

    private void Run_Click(object sender, RoutedEventArgs e)
        => _vm.Tool = RunToggle.IsChecked == true ? Tool.Run : Tool.Select;
    private void Fit_Click(object sender, RoutedEventArgs e) => ResetView();
    private void Undo_Click(object sender, RoutedEventArgs e) => _vm.Undo();
    private void Redo_Click(object sender, RoutedEventArgs e) => _vm.Redo();

    /// <summary>Enables undo and redo, and names in each button's tip the step it would take.</summary>
    private void ShowUndoButtons()
    {
        UndoButton.IsEnabled = _vm.UndoWhat is not null;
        UndoButton.ToolTip = _vm.UndoWhat is { } undo ? $"Undo: {undo} (Ctrl+Z)" : "Nothing to undo";
        RedoButton.IsEnabled = _vm.RedoWhat is not null;
        RedoButton.ToolTip = _vm.RedoWhat is { } redo ? $"Redo: {redo} (Ctrl+Y)" : "Nothing to redo";
    }
    private void Exit_Click(object sender, RoutedEventArgs e) => Close();
    private void Help_Click(object sender, RoutedEventArgs e) => ShowHelp();

    public void ShowNewRailway()
    {
        // One window is reused while open, and its Closed handler clears the field.
        if (_newRailway is null)
        {
            _newRailway = new NewRailwayWindow(_vm) { Owner = this };
            CentreOnBarScreen(_newRailway);
            _newRailway.Closed += (_, _) => _newRailway = null;
        }
        _newRailway.Show();
        _newRailway.Activate();
    }

    public void ShowHelp()
    {
        if (_help is null)
        {
            // Help is shown only when it is created; an open one is just brought to the front.
            _help = new HelpWindow { Owner = this };
            CentreOnBarScreen(_help);
            _help.Closed += (_, _) => _help = null;
            _help.Show();
        }
        _help.Activate();
    }

    private void ZoomSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // _showingZoom stops the value set by ShowZoom from feeding back in here.
        if (_showingZoom || !IsLoaded) return;
        var homeScale = Home().Scale;
        // The scale is home × 4^value, so a value of 0.5 gives twice the home scale.
        var want = homeScale * System.Math.Pow(4, e.NewValue);
        if (_following)
        {
            // While following, the zoom is kept relative to TableScale, within 1.2..4.
            _followZoom = System.Math.Clamp(want / _vm.TableScale, 1.2, 4.0);
            SaveCamera();
        }
        else
        {
            // A glide is stopped; otherwise the camera is synced before its scale is replaced.
            if (_gliding) _gliding = false; else SyncCamera();
            _camScale = want;
            ApplyCamera();
        }
        ZoomText.Text = $"{want / homeScale * 100:0}%";
        UpdateCameraButtons();
        // The timer is made once and restarted on every change, so layers settle 0.3 s after the
        // last slider move.
        _zoomSettle ??= new DispatcherTimer(TimeSpan.FromSeconds(0.3), DispatcherPriority.Background,
            (_, _) => { _zoomSettle.Stop(); if (_following) CacheStillLayers(FollowScale); else SettleStillLayers(); }, Dispatcher);
        _zoomSettle.Stop();
        _zoomSettle.Start();
    }

    /// <summary>Shown only between animations; if the picture still carries a glide's width, the slider declines to chase it.</summary>
    private void ShowZoom()
    {
        // Nothing is shown while the slider is being dragged or a settle is pending.
        if (ZoomSlider.IsMouseCaptureWithin || (_zoomSettle?.IsEnabled ?? false)) return;
        var homeScale = Home().Scale;
        // The ratio to home is clamped to 1..4, and its base-4 log inverts ZoomSlider_Changed. For
        // example, twice home gives 0.5.
        var now = System.Math.Clamp((_gliding ? _camScale : _view.Matrix.M11) / homeScale, 1, 4);
        var pos = System.Math.Log(now) / System.Math.Log(4);
        // Differences under 0.002 are ignored.
        if (System.Math.Abs(ZoomSlider.Value - pos) < 0.002) return;
        _showingZoom = true;
        ZoomSlider.Value = pos;
        ZoomText.Text = $"{now * 100:0}%";
        _showingZoom = false;
    }
}
