/*
 * Exercises the CakeMusicApi surface end to end against real files in a per-test temporary folder,
 * using PCM RIFF files written by Wem as the audio. MakePck builds a music pack through the API
 * itself, and most tests then load, edit, extract, export or check that pack. Conversion and
 * decode tests use external tools: vgmstream-cli at the fixed path given and whatever WwiseConsole
 * CakeMusicConfig.AutoDetect finds, so they pass only where those tools exist.
 */
using System.Text;
using SoundFactory;
using SoundFactory.Services;
using Xunit;

namespace SoundFactory.Tests;

public class ApiTests
{
    /// <summary>
    /// A static constructor runs once, before the first test instance. An XDG_CONFIG_HOME that is
    /// already set is left as it is.
    /// </summary>
    static ApiTests()
    {
        // Keep <AppData> (backups, settings) out of the real profile.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")))
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "SoundFactory.Tests.config")).FullName);
    }

    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own GUID-named
    /// folder and no files are shared between tests.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sf-api-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Each API gets its working directory under the test folder. No tool paths are set, so no
    /// Wwise CLI is configured.
    /// </summary>
    private CakeMusicApi NewApi() => new(new CakeMusicConfig { WorkingDirectory = Path.Combine(_dir, "work") });

    /// <summary>A 48 kHz mono 16-bit PCM RIFF, which the program reads as a PCM WEM.</summary>
    private string Wem(string name, int samples)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // The header is 44 bytes, and the RIFF size is 36 plus the data bytes. For example, 3000
        // samples give 6000 data bytes, a RIFF size of 6036 and a 6044-byte file.
        w.Write("RIFF"u8); w.Write(36 + samples * 2); w.Write("WAVEfmt "u8); w.Write(16);
        // PCM format 1, one channel, 48000 Hz, a byte rate of 96000 (48000 × 2) and a block align
        // of 2 for 16-bit mono.
        w.Write((short)1); w.Write((short)1); w.Write(48000); w.Write(96000); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(samples * 2);
        // The sine is scaled by 8000, so every sample stays within ±8000 and fits in a short.
        for (int i = 0; i < samples; i++) w.Write((short)(Math.Sin(i * 0.05 * samples) * 8000));
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, ms.ToArray());
        return path;
    }

    /// <summary>Music pack written by the API itself (IndexIds 3000, 3001, and placeholders up to totalSlots).</summary>
    private string MakePck(CakeMusicApi api, out List<string> wems, int totalSlots = 2)
    {
        wems = new List<string> { Wem("a.wem", 3000), Wem("b.wem", 4000) };
        var pack = api.CreateMusicPack(new CreatePackOptions { WemFiles = wems, OutputDirectory = _dir, BaseIndexId = 3000, TotalSlots = totalSlots });
        // Asserting here makes a failed pack report its own message, instead of a null path
        // failing later.
        Assert.True(pack.Data!.Success, pack.Data.Message);
        return pack.Data.AudioContainerPath;
    }

    [Fact]
    public void LoadPck_MadePack_ListsItsSlots()
    {
        var api = NewApi();
        var pck = MakePck(api, out var wems);

        var info = api.LoadPck(pck);

        Assert.True(info.Success, info.Error);
        Assert.True(info.Data!.IsCustomMusic);
        // These FileIds show the offset the API applies to IndexIds: 3000 maps to 1080000000.
        Assert.Equal(new uint[] { 1080000000, 1080000001 }, info.Data.Slots.Select(s => s.FileId));
        Assert.Equal(new[] { 3000, 3001 }, info.Data.Slots.Select(s => s.IndexId));
        // Each slot's size must equal the byte length of the WEM written into it.
        Assert.Equal(wems.Select(w => (uint)new FileInfo(w).Length), info.Data.Slots.Select(s => s.Size));
        Assert.All(info.Data.Slots, s => Assert.False(s.IsPlaceholder));
        // With TotalSlots 3 but only two WEMs, the third slot is a placeholder.
        Assert.Equal([false, false, true], api.LoadPck(MakePck(api, out _, totalSlots: 3)).Data!.Slots.Select(s => s.IsPlaceholder));
    }

    [Fact]
    public void ReplaceSlot_ThenExtractWem_GivesTheNewWemAndKeepsTheOther()
    {
        var api = NewApi();
        var pck = MakePck(api, out var wems);
        var newWem = Wem("c.wem", 9000);

        var replaced = api.ReplaceSlot(pck, 1, newWem);

        Assert.True(replaced.Success, replaced.Error);
        // Separate x1 and x0 folders keep the two extracted files apart. Slot 0 must still hold
        // a.wem after slot 1 is replaced.
        Assert.Equal(File.ReadAllBytes(newWem), File.ReadAllBytes(api.ExtractWem(pck, 1, Directory.CreateDirectory(Path.Combine(_dir, "x1")).FullName).Data!));
        Assert.Equal(File.ReadAllBytes(wems[0]), File.ReadAllBytes(api.ExtractWem(pck, 0, Directory.CreateDirectory(Path.Combine(_dir, "x0")).FullName).Data!));
    }

    [Fact]
    public void AddSlots_OnAMadePack_AppendsPlaceholderSlotsWithFollowingIds()
    {
        var api = NewApi();
        var pck = MakePck(api, out var wems);
        var output = Path.Combine(_dir, "more.pck");

        Assert.Equal(199, api.GetAvailableSlotSpace(pck)); // table from 56 and the externals count before the data at 4096
        var added = api.AddSlots(pck, 2, output);

        Assert.True(added.Success, added.Error);
        // The result is the new total slot count: the two existing slots plus the two added.
        Assert.Equal(4, added.Data);
        var slots = api.LoadPck(output).Data!.Slots;
        Assert.Equal(new uint[] { 1080000000, 1080000001, 1080000002, 1080000003 }, slots.Select(s => s.FileId));
        Assert.All(slots.Skip(2), s => Assert.True(s.IsPlaceholder));
        // An existing slot's audio must survive being copied into the new output file.
        Assert.Equal(File.ReadAllBytes(wems[1]), File.ReadAllBytes(api.ExtractWem(output, 1, Directory.CreateDirectory(Path.Combine(_dir, "x1")).FullName).Data!));
        // Two added slots reduce the space by two, from 199 to 197.
        Assert.Equal(197, api.GetAvailableSlotSpace(output));
        Assert.Equal(slots.Select(s => s.FileId), WwisePckService.ParsePck(output).EmbeddedFiles.Select(e => e.FileId)); // as the main window lists it
    }

    [Fact]
    public void IdHelpers_MapBetweenFileIdIndexIdAndSlot()
    {
        var api = NewApi();

        // GetFileId adds 1079997000, so 3005 maps to 1080000005.
        Assert.Equal(1080000005u, api.GetFileId(3005));
        Assert.Equal(3005, api.GetIndexId(1080000005));
        // A FileId outside the music range maps to -1.
        Assert.Equal(-1, api.GetIndexId(5));
        // Slots count from IndexId 3000, so 3005 is slot 5 and back again.
        Assert.Equal(5, api.GetSlotIndex(3005));
        Assert.Equal(3005, api.GetIndexIdFromSlot(5));
        Assert.Equal(0x050C5D7Eu, api.ComputeWwiseHash("A")); // FNV-1 of the lowercased name
    }

    [Fact]
    public void CallsOnAMissingPath_ReturnFailedResults()
    {
        var api = NewApi();
        var missing = Path.Combine(_dir, "none.pck");

        var results = new ApiResult[]
        {
            api.LoadPck(missing), api.ReplaceSlot(missing, 0, missing), api.ExtractWem(missing, 0),
            api.AddSlots(missing, 1, missing + ".out"), api.ExportSlotMapping(missing, missing + ".tsv"),
            api.CreateMusicPack(new CreatePackOptions { WemFiles = [Wem("a.wem", 3000)], OutputDirectory = missing })
        };

        Assert.All(results, r => { Assert.False(r.Success); Assert.Contains("none.pck", r.Error); });
        // This call returns a plain count, and a missing file gives 0 rather than a failed result.
        Assert.Equal(0, api.GetAvailableSlotSpace(missing));
    }

    [Fact]
    public async Task ConvertToWem_WithoutWwiseCli_PassesWemThroughAndRefusesOtherAudio()
    {
        var api = NewApi();
        var wem = Wem("a.wem", 100);
        var wav = Wem("b.wav", 100);

        // A .wem input comes back as the same path, with no conversion.
        Assert.Equal(wem, (await api.ConvertToWemAsync(wem)).Data);
        // The .wav has the same PCM bytes, so the refusal depends on the extension and the absent
        // encoder.
        var refused = await api.ConvertToWemAsync(wav);
        Assert.False(refused.Success);
        Assert.Contains("No WEM encoder", refused.Error);
    }

    [Fact]
    public void CheckTools_ReportsTheConfiguredTools()
    {
        var vgm = Path.Combine(_dir, "vgmstream-cli");
        // A shell script that only prints a version line is enough for the version to be detected.
        // It needs the execute bit set on the next line.
        File.WriteAllText(vgm, "#!/bin/sh\necho 'vgmstream test r1'\n");
        File.SetUnixFileMode(vgm, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The ffmpeg path only needs to exist. Its content is a WEM file.
        var ffmpeg = Wem("ffmpeg", 1);
        var api = new CakeMusicApi(new CakeMusicConfig { VgmStreamPath = vgm, FfmpegPath = ffmpeg, WwiseCliPath = Path.Combine(_dir, "WwiseConsole") });

        var tools = api.CheckTools();

        Assert.True(tools.VgmStream);
        Assert.Equal("vgmstream test r1", tools.VgmStreamVersion);
        Assert.Equal(ffmpeg, tools.FfmpegPath);
        Assert.False(tools.WwiseCli);
        // Full pipeline is reported true while WwiseCli is false, so it does not depend on the
        // Wwise CLI.
        Assert.True(tools.HasFullPipeline);
    }

    [Fact]
    public void ExtendSoundBank_AddsRoutingThatParseSoundBankCounts()
    {
        var api = NewApi();
        var music = CustomMusicTests.GameMusicPck(_dir, "");

        // Two music entries are added to the bank, and the result is read back by two independent
        // parsers.
        var extended = api.ExtendSoundBank(music, 2);
        var info = api.ParseSoundBank(music);

        Assert.True(extended.Success, extended.Error);
        Assert.True(info.Success, info.Error);
        Assert.Equal((99u, 134u, 15), (info.Data!.BankId, info.Data.BankVersion, info.Data.HircObjectCount));
        // Every HIRC object here is a sound, an action or an event.
        Assert.Equal(info.Data.HircObjectCount, info.Data.SoundCount + info.Data.ActionCount + info.Data.EventCount);
        // The new entry for music 3001 must play the FileId computed for that IndexId.
        Assert.Equal(CustomMusicPckService.MusicIdToFileId(3001), new MusicBankParser().Parse(music)[3001].PlayFileId);
        Assert.False(api.ParseSoundBank(MakePck(api, out _)).Success);   // an audio container has no bank
    }

    [Fact]
    public async Task DecodeWem_WithVgmstream_WritesTheWavBesideIt()
    {
        var api = new CakeMusicApi(new CakeMusicConfig { VgmStreamPath = "/usr/local/bin/vgmstream-cli" });
        var wem = Wem("a.wem", 3000);

        var decoded = await api.DecodeWemAsync(wem);

        Assert.True(decoded.Success, decoded.Error);
        // The decoded file is written beside the input with its extension changed to .wav.
        Assert.Equal(Path.ChangeExtension(wem, ".wav"), decoded.Data);
        using var reader = new NAudio.Wave.WaveFileReader(decoded.Data);
        // The decoded audio must keep the source's 48 kHz mono format and all 3000 samples.
        Assert.Equal((48000, 1, 3000L), (reader.WaveFormat.SampleRate, reader.WaveFormat.Channels, reader.SampleCount));
    }

    [Fact]
    public async Task InjectAudio_ConvertsAWavWithTheWwiseCliAndPutsItInTheSlot()
    {
        var cli = CakeMusicConfig.AutoDetect().WwiseCliPath;   // the WwiseConsole stand-in under ~/Audiokinetic
        Assert.NotNull(cli);
        var api = new CakeMusicApi(new CakeMusicConfig { WorkingDirectory = Path.Combine(_dir, "work"), WwiseCliPath = cli });
        var pck = MakePck(api, out var wems);

        // The input is PCM RIFF with a .wav extension, so it must go through the configured CLI.
        var injected = await api.InjectAudioAsync(pck, 0, Wem("song.wav", 5000));

        Assert.True(injected.Success, injected.Error);
        var slots = api.LoadPck(pck).Data!.Slots;
        // Only slot 0 changes size. Slot 1 keeps the original length of b.wem.
        Assert.NotEqual((uint)new FileInfo(wems[0]).Length, slots[0].Size);
        Assert.Equal((uint)new FileInfo(wems[1]).Length, slots[1].Size);
        var wem = File.ReadAllBytes(api.ExtractWem(pck, 0).Data!);
        Assert.Equal("RIFF", Encoding.ASCII.GetString(wem, 0, 4));
    }

    [Fact]
    public async Task LoadDatabase_FromANameFolder_NamesSoundsByFileId()
    {
        var api = NewApi();
        var db = Directory.CreateDirectory(Path.Combine(_dir, "db")).FullName;
        File.WriteAllText(Path.Combine(db, "names.xml"), "<SoundDatabase><Sound FileId=\"1234567\" Name=\"Play_Crowd_Pop\" /></SoundDatabase>");
        File.WriteAllText(Path.Combine(db, "mapping.json"), "[{\"IndexId\":3042,\"EventName\":\"Play_Music_3042\",\"PlayFileId\":1080000042,\"LoopFileId\":0}]");

        var loaded = await api.LoadDatabaseAsync(db);

        Assert.True(loaded.Success, loaded.Error);
        // The count is one entry from names.xml plus one from mapping.json.
        Assert.Equal(2, loaded.Data);
        Assert.Equal("Play_Crowd_Pop", api.GetSoundName(1234567));
        // A mapping row's EventName becomes the sound name of its PlayFileId.
        Assert.Equal("Play_Music_3042", api.GetSoundName(1080000042));
        Assert.False((await NewApi().LoadDatabaseAsync()).Success);   // no path given or configured
    }

    [Fact]
    public void ExportSlotMapping_WritesATabSeparatedRowPerSlot()
    {
        var api = NewApi();
        var pck = MakePck(api, out var wems);
        var tsv = Path.Combine(_dir, "map.tsv");

        var exported = api.ExportSlotMapping(pck, tsv);

        Assert.True(exported.Success, exported.Error);
        var lines = File.ReadAllLines(tsv);
        // The summary line may sit anywhere before the table, which is why only the lines from the
        // "Slot" header onward are compared.
        Assert.Contains("# Total Slots: 2", lines);
        Assert.Equal(new[]
        {
            "Slot\tFileID\tIndexID\tSize\tPlaceholder",
            $"0\t1080000000\t3000\t{new FileInfo(wems[0]).Length}\tFalse\t",
            $"1\t1080000001\t3001\t{new FileInfo(wems[1]).Length}\tFalse\t",
        }, lines.SkipWhile(l => !l.StartsWith("Slot")));
    }
}
