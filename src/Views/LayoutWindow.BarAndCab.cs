using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using LocoSim.Models;
using LocoSim.Rendering;
using LocoSim.Services;
using LocoSim.ViewModels;

namespace LocoSim.Views;

/// <summary>
/// The table's own state, the bar's read-outs, and where the cab and other windows go.
/// </summary>
public partial class LayoutWindow : Window
{
    /// <summary>Seconds between autosaves.</summary>
    private const double AutosaveEvery = 60;
    /// <summary>How wide the workshop is, docked or floating.</summary>
    private const double WorkshopWidth = 360;
    /// <summary>How wide a walk-through marker is; also the height of one level on the table.</summary>
    private const double SpotSize = 34;
    /// <summary>How wide one square of falling weather is.</summary>
    private const double CellSize = 440;
    /// <summary>How much table one square of falling weather covers at full strength.</summary>
    private const double TablePerCell = CellSize * CellSize;
    /// <summary>Where a platform's edge is, across a station drawn at its own origin.</summary>
    private const double EdgeY = 29;
    /// <summary>The most frames a second a see-through window draws while the camera holds still.</summary>
    private const double SeeThroughFps = 30;
    /// <summary>The most frames a second a see-through window draws while the camera moves.</summary>
    private const double SeeThroughMovingFps = 60;
    /// <summary>Seconds between refreshes of the frame readout.</summary>
    private const double ReadoutEvery = 0.25;
    /// <summary>Seconds it takes someone to walk off a platform.</summary>
    private const double LeaveTime = 2;
    /// <summary>Seconds it takes someone to step from their spot to a carriage door.</summary>
    private const double BoardTime = 1;
    /// <summary>The camera's glide closes most of its gap in this many seconds.</summary>
    private const double GlideTime = 0.3;
    /// <summary>How far ahead of a followed train the camera looks, at most.</summary>
    private const double MaxLookAhead = 120;
    /// <summary>How wide a walk-through card is.</summary>
    private const double CardWidth = 440;
    /// <summary>How wide the welcome card is.</summary>
    private const double WelcomeWidth = 420;

    private readonly LayoutViewModel _vm;
    private readonly bool _swapped;
    private readonly bool _reopenCab;

    // The camera.
    private bool _following;
    private bool _gliding;
    private Point _camCenter;
    private Point _goalCenter;
    private Point? _lastFocus;
    private Vector _trainVelocity;
    private double _cacheAt;
    private BitmapCache? _carCache;
    private DispatcherTimer? _zoomSettle;
    private bool _showingZoom;

    // The screens and where the bar sits on them.
    private Size _windowSize;
    private int _barScreen;
    private Vector _origin;
    private bool _placing;
    private bool _barMoving;
    private Point? _barGrab;

    // The windows the table opens.
    private EngineerWindow? _engineer;
    private bool _placingCab;
    private bool _cabExpanded;
    private Rect _cabBefore;
    private WorkshopPanel? _workshop;
    private WorkshopFloat? _workshopFloat;
    private bool _restoringWorkshop;
    private DisplayReport? _display;
    private DisplayCheckWindow? _displayWindow;
    private NewRailwayWindow? _newRailway;
    private HelpWindow? _help;
    private ReportWindow? _report;

    // The frame readout and the frame test.
    private Border? _readout;
    private TextBlock? _readoutText;
    private double _sinceReadout;
    private double _sinceLog;
    private double _testClock;
    private (double Hour, bool PassesTime, bool Followed,
        (WeatherKind Wanted, WeatherKind Falling, double Intensity, double Wet, double Snow, bool Changes) Weather)? _testWas;
    private double _workTook;
    private TimeSpan _lastTick;

    // Notices, steam, passengers and autosaving.
    private string? _lastNotice;
    private bool _platformsNoted;
    private bool _autosaveFailed;
    private SteamCloud? _steam;

    // The trial, the welcome and the walk-through.
    private int _trialMinutes;
    private bool _unlocking;
    private bool _swapping;
    private bool _welcoming;
    private double _welcomeSeconds;
    private Walkthrough? _walkthrough;
    private WalkthroughStep? _cardShows;
    private Border? _card;
    private Border? _ring;
    private FrameworkElement? _ringAround;

    // Weather and boards.
    private WeatherKind _cellsOf;
    private bool _boardsShown;
    private bool _boardsDue;
    private DateTime _boardsNext;

    // The mouse.
    private Point? _mouse;
    private Point? _boxFrom;
    private Point? _panFrom;
    private bool _dragging;
    private bool _dragMoved;
    private Point _dragLast;
    private Point _dragScreen;
    private bool _trainReversed;

    /// <summary>The bar's laid-out size: nothing before its first layout.</summary>
    private Size BarSize => TopBar.RenderSize;

    /// <summary>Whether the cab is pinned where it is (and opens there next time).</summary>
    private bool CabDocked => _prefs.CabDocked;

    /// <summary>What the first walk-through card takes below the bar, before it has been laid out.</summary>
    private double CardRoomForLesson => 110 * _barScale;

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetWindowRect(IntPtr hWnd, out WindowRect rect);

    // ------------------------------------------------------------ the view model's news

    /// <summary>People came or went: the bar's count, the crowds on the platforms and the boards' waiting counts.</summary>
    private void Vm_PassengersChanged(object? sender, EventArgs e)
    {
        ShowPassengers();
        DrawCrowds();
        _boardsDue = true;
    }

    private void Vm_FreightChanged(object? sender, EventArgs e) => ShowFreight();

    /// <summary>A plane landed or left: the flight boards.</summary>
    private void Vm_AirportsChanged(object? sender, EventArgs e) => _boardsDue = true;

    /// <summary>Something was banked or a goal met: the bar's counts are the day's.</summary>
    private void Vm_LedgerChanged(object? sender, EventArgs e)
    {
        ShowPassengers();
        ShowFreight();
        GoalsText.Text = _vm.Layout.Ledger.Today.Met.Count.ToString();
    }

    /// <summary>A train's orders or the track closed to trains: the boards, the no-entry markers and the selected train's stops.</summary>
    private void Vm_OrdersChanged(object? sender, EventArgs e)
    {
        _boardsDue = true;
        DrawSignals();
        DrawCrowds();
    }

    /// <summary>The day's events changed the table: works closing a line, a crowd turning up at a platform.</summary>
    private void Vm_EventsChanged(object? sender, EventArgs e)
    {
        DrawSignals();
        Vm_PassengersChanged(sender, e);
    }

    // ------------------------------------------------------------ the bar

    /// <summary>The day's passenger journeys, shown while the railway has passenger trains.</summary>
    private void ShowPassengers()
    {
        PassengersText.Text = _vm.Layout.Ledger.Today.Journeys.ToString();
        PassengersChip.Visibility = _vm.Layout.Trains.Any(t => t.Powered && t.Role == TrainRole.Passenger)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The day's wagonloads delivered, shown while the railway has goods trains.</summary>
    private void ShowFreight()
    {
        FreightText.Text = _vm.Layout.Ledger.Today.Wagonloads.ToString();
        FreightChip.Visibility = _vm.Layout.Trains.Any(t => t.Powered && t.Role == TrainRole.Goods)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The play button by the clock.</summary>
    private void ShowTime()
    {
        bool passes = _vm.TimePasses;
        TimeToggle.IsChecked = passes;
        TimeIcon.Text = passes ? "\uE769" : "\uE768";
        TimeToggle.ToolTip = passes ? "Time passes, a day in ten minutes: click to hold the clock"
            : "The clock is held: click to let time pass, a day in ten minutes";
    }

    private void Time_Click(object sender, RoutedEventArgs e) => _vm.TimePasses = TimeToggle.IsChecked == true;

    /// <summary>The speaker: muted or not, and how loud.</summary>
    private void ShowSound()
    {
        bool on = SoundToggle.IsChecked == true;
        SoundIcon.Text = on ? "\uE767" : "\uE74F";
        SoundToggle.ToolTip = on ? $"Sound on, {VolumeSlider.Value * 100:0}%: click to mute" : "Sound off: click to turn it on";
    }

    private void Sound_Click(object sender, RoutedEventArgs e)
    {
        bool on = SoundToggle.IsChecked == true;
        TrainSounds.Muted = !on;
        _prefs = _prefs with { SoundOn = on };
        _prefs.Save();
        ShowSound();
    }

    private void Volume_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!IsLoaded) return;
        TrainSounds.Volume = e.NewValue;
        // Setting the slider from the preferences as the table opens saves nothing.
        if (e.NewValue != _prefs.Volume)
        {
            _prefs = _prefs with { Volume = e.NewValue };
            _prefs.Save();
        }
        ShowSound();
    }

    private void Report_Click(object sender, RoutedEventArgs e) => ShowReport();

    /// <summary>The update chip: the page of a newer version, or a look for one now.</summary>
    private void UpdateChip_Click(object sender, RoutedEventArgs e)
    {
        if (App.Current.Updates is not { } check) return;
        if (check.State != UpdateCheck.Status.Available) { _ = check.CheckAsync(asked: true); return; }
        try { Process.Start(new ProcessStartInfo(check.PageUrl) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { /* no browser to take you there */ }
    }

    /// <summary>Records every label's width while they're all shown, so the bar knows what each takes before it first fits them.</summary>
    private void ReserveBarWidths()
    {
        foreach (TextBlock label in new[] { AroundLabel, RunLabel, UnlockLabel, FitLabel, FollowLabel, ZoomLabel })
        {
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            _labelWidths[label] = label.DesiredSize.Width;
        }
    }

    /// <summary>Drag the bar by a gap and drop it on another screen; the workshop and new windows go with it.</summary>
    private void HookBarDrag()
    {
        TopBar.MouseLeftButtonDown += (_, e) =>
        {
            // Only the bar's own background: its buttons take their own clicks.
            if (!ReferenceEquals(e.OriginalSource, TopBar)) return;
            _barMoving = true;
            _barGrab = e.GetPosition(TopBar);
            TopBar.CaptureMouse();
            e.Handled = true;
        };
        TopBar.MouseMove += (_, e) =>
        {
            if (!_barMoving || _barGrab is not { } grab) return;
            Point at = e.GetPosition(BarLayer);
            Canvas.SetLeft(TopBar, at.X - grab.X);
            Canvas.SetTop(TopBar, at.Y - grab.Y);
            e.Handled = true;
        };
        TopBar.MouseLeftButtonUp += (_, e) =>
        {
            if (!_barMoving) return;
            e.Handled = true;
            // The screen it's let go over takes the bar; anywhere else, it goes back.
            Point pixels = PointToScreen(e.GetPosition(this));
            int screen = TableDisplays.ToList().FindIndex(d => d.Pixels.Contains(pixels));
            if (screen >= 0 && screen != _barScreen)
            {
                _barScreen = screen;
                _prefs = _prefs with { BarScreen = TableDisplays[screen].Name };
                _prefs.Save();
                ScaleBar();
                SyncCamera();
                KeepWorkshopOnTable();
                CheckDisplays();
            }
            TopBar.ReleaseMouseCapture();
        };
        // Letting go, or losing the mouse some other way, puts the bar in its place.
        TopBar.LostMouseCapture += (_, _) =>
        {
            if (!_barMoving) return;
            _barMoving = false;
            _barGrab = null;
            PlaceBar();
        };
    }

    // ------------------------------------------------------------ the windows the table opens

    /// <summary>The day's report (D, or one of the bar's counts); a second call brings the open one forward.</summary>
    public void ShowReport()
    {
        if (_report is null)
        {
            _report = new ReportWindow(_vm) { Owner = this };
            CentreOnBarScreen(_report);
            _report.Closed += (_, _) => _report = null;
            _report.Show();
        }
        _report.Activate();
    }

    /// <summary>A new cab opens where it was pinned, if that is still on a screen; otherwise at the bottom right of the other screen (the bar's, with only one).</summary>
    private void PlaceCab()
    {
        if (_engineer is not { } cab) return;
        cab.ShowDocked(CabDocked);
        // The moves below aren't the driver's: KeepCabDocked leaves them alone.
        _placingCab = true;
        if (CabDocked && _prefs.CabAt is [var x, var y, var width, var height] && width >= 100 && height >= 100
            && Screens.All().Any(d => d.WorkPixels.Contains(new Point(x + width / 2, y + 20))))
        {
            IntPtr hwnd = new WindowInteropHelper(cab).EnsureHandle();
            KeepOnScreen(cab, hwnd);
            SetPixels(hwnd, new Rect(x, y, width, height));
        }
        else
        {
            Display other = OtherDisplay;
            PlaceWindow(cab, other, Math.Max(0, other.WorkingArea.Width - cab.Width - 12),
                Math.Max(0, other.WorkingArea.Height - cab.Height - 12));
        }
        _placingCab = false;
    }

    /// <summary>The cab's pin: pinned, it stays on a screen and opens where it is next time.</summary>
    public void SetCabDocked(bool docked)
    {
        _prefs = _prefs with { CabDocked = docked };
        _prefs.Save();
        _engineer?.ShowDocked(docked);
        KeepCabDocked();
    }

    /// <summary>The cab fills its screen, or goes back to where it was before.</summary>
    public void SetCabExpanded(bool expanded)
    {
        if (_engineer is not { } cab || expanded == _cabExpanded) return;
        if (expanded)
        {
            _cabBefore = PixelsOf(cab);
            _cabExpanded = true;
            FillScreenWithCab();
        }
        else
        {
            _cabExpanded = false;
            IntPtr hwnd = new WindowInteropHelper(cab).Handle;
            _placingCab = true;
            SetPixels(hwnd, _cabBefore);
            _placingCab = false;
            KeepCabDocked();
        }
        cab.ShowExpanded(expanded);
    }

    /// <summary>Sets a window to a rectangle of pixels; twice, like PlaceWindow, so the size lands right after any scaling change from the move.</summary>
    private static void SetPixels(IntPtr hwnd, Rect at)
    {
        for (int i = 0; i < 2; i++)
            SetWindowPos(hwnd, IntPtr.Zero, (int)at.X, (int)at.Y, (int)at.Width, (int)at.Height, 0x0014);
    }

    /// <summary>Once per window: each time it is let go after a move or resize it is fitted onto the screen it mostly sits on, and fitted again when it lands on a screen of another scale.</summary>
    private void KeepOnScreen(Window window, IntPtr hwnd)
    {
        if (!_keptOnScreen.Add(window)) return;
        HwndSource.FromHwnd(hwnd)?.AddHook((IntPtr _, int msg, IntPtr _, IntPtr _, ref bool _) =>
        {
            // WM_EXITSIZEMOVE: dropped after a move or resize. WM_DPICHANGED: now on a screen of
            // another scale, so only its size is fitted (Windows is still moving it).
            if (msg is 0x0232 or 0x02E0)
            {
                bool move = msg == 0x0232;
                Dispatcher.BeginInvoke(DispatcherPriority.Background, () => FitOnScreen(window, move));
            }
            return IntPtr.Zero;
        });
        window.Closed += (_, _) => { _keptOnScreen.Remove(window); _sizeBeforeFitting.Remove(window); };
    }
}
