/*
 * Converts a little-endian RIFF file to big-endian RIFX by swapping bytes in a single in-memory
 * copy of the file. It swaps the header size, each chunk size and the numeric fields of the "fmt "
 * and "vorb" chunks. The result is written to outputPath, or over the input when no output path is
 * given. ConvertRiffToRifx walks the chunks and hands offsets into the shared array to the Flip
 * helpers, which swap bytes in place. It returns null on success and an error message on failure
 * instead of throwing.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace SoundFactory.Services
{
    /// <summary>
    /// Converts a little-endian RIFF file to big-endian RIFX.
    /// </summary>
    public static class WemEndianConverter
    {
        public static string? ConvertRiffToRifx(string inputPath, string? outputPath = null)
        {
            try
            {
                byte[] data = File.ReadAllBytes(inputPath);
                if (data.Length < 12)
                    return "File too small to be a RIFF";

                string magic = Encoding.ASCII.GetString(data, 0, 4);
                // RIFX input is written out unchanged only when outputPath is given; otherwise
                // nothing is written.
                if (magic == "RIFX") // already big-endian
                {
                    if (outputPath != null) File.WriteAllBytes(outputPath, data);
                    return null;
                }
                if (magic != "RIFF") return "Expected RIFF or RIFX, got '" + magic + "'";

                // Convert RIFF → RIFX
                data[0] = (byte)'R'; data[1] = (byte)'I'; data[2] = (byte)'F'; data[3] = (byte)'X';

                // Flip RIFF file size
                FlipU32(data, 4);

                // Walk chunks and convert
                int off = 12;
                while (off + 8 <= data.Length)
                {
                    string chunkId = Encoding.ASCII.GetString(data, off, 4);
                    // The size is read little-endian before its bytes are flipped. A chunk
                    // claiming more bytes than remain ends the walk, and it and any later chunks
                    // keep their original byte order.
                    uint chunkSize = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(off + 4, 4));
                    if ((long)chunkSize > data.Length - off - 8) break;

                    int dataOff = off + 8;
                    int dataSz = (int)chunkSize;
                    FlipU32(data, off + 4);  // flip chunk size

                    switch (chunkId)
                    {
                        case "fmt ": FlipFmtChunk(data, dataOff, dataSz); break;
                        case "vorb": FlipVorbChunk(data, dataOff, dataSz); break;
                        case "data": break; // raw PCM/audio, no fields to flip
                        // Other chunks stay as-is
                        case "JUNK": break;
                        case "LIST": break;
                        case "seek": break;
                        case "cue ": break;
                    }

                    // Chunks are padded to even length: a chunk at offset 12 with size 17 ends at
                    // 37, so the next one starts at 38.
                    off = dataOff + dataSz;
                    if ((off & 1) != 0) off++;
                }

                string output = outputPath ?? inputPath;
                File.WriteAllBytes(output, data);
                return null;
            }
            catch (Exception ex)
            {
                return "WemEndianConverter failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Each field is swapped only if the chunk is long enough to hold it whole, so a 16-byte
        /// fmt chunk gets its first six fields swapped. From byte 40 on, the remaining words are
        /// swapped 4 bytes at a time.
        /// </summary>
        private static void FlipFmtChunk(byte[] b, int off, int size)
        {
            if (size >= 2)  FlipU16(b, off);      // wFormatTag
            if (size >= 4)  FlipU16(b, off + 2);  // nChannels
            if (size >= 8)  FlipU32(b, off + 4);  // nSamplesPerSec
            if (size >= 12) FlipU32(b, off + 8);  // nAvgBytesPerSec
            if (size >= 14) FlipU16(b, off + 12); // nBlockAlign
            if (size >= 16) FlipU16(b, off + 14); // wBitsPerSample
            if (size >= 18) FlipU16(b, off + 16); // cbSize (extra bytes)
            if (size >= 20) FlipU16(b, off + 18); // wValidBitsPerSample
            if (size >= 24) FlipU32(b, off + 20); // dwChannelMask
            if (size >= 28) FlipU32(b, off + 24); // SubFormat part 1
            if (size >= 30) FlipU16(b, off + 28); // SubFormat part 2
            if (size >= 32) FlipU16(b, off + 30); // SubFormat part 3
            for (int i = 40; i + 4 <= size; i += 4) FlipU32(b, off + i); // remaining fields
        }

        /// <summary>
        /// Only whole 4-byte words are swapped; a 42-byte chunk has ten words swapped and its last
        /// two bytes kept.
        /// </summary>
        private static void FlipVorbChunk(byte[] b, int off, int size)
        {
            // Every 32-bit field of the vorb chunk is flipped
            for (int i = 0; i + 4 <= size; i += 4)
                FlipU32(b, off + i);
        }

        private static void FlipU16(byte[] b, int i) { byte t = b[i]; b[i] = b[i+1]; b[i+1] = t; }

        /// <summary>
        /// Reverses four bytes in place, so 01 02 03 04 becomes 04 03 02 01; applying it twice
        /// restores the original.
        /// </summary>
        private static void FlipU32(byte[] b, int i)
        {
            byte t0 = b[i], t1 = b[i+1], t2 = b[i+2], t3 = b[i+3];
            b[i] = t3; b[i+1] = t2; b[i+2] = t1; b[i+3] = t0;
        }
    }
}
