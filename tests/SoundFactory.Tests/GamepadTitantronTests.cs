using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using SoundFactory.Services;
using SoundFactory.ViewModels;
using SoundFactory.Views;
using SoundFactory.Views.Controls;
using Xunit;

namespace SoundFactory.Tests;

/// <summary>
/// Gamepad (stubs/xinput stand-in, built by .ci/run into LD_LIBRARY_PATH) and Titantron
/// (stubs/yt-dlp stand-in, copied here to where YouTubeLookupService looks).
/// Main windows here and in BrowseTests poll the same stand-in controller, so they run one at a time.
/// </summary>
[Collection("Browse")]
public class GamepadTitantronTests
{
    /// <summary>
    /// Environment.SetEnvironmentVariable only changes .NET's own copy of the environment on Unix.
    /// The native gamepad library reads the real process environment, so the state-file path has to
    /// be set through libc.
    /// </summary>
    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetNativeEnv(string name, string value, int overwrite);

    [Fact]
    public void RadialMenu_StickAngleHighlightsTheItemAndConfirmRaisesIt()
    {
        var menu = new RadialMenuControl();
        var ids = new[] { "play", "stop", "replace", "export", "extract", "copyid", "view_toggle", "index_all" };
        menu.SetItems(ids.Select(id => new RadialMenuItem("", id, id, true)).ToList());
        menu.IsOpen = true;
        RadialMenuItem? selected = null;
        menu.ItemSelected += item => selected = item;

        // With eight items each slice is 360 / 8 = 45 degrees. 100 degrees falls in the 90-degree
        // slice, which is index 2 ("replace").
        menu.SetHighlightFromAngle(100); // right, a little down: the third item clockwise from the top
        menu.ConfirmSelection();

        // Confirming closes the menu but leaves the highlight where it was.
        Assert.Equal(2, menu.HighlightedIndex);
        Assert.Equal("replace", selected?.ActionId);
        Assert.False(menu.IsOpen);
    }

    [Fact]
    public async Task Gamepad_ReportsTheControllerAndADpadPress()
    {
        // A fresh file name per run, so this test never reads state that another test left behind.
        var state = Path.Combine(Path.GetTempPath(), $"sf-pad-{Guid.NewGuid():N}.txt");
        File.WriteAllText(state, "connected=1\nbuttons=0\n");
        SetNativeEnv("SF_GAMEPAD_STATE", state, 1);
        // Continuations run asynchronously, so the awaiting test never resumes on the service's
        // polling thread inside the event handler.
        var connected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var pressed = new TaskCompletionSource<GamepadButton>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var pad = new GamepadService();
        // The events can fire on every change. TrySetResult keeps the first value and ignores the
        // rest.
        pad.ConnectionChanged += c => connected.TrySetResult(c);
        pad.ButtonPressed += b => pressed.TrySetResult(b);
        try
        {
            pad.Start();
            Assert.True(await connected.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal("XInput", pad.ActiveBackendName);

            // Write to a side file and then replace in one move, so the poller never reads a
            // half-written state.
            File.WriteAllText(state + ".new", $"connected=1\nbuttons={GamepadService.DPAD_DOWN}\n");
            File.Move(state + ".new", state, true);
            Assert.Equal(GamepadButton.DPadDown, await pressed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }
        finally { File.Delete(state); }
    }

    /// <summary>Puts the yt-dlp stand-in at &lt;app&gt;/yt-dlp/yt-dlp and gives it a folder with one video.</summary>
    private static string SetUpYtDlp()
    {
        var dir = AppContext.BaseDirectory;
        // Walks up from the test output folder. Reaching the root, where GetDirectoryName returns
        // null, throws instead of looping forever.
        while (!File.Exists(Path.Combine(dir, "stubs", "yt-dlp", "yt-dlp")))
            dir = Path.GetDirectoryName(dir) ?? throw new FileNotFoundException("stubs/yt-dlp/yt-dlp");
        var target = Path.Combine(AppContext.BaseDirectory, "yt-dlp", "yt-dlp");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(Path.Combine(dir, "stubs", "yt-dlp", "yt-dlp"), target, true);
        // The service starts this file as a process, so the owner needs the execute bit.
        File.SetUnixFileMode(target, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var videos = Directory.CreateTempSubdirectory("sf-videos").FullName;
        File.WriteAllText(Path.Combine(videos, "Alpha Beta Entrance Video.mp4"), "alpha video");
        File.WriteAllText(Path.Combine(videos, "Gamma Live Concert.mp4"), "gamma video");
        Environment.SetEnvironmentVariable("SF_YTDLP_VIDEOS", videos);
        return videos;
    }

    [Fact]
    public async Task YouTubeLookup_FindsTheVideoByTitleAndMissesOtherNames()
    {
        var videos = SetUpYtDlp();
        var lookup = new YouTubeLookupService();

        // "Alpha - Beta" has to match "Alpha Beta Entrance Video". "Zeta - Omega" has no file, so
        // it must come back null.
        var found = await lookup.LookupAsync(1, "Alpha - Beta");
        var missing = await lookup.LookupAsync(2, "Zeta - Omega");

        Assert.True(lookup.IsAvailable);
        Assert.Equal("Alpha Beta Entrance Video", found?.Title);
        // StreamUrl is a file URI pointing at the local video.
        Assert.Equal(Path.Combine(videos, "Alpha Beta Entrance Video.mp4"), new Uri(found!.StreamUrl).LocalPath);
        Assert.Null(missing);
    }

    [Fact]
    public async Task YouTubeLookup_FindsTheVideoWithYtDlpOnlyOnThePath()
    {
        SetUpYtDlp();
        var bundled = Path.Combine(AppContext.BaseDirectory, "yt-dlp", "yt-dlp");
        var onPath = Directory.CreateTempSubdirectory("sf-path").FullName;
        // Moving the bundled copy away leaves the PATH search as the only way to find yt-dlp.
        File.Move(bundled, Path.Combine(onPath, "yt-dlp"));
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepended, so this copy wins over any other yt-dlp already on PATH.
        Environment.SetEnvironmentVariable("PATH", onPath + Path.PathSeparator + path);
        try
        {
            var lookup = new YouTubeLookupService();
            var found = await lookup.LookupAsync(1, "Alpha - Beta");

            Assert.True(lookup.IsAvailable);
            Assert.Equal("Alpha Beta Entrance Video", found?.Title);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            // Puts the bundled copy back, overwriting, so later tests still find it next to the
            // app.
            File.Move(Path.Combine(onPath, "yt-dlp"), bundled, true);
        }
    }

    [Fact]
    public async Task Titantron_PlaysTheLookedUpVideo()
    {
        var videos = SetUpYtDlp();
        // Overwrites the text placeholder with a real 2-second 160x120 clip, so the player has
        // frames to decode.
        var ffmpeg = System.Diagnostics.Process.Start("ffmpeg", ["-v", "error", "-y", "-f", "lavfi", "-i",
            "testsrc=size=160x120:rate=10", "-t", "2", "-pix_fmt", "yuv420p", Path.Combine(videos, "Alpha Beta Entrance Video.mp4")]);
        await ffmpeg.WaitForExitAsync();
        var video = await new YouTubeLookupService().LookupAsync(3, "Alpha - Beta");
        using var titantron = new TitantronService();
        Assert.True(titantron.Initialize());
        // Frames go to memory instead of the window's VideoView.
        var frame = Marshal.AllocHGlobal(160 * 120 * 4);
        int frames = 0;
        titantron.MediaPlayer!.SetVideoFormat("RV32", 160, 120, 160 * 4);
        // The lock callback hands the player the buffer, and the display callback counts frames.
        // The counter is interlocked because the player calls it from its own thread.
        titantron.MediaPlayer.SetVideoCallbacks((_, planes) => { Marshal.WriteIntPtr(planes, frame); return IntPtr.Zero; },
            null, (_, _) => Interlocked.Increment(ref frames));

        titantron.Play(video!.StreamUrl);
        // Waits at most 100 * 100 ms = 10 s for the first frame.
        for (int i = 0; i < 100 && frames == 0; i++) await Task.Delay(100);

        Assert.True(frames > 0);
    }

    [Fact]
    public async Task TitantronCache_CachesBundlesClearsAndImports()
    {
        SetUpYtDlp();
        var lookup = new YouTubeLookupService();
        var video = await lookup.LookupAsync(7, "Alpha - Beta");
        var cache = new TitantronCacheService();
        // Emptying the cache first means only this CacheVideoAsync call can make the file appear.
        cache.ClearAll();
        var bundle = Path.Combine(Path.GetTempPath(), $"sf-titantrons-{Guid.NewGuid():N}.zip");
        try
        {
            await cache.CacheVideoAsync(7, video!, lookup.ExecutablePath!);
            Assert.Equal("alpha video", File.ReadAllText(cache.GetCachedPath(7)!));

            Assert.Equal(bundle, await cache.BuildBundleAsync(bundle));
            cache.ClearAll();
            Assert.Null(cache.GetCachedPath(7));

            // The bundle holds exactly the one video cached above.
            Assert.Equal(1, await cache.ImportBundleAsync(bundle));
            Assert.Equal("alpha video", File.ReadAllText(cache.GetCachedPath(7)!));
            Assert.Equal(video!.VideoId, cache.GetCachedEntry(7)?.VideoId);
        }
        finally { File.Delete(bundle); }
    }

    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own state file.
    /// </summary>
    private readonly string _pad = Path.Combine(Path.GetTempPath(), $"sf-pad-{Guid.NewGuid():N}.txt");

    /// <summary>Sets the connected stand-in controller's state ("buttons=2 lx=-32767") and waits a few polls.</summary>
    private async Task Pad(string state = "")
    {
        // Spaces become newlines, one key=value per line. An empty state leaves only connected=1,
        // with no buttons and the sticks centred.
        File.WriteAllText(_pad + ".new", "connected=1\n" + state.Replace(' ', '\n') + "\n");
        File.Move(_pad + ".new", _pad, true);
        await Task.Delay(200);
    }

    private async Task Press(ushort button)
    {
        await Pad($"buttons={button}");
        // Releasing after each press means two Press calls with the same button count as two
        // presses, which the D-pad test relies on.
        await Pad();
    }

    internal static async Task<bool> Until(Func<bool> condition)
    {
        // Waits at most 60 * 50 ms = 3 s. It returns the final check, so a timeout yields false
        // instead of throwing.
        for (int i = 0; i < 60 && !condition(); i++) await Task.Delay(50);
        return condition();
    }

    /// <summary>Runs body on the shown main window with a three-sound PCK open, its first sound
    /// selected, and the stand-in controller connected.</summary>
    private async Task<T> OnMainWindow<T>(Func<MainWindow, MainViewModel, Task<T>> body)
    {
        // FileIds 1, 2 and 3, so row n holds FileId n + 1.
        var pck = BrowseTests.Pck(Path.Combine(Directory.CreateTempSubdirectory("sf-pad").FullName, "sfx.pck"), (1, 0.5), (2, 0.5), (3, 0.5));
        // The controller starts disconnected. Pad in the body connects it, and Until waits for the
        // view model to notice.
        File.WriteAllText(_pad, "connected=0\n");
        SetNativeEnv("SF_GAMEPAD_STATE", _pad, 1);
        return await BrowseTests.OnUiThread(async () =>
        {
            var vm = new MainViewModel();
            var window = new MainWindow { DataContext = vm };
            window.Show();
            try
            {
                await vm.OpenFromArgsAsync(["--open", pck]);
                vm.SelectedSound = vm.Sounds[0];
                await Pad();
                Assert.True(await Until(() => vm.IsGamepadConnected));
                return await body(window, vm);
            }
            finally { window.Close(); File.Delete(_pad); }
        });
    }

    [Fact]
    public async Task MainWindow_ShowsTheXboxControllerTheStandInReports_AndNoneWithoutOne()
    {
        var (with, without) = await OnMainWindow(async (window, vm) =>
        {
            bool Shown() => window.GetVisualDescendants().OfType<TextBlock>()
                .Any(t => t.Text == "Xbox controller" && t.IsEffectivelyVisible);
            var with = Shown();
            File.WriteAllText(_pad, "connected=0\n");
            await Until(() => !vm.IsGamepadConnected);
            return (with, Shown());
        });

        Assert.True(with);
        Assert.False(without);
    }

    [Fact]
    public async Task TitantronVideo_ShowsOverTheSoundListOnly()
    {
        var (onList, onConverter) = await OnMainWindow((window, vm) =>
        {
            bool Shown() => window.GetVisualDescendants().OfType<LibVLCSharp.Avalonia.VideoView>().Single().IsEffectivelyVisible;
            vm.IsTitantronVisible = true;
            var onList = Shown();
            vm.NavigateToCommand.Execute("converter");
            return Task.FromResult((onList, Shown()));
        });

        Assert.True(onList);
        Assert.False(onConverter); // covered the converter's Cancel and Apply & Replace
    }

    [Fact]
    public async Task DpadDownTwice_MovesTwoRows_AndAPlaysThatSound()
    {
        var (row, playing) = await OnMainWindow(async (window, vm) =>
        {
            await Press(GamepadService.DPAD_DOWN);
            await Press(GamepadService.DPAD_DOWN);
            var row = vm.Sounds.IndexOf(vm.SelectedSound!);
            await Press(GamepadService.A_BUTTON);
            await Until(() => vm.IsPlaying);
            // Two rows down from row 0 is row 2, which holds FileId 3.
            return (row, vm.Sounds.SingleOrDefault(s => s.IsPlaying)?.FileId);
        });

        Assert.Equal(2, row);
        Assert.Equal(3u, playing);
    }

    [Fact]
    public async Task RadialMenuButton_OpensIt_AndAStickDirectionPicksTheItemThatARuns()
    {
        var (opened, picked, tiles) = await OnMainWindow(async (window, vm) =>
        {
            var menu = window.FindControl<RadialMenuControl>("RadialMenu")!;
            await Press(GamepadService.BACK);
            var opened = await Until(() => vm.IsRadialMenuOpen);
            // With eight items, full left is 270 degrees, which is slice 6 * 45. That is index 6,
            // "View".
            await Pad("lx=-32767"); // left: "View"
            var picked = await Until(() => menu.HighlightedIndex == 6);
            // The stick is centred before A, and the highlight has to stay on View.
            await Pad();
            await Press(GamepadService.A_BUTTON);
            return (opened, picked, await Until(() => vm.IsTileView));
        });

        Assert.True(opened);
        Assert.True(picked);
        Assert.True(tiles);
    }

    [Fact]
    public async Task LeftStick_MovesTheVirtualCursor_WhereAClicks()
    {
        var (first, second) = await OnMainWindow(async (window, vm) =>
        {
            var clicks = new List<Avalonia.Point>();
            // Tunnel routing with handledEventsToo records every click, even one a control marks
            // as handled.
            window.AddHandler(InputElement.PointerPressedEvent, (_, e) => clicks.Add(e.GetPosition(window)),
                RoutingStrategies.Tunnel, handledEventsToo: true);
            await Press(GamepadService.LEFT_THUMB); // cursor on
            await Press(GamepadService.A_BUTTON);
            // The stick is held right for one Pad interval, about 200 ms, so the cursor moves only
            // horizontally.
            await Pad("lx=32767");
            await Pad();
            await Press(GamepadService.A_BUTTON);
            return (clicks[0], clicks[^1]);
        });

        Assert.InRange(second.X - first.X, 60, 1000);
        // Precision 1 compares the Y values rounded to one decimal place.
        Assert.Equal(first.Y, second.Y, 1);
    }

    /// <summary>A music PCK open, its two sounds named (as Save Label does) after a video and after nothing.</summary>
    private static async Task<MainViewModel> MusicVm()
    {
        var pck = BrowseTests.Pck(Path.Combine(Directory.CreateTempSubdirectory("sf-music").FullName, "music_test.pck"), (4242001, 0.5), (4242002, 0.5));
        var vm = new MainViewModel();
        await vm.OpenFromArgsAsync(["--open", pck]);
        string[] names = ["Alpha - Beta", "Zeta - Omega"];
        for (int i = 0; i < names.Length; i++)
        {
            vm.SelectedSound = vm.Sounds[i];
            vm.LabelNewName = names[i];
            vm.SaveLabelCommand.Execute(null);
        }
        return vm;
    }

    private static async Task WaitForVideo(MainViewModel vm)
    {
        // Waits at most 100 * 50 ms = 5 s for the video to appear.
        for (int i = 0; i < 100 && !vm.IsTitantronVisible; i++) await Task.Delay(50);
    }

    [Fact]
    public async Task PlayingANamedMusicTrack_ShowsItsVideo_AndATrackWithNoMatchShowsNone()
    {
        SetUpYtDlp();
        var settings = AppSettingsService.Current;
        // AppSettingsService.Current is shared by every test, so the settings are saved here and
        // restored in finally.
        var saved = (settings.TitantronEnabled, settings.TitantronAutoCache);
        (settings.TitantronEnabled, settings.TitantronAutoCache) = (true, false);
        try
        {
            using var vm = await MusicVm();

            await vm.PlaySoundCommand.ExecuteAsync(vm.Sounds[0]);
            await WaitForVideo(vm);
            var (shown, title) = (vm.IsTitantronVisible, vm.TitantronTitle);
            vm.StopCommand.Execute(null);
            await vm.PlaySoundCommand.ExecuteAsync(vm.Sounds[1]);
            // The absence of a video can't be waited for, so a fixed 2 s wait gives a late lookup
            // time to show one wrongly.
            await Task.Delay(2000);

            Assert.True(shown);
            Assert.Equal("Alpha Beta Entrance Video", title);
            Assert.False(vm.IsTitantronVisible);
        }
        finally { (settings.TitantronEnabled, settings.TitantronAutoCache) = saved; }
    }

    [Fact]
    public async Task CacheNow_PutsTheShownVideoInTheCache_AndBundleReportsItsSize()
    {
        SetUpYtDlp();
        var settings = AppSettingsService.Current;
        var saved = (settings.TitantronEnabled, settings.TitantronAutoCache, settings.DefaultOutputFolder);
        var outDir = Directory.CreateTempSubdirectory("sf-bundle").FullName;
        (settings.TitantronEnabled, settings.TitantronAutoCache, settings.DefaultOutputFolder) = (true, false, outDir);
        try
        {
            using var vm = await MusicVm();
            // Clearing first means IsTitantronCached proves that CacheNow, not an earlier run,
            // cached the video.
            vm.ClearTitantronCacheCommand.Execute(null);
            await vm.PlaySoundCommand.ExecuteAsync(vm.Sounds[0]);
            await WaitForVideo(vm);

            await vm.CacheTitantronNowCommand.ExecuteAsync(null);
            // On the UI thread, as the settings page runs it: the progress texts are posted there before the result.
            var status = await BrowseTests.OnUiThread(async () =>
            {
                await vm.BundleTitantronsCommand.ExecuteAsync(null);
                return vm.TitantronCacheStatus;
            });

            Assert.True(vm.IsTitantronCached);
            Assert.Equal("alpha video", File.ReadAllText(new TitantronCacheService().GetCachedPath(4242001)!));
            // The cached file is 11 bytes, which rounds down to 0MB.
            Assert.Equal("Bundle saved: Titantrons.zip (0MB, 1 videos)", status);
            Assert.True(File.Exists(Path.Combine(outDir, "Titantrons.zip")));
        }
        finally { (settings.TitantronEnabled, settings.TitantronAutoCache, settings.DefaultOutputFolder) = saved; }
    }
}
