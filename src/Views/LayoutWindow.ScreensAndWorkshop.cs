/*
 * Sizes and places the layout window over the chosen screens in physical pixels, and keeps the bar
 * layer, notices and workshop dock positioned on the bar screen. PlaceOnScreens is the core step.
 * It runs on load and again after a screen or DPI change, followed by a redraw of the backdrop and
 * layout and checks that keep the workshop and cab on the table. The bar layer is render-scaled by
 * _barScale, so BarMain converts monitor pixels into that layer's units before anything on it is
 * placed. The workshop panel lives either in a dock on the bar layer or in a floating window. Its
 * shown state, tab, docking and last floating pixels are written back to the view preferences.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using LocoSim.Models;
using LocoSim.Rendering;
using LocoSim.Services;
using LocoSim.ViewModels;

namespace LocoSim.Views;

/// <summary>The live layout.</summary>
public partial class LayoutWindow : Window
{
    private double _camScale = 1;
    private double _goalScale = 1;
    private ViewPreferences _prefs = ViewPreferences.Load();
    public bool WorkshopDocked { get; private set; } = true;
    private Matrix _tilesFor = Matrix.Identity;
    private IReadOnlyList<string> _adapters = Array.Empty<string>();
    private readonly MatrixTransform _view = new();
    private readonly Stopwatch _clock = new();
    private readonly Queue<(double At, double Took)> _frames = new();
    /// <summary>
    /// Ratio of the bar screen's scaling to the table's. Divides monitor pixels in BarMain and
    /// scales BarLayer.
    /// </summary>
    private double _followZoom = 2;
    /// <summary>
    /// The DPI scale the window's table was measured at; set by PlaceOnScreens.
    /// </summary>
    private double _tableScale = 1;
    private double _barScale = 1;
    private int _testStage = -1;
    private readonly List<double> _testFrames = new(), _testWork = new();
    private readonly Dictionary<Helicopter, HeliParts> _helicopters = new();
    private readonly HashSet<Train> _atPlatform = [];
    private readonly List<Walk> _walks = [];
    private readonly Random _walkRandom = new();
    /// <summary>
    /// Last measured width of each bar label, kept so that a label that is collapsed still knows
    /// how much room it would need.
    /// </summary>
    private readonly Dictionary<TextBlock, double> _labelWidths = [];
    private readonly Dictionary<Aircraft, (AircraftVisual body, AircraftVisual shadow, AircraftVisual lights)> _planes = [];
    private double _nextAutosave = AutosaveEvery;
    private int _signalsDrawn = -1;
    private int _boardsDrawn = -1;
    private readonly Dictionary<Train, SteamBeat> _beats = [];
    private readonly Random _steamRandom = new();
    private readonly List<Ellipse> _spots = [];
    private readonly List<WeatherCell> _cells = [];
    private readonly Random _weatherRandom = new();
    private readonly HashSet<Window> _keptOnScreen = [];
    /// <summary>
    /// Size a window wanted before FitOnScreen shrank it, so the window can grow back on a larger
    /// screen.
    /// </summary>
    private readonly Dictionary<Window, Size> _sizeBeforeFitting = [];
    private readonly Dictionary<PlacedTrack, BridgeVisual> _bridges = [];
    private readonly Dictionary<Car, (CarVisual, CarVisual, int)> _cars = [];
    private readonly Dictionary<Car, CarLightsVisual> _carLights = [];
    private object _dragKey = new();

    public LayoutWindow() : this(false, false) { }

    public LayoutWindow(bool swapped, bool reopenCab)
    {
        _vm = App.Current.Services.GetRequiredService<LayoutViewModel>();
        _swapped = swapped;
        _reopenCab = reopenCab;

        InitializeComponent();
        DataContext = _vm;
        // The desktop shows through: the window is filled nearly clear rather than left clear.
        if (IsSeeThroughFor(_vm.Backdrop))
        {
            // With AllowsTransparency, fully clear pixels let mouse input fall through to the
            // desktop; an alpha of 1 keeps the window receiving clicks and wheel events.
            AllowsTransparency = true;
            Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
        }
        Playfield.RenderTransform = _view;
        NightLights.RenderTransform = _view;
        HookBarDrag();
        HookDisplays();
        Loaded += OnLoaded;
        Closing += OnClosing;
        MouseMove += OnMouseMove;
        MouseLeftButtonDown += OnMouseDown;
        MouseLeftButtonUp += OnMouseUp;
        MouseRightButtonDown += OnRightDown;
        MouseRightButtonUp += OnRightUp;
        MouseWheel += OnWheel;
        KeyDown += (_, e) =>
        {
            // Typing in one of the boxes.
            if (Keyboard.FocusedElement is TextBox) return;
            // Alt combinations arrive as Key.System with the real key in SystemKey.
            e.Handled = HandleKey(e.Key == Key.System ? e.SystemKey : e.Key);
        };
    }

    private void PlaceOnScreens()
    {
        Rect screen = Screens.WindowPixels();
        IntPtr hwnd = new WindowInteropHelper(this).Handle;
        // Moved by the screens' pixels, so the window lands on them exactly whatever this screen's scaling.
        if (hwnd != IntPtr.Zero)
        {
            // Marks that the move is ours while SetWindowPos runs; OnDpiChanged's queued work
            // checks it. The flags 0x0014 are no Z-order change and no activation.
            _placing = true;
            try { SetWindowPos(hwnd, 0, (int)screen.X, (int)screen.Y, (int)screen.Width, (int)screen.Height, 0x0014); }
            finally { _placing = false; }
        }
        double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        var (bounds, monitors, origin) = Screens.Measure(dpi);
        // How far the origin moved, so the view can be shifted back by it.
        Vector fromBefore = origin - _origin;
        _origin = origin;
        // Without a handle, the DIP bounds are used instead of pixels.
        if (hwnd == IntPtr.Zero) { Left = bounds.Left; Top = bounds.Top; }
        Width = bounds.Width; Height = bounds.Height;
        _windowSize = bounds.Size;
        _vm.Monitors = monitors;
        _vm.Origin = origin;
        _tableScale = dpi;
        // The preferred bar screen is looked up by name. When it is not found, FindIndex gives -1,
        // which Math.Max turns into 0, the primary screen.
        _barScreen = Math.Max(0, TableDisplays.ToList().FindIndex(d => d.Name == _prefs.BarScreen));
        ScaleBar();
        // Shifting the view by the opposite of the origin's move keeps the layout where it was on
        // the screens. For example, if the origin moves by (-1920, 0), the view is translated by
        // +1920.
        Matrix m = _view.Matrix; m.Translate(-fromBefore.X, -fromBefore.Y); _view.Matrix = m;
        // Any camera glide in progress is dropped, because its goal was in the old coordinates.
        _gliding = false;
        SyncCamera();
        PlaceBar();
        PlaceFrameReadout();
    }

    /// <summary>Scales the bar layer from the table's scaling to the bar screen's.</summary>
    private void ScaleBar()
    {
        _barScale = BarDisplay.Scale / _tableScale;
        BarLayer.RenderTransform = _barScale == 1 ? Transform.Identity : new ScaleTransform(_barScale, _barScale);
        _vm.BarScreen = _barScreen;
        _vm.BarRoom = BarRoom;
    }

    /// <summary>The bar screen's area, in the bar layer's own units.</summary>
    private Rect BarMain
    {
        get
        {
            Rect pixels = _vm.Monitors[Math.Clamp(_barScreen, 0, _vm.Monitors.Count - 1)];
            // For example, a bar screen at 1.5 over a table at 1.0 gives a _barScale of 1.5, so a
            // 2880-pixel-wide monitor becomes 1920 bar-layer units.
            return new Rect(pixels.X / _barScale, pixels.Y / _barScale,
                pixels.Width / _barScale, pixels.Height / _barScale);
        }
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        if (!IsLoaded) return;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            if (_placing) return; // SetWindowPos already landed the window on the new screen's pixels
            PlaceOnScreens();
            DrawBackdrop();
            DrawLayout();
            KeepWorkshopOnTable();
            KeepCabDocked();
        });
    }

    private void PlaceBar()
    {
        Rect main = BarMain;
        // While the bar is being dragged, its position belongs to the drag; only the notices and
        // dock follow.
        if (!_barMoving)
        {
            // The room leaves 12 units each side plus space for the chips.
            FitBarLabels(main.Width - 24 - ChipRoom);
            Canvas.SetLeft(TopBar, main.Left + main.Width / 2 - BarSize.Width / 2);
            Canvas.SetTop(TopBar, main.Top + 8);
        }
        PlaceNoticesAndDock();
    }

    private void PlaceNoticesAndDock()
    {
        Rect main = BarMain;
        Canvas.SetLeft(Notices, main.Left + main.Width / 2 - Notices.Width / 2);
        Canvas.SetTop(Notices, main.Top + 8 + BarSize.Height + 8 + CardRoom);
        PlaceCard();
        PlaceUpdateChip();
        if (WorkshopDocked && _workshop != null) PlaceWorkshopDock();
    }

    /// <summary>
    /// The bar's width apart from its labels is kept fixed, and labels are shown in array order
    /// while their cached widths still fit.
    /// </summary>
    private void FitBarLabels(double room)
    {
        TextBlock[] labels = [AroundLabel, RunLabel, UnlockLabel, FitLabel, FollowLabel, ZoomLabel];
        // The current BarSize includes whichever labels are visible now.
        double shown = BarSize.Width;
        foreach (var label in labels)
            if (label.Visibility == Visibility.Visible) _labelWidths[label] = label.DesiredSize.Width;
        // The room minus the bar's non-label part. For example, with a room of 600, a bar of 700
        // and visible labels totalling 300, 200 is left. Labels of 80, 90 and 70 would then show
        // the first two, leaving 30, and collapse the third.
        double left = room - (shown - labels
            .Where(label => label.Visibility == Visibility.Visible).Sum(label => _labelWidths.GetValueOrDefault(label)));
        foreach (var label in labels)
        {
            // A label that has never been measured counts as 0 wide, so it is shown while any room
            // is left and gets measured on the next pass.
            double width = _labelWidths.GetValueOrDefault(label);
            bool fits = width <= left;
            if (fits) left -= width;
            Visibility visibility = fits ? Visibility.Visible : Visibility.Collapsed;
            if (label.Visibility != visibility) label.Visibility = visibility;
        }
    }

    /// <summary>The screen setup changed: a screen came or went, or one moved or was
    /// re-scaled. Everything drawn from it is redrawn at the layout's new resolution.</summary>
    public void ScreensChanged()
    {
        PlaceOnScreens();
        DrawBackdrop();
        DrawLayout();
        KeepWorkshopOnTable();
        KeepCabDocked();
        CheckDisplays();
    }

    /// <summary>Whether a backdrop reveals whatever is behind this window.</summary>
    public static bool IsSeeThroughFor(string backdrop) => backdrop == "Desktop";

    private void Vm_LayoutChanged(object? sender, EventArgs e)
    {
        DrawLayout();
        ShowFreight();
        // A layout change also refreshes passengers, through the same handler the view model
        // raises for them.
        Vm_PassengersChanged(sender, e);
    }

    private void Vm_TrainsChanged(object? sender, EventArgs e)
    {
        BuildTrainVisuals();
        ShowFreight();
        ShowPassengers();
        DrawSignals();
    }

    /// <summary>The chosen screens, the primary one first.</summary>
    private static IReadOnlyList<Display> TableDisplays =>
        Screens.Chosen().OrderByDescending(d => d.Primary).ToList();

    private Display BarDisplay
    {
        get
        {
            IReadOnlyList<Display> displays = TableDisplays;
            // The index is clamped, so a stale _barScreen still picks an existing display.
            return displays[Math.Clamp(_barScreen, 0, displays.Count - 1)];
        }
    }

    private Display OtherDisplay
    {
        get
        {
            Display bar = BarDisplay;
            // With only one chosen screen, this falls back to the bar screen itself.
            return TableDisplays.FirstOrDefault(d => d.Name != bar.Name) ?? bar;
        }
    }

    /// <summary>Puts a window at a spot within a display's working area, by its pixels.</summary>
    private void PlaceWindow(Window window, Display on, double left, double top, bool keepSize = false)
    {
        IntPtr hwnd = new WindowInteropHelper(window).EnsureHandle();
        KeepOnScreen(window, hwnd);
        // The left and top offsets are in the display's DIPs, converted to pixels with that
        // display's scale.
        int x = (int)Math.Round(on.WorkPixels.X + left * on.Scale);
        int y = (int)Math.Round(on.WorkPixels.Y + top * on.Scale);
        // Auto-sized windows (NaN width or height) keep their size; flag 0x0001 tells SetWindowPos
        // to ignore the 0 width and height.
        keepSize |= double.IsNaN(window.Width) || double.IsNaN(window.Height);
        int width = keepSize ? 0 : (int)Math.Round(window.Width * on.Scale);
        int height = keepSize ? 0 : (int)Math.Round(window.Height * on.Scale);
        uint flags = 0x0014u | (keepSize ? 0x0001u : 0u);
        // The same move is issued twice with identical arguments, as the workshop restore also
        // does.
        SetWindowPos(hwnd, IntPtr.Zero, x, y, width, height, flags);
        SetWindowPos(hwnd, IntPtr.Zero, x, y, width, height, flags);
    }

    private void CentreOnBarScreen(Window window)
    {
        Display bar = BarDisplay;
        Rect area = bar.WorkingArea;
        // Each set dimension shrinks to the working area less 40, but never below the window's
        // minimum. Auto dimensions count as 0 for centring.
        if (!double.IsNaN(window.Height))
            window.Height = Math.Min(window.Height, Math.Max(window.MinHeight, area.Height - 40));
        if (!double.IsNaN(window.Width))
            window.Width = Math.Min(window.Width, Math.Max(window.MinWidth, area.Width - 40));
        double width = double.IsNaN(window.Width) ? 0 : window.Width;
        double height = double.IsNaN(window.Height) ? 0 : window.Height;
        PlaceWindow(window, bar, Math.Max(0, (area.Width - width) / 2), Math.Max(0, (area.Height - height) / 2));
    }

    /// <summary>Shrinks a window to the screen it mostly sits on, growing it back later to the size
    /// it had before, and if asked moves it fully onto that screen.</summary>
    private void FitOnScreen(Window window, bool move)
    {
        IntPtr hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero || !window.IsVisible) return;
        // A docked or expanded cab is sized by the layout window, not fitted here.
        if (window == _engineer && (CabDocked || _cabExpanded)) return;
        Rect at = PixelsOf(window);
        // The screen the window mostly sits on is the one with the largest overlap area with its
        // pixels.
        Rect work = Screens.All().OrderByDescending(d => Overlap(d.WorkPixels, at)).First().WorkPixels;
        double dpi = VisualTreeHelper.GetDpi(window).DpiScaleX;
        // The working area is converted to the window's DIPs, leaving a 16-unit margin.
        double maxHeight = work.Height / dpi - 16;
        double maxWidth = work.Width / dpi - 16;
        var now = new Size(window.ActualWidth, window.ActualHeight);
        // A remembered pre-fit size takes priority over the current size. For example, a window
        // wanting 1000 tall on a 900-pixel area at scale 1 fits to 884, and 1000 is stored. On a
        // taller screen it grows back to 1000.
        Size wanted = _sizeBeforeFitting.TryGetValue(window, out Size before) ? before : now;
        var fitted = new Size(
            Math.Max(window.MinWidth, Math.Min(wanted.Width, maxWidth)),
            Math.Max(window.MinHeight, Math.Min(wanted.Height, maxHeight)));
        if (Math.Abs(fitted.Width - now.Width) >= 1 || Math.Abs(fitted.Height - now.Height) >= 1)
        {
            // Only a shrink records the wanted size, so repeated fits don't overwrite the
            // original.
            if (fitted.Width < wanted.Width || fitted.Height < wanted.Height) _sizeBeforeFitting[window] = wanted;
            window.Width = fitted.Width;
            window.Height = fitted.Height;
        }
        else if (fitted == wanted)
        {
            _sizeBeforeFitting.Remove(window);
        }
        if (!move) return;
        at = PixelsOf(window);
        // Math.Max keeps the left or top edge on screen when the window is larger than the area.
        double x = Math.Clamp(at.X, work.Left, Math.Max(work.Left, work.Right - at.Width));
        double y = Math.Clamp(at.Y, work.Top, Math.Max(work.Top, work.Bottom - at.Height));
        if (Math.Abs(x - at.X) >= 1 || Math.Abs(y - at.Y) >= 1)
            SetWindowPos(hwnd, IntPtr.Zero, (int)Math.Round(x), (int)Math.Round(y), 0, 0, 0x0015);
    }

    private static double Overlap(Rect a, Rect b)
    {
        Rect both = Rect.Intersect(a, b);
        return both.IsEmpty ? 0 : both.Width * both.Height;
    }

    private static Rect PixelsOf(Window window)
    {
        GetWindowRect(new WindowInteropHelper(window).Handle, out WindowRect rect);
        return new Rect(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
    }

    /// <summary>
    /// A pixel point is on the table when any chosen display contains it.
    /// </summary>
    private static bool OnTable(Point pixels) => Screens.Chosen().Any(d => d.Pixels.Contains(pixels));

    private bool WorkshopShown => WorkshopDocked
        ? WorkshopDock.Visibility == Visibility.Visible
        : _workshopFloat?.IsVisible ?? false;

    private void CreateWorkshop()
    {
        _workshop = new WorkshopPanel(this);
        string? tab = _prefs.WorkshopTab;
        if (tab != null) _workshop.ShowTab(tab);
        // The flag lets SetWorkshopDocked reuse the saved floating position, and saving is off so
        // that restoring does not rewrite the preferences. The shown state is applied after
        // docking, because docking marks the workshop as shown.
        _restoringWorkshop = true;
        try { SetWorkshopDocked(_prefs.WorkshopDocked, false); }
        finally { _restoringWorkshop = false; }
        if (!_prefs.WorkshopShown) HideWorkshop();
    }

    private void SaveWorkshop()
    {
        if (_workshop == null) return;
        double[]? at = _prefs.WorkshopAt;
        // The saved pixels are kept when the float has no handle or no size, so a docked workshop
        // keeps its last floating spot.
        if (_workshopFloat != null && new WindowInteropHelper(_workshopFloat).Handle != IntPtr.Zero)
        {
            Rect pixels = PixelsOf(_workshopFloat);
            if (pixels.Width > 0 && pixels.Height > 0) at = [pixels.X, pixels.Y, pixels.Width, pixels.Height];
        }
        _prefs = _prefs with { WorkshopShown = WorkshopShown, WorkshopTab = _workshop.Tab, WorkshopAt = at };
        _prefs.Save();
    }

    /// <summary>Where the floating workshop last was, if its title still sits on a screen.</summary>
    private Rect? LastWorkshopFloat()
    {
        double[]? at = _prefs.WorkshopAt;
        // A saved spot is rejected if it is malformed or under 100 pixels on a side, or if the
        // point 20 pixels down its centre line is in no working area.
        if (at == null || at.Length != 4 || at[2] < 100 || at[3] < 100) return null;
        var rect = new Rect(at[0], at[1], at[2], at[3]);
        var middle = new Point(rect.X + rect.Width / 2, rect.Y + 20);
        if (!Screens.All().Any(d => d.WorkPixels.Contains(middle))) return null;
        return rect;
    }

    public void SetWorkshopDocked(bool docked) => SetWorkshopDocked(docked, true);

    private void SetWorkshopDocked(bool docked, bool save)
    {
        if (_workshop == null) return;
        WorkshopDocked = docked;
        if (docked)
        {
            if (_workshopFloat != null)
            {
                // The panel is taken out of the float before it is released, so it can be parented
                // to the dock.
                _workshopFloat.Content = null;
                _workshopFloat.Release();
                _workshopFloat = null;
            }
            WorkshopDock.Child = _workshop;
            WorkshopDock.Visibility = Visibility.Visible;
            PlaceWorkshopDock();
        }
        else
        {
            WorkshopDock.Child = null;
            WorkshopDock.Visibility = Visibility.Collapsed;
            Display bar = BarDisplay;
            _workshopFloat = new WorkshopFloat(this)
            {
                Owner = this,
                Content = _workshop,
                Height = Math.Max(320, Math.Min(780, bar.WorkingArea.Height - 120)),
            };
            Rect? last = _restoringWorkshop ? LastWorkshopFloat() : null;
            if (last is Rect at)
            {
                IntPtr hwnd = new WindowInteropHelper(_workshopFloat).EnsureHandle();
                KeepOnScreen(_workshopFloat, hwnd);
                // Saved pixels are applied directly, so the window lands at the same physical spot
                // whatever the screen's scaling.
                for (int i = 0; i < 2; i++)
                    SetWindowPos(hwnd, IntPtr.Zero, (int)at.X, (int)at.Y, (int)at.Width, (int)at.Height, 0x0014);
            }
            else
            {
                PlaceWindow(_workshopFloat, bar, 24, 90);
            }
            _workshopFloat.Show();
        }
        _workshop.ShowPin(docked);
        // Docking either way shows the workshop.
        WorkshopToggle.IsChecked = true;
        if (save)
        {
            _prefs = _prefs with { WorkshopDocked = docked };
            _prefs.Save();
        }
    }

    private void PlaceWorkshopDock()
    {
        Rect main = BarMain;
        // The dock sits under the bar, treated as at least 44 tall, and is never under 300 high.
        double top = main.Top + 8 + Math.Max(BarSize.Height, 44) + 12;
        Canvas.SetLeft(WorkshopDock, main.Left + 12);
        Canvas.SetTop(WorkshopDock, top);
        WorkshopDock.Width = WorkshopWidth;
        WorkshopDock.Height = Math.Max(300, main.Bottom - top - 12);
    }

    private void ToggleWorkshop()
    {
        if (WorkshopShown) HideWorkshop();
        else ShowWorkshop();
    }

    private void ShowWorkshop()
    {
        if (_workshop == null) return;
        if (WorkshopDocked)
        {
            WorkshopDock.Visibility = Visibility.Visible;
        }
        else
        {
            _workshopFloat?.Show();
            _workshopFloat?.Activate();
        }
        WorkshopToggle.IsChecked = true;
        SaveWorkshop();
    }

    public void HideWorkshop()
    {
        if (WorkshopDocked) WorkshopDock.Visibility = Visibility.Collapsed;
        else _workshopFloat?.Hide();
        WorkshopToggle.IsChecked = false;
        // Keyboard focus returns to the layout window, where its KeyDown handler runs.
        Focus();
        SaveWorkshop();
    }

    /// <summary>Brings the floating workshop back to the bar screen once it is off every chosen screen.</summary>
    private void KeepWorkshopOnTable()
    {
        if (_workshopFloat == null) return;
        Rect at = PixelsOf(_workshopFloat);
        // The test point is near the top-left of the title area; if it is on any chosen screen,
        // the float stays where it is.
        if (OnTable(new Point(at.Left + 40, at.Top + 20))) return;
        // The window's size is kept; it is only moved to the bar screen's usual floating spot.
        PlaceWindow(_workshopFloat, BarDisplay, 24, 90, true);
    }

    private void CloseWorkshop()
    {
        // The panel is detached before the float is released.
        _workshop?.Detach();
        _workshopFloat?.Release();
    }
}
