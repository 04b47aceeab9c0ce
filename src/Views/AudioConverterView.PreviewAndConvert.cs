/*
 * Drives the converter view's audio preview and batch conversion. Playing the original opens the
 * first loaded file directly, while Preview renders the current settings into a temporary 16-bit
 * WAV off the UI thread and plays that. Both paths share _previewReader, _previewPlayer,
 * _isPreviewing, the preview timer and _currentPreviewPath, and StopPreview is the one teardown
 * that releases them and resets the buttons. Convert_Click reads the same settings through
 * GetConversionSettings, runs the batch on _converter with a CancellationTokenSource that
 * Cancel_Click can trigger, and reports the results on the UI thread.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SoundFactory.Services;

namespace SoundFactory.Views
{
    /// <summary>
    /// Audio converter view for Wwise .wem conversion.
    /// </summary>
    public partial class AudioConverterView : UserControl
    {

        #region Preview Playback - NAudio Implementation

        /// <summary>
        /// Plays the ORIGINAL unconverted file directly (no conversion).
        /// </summary>
        private void PlayOriginal_Click(object? sender, RoutedEventArgs e)
        {
            // Plays only _files[0] as it is on disk. This path never sets _currentPreviewPath, so
            // StopPreview's temp-file deletion does not reach the source file.
            if (_files.Count == 0)
            {
                UpdatePreviewStatus("No files loaded");
                return;
            }

            // A running preview is torn down first so its player and reader are disposed before
            // the fields are overwritten.
            if (_isPreviewing)
                StopPreview();

            string filePath = _files[0];
            if (!File.Exists(filePath))
            {
                UpdatePreviewStatus("Source file not found: " + Path.GetFileName(filePath));
                return;
            }

            var btn      = this.FindControl<Button>("PreviewButton");
            var btnStop  = this.FindControl<Button>("StopPreviewButton");
            var btnPause = this.FindControl<Button>("PausePreviewButton");
            var panel    = this.FindControl<Grid>("PreviewSeekerPanel");
            var seeker   = this.FindControl<Slider>("PreviewSeeker");

            try
            {
                // The flag and UI state are set before any audio object is opened; if opening
                // throws, the catch calls StopPreview, which restores the buttons.
                _isPreviewing = true;
                btn!.IsVisible     = false;
                btnStop!.IsEnabled = true;
                btnPause!.IsVisible = true;
                panel!.IsVisible   = true;

                _previewReader = new AudioFileReader(filePath);
                _previewPlayer = CreatePreviewOutputDevice();
                _previewPlayer.Init(_previewReader);

                // The handler can fire on an audio thread, so it posts to the UI thread. The
                // ReferenceEquals check stops an old player, already replaced by a newer preview,
                // from tearing down the new one; the _isPreviewing check ignores the stop raised
                // by StopPreview itself.
                _previewPlayer.PlaybackStopped += (s, args) =>
                {
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        if (_isPreviewing && ReferenceEquals(s, _previewPlayer)) StopPreview();
                    });
                };

                if (seeker != null)
                {
                    // The slider works in percent of the track, not seconds; UpdateSeekerPosition
                    // fills it in on each timer tick.
                    seeker.Maximum = 100;
                    seeker.Value   = 0;
                }

                _previewPlayer.Play();
                _previewTimer?.Start();
                UpdatePreviewStatus("Playing original...");
            }
            catch (Exception ex)
            {
                UpdatePreviewStatus("Error: " + ex.Message);
                StopPreview();
            }
        }

        /// <summary>
        /// Maps playback position to a 0–100 slider value, e.g. 30 s into a 120 s track gives 30 /
        /// 120 × 100 = 25.
        /// </summary>
        private void UpdateSeekerPosition()
        {
            if (_previewReader == null) return;

            var seeker = this.FindControl<Slider>("PreviewSeeker");
            // A zero total time would divide by zero, so the slider is left alone for empty or
            // unknown-length streams.
            if (seeker != null && _previewReader.TotalTime.TotalSeconds > 0)
            {
                // The flag is raised only for the duration of this programmatic assignment, so
                // anything checking it during the change can tell playback movement from user
                // input.
                _isUpdatingSeeker = true;
                double pct = (_previewReader.CurrentTime.TotalSeconds / _previewReader.TotalTime.TotalSeconds) * 100.0;
                seeker.Value = pct;
                _isUpdatingSeeker = false;
            }
            UpdatePreviewTimeDisplay();
        }

        /// <summary>
        /// Shows current and total time of the open reader; nothing is shown when no reader is
        /// open.
        /// </summary>
        private void UpdatePreviewTimeDisplay()
        {
            if (_previewReader == null) return;
            var timeText = this.FindControl<TextBlock>("PreviewTimeText");
            if (timeText != null)
                timeText.Text = FormatTimeShort(_previewReader.CurrentTime) + " / " + FormatTimeShort(_previewReader.TotalTime);
        }

        /// <summary>
        /// Timer ticks after a stop are ignored because StopPreview clears both the reader and the
        /// flag.
        /// </summary>
        private void PreviewTimer_Tick(object? sender, EventArgs e)
        {
            if (_previewReader == null || !_isPreviewing) return;
            UpdateSeekerPosition();
        }

        /// <summary>
        /// Acts as a toggle: a second click while previewing stops playback instead of starting
        /// another render.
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

            var btn       = this.FindControl<Button>("PreviewButton");
            var btnStop   = this.FindControl<Button>("StopPreviewButton");
            var btnPause  = this.FindControl<Button>("PausePreviewButton");
            var panel     = this.FindControl<Grid>("PreviewSeekerPanel");
            var seeker    = this.FindControl<Slider>("PreviewSeeker");

            try
            {
                _isPreviewing = true;
                btn!.IsVisible      = false;
                btnStop!.IsEnabled  = true;
                btnPause!.IsVisible = true;
                panel!.IsVisible    = true;

                UpdatePreviewStatus("Processing...");

                // Settings are read here on the UI thread because the render below runs on a
                // worker thread and must not touch controls.
                var settings    = GetConversionSettings();
                string inputPath = _files[0];
                // A GUID in the name keeps each render in its own temp file, so an earlier render
                // still being written is never reused.
                var previewPath = Path.Combine(Path.GetTempPath(), "pck_preview_" + Guid.NewGuid().ToString("N") + ".wav");
                // Recording the path before the await lets StopPreview, run during processing,
                // null it out and so mark this render as abandoned.
                _currentPreviewPath = previewPath;
                
                // Errors thrown by CreatePreviewFile, such as unsupported extensions, surface here
                // and land in the catch below.
                await Task.Run(() => CreatePreviewFile(inputPath, previewPath, settings));

                // The preview was stopped or replaced while processing; this file is no longer tracked.
                if (_currentPreviewPath != previewPath)
                {
                    // Deletion failures are ignored; the abandoned file is only a temp file.
                    try { File.Delete(previewPath); }
                    catch { }
                    return;
                }

                // The render returned without throwing, yet the file is checked again before
                // opening it.
                if (!File.Exists(_currentPreviewPath))
                {
                    UpdatePreviewStatus("Preview failed — no output file created");
                    StopPreview();
                    return;
                }

                // Playback reads the rendered temp file, so what is heard already includes trim,
                // resampling, EQ and volume.
                _previewReader = new AudioFileReader(_currentPreviewPath);
                _previewPlayer = CreatePreviewOutputDevice();
                _previewPlayer.Init(_previewReader);

                _previewPlayer.PlaybackStopped += (s, args) =>
                {
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        if (_isPreviewing && ReferenceEquals(s, _previewPlayer))
                            StopPreview();
                    });
                };

                if (seeker != null)
                {
                    seeker.Maximum = 100;
                    seeker.Value   = 0;
                }

                // The timer starts after Play so its first tick finds an open reader.
                _previewPlayer.Play();
                _previewTimer?.Start();
                UpdatePreviewStatus("Playing...");

            }
            catch (Exception ex)
            {
                UpdatePreviewStatus("Error: " + ex.Message);
                StopPreview();
            }
        }

        /// <summary>
        /// Creates the preview output device. Tries WasapiOut first, falls back to DirectSound, then WaveOut.
        /// </summary>
        private static IWavePlayer CreatePreviewOutputDevice()
        {
            // Try WasapiOut first
            try
            {
                // Shared mode with 200 ms latency; if construction throws, the next output type is
                // tried.
                return new WasapiOut(NAudio.CoreAudioApi.AudioClientShareMode.Shared, 200);
            }
            catch (Exception)
            {
                // WasapiOut not available, fall through
            }

            // DirectSoundOut is the next fallback
            try
            {
                // Same 200 ms latency as the other outputs, so the choice of device does not
                // change buffering delay much.
                return new DirectSoundOut(200);
            }
            catch (Exception)
            {
                // DirectSoundOut not available, fall through
            }

            // WaveOutEvent is the last resort
            return new WaveOutEvent
            {
                DesiredLatency = 200,
                NumberOfBuffers = 3
            };
        }

        /// <summary>
        /// Creates a preview .wav file with all mastering chain processing applied.
        /// Uses NAudio for all audio formats - zero FFmpeg dependency.
        /// </summary>
        private void CreatePreviewFile(string inputPath, string outputPath, WwiseConversionSettings settings)
        {
            // Renders inputPath with the current settings into a 16-bit WAV at outputPath. The
            // extension is lowercased so ".WAV" and ".wav" take the same reader branch.
            string ext = Path.GetExtension(inputPath).ToLowerInvariant();

            if (!File.Exists(inputPath))
                throw new FileNotFoundException("Input file not found: " + inputPath);

            // These container types are refused before any reader is opened.
            if (ext == ".wem" || ext == ".bnk" || ext == ".pck")
                throw new NotSupportedException("Cannot preview " + ext + " files directly. Please use WAV, MP3, OGG, or FLAC.");

            WaveStream? reader = null;
            try
            {
                // Load file using NAudio - native support for WAV, MP3, AIFF
                // Other formats go through Windows Media Foundation codecs
                try
                {
                    // Readers are chosen by extension; anything not listed goes to the Media
                    // Foundation reader, which returns null instead of throwing.
                    switch (ext)
                    {
                        case ".wav":
                            reader = new AudioFileReader(inputPath);
                            break;
                        case ".mp3":
                            reader = new Mp3FileReader(inputPath);
                            break;
                        case ".aiff":
                        case ".aif":
                            reader = new AiffFileReader(inputPath);
                            break;
                        default:
                            // Try generic reader which uses Windows codecs
                            reader = TryCreateMediaFoundationReader(inputPath);
                            break;
                    }
                }
                catch (Exception)
                {
                    // If a constructor threw, reader holds no new object; the dispose only matters
                    // if an earlier one was assigned.
                    reader?.Dispose();
                    // Fall back for any format
                    reader = ext == ".wav" 
                        ? new WaveFileReader(inputPath) 
                        : TryCreateMediaFoundationReader(inputPath);
                }

                // A null here means both the primary and the fallback reader failed to open the
                // file.
                if (reader == null)
                    throw new NotSupportedException("Cannot read " + ext + " format for preview.");

                // The source format is kept so the target rate can default to the file's own rate.
                var waveFormat = reader.WaveFormat;

                // Convert to ISampleProvider for effects chain
                ISampleProvider samples = reader.ToSampleProvider();

                // Apply trim start
                if (settings.TrimStartSeconds > 0)
                {
                    // Trim start is done by seeking the reader; the sample provider pulls from the
                    // reader's current position, so the seek takes effect even though the provider
                    // already exists. The start is capped 0.1 s before the end, e.g. trimming 5 s
                    // from a 3 s file seeks to 2.9 s.
                    if (reader.TotalTime.TotalSeconds > 0)
                    {
                        double safeStart = Math.Min(settings.TrimStartSeconds, reader.TotalTime.TotalSeconds - 0.1);
                        reader.CurrentTime = TimeSpan.FromSeconds(safeStart);
                    }
                }

                // Despite the name, this is the full length of the source, used as the default end
                // and as the fallback duration.
                double totalTrimmed  = reader.TotalTime.TotalSeconds;
                double trimEndSec    = settings.TrimEndSeconds > 0 ? settings.TrimEndSeconds : totalTrimmed;
                double trimStartSec  = settings.TrimStartSeconds;
                // Trim end is an absolute time, not an amount to cut from the end: start 2 s and
                // end 10 s export 8 s. If end is not after start, e.g. start 5 and end 3, the
                // duration falls back to the full length.
                double exportDuration = trimEndSec - trimStartSec;
                if (exportDuration <= 0) exportDuration = totalTrimmed;

                // Resample if needed
                int targetRate = settings.SampleRate > 0 ? settings.SampleRate : waveFormat.SampleRate;
                // A setting of 0 leaves the source rate, so resampling is only inserted when the
                // rates really differ.
                if (targetRate != waveFormat.SampleRate)
                {
                    samples = new WdlResamplingSampleProvider(samples, targetRate);
                }

                // Apply EQ chain
                samples = ApplyEQChain(samples, settings);

                // Apply volume
                if (Math.Abs(settings.VolumeDb) > 0.01f)
                {
                    // Decibels become a linear factor, e.g. −6 dB gives 10^(−6/20) ≈ 0.50; changes
                    // within ±0.01 dB skip the stage entirely.
                    float linearGain = (float)Math.Pow(10.0, settings.VolumeDb / 20.0);
                    samples = new VolumeSampleProvider(samples) { Volume = linearGain };
                }

                // Write to output WAV file
                var outputFormat = new WaveFormat(targetRate, 16, samples.WaveFormat.Channels);
                // The channel count comes from the processed chain, not from the settings, so the
                // output keeps the source's channel count.
                using (var writer = new WaveFileWriter(outputPath, outputFormat))
                {
                    // The buffer holds one second of interleaved samples, e.g. 48000 × 2 = 96000
                    // floats for 48 kHz stereo.
                    var buffer = new float[targetRate * samples.WaveFormat.Channels];
                    // The limit counts interleaved samples: 8 s at 48 kHz stereo is 8 × 48000 × 2
                    // = 768000.
                    long exportSamples = (long)(exportDuration * targetRate * samples.WaveFormat.Channels);
                    long written = 0;
                    int read;

                    while ((read = samples.Read(buffer, 0, buffer.Length)) > 0 && written < exportSamples)
                    {
                        // The last chunk is cut so writing stops exactly at the limit even when a
                        // read returns more.
                        int toWrite = (int)Math.Min(read, exportSamples - written);
                        for (int i = 0; i < toWrite; i++)
                        {
                            // Samples are clamped to −1..1 because EQ and gain can push them past
                            // full scale before 16-bit writing.
                            writer.WriteSample(Math.Max(-1f, Math.Min(1f, buffer[i])));
                        }
                        written += toWrite;
                    }
                }
            }
            finally
            {
                // The reader is disposed only after the writer is closed, because every stage in
                // the chain pulls its data from it.
                reader?.Dispose();
            }
        }

        /// <summary>
        /// Tries to create a MediaFoundation reader which uses Windows Media Foundation codecs.
        /// Supports formats like OGG, FLAC, AAC, etc. depending on installed codecs.
        /// </summary>
        private WaveStream? TryCreateMediaFoundationReader(string path)
        {
            // Any failure to open, such as a missing codec, is turned into null so callers can
            // choose their own error message.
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
        /// Wraps the sample provider with the mastering EQ chain using NAudio filters.
        /// </summary>
        private ISampleProvider ApplyEQChain(ISampleProvider samples, WwiseConversionSettings settings)
        {
            // Each enabled band wraps the chain built so far, so later bands process the output of
            // earlier ones in this order. Bass boost is applied only for positive values, while
            // the other bands accept cuts as well as boosts.
            if (settings.BassBoostDb > 0.01f)
            {
                var filter = new ParametricEQFilter(samples, 100f, settings.BassBoostDb, 1.0f);
                samples = filter;
            }

            // Sub bass, warmth, presence and treble are skipped when within ±0.01 dB of zero,
            // leaving the chain unchanged for flat settings.
            if (Math.Abs(settings.SubBassDb) > 0.01f)
            {
                var filter = new ParametricEQFilter(samples, 60f, settings.SubBassDb, 1.0f);
                samples = filter;
            }

            if (Math.Abs(settings.WarmthDb) > 0.01f)
            {
                var filter = new ParametricEQFilter(samples, 350f, settings.WarmthDb, 1.0f);
                samples = filter;
            }

            if (Math.Abs(settings.PresenceDb) > 0.01f)
            {
                var filter = new ParametricEQFilter(samples, 3000f, settings.PresenceDb, 1.0f);
                samples = filter;
            }

            if (Math.Abs(settings.TrebleDb) > 0.01f)
            {
                var filter = new ParametricEQFilter(samples, 8000f, settings.TrebleDb, 1.0f);
                samples = filter;
            }

            // Returns the input provider untouched when every band is flat.
            return samples;
        }

        private void StopPreview_Click(object? sender, RoutedEventArgs e)
        {
            StopPreview();
        }

        /// <summary>
        /// Can run when nothing is playing: each step uses null-conditional calls, so it is also
        /// the error path for both start methods.
        /// </summary>
        private void StopPreview()
        {
            _isPreviewing = false;
            _isUpdatingSeeker = false;
            // The timer stops first so a tick cannot read the reader while it is being disposed.
            _previewTimer?.Stop();

            // The player is stopped and disposed before the reader because the player pulls audio
            // from it.
            _previewPlayer?.Stop();
            _previewPlayer?.Dispose();
            _previewPlayer = null;

            // The reader is closed before the temp file is deleted, since an open reader keeps the
            // file in use.
            _previewReader?.Dispose();
            _previewReader = null;

            // Clean up temp preview file
            if (!string.IsNullOrEmpty(_currentPreviewPath) && File.Exists(_currentPreviewPath))
            {
                try { File.Delete(_currentPreviewPath); } catch { }
            }
            // Clearing the path is what tells a render still in progress in Preview_Click that its
            // result is no longer wanted.
            _currentPreviewPath = null;

            // Reset UI
            var btn       = this.FindControl<Button>("PreviewButton");
            var btnStop   = this.FindControl<Button>("StopPreviewButton");
            var btnPause  = this.FindControl<Button>("PausePreviewButton");
            var btnResume = this.FindControl<Button>("ResumePreviewButton");
            var panel     = this.FindControl<Grid>("PreviewSeekerPanel");

            // The null-forgiving accesses throw if any of these controls is missing from the view.
            btn!.IsVisible = true;
            btnStop!.IsEnabled = false;
            btnPause!.IsVisible = false;
            btnResume!.IsVisible = false;
            panel!.IsVisible = false;

            UpdatePreviewStatus("");
        }

        /// <summary>
        /// A missing status text block is silently ignored.
        /// </summary>
        private void UpdatePreviewStatus(string text)
        {
            var status = this.FindControl<TextBlock>("PreviewStatusText");
            if (status != null) 
                status.Text = text;
        }

        #endregion

        #region UI Events

        /// <summary>
        /// Only the first picked folder is used; a cancelled picker returns an empty list and
        /// leaves the output folder as it was.
        /// </summary>
        private async void BrowseOutput_Click(object? sender, RoutedEventArgs e)
        {
            var storageProvider = TopLevel.GetTopLevel(this)!.StorageProvider;
            var result = await storageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Select Output Folder",
                AllowMultiple = false
            });

            if (result.Count > 0)
            {
                _outputFolder = result[0].Path.LocalPath;
                this.FindControl<TextBox>("OutputFolderText")!.Text = _outputFolder;
            }
        }

        /// <summary>
        /// The chosen folder is handed to the converter, then the status display is refreshed to
        /// reflect it.
        /// </summary>
        private async void ConfigureWwise_Click(object? sender, RoutedEventArgs e)
        {
            var storageProvider = TopLevel.GetTopLevel(this)!.StorageProvider;
            var result = await storageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Select Wwise Installation Folder (e.g., C:\\Wwise 2025.1.0)",
                AllowMultiple = false
            });

            if (result.Count > 0)
            {
                _converter.SetWwisePath(result[0].Path.LocalPath);
                UpdateWwiseStatus();
            }
        }

        /// <summary>
        /// The converter resets its project state; the message shown says it will be recreated on
        /// the next conversion.
        /// </summary>
        private void ResetProject_Click(object? sender, RoutedEventArgs e)
        {
            _converter.ResetProject();
            this.FindControl<TextBlock>("ProgressText")!.Text = "Wwise project reset. Will recreate on next conversion.";
        }

        /// <summary>
        /// The _isConverting guard blocks a second batch from starting while one is running.
        /// </summary>
        private async void Convert_Click(object? sender, RoutedEventArgs e)
        {
            if (_isConverting || _files.Count == 0) return;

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
            int successCount = 0;
            string? lastError = null;

            // Safety check: verify source files still exist before starting
            var missingFiles = _files.Where(f => !File.Exists(f)).ToList();
            if (missingFiles.Count > 0)
            {
                string missingNames = string.Join(", ", missingFiles.Select(Path.GetFileName));
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    progressText.Text = "Failed: Source file(s) no longer exist: " + missingNames;
                    progressBar.IsVisible = false;
                    convertButton.IsEnabled = true;
                });
                // This early exit returns before the try, so it must clear the flag itself; the
                // finally below does not run for it.
                _isConverting = false;
                return;
            }

            try
            {
                // Progress is created on the UI thread, so its callback runs there and may update
                // controls directly.
                var progress = new Progress<(int Current, int Total, string FileName)>(p =>
                {
                    progressBar.Value = p.Current;
                    progressText.Text = $"Converting {p.Current}/{p.Total}: {p.FileName}";
                });

                var batchResults = await _converter.ConvertBatchAsync(
                    _files, 
                    _outputFolder, 
                    settings, 
                    progress, 
                    _cts.Token);

                foreach (var r in batchResults)
                {
                    results.Add(r);
                }
                // Counts successes; lastError takes the message of the first failed result.
                successCount = batchResults.Count(r => r.Success);
                lastError = batchResults.FirstOrDefault(r => !r.Success)?.ErrorMessage;

                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    progressBar.Value = _files.Count;
                    // Three outcomes: all succeeded, none succeeded with an error message, or
                    // mixed, e.g. 2 of 3 gives "Complete! 2/3 converted. Last error: …".
                    if (successCount == _files.Count)
                    {
                        progressText.Text = $"Complete! {successCount}/{_files.Count} converted successfully.";
                    }
                    else if (successCount == 0 && lastError != null)
                    {
                        progressText.Text = "Failed: " + lastError;
                    }
                    else
                    {
                        progressText.Text = $"Complete! {successCount}/{_files.Count} converted. Last error: {lastError}";
                    }
                });

                // Opening the output folder happens only when no completion callback is attached;
                // with a callback, the first successful output goes to it instead.
                if (OnConversionComplete == null)
                {
                    var openFolderCheck = this.FindControl<CheckBox>("OpenFolderCheck")!;
                    if (openFolderCheck.IsChecked == true && successCount > 0)
                    {
                        var firstSuccess = results.FirstOrDefault(r => r.Success && !string.IsNullOrEmpty(r.OutputPath));
                        if (firstSuccess?.OutputPath != null)
                        {
                            string outputDir = Path.GetDirectoryName(firstSuccess.OutputPath)!;
                            if (!string.IsNullOrEmpty(outputDir))
                            {
                                // Shell execution on a folder path opens it in the system file
                                // browser.
                                Process.Start(new ProcessStartInfo
                                {
                                    FileName = outputDir,
                                    UseShellExecute = true
                                });
                            }
                        }
                    }
                }

                if (OnConversionComplete != null && successCount > 0)
                {
                    var firstSuccess = results.FirstOrDefault(r => r.Success && !string.IsNullOrEmpty(r.OutputPath));
                    if (firstSuccess?.OutputPath != null)
                    {
                        await OnConversionComplete(firstSuccess.OutputPath);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    progressText.Text = "Conversion cancelled.";
                });
            }
            catch (Exception ex)
            {
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    progressText.Text = "Error: " + ex.Message;
                });
            }
            finally
            {
                // Runs for success, cancel and error alike, so the flag and token source are
                // always released.
                _isConverting = false;
                _cts?.Dispose();
                _cts = null;

                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // The button is re-enabled only if the converter reports itself available.
                    convertButton.IsEnabled = _converter.IsAvailable;
                });
            }
        }

        /// <summary>
        /// Builds settings from the controls' current state. Combo values come from each item's
        /// Tag: an unparsable preset falls back to the enum default, and an unparsable rate or
        /// channel tag gives 0.
        /// </summary>
        private WwiseConversionSettings GetConversionSettings()
        {
            var settings = new WwiseConversionSettings();

            // Preset
            var presetCombo = this.FindControl<ComboBox>("PresetCombo")!;
            if (presetCombo.SelectedItem is ComboBoxItem presetItem && presetItem.Tag is string presetTag)
            {
                settings.Preset = Enum.TryParse<WwiseConversionPreset>(presetTag, out var p) ? p : default;
            }

            // Sample rate
            var sampleRateCombo = this.FindControl<ComboBox>("SampleRateCombo")!;
            if (sampleRateCombo.SelectedItem is ComboBoxItem srItem && srItem.Tag is string srTag)
            {
                settings.SampleRate = int.TryParse(srTag, out var sr) ? sr : 0;
            }

            // Channels
            var channelsCombo = this.FindControl<ComboBox>("ChannelsCombo")!;
            if (channelsCombo.SelectedItem is ComboBoxItem chItem && chItem.Tag is string chTag)
            {
                settings.Channels = int.TryParse(chTag, out var ch) ? ch : 0;
            }

            // Sliders
            settings.VolumeDb = (float)this.FindControl<Slider>("VolumeSlider")!.Value;
            // Slider values are copied as decibels; the render treats values within ±0.01 of zero
            // as off.
            settings.BassBoostDb = (float)this.FindControl<Slider>("BassBoostSlider")!.Value;
            settings.TrebleDb = (float)this.FindControl<Slider>("TrebleSlider")!.Value;
            settings.PresenceDb = (float)this.FindControl<Slider>("PresenceSlider")!.Value;
            settings.WarmthDb = (float)this.FindControl<Slider>("WarmthSlider")!.Value;
            settings.SubBassDb = (float)this.FindControl<Slider>("SubBassSlider")!.Value;

            // Trim times
            var trimStartText = this.FindControl<TextBox>("TrimStartText");
            var trimEndText = this.FindControl<TextBox>("TrimEndText");
            // Missing trim boxes pass null to the parser.
            settings.TrimStartSeconds = ParseTimeString(trimStartText?.Text);
            settings.TrimEndSeconds = ParseTimeString(trimEndText?.Text);

            return settings;
        }

        /// <summary>
        /// The same button cancels a running batch or, when idle, navigates back.
        /// </summary>
        private void Cancel_Click(object? sender, RoutedEventArgs e)
        {
            if (_isConverting)
            {
                _cts?.Cancel();
            }
            else
            {
                OnNavigateBack?.Invoke();
            }
        }

        /// <summary>
        /// Opens the selected list item in the editor, or the first file when nothing is selected.
        /// </summary>
        private void OpenEditor_Click(object? sender, RoutedEventArgs e)
        {
            if (_files.Count == 0)
            {
                var statusText = this.FindControl<TextBlock>("PreviewStatusText");
                if (statusText != null) statusText.Text = "Add an audio file first.";
                return;
            }

            var lb = this.FindControl<ListBox>("FileList");
            string filePath = lb?.SelectedItem as string ?? _files[0];
            
            if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
            {
                // Preview is stopped first so its reader releases the file before it is handed to
                // the editor.
                StopPreview();
                OnOpenEditorRequested?.Invoke(filePath);
            }
        }

        /// <summary>
        /// Replaces the first file with an edited WAV from the editor.
        /// </summary>
        public void ReplaceFileWithEdited(string editedWavPath)
        {
            // Swaps index 0 for the edited WAV, or adds it when the list is empty, then refreshes
            // the duration display.
            if (_files.Count > 0)
            {
                _files[0] = editedWavPath;  // Replace first file
            }
            else
            {
                _files.Add(editedWavPath);
            }
            UpdateDurationDisplay();

            var countText = this.FindControl<TextBlock>("FileCountText");
            if (countText != null)
            {
                countText.Text = "✓ Edited: " + Path.GetFileNameWithoutExtension(editedWavPath);
            }
        }

        /// <summary>
        /// Leaving the visual tree stops playback and cancels any running conversion so no audio
        /// device or batch keeps running without the view.
        /// </summary>
        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            StopPreview();
            _previewTimer?.Stop();
            _cts?.Cancel();
            _cts?.Dispose();
            base.OnDetachedFromVisualTree(e);
        }

        #endregion
    }
}
