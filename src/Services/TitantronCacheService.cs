/*
 * Keeps a disk cache of Titantron videos keyed by a numeric file ID, where each entry holds a
 * YouTube video ID, title and URL and may also point to a downloaded MP4. The in-memory index is
 * loaded lazily from a JSON file on first use, and every method that changes it rewrites the whole
 * file. Downloads run the external yt-dlp tool into a temp file and only register an entry after a
 * successful rename. The cache can be packed into a ZIP with a manifest and video files, or shared
 * as a links-only JSON file. Both can be imported back, and importing deletes a local file that
 * belongs to a different video.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace SoundFactory.Services;

/// <summary>
/// Represents a cached Titantron video entry.
/// </summary>
public class CachedTitantron
{
    /// <summary>
    /// Key of the cache index; the standard local file name is derived from it.
    /// </summary>
    public uint FileId { get; set; }
    public string Title { get; set; } = "";
    public string VideoId { get; set; } = "";
    public string YouTubeUrl { get; set; } = "";
    /// <summary>
    /// For link-only entries this still names the standard path, where no file exists yet.
    /// </summary>
    public string LocalPath { get; set; } = "";
    /// <summary>
    /// Set in UTC when downloading or saving a link; imported entries keep the value from the
    /// imported data.
    /// </summary>
    public DateTime CachedAt { get; set; }
}

/// <summary>
/// Manages local cache of Titantron videos (MP4 files downloaded via yt-dlp) and YouTube links.
/// Persists an index file mapping FilesID → video info + local file path.
/// </summary>
public class TitantronCacheService
{
    /// <summary>
    /// Cache folder under the per-user local application data folder, shared by every instance of
    /// the service.
    /// </summary>
    private static readonly string CacheDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SoundFactory", "titantron_cache");

    /// <summary>
    /// The index lives inside the cache folder, so deleting every file in that folder also deletes
    /// the index on disk.
    /// </summary>
    private static readonly string IndexPath = Path.Combine(CacheDir, "cache_index.json");

    // FileID → CachedTitantron
    private readonly ConcurrentDictionary<uint, CachedTitantron> _index = new();
    /// <summary>
    /// Set once the index has been read from disk, so later calls skip reading it again.
    /// </summary>
    private bool _loaded;

    /// <summary>Number of cached videos.</summary>
    public int Count => _index.Count;

    /// <summary>Number of entries with actual downloaded video files on disk.</summary>
    public int DownloadedCount
    {
        // Reads the in-memory index as it stands and does not load it, so before the first load
        // this is zero.
        get
        {
            // Counts only entries whose file is currently on disk; link-only entries and entries
            // whose files were removed outside the service are not counted.
            int count = 0;
            foreach (var entry in _index.Values)
                if (File.Exists(entry.LocalPath)) count++;
            return count;
        }
    }

    /// <summary>Total size of all cached files in bytes.</summary>
    public long TotalSizeBytes
    {
        get
        {
            long total = 0;
            foreach (var entry in _index.Values)
            {
                // Each entry has its own catch, so a file that vanishes or cannot be read between
                // the check and the length lookup adds nothing instead of aborting the total.
                try
                {
                    if (File.Exists(entry.LocalPath))
                        total += new FileInfo(entry.LocalPath).Length;
                }
                catch { }
            }
            return total;
        }
    }

    /// <summary>Check if a local MP4 file exists for this file ID.</summary>
    public string? GetCachedPath(uint fileId)
    {
        EnsureLoaded();
        // An entry alone is not enough: link-only entries, or entries whose file was deleted,
        // return null, which tells callers to download or stream instead.
        if (_index.TryGetValue(fileId, out var entry) && File.Exists(entry.LocalPath))
            return entry.LocalPath;
        return null;
    }

    /// <summary>Get cached entry for a file ID (may be link-only without file).</summary>
    public CachedTitantron? GetCachedEntry(uint fileId)
    {
        EnsureLoaded();
        // Returns the live object stored in the index, not a copy, so changing it changes the
        // index; those changes reach disk only at the next save.
        _index.TryGetValue(fileId, out var entry);
        return entry;
    }

    /// <summary>Check if we have a saved YouTube link for this file ID.</summary>
    public bool HasSavedLink(uint fileId)
    {
        EnsureLoaded();
        // True for both link-only and downloaded entries, as long as a video ID was recorded.
        return _index.TryGetValue(fileId, out var entry) && !string.IsNullOrEmpty(entry.VideoId);
    }

    /// <summary>Get all cached entries.</summary>
    public IReadOnlyList<CachedTitantron> GetAllEntries()
    {
        EnsureLoaded();
        // The list is a snapshot, so later index changes do not alter it, but its items are the
        // same objects the index holds.
        return _index.Values.ToList();
    }

    /// <summary>Download a video as MP4 and cache it locally.</summary>
    public async Task CacheVideoAsync(uint fileId, VideoResult videoResult, string ytDlpPath,
        bool force = false, CancellationToken ct = default)
    {
        EnsureLoaded();

        // Without a tool path nothing is downloaded and the index is left unchanged.
        if (string.IsNullOrEmpty(ytDlpPath))
        {
            Debug.WriteLine($"[TitantronCache] CacheVideoAsync skipped for {fileId}: yt-dlp not found");
            return;
        }

        // Unless forced, an existing entry with its file already on disk ends the call early. A
        // link-only entry still downloads, because its file is missing.
        if (!force && _index.ContainsKey(fileId) && File.Exists(GetVideoPath(fileId)))
            return;

        Directory.CreateDirectory(CacheDir);
        string mp4Path = GetVideoPath(fileId);
        // yt-dlp writes to the temp name, so a partial download never sits at the final path that
        // the cached-path lookup checks.
        string tempPath = mp4Path + ".tmp";

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = ytDlpPath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            psi.ArgumentList.Add("-f");
            // Format fallback chain: an MP4 no taller than 480 pixels, else any format no taller
            // than 480, else the best available.
            psi.ArgumentList.Add("best[height<=480][ext=mp4]/best[height<=480]/best");
            psi.ArgumentList.Add("--no-warnings");
            psi.ArgumentList.Add("--no-playlist");
            psi.ArgumentList.Add("-o");
            psi.ArgumentList.Add(tempPath);
            // The URL is built from the video ID alone, so the download does not depend on the
            // stored YouTube URL.
            psi.ArgumentList.Add($"https://www.youtube.com/watch?v={videoResult.VideoId}");

            using var process = Process.Start(psi);
            // If no process could be started, the method returns with no entry written.
            if (process == null) return;

            // Both pipes are drained from the start, so a full output buffer cannot stall yt-dlp
            // while the method waits for it to exit.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source fires on the caller's cancellation or after two minutes, whichever
            // comes first; both take the same cleanup path.
            timeoutCts.CancelAfter(TimeSpan.FromMinutes(2));

            try
            {
                await process.WaitForExitAsync(timeoutCts.Token);
            }
            catch (OperationCanceledException)
            {
                // Kills yt-dlp together with any child processes it started, then removes the
                // partial temp file so the next attempt starts clean.
                try { process.Kill(entireProcessTree: true); } catch { }
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                Debug.WriteLine($"[TitantronCache] Download canceled or timed out for {videoResult.VideoId}");
                return;
            }

            // A zero exit code is not trusted alone; the temp file must also exist before the
            // result is accepted.
            if (process.ExitCode != 0 || !File.Exists(tempPath))
            {
                string err = await stderrTask;
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                Debug.WriteLine($"[TitantronCache] Failed for {videoResult.VideoId}: {err.Trim()}");
                return;
            }

            // Rename temp to final
            File.Move(tempPath, mp4Path, overwrite: true);

            var entry = new CachedTitantron
            {
                FileId = fileId,
                Title = videoResult.Title,
                VideoId = videoResult.VideoId,
                YouTubeUrl = videoResult.YouTubeUrl,
                LocalPath = mp4Path,
                CachedAt = DateTime.UtcNow
            };
            // The entry is replaced whole, including title and URL, and saved immediately, so the
            // index on disk matches the new file.
            _index[fileId] = entry;
            SaveIndex();

            // Integer division truncates, for example 1,500,000 bytes is logged as 1464 KB.
            long sizeKB = new FileInfo(mp4Path).Length / 1024;
            Debug.WriteLine($"[TitantronCache] Cached {fileId} → {mp4Path} ({sizeKB} KB)");
        }
        catch (Exception ex)
        {
            // Any other failure, including a failed rename, removes the temp file; the index keeps
            // whatever it held before.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            Debug.WriteLine($"[TitantronCache] Exception for {videoResult.VideoId}: {ex.Message}");
        }
    }

    /// <summary>Save a YouTube link without downloading the video.
    /// If the file is already downloaded and the video ID changed, deletes the old file.</summary>
    public void SaveLink(uint fileId, VideoResult videoResult)
    {
        // The folder is created here as well, even though this method writes no video file, only
        // the index.
        EnsureLoaded();
        Directory.CreateDirectory(CacheDir);

        // The entry always records this standard path, whether or not a file exists there yet, so
        // a later download lands where the lookup expects it.
        string mp4Path = GetVideoPath(fileId);

        // If we already have a downloaded file for a different video, delete it
        DeleteFileOfOtherVideo(fileId, videoResult.VideoId);

        // Replaces any existing entry. When the video ID is unchanged, an already downloaded file
        // stays on disk and remains linked.
        var entry = new CachedTitantron
        {
            FileId = fileId,
            Title = videoResult.Title,
            VideoId = videoResult.VideoId,
            YouTubeUrl = videoResult.YouTubeUrl,
            // Preserve existing local path if file exists, otherwise prepare for future download
            LocalPath = File.Exists(mp4Path) ? mp4Path : mp4Path,
            CachedAt = DateTime.UtcNow
        };
        _index[fileId] = entry;
        SaveIndex();
    }

    /// <summary>Export all cached titantron videos to a ZIP bundle.</summary>
    public async Task<string?> BuildBundleAsync(string outputPath,
        IProgress<(int done, int total, string currentTitle)>? progress = null, CancellationToken ct = default)
    {
        EnsureLoaded();

        // Snapshot taken before the background work, so changes to the index during packing do not
        // affect this bundle.
        var allEntries = _index.Values.ToList();
        // An empty cache produces no bundle and returns null; an existing output file is left
        // untouched in that case.
        if (allEntries.Count == 0) return null;

        try
        {
            await Task.Run(() =>
            {
                // The archive is opened in create mode, which needs a fresh file, so any earlier
                // output is deleted first.
                if (File.Exists(outputPath)) File.Delete(outputPath);

                using var archive = ZipFile.Open(outputPath, ZipArchiveMode.Create);

                // Write the manifest as its own entry
                var manifest = JsonSerializer.Serialize(
                    allEntries.Select(e => new CachedTitantron
                    {
                        FileId = e.FileId,
                        Title = e.Title,
                        VideoId = e.VideoId,
                        YouTubeUrl = e.YouTubeUrl,
                        LocalPath = File.Exists(e.LocalPath) ? Path.GetFileName(e.LocalPath) : "",
                        CachedAt = e.CachedAt
                    }).ToList(),
                    new JsonSerializerOptions { WriteIndented = true });
                // Manifest paths are reduced to bare file names, or empty for link-only entries,
                // so the bundle does not carry this machine's folder layout.
                using (var writer = new StreamWriter(archive.CreateEntry("titantron_index.json").Open()))
                    writer.Write(manifest);

                // Existence is checked again here, so an entry listed as having a file can still
                // be packed as link-only if its file has gone.
                var filesToPack = allEntries.Where(e => File.Exists(e.LocalPath)).ToList();
                for (int i = 0; i < filesToPack.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    var entry = filesToPack[i];
                    // Progress is reported before each file is packed, for example (1, 3, title)
                    // while the first of three files is being written.
                    progress?.Report((i + 1, filesToPack.Count, entry.Title));
                    string fileName = Path.GetFileName(entry.LocalPath);
                    // MP4 data is already compressed, so videos are stored as they are under the
                    // videos folder of the archive.
                    archive.CreateEntryFromFile(entry.LocalPath, "videos/" + fileName,
                        compressionLevel: CompressionLevel.NoCompression);
                }
                Debug.WriteLine($"[TitantronCache] Packed {filesToPack.Count} video files");
            }, ct);

            // Sizes are truncated to whole megabytes, so a bundle under 1 MB logs as 0.
            long sizeMB = new FileInfo(outputPath).Length / 1024 / 1024;
            int withFiles = allEntries.Count(e => File.Exists(e.LocalPath));
            int linksOnly = allEntries.Count - withFiles;
            Debug.WriteLine($"[TitantronCache] Bundle exported: {outputPath} ({allEntries.Count} total, {withFiles} videos, {linksOnly} links, {sizeMB} MB)");
            return outputPath;
        }
        catch (OperationCanceledException)
        {
            // A cancelled export deletes the partly written archive and reports null, as a failure
            // does.
            try { if (File.Exists(outputPath)) File.Delete(outputPath); } catch { }
            return null;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[TitantronCache] BuildBundle failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>Import titantron videos from a ZIP bundle into the cache.</summary>
    public async Task<int> ImportBundleAsync(string bundlePath,
        IProgress<(int done, int total, string currentTitle)>? progress = null, CancellationToken ct = default)
    {
        // A missing bundle returns 0 before the index is even loaded.
        if (!File.Exists(bundlePath)) return 0;
        EnsureLoaded();
        Directory.CreateDirectory(CacheDir);

        return await Task.Run(() =>
        {
            using var archive = ZipFile.OpenRead(bundlePath);

            // Read manifest
            var manifestEntry = archive.GetEntry("titantron_index.json");
            List<CachedTitantron>? manifest = null;
            // A bundle without a manifest still has its videos extracted, but no index entries are
            // created for them.
            if (manifestEntry != null)
            {
                using var rd = new StreamReader(manifestEntry.Open());
                manifest = JsonSerializer.Deserialize<List<CachedTitantron>>(rd.ReadToEnd());
            }

            // Only entries under the videos prefix that have a file name count; folder entries,
            // whose name is empty, are skipped.
            var fileEntries = archive.Entries.Where(e =>
                e.FullName.StartsWith("videos/") && !string.IsNullOrEmpty(e.Name)).ToList();

            int extracted = 0;
            // Case-insensitive set of packed video names, used to tell which manifest entries the
            // ZIP itself supplies.
            var zipVideoNames = new HashSet<string>(
                fileEntries.Select(e => e.Name),
                StringComparer.OrdinalIgnoreCase);

            // A trailing separator is added, so the prefix test cannot match a sibling folder, for
            // example one named titantron_cache2.
            string allDest = Path.GetFullPath(CacheDir);
            if (!allDest.EndsWith(Path.DirectorySeparatorChar))
                allDest += Path.DirectorySeparatorChar;

            for (int i = 0; i < fileEntries.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var entry = fileEntries[i];
                string fileName = Path.GetFileName(entry.Name);

                // Only the last path segment of the entry name is used; empty, dot, dot-dot and
                // rooted names are skipped without counting.
                if (string.IsNullOrWhiteSpace(fileName) || fileName == "." || fileName == ".." || Path.IsPathRooted(fileName))
                    continue;

                string destPath = Path.Combine(CacheDir, fileName);
                string fullDest = Path.GetFullPath(destPath);
                // Any destination that resolves outside the cache folder is skipped.
                if (!fullDest.StartsWith(allDest, StringComparison.OrdinalIgnoreCase))
                    continue;

                progress?.Report((i + 1, fileEntries.Count, fileName));
                // Overwrites any existing file of the same name, so a bundled video replaces the
                // local copy.
                entry.ExtractToFile(destPath, overwrite: true);
                extracted++;
            }

            // Restore manifest entries (including link-only entries without video files)
            if (manifest != null)
            {
                foreach (var me in manifest)
                {
                    // A link-only entry has an empty path in the manifest, so it falls back to the
                    // standard name, for example 42.mp4 for file ID 42.
                    string localFile = !string.IsNullOrEmpty(me.LocalPath)
                        ? me.LocalPath : $"{me.FileId}.mp4";
                    // Only the file name is kept from the manifest and joined to this machine's
                    // cache folder.
                    string fullPath = Path.Combine(CacheDir, Path.GetFileName(localFile));
                    // A downloaded file of a different video that the ZIP did not replace is deleted.
                    if (!zipVideoNames.Contains(Path.GetFileName(fullPath)))
                        DeleteFileOfOtherVideo(me.FileId, me.VideoId);

                    // Always register entry from manifest — even if file wasn't in ZIP
                    me.LocalPath = fullPath;
                    // A manifest entry replaces any existing entry with the same file ID.
                    _index[me.FileId] = me;
                }
            }

            // Saved even when only videos were extracted and no manifest was read.
            SaveIndex();
            int manifestCount = manifest?.Count ?? 0;
            // An entry counts as a video when its manifest file name is among the packed names; an
            // empty name never matches, because empty names were filtered out.
            int videoCount = manifest?.Count(m => zipVideoNames.Contains(!string.IsNullOrEmpty(m.LocalPath) ? Path.GetFileName(m.LocalPath) : "")) ?? 0;
            int linkCount = manifestCount - videoCount;
            Debug.WriteLine($"[TitantronCache] Imported {extracted} videos + {linkCount} links ({manifestCount} total)");
            // The return value counts extracted files, not manifest entries.
            return extracted;
        }, ct);
    }

    /// <summary>Export link-only metadata to a JSON file (for sharing).</summary>
    public async Task<string?> ExportLinksAsync(string outputPath, CancellationToken ct = default)
    {
        // Exported entries always have an empty local path, so the JSON carries no local file
        // locations.
        EnsureLoaded();

        var linkEntries = _index.Values
            .Where(e => !string.IsNullOrEmpty(e.VideoId))
            .Select(e => new CachedTitantron
            {
                FileId = e.FileId,
                Title = e.Title,
                VideoId = e.VideoId,
                YouTubeUrl = e.YouTubeUrl,
                LocalPath = "",
                CachedAt = e.CachedAt
            })
            .ToList();

        // With no entries that have a video ID, no file is written and null is returned.
        if (linkEntries.Count == 0) return null;

        try
        {
            var json = JsonSerializer.Serialize(linkEntries, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(outputPath, json, ct);
            Debug.WriteLine($"[TitantronCache] Exported {linkEntries.Count} links → {outputPath}");
            return outputPath;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[TitantronCache] ExportLinks failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>Import link-only metadata from a JSON file.</summary>
    public async Task<int> ImportLinksAsync(string jsonPath, CancellationToken ct = default)
    {
        // A missing file returns 0 before the index is loaded.
        if (!File.Exists(jsonPath)) return 0;
        EnsureLoaded();
        Directory.CreateDirectory(CacheDir);

        try
        {
            var links = JsonSerializer.Deserialize<List<CachedTitantron>>(
                await File.ReadAllTextAsync(jsonPath, ct));

            // An empty or null list writes nothing and leaves the index file untouched.
            if (links == null || links.Count == 0) return 0;

            int imported = 0;
            foreach (var link in links)
            {
                // Entries without a video ID are skipped and not counted.
                if (!string.IsNullOrEmpty(link.VideoId))
                {
                    // Any path in the imported file is ignored and replaced by this machine's
                    // standard path for the FileId. A downloaded file of a different video is deleted.
                    DeleteFileOfOtherVideo(link.FileId, link.VideoId);
                    link.LocalPath = GetVideoPath(link.FileId);
                    _index[link.FileId] = link;
                    imported++;
                }
            }

            SaveIndex();
            Debug.WriteLine($"[TitantronCache] Imported {imported} links from {jsonPath}");
            return imported;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[TitantronCache] ImportLinks failed: {ex.Message}");
            return 0;
        }
    }

    /// <summary>Delete all cached files and clear the index.</summary>
    public void ClearAll()
    {
        // The in-memory index is cleared, but the load flag stays set, so the index is not read
        // from disk again.
        try
        {
            if (Directory.Exists(CacheDir))
            {
                // Every file in the cache folder is deleted, including the index file, so no
                // separate save is needed. Files that cannot be deleted are skipped.
                foreach (var file in Directory.GetFiles(CacheDir))
                {
                    try { File.Delete(file); } catch { }
                }
            }
            _index.Clear();
            Debug.WriteLine("[TitantronCache] Cleared all cached files");
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[TitantronCache] ClearAll failed: {ex.Message}");
        }
    }

    /// <summary>Remove a specific entry and its file.</summary>
    public void Remove(uint fileId)
    {
        // Works on the in-memory index and saves only when an entry was actually removed.
        if (_index.TryRemove(fileId, out var entry))
        {
            try { if (File.Exists(entry.LocalPath)) File.Delete(entry.LocalPath); } catch { }
            SaveIndex();
        }
    }

    /// <summary>
    /// Every public reader and writer except the counters and Remove calls this first.
    /// </summary>
    private void EnsureLoaded()
    {
        if (_loaded) return;
        // The flag is set before loading, so a failed or missing index is not retried and the
        // cache starts empty.
        _loaded = true;
        LoadIndex();
    }

    /// <summary>
    /// Entries are merged into the index by file ID; if the file lists an ID twice, the later one
    /// wins.
    /// </summary>
    private void LoadIndex()
    {
        try
        {
            if (!File.Exists(IndexPath)) return;
            string json = File.ReadAllText(IndexPath);
            var entries = JsonSerializer.Deserialize<List<CachedTitantron>>(json);
            // A JSON null in the file leaves the index empty without logging.
            if (entries == null) return;
            foreach (var entry in entries)
                _index[entry.FileId] = entry;
            Debug.WriteLine($"[TitantronCache] Loaded {_index.Count} entries");
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[TitantronCache] LoadIndex failed: {ex.Message}");
        }
    }

    /// <summary>
    /// The whole index is rewritten on every change; errors are only logged, so the in-memory index
    /// can be ahead of the file.
    /// </summary>
    private void SaveIndex()
    {
        try
        {
            Directory.CreateDirectory(CacheDir);
            string json = JsonSerializer.Serialize(_index.Values.ToList(),
                new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(IndexPath, json);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[TitantronCache] SaveIndex failed: {ex.Message}");
        }
    }

    /// <summary>
    /// There is one file per FileId, for example 42 maps to 42.mp4 inside the cache folder.
    /// </summary>
    /// <summary>Deletes the downloaded file of <paramref name="fileId"/> when it holds a video
    /// other than <paramref name="videoId"/>.</summary>
    private void DeleteFileOfOtherVideo(uint fileId, string? videoId)
    {
        // Deletes only when the stored entry names a different, non-empty video ID and its file
        // exists. For example, a stored "abc" with a new "xyz" deletes the file, a stored "abc"
        // with a new "abc" keeps it, and a stored entry with no video ID keeps it. The index entry
        // itself is not changed here.
        if (_index.TryGetValue(fileId, out var existing) &&
            !string.IsNullOrEmpty(existing.VideoId) &&
            existing.VideoId != videoId &&
            File.Exists(existing.LocalPath))
        {
            try { File.Delete(existing.LocalPath); } catch { }
        }
    }

    /// <summary>
    /// One file per file ID, for example 42 maps to 42.mp4 in the cache folder.
    /// </summary>
    private static string GetVideoPath(uint fileId) =>
        Path.Combine(CacheDir, $"{fileId}.mp4");
}
