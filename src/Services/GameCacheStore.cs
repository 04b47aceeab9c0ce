using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace SoundFactory.Services;

/// <summary>
/// Per-game cache: the PCK index and FileId maps (kept on disk as
/// &lt;app&gt;/Data/Games/&lt;game&gt;/index.cache.gz) and the decoded WAVs of this session.
/// </summary>
public class GameCacheStore : IDisposable
{
    public class IndexCache
    {
        public Dictionary<string, PckFileInfo> PckEntries { get; set; } = new();
        public Dictionary<uint, int> FileIdToIndex { get; set; } = new();
        public Dictionary<uint, string> FileIdToEventName { get; set; } = new();
    }

    private const string Standalone = "_standalone";
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        IgnoreReadOnlyProperties = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };
    private static string GamesRoot => Path.Combine(AppContext.BaseDirectory, "Data", "Games");
    private static string TempRoot => Path.Combine(Path.GetTempPath(), "SoundFactory");

    private readonly ConcurrentDictionary<int, string> _wavCache = new();
    private readonly object _lock = new();
    private string _game;
    // Only a complete index (built or hydrated) is written to disk, never a partial one.
    private bool _hasFullIndex;

    public Dictionary<uint, int> FileIdToIndex { get; private set; } = new();
    public Dictionary<uint, string> FileIdToEventName { get; private set; } = new();
    public Dictionary<string, PckFileInfo> PckEntries { get; private set; } = new();

    private string CachePath => Path.Combine(GamesRoot, _game, "index.cache.gz");

    public GameCacheStore(string gameName) => _game = gameName;

    public void SwitchGame(string gameName)
    {
        if (gameName == _game) return;
        ClearWavCache();
        lock (_lock)
        {
            _game = gameName;
            FileIdToIndex = new();
            FileIdToEventName = new();
            PckEntries = new();
            _hasFullIndex = false;
        }
    }

    /// <summary>
    /// Loads the saved index of the current game. False when there is none, it is unreadable, or
    /// any PCK in it is gone or has changed size since.
    /// </summary>
    public bool TryHydrateFromDisk()
    {
        try
        {
            if (!File.Exists(CachePath)) return false;
            using var gz = new GZipStream(File.OpenRead(CachePath), CompressionMode.Decompress);
            var cache = JsonSerializer.Deserialize<IndexCache>(gz, JsonOptions);
            if (cache == null || cache.PckEntries.Count == 0) return false;
            if (cache.PckEntries.Any(kv => !File.Exists(kv.Key) || new FileInfo(kv.Key).Length != kv.Value.FileSize)) return false;
            lock (_lock)
            {
                PckEntries = cache.PckEntries;
                FileIdToIndex = cache.FileIdToIndex;
                FileIdToEventName = cache.FileIdToEventName;
                _hasFullIndex = true;
            }
            return true;
        }
        catch { return false; }
    }

    public void SetFullIndex(Dictionary<string, PckFileInfo> pckIndex, Dictionary<uint, int> fileIdToIndex, Dictionary<uint, string> fileIdToEventName)
    {
        lock (_lock)
        {
            PckEntries = new(pckIndex);
            FileIdToIndex = fileIdToIndex;
            FileIdToEventName = fileIdToEventName;
            _hasFullIndex = true;
        }
        SaveToDisk();
    }

    public void UpdatePck(string pckPath, PckFileInfo info)
    {
        lock (_lock) PckEntries[pckPath] = info;
        if (_hasFullIndex) _ = Task.Run(SaveToDisk);
    }

    /// <summary>Adds BNK-derived mappings for FileIds the game data does not already map.</summary>
    public void MergeBnkMappings(Dictionary<uint, int> fileIdToIndex, Dictionary<uint, string> fileIdToEventName)
    {
        lock (_lock)
        {
            foreach (var (k, v) in fileIdToIndex) FileIdToIndex.TryAdd(k, v);
            foreach (var (k, v) in fileIdToEventName) FileIdToEventName.TryAdd(k, v);
        }
        if (_hasFullIndex) _ = Task.Run(SaveToDisk);
    }

    private void SaveToDisk()
    {
        if (_game == Standalone || !AppSettingsService.Current.IndexCacheEnabled) return;
        try
        {
            lock (_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
                var tmp = CachePath + ".tmp";
                using (var gz = new GZipStream(File.Create(tmp), CompressionLevel.Fastest))
                    JsonSerializer.Serialize(gz, new IndexCache { PckEntries = PckEntries, FileIdToIndex = FileIdToIndex, FileIdToEventName = FileIdToEventName }, JsonOptions);
                File.Move(tmp, CachePath, overwrite: true);
            }
        }
        catch { }
    }

    /// <summary>A cached WAV for the key, if one was stored and its file still exists.</summary>
    public bool TryGetWav(int key, [NotNullWhen(true)] out string? wavPath)
        => _wavCache.TryGetValue(key, out wavPath) && File.Exists(wavPath);

    public void CacheWav(int key, string wavPath) => _wavCache[key] = wavPath;

    /// <summary>Forgets all cached WAVs and deletes their files.</summary>
    public void ClearWavCache()
    {
        foreach (var path in _wavCache.Values)
            try { File.Delete(path); } catch { }
        _wavCache.Clear();
    }

    public void Dispose() => ClearWavCache();

    /// <summary>
    /// Deletes decode leftovers older than <paramref name="maxAge"/>: vgmstream outputs in the temp
    /// folder and anything under &lt;temp&gt;/SoundFactory.
    /// </summary>
    public static void CleanupOrphanedTempFiles(TimeSpan maxAge)
    {
        var cutoff = DateTime.UtcNow - maxAge;
        var files = new List<string>();
        try
        {
            files.AddRange(Directory.GetFiles(Path.GetTempPath(), "pck_sound_*.wav"));
            files.AddRange(Directory.GetFiles(Path.GetTempPath(), "pck_raw_*.raw"));
            if (Directory.Exists(TempRoot)) files.AddRange(Directory.GetFiles(TempRoot, "*", SearchOption.AllDirectories));
        }
        catch { }
        foreach (var f in files)
            try { if (File.GetLastWriteTimeUtc(f) < cutoff) File.Delete(f); } catch { }
    }

    /// <summary>Deletes the WEMs extracted from one PCK in multi-file mode.</summary>
    public static void ClearMultiFileWems(string pckPath)
    {
        var dir = Path.Combine(TempRoot, "multifile_cache");
        if (!Directory.Exists(dir)) return;
        foreach (var f in Directory.GetFiles(dir, $"*_{StableHash.ToHex(pckPath)}.wem"))
            try { File.Delete(f); } catch { }
    }

    /// <summary>Deletes every game's saved index (both Data/Games folders the settings page counts).</summary>
    public static void InvalidateAllDiskCaches()
    {
        foreach (var root in new[] { GamesRoot, Path.Combine(AppContext.BaseDirectory, "..", "Data", "Games") })
            if (Directory.Exists(root))
                foreach (var gameDir in Directory.GetDirectories(root))
                    try { File.Delete(Path.Combine(gameDir, "index.cache.gz")); } catch { }
    }
}
