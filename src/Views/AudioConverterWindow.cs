/*
 * Previews audio and runs batch conversion for an Avalonia window, as one part of a larger class.
 * A preview either plays the first loaded file as it is, or renders a processed temporary WAV on a
 * worker thread (trim, resample, EQ, volume) and plays that. The preview handlers share
 * _previewReader, _previewPlayer, _previewTimer, _isPreviewing and _currentPreviewPath, and
 * StopPreview releases all of them and resets the buttons. Conversion reads the settings from the
 * controls, passes the file list and output folder to _converter, shows progress, and then opens
 * the output folder or, in single-file mode, stores the result path and closes the window. Both
 * Cancel and closing the window act through _cts.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SoundFactory.Services;
using Avalonia.Threading;

namespace SoundFactory.Views
{
    public partial class AudioConverterWindow : Window
    {
        /// <summary>
        /// Jumps 5 seconds ahead. A jump past the end is clamped to 100 ms before TotalTime, so 58
        /// s into a 60 s clip lands at 59.9 s.
        /// </summary>
        private void SeekForward_Click(object? sender, RoutedEventArgs e)
        {
            if (_previewReader != null)
            {
                var newPos = _previewReader.CurrentTime + TimeSpan.FromSeconds(5);
                if (newPos > _previewReader.TotalTime)
                {
                    newPos = _previewReader.TotalTime - TimeSpan.FromMilliseconds(100);
                }
                _previewReader.CurrentTime = newPos;
                // Refreshes the slider and the time text at once instead of waiting for the next
                // timer tick.
                UpdateSeekerPosition();
            }
        }

        /// <summary>
        /// Acts only while the player is Playing. Stopping the timer keeps the slider still during
        /// the pause, and any exception from pausing tears the whole preview down.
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
        /// Mirrors the pause handler and acts only from the Paused state. It restarts the timer and
        /// swaps the Pause and Resume buttons back.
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

        /// <summary>
        /// Plays the first loaded file with no processing applied. _currentPreviewPath is not set
        /// here, so stopping this kind of preview deletes no file.
        /// </summary>
        private void PlayOriginal_Click(object? sender, RoutedEventArgs e)
        {
            if (_files.Count == 0)
            {
                UpdatePreviewStatus("No files loaded");
                return;
            }

            if (_isPreviewing)
            {
                // Stops a running preview first, so its player, reader and temporary file are
                // released before the fields are overwritten below.
                StopPreview();
            }

            var originalPath = _files[0];
            if (!File.Exists(originalPath))
            {
                UpdatePreviewStatus($"Source file not found: {Path.GetFileName(originalPath)}");
                return;
            }

            // Update UI state
            var previewButton = this.FindControl<Button>("PreviewButton");
            var stopButton = this.FindControl<Button>("StopPreviewButton");
            var pauseButton = this.FindControl<Button>("PausePreviewButton");
            var seekerPanel = this.FindControl<Grid>("PreviewSeekerPanel");
            var seeker = this.FindControl<Slider>("PreviewSeeker");

            try
            {
                _isPreviewing = true;
                previewButton!.IsVisible = false;
                stopButton!.IsEnabled = true;
                pauseButton!.IsVisible = true;
                seekerPanel!.IsVisible = true;

                // Read and play original file directly (no conversion)
                _previewReader = new AudioFileReader(originalPath);
                _previewPlayer = CreatePreviewOutputDevice();
                _previewPlayer.Init(_previewReader);

                // The handler is marshalled to the UI thread because StopPreview touches controls.
                // ReferenceEquals ignores events from an older player that stops after a newer one
                // has replaced it. When StopPreview itself calls Stop, _isPreviewing is already
                // false, so the posted callback does nothing.
                _previewPlayer.PlaybackStopped += (s, args) =>
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (_isPreviewing && ReferenceEquals(s, _previewPlayer))
                        {
                            StopPreview();
                        }
                    });
                };

                if (seeker != null)
                {
                    // The slider runs from 0 to 100 as a percentage, matching the scale
                    // UpdateSeekerPosition writes.
                    seeker.Maximum = 100;
                    seeker.Value = 0;
                }

                _previewPlayer.Play();
                _previewTimer?.Start();
                UpdatePreviewStatus("Playing original...");
            }
            catch (Exception ex)
            {
                // A failure to open the file or the output device resets the UI through
                // StopPreview, which also disposes any reader created before the failure.
                UpdatePreviewStatus($"Error: {ex.Message}");
                StopPreview();
            }
        }

        /// <summary>
        /// Maps the playback position to a percentage: 30 s into a 120 s clip gives 25.
        /// </summary>
        private void UpdateSeekerPosition()
        {
            if (_previewReader == null) return;
            var seeker = this.FindControl<Slider>("PreviewSeeker");
            if (seeker != null)
            {
                // A zero-length source skips the division but still refreshes the time text.
                if (_previewReader.TotalTime.TotalSeconds > 0)
                {
                    // _isUpdatingSeeker is true only while this method writes the slider value.
                    _isUpdatingSeeker = true;
                    var progress = _previewReader.CurrentTime.TotalSeconds / _previewReader.TotalTime.TotalSeconds * 100;
                    seeker.Value = progress;
                    _isUpdatingSeeker = false;
                }
            }
            UpdatePreviewTimeDisplay();
        }

        private void UpdatePreviewTimeDisplay()
        {
            // The reader's CurrentTime and TotalTime are both formatted with FormatTimeShort to
            // build text such as "position / length".
            if (_previewReader == null) return;

            var timeText = this.FindControl<TextBlock>("PreviewTimeText");
            if (timeText != null)
            {
                timeText.Text = $"{FormatTimeShort(_previewReader.CurrentTime)} / {FormatTimeShort(_previewReader.TotalTime)}";
            }
        }

        private void PreviewTimer_Tick(object? sender, EventArgs e)
        {
            // A tick that arrives after StopPreview has cleared the fields is ignored.
            if (_previewReader == null || !_isPreviewing) return;
            UpdateSeekerPosition();
        }

        /// <summary>
        /// Acts as a toggle: a click while a preview runs stops it. Otherwise it renders the first
        /// file with the current settings and plays the result.
        /// </summary>
        private async void Preview_Click(object? sender, RoutedEventArgs e)
        {
            if (_files.Count == 0)
            {
                UpdatePreviewStatus("No files to preview");
                return;
            }

            if (_isPreviewing)
            {
                StopPreview();
                return;
            }

            var previewButton = this.FindControl<Button>("PreviewButton");
            var stopButton = this.FindControl<Button>("StopPreviewButton");
            var pauseButton = this.FindControl<Button>("PausePreviewButton");
            var seekerPanel = this.FindControl<Grid>("PreviewSeekerPanel");
            var seeker = this.FindControl<Slider>("PreviewSeeker");

            try
            {
                _isPreviewing = true;
                previewButton!.IsVisible = false;
                stopButton!.IsEnabled = true;
                pauseButton!.IsVisible = true;
                seekerPanel!.IsVisible = true;
                UpdatePreviewStatus("Processing...");

                // The settings are read on the UI thread before the background work starts,
                // because GetConversionSettings reads controls.
                var settings = GetConversionSettings();
                var inputPath = _files[0];

                // Generate preview file
                var previewPath = Path.Combine(Path.GetTempPath(), $"pck_preview_{Guid.NewGuid():N}.wav");
                // The path is recorded before processing, so a StopPreview during the await clears
                // it. The comparison after the await can then detect that this file is orphaned.
                _currentPreviewPath = previewPath;

                // CreatePreviewFile runs on the thread pool. Any exception it throws resurfaces at
                // the await and lands in the catch below.
                await Task.Run(() =>
                {
                    CreatePreviewFile(inputPath, previewPath, settings);
                });

                // The preview was stopped or replaced while processing; this file is no longer tracked.
                if (_currentPreviewPath != previewPath)
                {
                    try { File.Delete(previewPath); }
                    catch { }
                    return;
                }

                // This covers processing that returned normally without producing a file.
                if (!File.Exists(_currentPreviewPath))
                {
                    UpdatePreviewStatus("Preview failed — no output file created");
                    StopPreview();
                    return;
                }

                _previewReader = new AudioFileReader(_currentPreviewPath);
                _previewPlayer = CreatePreviewOutputDevice();
                _previewPlayer.Init(_previewReader);

                // Handle playback stop
                _previewPlayer.PlaybackStopped += (s, args) =>
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (_isPreviewing && ReferenceEquals(s, _previewPlayer))
                        {
                            StopPreview();
                        }
                    });
                };

                if (seeker != null)
                {
                    seeker.Maximum = 100;
                    seeker.Value = 0;
                }

                _previewPlayer.Play();
                _previewTimer?.Start();
                UpdatePreviewStatus("Playing...");
            }
            catch (Exception ex)
            {
                UpdatePreviewStatus($"Error: {ex.Message}");
                StopPreview();
            }
        }

        /// <summary>
        /// Tries the output devices in order: WASAPI in shared mode with 200 ms latency, then
        /// DirectSound, then WaveOutEvent with three buffers. A constructor exception moves on to
        /// the next choice. Failures in Init happen later, in the caller's try block.
        /// </summary>
        private static IWavePlayer CreatePreviewOutputDevice()
        {
            try
            {
                return new WasapiOut(AudioClientShareMode.Shared, 200);
            }
            catch (Exception)
            {
            }

            try
            {
                return new DirectSoundOut(200);
            }
            catch (Exception)
            {
            }

            return new WaveOutEvent
            {
                DesiredLatency = 200,
                NumberOfBuffers = 3
            };
        }

        /// <summary>
        /// Runs synchronously on a worker thread and writes a 16-bit WAV. The pipeline is: reader,
        /// start trim by seeking, length limit by sample count, optional resample, EQ chain,
        /// volume, clamp.
        /// </summary>
        private void CreatePreviewFile(string inputPath, string outputPath, WwiseConversionSettings settings)
        {
            var inputExt = Path.GetExtension(inputPath).ToLowerInvariant();

            // Check if file exists first
            if (!File.Exists(inputPath))
            {
                throw new FileNotFoundException($"Input file not found: {inputPath}");
            }

            // Check if it's already a converted format (WEM/BNK/PCK)
            if (inputExt == ".wem" || inputExt == ".bnk" || inputExt == ".pck")
            {
                // .wem, .bnk and .pck inputs are rejected before any reader is tried.
                throw new NotSupportedException($"Cannot preview {inputExt} files directly. Please use WAV, MP3, OGG, or FLAC.");
            }

            WaveStream? reader = null;
            try
            {
                // Read input - try format-specific readers, then Media Foundation
                try
                {
                    // WAV, MP3 and AIFF use format-specific readers. Every other extension goes to
                    // Media Foundation, which yields null instead of throwing.
                    reader = inputExt switch
                    {
                        ".wav" => new AudioFileReader(inputPath),
                        ".mp3" => new Mp3FileReader(inputPath),
                        ".aiff" or ".aif" => new AiffFileReader(inputPath),
                        _ => TryCreateMediaFoundationReader(inputPath)
                    };
                }
                catch (Exception)
                {
                    // If a format-specific reader throws, a second attempt is made: WAV falls back
                    // to WaveFileReader and the others to Media Foundation. An exception here
                    // propagates.
                    reader?.Dispose();
                    reader = inputExt == ".wav"
                        ? new WaveFileReader(inputPath)
                        : TryCreateMediaFoundationReader(inputPath);
                }

                // A null reader here means Media Foundation could not open the file either.
                if (reader == null)
                    throw new NotSupportedException($"Cannot read {inputExt} format for preview.");

                var waveFormat = reader.WaveFormat;
                // The sample provider wraps the reader, so seeking the reader below still changes
                // where reading starts.
                var samples = reader.ToSampleProvider();

                // Apply trim
                if (settings.TrimStartSeconds > 0)
                {
                    if (reader.TotalTime.TotalSeconds > 0)
                    {
                        // Caps the skip just short of the end: a 5 s trim on a 3 s file seeks to
                        // 2.9 s.
                        var maxSkip = Math.Min(settings.TrimStartSeconds, reader.TotalTime.TotalSeconds - 0.1);
                        reader.CurrentTime = TimeSpan.FromSeconds(maxSkip);
                    }
                }

                // endTime is measured from the start of the file. With start 2 and end 10 the
                // duration is 8 s. An end of 0 means "to the end", so a 60 s file with start 2
                // gives 58 s. If end is at or before start, the full length is used, so reading
                // stops when the source runs out.
                var totalDuration = reader.TotalTime.TotalSeconds;
                var endTime = settings.TrimEndSeconds > 0 ? settings.TrimEndSeconds : totalDuration;
                var startTime = settings.TrimStartSeconds;
                var duration = endTime - startTime;
                if (duration <= 0) duration = totalDuration;

                // Resample
                var targetRate = settings.SampleRate > 0 ? settings.SampleRate : waveFormat.SampleRate;
                if (targetRate != waveFormat.SampleRate)
                {
                    samples = new WdlResamplingSampleProvider(samples, targetRate);
                }

                // Apply EQ
                samples = ApplyEQChain(samples, settings);

                // Apply volume
                if (Math.Abs(settings.VolumeDb) > 0.01f)
                {
                    // Converts decibels to a linear gain: +6 dB gives about 1.995 and -6 dB about
                    // 0.501. Values within ±0.01 dB skip this stage.
                    var volumeMultiplier = (float)Math.Pow(10, settings.VolumeDb / 20.0);
                    samples = new VolumeSampleProvider(samples) { Volume = volumeMultiplier };
                }

                // Write output
                var outputFormat = new WaveFormat(targetRate, 16, samples.WaveFormat.Channels);
                using var writer = new WaveFileWriter(outputPath, outputFormat);

                // One second of interleaved samples: 44100 Hz stereo gives 88200 floats.
                // totalSamples also counts interleaved samples, so 8 s at 44100 Hz stereo is
                // 705600. The last block is cut to fit that limit.
                float[] buffer = new float[targetRate * samples.WaveFormat.Channels]; // 1 second buffer
                long totalSamples = (long)(duration * targetRate * samples.WaveFormat.Channels);
                long samplesWritten = 0;
                int count;

                while ((count = samples.Read(buffer, 0, buffer.Length)) > 0 && samplesWritten < totalSamples)
                {
                    int toWrite = (int)Math.Min(count, totalSamples - samplesWritten);
                    for (int i = 0; i < toWrite; i++)
                    {
                        // EQ and gain can push samples past full scale, so each sample is clamped
                        // to [-1, 1] before WriteSample converts it to 16-bit.
                        var clamped = Math.Max(-1f, Math.Min(1f, buffer[i]));
                        writer.WriteSample(clamped);
                    }
                    samplesWritten += toWrite;
                }
            }
            finally
            {
                // The reader is disposed on every path. The writer has already been closed by its
                // using declaration when the try block exits.
                reader?.Dispose();
            }
        }

        /// <summary>
        /// Returns null instead of throwing, so the callers can report an unsupported format with
        /// their own message.
        /// </summary>
        private WaveStream? TryCreateMediaFoundationReader(string path)
        {
            try
            {
                return new MediaFoundationReader(path);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Each stage wraps the previous one, so the order of construction is the order the signal
        /// passes through. Bass boost applies only for positive values above 0.01, while the other
        /// four bands also apply cuts. The filters are built with the fixed values 100, 60, 350,
        /// 3000 and 8000, each with the slider value and 1.
        /// </summary>
        private ISampleProvider ApplyEQChain(ISampleProvider samples, WwiseConversionSettings settings)
        {
            // Apply in order: Bass Boost -> Sub-Bass -> Warmth -> Presence -> Treble
            if (settings.BassBoostDb > 0.01f)
            {
                samples = new ParametricEQFilter(samples, 100f, settings.BassBoostDb, 1f);
            }
            if (Math.Abs(settings.SubBassDb) > 0.01f)
            {
                samples = new ParametricEQFilter(samples, 60f, settings.SubBassDb, 1f);
            }
            if (Math.Abs(settings.WarmthDb) > 0.01f)
            {
                samples = new ParametricEQFilter(samples, 350f, settings.WarmthDb, 1f);
            }
            if (Math.Abs(settings.PresenceDb) > 0.01f)
            {
                samples = new ParametricEQFilter(samples, 3000f, settings.PresenceDb, 1f);
            }
            if (Math.Abs(settings.TrebleDb) > 0.01f)
            {
                samples = new ParametricEQFilter(samples, 8000f, settings.TrebleDb, 1f);
            }
            return samples;
        }

        private void StopPreview_Click(object? sender, RoutedEventArgs e)
        {
            StopPreview();
        }

        /// <summary>
        /// Safe to call when nothing is playing, since every field access is null-conditional.
        /// _isPreviewing is cleared first, so PlaybackStopped callbacks raised by Stop below do
        /// nothing. The player is stopped and disposed before the reader it pulls from.
        /// </summary>
        private void StopPreview()
        {
            _isPreviewing = false;
            _isUpdatingSeeker = false;
            _previewTimer?.Stop();
            _previewPlayer?.Stop();
            _previewPlayer?.Dispose();
            _previewPlayer = null;
            _previewReader?.Dispose();
            _previewReader = null;

            // Clean up temp file
            if (!string.IsNullOrEmpty(_currentPreviewPath) && File.Exists(_currentPreviewPath))
            {
                try { File.Delete(_currentPreviewPath); }
                catch { }
            }
            _currentPreviewPath = null;

            // Update UI
            var previewButton = this.FindControl<Button>("PreviewButton");
            var stopButton = this.FindControl<Button>("StopPreviewButton");
            var pauseButton = this.FindControl<Button>("PausePreviewButton");
            var resumeButton = this.FindControl<Button>("ResumePreviewButton");
            var seekerPanel = this.FindControl<Grid>("PreviewSeekerPanel");

            previewButton!.IsVisible = true;
            stopButton!.IsEnabled = false;
            pauseButton!.IsVisible = false;
            resumeButton!.IsVisible = false;
            seekerPanel!.IsVisible = false;

            // Clearing the status also removes any error text a caller set just before calling
            // StopPreview.
            UpdatePreviewStatus("");
        }

        private void UpdatePreviewStatus(string text)
        {
            // A missing status control is skipped silently.
            var statusText = this.FindControl<TextBlock>("PreviewStatusText");
            if (statusText != null)
            {
                statusText.Text = text;
            }
        }

        private async void BrowseOutput_Click(object? sender, RoutedEventArgs e)
        {
            var folders = await StorageProvider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions
            {
                Title = "Select Output Folder",
                AllowMultiple = false
            });

            // Cancelling the picker returns no folders and leaves the current output folder
            // unchanged.
            if (folders.Count > 0)
            {
                _outputFolder = folders[0].Path.LocalPath;
                this.FindControl<TextBox>("OutputFolderText")!.Text = _outputFolder;
            }
        }

        private async void ConfigureWwise_Click(object? sender, RoutedEventArgs e)
        {
            var folders = await StorageProvider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions
            {
                Title = "Select Wwise Installation Folder (e.g., C:\\Wwise 2025.1.0)",
                AllowMultiple = false
            });

            if (folders.Count > 0)
            {
                // The chosen folder goes to the converter, then the status display is refreshed.
                _converter.SetWwisePath(folders[0].Path.LocalPath);
                UpdateWwiseStatus();
            }
        }

        private void ResetProject_Click(object? sender, RoutedEventArgs e)
        {
            // Only the converter is reset here; the message tells the user the project is rebuilt
            // on the next conversion.
            _converter.ResetProject();
            this.FindControl<TextBlock>("ProgressText")!.Text = "Wwise project reset. Will recreate on next conversion.";
        }

        /// <summary>
        /// _isConverting blocks re-entry while a batch runs. A fresh CancellationTokenSource is
        /// created for each run, and the progress bar counts whole files.
        /// </summary>
        private async void Convert_Click(object? sender, RoutedEventArgs e)
        {
            if (_isConverting || _files.Count == 0)
                return;

            _isConverting = true;
            _cts = new CancellationTokenSource();

            var convertButton = this.FindControl<Button>("ConvertButton")!;
            var progressBar = this.FindControl<ProgressBar>("ConvertProgress")!;
            var progressText = this.FindControl<TextBlock>("ProgressText")!;

            convertButton.IsEnabled = false;
            progressBar.IsVisible = true;
            progressBar.Maximum = _files.Count;
            progressBar.Value = 0;

            var settings = GetConversionSettings();
            var results = new ConcurrentBag<WwiseConversionResult>();
            var successCount = 0;
            string? lastError = null;
            try
            {
                // Progress<T> is created on the UI thread, so its callback is posted back there
                // and may update controls directly.
                var progress = new Progress<(int current, int total, string fileName)>(p =>
                {
                    progressBar.Value = p.current;
                    progressText.Text = $"Converting {p.current}/{p.total}: {p.fileName}";
                });

                var batchResults = await _converter.ConvertBatchAsync(
                    _files,
                    _outputFolder,
                    settings,
                    progress,
                    _cts.Token);

                // Capture results
                foreach (var result in batchResults)
                {
                    results.Add(result);
                }

                // The message picks one of three cases. If all files succeed it says "Complete".
                // If none succeed and an error exists it says "Failed". Any other case reports the
                // count plus the first failed result's message, for example 3 of 5 with one error.
                // An empty batch with no errors falls into that last case.
                successCount = batchResults.Count(r => r.Success);
                lastError = batchResults.FirstOrDefault(r => !r.Success)?.ErrorMessage;

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    progressBar.Value = _files.Count;
                    if (successCount == _files.Count)
                    {
                        progressText.Text = $"Complete! {successCount}/{_files.Count} converted successfully.";
                    }
                    else if (successCount == 0 && lastError != null)
                    {
                        progressText.Text = $"Failed: {lastError}";
                    }
                    else
                    {
                        progressText.Text = $"Complete! {successCount}/{_files.Count} converted. Last error: {lastError}";
                    }
                });

                // Open folder if requested
                if (!_singleFileMode)
                {
                    var openFolder = this.FindControl<CheckBox>("OpenFolderCheck")!.IsChecked == true;
                    if (openFolder && successCount > 0)
                    {
                        var firstResult = results.FirstOrDefault(r => r.Success && !string.IsNullOrEmpty(r.OutputPath));
                        if (firstResult?.OutputPath != null)
                        {
                            var dir = Path.GetDirectoryName(firstResult.OutputPath);
                            if (!string.IsNullOrEmpty(dir))
                            {
                                Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
                            }
                        }
                    }
                }
                else
                {
                    // In single-file mode the first successful output path is stored in
                    // ResultWemPath and the window closes. With no success the window stays open.
                    var firstResult = results.FirstOrDefault(r => r.Success && !string.IsNullOrEmpty(r.OutputPath));
                    if (firstResult?.OutputPath != null)
                    {
                        ResultWemPath = firstResult.OutputPath;
                        await Dispatcher.UIThread.InvokeAsync(() => Close());
                    }
                }
            }
            catch (OperationCanceledException)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    progressText.Text = "Conversion cancelled.";
                });
            }
            catch (Exception ex)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    progressText.Text = $"Error: {ex.Message}";
                });
            }
            finally
            {
                // Runs on every outcome. The token source is disposed, and the button is
                // re-enabled only when the converter reports available or IsOpusPresetSelected
                // returns true.
                _isConverting = false;
                _cts?.Dispose();
                _cts = null;
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    convertButton.IsEnabled = _converter.IsAvailable || IsOpusPresetSelected();
                });
            }
        }

        /// <summary>
        /// Builds the settings from the current control values. Items with no selection or a
        /// non-string Tag keep the defaults of WwiseConversionSettings. An unparsable preset tag
        /// becomes the enum default, and an unparsable rate or channel tag becomes 0, which the
        /// preview path treats as "keep the source rate".
        /// </summary>
        private WwiseConversionSettings GetConversionSettings()
        {
            var preset = this.FindControl<ComboBox>("PresetCombo")!.SelectedItem as ComboBoxItem;
            var sampleRate = this.FindControl<ComboBox>("SampleRateCombo")!.SelectedItem as ComboBoxItem;
            var channels = this.FindControl<ComboBox>("ChannelsCombo")!.SelectedItem as ComboBoxItem;

            var volume = this.FindControl<Slider>("VolumeSlider")!.Value;
            var bass = this.FindControl<Slider>("BassBoostSlider")!.Value;
            var treble = this.FindControl<Slider>("TrebleSlider")!.Value;
            var presence = this.FindControl<Slider>("PresenceSlider")!.Value;
            var warmth = this.FindControl<Slider>("WarmthSlider")!.Value;
            var subBass = this.FindControl<Slider>("SubBassSlider")!.Value;

            var trimStartText = this.FindControl<TextBox>("TrimStartText");
            var trimEndText = this.FindControl<TextBox>("TrimEndText");

            var settings = new WwiseConversionSettings();

            // Parse preset
            if (preset != null)
            {
                var presetTag = preset.Tag as string;
                if (presetTag != null)
                {
                    settings.Preset = Enum.TryParse<WwiseConversionPreset>(presetTag, out var p) ? p : default;
                }
            }

            // Parse sample rate
            if (sampleRate != null)
            {
                var rateTag = sampleRate.Tag as string;
                if (rateTag != null)
                {
                    settings.SampleRate = int.TryParse(rateTag, out var r) ? r : 0;
                }
            }

            // Parse channels
            if (channels != null)
            {
                var chTag = channels.Tag as string;
                if (chTag != null)
                {
                    settings.Channels = int.TryParse(chTag, out var c) ? c : 0;
                }
            }

            settings.VolumeDb = (float)volume;
            settings.BassBoostDb = (float)bass;
            settings.TrebleDb = (float)treble;
            settings.PresenceDb = (float)presence;
            settings.WarmthDb = (float)warmth;
            settings.SubBassDb = (float)subBass;

            // A missing trim box passes null to ParseTimeString.
            settings.TrimStartSeconds = ParseTimeString(trimStartText?.Text);
            settings.TrimEndSeconds = ParseTimeString(trimEndText?.Text);

            return settings;
        }

        /// <summary>
        /// Does two jobs: during a conversion it only signals cancellation and leaves the window
        /// open, otherwise it closes the window.
        /// </summary>
        private void Cancel_Click(object? sender, RoutedEventArgs e)
        {
            if (_isConverting)
            {
                _cts?.Cancel();
            }
            else
            {
                Close();
            }
        }

        /// <summary>
        /// StopPreview deletes any temporary preview file, and cancelling _cts asks a running batch
        /// to stop before the window goes away.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            StopPreview();
            _previewTimer?.Stop();
            _cts?.Cancel();
            _cts?.Dispose();
            base.OnClosed(e);
        }
    }
}
