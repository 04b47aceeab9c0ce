/*
 * Builds a settings window that finds the external tools the app runs (ffmpeg, vgmstream and the
 * Wwise authoring tools) and records the Steam, output and bake folders. The constructor first
 * applies saved settings through AppSettingsService.Current and then runs tool detection, so a
 * Wwise root that was already saved fills WwiseConsolePath and skips the slower auto-search. Each
 * probe writes its result to a public path property and mirrors it in a status ellipse and text.
 * Folder and file pickers overwrite those properties and persist each choice with
 * AppSettingsService.Update, so later detection prefers what the user picked.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SoundFactory.Services;
using Path = System.IO.Path;

namespace SoundFactory.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Set to every existing folder ScanWwiseFolder examines, so it names the found installation
    /// only while WwiseConsolePath is non-null; otherwise it holds the last folder scanned.
    /// </summary>
    public string? WwiseRootPath { get; private set; }
    /// <summary>
    /// A non-null value means a Wwise install was found: detection loops stop on it, the scan
    /// persists the root, and UpdateWwiseUI turns green.
    /// </summary>
    public string? WwiseConsolePath { get; private set; }
    /// <summary>
    /// Filled by the first packager whose name contains "Console"; other packager names go to
    /// FilePackagerAppPath, and neither is replaced once set until a caller nulls it.
    /// </summary>
    public string? FilePackagerConsolePath { get; private set; }
    public string? FilePackagerAppPath { get; private set; }
    public string? WwiseAppPath { get; private set; }
    /// <summary>
    /// Taken from the root folder's name, e.g. "Wwise 2025.1.0" loses "Wwise" and is trimmed to
    /// "2025.1.0"; a name without that prefix is used whole.
    /// </summary>
    public string? WwiseVersion { get; private set; }
    public string? FfmpegExePath { get; private set; }
    public string? VgmstreamExePath { get; private set; }
    public string? DefaultOutputFolder { get; private set; }

    /// <summary>
    /// Status colours: green for found or selected, red for a missing tool that is required, yellow
    /// for a missing optional one.
    /// </summary>
    private static readonly IBrush GreenBrush = new SolidColorBrush(Color.Parse("#4CAF50"));
    private static readonly IBrush RedBrush = new SolidColorBrush(Color.Parse("#F44336"));
    private static readonly IBrush YellowBrush = new SolidColorBrush(Color.Parse("#FFC107"));

    public SettingsWindow()
    {
        // Must run first, since every later FindControl lookup needs the named controls from the
        // markup.
        InitializeComponent(true);
        LoadSavedSettings();
        // Runs after loading so a Wwise path restored from settings is seen and auto-detection is
        // skipped.
        DetectAllTools();
    }

    private void LoadSavedSettings()
    {
        // A single snapshot of the saved settings is read for all sections below.
        var s = AppSettingsService.Current;
        
        // Wwise
        if (!string.IsNullOrEmpty(s.WwiseRootPath) && Directory.Exists(s.WwiseRootPath))
            ScanWwiseFolder(s.WwiseRootPath);

        // Output folder
        DefaultOutputFolder = s.DefaultOutputFolder;
        var outputBox = this.FindControl<TextBox>("OutputFolderText");
        if (outputBox != null && !string.IsNullOrEmpty(DefaultOutputFolder))
            outputBox.Text = DefaultOutputFolder;

        // Steam path
        var steamBox = this.FindControl<TextBox>("SteamFolderText");
        var steamGamesText = this.FindControl<TextBlock>("SteamGamesFound");
        // A saved Steam path is used only while the folder still exists; otherwise games are
        // auto-detected with no path set.
        if (!string.IsNullOrEmpty(s.SteamPath) && Directory.Exists(s.SteamPath))
        {
            steamBox.Text = s.SteamPath;
            ScanSteamGames(s.SteamPath);
        }
        else
        {
            // Auto-detect
            var steamService = new SteamGameService();
            var games = steamService.ScanForGames();
            // When auto-detection finds nothing the text is left as it was, unlike
            // AutoDetectSteam_Click, which writes a "not found" message.
            if (games.Count > 0)
            {
                var totalPcks = games.Sum(g => g.PckFiles.Count);
                steamGamesText.Text = $"✓ Auto-detected {games.Count} WWE 2K game(s) with {totalPcks} PCK files";
            }
        }

        // Bake folder
        var bakeBox = this.FindControl<TextBox>("BakeFolderText");
        // The saved bake path is shown even if the folder has since gone, but it is only scanned
        // when it exists.
        if (!string.IsNullOrEmpty(s.BakeFolderPath))
        {
            bakeBox.Text = s.BakeFolderPath;
            if (Directory.Exists(s.BakeFolderPath))
                ScanBakeFolder(s.BakeFolderPath);
        }
    }

    private void DetectAllTools()
    {
        // Each tool probe checks a user-selected path from settings before any automatic location.
        DetectFfmpeg();
        DetectVgmstream();
        
        // If Wwise wasn't loaded from settings, auto-detect
        if (WwiseConsolePath == null)
            DetectWwiseAuto();
        else
            UpdateWwiseUI();
    }

    /// <summary>
    /// Looks in order at the saved path, an "externals" folder beside the app, then each PATH
    /// directory; the first existing file wins and ends the search.
    /// </summary>
    private void DetectFfmpeg()
    {
        var statusIndicator = this.FindControl<Ellipse>("FfmpegStatus")!;
        var statusText = this.FindControl<TextBlock>("FfmpegStatusText")!;
        var pathText = this.FindControl<TextBlock>("FfmpegPath")!;

        // 0. A path the user picked earlier comes first
        var savedFf = AppSettingsService.Current.FfmpegPath;
        // A saved path whose file has vanished is skipped silently and left in settings, so
        // detection falls through to the automatic locations.
        if (!string.IsNullOrEmpty(savedFf) && File.Exists(savedFf))
        {
            FfmpegExePath = savedFf;
            statusIndicator.Fill = GreenBrush;
            statusText.Text = "Selected";
            pathText.Text = savedFf;
            return;
        }

        // 1. Check externals subfolder (PRIMARY location)
        var extFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "externals");
        // BaseDirectory is the application's own folder, not the current working directory.
        var localFf = Path.Combine(extFolder, "ffmpeg.exe");
        if (File.Exists(localFf))
        {
            FfmpegExePath = localFf;
            statusIndicator.Fill = GreenBrush;
            statusText.Text = "Found (externals)";
            pathText.Text = localFf;
            return;
        }

        // 2. Check PATH
        var pathEnv = Environment.GetEnvironmentVariable("PATH");
        if (pathEnv != null)
        {
            // PATH entries are tried in their listed order, so the earliest directory wins as in a
            // shell lookup; an empty entry combines to a bare "ffmpeg.exe" that resolves against
            // the working directory.
            foreach (var dir in pathEnv.Split(Path.PathSeparator))
            {
                var ffPath = Path.Combine(dir, "ffmpeg.exe");
                if (File.Exists(ffPath))
                {
                    FfmpegExePath = ffPath;
                    statusIndicator.Fill = GreenBrush;
                    statusText.Text = "Found (PATH)";
                    pathText.Text = ffPath;
                    return;
                }
            }
        }

        // 3. Not found - but this is OPTIONAL now since NAudio handles most formats
        FfmpegExePath = null;
        // Yellow rather than red because conversion can proceed without ffmpeg.
        statusIndicator.Fill = YellowBrush;
        statusText.Text = "Not found (optional)";
        pathText.Text = "NAudio handles most formats. FFmpeg only needed for edge cases.";
    }

    private void DetectVgmstream()
    {
        var statusIndicator = this.FindControl<Ellipse>("VgmstreamStatus")!;
        var statusText = this.FindControl<TextBlock>("VgmstreamStatusText")!;
        var pathText = this.FindControl<TextBlock>("VgmstreamPath")!;

        var savedVgm = AppSettingsService.Current.VgmstreamPath;
        if (!string.IsNullOrEmpty(savedVgm) && File.Exists(savedVgm))
        {
            VgmstreamExePath = savedVgm;
            statusIndicator.Fill = GreenBrush;
            statusText.Text = "Selected";
            pathText.Text = savedVgm;
            return;
        }

        var appDir = AppDomain.CurrentDomain.BaseDirectory;
        // Tried in order: a vgmstream subfolder of the app, the app folder itself, then a bare
        // name relative to the working directory.
        var possiblePaths = new[]
        {
            Path.Combine(appDir, "vgmstream", "vgmstream-cli.exe"),
            Path.Combine(appDir, "vgmstream-cli.exe"),
            "vgmstream-cli.exe",
        };

        foreach (var p in possiblePaths)
        {
            if (File.Exists(p))
            {
                // GetFullPath turns the relative third candidate into an absolute path, so the
                // stored and shown path does not depend on a later change of working directory.
                VgmstreamExePath = Path.GetFullPath(p);
                statusIndicator.Fill = GreenBrush;
                statusText.Text = "Found";
                pathText.Text = VgmstreamExePath;
                return;
            }
        }

        VgmstreamExePath = null;
        // Red, unlike ffmpeg, because WEM playback cannot work without vgmstream.
        statusIndicator.Fill = RedBrush;
        statusText.Text = "Not found";
        pathText.Text = "Required for WEM playback. Place in vgmstream folder.";
    }

    /// <summary>
    /// Tries the WWISEROOT environment variable first, then Wwise* folders on C:\, D:\ and both
    /// Program Files folders, stopping at the first folder that yields WwiseConsole.exe.
    /// </summary>
    private void DetectWwiseAuto()
    {
        var envRoot = Environment.GetEnvironmentVariable("WWISEROOT");
        if (!string.IsNullOrEmpty(envRoot) && Directory.Exists(envRoot))
        {
            ScanWwiseFolder(envRoot);
            // A WWISEROOT folder without the console falls through to the drive search instead of
            // ending detection.
            if (WwiseConsolePath != null) return;
        }

        var searchRoots = new System.Collections.Generic.List<string>
        {
            @"C:\",
            @"D:\",
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        };

        foreach (var testRoot in searchRoots)
        {
            // Skips roots that do not exist, such as a machine without a D: drive.
            if (!Directory.Exists(testRoot)) continue;
            
            // Each root has its own try so a folder that cannot be listed, e.g. access denied,
            // only skips that root and the search goes on.
            try
            {
                var audioKinetics = Path.Combine(testRoot, "Audiokinetic");
                if (Directory.Exists(audioKinetics))
                {
                    // Descending string order tries higher-named versions first, e.g. "Wwise
                    // 2025.1.0" before "Wwise 2024.1.0"; the comparison is by text, not by number.
                    foreach (var dir in Directory.GetDirectories(audioKinetics, "Wwise*").OrderByDescending(d => d))
                    {
                        ScanWwiseFolder(dir);
                        if (WwiseConsolePath != null) return;
                    }
                }

                // Also catches installs placed directly on a root, limited to the first five
                // matches after sorting.
                foreach (var dir in Directory.GetDirectories(testRoot, "Wwise*").OrderByDescending(d => d).Take(5))
                {
                    ScanWwiseFolder(dir);
                    if (WwiseConsolePath != null) return;
                }
            }
            catch { }
        }

        // Needed for the case where no folder was scanned at all, since only ScanWwiseFolder
        // otherwise refreshes the Wwise status to red.
        UpdateWwiseUI();
    }

    /// <summary>
    /// Probes the standard Authoring bin folders under a candidate root and fills the Wwise path
    /// properties; it only sets values and never resets them, so callers wanting a fresh result
    /// clear the properties first.
    /// </summary>
    private void ScanWwiseFolder(string wwiseRoot)
    {
        // A missing folder changes neither state nor UI.
        if (!Directory.Exists(wwiseRoot)) return;

        WwiseRootPath = wwiseRoot;

        var rootName = Path.GetFileName(wwiseRoot);
        WwiseVersion = rootName.StartsWith("Wwise") ? rootName.Replace("Wwise", "").Trim() : rootName;

        // Checked in order x64 Release, Win32 Release, then x64 Debug; the first with
        // WwiseConsole.exe ends the loop.
        var binPaths = new[]
        {
            Path.Combine(wwiseRoot, "Authoring", "x64", "Release", "bin"),
            Path.Combine(wwiseRoot, "Authoring", "Win32", "Release", "bin"),
            Path.Combine(wwiseRoot, "Authoring", "x64", "Debug", "bin"),
        };

        foreach (var binPath in binPaths)
        {
            if (!Directory.Exists(binPath)) continue;

            var wwiseConsole = Path.Combine(binPath, "WwiseConsole.exe");
            if (File.Exists(wwiseConsole))
                WwiseConsolePath = wwiseConsole;

            var wwiseApp = Path.Combine(binPath, "Wwise.exe");
            if (File.Exists(wwiseApp))
                WwiseAppPath = wwiseApp;

            // Order sets priority: FilePackager.App.exe is preferred over FilePackager.exe for the
            // app slot, and a bin folder's own files are checked before its Tools subfolder.
            var pkgNames = new[] { "FilePackager.Console.exe", "FilePackager.App.exe", "FilePackager.exe" };
            foreach (var pkgName in pkgNames)
            {
                var pkgPath = Path.Combine(binPath, pkgName);
                if (File.Exists(pkgPath))
                {
                    if (pkgName.Contains("Console"))
                    {
                        if (FilePackagerConsolePath == null) FilePackagerConsolePath = pkgPath;
                    }
                    else
                    {
                        if (FilePackagerAppPath == null) FilePackagerAppPath = pkgPath;
                    }
                }
            }

            // Packagers may sit one level deeper in a Tools folder; the null checks keep a match
            // already found in the bin folder.
            var toolsDir = Path.Combine(binPath, "Tools");
            if (Directory.Exists(toolsDir))
            {
                foreach (var pkgName in pkgNames)
                {
                    var pkgPath = Path.Combine(toolsDir, pkgName);
                    if (File.Exists(pkgPath))
                    {
                        if (pkgName.Contains("Console"))
                        {
                            if (FilePackagerConsolePath == null) FilePackagerConsolePath = pkgPath;
                        }
                        else
                        {
                            if (FilePackagerAppPath == null) FilePackagerAppPath = pkgPath;
                        }
                    }
                }
            }

            // Later bin folders are only examined while no console has been found in an earlier
            // one.
            if (WwiseConsolePath != null) break;
        }

        // Save Wwise path
        if (WwiseConsolePath != null)
        {
            // Persisting only on success means a failed scan never replaces a previously saved
            // working root.
            AppSettingsService.Update(s => s.WwiseRootPath = WwiseRootPath);
        }

        // Redrawn after every scan, so a multi-folder search updates the status as it goes.
        UpdateWwiseUI();
    }

    /// <summary>
    /// Shows green with version, root and per-tool rows when the console was found, otherwise red
    /// with a hint; all four controls are looked up on each call.
    /// </summary>
    private void UpdateWwiseUI()
    {
        var statusIndicator = this.FindControl<Ellipse>("WwiseStatus")!;
        var statusText = this.FindControl<TextBlock>("WwiseStatusText")!;
        var pathText = this.FindControl<TextBlock>("WwisePath")!;
        var detailsPanel = this.FindControl<StackPanel>("WwiseDetails")!;

        if (WwiseConsolePath != null)
        {
            statusIndicator.Fill = GreenBrush;
            statusText.Text = "Wwise " + WwiseVersion;
            pathText.Text = WwiseRootPath;

            if (detailsPanel != null)
            {
                // Cleared first because this method runs after every scan, and rows would
                // otherwise pile up.
                detailsPanel.Children.Clear();

                AddToolDetail(detailsPanel, "WwiseConsole", WwiseConsolePath != null);
                AddToolDetail(detailsPanel, "FilePackager.Console", FilePackagerConsolePath != null);
                AddToolDetail(detailsPanel, "FilePackager.App", FilePackagerAppPath != null);
                AddToolDetail(detailsPanel, "Wwise.exe", WwiseAppPath != null);

                // Shows the console packager's file name, or the app packager's when no console
                // one was found.
                var fpPath = FilePackagerConsolePath ?? FilePackagerAppPath;
                if (fpPath != null)
                {
                    var fpText = new TextBlock
                    {
                        Text = "  → " + Path.GetFileName(fpPath),
                        FontSize = 9,
                        Opacity = 0.5,
                        Foreground = Brushes.Gray
                    };
                    detailsPanel.Children.Add(fpText);
                }
            }
        }
        else
        {
            statusIndicator.Fill = RedBrush;
            statusText.Text = "Not found";
            pathText.Text = "Click Browse to select your Wwise installation folder";

            if (detailsPanel != null)
                detailsPanel.Children.Clear();
        }
    }

    /// <summary>
    /// Appends one check or cross row; missing tools are drawn dimmer and in gray.
    /// </summary>
    private void AddToolDetail(StackPanel panel, string name, bool found)
    {
        var detail = new TextBlock
        {
            Text = $"  • {name}: {(found ? "✓" : "✗")}",
            FontSize = 10,
            Opacity = found ? 0.7 : 0.4,
            Foreground = found ? Brushes.LightGreen : Brushes.Gray
        };
        panel.Children.Add(detail);
    }

    // ==================== BROWSE HANDLERS ====================

    private async void BrowseFfmpeg_Click(object? sender, RoutedEventArgs e)
    {
        // With AllowMultiple false at most one file comes back; a cancelled dialog returns an
        // empty list and nothing changes.
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select ffmpeg.exe",
            AllowMultiple = false,
            FileTypeFilter = new[] {
                new FilePickerFileType("FFmpeg") { Patterns = new[] { "ffmpeg.exe" } },
                new FilePickerFileType("All Files") { Patterns = new[] { "*.*" } }
            }
        });

        if (files.Count > 0)
        {
            // LocalPath turns the picker's file URI into an ordinary path; the chosen file is
            // accepted without checking its name.
            FfmpegExePath = files[0].Path.LocalPath;
            var statusIndicator = this.FindControl<Ellipse>("FfmpegStatus")!;
            var statusText = this.FindControl<TextBlock>("FfmpegStatusText")!;
            var pathText = this.FindControl<TextBlock>("FfmpegPath")!;
            
            statusIndicator.Fill = GreenBrush;
            statusText.Text = "Selected";
            pathText.Text = FfmpegExePath;
            // Saved so the next DetectFfmpeg treats it as the first choice.
            AppSettingsService.Update(s => s.FfmpegPath = FfmpegExePath);
        }
    }

    private async void BrowseVgmstream_Click(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select vgmstream-cli.exe",
            AllowMultiple = false,
            FileTypeFilter = new[] {
                new FilePickerFileType("vgmstream") { Patterns = new[] { "vgmstream-cli.exe" } },
                new FilePickerFileType("All Files") { Patterns = new[] { "*.*" } }
            }
        });

        if (files.Count > 0)
        {
            VgmstreamExePath = files[0].Path.LocalPath;
            var statusIndicator = this.FindControl<Ellipse>("VgmstreamStatus")!;
            var statusText = this.FindControl<TextBlock>("VgmstreamStatusText")!;
            var pathText = this.FindControl<TextBlock>("VgmstreamPath")!;
            
            statusIndicator.Fill = GreenBrush;
            statusText.Text = "Selected";
            pathText.Text = VgmstreamExePath;
            // Saved so the next DetectVgmstream uses it before the bundled locations.
            AppSettingsService.Update(s => s.VgmstreamPath = VgmstreamExePath);
        }
    }

    /// <summary>
    /// Every Wwise property is nulled first because ScanWwiseFolder only fills packager paths that
    /// are null and never clears the others; the saved root in settings is left unchanged.
    /// </summary>
    private void DetectWwise_Click(object? sender, RoutedEventArgs e)
    {
        // Clear cached results and re-scan
        WwiseRootPath = null;
        WwiseConsolePath = null;
        FilePackagerConsolePath = null;
        FilePackagerAppPath = null;
        WwiseAppPath = null;
        WwiseVersion = null;
        DetectWwiseAuto();
    }

    /// <summary>
    /// Scans the picked folder, then walks up its parents until the console is found or the drive
    /// root is passed.
    /// </summary>
    private async void BrowseWwise_Click(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select Wwise Installation Folder (e.g., C:\\Wwise 2025.1.0)",
            AllowMultiple = false
        });

        if (folders.Count > 0)
        {
            var selectedPath = folders[0].Path.LocalPath;

            // Clear cache
            WwiseRootPath = null;
            WwiseConsolePath = null;
            FilePackagerConsolePath = null;
            FilePackagerAppPath = null;
            WwiseAppPath = null;
            WwiseVersion = null;

            ScanWwiseFolder(selectedPath);

            // If still not found, check parent (user might have selected Authoring or bin folder)
            if (WwiseConsolePath == null)
            {
                // E.g. picking C:\Wwise 2025.1.0\Authoring\x64\Release\bin fails at first, then
                // the walk tries Release, x64 and Authoring before C:\Wwise 2025.1.0 succeeds and
                // gives version "2025.1.0".
                var parent = Path.GetDirectoryName(selectedPath);
                // GetDirectoryName returns null above a drive root, which ends the walk when no
                // install is found.
                while (parent != null && WwiseConsolePath == null)
                {
                    ScanWwiseFolder(parent);
                    parent = Path.GetDirectoryName(parent);
                }
            }
        }
    }

    private async void BrowseOutputFolder_Click(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select Default Output Folder for Converted Files",
            AllowMultiple = false
        });

        if (folders.Count > 0)
        {
            DefaultOutputFolder = folders[0].Path.LocalPath;
            // The text box is updated directly because it does not follow DefaultOutputFolder by
            // itself.
            this.FindControl<TextBox>("OutputFolderText")!.Text = DefaultOutputFolder;

            AppSettingsService.Update(s => s.DefaultOutputFolder = DefaultOutputFolder);
        }
    }

    /// <summary>
    /// Clears both the in-memory value and the saved setting, so the next window opens with no
    /// default output folder.
    /// </summary>
    private void ClearOutputFolder_Click(object? sender, RoutedEventArgs e)
    {
        DefaultOutputFolder = null;
        this.FindControl<TextBox>("OutputFolderText")!.Text = "";

        AppSettingsService.Update(s => s.DefaultOutputFolder = null);
    }

    private async void BrowseSteamFolder_Click(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select Steam Installation Folder",
            AllowMultiple = false
        });

        if (folders.Count > 0)
        {
            var steamPath = folders[0].Path.LocalPath;
            // Persisted before scanning, so the folder is kept even when no games are found in it.
            AppSettingsService.Update(s => s.SteamPath = steamPath);
            this.FindControl<TextBox>("SteamFolderText")!.Text = steamPath;
            ScanSteamGames(steamPath);
        }
    }

    /// <summary>
    /// Removing the saved path makes the next window open fall back to auto-detection as well.
    /// </summary>
    private void AutoDetectSteam_Click(object? sender, RoutedEventArgs e)
    {
        AppSettingsService.Update(s => s.SteamPath = null);
        this.FindControl<TextBox>("SteamFolderText")!.Text = "";
        var steamService = new SteamGameService();
        var games = steamService.ScanForGames();

        var steamGamesText = this.FindControl<TextBlock>("SteamGamesFound")!;
        if (games.Count > 0)
        {
            var totalPcks = games.Sum(g => g.PckFiles.Count);
            steamGamesText.Text = $"✓ Auto-detected {games.Count} WWE 2K game(s) with {totalPcks} PCK files";
        }
        else
        {
            steamGamesText.Text = "No WWE 2K games found. Try Browse to select Steam folder manually.";
        }
    }

    /// <summary>
    /// SetSteamPath is called before ScanForGames so the scan uses the given folder; the result
    /// wording "Found" tells it apart from the auto-detected case.
    /// </summary>
    private void ScanSteamGames(string steamPath)
    {
        var steamService = new SteamGameService();
        steamService.SetSteamPath(steamPath);
        var games = steamService.ScanForGames();

        var steamGamesText = this.FindControl<TextBlock>("SteamGamesFound")!;
        if (games.Count > 0)
        {
            // The PCK total adds every game's list, e.g. two games with 120 and 80 PCK files
            // report 200.
            var totalPcks = games.Sum(g => g.PckFiles.Count);
            steamGamesText.Text = $"✓ Found {games.Count} WWE 2K game(s) with {totalPcks} PCK files";
        }
        else
        {
            steamGamesText.Text = "No WWE 2K games found in this folder.";
        }
    }

    private async void BrowseBakeFolder_Click(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select Bake Output Folder",
            AllowMultiple = false
        });

        if (folders.Count > 0)
        {
            var bakePath = folders[0].Path.LocalPath;
            // Saved before scanning, like the Steam folder, so an empty bake folder is still
            // remembered.
            AppSettingsService.Update(s => s.BakeFolderPath = bakePath);
            this.FindControl<TextBox>("BakeFolderText")!.Text = bakePath;
            ScanBakeFolder(bakePath);
        }
    }

    private void ClearBakeFolder_Click(object? sender, RoutedEventArgs e)
    {
        AppSettingsService.Update(s => s.BakeFolderPath = null);
        this.FindControl<TextBox>("BakeFolderText")!.Text = "";
        // Only the saved path and its text are cleared; the status line says so in place of the
        // last scan result.
        this.FindControl<TextBlock>("BakeFolderStatus")!.Text = "Bake folder cleared.";
    }

    /// <summary>
    /// Counts MusicList.jsfb files anywhere below the folder, so a bake nested several levels deep
    /// is still reported.
    /// </summary>
    private void ScanBakeFolder(string bakePath)
    {
        var statusText = this.FindControl<TextBlock>("BakeFolderStatus")!;
        try
        {
            // AllDirectories makes the search recursive; one folder that cannot be read throws and
            // the whole count is replaced by the error message.
            var musicLists = Directory.GetFiles(bakePath, "MusicList.jsfb", SearchOption.AllDirectories);
            if (musicLists.Length > 0)
            {
                statusText.Text = $"✓ Found {musicLists.Length} MusicList.jsfb file(s) — will auto-merge on changes";
            }
            else
            {
                statusText.Text = "No MusicList.jsfb found yet — will watch for new bakes";
            }
        }
        catch (Exception ex)
        {
            // The exception is reported in the status line rather than passed on, so a bad folder
            // never stops the window from opening.
            statusText.Text = "Error scanning: " + ex.Message;
        }
    }

    private void Close_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
