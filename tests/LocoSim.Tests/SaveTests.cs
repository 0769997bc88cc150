/*
 * Tests saving and loading. `LayoutStore.Save`, `Load` and `Delete` work by name in the shared
 * `LayoutStore.LayoutsFolder`, or in a given folder. `Autosave` and `OpenAutosave` keep an
 * autosave and fall back to the copy before it when the newest can't be read. The tests use
 * private temporary folders where the API allows one.
 */
using System.IO;
using System.Windows;
using LocoSim.Services;

namespace LocoSim.Tests;

public class SaveTests
{
    /// <summary>
    /// Each call makes a fresh temporary folder; these are not deleted afterwards.
    /// </summary>
    static string TempFolder() => Directory.CreateTempSubdirectory("locosim-").FullName;

    [Fact]
    public void A_railway_saved_by_name_loads_again_as_it_was()
    {
        var vm = Railway.Line(6);
        vm.ToggleSignal(new Point(230, 5));
        vm.PlaceTrain(new Point(600, 0), false);
        // The name is unique because this save goes to the shared layouts folder.
        string name = "Test " + Guid.NewGuid().ToString("N");

        LayoutStore.Save(name, vm.Layout, "Winter");
        Assert.Contains(name, LayoutStore.SavedNames());
        // No `.tmp` files may be left in the layouts folder once the save has finished.
        Assert.Empty(Directory.GetFiles(LayoutStore.LayoutsFolder, "*.tmp"));
        var (layout, backdrop) = LayoutStore.Load(name)!.Value;
        LayoutStore.Delete(name);

        Assert.Equal("Winter", backdrop);
        Assert.Equal(vm.Layout.Pieces.Select(p => p.Pos), layout.Pieces.Select(p => p.Pos));
        // Links come back as references to the loaded pieces, not as copies.
        Assert.Same(layout.Pieces[0], layout.Pieces[1].Links[0]);
        Assert.Equal(new Point(120, 0), Assert.Single(layout.Signals).Piece.Pos);
        Assert.Equal(vm.Layout.Trains[0].BogiePoints(), Assert.Single(layout.Trains).BogiePoints());
        Assert.Null(LayoutStore.Load(name));
    }

    [Fact]
    public void A_save_that_cant_be_written_leaves_the_railway_edited()
    {
        var folder = TempFolder();
        // A file named "Layouts" sits where the folder should be, so the write fails with an
        // `IOException`.
        File.WriteAllText(Path.Combine(folder, "Layouts"), "a file where the folder should be");
        var vm = Railway.Line(2);

        Assert.ThrowsAny<IOException>(() => LayoutStore.Save("mine", vm.Layout, "Meadow", folder));
        Assert.True(vm.Layout.Edited);
    }

    [Fact]
    public void The_autosave_opens_again_and_a_damaged_one_falls_back_to_the_copy_before()
    {
        var folder = TempFolder();
        LayoutStore.Autosave(Railway.Line(2).Layout, "Meadow", folder);
        // The second autosave holds three pieces; the first, with two, is kept as the earlier
        // copy.
        LayoutStore.Autosave(Railway.Line(3).Layout, "Meadow", folder);

        Assert.Equal(3, LayoutStore.OpenAutosave(folder).Layout!.Pieces.Count);

        // The newest autosave is overwritten with bad JSON. Opening then gives the two-piece copy
        // with a note, and the bad file is moved into "Damaged".
        File.WriteAllText(Path.Combine(folder, "autosave.json"), "{ not a railway");
        var opened = LayoutStore.OpenAutosave(folder);

        Assert.Equal(2, opened.Layout!.Pieces.Count);
        Assert.Contains("couldn't be read", opened.Note);
        Assert.Single(Directory.GetFiles(Path.Combine(folder, "Damaged")));
    }
}
