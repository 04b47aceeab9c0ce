/*
 * Finds a video for a sound by running the yt-dlp executable as a child process, and caches one
 * result per file id. LookupAsync builds a query from the sound name, asks yt-dlp for five search
 * hits and scores their titles. It then makes one or two more yt-dlp calls to get a playable
 * stream URL. Every external call goes through RunYtDlpAsync, which needs the path FindYtDlp chose
 * in the constructor. DownloadYtDlpAsync is static and only returns the path it wrote; it does not
 * set this instance's path.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace SoundFactory.Services;

public class YouTubeLookupService
{
    private string? _ytDlpPath;
    /// <summary>
    /// A bare name with no directory counts as available without a file check, because FindYtDlp
    /// returns the plain executable name only after a successful run found it on the system PATH.
    /// </summary>
    public bool IsAvailable => !string.IsNullOrEmpty(_ytDlpPath)
        && (File.Exists(_ytDlpPath) || !Path.IsPathRooted(_ytDlpPath));
    public string? ExecutablePath => _ytDlpPath;

    /// <summary>
    /// A null value is a cached miss, so a file that failed once is not searched again until
    /// RemoveCached, UpdateCached or ClearCache touches its entry.
    /// </summary>
    private readonly ConcurrentDictionary<uint, VideoResult?> _cache = new();

    public YouTubeLookupService()
    {
        _ytDlpPath = FindYtDlp();
        Debug.WriteLine(_ytDlpPath != null
            ? $"yt-dlp found: {_ytDlpPath}"
            : "yt-dlp NOT found — will auto-download on first use");
    }

    public async Task<VideoResult?> LookupAsync(uint fileId, string soundName,
        string? superstarName = null, CancellationToken ct = default)
    {
        // The cache is checked before availability, so cached results are still returned when no
        // executable is present.
        if (_cache.TryGetValue(fileId, out var cached)) return cached;
        if (!IsAvailable) return null;

        try
        {
            var query = BuildSearchQuery(soundName, superstarName);
            if (string.IsNullOrWhiteSpace(query)) return null;

            var output = await RunYtDlpAsync($"ytsearch5:{query}",
                "--get-title --get-id --no-warnings --flat-playlist", ct);
            // Fewer than two lines means not even one title and id pair came back.
            if (output == null || output.Lines.Length < 2)
            { _cache[fileId] = null; return null; }

            // flat-playlist: line 0=title, line 1=ID, line 2=title, line 3=ID...
            var entries = new List<(string Title, string VideoId)>();
            // Output alternates title and id, so entries are read in pairs; an odd trailing line
            // is dropped by the i + 1 bound.
            for (int i = 0; i + 1 < output.Lines.Length; i += 2)
                entries.Add((output.Lines[i], output.Lines[i + 1]));

            var titantronKeywords = new[] { "titantron", "entrance", "entrance video",
                "entrance theme", "theme song", "wwe theme" };
            var rejectKeywords = new[] { "live", "concert", "reaction", "cover",
                "karaoke", "tutorial", "piano", "guitar", "drum", "remix",
                "behind the scenes", "interview", "parody" };

            // Titles are scored by substring match on the lowercased title: each wanted keyword
            // adds 10, each rejected one subtracts 20, a title under 80 characters adds 2 and a
            // resolution hint adds 3. For example, "Entrance Video HD" matches "entrance" and
            // "entrance video" (+20), is short (+2) and contains "hd" (+3), for 25.
            // OrderByDescending is stable, so ties keep yt-dlp's search order.
            var best = entries.OrderByDescending(c =>
            {
                var t = c.Title.ToLowerInvariant();
                int score = 0;
                foreach (var kw in titantronKeywords) if (t.Contains(kw)) score += 10;
                foreach (var kw in rejectKeywords) if (t.Contains(kw)) score -= 20;
                if (c.Title.Length < 80) score += 2;
                if (t.Contains("hd") || t.Contains("720") || t.Contains("1080")) score += 3;
                return score;
            }).FirstOrDefault();

            // Guards the default tuple that FirstOrDefault would give for an empty list.
            if (best.VideoId == null)
            { _cache[fileId] = null; return null; }

            var result = new VideoResult
            {
                Title = best.Title,
                VideoId = best.VideoId,
                Query = query,
            };
            result.ThumbnailUrl = $"https://img.youtube.com/vi/{result.VideoId}/mqdefault.jpg";

            // Get stream URL — try 480p first (smaller file = faster preview)
            var urlOutput = await RunYtDlpAsync(
                $"https://www.youtube.com/watch?v={result.VideoId}",
                "--get-url -f \"best[height<=480][ext=mp4]/best[height<=480]/best\" --no-warnings --no-playlist", ct);
            // The selector asks for 480p MP4, then 480p in any container, then the best format;
            // the first printed line is taken as the stream URL.
            if (urlOutput?.Lines.Length > 0) result.StreamUrl = urlOutput.Lines[0];

            // If 480p not available, fall back to any quality
            if (string.IsNullOrEmpty(result.StreamUrl))
            {
                // Runs a second request with a plain best-format selector only when the first one
                // printed nothing usable.
                urlOutput = await RunYtDlpAsync(
                    $"https://www.youtube.com/watch?v={result.VideoId}",
                    "--get-url -f best --no-warnings --no-playlist", ct);
                if (urlOutput?.Lines.Length > 0) result.StreamUrl = urlOutput.Lines[0];
            }

            // Only a result with a stream URL is cached as a hit; a video found without one is
            // cached as a miss.
            if (!string.IsNullOrEmpty(result.StreamUrl))
            {
                _cache[fileId] = result;
                Debug.WriteLine($"[YT] Found: {result.Title} → {result.YouTubeUrl}");
                return result;
            }

            _cache[fileId] = null;
            return null;
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception ex)
        {
            Debug.WriteLine($"YouTube lookup error for {fileId}: {ex.Message}");
            _cache[fileId] = null;
            return null;
        }
    }

    public void ClearCache() => _cache.Clear();

    /// <summary>Remove a specific cache entry.</summary>
    public void RemoveCached(uint fileId) => _cache.TryRemove(fileId, out _);
    public VideoResult? GetCached(uint fileId) => _cache.TryGetValue(fileId, out var v) ? v : null;

    /// <summary>
    /// Callers can store null here to mark a file as a known miss.
    /// </summary>
    public void UpdateCached(uint fileId, VideoResult? result) => _cache[fileId] = result;

    public static string BuildSearchQuery(string? soundName, string? superstarName = null)
    {
        if (string.IsNullOrWhiteSpace(soundName)) return "";

        // At most two parts: "Artist - Song - Remix" splits into "Artist" and "Song - Remix".
        var parts = soundName.Split(" - ", 2, StringSplitOptions.TrimEntries);

        string superstar;
        string songName;

        if (parts.Length == 2)
        {
            superstar = parts[0];
            songName = parts[1];
        }
        else
        {
            // Without a " - " separator, the passed superstar name is used, or else the whole
            // sound name for both parts.
            superstar = superstarName ?? soundName;
            songName = soundName;
        }

        // Strips a trailing apostrophe and two digits, then a leading parenthesised group from the
        // song. "Name '98 - (Intro) Theme" becomes superstar "Name" and song "Theme", and the
        // query quotes the song between the name and the fixed suffix.
        superstar = Regex.Replace(superstar, @"\s*'\d{2}\s*$", "").Trim();
        songName = Regex.Replace(songName, @"^\(.*?\)\s*", "").Trim();

        // When both parts are equal ignoring case, the song is left out so the name is not
        // repeated.
        if (!string.IsNullOrWhiteSpace(superstar) && !string.IsNullOrWhiteSpace(songName)
            && !superstar.Equals(songName, StringComparison.OrdinalIgnoreCase))
        {
            return $"{superstar} \"{songName}\" wwe titantron";
        }

        if (!string.IsNullOrWhiteSpace(superstar))
            return $"{superstar} wwe titantron";

        return $"{soundName} wwe titantron";
    }

    /// <summary>
    /// Returns null on no path, start failure, timeout or exception; throws if the caller cancels. Lines are
    /// returned whatever the exit code.
    /// </summary>
    private async Task<YtDlpOutput?> RunYtDlpAsync(string url, string args, CancellationToken ct)
    {
        if (_ytDlpPath == null) return null;

        var psi = new ProcessStartInfo
        {
            FileName = _ytDlpPath,
            Arguments = $"{args} {QuoteArgument(url)}",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        try
        {
            using var process = Process.Start(psi);
            if (process == null) return null;

            // Both streams are read before waiting for exit, so a full output pipe cannot block
            // the child while this method waits on it.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source fires on either the caller's token or a 15-second limit.
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(15));

            try
            {
                await process.WaitForExitAsync(timeoutCts.Token);
            }
            catch (OperationCanceledException)
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                // Tells the two cases apart: the caller's cancellation is rethrown, while the
                // timeout alone returns null.
                ct.ThrowIfCancellationRequested();
                return null;
            }

            var output = await outputTask;
            var error = await errorTask;

            if (!string.IsNullOrEmpty(error))
                Debug.WriteLine($"yt-dlp error: {error.Trim()}");

            var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim()).Where(l => !string.IsNullOrEmpty(l)).ToArray();

            return new YtDlpOutput { Lines = lines, ExitCode = process.ExitCode };
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            Debug.WriteLine($"yt-dlp failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Quotes one argument so that Windows command-line parsing yields the exact string.
    /// Backslashes count only before a quote or the closing quote: before a quote they are doubled
    /// plus one, so a\"b becomes "a\\\"b", and trailing ones are doubled, so C:\dir\ becomes
    /// "C:\dir\\".
    /// </summary>
    private static string QuoteArgument(string value)
    {
        var sb = new StringBuilder("\"");
        int backslashes = 0;
        foreach (var ch in value)
        {
            if (ch == '\\') { backslashes++; continue; }
            if (ch == '"')
            {
                sb.Append('\\', backslashes * 2 + 1);
                sb.Append('"');
            }
            else
            {
                sb.Append('\\', backslashes);
                sb.Append(ch);
            }
            backslashes = 0;
        }
        sb.Append('\\', backslashes * 2);
        sb.Append('"');
        return sb.ToString();
    }

    private static string? FindYtDlp()
    {
        // Check bundled locations
        var bundleDir = AppContext.BaseDirectory;
        var platformName = OperatingSystem.IsWindows() ? "yt-dlp.exe" : "yt-dlp";

        // Check yt-dlp/ folder, then externals/, then root
        var paths = new[]
        {
            Path.Combine(bundleDir, "yt-dlp", platformName),
            Path.Combine(bundleDir, "..", "yt-dlp", platformName),
            Path.Combine(bundleDir, "externals", platformName),
            Path.Combine(bundleDir, platformName),
        };

        // Bundled locations are tried in order: yt-dlp folder, the parent's yt-dlp folder,
        // externals, then the base directory; the first existing file wins.
        foreach (var p in paths)
        {
            if (File.Exists(p))
                return Path.GetFullPath(p);
        }

        // Check system PATH
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = platformName,
                Arguments = "--version",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var p = Process.Start(psi);
            if (p != null)
            {
                // Any exception from starting or reading the exit code of the probe is swallowed,
                // and the search ends with null.
                p.WaitForExit(3000);
                if (p.ExitCode == 0) return platformName;
            }
        }
        catch { }

        return null;
    }

    public static async Task<string?> DownloadYtDlpAsync(
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var dir = Path.Combine(AppContext.BaseDirectory, "yt-dlp");
        Directory.CreateDirectory(dir);
        var isWindows = OperatingSystem.IsWindows();
        var platformName = isWindows ? "yt-dlp.exe" : "yt-dlp";
        var localPath = Path.Combine(dir, platformName);

        // An existing file is returned unchecked, without downloading again.
        if (File.Exists(localPath))
        {
            Debug.WriteLine($"yt-dlp already at {localPath}");
            return localPath;
        }

        var downloadUrl = isWindows
            ? "https://github.com/yt-dlp/yt-dlp/releases/latest/download/yt-dlp.exe"
            : "https://github.com/yt-dlp/yt-dlp/releases/latest/download/yt-dlp";

        progress?.Report("Downloading yt-dlp...");

        try
        {
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromMinutes(5);

            // The download goes to a temporary file and is renamed only after it completes, so a
            // partial file never sits at the final path where the existence check above would
            // accept it.
            var tmpPath = localPath + ".tmp";
            using var response = await client.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();

            using var stream = await response.Content.ReadAsStreamAsync(ct);
            using var fileStream = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None);
            await stream.CopyToAsync(fileStream, ct);
            // The stream is closed before the move because the file cannot be renamed while it is
            // still open for writing.
            fileStream.Close();

            File.Move(tmpPath, localPath, true);

            if (!isWindows)
            {
                // On non-Windows systems the downloaded file needs the execute bit before it can
                // be started; a failure here is ignored.
                try { Process.Start("chmod", $"+x \"{localPath}\"")?.WaitForExit(3000); }
                catch { }
            }

            progress?.Report($"Downloaded yt-dlp ({new FileInfo(localPath).Length / 1024}KB)");
            Debug.WriteLine($"yt-dlp downloaded to {localPath}");
            return localPath;
        }
        catch (Exception ex)
        {
            progress?.Report("yt-dlp download failed: " + ex.Message);
            Debug.WriteLine("yt-dlp download failed: " + ex);
            return null;
        }
    }
}

public class VideoResult
{
    public string Title { get; set; } = "";
    public string VideoId { get; set; } = "";
    public string ThumbnailUrl { get; set; } = "";
    public string StreamUrl { get; set; } = "";
    public string Query { get; set; } = "";
    /// <summary>
    /// Empty when there is no video id, rather than a URL with an empty id.
    /// </summary>
    public string YouTubeUrl => string.IsNullOrEmpty(VideoId) ? "" : $"https://www.youtube.com/watch?v={VideoId}";
}

internal class YtDlpOutput
{
    public int ExitCode { get; set; }
    public string[] Lines { get; set; } = Array.Empty<string>();
}
