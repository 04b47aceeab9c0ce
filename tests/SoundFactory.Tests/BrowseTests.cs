using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SoundFactory.Services;
using SoundFactory.ViewModels;
using SoundFactory.Views;
using Xunit;

namespace SoundFactory.Tests;

/// <summary>Open, list, play, index and search; the Steam browser. Needs the vgmstream stand-in.</summary>
[CollectionDefinition("Browse", DisableParallelization = true)]
public class BrowseCollection { }

/// <summary>
/// The collection turns off parallel runs. These tests change AppSettingsService.Current and start
/// headless sessions, so they must not overlap with each other or with ConvertTests' editor
/// sessions.
/// </summary>
[Collection("Browse")]
public class BrowseTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder, and Dispose
    /// deletes it with everything in it.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("sf_browse_").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// StartNew is handed this type and builds the app from this static method, which starts App on
    /// the headless platform.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Runs body on a headless UI thread. Avalonia 11.3's session Dispose can throw
    /// NullReferenceException when its worker ran before StartNew stored its task (an upstream race, fixed
    /// later); the worker has been cancelled by then.</summary>
    internal static async Task<T> OnUiThread<T>(Func<Task<T>> body)
    {
        var session = HeadlessUnitTestSession.StartNew(typeof(BrowseTests));
        try { return await session.Dispatch(body, CancellationToken.None); }
        finally { try { session.Dispose(); } catch (NullReferenceException) { } }
    }

    /// <summary>A 48 kHz mono 16-bit PCM WEM (RIFF) of the given length.</summary>
    static byte[] PcmWem(double seconds)
    {
        // The sample count is truncated to a whole number before doubling, so the data size is
        // always even. 2.0 s gives 96000 samples and 192000 bytes, or 192044 with the 44-byte
        // header.
        int bytes = (int)(seconds * 48000) * 2;
        var w = new BinaryWriter(new MemoryStream());
        // The RIFF size is the file length minus the 8 bytes of tag and size. The fmt chunk is
        // PCM, one channel, 48000 Hz, 96000 bytes per second, 2-byte frames and 16 bits.
        w.Write("RIFF"u8); w.Write(36 + bytes); w.Write("WAVEfmt "u8); w.Write(16);
        w.Write((short)1); w.Write((short)1); w.Write(48000); w.Write(96000); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(bytes); w.Write(new byte[bytes]);
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    /// <summary>AKPK v2 with one WEM per (id, seconds), each in its own 256-byte-aligned slot.</summary>
    internal static string Pck(string path, params (uint Id, double Seconds)[] sounds)
    {
        var wems = sounds.Select(s => PcmWem(s.Seconds)).ToArray();
        var w = new BinaryWriter(new MemoryStream());
        // The header size counts every byte after the first 8 up to the end of the entry table: 48
        // fixed bytes plus 20 per entry.
        w.Write("AKPK"u8); w.Write(48 + wems.Length * 20); w.Write(2); w.Write(0);
        w.Write(16); w.Write(0); w.Write(0L); w.Write(16); w.Write(0); w.Write(0L);
        w.Write(0); w.Write(wems.Length);
        // pos is the next free 256-byte boundary, stored in each entry as a block number with
        // block size 256. A 0.5 s WEM of 48044 bytes takes 188 blocks, so the next one starts
        // 48128 bytes later.
        long pos = 256;
        for (int i = 0; i < wems.Length; i++)
        {
            w.Write(sounds[i].Id); w.Write(256); w.Write(wems[i].Length); w.Write((uint)(pos / 256)); w.Write(0);
            pos += (wems[i].Length + 255) / 256 * 256;
        }
        foreach (var wem in wems)
        {
            // Writing past the end of a MemoryStream zero-fills the gap, so each WEM lands on the
            // boundary its entry names. This holds while 8 + 48 + 20 bytes per entry fits in the
            // first 256 bytes, which allows up to 10 sounds.
            w.BaseStream.Position = (w.BaseStream.Length + 255) / 256 * 256;
            w.Write(wem);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, ((MemoryStream)w.BaseStream).ToArray());
        return path;
    }

    /// <summary>AKPK v1 without language names: one section of (id, folder) entries, each entry's data
    /// at a byte offset (block size 1); the program names the folders Category_N.</summary>
    static string PckV1(string path, params (uint Id, uint Folder)[] sounds)
    {
        var w = new BinaryWriter(new MemoryStream());
        // The header size counts the 28 bytes after the first 8 up to the count, plus 20 per
        // entry.
        w.Write("AKPK"u8); w.Write(28 + sounds.Length * 20); w.Write(1); w.Write(16);
        w.Write(new byte[16]); w.Write(sounds.Length);
        var wem = PcmWem(0.5);
        for (int i = 0; i < sounds.Length; i++)
        {
            // With block size 1 the offset is a plain byte position. All entries share one WEM,
            // laid back to back from byte 256.
            w.Write(sounds[i].Id); w.Write(1); w.Write(wem.Length); w.Write(256 + i * wem.Length); w.Write(sounds[i].Folder);
        }
        // This uses the same zero-fill as Pck. The table must end by byte 256, which allows up to
        // 11 entries.
        w.BaseStream.Position = 256;
        foreach (var _ in sounds) w.Write(wem);
        File.WriteAllBytes(path, ((MemoryStream)w.BaseStream).ToArray());
        return path;
    }

    /// <summary>Steam at _dir/Steam whose libraryfolders.vdf names a second library holding WWE 2K25 (two audio PCKs).</summary>
    (string Steam, string Sfx1, string Sfx2) SteamLibrary()
    {
        string steam = Path.Combine(_dir, "Steam"), lib = Path.Combine(_dir, "Lib2");
        Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
        // Entry 1 points at Lib2, so the game is found only if the second library is read.
        File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
            $"\"libraryfolders\"\n{{\n\t\"0\"\n\t{{\n\t\t\"path\"\t\t\"{steam}\"\n\t}}\n\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{lib}\"\n\t}}\n}}\n");
        var game = Path.Combine(lib, "steamapps", "common", "WWE 2K25", "sounds");
        // The index search below finds 987654321 by its first six digits.
        var pcks = (Pck(Path.Combine(game, "sfx_1.pck"), (111111, 0.5), (222222, 1.0), (333333, 1.5)),
            Pck(Path.Combine(game, "sfx_2.pck"), (444444, 0.5), (987654321, 0.75)));
        // The manifest's installdir is the folder under steamapps/common that holds the game.
        File.WriteAllText(Path.Combine(lib, "steamapps", "appmanifest_2927690.acf"), "\"AppState\"\n{\n\t\"installdir\"\t\t\"WWE 2K25\"\n}\n");
        return (steam, pcks.Item1, pcks.Item2);
    }

    [Fact]
    public async Task OpenPck_ListsEachWemWithItsIdSizeAndLength()
    {
        var pck = Pck(Path.Combine(_dir, "three.pck"), (111111, 2.0), (222222, 4.5), (333333, 7.25));
        var (sounds, status) = await OnUiThread(async () =>
        {
            using var vm = new MainViewModel();
            await GamepadTitantronTests.Until(() => !vm.StatusText.StartsWith("Scanning")); // start-up's own status
            await vm.OpenFromArgsAsync(["--open", pck]);
            // Names resolve after the list is filled, and the status says "resolving" until then.
            await GamepadTitantronTests.Until(() => !vm.StatusText.Contains("resolving"));
            return (vm.Sounds.ToList(), vm.StatusText);
        });

        Assert.Equal(new uint[] { 111111, 222222, 333333 }, sounds.Select(s => s.FileId));
        // Each size is 44 + 2 × 48000 × seconds.
        Assert.Equal(new uint[] { 192044, 432044, 696044 }, sounds.Select(s => s.FileSize));
        Assert.Equal(new[] { "0:02.0", "0:04.5", "0:07.2" }, sounds.Select(s => s.DurationFormatted)); // were 0:00.0
        Assert.Equal("Loaded 3 sounds • 0 named", status); // stayed "Loaded 3 sounds — resolving names..."
    }

    /// <summary>Opens each package in turn on a new view model, running between them what the
    /// caller passes (the view model, after each load has resolved its names).</summary>
    static Task<T> OpenInTurn<T>(Func<MainViewModel, T> after, params string[] packages) => OnUiThread(async () =>
    {
        using var vm = new MainViewModel();
        await GamepadTitantronTests.Until(() => !vm.StatusText.StartsWith("Scanning"));
        // With no packages this returns default; otherwise it returns the result for the last
        // package.
        T result = default!;
        foreach (var package in packages)
        {
            await vm.OpenFromArgsAsync(["--open", package]);
            await GamepadTitantronTests.Until(() => !vm.StatusText.Contains("resolving"));
            result = after(vm);
        }
        return result;
    });

    [Fact]
    public async Task OpenPckInTwoFolders_PickingACategoryShowsOnlyItsSounds_AllShowsEverySound()
    {
        // Folders 0 and 1 come out as Category_0 with two sounds and Category_1 with one.
        var pck = PckV1(Path.Combine(_dir, "folders.pck"), (11, 0), (12, 0), (21, 1));
        var (categories, picked, all) = await OpenInTurn(vm =>
        {
            var categories = vm.Categories.Select(c => c.ToString()).ToList();
            vm.SelectCategoryCommand.Execute("Category_1");
            var picked = vm.Sounds.Select(s => s.FileId).ToList();
            vm.SelectCategoryCommand.Execute("All");
            return (categories, picked, vm.Sounds.Select(s => s.FileId).ToList());
        }, pck);

        Assert.Equal(new[] { "All (3)", "Category_0 (2)", "Category_1 (1)" }, categories); // was empty
        Assert.Equal(new uint[] { 21 }, picked); // was every sound
        Assert.Equal(new uint[] { 11, 12, 21 }, all);
    }

    [Fact]
    public async Task OpenPckAfterPickingAnotherFilesCategory_ListsItsOwnCategoriesAndEverySound()
    {
        var first = PckV1(Path.Combine(_dir, "folders.pck"), (11, 0), (21, 1));
        var second = Pck(Path.Combine(_dir, "three.pck"), (1, 0.5), (2, 0.5), (3, 0.5));
        var (categories, sounds, afterSearch) = await OpenInTurn(vm =>
        {
            var (categories, sounds) = (vm.Categories.Select(c => c.ToString()).ToList(), vm.Sounds.Select(s => s.FileId).ToList());
            // Setting and then clearing the search reapplies the filter. That is where a category
            // kept from the first file would drop sounds.
            vm.SearchText = "2";
            vm.SearchText = "";
            var afterSearch = vm.Sounds.Select(s => s.FileId).ToList();
            vm.SelectCategoryCommand.Execute("Category_1"); // before the next file opens
            return (categories, sounds, afterSearch);
        }, first, second);

        Assert.Equal(new[] { "All (3)" }, categories); // a PCK load built none
        Assert.Equal(new uint[] { 1, 2, 3 }, sounds);
        Assert.Equal(new uint[] { 1, 2, 3 }, afterSearch); // the first file's category filtered it
    }

    [Fact]
    public async Task OpenFileThatIsNoPackage_GivesTheProgramsError()
    {
        var file = Path.Combine(_dir, "notes.pck");
        // This is 400 bytes of text with no AKPK magic.
        File.WriteAllText(file, string.Concat(Enumerable.Repeat("not a sound package\n", 20)));
        using var vm = new MainViewModel();

        await vm.OpenFromArgsAsync(["--open", file]);

        Assert.Equal("Error: Could not read file. It may not be a supported format.", vm.StatusText);
        Assert.Empty(vm.Sounds);
    }

    [Fact]
    public async Task PlayPauseSeekAndEnd_PlayerShowsThePosition()
    {
        var pck = Pck(Path.Combine(_dir, "play.pck"), (1, 1.0), (2, 1.0));
        using var vm = new MainViewModel();
        await vm.OpenFromArgsAsync(["--open", pck, "--slot", "1"]);

        await vm.PlaySelectedCommand.ExecuteAsync(null);
        // Playback is still under a second in, so the position reads 00:00.
        await Task.Delay(300);
        Assert.True(vm.IsPlaying);
        Assert.Equal("00:00 / 00:01", vm.PositionText);
        vm.PlayPauseCommand.Execute(null);
        var held = vm.CurrentPosition;
        await Task.Delay(200);
        Assert.True(vm.IsPaused);
        Assert.Equal(held, vm.CurrentPosition);

        // This is half of the one-second sound, so the resume that follows plays from 0.5 s.
        vm.ProgressPercent = 50; // the position slider
        vm.PlayPauseCommand.Execute(null);
        await Task.Delay(150);
        Assert.InRange(vm.CurrentPosition.TotalSeconds, 0.5, 0.9);
        // Waits up to 2 s for the remaining half second to play out.
        for (int i = 0; i < 40 && vm.IsPlaying; i++) await Task.Delay(50);
        Assert.False(vm.IsPlaying); // ended after the remaining half second
    }

    [Fact]
    public async Task DroppingAPckOnTheMainWindow_ListsItsSounds()
    {
        var pck = Pck(Path.Combine(_dir, "drop.pck"), (5, 0.5), (6, 0.5), (7, 0.5));
        var ids = await OnUiThread(async () =>
        {
            var vm = new MainViewModel();
            var window = new MainWindow { DataContext = vm };
            window.Show();
            // Waits up to 10 s.
            for (int i = 0; i < 200 && !vm.VgmStreamAvailable; i++) await Task.Delay(50); // start-up tool detection
            var data = new DataObject();
            data.Set(DataFormats.Files, new[] { await window.StorageProvider.TryGetFileFromPathAsync(pck) });
            // The three steps go in the order a real drag sends them.
            foreach (var step in new[] { RawDragEventType.DragEnter, RawDragEventType.DragOver, RawDragEventType.Drop })
                window.DragDrop(new Point(600, 300), step, data, DragDropEffects.Copy);
            // Waits up to 5 s for the load.
            for (int i = 0; i < 100 && vm.Sounds.Count < 3; i++) await Task.Delay(50);
            window.Close();
            return vm.Sounds.Select(s => s.FileId).ToList();
        });

        Assert.Equal(new uint[] { 5, 6, 7 }, ids);
    }

    [Fact]
    public async Task SteamBrowser_ListsTheGameOfTheSteamPathSettingAndReturnsTheClickedPck()
    {
        var (steam, sfx1, sfx2) = SteamLibrary();
        var saved = AppSettingsService.Current.SteamPath;
        // The setting is process-wide, so the finally block puts the previous value back.
        AppSettingsService.Current.SteamPath = steam;
        try
        {
            var (tiles, picked) = await OnUiThread(async () =>
            {
                var owner = new Window();
                owner.Show();
                var browser = new SteamBrowserWindow();
                // This is not awaited yet, so the dialog stays open while its tiles are read and
                // clicked. The task completes with the clicked PCK.
                var result = browser.ShowDialog<string?>(owner);
                // The PCK tiles are the buttons whose Tag is a path string.
                var buttons = browser.GetLogicalDescendants().OfType<Button>().Where(b => b.Tag is string).ToList();
                // The last tile is sfx_2.pck.
                buttons.Last().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                return (buttons.Select(b => (string)b.Tag!).ToList(), await result);
            });

            Assert.Equal(new[] { sfx1, sfx2 }, tiles);
            Assert.Equal(sfx2, picked);
        }
        finally { AppSettingsService.Current.SteamPath = saved; }
    }

    [Fact]
    public async Task IndexingTheGame_SearchFindsASoundOfTheSecondPck_LeavingGoesBackToTheOpenFile()
    {
        var (steam, _, sfx2) = SteamLibrary();
        var settings = AppSettingsService.Current;
        // Both settings are global; they are saved here and restored in the finally block.
        var saved = (settings.SteamPath, settings.IndexCacheEnabled);
        try
        {
            var open = Pck(Path.Combine(_dir, "vo.pck"), (8001, 0.25));
            var (found, indexing, left) = await OnUiThread(async () =>
            {
                using var vm = new MainViewModel();
                await vm.OpenFromArgsAsync(["--open", open]);
                (settings.SteamPath, settings.IndexCacheEnabled) = (steam, false);
                // Only one manifest exists, so Single fails if the scan finds the game twice or
                // not at all.
                vm.SelectedGame = Assert.Single(new SteamGameService().ScanForGames()); // what start-up does
                // Held on the UI thread, so the progress texts stay queued until the run is over.
                vm.IndexAllGamePcksCommand.ExecuteAsync(null).Wait();
                // Runs the queued progress updates so the last status text is in place before it
                // is read.
                Dispatcher.UIThread.RunJobs();
                // This matches 987654321 by part of its id, and no other sound in either PCK
                // contains these digits.
                vm.SearchText = "987654";
                var found = vm.Sounds.Select(s => (s.FileId, s.SourceFilePath)).ToList();
                // Leaving the indexed view brings back the list of vo.pck, which was opened before
                // the settings changed.
                vm.ExitMultiFileModeCommand.Execute(null);
                return (found, vm.IndexingStatusText, vm.Sounds.Select(s => s.FileId).ToList());
            });

            Assert.Equal(new[] { (987654321u, (string?)sfx2) }, found);
            Assert.Equal(new uint[] { 8001 }, left);
            Assert.Equal("", indexing); // stayed "Indexing 2/2 PCK files..."
        }
        finally { (settings.SteamPath, settings.IndexCacheEnabled) = saved; }
    }
}
