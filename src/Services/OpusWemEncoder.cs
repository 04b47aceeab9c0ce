using System;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Concentus.Structs;
using Concentus.Enums;
using System.IO;
using System.Text;

namespace SoundFactory.Services
{
    /// <summary>
    /// Encodes WAV audio to Wwise-compatible Opus WEM format.
    /// 
    /// Wwise WEM files use the RIFF/WAVE container with the wave_data being raw
    /// Opus packets WITHOUT Ogg page framing. Packet sizes are stored in the
    /// "seek" chunk.
    /// 
    /// Format: RIFF "WAVE" → "fmt " chunk (wFormatTag=0x3041) → "seek" chunk (packet sizes) → "data" chunk (Opus packets)
    /// </summary>
    public static class OpusWemEncoder
    {
        // Wwise Opus format tag (0x3041 = 12353)
        private const ushort FORMAT_TAG_OPUS = 0x3041;
        
        // The tail frame is zero-padded to a full 960 samples (20ms)
        // instead of producing a short final frame.
        private const int FRAME_SIZE_SAMPLES = 960; // 20ms at 48kHz
        private const int TARGET_SAMPLE_RATE = 48000;

        /// <summary>
        /// Encode an audio file to Wwise Opus WEM format.
        /// </summary>
        /// <param name="inputPath">Input WAV/MP3/FLAC/etc.</param>
        /// <param name="wemPath">Output WEM path</param>
        /// <param name="bitrate">Target bitrate in bps (default 128kbps for game-quality music)</param>
        /// <returns>null on success, error string on failure</returns>
        public static string Encode(string inputPath, string wemPath, int bitrate = 128000, IProgress<string>? progress = null)
        {
            // Returns null on success and a message on failure. Exceptions are caught and reported
            // instead of thrown.
            try
            {
                // Step 1: Decode input to PCM float at 48kHz
                float[] pcmFloat;
                int channels;

                using (var reader = new AudioFileReader(inputPath))
                {
                    ISampleProvider provider = reader;

                    // Only non-48 kHz input is resampled, because the header below always declares
                    // 48000 Hz and the frame size assumes it.
                    if (reader.WaveFormat.SampleRate != TARGET_SAMPLE_RATE)
                    {
                        // Resample to 48kHz with the WDL resampler.
                        provider = new WdlResamplingSampleProvider(provider, TARGET_SAMPLE_RATE);
                    }

                    // Sources with more than two channels are downmixed to stereo, so the
                    // interleaved buffer matches the declared stereo layout.
                    if (provider.WaveFormat.Channels > 2)
                    {
                        provider = new AudioPlaybackService.SurroundDownmixSampleProvider(provider);
                    }
                    channels = Math.Min(provider.WaveFormat.Channels, 2);
                    // Pre-size with 1 second slack, then read in 1-second chunks
                    // and trim the result to the samples actually read.
                    var estSamples = (int)(reader.TotalTime.TotalSeconds * TARGET_SAMPLE_RATE * channels) + TARGET_SAMPLE_RATE * channels;
                    // The estimate is duration × 48000 × channels plus one second, e.g. 3.5 s
                    // stereo gives 336000 + 96000 = 432000 floats.
                    var buf = new float[estSamples];
                    var bufUsed = 0;
                    var chunk = new float[TARGET_SAMPLE_RATE * channels];
                    int cread;
                    while ((cread = provider.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        // Doubling always fits one more chunk, since the buffer starts at least
                        // one chunk (one second) long.
                        if (bufUsed + cread > buf.Length)
                        {
                            var bigger = new float[buf.Length * 2];
                            Array.Copy(buf, bigger, bufUsed);
                            buf = bigger;
                        }
                        Array.Copy(chunk, 0, buf, bufUsed, cread);
                        bufUsed += cread;
                    }
                    // An exact fit is used as is. Otherwise the buffer is trimmed to the samples
                    // read, so unused slack doesn't inflate the frame count.
                    if (bufUsed == buf.Length)
                    {
                        pcmFloat = buf;
                    }
                    else
                    {
                        pcmFloat = new float[bufUsed];
                        Array.Copy(buf, pcmFloat, bufUsed);
                    }
                }

                // Samples per channel, since pcmFloat is interleaved.
                int totalSamples = pcmFloat.Length / channels;
                // Input shorter than one 960-sample frame (20 ms) is replaced by a one-frame
                // silent WEM instead of its own audio.
                if (totalSamples < FRAME_SIZE_SAMPLES)
                {
                    // Write a minimal silent Opus WEM instead of failing.
                    return WriteMinimalSilentWem(wemPath, channels, bitrate) 
                        ? null : "Failed to write silent WEM for too-short clip";
                }

                // Ceiling division: 48000 samples give 50 frames and 48100 give 51, with the last
                // one zero-padded.
                int totalFrames = (totalSamples + FRAME_SIZE_SAMPLES - 1) / FRAME_SIZE_SAMPLES;
                int frameBufferSize = FRAME_SIZE_SAMPLES * channels; // 2 x 960 = 1920 per frame

                // Step 3: Create Concentus encoder
                var encoder = new OpusEncoder(TARGET_SAMPLE_RATE, channels, OpusApplication.OPUS_APPLICATION_AUDIO);
                encoder.Bitrate = bitrate;
                encoder.Complexity = 10;  // Max quality
                encoder.SignalType = OpusSignal.OPUS_SIGNAL_MUSIC; // Music mode
                encoder.UseVBR = true;
                encoder.UseConstrainedVBR = false;

                // Pre-allocate
                ushort[] packetSizes = new ushort[totalFrames];
                float[] frameBuffer = new float[frameBufferSize];
                // Every packet fits this 4000-byte buffer, so each size also fits a ushort seek
                // entry. The data stream above is presized at bitrate/8/50 + 64 bytes per frame,
                // e.g. 128000 bps gives 320 + 64 = 384 bytes per 20 ms frame.
                byte[] opusOutput = new byte[4000]; // Max Opus frame size

                // Encode all frames to memory
                using var dataStream = new MemoryStream(totalFrames * (bitrate / 8 / 50 + 64)); // pre-sized
                
                int srcOffset = 0;
                for (int i = 0; i < totalFrames; i++)
                {
                    // Always fill the frame to exactly FRAME_SIZE_SAMPLES,
                    // zero-padding the tail.
                    int srcAvail = pcmFloat.Length - srcOffset;
                    int toRead = Math.Min(frameBufferSize, srcAvail);
                    // frameBuffer is reused, so the unfilled tail of a partial last frame must be
                    // zeroed. Otherwise samples from the previous frame would be encoded again.
                    if (toRead < frameBufferSize)
                    {
                        Array.Clear(frameBuffer, toRead, frameBufferSize - toRead);
                    }
                    if (toRead > 0)
                    {
                        Array.Copy(pcmFloat, srcOffset, frameBuffer, 0, toRead);
                    }

                    int encoded = encoder.Encode(
                        frameBuffer, 0,
                        FRAME_SIZE_SAMPLES,
                        opusOutput, 0, opusOutput.Length);

                    // A non-positive return aborts the whole encode. The output file has not been
                    // opened yet at this point.
                    if (encoded <= 0)
                        return $"Opus encoder failed on frame {i}/{totalFrames} (returned {encoded}). " +
                               $"Input: {channels}ch {totalSamples} samples ({totalSamples * 1000.0 / TARGET_SAMPLE_RATE:F1}ms)";

                    dataStream.Write(opusOutput, 0, encoded);
                    packetSizes[i] = (ushort)encoded;
                    // Advances by interleaved floats, i.e. one frame across all channels.
                    srcOffset += frameBufferSize;
                }

                // Calculate sizes
                long dataTotal = dataStream.Length;
                // Average rate over the unpadded duration, e.g. 640000 bytes over 480000 samples
                // (10 s) gives 64000.
                int bytesPerSec = (int)(dataTotal / (totalSamples / 48000.0));
                
                // RIFF structure:
                // "RIFF" + fileSize(4) + "WAVE"
                // "fmt " + chunkSize(4) + fmt_data(36)
                // "seek" + chunkSize(4) + packet_sizes(total_frames * 2)
                // "data" + chunkSize(4) + opus_data
                
                int fmtChunkSize = 36; // Standard Wwise Opus fmt size
                // Two bytes per packet size. This is always even, so seekPadding is always 0.
                int seekDataSize = totalFrames * 2;
                int seekPadding = seekDataSize % 2; // WAV chunks must be word-aligned
                
                // The RIFF size counts everything after the size field: "WAVE" plus each chunk
                // with its 8-byte header. For example, 50 frames and 16000 data bytes give 4 + 44
                // + 108 + 16008 = 16164.
                int riffFileSize = 4 + (8 + fmtChunkSize) + (8 + seekDataSize + seekPadding) + (8 + (int)dataTotal);
                
                // Write the WEM file
                using var fileStream = new FileStream(wemPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536);
                using var bw = new BinaryWriter(fileStream);
                
                // RIFF header
                bw.Write(Encoding.ASCII.GetBytes("RIFF"));
                bw.Write(riffFileSize);
                bw.Write(Encoding.ASCII.GetBytes("WAVE"));

                // fmt chunk (36 bytes - Wwise Opus format)
                bw.Write(Encoding.ASCII.GetBytes("fmt "));
                bw.Write(fmtChunkSize);
                bw.Write(FORMAT_TAG_OPUS);          // wFormatTag = 0x3041
                bw.Write((ushort)channels);          // wChannels
                bw.Write(TARGET_SAMPLE_RATE);        // dwSamplesPerSec
                bw.Write(bytesPerSec);               // dwBytesPerSec
                bw.Write((ushort)0);                 // wBlockAlign (0 for Opus)
                bw.Write((ushort)0);                 // wBitsPerSample
                // The 18 extra bytes are the fields from nbSamplesPerFrame through SeekOffsetType
                // (2+1+1+2+4+4+2+1+1). Added to the 18-byte base, they give the 36-byte
                // fmtChunkSize.
                bw.Write((ushort)18);                // cbSize = 18 (extra data size)
                bw.Write((ushort)FRAME_SIZE_SAMPLES); // nbSamplesPerFrame = 960
                bw.Write((byte)channels);            // nbChannels (Wwise format)
                bw.Write((byte)(0x31));              // bIsOggVorbisSeek = 0x31
                bw.Write((ushort)0);                 // idPackage = 0
                // The true sample count, not totalFrames × 960, so the zero padding in the last
                // packet is not counted.
                bw.Write(totalSamples);              // nbSamplesPerStream (total samples, NOT frames)
                bw.Write(totalFrames);               // totalPacketCount
                bw.Write((ushort)0);                 // nbSkipPrerollSamples
                bw.Write((byte)1);                   // bIsStreamedData = 1
                bw.Write((byte)0);                   // SeekOffsetType

                // seek chunk (packet size table)
                bw.Write(Encoding.ASCII.GetBytes("seek"));
                bw.Write(seekDataSize);
                for (int i = 0; i < totalFrames; i++)
                    bw.Write(packetSizes[i]);
                if (seekPadding > 0)
                    bw.Write((byte)0);

                // data chunk (raw Opus packets, no length prefixes, no Ogg framing)
                bw.Write(Encoding.ASCII.GetBytes("data"));
                bw.Write((int)dataTotal);
                
                // Copy accumulated Opus data
                dataStream.Position = 0;
                // Copies straight into fileStream after the header. Order is kept because
                // BinaryWriter passes each value through to the stream rather than holding it.
                dataStream.CopyTo(fileStream);
                
                bw.Flush();

                return null;
            }
            catch (Exception ex)
            {
                progress?.Report($"Opus encode error: {ex.Message}");
                return $"Opus encode error: {ex.Message}";
            }
        }

        /// <summary>
        /// Produce a tiny but valid Opus WEM holding one frame of silence. Used as a
        /// fallback when the source audio is too short for the chunked encoder.
        /// </summary>
        public static byte[] BuildMinimalSilentOpusWem(int channels = 2, int bitrate = 64000)
        {
            // One 20ms silent Opus frame, zero-padded to the 960-sample frame size.
            var encoder = new OpusEncoder(TARGET_SAMPLE_RATE, channels, OpusApplication.OPUS_APPLICATION_AUDIO);
            encoder.Bitrate = bitrate;
            encoder.Complexity = 1;

            // A zeroed buffer is one frame of digital silence.
            var pcm = new short[FRAME_SIZE_SAMPLES * channels];
            var output = new byte[4000];
            int encoded = encoder.Encode(pcm, 0, FRAME_SIZE_SAMPLES, output, 0, output.Length);
            // Throws rather than returning null. WriteMinimalSilentWem turns this into false.
            if (encoded <= 0) throw new InvalidOperationException("Concentus returned no bytes for a silent frame");

            int fmtChunkSize = 36;
            int seekDataSize = 2; // one packet size entry
            int riffFileSize = 4 + (8 + fmtChunkSize) + (8 + seekDataSize) + (8 + encoded);

            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms, Encoding.ASCII, leaveOpen: true);

            bw.Write(Encoding.ASCII.GetBytes("RIFF"));
            bw.Write(riffFileSize);
            bw.Write(Encoding.ASCII.GetBytes("WAVE"));

            bw.Write(Encoding.ASCII.GetBytes("fmt "));
            bw.Write(fmtChunkSize);
            bw.Write(FORMAT_TAG_OPUS);
            bw.Write((ushort)channels);
            bw.Write(TARGET_SAMPLE_RATE);
            // Bytes per second here is the nominal bitrate / 8, not a measured rate, since there
            // is only one silent packet.
            bw.Write(bitrate / 8);
            bw.Write((ushort)0);
            bw.Write((ushort)0);
            bw.Write((ushort)18);
            bw.Write((ushort)FRAME_SIZE_SAMPLES);
            bw.Write((byte)channels);
            bw.Write((byte)0x31);
            bw.Write((ushort)0);
            // Declares one full frame (960 samples) even though the source clip was shorter.
            bw.Write(FRAME_SIZE_SAMPLES); // 1 frame so nbSamplesPerStream is at least frame-aligned
            bw.Write(1);                  // totalPacketCount
            bw.Write((ushort)0);
            bw.Write((byte)1);
            bw.Write((byte)0);

            bw.Write(Encoding.ASCII.GetBytes("seek"));
            bw.Write(seekDataSize);
            bw.Write((ushort)encoded);

            bw.Write(Encoding.ASCII.GetBytes("data"));
            bw.Write(encoded);
            bw.Write(output, 0, encoded);

            return ms.ToArray();
        }

        /// <summary>
        /// Write a minimal silent Opus WEM for clips too short to encode.
        /// </summary>
        private static bool WriteMinimalSilentWem(string wemPath, int channels, int bitrate)
        {
            try
            {
                var bytes = BuildMinimalSilentOpusWem(channels, bitrate);
                // Any failure, from encoding or writing, becomes false, which Encode turns into an
                // error message.
                System.IO.File.WriteAllBytes(wemPath, bytes);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Get the recommended bitrate for a conversion preset.
        /// </summary>
        public static int BitrateForPreset(WwiseConversionPreset preset)
        {
            // Unknown presets fall back to the same 128000 bps as OpusMedium.
            return preset switch
            {
                WwiseConversionPreset.OpusHigh => 256000,
                WwiseConversionPreset.OpusMedium => 128000,
                WwiseConversionPreset.OpusLow => 64000,
                _ => 128000 // Default: game-quality
            };
        }
    }
}
