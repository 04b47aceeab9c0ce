using System.ComponentModel;
using System.Windows.Input;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoundFactory.Models;
using SoundFactory.Services;

namespace SoundFactory.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    #region Multi-File Mode

    // ── Indexing ──────────────────────────────────────────────────────

    [RelayCommand]
    private async Task IndexAllGamePcksAsync()
    {
        // Nothing is reset when there is nothing to index, so the previous index and token stay in
        // place.
        if (SelectedGame == null || SelectedGame.PckFiles.Count == 0)
        {
            StatusText = "No game selected or no PCK files found.";
            return;
        }

        var pckFiles = SelectedGame.PckFiles;

        // Cancel any background indexing still running from a previous game/reindex
        _backgroundIndexCts?.Cancel();
        // The new token is what this run checks. An older run sees its own cancelled token and
        // stops at its next check.
        _backgroundIndexCts = new CancellationTokenSource();
        var ct = _backgroundIndexCts.Token;

        // Suspend search-index side effects until indexing finishes
        // so user edits during the integrity sweep don't trigger mid-flight
        // background saves that would race the final SetFullIndex serialization.
        _searchIndexReady = false;
        // Both flags stay false on every early exit except the hydrated cache path.
        _searchIndexFullyBuilt = false;

        // Show UI immediately with placeholder
        IsBackgroundIndexing = true;
        IndexingStatusText = "Preparing index...";
        int totalSounds = 0;

        try
        {
            // Snapshot service references before background thread
            var wwiseIds = _wwiseIds;
            var bankConfig = _bankConfig;
            var soundDatabase = _soundDatabase;
            var musicList = _musicList;
            var labelOverrides = _labelOverrides;
            // A null name skips the auto-load of IDs, bank config and music library below.
            var gameName = NormalizeGameName(SelectedGame.Name);
            var preloadedLibraries = _preloadedLibraries;

            // ── Fast path: try to hydrate from disk cache instantly ──
            // Only reuse the cache if the user is on the same game + same
            // index-cache setting as when the cache was written.
            if (Services.AppSettingsService.Current.IndexCacheEnabled && _gameCache != null)
            {
                IndexingStatusText = "Checking cache...";
                var hydrated = await Task.Run(() => _gameCache.TryHydrateFromDisk());
                if (hydrated)
                {
                    // All 3 dictionaries are already correctly typed — no per-entry allocation needed
                    _indexedPckData = new Dictionary<string, PckFileInfo>(_gameCache.PckEntries);
                    // TryAdd keeps any entries already present, and cached values never overwrite
                    // them.
                    foreach (var (key, value) in _gameCache.FileIdToIndex) _fileIdToIndex.TryAdd(key, value);
                    foreach (var (key, value) in _gameCache.FileIdToEventName) _fileIdToEventName.TryAdd(key, value);

                    // Load music library if empty, then merge once
                    if (!_musicList.IsLoaded)
                    {
                        await TryAutoLoadMusicListAsync();
                        if (!_musicList.IsLoaded && SelectedGame != null)
                        {
                            var soundDir = SelectedGame.PckFiles.FirstOrDefault()?.FullPath;
                            if (!string.IsNullOrEmpty(soundDir))
                            {
                                _ = await Task.Run(() => _musicList.TryLoadFromPckDirectory(soundDir));
                                _ = _musicList.IsLoaded; // side effect: triggers library persist
                            }
                        }
                    }
                    // The merge is skipped when the library failed to load or the cache had no
                    // index mappings.
                    if (_musicList.IsLoaded && _fileIdToIndex.Count > 0)
                        _musicList.MergeBnkMappings(_fileIdToIndex);

                    // Build search index from the fast-path cache
                    IndexingStatusText = "Building search index...";
                    var newSearchIndex = await Task.Run(() =>
                    {
                        var entries = new List<SoundEntry>();
                        foreach (var (label, pckInfo) in _indexedPckData)
                            entries.AddRange(BuildEntriesFromPckInfo(pckInfo, label));
                        return entries;
                    });

                    _searchIndex = newSearchIndex;
                    _searchIndexReady = true;
                    _searchIndexFullyBuilt = true;
                    IsBackgroundIndexing = false;
                    IndexingStatusText = "";
                    IndexedFileCount = _indexedPckData.Count;
                    // The count is the sum of embedded files over all cached packages, not the
                    // number of search entries.
                    var totalSoundsCache = _indexedPckData.Values.Sum(p => p.EmbeddedFiles.Count);
                    StatusText = $"Ready — {_indexedPckData.Count} PCK files cached • {totalSoundsCache} sounds";
                    RefreshCurrentEntriesFromIndex();
                    RunIntegritySweep();

                    if (!string.IsNullOrWhiteSpace(SearchText))
                        ApplySearchFilter();

                    // Background: clean up orphaned temp files from prior runs
                    _ = Task.Run(() => GameCacheStore.CleanupOrphanedTempFiles(TimeSpan.FromHours(24)));

                    // Background: migrate legacy .wwisepck.json and .wwisemetadata.json (SQLite consolidation)
                    var indexedDirs = _indexedPckData.Keys.Select(Path.GetDirectoryName).Where(d => !string.IsNullOrEmpty(d)).Distinct(StringComparer.OrdinalIgnoreCase)!;
                    _ = PckMetadataService.MigrateLegacyFilesAsync(indexedDirs!);
                    MigrateLegacyBakFilesAsync(indexedDirs!);
                    return;
                }
            }

            // ── Fallback: scan all PCK files then cache the results ──
            // (Reached when the user has cache disabled, or when no
            // matching cache was found on disk.)
            var scannedSearchIndex = new List<SoundEntry>();
            var newIndexedPckData = new Dictionary<string, PckFileInfo>();

            await Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();

                // ── Separate bank files from audio files ──
                var bankFiles = new List<SteamGameService.PckFileInfo>();
                var audioFiles = new List<SteamGameService.PckFileInfo>();

                foreach (var pck in pckFiles)
                {
                    var nameNoExt = Path.GetFileNameWithoutExtension(pck.FileName);
                    var lastUnderscore = nameNoExt.LastIndexOf('_');
                    // A file counts as audio only when its name without extension ends in an
                    // underscore followed by one or more digits, e.g. "sfx_12.pck". "music.pck",
                    // "sfx_.pck" and "sfx_a1.pck" all go to the bank list. The length check is
                    // needed because All() returns true on an empty suffix.
                    if (lastUnderscore >= 0 && lastUnderscore < nameNoExt.Length - 1 &&
                        nameNoExt[(lastUnderscore + 1)..].All(char.IsDigit))
                        audioFiles.Add(pck);
                    else
                        bankFiles.Add(pck);
                }

                Dispatcher.UIThread.Post(() =>
                    IndexingStatusText = $"Parsing {bankFiles.Count} bank files...");

                // Auto-load Wwise/BankConfig if not already loaded
                if (!wwiseIds.IsLoaded && gameName != null)
                    wwiseIds.TryAutoLoad(gameName);
                if (!bankConfig.IsLoaded && gameName != null)
                    bankConfig.TryAutoLoad(gameName);

                ct.ThrowIfCancellationRequested();

                ct.ThrowIfCancellationRequested();

                // Local collectors — merged to shared dictionaries sequentially (no contention)
                var localFileIdToIndex = new Dictionary<uint, int>();
                var localFileIdToEventName = new Dictionary<uint, string>();

                // Parse all bank PCKs in parallel — only extract HIRC events (fast)
                var hircBag = new System.Collections.Concurrent.ConcurrentBag<(
                    string FileName, string FullPath, bool IsMusicBankFile,
                    Dictionary<uint, int> FileIdToIndex,
                    Dictionary<uint, string> FileIdToEventName,
                    Dictionary<uint, MusicBankParser.WwiseEventCategory> FileIdToEventCategory)>();

                var parsedFiles = new System.Collections.Concurrent.ConcurrentBag<
                    (SteamGameService.PckFileInfo PckFile, PckFileInfo Info)>();

                Dispatcher.UIThread.Post(() =>
                    IndexingStatusText = $"Parsing {bankFiles.Count} bank + {audioFiles.Count} audio files...");

                var bankTask = Task.Run(() =>
                {
                    // Any exception from one bank is swallowed, so a broken bank just contributes
                    // no mappings.
                    Parallel.ForEach(bankFiles,
                        new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount },
                        bankPck =>
                        {
                            try
                            {
                                var parser = new MusicBankParser();
                                var parsed = parser.Parse(bankPck.FullPath);

                                // Extract HIRC mappings (fast part)
                                Dictionary<uint, int>? fileIdToIndex = parsed.Count > 0 ? parser.GetFileIdToIndexMap() : null;
                                Dictionary<uint, MusicBankParser.WwiseEventCategory>? fileIdToEventCategory = parsed.Count > 0 ? parser.GetFileIdToEventCategory() : null;
                                Dictionary<uint, string>? fileIdToEventName = null;
                                if (wwiseIds.IsLoaded)
                                {
                                    var eventHashes = parser.GetFileIdToEventHashMap();
                                    if (eventHashes.Count > 0)
                                        fileIdToEventName = wwiseIds.ResolveFileNames(eventHashes);
                                }

                                // A bank only contributes when it yields at least one index or
                                // event-name mapping. Missing maps become empty dictionaries so
                                // the merge below needs no null checks.
                                if ((fileIdToIndex?.Count ?? 0) > 0 || (fileIdToEventName?.Count ?? 0) > 0)
                                {
                                    // Only a bank named "music.pck" (case-insensitive) is treated
                                    // as the music bank for the mapping-service pass below.
                                    hircBag.Add((bankPck.FileName, bankPck.FullPath,
                                        bankPck.FileName.Equals("music.pck", StringComparison.OrdinalIgnoreCase),
                                        fileIdToIndex ?? new(),
                                        fileIdToEventName ?? new(),
                                        fileIdToEventCategory ?? new()));
                                }
                            }
                            catch { }
                        });
                }, ct);

                var audioTask = Task.Run(() =>
                {
                    Parallel.ForEach(audioFiles,
                        new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount },
                        audioPck =>
                        {
                            ct.ThrowIfCancellationRequested();
                            try
                            {
                                var info = WwisePckService.ParsePck(audioPck.FullPath);
                                // Only packages holding at least one WEM entry go on to the build
                                // phase.
                                if (info.EmbeddedFiles.Count > 0 &&
                                    info.EmbeddedFiles.Any(e => e.FileType == EmbeddedFileType.WEM))
                                    parsedFiles.Add((audioPck, info));
                            }
                            catch (Exception) { }
                        });
                }, ct);

                // Pre-load music library if needed (side effect loads from LibraryPath)
                var musicLibTask = Task.Run(() =>
                {
                    if (!musicList.IsLoaded && gameName != null)
                    {
                        if (preloadedLibraries.TryGetValue(gameName, out var preloaded))
                            musicList.LoadFromPreloaded(preloaded, gameName);
                        else
                            musicList.TryAutoLoad(gameName);
                    }
                    // As a last resort, the music library is loaded from the directory of the
                    // first audio package.
                    if (!musicList.IsLoaded && audioFiles.Count > 0)
                    {
                        musicList.TryLoadFromPckDirectory(audioFiles[0].FullPath);
                        _ = musicList.IsLoaded; // side effect: triggers library persist
                    }
                }, ct);

                // This waits for all three tasks. If the token is cancelled, the wait throws
                // OperationCanceledException, which the outer handler ignores.
                Task.WaitAll([bankTask, audioTask, musicLibTask], ct);
                ct.ThrowIfCancellationRequested();

                // Merge HIRC results into local dictionaries — sequential, no contention
                foreach (var (bankFileName, bankFullPath, isMusicBankFile, fileIdToIndex, fileIdToEventName, fileIdToEventCategory) in hircBag)
                {
                    var allowedCats = GetAllowedCategoriesForBank(bankFileName);
                    int acceptedHirc = 0, rejectedHirc = 0;
                    foreach (var kv in fileIdToIndex)
                    {
                        // An ID with no recorded event category is rejected, as is one whose
                        // category isn't allowed for this bank.
                        if (fileIdToEventCategory.TryGetValue(kv.Key, out var cat) && allowedCats.Contains(cat))
                        {
                            // TryAdd keeps the first index seen for an ID. Bag iteration order is
                            // unspecified, so when two banks map the same ID, which one is kept
                            // can vary between runs.
                            localFileIdToIndex.TryAdd(kv.Key, kv.Value);
                            acceptedHirc++;
                        }
                        else
                        {
                            rejectedHirc++;
                        }
                    }
                    if (acceptedHirc > 0 || rejectedHirc > 0)
                        System.Diagnostics.Debug.WriteLine($"  {bankFileName}: accepted={acceptedHirc} rejected={rejectedHirc} allowed=[{string.Join(",", allowedCats)}] eventCats={fileIdToEventCategory.Count} hIndex={fileIdToIndex.Count}");
                    foreach (var kv in fileIdToEventName)
                        localFileIdToEventName.TryAdd(kv.Key, kv.Value);
                    if (isMusicBankFile)
                    {
                        var mappingService = new MusicMappingService();
                        mappingService.LoadFromPck(bankFullPath);
                        foreach (var kv in mappingService.GetFileIdToIndexLookup())
                            localFileIdToIndex[kv.Key] = kv.Value;
                    }
                }

                // Merge local dictionaries into shared ConcurrentDictionary once.
                foreach (var kv in localFileIdToIndex)
                    _fileIdToIndex.TryAdd(kv.Key, kv.Value);
                foreach (var kv in localFileIdToEventName)
                    _fileIdToEventName.TryAdd(kv.Key, kv.Value);

                // One-time HIRC bnkMap merge
                if (musicList.IsLoaded && localFileIdToIndex.Count > 0)
                    musicList.MergeBnkMappings(localFileIdToIndex);

                ct.ThrowIfCancellationRequested();

                // Pre-sort by file size (ascending)
                var sortedForPublish = parsedFiles.OrderBy(f => f.Info.FileSize).ToList();

                // Accumulate results in a ConcurrentBag — merged sequentially afterwards
                var audioBag = new System.Collections.Concurrent.ConcurrentBag<(
                    PckFileInfo Info, List<SoundEntry> Entries, string FullPath)>();

                // Post initial progress
                int processed = 0;
                // The total counts only packages that survived the WEM filter, not every audio
                // file.
                int total = sortedForPublish.Count;
                Dispatcher.UIThread.Post(() =>
                    IndexingStatusText = $"Indexing 0/{total} PCK files...");

                // Build search results in parallel
                var buildParallelism = Math.Max(2, Math.Min(6, Environment.ProcessorCount / 2));
                // Build parallelism is half the cores, clamped to 2..6. For example, 16 cores
                // gives 6, 8 cores gives 4, and 2 cores gives 2.
                Parallel.ForEach(sortedForPublish,
                    new ParallelOptions { MaxDegreeOfParallelism = buildParallelism },
                    parsed =>
                    {
                        // This check sits outside the try, so cancellation is not swallowed by the
                        // catch below.
                        ct.ThrowIfCancellationRequested();
                        var (pckFile, info) = parsed;
                        try
                        {
                            // Fast headers-only parse: get offsets + IDs without reading data
                            WwisePckService.ReadAllWemInfoFast(pckFile.FullPath, info);

                            var ctx = new SoundEntryBuilder.Context
                            {
                                MusicList = musicList,
                                SoundDatabase = soundDatabase,
                                LabelOverrides = labelOverrides,
                                BankConfig = bankConfig,
                                FileIdToIndex = localFileIdToIndex,
                                FileIdToEventName = localFileIdToEventName,
                            };
                            var entries = SoundEntryBuilder.Build(info, pckFile.FullPath, ctx);
                            if (entries.Count == 0)
                            {
                                // An empty result still counts as processed but posts no progress
                                // of its own.
                                Interlocked.Increment(ref processed);
                                return;
                            }

                            audioBag.Add((info, entries, pckFile.FullPath));
                        }
                        catch (Exception) { }

                        // This is also reached after a caught failure, so a file that throws still
                        // advances the count.
                        var p = Interlocked.Increment(ref processed);
                        // Progress is posted on every third file and on the last one. For a total
                        // of 10, that is 3, 6, 9 and 10. Throttling keeps the dispatcher queue
                        // short.
                        if (p % 3 == 0 || p == total)
                        {
                            // Post progress only — defer ALL UI updates to after the parallel loop
                            Dispatcher.UIThread.Post(() =>
                                IndexingStatusText = $"Indexing {p}/{total} PCK files...");
                        }
                    });

                ct.ThrowIfCancellationRequested();

                // Merge all bags into main collections in one pass — sequential, no race conditions
                foreach (var (info, entries, fullPath) in audioBag)
                {
                    newIndexedPckData[fullPath] = info;
                    scannedSearchIndex.AddRange(entries);
                    totalSounds += entries.Count;
                }
            }).ConfigureAwait(false);

            // Single batch assign — UI gets one clean swap
            _searchIndex = scannedSearchIndex;
            _indexedPckData = newIndexedPckData;
            // The ready flags are raised only after both collections have been swapped in, so
            // readers never see ready alongside the previous index.
            _searchIndexReady = true;
            _searchIndexFullyBuilt = true;

            // Cache the fresh search index for next open
            _gameCache?.SetFullIndex(newIndexedPckData, new Dictionary<uint, int>(_fileIdToIndex), new Dictionary<uint, string>(_fileIdToEventName));

            // Pre-populate the current entries view immediately so the user
            // sees results without needing to select a PCK first.
            Dispatcher.UIThread.Post(() =>
            {
                // This is posted to the UI thread because, after ConfigureAwait(false), this code
                // may be running on the thread pool.
                IndexedFileCount = _indexedPckData.Count;
                IsBackgroundIndexing = false;
                IndexingStatusText = "";
                RefreshCurrentEntriesFromIndex();
                RunIntegritySweep();
            });

            // If user typed a search while metadata is still loading, re-apply once ready
            if (!string.IsNullOrWhiteSpace(SearchText))
                Dispatcher.UIThread.Post(ApplySearchFilter);

            // Migrate legacy metadata files for the indexed directories
            var scannedDirs = _indexedPckData.Keys.Select(Path.GetDirectoryName).Where(d => !string.IsNullOrEmpty(d)).Distinct(StringComparer.OrdinalIgnoreCase)!;
            _ = PckMetadataService.MigrateLegacyFilesAsync(scannedDirs!);
            MigrateLegacyBakFilesAsync(scannedDirs!);
        }
        catch (OperationCanceledException)
        {
            // Cancelled — silently ignored (a newer indexing operation is running)
        }
        catch (Exception)
        {
            // Background indexing failure is non-critical
        }
        finally
        {
            // Always reset indexing state
            // This runs on every exit path, including the fast-path return and cancellation.
            // Posted, so it lands after the progress texts the loop posted.
            Dispatcher.UIThread.Post(() => { IsBackgroundIndexing = false; IndexingStatusText = ""; });
        }
    }

    [RelayCommand]
    private void ExitMultiFileMode()
    {

        // The index and search data are kept; clearing the query goes back to the loaded file's
        // own list, as ApplySearchFilter does for an empty query.
        SearchText = "";
        IsMultiFileMode = false;
        IndexedFileCount = 0;
    }

    /// <summary>
    /// Builds the sound grid and category list from the pre-built search index.
    /// </summary>
    private void PopulateGridFromIndex()
    {
        // An empty index leaves the grid and categories as they were.
        if (_searchIndex.Count == 0) return;

        var entries = _searchIndex.ToList();
        IsMultiFileMode = true;
        _isPckFile = true;
        // The backing field is set directly, so the change notification has to be raised by hand.
        OnPropertyChanged(nameof(IsPckFile));

        // _searchIndex already has DisplayName computed — sync it into Sounds
        _allSounds.Clear();
        _allSounds.AddRange(entries);

        foreach (var e in entries)
            e.PropertyChanged += OnSoundEntryPropertyChanged;

        Sounds.Replace(entries);

        // Build category list

        var categoryGroups = entries
            .Where(e => !string.IsNullOrEmpty(e.Category))
            .GroupBy(e => e.Category!)
            .OrderByDescending(g => g.Count());

        // "All" counts every entry, including those without a category, so it can exceed the sum
        // of the listed categories.
        var categories = new List<CategoryItem> { new("All", entries.Count) };
        foreach (var g in categoryGroups)
            categories.Add(new CategoryItem(g.Key, g.Count()));
        Categories.Replace(categories);

        SelectedCategory = null;

        // Status line
        var namedCount = entries.Count(e => !e.Name.StartsWith("Sound ") && !e.Name.StartsWith("Music ID "));
        var pckCount = _indexedPckData.Count;
        // "Named" excludes entries whose name starts with "Sound " or "Music ID ".
        StatusText = $"{entries.Count} sounds across {pckCount} PCKs • {namedCount} named";

        if (Sounds.Count > 0)
            SelectedSound = Sounds[0];
    }

    #endregion

    #region Commands

    [RelayCommand]
    private void SelectAndPlay(SoundEntry? sound)
    {
        if (sound == null) return;
        SelectedSound = sound;
        // The selection must be set first because the play command acts on SelectedSound.
        PlaySelectedCommand.Execute(null);
    }

    // ── Gamepad Navigation ──────────────────────────────────────────

    /// <summary>
    /// Navigate the sound grid with D-pad input.
    /// Called from gamepad polling thread via UI dispatch.
    /// </summary>
    public void NavigateSelection(GamepadButton direction)
    {
        if (Sounds.Count == 0) return;

        // A value of -1 means no selection. Each direction below handles that case.
        var currentIndex = SelectedSound != null ? Sounds.IndexOf(SelectedSound) : -1;
        var newIndex = currentIndex;

        if (IsListView)
        {
            // List view: only up/down navigation
            switch (direction)
            {
                case GamepadButton.DPadUp:
                    // The list view wraps around. Up from the first entry, or from no selection,
                    // goes to the last entry. Down from the last goes to the first.
                    newIndex = currentIndex > 0 ? currentIndex - 1 : Sounds.Count - 1;
                    break;
                case GamepadButton.DPadDown:
                    newIndex = currentIndex < Sounds.Count - 1 ? currentIndex + 1 : 0;
                    break;
            }
        }
        else
        {
            // Tile view: grid navigation (wrap columns)
            var columnsPerRow = Math.Max(1, 3); // Approx — actual rendering determines this
            // The tile view assumes three columns and never wraps. From index 4, up goes to 1 and
            // down goes to 7 if it exists. With no selection, right selects index 0 and down
            // selects index 2.
            switch (direction)
            {
                case GamepadButton.DPadUp:
                    newIndex = currentIndex - columnsPerRow >= 0 ? currentIndex - columnsPerRow : currentIndex;
                    break;
                case GamepadButton.DPadDown:
                    newIndex = currentIndex + columnsPerRow < Sounds.Count ? currentIndex + columnsPerRow : currentIndex;
                    break;
                case GamepadButton.DPadLeft:
                    newIndex = currentIndex > 0 ? currentIndex - 1 : currentIndex;
                    break;
                case GamepadButton.DPadRight:
                    newIndex = currentIndex < Sounds.Count - 1 ? currentIndex + 1 : currentIndex;
                    break;
            }
        }

        // This rejects no-op moves and a -1 result, leaving the selection unchanged.
        if (newIndex != currentIndex && newIndex >= 0 && newIndex < Sounds.Count)
        {
            SelectedSound = Sounds[newIndex];
        }
    }

    /// <summary>
    /// Unknown action IDs are ignored. "play" and "copyid" do nothing without a selection.
    /// </summary>
    public async Task ExecuteRadialActionAsync(string actionId)
    {
        switch (actionId)
        {
            case "play":
                if (SelectedSound != null)
                    await PlaySoundAsync(SelectedSound);
                break;
            case "stop":
                Stop();
                break;
            case "replace":
                await ReplaceSelectedAsync();
                break;
            case "export":
                await ExportSelectedAsync();
                break;
            case "extract":
                await ExtractSelectedWemAsync();
                break;
            case "copyid":
                if (SelectedSound != null)
                    CopySelectedFileIdCommand.Execute(null);
                break;
            case "view_toggle":
                if (IsListView)
                    SetTileViewCommand.Execute(null);
                else
                    SetListViewCommand.Execute(null);
                break;
            case "index_all":
                // Re-indexing from here cancels any indexing run still in progress.
                await IndexAllGamePcksAsync();
                break;
        }
    }

    #endregion
}
