/*
 * Exercises audio playback and vgmstream decoding on WAV files generated into a per-test temporary
 * folder. MakeWav writes a 440 Hz stereo tone. Tests then either play it through the player from
 * AudioPlaybackFactory, or wrap it into Wwise containers (a PCM RIFX wem, an Opus wem, a
 * hand-built soundbank) for VgmStreamService to list and decode. Pcm pulls out a WAV's data chunk
 * so decoded output can be compared byte for byte with its source. Vgm fails a test early, with
 * the tool's last error, when vgmstream is not detected.
 */
using System.Diagnostics;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SoundFactory.Services;
using Xunit;

namespace SoundFactory.Tests;

// The vgmstream tests need the stand-in installed: stubs/vgmstream-cli/install.sh.
public class PlaybackTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, which Dispose
    /// removes with its contents.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("sf_play_").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    string MakeWav(string name, double seconds, int rate)
    {
        var path = Path.Combine(_dir, name);
        var tone = new SignalGenerator(rate, 2) { Frequency = 440, Gain = 0.5 };
        // Take cuts the endless generator, so 0.5 s at 44100 Hz gives 22050 sample frames.
        WaveFileWriter.CreateWaveFile16(path, new OffsetSampleProvider(tone) { Take = TimeSpan.FromSeconds(seconds) });
        return path;
    }

    static byte[] Pcm(string wav)
    {
        using var r = new WaveFileReader(wav);
        // WaveFileReader.Length counts only the data chunk, so header differences do not affect
        // comparisons.
        var data = new byte[r.Length];
        r.ReadExactly(data);
        return data;
    }

    static VgmStreamService Vgm()
    {
        var vgm = new VgmStreamService();
        vgm.Detect();
        Assert.True(vgm.IsAvailable, vgm.LastError);
        return vgm;
    }

    [Fact]
    public async Task Bass_plays_in_real_time_pauses_seeks_and_reports_the_end()
    {
        using var player = AudioPlaybackFactory.Create();
        Assert.IsType<BassAudioPlaybackService>(player);
        Assert.True(player.IsAvailable);
        var ended = new TaskCompletionSource();
        player.PlaybackStopped += (_, _) => ended.TrySetResult();

        await player.PlayAsync(MakeWav("tone.wav", 3.0, 44100));
        Assert.Equal(3.0, player.TotalDuration.TotalSeconds, 2);
        var clock = Stopwatch.StartNew();
        await Task.Delay(300);
        // The position follows the wall clock, however late the delay wakes up.
        Assert.InRange(player.CurrentPosition.TotalSeconds, 0.2, clock.Elapsed.TotalSeconds + 0.2);

        player.Pause();
        var held = player.CurrentPosition;
        await Task.Delay(200);
        Assert.Equal(held, player.CurrentPosition);
        Assert.Equal(AudioPlaybackState.Paused, player.State);

        player.Seek(TimeSpan.FromSeconds(2.5));
        Assert.Equal(2.5, player.CurrentPosition.TotalSeconds, 2);
        var sw = Stopwatch.StartNew();
        player.Play();
        // WhenAny returns whichever task finishes first, and Assert.Same fails if the 5 s timeout
        // wins.
        Assert.Same(ended.Task, await Task.WhenAny(ended.Task, Task.Delay(5000)));
        // Playback resumes at 2.5 s of a 3.0 s tone, so the end cannot come before about 0.5 s of
        // real time; checking 0.4 leaves a margin.
        Assert.True(sw.Elapsed.TotalSeconds >= 0.4);
        Assert.Equal(AudioPlaybackState.Stopped, player.State);
    }

    [Fact]
    public async Task Vgmstream_decodes_the_programs_own_pcm_rifx_wem()
    {
        var wav = MakeWav("src.wav", 0.5, 44100);
        var wem = Path.Combine(_dir, "pcm.wem");
        File.WriteAllBytes(wem, WwisePckService.BuildPcmRifxWemFromWav(wav));

        var decoded = await Vgm().DecodeToWavAsync(wem, 1, Path.Combine(_dir, "out.wav"));

        Assert.NotNull(decoded);
        // The wem built from the WAV must decode back to exactly the same PCM bytes.
        Assert.Equal(Pcm(wav), Pcm(decoded));
    }

    [Fact]
    public async Task Vgmstream_lists_and_decodes_subsongs_of_a_soundbank()
    {
        var pcm = WwisePckService.BuildPcmRifxWemFromWav(MakeWav("a.wav", 0.5, 44100));
        var opusWem = Path.Combine(_dir, "b.wem");
        Assert.Null(OpusWemEncoder.Encode(MakeWav("b.wav", 1.0, 48000), opusWem));
        var opus = File.ReadAllBytes(opusWem);
        // BKHD, then DIDX (id, offset into DATA, size) and DATA.
        var bank = new MemoryStream();
        var w = new BinaryWriter(bank);
        w.Write("BKHD"u8); w.Write(8); w.Write(0x8C); w.Write(1u);
        // DIDX length 24 holds two 12-byte entries. The second entry's offset is pcm.Length
        // because its data follows the PCM inside DATA.
        w.Write("DIDX"u8); w.Write(24);
        w.Write(111u); w.Write(0); w.Write(pcm.Length);
        w.Write(222u); w.Write(pcm.Length); w.Write(opus.Length);
        w.Write("DATA"u8); w.Write(pcm.Length + opus.Length); w.Write(pcm); w.Write(opus);
        var bnk = Path.Combine(_dir, "test.bnk");
        File.WriteAllBytes(bnk, bank.ToArray());

        var vgm = Vgm();
        var sounds = await vgm.GetAllSubsongsAsync(bnk);

        Assert.Equal(new[] { "111", "222" }, sounds.Select(s => s.Name));
        // 0.5 s at 44100 Hz is 22050 samples, and 1.0 s at 48000 Hz is 48000.
        Assert.Equal(("PCM", 44100, 22050L), (sounds[0].Codec, sounds[0].SampleRate, sounds[0].TotalSamples));
        Assert.Equal(("Opus", 48000, 48000L), (sounds[1].Codec, sounds[1].SampleRate, sounds[1].TotalSamples));
        // Subsong numbers start at 1, so 2 selects the Opus entry. With no output path given, the
        // decoded file is left for the test to delete.
        var decoded = await vgm.DecodeToWavAsync(bnk, 2);
        using var reader = new WaveFileReader(decoded);
        Assert.Equal(48000, reader.SampleCount);
        File.Delete(decoded);
    }

    [Fact]
    public async Task Vgmstream_failure_gives_null_and_the_tools_message()
    {
        var wem = Path.Combine(_dir, "vorbis.wem");
        var bytes = WwisePckService.BuildPcmRifxWemFromWav(MakeWav("c.wav", 0.1, 44100));
        bytes[20] = 0xFF; bytes[21] = 0xFF; // fmt tag → Vorbis
        File.WriteAllBytes(wem, bytes);
        var vgm = Vgm();

        // With the format tag patched, decoding fails: null comes back, and LastError keeps the
        // tool's output, which must contain the patched tag value.
        Assert.Null(await vgm.DecodeToWavAsync(wem, 1, Path.Combine(_dir, "x.wav")));
        Assert.Contains("0xFFFF", vgm.LastError);
    }
}
