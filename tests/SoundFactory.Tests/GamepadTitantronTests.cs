using System.Runtime.InteropServices;
using SoundFactory.Services;
using SoundFactory.Views.Controls;
using Xunit;

namespace SoundFactory.Tests;

/// <summary>
/// Gamepad (stubs/xinput stand-in, built by .ci/run into LD_LIBRARY_PATH) and Titantron
/// (stubs/yt-dlp stand-in, copied here to where YouTubeLookupService looks).
/// </summary>
public class GamepadTitantronTests
{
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

        menu.SetHighlightFromAngle(100); // right, a little down: the third item clockwise from the top
        menu.ConfirmSelection();

        Assert.Equal(2, menu.HighlightedIndex);
        Assert.Equal("replace", selected?.ActionId);
        Assert.False(menu.IsOpen);
    }

    [Fact]
    public async Task Gamepad_ReportsTheControllerAndADpadPress()
    {
        var state = Path.Combine(Path.GetTempPath(), $"sf-pad-{Guid.NewGuid():N}.txt");
        File.WriteAllText(state, "connected=1\nbuttons=0\n");
        SetNativeEnv("SF_GAMEPAD_STATE", state, 1);
        var connected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var pressed = new TaskCompletionSource<GamepadButton>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var pad = new GamepadService();
        pad.ConnectionChanged += c => connected.TrySetResult(c);
        pad.ButtonPressed += b => pressed.TrySetResult(b);
        try
        {
            pad.Start();
            Assert.True(await connected.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal("XInput", pad.ActiveBackendName);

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
        while (!File.Exists(Path.Combine(dir, "stubs", "yt-dlp", "yt-dlp")))
            dir = Path.GetDirectoryName(dir) ?? throw new FileNotFoundException("stubs/yt-dlp/yt-dlp");
        var target = Path.Combine(AppContext.BaseDirectory, "yt-dlp", "yt-dlp");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(Path.Combine(dir, "stubs", "yt-dlp", "yt-dlp"), target, true);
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

        var found = await lookup.LookupAsync(1, "Alpha - Beta");
        var missing = await lookup.LookupAsync(2, "Zeta - Omega");

        Assert.True(lookup.IsAvailable);
        Assert.Equal("Alpha Beta Entrance Video", found?.Title);
        Assert.Equal(Path.Combine(videos, "Alpha Beta Entrance Video.mp4"), new Uri(found!.StreamUrl).LocalPath);
        Assert.Null(missing);
    }

    [Fact]
    public async Task Titantron_PlaysTheLookedUpVideo()
    {
        var videos = SetUpYtDlp();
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
        titantron.MediaPlayer.SetVideoCallbacks((_, planes) => { Marshal.WriteIntPtr(planes, frame); return IntPtr.Zero; },
            null, (_, _) => Interlocked.Increment(ref frames));

        titantron.Play(video!.StreamUrl);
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
        cache.ClearAll();
        var bundle = Path.Combine(Path.GetTempPath(), $"sf-titantrons-{Guid.NewGuid():N}.zip");
        try
        {
            await cache.CacheVideoAsync(7, video!, lookup.ExecutablePath!);
            Assert.Equal("alpha video", File.ReadAllText(cache.GetCachedPath(7)!));

            Assert.Equal(bundle, await cache.BuildBundleAsync(bundle));
            cache.ClearAll();
            Assert.Null(cache.GetCachedPath(7));

            Assert.Equal(1, await cache.ImportBundleAsync(bundle));
            Assert.Equal("alpha video", File.ReadAllText(cache.GetCachedPath(7)!));
            Assert.Equal(video!.VideoId, cache.GetCachedEntry(7)?.VideoId);
        }
        finally { File.Delete(bundle); }
    }
}
