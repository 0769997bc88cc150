/*
 * Builds the Help window's content in code: a search box placed at the top of the chrome body, a
 * radio-button list of topics, and a page area that ShowTopic or ShowResults rebuilds from scratch
 * on every change. The static Help table drives all of it, and one index is shared by the Help
 * array, the _nav list and _shown. Checking a nav button calls ShowTopic. Typing in the search box
 * calls ShowResults, and emptying it brings the last topic back through ShowTopic. KeyTable,
 * KeyRows, Tile and Keycap turn a topic's key pairs and notes into cards, and Tile adds links into
 * the owning layout window when there is one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using BravoTra.Diagnostics;

namespace LocoSim.Views;

/// <summary>Help: every topic of the railway with its keys and notes, and a search across them.
/// The topic last shown is kept in <see cref="_shown"/>.</summary>
public partial class HelpWindow : Window
{
    /// <summary>
    /// One shared empty key list for topics that have no keys. An empty Keys array makes ShowTopic
    /// skip the KEYS heading and title the notes "HOW IT WORKS" instead.
    /// </summary>
    private static readonly (string Keys, string Does)[] NoKeys = [];

    /// <summary>Which topic was showing when Help last closed, so reopening finds it. Any Help
    /// window, whichever table and monitor it is on: it's a preference, not a table's state.</summary>
    private static int _shown;

    /// <summary>
    /// Created in the constructor rather than in markup, before the nav buttons are checked,
    /// because checking one runs ShowTopic, which reads both Search and SearchHint.
    /// </summary>
    private readonly TextBox Search;
    /// <summary>
    /// Placeholder text that sits in the same grid cell as the search box and shows only while the
    /// box holds no text at all.
    /// </summary>
    private readonly TextBlock SearchHint;
    /// <summary>
    /// Nav buttons in the same order as Help, so _nav[i] always shows topic i.
    /// </summary>
    private readonly List<RadioButton> _nav = [];

    /// <summary>
    /// Order matters here: the search controls must exist before a nav button is checked, because
    /// that first check fires ShowTopic and builds the opening page.
    /// </summary>
    public HelpWindow()
    {
        AppLog.Info("Help opened");
        InitializeComponent();
        // Apply returns the body panel that the search box is inserted into below.
        var body = PanelChrome.Apply(this, "Help");

        // Search every topic. Ctrl+F goes to it; Esc empties it.
        Search = new TextBox { Style = (Style)FindResource("BareText") };
        Search.ToolTip = "Search every topic (Ctrl+F)";
        // Every edit, including the Clear done by Esc, comes back through Search_TextChanged,
        // which picks between results and the current topic.
        Search.TextChanged += Search_TextChanged;
        SearchHint = new TextBlock
        {
            Text = "Search help",
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 0, 0),
            Foreground = (Brush)FindResource("FaintTextBrush"),
            IsHitTestVisible = false
        };
        // The magnifier is docked left, and the Grid behind it takes the remaining width for the
        // hint and the box.
        var magnifier = new TextBlock
        {
            Text = char.ConvertFromUtf32(59169), Style = (Style)FindResource("Icon"),
            FontSize = 12, Margin = new Thickness(0, 0, 7, 0),
            Foreground = (Brush)FindResource("FaintTextBrush")
        };
        DockPanel.SetDock(magnifier, Dock.Left);
        // Insert at 0 puts the search box ahead of whatever the chrome body already holds.
        body.Children.Insert(0, PanelChrome.Clickable(new Border
        {
            Style = (Style)FindResource("SearchBox"),
            Width = 260, Height = 28, Margin = new Thickness(0, 0, 10, 0),
            Padding = new Thickness(9, 0, 8, 0),
            Child = new DockPanel { Children = { magnifier, new Grid { Children = { SearchHint, Search } } } }
        }));

        // Topic navigation.
        for (var i = 0; i < Help.Length; i++)
        {
            // A fresh copy for each pass. The loop variable i is a single variable, so a lambda
            // that captured it would see Help.Length once the loop had ended.
            var index = i;
            var nav = new RadioButton
            {
                Style = (Style)FindResource("NavItem"),
                GroupName = "Topic",
                Content = Help[i].Title,
                Tag = char.ConvertFromUtf32(Help[i].Glyph),
            };
            // Checked fires only when a button changes from unchecked to checked. Clicking the
            // topic already showing does nothing, which is why the result headings in ShowResults
            // call ShowTopic directly in that case.
            nav.Checked += (_, _) => ShowTopic(index);
            _nav.Add(nav);
            Topics.Children.Add(nav);
        }

        // Reopens on the remembered topic. The clamp keeps the index inside the table even if
        // _shown was set from a longer table. Checking the button runs ShowTopic, which builds the
        // first page.
        _nav[Math.Clamp(_shown, 0, Help.Length - 1)].IsChecked = true;

        // PreviewKeyDown tunnels down from the window, so these keys are seen before the focused
        // search box handles them. That is what lets Ctrl+F and Esc work while the user is typing.
        PreviewKeyDown += OnKey;
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        // Ctrl+F: to the search box.
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        {
            Search.Focus();
            // Selecting the existing text lets a new search simply replace the old one.
            Search.SelectAll();
            e.Handled = true;
            return;
        }

        // Esc clears a search; with nothing to clear it closes.
        if (e.Key == Key.Escape && Search.Text.Length > 0)
        {
            Search.Clear();
            e.Handled = true;
            return;
        }

        // Esc or F1: close.
        if (e.Key is Key.Escape or Key.F1)
        {
            Close();
            e.Handled = true;
            return;
        }

        // Up/Down step through the topics, when the search is empty and nothing in it has focus,
        // so typing an arrow there still means moving the cursor.
        if (e.Key is Key.Up or Key.Down && !Search.IsKeyboardFocused && Search.Text.Length == 0)
        {
            var index = Math.Clamp(_shown + (e.Key == Key.Down ? 1 : -1), 0, Help.Length - 1);
            // Checking the button is what shows the topic, through its Checked handler. Focus
            // follows so the highlighted button matches the page.
            _nav[index].IsChecked = true;
            _nav[index].Focus();
            e.Handled = true;
        }
    }

    /// <summary>Shows what matches the search; emptied, it brings the chosen topic back.</summary>
    private void Search_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The hint tests the untrimmed text, so typing only spaces hides it even though the page
        // goes back to the topic.
        SearchHint.Visibility = Search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Whitespace counts as empty. Because the box then still holds text, ShowTopic clears it.
        if (Search.Text.Trim().Length == 0) ShowTopic(_shown);
        else ShowResults(Search.Text.Trim());
    }

    private void ShowTopic(int index)
    {
        // _shown is static, so this choice outlives the window and is what the next Help window
        // opens on.
        _shown = index;
        if (Search.Text.Length > 0)
        {
            // The handler is detached around Clear so that emptying the box does not re-enter
            // Search_TextChanged. That call would run ShowTopic again and build the same page
            // twice.
            Search.TextChanged -= Search_TextChanged;
            Search.Clear();
            // Set by hand because the handler that normally keeps the hint in step is detached at
            // this point.
            SearchHint.Visibility = Visibility.Visible;
            Search.TextChanged += Search_TextChanged;
        }
        // Positional deconstruction of the record in declaration order: title, glyph and summary
        // are discarded, then keys, notes and the display-check flag.
        var (_, _, _, keys, notes, openDisplayCheck) = Help[index];
        var page = new StackPanel();

        page.Children.Add(TopicHeader(Help[index]));

        // The button appears only when the topic asks for it and Help is owned by a LayoutWindow.
        // Without that owner, there would be nothing for the button to open.
        if (openDisplayCheck && CanOpenDisplayCheck)
        {
            var check = new Button
            {
                Style = (Style)FindResource("Primary"), HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(58, 12, 0, 0), Content = "Open the display check",
                ToolTip = "See your screens and graphics adapters, and what to put right"
            };
            check.Click += (_, _) => OpenDisplayCheck();
            page.Children.Add(check);
        }

        // Each part of the page is optional: a topic with no keys gets no KEYS heading or table,
        // and one with no notes gets no notes grid.
        if (keys.Length > 0)
        {
            page.Children.Add(Heading("KEYS"));
            page.Children.Add(KeyTable(keys));
        }

        if (notes.Length > 0)
        {
            page.Children.Add(Heading(keys.Length > 0 ? "GOOD TO KNOW" : "HOW IT WORKS"));
            // Three or more notes lay out in three columns, otherwise in two. With six notes that
            // gives two rows of three. With one note the tile takes half the width rather than
            // stretching across the whole page.
            var notesGrid = new UniformGrid { Columns = notes.Length >= 3 ? 3 : 2 };
            foreach (var note in notes) notesGrid.Children.Add(Tile(note));
            page.Children.Add(notesGrid);
        }

        // The page is replaced whole on every call, never edited in place. ScrollToTop keeps a new
        // topic from opening at the scroll position of the last one.
        Page.Content = page;
        PageScroll.ScrollToTop();
    }

    /// <summary>Every topic that mentions the search: whole topic when its title matches,
    /// otherwise only its key rows or notes that do - with one line to click that opens it.
    /// The nav list isn't used while this is showing; picking a topic dismisses it.</summary>
    private void ShowResults(string query)
    {
        // Words are split on spaces with empty entries dropped, so repeated spaces do not produce
        // blank words.
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Every word must appear, ignoring case, in at least one of the strings given, though
        // different words may match different strings. "shift r" matches the row ("R | wheel",
        // "Turn the piece (Shift+R the other way)"): "shift" is found in the description and "r"
        // in the keys.
        bool Has(params string[] text) =>
            words.All(w => text.Any(t => t.Contains(w, StringComparison.OrdinalIgnoreCase)));

        var page = new StackPanel();
        page.Children.Add(new TextBlock
        {
            Text = "Results for “" + query + "”", Style = (Style)FindResource("Title")
        });

        // This counts matched key rows and notes, not topics. It only decides whether the "Nothing
        // found" line is shown.
        var matches = 0;
        for (var i = 0; i < Help.Length; i++)
        {
            var topic = Help[i];
            // When the title matches, every key row and note of the topic is kept. Otherwise each
            // row and note is tested on its own text.
            var whole = Has(topic.Title);
            var keys = topic.Keys.Where(k => whole || Has(k.Keys, k.Does)).ToArray();
            var notes = topic.Notes.Where(n => whole || Has(n.Title, n.Text)).ToArray();
            // Topics with nothing matched get no heading at all.
            if (keys.Length + notes.Length == 0) continue;

            matches += keys.Length + notes.Length;
            // A copy of i for the click handler below, as in the nav loop.
            var index = i;
            var heading = new Button
            {
                Style = (Style)FindResource("BarLink"), HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 18, 0, 6), ToolTip = "Open this topic",
                Content = new StackPanel { Orientation = Orientation.Horizontal, Children =
                {
                    new TextBlock
                    {
                        Text = char.ConvertFromUtf32(topic.Glyph), Style = (Style)FindResource("Icon"),
                        Foreground = (Brush)FindResource("BrassBrush"), Margin = new Thickness(0, 0, 8, 0)
                    },
                    new TextBlock { Text = topic.Title, FontSize = 14, FontWeight = FontWeights.SemiBold,
                        Foreground = (Brush)FindResource("BrassBrush") }
                } }
            };
            heading.Click += (_, _) =>
            {
                // If that topic is already checked, setting IsChecked again would not fire Checked
                // and the results would stay. So ShowTopic is called directly, and it also clears
                // the search box.
                if (_nav[index].IsChecked == true) ShowTopic(index);
                else _nav[index].IsChecked = true;
            };
            page.Children.Add(heading);

            // Only the matching rows go to KeyTable, so a large topic can come out as a short
            // single-column card here.
            if (keys.Length > 0) page.Children.Add(KeyTable(keys));
            // Results tiles are wide and stacked one per line, with only a bottom margin, instead
            // of going into the grid that ShowTopic uses.
            foreach (var note in notes) page.Children.Add(Tile(note, wide: true));
        }

        if (matches == 0)
            page.Children.Add(new TextBlock
            {
                Text = "Nothing found. Try another word, or pick a topic on the left.",
                Style = (Style)FindResource("Note"), Margin = new Thickness(0, 12, 0, 0)
            });

        Page.Content = page;
        PageScroll.ScrollToTop();
    }

    /// <summary>A topic's icon, title and summary across the top of its page.</summary>
    private FrameworkElement TopicHeader(Topic topic)
    {
        // A 44 by 44 rounded badge holding the topic's glyph, docked to the left of the title and
        // summary.
        var icon = new Border
        {
            Width = 44, Height = 44, CornerRadius = new CornerRadius(10),
            Margin = new Thickness(0, 0, 14, 0),
            Background = (Brush)FindResource("RaisedBrush"),
            BorderBrush = (Brush)FindResource("PanelLineBrush"), BorderThickness = new Thickness(1),
            Child = new TextBlock
            {
                Text = char.ConvertFromUtf32(topic.Glyph), Style = (Style)FindResource("Icon"),
                FontSize = 20, HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = (Brush)FindResource("BrassBrush")
            }
        };
        DockPanel.SetDock(icon, Dock.Left);

        // The last child of a DockPanel fills what remains, so the title and summary take the full
        // width to the right of the icon.
        return new DockPanel
        {
            Margin = new Thickness(0, 0, 0, 4),
            Children =
            {
                icon,
                new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children =
                {
                    new TextBlock { Text = topic.Title, Style = (Style)FindResource("Title"), FontSize = 21 },
                    new TextBlock
                    {
                        Text = topic.Summary, FontSize = 13.5, TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 3, 0, 0), Foreground = (Brush)FindResource("TextBrush")
                    }
                } }
            }
        };
    }

    /// <summary>
    /// Section heading used by ShowTopic, such as KEYS or GOOD TO KNOW.
    /// </summary>
    private TextBlock Heading(string text) => new()
    {
        Text = text, Style = (Style)FindResource("Heading"),
        Margin = new Thickness(2, 14, 2, 6)
    };

    /// <summary>Keys and what each one does, on a card: in one list, or in two side by side
    /// when there are more than six.</summary>
    private FrameworkElement KeyTable((string Keys, string Does)[] keys)
    {
        // Six rows or fewer stay in one list. Seven rows or more are split into two columns.
        if (keys.Length <= 6)
            return new Border
            {
                Style = (Style)FindResource("Card"),
                Padding = new Thickness(16, 8, 16, 8),
                Child = KeyRows(keys)
            };

        // With 7 keys, half is (7+1)/2 = 4, so the left column gets 4 rows and the right gets 3.
        // With 12 keys each column gets 6.
        var half = (keys.Length + 1) / 2;   // the first column takes the odd one
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // A fixed 28-unit gutter between two equal star columns. The left list stays in column 0
        // by default and the right goes in column 2.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Range slicing copies the two halves into new arrays, each laid out by KeyRows on its
        // own. Rows in the two columns are therefore aligned independently of each other.
        var leftColumn = KeyRows(keys[..half]);
        var rightColumn = KeyRows(keys[half..]);
        Grid.SetColumn(rightColumn, 2);
        grid.Children.Add(leftColumn);
        grid.Children.Add(rightColumn);

        return new Border
        {
            Style = (Style)FindResource("Card"),
            Padding = new Thickness(16, 8, 16, 8),
            Child = grid
        };
    }

    /// <summary>Two columns: the keys, and what they do. A long line in the right column wraps
    /// and the row grows, with every keycap still in line up the left column. Alternate rows are
    /// tinted, so the eye keeps to its row.</summary>
    private Grid KeyRows((string Keys, string Does)[] keys)
    {
        var grid = new Grid { VerticalAlignment = VerticalAlignment.Top };
        // The keys column sizes to its widest keycaps but never drops below 90, so short keys such
        // as "F" still line up with the longer ones.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 90 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        for (var row = 0; row < keys.Length; row++)
        {
            // Auto height is what lets a row grow when its description wraps.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var keysPanel = new WrapPanel
            {
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 16, 2)
            };
            // The separator includes the spaces around the bar. "Ctrl+C | Ctrl+X | Ctrl+V" becomes
            // three keycaps, while "Ctrl+Z" stays one.
            foreach (var key in keys[row].Keys.Split(" | "))
                keysPanel.Children.Add(Keycap(key));

            var desc = new TextBlock
            {
                Text = keys[row].Does, TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 13, Foreground = (Brush)FindResource("TextBrush"),
                Margin = new Thickness(0, 2, 0, 2)
            };

            Grid.SetRow(keysPanel, row);
            Grid.SetRow(desc, row);
            Grid.SetColumn(desc, 1);

            // Odd rows, counting from 0, are tinted, so rows 1, 3, 5 and so on are shaded.
            if (row % 2 == 1)
            {
                // The negative side margins widen the tint 8 units past the grid on each side,
                // into the card's padding.
                var shade = new Border
                {
                    Background = (Brush)FindResource("ChoiceBrush"),
                    Opacity = 0.35, CornerRadius = new CornerRadius(5),
                    Margin = new Thickness(-8, 0, -8, 0)
                };
                Grid.SetRow(shade, row);
                Grid.SetColumnSpan(shade, 2);
                // The shade is added before the row's keys and text. Among grid children with the
                // same ZIndex, later ones draw on top, so the tint stays under the row's content.
                grid.Children.Add(shade);
            }

            grid.Children.Add(keysPanel);
            grid.Children.Add(desc);
        }

        return grid;
    }

    /// <summary>One lit card with a title in brass and a short note under it.</summary>
    private FrameworkElement Tile((string Title, string Text) note, bool wide = false)
    {
        var content = new StackPanel { Children =
        {
            new TextBlock { Text = note.Title, FontSize = 13.5, FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("BrassBrush") },
            new TextBlock { Text = note.Text, Style = (Style)FindResource("Note"),
                FontSize = 12.5, Margin = new Thickness(0, 4, 0, 0) }
        } };

        // The note on building your own railway offers the walkthrough.
        if (note.Title == "Build your own")
        {
            var tool = new Button
            {
                Style = (Style)FindResource("BarLink"), HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 2, 0, 0), Content = "Show me how to build ›",
                Foreground = (Brush)FindResource("BrassBrush"),
                ToolTip = "Your own railway from nothing, a step at a time. What's on the table now is kept in the Load list."
            };
            // This button starts the walkthrough whether or not there is a LayoutWindow owner.
            // OpenLayoutThenBuild checks for the owner only after closing Help.
            tool.Click += OpenLayoutThenBuild;
            content.Children.Add(tool);
        }

        // Any note whose title or text contains "display check", ignoring case, gets a link, such
        // as the "Several screens?" note. The link appears only when there is a LayoutWindow owner
        // to open it.
        if (CanOpenDisplayCheck && (note.Title + " " + note.Text).Contains("display check", StringComparison.OrdinalIgnoreCase))
        {
            var link = new Button
            {
                Style = (Style)FindResource("BarLink"), HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 6, 0, 0), Content = "Open the display check ›",
                Foreground = (Brush)FindResource("BrassBrush"),
                FontSize = 12.5
            };
            link.Click += (_, _) => OpenDisplayCheck();
            content.Children.Add(link);
        }
        // A standalone tile gets right and bottom margins to space it out in the notes grid. A
        // wide tile gets only a bottom margin.
        return new Border
        {
            Style = (Style)FindResource("Card"),
            Margin = wide ? new Thickness(0, 0, 0, 8) : new Thickness(0, 0, 10, 10),
            Padding = new Thickness(14, 10, 14, 12),
            Child = content
        };
    }

    /// <summary>The display check opens only when Help belongs to the table's window.</summary>
    private bool CanOpenDisplayCheck => Owner is LayoutWindow;

    /// <summary>
    /// If the owner is not a LayoutWindow, the null-conditional call does nothing.
    /// </summary>
    private void OpenDisplayCheck() => (Owner as LayoutWindow)?.ShowDisplayCheck();

    /// <summary>
    /// A key drawn as a bordered cap, with a 2-unit bottom edge against 1 on the other three sides.
    /// </summary>
    private FrameworkElement Keycap(string key) => new Border
    {
        Style = (Style)FindResource("Keycap"), BorderThickness = new Thickness(1, 1, 1, 2),
        Child = new TextBlock
        {
            Text = key, FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("TextBrush")
        }
    };

    /// <summary>Closes Help and starts the build-your-own walkthrough on the table.</summary>
    private void OpenLayoutThenBuild(object sender, RoutedEventArgs e)
    {
        // The owner is read before Close, so the walkthrough is started on it after Help has gone.
        var layout = Owner as LayoutWindow;
        Close();
        // With no LayoutWindow owner, Help simply closes.
        if (layout is not null) layout.StartWalkthrough(false);
    }

    /// <summary>
    /// The order here sets the order of the nav list and the meaning of every topic index. Each
    /// entry gives a title, a glyph code point, a summary, key rows and notes. In a key row's first
    /// string, " | " separates alternatives that KeyRows draws as separate keycaps. Only the
    /// Display check topic sets OpensDisplayCheck.
    /// </summary>
    private static readonly Topic[] Help =
    [
        new Topic("Getting started", 59439, "A model railway on your desktop: build it, run it, drive it.",
            [
                ("W", "Show or hide the Workshop"),
                ("H", "Open the cab of the active train, or close it"),
                ("Esc", "Back to the Select tool"),
                ("Ctrl+Z", "Undo"),
                ("Home", "See the whole table"),
                ("D", "The day's report"),
                ("F1", "This guide")
            ],
            [
                ("See it all running", "File tab › Showcase: steam, diesel, high-speed, monorail, trams, a subway, an airport and helicopters."),
                ("Have one built", "File tab › New railway: answer a few questions and a whole railway is laid and set running. Surprise me picks for you."),
                ("Build your own", "Open the Workshop (W), pick a piece on the Track tab and click on the table."),
                ("Drive a train", "Select it and press H for the cab; A hands it to auto-drive."),
                ("Save and load", "File tab. The table is kept every minute; a changed railway that gets replaced goes in the Load list."),
                ("Several screens?", "Run the display check (the bar's screen button): it says whether your screens and graphics suit the table.")
            ]),
        new Topic("Laying track", 59667, "Workshop › Track tab. Pick a piece, then click on the table to lay it.",
            [
                ("R | wheel", "Turn the piece (Shift+R the other way)"),
                ("F", "Flip a piece left for right"),
                ("PgUp | PgDn", "The level to lay at"),
                ("Esc", "Stop laying (back to Select)")
            ],
            [
                ("Snapping", "Bring an end near open track and it snaps on."),
                ("Levels", "Tunnel, ground, hill and high. Ramps climb a level; lower track tunnels through hills."),
                ("Flex track", "Click an open end, then another: it bends to join them."),
                ("Track types", "Classic, High-speed and Monorail beam. Street is road for the town; Tram track is street with rails, for trams."),
                ("Signals", "Click near a piece's end to guard it for trains running toward it; click again to remove."),
                ("Turntables", "Track snaps on at any of its 16 stalls. An Engine shed lines up over the track it's put on.")
            ]),
        new Topic("Scenery and land", 59407, "Workshop › Scenery and Land tabs. Click to place.",
            [
                ("R | wheel", "Turn scenery"),
                ("wheel", "Size a hill or lake before placing it")
            ],
            [
                ("Stations", "Beside track, where trains call. Stations within 300 of each other count as one."),
                ("Stops", "A Tram stop beside tram track; a Subway station over rail at the Tunnel level."),
                ("Goods yards", "A Barn (a farm) or a Factory beside the track."),
                ("Airport", "A Runway, a Terminal within 700 of it and a Control tower."),
                ("Hospital", "Its rooftop mediport takes air ambulances."),
                ("Land", "Track at hill level runs over a hill and lower track tunnels through; bridges carry it over lakes.")
            ]),
        new Topic("Trains", 59328, "Workshop › Trains tab: pick a kind and how many cars, Put it on the track, then click a track.",
            [
                ("F", "Face it the other way before you click")
            ],
            [
                ("Kinds", "Steam, Diesel, High-speed and Monorail; Tram and Trolley on tram track only; Subway on any rail."),
                ("Passenger or goods", "Goods trains work the yards. Trams, trolleys and subways carry passengers only."),
                ("Train actions", "Select a train for Drive, Auto-drive, Uncouple, Send to the shed and its orders."),
                ("Coupling", "Run gently into a train or wagons to couple on; any faster just stops short.")
            ]),
        new Topic("Selecting and editing", 59151, "The Select tool (Esc). Click track, scenery, land or a train.",
            [
                ("click", "Select"),
                ("Shift+click", "Add to the selection, or take out"),
                ("drag on empty table", "Select everything in a box"),
                ("Ctrl+A", "Select everything"),
                ("drag", "Move the selection"),
                ("R | wheel", "Turn it 22.5° (Shift+R the other way)"),
                ("PgUp | PgDn", "Raise or lower selected track"),
                ("Ctrl+D", "Duplicate"),
                ("Ctrl+C | Ctrl+X | Ctrl+V", "Copy, cut, paste at the mouse"),
                ("Del", "Delete"),
                ("double-click", "Throw a switch, or turn a turntable to the stall clicked"),
                ("Ctrl+Z | Ctrl+Y", "Undo, redo")
            ],
            [
                ("Moving track", "Its signals go with it, and any train wholly on it. Dropped, an end snaps on to open track."),
                ("Undo", "Every change to the layout can be undone, also from the bar.")
            ]),
        new Topic("The view and the bar", 59555, "The table fills your screens; the bar along the top runs everything.",
            [
                ("Ctrl+wheel", "Zoom"),
                ("right-drag", "Pan"),
                ("Home", "Back to the whole table"),
                ("C", "Follow the active train"),
                ("Z", "Zoom in on the active train, or back out"),
                ("W", "Workshop"),
                ("D", "The day's report")
            ],
            [
                ("The bar", "Workshop and cab · undo and switches · follow and zoom · time · the day's counts (click one for the report) · sound · help."),
                ("Move the bar", "Drag it by a gap and drop it on another screen; the workshop and new windows go with it."),
                ("Notices", "What just happened shows briefly under the bar."),
                ("The workshop", "Docks at the left; the pin in its header floats it as a window of its own."),
                ("Screens", "World tab › Table screens picks which monitors the table covers. The display check says whether they suit it.")
            ]),
        new Topic("Driving", 59396, "The engineer's cab: select a train and press H.",
            [
                ("↑ | ↓", "Throttle up, down"),
                ("PgDn | PgUp", "Brake on, off"),
                ("F | N | R", "Forward, neutral, reverse"),
                ("Space", "Whistle or horn"),
                ("B", "Bell"),
                ("T", "Throw the switch ahead (on a turntable: turn it)"),
                ("E", "Emergency stop"),
                ("A", "Auto-drive on or off"),
                ("U", "Uncouple the last car (stopped)"),
                ("F11", "Expand the cab to fill its screen, and back"),
                ("H", "Close the cab (the bar's Cab button too)")
            ],
            [
                ("Taking over", "Touch any control and the train comes off auto-drive."),
                ("Red signals", "Pass one at speed and the train protection stops you."),
                ("The cab window", "Drag it anywhere, then its pin fixes it there, where it opens next time. Double-click its header, press F11 or use the button beside the pin to fill its screen.")
            ]),
        new Topic("Signals and routes", 59563, "Trains on auto-drive find their own way, and the signals keep them apart.", NoKeys,
            [
                ("Aspects", "Red: a train or another train's route ahead. Yellow: the next is red. Green: clear."),
                ("Routes", "At each signal an auto train is given a route; its switches are thrown and locked until it has passed."),
                ("Run switches", "Bar › Switches, then click a switch to throw it, or a turntable to turn it."),
                ("Keep trains off", "Select track › KEPT OFF: for every train (red sign) or one (orange). They use it only if there's no other way."),
                ("Orders", "Select a train › CALLS AT: turn a stop off and it runs straight through. Its stops are ringed on the table."),
                ("Engine sheds", "An engine is turned on the turntable to run off forward. Send to the shed drives it there and leaves it.")
            ]),
        new Topic("Passengers and freight", 59158, "People and goods go about the railway by themselves.", NoKeys,
            [
                ("Passengers", "They gather at stations (more near towns and at rush hours), each going to another on the line."),
                ("Boarding", "A train at a platform lets people off and on a few at a time; the driver waits. Anyone left three minutes goes home."),
                ("Counts", "Passengers in the bar counts journeys; crowds and a count show at each platform."),
                ("Station names", "On a board by each one. The first is always Willoughby."),
                ("Freight", "Farms send grain and want supplies; factories the other way. Goods trains leave what a yard wants and take what's ready."),
                ("Loads", "Grain shows in open hatches, supplies as crates. Freight in the bar counts deliveries.")
            ]),
        new Topic("Trams, subway and air", 59145, "Getting about town, under it and over it.", NoKeys,
            [
                ("Trams", "Run on tram track between Tram stops, turning back at the end of the line."),
                ("Subway", "Rail at the Tunnel level with Subway stations over it. Trains show faintly through the table; the cab sees lit stations."),
                ("Airport", "Planes land, taxi to a gate, swap people with the station nearest the terminal, and take off."),
                ("Helicopters", "Air ambulances and charters fly between the hospital, the terminal's rooftop heliport and off the table - one to a pad.")
            ]),
        new Topic("Time, weather and the day", 59142, "World tab, or the play button by the clock in the bar.", NoKeys,
            [
                ("Time of day", "Dawn, Noon, Dusk, Night - or let time pass, a day in ten minutes."),
                ("After dark", "Lamps, windows, signals and the trains' lights come on."),
                ("Weather", "Clear, Rain, Snow, or Changes by itself. The ground gets wet; snow settles, then melts."),
                ("Timetable", "Run to timetable: times worked out from each train's first trip. Boards show what's next."),
                ("Busy days", "With time passing, each day brings events - a football crowd, the harvest, engineering works."),
                ("The day's report (D)", "Goals, journeys, freight, each train and station, and the week before. The bar's star counts goals met.")
            ]),
        new Topic("Sound", 59239, "Synthesised as you go: trains, weather, planes and the country at night.", NoKeys,
            [
                ("Where it's heard", "Trains are loudest near the middle of the view and muffled in tunnels; in the cab, yours is up close."),
                ("Around you", "Rain on the cab roof, wind in the snow, crickets and an owl on clear country nights, station chimes."),
                ("Volume", "The bar's speaker mutes it; the slider sets how loud, whistles too.")
            ]),
        new Topic("Running smoothly", 59670, "If the table feels slow, start with the display check.",
            [
                ("Ctrl+F", "Frame readout"),
                ("Ctrl+Shift+F", "Frame test: a minute through day, night and weather, timed")
            ],
            [
                ("Display check first", "The bar's screen button: its dot is green, amber or red. It finds most causes of slowness and says what to do."),
                ("Frame readout", "Frames a second, the worst frame and what's going on, logged to frame-log.txt - send that file when asking for help."),
                ("Desktop backdrop", "Shows your desktop through the table, at some cost in speed.")
            ]),
        new Topic("Display check", 59380, "Checks your screens and graphics adapters for the table, and says what to put right.",
            [
                ("Ctrl+Shift+F", "Run the frame test (also a button in the display check)")
            ],
            [
                ("Open it", "The screen button in the bar, before Help. It runs by itself on starting and when your screens change; Check again looks afresh."),
                ("Dot and map", "The dot: green, all good; amber, could be better; red, something's slowing the table. Inside, your screens coloured by graphics adapter."),
                ("Two graphics adapters", "A table across both copies every frame between them and runs slowly. Plug its screens into one card, or use the fix button to keep the table on one."),
                ("Built-in graphics", "The table on the processor's graphics while a graphics card is free: plug its screens into the card."),
                ("Scale and refresh", "Screens scaled or refreshing differently make track sizes uneven or trains judder. Match them in Windows' Display settings."),
                ("No driver", "Drawing without the graphics card: install or update its driver. Over Remote Desktop, run LocoSim on the computer itself.")
            ],
            OpensDisplayCheck: true),
        new Topic("Free trial and your key", 59607, "The trial is all of LocoSim, for a limited time each day. A key takes the limit away.", NoKeys,
            [
                ("The time", "30 minutes on the first day, then 15 a day, counted while the table is on screen."),
                ("When it runs out", "The table stops and your railway is saved. It's all there tomorrow, or as soon as you unlock."),
                ("Unlocking", "The bar's Unlock button, or the File tab: buy a key, then enter it. The PC needs to be online for this, once, and never again."),
                ("A new PC", "A key is for one PC at a time. Enter it on the new one and it moves there; the old one goes back to the trial."),
                ("Lost your key?", "The Unlock window's Lost your key? button has the shop email it to you again.")
            ])
    ];

    /// <summary>One help topic: its title, icon, summary, keys and notes, and whether it offers
    /// the display check.</summary>
    private sealed record Topic(
        string Title,
        int Glyph,
        string Summary,
        (string Keys, string Does)[] Keys,
        (string Title, string Text)[] Notes,
        bool OpensDisplayCheck = false);
}
