/*
 * Reads AKPK pack archives into a PckFileInfo that lists the embedded audio and bank entries, then
 * reads their WAVE headers, extracts them, converts WAVE data between little-endian RIFF and
 * big-endian RIFX, and writes replacement or added audio back into the pack. Pack operations given
 * only a path start with ParsePck. It tries a big-endian layout first, then a version-specific
 * table parser, and falls back to a raw signature scan. While doing so it records ParseMethod,
 * EntryTableOffset and, for each entry, the HeaderEntryOffset where its record sits;
 * CalculateSlotSizes then fills SlotSize. The replace and add paths depend on those fields to
 * patch records in place, so a parse must come before any write. A replacement overwrites the slot
 * when the new file fits, appends for big-endian packs and rebuilds the whole pack otherwise, and
 * rebuilds go through a temp file that ReplaceFileAtomicStatic swaps in.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SoundFactory.Services
{
    /// <summary>
    /// Service for parsing and extracting WEM files from Wwise PCK archives
    /// </summary>
    public class WwisePckService
    {
        // PCK magic bytes "AKPK"
        private const uint AKPK_MAGIC = 0x4B504B41;

        // Entry size of version 2 entry tables
        private const int ENTRY_SIZE_V2 = 20;
        // Default block size when not specified in entry
        private const int DEFAULT_BLOCK_SIZE = 4096;

        // ----- byte-order helpers -----
        private static uint ReadU32BE(BinaryReader reader)
        {
            // Assembles the four bytes most significant first, whatever the host byte order, so
            // stored bytes 00 00 01 02 give 0x102 = 258. At end of stream ReadBytes returns a
            // shorter array, and the indexing below then throws.
            byte[] b = reader.ReadBytes(4);
            return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
        }
        /// <summary>
        /// BinaryReader.ReadUInt32 is always little-endian. Callers pass info.IsBigEndian, so one
        /// call site follows whichever byte order the pack was detected to use.
        /// </summary>
        private static uint ReadU32(BinaryReader reader, bool bigEndian)
            => bigEndian ? ReadU32BE(reader) : reader.ReadUInt32();
        /// <summary>
        /// The little-endian path relies on BinaryWriter.Write(uint), which is always
        /// little-endian. The big-endian path emits the bytes highest first, so 0x00001000 is
        /// written as 00 00 10 00.
        /// </summary>
        private static void WriteU32(BinaryWriter writer, uint value, bool bigEndian)
        {
            if (!bigEndian) { writer.Write(value); return; }
            writer.Write((byte)(value >> 24));
            writer.Write((byte)(value >> 16));
            writer.Write((byte)(value >> 8));
            writer.Write((byte)value);
        }
        /// <summary>
        /// Reads a u32 from a buffer instead of a stream. The little-endian branch uses
        /// BitConverter, which follows the host byte order, so it matches little-endian pack data
        /// on a little-endian host; the big-endian branch shifts bytes explicitly.
        /// </summary>
        private static uint ToU32(byte[] data, int offset, bool bigEndian)
        {
            if (!bigEndian) return BitConverter.ToUInt32(data, offset);
            return ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16) | ((uint)data[offset + 2] << 8) | data[offset + 3];
        }

        /// <summary>
        /// Check if a WAV file is actually an AKPK file (Wwise fallback)
        /// </summary>
        public static bool IsAkpkFile(string filePath)
        {
            // Any exception, such as a missing file or denied access, is reported as "not AKPK"
            // rather than thrown to the caller.
            try
            {
                // FileShare.ReadWrite lets this probe open a file that another process still holds
                // open for writing.
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                byte[] magic = new byte[4];
                // A file shorter than four bytes leaves the unread bytes at zero, and zero never
                // equals 'K', so short files fail the comparison below.
                fs.Read(magic, 0, 4);
                return magic[0] == 'A' && magic[1] == 'K' && magic[2] == 'P' && magic[3] == 'K';
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Parse a PCK file and extract embedded WEM file information
        /// </summary>
        public static PckFileInfo ParsePck(string filePath)
        {
            // The stream and the reader are disposed on every exit, including the early big-endian
            // return and any exception a parser throws out of this method.
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new BinaryReader(fs))
            {
                // FileSize is the length at open time; every other field is filled in as the
                // parsers below run.
                var info = new PckFileInfo
                {
                    FilePath = filePath,
                    FileName = Path.GetFileName(filePath),
                    FileSize = fs.Length
                };

                // Read magic (4 bytes "AKPK")
                uint magic = reader.ReadUInt32();
                // The magic is read little-endian before the byte order is known. Big-endian packs
                // start with the same four ASCII bytes, so they pass this check too.
                if (magic != AKPK_MAGIC)
                {
                    // A file without the magic never reaches the recovery paths below; the
                    // exception goes straight to the caller.
                    throw new InvalidDataException("Not a valid AKPK file");
                }

                // HeaderSize is read little-endian first; the test below decides whether that
                // reading is plausible or the header is big-endian.
                info.HeaderSize = reader.ReadUInt32();

                // Some legacy PCKs declare AKPK magic with a header written in big-endian.
                // Bail to a BE parse if (a) HeaderSize reads implausible as LE (larger
                // than file or >100MB) AND (b) the byte-reversed value looks plausible.
                if (info.HeaderSize > (ulong)fs.Length || info.HeaderSize > 100_000_000)
                {
                    // Byte-reversing the little-endian reading is the same as reading those four
                    // bytes big-endian. For example, stored bytes 00 00 10 00 read as 0x00100000
                    // and reverse to 0x00001000 = 4096.
                    uint reversedHeader = ((info.HeaderSize & 0xFF) << 24) |
                                          ((info.HeaderSize & 0xFF00) << 8) |
                                          ((info.HeaderSize & 0xFF0000) >> 8) |
                                          ((info.HeaderSize & 0xFF000000) >> 24);
                    // The reversed value must be non-zero and inside the file. If it is not, this
                    // branch is skipped, HeaderSize keeps its implausible little-endian reading,
                    // and parsing goes on as little-endian.
                    if (reversedHeader > 0 && reversedHeader < (ulong)fs.Length)
                    {
                        info.HeaderSize = reversedHeader;
                        // IsBigEndian is set before the parse and stays true even if the parse
                        // throws. In that case the little-endian Version and LanguageMapSize reads
                        // below are skipped, and later DIDX reads and record writes use big-endian
                        // order.
                        info.IsBigEndian = true;
                        // Version and LanguageMapSize sit at offsets 8 and 12 and are read in the
                        // same big-endian order as HeaderSize.
                        info.Version = ReadU32BE(reader);
                        info.LanguageMapSize = ReadU32BE(reader);
                        try
                        {
                            // A successful big-endian parse returns at once. The verification, raw
                            // scan and DIDX recovery below never run for such packs; only slot
                            // sizes are computed.
                            ParsePckBigEndian(reader, fs, info);
                            CalculateSlotSizes(info);
                            return info;
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Debug.WriteLine($"BE header parse failed, falling through: silencing error... {ex.Message}");
                            // Clears any entries the failed attempt added, so the version-based
                            // parsers start from an empty list. Languages is not cleared, so a
                            // name found before the failure stays on info.
                            info.EmbeddedFiles.Clear();
                            // fall through to legacy LE parsing
                        }
                    }
                }

                // This point is reached for little-endian packs and after a failed big-endian
                // attempt; only in the little-endian case are Version and LanguageMapSize read
                // here.
                if (!info.IsBigEndian)
                {
                    info.Version = reader.ReadUInt32();
                    info.LanguageMapSize = reader.ReadUInt32();
                }

                // Keeps the v1 language names outside info, so they survive the Languages.Clear
                // calls below and can be reapplied to scan results.
                List<string> languageMap = new List<string>();

                // Parse PCK — with recovery. Some PCKs have unusual language
                // name blocks that our position-based name scanner can't find. We:
                //   (a) Clear the partial state the failed parser may have left.
                //   (b) Try the OTHER known parser (ParseVersion2) as a fallback
                //       before giving up.
                //   (c) If both fail, drop into generic ScanForEmbeddedFiles() so
                //       no file in the pack goes uninspected.
                try
                {
                    // Any version of 2 or more uses the version-2 layout. Version 1 has its own
                    // section scanner, and version 0 goes to the generic table search.
                    if (info.Version >= 2)
                    {
                        ParseVersion2(reader, info);
                    }
                    else if (info.Version == 1)
                    {
                        ParseVersion1(reader, info);
                        // The list is copied because the verification step below may clear
                        // info.Languages while the names are still needed for scanned entries.
                        languageMap = new List<string>(info.Languages);
                    }
                    else
                    {
                        // ParseGeneric returns quietly when it finds no table. EmbeddedFiles then
                        // stays empty, which sends control to the raw scan below.
                        ParseGeneric(reader, info);
                    }
                }
                catch (Exception ex2)
                {
                    // Reached when a parser throws, for example ParseVersion2 on a count over
                    // 500,000 or a bad block size, or ParseVersion1 when no section validates.
                    System.Diagnostics.Debug.WriteLine($"Primary parse failed — silencing error and trying fallbacks... {ex2.Message}");
                    // Wipe partial state from the failed attempt either way.
                    languageMap = new List<string>(info.Languages);
                    info.EmbeddedFiles.Clear();
                    info.Languages.Clear();

                    // Fallback: version-2 parser if version was v1.
                    // Some PCKs declare v1 but actually use the v2 entry table.
                    if (info.Version == 1)
                    {
                        // The retry reuses the same reader. ParseVersion2 seeks to offset 16
                        // itself, so the position the failed v1 attempt left behind does not
                        // affect it.
                        try
                        {
                            ParseVersion2(reader, info);
                        }
                        catch (Exception ex3)
                        {
                            System.Diagnostics.Debug.WriteLine($"Version 2 parser failed — silencing error... {ex3.Message}");
                            // When the version-2 retry also fails, both lists are emptied, so the
                            // empty EmbeddedFiles below triggers the raw scan.
                            info.EmbeddedFiles.Clear();
                            info.Languages.Clear();
                        }
                    }
                }

                // Final fallback: scan the file raw for RIFF/WAVE chunks. Surfaces
                // files even when the entry table is unparseable. Quality is slightly
                // lower (filenames are generic) but the user can identify
                // by codec + sample rate.
                if (info.EmbeddedFiles.Count == 0)
                {
                    // The scan starts at HeaderSize, sets ParseMethod to "Scan" and assigns
                    // generated FileIds whose top byte is 0x10; the v1 recovery step below looks
                    // for that marker.
                    ScanForEmbeddedFiles(fs, info);
                    // Names are reapplied only when languageMap holds some, which is the case
                    // after ParseVersion1 extracted language strings.
                    if (languageMap.Count > 0 && info.EmbeddedFiles.Count > 0)
                    {
                        info.Languages = languageMap;
                        try
                        {
                            // Matches scanned offsets against the v1 section records. If this
                            // throws, the scan results stay as they are, only without language
                            // grouping.
                            ApplyV1LanguagesToScannedFiles(reader, info, languageMap);
                        }
                        catch (Exception ex4)
                        {
                            System.Diagnostics.Debug.WriteLine($"V1 LangID resolution failed — silencing error... {ex4.Message}");
                        }
                    }
                }
                else
                {
                    // Verify the parsed entries point at real WEM/RIFF data, not junk.
                    // Some PCKs have entry tables whose offsets resolve to non-RIFF
                    // data — looks parsed but isn't.
                    // If <30% of the first 10 entries are real WEM, fall back to scan.
                    int verifiedWem = 0;
                    // Sampling at most the first ten entries keeps this check to ten four-byte
                    // reads, however long the table is.
                    foreach (var ef in info.EmbeddedFiles.Take(10))
                    {
                        // An offset outside the file counts as unverified rather than throwing.
                        if (ef.Offset < 0 || ef.Offset + 4 > fs.Length) continue;
                        fs.Seek(ef.Offset, SeekOrigin.Begin);
                        byte[] sig = new byte[4];
                        if (fs.Read(sig, 0, 4) != 4) continue;
                        // RIFF and RIFX headers, and BKHD bank headers, all count as real data, so
                        // tables that list banks pass as well.
                        if ((sig[0] == 'R' && sig[1] == 'I' && sig[2] == 'F' && (sig[3] == 'F' || sig[3] == 'X')) ||
                            (sig[0] == 'B' && sig[1] == 'K' && sig[2] == 'H' && sig[3] == 'D'))
                            verifiedWem++;
                    }
                    // The threshold is 30% of the sampled entries but never below one. With 10
                    // sampled entries at least 3 must verify, because 3 < 3.0 is false; with 2
                    // entries Max(1, 0.6) = 1, so one must verify.
                    if (verifiedWem < Math.Max(1, Math.Min(10, info.EmbeddedFiles.Count) * 0.3))
                    {
                        // Table doesn't yield real data — replace with scan results
                        info.EmbeddedFiles.Clear();
                        info.Languages.Clear();
                        // The languageMap copy is not reapplied on this path, so scanned entries
                        // keep their generic Sound_/Bank_ names unless the DIDX step renames them.
                        ScanForEmbeddedFiles(fs, info);
                    }
                }

                // v1 FileId recovery: when the result is dominated by banks, contains
                // scan-generated IDs or holds only a few WEMs, try to resolve real
                // FileIds from the bank's DIDX table.
                if (info.Version == 1)
                {
                    int v1WemCount = info.EmbeddedFiles.Count(e => e.FileType == EmbeddedFileType.WEM);
                    int v1BnkCount = info.EmbeddedFiles.Count(e => e.FileType == EmbeddedFileType.BNK);
                    // Scan-generated IDs are 0x10000000 plus an index, so a top byte of 0x10 marks
                    // an entry that came from the raw scan rather than from a table.
                    bool hasAddedWems = info.EmbeddedFiles.Any(e => e.FileType == EmbeddedFileType.WEM && (e.FileId & 0xFF000000u) == 0x10000000u);
                    // Recovery runs when banks outnumber WEMs, when any scan-generated ID is
                    // present, or when five or fewer WEMs were found. For example, 3 BNK and 2 WEM
                    // entries meet both the first and the last condition.
                    if (v1BnkCount > v1WemCount || hasAddedWems || v1WemCount <= 5)
                    {
                        // Only version-1 packs take this step; v2 and generic packs keep the IDs
                        // their table or the scan gave them.
                        ResolveDidxFileIds(fs, info);
                    }
                }

                // Slot sizes are computed last, after every possible list replacement above,
                // because they depend on the final set of offsets.
                CalculateSlotSizes(info);
                return info;
            }
        }

        /// <summary>
        /// After full-file scan of a v1 PCK, map LanguageIndex→Category by cross-referencing
        /// each scanned file offset against the section-entry table in the header.
        /// The scan found all the files by magic bytes, but doesn't know which language they belong to.
        /// This post-pass restores the correct language grouping.
        /// </summary>
        private static void ApplyV1LanguagesToScannedFiles(BinaryReader reader, PckFileInfo info, List<string> languages)
        {
            // Build offset→LanguageIndex map from section entries
            reader.BaseStream.Seek(16, SeekOrigin.Begin);
            // Reads the v1 header fields at offsets 16–31 in order; only the second one, hs, is
            // used below.
            reader.ReadUInt32(); // languageMapOffset
            uint hs = reader.ReadUInt32();
            reader.ReadUInt32(); // unk
            reader.ReadUInt32(); // tableSize (region size) — not used for scan path

            // ffc is HeaderSize minus hs, and the section count is read 4 bytes past it. For
            // example, HeaderSize 0x800 and hs 0x700 give ffc 0x100 and a count read at 0x104. If
            // hs exceeds HeaderSize, the unsigned subtraction wraps, the read lands past the end
            // and throws, and ParsePck catches it.
            uint ffc = info.HeaderSize - hs;
            reader.BaseStream.Seek(ffc + 4, SeekOrigin.Begin);
            uint sc = reader.ReadUInt32();
            // A zero count, or one over 500,000, leaves the scanned entries unlabelled.
            if (sc == 0 || sc > 500_000) return;

            // Collect (offset → (fileId, langId)) for quick lookup
            var offsetMap = new Dictionary<long, (uint fileId, uint langId)>();
            // Reads at most sc records, and never more than 100 beyond the number of scanned
            // files, which caps the loop when sc is large.
            for (int i = 0; i < sc && i < info.EmbeddedFiles.Count + 100; i++)
            {
                // Stops before a partial 20-byte record at end of file instead of letting
                // ReadUInt32 throw.
                if (reader.BaseStream.Position + 20 > reader.BaseStream.Length) break;
                uint entryFileId = reader.ReadUInt32();
                uint langId = reader.ReadUInt32();
                reader.ReadUInt32(); // suf
                uint blkSz = reader.ReadUInt32();
                reader.ReadUInt32(); // pos
                long actual = blkSz; // scan mode: blkSz = absolute offset, no unit conversion
                // Records with a language id of 10 or more, or an offset inside the header or past
                // the file end, are ignored.
                if (langId < 10 && blkSz >= info.HeaderSize && actual < reader.BaseStream.Length)
                {
                    // A later record with the same offset overwrites an earlier one in the map.
                    offsetMap[actual] = (entryFileId, langId);
                }
            }

            // Assign language indices to scanned files with an exactly matching offset
            int matched = 0;
            foreach (var ef in info.EmbeddedFiles)
            {
                // Matching is exact. A scanned file whose offset differs by even one byte from
                // every record keeps its generated ID and name.
                if (offsetMap.TryGetValue(ef.Offset, out var langResult))
                {
                    ef.FileId = langResult.fileId;
                    ef.LanguageIndex = langResult.langId;
                    ef.FolderId = langResult.langId;
                    // Ids beyond the extracted name list fall back to a Lang_<id> label; for
                    // example, id 3 with two names gives "Lang_3".
                    if (langResult.langId < (uint)languages.Count)
                        ef.Category = languages[(int)langResult.langId];
                    else
                        ef.Category = $"Lang_{langResult.langId}";
                    // Names combine category and real FileId, for example "Lang_3_12345".
                    ef.Name = $"{ef.Category}_{langResult.fileId}";
                    matched++;
                }
            }
            
            // Log stats
            var lstats = info.EmbeddedFiles.GroupBy(e => e.Category)
                .Select(g => $"{g.Key}: {g.Count()}");
            // Writes per-category counts to the debug listener only; the entries already hold
            // their results.
            System.Diagnostics.Debug.WriteLine(string.Join(", ", lstats));
        }

        /// <summary>
        /// Recover FileIds for embedded WEMs from the bank's DIDX table
        /// ([WemId:u32][Offset:u32][Size:u32], 12 bytes/entry, count = DIDX_size / 12).
        /// BKHD must precede DIDX and DATA must follow DIDX directly. Depending on what the
        /// scan found, the entry list is either rebuilt from DIDX or scanned entries get
        /// their IDs by matching offsets (within 16 bytes).
        /// </summary>
        private static void ResolveDidxFileIds(FileStream fs, PckFileInfo info)
        {
            // Every failure inside is swallowed by the catch at the end, so EmbeddedFiles is left
            // as it stood when the exception occurred.
            try
            {
                // Single pass: collect BKHD offset, DIDX header offset + size, DATA header offset.
                const int CHUNK = 65536;
                // One 64 KB buffer is reused across reads. The last seven bytes of each read are
                // carried to the front of the next, so a tag and size split across a read boundary
                // are still seen.
                byte[] buf = new byte[CHUNK];
                // Each of the three offsets is recorded once, from the first qualifying match in
                // file order, and later matches are ignored.
                long bkhdOffset = -1, didxOffset = -1, dataOffset = -1;
                uint didxSize = 0, dataSize = 0;
                fs.Seek(0, SeekOrigin.Begin);
                long filePos = 0;
                int carry = 0;
                // Scanning stops once both DIDX and DATA are found, or at end of file. BKHD may
                // still be -1 then, and the checks below reject that case.
                while (didxOffset < 0 || dataOffset < 0)
                {
                    // New bytes fill the buffer after the carried bytes, so total counts the
                    // carried bytes plus the newly read ones.
                    int toRead = buf.Length - carry;
                    int got = fs.Read(buf, carry, toRead);
                    if (got == 0) break;
                    int total = carry + got;
                    // The loop stops 8 bytes short of the end, so every tag match can read its
                    // 4-byte size; the skipped tail is exactly what the carry brings into the next
                    // pass.
                    for (int i = 0; i <= total - 8; i++)
                    {
                        // Converts a buffer index back to a file position, because the carried
                        // bytes come from before filePos. For example, filePos 65536, carry 7 and
                        // i 0 give file offset 65529.
                        long absolutePos = filePos - carry + i;
                        if (bkhdOffset < 0 &&
                            buf[i] == 0x42 && buf[i + 1] == 0x4B && buf[i + 2] == 0x48 && buf[i + 3] == 0x44)
                        {
                            uint sz = ToU32(buf, i + 4, info.IsBigEndian);
                            // A BKHD tag counts only with a size from 1 to 999,999, which filters
                            // out the four letters appearing by chance inside audio data.
                            if (sz > 0 && sz < 1_000_000)
                                bkhdOffset = absolutePos;
                        }
                        if (didxOffset < 0 &&
                            buf[i] == 0x44 && buf[i + 1] == 0x49 && buf[i + 2] == 0x44 && buf[i + 3] == 0x58)
                        {
                            didxSize = ToU32(buf, i + 4, info.IsBigEndian);
                            // DIDX records are 12 bytes each, so a size that is not a multiple of
                            // 12 is taken as a false match. A size of 36 passes as three records;
                            // 40 does not.
                            if (didxSize > 0 && didxSize < 10_000_000 && didxSize % 12 == 0)
                                didxOffset = absolutePos;
                        }
                        if (dataOffset < 0 &&
                            buf[i] == 0x44 && buf[i + 1] == 0x41 && buf[i + 2] == 0x54 && buf[i + 3] == 0x41)
                        {
                            dataSize = ToU32(buf, i + 4, info.IsBigEndian);
                            // A DATA size only needs to be non-zero and smaller than the whole
                            // file.
                            if (dataSize > 0 && dataSize < (uint)fs.Length)
                                dataOffset = absolutePos;
                        }
                    }
                    filePos += got;
                    // Keeps seven bytes, exactly the positions after total - 8 that the loop could
                    // not examine.
                    carry = Math.Min(7, total);
                    Array.Copy(buf, total - carry, buf, 0, carry);
                }

                // Without both chunks, or with an empty DIDX, no IDs can be recovered and the list
                // is left untouched.
                if (didxOffset < 0 || dataOffset < 0 || didxSize == 0) return;
                // BKHD must precede DIDX.
                if (bkhdOffset < 0 || bkhdOffset > didxOffset) return;

                // absDidx is the first DIDX record, just past the 8-byte tag and size. Record
                // offsets are relative to the DATA payload, which starts 8 bytes after the DATA
                // tag.
                long absDidx = didxOffset + 8;
                long offsetBase = dataOffset + 8;

                // DATA must follow the DIDX table directly (allowing a few bytes of padding).
                long expectedDataOffset = absDidx + didxSize;
                long dataDelta = Math.Abs(dataOffset - expectedDataOffset);
                // For example, a DIDX tag at 0x100 with size 0x24 puts the records at 0x108–0x12B,
                // so DATA is expected at 0x12C. A DATA tag at 0x130 is 4 bytes off and accepted;
                // one at 0x140 is 20 bytes off and rejected.
                if (dataOffset < didxOffset || dataDelta > 16) return;

                int entryCount = (int)(didxSize / 12);
                byte[] buf2 = new byte[didxSize];
                fs.Seek(didxOffset + 8, SeekOrigin.Begin);
                int got2 = 0;
                // Loops because a single Read may return fewer bytes than requested. If the file
                // ends early, the check below abandons recovery.
                while (got2 < buf2.Length)
                {
                    int r = fs.Read(buf2, got2, buf2.Length - got2);
                    if (r == 0) break;
                    got2 += r;
                }
                if (got2 < buf2.Length) return;

                // Collect candidates keyed by absolute offset and by id.
                var offsetToId = new Dictionary<long, uint>();
                var didxFileIds = new HashSet<uint>();
                var didxCandidates = new List<(uint wemId, long absOff, uint size)>(entryCount);
                for (int ei = 0; ei < entryCount; ei++)
                {
                    uint wemId = ToU32(buf2, ei * 12, info.IsBigEndian);
                    uint wemOffset = ToU32(buf2, ei * 12 + 4, info.IsBigEndian);
                    uint wemSize = ToU32(buf2, ei * 12 + 8, info.IsBigEndian);
                    // Absolute position is the DATA payload start plus the record offset; a DATA
                    // tag at 0x200 and a record offset of 0x40 give 0x248.
                    long abs = offsetBase + wemOffset;
                    // When two records share an offset, the later record's id wins in this map,
                    // while the candidate list keeps both.
                    offsetToId[abs] = wemId;
                    didxFileIds.Add(wemId);
                    didxCandidates.Add((wemId, abs, wemSize));
                }

                int scannedWemCount = info.EmbeddedFiles.Count(e => e.FileType == EmbeddedFileType.WEM);
                bool scannedHasAdded = info.EmbeddedFiles.Any(e => e.FileType == EmbeddedFileType.WEM && (e.FileId & 0xFF000000u) == 0x10000000u);

                // If most scanned entries already carry DIDX ids, they are good as they are.
                int v1Matched = info.EmbeddedFiles.Count(ef => didxFileIds.Contains(ef.FileId));
                // Counts entries of any type whose FileId appears in DIDX. If that is more than
                // 80% of the scanned WEM count, for example 9 of 10, the list is kept as it is.
                if (v1Matched > scannedWemCount * 0.8)
                {
                    System.Diagnostics.Debug.WriteLine($"V1 bank-level DIDX matches {v1Matched}/{scannedWemCount} scanned — identified entries already good");
                    return;
                }

                // DIDX lists far more entries than the scan found, or the scan found
                // almost nothing → rebuild the entry list from DIDX.
                if (didxCandidates.Count > scannedWemCount * 2 || scannedWemCount <= 10)
                {
                    // Reached when DIDX lists more than twice the scanned WEM count or the scan
                    // found ten or fewer WEMs; for example, 25 records against 12 scanned WEMs
                    // qualifies, because 25 > 24.
                    System.Diagnostics.Debug.WriteLine($"V1 bank DIDX: {didxCandidates.Count} entries → using DIDX extraction");
                    // Clearing drops every scanned entry, banks included, so afterwards the list
                    // holds only the DIDX records.
                    info.EmbeddedFiles.Clear();
                    // All rebuilt entries share one category: the first language name if there is
                    // one, otherwise "sfx".
                    string tag = info.Languages.Count > 0 ? info.Languages[0] : "sfx";
                    for (int i = 0; i < didxCandidates.Count; i++)
                    {
                        var (feid, abs, size) = didxCandidates[i];
                        // BlockOffset is the absolute offset divided by 4096 and rounded down, so
                        // it need not point exactly at the data. For example, 0x1248 gives 1,
                        // while extraction and in-place writes use the exact Offset.
                        var pf = new PckEmbeddedFile
                        {
                            Index = i,
                            FileId = feid,
                            BlockSize = DEFAULT_BLOCK_SIZE,
                            Size = size,
                            BlockOffset = (uint)(abs / DEFAULT_BLOCK_SIZE),
                            FolderId = 0,
                            Offset = abs,
                            HeaderEntryOffset = absDidx + i * 12,
                            FileType = EmbeddedFileType.WEM,
                            Category = tag,
                            Name = $"{tag}_{feid}"
                        };
                        info.EmbeddedFiles.Add(pf);
                    }
                    // "DIDX" is not "Scan", so the replace path accepts this list. Each rebuilt
                    // entry's HeaderEntryOffset is its DIDX record, whose size sits at +8 as in a
                    // PCK entry.
                    info.ParseMethod = "DIDX";
                    // EntryTableOffset must be non-zero for ReplaceInPlace to patch sizes; here it
                    // points at the first DIDX record.
                    info.EntryTableOffset = absDidx;
                    return;
                }

                // Scan produced generated IDs → match them to DIDX entries by offset.
                if (scannedHasAdded)
                {
                    // An entry without an exact offset match falls back to the nearest DIDX offset
                    // within 16 bytes.
                    int replaced = 0;
                    foreach (var ef in info.EmbeddedFiles)
                    {
                        if (ef.FileType != EmbeddedFileType.WEM) continue;
                        if (offsetToId.TryGetValue(ef.Offset, out uint vid))
                        {
                            ef.FileId = vid;
                            // Renamed entries all get the sfx_ prefix, whatever category label
                            // they carried before.
                            ef.Name = $"sfx_{vid}";
                            replaced++;
                        }
                        else
                        {
                            long bestDelta = long.MaxValue;
                            uint bestId = 0;
                            foreach (var kv in offsetToId)
                            {
                                long d = Math.Abs(ef.Offset - kv.Key);
                                // Checks every DIDX offset for each entry. On equal distances the
                                // first offset met is kept, because the comparison is strict.
                                if (d < bestDelta && d <= 16) { bestDelta = d; bestId = kv.Value; }
                            }
                            // A bestId of 0 is treated as no match, so a DIDX record whose id is
                            // zero is never assigned this way.
                            if (bestDelta <= 16 && bestId != 0)
                            {
                                ef.FileId = bestId;
                                ef.Name = $"sfx_{bestId}";
                                replaced++;
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"Resolve file ids failed — silencing error... {ex.Message}"); }
        }

        /// <summary>
        /// Parse Version 2 PCK format (XCOM 2, WWE 2K16, newer Wwise SDK)
        /// </summary>
        private static void ParseVersion2(BinaryReader reader, PckFileInfo info)
        {
            // Version 2 structure: after the 16-byte header come the StringMap,
            // Reserved and StreamData sections; the StreamData section holds
            // the embedded file count followed by the entry table.

            reader.BaseStream.Seek(16, SeekOrigin.Begin);

            // StringMap: {id, size}
            uint stringMapSize = reader.ReadUInt32();
            // The size is read first and the following word discarded; only the size decides where
            // the next section starts.
            reader.ReadUInt32(); // StringMap ID

            // Skip StringMap
            reader.BaseStream.Seek(16 + stringMapSize, SeekOrigin.Begin);

            // Reserved: {id, size} - we just skip it
            uint reservedSize = reader.ReadUInt32();
            reader.ReadUInt32(); // Reserved ID

            // Skip Reserved to get to StreamData
            reader.BaseStream.Seek(16 + stringMapSize + reservedSize, SeekOrigin.Begin);

            // StreamData: {id, count}
            reader.ReadUInt32(); // StreamData ID
            // The id and count are read at 16 + stringMapSize + reservedSize. For example, sizes
            // 0x40 and 0x10 put the id at 0x60 and the count at 0x64.
            uint embeddedCount = reader.ReadUInt32();

            // Validate count - reasonable sanity check
            if (embeddedCount > 500000 || embeddedCount < 0)
            {
                // ParsePck catches this and goes on to its fallbacks instead of building a list
                // from the bad count.
                throw new InvalidDataException($"Unreasonable stream count: {embeddedCount}");
            }

            // Records the first record's position. The count sits in the 4 bytes just before it,
            // which is where AddNewSlots rewrites the total.
            info.EntryTableOffset = reader.BaseStream.Position;

            // The loop does no bounds check of its own. A table running past the end makes
            // ReadUInt32 throw, and ParsePck recovers from that.
            for (int i = 0; i < embeddedCount; i++)
            {
                // Keeps each record's own position so the replace paths can patch exactly this
                // record later.
                long entryStartPos = reader.BaseStream.Position;

                // Each StreamData entry: mediaID (u32), uncompressedBlockSize (u32),
                // streamSize (u32), streamOffset (u32), folderID (u32) = 20 bytes
                var embedded = new PckEmbeddedFile
                {
                    Index = i,
                    FileId = reader.ReadUInt32(),
                    BlockSize = reader.ReadUInt32(),  // uncompressedBlockSize
                    Size = reader.ReadUInt32(),       // streamSize
                    BlockOffset = reader.ReadUInt32(), // streamOffset (in block units)
                    FolderId = reader.ReadUInt32(),
                    FileType = EmbeddedFileType.WEM,
                    HeaderEntryOffset = entryStartPos
                };

                // Validation: Check if blockSize is reasonable
                if (embedded.BlockSize == 0 || embedded.BlockSize > 1048576)
                {
                    // A zero block size, or one over 1 MiB, invalidates the whole table rather
                    // than skipping one record.
                    throw new InvalidDataException($"Invalid block size at entry {i}: {embedded.BlockSize}");
                }

                // Calculate actual byte offset: streamOffset is in block units
                embedded.Offset = (long)embedded.BlockOffset * embedded.BlockSize;
                // Names are positional, so index 7 becomes "Sound_0007.wem". FileType is assumed
                // to be WEM without reading the data.
                embedded.Name = $"Sound_{i:D4}.wem";

                info.EmbeddedFiles.Add(embedded);
            }
        }

        /// <summary>
        /// Parse a big-endian PCK: reads the section offset table, detects the entry
        /// stride (20 or 24 bytes), locates the section start, takes the first lowercase
        /// ASCII word before it as the language name and reads the big-endian entries.
        /// </summary>
        private static void ParsePckBigEndian(BinaryReader reader, FileStream fs, PckFileInfo info)
        {
            // ---- section offsets: u32BE each, LanguageMapSize bytes ----
            int floorEntries = (int)(info.LanguageMapSize / 4);
            // The section offset table is LanguageMapSize / 4 big-endian words, read from offset
            // 16. For example, LanguageMapSize 12 gives three words, of which only two are kept.
            var langOffsets = new uint[floorEntries];
            for (int i = 0; i < floorEntries; i++)
                langOffsets[i] = ReadU32BE(reader);
            // Only the first two section offsets are used.
            var filteredOffsets = new List<uint>();
            // With fewer than two words the list stays empty. The section search below then cannot
            // succeed, and the method throws.
            if (floorEntries >= 2)
            {
                filteredOffsets.Add(langOffsets[0]);
                filteredOffsets.Add(langOffsets[1]);
            }

            // ---- entry stride ----
            int entrySize = ENTRY_SIZE_V2; // 20 default
            if (filteredOffsets.Count > 0 && filteredOffsets[0] > 4)
            {
                uint entryBytes = filteredOffsets[0] - 4;
                // The first section offset minus the 4-byte count is the table length. For
                // example, 124 gives 120, which divides by both 20 and 24, so the last rule picks
                // 24; 104 gives 100, which divides only by 20, so 20 stays.
                if (entryBytes % 24 == 0 && entryBytes % ENTRY_SIZE_V2 != 0) entrySize = 24;
                else if (entryBytes % ENTRY_SIZE_V2 == 0 && entryBytes % 24 != 0) entrySize = ENTRY_SIZE_V2;
                else if (entryBytes % 24 == 0) entrySize = 24;
            }
            // Stored on info so the replace paths know whether the size field sits at +8 or at +12
            // in each record.
            info.BeEntrySize = entrySize;

            // ---- find section start (u32BE count * entrySize + 4 == sectionOffset[0]) ----
            long scanFrom = reader.BaseStream.Position;
            long sectionStart = -1;
            // Probes 4-byte-aligned positions within the next 128 bytes for a count whose table
            // length plus 4 equals the first section offset. With stride 24 and offset 124, a
            // count of 5 matches.
            for (long tryPos = scanFrom; tryPos < scanFrom + 128 && tryPos + 4 <= fs.Length; tryPos += 4)
            {
                fs.Seek(tryPos, SeekOrigin.Begin);
                uint c = ReadU32BE(reader);
                if (c > 0 && c < 100_000 && (long)c * entrySize + 4 == filteredOffsets[0])
                {
                    sectionStart = tryPos;
                    break;
                }
            }
            // No match means the layout guess failed. The exception returns control to ParsePck,
            // which falls back to little-endian parsing.
            if (sectionStart < 0)
                throw new InvalidDataException($"Could not find section start in big-endian PCK (scanned 0x{scanFrom:X}–0x{scanFrom + 128:X})");

            // Extract language names from the string area
            if (sectionStart > scanFrom + 4)
            {
                // The bytes between the offset table and the section start are treated as the
                // string area.
                int stringAreaLen = (int)(sectionStart - scanFrom);
                fs.Seek(scanFrom, SeekOrigin.Begin);
                byte[] raw = reader.ReadBytes(stringAreaLen);
                // Takes the first run of lowercase ASCII letters and stops, so uppercase letters,
                // digits and any later names are ignored; bytes 00 00 "sfx" 00 yield "sfx".
                for (int i = 0; i < raw.Length - 2; i++)
                {
                    if (raw[i] >= 'a' && raw[i] <= 'z')
                    {
                        int end = i;
                        while (end < raw.Length && raw[end] >= 'a' && raw[end] <= 'z')
                            end++;
                        if (end > i)
                        {
                            info.Languages.Add(Encoding.ASCII.GetString(raw, i, end - i));
                            break;
                        }
                    }
                }
            }
            // Without such a run the single name "sfx" is used, so Languages always has at least
            // one name after this point.
            if (info.Languages.Count == 0)
                info.Languages.Add("sfx");

            // ---- parse sections ----
            fs.Seek(sectionStart, SeekOrigin.Begin);
            // The index runs across sections, so entries stay numbered in list order.
            int allIndex = 0;
            for (int sec = 0; sec < filteredOffsets.Count; sec++)
            {
                // Each section starts with its own count. After the records, the stream jumps to
                // secPos plus that section's offset, so each offset acts as the distance to the
                // next section.
                long secPos = reader.BaseStream.Position;
                uint count = ReadU32BE(reader);
                // A count whose table would exceed the section length is skipped without reading
                // records. With offset 124 and stride 24, at most 5 records fit, because 6 × 24 =
                // 144 > 124.
                if (count > 100_000 || (long)count * entrySize + 4 > filteredOffsets[sec] + 4)
                {
                    reader.BaseStream.Seek(secPos + filteredOffsets[sec], SeekOrigin.Begin);
                    continue;
                }
                for (int j = 0; j < count; j++)
                {
                    // These positions are what ReplaceInPlace and the append rebuild patch, so
                    // each must be the record start, taken before any field is read.
                    long entryStartPos = reader.BaseStream.Position;
                    uint feId = ReadU32BE(reader);
                    uint blockSize = ReadU32BE(reader); // block size (u32BE)
                    uint actualSize, blockOffset, folderId;
                    // 24-byte records carry one extra word after the block size, which moves size,
                    // offset and folder id four bytes later. That is why the replace paths look
                    // for the size at +12.
                    if (entrySize == 24)
                    {
                        ReadU32BE(reader); // skip extra field
                        actualSize = ReadU32BE(reader);
                        blockOffset = ReadU32BE(reader);
                        folderId = ReadU32BE(reader);
                    }
                    else
                    {
                        actualSize = ReadU32BE(reader);
                        blockOffset = ReadU32BE(reader);
                        folderId = ReadU32BE(reader);
                    }
                    // Records with both id and size zero are padding. They are skipped without
                    // taking an index, but their bytes were read, so the next record starts in the
                    // right place.
                    if (feId == 0 && actualSize == 0) continue;

                    ulong blockOffsetScaled = blockOffset;
                    uint scale;
                    // A zero block size is taken as 2048, so a block offset of 3 then means byte
                    // 6144.
                    if (blockSize > 0) scale = blockSize; else scale = 2048;
                    long actualStreamOffset = (long)blockOffsetScaled * scale;

                    // detect magic bytes at the streamOffset for the codec badge
                    EmbeddedFileType kind = EmbeddedFileType.WEM;
                    // Only the bank signature changes the type; anything else at the offset,
                    // readable or not, stays WEM.
                    if (actualStreamOffset >= 0 && actualStreamOffset + 4 <= fs.Length)
                    {
                        // The table position is saved and restored, so the next record is read
                        // from the table rather than from the peeked data.
                        long savedPos = fs.Position;
                        fs.Seek(actualStreamOffset, SeekOrigin.Begin);
                        byte[] m = new byte[4];
                        if (fs.Read(m, 0, 4) == 4)
                        {
                            if (m[0] == (byte)'B' && m[1] == (byte)'K' && m[2] == (byte)'H' && m[3] == (byte)'D') kind = EmbeddedFileType.BNK;
                        }
                        fs.Seek(savedPos, SeekOrigin.Begin);
                    }

                    string cat = info.Languages.Count > 0 ? info.Languages[0] : "sfx";
                    // Banks get a hex name, so id 255 gives "Bank_000000FF"; audio entries are
                    // named "<language>_<id>".
                    var embTmp = new PckEmbeddedFile
                    {
                        Index = allIndex++,
                        FileId = feId,
                        BlockSize = blockSize > 0 ? blockSize : 2048u,
                        Size = actualSize,
                        BlockOffset = blockOffset,
                        Offset = actualStreamOffset,
                        HeaderEntryOffset = entryStartPos,
                        FolderId = folderId,
                        FileType = kind,
                        Category = cat,
                        Name = kind == EmbeddedFileType.BNK
                            ? $"Bank_{feId:X8}"
                            : $"{cat}_{feId}"
                    };
                    info.EmbeddedFiles.Add(embTmp);
                }
                // Jumping by the stored section offset skips any trailing bytes the count did not
                // cover.
                reader.BaseStream.Seek(secPos + filteredOffsets[sec], SeekOrigin.Begin);
            }

            // EntryTableOffset is the first section's count, not a record. Edits rely on each
            // entry's HeaderEntryOffset instead.
            info.EntryTableOffset = sectionStart;
            // "Header" marks the list as table-based, which the replace and add paths accept.
            info.ParseMethod = "Header";
        }

        /// <summary>
        /// Reads a version-1 pack in four stages. It pulls language names from the header, scans
        /// for sections whose records point at real audio, chooses how to read the second record
        /// field from the values seen, and then builds the entries. It throws when nothing
        /// validates, so that ParsePck can fall back.
        /// </summary>
        private static void ParseVersion1(BinaryReader reader, PckFileInfo info)
        {
            reader.BaseStream.Seek(16, SeekOrigin.Begin);
            // Fields at offsets 16–31. Only headerSize and numCategories are used below, and
            // numCategories caps how many names are extracted.
            uint languageMapOffset = reader.ReadUInt32();
            uint headerSize = reader.ReadUInt32();
            reader.ReadUInt32(); // Unknown
        uint numCategories = reader.ReadUInt32();  // Upper bound for language names

        // Debug: dump raw header bytes
        reader.BaseStream.Seek(0, SeekOrigin.Begin);
        // Dumps at most 256 header bytes to the debug listener, 16 per line as hex plus printable
        // ASCII; parsing does not use this read.
        byte[] hdr = new byte[Math.Min(256, (int)info.HeaderSize)];
        reader.Read(hdr, 0, hdr.Length);
        for (int rowOffset = 0; rowOffset < hdr.Length; rowOffset += 16)
        {
            var hexText = string.Join(" ", hdr.Skip(rowOffset).Take(16).Select(b => $"{b:X2}"));
            var asciiText = string.Join("", hdr.Skip(rowOffset).Take(16).Select(b => b >= 32 && b < 127 ? (char)b : '.'));
            System.Diagnostics.Debug.WriteLine($"  [HEADER] 0x{rowOffset:X4}: {hexText}  {asciiText}");
        }

        // === LANGUAGE NAME EXTRACTION ===
        var extractedLangs = new List<string>();
        // ffc = HeaderSize − headerSize marks where name extraction must stop; for example, 0x1000
        // − 0xE00 = 0x200.
        uint ffc = info.HeaderSize - headerSize;
            int langStart = 32; // After metadata at offset 16-31
            // The name window starts at 32 and ends at the earlier of ffc and HeaderSize − 100.
            int langEnd = Math.Min((int)ffc, (int)info.HeaderSize - 100);
            
            if (info.LanguageMapSize > 0 && info.LanguageMapSize < 2000)
            {
                // A language map size under 2000 limits the window further; a size of 64 ends it
                // at 96. Otherwise at most 2048 bytes are read.
                langEnd = Math.Min(langEnd, langStart + (int)info.LanguageMapSize);
            }
            else
            {
                langEnd = Math.Min(langEnd, langStart + 2048);
            }
            
            // Names are extracted only when numCategories is between 1 and 20. Otherwise
            // extractedLangs stays empty and categories get generic names.
            if (langEnd > langStart && numCategories > 0 && numCategories <= 20)
            {
                reader.BaseStream.Seek(langStart, SeekOrigin.Begin);
                byte[] langBytes = new byte[langEnd - langStart];
                reader.Read(langBytes, 0, langBytes.Length);
                
                // Alternate ASCII positions (*\x00 pattern) = UTF-16LE low byte bytes of each char
                // Walk to extract alphanumeric+parens+underscore runs
                for (int i = 0; i < langBytes.Length - 4 && extractedLangs.Count < numCategories; i += 2)
                {
                    // Checks even offsets for a letter followed by a zero byte, the shape of an
                    // ASCII character in UTF-16LE. Bytes 53 00 46 00 58 00 00 00 give "SFX".
                    char c = (char)langBytes[i];
                    if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))
                    {
                        if (langBytes[i + 1] == 0)
                        {
                            var sb = new StringBuilder();
                            int j = i;
                            bool ok = true;
                            // Every character must be a letter, digit, space, parenthesis or
                            // underscore with a zero high byte; any other unit rejects the whole
                            // run.
                            while (j + 1 < langBytes.Length && langBytes[j] != 0)
                            {
                                char ch = (char)langBytes[j];
                                if (langBytes[j + 1] != 0 ||
                                    ((ch < 'a' || ch > 'z') && (ch < 'A' || ch > 'Z') &&
                                     (ch < '0' || ch > '9') && ch != '(' && ch != ')' && ch != '_' && ch != ' '))
                                { ok = false; break; }
                                sb.Append(ch);
                                j += 2;
                                // A run that grows past 30 characters is rejected outright.
                                if (sb.Length > 30) { ok = false; break; }
                            }
                            // Runs shorter than two characters are dropped, and each name is kept
                            // only once.
                            if (ok && sb.Length >= 2 && sb.Length <= 30)
                            {
                                string candidate = sb.ToString();
                                if (!extractedLangs.Contains(candidate))
                                    extractedLangs.Add(candidate);
                            }
                            // Resumes where the run ended; the loop's i += 2 then steps past the
                            // terminator or the offending unit.
                            i = j; // skip past the string
                        }
                    }
                }
                
                // Final fallback: walk raw bytes and collect contiguous alphanumeric/paren/underscore
                // runs so any scattered word can be extracted.
                if (extractedLangs.Count == 0)
                {
                    // This fallback treats the bytes as single-byte ASCII, so "sfx" 00 "music" 00
                    // yields "sfx" and "music".
                    for (int i = 0; i < langBytes.Length - 2 && extractedLangs.Count < numCategories; i++)
                    {
                        char b = (char)langBytes[i];
                        if ((b >= 'a' && b <= 'z') || (b >= 'A' && b <= 'Z'))
                        {
                            var sb = new StringBuilder();
                            int j = i;
                            // Runs stop at a zero byte, a disallowed character or 30 characters. A
                            // longer run is cut at 30, and the rest is read as a new candidate.
                            while (j < langBytes.Length && langBytes[j] != 0 && sb.Length < 30)
                            {
                                char ch = (char)langBytes[j];
                                if ((ch < 'a' || ch > 'z') && (ch < 'A' || ch > 'Z') &&
                                    (ch < '0' || ch > '9') && ch != '(' && ch != ')' &&
                                    ch != '_' && ch != ' ')
                                    break;
                                sb.Append(ch);
                                j++;
                            }
                            if (sb.Length >= 2)
                            {
                                string candidate = sb.ToString();
                                if (!extractedLangs.Contains(candidate))
                                    extractedLangs.Add(candidate);
                            }
                            i = j;
                        }
                    }
                }
            }

            // Assigned even when the list is empty, replacing any names left by an earlier
            // attempt.
            info.Languages = extractedLangs;
            
            // === V1 SECTION SCANNING ===
            // Instead of trusting the entry table, scan forward from after the language map
            // to find each section directly. A section is {count:u32} followed by `count`
            // 20-byte entries {fileId, field2 (block size), size, blockOffset, folderId}.
            // The first entry must point at RIFF/RIFX/BKHD data; the second entry is
            // cross-checked for a matching block-size kind and a plausible size.
            var validSections = new List<(uint fileId, uint field2, uint size, uint blockOffset, uint folderId, long entryOffset)>();
            
            // Scanning starts right after the language map; a LanguageMapSize of 0x40 gives 0x50.
            long tableStart = 16 + info.LanguageMapSize;
            long fscRelative = 8 + info.HeaderSize;  // header size field is section-relative wrt offset 8
            // Candidates are tested up to 4 bytes before 8 + HeaderSize, so a HeaderSize of 0x1000
            // stops the scan below 0x1004.
            for (long cur = tableStart; cur < fscRelative - 4;)
            {
                reader.BaseStream.Seek(cur, SeekOrigin.Begin);
                uint count = reader.ReadUInt32();
                // Each rejected candidate advances by 4 bytes, so every 4-byte-aligned position in
                // the header range gets tested.
                if (count == 0) { cur += 4; continue; }
                if (count > 100_000) { cur += 4; continue; }
                
                long expectedInnerSize = 4L + count * ENTRY_SIZE_V2;
                // A table reaching more than 20 bytes past the scan end is rejected. At 0x50 a
                // count of 3 needs 4 + 3 × 20 = 64 bytes.
                if (cur + expectedInnerSize > fscRelative + ENTRY_SIZE_V2) { cur += 4; continue; }
                
                long firstEntryOffset = cur + 4;
                reader.BaseStream.Seek(firstEntryOffset, SeekOrigin.Begin);
                reader.ReadUInt32(); // fileId
                uint firstBlockSize = reader.ReadUInt32();
                uint firstSize = reader.ReadUInt32();
                uint firstBlockOffset = reader.ReadUInt32();
                
                // The first record's second field must be a power of two of at least 512, or be 20
                // or less. Values of 2048 or 3 pass, while 1000 fails.
                bool isPow2 = firstBlockSize >= 512 && (firstBlockSize & (firstBlockSize - 1)) == 0;
                bool isSmall = firstBlockSize <= 20;
                if (!isPow2 && !isSmall) { cur += 4; continue; }
                
                // A power-of-two block size multiplies the offset, so 0x10 × 2048 = 0x8000; a
                // small value leaves the offset in bytes.
                long firstAbs = isPow2 ? (long)firstBlockOffset * firstBlockSize : firstBlockOffset;
                if (firstSize == 0 || firstSize >= reader.BaseStream.Length) { cur += 4; continue; }
                // The first record must have a non-zero size smaller than the file, and an offset
                // between 8 and the file end.
                if (firstAbs < 8 || firstAbs >= reader.BaseStream.Length) { cur += 4; continue; }
                
                // Peeks at the first record's data and returns to the table. Near the end, Read
                // may fill fewer than four bytes, and the zeros left fail both checks.
                long savedPos = reader.BaseStream.Position;
                reader.BaseStream.Seek(firstAbs, SeekOrigin.Begin);
                var magic = new byte[4];
                reader.Read(magic, 0, 4);
                reader.BaseStream.Seek(savedPos, SeekOrigin.Begin);
                bool isWem = magic[0] == 0x52 && magic[1] == 0x49 && magic[2] == 0x46 && (magic[3] == 0x46 || magic[3] == 0x58);
                bool isBnk = magic[0] == 0x42 && magic[1] == 0x4B && magic[2] == 0x48 && magic[3] == 0x44;
                // Only a RIFF, RIFX or BKHD signature at the target accepts the candidate section.
                if (!isWem && !isBnk) { cur += 4; continue; }
                
                // Cross-validate: the second entry must use the same kind of block size
                // and carry a plausible size.
                bool consistent = true;
                if (count >= 2)
                {
                    long secondEntryOffset = cur + 4 + ENTRY_SIZE_V2;
                    // When the second record would run past the file end, it is not checked and
                    // the section is accepted on the first record alone.
                    if (secondEntryOffset + ENTRY_SIZE_V2 <= reader.BaseStream.Length)
                    {
                        reader.BaseStream.Seek(secondEntryOffset, SeekOrigin.Begin);
                        reader.ReadUInt32(); // fileId
                        uint secondBlockSize = reader.ReadUInt32();
                        uint secondSize = reader.ReadUInt32();
                        reader.ReadUInt32(); // blockOffset
                        
                        bool secondPow2 = secondBlockSize >= 512 && (secondBlockSize & (secondBlockSize - 1)) == 0;
                        bool secondSmall = secondBlockSize <= 20;
                        
                        // The second record must use the same kind of second field as the first,
                        // and a size from 1 up to the file length. A single-record section skips
                        // this check.
                        if (isPow2 && !secondPow2) consistent = false;
                        if (isSmall && !secondSmall) consistent = false;
                        if (secondSize == 0 || secondSize > reader.BaseStream.Length) consistent = false;
                    }
                }
                
                if (!consistent) { cur += 4; continue; }
                
                // Valid section — record its entries
                reader.BaseStream.Seek(cur + 4, SeekOrigin.Begin);
                for (uint i = 0; i < count; i++)
                {
                    // Stops early at end of file, keeping the records read so far.
                    if (reader.BaseStream.Position + ENTRY_SIZE_V2 > reader.BaseStream.Length) break;
                    long entryStartPos = reader.BaseStream.Position;
                    uint feid = reader.ReadUInt32();
                    uint f2 = reader.ReadUInt32();
                    uint sz = reader.ReadUInt32();
                    uint bo = reader.ReadUInt32();
                    uint fid = reader.ReadUInt32();
                    // Each record keeps the position of its first byte, so later edits patch this
                    // record wherever its section lies.
                    validSections.Add((feid, f2, sz, bo, fid, entryStartPos));
                }
                // Advance cursor past the valid section so scanning continues from here
                cur = cur + 4 + (long)count * ENTRY_SIZE_V2;
            }
            
            // Throwing lets ParsePck try the version-2 reader and then the raw scan.
            if (validSections.Count == 0)
                throw new InvalidDataException("V1 section scan found no valid entry sections");
            
            // The first section's first entry, its count just before it. Entry positions vary per
            // section, so edits of one entry rely on its HeaderEntryOffset.
            info.EntryTableOffset = validSections[0].entryOffset;
            info.ParseMethod = "Header";
            
            // Folder IDs across all non-empty entries (deduplicated, sorted)
            var allFolderIds = validSections
                .Where(e => e.size != 0)
                .Select(e => e.folderId)
                .Distinct().OrderBy(x => x).ToList();
            
            // Build categoryMap from the extracted language names
            var categoryMap = new Dictionary<uint, string>();
            // Folder ids below the name count take that name; folder 1 with names "sfx" and
            // "music" becomes "music". Higher ids get Folder_<id>.
            if (extractedLangs.Count > 0 && allFolderIds.Count > 0)
            {
                foreach (var tag in allFolderIds)
                {
                    if (tag < (uint)extractedLangs.Count)
                        categoryMap[tag] = extractedLangs[(int)tag];
                    else
                        categoryMap[tag] = $"Folder_{tag}";
                }
            }
            else if (allFolderIds.Count > 0)
            {
                // No language strings — generic category names
                foreach (var tag in allFolderIds)
                {
                    categoryMap[tag] = $"Category_{tag}";
                }
            }
            
            // Detect the data layout from the field2 values of all non-empty entries
            var field2Values = validSections.Where(e => e.size != 0).Select(e => e.field2).ToList();
            // Only the first ten values are logged; the layout decision below uses all of them.
            var field2Sample = field2Values.Take(10).ToList();
            System.Diagnostics.Debug.WriteLine($"V1 section scan: {field2Values.Count} entries, field2: {string.Join(", ", field2Sample)}...");
            
            // "Prefix" pattern: field2 is a small value (0-9) → it is a language index, blockOffset is a byte offset
            int smallValues = field2Values.Count(v => v < 10);
            int mediumValues = field2Values.Count(v => v >= 10 && v < 256);
            int largeValues = field2Values.Count(v => v >= 256);
            // "Constant" pattern: all field2 values are the same → categorize by folder instead
            bool allSameValue = field2Values.Distinct().ToList().Count == 1;
            
            // The prefix reading is chosen when at least 90% of non-empty records have field2
            // below 10, for example 19 of 20. It then treats blockOffset as a byte offset.
            bool usePrefixAsData = field2Values.Count > 0 && smallValues >= field2Values.Count * 0.9;
            // With no non-empty records Distinct yields nothing, so this is false. Outside the
            // prefix reading the flag changes nothing, because categories then come from folder id
            // anyway.
            bool useFolderAsCategory = allSameValue;
            
            System.Diagnostics.Debug.WriteLine($"V1 pattern: small={smallValues}/{field2Values.Count}, medium={mediumValues}, large={largeValues}, allSameValue={allSameValue}, usePrefixAsData={usePrefixAsData}, useFolderAsCategory={useFolderAsCategory}");
            
            // Log field2 / field5 distributions for diagnostics
            var field2Dist = validSections.Where(e => e.size != 0)
                .GroupBy(e => e.field2).OrderBy(g => g.Key)
                .Select(g => $"field2={g.Key}: {g.Count()} entries").ToList();
            System.Diagnostics.Debug.WriteLine($"V1 field2: {string.Join(", ", field2Dist)}");
            
            var field5Dist = validSections.Where(e => e.size != 0)
                .GroupBy(e => e.folderId).OrderBy(g => g.Key)
                .Select(g => $"field5={g.Key}: {g.Count()} entries").ToList();
            System.Diagnostics.Debug.WriteLine($"V1 field5: {string.Join(", ", field5Dist)}");
            
            // In the prefix case the map built above is discarded and rebuilt. It is keyed by
            // folder id when field2 is constant, and otherwise by field2 as a language index.
            if (usePrefixAsData)
            {
                if (useFolderAsCategory)
                {
                    var folderKeys = validSections.Where(e => e.size != 0)
                        .Select(e => e.folderId).Distinct().OrderBy(x => x).ToList();
                    categoryMap.Clear();
                    foreach (var id in folderKeys)
                    {
                        // Unknown folder ids get Category_<id> here, unlike the Folder_<id> labels
                        // used in the first map.
                        if ((long)id < extractedLangs.Count)
                            categoryMap[id] = extractedLangs[(int)id];
                        else
                            categoryMap[id] = $"Category_{id}";
                    }
                }
                else
                {
                    var langKeys = validSections.Where(e => e.size != 0)
                        .Select(e => e.field2).Distinct().OrderBy(x => x).ToList();
                    categoryMap.Clear();
                    foreach (var id in langKeys)
                    {
                        if ((long)id < extractedLangs.Count)
                            categoryMap[id] = extractedLangs[(int)id];
                        else
                            categoryMap[id] = $"Lang_{id}";
                    }
                }
            }
            System.Diagnostics.Debug.WriteLine($"V1: categories {string.Join(", ", categoryMap.Select(kv => $"{kv.Key}='{kv.Value}'"))}");

            // Extract all entries from all profiled sections
            int added = 0;
            int skipped = 0;
            // consecutiveFailures resets on every accepted entry, so the break limits below count
            // runs of failures, not totals.
            int consecutiveFailures = 0;
            
            for (int i = 0; i < validSections.Count; i++)
            {
                var (fileId, field2, size, blockOffset, folderId, entryOffset) = validSections[i];
                
                // Padding records with zero id and size are skipped without counting as failures.
                if (fileId == 0 && size == 0) { skipped++; continue; }
                
                long actualOffset;
                uint categoryKey;
                if (usePrefixAsData)
                {
                    // blockOffset is an absolute byte offset
                    actualOffset = blockOffset;
                    // categoryKey follows the same choice as the rebuilt map, so lookups hit its
                    // keys.
                    categoryKey = useFolderAsCategory ? folderId : field2;
                    // Offsets inside the header, or sizes over 500 MB, count as failures; five in
                    // a row stop extraction of all remaining records.
                    if (actualOffset < info.HeaderSize || size > 500_000_000)
                    {
                        consecutiveFailures++;
                        if (consecutiveFailures >= 5) break;
                        skipped++;
                        continue;
                    }
                }
                else
                {
                    categoryKey = folderId;
                    // Accepted values are 0, 1, or a power of two from 256 to 1 MiB. For example,
                    // 2048 passes and 3000 does not.
                    bool validBlockSize = field2 == 0 || field2 == 1 ||
                        (field2 >= 256 && field2 <= 1_048_576 && (field2 & (field2 - 1)) == 0);
                    if (!validBlockSize || size == 0 || size > 500_000_000)
                    {
                        consecutiveFailures++;
                        // Three bad block sizes in a row stop the loop, a stricter limit than the
                        // prefix path's five.
                        if (consecutiveFailures >= 3) break;
                        skipped++;
                        continue;
                    }
                    // A value of 0 or 1 means the offset is already in bytes; otherwise it counts
                    // blocks, so 5 × 2048 = 10240.
                    actualOffset = (field2 == 0 || field2 == 1)
                        ? blockOffset
                        : (long)blockOffset * field2;
                }
                
                // Offsets past the file end count toward the same five-in-a-row limit.
                if (actualOffset < 0 || actualOffset >= reader.BaseStream.Length)
                {
                    skipped++;
                    consecutiveFailures++;
                    if (consecutiveFailures < 5) continue;
                    break;
                }
                
                // Verify offset points to a valid RIFF/RIFX or BankHeader
                long savedPos2 = reader.BaseStream.Position;
                reader.BaseStream.Seek(actualOffset, SeekOrigin.Begin);
                bool hasMagic = false;
                bool isBank = false;
                // When fewer than 4 bytes remain at the offset, the entry is treated as lacking a
                // signature.
                if (reader.BaseStream.Position + 4 <= reader.BaseStream.Length)
                {
                    uint magicValue = reader.ReadUInt32();
                    hasMagic = magicValue == 0x46464952 || magicValue == 0x58464952 || magicValue == 0x44484B42; // "RIFF", "RIFX", "BKHD"
                    isBank = magicValue == 0x44484B42;
                }
                reader.BaseStream.Seek(savedPos2, SeekOrigin.Begin);
                
                // Missing signatures are tolerated much longer, up to 256 in a row, before the
                // loop stops.
                if (!hasMagic)
                {
                    consecutiveFailures++;
                    if (consecutiveFailures >= 256) break;
                    skipped++;
                    continue;
                }
                
                consecutiveFailures = 0;
                string langName;
                // The category lookup tries the map first, then the raw name list by key, and
                // finally "sfx".
                if (categoryMap.TryGetValue(categoryKey, out var mapped))
                    langName = mapped;
                else if (extractedLangs.Count > 0 && categoryKey < extractedLangs.Count)
                    langName = extractedLangs[(int)categoryKey];
                else
                    langName = "sfx";
                
                // Index is the position in the collected record list, so numbers skip where
                // records were rejected. In the prefix reading BlockSize is 1 and FolderId and
                // LanguageIndex take field2; otherwise a zero field2 becomes 4096.
                var embedded = new PckEmbeddedFile
                {
                    Index = i,
                    FileId = fileId,
                    BlockSize = usePrefixAsData ? 1u : (field2 > 0 ? field2 : DEFAULT_BLOCK_SIZE),
                    Size = size,
                    BlockOffset = blockOffset,
                    Offset = actualOffset,
                    HeaderEntryOffset = entryOffset,
                    FolderId = usePrefixAsData ? field2 : folderId,
                    LanguageIndex = usePrefixAsData ? field2 : 0,
                    FileType = isBank ? EmbeddedFileType.BNK : EmbeddedFileType.WEM,
                    Category = langName
                };
                embedded.Name = isBank ? $"Bank_{fileId:X8}" : $"{langName}_{fileId}";
                info.EmbeddedFiles.Add(embedded);
                added++;
            }
            
            // Sections were found but every record was rejected; this also sends ParsePck to its
            // fallbacks.
            if (info.EmbeddedFiles.Count == 0)
                throw new InvalidDataException("No valid entries found in V1 format");
            
            // Summary diagnostics
            {
                var langStats = info.EmbeddedFiles.GroupBy(e => e.Category)
                    .Select(g => $"{g.Key}: {g.Count()}");
                System.Diagnostics.Debug.WriteLine($"V1: {added} entries, {skipped} skipped — {string.Join(", ", langStats)}");
            }
        }

        /// <summary>
        /// Reads 16-bit little-endian units until a zero unit or end of stream, stopping after 257
        /// characters. The terminator is consumed but not returned.
        /// </summary>
        private static string ReadNullTerminatedUTF16(BinaryReader reader)
        {
            var chars = new List<char>();
            while (reader.BaseStream.Position + 2 <= reader.BaseStream.Length)
            {
                ushort c = reader.ReadUInt16();
                if (c == 0)
                    break;
                chars.Add((char)c);
                if (chars.Count > 256)
                    break;
            }
            return new string(chars.ToArray());
        }

        /// <summary>
        /// Parse generic PCK by scanning for entry tables
        /// </summary>
        private static void ParseGeneric(BinaryReader reader, PckFileInfo info)
        {
            // Start scanning right after the 16-byte header
            reader.BaseStream.Seek(16, SeekOrigin.Begin);

            // Walks a chain of {size, count} headers from offset 16, stopping before HeaderSize,
            // or 8 bytes short of the end if that comes first.
            while (reader.BaseStream.Position < Math.Min((long)info.HeaderSize, reader.BaseStream.Length - 8))
            {
                long pos = reader.BaseStream.Position;

                // Read potential section: {SectionSize, Count}
                uint sectionSize = reader.ReadUInt32();
                uint count = reader.ReadUInt32();

                // Check if this looks like a valid section:
                // - size is non-zero and inside the file
                // - count is reasonable
                if (sectionSize > 0 && sectionSize < reader.BaseStream.Length &&
                    count > 0 && count < 500000)
                {
                    // Derive the entry size from section size and count;
                    // only 12/16/20/24-byte entries are accepted.
                    uint entrySize = count > 0 ? (sectionSize - 8) / count : 0;
                    // Entry size is (sectionSize − 8) / count with integer division. A size of 408
                    // with count 20 gives 20, and 410 also gives 20 because the remainder is
                    // dropped.
                    if (entrySize == 12 || entrySize == 16 || entrySize == 20 || entrySize == 24)
                    {
                        // TryParseEntries reads from the current position, just past the count at
                        // pos + 8.
                        TryParseEntries(reader, info, (int)count, (int)entrySize);
                        // A table that yields no valid entries does not end the walk; the next
                        // section is tried.
                        if (info.EmbeddedFiles.Count > 0)
                        {
                            return; // Found entries
                        }
                    }
                }

                // Move on to the next section
                if (sectionSize > 0 && pos + sectionSize < reader.BaseStream.Length)
                {
                    // Sections chain by their size measured from their own start. A zero size, or
                    // one reaching past the file end, ends the search.
                    reader.BaseStream.Seek(pos + sectionSize, SeekOrigin.Begin);
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Try to parse N entries at given location
        /// </summary>
        private static void TryParseEntries(BinaryReader reader, PckFileInfo info, int count, int entrySize)
        {
            // HeaderEntryOffset records each entry's place in this table, gaps included, so edits
            // patch that record.
            info.EntryTableOffset = reader.BaseStream.Position;

            // Fields are read little-endian with BitConverter, whatever byte order the pack uses.
            for (int i = 0; i < count; i++)
            {
                // A table running past the file end is cut short instead of throwing.
                if (reader.BaseStream.Position + entrySize > reader.BaseStream.Length)
                    break;

                byte[] entryData = reader.ReadBytes(entrySize);
                uint fileId = BitConverter.ToUInt32(entryData, 0);

                uint blockSize = 0;
                uint size = 0;
                uint blockOffset = 0;
                uint folderId = 0;

                // Field layout depends on entry size. Twelve bytes give id, block size and size;
                // 16 add a block offset; 20 and 24 add a folder id, and the last four bytes of a
                // 24-byte entry are ignored.
                if (entrySize >= 12)
                {
                    blockSize = BitConverter.ToUInt32(entryData, 4);
                    size = BitConverter.ToUInt32(entryData, 8);
                }

                if (entrySize >= 16)
                {
                    blockOffset = BitConverter.ToUInt32(entryData, 12);
                }

                if (entrySize >= ENTRY_SIZE_V2)
                {
                    folderId = BitConverter.ToUInt32(entryData, 16);
                }

                // Calculate actual offset
                long actualOffset;
                // Block sizes from 1 to 65536 scale the offset, so 10 × 2048 = 20480. A zero or
                // larger value leaves it as a byte offset.
                if (blockSize > 0 && blockSize <= 65536)
                {
                    actualOffset = (long)blockOffset * blockSize;
                }
                else
                {
                    actualOffset = blockOffset;
                }

                // Validate
                {
                    // Entries must start past the header, lie inside the file and have a non-zero
                    // size. Rejected entries leave gaps in Index, which remains the record's table
                    // position.
                    if (actualOffset >= info.HeaderSize && actualOffset < reader.BaseStream.Length && size > 0)
                    {
                        // FileType stays Unknown until ReadWemHeader sees a WAVE header;
                        // extraction then picks the extension by reading the first bytes.
                        var embedded = new PckEmbeddedFile
                        {
                            Index = i,
                            FileId = fileId,
                            BlockSize = blockSize > 0 ? blockSize : DEFAULT_BLOCK_SIZE,
                            Size = size,
                            BlockOffset = blockOffset,
                            FolderId = folderId,
                            Offset = actualOffset,
                            HeaderEntryOffset = info.EntryTableOffset + (long)i * entrySize,
                            Name = $"Sound_{i:D4}",
                            FileType = EmbeddedFileType.Unknown
                        };

                        info.EmbeddedFiles.Add(embedded);
                    }
                }
            }
        }

        /// <summary>
        /// Scan the file for embedded RIFF/WAVE chunks as a fallback.
        /// For each match yields a synthetic entry with generic name. User can inspect
        /// codec + sample rate in the grid.
        /// </summary>
        private static void ScanForEmbeddedFiles(FileStream fs, PckFileInfo info)
        {
            // Matches are collected as offset, total size and kind, then sorted and pruned of
            // overlaps before they become entries.
            var results = new List<(long offset, long size, EmbeddedFileType kind)>();

            long len = fs.Length;
            // The file is read in 4 MB windows, starting at HeaderSize.
            const int BUF = 1 << 22; // 4 MB
            byte[] buf = new byte[BUF];
            long fo = info.HeaderSize;
            // Stops 12 bytes before the end, since a match needs a 12-byte header.
            while (fo < len - 12)
            {
                fs.Seek(fo, SeekOrigin.Begin);
                int rd = fs.Read(buf, 0, (int)Math.Min(BUF, len - fo));
                if (rd < 12) break;
                int i = 0;
                bool jumped = false;
                // i stays 12 bytes short of the window end, so the 12-byte RIFF check never
                // indexes past the data read.
                while (i < rd - 12)
                {
                    // RIFF/RIFX header: chunk size at bytes [4..7] (BE for RIFX), format "WAVE"
                    bool isRiff = buf[i] == 0x52 && buf[i + 1] == 0x49 && buf[i + 2] == 0x46 && buf[i + 3] == 0x46;
                    bool isRifx = buf[i] == 0x52 && buf[i + 1] == 0x49 && buf[i + 2] == 0x46 && buf[i + 3] == 0x58;
                    if (isRiff || isRifx)
                    {
                        // Total size is the chunk size plus the 8-byte tag and size, so a stored
                        // 0x1000 gives 0x1008. RIFX sizes are read big-endian.
                        long chunkSize = (isRifx ? ((uint)buf[i + 4] << 24 | (uint)buf[i + 5] << 16 | (uint)buf[i + 6] << 8 | buf[i + 7])
                            : BitConverter.ToUInt32(buf, i + 4)) + 8;
                        if (i + 11 < rd && buf[i + 8] == 0x57 && buf[i + 9] == 0x41 && buf[i + 10] == 0x56 && buf[i + 11] == 0x45)
                        {
                            long absOff = fo + i;
                            // Only a size that fits in the rest of the file is accepted. Otherwise
                            // the tag is treated as chance bytes and the scan moves on by one
                            // byte.
                            if (chunkSize > 8 && absOff + chunkSize <= len)
                            {
                                results.Add((absOff, chunkSize, EmbeddedFileType.WEM));
                                // A file running past this window ends the window, and the next
                                // read starts at that file's end.
                                if (chunkSize > rd - i) { fo = absOff + chunkSize; i = rd; jumped = true; continue; }
                                // Within the window the scan jumps over the file's bytes, so RIFF
                                // tags inside it are never matched.
                                i += (int)chunkSize;
                                continue;
                            }
                        }
                    }
                    // BKHD header: total size = bank_data_size + 8
                    if (buf[i] == 0x42 && buf[i + 1] == 0x4B && buf[i + 2] == 0x48 && buf[i + 3] == 0x44)
                    {
                        long absOff = fo + i;
                        // Bank size comes from the BKHD chunk's own size plus 8; chunks that
                        // follow BKHD are not included in it.
                        long soundbankSize = CalculateSoundbankSizeFromBuffer(buf, i);
                        if (soundbankSize > 0)
                        {
                            results.Add((absOff, soundbankSize, EmbeddedFileType.BNK));
                            if (soundbankSize > rd - i) { fo = absOff + soundbankSize; i = rd; jumped = true; continue; }
                            i += (int)soundbankSize;
                            continue;
                        }
                    }
                    i++;
                }
                // After a jump, the outer loop reads again from the new fo.
                if (jumped) continue;
                // A window that reached the end of file ends the scan.
                if (fo + rd >= len) break;
                // Without a jump, the next window overlaps the last 16 bytes, so a tag straddling
                // the boundary is still seen. A full 4 MB read advances fo by 4,194,288.
                if (i >= rd - 16) fo += rd - 16;
                else fo += i;
            }
            // Sorting by offset lets the pruning compare each match only with matches already
            // accepted.
            results.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            // Remove overlapping entries (e.g. RIFF headers inside BKHD)
            var deduped = new List<(long, long, EmbeddedFileType)>();
            foreach (var r in results)
            {
                bool skip = false;
                // A match lying wholly inside an accepted bank is dropped, for example a RIFF at
                // 0x1100 of size 0x200 inside a bank at 0x1000 of size 0x800.
                foreach (var prev in deduped)
                    if (prev.Item3 == EmbeddedFileType.BNK && r.Item1 >= prev.Item1 && r.Item1 + r.Item2 <= prev.Item1 + prev.Item2)
                    { skip = true; break; }
                if (skip) continue;
                bool overlaps = false;
                // For partial overlaps, the match accepted first is kept and the new one is
                // dropped. Because the list is sorted, the kept match is the one that starts
                // earlier.
                for (int k = deduped.Count - 1; k >= 0; k--)
                {
                    var prev = deduped[k];
                    if (r.Item1 < prev.Item1 + prev.Item2 && r.Item1 + r.Item2 > prev.Item1)
                    {
                        if (r.Item1 < prev.Item1)
                            deduped.RemoveAt(k);
                        else
                            overlaps = true;
                    }
                }
                if (!overlaps) deduped.Add(r);
            }
            // EntryTableOffset 0 and ParseMethod "Scan" mark the list as having no table, and the
            // replace, preview and add-slot methods refuse such lists.
            info.EntryTableOffset = 0;
            info.ParseMethod = "Scan";
            // Generated FileIds are 0x10000000 + index, so index 5 gives 0x10000005; the v1
            // recovery step recognises them by this top byte.
            for (int idx = 0; idx < deduped.Count; idx++)
            {
                var (offset, size, kind) = deduped[idx];
                var pf = new PckEmbeddedFile
                {
                    Index = idx,
                    FileId = (uint)(0x1000_0000 + idx),
                    BlockSize = DEFAULT_BLOCK_SIZE,
                    Size = (uint)size,
                    BlockOffset = (uint)(offset / DEFAULT_BLOCK_SIZE),
                    FolderId = 0,
                    Offset = offset,
                    FileType = kind,
                    Name = kind == EmbeddedFileType.WEM
                        ? $"Sound_{idx:D4}.wem"
                        : $"Bank_{idx:D4}.bnk"
                };
                info.EmbeddedFiles.Add(pf);
            }
        }

        /// <summary>
        /// Returns the BKHD chunk length including its 8-byte header, or 0 when the header would
        /// lie past the buffer or the tag is wrong. A size field of 0x1C gives 36.
        /// </summary>
        private static long CalculateSoundbankSizeFromBuffer(byte[] buffer, int startPos)
        {
            // BankHeader structure: "BKHD" at offset 0, size field at offset+4, total file = size + 8
            if (startPos + 8 > buffer.Length) return 0;
            if (buffer[startPos] != 'B' || buffer[startPos + 1] != 'K' || buffer[startPos + 2] != 'H' || buffer[startPos + 3] != 'D')
                return 0;
            // The size is read with BitConverter in host byte order, whatever byte order the pack
            // uses.
            uint soundbankDataSize = BitConverter.ToUInt32(buffer, startPos + 4);
            return 8 + soundbankDataSize; // BankHeader package = header (8 bytes) + data
        }

        /// <summary>
        /// Walks consecutive chunks from startPos while each tag is a known bank chunk whose size
        /// fits in the buffer. BKHD of 0x18 followed by DIDX of 0x24 gives 8 + 0x18 + 8 + 0x24 =
        /// 0x4C.
        /// </summary>
        private static long CalculateSoundbankSize(byte[] data, int startPos)
        {
            var knownChunks = new HashSet<string> { "BKHD", "HIRC", "DIDX", "DATA", "STID", "STMG", "ENVS", "FXPR", "INIT", "PLAT" };
            int pos = startPos;
            long totalSize = 0;
            while (pos + 8 <= data.Length)
            {
                string chunkHeader = Encoding.ASCII.GetString(data, pos, 4);
                if (!knownChunks.Contains(chunkHeader))
                    break;
                uint chunkSize = BitConverter.ToUInt32(data, pos + 4);
                // An unknown tag, or a size past the buffer, stops the walk and keeps the total
                // through the previous chunk.
                if (chunkSize > (uint)(data.Length - pos))
                    break;
                totalSize = pos - startPos + 8 + chunkSize;
                pos += 8 + (int)chunkSize;
            }
            return totalSize;
        }

        /// <summary>
        /// Calculate actual slot size for each file by finding gaps to next file
        /// </summary>
        private static void CalculateSlotSizes(PckFileInfo info)
        {
            // SlotSize is the gap to the next entry by offset, so it includes any padding the pack
            // left between files.
            var files = info.EmbeddedFiles;
            if (files.Count == 0) return;

            // Sort by offset
            var sorted = new List<int>();
            for (int i = 0; i < files.Count; i++) sorted.Add(i);
            // Sorting indices rather than entries leaves EmbeddedFiles in its original order,
            // which callers index by position.
            sorted.Sort((a, b) => files[a].Offset.CompareTo(files[b].Offset));

            for (int i = 0; i < sorted.Count; i++)
            {
                int originalIndex = sorted[i];
                var current = files[originalIndex];

                if (i < sorted.Count - 1)
                {
                    int nextIndex = sorted[i + 1];
                    var next = files[nextIndex];
                    // Offsets 0x8000 and 0x9800 give a slot of 0x1800. Two entries at the same
                    // offset give one of them a slot of zero.
                    current.SlotSize = (uint)(next.Offset - current.Offset);
                }
                else
                {
                    // Last file - estimate based on block size padding
                    uint block = current.BlockSize > 0 ? (uint)current.BlockSize : (uint)DEFAULT_BLOCK_SIZE;
                    // The last entry's slot is its size rounded up to its block size, so 5000
                    // bytes in 2048-byte blocks take 6144.
                    current.SlotSize = ((current.Size + block - 1) / block) * block;
                }
            }
        }

        /// <summary>
        /// Read codec and durations for all WEM files in the PCK using parallel I/O
        /// via MemoryMappedFiles — dramatically faster on large PCKs.
        /// progress reports 0–100 approximately as reads complete.
        /// </summary>
        public static void ReadAllWemInfoFast(string pckPath, PckFileInfo info, IProgress<int> progress = null)
        {
            // Fills codec, rate, channel and duration fields on the existing entry objects; the
            // pack is not parsed again.
            if (info.EmbeddedFiles.Count == 0) return;

            var fileLength = new FileInfo(pckPath).Length;

            // Collect only readable files (WEM type, valid offset+size within file)
            var readable = info.EmbeddedFiles
                .Where(f => f.FileType != EmbeddedFileType.BNK && f.Size > 0 && f.Offset > 0 &&
                            f.Offset + (long)Math.Min((uint)512, f.Size) <= fileLength)
                .ToList();

            // An entry is readable when it is not a bank, has a non-zero size, sits past offset 0,
            // and its first min(512, size) bytes lie inside the file.
            if (readable.Count == 0) { progress?.Report(100); return; }

            // For small files, just do sequential (avoids overhead)
            if (readable.Count < 50 || fileLength < 10_000_000) // <50 files or <10MB
            {
                // Fewer than 50 readable entries, or a pack under 10 MB, use the sequential reader
                // instead of the memory map.
                ReadAllWemInfoSequential(pckPath, info, progress, readable);
                PopulateDetectedCodec(info);
                return;
            }

            // Parallel path using MemoryMappedFiles for parallel reads
            try
            {
                using var stream = new FileStream(pckPath, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite);
                // The map takes ownership of the stream (leaveOpen false), and both are disposed
                // when the block ends.
                using var mmf = MemoryMappedFile.CreateFromFile(stream, null, 0, MemoryMappedFileAccess.Read, HandleInheritability.None, leaveOpen: false);

                int processedCount = 0;
                int totalCount = readable.Count;
                // Progress is reported every reportInterval completions, and never more often than
                // every 200; 20,000 entries report every 400.
                int reportInterval = Math.Max(200, totalCount / 50); // adaptive — report ~50 times max

                // Each worker creates its own view and header buffer and writes only to its own
                // entry. The loop shares just the mapped file and the counter.
                Parallel.ForEach(readable, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount }, file =>
                {
                    try
                    {
                        int headerSize = (int)Math.Min((uint)512, file.Size);
                        // Entries under 12 bytes cannot hold a RIFF/WAVE header. This return
                        // leaves the whole lambda, so they also skip the progress count.
                        if (headerSize < 12) return;

                        using var view = mmf.CreateViewAccessor(file.Offset, headerSize, MemoryMappedFileAccess.Read);
                        var header = new byte[headerSize];
                        view.ReadArray(0, header, 0, header.Length);

                        // Errors on one entry are swallowed so that the other entries still
                        // complete.
                        ReadWemHeader(header, header.Length, file);
                    }
                    catch { }

                    if (progress != null)
                    {
                        int done = Interlocked.Increment(ref processedCount);
                        // The final completion always reports, so a full run reaches 100 even when
                        // the total is not a multiple of the interval.
                        if (done % reportInterval == 0 || done == totalCount)
                            progress.Report((done * 100) / totalCount);
                    }
                });

                progress?.Report(100);
            }
            catch
            {
                // Fallback to sequential if MMF fails
                ReadAllWemInfoSequential(pckPath, info, progress, readable);
            }

            // The pack-wide codec is chosen from the headers just read.
            PopulateDetectedCodec(info);
        }

        /// <summary>
        /// Sequential fallback for ReadAllWemInfoFast / small PCKs
        /// </summary>
        private static void ReadAllWemInfoSequential(string pckPath, PckFileInfo info, IProgress<int> progress,
            List<PckEmbeddedFile> filesToProcess = null)
        {
            // Without a passed list, this filter omits the bounds check the fast path applies; the
            // per-entry check below covers that.
            var files = filesToProcess ?? info.EmbeddedFiles
                .Where(f => f.FileType != EmbeddedFileType.BNK && f.Size > 0 && f.Offset > 0)
                .ToList();

            using var stream = new FileStream(pckPath, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read, 65536);
            // One 512-byte buffer is reused for all entries, and only the bytes read for the
            // current entry are passed on.
            var header = new byte[512];

            for (int i = 0; i < files.Count; i++)
            {
                var file = files[i];
                try
                {
                    // Quick bounds check to avoid seek errors on corrupted offsets
                    if (file.Offset + (long)Math.Min(file.Size, 512) > stream.Length) continue;
                    stream.Seek(file.Offset, SeekOrigin.Begin);
                    int bytesRead = stream.Read(header, 0, Math.Min(header.Length, (int)Math.Min(file.Size, 512)));
                    // Headers shorter than 44 bytes are skipped, a stricter minimum than the 12
                    // bytes the parallel path accepts.
                    if (bytesRead >= 44)
                        ReadWemHeader(header, bytesRead, file);
                }
                catch { }

                // Reports every 50 entries and at the last one, so 120 entries report 0, 42, 84
                // and 100 percent.
                if (progress != null && (i % 50 == 0 || i == files.Count - 1))
                    progress.Report(((i + 1) * 100) / files.Count);
            }
        }

        /// <summary>
        /// Used for big-endian WAVE data with format tag 0xFFFE. fmtChunkStart is the chunk's tag
        /// position, so adding 8 reaches the payload.
        /// </summary>
        private static string ResolveExtensibleCodecBe(byte[] data, int fmtChunkStart, int fmtChunkSize)
        {
            // WAVE_FORMAT_EXTENSIBLE layout: [18 bytes base][2 extra][4 channel mask][16 GUID]
            // The sub-format tag is read from the start of the GUID (byte 24 of the fmt payload).
            int extStart = fmtChunkStart + 8 + 24;
            // A fmt payload shorter than 26 bytes, or a buffer too short to reach the tag, gives
            // "Vorbis".
            if (fmtChunkSize < 26 || extStart + 2 > data.Length) return "Vorbis";
            // The sub-format tag is read big-endian, and values not listed below also map to
            // "Vorbis".
            ushort tag = (ushort)((data[extStart] << 8) | data[extStart + 1]);
            return tag switch
            {
                1 => "PCM",
                2 => "ADPCM",
                0x165 => "XMA",
                0x166 => "XMA2",
                0xFFFF => "Vorbis",
                _ => "Vorbis"
            };
        }

        /// <summary>
        /// Leaves DetectedCodec unchanged when no WEM has a known codec. On a tie, the codec seen
        /// first in list order wins, because OrderByDescending keeps group order.
        /// </summary>
        private static void PopulateDetectedCodec(PckFileInfo info)
        {
            var codecCounts = info.EmbeddedFiles
                .Where(f => f.FileType == EmbeddedFileType.WEM && !string.IsNullOrEmpty(f.Codec) && f.Codec != "Unknown")
                .GroupBy(f => f.Codec)
                .OrderByDescending(g => g.Count())
                .FirstOrDefault();
            if (codecCounts != null)
                info.DetectedCodec = codecCounts.Key;
        }

        /// <summary>
        /// Detect codec from raw WEM bytes (for in-memory WEM data not in a PCK).
        /// Scans RIFF/RIFX chunks for fmt tag.
        /// </summary>
        public static string DetectCodecFromWemBytes(byte[] data, int length)
        {
            // Returns null for data under 12 bytes, for a signature other than RIFF or RIFX, for a
            // missing WAVE tag, or when no usable fmt chunk is found.
            if (length < 12 || data.Length < 12) return null;
            bool rifx = data[0] == 'R' && data[1] == 'I' && data[2] == 'F' && data[3] == 'X';
            bool riff = data[0] == 'R' && data[1] == 'I' && data[2] == 'F' && data[3] == 'F';
            if (!rifx && !riff) return null;
            if (data[8] != 'W' || data[9] != 'A' || data[10] != 'V' || data[11] != 'E') return null;

            int pos = 12;
            // Walks chunks from offset 12 and uses length, not data.Length, as the end of valid
            // data.
            while (pos + 8 <= length)
            {
                string chunk = System.Text.Encoding.ASCII.GetString(data, pos, 4);
                uint sz = rifx
                    ? (uint)(data[pos + 4] << 24 | data[pos + 5] << 16 | data[pos + 6] << 8 | data[pos + 7])
                    : BitConverter.ToUInt32(data, pos + 4);
                // A fmt chunk counts only if it holds at least 16 bytes and fits within length;
                // otherwise it is skipped like any other chunk.
                if (chunk == "fmt " && sz >= 16 && pos + 8 + sz <= (uint)length)
                {
                    ushort tag = rifx
                        ? (ushort)(data[pos + 8] << 8 | data[pos + 9])
                        : BitConverter.ToUInt16(data, pos + 8);
                    // Unlisted tags come back as hex, so 0x0163 gives "0x0163". Little-endian
                    // 0xFFFE is reported as Vorbis without reading its sub-format.
                    return tag switch
                    {
                        1 => "PCM",
                        2 => "ADPCM",
                        17 => "IMA ADPCM",
                        85 => "MP3",
                        0x165 => "XMA",
                        0x166 => "XMA2",
                        0x3040 => "Opus (NX)",
                        0x3041 => "Opus",
                        0xFFFF => "Vorbis",
                        0xFFFE => rifx ? ResolveExtensibleCodecBe(data, pos, (int)sz) : "Vorbis",
                        _ => $"0x{tag:X4}"
                    };
                }
                pos += 8 + (int)sz;
                // Chunks are padded to an even length, so an odd size such as 0x11 advances the
                // position by 8 + 0x11 + 1 bytes.
                if (pos % 2 != 0) pos++;
            }
            return null;
        }

        /// <summary>
        /// Read WEM (RIFF/WAV) header to extract codec, sample rate, channels, and duration.
        /// Parses chunks in a loop rather than assuming 'data' is first — survives WEM writers
        /// that add extra chunks before audio data.
        /// </summary>
        private static void ReadWemHeader(byte[] data, int length, PckEmbeddedFile file)
        {
            // Input shorter than 12 bytes, or not a RIFF/RIFX WAVE header, leaves the entry
            // unchanged.
            if (length < 12) return;

            bool isRifx = data[0] == 'R' && data[1] == 'I' && data[2] == 'F' && data[3] == 'X';
            bool isRiff = data[0] == 'R' && data[1] == 'I' && data[2] == 'F' && data[3] == 'F';
            if (!isRiff && !isRifx) return;
            if (data[8] != 'W' || data[9] != 'A' || data[10] != 'V' || data[11] != 'E') return;

            // Any readable WAVE header marks the entry as WEM, which also reclassifies entries the
            // generic parser left as Unknown.
            file.FileType = EmbeddedFileType.WEM;

            // Standard layout for Wwise WEMs:
            //   0-7   "RIFF" + size
            //   8-11  "WAVE"
            //   12-15 "fmt "  + chunk size
            //   20-21 format tag (0x0001 = PCM)
            //   22-23 channels    (u16)
            //   24-27 sample rate (u32)
            //   28-31 bytes/sec   (u32)
            //   32    block align (u16)
            //   34-35 bits/sample (u16)
            // Anything past byte 35 is optional extension data some Wwise versions write.

            if (isRifx)
            {
                // ===== RIFX (Cross-Platform Wwise WEM) =====
                // Same layout as RIFF, but sizes and fmt fields are BIG-ENDIAN.
                int pos = 12;
                uint dataSize = 0;
                while (pos + 8 <= length)
                {
                    string chunk = Encoding.ASCII.GetString(data, pos, 4);
                    // RIFX chunk sizes are big-endian; the walk otherwise matches the RIFF loop
                    // further down.
                    uint chunkSize = (uint)((data[pos + 4] << 24) | (data[pos + 5] << 16) | (data[pos + 6] << 8) | data[pos + 7]);

                    // Only the first 12 payload bytes are read here. Bits per sample is not read,
                    // so BitsPerSample keeps whatever value it already had.
                    if (chunk == "fmt " && pos + 8 + chunkSize <= length && chunkSize >= 16)
                    {
                        int fmtStart = pos + 8;
                        ushort formatTag = (ushort)((data[fmtStart] << 8) | data[fmtStart + 1]);
                        ushort channels = (ushort)((data[fmtStart + 2] << 8) | data[fmtStart + 3]);
                        uint sampleRate = (uint)((data[fmtStart + 4] << 24) | (data[fmtStart + 5] << 16) | (data[fmtStart + 6] << 8) | data[fmtStart + 7]);
                        uint byteRate = (uint)((data[fmtStart + 8] << 24) | (data[fmtStart + 9] << 16) | (data[fmtStart + 10] << 8) | data[fmtStart + 11]);

                        file.SampleRate = (int)sampleRate;
                        file.Channels = channels;
                        file.ByteRate = byteRate;

                        file.Codec = formatTag switch
                        {
                            0x0001 => "PCM",
                            0x0002 => "ADPCM",
                            0x0011 => "IMA ADPCM",
                            0x0055 => "MP3",
                            0x0165 => "XMA",
                            0x0166 => "XMA2",
                            0xFFFF => "Vorbis",
                            0xFFFE => ResolveExtensibleCodecBe(data, pos, (int)chunkSize),
                            _ => $"0x{formatTag:X4}"
                        };
                    }
                    else if (chunk == "data")
                    {
                        dataSize = chunkSize;
                    }
                    pos += 8 + (int)chunkSize;
                    if (pos % 2 != 0) pos++;
                }
                // Duration is data bytes divided by byte rate. For example, 176,400 bytes at
                // 88,200 bytes/s give 2.0 s, which at 44,100 Hz is 88,200 samples.
                if (dataSize > 0 && file.ByteRate > 0)
                {
                    file.DurationSeconds = (double)dataSize / file.ByteRate;
                    file.TotalSamples = (long)(file.DurationSeconds * file.SampleRate);
                }
                else if (dataSize > 0 && file.SampleRate > 0 && file.Channels > 0)
                {
                    // Used when the byte rate is zero. It assumes 2 bytes per sample unless
                    // BitsPerSample is already set.
                    int bytesPerSample = file.BitsPerSample > 0 ? file.BitsPerSample / 8 : 2;
                    file.DurationSeconds = (double)dataSize / (file.SampleRate * file.Channels * bytesPerSample);
                    file.TotalSamples = (long)(file.DurationSeconds * file.SampleRate);
                }
                return;
            }

            // ===== RIFF (Little-Endian WEM, PC-compatible header) =====
            {
                // Parse WEM chunks in a loop. Most Wwise WEMs are fmt + data, but the format allows
                // other chunks (fact, smpl, cue, etc.).
                int pos = 12;
                uint dataSize = 0;
                long sampleCount = 0;
                bool hasSampleCount = false;
                while (pos + 8 <= length)
                {
                    string chunk = System.Text.Encoding.ASCII.GetString(data, pos, 4);
                    // RIFF sizes are read with BitConverter in host byte order.
                    uint chunkSize = BitConverter.ToUInt32(data, pos + 4);

                    // A second fmt chunk, if one appears, overwrites the fields taken from the
                    // first.
                    if (chunk == "fmt " && pos + 8 + chunkSize <= length && chunkSize >= 16)
                    {
                        ushort formatTag = BitConverter.ToUInt16(data, pos + 8);
                        ushort channels = BitConverter.ToUInt16(data, pos + 10);
                        uint sampleRate = BitConverter.ToUInt32(data, pos + 12);
                        uint byteRate = BitConverter.ToUInt32(data, pos + 16);
                        ushort blockAlign = BitConverter.ToUInt16(data, pos + 20);
                        ushort bitsPerSample = BitConverter.ToUInt16(data, pos + 22);

                        file.SampleRate = (int)sampleRate;
                        file.Channels = channels;
                        file.BitsPerSample = bitsPerSample;
                        file.ByteRate = byteRate;
                        file.Codec = formatTag switch
                        {
                            0x0001 => "PCM",
                            0x0002 => "ADPCM",
                            0x0011 => "IMA ADPCM",
                            0x0055 => "MP3",
                            0x3040 => "Opus (NX)",
                            0x3041 => "Opus",
                            0xFFFE => "Extensible",
                            0xFFFF => "Vorbis",
                            _ => $"0x{formatTag:X4}"
                        };

                        // For Opus tags, a 16-bit length is read at payload offset 24. When it is
                        // at least 8, a u32 is read 6 bytes into the data starting at payload
                        // offset 26, and values outside 1001 to 499,999,999 are ignored.
                        if (formatTag == 0x3040 || formatTag == 0x3041)
                        {
                            file.Codec = formatTag == 0x3040 ? "Opus (NX)" : "Opus";
                            if (chunkSize >= 24 && pos + 8 + 26 <= length)
                            {
                                ushort extraLen = BitConverter.ToUInt16(data, pos + 8 + 24);
                                if (extraLen >= 8 && pos + 8 + 26 + extraLen <= length)
                                {
                                    int extraStart = pos + 8 + 26;
                                    if (extraStart + 6 + 4 <= length)
                                    {
                                        uint totalSamples = BitConverter.ToUInt32(data, extraStart + 6);
                                        if (totalSamples > 1000 && totalSamples < 500_000_000) { sampleCount = totalSamples; hasSampleCount = true; }
                                    }
                                }
                            }
                        }

                        // Tags 0xFFFE and 0xFFFF both end up labelled Vorbis, replacing the
                        // "Extensible" label the switch above set for 0xFFFE.
                        if (formatTag == 0xFFFE || formatTag == 0xFFFF)
                        {
                            file.Codec = "Vorbis";
                            if (chunkSize >= 24 && pos + 8 + 26 <= length)
                            {
                                ushort extraLen = BitConverter.ToUInt16(data, pos + 8 + 24);
                                if (extraLen >= 6 && pos + 8 + 26 + extraLen <= length)
                                {
                                    int extraStart = pos + 8 + 26;
                                    if (extraLen >= 8 && extraStart + 6 + 4 <= length)
                                    {
                                        uint totalSamples = BitConverter.ToUInt32(data, extraStart + 6);
                                        if (totalSamples > 1000 && totalSamples < 500_000_000) { sampleCount = totalSamples; hasSampleCount = true; }
                                    }
                                }
                            }
                        }
                    }
                    else if (chunk == "data")
                    {
                        dataSize = chunkSize;
                    }
                    else if (chunk == "vorb" || chunk == "VORB")
                    {
                        // A vorb chunk's first u32 is tried as the sample count; the next u32 is
                        // tried if the first is zero or too large.
                        file.Codec = "Vorbis";
                        if (pos + 8 + 8 <= length)
                        {
                            uint totalSamples = BitConverter.ToUInt32(data, pos + 8);
                            if (totalSamples > 0 && totalSamples < 500_000_000) { sampleCount = totalSamples; hasSampleCount = true; }
                            else
                            {
                                totalSamples = BitConverter.ToUInt32(data, pos + 8 + 4);
                                if (totalSamples > 0 && totalSamples < 500_000_000) { sampleCount = totalSamples; hasSampleCount = true; }
                            }
                        }
                    }
                    else if (chunk == "smpl" && pos + 8 + 36 <= length)
                    {
                        // In an smpl chunk, the u32 at payload offset 28 is taken as the sample
                        // count.
                        uint totalSamples = BitConverter.ToUInt32(data, pos + 8 + 28);
                        if (totalSamples > 0 && totalSamples < 500_000_000) { sampleCount = totalSamples; hasSampleCount = true; }
                    }
                    else if (chunk == "fact" && pos + 8 + 4 <= length)
                    {
                        // In a fact chunk, the first payload u32 is taken as the sample count, as
                        // in standard WAVE files.
                        uint totalSamples = BitConverter.ToUInt32(data, pos + 8);
                        if (totalSamples > 0 && totalSamples < 500_000_000) { sampleCount = totalSamples; hasSampleCount = true; }
                    }

                    pos += 8 + (int)chunkSize;
                    if (pos % 2 == 1) pos++;
                }

                // Duration priority: actual sample count from chunk metadata (vorb/smpl/fact) > data chunk bytes
                if (hasSampleCount && file.SampleRate > 0)
                {
                    // Later sample-count chunks override earlier ones. A fact count of 88,200 at
                    // 44,100 Hz gives 2.0 seconds.
                    file.TotalSamples = sampleCount;
                    file.DurationSeconds = (double)sampleCount / file.SampleRate;
                }
                else if (dataSize > 0 && file.SampleRate > 0)
                {
                    // Uncompressed PCM derives samples from frame size. 16-bit stereo frames are 4
                    // bytes, so 176,400 bytes give 44,100 samples.
                    if (file.Codec == "PCM" && file.Channels > 0 && file.BitsPerSample > 0)
                    {
                        int frameSize = (file.BitsPerSample / 8) * file.Channels;
                        if (frameSize > 0)
                        {
                            long totalSamples = (long)dataSize / frameSize;
                            file.TotalSamples = totalSamples;
                            file.DurationSeconds = (double)totalSamples / file.SampleRate;
                        }
                    }
                    else if (file.ByteRate > 0)
                    {
                        // Without any sample-count chunk, non-PCM data falls back to bytes divided
                        // by byte rate.
                        file.DurationSeconds = (double)dataSize / file.ByteRate;
                        file.TotalSamples = (long)(file.DurationSeconds * file.SampleRate);
                    }
                }
            }
        }

        /// <summary>
        /// Extract a WEM file from any format PCK
        /// </summary>
        public static string ExtractWem(string pckPath, int fileIndex, string outputDir = null)
        {
            // Parses the pack afresh on each call; the overload below takes an existing
            // PckFileInfo instead.
            var info = ParsePck(pckPath);
            return ExtractWem(pckPath, fileIndex, info, outputDir);
        }

        /// <summary>
        /// Extract a WEM file to a specific output file path (caller controls destination
        /// and filename).
        /// </summary>
        public static string ExtractWemToPath(string pckPath, int fileIndex, PckFileInfo info, string outputPath)
        {
            // fileIndex is a position in EmbeddedFiles, not a FileId.
            if (fileIndex < 0 || fileIndex >= info.EmbeddedFiles.Count)
                throw new ArgumentOutOfRangeException(nameof(fileIndex));
            if (string.IsNullOrWhiteSpace(outputPath))
                throw new ArgumentException("Output path required.", nameof(outputPath));

            var dir = Path.GetDirectoryName(outputPath);
            // Creates missing parent folders. A bare file name has no directory part and is
            // written to the current directory.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            var embedded = info.EmbeddedFiles[fileIndex];
            return ExtractWemBytesTo(pckPath, embedded, outputPath);
        }

        /// <summary>
        /// Parses the pack afresh and delegates, so each call reads the whole table again.
        /// </summary>
        public static string ExtractWemToPath(string pckPath, int fileIndex, string outputPath)
        {
            var info = ParsePck(pckPath);
            return ExtractWemToPath(pckPath, fileIndex, info, outputPath);
        }

        /// <summary>
        /// Extract a WEM file from a PCK
        /// </summary>
        public static string ExtractWem(string pckPath, int fileIndex, PckFileInfo info, string outputDir = null)
        {
            if (fileIndex < 0 || fileIndex >= info.EmbeddedFiles.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(fileIndex));
            }

            var embedded = info.EmbeddedFiles[fileIndex];

            if (outputDir == null)
            {
                // With no folder given, output goes to the system temp folder, and a file of the
                // same name there is overwritten.
                outputDir = Path.GetTempPath();
            }

            // Entries of unknown type read their first bytes to pick .wem, .bnk or .ogg.
            string ext = embedded.FileType switch
            {
                EmbeddedFileType.WEM => ".wem",
                EmbeddedFileType.BNK => ".bnk",
                _ => DetectExtension(pckPath, embedded.Offset)
            };

            // The entry name's own extension is dropped, so "Sound_0007.wem" becomes Sound_0007
            // plus the chosen extension.
            string baseName = Path.GetFileNameWithoutExtension(embedded.Name);
            string outputPath = Path.Combine(outputDir, baseName + ext);

            return ExtractWemBytesTo(pckPath, embedded, outputPath);
        }

        private static string ExtractWemBytesTo(string pckPath, PckEmbeddedFile embedded, string outputPath)
        {
            using var fs = new FileStream(pckPath, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read, 65536);
            fs.Seek(embedded.Offset, SeekOrigin.Begin);

            // Reads exactly Size bytes from Offset. If the file ends early, the remaining bytes
            // stay zero and are still written out.
            byte[] data = new byte[embedded.Size];
            int total = 0;
            while (total < data.Length)
            {
                int n = fs.Read(data, total, data.Length - total);
                if (n == 0) break;
                total += n;
            }
            File.WriteAllBytes(outputPath, data);
            return outputPath;
        }

        /// <summary>
        /// Reverses two bytes in place; applying it twice restores the original.
        /// </summary>
        private static void SwapU16(byte[] data, int offset)
        {
            (data[offset], data[offset + 1]) = (data[offset + 1], data[offset]);
        }

        /// <summary>
        /// Reverses four bytes in place, so 01 02 03 04 becomes 04 03 02 01; applying it twice
        /// restores them.
        /// </summary>
        private static void SwapU32(byte[] data, int offset)
        {
            (data[offset], data[offset + 3]) = (data[offset + 3], data[offset]);
            (data[offset + 1], data[offset + 2]) = (data[offset + 2], data[offset + 1]);
        }

        /// <summary>
        /// Validate whether a WEM file's contents are structurally compatible with a legacy
        /// (Xbox 360 / PS3) game whose audio runtime expects RIFX big-endian WEMs.
        ///
        /// Checks:
        ///   1. Container magic is "RIFX" (not "RIFF")
        ///   2. 'fmt ' and 'data' chunks present
        ///   3. For format tag 0xFFFF (Vorbis): scans the fmt chunk + following
        ///      region for the codebook reference markers 0x3ED0 / 0x40B0.
        ///      Their absence suggests the Vorbis bitstream references a codebook
        ///      set the game doesn't have.
        ///
        /// This does NOT decode the Vorbis headers; it is a structural check to run
        /// before injecting a file.
        /// </summary>
        public class LegacyBeWemValidation
        {
            public bool IsRifx;
            public bool HasVorbCodebookRefs;
            public ushort FormatTag;
            /// <summary>
            /// Describes the detected fmt layout; an unrecognised layout is also added as a
            /// warning.
            /// </summary>
            public string FmtLayoutNote;
            public List<string> Warnings = new();
            /// <summary>
            /// Compatibility requires a RIFX container and no warnings, and every failed check
            /// below adds a warning.
            /// </summary>
            public bool LooksCompatible => IsRifx && Warnings.Count == 0;
        }

        public static LegacyBeWemValidation ValidateLegacyBeWem(string wemPath)
        {
            // Returns a result rather than throwing. A read failure, a short file or the wrong
            // container each adds one warning and stops further checks.
            var result = new LegacyBeWemValidation();
            byte[] wem;
            try { wem = File.ReadAllBytes(wemPath); }
            catch (Exception e) { result.Warnings.Add("Could not read file: " + e.Message); return result; }

            if (wem.Length < 12)
            {
                result.Warnings.Add("File too small to contain a valid WEM header.");
                return result;
            }

            result.IsRifx = wem[0] == 'R' && wem[1] == 'I' && wem[2] == 'F' && wem[3] == 'X';
            if (!result.IsRifx)
            {
                if (wem[0] == 'R' && wem[1] == 'I' && wem[2] == 'F' && wem[3] == 'F')
                    result.Warnings.Add("Container is RIFF (little-endian). Legacy 360/PS3 targets require RIFX — needs byte-swap.");
                else
                    result.Warnings.Add("Container magic is not RIFF or RIFX — file is not a recognized WEM.");
                return result;
            }

            // Find fmt and data chunks.
            int cp = 12;
            bool hasFmt = false, hasData = false, hasVorb = false;
            int fmtChunkSize = 0;
            int fmtChunkStart = -1;
            while (cp + 8 <= wem.Length)
            {
                string tag = Encoding.ASCII.GetString(wem, cp, 4);
                // Sizes are read big-endian, since only RIFX files reach this loop. A size with
                // its top bit set becomes negative and stops the walk.
                int chunkSize = (wem[cp + 4] << 24) | (wem[cp + 5] << 16) | (wem[cp + 6] << 8) | wem[cp + 7];
                // A chunk running past the end also stops the walk, so chunks after it are not
                // seen.
                if (chunkSize < 0 || cp + 8 + chunkSize > wem.Length) break;
                if (tag == "fmt ") { hasFmt = true; fmtChunkSize = chunkSize; fmtChunkStart = cp + 8; }
                else if (tag == "vorb") hasVorb = true;
                else if (tag == "data") hasData = true;
                cp += 8 + chunkSize;
                if ((cp & 1) != 0) cp++;
            }

            if (!hasFmt) { result.Warnings.Add("Missing 'fmt ' chunk."); return result; }
            if (!hasData) { result.Warnings.Add("Missing 'data' chunk."); return result; }

            // The tag is the first big-endian u16 of the last fmt chunk the walk saw.
            result.FormatTag = (ushort)((wem[fmtChunkStart] << 8) | wem[fmtChunkStart + 1]);

            if (result.FormatTag == 0xFFFF)
            {
                // The layout is judged from the fmt payload size together with the presence of a
                // vorb chunk. The two accepted shapes are 40 with vorb and 66 without.
                if (fmtChunkSize == 40 && hasVorb)
                    result.FmtLayoutNote = "Vorbis legacy layout: fmt(40) + vorb(52)";
                else if (fmtChunkSize == 66 && !hasVorb)
                    result.FmtLayoutNote = "Vorbis modern layout: fmt(66) w/ inline metadata";
                else
                {
                    result.FmtLayoutNote = $"Vorbis UNRECOGNIZED layout: fmtSize={fmtChunkSize}, vorbChunk={hasVorb}";
                    result.Warnings.Add(result.FmtLayoutNote);
                }

                // Search for the codebook reference markers in a window starting at the
                // fmt payload and reaching 64 bytes past its end.
                bool found3ED0 = false, found40B0 = false;
                // The window runs from the fmt payload start to 64 bytes past its end, clamped so
                // the 4-byte comparison stays inside the file.
                int searchEnd = Math.Min(wem.Length - 4, fmtChunkStart + fmtChunkSize + 64);
                for (int i = fmtChunkStart; i <= searchEnd; i++)
                {
                    // Each marker is matched as 00 00 followed by its two bytes, at any byte
                    // alignment.
                    if (!found3ED0 && wem[i] == 0x00 && wem[i + 1] == 0x00 && wem[i + 2] == 0x3E && wem[i + 3] == 0xD0) found3ED0 = true;
                    if (!found40B0 && wem[i] == 0x00 && wem[i + 1] == 0x00 && wem[i + 2] == 0x40 && wem[i + 3] == 0xB0) found40B0 = true;
                    if (found3ED0 && found40B0) break;
                }

                result.HasVorbCodebookRefs = found3ED0 && found40B0;
                if (!result.HasVorbCodebookRefs)
                    result.Warnings.Add(
                        "Vorbis codebook reference markers (0x3ED0 / 0x40B0) not found in fmt/vorb region. " +
                        "Bitstream likely references a codebook set the SvR 11 runtime doesn't have — won't decode in-game. " +
                        "Use Wwise 2015 with Xbox 360 target to produce compatible Vorbis.");
            }
            else if (result.FormatTag == 0x0001)
            {
                result.FmtLayoutNote = "PCM (native decode path, no codebook issues)";
                // PCM and ADPCM set the flag to true so the markers don't count as missing, and
                // neither adds a warning.
                result.HasVorbCodebookRefs = true;
            }
            else if (result.FormatTag == 0x0002)
            {
                result.FmtLayoutNote = "ADPCM (tag 0x0002) — could be MS-ADPCM or Wwise-custom ADPCM. In-game compatibility not structurally verifiable.";
                result.HasVorbCodebookRefs = true; // ADPCM doesn't need codebooks
            }
            else
            {
                result.FmtLayoutNote = $"Format tag 0x{result.FormatTag:X4} — not recognized for SvR 11 era.";
                result.Warnings.Add(result.FmtLayoutNote);
            }

            return result;
        }

        /// <summary>
        /// Wrap a PCM WAV file (16/24/32-bit) in a RIFX WEM container with big-endian
        /// header fields and byte-swapped (big-endian) sample data.
        ///
        /// Output layout: RIFX(12) + fmt (8 + 16) + data (8 + size).
        /// Returns null when the input is not a readable PCM WAV.
        /// </summary>
        public static byte[] BuildPcmRifxWemFromWav(string wavPath)
        {
            // Returns null instead of throwing when the file cannot be read.
            byte[] wav;
            try { wav = File.ReadAllBytes(wavPath); }
            catch { return null; }
            // A canonical PCM WAV header is 44 bytes, so shorter input is rejected.
            if (wav.Length < 44) return null;
            if (Encoding.ASCII.GetString(wav, 0, 4) != "RIFF") return null;
            if (Encoding.ASCII.GetString(wav, 8, 4) != "WAVE") return null;

            // Locate 'fmt ' and 'data' chunks in the source WAV.
            int cp = 12;
            int fmtStart = -1;
            uint fmtSize = 0;
            int dataStart = -1;
            uint dataChunkSize = 0;
            // The walk stops at the first data chunk. A fmt chunk placed after data is never
            // found, and the method returns null.
            while (cp + 8 <= wav.Length)
            {
                string tag = Encoding.ASCII.GetString(wav, cp, 4);
                uint sz = BitConverter.ToUInt32(wav, cp + 4);
                if (tag == "fmt ") { fmtStart = cp + 8; fmtSize = sz; }
                else if (tag == "data") { dataStart = cp + 8; dataChunkSize = sz; break; }
                cp += 8 + (int)sz;
                if ((cp & 1) != 0) cp++;
            }
            if (fmtStart < 0 || dataStart < 0 || fmtSize < 16) return null;

            // Extract source format fields (standard RIFF PCM WAV layout):
            //   +0: tag (u16)  +2: channels (u16)  +4: sampleRate (u32)  +14: bitsPerSample (u16)
            ushort tagIn = BitConverter.ToUInt16(wav, fmtStart);
            ushort chans = BitConverter.ToUInt16(wav, fmtStart + 2);
            uint rate = BitConverter.ToUInt32(wav, fmtStart + 4);
            ushort bits = BitConverter.ToUInt16(wav, fmtStart + 14);
            // Only format tag 1 is accepted; an extensible or compressed WAV returns null.
            if (tagIn != 0x0001) return null; // not PCM
            if (chans == 0 || rate == 0) return null;
            // 8-bit PCM is rejected, along with any depth other than 16, 24 or 32.
            if (bits != 16 && bits != 24 && bits != 32) return null;

            // Clamp a truncated data chunk to what the file actually holds.
            if (dataStart + (long)dataChunkSize > wav.Length)
                dataChunkSize = (uint)(wav.Length - dataStart);
            // For example, a header claiming 100,000 data bytes with 60,000 left after dataStart
            // is cut to 60,000.
            int dlen = (int)dataChunkSize;

            // Build RIFX output buffer: 12 hdr + fmt (8 + 16) + data (8 + dlen)
            int fmtPayloadSize = 16;
            // The output is 12 + 8 + 16 + 8 + dlen bytes, so 1,000 sample bytes give 1,044.
            int totalSize = 12 + 8 + fmtPayloadSize + 8 + dlen;
            var buf = new byte[totalSize];

            // RIFX header (12 bytes)
            buf[0] = (byte)'R'; buf[1] = (byte)'I'; buf[2] = (byte)'F'; buf[3] = (byte)'X';
            // The RIFX size counts everything after its own 8 bytes; for that example it is 1,036.
            WriteU32Be(buf, 4, (uint)(totalSize - 8));
            buf[8] = (byte)'W'; buf[9] = (byte)'A'; buf[10] = (byte)'V'; buf[11] = (byte)'E';

            // fmt chunk (24 bytes: 8 hdr + 16 payload)
            int p = 12;
            buf[p++] = (byte)'f'; buf[p++] = (byte)'m'; buf[p++] = (byte)'t'; buf[p++] = (byte)' ';
            WriteU32Be(buf, p, (uint)fmtPayloadSize); p += 4; // fmt payload size
            WriteU16Be(buf, p, 1); p += 2;               // tag: PCM
            WriteU16Be(buf, p, chans); p += 2;           // channels
            WriteU32Be(buf, p, rate); p += 4;            // sample rate
            // Byte rate is rate × channels × bytes per sample, so 44,100 × 2 × 2 = 176,400; block
            // align is 4 in that case.
            WriteU32Be(buf, p, rate * chans * (uint)(bits / 8)); p += 4;  // byte rate
            WriteU16Be(buf, p, (ushort)(chans * (bits / 8))); p += 2;  // block align
            WriteU16Be(buf, p, bits); p += 2;            // bits per sample

            // data chunk
            buf[p++] = (byte)'d'; buf[p++] = (byte)'a'; buf[p++] = (byte)'t'; buf[p++] = (byte)'a';
            // The clamped size is written, so the header matches the copied payload even for
            // truncated input.
            WriteU32Be(buf, p, dataChunkSize); p += 4;

            // Copy the samples, swapping each one to big-endian.
            int bytesPerSample = bits / 8;
            // Each sample's bytes are reversed. A trailing partial sample is not copied, so its
            // bytes stay zero in the output.
            if (bytesPerSample == 2)
            {
                for (int i = 0; i + 2 <= dlen; i += 2)
                {
                    buf[p + i] = wav[dataStart + i + 1];
                    buf[p + i + 1] = wav[dataStart + i];
                }
            }
            else if (bytesPerSample == 3)
            {
                // 24-bit samples are reversed as three bytes, so 01 02 03 becomes 03 02 01.
                for (int i = 0; i + 3 <= dlen; i += 3)
                {
                    buf[p + i] = wav[dataStart + i + 2];
                    buf[p + i + 1] = wav[dataStart + i + 1];
                    buf[p + i + 2] = wav[dataStart + i];
                }
            }
            else
            {
                // Reached only for 32-bit input, since other depths were rejected earlier.
                for (int i = 0; i + 4 <= dlen; i += 4)
                {
                    buf[p + i] = wav[dataStart + i + 3];
                    buf[p + i + 1] = wav[dataStart + i + 2];
                    buf[p + i + 2] = wav[dataStart + i + 1];
                    buf[p + i + 3] = wav[dataStart + i];
                }
            }

            return buf;
        }

        /// <summary>
        /// Writes into an existing array at offset, high byte first, so 0x0102 becomes 01 02.
        /// </summary>
        private static void WriteU16Be(byte[] b, int offset, ushort value)
        {
            b[offset] = (byte)(value >> 8);
            b[offset + 1] = (byte)value;
        }

        /// <summary>
        /// Writes into an existing array at offset, highest byte first; the caller must leave four
        /// bytes of room.
        /// </summary>
        private static void WriteU32Be(byte[] b, int offset, uint value)
        {
            b[offset] = (byte)(value >> 24);
            b[offset + 1] = (byte)(value >> 16);
            b[offset + 2] = (byte)(value >> 8);
            b[offset + 3] = (byte)value;
        }

        /// <summary>
        /// Returns the same array when it is already RIFX, null for anything that is not a RIFF
        /// WAVE, and otherwise a converted copy.
        /// </summary>
        public static byte[] ConvertRiffToRifx(byte[] data)
        {
            if (data.Length < 12)
                return null;
            string sig = Encoding.ASCII.GetString(data, 0, 4);
            if (sig == "RIFX") return data;
            if (sig != "RIFF")
                return null;
            if (Encoding.ASCII.GetString(data, 8, 4) != "WAVE")
                return null;

            // Works on a clone, so the caller's array is unchanged.
            byte[] wr = (byte[])data.Clone();
            wr[3] = (byte)'X';
            // Swaps the top-level size; chunk sizes are swapped in the second pass.
            SwapU32(wr, 4);

            // Determine format tag (needed to decide which data chunks need item-level swap)
            ushort tag = 0, ch = 0, blockAlign = 0, bits = 0;
            // The first pass only reads fmt fields while sizes are still little-endian. The data
            // swap then knows the sample layout even if the data chunk comes before fmt.
            int pos = 12;
            while (pos + 8 <= wr.Length)
            {
                string hd = Encoding.ASCII.GetString(wr, pos, 4);
                uint sz = BitConverter.ToUInt32(wr, pos + 4);
                if (hd == "fmt " && sz >= 16 && pos + 8 + 16 <= wr.Length)
                {
                    tag = BitConverter.ToUInt16(wr, pos + 8);
                    ch = BitConverter.ToUInt16(wr, pos + 8 + 2);
                    blockAlign = BitConverter.ToUInt16(wr, pos + 8 + 12);
                    bits = BitConverter.ToUInt16(wr, pos + 8 + 14);
                    break;
                }
                pos += 8 + (int)sz;
                if (pos % 2 != 0) pos++;
            }

            // Byte-swap every chunk header, the fmt fields and the data chunk contents
            // for native RIFX output.
            pos = 12;
            // The second pass reads each size before swapping it, so the walk still advances by
            // the little-endian value.
            while (pos + 8 <= wr.Length)
            {
                string hd = Encoding.ASCII.GetString(wr, pos, 4);
                uint sz = BitConverter.ToUInt32(wr, pos + 4);
                SwapU32(wr, pos + 4);
                int dataStart = pos + 8;
                if (hd == "fmt " && sz >= 16 && dataStart + 16 <= wr.Length)
                {
                    // Swaps the six standard fmt fields, plus cbSize when the chunk holds at least
                    // 18 bytes; any extension bytes after that are left as they are.
                    SwapU16(wr, dataStart);
                    SwapU16(wr, dataStart + 2);
                    SwapU32(wr, dataStart + 4);
                    SwapU32(wr, dataStart + 8);
                    SwapU16(wr, dataStart + 12);
                    SwapU16(wr, dataStart + 14);
                    if (sz >= 18 && dataStart + 18 <= wr.Length)
                        SwapU16(wr, dataStart + 16);
                }
                else if (hd == "data" && sz > 0 && dataStart + sz <= wr.Length)
                {
                    // Data contents are swapped according to the format fields found in the first
                    // pass.
                    SwapDataChunkForBigEndian(wr, dataStart, (int)sz, tag, ch, blockAlign, bits);
                }
                pos = dataStart + (int)sz;
                if (pos % 2 != 0) pos++;
            }
            return wr;
        }

        /// <summary>
        /// Byte-swap data chunk contents for native big-endian RIFX.
        /// Standard WAV data is LE; RIFX requires BE item-level data for platforms
        /// like Xbox 360 and PS3.
        /// </summary>
        private static void SwapDataChunkForBigEndian(byte[] data, int start, int length, ushort formatTag, ushort channels, ushort blockAlign, ushort bitsPerSample)
        {
            // Only PCM and the two ADPCM tags change data bytes; every other tag leaves the chunk
            // untouched.
            switch (formatTag)
            {
                case 0x0001: // PCM: swap each sample independently
                    if (bitsPerSample == 16)
                    {
                        // A trailing odd byte is left unswapped.
                        for (int i = 0; i + 1 < length; i += 2) SwapU16(data, start + i);
                    }
                    else if (bitsPerSample == 24)
                    {
                        // 24-bit samples only need their outer bytes exchanged, since the middle
                        // byte stays in place.
                        for (int i = 0; i + 2 < length; i += 3)
                        { byte t = data[start + i]; data[start + i] = data[start + i + 2]; data[start + i + 2] = t; }
                    }
                    else if (bitsPerSample == 32)
                    {
                        for (int i = 0; i + 3 < length; i += 4) SwapU32(data, start + i);
                    }
                    break;

                case 0x0002: // MS ADPCM: per-block header words are u16 LE, rest is nibble data
                {
                    // A zero block align or channel count skips the swap. Only whole blocks are
                    // processed, so a trailing partial block is left unchanged.
                    if (blockAlign <= 0 || channels == 0) break;
                    // Three 16-bit words per channel follow the per-channel predictor bytes at
                    // each block start; stereo swaps 6 words starting 2 bytes into the block.
                    int coefCount = channels * 3; // 3 u16 header words per channel
                    for (int blk = 0; blk + blockAlign <= length; blk += blockAlign)
                    {
                        int blkStart = start + blk;
                        int pos = blkStart + channels; // skip bPredictor[channels]
                        // Swap header words
                        for (int i = 0; i < coefCount; i++)
                            SwapU16(data, pos + i * 2);
                        // Remaining block data: 4-bit nibbles, compatible both ways
                    }
                    break;
                }

                case 0x0011: // IMA ADPCM: first samples are u16 LE, rest interleaved nibble data
                {
                    if (blockAlign <= 0 || channels == 0) break;
                    for (int blk = 0; blk + blockAlign <= length; blk += blockAlign)
                    {
                        // Only the first 16-bit word of each channel's 4-byte header is swapped;
                        // the rest of the header and the nibble data are left as they are.
                        int blkStart = start + blk;
                        // First sample of each channel's 4-byte block header
                        for (int i = 0; i < channels; i++)
                            SwapU16(data, blkStart + i * 4);
                    }
                    break;
                }

                case 0x0165: // XMA: container format, leave data as-is
                case 0x0166: // XMA2: same
                default:
                    // Vorbis / unknown: chunk header swap alone is sufficient.
                    break;
            }
        }


        /// <summary>
        /// Works in a single pass, because sizes and fmt fields are big-endian on input. Each size
        /// is read big-endian before it is swapped, and the fmt fields are read back after their
        /// swap.
        /// </summary>
        public static byte[] ConvertRifxToRiff(byte[] data)
        {
            if (data.Length < 12)
                return null;
            string sig = Encoding.ASCII.GetString(data, 0, 4);
            // Input that is already RIFF is returned as the same array, not a copy.
            if (sig == "RIFF")
                return data;
            if (sig != "RIFX")
                return null;
            if (Encoding.ASCII.GetString(data, 8, 4) != "WAVE")
                return null;

            byte[] t = (byte[])data.Clone();
            t[3] = (byte)'F';
            SwapU32(t, 4);

            int p = 12;
            ushort tag = 0, ch = 0, blockAlign = 0, bits = 0;
            while (p + 8 <= t.Length)
            {
                string hd = Encoding.ASCII.GetString(t, p, 4);
                uint sz = ((uint)t[p + 4] << 24) | ((uint)t[p + 5] << 16) | ((uint)t[p + 6] << 8) | t[p + 7];
                SwapU32(t, p + 4);

                int dc = p + 8;
                if (hd == "fmt " && sz >= 16 && dc + 16 <= t.Length)
                {
                    SwapU16(t, dc);     // format tag
                    SwapU16(t, dc + 2); // channels
                    SwapU32(t, dc + 4); // sample rate
                    SwapU32(t, dc + 8); // byte rate
                    SwapU16(t, dc + 12); // block align
                    SwapU16(t, dc + 14); // bits per sample
                    if (sz >= 18 && dc + 18 <= t.Length)
                        SwapU16(t, dc + 16);
                    // The fields are read after swapping, so they hold little-endian values. A
                    // data chunk met before fmt is swapped with tag 0, which changes nothing.
                    tag = BitConverter.ToUInt16(t, dc); ch = BitConverter.ToUInt16(t, dc + 2);
                    blockAlign = BitConverter.ToUInt16(t, dc + 12); bits = BitConverter.ToUInt16(t, dc + 14);
                }
                // The data swap is its own inverse, so the RIFX writer's swap turns it back.
                else if (hd == "data" && sz > 0 && dc + sz <= t.Length)
                    SwapDataChunkForBigEndian(t, dc, (int)sz, tag, ch, blockAlign, bits);
                p = dc + (int)sz;
                if (p % 2 != 0) p++;
            }
            return t;
        }

        /// <summary>
        /// Returns the input path unchanged for RIFX files, a new file path on success, and null on
        /// any failure, including non-WAVE input.
        /// </summary>
        public static string ConvertWemToRifx(string inputPath, string outputPath = null)
        {
            try
            {
                var bytes = File.ReadAllBytes(inputPath);
                string _sig = bytes.Length >= 4 ? Encoding.ASCII.GetString(bytes, 0, 4) : "";
                if (_sig == "RIFX") return inputPath;
                var rifx = ConvertRiffToRifx(bytes);
                if (rifx == null) return null;
                if (outputPath == null)
                {
                    // A fresh GUID in the default temp name stops repeated conversions of the same
                    // file from overwriting each other.
                    outputPath = Path.Combine(Path.GetTempPath(),
                        $"sf_rifx_{Guid.NewGuid():N}_{Path.GetFileNameWithoutExtension(inputPath)}.wem");
                }
                File.WriteAllBytes(outputPath, rifx);
                return outputPath;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Detect file type by checking bytes at offset
        /// </summary>
        private static string DetectExtension(string pckPath, long offset)
        {
            // Bytes past the end stay zero after a short read, so such input falls through to
            // ".wem".
            using var fs = new FileStream(pckPath, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite);
            fs.Seek(offset, SeekOrigin.Begin);
            var header = new byte[4];
            fs.Read(header, 0, 4);

            if (header[0] == 0x52 && header[1] == 0x49 && header[2] == 0x46 && (header[3] == 0x46 || header[3] == 0x58))
                return ".wem"; // RIFF (regular) or RIFX (cross-platform WEM)
            if (header[0] == 0x42 && header[1] == 0x4B && header[2] == 0x48 && header[3] == 0x44)
                return ".bnk"; // BKHD
            if (header[0] == 0x4F && header[1] == 0x67 && header[2] == 0x67 && header[3] == 0x53)
                return ".ogg"; // OggS

            return ".wem";
        }

        /// <summary>
        /// Export all WEM files from a PCK (async with progress)
        /// </summary>
        public static async Task<List<string>> ExtractAllAsync(
            string pckPath,
            string outputDir,
            IProgress<int> progress = null,
            System.Threading.CancellationToken ct = default)
        {
            // Parses the pack once, then copies each entry in list order through one shared
            // stream.
            var info = ParsePck(pckPath);
            var extractedFiles = new List<string>();

            Directory.CreateDirectory(outputDir);

            using var fs = new FileStream(pckPath, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite);

            for (int i = 0; i < info.EmbeddedFiles.Count; i++)
            {
                // Cancellation is checked before each entry and also passed to every read and
                // write.
                ct.ThrowIfCancellationRequested();

                var embedded = info.EmbeddedFiles[i];
                // Detect file type properly: BKHD (SoundBank) vs RIFF/WAV
                fs.Seek(embedded.Offset, SeekOrigin.Begin);
                var magic = new byte[4];
                await fs.ReadAsync(magic.AsMemory(0, 4), ct);
                // Only a BKHD signature gives .bnk; everything else, including short reads, is
                // written as .wem.
                string extEx = ".wem"; // default for WAV/WAVE/RIFF
                if (magic[0] == 0x42 && magic[1] == 0x4B && magic[2] == 0x48 && magic[3] == 0x44)
                {
                    extEx = ".bnk"; // BKHD = Wwise SoundBank
                }

                string baseName = Path.GetFileNameWithoutExtension(embedded.Name);
                // Two entries with the same base name write to the same path, and the later one
                // overwrites the earlier.
                string outputPath = Path.Combine(outputDir, baseName + extEx);

                // The buffer size comes from the entry's Size field, so an entry must fit in an
                // int-sized array.
                var data = new byte[(int)embedded.Size];
                fs.Seek(embedded.Offset, SeekOrigin.Begin);
                await fs.ReadAsync(data.AsMemory(0, (int)embedded.Size), ct);

                await File.WriteAllBytesAsync(outputPath, data, ct);
                extractedFiles.Add(outputPath);

                // Progress is the percentage of entries done, so entry 3 of 12 reports 25.
                progress?.Report((int)((i + 1) * 100 / info.EmbeddedFiles.Count));
            }

            return extractedFiles;
        }

        /// <summary>
        /// Replace a WEM file in the PCK using slot-based editing
        /// </summary>
        public static PckReplaceResult ReplaceWem(string pckPath, int fileIndex, string newWemPath, string outputPath = null)
        {
            // Parses afresh, so fileIndex refers to the list as ParsePck builds it now.
            var info = ParsePck(pckPath);
            return ReplaceWemCore(pckPath, info, fileIndex, newWemPath, outputPath);
        }

        /// <summary>Stable replacement keyed on the entry's FileId rather than index.</summary>
        public static PckReplaceResult ReplaceWemByFileId(string pckPath, uint fileId, string newWemPath, string outputPath = null)
        {
            var info = ParsePck(pckPath);
            // When several entries share a FileId, the first one in list order is replaced.
            int realIndex = info.EmbeddedFiles.FindIndex(e => e.FileId == fileId);
            if (realIndex < 0)
            {
                return new PckReplaceResult
                {
                    Success = false,
                    Message = $"FileId {fileId} not found in {Path.GetFileName(pckPath)} ({info.EmbeddedFiles.Count} entries). " +
                              $"Try clearing the index cache in Settings and reloading."
                };
            }
            return ReplaceWemCore(pckPath, info, realIndex, newWemPath, outputPath);
        }

        /// <summary>Read the fmt format tag of a RIFF or RIFX WEM; 0 when no fmt chunk is found.</summary>
        private static ushort ReadFmtTagFromWem(byte[] wem)
        {
            // Files under 22 bytes cannot hold a fmt tag at offset 20, and they return 0.
            if (wem.Length < 22) return 0;
            // Byte order follows the container tag; anything that is not RIFX is read
            // little-endian.
            bool rifx = wem[0] == 'R' && wem[1] == 'I' && wem[2] == 'F' && wem[3] == 'X';
            int off = 12;
            while (off + 8 <= wem.Length)
            {
                if (wem[off] == 'f' && wem[off + 1] == 'm' && wem[off + 2] == 't' && wem[off + 3] == ' ')
                {
                    if (off + 8 + 2 > wem.Length) return 0;
                    return rifx
                        ? BinaryPrimitives.ReadUInt16BigEndian(wem.AsSpan(off + 8, 2))
                        : BinaryPrimitives.ReadUInt16LittleEndian(wem.AsSpan(off + 8, 2));
                }
                uint csize = rifx
                    ? BinaryPrimitives.ReadUInt32BigEndian(wem.AsSpan(off + 4, 4))
                    : BinaryPrimitives.ReadUInt32LittleEndian(wem.AsSpan(off + 4, 4));
                // Skips by each chunk's size plus padding to an even offset, until fmt is found or
                // the data runs out.
                off += 8 + (int)csize;
                if (off % 2 != 0) off++;
            }
            return 0;
        }

        private static PckReplaceResult ReplaceWemCore(string pckPath, PckFileInfo info, int fileIndex, string newWemPath, string outputPath)
        {
            var result = new PckReplaceResult();

            try
            {
                // Scan-mode lists have no table to patch, so replacement is refused before the new
                // file is read.
                if (info.ParseMethod == "Scan")
                {
                    result.Success = false;
                    result.Message = "Cannot replace files in scan-mode parsed PCK. The file format is not fully understood for safe modification.";
                    return result;
                }

                if (fileIndex < 0 || fileIndex >= info.EmbeddedFiles.Count)
                {
                    result.Success = false;
                    result.Message = $"Invalid file index: {fileIndex}. PCK contains {info.EmbeddedFiles.Count} files.";
                    return result;
                }

                // Load new WEM file
                byte[] newWemData = File.ReadAllBytes(newWemPath);

                // Validate new WEM
                string sig = newWemData.Length >= 4
                    ? Encoding.ASCII.GetString(newWemData, 0, 4)
                    : "";
                string ws = newWemData.Length >= 12
                    ? Encoding.ASCII.GetString(newWemData, 8, 4)
                    : "";
                // Accepts RIFF or RIFX with a WAVE tag; the new file's byte order is not compared
                // with the pack's.
                if (newWemData.Length < 12 || (sig != "RIFF" && sig != "RIFX") || ws != "WAVE")
                {
                    result.Success = false;
                    result.Message = "New file is not a valid WEM/WAVE file.";
                    return result;
                }

                var targetFile = info.EmbeddedFiles[fileIndex];
                result.OriginalSize = targetFile.Size;
                result.NewSize = (uint)newWemData.Length;
                result.SlotSize = targetFile.SlotSize;

                if (outputPath == null)
                {
                    // Without an output path the pack is modified in place.
                    outputPath = pckPath;
                }

                // The route depends only on size against SlotSize. A file that fits overwrites its
                // slot; a larger one is appended in big-endian packs, and otherwise the whole pack
                // is rebuilt.
                if (newWemData.Length <= targetFile.SlotSize)
                {
                    result.Method = "In-place replacement";
                    ReplaceInPlace(pckPath, info, fileIndex, newWemData, outputPath);
                }
                else if (info.IsBigEndian)
                {
                    result.Method = "Big-endian append rebuild (legacy PCK)";
                    RebuildPckBigEndianAppend(pckPath, info, fileIndex, newWemData, outputPath);
                }
                else
                {
                    result.Method = "Full rebuild (new file larger than slot)";
                    RebuildPck(pckPath, info, fileIndex, newWemData, outputPath);
                }

                result.Success = true;
                // The message uses the positional index, not the entry's own name.
                result.Message = $"Successfully replaced Sound_{fileIndex:D4} (FileId={targetFile.FileId}) using {result.Method}";
                result.OutputPath = outputPath ?? pckPath;

                // BE PCK: read the injected WEM's fmt tag, auto-patch HIRC to match.
                if (info.IsBigEndian && targetFile.FileId != 0)
                {
                    // Only big-endian packs with a non-zero FileId get this sync, and only for PCM
                    // or Vorbis tags; other tags leave the banks as they were.
                    try
                    {
                        ushort fmtTag = ReadFmtTagFromWem(newWemData);
                        uint pluginId;
                        switch (fmtTag)
                        {
                            case 0x0001: pluginId = 0x00010001; break; // PCM
                            case 0xFFFF: pluginId = 0x00040001; break; // Vorbis
                            default:     pluginId = 0;          break; // unknown/unsupported — leave original
                        }
                        if (pluginId != 0)
                        {
                            // A positive return value is appended to the message as the number of
                            // objects synced; zero adds nothing.
                            int hirctPatched = BnkHircPatcher.PatchPckForWem(result.OutputPath, targetFile.FileId, pluginId);
                            if (hirctPatched > 0)
                                result.Message += $" | HIRC synced: {hirctPatched} Sound object(s) → PluginID 0x{pluginId:X8}";
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure here keeps Success true, because the audio was already
                        // written.
                        result.Message += " | HIRC patch failed (non-fatal): " + ex.Message;
                    }
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = $"Error: {ex.Message}";
            }

            return result;
        }

        /// <summary>
        /// Replace WEM in-place (no rebuild needed)
        /// </summary>
        private static void ReplaceInPlace(string pckPath, PckFileInfo info, int fileIndex, byte[] newWemData, string outputPath)
        {
            // The size field and the data are patched in place. Block offset and FileId stay the
            // same, since the data goes back to the same slot.
            var targetFile = info.EmbeddedFiles[fileIndex];

            // Copy file if writing to different location
            if (!string.IsNullOrEmpty(outputPath) && outputPath != pckPath)
            {
                // Copies the whole pack first and edits the copy, so the source stays unchanged
                // when an output path is given.
                File.Copy(pckPath, outputPath, true);
                pckPath = outputPath;
            }

            using var fs = new FileStream(pckPath, FileMode.Open, FileAccess.ReadWrite);
            using var writer = new BinaryWriter(fs);

            // Update size in entry table
            if (info.EntryTableOffset > 0)
            {
                // HeaderEntryOffset is used when set. The fallback assumes 20-byte records
                // starting at EntryTableOffset.
                long entryStart = targetFile.HeaderEntryOffset > 0
                    ? targetFile.HeaderEntryOffset
                    : info.EntryTableOffset + (fileIndex * ENTRY_SIZE_V2);

                // The size field sits at +8, or at +12 in 24-byte big-endian entries.
                int sizeDelta = info.IsBigEndian
                    ? (info.BeEntrySize == 24 ? 12 : 8)
                    : 8;
                // The new length goes into the record in the pack's own byte order.
                fs.Seek(entryStart + sizeDelta, SeekOrigin.Begin);
                WriteU32(writer, (uint)newWemData.Length, info.IsBigEndian);
            }

            // Write new data
            fs.Seek(targetFile.Offset, SeekOrigin.Begin);
            // The new data starts at the old offset, so no other record needs changing.
            writer.Write(newWemData);

            // Zero remaining slot space
            long padding = targetFile.SlotSize - newWemData.Length;
            if (padding > 0)
            {
                // The rest of the slot is zeroed, so no old audio remains after the new file; a
                // 5,000-byte file in a 6,144-byte slot gets 1,144 zero bytes.
                writer.Write(new byte[padding]);
            }
        }

        /// <summary>
        /// Rebuild PCK with new file sizes (for larger files)
        /// </summary>
        private static void RebuildPck(string pckPath, PckFileInfo info, int fileIndex, byte[] newWemData, string outputPath)
        {
            // Every entry is laid out again from the first entry's offset in list order, and each
            // record's block size, size and block offset are rewritten to match.
            if (outputPath == null) outputPath = pckPath;
            // DIDX records are [id][offset from the DATA payload][size], not the five fields written
            // below, and the bank's chunks after its data would be lost.
            if (info.ParseMethod == "DIDX")
                throw new InvalidDataException("A full rebuild can't rewrite a bank's DIDX records; the new file must fit the slot.");

            // Writes to outputPath + ".tmp" and swaps it in at the end.
            string tempPath = outputPath + ".tmp";

            using (var inputFs = new FileStream(pckPath, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite))
            using (var outputFs = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
            using (var inputReader = new BinaryReader(inputFs))
            using (var outputWriter = new BinaryWriter(outputFs))
            {
                // Data starts at the first entry's offset.
                long dataMvStart = info.EmbeddedFiles[0].Offset;
                // The first entry in list order also sets the layout's block size; entries without
                // one use it too.
                uint blockSize = (uint)(info.EmbeddedFiles[0].BlockSize > 0
                    ? info.EmbeddedFiles[0].BlockSize
                    : DEFAULT_BLOCK_SIZE);

                // Copy header [0, dataMvStart) verbatim.
                byte[] headerData = inputReader.ReadBytes((int)dataMvStart);
                // The header is copied unchanged, records included; only the record fields
                // rewritten below change.
                outputWriter.Write(headerData);

                // Compute new slot placements.
                var newLayout = new List<(PckEmbeddedFile entry, int originalIndex)>();
                long currentPos = dataMvStart;
                for (int i = 0; i < info.EmbeddedFiles.Count; i++)
                {
                    var original = info.EmbeddedFiles[i];
                    var entry = new PckEmbeddedFile
                    {
                        Index = i,
                        FileId = original.FileId,
                        BlockSize = original.BlockSize > 0 ? original.BlockSize : blockSize,
                        FolderId = original.FolderId,
                        Offset = currentPos,
                        BlockOffset = blockSize > 0 ? (uint)((currentPos) / blockSize) : 0,
                        HeaderEntryOffset = original.HeaderEntryOffset
                    };
                    entry.Size = (i == fileIndex) ? (uint)newWemData.Length : original.Size;
                    // Each slot is the size rounded up to the block size. 5,000 bytes in
                    // 2,048-byte blocks take 6,144, so the next entry starts 6,144 bytes later.
                    uint paddedSize = ((entry.Size + blockSize - 1) / blockSize) * blockSize;
                    entry.SlotSize = paddedSize;
                    currentPos += paddedSize;
                    newLayout.Add((entry, i));
                }

                // Rewrite every entry record's 5-field payload at its stored offset.
                foreach (var (entry, _) in newLayout)
                {
                    long entryOffset = entry.HeaderEntryOffset;
                    // Records without a stored position are not rewritten, although their data
                    // still moves.
                    if (entryOffset > 0)
                    {
                        // These writes overwrite the header copy already in the output, which is
                        // why the header has to be written first.
                        outputFs.Seek(entryOffset, SeekOrigin.Begin);
                        WriteU32(outputWriter, entry.FileId, info.IsBigEndian);
                        WriteU32(outputWriter, entry.BlockSize, info.IsBigEndian);
                        if (info.IsBigEndian && info.BeEntrySize == 24)
                            WriteU32(outputWriter, 0u, true);
                        WriteU32(outputWriter, entry.Size, info.IsBigEndian);
                        WriteU32(outputWriter, entry.BlockOffset, info.IsBigEndian);
                        WriteU32(outputWriter, entry.FolderId, info.IsBigEndian);
                    }
                }

                // Write data slots, padding at the new slot positions.
                foreach (var (entry, originalIndex) in newLayout)
                {
                    byte[] fileData;
                    // Other entries are read from their old offsets, so list order may differ from
                    // file order without mixing up data.
                    if (originalIndex == fileIndex)
                    {
                        fileData = newWemData;
                    }
                    else
                    {
                        var original = info.EmbeddedFiles[originalIndex];
                        inputFs.Seek(original.Offset, SeekOrigin.Begin);
                        fileData = inputReader.ReadBytes((int)original.Size);
                    }

                    // Every slot, the replacement included, is written at its newly computed
                    // offset.
                    outputFs.Seek(entry.Offset, SeekOrigin.Begin);
                    outputWriter.Write(fileData);

                    long padding = entry.SlotSize - fileData.Length;
                    if (padding > 0)
                        outputWriter.Write(new byte[padding]);
                }
            }

            // Replace original with rebuilt file
            ReplaceFileAtomicStatic(tempPath, outputPath, pckPath);
        }

        /// <summary>
        /// Big-endian legacy PCK rebuild: appends the new WEM at a block-aligned position
        /// at the end of the file and writes the new size and block offset into the
        /// target's entry. All other data stays where it is.
        /// </summary>
        private static void RebuildPckBigEndianAppend(string pckPath, PckFileInfo info, int fileIndex, byte[] newWemData, string outputPath)
        {
            // A zero block size is taken as 2048, the same default the big-endian parser uses.
            var target = info.EmbeddedFiles[fileIndex];
            uint blockSize = (uint)(target.BlockSize > 0 ? target.BlockSize : 2048);

            string tempPath = outputPath + ".tmp";
            // The whole pack is copied to the temp file first; only its tail and one record
            // change.
            File.Copy(pckPath, tempPath, true);

            try
            {
                using (var fs = new FileStream(tempPath, FileMode.Open, FileAccess.ReadWrite))
                using (var writer = new BinaryWriter(fs))
                {
                    // Pad the file tail to a block_size boundary, then write the new WEM
                    // there so its block offset is exact.
                    long origLen = fs.Length;
                    long aligned = (origLen + (long)blockSize - 1) / (long)blockSize;
                    // A 10,000-byte file with 2,048-byte blocks gives block 5 and a new slot at
                    // 10,240, so 240 zero bytes fill the gap.
                    long newSlotStart = aligned * (long)blockSize;
                    if (newSlotStart > origLen)
                    {
                        fs.Seek(0, SeekOrigin.End);
                        // Zeros are written in chunks of at most 8 KB.
                        byte[] zeroChunk = new byte[Math.Min(newSlotStart - origLen, 8192)];
                        long remain = newSlotStart - origLen;
                        while (remain > 0)
                        {
                            int n = (int)Math.Min(zeroChunk.Length, remain);
                            fs.Write(zeroChunk, 0, n);
                            remain -= n;
                        }
                    }

                    fs.Seek(newSlotStart, SeekOrigin.Begin);
                    writer.Write(newWemData);

                    // The appended file is padded out to a whole block as well.
                    long padTail = ((newWemData.Length + (long)blockSize - 1) / (long)blockSize) * (long)blockSize - newWemData.Length;
                    if (padTail > 0)
                    {
                        var zeroTail = new byte[padTail];
                        writer.Write(zeroTail);
                    }

                    int sizeOffsetInEntry = info.BeEntrySize == 24 ? 12 : 8;
                    // Size and block offset sit at +8 and +12 in 20-byte records, and at +12 and
                    // +16 in 24-byte ones.
                    int offsetOffsetInEntry = info.BeEntrySize == 24 ? 16 : 12;

                    // This is checked after the data is written, so a failure here leaves only the
                    // temp file, which the catch below deletes.
                    if (target.HeaderEntryOffset <= 0)
                        throw new InvalidDataException("Big-endian rebuild requires HeaderEntryOffset on the target entry; parse did not populate it.");

                    fs.Seek(target.HeaderEntryOffset + sizeOffsetInEntry, SeekOrigin.Begin);
                    WriteU32(writer, (uint)newWemData.Length, true);

                    fs.Seek(target.HeaderEntryOffset + offsetOffsetInEntry, SeekOrigin.Begin);
                    // The record stores the block index rather than the byte offset, so 5 for
                    // 10,240. The old slot's bytes stay in the file unused.
                    WriteU32(writer, (uint)aligned, true);

                    writer.Flush();
                }
                ReplaceFileAtomicStatic(tempPath, outputPath, pckPath);
            }
            catch
            {
                // Removes the temp file and rethrows, so ReplaceWemCore reports the error.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Replaces the original PCK with the rebuild temp file. When output is a
        /// fresh path, the temp is just moved into place. When writing in-place,
        /// File.Replace is tried first; if that is unsupported or fails with an I/O
        /// error, the original is moved to a ".pre-swap-backup" sibling, the temp is
        /// moved in and the backup deleted — restoring the original if the move fails.
        /// </summary>
        private static void ReplaceFileAtomicStatic(string tempPath, string outputPath, string originalPath)
        {
            // When the output differs from the original, an existing output file is deleted and
            // the temp file moved there; the original is left alone.
            if (outputPath != originalPath)
            {
                if (File.Exists(outputPath)) File.Delete(outputPath);
                File.Move(tempPath, outputPath);
                return;
            }

            // In-place path: use File.Replace for atomic swap with backup, which handles
            // locked-target + concurrent-reader scenarios better than File.Delete+Move.
            var backup = outputPath + ".replace-backup";
            try
            {
                // A stale backup from an earlier run is removed first, and any error doing so is
                // ignored.
                if (File.Exists(backup)) File.Delete(backup);
            }
            catch { }
            try
            {
                // File.Replace swaps the temp file into place and keeps the old file as a backup,
                // which is deleted once the swap succeeds.
                File.Replace(tempPath, outputPath, backup, ignoreMetadataErrors: true);
                try { if (File.Exists(backup)) File.Delete(backup); } catch { }
                return;
            }
            catch (PlatformNotSupportedException)
            {
                // File.Replace unsupported — fall through to manual swap.
            }
            catch (IOException)
            {
                // File in use etc. — fall through to manual swap.
            }

            // Fallback swap
            var pkgBackup = outputPath + ".pre-swap-backup";
            try { if (File.Exists(pkgBackup)) File.Delete(pkgBackup); } catch { }
            // Manual fallback: the original is moved aside, the temp file moved in, then the aside
            // copy removed.
            File.Move(outputPath, pkgBackup);
            try
            {
                File.Move(tempPath, outputPath);
                try { File.Delete(pkgBackup); } catch { }
            }
            catch
            {
                // Try to restore the original from backup before rethrowing.
                try { File.Move(pkgBackup, outputPath); } catch { }
                // Rethrows after the restore attempt. If the restore also failed, the original
                // remains at the .pre-swap-backup path.
                throw;
            }
        }

        /// <summary>Temp directory for caching extracted WEMs, namespaced per-PCK.</summary>
        public static string GetTempExtractionDir(string pckPath)
        {
            // Builds <temp>/SoundFactory/pck_<hash in 8 hex digits>; the folder itself is not
            // created here.
            var hash = pckPath.GetHashCode().ToString("X8");
            return Path.Combine(Path.GetTempPath(), "SoundFactory", "pck_" + hash);
        }

        /// <summary>
        /// Preview replacement without modifying files
        /// </summary>
        public static PckReplacePreview PreviewReplacement(string pckPath, int fileIndex, string newWemPath)
        {
            // Parses afresh and only inspects sizes; the pack and the new file are not modified.
            var info = ParsePck(pckPath);
            return PreviewReplacementCore(info, fileIndex, newWemPath);
        }

        /// <summary>FileId-keyed preview. Same rationale as ReplaceWemByFileId.</summary>
        public static PckReplacePreview PreviewReplacementByFileId(string pckPath, uint fileId, string newWemPath)
        {
            var info = ParsePck(pckPath);
            // Finds the first entry with that FileId, the same lookup ReplaceWemByFileId uses.
            int realIndex = info.EmbeddedFiles.FindIndex(e => e.FileId == fileId);
            if (realIndex < 0)
            {
                return new PckReplacePreview
                {
                    IsValid = false,
                    Message = $"FileId {fileId} not found in {Path.GetFileName(pckPath)}. Try clearing the index cache in Settings and reloading."
                };
            }
            return PreviewReplacementCore(info, realIndex, newWemPath);
        }

        private static PckReplacePreview PreviewReplacementCore(PckFileInfo info, int fileIndex, string newWemPath)
        {
            var preview = new PckReplacePreview();

            try
            {
                // Repeats the first checks of ReplaceWemCore but compares only the file length
                // with SlotSize; the new file's contents are not read or validated.
                if (info.ParseMethod == "Scan")
                {
                    preview.IsValid = false;
                    preview.Message = "Cannot replace files in scan-mode parsed PCK";
                    return preview;
                }

                if (fileIndex < 0 || fileIndex >= info.EmbeddedFiles.Count)
                {
                    preview.IsValid = false;
                    preview.Message = $"Invalid file index: {fileIndex}";
                    return preview;
                }

                // FileInfo.Length throws for a missing file, and the catch turns that into an
                // invalid preview.
                var newFile = new FileInfo(newWemPath);
                var target = info.EmbeddedFiles[fileIndex];

                preview.IsValid = true;
                preview.TargetIndex = fileIndex;
                preview.TargetName = target.Name;
                preview.OriginalSize = target.Size;
                preview.NewSize = (uint)newFile.Length;
                preview.SlotSize = target.SlotSize;
                preview.FitsInSlot = newFile.Length <= target.SlotSize;
                preview.RequiresRebuild = !preview.FitsInSlot;
                preview.Message = preview.FitsInSlot
                    ? "New file fits in existing slot - quick in-place replacement"
                    : "New file is larger than slot - full PCK rebuild required";
            }
            catch (Exception ex)
            {
                preview.IsValid = false;
                preview.Message = ex.Message;
            }

            return preview;
        }

        // Slot insertion: adds entries to the entry table and appends the new data.
        // Only works if the padding between the entry table and the first data block is large enough.
        public static PckAddSlotsResult AddNewSlots(string pckPath, List<string> wemFiles, string outputPath, IProgress<int> progress = null)
        {
            // Every failure is reported through the result; exceptions are caught and turned into
            // a message.
            var result = new PckAddSlotsResult();

            try
            {
                var info = ParsePck(pckPath);

                if (info.ParseMethod == "Scan")
                {
                    result.Success = false;
                    result.Message = "Cannot add slots to scan-mode parsed PCK";
                    return result;
                }

                // The rows below are written as one little-endian table of 20-byte records. A
                // big-endian pack, or one whose records stand elsewhere (several v1 sections, DIDX,
                // other record sizes), would come out unreadable.
                if (info.IsBigEndian || info.EmbeddedFiles.Any(f => f.HeaderEntryOffset != info.EntryTableOffset + (long)f.Index * ENTRY_SIZE_V2))
                {
                    result.Success = false;
                    result.Message = "Cannot add slots to a big-endian PCK or one without a single 20-byte entry table";
                    return result;
                }

                // The count before any additions; it is reported back alongside the new count.
                result.OriginalCount = info.EmbeddedFiles.Count;

                if (wemFiles.Count == 0)
                {
                    result.Success = false;
                    result.Message = "No WEM files provided.";
                    return result;
                }

                // Validate all WEM files
                foreach (var wemPath in wemFiles)
                {
                    if (!File.Exists(wemPath))
                    {
                        result.Success = false;
                        result.Message = $"File not found: {wemPath}";
                        return result;
                    }
                    // Only the first 12 bytes of each file are checked. A shorter file leaves
                    // zeros behind and fails the tag test.
                    var bytes = new byte[12];
                    using (var f = File.OpenRead(wemPath))
                        f.Read(bytes, 0, 12);
                    string riffTag = Encoding.ASCII.GetString(bytes, 0, 4);
                    if ((riffTag != "RIFF" && riffTag != "RIFX") || Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE")
                    {
                        result.Success = false;
                        result.Message = $"Not a valid WEM file: {Path.GetFileName(wemPath)}";
                        return result;
                    }
                }

                // New IDs continue from the first entry's FileId plus the entry count, so a first
                // id of 1000 with 50 entries gives new ids 1050, 1051 and so on.
                uint existingMax = info.EmbeddedFiles.Count > 0 ? info.EmbeddedFiles[0].FileId : CustomMusicPckService.FILEID_BASE;
                uint newFileId = (uint)(existingMax + info.EmbeddedFiles.Count); // sequential IDs: first entry's ID plus the entry count
                uint blockSize = (uint)(info.EmbeddedFiles.Count > 0 && info.EmbeddedFiles[0].BlockSize > 0 ? info.EmbeddedFiles[0].BlockSize : DEFAULT_BLOCK_SIZE);

                // Calculate where the existing data ends (end of the last slot)
                long firstDataOffset = 0;
                // firstDataOffset ends up as the largest Offset + SlotSize over all entries, which
                // is where new data can start.
                foreach (var f in info.EmbeddedFiles)
                {
                    long end = f.Offset + f.SlotSize;
                    if (end > firstDataOffset) firstDataOffset = end;
                }
                // Align to block size
                long alignedDataOffset = ((firstDataOffset + blockSize - 1) / blockSize) * blockSize;

                // Each new entry needs: file_id(4) + blockSize(4) + size(4) + blockOffset(4) + folderId(4) = 20 bytes
                int newEntryCount = wemFiles.Count;

                // Build the new PCK with extended entry table
                using (var inputFs = new FileStream(pckPath, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite))
                using (var outputFs = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
                using (var inputReader = new BinaryReader(inputFs))
                using (var outputWriter = new BinaryWriter(outputFs))
                {
                    // 1. Copy header up to entry table
                    byte[] headerData = inputReader.ReadBytes((int)info.EntryTableOffset);
                    // Update the file count, the little-endian int just before the entry table
                    int newFileCount = info.EmbeddedFiles.Count + newEntryCount;
                    // Overwrites the 4-byte count just before the table in the copied header; 50
                    // entries plus 3 new gives 53.
                    System.BitConverter.TryWriteBytes(headerData.AsSpan((int)info.EntryTableOffset - 4), newFileCount);
                    // Version 1 also sizes the header (offset 4) and the stream table (offset 20).
                    if (info.Version == 1)
                        foreach (int at in new[] { 4, 20 })
                            System.BitConverter.TryWriteBytes(headerData.AsSpan(at), System.BitConverter.ToUInt32(headerData, at) + (uint)(newEntryCount * ENTRY_SIZE_V2));
                    // For version 1, the header fields at offsets 4 and 20 were each grown by 20
                    // bytes per new entry before this write.
                    outputWriter.Write(headerData);

                    // 2. Copy existing entries
                    foreach (var f in info.EmbeddedFiles)
                    {
                        // Records are written from the parsed entries in list order,
                        // little-endian, 20 bytes each.
                        outputWriter.Write(f.FileId);
                        outputWriter.Write(f.BlockSize);
                        outputWriter.Write(f.Size);
                        outputWriter.Write(f.BlockOffset);
                        outputWriter.Write(f.FolderId);
                    }

                    // 3. Append new entries at the end
                    var newEntries = new List<(uint fileId, uint size, long offset)>();
                    // New data starts at the block-aligned end of the existing data.
                    long currentOffset = alignedDataOffset;

                    for (int i = 0; i < wemFiles.Count; i++)
                    {
                        var wemInfo = new FileInfo(wemFiles[i]);
                        uint fileSize = (uint)wemInfo.Length;
                        uint fileId = newFileId + (uint)i;

                        newEntries.Add((fileId, fileSize, currentOffset));

                        outputWriter.Write(fileId);
                        outputWriter.Write(blockSize);
                        outputWriter.Write(fileSize);
                        // The record stores the block index, so offset 0x10000 with 4096-byte
                        // blocks gives 16.
                        outputWriter.Write((uint)(currentOffset / blockSize));
                        outputWriter.Write((uint)0); // folderId = 0

                        // Calculate padded size for next offset
                        uint paddedSize = ((fileSize + blockSize - 1) / blockSize) * blockSize;
                        currentOffset += paddedSize;

                        result.NewFileIds.Add(fileId);

                        // The first 30% of progress covers writing records.
                        progress?.Report((i + 1) * 30 / wemFiles.Count);
                    }

                    // 4. Pad up to where the original data began
                    long tableEnd = EntryTableEnd(info, newFileCount);
                    // The first list entry's offset is taken as the start of the existing data.
                    long firstDataOriginalOffset = info.EmbeddedFiles.Count > 0 ? info.EmbeddedFiles[0].Offset : 32768;
                    // If the grown table would reach past that start, there is no room; the partly
                    // written output is closed and deleted.
                    if (tableEnd > firstDataOriginalOffset)
                    {
                        result.Success = false;
                        result.Message = $"Adding {wemFiles.Count} files would overflow entry table.";
                        outputFs.Close();
                        File.Delete(outputPath);
                        return result;
                    }
                    long newOutPos = outputFs.Position;
                    // Zero-fills from the end of the new records up to the old data start, so
                    // existing data keeps its offsets and no old record's block offset changes.
                    long headerPadBytes = firstDataOriginalOffset - newOutPos;
                    if (headerPadBytes > 0)
                        outputWriter.Write(new byte[headerPadBytes]);

                    // 5. Copy the existing data
                    inputFs.Seek(firstDataOriginalOffset, SeekOrigin.Begin);
                    // Copies from the old data start to the end of the last slot; any bytes past
                    // that in the source are dropped.
                    long remainingBytes = firstDataOffset - firstDataOriginalOffset;
                    byte[] buffer = new byte[65536];
                    long bytesCopied = 0;
                    while (bytesCopied < remainingBytes)
                    {
                        int toRead = (int)Math.Min(buffer.Length, remainingBytes - bytesCopied);
                        int read = inputFs.Read(buffer, 0, toRead);
                        if (read == 0) break;
                        outputFs.Write(buffer, 0, read);
                        bytesCopied += read;
                        // This phase reports 30 to 70 percent.
                        progress?.Report(30 + (int)(bytesCopied * 40 / remainingBytes));
                    }

                    // 6. Pad to alignment
                    long currentPos = outputFs.Position;
                    // Pads up to the aligned start computed earlier, which matches the block
                    // offsets already written into the new records.
                    if (currentPos < alignedDataOffset)
                    {
                        outputWriter.Write(new byte[alignedDataOffset - currentPos]);
                    }

                    // 7. Write new WEM data at the new offsets
                    for (int i = 0; i < wemFiles.Count; i++)
                    {
                        byte[] wemData = File.ReadAllBytes(wemFiles[i]);
                        var entry = newEntries[i];

                        // Seek to the exact position for this entry
                        outputFs.Seek(entry.offset, SeekOrigin.Begin);
                        outputWriter.Write(wemData);

                        // Pad to block boundary (data must be block-aligned)
                        uint paddedEntrySize = ((entry.size + blockSize - 1) / blockSize) * blockSize;
                        uint padding = (paddedEntrySize - entry.size);
                        if (padding > 0)
                            outputWriter.Write(new byte[padding]);

                        // The last phase reports 70 to 100 percent.
                        progress?.Report(70 + (i + 1) * 30 / wemFiles.Count);
                    }
                }

                result.Success = true;
                result.NewCount = info.EmbeddedFiles.Count + newEntryCount;
                result.AddedCount = wemFiles.Count;
                result.OutputPath = outputPath;
                result.Message = $"Added {wemFiles.Count} new slot(s). Total: {result.NewCount} slots.";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = $"Error: {ex.Message}";
            }

            return result;
        }

        /// <summary>Where a table of <paramref name="entryCount"/> entries ends; version 1 keeps a
        /// 4-byte externals count (zero) after it.</summary>
        private static long EntryTableEnd(PckFileInfo info, int entryCount) =>
            info.EntryTableOffset + (long)entryCount * ENTRY_SIZE_V2 + (info.Version == 1 ? 4 : 0);

        /// <summary>
        /// Get available space in header for adding new slots
        /// </summary>
        public static int GetAvailableSlotSpace(string pckPath)
        {
            // Parses the pack on each call. Returns 0 when no entries were found or the list has
            // no table, as in scan mode.
            var info = ParsePck(pckPath);
            if (info.EmbeddedFiles.Count == 0 || info.EntryTableOffset == 0)
                return 0;

            long currentTableEnd = EntryTableEnd(info, info.EmbeddedFiles.Count);
            long firstDataOffset = info.EmbeddedFiles[0].Offset;
            // Free room is the gap between the table end and the first entry's data, in 20-byte
            // units; 0x800 − 0x6A4 = 348 bytes gives 17.
            return (int)((firstDataOffset - currentTableEnd) / ENTRY_SIZE_V2);
        }
    }
}
