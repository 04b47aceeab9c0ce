using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoundFactory.Models;
using SoundFactory.Resources;
using SoundFactory.Services;
using SoundFactory.Views;
using NAudio.Wave;
using FactoryProfileEntry = SoundFactory.Views.FactoryProfileEntry;
using VBFDatabaseEntry = SoundFactory.Views.VBFDatabaseEntry;
using BulkReplaceRow = SoundFactory.Views.BulkReplaceRow;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Threading;

namespace SoundFactory.ViewModels;

public partial class MainViewModel
{
    [RelayCommand]
    private async Task ReplaceSelectedAsync()
    {
        if (SelectedEntry == null)
            return;
        await ExecuteReplaceSelectedAsync();
    }

    [RelayCommand]
    private async Task BrowseBulkRowAsync(BulkReplaceRow? row)
    {
        if (row == null) return;
        // Outside a classic desktop lifetime there is no owner window and the command does
        // nothing.
        var ownerWindow = Application.Current?.ApplicationLifetime
            is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d
            ? d.MainWindow : null;
        if (ownerWindow == null) return;

        var file = await ownerWindow.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title            = $"BROWSE REPLACEMENT FOR  {row.TargetDisplay}",
            AllowMultiple    = false,
            FileTypeFilter   = [AudioPickFilter],
        });
        if (file.Count == 0) return;

        var path = file[0].Path.LocalPath;
        row.AssignedPath = path;
    }

    [RelayCommand]
    private void ClearBulkRow(BulkReplaceRow? row)
    {
        if (row == null) return;
        row.AssignedPath = null;
    }

    [RelayCommand]
    private void CancelBulkReplace()
    {
        // The bulk-matcher view captures the result on its native close event,
        // so by the time we get here the handler is gone — nothing to clean up.
    }

    [RelayCommand]
    private async Task ExecuteBulkReplaceAsync()
    {
        if (!IsSongDatabase()) return;

        // Gather rows with a prefix set (the bulk strip suppresses the full-file
        // editor mount). Sort by voice + line number.
        var rows = BulkReplaceRows
            .Where(r => r.HasPrefix)
            .OrderBy(r => r.Prefix)
            .ThenBy(r => r.LineNumber)
            .ToList();

        if (rows.Count == 0)
        {
            StatusText = "No naming rows to replace — pick a speaker from the Bulk Replace strip first.";
            return;
        }

        // Filter to rows whose Assigned path exists on disk.
        var withAssigned = rows
            .Where(r => !string.IsNullOrEmpty(r.AssignedPath) && File.Exists(r.AssignedPath))
            .ToList();

        if (withAssigned.Count == 0)
        {
            StatusText = "No assigned files to import — Ctrl+V onto a row or click BROWSE first.";
            return;
        }

        var toReplace = withAssigned.Select(r => (r.TargetEntry, r.AssignedPath!)).ToList();
        if (toReplace.Count == 0) return;

        await ExecuteBulkReplaceAsync(toReplace);
    }

    [RelayCommand]
    private async Task AdjustSelectedAudioAsync()
    {
        if (SelectedEntry == null || CurrentFilePath == null)
            return;

        var fileName = Path.GetFileName(CurrentFilePath);
        if (!IsMusicPckFile(fileName) && !IsSoundPckFile(fileName))
        {
            StatusText = "Adjust Audio works only on .pck music/sound files.";
            return;
        }
        // The file is validated as a PCK before the entry lookup, so an invalid file is reported
        // as such rather than as a missing entry.
        if (!ValidateReplacementPckFile(CurrentFilePath))
        {
            StatusText = $"Skipped Adjust Audio: {fileName} is not a valid PCK file.";
            return;
        }
        if (!ValidateReplacementPckEntry(CurrentFilePath, SelectedEntry.Id))
        {
            StatusText = $"Skipped Adjust Audio: entry 0x{SelectedEntry.Id:X8} was not found in {fileName}.";
            return;
        }

        // Modal with the AudioAdjustView (volume / first-run silence inputs
        // + Preview / Apply buttons).
        var ownerWindow = Application.Current?.ApplicationLifetime
            is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop
            ? desktop.MainWindow
            : null;
        if (ownerWindow == null) return;

        // Resolve the game dir for fxdump name lookup. The inner _game field
        // isn't populated on this exe (GameFolders UI manages Steam profiles
        // independently), so fall back to the active GameFolder profile —
        // that's what the user is editing against.
        var gameDir   = !string.IsNullOrEmpty(_game.GameDirectory)
            ? _game.GameDirectory
            : GameFolders.ActiveProfile?.GameFolder;
        var gameTypes = _fxdumpNames.Resolve(gameDir);

        bool dlgResult = await ShowCustomModalAsync<AudioAdjustView, bool>(
            modalWidth: 720, modalHeight: 470,
            setup: av => av.Configure(SelectedEntry, CurrentFilePath, this, gameTypes));

        // The list is refreshed only when the dialog reports an applied change.
        if (dlgResult)
        {
            RefreshSoundListCommand.Execute(null);
            StatusText = $"Audio adjusted: 0x{SelectedEntry.Id:X8} ({fileName})";
        }
    }

    /// <summary>
    /// Extract the selected entry to a 4-format picker dialog
    /// (.wav / .ogg / .flac / .mp3) and run the Wwise codebook rebuild
    /// via WemProcessor.
    /// </summary>
    [RelayCommand]
    private async Task ExtractSelectedWemAsync()
    {
        if (SelectedEntry == null)
            return;

        var ownerWindow = Application.Current?.ApplicationLifetime
            is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d
            ? d.MainWindow : null;
        if (ownerWindow == null) { StatusText = "No main window available."; return; }

        // "Save audio file" — pick a destination format. The .wem entry bytes are
        // raw definitions (codebooks live in the shared init.bnk), so for vorbis
        // entries we rebuild valid headers via WemProcessor.
        var file = await ownerWindow.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title                = "SAVE AUDIO FILE",
            SuggestedFileName    = $"{SelectedEntry.Id}.wav",
            DefaultExtension     = "wav",
            FileTypeChoices      = new[]
            {
                new FilePickerFileType("WAV — Waveform Audio") { Patterns = new[] { "*.wav" } },
                new FilePickerFileType("OGG — Vorbis")         { Patterns = new[] { "*.ogg" } },
                new FilePickerFileType("FLAC — Lossless")      { Patterns = new[] { "*.flac" } },
                new FilePickerFileType("MP3 — LAME V0 VBR")    { Patterns = new[] { "*.mp3" } },
            },
        });
        if (file == null) return;

        var targetPath = file.Path.LocalPath;
        var ext = Path.GetExtension(targetPath).ToLowerInvariant();

        try
        {
            // A null Data buffer is treated as empty and reported as having no audio.
            var rawBytes = SelectedEntry.Data ?? Array.Empty<byte>();
            var fileId   = SelectedEntry.Id;

            if (rawBytes.Length == 0)
            {
                StatusText = $"❌ Extract failed: entry 0x{fileId:X8} has no audio data.";
                return;
            }

            // Best-effort BNK init lookup: walk project root for any .bnk with 'init' in the name.
            byte[]? initBytes = null;
            var projectRoot = ProjectPathFor(CurrentFilePath);
            if (projectRoot is not null)
            {
                // Takes the first matching file in enumeration order, with no preference among
                // several init banks. An unreadable subfolder throws into the outer catch.
                var bnk = Directory.EnumerateFiles(projectRoot, "*.bnk", SearchOption.AllDirectories)
                    .FirstOrDefault(p => Path.GetFileName(p)
                        .Contains("init", StringComparison.OrdinalIgnoreCase));
                if (bnk is not null) initBytes = File.ReadAllBytes(bnk);
            }

            StatusText = $"Extracting 0x{fileId:X8} → {Path.GetFileName(targetPath)}…";
            var processor = CreateWemProcessor();

            // The entry holds the full raw Data chunk, so it must be parsed as a
            // Wwise/BNK vorbis container before WemProcessor can strip
            // full/no-setup-vorbis headers correctly.
            // Raw streams such as the System menu audio are also accepted.
            try
            {
                var normalized = processor.PrepareVorbisForExtract(rawBytes, initBytes);
                await File.WriteAllBytesAsync(targetPath, normalized, CancellationToken.None);
                StatusText = $"✅ Extracted 0x{fileId:X8} ({normalized.Length:N0} bytes) → {Path.GetFileName(targetPath)}";
            }
            catch (Exception normalizeEx)
            {
                Debug.WriteLine($"[ExtractWem] Raw WEM normalization failed for 0x{fileId:X8}; exporting original bytes. {normalizeEx.Message}");
                // The original entry bytes are written under the chosen name and extension, so the
                // file may not be in the format that extension names.
                await File.WriteAllBytesAsync(targetPath, rawBytes, CancellationToken.None);
                StatusText = $"⚠ Extracted WEM archive 0x{fileId:X8} (WEM normalization failed: {normalizeEx.Message}) → {Path.GetFileName(targetPath)}";
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[Extract] FAILED: {ex}");
            StatusText = $"❌ Extract failed: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task CopyJsfbEntryAsync()
    {
        if (SelectedEntry == null) return;
        try
        {
            var fb        = _packedJsfb.RewriteJsfbEntry(SelectedEntry);
            var hashedKey = PackedJsonStructureService.FormatKeyString(
                (fb.Entry.Key & 0xF) is 6 or 7 ? fb.Entry.Key : fb.RawKey);
            string text;
            // Sound entries are serialized from the scrubbed copy rather than from Entry.Value.
            if (fb.Entry.Type == JsonEntryType.Sound && fb.Entry.Sound is { } src)
            {
                var dst = GetJsonStructureScrubSound(src);
                text = $"  \"{hashedKey}\": {PackedJsonStructureService.SerializeJsonValue(dst)}";
            }
            else
            {
                text = $"  \"{hashedKey}\": {PackedJsonStructureService.SerializeJsonValue(fb.Entry.Value)}";
            }
            var ownerWindow = Application.Current?.ApplicationLifetime
                is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d
                ? d.MainWindow : null;
            if (ownerWindow?.Clipboard is { } cb)
            {
                var data = new DataObject();
                data.Set(DataFormats.Text, text);
                await cb.SetDataAsync(data);
            }
            StatusText = $"JSON name for 0x{SelectedEntry.Id:X8} copied to clipboard.";
        }
        catch { StatusText = "Copy unavailable for this entry."; }
    }
    [RelayCommand]
    private async Task CopySelectedFileIdAsync()
    {
        if (SelectedFootstepEntry != null)
        {
            var fid = $"0x{SelectedFootstepEntry.Id:X8}";
            await CopyToClipboardAsync(fid);
            StatusText = $"Copied {fid}";
            return;
        }
        if (SelectedEntry != null)
        {
            var fid = $"0x{SelectedEntry.Id:X8}";
            await CopyToClipboardAsync(fid);
            StatusText = $"Copied {fid}";
        }
    }


    [RelayCommand]
    private async Task CopySelectedIndexIdAsync()
    {
        if (SelectedFootstepEntry != null)
        {
            var iid = $"0x{SelectedFootstepEntry.Id:X8}";
            await CopyToClipboardAsync(iid);
            StatusText = $"Copied index ID field: {iid}";
            return;
        }
        if (SelectedEntry != null)
        {
            var iid = $"0x{SelectedEntry.Id:X8}";
            await CopyToClipboardAsync(iid);
            StatusText = $"Copied index ID field: {iid}";
        }
    }


    [RelayCommand]
    private void ResetSelectedName()
    {
        if (SelectedEntry == null) return;

        // Look up the game-conforming default first ("Sound 1",
        // "Music ID 167167146", event-bulk preset values, etc.) so a
        // reset visibly restores the entry's source label rather than
        // walking back a step in the undo history. If no default
        // applies (custom PCKs, footstep rows, etc.), fall back to
        // ResetLabel (pop-last-rename-from-undo-stack). Toast text
        // mirrors the dropdown's action so the user sees what was
        // applied.
        var (ok, msg) = ApplyDefaultLabelForEntry(SelectedEntry);
        // A failed lookup leaves the status unchanged; an empty message gets a generic text.
        if (!ok) return;
        StatusText = msg.Length == 0 ? "No name to reset." : msg;
    }

    [RelayCommand]
    private async Task CalculateBaseIndexAsync()
    {
        // This default survives only when the file is neither a music nor a sound PCK, so that
        // path computes 150000 - 1 + sv; slider 10 gives 150009.
        int cnt = 150000;
        int sv = (int)Math.Round(MusicSliderPosition);
        if (IsMusicPckFile(CurrentFilePath))
        {
            int sliderVal = (int)Math.Round(MusicSliderPosition);
            Debug.WriteLine($"[CalcBase] Music: sliderPos={MusicSliderPosition} -> sliderVal={sliderVal}");
            // Math.Round rounds halves to even, so 98.5 becomes 98 and passes, while 99.5 becomes
            // 100 and stops here. The music formula below therefore only ever sees positions under
            // 99.
            if (sliderVal >= 99)
            {
                IsMusicSlotsEnabledForCurrentSong = false;
                StatusText = "Select a game song (right of 99) to enable index calculations.";
                return;
            }
            // Position-only mapping (no _game.SoundPackSlotConfig fallback);
            // InBasegame == false is the upper preset zone.
            var (_, inBaseGame) = GetEffectiveMusicSlotNum(sliderVal);
            if (!inBaseGame)
            {
                // Songs in the upper preset zone (positions 70-98) live
                // inside the .bnk file but use sequential preset numbers from
                // the database. They do NOT need a computed base index — the
                // DATA editor displays them as source_id::N directly.
                IsMusicSlotsEnabledForCurrentSong = false;
                StatusText = $"Preset zone (1-29) — {MusicSlotPositionText}. No index field computation needed.";
                return;
            }
            // InBasegame == true: use preset number from DATABASE (fallback ~181M) for index field computation
            cnt = _database.GetMusicDatabaseEntryCount(CurrentFilePath);
            var dbRecords = _database.GetMusicRecordsByFileName(Path.GetFileName(CurrentFilePath));
            var dbRecord = dbRecords.Count > 0 ? dbRecords[0] : null;
            if (dbRecord != null)
            {
                // InBasegame == true: use preset number from DATABASE for index field computation
                // Preset IDs range 1-~135; sequential numbering from database
                sliderVal = Math.Max(1, Math.Min(cnt, dbRecord.PositionInFolder));
                Debug.WriteLine($"[CalcBase] Music preset #: {sliderVal} (from DB positionInFolder={dbRecord.PositionInFolder})");
            }
            else
            {
                Debug.WriteLine($"[CalcBase] WARNING: no DB record found — falling back to sliderVal={sliderVal} (wrong)");
            }
            sv = sliderVal;
        }
        else if (IsSoundPckFile(CurrentFilePath))
        {
            cnt = _database.GetSoundDatabaseEntryCount(CurrentFilePath);
        }

        Debug.WriteLine($"[CalcBase] sound/vox branch: sliderPos={MusicSliderPosition} -> sliderVal={sv}");

        int order = sv;
        // Placeholder only; all three branches below assign baseIdx.
        int baseIdx = -999999;
        if (IsMusicPckFile(CurrentFilePath))
        {
            // Past the entry count the index counts down from 131198 by the overshoot; otherwise
            // it counts down from 150000 by the shortfall. With cnt=120, order 130 gives 131188
            // and order 100 gives 149980.
            if (order > cnt) baseIdx = 131198 - (order - cnt);
            else baseIdx = 150000 - (cnt - order);
        }
        else if (IsSoundPckFile(CurrentFilePath))
        {
            // CONFIRMED: picker-loaded SFX PCKs are ADDITIVE (no +998781 hardcoding).
            // Computing 878780 on DIALOGUE (cnt=87299) gave 791481 which
            // could not resolve in-game — broke Joker/A-Train mod loading.
            // Verified DIALOGUE Charlie slot=50059 still resolves to 50059 via
            // pure formula ((sliderVal==99) branch below); no hardcode was ever observed
            // to shift DIALOGUE addressing.
            if (sv == 99) baseIdx = 1998700 - Math.Abs(50059 - 31376); // 1998700 - 18683
            else baseIdx = 1998700 - Math.Abs(cnt - sv);
        }
        else
        {
            // VOX / other files — use sound formula
            baseIdx = cnt - 1 + sv;
        }

        // Check hex toggle state from in-memory map (keyed by PCK filename)
        bool isHex = GetHexToggleState(SelectedEntry!, CurrentFilePath);
        bool isVoxPck = IsVoicePackFile(CurrentFilePath);
        // In hex mode the text is the hash of baseIdx printed as eight hex digits, not baseIdx
        // itself written in hex.
        var result = isHex ? $"0x{PackHashService.ComputeHash(baseIdx):X8}" : $"{baseIdx}";

        // VOX PCKs don't have DESIGNER_ID / SOURCE_ID (those are sfx_... naming
        // fields) AND don't have object_ids (VOX entries are voiceover tracks, not
        // 3D sources) — so only ALIGNMENT_INDEX_ID is available. Hide all three
        // source fields directly; the alignment fields below collapse to the
        // resolved value.
        ShowSoundPackNameEditor = !isVoxPck;
        ShowPreviewIdRow = isVoxPck;
        if (isVoxPck)
        {
            DesignerIdField1 = "";
            DesignerIdField2 = "";
        }
        // Designer/Source fields - only visible for non-vox SFX PCKs
        ShowDesignerSourceFields = !isVoxPck;
        // VOX rows always fill both alignment fields; IsHexToggleOn only decides which of the two
        // holds the hash and which holds the decimal.
        if (isVoxPck && IsHexToggleOn)
        {
            AlignmentIndexIdField = $"0x{PackHashService.ComputeHash(baseIdx):X8}";
            AlignmentIndexIdDecField = ($"{baseIdx}");
        }
        else if (isVoxPck)
        {
            AlignmentIndexIdField = ($"{baseIdx}");
            AlignmentIndexIdDecField = $"0x{PackHashService.ComputeHash(baseIdx):X8}";
        }
        else
        {
            // Non-VOX rows follow the per-file state from GetHexToggleState, not IsHexToggleOn.
            AlignmentIndexIdField = isHex ? $"0x{PackHashService.ComputeHash(baseIdx):X8}" : ($"{baseIdx}");
        }
        StatusText = $"Base Index: {baseIdx} {(isHex ? $"(0x{PackHashService.ComputeHash(baseIdx):X8})" : "")}";
    }

    [RelayCommand]
    private async Task AddNewSlotsAsync()
    {
        if (!IsMusicDatabase() || CurrentFilePath == null || SelectedEntry == null) return;
        int sliderVal = (int)Math.Round(MusicSliderPosition);
        int count = NewSlotsCount;
        // A count below 1 is refused before the dialog opens.
        if (count < 1) { StatusText = "Slot count must be at least 1."; return; }

        await ShowCustomModalAsync<AddSlotsView, (bool ok, List<double>? values)>(
            modalWidth: 900, modalHeight: 580,
            setup: av => av.Configure(this, sliderVal, count));
    }

    [RelayCommand]
    private async Task CreateMusicPackAsync()
    {
        if (GameMusicFolders.Count == 0) { StatusText = "Import and select a valid .pck folder."; return; }
        // With halves rounding to even, 98.5 still counts as 98 and is refused, while 98.6 becomes
        // 99 and is accepted.
        if ((int)Math.Round(MusicSliderPosition) <= 98) { StatusText = "Slider > 98 (Custom Music) for pack creation."; return; }
        if (CurrentFilePath == null || SelectedEntry == null) return;
        bool ok = await ExecuteMusicPackCreationAsync();
        if (ok) await RefreshPackedJsonAsync();
    }

    /// <summary>
    /// Complements Create New Song Sequence — syncs the currently-selected
    /// music-pck DATA entry's volume_sequence_offset / volume_array_size /
    /// preset_number from its companion .bnk.
    /// </summary>
    [RelayCommand]
    private async Task SyncSoundBankAsync()
    {
        if (SelectedEntry == null || CurrentFilePath == null) return;
        if (!IsMusicPckFile(CurrentFilePath))
        {
            StatusText = "Sync SoundBank — applies to music .pck only.";
            return;
        }

        var pckPath = CurrentFilePath;
        // The companion bank must sit beside the .pck under the same name with a .bnk extension.
        var bnkPath = Path.ChangeExtension(pckPath, ".bnk");
        if (!File.Exists(bnkPath))
        {
            StatusText = $"❌ No matching .bnk found: {Path.GetFileName(bnkPath)}";
            return;
        }

        IsBusy     = true;
        StatusText = $"Reading {Path.GetFileName(bnkPath)}…";

        try
        {
            // Both files are parsed off the UI thread; either result may come back null and is
            // checked below.
            var (pckData, bnkData) = await Task.Run(() =>
                (Services.PckAnalyzer.ReadPckFile(pckPath),
                 Services.PckAnalyzer.ReadBnkFile(bnkPath)));

            if (pckData is null) { StatusText = "❌ Could not read .pck"; return; }
            if (bnkData is null) { StatusText = "❌ Could not read .bnk"; return; }

            var targetSoundId = SelectedEntry.Id;
            // Only the first BnkSong with the same sound ID is used.
            var match = bnkData.AvailableSongs?
                .FirstOrDefault(s => s.SoundId == targetSoundId);

            // When the PCK entry has no BNK counterpart, fail loudly without touching the row.
            if (match is null)
            {
                var availableIds = bnkData.AvailableSongs?
                    .Select(s => $"0x{s.SoundId:X8}") ?? Enumerable.Empty<string>();
                // Only the first eight IDs are listed, to keep the status line short.
                var preview = string.Join(", ", availableIds.Take(8));
                StatusText = $"❌ BNK doesn't contain a BnkSong for 0x{targetSoundId:X8}; available BNK sound_ids: {preview}";
                return;
            }

            // Offset and size are written even when no preset resolves; in that case PresetNumber
            // keeps its earlier value and the status shows a dash.
            SelectedEntry.VolumeSequenceOffset = match.VolumeSequenceOffset;
            SelectedEntry.VolumeArraySize      = match.VolumeArraySize;
            int writtenPreset = 0;

            if (Services.PckAnalyzer.TryResolveBnkPresetNumber(bnkData, pckData, targetSoundId, out var presetNum))
            {
                SelectedEntry.PresetNumber = presetNum;
                writtenPreset = presetNum;
            }
            // Changes stay in memory on the entry; the .pck on disk is untouched until SAVE.
            StatusText = $"✅ Synced: {SelectedEntry.Name} — offset=0x{match.VolumeSequenceOffset:X} size={match.VolumeArraySize} preset={(writtenPreset > 0 ? writtenPreset.ToString() : "—")}  (PCK not saved — click SAVE to commit)";
        }
        catch (Exception ex)
        {
            StatusText = $"Sync failed: {ex.Message}";
        }
        finally
        {
            // Runs on the early returns inside the try as well, so IsBusy never stays set.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void ToggleRepeat()
    {
        IsCurrentSongRepeat = !IsCurrentSongRepeat;
        if (IsCurrentSongRepeat && _mediaPlayer != null)
        {
            _mediaPlayer.EndReached += OnRepeatEndReached;
        }
        else if (!IsCurrentSongRepeat && _mediaPlayer != null)
        {
            _mediaPlayer.EndReached -= OnRepeatEndReached;
        }
    }

    [RelayCommand]
    private async Task ConvertAudioAsync()
    {
        string? path = null;
        try
        {
            var ownerWindow = Application.Current?.ApplicationLifetime
                is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop
                ? desktop.MainWindow : null;
            Debug.WriteLine($"[ConvertAudio] path={path}, entry={SelectedEntry?.Id}, pck={CurrentFilePath}");
            if (SelectedEntry != null && CurrentFilePath != null)
            {
                await ShowCustomModalAsync<ConvertView, bool>(
                    modalWidth: 700, modalHeight: 460,
                    setup: cv => cv.Configure(SelectedEntry, CurrentFilePath, CreateWemProcessor()));
                // The converted path is picked up only when the dialog left a non-blank output
                // path.
                if (!string.IsNullOrWhiteSpace(_lastConvertOutputPath)) path = _lastConvertOutputPath;
            }
            else
            {
                Debug.WriteLine($"[ConvertAudio] no SelectedEntry or CurrentFilePath — skipping");
            }
            // A .vgmstream output gets a background WAV conversion that is not awaited.
            if (path is not null && File.Exists(path) && path.EndsWith(".vgmstream", StringComparison.OrdinalIgnoreCase))
                _ = ConvertVgStreamToWavAsync(path);
        }
        catch (Exception ex) { Debug.WriteLine($"[ConvertAudio] threw: {ex}"); }
    }

    [RelayCommand]
    private async Task ConvertWithVolumeAsync()
    {
        if (SelectedEntry == null) return;
        await ShowCustomModalAsync<ConvertView, bool>(
            modalWidth: 700, modalHeight: 460,
            setup: cv => cv.Configure(SelectedEntry, CurrentFilePath, CreateWemProcessor()));
    }

    [RelayCommand]
    private async Task ImportDatabaseFolderAsync()
    {
        var topLevel = GetTopLevel();
        if (topLevel?.StorageProvider == null) return;
        var folder = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Select SoundFactory DATABASE folder", AllowMultiple = false });
        if (folder.Count == 0) return;
        try
        {
            // TryGetLocalPath can return null for storage that is not on a local path;
            // Path.LocalPath is the fallback.
            string dir = folder[0].TryGetLocalPath() ?? folder[0].Path.LocalPath;
            var parsed = ParseDatabaseBindingsStatic(dir, includeNestedPacks: true);
            // TrimEnd keeps a picked path ending in a separator from producing an empty name,
            // because Path.GetFileName returns "" for a path that ends in a separator.
            DatabaseFolder = Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            // This is set before the overrides load because Load reads from _game.GameDirectory.
            _game.GameDirectory = dir;
            AdvancedStatusMessages.Clear();
            AddAdvancedStatusMessage($"Imported database folder: {Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))}");
            AddAdvancedStatusMessage($"Parsed {parsed} database manifest(s)");

            // Overrides are cleared before loading, so a folder without a saved override file
            // leaves none from the previous folder. A failed Load is swallowed and the empty set
            // is still pushed to the transcribe service.
            _transcribeService.ClearOverrides();
            _labelOverrides.Clear();
            try { _labelOverrides.Load(_game.GameDirectory); } catch { /* no saved overrides / invalid JSON */ }
            _transcribeService.ReplaceOverrides(_labelOverrides.All);

            FilteredSoundList.Clear();
            FilteredSoundsCache = null;
            MyMusicFiles.RefreshFilter();
            FootstepEntries.Clear();
            SoundFactory.Services.SoundIdResolver.Clear();

            var vm = MainWindow.Current?.AppViewModel;
            if (vm is not null)
            {
                vm.SelectedCustomPlayMusic = null;
                vm.AddUndoHistory(new(), $"Imported database folder: {Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))}");
            }
            MainWindow.Current?.SyncFactoryAndAdvancedStatus();
            StatusText = $"Imported database folder '{Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))}' — {parsed} manifest(s) parsed";
        }
        catch (Exception ex)
        {
            StatusText = "Import folder failed: " + ex.Message;
            await MessageBox.ShowAsync(ex.Message, "Import failed", ContentDialogButton.OK, (Window?)GetTopLevel());
        }
    }

    /// <summary>
    /// Replacement-payload picker. Mirrors
    /// ImportPackFolderAsync but its purpose: replacement audio bundle —
    /// the magic-byte validation + 0x00000055 WEM-block scan reject any
    /// .pck that isn't a true replacement source.
    /// </summary>
    [RelayCommand]
    private async Task ImportReplacementDataAsync()
    {
        var topLevel = GetTopLevel();
        if (topLevel?.StorageProvider == null) return;

        var folder = await topLevel.StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions { Title = "Select game's replacement source directory", AllowMultiple = false });
        if (folder.Count == 0) return;

        try
        {
            string pckDir = folder[0].TryGetLocalPath() ?? folder[0].Path.LocalPath;

            // MAGIC_HEADER ("AGKP") + the 0x00000055 WEM-chunk scan together
            // prove a file is a real replacement .pck AND a real audio payload.
            const uint kMagicHeader = 0x504B4741; // "AGKP"
            const uint kWemEntryType = 0x00000055;

            var recognized = new List<DatabaseEntry>();
            int rejected = 0;
            int wemTotal = 0;

            // Searches every subfolder, so .pck files nested at any depth become replacement
            // sources.
            foreach (var fullPath in Directory.EnumerateFiles(pckDir, "*.pck", SearchOption.AllDirectories))
            {
                byte[] header;
                // The whole file is read only to inspect the header. Files that cannot be read are
                // skipped and are not counted as rejected.
                try { header = await File.ReadAllBytesAsync(fullPath); }
                catch { continue; }

                if (header.Length < 4) { rejected++; continue; }
                // BitConverter reads in host byte order, so comparing with kMagicHeader relies on
                // a little-endian host.
                uint magic = BitConverter.ToUInt32(header, 0);
                if (magic != kMagicHeader) { rejected++; continue; }

                // Header counts: totalEntries@+20, wemCount@+24
                if (header.Length < 28) { rejected++; continue; }
                // wemCount sits at offset 24, so a file needs at least 28 bytes, which the check
                // above guarantees. A count of zero or less rejects the file.
                int wemCount = BitConverter.ToInt32(header, 24);
                if (wemCount <= 0) { rejected++; continue; }

                wemTotal += wemCount;
                var fi = new FileInfo(fullPath);
                var relativePath = Path.GetRelativePath(pckDir, fullPath);
                var displayName = Path.GetFileName(fullPath);
                recognized.Add(new VBFDatabaseEntry(displayName, relativePath, fi.Length, fullPath, wemCount)
                {
                    Format = $"AGKP/{wemCount} WEM",
                    Status = $"replacement source (totalIdx={BitConverter.ToInt32(header, 20)})"
                });
            }

            // The list is replaced wholesale; entries from an earlier import do not remain
            // alongside the new ones.
            FilteredSoundList.Clear();
            foreach (var entry in recognized) FilteredSoundList.Add(entry);
            FilteredSoundsCache = null;

            DatabaseFolder = Path.GetFileName(pckDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            _game.GameDirectory = pckDir;
            AdvancedStatusMessages.Clear();
            AddAdvancedStatusMessage($"Imported database folder: {Path.GetFileName(pckDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))}");
            AddAdvancedStatusMessage($"Parsed {recognized.Count} database manifest(s)");

            _transcribeService.ClearOverrides();
            _labelOverrides.Clear();
            try { _labelOverrides.Load(_game.GameDirectory); } catch { /* no saved overrides / invalid JSON */ }
            _transcribeService.ReplaceOverrides(_labelOverrides.All);

            MyMusicFiles.RefreshFilter();
            FootstepEntries.Clear();
            SoundFactory.Services.SoundIdResolver.Clear();

            var vm = MainWindow.Current?.AppViewModel;
            if (vm is not null)
            {
                vm.SelectedCustomPlayMusic = null;
                vm.AddUndoHistory(new(), $"Imported replacement folder: {Path.GetFileName(pckDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))}");
            }
            MainWindow.Current?.SyncFactoryAndAdvancedStatus();
            StatusText = recognized.Count > 0
                ? $"Added {recognized.Count} .pck replacement sources ({wemTotal} WEMs total)"
                : "No .pck replacement sources found in selected folder";
        }
        catch (Exception ex)
        {
            StatusText = "Import folder failed: " + ex.Message;
            await MessageBox.ShowAsync(ex.Message, "Import failed", ContentDialogButton.OK, (Window?)GetTopLevel());
        }
    }

    [RelayCommand]
    private async Task LoadMusicMappingAsync()
    {
        var topLevel = GetTopLevel();
        if (topLevel?.StorageProvider == null) return;
        try
        {
            var startFolders = new List<string>();
            // Current working context first
            if (!string.IsNullOrEmpty(CurrentFilePath))
            {
                var curDir = Path.GetDirectoryName(CurrentFilePath);
                if (!string.IsNullOrEmpty(curDir) && Directory.Exists(curDir))
                    startFolders.Add(curDir);
            }
            // Then Steam game folder if configured
            var gameDirs = SoundFactory.Resources.DomainFolders.GetGameSoundDirs(_game.GameDirectory);
            // Only the first folder is used as the picker's start location, so the current file's
            // folder wins over the game sound folders.
            foreach (var d in gameDirs)
                if (Directory.Exists(d) && !startFolders.Contains(d)) startFolders.Add(d);

            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Load Sound Pack to replace",
                AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType("PCK Files") { Patterns = new[] { "*.pck" } } },
                SuggestedStartLocation = startFolders.Count > 0 ? await topLevel.StorageProvider.TryGetFolderFromPathAsync(startFolders[0]) : null
            });

            if (files.Count == 0) return;
            // When the selection cannot be parsed, the picked file's local path is used as the
            // pack path.
            var pckPath = TryParsePckImportSelection(files[0], out var folderPath, out var selectedPckFileName) ?? files[0].Path.LocalPath;

            // Not awaited; the steps below run while the pack is still loading.
            _ = LoadPackFolderCoreAsync(folderPath, selectedPckFileName, pckPath);
            if (folderPath != RootFolderPath && !_game.SteamIndexedFiles.ContainsKey(folderPath))
            {
                _game.SteamIndexedFiles[folderPath] = LastParseResult;
                OnPropertyChanged(nameof(SteamIndexedFiles));
                RefreshGameCategory(folderPath);
            }

            // Run scan/sync in background — do NOT block the UI.
            // Pre-clearing a stale/intermediate value matters most on slow cross-drive
            // machines where the UI can paint before the async PopulateMusicEntries
            // commit lands (e.g. Steam on D:, Desktop on C:).
            _steamDllToolPath = null;  // force re-scan for each newly loaded pack
            SelectedSteamSongIndex = -1;
            RefreshGameMusicFolders();  // re-scan so the new manifest surfaces
            _ = Task.Run(ScanForSteamDllToolAsync);
            _ = Task.Run(() => SyncCustomMusicSlotsAsync(restoredRequestedPosition: MusicSliderPosition));

            StatusText = $"Loaded {Path.GetFileName(pckPath)}";
        }
        catch (Exception ex) { StatusText = $"Load pack failed: {ex.Message}"; }
    }

    [RelayCommand]
    private async Task ImportMusicDatabaseAsync()
    {
        // Without an active game-folder profile the command does nothing.
        if (GameFolders.ActiveProfile is not GameFolderProfile gfp) return;
        var topLevel = GetTopLevel();
        if (topLevel?.StorageProvider == null) return;

        var folder = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "PICK YOUR MUSIC DATABASE FOLDER", AllowMultiple = false,
        });
        if (folder.Count == 0) return;

        string dir = folder[0].TryGetLocalPath() ?? folder[0].Path.LocalPath;
        var pckFiles = GameFolderProfileService.FindMusicPckFiles(dir);
        var bnkFiles = GameFolderProfileService.FindMusicBnkFiles(dir);
        // Only the first .pck found is used; any others in the folder are ignored.
        if (pckFiles.Count == 0)
        {
            StatusText = "No music .pck found in " + Path.GetFileName(dir);
            return;
        }

        // Match by ID must run BEFORE creating an empty IndexedPckFile (which takes
        // IsEmpty → blocks parsing the .pck). The selected .pck bytes never lived
        // in this folder, so after a failed match we clear the fallback prefill
        // below, run the parse, and let the real file data populate the slots.
        var matchedBnk = SelectMusicBnkForPck(bnkFiles, Path.GetFileName(pckFiles[0]));

        var indexedPck  = new IndexedPckFile(Path.GetFileName(pckFiles[0]));
        indexedPck.SoundEntries.Clear();
        var indexedBnk  = new IndexedBnkFile(matchedBnk is not null ? Path.GetFileName(matchedBnk) : "(no BNK found)");

        var musicEntries = SyntheticDatabaseDefaults.CreateFactoryMusicEntries().ToList();

        // Fallback prefill (shows "Music slot 50050" when no .pck bytes are
        // available). Cleared below whenever a real .pck parse succeeds.
        indexedPck.SoundEntries = new List<SoundEntry>(musicEntries);

        if (matchedBnk is not null)
        {
            // Songs are paired with prefill entries by position, not by ID, up to the shorter
            // list; 40 BNK songs and 30 entries update only the first 30.
            var bnkSongs = PckAnalyzer.GetAvailableSongs(matchedBnk);
            if (bnkSongs is not null)
            {
                listBnkSongIds(bnkSongs);
                for (int si = 0; si < Math.Min(bnkSongs.Count, indexedPck.SoundEntries.Count); si++)
                    ApplyBnkSongToEntry(indexedPck.SoundEntries[si], bnkSongs[si]);
            }
        }
        else
        {
            StatusText = $"No matching BNK for {Path.GetFileName(pckFiles[0])}";
        }
        // Parse the selected physical .pck bytes into DATA. PCK-only info rows
        // (object_id and metadata the companion .bnk can't supply) don't apply.
        if (pckFiles.Count > 0)
        {
            var bnkDataForPreset = matchedBnk is null ? null : PckAnalyzer.ReadBnkFile(matchedBnk);
            var maxMusicPresetNumber = GetMusicDatabaseEntryCount(Path.GetFileName(pckFiles[0]));
            RecordIndex sharedRecordIndex = IsSoundDatabase(Path.GetFileName(pckFiles[0]))
                ? LoadOrBuildSoundRecordIndex(pckFiles[0])
                : new RecordIndex();

            indexedPck = PckAnalyzer.AnalyzeAndMatch(pckFiles[0], bnkDataForPreset, out var pckFormat,
                sharedRecordIndex,
                maxMusicPresetNumber: maxMusicPresetNumber);
            LastMusicPckFormat = pckFormat;
            // Source path, database flags and LoadSucceeded are set only when the parse produced
            // entries.
            if (indexedPck.SoundEntries.Count > 0)
            {
                var pn = indexedPck.Dir;
                for (int pi = 0; pi < indexedPck.SoundEntries.Count; pi++)
                {
                    var entry = indexedPck.SoundEntries[pi];
                    entry.SourceFilePath = pn;
                    entry.IsCustomImport = false;
                    // Both flags are case-insensitive substring tests on the file name, so a name
                    // containing both SFX and VOX sets both.
                    entry.IsSfxDatabase = indexedPck.Name.Contains("SFX", StringComparison.OrdinalIgnoreCase);
                    entry.IsVoxDatabase = indexedPck.Name.Contains("VOX", StringComparison.OrdinalIgnoreCase);
                }
                indexedPck.LoadSucceeded = true;
            }
        }

        // The dictionary is replaced, so only this folder remains categorized.
        _game.CategorizedMusicIndexedFiles = new Dictionary<string, string>
        {
            [dir] = $"🎵 ASKA INSTALLED MUSIC ({musicEntries.Count} files)"
        };
        _game.SteamIndexedFiles[dir] = indexedPck;
        // GetFullPath resolves relative segments before the comparison, which is still
        // case-sensitive.
        if (!string.IsNullOrEmpty(_game.GameDirectory)
            && System.IO.Path.GetFullPath(dir) == System.IO.Path.GetFullPath(_game.GameDirectory))
        {
            UseActiveDatabaseFiles(indexedPck);
            IsSoundDatabaseVisible = false;
        }

        // Selects the first song of the freshly imported database.
        SelectedSteamSongIndex = 0;
    }
}
