/*
 * Keeps an in-memory table of sound file IDs mapped to names, music info, game tags and
 * replacement notes, and persists it as JSON. The constructor starts a background load that merges
 * the saved copy with anything already added, while getters and setters share the same data under
 * one lock. XML and JSON imports both go through AddEntry, which reads fields through a key lookup
 * delegate, so each format only supplies how to find a key. Every change ends in ScheduleSave,
 * which folds a burst of changes into one delayed write of a snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace SoundFactory.Services;

/// <summary>
/// FileId → name database, with music info, game tags and replacement notes. Saved as
/// &lt;AppData&gt;/SoundFactory/sound_database.json and loaded in the background on creation.
/// Imports name dumps: XML elements or JSON objects carrying a FileId and a Name (and optionally
/// IndexId, Superstar, Category), e.g. &lt;Sound FileId="123" Name="Play_X" IndexId="3001"/&gt;,
/// or JSON maps of "fileId": "name".
/// </summary>
public class SoundDatabaseService
{
    public class MusicInfo
    {
        public string Superstar { get; set; } = "";
        public int IndexId { get; set; }
        public string? Category { get; set; }
    }

    public class DatabaseData
    {
        public Dictionary<uint, string> Names { get; set; } = new();
        public Dictionary<uint, MusicInfo> Music { get; set; } = new();
        public Dictionary<uint, string> GameTags { get; set; } = new();
        public Dictionary<uint, string> Replacements { get; set; } = new();
    }

    private static string DatabasePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SoundFactory", "sound_database.json");

    /// <summary>
    /// Guarded by _lock together with _savePending; the loader replaces this reference, so it must
    /// be read inside the lock rather than cached.
    /// </summary>
    private DatabaseData _data = new();
    private readonly object _lock = new();
    private bool _savePending;

    public Task LoadTask { get; }
    /// <summary>
    /// True once any name or music entry exists, from the file or from imports; it does not show
    /// whether LoadTask has finished.
    /// </summary>
    public bool IsLoaded => Count > 0 || _data.Music.Count > 0;
    public int Count => _data.Names.Count;
    public int FilesScanned { get; private set; }

    public SoundDatabaseService()
    {
        // A missing file leaves the data as it is, and any read or parse error is swallowed, so
        // the service keeps only what was set in memory.
        LoadTask = Task.Run(() =>
        {
            try
            {
                if (!File.Exists(DatabasePath)) return;
                var loaded = JsonSerializer.Deserialize<DatabaseData>(File.ReadAllText(DatabasePath)) ?? new();
                // Anything set while loading wins over the saved copy.
                static void Merge<T>(Dictionary<uint, T> into, Dictionary<uint, T> from) { foreach (var (k, v) in from) into[k] = v; }
                // Merging and swapping happen under the lock so that no setter can write into the
                // old dictionaries between the copy and the swap.
                lock (_lock)
                {
                    Merge(loaded.Names, _data.Names); Merge(loaded.Music, _data.Music);
                    Merge(loaded.GameTags, _data.GameTags); Merge(loaded.Replacements, _data.Replacements);
                    _data = loaded;
                }
            }
            catch { }
        });
    }

    public string? GetName(uint fileId) { lock (_lock) return _data.Names.GetValueOrDefault(fileId); }
    public MusicInfo? GetMusicInfo(uint fileId) { lock (_lock) return _data.Music.GetValueOrDefault(fileId); }
    public string? GetGameTag(uint fileId) { lock (_lock) return _data.GameTags.GetValueOrDefault(fileId); }
    public string? GetReplacement(uint fileId) { lock (_lock) return _data.Replacements.GetValueOrDefault(fileId); }

    /// <summary>Stores a name; the database is saved shortly after (one write per burst of changes).</summary>
    public void SetName(uint fileId, string name)
    {
        lock (_lock) _data.Names[fileId] = name;
        ScheduleSave();
    }

    public void RemoveName(uint fileId)
    {
        lock (_lock) _data.Names.Remove(fileId);
        ScheduleSave();
    }

    public async Task<int> ImportXmlAsync(string path, string? gameTag)
    {
        var count = ImportMusicDatabaseXml(await File.ReadAllTextAsync(path), gameTag);
        FilesScanned++;
        return count;
    }

    /// <summary>Imports every .xml and .json file under the folder; unreadable files are skipped.</summary>
    public Task<int> ImportFolderAsync(string folder, IProgress<string>? progress, string? gameTag) => Task.Run(() =>
    {
        // The extension check ignores case, so ".XML" files are imported too; the list is built
        // first so progress can show the total.
        var files = Directory.EnumerateFiles(folder, "*.*", SearchOption.AllDirectories)
            .Where(f => f.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            .ToList();
        int total = 0;
        for (int i = 0; i < files.Count; i++)
        {
            progress?.Report($"Scanning {Path.GetFileName(files[i])} ({i + 1}/{files.Count})...");
            try
            {
                var text = File.ReadAllText(files[i]);
                // A read or parse failure is swallowed and adds nothing to the total, but the file
                // still counts in FilesScanned.
                total += files[i].EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                    ? ImportMusicDatabaseXml(text, gameTag)
                    : ImportJson(JsonDocument.Parse(text).RootElement, gameTag);
            }
            catch { }
            FilesScanned++;
        }
        return total;
    });

    /// <summary>Imports every element that carries a FileId (as attribute or child element).</summary>
    public int ImportMusicDatabaseXml(string xml, string? gameTag)
    {
        // Every element in the tree is tried; a field comes from an attribute first, else from a
        // child element with no children of its own, so wrapper elements are not read as values;
        // elements without a usable FileId add 0.
        int count = XDocument.Parse(xml).Descendants().Sum(e => AddEntry(n =>
            e.Attributes().FirstOrDefault(a => KeyIs(a.Name.LocalName, n))?.Value
            ?? e.Elements().FirstOrDefault(c => KeyIs(c.Name.LocalName, n) && !c.HasElements)?.Value, gameTag));
        ScheduleSave();
        return count;
    }

    /// <summary>replace_data.xml: elements with a FileId and the ReplacedSound that went into it.</summary>
    public async Task<int> ImportReplacementDataAsync(string path)
    {
        int count = 0;
        foreach (var e in XDocument.Parse(await File.ReadAllTextAsync(path)).Descendants())
        {
            string? Get(string n) => e.Attributes().FirstOrDefault(a => KeyIs(a.Name.LocalName, n))?.Value
                ?? e.Elements().FirstOrDefault(c => KeyIs(c.Name.LocalName, n))?.Value;
            // Unlike the music import, the child elements read here need not be leaves; a FileId
            // of 0 is accepted, and an empty ReplacedSound skips the element.
            if (uint.TryParse(Get("FileId"), out var fid) && Get("ReplacedSound") is { Length: > 0 } replaced)
            {
                lock (_lock) _data.Replacements[fid] = replaced;
                count++;
            }
        }
        ScheduleSave();
        return count;
    }

    private int ImportJson(JsonElement el, string? gameTag)
    {
        if (el.ValueKind == JsonValueKind.Array)
            return el.EnumerateArray().Sum(x => ImportJson(x, gameTag));
        if (el.ValueKind != JsonValueKind.Object) return 0;
        var props = el.EnumerateObject().ToList();
        // A missing key yields a default JsonProperty whose value kind is Undefined, so it maps to
        // null; non-string values come back as raw JSON text, so {"FileId": 123} reads as "123".
        string? Get(string n) => props.FirstOrDefault(q => KeyIs(q.Name, n)) is { Value.ValueKind: not JsonValueKind.Undefined } p
            ? (p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText()) : null;
        int count = AddEntry(Get, gameTag);
        // An object that is itself an entry is not searched further; otherwise a numeric key with
        // a string value becomes an entry, e.g. {"123": "Play_X"} names 123 as Play_X, and any
        // other value is searched recursively.
        if (count > 0) return count;
        // A plain map of "fileId": "name", or an object wrapping entry lists.
        foreach (var p in props)
            count += uint.TryParse(p.Name, out var fid) && p.Value.ValueKind == JsonValueKind.String
                ? AddEntry(n => KeyIs("FileId", n) ? p.Name : KeyIs("Name", n) ? p.Value.GetString() : null, gameTag)
                : ImportJson(p.Value, gameTag);
        return count;
    }

    /// <summary>Adds one entry read through <paramref name="get"/>; returns 1 if it gave a name or music info.</summary>
    private int AddEntry(Func<string, string?> get, string? gameTag)
    {
        // The ID comes from FileId, falling back to PlayFileId; a missing, non-numeric or zero ID
        // rejects the entry.
        if (!uint.TryParse(get("FileId") ?? get("PlayFileId"), out var fid) || fid == 0) return 0;
        var name = get("Name") ?? get("EventName");
        bool hasIndex = int.TryParse(get("IndexId"), out var indexId);
        // A non-blank name or a parsable IndexId is enough on its own, and a blank name never
        // overwrites a stored one.
        if (string.IsNullOrWhiteSpace(name) && !hasIndex) return 0;
        lock (_lock)
        {
            if (!string.IsNullOrWhiteSpace(name)) _data.Names[fid] = name.Trim();
            if (hasIndex) _data.Music[fid] = new MusicInfo { IndexId = indexId, Superstar = get("Superstar") ?? "", Category = get("Category") };
            // A null game tag clears any tag stored earlier for this ID, so re-importing without a
            // tag removes it.
            if (gameTag != null) _data.GameTags[fid] = gameTag; else _data.GameTags.Remove(fid);
        }
        return 1;
    }

    // Key names match ignoring case and underscores: "play_file_id" = "PlayFileId".
    private static bool KeyIs(string key, string name) => string.Equals(key.Replace("_", ""), name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The first change sets the flag and starts a 500 ms timer; later changes return early until
    /// Save clears it, so three quick SetName calls produce one write.
    /// </summary>
    private void ScheduleSave()
    {
        lock (_lock)
        {
            if (_savePending) return;
            _savePending = true;
        }
        _ = Task.Delay(500).ContinueWith(_ => Save());
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
            string json;
            lock (_lock)
            {
                // Clearing the flag in the same lock as the snapshot means a change made after
                // this point schedules its own save instead of being lost.
                _savePending = false;
                json = JsonSerializer.Serialize(_data);
            }
            // Writing outside the lock keeps readers from waiting on disk I/O; a failed write is
            // dropped silently until the next change saves again.
            File.WriteAllText(DatabasePath, json);
        }
        catch { }
    }
}
