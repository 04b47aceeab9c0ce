// Uses the CakeMusicApi library surface on a PCK it makes itself.
// Run: dotnet run --project examples/ApiExample [-- --launch]
using SoundFactory;

var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ApiExample")).FullName;
var config = CakeMusicConfig.AutoDetect();
// AutoDetect looks for vgmstream only beside the program; take the one on PATH too.
config.VgmStreamPath ??= Environment.GetEnvironmentVariable("PATH")?.Split(Path.PathSeparator)
    .Select(d => Path.Combine(d, "vgmstream-cli")).FirstOrDefault(File.Exists);
var api = new CakeMusicApi(config);

// Three PCM WEMs (a PCM WEM is a RIFF/WAVE file): two go in the pack, the third replaces slot 1.
var wems = new List<string>();
for (int i = 1; i <= 3; i++)
{
    wems.Add(Path.Combine(dir, $"tone{i}.wem"));
    File.WriteAllBytes(wems[^1], Tone(220 * i, 4800 * i));
}

var pack = api.CreateMusicPack(new CreatePackOptions { WemFiles = wems.Take(2).ToList(), OutputDirectory = dir, PackName = "Example_Music", BaseIndexId = 3000, TotalSlots = 2 });
var pck = pack.Data!.AudioContainerPath;
Console.WriteLine($"{pack.Message}: {pck}");

PrintSlots(api.LoadPck(pck));

var replaced = api.ReplaceSlot(pck, 1, wems[2]);
Console.WriteLine($"ReplaceSlot 1: {replaced.Message}");
PrintSlots(api.LoadPck(pck));

var extracted = api.ExtractWem(pck, 1, dir);
Console.WriteLine($"ExtractWem 1: {extracted.Message}, same bytes as tone3.wem: {File.ReadAllBytes(extracted.Data!).SequenceEqual(File.ReadAllBytes(wems[2]))}");

var tools = api.CheckTools();
Console.WriteLine($"Tools: vgmstream {(tools.VgmStream ? $"{tools.VgmStreamPath} ({tools.VgmStreamVersion})" : "missing")}, " +
                  $"ffmpeg {(tools.Ffmpeg ? tools.FfmpegPath : "missing")}, Wwise CLI {(tools.WwiseCli ? tools.WwiseCliPath : "missing")}");

var missing = api.LoadPck(Path.Combine(dir, "no_such.pck"));
Console.WriteLine($"LoadPck on a missing file: Success={missing.Success}, Error={missing.Error}");

if (args.Contains("--launch"))
    Console.WriteLine($"LaunchEditor: {api.LaunchEditor(pck, 1).Message}");

static void PrintSlots(ApiResult<PckInfo> r)
{
    Console.WriteLine(r.Message);
    foreach (var s in r.Data!.Slots)
        Console.WriteLine($"  slot {s.Index}: FileId {s.FileId}, IndexId {s.IndexId}, {s.Size} bytes");
}

static byte[] Tone(int hz, int samples)
{
    var ms = new MemoryStream();
    var w = new BinaryWriter(ms);
    w.Write("RIFF"u8); w.Write(36 + samples * 2); w.Write("WAVEfmt "u8); w.Write(16);
    w.Write((short)1); w.Write((short)1); w.Write(48000); w.Write(96000); w.Write((short)2); w.Write((short)16);
    w.Write("data"u8); w.Write(samples * 2);
    for (int i = 0; i < samples; i++) w.Write((short)(Math.Sin(2 * Math.PI * hz * i / 48000) * 8000));
    return ms.ToArray();
}
