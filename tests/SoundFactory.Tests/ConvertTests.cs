/*
 * Exercises audio conversion and editing end to end: ffmpeg-based conversion, RIFF/RIFX byte
 * swaps, WEM batch conversion through the Wwise console, Opus WEM encoding, the editor's region
 * rendering and its headless UI, and MP3 export and decode. Each test makes its own 48 kHz sine
 * tones in a per-instance temp folder, runs a service, then reads the result back with NAudio,
 * ffprobe or vgmstream to check duration and peak level. The editor UI tests run on the UI thread
 * through BrowseTests.OnUiThread, which is why the class joins the Browse collection.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SoundFactory.Models;
using SoundFactory.Services;
using SoundFactory.Views;
using Xunit;

namespace SoundFactory.Tests;

// Needs ffmpeg/ffprobe (Debian ffmpeg) and libmp3lame0.
[Collection("Browse")] // its headless editor sessions run alone
public class ConvertTests : IDisposable
{
    /// <summary>
    /// Each test instance gets a fresh temp folder, which Dispose removes recursively with
    /// everything in it.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("sf_convert_").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Writes a 16-bit WAV of a 440 Hz tone at gain 0.5, so a later peak near 0.5 means the level
    /// passed through unchanged. OffsetSampleProvider.Take cuts the endless generator to the
    /// requested length.
    /// </summary>
    string MakeWav(string name, double seconds, int channels = 2, int rate = 48000)
    {
        var path = Path.Combine(_dir, name);
        var tone = new SignalGenerator(rate, channels) { Frequency = 440, Gain = 0.5 };
        WaveFileWriter.CreateWaveFile16(path, new OffsetSampleProvider(tone) { Take = TimeSpan.FromSeconds(seconds) });
        return path;
    }

    /// <summary>
    /// Returns the largest absolute sample across all channels. It reads one second of interleaved
    /// floats per pass until Read returns 0.
    /// </summary>
    static float Peak(string wav)
    {
        using var r = new AudioFileReader(wav);
        var buf = new float[r.WaveFormat.SampleRate * r.WaveFormat.Channels];
        float max = 0; int n;
        while ((n = r.Read(buf, 0, buf.Length)) > 0)
            for (int i = 0; i < n; i++) max = Math.Max(max, Math.Abs(buf[i]));
        return max;
    }

    /// <summary>
    /// Encodes with the LAME STANDARD preset by copying the PCM stream into the MP3 writer.
    /// Disposing the writer when the method ends completes the file before the path is used.
    /// </summary>
    string ExportMp3(string wav)
    {
        // the same three lines as the MP3 branch of MainViewModel's export
        var path = Path.ChangeExtension(wav, ".mp3");
        using var reader = new WaveFileReader(wav);
        using var writer = new NAudio.Lame.LameMP3FileWriter(path, reader.WaveFormat, NAudio.Lame.LAMEPreset.STANDARD);
        reader.CopyTo(writer);
        return path;
    }

    [Fact]
    public async Task FfmpegConvert_TrimsAndLowersVolume()
    {
        var input = MakeWav("in.wav", 3);
        var output = Path.Combine(_dir, "out.wav");
        var svc = new AudioConverterService();
        svc.Detect();
        Assert.True(svc.IsAvailable);

        // The trim starts 0.5 s in and keeps 1.0 s of the 3 s input, so the output should be 1.0 s
        // long at the unchanged 48 kHz rate.
        var ok = await svc.ConvertAsync(input, output, new AudioConversionSettings
        {
            OutputFormat = AudioOutputFormat.Wav, VolumeDb = -6, TrimStartSeconds = 0.5, TrimDurationSeconds = 1.0
        });

        Assert.True(ok);
        var info = await svc.GetFileInfoAsync(output);
        Assert.Equal(1.0, info!.DurationSeconds, 0.02);
        Assert.Equal(48000, info.SampleRate);
        // -6 dB scales amplitude by about 0.501, so the 0.5 tone should peak near 0.25.
        Assert.InRange(Peak(output), 0.2f, 0.3f); // 0.5 at -6 dB
        // A second conversion with only a fade-out overwrites the same output path and must also
        // report success.
        Assert.True(await svc.ConvertAsync(input, output, new AudioConversionSettings { OutputFormat = AudioOutputFormat.Wav, FadeOutSeconds = 0.5 }));
    }

    [Fact]
    public void BigEndianPcmWem_ConvertsBackToTheSameLittleEndianRiff()
    {
        var wav = File.ReadAllBytes(MakeWav("le.wav", 0.1));
        // A PCM WAV swapped to big-endian RIFX and back must come out byte for byte equal to the
        // original.
        Assert.Equal(wav, WwisePckService.ConvertRifxToRiff(WwisePckService.ConvertRiffToRifx(wav)));
    }

    [Fact]
    public async Task ConverterPage_TwoWavsToWem_TrimmedAndDecodable()
    {
        // what the converter page's Convert button hands over: the queued files, its output folder, its settings
        var outDir = Directory.CreateDirectory(Path.Combine(_dir, "out")).FullName;
        var svc = new WwiseConverterService();
        Assert.True(svc.IsAvailable); // the WwiseConsole stand-in under ~/Audiokinetic

        // TrimEndSeconds acts as an end position: both the 3 s input and the 2 s input are
        // expected to decode back at 1.5 s.
        var results = await svc.ConvertBatchAsync([MakeWav("a.wav", 3), MakeWav("b.wav", 2)], outDir,
            new WwiseConversionSettings { TrimEndSeconds = 1.5, Normalize = true });

        var vgm = new VgmStreamService();
        vgm.Detect();
        foreach (var r in results)
        {
            Assert.True(r.Success, r.ErrorMessage);
            // Each WEM is decoded with vgmstream to a WAV beside it, so duration and level can be
            // checked with NAudio.
            var wav = await vgm.DecodeToWavAsync(r.OutputPath!, 1, r.OutputPath + ".wav");
            Assert.Equal(1.5, AudioEditorService.GetDuration(wav!), 0.01);
            Assert.InRange(Peak(wav!), 0.95f, 1f); // the 0.5 tone normalized
        }
    }

    [Fact]
    public async Task ConverterPage_MissingInput_GivesOwnMessage()
    {
        var missing = Path.Combine(_dir, "gone.wav");

        // Only the input list is passed, and the missing file must come back as the single
        // result's own error message.
        var results = await new WwiseConverterService().ConvertBatchAsync([missing]);

        Assert.Equal($"Input file not found: {missing}", Assert.Single(results).ErrorMessage);
    }

    [Fact]
    public async Task ConverterPage_ConsoleWritingMuchToStderr_Finishes()
    {
        // The first detected installation's console path is what the script below finally execs.
        var standIn = WwiseUtilities.FindWwiseInstallations()[0].WwiseCliPath;
        var root = Path.Combine(_dir, "Wwise 2023.1.7.8889");
        // Builds the folder layout of a Wwise root, Authoring/x64/Release/bin. Pointing
        // WwiseRootPath at it makes this script the console that gets run.
        var console = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "Authoring", "x64", "Release", "bin")).FullName, "WwiseConsole.exe");
        // The shell script first writes one million 'x' bytes to stderr. It then execs the
        // detected console with all its arguments, so the conversion still produces a WEM.
        File.WriteAllText(console, $"#!/bin/sh\nhead -c 1000000 /dev/zero | tr '\\0' x >&2\nexec \"{standIn}\" \"$@\"\n");
        File.SetUnixFileMode(console, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The global setting is saved here and put back in finally, so later tests see the
        // original Wwise root.
        var saved = AppSettingsService.Current.WwiseRootPath;
        AppSettingsService.Current.WwiseRootPath = root;
        try
        {
            // The 60 s WaitAsync turns a conversion that never completes under the heavy stderr
            // output into a failed test instead of a hung run.
            var result = await new WwiseConverterService().ConvertToWemAsync(MakeWav("noisy.wav", 1), Path.Combine(_dir, "noisy.wem"))
                .WaitAsync(TimeSpan.FromSeconds(60));
            Assert.True(result.Success, result.ErrorMessage);
        }
        finally { AppSettingsService.Current.WwiseRootPath = saved; }
    }

    [Fact]
    public async Task OpusWem_SixChannelSourceKeepsItsDuration()
    {
        var wem = Path.Combine(_dir, "surround.wem");
        // Encode's return value is expected to be null for this six-channel source.
        Assert.Null(OpusWemEncoder.Encode(MakeWav("surround.wav", 1, channels: 6), wem));

        var vgm = new VgmStreamService();
        vgm.Detect();
        var wav = await vgm.DecodeToWavAsync(wem, 1, wem + ".wav");
        // After decoding, the six-channel file must still last 1.0 s, within 0.02 s.
        Assert.Equal(1.0, AudioEditorService.GetDuration(wav!), 0.02);
    }

    [Fact]
    public void EditorSave_TrimsFadesAndDropsMutedRegion()
    {
        var input = MakeWav("src.wav", 3);
        var output = Path.Combine(_dir, "edited.wav");
        // Region 1 keeps source 0.5–2.0 s with a 0.5 s fade-in. Region 2 covers 2.0–3.0 s but is
        // muted.
        var regions = new List<AudioRegion>
        {
            new() { Id = 1, SourceStart = 0.5, SourceEnd = 2.0, FadeIn = 0.5 },
            new() { Id = 2, SourceStart = 2.0, SourceEnd = 3.0, TimelineStart = 2.0, IsMuted = true },
        };

        Assert.True(AudioEditorService.ProcessAndSave(input, regions, output));

        // Only the 1.5 s of region 1 remain, so the muted region is left out of the file rather
        // than rendered as silence.
        Assert.Equal(1.5, AudioEditorService.GetDuration(output), 0.01);
        using var r = new AudioFileReader(output);
        // 480 floats are 240 stereo frames at the very start of the 0.5 s fade-in, where the 0.5
        // tone must still be below 0.01.
        var head = new float[480]; // first 5 ms of the fade-in
        r.Read(head, 0, head.Length);
        Assert.True(head.Max(Math.Abs) < 0.01f);
    }

    [Fact]
    public async Task Editor_LoadsAgainAfterLeavingThePage()
    {
        var wav = MakeWav("ed.wav", 1);
        // Editor views are created and driven on the UI thread, so the whole scenario runs inside
        // OnUiThread and hands back the status text.
        var status = await BrowseTests.OnUiThread(async () =>
        {
            var editor = new AudioEditorView();
            editor.Initialize();
            await editor.LoadFileAsync(wav);
            editor.Cleanup(); // what MainWindow does when the editor page is left
            await editor.LoadFileAsync(wav); // the next visit (it used to throw: playback disposed)
            return editor.FindControl<TextBlock>("StatusText")!.Text;
        });

        // A second load after Cleanup must reach the loaded status for the same file.
        Assert.StartsWith("Loaded: ed.wav", status);
    }

    [Fact]
    public async Task Editor_FadesSetRightAfterDeletingASelectionAreRendered()
    {
        var wav = MakeWav("long.wav", 3.5);
        var result = await BrowseTests.OnUiThread(async () =>
        {
            var editor = new AudioEditorView();
            editor.Initialize();
            await editor.LoadFileAsync(wav);
            var applied = new TaskCompletionSource();
            editor.OnApplied = applied.SetResult;
            // Selection is given in fractions of the file: 2.5/3.5 to 1.0 marks the last second of
            // the 3.5 s tone.
            editor.FindControl<SoundFactory.Views.Controls.WaveformControl>("Waveform")!.Selection = (2.5 / 3.5, 1.0);
            var label = editor.FindControl<TextBlock>("SelectionLabel")!;
            label.Text = "Sel: 0:02.50 → 0:03.50 (0:01.00)"; // as dragging the selection shows it
            // Delete, sent as a key-down event on the editor, removes the selected range and
            // leaves 2.5 s.
            editor.RaiseEvent(new Avalonia.Input.KeyEventArgs { RoutedEvent = Avalonia.Input.InputElement.KeyDownEvent, Key = Avalonia.Input.Key.Delete });
            Assert.Equal("", label.Text); // kept the deleted range
            // Both fades are set to 1.0 straight after the delete. Apply completes asynchronously
            // and signals through OnApplied.
            editor.FindControl<Slider>("FadeInSlider")!.Value = 1.0;
            editor.FindControl<Slider>("FadeOutSlider")!.Value = 1.0;
            editor.FindControl<Button>("BtnApply")!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            await applied.Task;
            return editor.ResultWavPath;
        });

        // A length of 2.5 s shows the delete was applied. Near-silent edges show both fades were
        // rendered on the shortened audio.
        Assert.Equal(2.5, AudioEditorService.GetDuration(result), 0.01);
        using var r = new AudioFileReader(result);
        var edge = new float[960]; // 5 ms of stereo at each end
        r.Read(edge, 0, edge.Length);
        Assert.True(edge.Max(Math.Abs) < 0.01f);
        // Reading from 2.495 s runs into the end of the 2.5 s file, so this read covers the final
        // samples of the fade-out.
        r.CurrentTime = TimeSpan.FromSeconds(2.495);
        r.Read(edge, 0, edge.Length);
        Assert.True(edge.Max(Math.Abs) < 0.01f);
    }

    [Fact]
    public async Task Editor_UndoOfACurveChangeCanBeRedone()
    {
        var wav = MakeWav("curve.wav", 1);
        var index = await BrowseTests.OnUiThread(async () =>
        {
            var editor = new AudioEditorView();
            editor.Initialize();
            await editor.LoadFileAsync(wav);
            var curve = editor.FindControl<ComboBox>("FadeInCurve")!;
            // Choosing Linear in the combo box records an undo step. Undo followed by Redo must
            // bring Linear back.
            curve.SelectedIndex = (int)FadeCurve.Linear;
            editor.FindControl<Button>("BtnUndo")!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            editor.FindControl<Button>("BtnRedo")!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            return curve.SelectedIndex;
        });

        Assert.Equal((int)FadeCurve.Linear, index);
    }

    [Fact]
    public void EditorSave_CrossfadeOverlapsRegions()
    {
        var input = MakeWav("src.wav", 3);
        var output = Path.Combine(_dir, "xfade.wav");
        // Region 2 starts on the timeline at 2.0, right after region 1 (source 0–2 s), with a 0.5
        // s crossfade-in.
        var regions = new List<AudioRegion>
        {
            new() { Id = 1, SourceStart = 0, SourceEnd = 2 },
            new() { Id = 2, SourceStart = 1, SourceEnd = 3, TimelineStart = 2, CrossfadeIn = 0.5 },
        };

        Assert.True(AudioEditorService.ProcessAndSave(input, regions, output));

        // ProcessAndSave writes back into the passed regions: region 2 is pulled 0.5 s earlier so
        // it overlaps, to 1.5 s.
        Assert.Equal(1.5, regions[1].TimelineStart, 3);
        // Region 2's 1.5 s start plus its 2 s of source gives the 3.5 s total.
        Assert.Equal(3.5, AudioEditorService.GetDuration(output), 0.01);
    }

    [Fact]
    public async Task Mp3Export_HasRightDuration()
    {
        var mp3 = ExportMp3(MakeWav("sound.wav", 2, channels: 2, rate: 44100));

        Assert.True(new FileInfo(mp3).Length > 1000); // the export's own success rule
        var svc = new AudioConverterService();
        svc.Detect();
        var info = await svc.GetFileInfoAsync(mp3);
        // ffprobe, through GetFileInfoAsync, must identify the codec as mp3 and the length as 2 s
        // within 0.1.
        Assert.Equal("mp3", info!.Codec);
        Assert.Equal(2.0, info.DurationSeconds, 0.1);
    }

    [Fact]
    public async Task ToWav_FreshServiceFallsBackToFfmpegForMp3()
    {
        // the editor and the drop-to-replace path make a new service and never call Detect
        var mp3 = ExportMp3(MakeWav("mono.wav", 2, channels: 1, rate: 44100));
        var wav = Path.Combine(_dir, "decoded.wav");

        // Detect is never called on this service, yet a mono 44.1 kHz MP3 must still decode to a
        // WAV of about 2 s.
        var (ok, error) = await new AudioConverterService().ConvertToWavWithErrorAsync(mp3, wav);

        Assert.True(ok, error);
        Assert.Equal(2.0, AudioEditorService.GetDuration(wav), 0.1);
    }

    [Fact]
    public async Task ToWav_MissingInput_GivesOwnMessage()
    {
        var missing = Path.Combine(_dir, "nothing.mp3");

        // A missing input must give ok false and the specific not-found message checked below.
        var (ok, error) = await new AudioConverterService().ConvertToWavWithErrorAsync(missing, Path.Combine(_dir, "x.wav"));

        Assert.False(ok);
        Assert.Equal($"Input file not found: {missing}", error);
    }
}
