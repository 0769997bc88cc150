/*
 * Builds a dialog entirely in code that shows the trial's remaining time, opens shop pages in the
 * browser and activates a typed key through AppLicence. The constructor lays out a scrolling stack
 * whose heading, wording, height and topmost state depend on timeUp. Activate is enabled only
 * while the key box holds non-blank text. ActivateKey locks the input during the await, closes the
 * window on success, and otherwise shows the returned message.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BravoTra.Diagnostics;
using LocoSim.Licensing;

namespace LocoSim.Views;

/// <summary>Opened when the trial is over, or to activate a paid key. Buying is a link to
/// the website; this window only has to take the key the shop gives back.</summary>
public sealed class UnlockWindow : Window
{
    readonly AppLicence _licence;
    readonly TextBox _key = new() { Margin = new Thickness(0, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center };
    readonly Button _activate;
    /// <summary>
    /// Hidden until a failed activation gives it a message; each new attempt hides it again.
    /// </summary>
    readonly TextBlock _result = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };

    public UnlockWindow(AppLicence licence, Licensing.TrialAllowance trial, bool timeUp)
    {
        AppLog.Info("Unlock window opened (time up: " + timeUp + ")");
        _licence = licence;

        Title = "LocoSim: Unlock";
        Width = 520;
        // The time-up layout carries an extra Close button, so the window is taller.
        Height = timeUp ? 520 : 470;
        ResizeMode = ResizeMode.CanResize;
        MinWidth = 420;
        MinHeight = 340;
        ShowInTaskbar = false;
        Topmost = timeUp; // running out is not the moment for a window hiding behind the app
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        FontSize = 14;
        // FindResource throws if a key is missing from the resources in scope, so every brush and
        // style named here must be defined before the window opens.
        Background = (System.Windows.Media.Brush)FindResource("PanelBrush");
        Foreground = (System.Windows.Media.Brush)FindResource("TextBrush");
        _result.Foreground = (System.Windows.Media.Brush)FindResource("BrassBrush");

        var stack = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };

        // Minutes(1) gives "1 minute left today", while the time-up heading prints MinutesToday as
        // a bare number.
        stack.Children.Add(new TextBlock
        {
            Text = timeUp ? $"That's your {trial.MinutesToday} minutes for today" : $"Free trial: {Minutes(trial.MinutesLeft)} left today",
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (System.Windows.Media.Brush)FindResource("BrassBrush"),
        });

        // The minute counts in this text are fixed numbers, not read from trial.
        stack.Children.Add(Words(timeUp
            ? $"Your railway is saved just as it is, and it'll be there when you come back: you'll have another {15} minutes tomorrow, or you can unlock LocoSim now and carry straight on."
            : $"The trial is all of LocoSim, for {30} minutes on the first day and {15} minutes a day after that. Unlocking it takes the limit away, and your railways stay as they are."));

        string notice = licence.Notice;
        // A null or empty notice adds nothing.
        if (!string.IsNullOrEmpty(notice))
            stack.Children.Add(Words(notice));

        stack.Children.Add(Heading("BUY A KEY"));
        stack.Children.Add(Words("One payment, no subscription. A key is for one PC at a time, and you can move it to a new PC yourself."));
        var buy = new Button
        {
            Style = (Style)FindResource("Primary"),
            Content = "Buy a key",
            Margin = new Thickness(0, 8, 0, 0),
            ToolTip = "Opens the shop in your browser",
        };
        buy.Click += (_, _) => Open("https://shop.example/locosim/buy/");
        stack.Children.Add(buy);

        stack.Children.Add(Heading("HAVE A KEY?"));
        // Starts disabled until the TextChanged handler below sees non-whitespace text.
        _activate = new Button { Style = (Style)FindResource("Panel"), Content = "Activate", IsEnabled = false,
                                 ToolTip = "Unlocks LocoSim on this PC. It needs to be online for this, once." };
        _activate.Click += (_, _) => ActivateKey();
        // This is docked right and added before _key, so the text box, as the last child, fills
        // the remaining width.
        DockPanel.SetDock(_activate, Dock.Right);
        _key.TextChanged += (_, _) => _activate.IsEnabled = _key.Text.Trim().Length > 0;
        stack.Children.Add(new DockPanel { Children = { _activate, _key } });
        stack.Children.Add(_result);

        var again = new Button
        {
            Style = (Style)FindResource("Panel"),
            Content = "Lost your key?",
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 8, 0, 0),
            ToolTip = "Has the shop email it to you again",
        };
        again.Click += (_, _) => Open("https://shop.example/locosim/key/");
        stack.Children.Add(again);

        // Only the time-up window gets a Close button; Escape closes either version.
        if (timeUp)
        {
            var close = new Button
            {
                Style = (Style)FindResource("Panel"),
                Content = "Close LocoSim",
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0),
            };
            close.Click += (_, _) => Close();
            stack.Children.Add(close);
        }

        Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        PanelChrome.Apply(this, "Unlock LocoSim");

        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { Close(); return; }
            // Requiring the button to be enabled stops Enter from submitting a blank key or
            // starting a second attempt while one is running.
            if (e.Key == Key.Enter && Keyboard.FocusedElement == _key && _activate.IsEnabled)
                ActivateKey(); // the default action, not a button that happens to have focus
        };
        Loaded += (_, _) => _key.Focus();
    }

    static string Minutes(int minutes) => minutes == 1 ? "1 minute" : $"{minutes} minutes";

    TextBlock Heading(string text) => new() { Style = (Style)FindResource("Heading"), Text = text };

    static TextBlock Words(string text) =>
        new() { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    async void ActivateKey()
    {
        _activate.IsEnabled = false;
        _key.IsEnabled = false;
        _result.Visibility = Visibility.Collapsed;
        ActivationResult result = await _licence.ActivateAsync(_key.Text);
        // If the window closed during the await, stop before touching its controls.
        if (!IsVisible) return;

        if (result.Ok)
        { Close(); return; }

        // On failure, input is restored and focus returns to the key, so it can be corrected and
        // retried.
        _result.Text = result.Message;
        _result.Visibility = Visibility.Visible;
        _key.IsEnabled = true;
        _activate.IsEnabled = true;
        _key.Focus();
    }

    static void Open(string url)
    {
        // UseShellExecute hands the URL to the default browser, and the returned process is
        // disposed at once. A failure to launch is swallowed, while other exception types still
        // propagate.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException) { /* no browser to take you there */ }
    }
}
