using System;
using System.Buffers.Binary;
using System.IO;

namespace SoundFactory.Services;

/// <summary>
/// Rewrites a RIFX Vorbis WEM with the 66-byte fmt chunk into the older shape
/// with a 40-byte fmt chunk and a 52-byte vorb chunk.
///
/// Input layout:
///     fmt  (0x42, 66 bytes)
///
/// Output layout:
///     fmt  (0x28, 40 bytes)  -- WAVEFORMATEXTENSIBLE-style header
///     vorb (0x34, 52 bytes)
///     data
/// </summary>
public static class WwiseLegacyWemConverter
{
    private static readonly byte[] PCM_SUBFORMAT_GUID =
    [
        0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x10, 0x00,
        0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71
    ];

    private const uint MAGIC_1   = 0x5D706504;
    private const uint MAGIC_2   = 0x080B0000;
    private const uint CONST_DD  = 0xDD;

    /// <summary>
    /// Convert a modern WEM to the legacy 0x28 + 0x34 layout.
    /// Returns null on success, or an error message when the file doesn't look
    /// like the expected RIFX shape (caller can decide what to do with it).
    /// </summary>
    public static string? ConvertToSvR11Format(string inputPath, string? outputPath = null)
    {
        try
        {
            byte[] src = File.ReadAllBytes(inputPath);
            // 12 bytes is the RIFX header: id, size and form type. Chunks start right after it.
            if (src.Length < 12 ||
                src[0] != (byte)'R' || src[1] != (byte)'I' || src[2] != (byte)'F' || src[3] != (byte)'X')
            {
                return "Input is not RIFX: " + inputPath;
            }

            // Walk top-level chunks, gathering fmt / data / vorb positions.
            int fmtStart = -1; int fmtSize = 0;
            int dataStart = -1; int dataSize = 0;
            bool hasLegacyVorb = false;

            int p = 12;
            while (p + 8 <= src.Length)
            {
                string id  = System.Text.Encoding.ASCII.GetString(src, p, 4);
                // RIFX stores sizes big-endian.
                uint   sz  = BinaryPrimitives.ReadUInt32BigEndian(src.AsSpan(p + 4, 4));
                // A chunk that claims more bytes than remain ends the walk. Chunks found before it
                // are still used.
                if (sz > (uint)(src.Length - p - 8)) break;
                // If fmt or data appears twice, the later chunk wins.
                if (id == "fmt ") { fmtStart = p + 8; fmtSize = (int)sz; }
                else if (id == "data") { dataStart = p + 8; dataSize = (int)sz; }
                else if (id == "vorb") { hasLegacyVorb = true; }
                p += 8 + (int)sz;
                // Chunks sit on even offsets. A 67-byte body at p = 12 moves p to 87, then to 88.
                if ((p & 1) != 0) p++;
            }

            if (fmtStart < 0 || dataStart < 0)
                return "Missing fmt or data chunk in " + inputPath;

            // Already the legacy layout: 40-byte fmt plus a vorb chunk.
            if (hasLegacyVorb && fmtSize == 40)
            {
                if (outputPath != null) File.WriteAllBytes(outputPath, src);
                return null;
            }

            if (fmtSize != 66)
                return $"Unexpected fmt chunk size {fmtSize} (expected 66 for Wwise 2015 Vorbis). " +
                       $"This converter only handles the 2015 → 2011 reshape.";

            // Pull the fields we need from the modern fmt.
            var fmt = src.AsSpan(fmtStart, 66);
            ushort formatTag       = BinaryPrimitives.ReadUInt16BigEndian(fmt[0..2]);
            ushort channels        = BinaryPrimitives.ReadUInt16BigEndian(fmt[2..4]);
            uint   sampleRate      = BinaryPrimitives.ReadUInt32BigEndian(fmt[4..8]);
            uint   byteRate        = BinaryPrimitives.ReadUInt32BigEndian(fmt[8..12]);
            uint   bitsPerSample   = BinaryPrimitives.ReadUInt32BigEndian(fmt[20..24]);
            uint   samples1        = BinaryPrimitives.ReadUInt32BigEndian(fmt[24..28]);
            uint   samples2        = BinaryPrimitives.ReadUInt32BigEndian(fmt[28..32]);
            uint   one             = BinaryPrimitives.ReadUInt32BigEndian(fmt[32..36]);
            uint   unk4            = BinaryPrimitives.ReadUInt32BigEndian(fmt[36..40]);
            uint   unk40           = BinaryPrimitives.ReadUInt32BigEndian(fmt[40..44]);
            uint   blockSize       = BinaryPrimitives.ReadUInt32BigEndian(fmt[52..56]);
            uint   unk56           = BinaryPrimitives.ReadUInt32BigEndian(fmt[56..60]);

            // -----------------------------------------------------------------
            // Build the 40-byte legacy fmt (WAVEFORMATEXTENSIBLE).
            // -----------------------------------------------------------------
            byte[] newFmt = new byte[40];
            BinaryPrimitives.WriteUInt16BigEndian(newFmt.AsSpan(0, 2), formatTag);
            BinaryPrimitives.WriteUInt16BigEndian(newFmt.AsSpan(2, 2), channels);
            BinaryPrimitives.WriteUInt32BigEndian(newFmt.AsSpan(4, 4), sampleRate);
            BinaryPrimitives.WriteUInt32BigEndian(newFmt.AsSpan(8, 4), byteRate);
            BinaryPrimitives.WriteUInt16BigEndian(newFmt.AsSpan(16, 2), 22);          // extensible extra size
            BinaryPrimitives.WriteUInt16BigEndian(newFmt.AsSpan(18, 2), 16);          // valid bits per sample
            BinaryPrimitives.WriteUInt32BigEndian(newFmt.AsSpan(20, 4), bitsPerSample == 0 ? 0u : bitsPerSample);
            Array.Copy(PCM_SUBFORMAT_GUID, 0, newFmt, 24, 16);

            // -----------------------------------------------------------------
            // Build the 52-byte legacy vorb chunk.
            // The U32s are BE in the file.
            // -----------------------------------------------------------------
            byte[] vorb = new byte[52];
            BinaryPrimitives.WriteUInt32BigEndian(vorb.AsSpan(0, 4),   samples1);
            BinaryPrimitives.WriteUInt32BigEndian(vorb.AsSpan(4, 4),   samples2);
            BinaryPrimitives.WriteUInt32BigEndian(vorb.AsSpan(8, 4),   0u);
            BinaryPrimitives.WriteUInt32BigEndian(vorb.AsSpan(12,4),   CONST_DD);
            BinaryPrimitives.WriteUInt32BigEndian(vorb.AsSpan(16,4),   unk4);
            BinaryPrimitives.WriteUInt32BigEndian(vorb.AsSpan(20,4),   one);
            BinaryPrimitives.WriteUInt32BigEndian(vorb.AsSpan(24,4),   0u);
            BinaryPrimitives.WriteUInt32BigEndian(vorb.AsSpan(28,4),   CONST_DD);
            BinaryPrimitives.WriteUInt32BigEndian(vorb.AsSpan(32,4),   unk40);
            BinaryPrimitives.WriteUInt32BigEndian(vorb.AsSpan(36,4),   blockSize);
            BinaryPrimitives.WriteUInt32BigEndian(vorb.AsSpan(40,4),   unk56);
            BinaryPrimitives.WriteUInt32BigEndian(vorb.AsSpan(44,4),   MAGIC_1);
            BinaryPrimitives.WriteUInt32BigEndian(vorb.AsSpan(48,4),   MAGIC_2);

            // -----------------------------------------------------------------
            // Emit the new RIFX: RIFF header + fmt (40) + vorb (52) + data.
            // -----------------------------------------------------------------
            int newHeaderSize = 4 + (8 + 40) + (8 + 52) + (8 + dataSize);  // "WAVE" + chunks + data
            // Overwriting the input works because src already holds the whole file before
            // FileMode.Create truncates it.
            outputPath ??= inputPath;

            using var fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write);
            using var bw = new BinaryWriter(fs);

            bw.Write(new byte[] { (byte)'R', (byte)'I', (byte)'F', (byte)'X' });
            WriteU32Be(bw, (uint)(newHeaderSize));
            bw.Write(new byte[] { (byte)'W', (byte)'A', (byte)'V', (byte)'E' });

            bw.Write(new byte[] { (byte)'f', (byte)'m', (byte)'t', (byte)' ' });
            WriteU32Be(bw, 40u);
            bw.Write(newFmt);

            bw.Write(new byte[] { (byte)'v', (byte)'o', (byte)'r', (byte)'b' });
            WriteU32Be(bw, 52u);
            bw.Write(vorb);

            bw.Write(new byte[] { (byte)'d', (byte)'a', (byte)'t', (byte)'a' });
            WriteU32Be(bw, (uint)dataSize);
            bw.Write(src, dataStart, dataSize);

            bw.Flush();
            return null;
        }
        catch (Exception ex)
        {
            return "WwiseLegacyWemConverter failed: " + ex.Message;
        }
    }

    /// <summary>
    /// BinaryWriter writes integers little-endian, so the bytes are emitted by hand, high byte
    /// first, to match RIFX.
    /// </summary>
    private static void WriteU32Be(BinaryWriter bw, uint v)
    {
        bw.Write((byte)(v >> 24));
        bw.Write((byte)(v >> 16));
        bw.Write((byte)(v >> 8));
        bw.Write((byte)(v    ));
    }
}
