using System;
using System.Collections.Generic;
using System.Globalization;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using LocoSim.Models;
using LocoSim.Services;
using LocoSim.ViewModels;

namespace LocoSim.Views;

/// <summary>
/// The panel at the side that holds the railway together: every piece, scenery item, train, and
/// action. One panel, six tabs, the same view everywhere. It sits docked beside the table or floats
/// as a window of its own; everything here reads the view model and writes back through it.
/// </summary>
public partial class WorkshopPanel : UserControl
{
    private readonly LayoutWindow _table;
    private readonly LayoutViewModel _vm;
    private System.Windows.Controls.RadioButton? _flexButton;
    private bool _keepTool;
    private const string SignalKey = "signal";

    public WorkshopPanel(LayoutWindow table)
    {
        _table = table;
        _vm = App.Current.Services.GetRequiredService<LayoutViewModel>();
        DataContext = _vm;
        // InitializeComponent comes before the builders below, because they fill named elements it
        // creates.
        InitializeComponent();
        BuildPiecePalette();
        BuildScenery();
        SteamImage.Source = CarImage(CarKind.SteamLoco);
        DieselImage.Source = CarImage(CarKind.DieselLoco);
        TramImage.Source = CarImage(CarKind.TramEnd);
        TrolleyImage.Source = CarImage(CarKind.TrolleyCar);
        SubwayImage.Source = CarImage(CarKind.SubwayCab);
        HighSpeedImage.Source = CarImage(CarKind.PowerCar);
        MonorailImage.Source = CarImage(CarKind.MonoCab);
        RefreshSaved();
        ShowLicence();
        UpdatesToggle.IsChecked = table.CheckForUpdates;
        // A null AutoSend counts as unticked here and in the two handlers, so the three places
        // agree on what no answer means.
        CrashReportsToggle.IsChecked = BravoTra.Diagnostics.CrashReporter.AutoSend ?? false;
        AboutText.Text = $"LocoSim {BravoTra.Diagnostics.CrashReporter.Version}. © 2026 BravoTra Software Co.";
        // The tick is drawn when it becomes visible, which can be after the answer arrived - so done
        // at startup it stayed blank. The report decides; the tab just keeps up with it.
        CrashReportsToggle.IsVisibleChanged += (_, e) =>
        {
            // Only when the tab becomes visible, not when it hides. NewValue is boxed, so the
            // pattern match compares the value rather than the reference.
            if (e.NewValue is true)
                CrashReportsToggle.IsChecked = BravoTra.Diagnostics.CrashReporter.AutoSend ?? false;
        };
        BuildScreenMap();
        // The map is drawn to the width it has; when the panel is widened after that, the squares
        // wander off to the middle rather than keeping position, at whatever size the space allowed.
        ScreenMap.SizeChanged += (_, e) => { if (e.WidthChanged) BuildScreenMap(); };
        ShowSelection();
        ShowAuto();
        // The handlers are attached after the first fill, so nothing runs before the panel is
        // built. Detach removes exactly these four.
        _vm.PropertyChanged += Vm_PropertyChanged;
        _vm.SavedListChanged += Vm_SavedListChanged;
        _vm.AutoChanged += Vm_AutoChanged;
        _vm.GroupChanged += Vm_GroupChanged;
    }

    /// <summary>Lets the panel go, so a closed window isn't kept alive by its events.</summary>
    public void Detach()
    {
        _vm.PropertyChanged -= Vm_PropertyChanged;
        _vm.SavedListChanged -= Vm_SavedListChanged;
        _vm.AutoChanged -= Vm_AutoChanged;
        _vm.GroupChanged -= Vm_GroupChanged;
    }

    /// <summary>Reads the float-or-dock button to whichever it now is. Called from the window.</summary>
    public void ShowPin(bool docked)
    {
        // Segoe MDL2 glyphs for the two states. The XAML starts with the floating one.
        PinButton.Content = docked ? "\uE77A" : "\uE718";
        PinButton.ToolTip = docked ? "Float the workshop as its own window" : "Dock the workshop beside the table";
    }

    private void Updates_Changed(object sender, RoutedEventArgs e) =>
        _table.SetCheckForUpdates(UpdatesToggle.IsChecked ?? false);

    private void CrashReports_Changed(object sender, RoutedEventArgs e)
    {
        var send = CrashReportsToggle.IsChecked ?? false;
        // Writes back only on a real change. The IsVisibleChanged handler sets IsChecked from
        // AutoSend, which raises Checked or Unchecked and lands here, and without this test that
        // refresh would set AutoSend again to the value it already has.
        if (send != (BravoTra.Diagnostics.CrashReporter.AutoSend ?? false))
            BravoTra.Diagnostics.CrashReporter.AutoSend = send;
    }

    private async void SendLogs_Click(object sender, RoutedEventArgs e)
    {
        // Awaited on the UI thread, so the message boxes below are shown from it. Any outcome
        // other than Sent or Failed shows nothing.
        var (outcome, id) = await BravoTra.Diagnostics.CrashReporter.SendLogsAsync();
        var window = Window.GetWindow(this);
        if (outcome == BravoTra.Diagnostics.SendLogsOutcome.Sent)
        {
            MessageBox.Show(window, $"Thanks! Your logs were sent (report #{id}).",
                "Send logs to support", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else if (outcome == BravoTra.Diagnostics.SendLogsOutcome.Failed &&
                 MessageBox.Show(window,
                     "Your logs couldn't be sent right now. Open the folder they're in, so you can email them to help@trainsim-maker.example?",
                     "Send logs to support", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            // On a failed send with Yes chosen, the log folder is opened through the same path as
            // its own button.
            OpenLogs_Click(sender, e);
        }
    }

    /// <summary>The licence terms: the one beside the program, else on the site.</summary>
    private void License_Click(object sender, RoutedEventArgs e) =>
        OpenBeside("LICENSE.txt", "https://trainsim-maker.example/locosim/license/");

    private void Privacy_Click(object sender, RoutedEventArgs e) =>
        // The privacy note - on the same site, for now.
        Open("https://trainsim-maker.example/locosim/privacy/");

    private void Notices_Click(object sender, RoutedEventArgs e) =>
        OpenBeside("THIRD-PARTY-NOTICES.txt", "https://trainsim-maker.example/locosim/");

    /// <summary>Opens a file packaged beside the program, else its online page.</summary>
    private static void OpenBeside(string file, string fallback)
    {
        var path = System.IO.Path.Combine(AppContext.BaseDirectory, file);
        // Falls back to the page when the packaged file isn't there.
        Open(System.IO.File.Exists(path) ? path : fallback);
    }

    private static void Open(string target)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target)
            { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            BravoTra.Diagnostics.AppLog.Warn($"Couldn't open {System.IO.Path.GetFileName(target)}", ex);
        }
    }

    private void OpenLogs_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The folder is created first, so explorer opens it rather than a default location.
            System.IO.Directory.CreateDirectory(BravoTra.Diagnostics.AppLog.Folder);
            System.Diagnostics.Process.Start("explorer.exe", BravoTra.Diagnostics.AppLog.Folder);
        }
        // What's worth saying is that it didn't open. A folder that isn't there would still open,
        // as an empty window, which isn't wrong and isn't helpful.
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or System.IO.IOException or UnauthorizedAccessException)
        {
            BravoTra.Diagnostics.AppLog.Warn("The log folder couldn't be opened", ex);
        }
    }

    private void Pin_Click(object sender, RoutedEventArgs e) => _table.SetWorkshopDocked(!_table.WorkshopDocked);

    private void Hide_Click(object sender, RoutedEventArgs e) => _table.HideWorkshop();

    /// <summary>Grips the panel by its title strip and drags the window it is in.</summary>
    private void Header_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // A double-click on the strip docks or floats the panel instead of dragging it.
        if (e.ClickCount == 2)
        {
            _table.SetWorkshopDocked(!_table.WorkshopDocked);
            return;
        }
        // Only a floating window has its own edges to drag; docked, the table window does the moving.
        if (Window.GetWindow(this) is { } drag && drag is not LayoutWindow && e.LeftButton == MouseButtonState.Pressed)
            drag.DragMove();
    }

    private void Vm_AutoChanged(object? sender, EventArgs e) { ShowAuto(); ShowSelection(); }
    private void Vm_GroupChanged(object? sender, EventArgs e) => ShowSelection();
    private void Vm_SavedListChanged(object? sender, EventArgs e) => RefreshSaved();

    /// <summary>
    /// Tracing while looking at the panel changes what the panel offers (its style, which piece
    /// makes it); looking at the panel while tracing changes what the table shows. Each follows the
    /// other, so neither has to be pressed for the other to be up to date.
    /// </summary>
    private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(_vm.Style):
                BuildPiecePalette();
                break;
            case nameof(_vm.PieceDef) or nameof(_vm.Tool):
                MarkChosenPiece();
                break;
            case nameof(_vm.Selected): ShowSelection(); break;
            case nameof(_vm.ActiveTrain): ShowAuto(); break;
        }
    }

    /// <summary>The tab that is up, so the table can be offered what the hand is doing there.</summary>
    public string Tab => Tabs.Children.OfType<RadioButton>().FirstOrDefault(t => t.IsChecked == true)?.Content as string ?? "Track";

    /// <summary>Puts a tab up without dragging the tool back to where the tab would have put it.</summary>
    public void ShowTab(string tab)
    {
        var button = Tabs.Children.OfType<RadioButton>().FirstOrDefault(t => t.Content as string == tab);
        // An unknown tab name is ignored, and the current tab stays up.
        if (button == null) return;
        // The flag tells Tab_Checked to switch panels without writing the tab's default tool back
        // to the view model. It is cleared in finally, so an exception thrown by a Checked handler
        // can't leave every later tab click unable to change the tool.
        _keepTool = true;
        try { button.IsChecked = true; }
        finally { _keepTool = false; }
    }

    /// <summary>The hand follows the tab, as far as the tab can see what the hand should be.</summary>
    private void Tab_Checked(object sender, RoutedEventArgs e)
    {
        if (TrackPanel == null) return;   // Checked fires while the tabs are still being wired up.
        var tab = (string)((RadioButton)sender).Content;
        TrackPanel.Visibility = tab == "Track" ? Visibility.Visible : Visibility.Collapsed;
        SceneryPanel.Visibility = tab == "Scenery" ? Visibility.Visible : Visibility.Collapsed;
        TerrainPanel.Visibility = tab == "Land" ? Visibility.Visible : Visibility.Collapsed;
        TrainPanel.Visibility = tab == "Trains" ? Visibility.Visible : Visibility.Collapsed;
        WorldPanel.Visibility = tab == "World" ? Visibility.Visible : Visibility.Collapsed;
        FilePanel.Visibility = tab == "File" ? Visibility.Visible : Visibility.Collapsed;
        // The tool changes only when the user picked the tab. A tab raised by ShowTab leaves the
        // tool alone, so a table that is already flexing, signalling or placing a train keeps
        // doing it.
        if (!_keepTool)
            _vm.Tool = tab switch
            {
                "Track" => Tool.Track,
                "Scenery" => Tool.Scenery,
                "Land" => Tool.Terrain,
                _ => Tool.Select,   // trains, world and file leave whatever was being placed alone
            };
        if (tab == "World") BuildScreenMap();
        // The saved list is re-read whenever File comes up, so layouts saved or deleted elsewhere
        // show up.
        if (tab == "File") { RefreshSaved(); BuildScreenMap(); }
    }

    /// <summary>
    /// The palette is the piece catalogue drawn by the same renderer that draws the pieces on the
    /// layout, so a button looks exactly like the thing it puts down.
    /// </summary>
    private readonly Dictionary<string, RadioButton> _pieceButtons = [];

    private void BuildPiecePalette()
    {
        // Both collections are emptied first. The palette is rebuilt on every style change, and
        // stale buttons would otherwise stay in the panel and in the lookup.
        PiecePalette.Children.Clear();
        _pieceButtons.Clear();
        foreach (var def in TrackCatalog.Palette)
        {
            var button = new RadioButton
            {
                Style = (Style)FindResource("Choice"), GroupName = "Piece", Width = 104, Padding = new Thickness(4),
                ToolTip = def.Name + (def.FlipId == null ? "" : " (F flips it)"),
                Content = new StackPanel
                {
                    Children =
                    {
                        new System.Windows.Controls.Image
                        {
                            Source = PieceImage(def, _vm.Style), Height = 46, Margin = new Thickness(0, 2, 0, 2)
                        },
                        new TextBlock
                        {
                            Text = def.Name, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, FontSize = 12
                        },
                    },
                },
            };
            // Activate hands focus back to the table window, so the next click and key presses go
            // to placing rather than to the panel.
            button.Click += (_, _) => { _vm.PieceDef = def; _vm.Tool = Tool.Track; _table.Activate(); };
            PiecePalette.Children.Add(button);
            _pieceButtons[def.Id] = button;
        }
        // Straight or curved to order: clicking bends it to join up to two points already chosen.
        if (TrackCatalog.Flex(new Point(220, 110), 0, 0) is ({ } flexDef, _))
        {
            var sample = new PlacedTrack(flexDef, new Point(0, 0), -90, 0, _vm.Style);
            var flex = new RadioButton
            {
                Style = (Style)FindResource("Choice"), GroupName = "Piece", Width = 104, Padding = new Thickness(4),
                ToolTip = "Flex track: click an open end, then another, and it bends to join them",
                Content = new StackPanel
                {
                    Children =
                    {
                        new System.Windows.Controls.Image
                        {
                            Source = Picture(g => LocoSim.Rendering.TrackRenderer.DrawPiece(g, sample), 8),
                            Height = 46, Margin = new Thickness(0, 2, 0, 2)
                        },
                        new TextBlock
                        {
                            Text = "Flex track", HorizontalAlignment = System.Windows.HorizontalAlignment.Center, FontSize = 12
                        },
                    },
                },
            };
            flex.Click += (_, _) => { _vm.Tool = Tool.Flex; _table.Activate(); };
            PiecePalette.Children.Add(flex);
            // The flex button is kept under "flex" in the dictionary, so MarkChosenPiece reaches
            // it, and in its own field, so PieceButton reaches it.
            _pieceButtons["flex"] = _flexButton = flex;
        }
        // Signalling sets out where a signal goes and what it shows before any are put down.
        var signalSample = new PlacedTrack(TrackCatalog.Get("straight"), new Point(0, 0), -90, 0, _vm.Style);
        var signal = new RadioButton
        {
            Style = (Style)FindResource("Choice"), GroupName = "Piece", Width = 104, Padding = new Thickness(4),
            ToolTip = "Signal: click near the end of a piece to put one up for trains running toward it; click it again to take it down",
            Content = new StackPanel
            {
                Children =
                {
                    new System.Windows.Controls.Image
                    {
                        Source = Picture(g =>
                        {
                            LocoSim.Rendering.TrackRenderer.DrawPiece(g, signalSample);
                            LocoSim.Rendering.SignalRenderer.Draw(g, new Signal(signalSample, 1), Aspect.Green, 0);
                        }, 8),
                        Height = 46, Margin = new Thickness(0, 2, 0, 2)
                    },
                    new TextBlock
                    {
                        Text = "Signal", HorizontalAlignment = System.Windows.HorizontalAlignment.Center, FontSize = 12
                    },
                },
            },
        };
        signal.Click += (_, _) => { _vm.Tool = Tool.Signal; _table.Activate(); };
        PiecePalette.Children.Add(signal);
        _pieceButtons[SignalKey] = signal;
        // The new buttons start unticked, so the current choice is marked again after every
        // rebuild.
        MarkChosenPiece();
    }

    /// <summary>Shows which piece the chosen one is, or that it's flex track or a signal, which are not pieces.</summary>
    private void MarkChosenPiece()
    {
        var chosen = _vm.PieceDef.Id;
        // A piece can be chosen by its flipped form, which has no palette button of its own. In
        // that case the button for its FlipId is lit, so the pair shares one button. If neither id
        // has a button, nothing is lit.
        var key = _pieceButtons.ContainsKey(chosen) ? chosen : _vm.PieceDef.FlipId ?? chosen;
        foreach (var (id, button) in _pieceButtons)
            button.IsChecked = id == "flex" ? _vm.Tool == Tool.Flex
                : id == SignalKey ? _vm.Tool == Tool.Signal
                : _vm.Tool == Tool.Track && id == key;
    }

    /// <summary>A piece drawn as the table draws it, for a button to show.</summary>
    private static System.Windows.Media.ImageSource PieceImage(TrackPieceDef def, TrackStyle style)
    {
        var piece = new PlacedTrack(def, new Point(0, 0),
            def.Id.StartsWith("ramp") || def.Id == "straight-long" ? 0 : -90, 0, style);
        return Picture(g => LocoSim.Rendering.TrackRenderer.DrawPiece(g, piece), 8);
    }

    private static System.Windows.Media.ImageSource CarImage(CarKind kind) =>
        Picture(g => LocoSim.Rendering.CarRenderer.Draw(g, kind, Cargo.None), 2);

    /// <summary>Scenery drawn as the table draws it, for a button to show.</summary>
    private static System.Windows.Media.ImageSource SceneryImage(SceneryKind kind) =>
        Picture(g => LocoSim.Rendering.SceneryRenderer.Draw(g, kind, new Point(0, 0), 0, 1, false), 3);

    /// <summary>Draws something as pixels that can be handed to an <see cref="System.Windows.Controls.Image"/>.</summary>
    private static System.Windows.Media.ImageSource Picture(Action<DrawingContext> draw, double margin)
    {
        var group = new DrawingGroup();
        // The drawing is closed before Bounds is read. The bounds are only complete once
        // everything has been drawn.
        using (var context = group.Open())
            draw(context);
        var bounds = group.Bounds;
        bounds.Inflate(margin, margin);
        // The margin is part of the picture, or the first of several in a stack pushes the pictures
        // out of step with their own labels.
        using (var context = group.Append())
            context.DrawRectangle(System.Windows.Media.Brushes.Transparent, null, bounds);
        // Frozen drawings and images can't change after this. They can be shared and rendered
        // without tracking changes, which matters because the palette is rebuilt whenever the
        // style changes.
        group.Freeze();
        var image = new DrawingImage(group);
        image.Freeze();
        return image;
    }

    private void BuildScenery()
    {
        // GroupBy keeps the order in which each group first appears among the enum values, so
        // headings and items follow the enum's order.
        foreach (var group in Enum.GetValues<SceneryKind>().GroupBy(SceneryItem.GroupOf))
        {
            SceneryGroups.Children.Add(new TextBlock { Text = group.Key.ToUpperInvariant(), Style = (Style)FindResource("Heading") });
            var row = new WrapPanel();
            foreach (var kind in group)
            {
                var button = new RadioButton
                {
                    Style = (Style)FindResource("Choice"), GroupName = "Scenery", Width = 80, Padding = new Thickness(4),
                    Content = new StackPanel
                    {
                        Children =
                        {
                            new System.Windows.Controls.Image { Source = SceneryImage(kind), Height = 38, Margin = new Thickness(0, 2, 0, 2) },
                            new TextBlock { Text = SceneryItem.NameOf(kind), HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                                FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis },
                        },
                    },
                };
                button.Click += (_, _) => { _vm.SceneryKind = kind; _vm.Tool = Tool.Scenery; _table.Activate(); };
                row.Children.Add(button);
                _sceneryButtons[kind] = button;
            }
            SceneryGroups.Children.Add(row);
        }
    }

    private readonly Dictionary<SceneryKind, RadioButton> _sceneryButtons = [];

    /// <summary>The swatch for a piece, scenery item, or tool, or nothing where there is none.</summary>
    public FrameworkElement? PieceButton(string id) =>
        InView(id == "flex" ? _flexButton : _pieceButtons.GetValueOrDefault(id));

    /// <summary>The swatch in the scenery list for one thing, at full size.</summary>
    public FrameworkElement? SceneryButton(SceneryKind kind) => InView(_sceneryButtons.GetValueOrDefault(kind));

    /// <summary>Where the wizard sends its spotlight: the button that starts a train.</summary>
    public FrameworkElement PlaceTrainGuide => InView(PlaceTrainButton)!;

    /// <summary>
    /// A button's rectangle counts its empty space as well as its edges, so on a wrapping panel the
    /// gap a wrap skips used to sit on top of pieces that were nowhere near it. Brought into view
    /// first, so the rectangle is where the button actually is.
    /// </summary>
    private static FrameworkElement? InView(FrameworkElement? element)
    {
        // BringIntoView is queued rather than called, so the caller gets the element at once. The
        // scroll happens on a later dispatcher pass, after the current layout work has finished.
        element?.Dispatcher.BeginInvoke(new Action(element.BringIntoView));
        return element;
    }

    private void TrackStyle_Click(object sender, RoutedEventArgs e) =>
        _vm.Style = Enum.Parse<TrackStyle>((string)((FrameworkElement)sender).Tag);

    private void TrainKind_Click(object sender, MouseButtonEventArgs e) =>
        _vm.TrainKind = Enum.Parse<TrainKind>((string)((FrameworkElement)sender).Tag);

    private void TrainRole_Click(object sender, RoutedEventArgs e) =>
        _vm.TrainRole = Enum.Parse<TrainRole>((string)((FrameworkElement)sender).Tag);

    private void Terrain_Click(object sender, RoutedEventArgs e)
    {
        _vm.TerrainKind = Enum.Parse<TerrainKind>((string)((FrameworkElement)sender).Tag);
        _vm.Tool = Tool.Terrain;
        _table.Activate();
    }

    // ------------------------------------------------------------------ The trains tab.
    // (The carriage drawings live above, with the other drawings turned into pictures.)

    private void PlaceTrain_Click(object sender, RoutedEventArgs e)
    {
        _vm.Tool = Tool.Train;
        _vm.Status = "Click a track to put the train on it. F turns it to face the other way.";
        _table.Activate();
    }

    private void Drive_Click(object sender, RoutedEventArgs e) => _table.OpenEngineer();

    private void Auto_Click(object sender, RoutedEventArgs e)
    {
        // With no train chosen, the toggle is reset to match the view model rather than left in
        // the state the click gave it.
        if (_vm.ActiveTrain is { } train) _vm.SetAuto(train, AutoToggle.IsChecked == true);
        else ShowAuto();
    }

    private void ShowAuto()
    {
        AutoToggle.IsEnabled = _vm.ActiveTrain != null;
        AutoToggle.IsChecked = _vm.ActiveTrain?.Auto ?? false;
    }

    private void RemoveTrain_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.ActiveTrain is { } train) _vm.RemoveTrain(train);
    }

    // ------------------------------------------------------------------ The world tab.

    /// <summary>
    /// A box per monitor, laid out as they sit on the desk (the main one marked), so a glance at
    /// the panel shows which squares are taken. The table follows the choice at once if it is open.
    /// </summary>
    internal void BuildScreenMap()
    {
        ScreenMap.Children.Clear();
        var all = Screens.All();
        var chosen = Screens.Chosen().Select(d => d.Name).ToHashSet();
        var space = all.Select(d => d.Pixels).Aggregate(Rect.Union);
        // The size the map is given can be zero when it is laid out before its panel has been,
        // which would draw nothing; then it is drawn at its usual width.
        const double UsualSize = 300;
        var width = ScreenMap.ActualWidth > 0 ? ScreenMap.ActualWidth : UsualSize;
        // The smaller of the two ratios keeps the whole desk inside both the canvas width and its
        // fixed 110 height. For example, two 1920 × 1080 screens side by side make a 3840 × 1080
        // space. At width 300 that gives 300 / 3840 ≈ 0.078 against 110 / 1080 ≈ 0.102, so 0.078
        // is used and the map is about 84 high.
        var scale = Math.Min(width / space.Width, ScreenMap.Height / space.Height);
        // Centres the map across the width. Vertically it starts at the top.
        var left = (width - space.Width * scale) / 2;
        foreach (var display in all)
        {
            var button = new ToggleButton
            {
                Style = (Style)FindResource("Toggle"),
                Width = Math.Max(24, display.Pixels.Width * scale - 4),
                Height = Math.Max(20, display.Pixels.Height * scale - 4),
                Padding = new Thickness(0), Content = display.Primary ? $"{display.Number} (main)" : $"{display.Number}",
                ToolTip = $"Screen {display.Number}{(display.Primary ? ", the main one" : "")}: {display.Pixels.Width:0} × {display.Pixels.Height:0}{(display.Scale != 1 ? $" at {display.Scale:P0}" : "")}",
                IsChecked = chosen.Contains(display.Name),
            };
            button.Click += (_, _) => ToggleScreen(display.Name);
            // Arranged as the desk is, not in the order Windows lists them.
            Canvas.SetLeft(button, left + (display.Pixels.X - space.X) * scale + 2);
            Canvas.SetTop(button, (display.Pixels.Y - space.Y) * scale + 2);
            ScreenMap.Children.Add(button);
        }
    }

    private void ToggleScreen(string name)
    {
        var chosen = Screens.Chosen().Select(d => d.Name).ToList();
        if (chosen.Contains(name))
        {
            // The last chosen screen is never removed. The choice is still saved and the map
            // rebuilt below, so its toggle, which the click already unticked, shows ticked again.
            if (chosen.Count == 1) _vm.Status = "The table needs at least one screen.";
            else chosen.Remove(name);
        }
        else chosen.Add(name);
        // Saved first, then redrawn from the saved choice, then the table told, so all three read
        // the same list.
        Screens.SaveChoice(chosen);
        BuildScreenMap();
        _table.ScreensChanged();
    }

    private void RefreshSaved()
    {
        SavedList.ItemsSource = LayoutStore.SavedNames().ToList();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var name = SaveName.Text.Trim();
        // A name that is blank or only spaces does nothing and writes no status.
        if (name.Length == 0) return;
        try
        {
            LayoutStore.Save(name, _vm.Layout, _vm.Backdrop, null);
            _vm.Status = $"Saved \"{name}\".";
        }
        catch (Exception ex) { _vm.Status = "Couldn't save: " + ex.Message; }
        // The list is refreshed even after a failed save, since a partly written save may still be
        // listed.
        RefreshSaved();
    }

    private void Load_Click(object sender, RoutedEventArgs e)
    {
        if (SavedList.SelectedItem is not string name) return;
        // A failed read leaves the current layout and the name box as they were, and only reports
        // it.
        if (LayoutStore.Load(name) is (var layout, var backdrop))
        {
            _vm.Replace(layout, backdrop, $"load \"{name}\"");
            // The name stays, so the next save on top of it lands on it rather than offering a new one.
            SaveName.Text = name;
            _vm.Status = $"Loaded \"{name}\".";
        }
        else _vm.Status = $"Couldn't read \"{name}\".";
    }

    private void DeleteSaved_Click(object sender, RoutedEventArgs e)
    {
        if (SavedList.SelectedItem is not string name) return;
        LayoutStore.Delete(name);
        RefreshSaved();
    }

    private void New_Click(object sender, RoutedEventArgs e) => _vm.NewLayout();
    private void Sample_Click(object sender, RoutedEventArgs e) => _vm.LoadSample();
    private void Showcase_Click(object sender, RoutedEventArgs e) => _vm.LoadShowcase();
    private void NewRailway_Click(object sender, RoutedEventArgs e) => _table.ShowNewRailway();

    /// <summary>Opens the report form: something amiss, a crash that stopped the program, or a new idea.</summary>
    private void Report_Click(object sender, RoutedEventArgs e) => _table.ShowReport();

    private void Unlock_Click(object sender, RoutedEventArgs e) => _table.ShowUnlock(false);

    /// <summary>Shows the trial panel, and how to get past it, unless the full version is unlocked.</summary>
    public void ShowLicence()
    {
        TrialPanel.Visibility = App.Current.FullVersion ? Visibility.Collapsed : Visibility.Visible;
    }

    private void TimeOfDay_Click(object sender, RoutedEventArgs e) =>
        _vm.TimeOfDay = double.Parse((string)((FrameworkElement)sender).Tag!, System.Globalization.CultureInfo.InvariantCulture);

    private void Weather_Click(object sender, RoutedEventArgs e) =>
        _vm.WeatherKind = Enum.Parse<WeatherKind>((string)((FrameworkElement)sender).Tag);

    private void Backdrop_Click(object sender, RoutedEventArgs e) => _vm.Backdrop = (string)((FrameworkElement)sender).Tag;

    // Every action is a small button. ShowSelection rebuilds whatever a different kind of
    // selection calls for, so the rails only offer what they can act on.

    /// <summary>
    /// A button that does something to the selection. Most actions have a symbol on the screen as
    /// well, the shortcut goes on the tooltip, and the ones that have neither are still plain
    /// words - an icon that guesses would be worse than the words.
    /// </summary>
    private Button Action(string text, Action act, string? tip = null)
    {
        object content = text;
        if (GlyphFor(text) is { } glyph)
            content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new TextBlock { Text = glyph, Style = (Style)FindResource("Icon"), FontSize = 12,
                                    Margin = new Thickness(0, 0, 6, 0) },
                    new TextBlock { Text = text },
                },
            };
        var button = new Button { Style = (Style)FindResource("Small"), Content = content, ToolTip = tip };
        // The action runs with whatever it captured when the selection was shown. Most actions
        // that change what is shown call ShowSelection again themselves.
        button.Click += (_, _) => act();
        return button;
    }

    /// <summary>The symbol each action is known by, if it has one.</summary>
    private static string? GlyphFor(string action) => action switch
    {
        "Drive" => "\uE7C0",            // DrivingTimer
        "Auto-drive" => "\uE768",       // Play
        "Stop auto-drive" => "\uE769",  // Pause
        "Send to the shed" => "\uE80F", // Home
        "Make it goods" => "\uE7B8",    // Package
        "Make it passenger" => "\uE716", // People
        "Uncouple half" or "Uncouple last car" => "\uE8C6", // RemoveFrom
        "Remove" or "Delete" => "\uE74D",      // Delete
        "Turn right" or "Turn table left" or "Turn half round" or "Turn table right" or "Turn" or "Turn left" => "\uE7AD", // Refresh
        "Copy" or "Duplicate" => "\uE8C8",     // Copy
        "Throw switch" => "\uE8AB",     // ToggleRight
        "Bigger" => "\uE8A3",           // Add
        "Smaller" => "\uE71F",          // Remove
        _ => null,
    };

    /// <summary>What the selection is, and what can be done to it. Fed from <see cref="LayoutViewModel.Selected"/> and <see cref="LayoutViewModel.Group"/>.</summary>
    private void ShowSelection()
    {
        SelectionActions.Children.Clear();
        OrderChoices.Children.Clear();
        OrdersTitle.Visibility = Visibility.Collapsed;
        // A group of two or more takes precedence over the single selection and returns early. The
        // single-item actions below are offered only when the group is one thing or empty.
        if (_vm.Group.Count > 1)
        {
            SelectionTitle.Text = LayoutViewModel.Describe(_vm.Group);
            // Raise and Lower are offered only when the group holds some track. KeepOff then lists
            // only the track in the group.
            AddGroupActions(_vm.Group.OfType<PlacedTrack>().Any());
            SelectionActions.Children.Add(Action("Delete", () => _vm.DeleteGroup("delete the selection"), "Del"));
            ShowKeepOff(_vm.Group.OfType<PlacedTrack>().ToList());
            return;
        }
        switch (_vm.Selected)
        {
            case PlacedTrack piece:
                SelectionTitle.Text = piece.Def.Name + " · " + Describe(piece);
                SelectionActions.Children.Add(Action("Raise", () => _vm.ChangeLevel(piece, 1), "PgUp"));
                SelectionActions.Children.Add(Action("Lower", () => _vm.ChangeLevel(piece, -1), "PgDn"));
                SelectionActions.Children.Add(Action("Turn", () => _vm.TurnGroup(22.5),
                    "R or the wheel (Shift+R the other way). Drag to move it."));
                SelectionActions.Children.Add(Action("Duplicate", () => _vm.DuplicateGroup(), "Ctrl+D"));
                if (piece.Def.IsSwitch)
                    SelectionActions.Children.Add(Action("Throw switch", () => _vm.ThrowSwitch(piece), "Or double-click it"));
                if (piece.Def.IsTurntable)
                {
                    SelectionActions.Children.Add(Action("Turn table left", () => _vm.TurnTable(piece, -1), "One stall anticlockwise. Double-click a stall to turn to it."));
                    SelectionActions.Children.Add(Action("Turn table right", () => _vm.TurnTable(piece, 1), "One stall clockwise. Double-click a stall to turn to it."));
                    // Half the stalls round, so whatever stands on it ends up facing the other way.
                    SelectionActions.Children.Add(Action("Turn half round", () => _vm.TurnTable(piece, Turntables.Stalls(piece) / 2), "Turns an engine on it end for end"));
                }
                // Only a piece sitting above its neighbours has anything to support; a rail level
                // with the ground has no beams to ask for.
                if (piece.Style != TrackStyle.Monorail && IsRaised(piece))
                    foreach (var bridge in Enum.GetValues<BridgeStyle>())
                    {
                        var toggle = new ToggleButton
                        {
                            Style = (Style)FindResource("Chip"),
                            Content = bridge == BridgeStyle.StoneArch ? "Stone arch" : bridge.ToString(),
                            IsChecked = piece.Bridge == bridge,
                        };
                        // The selection is rebuilt after the change, so the chips show the new
                        // bridge ticked and the rest cleared.
                        toggle.Click += (_, _) => { _vm.SetBridge(piece, bridge); ShowSelection(); };
                        SelectionActions.Children.Add(toggle);
                    }
                SelectionActions.Children.Add(Action("Delete", () => _vm.RemoveSelected(), "Del"));
                ShowKeepOff([piece]);
                break;

            case SceneryItem scenery:
                SelectionTitle.Text = SceneryItem.NameOf(scenery.Kind);
                SelectionActions.Children.Add(Action("Turn left", () => Turn(scenery, -15), "Shift+R"));
                SelectionActions.Children.Add(Action("Turn right", () => Turn(scenery, 15), "R"));
                SelectionActions.Children.Add(Action("Delete", () => _vm.RemoveSelected(), "Del"));
                break;

            case TerrainPatch patch:
                SelectionTitle.Text = patch.Kind.ToString();
                SelectionActions.Children.Add(Action("Bigger", () => Resize(patch, 1.15), null));
                SelectionActions.Children.Add(Action("Smaller", () => Resize(patch, 1 / 1.15), null));
                // The undo point is recorded before the change, so undoing brings back the old
                // size. Unlike Bigger and Smaller, which go through Resize, these two scale by
                // 1.15 with no clamp.
                SelectionActions.Children.Add(Action("Wider", () => { _vm.Remember($"resize the {NameOf(patch)}", patch); patch.Rx *= 1.15; _vm.NotifyLayoutChanged(); }, null));
                SelectionActions.Children.Add(Action("Taller", () => { _vm.Remember($"resize the {NameOf(patch)}", patch); patch.Ry *= 1.15; _vm.NotifyLayoutChanged(); }, null));
                SelectionActions.Children.Add(Action("Delete", () => _vm.RemoveSelected(), "Del"));
                break;

            case Train train:
                // An unpowered train is shown as wagons standing, whatever its role.
                SelectionTitle.Text = $"{train.Name} · {(train.Powered ? train.Role == TrainRole.Goods ? "goods" : "passenger" : "wagons standing")}, {train.Cars.Count} cars";
                if (train.Powered)
                {
                    SelectionActions.Children.Add(Action("Drive", () => _table.OpenEngineer(), null));
                    SelectionActions.Children.Add(Action(train.Auto ? "Stop auto-drive" : "Auto-drive",
                        () => _vm.SetAuto(train, !train.Auto), null));
                    SelectionActions.Children.Add(Action("Send to the shed",
                        () => { _vm.SendToShed(train); ShowSelection(); },
                        "Drives itself to the engine shed, turning on the turntable on the way, and is left there. An engine and tender fit on a turntable; a whole train doesn't."));
                    SelectionActions.Children.Add(Action(
                        train.Role == TrainRole.Goods ? "Make it passenger" : "Make it goods",
                        () => _vm.SetRole(train, train.Role == TrainRole.Goods ? TrainRole.Passenger : TrainRole.Goods), null));
                    ShowOrders(train);
                }
                // Uncoupling the last car needs two cars at least, so the engine is never left
                // with none.
                if (train.Cars.Count > 1)
                    SelectionActions.Children.Add(Action("Uncouple last car", () => { _vm.UncoupleLast(train, 1); ShowSelection(); },
                        "Leave the last car standing (U in the cab)"));
                // From four cars, half is taken, rounded down: 4 leaves 2 and 7 leaves 4.
                if (train.Cars.Count >= 4)
                    SelectionActions.Children.Add(Action("Uncouple half", () => { _vm.UncoupleLast(train, train.Cars.Count / 2); ShowSelection(); },
                        "Leave the back half of the train standing"));
                SelectionActions.Children.Add(Action("Remove", () => _vm.RemoveTrain(train), null));
                break;

            default:
                SelectionTitle.Text = "Nothing selected";
                break;
        }
    }

    /// <summary>A powered train's stops: a tick against each that will be called at.</summary>
    private void ShowOrders(Train train)
    {
        var stops = _vm.StopsFor(train);
        // A train with nowhere to call gets no orders row at all, and OrdersTitle stays hidden.
        if (stops.Count == 0) return;
        OrdersTitle.Text = (train.Role == TrainRole.Goods ? "WORKS AT" : "CALLS AT") + ": " +
                           _vm.OrdersOf(train) + ". Click one to run through it, or call again.";
        OrdersTitle.Visibility = Visibility.Visible;
        foreach (var (stop, name) in stops)
        {
            var toggle = new ToggleButton { Style = (Style)FindResource("Chip"), Content = name, IsChecked = train.Calls(stop) };
            // By the time Click runs, the toggle has already flipped, so IsChecked is the state
            // the user asked for.
            toggle.Click += (_, _) => { _vm.SetCalls(train, stop, toggle.IsChecked ?? false); ShowSelection(); };
            OrderChoices.Children.Add(toggle);
        }
        // Everywhere is offered only while the train has a call list set. With no list, it already
        // calls at every stop.
        if (train.CallsAt != null)
        {
            var everywhere = new Button { Style = (Style)FindResource("Small"), Content = "Everywhere", ToolTip = "Call at every one again" };
            everywhere.Click += (_, _) => { _vm.CallEverywhere(train); ShowSelection(); };
            OrderChoices.Children.Add(everywhere);
        }
    }

    /// <summary>Whether trains driving themselves may use these pieces, per train, and to all of them.</summary>
    private void ShowKeepOff(IReadOnlyList<PlacedTrack> pieces)
    {
        // No pieces means no kept-off row. A group with no track stops here.
        if (pieces.Count == 0) return;
        var closed = pieces.All(p => p.Closed);
        // The pieces count as closed only if every one is, so a mixed group shows open with All
        // trains unticked.
        OrdersTitle.Text = closed
            ? "KEPT OFF: closed to all trains driving themselves (they use it only if there's no other way)."
            : "KEPT OFF: close it to all trains, or keep one train off it, while there's another way.";
        OrdersTitle.Visibility = Visibility.Visible;
        var all = new ToggleButton { Style = (Style)FindResource("Chip"), Content = "All trains", IsChecked = closed };
        all.Click += (_, _) => { _vm.SetClosed(pieces.ToList(), all.IsChecked ?? false); ShowSelection(); };
        OrderChoices.Children.Add(all);
        // Once closed to all, the per-train list would say nothing more, so it is left out.
        if (closed) return;
        foreach (var train in _vm.Layout.Trains.Where(t =>
                     t.Powered && t.Cars.Count > 0 && Train.RunsOn(t.Kind, pieces[0].Style)))
        {
            var toggle = new ToggleButton { Style = (Style)FindResource("Chip"), Content = train.Name,
                IsChecked = pieces.All(p => train.KeepOff?.Contains(p) ?? false) };
            toggle.Click += (_, _) =>
            { _vm.SetKeptOff(train, pieces.ToList(), toggle.IsChecked ?? false); ShowSelection(); };
            OrderChoices.Children.Add(toggle);
        }
    }

    private void AddGroupActions(bool track)
    {
        SelectionActions.Children.Add(Action("Turn left", () => _vm.TurnGroup(-22.5), "Shift+R"));
        SelectionActions.Children.Add(Action("Turn right", () => _vm.TurnGroup(22.5), "R or the wheel"));
        SelectionActions.Children.Add(Action("Duplicate", () => _vm.DuplicateGroup(), "Ctrl+D: a copy you can drag into place"));
        SelectionActions.Children.Add(Action("Copy", () => _vm.CopyGroup(), "Ctrl+C, then Ctrl+V pastes at the mouse"));
        if (!track) return;
        SelectionActions.Children.Add(Action("Raise", () => { foreach (var p in _vm.Group.OfType<PlacedTrack>().ToList()) _vm.ChangeLevel(p, 1); }, "PgUp"));
        SelectionActions.Children.Add(Action("Lower", () => { foreach (var p in _vm.Group.OfType<PlacedTrack>().ToList()) _vm.ChangeLevel(p, -1); }, "PgDn"));
    }

    private string Describe(PlacedTrack piece) =>
        (piece.Def.MinOffset != piece.Def.MaxOffset
            ? Levels.Name(piece.Level + piece.Def.MinOffset) + " to " + Levels.Name(piece.Level + piece.Def.MaxOffset)
            : Levels.Name(piece.Level)) + ", " + (piece.Style == TrackStyle.HighSpeed ? "high-speed" : piece.Style.ToString().ToLowerInvariant());

    /// <summary>Whether any of a piece is above ground and unbuilt, so there is something to support.</summary>
    private bool IsRaised(PlacedTrack piece)
    {
        for (var route = 0; route < piece.Def.Routes.Count; route++)
        {
            var length = piece.Def.Routes[route].Length;
            // Samples every 10 along each route, from 0 up to the length but not past it. A
            // 45-long route is tested at 0, 10, 20, 30 and 40, so the end is tested only when the
            // length is a multiple of 10.
            for (double d = 0; d <= length; d += 10)
            {
                var (p, _, level) = piece.Sample(route, d);
                // One raised point with nothing built under it is enough. A piece that is raised
                // but fully covered asks for no beams.
                if (_vm.Layout.IsRaised(p, level) && !_vm.Layout.IsCovered(p, level)) return true;
            }
        }
        return false;
    }

    // ------------------------------------------------------------------ Scenery.

    private void Turn(SceneryItem item, double by)
    {
        // Recorded before the rotation changes, so undo turns it back.
        _vm.Remember($"turn the {SceneryItem.NameOf(item.Kind).ToLowerInvariant()}", item);
        item.Rotation = Geo.Norm(item.Rotation + by);
        _vm.NotifyLayoutChanged();
    }

    private static string NameOf(TerrainPatch patch) => patch.Kind.ToString().ToLowerInvariant();

    private void Resize(TerrainPatch patch, double by)
    {
        _vm.Remember($"resize the {NameOf(patch)}", patch);
        // The multiplied size is kept within 30 to 500 across and 25 to 500 high. For example, 480
        // × 1.15 = 552 stops at 500, and 30 / 1.15 ≈ 26.1 goes back up to 30.
        patch.Rx = Math.Clamp(patch.Rx * by, 30, 500);
        patch.Ry = Math.Clamp(patch.Ry * by, 25, 500);
        _vm.NotifyLayoutChanged();
    }

}
