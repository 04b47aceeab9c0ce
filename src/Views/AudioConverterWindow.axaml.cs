/*
 * Code-behind for a dialog that queues audio files, collects trim points, EQ gains and a
 * conversion preset, and previews playback through NAudio. The constructor restores saved
 * settings, binds the observable path list to the file ListBox, hooks window-wide drag-and-drop,
 * and attaches handlers that keep slider labels, the preview seeker and the Wwise status indicator
 * in step with the controls. Drops, the file picker, removal and clearing all end in
 * UpdateFileCount, which refreshes the count and reads the first queued file's duration. The
 * preview seeker is a 0–100 percentage that is mapped to seconds of either the open preview reader
 * or the first file. OpenForAdjustmentAsync reuses the same window as a modal for a single WAV and
 * hands back ResultWemPath.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using NAudio.Wave;

namespace SoundFactory.Views;

public partial class AudioConverterWindow : Window
{
    /// <summary>
    /// Its IsAvailable result decides whether the convert button is enabled, unless an Opus preset
    /// is selected.
    /// </summary>
    private readonly Services.WwiseConverterService _converter;
    /// <summary>
    /// Queued input paths, bound as the FileList source; adds skip exact duplicate strings, and
    /// index 0 alone drives the duration display.
    /// </summary>
    private readonly ObservableCollection<string> _files = new();
    /// <summary>
    /// Static brushes shared by every window instance for the status dot: green when Wwise is
    /// found, yellow for Opus without Wwise, red when conversion is blocked.
    /// </summary>
    private static readonly Avalonia.Media.IBrush GreenBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#4CAF50"));
    private static readonly Avalonia.Media.IBrush RedBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#F44336"));
    private static readonly Avalonia.Media.IBrush YellowBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FFC107"));
    private CancellationTokenSource? _cts;
    private bool _isConverting;
    /// <summary>
    /// Comes from saved settings, or in single-file mode from the temp directory of the temporary
    /// output path.
    /// </summary>
    private string? _outputFolder;

    // Audio preview
    private IWavePlayer? _previewPlayer;
    /// <summary>
    /// Reader of the file being previewed; the seeker handler writes its CurrentTime, and the trim
    /// marks and seek-back read it.
    /// </summary>
    private AudioFileReader? _previewReader;
    private bool _isPreviewing;
    /// <summary>
    /// Set while the seeker is moved from code so that its Value change is not treated as a user
    /// seek; the PropertyChanged handler ignores changes while this is true.
    /// </summary>
    private bool _isUpdatingSeeker;
    /// <summary>
    /// Length of the first queued file, zero when the list is empty or the file cannot be read;
    /// trim marks use it when no preview is playing.
    /// </summary>
    private TimeSpan _currentFileDuration = TimeSpan.Zero;
    private DispatcherTimer? _previewTimer;
    private string? _currentPreviewPath;

    // Single file mode
    private bool _singleFileMode;
    /// <summary>
    /// Unique .wem path in the temp directory, built by OpenForAdjustmentAsync from a GUID in the N
    /// format, which has no hyphens.
    /// </summary>
    private string? _singleFileTempOutput;

    /// <summary>
    /// The converted WEM output path, available after the dialog closes with a successful conversion.
    /// </summary>
    public string? ResultWemPath { get; private set; }

    public AudioConverterWindow()
    {
        // Must run before any FindControl call and before FileList is touched, since the named
        // controls come from the XAML.
        InitializeComponent();
        _converter = new Services.WwiseConverterService();
        // Runs before UpdateWwiseStatus at the end of the constructor so the status reflects the
        // Wwise folder scanned from settings.
        LoadSavedSettings();
        FileList.ItemsSource = _files;

        // Registered on the window itself, so files dropped anywhere in the dialog reach OnDrop.
        AddHandler(DragDrop.DropEvent, OnDrop);
        AddHandler(DragDrop.DragOverEvent, OnDragOver);

        // Wire up slider value display updates
        SetupSlider("VolumeSlider", "VolumeText", v => v >= 0 ? $"+{v:F0} dB" : $"{v:F0} dB");
        // Unlike the other sliders, non-positive bass boost always reads "0 dB"; 3.4 shows "+3 dB"
        // and -2 shows "0 dB".
        SetupSlider("BassBoostSlider", "BassBoostText", v => v > 0 ? $"+{v:F0} dB" : "0 dB");
        SetupSlider("TrebleSlider", "TrebleText", v => v >= 0 ? $"+{v:F0} dB" : $"{v:F0} dB");
        SetupSlider("PresenceSlider", "PresenceText", v => v >= 0 ? $"+{v:F0} dB" : $"{v:F0} dB");
        SetupSlider("WarmthSlider", "WarmthText", v => v >= 0 ? $"+{v:F0} dB" : $"{v:F0} dB");
        SetupSlider("SubBassSlider", "SubBassText", v => v >= 0 ? $"+{v:F0} dB" : $"{v:F0} dB");

        // Wire up preview seeker
        var seeker = this.FindControl<Slider>("PreviewSeeker");
        if (seeker != null)
        {
            seeker.PropertyChanged += (s, e) =>
            {
                // Only Value changes made by the user, with a reader open, become seeks; a slider
                // at 25 on an 8-second file moves playback to 2 seconds.
                if (e.Property.Name == "Value" && !_isUpdatingSeeker && _previewReader != null)
                {
                    var slider = s as Slider;
                    // A zero-length file would make every slider position map to zero, so the seek
                    // is skipped.
                    if (slider != null && _previewReader.TotalTime.TotalSeconds > 0)
                    {
                        var pos = TimeSpan.FromSeconds((slider.Value / 100.0) * _previewReader.TotalTime.TotalSeconds);
                        _previewReader.CurrentTime = pos;
                        UpdatePreviewTimeDisplay();
                    }
                }
            };
        }

        // Preview timer to update seeker position
        _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        // Only the Tick handler is attached here; the timer is not started in the constructor.
        _previewTimer.Tick += PreviewTimer_Tick;

        // Wire up preset selection to update Wwise status display
        var preset = this.FindControl<ComboBox>("PresetCombo");
        if (preset != null)
        {
            // Switching presets can flip the button between enabled and disabled, because Opus
            // presets allow conversion without Wwise.
            preset.SelectionChanged += (s, e) => UpdateWwiseStatus();
        }

        UpdateWwiseStatus();
        UpdateFileCount();
    }

    /// <summary>
    /// Open the converter dialog in "single file" mode for adjusting a single WAV before inserting into a PCK.
    /// Returns the path to the converted WEM file, or null if the user cancelled.
    /// </summary>
    public static async Task<string?> OpenForAdjustmentAsync(
        Window owner,
        string inputWavPath,
        string soundName,
        Services.WwiseConversionPreset? suggestedPreset = null)
    {
        // Built with the normal constructor, so saved settings and the Wwise scan apply here too
        // before the single-file flag is set.
        var window = new AudioConverterWindow();
        window._singleFileMode = true;

        // Add the input file
        window._files.Add(inputWavPath);
        // Reads the input file's duration directly; the header text is set in the Loaded handler
        // instead of by UpdateFileCount.
        window.UpdateDurationDisplay();

        // Use a temp output folder
        window._singleFileTempOutput = Path.Combine(Path.GetTempPath(), $"pck_adjust_{Guid.NewGuid():N}.wem");
        // The output folder becomes the temp directory that holds the temporary .wem path.
        window._outputFolder = Path.GetDirectoryName(window._singleFileTempOutput);

        // Customize the UI for single file mode
        window.Title = $"Adjust Audio — {soundName}";
        // Control tweaks wait for Loaded so the named controls are in place before they are
        // changed.
        window.Loaded += (s, e) =>
        {
            // Update header
            var countText = window.FindControl<TextBlock>("FileCountText");
            if (countText != null) countText.Text = $"Adjusting: {soundName}";

            // Hide the open-folder option (not useful for single file)
            var openFolderCheck = window.FindControl<CheckBox>("OpenFolderCheck");
            if (openFolderCheck != null) openFolderCheck.IsVisible = false;

            // Change button text
            var convertBtn = window.FindControl<Button>("ConvertButton");
            if (convertBtn != null) convertBtn.Content = "✓ Apply & Replace";

            // Apply suggested preset if provided
            if (suggestedPreset.HasValue)
            {
                var presetCombo = window.FindControl<ComboBox>("PresetCombo");
                if (presetCombo != null)
                {
                    // The preset enum's name is compared to each item's string Tag; if none match,
                    // the combo keeps its current selection.
                    var presetName = suggestedPreset.Value.ToString();
                    for (int i = 0; i < presetCombo.ItemCount; i++)
                    {
                        if (presetCombo.Items[i] is ComboBoxItem item &&
                            item.Tag is string tag && tag == presetName)
                        {
                            presetCombo.SelectedIndex = i;
                            break;
                        }
                    }
                }
            }

            // Select the file so the user sees it
            var fileList = window.FindControl<ListBox>("FileList");
            if (fileList != null && fileList.ItemCount > 0)
                fileList.SelectedIndex = 0;
        };

        // Blocks until the dialog closes; ResultWemPath stays null unless it was set before
        // closing.
        await window.ShowDialog(owner);
        return window.ResultWemPath;
    }

    /// <summary>
    /// If either named control is absent, the slider gets no label updates; the closure keeps the
    /// TextBlock found here.
    /// </summary>
    private void SetupSlider(string sliderName, string textName, Func<double, string> formatter)
    {
        var slider = this.FindControl<Slider>(sliderName);
        var text = this.FindControl<TextBlock>(textName);
        if (slider == null || text == null) return;

        slider.PropertyChanged += (s, e) =>
        {
            if (e.Property.Name == "Value")
                text.Text = formatter(slider.Value);
        };
    }

    /// <summary>
    /// The Wwise root is scanned only when non-empty, and the output folder is restored only if
    /// that directory still exists.
    /// </summary>
    private void LoadSavedSettings()
    {
        var settings = Services.AppSettingsService.Current;

        // Auto-detect Wwise from saved settings
        if (!string.IsNullOrEmpty(settings.WwiseRootPath))
        {
            _converter.ScanWwiseFolder(settings.WwiseRootPath);
        }

        // Load last output folder
        if (!string.IsNullOrEmpty(settings.DefaultOutputFolder) && Directory.Exists(settings.DefaultOutputFolder))
        {
            _outputFolder = settings.DefaultOutputFolder;
            var tb = this.FindControl<TextBox>("OutputFolderText");
            if (tb != null) tb.Text = _outputFolder;
        }
    }

    // ==================== Wwise Status ====================

    private void UpdateWwiseStatus()
    {
        var dot = this.FindControl<Avalonia.Controls.Shapes.Ellipse>("WwiseStatusDot");
        var text = this.FindControl<TextBlock>("WwiseStatusText");
        var btn = this.FindControl<Button>("ConvertButton");

        // Computed up front because it decides the fallback when Wwise is not available.
        bool isOpus = IsOpusPresetSelected();

        if (_converter.IsAvailable)
        {
            dot.Fill = GreenBrush;
            text.Text = $"Wwise {_converter.WwiseVersion} ready";
            btn.IsEnabled = true;
        }
        else if (isOpus)
        {
            // Opus mode doesn't need Wwise - still allow conversion
            dot.Fill = YellowBrush;
            text.Text = "Wwise not found — Opus encoding will still work";
            btn.IsEnabled = true;
        }
        else
        {
            dot.Fill = RedBrush;
            text.Text = "Wwise not found - click Configure";
            btn.IsEnabled = false;
        }
    }

    /// <summary>
    /// Any exception from the control lookup is swallowed and counts as a non-Opus preset; only the
    /// tags OpusHigh, OpusMedium and OpusLow count as Opus.
    /// </summary>
    private bool IsOpusPresetSelected()
    {
        try
        {
            var combo = this.FindControl<ComboBox>("PresetCombo");
            var item = combo?.SelectedItem as ComboBoxItem;
            if (item != null && item.Tag is string tag)
                return tag == "OpusHigh" || tag == "OpusMedium" || tag == "OpusLow";
        }
        catch { }
        return false;
    }

    // ==================== File Management ====================

    private void UpdateFileCount()
    {
        var text = this.FindControl<TextBlock>("FileCountText");
        // Singular text only for exactly one file; zero reads "0 files selected".
        text.Text = _files.Count == 1 ? "1 file selected" : $"{_files.Count} files selected";
        UpdateDurationDisplay();
    }

    /// <summary>
    /// Opens only the first queued file to read TotalTime, disposing the reader at once; any read
    /// failure leaves the duration at zero.
    /// </summary>
    private void UpdateDurationDisplay()
    {
        var text = this.FindControl<TextBlock>("DurationText");
        if (text == null) return;

        if (_files.Count == 0)
        {
            text.Text = "Duration: --:--";
            _currentFileDuration = TimeSpan.Zero;
            return;
        }

        try
        {
            using var reader = new AudioFileReader(_files[0]);
            _currentFileDuration = reader.TotalTime;
            text.Text = "Duration: " + FormatTime(_currentFileDuration);
        }
        catch
        {
            text.Text = "Duration: (unable to read)";
            _currentFileDuration = TimeSpan.Zero;
        }
    }

    /// <summary>
    /// Shows milliseconds and adds an hour field only from one hour up; 75.5 s gives "1:15.500" and
    /// 3725 s gives "1:02:05.000".
    /// </summary>
    private string FormatTime(TimeSpan time)
    {
        if (time.TotalHours >= 1)
            return time.ToString(@"h\:mm\:ss\.fff");
        return time.ToString(@"m\:ss\.fff");
    }

    private string FormatTimeShort(TimeSpan time)
    {
        if (time.TotalHours >= 1)
            return time.ToString(@"h\:mm\:ss");
        return time.ToString(@"m\:ss");
    }

    /// <summary>
    /// Plain seconds are tried first with the invariant culture, so "90.5" gives 90.5; "1:30.5"
    /// gives 60 + 30.5 = 90.5 and "1:02:03" gives 3723. Minute and hour fields use the current
    /// culture, and input that fits no form yields 0.
    /// </summary>
    private double ParseTimeString(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return 0;

        input = input.Trim();

        // Try parsing as plain seconds
        if (double.TryParse(input, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double secs))
            return secs;

        // Try MM:SS.mmm or MM:SS
        var parts = input.Split(':');
        if (parts.Length == 2 && double.TryParse(parts[0], out double mins) && double.TryParse(parts[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double s))
            return mins * 60 + s;

        // Try HH:MM:SS.mmm or HH:MM:SS
        if (parts.Length == 3 && double.TryParse(parts[0], out double h) && double.TryParse(parts[1], out double m2) && double.TryParse(parts[2], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double s2))
            return h * 3600 + m2 * 60 + s2;

        return 0;
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Signals Copy only when the drag carries files, so other data is refused.
        e.DragEffects = e.Data.Contains(DataFormats.Files) ? DragDropEffects.Copy : DragDropEffects.None;
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        if (!e.Data.Contains(DataFormats.Files)) return;
        var files = e.Data.GetFiles();
        if (files == null) return;

        foreach (var file in files)
        {
            var path = file.Path.LocalPath;
            // Dropped files are filtered by extension as well as by duplicate path, whereas picker
            // results below are only checked for duplicates.
            if (IsValidAudioFile(path) && !_files.Contains(path))
                _files.Add(path);
        }
        UpdateFileCount();
    }

    private bool IsValidAudioFile(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // Lower-casing makes the extension test case-insensitive; ".WAV" is accepted.
        return ext is ".wav" or ".mp3" or ".ogg" or ".aif" or ".m4a" or ".wma" or ".flac" or ".aiff";
    }

    private async void AddFiles_Click(object? sender, RoutedEventArgs e)
    {
        var files = await this.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Select Audio Files",
            AllowMultiple = true,
            FileTypeFilter = new[]
            {
                new Avalonia.Platform.Storage.FilePickerFileType("Audio Files") { Patterns = new[] { "*.wav", "*.mp3", "*.ogg", "*.flac", "*.aiff", "*.aif", "*.m4a" } },
                new Avalonia.Platform.Storage.FilePickerFileType("All Files") { Patterns = new[] { "*.*" } }
            }
        });

        foreach (var file in files)
        {
            var path = file.Path.LocalPath;
            // The picker offers an "All Files" filter, so paths added here are not checked by
            // IsValidAudioFile.
            if (!_files.Contains(path)) _files.Add(path);
        }
        UpdateFileCount();
    }

    private void ClearFiles_Click(object? sender, RoutedEventArgs e)
    {
        _files.Clear();
        UpdateFileCount();
    }

    private void RemoveFile_Click(object? sender, RoutedEventArgs e)
    {
        // The path to remove comes from the clicked button's Tag; since adds skip duplicates, at
        // most one entry matches.
        if (sender is Button btn && btn.Tag is string path)
        {
            _files.Remove(path);
            UpdateFileCount();
        }
    }

    // ==================== Trim Actions ====================

    private void ResetTrim_Click(object? sender, RoutedEventArgs e)
    {
        var startText = this.FindControl<TextBox>("TrimStartText");
        var endText = this.FindControl<TextBox>("TrimEndText");
        // Start goes back to zero and end is left blank.
        startText.Text = "0:00.000";
        endText.Text = "";
    }

    private void MarkStart_Click(object? sender, RoutedEventArgs e)
    {
        // While previewing, the reader's position is taken; otherwise the seeker percentage is
        // scaled by the first file's duration, so 50 on an 8-second file gives "0:04.000".
        if (_previewReader != null && _isPreviewing)
        {
            var currentPos = _previewReader.CurrentTime;
            var startText = this.FindControl<TextBox>("TrimStartText");
            startText.Text = FormatTime(currentPos);
        }
        else if (_currentFileDuration.TotalSeconds > 0)
        {
            // Not playing - use seeker position
            var seeker = this.FindControl<Slider>("PreviewSeeker");
            if (seeker != null && seeker.Maximum > 0)
            {
                var pos = TimeSpan.FromSeconds((seeker.Value / 100.0) * _currentFileDuration.TotalSeconds);
                var startText = this.FindControl<TextBox>("TrimStartText");
                startText.Text = FormatTime(pos);
            }
        }
    }

    /// <summary>
    /// Same source choice as MarkStart_Click, written to the end box.
    /// </summary>
    private void MarkEnd_Click(object? sender, RoutedEventArgs e)
    {
        if (_previewReader != null && _isPreviewing)
        {
            var currentPos = _previewReader.CurrentTime;
            var endText = this.FindControl<TextBox>("TrimEndText");
            endText.Text = FormatTime(currentPos);
        }
        else if (_currentFileDuration.TotalSeconds > 0)
        {
            var seeker = this.FindControl<Slider>("PreviewSeeker");
            if (seeker != null && seeker.Maximum > 0)
            {
                var pos = TimeSpan.FromSeconds((seeker.Value / 100.0) * _currentFileDuration.TotalSeconds);
                var endText = this.FindControl<TextBox>("TrimEndText");
                endText.Text = FormatTime(pos);
            }
        }
    }

    // ==================== EQ Actions ====================

    private void ResetEQ_Click(object? sender, RoutedEventArgs e)
    {
        // Volume is left as it is; each assignment raises the Value change, so the SetupSlider
        // labels update too.
        this.FindControl<Slider>("TrebleSlider").Value = 0;
        this.FindControl<Slider>("PresenceSlider").Value = 0;
        this.FindControl<Slider>("WarmthSlider").Value = 0;
        this.FindControl<Slider>("SubBassSlider").Value = 0;
        this.FindControl<Slider>("BassBoostSlider").Value = 0;
    }

    // ==================== Preview Seek Back ====================

    private void SeekBack_Click(object? sender, RoutedEventArgs e)
    {
        if (_previewReader != null)
        {
            // Steps back five seconds and clamps at zero, so a position of 3 s becomes 0 s; the
            // seeker is then re-synced to the new position.
            var newPos = _previewReader.CurrentTime - TimeSpan.FromSeconds(5);
            if (newPos < TimeSpan.Zero) newPos = TimeSpan.Zero;
            _previewReader.CurrentTime = newPos;
            UpdateSeekerPosition();
        }
    }
}
