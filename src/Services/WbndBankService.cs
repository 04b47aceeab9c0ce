/*
 * Reads "DNBW" sound-bank files from a byte array held in memory and slices out each entry's audio
 * bytes. Parse reads a fixed header (magic, seven big-endian 32-bit fields, a bank name at 0x42
 * and an entry count at 0x80). It then reads a table of 32-byte entries from 0x90 and derives
 * codec, sample rate and duration from their fields. The resulting WbndFile keeps the whole file
 * in RawData. ExtractEntryData uses that copy and the header's data offset to find each entry's
 * bytes. Values are read big-endian, except that the entry count can fall back to little-endian.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SoundFactory.Services
{
    public class WbndBankService
    {
        public class WbndHeader
        {
            public string Magic { get; set; } = "DNBW";
            public uint Version { get; set; }
            public uint HeaderSize { get; set; }
            public uint DataOffset { get; set; }
            public uint EntryTableOffset { get; set; }
            public uint StringTableOffset { get; set; }
            public uint StringTableSize { get; set; }
            public uint TotalSize { get; set; }
            public string BankName { get; set; } = "";
            public int EntryCount { get; set; }
        }

        /// <summary>
        /// WwiseId through SampleInfo are the eight big-endian 32-bit words of one table entry, in
        /// order. The remaining properties are derived by ParseEntries.
        /// </summary>
        public class WbndEntry
        {
            public uint WwiseId { get; set; }
            public uint WwiseIdAlt { get; set; }
            public uint DurationInfo { get; set; }
            public uint CodecFlags { get; set; }
            public long DataOffset { get; set; }
            public uint DataSize { get; set; }
            public uint Flags2 { get; set; }
            public uint SampleInfo { get; set; }
            public double Duration { get; set; }
            public int SampleRate { get; set; }
            public int Channels { get; set; }
            public string Name { get; set; } = "";
            public string Codec { get; set; } = "Unknown";
        }

        public class WbndFile
        {
            public WbndHeader Header { get; set; } = new();
            public List<WbndEntry> Entries { get; set; } = new();
            public byte[]? RawData { get; set; }  // Store entire file for extraction
            public string FilePath { get; set; } = "";
        }

        /// <summary>
        /// Compares only the first four bytes with the ASCII "DNBW" magic. A missing or unreadable
        /// file gives false instead of throwing.
        /// </summary>
        public static bool IsWbndFile(string filePath)
        {
            try
            {
                using var fs = File.OpenRead(filePath);
                if (fs.Length < 4) return false;
                var data = new byte[4];
                fs.Read(data, 0, 4);
                return data[0] == 'D' && data[1] == 'N' && data[2] == 'B' && data[3] == 'W';
            }
            catch { return false; }
        }

        public static bool IsWbndData(byte[] data)
        {
            if (data.Length < 4) return false;
            return data[0] == 'D' && data[1] == 'N' && data[2] == 'B' && data[3] == 'W';
        }

        /// <summary>
        /// Loads the whole file into memory before parsing. Only this overload sets FilePath.
        /// </summary>
        public WbndFile Parse(string filePath)
        {
            var fileBytes = File.ReadAllBytes(filePath);
            var wbnd = Parse(fileBytes);
            wbnd.FilePath = filePath;
            return wbnd;
        }

        public WbndFile Parse(byte[] data)
        {
            // RawData holds the caller's array itself, not a copy, so later changes to that array
            // are seen by ExtractEntryData.
            var wbnd = new WbndFile { RawData = data };
            using var ms = new MemoryStream(data);
            using var reader = new BinaryReader(ms);
            
            wbnd.Header = ParseHeader(reader);
            wbnd.Entries = ParseEntries(reader, wbnd.Header, data);
            return wbnd;
        }

        private WbndHeader ParseHeader(BinaryReader reader)
        {
            var header = new WbndHeader();
            // The magic is stored as read and not checked, so use IsWbndData or IsWbndFile first
            // to tell bank files apart.
            header.Magic = Encoding.ASCII.GetString(reader.ReadBytes(4));
            header.Version = ReadUInt32BE(reader);
            header.HeaderSize = ReadUInt32BE(reader);
            header.DataOffset = ReadUInt32BE(reader);
            header.EntryTableOffset = ReadUInt32BE(reader);
            header.StringTableOffset = ReadUInt32BE(reader);
            header.StringTableSize = ReadUInt32BE(reader);
            header.TotalSize = ReadUInt32BE(reader);

            // Bank name at offset 0x42, max 64 chars until null
            reader.BaseStream.Seek(0x42, SeekOrigin.Begin);
            var nameBytes = new List<byte>();
            byte b;
            // Stops at a zero byte or after 64 bytes. If the name runs to the end of the data
            // without a zero byte, ReadByte throws at end of stream.
            while ((b = reader.ReadByte()) != 0 && nameBytes.Count < 64)
            {
                nameBytes.Add(b);
            }
            header.BankName = Encoding.ASCII.GetString(nameBytes.ToArray());

            // Entry count at offset 0x80
            reader.BaseStream.Seek(0x80, SeekOrigin.Begin);
            header.EntryCount = (int)ReadUInt32BE(reader); // Try BE first
            // A big-endian value outside 1 to 10000 is read again as little-endian. For example,
            // the bytes 05 00 00 00 read big-endian give 83886080, so they are re-read as 5.
            if (header.EntryCount > 10000 || header.EntryCount <= 0)
            {
                // Try LE
                reader.BaseStream.Seek(0x80, SeekOrigin.Begin);
                header.EntryCount = reader.ReadInt32();
            }

            return header;
        }

        private List<WbndEntry> ParseEntries(BinaryReader reader, WbndHeader header, byte[] data)
        {
            var entries = new List<WbndEntry>();
            
            // Entry table starts at 0x90, each entry is 32 bytes
            reader.BaseStream.Seek(0x90, SeekOrigin.Begin);
            
            int actualCount = header.EntryCount;
            // A count outside 1 to 1000 is replaced by the number of whole 32-byte slots after
            // 0x90; 0x400 bytes past 0x90 gives 32.
            if (actualCount <= 0 || actualCount > 1000) 
            {
                // Try to determine from file size: each entry is 32 bytes
                long remaining = data.Length - 0x90;
                actualCount = (int)(remaining / 0x20);
                // Sanity cap
                if (actualCount > 500) actualCount = 100;
            }

            for (int i = 0; i < actualCount; i++)
            {
                // Stops before a partial entry, so the eight reads stay inside the array.
                if (reader.BaseStream.Position + 0x20 > data.Length) break;

                var entry = new WbndEntry();
                entry.WwiseId = ReadUInt32BE(reader);
                entry.WwiseIdAlt = ReadUInt32BE(reader);
                entry.DurationInfo = ReadUInt32BE(reader);
                entry.CodecFlags = ReadUInt32BE(reader);
                entry.DataOffset = (long)ReadUInt32BE(reader);
                entry.DataSize = ReadUInt32BE(reader);
                entry.Flags2 = ReadUInt32BE(reader);
                entry.SampleInfo = ReadUInt32BE(reader);

                // Skip zero/padding entries
                if (entry.WwiseId == 0 && entry.DataSize == 0)
                {
                    // An entry with zero id and zero size is skipped if its alternate id or
                    // duration word is non-zero. Otherwise it ends the table and no later entries
                    // are read.
                    if (entry.WwiseIdAlt != 0 || entry.DurationInfo != 0) continue; // not padding
                    break;
                }

                entry.Codec = ParseCodec(entry.CodecFlags);
                ParseSampleInfo(entry);
                // The default name is the id in eight hex digits, so id 0x1A2B becomes
                // "Sound_00001A2B".
                entry.Name = $"Sound_{entry.WwiseId:X8}";

                entries.Add(entry);
            }

            return entries;
        }

        /// <summary>
        /// Only the top byte decides the codec. Flags 0x82000000 give "Vorbis", and a top byte of
        /// 0x11 gives "Unknown (11)".
        /// </summary>
        private string ParseCodec(uint codecFlags)
        {
            // codec flags high byte = codec type
            byte codecType = (byte)((codecFlags >> 24) & 0xFF);
            return codecType switch
            {
                0x82 => "Vorbis",
                0x86 => "Vorbis (Long)",
                0x80 => "PCM",
                0x04 => "ADPCM",
                0x05 => "Opus",
                _ => $"Unknown ({codecType:X2})"
            };
        }

        /// <summary>
        /// The rate comes from the upper 16 bits when they hold at least 8000; 0xAC440000 gives
        /// 44100. Otherwise it is 48000. Channels are set to 2 for every entry.
        /// </summary>
        private void ParseSampleInfo(WbndEntry entry)
        {
            uint si = entry.SampleInfo;
            
            // If the upper 16 bits give a valid rate, use it
            if ((si & 0xFFFF0000) != 0)
            {
                uint possibleRate = (si >> 16) & 0xFFFF;
                if (possibleRate >= 8000 && possibleRate <= 96000)
                {
                    entry.SampleRate = (int)possibleRate;
                }
            }

            if (entry.SampleRate == 0)
            {
                entry.SampleRate = 48000; // Wwise default
            }

            // Duration calculation from duration info
            if (entry.DurationInfo > 0)
            {
                // With DurationInfo 480000 at 48000 Hz the result is 10 s. With 200000000 it is
                // about 4167 s, over an hour, so it is divided by 256 again to about 16.3 s. If
                // still over an hour, Duration is set to 0, and a zero DurationInfo leaves it at
                // 0.
                double durTicks = (entry.DurationInfo);
                entry.Duration = durTicks / entry.SampleRate;
                
                // If duration seems too long, try dividing by 256
                if (entry.Duration > 3600.0) // > 1 hour is suspicious
                {
                    entry.Duration = (entry.DurationInfo / 256.0) / entry.SampleRate;
                }
                
                if (entry.Duration > 3600.0)
                {
                    entry.Duration = 0; // Can't determine, don't guess
                }
            }

            // Channels: default stereo
            entry.Channels = 2;
        }

        /// <summary>
        /// Extract the raw audio data for a specific entry from the bank file.
        /// </summary>
        public byte[]? ExtractEntryData(WbndFile wbndFile, WbndEntry entry)
        {
            // Null for a bank without RawData or an entry with no data.
            if (wbndFile.RawData == null || entry.DataSize == 0)
                return null;

            var dataStart = wbndFile.Header.DataOffset;
            // A zero header offset assumes the data follows the parsed entry table; 10 entries
            // give 0x90 + 10 × 0x20 = 0x130.
            if (dataStart == 0)
            {
                // Fallback: data follows the entry table
                dataStart = (uint)(0x90 + (wbndFile.Entries.Count * 0x20));
            }

            long absoluteOffset = entry.DataOffset;
            
            // Check if relative offset makes more sense
            if (absoluteOffset < dataStart && entry.DataOffset > 0)
            {
                // A non-zero offset below the data start is read as relative to it; a data start
                // of 0x1000 and an entry offset of 0x200 give 0x1200.
                absoluteOffset = dataStart + entry.DataOffset;
            }

            // If the relative reading runs past the file, the stored offset is used as absolute.
            // If that also runs past the end, the method returns null.
            if (absoluteOffset + entry.DataSize > wbndFile.RawData.Length)
            {
                // Try just entry.DataOffset as absolute
                absoluteOffset = entry.DataOffset;
            }

            if (absoluteOffset + entry.DataSize > wbndFile.RawData.Length)
                return null;

            // Returns a new array, so changes to the result leave RawData untouched.
            var result = new byte[(int)entry.DataSize];
            Array.Copy(wbndFile.RawData, absoluteOffset, result, 0, (int)entry.DataSize);
            return result;
        }

        // Helper methods
        private static uint ReadUInt32BE(BinaryReader reader)
        {
            var bytes = reader.ReadBytes(4);
            // Reversing only on little-endian hosts yields the big-endian value on any platform;
            // the bytes 00 00 01 00 give 256.
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            return BitConverter.ToUInt32(bytes, 0);
        }

        private static ulong ReadUInt64BE(BinaryReader reader)
        {
            var bytes = reader.ReadBytes(8);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            return BitConverter.ToUInt64(bytes, 0);
        }
    }
}
