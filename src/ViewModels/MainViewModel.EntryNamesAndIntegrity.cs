using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using SoundFactory.Models;
using SoundFactory.Services;

namespace SoundFactory.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Builds SoundEntry objects from a PckFileInfo, applying all name/codec/bake
    /// resolution logic used by both single-file and multi-file load paths.
    /// Each entry gets <see cref="SoundEntry.SourceFilePath"/> set to <paramref name="pckPath"/>.
    /// </summary>
    private List<SoundEntry> BuildEntriesFromPckInfo(PckFileInfo pckInfo, string pckPath)
    {
        // The context holds the current lookup objects. Entries built before index or label data
        // loads are corrected later by the refresh and the integrity sweep.
        var ctx = new SoundEntryBuilder.Context
        {
            MusicList = _musicList,
            SoundDatabase = _soundDatabase,
            LabelOverrides = _labelOverrides,
            BankConfig = _bankConfig,
            FileIdToIndex = _gameCache.FileIdToIndex,
            FileIdToEventName = _gameCache.FileIdToEventName,
        };
        var entries = SoundEntryBuilder.Build(pckInfo, pckPath, ctx);

        // Subscribe for PropertyChanged forwarding
        foreach (var entry in entries)
            entry.PropertyChanged += OnSoundEntryPropertyChanged;

        // Every returned entry is already subscribed to OnSoundEntryPropertyChanged.
        return entries;
    }

    /// <summary>
    /// Re-resolves labels and IndexIds for all currently loaded sounds using
    /// the latest label overrides and index data. Fast in-memory refresh that
    /// updates the UI immediately. This is needed because PCKs may already be
    /// loaded before the game is detected and before label overrides are loaded.
    /// </summary>
    private void RefreshCurrentEntriesFromIndex()
    {
        if (Sounds.Count == 0 || string.IsNullOrEmpty(CurrentFilePath))
            return;

        // We need either label overrides or index data to make this worthwhile
        if (_fileIdToIndex.Count == 0 && _fileIdToEventName.Count == 0)
            return;

        var pckFileName = Path.GetFileName(CurrentFilePath).ToLowerInvariant();
        // The file name is lowercased, so "Custom_Music.pck" counts as music by substring match.
        bool isMusicFile = pckFileName.Contains("music") || pckFileName.Contains("custom");
        string? bfCategory = _bankConfig.IsLoaded
            ? _bankConfig.GetCategory(Path.GetFileName(CurrentFilePath)) : null;
        bool bakeConfigured = !string.IsNullOrEmpty(AppSettingsService.Current.BakeFolderPath);

        int updated = 0;
        foreach (var entry in Sounds)
        {
            bool refreshed = false;

            // Update IndexId from index data
            if (!entry.IsIndexResolved || entry.IndexId == 0)
            {
                if (_fileIdToIndex.TryGetValue(entry.FileId, out int idx) && idx > 0)
                {
                    entry.IndexId = idx;
                    entry.IsIndexResolved = true;
                    entry.RefreshIndexId();
                    refreshed = true;
                }
            }

            // Only re-resolve names for entries that don't have a "real" name yet
            // (i.e., they use the fallback "Sound NNNN" or "Music ID NNNN" pattern).
            // Entries with real names (from bnk event names, hashlist, etc.) are left alone.
            if (!refreshed && !entry.Name.StartsWith("Sound ") && !entry.Name.StartsWith("Music ID "))
                continue;

            string? betterName = null;
            // Half-open range: 1080000000 is included, 1580000000 is not.
            bool isInCustomRange = entry.FileId >= CustomMusicPckService.FILEID_BASE && entry.FileId < 1580000000;
            if (entry.IsIndexResolved)
                betterName = _labelOverrides.GetLabel(entry.IndexId);
            if (betterName == null)
                betterName = _labelOverrides.GetLabelByFileId(entry.FileId);
            // Custom-range entries get music-list names only when a bake folder is configured.
            bool skipMusicList = isInCustomRange && !bakeConfigured;
            if (betterName == null && entry.IsIndexResolved && isMusicFile && !skipMusicList
                && _musicList.IsLoaded)
            {
                string? musicName = _musicList.GetDisplayName(entry.IndexId);
                if (!string.IsNullOrWhiteSpace(musicName))
                    betterName = musicName;
            }
            if (betterName == null
                && _fileIdToEventName.TryGetValue(entry.FileId, out var evtRefreshName))
                betterName = evtRefreshName;
            if (betterName == null && _soundDatabase.IsLoaded)
            {
                var dbName = _soundDatabase.GetName(entry.FileId);
                if (!string.IsNullOrWhiteSpace(dbName))
                    betterName = dbName;
            }
            // Without a bank category the result is "Music ID 42" for IndexId 42, which still
            // matches the fallback prefix, so later passes retry it. A category yields a name that
            // no longer matches, and later passes leave it alone.
            if (betterName == null && entry.IsIndexResolved && isMusicFile)
                betterName = bfCategory != null ? $"{bfCategory} ID {entry.IndexId}" : $"Music ID {entry.IndexId}";

            // Blank or unchanged names are not applied, so updated counts only real renames.
            if (!string.IsNullOrWhiteSpace(betterName) && betterName != entry.Name)
            {
                entry.Name = betterName;
                entry.RefreshName();
                updated++;
            }
        }

        // Status text is rewritten only when at least one name changed. "Named" uses the same
        // fallback prefixes as above.
        if (updated > 0)
        {
            int named = Sounds.Count(e => !e.Name.StartsWith("Sound ") && !e.Name.StartsWith("Music ID "));
            StatusText = $"Loaded {Sounds.Count} sound(s) from {CurrentFileName} • {named} named";
        }
    }

    /// <summary>
    /// Integrity sweep: re-resolves indexes, names, and codec info for any entry that
    /// still has a fallback name or missing metadata. Runs after background index
    /// parsing to catch sounds that were created before indexes were available.
    /// </summary>
    private void RunIntegritySweep()
    {
        if (string.IsNullOrEmpty(CurrentFilePath))
            return;

        var entries = Sounds;
        if (entries == null || entries.Count == 0)
            return;

        // For small collections, sweep synchronously in one pass.
        // For large collections, spread the work across batches to avoid freezing the UI.
        if (entries.Count <= 500)
        {
            // Up to 500 entries are swept synchronously on the calling thread.
            RunIntegritySweepBatch(entries, 0, entries.Count);
        }
        else
        {
            // Not awaited, so this method returns before later batches run. The status text is set
            // after the last batch.
            _ = RunIntegritySweepAsync(entries);
        }
    }

    /// <summary>
    /// Batched integrity sweep — processes entries in chunks of 500 with short async
    /// yields between batches. Used when the entry count makes a synchronous sweep risky.
    /// </summary>
    private async Task RunIntegritySweepAsync(ObservableCollection<SoundEntry> entries)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        int totalFixed = 0;
        // The count is read once. For 1,234 entries the batches are [0,500), [500,1000) and
        // [1000,1234), with a short delay after each of the first two.
        int count = entries.Count;

        const int batchSize = 500;
        for (int start = 0; start < count; start += batchSize)
        {
            int end = Math.Min(start + batchSize, count);
            int fixed_ = RunIntegritySweepBatch(entries, start, end);
            totalFixed += fixed_;

            // Yield between batches so the UI stays responsive
            if (end < count)
                await Task.Delay(1);
        }

        sw.Stop();

        if (totalFixed > 0)
        {
            int named = entries.Count(e => !e.Name.StartsWith("Sound ") && !e.Name.StartsWith("Music ID "));
            StatusText = $"Loaded {entries.Count} sound(s) from {CurrentFileName} • {named} named";
        }
    }

    /// <summary>
    /// Processes a batch of entries [start, end) for integrity sweep.
    /// Returns the number of entries that were corrected.
    /// </summary>
    private int RunIntegritySweepBatch(ObservableCollection<SoundEntry> entries, int start, int end)
    {
        // Returns before the codec step too, so missing codec data is not filled while both maps
        // are empty.
        if (_fileIdToIndex.Count == 0 && _fileIdToEventName.Count == 0)
            return 0;

        var pckFileName = !string.IsNullOrEmpty(CurrentFilePath)
            ? Path.GetFileName(CurrentFilePath).ToLowerInvariant() : "";
        bool isMusicFile = pckFileName.Contains("music") || pckFileName.Contains("custom");
        string? bfCategory = _bankConfig.IsLoaded
            ? _bankConfig.GetCategory(Path.GetFileName(CurrentFilePath ?? "")) : null;
        bool bakeConfigured = !string.IsNullOrEmpty(AppSettingsService.Current.BakeFolderPath);

        PckFileInfo? pckInfo = null;
        if (!string.IsNullOrEmpty(CurrentFilePath))
            _indexedPckData.TryGetValue(CurrentFilePath, out pckInfo);

        bool multiFile = IsMultiFileMode;

        int fixedCount = 0;
        // Clamped to the current count, so a collection that shrank between batches stops early
        // instead of indexing past its end.
        int limit = Math.Min(end, entries.Count);
        for (int i = start; i < limit; i++)
        {
            var entry = entries[i];

            // Re-resolve unresolved IndexIds
            if (entry.IndexId == 0 || !entry.IsIndexResolved)
            {
                if (_fileIdToIndex.TryGetValue(entry.FileId, out int idx) && idx > 0)
                {
                    entry.IndexId = idx;
                    entry.IsIndexResolved = true;
                    entry.RefreshIndexId();
                    fixedCount++;
                }
            }

            // Re-resolve fallback names
            if (entry.Name.StartsWith("Sound ") || entry.Name.StartsWith("Music ID "))
            {
                string? betterName = null;

                bool effectiveIsMusicFile = isMusicFile;
                // In multi-file mode the music check uses the entry's own source PCK name, not the
                // current file.
                if (multiFile && !string.IsNullOrEmpty(entry.SourceFilePath))
                {
                    var entryPckName = Path.GetFileName(entry.SourceFilePath).ToLowerInvariant();
                    effectiveIsMusicFile = entryPckName.Contains("music") || entryPckName.Contains("custom");
                }

                if (entry.IsIndexResolved)
                    betterName = _labelOverrides.GetLabel(entry.IndexId);
                if (betterName == null)
                    betterName = _labelOverrides.GetLabelByFileId(entry.FileId);
                bool isInCustomRange = entry.FileId >= CustomMusicPckService.FILEID_BASE && entry.FileId < 1580000000;
                bool skipMusicList = isInCustomRange && !bakeConfigured;
                if (betterName == null && entry.IsIndexResolved && effectiveIsMusicFile && !skipMusicList
                    && _musicList.IsLoaded)
                    betterName = _musicList.GetDisplayName(entry.IndexId);
                if (betterName == null
                    && _fileIdToEventName.TryGetValue(entry.FileId, out var evtName))
                    betterName = evtName;
                if (betterName == null && _soundDatabase.IsLoaded)
                    betterName = _soundDatabase.GetName(entry.FileId);
                if (betterName == null && entry.IsIndexResolved && effectiveIsMusicFile)
                    betterName = bfCategory != null ? $"{bfCategory} ID {entry.IndexId}" : $"Music ID {entry.IndexId}";

                if (!string.IsNullOrWhiteSpace(betterName) && betterName != entry.Name)
                {
                    entry.Name = betterName;
                    entry.RefreshName();
                    fixedCount++;
                }
            }

            // Re-resolve missing codec/SampleRate from embedded file data
            if (string.IsNullOrEmpty(entry.Codec))
            {
                // Codec is filled only when empty and only from the PCK data already indexed for
                // this entry.
                PckFileInfo? entryPckInfo = pckInfo;
                // TryGetValue sets entryPckInfo to null when the path is missing, so the current
                // file's data is not used as a fallback.
                if (multiFile && !string.IsNullOrEmpty(entry.SourceFilePath))
                    _indexedPckData.TryGetValue(entry.SourceFilePath, out entryPckInfo);

                if (entryPckInfo != null)
                {
                    var embedded = entryPckInfo.EmbeddedFiles.FirstOrDefault(e => e.FileId == entry.FileId);
                    // Only a positive sample rate is copied. The first embedded file with a
                    // matching FileId is used.
                    if (embedded != null && embedded.SampleRate > 0)
                    {
                        entry.SampleRate = embedded.SampleRate;
                        entry.Channels = embedded.Channels;
                        entry.Codec = embedded.Codec;
                        fixedCount++;
                    }
                }
            }
        }

        return fixedCount;
    }

    /// <summary>
    /// Ensures music.pck.bnk is parsed for Layer1→FileID mapping when a game is selected.
    /// This provides human-readable labels even without music_list.json.
    /// music_list.json takes priority if already loaded (it has track names).
    /// </summary>
    private async Task EnsureGameMusicBnkParsed()
    {
        if (SelectedGame == null) return;

        var musicPck = SelectedGame.PckFiles.FirstOrDefault(f =>
            f.FileName.Equals("music.pck", StringComparison.OrdinalIgnoreCase));

        // Skip only when this same music.pck was handled before and produced index data.
        if (musicPck != null && _lastParsedMusicPckPath == musicPck.FullPath && _fileIdToIndex.Count > 0)
            return;

        // Always ensure music library is loaded for label lookups — not just music.pck.
        if (!_musicList.IsLoaded)
        {
            // Preloaded libraries are keyed by the same normalized name that discovery uses.
            var gameNameKey = NormalizeGameName(SelectedGame.Name);

            // INSTANT: check preloaded per-game library data.
            // This avoids re-parsing the library on every game switch.
            if (_preloadedLibraries.TryGetValue(gameNameKey, out var preloaded))
            {
                _musicList.LoadFromPreloaded(preloaded, gameNameKey);
            }
            else
            {
                // Not in preloaded cache — run discovery
                await TryAutoLoadMusicListAsync();
            }

            // FALLBACK: if the music library still isn't loaded, try the directory of any game PCK
            if (!_musicList.IsLoaded)
            {
                var anyPck = SelectedGame.PckFiles.FirstOrDefault()?.FullPath;
                if (!string.IsNullOrEmpty(anyPck))
                {
                    // Runs on a worker thread so directory probing does not block the UI.
                    await Task.Run(() => _musicList.TryLoadFromPckDirectory(anyPck));
                }
            }
        }

        // The bank is parsed only while the index map is empty. Otherwise only music-library
        // mappings are merged, and TryAdd keeps any IndexId already present.
        if (musicPck != null && _fileIdToIndex.Count == 0)
        {
            // Parse music.pck.bnk for Layer1 → FileID mappings
            try
            {
                StatusText = $"Parsing music.pck for event mappings...";
                await Task.Run(() =>
                {
                    var parser = new MusicBankParser();
                    var events = parser.Parse(musicPck.FullPath, false);
                    if (events.Count > 0)
                    {
                        var bnkMap = parser.GetFileIdToIndexMap();
                        // The map was empty when this branch was entered, so the indexer only adds
                        // keys.
                        foreach (var (k, v) in bnkMap)
                            _fileIdToIndex[k] = v;
                        _musicList.MergeBnkMappings(bnkMap);
                    }
                });
            }
            catch (Exception)
            {
            }
        }
        else if (_musicList.FileIdToIndex.Count > 0)
        {
            // music_list.json has recovered the Layer1→FileID mapping!
            // Use it as our primary labeling source for music files.
            foreach (var (fileId, index) in _musicList.FileIdToIndex)
                _fileIdToIndex.TryAdd(fileId, index);
        }
        // The path is recorded even when parsing threw or found no events. The early return above
        // also needs a non-empty index map, so an empty result is retried on the next call.
        if (musicPck != null)
            _lastParsedMusicPckPath = musicPck.FullPath;
    }

    /// <summary>
    /// Attempts to auto-load the music library for the selected game.
    /// </summary>
    private async Task TryAutoLoadMusicListAsync()
    {
        // Already loaded means there is nothing to do, even if another game is selected.
        if (_musicList.IsLoaded) return;

        if (SelectedGame != null)
        {
            var gameName = NormalizeGameName(SelectedGame.Name);
            await _musicList.TryAutoLoadAsync(gameName);
        }
    }

    /// <summary>
    /// Normalizes a game name for matching against musiclist filenames.
    /// Strips spaces, colons, and trademark symbols.
    /// </summary>
    private static string NormalizeGameName(string name) =>
        name.Replace(" ", "").Replace(":", "").Replace("™", "").Replace("®", "");

    /// <summary>
    /// Extracts the version number following "2K" from a game name for comparison.
    /// E.g., "WWE 2K14" → 14, "WWE 2K23" → 23. Returns 0 if not parseable.
    /// </summary>
    private static int ExtractGameVersion(string name)
    {
        // The first "2K" followed by digits wins, in either case, so "Game 2k7" gives 7. Missing
        // digits, or digits too large for an int, make TryParse fail and the result is 0.
        var m = Regex.Match(name, @"2K(\d+)", RegexOptions.IgnoreCase);
        return m.Success && int.TryParse(m.Groups[1].Value, out int v) ? v : 0;
    }
}
