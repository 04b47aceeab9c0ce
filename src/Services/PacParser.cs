using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace SoundFactory.Services
{
    /// <summary>
    /// PAC bundle parser.
    /// Extracts wrestler bank references from SHDC/SMCG sub-archives inside PAC files.
    /// </summary>
    public class PacParser
    {
        /// <summary>
        /// A wrestler bank reference found inside a PAC file.
        /// </summary>
        public class WrestlerBankEntry
        {
            public string BankName { get; set; } = string.Empty;      // e.g., "ch_cody_rhodes.bnk"
            public string DisplayName { get; set; } = string.Empty;   // e.g., "Cody Rhodes"
            public int OrderIndex { get; set; }                        // Order of discovery within the sub-bank
        }

        // ch_<wrestler_slug>.bnk
        private static readonly Regex ChBankPattern =
            new Regex(@"ch_([a-z0-9_]+)\.bnk", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Check whether a file starts with the "SHDC" magic.
        /// </summary>
        public static bool IsPacFile(string filePath)
        {
            // Any I/O error, or a file under 4 bytes, counts as not a PAC.
            try
            {
                using var fs = File.OpenRead(filePath);
                Span<byte> magic = stackalloc byte[4];
                if (fs.Read(magic) < 4) return false;
                return magic[0] == (byte)'S' && magic[1] == (byte)'H'
                    && magic[2] == (byte)'D' && magic[3] == (byte)'C';
            }
            catch { return false; }
        }

        /// <summary>
        /// Check if data at offset is SHDC header.
        /// </summary>
        public static bool IsShdc(byte[] data)
        {
            if (data.Length < 4) return false;
            return data[0] == (byte)'S' && data[1] == (byte)'H' && data[2] == (byte)'D' && data[3] == (byte)'C';
        }

        /// <summary>
        /// Extract all wrestler bank entries from a PAC file.
        /// Recursively navigates SHDC → SMCG → asset names → ch_*.bnk references.
        /// </summary>
        public static List<WrestlerBankEntry> ExtractWrestlerBanks(byte[] data)
        {
            var banks = new List<WrestlerBankEntry>();
            try
            {
                // Depth 4 allows the top-level SHDC plus at most three nested SHDC levels. Deeper
                // ones are ignored.
                ExtractWrestlerBanksRecursive(data, banks, 4);
            }
            catch (Exception)
            {
                // Silently ignore parsing errors — platform-specific formats may vary
            }
            // After a parse error, returns whatever banks were collected before it.
            return banks;
        }

        /// <summary>
        /// Convenience method to extract banks directly from a PAC file path.
        /// </summary>
        public static List<WrestlerBankEntry> ExtractWrestlerBanksFromFile(string filePath)
        {
            try
            {
                var data = File.ReadAllBytes(filePath);
                return ExtractWrestlerBanks(data);
            }
            catch (Exception)
            {
                return new List<WrestlerBankEntry>();
            }
        }

        /// <summary>
        /// Recursively walk SHDC/SMCG structures to find all ch_*.bnk references.
        /// </summary>
        private static void ExtractWrestlerBanksRecursive(byte[] data, List<WrestlerBankEntry> banks, int maxDepth)
        {
            // Too-short or non-SHDC data, or reaching the depth limit, ends this branch without
            // error.
            if (maxDepth <= 0 || data.Length < 32) return;
            if (!IsShdc(data)) return;

            List<ShdcEntry> entries;
            try
            {
                entries = ExtractShdcEntries(data);
            }
            catch (Exception)
            {
                return;
            }

            foreach (var entry in entries)
            {
                if (entry.Data.Length < 4) continue;

                try
                {
                    // Check for SMCG magic
                    if (entry.Data[0] == (byte)'S' && entry.Data[1] == (byte)'M'
                        && entry.Data[2] == (byte)'C' && entry.Data[3] == (byte)'G')
                    {
                        var smcgBanks = ExtractSmcgBanks(entry.Data);
                        foreach (var bank in smcgBanks)
                        {
                            // Dedupe across sub-banks uses an exact, case-sensitive name and a
                            // linear scan. Within one SMCG it is case-insensitive.
                            if (!banks.Exists(b => b.BankName == bank.BankName))
                            {
                                banks.Add(bank);
                            }
                        }
                    }

                    // Recurse into nested SHDC
                    if (IsShdc(entry.Data))
                    {
                        // SMCG and SHDC magics differ, so an entry is handled by at most one of
                        // these branches.
                        ExtractWrestlerBanksRecursive(entry.Data, banks, maxDepth - 1);
                    }
                }
                catch (Exception)
                {
                    // Skip individual entry errors
                }
            }
        }

        /// <summary>
        /// Parse SHDC directory structure.
        /// SHDC header:
        ///   [0x00] magic "SHDC"
        ///   [0x1C] entry_table_offset (absolute)
        ///   [0x20] fallback byte size of the entries region
        /// At entry_table_offset + 4: end offset of the entry table.
        /// Entry directory (16 bytes per entry):
        ///   [4] id
        ///   [4] absolute_data_offset
        ///   [4] size
        ///   [4] extra/flags
        /// </summary>
        private static List<ShdcEntry> ExtractShdcEntries(byte[] data)
        {
            var result = new List<ShdcEntry>();
            if (data.Length < 64) return result;
            if (!IsShdc(data)) return result;

            int tableOffset = ReadInt32Safe(data, 0x1C);
            // The table must start inside the file with room for at least one 16-byte entry.
            if (tableOffset <= 0 || tableOffset + 16 > data.Length) return result;

            // End offset of the entry table.
            uint entriesSize = ReadUInt32Safe(data, tableOffset + 4);

            // The end offset is used only when it lies after the table start and within the file,
            // e.g. a table at 0x100 ending at 0x200 gives 16 entries.
            int entryCount;
            if (entriesSize > (uint)tableOffset && entriesSize <= (uint)data.Length)
            {
                // The table spans from tableOffset to entriesSize
                entryCount = (int)((entriesSize - (uint)tableOffset) / 16);
            }
            else
            {
                // Fallback: header field at 0x20 as byte count of entries region
                int altCount = ReadInt32Safe(data, 0x20);
                // The fallback reads 0x20 as a byte count. It must be positive and below the file
                // length, or there are no entries.
                entryCount = altCount > 0 && altCount < data.Length ? altCount / 16 : 0;
            }

            // Counts over 10000 are treated as a bad header and nothing is read.
            if (entryCount <= 0 || entryCount > 10000) return result;

            int entryAddr = tableOffset;
            // The loop also stops at the file end, so a count larger than the remaining bytes is
            // cut short.
            for (int i = 0; i < entryCount && entryAddr + 16 <= data.Length; i++)
            {
                uint assetId = ReadUInt32Safe(data, entryAddr);
                uint dataOffset = ReadUInt32Safe(data, entryAddr + 4);
                uint dataSize = ReadUInt32Safe(data, entryAddr + 8);
                entryAddr += 16;

                // A zero size or offset marks an empty slot. Offsets at or past the end are
                // skipped.
                if (dataSize == 0 || dataOffset == 0 || dataOffset >= data.Length) continue;
                // Sizes running past the file end are truncated to the remaining bytes. dataOffset
                // < data.Length keeps this positive and the int casts in range.
                int chunkLen = (int)Math.Min(dataSize, (uint)data.Length - dataOffset);
                if (chunkLen <= 0) continue;

                byte[] entryData;
                try
                {
                    entryData = new byte[chunkLen];
                    Buffer.BlockCopy(data, (int)dataOffset, entryData, 0, chunkLen);
                }
                catch { continue; }

                // Detect ZLIB-wrapped entries and decompress before recursing.
                if (chunkLen >= 16
                    && entryData[0] == 0x5A && entryData[1] == 0x4C
                    && entryData[2] == 0x49 && entryData[3] == 0x42)
                {
                    // Tagged entries of at least 16 bytes are inflated. If that fails or yields
                    // nothing, the raw bytes are kept and magic checks on them simply fail.
                    try
                    {
                        var decompressed = DecompressZlib(entryData);
                        if (decompressed != null && decompressed.Length > 0)
                            entryData = decompressed;
                    }
                    catch { /* leave compressed; recursion just won't see the inner magic */ }
                }

                result.Add(new ShdcEntry { Id = assetId, Data = entryData });
            }

            return result;
        }

        /// <summary>
        /// Decompress a ZLIB-wrapped entry from a PAC SHDC.
        /// Layout: [0x00..0x0F] 16-byte ZLIB header, [0x10..] compressed stream.
        /// Uncompressed size at [0x0C..0x0F]. Returns null on any failure so the
        /// caller can fall back to the raw compressed bytes.
        /// </summary>
        private static byte[]? DecompressZlib(byte[] zlibEntry)
        {
            // Needs the 16-byte header plus some stream data. Declared sizes of 0 or over
            // 50,000,000 are rejected.
            if (zlibEntry.Length < 20) return null;
            uint declaredSize = ReadUInt32Safe(zlibEntry, 0x0C);
            if (declaredSize == 0 || declaredSize > 50_000_000) return null; // sanity cap

            using var src = new MemoryStream(zlibEntry, 16, zlibEntry.Length - 16);
            using var zlib = new System.IO.Compression.ZLibStream(src, System.IO.Compression.CompressionMode.Decompress);
            // declaredSize only sets the initial capacity; the output is not limited to it.
            using var outStream = new MemoryStream((int)declaredSize);
            zlib.CopyTo(outStream);
            return outStream.ToArray();
        }

        private static uint ReadUInt32Safe(byte[] data, int offset)
        {
            // Out-of-range reads yield 0, which callers treat as an absent or invalid field.
            if (offset < 0 || offset + 4 > data.Length) return 0;
            return BitConverter.ToUInt32(data, offset);
        }

        private static int ReadInt32Safe(byte[] data, int offset)
        {
            if (offset < 0 || offset + 4 > data.Length) return 0;
            return BitConverter.ToInt32(data, offset);
        }

        /// <summary>
        /// Extract wrestler banks from SMCG sub-bank.
        /// </summary>
        private static List<WrestlerBankEntry> ExtractSmcgBanks(byte[] smcgData)
        {
            var banks = new List<WrestlerBankEntry>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // ASCII decoding maps non-ASCII bytes to '?', so names only match within runs of ASCII
            // text found anywhere in the binary. The ch_ pattern is case-insensitive, and group 1
            // is the slug.
            string data = Encoding.ASCII.GetString(smcgData);
            var matches = ChBankPattern.Matches(data);
            int orderIndex = 0;

            foreach (Match match in matches)
            {
                string bankName = match.Value;
                // Within one SMCG, repeats differing only in case are dropped and the first
                // spelling is kept. OrderIndex counts unique names only.
                if (!seen.Contains(bankName))
                {
                    seen.Add(bankName);
                    string wrestlerPart = match.Groups[1].Value;
                    string displayName = FormatWrestlerName(wrestlerPart);

                    banks.Add(new WrestlerBankEntry
                    {
                        BankName = bankName,
                        DisplayName = displayName,
                        OrderIndex = orderIndex++
                    });
                }
            }

            return banks;
        }

        /// <summary>
        /// Format a wrestler slug into a display name.
        /// </summary>
        public static string FormatWrestlerName(string slug)
        {
            // Null or empty slugs are returned unchanged.
            if (string.IsNullOrEmpty(slug)) return slug;

            string lower = slug.ToLowerInvariant();
            // Listed slugs bypass the generic rule below.
            if (SpecialNames.TryGetValue(lower, out string? known))
                return known;

            var parts = slug.Split('_');
            var result = new StringBuilder();
            foreach (var part in parts)
            {
                if (string.IsNullOrEmpty(part)) continue;
                if (result.Length > 0) result.Append(' ');
                // Parts of up to three letters are taken as initials: "cm_punk" becomes "CM Punk",
                // but "big_show" also becomes "BIG Show" unless it is listed in SpecialNames.
                // Empty parts from doubled underscores are skipped.
                if (part.Length <= 3 && IsAllAlpha(part))
                    result.Append(part.ToUpperInvariant());
                else
                {
                    // Other parts only get their first character uppercased, e.g. "cody_rhodes"
                    // becomes "Cody Rhodes".
                    result.Append(char.ToUpperInvariant(part[0]));
                    if (part.Length > 1)
                        result.Append(part, 1, part.Length - 1);
                }
            }
            return result.ToString();
        }

        private static bool IsAllAlpha(string s)
        {
            foreach (char c in s)
                if (!char.IsLetter(c)) return false;
            // An empty string does not count as all letters.
            return s.Length > 0;
        }

        /// <summary>
        /// Keys are case-insensitive and override the generic rule, e.g. "the_rock" would otherwise
        /// become "THE Rock".
        /// </summary>
        private static readonly Dictionary<string, string> SpecialNames = new(StringComparer.OrdinalIgnoreCase)
        {
            ["aj_styles"] = "AJ Styles",
            ["jbl"] = "JBL",
            ["rvd"] = "RVD",
            ["triple_h"] = "Triple H",
            ["the_rock"] = "The Rock",
            ["the_miz"] = "The Miz",
            ["d_von_dudley"] = "D-Von Dudley",
            ["big_e"] = "Big E",
            ["mr_mcmahon"] = "Mr. McMahon",
            ["mr_perfect"] = "Mr. Perfect",
            ["xpac"] = "X-Pac",
            ["x_pac"] = "X-Pac",
            ["hbk"] = "HBK",
            ["hhh"] = "HHH",
            ["ddp"] = "DDP",
            ["mvp"] = "MVP",
            ["big_cass"] = "Big Cass",
            ["diamond_dallas_page"] = "Diamond Dallas Page",
            ["million_dollar_man"] = "Million Dollar Man",
            ["honky_tonk_man"] = "Honky Tonk Man",
            ["junk_yard_dog"] = "Junkyard Dog",
            ["jim_the_anvil_neidhart"] = "Jim 'The Anvil' Neidhart",
            ["god_father"] = "Godfather",
            ["no_way_jose"] = "No Way Jose",
            ["tj_perkins"] = "TJ Perkins",
            ["jj_dillon"] = "J.J. Dillon",
            ["r_truth"] = "R-Truth",
        };

        public class ShdcEntry
        {
            public uint Id { get; set; }
            public string? Magic { get; set; }
            public byte[] Data { get; set; } = Array.Empty<byte>();
        }
    }
}
