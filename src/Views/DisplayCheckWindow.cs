/*
 * Builds a modeless window that presents a display report. The header holds a coloured verdict
 * line. Below it sit a scaled map of every monitor, coloured by graphics adapter, then a legend,
 * one card per finding and two fixed notes. The constructor builds the header, the scrolling page
 * and the footer once. ShowReport clears the verdict and swaps in a freshly built page on every
 * call, so repeated calls leave no stale cards. The buttons do no work of their own: they call
 * back into the LayoutWindow passed in (CheckDisplays, StartFrameTest, KeepTableOn). Map and
 * Legend both pick an adapter's colour by its position in report.Adapters, so the two agree.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using LocoSim.Services;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace LocoSim.Views;

/// <summary>
/// A plain sheet for the display check: whether the monitors suit the table, and
/// a frame test.
///
/// It shows which monitors the table spans and which graphics adapters drive them.
/// The table runs on one adapter, and a screen whose frames are copied over from
/// another adapter makes it slow.
/// </summary>
public sealed class DisplayCheckWindow : Window
{
    // One colour per graphics adapter on the map and in the legend.
    private static readonly Color[] AdapterColours =
    {
        Color.FromRgb(58, 111, 217),
        Color.FromRgb(142, 90, 200),
        Color.FromRgb(31, 162, 166),
        Color.FromRgb(181, 115, 59)
    };

    /// <summary>
    /// The window being checked; every action on the sheet is handed to it.
    /// </summary>
    private readonly LayoutWindow _table;
    private readonly TextBlock _title = new()
    {
        FontSize = 20,
        FontWeight = FontWeights.Bold,
        Text = "Display check"
    };

    /// <summary>
    /// ShowReport empties this and refills it with a health dot and one sentence.
    /// </summary>
    private readonly StackPanel _verdict = new()
    {
        Orientation = Orientation.Horizontal,
        Margin = new Thickness(0, 4, 0, 0)
    };

    /// <summary>
    /// ShowReport replaces this control's content with a new StackPanel on each call.
    /// </summary>
    private readonly ContentControl _page = new()
    {
        Margin = new Thickness(18, 4, 18, 12)
    };

    public DisplayCheckWindow(LayoutWindow table)
    {
        _table = table;
        Title = "LocoSim: Display check";
        Width = 700;
        Height = 720;
        MinWidth = 520;
        MinHeight = 400;
        ShowInTaskbar = false;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        // FindResource throws when a key is missing from the window's and application's resources,
        // so PanelBrush, TextBrush and the other keys used here must already exist when the window
        // is constructed.
        Background = (Brush)FindResource("PanelBrush");
        Foreground = (Brush)FindResource("TextBrush");
        _title.Foreground = (Brush)FindResource("BrassBrush");

        Button recheck = FooterButton("Check again", "Look at the screens and graphics adapters again");
        // This only asks the table to check again; the sheet changes only when a new report is
        // passed to ShowReport.
        recheck.Click += (_, _) => _table.CheckDisplays();

        Button frames = FooterButton("Run the frame test",
            "Follow a train through day, night, snow and rain, measuring each (Ctrl+Shift+F); the results go to frame-log.txt");
        // The frame test is started before the sheet closes itself.
        frames.Click += (_, _) => { _table.StartFrameTest(); Close(); };

        Button close = FooterButton("Close", null);
        close.Click += (_, _) => Close();

        Border header = new()
        {
            Background = (Brush)FindResource("PanelDeepBrush"),
            BorderBrush = (Brush)FindResource("PanelLineBrush"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(18, 12, 18, 10),
            Child = new StackPanel { Children = { _title, _verdict } }
        };
        // LastChildFill is off so the last button, Close, keeps its own width at the right instead
        // of stretching over the footer.
        Border footer = new()
        {
            Background = (Brush)FindResource("PanelDeepBrush"),
            BorderBrush = (Brush)FindResource("PanelLineBrush"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(14, 8, 14, 8),
            Child = new DockPanel
            {
                LastChildFill = false,
                Children = { recheck, frames, close }
            }
        };
        // Dock positions are attached properties, so they can be set after the children were added
        // above.
        DockPanel.SetDock(recheck, Dock.Left);
        DockPanel.SetDock(frames, Dock.Left);
        DockPanel.SetDock(close, Dock.Right);
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);

        // The ScrollViewer is the last child and is given no dock, so it fills the space left
        // between header and footer.
        Content = new DockPanel
        {
            Children =
            {
                header,
                footer,
                new ScrollViewer { Content = _page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
            }
        };

        PanelChrome.Apply(this, "Display check");
        // PreviewKeyDown tunnels before KeyDown, so Escape closes the sheet even when a focused
        // control inside would handle the key.
        PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) { Close(); } };
    }

    // The house secondary button (Panel) sized for the footer.
    private Button FooterButton(string text, string? tip)
    {
        return new Button
        {
            Style = (Style)FindResource("Panel"),
            Content = text,
            ToolTip = tip,
            MinWidth = 90,
            Margin = new Thickness(4, 2, 4, 2)
        };
    }

    /// <summary>
    /// Fair maps to amber and Poor to tomato; Good and any other value fall through to green. A new
    /// brush is built on each call for the non-Poor cases.
    /// </summary>
    public static System.Windows.Media.Brush BrushFor(DisplayHealth health) => health switch
    {
        DisplayHealth.Fair => new SolidColorBrush(Color.FromRgb(242, 179, 61)),
        DisplayHealth.Poor => System.Windows.Media.Brushes.Tomato,
        _ => new SolidColorBrush(Color.FromRgb(76, 194, 110)),
    };

    /// <summary>
    /// barScreen is compared with each Display.Name to mark the screen labelled "bar" on the map.
    /// </summary>
    public void ShowReport(DisplayReport report, string barScreen)
    {
        _verdict.Children.Clear();
        _verdict.Children.Add(Dot(report.Health, 10));
        _verdict.Children.Add(new TextBlock
        {
            Text = report.Health switch
            {
                DisplayHealth.Poor => "Something is slowing the table down: see below for what to do.",
                DisplayHealth.Fair => "The table works, but could look or run better: see below.",
                _ => "All good: the table's screens suit it."
            },
            Foreground = (Brush)FindResource("DimTextBrush"),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        });

        StackPanel page = new();
        page.Children.Add(Heading("YOUR SCREENS"));
        page.Children.Add(Map(report, barScreen));
        page.Children.Add(Legend(report));

        // The count appears in the heading only when there is at least one finding.
        page.Children.Add(Heading(report.Findings.Count == 0 ? "WHAT WAS FOUND" : $"WHAT WAS FOUND ({report.Findings.Count})"));
        if (report.Findings.Count == 0)
        {
            // With no findings a Good card is put together here. For example, two table screens on
            // adapter X read "spans 2 screens, all on the X, scaled and refreshed alike". When
            // TableAdapters is empty the text falls back to "graphics adapter".
            var all = report.Monitors.Where(m => m.OnTable).ToList();
            page.Children.Add(FindingCard(new DisplayFinding(DisplayHealth.Good,
                "Nothing to put right",
                $"The table spans {(all.Count == 1 ? "one screen" : $"{all.Count} screens")}, all on the " +
                $"{DisplayCheck.Short(report.TableAdapters.FirstOrDefault() ?? "graphics adapter")}" +
                (all.Count > 1 ? ", scaled and refreshed alike" : "") + ", and WPF is drawing with the graphics card.",
                "If the table still feels slow, run the frame test: it says what costs what.", null), null));
        }
        foreach (DisplayFinding finding in report.Findings)
        {
            page.Children.Add(FindingCard(finding, report));
        }

        page.Children.Add(Heading("GOOD TO KNOW"));
        page.Children.Add(Note("The table is one window across its screens. A screen plugged into another graphics " +
                               "adapter (the processor's own graphics, say) has every frame copied over to it, which " +
                               "costs more than anything the table draws. Screens left off the table cost nothing."));
        // A tier of 2 or more is worded as drawing on the graphics card; anything lower is worded
        // as partly or wholly software.
        page.Children.Add(Note($"Drawing: render tier {report.RenderTier} of 2 " +
                               $"({(report.RenderTier >= 2 ? "the graphics card does the work" : "partly or wholly in software")})."));

        _page.Content = page;
    }

    // --- the map ---------------------------------------------------------------

    private FrameworkElement Map(DisplayReport report, string barScreen)
    {
        // Aggregate with no seed throws on an empty sequence, so the report must contain at least
        // one monitor. The union covers every screen, including any with negative coordinates.
        var bounds = report.Monitors.Select(m => m.Display.Pixels).Aggregate(Rect.Union);
        // Fits the whole layout into 620 by 190 while keeping its proportions. Two 1920×1080
        // screens side by side give bounds of 3840×1080, and min(0.161, 0.176) = 0.161, so the
        // canvas is about 620×174.
        double scale = Math.Min(620 / bounds.Width, 190 / bounds.Height);

        Canvas canvas = new()
        {
            Width = bounds.Width * scale,
            Height = bounds.Height * scale,
            Margin = new Thickness(0, 4, 0, 6),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        foreach (CheckedMonitor monitor in report.Monitors)
        {
            Display d = monitor.Display;
            // The colour wraps every four adapters, so a fifth adapter shares the first colour;
            // Legend uses the same i % Length rule.
            Color colour = AdapterColours[report.Adapters.ToList().IndexOf(monitor.Adapter) % AdapterColours.Length];

            StackPanel label = new() { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            // Nulls are dropped, so a primary screen that also hosts the bar shows as "main ·
            // bar", and a screen with neither shows its number alone.
            string markers = string.Join(" · ", new[] { d.Primary ? "main" : null, d.Name == barScreen ? "bar" : null }.Where(r => r != null));
            label.Children.Add(Centred($"{d.Number}{(markers.Length > 0 ? "  " + markers : "")}", 15, FontWeights.Bold));
            label.Children.Add(Centred($"{d.Pixels.Width:0} × {d.Pixels.Height:0}", 12, FontWeights.Normal));
            // P0 shows a scale of 1.25 as a whole percentage, about 125 %. A Hertz of 0 leaves out
            // the refresh part.
            label.Children.Add(Centred($"{d.Scale:P0}{(monitor.Hertz > 0 ? $" · {monitor.Hertz} Hz" : "")}", 12, FontWeights.Normal));
            label.Children.Add(Centred(monitor.OnTable ? "on the table" : "not on the table", 11, FontWeights.Normal, 0.75));

            // Subtracting 6 here and offsetting by 3 below leaves a 3-pixel gap on each side
            // between touching screens. The 30-pixel floor keeps very small screens visible.
            Border block = new()
            {
                Width = Math.Max(30, d.Pixels.Width * scale - 6),
                Height = Math.Max(30, d.Pixels.Height * scale - 6),
                CornerRadius = new CornerRadius(6),
                Background = new SolidColorBrush(Color.FromArgb(monitor.OnTable ? (byte)150 : (byte)60, colour.R, colour.G, colour.B)),
                BorderBrush = monitor.OnTable ? (Brush)FindResource("BrassBrush") : (Brush)FindResource("PanelLineBrush"),
                BorderThickness = new Thickness(monitor.OnTable ? 2 : 1),
                Child = label,
                ToolTip = $"Screen {d.Number}: {d.Pixels.Width:0} × {d.Pixels.Height:0} at {d.Scale:P0}" +
                          (monitor.Hertz > 0 ? $", {monitor.Hertz} Hz" : "") +
                          $", on the {DisplayCheck.Short(monitor.Adapter)}" +
                          (monitor.Integrated ? " (the processor's built-in graphics)" : "") +
                          (monitor.OnTable ? ". The table spans it." : ". Not part of the table.")
            };
            // Coordinates are shifted by the bounds origin, so screens left of or above the
            // primary still land inside the canvas.
            Canvas.SetLeft(block, (d.Pixels.X - bounds.X) * scale + 3);
            Canvas.SetTop(block, (d.Pixels.Y - bounds.Y) * scale + 3);
            canvas.Children.Add(block);
        }
        return canvas;
    }

    private FrameworkElement Legend(DisplayReport report)
    {
        StackPanel panel = new() { Margin = new Thickness(0, 0, 0, 4) };
        // One row per adapter, listing the numbers of the screens it drives; a count other than
        // one takes the plural "screens".
        for (int i = 0; i < report.Adapters.Count; i++)
        {
            string adapter = report.Adapters[i];
            Color colour = AdapterColours[i % AdapterColours.Length];
            var screenNumbers = report.Monitors.Where(m => m.Adapter == adapter).Select(m => m.Display.Number).ToList();

            StackPanel row = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            row.Children.Add(new Rectangle
            {
                Width = 14,
                Height = 14,
                RadiusX = 3,
                RadiusY = 3,
                Fill = new SolidColorBrush(colour),
                VerticalAlignment = VerticalAlignment.Center
            });
            row.Children.Add(new TextBlock
            {
                Text = $"{DisplayCheck.Short(adapter)}{(DisplayCheck.IsIntegrated(adapter) ? " (built-in graphics)" : "")} - screen" +
                       $"{(screenNumbers.Count == 1 ? "" : "s")} {string.Join(", ", screenNumbers)}",
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            panel.Children.Add(row);
        }
        return panel;
    }

    // --- cards -----------------------------------------------------------------

    private FrameworkElement FindingCard(DisplayFinding finding, DisplayReport? report)
    {
        StackPanel body = new();
        StackPanel title = new() { Orientation = Orientation.Horizontal };
        title.Children.Add(Dot(finding.Health, 10));
        title.Children.Add(new TextBlock
        {
            Text = finding.Title,
            FontWeight = FontWeights.SemiBold,
            FontSize = 14,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        body.Children.Add(title);
        body.Children.Add(new TextBlock
        {
            Text = finding.Detail,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(18, 6, 0, 0),
            Foreground = (Brush)FindResource("DimTextBrush")
        });
        body.Children.Add(new TextBlock
        {
            Text = finding.Fix,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(18, 6, 0, 0),
            FontWeight = FontWeights.SemiBold
        });

        // Keep holds the display names the table should keep. Stray lists the numbers of screens
        // on the table that are not in it. For example, with Keep {A, B} and table screens A, B
        // and C numbered 3, the button reads "Take screen 3 off the table". A null report, as with
        // the Good card, means no button.
        if (finding.Keep is { Count: > 0 } keep && report is not null)
        {
            var stray = report.Monitors.Where(m => m.OnTable && !keep.Contains(m.Display.Name))
                .Select(m => m.Display.Number).ToList();
            Button take = new()
            {
                Style = (Style)FindResource("Primary"),
                Content = $"Take screen{(stray.Count == 1 ? "" : "s")} {string.Join(", ", stray)} off the table",
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(18, 10, 0, 0),
                ToolTip = "The table keeps to the screens on one graphics adapter (put them back any time in the workshop's World tab)"
            };
            // The keep set is passed through unchanged; the table decides what to do with it.
            take.Click += (_, _) => _table.KeepTableOn(keep);
            body.Children.Add(take);
        }

        return new Border
        {
            Style = (Style)FindResource("Card"),
            Margin = new Thickness(0, 4, 0, 8),
            Child = body
        };
    }

    /// <summary>
    /// Small status dot whose colour comes from BrushFor, shared by the verdict line and the card
    /// titles.
    /// </summary>
    private static Ellipse Dot(DisplayHealth health, double size)
    {
        return new Ellipse
        {
            Width = size,
            Height = size,
            Fill = BrushFor(health),
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// White text sits over the coloured map blocks; the optional opacity dims the "on the table"
    /// line to 0.75.
    /// </summary>
    private static TextBlock Centred(string text, double size, FontWeight weight, double opacity = 1)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = weight,
            Opacity = opacity,
            Foreground = System.Windows.Media.Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };
    }

    /// <summary>
    /// Section headings take their look from the shared Heading style.
    /// </summary>
    private TextBlock Heading(string text)
    {
        return new TextBlock { Style = (Style)FindResource("Heading"), Text = text };
    }

    /// <summary>
    /// Wrapped, dimmed paragraph text used for the fixed notes at the foot of the page.
    /// </summary>
    private TextBlock Note(string text)
    {
        return new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 6),
            Foreground = (Brush)FindResource("DimTextBrush")
        };
    }
}
