using System.Windows;
using System.Windows.Threading;
using LocoSim.Licensing;
using LocoSim.Services;
using LocoSim.ViewModels;
using LocoSim.Views;
using Microsoft.Extensions.DependencyInjection;

namespace LocoSim;

/// <summary>
/// LocoSim's start: crash handling first, then the one world every window shares, the licence and
/// the trial, the update check, and the table itself.
/// </summary>
public partial class App : Application
{
    /// <summary>The running app, typed, so callers can write App.Current.X.</summary>
    public static new App Current => (App)Application.Current;

    /// <summary>Holds the one LayoutViewModel the table, the cab, the workshop and the crash
    /// handler share.</summary>
    public IServiceProvider Services { get; private set; } = null!;

    /// <summary>Whether a licence is owned, worked out once: it is read every frame, and
    /// AppLicence.IsOwned reads and verifies the file on every get.</summary>
    public bool FullVersion { get; private set; }

    public TrialAllowance? Trial { get; private set; }
    public AppLicence? Licence { get; private set; }
    public UpdateCheck? Updates { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        CrashGuard.Watch(this, e.Args);

        // A changed railway that gets replaced is kept, so it shows in the Load list.
        Services = new ServiceCollection()
            .AddSingleton(_ => new LayoutViewModel { KeepReplaced = (layout, backdrop) => LayoutStore.KeepReplaced(layout, backdrop) })
            .BuildServiceProvider();

        Licence = new AppLicence();
        FullVersion = Licence.IsOwned;
        if (FullVersion) CheckIn(Licence);
        // Loaded whether or not a licence is owned: the unlock window needs it, and a withdrawn
        // licence falls back to it.
        Trial = TrialAllowance.Load();

        Updates = new UpdateCheck(ViewPreferences.Load().CheckForUpdates);
        Updates.Start();

        var window = new LayoutWindow();
        // Run once the table has loaded and settled. MainWindow is looked up then, not held,
        // because a see-through backdrop swaps the window straight after load.
        if (e.Args.Contains("--frame-test"))
            window.Loaded += (_, _) => Dispatcher.InvokeAsync(
                () => (MainWindow as LayoutWindow)?.StartFrameTest(), DispatcherPriority.ApplicationIdle);
        MainWindow = window;
        window.Show();
    }

    /// <summary>Asks the shop whether the licence still stands; a withdrawn one puts the trial
    /// clock back in charge from the next frame.</summary>
    async void CheckIn(AppLicence licence)
    {
        if (await licence.CheckInAsync() == false)
            FullVersion = false;
    }

    /// <summary>A key was accepted and the licence is owned now.</summary>
    public void Unlocked() => FullVersion = true;
}
