using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using LocoSim.Models;
using LocoSim.Services;
using Microsoft.Win32;

namespace LocoSim.Views;

/// <summary>
/// Where the table's camera is pointed: up close following a train, or a step back
/// between them. Camera-only: nothing about the layout changes, and zooming back out
/// puts every borrowed thing away.
/// </summary>
public partial class LayoutWindow
{
	/// <summary>The engineer's cab fills the screen it's on: no slivers showing the displays behind it, no edge to drag beyond.</summary>
	private void FillScreenWithCab()
	{
		EngineerWindow? cab = _engineer;
		if (cab is null) return;
		// While the cab is expanded, its own rectangle already fills a screen, so the screen is
		// chosen from the rectangle it had before expanding (_cabBefore). Whichever screen
		// overlaps that rectangle most wins.
		Display cabScreen = Screens.All().OrderByDescending(d => Overlap(d.WorkPixels, _cabExpanded ? _cabBefore : PixelsOf(cab))).First();
		// Resizing and placing the cab fires its move handling. _placingCab makes KeepCabDocked
		// skip those moves, so this method isn't re-entered halfway through.
		_placingCab = true;
		cab.Width = cabScreen.WorkingArea.Width;
		cab.Height = cabScreen.WorkingArea.Height;
		PlaceWindow(cab, cabScreen, 0, 0, keepSize: false);
		// This is cleared only after placing, so every move raised above is ignored.
		_placingCab = false;
	}

	/// <summary>
	/// Each time the cab moves, check that it's on a screen: a footprint with more than half of it
	/// on one screen is on it. Otherwise it goes back to the bar's screen. Where it ends up is remembered.
	/// </summary>
	private void KeepCabDocked()
	{
		// A cab that hasn't been shown has no window handle yet, so it is neither checked nor
		// saved.
		if (!_placingCab && _engineer is { } cab && new WindowInteropHelper(cab).Handle != 0)
		{
			// An expanded cab is always refilled to its screen, whatever the driver did to it.
			if (_cabExpanded) { FillScreenWithCab(); return; }
			if (!CabDocked) return; // undocked: wherever the driver moved it, left alone
			Rect rect = PixelsOf(cab);
			// The cab counts as on a screen when more than half its area overlaps that screen's
			// work area. For example, an 800x600 cab covers 480000 px, so it needs over 240000 px
			// on one screen.
			if (!Screens.All().Any(d => Overlap(d.WorkPixels, rect) > rect.Width * rect.Height * 0.5))
			{
				Display cabScreen = BarDisplay; // gone from its screen (or docking just switched on): back to it
				// Guards the move that PlaceWindow causes, as in FillScreenWithCab.
				_placingCab = true;
				// WorkPixels are device pixels, but PlaceWindow takes DIPs, so the difference is
				// divided by the screen's scale. The result puts the cab at the bottom right with
				// 12 DIPs to spare. For example, (1920 - 800) / 1.5 - 12 ≈ 734.7.
				PlaceWindow(cab, cabScreen, (cabScreen.WorkPixels.Width - rect.Width) / cabScreen.Scale - 12,
					(cabScreen.WorkPixels.Height - rect.Height) / cabScreen.Scale - 12, keepSize: true);
				_placingCab = false;
				// The rectangle is read again so the position saved is where the cab actually
				// ended up.
				rect = PixelsOf(cab);
			}

			double[] where = [rect.X, rect.Y, rect.Width, rect.Height];
			// Moves that leave the rectangle unchanged don't rewrite the preferences file.
			if (_prefs.CabAt is { } was && was.SequenceEqual(where)) return;
			_prefs = _prefs with { CabAt = where };
			_prefs.Save();
		}
	}

	/// <summary>Where the table's camera is held still: centred on the bar's screen, on the same bit of it it's always been.</summary>
	private Point Anchor
	{
		// The saved bar screen index is clamped into the current monitor list, so a screen that
		// has since gone doesn't index out of range.
		get { Rect bar = _vm.Monitors[Math.Clamp(_barScreen, 0, _vm.Monitors.Count - 1)]; return new Point(bar.Left + bar.Width / 2, bar.Top + bar.Height / 2); }
	}

	/// <summary>Show the camera's current state on the table. Display work only: the table underneath never notices.</summary>
	private void ApplyCamera() => _view.Matrix = new Matrix(_camScale, 0, 0, _camScale,
		Anchor.X - _camCenter.X * _camScale, Anchor.Y - _camCenter.Y * _camScale);

	/// <summary>Adopt the table's own pan and zoom (a wheel, a drag, the default view): the camera just follows it.</summary>
	private void SyncCamera()
	{
		Matrix m = _view.Matrix;
		_camScale = m.M11;
		// This undoes ApplyCamera: it finds the world point that sits at Anchor. For example, with
		// scale 2, Anchor (960,540) and offset (160,140), the centre is (400,200).
		_camCenter = new Point((Anchor.X - m.OffsetX) / _camScale, (Anchor.Y - m.OffsetY) / _camScale);
	}

	private void LoadCamera()
	{
		_prefs = ViewPreferences.Load();
		_followZoom = _prefs.FollowZoom;
		ShowWholeTable(); // the default view, however they last left the table: start understanding it
		if (_prefs.Follow) SetFollow(true, quiet: true);
		SoundToggle.IsChecked = _prefs.SoundOn;
		TrainSounds.Muted = !_prefs.SoundOn;
		VolumeSlider.Value = _prefs.Volume;
		TrainSounds.Volume = _prefs.Volume;
		_vm.TimeOfDay = DayNight.Wrap(_prefs.TimeOfDay);
		_vm.TimePasses = _prefs.TimePasses;
		_vm.TimetableOn = _prefs.TimetableOn;
		_vm.WeatherKind = _prefs.Weather;
		_vm.WeatherChanges = _prefs.WeatherChanges;
		ApplyNight();
		UpdateCameraButtons();
	}

	private void SaveCamera()
	{
		_prefs = _prefs with { Follow = _following, FollowZoom = _followZoom };
		_prefs.Save();
	}

	/// <summary>
	/// Start a glide toward a centre/zoom. The single camera animation: zoom-in, go-to-station and
	/// the gestures after zooming in all come through here, and _goalScale says what clicking back
	/// should return to.
	///
	/// A pixel cache holds a still picture of a layer at the size it was drawn; in its first instant
	/// of a fresh zoom, the gesture that follows always had to throw away a full-size render of that
	/// layer's patch just to point the cache at the new one (the old one is still on screen, showing
	/// at almost exactly the zoom it was cached at). That one wasted render is the hitch. Glide AND
	/// drag both already come from still pictures (never live patches), so the very next pixels after
	/// the zoom are already the right ones: no hitch, and no wasted render either.
	/// </summary>
	private void GlideTo(Point center, double scale)
	{
		// A glide already under way keeps its current camera. Only a fresh one picks up the
		// table's own matrix.
		if (!_gliding) SyncCamera(); // from wherever the table's own pan and zoom (or the map button) left it
		_goalCenter = center;
		_goalScale = scale;
		_gliding = true;
		// Caching at the larger of the two zooms keeps the layers sharp for the whole glide,
		// whichever way it goes.
		CacheStillLayers(Math.Max(scale, _camScale)); // at the sharper zoom; settle again when it lands
		UpdateCameraButtons();
	}

	/// <summary>Where the whole table fits (the train too, if it's travelled off in a corner) and how zoomed-out that is. The workshop frames the same area as its start-up view.</summary>
	private (Point Center, double Scale) Home()
	{
		double scale = _vm.TableScale;
		// Only the area below the bar counts as shown.
		Rect shown = new(_vm.WorldOf(new Point(0, BarRoom)), _vm.WorldOf(new Point(_windowSize.Width, _windowSize.Height)));
		Point center = new(shown.X + shown.Width / 2, shown.Y + shown.Height / 2);
		Rect all = Rect.Empty; // the table's content: the pieces' ends and all the scenery, as they'd be at full size
		foreach (PlacedTrack piece in _vm.Layout.Pieces)
			for (int i = 0; i < piece.Def.Connectors.Count; i++) all.Union(piece.ConnectorAt(i).Pos);
		foreach (SceneryItem item in _vm.Layout.Scenery) all.Union(item.Pos);
		// The view is refitted only when the content spills outside it. Math.Min means this can
		// only zoom out from TableScale, never in.
		if (!all.IsEmpty && !shown.Contains(all)) // the train has travelled off - or the workshop stretched the table: fit all of it in
		{
			// Adds a margin of 40 world units on each side.
			all.Inflate(40, 40);
			scale = Math.Min(scale, Math.Min(_windowSize.Width / all.Width, (_windowSize.Height - BarRoom) / all.Height));
			center = new Point(all.X + all.Width / 2, all.Y + all.Height / 2);
		}
		// Offset so the content lands in the *viewport* (below the bar), not under it
		Point viewportCentre = new(_windowSize.Width / 2, (_windowSize.Height + BarRoom) / 2);
		// The camera is held at Anchor, but the content should be centred in the viewport below
		// the bar. The centre is shifted by that gap converted to world units. For example, a 100
		// px gap at scale 0.5 moves it 200 units.
		return (center + (Anchor - viewportCentre) / scale, scale);
	}

	/// <summary>How much of the top of each display the control bar takes.</summary>
	private double BarRoom => 50 * _barScale;

	/// <summary>Go back to the default view.</summary>
	private void ResetView()
	{
		SetFollow(false, quiet: true);
		var (center, scale) = Home();
		GlideTo(center, scale);
	}

	/// <summary>Snap straight to the whole table with nothing borrowed (start-up, and any camera-less refresh).</summary>
	private void ShowWholeTable()
	{
		var (center, scale) = Home();
		// The table's own camera of that view, held still on the screen it's centred: whatever it zooms to, the patch doesn't walk out from under it.
		_view.Matrix = new Matrix(scale, 0, 0, scale, Anchor.X - center.X * scale, Anchor.Y - center.Y * scale);
		_gliding = false;
		SyncCamera();
	}

	/// <summary>How close to a stopped train's wheels: a couple of carriages along, both ways like a view out of a window.</summary>
	private double FollowScale => _followZoom * _vm.TableScale;

	/// <summary>Is the table zoomed in, whatever set it? The button and the key both look: out, toggling a mode would just snap back to the same whole-table glide.</summary>
	private bool ZoomedIn => (_gliding ? _goalScale : _camScale) > Home().Scale * 1.05;

	private void SetFollow(bool on, bool quiet = false)
	{
		if (on && _vm.ActiveTrain is null)
		{
			if (_vm.Layout.Trains.FirstOrDefault() is { } one) _vm.ActiveTrain = one;
			// With no train to follow, following stays off. The preferences are still saved if it
			// was on before.
			if (_vm.ActiveTrain is null) { if (!quiet) _vm.Status = "Put a train on the track to follow it."; on = false; }
		}
		bool changed = on != _following;
		_following = on;
		// Each new follow starts without the previous train's position or velocity.
		_lastFocus = null; _trainVelocity = new Vector();
		if (on)
		{
			// Even when this is called with on == false, nothing stops a glide that is running. It
			// carries on to its last goal.
			if (!_gliding) SyncCamera(); // hand the table's dragged-off camera over, then ease in
			_gliding = true;
			CacheStillLayers(Math.Max(FollowScale, _camScale));
			if (!quiet) _vm.Status = $"Following {_vm.ActiveTrain!.Name}. Ctrl+wheel sets how close; drag or Home to stop.";
		}
		if (changed) SaveCamera();
		UpdateCameraButtons();
	}

	/// <summary>Ask the control bar to sync the camera buttons with the camera state.</summary>
	private void UpdateCameraButtons()
	{
		FollowToggle.IsChecked = _following;
		// ZoomedIn allows a 5% tolerance over the whole-table scale, so a view just short of home
		// still counts as zoomed out.
		bool zoomed = _following || ZoomedIn;
		ZoomIcon.Text = zoomed ? "\uE71F" : "\uE8A3";
		ZoomLabel.Text = zoomed ? "Zoom out" : "Zoom in";
		ZoomButton.ToolTip = zoomed ? "Zoom out to the whole table (Z)" : "Zoom in on the active train and follow it (Z)";
	}

	/// <summary>Ease the camera toward its goal or, while following, keep tracking the train. The same exponential motion every time so nothing chases: whatever this frame's centre and zoom are, the next frame is a per-frame fraction of the remaining gap, and the exponent is in real time, so twice the frame rate isn't twice the speed.</summary>
	private void UpdateCamera(double dt)
	{
		if (dt <= 0) return;
		// A long frame is capped at 0.1 s of motion.
		dt = Math.Min(dt, 0.1); // a hitch shouldn't lurch the camera across the whole gap
		if (_following)
		{
			if (TrainFocus(dt) is { } focus) { _goalCenter = focus; _goalScale = FollowScale; }
			else SetFollow(false, quiet: true); // the train derailed or left the table: stand where we are
		}

		if (!_gliding) return;
		// k = 1 - exp(-dt/GlideTime) is independent of frame rate. Two frames of dt/2 leave (1-k)²
		// of the gap, which is the same as one frame of dt.
		double k = 1 - Math.Exp(-dt / GlideTime);
		// Scale is eased in log space, so zooming in and out go at the same pace. Going from 1 to
		// 4 with k = 0.5 gives 2, not 2.5.
		_camScale = Math.Exp(Math.Log(_camScale) + (Math.Log(_goalScale) - Math.Log(_camScale)) * k);
		_camCenter += (_goalCenter - _camCenter) * k;
		// While following, the goal keeps moving, so the glide never lands. It ends only when
		// following stops.
		if (!_following && (_goalCenter - _camCenter).Length < 0.5 && Math.Abs(_goalScale - _camScale) < 0.002)
		{
			_camCenter = _goalCenter; _camScale = _goalScale; _gliding = false;
			SettleStillLayers();
			UpdateCameraButtons();
		}
		ApplyCamera();
	}

	/// <summary>Where the camera should be aimed while following: the wagons' own middle, nudged a little further along where the train is heading (a glance ahead, and it takes the edge off the ride), with the train's own speed as the steadier of the two bits of evidence about which way it's going.</summary>
	private Point? TrainFocus(double dt)
	{
		Train? train = _vm.ActiveTrain;
		if (train is null || !_vm.Layout.Trains.Contains(train) || train.Cars.Count == 0) return null;
		// The focus is the mean of the car centres, not the locomotive's.
		Point now = new(train.Cars.Average(c => c.Pose().Pos.X), train.Cars.Average(c => c.Pose().Pos.Y));
		if (_lastFocus is { } was)
		{
			Vector moved = (now - was) / dt;
			// The blend factor is dt*3, capped at 1. At 60 fps that is 0.05 per frame, so about a
			// third of a second smooths out a jump.
			_trainVelocity += (moved - _trainVelocity) * Math.Min(1, dt * 3); // smoothed: nothing chases a momentary dip
		}
		_lastFocus = now;
		// Aims half a second ahead of the train, capped at MaxLookAhead.
		Vector ahead = _trainVelocity * 0.5;
		if (ahead.Length > MaxLookAhead) ahead *= MaxLookAhead / ahead.Length;
		return now + ahead;
	}

	/// <summary>The user pointed at another train's seat: while following, the camera moves on (and a train that's sat there all along gets the attention it's been owed).</summary>
	private void ActiveTrainChanged()
	{
		_lastFocus = null; _trainVelocity = new Vector(); // a fresh start for the new train: no borrowed glide
		if (_following && _vm.ActiveTrain is { } chosen) _vm.Status = $"Following {chosen.Name}.";
	}

	/// <summary>Ctrl+wheel while following: closer or further (reachable from where the table sits).</summary>
	private void FollowCloser(int notches)
	{
		// Only the sign of notches counts: each call changes the zoom by one 12% step, clamped to
		// 1.2–4 times TableScale.
		_followZoom = Math.Clamp(_followZoom * (notches > 0 ? 1.12 : 1 / 1.12), 1.2, 4);
		CacheStillLayers(FollowScale); // after a wheel's burst of notches: one render at the zoom that settled
		SaveCamera();
	}

	/// <summary>Whoever drags or wheels the table takes the controls back off the camera (the gesture itself still works; the glide just isn't fought over).</summary>
	private void TookOverCamera()
	{
		if (_following) { SetFollow(false, quiet: true); _vm.Status = "Stopped following: you moved the view. Zoom in or C to follow again."; }
		_gliding = false;
		SettleStillLayers(); // a borrowed zoom/pan finished: quality back
		UpdateCameraButtons();
	}

	/// <summary>One big button: zoom out if we're zoomed in (zooming in turns on following by default, so the button is never dead and the picture is always true to its current state).</summary>
	private void ZoomInOut()
	{
		if (_following || ZoomedIn) ResetView();
		else SetFollow(true);
	}

	private void Follow_Click(object sender, RoutedEventArgs e) => SetFollow(FollowToggle.IsChecked == true);

	private void Zoom_Click(object sender, RoutedEventArgs e) => ZoomInOut();

	/// <summary>
	/// Turn on the pixel caches at this zoom, and point them at the visible patch. Called when a glide
	/// lands and after a wheel notch settles, never once per notch (not only because it would cost a
	/// render per notch: each re-cache is also a fresh picture to throw away, i.e. a re-crisping to
	/// repeat), and the moment a gesture's own caches go away, so a gesture itself renders exactly once.
	/// </summary>
	private void CacheStillLayers(double scale)
	{
		// The cache scale is in device pixels, so the DPI factor is applied on top of the view
		// scale.
		_cacheAt = scale * VisualTreeHelper.GetDpi(this).DpiScaleX;
		// The cache is rebuilt only when the scale moves by more than 0.01. It is frozen so the
		// same instance can be shared by the layers.
		if (_carCache is null || Math.Abs(_carCache.RenderAtScale - _cacheAt) > 0.01) { _carCache = new BitmapCache(_cacheAt); _carCache.Freeze(); }
		ShowTiles(force: true);
	}

	/// <summary>
	/// Point each full-size layer at the visible patch whenever the view has changed (or when forced).
	/// While the camera holds still it does nothing at all, so a still moment costs nothing to guard.
	/// </summary>
	private void ShowTiles(bool force = false)
	{
		Matrix m = _view.Matrix;
		// An unchanged matrix means nothing needs doing, unless the call is forced.
		if (!force && m == _tilesFor) return;
		_tilesFor = m;
		// A matrix with zero scale can't be inverted, so no patch can be worked out from it.
		if (!m.HasInverse) return;
		m.Invert();
		// Maps the window's corners back into world coordinates to get the visible patch.
		Rect shown = new(m.Transform(new Point(0, 0)), m.Transform(new Point(ActualWidth, ActualHeight)));
		foreach (TiledHost host in new[] { TerrainHost, TrackLowHost, TrackMidHost, TrackHighHost, SceneryHost, LightsHost, RoofHost, BoardHost })
			host.Show(shown, _cacheAt);
	}

	/// <summary>Cache the still layers again at the zoom the view has settled on.</summary>
	private void SettleStillLayers() => CacheStillLayers(_view.Matrix.M11);

	/// <summary>Watch for a screen coming or going, or being rearranged, while the table runs.</summary>
	private void HookDisplays()
	{
		SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
		// SystemEvents is static and would keep this window alive, so the handler is removed when
		// the window closes.
		Closed += (_, _) => { SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged; _displayWindow?.Close(); };
	}

	/// <summary>The screens changed: check the displays again once they've settled (they can announce themselves twice or more while Windows gets there).</summary>
	private void OnDisplaySettingsChanged(object? sender, EventArgs e) =>
		Dispatcher.BeginInvoke(DispatcherPriority.Background, CheckDisplays);

	/// <summary>Look at the displays again: the dot in the bar, and the detail window while it's open.</summary>
	public void CheckDisplays()
	{
		try { _display = DisplayCheck.Run(); }
		catch (Exception) { _display = null; DisplayDot.Visibility = Visibility.Collapsed; return; }
		_adapters = _display.TableAdapters;
		DisplayDot.Visibility = Visibility.Visible;
		DisplayDot.Fill = DisplayCheckWindow.BrushFor(_display.Health);
		DisplayButton.ToolTip = "Display check: your screens, the graphics adapters they're on, and how well they suit the table - " +
			_display.Health switch { DisplayHealth.Fair => $"it could be better ({_display.Findings[0].Title.ToLowerInvariant()}). Click for more.", DisplayHealth.Poor => $"something is slowing it down ({_display.Findings[0].Title.ToLowerInvariant()}). Click for what to do.", _ => "all good." };
		_displayWindow?.ShowReport(_display, BarDisplay.Name);
	}

	/// <summary>Open the detail window (from the Setup menu or the dot); a second click brings the open one forward.</summary>
	public void ShowDisplayCheck()
	{
		if (_displayWindow is null)
		{
			_displayWindow = new DisplayCheckWindow(this) { Owner = this };
			// Clearing the field lets the next call build a fresh window instead of reusing a
			// closed one.
			_displayWindow.Closed += (_, _) => _displayWindow = null;
			CentreOnBarScreen(_displayWindow);
		}
		CheckDisplays(); // a few moments' work, but it's only asked for when looking
		_displayWindow.Show();
		_displayWindow.Activate();
	}

	private void DisplayCheck_Click(object sender, RoutedEventArgs e) => ShowDisplayCheck();

	/// <summary>Save the choice and put the table on it, while it's running. The workshop's world map follows it too, if it's open.</summary>
	public void KeepTableOn(IReadOnlyList<string> screens)
	{
		Screens.SaveChoice(screens);
		ScreensChanged();
		_workshop?.BuildScreenMap();
		_vm.Status = "The table now keeps to the screens on one graphics adapter. Put the others back any time in the workshop's World tab.";
	}

	/// <summary>A start-up option (--frame-test): run the stage walk. A call while it's already running does nothing.</summary>
	public void StartFrameTest()
	{
		if (!FrameTestRunning) ToggleFrameTest();
	}

	private static string FrameLogPath => Path.Combine(LayoutStore.Folder, "frame-log.txt");

	/// <summary>Turn the readout on or off. When on, it also keeps a log in %LOCALAPPDATA%\LocoSim\frame-log.txt, a line every few seconds, so a few minutes of playing leaves the whole picture to read back without standing there watching.</summary>
	private void ToggleFrameReadout()
	{
		if (_readout is null)
		{
			_readoutText = new TextBlock { Foreground = Brushes.White, FontFamily = new FontFamily("Consolas"), FontSize = 12, LineHeight = 16 };
			_readout = new Border
			{
				Background = new SolidColorBrush(Color.FromArgb(200, 14, 20, 26)),
				BorderBrush = new SolidColorBrush(Color.FromRgb(217, 182, 92)),
				BorderThickness = new Thickness(1),
				CornerRadius = new CornerRadius(6),
				Padding = new Thickness(10, 6, 10, 6),
				IsHitTestVisible = false,
				Child = _readoutText
			};
			((Canvas)TopBar.Parent).Children.Add(_readout);
			PlaceFrameReadout();
			_frames.Clear();
			// Starting at 5 makes the first readout also write a log line straight away.
			_sinceLog = 5;
			try
			{
				Directory.CreateDirectory(LayoutStore.Folder);
				File.AppendAllText(FrameLogPath, $"{Environment.NewLine}-- {DateTime.Now:yyyy-MM-dd HH:mm:ss} frame readout on{Environment.NewLine}");
			}
			catch (Exception) { };
			_vm.Status = "Frame readout on (Ctrl+F hides it). It's also written to frame-log.txt in %LOCALAPPDATA%\\LocoSim every few seconds.";
		}
		else
		{
			((Canvas)TopBar.Parent).Children.Remove(_readout);
			_readout = null;
			_readoutText = null;
		}
	}

	private void PlaceFrameReadout()
	{
		if (_readout is null) return;
		// Near the right end of the bar, a little below its top
		Rect area = BarMain;
		Canvas.SetLeft(_readout, area.Right - 470);
		Canvas.SetTop(_readout, area.Top + AutosaveEvery);
	}

	/// <summary>One frame's time into the readout and the log. Printing it costs next to nothing (a few times a second), so it's safe to have on while bench-ing, and a look back at the log afterwards is the sort of thing no one gets by glancing at a live number.</summary>
	private void CountFrame(double now, double took)
	{
		if (_readout is null || _readoutText is null) return;
		_frames.Enqueue((now, took));
		while (_frames.Count > 0 && now - _frames.Peek().At > 1) _frames.Dequeue();
		_sinceReadout += took;
		_sinceLog += took;
		if (_sinceReadout < ReadoutEvery) return;
		_sinceReadout = 0;
		double averageMs = _frames.Average(f => f.Took) * 1000;
		double worstMs = _frames.Max(f => f.Took) * 1000;
		string line = $"{_frames.Count,3} fps   avg {averageMs,5:0.0} ms   worst {worstMs,5:0} ms";
		string conditions = Conditions();
		_readoutText.Text = line + "\n" + conditions;
		// The border shows the worst frame: red over 50 ms, amber over 25 ms, green otherwise.
		_readout.BorderBrush = new SolidColorBrush(worstMs > 50 ? Color.FromRgb(229, 57, 53) : worstMs > 25 ? Color.FromRgb(255, 198, 74) : Color.FromRgb(59, 227, 107));
		if (_sinceLog >= 5)
		{
			_sinceLog = 0;
			try { File.AppendAllText(FrameLogPath, $"{DateTime.Now:HH:mm:ss}  {line}   {conditions}{Environment.NewLine}"); }
			catch (Exception) { } // a missing or locked file isn't worth stopping the table over
		}
	}

	/// <summary>What was being drawn, for the log and the frame test's lines.</summary>
	private string Conditions()
	{
		Weather w = _vm.Weather;
		string weather = w.Falling == WeatherKind.Clear ? "clear" : $"{w.Falling.ToString().ToLowerInvariant()} {w.Intensity * 100:0}% ({_cells.Count} patches)";
		string day = _vm.Night.Night > 0.5 ? "night" : _vm.Night.Night > 0.02 ? "dusk" : "day";
		string camera = _following ? $"following x{_camScale:0.0}" : _gliding ? "gliding" : $"x{_camScale:0.0}";
		int moving = _vm.Layout.Trains.Count(t => Math.Abs(t.Speed) > 1);
		// These are six layers, without RoofHost and BoardHost, to match the "/6" below.
		int cached = new[] { TerrainHost, TrackLowHost, TrackMidHost, TrackHighHost, SceneryHost, LightsHost }.Count(h => h.Cached);
		// The screens it's on, and the size of the area drawn.
		string screens = $"{_vm.Monitors.Count} screen{(_vm.Monitors.Count == 1 ? "" : "s")} {_windowSize.Width:0}x{_windowSize.Height:0}";
		string adapters = _adapters.Count > 1 ? $" on {_adapters.Count} graphics adapters" : "";
		return screens + adapters +
			$" · {_vm.Backdrop}{(AllowsTransparency ? $" (see-through, at most {(_following || _gliding ? SeeThroughMovingFps : SeeThroughFps):0} fps)" : "")}" +
			$" · {day} · {weather} · {camera} ({cached}/6 layers as pictures) · {moving}/{_vm.Layout.Trains.Count} trains moving";
	}

	/// <summary>What the frame test switches on and off while it walks the stages (the world stays up).</summary>
	private enum Hidden { None, NightLights, Lamps, TrainLights, Signals, Falling }

	private UIElement TestedPart(Hidden part) => part switch
	{
		Hidden.NightLights => NightLights,
		Hidden.Lamps => LightsHost,
		Hidden.TrainLights => TrainLights,
		Hidden.Signals => SignalHost,
		_ => WeatherLayer
	};

	/// <summary>Everything a stage can leave hidden, put back where the settings have it (trains' lights are the settings' to say over again: lit in the dark, off in the day).</summary>
	private void ShowAllTested()
	{
		foreach (Hidden part in new[] { Hidden.NightLights, Hidden.Lamps, Hidden.Signals, Hidden.Falling })
			TestedPart(part).Visibility = Visibility.Visible;
		// Train lights follow the same 0.02 darkness threshold that Conditions calls dusk.
		TrainLights.Visibility = _vm.Night.Night > 0.02 ? Visibility.Visible : Visibility.Collapsed;
	}

	private bool FrameTestRunning => _testStage >= 0;

	/// <summary>Run the stage walk, or put everything back. The driver's time of day, time-passing and weather come back when it's done or stopped.</summary>
	private void ToggleFrameTest()
	{
		if (FrameTestRunning) { EndFrameTest("Frame test stopped."); return; }
		if (_vm.Layout.Trains.Count == 0) { _vm.Status = "The frame test follows a train: put one on the track first."; return; }
		// Time, time passing, following and weather are saved here for EndFrameTest to put back.
		_testWas = (_vm.TimeOfDay, _vm.TimePasses, _following, _vm.Weather.Snapshot());
		_vm.TimePasses = false;      // each stage holds still so a measurement is of that look, not of it changing
		if (!_following) SetFollow(true, quiet: true); // following is the busiest part of rendering (both view layers scale together), so it's measured on rather than off
		Log($"{Environment.NewLine}-- {DateTime.Now:yyyy-MM-dd HH:mm:ss} frame test: {Stages.Length} stages, following a train, 6 s each" +
			$" · graphics: {string.Join(" + ", Screens.ChosenAdapters())} (render tier {RenderCapability.Tier >> 16})");
		StartStage(0);
	}

	private void StartStage(int stage)
	{
		_testStage = stage; _testClock = 0d; _testFrames.Clear(); _testWork.Clear();
		TestStage s = Stages[stage];
		_vm.TimeOfDay = s.Hour;
		_vm.Weather.Force(s.Weather);
		_vm.StepWeather(0);         // the particles and the ground effects catch up before measuring
		ShowAllTested();
		// Hidden rather than Collapsed, so the layout stays the same while the part isn't drawn.
		if (s.Hide != Hidden.None) TestedPart(s.Hide).Visibility = Visibility.Hidden;
		_vm.Status = $"Frame test {stage + 1} of {Stages.Length}: {s.Name}… (Ctrl+Shift+F stops it)";
	}

	private void TestFrame(double took)
	{
		if (!FrameTestRunning) return;
		_testClock += took;
		// each stage's first couple of seconds are discarded: the look has to settle (clouds to their haze, scenery to its chimneys)
		if (_testClock > 2) { _testFrames.Add(took); _testWork.Add(_workTook); }
		if (_testClock < 8) return;
		TestStage s = Stages[_testStage];
		// Those are the 6 s that are measured, so the frame count divided by 6 is frames per
		// second.
		double fps = _testFrames.Count / 6d;
		double averageMs = _testFrames.Average() * 1000;
		double worstMs = _testFrames.Max() * 1000;
		double ourMs = _testWork.Average() * 1000;
		Log($"{s.Name,-36} {fps,5:0.0} fps   avg {averageMs,6:0.0} ms   worst {worstMs,5:0} ms   our work {ourMs,5:0.0} ms   {Conditions()}");
		if (_testStage + 1 < Stages.Length) StartStage(_testStage + 1);
		else EndFrameTest("Frame test done: the results are in frame-log.txt (%LOCALAPPDATA%\\LocoSim).");
	}

	private void EndFrameTest(string note)
	{
		// The test is marked stopped first, so TestFrame stops counting while things are put back.
		_testStage = -1;
		ShowAllTested();
		if (_testWas is (var hour, var passesTime, var followed, var weather))
		{
			_vm.Weather.Restore(weather);
			_vm.StepWeather(0);
			_vm.TimeOfDay = hour;
			_vm.TimePasses = passesTime;
			// Following is turned off only if it was off before the test. A follow that was
			// running is left on.
			if (!followed) SetFollow(false, quiet: true);
		}
		_testWas = null;
		_vm.Status = note;
	}

	/// <summary>One line into the log.</summary>
	private static void Log(string line)
	{
		try
		{
			Directory.CreateDirectory(LayoutStore.Folder);
			File.AppendAllText(FrameLogPath, line + Environment.NewLine);
		}
		catch (Exception) { }
	}
}
