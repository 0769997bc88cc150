using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Threading;
using LocoSim.Models;
using LocoSim.Rendering;
using LocoSim.ViewModels;

namespace LocoSim.Views;

/// <summary>
/// The engineer's cab: the train's front and rear cameras side by side, a dashboard painted
/// for each kind of cab, and the levers. Throttle, brake, reverser and the turntable take an
/// automatic train over.
/// </summary>
public partial class EngineerWindow : Window
{
    // The cab's hula woman: a small figure on the dashboard who sways on the turns, nods as the
    // train speeds up or slows, bounces along the rails, and strums faster the quicker you go.
    // Each part is its own transform so the motion can be layered without disturbing its neighbours.
    private RotateTransform? _hulaSway;
    private RotateTransform? _hulaHead;
    private RotateTransform? _hulaStrum;
    private TranslateTransform? _hulaBounce;
    private ScaleTransform? _hulaSpring;
    private readonly List<(RotateTransform turn, double phase, double swing)> _hulaStrands = new();
    private double _sway, _swayRate, _nod, _nodRate, _bounce, _bounceRate;
    private double _hulaClock;        // animation time
    private double _hulaTravel;       // feet run since the last step of a bounce
    private double _strumClock;       // the strum's beat, quicker with speed
    private double? _hulaLastHeading;
    private double? _hulaLastSpeed;
    private DateTime _hulaAt = DateTime.Now;
    private const double HulaTall = 92.0; // her drawing height before scaling, for the pivots
 
    // The helicopters' rotors, kept per craft across frames.
    private readonly Dictionary<Helicopter, double> _rotorAngles = new();
    private DateTime _rotorsAt = DateTime.Now;

    // Steam from the engine, rising past the windshield.
    private SteamCloud? _cabSteam;
    private readonly SteamBeat _cabBeat = new();
    private readonly Random _cabSteamRandom = new();
    private DateTime _cabSteamAt = DateTime.Now;
    private readonly LayoutViewModel _vm;
    private readonly View _front;            // the camera at the lead end
    private readonly View _rear;             // the camera at the far end
    private readonly Dictionary<CarKind, Model3DGroup> _models = new();
    private readonly Line _needle = new() { Stroke = Brushes.OrangeRed, StrokeThickness = 3, StrokeEndLineCap = PenLineCap.Round };
    private readonly RotateTransform _needleTurn = new(0, 85, 85);

    private Train? _train;
    /// <summary>
    /// This is set while SyncControls writes the sliders. Slider ValueChanged handlers check it, so
    /// copying a train's state onto the controls never counts as the engineer touching them and
    /// never takes the train off automatic.
    /// </summary>
    bool _syncing;
    private bool _worldWanted;               // a layout change already queued a rebuild
    private DateTime _nextSwitchCheck;
    private (PlacedTrack piece, double feet)? _switchAhead;

    /// <summary>The turntable bridge's model, built once and shared by every table.</summary>
    private Model3DGroup? _bridgeModel;
 
    /// <summary>True while the cab is docked in the main window.</summary>
    public bool Docked { get; private set; }
 
    private readonly Button _pin;
    private readonly Button _expand;
    // The drawn layout, and the weather sliding over the cab's windshield.
    private Rendering.Scene3D.World? _world;
    private readonly System.Windows.Media.TranslateTransform _windshieldSlide = new();
    private WeatherKind _windshieldOf = WeatherKind.Clear;
    private DateTime _windshieldAt = DateTime.Now;

    /// <summary>
    /// Docks the cab in the main window, or takes it out again.
    /// </summary>
    private void ToggleDock() => (Owner as LayoutWindow)?.SetCabDocked(!Docked);
    public void ShowDocked(bool docked)
    {
        Docked = docked;
        _pin.Content = docked ? "\uE77A" : "\uE718";   // Unpin / Pin
        _pin.ToolTip = docked ? "Unpin the cab, so its header drags it" : "Pin the cab where it is (it opens here next time)";
        ShowFrame();
    }
 
    /// <summary>
    /// Filling the main window with the cab. While it fills the window its resize border is out of the way.
    /// </summary>
    public bool Expanded { get; private set; }
    private void ToggleExpand() => (Owner as LayoutWindow)?.SetCabExpanded(!Expanded);
    public void ShowExpanded(bool expanded)
    {
        Expanded = expanded;
        _expand.Content = char.ConvertFromUtf32(expanded ? 0xE73F : 0xE740);
        _expand.ToolTip = expanded ? "Back to its size (F11, or double-click the header)" : "Expand the cab to fill its screen (F11, or double-click the header)";
        ShowFrame();
    }
 
    /// <summary>A double-click on the bare header toggles the expansion, like any title strip; a button on the header does not.</summary>
    private static bool OnButton(DependencyObject? at)
    {
        while (at != null)
        {
            if (at is ButtonBase) return true;
            // A 3D or ordinary visual is walked up the visual tree. Anything else, such as a text
            // run inside a button, has no visual parent, so the logical tree is used instead.
            at = at is Visual || at is Visual3D ? VisualTreeHelper.GetParent(at) : LogicalTreeHelper.GetParent(at);
        }
        return false;
    }
 
    private void ShowFrame()
    {
        // No drag strip while docked or expanded; no resize border while expanded.
        if (WindowChrome.GetWindowChrome(this) is not { } chrome) return;
        // 38 is the same header height the double-click test uses.
        chrome.CaptionHeight = Docked || Expanded ? 0 : PanelChrome.HeaderHeight;
        chrome.ResizeBorderThickness = new Thickness(Expanded ? 0 : 6);
    }

    public EngineerWindow()
    {
        BravoTra.Diagnostics.AppLog.Info("Cab opened");
        _vm = App.Current.Services.GetRequiredService<LayoutViewModel>();
        InitializeComponent();
        RoundCorners(Windshield, 23);
        RoundCorners(RearScreen, 8);
        // The cab docks into the main window, or fills it outright, like the other panels.
        var rack = PanelChrome.Apply(this, "The cab", ToggleExpand);
        _pin = PanelChrome.Clickable(new Button { Style = (Style)FindResource("IconButton"), FontSize = 14 });
        _pin.Click += (_, _) => ToggleDock();
        rack.Children.Insert(0, _pin);
        _expand = PanelChrome.Clickable(new Button { Style = (Style)FindResource("IconButton"), FontSize = 13 });
        _expand.Click += (_, _) => ToggleExpand();
        rack.Children.Insert(0, _expand);
        // This sets the expand button's glyph and tooltip, and the window frame, before the window
        // is shown.
        ShowExpanded(false);
        MouseDoubleClick += (_, e) =>
        {
            // This applies only when docked or expanded, with the pointer in the 38-pixel header
            // strip and not on a header button. Otherwise the window chrome already handles the
            // double-click.
            if ((Docked || Expanded) && e.GetPosition(this).Y < PanelChrome.HeaderHeight && !OnButton(e.OriginalSource as DependencyObject))
                ToggleExpand();
        };
        // Each screen gets its own camera and lights with its field of view: 70 in front and 62
        // behind.
        _front = new View(FrontView, 70);
        _rear = new View(RearView, 62);
        _needle.RenderTransform = _needleTurn;
        _vm.LayoutChanged += Vm_LayoutChanged;
        _vm.TrainsChanged += Vm_TrainsChanged;
        _vm.Stepped += Vm_Stepped;
        _vm.PropertyChanged += Vm_PropertyChanged;
        _vm.AutoChanged += Vm_AutoChanged;
        PreviewKeyDown += OnKey;              // the levers, whichever of the two screens has the focus
        // The cab frame and the figure are drawn in pixels of the windshield, so they are redrawn
        // at every resize.
        Windshield.SizeChanged += (_, _) => DrawCab();
        Closed += OnClosed;

        // The world and the trains must exist before Choose poses the cameras on a train.
        BuildWorld();
        BuildTrains();
        ShowTimeOfDay();

        // The cab opens on the chosen train, or else the first one.
        Choose(_vm.ActiveTrain ?? _vm.Layout.Trains.FirstOrDefault());
    }

    /// <summary>
    /// A light's colour scaled by <paramref name="k"/>, warmed toward gold by <paramref name="gold"/>.
    /// </summary>
    internal static Color Tinted(byte r, byte g, byte b, double k, double gold = 0) =>
        Color.FromRgb(
            (byte)Math.Clamp(r * k + 40.0 * gold, 0, 255),
            (byte)Math.Clamp(g * k + 10.0 * gold, 0, 255),
            (byte)Math.Clamp(b * k - 30.0 * gold, 0, 255));

    private void ShowTimeOfDay()
    {
        var (darkness, warmth) = _vm.Night;
        var weather = _vm.WeatherLevel;
        var (level, _, snow) = weather;
        var sky = Rendering.Scene3D.SkyFor(_vm.Backdrop, darkness, warmth, level);
 
        FrontSky.Background = sky;
        RearSky.Background = sky;
        _front.Light(darkness, warmth, level, headlight: true);
        _rear.Light(darkness, warmth, level, headlight: false);
        if (_world is null) return;
 
        // Lit windows once it is dark enough.
        var lights = darkness > 0.3 ? _world.Lights : null;
        _front.NightWindows.Content = lights;
        _rear.NightWindows.Content = lights;
        _world.CoverTint.Color = Weather.GroundTint(weather);
        Rendering.Scene3D.ShowHorizon(_world, _vm.Backdrop, darkness, warmth, level, snow);
        // The car shadows fade together with the world's shadows, through the shared brush.
        _carShade.Opacity = _world.ShadowShade.Opacity;
    }
 
    /// <summary>
    /// The view model outlives this window, so its events are unhooked here to stop the view model
    /// holding on to the closed window.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        _vm.LayoutChanged -= Vm_LayoutChanged;
        _vm.TrainsChanged -= Vm_TrainsChanged;
        _vm.Stepped -= Vm_Stepped;
        _vm.PropertyChanged -= Vm_PropertyChanged;
        _vm.AutoChanged -= Vm_AutoChanged;
    }
 
    // A train was put on or taken off automatic elsewhere: the controls follow.
    private void Vm_AutoChanged(object? sender, EventArgs e) => SyncControls();
 
    private void Vm_LayoutChanged(object? sender, EventArgs e)
    {
        // Several changes in a row rebuild the world once.
        if (_worldWanted) return;
        _worldWanted = true;
        // Background priority lets a burst of layout edits finish before the world is rebuilt
        // once.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () => { _worldWanted = false; BuildWorld(); });
    }
 
    private void Vm_TrainsChanged(object? sender, EventArgs e)
    {
        BuildTrains();
        // The cab's train may have been removed. In that case it moves to the first train, or to
        // none when the layout has no trains.
        if (_train is null || !_vm.Layout.Trains.Contains(_train))
            Choose(_vm.Layout.Trains.FirstOrDefault());
    }
 
    private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // This only follows a change made elsewhere. The inequality ends the round trip started by
        // Choose.
        if (e.PropertyName == nameof(LayoutViewModel.ActiveTrain) && _vm.ActiveTrain != _train)
            Choose(_vm.ActiveTrain);
        if (e.PropertyName is nameof(LayoutViewModel.Night) or nameof(LayoutViewModel.WeatherLevel))
            ShowTimeOfDay();
    }
 
    private void Vm_Stepped(object? sender, EventArgs e)
    {
        UpdateFrame();
        UpdateWindshield();
        UpdateCabSteam();
        StepHula();
    }
 
    /// <summary>
    /// The falling weather sliding over the windscreen glass: rain streams back faster the
    /// faster the train goes, snow drifts down and sideways.
    /// </summary>
    private void UpdateWindshield()
    {
        var weather = _vm.Weather;
        var now = DateTime.Now;
        // Advanced off the wall clock, at most a tenth of a second a step.
        var dt = Math.Min(0.1, (now - _windshieldAt).TotalSeconds);
        _windshieldAt = now;
 
        // Below 0.02 intensity, or in clear weather, the layer is hidden. The time stamp above is
        // still updated, so the first visible step starts fresh.
        if (weather.Falling == WeatherKind.Clear || weather.Intensity < 0.02)
        {
            WindshieldWeather.Visibility = Visibility.Collapsed;
            return;
        }
        // The brush is rebuilt only when the kind of falling weather changes. The shared slide
        // transform keeps its offset across rebuilds.
        if (weather.Falling != _windshieldOf || WindshieldWeather.Fill == null)
        {
            _windshieldOf = weather.Falling;
            WindshieldWeather.Fill = new ImageBrush(WeatherTiles.For(weather.Falling))
            {
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, 281.6, 281.6),
                ViewportUnits = BrushMappingMode.Absolute,
                Transform = _windshieldSlide,
            };
        }
        WindshieldWeather.Visibility = Visibility.Visible;
        // Fainter in light weather.
        WindshieldWeather.Opacity = Math.Min(1, 0.3 + weather.Intensity * 0.6);
 
        // Rain travels back over the roof; snow drifts down and sideways with the wind.
        var speed = Math.Abs(_train?.Speed ?? 0);
        var side = 281.6;
        var snow = weather.Falling == WeatherKind.Snow;
        // The offset wraps at one tile, 281.6, so it never grows without bound. Because the brush
        // tiles, the wrap does not show. For example, rain at 100 moves 160 + 60 = 220 a second.
        _windshieldSlide.Y = (_windshieldSlide.Y + ((snow ? 30 + speed * 0.4 : 160 + speed * 0.6)) * dt) % side;
        // Snow drifts sideways on a slow sine of the clock, up to 8 a second. Rain slides against
        // the train's motion at a quarter of its speed.
        _windshieldSlide.X = (_windshieldSlide.X + ((snow ? Math.Sin(now.Ticks / 1e7) * 8 : -speed * 0.25)) * dt) % side;
    }

    /// <summary>
    /// Steam puffed from the engine's chimney up past the windshield, in time with its beat;
    /// none in a tunnel or without a steam engine.
    /// </summary>
    private void UpdateCabSteam()
    {
        _cabSteam ??= new SteamCloud(CabSteam) { Most = 60 };
        var now = DateTime.Now;
        var dt = Math.Min(0.1, (now - _cabSteamAt).TotalSeconds);
        _cabSteamAt = now;
        var w = Windshield.ActualWidth;
        var h = Windshield.ActualHeight;

        // Steam appears only for a train with a steam engine, in a windshield wider than 10, and
        // outside a tunnel. The cloud still steps below so existing puffs drift away.
        if (_train is not null && SteamBeat.EngineOf(_train) is { } engine && w > 10 && !InTunnel(engine))
        {
            var (puffs, strength, idle) = _cabBeat.Step(_train, dt);
            for (var i = 0; i < puffs; i++)
            {
                // The spread runs from -1 to 1, placing each puff up to 4% of the width either
                // side of the middle and giving it a sideways drift.
                var spread = (_cabSteamRandom.NextDouble() - 0.5) * 2;
                var from = new Point(w * (0.5 + spread * 0.04), h * 0.74);
                // Idle puffs rise a quarter of the height. Under way, puffs rise from 0.7 up to
                // 1.3 of the height, reaching the top at 80 speed.
                var rise = h * (idle ? 0.25 : 0.7 + Math.Min(1, Math.Abs(_train.Speed) / 80) * 0.6);
                var velocity = new Vector(spread * w * 0.12, -rise);
                if (idle)
                    _cabSteam.Add(from, velocity, w * 0.04, w * 0.12, 2.4, strength * 0.8);
                else
                    _cabSteam.Add(from, velocity, w * 0.06, w * (0.16 + 0.1 * strength), 1.4 + strength, strength);
            }
        }
        // The cloud steps every frame, even when nothing new was puffed, so old steam keeps rising
        // and fading.
        _cabSteam.Step(dt, new Vector(0, -h * 0.5));
    }

    private bool InTunnel(Car car)
    {
        var (at, _, feet, _) = car.Pose();
        return _vm.Layout.IsCovered(at, feet);
    }

    private void BuildWorld()
    {
        _world = Rendering.Scene3D.BuildWorld(_vm.Layout, _vm.Backdrop);
        // Both views share one world model. Only the visuals that hold it are per view.
        foreach (var view in new[] { _front, _rear })
        {
            view.World.Content = _world.Model;
            view.Shadows.Content = _world.Shadows;
            view.Cover.Content = _world.Cover;
            view.Horizon.Content = _world.Horizon;
            view.Haze.Content = _world.Haze;
        }
 
        // The turntables' bridges, one visual per table in each view, posed as they turn.
        _bridgeModel ??= Rendering.Scene3D.TurntableBridge();
        foreach (var view in new[] { _front, _rear })
        {
            // The old bridge visuals are removed before new ones are added, otherwise each rebuild
            // would leave a copy in the scene.
            foreach (var visual in view.BridgeVisuals) view.Port.Children.Remove(visual);
            view.BridgeVisuals.Clear();
            view.Bridges.Clear();
            foreach (var piece in _vm.Layout.Pieces.Where(p => p.Def.IsTurntable))
            {
                var transform = new MatrixTransform3D();
                var visual = new ModelVisual3D { Content = _bridgeModel, Transform = transform };
                view.Port.Children.Add(visual);
                view.BridgeVisuals.Add(visual);
                view.Bridges[piece] = transform;
            }
            // New visuals were added after the haze, so it goes back to the end.
            view.HazeLast();
        }
        ShowTimeOfDay();
    }
    private Model3DGroup ModelFor(CarKind kind)
    {
        // Each car kind's model is built once and shared by every car of that kind in both views.
        if (!_models.TryGetValue(kind, out var group)) _models[kind] = group = TrainModels.Build(kind);
        return group;
    }

    private readonly Dictionary<(CarKind kind, int way, int stretch), GeometryModel3D> _shadows = new();
    private readonly LinearGradientBrush _carShade = Scene3D.ShadowBrush();

    // The sheet of shadow under a car depends on which way it and the sun cast it, so its
    // shape is kept for the directions it gets used at: the whole circle, in sixty-fourths.
    private const int ShadowWays = 64;

    private GeometryModel3D ShadowFor(CarKind kind, Vector cast)
    {
        // The cast's bearing becomes one of 64 directions. Rounding can give -32 to 32, and C#'s %
        // keeps the sign, so a negative result is moved up by 64. For example, a cast of (0, -1)
        // has atan2 of -π/2, which gives -16 and then 48.
        var way = (int)Math.Round(Math.Atan2(cast.Y, cast.X) / (2 * Math.PI) * ShadowWays) % ShadowWays;
        if (way < 0) way += ShadowWays;

        // Math.Round rounds halves to even, so a cast 10 long gives 2.5, then 2, and an offset of
        // 8. Casts of similar length share one cached sheet.
        var stretch = (int)Math.Round(cast.Length / 4);  // in steps of four
        // The cache key is kind, direction and stretch, so each sheet is built once and reused by
        // every car of that kind. UpdateFrame compares sheets by reference, and only then is a
        // visual's content replaced.
        if (_shadows.TryGetValue((kind, way, stretch), out var shadow)) return shadow;

        // The sheet is built from the rounded direction and stretch, not the exact cast. Every
        // cast that shares a key then gets the same shape.
        var cos = Math.Cos(2 * Math.PI * way / ShadowWays);
        var sin = Math.Sin(2 * Math.PI * way / ShadowWays);
        var off = new Vector(cos, sin) * stretch * 4;

        // The car's footprint and the same moved along the cast: the hull of both is its shadow.
        var half = Car.LengthOf(kind) / 2;
        var beam = Car.WidthOf(kind) / 2;
        var corners = new[] { new System.Windows.Point(-half, -beam), new System.Windows.Point(half, -beam), new System.Windows.Point(half, beam), new System.Windows.Point(-half, beam) };
        var points = corners.Concat(corners.Select(c => c + off)).ToList();

        var mesh = new MeshBuilder();
        Scene3D.ShadowShape(mesh, Scene3D.Hull(points), 0);
 
        // The brush is shared, so ShowTimeOfDay can fade every car's shadow at once through
        // _carShade.Opacity.
        return _shadows[(kind, way, stretch)] = new GeometryModel3D(mesh.Mesh(), new DiffuseMaterial(_carShade));
    }

    private void BuildTrains()
    {
        foreach (var view in new[] { _front, _rear })
        {
            // Car and shadow visuals are both listed in CarVisuals, so this one loop clears both
            // on a rebuild.
            foreach (var visual in view.CarVisuals) view.Port.Children.Remove(visual);
            view.CarVisuals.Clear();
            view.Cars.Clear();
            foreach (var train in _vm.Layout.Trains)
                foreach (var car in train.Cars)
                {
                    var transform = new MatrixTransform3D();
                    var visual = new ModelVisual3D { Content = ModelFor(car.Kind), Transform = transform };
                    view.Port.Children.Add(visual);
                    view.CarVisuals.Add(visual);
                    view.Cars[car] = transform;
                }

            // Each car's shadow, its sheet chosen as the car is posed.
            view.CarShadows.Clear();
            foreach (var car in _vm.Layout.Trains.SelectMany(t => t.Cars))
            {
                var transform = new MatrixTransform3D();
                // The shadow's content is left empty here. UpdateFrame picks the sheet when it
                // poses the car.
                var visual = new ModelVisual3D { Transform = transform };
                view.Port.Children.Add(visual);
                view.CarVisuals.Add(visual);
                view.CarShadows[car] = (visual, transform);
            }
            view.HazeLast();
        }

        TrainPicker.ItemsSource = _vm.Layout.Trains.ToList();
        // The item list was just replaced, so the selection is set again. A train that is no
        // longer in the list leaves nothing selected.
        TrainPicker.SelectedItem = _train;
        UpdateFrame();
    }

    private void Choose(Train? train)
    {
        _train = train;
        // Setting ActiveTrain raises PropertyChanged, which comes back to Vm_PropertyChanged.
        // _train is already set by then, so that handler sees no difference and does not call
        // Choose again.
        if (train is not null && _vm.ActiveTrain != train) _vm.ActiveTrain = train; // the cab's train becomes the chosen one
        TrainPicker.SelectedItem = train;
        Title = train is null ? "LocoSim Engineer" : $"LocoSim Engineer · {train.Name}";
        SyncControls();
        DrawDial();
        DrawCab();
        _switchAhead = null;
        _nextSwitchCheck = DateTime.MinValue; // and look at once, not a fifth of a second from now
        UpdateFrame();
    }

    private void TrainPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (TrainPicker.SelectedItem is Train train && train != _train) Choose(train);
    }

    /// <summary>
    /// A pose from layout coordinates: heading in degrees on the ground plane, pitch in degrees,
    /// the layout's Y becoming the scene's Z. The basis is built right-handed.
    /// </summary>
    private static Matrix3D Pose(System.Windows.Point center, double heading, double height, double pitch)
    {
        // Pose makes the local X axis run along the heading, tilted by the pitch; local Y point up
        // through the roof; local Z run level alongside. For heading 0 and pitch 0 this gives
        // X=(1,0,0), Y=(0,1,0), Z=(0,0,1), which is the identity rotation.
        var forward = Geo.Rad(heading);
        var nose = Geo.Rad(pitch);

        var x = new Vector3D(Math.Cos(forward) * Math.Cos(nose), Math.Sin(nose), Math.Sin(forward) * Math.Cos(nose));
        // The alongside axis is taken from the forward vector's ground components only, so it
        // stays horizontal on a grade. Normalising afterwards undoes the cos(pitch) shrink.
        var right = new Vector3D(-x.Z, 0, x.X);          // the alongside, level however the car is pitched
        right.Normalize();
        var y = Vector3D.CrossProduct(right, x);         // straight up through the roof

        // WPF matrices are row vectors, so each row is one axis of the car and the last row is its
        // place. The layout's Y goes into the scene's Z here.
        return new Matrix3D(
            x.X, x.Y, x.Z, 0,
            y.X, y.Y, y.Z, 0,
            right.X, right.Y, right.Z, 0,
            center.X, height, center.Y, 1);
    }

    private void UpdateFrame()
    {
        // Every car of every train, in both views.
        foreach (var train in _vm.Layout.Trains)
            foreach (var car in train.Cars)
            {
                var (at, heading, feet, pitch) = car.Pose();
                var rail = Scene3D.RailTop(car.Front.Piece.Style);
                var pose = Pose(at, heading, feet + rail, pitch);
                if (_front.Cars.TryGetValue(car, out var front)) front.Matrix = pose;
                if (_rear.Cars.TryGetValue(car, out var rear)) rear.Matrix = pose;

                // The shadow under it: on the ground for a monorail, just over the track
                // otherwise, cast away from the sun by the car's height over it.
                var monorail = car.Front.Piece.Style == TrackStyle.Monorail;
                // A monorail car's shadow falls on the ground under the beam. Road vehicles'
                // shadows sit 0.55 above the track and other cars' 1.9 above, just over the rails.
                var lift = monorail ? _vm.Layout.GroundHeight(at) + 0.2 : Layout.IsRoad(car.Front.Piece.Style) ? feet + 0.55 : feet + 1.9;
                // The shadow's length grows with the car's height above where the sheet lies. The
                // 10 is added on top of that gap.
                var drop = feet + rail + 10 - lift;
                var sun = Rendering.Scene3D.SunDirection;
                var cast = new Vector(sun.X, sun.Z) * drop;
                var a = Geo.Rad(heading);
                // This turns the world cast by minus the car's heading, into the car's own frame.
                // Pose then turns the sheet back by the heading, so the shadow lands away from the
                // sun however the car faces.
                var direction = new Vector(cast.X * Math.Cos(a) + cast.Y * Math.Sin(a), -cast.X * Math.Sin(a) + cast.Y * Math.Cos(a));
                var shadow = ShadowFor(car.Kind, direction);
                foreach (var view in new[] { _front, _rear })
                {
                    if (!view.CarShadows.TryGetValue(car, out var sheet)) continue;

                    if (!ReferenceEquals(sheet.visual.Content, shadow)) sheet.visual.Content = shadow;
                    // A monorail shadow lies flat on the ground. Other shadows tilt with the car's
                    // pitch.
                    sheet.transform.Matrix = Pose(at, heading, lift, monorail ? 0 : pitch);
                }
            }

        // The planes and helicopters, in both views.
        PosePlanes();
        
        // The turntables' bridges, turned to the stall each is set to.
        foreach (var view in new[] { _front, _rear })
            foreach (var (piece, bridge) in view.Bridges)
            {
                // The table's state is taken modulo its connector count, so the bridge always lies
                // along one of the stalls.
                var (at, heading, feet) = piece.Sample(piece.SwitchState % piece.Def.Connectors.Count, TrackCatalog.TurntableRadius);
                bridge.Matrix = Pose(at, heading, feet, 0);
            }
 
        // Everything above poses the whole scene, even with no train chosen. Only the cameras and
        // the readouts need a train.
        if (_train is null || !_vm.Layout.Trains.Contains(_train)) return;
 
        // The eye's height over the rail, by the kind of cab.
        var eyeHeight = _train.Kind switch
        {
            TrainKind.Steam => 21.0,
            TrainKind.Diesel => 17,
            TrainKind.Tram => 13,
            TrainKind.Trolley or TrainKind.Subway => 14,
            TrainKind.HighSpeed => 12,
            _ => 11,
        };

        var ahead = _train.End(1);
        Aim(_front.Camera, ahead, eyeHeight, lead: 1.5);

        // The headlight's beam, from a little below the eye, along the look and dipped.
        _front.Headlight.Position = _front.Camera.Position - new Vector3D(0, eyeHeight * 0.55, 0);
        var look = _front.Camera.LookDirection;
        look.Normalize();
        _front.Headlight.Direction = look + new Vector3D(0, -0.08, 0);

        var behind = _train.End(-1);
        Aim(_rear.Camera, behind, 15, lead: 1.5);

        // Each haze follows its camera over the ground.
        foreach (var view in new[] { _front, _rear })
        {
            view.HazeAt.OffsetX = view.Camera.Position.X;
            view.HazeAt.OffsetZ = view.Camera.Position.Z;
        }

        var mph = _train.ScaleMph;
        SpeedText.Text = mph.ToString("0");
        // The needle starts pointing up, and -135° swings it to the dial's zero tick. For example,
        // with a top speed of 100, 50 mph gives 0° (straight up) and 100 mph gives 135°. Speeds
        // above the top are held at the last tick.
        _needleTurn.Angle = -135 + 270 * Math.Min(1, mph / _train.MaxMph);

        // A throttle or brake set elsewhere moves the controls.
        if (Math.Abs(ThrottleSlider.Value - _train.Throttle) > 0.001 ||
            Math.Abs(BrakeSlider.Value - _train.Brake) > 0.001)
            SyncControls();

        // Where on the layout this train is.
        var (atPoint, _, heightAhead) = ahead.Sample();
        // A height is given as a level number in steps of 34, rounded. For example, 68 is level 2
        // and 50 rounds to level 1.
        var level = Levels.Name((int)Math.Round(heightAhead / Levels.Height));
        var layout = _vm.Layout;
        // Checks run in this order: covered first, then raised over water, then any other raised
        // place, then plain ground. A raised spot over water therefore reads as crossing the
        // water, not as a bridge.
        var where = layout.IsCovered(atPoint, heightAhead) ? "In a tunnel"
            : layout.IsWater(atPoint) && layout.IsRaised(atPoint, heightAhead) ? "Crossing the water"
            : layout.IsRaised(atPoint, heightAhead) ? "On a bridge, " + level.ToLowerInvariant() + " level"
            : level + " level";
        // Then the timetable, the freight, the passengers and the orders, where they apply.
        WhereText.Text = $"{_train.Name} · {where}{TimetableNote(_train)}{FreightNote(_train)}{PassengerNote(_train)}{OrdersNote(_train)}";

        // Why the train is stopped, or what an automatic train is doing.
        var stopped = _train.Stopped ?? (_train.Auto ? _train.Doing : null);
        StoppedBadge.Visibility = stopped is null ? Visibility.Collapsed : Visibility.Visible;
        StoppedText.Text = stopped ?? "";
 
        // The signal and the switch ahead are looked up five times a second, not every frame.
        if (DateTime.Now >= _nextSwitchCheck)
        {
            _nextSwitchCheck = DateTime.Now.AddSeconds(0.2);
            UpdateSwitchAhead();
        }
    }

    /// <summary>The train's orders, where it has calls to make.</summary>
    private string OrdersNote(Train train) => train.CallsAt == null || !train.Powered ? "" : " · " + _vm.OrdersOf(train);
    private static string PassengerNote(Train train) =>
        train.Role != TrainRole.Passenger || !train.Powered || Passengers.Seats(train) <= 0 ? ""
        : $" · passengers {train.Riders.Values.Sum()}/{Passengers.Seats(train)}";

    private static string FreightNote(Train train) =>
        train.Role != TrainRole.Goods || !train.Powered ? ""
        : train.Cars.All(c => c.Kind != CarKind.Boxcar) ? " · no wagons" : " · wagons: " + Freight.Manifest(train);

    private string TimetableNote(Train train)
    {
        if (!_vm.TimetableOn || !train.Powered || train.Role != TrainRole.Passenger) return "";
        if (_vm.Timetable.NextFor(train) is not { } next) return " · timetable being drawn up";
        var late = _vm.Timetable.Late(train) ?? 0;
        return $" · due away {Timetable.Clock(next.Item1)}, {(late <= 2 ? "on time" : $"{late:0} min late")}";
    }

    /// <summary>Put a camera over one end of a train, looking down the track ahead of that end.</summary>
    private static void Aim(PerspectiveCamera camera, TrackCursor at, double eye, double lead)
    {
        var (center, heading, height) = at.Sample();
        var rail = Scene3D.RailTop(at.Piece.Style);
        var eyePoint = Scene3D.P(center + Geo.Dir(heading) * lead, height + rail + eye);

        var further = at;
        Point3D target;
        // Move reports false at the end of the track. In that case the camera looks 60 units
        // straight ahead, level, instead.
        if (further.Move(60)) // a little way down the track, a bit below the eye's height over it
        {
            var (far, _, farHeight) = further.Sample();
            // The target sits at 0.85 of the eye height, so the view tips slightly down the line.
            target = Scene3D.P(far, farHeight + rail + eye * 0.85);
        }
        else // the end of track: look straight on
        {
            target = eyePoint + new Vector3D(Math.Cos(Geo.Rad(heading)), 0, Math.Sin(Geo.Rad(heading))) * 60;
        }

        camera.Position = eyePoint;
        var look = target - eyePoint;
        // When the eye and the target meet, the last direction is kept rather than setting a zero
        // vector, which has no direction.
        if (look.Length > 0.01) camera.LookDirection = look; // a zero look has no direction
    }

    /// <summary>Which end the train is heading for: the reverser's way, or, in neutral, the way it rolls.</summary>
    private int Travel => _train is null ? 1 : _train.Reverser != 0 ? _train.Reverser : _train.Speed < 0 ? -1 : 1;

    private void UpdateSwitchAhead()
    {
        if (_train is null) return;

        // The nearest signal and the nearest facing switch, from the end the train is heading for.
        var end = _train.End(Travel);
        if (_vm.Signalling.SignalAhead(end, 3000) is { } signal)
        {
            SignalText.Text = $"Signal in {signal.Item2 * 0.73:0} ft: {signal.Item3.ToString().ToLowerInvariant()}";
            SignalLamp.Fill = signal.Item3 switch
            {
                Aspect.Red => Brushes.Red,
                Aspect.Yellow => Brushes.Gold,
                _ => Brushes.LimeGreen,
            };
        }
        else
        {
            SignalText.Text = "No signal ahead";
            SignalLamp.Fill = Brushes.DimGray;
        }

        // This is kept even when the train is on a turntable, but the turntable text below takes
        // its place.
        _switchAhead = end.NextFacingSwitch(1, 1600);
        // On a turntable: T turns it, whatever points lie ahead.
        if (Turntables.Under(_train) is {} under)
        {
            SwitchText.Text = under.Turning ? "On the turntable: turning" : "On the turntable: T turns it round";
            ThrowButton.IsEnabled = !under.Turning;
            return;
        }

        if (_switchAhead is { piece: { } piece, feet: var feet })
        {
            SwitchText.Text = $"{piece.Def.Name} in {feet * 0.73:0} ft, set {RoadName(piece)}" + (Travel < 0 ? " (behind)" : "");
            // A switch with a train on it cannot be thrown from here.
            ThrowButton.IsEnabled = _vm.Layout.TrainOn(piece) is null;
        }
        else
        {
            SwitchText.Text = "No switch ahead";
            ThrowButton.IsEnabled = false;
        }
    }

    private static string RoadName(PlacedTrack piece)
    {
        string[] roads = piece.Def.Id switch
        {
            "turnout-r" => new[] { "straight", "to turn right" },
            "turnout-l" => new[] { "straight", "to turn left" },
            "wye" => new[] { "right", "left" },
            "threeway" => new[] { "straight", "right", "left" },
            _ => new[] { "one way", "the other" },
        };
        // SwitchState is taken modulo the number of names, so a state beyond the list wraps round
        // instead of going out of range.
        return roads[piece.SwitchState % roads.Length];
    }

    private void Throw_Click(object sender, RoutedEventArgs e) => ThrowAhead();

    /// <summary>
    /// The T key: on a turntable, turn it half way round; otherwise throw the switch ahead.
    /// </summary>
    private void ThrowAhead()
    {
        if (_train is not null && Turntables.Under(_train) is { } table)
        {
            // The takeover happens before the turn, so automatic running cannot fight the manual
            // turn.
            TakeOver(); // turning the table by hand takes the train off automatic
            // Half the stalls is half a turn, which is the train's way back. The readout is
            // refreshed only when the turn started.
            if (_vm.TurnTable(table, Turntables.Stalls(table) / 2)) UpdateSwitchAhead();
            return;
        }
        // The readout is refreshed only when the throw was accepted.
        if (_switchAhead is { piece: { } piece } && _vm.ThrowSwitch(piece))
            UpdateSwitchAhead();
    }

    private void SyncControls()
    {
        // The flag must be raised before any slider Value is set. Otherwise the ValueChanged
        // handlers would call TakeOver and write the values straight back to the train.
        _syncing = true;
        var enabled = _train is not null;
        BrakeSlider.IsEnabled = AutoButton.IsEnabled = enabled;
        ThrottleSlider.IsEnabled = enabled;
        AutoButton.IsChecked = _train?.Auto ?? false;
        if (_train is not null)
        {
            ThrottleSlider.Value = _train.Throttle;
            BrakeSlider.Value = _train.Brake;
            ForwardButton.IsChecked = _train.Reverser > 0;
            NeutralButton.IsChecked = _train.Reverser == 0;
            ReverseButton.IsChecked = _train.Reverser < 0;
        }
        ThrottleText.Text = $"{ThrottleSlider.Value * 100:0}%";
        BrakeText.Text = $"{BrakeSlider.Value * 100:0}%";
        // Cleared only at the end, after every control is set.
        _syncing = false;
    }

    private void Throttle_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // ValueChanged can fire while InitializeComponent is still building the window, before
        // ThrottleText exists.
        if (ThrottleText is null) return; // raised while loading, before the text exists
        ThrottleText.Text = $"{e.NewValue * 100:0}%";
        // A programmatic update from SyncControls stops here, after the percentage text is
        // refreshed.
        if (_syncing || _train is null) return;
        TakeOver();
        _train.Throttle = e.NewValue;
    }

    private void Brake_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // ValueChanged can fire while InitializeComponent is still building the window, before
        // BrakeText exists.
        if (BrakeText is null) return; // raised while loading, before the text exists
        BrakeText.Text = $"{e.NewValue * 100:0}%";
        // As with the throttle, a programmatic update refreshes the text but leaves the train
        // alone.
        if (_syncing || _train is null) return;
        TakeOver();
        _train.Brake = e.NewValue;
    }

    private void Reverser_Click(object sender, RoutedEventArgs e)
    {
        if (_train is null) return;
        TakeOver();
        _train.Reverser = int.Parse((string)((FrameworkElement)sender).Tag);
        // The next check happens at once, because the road ahead is now looked up from the other
        // end of the train.
        _nextSwitchCheck = DateTime.MinValue; // the road ahead may now be at the other end
    }

    /// <summary>Reverse, forward or neutral, from the keys.</summary>
    private void SetReverser(int value)
    {
        if (_train is null) return;
        TakeOver();
        _train.Reverser = value;
        SyncControls();
        _nextSwitchCheck = DateTime.MinValue;
    }

    private void Uncouple_Click(object sender, RoutedEventArgs e) => Uncouple();

    /// <summary>
    /// Leaves the last car behind; when that can't be done, the reason shows in the badge.
    /// </summary>
    private void Uncouple()
    {
        if (_train is null) return;
        if (!_vm.UncoupleLast(_train, 1)) StoppedText.Text = _vm.Status;
    }

    private void Auto_Click(object sender, RoutedEventArgs e)
    {
        // The button's checked state has already flipped by the time Click fires, so it gives the
        // new state.
        if (_train is not null) _vm.SetAuto(_train, AutoButton.IsChecked == true);
    }

    /// <summary>Touching the controls of an automatic train takes it off automatic.</summary>
    private void TakeOver()
    {
        if (_train is not null && _train.Auto) _vm.SetAuto(_train, false);
    }

    private void Whistle_Click(object sender, RoutedEventArgs e) => Whistle();
    private void Whistle()
    {
        if (_train is not null) Services.Sounds.Whistle(_train.Kind);
    }

    private void Bell_Click(object sender, RoutedEventArgs e) => Services.Sounds.Bell();

    private void Emergency_Click(object sender, RoutedEventArgs e) => Emergency();
    private void Emergency()
    {
        if (_train is null) return;
        TakeOver();
        // The throttle is shut and the brake applied fully. SyncControls then moves the sliders
        // under the _syncing guard, so no second takeover happens.
        _train.Throttle = 0;
        _train.Brake = 1;
        SyncControls();
    }

    // From either of the screens, so whichever camera is watching, the levers are there.
    private void OnKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // While the train picker has focus, the arrow keys pick a train, so none of these keys
        // drive.
        if (_train is null || System.Windows.Input.Keyboard.FocusedElement is ComboBox) return; // choosing a train, not driving one
        switch (e.Key)
        {
            // Throttle steps of 0.1 and brake steps of 0.2 are held to 0 to 1, the sliders' range.
            case System.Windows.Input.Key.Up: TakeOver(); _train.Throttle = Math.Min(1, _train.Throttle + 0.1); break;
            case System.Windows.Input.Key.Down: TakeOver(); _train.Throttle = Math.Max(0, _train.Throttle - 0.1); break;
            case System.Windows.Input.Key.PageDown: TakeOver(); _train.Brake = Math.Min(1, _train.Brake + 0.2); break;
            case System.Windows.Input.Key.PageUp: TakeOver(); _train.Brake = Math.Max(0, _train.Brake - 0.2); break;
            case System.Windows.Input.Key.A: _vm.SetAuto(_train, !_train.Auto); break;
            case System.Windows.Input.Key.F: SetReverser(1); break;
            case System.Windows.Input.Key.R: SetReverser(-1); break;
            case System.Windows.Input.Key.N: SetReverser(0); break;
            case System.Windows.Input.Key.T: ThrowAhead(); break;
            case System.Windows.Input.Key.U: Uncouple(); break;
            case System.Windows.Input.Key.Space: Whistle(); break;
            case System.Windows.Input.Key.B: Services.Sounds.Bell(); break;
            case System.Windows.Input.Key.E: Emergency(); break;
            case System.Windows.Input.Key.H: if (Owner is LayoutWindow owner) owner.ToggleEngineer(); break;
            case System.Windows.Input.Key.F1: if (Owner is LayoutWindow main) main.ShowHelp(); break;
            case System.Windows.Input.Key.F11: ToggleExpand(); break;
            // Any other key is left unhandled, so it reaches the rest of the window.
            default: return;
        }

        // The controls are refreshed after every handled key, because the keys write to the train
        // directly.
        SyncControls();
        e.Handled = true;
    }

    /// <summary>
    /// The speedometer: a round face, ticks up to the train's top speed with a figure on every
    /// other one, the needle, and its hub.
    /// </summary>
    private void DrawDial()
    {
        Dial.Children.Clear();
        var center = new Point(85, 85);
        Dial.Children.Add(new Ellipse
        {
            Width = 166,
            Height = 166,
            Fill = new SolidColorBrush(Color.FromRgb(18, 22, 25)),
            Stroke = new SolidColorBrush(Color.FromRgb(217, 182, 92)),
            StrokeThickness = 2.5,
        });
        Canvas.SetLeft(Dial.Children[0], 2);
        Canvas.SetTop(Dial.Children[0], 2);

        // With no train, the dial is drawn to 100.
        var top = _train?.MaxMph ?? 100;
        // The step is 5, 10 or 25 mph for slow, middling and fast trains. For example, a top of
        // 100 gives ticks every 10 mph and a figure every 20.
        double step = top > 150 ? 25 : top > 80 ? 10 : 5;
        // The 0.01 slack keeps the top tick from being lost to floating-point accumulation.
        for (double mph = 0; mph <= top + 0.01; mph += step)
        {
            // The ticks run over 270°, from -225° at zero to +45° at the top, in screen
            // coordinates with Y down. This matches the needle's -135 + 270·fraction, counted from
            // straight up.
            var angle = Geo.Rad(-225 + 270 * mph / top);
            // A major tick is one that falls on an even multiple of the step.
            var major = Math.Abs(mph % (step * 2)) < 0.01;
            var dir = new Vector(Math.Cos(angle), Math.Sin(angle));
            Dial.Children.Add(new Line
            {
                X1 = center.X + dir.X * (major ? 62 : 68),
                Y1 = center.Y + dir.Y * (major ? 62 : 68),
                X2 = center.X + dir.X * 76,
                Y2 = center.Y + dir.Y * 76,
                Stroke = Brushes.WhiteSmoke,
                StrokeThickness = major ? 2 : 1,
            });
            if (!major) continue;

            var label = new TextBlock { Text = mph.ToString("0"), Foreground = Brushes.WhiteSmoke, FontSize = 10 };
            label.Measure(new Size(100, 100));
            Canvas.SetLeft(label, center.X + dir.X * 50 - label.DesiredSize.Width / 2);
            Canvas.SetTop(label, center.Y + dir.Y * 50 - label.DesiredSize.Height / 2);
            Dial.Children.Add(label);
        }

        _needle.X1 = center.X;
        _needle.Y1 = center.Y;
        _needle.X2 = center.X;
        _needle.Y2 = center.Y - 66;
        // The needle is added after the ticks so it draws over them. The hub is added last so it
        // covers the needle's pivot.
        Dial.Children.Add(_needle);

        var hub = new Ellipse { Width = 12, Height = 12, Fill = new SolidColorBrush(Color.FromRgb(217, 182, 92)) };
        Canvas.SetLeft(hub, center.X - 6);
        Canvas.SetTop(hub, center.Y - 6);
        Dial.Children.Add(hub);
    }

    /// <summary>
    /// The cab's frame around the windshield, drawn for each kind of train, and the figure on its dashboard.
    /// </summary>
    private void DrawCab()
    {
        CabFrame.Children.Clear();
        var w = Windshield.ActualWidth;
        var h = Windshield.ActualHeight;
        // Below 10 pixels, or with no train, the frame stays empty. The figure is not drawn
        // either, so StepHula keeps posing the old transforms.
        if (w < 10 || h < 10 || _train is null) return;

        var frame = new SolidColorBrush(Color.FromRgb(20, 22, 24));
        // Corners are rounded by 5% of the height, held to 12..28.
        var round = Math.Clamp(h * 0.05, 12, 28);
        var top = _train.Kind switch
        {
            TrainKind.Steam => 0.07, TrainKind.Diesel => 0.08, TrainKind.Tram => 0.05,
            TrainKind.Trolley => 0.10, TrainKind.Subway => 0.09, TrainKind.HighSpeed => 0.10, _ => 0.04,
        } * h;
        // The notes start below the cab's upper frame, which is a share of the height that depends
        // on the cab type.
        CabNotes.Margin = new Thickness(14, top + 8, 14, 14);

        switch (_train.Kind)
        {
            case TrainKind.Steam: // the boiler's back rising under the window, gauge bands, two lever bosses
                Hole(new Rect(w * 0.09, h * 0.07, w * 0.82, h * 0.83), w, h, round, frame);
                // The boiler's centre sits below the window's bottom edge, so only its top shows
                // as an arch.
                var arch = new EllipseGeometry(new Point(w / 2, h * 1.08), w * 0.2, h * 0.36);
                var boiler = new RadialGradientBrush(Color.FromRgb(70, 72, 76), Color.FromRgb(16, 16, 18)) { GradientOrigin = new Point(0.4, 0.2) };
                Part(arch, boiler, null, 0);
                foreach (var at in new[] { 0.82, 0.9 })                                           // brass bands across the boiler
                    Part(Geometry.Combine(new RectangleGeometry(new Rect(w * 0.3, h * at, w * 0.4, h * 0.012)), arch,
                            GeometryCombineMode.Intersect, null),
                        new SolidColorBrush(Color.FromRgb(201, 161, 74)), null, 0);
                Part(new RectangleGeometry(new Rect(0, h * 0.9, w, h * 0.1)), frame, null, 0);   // window-base shadow
                foreach (var at in new[] { 0.18, 0.82 })
                    Part(new EllipseGeometry(new Point(w * at, h * 0.86), h * 0.07, h * 0.07),     // lever bosses
                        new SolidColorBrush(Color.FromRgb(236, 228, 205)), new SolidColorBrush(Color.FromRgb(201, 161, 74)), 4);
                break;
            case TrainKind.Tram: // one wide window, a desk, a display and a knob
                Hole(new Rect(w * 0.03, h * 0.05, w * 0.94, h * 0.77), w, h, round, frame);
                Part(new RectangleGeometry(new Rect(0, h * 0.82, w, h * 0.18)),
                    new LinearGradientBrush(Color.FromRgb(70, 76, 84), Color.FromRgb(30, 33, 38), 90), null, 0);
                Part(new RectangleGeometry(new Rect(w * 0.4, h * 0.86, w * 0.12, h * 0.08), 4, 4),   // display
                    new SolidColorBrush(Color.FromRgb(20, 50, 90)), new SolidColorBrush(Color.FromRgb(80, 150, 230)), 1);
                Part(new EllipseGeometry(new Point(w * 0.25, h * 0.9), h * 0.03, h * 0.03), new SolidColorBrush(Color.FromRgb(40, 44, 50)),
                    new SolidColorBrush(Color.FromRgb(140, 146, 152)), 2);
                break;
            case TrainKind.Trolley: // three windows in a wooden front, a brake wheel and a controller
                var windows = new GeometryGroup();
                foreach (var (at, end) in new[] { (0.05, 0.27), (0.3, 0.7), (0.73, 0.95) })
                    windows.Children.Add(new RectangleGeometry(new Rect(w * at, h * 0.1, w * (end - at), h * 0.62), round * 0.5, round * 0.5));
                // The wooden front is the whole screen minus the three window openings.
                Part(Geometry.Combine(new RectangleGeometry(new Rect(0, 0, w, h)), windows, GeometryCombineMode.Exclude, null),
                    new SolidColorBrush(Color.FromRgb(92, 58, 34)), null, 0);
                Part(new RectangleGeometry(new Rect(0, h * 0.78, w, h * 0.22)),
                    new LinearGradientBrush(Color.FromRgb(120, 78, 44), Color.FromRgb(70, 44, 24), 90), null, 0);
                Part(new EllipseGeometry(new Point(w * 0.3, h * 0.88), h * 0.07, h * 0.07), new RadialGradientBrush(Color.FromRgb(240, 200, 110), Color.FromRgb(150, 110, 40)),
                    new SolidColorBrush(Color.FromRgb(90, 64, 20)), 2);
                Part(new LineGeometry(new Point(w * 0.3, h * 0.88), new Point(w * 0.3 + h * 0.09, h * 0.8)), Brushes.Transparent, new SolidColorBrush(Color.FromRgb(40, 30, 20)), 4); // brake wheel lever
                Part(new LineGeometry(new Point(w * 0.82, h * 0.95), new Point(w * 0.82, h * 0.8)), Brushes.Transparent,new SolidColorBrush(Color.FromRgb(200, 160, 80)), 5); // controller handle
                break;
            case TrainKind.Diesel: // two windows split by a pillar; cream buttons, indicator lights
                var panes = Geometry.Combine(
                    new RectangleGeometry(new Rect(w * 0.06, h * 0.08, w * 0.425, h * 0.72), round, round),
                    new RectangleGeometry(new Rect(w * 0.515, h * 0.08, w * 0.425, h * 0.72), round, round), GeometryCombineMode.Union, null);
                Part(Geometry.Combine(new RectangleGeometry(new Rect(0, 0, w, h)), panes, GeometryCombineMode.Exclude, null), frame, null, 0);
                Part(new RectangleGeometry(new Rect(0, h * 0.8, w, h * 0.2)),
                    new LinearGradientBrush(Color.FromRgb(52, 58, 54), Color.FromRgb(24, 27, 25), 90), null, 0);
                foreach (var at in new[] { 0.2, 0.34 })
                    Part(new EllipseGeometry(new Point(w * at, h * 0.885), h * 0.055, h * 0.055),
                        new SolidColorBrush(Color.FromRgb(236, 232, 220)), new SolidColorBrush(Color.FromRgb(150, 156, 162)), 3);
                foreach (var (at, color) in new[] { (0.46, Color.FromRgb(60, 200, 90)), (0.50, Color.FromRgb(240, 180, 40)), (0.54, Color.FromRgb(220, 60, 50)) })
                    Part(new EllipseGeometry(new Point(w * at, h * 0.9), h * 0.016, h * 0.016), new SolidColorBrush(color), null, 0);
                break;
            case TrainKind.Subway: // three windows, a brake handle and a screen
                var pane = new GeometryGroup();
                foreach (var (x, end) in new[] { (0.05, 0.52), (0.56, 0.7), (0.74, 0.95) })
                    pane.Children.Add(new RectangleGeometry(new Rect(w * x, h * 0.09, w * (end - x), h * 0.66), round * 0.6, round * 0.6));
                Part(Geometry.Combine(new RectangleGeometry(new Rect(0, 0, w, h)), pane, GeometryCombineMode.Exclude, null),
                    new SolidColorBrush(Color.FromRgb(46, 50, 56)), null, 0);
                Part(new RectangleGeometry(new Rect(0, h * 0.8, w, h * 0.2)),
                    new LinearGradientBrush(Color.FromRgb(92, 98, 106), Color.FromRgb(40, 44, 50), 90), null, 0);
                Part(new RectangleGeometry(new Rect(w * 0.14, h * 0.79, w * 0.04, h * 0.07), 3, 3), new SolidColorBrush(Color.FromRgb(24, 26, 30)),
                    null, 0);
                Part(new EllipseGeometry(new Point(w * 0.16, h * 0.79), h * 0.025, h * 0.025), new SolidColorBrush(Color.FromRgb(200, 32, 44)),
                    null, 0);
                Part(new RectangleGeometry(new Rect(w * 0.4, h * 0.85, w * 0.13, h * 0.08), 4, 4), new SolidColorBrush(Color.FromRgb(16, 32, 28)),
                    new SolidColorBrush(Color.FromRgb(70, 200, 140)), 1);
                break;
            case TrainKind.HighSpeed: // one wide window under a curved brow, over a curved desk
                var brow = new PathGeometry();
                var arc = new PathFigure { StartPoint = new Point(0, 0), IsClosed = true };
                arc.Segments.Add(new LineSegment(new Point(w, 0), true));
                arc.Segments.Add(new LineSegment(new Point(w, h * 0.06), true));
                arc.Segments.Add(new QuadraticBezierSegment(new Point(w / 2, h * 0.14), new Point(0, h * 0.06), true));
                // The frame is cut first. The brow and the side posts are then drawn over it.
                Hole(new Rect(w * 0.05, h * 0.06, w * 0.9, h * 0.78), w, h, round, frame);
                brow.Figures.Add(arc);
                Part(brow, frame, null, 0);
                Part(new RectangleGeometry(new Rect(0, 0, w * 0.05, h)), frame, null, 0);
                Part(new RectangleGeometry(new Rect(w * 0.95, 0, w * 0.05, h)), frame, null, 0);
                var rail = new PathGeometry();
                var sweep = new PathFigure { StartPoint = new Point(0, h), IsClosed = true };
                sweep.Segments.Add(new LineSegment(new Point(0, h * 0.84), true));
                sweep.Segments.Add(new QuadraticBezierSegment(new Point(w / 2, h * 0.74), new Point(w, h * 0.84), true));
                sweep.Segments.Add(new LineSegment(new Point(w, h), true));
                rail.Figures.Add(sweep);
                Part(rail, new LinearGradientBrush(Color.FromRgb(40, 44, 50), Color.FromRgb(14, 16, 18), 90), null, 0);
                foreach (var at in new[] { 0.3, 0.62 })                                          // two screens on the desk
                    Part(new RectangleGeometry(new Rect(w * at, h * 0.86, w * 0.08, h * 0.07), 4, 4),
                        new SolidColorBrush(Color.FromRgb(20, 70, 120)), new SolidColorBrush(Color.FromRgb(60, 140, 220)), 1);
                break;
            default: // three windows split by two pillars, a teal desk with a screen
                Hole(new Rect(0, h * 0.04, w, h * 0.86), w, h, round, frame);
                Part(new RectangleGeometry(new Rect(w * 0.32, 0, w * 0.012, h * 0.9)), frame, null, 0);
                Part(new RectangleGeometry(new Rect(w * 0.668, 0, w * 0.012, h * 0.9)), frame, null, 0);
                Part(new RectangleGeometry(new Rect(0, h * 0.9, w, h * 0.1)),
                    new SolidColorBrush(Color.FromRgb(18, 104, 107)), null, 0);
                Part(new RectangleGeometry(new Rect(w * 0.44, h * 0.92, w * 0.12, h * 0.05), 4, 4),
                    new SolidColorBrush(Color.FromRgb(16, 40, 44)), new SolidColorBrush(Color.FromRgb(31, 162, 166)), 1);
                break;
        }

        BuildHula(w, h, _train.Kind);
    }

    /// <summary>One shape of the cab's frame.</summary>
    private void Part(Geometry g, Brush fill, Brush? stroke = null, double thickness = 0) =>
        CabFrame.Children.Add(new Path { Data = g, Fill = fill, Stroke = stroke, StrokeThickness = thickness });

    /// <summary>
    /// The frame around one window: everything but the glass.
    /// </summary>
    private void Hole(Rect glass, double w, double h, double round, Brush frame) =>
        Part(Geometry.Combine(new RectangleGeometry(new Rect(0, 0, w, h)), new RectangleGeometry(glass, round, round), GeometryCombineMode.Exclude, null),
            frame, null, 0);

    /// <summary>Clips a screen to a rounded rectangle of its size.</summary>
    private static void RoundCorners(FrameworkElement screen, double radius) =>
        screen.SizeChanged += (_, e) => screen.Clip = new RectangleGeometry(new Rect(e.NewSize), radius, radius);
 
    private void BuildHula(double w, double h, TrainKind kind)
    {
        // DrawCab clears CabFrame before calling this, and the strand list is cleared to match, so
        // old blades are not animated.
        _hulaStrands.Clear();
        // Where she stands on each cab's dashboard.
        var at = kind switch
        {
            TrainKind.Steam => (x: w * 0.74, y: h * 0.9),
            TrainKind.Diesel => (x: w * 0.7, y: h * 0.8),
            TrainKind.Tram => (x: w * 0.76, y: h * 0.82),
            TrainKind.Trolley => (x: w * 0.64, y: h * 0.78),
            TrainKind.Subway => (x: w * 0.86, y: h * 0.8),
            TrainKind.HighSpeed => (x: w * 0.81, y: h * 0.81),
            _ => (x: w * 0.2, y: h * 0.9),
        };
        // Her 92-unit drawing is scaled to about 15% of the cab's height and placed at the spot
        // for this cab.
        var scale = h * 0.15 / HulaTall;                // sized to the cab: about a seventh of its height
        // The figure does not catch clicks, so clicks pass through to the controls beneath.
        var figure = new Canvas { IsHitTestVisible = false, RenderTransform = new MatrixTransform(scale, 0, 0, scale, at.x, at.y) };

        static T At<T>(T part, double left, double top) where T : UIElement
        {
            Canvas.SetLeft(part, left);
            Canvas.SetTop(part, top);
            return part;
        }
        static SolidColorBrush Hue(uint rgb) => new(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
        static Color Shaded(int rgb, double shade)
        {
            byte C(int c) => (byte)Math.Clamp(c * (1 + shade), 0, 255);
            return Color.FromRgb(C(rgb >> 16 & 255), C(rgb >> 8 & 255), C(rgb & 255));
        }
        Line Stroke(double x1, double y1, double x2, double y2, Brush brush, double width) => new()
        {
            X1 = x1,
            Y1 = y1,
            X2 = x2,
            Y2 = y2,
            Stroke = brush,
            StrokeThickness = width,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
        };
        // A limb bent at the elbow: a smooth bend from one end to the other that passes through the
        // elbow (the control point lies beyond it), in the width of the other arm.
        Path Curve(Point from, Point elbow, Point to, Brush brush)
        {
            var bend = new StreamGeometry();
            using (var line = bend.Open())
            {
                line.BeginFigure(from, false, false);
                line.QuadraticBezierTo(new Point(2 * elbow.X - (from.X + to.X) / 2, 2 * elbow.Y - (from.Y + to.Y) / 2), to, true, true);
            }
            bend.Freeze();
            return new Path
            {
                Data = bend,
                Stroke = brush,
                StrokeThickness = 3.6,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
            };
        }
 
        // Her shadow on the dashboard.
        figure.Children.Add(At(new Ellipse { Width = 22, Height = 6, Fill = Hue(0x222428) }, -11, -3));

        // The spring she stands on, a zigzag that squashes as she bounces.
        _hulaSpring = new ScaleTransform(1, 1, 0, 0);
        var coil = new StreamGeometry();
        using (var line = coil.Open())
        {
            line.BeginFigure(new Point(0, 0), false, false);
            for (var seg = 1; seg <= 8; seg++) line.LineTo(new Point(seg % 2 == 0 ? -3.5 : 3.5, -seg * 1.4), true, true);
        }
        coil.Freeze();
        figure.Children.Add(new Path { Data = coil, Stroke = Hue(0xB8BEC6), StrokeThickness = 1.2, RenderTransform = _hulaSpring });

        _hulaSway = new RotateTransform(0, 0, 0);
        _hulaBounce = new TranslateTransform();
        // The sway turns about her feet, then the bounce moves her, then she is lifted 11 onto the
        // top of the spring.
        var sway = new Canvas { RenderTransform = new TransformGroup { Children = { _hulaSway, _hulaBounce, new TranslateTransform(0, -11) } } };
        figure.Children.Add(sway);

        var skin = Hue(0xD99A6C);
        var feet = Hue(0xB97A4E);
        foreach (var side in new double[] { -1, 1 })
        {
            sway.Children.Add(Stroke(side * 3.2, -2, side * 3.6, -16, skin, 4));
            sway.Children.Add(At(new Ellipse { Width = 6, Height = 3, Fill = feet }, side * 4 - 3, -2.5));
        }

        // Her grass skirt: two rows of thirteen blades, the back row darker, each with its own sway.
        int[] lawn = [0x6E9B3A, 0x8DB04A, 0x5C8A2E, 0xA7BE5A, 0x7FA640];
        // A fixed seed gives the same skirt at every redraw. The draws below must stay in the same
        // order for that to hold.
        var random = new Random(4); // the same skirt every time
        foreach (var row in new[] { 0, 1 })
        {
            const int count = 13;
            for (var i = 0; i < count; i++)
            {
                // Thirteen blades are spread evenly from -11 to 11. Each pivots at its top on the
                // waistband, at -40.
                var rank = -11 + i * 22.0 / (count - 1);
                var inner = rank * 1.25 + (random.NextDouble() - 0.5) * 2;
                var color = Shaded(lawn[random.Next(lawn.Length)], row == 0 ? -0.18 : 0);
                var turn = new RotateTransform(0, rank, -40);
                var blade = Stroke(rank, -40, inner, -14 - random.NextDouble() * 3, new SolidColorBrush(color), row == 0 ? 2.6 : 2);
                blade.RenderTransform = turn;
                sway.Children.Add(blade);
                // Each blade keeps its phase and a swing factor from 0.7 to 1.3 for StepHula.
                _hulaStrands.Add((turn, random.NextDouble() * Math.PI * 2, 0.7 + random.NextDouble() * 0.6));
            }
        }
        sway.Children.Add(At(new Ellipse { Width = 26, Height = 5, Fill = Hue(0x8A5A2E) }, -13, -42.5));

        // Her body from the waist up.
        sway.Children.Add(At(new Ellipse { Width = 17, Height = 22, Fill = skin }, -8.5, -62));

        // Her top, a red band across her chest.
        sway.Children.Add(At(new Rectangle { Width = 16, Height = 5, RadiusX = 2, RadiusY = 2, Fill = Hue(0xD8352A) }, -8, -56));

        // Her lei, a string of flowers across her shoulders.
        uint[] flowers = { 0xF06BA8, 0xFFD54A, 0xFFFFFF, 0xF06BA8, 0xFF8A3D, 0xFFD54A, 0xF06BA8 };
        for (var b = 0; b < flowers.Length; b++)
        {
            var angle = Math.PI * (0.15 + 0.7 * b / (flowers.Length - 1));
            sway.Children.Add(At(new Ellipse { Width = 4.4, Height = 4.4, Fill = Hue(flowers[b]) },
                Math.Cos(angle) * 8 - 2.2, -61 + Math.Sin(angle) * 3.5 - 2.2));
        }

        // Her ukulele, held across her at an angle: neck, head, body, sound hole, bridge and strings,
        // then the arm that holds its neck.
        var ukulele = new Canvas { RenderTransform = new TransformGroup { Children = { new RotateTransform(32), new TranslateTransform(3, -46) } } };
        var ukuleleWood = Hue(0xC8873E);
        ukulele.Children.Add(At(new Rectangle { Width = 17, Height = 2.4, Fill = Hue(0x6B3E1E) }, -27, -1.2));
        ukulele.Children.Add(At(new Rectangle { Width = 4.5, Height = 4, RadiusX = 1, RadiusY = 1, Fill = Hue(0x5A321A) }, -31, -2));
        ukulele.Children.Add(At(new Ellipse { Width = 9, Height = 8, Fill = ukuleleWood }, -12, -4));
        ukulele.Children.Add(At(new Ellipse { Width = 12, Height = 10, Fill = ukuleleWood }, -6, -5));
        ukulele.Children.Add(At(new Ellipse { Width = 3.4, Height = 3.4, Fill = Hue(0x3A2212) }, -4.7, -1.7));
        ukulele.Children.Add(At(new Rectangle { Width = 1.4, Height = 4, Fill = Hue(0x5A321A) }, 2.6, -2));
        foreach (var thin in new double[] { -0.6, 0.6 })
            ukulele.Children.Add(Stroke(3.2, thin, -29, thin, new SolidColorBrush(Color.FromArgb(200, 242, 234, 216)), 0.35));
        sway.Children.Add(ukulele);
        sway.Children.Add(Curve(new Point(-7, -57), new Point(-13, -50), new Point(-14.5, -56), skin)); // forearm, the elbow where it bends
        sway.Children.Add(At(new Ellipse { Width = 3.6, Height = 3.6, Fill = skin }, -16.3, -58));       // the hand on the neck
        sway.Children.Add(Stroke(7, -57, 11, -48.5, skin, 3.6));                                         // the other upper arm, down to the elbow

        // Her strumming forearm and hand, turning at the elbow.
        _hulaStrum = new RotateTransform(0, 11, -48.5);
        var palm = new Canvas { RenderTransform = _hulaStrum };
        palm.Children.Add(Stroke(11, -48.5, 3.5, -45, skin, 3.4));
        palm.Children.Add(At(new Ellipse { Width = 3.6, Height = 3.6, Fill = skin }, 1.7, -46.8));
        sway.Children.Add(palm);

        // Her head, nodding on its own: dark hair down to her shoulders, eyes, cheeks and a smile.
        _hulaHead = new RotateTransform(0, 0, -63);
        var face = new Canvas { RenderTransform = _hulaHead };
        var dark = Hue(0x1A1412);
        var lips = Hue(0x7A2A1E);
        face.Children.Add(At(new Ellipse { Width = 22, Height = 21, Fill = dark }, -11, -83));
        face.Children.Add(At(new Rectangle { Width = 22, Height = 8, Fill = dark, RadiusX = 3, RadiusY = 3 }, -11, -72));
        face.Children.Add(At(new Ellipse { Width = 17, Height = 19, Fill = skin }, -8.5, -79));
        face.Children.Add(new Path { Data = Geometry.Parse("M -9,-74 Q 0,-86 9,-74 Q 5,-80 0,-80 Q -5,-80 -9,-74 Z"), Fill = dark });
        foreach (var side in new double[] { -1, 1 })
        {
            face.Children.Add(At(new Ellipse { Width = 2.2, Height = 2.6, Fill = dark }, side * 3.2 - 1.1, -72.5));
            face.Children.Add(At(new Ellipse { Width = 3.4, Height = 2, Fill = new SolidColorBrush(Color.FromArgb(110, 240, 107, 107)) }, side * 5 - 1.7, -68.5));
        }
        face.Children.Add(new Path { Data = Geometry.Parse("M -3,-67 Q 0,-64.5 3,-67"), Stroke = lips, StrokeThickness = 0.9, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });

        // A five-petalled flower over her ear.
        for (var b = 0; b < 5; b++)
        {
            var angle = Math.PI * 2 * b / 5;
            face.Children.Add(At(new Ellipse { Width = 4, Height = 4, Fill = Hue(0xF06BA8) }, 8.5 + Math.Cos(angle) * 2 - 2, -78 + Math.Sin(angle) * 2 - 2));
        }
        face.Children.Add(At(new Ellipse { Width = 2.4, Height = 2.4, Fill = Hue(0xFFD54A) }, 7.3, -79.2));
        sway.Children.Add(face);

        CabFrame.Children.Add(figure);
    }

    /// <summary>Sway, nod, bounce and strum: turns throw her sideways, speeding up or slowing down nods her head, rail joints bounce her, and speed alone makes her strum faster.</summary>
    private void StepHula()
    {
        // The transforms exist only once BuildHula has run, which happens in DrawCab with a train
        // and a windshield of at least 10×10.
        if (_hulaSway is null || _hulaHead is null || _hulaStrum is null || _hulaBounce is null
            || _hulaSpring is null || _train is null) return;

        var now = DateTime.Now;
        // The step is held to 0..0.1 s. A zero step returns early, so the rates below never divide
        // by zero.
        var dt = Math.Clamp((now - _hulaAt).TotalSeconds, 0, 0.1);
        _hulaAt = now;
        if (dt <= 0) return;

        // Her motion follows the lead car.
        var speed = _train.Speed;
        // A train with no cars has no lead car to follow. Its last heading and speed are left as
        // they were.
        if (_train.Cars.Count == 0) return;
        var heading = _train.Cars[0].Pose().Item2;
        // The change in heading is wrapped to -180..180, so passing through north counts as a
        // small turn. For example, 359 to 1 counts as 2 degrees.
        var turn = _hulaLastHeading is { } last ? Geo.Norm(heading - last + 180) - 180 : 0;
        // The first step after the figure starts has no earlier speed or heading, so turn and
        // acceleration count as zero.
        var accel = _hulaLastSpeed is { } before ? (speed - before) / dt : 0;
        _hulaLastHeading = heading;
        _hulaLastSpeed = speed;

        // Turning throws her sideways, the more the faster the train goes; under way she also
        // sways on her own. A damped spring carries her back.
        var yaw = Math.Clamp(Geo.Rad(turn) / dt * speed, -20, 20);
        _hulaClock += dt;
        var sway = Math.Min(1, Math.Abs(speed) / 60);    // at a halt she stands still
        // She sways once a second under way, by up to 60, scaled by the sway factor, so she is
        // still at a halt.
        var worldSway = Math.Sin(_hulaClock * 2 * Math.PI) * 60 * sway;
        var tilt = -yaw * 25 + worldSway;
        // A damped spring: stiffness 38 pulls her back and damping 2.2 settles her. The angle is
        // held to ±24 degrees.
        _swayRate += (-38 * _sway - 2.2 * _swayRate + tilt) * dt;
        _sway = Math.Clamp(_sway + _swayRate * dt, -24, 24);

        // Nod: speeding up or slowing down tips her head, and her sway adds to it.
        _nodRate += (-70 * _nod - 3 * _nodRate - Math.Clamp(accel, -40, 40) * 8 - _swayRate * 1.6) * dt;
        _nod = Math.Clamp(_nod + _nodRate * dt, -30, 30);

        // And a bounce a rail joint's worth of travel at a time, its size with the speed.
        _hulaTravel += Math.Abs(speed) * dt;
        // Each 60 of travel gives one downward kick, 10 plus a quarter of the speed, up to 25
        // more. For example, speed 40 kicks by 20. The modulo keeps the leftover distance for the
        // next kick.
        if (_hulaTravel >= 60)
        {
            _hulaTravel %= 60;
            _bounceRate -= 10 + Math.Min(25, Math.Abs(speed) * 0.25);
        }
        _bounceRate += (-160 * _bounce - 6 * _bounceRate) * dt;
        // The bounce is held to -4..3, so the spring's scale below stays between 0.636 and 1.27.
        _bounce = Math.Clamp(_bounce + _bounceRate * dt, -4, 3);

        _hulaSway.Angle = _sway;
        _hulaHead.Angle = _nod;

        // She strums faster the faster the train goes.
        _strumClock += dt * (1.6 + 3.2 * sway);
        _hulaStrum.Angle = Math.Sin(_strumClock * 2 * Math.PI) * 16;
        _hulaBounce.Y = _bounce;
        _hulaSpring.ScaleY = Math.Clamp(1 + _bounce / 11, 0.6, 1.3);

        // The grass trails behind her sway and, under way, waves on its own.
        foreach (var (bladeTurn, phase, swing) in _hulaStrands)
            bladeTurn.Angle = -((_swayRate * 0.25) + (_sway * 0.5)) * swing + Math.Sin(_hulaClock * 9 + phase) * 4 * sway;
    }

    private void PosePlanes()
    {
        var planes = _vm.Layout.Airports.Planes;
        foreach (var view in new[] { _front, _rear })
        {
            var changed = false;
            // Planes that have left are removed. ToList takes a copy first so the dictionary can
            // be changed inside the loop.
            foreach (var gone in view.Planes.Keys.Where(p => !planes.Contains(p)).ToList())
            {
                view.Port.Children.Remove(view.Planes[gone].visual);
                view.Planes.Remove(gone);
            }
            foreach (var plane in planes)
            {
                if (!view.Planes.TryGetValue(plane, out var set))
                {
                    var transform = new MatrixTransform3D();
                    var visual = new ModelVisual3D { Content = AircraftModels.For(plane.Kind, plane.Livery), Transform = transform };
                    view.Port.Children.Add(visual);
                    view.Planes[plane] = set = (visual, transform);
                    changed = true;
                }
                // The nose lifts in the climb, dips a shade in the first phase, and is level otherwise.
                var pitch = plane.Phase switch { FlightPhase.Approach => -3, FlightPhase.Climb => 9, _ => 0 };
                set.transform.Matrix = Pose(plane.Pos, plane.Heading, _vm.Layout.GroundHeight(plane.Pos) + plane.Altitude, pitch);
            }
            // The helicopters, posed the same way in each view.
            if (PoseHelicopters(view)) changed = true;
            // The haze is moved back to the end only when a visual was added.
            if (changed) view.HazeLast();
        }
    }

    /// <summary>
    /// Every helicopter posed in one view, its airframe and rotor together, the rotor's spin
    /// kept separately so it turns on.
    /// </summary>
    private bool PoseHelicopters(View view)
    {
        var helicopters = _vm.Layout.Heliports.Helicopters;
 
        // The rotors advance once a frame, with the front view.
        if (ReferenceEquals(view, _front))
        {
            var dt = Math.Min(0.1, (DateTime.Now - _rotorsAt).TotalSeconds);
            _rotorsAt = DateTime.Now;
 
            // Rotors of helicopters that are gone are forgotten, so the dictionary does not grow.
            foreach (var gone in _rotorAngles.Keys.Where(h => !helicopters.Contains(h)).ToList()) _rotorAngles.Remove(gone);
            foreach (var copter in helicopters)
                _rotorAngles[copter] = (_rotorAngles.GetValueOrDefault(copter) + copter.Rotor * 1500 * dt) % 360;
        }
 
        var changed = false;
        foreach (var gone in view.Helicopters.Keys.Where(h => !helicopters.Contains(h)).ToList())
        {
            view.Port.Children.Remove(view.Helicopters[gone].airframe);
            view.Port.Children.Remove(view.Helicopters[gone].rotor);
            view.Helicopters.Remove(gone);
        }
        foreach (var copter in helicopters)
        {
            if (!view.Helicopters.TryGetValue(copter, out var set))
            {
                var airframe = new MatrixTransform3D();
                var rotor = new MatrixTransform3D();
                var craft = new ModelVisual3D { Content = AircraftModels.Helicopter(copter.Kind), Transform = airframe };
                var blade = new ModelVisual3D { Content = AircraftModels.Rotor(), Transform = rotor };
                view.Port.Children.Add(craft);
                view.Port.Children.Add(blade);
                view.Helicopters[copter] = set = (craft, airframe, blade, rotor);
                changed = true;
            }
            // A shade nose-down under way.
            var pitch = copter.Phase == HeliPhase.Inbound || copter.Phase == HeliPhase.Outbound ? -6 * Math.Min(1, copter.Speed / 60) : 0;
            set.airframeAt.Matrix = Pose(copter.Pos, copter.Heading, copter.Altitude, pitch);
            // The rotor hub sits 0.5 behind the airframe's centre and 7.6 above it. Its spin is
            // added to the heading, so the rotor turns flat.
            var above = copter.Pos + Geo.Dir(copter.Heading) * -0.5;
            set.rotorAt.Matrix = Pose(above, copter.Heading + _rotorAngles.GetValueOrDefault(copter), copter.Altitude + 7.6, 0);
        }
        return changed;
    }

    private sealed class View
    {
        public System.Windows.Controls.Viewport3D Port { get; }
        public PerspectiveCamera Camera { get; }
        public ModelVisual3D World { get; } = new();
        public ModelVisual3D Horizon { get; } = new();
        public ModelVisual3D Cover { get; } = new();
        public ModelVisual3D Shadows { get; } = new();
        public ModelVisual3D Haze { get; } = new();
        public ModelVisual3D NightWindows { get; } = new();

        /// <summary>Moves the haze with the camera.</summary>
        public TranslateTransform3D HazeAt { get; } = new();
        public AmbientLight Ambient { get; } = new(Color.FromRgb(110, 110, 110));
        public DirectionalLight Sun { get; } = new(Color.FromRgb(230, 225, 210), new Vector3D(0.5, -1, 0.65));
        public DirectionalLight Fill { get; } = new(Color.FromRgb(70, 75, 90), new Vector3D(-0.5, -0.3, -0.6));
        /// <summary>
        /// Black light adds nothing, so the spot is off until Light raises its colour.
        /// </summary>
        public SpotLight Headlight { get; } = new() { Color = Colors.Black, Range = 520, InnerConeAngle = 12, OuterConeAngle = 30, ConstantAttenuation = 1, LinearAttenuation = 0.0015 }; // dark until Light() turns it up
        public Dictionary<Car, MatrixTransform3D> Cars { get; } = new();
        public Dictionary<Car, (ModelVisual3D visual, MatrixTransform3D transform)> CarShadows { get; } = new();
        public List<ModelVisual3D> CarVisuals { get; } = new();
 
        /// <summary>The turntable bridges drawn into this camera; they turn, so they are posed every frame.</summary>
        public Dictionary<PlacedTrack, MatrixTransform3D> Bridges { get; } = new();
        public List<ModelVisual3D> BridgeVisuals { get; } = new();
        public Dictionary<Aircraft, (ModelVisual3D visual, MatrixTransform3D transform)> Planes { get; } = new();
        /// <summary>Each helicopter's airframe and its rotor, posed together.</summary>
        public Dictionary<Helicopter, (ModelVisual3D airframe, MatrixTransform3D airframeAt, ModelVisual3D rotor, MatrixTransform3D rotorAt)> Helicopters { get; } = new();

        public View(System.Windows.Controls.Viewport3D port, double fov)
        {
            Port = port;
            // The far plane is set at 12000 so distant scenery still shows. The near plane at 0.5
            // keeps the cab's close surroundings from being clipped.
            Camera = new PerspectiveCamera { FieldOfView = fov, NearPlaneDistance = 0.5, FarPlaneDistance = 12000, UpDirection = new Vector3D(0, 1, 0) };
            port.Camera = Camera;

            var lights = new Model3DGroup();
            lights.Children.Add(Ambient);
            lights.Children.Add(Sun);
            lights.Children.Add(Fill);
            lights.Children.Add(Headlight);
            // Children of a Viewport3D are drawn in the order they are added. The lights go first,
            // then the horizon behind the world, the world, and then the overlays.
            port.Children.Add(new ModelVisual3D { Content = lights });
            port.Children.Add(Horizon);
            port.Children.Add(World);

            // Then the shadows, the cover, the lit windows at night, and the haze last.
            port.Children.Add(Shadows);
            port.Children.Add(Cover);
            port.Children.Add(NightWindows);
            Haze.Transform = HazeAt;
            port.Children.Add(Haze);
        }

        /// <summary>
        /// The haze is drawn last, so after anything new is added it goes back to the end.
        /// </summary>
        public void HazeLast()
        {
            // Remove then Add puts the haze at the end of the list.
            Port.Children.Remove(Haze);
            Port.Children.Add(Haze);
        }

        public void Light(double darkness, double warmth, double overcast, bool headlight)
        {
            // At full darkness the sun and fill keep 22% of their colour. Full overcast takes a
            // further 45% off the sun.
            var dim = 1 - 0.78 * darkness;                       // the sun and the fill fade with the day
            var veil = 1 - 0.45 * overcast;
            Ambient.Color = EngineerWindow.Tinted(110, 110, 125, (1 - 0.6 * darkness) * (1 + 0.15 * overcast));
            Sun.Color = EngineerWindow.Tinted(230, 225, 210, dim * veil, warmth * veil);
            // The headlight comes on as it gets dark.
            var beam = headlight ? Math.Clamp((darkness - 0.2) / 0.5, 0, 1) : 0;
            Headlight.Color = Color.FromRgb((byte)(255 * beam), (byte)(238 * beam), (byte)(196 * beam));
            Fill.Color = EngineerWindow.Tinted(70, 75, 90, dim);
        }
    }
}
