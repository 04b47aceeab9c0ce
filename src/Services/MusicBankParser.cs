using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SoundFactory.Services;

/// <summary>
/// Parser for Wwise SoundBank files (BNK format) to extract music event and file ID mappings directly.
/// </summary>
public class MusicBankParser
{
    /// <summary>
    /// Current byte order for U32 and U16. ExtractHircObjects may flip it for one chunk and then
    /// restores it.
    /// </summary>
    private bool _bigEndian;
    private const int FNV_RANGE_MIN = 0;
    private const int FNV_RANGE_MAX = 1_000_000;
    private int _soundDumpCount;
    /// <summary>
    /// Set by ExtractHircObjects when a chunk uses 4-byte object types; ExtractSound and
    /// ExtractAction read it.
    /// </summary>
    private bool _use4ByteType;
    /// <summary>
    /// Per-file tables, cleared at the start of each Parse. The public getters read whatever the
    /// last Parse left.
    /// </summary>
    private readonly Dictionary<uint, uint> _soundToFileId = new();
    private readonly Dictionary<uint, List<uint>> _eventToActions = new();
    private readonly Dictionary<uint, uint> _actionToSound = new();
    private readonly Dictionary<uint, List<uint>> _containerToChildren = new();
    private readonly Dictionary<uint, List<uint>> _dialogueEventToSounds = new();

    /// <summary>
    /// Read a UInt32 respecting endianness.
    /// </summary>
    private uint U32(byte[] data, int offset)
    {
        // BitConverter reads in the host's byte order, so this branch gives little-endian values
        // on a little-endian host.
        if (!_bigEndian)
            return BitConverter.ToUInt32(data, offset);
        // Most significant byte first: bytes 00 00 01 FD give 0x000001FD = 509.
        return (uint)(data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3]);
    }

    /// <summary>
    /// Read a UInt16 respecting endianness.
    /// </summary>
    private ushort U16(byte[] data, int offset)
    {
        if (!_bigEndian)
            return BitConverter.ToUInt16(data, offset);
        return (ushort)(data[offset] << 8 | data[offset + 1]);
    }

    /// <summary>
    /// Generic HIRC mapping for a single music track or scene
    /// </summary>
    public class MusicMapping
    {
        public int IndexId { get; set; }
        public uint PlayEventId { get; set; }
        public uint PlayFileId { get; set; }
        public uint LoopEventId { get; set; }
        public uint LoopFileId { get; set; }
        public WwiseEventCategory Category { get; set; } = WwiseEventCategory.Music;
    }

    /// <summary>
    /// Compute FNV-1 hash in Wwise's canonical form: lowercase + ASCII.
    /// 
    /// Wwise identifier hashing operates on the lowercased event name. Since the event
    /// names are not stored in the bank, the hashes of all known music naming patterns
    /// are computed here and used as a reverse lookup.
    /// </summary>
    public static uint Fnv1Hash(string name)
    {
        const uint FNV_OFFSET_BASIS = 0x811C9DC5;
        const uint FNV_PRIME = 0x01000193;
        uint hash = FNV_OFFSET_BASIS;
        // Wwise hashes the lowercased string without a trailing NUL terminator.
        string lower = name.ToLowerInvariant();
        foreach (char c in lower)
        {
            // FNV-1 multiplies first and XORs second, and uint arithmetic wraps modulo 2^32. The
            // byte cast keeps only the low 8 bits of each char, so non-ASCII characters hash as
            // that byte, not as UTF-8.
            hash = (hash * FNV_PRIME) ^ (byte)c;
        }
        return hash;
    }

    /// <summary>
    /// Reverse lookup table: FNV-1 hash (uint32) -> (mapId, isLoop, category). Lazily built on first use.
    /// </summary>
    private static Dictionary<uint, (int MapId, bool IsLoop, WwiseEventCategory Category)>? _fnvReverseLookup;
    private static readonly object _fnvLock = new();

    private static Dictionary<uint, (int MapId, bool IsLoop, WwiseEventCategory Category)> GetFnvReverseLookup()
    {
        // The first check runs without the lock, so calls after the build never lock. The second
        // check inside the lock stops two threads that both saw null from building the table
        // twice.
        if (_fnvReverseLookup != null)
            return _fnvReverseLookup;

        lock (_fnvLock)
        {
            if (_fnvReverseLookup != null)
                return _fnvReverseLookup;

            // Size: pass 1 alone hashes 2 patterns × 1,000,001 ids × 2 names, about 4.0 million
            // entries. Pass 2 adds 19 × 100,001 × 2, about 3.8 million, and the remaining patterns
            // add about 0.5 million. The first call pays this in time and memory, and later calls
            // reuse the table.
            var lookup = new Dictionary<uint, (int MapId, bool IsLoop, WwiseEventCategory Category)>();

            // Generate candidate Wwise event name patterns across all known naming conventions.

            void AddPattern(string pattern, int rangeMax, WwiseEventCategory category)
            {
                for (int id = 0; id <= rangeMax; id++)
                {
                    var playName = string.Format(pattern, id);  // Play_..._{id}
                    // TryAdd keeps the first name that produces a hash, so the order of the
                    // AddPattern calls is the priority. Pass 1 names win over variants, and any
                    // name added earlier beats a later one with the same hash.
                    lookup.TryAdd(Fnv1Hash(playName), (id, false, category));

                    var loopName = playName + "_LOOP";          // Play_..._{id}_LOOP
                    lookup.TryAdd(Fnv1Hash(loopName), (id, true, category));
                }
            }

            // Pass 1: Most common patterns
            AddPattern("Play_MUS_ID_{0}", FNV_RANGE_MAX, WwiseEventCategory.Music);
            AddPattern("Play_SCN_{0}", FNV_RANGE_MAX, WwiseEventCategory.Scene);
            AddPattern("Play_HUB_{0}", 10000, WwiseEventCategory.Hub);

            // Pass 2: Naming variants & prefixes
            var sample1 = new[]
            {
                "Play_Music_{0}", "Play_music_id_{0}", "Play_BGM_{0}", "Play_Song_{0}",
                "Play_Theme_{0}", "Play_Entrance_{0}", "Play_Entrance_Music_{0}",
                "Play_RA_ID_{0}", "Play_RA_{0}", "MUS_Play_{0}", "Music_Play_{0}",
                "Play_{0}", "Play_MUS_{0}_0_0", "Play_MUS_{0}"
            };
            foreach (var pat in sample1)
                AddPattern(pat, 100000, WwiseEventCategory.Music);

            var sampleEnt = new[] { "Play_ENT_{0}", "Play_Ent_{0}", "ENT_{0}", "Play_ENT_ID_{0}", "Play_Ent_ID_{0}" };
            foreach (var pat in sampleEnt)
                AddPattern(pat, 100000, WwiseEventCategory.Entrance);

            // Pass 3: Zero-Padded Permutations
            var zeroPadPatterns = new[]
            {
                "Play_MUS_ID_{0:D5}", "Play_Music_{0:D3}", "Play_Music_{0:D5}", "Play_RA_ID_{0:D5}",
                "Play_BGM_{0:D3}", "Play_BGM_{0:D5}",
                "Play_MUS_{0:D4}_0_0", "Play_MUS_{0:D4}_0_1", "Play_MUS_{0:D4}_0_2",
                "Play_MUS_{0:D4}_1_0", "Play_MUS_{0:D4}_1_1", "Play_MUS_{0:D4}_2_0",
                "Play_MUS_{0:D3}_0_0", "Play_MUS_{0:D3}_0_1",
                "Play_MUS_{0}_0_0", "Play_MUS_{0}_0_1", "Play_MUS_{0}_1_0"
            };
            // Padding only affects small numbers. D5 turns 42 into "Play_MUS_ID_00042", while D5
            // of 10000 gives "Play_MUS_ID_10000", which pass 1 already holds, so TryAdd drops it.
            // "Play_MUS_{0}_0_0" is listed in both passes and adds nothing the second time.
            foreach (var pat in zeroPadPatterns)
                AddPattern(pat, 10000, WwiseEventCategory.Music);

            var zeroPadEnt = new[]
            {
                "Play_ENT_{0:D3}", "Play_ENT_{0:D4}", "Play_Ent_{0:D4}", "ENT_{0:D3}", "ENT_{0:D4}", "FENT_{0:D3}"
            };
            foreach (var pat in zeroPadEnt)
                AddPattern(pat, 10000, WwiseEventCategory.Entrance);

            AddPattern("Play_SCN_{0:D4}", 10000, WwiseEventCategory.Scene);
            AddPattern("Play_SCN_{0:D5}", 10000, WwiseEventCategory.Scene);
            AddPattern("Play_HUB_{0:D3}", 1000, WwiseEventCategory.Hub);
            AddPattern("Play_HUB_{0:D4}", 1000, WwiseEventCategory.Hub);

            // Add control events (non-playback)
            lookup.TryAdd(Fnv1Hash("Enable_Music_Reverb"), (-1, false, WwiseEventCategory.Other));
            lookup.TryAdd(Fnv1Hash("Bypass_Music_Reverb"), (-1, false, WwiseEventCategory.Other));
            lookup.TryAdd(Fnv1Hash("Stop_All_Music"), (-1, false, WwiseEventCategory.Other));

            // Assigned only once complete, so a reader on the unlocked path never sees a
            // half-filled table.
            _fnvReverseLookup = lookup;
            return _fnvReverseLookup;
        }
    }

    /// <summary>
    /// Category of a Wwise playback event.
    /// </summary>
    public enum WwiseEventCategory
    {
        Music,
        Scene,
        Hub,
        Entrance,
        Other,
    }

    /// <summary>
    /// Parse a SoundBank file (BNK format) to extract music mappings directly.
    /// </summary>
    /// <param name="filePath">Path to the .bnk file</param>
    /// <returns>Dictionary of index ID to music mapping</returns>
    public Dictionary<int, MusicMapping> Parse(string filePath, bool bigEndian = false)
    {
        // A caller-supplied true is kept, and the little-endian default is questioned only when
        // the file starts with "AKPK" or "BKHD". This must run before ExtractAllHircFromFile,
        // whose chunk sizes go through U32 with this setting.
        _bigEndian = bigEndian;
        // Auto-detect endianness if not given.
        // Little-endian: BKHD size field is plausible for a BNK file.
        // Big-endian: reading LE gives nonsense like 0xFD010000 (4 billion+).
        if (!_bigEndian)
        {
            try
            {
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                var header = new byte[8];
                if (fs.Read(header, 0, 8) == 8 &&
                    ((header[0] == 'A' && header[1] == 'K' && header[2] == 'P' && header[3] == 'K') ||
                     (header[0] == 'B' && header[1] == 'K' && header[2] == 'H' && header[3] == 'D')))
                {
                    uint bkhdSize = BitConverter.ToUInt32(header, 4);
                    if (bkhdSize > (ulong)fs.Length || bkhdSize > 100_000_000)
                        _bigEndian = true;
                }
            }
            catch { /* fall through */ }
        }

        _soundToFileId.Clear();    // Audio source ID -> WEM file ID (per-source)
        _eventToActions.Clear();   // Event ID -> list of action IDs (per-source)
        _actionToSound.Clear();    // Action ID -> source/sound ID (per-source)
        _dialogueEventToSounds.Clear();  // Dialogue event ID -> list of cue IDs (per-source)
        _containerToChildren.Clear();  // Container -> child object IDs (per-source)

        // Extract ALL HIRC chunks from this file.
        var hircSegments = ExtractAllHircFromFile(filePath);
        if (hircSegments.Count == 0)
            return new Dictionary<int, MusicMapping>();

        // All segments of the file fill the same tables. An object ID seen again in a later
        // segment overwrites the earlier entry.

        foreach (var hircData in hircSegments)
        {
            int len = hircData.Length;
            ExtractHircObjects(hircData, 0, len);
        }
        return BuildMusicMappings();
    }

    /// <summary>
    /// Extract ALL HIRC chunks from a file using streaming (constant ~64KB memory).
    /// </summary>
    private List<byte[]> ExtractAllHircFromFile(string filePath)
    {
        var result = new List<byte[]>();
        try
        {
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 65536);
            var chunkBuf = new byte[65536];
            int bufLen = 0;
            long extractedEnd = -1; // position after last extracted HIRC; skip markers inside it
            
            while (true)
            {
                int read = fs.Read(chunkBuf, bufLen, chunkBuf.Length - bufLen);
                if (read == 0) break;
                int filled = bufLen + read;
                // filled counts carried bytes plus new ones, so subtracting it from the stream
                // position gives the file offset of chunkBuf[0].
                long windowStart = fs.Position - filled;
                
                // Scan for HIRC markers in this chunk
                for (int i = 0; i <= filled - 8; i++)
                {
                    // The scan stops 8 bytes before the end so the size field after a marker is
                    // fully in the buffer. The 7 carried bytes let the next read find a marker
                    // that straddles two reads.
                    long globalPos = windowStart + i;
                    // Skip if this marker is inside an already-extracted HIRC payload
                    if (globalPos < extractedEnd)
                        continue;
                    if (chunkBuf[i]=='H' && chunkBuf[i+1]=='I' && chunkBuf[i+2]=='R' && chunkBuf[i+3]=='C')
                    {
                        uint size = U32(chunkBuf, i + 4);
                        // 12 is the object count (4) plus the smallest object (8), and the upper
                        // bound caps the allocation below.
                        if (size <= 50_000_000 && size >= 12)
                        {
                            long payloadPos = globalPos + 8;
                            var payload = new byte[(int)size];
                            fs.Seek(payloadPos, SeekOrigin.Begin);
                            int got = 0;
                            while (got < (int)size)
                            {
                                int n = fs.Read(payload, got, (int)size - got);
                                if (n == 0) break;
                                got += n;
                            }
                            // A payload cut short by end of file is not added.
                            if (got >= (int)size)
                            {
                                result.Add(payload);
                                extractedEnd = payloadPos + size;
                                fs.Seek(extractedEnd, SeekOrigin.Begin);
                                // The next read starts at extractedEnd. Bytes carried over from
                                // the old window are placed just below extractedEnd, so the skip
                                // check ignores them.
                                bufLen = 0; // restart scanning after skip
                                break; // break inner loop, FileStream continues after skip
                            }
                        }
                    }
                }
                
                if (bufLen == 0 && fs.Position >= fs.Length) break;
                
                // Carry the last bytes over so a marker spanning two reads is still found.
                bufLen = Math.Min(7, filled);
                Array.Copy(chunkBuf, filled - bufLen, chunkBuf, 0, bufLen);
            }
        }
        catch (Exception) { }
        return result;
    }

    /// <summary>
    /// Parse raw SoundBank data (byte array) directly.
    /// </summary>
    /// <param name="data">Raw BNK data bytes</param>
    /// <returns>Dictionary of index ID to music mapping</returns>
    public Dictionary<int, MusicMapping> Parse(byte[] data)
    {
        // Clear per-file type table
        _soundToFileId.Clear();    // Audio source ID -> WEM file ID (MusicTrack → MediaID)
        _eventToActions.Clear();   // Event ID -> list of action IDs
        _actionToSound.Clear();    // Action ID -> source/sound ID (from SendEvent actions)
        _dialogueEventToSounds.Clear();  // Dialogue event ID -> list of cue IDs
        _containerToChildren.Clear();  // Container -> child object IDs
        var hircMagic = Encoding.ASCII.GetBytes("HIRC");
        int pos = 0;
        int hircCount = 0;
        
        while (pos < data.Length - 8)
        {
            // Find HIRC marker
            int hircStart = FindPattern(data, hircMagic, pos);
            if (hircStart < 0)
                break;
            
            // This overload never sets _bigEndian, so sizes are read with whatever byte order the
            // last Parse call left.
            uint hircSize = U32(data, hircStart + 4);
            
            // Sanity check: size should be reasonable (<50MB) and at least 12 bytes (count:4 + min_object:8)
            if (hircSize > 50_000_000 || hircSize < 12)
            {
                // Moving past only the tag lets a false "HIRC" inside other data be passed over
                // without missing a real one right after it.
                pos = hircStart + 4;
                continue;
            }
            
            int hircDataStart = hircStart + 8;
            int hircDataEnd = hircDataStart + (int)hircSize;
            
            // A chunk that runs past the array is not parsed. pos then lands beyond the end and
            // the loop stops.
            if (hircDataEnd <= data.Length)
            {
                ExtractHircObjects(data, hircDataStart, hircDataEnd);
                hircCount++;
            }
            
            pos = hircDataEnd;
        }
        
        return BuildMusicMappings();
    }
    
    /// <summary>
    /// Build music mappings from extracted HIRC data
    /// </summary>
    private Dictionary<int, MusicMapping> BuildMusicMappings()
    {
        // Build the event-to-file-ID mapping by resolving the full chain:
        // Event → Action → Source (Sound) → FileID
        var eventToFileId = BuildEventToFileIdMap();
        var reverseLookup = GetFnvReverseLookup();
        
        var mappings = new Dictionary<int, MusicMapping>();
        foreach (var (eventHash, fileId) in eventToFileId)
        {
            if (!reverseLookup.TryGetValue(eventHash, out var match))
                continue;  // Not a known music/scene event

            // Keyed by number alone: Play_MUS_ID_5 and Play_SCN_5 share entry 5. Its Category
            // comes from the first event seen, and its file IDs from the last.
            if (!mappings.TryGetValue(match.MapId, out var mapping))
            {
                mapping = new MusicMapping { IndexId = match.MapId, Category = match.Category };
                mappings[match.MapId] = mapping;
            }

            if (match.IsLoop)
            {
                mapping.LoopEventId = eventHash;
                mapping.LoopFileId = fileId;
            }
            else
            {
                mapping.PlayEventId = eventHash;
                mapping.PlayFileId = fileId;
            }
        }

        // Ensure both Play and Loop fields are filled even if one source is missing.
        foreach (var m in mappings.Values)
        {
            // Zero means no file. Example: if only the play event of number 12 resolves, to file
            // 0x1234, the loop file becomes 0x1234 too.
            if (m.LoopFileId == 0 && m.PlayFileId != 0)
                m.LoopFileId = m.PlayFileId;
            if (m.PlayFileId == 0 && m.LoopFileId != 0)
                m.PlayFileId = m.LoopFileId;
        }

        var catCounts = mappings.Values.GroupBy(m => m.Category).Select(g => $"{g.Key}={g.Count()}").DefaultIfEmpty("none");
        if (mappings.Count == 0 && eventToFileId.Count > 0)
        {
            var sampleHashes = eventToFileId.Keys.Take(10).Select(h => $"0x{h:X8}");
        }

        // FALLBACK: If no known events were found in the HIRC chunk,
        // create synthetic mappings from the sound_to_file_id chain. This uses sequential IDs
        // as placeholders.
        if (mappings.Count == 0 && _soundToFileId.Count > 0)
        {
            // Example: source file IDs {900, 300, 300, 500} give 0→300, 1→500, 2→900. Event IDs
            // stay 0 and Category stays Music.
            var allFileIds = _soundToFileId.Values.Distinct().OrderBy(fid => fid).ToList();
            for (int i = 0; i < allFileIds.Count; i++)
            {
                mappings[i] = new MusicMapping
                {
                    IndexId = i,
                    PlayFileId = allFileIds[i],
                    LoopFileId = allFileIds[i],
                };
            }
        }

        return mappings;
    }
    
    /// <summary>
    /// Build a dictionary of WEM file ID → index ID of the matching (non-loop) playback event.
    /// Falls back to sequential indices by sorted file ID when no event matches.
    /// </summary>
    public Dictionary<uint, int> GetFileIdToIndexMap()
    {
        // Build event→file mapping using full chain resolution
        var eventToFileId = BuildEventToFileIdMap();
        var reverseLookup = GetFnvReverseLookup();
        
        // Reads the tables left by the last Parse, so Parse must run first.
        var fileIdToEventId = new Dictionary<uint, int>();
        int musicEventCount = 0;
        
        // 1) First: direct HIRC event mappings (Events carry the FNV hash directly).
        foreach (var (eventHash, fileId) in eventToFileId)
        {
            // Loop events are skipped, so a file is indexed by its play event. When several play
            // events reach one file, the first one enumerated keeps it.
            if (!reverseLookup.TryGetValue(eventHash, out var match) || match.IsLoop)
                continue;
            if (fileIdToEventId.TryAdd(fileId, match.MapId))
                musicEventCount++;
        }
        
        // ALTERNATIVE: Also resolve DialogueEvents (HIRC type 0x0F) that accumulate
        // multiple cues: DialogueEvent → cue_id → WEM.
        int dialogueEventCount = 0;
        foreach (var (eventId, soundIds) in _dialogueEventToSounds)
        {
            if (!reverseLookup.TryGetValue(eventId, out var match) || match.IsLoop)
                continue;
            foreach (var soundId in soundIds)
            {
                if (_soundToFileId.TryGetValue(soundId, out var wemId))
                {
                    // Cues only fill files that no direct event has already claimed.
                    if (fileIdToEventId.TryAdd(wemId, match.MapId))
                        dialogueEventCount++;
                }
            }
        }
        
        // FALLBACK: When BNK/HIRC doesn't contain event hashes (restricted BNKs), 
        // use sequential mapping by sorted WEM file IDs.
        if (fileIdToEventId.Count == 0 && _soundToFileId.Count > 0)
        {
            var allFileIds = _soundToFileId.Values.Distinct().OrderBy(fid => fid).ToList();
            for (int i = 0; i < allFileIds.Count; i++)
            {
                fileIdToEventId.TryAdd(allFileIds[i], i);
            }
        }
        
        return fileIdToEventId;
    }

    public Dictionary<uint, uint> GetEventToFileIdMapping()
    {
        return BuildEventToFileIdMap();
    }
    
    /// <summary>
    /// Get the sound ID → WEM file ID mapping.
    /// This is the direct Sound Source node mapping from HIRC (no Action/Event chain needed).
    /// </summary>
    public Dictionary<uint, uint> GetSoundToFileIdMapping()
    {
        // A copy, so callers cannot change the parser's table.
        return new Dictionary<uint, uint>(_soundToFileId);
    }

    /// <summary>
    /// Get WEM file ID → event category mapping.
    /// </summary>
    public Dictionary<uint, WwiseEventCategory> GetFileIdToEventCategory()
    {
        var chain = BuildEventToFileIdMap();
        var reverseLookup = GetFnvReverseLookup();

        var result = new Dictionary<uint, WwiseEventCategory>();
        foreach (var (eventHash, fileId) in chain)
        {
            if (!reverseLookup.TryGetValue(eventHash, out var match))
                continue;
            // Loop events count here, unlike in GetFileIdToIndexMap.
            if (match.Category == WwiseEventCategory.Other)
                continue;
            result.TryAdd(fileId, match.Category);
        }

        foreach (var (eventId, soundIds) in _dialogueEventToSounds)
        {
            if (!reverseLookup.TryGetValue(eventId, out var match))
                continue;
            if (match.Category == WwiseEventCategory.Other)
                continue;
            foreach (var sndId in soundIds)
            {
                if (_soundToFileId.TryGetValue(sndId, out var wemId))
                    result.TryAdd(wemId, match.Category);
            }
        }

        return result;
    }

    /// <summary>
    /// Returns a canonical name for the matched number, not the spelling that was hashed. An event
    /// matched through "Play_BGM_{0:D3}" with 7 comes back as "Play_MUS_ID_7". The event chain is
    /// rebuilt on every call.
    /// </summary>
    public string? GetEventNameForFileId(uint fileId)
    {
        var chain = BuildEventToFileIdMap();
        var reverseLookup = GetFnvReverseLookup();

        foreach (var (hash, fid) in chain)
        {
            if (fid == fileId && reverseLookup.TryGetValue(hash, out var match) && match.MapId >= 0)
                return FormatEventPattern(match);
        }

        foreach (var (eventId, sndList) in _dialogueEventToSounds)
        {
            if (!reverseLookup.TryGetValue(eventId, out var match) || match.MapId < 0)
                continue;
            foreach (var sndId in sndList)
            {
                if (_soundToFileId.TryGetValue(sndId, out var wemId) && wemId == fileId)
                    return FormatEventPattern(match);
            }
        }

        return null;
    }

    private static string? FormatEventPattern((int MapId, bool IsLoop, WwiseEventCategory Category) match)
    {
        return match.Category switch
        {
            WwiseEventCategory.Music => match.IsLoop ? $"Play_MUS_ID_{match.MapId}_LOOP" : $"Play_MUS_ID_{match.MapId}",
            WwiseEventCategory.Scene => match.IsLoop ? $"Play_SCN_{match.MapId}_LOOP" : $"Play_SCN_{match.MapId}",
            WwiseEventCategory.Hub => match.IsLoop ? $"Play_HUB_{match.MapId}_LOOP" : $"Play_HUB_{match.MapId}",
            WwiseEventCategory.Entrance => $"Play_ENT_{match.MapId}",
            _ => null
        };
    }
    
    /// <summary>
    /// Extract HIRC objects from a HIRC chunk.
    /// 
    /// Object headers are either Type(1) + Size(4) or Type(4) + Size(4); the format is
    /// auto-detected from the first object.
    /// </summary>
    private void ExtractHircObjects(byte[] data, int hircStart, int hircEnd)
    {
        if (hircStart + 4 > hircEnd)
            return;

        // Smart endian detection per HIRC chunk: if the first section has invalid type/size,
        // try the opposite endianness for this specific chunk.
        bool savedEndian = _bigEndian;
        // Only the big-endian setting is tested. It reads the first u32 of the chunk as a type and
        // the u32 five bytes on as a size, and switches this chunk to little-endian only if that
        // passes where big-endian failed.
        if (_bigEndian)
        {
            // Test current endianness on first section
            uint testType = U32(data, hircStart);
            bool testOk = false;
            if (hircStart + 9 <= hircEnd && testType > 0 && testType < 500000)
            {
                uint testSize = U32(data, hircStart + 5);
                testOk = testSize >= 4 && testSize < (uint)(hircEnd - hircStart);
            }
            if (!testOk)
            {
                _bigEndian = false;
                bool leOk = false;
                uint leType = U32(data, hircStart);
                if (hircStart + 9 <= hircEnd && leType > 0 && leType < 500000)
                {
                    uint leSize = U32(data, hircStart + 5);
                    leOk = leSize >= 4 && leSize < (uint)(hircEnd - hircStart);
                }
                if (!leOk) _bigEndian = savedEndian; // restore if LE also invalid
            }
        }

        // Read object count with current endianness
        uint count = U32(data, hircStart);
        // The count only bounds the loop; object sizes and hircEnd usually stop it earlier.
        int offset = hircStart + 4;        // skip object count (4 bytes)
        
        // Sanity check: count should be reasonable
        if (count > 500_000)
            count = 500_000;
        
        // Detect HIRC object header format by looking at the first object.
        // Wwise HIRC object header variants:
        //   Type(1) + Size(4) = 5 bytes  — standard (most Wwise games)
        //   Type(4) + Size(4) = 8 bytes
        // Detect by checking: 4-byte type is valid (1-30) and 4-byte size is reasonable.
        var typeCountsV1 = new Dictionary<byte, int>();
        bool is4ByteType = false;
        _use4ByteType = false;
        
        if (offset + 8 <= hircEnd)
        {
            byte firstByte = data[offset];
            // 4-byte type: first byte == 0 (most significant byte of uint32)
            if (firstByte == 0)
            {
                uint test4Type = U32(data, offset);
                uint test4Size = U32(data, offset + 4);
                // Check: 4-byte type and the size field after it should be plausible
                if (test4Type >= 1 && test4Type <= 30 && test4Size >= 4 && test4Size < (uint)(hircEnd - offset))
                {
                    is4ByteType = true;
                    // Kept on the instance rather than per chunk, because ExtractSound and
                    // ExtractAction choose their field offsets from it.
                    _use4ByteType = true;
                }
            }
        }
        
        int step = is4ByteType ? 4 : 1;
        
        // A whole header must fit before hircEnd: 5 bytes with a 1-byte type, 8 with a 4-byte one.
        for (int i = 0; i < count && offset < hircEnd - (step + 4); i++)
        {
            byte objType;
            uint objSize;
            if (is4ByteType)
            {
                // Only the low byte of a 4-byte type is kept, so the switch sees 0x102 as 2.
                objType = (byte)U32(data, offset);
                objSize = U32(data, offset + 4);
            }
            else
            {
                objType = data[offset];
                objSize = U32(data, offset + 1);
            }
            
            int objStart = offset;
            int sizeOffset = step + 4; // type size + size field offset
            long remaining = hircEnd - (offset + sizeOffset);
            
            // Break on EVERY sanity violation: size must be valid and not bigger than remaining data.
            // This prevents one misaligned loop from running across the rest of the chunk.
            if (objSize < 4 || (long)objSize > remaining || objSize > int.MaxValue)
                break;
            
            int dataOffset = objStart + sizeOffset;
            int nextOffset = dataOffset + (int)objSize;
            
            typeCountsV1[objType] = typeCountsV1.GetValueOrDefault(objType) + 1;
            
            
            // Parse specific object types we care about
            uint objId = U32(data, dataOffset);
            
            switch (objType)
            {
                case 2:  // Sound (Source node)
                    ExtractSound(data, dataOffset, nextOffset, objId);
                    break;
                case 3:  // Action
                    ExtractAction(data, dataOffset, nextOffset, objId);
                    break;
                case 4:  // Event
                    ExtractEvent(data, dataOffset, nextOffset, objId, objSize);
                    break;
                case 5:  // Random Sequence Container
                case 6:  // Switch Container
                case 7:  // Actor Mixer (passive container)
                    ExtractContainerChildren(data, dataOffset, nextOffset, objId);
                    break;
                case 15:  // DialogueEvent
                    ExtractDialogueEvent(data, dataOffset, nextOffset, objId);
                    break;
            }
            
            offset = nextOffset;
        }

        // Restore original endianness after parsing this HIRC section
        _bigEndian = savedEndian;
        
        
        
        var typeNames = new Dictionary<byte, string> {
            {1, "State"}, {2, "Sound"}, {3, "Action"}, {4, "Event"},
            {5, "RndSeqContainer"}, {6, "SwitchContainer"}, {7, "ActorMixer"},
            {8, "AudioBus"}, {9, "BlendContainer"}, {10, "MusicSegment"},
            {11, "MusicTrack"}, {12, "MusicSwitchCntr"}, {13, "MusicPlaylist"},
            {14, "Attenuation"}, {15, "DialogueEvent"}, {18, "Effect"}, {19, "AuxBus"}
        };
        var typeDescr = typeCountsV1.OrderBy(kv => kv.Key)
            .Select(kv => {
                string name = typeNames.TryGetValue(kv.Key, out var n) ? n : $"Type{kv.Key}";
                return $"{name}={kv.Value}";
            });
    }
    
    /// <summary>
    /// Extract container children lists for resolving container → sound chains.
    /// Container structure: ElementCount(4) + Children(4 each) + ... modifiers
    /// </summary>
    private void ExtractContainerChildren(byte[] data, int start, int end, uint objId)
    {
        var children = new List<uint>();
        // Read every plausible child ID after the object ID
        for (int cOff = start + 4; cOff + 4 <= end; cOff += 4)
        {
            uint childId = U32(data, cOff);
            // Every aligned word after the ID that falls in this range is taken as a child, so
            // parameter values may slip in. They only matter if they equal a known Sound or
            // container ID.
            if (childId != 0 && childId != objId && childId > 0x10000 && childId < 0xFFFFFFF0)
            {
                children.Add(childId);
            }
        }
        if (children.Count > 0)
        {
            _containerToChildren[objId] = children;
        }
    }

    /// <summary>
    /// Extract a Sound node (Source) and store its media ID as the WEM file ID.
    /// With 4-byte object types the MediaID is at offset 35 from the node start.
    /// </summary>
    private void ExtractSound(byte[] data, int start, int end, uint objId)
    {
        if (_soundDumpCount < 3)
        {
            int n = Math.Min(40, end - start);
            var sb = new string[n];
            for (int i = 0; i < n; i++) sb[i] = data[start + i].ToString("X2");
            _soundDumpCount++;
        }

        if (_use4ByteType)
        {
            // 4-byte id mode: MediaID at offset 35 from node start
            int mediaIdOff = start + 35;
            if (mediaIdOff + 4 <= end)
            {
                uint ourMedia = U32(data, mediaIdOff);
                // In this mode a zero MediaID stores nothing.
                if (ourMedia != 0)
                {
                    _soundToFileId[objId] = ourMedia;
                    return;
                }
            }
        }
        else
        {
            // 1-byte id mode
            int dataBase = start + 4 + 4 + 1;             // after Id(4) PluginType(4) subType(1)
            if (dataBase + 4 <= end)
            {
                uint ourMedia = U32(data, dataBase);
                // Stored even when zero; a later Sound with the same ID overwrites it.
                _soundToFileId[objId] = ourMedia;
            }
        }
    }

    /// <summary>
    /// Extract an Action object and the ID of the Sound (or container) it targets.
    /// </summary>
    private void ExtractAction(byte[] data, int start, int end, uint objId)
    {
        if (_actionDumpCount < 3)
        {
            int n = Math.Min(20, end - start);
            var sb = new string[n];
            for (int i = 0; i < n; i++) sb[i] = data[start + i].ToString("X2");
            _actionDumpCount++;
        }

        // Only one target per action is kept. It may name a container, which BuildEventToFileIdMap
        // resolves.
        int sourceIdOff;
        if (_use4ByteType)
        {
            // Id(4) + ActionType(4) + sourceId(4)
            sourceIdOff = start + 4 + 4;
        }
        else
        {
            // Id(4) + ActionType(2) + sourceId(4)
            sourceIdOff = start + 4 + 1 + 1;
        }

        if (sourceIdOff + 4 <= end)
        {
            uint sourceId = U32(data, sourceIdOff);
            _actionToSound[objId] = sourceId;  // Action→Sound (or Action→Container if SrcContainer)
        }
    }
    
    private int _actionDumpCount = 0;

    private int _eventDumpCount = 0;
    
    /// <summary>
    /// Extract an Event and its action ID list.
    /// Event structure: Id(4) + ActionCount (u32 or u8) + actions(4*n).
    /// </summary>
    private void ExtractEvent(byte[] data, int start, int end, uint objId, uint objSize)
    {
        if (_eventDumpCount < 3)
        {
            int n = Math.Min(20, end - start);
            var sb = new string[n];
            for (int i = 0; i < n; i++) sb[i] = data[start + i].ToString("X2");
            _eventDumpCount++;
        }

        // Layout: ActionCount at start+4, either 4 bytes or 1 byte wide.
        // Detect format by checking if a 4-byte count matches objSize.
        int actionCountOff = start + 4;
        if (actionCountOff >= end)
            return;

        // Default: 1-byte format (Id(4) + u8 + actions(4*n))
        int actionCount = data[actionCountOff];
        int actionsStart = actionCountOff + 1;

        // Try 4-byte format (Id(4) + u32 + actions(4*n))
        if (objSize >= 8 && (objSize - 8) % 4 == 0 && actionCountOff + 4 <= end)
        {
            uint actionsAtStart8 = U32(data, actionCountOff);
            if (8 + actionsAtStart8 * 4 == objSize || (objSize - 5) % 4 != 0)
            {
                actionCount = (int)actionsAtStart8;
                actionsStart = actionCountOff + 4;
            }
        }

        // A count of 0 or above 100 is taken as a misread layout, and the event is dropped.
        if (actionCount <= 0 || actionCount > 100)
            return;

        var actions = new List<uint>(actionCount);
        for (int a = 0; a < actionCount; a++)
        {
            int actionOff = actionsStart + a * 4;
            // IDs that would run past the object end are skipped, so a short object keeps only the
            // actions that fit.
            if (actionOff + 4 <= end)
                actions.Add(U32(data, actionOff));
        }
        if (actions.Count > 0)
            _eventToActions[objId] = actions;
    }

    /// <summary>
    /// Extract a DialogueEvent (HIRC type 15).
    /// Format: ID(4) + Parameters(1) + ExternalCount(4) + Externals(5*count) + CueArrayBytes(4) + Cue[](12 or 16 bytes).
    /// Each cue holds a Sound ID at +4 and a reserved u16 at +10 that must be zero.
    /// </summary>
    private void ExtractDialogueEvent(byte[] data, int start, int end, uint objId)
    {
        int offset = start + 4;
        if (offset >= end) return;

        byte parameters = data[offset++];
        if (offset + 4 > end) return;

        uint externalCount = U32(data, offset);
        offset += 4;

        // Each external is 5 bytes and is skipped unread.
        int externalsBytes = (int)externalCount * 5;
        offset += externalsBytes;
        if (offset + 4 > end) return;

        uint cueArrayBytes = U32(data, offset);
        offset += 4;

        if (cueArrayBytes == 0 || cueArrayBytes > 10_000_000 || offset + cueArrayBytes > end)
            return;

        // Try 12-byte entries first, then 16-byte.
        var soundIds = new List<uint>();
        // An array size divisible by both (any multiple of 48) is read as 12-byte cues first, and
        // 16 is tried only if that yields no Sound ID. Example: 48 bytes give four 12-byte cues or
        // three 16-byte ones.
        foreach (int entrySize in new[] { 12, 16 })
        {
            if (cueArrayBytes % entrySize != 0 && entrySize == 16) continue;
            if (cueArrayBytes % entrySize != 0 && entrySize == 12) continue;
            int count = (int)(cueArrayBytes / entrySize);
            soundIds.Clear();
            for (int i = 0; i < count; i++)
            {
                int ebase = offset + i * entrySize;
                if (ebase + entrySize > end) break;

                // Cue layout:
                //   offset+0   : Cue ID (u32)
                //   offset+4   : Sound Source ID (u32)
                //   offset+8   : Reserve2 (u16)
                //   offset+10  : Reserve3 (u16), expected 0
                uint cueId = U32(data, ebase);
                uint soundSourceId = U32(data, ebase + 4);
                ushort reserve3 = U16(data, ebase + 10);

                // The zero reserved field is what separates a real cue from a wrong entry size.
                if (soundSourceId != 0 && reserve3 == 0)
                    soundIds.Add(soundSourceId);
            }
            if (soundIds.Count > 0) break;
        }

        // Fallback: collect any values in the cue array that are known Sound IDs.
        if (soundIds.Count == 0 && _soundToFileId.Count > 0)
        {
            // Only sees Sounds parsed earlier in this Parse, so a Sound stored after this
            // DialogueEvent is not matched.
            for (int i = offset; i + 4 <= offset + (int)cueArrayBytes; i += 4)
            {
                uint candidate = U32(data, i);
                if (_soundToFileId.ContainsKey(candidate))
                    soundIds.Add(candidate);
            }
            if (soundIds.Count > 0)
                _dialogueEventToSounds[objId] = soundIds;
        }

        // Store whichever soundIds found (via either entrySize attempt loop or fallback)
        if (soundIds.Count > 0)
            _dialogueEventToSounds[objId] = soundIds;
    }

    /// <summary>
    /// Build event-to-file-ID mapping by resolving the full chain:
    /// Event → Action → Sound (or container) → Sound.MediaID = WEM file ID.
    /// </summary>
    private Dictionary<uint, uint> BuildEventToFileIdMap()
    {
        var result = new Dictionary<uint, uint>();
        
        // Events from HIRC type 4: Event → Actions → Sound → FileID
        foreach (var (eventId, actionList) in _eventToActions)
        {
            // The first action that resolves decides the file, and a direct Sound is tried before
            // searching containers.
            foreach (uint actionId in actionList)
            {
                if (_actionToSound.TryGetValue(actionId, out uint sndId))
                {
                    if (_soundToFileId.TryGetValue(sndId, out uint wemId))
                    {
                        result[eventId] = wemId;
                        break;
                    }
                    // Fallback: Sound not found — might be via container
                    uint fallback = ResolveContainerToFileId(sndId, 0);
                    if (fallback != 0)
                    {
                        result[eventId] = fallback;
                        break;
                    }
                }
            }
        }
        
        return result;
    }
    
    /// <summary>
    /// Recursively resolve a container ID to a WEM FileID.
    /// </summary>
    private uint ResolveContainerToFileId(uint containerId, int depth)
    {
        // Called with depth 0, so at most six container levels are searched. The cap also ends
        // cycles between containers.
        if (depth > 5) return 0; // Prevent infinite recursion
        if (!_containerToChildren.TryGetValue(containerId, out var children))
            return 0;
        // Depth-first: the first child that resolves wins, in stored order.
        foreach (uint childId in children)
        {
            if (_soundToFileId.TryGetValue(childId, out uint fileId))
                return fileId;
            // Container child is another container
            uint deeper = ResolveContainerToFileId(childId, depth + 1);
            if (deeper != 0) return deeper;
        }
        return 0;
    }

    /// <summary>
    /// Map FileID → Event hash using the Event → Action → Sound chain and the
    /// DialogueEvent cues, keeping the first event found for each file.
    /// </summary>
    public Dictionary<uint, uint> GetFileIdToEventHashMap()
    {
        var map = new Dictionary<uint, uint>();

        // 1) Events via action chain
        foreach (var (eventId, actionList) in _eventToActions)
        {
            // Unlike BuildEventToFileIdMap, there is no container fallback and every action is
            // tried. TryAdd keeps the first event for each file, and raw hashes are returned
            // without the reverse lookup.
            foreach (uint actionId in actionList)
            {
                if (_actionToSound.TryGetValue(actionId, out uint sndId)
                    && _soundToFileId.TryGetValue(sndId, out uint wemId))
                {
                    map.TryAdd(wemId, eventId);
                }
            }
        }

        // 2) DialogueEvents → Sound → WEM IDs
        foreach (var (eventId, sounds) in _dialogueEventToSounds)
        {
            // Cues only add files that no Event has claimed.
            foreach (uint sndId in sounds)
            {
                if (_soundToFileId.TryGetValue(sndId, out uint wemId))
                    map.TryAdd(wemId, eventId);
            }
        }

        return map;
    }

    /// <summary>
    /// Find byte pattern in data array
    /// </summary>
    private static int FindPattern(byte[] data, byte[] pattern)
    {
        return FindPattern(data, pattern, 0);
    }
    
    /// <summary>
    /// Find byte pattern in data array starting from offset
    /// </summary>
    private static int FindPattern(byte[] data, byte[] pattern, int startFrom)
    {
        // Returns -1 when the pattern does not occur at or after startFrom.
        for (int i = startFrom; i <= data.Length - pattern.Length; i++)
        {
            bool match = true;
            for (int j = 0; j < pattern.Length; j++)
            {
                if (data[i + j] != pattern[j])
                {
                    match = false;
                    break;
                }
            }
            if (match)
                return i;
        }
        return -1;
    }
}
