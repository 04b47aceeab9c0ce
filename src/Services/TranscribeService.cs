/*
 * Runs local Whisper speech recognition on WAV files and turns the segments into a cleaned label
 * with a confidence score and a hallucination flag. LoadModel has to succeed first; until then
 * TranscribeAsync returns an empty result with Success false. TranscribeAsync reads the file
 * through ReadMono16k and feeds the samples to a processor built from the one shared factory. It
 * then cleans and scores the joined text. Static helpers find, list, name and download model files
 * in Data/Whisper, and TranscribeBatchAsync runs a caller's per-clip callback over a list.
 * TranscribeCheckpointService keeps those labels as JSON per package path so a stopped run can
 * resume.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using NAudio.Wave;
using SoundFactory.Models;
using Whisper.net;

namespace SoundFactory.Services;

/// <summary>
/// Success stays false when no model is loaded or reading or recognition throws; Segments then
/// keeps whatever arrived before the failure.
/// </summary>
public class TranscriptionResult
{
    public bool Success { get; set; }
    public string Text { get; set; } = "";
    public float Confidence { get; set; }
    public bool IsHallucination { get; set; }
    public List<SegmentData> Segments { get; set; } = new();
}

/// <summary>
/// Local speech-to-text on Whisper.net: one loaded GGML model, 16 kHz mono input.
/// </summary>
public class TranscribeService : IDisposable
{
    /// <summary>
    /// Null until LoadModel succeeds and again after Dispose; IsReady and TranscribeAsync test it.
    /// </summary>
    private WhisperFactory? _factory;

    /// <summary>
    /// The file name starts with ggml-, so once downloaded it matches GetAvailableModels' pattern
    /// and GetModelDisplayName strips it back to the key.
    /// </summary>
    public static readonly List<(string key, string fileName, string url, int sizeMb)> DownloadableModels =
    [
        ("small.en", "ggml-small.en.bin", "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-small.en.bin", 465),
    ];

    // Phrases Whisper invents on silence or music (subtitle credits and the like).
    private static readonly string[] HallucinationPhrases =
        ["thank you for watching", "thanks for watching", "please subscribe", "subtitles by", "transcribed by", "you", "thank you", "bye"];

    public bool IsReady => _factory != null;

    public void LoadModel(string modelPath)
    {
        var factory = WhisperFactory.FromPath(modelPath);
        // Whisper.net reads the file on first use: do that now, so a missing or bad model fails here.
        try { factory.CreateBuilder(); }
        catch { factory.Dispose(); throw; }
        // The old factory is disposed only after the new one has been probed, so a failed load
        // leaves the previous model usable.
        _factory?.Dispose();
        _factory = factory;
    }

    public async Task<TranscriptionResult> TranscribeAsync(string wavPath, string promptHint, CancellationToken ct)
    {
        var result = new TranscriptionResult();
        // No model loaded: the result comes back with Success false and Text empty.
        if (_factory == null) return result;
        try
        {
            var samples = await Task.Run(() => ReadMono16k(wavPath), ct);
            var builder = _factory.CreateBuilder().WithLanguage("en").WithProbabilities();
            // A blank hint adds no prompt.
            if (!string.IsNullOrWhiteSpace(promptHint)) builder = builder.WithPrompt(promptHint);
            await using var processor = builder.Build();
            await foreach (var segment in processor.ProcessAsync(samples, ct))
                result.Segments.Add(segment);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not caught and reaches the caller; any other error returns here
            // without cleanup, so Text stays empty.
            return result;
        }

        // Built-in cleanup: drop [BLANK_AUDIO]-style markers, collapse spaces, trim end punctuation.
        var text = string.Join(" ", result.Segments.Select(s => s.Text));
        // Example: segments " [BLANK_AUDIO]" and " Hello there." join, lose the marker, collapse
        // and trim to "Hello there." and then "Hello there"; a trailing '?' is kept.
        text = Regex.Replace(Regex.Replace(text, @"\[[^\]]*\]|\([^)]*\)|♪", " "), @"\s+", " ").Trim().TrimEnd('.', ',', '!');
        var lower = text.ToLowerInvariant();
        var words = lower.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        result.Text = text;
        // Confidence is the mean segment probability, 0 when there are no segments.
        result.Confidence = result.Segments.Count > 0 ? result.Segments.Average(s => s.Probability) : 0;
        // Flagged when the text is empty, equals a listed phrase ("you" or "Thank you" alone),
        // contains a phrase longer than ten characters such as "thanks for watching", or is four
        // or more identical lower-cased words like "go Go go GO".
        result.IsHallucination = text.Length == 0
            || HallucinationPhrases.Contains(lower)
            || HallucinationPhrases.Any(p => p.Length > 10 && lower.Contains(p))
            || (words.Length >= 4 && words.Distinct().Count() == 1);
        // A flagged result still counts as a success; callers have to check IsHallucination.
        result.Success = true;
        return result;
    }

    /// <summary>Reads any PCM/float WAV, averages its channels and resamples (linear) to 16 kHz.</summary>
    private static float[] ReadMono16k(string wavPath)
    {
        using var reader = new WaveFileReader(wavPath);
        var provider = reader.ToSampleProvider();
        int channels = provider.WaveFormat.Channels, rate = provider.WaveFormat.SampleRate;
        var mono = new List<float>();
        // One second of interleaved samples per read; the inner loop skips a trailing partial
        // frame.
        var buffer = new float[rate * channels];
        int read;
        while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
            for (int i = 0; i + channels <= read; i += channels)
            {
                float sum = 0;
                for (int c = 0; c < channels; c++) sum += buffer[i + c];
                mono.Add(sum / channels);
            }
        if (rate == 16000 || mono.Count == 0) return mono.ToArray();
        // Computed in long to avoid overflow; 44100 samples at 44.1 kHz give 16000 outputs.
        var output = new float[(int)((long)mono.Count * 16000 / rate)];
        for (int i = 0; i < output.Length; i++)
        {
            // At 44.1 kHz, i = 1 gives pos 2.75625, so the output is mono[2] plus 0.75625 of the
            // step to mono[3]; pos stays below mono.Count, and the last sample repeats itself.
            double pos = (double)i * rate / 16000;
            int p = (int)pos;
            float next = p + 1 < mono.Count ? mono[p + 1] : mono[p];
            output[i] = (float)(mono[p] + (next - mono[p]) * (pos - p));
        }
        return output;
    }

    /// <summary>Whisper's initial prompt: the known names, so they are spelled as the roster spells them.</summary>
    public static string BuildPromptHint(List<string> names)
    {
        // Blank names are dropped and exact duplicates removed; the 600-character cut can split a
        // name.
        var hint = string.Join(", ", names.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct());
        // Whisper keeps about 224 prompt tokens; roughly 600 characters stay well inside that.
        return hint.Length > 600 ? hint[..600] : hint;
    }

    public static string GetModelDirectory()
    {
        var dir = Path.Combine(AppContext.BaseDirectory, "Data", "Whisper");
        // Created on every call, so callers always get an existing folder.
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static IReadOnlyList<string> GetAvailableModels() =>
        Directory.GetFiles(GetModelDirectory(), "ggml-*.bin").OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>"ggml-small.en.bin" → "small.en".</summary>
    public static string GetModelDisplayName(string modelPath)
    {
        var name = Path.GetFileNameWithoutExtension(modelPath);
        // Without the prefix, the bare file name is returned.
        return name.StartsWith("ggml-", StringComparison.OrdinalIgnoreCase) ? name[5..] : name;
    }

    /// <summary>Downloads into the model folder (via a .part file) and returns the model's path.</summary>
    public static async Task<string> DownloadModelAsync(string url, string fileName,
        IProgress<(int Percent, string Message)> progress, CancellationToken ct = default)
    {
        var dest = Path.Combine(GetModelDirectory(), fileName);
        // Data goes to the .part file first and is moved over dest only after the whole stream is
        // written, so an interrupted download leaves no file at dest.
        var part = dest + ".part";
        using var http = new HttpClient();
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        // Without a Content-Length, total is 0 and every percentage reads 0.
        long total = response.Content.Headers.ContentLength ?? 0, done = 0;
        await using (var source = await response.Content.ReadAsStreamAsync(ct))
        await using (var target = File.Create(part))
        {
            var buffer = new byte[1 << 16];
            int read, lastPercent = -1;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                int percent = total > 0 ? (int)(done * 100 / total) : 0;
                // Reports only when the whole percentage changes, about 101 times for a full
                // download; with no length only the first chunk reports.
                if (percent == lastPercent) continue;
                lastPercent = percent;
                // Shifting by 20 gives whole MiB.
                progress.Report((percent, $"Downloading {fileName}... {done >> 20}/{total >> 20} MB"));
            }
        }
        File.Move(part, dest, true);
        return dest;
    }

    /// <summary>
    /// Transcribes the sounds one after another through <paramref name="transcribeOne"/>, applies
    /// each label as it comes, and returns the labels by position. A failing clip is skipped;
    /// cancelling stops after the current clip and skips <paramref name="completed"/>.
    /// </summary>
    public static async Task<ICollection<KeyValuePair<int, string>>> TranscribeBatchAsync(
        List<SoundEntry> sounds,
        Action<SoundEntry, string> applyLabel,
        Func<List<SoundEntry>, SoundEntry, int, CancellationToken, Task<string?>> transcribeOne,
        Func<int, int, Task> progress,
        Func<int, int, Task> completed,
        CancellationToken ct)
    {
        var labels = new Dictionary<int, string>();
        // Cancellation is checked only between clips.
        for (int i = 0; i < sounds.Count && !ct.IsCancellationRequested; i++)
        {
            try
            {
                var text = await transcribeOne(sounds, sounds[i], i, ct);
                // An empty result gives no label, but the clip still counts for progress.
                if (!string.IsNullOrWhiteSpace(text))
                {
                    labels[i] = text.Trim();
                    applyLabel(sounds[i], labels[i]);
                }
            }
            catch (OperationCanceledException) { break; }
            catch { }
            // Not reached after a cancellation break, but reached after a failed clip.
            await progress(i + 1, sounds.Count);
        }
        // The labels collected so far are returned either way, so a cancelled run can be
        // checkpointed.
        if (!ct.IsCancellationRequested)
            await completed(labels.Count, sounds.Count);
        return labels;
    }

    public void Dispose()
    {
        _factory?.Dispose();
        // After Dispose, IsReady is false and LoadModel can load a model again.
        _factory = null;
    }
}

/// <summary>
/// Labels of a stopped Transcribe All run, by position in its list, so the next run of the same
/// package resumes: <c>&lt;AppData&gt;/SoundFactory/transcribe/&lt;package&gt;_&lt;hash&gt;.json</c>.
/// </summary>
public static class TranscribeCheckpointService
{
    /// <summary>
    /// The hash covers the path exactly as given, so same-named packages in different folders get
    /// separate files, but two spellings of one path do as well.
    /// </summary>
    private static string PathFor(string pckPath) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SoundFactory", "transcribe",
        $"{Path.GetFileNameWithoutExtension(pckPath)}_{StableHash.Fnv1a(pckPath):X8}.json");

    public static bool HasCheckpoint(string pckPath, out int savedCount)
    {
        savedCount = 0;
        var path = PathFor(pckPath);
        if (!File.Exists(path)) return false;
        try { savedCount = JsonSerializer.Deserialize<Dictionary<int, string>>(File.ReadAllText(path))?.Count ?? 0; } catch { }
        // An existing but unreadable file still counts as a checkpoint, with savedCount 0.
        return true;
    }

    public static async Task<Dictionary<int, string>?> LoadAsync(string pckPath)
    {
        try
        {
            await using var stream = File.OpenRead(PathFor(pckPath));
            // A missing or invalid file yields null.
            return await JsonSerializer.DeserializeAsync<Dictionary<int, string>>(stream);
        }
        catch { return null; }
    }

    public static async Task SaveAsync(string pckPath, IEnumerable<KeyValuePair<int, string>> labels)
    {
        var path = PathFor(pckPath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Each save rewrites the whole file with the full label set.
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(labels.ToDictionary(p => p.Key, p => p.Value)));
    }

    public static Task DeleteAsync(string pckPath)
    {
        // File.Delete throws when the folder is missing (no run has been stopped yet).
        if (File.Exists(PathFor(pckPath))) File.Delete(PathFor(pckPath));
        return Task.CompletedTask;
    }
}
