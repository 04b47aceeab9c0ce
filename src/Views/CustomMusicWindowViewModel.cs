using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoundFactory.Services;

namespace SoundFactory.Views
{
    public partial class CustomMusicWindowViewModel : ObservableObject, IDisposable
    {
        private Window? _window;
        /// <summary>
        /// Throws until a window is supplied by the constructor or SetWindow. In this code it is
        /// only needed for the file picker.
        /// </summary>
        private Window Window => _window ?? throw new InvalidOperationException("Window reference not set. Ensure SetWindow() was called or window was passed to constructor.");
        private readonly CustomMusicPckService _pckService;
        private readonly MusicBankExtenderService _bankExtender;
        private readonly VgmStreamService _vgmStream;
        private readonly IAudioPlaybackService _audioPlayback;
        private readonly MusicListService _musicList;
        private readonly MusicMappingService _musicMapping;
        private readonly SoundDatabaseService _soundDatabase;
        private readonly BnkPckDataService _bnkPckData;

        private CustomMusicPck? _currentPck;
        private string? _musicPckPath;
        private FileSystemWatcher? _watcher;
        private Timer? _debounceTimer;
        private Timer? _bakeDebounceTimer;
        private bool _isSyncing;
        private bool _disposed;

        // Watch the global bake folder for MusicList.jsfb changes
        private FileSystemWatcher? _bakeWatcher;

        // HasVanillaBackup: true when Data/Games/{GameId}/music.pck exists (restore source for CompleteRebuild)
        [ObservableProperty] private bool _completeRebuild = false;
        [ObservableProperty] private bool _hasVanillaBackup = false;
        [ObservableProperty] private MusicSlotEntry? _selectedSlot;
        [ObservableProperty] private int _slotCount;

        private readonly List<string> _registeredPckPaths = [];

        // Game name passed by the parent window — used for vanilla base restore
        private string _gameName = "";

        // Controls whether music.pck auto-syncs after every PCK change
        [ObservableProperty] private bool _autoSyncEnabled = true;

        // Reverse lookup: BNK FileID → Index_Id (built by parent window)
        private Dictionary<uint, int> _fileIdToIndex = new();

        [ObservableProperty] private string _musicPckStatus = "Not linked";
        [ObservableProperty] private BulkObservableCollection<MusicSlotEntry> _slots = new();
        [ObservableProperty] private string _statusText = "Ready. Open or create a Custom_Music.pck file.";
        [ObservableProperty] private string _loadedFileName = "";
        [ObservableProperty] private string _musicIdRange = "—";
        [ObservableProperty] private string _calcMusicId = "3000";
        [ObservableProperty] private string _calcFileId = "1,080,000,000";
        [ObservableProperty] private string _calcSound1Id = "1,081,000,000";
        [ObservableProperty] private string _calcSound2Id = "1,082,000,000";
        [ObservableProperty] private string _jsfbSuperstarName = "";
        [ObservableProperty] private string _jsfbTrackName = "";
        [ObservableProperty] private string _jsfbMusicCue = "0";
        [ObservableProperty] private string _batchStartId = "3000";
        [ObservableProperty] private string _batchCount = "10";
        [ObservableProperty] private string _pckBrowserSubtitle = "No PCK loaded";
        [ObservableProperty] private string _libraryStats = "No library loaded";

        // Sorted slots for search (rebuild view from this)
        private List<MusicSlotEntry> _allSortedSlots = new();
        private string _slotSearchText = "";
        [ObservableProperty] private string _slotFilterStatus = "";

        // Debounce timer for JSFB saves (fields/properties)
        private Timer? _jsfbSaveTimer;

        // Re-entrance guard for PerformAutoSyncAsync — prevents concurrent runs and
        // _currentPck reassignment conflicts within a single sync cycle.
        private readonly object _syncLock = new();
        [ObservableProperty] private string _backupStatus = string.Empty;
        [ObservableProperty] private string _jsfbLibraryStatus = "";

        public string JsfbStorageBadge => Directory.Exists(AppSettingsService.Current.BakeFolderPath) ? "Saved to bake folder" : "Not saved";

        public CustomMusicWindowViewModel(Window window, MusicListService? sharedMusicList = null, Dictionary<uint, int>? sharedFileIdToIndex = null, string? sharedMusicPckPath = null, string? sharedGameName = null)
        {
            _window = window;
            _pckService = new CustomMusicPckService();
            _bankExtender = new MusicBankExtenderService();
            _vgmStream = new VgmStreamService();
            _vgmStream.Detect();
            // Use factory to select platform-appropriate audio player
            _audioPlayback = AudioPlaybackFactory.Create();
            _musicMapping = new MusicMappingService();
            _soundDatabase = new SoundDatabaseService();
            _bnkPckData = new BnkPckDataService();

            // Restore shared game state from parent window
            _gameName = sharedGameName ?? "";
            // A shared library is reused only when it is already loaded. Otherwise this window
            // works with its own MusicListService.
            if (sharedMusicList != null && sharedMusicList.IsLoaded)
            {
                _musicList = sharedMusicList;
            }
            else
            {
                _musicList = new MusicListService();
            }

            // Restore FileID mapping if available
            if (sharedFileIdToIndex != null && sharedFileIdToIndex.Count > 0)
            {
                // Copied, so later changes to the parent's dictionary don't reach this window, and
                // changes here don't reach the parent.
                _fileIdToIndex = new Dictionary<uint, int>(sharedFileIdToIndex);
            }

            // Auto-link music.pck if provided from parent window
            if (!string.IsNullOrEmpty(sharedMusicPckPath) && File.Exists(sharedMusicPckPath))
            {
                _musicPckPath = sharedMusicPckPath;
                try
                {
                    var profile = MusicBankExtenderService.DetectGameProfile(sharedMusicPckPath);
                    _bankExtender.SetProfile(profile);
                    // If we don't have the game name from shared state, get it from detect
                    if (string.IsNullOrEmpty(_gameName) && !string.IsNullOrEmpty(profile.GameId))
                    {
                        _gameName = profile.GameId;
                    }
                }
                catch (Exception ex)
                {
                    // Profile detection failed - continue without it
                    System.Diagnostics.Debug.WriteLine($"[CustomMusicWindow] Could not detect game profile: {ex.Message}");
                }
                var dir = Path.GetDirectoryName(_musicPckPath);
                // The watcher covers every *.pck in music.pck's own folder.
                if (dir != null) StartWatching(dir);
                UpdateMusicPckStatus();
            }

            RefreshLibraryStats();
            // Must come after _gameName and _musicPckPath are set above, since the vanilla path is
            // derived from them. Runs whether or not a music.pck was linked.
            RefreshVanillaBackupStatus();
            SetupBakeWatcher();
        }

        // Called from DataView when the View is constructed lazily after the ViewModel was
        // passed in — allows the ViewModel to access the Window for file dialogs.
        public void SetWindow(Window window) => _window = window;

        // IDisposable: cleanup native audio backends and timers
        public void Dispose()
        {
            // Second and later calls return at once.
            if (_disposed) return;
            _disposed = true;

            // Watchers are stopped first so no new event can create a debounce timer after the
            // timers are disposed.
            StopWatching();
            StopBakeWatcher();
            _debounceTimer?.Dispose();
            _bakeDebounceTimer?.Dispose();

            _jsfbSaveTimer?.Dispose();
            _slotSearchDebounce?.Dispose();

            // Dispose native audio backends to release file handles
            _audioPlayback.Dispose();
            _vgmStream.Dispose();
        }

        // ── Vanilla Base Helpers ──────────────────────────────────────

        private string GetVanillaMusicPckPath()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;

            // Priority 1: Use the explicit game name from the parent window — no detection needed
            if (!string.IsNullOrEmpty(_gameName))
            {
                // If this game's folder has no music.pck, fall through to detection from the
                // linked path instead of failing.
                string gameSpecific = Path.Combine(baseDir, "Data", "Games", _gameName, "music.pck");
                if (File.Exists(gameSpecific)) return gameSpecific;
            }

            string knownGame = _gameName;

            // Priority 2: Detect from open PCK path (e.g. WWE2K24_Showcase → WWE2K24)
            if (!string.IsNullOrEmpty(_musicPckPath) && File.Exists(_musicPckPath))
            {
                try
                {
                    // A detection failure is swallowed and falls through to the fixed fallback
                    // path.
                    var profile = MusicBankExtenderService.DetectGameProfile(_musicPckPath);
                    if (!string.IsNullOrEmpty(profile.GameId))
                    {
                        if (string.IsNullOrEmpty(knownGame)) knownGame = profile.GameId;
                        string detected = Path.Combine(baseDir, "Data", "Games", profile.GameId, "music.pck");
                        if (File.Exists(detected)) return detected;
                    }
                }
                catch { }
            }

            // The known game's own path (or the fallback path when no game is known) is returned
            // even when no file exists there. Callers test
            // File.Exists, so HasVanillaBackup becomes false and RestoreVanillaBaseAsync reports
            // the game as missing.
            return Path.Combine(baseDir, "Data", "Games", !string.IsNullOrEmpty(knownGame) ? knownGame : "WWE2K25", "music.pck");
        }

        private void RefreshVanillaBackupStatus()
        {
            HasVanillaBackup = File.Exists(GetVanillaMusicPckPath());
        }

        private async Task<bool> RestoreVanillaBaseAsync(string targetPath)
        {
            string vanillaPath = GetVanillaMusicPckPath();
            if (!File.Exists(vanillaPath))
            {
                string game = !string.IsNullOrEmpty(_gameName) ? _gameName : "the selected game";
                StatusText = $"⚠ Vanilla music.pck not found for {game}. Check Data/Games/ folder. Full Rebuild unavailable.";
                return false;
            }

            try
            {
                StatusText = "📦 Restoring vanilla music.pck base for complete rebuild...";
                // File.Copy runs on the thread pool so copying a large music.pck doesn't block the
                // UI. overwrite replaces the linked music.pck in place.
                await Task.Run(() => File.Copy(vanillaPath, targetPath, overwrite: true));
                return true;
            }
            catch (Exception ex)
            {
                StatusText = $"Failed to restore vanilla base: {ex.Message}";
                return false;
            }
        }

        // ── Debounced JSFB save ───────────────────────────────────────────────

        private void DebouncedJsfbSave()
        {
            // Same restart pattern as the auto-sync, so only the last call within 2000 ms saves. A
            // period of Timeout.Infinite makes the timer fire once.
            _jsfbSaveTimer?.Dispose();
            _jsfbSaveTimer = new Timer(async _ =>
            {
                try
                {
                // Run save off the UI thread — no UI touches inside SaveCachedStateAsync
                await Task.Run(async () =>
                {
                    await _musicList.SaveCachedStateAsync().ConfigureAwait(false);
                    // Update library status on UI thread after the save completes
                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        _musicList.GetLibraryStatusSummary(out int bakeCount, out int cacheCount, out string source);
                        // Runs on the UI thread because it sets a bound property, and only after
                        // the save has finished so the counts reflect it.
                        JsfbLibraryStatus = bakeCount > 0
                            ? $"{bakeCount} entries • {JsfbStorageBadge}"
                            : cacheCount > 0
                                ? $"{cacheCount} entries • Cached (not in bake folder)"
                                : "No library loaded — use Batch Generate";
                    });
                });
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[CustomMusicWindow] Library save failed: {ex.Message}");
                }
            }, null, 2000, Timeout.Infinite);
        }

        private bool _isPopulatingJsfb;

        private Timer? _slotSearchDebounce;

        // ── Properties ────────────────────────────────────────────────────────

        public bool HasPckLoaded => _currentPck != null;

        // ── Library Commands ─────────────────────────────────────────────

        private void RefreshLibraryStats()
        {
            if (!_musicList.IsLoaded)
            {
                LibraryStats = "No library loaded";
                return;
            }

            int count = _musicList.Count;
            string bakeIndicator = "";

            var settings = AppSettingsService.Current;
            var bakeFolder = settings.BakeFolderPath;
            // The "Bake folder linked" note only appears when the configured folder exists on
            // disk.
            if (!string.IsNullOrEmpty(bakeFolder) && Directory.Exists(bakeFolder))
            {
                bakeIndicator = " • Bake folder linked";
            }

            LibraryStats = $"{count} music entries{bakeIndicator}";
        }

        // ── File Watcher ─────────────────────────────────────────────────

        private void StartWatching(string directory)
        {
            // Any previous watcher is released first, so only one folder is watched at a time. A
            // missing folder leaves nothing watched.
            StopWatching();
            if (!Directory.Exists(directory)) return;

            try
            {
                _watcher = new FileSystemWatcher(directory)
                {
                    Filter = "*.pck",
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    EnableRaisingEvents = true
                };
                _watcher.Changed += OnPckFileChanged;
                _watcher.Created += OnPckFileChanged;
                _watcher.Renamed += OnPckFileRenamed;
            }
            catch (Exception ex)
            {
                // File system watching is a nice-to-have; continue if it fails
                System.Diagnostics.Debug.WriteLine($"[CustomMusicWindow] Could not start file watching: {ex.Message}");
            }
        }

        private void StopWatching()
        {
            if (_watcher != null)
            {
                _watcher.EnableRaisingEvents = false;
                _watcher.Changed -= OnPckFileChanged;
                _watcher.Created -= OnPckFileChanged;
                _watcher.Renamed -= OnPckFileRenamed;
                _watcher.Dispose();
                _watcher = null;
            }
        }

        private void SetupBakeWatcher()
        {
            StopBakeWatcher();
            var settings = AppSettingsService.Current;
            string bakeDir = settings.BakeFolderPath;
            // If no bake folder is configured or it doesn't exist, no watcher is created.
            // RefreshBakeWatcher builds one once a valid path is set.
            if (string.IsNullOrEmpty(bakeDir) || !Directory.Exists(bakeDir)) return;

            try
            {
                // With IncludeSubdirectories, a MusicList.jsfb anywhere below the bake folder
                // triggers a merge, not only one at the top level.
                _bakeWatcher = new FileSystemWatcher(bakeDir)
                {
                    Filter = "MusicList.jsfb",
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    IncludeSubdirectories = true,
                    EnableRaisingEvents = true
                };
                _bakeWatcher.Changed += OnBakeFileChanged;
                _bakeWatcher.Created += OnBakeFileChanged;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[CustomMusicWindow] Could not start bake watch: {ex.Message}");
            }
        }

        private void StopBakeWatcher()
        {
            if (_bakeWatcher != null)
            {
                _bakeWatcher.EnableRaisingEvents = false;
                _bakeWatcher.Changed -= OnBakeFileChanged;
                _bakeWatcher.Created -= OnBakeFileChanged;
                _bakeWatcher.Dispose();
                _bakeWatcher = null;
            }
        }

        // Called when the bake folder path changes — re-setup the watcher.
        public void RefreshBakeWatcher() => SetupBakeWatcher();

        // Import MusicList.jsfb into the in-memory library when the bake folder changes,
        // so new entries discovered in-game are available for auto-sync.
        private void OnBakeFileChanged(object sender, FileSystemEventArgs e)
        {
            // Waits 1000 ms after the last MusicList.jsfb event, plus the 500 ms delay in
            // MergeBakeJsfbAsync. A save is therefore merged about 1.5 s after the file stops
            // changing.
            _bakeDebounceTimer?.Dispose();
            _bakeDebounceTimer = new Timer(_ =>
            {
                Dispatcher.UIThread.Post(async () =>
                {
                    await MergeBakeJsfbAsync(e.FullPath);
                });
            }, null, 1000, Timeout.Infinite);
        }

        // Merges the bake folder's MusicList.jsfb into _musicList and refreshes the
        // slot names of the open PCK when new entries were added.
        private async Task MergeBakeJsfbAsync(string jsfbPath)
        {
            try
            {
                await Task.Delay(500); // Let file finish writing
                // MergeBakeFolder returns how many entries were new. With 0, nothing is cached and
                // slot names are left as they are.
                var added = await Task.Run(() => _musicList.MergeBakeFolder());
                if (added > 0)
                {
                    // Persist the newly merged content to the cached library so it
                    // stays usable after the editor is closed.
                    string? libraryDir = null;
                    // The cache goes next to the open PCK if there is one, otherwise next to
                    // music.pck. With neither, the merged entries stay in memory only.
                    if (_currentPck != null)
                        libraryDir = Path.GetDirectoryName(_currentPck.FilePath);
                    else if (_musicPckPath != null)
                        libraryDir = Path.GetDirectoryName(_musicPckPath);

                    if (!string.IsNullOrEmpty(libraryDir))
                    {
                        try
                        {
                            // Extend the cached library with the merged entries
                            await Task.Run(() => _musicList.UpdateCacheEntries(libraryDir));
                        }
                        catch { /* cache extension is best-effort */ }
                    }

                    if (_currentPck != null)
                    {
                        ResolveSlotNames(_currentPck);
                        RefreshSlotDisplay();
                    }
                    StatusText = $"✓ Merged {added} new entries from bake folder ({_musicList.Count} in library)";
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[BakeWatcher] Merge failed: {ex.Message}");
            }
        }

        // Scans the given music PCKs and writes every non-placeholder slot with a
        // resolved music ID as a MusicEntry into the bake folder's MusicList.jsfb.
        private void SyncBakeJsfbFromPcks(List<string> pckPaths)
        {
            var allEntries = new List<MusicListService.MusicEntry>();

            foreach (var filePath in pckPaths)
            {
                try
                {
                    // A null parse result or an exception skips only this file. Entries from the
                    // other PCKs are still collected.
                    var pck = _pckService.ParsePck(filePath);
                    if (pck == null) continue;

                    var metadata = CustomMusicPckService.LoadMetadata(filePath);
                    CustomMusicPckService.DetectScheme(pck);

                    foreach (var slot in pck.Entries)
                    {
                        if (slot.IsPlaceholder) continue;

                        // The music ID is resolved in this order: the slot's own ID, then the
                        // sidecar metadata looked up by FileId, then _fileIdToIndex from the
                        // parent window. A negative value means unresolved at each step, and slots
                        // still negative are left out.
                        int musicId = slot.MusicId;
                        // Multi-FileID: if sidecar gives -1 (shared FileID), look up via registry
                        if (musicId < 0 && metadata != null)
                        {
                            int metaId = metadata.GetMusicId(slot.FileId);
                            if (metaId >= 0) musicId = metaId;
                        }
                        // If still -1, try reverse mapping (bnpsoundfile_*.bnk → Index_Id)
                        if (musicId < 0 && _fileIdToIndex.TryGetValue(slot.FileId, out var reverseMapped))
                        {
                            musicId = reverseMapped;
                        }
                        if (musicId < 0) continue;

                        // Names and flags come from the library entry with the same index when
                        // there is one, so existing entries keep their values. Otherwise the
                        // slot's names are used, with Type 4, ForceUnlock 1 and HideId 0 as
                        // defaults.
                        var vanilla = _musicList.GetByIndex(musicId);
                        allEntries.Add(new MusicListService.MusicEntry
                        {
                            IndexId = musicId,
                            SuperstarName = vanilla?.SuperstarName ?? slot.SuperstarName ?? "",
                            TrackName = vanilla?.TrackName ?? slot.TrackName ?? "",
                            Type = vanilla?.Type ?? 4,
                            ForceUnlock = vanilla?.ForceUnlock ?? 1,
                            HideId = vanilla?.HideId ?? 0
                        });
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[SyncBakeJsfb] Failed on {filePath}: {ex.Message}");
                }
            }

            // If no PCK yields a resolvable slot, the bake MusicList.jsfb is not written at all.
            if (allEntries.Count > 0)
                _musicList.SyncAllEntriesToBakeJsfb(allEntries);
        }

        private void OnPckFileChanged(object sender, FileSystemEventArgs e)
        {
            // Copying the vanilla base and syncing both write to music.pck. Both watcher handlers
            // drop that name, so a sync does not schedule another sync.
            var fileName = Path.GetFileName(e.FullPath);

            // Only exclude music.pck (the output file we write during sync)
            if (fileName.Equals("music.pck", StringComparison.OrdinalIgnoreCase))
                return;

            // Skip backup/temp files
            if (!fileName.EndsWith(".pck", StringComparison.OrdinalIgnoreCase))
                return;

            DebouncedAutoSync();
        }

        private void OnPckFileRenamed(object sender, RenamedEventArgs e)
        {
            var fileName = Path.GetFileName(e.FullPath);

            // Skip renames to music.pck (our output file during sync).
            // Other .pck renames (custom music PCKs) SHOULD trigger sync.
            if (fileName.Equals("music.pck", StringComparison.OrdinalIgnoreCase))
                return;

            // Also skip backup/temp files that might be renamed during sync
            if (!fileName.EndsWith(".pck", StringComparison.OrdinalIgnoreCase))
                return;

            DebouncedAutoSync();
        }

        private void DebouncedAutoSync()
        {
            // AutoSyncEnabled and the music.pck path are read when the event arrives.
            // PerformAutoSyncAsync checks the path again when the timer actually fires.
            if (!AutoSyncEnabled)
            {
                System.Diagnostics.Debug.WriteLine($"[DebouncedAutoSync] AutoSync disabled, skipping");
                return;
            }
            if (string.IsNullOrEmpty(_musicPckPath) || !File.Exists(_musicPckPath))
            {
                System.Diagnostics.Debug.WriteLine($"[DebouncedAutoSync] musicPckPath not set or file missing");
                return;
            }

            // Each event disposes the pending timer and starts a new one-shot 500 ms timer. A
            // burst of writes to one PCK therefore gives a single sync 500 ms after the last
            // event. The callback runs on a thread-pool thread and hops to the UI thread because
            // the sync sets bound properties.
            _debounceTimer?.Dispose();
            System.Diagnostics.Debug.WriteLine($"[DebouncedAutoSync] Scheduling auto-sync in 500ms...");
            _debounceTimer = new Timer(async _ =>
            {
                System.Diagnostics.Debug.WriteLine($"[DebouncedAutoSync] Timer fired! Invoking PerformAutoSyncAsync");
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    await PerformAutoSyncAsync();
                });
            }, null, 500, Timeout.Infinite);
        }

        private async Task PerformAutoSyncAsync()
        {
            // Fast exit without taking the lock. The flag is tested again under _syncLock below,
            // so two callers can never both get past that point.
            if (_isSyncing) return;
            if (string.IsNullOrEmpty(_musicPckPath) || !File.Exists(_musicPckPath)) return;

            // Guard: prevent concurrent sync — a concurrent enter could reassign
            // _currentPck mid-sync.
            lock (_syncLock) { if (_isSyncing) return; _isSyncing = true; }
            try
            {
                // CompleteRebuild mode: restore vanilla base before running sync
                if (CompleteRebuild)
                {
                    // Returning here still runs the finally block, which clears _isSyncing so
                    // later syncs are not blocked. Without a vanilla base the sync is skipped
                    // entirely rather than run over the current music.pck.
                    if (!await RestoreVanillaBaseAsync(_musicPckPath))
                        return; // Fail safe — no vanilla base available
                }

                StatusText = CompleteRebuild
                    ? "🔨 Auto-rebuild: restoring vanilla base and syncing..."
                    : "🔄 Auto-syncing music.pck (scanning all PCKs in directory)...";

                // Scans every PCK in music.pck's folder, not only the one open in the editor.
                // _fileIdToIndex is passed so shared FileIDs can be mapped to an Index_Id.
                var syncResult = await Task.Run(() => _bankExtender.SyncAllPcksInDirectory(_musicPckPath, _fileIdToIndex));

                if (syncResult.Success)
                {
                    StatusText = $"✓ Auto-synced: {syncResult.CustomObjectsAdded} HIRC objects across {syncResult.PcksSynced} PCK(s)" +
                        (syncResult.VanillaSkipped > 0 ? $", {syncResult.VanillaSkipped} vanilla skipped" : "");

                    UpdateMusicPckStatus();

                    // Reload the open PCK to show updated content
                    if (_currentPck != null && File.Exists(_currentPck.FilePath))
                    {
                        // This runs while _isSyncing is still set. A debounced sync that fires
                        // during the reload returns at the first check and is not queued.
                        await LoadPckAsync(_currentPck.FilePath);
                    }
                }
                else
                {
                    StatusText = $"Auto-sync failed: {syncResult.Error}";
                }
            }
            catch (Exception ex)
            {
                StatusText = $"Auto-sync error: {ex.Message}";
            }
            finally { lock (_syncLock) { _isSyncing = false; } }
        }

        // A file is a vanilla game PCK if its name is "music.pck" or matches
        // the game's future-SKU pattern "music_NNNNNNNNNN.pck" where N is any digit.
        private static bool IsVanillaMusicPck(string fileName)
        {
            // Check exact name case-insensitively
            var lower = fileName.ToLowerInvariant();
            if (lower == "music.pck") return true;

            // Check if it matches music_NNNNNNNNNN.pck pattern (any digit)
            // This is a generic pattern for game-specific PCK files
            return System.Text.RegularExpressions.Regex.IsMatch(lower, @"^music_\d+\.pck$");
        }

        // ── Commands ─────────────────────────────────────────────────────

        private void UpdateMusicPckStatus()
        {
            if (string.IsNullOrEmpty(_musicPckPath) || !File.Exists(_musicPckPath))
            {
                MusicPckStatus = "Not linked";
                return;
            }

            var dir = Path.GetDirectoryName(_musicPckPath);
            if (string.IsNullOrEmpty(dir))
            {
                MusicPckStatus = Path.GetFileName(_musicPckPath);
                return;
            }

            // The count excludes music.pck and *.vanilla.pck backups. Every other name in the
            // folder is counted, including music_<digits>.pck.
            var customPcks = Directory.GetFiles(dir, "*.pck")
                .Where(f => {
                    var fn = Path.GetFileName(f);
                    // Exclude music.pck and vanilla backups
                    return !fn.Equals("music.pck", StringComparison.OrdinalIgnoreCase)
                        && !f.EndsWith(".vanilla", StringComparison.OrdinalIgnoreCase)
                        && !fn.EndsWith(".vanilla.pck", StringComparison.OrdinalIgnoreCase);
                })
                .ToList();
            string syncIcon = AutoSyncEnabled ? "🔄" : "⏸";

            MusicPckStatus = $"{syncIcon} {Path.GetFileName(_musicPckPath)} ({customPcks.Count} music PCK{(customPcks.Count != 1 ? "s" : "")} in directory)";
        }

        [RelayCommand]
        private async Task OpenPckAsync()
        {
            var storageProvider = Window.StorageProvider;
            var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Open Custom_Music.pck",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("PCK Files") { Patterns = new[] { "*.pck" } },
                    new FilePickerFileType("All Files") { Patterns = new[] { "*.*" } }
                }
            });

            // A cancelled picker returns an empty list. AllowMultiple is false, so at most one
            // file comes back.
            if (files.Count == 0) return;

            var filePath = files[0].Path.LocalPath;
            await LoadPckAsync(filePath);
        }
    }
}
