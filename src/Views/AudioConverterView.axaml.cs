/*
 * Collects audio files for conversion (by drag-and-drop, a file picker, or a single file handed in
 * for adjustment), shows the first file's duration, and keeps the effect-slider labels current. It
 * also drives a preview player with seeking, pausing and resuming, and fills trim start and end
 * boxes from the playback position. `_files` is bound as the list's items source, so adding or
 * removing paths updates the list directly. `_previewReader` is shared by the seeker handler, the
 * seek buttons and the mark buttons, and `_isUpdatingSeeker` separates user drags from slider
 * moves made in code.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using NAudio.Wave;
using SoundFactory.Services;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SoundFactory.Views;

public partial class AudioConverterView : UserControl
{
    /// <summary>
    /// Created in the constructor and scanned with the saved root path; its `IsAvailable` decides
    /// whether the convert button is enabled.
    /// </summary>
    private readonly WwiseConverterService _converter;
    /// <summary>
    /// Local file paths shown in `FileList`; the add paths skip duplicates with `Contains`, and
    /// only index 0 is used for the duration display.
    /// </summary>
    private readonly ObservableCollection<string> _files = new();
    private CancellationTokenSource? _cts;
    private bool _isConverting;
    /// <summary>
    /// Set only from saved settings, and only when that directory exists.
    /// </summary>
    private string? _outputFolder;
    public Action? OnNavigateBack { get; set; }
    public Action<string>? OnOpenEditorRequested { get; set; }
    public Func<string, Task>? OnConversionComplete { get; set; }
    
    private IWavePlayer? _previewPlayer;
    private AudioFileReader? _previewReader;
    private bool _isPreviewing;
    /// <summary>
    /// While true, seeker value changes are not treated as user seeks, so a slider move made in
    /// code does not seek the reader again.
    /// </summary>
    private bool _isUpdatingSeeker = false;
    /// <summary>
    /// Duration of `_files[0]`, or zero when the list is empty or the file can't be read; the mark
    /// buttons fall back to it when nothing is previewing.
    /// </summary>
    private TimeSpan _currentFileDuration = TimeSpan.Zero;
    private Avalonia.Threading.DispatcherTimer? _previewTimer;
    private string? _currentPreviewPath;

    /// <summary>
    /// Switches to single-file adjust mode by replacing the whole list, then relabelling the status
    /// text and the convert button. It calls `UpdateDurationDisplay` rather than `UpdateFileCount`,
    /// so the "Adjusting" label is not overwritten by "1 file selected".
    /// </summary>
    public void LoadFileForAdjust(string wavPath, string soundName, string? sourceCodec = null)
    {
        _files.Clear();
        _files.Add(wavPath);
        UpdateDurationDisplay();
        
        var statusText = this.FindControl<TextBlock>("FileCountText");
        if (statusText != null)
        {
            statusText.Text = $"Adjusting: {soundName}";
        }
        
        var btn = this.FindControl<Button>("ConvertButton");
        if (btn != null)
        {
            btn.Content = "✓ Apply & Replace";
        }
        
        if (!string.IsNullOrEmpty(sourceCodec))
        {
            var combo = this.FindControl<ComboBox>("PresetCombo");
            if (combo != null)
            {
                // Maps the codec case-insensitively to a preset tag prefix, e.g. "OPUS" becomes
                // "Opus". An unknown codec gives null and leaves the current preset selected.
                var codecPrefix = sourceCodec.ToLowerInvariant() switch
                {
                    "opus" => "Opus",
                    "vorbis" => "Vorbis",
                    "pcm" => "PCM",
                    "adpcm" => "ADPCM",
                    _ => null
                };
                
                if (codecPrefix != null)
                {
                    // The first item whose `Tag` starts with the prefix (ignoring case) is
                    // selected and the search stops, so item order decides between several
                    // matching presets.
                    for (int i = 0; i < combo.Items.Count; i++)
                    {
                        if (combo.Items[i] is ComboBoxItem item && item.Tag is string tag)
                        {
                            if (tag.StartsWith(codecPrefix, StringComparison.OrdinalIgnoreCase))
                            {
                                combo.SelectedIndex = i;
                                break;
                            }
                        }
                    }
                }
            }
        }
    }

    public AudioConverterView()
    {
        InitializeComponent();
        _converter = new WwiseConverterService();

        // Must follow `InitializeComponent`, because it writes to `OutputFolderText`, and must
        // precede `UpdateWwiseStatus`, so the folder scan is reflected in availability.
        LoadSavedSettings();

        var fileList = this.FindControl<ListBox>("FileList");
        fileList!.ItemsSource = _files;

        AddHandler(DragDrop.DropEvent, OnDrop);
        AddHandler(DragDrop.DragOverEvent, OnDragOver);

        // `F0` rounds to whole decibels: 3.4 shows "+3 dB", -2.6 shows "-3 dB". Labels change only
        // when a value changes, not at startup.
        SetupSlider("VolumeSlider", "VolumeText", v => v >= 0 ? $"+{v:F0} dB" : $"{v:F0} dB");
        // Bass boost shows "0 dB" for any value at or below zero, instead of a negative figure.
        SetupSlider("BassBoostSlider", "BassBoostText", v => v > 0 ? $"+{v:F0} dB" : "0 dB");
        SetupSlider("TrebleSlider", "TrebleText", v => v >= 0 ? $"+{v:F0} dB" : $"{v:F0} dB");
        SetupSlider("PresenceSlider", "PresenceText", v => v >= 0 ? $"+{v:F0} dB" : $"{v:F0} dB");
        SetupSlider("WarmthSlider", "WarmthText", v => v >= 0 ? $"+{v:F0} dB" : $"{v:F0} dB");
        SetupSlider("SubBassSlider", "SubBassText", v => v >= 0 ? $"+{v:F0} dB" : $"{v:F0} dB");
        

        var seeker = this.FindControl<Slider>("PreviewSeeker");
        if (seeker != null)
        {
            // The seeker runs from 0 to 100 as a percentage of the reader's total time; on a
            // 2-minute file, a value of 25 seeks to 30 s. Zero-length files are skipped to avoid
            // dividing by zero.
            seeker.PropertyChanged += (s, e) =>
            {
                if (e.Property.Name == "Value" && !_isUpdatingSeeker && _previewReader != null)
                {
                    var slider = s as Slider;
                    if (slider != null && _previewReader.TotalTime.TotalSeconds > 0)
                    {
                        var newPosition = TimeSpan.FromSeconds(slider.Value / 100.0 * _previewReader.TotalTime.TotalSeconds);
                        _previewReader.CurrentTime = newPosition;
                        UpdatePreviewTimeDisplay();
                    }
                }
            };
        }

        // A 50 ms timer whose ticks go to `PreviewTimer_Tick`; pause stops it and resume restarts
        // it.
        _previewTimer = new Avalonia.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(50)
        };
        _previewTimer.Tick += PreviewTimer_Tick;

        UpdateWwiseStatus();
        UpdateFileCount();
    }
    
    /// <summary>
    /// If either the slider or its label can't be found, no handler is attached and that label
    /// never updates.
    /// </summary>
    private void SetupSlider(string sliderName, string textName, Func<double, string> formatter)
    {
        var slider = this.FindControl<Slider>(sliderName);
        var text = this.FindControl<TextBlock>(textName);
        if (slider != null && text != null)
        {
            slider.PropertyChanged += (s, e) =>
            {
                if (e.Property.Name == "Value")
                {
                    text.Text = formatter(slider.Value);
                }
            };
        }
    }

    private void LoadSavedSettings()
    {
        var settings = AppSettingsService.Current;

        if (!string.IsNullOrEmpty(settings.WwiseRootPath))
        {
            _converter.ScanWwiseFolder(settings.WwiseRootPath);
        }

        if (!string.IsNullOrEmpty(settings.DefaultOutputFolder) &&
            Directory.Exists(settings.DefaultOutputFolder))
        {
            _outputFolder = settings.DefaultOutputFolder;
            var text = this.FindControl<TextBox>("OutputFolderText");
            if (text != null) text.Text = _outputFolder;
        }
    }

    /// <summary>
    /// The null-forgiving operators require the dot, the text and the convert button to exist in
    /// the markup. Without a usable converter, converting is disabled.
    /// </summary>
    private void UpdateWwiseStatus()
    {
        var dot = this.FindControl<Avalonia.Controls.Shapes.Ellipse>("WwiseStatusDot");
        var text = this.FindControl<TextBlock>("WwiseStatusText");
        var convertBtn = this.FindControl<Button>("ConvertButton");

        if (_converter.IsAvailable)
        {
            dot!.Fill = GreenBrush;
            text!.Text = $"Wwise {_converter.WwiseVersion} ready";
            convertBtn!.IsEnabled = true;
        }
        else
        {
            dot!.Fill = RedBrush;
            text!.Text = "Wwise not found - click Configure";
            convertBtn!.IsEnabled = false;
        }
    }

    /// <summary>
    /// Uses the plural form for every count except one, including "0 files selected", then
    /// refreshes the duration.
    /// </summary>
    private void UpdateFileCount()
    {
        var text = this.FindControl<TextBlock>("FileCountText");
        text!.Text = _files.Count == 1 ? "1 file selected" :
                     $"{_files.Count} files selected";
        
        UpdateDurationDisplay();
    }

    /// <summary>
    /// Opens only the first file, reads `TotalTime` and disposes the reader at once. Any exception,
    /// such as a missing file or an unsupported format, shows "(unable to read)" and resets the
    /// stored duration to zero.
    /// </summary>
    private void UpdateDurationDisplay()
    {
        var durationText = this.FindControl<TextBlock>("DurationText");
        if (durationText == null) return;

        if (_files.Count == 0)
        {
            durationText.Text = "Duration: --:--";
            _currentFileDuration = TimeSpan.Zero;
            return;
        }

        try
        {
            using var reader = new AudioFileReader(_files[0]);
            _currentFileDuration = reader.TotalTime;
            durationText.Text = $"Duration: {FormatTime(_currentFileDuration)}";
        }
        catch
        {
            durationText.Text = "Duration: (unable to read)";
            _currentFileDuration = TimeSpan.Zero;
        }
    }

    /// <summary>
    /// The `m` format gives minutes within the hour, so times of an hour or more need the `h`
    /// branch: 75.5 s becomes "1:15.500", and 3725 s becomes "1:02:05.000".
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
    /// Returns seconds. "90.5" parses directly to 90.5, "1:15.5" to 75.5, and "1:02:05" to 3725.
    /// Blank input, four or more parts, or any part that fails to parse gives 0.
    /// </summary>
    private double ParseTimeString(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return 0;
        
        input = input.Trim();
        
        if (double.TryParse(input, NumberStyles.Any, CultureInfo.InvariantCulture, out double numericValue))
            return numericValue;
        
        var parts = input.Split(':');
        if (parts.Length == 2)
        {
            if (double.TryParse(parts[0], out double mins) && 
                double.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out double secs))
            {
                return mins * 60 + secs;
            }
        }
        else if (parts.Length == 3)
        {
            if (double.TryParse(parts[0], out double hours) && 
                double.TryParse(parts[1], out double mins) && 
                double.TryParse(parts[2], NumberStyles.Any, CultureInfo.InvariantCulture, out double secs))
            {
                return hours * 3600 + mins * 60 + secs;
            }
        }
        
        return 0;
    }

    /// <summary>
    /// Offers a copy effect only when the drag carries files; anything else is refused.
    /// </summary>
    private void OnDragOver(object? sender, DragEventArgs e)
    {
        e.DragEffects = e.Data.Contains(DataFormats.Files) ? DragDropEffects.Copy : DragDropEffects.None;
    }

    /// <summary>
    /// Adds each dropped file whose extension passes `IsValidAudioFile` and which is not already
    /// listed; other files are silently skipped.
    /// </summary>
    private void OnDrop(object? sender, DragEventArgs e)
    {
        if (!e.Data.Contains(DataFormats.Files))
            return;

        var items = e.Data.GetFiles();
        if (items == null) return;

        foreach (var item in items)
        {
            var path = item.Path.LocalPath;
            if (IsValidAudioFile(path) && !_files.Contains(path))
            {
                _files.Add(path);
            }
        }
        UpdateFileCount();
    }

    /// <summary>
    /// The extension is lowercased, so "clip.WAV" is accepted, while a path with no extension
    /// yields "" and is rejected.
    /// </summary>
    private bool IsValidAudioFile(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".wav" or ".mp3" or ".ogg" or ".aif" or ".m4a" or ".wma" or ".flac" or ".aiff";
    }

    /// <summary>
    /// Files chosen in the picker are only de-duplicated, not passed through `IsValidAudioFile`, so
    /// the "All Files" filter lets any type into the list. A cancelled picker returns an empty list
    /// and leaves the files unchanged.
    /// </summary>
    private async void AddFiles_Click(object? sender, RoutedEventArgs e)
    {
        var storageProvider = TopLevel.GetTopLevel(this)!.StorageProvider;

        var result = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select Audio Files",
            AllowMultiple = true,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Audio Files")
                {
                    Patterns = new[] { "*.wav", "*.mp3", "*.ogg", "*.flac", "*.aiff", "*.aif", "*.m4a" }
                },
                new FilePickerFileType("All Files")
                {
                    Patterns = new[] { "*.*" }
                }
            }
        });

        foreach (var file in result)
        {
            var path = file.Path.LocalPath;
            if (!_files.Contains(path))
            {
                _files.Add(path);
            }
        }

        UpdateFileCount();
    }

    private void ClearFiles_Click(object? sender, RoutedEventArgs e)
    {
        _files.Clear();
        UpdateFileCount();
    }

    /// <summary>
    /// The path to remove comes from the clicked button's `Tag`, which is expected to hold that
    /// row's path.
    /// </summary>
    private void RemoveFile_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string path)
        {
            _files.Remove(path);
            UpdateFileCount();
        }
    }


    /// <summary>
    /// The start resets to zero and the end box is emptied.
    /// </summary>
    private void ResetTrim_Click(object? sender, RoutedEventArgs e)
    {
        var startText = this.FindControl<TextBox>("TrimStartText");
        var endText = this.FindControl<TextBox>("TrimEndText");

        startText!.Text = "0:00.000";
        endText!.Text = "";
    }

    /// <summary>
    /// While previewing, the reader's live position is used. Otherwise the position comes from the
    /// seeker percentage times the stored duration: 50 on a 10 s file gives "0:05.000". Nothing is
    /// written when the duration is zero.
    /// </summary>
    private void MarkStart_Click(object? sender, RoutedEventArgs e)
    {
        if (_previewReader != null && _isPreviewing)
        {
            var currentTime = _previewReader.CurrentTime;
            var trimStartText = this.FindControl<TextBox>("TrimStartText");
            trimStartText!.Text = FormatTime(currentTime);
        }
        else if (_currentFileDuration.TotalSeconds > 0)
        {
            var seeker = this.FindControl<Slider>("PreviewSeeker");
            if (seeker != null && seeker.Maximum > 0)
            {
                var position = TimeSpan.FromSeconds(seeker.Value / 100.0 * _currentFileDuration.TotalSeconds);
                var trimStartText = this.FindControl<TextBox>("TrimStartText");
                trimStartText!.Text = FormatTime(position);
            }
        }
    }

    /// <summary>
    /// Mirrors `MarkStart_Click` but writes the end box, taking the live reader position during
    /// preview and the seeker percentage otherwise.
    /// </summary>
    private void MarkEnd_Click(object? sender, RoutedEventArgs e)
    {
        if (_previewReader != null && _isPreviewing)
        {
            var currentTime = _previewReader.CurrentTime;
            var trimEndText = this.FindControl<TextBox>("TrimEndText");
            trimEndText!.Text = FormatTime(currentTime);
        }
        else if (_currentFileDuration.TotalSeconds > 0)
        {
            var seeker = this.FindControl<Slider>("PreviewSeeker");
            if (seeker != null && seeker.Maximum > 0)
            {
                var position = TimeSpan.FromSeconds(seeker.Value / 100.0 * _currentFileDuration.TotalSeconds);
                var trimEndText = this.FindControl<TextBox>("TrimEndText");
                trimEndText!.Text = FormatTime(position);
            }
        }
    }

    /// <summary>
    /// Zeroes the five tone sliders through their `Value`, which also refreshes their labels; the
    /// volume slider is left unchanged.
    /// </summary>
    private void ResetEQ_Click(object? sender, RoutedEventArgs e)
    {
        var trebleSlider = this.FindControl<Slider>("TrebleSlider");
        var presenceSlider = this.FindControl<Slider>("PresenceSlider");
        var warmthSlider = this.FindControl<Slider>("WarmthSlider");
        var subBassSlider = this.FindControl<Slider>("SubBassSlider");
        var bassSlider = this.FindControl<Slider>("BassBoostSlider");

        trebleSlider!.Value = 0;
        presenceSlider!.Value = 0;
        warmthSlider!.Value = 0;
        subBassSlider!.Value = 0;
        bassSlider!.Value = 0;
    }

    /// <summary>
    /// Moves back 5 s, clamped at zero, then calls `UpdateSeekerPosition` so the slider follows the
    /// reader.
    /// </summary>
    private void SeekBack_Click(object? sender, RoutedEventArgs e)
    {
        if (_previewReader != null)
        {
            var newPosition = _previewReader.CurrentTime - TimeSpan.FromSeconds(5);
            if (newPosition < TimeSpan.Zero)
                newPosition = TimeSpan.Zero;
            _previewReader.CurrentTime = newPosition;
            UpdateSeekerPosition();
        }
    }

    /// <summary>
    /// Moves forward 5 s. A target past the end lands 100 ms before the end, so at 28 s of a 30 s
    /// file the new position is 29.9 s.
    /// </summary>
    private void SeekForward_Click(object? sender, RoutedEventArgs e)
    {
        if (_previewReader != null)
        {
            var newPosition = _previewReader.CurrentTime + TimeSpan.FromSeconds(5);
            if (newPosition > _previewReader.TotalTime)
                newPosition = _previewReader.TotalTime - TimeSpan.FromMilliseconds(100);
            _previewReader.CurrentTime = newPosition;
            UpdateSeekerPosition();
        }
    }
    
    /// <summary>
    /// Acts only while playing. It stops the timer and swaps the pause button for the resume
    /// button, and if pausing throws, it falls back to `StopPreview`.
    /// </summary>
    private void PausePreview_Click(object? sender, RoutedEventArgs e)
    {
        if (_previewPlayer != null && _previewPlayer.PlaybackState == PlaybackState.Playing)
        {
            try
            {
                _previewPlayer.Pause();
                _previewTimer?.Stop();
                this.FindControl<Button>("PausePreviewButton")!.IsVisible = false;
                this.FindControl<Button>("ResumePreviewButton")!.IsVisible = true;
                UpdatePreviewStatus("Paused");
            }
            catch (Exception)
            {
                StopPreview();
            }
        }
    }
    
    /// <summary>
    /// Acts only from the paused state; it restarts the timer and swaps the buttons back.
    /// </summary>
    private void ResumePreview_Click(object? sender, RoutedEventArgs e)
    {
        if (_previewPlayer != null && _previewPlayer.PlaybackState == PlaybackState.Paused)
        {
            _previewPlayer.Play();
            _previewTimer?.Start();
            this.FindControl<Button>("PausePreviewButton")!.IsVisible = true;
            this.FindControl<Button>("ResumePreviewButton")!.IsVisible = false;
            UpdatePreviewStatus("Playing...");
        }
    }
}
