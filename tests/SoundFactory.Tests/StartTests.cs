/*
 * Checks how MainViewModel starts: it opens on the browser page, returns there when the current
 * page is chosen again, and loads a file or a pack slot from --open and --slot arguments. The last
 * test shows MainWindow headlessly on the UI thread, runs the Wwise detection command, and checks
 * that the status text is both well formed and visible.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SoundFactory.ViewModels;
using SoundFactory.Views;
using Xunit;

namespace SoundFactory.Tests;

[Collection("Browse")] // its headless window runs alone
public class StartTests
{
    [Fact]
    public void StartsOnBrowser_NavigatingToTheSamePageTwiceReturnsToBrowser()
    {
        using var vm = new MainViewModel();
        Assert.True(vm.IsBrowserActive);

        vm.NavigateToCommand.Execute("settings");
        Assert.True(vm.IsSettingsActive);
        Assert.False(vm.IsBrowserActive);

        // Choosing the page that is already shown toggles back to the browser.
        vm.NavigateToCommand.Execute("settings");
        Assert.True(vm.IsBrowserActive);
    }

    [Fact]
    public async Task OpenArgument_LoadsTheFileAtStart()
    {
        using var vm = new MainViewModel();
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wem");
        // 64 zero bytes are enough to open as a plain file; SelectedSound stays null, so --slot 3
        // selects nothing here.
        File.WriteAllBytes(file, new byte[64]);
        try
        {
            await vm.OpenFromArgsAsync(["--open", file, "--slot", "3"]);

            Assert.Equal(file, vm.CurrentFilePath);
            Assert.Null(vm.SelectedSound);
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public async Task OpenAndSlotArguments_SelectThatSlotOfThePack()
    {
        // Two-slot AKPK (as CakeMusicApi.LaunchEditor's caller has); slot N = entry N of the table.
        var wem = new byte[200];
        "RIFF"u8.CopyTo(wem);
        "WAVEfmt "u8.CopyTo(wem.AsSpan(8));
        var w = new BinaryWriter(new MemoryStream());
        w.Write("AKPK"u8); w.Write(88); w.Write(2); w.Write(0); w.Write(16); w.Write(0); w.Write(0L); w.Write(16); w.Write(0); w.Write(0L); w.Write(0); w.Write(2);
        // The entry ids are 1080000000 and 1080000001, so --slot 1 must select the second entry.
        for (uint i = 0; i < 2; i++) { w.Write(1080000000 + i); w.Write(256); w.Write(wem.Length); w.Write(i + 1); w.Write(0); }
        for (int i = 1; i <= 2; i++) { w.BaseStream.Position = 256 * i; w.Write(wem); }
        // Copies of the 200-byte wem sit at 256 and 512; the last one ends at 712, and SetLength
        // pads the file to 768.
        w.BaseStream.SetLength(768);
        var pck = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pck");
        File.WriteAllBytes(pck, ((MemoryStream)w.BaseStream).ToArray());
        using var vm = new MainViewModel();
        try
        {
            await vm.OpenFromArgsAsync(["--open", pck, "--slot", "1"]);

            Assert.Equal(2, vm.Sounds.Count);
            Assert.Equal(1080000001u, vm.SelectedSound?.FileId);
        }
        finally { File.Delete(pck); }
    }

    [Fact]
    public async Task NoOpenArgument_LoadsNothing()
    {
        using var vm = new MainViewModel();

        await vm.OpenFromArgsAsync(["--slot", "3"]);

        // Without --open nothing loads, and the path stays empty.
        Assert.Equal("", vm.CurrentFilePath);
    }

    [Fact]
    public async Task DetectWwise_ShowsTheFoundVersionInTheStatusBar()
    {
        var (status, shown) = await BrowseTests.OnUiThread(() =>
        {
            using var vm = new MainViewModel();
            var window = new MainWindow { DataContext = vm };
            window.Show();
            vm.DetectWwiseCommand.Execute(null);
            // RunJobs drains queued dispatcher work, so the status binding has updated before the
            // visual tree is searched.
            Dispatcher.UIThread.RunJobs();
            // Matching text alone is not enough; the TextBlock must also be effectively visible.
            var shown = window.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == vm.WwiseStatus && t.IsEffectivelyVisible);
            window.Close();
            return Task.FromResult((vm.WwiseStatus, shown));
        });

        Assert.Matches(@"^Wwise \S+ detected$", status); // the stand-in under ~/Audiokinetic
        Assert.True(shown);
    }
}
