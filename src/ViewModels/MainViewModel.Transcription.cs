/*
 * Adds commands to the main view model for exporting and importing a factory profile as indented
 * JSON, renaming the selected sound through a dialog built in code, and labelling sounds by speech
 * recognition. Every rename or transcription writes the new name onto the SoundEntry and into
 * _labelOverrides, keyed by IndexId when resolved and always by FileId. Transcription first needs
 * EnsureTranscribeReadyAsync to have a Whisper model loaded. Each sound's bytes are then cut from
 * its PCK, written to a temp .wem, decoded to .wav, transcribed and optionally refined by the LLM
 * post-processor. TranscribeAllAsync runs its batch off the UI thread on snapshots of view-model
 * state, posts UI changes through the dispatcher, saves a checkpoint when stopped, and
 * fuzzy-matches queued LLM requests against roster names at the end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SoundFactory.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoundFactory.Models;
using SoundFactory.Services;

using System.Runtime.CompilerServices;

namespace SoundFactory.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        // ══════════════════════════════════════════════
        // FACTORY PROFILE — EXPORT / IMPORT
        // ══════════════════════════════════════════════

        [RelayCommand]
        private async Task ExportProfileAsync()
        {
            // An empty profile would only produce a file with an empty entries array, so the
            // command stops and says so instead.
            if (ProfileEntries.Count == 0)
            {
                StatusText = "Profile is empty — add sounds first.";
                return;
            }

            // GetTopLevel supplies the window whose StorageProvider shows the picker; without one
            // no dialog can open, so the command returns quietly.
            var topLevel = GetTopLevel();
            if (topLevel == null) return;

            // The save picker offers only the .sfp pattern and suggests FactoryProfile.sfp; it
            // returns null when the user cancels.
            var file = await topLevel.StorageProvider.SaveFilePickerAsync(
                new FilePickerSaveOptions
                {
                    Title = "Export SoundFactory Profile",
                    SuggestedFileName = "FactoryProfile.sfp",
                    FileTypeChoices = new[]
                    {
                        new FilePickerFileType("SoundFactory Profile") { Patterns = new[] { "*.sfp" } }
                    }
                });

            if (file == null) return;

            // LocalPath turns the picker's file URI into a file system path that
            // File.WriteAllTextAsync accepts.
            var path = file.Path.LocalPath;

            try
            {
                // Each entry becomes a dictionary with snake_case keys, the same keys
                // ImportProfileAsync reads back; extras is always written as an empty object.
                // SourcePck is not written, so an import sets it from the imported file's own
                // name.
                var entries = ProfileEntries.Select(e => new Dictionary<string, object?>
                {
                    ["index_id"] = e.IndexId,
                    ["superstar_name"] = e.SuperstarName,
                    ["track_name"] = e.TrackName,
                    ["type"] = e.Type,
                    ["extras"] = new Dictionary<string, object?>(),
                    ["force_unlock"] = e.ForceUnlock,
                    ["hide_id"] = e.HideId
                }).ToList();

                // The entries list sits under a single root property named entries, which the
                // importer requires or it imports nothing.
                var json = new Dictionary<string, object?>
                {
                    ["entries"] = entries
                };

                var opts = new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = true,
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                };

                var jsonStr = System.Text.Json.JsonSerializer.Serialize(json, opts);
                // WriteAllTextAsync replaces any existing file at the chosen path.
                await File.WriteAllTextAsync(path, jsonStr);

                StatusText = $"✓ Exported {ProfileEntries.Count} entries to {Path.GetFileName(path)}";
            }
            catch (Exception ex)
            {
                // Any failure from serialising or writing is shown in the status bar rather than
                // thrown out of the command.
                StatusText = $"Export failed: {ex.Message}";
            }
        }

        /// <summary>
        /// Merges the entries of one .sfp file into ProfileEntries, adding only IndexIds not
        /// already present; existing entries are never replaced or updated.
        /// </summary>
        [RelayCommand]
        private async Task ImportProfileAsync()
        {
            var topLevel = GetTopLevel();
            if (topLevel == null) return;

            var files = await topLevel.StorageProvider.OpenFilePickerAsync(
                new FilePickerOpenOptions
                {
                    Title = "Import SoundFactory Profile",
                    AllowMultiple = false,
                    FileTypeFilter = new[]
                    {
                        new FilePickerFileType("SoundFactory Profile") { Patterns = new[] { "*.sfp" } }
                    }
                });

            // An empty list means the picker was cancelled.
            if (files.Count == 0) return;

            var path = files[0].Path.LocalPath;

            try
            {
                var json = await File.ReadAllTextAsync(path);
                // The JsonDocument is disposed when the try block ends, so every value is copied
                // out into new entries before then.
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                var root = doc.RootElement;

                // A file with no root entries property is ignored without any status message.
                if (!root.TryGetProperty("entries", out var entriesEl))
                    return;

                int imported = 0;
                // EnumerateArray throws if entries is not an array; the catch below then reports
                // an import failure.
                foreach (var entry in entriesEl.EnumerateArray())
                {
                    // A missing index_id gives -1, which the check below rejects, so such entries
                    // are skipped. The same out variable v is reused for every property read in
                    // this entry.
                    int indexId = entry.TryGetProperty("index_id", out var v) ? v.GetInt32() : -1;

                    // Check if already in profile
                    if (indexId >= 0 && !ProfileEntries.Any(e => e.IndexId == indexId))
                    {
                        // Missing fields fall back to defaults: empty strings for names, type 4,
                        // force_unlock 1 and a fixed hide_id constant. GetInt32 or GetUInt64
                        // throws on a value of the wrong JSON kind, ending the import partway;
                        // entries added before the throw stay in the profile.
                        ProfileEntries.Add(new FactoryProfileEntry
                        {
                            IndexId = indexId,
                            SuperstarName = entry.TryGetProperty("superstar_name", out v) ? v.GetString() ?? "" : "",
                            TrackName = entry.TryGetProperty("track_name", out v) ? v.GetString() ?? "" : "",
                            Type = entry.TryGetProperty("type", out v) ? v.GetInt32() : 4,
                            ForceUnlock = entry.TryGetProperty("force_unlock", out v) ? v.GetInt32() : 1,
                            HideId = entry.TryGetProperty("hide_id", out v) ? (ulong)v.GetUInt64() : unchecked((ulong)-3566015421335286231L),
                            SourcePck = Path.GetFileName(files[0].Path.LocalPath)
                        });
                        // Only entries actually added are counted; for example, a file of 5
                        // entries whose IndexIds include 2 already in the profile reports 3
                        // imported.
                        imported++;
                    }
                }

                // HasProfileEntries and the count text are recomputed after the additions.
                RefreshProfileStatus();
                StatusText = $"Imported {imported} entries from {Path.GetFileName(files[0].Path.LocalPath)} ({ProfileEntries.Count} total)";
            }
            catch (Exception ex)
            {
                StatusText = $"Import failed: {ex.Message}";
            }
        }

        // ══════════════════════════════════════════════
        // TRANSCRIBE — Whisper on-device ASR
        // ══════════════════════════════════════════════

        private void RefreshProfileStatus()
        {
            // HasProfileEntries and ProfileStatus are derived from ProfileEntries.Count and have
            // to be refreshed after each change to the collection.
            HasProfileEntries = ProfileEntries.Count > 0;
            // Example: a count of 1 gives "1 entry", 3 gives "3 entries" and 0 gives "No entries".
            ProfileStatus = ProfileEntries.Count > 0
                ? $"{ProfileEntries.Count} {(ProfileEntries.Count == 1 ? "entry" : "entries")}"
                : "No entries";
        }

        /// <summary>
        /// This has no change notification of its own, so each method that changes overrides raises
        /// OnPropertyChanged for it by name.
        /// </summary>
        public int LabelOverrideCount => _labelOverrides.Count;

        /// <summary>
        /// Opens a modal dialog prefilled with the selected sound's name and, on a changed
        /// non-blank answer, stores the trimmed name on the sound and as a saved label override.
        /// </summary>
        [RelayCommand]
        private async Task RenameSoundAsync()
        {
            if (SelectedSound == null)
            {
                StatusText = "No sound selected to rename.";
                return;
            }

            // The sound and its old name are captured before the dialog opens, so the answer
            // applies to this sound even if the selection changes meanwhile.
            var sound = SelectedSound;
            var currentName = sound.Name;

            // Create a simple dialog for the new label
            var topLevel = GetTopLevel();
            if (topLevel == null) return;

            // The window has no system decorations and a fixed size; the rounded Border set as its
            // Content below draws the visible frame.
            var dialog = new Window
            {
                Title = "Rename Label",
                Width = 420,
                Height = 180,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Brushes.Transparent,
                ExtendClientAreaToDecorationsHint = true,
                SystemDecorations = SystemDecorations.None,
                CanResize = false,
                TransparencyLevelHint = new[] { WindowTransparencyLevel.AcrylicBlur, WindowTransparencyLevel.Blur, WindowTransparencyLevel.None },
            };

            var textBox = new TextBox
            {
                Text = currentName,
                Watermark = "Enter new display name...",
                Background = Brush.Parse("#27272a"),
                Foreground = Brush.Parse("#fafafa"),
                BorderThickness = new Avalonia.Thickness(0),
                Padding = new Avalonia.Thickness(12, 10),
                CornerRadius = new Avalonia.CornerRadius(8),
                FontSize = 14,
            };
            // Focus and SelectAll wait until the box is attached to the visual tree, so they run
            // once the dialog is shown; selecting all lets typing replace the old name at once.
            textBox.AttachedToVisualTree += (_, _) =>
            {
                textBox.Focus();
                textBox.SelectAll();
            };

            // result stays null unless Rename or Enter is used; Cancel, Escape and closing the
            // window leave it null, which the check after the dialog treats as no change.
            string? result = null;

            var renameBtn = new Button
            {
                Content = "Rename",
                Background = Brush.Parse("#052e16"),
                Foreground = Brush.Parse("#22c55e"),
                Padding = new Avalonia.Thickness(16, 8),
                CornerRadius = new Avalonia.CornerRadius(8),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                FontWeight = FontWeight.SemiBold
            };
            var cancelBtn = new Button
            {
                Content = "Cancel",
                Background = Brush.Parse("#27272a"),
                Foreground = Brush.Parse("#a1a1aa"),
                Padding = new Avalonia.Thickness(16, 8),
                CornerRadius = new Avalonia.CornerRadius(8),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            // Rename reads the text before closing, so the value is set by the time ShowDialog
            // returns.
            renameBtn.Click += (_, _) => { result = textBox.Text; dialog.Close(); };
            cancelBtn.Click += (_, _) => dialog.Close();

            // Handle <Enter> key press
            textBox.KeyDown += (_, e) =>
            {
                // Enter acts like Rename and Escape like Cancel; other keys reach the TextBox as
                // usual.
                if (e.Key == Avalonia.Input.Key.Enter)
                {
                    result = textBox.Text;
                    dialog.Close();
                }
                else if (e.Key == Avalonia.Input.Key.Escape)
                {
                    dialog.Close();
                }
            };

            // Cancel is added before Rename, so Rename sits on the right of the bar.
            var buttonBar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Children = { cancelBtn, renameBtn }
            };

            // Shows the ids the label will be stored under, so the user can see which entry is
            // being renamed.
            var infoText = new TextBlock
            {
                Text = $"Index ID {sound.IndexId} • FileID {sound.FileId}",
                Foreground = Brush.Parse("#71717a"),
                FontSize = 11
            };

            var panel = new StackPanel
            {
                Spacing = 12,
                Margin = new Avalonia.Thickness(20),
                Children =
                {
                    new TextBlock
                    {
                        Text = "✏️ Rename Label",
                        FontWeight = FontWeight.Bold,
                        FontSize = 16,
                        Foreground = Brush.Parse("#fafafa")
                    },
                    infoText,
                    textBox,
                    buttonBar
                }
            };

            dialog.Content = new Border
            {
                Background = Brush.Parse("#18181b"),
                CornerRadius = new Avalonia.CornerRadius(16),
                BorderBrush = Brush.Parse("#27272a"),
                BorderThickness = new Avalonia.Thickness(1),
                Child = panel
            };

            // ShowDialog completes only when the window closes; the cast throws
            // InvalidCastException if the top level is not a Window.
            await dialog.ShowDialog((Window)topLevel);

            // Blank answers and answers equal to the old name, compared before trimming, change
            // nothing. Example: "Foo " for a sound named "Foo" passes this check and is then
            // trimmed back to "Foo".
            if (!string.IsNullOrWhiteSpace(result) && result != currentName)
            {
                var newDisplayName = result.Trim();
                sound.Name = newDisplayName;
                sound.RefreshName();
                // The IndexId override is written only for a resolved index, while the FileId
                // override is written either way, so every rename leaves at least one override;
                // Save persists them before the UI is updated.
                if (sound.IsIndexResolved)
                    _labelOverrides.SetLabel(sound.IndexId, newDisplayName, sound.FileId);
                _labelOverrides.SetLabelByFileId(sound.FileId, newDisplayName);
                _labelOverrides.Save();
                OnPropertyChanged(nameof(LabelOverrideCount));
                // LabelCurrentName and LabelNewName follow the new name, and SelectedSound is
                // raised again so bindings that read the sound refresh.
                LabelCurrentName = newDisplayName;
                LabelNewName = newDisplayName;
                OnPropertyChanged(nameof(SelectedSound));
                // The status names the IndexId when resolved, otherwise the FileId.
                var idLabel = sound.IsIndexResolved
                    ? $"Index ID {sound.IndexId}"
                    : $"FileID {sound.FileId}";
                StatusText = $"✓ Renamed {idLabel}: \"{currentName}\" → \"{newDisplayName}\"";
            }
        }

        /// <summary>Ensures WhisperModelPath points to an existing model file. If not,
        /// picks the largest downloaded model and persists it. Downloads a model
        /// if none exist at all.</summary>
        private async Task<bool> EnsureTranscribeReadyAsync()
        {
            // A model that is already loaded skips every file check and download.
            if (_transcribeService.IsReady)
                return true;

            var modelPath = AppSettingsService.Current.WhisperModelPath;

            // When the saved path is empty or gone, the largest model file from GetAvailableModels
            // is chosen; with none, FirstOrDefault gives null and the download branch below runs.
            if (string.IsNullOrEmpty(modelPath) || !File.Exists(modelPath))
            {
                var available = TranscribeService.GetAvailableModels();
                modelPath = available.OrderByDescending(m => new FileInfo(m).Length).FirstOrDefault();
            }

            if (!string.IsNullOrEmpty(modelPath) && File.Exists(modelPath))
            {
                // A model outside the model directory is copied into it under the same file name
                // unless a file of that name is already there, in which case that existing file is
                // used.
                var modelDir = TranscribeService.GetModelDirectory();
                string canonicalPath = Path.Combine(modelDir, Path.GetFileName(modelPath));
                // The inside-the-directory test is a case-insensitive string prefix comparison of
                // full paths.
                if (!Path.GetFullPath(modelPath).StartsWith(Path.GetFullPath(modelDir), StringComparison.OrdinalIgnoreCase)
                    && !File.Exists(canonicalPath))
                {
                    try
                    {
                        StatusText = "Copying model to Data/Whisper/...";
                        // A failed copy is swallowed and modelPath keeps the original location, so
                        // the model is still loaded from there.
                        await Task.Run(() => File.Copy(modelPath, canonicalPath));
                        modelPath = canonicalPath;
                    }
                    catch { }
                }
                else if (File.Exists(canonicalPath))
                {
                    modelPath = canonicalPath;
                }

                // The chosen path is persisted whether it is the original, the copy or the
                // existing file in the model directory.
                AppSettingsService.Update(s => s.WhisperModelPath = modelPath);
            }

            if (string.IsNullOrEmpty(modelPath) || !File.Exists(modelPath))
            {
                // Only the small.en entry is looked for; if it is absent, FirstOrDefault yields a
                // default tuple whose url is empty, which the check below turns into a false
                // return.
                var defaultModel = TranscribeService.DownloadableModels
                    .FirstOrDefault(m => m.Item1 == "small.en");
                var (id, version, url, mb) = defaultModel;
                if (string.IsNullOrEmpty(url))
                {
                    StatusText = "⚠ No Whisper model available for download.";
                    return false;
                }

                try
                {
                    IsLoading = true;
                    StatusText = $"Downloading Whisper model ({id}, ~{mb}MB)... this is a one-time download.";
                    // Progress captures the caller's synchronization context when constructed, so
                    // each download report sets StatusText there.
                    var progress = new Progress<(int, string)>(report =>
                    {
                        StatusText = report.Item2;
                    });
                    // CancellationToken.None means the download cannot be cancelled from here; the
                    // returned path is saved at once so later calls find it on disk.
                    modelPath = await TranscribeService.DownloadModelAsync(
                        url, version, progress, CancellationToken.None);
                    AppSettingsService.Update(s => s.WhisperModelPath = modelPath);
                }
                catch (Exception ex)
                {
                    StatusText = $"⚠ Failed to download Whisper model: {ex.Message}";
                    IsLoading = false;
                    return false;
                }
                finally
                {
                    // IsLoading is cleared after both success and failure.
                    IsLoading = false;
                }
            }

            try
            {
                StatusText = $"Loading Whisper model ({TranscribeService.GetModelDisplayName(modelPath)})...";
                // LoadModel runs on a worker thread so the UI stays responsive; a load failure
                // returns false with a status message instead of throwing.
                await Task.Run(() => _transcribeService.LoadModel(modelPath));
                return true;
            }
            catch (Exception ex)
            {
                StatusText = $"⚠ Failed to load Whisper model: {ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// Gives the distinct, case-sensitive, non-blank superstar names from the music list, used
        /// to bias recognition and post-processing; an unloaded list gives an empty list.
        /// </summary>
        private List<string> GetRosterNames()
        {
            if (!_musicList.IsLoaded)
                return new List<string>();

            return _musicList.GetAll().Values
                .Select(e => e.SuperstarName)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Returns a label for one sound, or null when its FileId is not in the PCK, decoding
        /// fails, Whisper fails or gives blank text, the LLM calls it non-speech, or Whisper flags
        /// a hallucination with no LLM label.
        /// </summary>
        private async Task<string?> TranscribeSoundAsync(
            SoundEntry sound, string pckPath, PckFileInfo pckInfo, string promptHint,
            CancellationToken ct)
        {
            // The embedded file is found by FileId; its entry gives the byte offset and size
            // inside the PCK.
            var fileIdx = pckInfo.EmbeddedFiles.FindIndex(e => e.FileId == sound.FileId);
            if (fileIdx < 0) return null;

            // Temp files are named by FileId in one folder under the system temp path, and the
            // finally block deletes both.
            var tempDir = Path.Combine(Path.GetTempPath(), "SoundFactory", "transcribe");
            Directory.CreateDirectory(tempDir);
            var wemPath = Path.Combine(tempDir, $"{sound.FileId}.wem");
            var wavPath = Path.Combine(tempDir, $"{sound.FileId}.wav");

            try
            {
                var emb = pckInfo.EmbeddedFiles[fileIdx];
                // Only the embedded file's byte range is read and written out as a .wem for the
                // decoder to open from disk; FileShare.Read lets other readers keep the PCK open.
                using (var fs = new FileStream(pckPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    fs.Seek(emb.Offset, SeekOrigin.Begin);
                    var data = new byte[emb.Size];
                    await fs.ReadAsync(data, 0, (int)emb.Size, ct);
                    await File.WriteAllBytesAsync(wemPath, data, ct);
                }

                // The decoder gets 1 as its second argument; a null result or a missing .wav means
                // no label.
                var decoded = await _vgmStream.DecodeToWavAsync(wemPath, 1, wavPath, ct);
                if (decoded == null || !File.Exists(wavPath))
                    return null;

                // promptHint carries roster names into recognition.
                var result = await _transcribeService.TranscribeAsync(
                    wavPath, promptHint, ct);

                if (!result.Success)
                    return null;

                if (string.IsNullOrWhiteSpace(result.Text))
                    return null;

	                // With post-processing on, the LLM gets the text plus up to three names on
	                // each side of this sound in Sounds. Example: at index 1 of 10 sounds, indices
	                // 0 and 2 to 4 are read. Any exception here is swallowed and the Whisper
	                // result decides.
	                if (LlmPostProcessService.IsEnabled)
	                {
	                    try
	                    {
	                        var neighbors = new List<string>();
	                        var sIdx = Sounds.IndexOf(sound);
	                        if (sIdx >= 0)
	                        {
	                            for (int ni = Math.Max(0, sIdx - 3); ni <= Math.Min(Sounds.Count - 1, sIdx + 3); ni++)
	                            {
	                                if (ni == sIdx) continue;
	                                var neighbor = Sounds[ni];
	                                if (!string.IsNullOrWhiteSpace(neighbor.Name)) neighbors.Add(neighbor.Name);
	                            }
	                        }

	                        // AudioDurationSec is the latest segment end in seconds, or 0 when
	                        // there are no segments.
	                        var req = new LlmPostProcessRequest
	                        {
	                            WhisperText = result.Text,
	                            AudioDurationSec = result.Segments.Count > 0
	                                ? result.Segments.Max(s => s.End.TotalSeconds)
	                                : 0,
	                            WhisperConfidence = result.Confidence,
	                            FlaggedAsHallucination = result.IsHallucination,
	                            RosterNames = GetRosterNames(),
	                            NeighborLabels = neighbors,
	                            SourcePckName = Path.GetFileNameWithoutExtension(pckPath),
	                            IndexId = sound.IndexId,
	                        };

	                        var postResult = await LlmPostProcessService.PostProcessAsync(req, ct);

	                        // A null result or a blank label falls through to the Whisper text,
	                        // while IsNonSpeech yields no label.
	                        if (postResult != null)
	                        {
	                            if (postResult.IsNonSpeech)
	                                return null; // skip — silence, foley, or noise

	                            if (!string.IsNullOrWhiteSpace(postResult.Label))
	                                return postResult.Label;
	                        }
	                    }
	                    catch (Exception)
	                    {
	                    }
	                }

	                // Without an LLM label, a hallucination flag discards the Whisper text.
	                if (result.IsHallucination)
	                {
	                    return null;
	                }

                return result.Text;
            }
            finally
            {
                // Deletion errors are ignored so cleanup never replaces the method's result with
                // an exception.
                try { if (File.Exists(wemPath)) File.Delete(wemPath); } catch { }
                try { if (File.Exists(wavPath)) File.Delete(wavPath); } catch { }
            }
        }

	        /// <summary>
	        /// Transcribes only the selected sound, stores the label under the same override keys
	        /// as RenameSoundAsync, then runs the integrity sweep.
	        /// </summary>
	        [RelayCommand]
	        private async Task TranscribeSelectedAsync()

        {
            if (SelectedSound == null)
            {
                StatusText = "No sound selected to transcribe.";
                return;
            }

            // When readiness fails, EnsureTranscribeReadyAsync has already set a status message.
            if (!await EnsureTranscribeReadyAsync())
                return;

            // In multi-file mode a sound carries its own source path; otherwise the currently
            // opened file is used.
            var sound = SelectedSound;

            // Determine source PCK
            var pckPath = IsMultiFileMode && !string.IsNullOrEmpty(sound.SourceFilePath)
                ? sound.SourceFilePath
                : CurrentFilePath;

            // No path means nothing is open, so the command returns without a message.
            if (string.IsNullOrEmpty(pckPath)) return;

            // Hard block: never transcribe music PCK sounds
            if (IsMusicPckFile(Path.GetFileName(pckPath)))
            {
                StatusText = $"⚠ Cannot transcribe {sound.Name} — music PCK files contain instrumental audio, not speech.";
                return;
            }

            // Get PCK info
            PckFileInfo? pckInfo = null;
            // PCK layout comes from the indexed data for the sound's source file when present,
            // else from the currently loaded PCK; with neither the command returns silently.
            if (IsMultiFileMode && !string.IsNullOrEmpty(sound.SourceFilePath) && _indexedPckData.TryGetValue(sound.SourceFilePath, out var indexedPck))
                pckInfo = indexedPck;
            if (pckInfo == null)
                pckInfo = _currentPckInfo;
            if (pckInfo == null) return;

            var promptHint = TranscribeService.BuildPromptHint(GetRosterNames());

            try
            {
                // IsLoading is set only after the readiness checks, and the finally clears it for
                // every outcome.
                IsLoading = true;
                StatusText = $"Transcribing {sound.Name}...";

                var label = await TranscribeSoundAsync(
                    sound, pckPath, pckInfo, promptHint, CancellationToken.None);

	                // Every null path inside TranscribeSoundAsync ends here with the same message.
	                if (string.IsNullOrWhiteSpace(label))
	                {
	                    StatusText = $"⚠ Could not transcribe {sound.Name} — no speech detected. Try a longer clip or different model.";
	                    return;
	                }
	                var cleanLabel = label.Trim();
	                sound.Name = cleanLabel;
                sound.RefreshName();
                if (sound.IsIndexResolved)
                    _labelOverrides.SetLabel(sound.IndexId, cleanLabel, sound.FileId);
                _labelOverrides.SetLabelByFileId(sound.FileId, cleanLabel);
                _labelOverrides.Save();
                OnPropertyChanged(nameof(LabelOverrideCount));
                StatusText = $"✓ Transcribed → \"{cleanLabel}\"";
                // The integrity sweep runs after the override is saved.
                RunIntegritySweep();
            }
            catch (Exception ex)
            {
                StatusText = $"Transcription error: {ex.Message}";
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Starts a cancellable background transcription of the loaded sounds that pass the prefix
        /// filter and returns at once; IsTranscribing refuses a second run.
        /// </summary>
        [RelayCommand]
        private async Task TranscribeAllAsync()
        {
            // Both a non-empty Sounds list and _isPckFile are required.
            if (Sounds.Count == 0 || !_isPckFile)
            {
                StatusText = "No sounds loaded to transcribe.";
                return;
            }

            if (IsTranscribing)
            {
                StatusText = "Transcription already in progress — use Stop Transcription to cancel.";
                return;
            }

            // Ensure model is ready BEFORE starting background work
            if (!await EnsureTranscribeReadyAsync())
                return;

            // Package all needed data for the background task
            var roster = GetRosterNames();
            // The roster and prompt hint are built once on the UI thread and shared by every sound
            // in the batch.
            var promptHint = TranscribeService.BuildPromptHint(roster);
        // View-model properties are copied into locals so the background task reads fixed values
        // instead of the live properties.
        var currentFilePath = CurrentFilePath;
        var isMultiFile = IsMultiFileMode;
        // Sounds whose source PCK name starts with streaming_bank_ or vocal_ are kept, as are
        // names with none of the six excluded prefixes. A null SourcePckName makes every
        // comparison false, so that sound is dropped. Example: vocal_x is kept, sfx_x dropped,
        // other_x kept.
        var toTranscribe = Sounds.Where(s =>
            s.SourcePckName?.StartsWith("streaming_bank_") == true
            || s.SourcePckName?.StartsWith("vocal_") == true
            || (!s.SourcePckName?.StartsWith("sfx_") == true
                && !s.SourcePckName?.StartsWith("music_") == true
                && !s.SourcePckName?.StartsWith("vfx_") == true
                && !s.SourcePckName?.StartsWith("systemsounds_") == true
                && !s.SourcePckName?.StartsWith("unk_") == true
                && !s.SourcePckName?.StartsWith("wwbank_") == true)
        ).ToList();
        // An empty selection ends the command before any run state is set.
        if (toTranscribe.Count == 0)
        {
            StatusText = "No transcribable sounds — music PCK files are skipped (instrumental audio).";
            return;
        }
            // The indexed PCK dictionary is copied so background lookups see a fixed set even if
            // _indexedPckData changes during the run.
            var indexedDataSnapshot = new Dictionary<string, PckFileInfo>(_indexedPckData);
            int skippedMusic = Sounds.Count - toTranscribe.Count;
            var currentPckInfoSnapshot = _currentPckInfo;

            // Any previous token source is cancelled before being replaced; the new token is the
            // one StopTranscription cancels.
            _transcribeCts?.Cancel();
            _transcribeCts = new CancellationTokenSource();
            var ct = _transcribeCts.Token;

            // IsTranscribing stays true until the continuation at the end of the task clears it.
            IsTranscribing = true;
            TranscribingStatusText = $"Transcribing 0/{toTranscribe.Count}...";
            StatusText = $"🎤 Background transcription started — {toTranscribe.Count} sounds. You can keep working.";

            // ── Background task — runs entirely off UI thread ──
            _ = Task.Run(async () =>
            {
                // A checkpoint for the current file supplies labels by batch index, which the
                // per-sound callback returns without redoing work; savedCount only feeds the
                // status message.
                Dictionary<int, string>? cachedLabels = null;
                if (TranscribeCheckpointService.HasCheckpoint(currentFilePath, out int savedCount))
                {
                    cachedLabels = await TranscribeCheckpointService.LoadAsync(currentFilePath);
                    if (cachedLabels?.Count > 0)
                    {
                        await Dispatcher.UIThread.InvokeAsync(() =>
                            StatusText = $"💾 Resuming from checkpoint — {savedCount} already done. Click Stop to pause, model will be saved.");
                    }
                }

                // Requests are added from the per-sound callback, so concurrent collections hold
                // them; requestSounds maps each request back to its sound for the final pass.
                var llmRequests = new ConcurrentBag<LlmPostProcessRequest>();
                // Each request's sound: IndexIds are not unique (unresolved ones are all 0).
                var requestSounds = new ConcurrentDictionary<LlmPostProcessRequest, SoundEntry>();
                // TranscribeBatchAsync receives, in order, a callback that applies a label, the
                // per-sound labeller, a progress callback, a completion callback and the token;
                // its results are what a stopped run saves as the checkpoint.
                var results = await TranscribeService.TranscribeBatchAsync(
                    toTranscribe,
                    (sound, text) =>
                    {
                        // The apply callback changes only the sound and the in-memory overrides;
                        // Save runs later on the UI thread, and only when the run is not stopped.
                        sound.Name = text;
                        sound.RefreshName();
                        if (sound.IsIndexResolved)
                            _labelOverrides.SetLabel(sound.IndexId, text, sound.FileId);
                        _labelOverrides.SetLabelByFileId(sound.FileId, text);
                        sound.IsUnnamed = string.IsNullOrWhiteSpace(text);
                    },
                    async (allSounds, sound, idx, ct2) =>
                    {
                        // A cancelled run gives no label for the remaining sounds.
                        if (ct2.IsCancellationRequested) return null;

                        // Cached labels are keyed by batch index, so they line up only when
                        // toTranscribe has the same order as in the stopped run.
                        if (cachedLabels?.TryGetValue(idx, out var cached) == true)
                            return cached;

                        var pckPath = isMultiFile && !string.IsNullOrEmpty(sound.SourceFilePath)
                            ? sound.SourceFilePath
                            : currentFilePath;
                        if (string.IsNullOrEmpty(pckPath)) return null;

                        // This is a second guard on the chosen path: a path starting with music_
                        // or containing _music_, ignoring case, gives no label.
                        if (pckPath!.StartsWith("music_", StringComparison.OrdinalIgnoreCase)
                            || pckPath.Contains("_music_", StringComparison.OrdinalIgnoreCase))
                            return null;

                        // Layout lookup follows TranscribeSelectedAsync but reads the snapshots
                        // taken on the UI thread.
                        PckFileInfo? pckInfo = null;
                        if (indexedDataSnapshot.TryGetValue(pckPath, out var indexed))
                            pckInfo = indexed;
                        if (pckInfo == null)
                            pckInfo = currentPckInfoSnapshot;
                        if (pckInfo == null) return null;

                        var fileIdx = pckInfo.EmbeddedFiles.FindIndex(e => e.FileId == sound.FileId);
                        if (fileIdx < 0) return null;

                        // Extraction, decoding and recognition repeat TranscribeSoundAsync, with a
                        // size check added and a queued LLM path.
                        var tempDir = Path.Combine(Path.GetTempPath(), "SoundFactory", "transcribe");
                        Directory.CreateDirectory(tempDir);
                        var wemPath = Path.Combine(tempDir, $"{sound.FileId}.wem");
                        var wavPath = Path.Combine(tempDir, $"{sound.FileId}.wav");

                        try
                        {
                            var emb = pckInfo.EmbeddedFiles[fileIdx];
                            using (var fs = new FileStream(pckPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                            {
                                fs.Seek(emb.Offset, SeekOrigin.Begin);
                                var data = new byte[emb.Size];
                                await fs.ReadAsync(data, 0, (int)emb.Size, ct2);
                                await File.WriteAllBytesAsync(wemPath, data, ct2);
                            }

                            var decoded = await _vgmStream.DecodeToWavAsync(wemPath, 1, wavPath, ct2);
                            if (decoded == null || !File.Exists(wavPath))
                                return null;

                            var wavInfo = new FileInfo(wavPath);
                            // A .wav shorter than 44 + 32000 = 32044 bytes is skipped before
                            // recognition.
                            if (wavInfo.Length < 44 + 32000)
                                return null;

                            var result = await _transcribeService.TranscribeAsync(
                                wavPath, promptHint, ct2);

                            if (!result.Success)
                                return null;

                            if (string.IsNullOrWhiteSpace(result.Text))
                                return null;

                            // With post-processing on, each request is kept for the fuzzy pass and
                            // offered to LlmPostProcessQueue; only when the queue refuses it is
                            // the LLM called inline, and its label or non-speech verdict then
                            // decides the result.
                            if (LlmPostProcessService.IsEnabled)
                            {
                                var neighbors = new List<string>();
                                // Neighbours are read from allSounds by batch index, three on each
                                // side, using names as they stand at that moment.
                                for (int ni = Math.Max(0, idx - 3); ni <= Math.Min(allSounds.Count - 1, idx + 3); ni++)
                                {
                                    if (ni == idx) continue;
                                    var neighbor = allSounds[ni];
                                    if (!string.IsNullOrWhiteSpace(neighbor.Name)) neighbors.Add(neighbor.Name);
                                }

                                var req = new LlmPostProcessRequest
                                {
                                    WhisperText = result.Text,
                                    AudioDurationSec = result.Segments.Count > 0
                                        ? result.Segments.Max(s => s.End.TotalSeconds)
                                        : 0,
                                    WhisperConfidence = result.Confidence,
                                    FlaggedAsHallucination = result.IsHallucination,
                                    RosterNames = roster,
                                    NeighborLabels = neighbors,
                                    SourcePckName = Path.GetFileNameWithoutExtension(pckPath),
                                    IndexId = sound.IndexId,
                                };
                                llmRequests.Add(req);
                                requestSounds[req] = sound;

                                var enqueued = LlmPostProcessQueue.TryEnqueue(req);
                                if (!enqueued)
                                {
                                    var postResult = await LlmPostProcessService.PostProcessAsync(req, ct2);
                                    if (postResult != null)
                                    {
                                        if (postResult.IsNonSpeech)
                                            return null;
                                        if (!string.IsNullOrWhiteSpace(postResult.Label))
                                            return postResult.Label;
                                    }
                                }
                            }
                            else if (result.IsHallucination)
                            {
                                // The hallucination flag discards the text only when
                                // post-processing is off; with it on, the flag travels in the
                                // request and the raw text is returned.
                                return null;
                            }

                            return result.Text;
                        }
                        finally
                        {
                            try { if (File.Exists(wemPath)) File.Delete(wemPath); } catch { }
                            try { if (File.Exists(wavPath)) File.Delete(wavPath); } catch { }
                        }
                    },
                    async (done, total) =>
                    {
                        // Progress and completion callbacks run off the UI thread, so their status
                        // changes go through the dispatcher.
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            TranscribingStatusText = $"Transcribing {done}/{total}...";
                        });
                    },
                    async (done, total) =>
                    {
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            StatusText = $"🏁 All done! Transcribed {done}/{total} sounds. You can now rename, hide, or export.";
                        });
                        // A completed batch deletes the checkpoint for the file.
                        await TranscribeCheckpointService.DeleteAsync(currentFilePath);
                    },
                    ct
                );

                // The fuzzy-matching pass runs only for a run that was not stopped.
                if (!ct.IsCancellationRequested)
                {
                    // Roster names seed a case-insensitive set, then each non-blank label not
                    // ending in ? is added, so transcribed names can match one another. Example:
                    // roster {Ann} with labels [bob, cal?] gives {Ann, bob}.
                    var rosterSet = new HashSet<string>(
                        roster.Where(n => !string.IsNullOrWhiteSpace(n)),
                        StringComparer.OrdinalIgnoreCase);

                    for (int k = 0; k < toTranscribe.Count; k++)
                    {
                        var sound = toTranscribe[k];
                        if (!string.IsNullOrWhiteSpace(sound.Name)
                            && !(sound.Name ?? "").EndsWith("?"))
                        {
                            rosterSet.Add(sound.Name);
                        }
                    }

                    // ToArray takes a snapshot of the bag; after ApplyFuzzyMatching the loop below
                    // reads each request's FinalLabel and MatchedSuperstarName.
                    var requestArray = llmRequests.ToArray();
                    if (requestArray.Length > 0)
                    {
                        await Dispatcher.UIThread.InvokeAsync(() =>
                            StatusText = $"🔄 Fuzzy-matching {requestArray.Length} labels against {rosterSet.Count} roster names...");

                        LlmPostProcessService.ApplyFuzzyMatching(requestArray, rosterSet);

                        await Dispatcher.UIThread.InvokeAsync(() =>
                            StatusText = $"🔄 Applying fuzzy-matched labels...");
                    }

                    // Requests with a blank FinalLabel leave the batch label in place; the others
                    // overwrite the sound's name and overrides, set IsUnnamed to false and are
                    // counted.
                    int updated = 0;
                    for (int i = 0; i < requestArray.Length; i++)
                    {
                        var req = requestArray[i];
                        if (string.IsNullOrWhiteSpace(req.FinalLabel))
                            continue;

                        // The requests came back in any order and only for some sounds.
                        var sound = requestSounds[req];
                        var oldName = sound.Name ?? "";

                        sound.Name = req.FinalLabel;
                        sound.RefreshName();
                        if (sound.IsIndexResolved)
                            _labelOverrides.SetLabel(sound.IndexId, req.FinalLabel, sound.FileId);

                        if (req.MatchedSuperstarName != null)
                        {
                            _labelOverrides.SetLabelByFileId(sound.FileId, req.FinalLabel);
                            sound.IsUnnamed = false;
                        }
                        else
                        {
                            _labelOverrides.SetLabelByFileId(sound.FileId, req.FinalLabel);
                            sound.IsUnnamed = false;
                        }

                        updated++;
                    }

                    // Saving and the LabelOverrideCount notification run once for the whole batch
                    // on the UI thread.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        _labelOverrides.Save();
                        OnPropertyChanged(nameof(LabelOverrideCount));
                        StatusText = $"🏁 All done! Transcribed {results.Count} and name-resolved {updated}/{requestArray.Length} sounds. You can now rename, hide, or export.";
                    });
                }

                // A stopped run keeps its labels by position, for the resume above.
                if (ct.IsCancellationRequested)
                    await TranscribeCheckpointService.SaveAsync(currentFilePath, results);
                // However this body ends, a throw included, the continuation below ends the run,
                // so a later Transcribe All is not refused.
            }).ContinueWith(_ => Dispatcher.UIThread.InvokeAsync(() => { IsTranscribing = false; TranscribingStatusText = ""; }));
        }

        // ── Stop transcription (cancels background task) ─────

        [RelayCommand]
        private void StopTranscription()
        {
            // Only the token is cancelled here; the running task then saves a checkpoint and its
            // continuation clears IsTranscribing.
            if (IsTranscribing)
            {
                _transcribeCts?.Cancel();
                StatusText = "Stopping transcription...";
            }
        }
    }
}
