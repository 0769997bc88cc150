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
    public void A_newer_version_is_available_with_its_page()
    {
        var newer = new Version(Running.Major, Running.Minor, Running.Build + 1);

        var (newest, page) = UpdateCheck.Read($$"""{"version":"{{newer}}","page":"https://trains.example/locosim/new/"}""");

        Assert.True(UpdateCheck.IsNewer(newest, Running));
        Assert.Equal(newer, newest);
        Assert.Equal("https://trains.example/locosim/new/", page);
    }

    [Fact]
    public void The_same_version_is_up_to_date_and_a_page_off_the_site_is_not_believed()
    {
        var (newest, page) = UpdateCheck.Read($$"""{"version":" v{{Running}} ","page":"http://127.0.0.1/elsewhere/"}""");

        Assert.False(UpdateCheck.IsNewer(newest, Running));
        Assert.Equal(UpdateCheck.DownloadUrl, page);
    }

    // Read throws, rather than answering with a version: JSON that isn't JSON, or a version that
    // isn't a string, gives one of the exceptions that CheckAsync turns into Unknown.
    [Theory]
    [InlineData("<html>Not found</html>")]
    [InlineData("""{"version":2}""")]
    public void A_broken_answer_is_not_read_as_a_version(string answer)
    {
        var problem = Record.Exception(() => UpdateCheck.Read(answer));

        Assert.True(problem is JsonException or FormatException, problem?.GetType().Name);
    }
}
