using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using LocoSim.Models;

namespace LocoSim.ViewModels;

/// <summary>
/// The model behind the railway table: the layout itself, the tools and how to use them, and
/// everything the cards around the edges say. The table window shows it and handles the mouse;
/// the panels send it commands.
/// </summary>
public sealed partial class LayoutViewModel : ObservableObject
{
    public Layout Layout { get; private set; } = new();
    public const string DesktopBackdrop = "Desktop";
    public static readonly string[] Backdrops = ["Meadow", "Winter", "Desert", DesktopBackdrop];

    public const double BaseScale = 1.5;
    public const double TableHeight = 720;
    public const double CoupleSpeed = 25;
    public const double GroupTurn = 22.5;
    private const double SnapReach = 24;
    private const double StarterDockRoom = 400;
    private const string TrippedNote = "Passed a red signal: emergency stop";

    public ObservableCollection<Train> Trains { get; } = [];
    public Signalling Signalling { get; } = new();
    private bool _signalsStale = true;
    private readonly Random _random = new();
    private readonly Random _diaryRandom = new();

    /// <summary>The screens, in WPF's logical pixels. Set by the bar when it opens.</summary>
    public IReadOnlyList<Rect> Monitors { get; set; } = [new Rect(0, 0, 1600, 900)];

    /// <summary>How many pixels of each screen the control bar's card takes.</summary>
    public double BarRoom { get; set; } = 50;

    /// <summary>Which of the screens the bar is on.</summary>
    public int BarScreen { get; set; }

    public Vector Origin { get; set; }

    /// <summary>How much the table is drawn up: more on taller screens, within limits.</summary>
    public double TableScale => Math.Clamp(Monitors[0].Height / TableHeight, 1, BaseScale);

    /// <summary>Where a point in the table window lies on the table itself.</summary>
    public Point WorldOf(Point window) =>
        new((window.X + Origin.X) / TableScale, (window.Y + Origin.Y) / TableScale);

    [ObservablePropertyAttribute]
    private Tool _tool;

    [ObservablePropertyAttribute]
    private TrackPieceDef _pieceDef;

    [ObservablePropertyAttribute]
    private int _level;

    [ObservablePropertyAttribute]
    private TrackStyle _style;

    [ObservablePropertyAttribute]
    private double _ghostRotation;

    [ObservablePropertyAttribute]
    private SceneryKind _sceneryKind;

    [ObservablePropertyAttribute]
    private double _terrainSize = 110;

    [ObservablePropertyAttribute]
    private TerrainKind _terrainKind;

    [ObservablePropertyAttribute]
    private TrainKind _trainKind;

    [ObservablePropertyAttribute]
    private int _carCount = 5;

    [ObservablePropertyAttribute]
    private TrainRole _trainRole;

    [ObservablePropertyAttribute]
    private string _backdrop = "Meadow";

    [ObservablePropertyAttribute]
    private object? _selected;

    [ObservablePropertyAttribute]
    private Train? _activeTrain;

    [ObservablePropertyAttribute]
    private string _status = "";

    public LayoutViewModel()
    {
        _pieceDef = TrackCatalog.Get("straight");
    }

    /// <summary>Things happened on the table, and its view needs asking to catch up.</summary>
    public event EventHandler? LayoutChanged;

    /// <summary>The train list changed (put on, removed, coupled or split).</summary>
    public event EventHandler? TrainsChanged;

    /// <summary>A step of the running railway is done.</summary>
    public event EventHandler? Stepped;

    public void NotifyLayoutChanged()
    {
        _signalsStale = true;
        LayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A switch was thrown, by hand or by a train's route, so the signal blocks are worked out
    /// again and the view redraws it.
    /// </summary>
    public event EventHandler? SwitchesThrown;

    /// <summary>Work out what each signal shows, rebuilding the blocks first if the track has changed.</summary>
    public void UpdateSignals() { if (_signalsStale) { Signalling.Rebuild(Layout); _signalsStale = false; } Signalling.Update(Layout); }
    private void NotifySwitchesThrown() { _signalsStale = true; SwitchesThrown?.Invoke(this, EventArgs.Empty); }

    /// <summary>
    /// The signal spot under the mouse: the connector at the end of the nearest piece that joins
    /// another. Null if the mouse's not there.
    /// </summary>
    public Signal? SignalSpot(Point mouse)
    {
        var hit = Layout.NearestTrack(mouse, 30, p => !p.Def.IsTurntable, false);
        // Turntables are skipped; only a piece within 30 of the mouse counts.
        if (hit is not ({ } piece, _, _, _))
            return null;
        // Which end: the one nearest the mouse, of the ones with somewhere to go (a stub has
        // nothing to protect).
        int end = -1;
        // Only an end within 110 of the mouse is picked; ends with no link are skipped, so a
        // signal never guards a stub.
        var reach = 110.0;
        for (int i = 0; i < piece.Def.Connectors.Count; i++)
        {
            if (piece.Links[i] == null)
                continue;
            var d = (piece.ConnectorAt(i).Item1 - mouse).Length;
            if (d < reach) { reach = d; end = i; }
        }
        // A Signal is a piece and an end; Contains and Remove in ToggleSignal rely on two equal
        // ones matching, not on being the same object.
        return end < 0 ? null : new Signal(piece, end);
    }

    /// <summary>
    /// Put up the signal under the mouse, or take down the one already there: for trains
    /// running toward that end of its piece.
    /// </summary>
    public void ToggleSignal(Point mouse)
    {
        var spot = SignalSpot(mouse);
        if (spot == null)
        {
            Status = "Click on track, near the end of a piece that joins another.";
            return;
        }
        if (Layout.Signals.Contains(spot))
        {
            Remember("take down a signal");
            Layout.Signals.Remove(spot);
        }
        else
        {
            Remember("put up a signal");
            Layout.Signals.Add(spot);
        }
        NotifyLayoutChanged();
    }

    /// <summary>
    /// Set a train's orders: drive itself around the track, or hand it back to the engineer's
    /// controls.
    /// </summary>
    public void SetAuto(Train train, bool on)
    {
        // A train with no locomotive can't drive itself; AutoChanged still fires so the overview's
        // switch snaps back.
        if (on && !train.Powered)
        {
            Status = train.Name + " has no locomotive to drive it. Couple a train on to move them.";
            AutoChanged?.Invoke(this, EventArgs.Empty);
            return;
        }
        train.Auto = on;
        // Any shed run, current job and held route are dropped whether auto goes on or off;
        // SendToShed sets ShedBound again after this.
        train.ShedBound = false;
        train.Doing = null;
        Signalling.Release(train); // lets go of any route it held
        if (!on)
        {
            train.Throttle = 0;
            // Handing a train back shuts the throttle and puts the brake half on, so it doesn't
            // run off under a driver who hasn't touched it.
            train.Brake = 0.5;
        }
        Status = on
            ? train.Name + " is driving itself: obeying the signals, calling at stations, turning back at the end of the line."
            : train.Name + " is yours to drive.";
        AutoChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Send a train to drive itself to the engine shed, if it can get there.</summary>
    public void SendToShed(Train train)
    {
        if (Signalling.ShedStops.Count == 0)
        {
            Status = "There's no engine shed over the track. Put one over a siding (Scenery, Buildings): it lines up with the track it's put on.";
            return;
        }
        if (Signalling.ShedStops.Any(s => train.Occupies(s.Piece)))
        {
            Status = train.Name + " is in the engine shed already.";
            return;
        }
        if (!Signalling.CanReachShed(train))
        {
            // The turntable message only shows when there is a turntable and the train can't turn.
            Status = !Signalling.CanTurn(train) && Layout.Pieces.Any(p => p.Def.IsTurntable)
                ? train.Name + " is too long for the turntable on the way to the shed. Uncouple the engine (U in the cab) and send it on its own."
                : "There's no way from " + train.Name + " to the engine shed.";
            return;
        }
        SetAuto(train, true);
        // SetAuto refuses an unpowered train, so the shed order is only given if auto really went
        // on.
        if (!train.Auto)
            return;
        train.ShedBound = true;
        Status = train.Name + " is on its way to the engine shed"
            + (Layout.Pieces.Any(p => p.Def.IsTurntable) ? ", turning on the turntable if it's on the way." : ".");
    }

    /// <summary>Move the turntables on by <paramref name="dt"/>.</summary>
    public bool StepTurntables(double dt) => Turntables.Step(Layout, dt);

    /// <summary>
    /// Turn a turntable by <paramref name="steps"/>, and whatever train stands on it. A turntable
    /// held for a route, or lined up for a train on its way, isn't turned.
    /// </summary>
    public bool TurnTable(PlacedTrack table, int steps)
    {
        if (!table.Def.IsTurntable)
            return false;
        if (Signalling.LockedFor(table) is { } held)
        {
            Status = "The turntable is held for " + held.Name + "'s route.";
            return false;
        }
        // Not one that's waiting for a train to arrive: turning it now would swing it away from
        // the train before the train can be on.
        if (table.LinedUpFor is { Auto: true } expected && Turntables.On(expected, table) is null)
        {
            Status = "The turntable is lined up for " + expected.Name + ", on its way to it.";
            return false;
        }
        if (Turntables.Turn(table, steps, Layout) is { } problem)
        {
            Status = problem;
            return false;
        }
        // A train whose place on the table is unknown (null) isn't named; only a train that is on
        // it.
        var onTable = Layout.Trains.FirstOrDefault(t => Turntables.On(t, table) == true);
        Status = onTable == null
            ? "Turning the turntable."
            : "Turning " + onTable.Name + " on the turntable.";
        return true;
    }

    /// <summary>Turn a turntable to the road that runs nearest a point: turn toward where you want to go.</summary>
    public bool TurnTableToward(PlacedTrack table, Point at)
    {
        var stall = Turntables.StallNearest(table, at);
        return TurnTable(table, Turntables.StepsToMeet(table, stall));
    }

    /// <summary>
    /// Leave the last <paramref name="count"/> cars standing where the train is, as wagons of
    /// their own.
    /// </summary>
    public bool UncoupleLast(Train train, int count)
    {
        if (Math.Abs(train.Speed) > 1)
        {
            Status = "Stop " + train.Name + " before uncoupling.";
            return false;
        }
        var keep = train.Cars.Count - count;
        // Keep is raised so the last engine or tender stays with the train. With engine, tender
        // and three cars, uncoupling 4 keeps 2 and leaves 3.
        if (train.Powered) // the engine and its tender always stay with the train
            keep = Math.Max(keep, train.Cars.FindLastIndex(c => Train.IsPower(c.Kind) || c.Kind == CarKind.Tender) + 1);
        var left = train.Uncouple(keep, NextWagonsName());
        if (left == null)
        {
            Status = train.Name + " has nothing to uncouple.";
            return false;
        }
        if (train.Powered)
            foreach (var car in left.Cars) car.LeftBy = train.Name;
        Layout.Trains.Add(left);
        // The new train changes the blocks, so the signals are rebuilt on the next update.
        _signalsStale = true;
        SyncTrains();
        Status = $"{train.Name} left {left.Cars.Count} {(left.Cars.Count == 1 ? "car" : "cars")} standing: {left.Name}.";
        return true;
    }

    /// <summary>A name for the next standing wagons: Wagons 1, 2, ... the ones that aren't taken.</summary>
    private string NextWagonsName()
    {
        int n = 1;
        // The lowest free number is used; Wagons 2 is reused once it's gone, even while Wagons 3
        // stays.
        while (Layout.Trains.Any(t => t.Name == $"Wagons {n}"))
            n++;
        return $"Wagons {n}";
    }

    /// <summary>Make a train a goods train or a passenger train.</summary>
    public void SetRole(Train train, TrainRole role)
    {
        train.Role = role;
        // The route held was worked out for the old role, so it is let go.
        Signalling.Release(train); // the route it held was for its old work
        Status = role == TrainRole.Goods
            ? train.Name + " is a goods train: on auto-drive it works the goods yard and runs through the platforms."
            : train.Name + " is a passenger train: on auto-drive it calls at the platforms.";
        AutoChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Someone put a train on or off self-drive, for the window's overview to catch up with.</summary>
    public event EventHandler? AutoChanged;

    private double _goalsDue;

    /// <summary>The goods traffic changed.</summary>
    public event EventHandler? FreightChanged;

    /// <summary>The passenger traffic changed.</summary>
    public event EventHandler? PassengersChanged;

    /// <summary>The airport's traffic changed.</summary>
    public event EventHandler? AirportsChanged;

    /// <summary>The ledger changed: something was banked or a goal was met.</summary>
    public event EventHandler? LedgerChanged;
    private int _ledgerSeen = -1;

    /// <summary>
    /// True when the status line is asking something rather than reporting it: the tools' own
    /// instructions and the flex tool's. Moving the mouse around says nothing then: it shouldn't
    /// bury what the line is asking while you work out where to click.
    /// </summary>
    public bool StatusIsHint
    {
        get
        {
            string what = Status;
            // It is a hint when the line is a tool's own instruction or a flex message; FlexJoined
            // only starts the text, so any hint after it counts.
            return what != null
                && (what == FlexPicked
                    || what.StartsWith(FlexJoined)
                    || Enum.GetValues<Tool>().Any(tool => ToolHint(tool) == what));
        }
    }

    private const string SignalHint = "Click near the end of a piece to put up a signal there, for trains running toward that end; click it again to take it down. Signals split the track into blocks, and show red while a train is in the block beyond.";

    /// <summary>What the status line asks, while a tool's on and nothing's been done yet.</summary>
    private static string ToolHint(Tool tool) => tool switch
    {
        Tool.Track => @"Click to lay track. Bring an end near open track to snap on. R or the wheel turns it, F flips it, PgUp/PgDn change the level.",
        Tool.Flex => FlexHint,
        Tool.Signal => SignalHint,
        Tool.Scenery => @"Click to place. R or the wheel turns it.",
        Tool.Terrain => @"Click to raise a hill or mountain, or to dig a lake. Track at the hill's level runs over it; lower track tunnels through.",
        Tool.Train => @"Click a track to put the train on it, facing the way the track runs (F before clicking to face it the other way).",
        Tool.Run => @"Click a switch to throw it. Drive from the engineer's HUD.",
        _ => @"Click to select, Shift+click to add; drag across empty table to select a box. Drag to move, R or the wheel to turn, Ctrl+D duplicate, Ctrl+C/Ctrl+V copy and paste, Del delete."
    };

    /// <summary>
    /// Put a new layout on the table. With <paramref name="undo"/>, the old one is kept (if it was
    /// edited) and can be walked back to.
    /// </summary>
    public void Replace(Layout layout, string? backdrop = null, string? undo = null)
    {
        if (undo != null)
        {
            // The old layout is kept before the snapshot, so KeepWhatsReplaced sees its own edited
            // flag, not the one Remember sets.
            KeepWhatsReplaced();
            // Remember sets Edited, so the old flag is saved and put back: taking the undo
            // snapshot alone must not mark an unedited layout as edited.
            bool edited = Layout.Edited;
            Remember(undo);
            Layout.Edited = edited;
        }
        // While this is set, setting Backdrop doesn't take an undo step of its own; the finally
        // clears it even if the ledger or backdrop throws.
        _replacing = true;
        try
        {
            Layout = layout;
            Selected = null;
            // Ledger days are numbered only while time passes; 0 otherwise.
            Layout.Ledger.Numbered(TimePasses ? Day : 0);
            // A backdrop not in the list is ignored and the current one stays.
            if (backdrop != null && Backdrops.Contains(backdrop))
                Backdrop = backdrop;
        }
        finally
        {
            _replacing = false;
        }
        SyncTrains();
        NotifyLayoutChanged();
    }

    /// <summary>Saves a layout that's about to be replaced, under a name it returns.</summary>
    public Func<Layout, string, string>? KeepReplaced { get; init; }

    /// <summary>A layout was saved, so the list of saved ones changed.</summary>
    public event EventHandler? SavedListChanged;

    private void KeepWhatsReplaced()
    {
        // Nothing is saved for an unedited or empty layout, or when no save function was given.
        if (KeepReplaced == null || !Layout.Edited || Layout.IsEmpty)
            return;
        try
        {
            string name = KeepReplaced(Layout, Backdrop);
            SavedListChanged?.Invoke(this, EventArgs.Empty);
            Status = "Your old railway is kept as \"" + name + "\", in the File tab's Load list.";
        }
        catch (Exception e)
        {
            // A failed save is reported and the replace still goes ahead; the old layout stays
            // reachable through undo.
            Status = "Your old railway couldn't be kept (" + e.Message + "). Undo brings it back, until LocoSim closes.";
        }
    }

    public void NewLayout()
    {
        Replace(new Layout(), null, "clear the table");
    }

    public void LoadShowcase()
    {
        var railway = ShowcaseLayout.Create(TableArea(true));
        Replace(railway.Layout, railway.Backdrop, "lay out the showcase");
        int driving = railway.Layout.Trains.Count(t => t.Powered && t.Auto);
        Status = $"The showcase: {driving} trains driving themselves - steam, diesel, high-speed, monorail, a tram and a trolley car in the streets where there's room, and a subway underneath; air ambulances and helicopters between the hospital and the airport - the Express calling only at Willoughby, "
            + "the goods train trading between the farm and the factory where there's room. Select a train for its orders; take one over in the engineer's HUD."
            + (railway.LeftOut.Count > 0 ? " Left out on these screens: " + string.Join("; ", railway.LeftOut) + "." : "");
    }

    /// <summary>
    /// The part of the table there's room for a railway on: below the bar, across all the screens
    /// or just the bar's own. Screens that share too little height fall back to the bar's screen.
    /// </summary>
    private Rect TableArea(bool allScreens)
    {
        // BarScreen is clamped, so a screen number out of range falls back to the first or last
        // screen.
        var bar = Monitors[Math.Clamp(BarScreen, 0, Monitors.Count - 1)];
        IReadOnlyList<Rect> screens = allScreens ? Monitors : new[] { bar };
        double left = screens.Min(m => m.Left);
        double right = screens.Max(m => m.Right);
        // Across screens only the height all of them share is used: the lowest top and the highest
        // bottom.
        double top = screens.Max(m => m.Top);
        double bottom = screens.Min(m => m.Bottom);
        // Less than 400 shared height falls back to the bar's screen alone.
        if (bottom - top < StarterDockRoom)
        {
            top = bar.Top;
            bottom = bar.Bottom;
            left = bar.Left;
            right = bar.Right;
        }
        // The bar's room is kept clear at the top, and the corners go from window pixels to table
        // units.
        return new Rect(WorldOf(new Point(left, top + BarRoom)), WorldOf(new Point(right, bottom)));
    }

    public GeneratedRailway BuildRailway(RailwayPlan plan, bool allScreens)
    {
        var railway = RailwayGenerator.Create(TableArea(allScreens), plan);
        Replace(railway.Layout, railway.Backdrop, "build a new railway");
        int trains = railway.Layout.Trains.Count;
        Status = $"A new railway: {trains} {(trains == 1 ? "train" : "trains")} driving themselves."
            + (railway.LeftOut.Count > 0 ? " Left out: " + string.Join("; ", railway.LeftOut) + "." : "");
        return railway;
    }

    /// <summary>Build a railway from a plan picked at random, trying again if a plan can't be built.</summary>
    public GeneratedRailway? BuildSurprise(Random random)
    {
        // Up to five random plans are tried; one that throws InvalidOperationException is skipped,
        // and null comes back if all fail.
        for (int i = 0; i < SurpriseTries; i++)
        {
            var plan = RailwayPlan.Surprise(random);
            try
            {
                // Across all screens only when there's more than one.
                var railway = BuildRailway(plan, Monitors.Count > 1);
                TimetableOn = false;
                TimePasses = false;
                TimeOfDay = new[] { 8, 12, 18.5 }[random.Next(3)];
                WeatherChanges = false;
                WeatherKind = plan.Setting == RailwaySetting.Winter ? WeatherKind.Snow : WeatherKind.Clear;
                return railway;
            }
            catch (InvalidOperationException)
            {
            }
        }
        return null;
    }

    public void LoadStarter()
    {
        var layout = SampleLayout.Create(TableArea(true));
        var bar = Monitors[Math.Clamp(BarScreen, 0, Monitors.Count - 1)];
        // The train stands to the right of at most 400 pixels (or a third of the screen) kept
        // clear at the left.
        var room = new Rect(new Point(bar.Left + Math.Min(StarterDockRoom, bar.Width / 3), bar.Top + BarRoom), bar.BottomRight);
        SampleLayout.StandTrain(layout, new Rect(WorldOf(room.TopLeft), WorldOf(room.BottomRight)),
            WorldOf(new Point(room.Left + room.Width * 0.3, room.Top + room.Height * 0.85)));
        // With no undo text, loading the starter takes no undo step and the old layout isn't kept.
        Replace(layout, "Meadow");
    }

    /// <summary>Clear the table for a lesson, keeping what's there (if anything) to come back to.</summary>
    public void ClearForLesson(bool keepWhatsThere)
    {
        // Marking the layout edited makes NewLayout keep it, even if it had been saved.
        if (keepWhatsThere && !Layout.IsEmpty)
            Layout.Edited = true;
        NewLayout();
    }

    /// <summary>Where a lesson starts laying track on the bar's screen, clear of the cards.</summary>
    public Point LessonStart(double leftRoom, double cardRoom)
    {
        var bar = Monitors[Math.Clamp(BarScreen, 0, Monitors.Count - 1)];
        var topLeft = WorldOf(new Point(bar.Left + Math.Min(leftRoom, bar.Width / 3), bar.Top + BarRoom + cardRoom));
        var bottomRight = WorldOf(bar.BottomRight);
        // A 720 by 480 area is centred in the room if it fits; the start is 480 across it. In a
        // 1200 wide room the area starts 240 in, so x is 720 in.
        double x = topLeft.X + Math.Max(0, (bottomRight.X - topLeft.X - 720) / 2) + 480;
        double y = topLeft.Y + Math.Max(0, (bottomRight.Y - topLeft.Y - 480) / 2);
        return new Point(x, y);
    }

    public void LoadSample()
    {
        Replace(SampleLayout.Create(TableArea(false)), "Meadow", "lay out the sample");
    }

    /// <summary>Bring the train list in step with the layout's trains, in the same order.</summary>
    private void SyncTrains()
    {
        // Removed trains go first, walking backward so removing keeps the indexes of what's left.
        for (int i = Trains.Count - 1; i >= 0; i--)
        {
            if (!Layout.Trains.Contains(Trains[i]))
                Trains.RemoveAt(i);
        }
        for (int i = 0; i < Layout.Trains.Count; i++)
        {
            int at = Trains.IndexOf(Layout.Trains[i]);
            if (at == i)
                continue;
            // Moving and inserting in place keeps the order the same as the layout's without
            // rebuilding the list, so views bound to it keep their items.
            if (at >= 0)
                Trains.Move(at, i);
            else
                Trains.Insert(i, Layout.Trains[i]);
        }
        // With no active train left, the first train takes over; null if there are none.
        if (ActiveTrain == null || !Layout.Trains.Contains(ActiveTrain))
            ActiveTrain = Layout.Trains.FirstOrDefault();
        TrainsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Where the piece being laid would go under the mouse: snapped onto the nearest open end
    /// that fits, or free. Fits is false when it would leave the levels there are.
    /// </summary>
    public (Point Pos, double Rotation, int Level, bool Snapped, bool Fits) GhostPose(Point mouse)
    {
        var def = PieceDef;
        double rotation = GhostRotation;
        // The mouse is at the piece's centre, not its origin.
        var pos = mouse - (Vector)Geo.Rotate(def.Center, rotation);
        (Point, double, int)? best = null;
        double bestScore = double.MaxValue;
        foreach (var (piece, _, at, heading, level) in Layout.OpenConnectors())
        {
            if (!Layout.Compatible(piece.Style, Style))
                continue;
            for (int i = 0; i < def.Connectors.Count; i++)
            {
                var connector = def.Connectors[i];
                double gap = (pos + (Vector)Geo.Rotate(connector.Pos, rotation) - at).Length;
                // Only connectors within 44 of an open end are tried.
                if (gap > 44)
                    continue;
                double turn = Geo.AngleBetween(connector.Heading + rotation, heading + 180);
                // Each degree of turn counts as 0.4 of a unit of gap, so a good angle can beat a
                // nearer end.
                double score = gap + turn * 0.4;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = Layout.SnapPose(def, i, at, heading, level);
                }
            }
        }
        if (best is { } snap)
        {
            var (snapPos, snapRotation, snapLevel) = snap;
            // A snapped piece doesn't fit if it would run past the levels; a free one is moved
            // back inside them instead.
            bool fits = Levels.IsValid(snapLevel + def.MinOffset) && Levels.IsValid(snapLevel + def.MaxOffset);
            return (snapPos, snapRotation, snapLevel, true, fits);
        }
        int free = Level;
        // Levels run from -1 to 2 here: the piece is pulled down until its top is within 2, then
        // up until its bottom is within -1.
        if (!Levels.IsValid(free + def.MaxOffset))
            free = Levels.Max - def.MaxOffset;
        if (!Levels.IsValid(free + def.MinOffset))
            free = Levels.Min - def.MinOffset;
        return (pos, rotation, free, false, true);
    }

    public PlacedTrack? PlaceTrack(Point mouse)
    {
        var (pos, rotation, level, snapped, fits) = GhostPose(mouse);
        if (!fits)
        {
            Status = "That would take the track above the high level or below the tunnels.";
            return null;
        }
        Remember("lay a " + PieceDef.Name.ToLowerInvariant());
        var piece = new PlacedTrack(PieceDef, pos, rotation, level, Style);
        Layout.Pieces.Add(piece);
        Layout.RebuildLinks();
        // The ghost takes the snapped piece's turn, so the next piece laid lines up with it.
        if (snapped)
            GhostRotation = rotation;
        NotifyLayoutChanged();
        return piece;
    }

    private const string FlexHint = "Click an open end of track, then the end to join it to: flex track bends to fit. Esc lets go of the first end.";
    private const string FlexPicked = "Now click the open end to join it to.";
    private const string FlexJoined = "Joined. ";
    private const double FlexReach = 36;

    /// <summary>The open end the flex tool joins from, once it's been picked.</summary>
    [ObservablePropertyAttribute]
    private (PlacedTrack Piece, int Connector)? _flexStart;

    /// <summary>The open end of track nearest the mouse, within reach, other than the one picked already.</summary>
    public (PlacedTrack Piece, int Connector, Point At)? OpenEndNear(Point mouse)
    {
        (PlacedTrack, int, Point)? nearest = null;
        double reach = FlexReach;
        foreach (var (piece, connector, at, _, _) in Layout.OpenConnectors())
        {
            // The end already picked is skipped, so the flex can't join an end to itself.
            if (FlexStart is ({ } start, var startConnector) && piece == start && connector == startConnector)
                continue;
            double gap = (at - mouse).Length;
            if (gap < reach)
            {
                reach = gap;
                nearest = (piece, connector, at);
            }
        }
        return nearest;
    }

    /// <summary>The flex track that would join the picked end to the one under the mouse, or why it can't.</summary>
    public (PlacedTrack? Piece, string? Problem) FlexPreview(Point mouse)
    {
        if (FlexStart is not ({ } start, var startConnector)
            || OpenEndNear(mouse) is not ({ } end, var endConnector, _))
            return (null, null);
        return Layout.FlexBetween(start, startConnector, end, endConnector);
    }

    public void FlexClick(Point mouse)
    {
        if (FlexStart == null)
        {
            if (OpenEndNear(mouse) is ({ } piece, var connector, _))
            {
                FlexStart = (piece, connector);
                Status = FlexPicked;
                return;
            }
            Status = "Click near an open end of track (they're ringed).";
            return;
        }
        var (flex, problem) = FlexPreview(mouse);
        if (flex == null)
        {
            Status = problem ?? "Click near the open end to join it to.";
            return;
        }
        Remember("lay flex track");
        Layout.Pieces.Add(flex);
        Layout.RebuildLinks();
        FlexStart = null;
        // The flex track is laid even if it doesn't join at both ends; the message says so.
        Status = flex.Links.All(l => l != null)
            ? FlexJoined + FlexHint
            : "Laid, but it didn't join up at both ends.";
        NotifyLayoutChanged();
    }

    public void FlipPiece()
    {
        if (PieceDef.FlipId is { } flip)
            PieceDef = TrackCatalog.Get(flip);
    }

    public void TurnGhost(double degrees)
    {
        GhostRotation = Geo.Norm(GhostRotation + degrees);
    }

    public bool RemovePiece(PlacedTrack piece)
    {
        if (Layout.TrainOn(piece) is { } train)
        {
            Status = train.Name + " is on that track. Move it or remove the train first.";
            return false;
        }
        Remember("remove the " + piece.Def.Name.ToLowerInvariant());
        Layout.Pieces.Remove(piece);
        Layout.Signals.RemoveAll(s => s.Piece == piece);
        Layout.RebuildLinks();
        if (Selected == piece)
            Selected = null;
        NotifyLayoutChanged();
        return true;
    }

    public void ChangeLevel(PlacedTrack piece, int by)
    {
        int level = piece.Level + by;
        // A change past the levels does nothing and says nothing.
        if (!Levels.IsValid(level + piece.Def.MinOffset) || !Levels.IsValid(level + piece.Def.MaxOffset))
            return;
        if (Layout.TrainOn(piece) is { } train)
        {
            Status = train.Name + " is on that track.";
            return;
        }
        // Raising or lowering the same piece again quickly is one undo step.
        Remember(by > 0 ? "raise the track" : "lower the track", piece);
        piece.Level = level;
        Layout.RebuildLinks();
        NotifyLayoutChanged();
        // Selected is raised again so the panel shows the new level.
        OnPropertyChanged(nameof(Selected));
    }

    public void SetBridge(PlacedTrack piece, BridgeStyle style)
    {
        Remember("change the bridge", piece);
        piece.Bridge = style;
        NotifyLayoutChanged();
    }

    public bool ThrowSwitch(PlacedTrack piece)
    {
        if (!piece.Def.IsSwitch)
            return false;
        if (Signalling.LockedFor(piece) is { } routed)
        {
            Status = "That switch is locked: it's on the route set for " + routed.Name + ".";
            return false;
        }
        if (Layout.TrainOn(piece) is { } train)
        {
            Status = "Can't throw a switch under " + train.Name + ".";
            return false;
        }
        // The switch goes to its next way, after the last back to the first.
        piece.SwitchState = (piece.SwitchState + 1) % piece.SwitchWays;
        NotifySwitchesThrown();
        return true;
    }

    public SceneryItem PlaceScenery(Point at)
    {
        Remember("place a " + SceneryItem.NameOf(SceneryKind).ToLowerInvariant());
        var item = new SceneryItem(SceneryKind, at, GhostRotation, _random.Next(1000));
        // An engine shed lines up with the track it's put over.
        if (SceneryKind == SceneryKind.EngineShed && ShedOver(at) is (var pos, var rotation))
        {
            item.Pos = pos;
            item.Rotation = rotation;
        }
        Layout.Scenery.Add(item);
        NotifyLayoutChanged();
        return item;
    }

    /// <summary>Where an engine shed put at a point would stand: on the rail track under it, along it.</summary>
    public (Point Pos, double Rotation)? ShedOver(Point at)
    {
        // Only a classic or high-speed track piece within 40, not a turntable, lines up a shed.
        var hit = Layout.NearestTrack(at, 40, p => !p.Def.IsTurntable && p.Style is TrackStyle.Classic or TrackStyle.HighSpeed, false);
        if (hit is not ({ } piece, var route, var along, _))
            return null;
        var (pos, rotation, _) = piece.Sample(route, along);
        return (pos, rotation);
    }

    public TerrainPatch PlaceTerrain(Point at)
    {
        Remember(TerrainKind == TerrainKind.Lake ? "dig a lake" : "raise a " + TerrainKind.ToString().ToLowerInvariant());
        var patch = new TerrainPatch(TerrainKind, at, TerrainSize, TerrainSize * 0.7);
        Layout.Terrain.Add(patch);
        NotifyLayoutChanged();
        return patch;
    }

    public void RemoveSelected()
    {
        switch (Selected)
        {
            case PlacedTrack piece:
                RemovePiece(piece);
                break;
            case SceneryItem item:
                Remember("remove the " + SceneryItem.NameOf(item.Kind).ToLowerInvariant());
                Layout.Scenery.Remove(item);
                Selected = null;
                NotifyLayoutChanged();
                break;
            case TerrainPatch patch:
                Remember("remove the " + patch.Kind.ToString().ToLowerInvariant());
                Layout.Terrain.Remove(patch);
                Selected = null;
                NotifyLayoutChanged();
                break;
            case Train train:
                RemoveTrain(train);
                break;
        }
    }

    public Train? PlaceTrain(Point at, bool reversed)
    {
        var hit = Layout.NearestTrack(at, SnapReach, p => Train.RunsOn(TrainKind, p.Style), true);
        if (hit is not ({ } piece, var route, var along, _))
        {
            Status = TrainKind == TrainKind.Monorail
                ? "A monorail needs monorail track."
                : Train.OnStreet(TrainKind)
                    ? "A " + Train.KindName(TrainKind).ToLowerInvariant() + " needs tram track (a street with rails, from the Track tab)."
                    : "Click on rail track (not monorail beam or a street) to put the train on it.";
            return null;
        }
        string name = $"{Train.KindName(TrainKind)} {Layout.Trains.Count(t => t.Kind == TrainKind) + 1}";
        int direction = reversed ? -1 : 1;
        // Kinds that only carry passengers ignore the goods role.
        var role = Train.PassengersOnly(TrainKind) ? TrainRole.Passenger : TrainRole;
        // Facing the other way if there's no room for it the way asked.
        var train = Train.Place(name, TrainKind, CarCount, new TrackCursor(piece, route, along, direction), role)
            ?? Train.Place(name, TrainKind, CarCount, new TrackCursor(piece, route, along, -direction), role);
        if (train == null)
        {
            Status = "Not enough track there for the whole train.";
            return null;
        }
        // A new train isn't put on within 30 of another at the same height.
        if (Layout.Trains.Any(other => Collides(train, other)))
        {
            Status = "Another train is in the way.";
            return null;
        }
        Remember("put " + train.Name + " on the track");
        Layout.Trains.Add(train);
        SyncTrains();
        ActiveTrain = train;
        Status = train.Name + " is on the track. Open the engineer's HUD to drive it.";
        return train;
    }

    public void RemoveTrain(Train train)
    {
        Remember("remove " + train.Name);
        Layout.Trains.Remove(train);
        Signalling.Release(train);
        if (Selected == train)
            Selected = null;
        SyncTrains();
    }

    /// <summary>How close two trains' bogies come, counting only those at about the same height.</summary>
    private static double Closest(Train a, Train b)
    {
        var theirs = b.BogiePoints().ToList();
        double closest = double.PositiveInfinity;
        foreach (var (point, height) in a.BogiePoints())
        {
            foreach (var (other, otherHeight) in theirs)
            {
                // Bogies 14 or more apart in height are on different levels, like over a bridge,
                // and never count as close.
                if (Math.Abs(height - otherHeight) < 14)
                    closest = Math.Min(closest, (point - other).Length);
            }
        }
        return closest;
    }

    private static bool Collides(Train a, Train b) => Closest(a, b) < 30;

    /// <summary>
    /// Run the railway on by <paramref name="dt"/> seconds: drive the trains, couple the ones that
    /// run gently into others, and move the goods, passengers, flights and the day's events along.
    /// </summary>
    public void Step(double dt)
    {
        // A zero or negative step does nothing; long steps are capped at a tenth of a second so a
        // stall doesn't jump trains through each other or past signals.
        if (dt <= 0)
            return;
        dt = Math.Min(dt, 0.1);
        // Signals are brought up to date first so the auto drivers and the red-signal check below
        // read current aspects.
        UpdateSignals();
        var couplings = new List<(Train Train, Train Other, int Mine, int Theirs)>();
        bool autoChanged = false;
        foreach (var train in Layout.Trains)
        {
            if (train.Auto)
            {
                AutoDriver.Drive(train, Layout, Signalling, TimetableOn ? Timetable : null, Now, dt);
                // The driver turns auto off when a train reaches the shed; its route is let go
                // here, and the overview is told once after the loop.
                if (!train.Auto)
                {
                    Signalling.Release(train);
                    Status = train.Name + " is in the engine shed.";
                    autoChanged = true;
                }
            }
            train.UpdateSpeed(dt);
            // A train with a car on a turning turntable is held still until the table stops.
            if (train.Cars.Any(c => c.Front.Piece.Turning || c.Rear.Piece.Turning))
            {
                train.Speed = 0;
                continue;
            }
            if (train.Speed == 0)
                continue;
            double move = train.Speed * dt;
            // A driven train running a red signal at speed is stopped.
            if (!train.Auto && Math.Abs(train.Speed) > 15
                && Signalling.SignalAhead(train.End(Math.Sign(move)), Math.Abs(move) + 0.5) is (_, _, Aspect.Red))
            {
                train.Throttle = 0;
                train.Brake = 1;
                train.Stopped = TrippedNote;
            }
            train.SinceStation += Math.Abs(move);
            Layout.Ledger.Ran(train, Math.Abs(move));
            // Gaps are measured before the move so only a train that comes closer counts as a hit;
            // one already close and moving away isn't stopped.
            var before = Layout.Trains.Where(o => o != train).ToDictionary(o => o, o => Closest(train, o));
            if (!train.Advance(move))
            {
                train.Speed = 0;
                train.Stopped = "End of the line";
                continue;
            }
            var hit = Layout.Trains.FirstOrDefault(o => o != train
                && Closest(train, o) is var gap && gap < 30 && gap < before[o] - 0.01);
            // A hit at no more than CoupleSpeed with the ends touching couples; the move is undone
            // and the coupling done after the loop, since the train list can't change while it's
            // walked.
            if (hit != null && Math.Abs(train.Speed) <= CoupleSpeed && train.Touching(hit, 45) is { } touch)
            {
                train.Advance(-move);
                train.Speed = 0;
                couplings.Add((train, hit, touch.Item1, touch.Item2));
                continue;
            }
            if (hit != null)
            {
                train.Advance(-move);
                train.Speed = 0;
                train.Stopped = "Stopped short of " + hit.Name;
            }
            else if (train.Stopped != TrippedNote || train.Throttle > 0)
            {
                train.Stopped = null;
            }
        }
        if (autoChanged)
            AutoChanged?.Invoke(this, EventArgs.Empty);

        bool coupled = false;
        foreach (var (train, other, mine, theirs) in couplings)
        {
            // A train may have been coupled into another already this step (two trains running
            // into the same one), so both must still be there with cars.
            if (!Layout.Trains.Contains(train) || !Layout.Trains.Contains(other) || other.Cars.Count == 0)
                continue;
            int cars = other.Cars.Count;
            train.Couple(other, mine, theirs);
            Layout.Trains.Remove(other);
            train.Collected = true;
            Status = $"{train.Name} coupled on to {other.Name} ({cars} {(cars == 1 ? "car" : "cars")}).";
            coupled = true;
        }
        // The list is copied first because UncoupleLast adds to Layout.Trains.
        foreach (var train in Layout.Trains.Where(t => t.WagonsToLeave > 0 && Math.Abs(t.Speed) < 1).ToList())
        {
            int count = train.WagonsToLeave;
            train.WagonsToLeave = 0;
            UncoupleLast(train, count);
        }

        int freight = Layout.Freight.Version;
        foreach (var said in Layout.Freight.Work(Layout, Signalling, dt))
            Status = said;
        if (Layout.Freight.Version != freight)
            FreightChanged?.Invoke(this, EventArgs.Empty);

        int passengers = Layout.Passengers.Version;
        Layout.Passengers.Work(Layout, Signalling, TimeOfDay, dt);
        if (Layout.Passengers.Version != passengers)
            PassengersChanged?.Invoke(this, EventArgs.Empty);

        int airports = Layout.Airports.Version;
        Layout.Airports.Step(Layout, Signalling, TimeOfDay, dt);
        if (Layout.Airports.Version != airports)
            AirportsChanged?.Invoke(this, EventArgs.Empty);

        Layout.Heliports.Step(Layout, dt);
        if (TimePasses)
            StepEvents();

        Layout.Ledger.Tick(dt);
        // Goals are checked about once a second of running, not every step; LedgerChanged is only
        // raised when the ledger's version moved since it was last seen.
        _goalsDue -= dt;
        if (_goalsDue <= 0)
        {
            _goalsDue = 1;
            foreach (var goal in Layout.Ledger.CheckGoals(Layout, TimetableOn))
                Status = "Goal met: " + goal + "!";
            if (Layout.Ledger.Version != _ledgerSeen)
            {
                _ledgerSeen = Layout.Ledger.Version;
                LedgerChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        // Trains coupled into others left the list above; the signal blocks and the train list
        // catch up once, after all couplings are done.
        if (coupled)
        {
            _signalsStale = true;
            SyncTrains();
        }
        foreach (var train in Layout.Trains)
        {
            if (train.OffTheTrack && train.Rerail())
            {
                Status = train.Name + " had a car off the track; it's been put back on.";
                NotifyLayoutChanged();
            }
        }
        // Switches thrown by train routes are reported once per step, which also marks the signal
        // blocks to be rebuilt.
        if (Signalling.SwitchesMoved)
        {
            Signalling.SwitchesMoved = false;
            NotifySwitchesThrown();
        }
        Stepped?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The day's events: planned when a new day starts, then run through the day.</summary>
    private void StepEvents()
    {
        var diary = Layout.Diary;
        int version = diary.Version;
        // A day different from the diary's is a new day (or the first): the events are planned
        // with fresh signals. CallOffEvents sets the diary's day to 0 so planning starts again
        // when time passes.
        if (diary.Day != Day)
        {
            UpdateSignals();
            diary.Plan(Layout, Signalling, Day, _diaryRandom);
            if (diary.Events.Count > 0)
                Status = "Today on the railway: " + string.Join("; ", diary.Events.Select(e => e.Name(Layout))) + ".";
        }
        foreach (var said in diary.Step(Layout, TimeOfDay))
            Status = said;
        if (diary.Version != version)
        {
            EventsChanged?.Invoke(this, EventArgs.Empty);
            OrdersChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Call off the day's events, reopening track that works had closed.</summary>
    private void CallOffEvents()
    {
        var diary = Layout.Diary;
        // Works only reopen track they closed themselves; track that was closed before the works
        // began stays closed.
        foreach (var works in diary.Events.Where(e => e.Kind == EventKind.Works && e.State == EventState.On && !e.WasClosed))
            works.Piece.Closed = false;
        diary.Events.Clear();
        diary.Day = 0;
        EventsChanged?.Invoke(this, EventArgs.Empty);
        OrdersChanged?.Invoke(this, EventArgs.Empty);
    }

    // Undo, as snapshots of what the table holds - small, and simpler than reversing every kind of
    // edit. A snapshot taken just before a change ("what") can be walked back to; walking back can
    // be walked forward too, until something new is done (which clears what's ahead).
    private const int HistoryLength = 200;
    private readonly List<(Snapshot Shape, string What)> _undo = [];
    private readonly List<(Snapshot Shape, string What)> _redo = [];
    private bool _restoring;
    private object? _lastKey;
    private string? _lastWhat;
    private DateTime _lastAt;

    /// <summary>The same change to the same thing within this long is one step to undo (a drag, say).</summary>
    private static readonly TimeSpan Together = TimeSpan.FromSeconds(1.5);

    [ObservablePropertyAttribute]
    private string? _undoWhat;

    [ObservablePropertyAttribute]
    private string? _redoWhat;

    /// <summary>
    /// Take a snapshot before a change, to undo it. Repeats of the same change to the same
    /// <paramref name="key"/> in quick succession share the first snapshot.
    /// </summary>
    public void Remember(string what, object? key = null)
    {
        if (_restoring)
            return;
        Layout.Edited = true;
        var now = DateTime.UtcNow;
        // Only keyed changes merge: with a null key every call takes its own snapshot, and any
        // other change of key or wording starts a new step.
        if (key != null && key == _lastKey && what == _lastWhat && now - _lastAt < Together)
        {
            // The window restarts on each repeat, so a long drag stays one step as long as there
            // is never a gap of 1.5 seconds.
            _lastAt = now;
            return;
        }
        _lastKey = key;
        _lastWhat = what;
        _lastAt = now;
        _undo.Add((Snapshot.Take(this), what));
        // At 200 steps the oldest snapshot is dropped, so undo can never walk back further than
        // that.
        if (_undo.Count > HistoryLength)
            _undo.RemoveAt(0);
        // A new change clears redo: what was ahead can't be reached from the new state.
        _redo.Clear();
        ShowHistory();
    }

    public void Undo() => Step(_undo, _redo, "Undid");

    public void Redo() => Step(_redo, _undo, "Redid");

    private void Step(List<(Snapshot Shape, string What)> from, List<(Snapshot Shape, string What)> to, string done)
    {
        if (from.Count == 0)
        {
            Status = done == "Undid" ? "Nothing to undo." : "Nothing to redo.";
            return;
        }
        var (shape, what) = from[^1];
        from.RemoveAt(from.Count - 1);
        // The current state goes onto the other list before restoring, so each undo can be redone
        // and each redo undone.
        to.Add((Snapshot.Take(this), what));
        // Clearing the key stops the next change from merging into a step taken before the undo.
        _lastKey = null;
        var layout = Layout;
        var lost = shape.Restore(this);
        // Restoring the same layout object marks it edited; if the restore swapped layouts, the
        // old layout keeps its own edited flag.
        if (layout == Layout)
            Layout.Edited = true;
        ShowHistory();
        Status = done + ": " + what + "."
            + (lost.Count > 0 ? " " + string.Join(", ", lost) + " went too: its track was undone (redo brings it back)." : "");
    }

    private void ShowHistory()
    {
        UndoWhat = _undo.Count > 0 ? _undo[^1].What : null;
        RedoWhat = _redo.Count > 0 ? _redo[^1].What : null;
    }

    /// <summary>A train's orders or the track closed to trains changed: boards showing them want to know.</summary>
    public event EventHandler? OrdersChanged;

    /// <summary>The stations or goods stops on a train's line, with their names.</summary>
    public List<(SceneryItem Stop, string Name)> StopsFor(Train train)
    {
        UpdateSignals();
        if (train.Cars.Count == 0)
            return [];
        // The line is taken from the front car's piece.
        var line = Layout.LineOf(train.Cars[0].Front.Piece);
        if (train.Role == TrainRole.Goods)
            return Signalling.GoodsStops
                .Where(g => line.Contains(g.Piece))
                .Select(g => g.Station)
                .Distinct()
                .Select(s => (s, Capital(Freight.NameOf(s.Kind))))
                .ToList();
        return Signalling.Stops
            .Where(s => line.Contains(s.Piece))
            .Select(s => Signalling.StationOf(s.Station))
            .Distinct()
            .Select(s => (s, Ledger.NameOf(Layout, s)))
            .ToList();
    }

    /// <summary>Have a train call at a stop or run through it. Calling at them all is calling everywhere.</summary>
    public void SetCalls(Train train, SceneryItem stop, bool calls)
    {
        Layout.Edited = true;
        var all = StopsFor(train).Select(s => s.Stop).ToList();
        // No list means calling everywhere; the first change starts from all the stops.
        train.CallsAt ??= new HashSet<SceneryItem>(all);
        if (calls)
            train.CallsAt.Add(stop);
        else
            train.CallsAt.Remove(stop);
        // Calling at every stop again goes back to no list.
        if (all.All(train.CallsAt.Contains))
            train.CallsAt = null;
        Status = train.Name + ": " + OrdersOf(train) + ".";
        OrdersChanged?.Invoke(this, EventArgs.Empty);
    }

    public void CallEverywhere(Train train)
    {
        Layout.Edited = true;
        train.CallsAt = null;
        Status = train.Name + ": " + OrdersOf(train) + ".";
        OrdersChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>A train's calling orders in words.</summary>
    public string OrdersOf(Train train)
    {
        if (train.CallsAt == null)
            return "calls everywhere";
        var stops = StopsFor(train);
        var callsAt = stops.Where(s => train.Calls(s.Stop)).Select(s => s.Name).ToList();
        var passes = stops.Where(s => !train.Calls(s.Stop)).Select(s => s.Name).ToList();
        if (callsAt.Count == 0)
            return "calls nowhere: runs straight round";
        // When as many pass as call, or none pass, it lists the calls, else the fewer that pass.
        if (passes.Count >= callsAt.Count || passes.Count <= 0)
            return "calls at " + List(callsAt) + " only";
        return "runs through " + List(passes);
    }

    /// <summary>Close track to trains driving themselves, or open it again.</summary>
    public void SetClosed(IReadOnlyCollection<PlacedTrack> pieces, bool closed)
    {
        Layout.Edited = true;
        foreach (var piece in pieces)
            piece.Closed = closed;
        Status = closed
            ? "Closed " + Pieces(pieces.Count) + " to trains driving themselves: they keep off it while there's another way."
            : "Opened " + Pieces(pieces.Count) + " to all trains again.";
        OrdersChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Have one train keep off some track, or use it again.</summary>
    public void SetKeptOff(Train train, IReadOnlyCollection<PlacedTrack> pieces, bool keepOff)
    {
        Layout.Edited = true;
        if (keepOff)
        {
            train.KeepOff ??= new HashSet<PlacedTrack>();
            train.KeepOff.UnionWith(pieces);
        }
        else if (train.KeepOff != null)
        {
            train.KeepOff.ExceptWith(pieces);
            // An empty set goes back to null.
            if (train.KeepOff.Count == 0)
                train.KeepOff = null;
        }
        Status = keepOff
            ? train.Name + " keeps off " + Pieces(pieces.Count) + " while there's another way."
            : train.Name + " may use " + Pieces(pieces.Count) + " again.";
        OrdersChanged?.Invoke(this, EventArgs.Empty);
    }

    private static string Pieces(int count) =>
        count == 1 ? "this piece of track" : $"these {count} pieces of track";

    private static string List(List<string> names) =>
        names.Count == 1
            ? names[0]
            : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1];

    private static string Capital(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    // The selection of several things at once, and the clipboard.
    private readonly List<object> _group = [];
    private List<object>? _clipboard;
    private Point _clipboardMiddle;
    private bool _groupSetsSelected;

    public IReadOnlyList<object> Group => _group;

    public event EventHandler? GroupChanged;

    public bool InGroup(object item) => _group.Contains(item);

    public bool HasClipboard => _clipboard is { Count: > 0 };

    private void SetGroup(IEnumerable<object> items)
    {
        var chosen = items.Distinct().ToList();
        _group.Clear();
        _group.AddRange(chosen);
        _groupSetsSelected = true;
        // Selected is only one thing when one is in the group; otherwise it's cleared.
        Selected = _group.Count == 1 ? _group[0] : null;
        _groupSetsSelected = false;
        GroupChanged?.Invoke(this, EventArgs.Empty);
        NotifyLayoutChanged();
    }

    public void ToggleInGroup(object item)
    {
        var items = _group.ToList();
        if (!items.Remove(item))
            items.Add(item);
        SetGroup(items);
    }

    /// <summary>Select what lies in a box, or add it to what's selected.</summary>
    public void SelectIn(Rect box, bool add)
    {
        var inside = Layout.Pieces.Where(p => box.Contains(p.WorldCenter)).Cast<object>()
            .Concat(Layout.Scenery.Where(s => box.Contains(s.Pos)))
            .Concat(Layout.Terrain.Where(t => box.Contains(t.Center)));
        SetGroup(add ? _group.Concat(inside) : inside);
        if (_group.Count > 1)
            Status = Describe(_group) + " selected. Drag to move, R or the wheel to turn, Ctrl+D to duplicate, Ctrl+C / Ctrl+V to copy and paste, Del to delete.";
    }

    public void ClearGroup()
    {
        SetGroup([]);
    }

    private IEnumerable<PlacedTrack> GroupTrack => _group.OfType<PlacedTrack>();

    /// <summary>What a selection holds, in words: "3 pieces of track, a hill or lake".</summary>
    public static string Describe(IReadOnlyList<object> items)
    {
        var parts = new List<string>();
        Part(items.OfType<PlacedTrack>().Count(), "a piece of track", "pieces of track");
        Part(items.OfType<SceneryItem>().Count(), "a piece of scenery", "pieces of scenery");
        Part(items.OfType<TerrainPatch>().Count(), "a hill or lake", "hills and lakes");
        return parts.Count == 0 ? "Nothing" : string.Join(", ", parts);

        void Part(int n, string one, string many)
        {
            if (n > 0)
                parts.Add(n == 1 ? one : $"{n} {many}");
        }
    }

    /// <summary>Whether the selection can move: not if a train stands partly on it.</summary>
    public bool CanMoveGroup()
    {
        var track = GroupTrack.ToHashSet();
        // A train wholly on the selection can move with it; one half on can't.
        var partly = Layout.Trains.FirstOrDefault(t => t.Pieces.Any(track.Contains) && !t.Pieces.All(track.Contains));
        if (partly != null)
        {
            Status = partly.Name + " is partly on the selection: select all its track to move it with the train, or move the train off.";
            return false;
        }
        return true;
    }

    public void MoveGroup(Vector by, object key)
    {
        if (_group.Count == 0 || by.Length < 1e-6)
            return;
        Remember(_group.Count == 1 ? "move it" : "move the selection", key);
        foreach (var item in _group)
        {
            switch (item)
            {
                case PlacedTrack piece:
                    piece.Pos += by;
                    break;
                case SceneryItem scenery:
                    scenery.Pos += by;
                    break;
                case TerrainPatch patch:
                    patch.Center += by;
                    break;
            }
        }
        Layout.RebuildLinks();
        NotifyLayoutChanged();
    }

    /// <summary>Turn the selection about its middle, then snap its track onto open ends nearby.</summary>
    public void TurnGroup(double degrees)
    {
        if (_group.Count == 0 || !CanMoveGroup())
            return;
        // The group list itself is the key, so repeat turns of the same selection are one step.
        Remember(_group.Count == 1 ? "turn it" : "turn the selection", _group);
        var middle = Middle(_group);
        // Each point turns about the group's middle.
        Point TurnAbout(Point p) => middle + (Vector)Geo.Rotate((Point)(p - middle), degrees);
        foreach (var item in _group)
        {
            switch (item)
            {
                case PlacedTrack piece:
                    piece.Pos = TurnAbout(piece.Pos);
                    piece.Rotation += degrees;
                    break;
                case SceneryItem scenery:
                    scenery.Pos = TurnAbout(scenery.Pos);
                    scenery.Rotation = Geo.Norm(scenery.Rotation + degrees);
                    break;
                case TerrainPatch patch:
                    patch.Center = TurnAbout(patch.Center);
                    break;
            }
        }
        Layout.RebuildLinks();
        Snap();
        NotifyLayoutChanged();
    }

    /// <summary>
    /// Move the selection so the nearest of its open track ends meets an open end outside it, if
    /// one's within reach, level and facing it.
    /// </summary>
    public void Snap()
    {
        var track = GroupTrack.ToHashSet();
        if (track.Count == 0)
            return;
        Layout.RebuildLinks();
        (Vector By, double Gap)? best = null;
        var open = Layout.OpenConnectors().Where(o => !track.Contains(o.Item1)).ToList();
        foreach (var piece in track)
        {
            for (int i = 0; i < piece.Def.Connectors.Count; i++)
            {
                if (piece.Links[i] != null)
                    continue;
                var (at, heading, level) = piece.ConnectorAt(i);
                foreach (var (_, _, otherAt, otherHeading, otherLevel) in open)
                {
                    double gap = (otherAt - at).Length;
                    // Only ends within 24, on the same level and facing within 4 degrees.
                    if (gap > SnapReach || otherLevel != level || Geo.AngleBetween(heading, otherHeading + 180) > 4)
                        continue;
                    if (best == null || gap < best.Value.Gap)
                        best = (otherAt - at, gap);
                }
            }
        }
        if (best is { } snap)
        {
            foreach (var item in _group)
            {
                switch (item)
                {
                    case PlacedTrack piece:
                        piece.Pos += snap.By;
                        break;
                    case SceneryItem scenery:
                        scenery.Pos += snap.By;
                        break;
                    case TerrainPatch patch:
                        patch.Center += snap.By;
                        break;
                }
            }
            Layout.RebuildLinks();
        }
        NotifyLayoutChanged();
    }

    private static Point Middle(IEnumerable<object> items)
    {
        var points = items.Select(i => i switch
        {
            PlacedTrack piece => piece.WorldCenter,
            SceneryItem scenery => scenery.Pos,
            TerrainPatch patch => patch.Center,
            _ => default
        }).ToList();
        // An empty list gives the origin.
        return points.Count == 0
            ? default
            : new Point(points.Average(p => p.X), points.Average(p => p.Y));
    }

    public void DuplicateGroup()
    {
        if (_group.Count == 0)
            return;
        Remember(_group.Count == 1 ? "duplicate it" : "duplicate the selection");
        // Copies are put 80 down and right of the originals.
        SetGroup(Place(Copies(_group, new Vector(80, 80))));
        Status = "Duplicated: " + Describe(_group).ToLowerInvariant() + ". Drag the copy into place.";
    }

    public void CopyGroup()
    {
        if (_group.Count == 0)
            return;
        _clipboardMiddle = Middle(_group);
        // The clipboard keeps copies, so later changes to the originals don't change what's
        // pasted.
        _clipboard = Copies(_group, default).ToList();
        Status = "Copied: " + Describe(_group).ToLowerInvariant() + ". Ctrl+V pastes it at the mouse.";
    }

    public void CutGroup()
    {
        if (_group.Count == 0)
            return;
        CopyGroup();
        DeleteGroup("cut the selection");
    }

    public void Paste(Point at)
    {
        if (_clipboard is not { Count: > 0 })
            return;
        Remember("paste");
        // Pasting moves the copies so their middle is at the mouse.
        SetGroup(Place(Copies(_clipboard, at - _clipboardMiddle)));
        Snap();
        Status = "Pasted: " + Describe(_group).ToLowerInvariant() + ".";
    }

    /// <summary>
    /// Copies of the track, scenery and terrain in <paramref name="items"/>, moved by
    /// <paramref name="by"/>, and of the signals on the copied track. Nothing is placed yet.
    /// </summary>
    private List<object> Copies(IEnumerable<object> items, Vector by)
    {
        var copies = new List<object>();
        var pieces = new Dictionary<PlacedTrack, PlacedTrack>();
        foreach (var item in items)
        {
            switch (item)
            {
                case PlacedTrack piece:
                    var copy = new PlacedTrack(piece.Def, piece.Pos + by, piece.Rotation, piece.Level, piece.Style)
                    {
                        Bridge = piece.Bridge,
                        SwitchState = piece.SwitchState
                    };
                    pieces[piece] = copy;
                    copies.Add(copy);
                    break;
                case SceneryItem scenery:
                    copies.Add(new SceneryItem(scenery.Kind, scenery.Pos + by, scenery.Rotation, scenery.Variant));
                    break;
                case TerrainPatch patch:
                    copies.Add(new TerrainPatch(patch.Kind, patch.Center + by, patch.Rx, patch.Ry));
                    break;
            }
        }
        // Signals on copied pieces are copied too, on the copy.
        foreach (var signal in Layout.Signals.Concat(items.OfType<Signal>()))
        {
            if (pieces.TryGetValue(signal.Piece, out var piece))
                copies.Add(new Signal(piece, signal.Connector));
        }
        // Distinct keeps a signal that's in the layout and in the items from being copied twice.
        return copies.Distinct().ToList();
    }

    /// <summary>Put copies on the table; what comes back is them without the signals, to select.</summary>
    private List<object> Place(List<object> copies)
    {
        foreach (var item in copies)
        {
            switch (item)
            {
                case PlacedTrack piece:
                    Layout.Pieces.Add(piece);
                    break;
                case SceneryItem scenery:
                    Layout.Scenery.Add(scenery);
                    break;
                case TerrainPatch patch:
                    Layout.Terrain.Add(patch);
                    break;
                case Signal signal:
                    Layout.Signals.Add(signal);
                    break;
            }
        }
        Layout.RebuildLinks();
        NotifyLayoutChanged();
        return copies.Where(c => c is not Signal).ToList();
    }

    public bool DeleteGroup(string what = "delete the selection")
    {
        if (_group.Count == 0)
            return false;
        var track = GroupTrack.ToHashSet();
        if (Layout.Trains.FirstOrDefault(t => t.Pieces.Any(track.Contains)) is { } train)
        {
            Status = train.Name + " is on that track. Move it or remove the train first.";
            return false;
        }
        Remember(_group.Count == 1 ? "delete it" : what);
        Layout.Pieces.RemoveAll(track.Contains);
        Layout.Signals.RemoveAll(s => track.Contains(s.Piece));
        // The group was emptied of nothing yet here: scenery and terrain removed by membership,
        // before SetGroup clears it.
        Layout.Scenery.RemoveAll(s => _group.Contains(s));
        Layout.Terrain.RemoveAll(t => _group.Contains(t));
        Layout.RebuildLinks();
        Status = "Deleted: " + Describe(_group).ToLowerInvariant() + ".";
        SetGroup([]);
        return true;
    }

    [ObservablePropertyAttribute]
    [NotifyPropertyChangedFor(nameof(Clock))]
    private double _timeOfDay = 12;

    /// <summary>The times drawn up for passenger trains while running to timetable; cleared when the clock is set.</summary>
    public Timetable Timetable { get; } = new();
    private bool _passing; // TimeOfDay rolling over on its own (not a jump), so no reset then

    /// <summary>The time of day, as the clock shows it.</summary>
    public string Clock => DayNight.Clock(TimeOfDay);

    /// <summary>How far the clock has gone since the first day began, in minutes.</summary>
    public double Now => (_days * 24 + TimeOfDay) * 60;
    private int _days;
    public int Day => _days + 1;

    /// <summary>
    /// Move the clock on by <paramref name="seconds"/> at the running pace - a day passes in ten
    /// minutes - and a new day begins when the clock wraps past midnight.
    /// </summary>
    public void PassTime(double seconds)
    {
        if (!TimePasses)
            return;
        // A day is ten minutes of running: 24 hours over 600 seconds, so one second moves the
        // clock 0.04 hours, 2.4 minutes.
        double hours = TimeOfDay + seconds * 24.0 / DayNight.DayLength;
        // Only one day is counted per call, so this relies on calls shorter than a day of running.
        if (hours >= 24)
        {
            _days++;
            Layout.Ledger.NewDay(Day);
        }
        // While set, the time change is a roll-on, not a jump, so the timetable isn't cleared.
        _passing = true;
        TimeOfDay = DayNight.Wrap(hours);
        _passing = false;
    }

    /// <summary>
    /// Move the weather on: when it changes by itself, the weather box follows it; the picture
    /// follows how far the weather has come.
    /// </summary>
    public void StepWeather(double seconds)
    {
        Weather.Step(seconds);
        // _weatherFollowing marks the change as the weather's own, so it doesn't turn
        // self-changing weather off as a user's pick would.
        if (Weather.Wanted != WeatherKind)
        {
            _weatherFollowing = true;
            WeatherKind = Weather.Wanted;
            _weatherFollowing = false;
        }
        var level = Weather.Level;
        if (level != WeatherLevel)
            WeatherLevel = level;
    }

    [ObservablePropertyAttribute]
    private bool _timePasses;
    [ObservablePropertyAttribute]
    private (double Night, double Warmth) _night;

    [ObservablePropertyAttribute]
    private bool _timetableOn;
    /// <summary>
    /// Setting the timetable on also turns time passing on, since the timetable runs by the clock.
    /// </summary>
    partial void OnTimetableOnChanged(bool value)
    {
        Timetable.Clear();
        if (value) TimePasses = true;
        Status = value
            ? "Running to timetable: each passenger train's times are drawn up from its first trip round, then it keeps them, waiting at platforms when early. See the departures boards."
            : "Not running to timetable: trains call and go.";
    }

    [ObservablePropertyAttribute]
    private WeatherKind _weatherKind;
    [ObservablePropertyAttribute]
    private bool _weatherChanges;
    [ObservablePropertyAttribute]
    private (double Intensity, double Wet, double Snow) _weatherLevel;
    private bool _weatherFollowing;
    public Weather Weather { get; } = new();
    private bool _replacing; // setting a layout's own choices: not the user changing them
    private const int SurpriseTries = 5;

    /// <summary>The diary changed the table (works shutting a line off): trains have to decorate again.</summary>
    public event EventHandler? EventsChanged;

    partial void OnToolChanged(Tool value)
    {
        if (value != Tool.Select)
            Selected = null;
        FlexStart = null;
        Status = ToolHint(value);
    }

    partial void OnBackdropChanging(string value)
    {
        // A layout setting its own backdrop isn't an edit to undo.
        if (!_replacing)
            Remember("change the backdrop");
    }

    partial void OnBackdropChanged(string value)
    {
        NotifyLayoutChanged();
    }

    partial void OnSelectedChanged(object? value)
    {
        // While SetGroup sets Selected, the group it just built must not be cleared and rebuilt.
        if (_groupSetsSelected)
            return;
        _group.Clear();
        // Only track, scenery and terrain join the group; selecting a train empties it.
        if (value is PlacedTrack or SceneryItem or TerrainPatch)
            _group.Add(value);
        GroupChanged?.Invoke(this, EventArgs.Empty);
    }

    partial void OnTimeOfDayChanged(double value)
    {
        var night = DayNight.Level(value);
        if (night != Night)
            Night = night;
        // Setting the clock by hand jumps the times, so the drawn-up timetable is thrown away.
        if (!_passing)
            Timetable.Clear();
    }

    partial void OnTimePassesChanged(bool value)
    {
        Layout.Ledger.Numbered(value ? Day : 0);
        // Stopping time calls off the day's events and turns the timetable off.
        if (!value)
            CallOffEvents();
        if (!value && TimetableOn)
            TimetableOn = false;
    }

    partial void OnWeatherKindChanged(WeatherKind value)
    {
        Weather.Wanted = value;
        // Picking weather by hand stops the weather changing by itself.
        if (!_weatherFollowing && WeatherChanges)
            WeatherChanges = false;
    }

    partial void OnWeatherChangesChanged(bool value)
    {
        Weather.Changes = value;
    }

    /// <summary>
    /// What the table held at one moment: where each piece, item and patch stood, and which
    /// trains and signals there were. Restoring puts the same objects back as they were.
    /// </summary>
    private sealed class Snapshot
    {
        private Layout _layout = null!;
        private string _backdrop = "";
        private (PlacedTrack Piece, Point Pos, double Rotation, int Level, TrackStyle Style, BridgeStyle Bridge)[] _pieces = [];
        private (SceneryItem Item, Point Pos, double Rotation)[] _scenery = [];
        private (TerrainPatch Patch, Point Center, double Rx, double Ry)[] _terrain = [];
        private Train[] _trains = [];
        private Signal[] _signals = [];

        public static Snapshot Take(LayoutViewModel vm) => new()
        {
            _layout = vm.Layout,
            _backdrop = vm.Backdrop,
            _pieces = vm.Layout.Pieces.Select(p => (p, p.Pos, p.Rotation, p.Level, p.Style, p.Bridge)).ToArray(),
            _scenery = vm.Layout.Scenery.Select(s => (s, s.Pos, s.Rotation)).ToArray(),
            _terrain = vm.Layout.Terrain.Select(t => (t, t.Center, t.Rx, t.Ry)).ToArray(),
            _trains = vm.Layout.Trains.ToArray(),
            _signals = vm.Layout.Signals.ToArray()
        };

        /// <summary>Put the table back as it was; returns the names of trains whose track is gone.</summary>
        public List<string> Restore(LayoutViewModel vm)
        {
            // Remember returns at once while this is set, so the property changes made below
            // (Backdrop, Selected) take no new snapshot and don't clear the redo list.
            vm._restoring = true;
            try
            {
                // The layout is the one the snapshot was taken of, not the current one, so undoing
                // past a Replace brings the old layout object back as the table's.
                var layout = _layout;
                // Pieces are restored as the same objects with their old places, so trains,
                // signals and links that refer to them still hold after the restore.
                layout.Pieces.Clear();
                foreach (var (piece, pos, rotation, level, style, bridge) in _pieces)
                {
                    piece.Pos = pos;
                    piece.Rotation = rotation;
                    piece.Level = level;
                    piece.Style = style;
                    piece.Bridge = bridge;
                    layout.Pieces.Add(piece);
                }
                layout.Scenery.Clear();
                foreach (var (item, pos, rotation) in _scenery)
                {
                    item.Pos = pos;
                    item.Rotation = rotation;
                    layout.Scenery.Add(item);
                }
                layout.Terrain.Clear();
                foreach (var (patch, center, rx, ry) in _terrain)
                {
                    patch.Center = center;
                    patch.Rx = rx;
                    patch.Ry = ry;
                    layout.Terrain.Add(patch);
                }
                // Links are rebuilt before the trains are put back, because a train is only kept
                // if every piece it stands on is on the table again.
                layout.RebuildLinks();
                layout.Signals.Clear();
                layout.Signals.AddRange(_signals);

                var track = layout.Pieces.ToHashSet();
                var lost = new List<string>();
                // Wagons split off since stay, as long as their track is still there.
                var split = layout.Trains.Where(t => t.FromSplit && !_trains.Contains(t)).ToList();
                layout.Trains.Clear();
                // Trains with no cars left (coupled into another since) are dropped rather than
                // restored empty.
                foreach (var train in _trains.Where(t => t.Cars.Count > 0).Concat(split))
                {
                    if (train.Pieces.All(track.Contains))
                        layout.Trains.Add(train);
                    else
                        lost.Add(train.Name);
                }

                // Setting Layout again matters when the snapshot came from an earlier layout; for
                // the same layout it is the same object.
                vm.Layout = layout;
                vm.Selected = null;
                vm.ClearGroup();
                vm.FlexStart = null;
                // Backdrop is set last, after the layout, so the backdrop change hook sees
                // _replacing false but _restoring true and remembers nothing.
                vm.Backdrop = _backdrop;
                vm.SyncTrains();
                vm.NotifyLayoutChanged();
                return lost;
            }
            finally
            {
                vm._restoring = false;
            }
        }
    }
}
