using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LibVLCSharp.Shared;
using NAudio.Wave;
using SoundFactory.Models;
using SoundFactory.Services;
using SoundFactory.Views;

namespace SoundFactory.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
#pragma warning disable 1998
        /// <summary>
        /// The body contains no await, so it runs synchronously on the calling thread, and warning
        /// 1998 is suppressed for that. UI changes are posted through the dispatcher.
        /// </summary>
        private async Task LoadIndexAndPckInfoAsync(string filePath, List<SoundEntry> skeletonEntries, PckFileInfo pckInfo, Action onPckInfoLoaded, CancellationToken ct)
        {
            try
            {
                ct.ThrowIfCancellationRequested();

                // 1. Load sidecar caches in parallel on background threads
                var bnkMapping = new Dictionary<uint, int>();
                var bnkEventNames = new Dictionary<uint, string>();

                // 1a. Resolve File IDs from local .bnk sidecar (Preferred)
                try
                {
                    var bnkParser = new MusicBankParser();
                    // A parse failure only drops this source, and loading carries on with the
                    // others.
                    var bnkResult = bnkParser.Parse(filePath, false);
                    if (bnkResult.Count > 0)
                    {
                        foreach (var kvp in bnkParser.GetFileIdToIndexMap())
                        {
                            // This source is added first, so with TryAdd it wins over the sibling
                            // and music.pck for the same FileId.
                            bnkMapping.TryAdd(kvp.Key, kvp.Value);
                        }
                    }
                }
                catch { }

                // 1b. Resolve from music.pck (Global Source)
                var dir = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(dir))
                {
                    // Special case: if this IS a language-specific music PCK (e.g. PC_Music_Villageidyll_3.pck),
                    // look for the base name sibling (PC_Music_Villageidyll.pck) for Bank metadata.
                    string fileName = Path.GetFileNameWithoutExtension(filePath);
                    // Only a trailing underscore plus digits is removed, e.g.
                    // "PC_Music_Villageidyll_3" becomes "PC_Music_Villageidyll". A name without
                    // that suffix stays the same, so the sibling path equals the opened file.
                    string baseName = Regex.Replace(fileName, @"_\d+$", ""); // Strip _1 or _3
                    string siblingPck = Path.Combine(dir, baseName + ".pck");
                    
                    // The equality check skips the file itself, so an unsuffixed PCK falls through
                    // to the music.pck branch below.
                    if (File.Exists(siblingPck) && !siblingPck.Equals(filePath, StringComparison.OrdinalIgnoreCase))
                    {
                        // Normal sub-language PCK becomes the primary BNK source if it has sounds
                        try
                        {
                            var subParser = new MusicBankParser();
                            var subResult = subParser.Parse(siblingPck, false);
                            
                            // Zombie filter
                            var allowedCategories = GetAllowedCategoriesForBank(Path.GetFileName(siblingPck));
                            // An empty allow list merges no indices from the sibling. Entries
                            // whose FileId has no event category are skipped too. Event names are
                            // merged below regardless of this filter.
                            if (subResult.Count > 0 && allowedCategories.Count > 0)
                            {
                                var subMap = subParser.GetFileIdToIndexMap();
                                var subCategories = subParser.GetFileIdToEventCategory();
                                foreach (var kvp in subMap)
                                {
                                    // Only merge if allowed and not already set (primary)
                                    if (subCategories.TryGetValue(kvp.Key, out var cat) && allowedCategories.Contains(cat))
                                    {
                                        bnkMapping.TryAdd(kvp.Key, kvp.Value);
                                    }
                                }
                            }

                            // Merge Event Name Sidecar from LanguageMapper if available
                            if (_wwiseIds.IsLoaded)
                            {
                                var subEventNames = subParser.GetFileIdToEventHashMap();
                                if (subEventNames.Count > 0)
                                {
                                    // GetFileIdToEventHashMap returns Dictionary<uint, uint> (FileID -> Hash)
                                    // We need to resolve Hash -> Name via LanguageMapper
                                    var hashToName = _wwiseIds.ResolveFileNames(subEventNames);
                                    foreach (var kvp in hashToName)
                                    {
                                        bnkEventNames.TryAdd(kvp.Key, kvp.Value);
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                    else if (bnkMapping.Count == 0)
                    {
                        // Fallback to music.pck if no local BNK and no languageMapper sidecar
                        string musicPckPath = Path.Combine(dir, "music.pck");
                        // This is reached only when there is no distinct sibling PCK and the local
                        // parse produced no mapping.
                        if (File.Exists(musicPckPath) && !musicPckPath.Equals(filePath, StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                var musicParser = new MusicBankParser();
                                var musicResult = musicParser.Parse(musicPckPath, false);
                                if (musicResult.Count > 0)
                                {
                                    foreach (var kvp in musicParser.GetFileIdToIndexMap())
                                    {
                                        bnkMapping.TryAdd(kvp.Key, kvp.Value); // BNK Key: FileId | BNK Value: MusicID
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }

                ct.ThrowIfCancellationRequested();

                // Auto-load Wwise defaults if not already loaded
                if (!_musicList.IsLoaded)
                {
                    _musicList.TryLoadFromPckDirectory(filePath);
                }
                if (!_wwiseIds.IsLoaded)
                {
                    string? wiseDir = Path.GetDirectoryName(filePath);
                    if (!string.IsNullOrEmpty(wiseDir)) _wwiseIds.TryLoadFromDirectory(wiseDir);
                }
                if (!_bankConfig.IsLoaded)
                {
                    string? cfgDir = Path.GetDirectoryName(filePath);
                    if (!string.IsNullOrEmpty(cfgDir)) _bankConfig.TryLoadFromDirectory(cfgDir);
                }

                // Merge BNK mapping with game mappings (BNK takes priority — it's authoritative)
                var allFileIdMapping = new Dictionary<uint, int>(bnkMapping);
                if (_gameCache != null)
                {
                    foreach (var kvp in _gameCache.FileIdToIndex)
                        allFileIdMapping[kvp.Key] = kvp.Value; // overwrite with game data
                }

                // Merge BNK event names with game-specific names (Game data takes priority)
                var allEventNames = new Dictionary<uint, string>(bnkEventNames);
                if (_gameCache != null)
                {
                    foreach (var kvp in _gameCache.FileIdToEventName)
                        allEventNames[kvp.Key] = kvp.Value; // game names override loose hashes
                }

                // 2. Populate local dictionaries using TryAdd (Preserves master source priority)
                foreach (var kvp in bnkMapping)
                {
                    // TryAdd keeps entries already present, so BNK data only fills gaps.
                    // Game-cache values are not copied into this dictionary.
                    _fileIdToIndex.TryAdd(kvp.Key, kvp.Value);
                }
                foreach (var kvp in bnkEventNames)
                {
                    _fileIdToEventName.TryAdd(kvp.Key, kvp.Value);
                }

                // Update the master game cache with the BNK data to ensure future lookups are fast and correct
                if (_gameCache != null)
                {
                    _gameCache.MergeBnkMappings(bnkMapping, bnkEventNames);
                }

                ct.ThrowIfCancellationRequested();

                // 3. Resolve names for all skeleton entries off-UI
                // Use already-loaded music list if available to avoid re-reading .ini
                string? categoryName = _bankConfig.IsLoaded
                    ? _bankConfig.GetCategory(Path.GetFileName(filePath))
                    : null;
                var fileNameLower = Path.GetFileName(filePath).ToLowerInvariant();
                // This is a substring test on the lower-cased file name, so any name containing
                // "music" or "custom" matches.
                bool isMusicOrMusicCustom = fileNameLower.Contains("music") || fileNameLower.Contains("custom");

                // Detect game profile for current PCK (for naming context)
                string? currentPckGameId = null;
                try
                {
                    var currentDir = Path.GetDirectoryName(filePath);
                    if (!string.IsNullOrEmpty(currentDir))
                    {
                        string musicPckPath = Path.Combine(currentDir, "music.pck");
                        if (File.Exists(musicPckPath))
                        {
                            // If detection fails or finds no id, currentPckGameId stays null. That
                            // disables the exact-game match and restricts database names in the
                            // crossover range to untagged ones.
                            var profile = MusicBankExtenderService.DetectGameProfile(musicPckPath);
                            if (!string.IsNullOrEmpty(profile.GameId))
                                currentPckGameId = profile.GameId;
                        }
                    }
                }
                catch { }
                bool isExactGamePCK = _musicList.IsLoaded
                                      && !string.IsNullOrEmpty(currentPckGameId)
                                      && string.Equals(_musicList.LoadedGameName, currentPckGameId, StringComparison.OrdinalIgnoreCase);

                // Load Custom MusicIDs metadata if this is a custom PCK
                PckSlotMetadata? customMetadata = null;
                if (fileNameLower.Contains("custom") || fileNameLower.Contains("music"))
                {
                    try { customMetadata = CustomMusicPckService.LoadMetadata(filePath); } catch { }
                }

                // Snapshot into local arrays — no shared state touched off-UI
                var resolvedEntries = new (int resolvedId, bool isResolved, string? name)[skeletonEntries.Count];

                // Pre-validate Bake directory so we don't touch the filesystem 400,000 times
                bool isBakeDirValid = !string.IsNullOrEmpty(AppSettingsService.Current.BakeFolderPath);

                for (int i = 0; i < skeletonEntries.Count; i++)
                {
                    var entry = skeletonEntries[i];
                    int resolvedId = entry.IndexId;
                    bool isResolved = entry.IsIndexResolved;

                    // 3a. Resolve Folder ID
                    if (allFileIdMapping.TryGetValue(entry.FileId, out int idx))
                    {
                        resolvedId = idx;
                        isResolved = true;
                    }
                    else if (_soundDatabase.IsLoaded)
                    {
                        // Fallback to Database mapping
                        var info = _soundDatabase.GetMusicInfo(entry.FileId);
                        // An IndexId of 0 or below counts as not found here.
                        if (info != null && info.IndexId > 0)
                        {
                            resolvedId = info.IndexId;
                            isResolved = true;
                        }
                    }

                    // 3b. Try CustomMusicIDs metadata (for Custom_Music PCKs)
                    if (!isResolved && customMetadata != null)
                    {
                        int customId = customMetadata.GetMusicId(entry.FileId);
                        // Unlike the database, 0 is a valid custom id here. Only negative values
                        // mean "no entry".
                        if (customId >= 0)
                        {
                            resolvedId = customId;
                            isResolved = true;
                        }
                    }

                    // 3c. HEURISTIC: Detect Language PCK Format directly from the FileID
                    // Language banks like Music_3.pck do not embed the BNK mapping, and our database
                    // currently only maps the base English IDs. To support players on Chinese, Russian, etc.
                    // we explicitly reverse-engineer the in-game Soundbank index from the PCK FileName.
                    if (!isResolved && entry.FileId >= CustomMusicPckService.FILEID_BASE && entry.FileId < 1580000000)
                    {
                        // Inside [1080000000, 1580000000) the index is derived from the FileId
                        // alone, e.g. 1080000042 - 1080000000 + 3000 = 3042. The top of the range,
                        // 1579999999, gives 500002999, so the int cast cannot overflow here.
                        resolvedId = (int)entry.FileId - 1080000000 + CustomMusicPckService.MUSIC_ID_OFFSET;
                        isResolved = true;
                    }

                    // 3c. Resolve Name / Label
                    string? newName = null;
                    
                    // Try Label Overrides (User File) via Resolved ID
                    if (isResolved) newName = _labelOverrides.GetLabel(resolvedId);

                    // Try Label Overrides (User File) via FileID fallback (for unresolved Custom IDs)
                    if (newName == null)
                    {
                        newName = _labelOverrides.GetLabelByFileId(entry.FileId);
                    }

                    // Keep this range the same as the one in the heuristic above. Inside it,
                    // music-list names are used only when the bake folder setting is non-empty and
                    // the music list belongs to the game detected for this folder.
                    bool isInCustomRange = entry.FileId >= CustomMusicPckService.FILEID_BASE && entry.FileId < 1580000000;
                    bool blockedByBakeDir = isInCustomRange && !isBakeDirValid;
                    bool currentBankCanUseMusicNames = _musicList.IsLoaded && (!isInCustomRange || isExactGamePCK);

                    // Try Music Name Map (User .ini) via Resolved ID
                    if (newName == null && isResolved && isMusicOrMusicCustom && !blockedByBakeDir && currentBankCanUseMusicNames)
                    {
                        var musicName = _musicList.GetDisplayName(resolvedId);
                        if (!string.IsNullOrWhiteSpace(musicName))
                            newName = musicName;
                    }

                    // Try Event Name (Wwise .bnk)
                    if (newName == null && allEventNames.TryGetValue(entry.FileId, out string? eventName))
                    {
                        newName = eventName;
                    }

                    // Apply SoundDatabase fallback ONLY IF the name is still empty
                    if (newName == null && _soundDatabase.IsLoaded)
                    {
                        // Inside the crossover zone the database is only trusted if its game tag matches the current game.
                        bool isTrustedDbMatch = !isInCustomRange;

                        if (!isTrustedDbMatch)
                        {
                            string? dbGameTag = _soundDatabase.GetGameTag(entry.FileId);
                            // An untagged database entry is accepted. A tagged one is accepted
                            // only when it equals the detected game id, so if no game was
                            // detected, only untagged names pass.
                            isTrustedDbMatch = string.IsNullOrEmpty(dbGameTag) || (!string.IsNullOrEmpty(currentPckGameId) && string.Equals(dbGameTag, currentPckGameId, StringComparison.OrdinalIgnoreCase));
                        }

                        if (isTrustedDbMatch)
                        {
                            var dbName = _soundDatabase.GetName(entry.FileId);
                            if (!string.IsNullOrWhiteSpace(dbName))
                                newName = dbName;
                        }
                    }

                    // Auto Named
                    if (string.IsNullOrWhiteSpace(newName) && isResolved)
                    {
                        // For example, category "Ambience" with index 3042 gives "Ambience ID
                        // 3042". Unresolved entries get no auto name and keep whatever name they
                        // already had.
                        newName = categoryName != null
                            ? $"{categoryName} ID {resolvedId}"
                            : $"Music ID {resolvedId}";
                    }

                    resolvedEntries[i] = (resolvedId, isResolved, newName);
                }

                ct.ThrowIfCancellationRequested();

                // 4. Apply to skeletons + populate category list + show UI columns — all in one posted block
                Dispatcher.UIThread.Post(() =>
                {
                    for (int i = 0; i < skeletonEntries.Count; i++)
                    {
                        var entry = skeletonEntries[i];
                        var (resolvedId, isResolved, name) = resolvedEntries[i];

                        if (isResolved)
                        {
                            // The refresh is called only when the value actually changes.
                            if (entry.IndexId != resolvedId || !entry.IsIndexResolved)
                            {
                                entry.IndexId = resolvedId;
                                entry.IsIndexResolved = true;
                                entry.RefreshIndexId();
                            }
                        }
                        if (!string.IsNullOrWhiteSpace(name))
                        {
                            if (entry.Name != name)
                            {
                                entry.Name = name;
                                entry.RefreshName();
                            }
                        }
                    }

                    // Build category list
                    var categoryCounts = skeletonEntries
                        .Where(e => !string.IsNullOrEmpty(e.Category))
                        .GroupBy(e => e.Category)
                        .OrderByDescending(g => g.Count());

                    var newCategories = new List<CategoryItem>();
                    // "All" counts every entry, including those with an empty category, so the
                    // per-category counts can sum to less.
                    newCategories.Add(new CategoryItem("All", skeletonEntries.Count));
                    foreach (var g in categoryCounts)
                    {
                        // Key is non-null because of the Where filter above.
                        newCategories.Add(new CategoryItem(g.Key!, g.Count()));
                    }
                    Categories.Replace(newCategories);
                });

                // A cancel here does not undo the block already posted to the UI.
                ct.ThrowIfCancellationRequested();

                // 5. Cache the PCK info, which LoadPckFileAsync filled from each WEM's header before
                // the list showed. A cancel or error before this leaves the cache unchanged.
                _indexedPckData[filePath] = pckInfo;
                _gameCache?.UpdatePck(filePath, pckInfo);

                // The callback runs only on success, never after cancellation or an error.
                Dispatcher.UIThread.Post(onPckInfoLoaded);
            }
            catch (OperationCanceledException)
            {
                // Silently exit — we were cancelled so we opened a new PCK
            }
            catch (Exception ex)
            {
                // Post error on UI thread since we're on background
                Dispatcher.UIThread.Post(() =>
                {
                    // Failures inside the inner try blocks are swallowed. Only exceptions outside
                    // them reach the status line.
                    StatusText = $"Background loading error: {ex.Message}";
                });
            }
        }

#pragma warning restore 1998
    }
}
