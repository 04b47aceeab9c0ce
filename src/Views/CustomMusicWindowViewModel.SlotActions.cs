/*
 * Holds the slot-level commands of the custom music window: syncing the linked music.pck with the
 * PCKs found next to it, previewing, extracting, editing, renumbering and replacing slot audio,
 * and injecting dropped files. Each command first checks for an open PCK (_currentPck) and, where
 * needed, a selected slot. It runs the file-heavy service calls on background tasks and reports
 * progress and results through StatusText. After a write, the loaded data is refreshed in one of
 * two ways: PatchSlotInPlace when the service says the slot was rewritten in place, or a full
 * LoadPckAsync otherwise. InjectFileToSlotAsync is shared by single replace and drag-and-drop, and
 * it reports success through the _lastInjectSucceeded field, so callers must read that field right
 * after awaiting it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoundFactory.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SoundFactory.Views
{
    public partial class CustomMusicWindowViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Needs a linked music.pck that exists on disk. The folder that holds it is the scan root,
        /// and the result object from the sync feeds both MusicPckStatus and the final status text.
        /// </summary>
        [RelayCommand]
        private async Task SyncMusicPckAsync()
        {
            // Checks both an empty path and a missing file, so a link to a file that has been
            // moved or deleted also stops here.
            if (string.IsNullOrEmpty(_musicPckPath) || !File.Exists(_musicPckPath))
            {
                StatusText = "Link music.pck first — use the Link button to select your game's music.pck";
                return;
            }

            // GetDirectoryName gives null or empty for a root path or a bare file name, and
            // without a folder there is nothing to scan.
            var dir = Path.GetDirectoryName(_musicPckPath);
            if (string.IsNullOrEmpty(dir))
            {
                StatusText = "Cannot determine directory from music.pck path";
                return;
            }

            // Complete Rebuild: restore music.pck from VANILLA_BASE backup
            //   BEFORE scanning.
            if (CompleteRebuild)
            {
                // The restore has to finish before discovery so that the scan and the sync see the
                // restored file. A false result returns at once, so no scan or sync runs.
                if (!await RestoreVanillaBaseAsync(_musicPckPath))
                    return; // Abort if restore fails
            }

            StatusText = CompleteRebuild
                ? "🔨 Complete rebuild — scanning directory for all music PCK files..."
                : "Scanning directory for all music PCK files...";

            // Discover all music PCK files
            var discoveredPcks = await Task.Run(() =>
                MusicBankExtenderService.DiscoverMusicPcks(dir));

            // Discovery runs on a thread-pool thread to keep the UI responsive. An empty result
            // ends the command without calling the sync, so music.pck is not written.
            if (discoveredPcks.Count == 0)
            {
                StatusText = "No music PCK files with audio found in the directory. Place a Custom_Music.pck next to music.pck.";
                return;
            }

            StatusText = $"Syncing music.pck with {discoveredPcks.Count} discovered PCK(s)...";

            // The sync gets the music.pck path, the discovered list and _fileIdToIndex, and runs
            // off the UI thread. Its result carries either an error or the counts shown below.
            var result = await Task.Run(() =>
                _bankExtender.SyncToCustomPcks(_musicPckPath, discoveredPcks, _fileIdToIndex));

            if (result.Success)
            {
                var mode = CompleteRebuild ? "✓ Complete rebuild" : "✓ Sync complete";
                MusicPckStatus = $"✓ Synced ({result.TotalSlotsNeeded} entries across {result.PcksSynced} PCKs)";
                // Detail lines are joined with a newline plus a two-space indent. For example,
                // lines "A" and "B" add "\n  A\n  B" to the status, and no lines add nothing.
                var detail = result.PckDetailLines.Count > 0
                    ? "\n  " + string.Join("\n  ", result.PckDetailLines)
                    : "";
                StatusText = $"{mode}! Scanned {discoveredPcks.Count} PCK(s). " +
                    $"Added {result.CustomObjectsAdded} custom HIRC objects (6 per slot). " +
                    $"{result.VanillaSkipped} vanilla entries skipped. {result.FinalHircCount} total HIRC objects.{detail}";
            }
            else
            {
                StatusText = "Sync failed: " + result.Error;
            }
        }

        /// <summary>
        /// Read-only count of the paths held in _registeredPckPaths.
        /// </summary>
        public int RegisteredPckCount => _registeredPckPaths.Count;

        // ---- Preview / Extract Audio ----
        [RelayCommand]
        private async Task PreviewSlotAsync()
        {
            // Without an open PCK or a selected slot, the command returns silently and shows no
            // status.
            if (_currentPck == null || SelectedSlot == null) return;

            StatusText = $"Extracting slot {SelectedSlot.MusicId} for preview...";

            try
            {
                // Extraction is addressed by the slot's Index (its position in the entries), not
                // by MusicId. Null data and zero-length data both count as failure.
                var wemData = await Task.Run(() => _pckService.ExtractSlotAudio(_currentPck, SelectedSlot.Index));
                if (wemData == null || wemData.Length == 0)
                {
                    StatusText = "Failed to extract audio data";
                    return;
                }

                // The temp name is keyed by FileId, so previewing the same slot again overwrites
                // the same file.
                var tempWem = Path.Combine(Path.GetTempPath(), $"preview_{SelectedSlot.FileId}.wem");
                await File.WriteAllBytesAsync(tempWem, wemData);

                StatusText = "Decoding...";
                // The decoder returns the WAV path it wrote, and null or empty means failure. On
                // that early return the temp WEM is not deleted, because the delete below runs
                // only after playback is started.
                var wavPath = await _vgmStream.DecodeToWavAsync(tempWem, 1);
                if (string.IsNullOrEmpty(wavPath))
                {
                    StatusText = "Failed to decode audio";
                    return;
                }

                await _audioPlayback.PlayAsync(wavPath);
                StatusText = $"Playing slot {SelectedSlot.MusicId}...";

                // Delete errors are swallowed so that a locked temp file cannot turn a successful
                // preview into an error status.
                try { File.Delete(tempWem); } catch { }
            }
            catch (Exception ex)
            {
                StatusText = "Preview failed: " + ex.Message;
            }
        }

        [RelayCommand]
        private async Task ExtractSlotAsync()
        {
            if (_currentPck == null || SelectedSlot == null) return;

            // The save picker suggests a name built from MusicId. Cancelling gives null and ends
            // the command with no status change.
            var file = await Window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Extract Audio",
                SuggestedFileName = $"MusicID_{SelectedSlot.MusicId}.wem",
                DefaultExtension = "wem",
                FileTypeChoices = new[]
                {
                    new FilePickerFileType("WEM Audio") { Patterns = new[] { "*.wem" } }
                }
            });
            if (file == null) return;

            var path = file.Path.LocalPath;
            StatusText = $"Extracting slot {SelectedSlot.MusicId}...";

            try
            {
                var wemData = await Task.Run(() => _pckService.ExtractSlotAudio(_currentPck, SelectedSlot.Index));
                // Only null counts as failure here. A zero-length result is written out as an
                // empty file.
                if (wemData == null)
                {
                    StatusText = "Failed to extract audio data";
                    return;
                }
                await File.WriteAllBytesAsync(path, wemData);
                StatusText = "Extracted to " + Path.GetFileName(path);
            }
            catch (Exception ex)
            {
                StatusText = "Extract failed: " + ex.Message;
            }
        }

        // ---- Adjust / Reprocess slot audio ----
        [RelayCommand]
        private async Task AdjustSlotAudioAsync()
        {
            // Placeholder slots are skipped, along with the no-PCK and no-selection cases.
            if (_currentPck == null || SelectedSlot == null || SelectedSlot.IsPlaceholder) return;

            // The music ID, index and PCK path are captured up front. Later steps then use the
            // slot that was selected when the command started, even if SelectedSlot changes during
            // the awaits.
            var slotMusicId = SelectedSlot.MusicId;
            var slotIndex = SelectedSlot.Index;
            var pckPath = _currentPck.FilePath;

            try
            {
                // Uses a fixed temp folder with files named by music ID. For example, music ID
                // 1200 uses slot_1200.wem and slot_1200.wav.
                var tempDir = Path.Combine(Path.GetTempPath(), "SoundFactory_AudioProcess");
                Directory.CreateDirectory(tempDir);
                var wemPath = Path.Combine(tempDir, $"slot_{slotMusicId}.wem");
                var wavPath = Path.Combine(tempDir, $"slot_{slotMusicId}.wav");

                // Step 1: Extract + decode
                StatusText = "Extracting audio...";
                var wemData = await Task.Run(() => _pckService.ExtractSlotAudio(_currentPck, slotIndex));
                if (wemData == null)
                {
                    StatusText = "Failed to extract audio data";
                    return;
                }

                await File.WriteAllBytesAsync(wemPath, wemData);
                StatusText = "Decoding to WAV...";
                // The output path is passed explicitly here. Success needs both a non-null return
                // and the WAV actually existing at that path.
                var decoded = await _vgmStream.DecodeToWavAsync(wemPath, 1, wavPath);
                if (decoded == null || !File.Exists(wavPath))
                {
                    StatusText = "Failed to decode WEM to WAV";
                    return;
                }

                // Step 2: Open AudioConverterWindow for adjustment
                StatusText = "Opening audio editor...";
                // The editor window returns the path of the WEM it produced. Null, empty or a path
                // that does not exist is treated as a cancel, and the temp files are removed.
                var resultWemPath = await AudioConverterWindow.OpenForAdjustmentAsync(
                    Window, wavPath, $"Slot {slotMusicId}");

                if (string.IsNullOrEmpty(resultWemPath) || !File.Exists(resultWemPath))
                {
                    StatusText = "Adjustment cancelled or failed.";
                    try { File.Delete(wemPath); File.Delete(wavPath); } catch { }
                    return;
                }

                // Step 3: Replace the slot audio in the PCK
                StatusText = "Updating PCK...";
                // The edited WEM is read into memory before the temp files are deleted, because
                // the replace call works from the byte array.
                var newWemData = await File.ReadAllBytesAsync(resultWemPath);

                // Clean up temp files
                try { File.Delete(wemPath); File.Delete(wavPath); File.Delete(resultWemPath); } catch { }

                string? replaceError = null;
                var replaceAdjustInPlace = false;
                // ReplaceSlotAudio reports through out parameters: an error text on failure, and
                // whether the slot was rewritten in place.
                var replaced = await Task.Run(() => _pckService.ReplaceSlotAudio(
                    pckPath, slotIndex, newWemData, out replaceError, out replaceAdjustInPlace));
                if (!replaced)
                {
                    StatusText = "Failed to update PCK: " + (replaceError ?? "Unknown error");
                    return;
                }

                // An in-place write only needs the slot's new size patched into the loaded data.
                // Otherwise the PCK is reloaded from disk so the in-memory entries match the file.
                if (replaceAdjustInPlace)
                {
                    PatchSlotInPlace(slotIndex, newWemData.Length);
                }
                else
                {
                    await LoadPckAsync(pckPath);
                }
                StatusText = $"✓ Adjusted slot {slotMusicId}";
            }
            catch (Exception ex)
            {
                StatusText = "Adjust failed: " + ex.Message;
            }
        }

        // ---- Change Slot ID ----
        [RelayCommand]
        private async Task ChangeSlotIdAsync()
        {
            if (_currentPck == null || SelectedSlot == null) return;

            // The current ID is kept for the dialog text, for the status messages, and to tell a
            // real change from a same-ID repair.
            var currentId = SelectedSlot.MusicId;

            // Simple input dialog
            var dialog = new Window
            {
                Title = "Change Music ID",
                Width = 340, Height = 210,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Avalonia.Media.Brush.Parse("#18181b"),
                CanResize = false
            };

            // The text starts fully selected, so typing replaces it. For example, ID 42 selects
            // characters 0 to 2.
            var inputBox = new TextBox
            {
                Text = currentId.ToString(),
                Background = Avalonia.Media.Brush.Parse("#27272a"),
                Foreground = Avalonia.Media.Brush.Parse("#fafafa"),
                BorderThickness = new Avalonia.Thickness(0),
                Padding = new Avalonia.Thickness(10, 8),
                CornerRadius = new Avalonia.CornerRadius(6),
                FontSize = 14,
                SelectionStart = 0,
                SelectionEnd = currentId.ToString().Length
            };

            // Stays null unless Apply accepts a value. Closing through Cancel or the window frame
            // leaves it null, which the code below treats as a cancel.
            int? resultId = null;

            var applyBtn = new Avalonia.Controls.Button
            {
                Content = "Apply",
                Background = Avalonia.Media.Brush.Parse("#052e16"),
                Foreground = Avalonia.Media.Brush.Parse("#22c55e"),
                Padding = new Avalonia.Thickness(20, 8),
                CornerRadius = new Avalonia.CornerRadius(6),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right
            };
            applyBtn.Click += delegate {
                // Non-numeric or negative input leaves the dialog open with no message. Only a
                // non-negative int sets the result and closes it.
                if (int.TryParse(inputBox.Text, out var parsedId) && parsedId >= 0)
                {
                    resultId = parsedId;
                    dialog.Close();
                }
            };

            var cancelBtn = new Avalonia.Controls.Button
            {
                Content = "Cancel",
                Background = Avalonia.Media.Brush.Parse("#27272a"),
                Foreground = Avalonia.Media.Brush.Parse("#a1a1aa"),
                Padding = new Avalonia.Thickness(20, 8),
                CornerRadius = new Avalonia.CornerRadius(6),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right
            };
            cancelBtn.Click += delegate { dialog.Close(); };

            var btnPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right
            };
            // Cancel is added before Apply, so Apply sits at the far right of the right-aligned
            // row.
            btnPanel.Children.Add(cancelBtn);
            btnPanel.Children.Add(applyBtn);

            dialog.Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(20),
                Spacing = 12,
                Children =
                {
                    new Avalonia.Controls.TextBlock {
                        Text = $"Slot index {SelectedSlot.Index} — current Music ID: {currentId}",
                        Foreground = Avalonia.Media.Brush.Parse("#a1a1aa"),
                        FontSize = 12
                    },
                    new Avalonia.Controls.TextBlock {
                        Text = "New Music ID:",
                        Foreground = Avalonia.Media.Brush.Parse("#fafafa"),
                        FontSize = 13,
                        FontWeight = Avalonia.Media.FontWeight.SemiBold
                    },
                    inputBox,
                    new Avalonia.Controls.TextBlock {
                        Text = "Tip: Apply the same ID to repair sidecar + re-sync HIRC",
                        Foreground = Avalonia.Media.Brush.Parse("#3f3f46"),
                        FontSize = 10
                    },
                    btnPanel
                }
            };

            // ShowDialog completes only when the dialog closes, so resultId holds its final value
            // after this await.
            await dialog.ShowDialog(Window);

            if (resultId == null) return;

            var newId = resultId.Value;
            // Applying the unchanged ID is allowed and still rewrites the slot. The status texts
            // call that a repair.
            var isSameId = newId == currentId;

            string? error = null;
            // The file path and the slot Index are read when the background task runs. The out
            // error carries the failure reason shown in the else branch.
            var changed = await Task.Run(() => _pckService.ChangeSlotMusicId(_currentPck.FilePath, SelectedSlot.Index, newId, out error));
            if (changed)
            {
                // The reload happens before the sync so the list shows the new ID. After it,
                // SelectedSlot is read with a null-conditional, so a missing selection prints an
                // empty index.
                await LoadPckAsync(_currentPck.FilePath);

                // Auto-sync music.pck if linked (repairs HIRC too)
                if (!string.IsNullOrEmpty(_musicPckPath) && File.Exists(_musicPckPath))
                {
                    var verb = !isSameId
                        ? $"Slot {SelectedSlot?.Index}: Music ID {currentId} → {newId}. Auto-syncing music.pck..."
                        : $"Repairing Music ID {newId} — syncing music.pck...";
                    StatusText = verb;

                    // Unlike the Sync command, this path calls SyncAllPcksInDirectory with the
                    // music.pck path and does no vanilla restore first.
                    var syncResult = await Task.Run(() =>
                        _bankExtender.SyncAllPcksInDirectory(_musicPckPath, _fileIdToIndex));

                    if (syncResult.Success)
                    {
                        StatusText = isSameId
                            ? $"✓ Repaired Music ID {newId} — sidecar + HIRC rebuilt ({syncResult.CustomObjectsAdded} objects)"
                            : $"✓ Music ID {currentId} → {newId} — music.pck synced ({syncResult.CustomObjectsAdded} HIRC objects)";
                    }
                    else
                    {
                        // A failed sync still reports the ID change as done, because the slot was
                        // already rewritten. Only the music.pck update is left, hence the hint to
                        // sync by hand.
                        StatusText = isSameId
                            ? $"✓ Sidecar repaired but sync failed: {syncResult.Error}. Try manual Sync."
                            : $"✓ Music ID changed but sync failed: {syncResult.Error}. Try manual Sync.";
                    }
                }
                else
                {
                    // When no music.pck is linked, or the linked file is missing, the slot change
                    // stands alone and the status asks the user to link and sync.
                    StatusText = isSameId
                        ? $"✓ Repaired Music ID {newId} sidecar. Link & sync music.pck to update routing."
                        : $"✓ Music ID {currentId} → {newId}. Link & sync music.pck to update routing.";
                }
            }
            else
            {
                StatusText = "Change ID failed: " + error;
            }
        }

        // ---- Replace / Inject (single file) ----
        [RelayCommand]
        private async Task ReplaceSlotAsync()
        {
            if (_currentPck == null || SelectedSlot == null) return;

            // Picks a single file. "All Files" lets any extension through, and anything other than
            // .wem then takes the conversion path in InjectFileToSlotAsync.
            var files = await Window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Select Replacement Audio",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Audio Files") { Patterns = new[] { "*.wem", "*.wav", "*.mp3", "*.ogg", "*.flac" } },
                    new FilePickerFileType("All Files") { Patterns = new[] { "*.*" } }
                }
            });
            // Cancelling the picker gives an empty list, so the command ends here.
            if (files.Count == 0) return;

            await InjectFileToSlotAsync(files[0].Path.LocalPath, SelectedSlot.Index, reload: true);
        }

        // ---- Shared inject: converts, injects, backs up a single file into a slot ----
        private bool _lastInjectSucceeded;

        /// <summary>
        /// Turns the source into slot bytes, writes them into the slot, records a backup, and sets
        /// _lastInjectSucceeded. The flag is reset first, so every early return leaves it false: no
        /// PCK, failed conversion, failed replace, or a caught exception. Passing reload as false
        /// lets bulk callers skip the per-file refresh and reload once at the end.
        /// </summary>
        private async Task InjectFileToSlotAsync(string sourcePath, int slotIndex, bool reload = true)
        {
            _lastInjectSucceeded = false;
            if (_currentPck == null) return;
            var fileName = Path.GetFileName(sourcePath);
            var sourceExt = Path.GetExtension(sourcePath).ToLowerInvariant();
            // slotIndex must be inside Entries. An out-of-range index throws here, before the try,
            // so the exception reaches the caller.
            var musicId = _currentPck.Entries[slotIndex].MusicId;

            StatusText = $"Injecting {fileName} → slot {musicId}...";

            try
            {
                byte[] wemData;

                // A .wem file is taken byte for byte. Every other extension goes through a temp
                // WAV, and then a WEM when the encoder is available.
                if (sourceExt == ".wem")
                {
                    wemData = await File.ReadAllBytesAsync(sourcePath);
                }
                else
                {
                    // The temp files are named by the slot's music ID. For example, music ID 7
                    // uses slot_7.wav and slot_7.wem in this folder.
                    var tempDir = Path.Combine(Path.GetTempPath(), "CustomMusicManager");
                    Directory.CreateDirectory(tempDir);
                    var wavPath = Path.Combine(tempDir, $"slot_{musicId}.wav");
                    var wemPath = Path.Combine(tempDir, $"slot_{musicId}.wem");

                    try
                    {
                        // Step 1: Convert to WAV if needed (MP3/OGG/FLAC → WAV)
                        if (sourceExt != ".wav")
                        {
                            // Non-WAV input is converted into the temp WAV. A .wav source is used
                            // directly by pointing wavPath at it.
                            StatusText = $"Converting {fileName} → WAV...";
                            var converter = new AudioConverterService();
                            // Conversion returns success plus an error text. An empty error text
                            // produces the generic "unknown error" message.
                            var (wavOk, wavError) = await converter.ConvertToWavWithErrorAsync(sourcePath, wavPath);
                            if (!wavOk)
                            {
                                StatusText = !string.IsNullOrEmpty(wavError) ? $"Couldn't convert {fileName} to WAV: {wavError}" : $"Couldn't convert {fileName} to WAV (unknown error).";
                                return;
                            }
                        }
                        else
                            wavPath = sourcePath;

                        // Step 2: Encode to WEM with Wwise if available, otherwise inject the WAV
                        var wwise = new WwiseConverterService();
                        // When the encoder is unavailable, or when encoding fails, the WAV bytes
                        // themselves are written into the slot.
                        if (wwise.IsAvailable)
                        {
                            // Match the PCK's existing codec.
                            var targetCodec = DetectCurrentPckCodec() ?? "Vorbis";
                            // The codec follows what DetectCurrentPckCodec reports for the open
                            // PCK, or "Vorbis" when it returns null. The sample rate is fixed at
                            // 48000.
                            var settings = new WwiseConversionSettings
                            {
                                Preset = WwiseConversionSettings.PresetForCodec(targetCodec),
                                SampleRate = 48000
                            };

                            StatusText = $"Encoding {fileName} → WEM ({targetCodec})...";
                            var convResult = await wwise.ConvertToWemAsync(wavPath, wemPath, settings);
                            // Success needs both the reported success and the output file
                            // existing. Anything else falls back to the WAV bytes.
                            if (convResult.Success && File.Exists(wemPath))
                            {
                                wemData = await File.ReadAllBytesAsync(wemPath);
                            }
                            else
                            {
                                // Wwise failed — fall back
                                StatusText = "Wwise encoding failed, injecting as WAV...";
                                wemData = await File.ReadAllBytesAsync(wavPath);
                            }
                        }
                        else
                        {
                            StatusText = $"No Wwise detected, injecting {fileName} as WAV...";
                            wemData = await File.ReadAllBytesAsync(wavPath);
                        }
                    }
                    finally
                    {
                        // Clean up temp WAV (only if we created it, not the original)
                        try { if (File.Exists(wavPath) && wavPath != sourcePath) File.Delete(wavPath); } catch { }
                        // This finally runs on every exit, including the return after a failed
                        // conversion. The wavPath check above keeps a .wav source file from being
                        // deleted.
                        try { if (File.Exists(wemPath)) File.Delete(wemPath); } catch { }
                    }
                }

                // Shows the size in kilobytes with no decimals. For example, 1,536,000 bytes shows
                // as 1500 KB.
                StatusText = $"Writing slot {musicId} ({wemData.Length / 1024.0:F0} KB)...";

                string? error = null;
                var inPlace = false;
                var replaced = await Task.Run(() => _pckService.ReplaceSlotAudio(
                    _currentPck.FilePath, slotIndex, wemData, out error, out inPlace));
                if (replaced)
                {
                    // The entry is read from the not-yet-reloaded data, so the MusicId and FileId
                    // passed to the backup are the ones from before the write.
                    var entry = _currentPck.Entries[slotIndex];
                    // The backup is recorded only after a successful replace. A failed write
                    // leaves no backup entry.
                    PckBackupService.BackupReplace(_currentPck.FilePath, slotIndex,
                        entry.MusicId, entry.FileId, wemData, fileName);

                    StatusText = $"✓ Slot {musicId} ← {fileName} ({wemData.Length / 1024.0:F0} KB)";
                    _lastInjectSucceeded = true;
                    // With reload false, the in-memory entries are not updated at all, and the
                    // caller is expected to reload.
                    if (reload)
                    {
                        if (inPlace)
                            PatchSlotInPlace(slotIndex, wemData.Length);
                        else
                            await LoadPckAsync(_currentPck.FilePath);
                    }
                }
                else
                {
                    StatusText = "Inject failed: " + error;
                }
            }
            catch (Exception ex)
            {
                StatusText = "Inject failed: " + ex.Message;
            }
        }

        public async Task HandleFilesDroppedAsync(string[] filePaths)
        {
            // PCKs are matched case-insensitively. Audio extensions are lowercased before lookup,
            // then sorted by full path, so a.wav and b.wav fill consecutive slots in that order.
            var pckFiles = filePaths.Where(f => Path.GetExtension(f).Equals(".pck", StringComparison.OrdinalIgnoreCase)).ToList();
            var audioExts = new HashSet<string> { ".wem", ".wav", ".mp3", ".ogg", ".flac" };
            var audioFiles = filePaths.Where(f => audioExts.Contains(Path.GetExtension(f).ToLowerInvariant())).OrderBy(f => f).ToList();

            // Dropped PCKs take precedence. Each is handed to HandlePckDroppedAsync in turn, and
            // any audio files in the same drop are ignored.
            if (pckFiles.Count > 0)
            {
                foreach (var pckPath in pckFiles) await HandlePckDroppedAsync(pckPath);
                return;
            }

            if (_currentPck == null)
            { StatusText = "Open or create a PCK first, then drop files to inject."; return; }

            if (audioFiles.Count == 0)
            { StatusText = "No supported files found. Drop .wem, .wav, .mp3, .ogg, .flac, or .pck files."; return; }

            // Determine starting slot — selected slot, or first placeholder
            var startSlot = SelectedSlot?.Index ?? _currentPck.Entries.FindIndex(e => e.IsPlaceholder);
            // Starts at the selected slot, or at the first placeholder when nothing is selected.
            // If there is no placeholder either, FindIndex gives -1, which becomes 0.
            if (startSlot < 0) startSlot = 0;

            // Expand PCK if more files than remaining slots
            var bulkNeeded = audioFiles.Count;
            // For example, 10 entries starting at slot 7 leave 3 free slots. Dropping 5 files then
            // adds 2 slots.
            var bulkAvail = _currentPck.Entries.Count - startSlot;
            if (bulkNeeded > bulkAvail)
            {
                var toAdd = bulkNeeded - bulkAvail;
                StatusText = $"Adding {toAdd} slots to fit {audioFiles.Count} files...";
                string? extendError = null;
                var extended = await Task.Run(() => _pckService.ExtendPck(_currentPck.FilePath, toAdd, out extendError));
                if (!extended)
                {
                    StatusText = $"Failed to extend PCK: {extendError}";
                    return;
                }
                // The PCK is reparsed directly so Entries includes the new slots. The view itself
                // is refreshed only by the final LoadPckAsync.
                _currentPck = _pckService.ParsePck(_currentPck.FilePath);
            }

            int injected = 0, failed = 0;
            for (var i = 0; i < audioFiles.Count; i++)
            {
                var slotIdx = startSlot + i;
                // Stops if Entries is still shorter than the file list, for example when extending
                // added fewer slots than needed.
                if (slotIdx >= _currentPck.Entries.Count) break;

                StatusText = $"Injecting {i + 1}/{audioFiles.Count}: {Path.GetFileName(audioFiles[i])} → slot {_currentPck.Entries[slotIdx].MusicId}...";

                try
                {
                    // Each file is injected without a reload, and its success is read from
                    // _lastInjectSucceeded right after the await.
                    await InjectFileToSlotAsync(audioFiles[i], slotIdx, reload: false);
                    if (_lastInjectSucceeded) injected++;
                    else failed++;
                }
                catch (Exception)
                {
                    failed++;
                }
            }

            // A single reload after the loop brings the view and _currentPck up to date with every
            // write.
            await LoadPckAsync(_currentPck.FilePath);
            var failStr = failed > 0 ? $", {failed} failed" : "";
            // The range comes from startSlot and the success count. For example, startSlot 3 with
            // 4 successes prints 3–6.
            StatusText = $"✓ Injected {injected}/{audioFiles.Count} files into slots {startSlot}–{startSlot + injected - 1}{failStr}";
        }
    }
}
