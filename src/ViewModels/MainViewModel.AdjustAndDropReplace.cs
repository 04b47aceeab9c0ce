/*
 * Adds the sound-editing commands of the main view model: adjusting an embedded sound through the
 * converter view, replacing a sound by dropping an audio file on it, extracting a WEM, and copying
 * an ID or metadata template to the clipboard. Adjusting takes two calls: AdjustSelectedAudioAsync
 * extracts and decodes the sound to a WAV, records the target in the PendingAdjust* properties and
 * switches to the converter view, and CompleteAdjustmentAsync later reads and clears that state to
 * inject the result. Both replace paths match the WEM to the PCK's byte order, back up the PCK
 * through BackupPckIfNeeded, and rewrite it on a worker thread with ReplaceWemByFileId. After that
 * they reload or reindex, sync the music bank and run the integrity sweep. Replacement labels are
 * stored per PCK through PckMetadataService and reapplied to loaded sounds or to search results.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using NAudio.Wave;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia;
using SoundFactory.Models;
using SoundFactory.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SoundFactory.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// The generated command only prepares the adjustment and never writes to the PCK; the
        /// write happens later in CompleteAdjustmentAsync.
        /// </summary>
        [RelayCommand]
        private async Task AdjustSelectedAudioAsync()
        {
            // The sound is found by its byte offset inside the container, so adjusting needs both
            // a selection and a PCK.
            if (SelectedSound == null || !_isPckFile)
            {
                StatusText = "Cannot adjust: No sound selected or file is not a PCK container.";
                return;
            }

            // In multi-file mode each entry remembers the PCK it came from; otherwise, or when
            // that path is empty, the currently open file is used.
            string sourcePckPath = IsMultiFileMode && !string.IsNullOrEmpty(SelectedSound.SourceFilePath)
                ? SelectedSound.SourceFilePath
                : CurrentFilePath!;

            if (string.IsNullOrEmpty(sourcePckPath))
            {
                StatusText = "Cannot adjust: No PCK file loaded.";
                return;
            }

            // The parsed layout comes from the per-PCK index when one exists and falls back to the
            // open PCK's info, so a missing index entry still works when the sound belongs to the
            // open file.
            PckFileInfo? pckInfo = null;
            if (IsMultiFileMode && !string.IsNullOrEmpty(SelectedSound.SourceFilePath))
            {
                _indexedPckData.TryGetValue(SelectedSound.SourceFilePath, out pckInfo);
            }
            pckInfo ??= _currentPckInfo;

            if (pckInfo == null)
            {
                StatusText = "Cannot adjust: PCK info not available.";
                return;
            }

            // The list position is kept as PendingAdjustFileIndex, but the later replace locates
            // the sound by FileId.
            int fileIndex = pckInfo.EmbeddedFiles.FindIndex(e => e.FileId == SelectedSound.FileId);
            if (fileIndex < 0)
            {
                StatusText = "Error: Could not find sound in PCK.";
                return;
            }

            string soundName = SelectedSound.Name;

            try
            {
                IsLoading = true;
                // Work files live under the roaming application data folder and are named by
                // FileId, so adjusting the same sound again overwrites the earlier files instead
                // of adding copies.
                string workDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SoundFactory", "AudioAdjust");
                Directory.CreateDirectory(workDir);
                string extractedWem = Path.Combine(workDir, $"adjust_{SelectedSound.FileId}.wem");
                string sourceWav = Path.Combine(workDir, $"adjust_{SelectedSound.FileId}.wav");

                StatusText = "Extracting " + soundName + "...";

                var embeddedFile = pckInfo.EmbeddedFiles[fileIndex];
                using (var fs = new FileStream(sourcePckPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The buffer is sized from the entry's Size and filled from its offset; the
                    // int cast limits one sound to what fits in an int.
                    fs.Seek(embeddedFile.Offset, SeekOrigin.Begin);
                    byte[] audioData = new byte[(int)embeddedFile.Size];
                    await fs.ReadAsync(audioData, 0, (int)embeddedFile.Size);
                    await File.WriteAllBytesAsync(extractedWem, audioData);
                }

                StatusText = "Decoding audio...";
                // A null result or a missing output file both count as a failed decode and leave
                // the pending state untouched.
                var decoded = await _vgmStream.DecodeToWavAsync(extractedWem, 1, sourceWav);
                if (decoded == null || !File.Exists(sourceWav))
                {
                    StatusText = "Failed to decode WEM to WAV";
                    return;
                }

                // These properties carry everything CompleteAdjustmentAsync needs, because the
                // converter view finishes the job in a later call; the current replacement label
                // is kept so it can be restored after the reload.
                PendingAdjustWavPath = sourceWav;
                PendingAdjustPckPath = sourcePckPath;
                PendingAdjustFileIndex = fileIndex;
                PendingAdjustSoundName = soundName;
                PendingAdjustFileId = SelectedSound.FileId;
                PendingAdjustReplacedSound = SelectedSound.ReplacedSound;
                // The codec detected for the whole PCK takes precedence, and the sound's own codec
                // is used only when none was detected.
                PendingAdjustCodec = pckInfo.DetectedCodec ?? SelectedSound.Codec;

                // Only the intermediate WEM is removed; the WAV must stay because the converter
                // reads from it.
                try { File.Delete(extractedWem); } catch { }

                IsLoading = false;
                StatusText = "Adjusting " + soundName + " — edit in converter, then convert to apply.";
                // Switching the view hands control to the converter, and this method returns while
                // the adjustment is still pending.
                ActiveView = "converter";
            }
            catch (Exception ex)
            {
                StatusText = "Adjust failed: " + ex.Message;
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Writes the encoded WEM from the converter into the PCK that AdjustSelectedAudioAsync
        /// recorded. It returns silently when nothing is pending, with a FileId of 0 serving as the
        /// no-pending marker.
        /// </summary>
        public async Task CompleteAdjustmentAsync(string resultWemPath)
        {
            if (string.IsNullOrEmpty(PendingAdjustPckPath) || PendingAdjustFileId == 0)
                return;

            // The pending values are copied to locals and cleared first, so a second call or a
            // failure below cannot apply the same adjustment again.
            string pckPath = PendingAdjustPckPath;
            int fileIndex = PendingAdjustFileIndex;
            string soundName = PendingAdjustSoundName ?? "sound";
            uint targetFileId = PendingAdjustFileId;
            string? previousReplacedSound = PendingAdjustReplacedSound;
            PendingAdjustPckPath = null;
            PendingAdjustFileIndex = -1;
            PendingAdjustSoundName = null;
            PendingAdjustFileId = 0;
            PendingAdjustCodec = null;
            PendingAdjustReplacedSound = null;

            // The decoded source WAV is not needed once a result exists; errors while deleting it
            // are ignored.
            if (!string.IsNullOrEmpty(PendingAdjustWavPath))
            {
                try { File.Delete(PendingAdjustWavPath); } catch { }
                PendingAdjustWavPath = null;
            }

            try
            {
                IsLoading = true;
                StatusText = "Updating PCK...";

                PckFileInfo? pckInfo = null;
                _indexedPckData.TryGetValue(pckPath, out pckInfo);
                pckInfo ??= _currentPckInfo;

                // Big-endian PCKs need RIFX-form WEMs. When the conversion returns a different
                // file, the little-endian result is deleted and the converted file is injected; a
                // null or unchanged path keeps the original.
                if (pckInfo?.IsBigEndian == true)
                {
                    string? rifxPath = WwisePckService.ConvertWemToRifx(resultWemPath);
                    if (rifxPath != null && rifxPath != resultWemPath)
                    {
                        try { File.Delete(resultWemPath); } catch { }
                        resultWemPath = rifxPath;
                    }
                }

                // The backup runs before the write, so the first change this session still has an
                // untouched copy to fall back on.
                BackupPckIfNeeded(pckPath);

                // The rewrite runs on the thread pool to keep the UI responsive; source and
                // destination are the same path, so the PCK is updated in place.
                var result = await Task.Run(() =>
                {
                    return WwisePckService.ReplaceWemByFileId(pckPath, targetFileId, resultWemPath, pckPath);
                });

                // The injected WEM is a temporary file whether or not the write succeeded.
                try { File.Delete(resultWemPath); } catch { }

                if (result.Success)
                {
                    StatusText = "✓ Adjusted " + soundName;
                    // The music-bank sync and the integrity sweep run only after a successful
                    // write, because they read the updated PCK.
                    await TrySyncMusicBankAsync(pckPath);
                    RunIntegritySweep();

                    // In multi-file mode the PCK is parsed again instead of reloaded, which
                    // refreshes the index, game cache and search entries so their offsets and
                    // sizes match the rewritten file. A parse failure is swallowed, and the caches
                    // are cleared either way.
                    if (IsMultiFileMode)
                    {
                        try
                        {
                            var freshInfo = WwisePckService.ParsePck(pckPath);
                            WwisePckService.ReadAllWemInfoFast(pckPath, freshInfo);
                            _indexedPckData[pckPath] = freshInfo;
                            _gameCache?.UpdatePck(pckPath, freshInfo);
                            RefreshSearchIndexForPck(pckPath, freshInfo);
                        }
                        catch { }

                        ClearMultiFileCacheForPck(pckPath);
                        ClearWavCache();

                        // The label is restored because the adjustment changes an already replaced
                        // sound, which should keep showing its replacement name.
                        var entry = Sounds.FirstOrDefault(s => s.FileId == targetFileId);
                        if (entry != null && !string.IsNullOrEmpty(previousReplacedSound))
                            entry.ReplacedSound = previousReplacedSound;
                    }
                    else
                    {
                        // In single-file mode the whole PCK is reloaded, which rebuilds Sounds, so
                        // the entry is found again by FileId and selected again.
                        await LoadFileAsync(pckPath);
                        SyncCurrentPckToSearchIndex(pckPath);
                        var reloadedEntry = Sounds.FirstOrDefault(s => s.FileId == targetFileId);
                        if (reloadedEntry != null)
                        {
                            SelectedSound = reloadedEntry;
                            if (!string.IsNullOrEmpty(previousReplacedSound))
                                reloadedEntry.ReplacedSound = previousReplacedSound;
                        }
                    }

                    // The browser view is shown again only on success; on failure the user stays
                    // in the converter view with the message.
                    ActiveView = "browser";
                }
                else
                {
                    StatusText = "Failed to update PCK: " + result.Message;
                }
            }
            catch (Exception ex)
            {
                StatusText = "Replace failed: " + ex.Message;
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Replaces targetSound in the open PCK with a dropped file. A .wem is injected directly
        /// unless its codec family or byte order does not match the PCK, in which case it is
        /// decoded and re-encoded; any other format goes through the codec picker and the encoder.
        /// Only CurrentFilePath is written, never a multi-file source PCK.
        /// </summary>
        public async Task HandleAudioDropAsync(string audioPath, SoundEntry targetSound)
        {
            if (string.IsNullOrEmpty(CurrentFilePath) || !_isPckFile)
            {
                StatusText = "Cannot replace: No PCK file loaded.";
                return;
            }

            string ext = Path.GetExtension(audioPath).ToLowerInvariant();

            // Determine target WEM to inject
            string wemToInject;
            // Holds a temporary file to delete after injection; null means no file created here
            // needs removing.
            string? tempCleanup = null;

            // Both branches share these defaults: the PCK's detected codec, its matching preset,
            // and the sound's sample rate, where a rate of 0 or less becomes 48000.
            string targetPckCodecEarly = _currentPckInfo?.DetectedCodec ?? targetSound.Codec;
            var pckPresetEarly = WwiseConversionSettings.PresetForCodec(targetPckCodecEarly);
            int targetSrEarly = targetSound.SampleRate > 0 ? targetSound.SampleRate : 48000;

            if (ext == ".wem")
            {
                // Determine target PCK's expected codec
                string? wemPath = audioPath;
                string? codecInWem = DetectWemCodec(wemPath);
                // Codecs are compared by family. A null or empty family on either side never
                // counts as a codec mismatch, so a WEM with no detectable codec is only re-encoded
                // for byte order.
                string? codecNorm = NormalizeCodecFamily(codecInWem);
                string? pckNorm = NormalizeCodecFamily(targetPckCodecEarly);

                // Check if the WEM is already wrapped in RIFX (BE) container by looking
                // for the "RIFX" magic at offset 0.
                bool wemIsBigEndian = false;
                try
                {
                    var magic = new byte[4];
                    using (var fs = File.OpenRead(audioPath))
                    {
                        if (fs.Read(magic, 0, 4) == 4)
                            wemIsBigEndian = magic[0] == 0x52 && magic[1] == 0x49 && magic[2] == 0x46 && magic[3] == 0x58;
                    }
                }
                catch { }

                // A PCK with no parsed info is treated as little-endian.
                bool targetPckBE = _currentPckInfo?.IsBigEndian ?? false;

                // Re-encode if codec family mismatches, or if the target is a
                // legacy BE PCK and the WEM is still in little-endian (RIFF) form.
                bool mismatch = (!string.IsNullOrEmpty(pckNorm) &&
                                  !string.IsNullOrEmpty(codecNorm) &&
                                  codecNorm != pckNorm) ||
                                (targetPckBE && !wemIsBigEndian);

                // For example, a WEM from a different codec family is re-encoded, and so is a
                // matching little-endian WEM bound for a big-endian PCK, while a matching RIFX WEM
                // for a big-endian PCK is used directly.
                if (mismatch)
                {
                    try
                    {
                        IsLoading = true;
                        StatusText = $"Re-encoding {Path.GetFileName(audioPath)} from {codecNorm} → {pckNorm}...";

                        // Each re-encode gets its own GUID-named temp folder, so repeated drops do
                        // not overwrite each other's files.
                        string tempDir = Path.Combine(Path.GetTempPath(), $"SF_reencode_{Guid.NewGuid():N}");
                        Directory.CreateDirectory(tempDir);
                        string wavPath = Path.Combine(tempDir, "reencode.wav");

                        // The dropped WEM is first decoded back to WAV, because the encoder takes
                        // WAV input.
                        var decoded = await _vgmStream.DecodeToWavAsync(audioPath, 1, wavPath);
                        if (decoded == null || !File.Exists(wavPath))
                        {
                            StatusText = "Error: Failed to decode " + Path.GetFileName(audioPath) + " to WAV for re-encoding.";
                            return;
                        }

                        var converter = new WwiseConverterService();
                        // Encodes with the PCK's preset and the target sample rate, and prefers
                        // the legacy install for big-endian PCKs.
                        var reencSettings = new WwiseConversionSettings
                        {
                            Preset = pckPresetEarly,
                            SampleRate = targetSrEarly,
                            PreferLegacyInstall = _currentPckInfo?.IsBigEndian ?? false
                        };
                        string reencWem = Path.Combine(tempDir, "output.wem");

                        StatusText = "Encoding → " + reencSettings.GetConversionName() + "...";
                        var reencResult = await converter.ConvertToWemAsync(wavPath, reencWem, reencSettings);
                        // When the encoder needs a legacy project, the user is asked once.
                        // Accepting retries the same conversion, and declining abandons the drop
                        // without writing anything.
                        if (!reencResult.Success && reencResult.NeedsLegacyProjectSetup)
                        {
                            if (await PromptForLegacyWwiseProjectAsync())
                                reencResult = await converter.ConvertToWemAsync(wavPath, reencWem, reencSettings);
                            else
                                return;
                        }

                        // A failed or fallback re-encode does not stop the drop: the original
                        // dropped WEM is injected and the status warns about the mismatch. Because
                        // tempCleanup stays null, the user's dropped file is not deleted.
                        if (!reencResult.Success || !File.Exists(reencWem))
                        {
                            StatusText = $"⚠ Re-encode to {pckNorm} failed — injecting original {codecNorm} WEM.";
                            wemToInject = audioPath;
                            tempCleanup = null;
                        }
                        else if (reencResult.CodecFellBack)
                        {
                            StatusText = $"⚠ {reencResult.RequestedPreset} not available in Wwise — injecting original {codecNorm} WEM. " + $"Codec may not match target PCK.";
                            wemToInject = audioPath;
                            tempCleanup = null;
                        }
                        else
                        {
                            wemToInject = reencWem;
                            tempCleanup = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        StatusText = "Error during re-encode: " + ex.Message;
                        return;
                    }
                    finally
                    {
                        IsLoading = false;
                    }
                }
                else
                {
                    // A codec family and byte order that already match mean the dropped file is
                    // injected unchanged.
                    wemToInject = audioPath;
                }
            }
            else
            {
                // Non-WEM: prompt for target codec, defaulting to whatever the PCK already uses.
                var topLevel = GetTopLevel() as Window;
                // The codec picker needs an owner window; without one the drop ends silently.
                if (topLevel == null) return;

                // The dialog is given the target slot size, the byte order and the PCK's codec
                // alongside the default preset and rate.
                long targetSlotEarly = targetSound.SlotSize;
                bool isLegacyBe = _currentPckInfo?.IsBigEndian ?? false;
                string pckCodec = _currentPckInfo?.DetectedCodec ?? targetSound.Codec;

                var pickedSettings = await SoundFactory.Views.CodecPickerDialog.ShowAsync(
                    topLevel,
                    Path.GetFileName(audioPath),
                    pckPresetEarly,
                    targetSrEarly,
                    targetSlotEarly,
                    isLegacyBe,
                    pckCodec);
                // A null result means the user cancelled the picker.
                if (pickedSettings == null)
                {
                    StatusText = "Conversion cancelled.";
                    return;
                }
                // A picked rate of 0 falls back to the target rate, and the legacy-install
                // preference follows the PCK's byte order whatever the dialog returned.
                if (pickedSettings.SampleRate == 0) pickedSettings.SampleRate = targetSrEarly;
                pickedSettings.PreferLegacyInstall = isLegacyBe;

                try
                {
                    IsLoading = true;

                    var converter = new WwiseConverterService();
                    // Opus presets are encoded without the external encoder; other presets need it
                    // installed, so the user is told to drop a ready .wem instead.
                    bool isOpus = WwiseConverterService.IsOpusPreset(pickedSettings.Preset);
                    if (!isOpus && !converter.IsAvailable)
                    {
                        StatusText = "Cannot encode " + pickedSettings.GetConversionName() + " without Wwise. Drop a .wem file instead.";
                        return;
                    }

                    // Despite its name, this holds the temporary output WEM path; it is recorded
                    // in tempCleanup so it is deleted after injection.
                    string pckNorm = Path.Combine(Path.GetTempPath(), $"pck_drop_{Guid.NewGuid():N}.wem");
                    StatusText = $"Converting {Path.GetFileName(audioPath)} → WEM ({pickedSettings.GetConversionName()})...";
                    var convResult = await converter.ConvertToWemAsync(audioPath, pckNorm, pickedSettings);
                    // This applies the same ask-once retry as the re-encode branch.
                    if (!convResult.Success && convResult.NeedsLegacyProjectSetup)
                    {
                        if (await PromptForLegacyWwiseProjectAsync())
                            convResult = await converter.ConvertToWemAsync(audioPath, pckNorm, pickedSettings);
                        else
                            return;
                    }

                    if (!convResult.Success || !File.Exists(pckNorm))
                    {
                        StatusText = "Error: Failed to convert audio to WEM. " + convResult.ErrorMessage;
                        return;
                    }
                    // A codec fallback only sets a warning; the converted file is still injected.
                    if (convResult.CodecFellBack)
                    {
                        StatusText = "⚠ " + convResult.RequestedPreset + " not available — converted as Vorbis instead. Codec may not match target PCK.";
                    }

                    wemToInject = pckNorm;
                    tempCleanup = pckNorm;
                }
                catch (Exception ex)
                {
                    StatusText = "Error during conversion: " + ex.Message;
                    return;
                }
                finally
                {
                    IsLoading = false;
                }
            }

            // Replace in PCK
            try
            {
                // Injection runs for both branches once wemToInject has been settled.
                IsLoading = true;

                StatusText = $"Injecting {Path.GetFileName(audioPath)} into {targetSound.Name}...";

                // If target is a legacy BE PCK, ensure the WEM is also BE (RIFX).
                // This handles user-dropped RIFF .wem files by auto-converting them.
                if (_currentPckInfo?.IsBigEndian == true)
                {
                    // When conversion produces a new file, that file becomes the injected WEM, and
                    // it is recorded for deletion only if no temp file is already tracked.
                    string? rifxPath = WwisePckService.ConvertWemToRifx(wemToInject);
                    if (rifxPath != null && rifxPath != wemToInject)
                    {
                        if (tempCleanup == null) tempCleanup = rifxPath;
                        wemToInject = rifxPath;
                    }

                    // Validation only warns: injection proceeds even with warnings, and later
                    // status updates replace the warning text.
                    var rawCheck = WwisePckService.ValidateLegacyBeWem(wemToInject);
                    if (rawCheck.Warnings.Count > 0)
                    {
                        string joined = string.Join(" ", rawCheck.Warnings);
                        StatusText = "⚠ WEM may not play in-game: " + joined;
                    }
                }

                // The backup is made before the in-place write, following the same
                // once-per-session rule as the adjust path.
                BackupPckIfNeeded(CurrentFilePath);

                var result = await Task.Run(() =>
                {
                    return WwisePckService.ReplaceWemByFileId(CurrentFilePath, targetSound.FileId, wemToInject, CurrentFilePath);
                });

                // Temp files are removed before the result is checked, so they are deleted on
                // failure as well.
                if (tempCleanup != null)
                {
                    try { if (File.Exists(tempCleanup)) File.Delete(tempCleanup); } catch { }
                }

                if (result.Success)
                {
                    // Save replacement metadata
                    string fileName = Path.GetFileName(audioPath);
                    // The metadata records the dropped file's full path and both sizes under the
                    // FileId, which lets the replacement label return after reloads through
                    // ApplyMetadataToSounds.
                    SaveReplacementMetadata(targetSound.FileId, audioPath, result.NewSize, result.OriginalSize, CurrentFilePath);

                    StatusText = $"✓ Replaced {targetSound.Name} with {fileName}\nReloading...";
                    // The cached extracted WEM and decoded WAVs for this sound would be stale
                    // after the rewrite.
                    InvalidateExtractedWemCache(targetSound.FileId);
                    ClearWavCache();

                    // The reload rebuilds Sounds from the rewritten PCK, so the old targetSound
                    // object is no longer part of the list.
                    await LoadFileAsync(CurrentFilePath);
                    SyncCurrentPckToSearchIndex(CurrentFilePath);

                    // Reselect and persist the replacement label for the updated entry.
                    var updatedEntry = Sounds.FirstOrDefault(s => s.FileId == targetSound.FileId);
                    // The label is set directly as well, because the reloaded entry may not pick
                    // it up from metadata loaded before the save.
                    if (updatedEntry != null)
                    {
                        SelectedSound = updatedEntry;
                        updatedEntry.ReplacedSound = fileName;
                    }

                    StatusText = $"✓ Successfully replaced {targetSound.Name} with {fileName}!";
                    // The music-bank sync may add to the success message, so it runs after the
                    // message is set.
                    await TrySyncMusicBankAsync(CurrentFilePath);
                    RunIntegritySweep();
                }
                else
                {
                    // The PCK is left as it was and no metadata is saved when the service reports
                    // failure.
                    StatusText = "Error: " + result.Message;
                }
            }
            catch (Exception ex)
            {
                StatusText = "Error during audio drop: " + ex.Message;
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Create a backup of the PCK file before modification.
        /// Each PCK is backed up only once per session to prevent multiple backups.
        /// </summary>
        private void BackupPckIfNeeded(string pckPath)
        {
            // Create initial backup on first modification per session
            try
            {
                // Missing or empty paths return before the path is recorded, so a later call for a
                // file that exists by then still gets a backup.
                if (string.IsNullOrEmpty(pckPath) || !File.Exists(pckPath))
                    return;

                // Skip if already backed up this session
                if (_backedUpPcks.Contains(pckPath))
                    return;

                // The path is recorded before any copy is attempted, so a failed copy is not
                // retried during this session.
                _backedUpPcks.Add(pckPath);

                // Backups go to one shared application data folder; the legacy layout kept a .bak
                // file next to the PCK itself.
                string backupPath = GetPckBackupPath(pckPath);
                string legacyPath = pckPath + ".bak";

                // An existing shared backup is never overwritten, so it keeps the earliest copy of
                // the PCK even across sessions.
                if (File.Exists(backupPath))
                {
                    // Backup exists — nothing to do (idempotent on subsequent drops).
                    // Remove any legacy per-PCK .bak so it stops cluttering Music/.
                    if (File.Exists(legacyPath))
                    {
                        try { File.Delete(legacyPath); } catch { }
                    }
                    return;
                }

                // Legacy .bak exists in Music/ — migrate it to caches.
                if (File.Exists(legacyPath))
                {
                    // Move fails when the target exists or sometimes across volumes;
                    // copy-then-delete is the fallback, and if that also fails the legacy file
                    // stays where it is.
                    try { File.Move(legacyPath, backupPath, overwrite: false); }
                    catch
                    {
                        try { File.Copy(legacyPath, backupPath); File.Delete(legacyPath); }
                        catch { }
                    }
                    return;
                }

                // No backup exists yet.
                File.Copy(pckPath, backupPath);
            }
            catch (Exception)
            {
                // Backup failed - continue anyway
            }
        }

        /// <summary>
        /// Builds the backup name from the PCK's file name plus a 32-bit hash of its full path, so
        /// same-named PCKs in different folders get separate backups. For example, ch01.pck whose
        /// path hashes to 0x0012ABCD maps to ch01_0012ABCD.pck.bak in the pckbackups folder. The
        /// folder is created on every call.
        /// </summary>
        private static string GetPckBackupPath(string pckPath)
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string backupDir = Path.Combine(appData, "SoundFactory", "pckbackups");
            Directory.CreateDirectory(backupDir);
            // Lowercasing the full path makes differently cased spellings of the same path produce
            // the same hash.
            uint pathHash = WwiseUtilities.GetFileId(Path.GetFullPath(pckPath).ToLowerInvariant());
            string safeName = Path.GetFileNameWithoutExtension(pckPath);
            return Path.Combine(backupDir, $"{safeName}_{pathHash:X8}.pck.bak");
        }

        /// <summary>
        /// Storage v2: scan known Music folders for legacy per-PCK .bak files
        /// and migrate them into the centralized cache directory. Idempotent.
        /// </summary>
        private static async Task MigrateLegacyBakFilesAsync(IEnumerable<string> directories)
        {
            int migrated = 0;
            // The scan runs on the thread pool because it may touch many files across several
            // folders.
            await Task.Run(() =>
            {
                foreach (var dir in directories)
                {
                    // Empty or missing folders are skipped, and an IO error on one folder does not
                    // stop the others.
                    if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
                    try
                    {
                        // Only the top level of each folder is searched for *.pck.bak files.
                        foreach (var bak in Directory.GetFiles(dir, "*.pck.bak", SearchOption.TopDirectoryOnly))
                        {
                            // Removing the last four characters recovers the PCK path, for example
                            // song.pck.bak becomes song.pck, so GetPckBackupPath gives the same
                            // name a live backup would use.
                            string sourcePck = bak.Substring(0, bak.Length - 4); // strip ".bak"
                            string newPath = GetPckBackupPath(sourcePck);
                            // An existing shared backup is kept and the legacy file is deleted,
                            // the same rule BackupPckIfNeeded follows.
                            if (File.Exists(newPath))
                            {
                                try { File.Delete(bak); migrated++; } catch { }
                                continue;
                            }
                            // Move is tried first; copy-then-delete covers the cases where move
                            // fails, and the legacy file is left in place if both fail.
                            try { File.Move(bak, newPath, overwrite: false); migrated++; }
                            catch
                            {
                                try { File.Copy(bak, newPath); File.Delete(bak); migrated++; }
                                catch { /* leave legacy file in place */ }
                            }
                        }
                    }
                    catch { /* access denied / IO error - skip directory */ }
                }
            });
            // Migration is silent — no need to clutter the status bar
            // with one-time maintenance noise.
        }

        /// <summary>Save replacement metadata to JSFB file.</summary>
        private void SaveReplacementMetadata(uint fileId, string sourcePath, long newSize, long originalSize, string pckPath, string? originalFileName = null)
        {
            // Loads the PCK's existing metadata, replaces any earlier entry for the same FileId,
            // and saves the result. Errors are swallowed, so a failed save never undoes a
            // successful replace.
            try
            {
                var metadata = PckMetadataService.Load(pckPath);

                // The file name shown in the UI defaults to the source file's name when no
                // original name is passed.
                metadata.Replacements[fileId] = new ReplacementInfo
                {
                    SourceFile = sourcePath,
                    SourceFileName = originalFileName ?? Path.GetFileName(sourcePath),
                    ReplacedAt = DateTime.Now,
                    ReplacementSize = newSize,
                    OriginalSize = originalSize
                };

                metadata.LastModified = DateTime.Now;
                PckMetadataService.Save(metadata);

                // The cached metadata is swapped only when one is already loaded and the target is
                // the open file, so ApplyMetadataToSounds reads the new entry.
                if (_currentMetadata != null && pckPath == CurrentFilePath)
                    _currentMetadata = metadata;
            }
            catch (Exception)
            {
                // Save failed - continue anyway
            }
        }

        /// <summary>
        /// If a music PCK (other than the music bank itself) was just replaced, sync
        /// <c>music.pck</c> in the same directory with the PCKs found there so the bank
        /// stays consistent with the replaced audio.
        /// </summary>
        private async Task TrySyncMusicBankAsync(string replacedPckPath)
        {
            try
            {
                var replacedName = Path.GetFileName(replacedPckPath);
                // Only a music PCK that is not the bank itself triggers a sync.
                if (!IsMusicPckFile(replacedName)) return;
                if (IsMusicBank(replacedName)) return; // bank file itself; nothing to sync into

                var dir = Path.GetDirectoryName(replacedPckPath);
                if (string.IsNullOrEmpty(dir)) return;

                // The bank must sit in the same folder as the replaced PCK; without it, nothing
                // happens.
                var musicPckPath = Path.Combine(dir, "music.pck");
                if (!File.Exists(musicPckPath)) return;

                StatusText = $"Syncing music.pck...";
                var bankExtender = new MusicBankExtenderService();
                // The sync runs on the thread pool and is given _fileIdToIndex.
                var syncResult = await Task.Run(() => bankExtender.SyncAllPcksInDirectory(musicPckPath, _fileIdToIndex));

                // The count is appended to the status only when events were actually added.
                if (syncResult.Success && syncResult.CustomObjectsAdded > 0)
                {
                    StatusText += $" +{syncResult.CustomObjectsAdded} events added to music.pck";
                }
            }
            catch (Exception)
            {
                // Sync failed — the PCK replace itself still succeeded.
            }
        }

        /// <summary>
        /// Copies saved labels from the current metadata onto loaded sounds by FileId: the
        /// replacement source name, the custom name and the track title. Sounds without an entry
        /// keep the values they already have, and nothing happens when no metadata is loaded.
        /// </summary>
        private void ApplyMetadataToSounds()
        {
            if (_currentMetadata == null)
                return;

            int replacementsFound = 0;

            // Walks _allSounds rather than only the visible list, so the labels are present
            // whatever filter is applied later.
            foreach (var sound in _allSounds)
            {
                if (_currentMetadata.Replacements.TryGetValue(sound.FileId, out var replacement))
                {
                    sound.ReplacedSound = replacement.SourceFileName;
                    replacementsFound++;
                }

                if (_currentMetadata.SuperstarNames.TryGetValue(sound.FileId, out var customName))
                {
                    sound.SuperstarName = customName;
                }

                if (_currentMetadata.TrackTitles.TryGetValue(sound.FileId, out var trackTitle))
                {
                    sound.TrackTitle = trackTitle;
                }
            }

        }

        /// <summary>
        /// Search-results version of metadata application: walks the supplied result
        /// list (which may span many PCKs) and applies each PCK's saved metadata
        /// to its own bucket of entries. Loads metadata per unique SourceFilePath.
        /// </summary>
        private void ApplyMetadataToSearchResults(List<SoundEntry> results)
        {
            // Entries without a source path are skipped, and grouping ignores case, so one PCK
            // spelled two ways is loaded only once.
            var buckets = results
                .Where(e => !string.IsNullOrEmpty(e.SourceFilePath))
                .GroupBy(e => e.SourceFilePath!, StringComparer.OrdinalIgnoreCase);

            int replacementsFound = 0;
            foreach (var bucket in buckets)
            {
                PckMetadata meta;
                try
                {
                    // Unreadable metadata skips only that PCK's group instead of failing the whole
                    // search.
                    meta = PckMetadataService.Load(bucket.Key);
                }
                catch
                {
                    continue;
                }

                // PCKs with no saved labels are skipped before the per-entry lookups.
                if (meta.Replacements.Count == 0 && meta.SuperstarNames.Count == 0 && meta.TrackTitles.Count == 0)
                    continue;

                foreach (var sound in bucket)
                {
                    if (meta.Replacements.TryGetValue(sound.FileId, out var replacement))
                    {
                        sound.ReplacedSound = replacement.SourceFileName;
                        replacementsFound++;
                    }
                    if (meta.SuperstarNames.TryGetValue(sound.FileId, out var customName))
                    {
                        sound.SuperstarName = customName;
                    }
                    if (meta.TrackTitles.TryGetValue(sound.FileId, out var trackTitle))
                    {
                        sound.TrackTitle = trackTitle;
                    }
                }
            }

        }

        /// <summary>
        /// Saves one embedded sound as a standalone .wem chosen through a save dialog. The sound is
        /// located by its subsong position rather than by FileId.
        /// </summary>
        [RelayCommand]
        private async Task ExtractSelectedWemAsync()
        {
            if (SelectedSound == null)
            {
                StatusText = "Cannot extract: No sound selected.";
                return;
            }

            // Determine which PCK file to extract from
            string sourcePck = IsMultiFileMode && !string.IsNullOrEmpty(SelectedSound.SourceFilePath)
                ? SelectedSound.SourceFilePath
                : CurrentFilePath!;
            // The PCK check runs after the source is picked, so an empty CurrentFilePath fails
            // here even in single-file mode.
            if (string.IsNullOrEmpty(sourcePck) || !_isPckFile)
            {
                StatusText = "Cannot extract: No PCK file available.";
                return;
            }

            var topLevel = GetTopLevel();
            if (topLevel == null)
                return;

            // Default filename = "<sound name>.wem" with filesystem-illegal chars
            // replaced by underscores so the dialog seed doesn't get rejected by
            // the OS — e.g. titles containing a slash would break the path on save.
            var invalidChars = Path.GetInvalidFileNameChars();
            // For example, the name Intro/Theme becomes Intro_Theme.wem.
            var sanitizedChars = new System.Text.StringBuilder(SelectedSound.Name.Length);
            foreach (var ch in SelectedSound.Name)
                sanitizedChars.Append(Array.IndexOf(invalidChars, ch) >= 0 ? '_' : ch);
            // Surrounding whitespace is trimmed after replacement and before the extension is
            // added.
            var defaultFileName = sanitizedChars.ToString().Trim() + ".wem";

            var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Extract WEM File",
                SuggestedFileName = defaultFileName,
                FileTypeChoices = new[]
                {
                    new FilePickerFileType("Wwise Audio")
                    {
                        Patterns = new[] { "*.wem" }
                    }
                }
            });

            // A null result means the dialog was cancelled.
            if (file == null)
                return;

            // The picked location is turned into a local filesystem path; an empty path ends the
            // command quietly.
            string savePath = file.Path.LocalPath;
            if (string.IsNullOrEmpty(savePath))
                return;

            // Ensure .wem extension
            if (!savePath.EndsWith(".wem", StringComparison.OrdinalIgnoreCase))
                savePath += ".wem";

            try
            {
                // SubsongIndex is treated as 1-based, so subsong 1 becomes WEM index 0.
                int wemIndex = SelectedSound.SubsongIndex - 1;
                if (IsMultiFileMode && !string.IsNullOrEmpty(SelectedSound.SourceFilePath))
                {
                    PckFileInfo? sourceInfo = null;
                    _indexedPckData.TryGetValue(SelectedSound.SourceFilePath, out sourceInfo);
                    // The overload taking parsed info is used when that info exists; otherwise the
                    // service is given only the path.
                    if (sourceInfo != null)
                    {
                        WwisePckService.ExtractWemToPath(sourcePck, wemIndex, sourceInfo, savePath);
                    }
                    else
                    {
                        WwisePckService.ExtractWemToPath(sourcePck, wemIndex, savePath);
                    }
                    StatusText = $"Extracted {SelectedSound.Name} from {SelectedSound.SourceFileName} to {Path.GetFileName(savePath)}";
                }
                else if (_currentPckInfo != null)
                {
                    // Without multi-file mode, the open PCK's info is used when it is loaded.
                    WwisePckService.ExtractWemToPath(CurrentFilePath, wemIndex, _currentPckInfo, savePath);
                    StatusText = $"Extracted {SelectedSound.Name} to {Path.GetFileName(savePath)}";
                }
                else
                {
                    WwisePckService.ExtractWemToPath(CurrentFilePath, wemIndex, savePath);
                    StatusText = $"Extracted {SelectedSound.Name} to {Path.GetFileName(savePath)}";
                }
            }
            catch (Exception ex)
            {
                StatusText = "Error extracting WEM: " + ex.Message;
            }
        }

        /// <summary>
        /// Puts a JSON entry template on the clipboard, filled in with the sound's name and with
        /// index_id left at 0 for the user to set. When no clipboard exists, the template is shown
        /// in the status text instead.
        /// </summary>
        [RelayCommand]
        private async Task CopyJsfbEntryAsync()
        {
            if (SelectedSound == null)
            {
                StatusText = "No sound selected.";
                return;
            }

            var topLevel = GetTopLevel();
            if (topLevel == null)
                return;

            uint fileId = SelectedSound.FileId;
            string soundName = SelectedSound.Name;

            string template = "{\n" +
                "  \"index_id\": 0,\n" +
                "  \"superstar_name\": \"" + soundName + "\",\n" +
                "  \"track_name\": \"Your Track Title\",\n" +
                "  \"type\": 4,\n" +
                "  \"music_cue\": 0.0,\n" +
                "  \"extras\": {},\n" +
                "  \"hide_id\": 0\n" +
                "}";

            // The help text shows the FileID so the user can match the template to the sound.
            string helpText = $"JSFB ENTRY TEMPLATE\n" +
                "━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n" +
                $"Name: {soundName}\n" +
                $"FileID: {fileId}\n\n" +
                "Replace index_id with the correct Music ID.\n" +
                "━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━";

            try
            {
                var clipboard = topLevel.Clipboard;
                if (clipboard != null)
                {
                    await clipboard.SetTextAsync(template);
                    StatusText = "✓ Template copied!\n\n" + helpText;
                }
                else
                {
                    StatusText = helpText + "\n\nTemplate:\n" + template;
                }
            }
            catch (Exception ex)
            {
                StatusText = "Error: " + ex.Message;
            }
        }

        /// <summary>
        /// Copies the selected sound's FileId as decimal text and confirms it in the status text.
        /// </summary>
        [RelayCommand]
        private async Task CopySelectedFileIdAsync()
        {
            if (SelectedSound == null)
            {
                StatusText = "No sound selected.";
                return;
            }

            var topLevel = GetTopLevel();
            if (topLevel == null)
                return;

            string fileId = SelectedSound.FileId.ToString();

            try
            {
                // If no clipboard is available, nothing is copied and the status text is left
                // unchanged.
                var clipboard = topLevel.Clipboard;
                if (clipboard != null)
                {
                    await clipboard.SetTextAsync(fileId);
                    StatusText = "✓ Copied FileID: " + fileId;
                }
            }
            catch (Exception ex)
            {
                StatusText = "Error: " + ex.Message;
            }
        }
    }
}
