using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LibVLCSharp.Shared;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using SoundFactory.Models;
using SoundFactory.Services;
using SoundFactory.Views;

namespace SoundFactory.ViewModels
{
    /// <summary>
    /// MainViewModel — the ViewModel.
    /// Owns: file state, sound list, playback state, and orchestrates services.
    /// </summary>
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Tracks which PCKs have been backed up this session.
        /// Stored in HashSet so we don't re-check the filesystem on every swap.
        /// </summary>
        private readonly HashSet<string> _backedUpPcks = new(StringComparer.OrdinalIgnoreCase);

        [ObservableProperty]
        private string _windowTitle = "SoundFactory 1.05";

        [ObservableProperty]
        private string _statusText = "Ready. Open a .pck, .bnk, .wbnd, or .wem file to begin.";

        [ObservableProperty]
        private bool _isListView = true;

        /// <summary>
        /// Label override store — hand-edited or recovered name → Sound ID mappings.
        /// </summary>
        private readonly LabelOverrideService _labelOverrides = new();

        /// <summary>
        /// Tracks Whisper transcription state.
        /// </summary>
        private readonly TranscribeService _transcribeService = new();

        /// <summary>
        /// YouTube video ID lookup.
        /// </summary>
        private YouTubeLookupService _youtubeLookup = new();

        /// <summary>
        /// Titantron playback service.
        /// </summary>
        private readonly TitantronService _titantron = new();

        /// <summary>
        /// Titantron content cache.
        /// </summary>
        private readonly TitantronCacheService _titantronCache = new();

        /// <summary>
        /// The full search index, built on background load. Supports cross-PCK search.
        /// </summary>
        private Dictionary<string, PckFileInfo> _indexedPckData = new();
        /// <summary>
        /// After SyncCurrentPckToSearchIndex, the loaded PCK's entries here are the same objects as
        /// in _allSounds, so a change to one shows in both.
        /// </summary>
        private List<SoundEntry> _searchIndex = new();

        /// <summary>MusicMapping service — loads before each PCK for cinematic overlay.</summary>
        private readonly MusicMappingService _musicMapping = new MusicMappingService();

        /// <summary>MusicList service — loads music_list XMLs per game for Title/Artist display.</summary>
        private readonly MusicListService _musicList = new();

        /// <summary>Pre-loaded per-game music libraries: game name → preloaded MusicListService.
        /// When the user switches games, the preloaded service is swapped in without re-parsing.</summary>
        private readonly ConcurrentDictionary<string, MusicListService> _preloadedLibraries = new();

        /// <summary>Lookup table mapping file IDs to their index in the Sounds collection.</summary>
        private Dictionary<uint, int> _fileIdToIndex = new();
        private readonly object _fnvLockObj = new object();

        /// <summary>WWIse event names from WwiseIds.xml, keyed by FNV hash FileId.</summary>
        private readonly WwiseIdsParser _wwiseIds = new();
        private readonly BankConfigService _bankConfig = new();
        private Dictionary<uint, string> _fileIdToEventName = new();

        /// <summary>Status text for multi-file mode display.</summary>
        public string MultiFileStatusText
        {
            get
            {
                // Empty outside multi-file mode, so the bound label shows nothing.
                if (!IsMultiFileMode) return string.Empty;
                return $"🔎 Searching {IndexedFileCount} PCK files";
            }
        }

        [ObservableProperty]
        private string _searchText = string.Empty;

        [ObservableProperty]
        private string _indexingStatusText = "";

        [ObservableProperty]
        private string _transcribingStatusText = "";

        private BulkObservableCollection<SoundEntry> _sounds = new();

        /// <summary>
        /// The unfiltered list for the loaded file; the search index is synced from this list, not
        /// from the displayed Sounds.
        /// </summary>
        private List<SoundEntry> _allSounds = new();

        [ObservableProperty]
        private string _titantronTitle = "";

        [ObservableProperty]
        private string _titantronYouTubeUrl = "";

        [ObservableProperty]
        private string _titantronCacheStatus = "";

        [ObservableProperty]
        private string _labelCurrentName = "";

        [ObservableProperty]
        private string _labelNewName = "";

        [ObservableProperty]
        private string _positionText = "00:00 / 00:00";

        /// <summary>
        /// HasMultipleCategories is notified only when the collection is replaced, not when items
        /// are added or removed.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasMultipleCategories))]
        private BulkObservableCollection<CategoryItem> _categories = new();

        [ObservableProperty]
        private double _volume = 1.0;

        /// <summary>Observable collection of detected WWE 2K games. Bound to the games selector.</summary>
        [ObservableProperty]
        private ObservableCollection<SteamGameService.GameInfo> _detectedGames = new();

        /// <summary>Summary text for database status display.</summary>
        [ObservableProperty]
        private string _databaseStatus = "No database loaded";

        // ==================== Factory Profile ====================

        /// <summary>SoundFactory Profile entries for Factory Games Profile XML export.</summary>
        public ObservableCollection<FactoryProfileEntry> ProfileEntries { get; } = new();

        /// <summary>Status text for the profile tab.</summary>
        [ObservableProperty]
        private string _profileStatus = "No entries";

        /// <summary>Text entered in the File ID lookup field.</summary>
        [ObservableProperty]
        private string _fileIdInputName = string.Empty;

        /// <summary>Result text from the File ID lookup.</summary>
        [ObservableProperty]
        private string _fileIdResult = string.Empty;

        // ==================== WWISE 15 ID COMPARISON TOOL ====================

        [ObservableProperty]
        private string _wwiseStatus = "Not detected";

        [ObservableProperty]
        private string _ffmpegStatus = "Not detected";

        [ObservableProperty]
        private string _detectedWwiseVersion = "—";

        [ObservableProperty]
        private string _nameRecoveryStatus = "Not run";

        // ==================== CONSTRUCTOR ====================

        public MainViewModel()
        {
            _vgmStream = new VgmStreamService();
            _audioPlayback = AudioPlaybackFactory.Create();
            _audioConverter = new AudioConverterService();
            _soundDatabase = new SoundDatabaseService();
            _gameCache = new GameCacheStore("_standalone");

            _audioPlayback.PlaybackStateChanged += OnPlaybackStateChanged;
            _audioPlayback.PlaybackPositionChanged += OnPlaybackPositionChanged;
            _audioPlayback.PlaybackStopped += OnPlaybackStopped;

            // Remove leftover temp files from earlier sessions in the background
            _ = Task.Run(() => GameCacheStore.CleanupOrphanedTempFiles(TimeSpan.FromHours(24)));

            // Runs on the thread pool whether the load succeeded or failed, so the status change
            // is posted to the UI thread. With zero names the status keeps its initial text.
            _soundDatabase.LoadTask.ContinueWith(_ =>
            {
                if (_soundDatabase.Count > 0)
                {
                    Dispatcher.UIThread.Post(() => DatabaseStatus = $"{_soundDatabase.Count} names loaded");
                }
            }, TaskScheduler.Default);

            // Not awaited: the constructor returns at once, and tool detection and game scanning
            // finish later.
            _ = InitializeAsync();
        }

        /// <summary>
        /// Detects external tools and scans for installed games in parallel,
        /// then selects the newest detected game.
        /// </summary>
        private async Task InitializeAsync()
        {
            // Written on the worker thread and read only after WhenAll, which guarantees the
            // writes are done before the reads.
            bool vgmAvailable = false;
            string? vgmPath = null;

            var toolDetection = Task.Run(() =>
            {
                CpuInfo.LogInfo();
                _vgmStream.Detect();
                _audioConverter.Detect();
                DetectFfmpegInternal();
                vgmAvailable = _vgmStream.IsAvailable;
                vgmPath = _vgmStream.ExecutablePath;
                DetectWwiseInternal();
            });

            // Set before the await so it shows while the scan runs.
            StatusText = "Scanning for WWE 2K games...";
            // Keeps an existing service instance if one is already set.
            _steamService ??= new SteamGameService();
            var gameScan = Task.Run(() => _steamService.ScanForGames());

            await Task.WhenAll(toolDetection, gameScan);

            // Assigned after the await rather than inside the worker, so the bound properties
            // change on the context InitializeAsync resumed on.
            VgmStreamAvailable = vgmAvailable;
            VgmStreamPath = vgmPath;

            var games = gameScan.Result;
            DetectedGames.Clear();
            foreach (var game in games)
                DetectedGames.Add(game);

            if (games.Count == 0)
            {
                StatusText = "No WWE 2K games detected. Use Settings to configure Steam path.";
            }
            else
            {
                // Counts PCKs across all detected games, not only the one being loaded.
                int totalPcks = games.Sum(g => g.PckFiles.Count);
                // First cannot throw because Count > 0 was checked. OrderByDescending is stable,
                // so with equal versions the game found first by the scan wins.
                var newest = games
                    .Select(g => (Game: g, Version: ExtractGameVersion(g.Name)))
                    .OrderByDescending(x => x.Version)
                    .First().Game;
                StatusText = $"Found {games.Count} WWE 2K game(s) — loading {newest.Name} ({totalPcks} PCK files)...";
                SelectedGame = newest;
            }

            // Runs after SelectedGame is set. With no games detected it finds no name and does
            // nothing.
            _ = PreloadSelectedGameLibraryAsync();
        }

        private Task PreloadSelectedGameLibraryAsync()
        {
            // Keys in _preloadedLibraries are normalized names, so lookups must normalize the same
            // way to hit them.
            var gameName = SelectedGame?.Name;
            if (string.IsNullOrEmpty(gameName))
                return Task.CompletedTask;

            var normalized = NormalizeGameName(gameName);
            return EnsureGameLibraryPreloaded(normalized);
        }

        /// <summary>
        /// Loads the music library for the given game in the background, once per game.
        /// </summary>
        private Task EnsureGameLibraryPreloaded(string gameName)
        {
            if (string.IsNullOrEmpty(gameName))
                return Task.CompletedTask;
            // This check avoids starting a task. The check inside the task covers two calls that
            // both passed here before either stored a library.
            if (_preloadedLibraries.ContainsKey(gameName))
                return Task.CompletedTask;

            return Task.Run(() =>
            {
                try
                {
                    if (_preloadedLibraries.ContainsKey(gameName))
                        return;

                    var library = new MusicListService();
                    var result = library.TryAutoLoad(gameName);
                    // Only a library with data is kept, so a game without one is loaded again on
                    // every call. A thrown error is swallowed the same way and also leaves the
                    // game unloaded.
                    if (result.HasData)
                        _preloadedLibraries[gameName] = library;
                }
                catch (Exception)
                {
                }
            });
        }

        private void DetectExternalTools()
        {
            DetectFfmpegInternal();
            VgmStreamAvailable = _vgmStream.IsAvailable;
            VgmStreamPath = _vgmStream.ExecutablePath;
            DetectWwiseInternal();
        }

        // ==================== PREDICTIVE DECODE ====================
        // On sound click, synchronously schedules an async decode as a tracked
        // task. Also kicks off adjacent-sound (N±1) decode speculatively so
        // clicking Next/Prev hits a warm cache. Subsequent clicks on the same
        // sound reuse the in-flight task instead of spawning duplicate VGMStream
        // processes.

        private int _currentlyDecodingIndex = -1;
        private readonly object _decodeLock = new();

        private void StartPredictiveDecode(SoundEntry sound)
        {
            // Fast path: already cached
            if (_gameCache != null && _gameCache.TryGetWav(sound.SubsongIndex, out string? cached))
            {
                QueueAdjacentDecode(sound);
                return;
            }

            // Check if this exact sound is already being decoded
            lock (_decodeLock)
            {
                // Returns without cancelling the running decode or queuing neighbours again; that
                // decode queues them itself when it finishes.
                if (_currentlyDecodingIndex == sound.SubsongIndex && _currentDecodeTask != null)
                    return; // already in-flight, don't duplicate
            }

            // Cancel any previous in-flight decode for a different sound
            _predictiveDecodeCts?.Cancel();
            _predictiveDecodeCts = new CancellationTokenSource();
            var ct = _predictiveDecodeCts.Token;
            // Captured so the finally block can tell whether the slot still belongs to this
            // decode.
            int subsongIndex = sound.SubsongIndex;

            lock (_decodeLock)
            {
                _currentlyDecodingIndex = subsongIndex;
                // Stored under the lock, so GetOrDecodeWavAsync sees either no task or this one,
                // never a half-set slot.
                _currentDecodeTask = Task.Run<string?>(async () =>
                {
                    try
                    {
                        var result = await DecodeAndCacheAsync(sound, ct).ConfigureAwait(false);
                        // Only queue adjacent decode if this one wasn't cancelled
                        if (!ct.IsCancellationRequested)
                            QueueAdjacentDecode(sound);
                        return result;
                    }
                    catch (OperationCanceledException)
                    {
                        // Expected when user clicks a different sound — not an error
                        return null;
                    }
                    catch (Exception)
                    {
                        // Silent fail — decode at that index is unavailable.
                        return null;
                    }
                    finally
                    {
                        // Clears the slot only if it still holds this index, so a decode started
                        // for another sound after this one is not wiped out by this one finishing.
                        lock (_decodeLock)
                        {
                            if (_currentlyDecodingIndex == subsongIndex)
                            {
                                _currentlyDecodingIndex = -1;
                                _currentDecodeTask = null;
                            }
                        }
                    }
                }, ct);
            }
        }

        /// <summary>
        /// Speculatively decodes sounds at current ±1 index so Next/Prev navigation
        /// hits a warm cache with no waiting.
        /// </summary>
        private void QueueAdjacentDecode(SoundEntry currentSound)
        {
            // Returns when there is no token source as well as when it is cancelled: null != false
            // and true != false are both true, so only a live, uncancelled source gets past.
            if (_predictiveDecodeCts?.IsCancellationRequested != false)
                return;
            // The neighbours share the primary decode's token, so clicking another sound cancels
            // the primary decode and its prefetches together.
            var ct = _predictiveDecodeCts.Token;
            var sounds = Sounds;
            // Neighbours follow the displayed (filtered) order. A sound not in Sounds gets no
            // prefetch.
            int currentIndex = sounds.IndexOf(currentSound);
            if (currentIndex < 0) return;

            // Fire two speculative decodes: next (+1) and previous (-1).
            // These are unawaited — fire and forget.
            foreach (int offset in new[] { 1, -1 })
            {
                // With 5 sounds and the current one at index 0, only index 1 is queued; at index
                // 4, only index 3.
                int adjIndex = currentIndex + offset;
                if (adjIndex >= 0 && adjIndex < sounds.Count)
                {
                    var adjSound = sounds[adjIndex];
                    // Skip if already cached — no point re-decoding
                    if (_gameCache != null && _gameCache.TryGetWav(adjSound.SubsongIndex, out _))
                        continue;
                    _ = Task.Run(async () =>
                    {
                        try { await DecodeAndCacheAsync(adjSound, ct).ConfigureAwait(false); }
                        catch (OperationCanceledException) { } // expected when user moves on
                        catch
                        {
                            // Silent fail — adjacent decode is a UX prefetch, not a correctness
                            // requirement. If it fails, the user's next click will retry normally.
                        }
                    }, ct);
                }
            }
        }

        /// <summary>
        /// Returns a cached WAV file for the given sound, decoding on demand if needed.
        /// Centralized entry point so playback, revert, and any future cache-aware logic
        /// share the same path. If another decode is already in-flight for the same sound
        /// (from predictive decode), waits for it instead of spawning a duplicate.
        /// </summary>
        private async Task<string?> GetOrDecodeWavAsync(SoundEntry sound, CancellationToken ct = default)
        {
            // Fast path: already cached — no decode needed at all
            if (_gameCache != null && _gameCache.TryGetWav(sound.SubsongIndex, out string? cached))
                return cached;

            // Checked before and after waiting on an in-flight decode, so a cancelled caller never
            // starts a direct decode.
            ct.ThrowIfCancellationRequested();

            // Check if predictive decode is already decoding this exact sound
            Task<string?>? inflight = null;
            lock (_decodeLock)
            {
                if (_currentlyDecodingIndex == sound.SubsongIndex && _currentDecodeTask != null)
                    inflight = _currentDecodeTask;
            }

            if (inflight != null)
            {
                // Another task is already decoding this — wait for it instead of duplicating.
                try
                {
                    // Waiting here is not bound to ct; cancellation is only seen after the
                    // in-flight task ends. A task cancelled before it started throws and is caught
                    // below; a null result or a deleted file also falls through to a direct
                    // decode.
                    var result = await inflight.ConfigureAwait(false);
                    if (!string.IsNullOrEmpty(result) && File.Exists(result))
                        return result;
                }
                catch
                {
                    // Inflight failed — fall through to direct decode
                }
            }

            ct.ThrowIfCancellationRequested();

            // Re-check cache after waiting (or if no inflight was found)
            if (_gameCache != null && _gameCache.TryGetWav(sound.SubsongIndex, out cached))
                return cached;

            // Direct decode
            return await DecodeAndCacheAsync(sound, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Core decode logic: extract WEM if needed, decode to WAV,
        /// and store result in the game cache.
        /// </summary>
        private async Task<string?> DecodeAndCacheAsync(SoundEntry sound, CancellationToken ct)
        {
            // With no file loaded, gives null instead of throwing.
            if (string.IsNullOrEmpty(CurrentFilePath))
                return null;

            // Ensure we have an extraction directory for this PCK
            if (string.IsNullOrEmpty(_extractedPckDir))
            {
                // Created once per loaded file and reused by every later decode.
                _extractedPckDir = WwisePckService.GetTempExtractionDir(CurrentFilePath);
                Directory.CreateDirectory(_extractedPckDir);
            }

            // Check cache first
            if (_gameCache != null && _gameCache.TryGetWav(sound.SubsongIndex, out string? cachedWav))
                return cachedWav;

            // Resolve WEM path — WBND entries are extracted on demand
            string wemPath;

            if (sound.IsWbndEntry && _currentWbndFile != null)
            {
                wemPath = Path.Combine(_extractedPckDir, $"{sound.FileId}.wem");
                // If the WEM doesn't exist yet, extract it on demand.
                if (!File.Exists(wemPath))
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        var svc = new WbndBankService();
                        // An out-of-range WbndEntryIndex throws here and ends in the catch,
                        // returning null.
                        var entry = _currentWbndFile.Entries[sound.WbndEntryIndex];
                        var data = svc.ExtractEntryData(_currentWbndFile, entry);
                        if (data is null || data.Length == 0)
                            return null;
                        // A cancellation raised by this write is caught below and becomes a null
                        // result, not an OperationCanceledException.
                        await File.WriteAllBytesAsync(wemPath, data, ct).ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }
            }
            else if (_currentPckInfo != null)
            {
                // SubsongIndex is 1-based and EmbeddedFiles is 0-based: SubsongIndex 1 reads
                // EmbeddedFiles[0]. A SubsongIndex of 0 or one above Count gives null.
                int subsongIdx = sound.SubsongIndex - 1;
                if (subsongIdx < 0 || subsongIdx >= _currentPckInfo.EmbeddedFiles.Count)
                    return null;

                // Default expected path; ExtractWem may write the file under a different
                // name, so we use its return value if the expected one is missing.
                wemPath = Path.Combine(_extractedPckDir, $"{_currentPckInfo.EmbeddedFiles[subsongIdx].FileId}.wem");

                if (!File.Exists(wemPath))
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        // An existing {FileId}.wem is reused without re-extracting, so a swapped
                        // sound must have its WEM removed through InvalidateExtractedWemCache
                        // first.
                        var actualWemPath = WwisePckService.ExtractWem(
                            CurrentFilePath, subsongIdx, _currentPckInfo, _extractedPckDir);
                        if (!string.IsNullOrEmpty(actualWemPath) &&
                            File.Exists(actualWemPath) &&
                            actualWemPath != wemPath)
                        {
                            try
                            {
                                // Renamed to the expected name so later File.Exists checks and
                                // InvalidateExtractedWemCache find it. If the move fails, only
                                // this decode uses the other path.
                                File.Move(actualWemPath, wemPath, overwrite: true);
                            }
                            catch
                            {
                                wemPath = actualWemPath;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }
            }
            else
            {
                return null;
            }

            // Covers ExtractWem returning nothing or a missing file, which leaves wemPath pointing
            // at a file that was never written.
            if (!File.Exists(wemPath))
                return null;

            ct.ThrowIfCancellationRequested();

            // Decode WEM → WAV via VGMStream
            var wavPath = await _vgmStream.DecodeToWavAsync(wemPath, 1, null, ct).ConfigureAwait(false);
            // Only a successful decode is cached, so a failed sound is decoded again on its next
            // request.
            if (!string.IsNullOrEmpty(wavPath) && File.Exists(wavPath))
            {
                EvictCacheIfNeeded();
                // Stored and looked up by SubsongIndex alone here.
                _gameCache?.CacheWav(sound.SubsongIndex, wavPath);
                return wavPath;
            }

            return null;
        }

        private void EvictCacheIfNeeded()
        {
        }

        private void ClearWavCache()
        {
            _gameCache?.ClearWavCache();
        }

        private void ClearMultiFileCacheForPck(string pckPath)
        {
            GameCacheStore.ClearMultiFileWems(pckPath);
        }

        /// <summary>
        /// Evicts a single extracted WEM from the on-disk temp dir, so the next play
        /// does not decode from a stale .wem.
        /// The extracted WEM is a flat file in _extractedPckDir named {FileId}.wem, so we
        /// can target it directly without disturbing the WAV cache.
        /// </summary>
        private void InvalidateExtractedWemCache(uint fileId)
        {
            if (string.IsNullOrEmpty(_extractedPckDir))
                return;
            try
            {
                // The same {FileId}.wem name that DecodeAndCacheAsync writes. The WAV cache is not
                // touched, and TryGetWav is checked before any WEM, so the old WAV is still served
                // until that cache is cleared as well.
                var wemPath = Path.Combine(_extractedPckDir, $"{fileId}.wem");
                if (File.Exists(wemPath))
                    File.Delete(wemPath);
            }
            catch (Exception)
            {
            }
        }

        // ==================== SEARCH INDEX SYNC ====================

        /// <summary>
        /// Refreshes the search index entries for a PCK after it's been edited
        /// (e.g. WEM swap). Updates FileSize, SlotSize, DataOffset on each affected
        /// SoundEntry so the editor sees the new on-disk state instead of stale cached values.
        /// </summary>
        private void RefreshSearchIndexForPck(string pckPath, PckFileInfo refreshedPck)
        {
            // Build a FileId → (new size, slot, offset) lookup once.
            var fresh = new Dictionary<uint, (uint size, uint slot, long offset)>();
            // If a FileId appears more than once, the last embedded file wins.
            for (int i = 0; i < refreshedPck.EmbeddedFiles.Count; i++)
            {
                var f = refreshedPck.EmbeddedFiles[i];
                fresh[f.FileId] = (f.Size, f.SlotSize, f.Offset);
            }

            int updated = 0;
            foreach (var entry in _searchIndex)
            {
                if (!string.Equals(entry.SourceFilePath, pckPath, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!fresh.TryGetValue(entry.FileId, out var f))
                    continue;

                entry.FileSize = f.size;
                entry.SlotSize = f.slot;
                entry.DataOffset = f.offset;
                updated++;
            }

            // Also update the displayed Sounds collection.
            foreach (var entry in Sounds)
            {
                if (!string.Equals(entry.SourceFilePath, pckPath, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!fresh.TryGetValue(entry.FileId, out var f))
                    continue;
                entry.FileSize = f.size;
                entry.SlotSize = f.slot;
                entry.DataOffset = f.offset;
            }

            // Persist the refreshed entries to the disk cache.
            if (updated > 0)
            {
                _gameCache?.UpdatePck(pckPath, refreshedPck);
            }
        }

        /// <summary>
        /// Rebuilds the SearchIndex entries for the currently-loaded PCK without re-decoding
        /// or re-extracting anything, so the global search reflects the new audio size and codec.
        /// </summary>
        private void SyncCurrentPckToSearchIndex(string pckPath)
        {
            if (_currentPckInfo == null || string.IsNullOrEmpty(pckPath))
                return;

            // Not yet indexed — nothing to refresh.
            if (!_searchIndexReady)
                return;

            try
            {
                // Update _indexedPckData — the persistent full-database snapshot.
                _indexedPckData[pckPath] = _currentPckInfo;

                // Fully built: remove stale entries for this PCK and add the current ones,
                // sharing the same SoundEntry objects as the loaded sound list.
                if (_searchIndexFullyBuilt)
                {
                    // The stale entries for this PCK are removed before the current ones are
                    // added, so repeated syncs do not pile up duplicates.
                    _searchIndex.RemoveAll(e =>
                        string.Equals(e.SourceFilePath, pckPath, StringComparison.OrdinalIgnoreCase));
                    // Copies from _allSounds, not Sounds, so sounds hidden by the current filter
                    // stay searchable.
                    foreach (var entry in _allSounds)
                    {
                        // Entries with no source path are stamped so the RemoveAll on the next
                        // sync matches them. Otherwise they would be added again each time.
                        if (string.IsNullOrEmpty(entry.SourceFilePath))
                            entry.SourceFilePath = pckPath;
                        _searchIndex.Add(entry);
                    }
                }
                else
                {
                    _searchIndexFullyBuilt = false;
                }

                // Drops WEMs extracted for cross-file search playback, which would still hold the
                // pre-edit audio.
                ClearMultiFileCacheForPck(pckPath);
                _gameCache?.UpdatePck(pckPath, _currentPckInfo);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Whether the primary connected controller is strictly Xbox.</summary>
        public bool IsXboxController => IsGamepadConnected && !IsPlayStationController;

        /// <summary>Inverse of IsListView — Icons/tile view active.</summary>
        public bool IsTileView => !IsListView;

        /// <summary>Which view is currently displayed: browser, cmm, settings, converter, or editor.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsBrowserActive))]
        [NotifyPropertyChangedFor(nameof(IsCmmActive))]
        [NotifyPropertyChangedFor(nameof(IsSettingsActive))]
        [NotifyPropertyChangedFor(nameof(IsConverterActive))]
        [NotifyPropertyChangedFor(nameof(IsEditorActive))]
        [NotifyPropertyChangedFor(nameof(IsConverterOrEditorActive))]
        [NotifyPropertyChangedFor(nameof(IsBulkReplaceActive))]
        private string _activeView = "browser";

        /// <summary>Whether the basic browser view is active.</summary>
        public bool IsBrowserActive => ActiveView == "browser";

        /// <summary>Whether the CMM Source Viewer sub-page is active.</summary>
        public bool IsCmmActive => ActiveView == "cmm";

        /// <summary>Whether the Settings page is active.</summary>
        public bool IsSettingsActive => ActiveView == "settings";

        /// <summary>Whether the Converter page is active.</summary>
        public bool IsConverterActive => ActiveView == "converter";

        /// <summary>Whether the Editor page is active.</summary>
        public bool IsEditorActive => ActiveView == "editor";

        /// <summary>Whether the Converter or Editor page is active.</summary>
        public bool IsConverterOrEditorActive => ActiveView == "converter" || ActiveView == "editor";

        /// <summary>Whether the Bulk Replace sub-page within Converter is active.</summary>
        public bool IsBulkReplaceActive => ActiveView == "bulkReplace";

        /// <summary>Bulk Replace queue rows.</summary>
        public BulkObservableCollection<BulkReplaceRow> BulkReplaceItems { get; } = new();

        /// <summary>WAV path set by EditorView Adjust button, consumed when switching to the browser tab.</summary>
        public string? PendingAdjustWavPath { get; set; }

        /// <summary>Source PCK path for the pending WAV — set by EditorView.</summary>
        public string? PendingAdjustPckPath { get; set; }

        /// <summary>Name of the WAV file from EditorView.</summary>
        public string? PendingAdjustSoundName { get; set; }

        /// <summary>FNV file id of the WAV from EditorView.</summary>
        public uint PendingAdjustFileId { get; set; }

        /// <summary>BNK/codec tag from EditorView, e.g. "wem-hdr", "wem-ilc".</summary>
        public string? PendingAdjustCodec { get; set; }

        /// <summary>Name of the sound this WAV will replace.</summary>
        public string? PendingAdjustReplacedSound { get; set; }

        /// <summary>PCK file index from EditorView dropdown selection (-1 = auto-adjust forward).</summary>
        public int PendingAdjustFileIndex { get; set; } = -1;

        /// <summary>Editor file path for title bar.</summary>
        public string? EditorFilePath { get; set; }

        [RelayCommand]
        private void NavigateTo(string view)
        {
            // Choosing the active view again returns to the browser: clicking Settings while on
            // Settings shows the browser.
            ActiveView = ActiveView == view ? "browser" : view;
        }

        [RelayCommand]
        private void NavigateBack()
        {
            ActiveView = "browser";
        }

        [RelayCommand]
        private void ToggleDetailPanel()
        {
            IsDetailPanelOpen = !IsDetailPanelOpen;
        }

        /// <summary>Titantron MediaPlayer — bound by the control's Content expression.</summary>
        public MediaPlayer? TitantronMediaPlayer => _titantron.MediaPlayer;

        /// <summary>True when the in-memory sound database has been loaded.</summary>
        public bool IsDatabaseLoaded => _soundDatabase.IsLoaded;

        // ==================== FACTORY PROFILE ====================

        [RelayCommand]
        private void AddToProfile()
        {
            if (SelectedSound == null) return;
            var sound = SelectedSound;

            // An IndexId of 0 counts as unresolved even when IsIndexResolved is true.
            if (!sound.IsIndexResolved || sound.IndexId == 0)
            {
                StatusText = $"⚠ Cannot add {sound.Name} — Index ID not yet resolved. " +
                             "Wait for indexing to complete or reload the PCK.";
                return;
            }

            // Duplicates are judged by IndexId alone, so the same IndexId from a different PCK is
            // rejected too.
            if (ProfileEntries.Any(e => e.IndexId == sound.IndexId))
            {
                StatusText = $"Index ID {sound.IndexId} is already in the profile.";
                return;
            }

            // Parse SuperstarName / TrackName from name "Name - Track" or just "Name"
            var nameForParse = sound.Name ?? "";
            // Splits at the first " - " only: "A - B - C" gives superstar "A" and track "B - C".
            var dashIdx = nameForParse.IndexOf(" - ", StringComparison.Ordinal);
            string superstarName, trackName;
            // dashIdx > 0 skips a leading separator, so " - Track" is not split and becomes the
            // superstar name "- Track" after trimming.
            if (dashIdx > 0)
            {
                superstarName = nameForParse.Substring(0, dashIdx).Trim();
                trackName = nameForParse.Substring(dashIdx + 3).Trim();
            }
            else if (!string.IsNullOrEmpty(nameForParse))
            {
                superstarName = nameForParse.Trim();
                trackName = "";
            }
            else
            {
                superstarName = "";
                trackName = "";
            }

            var newEntry = new FactoryProfileEntry
            {
                IndexId = sound.IndexId,
                SuperstarName = superstarName,
                TrackName = trackName,
                SourcePck = !string.IsNullOrEmpty(sound.SourceFileName)
                    ? sound.SourceFileName
                    : System.IO.Path.GetFileName(CurrentFilePath ?? ""),
            };

            ProfileEntries.Add(newEntry);
            RefreshProfileStatus();

            // Flash the status bar badge to signal profile update
            if (!IsDetailPanelOpen)
            {
                // Reset first and set again in a later dispatcher pass, so the property changes
                // twice and a flash already showing starts over.
                IsProfileBadgeFlashing = false;
                Dispatcher.UIThread.Post(() => IsProfileBadgeFlashing = true);
            }

            StatusText = $"Added {(string.IsNullOrEmpty(superstarName) ? $"ID {sound.IndexId}" : superstarName)} to SoundFactory Profile ({ProfileEntries.Count} entries)";
        }

        [RelayCommand]
        private void RemoveFromProfile()
        {
            if (SelectedProfileEntry == null)
                return;

            var entry = SelectedProfileEntry;
            // The removed entry is kept in a local so the status text can still report its
            // IndexId.
            SelectedProfileEntry = null;
            ProfileEntries.Remove(entry);
            RefreshProfileStatus();
            StatusText = $"Removed Index ID {entry.IndexId} from profile ({ProfileEntries.Count} entries)";
        }

        [RelayCommand]
        private void ClearProfile()
        {
            ProfileEntries.Clear();
            SelectedProfileEntry = null;
            RefreshProfileStatus();
            StatusText = "SoundFactory Profile cleared.";
        }
    }
}
