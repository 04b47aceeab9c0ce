/*
 * Wraps the external ffmpeg and ffprobe command-line tools, plus NAudio, to inspect and convert
 * audio files. Detect, or a WAV conversion request, must locate ffmpeg first. The two nullable
 * tool paths it fills decide which tool the probing and converting methods run, and whether they
 * run at all. GetFileInfoAsync scrapes the tools' human-readable summary text into an
 * AudioFileInfo, while ConvertAsync turns an AudioConversionSettings into a single ffmpeg argument
 * string. WAV conversion tries an in-process NAudio decode first and falls back to ffmpeg only
 * when that fails or the extension is not one NAudio handles here.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using NAudio.Wave;

namespace SoundFactory.Services;

/// <summary>
/// Metadata for one file. FileSizeBytes comes from the file system, while the scraped fields stay
/// zero or empty when their pattern isn't found in the tool output.
/// </summary>
public class AudioFileInfo
{
    public string FilePath { get; set; } = "";
    public double DurationSeconds { get; set; }
    public int SampleRate { get; set; }
    /// <summary>
    /// Only 1, 2 or 6 are ever set, from the words stereo, mono or 5.1 in the output.
    /// </summary>
    public int Channels { get; set; }
    public string Codec { get; set; } = "";
    public long FileSizeBytes { get; set; }
    public double BitRate { get; set; }
}

public class AudioConverterService
{
    /// <summary>
    /// Null until a candidate answers -version with exit code 0. While it is null, ConvertAsync
    /// returns false and IsAvailable reports false.
    /// </summary>
    private string? _ffmpegPath;
    /// <summary>
    /// Set only together with _ffmpegPath, and only when the matching ffprobe file exists or the
    /// bare name is in use. GetFileInfoAsync prefers it over ffmpeg.
    /// </summary>
    private string? _ffprobePath;

    public bool IsAvailable => _ffmpegPath != null;
    public string? FfmpegPath => _ffmpegPath;

    public AudioConverterService()
    {
    }

    public void Detect()
    {
        FindFfmpeg();
    }

    private void FindFfmpeg()
    {
        // Bare names rely on the process PATH lookup, and the rest are fixed locations including
        // copies beside the application. The first candidate that starts and exits with 0 wins.
        var candidates = new[]
        {
            "ffmpeg",
            "ffmpeg.exe",
            "/usr/bin/ffmpeg",
            "/usr/local/bin/ffmpeg",
            Path.Combine(AppContext.BaseDirectory, "ffmpeg", "ffmpeg.exe"),
            Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe"),
        };

        foreach (var candidate in candidates)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = candidate,
                    Arguments = "-version",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using var proc = Process.Start(psi);
                if (proc != null)
                {
                    // The five-second cap keeps a hung binary from stalling detection. ExitCode
                    // throws if the process is still running, and the catch then moves on to the
                    // next candidate.
                    proc.WaitForExit(5000);
                    if (proc.ExitCode == 0)
                    {
                        _ffmpegPath = candidate;
                        // ffprobe is assumed to sit beside ffmpeg with matching naming, so
                        // /usr/bin/ffmpeg gives /usr/bin/ffprobe. The bare name is accepted
                        // without a file check because File.Exists cannot see PATH lookups.
                        var probePath = candidate.Replace("ffmpeg", "ffprobe");
                        if (File.Exists(probePath) || probePath == "ffprobe")
                            _ffprobePath = probePath;
                        break;
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Wraps one argument in quotes so the child receives it unchanged. Backslashes before a quote
    /// are doubled and the quote is escaped, so a"b becomes "a\"b". Trailing backslashes are
    /// doubled because the closing quote follows them, so C:\dir\ becomes "C:\dir\\".
    /// </summary>
    private static string QuoteArg(string value)
    {
        var escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
        escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
        return "\"" + escaped + "\"";
    }

    /// <summary>
    /// Returns null when no tool was found, the process cannot start, the input file is missing
    /// (FileInfo.Length throws) or parsing throws. Otherwise it fills whatever the text contains,
    /// even if the tool exited with an error.
    /// </summary>
    public async Task<AudioFileInfo?> GetFileInfoAsync(string filePath, CancellationToken ct = default)
    {
        if (_ffprobePath == null && _ffmpegPath == null)
            return null;

        var tool = _ffprobePath ?? _ffmpegPath!;
        // Given no -show option, ffprobe prints only its stream summary. ffmpeg given just -i
        // prints the same summary before failing for lack of an output, so the exit code is never
        // checked.
        var args = _ffprobePath != null
            ? $"-hide_banner {QuoteArg(filePath)}"
            : $"-i {QuoteArg(filePath)} -hide_banner";

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = tool,
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(psi);
            if (process == null) return null;

            // Both pipes are read concurrently before waiting for exit, so neither fills up and
            // blocks the child.
            var outputTask = process.StandardOutput.ReadToEndAsync(ct);
            var errorTask = process.StandardError.ReadToEndAsync(ct);
            var output = await outputTask;
            var error = await errorTask;
            await process.WaitForExitAsync(ct);

            var info = new AudioFileInfo { FilePath = filePath };

            var fileInfo = new FileInfo(filePath);
            info.FileSizeBytes = fileInfo.Length;

            // The summary normally goes to standard error, so both streams are searched together.
            var combined = output + error;
            // Parses HH:MM:SS.ss, e.g. Duration: 00:01:02.50 gives 0*3600 + 1*60 + 2.5 = 62.5
            // seconds.
            var durMatch = Regex.Match(combined, @"Duration:\s*(\d+):(\d+):(\d+\.?\d*)");
            if (durMatch.Success)
            {
                var h = double.Parse(durMatch.Groups[1].Value, CultureInfo.InvariantCulture);
                var m = double.Parse(durMatch.Groups[2].Value, CultureInfo.InvariantCulture);
                var s = double.Parse(durMatch.Groups[3].Value, CultureInfo.InvariantCulture);
                info.DurationSeconds = h * 3600 + m * 60 + s;
            }

            var srMatch = Regex.Match(combined, @"(\d+)\s*Hz");
            if (srMatch.Success)
                info.SampleRate = int.Parse(srMatch.Groups[1].Value);

            // Checked in this order, so text containing both stereo and mono reports 2.
            if (combined.Contains("stereo")) info.Channels = 2;
            else if (combined.Contains("mono")) info.Channels = 1;
            else if (combined.Contains("5.1")) info.Channels = 6;

            // Keeps the first word after the first Audio: label.
            var codecMatch = Regex.Match(combined, @"Audio:\s*(\w+)");
            if (codecMatch.Success)
                info.Codec = codecMatch.Groups[1].Value;

            return info;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns true only when ffmpeg exits with 0 and the output file exists. A missing ffmpeg, a
    /// start failure, cancellation during the wait or any exception yields false.
    /// </summary>
    public async Task<bool> ConvertAsync(string inputPath, string outputPath,
        AudioConversionSettings settings,
        IProgress<int>? progress = null, CancellationToken ct = default)
    {
        if (_ffmpegPath == null)
            return false;

        var args = new StringBuilder();
        args.Append($"-i {QuoteArg(inputPath)} -y ");

        // These follow -i, so ffmpeg treats them as output options. F3 with the invariant culture
        // keeps a dot separator, so 1.5 becomes 1.500.
        if (settings.TrimStartSeconds > 0)
            args.Append(FormattableString.Invariant($"-ss {settings.TrimStartSeconds:F3} "));
        if (settings.TrimDurationSeconds > 0)
            args.Append(FormattableString.Invariant($"-t {settings.TrimDurationSeconds:F3} "));

        var audioFilters = new List<string>();
        // Gains within 0.01 dB of zero count as no change. The filters are later joined with
        // commas into one -af chain that runs in list order.
        if (Math.Abs(settings.VolumeDb) > 0.01)
            audioFilters.Add(FormattableString.Invariant($"volume={settings.VolumeDb}dB"));
        if (settings.Normalize)
            audioFilters.Add("loudnorm=I=-16:TP=-1.5:LRA=11");
        if (settings.FadeInSeconds > 0)
            audioFilters.Add(FormattableString.Invariant($"afade=t=in:st=0:d={settings.FadeInSeconds:F3}"));
        if (settings.FadeOutSeconds > 0)
        {
            // afade takes no negative start. The filters see the input's timeline (the -ss/-t trim
            // comes after them), so the fade ends where the kept part ends.
            double end = settings.TrimDurationSeconds > 0
                ? settings.TrimStartSeconds + settings.TrimDurationSeconds
                : (await GetFileInfoAsync(inputPath, ct))?.DurationSeconds ?? 0;
            // With a 2 s trim start, a 10 s trim duration and a 3 s fade, end is 12 and the fade
            // starts at 9. With no known duration, end is 0 and the start clamps to 0.
            audioFilters.Add(FormattableString.Invariant($"afade=t=out:st={Math.Max(0, end - settings.FadeOutSeconds):F3}:d={settings.FadeOutSeconds:F3}"));
        }

        if (audioFilters.Count > 0)
            args.Append($"-af \"{string.Join(",", audioFilters)}\" ");

        // Zero keeps the input's sample rate, and the same holds for channels below.
        if (settings.SampleRate > 0)
            args.Append($"-ar {settings.SampleRate} ");

        if (settings.Channels > 0)
            args.Append($"-ac {settings.Channels} ");

        // Any other format value adds no codec option, leaving ffmpeg to choose one from the
        // output extension.
        switch (settings.OutputFormat)
        {
            case AudioOutputFormat.Wav:
                args.Append("-c:a pcm_s16le ");
                break;
            case AudioOutputFormat.Ogg:
                args.Append($"-c:a libvorbis -q:a {settings.Quality} ");
                break;
            case AudioOutputFormat.Mp3:
                // Inverts the scale so a higher Quality gives a lower -q:a, clamped to 0..9. For
                // example, Quality 2 gives 7 and Quality 12 gives 0.
                var mp3Quality = Math.Max(0, Math.Min(9, 9 - settings.Quality));
                args.Append($"-c:a libmp3lame -q:a {mp3Quality} ");
                break;
            case AudioOutputFormat.Flac:
                args.Append("-c:a flac ");
                break;
        }

        args.Append(QuoteArg(outputPath));

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = _ffmpegPath,
                Arguments = args.ToString(),
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(psi);
            if (process == null) return false;

            // Standard error is drained in the background so a verbose run cannot stall on a full
            // pipe. Its text is discarded.
            _ = process.StandardError.ReadToEndAsync(ct);
            await process.WaitForExitAsync(ct);

            return process.ExitCode == 0 && File.Exists(outputPath);
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> ConvertToWavAsync(string inputPath, string outputPath, CancellationToken ct = default) =>
        (await ConvertToWavWithErrorAsync(inputPath, outputPath, ct)).Success;

    public async Task<(bool Success, string? Error)> ConvertToWavWithErrorAsync(
        string inputPath, string outputPath, CancellationToken ct = default)
    {
        if (!File.Exists(inputPath))
            return (false, $"Input file not found: {inputPath}");

        var ext = Path.GetExtension(inputPath).ToLowerInvariant();

        string? naudioError = null;
        // Only these extensions try NAudio. Any other extension goes straight to ffmpeg.
        if (ext is ".wav" or ".mp3" or ".ogg" or ".flac" or ".aiff" or ".aif")
        {
            try
            {
                // The decode runs on the thread pool. ct can only stop it from starting, not
                // interrupt it.
                await Task.Run(() => DecodeToWavViaNAudio(inputPath, outputPath), ct);
                // A WAV header alone is 44 bytes, so the output counts only if it holds some
                // audio. A shorter file falls through to ffmpeg with no NAudio error recorded.
                if (File.Exists(outputPath) && new FileInfo(outputPath).Length > 44)
                    return (true, null);
            }
            catch (Exception ex)
            {
                naudioError = $"NAudio decode failed: {ex.Message}";
            }
        }

        // The lazy search lets this path work even if Detect was never called.
        if (_ffmpegPath == null) FindFfmpeg();
        if (_ffmpegPath == null)
        {
            return (false,
                naudioError == null
                    ? $"Cannot convert {ext}: ffmpeg not found. Install ffmpeg or place ffmpeg.exe next to SoundFactory.exe. (mp3/ogg/flac/wav should convert without ffmpeg — if you hit this for those formats, the input file may be corrupt.)"
                    : $"{naudioError} And ffmpeg fallback unavailable (install ffmpeg to handle {ext}).");
        }

        // The fallback always yields 48 kHz stereo 16-bit PCM, whatever the input.
        var ok = await ConvertAsync(inputPath, outputPath, new AudioConversionSettings
        {
            OutputFormat = AudioOutputFormat.Wav,
            SampleRate = 48000,
            Channels = 2,
        }, null, ct);

        // When both paths fail, the NAudio message wins over the generic ffmpeg one.
        return ok
            ? (true, null)
            : (false, naudioError ?? $"ffmpeg failed to convert {Path.GetFileName(inputPath)} to WAV.");
    }

    /// <summary>
    /// AudioFileReader handles every extension other than mp3, aiff and aif.
    /// </summary>
    private static void DecodeToWavViaNAudio(string inputPath, string outputPath)
    {
        var ext = Path.GetExtension(inputPath).ToLowerInvariant();
        using WaveStream reader = ext switch
        {
            ".mp3" => new NAudio.Wave.Mp3FileReader(inputPath),
            ".aiff" or ".aif" => new AiffFileReader(inputPath),
            _ => new AudioFileReader(inputPath),
        };

        // AudioFileReader already is a sample provider, while other readers are first converted to
        // floats. Either way, the result is 16-bit PCM at the source's rate and channel count.
        var resampled = reader is ISampleProvider sp
            ? sp.ToWaveProvider16()
            : NAudio.Wave.WaveExtensionMethods.ToSampleProvider(reader).ToWaveProvider16();

        NAudio.Wave.WaveFileWriter.CreateWaveFile(outputPath, resampled);
    }

    public Task<bool> ConvertToOggAsync(string inputPath, string outputPath, int quality = 8, CancellationToken ct = default)
    {
        return ConvertAsync(inputPath, outputPath, new AudioConversionSettings
        {
            OutputFormat = AudioOutputFormat.Ogg,
            SampleRate = 48000,
            Channels = 2,
            Quality = quality
        }, null, ct);
    }

    /// <summary>
    /// With the default quality 2, ConvertAsync's inversion yields -q:a 7.
    /// </summary>
    public Task<bool> ConvertToMp3Async(string inputPath, string outputPath, int quality = 2, CancellationToken ct = default)
    {
        return ConvertAsync(inputPath, outputPath, new AudioConversionSettings
        {
            OutputFormat = AudioOutputFormat.Mp3,
            SampleRate = 48000,
            Channels = 2,
            Quality = quality
        }, null, ct);
    }
}
