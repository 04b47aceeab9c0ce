using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Concurrent;

namespace SoundFactory.Services;

/// <summary>
/// Maintains the in-memory music catalog.
///
/// Primary data source is the game's MusicList.jsfb, expected at:
///   Data/Games/{Game}/MusicList.jsfb
/// (resolved at runtime via AppContext.BaseDirectory)
///
/// A `library.json` cache is generated inside that directory on first scan
/// so subsequent loads are near-instant. The cache is invalidated when any
/// source file's LastWriteTimeUtc changes.
/// </summary>
public class MusicListService
{
    #region Data Structures

    public class MusicEntry
    {
        [JsonPropertyName("index_id")]
        public int IndexId { get; set; }

        [JsonPropertyName("superstar_name")]
        public string SuperstarName { get; set; } = string.Empty;

        [JsonPropertyName("track_name")]
        public string TrackName { get; set; } = string.Empty;

        [JsonPropertyName("event_name")]
        public string EventName { get; set; } = string.Empty;

        [JsonPropertyName("type")]
        public int Type { get; set; }

        [JsonPropertyName("music_cue")]
        public double MusicCue { get; set; }

        [JsonPropertyName("force_unlock")]
        public int ForceUnlock { get; set; }

        [JsonPropertyName("hide_id")]
        public ulong HideId { get; set; }
    }

    public class MusicListRoot
    {
        [JsonPropertyName("music_list")]
        public List<MusicEntry> MusicList { get; set; } = new();
    }

    /// <summary>
    /// Result of a scan operation for UI reporting.
    /// </summary>
    public class ScanResult
    {
        public int MusicEntries { get; set; }
        public int WrestlerBanks { get; set; }
        public int FilesScanned { get; set; }
        public bool FromCache { get; set; }
        public List<string> Sources { get; } = new();

        public bool HasData => MusicEntries > 0 || WrestlerBanks > 0;
    }

    private class LibraryCache
    {
        [JsonPropertyName("version")]
        public int Version { get; set; } = 1;

        [JsonPropertyName("generated_at")]
        public string GeneratedAt { get; set; } = string.Empty;

        [JsonPropertyName("source_files")]
        public Dictionary<string, string> SourceFiles { get; set; } = new(); // path -> LastWriteTimeUtc ISO

        [JsonPropertyName("music_entries")]
        public List<MusicEntry> MusicEntries { get; set; } = new();

        [JsonPropertyName("wrestler_banks")]
        public List<WrestlerBankCacheEntry> WrestlerBanks { get; set; } = new();
    }

    private class WrestlerBankCacheEntry
    {
        [JsonPropertyName("bank_name")]
        public string BankName { get; set; } = string.Empty;

        [JsonPropertyName("display_name")]
        public string DisplayName { get; set; } = string.Empty;

        [JsonPropertyName("order_index")]
        public int OrderIndex { get; set; }
    }

    #endregion

    #region Static Lookups

    private readonly Dictionary<int, MusicEntry> _entriesByIndex = new();
    private readonly Dictionary<string, PacParser.WrestlerBankEntry> _wrestlerBanks = new();
    /// <summary>
    /// Clear empties this map, so BNK mappings must be merged again after each new load.
    /// </summary>
    private readonly Dictionary<uint, int> _fileIdToIndex = new();

    // Bake overlay: tracks entries added/modified by the user. Persisted to
    // MusicList.jsfb files inside the bake folder structure.
    private readonly Dictionary<int, MusicEntry> _bakeEntries = new();
    private readonly List<string> _bakeJsfbPaths = new();
    private bool _bakeEntriesLoaded;
    private int _detectedSchema;

    private const string CacheFileName = "library.json";
    private const int CacheVersion = 2;

    // HideId written for serialized entries that carry none of their own.
    private const ulong DEFAULT_HIDE_ID = 14880728652374265385UL;

    /// <summary>
    /// Resolves an entry by its game-side index_id.
    /// </summary>
    public MusicEntry? GetByIndex(int indexId)
    {
        return _entriesByIndex.TryGetValue(indexId, out var e) ? e : null;
    }

    /// <summary>
    /// Returns all loaded music entries, indexed by index_id.
    /// </summary>
    public IReadOnlyDictionary<int, MusicEntry> GetAll() => _entriesByIndex;

    /// <summary>
    /// Returns all wrestler banks loaded from PAC files.
    /// </summary>
    public IReadOnlyDictionary<string, PacParser.WrestlerBankEntry> GetWrestlerBanks() => _wrestlerBanks;

    /// <summary>
    /// Returns a concatenated "SuperstarName - TrackName" display string, or null if not found.
    /// </summary>
    public string? GetDisplayName(int indexId)
    {
        if (_entriesByIndex.TryGetValue(indexId, out var entry))
        {
            if (!string.IsNullOrEmpty(entry.SuperstarName) && !string.IsNullOrEmpty(entry.TrackName))
                return $"{entry.SuperstarName} - {entry.TrackName}";
            if (!string.IsNullOrEmpty(entry.SuperstarName))
                return entry.SuperstarName;
            if (!string.IsNullOrEmpty(entry.TrackName))
                return entry.TrackName;
        }
        // Both names empty returns null, the same as an unknown id.
        return null;
    }

    /// <summary>
    /// Resolves a bank internal name (e.g. ".49400386") to a friendly wrestler name.
    /// Returns null if the bank is not known (not loaded from any PAC).
    /// </summary>
    public string? GetWrestlerNameByBank(string bankName)
    {
        return _wrestlerBanks.TryGetValue(bankName, out var entry) ? entry.DisplayName : null;
    }

    public int Count => _entriesByIndex.Count;
    public int WrestlerBankCount => _wrestlerBanks.Count;
    public bool IsLoaded => _entriesByIndex.Count > 0 || _wrestlerBanks.Count > 0;

    public IReadOnlyDictionary<uint, int> FileIdToIndex => _fileIdToIndex;

    /// <summary>
    /// Resolves a runtime file_id (from AkSetSwitch) to a game index_id.
    /// Returns -1 if the file_id is not known.
    /// </summary>
    public int ResolveFileIdToIndex(uint fileId)
    {
        // -1 means not found, so a stored index_id of -1 cannot be told apart from a miss.
        return _fileIdToIndex.TryGetValue(fileId, out var index) ? index : -1;
    }

    public string? LoadedGameName { get; private set; }

    /// <summary>
    /// Merges file_id→index_id mappings from a parsed SFX BNK into the lookup.
    /// </summary>
    public void MergeBnkMappings(Dictionary<uint, int> fileIdToIndex)
    {
        // For a duplicate file id the first mapping is kept.
        foreach (var (fileId, index) in fileIdToIndex)
            _fileIdToIndex.TryAdd(fileId, index);
    }

    /// <summary>
    /// Parses a custom MusicList.jsfb and merges new entries or updates existing ones.
    /// </summary>
    public int MergeWithUpdates(byte[] jsfbData)
    {
        // A separate instance parses the file, so this catalog's entries and detected schema stay
        // untouched during parsing.
        var tempService = new MusicListService();
        tempService.LoadFromJsfb(jsfbData);
        int added = 0, updated = 0;

        foreach (var (indexId, entry) in tempService.GetAll())
        {
            if (_entriesByIndex.TryGetValue(indexId, out var existing))
            {
                bool changed = false;
                // Only non-empty names overwrite. Type, MusicCue, HideId and EventName of an
                // existing entry are kept. The object is changed in place, so every holder of that
                // reference sees the new names.
                if (!string.IsNullOrEmpty(entry.SuperstarName) && entry.SuperstarName != existing.SuperstarName)
                {
                    existing.SuperstarName = entry.SuperstarName;
                    changed = true;
                }
                if (!string.IsNullOrEmpty(entry.TrackName) && entry.TrackName != existing.TrackName)
                {
                    existing.TrackName = entry.TrackName;
                    changed = true;
                }
                if (changed) updated++;
            }
            else
            {
                _entriesByIndex.TryAdd(indexId, entry);
                added++;
            }
        }

        // Existing entries with no name change add nothing to the count.
        return added + updated;
    }

    #endregion

    #region Loading Services

    /// <summary>
    /// Async scan - uses cache when valid, otherwise does a full scan on a
    /// background thread to keep the window responsive.
    /// </summary>
    public async Task<ScanResult> ScanGameDirectoryAsync(string dirPath, string? gameName = null)
    {
        var result = new ScanResult();
        if (!Directory.Exists(dirPath)) return result;

        // Skip if this game's catalog is already what we have loaded
        if (gameName != null
            && LoadedGameName == gameName
            && IsLoaded)
        {
            // This returns an empty result with HasData false while the data stays loaded. Callers
            // must use IsLoaded to tell this case from an empty directory.
            return result;
        }

        // Clear also resets LoadedGameName, so the name must be set after it.
        Clear();
        LoadedGameName = gameName;

        // Try cache first (pure I/O, ok on background thread)
        var cacheResult = await Task.Run(() => TryLoadFromCache(dirPath));
        if (cacheResult is not null)
        {
            // Merge live bake folder to catch entries added since the cache was generated.
            int merged = await Task.Run(() => MergeBakeFolder());
            // Bake folder files are not part of cache validation, so they are merged on every
            // load, cache hits included. The cache is rewritten only when the merge changed
            // something, and write failures are ignored so the load still succeeds.
            if (merged > 0)
            {
                // merged counts added plus updated entries. MusicEntries can therefore exceed the
                // number of distinct entries.
                cacheResult.MusicEntries += merged;
                cacheResult.Sources.Add($"Bake folder: {merged} entries merged");
                // Update cache to include new bake entries
                try { UpdateCacheEntries(dirPath); } catch { }
            }
            return cacheResult;
        }

        // Fall back to a full scan on a background thread
        var fullResult = await Task.Run(() => ScanAndCache(dirPath, gameName));
        // This runs after ScanAndCache has written the cache, so the cache is rewritten when the
        // bake folder changed anything.
        int merged2 = await Task.Run(() => MergeBakeFolder());
        if (merged2 > 0)
        {
            fullResult.MusicEntries += merged2;
            fullResult.Sources.Add($"Bake folder: {merged2} entries merged");
            try { UpdateCacheEntries(dirPath); } catch { }
        }
        return fullResult;
    }

    /// <summary>
    /// Synchronous scan version for compatibility.
    /// </summary>
    public ScanResult ScanGameDirectory(string dirPath, string? gameName = null)
    {
        // These are the same steps as ScanGameDirectoryAsync, run on the calling thread.
        var result = new ScanResult();
        if (!Directory.Exists(dirPath)) return result;

        if (gameName != null && LoadedGameName == gameName && IsLoaded)
            return result;

        Clear();
        LoadedGameName = gameName;

        var cacheResult = TryLoadFromCache(dirPath);
        if (cacheResult is not null)
        {
            int merged = MergeBakeFolder();
            if (merged > 0)
            {
                cacheResult.MusicEntries += merged;
                cacheResult.Sources.Add($"Bake folder: {merged} entries merged");
                try { UpdateCacheEntries(dirPath); } catch { }
            }
            return cacheResult;
        }
        var full = ScanAndCache(dirPath, gameName);
        int m2 = MergeBakeFolder();
        if (m2 > 0)
        {
            full.MusicEntries += m2;
            full.Sources.Add($"Bake folder: {m2} entries merged");
            try { UpdateCacheEntries(dirPath); } catch { }
        }
        return full;
    }

    /// <summary>
    /// Async version of TryAutoLoad for the shell.
    /// </summary>
    public async Task<ScanResult> TryAutoLoadAsync(string gameName)
    {
        if (LoadedGameName == gameName && IsLoaded)
            return new ScanResult();

        string baseDir = AppContext.BaseDirectory;
        // Paths are tried in order: under the base directory, then one level up. A directory whose
        // scan finds nothing leaves IsLoaded false, so the next path is still scanned.
        var searchPaths = new[]
        {
            Path.Combine(baseDir, "Data", "Games", gameName),
            Path.Combine(baseDir, "..", "Data", "Games", gameName),
        };

        foreach (string path in searchPaths)
        {
            if (!Directory.Exists(path)) continue;
            var result = await ScanGameDirectoryAsync(path, gameName);
            if (result.HasData) return result;
        }
        return new ScanResult();
    }

    /// <summary>
    /// Synchronous version of TryAutoLoad.
    /// </summary>
    public ScanResult TryAutoLoad(string gameName)
    {
        if (LoadedGameName == gameName && IsLoaded)
            return new ScanResult();

        string baseDir = AppContext.BaseDirectory;
        var searchPaths = new[]
        {
            Path.Combine(baseDir, "Data", "Games", gameName),
            Path.Combine(baseDir, "..", "Data", "Games", gameName),
        };

        foreach (string path in searchPaths)
        {
            if (!Directory.Exists(path)) continue;
            var result = ScanGameDirectory(path, gameName);
            if (result.HasData) return result;
        }
        return new ScanResult();
    }

    /// <summary>
    /// Attempts to load catalog data from the directory containing a specific PAC file.
    /// Useful when a PAC file is loaded manually and we want its associated catalog data.
    /// </summary>
    public ScanResult TryLoadFromPckDirectory(string pckFilePath)
    {
        string? dir = Path.GetDirectoryName(pckFilePath);
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            return new ScanResult();

        // A null game name bypasses the already-loaded check, so this always clears and rescans.
        return ScanGameDirectory(dir, null);
    }

    /// <summary>
    /// Returns a list of available game directories that contain catalog data.
    /// </summary>
    public static List<string> GetAvailableGames()
    {
        var games = new List<string>();
        string baseDir = AppContext.BaseDirectory;

        var searchPaths = new[]
        {
            Path.Combine(baseDir, "Data", "Games"),
            Path.Combine(baseDir, "..", "Data", "Games"),
        };

        var supportedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".jsfb", ".json", ".pac" };
        foreach (string searchPath in searchPaths)
        {
            if (!Directory.Exists(searchPath)) continue;

            foreach (string gameDir in Directory.GetDirectories(searchPath))
            {
                string name = Path.GetFileName(gameDir);
                if (string.IsNullOrEmpty(name)) continue;

                // A game directory qualifies if it contains a cached library.json
                // or any .jsfb, .json or .pac file anywhere in its tree.
                bool hasData = File.Exists(Path.Combine(gameDir, CacheFileName))
                    || Directory.EnumerateFiles(gameDir, "*.*", SearchOption.AllDirectories)
                        .Any(f => supportedExtensions.Contains(Path.GetExtension(f)));
                // A game found under both roots is listed once.
                if (hasData && !games.Contains(name))
                    games.Add(name);
            }
        }
        return games;
    }

    #endregion

    #region Cache Handling

    private ScanResult? TryLoadFromCache(string dirPath)
    {
        string cachePath = Path.Combine(dirPath, CacheFileName);
        if (!File.Exists(cachePath)) return null;

        try
        {
            string json = File.ReadAllText(cachePath);
            var cache = JsonSerializer.Deserialize<LibraryCache>(json);
            // A cache without "version" deserializes with the default 1 and is rejected like any
            // other version mismatch. Either way a full rescan follows.
            if (cache == null || cache.Version != CacheVersion) return null;

            // Verify all source files still match
            foreach (var (relPath, storedTimestamp) in cache.SourceFiles)
            {
                // Keys are bare file names, as ScanAndCache stores them. Files in subfolders are
                // usually found by the recursive search below, and the first match is the one
                // compared.
                string fullPath = Path.Combine(dirPath, relPath);
                if (!File.Exists(fullPath))
                {
                    // Try to see if the file was renamed or moved to a subdirectory
                    fullPath = Directory.GetFiles(dirPath, relPath, SearchOption.AllDirectories).FirstOrDefault() ?? "";
                }

                if (!File.Exists(fullPath)) return null;

                // The round-trip "O" strings must match exactly. Any change to the write time, or
                // a file that cannot be found, forces a full rescan.
                string actual = File.GetLastWriteTimeUtc(fullPath).ToString("O");
                if (actual != storedTimestamp) return null;
            }

            // Only recorded files are checked. A source file added after the cache was written, or
            // one that contributed nothing, does not invalidate the cache.
            var result = new ScanResult { FromCache = true };

            foreach (var entry in cache.MusicEntries)
            {
                if (_entriesByIndex.TryAdd(entry.IndexId, entry))
                    result.MusicEntries++;
            }

            foreach (var entry in cache.WrestlerBanks)
            {
                var pacEntry = new PacParser.WrestlerBankEntry
                {
                    BankName = entry.BankName,
                    DisplayName = entry.DisplayName,
                    OrderIndex = entry.OrderIndex,
                };
                if (_wrestlerBanks.TryAdd(entry.BankName, pacEntry))
                    result.WrestlerBanks++;
            }

            result.Sources.Add($"Cache: library.json ({result.MusicEntries} entries, {result.WrestlerBanks} wrestlers)");
            return result;
        }
        catch (Exception)
        {
            // Any read or parse failure falls back to a full scan.
            return null;
        }
    }

    /// <summary>
    /// Full directory scan: enumerate candidate files, parse each, and write the cache.
    /// </summary>
    private ScanResult ScanAndCache(string dirPath, string? gameName)
    {
        var result = new ScanResult();
        var sourceFiles = new Dictionary<string, string>();

        var allFiles = Directory.GetFiles(dirPath, "*.*", SearchOption.AllDirectories);
        // Only .jsfb files whose name starts with "MusicList" are read.
        var jsfbFiles = allFiles.Where(f => f.EndsWith(".jsfb", StringComparison.OrdinalIgnoreCase) && 
            Path.GetFileName(f).StartsWith("MusicList", StringComparison.OrdinalIgnoreCase)).ToList();
        // library.json is excluded so the cache is never parsed as a music list source.
        var jsonFiles = allFiles.Where(f => f.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
            && !Path.GetFileName(f).Equals(CacheFileName, StringComparison.OrdinalIgnoreCase)).ToList();
        var pacFiles = allFiles.Where(f => f.EndsWith(".pac", StringComparison.OrdinalIgnoreCase)).ToList();

        // This counts candidates, including files that later fail or yield nothing.
        result.FilesScanned = jsfbFiles.Count + jsonFiles.Count + pacFiles.Count;

        // JSFB files load before JSON, and TryAdd keeps the first entry per IndexId. A JSFB entry
        // therefore wins over a JSON entry with the same id. Only newly added entries are counted.
        foreach (string file in jsfbFiles)
        {
            try
            {
                byte[] data = File.ReadAllBytes(file);
                int parsed = LoadFromJsfb(data, merge: true);
                if (parsed > 0)
                {
                    result.MusicEntries += parsed;
                    result.Sources.Add($"JSFB: {Path.GetFileName(file)} ({parsed} entries)");
                    // A file is recorded only when it contributed entries. Two contributing files
                    // with the same name in different folders share one key, and the later
                    // timestamp is kept.
                    sourceFiles[Path.GetFileName(file)] = File.GetLastWriteTimeUtc(file).ToString("O");
                }
            }
            catch (Exception) { }
        }

        foreach (string file in jsonFiles)
        {
            try
            {
                string json = File.ReadAllText(file);
                int added = LoadFromJson(json, merge: true);
                if (added > 0)
                {
                    result.MusicEntries += added;
                    result.Sources.Add($"JSON: {Path.GetFileName(file)} ({added} entries)");
                    sourceFiles[Path.GetFileName(file)] = File.GetLastWriteTimeUtc(file).ToString("O");
                }
            }
            catch (Exception) { }
        }

        foreach (string file in pacFiles)
        {
            try
            {
                if (!PacParser.IsPacFile(file)) continue;
                var entries = PacParser.ExtractWrestlerBanksFromFile(file);
                if (entries.Count > 0)
                {
                    foreach (var entry in entries)
                        _wrestlerBanks.TryAdd(entry.BankName, entry);
                    // This counts every extracted bank, including names already present and
                    // skipped by TryAdd.
                    result.WrestlerBanks += entries.Count;
                    result.Sources.Add($"PAC: {Path.GetFileName(file)} ({entries.Count} wrestlers)");
                    sourceFiles[Path.GetFileName(file)] = File.GetLastWriteTimeUtc(file).ToString("O");
                }
            }
            catch (Exception) { }
        }

        // Nothing is cached for an empty result, so a directory without data is rescanned on every
        // load.
        if (result.HasData)
        {
            try { WriteCache(dirPath, sourceFiles); }
            catch (Exception) { }
        }

        return result;
    }

    private void WriteCache(string dirPath, Dictionary<string, string> sourceFiles)
    {
        var cache = new LibraryCache
        {
            Version = CacheVersion,
            GeneratedAt = DateTime.UtcNow.ToString("O"),
            SourceFiles = sourceFiles,
            MusicEntries = _entriesByIndex.Values.ToList(),
        };
        cache.WrestlerBanks = _wrestlerBanks.Values.Select(b => new WrestlerBankCacheEntry
        {
            BankName = b.BankName,
            DisplayName = b.DisplayName,
            OrderIndex = b.OrderIndex,
        }).ToList();

        var options = new JsonSerializerOptions { WriteIndented = true };
        string json = JsonSerializer.Serialize(cache, options);
        File.WriteAllText(Path.Combine(dirPath, CacheFileName), json);
    }

    #endregion

    #region Direct Load Methods

    /// <summary>
    /// Loads catalog data directly from a single file: a PAC file with wrestler banks,
    /// a binary .jsfb music list, or a JSON music list.
    /// </summary>
    public int Load(string filePath)
    {
        byte[] fileData = File.ReadAllBytes(filePath);
        bool isPacFile = Path.GetExtension(filePath).ToLowerInvariant() == ".pac";
        

        // A .pac that fails IsShdc falls through to the byte checks. Files over 8 bytes that do
        // not start with '{' or '[' take the binary path, including JSON that starts with
        // whitespace or a byte-order mark. PAC banks add to the existing banks, while JSFB and
        // JSON loads here replace the music entries.
        if (isPacFile && PacParser.IsShdc(fileData))
        {
            // PAC file with wrestler banks - extract them
            var entries = PacParser.ExtractWrestlerBanks(fileData);
            foreach (var entry in entries)
                _wrestlerBanks.TryAdd(entry.BankName, entry);
            return entries.Count;
        }
        else if (fileData.Length > 8 && fileData[0] != (byte)'{' && fileData[0] != (byte)'[')
        {
            // Binary .jsfb file
            return LoadFromJsfb(fileData);
        }
        else
        {
            // JSON file
            string json = Encoding.UTF8.GetString(fileData);
            return LoadFromJson(json);
        }
    }

    /// <summary>
    /// Loads music entries from a JSON string.
    /// When merge=false clears existing entries first. When merge=true appends to existing.
    /// </summary>
    public int LoadFromJson(string json, bool merge = false)
    {
        // Clearing happens before parsing, so invalid JSON with merge = false leaves the catalog
        // empty and returns 0.
        if (!merge) _entriesByIndex.Clear();
        int count = 0;
        try
        {
            var music = JsonSerializer.Deserialize<MusicListRoot>(json);
            if (music?.MusicList != null)
            {
                foreach (var entry in music.MusicList)
                {
                    if (_entriesByIndex.TryAdd(entry.IndexId, entry))
                        count++;
                }
            }
        }
        catch
        {
            // Cleanly ignore parsing errors on invalid JSON
        }
        return count;
    }

    /// <summary>
    /// Loads music entries from binary .jsfb data.
    /// The entry layout (schema 21 or 25) is detected from the field count of the
    /// first entry read. Returns the number of entries loaded.
    /// </summary>
    public int LoadFromJsfb(byte[] data, bool merge = false)
    {
        // With merge = true, _detectedSchema is kept. When several files are merged, the layout
        // detected from the first file's first entry also applies to later files.
        if (!merge)
        {
            _entriesByIndex.Clear();
            _detectedSchema = 0; // reset so the new file re-detects
        }
        int count = 0;

        try
        {
            // MergeBakeFolder and EnsureBakeEntriesLoaded skip files under this same 16-byte
            // limit. An exception later in the loop keeps the entries already added, and their
            // count is returned.
            if (data.Length < 16) return 0;

            // Header: UInt32 at 0 is the root table position; the root table starts
            // with a signed offset back to its field table.
            int fileSize = (int)BitConverter.ToUInt32(data, 0);
            // A UInt32 above int.MaxValue turns negative in the cast and is rejected here. Four
            // bytes must follow this position for the back-offset read next.
            if (fileSize < 0 || fileSize + 4 > data.Length) return 0;

            int rootTableOffset = BitConverter.ToInt32(data, fileSize);
            // This lands on the root's field table, whose first UInt16 is its size in bytes.
            int entryArrayPos  = fileSize - rootTableOffset;
            if (entryArrayPos < 0 || entryArrayPos + 6 > data.Length) return 0;

            // The field table size minus the two UInt16 size words, halved, gives the slot count;
            // for example, 6 gives 1.
            int numLocales = (BitConverter.ToUInt16(data, entryArrayPos) - 4) / 2;
            if (numLocales < 1) return 0;

            // First field slot of the root table.
            int locale0Pos = BitConverter.ToUInt16(data, entryArrayPos + 4);
            // A slot value of 0 marks an absent field, so a file without the entries reference
            // loads nothing.
            if (locale0Pos == 0) return 0;

            // Read the MusicEntry array offset from the root table.
            int entriesArrayPos = fileSize + locale0Pos;
            if (entriesArrayPos < 0 || entriesArrayPos + 4 > data.Length) return 0;
            uint entriesArrayOffset = BitConverter.ToUInt32(data, entriesArrayPos);
            // The offset is relative to entriesArrayPos itself. A value above int.MaxValue wraps
            // negative and fails the next check.
            int arrayDataPos = entriesArrayPos + (int)entriesArrayOffset;
            if (arrayDataPos < 0 || arrayDataPos + 4 > data.Length) return 0;

            uint numEntries = BitConverter.ToUInt32(data, arrayDataPos);
            // The cap stops a corrupt count from driving a huge loop. A count above it loads
            // nothing rather than a prefix.
            if (numEntries > 100_000) return 0;

            for (int i = 0; i < (int)numEntries; i++)
            {
                int offPos = arrayDataPos + 4 + i * 4;
                // Slots are consecutive, so once one falls off the end all later ones do too.
                if (offPos + 4 > data.Length) break;

                uint entryOffset = BitConverter.ToUInt32(data, offPos);
                int entryPos = offPos + (int)entryOffset;
                // A bad entry offset drops only that entry.
                if (entryPos < 0 || entryPos + 4 > data.Length) continue;

                var entry = ParseJsfbEntry(data, entryPos);
                // On a duplicate IndexId the first entry is kept, both within one file and across
                // merged files. Dropped duplicates are not counted.
                if (entry != null && _entriesByIndex.TryAdd(entry.IndexId, entry))
                    count++;
            }
        }
        catch (Exception)
        {
            // Ignore deep file slicing issues
        }
        return count;
    }

    private MusicEntry? ParseJsfbEntry(byte[] data, int entryPos)
    {
        try
        {
            if (entryPos + 4 > data.Length) return null;
            int entryTableOffset = BitConverter.ToInt32(data, entryPos);
            // The entry table points back to its field table. Slot values are offsets relative to
            // entryPos. String fields hold a further relative offset, which ReadFlatString
            // resolves.
            int entryTablePos = entryPos - entryTableOffset;
            if (entryTablePos < 0 || entryTablePos + 4 > data.Length) return null;

            int numFields = (BitConverter.ToUInt16(data, entryTablePos) - 4) / 2;
            // This check keeps every slot below inside data. Each read is also gated on numFields,
            // so a shorter table leaves the missing fields at their defaults.
            if (numFields < 1 || entryTablePos + 4 + numFields * 2 > data.Length) return null;

            // Schema detection (first entry only): six or more fields → schema 25,
            // otherwise schema 21. Lock it in and reuse for the rest of the file.
            if (_detectedSchema == 0)
                _detectedSchema = numFields >= 6 ? 25 : 21;

            var entry = new MusicEntry();
            // Slot 0 is index_id in both schemas. It is read as UInt32 and cast to int, so values
            // above int.MaxValue become negative.
            ushort indexId = numFields > 0 ? BitConverter.ToUInt16(data, entryTablePos + 4) : (ushort)0;
            if (indexId != 0 && entryPos + indexId + 4 <= data.Length)
            {
                entry.IndexId = (int)BitConverter.ToUInt32(data, entryPos + indexId);
            }

            // The bracketed numbers are byte positions, with slot k at +4 + 2k. For example, [8]
            // is slot 2, hence the numFields > 2 gate.
            if (_detectedSchema == 25)
            {
                // ---- Schema 25 field slots ----
                // [8] superstar_name, [10] track_name, [12] type, [14] music_cue,
                // [24] force_unlock, [26] hide_id
                ushort v2SuperstarNameOffset = numFields > 2 ? BitConverter.ToUInt16(data, entryTablePos + 8) : (ushort)0;
                if (v2SuperstarNameOffset != 0)
                    entry.SuperstarName = ReadFlatString(data, entryPos + v2SuperstarNameOffset) ?? "";

                ushort v2TrackNameOffset = numFields > 3 ? BitConverter.ToUInt16(data, entryTablePos + 10) : (ushort)0;
                if (v2TrackNameOffset != 0)
                    entry.TrackName = ReadFlatString(data, entryPos + v2TrackNameOffset) ?? "";

                ushort v2TypeOffset = numFields > 4 ? BitConverter.ToUInt16(data, entryTablePos + 12) : (ushort)0;
                if (v2TypeOffset != 0 && entryPos + v2TypeOffset < data.Length)
                {
                    // Type and ForceUnlock are single bytes, 0 to 255.
                    entry.Type = data[entryPos + v2TypeOffset];
                }

                ushort v2MusicCueOffset = numFields > 5 ? BitConverter.ToUInt16(data, entryTablePos + 14) : (ushort)0;
                if (v2MusicCueOffset != 0 && entryPos + v2MusicCueOffset + 4 <= data.Length)
                {
                    // A 32-bit float is stored, widened to double here.
                    entry.MusicCue = BitConverter.ToSingle(data, entryPos + v2MusicCueOffset);
                }

                ushort v2ForceUnlockOffset = numFields > 10 ? BitConverter.ToUInt16(data, entryTablePos + 24) : (ushort)0;
                if (v2ForceUnlockOffset != 0 && entryPos + v2ForceUnlockOffset < data.Length)
                {
                    entry.ForceUnlock = data[entryPos + v2ForceUnlockOffset];
                }

                ushort v2HideIdOffset = numFields > 11 ? BitConverter.ToUInt16(data, entryTablePos + 26) : (ushort)0;
                if (v2HideIdOffset != 0 && entryPos + v2HideIdOffset + 8 <= data.Length)
                {
                    entry.HideId = BitConverter.ToUInt64(data, entryPos + v2HideIdOffset);
                }
            }
            else
            {
                // ---- Schema 21 field slots ----
                // [6] track_name, [8] event_name, [10] superstar_name
                ushort v1_1TrackNameOffset      = numFields > 1 ? BitConverter.ToUInt16(data, entryTablePos + 6)  : (ushort)0;
                // Schema 21 has no type, cue, unlock or hide fields, so those stay 0. EventName is
                // filled only by this schema.
                if (v1_1TrackNameOffset != 0)
                    entry.TrackName = ReadFlatString(data, entryPos + v1_1TrackNameOffset) ?? "";

                ushort v1_1EventNameOffset      = numFields > 2 ? BitConverter.ToUInt16(data, entryTablePos + 8)  : (ushort)0;
                if (v1_1EventNameOffset != 0)
                    entry.EventName = ReadFlatString(data, entryPos + v1_1EventNameOffset) ?? "";

                ushort v1_1SuperstarNameOffset  = numFields > 3 ? BitConverter.ToUInt16(data, entryTablePos + 10) : (ushort)0;
                if (v1_1SuperstarNameOffset != 0)
                    entry.SuperstarName = ReadFlatString(data, entryPos + v1_1SuperstarNameOffset) ?? "";
            }

            return entry;
        }
        catch { return null; }
    }

    /// <summary>
    /// Reads a JSFB/SFX FlatBuffer string at a reference position: UInt32 relative offset → UInt32 string length → UTF8 bytes.
    /// </summary>
    private static string? ReadFlatString(byte[] data, int refPos)
    {
        try
        {
            if (refPos < 0 || refPos + 4 > data.Length) return null;
            uint rel = BitConverter.ToUInt32(data, refPos);
            // The stored offset is relative to refPos. A value above int.MaxValue turns negative
            // and is rejected below.
            int sp = refPos + (int)rel;
            if (sp < 0 || sp + 4 > data.Length) return null;
            uint len = BitConverter.ToUInt32(data, sp);
            // Zero-length strings and strings over 500 bytes come back null, and callers turn null
            // into "". A name over 500 UTF-8 bytes written by SerializeToJsfb is lost on reload.
            if (len == 0 || len > 500 || sp + 4 + len > data.Length) return null;
            return Encoding.UTF8.GetString(data, sp + 4, (int)len);
        }
        catch { return null; }
    }

    #endregion

    #region Lifecycle Utilities

    /// <summary>
    /// Merges custom entries from the Bake folder's MusicList.jsfb files into the catalog.
    /// </summary>
    public int MergeBakeFolder()
    {
        string bakeFolderPath = AppSettingsService.Current.BakeFolderPath;
        if (string.IsNullOrEmpty(bakeFolderPath) || !Directory.Exists(bakeFolderPath)) return 0;

        int count = 0;
        try
        {
            // Scan recursively for all MusicList.jsfb files in the bake folder
            var jsfbFiles = System.IO.Directory.GetFiles(
                bakeFolderPath, "MusicList.jsfb", System.IO.SearchOption.AllDirectories);

            // Only files named exactly MusicList.jsfb are merged, unlike the prefix match in
            // ScanAndCache. A failure in one file does not stop the others.
            foreach (string jsfbPath in jsfbFiles)
            {
                try
                {
                    byte[] data = File.ReadAllBytes(jsfbPath);
                    if (data.Length < 16) continue;

                    int mergedCount = MergeWithUpdates(data);
                    if (mergedCount > 0)
                    {
                        count += mergedCount;
                    }
                }
                catch (Exception)
                {
                    // Skip corrupted or non-readable file
                }
            }
        }
        catch (Exception) { }

        return count;
    }

    /// <summary>
    /// Updates the existing library.json cache with a complete list of active entries.
    /// </summary>
    public void UpdateCacheEntries(string dirPath)
    {
        string cachePath = Path.Combine(dirPath, CacheFileName);
        var sourceFiles = new Dictionary<string, string>();
        if (File.Exists(cachePath))
        {
            try
            {
                string oldJson = File.ReadAllText(cachePath);
                var oldCache = JsonSerializer.Deserialize<LibraryCache>(oldJson);
                // The old source map is kept so the rewritten cache still validates. If the old
                // cache is missing or of another version, the map is empty, and an empty map makes
                // every later validation pass.
                if (oldCache?.Version == CacheVersion)
                    sourceFiles = oldCache.SourceFiles ?? new Dictionary<string, string>();
            }
            catch { }
        }

        // Bake files contribute entries to this cache, so record them for validation as well.
        string bakeFolderPath = AppSettingsService.Current.BakeFolderPath;
        if (!string.IsNullOrEmpty(bakeFolderPath) && Directory.Exists(bakeFolderPath))
        {
            foreach (string bakeFile in Directory.GetFiles(bakeFolderPath, "MusicList.jsfb", SearchOption.AllDirectories))
                sourceFiles[Path.GetFullPath(bakeFile)] = File.GetLastWriteTimeUtc(bakeFile).ToString("O");
        }

        var updatedCache = new LibraryCache
        {
            Version = CacheVersion,
            GeneratedAt = DateTime.UtcNow.ToString("O"),
            SourceFiles = sourceFiles,
            MusicEntries = _entriesByIndex.Values.ToList(),
            WrestlerBanks = _wrestlerBanks.Values.Select(b => new WrestlerBankCacheEntry
            {
                BankName = b.BankName,
                DisplayName = b.DisplayName,
                OrderIndex = b.OrderIndex,
            }).ToList(),
        };
        var options = new JsonSerializerOptions { WriteIndented = true };
        File.WriteAllText(cachePath, JsonSerializer.Serialize(updatedCache, options));
    }

    /// <summary>
    /// Copies all catalog data from another MusicListService instance into this instance.
    /// Used for rapid instant loading when switching back to already-scanned games.
    /// </summary>
    public void LoadFromPreloaded(MusicListService source, string gameName)
    {
        Clear();
        LoadedGameName = gameName;
        // Entries are shared by reference with source, so in-place updates show in both instances.
        // Bake overlay state is not copied and is reread on first use.
        foreach (var (id, entry) in source.GetAll())
            _entriesByIndex.TryAdd(id, entry);
        foreach (var (bank, entry) in source.GetWrestlerBanks())
            _wrestlerBanks.TryAdd(bank, entry);
        foreach (var (fileId, index) in source.FileIdToIndex)
            _fileIdToIndex.TryAdd(fileId, index);
    }

    /// <summary>
    /// Clears all loaded catalog data and resets internal states.
    /// </summary>
    public void Clear()
    {
        _entriesByIndex.Clear();
        _wrestlerBanks.Clear();
        _fileIdToIndex.Clear();
        _bakeEntries.Clear();
        // Resetting this flag makes the next bake operation reread the bake folder from disk.
        _bakeEntriesLoaded = false;
        _bakeJsfbPaths.Clear();
        _detectedSchema = 0;
        LoadedGameName = null;
        
    }
    #endregion

    #region Bake JSFB read
    /// <summary>
    /// Ensures the bake JSFB entries are loaded into memory (lazy load keyed by path).
    /// If no file exists yet, records the default path for later writes.
    /// Supports multiple MusicList.jsfb files in the bake folder structure.
    /// </summary>
    private void EnsureBakeEntriesLoaded()
    {
        string bakeFolderPath = AppSettingsService.Current.BakeFolderPath;
        if (string.IsNullOrEmpty(bakeFolderPath) || !Directory.Exists(bakeFolderPath))
            return;

        // Cache validation: clear and reload if already loaded from a different bake folder
        // (e.g. the configured bake folder path was changed).
        if (_bakeEntriesLoaded && _bakeJsfbPaths.Count > 0 && !_bakeJsfbPaths[0].StartsWith(bakeFolderPath, StringComparison.OrdinalIgnoreCase))
        {
            _bakeEntries.Clear();
            _bakeEntriesLoaded = false;
            _bakeJsfbPaths.Clear();
        }

        if (_bakeEntriesLoaded) return;

        // The flag is set before scanning. An exception mid-loop resets the overlay and the flag,
        // so no write happens from a partial overlay and the next call retries.
        _bakeEntriesLoaded = true;

        // Discover all MusicList.jsfb files recursively in the bake folder
        try
        {
            var jsfbFiles = System.IO.Directory.GetFiles(
                bakeFolderPath, "MusicList.jsfb", System.IO.SearchOption.AllDirectories);

            foreach (string jsfbPath in jsfbFiles)
            {
                byte[] data = System.IO.File.ReadAllBytes(jsfbPath);
                if (data.Length < 16) continue;

                // Parse entries from this JSFB file
                var svc = new MusicListService();
                svc.LoadFromJsfb(data);

                int entriesInFile = 0;
                foreach (var (indexId, entry) in svc.GetAll())
                {
                    // The indexer is used rather than TryAdd, so a later file overrides an earlier
                    // one with the same IndexId.
                    _bakeEntries[indexId] = entry;
                    entriesInFile++;
                }

                if (entriesInFile > 0)
                {
                    // Only files that yielded entries become write targets, and WriteBakeJsfb
                    // writes the same merged content to each of them.
                    _bakeJsfbPaths.Add(jsfbPath);
                }
            }

            // If no existing JSFB found, set the default path for future writes
            if (_bakeJsfbPaths.Count == 0)
            {
                _bakeJsfbPaths.Add(ResolveBakeJsfbPath(bakeFolderPath));
            }
        }
        catch (Exception)
        {
            _bakeEntries.Clear();
            _bakeJsfbPaths.Clear();
            _bakeEntriesLoaded = false;
        }
    }

    /// <summary>
    /// Tries standard locations, falling back to the first Games-subfolder.
    /// </summary>
    private static string ResolveBakeJsfbPath(string bakePath)
    {
        foreach (string rel in new[]
        {
            Path.Combine("Data", "Games", "WWE2K26", "MusicList.jsfb"),
            Path.Combine("Data", "Games", "WWE2K25", "MusicList.jsfb"),
            Path.Combine("Data", "Games", "WWE2K24", "MusicList.jsfb"),
            Path.Combine("Data", "Games", "WWE2K23", "MusicList.jsfb"),
        })
        {
            // The first listed candidate whose directory exists wins. The directory is not created
            // here; WriteBakeJsfb creates it.
            string candidate = Path.Combine(bakePath, rel);
            if (Directory.Exists(Path.GetDirectoryName(candidate)!)) return candidate;
        }

        string gamesDir = Path.Combine(bakePath, "Data", "Games");
        if (Directory.Exists(gamesDir))
        {
            try
            {
                // This falls back to the first subfolder in GetDirectories order, and then to the
                // bake root.
                string[] subDirs = Directory.GetDirectories(gamesDir);
                if (subDirs.Length > 0)
                    return Path.Combine(subDirs[0], "MusicList.jsfb");
            }
            catch { }
        }

        return Path.Combine(bakePath, "MusicList.jsfb");
    }

    /// <summary>
    /// Serializes the current _bakeEntries dictionary into a JSFB_MusicList binary file.
    /// Writes to all tracked JSFB paths (all found MusicList.jsfb files in the bake folder).
    /// </summary>
    private bool WriteBakeJsfb()
    {
        string bakeFolderPath = AppSettingsService.Current.BakeFolderPath;
        if (string.IsNullOrEmpty(bakeFolderPath) || !Directory.Exists(bakeFolderPath))
            return false;

        if (!_bakeEntriesLoaded)
            return false;

        // Ensure we have at least one path to write to
        if (_bakeJsfbPaths.Count == 0)
        {
            _bakeJsfbPaths.Add(ResolveBakeJsfbPath(bakeFolderPath));
        }

        try
        {
            // Sorting by IndexId makes the output depend only on the entry set. Every tracked path
            // receives identical bytes.
            var sortedEntries = _bakeEntries.Values.OrderBy(e => e.IndexId).ToList();
            byte[] jsfb = SerializeToJsfb(sortedEntries);

            // Write to all tracked JSFB paths
            bool anyWritten = false;
            foreach (string path in _bakeJsfbPaths)
            {
                try
                {
                    string? dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                        Directory.CreateDirectory(dir);

                    File.WriteAllBytes(path, jsfb);
                    anyWritten = true;
                }
                catch (Exception) { /* continue with next path */ }
            }

            // Returns true if at least one path was written.
            return anyWritten;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Writes the bake overlay back to the bake folder's MusicList.jsfb. An empty overlay is not
    /// written, so no empty music list lands in the bake folder.
    /// </summary>
    public Task SaveCachedStateAsync() => Task.Run(() =>
    {
        EnsureBakeEntriesLoaded();
        if (_bakeEntries.Count > 0) WriteBakeJsfb();
    });

    /// <summary>Entries in the bake overlay, entries in the catalog, and the bake JSFB they are stored in ("" when none).</summary>
    public void GetLibraryStatusSummary(out int bakeCount, out int cacheCount, out string source)
    {
        EnsureBakeEntriesLoaded();
        bakeCount = _bakeEntries.Count;
        cacheCount = _entriesByIndex.Count;
        source = _bakeJsfbPaths.FirstOrDefault() ?? "";
    }

    /// <summary>
    /// Adds or updates one entry in the bake overlay AND in the in-memory catalog
    /// so downstream UI (list, panel refresh) sees the change immediately.
    /// Returns true if the bake JSFB was successfully written.
    /// </summary>
    public bool AddOrUpdateBakeEntry(MusicEntry entry)
    {
        string bakeFolderPath = AppSettingsService.Current.BakeFolderPath;
        if (string.IsNullOrEmpty(bakeFolderPath) || !Directory.Exists(bakeFolderPath))
            return false;

        // Loading first keeps the existing bake entries in the rewrite. Without it, the file would
        // hold only this entry. The same instance goes into both dictionaries.
        EnsureBakeEntriesLoaded();
        _bakeEntries[entry.IndexId] = entry;
        _entriesByIndex[entry.IndexId] = entry;
        return WriteBakeJsfb();
    }

    /// <summary>
    /// Resets the bake JSFB to contain ONLY the provided entries (i.e. all custom entries).
    /// </summary>
    public bool SyncAllEntriesToBakeJsfb(IEnumerable<MusicEntry> customEntries)
    {
        string bakeFolderPath = AppSettingsService.Current.BakeFolderPath;
        if (string.IsNullOrEmpty(bakeFolderPath) || !Directory.Exists(bakeFolderPath))
            return false;

        EnsureBakeEntriesLoaded();
        // Loading first makes the found file paths the write targets, and then the old overlay is
        // dropped. Entries removed here stay in _entriesByIndex until the next load. An empty
        // input writes a file with zero entries.
        _bakeEntries.Clear();
        foreach (var entry in customEntries)
        {
            _bakeEntries[entry.IndexId] = entry;
            _entriesByIndex[entry.IndexId] = entry;
        }
        
        // Always write the bake JSFB so it serves as a current master record.
        return WriteBakeJsfb();
    }

    /// <summary>
    /// Serializes a list of music entries into a MusicList.jsfb binary using the
    /// schema 25 entry layout. Each entry carries its index id, type, force-unlock flag,
    /// superstar and track name strings, an empty sub-table and a HideId
    /// (DEFAULT_HIDE_ID when the entry has none).
    /// </summary>
    public static byte[] SerializeToJsfb(List<MusicEntry> entries)
    {
        int n = entries.Count;
        // ---- Step 1: pre-encode all string payloads and compute string block sizes ----
        var encSuper = new byte[n][];
        var encTrack = new byte[n][];
        var superBlockSize = new int[n];
        var trackBlockSize = new int[n];

        // Each block is padded on its own. A 5-byte name takes 4 + 5 + 1 = 10 bytes, rounded up to
        // 12. An empty name still takes 8 bytes.
        for (int i = 0; i < n; i++)
        {
            encSuper[i] = Encoding.UTF8.GetBytes(entries[i].SuperstarName ?? "");
            encTrack[i] = Encoding.UTF8.GetBytes(entries[i].TrackName ?? "");
            // UInt32 len + content + NUL terminator, padded to 4-byte alignment.
            superBlockSize[i] = AlignUp(4 + encSuper[i].Length + 1, 4);
            trackBlockSize[i] = AlignUp(4 + encTrack[i].Length + 1, 4);
        }

        // ---- Step 2: compute section layout ----
        //   [0]   UInt32 root table position, then magic "Musi"
        //   [14]  Root field table      (one field: entries vector)
        //   [20]  Root table
        //   [28]  Entry field table     (12 fields, shared by all entries)
        //   [56]  Sub-table field table (shared by all sub-tables)
        //   [64]  Entries vector        (count + one offset per entry)
        //   then  entry tables (32 bytes each), sub-tables (8 bytes each), string blocks
        int offRootFieldTable  = 14;
        int offRootTable       = 20;
        int offEntryFieldTable = 28;
        int offSubFieldTable   = 56;
        int offEntryVector     = 64;
        // The entries vector holds a UInt32 count at 64 and then one UInt32 offset per entry,
        // which gives 68 + n*4. For n = 2, entries start at 76, sub-tables at 140 (76 + 2*32) and
        // strings at 156 (140 + 2*8).
        int offEntries         = 68 + n * 4;
        int offSubTables       = offEntries + n * 32;
        int offStrings         = offSubTables + n * 8;

        var superStrPos = new int[n];
        var trackStrPos = new int[n];
        int strPos = offStrings;
        for (int i = 0; i < n; i++)
        {
            superStrPos[i] = strPos;
            strPos += superBlockSize[i];
            trackStrPos[i] = strPos;
            strPos += trackBlockSize[i];
        }

        // The buffer starts zeroed. Padding, bytes 8 to 13 and entry bytes +4 and +5 therefore
        // stay zero without explicit writes.
        int totalSize = strPos;
        var buf = new byte[totalSize];

        // ---- Step 3: header and shared field tables ----
        WriteU32(0, (uint)offRootTable);
        buf[4] = 0x4D; buf[5] = 0x75; buf[6] = 0x73; buf[7] = 0x69; // magic: "Musi"

        // A field table size of 6 means (6 - 4) / 2 = 1 slot. One slot is the minimum LoadFromJsfb
        // accepts.
        WriteU16(offRootFieldTable,     6);   // field table size
        WriteU16(offRootFieldTable + 2, 8);   // table size
        WriteU16(offRootFieldTable + 4, 4);   // entries vector ref @ +4

        // LoadFromJsfb subtracts this Int32 from the root table position: 20 - 6 = 14, the root
        // field table. Its first slot holds 4, so the reader takes the reference at 20 + 4 = 24.
        // That reference adds 40 to reach the vector at 64.
        WriteI32(offRootTable, offRootTable - offRootFieldTable);
        WriteU32(offRootTable + 4, (uint)(offEntryVector - (offRootTable + 4)));

        // Entry field table: size, table size, then 12 field positions
        WriteU16(offEntryFieldTable,      28);
        // A field table size of 28 gives (28 - 4) / 2 = 12 slots. ParseJsfbEntry treats six or
        // more slots as schema 25, so this output is always read back with that layout. Slot k
        // sits at +4 + 2k, matching the reader's slot positions.
        WriteU16(offEntryFieldTable + 2,  32);
        WriteU16(offEntryFieldTable + 4,  8);   // index_id
        WriteU16(offEntryFieldTable + 6,  0);
        WriteU16(offEntryFieldTable + 8,  12);  // superstar_name
        WriteU16(offEntryFieldTable + 10, 16);  // track_name
        WriteU16(offEntryFieldTable + 12, 6);   // type
        // With this slot at zero, MusicCue is never written, and entries reloaded from this file
        // get MusicCue 0.
        WriteU16(offEntryFieldTable + 14, 0);   // music_cue (absent)
        WriteU16(offEntryFieldTable + 16, 20);  // sub-table ref
        WriteU16(offEntryFieldTable + 18, 0);
        WriteU16(offEntryFieldTable + 20, 0);
        WriteU16(offEntryFieldTable + 22, 0);
        WriteU16(offEntryFieldTable + 24, 7);   // force_unlock
        WriteU16(offEntryFieldTable + 26, 24);  // hide_id

        // Sub-table field table: size, table size, field0 absent, field1 @ +7
        WriteU16(offSubFieldTable,     8);
        WriteU16(offSubFieldTable + 2, 8);
        WriteU16(offSubFieldTable + 4, 0);
        WriteU16(offSubFieldTable + 6, 7);

        // ---- Step 4: entries vector ----
        WriteU32(offEntryVector, (uint)n);
        for (int i = 0; i < n; i++)
        {
            int slotPos = offEntryVector + 4 + i * 4;
            int entryPos = offEntries + i * 32;
            // Each offset is relative to the slot that holds it, and the reader adds it to that
            // slot's own position.
            WriteU32(slotPos, (uint)(entryPos - slotPos));
        }

        // ---- Step 5: entry tables ----
        for (int i = 0; i < n; i++)
        {
            int entryPos = offEntries + i * 32;
            int subPos = offSubTables + i * 8;

            // This is a positive distance back to the shared field table at 28. The reader
            // subtracts it from the entry position, so every entry resolves to that one table.
            WriteI32(entryPos, entryPos - offEntryFieldTable);

            // A zero Type is written as 4 and a zero ForceUnlock as 1, so a zero in either never
            // survives a write and read. Values above 255 keep only their low byte.
            buf[entryPos + 6] = (byte)(entries[i].Type != 0 ? entries[i].Type : 4);
            buf[entryPos + 7] = (byte)(entries[i].ForceUnlock != 0 ? entries[i].ForceUnlock : 1);

            // +8: index_id as UInt32
            WriteU32(entryPos + 8, (uint)entries[i].IndexId);

            // +12: superstar name string ref
            WriteU32(entryPos + 12, (uint)(superStrPos[i] - (entryPos + 12)));

            // +16: track name string ref
            WriteU32(entryPos + 16, (uint)(trackStrPos[i] - (entryPos + 16)));

            // +20: sub-table ref
            WriteU32(entryPos + 20, (uint)(subPos - (entryPos + 20)));

            // +24: HideId
            ulong hideId = entries[i].HideId != 0 ? entries[i].HideId : DEFAULT_HIDE_ID;
            // HideId follows the same rule: 0 is written as DEFAULT_HIDE_ID, so 0 cannot be
            // stored.
            WriteU64(entryPos + 24, hideId);
        }

        // ---- Step 6: sub-tables ----
        for (int i = 0; i < n; i++)
        {
            int subPos = offSubTables + i * 8;
            // All sub-tables share the field table at 56. Its first slot is absent and its second
            // points at +7, where a single byte 1 is stored. ParseJsfbEntry never reads
            // sub-tables.
            WriteI32(subPos, subPos - offSubFieldTable);
            buf[subPos + 7] = 1;
        }

        // ---- Step 7: string blocks ----
        for (int i = 0; i < n; i++)
        {
            WriteFlatStringAt(buf, superStrPos[i], encSuper[i]);
            WriteFlatStringAt(buf, trackStrPos[i], encTrack[i]);
        }

        // An empty list yields a 68-byte file with a zero count, which LoadFromJsfb reads as zero
        // entries.
        return buf;

        // Writes an unsigned 32-bit integer value (little-endian) to the given raw data array position.
        void WriteU32(int pos, uint val) =>
            BitConverter.TryWriteBytes(buf.AsSpan(pos), val);

        // Writes a signed 32-bit integer value to the given position.
        void WriteI32(int pos, int val) =>
            BitConverter.TryWriteBytes(buf.AsSpan(pos), val);

        // Writes an unsigned 16-bit integer (WORD format) to the given position.
        void WriteU16(int pos, ushort val) =>
            BitConverter.TryWriteBytes(buf.AsSpan(pos), val);

        // Writes an unsigned 64-bit integer (QWORD format) to the given position.
        void WriteU64(int pos, ulong val) =>
            BitConverter.TryWriteBytes(buf.AsSpan(pos), val);
    }

    /// <summary>
    /// Writes a FlatString at the given position.
    /// Format: UInt32 byte length + NUL-terminated UTF8 content.
    /// </summary>
    private static void WriteFlatStringAt(byte[] buf, int pos, byte[] utf8)
    {
        BitConverter.TryWriteBytes(buf.AsSpan(pos), (uint)utf8.Length);
        Array.Copy(utf8, 0, buf, pos + 4, utf8.Length);

        // The caller must reserve 4 + length + 1 bytes. The stored length excludes the terminator,
        // and trailing padding stays zero.
        buf[pos + 4 + utf8.Length] = 0;
    }

    /// <summary>Rounds a value up to the next multiple of alignment (must be a power of 2).</summary>
    private static int AlignUp(int value, int alignment) =>
        (value + alignment - 1) & ~(alignment - 1);

    #endregion
}
