/*
 * Handles a PCK file dropped on the window, merges another PCK's audio slots into the loaded one,
 * restores backed-up slot changes, summarizes the backup, and copies a JSON entry for the selected
 * slot to the clipboard. The drop handler parses the incoming file and shows a modal choice. It
 * then either reloads through LoadPckAsync with the path or passes the parsed PCK and its sidecar
 * metadata to MergePckAsync. Merge and restore both write slots through _pckService on the file at
 * _currentPck.FilePath and re-parse _currentPck between writes. Each ends with a full LoadPckAsync
 * reload and a final StatusText message.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoundFactory.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace SoundFactory.Views;

public partial class CustomMusicWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Handles a .pck file dropped onto the window (from header drop zone).
    /// Offers to open the dropped PCK, or to merge it into the currently loaded one
    /// when a PCK is already loaded.
    /// </summary>
    private async Task HandlePckDroppedAsync(string pckPath)
    {
        // Parsing runs on the thread pool so the UI stays responsive. A null result or a PCK with
        // zero entries ends here with a status message and no dialog.
        var incomingPck = await Task.Run(() => _pckService.ParsePck(pckPath));
        if (incomingPck == null || incomingPck.Entries.Count == 0)
        {
            StatusText = $"Invalid or empty PCK: {System.IO.Path.GetFileName(pckPath)}";
            return;
        }

        // Try to load sidecar metadata for this PCK to get ORIGINAL source names
        var incomingMeta = CustomMusicPckService.LoadMetadata(pckPath);

        // Placeholder entries count toward SlotCount but not toward audioCount. For example, 12
        // slots with 4 placeholders shows "12 slots, 8 with audio".
        var audioCount = incomingPck.Entries.Count(e => !e.IsPlaceholder);
        var pckName = System.IO.Path.GetFileName(pckPath);

        // The dialog is taller when a PCK is already loaded, because the merge button and its
        // explanation are added to the panel only in that case.
        var dialog = new Window
        {
            Title = $"PCK Dropped: {pckName}",
            Width = 460,
            Height = _currentPck != null ? 320 : 220,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Background = Brush.Parse("#18181b"),
            Foreground = Brush.Parse("#e4e4e7")
        };

        // The button handlers set action before closing the dialog. Cancel or the window's close
        // button leave it null, so nothing runs after the dialog returns.
        string? action = null;

        var openBtn = new Button
        {
            Content = $"📂  Open  ({incomingPck.SlotCount} slots, {audioCount} with audio)",
            Background = Brush.Parse("#1e3a5f"), Foreground = Brush.Parse("#60a5fa"),
            Padding = new Avalonia.Thickness(16, 10),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            CornerRadius = new Avalonia.CornerRadius(6)
        };
        openBtn.Click += (_, _) => { action = "open"; dialog.Close(); };

        // The merge button is always built but only placed in the panel when _currentPck is
        // non-null. IsEnabled mirrors that same condition.
        var mergeBtn = new Button
        {
            Content = "🔀  Merge into current  (auto-remap conflicts)",
            Background = Brush.Parse("#052e16"), Foreground = Brush.Parse("#4ade80"),
            Padding = new Avalonia.Thickness(16, 10),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            IsEnabled = _currentPck != null,
            CornerRadius = new Avalonia.CornerRadius(6)
        };
        mergeBtn.Click += (_, _) => { action = "merge"; dialog.Close(); };

        var cancelBtn = new Button
        {
            Content = "Cancel",
            Background = Brush.Parse("#3f3f46"), Foreground = Brush.Parse("#e4e4e7"),
            Padding = new Avalonia.Thickness(16, 8),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            CornerRadius = new Avalonia.CornerRadius(6)
        };
        cancelBtn.Click += (_, _) => dialog.Close();

        var panel = new StackPanel { Margin = new Avalonia.Thickness(24, 20), Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = pckName, FontSize = 16, FontWeight = FontWeight.Bold, Foreground = Brush.Parse("#e4e4e7") });
        panel.Children.Add(new TextBlock
        {
            Text = $"{incomingPck.SlotCount} total slots  •  {audioCount} with audio  •  " +
                   $"MusicID {incomingPck.FirstMusicId}–{incomingPck.LastMusicId}",
            Foreground = Brush.Parse("#a1a1aa"), FontSize = 12
        });
        panel.Children.Add(new Border { Height = 1, Background = Brush.Parse("#3f3f46") });
        panel.Children.Add(openBtn);
        if (_currentPck != null)
        {
            panel.Children.Add(mergeBtn);
            panel.Children.Add(new TextBlock
            {
                Text = "Merge extracts audio slots, assigns conflict-free Music IDs, and appends them to the loaded PCK.",
                Foreground = Brush.Parse("#71717a"), FontSize = 11, TextWrapping = Avalonia.Media.TextWrapping.Wrap
            });
        }
        panel.Children.Add(cancelBtn);
        dialog.Content = panel;

        // ShowDialog completes only when the dialog closes, so action is read after the user has
        // chosen.
        await dialog.ShowDialog(Window);

        if (action == "open")
        {
            // Only the path is passed on, so the already parsed incomingPck is not reused for
            // opening.
            await LoadPckAsync(pckPath);
        }
        else if (action == "merge")
        {
            // Merge reuses the PCK and sidecar metadata that were read before the dialog was
            // shown.
            await MergePckAsync(incomingPck, incomingMeta);
        }
    }

    /// <summary>
    /// Merge audio slots from another PCK into the current one, automatically
    /// remapping Music IDs that would conflict with existing ones.
    /// </summary>
    private async Task MergePckAsync(CustomMusicPck incomingPck, PckSlotMetadata? incomingMeta)
    {
        // Merging needs a loaded target. The drop handler offers merge only when one exists.
        if (_currentPck == null) return;

        // Collect all Music IDs known across the whole game
        var knownMusicIds = new HashSet<int>();

        // IDs in current PCK
        foreach (var e in _currentPck.Entries.Where(e => e.MusicId >= 0))
            knownMusicIds.Add(e.MusicId);

        // IDs in the music list
        foreach (var kv in _musicList.GetAll())
            knownMusicIds.Add(kv.Key);

        // IDs mapped from known FileIds
        foreach (var mid in _fileIdToIndex.Values)
            knownMusicIds.Add(mid);

        // IDs in the data folder's other music PCKs
        var dataDir = System.IO.Path.GetDirectoryName(_currentPck.FilePath);
        if (!string.IsNullOrEmpty(dataDir))
        {
            // Each sibling PCK is parsed synchronously on this thread. The current file is skipped
            // by a case-insensitive path comparison, and files that parse to null are ignored.
            foreach (var otherPath in MusicBankExtenderService.DiscoverMusicPcks(dataDir))
            {
                if (!string.Equals(otherPath, _currentPck.FilePath, StringComparison.OrdinalIgnoreCase))
                {
                    var other = _pckService.ParsePck(otherPath);
                    if (other != null)
                    {
                        foreach (var e in other.Entries.Where(e => e.MusicId >= 0))
                            knownMusicIds.Add(e.MusicId);
                    }
                }
            }
        }

        // Compute FileIds already used in the target — avoid collisions
        var knownFileIds = new HashSet<uint>(_currentPck.Entries.Select(e => e.FileId));

        // Next free Music ID (for remapped entries)
        int nextFreeId = (_currentPck.Entries
            .Where(e => e.MusicId >= 0)
            .Select(e => e.MusicId)
            .DefaultIfEmpty(2999).Max()) + 1;

        // Only merge entries with actual audio
        var entriesToMerge = incomingPck.Entries.Where(e => !e.IsPlaceholder).ToList();
        int merged = 0, remapped = 0;

        StatusText = $"Merging {entriesToMerge.Count} audio slots from {System.IO.Path.GetFileName(incomingPck.FilePath)}...";

        foreach (var entry in entriesToMerge)
        {
            int baseId = entry.MusicId;

            // If the entry has no Music ID, resolve it from the sidecar metadata
            if (baseId < 0 && incomingMeta != null)
            {
                // Only entries with a negative MusicId consult the metadata, and only when
                // metadata was found. The resolved value may still be negative, which forces
                // remapping below.
                baseId = CustomMusicPckService.ResolveMusicId(entry.FileId, incomingMeta, incomingPck.LegacyOffset);
            }

            // Determine target Music ID: use inferred ID if free, else find next free
            int targetMusicId;
            // A non-negative, unused ID is kept as is. Otherwise known IDs are skipped. For
            // example, with nextFreeId 3005 and 3005 and 3006 known, the target is 3007 and
            // nextFreeId becomes 3008.
            if (baseId >= 0 && !knownMusicIds.Contains(baseId))
            {
                targetMusicId = baseId; // No conflict
            }
            else
            {
                while (knownMusicIds.Contains(nextFreeId)) nextFreeId++;
                targetMusicId = nextFreeId++;
                remapped++;
            }

            // Compute the FileId using the destination PCK's scheme
            var scheme = CustomMusicPckService.DetectScheme(_currentPck);
            // The scheme is detected from the current PCK on every iteration, because _currentPck
            // is replaced after each written slot.
            var targetFileId = CustomMusicPckService.ComputeFileIdForScheme(targetMusicId, scheme, _currentPck.LegacyOffset);
            
            // If there's still a collision, bump Music ID again
            while (knownFileIds.Contains(targetFileId))
            {
                // Successive nextFreeId values are taken until the computed FileId is unused.
                // These bumps do not add to the remapped count.
                targetMusicId = nextFreeId++;
                targetFileId = CustomMusicPckService.ComputeFileIdForScheme(targetMusicId, scheme, _currentPck.LegacyOffset);
            }

            // Both IDs are reserved before the write. Later entries in this batch therefore cannot
            // pick them, even if this entry's audio is skipped or its write fails.
            knownMusicIds.Add(targetMusicId);
            knownFileIds.Add(targetFileId);

            // Extract raw audio data from source
            var audioData = await Task.Run(() => _pckService.ExtractSlotAudio(incomingPck, entry.Index));
            // Null audio or audio under 100 bytes is skipped silently. It is counted neither as
            // merged nor as failed.
            if (audioData != null && audioData.Length >= 100)
            {
                string? addError = null;
                bool ok = await Task.Run(() => _pckService.AddSlotWithAudio(_currentPck.FilePath, audioData, targetMusicId, targetFileId, out addError));

                if (ok)
                {
                    // The backup name falls back to a generated one, such as merged_mid_3007 for
                    // target ID 3007.
                    var sourceFileName = !string.IsNullOrEmpty(entry.Name)
                        ? entry.Name
                        : $"merged_mid_{targetMusicId}";
                    // Records the added slot, with its target IDs and audio, in the backup for
                    // this PCK file.
                    PckBackupService.BackupAdd(_currentPck.FilePath, targetMusicId, targetFileId, audioData, sourceFileName);
                    merged++;
                    StatusText = $"Merging... {merged}/{entriesToMerge.Count} " +
                                 (remapped > 0 ? $"({remapped} remapped)" : "");
                }
                // Re-parsing after every write attempt, successful or not, lets the next
                // iteration's scheme detection and LegacyOffset see the file as it now is on disk.
                _currentPck = _pckService.ParsePck(_currentPck.FilePath);
            }
        }

        // Full reload — also update metadata for the target PCK
        await LoadPckAsync(_currentPck.FilePath);

        // The remap note appears only when at least one entry needed a new Music ID. The sync hint
        // depends on whether a music.pck path is linked.
        var remapNote = remapped > 0 ? $" ({remapped} Music IDs remapped to avoid conflicts)" : "";
        StatusText = $"✓ Merged {merged} slots from {System.IO.Path.GetFileName(incomingPck.FilePath)}{remapNote}. " +
                     (_musicPckPath != null ? "Sync to update music.pck." : "Link music.pck and Sync when ready.");
    }

    private void UpdateBackupStatus()
    {
        // No loaded PCK, or a manifest with zero replaced and zero added entries, clears the
        // status text.
        if (_currentPck == null)
        {
            BackupStatus = string.Empty;
            return;
        }
        var (reps, adds, sizeBytes) = PckBackupService.GetManifestSummary(_currentPck.FilePath);
        var total = reps + adds;
        if (total == 0)
        {
            BackupStatus = string.Empty;
            return;
        }
        // Below 1 MiB the size is shown in KB with no decimals, otherwise in MB with one decimal.
        // For example, 512,000 bytes gives "500 KB" and 1,572,864 gives "1.5 MB".
        var sizeLabel = sizeBytes < 1024 * 1024 ? $"{sizeBytes / 1024.0:F0} KB" : $"{sizeBytes / (1024.0 * 1024):F1} MB";
        var parts = new List<string>();
        // Zero counts are left out of the text. For example, 2 replaced and 0 added gives "💾 2
        // backed up (2 replaced, 500 KB)".
        if (reps > 0) parts.Add($"{reps} replaced");
        if (adds > 0) parts.Add($"{adds} added");
        BackupStatus = $"💾 {total} backed up ({string.Join(", ", parts)}, {sizeLabel})";
    }

    [RelayCommand]
    private async Task RestoreModsAsync()
    {
        // A loaded PCK is required, because backups are looked up by its file path.
        if (_currentPck == null) return;

        var modifications = PckBackupService.GetRestorableEntries(_currentPck.FilePath);
        if (modifications.Count == 0)
        {
            StatusText = "No backed-up modifications to restore.";
            return;
        }

        // Entries are split by the exact Type strings "replace" and "add". An entry with any other
        // Type is listed and counted in the dialog but falls in neither list.
        var replaces = modifications.Where(m => m.Type == "replace").ToList();
        var adds = modifications.Where(m => m.Type == "add").ToList();

        var dialog = new Window
        {
            Title = "Restore Custom Audio",
            Width = 500, Height = 380,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Background = Brush.Parse("#18181b"), Foreground = Brush.Parse("#e4e4e7")
        };

        string? action = null;

        var modList = new StackPanel { Spacing = 2 };
        var backupSize = modifications.Sum(m => m.AudioSize);
        var sizeLabel = backupSize < 1024 * 1024 ? $"{backupSize / 1024.0:F0} KB" : $"{backupSize / (1024.0 * 1024):F1} MB";

        // At most 10 entries are listed, and the rest are summarized by count. For example, 14
        // entries shows 10 lines plus "... and 4 more".
        foreach (var mod in modifications.Take(10))
        {
            var typeIcon = mod.Type == "add" ? "➕" : "🔄";
            var sizeStr = mod.AudioSize < 1024 * 1024
                ? $"{mod.AudioSize / 1024.0:F0} KB"
                : $"{mod.AudioSize / (1024.0 * 1024):F1} MB";
            modList.Children.Add(new TextBlock
            {
                Text = $"  {typeIcon}  MusicID {mod.MusicId}  —  {mod.SourceFileName}  ({sizeStr})",
                Foreground = Brush.Parse("#a1a1aa"), FontSize = 11, FontFamily = new Avalonia.Media.FontFamily("Consolas, monospace")
            });
        }
        if (modifications.Count > 10)
        {
            modList.Children.Add(new TextBlock
            {
                Text = $"  ... and {modifications.Count - 10} more",
                Foreground = Brush.Parse("#71717a"), FontSize = 11
            });
        }

        var restoreBtn = new Button
        {
            Content = $"🔧  Restore All ({modifications.Count} modifications, {sizeLabel})",
            Background = Brush.Parse("#1e3a5f"), Foreground = Brush.Parse("#60a5fa"),
            Padding = new Avalonia.Thickness(16, 10),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            CornerRadius = new Avalonia.CornerRadius(6)
        };
        restoreBtn.Click += (_, _) => { action = "restore"; dialog.Close(); };

        var cancelBtn = new Button
        {
            Content = "Cancel",
            Background = Brush.Parse("#3f3f46"), Foreground = Brush.Parse("#e4e4e7"),
            Padding = new Avalonia.Thickness(16, 8),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            CornerRadius = new Avalonia.CornerRadius(6)
        };
        cancelBtn.Click += (_, _) => dialog.Close();

        var scroll = new ScrollViewer();
        var panel = new StackPanel { Margin = new Avalonia.Thickness(24, 20), Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = "Restore Custom Audio", FontSize = 16, FontWeight = FontWeight.Bold, Foreground = Brush.Parse("#e4e4e7") });
        panel.Children.Add(new TextBlock
        {
            Text = replaces.Count > 0 && adds.Count > 0
                ? $"Re-inject {replaces.Count} replaced slot(s) and re-add {adds.Count} slot(s) with audio."
                : replaces.Count > 0
                    ? $"Re-inject audio into {replaces.Count} slot(s) that were previously modified."
                    : $"Re-add {adds.Count} slot(s) that were previously added with audio.",
            Foreground = Brush.Parse("#a1a1aa"), TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });
        panel.Children.Add(new Border { Height = 1, Background = Brush.Parse("#3f3f46") });
        panel.Children.Add(modList);
        panel.Children.Add(new Border { Height = 1, Background = Brush.Parse("#3f3f46") });
        panel.Children.Add(restoreBtn);
        panel.Children.Add(cancelBtn);
        scroll.Content = panel;
        dialog.Content = scroll;

        await dialog.ShowDialog(Window);
        // Anything other than the Restore button, including Cancel or closing the window, returns
        // without changes.
        if (action != "restore") return;

        // Perform restoration
        int restoredReplacements = 0, restoredAdditions = 0, failed = 0;

        // First: re-inject replaced slots
        foreach (var mod in replaces)
        {
            // An entry whose backed-up audio cannot be loaded counts as failed.
            var audioData = PckBackupService.LoadBackupAudio(_currentPck.FilePath, mod);
            if (audioData == null) { failed++; continue; }

            // The slot is matched by MusicId in the in-memory PCK. When it is gone, the entry is
            // appended to adds and handled by the second loop, which is why replacements run
            // first.
            var slot = _currentPck.Entries.FirstOrDefault(e => e.MusicId == mod.MusicId);
            if (slot == null)
            {
                // Slot was removed since backup — treat as new add instead
                adds.Add(mod);
                continue;
            }

            StatusText = $"Restoring MusicID {mod.MusicId} ({mod.SourceFileName})...";
            string? err = null;
            // Slot indices come from _currentPck as it was before this loop, since it is not
            // re-parsed between replacements.
            bool ok = await Task.Run(() => _pckService.ReplaceSlotAudio(_currentPck.FilePath, slot.Index, audioData, out err));
            if (ok) restoredReplacements++;
            else failed++;
        }

        // Then: re-add deleted slots
        foreach (var mod in adds)
        {
            var audioData = PckBackupService.LoadBackupAudio(_currentPck.FilePath, mod);
            if (audioData == null) { failed++; continue; }

            // Check if a slot with this FileId still exists (shouldn't for adds, but safety check)
            var scheme = CustomMusicPckService.DetectScheme(_currentPck);
            // The FileId is recomputed from the backed-up Music ID using the current file's scheme
            // and LegacyOffset.
            var fileId = CustomMusicPckService.ComputeFileIdForScheme(mod.MusicId, scheme, _currentPck.LegacyOffset);
            // An entry whose FileId or Music ID is already present is skipped. It counts as
            // neither restored nor failed.
            if (_currentPck.Entries.Any(e => e.FileId == fileId || e.MusicId == mod.MusicId))
                continue; // Already has it

            StatusText = $"Re-adding MusicID {mod.MusicId} ({mod.SourceFileName})...";
            string? err = null;
            bool ok = await Task.Run(() => _pckService.AddSlotWithAudio(_currentPck.FilePath, audioData, mod.MusicId, fileId, out err));
            if (ok)
            {
                restoredAdditions++;
                // Re-parsing after each successful add lets the next entry's existence check and
                // scheme detection see the new slot.
                _currentPck = _pckService.ParsePck(_currentPck.FilePath);
            }
            else failed++;
        }

        // Reload and update state
        await LoadPckAsync(_currentPck.FilePath);
        // Counts are reported separately. For example, 3 re-injected, 1 re-added and 2 failed
        // gives "✓ Restored 4 modifications (3 re-injected, 1 re-added, 2 failed)." Skipped adds
        // appear in no count.
        var failNote = failed > 0 ? $", {failed} failed" : "";
        var syncNote = _musicPckPath != null ? " Sync to update music.pck." : "";
        StatusText = $"✓ Restored {restoredReplacements + restoredAdditions} modifications " +
                     $"({restoredReplacements} re-injected, {restoredAdditions} re-added{failNote}).{syncNote}";
    }

    [RelayCommand]
    private async Task CopyJsfbEntryAsync()
    {
        // Nothing is copied without a selected slot, because its Music ID becomes index_id.
        if (SelectedSlot == null) return;

        // Blank or whitespace-only name and track fields fall back to fixed placeholder text.
        var name = string.IsNullOrWhiteSpace(JsfbSuperstarName) ? "Custom Artist" : JsfbSuperstarName;
        var track = string.IsNullOrWhiteSpace(JsfbTrackName) ? "Custom Track" : JsfbTrackName;
        var cueStr = JsfbMusicCue;
        // TryParse uses the current culture and leaves cueVal at 0 when parsing fails. The output
        // always uses the invariant culture with one decimal, so "abc" becomes 0.0.
        float.TryParse(cueStr, out var cueVal);

        // The $$ raw string keeps single braces as literal JSON and interpolates only inside
        // double braces. Name and track pass through EscapeJson, while type, extras and
        // force_unlock are fixed values.
        var jsonEntry = $$"""
                {
                  "index_id": {{SelectedSlot.MusicId}},
                  "superstar_name": "{{EscapeJson(name)}}",
                  "track_name": "{{EscapeJson(track)}}",
                  "type": 4,
                  "music_cue": {{cueVal.ToString("F1", CultureInfo.InvariantCulture)}},
                  "extras": {
                    "unk_2": 1
                  },
                  "force_unlock": 1
                }
            """;
        try
        {
            // Without a top level or clipboard, nothing is copied and the status is left
            // unchanged. Exceptions from SetTextAsync are reported in the status instead.
            var clipboard = TopLevel.GetTopLevel(Window)?.Clipboard;
            if (clipboard != null)
            {
                await clipboard.SetTextAsync(jsonEntry);
                StatusText = $"Copied JSFB entry for MusicID {SelectedSlot.MusicId} to clipboard";
            }
        }
        catch (Exception ex)
        {
            StatusText = $"Failed to copy: {ex.Message}";
        }
    }
}
