// Stands in for the update feed (src/Services/UpdateCheck.cs): the version.json it GETs,
// answered {version, page} with the version and page this stand-in was started with.
namespace LocoSim.Stubs;

sealed class UpdateFeed(string version, string? page)
{
    public string Version => version;

    public (int, object) Answer() =>
        (200, page is null ? new { version } : new { version, page });
}
