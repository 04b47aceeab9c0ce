/*
 * Handles the settings page's control events. Folder and file pickers fill the tool path boxes and
 * colour a status dot. A detector scans fixed drive paths for a game library folder. Toggles write
 * straight into AppSettings.Current and then call AppSettings.Save. The processor, Whisper model
 * and LLM provider dropdowns are rebuilt from their registries or services: each clears its items,
 * refills them, and restores the saved choice by matching each item's Tag string. LLM text
 * handlers store values per provider and then call
 * TitantronCacheService.Instance.RefreshPostProcessor. Storage buttons clear one AppStorageManager
 * area and then rerun RefreshStorage_Click.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SoundFactory.Services.Audio;
using SoundFactory.Services.LLM;
using SoundFactory.Services.LoggingNamespace;
using SoundFactory.Services.Titantron;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ellipse = Avalonia.Controls.Shapes.Ellipse;

namespace SoundFactory.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Shared by TestProcessorConnection_Click and TestLlmConnection_Click. Each one assigns a new
    /// source that cancels itself after 30 seconds, then disposes it and sets the field back to
    /// null in its finally block.
    /// </summary>
    private CancellationTokenSource _processorTestCts;

    // Status brushes for the indicator dots
    private static readonly SolidColorBrush BrushActive = new(Color.Parse("#4ECDC4"));
    /// <summary>
    /// UpdateStatus uses this grey fill for a tool that is not configured and the teal BrushActive
    /// otherwise. Both brushes are static, so every instance of the view shares the same two brush
    /// objects.
    /// </summary>
    private static readonly SolidColorBrush BrushInactive = new(Color.Parse("#555555"));

    // Known Steam install paths to check
    private static readonly string[] SteamCommonPaths = {
        @"C:\Program Files (x86)\Steam\steamapps\common",
        @"C:\Program Files\Steam\steamapps\common",
        @"D:\Steam\steamapps\common",
        @"D:\SteamLibrary\steamapps\common",
        @"E:\Steam\steamapps\common",
        @"E:\SteamLibrary\steamapps\common",
    };

    // WWE 2K game directories in Steam
    private static readonly (string folder, string name)[] KnownWweGames = {
        ("WWE 2K14", "WWE 2K14"),
        ("WWE 2K15", "WWE 2K15"),
        ("WWE 2K16", "WWE 2K16"),
        ("WWE 2K17", "WWE 2K17"),
        ("WWE 2K18", "WWE 2K18"),
        ("WWE 2K19", "WWE 2K19"),
        ("WWE 2K20", "WWE 2K20"),
        ("WWE 2K22", "WWE 2K22"),
        ("WWE 2K23", "WWE 2K23"),
        ("WWE 2K24", "WWE 2K24"),
        ("WWE 2K26", "WWE 2K26"),
    };


    /// <summary>
    /// Only builds the XAML tree. LoadSettings is not called here, so the controls keep their XAML
    /// defaults until LoadSettings runs.
    /// </summary>
    public SettingsView()
    {
        InitializeComponent();
    }


    /// <summary>
    /// Asks WwiseConverterService for an installation folder. When one is returned, writes it into
    /// WwisePath and fills the version and platform lines. A null result only turns the dot grey
    /// and leaves the path text and detail lines as they were.
    /// </summary>
    private void DetectWwise_Click(object sender, RoutedEventArgs e)
    {
        var detected = WwiseConverterService.AutoDetectWwiseFolder();
        if (detected is not null)
        {
            WwisePath.Text = detected;
            UpdateStatus(WwiseStatus, WwiseStatusText, true, $"Detected: {detected}");
            UpdateWwiseDetails(detected);
        }
        else
        {
            UpdateStatus(WwiseStatus, WwiseStatusText, false, "Not found");
        }
    }

    /// <summary>
    /// Opens a folder picker that starts at the current WwisePath when that folder exists. The
    /// chosen folder is written to the text box even when validation fails, so the box can show a
    /// path while the dot reads not found. The version and platform lines are refreshed only for a
    /// folder that passes IsValidWwiseInstallation.
    /// </summary>
    private async void BrowseWwise_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Select Wwise Installation Folder"
        };

        // The Directory.Exists check keeps a typed or outdated path from being used as the
        // dialog's starting folder.
        if (!string.IsNullOrEmpty(WwisePath.Text) && Directory.Exists(WwisePath.Text))
            dialog.Directory = WwisePath.Text;

        // The cast with "as" yields null when the visual root is not a Window. A null result from
        // the dialog is treated as cancellation, and nothing changes.
        var result = await dialog.ShowAsync(this.GetVisualRoot() as Window);

        if (result is not null)
        {
            WwisePath.Text = result;

            if (WwiseConverterService.IsValidWwiseInstallation(result))
            {
                UpdateStatus(WwiseStatus, WwiseStatusText, true, "Valid Wwise installation");
                UpdateWwiseDetails(result);
            }
            else
            {
                UpdateStatus(WwiseStatus, WwiseStatusText, false, "WwiseConsole.exe not found in Authoring\\x64\\Release\\bin");
            }
        }
    }

    /// <summary>
    /// Fills the two detail lines for the given folder. A null version or an empty platform list
    /// blanks that line instead of leaving older text. Example: platforms "Windows" and "Mac"
    /// produce "Platforms: Windows, Mac".
    /// </summary>
    private void UpdateWwiseDetails(string folder)
    {
        var version = WwiseConverterService.GetWwiseVersion(folder);
        var platforms = WwiseConverterService.GetInstalledPlatforms(folder);

        WwiseVersion.Text = version is not null ? $"Version: {version}" : "";
        WwisePlatforms.Text = platforms.Count > 0 ? $"Platforms: {string.Join(", ", platforms)}" : "";
    }

    /// <summary>
    /// Stores the picked folder and then looks for vgmstream-cli.exe directly inside it. The dot
    /// turns teal only when File.Exists finds that file at that exact path.
    /// </summary>
    private async void BrowseVgmstream_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Select vgmstream Folder"
        };

        var result = await dialog.ShowAsync(this.GetVisualRoot() as Window);

        if (result is not null)
        {
            VgmstreamPath.Text = result;
            var exePath = Path.Combine(result, "vgmstream-cli.exe");

            if (File.Exists(exePath))
            {
                UpdateStatus(VgmstreamStatus, VgmstreamStatusText, true, "vgmstream-cli.exe found");
            }
            else
            {
                UpdateStatus(VgmstreamStatus, VgmstreamStatusText, false, "vgmstream-cli.exe not found at root or in x64\\Release");
            }
        }
    }

    /// <summary>
    /// Takes the first selected file and marks the dot teal for any file chosen, including one
    /// picked through the "All Files" filter. No other check runs on the file.
    /// </summary>
    private async void BrowseFfmpeg_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select FFmpeg Executable",
            Filters = new List<FileDialogFilter>
            {
                new() { Name = "Executable", Extensions = { "exe" } },
                new() { Name = "All Files", Extensions = { "*" } }
            }
        };

        var result = await dialog.ShowAsync(this.GetVisualRoot() as Window);

        // Both a null array and an empty array count as no choice; only the first path is used.
        if (result is not null && result.Length > 0)
        {
            FfmpegPath.Text = result[0];
            UpdateStatus(FfmpegStatus, FfmpegStatusText, true, "FFmpeg set");
        }
    }

    /// <summary>
    /// Only updates OutputFolderText. No setting is saved in this handler.
    /// </summary>
    private async void BrowseOutputFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Select Output Folder for Converted Files"
        };

        var result = await dialog.ShowAsync(GetParentWindow());
        if (!string.IsNullOrWhiteSpace(result))
        {
            OutputFolderText.Text = result;
        }
    }

    /// <summary>
    /// Empties the output folder box; no setting is written here.
    /// </summary>
    private void ClearOutputFolder_Click(object sender, RoutedEventArgs e)
    {
        OutputFolderText.Text = "";
    }

    /// <summary>
    /// After a folder is picked, reruns AutoDetectSteam_Click with the same sender and args. That
    /// call checks the new text, rewrites it as the resolved "common" path, and refreshes the
    /// found-games label.
    /// </summary>
    private async void BrowseSteamFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Select Steam Installation Folder"
        };

        var result = await dialog.ShowAsync(GetParentWindow());
        if (!string.IsNullOrWhiteSpace(result))
        {
            SteamFolderText.Text = result;
            AutoDetectSteam_Click(sender, e);
        }
    }

    /// <summary>
    /// Resolves a library "common" directory. It tries the typed folder first as an install root,
    /// then as the steamapps folder, then as the common folder itself, and finally the first
    /// existing entry of SteamCommonPaths. Example: typed "D:\Games\Steam" becomes
    /// "D:\Games\Steam\steamapps\common" when that folder exists. Each KnownWweGames folder found
    /// under the result is counted by its display name.
    /// </summary>
    private void AutoDetectSteam_Click(object sender, RoutedEventArgs e)
    {
        // Find steamapps folder
        string? steamappsPath = null;
        var customSteamFolder = SteamFolderText.Text;

        // Check custom folder first
        if (!string.IsNullOrWhiteSpace(customSteamFolder))
        {
            // User might have selected the parent Steam folder or the steamapps folder
            var direct = Path.Combine(customSteamFolder, "steamapps", "common");
            if (Directory.Exists(direct))
            {
                steamappsPath = direct;
            }
            else if (Path.GetFileName(customSteamFolder).Equals("steamapps", StringComparison.OrdinalIgnoreCase))
            {
                // A folder named steamapps, in any case, uses its "common" child, but only when
                // that child exists. Otherwise steamappsPath stays null and the fixed list is
                // tried.
                var commonPath = Path.Combine(customSteamFolder, "common");
                if (Directory.Exists(commonPath))
                    steamappsPath = commonPath;
            }
            else if (Path.GetFileName(customSteamFolder).Equals("common", StringComparison.OrdinalIgnoreCase))
            {
                // A folder named common is taken as is; whether it exists is checked further down.
                steamappsPath = customSteamFolder;
            }
        }

        // Fall back to known paths
        if (steamappsPath == null)
        {
            // Takes the first existing entry in array order, so the C: entries win over the D: and
            // E: entries.
            foreach (var path in SteamCommonPaths)
            {
                if (Directory.Exists(path))
                {
                    steamappsPath = path;
                    break;
                }
            }
        }

        // The Exists recheck covers the "common" branch, which accepted the typed path without
        // testing it.
        if (steamappsPath == null || !Directory.Exists(steamappsPath))
        {
            // Replaces the typed folder with placeholder text. A later run reads that text as a
            // folder, matches none of the three cases, and falls back to the fixed list.
            SteamFolderText.Text = "Not auto-detected";
            // FindControl returns null when no control in the name scope has that name, hence the
            // null guards used throughout this file.
            var detectedField = this.FindControl<TextBlock>("SteamGamesFound");
            if (detectedField != null)
                detectedField.Text = "Steam not found — use Browse to select your Steam folder";
            return;
        }

        // Find WWE 2K games
        var found = new List<string>();
        // Only checks that each game folder exists; the name half of each tuple is what gets
        // reported.
        foreach (var (folder, name) in KnownWweGames)
        {
            var gamePath = Path.Combine(steamappsPath, folder);
            if (Directory.Exists(gamePath))
            {
                found.Add(name);
            }
        }

        // Writing back the resolved path means an install-root or steamapps selection is shown
        // afterwards as its common subfolder.
        SteamFolderText.Text = steamappsPath;

        var statusLabel = this.FindControl<TextBlock>("SteamGamesFound");
        if (statusLabel != null)
        {
            // Example: two matching folders give "Found 2 … game(s): " followed by the two names,
            // in KnownWweGames order.
            statusLabel.Text = found.Count > 0
                ? $"Found {found.Count} WWE 2K game(s): {string.Join(", ", found)}"
                : "No WWE 2K games detected in this Steam folder";
        }
    }

    /// <summary>
    /// Stores the folder and immediately reports which known mod files it contains.
    /// </summary>
    private async void BrowseBakeFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Select Mod Folder (e.g., MusicList.jsfb folder)"
        };

        var result = await dialog.ShowAsync(GetParentWindow());
        if (!string.IsNullOrWhiteSpace(result))
        {
            BakeFolderText.Text = result;
            UpdateBakeFolderStatus(result);
        }
    }

    /// <summary>
    /// Clears both the box and its status line; no setting is saved here.
    /// </summary>
    private void ClearBakeFolder_Click(object sender, RoutedEventArgs e)
    {
        BakeFolderText.Text = "";
        var status = this.FindControl<TextBlock>("BakeFolderStatus");
        if (status != null) status.Text = "";
    }

    /// <summary>
    /// Reports one of four states: the folder is missing, known files were found, only other files
    /// exist, or the folder is empty. Only the folder's top level is examined, both for the known
    /// names and for Directory.GetFiles.
    /// </summary>
    private void UpdateBakeFolderStatus(string folder)
    {
        var status = this.FindControl<TextBlock>("BakeFolderStatus");
        if (status == null) return;

        // An empty string also fails Directory.Exists, so LoadSettings with no saved folder shows
        // this warning.
        if (!Directory.Exists(folder))
        {
            status.Text = "⚠ Folder does not exist";
            return;
        }

        // Check for known merge-safe files
        var known = new[] { "MusicList.jsfb", "TitantronList.jsfb", "MusicInfoList.jsfb", "MusicList.jsfb.xb" };
        // File names are matched exactly as listed. Example: a folder holding TitantronList.jsfb
        // and MusicList.jsfb shows "✓ Watching 2 file(s): MusicList.jsfb, TitantronList.jsfb", in
        // the order of the known array.
        var found = known.Where(f => File.Exists(Path.Combine(folder, f))).ToList();

        if (found.Count > 0)
        {
            status.Text = $"✓ Watching {found.Count} file(s): {string.Join(", ", found)}";
        }
        else
        {
            // GetFiles builds the full array before Any checks it for at least one entry.
            var anyFiles = Directory.GetFiles(folder).Any();
            status.Text = anyFiles
                ? "Folder has files but no known mod files detected"
                : "Folder is empty — waiting for mod files";
        }
    }

    /// <summary>
    /// Accepts a single .wproj file, shows its path, and fingerprints it for the status line.
    /// </summary>
    private async void BrowseLegacyWproj_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select Wwise 2015 .wproj template",
            AllowMultiple = false,
            Filters = new List<FileDialogFilter>
            {
                new() { Name = "Wwise project", Extensions = { "wproj" } },
            }
        };

        var result = await dialog.ShowAsync(GetParentWindow());
        // The property pattern rejects both null and an empty array and binds the array to paths
        // in one step.
        if (result is { Length: > 0 } paths && !string.IsNullOrWhiteSpace(paths[0]))
        {
            LegacyWprojText.Text = paths[0];
            UpdateLegacyWprojStatus(paths[0]);
        }
    }

    /// <summary>
    /// Clears the path box and the fingerprint line; no setting is saved here.
    /// </summary>
    private void ClearLegacyWproj_Click(object sender, RoutedEventArgs e)
    {
        LegacyWprojText.Text = "";
        var status = this.FindControl<TextBlock>("LegacyWprojStatus");
        if (status != null) status.Text = "";
    }

    /// <summary>
    /// Writes the selected item's Tag straight into the static BasePS3PCKService.LegacyPlatform, so
    /// the change applies across the whole process. A cleared selection, or an item without a
    /// string Tag, changes nothing.
    /// </summary>
    private void LegacyPlatformCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (LegacyPlatformCombo.SelectedItem is not ComboBoxItem { Tag: string code }) return;
        BasePS3PCKService.LegacyPlatform = code;
    }

    /// <summary>
    /// Fingerprints the file through WprojTemplateManager, which returns a hash, a name and a
    /// badge. A "corrupt" badge gives an error line; any other badge is shown with the first 12
    /// hash characters. Any exception, including the one the [..12] slice throws for a hash shorter
    /// than 12 characters, becomes an "Invalid .wproj" line.
    /// </summary>
    private void UpdateLegacyWprojStatus(string path)
    {
        var status = this.FindControl<TextBlock>("LegacyWprojStatus");
        if (status == null) return;

        if (!File.Exists(path))
        {
            status.Text = "⚠ File not found";
            return;
        }

        try
        {
            var (hash, name, badge) = WprojTemplateManager.FingerprintTemplate(path);
            if (badge == "corrupt")
            {
                status.Text = $"✗ {name} ({hash[..12]}...) — Banks.xml {name} invalid; cannot build templates from this project. Open in Wwise and GenerateSoundBanks.";
                return;
            }
            status.Text = $"✓ {name} ({badge}, hash={hash[..12]}...)";
        }
        catch (Exception ex)
        {
            status.Text = $"✗ Invalid .wproj: {ex.Message}";
        }
    }

    /// <summary>
    /// Lists each .bin file at the top level of the model folder as a button in a modal window
    /// built in code. When no file exists, the status line says so and no window opens. Clicking a
    /// button saves the path to AppSettings, updates the label, closes the window and reloads the
    /// dropdown.
    /// </summary>
    private async void BrowseWhisperModel_Click(object sender, RoutedEventArgs e)
    {
        var folder = WhisperModelStorage.GetModelFolder();
        var files = System.IO.Directory.GetFiles(folder, "*.bin");

        if (files.Length == 0)
        {
            var status = this.FindControl<TextBlock>("WhisperModelStatus");
            if (status != null)
                status.Text = "No models found in folder.";
            return;
        }

        // Build a simple dialog listing available models
        var dialog = new Window
        {
            Title = "Select Whisper Model",
            Width = 480, Height = 320,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush.Parse("#14141C"),
        };

        var panel = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = "Available Whisper Models",
            FontSize = 15, FontWeight = Avalonia.Media.FontWeight.Bold,
            Foreground = Brush.Parse("#E8E6F0"),
        });

        // Sorted by full path with the default string comparer. All paths share the same folder
        // prefix, so the order follows the file names.
        foreach (var file in files.OrderBy(f => f))
        {
            var btn = new Button
            {
                Content = Path.GetFileName(file),
                Background = Brush.Parse("#1C1C24"),
                Foreground = Brush.Parse("#E8E6F0"),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                Padding = new Avalonia.Thickness(12, 8),
                CornerRadius = new Avalonia.CornerRadius(6),
            };
            // Copies the current file into a local that the click lambda captures, so each button
            // keeps its own path.
            var path = file;
            btn.Click += async (_, _) =>
            {
                // This is a local service instance, separate from the _whisperService field that
                // LoadWhisperModelDropdown reads. It goes out of scope when the click handler
                // ends.
                var svc = new WhisperTranscriptionService();
                svc.ActiveModelPath = path;
                AppSettings.Current.WhisperModelPath = path;
                AppSettings.Save();

                var label = this.FindControl<TextBlock>("WhisperModelStatus");
                if (label != null)
                    label.Text = !string.IsNullOrWhiteSpace(path)
                        ? $"Active: {Path.GetFileName(path)}"
                        : "No model loaded";

                // The window is closed before the dropdown reload below is awaited.
                dialog.Close();

                // Refresh the model dropdown
                var whisperLabel = this.FindControl<ComboBox>("WhisperModelCombo");
                // Both branches end up in LoadWhisperModelDropdown, because
                // LoadWhisperModelOptions only awaits it. An empty combo and a filled one are
                // refilled the same way.
                if (whisperLabel != null && whisperLabel.ItemCount == 0)
                    await LoadWhisperModelOptions();
                else
                    await LoadWhisperModelDropdown();
            };
            panel.Children.Add(btn);
        }

        dialog.Content = new ScrollViewer { Content = panel };
        // Opens the window as modal over the parent window. The await returns once a model button
        // closes the window or the user dismisses it.
        await dialog.ShowDialog(GetParentWindow());
    }

    // ==================== WHISPER MODEL MANAGEMENT ====================
    // These methods work with the dropdown-based model selector

    private readonly WhisperTranscriptionService _whisperService = new();

    // ==================== V2 / V3 PROCESSOR MANAGEMENT ====================

    private async void RefreshProcessors_Click(object sender, RoutedEventArgs e)
    {
        // LoadProcessorTypeDropdown writes an availability line into ProcessorTestStatus, and the
        // lines below then replace it with an empty string.
        await LoadProcessorTypeDropdown();

        var status = this.FindControl<TextBlock>("ProcessorTestStatus");
        if (status != null)
            status.Text = "";
    }

    /// <summary>
    /// Each available processor type becomes a ComboBoxItem. Its Content joins a display name and a
    /// hardware note, and its Tag holds the raw type string that later matches the selection. An
    /// unlisted type string shows as its own name with an empty note.
    /// </summary>
    private async Task LoadProcessorTypeDropdown()
    {
        var combo = this.FindControl<ComboBox>("ProcessorTypeCombo");
        if (combo == null) return;

        // ItemsSource is cleared first because an Avalonia ItemsControl rejects direct changes to
        // Items while ItemsSource is set.
        combo.ItemsSource = null;
        combo.Items.Clear();

        var available = AudioProcessorRegistry.GetAvailableTypes();
        // ResolveSelectedType is given the list just read. An empty result skips the selection
        // loop below.
        var selectedType = AudioProcessorRegistry.ResolveSelectedType(available);

        foreach (var type in available)
        {
            // The ProcessorType members are used as constant patterns, so they must be const
            // strings. The discard arm shows any other type by its raw string.
            var name = type switch
            {
                ProcessorType.V2 => "V2 — Qwen3-ASR-1.7B (0.9B Audio + 0.8B Vocal) — Local GPU",
                ProcessorType.V3 => "V3 — Qwen3-ASR + Demucs (0.35B) — Local GPU",
                ProcessorType.Mock => "Mock (stub — not for production)",
                _ => type
            };
            var desc = type switch
            {
                ProcessorType.V2 => "GGML splits: 1.9GB Audio (Q4_K) + 1.6GB Vocal (Q8_0) — Works on RTX 4080+ (16GB)",
                ProcessorType.V3 => "Demucs vocal separation + Qwen3-ASR 2.0B unified (4.9GB) — Needs 24GB+ VRAM. <2GB with INT4 quant",
                ProcessorType.Mock => "Quick test — no real transcription",
                _ => ""
            };

            combo.Items.Add(new ComboBoxItem
            {
                Content = $"{name}  —  {desc}",
                Tag = type
            });
        }

        // Compares each Tag with selectedType by exact, case-sensitive string equality and selects
        // the first match.
        if (selectedType.Length > 0)
        {
            for (int i = 0; i < combo.Items.Count; i++)
            {
                if (combo.Items[i] is ComboBoxItem item && item.Tag is string t && t == selectedType)
                {
                    combo.SelectedIndex = i;
                    break;
                }
            }
        }

        // After Items.Clear, an empty list gets an explicit -1 so no earlier index is left behind.
        if (combo.Items.Count == 0)
            combo.SelectedIndex = -1;

        var status = this.FindControl<TextBlock>("ProcessorTestStatus");
        if (status != null)
        {
            // Example: with two types available and V2 resolved, the line reads "2 processor(s)
            // available. Using: " followed by the registry's DisplayName for V2. When Get returns
            // null, the raw type string is shown instead.
            status.Text = available.Any()
                ? $"{available.Count} processor(s) available. Using: {AudioProcessorRegistry.Get(selectedType)?.DisplayName ?? selectedType}"
                : "No local processors installed. Using Mock stub.";
        }
    }

    /// <summary>
    /// Checks the selected processor in two stages. IsUsable decides between a not-installed
    /// message and actually constructing the processor through AudioProcessorRegistry.Create. The
    /// processor's DisplayName and the registry's MinVramGb then make up the success line.
    /// Exceptions thrown by Create or Get are shown as the status text.
    /// </summary>
    private async void TestProcessorConnection_Click(object sender, RoutedEventArgs e)
    {
        var combo = this.FindControl<ComboBox>("ProcessorTypeCombo");
        // Returns without changing the status line when nothing is selected or the selection is
        // not a ComboBoxItem.
        if (combo?.SelectedItem is not ComboBoxItem selected) return;

        var selectedType = selected.Tag as string;
        if (string.IsNullOrWhiteSpace(selectedType)) return;

        var status = this.FindControl<TextBlock>("ProcessorTestStatus");
        if (status != null) status.Text = "Testing...";

        // The previous test's source is cancelled before being disposed, so any holder of its
        // token is signalled first. The new source cancels itself after 30 seconds.
        _processorTestCts?.Cancel();
        _processorTestCts?.Dispose();
        _processorTestCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        try
        {
            var usable = AudioProcessorRegistry.IsUsable(selectedType);
            if (!usable)
            {
                if (status != null)
                    status.Text = "✗ Not installed. Run setup-qwen.bat first.";
            }
            else
            {
                var processor = AudioProcessorRegistry.Create(selectedType);
                var description = processor.DisplayName;
                var info = AudioProcessorRegistry.Get(selectedType);
                // Example: a MinVramGb of 16 gives " (~16GB VRAM)". When the registry has no
                // entry, the suffix is empty.
                var vram = info != null ? $" (~{info.MinVramGb}GB VRAM)" : "";

                if (status != null)
                    status.Text = $"✓ {description}{vram}";
            }
        }
        catch (OperationCanceledException)
        {
            if (status != null) status.Text = "✗ Test timed out";
        }
        catch (Exception ex)
        {
            if (status != null) status.Text = $"✗ {ex.Message}";
        }
        finally
        {
            // Setting the field to null lets the next run's ?. calls skip the cancel and dispose.
            _processorTestCts?.Dispose();
            _processorTestCts = null;
        }
    }

    // ==================== LEGACY WHISPER MODEL MANAGEMENT ====================

    private async void RefreshWhisperModels_Click(object sender, RoutedEventArgs e)
    {
        // Rebuilds the model list from _whisperService without downloading anything.
        await LoadWhisperModelDropdown();
    }

    /// <summary>
    /// Disables the clicked button and shows the progress bar while the download runs. The finally
    /// block restores both whether the download succeeds, returns false or throws.
    /// Progress&lt;double&gt; captures the synchronization context when it is constructed, here the
    /// UI thread, so its callback can set the bar's value.
    /// </summary>
    private async void DownloadWhisperModel_Click(object sender, RoutedEventArgs e)
    {
        var btn = sender as Button;
        if (btn != null) btn.IsEnabled = false;

        var progress = this.FindControl<ProgressBar>("WhisperDownloadProgress");
        if (progress != null)
        {
            progress.IsVisible = true;
            progress.Value = 0;
        }

        var label = this.FindControl<TextBlock>("WhisperModelStatus");
        if (label != null) label.Text = "Downloading...";

        try
        {
            var progressReporter = new System.Progress<double>(p =>
            {
                // The reported value is assigned as is, so its scale must match the bar's Minimum
                // and Maximum.
                if (progress != null) progress.Value = p;
            });

            var ok = await _whisperService.DownloadDefaultModelAsync(progressReporter);
            if (ok)
            {
                // The success text names a fixed file rather than reading the file name from the
                // service.
                if (label != null) label.Text = "Model ready: ggml-small.en.bin";
            }
            else
            {
                if (label != null) label.Text = "Download failed — check log";
            }
        }
        catch (System.Exception ex)
        {
            // Failures are written to the log and also shown in the status line.
            Log.Log.WriteLine($"[Settings] Whisper download error: {ex.Message}");
            if (label != null) label.Text = $"Error: {ex.Message}";
        }
        finally
        {
            if (btn != null) btn.IsEnabled = true;
            if (progress != null) progress.IsVisible = false;
        }
    }

    /// <summary>
    /// Refills the combo from _whisperService.GetModelsAsync and tags each item with its file name.
    /// The item whose name matches the active model's file name, ignoring case, is selected.
    /// SelectedIndex is set on every match, so if several names match, the last one stays selected.
    /// </summary>
    private async Task LoadWhisperModelDropdown()
    {
        var combo = this.FindControl<ComboBox>("WhisperModelCombo");
        if (combo == null) return;

        combo.ItemsSource = null;
        combo.Items.Clear();

        var models = await _whisperService.GetModelsAsync();
        var activeModel = _whisperService.ActiveModelPath;
        string? activeFilename = activeModel != null ? Path.GetFileName(activeModel) : null;

        foreach (var model in models)
        {
            var sizeMb = WhisperTranscriptionService.FormatSize(model.Length);
            combo.Items.Add(new ComboBoxItem
            {
                Content = $"{model.Filename}  —  {model.Language} / {model.Quantization}  ({sizeMb}, {model.RamRequirement} RAM)",
                Tag = model.Filename
            });

            if (activeFilename != null
                && model.Filename.Equals(activeFilename, System.StringComparison.OrdinalIgnoreCase))
            {
                // Items.Count - 1 is the index of the item just added.
                combo.SelectedIndex = combo.Items.Count - 1;
            }
        }

        if (combo.Items.Count == 0)
            combo.SelectedIndex = -1;

        var habStatus = this.FindControl<TextBlock>("WhisperModelStatus");
        if (habStatus != null)
        {
            habStatus.Text = models.Count > 0
                ? $"{models.Count} model(s) available"
                : "No Whisper models found in Data/Models/";
        }
    }

    // ==================== LLM PROVIDER MANAGEMENT ====================

    /// <summary>
    /// Populates the LLM provider dropdown from the AI processor registry
    /// and shows/hides the API key panel as needed.
    /// </summary>
    private async Task LoadLlmProviderDropdown()
    {
        // Each provider type the AI registry lists becomes one item, with a fixed label for the
        // five known types and the raw string for any other.
        var combo = this.FindControl<ComboBox>("LlmProviderCombo");
        if (combo == null) return;

        combo.ItemsSource = null;
        combo.Items.Clear();

        // The same list feeds both the items and ResolveSelectedType, so the resolved type can be
        // matched against the item Tags below.
        var available = AiProcessorRegistry.GetAvailableTypes();
        var selectedType = AiProcessorRegistry.ResolveSelectedType(available);

        foreach (var type in available)
        {
            // Use the typed name which embeds provider + cost info
            var label = type switch
            {
                AiProcessorType.Ollama => "Ollama (local) — Free",
                AiProcessorType.OpenAI => "OpenAI — $ key required",
                AiProcessorType.Anthropic => "Anthropic Claude — $ key required",
                AiProcessorType.Gemini => "Google Gemini — $ key required",
                AiProcessorType.Custom => "Custom OpenAI-compatible — endpoint + key",
                _ => type
            };

            // The Tag holds the raw provider string. The provider, key, model, endpoint and test
            // handlers all read it back.
            combo.Items.Add(new ComboBoxItem
            {
                Content = label,
                Tag = type
            });
        }

        // Restore selection
        if (selectedType.Length > 0)
        {
            // Restores the saved provider by an exact Tag match, stopping at the first hit.
            for (int i = 0; i < combo.Items.Count; i++)
            {
                if (combo.Items[i] is ComboBoxItem { Tag: string t } && t == selectedType)
                {
                    combo.SelectedIndex = i;
                    break;
                }
            }
        }

        // An empty list gets an explicit -1 so no index is left over from before the Clear.
        if (combo.Items.Count == 0)
            combo.SelectedIndex = -1;

        // Show/hide panels + populate fields
        ShowLlmPanels(selectedType);

        var statusTxt = this.FindControl<TextBlock>("LlmProviderHint");
        if (statusTxt != null)
        {
            // ResolveSelectedType is called a second time with the same list to pick the hint
            // text.
            var label = AiProcessorRegistry.ResolveSelectedType(available);
            // The AiProcessorType members are constant patterns; any unlisted type shows "Using: "
            // followed by its raw string.
            statusTxt.Text = label switch
            {
                AiProcessorType.Ollama => "Ollama — runs locally, no API key needed",
                AiProcessorType.OpenAI => "OpenAI — set your API key below for cloud post-processing",
                AiProcessorType.Anthropic => "Anthropic Claude — set your API key below",
                AiProcessorType.Gemini => "Google Gemini — set your API key below",
                AiProcessorType.Custom => "Custom endpoint — configure URL, model, and key below",
                _ => $"Using: {label}"
            };
        }
    }

    /// <summary>
    /// Shows API key / endpoint / model panels based on the selected provider type,
    /// and populates them from saved settings.
    /// </summary>
    private void ShowLlmPanels(string? type)
    {
        // Looks up every panel and box by name on each call and skips any that are missing. A
        // non-empty type string that the switch below does not handle leaves the API key and
        // endpoint panels as they were, while the model panel is still shown.
        var apiPanel = this.FindControl<StackPanel>("LlmApiKeyPanel");
        var modelPanel = this.FindControl<StackPanel>("LlmModelPanel");
        var endpointPanel = this.FindControl<StackPanel>("LlmEndpointPanel");
        var testStatus = this.FindControl<TextBlock>("LlmTestStatus");

        // Reset
        if (testStatus != null) testStatus.Text = "";

        var apiKeyBox = this.FindControl<TextBox>("LlmApiKeyText");
        var modelBox = this.FindControl<TextBox>("LlmModelText");
        var endpointBox = this.FindControl<TextBox>("LlmEndpointText");
        // All three boxes are emptied before filling, so values shown for the previous provider do
        // not carry over. A blank type or Ollama stops here with every box empty and every panel
        // hidden.
        if (apiKeyBox != null) apiKeyBox.Text = "";
        if (modelBox != null) modelBox.Text = "";
        if (endpointBox != null) endpointBox.Text = "";

        if (string.IsNullOrWhiteSpace(type) || type == AiProcessorType.Ollama)
        {
            if (apiPanel != null) apiPanel.IsVisible = false;
            if (modelPanel != null) modelPanel.IsVisible = false;
            if (endpointPanel != null) endpointPanel.IsVisible = false;
            return;
        }

        // Populate saved values
        switch (type)
        {
            case AiProcessorType.OpenAI:
                if (apiPanel != null) apiPanel.IsVisible = true;
                // The model panel is hidden here, but the model box is still filled. The
                // assignment after the switch then makes the panel visible, because every type
                // that reaches it is not Ollama.
                if (modelPanel != null) modelPanel.IsVisible = false;
                if (endpointPanel != null) endpointPanel.IsVisible = false;
                if (apiKeyBox != null) apiKeyBox.Text = AppSettings.Current.LlmOpenAiKey;
                if (modelBox != null) modelBox.Text = AppSettings.Current.LlmOpenAiModel;
                break;

            case AiProcessorType.Anthropic:
                if (apiPanel != null) apiPanel.IsVisible = true;
                if (modelPanel != null) modelPanel.IsVisible = false;
                if (endpointPanel != null) endpointPanel.IsVisible = false;
                if (apiKeyBox != null) apiKeyBox.Text = AppSettings.Current.LlmAnthropicKey;
                if (modelBox != null) modelBox.Text = AppSettings.Current.LlmAnthropicModel;
                break;

            case AiProcessorType.Gemini:
                if (apiPanel != null) apiPanel.IsVisible = true;
                if (modelPanel != null) modelPanel.IsVisible = false;
                if (endpointPanel != null) endpointPanel.IsVisible = false;
                if (apiKeyBox != null) apiKeyBox.Text = AppSettings.Current.LlmGeminiKey;
                if (modelBox != null) modelBox.Text = AppSettings.Current.LlmGeminiModel;
                break;

            case AiProcessorType.Custom:
                // Custom is the only case that shows the endpoint panel and fills the endpoint
                // box.
                if (apiPanel != null) apiPanel.IsVisible = true;
                if (endpointPanel != null) endpointPanel.IsVisible = true;
                if (apiKeyBox != null) apiKeyBox.Text = AppSettings.Current.LlmCustomKey;
                if (modelBox != null) modelBox.Text = AppSettings.Current.LlmCustomModel;
                if (endpointBox != null) endpointBox.Text = AppSettings.Current.LlmCustomEndpoint;
                break;
        }

        // Show model panel for cloud providers (optional — default used if blank)
        if (modelPanel != null)
            modelPanel.IsVisible = type != AiProcessorType.Ollama;
    }

    /// <summary>
    /// Reads the provider from the combo rather than from the event args and saves it through
    /// AiProcessorRegistry.Persist. It then redraws the panels with that provider's saved values
    /// and rebuilds the post-processor. A cleared selection, or an item without a string Tag,
    /// returns before anything is saved.
    /// </summary>
    private async void LlmProvider_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (this.FindControl<ComboBox>("LlmProviderCombo")?.SelectedItem is not ComboBoxItem item
            || item.Tag is not string type)
            return;

        // Persist and refresh UI
        AiProcessorRegistry.Persist(type);
        ShowLlmPanels(type);

        // Rebuild PostProcessor with new type
        TitantronCacheService.Instance.RefreshPostProcessor();

        var hint = this.FindControl<TextBlock>("LlmProviderHint");
        if (hint != null)
        {
            hint.Text = type switch
            {
                AiProcessorType.Ollama => "Ollama — runs locally, no API key needed",
                AiProcessorType.OpenAI => "OpenAI — set your API key below",
                AiProcessorType.Anthropic => "Anthropic — set your API key below",
                AiProcessorType.Gemini => "Gemini — set your API key below",
                AiProcessorType.Custom => "Custom endpoint — configure URL and key below",
                _ => $"Using: {type}"
            };
        }
    }

    /// <summary>
    /// Saves the key box into the setting of the provider selected in the combo. It then resets the
    /// registry cache, rebuilds the whole provider dropdown and refreshes the post-processor. The
    /// rebuild calls ShowLlmPanels, which rewrites the key box from the value just saved. An Ollama
    /// or empty selection returns before anything is saved.
    /// </summary>
    private async void LlmApiKey_Changed(object? sender, RoutedEventArgs e)
    {
        var type = this.FindControl<ComboBox>("LlmProviderCombo")?.SelectedItem is ComboBoxItem item
            ? item.Tag as string : null;
        if (string.IsNullOrWhiteSpace(type) || type == AiProcessorType.Ollama) return;

        var box = this.FindControl<TextBox>("LlmApiKeyText");
        if (box == null) return;

        switch (type)
        {
            case AiProcessorType.OpenAI:
                // A null Text is stored as an empty string, as in the model and endpoint handlers.
                AppSettings.Current.LlmOpenAiKey = box.Text ?? "";
                break;
            case AiProcessorType.Anthropic:
                AppSettings.Current.LlmAnthropicKey = box.Text ?? "";
                break;
            case AiProcessorType.Gemini:
                AppSettings.Current.LlmGeminiKey = box.Text ?? "";
                break;
            case AiProcessorType.Custom:
                AppSettings.Current.LlmCustomKey = box.Text ?? "";
                break;
        }

        AppSettings.Save();
        AiProcessorRegistry.ResetCache();
        await LoadLlmProviderDropdown();

        TitantronCacheService.Instance.RefreshPostProcessor();
    }

    /// <summary>
    /// Follows the same per-provider pattern as the key handler, but without resetting the registry
    /// cache or rebuilding the dropdown. A blank model string is saved as it is.
    /// </summary>
    private async void LlmModel_Changed(object? sender, RoutedEventArgs e)
    {
        var type = this.FindControl<ComboBox>("LlmProviderCombo")?.SelectedItem is ComboBoxItem item
            ? item.Tag as string : null;
        if (string.IsNullOrWhiteSpace(type) || type == AiProcessorType.Ollama) return;

        var box = this.FindControl<TextBox>("LlmModelText");
        if (box == null) return;

        switch (type)
        {
            case AiProcessorType.OpenAI:
                AppSettings.Current.LlmOpenAiModel = box.Text ?? "";
                break;
            case AiProcessorType.Anthropic:
                AppSettings.Current.LlmAnthropicModel = box.Text ?? "";
                break;
            case AiProcessorType.Gemini:
                AppSettings.Current.LlmGeminiModel = box.Text ?? "";
                break;
            case AiProcessorType.Custom:
                AppSettings.Current.LlmCustomModel = box.Text ?? "";
                break;
        }

        AppSettings.Save();

        TitantronCacheService.Instance.RefreshPostProcessor();
    }

    /// <summary>
    /// Only the Custom provider has an endpoint setting, so any other selection returns without
    /// saving.
    /// </summary>
    private async void LlmEndpoint_Changed(object? sender, RoutedEventArgs e)
    {
        var type = this.FindControl<ComboBox>("LlmProviderCombo")?.SelectedItem is ComboBoxItem item
            ? item.Tag as string : null;
        if (type != AiProcessorType.Custom) return;

        var box = this.FindControl<TextBox>("LlmEndpointText");
        if (box == null) return;

        AppSettings.Current.LlmCustomEndpoint = box.Text ?? "";
        AppSettings.Save();

        TitantronCacheService.Instance.RefreshPostProcessor();
    }

    /// <summary>
    /// Checks the saved settings, not the text boxes, for the selected provider. Every type other
    /// than Ollama needs a key, and Custom also needs an endpoint. Once both checks pass, it
    /// rebuilds the post-processor. Success means the checks passed and RefreshPostProcessor did
    /// not throw. Failures turn the text red (#FF5252), and success turns it teal, the same colour
    /// as BrushActive.
    /// </summary>
    private async void TestLlmConnection_Click(object sender, RoutedEventArgs e)
    {
        var status = this.FindControl<TextBlock>("LlmTestStatus");
        if (status != null) { status.Text = "Testing..."; }

        // Assigns a new 30-second source to the field shared with the processor test. The finally
        // block cancels it, disposes it and clears the field.
        _processorTestCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        try
        {
            var type = this.FindControl<ComboBox>("LlmProviderCombo")?.SelectedItem is ComboBoxItem item
                ? item.Tag as string : null;

            if (string.IsNullOrWhiteSpace(type))
            {
                if (status != null)
                {
                    status.Text = "✗ No provider selected";
                    status.Foreground = new SolidColorBrush(Color.Parse("#FF5252"));
                }
                return;
            }

            // Check if cloud provider has API key
            if (type != AiProcessorType.Ollama)
            {
                // An unknown type other than Ollama maps to false, so it is reported as a missing
                // key.
                var hasKey = type switch
                {
                    AiProcessorType.OpenAI => !string.IsNullOrWhiteSpace(AppSettings.Current.LlmOpenAiKey),
                    AiProcessorType.Anthropic => !string.IsNullOrWhiteSpace(AppSettings.Current.LlmAnthropicKey),
                    AiProcessorType.Gemini => !string.IsNullOrWhiteSpace(AppSettings.Current.LlmGeminiKey),
                    AiProcessorType.Custom => !string.IsNullOrWhiteSpace(AppSettings.Current.LlmCustomKey),
                    _ => false
                };

                if (!hasKey)
                {
                    if (status != null)
                    {
                        status.Text = "✗ API key not set";
                        status.Foreground = new SolidColorBrush(Color.Parse("#FF5252"));
                    }
                    return;
                }

                // hasEndpoint can only be true for Custom, so the check below applies to Custom
                // alone.
                var hasEndpoint = type == AiProcessorType.Custom
                    && !string.IsNullOrWhiteSpace(AppSettings.Current.LlmCustomEndpoint);
                if (type == AiProcessorType.Custom && !hasEndpoint)
                {
                    if (status != null)
                    {
                        status.Text = "✗ Endpoint not set";
                        status.Foreground = new SolidColorBrush(Color.Parse("#FF5252"));
                    }
                    return;
                }
            }

            // Uses the singleton instance, so the rebuilt post-processor is the one the rest of
            // the app uses.
            var serviceBefore = TitantronCacheService.Instance;

            // Use the PostProcessor via RefreshPostProcessor
            serviceBefore.RefreshPostProcessor();

            if (status != null)
            {
                status.Text = "✓ Provider configured — test with a music map transcription at high petch";
                status.Foreground = new SolidColorBrush(Color.Parse("#4ECDC4"));
            }
        }
        catch (Exception ex)
        {
            if (status != null)
            {
                status.Text = $"✗ {ex.Message}";
                status.Foreground = new SolidColorBrush(Color.Parse("#FF5252"));
            }
        }
        finally
        {
            _processorTestCts?.Cancel();
            _processorTestCts?.Dispose();
            _processorTestCts = null;
        }
    }

    /// <summary>
    /// Flips RevealPassword. PasswordChar is set to '\0' while the key is revealed, so no mask
    /// character applies, and back to '•' when it is hidden again.
    /// </summary>
    private void ToggleLlmKeyVisibility_Click(object sender, RoutedEventArgs e)
    {
        var box = this.FindControl<TextBox>("LlmApiKeyText");
        if (box == null) return;
        box.RevealPassword = !box.RevealPassword;
        box.PasswordChar = box.RevealPassword ? '\0' : '•';
    }

    // ==================== HELPERS ====================

    private async Task LoadWhisperModelOptions()
    {
        // Only awaits LoadWhisperModelDropdown, so both names lead to the same refill.
        await LoadWhisperModelDropdown();
    }

    /// <summary>
    /// MATCH Tier 2/3/4 supplementary tools (all optional).
    /// </summary>
    private void LoadMatchSupplementaryTooling()
    {
        // LLM provider dropdown
        _ = LoadLlmProviderDropdown();
    }

    /// <summary>
    /// Reads the checkbox by name rather than from the sender. An indeterminate (null) state is
    /// saved as false.
    /// </summary>
    private async void AlwaysOverwrite_Changed(object? sender, RoutedEventArgs e)
    {
        var check = this.FindControl<CheckBox>("AlwaysOverwriteCheck");
        if (check != null)
        {
            AppSettings.Current.AlwaysOverwriteOnReplace = check.IsChecked ?? false;
            AppSettings.Save();
        }
    }

    /// <summary>Toggle controller/gamepad support on or off.</summary>
    private void ControllerEnabled_Changed(object? sender, RoutedEventArgs e)
    {
        var check = this.FindControl<CheckBox>("ControllerEnabledCheck");
        if (check != null)
        {
            // A null IsChecked is saved as true here, whereas the overwrite and auto-cache toggles
            // save null as false.
            AppSettings.Current.ControllerSupportEnabled = check.IsChecked ?? true;
            AppSettings.Save();
        }
    }

    /// <summary>Toggle titantron video playback.</summary>
    private void TitantronEnabled_Changed(object? sender, RoutedEventArgs e)
    {
        var check = this.FindControl<CheckBox>("TitantronEnabledCheck");
        if (check != null)
        {
            // A null state maps to true, as for the controller toggle.
            AppSettings.Current.TitantronEnabled = check.IsChecked ?? true;
            AppSettings.Save();
        }
    }

    /// <summary>Toggle titantron auto-cache (downloads videos in background for instant replay).</summary>
    private void TitantronAutoCache_Changed(object? sender, RoutedEventArgs e)
    {
        var check = this.FindControl<CheckBox>("TitantronAutoCacheCheck");
        if (check != null)
        {
            // A null state maps to false.
            AppSettings.Current.TitantronAutoCache = check.IsChecked ?? false;
            AppSettings.Save();
        }
    }

    /// <summary>Bundle cached titantron videos to a zip file for sharing.</summary>
    private async void BundleTitantrons_Click(object? sender, RoutedEventArgs e)
    {
        // Asks for a save path, then zips the cache directory on a worker thread. The suggested
        // file name embeds the current date as yyyyMMdd.
        var cacheDir = TitantronCacheService.Instance.GetCacheDirectory();
        // Only top-level files are counted, so a cache that holds only subfolders is reported as
        // having nothing to bundle.
        if (!Directory.Exists(cacheDir) || !Directory.GetFiles(cacheDir).Any())
        {
            var statusTxt = this.FindControl<TextBlock>("TitantronCacheStatusText");
            if (statusTxt != null)
                statusTxt.Text = "No cached videos to bundle.";
            return;
        }

        var saveDialog = new Avalonia.Controls.SaveFileDialog
        {
            Title = "Bundle Titantron Cache",
            DefaultExtension = ".zip",
            Filters = new List<FileDialogFilter>
            {
                new() { Name = "Zip Archives", Extensions = { "zip" } }
            },
            InitialFileName = $"SoundFactory_Titantrons_{DateTime.Now:yyyyMMdd}.zip"
        };

        var result = await saveDialog.ShowAsync(GetParentWindow());
        if (string.IsNullOrWhiteSpace(result)) return;

        try
        {
            var zipPath = result;
            // Adds .zip when the chosen name lacks it, ignoring case. Example: "bundle" becomes
            // "bundle.zip", while "b.ZIP" is left alone.
            if (!zipPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                zipPath += ".zip";

            var statusTxt = this.FindControl<TextBlock>("TitantronCacheStatusText");
            if (statusTxt != null) statusTxt.Text = "Bundling...";

            // Task.Run keeps compression off the UI thread. Fastest favours speed over ratio, and
            // false stores the entries without the cache folder's own name as a root.
            await Task.Run(() =>
            {
                // ZipFile.CreateFromDirectory throws when the target file already exists, so any
                // existing file is deleted first.
                if (File.Exists(zipPath)) File.Delete(zipPath);
                ZipFile.CreateFromDirectory(cacheDir, zipPath, System.IO.Compression.CompressionLevel.Fastest, false);
            });

            if (statusTxt != null)
            {
                var size = new FileInfo(zipPath).Length;
                // Integer division by 1048576 (one MiB) truncates. Example: 900 KB of cache and a
                // 700 KB zip both show as 0MB. The first figure comes from GetCacheSizeBytes and
                // the second from the written file.
                statusTxt.Text = $"Bundled {TitantronCacheService.Instance.GetCacheSizeBytes() / 1048576}MB → {size / 1048576}MB";
            }
        }
        catch (Exception ex)
        {
            // Errors go only to standard error; the status line is not updated on this path.
            Console.Error.WriteLine($"[Settings] Bundle error: {ex.Message}");
        }
    }

    /// <summary>Import titantron videos from a zip bundle into the cache.</summary>
    private async void ImportTitantronBundle_Click(object? sender, RoutedEventArgs e)
    {
        // Extracts each archive entry into the cache under its bare file name and counts the files
        // actually written.
        var openDialog = new OpenFileDialog
        {
            Title = "Select Titantron Bundle",
            AllowMultiple = false,
            Filters = new List<FileDialogFilter>
            {
                new() { Name = "Zip Archives", Extensions = { "zip" } }
            }
        };

        var result = await openDialog.ShowAsync(GetParentWindow());
        if (result is null || result.Length == 0) return;

        try
        {
            var zipPath = result[0];
            var cacheDir = TitantronCacheService.Instance.GetCacheDirectory();
            int imported = 0;

            // using var disposes the archive at the end of the try block, after the status text is
            // set.
            using var archive = ZipFile.OpenRead(zipPath);
            foreach (var entry in archive.Entries)
            {
                // entry.Name drops any folder part of the entry path, so entries from nested
                // folders land flat in the cache directory. Of two entries with the same name,
                // only the first is extracted, because the second then finds an existing file.
                var destPath = Path.Combine(cacheDir, entry.Name);
                // Directory entries have an empty Name, and so do names already present in the
                // cache; both are skipped, which also keeps ExtractToFile from hitting an existing
                // file.
                if (!File.Exists(destPath) && !string.IsNullOrEmpty(entry.Name))
                {
                    entry.ExtractToFile(destPath);
                    imported++;
                }
            }

            var statusTxt = this.FindControl<TextBlock>("TitantronCacheStatusText");
            if (statusTxt != null)
                statusTxt.Text = $"Imported {imported} video(s) from bundle.";
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[Settings] Import error: {ex.Message}");
        }
    }

    /// <summary>Clear all cached titantron videos.</summary>
    private void ClearTitantronCache_Click(object? sender, RoutedEventArgs e)
    {
        // ClearCache runs on the UI thread, and the status text is set afterwards no matter what
        // was removed.
        TitantronCacheService.Instance.ClearCache();
        var statusTxt = this.FindControl<TextBlock>("TitantronCacheStatusText");
        if (statusTxt != null)
            statusTxt.Text = "Cache cleared.";
    }

    /// <summary>
    /// Shared by the Wwise, vgmstream and FFmpeg rows: sets the dot's fill from isConfigured and
    /// replaces the status text.
    /// </summary>
    private void UpdateStatus(Ellipse indicator, TextBlock statusText, bool isConfigured, string message)
    {
        indicator.Fill = isConfigured ? BrushActive : BrushInactive;
        statusText.Text = message;
    }

    /// <summary>Toggle index cache on or off. Off = cold start every time but no stale data.</summary>
    private void IndexCacheEnabled_Changed(object? sender, RoutedEventArgs e)
    {
        // Sets only the static PckService.IndexCacheEnabled. Unlike the other toggles, it does not
        // write AppSettings or save, and LoadSettings does not set this checkbox.
        var check = this.FindControl<CheckBox>("IndexCacheEnabledCheck");
        if (check != null)
        {
            PckService.IndexCacheEnabled = check.IsChecked ?? false;
        }
    }

    /// <summary>Load saved settings into controls.</summary>
    private void LoadSettings()
    {
        // Copies the saved paths into their boxes. The Wwise path is checked again with
        // IsValidWwiseInstallation before its dot turns teal. The vgmstream and FFmpeg paths get
        // no status update here.
        WwisePath.Text = AppSettings.Current.WwisePath;
        VgmstreamPath.Text = AppSettings.Current.VgmstreamPath;
        FfmpegPath.Text = AppSettings.Current.FfmpegPath;

        if (!string.IsNullOrEmpty(AppSettings.Current.WwisePath) &&
            WwiseConverterService.IsValidWwiseInstallation(AppSettings.Current.WwisePath))
        {
            UpdateStatus(WwiseStatus, WwiseStatusText, true,
                $"Configured: {AppSettings.Current.WwisePath}");
            UpdateWwiseDetails(AppSettings.Current.WwisePath);
        }
        else
        {
            UpdateStatus(WwiseStatus, WwiseStatusText, false, "Not configured");
        }

        var aoCheck = this.FindControl<CheckBox>("AlwaysOverwriteCheck");
        if (aoCheck != null)
            aoCheck.IsChecked = AppSettings.Current.AlwaysOverwriteOnReplace;

        var vgCheck = this.FindControl<CheckBox>("ControllerEnabledCheck");
        if (vgCheck != null)
            vgCheck.IsChecked = AppSettings.Current.ControllerSupportEnabled;

        var tlCheck = this.FindControl<CheckBox>("TitantronEnabledCheck");
        if (tlCheck != null)
            tlCheck.IsChecked = AppSettings.Current.TitantronEnabled;

        var tacCheck = this.FindControl<CheckBox>("TitantronAutoCacheCheck");
        if (tacCheck != null)
            tacCheck.IsChecked = AppSettings.Current.TitantronAutoCache;

        var outputTextBox = this.FindControl<TextBox>("OutputFolderText");
        if (outputTextBox != null)
        {
            outputTextBox.Text = AppSettings.Current.OutputSoundFolder;
        }

        // A saved folder is only displayed, and the games label is not refreshed for it. With no
        // saved value or no text box, auto-detect runs instead and fills both the box and the
        // label.
        var steamFolderTextBox = this.FindControl<TextBox>("SteamFolderText");
        if (steamFolderTextBox != null && !string.IsNullOrEmpty(AppSettings.Current.SteamInstallFolder))
        {
            steamFolderTextBox.Text = AppSettings.Current.SteamInstallFolder;
        }
        else
        {
            // Run auto-detect on load to populate the found game label
            AutoDetectSteam_Click(this, new RoutedEventArgs());
        }

        var bakeFolderTextBox = this.FindControl<TextBox>("BakeFolderText");
        if (bakeFolderTextBox != null)
        {
            bakeFolderTextBox.Text = AppSettings.Current.BakeOutputFolder;
            // The status is computed right away, so the label matches the loaded folder.
            UpdateBakeFolderStatus(AppSettings.Current.BakeOutputFolder);
        }

        var wprojTextBox = this.FindControl<TextBox>("LegacyWprojText");
        // Only the path text is restored. The fingerprint line stays empty until a file is picked
        // again.
        if (wprojTextBox != null)
            wprojTextBox.Text = AppSettings.Current.LegacyWprojPath;

        var platformCombo = this.FindControl<ComboBox>("LegacyPlatformCombo");
        if (platformCombo != null)
        {
            // Reflect whatever the resolver is currently honoring (env override
            // wins; otherwise the saved setting).
            var current = BasePS3PCKService.LegacyPlatform;
            // Selects the item whose Tag matches the current platform, ignoring case. With no
            // match, the combo keeps whatever selection it already had.
            foreach (var item in platformCombo.Items)
            {
                if (item is ComboBoxItem cb && cb.Tag is string code &&
                    string.Equals(code, current, StringComparison.OrdinalIgnoreCase))
                {
                    platformCombo.SelectedItem = cb;
                    break;
                }
            }

            // Subscribe to changes so user selection is persisted immediately
            // (and applied to BasePS3PCKService for the next ExportSound call).
            platformCombo.SelectionChanged -= LegacyPlatformCombo_SelectionChanged;
            // Removing the handler before adding it keeps exactly one subscription however many
            // times LoadSettings runs.
            platformCombo.SelectionChanged += LegacyPlatformCombo_SelectionChanged;
        }
    }

    /// <summary>
    /// Awaits each AppStorageManager size query in turn and writes its formatted byte count into
    /// the matching label. Only PCK backups get a count, shown as "(n files)" when above zero; the
    /// other count labels are set to empty strings.
    /// </summary>
    private async void RefreshStorage_Click(object? sender, RoutedEventArgs e)
    {
        var storageInfo = AppStorageManager.Instance;

        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var total = await storageInfo.GetTotalAppDataSize();
            var totalEl = this.FindControl<TextBlock>("StorageTotalSize");
            if (totalEl != null) totalEl.Text = $"{storageInfo.FormatBytes(total)} total";

            var backupSize = await storageInfo.GetPckBackupsSize();
            var backupCount = await storageInfo.GetPckBackupCount();
            var backupEl = this.FindControl<TextBlock>("StoragePckBackupsSize");
            if (backupEl != null) backupEl.Text = $"{storageInfo.FormatBytes(backupSize)}";
            var backupCountEl = this.FindControl<TextBlock>("StoragePckBackupsCount");
            if (backupCountEl != null) backupCountEl.Text = backupCount > 0 ? $"({backupCount} files)" : "";

            var cmmSize = await storageInfo.GetCmmBackupsSize();
            var cmmEl = this.FindControl<TextBlock>("StorageCmmBackupsSize");
            if (cmmEl != null) cmmEl.Text = $"{storageInfo.FormatBytes(cmmSize)}";
            var cmmCountEl = this.FindControl<TextBlock>("StorageCmmBackupsCount");
            if (cmmCountEl != null) cmmCountEl.Text = cmmSize > 0 ? "" : "";

            var metaSize = await storageInfo.GetMetadataSize();
            var metaEl = this.FindControl<TextBlock>("StorageMetadataSize");
            if (metaEl != null) metaEl.Text = $"{storageInfo.FormatBytes(metaSize)}";
            var metaCountEl = this.FindControl<TextBlock>("StorageMetadataCount");
            if (metaCountEl != null) metaCountEl.Text = "";

            var cmmMetaSize = await storageInfo.GetCmmMetadataSize();
            var cmmMetaEl = this.FindControl<TextBlock>("StorageCmmMetaSize");
            if (cmmMetaEl != null) cmmMetaEl.Text = $"{storageInfo.FormatBytes(cmmMetaSize)}";
            var cmmMetaCountEl = this.FindControl<TextBlock>("StorageCmmMetaCount");
            if (cmmMetaCountEl != null) cmmMetaCountEl.Text = "";

            var labelsSize = await storageInfo.GetLabelsSize();
            var labelsEl = this.FindControl<TextBlock>("StorageLabelsSize");
            if (labelsEl != null) labelsEl.Text = $"{storageInfo.FormatBytes(labelsSize)}";
            var labelsCountEl = this.FindControl<TextBlock>("StorageLabelsCount");
            if (labelsCountEl != null) labelsCountEl.Text = "";

            var tempSize = await storageInfo.GetTempSize();
            var tempEl = this.FindControl<TextBlock>("StorageTempSize");
            if (tempEl != null) tempEl.Text = $"{storageInfo.FormatBytes(tempSize)}";

            var indexCacheSize = await storageInfo.GetIndexCacheSize();
            var indexCacheEl = this.FindControl<TextBlock>("StorageIndexCacheSize");
            if (indexCacheEl != null) indexCacheEl.Text = $"{storageInfo.FormatBytes(indexCacheSize)}";
        });
    }

    private void OpenAppDataFolder_Click(object? sender, RoutedEventArgs e)
    {
        // Opens the AppDataRoot folder through AppStorageManager.
        AppStorageManager.Instance.OpenInExplorer(AppStorageManager.Instance.AppDataRoot);
    }

    /// <summary>Clear all index cache files.</summary>
    private async void ClearIndexCache_Click(object? sender, RoutedEventArgs e)
    {
        // Each clear handler awaits its AppStorageManager call and then calls
        // RefreshStorage_Click. That handler is async void and is not awaited, so this handler
        // returns before the sizes finish updating.
        await AppStorageManager.Instance.ClearIndexCache();
        RefreshStorage_Click(sender, e);
    }

    private async void ClearPckBackups_Click(object? sender, RoutedEventArgs e)
    {
        // Same clear-then-refresh sequence, for PCK backups.
        await AppStorageManager.Instance.ClearPckBackups();
        RefreshStorage_Click(sender, e);
    }

    private async void ClearCmmBackups_Click(object? sender, RoutedEventArgs e)
    {
        // Same clear-then-refresh sequence, for CMM backups.
        await AppStorageManager.Instance.ClearCmmBackups();
        RefreshStorage_Click(sender, e);
    }

    private async void ClearMetadata_Click(object? sender, RoutedEventArgs e)
    {
        // Same clear-then-refresh sequence, for the metadata area.
        await AppStorageManager.Instance.ClearMetadata();
        RefreshStorage_Click(sender, e);
    }

    private async void ClearCmmMeta_Click(object? sender, RoutedEventArgs e)
    {
        // Same clear-then-refresh sequence, for CMM metadata.
        await AppStorageManager.Instance.ClearCmmMetadata();
        RefreshStorage_Click(sender, e);
    }

    private async void ClearLabels_Click(object? sender, RoutedEventArgs e)
    {
        // Same clear-then-refresh sequence, for labels.
        await AppStorageManager.Instance.ClearLabels();
        RefreshStorage_Click(sender, e);
    }

    private async void ClearTemp_Click(object? sender, RoutedEventArgs e)
    {
        // Same clear-then-refresh sequence, for temporary files.
        await AppStorageManager.Instance.ClearTemp();
        RefreshStorage_Click(sender, e);
    }
}
