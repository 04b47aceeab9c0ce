/*
 * Holds the view model's commands for working with sound slots and building music packs, all
 * reading and writing shared state such as SelectedSound, CurrentFilePath, StatusText, IsLoading
 * and LoadProgress. Two commands act on the selected row: one copies its index ID to the clipboard
 * and one restores its default name while removing stored names and labels. AddNewSlotsAsync runs
 * a chain of pickers and then appends WEM files to the loaded PCK, with an optional SoundBank
 * update. CreateMusicPackAsync builds a new pack through the Wwise console when it is detected,
 * otherwise through the manual builder plus a standalone bank and a slot_mapping.txt, and then
 * loads the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoundFactory.Models;
using SoundFactory.Services;

namespace SoundFactory.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Puts the selected sound's IndexId on the window clipboard as text. With no top-level window
    /// it returns without a message, and with a null clipboard nothing is copied and the status is
    /// left as it was; exceptions from the clipboard become an error status.
    /// </summary>
    [RelayCommand]
    private async Task CopySelectedIndexIdAsync()
    {
        if (SelectedSound == null) { StatusText = "No sound selected."; return; }

        var topLevel = GetTopLevel();
        if (topLevel == null) return;

        var indexId = SelectedSound.IndexId.ToString();
        try
        {
            var clipboard = topLevel.Clipboard;
            if (clipboard != null)
            {
                await clipboard.SetTextAsync(indexId);
                StatusText = $"✓ Copied Index ID: {indexId} (FileID: {SelectedSound.FileId})";
            }
        }
        catch (Exception ex)
        {
            StatusText = "Error: " + ex.Message;
        }
    }

    /// <summary>
    /// Restores the selected sound's default display name and clears every stored override for it,
    /// so the reset survives the next load.
    /// </summary>
    [RelayCommand]
    private void ResetSelectedName()
    {
        if (SelectedSound == null) { StatusText = "No sound selected."; return; }

        var fileId = SelectedSound.FileId;
        var oldName = SelectedSound.Name;

        // The name falls back to "Sound {fileId}", or to the music info's Superstar when that is
        // non-empty. The stored custom name and the user labels, which are applied again at every
        // load, are removed after the row's refresh, whose auto-save would store the name again.
        SelectedSound.Name = $"Sound {fileId}";
        // For example, FileId 42 becomes "Sound 42" unless music info exists for 42 with a
        // non-empty Superstar, which then wins.
        var musicInfo = _soundDatabase.GetMusicInfo(fileId);
        if (musicInfo != null && !string.IsNullOrEmpty(musicInfo.Superstar))
            SelectedSound.Name = musicInfo.Superstar;
        SelectedSound.RefreshName();
        // Keeps the rename fields showing the new name, so a later rename starts from it and not
        // from the old custom name.
        LabelCurrentName = LabelNewName = SelectedSound.Name; // as Rename Sound does
        _soundDatabase.RemoveName(fileId);
        // The index-keyed label is only removed when the index is resolved; the FileId-keyed label
        // at the next line is removed in every case.
        if (SelectedSound.IsIndexResolved) _labelOverrides.RemoveLabel(SelectedSound.IndexId);
        _labelOverrides.RemoveLabelByFileId(fileId);
        // A single Save persists both removals to the label override store.
        _labelOverrides.Save();
        // Raised by hand so bindings re-read the override count after the removals.
        OnPropertyChanged(nameof(LabelOverrideCount));

        StatusText = $"✓ Reset name for FileID {fileId}\nWas: {oldName} → Now: {SelectedSound.Name}";
        // RemoveName can shrink the database, so the name count shown is refreshed here.
        DatabaseStatus = $"{_soundDatabase.Count} names";
    }

    /// <summary>
    /// Shows the selected track's slot and FileID in the status text. It does no asynchronous work
    /// and hands back a completed Task.
    /// </summary>
    [RelayCommand]
    private Task CalculateBaseIndexAsync()
    {
        if (SelectedSound == null) { StatusText = "Select a track first."; return Task.CompletedTask; }

        int indexId = SelectedSound.IndexId;
        uint fileId = SelectedSound.FileId;
        // The FileID is shown both in decimal and as eight hex digits; for example, 255 appears as
        // 0x000000FF.
        StatusText = $"SLOT INFO\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\nSlot: {indexId}\nFileID: {fileId} (0x{fileId:X8})\n\nMusic ID mapping TBD - waiting for \nconfirmed formula from Sam.\n\nFor now, note your slot number and FileID\nwhen replacing audio.\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Add new slots at the end of the PCK file and update SoundBank with new sound definitions
    /// </summary>
    [RelayCommand]
    private async Task AddNewSlotsAsync()
    {
        // Slots can only be appended to a PCK that is already loaded; other file types are refused
        // here.
        if (string.IsNullOrEmpty(CurrentFilePath) || !_isPckFile)
        {
            StatusText = "Cannot add slots: No PCK file loaded.";
            return;
        }

        var topLevel = GetTopLevel();
        if (topLevel == null) return;

        // The free slot count is read once, before any picker. It is shown in the picker title and
        // is the hard cap checked below.
        var availableSlots = WwisePckService.GetAvailableSlotSpace(CurrentFilePath);

        // 1. Pick WEM files to add
        var wemFiles = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = $"Select WEM files to add (up to {availableSlots} without rebuild)",
            AllowMultiple = true,
            FileTypeFilter = new[] { new FilePickerFileType("Wwise Audio") { Patterns = new[] { "*.wem" } } }
        });

        // A cancelled picker yields an empty list and ends the command without a message.
        if (wemFiles.Count == 0) return;

        // Entries whose local path is empty are dropped, and the remaining count is what the cap
        // check uses.
        var wemPaths = wemFiles.Select(f => f.Path.LocalPath).Where(p => !string.IsNullOrEmpty(p)).ToList();
        if (wemPaths.Count == 0)
        {
            StatusText = "No valid files selected.";
            return;
        }

        // For example, 10 files with 8 free slots are refused and nothing is written, since
        // appending is only done within the existing space.
        if (wemPaths.Count > availableSlots)
        {
            StatusText = $"Warning: Adding {wemPaths.Count} files exceeds available space ({availableSlots}). " +
                       $"A full rebuild would be needed. Please select fewer files or use a different approach.";
            return;
        }

        // 2. Pick the music.pck soundbank (needed for SoundBank HIRC modification)
        var soundBankFile = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select music.pck (SoundBank) to update - or Cancel to skip",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Wwise SoundBank") { Patterns = new[] { "music.pck", "*.pck" } }
        }
        });

        // Cancelling this picker does not abort; a null path makes step 6 skip the SoundBank
        // update and add an explanatory note instead.
        string? musicPckPath = soundBankFile.Count > 0 ? soundBankFile[0].Path.LocalPath : null;

        // 3. Suggest output filename
        var suggestedName = Path.GetFileNameWithoutExtension(CurrentFileName) + "_expanded.pck";

        // 4. Save dialog
        var saveFile = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save Expanded Audio PCK",
            SuggestedFileName = suggestedName,
            FileTypeChoices = new[] { new FilePickerFileType("PCK Container") { Patterns = new[] { "*.pck" } } }
        });

        // The save dialog returns null on cancel, and in that case no work has started yet.
        if (saveFile == null) return;
        var outputPath = saveFile.Path.LocalPath;
        if (string.IsNullOrEmpty(outputPath)) return;

        try
        {
            // From here the finally block clears IsLoading and forces LoadProgress to 100, even
            // after the early return on failure.
            IsLoading = true;
            StatusText = $"Adding {wemPaths.Count} new slot(s) to audio container...";

            // Progress<int> is created on the UI thread, so reports raised from the background
            // task update LoadProgress through that thread's context.
            var progress = new Progress<int>(p => LoadProgress = p);

            // 5. Add slots to audio container
            var audioResult = await Task.Run(() => 
                WwisePckService.AddNewSlots(CurrentFilePath, wemPaths, outputPath, progress));

            // An audio failure stops here, so the SoundBank is never changed to reference slots
            // that were not written.
            if (!audioResult.Success)
            {
                StatusText = "Error adding audio: " + audioResult.Message;
                return;
            }

            var statusMessages = new List<string>
            {
                $"✓ Audio: Added {audioResult.AddedCount} slots to {Path.GetFileName(outputPath)}"
            };

            // 6. Update SoundBank with new sound definitions if music.pck was selected
            if (!string.IsNullOrEmpty(musicPckPath) && audioResult.NewFileIds.Count > 0)
            {
                StatusText = "Updating SoundBank with new sound definitions...";
                
                // The bank output is always named music_expanded.pck and placed in the same folder
                // as the audio output; an empty directory falls back to a relative path.
                var musicOutputPath = Path.Combine(
                    Path.GetDirectoryName(outputPath) ?? "",
                    "music_expanded.pck"
                );

                var bankResult = await Task.Run(() => 
                    WwiseSoundBankService.AddSlotsToSoundBank(
                        musicPckPath, 
                        audioResult.NewFileIds, 
                        musicOutputPath));

                if (bankResult.Success)
                {
                    statusMessages.Add($"✓ SoundBank: Added {audioResult.NewFileIds.Count} sound definitions to {Path.GetFileName(musicOutputPath)}");
                    if (bankResult.EventIds.Count > 0)
                    {
                        // More than three event IDs are collapsed to the first and last; for
                        // example, five IDs show as "0x… ... 0x…", while three are listed in full.
                        var evtStr = bankResult.EventIds.Count > 3 
                            ? $"0x{bankResult.EventIds[0]:X8} ... 0x{bankResult.EventIds[^1]:X8}"
                            : string.Join(", ", bankResult.EventIds.Select(id => $"0x{id:X8}"));
                        statusMessages.Add($"  New Event IDs: {evtStr}");
                    }
                }
                else
                {
                    statusMessages.Add($"⚠ SoundBank: {bankResult.Message}");
                }
            }
            else if (string.IsNullOrEmpty(musicPckPath))
            {
                statusMessages.Add("ℹ SoundBank: Skipped (no music.pck selected)");
                statusMessages.Add("  Note: New slots won't appear in game menus without updating music.pck");
            }

            // 7. Show new FileIDs
            if (audioResult.NewFileIds.Count > 0)
            {
                // Same collapsing as the event IDs, but the threshold here is five FileIDs.
                var idStr = audioResult.NewFileIds.Count > 5
                    ? $"0x{audioResult.NewFileIds[0]:X8} ... 0x{audioResult.NewFileIds[^1]:X8}"
                    : string.Join(", ", audioResult.NewFileIds.Select(id => $"0x{id:X8}"));
                statusMessages.Add($"  FileIDs: {idStr}");
            }

            // The collected lines replace the progress message as a single multi-line status.
            StatusText = string.Join("\n", statusMessages);
        }
        catch (Exception ex) { StatusText = "Error adding slots: " + ex.Message; }
        finally { IsLoading = false; LoadProgress = 100; }
    }

    /// <summary>
    /// Create a new custom music.pck containing WEM files and JSFB slot entries
    /// </summary>
    [RelayCommand]
    private async Task CreateMusicPackAsync()
    {
        // Builds a new Custom_Music pack in a chosen folder, preferring the Wwise console pipeline
        // and falling back to the manual builder when it fails or is absent.
        var topLevel = GetTopLevel();
        if (topLevel == null) return;

        // 1. Pick WEM files
        var wemFilesResult = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select WEM files for new music pack (or skip for empty pack)",
            AllowMultiple = true,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Wwise Audio") { Patterns = new[] { "*.wem" } }
            }
        });

        // Cancelling or picking nothing is allowed here; the pack is then made only of placeholder
        // slots.
        var wemPaths = wemFilesResult
            .Select(f => f.Path.LocalPath)
            .Where(p => !string.IsNullOrEmpty(p))
            .ToList();

        // 2. Pick output directory
        var folderResult = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select output folder for music pack",
            AllowMultiple = false
        });

        // Only cancelling the folder picker aborts the command.
        if (folderResult.Count == 0) return;
        var outputDir = folderResult[0].Path.LocalPath;
        if (string.IsNullOrEmpty(outputDir)) return;

        try
        {
            IsLoading = true;

            // Calculate total slots needed
            var totalSlots = Math.Max(1500, wemPaths.Count);
            // The pack has at least 1500 slots; above that the count is rounded up to a multiple
            // of 500, for example 1501 files give (1501+499)/500*500 = 2000, while exactly 1500
            // stays 1500.
            if (wemPaths.Count > 1500)
                totalSlots = ((wemPaths.Count + 499) / 500) * 500; // Round up to next 500

            // 3. Use Wwise Console if available (preferred), fall back to manual pack
            var baseIndexId = CustomMusicPckService.MUSIC_ID_OFFSET;

            // The tool detection decides which of the two build paths runs first.
            var wwiseTools = WwiseProjectService.DetectTools();

            if (wwiseTools.HasWwiseConsole)
            {
                // Wwise pipeline: WEM -> WAV -> wwise objects -> .wproj -> generate-soundbank
                StatusText = $"Building via Wwise {wwiseTools.Version} — {totalSlots} slots...";
                LoadProgress = 10;

                // Step 1: Decode WEMs to WAVs in temp directory (Wwise needs WAV, not WEM)
                List<string> wavFiles = new();
                string? tempWavDir = null;
                // WEMs are decoded into a temp folder whose GUID name keeps separate runs apart.
                if (wemPaths.Count > 0)
                {
                    StatusText = $"Decoding {wemPaths.Count} WEM files to WAV for Wwise processing...";
                    tempWavDir = Path.Combine(Path.GetTempPath(), $"SoundFactory_wav_{Guid.NewGuid():N}");
                    Directory.CreateDirectory(tempWavDir);
                    var vgmStream = new VgmStreamService();
                    vgmStream.Detect();
                    foreach (var wem in wemPaths)
                    {
                        var wavDest = Path.Combine(tempWavDir, Path.GetFileNameWithoutExtension(wem) + ".wav");
                        // A failed decode is skipped, so wavFiles can be shorter than wemPaths;
                        // the warning is soon replaced by later status messages.
                        var decoded = await vgmStream.DecodeToWavAsync(wem, 1, wavDest);
                        if (decoded != null) wavFiles.Add(decoded);
                        else StatusText = $"Warning: Could not decode {Path.GetFileName(wem)}, skipping";
                    }
                }

                // Step 2: Build via Wwise
                var statusProgress = new Progress<string>(msg => StatusText = msg);
                // The build reports its progress as text, which is routed straight into
                // StatusText.
                var wwiseResult = await WwiseProjectService.BuildCustomMusicAsync(
                    wavFiles, outputDir, totalSlots, baseIndexId, "Custom_Music",
                    wwiseTools.WwiseConsolePath, statusProgress);

                LoadProgress = 100;

                // On success the placeholder count is totalSlots minus the decoded WAVs, the pack
                // is loaded, and the return skips the manual path.
                if (wwiseResult.Success)
                {
                    var lines = new List<string>
                    {
                        $"✓ Custom_Music.pck created via Wwise {wwiseTools.Version}!",
                        $"  {wavFiles.Count} slots with audio | {totalSlots - wavFiles.Count} placeholder slots",
                        $"  Index IDs: {baseIndexId} - {baseIndexId + totalSlots - 1}",
                        "",
                        "✓ SoundBank is EMBEDDED — no separate music.pck sync needed!",
                        "",
                        $"FileID Range: 0x{CustomMusicPckService.FILEID_BASE:X8} - 0x{(uint)(CustomMusicPckService.FILEID_BASE + totalSlots - 1):X8}"
                    };
                    StatusText = string.Join("\n", lines);

                    // Load the pack
                    if (wwiseResult.OutputPckPath != null)
                        await LoadFileAsync(wwiseResult.OutputPckPath);
                    return;
                }
                else
                {
                    // No return here, so execution continues into the manual builder, which uses
                    // the original WEM list rather than the decoded WAVs.
                    StatusText = $"Wwise pipeline failed ({wwiseResult.Error}), falling back to manual creation...";
                    // Fall through to manual fallback below
                }
            }

            // 3b. Manual creation (fallback when Wwise CLI unavailable)
            StatusText = $"Creating Custom_Music.pck with {totalSlots} slots " +
                         $"({wemPaths.Count} with audio, {totalSlots - wemPaths.Count} placeholders)...";
            // Progress restarts at zero for the manual path, even if the Wwise attempt had moved
            // it.
            LoadProgress = 0;

            // Runs on a thread-pool thread; it receives the same base index ID and slot count as
            // the Wwise path, so the index ranges match.
            var result = await Task.Run(() =>
                WwiseSoundBankService.CreateMusicPack(
                    wemPaths, outputDir, "Custom_Music",
                    baseIndexId: baseIndexId,
                    slotCount: totalSlots));

            if (result.Success)
            {
                LoadProgress = 80;
                var soundBankFile = "Custom_Music_bnk.pck";
                StatusText = $"Generating {soundBankFile} soundbank...";

                var musicPckPath = Path.Combine(outputDir, soundBankFile);
                var bankExtender = new MusicBankExtenderService();

                // A game profile is only applied when the shared music.pck path is set and the
                // file exists; otherwise the extender keeps its own profile.
                if (!string.IsNullOrEmpty(SharedMusicPckPath) && File.Exists(SharedMusicPckPath))
                {
                    var profile = await Task.Run(
                        () => MusicBankExtenderService.DetectGameProfile(SharedMusicPckPath));
                    bankExtender.SetProfile(profile);
                }

                // Only the success flag is kept; the out value is discarded.
                bool sbSuccess = await Task.Run(() =>
                {
                    return bankExtender.CreateStandaloneBank(totalSlots, musicPckPath, out _);
                });

                LoadProgress = 100;

                var lines = new List<string>
                {
                    $"✓ Custom_Music.pck created with {result.SlotCount} slots!",
                    $"  {wemPaths.Count} slots with audio | {result.SlotCount - wemPaths.Count} placeholder slots",
                    $"  Index IDs: {baseIndexId} - {baseIndexId + result.SlotCount - 1}",
                    ""
                };

                // Placeholder slots are recognised by the literal file name "(placeholder)", and
                // the same test picks the sample entries further down.
                var audioSlots = result.Slots.Where(s => s.FileName != "(placeholder)").ToList();
                if (audioSlots.Count > 0)
                {
                    lines.Add("Audio Slots:");
                    // At most five audio slots are listed, followed by a count of the rest; for
                    // example, 8 audio slots show 5 lines plus "... (3 more)".
                    var showCount = Math.Min(5, audioSlots.Count);
                    for (int i = 0; i < showCount; i++)
                    {
                        var s = audioSlots[i];
                        lines.Add($"  [{s.SlotIndex}] index_id={s.IndexId} | {s.FileName}");
                    }
                    if (audioSlots.Count > showCount)
                        lines.Add($"  ... ({audioSlots.Count - showCount} more)");
                    lines.Add("");
                }

                if (sbSuccess)
                {
                    lines.Add($"✓ {soundBankFile} soundbank generated ({totalSlots} slot definitions)");
                    lines.Add($"  Copy both Custom_Music.pck and {soundBankFile} to your game folder.");
                }
                else
                {
                    lines.Add("⚠ music.pck generation failed:");
                    lines.Add("  Use 'Sync SoundBank' to sync this PCK against your");
                    lines.Add("  game's music.pck to add the playback routing definitions.");
                }

                StatusText = string.Join("\n", lines);

                // Write slot mapping file for easy reference when creating JSFB entries
                var mappingFile = Path.Combine(outputDir, "slot_mapping.txt");
                // The mapping file is written into the output folder, next to the pack, on every
                // successful manual build.
                var mappingLines = new List<string>
                {
                    $"=============================================================================",
                    $"CUSTOM MUSIC PACK - SLOT MAPPING",
                    $"=============================================================================",
                    $"",
                    $"Audio Container: {Path.GetFileName(result.AudioContainerPath)}",
                    $"SoundBank: {(sbSuccess ? soundBankFile : "(not generated — use Sync SoundBank)")}",
                    $"Total Slots: {result.SlotCount}",
                    $"Index ID Range: {baseIndexId} - {baseIndexId + result.SlotCount - 1}",
                    $"FileID Range: 0x{CustomMusicPckService.FILEID_BASE:X8} - 0x{(uint)(CustomMusicPckService.FILEID_BASE + result.SlotCount - 1):X8}",
                    $"",
                    $"=============================================================================",
                    $"SLOT INDEX TABLE",
                    $"=============================================================================",
                    $"",
                    $"Slot | index_id | FileID (Dec)  | FileID (Hex) | Source File",
                    $"-----|----------|---------------|--------------|------------------------"
                };

                foreach (var slot in result.Slots)
                {
                    // Fixed column widths of 4, 8 and 13 keep the table aligned for IDs up to
                    // those digit counts.
                    mappingLines.Add($"{slot.SlotIndex,4} | {slot.IndexId,8} | {slot.FileId,13} | 0x{slot.FileId:X8}   | {slot.FileName}");
                }

                mappingLines.Add("");
                mappingLines.Add($"=============================================================================");
                mappingLines.Add($"SAMPLE JSFB ENTRIES");
                mappingLines.Add($"=============================================================================");
                mappingLines.Add("");

                // Up to three sample JSFB entries are written, each from a slot that carries
                // audio; with no audio slots this section stays empty.
                foreach (var slot in result.Slots.Where(s => s.FileName != "(placeholder)").Take(3))
                {
                    var wemBase = Path.GetFileNameWithoutExtension(slot.FileName);
                    mappingLines.Add($"// Slot {slot.SlotIndex}: {slot.FileName}");
                    mappingLines.Add($"{slot.GenerateJsfbEntry("Your Superstar Name", wemBase)}");
                    mappingLines.Add("");
                }

                mappingLines.Add($"=============================================================================");
                mappingLines.Add($"NEXT STEPS");
                mappingLines.Add($"=============================================================================");
                mappingLines.Add($"");
                if (sbSuccess)
                {
                    mappingLines.Add($"1. Copy Custom_Music.pck and {soundBankFile} to your game folder");
                    mappingLines.Add($"2. Add JSFB entries (see samples above) to your game's music database");
                    // The doubled braces write a literal {index_id} into the file instead of
                    // interpolating a value.
                    mappingLines.Add($"3. Each index_id must use the 'Play_MUS_ID_{{index_id}}' event convention");
                }
                else
                {
                    mappingLines.Add($"1. Use 'Sync SoundBank' in SoundFactory to sync Custom_Music.pck");
                    mappingLines.Add($"   against your game's music.pck (this adds Event/Action/Sound routing)");
                    mappingLines.Add($"2. Copy the synced music.pck and Custom_Music.pck to your game folder");
                    mappingLines.Add($"3. Add JSFB entries (see samples above) to your game's music database");
                    mappingLines.Add($"4. Each index_id must use the 'Play_MUS_ID_{{index_id}}' event convention");
                }

                // The file is written before the pack is loaded, so a write exception reaches the
                // outer catch and the pack is not loaded.
                await File.WriteAllLinesAsync(mappingFile, mappingLines);

                // Load the pack
                await LoadFileAsync(result.AudioContainerPath);
            }
            else
            {
                // A failed manual build leaves the output folder as the builder left it and
                // reports only its message.
                StatusText = "Error: " + result.Message;
            }
        }
        catch (Exception ex) { StatusText = "Error creating music pack: " + ex.Message; }
        finally { IsLoading = false; }
    }
}
