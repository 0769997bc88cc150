using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using LocoSim.ViewModels;
using LocoSim.Views;
using BravoTra.Diagnostics;
using Microsoft.Extensions.DependencyInjection;

namespace LocoSim.Services;

/// <summary>
/// LocoSim's crash handling, turned on in one place.
///
///   - an unexpected dispatcher exception goes through the crash pipeline, then the app exits;
///   - if the window never settled (the first 30s), the layout is set aside rather than
///     autosaved;
///   - otherwise the layout is autosaved before the app closes.
/// </summary>
public static class CrashGuard
{
    /// <summary>A crash within this many seconds of start counts as a crash while opening.</summary>
    private const double OpeningSeconds = 30;

    private static readonly TimeSpan SaveWait = TimeSpan.FromSeconds(3);
    private static readonly Stopwatch Running = Stopwatch.StartNew();

    public static void Watch(Application app, string[] args)
    {
        // The stopwatch starts when the class is first touched, so it is restarted here to measure
        // the opening window from the moment crash handling is turned on.
        Running.Restart();
        AppLog.Init("LocoSim");
        CrashReporter.Start("locosim", "LocoSim", "wpf");
        CrashReporter.Ask = CrashDialog.Show;
        CrashReporter.BeforeClose = () => SaveWhatCanBe(app);

        // dotnet run keeps the breakpoint for development; an installed copy reports.
        if (!Debugger.IsAttached)
        {
            app.DispatcherUnhandledException += (_, e) =>
            {
                // Marking the exception handled keeps WPF from tearing down before the crash
                // pipeline has reported, asked the user and saved.
                e.Handled = true;
                CrashReporter.Fatal(e.Exception, "UI", true);
                // The app always exits after a reported UI crash, so it never runs on in an
                // unknown state.
                Environment.Exit(1);
            };
        }

        if (CrashReporter.TestCrashRequested)
        {
            var index = Array.IndexOf(args, "--test-crash");
            // The delay is the number after "--test-crash" read with the invariant culture, so
            // "2.5" works on any locale; if it is missing or unreadable the delay is 3 seconds.
            var seconds = index >= 0 && index + 1 < args.Length
                && double.TryParse(args[index + 1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var s) ? s : 3;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
            timer.Tick += (_, _) => { timer.Stop(); CrashReporter.ThrowTestCrash(); };
            timer.Start();
        }

        // Pending reports are sent at idle priority so that start-up rendering and input come
        // first.
        app.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
            new Action(async () => await CrashReporter.SendPendingAsync()));
    }

    private static void SaveWhatCanBe(Application app)
    {
        // A crash while opening may come from the layout itself, so it is not autosaved.
        if (Running.Elapsed.TotalSeconds < OpeningSeconds)
        {
            var set = LayoutStore.SetAsideAfterCrash();
            AppLog.Info(set == null ? "Crashed while opening; no railway to set aside"
                : $"Crashed while opening; the railway set aside as \"{set}\"");
            return;
        }

        var vm = ((App)app).Services.GetRequiredService<LayoutViewModel>();
        Action save = () => LayoutStore.Autosave(vm.Layout, vm.Backdrop, null);
        if (app.Dispatcher.CheckAccess()) save();
        else app.Dispatcher.Invoke(save, DispatcherPriority.Send, default, SaveWait);
        AppLog.Info("The railway was saved after the crash");
    }
}
