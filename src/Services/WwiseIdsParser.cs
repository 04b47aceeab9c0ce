using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace SoundFactory.Services;

/// <summary>
/// Wwise ID Map parser: reads WwiseIds.jsfb (FlatBuffers) and exposes maps
/// between Wwise FNV-1 IDs and human-readable strings ("Play_MUS_ID_1471000").
///
/// Layout as read here:
///   root table: its vtable's first field points to the vector of ID entries
///   entry table: vtable[4] = string ref, vtable[6] = id
///   string: 4-byte length prefix followed by raw UTF-8
/// </summary>
public class WwiseIdsParser
{
    private readonly Dictionary<uint, string> _hashToName = new();  // FNV-1 -> name
    private readonly Dictionary<string, uint> _nameToHash = new();  // name -> FNV-1

    /// <summary>
    /// Number of distinct IDs. This can be smaller than NameToHash.Count when several names share
    /// one ID.
    /// </summary>
    public int Count => _hashToName.Count;
    /// <summary>
    /// False after a parse that found no usable entries, even if a file was read. Callers should
    /// check this rather than the loader's return value.
    /// </summary>
    public bool IsLoaded => _hashToName.Count > 0;

    // ── Loading ───────────────────────────────────────────────────────────────

    /// <summary>
    /// Looks for WwiseIds.jsfb in two locations:
    ///   1. &lt;baseDir&gt;/Data/Games/&lt;game&gt;/WwiseIds.jsfb
    ///   2. &lt;baseDir&gt;/../Data/Games/&lt;game&gt;/WwiseIds.jsfb
    /// </summary>
    public bool TryAutoLoad(string gameName)
    {
        // The first candidate whose file parses without throwing wins. A throw only clears the
        // maps and moves on to the next directory.
        string baseDir = AppContext.BaseDirectory;
        string[] candidates =
        [
            Path.Combine(baseDir, "Data", "Games", gameName),
            Path.Combine(baseDir, "..", "Data", "Games", gameName),
        ];
        foreach (var dir in candidates)
        {
            if (!Directory.Exists(dir)) continue;
            string path = Path.Combine(dir, "WwiseIds.jsfb");
            if (!File.Exists(path)) continue;
            try { Parse(File.ReadAllBytes(path)); return true; }
            catch (Exception) { /* try next candidate */ }
        }
        return false;
    }

    /// <summary>
    /// Loads WwiseIds.jsfb from the given directory.
    /// Returns false if the file isn't there or fails to parse.
    /// </summary>
    public bool TryLoadFromDirectory(string dirPath)
    {
        if (string.IsNullOrEmpty(dirPath) || !Directory.Exists(dirPath)) return false;
        string path = Path.Combine(dirPath, "WwiseIds.jsfb");
        if (!File.Exists(path)) return false;
        try
        {
            Parse(File.ReadAllBytes(path));
            return true;
        }
        catch (Exception) { return false; }
    }

    public void Clear()
    {
        _hashToName.Clear();
        _nameToHash.Clear();
    }

    public void Parse(byte[] data)
    {
        _hashToName.Clear();
        _nameToHash.Clear();

        // Too short to hold the root offset and a vtable header. Returning here leaves both maps
        // empty without throwing, so the loaders still report true.
        if (data.Length < 8) return;

        int rootTablePos = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(0, 4));
        // A table starts with a signed offset back to its vtable: vtable position = table position
        // - stored value.
        int rootVtablePos = rootTablePos - BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(rootTablePos, 4));

        // The vtable's first ushort is its byte size. Removing the two 4-byte header ushorts and
        // halving gives the field count, so a size of 8 means 2 fields.
        int vtableFields = (BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(rootVtablePos)) - 4) / 2;
        if (vtableFields < 1) return;

        // A field slot of 0 means the field is absent.
        int idTableOffset = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(rootVtablePos + 4));
        if (idTableOffset == 0) return;

        int idTablePos = rootTablePos + idTableOffset;
        // A uoffset is relative to the position it is read from, not to the start of the buffer.
        int idVectorPos = idTablePos + (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(idTablePos, 4));
        int count = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(idVectorPos, 4));

        for (int i = 0; i < count; i++)
        {
            // A malformed entry is skipped on its own. Reads before this loop can still throw out
            // of Parse.
            try
            {
                // Vector elements are 4-byte uoffsets after the 4-byte count, so entry 2 is at
                // idVectorPos + 12.
                int entryRefPos = idVectorPos + 4 + i * 4;
                int entryPos = entryRefPos + (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(entryRefPos, 4));
                int entryVtablePos = entryPos - (int)BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(entryPos, 4));

                int entryVtableFields = (BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(entryVtablePos)) - 4) / 2;
                if (entryVtableFields < 1) continue;  // need at least string_offset

                int stringRefOffset = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(entryVtablePos + 4));
                if (stringRefOffset == 0) continue;

                string? name = ReadFlatString(data, entryPos + stringRefOffset);
                if (string.IsNullOrEmpty(name)) continue;

                // ID is at vtable[6] in this struct
                if (entryVtableFields >= 2)
                {
                    int idRefOffset = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(entryVtablePos + 6));
                    if (idRefOffset != 0)
                    {
                        uint id = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(entryPos + idRefOffset));
                        // TryAdd keeps the first entry in each direction. With duplicates, the two
                        // maps are not exact inverses. An entry with a name but no ID is not
                        // stored.
                        _hashToName.TryAdd(id, name);
                        _nameToHash.TryAdd(name, id);
                    }
                }
            }
            catch { }
        }
    }

    private static string? ReadFlatString(byte[] data, int refPos)
    {
        if (refPos + 4 > data.Length) return null;
        int stringPos = refPos + (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(refPos, 4));
        if (stringPos + 4 > data.Length) return null;
        int len = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(stringPos, 4));
        // Empty names and names over 500 bytes return null, so their entry is skipped.
        if (len <= 0 || len > 500 || stringPos + 4 + len > data.Length) return null;
        return System.Text.Encoding.UTF8.GetString(data, stringPos + 4, len);
    }

    // ── Lookups ───────────────────────────────────────────────────────────────

    public string? GetName(uint hash) => _hashToName.TryGetValue(hash, out string? name) ? name : null;
    public uint? GetHash(string name) => _nameToHash.TryGetValue(name, out uint id) ? id : null;

    public IReadOnlyDictionary<uint, string> HashToName => _hashToName;
    public IReadOnlyDictionary<string, uint> NameToHash => _nameToHash;

    /// <summary>
    /// Resolve a map of eventHash -> fileId into fileId -> eventName
    /// through the loaded ID Map.
    /// </summary>
    public Dictionary<uint, string> ResolveEventNames(Dictionary<uint, uint> eventToFileId)
    {
        var result = new Dictionary<uint, string>();
        // Events missing from the map are dropped. If several events share a fileId, only the
        // first one enumerated keeps its name.
        foreach (var (eventHash, fileId) in eventToFileId)
            if (_hashToName.TryGetValue(eventHash, out string? name))
                result.TryAdd(fileId, name);
        return result;
    }

    /// <summary>
    /// Resolve a map of fileId -> eventHash into fileId -> eventName.
    /// </summary>
    public Dictionary<uint, string> ResolveFileNames(Dictionary<uint, uint> fileIdToEventHash)
    {
        var result = new Dictionary<uint, string>();
        foreach (var (fileId, eventHash) in fileIdToEventHash)
            if (_hashToName.TryGetValue(eventHash, out string? name))
                result.TryAdd(fileId, name);
        return result;
    }

    /// <summary>
    /// Build the (MusicID -> (play event hash, loop event hash)) map from Wwise
    /// ID Map entries named like "Play_MUS_ID_134998522" / "Play_MUS_ID_134998522_LOOP".
    /// A slot is 0 when no Wwise ID entry exists for that name.
    /// </summary>
    public Dictionary<int, (uint loopIn, uint loopOut)> GetMusicEventMappings()
    {
        var result = new Dictionary<int, (uint loopIn, uint loopOut)>();
        foreach (var (name, hash) in _nameToHash)
        {
            if (!name.StartsWith("Play_MUS_ID_", StringComparison.Ordinal)) continue;
            // 12 is the length of "Play_MUS_ID_".
            var suffix = name.AsSpan(12);
            bool isLoop = suffix.EndsWith("_LOOP");
            // Removes "_LOOP", so "Play_MUS_ID_134998522_LOOP" leaves "134998522".
            if (isLoop) suffix = suffix[..^5];
            // A suffix that is not a number, or does not fit in an int, is ignored.
            if (int.TryParse(suffix, out var id))
            {
                if (!result.ContainsKey(id)) result[id] = (0u, 0u);
                var entry = result[id];
                // The play hash goes in the first slot and the _LOOP hash in the second. Whichever
                // name comes first, its pair fills in the other slot.
                result[id] = isLoop ? (entry.loopIn, hash) : (hash, entry.loopOut);
            }
        }
        return result;
    }
}
