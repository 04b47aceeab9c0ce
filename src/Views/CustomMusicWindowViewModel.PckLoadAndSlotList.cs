using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using LibVLCSharp.Shared;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NAudio.Wave;
using SoundFactory.Services;

namespace SoundFactory.Views
{
    /// <summary>
    /// ViewModel for CustomMusicWindow.
    /// MVVM-compliant functionality for managing Custom_Music.pck files.
    /// </summary>
    public partial class CustomMusicWindowViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// The order matters here. The naming data and the music.pck mapping must be loaded before
        /// ResolveSlotNames, which reads both. _allSortedSlots must be rebuilt before
        /// ApplySlotFilter. If parsing fails, _currentPck is left null, and the other commands
        /// return early.
        /// </summary>
        private async Task LoadPckAsync(string path)
        {
            StatusText = "Loading PCK...";

            var loadStopwatch = System.Diagnostics.Stopwatch.StartNew();

            // Parse the PCK file off the UI thread (can be slow for large files)
            await Task.Run(() => _currentPck = _pckService.ParsePck(path));

            if (_currentPck == null)
            {
                StatusText = "Failed to parse PCK file. Make sure it's a valid AKPK format.";
                return;
            }

            // Load naming data if not already loaded (off the UI thread)
            if (!_musicList.IsLoaded)
            {
                await Task.Run(() => LoadNamingDataForDirectory(path));
            }

            // Auto-load music.pck from same directory
            var dir = Path.GetDirectoryName(path);
            bool musicPckLinked = false;
            // music.pck is linked automatically only if none is linked yet, and only if it parses.
            // Otherwise an already linked music.pck is kept, and only watching is restarted for
            // this directory.
            if (string.IsNullOrEmpty(_musicPckPath) && !string.IsNullOrEmpty(dir))
            {
                var musicPckCandidate = Path.Combine(dir, "music.pck");
                if (File.Exists(musicPckCandidate))
                {
                    var musicPckInfo = await Task.Run(() => _bankExtender.ParseMusicPck(musicPckCandidate));
                    if (musicPckInfo != null)
                    {
                        _musicPckPath = musicPckCandidate;

                        // Detect game profile
                        var detProfile = await Task.Run(() => MusicBankExtenderService.DetectGameProfile(musicPckCandidate));
                        _bankExtender.SetProfile(detProfile);
                        // A game name that is already set is never overwritten by the detected
                        // profile.
                        if (string.IsNullOrEmpty(_gameName) && !string.IsNullOrEmpty(detProfile.GameId))
                        {
                            _gameName = detProfile.GameId;
                        }

                        // Load MusicBank mapping off the UI thread to prevent freezing
                        if (_fileIdToIndex.Count == 0)
                        {
                            // The mapping is scanned only while it is empty, so reloading a
                            // package does not rescan music.pck.
                            await LoadMusicMappingAsync(musicPckCandidate);
                        }

                        StartWatching(dir);
                        musicPckLinked = true;
                    }
                }
            }
            else if (!string.IsNullOrEmpty(_musicPckPath) && dir != null)
            {
                StartWatching(dir);
                musicPckLinked = true;
            }

            // Resolve slot names off the UI thread to prevent freezing with large PCKs
            await Task.Run(() => ResolveSlotNames(_currentPck));

            // Update UI state
            SlotCount = _currentPck.SlotCount;
            MusicIdRange = $"{_currentPck.FirstMusicId} - {_currentPck.LastMusicId}";
            LoadedFileName = Path.GetFileName(path);
            OnPropertyChanged(nameof(HasPckLoaded));

            // Track as registered for sync
            if (!_registeredPckPaths.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                // Paths are compared case-insensitively, so the same file is registered once.
                _registeredPckPaths.Add(path);
            }

            // Cache the full sorted list for search filtering
            _allSortedSlots = await Task.Run(() =>
                _currentPck.Entries.OrderBy(e => e.MusicId).ToList());

            // The music.pck status is refreshed only when it was linked or kept in this call.
            if (musicPckLinked)
            {
                UpdateMusicPckStatus();
            }

            // Populate observable collection
            ApplySlotFilter();
            UpdateBackupStatus();

            // Update library stats
            RefreshLibraryStats();

            PckBrowserSubtitle = Path.GetFileName(_currentPck.FilePath);

            var filledCount = _currentPck.Entries.Count(e => !e.IsPlaceholder);
            var namedCount = _currentPck.Entries.Count(e => !string.IsNullOrEmpty(e.Name));
            var namedSuffix = namedCount > 0 ? $", {namedCount} named" : "";

            // Show detected encoding scheme
            var detScheme = CustomMusicPckService.DetectScheme(_currentPck);
            // Any scheme other than Legacy or Mixed is shown as FNV.
            var schemeSuffix = detScheme switch
            {
                CustomMusicPckService.FileIdScheme.Legacy => " [Legacy]",
                CustomMusicPckService.FileIdScheme.Mixed => " [Mixed]",
                _ => " [FNV]"
            };

            loadStopwatch.Stop();
            StatusText = $"Loaded {SlotCount} slots ({filledCount} with audio{namedSuffix}){schemeSuffix}";
        }


        /// <summary>
        /// Load naming data (_Text.pck / _Event.pck) from the same directory as the given file.
        /// </summary>
        private void LoadNamingDataForDirectory(string pckPath)
        {
            // Failures are swallowed. _musicList then stays unloaded, and ResolveSlotNames skips
            // it through IsLoaded.
            try
            {
                if (!_musicList.IsLoaded)
                {
                    _musicList.TryLoadFromPckDirectory(pckPath);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Load FileID → index mapping from music.pck bank manifest.
        /// Runs the (potentially slow) scan on a background thread.
        /// </summary>
        private async Task LoadMusicMappingAsync(string musicPckPath)
        {
            try
            {
                await Task.Run(() =>
                {
                    var bankParser = new MusicBankParser();
                    var musicMapping = bankParser.Parse(musicPckPath, false);
                    // Clear runs only after Parse returns. If parsing throws, the earlier mapping
                    // is kept, and the catch below leaves the slots unresolved instead of failing
                    // the load.
                    _fileIdToIndex.Clear();
                    foreach (var (musicId, mapping) in musicMapping)
                    {
                        // Zero FileIDs are skipped. TryAdd keeps the first MusicId seen, so a
                        // FileID shared by several entries maps to the earliest one. A loop file
                        // equal to its play file is added once.
                        if (mapping.PlayFileId != 0)
                            _fileIdToIndex.TryAdd(mapping.PlayFileId, musicId);
                        if (mapping.LoopFileId != 0 && mapping.LoopFileId != mapping.PlayFileId)
                            _fileIdToIndex.TryAdd(mapping.LoopFileId, musicId);
                    }

                    // Merge _BNK.pck PCK order into the mapping.
                    _musicList.MergeBnkMappings(_fileIdToIndex);
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Resolve slot names using reversed MusicBank mapping for reliable matching.
        /// </summary>
        private void ResolveSlotNames(CustomMusicPck pck)
        {
            foreach (var slot in pck.Entries)
            {
                // Placeholders always lose their name and resolved flag. A slot with audio but no
                // name from any source keeps whatever Name it already had.
                if (slot.IsPlaceholder)
                {
                    slot.Name = string.Empty;
                    slot.IsResolved = false;
                    continue;
                }

                var musicId = slot.MusicId;
                bool resolved = false;

                // Bulk maps (from music.pck or _BNK.pck) map FileID → index.
                if (_fileIdToIndex.TryGetValue(slot.FileId, out var realId))
                {
                    musicId = realId;
                    resolved = true;
                }
                // For Legacy format (ExternalStateID), try decoding as MusicID
                else if (CustomMusicPckService.IsLegacyFileId(slot.FileId))
                {
                    // A negative result means the legacy FileID could not be decoded, so the slot
                    // stays unresolved with its stored MusicId.
                    var legacyMusicId = CustomMusicPckService.FileIdToMusicId(slot.FileId, pck.LegacyOffset);
                    if (legacyMusicId >= 0)
                    {
                        musicId = legacyMusicId;
                        resolved = true;
                    }
                }

                // Update MusicId BEFORE name resolution so index-based lookup (below)
                // can map contiguous slots via their corrected display IDs.
                slot.MusicId = musicId;
                slot.IsResolved = resolved;

                // Name resolution: MusicList first (index-based), then database
                if (_musicList.IsLoaded)
                {
                    // Stamp superstar/track info on the slot from MusicList
                    var mle = _musicList.GetByIndex(musicId);
                    // Superstar and track are stamped even when the display name is empty. In that
                    // case the lookup falls through to the sound database.
                    if (mle != null)
                    {
                        slot.SuperstarName = mle.SuperstarName ?? string.Empty;
                        slot.TrackName = mle.TrackName ?? string.Empty;
                        var mlName = _musicList.GetDisplayName(musicId);
                        if (!string.IsNullOrEmpty(mlName))
                        {
                            slot.Name = mlName;
                            continue;
                        }
                    }
                }

                if (_soundDatabase.IsLoaded)
                {
                    var resolvedName = _soundDatabase.GetName(slot.FileId);
                    if (!string.IsNullOrEmpty(resolvedName))
                    {
                        slot.Name = resolvedName;
                    }
                    else
                    {
                        var music = _soundDatabase.GetMusicInfo(slot.FileId);
                        if (music != null)
                        {
                            // This is the last resort when the database knows the music but has no
                            // name for it.
                            slot.Name = $"Music_{music.IndexId}";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called from the View when search text changes.
        /// </summary>
        public void OnSlotSearchChanged(string searchText)
        {
            // Null search text becomes empty, which shows every slot.
            _slotSearchText = searchText?.Trim() ?? "";

            // Scale debounce delay with collection size — large PCKs need more breathing room
            var debounceDelay = _allSortedSlots.Count > 50_000 ? 300 : 150;
            _slotSearchDebounce?.Dispose();
            // Each keystroke disposes the pending timer, so only the last change within the delay
            // fires. Timeout.Infinite makes it one-shot. The callback runs on a pool thread, so
            // the filter is posted to the UI thread.
            _slotSearchDebounce = new Timer(_ =>
            {
                Dispatcher.UIThread.Post(ApplySlotFilter);
            }, null, debounceDelay, Timeout.Infinite);
        }

        private void ApplySlotFilter()
        {
            if (_currentPck == null) return;

            var selectedEntry = SelectedSlot;

            IEnumerable<MusicSlotEntry> filtered = _allSortedSlots;
            if (!string.IsNullOrEmpty(_slotSearchText))
            {
                var search = _slotSearchText;
                if (int.TryParse(search, out var numericSearch))
                {
                    // Use parallel filtering for large collections
                    if (_allSortedSlots.Count > 10_000)
                    {
                        // AsParallel does not keep the source order, so the parallel branches sort
                        // by MusicId again. The sequential branches keep the order of
                        // _allSortedSlots as they are.
                        filtered = _allSortedSlots.AsParallel()
                            .Where(s =>
                                s.MusicId == numericSearch || (int)s.FileId == numericSearch ||
                                s.MusicId.ToString().Contains(search) ||
                                s.FileId.ToString().Contains(search))
                            .OrderBy(s => s.MusicId);
                    }
                    else
                    {
                        filtered = _allSortedSlots.Where(s =>
                            s.MusicId.ToString().Contains(search) ||
                            s.FileId.ToString().Contains(search));
                    }
                }
                else
                {
                    // Even in a text search, IDs are still matched by substring, so text that also
                    // appears in an ID still finds the slot.
                    var searchLower = search.ToLowerInvariant();

                    // Use parallel filtering for large collections
                    if (_allSortedSlots.Count > 10_000)
                    {
                        filtered = _allSortedSlots.AsParallel()
                            .Where(s =>
                                s.DisplayName?.Contains(searchLower, StringComparison.OrdinalIgnoreCase) == true ||
                                s.MusicId.ToString().Contains(search) ||
                                s.FileId.ToString().Contains(search))
                            .OrderBy(s => s.MusicId);
                    }
                    else
                    {
                        filtered = _allSortedSlots.Where(s =>
                            s.DisplayName?.Contains(searchLower, StringComparison.OrdinalIgnoreCase) == true ||
                            s.MusicId.ToString().Contains(search) ||
                            s.FileId.ToString().Contains(search));
                    }
                }
            }

            // The result is built once, and the collection is replaced in one step, not item by
            // item.
            var list = filtered.ToList();
            Slots.Replace(list);

            SlotFilterStatus = string.IsNullOrEmpty(_slotSearchText)
                ? ""
                : $"Showing {list.Count:N0} of {_allSortedSlots.Count:N0}";

            // Re-select if the previously selected item is still visible
            if (selectedEntry != null)
            {
                // Selection is matched by Index, not by reference. It becomes null when the slot
                // is filtered out.
                SelectedSlot = Slots.FirstOrDefault(s => s.Index == selectedEntry.Index);
            }

            // Notify the View that the slot list has been rebuilt, so it can
            // restart its virtualization timer against the new collection.
            SlotListRefreshed?.Invoke();
        }

        public event Action? SlotListRefreshed;

        /// <summary>
        /// Refresh the UI from the current PCK entries WITHOUT re-parsing the file.
        /// Used after in-place patches to update display names/counts instantly.
        /// </summary>
        private void RefreshSlotDisplay()
        {
            if (_currentPck == null) return;

            var selectedEntry = SelectedSlot;

            // Rebuild the sorted cache from the already-modified entries
            _allSortedSlots = _currentPck.Entries.OrderBy(e => e.MusicId).ToList();

            ApplySlotFilter();

            // Re-select if possible
            if (selectedEntry != null)
            {
                SelectedSlot = Slots.FirstOrDefault(s => s.Index == selectedEntry.Index);
            }
        }

        /// <summary>
        /// Update a single slot's metadata after an in-place WEM patch.
        /// No need to re-parse or rebuild the cache — just update the affected entry.
        /// </summary>
        private void PatchSlotInPlace(int slotIndex, int newFileSize)
        {
            if (_currentPck == null) return;
            // slotIndex is both the position in Entries and the value matched against Index in the
            // display list. Out-of-range values are ignored.
            if (slotIndex < 0 || slotIndex >= _currentPck.Entries.Count) return;

            var entry = _currentPck.Entries[slotIndex];
            // The cached sorted list holds the same entry objects, so it sees the new size without
            // a rebuild. MusicId is not touched, so the sort order stays valid.
            entry.FileSize = (uint)newFileSize;
            // Anything under 2000 bytes counts as a placeholder. For example, a 1500-byte patch
            // turns the slot back into a placeholder.
            entry.IsPlaceholder = entry.FileSize < 2000u;

            // Find this entry in the display list and trigger a UI refresh for just this item
            var displayEntry = Slots.FirstOrDefault(s => s.Index == slotIndex);
            if (displayEntry != null)
            {
                // Force Avalonia to re-render this item: putting the same entry back in the
                // collection redraws nothing, so the entry tells its row that it changed.
                var idx = Slots.IndexOf(displayEntry);
                if (idx >= 0)
                {
                    entry.RaiseAllChanged();
                    // If the patched slot is not in the filtered view, the selection is left
                    // unchanged.
                    SelectedSlot = entry;  // Keep selection on the patched entry
                }
            }
        }

        /// <summary>
        /// Fast codec detection for the current pck. Opens the file directly,
        /// grabs a few slot offsets, and decodes their WEM headers — that's
        /// a few KB of IO for the whole check.
        /// </summary>
        private string? DetectCurrentPckCodec()
        {
            if (_currentPck == null || _currentPck.Entries.Count == 0) return null;
            if (string.IsNullOrEmpty(_currentPck.FilePath) || !File.Exists(_currentPck.FilePath))
                return null;

            // Prefer non-placeholder slots — they directly tell us the pck's codec.
            // Otherwise fall back to any slot large enough to hold a WEM header.
            var nonPlaceholderEntries = _currentPck.Entries
                .Where(e => !e.IsPlaceholder && e.FileSize >= 44)
                .Take(8)
                .ToList();

            // If no slot has audio, any slot large enough for a header is sampled, up to 8.
            var existingOffsetEntries = nonPlaceholderEntries.Count > 0
                ? nonPlaceholderEntries
                : _currentPck.Entries
                    .Where(e => e.FileSize >= 44)
                    .Take(8)
                    .ToList();
            if (existingOffsetEntries.Count == 0) return null;

            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            try
            {
                using var fs = new FileStream(_currentPck.FilePath, FileMode.Open, FileAccess.Read,
                    FileShare.Read, 4096);

                var buf = new byte[256];
                foreach (var slot in existingOffsetEntries)
                {
                    var offset = (long)slot.ByteOffset;
                    // Offset 0 is skipped, as is any slot whose 44-byte header would run past the
                    // end of the file.
                    if (offset <= 0 || offset + 44 > fs.Length) continue;
                    fs.Seek(offset, SeekOrigin.Begin);
                    // At most 256 bytes are read, and never more than the slot's own size.
                    var want = (int)Math.Min(buf.Length, slot.FileSize);
                    var got = fs.Read(buf, 0, want);
                    if (got < 44) continue;

                    var detected = WwisePckService.DetectCodecFromWemBytes(buf, got);
                    if (string.IsNullOrEmpty(detected)) continue;

                    counts.TryGetValue(detected, out var c);
                    counts[detected] = c + 1;
                }
            }
            catch (Exception)
            {
                // Any IO error means no detection, not a partial count.
                return null;
            }

            if (counts.Count == 0) return null;
            // This is a majority vote. For example, 5 Opus and 3 Vorbis headers give Opus. Ties go
            // to whichever codec enumerates first.
            return counts.OrderByDescending(kv => kv.Value).First().Key;
        }

        [RelayCommand]
        private async Task CreateNewPckAsync()
        {
            // First get user input: scheme + slot count + starting MusicId
            var dialog = new CreatePckDialog();
            var result = await dialog.ShowDialog<CreatePckResult?>(Window);
            if (result == null) return;

            // Get save location
            var storageProvider = Window.StorageProvider;
            var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save New Custom_Music.pck",
                SuggestedFileName = "Custom_Music.pck",
                DefaultExtension = "pck",
                FileTypeChoices = new[]
                {
                    new FilePickerFileType("PCK Files") { Patterns = new[] { "*.pck" } }
                }
            });

            if (file == null) return;

            var path = file.Path.LocalPath;

            var schemeName = result.Scheme == CustomMusicPckService.FileIdScheme.Fnv ? "FNV" : "Legacy";
            var codecName = result.PlaceholderCodec == CustomMusicPckService.PlaceholderCodec.Opus ? "Opus" : "Vorbis";
            // The range shown is inclusive. For example, a start of 1000 with 500 slots gives
            // MusicID 1000–1499.
            StatusText = $"Creating {schemeName} {codecName} PCK with {result.SlotCount} slots (MusicID {result.StartMusicId}–{result.StartMusicId + result.SlotCount - 1})...";

            string? error = null;
            bool success = await Task.Run(() =>
                _pckService.CreateNewPck(path, result.SlotCount, result.StartMusicId, out error,
                    result.Scheme, CustomMusicPckService.MAGIC_OFFSET, result.PlaceholderCodec)
            );
            if (success)
            {
                // Register the new Custom_Music.pck with the bake folder's .bnk.pck
                // registry so the game engine loads it.
                var bakePath = AppSettingsService.Current.BakeFolderPath;
                // Without a bake folder the package is only created, not registered.
                if (!string.IsNullOrEmpty(bakePath))
                {
                    var pckFileName = Path.GetFileName(path);
                    await System.Threading.Tasks.Task.Run(() =>
                        _bnkPckData.EnsureRegistered(bakePath, pckFileName, 3));
                }

                // Reloading makes the new package current and links music.pck if it sits
                // alongside. The status set afterwards replaces the load summary.
                await LoadPckAsync(path);
                StatusText = $"Created {Path.GetFileName(path)} ({result.SlotCount} slots). " +
                    (_musicPckPath != null ? "Hit Sync to update music.pck." : "Place next to music.pck and hit Sync.");
            }
            else
            {
                StatusText = "Failed to create PCK: " + error;
            }
        }

        [RelayCommand]
        private async Task AddSlotsAsync()
        {
            if (_currentPck == null) return;

            var dialog = new AddSlotsDialog(_currentPck.SlotCount);
            var result = await dialog.ShowDialog<int?>(Window);
            // Cancelling the dialog or entering zero or fewer slots does nothing.
            if (result == null || result <= 0) return;

            var additionalSlots = result.Value;
            StatusText = $"Adding {additionalSlots} slots...";

            string? error = null;
            bool success = await Task.Run(() =>
                _pckService.ExtendPck(_currentPck.FilePath, additionalSlots, out error)
            );

            if (success)
            {
                StatusText = $"Added {additionalSlots} slots. Reloading...";
                // The extended file is re-parsed, so _currentPck is replaced by a fresh instance.
                await LoadPckAsync(_currentPck.FilePath);
                StatusText = $"Added {additionalSlots} slots. " +
                (_musicPckPath != null ? "Hit Sync to update music.pck." : "Link music.pck and Sync when ready.");
            }
            else
            {
                StatusText = "Failed to extend PCK: " + error;
            }
        }
    }
}
