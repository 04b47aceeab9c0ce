/*
 * Replaces the selected sound's embedded WEM inside a PCK container with an audio file the user
 * picks. A picked .wem is imported as-is unless its codec family differs from the slot's, in which
 * case it is decoded to WAV and re-encoded. Any other file is encoded to WEM, going through WAV
 * first when it is not already WAV, using the slot's codec and sample rate. For big-endian
 * containers the result is converted to RIFX. It is then previewed against the slot, saved by
 * overwrite or to a new path, and the in-memory index, caches and list are refreshed when the
 * loaded file was overwritten. Progress and every failure are reported only through StatusText,
 * and IsLoading is raised around the long-running steps.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoundFactory.Models;
using SoundFactory.Services;
using SoundFactory.Views;

namespace SoundFactory.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// The toolkit's source generator exposes this as an async command named
        /// ReplaceSelectedCommand, and the method only delegates to ReplaceSound.
        /// </summary>
        [RelayCommand]
        private async Task ReplaceSelectedAsync()
        {
            await ReplaceSound();
        }

        /// <summary>
        /// Works on the current SelectedSound and the container it came from. A missing window, an
        /// empty pick, a cancelled dialog or an empty output path returns silently, and every other
        /// early exit leaves an explanation in StatusText.
        /// </summary>
        private async Task ReplaceSound()
        {
            // Nothing else can run without a selection, because the file id, codec, sample rate
            // and name all come from it.
            if (SelectedSound == null)
            {
                StatusText = "Cannot replace: No sound selected.";
                return;
            }

            // Use SelectedSound.SourceFilePath in multi-file mode for correct target PCK
            string targetPckPath = (IsMultiFileMode && !string.IsNullOrEmpty(SelectedSound.SourceFilePath))
                ? SelectedSound.SourceFilePath
                : CurrentFilePath;

            // Verify we have a valid PCK file loaded for replacement
            if (string.IsNullOrEmpty(targetPckPath) || !_isPckFile)
            {
                // Reached when no path resolves or the loaded file was not recognised as a PCK, so
                // no picker is shown.
                StatusText = "Cannot replace: No PCK file loaded.";
                return;
            }

            // Step 1: Select file to import
            var topLevel = GetTopLevel();
            // Without a top-level window there is no storage provider to open a picker with.
            if (topLevel == null) return;

            var storageProvider = topLevel.StorageProvider;
            // Only one file can be picked. The "All Files" filter lets any extension through, and
            // such files fall into the non-WEM branch below.
            var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = $"Select audio file to replace {SelectedSound.Name}",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Audio Files") { Patterns = new[] { "*.wem", "*.wav", "*.mp3", "*.ogg", "*.flac" } },
                    new FilePickerFileType("All Files") { Patterns = new[] { "*.*" } }
                }
            });

            // Cancelling the picker returns an empty list.
            if (files.Count == 0) return;

            // The picked item's Path is a Uri; LocalPath turns it into a filesystem path, and the
            // existence check stops the flow before any temp folder is made.
            var newWemPath = files[0].Path.LocalPath;
            if (string.IsNullOrEmpty(newWemPath) || !File.Exists(newWemPath))
            {
                StatusText = "Error: Selected file not found.";
                return;
            }

            // Step 2: Smart convert — only WAV→WEM if the user dropped a .wav/.mp3/.ogg/.flac.
            // WEM files are imported natively (the pipeline is WEM-in / WEM-out), so we
            // verify the codec family matches the slot instead of blanket-reencoding.
            string tempDir = null;
            // In multi-file mode the container info is looked up by path in the index; a miss, or
            // single-file mode, falls back to the currently loaded container's info.
            PckFileInfo replaceInfo = null;
            if (IsMultiFileMode && !string.IsNullOrEmpty(targetPckPath))
                _indexedPckData.TryGetValue(targetPckPath, out replaceInfo);
            replaceInfo ??= _currentPckInfo;

            // Lower-casing lets ".WEM" or ".Wav" match the comparisons below.
            string pickedExtension = Path.GetExtension(newWemPath).ToLowerInvariant();
            if (pickedExtension == ".wem")
            {
                // WEM → WEM native import path. No re-encode, but we still verify the
                // codec family matches the slot.
                string slotCodec = replaceInfo?.DetectedCodec ?? SelectedSound.Codec;
                // The slot codec prefers the container's detected codec and falls back to the
                // sound's own codec.
                string imported = DetectWemCodec(newWemPath);
                // The families are compared only when both are known. If either normalizes to null
                // or empty, the picked WEM is imported without a re-encode.
                string slotFamily = NormalizeCodecFamily(slotCodec);
                string newFamily = NormalizeCodecFamily(imported);
                if (!string.IsNullOrEmpty(slotFamily) && !string.IsNullOrEmpty(newFamily)
                    && slotFamily != newFamily)
                {
                    // Codec mismatch — fall through to a re-encode using the slot's target.
                    try
                    {
                        // IsLoading covers only the re-encode here; the finally block lowers it
                        // whether the re-encode succeeds, fails or throws.
                        IsLoading = true;
                        string tempBase = Path.GetTempPath();
                        // The "N" format gives 32 hex digits without hyphens, so every attempt
                        // gets its own folder.
                        tempDir = Path.Combine(tempBase, $"SoundFactory_Replace_{Guid.NewGuid():N}");
                        Directory.CreateDirectory(tempDir);

                        StatusText = $"Re-encoding {newFamily} → {slotFamily}...";
                        string intermediateWav = Path.Combine(tempDir, "reencode.wav");
                        string decodedPath = await _vgmStream.DecodeToWavAsync(
                            newWemPath, 1, intermediateWav);

                        // Success requires both a returned path and the WAV actually existing on
                        // disk.
                        if (decodedPath == null || !File.Exists(intermediateWav))
                        {
                            StatusText = "Failed to decode WEM to WAV for re-encoding.";
                            return;
                        }

                        var converter = new WwiseConverterService();
                        // A sample rate of 0 or less on the sound falls back to 48000.
                        int sampleRate = SelectedSound.SampleRate > 0 ? SelectedSound.SampleRate : 48000;
                        // The preset follows the slot's codec, and a legacy install is preferred
                        // when the container is big-endian.
                        var conversionSettings = new WwiseConversionSettings
                        {
                            Preset = WwiseConversionSettings.PresetForCodec(slotCodec),
                            SampleRate = sampleRate,
                            PreferLegacyInstall = replaceInfo?.IsBigEndian ?? false
                        };

                        // The status names the chosen preset so the user can see which encoder
                        // target is used.
                        StatusText = $"Re-encoding → {conversionSettings.GetConversionName()}...";
                        string outputPath = Path.Combine(tempDir, "output.wem");
                        var convResult = await converter.ConvertToWemAsync(
                            intermediateWav, outputPath, conversionSettings, progress: null, CancellationToken.None);

                        // The legacy project wizard is offered only when the converter reports
                        // that it needs one, and the conversion is retried once only if the user
                        // agrees; otherwise the failed result stands.
                        if (!convResult.Success && convResult.NeedsLegacyProjectSetup)
                        {
                            bool setUpNow = await PromptForLegacyWwiseProjectAsync();
                            if (setUpNow)
                            {
                                convResult = await converter.ConvertToWemAsync(
                                    intermediateWav, outputPath, conversionSettings, progress: null, CancellationToken.None);
                            }
                        }

                        // In this branch a failed or fallen-back re-encode does not abort; the
                        // originally picked WEM is imported as-is. Clearing tempDir makes the
                        // big-endian step create a new temp folder of its own.
                        if (!convResult.Success || !File.Exists(outputPath))
                        {
                            StatusText = "⚠ Re-encode failed — using original WEM.";
                            newWemPath = files[0].Path.LocalPath;
                            tempDir = null;
                        }
                        else if (convResult.CodecFellBack)
                        {
                            // A fallen-back codec would not match the slot, so here the output is
                            // discarded and the original WEM is used, unlike the non-WEM branch,
                            // which keeps it.
                            StatusText = $"⚠ {convResult.RequestedPreset} not available — using original WEM.";
                            newWemPath = files[0].Path.LocalPath;
                            tempDir = null;
                        }
                        else
                        {
                            // tempDir is kept set, so the big-endian step writes its RIFX file
                            // into the same folder.
                            newWemPath = outputPath;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Unlike a failed result, an exception ends the whole replacement.
                        StatusText = $"Re-encode failed: {ex.Message}";
                        return;
                    }
                    finally
                    {
                        IsLoading = false;
                    }
                }
            }
            // Non-WEM files get re-encoded into the slot's codec; .mp3/.ogg/.flac are
            // decoded to WAV first.
            else if (pickedExtension != ".wem")
            {
                try
                {
                    // Every non-WEM pick gets a temp folder, even a .wav that needs no decoding.
                    string tempBase = Path.GetTempPath();
                    tempDir = Path.Combine(tempBase, $"SoundFactory_Replace_{Guid.NewGuid():N}");
                    Directory.CreateDirectory(tempDir);

                    string convSource;
                    if (pickedExtension == ".wav")
                    {
                        // A WAV is handed straight to the Wwise encoder without being copied.
                        convSource = newWemPath;
                    }
                    else
                    {
                        // MP3, OGG, FLAC and any other extension let through by the "All Files"
                        // filter go through the general audio converter.
                        StatusText = $"Converting {Path.GetFileName(newWemPath)} → WAV...";
                        convSource = Path.Combine(tempDir, "convert.wav");
                        var wavConverter = new AudioConverterService();
                        var (convertOk, convertError) = await wavConverter.ConvertToWavWithErrorAsync(
                            newWemPath, convSource);
                        // Both the reported result and the file on disk are checked, and the
                        // converter's error text is shown when it has one.
                        if (!convertOk || !File.Exists(convSource))
                        {
                            StatusText = !string.IsNullOrEmpty(convertError)
                                ? $"Couldn't convert {Path.GetFileName(newWemPath)} to WAV: {convertError}"
                                : $"Couldn't convert {Path.GetFileName(newWemPath)} to WAV (unknown error).";
                            return;
                        }
                    }

                    var wemConverter = new WwiseConverterService();
                    // The same codec rule as the WEM branch keeps the new audio in the slot's
                    // codec.
                    string audioCodec = replaceInfo?.DetectedCodec ?? SelectedSound.Codec;
                    var wemSettings = new WwiseConversionSettings
                    {
                        // Preserve the target file's actual codec.
                        Preset = WwiseConversionSettings.PresetForCodec(audioCodec)
                    };
                    // Same rules as the re-encode path: 48000 Hz when the sound has no positive
                    // rate, and a legacy install for big-endian containers.
                    wemSettings.SampleRate = SelectedSound.SampleRate > 0 ? SelectedSound.SampleRate : 48000;
                    wemSettings.PreferLegacyInstall = replaceInfo?.IsBigEndian ?? false;

                    StatusText = $"Encoding → WEM ({wemSettings.GetConversionName()})...";
                    string outputWem = Path.Combine(tempDir, "output.wem");
                    var result = await wemConverter.ConvertToWemAsync(
                        convSource, outputWem, wemSettings, progress: null, CancellationToken.None);

                    // The same one-time legacy-project prompt and retry applies here.
                    if (!result.Success && result.NeedsLegacyProjectSetup)
                    {
                        bool setUpNow = await PromptForLegacyWwiseProjectAsync();
                        if (setUpNow)
                        {
                            result = await wemConverter.ConvertToWemAsync(
                                convSource, outputWem, wemSettings, progress: null, CancellationToken.None);
                        }
                    }

                    if (result.Success && File.Exists(outputWem))
                    {
                        // A codec fallback is accepted here, because a non-WEM input has no
                        // original WEM to fall back to.
                        if (result.CodecFellBack)
                        {
                            StatusText = $"⚠ Converted as Vorbis ({result.RequestedPreset} not available). Codec may not match target PCK.";
                        }
                        newWemPath = outputWem;
                    }
                    else
                    {
                        // No WEM exists to fall back on, so an encoding failure stops the
                        // replacement.
                        StatusText = $"Encoding failed: {result.ErrorMessage ?? "Unknown error"}. Drop a .wem file instead.";
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception in decoding or encoding aborts before the container is
                    // touched.
                    StatusText = $"Conversion failed: {ex.Message}";
                    return;
                }
            }

            // Step 3: Big-endian PCKs need RIFX (big-endian) WEM data.
            // Convert the new WEM to RIFX to match the container's endianness.
            if (replaceInfo?.IsBigEndian == true)
            {
                try
                {
                    // The whole file is read only to check its first four bytes.
                    var wemData = File.ReadAllBytes(newWemPath);

                    // Only data starting with the little-endian "RIFF" magic is converted; data
                    // already starting with "RIFX", or with anything else, passes through
                    // unchanged.
                    if (wemData.Length >= 4 &&
                        wemData[0] == 'R' && wemData[1] == 'I' && wemData[2] == 'F' && wemData[3] == 'F')
                    {
                        StatusText = "Converting to RIFX (big-endian) format...";

                        // tempDir is null when a WEM was imported as-is or its re-encode fell
                        // back, so a fresh RIFX-prefixed folder is named.
                        if (tempDir == null)
                        {
                            var tempRifxBase = Path.GetTempPath();
                            tempDir = Path.Combine(tempRifxBase, $"SoundFactory_RIFX_{Guid.NewGuid():N}");
                        }
                        // This creates the folder if it is missing and does nothing for an
                        // existing re-encode folder.
                        Directory.CreateDirectory(tempDir);

                        // For example, output.wem becomes output_rifx.wem in the temp folder.
                        var rifxPath = Path.Combine(tempDir,
                            Path.GetFileNameWithoutExtension(newWemPath) + "_rifx.wem");

                        var converted = WwisePckService.ConvertWemToRifx(newWemPath, rifxPath);
                        // The converted file is used only when the converter returns a different
                        // path; a null or identical return keeps the current file.
                        if (converted != null && converted != newWemPath)
                        {
                            newWemPath = converted;
                        }
                    }
                }
                catch (Exception)
                {
                    // If conversion fails, proceed with original WEM
                }
            }

            // Step 4: Preview what the replacement will do (in-place vs rebuild)
            var preview = WwisePckService.PreviewReplacementByFileId(
                targetPckPath, SelectedSound.FileId, newWemPath);

            // The preview checks the new data against the slot by file id before any dialog
            // appears. An invalid preview stops here, and RequiresRebuild later picks the status
            // text.
            if (!preview.IsValid)
            {
                StatusText = $"Error: {preview.Message}";
                return;
            }

            // Step 5: "Always overwrite" — skip all dialogs and go straight to overwriting.
            // Otherwise ask via the save-options dialog.
            SaveOptionsResult saveOption;
            // Reading Current loads the settings file the first time it is used.
            if (AppSettingsService.Current.AlwaysOverwrite)
            {
                saveOption = new SaveOptionsResult
                {
                    Option = SaveOption.Overwrite,
                    OutputPath = targetPckPath
                };
            }
            else
            {
                // For example, "sounds.pck" suggests "sounds_modified.pck".
                var suggestedName = $"{Path.GetFileNameWithoutExtension(Path.GetFileName(targetPckPath))}_modified.pck";
                var dialog = new SaveOptionsDialog(targetPckPath, suggestedName);
                saveOption = await dialog.ShowDialog<SaveOptionsResult>(topLevel as Window);
            }

            // A null result covers a dialog closed without choosing an option.
            if (saveOption == null || saveOption.Option == SaveOption.Cancel) return;

            string saveOutputPath = saveOption.OutputPath;
            if (string.IsNullOrEmpty(saveOutputPath)) return;

            // The file id and mode are copied to locals because the background task uses them, and
            // the single-file reload below replaces SelectedSound.
            uint selectedFileId = SelectedSound.FileId;
            bool overwriteMode = saveOption.Option == SaveOption.Overwrite;

            try
            {
                IsLoading = true;

                // A new WEM larger than its slot forces the container to be rebuilt rather than
                // patched in place.
                if (preview.RequiresRebuild)
                {
                    StatusText = $"Rebuilding PCK (new file is larger than slot)...";
                }
                else
                {
                    StatusText = $"Replacing {SelectedSound.Name} in-place...";
                }

                // Auto-backup the target before writing.
                BackupPckIfNeeded(saveOutputPath);

                // Step 6: Perform replacement (in-place or rebuild) in background
                var result = await Task.Run(() =>
                    WwisePckService.ReplaceWemByFileId(targetPckPath, selectedFileId, newWemPath, saveOutputPath));

                // On success the result carries the original, new and slot sizes used in the
                // message and metadata.
                if (result.Success)
                {
                    // The displayed name comes from the originally picked file, not from
                    // newWemPath, which may be a temp name such as output_rifx.wem.
                    var loadedWemName = Path.GetFileName(files[0].Path.LocalPath);
                    SaveReplacementMetadata(selectedFileId, newWemPath, result.NewSize,
                                           result.OriginalSize, saveOutputPath, loadedWemName);

                    var message = $"✓ {result.Message}\n" +
                                $"Original: {FormatBytes(result.OriginalSize)} | New: {FormatBytes(result.NewSize)} | Slot: {FormatBytes(result.SlotSize)}\n" +
                                $"Replaced with: {loadedWemName}\n" +
                                $"Saved to: {Path.GetFileName(saveOutputPath)}";

                    // State is refreshed only when the loaded file itself was overwritten: in
                    // single-file mode that is CurrentFilePath, and in multi-file mode it is the
                    // sound's own container. A save to any other path only marks the sound and
                    // reports.
                    if (overwriteMode && (saveOutputPath == CurrentFilePath || (IsMultiFileMode && saveOutputPath == targetPckPath)))
                    {
                        if (IsMultiFileMode)
                        {
                            // Multi-file mode: update the indexed PCK entry directly
                            PckFileInfo updated = null;
                            // The index entry is replaced only after both parse steps succeed. An
                            // exception leaves updated null, which skips the search-index and size
                            // refresh but not the cache clearing.
                            try
                            {
                                updated = WwisePckService.ParsePck(saveOutputPath);
                                WwisePckService.ReadAllWemInfoFast(saveOutputPath, updated);
                                _indexedPckData[saveOutputPath] = updated;
                                // Update persistent cache
                                _gameCache?.UpdatePck(saveOutputPath, updated);
                            }
                            catch { }
                            if (updated != null)
                                RefreshSearchIndexForPck(saveOutputPath, updated);

                            // Clear extracted WEM cache for the modified file (it's stale now)
                            ClearMultiFileCacheForPck(saveOutputPath);
                            // Clear decoded audio cache so the next play re-decodes
                            ClearWavCache();

                            // Update the selected sound's ReplacedSound display
                            SelectedSound.ReplacedSound = loadedWemName;

                            // Refresh size info from the re-parsed entry
                            if (updated != null)
                            {
                                // The entry is matched by FileId here.
                                var replacedEntry = updated.EmbeddedFiles
                                    .FirstOrDefault(e => e.FileId == selectedFileId);
                                // The sizes come from the re-parsed container, matched by the id
                                // saved before the write.
                                if (replacedEntry != null)
                                {
                                    SelectedSound.FileSize = replacedEntry.Size;
                                    SelectedSound.SlotSize = replacedEntry.SlotSize;
                                }
                            }

                            StatusText = $"{message}\n✓ {Path.GetFileName(targetPckPath)} updated - ready to test!";
                        }
                        else
                        {
                            // Single-file mode: reload the current file
                            StatusText = $"{message}\nReloading file...";

                            // Clear loading flag so LoadFileAsync can proceed
                            IsLoading = false;

                            // Clear caches so the new WEM is decoded correctly
                            InvalidateExtractedWemCache(selectedFileId);
                            ClearWavCache();

                            // Reload the file to confirm the replacement
                            await LoadFileAsync(saveOutputPath);

                            // The search index is synced from the freshly loaded file rather than
                            // the pre-replacement data.
                            SyncCurrentPckToSearchIndex(saveOutputPath);

                            // Highlight the replaced sound in the refreshed list.
                            var refreshed = Sounds.FirstOrDefault(s => s.FileId == selectedFileId);
                            // The reload rebuilds Sounds, so the old SelectedSound object is stale
                            // and the new entry is found by the saved file id.
                            if (refreshed != null)
                            {
                                SelectedSound = refreshed;
                                refreshed.ReplacedSound = loadedWemName;
                            }

                            // The null-conditional call skips the anchor request when no view has
                            // subscribed.
                            SoundListAnchorRequested?.Invoke();

                            StatusText = $"{message}\n✓ File reloaded - ready to test!";
                        }
                    }
                    else
                    {
                        // The loaded list still shows the original container; only the sound's
                        // replacement marker changes.
                        SelectedSound.ReplacedSound = loadedWemName;
                        StatusText = message;
                    }

                    // The music-bank sync and integrity sweep run after every successful
                    // replacement, whatever the save mode.
                    await TrySyncMusicBankAsync(saveOutputPath);
                    RunIntegritySweep();
                }
                else
                {
                    // A failed replacement reports the service's own message and leaves the loaded
                    // state unchanged.
                    StatusText = $"Error: {result.Message}";
                }
            }
            catch (Exception ex)
            {
                StatusText = $"Error during replacement: {ex.Message}";
            }
            finally
            {
                // The flag is lowered even if the single-file branch already cleared it or an
                // exception ended the work.
                IsLoading = false;
            }
        }
    }
}
