using SoundFactory.ViewModels;
using Xunit;

namespace SoundFactory.Tests;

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

        vm.NavigateToCommand.Execute("settings");
        Assert.True(vm.IsBrowserActive);
    }

    [Fact]
    public async Task OpenArgument_LoadsTheFileAtStart()
    {
        using var vm = new MainViewModel();
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wem");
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
    public async Task NoOpenArgument_LoadsNothing()
    {
        using var vm = new MainViewModel();

        await vm.OpenFromArgsAsync(["--slot", "3"]);

        Assert.Equal("", vm.CurrentFilePath);
    }
}
