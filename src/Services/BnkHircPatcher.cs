/*
 * Holds two binary editors for sound data. BnkHircPatcher walks chunks, each a 4-byte ASCII tag
 * plus a big-endian 32-bit size, to find HIRC. In place, it rewrites the plugin id of each type-2
 * object whose source id matches a given WEM id, either in one bank buffer or in every BKHD bank
 * embedded in a PCK; the PCK is saved only when something changed. BnkPckDataService keeps five
 * name lists and converts them to and from the FlatBuffers-style BnkPckData.jsfb. EnsureRegistered
 * reloads that file, adds one name and rebuilds it.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace SoundFactory.Services
{
    /// <summary>
    /// Patches the HIRC chunk inside a BNK soundbank to change the PluginId (codec)
    /// of the Sound objects that reference a given WEM file.
    /// </summary>
    public static class BnkHircPatcher
    {
        /// <summary>
        /// These plugin ids are values that callers can pass as newPluginId; they are written into
        /// the plugin-id field of the matched objects.
        /// </summary>
        public const uint PluginId_Vorbis = 262145u;
        public const uint PluginId_PCM = 65537u;

        // Field offsets inside a Sound object body
        private const int BODY_ULID = 0;
        /// <summary>
        /// Offsets count from the object body, which starts right after the 8-byte type and size
        /// header.
        /// </summary>
        private const int BODY_PLUGINID = 4;
        private const int BODY_SAMPLERATE = 12;
        private const int BODY_FORMATBITS = 16;
        private const int BODY_SOURCEID = 20;

        /// <summary>
        /// Sets the PluginId of every Sound object whose source id equals targetWemFid.
        /// Returns the number of patched objects.
        /// </summary>
        public static int PatchSoundCodec(byte[] bnkBytes, uint targetWemFid, uint newPluginId)
        {
            // Works on bnkBytes in place. A buffer with no HIRC chunk is left unchanged and
            // returns 0.
            if (!ParseChunks(bnkBytes).TryGetValue("HIRC", out var hirc))
                return 0;

            int patched = 0;
            // hirc.Offset already points past the chunk's 8-byte header, so this skips only the
            // 4-byte object count at the start of the body.
            int pos = hirc.Offset + 4;   // skip object count
            int end = hirc.Offset + hirc.Size;
            while (pos + 8 <= end)
            {
                uint objectType = BinaryPrimitives.ReadUInt32BigEndian(bnkBytes.AsSpan(pos, 4));
                uint objectSize = BinaryPrimitives.ReadUInt32BigEndian(bnkBytes.AsSpan(pos + 4, 4));
                int body = pos + 8;
                // The comparison is done in long so a huge size from corrupt data cannot wrap
                // around. An object that runs past the chunk ends the walk and keeps the count
                // patched so far.
                if (objectSize > (long)end - body)
                    break;

                // Type 2 = Sound
                if (objectType == 2 && objectSize >= 24 &&
                    BinaryPrimitives.ReadUInt32BigEndian(bnkBytes.AsSpan(body + BODY_SOURCEID, 4)) == targetWemFid)
                {
                    // A body of at least 24 bytes holds the source id at offsets 20..23, so the
                    // read stays inside the object. Only the 4 plugin-id bytes change, and every
                    // matching object is patched.
                    BinaryPrimitives.WriteUInt32BigEndian(bnkBytes.AsSpan(body + BODY_PLUGINID, 4), newPluginId);
                    patched++;
                }
                // For example, a chunk body at 100 starts the walk at 104; a 24-byte object there
                // has its body at 112 and the next header at 136.
                pos = body + (int)objectSize;
            }
            return patched;
        }

        /// <summary>
        /// Runs PatchSoundsInRegion over the HIRC of every BKHD bank embedded in a PCK and
        /// writes the PCK back when anything changed. Returns the number of patched objects.
        /// </summary>
        public static int PatchPckForWem(string pckPath, uint wemFileId, uint pluginId)
        {
            // Only the EmbeddedFiles offsets and sizes are taken from the parse; patching happens
            // in a separate in-memory copy of the whole file.
            var info = WwisePckService.ParsePck(pckPath);
            byte[] pck = File.ReadAllBytes(pckPath);
            int patched = 0;
            foreach (var e in info.EmbeddedFiles)
            {
                // Skips entries whose header would fall outside the file, and entries whose first
                // four bytes are not BKHD.
                if (e.Offset < 0 || e.Offset + 8 > pck.Length
                    || System.Text.Encoding.ASCII.GetString(pck, (int)e.Offset, 4) != "BKHD")
                    continue;
                // Clamps the bank length to the bytes actually present, so an oversized entry
                // cannot send the chunk walk past the end of the file.
                int len = (int)Math.Min(e.Size, pck.Length - e.Offset);
                // Chunk offsets come back absolute within pck, so patches go straight into the
                // full file buffer.
                if (ParseChunks(pck, (int)e.Offset, len).TryGetValue("HIRC", out var hirc))
                    patched += PatchSoundsInRegion(pck, hirc.Offset, hirc.Size, wemFileId, pluginId);
            }
            // The file is rewritten only when at least one object changed; a PCK with no match
            // stays untouched on disk.
            if (patched > 0)
                File.WriteAllBytes(pckPath, pck);
            return patched;
        }

        /// <summary>
        /// Uses the same object walk as PatchSoundCodec, over a HIRC body at any position in
        /// buffer. hircBodyOffset is the first byte after the chunk header, and hircSize is the
        /// chunk's declared size.
        /// </summary>
        private static int PatchSoundsInRegion(byte[] buffer, int hircBodyOffset, int hircSize, uint targetWemFid, uint newPluginId)
        {
            int patched = 0;
            int pos = hircBodyOffset + 4;
            int end = hircBodyOffset + hircSize;
            while (pos + 8 <= end)
            {
                uint objectType = BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(pos, 4));
                uint objectSize = BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(pos + 4, 4));
                int body = pos + 8;
                if (objectSize > (long)end - body)
                    break;

                if (objectType == 2 && objectSize >= 24 &&
                    BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(body + BODY_SOURCEID, 4)) == targetWemFid)
                {
                    BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(body + BODY_PLUGINID, 4), newPluginId);
                    patched++;
                }
                pos = body + (int)objectSize;
            }
            return patched;
        }

        private static Dictionary<string, (int Offset, int Size)> ParseChunks(byte[] bnk)
        {
            return ParseChunks(bnk, 0, bnk.Length);
        }

        /// <summary>
        /// Maps each chunk tag to its body offset and size. Offsets are absolute in buf, and a
        /// repeated tag keeps its last occurrence.
        /// </summary>
        private static Dictionary<string, (int Offset, int Size)> ParseChunks(byte[] buf, int start, int length)
        {
            var chunks = new Dictionary<string, (int Offset, int Size)>();
            int pos = start;
            int end = start + length;
            while (pos + 8 <= end)
            {
                string tag = System.Text.Encoding.ASCII.GetString(buf, pos, 4);
                uint size = BinaryPrimitives.ReadUInt32BigEndian(buf.AsSpan(pos + 4, 4));
                // The check runs in long so a size near uint.MaxValue cannot overflow. The first
                // chunk that claims more bytes than remain stops the walk, and earlier chunks are
                // still returned.
                if (size > end - pos - 8L)
                    break;

                chunks[tag] = (pos + 8, (int)size);
                // No padding is added between chunks: the next tag starts right after the body.
                pos += 8 + (int)size;
            }
            return chunks;
        }
    }

    /// <summary>
    /// Reads and writes the name registries stored in BnkPckData.jsfb.
    /// </summary>
    public class BnkPckDataService
    {
        /// <summary>
        /// Registry indexes follow the root table's field order in the jsfb file, so field f is
        /// loaded into registry f.
        /// </summary>
        public const int REG_CORE_BNK           = 0;
        public const int REG_DLC_BNK            = 1;
        public const int REG_LINES_BNK          = 2;
        public const int REG_STREAMED_PCK       = 3;
        public const int REG_LINES_PCK          = 4;
        public const int REGISTRY_COUNT         = 5;

        /// <summary>
        /// One name list per registry. The array and its lists are created once and are only
        /// cleared and refilled afterwards.
        /// </summary>
        private readonly List<string>[] _registries;
        /// <summary>
        /// Guards the lists in the query, add, remove and EnsureRegistered methods; LoadFromJsfb
        /// and SerializeToJsfb take no lock themselves.
        /// </summary>
        private readonly object _lock = new object();

        public BnkPckDataService()
        {
            _registries = new List<string>[REGISTRY_COUNT];
            for (int i = 0; i < REGISTRY_COUNT; i++)
                _registries[i] = new List<string>();
        }

        /// <summary>Returns a copy of the named registry for a given index.</summary>
        public IReadOnlyList<string> GetRegistry(int index)
        {
            if (index < 0 || index >= REGISTRY_COUNT) return Array.Empty<string>();
            // Returns a copy, so callers can enumerate it while other threads change the registry.
            lock (_lock) return new List<string>(_registries[index]);
        }

        /// <summary>Returns true if pckName is present in any registry.</summary>
        public bool IsRegistered(string pckName)
        {
            lock (_lock)
            {
                for (int i = 0; i < REGISTRY_COUNT; i++)
                    if (_registries[i].Exists(n => n.Equals(pckName, StringComparison.OrdinalIgnoreCase)))
                        return true;
                return false;
            }
        }

        /// <summary>Returns true if pckName is present in the specified registry.</summary>
        public bool IsRegisteredIn(int registryIndex, string pckName)
        {
            if (registryIndex < 0 || registryIndex >= REGISTRY_COUNT) return false;
            lock (_lock)
                return _registries[registryIndex].Exists(n => n.Equals(pckName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Adds pckName to the specified registry if not already present.</summary>
        public bool AddEntry(int registryIndex, string pckName)
        {
            if (registryIndex < 0 || registryIndex >= REGISTRY_COUNT) return false;
            if (string.IsNullOrWhiteSpace(pckName)) return false;

            lock (_lock)
            {
                if (_registries[registryIndex].Exists(n => n.Equals(pckName, StringComparison.OrdinalIgnoreCase)))
                    return false;

                _registries[registryIndex].Add(pckName);
                return true;
            }
        }

        /// <summary>Removes pckName from the specified registry.</summary>
        public bool RemoveEntry(int registryIndex, string pckName)
        {
            if (registryIndex < 0 || registryIndex >= REGISTRY_COUNT) return false;

            lock (_lock)
            {
                // Removes only the first match; LoadFromJsfb does not filter out repeats, so a
                // loaded duplicate can survive one removal.
                int idx = _registries[registryIndex].FindIndex(n =>
                    n.Equals(pckName, StringComparison.OrdinalIgnoreCase));
                if (idx < 0) return false;
                _registries[registryIndex].RemoveAt(idx);
                return true;
            }
        }

        /// <summary>
        /// Loads BnkPckData.jsfb from staging folder, adds the entry to the given registry
        /// (streamed by default), and writes back. Returns true if written.
        /// </summary>
        public bool EnsureRegistered(string bakeFolderPath, string pckFileName, int registryIndex = REG_STREAMED_PCK)
        {
            if (string.IsNullOrEmpty(bakeFolderPath) || !Directory.Exists(bakeFolderPath))
                return false;

            lock (_lock)
            {
                try
                {
                    // Searches the folder tree and uses the first BnkPckData.jsfb found; if there
                    // is none, a new file is created at the top of the folder.
                    var jsfbFiles = Directory.GetFiles(bakeFolderPath, "BnkPckData.jsfb", SearchOption.AllDirectories);
                    string jsfbPath = jsfbFiles.Length > 0 ? jsfbFiles[0] : Path.Combine(bakeFolderPath, "BnkPckData.jsfb");

                    if (File.Exists(jsfbPath))
                    {
                        // Loading replaces every in-memory registry with the file's contents, so
                        // names added through AddEntry but not yet saved are dropped here.
                        byte[] existingData = File.ReadAllBytes(jsfbPath);
                        if (existingData.Length >= 16)
                            LoadFromJsfb(existingData);
                    }

                    // If the name is already registered, nothing is written and the method returns
                    // false, the same value as on failure.
                    if (_registries[registryIndex].Exists(n => n.Equals(pckFileName, StringComparison.OrdinalIgnoreCase)))
                        return false;

                    _registries[registryIndex].Add(pckFileName);

                    // The whole file is rebuilt from all five registries rather than edited in
                    // place.
                    byte[] newData = SerializeToJsfb();
                    File.WriteAllBytes(jsfbPath, newData);
                    Debug.WriteLine($"[BnkPckData] Registered {pckFileName} in registry[{registryIndex}], wrote {newData.Length} bytes");
                    return true;
                }
                catch (Exception ex)
                {
                    // Errors are logged and reported as false, but changes already made to the
                    // lists stay in memory.
                    Debug.WriteLine($"[BnkPckData] EnsureRegistered failed: {ex.Message}");
                    return false;
                }
            }
        }

        /// <summary>
        /// Parses BnkPckData.jsfb bytes and populates all registries.
        /// Reads up to 5 vector fields from the root table.
        /// </summary>
        public int LoadFromJsfb(byte[] data)
        {
            // The registries are cleared before any checks, so short or malformed data leaves them
            // empty or holding only what was read before the failure.
            for (int i = 0; i < REGISTRY_COUNT; i++)
                _registries[i].Clear();

            int totalLoaded = 0;

            try
            {
                if (data.Length < 24)
                    return 0;

                int rootOffset = (int)BitConverter.ToUInt32(data, 0);

                if (rootOffset + 4 > data.Length)
                    return 0;

                int vtableRelOffset = BitConverter.ToInt32(data, rootOffset);
                // A table's first 4 bytes are a signed distance back to its vtable; for
                // SerializeToJsfb output, root 24 minus 14 gives a vtable at 10.
                int vtablePos = rootOffset - vtableRelOffset;

                if (vtablePos < 0 || vtablePos + 4 > data.Length)
                    return 0;

                var vtableSize = BitConverter.ToUInt16(data, vtablePos);
                // A vtable starts with two 16-bit sizes, its own and the table's, followed by one
                // 16-bit field offset per field, so a size of 14 means 5 fields.
                var numFields = (vtableSize - 4) / 2;

                // Fields past the fifth are ignored. A field offset of zero marks an absent field,
                // and that registry stays empty.
                for (int f = 0; f < Math.Min(numFields, REGISTRY_COUNT); f++)
                {
                    ushort fieldOffset = BitConverter.ToUInt16(data, vtablePos + 4 + f * 2);
                    if (fieldOffset == 0) continue;

                    int fieldPos = rootOffset + fieldOffset;
                    if (fieldPos + 4 > data.Length) continue;

                    uint fieldRelOffset2 = BitConverter.ToUInt32(data, fieldPos);
                    // Vector and entry offsets are unsigned and relative to the slot that stores
                    // them, not to the start of the buffer.
                    int vectorPos = fieldPos + (int)fieldRelOffset2;
                    if (vectorPos + 4 > data.Length) continue;

                    uint vectorLen = BitConverter.ToUInt32(data, vectorPos);
                    // A vector that claims more than 10000 entries is skipped as a whole.
                    if (vectorLen > 10000) continue;

                    for (int i = 0; i < (int)vectorLen; i++)
                    {
                        int entryRelPos = vectorPos + 4 + i * 4;
                        if (entryRelPos + 4 > data.Length) break;

                        uint entryRel = BitConverter.ToUInt32(data, entryRelPos);
                        int entryPos = entryRelPos + (int)entryRel;
                        if (entryPos + 4 > data.Length) continue;

                        string? name = ParseEntryName(data, entryPos);
                        if (!string.IsNullOrEmpty(name))
                        {
                            // Empty or unreadable names are dropped without stopping the rest of
                            // the vector.
                            _registries[f].Add(name);
                            totalLoaded++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[BnkPckData] Parse error: {ex.Message}");
            }

            return totalLoaded;
        }

        /// <summary>
        /// Reads field 0 of an entry table as a length-prefixed UTF-8 string. Any out-of-range
        /// offset, or a length of 0 or over 500, gives null.
        /// </summary>
        private static string? ParseEntryName(byte[] data, int entryPos)
        {
            try
            {
                int vtableRelOffset = BitConverter.ToInt32(data, entryPos);
                int vtablePos = entryPos - vtableRelOffset;
                if (vtablePos < 0 || vtablePos + 6 > data.Length) return null;

                var vtableSize = BitConverter.ToUInt16(data, vtablePos);
                var numFields = (vtableSize - 4) / 2;
                if (numFields < 1) return null;

                ushort nameOffset = BitConverter.ToUInt16(data, vtablePos + 4);
                if (nameOffset == 0) return null;

                int namePos = entryPos + nameOffset;
                if (namePos + 4 > data.Length) return null;

                uint nameRelOffset = BitConverter.ToUInt32(data, namePos);
                int stringPos = namePos + (int)nameRelOffset;
                if (stringPos + 4 > data.Length) return null;

                uint strLen = BitConverter.ToUInt32(data, stringPos);
                // The length prefix counts only the string bytes; the trailing zero written by
                // WriteFlatString is not included.
                if (strLen == 0 || strLen > 500) return null;
                if (stringPos + 4 + (int)strLen > data.Length) return null;

                return System.Text.Encoding.UTF8.GetString(data, stringPos + 4, (int)strLen);
            }
            catch { return null; }
        }

        /// <summary>
        /// Serializes all 5 registries into flatbuffer format.
        ///
        /// Layout:
        /// - [0]  root table offset, [4] "BnkP" identifier
        /// - [10] root vtable: 5 fields, one vector of entries per registry
        /// - [24] root table: 5 vector offsets
        /// - [48] entry vtable shared by all entries: 1 field (name)
        /// - [56] registry vectors, then entries (8 bytes each), then name strings
        /// </summary>
        public byte[] SerializeToJsfb()
        {
            int totalEntries = 0;
            for (int i = 0; i < REGISTRY_COUNT; i++)
                totalEntries += _registries[i].Count;

            byte[][] utf8Strings = new byte[totalEntries][];
            int[] entryTotalSizes = new int[totalEntries];

            int strIdx = 0;
            for (int ri = 0; ri < REGISTRY_COUNT; ri++)
            {
                foreach (var name in _registries[ri])
                {
                    var utf8 = System.Text.Encoding.UTF8.GetBytes(name);
                    utf8Strings[strIdx] = utf8;
                    // Each string takes a 4-byte length, its UTF-8 bytes and a zero terminator,
                    // rounded up to 4: "abc" needs 8 bytes, and "abcd" needs 9, rounded to 12.
                    entryTotalSizes[strIdx] = AlignUp(4 + utf8.Length + 1, 4);
                    strIdx++;
                }
            }

            // The root vtable needs 4 + 5 × 2 = 14 bytes (10..24) and the root table 4 + 5 × 4 =
            // 24 bytes (24..48). The 6-byte entry vtable ends at 54, and starting the vectors at
            // 56 keeps them 4-byte aligned.
            const int rootVtableOffset  = 10;
            const int rootTableOffset   = 24;
            const int entryVtableOffset = 48;
            const int vectorsStart      = 56;

            // Registry vectors: 4 (count) + count × 4 (entry offsets)
            int[] regVectorOffsets = new int[REGISTRY_COUNT];
            // For example, with counts 2, 0, 1, 0, 0, the vectors start at 56, 68, 72, 80 and 84,
            // and end at 88.
            int pos = vectorsStart;
            for (int ri = 0; ri < REGISTRY_COUNT; ri++)
            {
                regVectorOffsets[ri] = pos;
                pos += 4 + _registries[ri].Count * 4;
            }

            // Entries: 8 bytes each (vtable offset + name offset), grouped per registry
            int entriesStart = pos;
            int[] regEntryOffsets = new int[REGISTRY_COUNT];
            int entriesBefore = 0;
            for (int ri = 0; ri < REGISTRY_COUNT; ri++)
            {
                // Continuing the example, entries begin at 88: registry 0 uses 88 and 96, registry
                // 2 starts at 104, and names start at 112.
                regEntryOffsets[ri] = entriesStart + entriesBefore * 8;
                entriesBefore += _registries[ri].Count;
            }

            int nameDataStart = entriesStart + totalEntries * 8;
            int[] namePositions = new int[totalEntries];
            pos = nameDataStart;
            for (int i = 0; i < totalEntries; i++)
            {
                namePositions[i] = pos;
                pos += entryTotalSizes[i];
            }
            int totalSize = pos;

            // A new array is zero-filled, so padding, bytes 8..9 and each string's terminator
            // start out as zero.
            byte[] buf = new byte[totalSize];

            void WriteU32(int offset, uint value)
            {
                BitConverter.TryWriteBytes(buf.AsSpan(offset), value);
            }
            void WriteI32(int offset, int value)
            {
                BitConverter.TryWriteBytes(buf.AsSpan(offset), value);
            }
            void WriteU16(int offset, ushort value)
            {
                BitConverter.TryWriteBytes(buf.AsSpan(offset), value);
            }

            // File header
            WriteU32(0, (uint)rootTableOffset);
            buf[4] = (byte)'B';
            buf[5] = (byte)'n';
            buf[6] = (byte)'k';
            buf[7] = (byte)'P';

            // Root VTable: size=14, objectSize=24, field[i] at 4 + i*4
            WriteU16(rootVtableOffset, 14);
            WriteU16(rootVtableOffset + 2, 24);
            for (int ri = 0; ri < REGISTRY_COUNT; ri++)
                WriteU16(rootVtableOffset + 4 + ri * 2, (ushort)(4 + ri * 4));

            // Root table: vtable offset + one vector offset per registry
            WriteI32(rootTableOffset, rootTableOffset - rootVtableOffset);
            for (int ri = 0; ri < REGISTRY_COUNT; ri++)
            {
                int fp = rootTableOffset + 4 + ri * 4;
                // Each slot stores the forward distance to its registry's vector, so every target
                // lies after the slot that points to it.
                WriteU32(fp, (uint)(regVectorOffsets[ri] - fp));
            }

            // Entry VTable: size=6, objectSize=8, field[0]=name offset (4)
            WriteU16(entryVtableOffset, 6);
            WriteU16(entryVtableOffset + 2, 8);
            // Every entry table shares this one vtable, whose single field, the name, sits at byte
            // 4 of the entry.
            WriteU16(entryVtableOffset + 4, 4);

            // Registry Vectors + Entry data
            int sp = 0;
            for (int ri = 0; ri < REGISTRY_COUNT; ri++)
            {
                int cnt = _registries[ri].Count;
                WriteU32(regVectorOffsets[ri], (uint)cnt);
                for (int i = 0; i < cnt; i++)
                {
                    int p = regVectorOffsets[ri] + 4 + i * 4;
                    int e = regEntryOffsets[ri] + i * 8;
                    WriteU32(p, (uint)(e - p));
                }
                for (int i = 0; i < cnt; i++)
                {
                    int e = regEntryOffsets[ri] + i * 8;
                    // Distance back from the entry to the shared vtable at 48; for an entry at 88,
                    // this is 40.
                    WriteI32(e, e - entryVtableOffset);
                    // Distance from the name field at e + 4 to the string; for e = 88 and a name
                    // at 112, this is 20.
                    WriteU32(e + 4, (uint)(namePositions[sp] - (e + 4)));
                    WriteFlatString(buf, namePositions[sp], utf8Strings[sp]);
                    sp++;
                }
            }

            return buf;
        }

        private static void WriteFlatString(byte[] buf, int pos, byte[] utf8)
        {
            BitConverter.TryWriteBytes(buf.AsSpan(pos), (uint)utf8.Length);
            Array.Copy(utf8, 0, buf, pos + 4, utf8.Length);
            buf[pos + 4 + utf8.Length] = 0;
        }

        private static int AlignUp(int value, int alignment)
        {
            // Rounds up to a multiple of a power-of-two alignment: 9 with 4 gives (9 + 3) & ~3 =
            // 12, and 8 stays 8.
            return (value + alignment - 1) & ~(alignment - 1);
        }
    }
}
