// Stand-in for vgmstream-cli (not available here), for the command lines SoundFactory runs:
//   --version | -m [-s N] <file> | [-s N] -o <out.wav> <file>
// It decodes PCM and Opus WEMs (RIFF or RIFX), alone or as subsong N of a soundbank
// (BKHD/DIDX/DATA), to WAV, and prints the metadata lines SoundFactory parses. Other codecs exit
// with an error.
using System.Buffers.Binary;
using System.Text;
using Concentus;
using NAudio.Wave;

string? input = null, output = null;
int subsong = 1;
bool meta = false;
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--version": Console.WriteLine("vgmstream-cli stand-in (Wwise PCM/Opus)"); return 0;
        case "-m": meta = true; break;
        case "-s": subsong = int.Parse(args[++i]); break;
        case "-o": output = args[++i]; break;
        default: input = args[i]; break;
    }
}
if (input == null || !File.Exists(input)) return Fail($"failed opening {input}");
try
{
    byte[] file = File.ReadAllBytes(input);

    // A soundbank keeps its WEMs in DATA, listed in DIDX as (id, offset into DATA, size).
    var streams = new List<(uint Id, int Offset, int Size)>();
    bool bank = Tag(file, 0) == "BKHD";
    if (bank)
    {
        bool bankBe = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(4)) > file.Length;
        int didx = -1, didxSize = 0, data = -1;
        for (int pos = 0; pos + 8 <= file.Length; pos += 8 + (int)U32(file, pos + 4, bankBe))
        {
            if (Tag(file, pos) == "DIDX") { didx = pos + 8; didxSize = (int)U32(file, pos + 4, bankBe); }
            else if (Tag(file, pos) == "DATA") data = pos + 8;
        }
        for (int e = 0; didx >= 0 && data >= 0 && e + 12 <= didxSize; e += 12)
            streams.Add((U32(file, didx + e, bankBe), data + (int)U32(file, didx + e + 4, bankBe), (int)U32(file, didx + e + 8, bankBe)));
    }
    else streams.Add((0, 0, file.Length));
    if (subsong == 0) subsong = 1;
    if (subsong < 1 || subsong > streams.Count) return Fail($"subsong {subsong} not in 1..{streams.Count}");
    var (id, offset, size) = streams[subsong - 1];
    byte[] wem = file.AsSpan(offset, size).ToArray();

    bool be = Tag(wem, 0) == "RIFX";
    if ((!be && Tag(wem, 0) != "RIFF") || Tag(wem, 8) != "WAVE") return Fail("format not recognised");
    int fmt = -1, seek = -1, dataPos = -1, dataSize = 0;
    for (int pos = 12; pos + 8 <= wem.Length; )
    {
        int chunkSize = (int)U32(wem, pos + 4, be);
        switch (Tag(wem, pos))
        {
            case "fmt ": fmt = pos + 8; break;
            case "seek": seek = pos + 8; break;
            case "data": dataPos = pos + 8; dataSize = Math.Min(chunkSize, wem.Length - dataPos); break;
        }
        pos += 8 + chunkSize + (chunkSize & 1);
    }
    if (fmt < 0 || dataPos < 0) return Fail("no fmt or data chunk");
    int codec = U16(wem, fmt, be), channels = U16(wem, fmt + 2, be), rate = (int)U32(wem, fmt + 4, be), bits = U16(wem, fmt + 14, be);
    bool opus = codec == 0x3041;
    if (!opus && codec != 0x0001 && codec != 0xFFFE) return Fail($"codec 0x{codec:X4} not supported by this stand-in");
    if (opus && seek < 0) return Fail("Opus WEM without seek table");
    // Opus keeps the sample count in fmt (after cbSize, frame size, channels, flag and package id).
    long samples = opus ? U32(wem, fmt + 24, be) : dataSize / (channels * bits / 8);

    if (meta)
    {
        Console.WriteLine($"metadata from: Audiokinetic Wwise {(bank ? "soundbank" : be ? "RIFX header" : "RIFF header")}");
        Console.WriteLine($"sample rate: {rate} Hz");
        Console.WriteLine($"channels: {channels}");
        Console.WriteLine($"stream total samples: {samples} ({(double)samples / rate:F3} seconds)");
        Console.WriteLine($"encoding: {(opus ? "Opus" : "PCM")}");
        Console.WriteLine($"bitrate: {(samples > 0 ? size * 8L * rate / samples / 1000 : 0)} kbps");
        Console.WriteLine($"stream count: {streams.Count}");
        if (bank) Console.WriteLine($"stream name: {id}");
        return 0;
    }

    byte[] pcm;
    if (opus)
    {
        // The seek chunk lists each packet's size; the packets follow one another in data.
        var decoder = OpusCodecFactory.CreateDecoder(rate, channels);
        int packets = (int)U32(wem, fmt + 28, be), skip = U16(wem, fmt + 32, be);
        var decoded = new List<short>();
        var frame = new short[5760 * channels];
        for (int p = 0, pos = dataPos; p < packets; p++)
        {
            int packetSize = U16(wem, seek + p * 2, be);
            int n = decoder.Decode(wem.AsSpan(pos, packetSize), frame, 5760);
            decoded.AddRange(frame.AsSpan(0, n * channels));
            pos += packetSize;
        }
        var kept = decoded.Skip(skip * channels).Take((int)samples * channels).ToArray();
        pcm = new byte[kept.Length * 2];
        Buffer.BlockCopy(kept, 0, pcm, 0, pcm.Length);
        bits = 16;
    }
    else
    {
        pcm = wem.AsSpan(dataPos, dataSize).ToArray();
        if (be)
            for (int i = 0, w = bits / 8; i + w <= pcm.Length; i += w)
                Array.Reverse(pcm, i, w);
    }
    using (var writer = new WaveFileWriter(output ?? input + ".wav", new WaveFormat(rate, bits, channels)))
        writer.Write(pcm, 0, pcm.Length);
    return 0;
}
catch (Exception ex)
{
    return Fail($"failed decoding {input}: {ex.Message}");
}

static string Tag(byte[] b, int p) => p + 4 <= b.Length ? Encoding.ASCII.GetString(b, p, 4) : "";
static uint U32(byte[] b, int p, bool be) => be ? BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(p)) : BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(p));
static ushort U16(byte[] b, int p, bool be) => be ? BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(p)) : BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(p));
static int Fail(string message)
{
    Console.Error.WriteLine(message);
    return 1;
}
