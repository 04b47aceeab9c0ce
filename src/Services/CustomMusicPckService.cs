using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SoundFactory.Models;

namespace SoundFactory.Services
{
    /// <summary>
    /// Service for parsing and manipulating CustomMusic.pck files (AKPK format)
    /// PCK Structure:
    ///   [28] Header: magic('AKPK'), headerSize(u32), version(u32=1), languageMapSize(u32), soundbanksLutSize(u32), stmLutSize(u32), externalLutSize(u32)
    ///   [varied] Language Map + Soundbanks LUT
    ///   [4] STM entry count
    ///   [N*20] Entry LUT: {fileId: u32, blockSize: u32=4096, fileSize: u32, blockOffset: u32, languageId: u32=0}
    ///   [varied] External sounds LUT
    ///   [padding to 4096-byte boundary]
    ///   [N x blockSize] audio data (block-aligned, 4096 each)
    /// </summary>
    public class CustomMusicPckService
    {
        // Base FileID of the legacy band.
        public const uint FILEID_BASE = 1080000000;
        // Default starting music ID.
        public const int MUSIC_ID_OFFSET = 3000;

        /// <summary>
        /// Entry offsets are stored in units of this block, and each slot's data starts on a block
        /// boundary.
        /// </summary>
        public const uint BLOCK_SIZE = 4096;
        /// <summary>
        /// fileId, blockSize, fileSize, blockOffset, languageId: five u32 fields.
        /// </summary>
        public const int STM_ENTRY_SIZE = 20;
        /// <summary>
        /// The reverse table covers MUS_ID_0 through MUS_ID_200000 inclusive, 200,001 hashes.
        /// </summary>
        public const int FNV_REVERSE_LOOKUP_MAX = 200000;

        private static readonly byte[] VORBIS_PLACEHOLDER_WEM = new byte[]
        {
            82, 73, 70, 70, 58, 7, 0, 0, 87, 65, 86, 69, 102, 109, 116, 32, 66, 0, 0, 0, 255, 255, 2, 0, 128, 187, 0, 0, 224, 107, 0, 0, 0, 0, 0, 0, 48, 0, 0, 0, 2, 49, 0, 0, 250, 11, 0, 0, 230, 0, 0, 0, 228, 6, 0, 0, 0, 0, 70, 2, 0, 0, 0, 0, 230, 0, 0, 0, 152, 1, 70, 2, 64, 71, 0, 0, 48, 73, 0, 0, 201, 1, 39, 6, 8, 11, 100, 97, 116, 97, 228, 6, 0, 0,
            228, 0, 43, 50, 204, 64, 67, 13, 54, 220, 128, 67, 14, 58, 236, 192, 67, 15, 62, 252, 0, 68, 16, 66, 12, 65, 68, 17, 70, 28, 129, 68, 18, 74, 44, 193, 132, 115, 191, 1, 23, 156, 112, 195, 17, 87, 156, 113, 199, 33, 151, 156, 114, 203, 49, 215, 156, 111, 129, 129, 8, 153, 9, 4, 10, 160, 192, 64, 6, 0, 28, 32, 36, 72, 1, 0, 133, 5, 134, 142, 225, 34, 32, 32, 151, 144, 81, 96, 80, 56, 38, 156, 147, 78, 139, 32, 68, 102, 136, 68, 196, 98, 144, 152, 80, 13, 20, 21, 211, 1, 192, 226, 2, 67, 62, 0, 100, 104, 108, 164, 93, 92, 64, 151, 1, 46, 232, 226, 174, 3, 33, 4, 33, 8, 65, 44, 14, 160, 128, 4, 28, 156, 112, 195, 19, 111, 120, 194, 13, 78, 208, 41, 42, 117, 32, 0, 0, 0, 64, 0, 192, 3, 0, 64, 178, 1, 68, 68, 51, 51, 199, 209, 225, 241, 1, 18, 34, 50, 66, 82, 98, 114, 130, 146, 162, 34, 0, 0, 0, 0, 2, 192, 7, 0, 64, 178, 2, 68, 68, 51, 51, 199, 209, 225, 241, 1, 18, 34, 50, 66, 82, 98, 114, 130, 146, 162, 18, 8, 32, 0, 0, 0, 2, 8, 64, 64, 64, 0, 96, 0, 78, 0, 102, 140, 221, 68, 0, 190, 120, 96, 38, 217, 76, 152, 148, 218, 55, 129, 68, 181, 162, 151, 171, 130, 203, 132, 82, 32, 254, 95, 254, 214, 156, 225, 99, 163, 180, 223, 26, 230, 253, 190, 244, 177, 231, 31, 247, 147, 201, 88, 121, 253, 221, 207, 85, 9, 122, 121, 45, 141, 39, 227, 161, 246, 143, 52, 167, 247, 247, 106, 165, 19, 158, 95, 171, 247, 54, 123, 160, 0, 152, 1, 223, 142, 255, 243, 199, 11, 144, 240, 1, 38, 156, 227, 150, 255, 251, 111, 18, 160, 224, 5, 76, 192, 7, 216, 1, 230, 201, 117, 185, 174, 118, 83, 98, 156, 36, 137, 145, 0, 0, 0, 133, 109, 252, 110, 249, 124, 232, 227, 19, 133, 195, 38, 217, 252, 106, 183, 1, 190, 169, 131, 67, 251, 0, 16, 121, 183, 252, 237, 161, 252, 52, 254, 190, 143, 110, 231, 147, 220, 171, 27, 163, 114, 238, 114, 121, 111, 214, 154, 247, 245, 201, 101, 159, 232, 254, 61, 68, 232, 22, 236, 55, 125, 212, 135, 121, 52, 204, 151, 26, 66, 190, 120, 177, 198, 225, 167, 51, 197, 59, 223, 255, 184, 88, 57, 159, 237, 45, 131, 92, 238, 246, 249, 151, 34, 38, 22, 123, 95, 119, 92, 174, 39, 154, 140, 228, 53, 144, 115, 136, 136, 217, 251, 55, 103, 52, 156, 217, 22, 124, 46, 76, 124, 182, 120, 127, 223, 211, 49, 103, 243, 201, 233, 143, 191, 137, 45, 231, 190, 195, 186, 33, 110, 228, 239, 33, 75, 251, 243, 137, 152, 76, 78, 223, 57, 3, 211, 159, 34, 211, 146, 147, 208, 211, 176, 39, 227, 252, 251, 244, 6, 216, 83, 64, 164, 190, 255, 189, 199, 216, 186, 145, 191, 239, 255, 53, 207, 182, 136, 226, 104, 122, 55, 19, 97, 196, 149, 75, 94, 230, 211, 41, 239, 212, 45, 182, 146, 251, 204, 137, 224, 49, 102, 63, 159, 162, 147, 63, 178, 233, 96, 153, 183, 204, 151, 251, 27, 19, 229, 159, 251, 236, 99, 157, 125, 218, 102, 122, 118, 157, 254, 234, 55, 190, 187, 54, 88, 194, 23, 75, 68, 19, 144, 103, 85, 190, 255, 177, 184, 91, 158, 230, 56, 197, 113, 166, 106, 162, 229, 226, 41, 234, 74, 43, 28, 47, 245, 100, 214, 192, 105, 186, 116, 255, 70, 29, 103, 95, 67, 230, 54, 242, 99, 145, 59, 91, 122, 96, 222, 124, 220, 88, 96, 55, 82, 246, 168, 41, 125, 244, 9, 188, 92, 231, 147, 151, 193, 113, 168, 165, 224, 248, 16, 246, 175, 101, 173, 208, 118, 9, 62, 242, 111, 79, 165, 15, 105, 196, 32, 241, 174, 210, 214, 184, 13, 115, 122, 142, 192, 36, 228, 51, 88, 179, 61, 114, 56, 203, 110, 64, 42, 165, 208, 105, 249, 254, 199, 197, 95, 139, 1, 223, 150, 255, 251, 143, 23, 32, 225, 7, 28, 96, 142, 249, 63, 155, 71, 185, 4, 4, 28, 51, 208, 128, 218, 238, 43, 80, 123, 158, 27, 71, 175, 147, 164, 156, 41, 110, 40, 137, 9, 0, 0, 224, 218, 169, 79, 121, 62, 119, 78, 165, 149, 171, 26, 245, 89, 219, 190, 253, 53, 227, 241, 13, 252, 111, 211, 190, 1, 64, 30, 95, 216, 98, 29, 246, 53, 126, 115, 57, 204, 231, 238, 240, 30, 132, 49, 242, 148, 63, 75, 247, 251, 201, 110, 46, 196, 211, 47, 14, 37, 19, 17, 11, 107, 152, 122, 207, 207, 88, 48, 147, 159, 235, 177, 222, 90, 243, 22, 164, 86, 89, 126, 42, 206, 175, 75, 159, 61, 147, 115, 252, 169, 126, 184, 181, 243, 228, 137, 93, 48, 253, 14, 125, 228, 189, 95, 10, 34, 186, 246, 151, 150, 249, 23, 209, 233, 65, 121, 127, 187, 74, 164, 68, 20, 143, 60, 7, 249, 201, 231, 206, 161, 125, 110, 86, 69, 231, 57, 111, 88, 56, 157, 192, 48, 127, 55, 26, 75, 221, 175, 44, 117, 46, 230, 221, 244, 80, 42, 169, 201, 200, 36, 207, 190, 76, 235, 240, 55, 77, 254, 82, 235, 83, 139, 43, 157, 103, 103, 107, 43, 245, 18, 42, 18, 210, 232, 95, 98, 94, 5, 190, 39, 94, 56, 137, 181, 109, 185, 247, 126, 31, 207, 221, 91, 244, 245, 7, 171, 142, 242, 76, 187, 124, 159, 148, 12, 106, 221, 103, 125, 224, 45, 121, 230, 198, 152, 199, 118, 244, 245, 87, 136, 62, 138, 88, 203, 131, 8, 64, 106, 170, 95, 72, 129, 119, 43, 252, 105, 26, 104, 104, 122, 216, 155, 106, 166, 81, 144, 99, 61, 23, 109, 161, 28, 183, 30, 91, 251, 215, 109, 83, 64, 61, 241, 9, 99, 57, 165, 69, 233, 179, 47, 200, 58, 73, 245, 155, 127, 102, 19, 155, 196, 210, 118, 3, 137, 84, 85, 140, 111, 2, 59, 101, 46, 31, 192, 155, 19, 161, 60, 48, 206, 106, 240, 248, 203, 33, 171, 40, 32, 198, 198, 107, 141, 61, 175, 249, 215, 40, 243, 241, 56, 135, 151, 170, 56, 107, 248, 134, 220, 170, 150, 134, 29, 99, 45, 84, 203, 95, 139, 147, 253, 144, 112, 1, 149, 1, 227, 152, 255, 231, 175, 23, 160, 208, 15, 112, 3, 111, 204, 255, 243, 199, 8, 80, 196, 15, 170, 219, 8, 124, 40, 216, 1, 54, 220, 64, 3, 112, 99, 117, 117, 170, 146, 36, 150, 34, 50, 19, 0, 0, 0, 153, 9, 235, 34, 201, 67, 30, 31, 157, 120, 55, 119, 185, 224, 246, 214, 198, 121, 81, 232, 242, 43, 54, 100, 204, 101, 150, 59, 249, 183, 221, 192, 57, 57, 233, 168, 70, 117, 78, 115, 213, 167, 77, 130, 64, 0, 0, 152, 164, 65, 127, 238, 31, 189, 159, 172, 152, 175, 91, 231, 97, 47, 253, 213, 73, 222, 245, 100, 89, 252, 127, 247, 60, 151, 124, 238, 198, 150, 245, 63, 119, 103, 103, 254, 210, 31, 163, 255, 154, 164, 116, 38, 151, 111, 25, 26, 62, 92, 58, 111, 222, 209, 29, 122, 219, 155, 111, 138, 101, 217, 252, 84, 135, 231, 115, 81, 120, 34, 166, 127, 229, 253, 189, 179, 96, 174, 220, 150, 87, 131, 228, 249, 116, 164, 111, 248, 231, 243, 138, 205, 137, 209, 243, 75, 128, 222, 16, 4, 147, 150, 25, 239, 211, 77, 95, 5, 67, 49, 127, 8, 45, 243, 2, 133, 5, 129, 137, 147, 215, 254, 171, 25, 250, 78, 249, 158, 45, 132, 205, 181, 63, 71, 12, 133, 149, 219, 191, 108, 43, 189, 204, 235, 59, 23, 196, 59, 244, 167, 80, 15, 24, 111, 58, 239, 156, 152, 160, 27, 252, 79, 254, 83, 224, 212, 71, 228, 244, 128, 77, 231, 55, 96, 186, 72, 98, 99, 255, 190, 246, 50, 201, 31, 25, 231, 114, 71, 186, 253, 139, 47, 31, 11, 94, 76, 5, 26, 126, 145, 76, 131, 179, 33, 215, 131, 221, 200, 98, 91, 86, 220, 177, 7, 90, 199, 50, 20, 27, 0, 71, 43, 1, 47, 128, 130, 136, 248, 105, 163, 129, 220, 236, 177, 194, 171, 149, 29, 53, 189, 10, 194, 217, 83, 183, 166, 102, 75, 79, 246, 192, 97, 38, 229, 89, 43, 249, 31, 71, 224, 249, 178, 98, 243, 166, 231, 48, 77, 79, 11, 190, 158, 142, 127, 69, 159, 182, 182, 215, 206, 252, 236, 195, 6, 95, 122, 15, 27, 72, 130, 230, 212, 244, 114, 211, 115, 139, 161, 240, 107, 168, 81, 215, 58, 53, 163, 41, 75, 172, 33, 0, 72, 238, 0, 231, 142, 255, 207, 229, 175, 42, 192, 132, 23, 240, 3, 141, 115, 199, 255, 231, 242, 167, 10, 48, 225, 5, 252, 64, 19, 2, 133, 37, 41, 142, 77, 28, 131, 201, 68, 2, 0, 0, 0, 32, 1, 255, 173, 192, 202, 103, 107, 11, 251, 25, 140, 5, 178, 168, 192, 241, 136, 119, 159, 122, 235, 212, 179, 55, 215, 174, 127, 20, 40, 151, 177, 240, 54, 215, 141, 231, 217, 219, 27, 238, 83, 245, 223, 176, 156, 116, 159, 20, 88, 115, 115, 108, 109, 109, 225, 51, 151, 193, 214, 22, 107, 110, 238, 63, 123, 147, 88, 188, 251, 46, 123, 63, 126, 166, 128, 149, 42, 151, 121, 18, 149, 3, 227, 67, 185, 231, 196, 245, 114, 118, 103, 124, 222, 39, 232, 157, 201, 152, 155, 19, 0, 240, 225, 221, 201, 120, 252, 12, 222, 69, 214, 42, 142, 103, 229, 86, 214, 28, 111, 111, 91, 9, 248, 111, 108, 89, 175, 197, 98, 1, 28, 157, 229, 201, 234, 94, 32, 107, 133, 178, 147, 96, 49, 57, 9, 224, 94, 0, 229, 50, 79, 250, 250, 223, 222, 96, 31, 241, 129, 141, 172, 152, 218, 76, 204, 205, 57, 91, 224, 23, 156, 116, 235, 214, 96, 59, 203, 35, 185, 79, 107, 206, 214, 86, 50, 55, 151, 113, 18, 158, 204, 205, 217, 218, 74, 204, 1
        };

        /// <summary>
        /// Runs on first use of the type, so the reverse-table build starts in the background
        /// before ParsePck needs it.
        /// </summary>
        static CustomMusicPckService()
        {
            PrewarmFnvLookup();
        }

        /// <summary>Compute FNV FileID from "MUS_ID_{musicId}".</summary>
        public static uint ComputeFileId(int musicId)
        {
            // A hash of the text, so the only way back to a MusicId is the reverse table or
            // metadata.
            return WwiseUtilities.GetFileId($"MUS_ID_{musicId}");
        }

        /// <summary>Compute Wwise FileID from any custom filename.</summary>
        public static uint ComputeFileIdFromName(string name)
        {
            return WwiseUtilities.GetFileId(name);
        }

        // ════════════════════════════════════════════════════════
        // FILEID SCHEME — Supports two hashing schemes
        // ════════════════════════════════════════════════════════

        // Legacy formula: FileID = MAGIC_OFFSET + MusicID.
        public const int MAGIC_OFFSET = 1079997000; // = FILEID_BASE - 3000

        /// <summary>Scheme used to compute FileIDs inside a .pck.</summary>
        public enum FileIdScheme
        {
            Legacy,  // FileId = MAGIC_OFFSET + MusicId (or a custom legacy offset)
            Fnv,      // FileId = GetFileId("MUS_ID_{MusicId}")
            Mixed,    // PCK mixing Legacy and FNV ids
            FnvHash = Fnv,
            LegacySequential = Legacy,
            LegacyOffset = Legacy
        }

        /// <summary>Compute FileID using the legacy formula (MAGIC_OFFSET + MusicId).</summary>
        public static uint MusicIdToFileId(int musicId)
        {
            // Example: MusicId 3000 gives 1,080,000,000, which is FILEID_BASE; 3005 gives
            // 1,080,000,005.
            return (uint)(musicId + MAGIC_OFFSET);
        }

        /// <summary>Compute legacy FileID with an arbitrary base.</summary>
        public static uint MusicIdToFileId(int musicId, long legacyOffset)
        {
            return (uint)(musicId + legacyOffset);
        }

        /// <summary>
        /// Inverse of MusicIdToFileId (legacy scheme): MusicId = FileId - MAGIC_OFFSET.
        /// </summary>
        public static int FileIdToMusicId(uint fileId)
        {
            // Widened to long so a FileId below the offset gives a negative value instead of
            // wrapping. Example: 1,080,000,005 gives 3005; 1,000,000,000 gives -1.
            long id = (long)fileId - MAGIC_OFFSET;
            if (id < 0 || id >= 500000000) return -1;
            return (int)id;
        }

        /// <summary>Inverse of MusicIdToFileId using a custom legacy offset.</summary>
        public static int FileIdToMusicId(uint fileId, long legacyOffset)
        {
            long id = (long)fileId - legacyOffset;
            if (id < 0 || id >= 500000000) return -1;
            return (int)id;
        }

        /// <summary>True if the FileId lies in the legacy band (FILEID_BASE up to FILEID_BASE + 500,000,000).</summary>
        public static bool IsLegacyFileId(uint fileId)
        {
            // The band is [1,080,000,000, 1,580,000,000): the same 500,000,000 width
            // FileIdToMusicId accepts with MAGIC_OFFSET, shifted up by 3000.
            return fileId >= FILEID_BASE && fileId < 1580000000u;
        }

        /// <summary>
        /// PCK index for a music ID (musicId - MUSIC_ID_OFFSET).
        /// </summary>
        public static int MusicIdToPckIndex(int musicId)
        {
            // Example: MusicId 3005 maps to index 5.
            return musicId - MUSIC_ID_OFFSET;
        }

        /// <summary>
        /// Calculate pck index from fileId
        /// </summary>
        public static int FileIdToPckIndex(uint fileId)
        {
            // Unsigned subtraction, so this expects FileId >= FILEID_BASE. Example: 1,080,000,002
            // gives 2.
            return (int)(fileId - FILEID_BASE);
        }

        /// <summary>
        /// Detect which scheme a PCK uses by inspecting entries.
        ///  - Prefers metadata (authoritative if present).
        ///  - Counts FileIDs inside and outside the legacy band.
        /// </summary>
        public static FileIdScheme DetectScheme(CustomMusicPck? pck)
        {
            // A missing or empty PCK defaults to Legacy, so new ids follow the MAGIC_OFFSET
            // formula.
            if (pck == null || pck.Entries.Count == 0)
                return FileIdScheme.Legacy;

            // Try metadata first — it knows for sure.
            if (!string.IsNullOrEmpty(pck.FilePath))
            {
                // LoadMetadata may migrate an old side file, so this call can write and delete
                // files.
                var meta = LoadMetadata(pck.FilePath);
                if (meta != null && meta.Entries.Count > 0)
                {
                    // Every metadata entry this class writes has IsLegacyFormula false. So once a
                    // file has saved metadata, this returns Fnv unless some entry has it set true.
                    // With at least one entry, one of the three returns below always fires.
                    int legacy = meta.Entries.Count(e => e.IsLegacyFormula);
                    int fnv = meta.Entries.Count(e => !e.IsLegacyFormula);
                    if (fnv > 0 && legacy == 0) return FileIdScheme.Fnv;
                    if (legacy > 0 && fnv == 0) return FileIdScheme.Legacy;
                    if (legacy > 0 && fnv > 0) return FileIdScheme.Mixed;
                }
            }

            // Inspect raw FileIds.
            int legacyCount = 0, fnvCount = 0;
            foreach (var entry in pck.Entries)
            {
                if (IsLegacyFileId(entry.FileId))
                    legacyCount++;
                else
                    fnvCount++;
            }

            // Every FileId lies in the legacy band.
            if (fnvCount == 0) return FileIdScheme.Legacy;
            // Every FileId lies outside the band: either legacy with a shifted offset, or FNV
            // hashes.
            if (legacyCount == 0)
            {
                // No legacy-band IDs at all. If the FileIds are tightly packed,
                // treat as Legacy with a non-standard offset.
                if (LooksSequential(pck.Entries)) return FileIdScheme.Legacy;
                return FileIdScheme.Fnv;
            }
            // Both kinds are present.
            return FileIdScheme.Mixed;
        }

        private static bool LooksSequential(IList<MusicSlotEntry> entries)
        {
            // Fewer than four entries always count as not sequential, so a small pack outside the
            // band detects as Fnv.
            if (entries.Count < 4) return false;
            uint min = uint.MaxValue, max = 0;
            foreach (var e in entries)
            {
                if (e.FileId < min) min = e.FileId;
                if (e.FileId > max) max = e.FileId;
            }
            // The spread from min to max must be at most 4 per entry. Example: 10 entries spanning
            // FileIds 500 to 530 give 30 <= 40, so sequential.
            return (max - min) <= (uint)(entries.Count * 4);
        }

        /// <summary>
        /// Compute FileId for any MusicId given a scheme (used by builder/extractor).
        /// </summary>
        public static uint ComputeFileIdForScheme(int musicId, FileIdScheme scheme)
        {
            // Mixed and Fnv both hash, so new ids in a mixed pack are always FNV.
            return scheme == FileIdScheme.Legacy
                ? MusicIdToFileId(musicId)
                : ComputeFileId(musicId);
        }

        /// <summary>
        /// Compute FileId for any MusicId with a legacy offset (Legacy: legacyOffset + MusicId).
        /// </summary>
        public static uint ComputeFileIdForScheme(int musicId, FileIdScheme scheme, long legacyOffset)
        {
            return scheme == FileIdScheme.Legacy
                ? MusicIdToFileId(musicId, legacyOffset)
                : ComputeFileId(musicId);
        }

        /// <summary>
        /// Next available MusicId given a PCK's scheme.
        /// For Legacy, looks within MusicIdToFileId band. For Fnv, scans observed MusicIds — but
        /// FNV is not invertible.
        /// </summary>
        public static int GetNextMusicId(CustomMusicPck? pck, int fallback = MUSIC_ID_OFFSET)
        {
            // A null or empty PCK starts at fallback, 3000 by default.
            if (pck == null || pck.Entries.Count == 0) return fallback;

            var scheme = DetectScheme(pck);
            if (scheme == FileIdScheme.Legacy)
            {
                // Takes the last entry as the highest FileId. That assumes Entries are in
                // ascending FileId order, which every writer in this class keeps.
                var last = pck.Entries[pck.Entries.Count - 1];
                int lastMusicId = FileIdToMusicId(last.FileId, pck.LegacyOffset);
                // A last FileId below the offset gives the fallback instead of a negative id.
                if (lastMusicId < 0) return fallback;
                return lastMusicId + 1;
            }

            // FNV: find max MusicId from known mapping.
            var maxId = pck.Entries.Where(e => e.MusicId >= 0).Select(e => e.MusicId).DefaultIfEmpty(fallback - 1).Max();
            // Unresolved slots (MusicId -1) are skipped above. When none resolve,
            // DefaultIfEmpty(fallback - 1) makes this return fallback.
            return maxId + 1;
        }

        /// <summary>
        /// Sort STM LUT entries by FileId ascending.
        /// Each entry keeps its own block offset, so reordering the LUT keeps offsets valid.
        /// </summary>
        public static void SortStmLutByFileId(string pckPath)
        {
            using var fs = new FileStream(pckPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            using var reader = new BinaryReader(fs);

            // Skip magic, headerSize and version; offset 12 holds languageMapSize, then
            // soundbanksLutSize.
            fs.Seek(12, SeekOrigin.Begin);
            uint lm = reader.ReadUInt32();
            uint sb = reader.ReadUInt32();
            reader.ReadUInt32(); // stm LUT size (unused)
            // The STM LUT starts after the 28-byte header and the two tables; its first u32 is the
            // entry count.
            long stmOffset = 28 + lm + sb;
            fs.Seek(stmOffset, SeekOrigin.Begin);
            uint count = reader.ReadUInt32();
            // Zero or one entry is already sorted; the file is left untouched.
            if (count <= 1) return;
            var entries = new byte[count][];
            var fileIds = new uint[count];
            for (int i = 0; i < count; i++)
            {
                // Whole 20-byte records move together, so each FileId keeps its own size and block
                // offset. The audio data is not moved.
                entries[i] = reader.ReadBytes(STM_ENTRY_SIZE);
                fileIds[i] = BitConverter.ToUInt32(entries[i], 0);
            }

            bool sorted = true;
            for (int i = 1; i < count; i++)
                if (fileIds[i] < fileIds[i - 1]) { sorted = false; break; }
            // Already sorted: no write at all.
            if (sorted) return;

            var indices = Enumerable.Range(0, (int)count).ToArray();
            // Array.Sort is not stable, so entries with equal FileIds may swap places.
            Array.Sort(indices, (a, b) => fileIds[a].CompareTo(fileIds[b]));

            // Re-write STM LUT entries in new order.
            long entriesStart = stmOffset + 4;
            fs.Seek(entriesStart, SeekOrigin.Begin);
            // Only the records are rewritten; the count and all data blocks keep their bytes.
            using var writer = new BinaryWriter(fs);
            for (int i = 0; i < count; i++)
                writer.Write(entries[indices[i]]);
        }

        /// <summary>Metadata file path for a PCK in AppData/SoundFactory/metadata/.</summary>
        private static string MetadataDir
        {
            get
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SoundFactory", "metadata");
                // Created on every access, so callers can write into it without checking.
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        private static string GetMetadataPath(string pckPath)
        {
            // Hashing the lower-cased full path gives each PCK its own file when names repeat
            // across folders, and the same file whatever the path casing. Example: CustomMusic.pck
            // maps to CustomMusic_ plus the hash as 8 hex digits plus .json.
            uint hash = WwiseUtilities.GetFileId(Path.GetFullPath(pckPath).ToLowerInvariant());
            var name = Path.GetFileNameWithoutExtension(pckPath);
            return Path.Combine(MetadataDir, $"{name}_{hash:X8}.json");
        }

        /// <summary>
        /// Load metadata for a PCK (from AppData/SoundFactory/metadata/ or legacy .meta.json).
        /// </summary>
        public static PckSlotMetadata? LoadMetadata(string pckPath)
        {
            var metaPath = GetMetadataPath(pckPath);
            if (File.Exists(metaPath))
            {
                try
                {
                    var json = File.ReadAllText(metaPath);
                    // A corrupt or unreadable file falls through to the old location rather than
                    // throwing.
                    return System.Text.Json.JsonSerializer.Deserialize<PckSlotMetadata>(json);
                }
                catch { }
            }
            // Migrate from legacy metadata next to PCK
            var oldPath = pckPath + ".meta.json";
            if (File.Exists(oldPath))
            {
                try
                {
                    var json = File.ReadAllText(oldPath);
                    var metaOld = System.Text.Json.JsonSerializer.Deserialize<PckSlotMetadata>(json);
                    if (metaOld != null)
                    {
                        // Writes the old data under the new path, then removes the old file so
                        // migration happens once. A failed write keeps the old file.
                        if (SaveMetadata(pckPath, metaOld)) { try { File.Delete(oldPath); } catch { } }
                    }
                    return metaOld;
                }
                catch { }
            }
            // null means no metadata; callers fall back to inferring from FileIds.
            return null;
        }

        /// <summary>
        /// Save metadata for a PCK (into AppData/SoundFactory/metadata/).
        /// </summary>
        public static bool SaveMetadata(string pckPath, PckSlotMetadata metadata)
        {
            var metaPath = GetMetadataPath(pckPath);
            // Any failure in this block is swallowed and returns false.
            try
            {
                // Name, full path and timestamp are overwritten on every save, so they describe
                // the latest path used.
                metadata.PckFileName = Path.GetFileName(pckPath);
                metadata.PckFullPath = Path.GetFullPath(pckPath);
                metadata.LastModified = DateTime.UtcNow;

                var json = System.Text.Json.JsonSerializer.Serialize(metadata, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(metaPath, json);
                // Reached only after the write succeeds.
                metadata.InvalidateLookups();
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Resolve MusicId from fileId using metadata (authoritative) with legacy fallback.
        /// </summary>
        public static int ResolveMusicId(uint fileId, PckSlotMetadata? metadata)
        {
            return ResolveMusicId(fileId, metadata, MAGIC_OFFSET);
        }

        /// <summary>
        /// Resolve MusicId from fileId using metadata with an optional legacy offset.
        /// Order:
        ///   1. Metadata
        ///   2. Legacy inversion (fileId - legacyOffset)
        ///   3. FNV reverse-lookup table
        /// </summary>
        public static int ResolveMusicId(uint fileId, PckSlotMetadata? metadata, long legacyOffset)
        {
            // Metadata wins over both inference steps, so a remapped slot keeps its recorded
            // MusicId.
            if (metadata != null)
            {
                var metaEntry = metadata.Entries.FirstOrDefault(e => e.FileId == fileId);
                if (metaEntry != null) return metaEntry.MusicId;
            }

            // Legacy fallback
            int mid = FileIdToMusicId(fileId, legacyOffset);
            // Legacy inversion runs before the FNV table. Any FileId up to 500,000,000 above the
            // offset resolves here, even one that is a hash.
            if (mid >= 0) return mid;

            // Returns -1 until the background table is built.
            int fnvId = TryResolveFnvMusicId(fileId);
            if (fnvId >= 0) return fnvId;

            return -1;
        }

        /// <summary>Whether the background FNV reverse-lookup map has finished building.</summary>
        public static bool IsFnvLookupReady => _fnvAudioReverse != null;

        /// <summary>
        /// Fires (once, from a background thread) when the FNV reverse-lookup table finishes
        /// building. Subscribers should re-resolve and refresh IDs — the table covers
        /// MUS_ID_0..200000.
        /// </summary>
        public static event Action? FnvLookupReady;

        /// <summary>
        /// volatile so other threads see the finished dictionary once it is published; it is never
        /// changed after that.
        /// </summary>
        private static volatile Dictionary<uint, int>? _fnvAudioReverse;
        /// <summary>
        /// 0 before the first PrewarmFnvLookup, 1 after; never reset, so a failed build is not
        /// retried.
        /// </summary>
        private static int _fnvBuildStarted;

        /// <summary>
        /// Start building the reverse-lookup table for FileIDs computed as GetFileId("MUS_ID_N"),
        /// N in 0..200_000, on a background thread (only once).
        /// </summary>
        public static void PrewarmFnvLookup()
        {
            // Exchange returns the old value, so only the first caller across all threads starts
            // the build.
            if (Interlocked.Exchange(ref _fnvBuildStarted, 1) != 0)
                return;
            Task.Run(BuildFnvLookup);
        }

        private static void BuildFnvLookup()
        {
            // Any failure leaves the table null for the life of the process; TryResolveFnvMusicId
            // then always returns -1.
            try
            {
                var sw = Stopwatch.StartNew();
                var d = new Dictionary<uint, int>(FNV_REVERSE_LOOKUP_MAX);
                for (int i = 0; i <= FNV_REVERSE_LOOKUP_MAX; i++)
                {
                    uint fid = WwiseUtilities.GetFileId($"MUS_ID_{i}");
                    // On a hash collision the smallest N is kept.
                    if (!d.ContainsKey(fid)) d[fid] = i;
                }
                sw.Stop();
                // Published only after the loop, so readers never see a half-filled table. The
                // event then fires on this thread-pool thread, and exceptions from subscribers are
                // swallowed.
                _fnvAudioReverse = d;
                // Tell subscribers to re-resolve now that FNV FileIDs can be inverted.
                try { FnvLookupReady?.Invoke(); } catch { }
            }
            catch
            {
                // leave null → Fnv resolution unavailable
            }
        }

        /// <summary>
        /// Resolve an FNV-computed FileID back to its source MusicId via the
        /// background reverse-lookup table (covers MUS_ID_0..200000). Returns -1
        /// while the table is still building or the FileID is outside that window.
        /// </summary>
        public static int TryResolveFnvMusicId(uint fileId)
        {
            // Read the volatile field once so the null check and the lookup use the same
            // dictionary.
            var map = _fnvAudioReverse;
            if (map == null) return -1;
            return map.TryGetValue(fileId, out int mid) ? mid : -1;
        }

        /// <summary>
        /// Parse a CustomMusic.pck file
        /// </summary>
        public CustomMusicPck? ParsePck(string filePath)
        {
            if (!File.Exists(filePath))
                return null;

            try
            {
                // FileShare.Read allows other readers. This open fails while a writer in this
                // class holds the file with FileShare.None.
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var reader = new BinaryReader(fs);

                var magic = Encoding.ASCII.GetString(reader.ReadBytes(4)); // "AKPK"
                // Not an AKPK file: null, as for a missing or unreadable file.
                if (magic != "AKPK") return null;

                // Fields are read in header order; object initializers assign top to bottom.
                var pck = new CustomMusicPck
                {
                    FilePath = filePath,
                    HeaderSize = reader.ReadUInt32(),
                    Version = reader.ReadUInt32(),
                    LanguageMapSize = reader.ReadUInt32(),
                    SoundbanksLutSize = reader.ReadUInt32(),
                    StmLutSize = reader.ReadUInt32(),
                    ExternalLutSize = reader.ReadUInt32()
                };

                // Skip both tables; the stream is then at the STM entry count.
                fs.Seek(pck.LanguageMapSize, SeekOrigin.Current);
                fs.Seek(pck.SoundbanksLutSize, SeekOrigin.Current);

                var entryCount = reader.ReadUInt32();

                // A count the file can't hold ends in an exception, and the catch below returns
                // null.
                pck.Entries = new List<MusicSlotEntry>((int)entryCount);
                for (int i = 0; i < entryCount; i++)
                {
                    var entry = new MusicSlotEntry
                    {
                        Index = i,
                        FileId = reader.ReadUInt32(),
                        BlockSize = reader.ReadUInt32(),
                        FileSize = reader.ReadUInt32(),
                        Offset = reader.ReadUInt32(),
                        LanguageId = reader.ReadUInt32()
                    };
                    // -1 marks an unresolved MusicId until a step below fills it in.
                    entry.MusicId = -1;
                    // Offset is stored in blocks. Example: block 1 is byte 4096.
                    entry.ByteOffset = entry.Offset * BLOCK_SIZE;
                    entry.IsPlaceholder = entry.FileSize < 2000;
                    pck.Entries.Add(entry);
                }

                // Determine scheme
                var scheme = DetectScheme(pck);

                // Aggressively resolve MusicIds even when metadata is removed.
                // - Legacy: FileId - MAGIC_OFFSET, or an offset anchored on the smallest FileId
                // - FNV: reverse-lookup table
                if (scheme == FileIdScheme.Legacy || scheme == FileIdScheme.Mixed)
                {
                    // Only Legacy and Mixed packs take this path.
                    uint? anchorFileId = null; // smallest FileId in the legacy band
                    foreach (var e in pck.Entries)
                    {
                        if (IsLegacyFileId(e.FileId))
                        {
                            if (anchorFileId == null || e.FileId < anchorFileId.Value)
                                anchorFileId = e.FileId;
                        }
                    }

                    // Set when no legacy-band FileIDs exist — anchor on the full set.
                    bool anchorAllEntries = false;

                    // If no legacy anchor found at all, use minimum FileId as anchor.
                    if (anchorFileId == null && pck.Entries.Count > 0)
                    {
                        uint minFid = uint.MaxValue;
                        foreach (var e in pck.Entries)
                            if (e.FileId < minFid) minFid = e.FileId;
                        anchorFileId = minFid;
                        // No legacy-band ids (Legacy chosen through LooksSequential): every entry
                        // is resolved from the minimum FileId.
                        anchorAllEntries = true;
                    }

                    if (anchorFileId != null)
                    {
                        // Legacy-band FileIds are MAGIC_OFFSET + MusicId, so 1,080,000,012 is
                        // 3012 whatever the smallest slot. Without band ids the smallest FileId
                        // becomes MusicId 3000: smallest 500 gives offset -2500, so 502 is 3002.
                        long offset = anchorAllEntries ? (long)anchorFileId.Value - MUSIC_ID_OFFSET : MAGIC_OFFSET;
                        // Kept on the PCK so ChangeSlotMusicId and the extend path compute new
                        // legacy FileIds from this same base.
                        pck.LegacyOffset = offset;
                        foreach (var e in pck.Entries)
                        {
                            // In Mixed packs, entries outside the band stay -1 here; only metadata
                            // can resolve them.
                            if (!anchorAllEntries && !IsLegacyFileId(e.FileId)) continue;
                            long mid = (long)e.FileId - offset;
                            e.MusicId = (mid >= 0 && mid < 500000000) ? (int)mid : -1;
                        }
                    }
                }
                else if (scheme == FileIdScheme.Fnv)
                {
                    // Pure FNV PCK: attempt to invert via reverse-lookup if feasible.
                    foreach (var e in pck.Entries)
                    {
                        // Before the background table is ready this returns -1 and the slot stays
                        // unresolved. FnvLookupReady signals when to parse again.
                        int probed = TryResolveFnvMusicId(e.FileId);
                        if (probed >= 0) { e.MusicId = probed; }
                    }
                }

                // Load metadata and apply (overrides aggressive resolution)
                var metadata = LoadMetadata(filePath);
                // Metadata is applied last, so it overrides every inferred MusicId. FileIds it
                // lacks keep the inferred value.
                if (metadata != null)
                {
                    foreach (var entry in pck.Entries)
                    {
                        var mid = metadata.GetMusicId(entry.FileId);
                        if (mid >= 0) entry.MusicId = mid;
                    }
                }

                // Block offset of the first LUT entry in bytes; an empty PCK reports 32768, eight
                // blocks.
                pck.DataSectionStart = pck.Entries.Count > 0 ? (ulong)pck.Entries[0].ByteOffset : (ulong)(BLOCK_SIZE * 8);

                return pck;
            }
            catch (Exception)
            {
                // Any read or format error gives null, the same as a missing file; callers can't
                // tell which.
                return null;
            }
        }

        /// <summary>
        /// Extract raw WEM audio data for a specific slot
        /// </summary>
        public byte[]? ExtractSlotAudio(CustomMusicPck pck, int slotIndex)
        {
            if (slotIndex < 0 || slotIndex >= pck.Entries.Count)
                return null;

            var entry = pck.Entries[slotIndex];

            try
            {
                using var fs = new FileStream(pck.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                fs.Seek((long)entry.ByteOffset, SeekOrigin.Begin);
                var data = new byte[entry.FileSize];
                int totalRead = 0;
                // Read may return fewer bytes than asked, so loop until the slot is full or the
                // stream ends.
                while (totalRead < data.Length)
                {
                    int read = fs.Read(data, totalRead, data.Length - totalRead);
                    if (read == 0) break;
                    totalRead += read;
                }
                // A short read means the file ends before the slot does; null rather than a
                // partial buffer.
                if (totalRead != (int)entry.FileSize) return null;
                return data;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Replace audio data for a specific slot
        /// </summary>
        public bool ReplaceSlotAudio(string pckPath, int slotIndex, byte[] newAudioData, out string? error)
        {
            return ReplaceSlotAudio(pckPath, slotIndex, newAudioData, out error, out _);
        }

        /// <summary>
        /// Replace audio data for a specific slot, optionally in-place.
        /// </summary>
        public bool ReplaceSlotAudio(string pckPath, int slotIndex, byte[] newAudioData, out string? error, out bool wasInPlace)
        {
            error = null;
            wasInPlace = false;
            // Parsed fresh so slotIndex refers to the LUT as it is on disk now.
            var pck = ParsePck(pckPath);
            if (pck == null)
            {
                error = "Failed to parse PCK file";
                return false;
            }

            if (slotIndex < 0 || slotIndex >= pck.Entries.Count)
            {
                error = $"Invalid slot index: {slotIndex}";
                return false;
            }

            var entry = pck.Entries[slotIndex];
            var newAudioSize = (uint)newAudioData.Length;
            // Round up to whole blocks; empty audio still counts as one block. Example: 5000 bytes
            // is 8192, 9000 is 12288.
            var newBlockAlignedSize = (newAudioSize + BLOCK_SIZE - 1) / BLOCK_SIZE * BLOCK_SIZE;
            if (newBlockAlignedSize == 0) newBlockAlignedSize = BLOCK_SIZE;
            var currentBlockAlignedSize = (entry.FileSize + BLOCK_SIZE - 1) / BLOCK_SIZE * BLOCK_SIZE;
            if (currentBlockAlignedSize == 0) currentBlockAlignedSize = BLOCK_SIZE;

            // In-place: if new audio fits in the same block span, overwrite directly.
            // This is instant and preserves all other entries, music IDs, and ordering.
            if (newBlockAlignedSize <= currentBlockAlignedSize)
            {
                // Fits in the existing span. Example: a 5000-byte slot (8192 span) takes new audio
                // up to 8192 bytes here; 9000 bytes goes to the rebuild.
                try
                {
                    using var fs = new FileStream(pckPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);

                    // Update FileSize in STM LUT
                    long entryOffset = CalculateStmEntryOffset(pck, slotIndex);
                    // FileSize is the entry's third u32, after fileId and blockSize. FileId and
                    // block offset stay as they are, so LUT order and every other slot remain
                    // valid.
                    fs.Seek(entryOffset + 8, SeekOrigin.Begin);
                    fs.Write(BitConverter.GetBytes(newAudioSize), 0, 4);

                    // Write audio data in-place
                    fs.Seek((long)entry.ByteOffset, SeekOrigin.Begin);
                    fs.Write(newAudioData, 0, newAudioData.Length);

                    // Zero-fill remaining block space for clean alignment
                    int zeroPad = (int)(currentBlockAlignedSize - newAudioSize);
                    // Pads to the old span, not the new one. Example: 7000 bytes in an 8192-byte
                    // span writes 1192 zeros, so no bytes of the previous audio remain.
                    if (zeroPad > 0)
                    {
                        var pad = new byte[zeroPad];
                        fs.Write(pad, 0, pad.Length);
                    }

                    wasInPlace = true;
                    return true;
                }
                catch (Exception ex)
                {
                    error = "Failed to write: " + ex.Message;
                    return false;
                }
            }

            // Larger than available block span — must rebuild from scratch.
            return RebuildPckWithReplacedSlot(pck, slotIndex, newAudioData, out error);
        }

        /// <summary>
        /// Change the Music ID for a slot (only updates STM header entry)
        /// </summary>
        public bool ChangeSlotMusicId(string pckPath, int slotIndex, int newMusicId, out string? error)
        {
            error = null;
            var pck = ParsePck(pckPath);
            if (pck == null)
            {
                error = "Failed to parse PCK file";
                return false;
            }

            if (slotIndex < 0 || slotIndex >= pck.Entries.Count)
            {
                error = $"Invalid slot index: {slotIndex}";
                return false;
            }

            if (newMusicId < 0)
            {
                error = "Music ID must be positive";
                return false;
            }

            var scheme = DetectScheme(pck);
            // Fnv and Mixed both hash the new MusicId; only Legacy uses the offset ParsePck found.
            uint newFileId = ComputeFileIdForScheme(newMusicId, scheme, pck.LegacyOffset);

            // Check for duplicate
            for (int i = 0; i < pck.Entries.Count; i++)
            {
                // The slot's own FileId is allowed, so setting its current MusicId again succeeds.
                if (i != slotIndex && pck.Entries[i].FileId == newFileId)
                {
                    error = $"Music ID {newMusicId} is already used by slot index {i}";
                    return false;
                }
            }

            try
            {
                uint oldFileId = pck.Entries[slotIndex].FileId;
                long entryOffset = CalculateStmEntryOffset(pck, slotIndex);
                using (var fs = new FileStream(pckPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    fs.Seek(entryOffset, SeekOrigin.Begin);
                    // FileId is the entry's first field. The LUT is re-sorted right after, so slot
                    // indices can shift; callers should parse again before using an index.
                    fs.Write(BitConverter.GetBytes(newFileId), 0, 4);
                }

                // LUT must be sorted by FileId ascending.
                SortStmLutByFileId(pckPath);

                // Update metadata (FNV lookup)
                if (scheme != FileIdScheme.Legacy)
                {
                    // Mixed also records the mapping, since the new FileId is a hash the legacy
                    // formula cannot invert.
                    var metadata = LoadMetadata(pckPath) ?? new PckSlotMetadata();
                    // Drops the old FileId's mapping so it no longer resolves to this slot.
                    metadata.Entries.RemoveAll(e => e.FileId == oldFileId);
                    metadata.Entries.Add(new PckSlotMetadataEntry
                    {
                        FileId = newFileId,
                        MusicId = newMusicId,
                        HashSource = $"MUS_ID_{newMusicId}",
                        IsLegacyFormula = false
                    });
                    SaveMetadata(pckPath, metadata);
                }
                // Legacy scheme: no metadata needed — FileId = MusicId + legacyOffset (invertible)

                return true;
            }
            catch (Exception ex)
            {
                error = "Failed to write: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Extend a PCK with additional empty slots
        /// </summary>
        public bool ExtendPck(string pckPath, int additionalSlots, out string? error)
        {
            error = null;
            var pck = ParsePck(pckPath);
            if (pck == null)
            {
                error = "Failed to parse PCK file";
                return false;
            }

            if (additionalSlots <= 0)
            {
                error = "Must add at least 1 slot";
                return false;
            }

            return RebuildPckWithNewSlots(pck, additionalSlots, out error);
        }

        /// <summary>
        /// Combined add: append a new audio slot AND write all header updates in ONE rebuild.
        /// </summary>
        public bool AddSlotWithAudio(string pckPath, byte[] audioData, int musicId, uint fileId, out string? error)
        {
            error = null;
            var pck = ParsePck(pckPath);
            if (pck == null)
            {
                error = "Failed to parse PCK file";
                return false;
            }

            // Duplicate FileIds are refused before any write.
            if (pck.Entries.Any(e => e.FileId == fileId))
            {
                error = $"FileID {fileId} (0x{fileId:X8}) already exists in this PCK";
                return false;
            }

            if (!RebuildPckWithAppendedSlot(pck, audioData, fileId, out error))
                return false;

            // Update metadata — the new slot is always an FNV entry
            var meta = LoadMetadata(pckPath) ?? new PckSlotMetadata();
            // Written only after the rebuild replaced the file, so a failed rebuild leaves
            // metadata unchanged.
            meta.Entries.Add(new PckSlotMetadataEntry
            {
                FileId = fileId,
                MusicId = musicId,
                HashSource = $"MUS_ID_{musicId}",
                IsLegacyFormula = false
            });
            SaveMetadata(pckPath, meta);
            return true;
        }

        /// <summary>
        /// Rebuild PCK by appending one new slot (audio + header) — used by AddSlotWithAudio.
        /// </summary>
        private bool RebuildPckWithAppendedSlot(CustomMusicPck pck, byte[] audioData, uint fileId, out string? error)
        {
            error = null;
            var tempPath = pck.FilePath + ".tmp";

            try
            {
                // Build the full audio list: extract original slots, then append the new one.
                var allAudioData = new List<byte[]>();
                var allFileIds = new List<uint>();

                for (int i = 0; i < pck.Entries.Count; i++)
                {
                    // A slot that can't be read becomes a placeholder rather than failing the
                    // append.
                    var existingData = ExtractSlotAudio(pck, i);
                    allAudioData.Add(existingData ?? CreatePlaceholderWem());
                    allFileIds.Add(pck.Entries[i].FileId);
                }

                // Append the new audio + fileId
                allAudioData.Add(audioData);
                allFileIds.Add(fileId);

                var modifiedPck = new CustomMusicPck
                {
                    FilePath = tempPath,
                    Version = pck.Version,
                    LanguageMapSize = pck.LanguageMapSize,
                    SoundbanksLutSize = pck.SoundbanksLutSize,
                    ExternalLutSize = pck.ExternalLutSize,
                    LegacyOffset = pck.LegacyOffset,
                    Entries = new List<MusicSlotEntry>()
                };

                // Populate Entries with the Index/FileId of every slot.
                for (int i = 0; i < allFileIds.Count; i++)
                {
                    modifiedPck.Entries.Add(new MusicSlotEntry
                    {
                        Index = i,
                        FileId = allFileIds[i],
                        BlockSize = BLOCK_SIZE,
                        LanguageId = 0
                    });
                }

                // The whole pack is held in memory and written to the temp file; the original is
                // replaced only after that write succeeded.
                if (!RebuildPckExplicit(tempPath, modifiedPck, allAudioData, allFileIds, out error))
                    return false;

                ReplaceFileAtomic(tempPath, pck.FilePath);
                return true;
            }
            catch (Exception ex)
            {
                error = "Append failed: " + ex.Message;
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Core PCK rebuild with explicit fileIds array.
        /// Sorts the STM LUT and data ascending by FileId.
        /// </summary>
        private bool RebuildPckExplicit(string outputPath,
            CustomMusicPck pck,
            List<byte[]> audioDataList,
            List<uint> fileIds,
            out string? error)
        {
            error = null;

            try
            {
                int slotCount = audioDataList.Count;

                // Sort data slots by FileId ascending.
                var sortedSlots = Enumerable.Range(0, slotCount).ToArray();
                // Data blocks follow FileId order too, so LUT order and byte positions rise
                // together.
                Array.Sort(sortedSlots, (a, b) => fileIds[a].CompareTo(fileIds[b]));

                // ─── Compute header sizes ───
                const uint langMapSize = 20u;
                const uint soundbanksSize = 4u;
                // Count plus 20 bytes per entry. Example: 3 slots give 64.
                uint stmHeaderSize = (uint)(4 + slotCount * STM_ENTRY_SIZE);
                const uint externalSize = 4u;

                // The extra 20 covers version and the four table-size fields that follow
                // headerSize. Example: 3 slots give 20 + 4 + 64 + 4 + 20 = 112.
                uint headerTotalSize = langMapSize + soundbanksSize + stmHeaderSize + externalSize + 20;

                // ─── Compute block-aligned data layout ───
                uint headerEnd = 28 + headerTotalSize;
                // Rounded up to a block boundary. Up to 200 slots this is 4096; 201 slots move it
                // to 8192.
                uint dataSectionStart = (headerEnd + BLOCK_SIZE - 1) / BLOCK_SIZE * BLOCK_SIZE;

                var alignedSizes = new uint[slotCount];
                for (int i = 0; i < slotCount; i++)
                {
                    uint sz = (uint)(audioDataList[i].Length + BLOCK_SIZE - 1) / BLOCK_SIZE * BLOCK_SIZE;
                    // An empty slot still gets one block, as in ReplaceSlotAudio.
                    if (sz == 0) sz = BLOCK_SIZE;
                    alignedSizes[i] = sz;
                }

                using var fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write);
                using var writer = new BinaryWriter(fs);

                // ─── Write AKPK file header ───
                writer.Write(Encoding.ASCII.GetBytes("AKPK"));
                writer.Write(headerTotalSize);  // headerSize
                // Version is always written as 1, whatever the source PCK held.
                writer.Write((uint)1);           // version
                writer.Write(langMapSize);          // languageMapSize
                writer.Write(soundbanksSize);     // soundbanksLutSize
                writer.Write(stmHeaderSize);      // stmLutSize
                writer.Write(externalSize);         // externalLutSize = 4

                // ─── Write Language Map ───
                writer.Write((uint)1);
                writer.Write((uint)12);
                writer.Write((uint)0);
                writer.Write(Encoding.Unicode.GetBytes("sfx\0"));
                // This zero sits at offset 48 and is the 4-byte soundbanks LUT, a bank count of
                // zero. The slotCount written next sits at 52 = 28 + 20 + 4. That is the STM entry
                // count, which ParsePck and SortStmLutByFileId read at 28 + languageMapSize +
                // soundbanksLutSize.
                writer.Write((uint)0);

                // ─── Write Soundbanks LUT ───
                writer.Write((uint)slotCount);

                // ─── Write STM LUT entries ───
                uint currentOffset = dataSectionStart / BLOCK_SIZE;
                for (int p = 0; p < slotCount; p++)
                {
                    int idx = sortedSlots[p];
                    uint actualSize = (uint)audioDataList[idx].Length;
                    writer.Write(fileIds[idx]);
                    writer.Write(BLOCK_SIZE);
                    writer.Write(actualSize);
                    // Offsets count blocks from the start of the file. Example: data at 4096 gives
                    // 1; a 5000-byte slot takes 2 blocks, so the next offset is 3.
                    writer.Write(currentOffset);
                    writer.Write((uint)0);
                    currentOffset += alignedSizes[idx] / BLOCK_SIZE;
                }

                // ─── External sounds LUT ───
                writer.Write((uint)0);

                // ─── Padding ───
                long dataPos = fs.Position;
                // Fills from the end of the tables up to dataSectionStart so block offsets land on
                // the data.
                if (dataPos < dataSectionStart)
                    writer.Write(new byte[(int)((long)dataSectionStart - dataPos)]);

                // ─── Write audio data ───
                for (int p = 0; p < slotCount; p++)
                {
                    int idx = sortedSlots[p];
                    writer.Write(audioDataList[idx]);
                    // Pad each slot to its aligned size so the next slot starts at the offset
                    // written in the LUT.
                    uint pad = alignedSizes[idx] - (uint)audioDataList[idx].Length;
                    if (pad > 0)
                        writer.Write(new byte[pad]);
                }

                return true;
            }
            catch (Exception ex)
            {
                error = "Write failed: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Codec used for placeholder audio slots in newly-created PCKs.
        /// </summary>
        public enum PlaceholderCodec { Vorbis, Opus }

        /// <summary>
        /// Create a new empty PCK file with specified number of slots and fileId scheme.
        /// </summary>
        public bool CreateNewPck(
            string outputPath,
            int slotCount,
            int startMusicId,
            out string? error,
            FileIdScheme scheme = FileIdScheme.Legacy,
            long legacyOffset = MAGIC_OFFSET,
            PlaceholderCodec placeholderCodec = PlaceholderCodec.Vorbis)
        {
            error = null;
            // Upper bound that avoids OOM from massive allocations.
            if (slotCount <= 0 || slotCount > 10_000_000)
            {
                error = "Slot count must be between 1 and 10,000,000";
                return false;
            }

            try
            {
                byte[] placeholderWem;
                try
                {
                    placeholderWem = CreatePlaceholderWem(placeholderCodec);
                }
                catch (Exception ex)
                {
                    error = $"Failed to build {placeholderCodec} placeholder: {ex.Message}";
                    return false;
                }

                // The same bytes go into every slot.
                uint audioSize = (uint)placeholderWem.Length;
                uint blockSize = BLOCK_SIZE;

                // Generate fileIds sorted ascending
                var fileIds = new (uint fileId, int musicId)[slotCount];
                for (int i = 0; i < slotCount; i++)
                {
                    int musicId = startMusicId + i;
                    // Each MusicId travels with its FileId through the sort, so the metadata below
                    // pairs them correctly.
                    fileIds[i] = (ComputeFileIdForScheme(musicId, scheme, legacyOffset), musicId);
                }
                Array.Sort(fileIds, (a, b) => a.fileId.CompareTo(b.fileId));

                uint langMapSize = 20;
                uint soundbanksSize = 4;
                uint stmHeaderSize = (uint)(4 + slotCount * STM_ENTRY_SIZE);
                uint externalSize = 4;
                uint headerTotalSize = langMapSize + soundbanksSize + stmHeaderSize + externalSize + 20;
                uint frameworkHeaderEnd = 28 + headerTotalSize;
                uint dataSectionStart = (frameworkHeaderEnd + BLOCK_SIZE - 1) / BLOCK_SIZE * BLOCK_SIZE;

                using var fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write);
                using var writer = new BinaryWriter(fs);

                // ─── Header ───
                writer.Write(Encoding.ASCII.GetBytes("AKPK"));
                writer.Write(headerTotalSize);
                writer.Write((uint)1);
                writer.Write(langMapSize);
                writer.Write(soundbanksSize);
                writer.Write(stmHeaderSize);
                writer.Write(externalSize);

                // 20-byte Language Map
                writer.Write((uint)1);
                writer.Write((uint)12);
                writer.Write((uint)0);
                writer.Write(Encoding.Unicode.GetBytes("sfx\0"));
                // Same layout as RebuildPckExplicit: this zero is the soundbanks LUT and the count
                // written next is the STM entry count.
                writer.Write((uint)0);

                writer.Write((uint)slotCount);

                uint currentOffset = dataSectionStart / BLOCK_SIZE;
                for (int i = 0; i < slotCount; i++)
                {
                    writer.Write(fileIds[i].fileId);
                    writer.Write(BLOCK_SIZE);
                    writer.Write(audioSize);
                    writer.Write(currentOffset);
                    writer.Write((uint)0);
                    // Each slot takes exactly one block, so the placeholder must be no larger than
                    // BLOCK_SIZE. The single pad buffer below relies on that too.
                    currentOffset += blockSize / BLOCK_SIZE;
                }

                writer.Write((uint)0);

                // Padding
                long padPos = fs.Position;
                if (padPos < dataSectionStart)
                    writer.Write(new byte[(int)((long)dataSectionStart - padPos)]);

                // Audio data (all slots, sorted by fileId)
                byte[] pad = new byte[blockSize - audioSize];
                for (int i = 0; i < slotCount; i++)
                {
                    writer.Write(placeholderWem);
                    if (pad.Length > 0) writer.Write(pad);
                }

                // Save metadata for non-legacy schemes (FNV lookup)
                if (scheme != FileIdScheme.Legacy)
                {
                    // Fnv and Mixed ids are hashes and need this mapping; Legacy ids are inverted
                    // by subtraction.
                    var metadata = new PckSlotMetadata();
                    for (int i = 0; i < slotCount; i++)
                    {
                        metadata.Entries.Add(new PckSlotMetadataEntry
                        {
                            FileId = fileIds[i].fileId,
                            MusicId = fileIds[i].musicId,
                            HashSource = $"MUS_ID_{fileIds[i].musicId}",
                            IsLegacyFormula = false
                        });
                    }
                    SaveMetadata(outputPath, metadata);
                }

                return true;
            }
            catch (Exception ex)
            {
                error = "Failed to create PCK: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Build a new CustomMusic.pck from a list of audio files.
        /// FileIDs are determined by the chosen scheme:
        ///   - Fnv: WwiseUtilities.GetFileId("MUS_ID_N") for each placement
        ///   - Legacy: MusicIdToFileId(musicId, legacyOffset) = legacyOffset + musicId
        /// </summary>
        /// <param name="outputPath">Path for the output PCK file</param>
        /// <param name="audioFiles">List of WEM audio data</param>
        /// <param name="startMusicId">Starting Music ID for the first slot</param>
        /// <param name="error">Error message if failed</param>
        /// <param name="progress">Optional progress callback 0-100</param>
        /// <param name="scheme">FileID hashing scheme to use</param>
        public bool BuildFromFiles(
            string outputPath,
            List<byte[]> audioFiles,
            int startMusicId,
            out string? error,
            Action<int>? progress = null,
            FileIdScheme scheme = FileIdScheme.Legacy,
            long legacyOffset = MAGIC_OFFSET)
        {
            error = null;
            var slotCount = audioFiles.Count;
            if (slotCount == 0)
            {
                error = "No files to build";
                return false;
            }

            try
            {
                // Used for any null entry in audioFiles.
                var placeholderWem = CreatePlaceholderWem();

                // ─── Phase 1: Sort by target FileID ───
                var fileIds = new uint[slotCount];
                for (int logical = 0; logical < slotCount; logical++)
                {
                    int musicId = startMusicId + logical;
                    // MusicId is startMusicId plus the index in audioFiles, wherever its FileId
                    // sorts.
                    fileIds[logical] = ComputeFileIdForScheme(musicId, scheme, legacyOffset);
                }

                // Sort ascending: this guarantees PCK data sections are sorted by FileID.
                var sortedSlots = Enumerable.Range(0, slotCount).ToArray();
                Array.Sort(sortedSlots, (a, b) => fileIds[a].CompareTo(fileIds[b]));

                // ─── Phase 2: Compute layout ───
                var alignedSizes = new uint[slotCount];
                for (int i = 0; i < slotCount; i++)
                {
                    // Null entries are sized as the placeholder they are written as.
                    uint sz = (uint)((audioFiles[i]?.Length ?? placeholderWem.Length) + BLOCK_SIZE - 1) / BLOCK_SIZE * BLOCK_SIZE;
                    if (sz == 0) sz = BLOCK_SIZE;
                    alignedSizes[i] = sz;
                }

                // ─── Phase 3: File layout ───
                uint langMapSize = 20;
                uint soundbanksSize = 4;
                uint stmHeaderSize = (uint)(4 + slotCount * STM_ENTRY_SIZE);
                uint externalSize = 4;
                uint headerTotalSize = langMapSize + soundbanksSize + stmHeaderSize + externalSize + 20;

                uint frameworkHeaderEnd = 28 + headerTotalSize;
                uint dataSectionStart = (frameworkHeaderEnd + BLOCK_SIZE - 1) / BLOCK_SIZE * BLOCK_SIZE;

                // Writes straight to outputPath with no temp file; FileMode.Create overwrites an
                // existing file.
                using var fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536);
                using var writer = new BinaryWriter(fs);

                // ─── Write AKPK header ───
                writer.Write(Encoding.ASCII.GetBytes("AKPK"));
                writer.Write(headerTotalSize);
                writer.Write((uint)1);           // version
                writer.Write(langMapSize);        // languageMapSize
                writer.Write(soundbanksSize);    // soundbanksLutSize
                writer.Write(stmHeaderSize);     // stmLutSize
                writer.Write(externalSize);        // externalLutSize = 4

                // 20-byte Language Map
                writer.Write((uint)1);
                writer.Write((uint)12);
                writer.Write((uint)0);
                writer.Write(Encoding.Unicode.GetBytes("sfx\0"));
                // Same layout as RebuildPckExplicit: this zero is the soundbanks LUT and the count
                // written next is the STM entry count.
                writer.Write((uint)0);

                // ─── Write Soundbanks LUT ───
                writer.Write((uint)slotCount);

                // ─── Phase 5: Write STM entry LUT sorted by fileId ───
                // Compute data offsets in the order they'll be written (sorted by FileID).
                // This guarantees the LUT order matches the absolute byte positions in data_section.
                uint currentOffset = dataSectionStart / BLOCK_SIZE;
                for (int p = 0; p < slotCount; p++)
                {
                    int logical = sortedSlots[p];
                    uint actualSize = (uint)(audioFiles[logical]?.Length ?? placeholderWem.Length);
                    writer.Write(fileIds[logical]);
                    writer.Write(BLOCK_SIZE);
                    writer.Write(actualSize);
                    writer.Write(currentOffset);
                    writer.Write((uint)0);
                    currentOffset += alignedSizes[logical] / BLOCK_SIZE;
                }

                // External sounds LUT (empty)
                writer.Write((uint)0);

                // ─── Phase 6: Padding to 4096-byte boundary ───
                long padNeeded = dataSectionStart - fs.Position;
                if (padNeeded > 0)
                    writer.Write(new byte[padNeeded]);

                // ─── Phase 7: Write audio data in sorted order (matches LUT) ───
                for (int p = 0; p < slotCount; p++)
                {
                    int logical = sortedSlots[p];
                    var audioData = audioFiles[logical] ?? placeholderWem;
                    writer.Write(audioData);

                    uint pad = alignedSizes[logical] - (uint)audioData.Length;
                    if (pad > 0)
                        writer.Write(new byte[pad]);

                    // Reports after each slot. Example: 3 slots give 33, 66, 100.
                    if (progress != null)
                        progress((p + 1) * 100 / slotCount);
                }

                // ─── Phase 8: Save metadata (reverse lookup) for non-legacy schemes ───
                if (scheme != FileIdScheme.Legacy)
                {
                    var metadata = new PckSlotMetadata();
                    for (int p = 0; p < slotCount; p++)
                    {
                        int logical = sortedSlots[p];
                        int musicId = startMusicId + logical;
                        metadata.Entries.Add(new PckSlotMetadataEntry
                        {
                            FileId = fileIds[logical],
                            MusicId = musicId,
                            HashSource = $"MUS_ID_{musicId}",
                            IsLegacyFormula = false
                        });
                    }
                    SaveMetadata(outputPath, metadata);
                }

                return true;
            }
            catch (Exception ex)
            {
                error = "Build failed: " + ex.Message;
                return false;
            }
        }

        // ─── PRIVATE METHODS ───

        /// <summary>
        /// Create a placeholder WEM file (Vorbis format).
        /// </summary>
        private byte[] CreatePlaceholderWem()
        {
            // Cloned so a caller that changes the returned bytes can't alter the shared template.
            return (byte[])VORBIS_PLACEHOLDER_WEM.Clone();
        }

        private byte[] CreatePlaceholderWem(PlaceholderCodec codec)
        {
            if (codec == PlaceholderCodec.Opus)
                return OpusWemEncoder.BuildMinimalSilentOpusWem(2, 64000);
            return (byte[])VORBIS_PLACEHOLDER_WEM.Clone();
        }

        /// <summary>
        /// Calculate byte offset of STM entry at slotIndex
        /// </summary>
        private long CalculateStmEntryOffset(CustomMusicPck pck, int slotIndex)
        {
            // AKPK(4) + headerSize(4) + version(4) + langMapSize(4) + soundbanksLutSize(4) + stmLutSize(4) + externalLutSize(4) = 28, then STM count(4)
            return 28 + pck.LanguageMapSize + pck.SoundbanksLutSize + 4 + (slotIndex * STM_ENTRY_SIZE);
        }

        /// <summary>
        /// Rebuild PCK with replaced slot
        /// </summary>
        private bool RebuildPckWithReplacedSlot(CustomMusicPck pck, int slotIndex, byte[] newAudioData, out string? error)
        {
            error = null;
            var tempPath = pck.FilePath + ".tmp";

            try
            {
                int slotCount = pck.Entries.Count;
                var sortedSlots = Enumerable.Range(0, slotCount).ToArray();
                // Same FileId order as RebuildPckExplicit. Audio is streamed from the original
                // instead of loaded, so memory stays at one 80 KB buffer.
                Array.Sort(sortedSlots, (a, b) => pck.Entries[a].FileId.CompareTo(pck.Entries[b].FileId));

                uint langMapSize = 20u;
                uint soundbanksSize = 4u;
                uint stmHeaderSize = (uint)(4 + slotCount * STM_ENTRY_SIZE);
                uint externalSize = 4u;

                uint headerTotalSize = langMapSize + soundbanksSize + stmHeaderSize + externalSize + 20;
                uint headerEnd = 28 + headerTotalSize;
                uint dataSectionStart = (headerEnd + BLOCK_SIZE - 1) / BLOCK_SIZE * BLOCK_SIZE;

                var alignedSizes = new uint[slotCount];
                var actualSizes = new uint[slotCount];
                for (int i = 0; i < slotCount; i++)
                {
                    // Only the replaced slot takes a new size; the others copy exactly FileSize
                    // bytes.
                    actualSizes[i] = i == slotIndex ? (uint)newAudioData.Length : pck.Entries[i].FileSize;
                    uint sz = (actualSizes[i] + BLOCK_SIZE - 1) / BLOCK_SIZE * BLOCK_SIZE;
                    if (sz == 0) sz = BLOCK_SIZE;
                    alignedSizes[i] = sz;
                }

                // The original stays open for reading while the temp file is written.
                using var reader = new FileStream(pck.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None);
                using var writer = new BinaryWriter(fs);

                writer.Write(Encoding.ASCII.GetBytes("AKPK"));
                writer.Write(headerTotalSize);
                writer.Write((uint)1);
                writer.Write(langMapSize);
                writer.Write(soundbanksSize);
                writer.Write(stmHeaderSize);
                writer.Write(externalSize);

                writer.Write((uint)1);
                writer.Write((uint)12);
                writer.Write((uint)0);
                writer.Write(Encoding.Unicode.GetBytes("sfx\0"));
                // Same layout as RebuildPckExplicit: this zero is the soundbanks LUT and the count
                // written next is the STM entry count.
                writer.Write((uint)0);

                writer.Write((uint)slotCount);

                uint currentOffset = dataSectionStart / BLOCK_SIZE;
                for (int p = 0; p < slotCount; p++)
                {
                    int logical = sortedSlots[p];
                    writer.Write(pck.Entries[logical].FileId);
                    writer.Write(BLOCK_SIZE);
                    writer.Write(actualSizes[logical]);
                    writer.Write(currentOffset);
                    writer.Write((uint)0);
                    currentOffset += alignedSizes[logical] / BLOCK_SIZE;
                }

                writer.Write((uint)0);

                // Padding
                long padNeeded = (long)fs.Position;
                if (padNeeded < dataSectionStart)
                {
                    writer.Write(new byte[(int)((long)dataSectionStart - padNeeded)]);
                }

                // ─── Stream audio data in sorted order (matches LUT order) ───
                const int copyBufferSize = 81920; // 80 KB buffer

                var audioBuffer = new byte[copyBufferSize];

                for (int p = 0; p < slotCount; p++)
                {
                    int logical = sortedSlots[p];
                    uint copySize = actualSizes[logical];

                    if (logical == slotIndex)
                    {
                        writer.Write(newAudioData);
                    }
                    else
                    {
                        var entry = pck.Entries[logical];
                        // Seeks to each slot's own offset, so the order of slots in the source
                        // doesn't matter.
                        reader.Seek((long)entry.ByteOffset, SeekOrigin.Begin);
                        long remaining = (long)entry.FileSize;
                        while (remaining > 0)
                        {
                            int chunk = (int)Math.Min(audioBuffer.Length, remaining);
                            int read = reader.Read(audioBuffer, 0, chunk);
                            // Zero means the source ended early; the partial temp file is deleted
                            // and the original is left in place.
                            if (read <= 0)
                            {
                                // Source file was truncated or seek went wrong.
                                // Abort cleanly so we never corrupt the output.
                                error = $"Failed to read slot {logical} " +
                                        $"(FileId=0x{entry.FileId:X8}, expected {entry.FileSize} bytes, " +
                                        $"got {entry.FileSize - remaining}). " +
                                        $"Source PCK may be truncated. Aborting rebuild to avoid data loss.";
                                try { fs.Close(); File.Delete(tempPath); } catch { }
                                return false;
                            }
                            fs.Write(audioBuffer, 0, read);
                            remaining -= read;
                        }
                    }

                    uint pad = alignedSizes[logical] - copySize;
                    if (pad > 0)
                    {
                        // Write padding in chunks to avoid large allocation
                        int zeroPad = (int)Math.Min(pad, 8192);
                        var zeros = new byte[zeroPad];
                        long remaining = pad;
                        while (remaining > 0)
                        {
                            int chunk = (int)Math.Min((long)zeros.Length, remaining);
                            fs.Write(zeros, 0, chunk);
                            remaining -= chunk;
                        }
                    }
                }

                // Flush and close both writer and stream BEFORE the atomic swap.
                // This ensures all data is on disk before we replace the target file.
                writer.Flush();
                fs.Flush();
                writer.Dispose();
                fs.Dispose();
                // The reader holds the destination file open and must be closed before the swap.
                // The using declarations dispose again on exit, which has no further effect.
                reader.Dispose();

                ReplaceFileAtomic(tempPath, pck.FilePath);

                return true;
            }
            catch (Exception ex)
            {
                error = "Rebuild failed: " + ex.Message;
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Rebuild PCK with additional slots
        /// </summary>
        private bool RebuildPckWithNewSlots(CustomMusicPck pck, int additionalSlots, out string? error)
        {
            error = null;
            var tempPath = pck.FilePath + ".tmp";

            try
            {
                // 1. Extract all existing audio data
                var audioDataList = new List<byte[]>();
                for (int i = 0; i < pck.Entries.Count; i++)
                {
                    var data = ExtractSlotAudio(pck, i);
                    // Use actual data, or placeholder if empty
                    audioDataList.Add(data ?? CreatePlaceholderWem());
                }

                // 2. Add placeholders
                var placeholder = CreatePlaceholderWem();
                for (int i = 0; i < additionalSlots; i++)
                {
                    // The same placeholder array is added for every new slot; it is only read,
                    // never changed.
                    audioDataList.Add(placeholder);
                }

                // 3. Create new entries list for build
                // For Legacy-scheme PCKs: sequential fileIds starting at the first entry's FileId
                // For FNV-scheme PCKs: allocate new free MusicId, compute via WwiseHash, update metadata
                var scheme = DetectScheme(pck);
                // Read before any change so new entries are added to what is already stored.
                var existingMetadata = LoadMetadata(pck.FilePath);

                var tempPck = new CustomMusicPck
                {
                    FilePath = tempPath,
                    Version = pck.Version,
                    LanguageMapSize = pck.LanguageMapSize,
                    SoundbanksLutSize = pck.SoundbanksLutSize,
                    ExternalLutSize = pck.ExternalLutSize,
                    LegacyOffset = pck.LegacyOffset,
                    Entries = new List<MusicSlotEntry>()
                };

                int newTotalSlots = pck.Entries.Count + additionalSlots;

                if (scheme == FileIdScheme.Legacy)
                {
                    // Every slot, old and new, gets fileIdBase + index, where fileIdBase is the
                    // first parsed entry's FileId. Example: base 1,080,000,000 and 5 slots give
                    // 1,080,000,000 to 1,080,000,004, with audio kept in index order.
                    uint fileIdBase = pck.Entries.Count > 0 ? pck.Entries[0].FileId : FILEID_BASE;
                    for (int i = 0; i < newTotalSlots; i++)
                    {
                        tempPck.Entries.Add(new MusicSlotEntry
                        {
                            Index = i,
                            FileId = fileIdBase + (uint)i,
                            BlockSize = BLOCK_SIZE,
                            LanguageId = 0
                        });
                    }
                }
                else
                {
                    // Copy existing entries
                    for (int i = 0; i < pck.Entries.Count; i++)
                    {
                        tempPck.Entries.Add(new MusicSlotEntry
                        {
                            Index = i,
                            FileId = pck.Entries[i].FileId,
                            BlockSize = BLOCK_SIZE,
                            LanguageId = pck.Entries[i].LanguageId
                        });
                    }

                    // Allocate new music IDs for placeholder slots
                    int nextMusicId = GetNextMusicId(pck, MUSIC_ID_OFFSET);
                    // Holds both existing and newly allocated ids, so a MusicId bumped by the
                    // probe is not handed out twice.
                    var usedFileIds = new HashSet<uint>(pck.Entries.Select(e => e.FileId));
                    var metadata = existingMetadata ?? new PckSlotMetadata();

                    for (int i = 0; i < additionalSlots; i++)
                    {
                        int musicId = nextMusicId + i;
                        // Mixed hashes here as well, like Fnv.
                        uint fileId = ComputeFileIdForScheme(musicId, scheme, pck.LegacyOffset);

                        // Collision probe
                        while (usedFileIds.Contains(fileId))
                        {
                            // Step to the next MusicId until the FileId is unused.
                            musicId++;
                            fileId = ComputeFileIdForScheme(musicId, scheme, pck.LegacyOffset);
                        }
                        usedFileIds.Add(fileId);

                        tempPck.Entries.Add(new MusicSlotEntry
                        {
                            Index = pck.Entries.Count + i,
                            FileId = fileId,
                            BlockSize = BLOCK_SIZE,
                            LanguageId = 0
                        });

                        metadata.Entries.Add(new PckSlotMetadataEntry
                        {
                            FileId = fileId,
                            MusicId = musicId,
                            HashSource = $"MUS_ID_{musicId}",
                            IsLegacyFormula = false
                        });
                    }

                    SaveMetadata(pck.FilePath, metadata);
                }

                // RebuildPck sorts by FileId, so the new slots can land anywhere in the LUT.
                if (!RebuildPck(tempPath, tempPck, audioDataList, out error))
                    return false;

                ReplaceFileAtomic(tempPath, pck.FilePath);

                return true;
            }
            catch (Exception ex)
            {
                error = "Extend failed: " + ex.Message;
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Rebuild PCK from scratch with new audio data
        /// </summary>
        private bool RebuildPck(string outputPath, CustomMusicPck pck, List<byte[]> audioDataList, out string? error)
        {
            var fileIds = pck.Entries.Select(e => e.FileId).ToList();
            return RebuildPckExplicit(outputPath, pck, audioDataList, fileIds, out error);
        }

        /// <summary>
        /// Atomically replace destPath with tempPath.
        /// </summary>
        private static void ReplaceFileAtomic(string tempPath, string destPath)
        {
            // No existing file: a plain move is enough.
            if (!File.Exists(destPath))
            {
                File.Move(tempPath, destPath);
                return;
            }

            // Remove any stale backup; File.Replace writes a fresh one.
            var backupPath = destPath + ".replace-backup";
            try
            {
                if (File.Exists(backupPath))
                    File.Delete(backupPath);
            }
            catch { }

            try
            {
                // Swaps in one step and leaves the original at backupPath, which is deleted on
                // success. Other exception types propagate without the fallback.
                File.Replace(tempPath, destPath, backupPath, ignoreMetadataErrors: true);
                // Replace succeeded — clean up the backup of the original
                try
                {
                    if (File.Exists(backupPath))
                        File.Delete(backupPath);
                }
                catch { }
                return;
            }
            catch (PlatformNotSupportedException) { }
            catch (IOException) { }

            // Fallback: not available on some cross-volume / permission scenarios.
            // Move the original to a .pre-swap-backup first, then move temp over it.
            // If the second move fails, the original still exists as .pre-swap-backup.
            var preSwapBackup = destPath + ".pre-swap-backup";
            try
            {
                if (File.Exists(preSwapBackup))
                    File.Delete(preSwapBackup);
            }
            catch { }

            // If this move fails, the exception propagates and the temp file remains.
            File.Move(destPath, preSwapBackup);
            try
            {
                File.Move(tempPath, destPath);
                // Success — remove the backup.
                try { File.Delete(preSwapBackup); } catch { }
            }
            catch
            {
                // CRITICAL: restore the original so the user doesn't lose their file.
                try { File.Move(preSwapBackup, destPath); } catch { }
                // Rethrow after restoring so the caller sees the failure.
                throw;
            }
        }
    }
}
