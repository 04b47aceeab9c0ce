/*
 * Links the game's music.pck and bulk-replaces the audio in slots of the open PCK. Linking asks
 * for one .pck file and parses it off the UI thread. Only if that parse succeeds does it store the
 * path, derive and apply a game profile, load the slot mapping, resolve slot names, start a
 * directory watch and optionally auto-sync. Bulk replace takes rows from a dialog and turns each
 * file into WEM bytes through a temporary WAV, injects them into the matching slot, writes a
 * backup, and reloads the PCK once at the end. Both commands share _currentPck and report progress
 * through StatusText.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NAudio.Wave;
using Whisper.net.Ggml;
using SoundFactory.Services;

namespace SoundFactory.Views;

public partial class CustomMusicWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The toolkit generates LinkPckCommand from this method; the hard cast of Window to TopLevel
    /// throws if Window is not a TopLevel.
    /// </summary>
    [RelayCommand]
    private async Task LinkPckAsync()
    {
        var topLevel = (TopLevel)Window;
        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select the game's music.pck",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("PCK Files") { Patterns = new[] { "*.pck" } }
            }
        });

        // A cancelled picker returns an empty list, so nothing linked before is touched.
        if (files.Count == 0) return;

        // LocalPath turns the picked file's URI into an ordinary file-system path.
        var path = files[0].Path.LocalPath;

        // Parse the music.pck to verify it's valid
        var bankInfo = await Task.Run(() => _bankExtender.ParseMusicPck(path));

        // On a failed parse _musicPckPath keeps its previous value, so an earlier link stays in
        // effect.
        if (bankInfo == null)
        {
            StatusText = "Invalid music.pck — could not find embedded soundbank with HIRC section";
            return;
        }

        // Store the music.pck path for auto-sync
        _musicPckPath = path;

        // Runs only after ParseMusicPck returned a result and takes no path, so it depends on the
        // order of these two calls.
        var profile = await Task.Run(() => _bankExtender.ReverseEngineerGameProfile());
        _bankExtender.SetProfile(profile);

        // If game name was empty, auto-populate it from the music.pck's game ID
        if (string.IsNullOrEmpty(_gameName) && !string.IsNullOrEmpty(profile.GameId))
        {
            // Only an empty game name is filled in; a name the user already set is kept.
            _gameName = profile.GameId;
        }

        // Try to load vanilla slot-to-MusicID mapping for non-sequential games
        await LoadMusicMappingAsync(path);

        // Resolve slot names from mapping if loaded
        if (_currentPck != null)
        {
            // Name resolution runs only when a PCK is already open; otherwise only the link itself
            // is recorded.
            ResolveSlotNames(_currentPck);
            RefreshSlotDisplay();
        }

        // Start watching the PCK file for changes
        var pckDir = Path.GetDirectoryName(path);
        // GetDirectoryName returns null for a root path, and then no watch is started.
        if (pckDir != null)
            StartWatching(pckDir);

        UpdateMusicPckStatus();

        // Counts entries with a non-empty name, e.g. 3 named out of 10 gives " Resolved 3 names.";
        // with no PCK open the count is 0 and the text is omitted.
        var resolved = _currentPck?.Entries.Count(e => !string.IsNullOrEmpty(e.Name)) ?? 0;
        var nameInfo = resolved > 0 ? $" Resolved {resolved} names." : "";
        StatusText = $"Linked music.pck: {bankInfo.HircObjectCount} HIRC objects, {bankInfo.ExistingCustomMusicSlots} existing custom music slots. " +
            $"{_fileIdToIndex.Count} FileID mappings.{nameInfo} Auto-sync {(AutoSyncEnabled ? "enabled" : "disabled")}.";

        // If auto-sync is enabled, run it now
        if (AutoSyncEnabled)
        {
            // Auto-sync runs last, after the link summary has been written to StatusText.
            await PerformAutoSyncAsync();
        }
    }

    [RelayCommand]
    private async Task BulkReplaceAsync()
    {
        // Bulk replace needs an open PCK with at least one slot, because the dialog's ID range
        // comes from it.
        if (_currentPck == null || _currentPck.Entries.Count == 0)
        {
            StatusText = "Open or create a PCK first.";
            return;
        }

        // Preselects the selected slot's MusicId, or the PCK's first MusicId when no slot is
        // selected.
        var preselect = SelectedSlot?.MusicId ?? _currentPck.FirstMusicId;
        var dialog = new BulkReplaceDialog(preselect, _currentPck.FirstMusicId, _currentPck.LastMusicId);
        // A null result means the dialog was closed without confirming.
        var entries = await dialog.ShowDialog<List<BulkReplaceEntry>?>(Window);
        if (entries == null || entries.Count == 0) return;

        // Rows with an empty path and rows whose file no longer exists are both dropped and
        // together counted in skippedBlank, e.g. 5 rows with 1 blank and 1 missing give 3 valid
        // and 2 skipped.
        var validEntries = entries.Where(e => !string.IsNullOrEmpty(e.FilePath) && File.Exists(e.FilePath)).ToList();
        var skippedBlank = entries.Count - validEntries.Count;
        if (validEntries.Count == 0)
        {
            StatusText = "Bulk replace cancelled — no files selected.";
            return;
        }

        // Auto-detect the PCK's current codec and use it for all files.
        var targetCodec = DetectCurrentPckCodec();
        // Every file in the batch uses the one codec detected here, with Vorbis when none is
        // detected.
        if (targetCodec == null)
        {
            // No codec detected — fall back to Vorbis.
            targetCodec = "Vorbis";
        }

        var wwiseSettings = new WwiseConversionSettings
        {
            Preset = WwiseConversionSettings.PresetForCodec(targetCodec),
            SampleRate = 48000
        };

        var converter = new AudioConverterService();
        var wwiseConverter = new WwiseConverterService();

        // Extensions we accept; anything else is reported as unsupported
        var supportedExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".wem", ".wav", ".mp3", ".ogg", ".flac", ".m4a", ".aiff", ".aif"
        };

        int succeededCount = 0;
        int failedCount = 0;
        var failures = new List<string>();
        // Maps each MusicId to its entry's Index; ToDictionary throws if two entries share a
        // MusicId.
        var slotIdToIndex = _currentPck.Entries.ToDictionary(e => e.MusicId, e => e.Index);

        StatusText = $"Bulk replace: 0/{validEntries.Count} ({targetCodec})...";

        // Files are handled one at a time, each awaited in turn, so the status shows the current
        // position.
        for (int i = 0; i < validEntries.Count; i++)
        {
            var entry = validEntries[i];
            string fileName = Path.GetFileName(entry.FilePath);
            StatusText = $"Bulk replace {i + 1}/{validEntries.Count}: {fileName} → MUS_ID {entry.MusicId}";

            // A row whose MusicId is not in this PCK counts as a failure, and its file is not
            // read.
            if (!slotIdToIndex.TryGetValue(entry.MusicId, out int slotIndex))
            {
                failedCount++;
                failures.Add($"MUS_ID {entry.MusicId}: not in this PCK");
                continue;
            }

            // Lower-casing keeps the later ".wem" and ".wav" comparisons case-insensitive.
            var ext = Path.GetExtension(entry.FilePath).ToLowerInvariant();
            if (!supportedExts.Contains(ext))
            {
                failedCount++;
                failures.Add($"{fileName}: unsupported format");
                continue;
            }

            try
            {
                byte[] wemData;
                if (ext == ".wem")
                {
                    wemData = await File.ReadAllBytesAsync(entry.FilePath);
                }
                else
                {
                    // Each file gets its own temp folder, named from the first 8 hex digits of a
                    // new GUID.
                    var tempDir = Path.Combine(Path.GetTempPath(), $"soundfactory_bulk_{Guid.NewGuid().ToString("N")[..8]}");
                    Directory.CreateDirectory(tempDir);
                    try
                    {
                        var wavPath = Path.Combine(tempDir, "convert.wav");
                        var wemPath = Path.Combine(tempDir, "out.wem");

                        // Source → PCM WAV (no length hack in bulk mode).
                        if (ext != ".wav")
                        {
                            var (ok, err) = await converter.ConvertToWavWithErrorAsync(entry.FilePath, wavPath);
                            if (!ok || !File.Exists(wavPath))
                            {
                                failedCount++;
                                failures.Add($"{fileName}: WAV convert failed ({err ?? "unknown"})");
                                // This continue leaves the inner try, so the finally block still
                                // deletes the temp folder.
                                continue;
                            }
                        }
                        else
                        {
                            // A .wav source is used in place; it is outside the temp folder, so
                            // the cleanup never deletes it.
                            wavPath = entry.FilePath;
                        }

                        // Without an available Wwise converter, the raw WAV bytes themselves are
                        // injected.
                        if (!wwiseConverter.IsAvailable)
                        {
                            wemData = await File.ReadAllBytesAsync(wavPath);
                        }
                        else
                        {
                            var wwResult = await wwiseConverter.ConvertToWemAsync(wavPath, wemPath, wwiseSettings);
                            if (!wwResult.Success || !File.Exists(wemPath))
                            {
                                failedCount++;
                                failures.Add($"{fileName}: WEM encode failed ({wwResult.ErrorMessage ?? "unknown"})");
                                continue;
                            }
                            wemData = await File.ReadAllBytesAsync(wemPath);
                        }
                    }
                    finally
                    {
                        // Cleanup errors are swallowed so they cannot turn a successful file into
                        // a failure.
                        try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch { }
                    }
                }

                string? injectError = null;
                // Injection runs on a worker thread; the out error is captured in a local declared
                // before the lambda.
                var injectOk = await Task.Run(() => InjectWemFromBytes(slotIndex, wemData, out injectError));
                if (!injectOk)
                {
                    failedCount++;
                    failures.Add($"MUS_ID {entry.MusicId}: inject failed ({injectError ?? "unknown"})");
                    continue;
                }

                // Per-entry backup (silent if it fails — bulk job shouldn't halt over a
                // single backup write problem).
                try
                {
                    var ent = _currentPck.Entries[slotIndex];
                    PckBackupService.BackupReplace(_currentPck.FilePath, slotIndex,
                        ent.MusicId, ent.FileId, wemData, fileName);
                }
                catch { }

                // Success is counted only after injection; a failed backup above does not change
                // it.
                succeededCount++;
            }
            catch (Exception ex)
            {
                // Any exception from reading, converting or injecting counts as one failure
                // carrying its message.
                failedCount++;
                failures.Add($"{fileName}: {ex.Message}");
            }
        }

        // Reload the PCK once so the list reflects all changes
        await LoadPckAsync(_currentPck.FilePath);

        // E.g. 2 failures are listed in full, while 5 failures show only the first plus "(+4
        // more)".
        var summary = $"✓ Bulk replace done — {succeededCount} succeeded";
        if (failedCount > 0) summary += $", {failedCount} failed";
        if (skippedBlank > 0) summary += $", {skippedBlank} skipped (empty rows)";
        summary += $" — codec: {targetCodec}";
        if (failures.Count > 0 && failures.Count <= 3)
            summary += "\n" + string.Join("\n", failures);
        else if (failures.Count > 3)
            summary += $"\nFirst error: {failures[0]} (+{failures.Count - 1} more)";

        StatusText = summary;
    }

    /// <summary>
    /// Writes the bytes into the file at _currentPck's path through the PCK service and returns its
    /// result; it assumes a PCK is open, which the bulk command checks first.
    /// </summary>
    private bool InjectWemFromBytes(int slotIndex, byte[] wem, out string? error)
        => _pckService.ReplaceSlotAudio(_currentPck!.FilePath, slotIndex, wem, out error);
}
