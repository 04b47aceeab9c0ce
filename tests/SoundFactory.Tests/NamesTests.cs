/*
 * Tests how sound names are made, saved and restored: labels typed in the main view model, the
 * label override store kept per game, the sound name database imported from a folder, the FNV
 * FileId hash and the per-game cache. Most view-model tests build a tiny package with WritePck,
 * open it with "--open" through OpenFromArgsAsync, and act on the Sounds rows, whose order follows
 * the FileIds passed in. Persistence is checked by disposing one view model or service and reading
 * the data back through a fresh instance, so a pass cannot come from in-memory state.
 */
using SoundFactory.Services;
using SoundFactory.ViewModels;
using Xunit;

namespace SoundFactory.Tests;

public class NamesTests
{
    /// <summary>
    /// Each call makes a new directory named with a fresh GUID, so tests running side by side never
    /// write the same package or database files.
    /// </summary>
    private static string NewTempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "sf-names-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>An AKPK with one small RIFF WEM per FileId (as StartTests writes it).</summary>
    private static string WritePck(params uint[] fileIds)
    {
        // Only the "RIFF" and "WAVEfmt " tags are set; the rest of the 200 bytes stay zero, and
        // every entry stores this same buffer.
        var wem = new byte[200];
        "RIFF"u8.CopyTo(wem);
        "WAVEfmt "u8.CopyTo(wem.AsSpan(8));
        var w = new BinaryWriter(new MemoryStream());
        // The header is 56 bytes long; the size field after the magic counts from byte 8 to the
        // end of the entry table, 48 + 20 per entry, so two ids give 88 and a table ending at byte
        // 96.
        w.Write("AKPK"u8); w.Write(48 + fileIds.Length * 20); w.Write(2); w.Write(0); w.Write(16); w.Write(0); w.Write(0L); w.Write(16); w.Write(0); w.Write(0L); w.Write(0); w.Write(fileIds.Length);
        // Each 20-byte entry holds the FileId, block size 256, length 200, start block i + 1 and a
        // zero, so entry 0 points at byte 256 and entry 1 at byte 512.
        for (int i = 0; i < fileIds.Length; i++) { w.Write(fileIds[i]); w.Write(256); w.Write(wem.Length); w.Write(i + 1); w.Write(0); }
        // Seeking past the end of a MemoryStream and writing grows it, zero-filling the gap
        // between the table and block 1 and between the WEMs.
        for (int i = 1; i <= fileIds.Length; i++) { w.BaseStream.Position = 256 * i; w.Write(wem); }
        // The last WEM fills only 200 of its 256 bytes, so the length is set to whole blocks: two
        // ids give 768 bytes.
        w.BaseStream.SetLength(256 * (fileIds.Length + 1));
        var pck = Path.Combine(NewTempDir(), "sfx.pck");
        File.WriteAllBytes(pck, ((MemoryStream)w.BaseStream).ToArray());
        return pck;
    }

    [Fact]
    public async Task SavedLabels_KeepTheNamesWhenThePackageOpensAgain()
    {
        var pck = WritePck(1080000777, 1080000778);
        // The first view model is disposed before the second one opens the package, so the names
        // seen after reopening can only come from what SaveLabelCommand stored.
        using (var vm = new MainViewModel())
        {
            await vm.OpenFromArgsAsync(["--open", pck]);
            // Rows keep the order of the FileIds given to WritePck, so index 0 is 1080000777 and
            // index 1 is 1080000778.
            foreach (var (i, name) in new[] { (0, "Entrance Theme"), (1, "Crowd Cheer") })
            {
                vm.SelectedSound = vm.Sounds[i];
                vm.LabelNewName = name;
                vm.SaveLabelCommand.Execute(null);
            }
        }

        using var reopened = new MainViewModel();
        await reopened.OpenFromArgsAsync(["--open", pck]);
        Assert.Equal(["Entrance Theme", "Crowd Cheer"], reopened.Sounds.Select(s => s.Name));
    }

    [Fact]
    public async Task ResetName_ShowsTheDefaultNameAtOnceAndAfterAReopen()
    {
        // A FileId with no stored label is expected to show as "Sound " followed by the FileId,
        // which is what the asserts after the reset compare against.
        var pck = WritePck(424242, 424243);
        using (var vm = new MainViewModel())
        {
            await vm.OpenFromArgsAsync(["--open", pck]);
            vm.SelectedSound = vm.Sounds[0];
            vm.LabelNewName = "Crowd Cheer Alpha";
            vm.SaveLabelCommand.Execute(null);
            var changed = new List<string?>();
            // The handler is attached after the label is saved, so changed records only what the
            // reset raises, and the Contains check shows the row tells bound views that Name
            // changed.
            vm.Sounds[0].PropertyChanged += (_, e) => changed.Add(e.PropertyName);

            vm.ResetSelectedNameCommand.Execute(null);

            Assert.Equal("Sound 424242", vm.Sounds[0].Name);
            Assert.Contains("Name", changed);
            vm.SaveLabelCommand.Execute(null); // the panel's name fields show the reset name too

            // Clearing the label box of a labelled sound without a music id reverts it as well.
            vm.SelectedSound = vm.Sounds[1];
            vm.LabelNewName = "Crowd Cheer Beta";
            vm.SaveLabelCommand.Execute(null);
            // Saving an empty label box counts as a reset for this row, which has a label but no
            // music id.
            vm.LabelNewName = "";
            vm.SaveLabelCommand.Execute(null);
            Assert.Equal("Sound 424243", vm.Sounds[1].Name);
        }

        using var reopened = new MainViewModel();
        await reopened.OpenFromArgsAsync(["--open", pck]);
        // Both rows show their default names after reopening, so the reset and the empty save each
        // removed the stored label, not just the displayed one.
        Assert.Equal(["Sound 424242", "Sound 424243"], reopened.Sounds.Select(s => s.Name));
    }

    [Fact]
    public async Task AddToProfile_TakesResolvedSoundsOnce()
    {
        using var vm = new MainViewModel();
        await vm.OpenFromArgsAsync(["--open", WritePck(1080000888, 1080000889)]);
        // Row 0 is added twice; the two expected IndexIds show that the second add of the same
        // sound is ignored.
        foreach (var i in new[] { 0, 0, 1 })
        {
            vm.SelectedSound = vm.Sounds[i];
            vm.AddToProfileCommand.Execute(null);
        }
        // FileIds 1080000888 and 1080000889 are expected to resolve to IndexIds 3888 and 3889.
        Assert.Equal([3888, 3889], vm.ProfileEntries.Select(e => e.IndexId));
    }

    [Fact]
    public async Task RecoverNames_NamesPlaceholderSoundsByTheirFnvHashAndShowsThem()
    {
        using var vm = new MainViewModel();
        // The package's FileIds are the hashes of the two names, so recovery can match them by
        // hashing names; the rows follow this argument order.
        await vm.OpenFromArgsAsync(["--open", WritePck(WwiseUtilities.GetFileId("john_cena"), WwiseUtilities.GetFileId("entrance_undertaker"))]);
        var changed = new List<string?>();
        // Subscribed before recovery so the Contains check below can show that the row raised a
        // Name change for bound views.
        vm.Sounds[0].PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        await vm.RecoverNamesCommand.ExecuteAsync(null);

        Assert.Equal(["john_cena", "entrance_undertaker"], vm.Sounds.Select(s => s.Name));
        Assert.Contains("Name", changed);
    }

    [Fact]
    public void FileIdLookup_ShowsTheHashOfANameAndNothingForAnEmptyOne()
    {
        using var vm = new MainViewModel();
        vm.FileIdInputName = "crowd_pop";
        // The result shows one hash twice, in decimal and in upper-case hexadecimal: 0xD6C4A51C is
        // 3603211548.
        Assert.Equal("3603211548 (0xD6C4A51C)", vm.FileIdResult);
        vm.FileIdInputName = "";
        // Clearing the input name clears the result too.
        Assert.Equal("", vm.FileIdResult);
    }

    [Fact]
    public void LabelOverrides_PersistAndReloadForSameGame()
    {
        // A fresh game name keeps this test from reading labels saved by earlier runs.
        var game = "Test_" + Guid.NewGuid().ToString("N");
        var labels = new LabelOverrideService();
        labels.LoadForGame(game);
        // The third argument links IndexId 3042 to FileId 1080000042, and the next line also
        // labels that FileId, so both lookups hold the name.
        labels.SetLabel(3042, "Entrance Theme", 1080000042);
        labels.SetLabelByFileId(1080000042, "Entrance Theme");
        labels.SetLabelByFileId(777, "Crowd Cheer");
        // Save writes to disk; the second service sees only what was saved.
        labels.Save();

        var reloaded = new LabelOverrideService();
        reloaded.LoadForGame(game);
        Assert.Equal("Entrance Theme", reloaded.GetLabel(3042));
        Assert.Equal("Crowd Cheer", reloaded.GetLabelByFileId(777));

        // Loading another game replaces the loaded labels instead of adding to them, and IsLoaded
        // reads false for a game with nothing stored.
        reloaded.LoadForGame("Other_" + Guid.NewGuid().ToString("N"));
        Assert.Null(reloaded.GetLabel(3042));
        Assert.False(reloaded.IsLoaded);
    }

    [Fact]
    public async Task SelectedGame_RefreshKeepsTheGameLabels()
    {
        var game = "Test Game " + Guid.NewGuid().ToString("N");
        var labels = new LabelOverrideService();
        // Labels are stored under the game name with its spaces removed, the key the view model is
        // expected to use when a game with the spaced name is selected.
        labels.LoadForGame(game.Replace(" ", ""));
        labels.SetLabelByFileId(777, "Crowd Cheer");
        labels.Save();
        var g = new SteamGameService.GameInfo { Name = game };
        using var vm = new MainViewModel();

        vm.SelectedGame = g;
        // LabelOverrideCount is waited on rather than read straight after the setter, since the
        // labels may load after the assignment returns.
        await GamepadTitantronTests.Until(() => vm.LabelOverrideCount == 1);
        // Clearing and re-selecting the same game is the refresh under test; the labels on disk
        // must survive it and not be replaced by an empty set.
        vm.SelectedGame = null;
        vm.SelectedGame = g;
        await GamepadTitantronTests.Until(() => vm.LabelOverrideCount == 1);

        var reloaded = new LabelOverrideService();
        reloaded.LoadForGame(game.Replace(" ", ""));
        Assert.Equal("Crowd Cheer", reloaded.GetLabelByFileId(777));
    }

    [Fact]
    public void LabelOverrides_RemoveLabelAlsoDropsItsFileIdLabel()
    {
        var labels = new LabelOverrideService();
        // Clear starts from an empty label set, so the lookups below see only the labels set here.
        labels.Clear();
        labels.SetLabel(3001, "Theme", 1080000001);
        labels.SetLabelByFileId(1080000001, "Theme");

        // RemoveLabel returns true when it removed something and false on a second call for the
        // same IndexId; removing the IndexId label also drops the FileId label linked to it by
        // SetLabel.
        Assert.True(labels.RemoveLabel(3001));
        Assert.Null(labels.GetLabelByFileId(1080000001));
        Assert.False(labels.RemoveLabel(3001));
    }

    [Fact]
    public void LabelOverrides_ExportImportRoundTripSkipsGivenIds()
    {
        var source = new LabelOverrideService();
        source.Clear();
        source.SetLabel(1, "One");
        source.SetLabel(2, "Two");
        source.SetLabelByFileId(99, "Ninety-nine");

        // The set lists IndexIds to leave out of the export, so label 2 never reaches the target.
        var json = source.ExportToJson(new HashSet<int> { 2 });
        var game = "Test_" + Guid.NewGuid().ToString("N");
        var target = new LabelOverrideService();
        target.LoadForGame(game);
        // This label exists only in the target; with merge false the import replaces the target's
        // labels, so it is gone afterwards.
        target.SetLabel(5, "Stale");

        // ImportFromJson returns 2 here, the same number as the exported Labels collection checked
        // below.
        Assert.Equal(2, target.ImportFromJson(json, merge: false));
        Assert.Equal("One", target.GetLabel(1));
        Assert.Null(target.GetLabel(2));
        Assert.Equal("Ninety-nine", target.GetLabelByFileId(99));
        Assert.Null(target.GetLabel(5));
        Assert.Equal(2, System.Text.Json.JsonSerializer.Deserialize<LabelOverrideData>(json)!.Labels.Count);
        // A fresh service loading the same game sees the imported label, so the import was also
        // written to disk.
        var reloaded = new LabelOverrideService();
        reloaded.LoadForGame(game);
        Assert.Equal("One", reloaded.GetLabel(1));
    }

    [Fact]
    public async Task SoundDatabase_ImportsNameFolderAndNamesSounds()
    {
        var dir = NewTempDir();
        Directory.CreateDirectory(Path.Combine(dir, "music"));
        // The XML gives one sound in attribute form and one in element form; both must be read.
        File.WriteAllText(Path.Combine(dir, "WWE2K25_names.xml"),
            "<SoundDatabase Game=\"WWE2K25\"><Sound FileId=\"1234567\" Name=\"Play_Crowd_Pop\" />" +
            "<Sound><FileId>2345678</FileId><Name>Bell_Ring</Name></Sound></SoundDatabase>");
        // A mapping file in the music subfolder adds a name and an IndexId for its PlayFileId.
        File.WriteAllText(Path.Combine(dir, "music", "mapping.json"),
            "[{\"IndexId\":3042,\"EventName\":\"Play_Music_3042\",\"PlayFileId\":1080000042,\"LoopFileId\":0}]");
        // A text file is skipped and not counted in FilesScanned.
        File.WriteAllText(Path.Combine(dir, "readme.txt"), "not a database");

        var db = new SoundDatabaseService();
        // The service's initial load is awaited first, so the import runs after it.
        await db.LoadTask;
        int count = await db.ImportFolderAsync(dir, null, "WWE2K25");

        // Count 3 is the two XML sounds plus the one mapping entry; FilesScanned 2 is the XML and
        // JSON files, without the readme.
        Assert.Equal(3, count);
        Assert.Equal(2, db.FilesScanned);
        Assert.True(db.IsLoaded);
        Assert.Equal("Play_Crowd_Pop", db.GetName(1234567));
        Assert.Equal("Bell_Ring", db.GetName(2345678));
        Assert.Equal("Play_Music_3042", db.GetName(1080000042));
        Assert.Equal(3042, db.GetMusicInfo(1080000042)!.IndexId);
        // The game tag passed to ImportFolderAsync is stored for each imported FileId.
        Assert.Equal("WWE2K25", db.GetGameTag(1234567));
    }

    [Fact]
    public void SoundDatabase_UntaggedReimportClearsGameTag()
    {
        var db = new SoundDatabaseService();
        db.LoadTask.Wait();
        db.ImportMusicDatabaseXml("<MusicDatabase><Sound FileId=\"4242\" Name=\"A\" Category=\"Music\" IndexId=\"3007\" Superstar=\"Someone\" /></MusicDatabase>", "WWE2K24");
        Assert.Equal("WWE2K24", db.GetGameTag(4242));
        Assert.Equal("Someone", db.GetMusicInfo(4242)!.Superstar);

        // Importing the same FileId again with a null tag removes the earlier tag and replaces the
        // name with "B".
        db.ImportMusicDatabaseXml("<MusicDatabase><Sound FileId=\"4242\" Name=\"B\" /></MusicDatabase>", null);
        Assert.Null(db.GetGameTag(4242));
        Assert.Equal("B", db.GetName(4242));
    }

    [Fact]
    public void GetFileId_IsWwiseFnv1OfLowerCasedName()
    {
        // Upper-case "A" must hash like its lower-case form, which the next line checks against
        // MusicBankParser's FNV-1 of the lower-case event name.
        Assert.Equal(0x050C5D7Eu, WwiseUtilities.GetFileId("A"));
        Assert.Equal(MusicBankParser.Fnv1Hash("play_music_3042"), WwiseUtilities.GetFileId("Play_Music_3042"));
    }

    [Fact]
    public void GameCache_WavCacheRoundTrip()
    {
        var wav = Path.Combine(NewTempDir(), "decoded.wav");
        File.WriteAllBytes(wav, new byte[64]);
        using var cache = new GameCacheStore("_standalone");

        // A lookup returns false while nothing is cached for key 7.
        Assert.False(cache.TryGetWav(7, out _));
        cache.CacheWav(7, wav);
        Assert.True(cache.TryGetWav(7, out var hit));
        Assert.Equal(wav, hit);

        // Clearing the cache deletes the cached WAV file itself as well as its entry.
        cache.ClearWavCache();
        Assert.False(cache.TryGetWav(7, out _));
        Assert.False(File.Exists(wav));
    }

    [Fact]
    public void GameCache_IndexHydratesUntilPckChanges()
    {
        var game = "TestGame_" + Guid.NewGuid().ToString("N");
        var pck = Path.Combine(NewTempDir(), "sfx.pck");
        File.WriteAllBytes(pck, new byte[100]);
        // FileSize 100 matches the bytes just written; the later rewrite to 120 bytes makes this
        // recorded size stale.
        var info = new PckFileInfo { FilePath = pck, FileSize = 100 };
        info.EmbeddedFiles.Add(new PckEmbeddedFile { FileId = 55, Size = 10 });
        try
        {
            // The writer is disposed before any reader is created for the same game, so each
            // reader sees only what the writer stored on disk.
            using (var writer = new GameCacheStore(game))
                writer.SetFullIndex(new() { [pck] = info }, new() { [55] = 3005 }, new() { [55] = "Play_X" });

            var reader = new GameCacheStore(game);
            Assert.True(reader.TryHydrateFromDisk());
            Assert.Equal(3005, reader.FileIdToIndex[55]);
            Assert.Equal(55u, reader.PckEntries[pck].EmbeddedFiles[0].FileId);

            File.WriteAllBytes(pck, new byte[120]);
            // Once the package's size differs from the recorded 100 bytes, hydration returns
            // false.
            Assert.False(new GameCacheStore(game).TryHydrateFromDisk());
        }
        finally
        {
            // The cache lives under Data/Games/<game> beside the test binaries, not in the temp
            // folder, so it is deleted here even when an assert fails.
            Directory.Delete(Path.Combine(AppContext.BaseDirectory, "Data", "Games", game), true);
        }
    }
}
