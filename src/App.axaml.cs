/*
 * Starts the Avalonia desktop app. It loads the XAML, prepares the FNV hash lookup used by the
 * music pack service, then creates the main window with a new view model and passes it the
 * command-line arguments.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace SoundFactory;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Pre-warm FNV-1 hash lookup dictionary for faster event hash lookups
        Services.CustomMusicPckService.PrewarmFnvLookup();
        
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var vm = new ViewModels.MainViewModel();
            desktop.MainWindow = new Views.MainWindow
            {
                DataContext = vm,
            };
            // The task is discarded rather than awaited, so startup finishes while the arguments
            // are still being opened.
            _ = vm.OpenFromArgsAsync(desktop.Args);
        }

        base.OnFrameworkInitializationCompleted();
    }
}
