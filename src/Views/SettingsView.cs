/*
 * Fills the settings panel from saved preferences and finds the external tools the app uses:
 * FFmpeg, vgmstream and the Wwise authoring tools. The constructor runs LoadSavedSettings,
 * DetectAllTools and RefreshStorageInfo in that order. Saved paths from AppSettingsService.Current
 * come first, and detection falls back to app-local folders, PATH or common install roots.
 * ScanWwiseFolder writes the shared Wwise path properties, and a non-null WwiseConsolePath is what
 * tells later steps that Wwise was found. A Wwise root that yields WwiseConsole is written back
 * through AppSettingsService.Update.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SoundFactory.Services;

namespace SoundFactory.Views
{
    public partial class SettingsView : UserControl
    {
        // Stored paths
        public string? WwiseRootPath { get; private set; }
        /// <summary>
        /// Acts as the success marker for Wwise detection: once a scan sets it, the search loops
        /// stop and DetectAllTools skips the auto search.
        /// </summary>
        public string? WwiseConsolePath { get; private set; }
        public string? FilePackagerConsolePath { get; private set; }
        public string? FilePackagerAppPath { get; private set; }
        public string? WwiseAppPath { get; private set; }
        public string? WwiseVersion { get; private set; }
        public string? FfmpegExePath { get; private set; }
        public string? VgmstreamExePath { get; private set; }
        public string? DefaultOutputFolder { get; private set; }

        public SettingsView()
        {
            // Must run before the other steps, because each of them looks up its controls by name
            // with FindControl.
            InitializeComponent();
            
            // Load saved settings and auto-detect
            try
            {
                // Loading first lets a saved Wwise root set WwiseConsolePath, so DetectAllTools
                // can skip the drive-wide Wwise search.
                LoadSavedSettings();
                DetectAllTools();
                RefreshStorageInfo();
            }
            catch (Exception ex)
            {
                // One exception stops the remaining steps. For example, if LoadSavedSettings
                // throws, no tools are detected and the storage info stays empty, but the view is
                // still built.
                System.Diagnostics.Debug.WriteLine($"[Settings] Init error: {ex.Message}");
            }
        }

        /// <summary>
        /// Load previously saved settings before the tools are detected.
        /// </summary>
        private void LoadSavedSettings()
        {
            var settings = AppSettingsService.Current;

            // Load saved Wwise path first
            if (!string.IsNullOrEmpty(settings.WwiseRootPath) && Directory.Exists(settings.WwiseRootPath))
            {
                // Besides setting the Wwise properties, this scan writes the root back to settings
                // and refreshes the Wwise UI if WwiseConsole is found.
                ScanWwiseFolder(settings.WwiseRootPath);
            }

            // Load saved output folder
            DefaultOutputFolder = settings.DefaultOutputFolder;
            var outputText = this.FindControl<TextBox>("OutputFolderText");
            if (outputText != null && !string.IsNullOrEmpty(DefaultOutputFolder))
            {
                outputText.Text = DefaultOutputFolder;
            }

            // Load saved Steam path
            var steamText = this.FindControl<TextBox>("SteamFolderText");
            var gamesFound = this.FindControl<TextBlock>("SteamGamesFound");
            if (!string.IsNullOrEmpty(settings.SteamPath) && Directory.Exists(settings.SteamPath))
            {
                steamText.Text = settings.SteamPath;
                // Restoring a saved Steam folder also rescans it, so the game list reflects the
                // folder as it is now.
                ScanSteamGames(settings.SteamPath);
            }
            else
            {
                // Auto-detect on first run
                var detectedGames = new SteamGameService().ScanForGames();
                // This branch only changes the status text. SteamFolderText stays empty and no
                // Steam path is stored here.
                if (detectedGames.Count > 0)
                {
                    // Adds up PCK files across all games. For example, two games with 3 and 5 PCK
                    // files give the message "2 WWE 2K game(s) with 8 PCK files".
                    var totalPck = detectedGames.Sum(g => g.PckFiles.Count);
                    gamesFound.Text = $"✓ Auto-detected {detectedGames.Count} WWE 2K game(s) with {totalPck} PCK files";
                }
            }

            // Load saved bake folder
            var bakeText = this.FindControl<TextBox>("BakeFolderText");
            if (!string.IsNullOrEmpty(settings.BakeFolderPath))
            {
                // The saved text is shown even if the folder has since been removed, but it is
                // scanned only when it still exists.
                bakeText.Text = settings.BakeFolderPath;
                if (Directory.Exists(settings.BakeFolderPath))
                {
                    ScanBakeFolder(settings.BakeFolderPath);
                }
            }

            // Load legacy Wwise project path
            var legacyWprojText = this.FindControl<TextBox>("LegacyWprojText");
            var legacyPlatformCombo = this.FindControl<ComboBox>("LegacyPlatformCombo");
            var legacyStatus = this.FindControl<TextBlock>("LegacyWprojStatus");
            if (legacyWprojText != null && !string.IsNullOrEmpty(settings.LegacyWwiseProjectPath))
            {
                legacyWprojText.Text = settings.LegacyWwiseProjectPath;
                // The saved platform may be empty here. The combo's "Windows" fallback is applied
                // only below, not to this status.
                UpdateLegacyWprojStatus(settings.LegacyWwiseProjectPath, settings.LegacyWwisePlatform);
            }
            if (legacyPlatformCombo != null)
            {
                // Select saved platform
                var savedPlatform = !string.IsNullOrEmpty(settings.LegacyWwisePlatform) ? settings.LegacyWwisePlatform : "Windows";
                // Matches on each item's Tag string, not its displayed text. When no platform is
                // saved, the target is "Windows".
                for (int i = 0; i < legacyPlatformCombo.ItemCount; i++)
                {
                    if ((legacyPlatformCombo.Items[i] as ComboBoxItem)?.Tag?.ToString() == savedPlatform)
                    {
                        legacyPlatformCombo.SelectedIndex = i;
                        break;
                    }
                }
                // SelectedIndex stays -1 when no Tag matched, so the first item becomes the
                // selection instead of leaving the combo blank.
                if (legacyPlatformCombo.SelectedIndex < 0) legacyPlatformCombo.SelectedIndex = 0;
            }

            // Load other settings
            var overwriteCheck = this.FindControl<CheckBox>("AlwaysOverwriteCheck");
            if (overwriteCheck != null) overwriteCheck.IsChecked = settings.AlwaysOverwrite;

            // Load feature flags
            var controllerCheck = this.FindControl<CheckBox>("ControllerEnabledCheck");
            if (controllerCheck != null) controllerCheck.IsChecked = settings.ControllerEnabled;
            var titantronCheck = this.FindControl<CheckBox>("TitantronEnabledCheck");
            if (titantronCheck != null) titantronCheck.IsChecked = settings.TitantronEnabled;
            var autoCacheCheck = this.FindControl<CheckBox>("TitantronAutoCacheCheck");
            if (autoCacheCheck != null) autoCacheCheck.IsChecked = settings.TitantronAutoCache;
            var indexCacheCheck = this.FindControl<CheckBox>("IndexCacheEnabledCheck");
            if (indexCacheCheck != null) indexCacheCheck.IsChecked = settings.IndexCacheEnabled;

            // Load Whisper settings - populate dropdown and select saved model
            RefreshWhisperModelList();

            // AI / LLM settings
            InitializeLlmSettings();
        }

        /// <summary>
        /// FFmpeg and vgmstream are detected again on every call. Wwise is searched only if loading
        /// did not already find WwiseConsole.
        /// </summary>
        private void DetectAllTools()
        {
            DetectFfmpeg();
            DetectVgmstream();
            if (WwiseConsolePath == null)
                DetectWwiseAuto();
            else
                UpdateWwiseUI();
        }

        // ==================== FFMPEG DETECTION ====================

        private void DetectFfmpeg()
        {
            var statusDot = this.FindControl<Avalonia.Controls.Shapes.Ellipse>("FfmpegStatus");
            var statusText = this.FindControl<TextBlock>("FfmpegStatusText");
            var pathText = this.FindControl<TextBlock>("FfmpegPath");

            // A path chosen with Browse and saved wins.
            var saved = AppSettingsService.Current.FfmpegPath;
            // File.Exists returns false for a null or empty path, so an unset saved path simply
            // falls through to the searches below.
            if (File.Exists(saved))
            {
                FfmpegExePath = saved;
                statusDot.Fill = GreenBrush;
                statusText.Text = "Selected";
                pathText.Text = saved;
                return;
            }

            // Check app's externals folder first
            var appExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "externals", "ffmpeg.exe");
            // Here the Windows file name is used whatever the OS. The PATH search below picks the
            // name by platform.
            if (File.Exists(appExe))
            {
                FfmpegExePath = appExe;
                statusDot.Fill = GreenBrush;
                statusText.Text = "Found (externals)";
                pathText.Text = appExe;
                return;
            }

            // Check PATH
            var pathDirs = Environment.GetEnvironmentVariable("PATH")?.Split(Path.PathSeparator) ?? Array.Empty<string>();
            // When PATH is unset the array is empty and this loop does nothing. Directories are
            // tried in PATH order and the first hit wins.
            foreach (var dir in pathDirs)
            {
                var exePath = Path.Combine(dir, OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg");
                if (File.Exists(exePath))
                {
                    FfmpegExePath = exePath;
                    statusDot.Fill = GreenBrush;
                    statusText.Text = "Found (PATH)";
                    pathText.Text = exePath;
                    return;
                }
            }

            // Cleared so a value from an earlier detection does not linger. Yellow marks FFmpeg as
            // optional, while a missing vgmstream is shown in red.
            FfmpegExePath = null;
            statusDot.Fill = YellowBrush; // Yellow = optional, not critical
            statusText.Text = "Not found (optional)";
            pathText.Text = "NAudio handles most formats. FFmpeg only needed for edge cases.";
        }

        // ==================== VGMSTREAM DETECTION ====================

        private void DetectVgmstream()
        {
            var statusDot = this.FindControl<Avalonia.Controls.Shapes.Ellipse>("VgmstreamStatus");
            var statusText = this.FindControl<TextBlock>("VgmstreamStatusText");
            var pathText = this.FindControl<TextBlock>("VgmstreamPath");

            var saved = AppSettingsService.Current.VgmstreamPath;
            // A saved Browse choice wins over every search path, as with FFmpeg.
            if (File.Exists(saved))
            {
                VgmstreamExePath = saved;
                statusDot.Fill = GreenBrush;
                statusText.Text = "Selected";
                pathText.Text = saved;
                return;
            }

            // Only accept app-local paths — never scan machine-wide for standalone vgmstream.
            var appExternalsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vgmstream");
            var exeName = OperatingSystem.IsWindows() ? "vgmstream-cli.exe" : "vgmstream-cli";
            var appSearchPaths = new[]
            {
                Path.Combine(appExternalsDir, exeName),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exeName),
                exeName   // relative to working dir
            };

            // Tried in order: the vgmstream subfolder, the app base folder, then the bare name,
            // which resolves against the current working directory.
            foreach (var path in appSearchPaths)
            {
                if (File.Exists(path))
                {
                    // GetFullPath turns the relative third candidate into an absolute path, so the
                    // stored path does not depend on the working directory later.
                    VgmstreamExePath = Path.GetFullPath(path);
                    statusDot.Fill = GreenBrush;
                    statusText.Text = "Found";
                    pathText.Text = VgmstreamExePath;
                    return;
                }
            }

            VgmstreamExePath = null;
            statusDot.Fill = RedBrush;
            statusText.Text = "Not found";
            pathText.Text = "Required for WEM playback. Place in vgmstream folder.";
        }

        // ==================== WWISE AUTO-DETECT ====================

        private void DetectWwiseAuto()
        {
            // Quick search - check common locations (local installs)
            var searchPaths = new List<string>();
            
            // Check env var first
            var wwiseRootEnv = Environment.GetEnvironmentVariable("WWISEROOT");
            // The WWISEROOT variable is tried first. If it has no WwiseConsole, the search goes
            // on, and the root and version it set are overwritten by later scans.
            if (!string.IsNullOrEmpty(wwiseRootEnv) && Directory.Exists(wwiseRootEnv))
            {
                ScanWwiseFolder(wwiseRootEnv);
                if (WwiseConsolePath != null) return;
            }

            // Check drive roots
            searchPaths.Add(@"C:\");
            // Fixed drive roots are listed without checking. Any entry that does not exist, such
            // as a machine with no D: drive, is skipped in the loop.
            searchPaths.Add(@"D:\");
            searchPaths.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            searchPaths.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
            // Elsewhere than Windows an install (or a Wine one) sits under the home folder.
            if (!OperatingSystem.IsWindows()) searchPaths.Add(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

            // Each entry is looked at in two ways: its Audiokinetic subfolder, then Wwise* folders
            // directly under it.
            foreach (var searchPath in searchPaths)
            {
                if (!Directory.Exists(searchPath)) continue;
                // Errors such as denied access end only the current search root, and the loop
                // moves on to the next one.
                try
                {
                    // Check Audiokinetic folder specifically
                    var audiokineticDir = Path.Combine(searchPath, "Audiokinetic");
                    if (Directory.Exists(audiokineticDir))
                    {
                        // Sorting names in descending string order puts newer-looking folders
                        // first. For example, "Wwise2024.1.0" comes before "Wwise2023.1.5". The
                        // first folder that yields WwiseConsole ends the whole search.
                        var wwiseDirs = Directory.GetDirectories(audiokineticDir, "Wwise*")
                            .OrderByDescending(d => d)
                            .ToList();
                        foreach (var wwiseDir in wwiseDirs)
                        {
                            ScanWwiseFolder(wwiseDir);
                            if (WwiseConsolePath != null) return;
                        }
                    }

                    // Also check subdirs like Wwise 2024.1, Wwise2024.1, etc.
                    var drvWwiseDirs = Directory.GetDirectories(searchPath, "Wwise*")
                        .OrderByDescending(d => d)
                        .Take(5)
                        .ToList();
                    // Take(5) limits this level to the five folders whose names sort highest under
                    // each root.
                    foreach (var wwiseDir in drvWwiseDirs)
                    {
                        ScanWwiseFolder(wwiseDir);
                        if (WwiseConsolePath != null) return;
                    }
                }
                catch { }
            }

            // Nothing found — update UI
            UpdateWwiseUI();
        }

        /// <summary>
        /// Scan a specific Wwise folder for all tools (WwiseConsole, FilePackager, Wwise.App)
        /// </summary>
        private void ScanWwiseFolder(string wwiseRoot)
        {
            // The root and version are set before any tool is found, so a scan that fails still
            // leaves them pointing at this folder.
            if (!Directory.Exists(wwiseRoot)) return;

            WwiseRootPath = wwiseRoot;
            var versionDir = Path.GetFileName(wwiseRoot);
            // For example, "Wwise2024.1" gives "2024.1" and "Wwise 2023.1" gives "2023.1" after
            // Trim. A folder whose name does not start with "Wwise" keeps its full name as the
            // version.
            WwiseVersion = versionDir.StartsWith("Wwise") ? versionDir.Replace("Wwise", "").Trim() : versionDir;

            // Standard authoring bin paths
            var binPaths = new[]
            {
                Path.Combine(wwiseRoot, "Authoring", "x64", "Release", "bin"),
                Path.Combine(wwiseRoot, "Authoring", "Win32", "Release", "bin"),
                Path.Combine(wwiseRoot, "Authoring", "x64", "Debug", "bin"),
            };

            // Bin folders are tried in this order: x64 Release, Win32 Release, x64 Debug. Earlier
            // folders without WwiseConsole can still supply Wwise.exe or FilePackager before the
            // loop moves on.
            foreach (var binPath in binPaths)
            {
                if (!Directory.Exists(binPath)) continue;

                // WwiseConsole
                var consoleExe = Path.Combine(binPath, "WwiseConsole.exe");
                // WwiseConsolePath is only set here, never cleared, so a value from an earlier
                // scan survives a scan that finds nothing.
                if (File.Exists(consoleExe)) WwiseConsolePath = consoleExe;

                // Wwise.App
                var appExe = Path.Combine(binPath, "Wwise.exe");
                if (File.Exists(appExe)) WwiseAppPath = appExe;

                // FilePackager — check both "Console" and "App" variants
                var fpNames = new[] { "FilePackager.Console.exe", "FilePackager.App.exe", "FilePackager.exe" };
                foreach (var fpName in fpNames)
                {
                    var fpPath = Path.Combine(binPath, fpName);
                    if (File.Exists(fpPath))
                    {
                        // "FilePackager.Console.exe" fills the console slot, and the other two
                        // names fill the app slot. The null checks keep the first match, so
                        // "FilePackager.App.exe" beats "FilePackager.exe", and bin beats its Tools
                        // subfolder.
                        if (fpName.Contains("Console") && FilePackagerConsolePath == null)
                            FilePackagerConsolePath = fpPath;
                        else if (!fpName.Contains("Console") && FilePackagerAppPath == null)
                            FilePackagerAppPath = fpPath;
                    }
                }

                // Also check Tools subfolder
                var toolsDir = Path.Combine(binPath, "Tools");
                if (Directory.Exists(toolsDir))
                {
                    foreach (var fpName in fpNames)
                    {
                        var fpPath = Path.Combine(toolsDir, fpName);
                        if (File.Exists(fpPath))
                        {
                            if (fpName.Contains("Console") && FilePackagerConsolePath == null)
                                FilePackagerConsolePath = fpPath;
                            else if (!fpName.Contains("Console") && FilePackagerAppPath == null)
                                FilePackagerAppPath = fpPath;
                        }
                    }
                }

                // Stops at the first bin folder that has WwiseConsole, so a Debug build is used
                // only when neither Release folder has one.
                if (WwiseConsolePath != null) break;
            }

            // Persist Wwise root path
            if (WwiseConsolePath != null)
            {
                // Only a root that produced WwiseConsole is saved. A failed scan leaves the stored
                // root unchanged.
                AppSettingsService.Update(s => s.WwiseRootPath = WwiseRootPath);
            }
            
            // Runs whether or not tools were found, so the panel also shows the not-found state.
            UpdateWwiseUI();
        }
    }
}
