/*
 * Adds main view model commands that rebuild a SoundBank against an audio container, convert audio
 * files, and import name and replacement databases, plus handlers that copy audio playback events
 * into bound properties. Most commands get the top-level window, gather paths through Avalonia
 * pickers, return quietly when a picker is canceled, and report the outcome through StatusText.
 * The SoundBank work runs on a worker thread through Task.Run, while converter and database calls
 * are awaited directly. The playback handlers share _currentlyPlayingSound and _isUpdatingPosition
 * with the rest of the class, and the stop handler restarts the current sound when repeat is on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia.Collections;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NAudio.Wave;

using SoundFactory.Models;
using SoundFactory.Services;

namespace SoundFactory.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Asks for three paths in a fixed order: audio container, source SoundBank, then output. A
        /// cancel at any step returns before IsLoading or StatusText change, so a half-chosen set
        /// of paths never reaches the service.
        /// </summary>
        [RelayCommand]
        private async Task SyncSoundBankAsync()
        {
            var topLevel = GetTopLevel();
            // Without a top-level window there is no storage provider for the pickers, so the
            // command does nothing and shows no message.
            if (topLevel == null) return;

            // Step 1: Select the audio container (Custom_Music.pck)
            var audioFiles = await topLevel.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Select Custom_Music.pck (audio container)",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType("Audio Container")
                    {
                        Patterns = new[] { "Custom_Music.pck", "*.pck" }
                    }
                }
            });

            // An empty selection or an empty local path ends the command before the second picker
            // opens.
            if (audioFiles.Count == 0) return;
            var audioPckPath = audioFiles[0].Path.LocalPath;
            if (string.IsNullOrEmpty(audioPckPath)) return;

            // Step 2: Select the game's music.pck (SoundBank)
            var musicFiles = await topLevel.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Select the GAME's music.pck (SoundBank with vanilla routing)",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType("Wwise SoundBank")
                    {
                        Patterns = new[] { "music.pck", "*.pck" }
                    }
                }
            });

            if (musicFiles.Count == 0) return;
            var musicPckPath = musicFiles[0].Path.LocalPath;
            if (string.IsNullOrEmpty(musicPckPath)) return;

            // Step 3: Save output
            var saveFile = await topLevel.StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
            {
                Title = "Save Updated SoundBank",
                SuggestedFileName = "music_synced.pck",
                FileTypeChoices = new[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType("Wwise SoundBank")
                    {
                        Patterns = new[] { "*.pck" }
                    }
                }
            });

            if (saveFile == null) return;
            var outputPath = saveFile.Path.LocalPath;
            if (string.IsNullOrEmpty(outputPath)) return;

            try
            {
                // These are set inside the try so the finally always clears IsLoading. Progress
                // jumps from 30 straight to 100 because the service reports no progress of its
                // own.
                IsLoading = true;
                StatusText = $"Analyzing audio container and SoundBank...\nAudio: {Path.GetFileName(audioPckPath)}\nBank: {Path.GetFileName(musicPckPath)}";
                LoadProgress = 30;

                // The service call is synchronous, so it runs on a worker thread to keep the UI
                // responsive. Only the three path strings go into the lambda.
                var result = await Task.Run(() =>
                {
                    return WwiseSoundBankService.SyncSoundBankToAudio(
                        audioPckPath, musicPckPath, outputPath);
                });

                LoadProgress = 100;

                // A failed result comes back as data and shows its Message. Exceptions thrown by
                // the service are handled separately by the catch below.
                if (result.Success)
                {
                    // The heading depends only on AddedCount, so a run that added nothing still
                    // counts as a success and reads as a check.
                    var lines = new List<string>
                    {
                        result.AddedCount > 0 ? "✓ SoundBank Sync Complete!" : "✓ SoundBank Check Complete",
                        "",
                        $"Audio container: {result.TotalAudioFiles} files",
                        $"Existing custom sound defs: {result.ExistingSoundDefs}",
                        $"Missing definitions: {result.MissingCount}"
                    };

                    if (result.AddedCount > 0)
                    {
                        lines.Add("");
                        // Each added slot accounts for six HIRC objects, listed on the next line.
                        // For example, 3 added slots are reported as 18 objects.
                        lines.Add($"Added {result.AddedCount} new slot definitions ({result.AddedCount * 6} HIRC objects)");
                        lines.Add("Each slot gets: Sound1 + Sound2 + Action1 + Action2 + Event (Play) + Event (Loop)");
                        lines.Add($"Saved to: {Path.GetFileName(outputPath)}");
                        lines.Add("");
                        lines.Add("Deploy this file as your game's music.pck to enable the new slots.");
                    }
                    else
                    {
                        lines.Add("");
                        lines.Add(result.Message);
                        // No additions with zero missing definitions is the case where the wrong
                        // source bank was most likely chosen, so only then is the hint about the
                        // game's own music.pck added.
                        if (result.MissingCount == 0)
                        {
                            lines.Add("");
                            lines.Add("If you expected new slots to be added, make sure you're selecting");
                            lines.Add("the GAME's music.pck (not the one from a previous Create Pack).");
                        }
                    }

                    StatusText = string.Join("\n", lines);
                }
                else
                {
                    StatusText = $"Error: {result.Message}";
                }
            }
            catch (Exception ex)
            {
                StatusText = $"Error syncing SoundBank: {ex.Message}";
            }
            finally
            {
                // IsLoading clears on success, failure and exception alike. LoadProgress is left
                // at its last value.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Uses 1024-based units with different precision. For example, 1023 gives "1023 B", 1536
        /// gives "1.5 KB", and 1048576 gives "1.00 MB".
        /// </summary>
        private static string FormatBytes(uint bytes)
        {
            if (bytes == 0) return "0 B";
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1048576) return $"{bytes / 1024.0:F1} KB";
            return $"{bytes / 1048576.0:F2} MB";
        }

        /// <summary>
        /// Maps one state to two flags, so any state other than Playing or Paused clears both.
        /// </summary>
        private void OnPlaybackStateChanged(object? sender, PlaybackStateChangedEventArgs e)
        {
            IsPlaying = e.State == AudioPlaybackState.Playing;
            IsPaused = e.State == AudioPlaybackState.Paused;
        }

        private void OnPlaybackPositionChanged(object? sender, PlaybackPositionEventArgs e)
        {
            // The flag stays raised only while the properties below are assigned, and the finally
            // lowers it even if an assignment throws.
            _isUpdatingPosition = true;
            try
            {
                CurrentPosition = e.CurrentPosition;
                TotalDuration = e.TotalDuration;
                // The event supplies a fraction. For example, 0.25 becomes 25 on the 0–100 scale.
                ProgressPercent = e.ProgressPercent * 100; // Convert to 0-100
                PositionText = $"{FormatTime(e.CurrentPosition)} / {FormatTime(e.TotalDuration)}";

                // Auto-fill duration when we learn the actual playback length
                // Useful for PCK sounds where SampleRate/TotalSamples weren't parsed from the header
                if (_currentlyPlayingSound != null && e.TotalDuration.TotalSeconds > 0 && _currentlyPlayingSound.SampleRate > 0)
                {
                    // Converts the real playback length into a sample count. For example, 90
                    // seconds at 48000 Hz gives 4,320,000 samples.
                    long estimatedSamples = (long)(e.TotalDuration.TotalSeconds * _currentlyPlayingSound.SampleRate);
                    // Only update if significantly different (don't overwrite accurate values)
                    double currentDuration = _currentlyPlayingSound.Duration.TotalSeconds;
                    // Writes only when the gap exceeds half a second. For example, a stored 88 s
                    // against a measured 90 s is replaced, while 89.8 s is kept.
                    if (Math.Abs(e.TotalDuration.TotalSeconds - currentDuration) > 0.5)
                    {
                        _currentlyPlayingSound.TotalSamples = estimatedSamples;
                    }
                }
            }
            finally
            {
                _isUpdatingPosition = false;
            }
        }

        // Handle automatic repeat when playback finishes
        private async void OnPlaybackStopped(object? sender, EventArgs e)
        {
            // Repeat if enabled and we have a sound
            // Add delay to let audio device fully release before restarting
            if (IsRepeatEnabled && _currentlyPlayingSound != null)
            {
                // The wait happens before switching to the UI thread, so the handler does not
                // block the thread that raised the event.
                await Task.Delay(100);

                // The play call touches UI-bound state, so it is marshaled to the UI thread.
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    // Repeat can be switched off, or the current sound cleared, during the 100 ms
                    // wait, so both are checked again before replaying.
                    if (_currentlyPlayingSound != null && IsRepeatEnabled)
                    {
                        await PlaySoundAsync(_currentlyPlayingSound);
                    }
                });
            }
        }

        [RelayCommand]
        private void ToggleRepeat()
        {
            // Only flips the flag. It has an effect the next time playback stops and
            // OnPlaybackStopped reads it.
            IsRepeatEnabled = !IsRepeatEnabled;
            StatusText = IsRepeatEnabled ? "🔁 Repeat enabled" : "Repeat disabled";
        }

        // ============================================================
        // AUDIO CONVERSION METHODS
        // ============================================================

        [RelayCommand]
        private async Task ConvertAudioAsync()
        {
            // Applies the same fixed output settings whatever the input's rate or channel count.
            // The output format comes only from the extension the user saves with.
            var topLevel = GetTopLevel();
            if (topLevel == null) return;

            // Checked before any picker opens, so no file is chosen when conversion cannot run.
            if (!_audioConverter.IsAvailable)
            {
                StatusText = "ffmpeg not found. Please install ffmpeg to convert audio files.\nDownload from: https://ffmpeg.org/download.html";
                return;
            }

            // Step 1: Select input audio file (use platform storage provider)
            var inputFiles = await topLevel.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Select Audio File to Convert",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType("Audio Files")
                    {
                        Patterns = new[] { "*.mp3", "*.wav", "*.ogg", "*.flac", "*.m4a", "*.aac", "*.wma" }
                    },
                    new Avalonia.Platform.Storage.FilePickerFileType("All Files")
                    {
                        Patterns = new[] { "*.*" }
                    }
                }
            });

            if (inputFiles.Count == 0) return;

            var inputPath = inputFiles[0].Path.LocalPath;
            var inputName = Path.GetFileNameWithoutExtension(inputPath);

            // Step 2: Get input file info
            var fileInfo = await _audioConverter.GetFileInfoAsync(inputPath);
            // Unreadable input stops the command before the save dialog, and the details read here
            // are shown to the user before they choose an output.
            if (fileInfo == null)
            {
                StatusText = "Could not read audio file info.";
                return;
            }

            StatusText = $"Input: {Path.GetFileName(inputPath)}\n" +
                                  $"Duration: {fileInfo.DurationSeconds:F1}s | Sample Rate: {fileInfo.SampleRate}Hz | Channels: {fileInfo.Channels}";

            // Step 3: Select output path
            var outputFile = await topLevel.StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
            {
                Title = "Save Converted Audio As",
                SuggestedFileName = $"{inputName}_converted",
                FileTypeChoices = new[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType("WAV (for WEM conversion)")
                    {
                        Patterns = new[] { "*.wav" }
                    },
                    new Avalonia.Platform.Storage.FilePickerFileType("OGG Vorbis")
                    {
                        Patterns = new[] { "*.ogg" }
                    },
                    new Avalonia.Platform.Storage.FilePickerFileType("MP3")
                    {
                        Patterns = new[] { "*.mp3" }
                    },
                    new Avalonia.Platform.Storage.FilePickerFileType("FLAC (lossless)")
                    {
                        Patterns = new[] { "*.flac" }
                    }
                }
            });

            if (outputFile == null) return;

            var outputPath = outputFile.Path.LocalPath;
            // Lower-casing lets names such as "Track.OGG" match the cases below.
            var outputExt = Path.GetExtension(outputPath).ToLowerInvariant();

            // Determine output format from extension
            var settings = new AudioConversionSettings
            {
                SampleRate = 48000,
                Channels = 2,
                Quality = 8
            };

            // Any other or missing extension falls back to WAV. For example, "song" or "song.aiff"
            // is written as WAV.
            settings.OutputFormat = outputExt switch
            {
                ".ogg" => AudioOutputFormat.Ogg,
                ".mp3" => AudioOutputFormat.Mp3,
                ".flac" => AudioOutputFormat.Flac,
                _ => AudioOutputFormat.Wav
            };

            // Step 4: Convert
            StatusText = $"Converting audio...";

            // Set just before the try, so the finally that clears it covers the whole conversion.
            IsLoading = true;

            try
            {
                var success = await _audioConverter.ConvertAsync(inputPath, outputPath, settings);

                if (success)
                {
                    // Size is read from disk after success and shown in KB. For example, 2,621,440
                    // bytes shows as "2560.0 KB".
                    var outputInfo = new FileInfo(outputPath);
                    StatusText = $"✓ Conversion complete!\n" +
                                          $"Output: {Path.GetFileName(outputPath)}\n" +
                                          $"Size: {outputInfo.Length / 1024.0:F1} KB\n\n" +
                                          $"For WEM: Use Wwise or ww2ogg (reverse) to convert to WEM format.";
                }
                else
                {
                    StatusText = $"✗ Conversion failed. Check ffmpeg installation.";
                }
            }
            catch (Exception ex)
            {
                StatusText = $"✗ Conversion error: {ex.Message}";
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Picks a file and shows its details with a dB reference table in StatusText. No save
        /// dialog opens and the converter's convert method is not called.
        /// </summary>
        [RelayCommand]
        private async Task ConvertWithVolumeAsync()
        {
            var topLevel = GetTopLevel();
            if (topLevel == null) return;

            if (!_audioConverter.IsAvailable)
            {
                StatusText = "ffmpeg not found. Please install ffmpeg to convert audio files.";
                return;
            }

            // Select input audio file (use platform storage provider)
            var inputFiles = await topLevel.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Select Audio File",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType("Audio Files")
                    {
                        Patterns = new[] { "*.mp3", "*.wav", "*.ogg", "*.flac", "*.m4a" }
                    },
                    new Avalonia.Platform.Storage.FilePickerFileType("All Files")
                    {
                        Patterns = new[] { "*.*" }
                    }
                }
            });

            if (inputFiles.Count == 0) return;

            var inputPath = inputFiles[0].Path.LocalPath;
            var inputName = Path.GetFileNameWithoutExtension(inputPath);

            // Show input info
            var fileInfo = await _audioConverter.GetFileInfoAsync(inputPath);

            // Unlike the convert command, a null info result does not stop here. The details line
            // is replaced by a blank line.
            StatusText = $"AUDIO CONVERSION WITH VOLUME ADJUSTMENT\n" +
                                  $"━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n" +
                                  $"Input: {Path.GetFileName(inputPath)}\n" +
                                  (fileInfo != null
                                      ? $"Duration: {fileInfo.DurationSeconds:F1}s | {fileInfo.SampleRate}Hz | {fileInfo.Channels}ch\n\n"
                                      : "\n") +
                                  $"Volume adjustment options:\n" +
                                  $"  -6dB = 50% volume (quieter)\n" +
                                  $"  -3dB = 70% volume\n" +
                                  $"   0dB = Original volume\n" +
                                  $"  +3dB = 140% volume\n" +
                                  $"  +6dB = 200% volume (louder)\n" +
                                  $"\nUse Convert Audio for standard conversion,\n" +
                                  $"or edit the code to adjust VolumeDb setting.";
        }

        /// <summary>
        /// Imports names either from picked XML files or from a folder, tags the whole batch with
        /// one game, then applies the names to the current file and refreshes the list.
        /// </summary>
        [RelayCommand]
        private async Task ImportDatabaseFolderAsync()
        {
            var topLevel = GetTopLevel();
            if (topLevel == null) return;

            // Allow import of:
            // - XML files
            // - Folders containing XML files
            // This gives maximum flexibility - users can import:
            // - Individual XML files for specific consoles
            // - Entire folders with multiple XML files

            // Step 1: try to open file(s) with XML filter. If the user cancels
            // the file dialog we will fall back to folder selection (see below).
            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Import Sound Database (XML file or pick Cancel to select folder)",
                AllowMultiple = true,
                FileTypeFilter = new[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType("XML Database")
                    {
                        Patterns = new[] { "*.xml" }
                    },
                    new Avalonia.Platform.Storage.FilePickerFileType("All Files")
                    {
                        Patterns = new[] { "*.*" }
                    }
                }
            });

            // Holds the total from whichever branch runs and is shown in the final status.
            int count = 0;
            if (files.Count > 0)
            {
                // Determine one game tag for the whole batch. Detection runs
                // against the FIRST XML (its content, then its filename); if
                // nothing is detected the user is prompted once. The same tag
                // flows into every XML in the batch.
                string? batchGameTag = null;
                // Any read or detection error is swallowed, which leaves batchGameTag null and
                // leads to the prompt below.
                try
                {
                    string firstPath = files[0].Path.LocalPath;
                    if (!string.IsNullOrEmpty(firstPath) && File.Exists(firstPath))
                    {
                        string? xmlSelf = null;
                        try
                        {
                            var firstText = await File.ReadAllTextAsync(firstPath);
                            xmlSelf = DetectGameFromXmlContent(firstText);
                        }
                        catch { }
                        // Detection from content wins. The filename is consulted only when content
                        // detection returns null or could not read the file.
                        batchGameTag = xmlSelf ?? DetectGameFromFilename(Path.GetFileName(firstPath));
                    }
                }
                catch
                {
                }

                if (string.IsNullOrEmpty(batchGameTag))
                {
                    // The prompt label names the file when there is one. Otherwise it gives a
                    // count, for example "3 XML files".
                    string promptFile = files.Count == 1
                        ? Path.GetFileName(files[0].Path.LocalPath)
                        : $"{files.Count} XML files";
                    var chosen = await PromptForGameTagAsync(promptFile);
                    if (chosen == null)
                    {
                        StatusText = "Import canceled — no game selected.";
                        return; // Cancel clicked
                    }
                    batchGameTag = chosen;
                }

                // The "__UNTAGGED__" choice is turned into a null tag before being passed to the
                // import.
                string? effectiveTag = batchGameTag == "__UNTAGGED__" ? null : batchGameTag;

                try
                {
                    StatusText = $"Importing database...";
                    IsLoading = true;

                    foreach (var file in files)
                    {
                        var path = file.Path.LocalPath;
                        // Paths that are empty or no longer exist are skipped without a message.
                        if (!string.IsNullOrEmpty(path) && File.Exists(path))
                        {
                            count += await _soundDatabase.ImportXmlAsync(path, effectiveTag);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // IsLoading is cleared here because the return skips the shared finally below.
                    // Names are not applied after a failed import.
                    StatusText = $"✗ Failed to import: {ex.Message}";
                    IsLoading = false;
                    return;
                }
            }
            else
            {
                // Open folder picker
                var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions
                {
                    Title = "Select Sound Editor Database Folder",
                    AllowMultiple = false
                });

                if (folders.Count == 0)
                    return;

                var folderPath = folders[0].Path.LocalPath;

                // Folder-level game detection — try the filename first (folder
                // names like "MGSV_Common" land here). If that misses, prompt
                // the user once for the whole batch.
                string? folderGameTag = DetectGameFromFilename(Path.GetFileName(folderPath) ?? string.Empty);
                // A folder whose name gives no game tag leads to one prompt for the whole folder.
                // Canceling it ends the import.
                if (string.IsNullOrEmpty(folderGameTag))
                {
                    folderGameTag = await PromptForGameTagAsync(Path.GetFileName(folderPath) ?? "folder");
                    if (folderGameTag == null)
                    {
                        StatusText = "Import canceled — no game selected.";
                        return;
                    }
                }
                string? folderEffective = folderGameTag == "__UNTAGGED__" ? null : folderGameTag;

                try
                {
                    StatusText = "Scanning database folder...";
                    IsLoading = true;

                    // Progress<T> posts callbacks to the context it was created on, so status
                    // messages from the folder import reach StatusText on the UI thread.
                    var progress = new Progress<string>(message =>
                    {
                        StatusText = message;
                    });

                    count = await _soundDatabase.ImportFolderAsync(folderPath, progress, folderEffective);
                }
                catch (Exception ex)
                {
                    StatusText = $"✗ Failed to import: {ex.Message}";
                    IsLoading = false;
                    return;
                }
            }

            // Shared finish for both branches. It updates the database summary, applies names to
            // the loaded file, and redraws the list before reporting.
            try
            {
                DatabaseStatus = $"{_soundDatabase.Count} names ({_soundDatabase.FilesScanned} files)";
                var applied = ApplyDatabaseNames();
                RefreshDisplayedSounds();
                StatusText = $"✓ Loaded {count} names • Applied {applied} to current file";
            }
            catch (Exception ex)
            {
                StatusText = $"✗ Failed to apply names: {ex.Message}";
            }
            finally
            {
                // This is the only place IsLoading clears after a successful import in either
                // branch.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Loads one replacement file and applies it at once. Unlike the other imports, it never
        /// sets IsLoading.
        /// </summary>
        [RelayCommand]
        private async Task ImportReplacementDataAsync()
        {
            var topLevel = GetTopLevel();
            if (topLevel == null) return;

            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Select replace_data.xml",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType("Replace Data")
                    {
                        Patterns = new[] { "replace_data.xml", "*.xml" }
                    }
                }
            });

            // The picker is single-select, so only the first entry is ever used.
            if (files.Count == 0)
                return;

            var filePath = files[0].Path.LocalPath;

            try
            {
                var count = await _soundDatabase.ImportReplacementDataAsync(filePath);
                // Applied only after the import finishes, so a failed import jumps to the catch
                // and applies nothing.
                var applied = ApplyReplacementData();

                StatusText = $"✓ Imported {count} replacement entries\n" +
                                      $"Applied {applied} to current file";
            }
            catch (Exception ex)
            {
                StatusText = $"✗ Failed to import: {ex.Message}";
            }
        }
    }
}
