/*
 * Checks the trial allowance through an injected clock. Minutes spent are saved to a temporary
 * folder and then reloaded under a chosen date, so each test sets the day instead of reading the
 * real time.
 */
using System.IO;
using LocoSim.Licensing;

namespace LocoSim.Tests;

public class TrialTests
{
    [Fact]
    public void The_trial_gives_thirty_minutes_the_first_day_and_fifteen_each_day_after()
    {
        var folder = Directory.CreateTempSubdirectory("locosim-").FullName;
        var today = new DateTime(2026, 12, 14, 10, 0, 0);
        var trial = TrialAllowance.Load(folder, () => today);
        Assert.Equal(30, trial.MinutesLeft);

        // AddTime counts seconds here, so 60 of them take the first day's 30 minutes down to 29.
        trial.AddTime(60);
        Assert.Equal(29, trial.MinutesLeft);
        trial.Save();
        Assert.Equal(29, TrialAllowance.Load(folder, () => today).MinutesLeft);

        trial.AddTime(29 * 60);
        Assert.True(trial.Spent);

        // Only the 29-minute state was saved, yet loading a day later still grants a fresh 15
        // minutes.
        var tomorrow = TrialAllowance.Load(folder, () => today.AddDays(1));
        Assert.Equal(15, tomorrow.MinutesLeft);
        Assert.False(tomorrow.Spent);
    }

    [Fact]
    public void A_clock_turned_back_gives_no_fresh_allowance()
    {
        var folder = Directory.CreateTempSubdirectory("locosim-").FullName;
        var today = new DateTime(2026, 12, 14, 10, 0, 0);
        var trial = TrialAllowance.Load(folder, () => today);
        trial.AddTime(30 * 60);
        trial.Save();

        // A date earlier than the saved one gives back the spent state, not a new first-day 30.
        Assert.True(TrialAllowance.Load(folder, () => today.AddDays(-1)).Spent);
    }
}
