using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using NAudio.Wave;
using SoundFactory.Models;
using SoundFactory.Services;
using SoundFactory.ViewModels;
using SoundFactory.Views;
using Whisper.net;
using Xunit;

namespace SoundFactory.Tests;

// Settings, environment and <AppData> folders are process-wide: these tests run on their own.
[CollectionDefinition("TranscribeSettings", DisableParallelization = true)]
public class TranscribeSettingsCollection { }

[Collection("TranscribeSettings")]
public class TranscribeSettingsTests
{
    /// <summary>
    /// CallerFilePath fills here with this source file's path at compile time; going up two folders
    /// from tests/SoundFactory.Tests reaches the repository root, so stub paths resolve the same
    /// way whatever the working directory is, as long as the source tree is present.
    /// </summary>
    private static string RepoFile(string relative, [CallerFilePath] string here = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", relative));

    /// <summary>
    /// Each call creates a new uniquely named folder under the system temp path; the "N" format
    /// gives 32 hex digits with no hyphens. The folders are not removed afterwards.
    /// </summary>
    private static string NewTempDir() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sf-ai-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Puts the settings back as they were when disposed.</summary>
    private sealed class SettingsSnapshot : IDisposable
    {
        /// <summary>
        /// The field initializer runs when the snapshot is created, at the using line, before the
        /// test changes anything; the JSON round trip keeps a detached copy that later Update calls
        /// cannot alter.
        /// </summary>
        private readonly string _json = JsonSerializer.Serialize(AppSettingsService.Current);

        public void Dispose()
        {
            var saved = JsonSerializer.Deserialize<AppSettings>(_json)!;
            AppSettingsService.Update(s =>
            {
                // Properties are copied one by one onto the instance Update passes in, so a
                // property added to AppSettings is restored without changing this class.
                foreach (var p in typeof(AppSettings).GetProperties()) p.SetValue(s, p.GetValue(saved));
            });
        }
    }

    /// <summary>The LLM stand-in on a free loopback port.</summary>
    private sealed class LlmStandIn : IDisposable
    {
        private readonly Process _process;
        public string Endpoint { get; }

        public LlmStandIn()
        {
            // Port "0" is passed to the script, and the first line it prints is taken as the port;
            // ReadLine blocks until that line arrives, so Endpoint is known before any request is
            // sent. Redirecting standard output needs UseShellExecute false.
            _process = Process.Start(new ProcessStartInfo("python3")
            {
                ArgumentList = { RepoFile("stubs/llm-server/llm_server.py"), "0" },
                RedirectStandardOutput = true,
                UseShellExecute = false
            })!;
            Endpoint = "http://127.0.0.1:" + _process.StandardOutput.ReadLine();
        }

        public void Stop()
        {
            // The HasExited check lets Stop run twice, once from a test and again from Dispose,
            // without Kill failing on an exited process.
            if (!_process.HasExited) _process.Kill();
            // Waiting for exit means a request made right after Stop finds the server gone.
            _process.WaitForExit();
        }

        public void Dispose()
        {
            Stop();
            _process.Dispose();
        }
    }

    /// <summary>
    /// Raises Click directly with no pointer input; the checkbox test sets IsChecked itself before
    /// calling this.
    /// </summary>
    private static void Click(Control control) => control.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Throws on the null-forgiving dereference when no TextBlock has that name.
    /// </summary>
    private static string? Text(Control view, string name) => view.FindControl<TextBlock>(name)!.Text;

    [Theory]
    [InlineData("ollama")]
    [InlineData("openai")]
    [InlineData("anthropic")]
    [InlineData("gemini")]
    public async Task PostProcess_EachProviderGetsTheStandInReply(string provider)
    {
        using var _ = new SettingsSnapshot();
        using var server = new LlmStandIn();
        // Provider, endpoint and key are all set so IsEnabled can be asserted true for every
        // provider.
        AppSettingsService.Update(s => { s.LlmProvider = provider; s.LlmEndpoint = server.Endpoint; s.LlmApiKey = "key"; s.LlmModel = null; });
        var request = new LlmPostProcessRequest { WhisperText = "jon cena is here", RosterNames = ["John Cena"] };

        Assert.True(LlmPostProcessService.IsEnabled);
        var result = await LlmPostProcessService.PostProcessAsync(request, CancellationToken.None);

        Assert.False(result!.IsNonSpeech);
        Assert.Equal("Jon Cena Is Here", result.Label);
        // The service also writes the label back onto the request.
        Assert.Equal("Jon Cena Is Here", request.FinalLabel);
    }

    [Fact]
    public async Task TestConnection_SucceedsThenFailsOnceTheServerStops()
    {
        using var _ = new SettingsSnapshot();
        using var server = new LlmStandIn();
        AppSettingsService.Update(s => { s.LlmProvider = "ollama"; s.LlmEndpoint = server.Endpoint; });

        var (ok, message) = await LlmPostProcessService.TestConnectionAsync(CancellationToken.None);
        Assert.True(ok, message);
        Assert.Contains("Connection Test", message);

        server.Stop();
        (ok, message) = await LlmPostProcessService.TestConnectionAsync(CancellationToken.None);
        Assert.False(ok);
        Assert.StartsWith("Ollama:", message);
    }

    [Fact]
    public void FuzzyMatching_SnapsAnUnsureLabelToTheClosestName()
    {
        var requests = new[]
        {
            new LlmPostProcessRequest { WhisperText = "x", FinalLabel = "Rhea Riply?" },
            new LlmPostProcessRequest { WhisperText = "crowd cheering" },
        };

        // The roster set ignores case; "Rhea Riply?" is closest to "Rhea Ripley", which becomes
        // both the final label and the matched name.
        LlmPostProcessService.ApplyFuzzyMatching(requests, new(["Rhea Ripley", "John Cena"], StringComparer.OrdinalIgnoreCase));

        Assert.Equal("Rhea Ripley", requests[0].FinalLabel);
        Assert.Equal("Rhea Ripley", requests[0].MatchedSuperstarName);
        // A request without a FinalLabel has nothing to snap and stays null.
        Assert.Null(requests[1].FinalLabel);
    }

    [Fact]
    public async Task Transcribe_TinyGeneratedModelGivesText()
    {
        var dir = NewTempDir();
        var model = Path.Combine(dir, "ggml-tiny-random.bin");
        // Waiting for the script to exit makes sure the model file is complete before LoadModel
        // reads it.
        using (var python = Process.Start("python3", [RepoFile("stubs/whisper-model/make_tiny_model.py"), model]))
            python.WaitForExit();
        var wav = Path.Combine(dir, "clip.wav");
        // 22050 Hz, 16-bit stereo: 44100 loop passes, each writing a left and a right sample, make
        // two seconds of audio.
        using (var writer = new WaveFileWriter(wav, new WaveFormat(22050, 16, 2)))
            for (int i = 0; i < 22050 * 2; i++)
            {
                // A 220 Hz sine at amplitude 0.3, about 100 samples per period; the random model's
                // text is only checked for being non-empty.
                var sample = (float)(0.3 * Math.Sin(i * 2 * Math.PI * 220 / 22050));
                writer.WriteSample(sample);
                writer.WriteSample(sample);
            }

        using var service = new TranscribeService();
        service.LoadModel(model);
        var result = await service.TranscribeAsync(wav, TranscribeService.BuildPromptHint(["John Cena"]), CancellationToken.None);

        Assert.True(service.IsReady);
        Assert.True(result.Success);
        Assert.False(string.IsNullOrWhiteSpace(result.Text));
        Assert.NotEmpty(result.Segments);
    }

    /// <summary>An AKPK with two half-second mono PCM WEMs (FileIds 1000, 1001) in 256-byte blocks.</summary>
    private static string WriteSpeechPck(string dir)
    {
        var wems = new[] { 1, 3 }.Select(seed =>
        {
            var w = new BinaryWriter(new MemoryStream());
            // The RIFF size 36 + 48000 counts WAVE (4), the fmt chunk with its header (24) and the
            // data header (8), plus the data. Format is PCM, mono, 48000 Hz, byte rate 96000 =
            // 48000 × 2, block align 2, 16 bits.
            w.Write("RIFF"u8); w.Write(36 + 48000); w.Write("WAVEfmt "u8); w.Write(16);
            w.Write((short)1); w.Write((short)1); w.Write(48000); w.Write(96000); w.Write((short)2); w.Write((short)16);
            w.Write("data"u8); w.Write(48000);
            // 24000 samples of 2 bytes fill the 48000-byte data chunk; seeds 1 and 3 change the
            // sine step so the two sounds differ. Each WEM is 44 + 48000 = 48044 bytes.
            for (int i = 0; i < 24000; i++) w.Write((short)(Math.Sin(i * 0.05 * seed) * 8000));
            return ((MemoryStream)w.BaseStream).ToArray();
        }).ToArray();
        var pck = new BinaryWriter(new MemoryStream());
        // The header written up to the loop is 56 bytes and the two 20-byte entries add 40; the
        // size field, 88, counts everything after the magic and itself.
        pck.Write("AKPK"u8); pck.Write(56 + 40 - 8); pck.Write(2); pck.Write(0);
        pck.Write(16); pck.Write(0); pck.Write(0L); pck.Write(16); pck.Write(0); pck.Write(0L);
        // The 2 written just before the loop matches the two entries that follow.
        pck.Write(0); pck.Write(2);
        // Block 0 holds the 96-byte header, so data starts at block 1. Each WEM takes (48044 +
        // 255) / 256 = 188 blocks, so the second starts at block 189; wems[0].Length serves both
        // because the two are the same length.
        uint block = 1;
        for (int i = 0; i < 2; i++, block += (uint)(wems[0].Length + 255) / 256)
        { pck.Write(1000u + (uint)i); pck.Write(256); pck.Write(wems[i].Length); pck.Write(block); pck.Write(0); }
        // Seeking past the end of a MemoryStream and writing leaves zero bytes in the gap, padding
        // each WEM out to its block, e.g. offset 189 × 256 = 48384 for the second.
        for (int i = 0; i < 2; i++) { pck.BaseStream.Position = (1 + i * ((wems[0].Length + 255) / 256)) * 256; pck.Write(wems[i]); }
        var path = Path.Combine(dir, "speech.pck");
        File.WriteAllBytes(path, ((MemoryStream)pck.BaseStream).ToArray());
        return path;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)] // as a search shows them: each sound is read from its own package
    public async Task TranscribeAll_FillsBothSoundsWithTheLlmReplyAndReachesTwoOfTwo(bool multiFile)
    {
        using var _ = new SettingsSnapshot();
        using var server = new LlmStandIn();
        var dir = NewTempDir();
        var model = Path.Combine(dir, "ggml-tiny-random.bin");
        using (var python = Process.Start("python3", [RepoFile("stubs/whisper-model/make_tiny_model.py"), model]))
            python.WaitForExit();
        AppSettingsService.Update(s => { s.WhisperModelPath = model; s.LlmProvider = "ollama"; s.LlmEndpoint = server.Endpoint; s.LlmModel = null; });
        var pck = WriteSpeechPck(dir);
        var (progress, whisper, names) = await BrowseTests.OnUiThread(async () =>
        {
            using var vm = new MainViewModel();
            await vm.OpenFromArgsAsync(["--open", pck]);
            vm.IsMultiFileMode = multiFile;
            var progress = new List<string>();
            var whisper = new Dictionary<SoundEntry, string>(); // each sound's first label: Whisper's text
            foreach (var sound in vm.Sounds)
                sound.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(SoundEntry.Name)) whisper.TryAdd(sound, sound.Name); };
            var finished = new TaskCompletionSource();
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(vm.TranscribingStatusText)) progress.Add(vm.TranscribingStatusText);
                // The run is over when IsTranscribing turns false, which may be after ExecuteAsync
                // returns; WaitAsync throws TimeoutException if three minutes pass first.
                if (e.PropertyName == nameof(vm.IsTranscribing) && !vm.IsTranscribing) finished.TrySetResult();
            };

            await vm.TranscribeAllCommand.ExecuteAsync(null);
            await finished.Task.WaitAsync(TimeSpan.FromMinutes(3));
            return (progress, vm.Sounds.Select(s => whisper[s]).ToList(), vm.Sounds.Select(s => s.Name).ToList());
        });

        Assert.Contains("Transcribing 2/2...", progress);
        for (int i = 0; i < 2; i++)
        {
            var reply = await LlmPostProcessService.PostProcessAsync(new LlmPostProcessRequest { WhisperText = whisper[i] }, CancellationToken.None);
            Assert.Equal(reply!.Label, names[i]);
        }
    }

    [Fact]
    public async Task TranscribeAll_StoppedRunEndsEvenWhenItsCheckpointCannotBeSaved()
    {
        using var _ = new SettingsSnapshot();
        var dir = NewTempDir();
        var model = Path.Combine(dir, "ggml-tiny-random.bin");
        using (var python = Process.Start("python3", [RepoFile("stubs/whisper-model/make_tiny_model.py"), model]))
            python.WaitForExit();
        AppSettingsService.Update(s => s.WhisperModelPath = model);
        // 245 characters plus ".pck" give a 249-character package name.
        var pck = Path.Combine(dir, new string('s', 245) + ".pck"); // its checkpoint's file name is too long
        File.Move(WriteSpeechPck(dir), pck);
        var ended = await BrowseTests.OnUiThread(async () =>
        {
            using var vm = new MainViewModel();
            await vm.OpenFromArgsAsync(["--open", pck]);
            await vm.TranscribeAllCommand.ExecuteAsync(null);
            // Stop is requested right after the run starts, so it ends through the stop path with
            // its checkpoint save failing.
            vm.StopTranscriptionCommand.Execute(null);
            return await GamepadTitantronTests.Until(() => !vm.IsTranscribing);
        });

        Assert.True(ended); // stayed transcribing, so every later Transcribe All was refused
    }

    [Fact]
    public void LoadModel_EmptyPathFailsWithWhisperMessage()
    {
        using var service = new TranscribeService();

        var ex = Assert.Throws<WhisperModelLoadException>(() => service.LoadModel(""));

        Assert.Equal("Failed to load the whisper model.", ex.Message);
        Assert.False(service.IsReady);
    }

    [Fact]
    public async Task Checkpoint_SavedLabelsLoadByPositionUntilDeleted()
    {
        var pck = Path.Combine(NewTempDir(), "streaming_bank_01.pck");
        // Keys are sound positions and may have gaps, here 0 and 3.
        await TranscribeCheckpointService.SaveAsync(pck, new Dictionary<int, string> { [0] = "Hello", [3] = "Ready" });

        Assert.True(TranscribeCheckpointService.HasCheckpoint(pck, out int saved));
        // The count is the number of saved labels, 2, not the highest position plus one, which
        // would be 4.
        Assert.Equal(2, saved);
        Assert.Equal("Ready", (await TranscribeCheckpointService.LoadAsync(pck))![3]);

        await TranscribeCheckpointService.DeleteAsync(pck);
        Assert.False(TranscribeCheckpointService.HasCheckpoint(pck, out _));
    }

    [Fact]
    public void Settings_PathsAndTogglesSurviveARestart()
    {
        using var _ = new SettingsSnapshot();
        var dir = NewTempDir();
        var ffmpeg = Path.Combine(dir, "ffmpeg");
        var vgmstream = Path.Combine(dir, "vgmstream-cli");
        // Empty files are enough for the paths to exist and show "Selected".
        File.WriteAllText(ffmpeg, "");
        File.WriteAllText(vgmstream, "");
        AppSettingsService.Update(s => { s.FfmpegPath = ffmpeg; s.VgmstreamPath = vgmstream; s.DefaultOutputFolder = dir; s.ControllerEnabled = true; });

        var view = new SettingsView();
        var controller = view.FindControl<CheckBox>("ControllerEnabledCheck")!;
        controller.IsChecked = false;
        // IsChecked is changed first and then Click is raised, so the click handler sees the new
        // value.
        Click(controller);

        // Reloading before the second view is built means that view shows reloaded settings, as
        // after a restart.
        AppSettingsService.Load();
        var reopened = new SettingsView();

        Assert.False(reopened.FindControl<CheckBox>("ControllerEnabledCheck")!.IsChecked);
        Assert.Equal(dir, reopened.FindControl<TextBox>("OutputFolderText")!.Text);
        Assert.Equal("Selected", Text(reopened, "FfmpegStatusText"));
        // Every logical ancestor must be visible too, so the status text is not inside a hidden
        // panel.
        Assert.All(reopened.FindControl<TextBlock>("FfmpegStatusText")!.GetLogicalAncestors().OfType<Control>(), c => Assert.True(c.IsVisible));
        Assert.Equal(ffmpeg, Text(reopened, "FfmpegPath"));
        Assert.Equal("Selected", Text(reopened, "VgmstreamStatusText"));
        Assert.Equal(vgmstream, Text(reopened, "VgmstreamPath"));
    }

    [Fact]
    public async Task Settings_ChosenVgmstreamOpensAndPlaysAPackage_ADeletedOneFallsBackToTheSearch()
    {
        using var _ = new SettingsSnapshot();
        var dir = NewTempDir();
        var chosen = Path.Combine(dir, "vgmstream-cli"); // the search's copy, through a script that counts its runs
        // The script appends to a runs file and then runs /usr/local/bin/vgmstream-cli, so the
        // test needs that binary and a POSIX shell.
        File.WriteAllText(chosen, $"#!/bin/sh\necho run >> {dir}/runs\nexec /usr/local/bin/vgmstream-cli \"$@\"\n");
        // Without the execute bit the script could not be started.
        File.SetUnixFileMode(chosen, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var pck = BrowseTests.Pck(Path.Combine(dir, "two.pck"), (1, 2.0), (2, 2.0));

        var (opened, played, afterDelete) = await BrowseTests.OnUiThread(async () =>
        {
            using var vm = new MainViewModel();
            // Waiting until the status no longer starts with "Scanning" puts the settings change
            // after the startup search.
            await GamepadTitantronTests.Until(() => !vm.StatusText.StartsWith("Scanning"));
            AppSettingsService.Update(s => s.VgmstreamPath = chosen); // chosen on the Settings page after the start
            await vm.OpenFromArgsAsync(["--open", pck, "--slot", "0"]);
            var opened = vm.VgmStreamPath;
            await vm.PlaySelectedCommand.ExecuteAsync(null);
            var played = await GamepadTitantronTests.Until(() => vm.IsPlaying);
            File.Delete(chosen);
            // Reopening after the chosen file is deleted must fall back to the searched path.
            await vm.OpenFromArgsAsync(["--open", pck]);
            return (opened, played, vm.VgmStreamPath);
        });

        Assert.Equal(chosen, opened); // was the search's copy
        Assert.True(played);
        // The runs file shows playback went through the chosen script.
        Assert.True(File.Exists(Path.Combine(dir, "runs")));
        Assert.Equal("/usr/local/bin/vgmstream-cli", afterDelete);
    }

    [Fact]
    public void Settings_MissingWprojPathShowsNotFound()
    {
        using var _ = new SettingsSnapshot();
        AppSettingsService.Update(s => s.LegacyWwiseProjectPath = Path.Combine(NewTempDir(), "missing.wproj"));

        var view = new SettingsView();

        Assert.Equal("⚠ .wproj file not found at that path.", Text(view, "LegacyWprojStatus"));
    }

    [Fact]
    public void Settings_DetectFindsTheWwiseConsoleStandIn()
    {
        using var _ = new SettingsSnapshot();
        // The folder name carries the version text the status is expected to show.
        var root = Path.Combine(NewTempDir(), "Wwise 2023.1.7.8889");
        var bin = Directory.CreateDirectory(Path.Combine(root, "Authoring", "x64", "Release", "bin")).FullName;
        File.Copy(RepoFile("stubs/wwise/WwiseConsole.exe"), Path.Combine(bin, "WwiseConsole.exe"));
        // The old value is restored in finally, even when an assertion fails.
        var oldRoot = Environment.GetEnvironmentVariable("WWISEROOT");
        Environment.SetEnvironmentVariable("WWISEROOT", root);
        try
        {
            var view = new SettingsView();
            var detect = view.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, "Detect"));
            Click(detect);

            Assert.Equal("Wwise 2023.1.7.8889", Text(view, "WwiseStatusText"));
            Assert.Equal(root, Text(view, "WwisePath"));
            Assert.Equal(root, AppSettingsService.Current.WwiseRootPath);
        }
        finally { Environment.SetEnvironmentVariable("WWISEROOT", oldRoot); }
    }

    [Fact]
    public void Storage_SizeMatchesTheFilesAndClearEmptiesTheFolder()
    {
        // This is the real per-user AppData folder; it is deleted first so only this test's files
        // are counted.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SoundFactory", "backups");
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        File.WriteAllBytes(Path.Combine(dir, "a.bak"), new byte[1000]);
        // 1000 + 536 = 1536 bytes, shown as 1.5 KB at 1024 bytes per KB; the file in sub is
        // counted too, making 2 files.
        File.WriteAllBytes(Path.Combine(dir, "sub", "b.bak"), new byte[536]);

        var view = new SettingsView();
        Assert.Equal("1.5 KB", Text(view, "StorageCmmBackupsSize"));
        Assert.Equal("2 files", Text(view, "StorageCmmBackupsCount"));

        var size = view.FindControl<TextBlock>("StorageCmmBackupsSize")!;
        var row = (Control)size.Parent!;
        // The clear button is the Button in the same Grid row as the row holding the size text.
        Click(((Grid)row.Parent!).Children.OfType<Button>().Single(b => Grid.GetRow(b) == Grid.GetRow(row)));

        Assert.False(Directory.Exists(dir));
        // After clearing, the size shows "Empty" and the count is blank.
        Assert.Equal("Empty", Text(view, "StorageCmmBackupsSize"));
        Assert.Equal("", Text(view, "StorageCmmBackupsCount"));
    }
}
