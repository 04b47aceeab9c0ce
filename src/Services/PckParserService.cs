/*
 * Plain data holders for a parsed PCK package. PckFileInfo carries the header fields and the list
 * of PckEmbeddedFile entries, and each entry holds its position, sizes, identifiers and audio
 * properties. The three result classes report the outcome of a replace, a replace preview and an
 * add-slots operation. Beyond two computed properties there is no logic or validation, so the code
 * that fills these objects alone keeps their values consistent.
 */
using System;
using System.Collections.Generic;

namespace SoundFactory.Services
{
    /// <summary>
    /// Informacion del archivo PCK cargado.
    /// </summary>
    public class PckFileInfo
    {
        public string FilePath { get; set; } = "";
        public string FileName { get; set; } = "";
        public long FileSize { get; set; }
        public uint HeaderSize { get; set; }
        public uint Version { get; set; }
        public uint LanguageMapSize { get; set; }
        public long EntryTableOffset { get; set; }
        public bool IsBigEndian { get; set; }
        /// <summary>
        /// Unlike the other string properties, DetectedCodec has no initializer and starts as null,
        /// so readers must handle a missing value.
        /// </summary>
        public string DetectedCodec { get; set; }
        public string ParseMethod { get; set; } = "Header"; 
        public List<string> Languages { get; set; } = new();
        public List<PckEmbeddedFile> EmbeddedFiles { get; set; } = new();
        public int BeEntrySize { get; set; } = 20;

        public string WwiseVersionEstimate
        {
            get
            {
                // Header versions 1 to 5 map to fixed ranges. Anything above 5 embeds the number,
                // so version 7 gives "2024+ (v7)", and 0 falls through to "Unknown (v0)".
                return Version switch
                {
                    1 => "2016-2019",
                    2 => "2019-2021",
                    3 => "2021-2022",
                    4 => "2022-2023",
                    5 => "2023-2024",
                    _ when Version > 5 => $"2024+ (v{Version})",
                    _ => $"Unknown (v{Version})"
                };
            }
        }
    }

    /// <summary>
    /// Archivo embebido dentro de un PCK.
    /// </summary>
    public class PckEmbeddedFile
    {
        public string Category { get; set; } = "";
        public string Name { get; set; } = "";
        public int Index { get; set; }
        public long Offset { get; set; }
        public uint BlockOffset { get; set; }      // 4-byte block offset in slot
        public long HeaderEntryOffset { get; set; } // Offset in PCK header where this file's entry starts (for updating offset/size)
        public uint Size { get; set; }
        public uint SlotSize { get; set; } // For replacement compatibility check
        public uint BlockSize { get; set; }
        public uint FileId { get; set; }
        public uint FolderId { get; set; }
        public uint LanguageIndex { get; set; }
        public string Codec { get; set; } = "";
        public EmbeddedFileType FileType { get; set; }

        // Audio properties
        public int SampleRate { get; set; }
        public int Channels { get; set; }
        public int BitsPerSample { get; set; }
        public uint ByteRate { get; set; }
        public double DurationSeconds { get; set; }
        public long TotalSamples { get; set; }

        /// <summary>
        /// Recomputed on every read from DurationSeconds; TimeSpan.FromSeconds throws for NaN or
        /// for values outside the TimeSpan range.
        /// </summary>
        public TimeSpan Duration => TimeSpan.FromSeconds(DurationSeconds);
        public string DurationFormatted
        {
            get
            {
                // The negated comparison also rejects NaN, since NaN > 0 is false, so zero,
                // negative and NaN durations show "??:??" before Duration is ever touched.
                if (!(DurationSeconds > 0)) return "??:??";
                // For example, 3725.5 seconds renders "01:02:05.50" and 125.5 renders "02:05.50".
                // Because hh is the hour within a day, whole days are dropped from 24 hours on.
                if (Duration.TotalHours >= 1)
                    return Duration.ToString(@"hh\:mm\:ss\.ff");
                return Duration.ToString(@"mm\:ss\.ff");
            }
        }
    }

    /// <summary>
    /// Resultado de operacion de reemplazo.
    /// </summary>
    public class PckReplaceResult
    {
        public bool Success { get; set; }
        public uint OriginalSize { get; set; }
        public uint NewSize { get; set; }
        public uint SlotSize { get; set; }
        public string Message { get; set; } = "";
        public string Method { get; set; } = "";
        public string OutputPath { get; set; } = "";
    }

    /// <summary>
    /// Preview de reemplazo: informa si cabe, si necesita reconstrucción, tamaño, etc.
    /// </summary>
    public class PckReplacePreview
    {
        public bool IsValid { get; set; }
        public int TargetIndex { get; set; }
        public string TargetName { get; set; } = "";
        public uint OriginalSize { get; set; }
        public uint NewSize { get; set; }
        public uint SlotSize { get; set; }
        public bool FitsInSlot { get; set; }
        public bool RequiresRebuild { get; set; }
        public string Message { get; set; } = "";
    }

    /// <summary>
    /// Resultado de operación de añadir slots a un PCK.
    /// </summary>
    public class PckAddSlotsResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        /// <summary>
        /// Nothing here ties AddedCount to NewCount minus OriginalCount or to the length of
        /// NewFileIds; the code that fills the result must keep them in step.
        /// </summary>
        public int OriginalCount { get; set; }
        public int NewCount { get; set; }
        public int AddedCount { get; set; }
        public string OutputPath { get; set; } = "";
        public List<uint> NewFileIds { get; set; } = new();
    }
}
