/*
 * Collects audio files, output settings and an output folder for conversion to WEM, using a Wwise
 * project (when one is detected) to choose a default destination. The window's Opened event builds
 * the Wwise service and runs the status check, which may fill the output folder from the project
 * directory or a cached soundbank path. Picker and clear/reset handlers edit one shared file
 * collection that stays bound to the list and its count label. ConvertFiles snapshots the combo
 * and slider values and the file list, shows progress, then resolves and creates the output
 * folder, hiding progress again if that throws.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SoundFactory.Services;
using SoundFactory.Services.ValueConverters;

namespace SoundFactory.Views;

[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.PublicParameterlessConstructor)]
public partial class AudioConverterWindow : Window
{
    /// <summary>
    /// Stays null until the window has opened; while null, ConvertFiles returns at once and the
    /// status shows Wwise as not detected.
    /// </summary>
    private WwiseProjectService? _wwiseService;
    /// <summary>
    /// Filled by project detection, the folder picker or the fallback in ConvertFiles; reset sets
    /// it to null so detection can refill it.
    /// </summary>
    private string? _outputFolder;
    /// <summary>
    /// The same instance is reassigned to FileList.ItemsSource after every edit, and entries are
    /// unique by SourcePath.
    /// </summary>
    private ObservableCollection<ConvertFileItem> _files = new();
    /// <summary>
    /// A new source is created on each ConvertFiles run that has files to process.
    /// </summary>
    private CancellationTokenSource? _convertCts;

    public AudioConverterWindow()
    {
        AvaloniaXamlLoader.Load(this);

        // The service is built on Opened with no-op callbacks, a null argument and a delegate
        // returning 0, then the status is refreshed.
        Opened += (_, _) =>
        {
            _wwiseService = new WwiseProjectService(
                _ => Task.CompletedTask,
                _ => { },
                _ => Task.CompletedTask,
                null,
                () => 0
            );
            UpdateWwiseStatus();
        };
    }

    private void UpdateWwiseStatus()
    {
        if (_wwiseService != null && _wwiseService.HasWwiseProject)
        {
            WwiseStatusText.Text = $"Wwise ({_wwiseService.WwiseVersion})";
            WwiseStatusDot.Fill = new SolidColorBrush(Color.Parse("#50fa7b"));

            // The project file's directory becomes the output folder only if it exists on disk,
            // e.g. a path like Game/Game.wproj gives Game.
            var wproj = _wwiseService.GetWwiseProjectPath();
            if (!string.IsNullOrEmpty(wproj))
            {
                var wprojDir = Path.GetDirectoryName(wproj);
                if (wprojDir != null && Directory.Exists(wprojDir))
                {
                    _outputFolder = wprojDir;
                    OutputFolderText.Text = wprojDir;
                }
            }

            // Default to cached path if we have one
            if (string.IsNullOrEmpty(_outputFolder) && !string.IsNullOrEmpty(_wwiseService.CachedGeneratedSoundBankPath))
            {
                _outputFolder = _wwiseService.CachedGeneratedSoundBankPath;
                OutputFolderText.Text = _outputFolder;
            }
        }
        else
        {
            // No project: only the label and dot change, and any folder already chosen is kept.
            WwiseStatusText.Text = "Wwise Not Detected";
            WwiseStatusDot.Fill = new SolidColorBrush(Color.Parse("#6272a4"));
        }
    }

    private void ConfigureWwise_Click(object? sender, RoutedEventArgs e)
    {
        // Configuring Wwise just closes this window.
        Close();
    }

    private async void AddFiles_Click(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Select Audio Files",
            AllowMultiple = true,
            FileTypeFilter = new[]
            {
                new Avalonia.Platform.Storage.FilePickerFileType("Audio Files") { Patterns = new[] { "*.wav", "*.mp3", "*.ogg" } },
                new Avalonia.Platform.Storage.FilePickerFileType("WAV Audio") { Patterns = new[] { "*.wav" } },
                new Avalonia.Platform.Storage.FilePickerFileType("MP3 Audio") { Patterns = new[] { "*.mp3" } },
                new Avalonia.Platform.Storage.FilePickerFileType("OGG Vorbis") { Patterns = new[] { "*.ogg" } },
                new Avalonia.Platform.Storage.FilePickerFileType("All Files") { Patterns = new[] { "*.*" } },
            }
        });

        foreach (var file in files)
        {
            var path = file.TryGetLocalPath();
            // Picks with no local path are skipped, and a path already queued (exact string match)
            // is not added twice.
            if (path != null && !_files.Any(f => f.SourcePath == path))
            {
                _files.Add(new ConvertFileItem(path));
            }
        }

        FileList.ItemsSource = _files;
        // Plural only when the count differs from 1: 0 gives "0 files", 1 gives "1 file", 3 gives
        // "3 files".
        FileCountText.Text = $"{_files.Count} file{(_files.Count != 1 ? "s" : "")}";
    }

    private void ClearFiles_Click(object? sender, RoutedEventArgs e)
    {
        _files.Clear();
        FileList.ItemsSource = _files;
        FileCountText.Text = "0 files";
    }

    private async void BrowseOutput_Click(object? sender, RoutedEventArgs e)
    {
        var folder = await StorageProvider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions
        {
            Title = "Select WEM Output Folder",
            AllowMultiple = false
        });

        // An empty selection leaves the folder as is; a pick with no local path sets it to null
        // and shows an empty label.
        if (folder.Count > 0)
        {
            _outputFolder = folder[0].TryGetLocalPath();
            OutputFolderText.Text = _outputFolder ?? "";
        }
    }

    // Whether the format supports the Original option (passthrough)
    private bool SupportsOriginal(string format) => format == "PCM" || format == "ADPCM";

    // All formats that support trim and volume adjustment
    private bool SupportsTrimAndVolume(string format) => format != "ADPCM";

    private async Task ConvertFiles()
    {
        if (_wwiseService == null) return;

        // Each setting is the selected item's Tag as a string, falling back to "Vorbis" or "0"
        // when nothing is selected or the item has no tag.
        var finalFormat = (PresetCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Vorbis";
        var finalChannels = (ChannelsCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "0";
        var finalRate = (SampleRateCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "0";

        // Read EQ values from sliders
        var finalBass = (float)BassBoostSlider.Value;
        var finalSubBass = (float)SubBassSlider.Value;
        var finalWarmth = (float)WarmthSlider.Value;
        var finalPresence = (float)PresenceSlider.Value;
        var finalTreble = (float)TrebleSlider.Value;

        // Show progress immediately so user sees feedback even before async starts
        ConvertProgress.Value = 0;
        ProgressText.Text = "Preparing...";
        ConvertProgress.IsVisible = true;
        ProgressText.IsVisible = true;

        // Copying the list means later edits to _files do not change what this run processes; with
        // nothing queued, the progress UI is hidden again.
        var pendingFiles = _files.ToList();
        if (pendingFiles.Count == 0)
        {
            ConvertProgress.IsVisible = false;
            ProgressText.IsVisible = false;
            return;
        }

        _convertCts = new CancellationTokenSource();
        var token = _convertCts.Token;

        try
        {

            // Resolve output folder (auto-create if Wwise project is open)
            if (string.IsNullOrEmpty(_outputFolder))
            {
                if (_wwiseService != null && _wwiseService.HasWwiseProject)
                {
                    // The soundbank folder is requested only when no folder was chosen and a
                    // project is open; an empty result leaves the folder unset.
                    var gsb = _wwiseService.EnsureGeneratedSoundBankFolder();
                    if (!string.IsNullOrEmpty(gsb))
                        _outputFolder = gsb;
                }
            }
            // Creating the directory does nothing if it already exists, so a picked or detected
            // folder passes through unchanged.
            if (!string.IsNullOrEmpty(_outputFolder))
                Directory.CreateDirectory(_outputFolder);
        }
        catch
        {
            // Any exception from folder resolution or creation is swallowed here and only hides
            // the progress UI; on success the UI stays visible.
            ConvertProgress.IsVisible = false;
            ProgressText.IsVisible = false;
        }
    }

    private void ResetProject_Click(object? sender, RoutedEventArgs e)
    {
        _files.Clear();
        FileList.ItemsSource = _files;
        FileCountText.Text = "0 files";

        ConvertProgress.Value = 0;
        ConvertProgress.IsVisible = false;
        ProgressText.IsVisible = false;
        ProgressText.Text = "";

        // Every combo returns to its first item, and all sliders and their labels return to 0 dB.
        PresetCombo.SelectedIndex = 0;
        SampleRateCombo.SelectedIndex = 0;
        ChannelsCombo.SelectedIndex = 0;
        VolumeSlider.Value = 0;
        VolumeText.Text = "0 dB";
        BassBoostSlider.Value = 0;
        BassBoostText.Text = "0 dB";
        SubBassSlider.Value = 0;
        SubBassText.Text = "0 dB";
        WarmthSlider.Value = 0;
        WarmthText.Text = "0 dB";
        PresenceSlider.Value = 0;
        PresenceText.Text = "0 dB";
        TrebleSlider.Value = 0;
        TrebleText.Text = "0 dB";
        TrimStartText.Text = "0:00.000";
        TrimEndText.Text = "";
        OutputFolderText.Text = "";

        // Clearing the folder before rerunning detection lets the project directory or cached
        // soundbank path become the default again.
        _outputFolder = null;
        UpdateWwiseStatus();
        PreviewStatusText.Text = "";
    }

    /// <summary>
    /// Resets only the five EQ sliders and their labels; volume, trim and format settings are left
    /// alone.
    /// </summary>
    private void ResetEQ_Click(object? sender, RoutedEventArgs e)
    {
        BassBoostSlider.Value = 0;
        BassBoostText.Text = "0 dB";
        SubBassSlider.Value = 0;
        SubBassText.Text = "0 dB";
        WarmthSlider.Value = 0;
        WarmthText.Text = "0 dB";
        PresenceSlider.Value = 0;
        PresenceText.Text = "0 dB";
        TrebleSlider.Value = 0;
        TrebleText.Text = "0 dB";
    }
}
