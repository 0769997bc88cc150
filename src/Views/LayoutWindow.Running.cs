/*
 * Runs the window's per-frame work while the railway is running, and handles the trial and
 * update-check UI around it. Helicopters, planes and steam engines each have a dictionary of
 * visuals or state keyed by model objects. Each pass reconciles that dictionary with the model's
 * live list: stale entries are removed, missing ones are created, and the rest are placed.
 * Passenger moves become timed walks that are aged each frame and then drawn through DrawCrowds.
 * ShowNotice is the one message channel that autosave, trial and unlock code report through.
 * ShowUpdate fills the update chip and re-lays the bar, and PlaceUpdateChip positions the chip.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using LocoSim.Licensing;
using LocoSim.Models;
using LocoSim.Rendering;
using LocoSim.Services;
using LocoSim.ViewModels;
using Brushes = System.Windows.Media.Brushes;
using Cursors = System.Windows.Input.Cursors;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace LocoSim.Views;

public partial class LayoutWindow : Window
{
    /// <summary>
    /// dt is the frame's elapsed time and only advances the rotor angle. Everything else is read
    /// fresh from the model on each call.
    /// </summary>
    void UpdateHelicopters(double dt)
    {
        var live = _vm.Layout.Heliports.Helicopters;
        // The stale keys are copied with ToList first, because removing from the dictionary while
        // enumerating its keys would throw.
        foreach (var h in _helicopters.Keys.Where(h => !live.Contains(h)).ToList())
        {
            var visual = _helicopters[h];
            foreach (var part in new HelicopterVisual[] { visual.Body, visual.Shadow, visual.Disc, visual.Blades })
                Planes.Children.Remove(part);
            PlaneLights.Children.Remove(visual.Lights);
            _helicopters.Remove(h);
        }

        foreach (var h in live)
        {
            if (!_helicopters.TryGetValue(h, out var v))
            {
                v = new HeliParts
                {
                    Body = new HelicopterVisual(h.Kind, HelicopterVisual.Part.Body),
                    Shadow = new HelicopterVisual(h.Kind, HelicopterVisual.Part.Shadow),
                    Lights = new HelicopterVisual(h.Kind, HelicopterVisual.Part.Lights),
                    Disc = new HelicopterVisual(h.Kind, HelicopterVisual.Part.Disc),
                    Blades = new HelicopterVisual(h.Kind, HelicopterVisual.Part.Blades),
                };
                // Inserting the shadow at index 0 puts it beneath every other aircraft part. Body,
                // disc and blades are appended in that order, so the blades draw over the disc.
                // Lights live on their own layer.
                Planes.Children.Insert(0, v.Shadow);
                Planes.Children.Add(v.Body);
                Planes.Children.Add(v.Disc);
                Planes.Children.Add(v.Blades);
                PlaneLights.Children.Add(v.Lights);
                foreach (var part in new HelicopterVisual[] { v.Body, v.Shadow, v.Disc, v.Blades })
                    part.CacheMode = _carCache;
                _helicopters[h] = v;
            }
            // A higher machine is drawn larger: altitude 0 gives scale 1, and altitude 225 gives
            // 1.5.
            var scale = 1 + h.Altitude / 450;
            var heading = h.Heading;
            // The rotor hub sits a little behind the helicopter's position.
            var centre = h.Pos + Geo.Dir(heading) * (-0.5 * scale);
            // The angle grows by Rotor × 600 × dt, so Rotor 1 at dt 0.02 adds 12 per frame. The
            // remainder keeps it from growing without bound.
            v.Angle = (v.Angle + h.Rotor * 600 * dt) % WorkshopWidth;
            v.Body.Place(h.Pos, heading, scale);
            v.Lights.Place(h.Pos, heading, scale);
            // Landing lights show while descending, or while inbound below speed 40.
            v.Lights.Landing(h.Phase == HeliPhase.Descending || (h.Phase == HeliPhase.Inbound && h.Speed < 40));
            v.Blades.Place(centre, heading + v.Angle, scale);
            v.Disc.Place(centre, heading, scale);
            // The solid disc fades in as the rotor spins up, while the blades fade to 35%. Rotor
            // 0.3 or less gives disc 0 and blades 1. Rotor 0.55 gives disc 0.5 and blades 0.675.
            // Rotor 0.8 or more gives disc 1 and blades 0.35.
            v.Disc.Opacity = Math.Clamp((h.Rotor - 0.3) / 0.5, 0, 1);
            v.Blades.Opacity = 1 - 0.65 * Math.Clamp((h.Rotor - 0.3) / 0.5, 0, 1);
            // Height is measured above the surface under the helicopter and floored at 0. The
            // shadow offset uses that height plus 2. Opacity falls from 1 at ground level to 0.5
            // at 150 above, and bottoms out at 0.15 from 255 up.
            var above = Math.Max(0, h.Altitude - Heliports.SurfaceUnder(_vm.Layout, h.Pos));
            v.Shadow.Place(h.Pos + TrackRenderer.ShadowOf(above + 2), heading, 1);
            v.Shadow.Opacity = Math.Clamp(1 - above / 300, 0.15, 1);
        }
    }

    /// <summary>
    /// Blank text and an exact repeat of the last notice are dropped. Old cards are trimmed before
    /// the add, so at most three show at once. Some messages count as emphasised by their wording
    /// and get brass styling and a longer hold.
    /// </summary>
    void ShowNotice(string text)
    {
        if (string.IsNullOrWhiteSpace(text) || text == _lastNotice)
            return;
        _lastNotice = text;
        while (Notices.Children.Count >= 3) Notices.Children.RemoveAt(0);
        var emphasised = text.StartsWith("Goal met") || text.Contains("football") || text.Contains("harvest")
                         || text.Contains("works") || text.StartsWith("Today on the railway")
                         || text.StartsWith("Free trial") || text.StartsWith("LocoSim is unlocked")
                         || text.StartsWith("Couldn't autosave") || text.StartsWith("Your old railway");
        var card = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(240, 28, 40, 34)),
            BorderBrush = emphasised ? (Brush)FindResource("BrassBrush") : (Brush)FindResource("PanelLineBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 8, 14, 9),
            Margin = new Thickness(0, 0, 0, 6),
            HorizontalAlignment = HorizontalAlignment.Center,
            Opacity = 0,
            Child = new TextBlock
            {
                Text = text, TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                Foreground = emphasised ? (Brush)FindResource("BrassBrush") : (Brush)FindResource("TextBrush"),
                TextAlignment = TextAlignment.Center,
            },
        };
        Notices.Children.Add(card);
        // The hold grows with text length: 50 characters give 2.5 + 2 = 4.5 s. It never drops
        // below 3 s or goes above 9 s, and emphasised notices are then multiplied by LeaveTime.
        var hold = Math.Clamp(2.5 + text.Length / 25.0, 3.0, 9.0) * (emphasised ? LeaveTime : 1);
        // The card fades in over 0.2 s, stays fully visible for the hold, then fades out over 0.7
        // s.
        var fade = new DoubleAnimationUsingKeyFrames();
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.2))));
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.2 + hold))));
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.9 + hold))));
        // _lastNotice is cleared only once no cards remain, so the same text can be shown again
        // after the stack empties.
        fade.Completed += (_, _) => { Notices.Children.Remove(card); if (Notices.Children.Count == 0) _lastNotice = null; };
        card.BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>Rings the arrival bell once each time a powered passenger train comes to a
    /// stand at a platform.</summary>
    void ChimeArrivals(global::LocoSim.Services.TrainSounds.Listener listener)
    {
        // _atPlatform holds the trains standing at a platform. Add returns true only on the first
        // frame a train is found there, so each stop rings once. A train that moves off or stops
        // qualifying is removed, so its next arrival rings again.
        foreach (var train in _vm.Layout.Trains)
            if (train.Powered && train.Role == TrainRole.Passenger && Math.Abs(train.Speed) < 0.5
                && Passengers.StandingAt(train, _vm.Signalling) is not null)
            {
                // _platformsNoted is false on the very first pass. Trains already standing when
                // running starts are recorded silently.
                if (_atPlatform.Add(train) && _platformsNoted)
                {
                    var voice = global::LocoSim.Services.TrainSounds.VoiceOf(train, _vm.ActiveTrain, listener, _vm.Layout);
                    // Gain is capped at 1, and the pan follows the voice worked out for this
                    // listener.
                    global::LocoSim.Services.TrainSounds.Ring(Math.Min(1, voice.Gain), voice.Pan);
                }
            }
            else
                _atPlatform.Remove(train);
        // Trains no longer in the layout are dropped so the set does not keep them.
        _atPlatform.RemoveWhere(t => !_vm.Layout.Trains.Contains(t));
        _platformsNoted = true;
    }

    /// <summary>Repaint the crowds on the platform canopies: everyone waiting now, plus the
    /// people currently mid-walk between a stop and a carriage door.</summary>
    void DrawCrowds()
    {
        var ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var walkers = _walks.Select(w =>
        {
            // Each walker moves linearly from From to To as Age/Time rises to 1.
            var progress = Math.Min(1, w.Age / w.Time);
            // Boarders stay opaque until 60% of the way, then fade out; at progress 0.8 the fade
            // is 0.5. Alighters fade in over the first sixth and out over the last third; at
            // progress 0.1 the fade is 0.6.
            var fade = w.Boarding ? Math.Min(1, (1 - progress) * 2.5) : Math.Min(1, Math.Min(progress * 6, (1 - progress) * 3));
            return new SceneryRenderer.Walker(w.Platform, w.From + (w.To - w.From) * progress, fade, w.Variant);
        }).ToList();
        // The selected powered train's stops, and whether it calls at each.
        var train = _vm.Selected as Train;
        // orders stays null unless a powered train is selected. Otherwise it pairs each of that
        // train's stops with whether the train calls there.
        var orders = train is { Powered: true }
            ? _vm.StopsFor(train).Select(s => (s.Item1, train.Calls(s.Item1))).ToList()
            : null;
        CrowdHost.Render(dc => SceneryRenderer.DrawWaiting(dc, _vm.Layout, _vm.Signalling, ppd, walkers, orders));
    }

    void UpdateWalkers(double dt)
    {
        // TakeMoves yields, per platform, how many people alight and how many board in this step.
        foreach (var (platform, alight, boarding) in _vm.Layout.Passengers.TakeMoves())
        {
            // At a subway station people come up out of the entrance and walk off.
            if (platform.Kind == SceneryKind.SubwayStation)
            {
                // At a subway station only the alighting count is used. People start near the
                // entrance at x -4, y within ±4, and walk to x between -46 and -34, y within ±20.
                for (var n = 0; n < alight; n++)
                {
                    var start = new Point(-4, (_walkRandom.NextDouble() - 0.5) * 8);
                    _walks.Add(new Walk
                    {
                        Platform = platform,
                        From = start,
                        To = new Point(-34 - _walkRandom.NextDouble() * 12, (_walkRandom.NextDouble() - 0.5) * 40),
                        Time = LeaveTime * (0.85 + _walkRandom.NextDouble() * 0.3),
                        Boarding = false,
                        Variant = _walkRandom.Next(1000),
                    });
                }
                continue;
            }
            var waiting = SceneryRenderer.WaitingOn(_vm.Layout, _vm.Signalling, platform);
            for (var n = 0; n < boarding; n++)
            {
                // Stand no further out than the 35th waiting spot.
                var spot = SceneryRenderer.WaitingSpot(Math.Min(35, waiting + n));
                // A boarder's variant is worked out from the platform and queue position, not
                // drawn at random.
                _walks.Add(new Walk
                {
                    Platform = platform,
                    From = spot,
                    To = new Point(spot.X, EdgeY),
                    Time = BoardTime,
                    Boarding = true,
                    Variant = platform.Variant + waiting + n,
                });
            }
            for (var n = 0; n < alight; n++)
            {
                // Alighters step off anywhere from x -50 up to 50 along the platform edge.
                var x = -50 + _walkRandom.NextDouble() * 100;
                _walks.Add(new Walk
                {
                    Platform = platform,
                    From = new Point(x, EdgeY),
                    To = new Point(x + (_walkRandom.NextDouble() - 0.5) * SeeThroughFps, 12),
                    Time = LeaveTime * (0.85 + _walkRandom.NextDouble() * 0.3),
                    Boarding = false,
                    Variant = _walkRandom.Next(1000),
                });
            }
        }
        // With no walks the crowd layer is not repainted.
        if (_walks.Count == 0)
            return;
        foreach (var walk in _walks)
            walk.Age += dt;
        // Finished walks are removed before drawing. The frame on which the last walk ends still
        // repaints once without it.
        _walks.RemoveAll(w => w.Age >= w.Time);
        DrawCrowds();
    }

    void UpdatePlanes()
    {
        // Planes follow the same reconcile-then-place pattern as helicopters, keeping body, shadow
        // and lights in one tuple.
        var live = _vm.Layout.Airports.Planes;
        foreach (var p in _planes.Keys.Where(p => !live.Contains(p)).ToList())
        {
            var (body, shadow, lights) = _planes[p];
            Planes.Children.Remove(body);
            Planes.Children.Remove(shadow);
            PlaneLights.Children.Remove(lights);
            _planes.Remove(p);
        }
        foreach (var p in live)
        {
            if (!_planes.TryGetValue(p, out var v))
            {
                v = (new AircraftVisual(p.Kind, p.Livery, AircraftVisual.Part.Body),
                     new AircraftVisual(p.Kind, p.Livery, AircraftVisual.Part.Shadow),
                     new AircraftVisual(p.Kind, p.Livery, AircraftVisual.Part.Lights));
                // The shadow goes to the bottom of the layer and the body to the top.
                Planes.Children.Insert(0, v.shadow);
                Planes.Children.Add(v.body);
                PlaneLights.Children.Add(v.lights);
                _planes[p] = v;
            }
            var scale = 1 + p.Altitude / 450;
            v.body.Place(p.Pos, p.Heading, scale);
            v.lights.Place(p.Pos, p.Heading, scale);
            // Lights on while on or near the ground, and on a low climb-out.
            v.lights.Ahead(p.Phase is FlightPhase.Approach or FlightPhase.Rollout or FlightPhase.TaxiIn
                          or FlightPhase.TaxiOut or FlightPhase.LineUp or FlightPhase.Takeoff
                          || (p.Phase == FlightPhase.Climb && p.Altitude < 120));
            // Shadow on the ground, offset and fading with altitude.
            v.shadow.Place(p.Pos + TrackRenderer.ShadowOf(p.Altitude + 4), p.Heading, 1);
            // The shadow weakens with altitude: 200 gives 0.5, and 340 or more stays at 0.15.
            v.shadow.Opacity = Math.Clamp(1 - p.Altitude / 400, 0.15, 1);
            // The shared cache is assigned only when it is not already set, so re-placing a plane
            // does not reassign it. Lights are not cached.
            if (!ReferenceEquals(v.body.CacheMode, _carCache)) v.body.CacheMode = _carCache;
            if (!ReferenceEquals(v.shadow.CacheMode, _carCache)) v.shadow.CacheMode = _carCache;
        }
    }

    /// <summary>Starts an autosave whenever the autosave interval has passed.</summary>
    void KeepSaved(double now)
    {
        // now and _nextAutosave share one clock.
        if (now < _nextAutosave)
            return;
        // The next save is timed from now, not from the missed deadline, so a long stall triggers
        // only one save.
        _nextAutosave = now + AutosaveEvery;
        // The returned task is not awaited, so the frame carries on while the save runs.
        SaveNowAsync();
    }

    /// <summary>The fire-and-forget autosave; a failure is reported once until a save
    /// succeeds again.</summary>
    async Task SaveNowAsync()
    {
        Exception? failure;
        // A failure can come back as the returned exception or be caught here for the three listed
        // types. Other exception types are not caught in this method.
        try { failure = await LayoutStore.AutosaveInBackground(_vm.Layout, _vm.Backdrop); }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or ArgumentException)
        {
            BravoTra.Diagnostics.CrashReporter.Handled(ex, "Autosaving");
            failure = ex;
        }
        // _autosaveFailed limits the notice to the first failure in a run of failures. A success
        // re-arms it.
        if (failure is null)
            _autosaveFailed = false;
        else if (!_autosaveFailed)
        {
            _autosaveFailed = true;
            ShowNotice("Couldn't autosave your railway: " + failure.Message);
        }
    }

    /// <summary>A message box about the startup autosave file.</summary>
    void TellAboutRecovery(string note) =>
        MessageBox.Show(this, note, "LocoSim", MessageBoxButton.OK, MessageBoxImage.Information);

    void UpdateSteam(double dt)
    {
        // The steam cloud is created on first use on the Steam host.
        _steam ??= new SteamCloud(Steam);
        var layout = _vm.Layout;
        var drift = Geo.Dir(_vm.Weather.Drift) * (_vm.Weather.DriftSpeed * 0.6);
        foreach (var train in layout.Trains)
        {
            // Trains with no steam engine get no beat.
            var engine = SteamBeat.EngineOf(train);
            if (engine is null) continue;
            // The train's beat is fetched, or created and stored, in one expression. Step reports
            // how many puffs are due, their strength, and whether the exhaust is trapped.
            var beat = _beats.TryGetValue(train, out var b) ? b : _beats[train] = new SteamBeat();
            var (count, puff, trapped) = beat.Step(train, dt);
            if (count == 0) continue;
            var (pos, heading, elevation, _) = engine.Pose();
            var dir = Geo.Dir(heading);
            // The exhaust leaves from the stack, towards the front of the engine.
            var rise = pos + dir * (Car.LengthOf(engine.Kind) / 2 - 8);
            // Under cover, no puffs are emitted, but the beat has already been stepped.
            if (layout.IsCovered(rise, elevation)) continue;
            // Free puffs start with the train's own motion, scaled by ReadoutEvery.
            var trailing = dir * (train.Speed * ReadoutEvery);
            for (var n = 0; n < count; n++)
            {
                var jitter = new Vector(_steamRandom.NextDouble() - 0.5, _steamRandom.NextDouble() - 0.5)
                             * (trapped ? 6 : 14);
                // Several puffs in one step are spaced 18 apart, behind the stack in the direction
                // of travel. A reversing train lays them forward, and a stationary one stacks them
                // all at the stack.
                var at = rise - dir * (Math.Sign(train.Speed) * n * 18);
                // Trapped exhaust gets a small fixed-size puff with less jitter. Free puffs grow
                // with puff strength.
                if (trapped) _steam.Add(at, jitter, 4, 13, 2.6, puff);
                else _steam.Add(at, trailing + jitter, 7, 18 + 16 * puff, 1.8 + 1.8 * puff, puff);
            }
        }
        // Beats for trains that have left the layout are discarded.
        foreach (var gone in _beats.Keys.Where(t => !layout.Trains.Contains(t)).ToList())
            _beats.Remove(gone);
        // Puffs added this frame are stepped along with the rest, drifting with the wind.
        _steam.Step(dt, drift);
    }

    /// <summary>Show or hide the unlock button, and announce the trial time left.</summary>
    void ShowTrial()
    {
        // The button shows only without the full version. The minutes are noted even when the
        // announcement is held back.
        var clocked = !App.Current.FullVersion;
        UnlockButton.Visibility = clocked ? Visibility.Visible : Visibility.Collapsed;
        if (!clocked || App.Current.Trial is not { } trial)
            return;
        _trialMinutes = trial.MinutesLeft;
        // No announcement is made while _swapped or _welcoming is set.
        if (!_swapped && !_welcoming)
            TellTrialTime();
    }

    /// <summary>Say what the trial has left.</summary>
    void TellTrialTime()
    {
        // Only an unspent trial is reported.
        if (App.Current.FullVersion || App.Current.Trial is not { Spent: false } clock)
            return;
        ShowNotice("Free trial: " + MinutesWord(clock.MinutesLeft) + " left today. The bar's Unlock button takes the limit away.");
    }

    static string MinutesWord(int minutes) => minutes == 1 ? "1 minute" : $"{minutes} minutes";

    /// <summary>One pass of the wall clock against the free trial: counts time used, gives
    /// reminders, and when the time is spent opens the unlock window. True while the trial is
    /// holding things still.</summary>
    bool TrialHolds(double dt)
    {
        // The checks run in order. The full version never holds. An open unlock dialog always
        // holds. A swap, or a backdrop whose transparency does not match the window, neither holds
        // nor counts time.
        if (App.Current.FullVersion || App.Current.Trial is not { } trial)
            return false;
        if (_unlocking)
            return true;
        if (_swapping || IsSeeThroughFor(_vm.Backdrop) != AllowsTransparency)
            return false;
        // Each pass counts at most one second, so a long stall cannot eat the trial.
        if (TrialClockWaits(Math.Min(dt, 1)))
            return false;
        // Time spent minimised doesn't count.
        if (WindowState != WindowState.Minimized)
            trial.AddTime(Math.Min(dt, 1));
        // _unlocking is set before the deferred call, so later frames hold until TrialTimeUp runs
        // outside this frame.
        if (trial.Spent)
        {
            _unlocking = true;
            Dispatcher.BeginInvoke(TrialTimeUp);
            return true;
        }
        if (trial.MinutesLeft != _trialMinutes)
        {
            // A warning shows only when the minutes fell to a value in TrialWarnings. The stored
            // minutes follow every change, rises included.
            if (trial.MinutesLeft < _trialMinutes
                && Array.IndexOf(TrialWarnings, trial.MinutesLeft) >= 0)
                ShowNotice("Free trial: " + MinutesWord(trial.MinutesLeft) + " left today. Your railway will be saved.");
            _trialMinutes = trial.MinutesLeft;
        }
        return false;
    }

    /// <summary>The day's time is spent: the railway is saved and the unlock window opens;
    /// without a licence the window closes afterwards.</summary>
    void TrialTimeUp()
    {
        // The trial is saved and the railway is autosaved synchronously, with any autosave
        // exception swallowed, before the modal unlock window opens.
        App.Current.Trial?.Save();
        try { LayoutStore.Autosave(_vm.Layout, _vm.Backdrop, null); }
        catch (Exception) { }
        ShowUnlock(timeUp: true);
        // Still unlicensed after the dialog means the window closes.
        if (!App.Current.FullVersion)
            Close();
    }

    public void ShowUnlock(bool timeUp = false)
    {
        // Both a licence and a trial are required, otherwise nothing is shown.
        if (App.Current.Licence is not { } licence || App.Current.Trial is not { } trial)
            return;
        // While the modal dialog is open, _unlocking makes TrialHolds hold and sound stays muted.
        // Afterwards, sound follows the toggle again.
        _unlocking = true;
        global::LocoSim.Services.TrainSounds.Muted = true;
        var window = new UnlockWindow(licence, trial, timeUp) { Owner = this };
        CentreOnBarScreen(window);
        window.ShowDialog();
        _unlocking = false;
        global::LocoSim.Services.TrainSounds.Muted = !SoundToggle.IsChecked.GetValueOrDefault();
        // Only an owned licence goes on to refresh the trial UI, the workshop and the notice.
        if (!licence.IsOwned)
            return;
        App.Current.Unlocked();
        ShowTrial();
        _workshop?.ShowLicence();
        ShowNotice("LocoSim is unlocked. Thank you, and enjoy your railway!");
    }

    void Unlock_Click(object? sender, RoutedEventArgs e) => ShowUnlock();

    void HookUpdates()
    {
        // The chip is filled once straight away and then on every change. UnhookUpdates must undo
        // the subscription.
        if (App.Current.Updates is not { } check) return;
        check.Changed += ShowUpdate;
        ShowUpdate();
    }

    void UnhookUpdates()
    {
        if (App.Current.Updates is { } check) check.Changed -= ShowUpdate;
    }

    bool UpdateAvailable => App.Current.Updates?.State == UpdateCheck.Status.Available;

    /// <summary>
    /// Room is reserved on both sides only when an update is available and the chip is visible. A
    /// chip 100 wide reserves 224.
    /// </summary>
    double ChipRoom => UpdateAvailable && UpdateChip.Visibility == Visibility.Visible
        ? 2 * (ChipSize.Width + 12) : 0;

    /// <summary>
    /// The update indicator's measured size.
    /// </summary>
    Size ChipSize
    {
        get
        {
            // Measuring with unbounded space gives the chip's natural size whatever the current
            // layout. It is re-measured on every read.
            UpdateChip.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return UpdateChip.DesiredSize;
        }
    }

    void ShowUpdate()
    {
        if (App.Current.Updates is not { } check) return;
        var here = $"v{UpdateCheck.Running}";
        var checkedAt = check.CheckedAt is { } at ? $" Checked at {at:t}." : "";
        // Each state picks a label, a dot brush key, a text brush key and a tooltip.
        var (text, dot, textKey, toolTip) = check.State switch
        {
            UpdateCheck.Status.Available =>
                ("Update available", "OnBrassBrush", "OnBrassBrush",
                    $"LocoSim v{check.Newest} is out; this is {here}. Click to open LocoSim's page and download it. "
                    + "Installing it keeps your railways, settings and licence."),
            UpdateCheck.Status.Latest =>
                (here, "GoodBrush", "DimTextBrush", $"LocoSim {here} is the newest version.{checkedAt} Click to check again."),
            UpdateCheck.Status.Checking =>
                (here, "FaintTextBrush", "DimTextBrush", "Asking mivira.com whether there's a newer LocoSim..."),
            UpdateCheck.Status.NotYet =>
                (here, "FaintTextBrush", "DimTextBrush",
                    $"LocoSim {here}. It will look for a newer version in a moment. Click to check now."),
            UpdateCheck.Status.Unknown =>
                (here, "FaintTextBrush", "DimTextBrush",
                    $"LocoSim {here}. Couldn't check for a newer version: {check.Problem}.{checkedAt} Click to try again."),
            _ =>
                (here, "FaintTextBrush", "DimTextBrush",
                    $"LocoSim {here}. Looking for new versions is off (the workshop's File tab). Click to check once now."),
        };
        var available = check.State == UpdateCheck.Status.Available;
        UpdateText.Text = text;
        UpdateText.FontWeight = available ? FontWeights.SemiBold : FontWeights.Normal;
        // Resource references keep the colours following the resources if they change.
        UpdateText.SetResourceReference(TextBlock.ForegroundProperty, textKey);
        UpdateDot.SetResourceReference(Shape.FillProperty, dot);
        // Only an available update gets the brass background.
        if (available)
        {
            UpdateChip.SetResourceReference(Control.BackgroundProperty, "BrassBrush");
            UpdateChip.SetResourceReference(Control.BorderBrushProperty, "BrassHoverBrush");
        }
        else
        {
            // Clearing the values returns the chip to its style's colours.
            UpdateChip.ClearValue(Control.BackgroundProperty);
            UpdateChip.ClearValue(Control.BorderBrushProperty);
        }
        UpdateChip.ToolTip = toolTip;
        // Screen readers get the tooltip text as help text too.
        AutomationProperties.SetHelpText(UpdateChip, toolTip);
        // The text's width may have changed, so the bar is placed again.
        PlaceBar();
    }

    void PlaceUpdateChip()
    {
        if (App.Current.Updates is null) return;
        var bar = BarMain;
        // As tall as the main bar, with a floor for a bar that hasn't been laid out yet.
        UpdateChip.Height = Math.Max(BarSize.Height, 36);
        var chip = ChipSize;
        // Hide it rather than crowd the controls out of reach when the window is narrow.
        var room = bar.Left + bar.Width / 2 + BarSize.Width / 2;
        var show = UpdateAvailable || room + 12 + chip.Width <= bar.Right - 8;
        // Visibility is written only when it changes.
        if (UpdateChip.Visibility != (show ? Visibility.Visible : Visibility.Collapsed))
            UpdateChip.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // The chip is right-aligned 8 in from the bar's right edge and 8 below its top.
        Canvas.SetLeft(UpdateChip, bar.Right - 8 - chip.Width);
        Canvas.SetTop(UpdateChip, bar.Top + 8);
    }

    /// <summary>Whether the background update check is switched on.</summary>
    public bool CheckForUpdates => _prefs.CheckForUpdates;
}
