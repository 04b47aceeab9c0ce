/*
 * Backs the settings panel: it finds external tools and folders, shows their status in named
 * controls, and saves each choice through AppSettingsService.Update. Every Browse handler works
 * the same way. It gets the StorageProvider from the control's TopLevel and opens a
 * single-selection picker. If the user picks something, it stores the local path, updates the
 * matching controls and persists the path. The Wwise state lives in six class fields. Detect and
 * Browse reset these fields before ScanWwiseFolder or DetectWwiseAuto fills them, and
 * UpdateWwiseUI renders them. A separate storage section adds up the sizes of the app's data
 * folders for display.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using SoundFactory.Services;

namespace SoundFactory.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Renders the current Wwise fields into the status controls. A non-null WwiseConsolePath is
    /// the only test for the found branch. WwiseRootPath is dereferenced with ! there, so it must
    /// be set whenever the console path is set.
    /// </summary>
    private void UpdateWwiseUI()
    {
        // The three status controls are assumed to exist in the markup. The details panel is
        // optional, so it is checked for null before use.
        var statusDot = this.FindControl<Ellipse>("WwiseStatus")!;
        var statusText = this.FindControl<TextBlock>("WwiseStatusText")!;
        var statusPath = this.FindControl<TextBlock>("WwisePath")!;
        var detailsPanel = this.FindControl<StackPanel>("WwiseDetails");

        if (WwiseConsolePath != null)
        {
            statusDot.Fill = GreenBrush;
            statusText.Text = $"Wwise {WwiseVersion}";
            statusPath.Text = WwiseRootPath!;  // Show ROOT folder, not tool path

            // Populate tool details panel
            if (detailsPanel != null)
            {
                // The panel is rebuilt from scratch on each call, so calling this more than once
                // does not stack duplicate rows.
                detailsPanel.Children.Clear();

                // Available tools (all detected, shown explicitly)
                AddToolDetail(detailsPanel, "WwiseConsole", WwiseConsolePath != null);
                // WwiseConsole always shows ✓ here because this branch only runs when its path is
                // non-null. The other three rows can show either mark.
                AddToolDetail(detailsPanel, "FilePackager.Console", FilePackagerConsolePath != null);
                AddToolDetail(detailsPanel, "FilePackager.App", FilePackagerAppPath != null);
                AddToolDetail(detailsPanel, "Wwise.exe", WwiseAppPath != null);

                // Conversion method shown as arrow below
                if (FilePackagerConsolePath != null || FilePackagerAppPath != null)
                {
                    // The console packager wins over the app when both are set. The ! holds
                    // because the enclosing if guarantees that at least one of them is non-null.
                    string packagerPath = FilePackagerConsolePath ?? FilePackagerAppPath!;
                    var convLabel = new TextBlock
                    {
                        Text = "  → " + System.IO.Path.GetFileName(packagerPath),
                        FontSize = 9,
                        Opacity = 0.5,
                        Foreground = Avalonia.Media.Brushes.Gray
                    };
                    detailsPanel.Children.Add(convLabel);
                }

                // Warn if multiple Wwise installations, OR show codecs for single installation
                try
                {
                    // Installations are enumerated again here, apart from the fields above. Any
                    // exception is swallowed by the empty catch, so the rows already added stay
                    // visible.
                    var installations = Services.WwiseUtilities.FindWwiseInstallations();
                    // There are three outcomes. More than one installation gives a header plus one
                    // row each. Exactly one with probed codecs gives a single encoder line. Zero
                    // installations, or one with no codecs, adds nothing.
                    if (installations.Count > 1)
                    {
                        var multiVerLabel = new TextBlock
                        {
                            Text = $"Detected {installations.Count} Wwise installations (auto-selected by codec):",
                            FontSize = 10,
                            Opacity = 0.75,
                            Margin = new Thickness(0, 6, 0, 2),
                            Foreground = Avalonia.Media.Brushes.LightSkyBlue
                        };
                        detailsPanel.Children.Add(multiVerLabel);

                        foreach (var inst in installations)
                        {
                            // Codecs are sorted so the text is stable between refreshes; for
                            // example, {"Vorbis","PCM"} is shown as "PCM, Vorbis". An empty set
                            // shows a placeholder and is drawn in dimmer gray.
                            string codecs = inst.SupportedCodecs.Count > 0
                                ? string.Join(", ", inst.SupportedCodecs.OrderBy(c => c))
                                : "(capabilities not probed)";
                            var verLabel = new TextBlock
                            {
                                Text = $"  • Wwise {inst.Version} — {codecs}",
                                FontSize = 10,
                                Opacity = 0.6,
                                Foreground = inst.SupportedCodecs.Count > 0
                                    ? Avalonia.Media.Brushes.LightGray
                                    : Avalonia.Media.Brushes.Gray
                            };
                            detailsPanel.Children.Add(verLabel);
                        }
                    }
                    else if (installations.Count == 1 && installations[0].SupportedCodecs.Count > 0)
                    {
                        // Single installation — show the encoder codecs inline
                        string codecs = string.Join(", ", installations[0].SupportedCodecs.OrderBy(c => c));
                        var codecLabel = new TextBlock
                        {
                            Text = $"  Encoders available: {codecs}",
                            FontSize = 10,
                            Opacity = 0.65,
                            Margin = new Thickness(0, 6, 0, 0),
                            Foreground = Avalonia.Media.Brushes.LightGray
                        };
                        detailsPanel.Children.Add(codecLabel);
                    }
                }
                catch { }
            }
        }
        else
        {
            // When Wwise is not found, the status switches to red and prompts the user to browse.
            // Any earlier tool rows are removed below.
            statusDot.Fill = RedBrush;
            statusText.Text = "Not found";
            statusPath.Text = "Click Browse to select your Wwise installation folder";

            // Clear tool details
            if (detailsPanel != null)
            {
                detailsPanel.Children.Clear();
            }
        }
    }

    /// <summary>
    /// Appends one checklist row. Found tools get a brighter green ✓ and missing ones a dimmer gray
    /// ✗.
    /// </summary>
    private void AddToolDetail(StackPanel panel, string name, bool found)
    {
        var label = new TextBlock
        {
            Text = "  • " + name + ": " + (found ? "✓" : "✗"),
            FontSize = 10,
            Opacity = found ? 0.7 : 0.4,
            Foreground = found ? Avalonia.Media.Brushes.LightGreen : Avalonia.Media.Brushes.Gray
        };
        panel.Children.Add(label);
    }

    /// <summary>
    /// Lets the user pick the ffmpeg executable. The first filter matches only files named
    /// ffmpeg.exe, and the All Files filter allows any file, so the path is stored exactly as
    /// picked.
    /// </summary>
    private async void BrowseFfmpeg_Click(object? sender, RoutedEventArgs e)
    {
        var storageProvider = TopLevel.GetTopLevel(this)?.StorageProvider;
        // There is no storage provider when the control is not attached to a TopLevel. In that
        // case the click does nothing.
        if (storageProvider == null) return;

        var result = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select ffmpeg.exe",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("FFmpeg") { Patterns = new[] { "ffmpeg.exe" } },
                new FilePickerFileType("All Files") { Patterns = new[] { "*.*" } }
            }
        });

        // A cancelled picker returns an empty list, which leaves the current path, the UI and the
        // settings unchanged.
        if (result.Count > 0)
        {
            // LocalPath turns the picked item's file URI into a normal file-system path.
            FfmpegExePath = result[0].Path.LocalPath;
            
            var ffmpegStatus = this.FindControl<Ellipse>("FfmpegStatus")!;
            var ffmpegStatusText = this.FindControl<TextBlock>("FfmpegStatusText")!;
            var ffmpegPath = this.FindControl<TextBlock>("FfmpegPath")!;
            ffmpegStatus.Fill = GreenBrush;
            ffmpegStatusText.Text = "Selected";
            ffmpegPath.Text = FfmpegExePath;
            
            // The path is persisted only after the status controls are updated. A picker that was
            // dismissed never reaches this call.
            AppSettingsService.Update(s => s.FfmpegPath = FfmpegExePath);
        }
    }

    /// <summary>
    /// Mirrors BrowseFfmpeg_Click for vgmstream-cli, with its own controls and settings key.
    /// </summary>
    private async void BrowseVgmstream_Click(object? sender, RoutedEventArgs e)
    {
        var storageProvider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storageProvider == null) return;

        var result = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select vgmstream-cli.exe",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("vgmstream") { Patterns = new[] { "vgmstream-cli.exe" } },
                new FilePickerFileType("All Files") { Patterns = new[] { "*.*" } }
            }
        });

        if (result.Count > 0)
        {
            VgmstreamExePath = result[0].Path.LocalPath;
            
            var vgmStatus = this.FindControl<Ellipse>("VgmstreamStatus")!;
            var vgmStatusText = this.FindControl<TextBlock>("VgmstreamStatusText")!;
            var vgmPath = this.FindControl<TextBlock>("VgmstreamPath")!;
            vgmStatus.Fill = GreenBrush;
            vgmStatusText.Text = "Selected";
            vgmPath.Text = VgmstreamExePath;
            
            AppSettingsService.Update(s => s.VgmstreamPath = VgmstreamExePath);
        }
    }

    /// <summary>
    /// All six Wwise fields are cleared first so that values from an earlier detection cannot mix
    /// into the new result.
    /// </summary>
    private void DetectWwise_Click(object? sender, RoutedEventArgs e)
    {
        WwiseRootPath = null;
        WwiseConsolePath = null;
        FilePackagerConsolePath = null;
        FilePackagerAppPath = null;
        WwiseAppPath = null;
        WwiseVersion = null;

        DetectWwiseAuto();
    }

    /// <summary>
    /// The user picks a folder, which is scanned first. If no console tool is found there, each
    /// ancestor directory is scanned in turn until one fills WwiseConsolePath. For example, picking
    /// D:\Tools\Wwise\Authoring\x64 goes on to scan D:\Tools\Wwise\Authoring, D:\Tools\Wwise,
    /// D:\Tools and D:\.
    /// </summary>
    private async void BrowseWwise_Click(object? sender, RoutedEventArgs e)
    {
        var storageProvider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storageProvider == null) return;

        var result = await storageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select Wwise Installation Folder (e.g., C:\\Wwise 2025.1.0)",
            AllowMultiple = false
        });

        if (result.Count > 0)
        {
            string selectedFolder = result[0].Path.LocalPath;

            // The fields are reset so the scan starts clean, just as in DetectWwise_Click.
            WwiseRootPath = null;
            WwiseConsolePath = null;
            FilePackagerConsolePath = null;
            FilePackagerAppPath = null;
            WwiseAppPath = null;
            WwiseVersion = null;

            ScanWwiseFolder(selectedFolder);

            if (WwiseConsolePath == null)
            {
                var parentDir = System.IO.Path.GetDirectoryName(selectedFolder);
                // GetDirectoryName returns null once the drive root is passed, which ends the
                // upward walk even if nothing is found.
                while (parentDir != null && WwiseConsolePath == null)
                {
                    ScanWwiseFolder(parentDir);
                    parentDir = System.IO.Path.GetDirectoryName(parentDir);
                }
            }
        }
    }

    /// <summary>
    /// Stores the default output folder in three places: the DefaultOutputFolder field, the text
    /// box and the saved settings.
    /// </summary>
    private async void BrowseOutputFolder_Click(object? sender, RoutedEventArgs e)
    {
        var storageProvider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storageProvider == null) return;

        var result = await storageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select Default Output Folder for Converted Files",
            AllowMultiple = false
        });

        if (result.Count > 0)
        {
            DefaultOutputFolder = result[0].Path.LocalPath;
            var outputText = this.FindControl<TextBox>("OutputFolderText")!;
            outputText.Text = DefaultOutputFolder;
            AppSettingsService.Update(s => s.DefaultOutputFolder = DefaultOutputFolder);
        }
    }

    /// <summary>
    /// Clearing sets the field and the saved setting to null and blanks the text box.
    /// </summary>
    private void ClearOutputFolder_Click(object? sender, RoutedEventArgs e)
    {
        DefaultOutputFolder = null;
        var outputText = this.FindControl<TextBox>("OutputFolderText")!;
        outputText.Text = "";
        AppSettingsService.Update(s => s.DefaultOutputFolder = null);
    }

    // ── Steam Folder ──

    private async void BrowseSteamFolder_Click(object? sender, RoutedEventArgs e)
    {
        // Picks the Steam folder, saves it, shows it and then scans it for games.
        var storageProvider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storageProvider == null) return;

        var result = await storageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select Steam Installation Folder",
            AllowMultiple = false
        });

        if (result.Count > 0)
        {
            string steamPath = result[0].Path.LocalPath;
            // The path is persisted before the scan, so it is kept even when no games are found.
            AppSettingsService.Update(s => s.SteamPath = steamPath);

            var steamText = this.FindControl<TextBox>("SteamFolderText")!;
            steamText.Text = steamPath;

            ScanSteamGames(steamPath);
        }
    }

    /// <summary>
    /// Removes any saved Steam path and blanks the text box. It then scans with a fresh
    /// SteamGameService that, unlike in ScanSteamGames, is given no path.
    /// </summary>
    private void AutoDetectSteam_Click(object? sender, RoutedEventArgs e)
    {
        AppSettingsService.Update(s => s.SteamPath = null);
        var steamText = this.FindControl<TextBox>("SteamFolderText")!;
        steamText.Text = "";

        var scanner = new SoundFactory.Services.SteamGameService();
        var found = scanner.ScanForGames();
        
        var statusText = this.FindControl<TextBlock>("SteamGamesFound")!;
        if (found.Count > 0)
        {
            // The PCK total is summed across all games found; for example, two games with 3 and 5
            // PCK files show "2 … with 8 PCK files".
            int totalPcks = found.Sum(g => g.PckFiles.Count);
            statusText.Text = $"✓ Auto-detected {found.Count} WWE 2K game(s) with {totalPcks} PCK files";
        }
        else
        {
            statusText.Text = "No WWE 2K games found. Try Browse to select Steam folder manually.";
        }
    }

    /// <summary>
    /// Scans only the folder passed in, by setting it on a new service before ScanForGames, and
    /// reports the game and PCK totals in SteamGamesFound.
    /// </summary>
    private void ScanSteamGames(string steamPath)
    {
        var scanner = new SoundFactory.Services.SteamGameService();
        scanner.SetSteamPath(steamPath);
        var found = scanner.ScanForGames();

        var statusText = this.FindControl<TextBlock>("SteamGamesFound")!;
        if (found.Count > 0)
        {
            int totalPcks = found.Sum(g => g.PckFiles.Count);
            statusText.Text = $"✓ Found {found.Count} WWE 2K game(s) with {totalPcks} PCK files";
        }
        else
        {
            statusText.Text = "No WWE 2K games found in this folder.";
        }
    }

    // ── Bake Folder ──

    private async void BrowseBakeFolder_Click(object? sender, RoutedEventArgs e)
    {
        // Picks the bake output folder, persists it and shows it, then reports what ScanBakeFolder
        // finds there.
        var storageProvider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storageProvider == null) return;

        var result = await storageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select Bake Output Folder",
            AllowMultiple = false
        });

        if (result.Count > 0)
        {
            string bakePath = result[0].Path.LocalPath;
            AppSettingsService.Update(s => s.BakeFolderPath = bakePath);

            var bakeText = this.FindControl<TextBox>("BakeFolderText")!;
            bakeText.Text = bakePath;

            ScanBakeFolder(bakePath);
        }
    }

    /// <summary>
    /// Clears the saved bake folder and its text box and leaves a confirmation in the status line.
    /// </summary>
    private void ClearBakeFolder_Click(object? sender, RoutedEventArgs e)
    {
        AppSettingsService.Update(s => s.BakeFolderPath = null);
        var bakeText = this.FindControl<TextBox>("BakeFolderText")!;
        bakeText.Text = "";
        var bakeStatus = this.FindControl<TextBlock>("BakeFolderStatus")!;
        bakeStatus.Text = "Bake folder cleared.";
    }

    // ── Legacy Wwise 2015/2016 Project ──

    private async void BrowseLegacyWproj_Click(object? sender, RoutedEventArgs e)
    {
        // Picks a legacy .wproj file. Only the *.wproj filter is offered. The file is validated
        // against the platform already saved in settings.
        var storageProvider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storageProvider == null) return;

        var result = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select Wwise 2015/2016 .wproj file",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Wwise Project") { Patterns = new[] { "*.wproj" } }
            }
        });

        if (result.Count > 0)
        {
            string wprojPath = result[0].Path.LocalPath;
            AppSettingsService.Update(s => s.LegacyWwiseProjectPath = wprojPath);

            // These legacy controls are looked up without !, so a missing control is skipped
            // instead of throwing.
            var wprojText = this.FindControl<TextBox>("LegacyWprojText");
            if (wprojText != null) wprojText.Text = wprojPath;

            string platform = AppSettingsService.Current.LegacyWwisePlatform;
            UpdateLegacyWprojStatus(wprojPath, platform);
        }
    }

    private void ClearLegacyWproj_Click(object? sender, RoutedEventArgs e)
    {
        // Only the project path is cleared. The chosen legacy platform stays in settings.
        AppSettingsService.Update(s =>
        {
            s.LegacyWwiseProjectPath = null;
        });

        var wprojText = this.FindControl<TextBox>("LegacyWprojText");
        if (wprojText != null) wprojText.Text = "";

        var wprojStatus = this.FindControl<TextBlock>("LegacyWprojStatus");
        if (wprojStatus != null) wprojStatus.Text = "Legacy project cleared.";
    }

    /// <summary>
    /// The platform string comes from the selected item's Tag. A missing or empty Tag is ignored
    /// and nothing is saved.
    /// </summary>
    private void LegacyPlatformCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox combo) return;
        if (combo.SelectedItem is not ComboBoxItem item) return;
        string? platform = item.Tag?.ToString();
        if (string.IsNullOrEmpty(platform)) return;

        AppSettingsService.Update(s => s.LegacyWwisePlatform = platform);

        // The project path is read back after the update. A saved project is re-validated against
        // the new platform, so the cache line reflects it.
        string wprojPath = AppSettingsService.Current.LegacyWwiseProjectPath;
        if (!string.IsNullOrEmpty(wprojPath))
            UpdateLegacyWprojStatus(wprojPath, platform);
    }

    /// <summary>
    /// Checks the legacy project in order and stops at the first problem: the .wproj exists,
    /// Originals/SFX exists, and that folder holds at least one top-level .wav. The platform cache
    /// is only reported, because both outcomes count as valid. For example, with platform "Windows"
    /// the cache is looked for under the project folder at .cache\Windows\SFX.
    /// </summary>
    private void UpdateLegacyWprojStatus(string wprojPath, string platform)
    {
        var statusText = this.FindControl<TextBlock>("LegacyWprojStatus");
        if (statusText == null) return;

        if (!System.IO.File.Exists(wprojPath))
        {
            statusText.Text = "⚠ .wproj file not found at that path.";
            return;
        }

        string projectDir = System.IO.Path.GetDirectoryName(wprojPath)!;
        string originalsSfx = System.IO.Path.Combine(projectDir, "Originals", "SFX");
        if (!System.IO.Directory.Exists(originalsSfx))
        {
            statusText.Text = "⚠ Missing Originals/SFX folder. Open the project in Wwise 2015 and import at least one .wav.";
            return;
        }

        int wavCount = 0;
        // Only top-level .wav files are counted. An enumeration error leaves the count at 0, which
        // is then reported as having no WAVs.
        try { wavCount = System.IO.Directory.GetFiles(originalsSfx, "*.wav", System.IO.SearchOption.TopDirectoryOnly).Length; } catch { }

        if (wavCount == 0)
        {
            statusText.Text = "⚠ No source WAVs in Originals/SFX. Import at least one in Wwise 2015 to act as the template.";
            return;
        }

        string cacheDir = System.IO.Path.Combine(projectDir, ".cache", platform, "SFX");
        bool hasCache = System.IO.Directory.Exists(cacheDir);
        string cacheStatus = hasCache ? $"cache present ({platform})" : $"cache will be created ({platform})";

        statusText.Text = $"✓ Project valid: {wavCount} source WAV(s), {cacheStatus}.";
    }

    /// <summary>
    /// Searches all subfolders for MusicList.jsfb files. Errors such as a missing folder or denied
    /// access are shown in the status text instead of being thrown.
    /// </summary>
    private void ScanBakeFolder(string bakePath)
    {
        var bakeStatus = this.FindControl<TextBlock>("BakeFolderStatus")!;
        try
        {
            var musicListFiles = System.IO.Directory.GetFiles(bakePath, "MusicList.jsfb", System.IO.SearchOption.AllDirectories);
            if (musicListFiles.Length > 0)
            {
                bakeStatus.Text = $"✓ Found {musicListFiles.Length} MusicList.jsfb file(s) — will auto-merge on changes";
            }
            else
            {
                bakeStatus.Text = "No MusicList.jsfb found yet — will watch for new bakes";
            }
        }
        catch (Exception ex)
        {
            bakeStatus.Text = $"Error scanning: {ex.Message}";
        }
    }
    // ── Storage Management ──

    private static string AppDataRoot => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SoundFactory");

    /// <summary>
    /// The app's scratch folder under the user's temp directory.
    /// </summary>
    private static string TempRoot => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "SoundFactory");

    /// <summary>
    /// Gathers the size and file count of each app data folder and writes them into the storage
    /// controls. Size text comes from FormatSize.
    /// </summary>
    private void RefreshStorageInfo()
    {
        try
        {
            string root = AppDataRoot;

            var pckBackups = GetDirInfo(System.IO.Path.Combine(root, "pckbackups"));
            var cmmBackups = GetDirInfo(System.IO.Path.Combine(root, "backups"));
            var pckMeta = GetDirInfo(System.IO.Path.Combine(root, "pckmeta"));
            var cmmMeta = GetDirInfo(System.IO.Path.Combine(root, "metadata"));
            var labels = GetDirInfo(System.IO.Path.Combine(root, "labels"));
            var temp = GetDirInfo(TempRoot);
            var indexCaches = GetIndexCacheInfo();
            var transcodes = GetDirInfo(System.IO.Path.Combine(root, "WwiseConvert"));

            // Fold transcodes temp files into the Temp bucket for display
            temp = (temp.size + transcodes.size, temp.count + transcodes.count);

            // Transcodes are already folded into temp, so they are not added again. Adding
            // transcodes.size here would count it twice. For example, temp at 10 MB and transcodes
            // at 5 MB add 15 MB to the total.
            long totalSize = pckBackups.size + cmmBackups.size + pckMeta.size + cmmMeta.size + labels.size + temp.size + indexCaches.size;

            SetText("StorageTotalSize", FormatSize(totalSize));

            SetText("StoragePckBackupsSize", FormatSize(pckBackups.size));
            // Each count label is blank when a bucket has no files, while its size is still shown.
            SetText("StoragePckBackupsCount", pckBackups.count > 0 ? $"{pckBackups.count} files" : "");

            SetText("StorageCmmBackupsSize", FormatSize(cmmBackups.size));
            SetText("StorageCmmBackupsCount", cmmBackups.count > 0 ? $"{cmmBackups.count} files" : "");

            SetText("StorageMetadataSize", FormatSize(pckMeta.size));
            SetText("StorageMetadataCount", pckMeta.count > 0 ? $"{pckMeta.count} files" : "");

            SetText("StorageCmmMetaSize", FormatSize(cmmMeta.size));
            SetText("StorageCmmMetaCount", cmmMeta.count > 0 ? $"{cmmMeta.count} files" : "");

            SetText("StorageLabelsSize", FormatSize(labels.size));
            SetText("StorageLabelsCount", labels.count > 0 ? $"{labels.count} files" : "");

            SetText("StorageTempSize", FormatSize(temp.size));
            SetText("StorageTempCount", temp.count > 0 ? $"{temp.count} files" : "");

            SetText("StorageIndexCacheSize", FormatSize(indexCaches.size));
            SetText("StorageIndexCacheCount", indexCaches.count > 0 ? $"{indexCaches.count} games" : "");
        }
        catch (Exception ex)
        {
            // Any exception in the block is reported only in the total field. The other labels
            // keep whatever they showed before.
            SetText("StorageTotalSize", $"Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns the total bytes and file count under a folder, including subfolders. A missing
    /// folder or a failed listing gives (0, 0). A file whose length cannot be read is still counted
    /// but adds no bytes; for example, files of 100 and 200 bytes plus one unreadable file give
    /// (300, 3).
    /// </summary>
    private static (long size, int count) GetDirInfo(string dirPath)
    {
        if (!System.IO.Directory.Exists(dirPath)) return (0, 0);
        try
        {
            string[] files = System.IO.Directory.GetFiles(dirPath, "*", System.IO.SearchOption.AllDirectories);
            long size = 0;
            foreach (var f in files) { try { size += new System.IO.FileInfo(f).Length; } catch { } }
            return (size, files.Length);
        }
        catch { return (0, 0); }
    }
}
