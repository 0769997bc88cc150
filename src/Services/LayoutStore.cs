using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using LocoSim.Models;
using LocoSim.ViewModels;
using Point = System.Windows.Point;

namespace LocoSim.Services;

/// <summary>
/// Saves railways to disc, and brings them back again, as JSON.
///
/// A railway is saved as plain numbers: where each piece is, which way it
/// points, and which piece or scenery item something refers to, by its index.
/// What is saved is the layout itself, and everything that lives on it: the
/// trains, where they stood, which way they were heading, what they were
/// carrying and what they had picked up; the switches, and whether they were
/// thrown; and the signals.
///
/// The format is simple on purpose. A railway is a short JSON document that is
/// easy to move about, read and keep.
/// </summary>
public static partial class LayoutStore
{
    /// <summary>
    /// Each autosave request takes the next number from this counter before it serialises, so the
    /// numbers follow the order in which the requests were made on the calling thread.
    /// </summary>
    static long _autosaveTurn;
    /// <summary>
    /// This is the highest turn that has reached the write step. It is only read and set under
    /// AutosaveLock.
    /// </summary>
    static long _autosaveWritten;

    const int ReplaceTries = 3;
    const int ReplaceWaitMs = 50;

    /// <summary>Where a railway is saved to.</summary>
    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LocoSim");

    public static string LayoutsFolder => Path.Combine(Folder, "Layouts");

    /// <summary>
    /// Enums are written as their names, not their numbers. Renaming an enum member means files
    /// that hold the old name no longer deserialise.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// This lock makes writing the autosave and moving it aside after a crash exclusive of each
    /// other, so neither sees a half-finished autosave or previous copy.
    /// </summary>
    static readonly object AutosaveLock = new();

    /// <summary>The names of the saved railways, the most recently saved first.</summary>
    public static IEnumerable<string> SavedNames()
    {
        if (!Directory.Exists(LayoutsFolder))
            return [];

        // Newest first by last write time. Only .json files directly in Layouts are listed;
        // subfolders are not searched.
        return Directory.GetFiles(LayoutsFolder, "*.json")
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .Select(f => Path.GetFileNameWithoutExtension(f));
    }

    /// <summary>
    /// Saves the railway under a name. If it can't be written, the railway is
    /// still called edited.
    /// </summary>
    ///
    /// <param name="folder">
    /// The folder to save in instead of the usual one - so that a test doesn't
    /// set a railway down in the real one.
    /// </param>
    public static void Save(string name, Layout layout, string backdrop, string? folder = null)
    {
        // The flag is cleared before Serialise runs, because Serialise writes layout.Edited into
        // the file; a save made this way opens again as not edited.
        bool wasEdited = layout.Edited;
        // Saved as it stands, and is not still called edited next time it is
        // opened.
        layout.Edited = false;

        try
        {
            Write(Path.Combine(folder is null ? LayoutsFolder : Path.Combine(folder, "Layouts"),
                Clean(name) + ".json"), layout, backdrop);
        }
        catch
        {
            // A failed write leaves the flag as it was, so the railway is not wrongly shown as
            // saved.
            layout.Edited = wasEdited;
            throw;
        }
    }

    /// <summary>
    /// Saves the railway as it stands, as a new railway kept safe - rather than
    /// as what it was saved under before. For when a railway has been fixed
    /// since it was last saved, and the railway as it was may still be wanted:
    /// this keeps both.
    ///
    /// The name takes the moment it was done at, so it stays unique; and asking
    /// twice in the same second keeps both too, by counting on.
    /// </summary>
    public static string KeepReplaced(Layout layout, string backdrop, string? folder = null)
    {
        // The name is stamped to the second. A second request in the same second becomes "Replaced
        // <stamp> 2", then "… 3", and so on.
        var stamped = $"Replaced {DateTime.Now:yyyy-MM-dd HHmmss}";
        var name = stamped;

        // This builds the folder the same way Save does, so the existence check looks at the file
        // Save would write.
        for (int n = 2; File.Exists(Path.Combine(
            folder is null ? LayoutsFolder : Path.Combine(folder, "Layouts"),
            name + ".json")); n++)
            name = $"{stamped} {n}";

        Save(name, layout, backdrop, folder);
        return name;
    }

    /// <summary>Brings a saved railway back, or null if there isn't one.</summary>
    public static (Layout Layout, string Backdrop)? Load(string name)
    {
        var loaded = Read(Path.Combine(LayoutsFolder, Clean(name) + ".json"));
        // Load returns null both for a missing file and for one that could not be read, so the log
        // cannot tell those two cases apart.
        BravoTra.Diagnostics.AppLog.Info(loaded is null
            ? "Loading a saved railway failed"
            : $"Loaded a saved railway ({loaded.Value.Layout.Pieces.Count} pieces, {loaded.Value.Layout.Trains.Count} trains)");
        return loaded;
    }

    public static void Delete(string name)
    {
        var path = Path.Combine(LayoutsFolder, Clean(name) + ".json");
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Writes the railway to the autosave file, on the calling thread.
    /// </summary>
    public static void Autosave(Layout layout, string backdrop, string? folder = null)
    {
        // The turn is taken before serialising, so a later call always carries a higher number
        // than an earlier one.
        var turn = Interlocked.Increment(ref _autosaveTurn);
        WriteAutosave(Serialise(layout, backdrop), turn, folder);
    }

    /// <summary>
    /// Background autosave: serialises on the calling thread (layout is still owned
    /// here) then writes off-thread to avoid blocking the UI.
    /// Returns a Task that resolves to null on success, or the exception on failure.
    /// </summary>
    public static Task<Exception?> AutosaveInBackground(Layout layout, string backdrop)
    {
        // Serialising happens here, on the calling thread, before Task.Run. Only the finished text
        // crosses to the worker, so the Layout is never read off-thread.
        var turn = Interlocked.Increment(ref _autosaveTurn);
        string text = Serialise(layout, backdrop);
        return Task.Run(() =>
        {
            // Only IO and access failures become the returned exception. Any other exception
            // faults the task instead.
            try { WriteAutosave(text, turn, null); return (Exception?)null; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                BravoTra.Diagnostics.AppLog.Warn("Autosave couldn't be written", ex);
                return ex;
            }
        });
    }

    /// <summary>
    /// Serialises a blank layout once, off the calling thread, so the first
    /// real autosave later doesn't pause for the JIT.
    /// </summary>
    public static void WarmUp() =>
        Task.Run(() => Serialise(new Layout(), ""));

    /// <summary>
    /// This is for callers that serialise themselves and then call WriteAutosave directly. They
    /// share the same counter, so ordering holds across every path.
    /// </summary>
    internal static long NextAutosaveTurn() => Interlocked.Increment(ref _autosaveTurn);

    /// <summary>
    /// Writes the autosave, and keeps the copy before that one going - so one
    /// bad save still leaves the previous one to open.
    /// <para>The turn number - a number that steps up at every save, so that a
    /// save begun later always wins - makes concurrent calls safe: each was
    /// serialised on the UI thread (the Layout is not thread-safe) with its
    /// number, and a save older than one already written is skipped.</para>
    /// </summary>
    internal static void WriteAutosave(string text, long turn, string? folder)
    {
        lock (AutosaveLock)
        {
            // A save that was being written while a newer one was already on its
            // way skips this step, for the newer one to do.
            if (turn < _autosaveWritten) return;
            // The mark is raised before writing. A call with a lower turn that arrives while this
            // write is in progress is then skipped. An equal turn is still written.
            _autosaveWritten = turn;

            var file = AutosaveIn(folder ?? Folder);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            try
            {
                // The current autosave is copied to the previous copy before it is overwritten. If
                // the new write fails, the previous copy still holds a whole save.
                if (File.Exists(file)) File.Copy(file, PreviousIn(folder ?? Folder), true);
            }
            // A previous copy that can't be made is no reason not to write the
            // new one.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
            // From here on, a failure propagates to the caller. The turn mark stays raised anyway,
            // so older turns remain skipped.
            WriteSafely(file, text);
        }
    }

    /// <summary>
    /// What LocoSim opens as. It begins from the last of these that can still be
    /// read - and reaching the second one means the last could not, which is
    /// itself something to say. An autosave that cannot be read is set aside for
    /// keeping, not overwritten at the next save.
    /// </summary>
    public static OpenedAutosave OpenAutosave(string? folder = null)
    {
        // The note is taken, and so deleted, before any save is read, so it is shown once even if
        // opening then fails.
        folder ??= Folder;
        var problem = TakeNote(folder);
        bool reachedSecond = false;

        // The autosave is tried first and the previous copy second. A missing file is passed over
        // without counting as damaged.
        foreach (var candidate in new[] { AutosaveIn(folder), PreviousIn(folder) })
        {
            if (!File.Exists(candidate)) continue;

            try
            {
                // A null result or a thrown exception both fall through to MoveAside. Either way,
                // the next save cannot overwrite the damaged file.
                if (ReadFile(candidate) is { } loaded)
                {
                    var (layout, backdrop) = loaded;
                    // This message only appears when the autosave was present but unreadable and
                    // the previous copy then loaded.
                    string? said = reachedSecond
                        ? "Your railway's last save couldn't be read, so LocoSim opened the "
                            + "one before it, about a minute older. The damaged file is kept in "
                            + DamagedIn(folder) + "."
                        : null;
                    return new OpenedAutosave(layout, backdrop, Joined(problem, said));
                }
            }
            catch (Exception ex)
            {
                BravoTra.Diagnostics.AppLog.Warn("The autosave couldn't be read; moving it to Damaged", ex);
            }

            MoveAside(candidate, DamagedIn(folder));
            reachedSecond = true;
        }

        // A null Layout tells the caller to open the sample railway. If there was simply no save,
        // reachedSecond is false and only the note, if any, is passed on.
        return new OpenedAutosave(null, "", Joined(problem, reachedSecond
            ? "Your railway's saves couldn't be read, so LocoSim opened the sample railway. "
                + "The damaged files are kept in " + DamagedIn(folder) + ": please get in "
                + "touch if you'd like help with them."
            : null));
    }

    /// <summary>
    /// Sets the railway that was being opened aside when LocoSim last closed
    /// without saying so - since a railway that crashes LocoSim while it is
    /// opening would otherwise be opened again at the next launch, and all
    /// those after it. Returns the name it was kept under, or null if there
    /// was nothing to set aside.
    /// </summary>
    public static string? SetAsideAfterCrash(string? folder = null)
    {
        folder ??= Folder;

        lock (AutosaveLock)
        {
            var file = AutosaveIn(folder);
            // If there is no autosave, the previous copy is the one set aside instead, since that
            // is what the next launch would open.
            if (!File.Exists(file)) file = PreviousIn(folder);
            if (!File.Exists(file)) return null;

            var layouts = Path.Combine(folder, "Layouts");
            Directory.CreateDirectory(layouts);
            var name = $"Recovered {DateTime.Now:yyyy-MM-dd HHmmss}";
            // The file is moved, not copied, so the next launch no longer finds it. It overwrites
            // any save already under that stamped name.
            File.Move(file, Path.Combine(layouts, name + ".json"), true);
            // The note is read, and then removed, by TakeNote on the next OpenAutosave.
            File.WriteAllText(NotePath(folder),
                "LocoSim closed unexpectedly while opening your railway, so it's been kept safe as \""
                + name + "\", in the File tab's Load list, in case that railway was the cause. "
                + "This is what was saved before it.");
            return name;
        }
    }

    static string AutosaveIn(string folder) => Path.Combine(folder, "autosave.json");
    static string PreviousIn(string folder) => Path.Combine(folder, "autosave.previous.json");
    static string DamagedIn(string folder) => Path.Combine(folder, "Damaged");
    static string NotePath(string folder) => Path.Combine(folder, "recovery-note.txt");

    /// <summary>
    /// Either part may be null. When both are present they are separated by a blank line.
    /// </summary>
    static string? Joined(string? first, string? second) =>
        first is null ? second
        : second is null ? first
        : first + "\n\n" + second;

    /// <summary>The note left by the last run, if any - read once, then removed.</summary>
    static string? TakeNote(string folder)
    {
        try
        {
            if (!File.Exists(NotePath(folder))) return null;
            var note = File.ReadAllText(NotePath(folder));
            File.Delete(NotePath(folder));
            return note;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The file is named after the damaged file plus a timestamp, so autosave.json and
    /// autosave.previous.json set aside in the same second do not collide.
    /// </summary>
    static void MoveAside(string path, string toFolder)
    {
        try
        {
            Directory.CreateDirectory(toFolder);
            var to = Path.Combine(toFolder,
                $"{Path.GetFileNameWithoutExtension(path)} {DateTime.Now:yyyy-MM-dd HHmmss}.json");
            // If the move fails with an IO error, a copy is tried instead. In that case the
            // damaged file stays where it was as well.
            try { File.Move(path, to, true); }
            catch (IOException) { File.Copy(path, to, true); }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            BravoTra.Diagnostics.AppLog.Warn("A damaged save couldn't be moved aside", ex);
        }
    }

    /// <summary>
    /// Each character that is invalid in a file name becomes '_', and the result is trimmed. Two
    /// different names can therefore map to the same file.
    /// </summary>
    static string Clean(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name.Trim();
    }

    /// <summary>
    /// Writes a file whole or not at all: the text goes to a file beside it, which then takes its
    /// place. A file held by something else (a virus scanner, an indexer) is tried again up to
    /// ReplaceTries times, ReplaceWaitMs apart, before the failure is passed on.
    /// </summary>
    static void WriteSafely(string path, string text)
    {
        var temp = path + ".tmp";
        File.WriteAllText(temp, text);
        for (int tries = 1; ; tries++)
        {
            try
            {
                File.Move(temp, path, overwrite: true);
                return;
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && tries < ReplaceTries)
            {
                Thread.Sleep(ReplaceWaitMs);
            }
            catch
            {
                try { File.Delete(temp); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                throw;
            }
        }
    }

    static void Write(string path, Layout layout, string backdrop)
    {
        var text = Serialise(layout, backdrop);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        WriteSafely(path, text);
    }

    /// <summary>
    /// Pieces and scenery are referred to by their index, looked up through a
    /// dictionary so that each one is found at once rather than by walking the
    /// whole of the railway looking.
    /// </summary>
    static string Serialise(Layout layout, string backdrop)
    {
        // Lookups are by reference. A piece or scenery item that appears twice in the list makes
        // ToDictionary throw, and the save fails.
        var index = layout.Pieces.Select((p, i) => (p, i)).ToDictionary(x => x.p, x => x.i);
        var sceneryIndex = layout.Scenery.Select((s, i) => (s, i)).ToDictionary(x => x.s, x => x.i);

        // A car standing on a piece that is not in layout.Pieces makes this indexer throw, and the
        // whole save fails.
        CursorDto Cursor(TrackCursor c) => new(index[c.Piece], c.Route, c.S, c.Dir);
        // -1 stands for "none". It is used both for null and for an item no longer in the scenery
        // list.
        int SceneryOf(SceneryItem? s) => s is not null && sceneryIndex.TryGetValue(s, out var i) ? i : -1;

        TrainDto TrainOf(Train t) => new(
            t.Name,
            t.Kind,
            t.Cars.Select(c => new CarDto(c.Kind, Cursor(c.Front), Cursor(c.Rear), c.Load, SceneryOf(c.LoadedAt), c.LeftBy)).ToList(),
            t.Reverser,
            t.Auto,
            t.Throttle,
            t.Role,
            t.FromSplit,
            t.ShedBound,
            t.Riders.Where(r => SceneryOf(r.Key) >= 0).Select(r => new RidersDto(SceneryOf(r.Key), r.Value)).ToList(),
            new DriverDto(t.Dwell, t.TurnBackAfter, SceneryOf(t.WorkingAt), t.CollectedHere, t.Collected,
                t.WagonsToLeave, SceneryOf(t.LastStation), t.SinceStation, t.HeldForPassengers),
            t.CallsAt?.Select(SceneryOf).Where(i => i >= 0).ToList(),
            t.KeepOff?.Where(index.ContainsKey).Select(p => index[p]).ToList());

        // Format version 1.
        var file = new LayoutFile(
            1,
            backdrop,
            layout.Pieces.Select(p => new PieceDto(p.Def.Id, p.Pos.X, p.Pos.Y, p.Rotation, p.Level, p.Style,
                p.Bridge, p.SwitchState, FlexOf(p), p.Closed)).ToList(),
            layout.Terrain.Select(t => new TerrainDto(t.Kind, t.Center.X, t.Center.Y, t.Rx, t.Ry)).ToList(),
            layout.Scenery.Select(s => new SceneryDto(s.Kind, s.Pos.X, s.Pos.Y, s.Rotation, s.Variant)).ToList(),
            layout.Trains.Select(TrainOf).ToList(),
            layout.Signals.Where(s => index.ContainsKey(s.Piece)).Select(s => new SignalDto(index[s.Piece], s.Connector)).ToList(),
            new Dictionary<Cargo, int>(layout.Freight.Delivered),
            layout.Passengers.Saved()
                .Where(w => SceneryOf(w.At) >= 0 && SceneryOf(w.To) >= 0)
                .Select(w => new WaitingDto(SceneryOf(w.At), SceneryOf(w.To), w.Count, w.InCrowd)).ToList(),
            layout.Passengers.Carried,
            layout.Passengers.GaveUp,
            layout.Ledger.Today,
            layout.Ledger.Past.ToList(),
            layout.Ledger.Calm,
            layout.Diary.Day,
            layout.Passengers.CrowdArrived,
            layout.Diary.Events.Select(e => new DayEventDto(e.Kind, e.Start, e.End, SceneryOf(e.At), SceneryOf(e.To),
                e.Piece is not null && index.TryGetValue(e.Piece, out var i) ? i : -1,
                e.Count, e.Baseline, e.State, e.WasClosed, e.Final)).ToList(),
            new AirportsDto(
                layout.Airports.Planes
                    .Where(a => SceneryOf(a.Runway) >= 0 && SceneryOf(a.Terminal) >= 0)
                    .Select(a => new AircraftDto(a.Kind, a.Livery, a.Flight, a.City, SceneryOf(a.Runway), SceneryOf(a.Terminal),
                        a.Phase, a.Pos.X, a.Pos.Y, a.Heading, a.Altitude, a.Speed, a.Aboard, a.Gate, a.Stage, a.Timer,
                        a.Path.Select(p => new[] { p.X, p.Y }).ToList(), a.Leg)).ToList(),
                layout.Airports.ToFly.Where(t => SceneryOf(t.Key) >= 0).ToDictionary(t => SceneryOf(t.Key), t => t.Value),
                layout.Airports.Landed,
                layout.Airports.TookOff,
                layout.Airports.FlownIn,
                layout.Airports.FlownOut),
            layout.Heliports.Helicopters
                .Where(h => h.To is null || SceneryOf(h.To) >= 0)
                .Select(h => new HelicopterDto(h.Kind, h.Callsign, h.Phase, h.Pos.X, h.Pos.Y, h.Heading, h.Altitude,
                    h.Speed, h.Timer, h.Rotor, SceneryOf(h.To), h.Away.X, h.Away.Y)).ToList(),
            layout.Edited);

        return JsonSerializer.Serialize(file, Options);
    }

    /// <summary>A flexible piece keeps where its far end lies, to be built again from.</summary>
    static FlexDto? FlexOf(PlacedTrack piece)
    {
        // For a flexible piece, connector 1 is the far end. The piece is rebuilt from that point,
        // its heading and its rise.
        if (piece.Def.Id != "flex") return null;
        var end = piece.Def.Connectors[1];
        return new FlexDto(end.Pos.X, end.Pos.Y, end.Heading, end.LevelOffset);
    }

    static TrackPieceDef? DefOf(PieceDto piece)
    {
        if (piece.Def != "flex") return TrackCatalog.Find(piece.Def);
        if (piece.Flex is not { } flex) return null;
        // Only the piece definition is kept. If the catalogue cannot build the shape, the piece is
        // dropped on reading.
        return TrackCatalog.Flex(new Point(flex.X, flex.Y), flex.Heading, flex.Rise)?.Def;
    }

    static (Layout Layout, string Backdrop)? Read(string path)
    {
        try
        {
            // Read turns every failure, including bad JSON, into null. ReadFile itself lets
            // deserialisation errors escape, and OpenAutosave depends on that to log them.
            return ReadFile(path);
        }
        catch
        {
            return null;
        }
    }

    public static void WriteFile(string path, Layout layout, string backdrop) =>
        Write(path, layout, backdrop);

    public static (Layout Layout, string Backdrop)? ReadFile(string path)
    {
        if (!File.Exists(path)) return null;

        var file = JsonSerializer.Deserialize<LayoutFile>(File.ReadAllText(path), Options);
        // A file without a piece list is treated as unreadable, not as an empty railway.
        if (file?.Pieces is null) return null;

        var layout = new Layout { Edited = file.Edited };

        SceneryItem? SceneryAt(int i) => i < 0 || i >= layout.Scenery.Count ? null : layout.Scenery[i];

        bool Fits(CursorDto c) =>
            c.Piece >= 0 && c.Piece < layout.Pieces.Count
            && c.Route >= 0 && c.Route < layout.Pieces[c.Piece].Def.Routes.Count;

        // Any direction below zero becomes -1, and everything else becomes 1, including 0.
        TrackCursor CursorOf(CursorDto c) =>
            new(layout.Pieces[c.Piece], c.Route, c.S, c.Dir < 0 ? -1 : 1);

        foreach (var piece in file.Pieces)
        {
            var def = DefOf(piece);
            if (def is not null)
                layout.Pieces.Add(new PlacedTrack(def, new Point(piece.X, piece.Y), piece.Rot, piece.Level, piece.Style)
                {
                    Bridge = piece.Bridge,
                    SwitchState = piece.Switch,
                    Closed = piece.Closed,
                });
        }
        // Links are rebuilt once all pieces are in place, before any train is placed on them.
        layout.RebuildLinks();

        foreach (var t in file.Terrain ?? [])
            layout.Terrain.Add(new TerrainPatch(t.Kind, new Point(t.X, t.Y), t.Rx, t.Ry));

        foreach (var s in file.Scenery ?? [])
            layout.Scenery.Add(new SceneryItem(s.Kind, new Point(s.X, s.Y), s.Rot, s.Variant));

        // Trains and signals refer to pieces by their index, which only lines
        // up when every piece could be read back.
        if (layout.Pieces.Count == file.Pieces.Count)
        {
            foreach (var t in file.Trains ?? [])
            {
                // A train with no cars, or with any car cursor off the loaded pieces or routes, is
                // dropped whole.
                if (t.Cars.Count == 0 || !t.Cars.All(c => Fits(c.Front) && Fits(c.Rear))) continue;

                var cars = t.Cars.Select(c => new Car(c.Kind, CursorOf(c.Front), CursorOf(c.Rear))
                {
                    Load = c.Load,
                    LoadedAt = SceneryAt(c.LoadedAt),
                    LeftBy = c.LeftBy,
                }).ToList();

                // Throttle is clamped to between 0 and 1. ShedBound is only kept for a train under
                // automatic control.
                var train = new Train(t.Name, t.Kind, cars)
                {
                    Reverser = t.Reverser,
                    Auto = t.Auto,
                    Throttle = Math.Clamp(t.Throttle, 0d, 1d),
                    Role = t.Role,
                    FromSplit = t.FromSplit,
                    ShedBound = t.ShedBound && t.Auto,
                };

                foreach (var r in t.Riders ?? [])
                    if (SceneryAt(r.To) is { } to)
                        train.Riders[to] = r.Count;

                if (t.CallsAt is not null)
                    train.CallsAt = t.CallsAt.Select(SceneryAt).OfType<SceneryItem>().ToHashSet();

                // Indices outside the piece list are dropped from KeepOff.
                if (t.KeepOff is not null)
                    train.KeepOff = t.KeepOff.Where(i => i >= 0 && i < layout.Pieces.Count)
                        .Select(i => layout.Pieces[i]).ToHashSet();

                if (t.Driver is { } driver)
                {
                    train.Dwell = driver.Dwell;
                    train.TurnBackAfter = driver.TurnBackAfter;
                    train.WorkingAt = SceneryAt(driver.WorkingAt);
                    train.CollectedHere = driver.CollectedHere;
                    train.Collected = driver.Collected;
                    train.WagonsToLeave = driver.WagonsToLeave;
                    train.LastStation = SceneryAt(driver.LastStation);
                    train.SinceStation = driver.SinceStation;
                    train.HeldForPassengers = driver.HeldForPassengers;
                }

                // This puts back on the track a train whose saved positions no longer agree with
                // the rebuilt pieces.
                if (train.OffTheTrack) train.Rerail();
                layout.Trains.Add(train);
            }

            foreach (var s in file.Signals ?? [])
            {
                // A signal whose piece or connector index is out of range is dropped.
                if (s.Piece < 0 || s.Piece >= layout.Pieces.Count) continue;
                var piece = layout.Pieces[s.Piece];
                if (s.Connector >= 0 && s.Connector < piece.Def.Connectors.Count)
                    layout.Signals.Add(new Signal(piece, s.Connector));
            }
        }

        layout.Freight.Restore(file.Delivered);
        layout.Ledger.Restore(file.Today, file.Past, file.Calm);
        layout.Diary.Day = file.DiaryDay;

        foreach (var e in file.Events ?? [])
            layout.Diary.Events.Add(new DayEvent
            {
                Kind = e.Kind,
                Start = e.Start,
                End = e.End,
                At = SceneryAt(e.At),
                To = SceneryAt(e.To),
                Piece = e.Piece >= 0 && e.Piece < layout.Pieces.Count ? layout.Pieces[e.Piece] : null,
                Count = e.Count,
                Baseline = e.Baseline,
                State = e.State,
                WasClosed = e.WasClosed,
                Final = e.Final,
            });

        // Waiting passengers are only restored when both the stop they are at and their
        // destination still exist.
        layout.Passengers.Restore(file.Carried, file.GaveUp,
            (file.Waiting ?? [])
                .Where(w => SceneryAt(w.At) is not null && SceneryAt(w.To) is not null)
                .Select(w => (SceneryAt(w.At)!, SceneryAt(w.To)!, w.Count, w.Crowd)),
            file.CrowdArrived);

        // Planes are kept only when the runway and terminal they refer to are still of those
        // kinds. Routes to fly are kept only for terminals.
        if (file.Airports is { } airports)
            layout.Airports.Restore(
                airports.Planes
                    .Where(a => SceneryAt(a.Runway)?.Kind == SceneryKind.Runway
                        && SceneryAt(a.Terminal)?.Kind == SceneryKind.Terminal)
                    .Select(a => new Aircraft
                    {
                        Kind = a.Kind,
                        Livery = a.Livery,
                        Flight = a.Flight,
                        City = a.City,
                        Runway = SceneryAt(a.Runway),
                        Terminal = SceneryAt(a.Terminal),
                        Phase = a.Phase,
                        Pos = new Point(a.X, a.Y),
                        Heading = a.Heading,
                        Altitude = a.Altitude,
                        Speed = a.Speed,
                        Aboard = a.Aboard,
                        Gate = a.Gate,
                        Stage = a.Stage,
                        Timer = a.Timer,
                        Path = a.Path.Where(p => p.Length == 2).Select(p => new Point(p[0], p[1])).ToList(),
                        Leg = a.Leg,
                    }),
                airports.ToFly
                    .Where(t => SceneryAt(t.Key)?.Kind == SceneryKind.Terminal)
                    .ToDictionary(t => SceneryAt(t.Key)!, t => t.Value),
                airports.Landed,
                airports.TookOff,
                airports.FlownIn,
                airports.FlownOut);

        // A helicopter going nowhere (To below 0) is always kept. Otherwise its destination must
        // be a terminal or a hospital.
        if (file.Helicopters is { } helicopters)
            layout.Heliports.Restore(helicopters
                .Where(h => h.To < 0 || SceneryAt(h.To)?.Kind is SceneryKind.Terminal or SceneryKind.Hospital)
                .Select(h => new Helicopter
                {
                    Kind = h.Kind,
                    Callsign = h.Callsign,
                    Phase = h.Phase,
                    Pos = new Point(h.X, h.Y),
                    Heading = h.Heading,
                    Altitude = h.Altitude,
                    Speed = h.Speed,
                    Timer = h.Timer,
                    Rotor = h.Rotor,
                    To = h.To >= 0 ? SceneryAt(h.To) : null,
                    Away = new Point(h.AwayX, h.AwayY),
                }));

        // A missing backdrop, or one not in the current list, falls back to "Meadow".
        var backdrop = file.Backdrop is { } saved && LayoutViewModel.Backdrops.Contains(saved) ? saved : "Meadow";
        return (layout, backdrop);
    }

    /// <summary>
    /// The defaults are what a file that lacks those fields reads back as.
    /// </summary>
    public sealed record PieceDto(
        string Def, double X, double Y, double Rot, int Level, TrackStyle Style,
        BridgeStyle Bridge = BridgeStyle.Girder, int Switch = 0, FlexDto? Flex = null, bool Closed = false);

    public sealed record FlexDto(double X, double Y, double Heading, int Rise);

    public sealed record TerrainDto(TerrainKind Kind, double X, double Y, double Rx, double Ry);

    public sealed record SceneryDto(SceneryKind Kind, double X, double Y, double Rot, int Variant = 0);

    public sealed record CursorDto(int Piece, int Route, double S, int Dir);

    public sealed record CarDto(
        CarKind Kind, CursorDto Front, CursorDto Rear,
        Cargo Load = Cargo.None, int LoadedAt = -1, string? LeftBy = null);

    public sealed record TrainDto(
        string Name, TrainKind Kind, List<CarDto> Cars,
        int Reverser = 1, bool Auto = false, double Throttle = 0,
        TrainRole Role = TrainRole.Passenger, bool FromSplit = false, bool ShedBound = false,
        List<RidersDto>? Riders = null, DriverDto? Driver = null,
        List<int>? CallsAt = null, List<int>? KeepOff = null);

    public sealed record DriverDto(
        double Dwell, bool TurnBackAfter, int WorkingAt, bool CollectedHere, bool Collected,
        int WagonsToLeave, int LastStation, double SinceStation, double HeldForPassengers);

    public sealed record RidersDto(int To, int Count);

    public sealed record WaitingDto(int At, int To, int Count, int Crowd = 0);

    public sealed record SignalDto(int Piece, int Connector);

    public sealed record DayEventDto(
        EventKind Kind, double Start, double End, int At, int To, int Piece,
        int Count, int Baseline, EventState State, bool WasClosed, double Final = 0);

    public sealed record AircraftDto(
        AircraftKind Kind, int Livery, string Flight, string City, int Runway, int Terminal,
        FlightPhase Phase, double X, double Y, double Heading, double Altitude, double Speed,
        int Aboard, int Gate, int Stage, double Timer, List<double[]> Path, int Leg);

    public sealed record AirportsDto(
        List<AircraftDto> Planes, Dictionary<int, int> ToFly,
        int Landed, int TookOff, int FlownIn, int FlownOut);

    public sealed record HelicopterDto(
        HeliKind Kind, string Callsign, HeliPhase Phase, double X, double Y, double Heading,
        double Altitude, double Speed, double Timer, double Rotor, int To, double AwayX, double AwayY);

    /// <summary>
    /// A file that does not record Edited opens as edited.
    /// </summary>
    public sealed record LayoutFile(
        int Version,
        string Backdrop,
        List<PieceDto> Pieces,
        List<TerrainDto>? Terrain = null,
        List<SceneryDto>? Scenery = null,
        List<TrainDto>? Trains = null,
        List<SignalDto>? Signals = null,
        Dictionary<Cargo, int>? Delivered = null,
        List<WaitingDto>? Waiting = null,
        int Carried = 0,
        int GaveUp = 0,
        DayRecord? Today = null,
        List<DayRecord>? Past = null,
        double Calm = 0,
        int DiaryDay = 0,
        int CrowdArrived = 0,
        List<DayEventDto>? Events = null,
        AirportsDto? Airports = null,
        List<HelicopterDto>? Helicopters = null,
        bool Edited = true);

    /// <summary>
    /// What LocoSim opened as - and whether it had cause to say anything about it.
    /// </summary>
    public sealed record OpenedAutosave(Layout? Layout, string Backdrop, string? Note);
}
