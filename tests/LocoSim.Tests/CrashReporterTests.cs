using BravoTra.Diagnostics;

namespace LocoSim.Tests;

/// <summary>
/// The crash reporter and the log are static, so every test that sets them up runs in this one
/// collection, one at a time: each starts them afresh on its own temp folder and sends to a
/// loopback receiver it opens itself (or to a port where nothing listens).
/// </summary>
[Collection("AppLog")]
public sealed class CrashReporterTests : IDisposable
{
    readonly string _folder = Path.Combine(Path.GetTempPath(), "locosim-crash-" + Guid.NewGuid().ToString("N"));
    readonly List<CrashPromptMode> _asked = new();
    readonly List<string> _received = new();
    LoopbackServer? _receiver;

    public CrashReporterTests()
    {
        // An absolute name puts the log's base folder, and so the reports, in the temp folder.
        AppLog.Init(_folder);
        CrashReporter.Start("locosim", "LocoSim", "test");
        CrashReporter.BeforeClose = null;
        Answer(send: true);
        Environment.SetEnvironmentVariable("LOCOSIM_REPORT_URL", $"http://127.0.0.1:{LoopbackServer.FreePort()}/reports");
    }

    public void Dispose()
    {
        _receiver?.Dispose();
        Environment.SetEnvironmentVariable("LOCOSIM_REPORT_URL", null);
        CrashReporter.Ask = null;
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    string[] Kept => Directory.Exists(Path.Combine(_folder, "Reports"))
        ? Directory.GetFiles(Path.Combine(_folder, "Reports")) : [];

    void Answer(bool send) => CrashReporter.Ask = (mode, _) => { _asked.Add(mode); return new CrashAnswer(send, false); };

    /// <summary>Opens a receiver that takes every report and answers with an id.</summary>
    void Receive()
    {
        _receiver = new LoopbackServer(body =>
        {
            lock (_received)
            {
                _received.Add(body);
                return $"{{\"id\":\"r-{_received.Count}\"}}";
            }
        });
        Environment.SetEnvironmentVariable("LOCOSIM_REPORT_URL", _receiver.Url + "reports/");
    }

    void Crash()
    {
        try { CrashReporter.ThrowTestCrash(); }
        catch (InvalidOperationException ex) { CrashReporter.Fatal(ex, "UI", true); }
    }

    [Fact]
    public void A_fatal_crash_that_cant_be_sent_leaves_its_report_and_saves()
    {
        var saved = false;
        CrashReporter.BeforeClose = () => saved = true;

        Crash();

        Assert.Equal([CrashPromptMode.Crash], _asked);
        Assert.Contains("Test crash", File.ReadAllText(Assert.Single(Kept)));
        Assert.True(saved);
    }

    [Fact]
    public async Task Pending_reports_are_sent_and_removed_when_the_receiver_takes_them()
    {
        Crash();
        Receive();

        await CrashReporter.SendPendingAsync();

        Assert.Equal([CrashPromptMode.Crash, CrashPromptMode.Pending], _asked);
        Assert.Contains("\"kind\":\"crash\"", Assert.Single(_received));
        Assert.Empty(Kept);
    }

    [Fact]
    public async Task Pending_reports_are_kept_when_the_receiver_cant_be_reached()
    {
        Crash();

        await CrashReporter.SendPendingAsync();

        Assert.Single(Kept);
    }

    [Fact]
    public async Task Pending_reports_are_removed_when_declined()
    {
        Crash();
        Receive();
        Answer(send: false);

        await CrashReporter.SendPendingAsync();

        Assert.Empty(Kept);
        Assert.Empty(_received);
    }

    [Fact]
    public async Task Sending_logs_returns_the_receivers_id()
    {
        Receive();
        AppLog.Info("Something to send");

        var (outcome, id) = await CrashReporter.SendLogsAsync();

        Assert.Equal((SendLogsOutcome.Sent, "r-1"), (outcome, id));
        Assert.Equal([CrashPromptMode.SendLogs], _asked);
        Assert.Contains("Something to send", Assert.Single(_received));
    }

    [Fact]
    public async Task Sending_logs_is_canceled_when_declined()
    {
        Receive();
        Answer(send: false);

        Assert.Equal((SendLogsOutcome.Canceled, null), await CrashReporter.SendLogsAsync());
        Assert.Empty(_received);
    }

    [Fact]
    public async Task Sending_logs_fails_when_the_receiver_cant_be_reached() =>
        Assert.Equal((SendLogsOutcome.Failed, null), await CrashReporter.SendLogsAsync());
}
