// Stands in for the report receiver (CrashReporter, src/BravoTra/Diagnostics): POST .../api/reports
// with a crash report or the logs, kept as one file in the folder given, answered {"id":"<n>"}.
namespace LocoSim.Stubs;

sealed class ReportReceiver
{
    public ReportReceiver(string folder)
    {
        Folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(Folder);
    }

    public string Folder { get; }

    /// <summary>Keeps the body as it came, numbered after what the folder already holds.</summary>
    public (int, object) Take(string body)
    {
        var id = Directory.GetFiles(Folder, "*.json").Length + 1;
        while (File.Exists(Path.Combine(Folder, $"{id}.json"))) id++;
        File.WriteAllText(Path.Combine(Folder, $"{id}.json"), body);
        return (201, new { id = id.ToString() });
    }
}
