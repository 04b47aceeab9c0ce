/*
 * Fills and filters the visible sound list, adds slots to an open package file, recovers names
 * from a wordlist or a JSON database, and browses installed games. One file's entries are kept in
 * _allSounds, and a cross-file index is kept in _searchIndex, built from the parsed packages in
 * _indexedPckData. ApplySearchFilter decides which of these lists goes into Sounds.
 * LoadPckFromGameAsync either rebuilds the list from cached index data or falls back to
 * LoadFileAsync. Commands report progress and results through StatusText, and both name recovery
 * commands also store what they find in _soundDatabase.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using SoundFactory.Services;
using SoundFactory.Models;

namespace SoundFactory.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        // ── Observable Properties ────────────────────────────────────────
        public BulkObservableCollection<SoundEntry> Sounds
        {
            get => _sounds;
            // The notification is raised only when a different collection instance is assigned;
            // the rest of this code changes the contents through Replace on the same instance
            // instead.
            private set { if (_sounds != value) { _sounds = value; OnPropertyChanged(); } }
        }

        // ── Player State ─────────────────────────────────────────────────────
        public bool ShowPlayer => HasAudioLoaded || IsPlaying || IsPaused;

        // ── Categories ───────────────────────────────────────────────────────
        public bool HasMultipleCategories => Categories.Count > 1;

        // ── Volume ───────────────────────────────────────────────────────────
        public int VolumePercent => (int)(Volume * 100);

        /// <summary>
        /// This reads a field, so any code that changes _isPckFile has to raise the IsPckFile
        /// notification itself, as the empty-search branch and the cached load path do.
        /// </summary>
        public bool IsPckFile => _isPckFile;

        /// <summary>
        /// The toolkit turns this method into a bindable AddSlotToPckCommand; the Async suffix is
        /// dropped from the generated name.
        /// </summary>
        [RelayCommand]
        private async Task AddSlotToPckAsync()
        {
            // The method needs an open package with parsed info and a path, because the extension
            // writes to that path and the method then reloads it.
            if (!_isPckFile || _currentPckInfo == null || string.IsNullOrEmpty(CurrentFilePath)) return;

            // The spinner accepts whole counts from 1 to 10,000,000, and the N0 format shows them
            // with group separators, for example 10,000.
            var inputBox = new Avalonia.Controls.NumericUpDown
            {
                Value = 1,
                Minimum = 1,
                Maximum = 10000000,
                Increment = 1,
                FormatString = "N0",
                FontSize = 14,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
            };

            // This stays null unless Add is pressed, so Cancel or closing the window leaves it
            // null and the method ends right after the dialog.
            int? resultCount = null;

            var dialog = new Avalonia.Controls.Window
            {
                Title = "Add Slots",
                Width = 340,
                Height = 200,
                WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
                Background = Avalonia.Media.Brush.Parse("#18181b"),
                CanResize = false
            };

            var confirmBtn = new Avalonia.Controls.Button
            {
                Content = "Add",
                Background = Avalonia.Media.Brush.Parse("#052e16"),
                Foreground = Avalonia.Media.Brush.Parse("#22c55e"),
                Padding = new Avalonia.Thickness(20, 8),
                CornerRadius = new Avalonia.CornerRadius(6),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right
            };
            confirmBtn.Click += (_, _) =>
            {
                // Value is a nullable decimal: an empty box falls back to 1, and the cast drops
                // any fraction, so 2.7 becomes 2.
                resultCount = (int)(inputBox.Value ?? 1);
                dialog.Close();
            };

            var cancelBtn = new Avalonia.Controls.Button
            {
                Content = "Cancel",
                Background = Avalonia.Media.Brush.Parse("#27272a"),
                Foreground = Avalonia.Media.Brush.Parse("#a1a1aa"),
                Padding = new Avalonia.Thickness(20, 8),
                CornerRadius = new Avalonia.CornerRadius(6),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right
            };
            cancelBtn.Click += (_, _) => dialog.Close();

            var btnPanel = new Avalonia.Controls.StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                Children = { cancelBtn, confirmBtn }
            };

            var panel = new Avalonia.Controls.StackPanel
            {
                Margin = new Avalonia.Thickness(20),
                Spacing = 12,
                Children =
                {
                new Avalonia.Controls.TextBlock { Text = $"Currently {Sounds.Count} entries in {CurrentFileName}", Foreground = Avalonia.Media.Brush.Parse("#a1a1aa"), FontSize = 12 },
                new Avalonia.Controls.TextBlock { Text = "Slots to add:", Foreground = Avalonia.Media.Brush.Parse("#fafafa"), FontSize = 13, FontWeight = Avalonia.Media.FontWeight.SemiBold },
                inputBox,
                btnPanel
            }
            };
            dialog.Content = panel;

            // A modal dialog needs an owner; without a classic desktop lifetime and a main window,
            // nothing is shown and nothing is added.
            if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop && desktop.MainWindow != null)
            {
                // Awaiting here suspends the method until the window closes, and resultCount then
                // holds the user's choice.
                await dialog.ShowDialog(desktop.MainWindow);
            }
            else
            {
                return;
            }

            // The method goes on only with a positive count taken from the Add button.
            if (resultCount == null || resultCount <= 0) return;

            int width = resultCount.Value;
            StatusText = $"Adding {width} slot(s) to {CurrentFileName}...";

            var pckService = new CustomMusicPckService();
            string? error = null;
            // ExtendPck runs on a worker thread so the UI stays responsive. error is captured by
            // the lambda, filled through the out parameter, and read only after the await
            // finishes.
            bool ok = await Task.Run(() => pckService.ExtendPck(CurrentFilePath, width, out error));

            if (ok)
            {
                StatusText = $"✓ Added {width} slot(s). Reloading...";
                // The path is held in a local so the final message names the file that was
                // extended, whatever the reload does to CurrentFilePath.
                var path = CurrentFilePath;
                // The extended file is reloaded from disk before the new entry count is reported.
                await LoadFileAsync(path!);
                StatusText = $"✓ Added {width} slot(s) to {System.IO.Path.GetFileName(path)} — now {Sounds.Count} entries";
            }
            else
            {
                StatusText = "Failed to add slots: " + error;
            }
        }

        // ── Search ───────────────────────────────────────────────────────────
        private void ApplySearchFilter()
        {
            // The change handler is detached from the entries now shown before any branch rebuilds
            // the list.
            UnsubscribeFromSoundEntries();

            // A selected category shows only its own entries; none, "" or "All" shows every entry.
            bool InSelectedCategory(SoundEntry s) =>
                string.IsNullOrEmpty(SelectedCategory) || SelectedCategory == "All" || s.Category == SelectedCategory;

            // An empty search restores a list. It shows the open file's entries if any are loaded,
            // otherwise the whole index if it is ready, and otherwise leaves Sounds unchanged.
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                // With a file loaded, the view leaves multi-file mode and shows that file's
                // entries narrowed by category. For example, 120 entries with 30 in the selected
                // category show 30.
                if (_allSounds.Count > 0)
                {
                    if (IsMultiFileMode) IsMultiFileMode = false;
                    var shown = _allSounds.Where(InSelectedCategory).ToList();
                    foreach (var s in shown)
                        s.PropertyChanged += OnSoundEntryPropertyChanged;
                    Sounds.Replace(shown);
                    StatusText = $"Showing {shown.Count} sounds from {CurrentFileName ?? "current file"}.";
                    return;
                }

                // With no file loaded but a ready index, every indexed entry from every file is
                // shown, and the category filter is not applied here.
                if (_searchIndexReady && _searchIndex.Count > 0)
                {
                    IsMultiFileMode = true;
                    _isPckFile = true;
                    OnPropertyChanged(nameof(IsPckFile));
                    IndexedFileCount = _indexedPckData.Count;
                    foreach (var s in _searchIndex)
                        s.PropertyChanged += OnSoundEntryPropertyChanged;
                    Sounds.Replace(_searchIndex);
                    StatusText = $"Showing all {_searchIndex.Count} indexed sounds from {_indexedPckData.Count} files.";
                    return;
                }

                if (IsMultiFileMode) IsMultiFileMode = false;
                return;
            }

            // Text typed before the background index is ready only updates the status; this call
            // filters nothing.
            if (!_searchIndexReady)
            {
                StatusText = "Building search index... results will appear shortly.";
                return;
            }

            // Until the flag is set, the index is cleared and rebuilt from every cached package.
            // After that, the flag lets later searches skip this work.
            if (!_searchIndexFullyBuilt && _indexedPckData.Count > 0)
            {
                _searchIndex.Clear();
                foreach (var (path, info) in _indexedPckData)
                {
                    var entries = BuildEntriesFromPckInfo(info, path);
                    _searchIndex.AddRange(entries);
                }
                _searchIndexFullyBuilt = true;
            }

            if (_searchIndex.Count == 0)
            {
                StatusText = "Search index is empty — no game selected or no PCK files found.";
                return;
            }

            // The lowercased copy is used for the substring checks, and a query that parses as an
            // integer, such as 1234, also enables exact ID matching.
            string searchLower = SearchText.ToLowerInvariant();
            bool isNumericSearch = int.TryParse(SearchText, out int numericSearch);

            var filtered = _searchIndex
                .Where(s =>
                {
                    // For a numeric query, an entry matches if its IndexId or FileId equals the
                    // number, or if its decimal file ID text contains the digits. For example, 123
                    // matches an entry whose FileIdDecimal is 4123000.
                    if (isNumericSearch)
                    {
                        if (s.IndexId == numericSearch) return true;
                        if ((int)s.FileId == numericSearch) return true;
                        if (s.FileIdDecimal.Contains(searchLower)) return true;
                    }

                    if (s.Name?.Contains(searchLower, StringComparison.OrdinalIgnoreCase) == true) return true;

                    // Non-numeric queries are checked against the decimal ID text too. This uses
                    // string.Contains, which is ordinal and case-sensitive, against the lowercased
                    // query.
                    if (!isNumericSearch && s.FileIdDecimal.Contains(searchLower)) return true;

                    // Matching the source package name means typing a file name lists every entry
                    // from that package.
                    if (s.SourceFileName.Contains(searchLower, StringComparison.OrdinalIgnoreCase)) return true;

                    return false;
                })
                .Where(InSelectedCategory)
                .ToList();

            // Each result is hooked to the entry change handler and given its saved metadata
            // before it is shown.
            foreach (var s in filtered)
                s.PropertyChanged += OnSoundEntryPropertyChanged;
            ApplyMetadataToSearchResults(filtered);

            // Search results always switch to multi-file mode, even with one file open, because
            // they can come from any indexed package.
            IsMultiFileMode = true;
            IndexedFileCount = _indexedPckData.Count;
            _isPckFile = true;
            Sounds.Replace(filtered);
            StatusText = $"[{IndexedFileCount} files] {filtered.Count} results for \"{SearchText}\"";
        }

        // ── Commands ─────────────────────────────────────────────────────────
        [RelayCommand]
        private void SelectCategory(string category)
        {
            // The chosen name is compared with SoundEntry.Category in ApplySearchFilter, where
            // null, an empty string or "All" shows every entry.
            SelectedCategory = category;
        }

        // ══════════════════════════════════════════════════════════════════════
        //  NAME RECOVERY (Wwise Wordlist)
        // ══════════════════════════════════════════════════════════════════════

        [RelayCommand]
        private async Task RecoverNamesFromFileAsync()
        {
            // Recovery targets the file IDs of the entries now listed, so an empty list leaves
            // nothing to match.
            if (Sounds.Count == 0)
            {
                StatusText = "No sounds loaded - open a PCK file first";
                return;
            }

            TopLevel? topLevel = GetTopLevel();
            if (topLevel == null) return;

            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Select Wordlist File",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                new FilePickerFileType("Text Files") { Patterns = new[] { "*.txt" } },
                new FilePickerFileType("All Files") { Patterns = new[] { "*.*" } }
            }
            });
            // If the picker is dismissed, the method returns without touching any state.
            if (files.Count == 0) return;

            // IsRecoveringNames is cleared in the finally block, so a failed read or match never
            // leaves the busy state on.
            IsRecoveringNames = true;
            NameRecoveryStatus = "Loading wordlist...";

            try
            {
                string filePath = files[0].Path.LocalPath;

                string[] wordlist = await File.ReadAllLinesAsync(filePath);
                // Blank and whitespace-only lines are dropped, so they are never tested as
                // candidates.
                wordlist = wordlist.Where(w => !string.IsNullOrWhiteSpace(w)).ToArray();

                // The targets are the distinct IDs of the listed entries, which may be search
                // results from several files; repeated IDs collapse to one.
                var fileIds = Sounds.Select(s => s.FileId).Distinct().ToList();
                var recovery = new WwiseNameRecovery(fileIds);

                // Progress<T> reports to the context captured when it is created, and the extra
                // UI-thread post keeps the status write on the UI thread either way. A report with
                // a lastFound name shows that name; otherwise it shows the running counts.
                var progress = new Progress<(int tested, int found, string? lastFound)>(p =>
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        NameRecoveryStatus = p.lastFound != null
                            ? $"Found {p.found}: {p.lastFound}"
                            : $"Tested {p.tested:N0} | Found {p.found}";
                    });
                });

                StatusText = $"Testing {wordlist.Length} words with affixes...";
                // The returned count is only used in the messages; the actual names are read from
                // RecoveredNames afterwards.
                int found = await recovery.RecoverWithWordlistAsync(wordlist, true, progress);

                int applied = 0;
                foreach (var sound in Sounds)
                {
                    if (recovery.RecoveredNames.TryGetValue(sound.FileId, out var name))
                    {
                        // Only entries that still carry the default "Sound " name are renamed, so
                        // "Sound 42" is replaced but an already named entry is kept.
                        if (sound.Name.StartsWith("Sound "))
                        {
                            sound.Name = name;
                            sound.RefreshName();
                            applied++;
                        }
                    }
                }

                // Every recovered name is stored in the database, including IDs whose entry was
                // skipped above because it already had a name.
                foreach (var kvp in recovery.RecoveredNames)
                    _soundDatabase.SetName(kvp.Key, kvp.Value);

                NameRecoveryStatus = $"Done! Found {found} names";
                StatusText = $"Wordlist recovery: {found} names found, {applied} applied";
            }
            catch (Exception ex)
            {
                StatusText = $"Error: {ex.Message}";
                NameRecoveryStatus = "Error";
            }
            finally
            {
                IsRecoveringNames = false;
            }
        }

        /// <summary>
        /// This follows the same flow as the wordlist command, but the names come from matching the
        /// chosen JSON file against the listed file IDs.
        /// </summary>
        [RelayCommand]
        private async Task RecoverNamesFromJsfbAsync()
        {
            if (Sounds.Count == 0)
            {
                StatusText = "No sounds loaded - open a PCK file first";
                return;
            }

            TopLevel? topLevel = GetTopLevel();
            if (topLevel == null) return;

            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Select JSFB JSON File (music database)",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                new FilePickerFileType("JSON Files") { Patterns = new[] { "*.json" } },
                new FilePickerFileType("All Files") { Patterns = new[] { "*.*" } }
            }
            });
            if (files.Count == 0) return;

            IsRecoveringNames = true;
            NameRecoveryStatus = "Parsing JSFB data...";

            try
            {
                string filePath = files[0].Path.LocalPath;
                var fileIds = Sounds.Select(s => s.FileId).Distinct().ToList();
                var recovery = new JsfbNameRecovery(fileIds);

                var progress = new Progress<(int tested, int found, string? lastFound)>(p =>
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        NameRecoveryStatus = p.lastFound != null
                            ? $"Found {p.found}: {p.lastFound}"
                            : $"Entries: {p.tested} | Found: {p.found}";
                    });
                });

                StatusText = "Matching JSFB entries against FileIDs...";
                int found = await recovery.ProcessJsfbFileAsync(filePath, progress);

                int applied = 0;
                foreach (var sound in Sounds)
                {
                    if (recovery.RecoveredNames.TryGetValue(sound.FileId, out var name))
                    {
                        // As with the wordlist command, only entries still named with the default
                        // "Sound " prefix take the recovered name.
                        if (sound.Name.StartsWith("Sound "))
                        {
                            sound.Name = name;
                            sound.RefreshName();
                            applied++;
                        }
                    }
                }

                // All JSFB matches are saved to the database, even ones not applied to a listed
                // entry.
                foreach (var kvp in recovery.RecoveredNames)
                    _soundDatabase.SetName(kvp.Key, kvp.Value);

                NameRecoveryStatus = $"Done! Found {found} names";
                StatusText = $"JSFB recovery: {found} names found, {applied} applied\n" +
                             $"Patterns tried: superstar names, track names, index IDs + prefixes/suffixes";
            }
            catch (Exception ex)
            {
                StatusText = $"Error: {ex.Message}";
                NameRecoveryStatus = "Error";
            }
            finally
            {
                IsRecoveringNames = false;
            }
        }

        // ══════════════════════════════════════════════════════════════════════
        //  GAME BROWSER
        // ══════════════════════════════════════════════════════════════════════

        [RelayCommand]
        private void SetListView() { IsListView = true; OnPropertyChanged(nameof(IsTileView)); }
        /// <summary>
        /// IsTileView gets its own notification alongside the IsListView change, so views bound to
        /// either one update.
        /// </summary>
        [RelayCommand]
        private void SetTileView() { IsListView = false; OnPropertyChanged(nameof(IsTileView)); }

        [RelayCommand]
        private async Task ToggleGameBrowserAsync()
        {
            // Games are rescanned each time the browser opens, but not when it closes.
            ShowGameBrowser = !ShowGameBrowser;
            if (ShowGameBrowser)
                await RefreshGamesAsync();
        }

        [RelayCommand]
        private async Task RefreshGamesAsync()
        {
            // The scanner service is created on first use and then kept for later scans and for
            // the path setting.
            _steamService ??= new SteamGameService();
            // The list and the selection are cleared before scanning, so the browser stays empty
            // while the scan runs.
            DetectedGames.Clear();
            SelectedGame = null;

            // The scan runs on a worker thread, and its results are added back on the calling
            // thread after the await.
            var games = await Task.Run(() => _steamService.ScanForGames());

            foreach (var game in games)
                DetectedGames.Add(game);

            if (games.Count == 0)
            {
                StatusText = "No WWE 2K games detected. Use Settings to configure Steam path.";
            }
            else
            {
                int totalPck = games.Sum(g => g.PckFiles.Count);
                if (games.Count > 0)
                {
                    // Each game name is turned into a version value and the highest one is chosen.
                    // OrderByDescending is stable, so on a tie the game found first in the scan
                    // wins.
                    var best = games.Select(g => (g, v: ExtractGameVersion(g.Name)))
                                    .OrderByDescending(x => x.v).First().g;
                    StatusText = $"Found {games.Count} WWE 2K game(s) — loading {best.Name} ({totalPck} PCK files)...";
                    SelectedGame = best;
                }
            }
        }

        [RelayCommand]
        private async Task SetSteamPathAsync()
        {
            TopLevel? topLevel = GetTopLevel();
            if (topLevel == null) return;

            var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Select Steam Installation Folder",
                AllowMultiple = false
            });

            if (folders.Count > 0)
            {
                _steamService ??= new SteamGameService();
                // The chosen folder is stored in the service before the rescan, so the refresh
                // searches under that folder.
                _steamService.SetSteamPath(folders[0].Path.LocalPath);
                await RefreshGamesAsync();
            }
        }

        // ══════════════════════════════════════════════════════════════════════
        //  FILE OPERATIONS
        // ══════════════════════════════════════════════════════════════════════

        [RelayCommand]
        private async Task LoadPckFromGameAsync(string? pckPath)
        {
            // A null or empty path from the browser is ignored.
            if (string.IsNullOrEmpty(pckPath)) return;

            try
            {
                // Leaving multi-file mode and clearing the search text first lets the chosen file
                // replace any cross-file results.
                if (IsMultiFileMode)
                    ExitMultiFileMode();

                ShowGameBrowser = false;
                SearchText = "";

                // ── INSTANT PATH: use cached data from background index ──
                if (_searchIndexReady && _indexedPckData.TryGetValue(pckPath, out var cachedInfo) && cachedInfo.EmbeddedFiles.Count > 0)
                {
                    // The cached path reuses the package already parsed by the background index,
                    // so the file is not read again. Temp files, the decoded audio cache and the
                    // entry handlers of the old file are released first.
                    CleanupExtractedFiles();
                    ClearWavCache();
                    UnsubscribeFromSoundEntries();

                    CurrentFilePath = pckPath;
                    CurrentFileName = Path.GetFileName(pckPath);
                    WindowTitle = "SoundFactory 1.05 - " + CurrentFileName;
                    _currentPckInfo = cachedInfo;
                    // Each package gets its own temp folder, created here if it is missing, and
                    // the list of extracted WEM files starts empty.
                    _extractedPckDir = WwisePckService.GetTempExtractionDir(pckPath);
                    Directory.CreateDirectory(_extractedPckDir);
                    _extractedWemFiles = new List<string>();
                    _isPckFile = true;

                    FormatInfo = $"Wwise AKPK Container (v{cachedInfo.Version})";
                    TotalSounds = cachedInfo.EmbeddedFiles.Count;
                    DetectedWwiseVersion = $"v{cachedInfo.Version} ({cachedInfo.WwiseVersionEstimate})";

                    // _allSounds keeps this file's full list, so a later empty search can restore
                    // it.
                    List<SoundEntry> entries = BuildEntriesFromPckInfo(cachedInfo, pckPath);
                    _allSounds.Clear();
                    _allSounds.AddRange(entries);
                    // Saved metadata for this package is loaded and applied to the entries before
                    // they are shown.
                    _currentMetadata = PckMetadataService.Load(pckPath);
                    ApplyMetadataToSounds();
                    Sounds.Replace(entries);

                    // Categories are ordered by size, largest first, after an All item that counts
                    // every entry. For example, 50 entries with 30 Music and 12 Voice give All
                    // (50), Music (30), Voice (12); entries with no category count only in All.
                    var catGroups = entries
                        .Where(e => !string.IsNullOrEmpty(e.Category))
                        .GroupBy(e => e.Category!)
                        .OrderByDescending(g => g.Count());

                    var cats = new List<CategoryItem> { new("All", entries.Count) };
                    foreach (var grp in catGroups)
                        cats.Add(new CategoryItem(grp.Key, grp.Count()));
                    Categories.Replace(cats);
                    // Clearing the selection makes the new file open unfiltered.
                    SelectedCategory = null;

                    // Names that still start with "Sound " or "Music ID " are the default ones, so
                    // they are not counted as named.
                    int named = entries.Count(e =>
                        !e.Name.StartsWith("Sound ") && !e.Name.StartsWith("Music ID "));
                    StatusText = $"Loaded {entries.Count} sound(s) from {CurrentFileName} • {named} named [instant]";

                    // The first entry is selected whenever the list is not empty.
                    if (Sounds.Count > 0) SelectedSound = Sounds[0];
                    OnPropertyChanged(nameof(IsPckFile));
                    RunIntegritySweep();
                    return;
                }

                // ── SLOW PATH: not in index yet, read with progress ──
                string fileName = Path.GetFileName(pckPath);
                // When a game is selected and the file name is not matched by IsMusicBank,
                // EnsureGameMusicBnkParsed is awaited before the file loads.
                if (SelectedGame != null && !IsMusicBank(fileName))
                    await EnsureGameMusicBnkParsed();

                // A package not yet in the index goes through the general loader, which reads it
                // from disk.
                await LoadFileAsync(pckPath);
            }
            catch (OperationCanceledException)
            {
                StatusText = "Loading cancelled.";
            }
            catch (Exception ex)
            {
                // Other failures report the file name and error and reset IsLoading; cancellation
                // above only updates the status.
                StatusText = $"Error loading {Path.GetFileName(pckPath)}: {ex.Message}";
                IsLoading = false;
            }
        }
    }
}
