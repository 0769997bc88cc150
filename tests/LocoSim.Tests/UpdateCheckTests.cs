using System.Text.Json;
using LocoSim.Services;

namespace LocoSim.Tests;

/// <summary>
/// The update check's reading of the feed's version.json. UpdateCheck's own timers need WPF's
/// dispatcher, which can't start here, so the answer goes through the calls CheckAsync makes:
/// Read, then IsNewer against the running build.
/// </summary>
public sealed class UpdateCheckTests
{
    static readonly Version Running = UpdateCheck.Running;

    [Fact]
    public void ANewerVersionIsAvailableWithItsPage()
    {
        var newer = new Version(Running.Major, Running.Minor, Running.Build + 1);

        var (newest, page) = UpdateCheck.Read($$"""{"version":"{{newer}}","page":"https://trains.example/locosim/new/"}""");

        Assert.True(UpdateCheck.IsNewer(newest, Running));
        Assert.Equal(newer, newest);
        Assert.Equal("https://trains.example/locosim/new/", page);
    }

    [Fact]
    public void TheSameVersionIsUpToDateAndAPageOffTheSiteIsNotBelieved()
    {
        var (newest, page) = UpdateCheck.Read($$"""{"version":" v{{Running}} ","page":"http://127.0.0.1/elsewhere/"}""");

        Assert.False(UpdateCheck.IsNewer(newest, Running));
        Assert.Equal(UpdateCheck.DownloadUrl, page);
    }

    // CheckAsync turns these two exceptions, and only such, into Unknown.
    [Theory]
    [InlineData("<html>Not found</html>")]
    [InlineData("""{"version":2}""")]
    public void ABrokenAnswerIsUnknownNotUpToDate(string answer)
    {
        var problem = Record.Exception(() => UpdateCheck.Read(answer));

        Assert.True(problem is JsonException or FormatException, problem?.GetType().Name);
    }
}
