/*
 * Plays decoded sounds and drives the video panel shown alongside them on the MainViewModel. A
 * play request picks the source container for a SoundEntry and decodes the chosen subsong to a
 * WAV, either through the PCK extraction route with its WAV cache or straight through vgmstream.
 * It then hands the WAV to the playback service, while a video lookup runs alongside without being
 * awaited. Playback and video share _playCts, _predictiveDecodeCts and _currentlyPlayingSound, and
 * the video code re-checks _currentlyPlayingSound after its awaits so a late result cannot replace
 * the panel for a newer sound. The remaining commands copy, save, download, bundle, import and
 * clear cached videos, or set a custom YouTube link resolved by running yt-dlp.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoundFactory.Models;
using SoundFactory.Services;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SoundFactory.ViewModels
{
public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Releases everything tied to an extracted PCK: it cancels background predictive decoding,
    /// drops cached WAVs, deletes the extraction folder and resets the related fields. Cancel
    /// throws ObjectDisposedException on a disposed source, and that case is swallowed so cleanup
    /// always reaches the field resets.
    /// </summary>
    private void CleanupExtractedFiles()
    {
        try { _predictiveDecodeCts?.Cancel(); }
        catch (ObjectDisposedException) { }
        _predictiveDecodeCts = null;
        ClearWavCache();
        // The delete is recursive, so every extracted file under the folder goes with it; any
        // failure, such as a locked or missing folder, is ignored.
        if (_extractedPckDir != null) try { Directory.Delete(_extractedPckDir, true); } catch { }
        _extractedWemFiles = null;
        _extractedPckDir = null;
    }

    /// <summary>
    /// Guard before delegating: a selection is required, and outside multi-file mode a loaded file
    /// path is required too. In multi-file mode CurrentFilePath may be empty because each entry
    /// carries its own source path.
    /// </summary>
    [RelayCommand]
    private async Task PlaySelectedAsync()
    {
        if (SelectedSound == null)
            return;
        if (!IsMultiFileMode && string.IsNullOrEmpty(CurrentFilePath))
            return;
        await PlaySoundAsync(SelectedSound);
    }

    /// <summary>
    /// Central play routine. A newer call cancels the previous token, so a slow earlier decode
    /// throws OperationCanceledException at the checkpoint after decoding and never reaches
    /// playback; that exception is swallowed silently, while any other error shows in StatusText.
    /// </summary>
    [RelayCommand]
    private async Task PlaySoundAsync(SoundEntry sound)
    {
        // In multi-file mode, use the sound's own source file; otherwise use CurrentFilePath
        var effectivePath = IsMultiFileMode && !string.IsNullOrEmpty(sound.SourceFilePath)
            ? sound.SourceFilePath
            : CurrentFilePath;

        // A SoundEntry may carry its own SourceFilePath while CurrentFilePath is stale,
        // so trust the entry's own SourceFilePath when it points at a real file.
        if (!IsMultiFileMode && !string.IsNullOrEmpty(sound.SourceFilePath)
            && effectivePath != sound.SourceFilePath
            && File.Exists(sound.SourceFilePath))
        {
            // Example: in single-file mode with CurrentFilePath "a.pck" and an entry whose
            // SourceFilePath "b.pck" exists on disk, effectivePath becomes "b.pck".
            effectivePath = sound.SourceFilePath;
        }

        if (string.IsNullOrEmpty(effectivePath))
            return;

        // The previous source is only cancelled and replaced here, not disposed.
        _playCts?.Cancel();
        _playCts = new CancellationTokenSource();
        var ct = _playCts.Token;

        // Stop predictive decode so it doesn't compete with user-requested decode
        _predictiveDecodeCts?.Cancel();

        try
        {
            // Stay on UI thread to set immediate UI state
            _currentlyPlayingSound = sound;
            // Non-empty only in multi-file mode; the same suffix is reused in the final "Playing"
            // status.
            var sourceInfo = IsMultiFileMode ? $" [{sound.SourceFileName}]" : "";
            CurrentSoundInfo = $"{sound.Name} | {sound.Codec} | {sound.Channels}ch | {sound.SampleRate}Hz{sourceInfo}";
            StatusText = "Loading " + sound.Name + "...";
            // The discarded task runs concurrently with decoding and handles its own errors. It
            // compares against _currentlyPlayingSound, which is why that field is assigned before
            // this call.
            _ = TryPlayTitantronAsync(sound);

            // Find the correct PCK file for multi-file mode
            string? wavPath = null;
            PckFileInfo? pckInfo = null;

            // Lookup order: the per-path index in multi-file mode, otherwise the current PCK. If
            // that yields nothing and the entry has a source path, the index is tried by that
            // path, for example in single-file mode with no current PCK loaded.
            if (IsMultiFileMode && !string.IsNullOrEmpty(sound.SourceFilePath))
                _indexedPckData.TryGetValue(sound.SourceFilePath, out pckInfo);
            else
                pckInfo = _currentPckInfo;

            if (pckInfo == null && !string.IsNullOrEmpty(sound.SourceFilePath))
                _indexedPckData.TryGetValue(sound.SourceFilePath, out pckInfo);

            if (pckInfo != null)
            {
                // SubsongIndex is one-based. SubsongIndex 1 maps to EmbeddedFiles[0]; 0, or
                // anything above EmbeddedFiles.Count, stops playback and reports the bad index.
                int zeroBasedIndex = sound.SubsongIndex - 1;
                if (zeroBasedIndex >= 0 && zeroBasedIndex < pckInfo.EmbeddedFiles.Count)
                    wavPath = await DecodeFromPckAsync(sound, effectivePath, pckInfo, ct);
                else
                {
                    _audioPlayback.Stop();
                    StatusText = $"Invalid sound index: {sound.SubsongIndex}";
                    return;
                }
            }
            else if (!IsMultiFileMode)
            {
                // Without PCK info in single-file mode, vgmstream decodes the subsong from the
                // file directly. In multi-file mode with no PCK info, wavPath stays null and the
                // failure branch below reports it.
                wavPath = await _vgmStream.DecodeToWavAsync(effectivePath, sound.SubsongIndex, null, ct);
            }

            // Decoding can finish after a newer request has cancelled this token; throwing here
            // keeps a stale WAV from replacing the newer sound.
            ct.ThrowIfCancellationRequested();

            if (string.IsNullOrEmpty(wavPath) || !File.Exists(wavPath))
            {
                _audioPlayback.Stop();
                StatusText = "Failed to decode " + sound.Name;
                return;
            }

            // Remembered so StopPlayback can delete this file later.
            _currentTempWav = wavPath;

            // Stop current playback then start new
            _audioPlayback.Stop();
            // Stopping first ensures the previous sound is halted before the new file starts.
            await _audioPlayback.PlayAsync(_currentTempWav);

            HasAudioLoaded = true;

            // Exactly one entry in the list ends up flagged as playing.
            foreach (var s in Sounds)
                s.IsPlaying = s == sound;

            StatusText = "Playing: " + sound.Name + sourceInfo;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            StatusText = "Error: " + ex.Message;
        }
    }

    /// <summary>
    /// Returns a WAV path or null. It checks the WAV cache first. In single-file mode with a
    /// current PCK it takes the full-game route through GetOrDecodeWavAsync, and pckPath is not
    /// passed on there. Otherwise it extracts one .wem into a shared temp folder, decodes it, and
    /// caches the WAV under the same key. Cancellation propagates; extraction errors become null.
    /// </summary>
    private async Task<string?> DecodeFromPckAsync(SoundEntry sound, string pckPath, PckFileInfo pckInfo, CancellationToken ct = default)
    {
        // ── Check WAV cache first ──
        // Single-file mode: SubsongIndex is globally unique, so it serves as the key.
        // Multi-file mode: SubsongIndex is local to the source .pck, so use the
        // FileId + source-path key instead.
        int cacheKey = IsMultiFileMode
            ? StableHash.PlaybackCacheKey(sound.FileId, pckPath)
            : sound.SubsongIndex;
        // When _gameCache is null, every call decodes again and nothing is stored.
        if (_gameCache != null && _gameCache.TryGetWav(cacheKey, out string cachedWav))
            return cachedWav;

        ct.ThrowIfCancellationRequested();

        // If we already have the full game cached (no filtering), use the cached PCK data
        if (!IsMultiFileMode && _currentPckInfo != null)
        {
            return await GetOrDecodeWavAsync(sound, ct);
        }

        // Filtered game or multi-file mode: extract the wem from the sound's source .pck
        int zeroBasedIndex = sound.SubsongIndex - 1;
        // The same one-based bounds check as in PlaySoundAsync, repeated because this route uses
        // the index directly.
        if (zeroBasedIndex < 0 || zeroBasedIndex >= pckInfo.EmbeddedFiles.Count)
            return null;

        // A fixed folder under the system temp path, shared across calls; files left there are
        // reused by later calls.
        string tempDir = Path.Combine(Path.GetTempPath(), "SoundFactory", "multifile_cache");
        Directory.CreateDirectory(tempDir);
        // Cache key includes the source path so identically-numbered .wem assets coming
        // from different bundles can't collide on disk.
        string wemPath = Path.Combine(tempDir,
            $"{sound.FileId}_{StableHash.ToHex(pckPath)}.wem");

        // Extraction happens only when no file exists under the key, and an existing file is
        // reused without checking its contents. Example: FileId 42 from bundle P is stored as
        // "42_" plus the hex form of P plus ".wem".
        if (!File.Exists(wemPath))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // ExtractWem writes into tempDir and returns its own path, and the file is then
                // moved onto the cache key so later calls find it. If the move fails, the
                // extractor's path is used for this call only, so the next call extracts again.
                string expectedPath = WwisePckService.ExtractWem(pckPath, zeroBasedIndex, pckInfo, tempDir);
                // Move the extracted file onto our cache key; fall back to the extractor's path
                if (!string.IsNullOrEmpty(expectedPath) && File.Exists(expectedPath) && expectedPath != wemPath)
                {
                    try { File.Move(expectedPath, wemPath, overwrite: true); }
                    catch { wemPath = expectedPath; }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { return null; }
        }

        if (!File.Exists(wemPath))
            return null;

        // Decode via vgmstream, then cache the WAV for instant replays
        ct.ThrowIfCancellationRequested();
        // The extracted .wem is decoded as subsong 1. Because of ConfigureAwait(false), the code
        // after this await may run off the UI thread; only the cache write and the return follow.
        string wavPath = await _vgmStream.DecodeToWavAsync(wemPath, 1, null, ct)
            .ConfigureAwait(false);
        if (!string.IsNullOrEmpty(wavPath) && File.Exists(wavPath))
        {
            // Stored under the same key checked at the top, so replaying this sound skips
            // extraction and decoding.
            _gameCache?.CacheWav(cacheKey, wavPath);
            return wavPath;
        }
        return null;
    }

    [RelayCommand]
    private void PlayPause()
    {
        // Toggles between Playing and Paused. From any other state it starts the selected sound.
        // That call is not awaited, so this returns before decoding finishes, and PlaySoundAsync's
        // own handlers deal with any errors.
        if (_audioPlayback.State == AudioPlaybackState.Playing)
            _audioPlayback.Pause();
        else if (_audioPlayback.State == AudioPlaybackState.Paused)
            _audioPlayback.Play();
        else if (SelectedSound != null)
            PlaySoundAsync(SelectedSound);
    }

    /// <summary>
    /// Full reset. It stops audio and video, deletes the current temp WAV, clears every playing
    /// flag and zeroes the position display. Clearing _currentlyPlayingSound makes any pending
    /// video lookup drop its result when it compares sounds.
    /// </summary>
    private void StopPlayback()
    {
        _audioPlayback.Stop();
        _currentlyPlayingSound = null;
        _titantron.Stop();
        IsTitantronVisible = false;
        IsTitantronCached = false;

        // Deletion errors are ignored, and the field is reset only inside this branch.
        if (!string.IsNullOrEmpty(_currentTempWav) && File.Exists(_currentTempWav))
        {
            try
            {
                File.Delete(_currentTempWav);
            }
            catch { }
            _currentTempWav = null;
        }

        foreach (var s in Sounds)
            s.IsPlaying = false;

        // The flag stays raised for the whole block of position writes. The finally block lowers
        // it even if a setter throws.
        _isUpdatingPosition = true;
        try
        {
            CurrentPosition = TimeSpan.Zero;
            TotalDuration = TimeSpan.Zero;
            ProgressPercent = 0.0;
            PositionText = "00:00 / 00:00";
        }
        finally
        {
            _isUpdatingPosition = false;
        }

        // Unlike the header set when playback starts, this one includes DurationFormatted and has
        // no source-file suffix.
        CurrentSoundInfo = SelectedSound != null
            ? $"{SelectedSound.Name} | {SelectedSound.Codec} | {SelectedSound.Channels}ch | " +
              $"{SelectedSound.SampleRate}Hz | {SelectedSound.DurationFormatted}"
            : null;

        HasAudioLoaded = false;
    }

    [RelayCommand]
    private void Stop()
    {
        StopPlayback();
    }

    [RelayCommand]
    private async Task PlayNextAsync()
    {
        if (SelectedSound == null || Sounds.Count == 0) return;
        // Wraps around. With 5 sounds and the selection at index 4, (4 + 1) % 5 = 0, the first
        // entry. If the selection is not in Sounds, IndexOf gives -1 and the result is 0.
        int next = (Sounds.IndexOf(SelectedSound) + 1) % Sounds.Count;
        SelectedSound = Sounds[next];
        await PlaySoundAsync(SelectedSound);
    }

    [RelayCommand]
    private async Task PlayPreviousAsync()
    {
        if (SelectedSound == null || Sounds.Count == 0) return;
        int prev = Sounds.IndexOf(SelectedSound);
        // Wraps backwards. Index 0 goes to Count - 1, so with 5 sounds it becomes 4. A selection
        // missing from the list (-1) also lands on the last entry.
        prev = prev > 0 ? prev - 1 : Sounds.Count - 1;
        SelectedSound = Sounds[prev];
        await PlaySoundAsync(SelectedSound);
    }

    /// <summary>
    /// Try to find and play a hype video for the given sound.
    /// Uses yt-dlp for YouTube lookup — completely optional, app works without it.
    /// </summary>
    private async Task TryPlayTitantronAsync(SoundEntry sound)
    {
        // The gates run in order: the feature setting, a known source path, IsMusicPckFile on the
        // file name, and a real sound name. Entries with the generic "Sound " or "Music ID "
        // prefixes are skipped. After that, a cached video is preferred over a YouTube lookup.
        if (!AppSettingsService.Current.TitantronEnabled) return;

        // Determine the source file path — in multi-file mode, use the sound's own source
        var sourceFile = IsMultiFileMode && !string.IsNullOrEmpty(sound.SourceFilePath)
            ? sound.SourceFilePath
            : CurrentFilePath;

        if (string.IsNullOrEmpty(sourceFile)) return;

        var fileName = Path.GetFileName(sourceFile);

        // Gate: only show titantron for music PCK files (songs, themes)
        if (!IsMusicPckFile(fileName))
            return;

        // Skip sounds without a real name
        if (sound.Name.StartsWith("Sound ") || sound.Name.StartsWith("Music ID "))
            return;

        // Stays null unless the entry's index resolves in a loaded music list. It is then passed
        // to LookupAsync alongside the sound name.
        string? superstarName = null;

        // Try to get superstar from music list if available
        if (sound.IsIndexResolved && _musicList.IsLoaded)
        {
            var musicEntry = _musicList.GetByIndex(sound.IndexId);
            if (musicEntry != null)
                superstarName = musicEntry.SuperstarName;
        }

        // Ensure Titantron video view is initialized before attaching any player
        if (!_titantron.IsAvailable)
        {
            // Initialize runs on a thread-pool thread. On success the view is told
            // TitantronMediaPlayer changed, and the 200 ms delay gives the binding time to attach
            // before anything plays; on failure no video is shown.
            var init = await Task.Run(() => _titantron.Initialize());
            if (!init) return;
            OnPropertyChanged(nameof(TitantronMediaPlayer));
            await Task.Delay(200); // let XAML bind to new instance
        }

        // Check cache first — play locally if available
        string? cachedPath = _titantronCache.GetCachedPath(sound.FileId);
        if (cachedPath != null)
        {
            // The user may have started another sound during the awaits above. Comparing with
            // _currentlyPlayingSound, which PlaySoundAsync sets and StopPlayback clears, drops the
            // outdated result.
            if (_currentlyPlayingSound != sound)
                return; // user switched sounds, don't stomp the new one

            var cached = _titantronCache.GetCachedEntry(sound.FileId);
            TitantronTitle = cached?.Title ?? sound.Name;
            TitantronYouTubeUrl = cached?.YouTubeUrl ?? "";
            IsTitantronCached = true;
            IsTitantronVisible = true;
            // These two fields are what SaveTitantronLink and CacheTitantronNowAsync act on. From
            // cache, the result gets an empty StreamUrl because playback uses the local file, and
            // only the title and VideoId are kept.
            _currentTitantronFileId = sound.FileId;
            // Keep YouTube metadata for in-app viewing even from cache
            _currentVideoResult = cached is not null
                ? new VideoResult { Title = cached.Title, VideoId = cached.VideoId, StreamUrl = "" }
                : null;
            _titantron.PlayFile(cachedPath);
            return;
        }

        // Not cached — look up on YouTube and stream; yt-dlp is downloaded if missing
        if (!_youtubeLookup.IsAvailable)
        {
            try
            {
                // Silently download yt-dlp in background, update reference on completion
                var dlResult = await YouTubeLookupService.DownloadYtDlpAsync(new Progress<string>(_ => { }));
                // A null download result, or a new service that is still unavailable, ends the
                // attempt quietly. Otherwise the field is replaced, so later calls use the
                // downloaded executable.
                if (dlResult == null)
                    return;
                _youtubeLookup = new YouTubeLookupService();
                if (!_youtubeLookup.IsAvailable)
                    return;
            }
            catch
            {
                return;
            }
        }

        try
        {
            var result = await _youtubeLookup.LookupAsync(sound.FileId, sound.Name, superstarName);
            // A result without a StreamUrl has nothing to play, so it is ignored.
            if (result == null || string.IsNullOrEmpty(result.StreamUrl))
                return;

            if (_currentlyPlayingSound != sound)
                return; // user switched sounds from another song's titantron

            TitantronTitle = result.Title;
            TitantronYouTubeUrl = result.YouTubeUrl;
            IsTitantronCached = false;
            IsTitantronVisible = true;
            _currentTitantronFileId = sound.FileId;
            _currentVideoResult = result;

            _titantron.Play(result.StreamUrl);

            // Auto-cache if enabled
            if (AppSettingsService.Current.TitantronAutoCache)
            {
                // Not awaited, so the download continues even if the user switches sounds, and the
                // video keeps streaming meanwhile.
                _ = _titantronCache.CacheVideoAsync(
                    sound.FileId, result,
                    _youtubeLookup.ExecutablePath);
            }
        }
        catch (Exception)
        {
            // Silently fail - titantron is a bonus feature
        }
    }

    /// <summary>Copy the YouTube link for the current titantron</summary>
    [RelayCommand]
    private async Task CopyTitantronLinkAsync()
    {
        // Works only under the classic desktop lifetime with a main window. In any other case, or
        // on a clipboard error, nothing changes, not even the status.
        if (string.IsNullOrEmpty(TitantronYouTubeUrl)) return;
        try
        {
            var lifetime = Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
            if (lifetime is not null)
            {
                var clipboard = lifetime.MainWindow?.Clipboard;
                if (clipboard is not null)
                {
                    await clipboard.SetTextAsync(TitantronYouTubeUrl);
                    StatusText = $"Copied: {TitantronYouTubeUrl}";
                }
            }
        }
        catch { }
    }

    /// <summary>Save the current titantron YouTube link to the game's cache folder</summary>
    [RelayCommand]
    private void SaveTitantronLink()
    {
        // A FileId of 0 counts as no current video. Both fields are set together by the play
        // paths.
        if (_currentVideoResult == null || _currentTitantronFileId == 0)
            return;
        _titantronCache.SaveLink(_currentTitantronFileId, _currentVideoResult);
        StatusText = $"Saved titantron link: {_currentVideoResult.Title}";
    }

    /// <summary>Download and cache the current titantron for offline playback</summary>
    [RelayCommand]
    private async Task CacheTitantronNowAsync()
    {
        if (_currentVideoResult == null || _currentTitantronFileId == 0)
            return;
        // This command needs yt-dlp to be present already; unlike the play path, it does not
        // download it.
        if (!_youtubeLookup.IsAvailable)
            return;

        StatusText = $"Downloading titantron: {_currentVideoResult.Title}...";
        await _titantronCache.CacheVideoAsync(_currentTitantronFileId, _currentVideoResult, _youtubeLookup.ExecutablePath);

        // Success is judged by whether the cache now holds a path for the id, not by anything
        // CacheVideoAsync returns.
        if (_titantronCache.GetCachedPath(_currentTitantronFileId) != null)
        {
            IsTitantronCached = true;
            StatusText = $"Cached: {_currentVideoResult.Title}";
        }
        else
        {
            StatusText = "Download failed — check debug log";
        }
    }

    /// <summary>Bundle all cached titantrons into a transferable zip</summary>
    [RelayCommand]
    private async Task BundleTitantronsAsync()
    {
        if (_titantronCache.Count == 0) { TitantronCacheStatus = "No cached titantrons to bundle"; return; }

        // Written to the configured default output folder, or to the desktop when that setting is
        // null.
        string outPath = Path.Combine(
            AppSettingsService.Current.DefaultOutputFolder
            ?? Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            "Titantrons.zip");

        TitantronCacheStatus = $"Bundling {_titantronCache.Count} titantrons...";

        // Progress<T> captures the synchronization context at construction, so progress reports
        // from the bundling work update the status on the UI thread.
        var progress = new Progress<(int done, int total, string name)>(p =>
            TitantronCacheStatus = $"Bundling {p.name}... {p.done}/{p.total}");

        string? result = await _titantronCache.BuildBundleAsync(outPath, progress);
        if (result is not null)
        {
            // Integer division truncates. A bundle of 1.9 MB shows as 1MB, and anything under 1 MB
            // shows as 0MB.
            long sizeMb = new FileInfo(result).Length / 1024 / 1024;
            TitantronCacheStatus = $"Bundle saved: {Path.GetFileName(result)} ({sizeMb}MB, {_titantronCache.Count} videos)";
            StatusText = $"Titantron bundle saved to {result}";
        }
        else
        {
            TitantronCacheStatus = "Bundle failed — no cached videos found";
        }
    }

    /// <summary>Import a titantron bundle zip to populate the cache</summary>
    [RelayCommand]
    private async Task ImportTitantronBundleAsync()
    {
        try
        {
            var lifetime = Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
            if (lifetime is null) return;

            // The file picker needs a TopLevel; without a main window the command returns
            // silently.
            var topLevel = TopLevel.GetTopLevel(lifetime.MainWindow);
            if (topLevel is null) return;

            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Import Titantron Bundle",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Titantron Bundle") { Patterns = new[] { "*.zip" } }
                }
            });

            if (files.Count == 0) return;
            // LocalPath turns the picked file's URI into a file-system path.
            string path = files[0].Path.LocalPath;

            TitantronCacheStatus = "Importing...";
            var progress = new Progress<(int done, int total, string name)>(p =>
                TitantronCacheStatus = $"Importing {p.name}... {p.done}/{p.total}");

            int imported = await _titantronCache.ImportBundleAsync(path, progress);
            // The total is read from Count after the import, so it includes both earlier and newly
            // imported entries.
            TitantronCacheStatus = $"Imported {imported} titantrons ({_titantronCache.Count} total cached)";
            StatusText = $"Imported {imported} titantrons from bundle";
        }
        catch (Exception ex)
        {
            TitantronCacheStatus = $"Import failed: {ex.Message}";
        }
    }

    /// <summary>Clear all cached titantron videos</summary>
    [RelayCommand]
    private void ClearTitantronCache()
    {
        _titantronCache.ClearAll();
        TitantronCacheStatus = "Cache cleared";
        StatusText = "Titantron cache cleared";
    }

    /// <summary>Set a custom YouTube titantron for the currently playing sound</summary>
    [RelayCommand]
    private async Task SetCustomTitantronAsync()
    {
        // The flow is: ask for a URL, extract the video id, make sure yt-dlp exists, and run
        // yt-dlp twice, once for the title and once for the stream URL. It then checks that the
        // sound is still current, streams the video and records the choice in three places. The
        // sound and fileId are captured first so they stay fixed across all the awaits.
        if (_currentlyPlayingSound is null)
        {
            StatusText = "Play a sound first, then set its titantron";
            return;
        }

        var sound = _currentlyPlayingSound;
        var fileId = sound.FileId;

        // Ask user for YouTube URL via dialog
        string? url = null;
        var lifetime = Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        if (lifetime?.MainWindow is not null)
        {
            url = await ShowUrlInputDialogAsync(lifetime.MainWindow);
        }
        if (string.IsNullOrWhiteSpace(url))
            return;

        // The URL is trimmed before parsing; a null id means none of the recognised URL forms
        // matched.
        var videoId = ExtractYouTubeVideoId(url.Trim());
        if (string.IsNullOrEmpty(videoId))
        {
            StatusText = "Invalid YouTube URL — paste a full youtube.com or youtu.be link";
            return;
        }

        // Ensure yt-dlp is present
        if (!_youtubeLookup.IsAvailable)
        {
            try
            {
                // Unlike the automatic path, the download's return value is not checked; only the
                // new service's availability decides.
                await YouTubeLookupService.DownloadYtDlpAsync(new Progress<string>(_ => { }));
                _youtubeLookup = new YouTubeLookupService();
                if (!_youtubeLookup.IsAvailable)
                {
                    StatusText = "yt-dlp unavailable — cannot resolve video";
                    return;
                }
            }
            catch
            {
                StatusText = "yt-dlp download failed";
                return;
            }
        }

        StatusText = $"Resolving YouTube video {videoId}...";

        try
        {
            // Get video title
            var title = videoId;
            // The title is the first non-empty output line. Any failure, or empty output, leaves
            // the video id as the title.
            try
            {
                var titleInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = _youtubeLookup.ExecutablePath,
                    ArgumentList = { "--get-title", "--no-warnings", "--no-playlist", $"https://www.youtube.com/watch?v={videoId}" },
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    UseShellExecute = false, CreateNoWindow = true
                };
                using var titleProc = System.Diagnostics.Process.Start(titleInfo);
                if (titleProc != null)
                {
                    // Standard output is read to the end before waiting for exit, the usual order
                    // to keep the child process from blocking on a full pipe.
                    var titleOutput = await titleProc.StandardOutput.ReadToEndAsync();
                    await titleProc.WaitForExitAsync();
                    var t = titleOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim();
                    if (!string.IsNullOrEmpty(t)) title = t;
                }
            }
            catch { }

            // Get direct stream URL
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = _youtubeLookup.ExecutablePath,
                ArgumentList = { "--get-url", "-f", "best[height<=480][ext=mp4]/best[height<=480]/best", "--no-warnings", "--no-playlist", $"https://www.youtube.com/watch?v={videoId}" },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // The format selector prefers an mp4 at 480p or lower, then any format at 480p or
            // lower, then the best available. The --get-url option prints direct URLs, one per
            // line.
            using var streamProcess = System.Diagnostics.Process.Start(psi);
            if (streamProcess is null)
            {
                StatusText = "Failed to start yt-dlp";
                return;
            }

            var streamOutput = await streamProcess.StandardOutput.ReadToEndAsync();
            await streamProcess.WaitForExitAsync();

            // Only the first line is used when yt-dlp prints more than one URL.
            var streamUrl = streamOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                                    .FirstOrDefault()?.Trim();
            if (string.IsNullOrEmpty(streamUrl))
            {
                StatusText = $"Could not resolve stream URL — video may be restricted";
                return;
            }

            var result = new VideoResult
            {
                Title = title,
                VideoId = videoId,
                StreamUrl = streamUrl,
                ThumbnailUrl = $"https://img.youtube.com/vi/{videoId}/mqdefault.jpg"
            };

            // Verify sound is still playing and target it
            if (_currentlyPlayingSound != sound)
                return; // user switched, abort

            // Ensure Titantron video view is initialized before attaching any player
            if (!_titantron.IsAvailable)
            {
                // The same lazy initialization and binding delay as the automatic path, needed
                // when no video has been shown yet.
                var init = await Task.Run(() => _titantron.Initialize());
                if (!init) return;
                OnPropertyChanged(nameof(TitantronMediaPlayer));
                await Task.Delay(200); // let XAML bind to new instance
            }

            TitantronTitle = title;
            TitantronYouTubeUrl = result.YouTubeUrl;
            IsTitantronCached = false;
            IsTitantronVisible = true;
            _currentTitantronFileId = fileId;
            _currentVideoResult = result;

            // Stream now
            _titantron.Play(streamUrl);

            // Update status to confirm
            StatusText = $"Custom titantron: {title}";

            // Update the in-memory lookup cache with the chosen video
            _youtubeLookup.UpdateCached(fileId, result);

            // Save manual link and cache for next session
            _titantronCache.SaveLink(fileId, result);
            // The choice is stored in the in-memory lookup cache, saved as a link, and downloaded
            // in the background. The download is not awaited, so the command finishes while it
            // continues.
            _ = _titantronCache.CacheVideoAsync(fileId, result, _youtubeLookup.ExecutablePath, true);
        }
        catch (Exception ex)
        {
            StatusText = $"Error resolving video: {ex.Message}";
        }
    }

    /// <summary>Extract the 11-char video ID from any YouTube URL format</summary>
    private static string? ExtractYouTubeVideoId(string url)
    {
        // Accepts a bare 11-character id, youtu.be paths, a youtube.com "v" query value, and
        // youtube.com embed/ or shorts/ paths; anything else, or a parse error, gives null. A bare
        // id must have exactly 11 characters and no slash or dot, while ids taken from URLs are
        // not length-checked.
        try
        {
            // Bare 11-char ID
            if (url.Length == 11 && !url.Contains('/') && !url.Contains('.'))
                return url;

            var uri = new Uri(url.StartsWith("http") ? url : "https://" + url);

            // youtu.be/VIDEO_ID
            if (uri.Host.Contains("youtu.be"))
                return uri.AbsolutePath.Trim('/');

            // youtube.com/watch?v=VIDEO_ID or embed/VIDEO_ID or shorts/VIDEO_ID
            if (uri.Host.Contains("youtube.com"))
            {
                // Hosts are matched with Contains, so subdomains such as m.youtube.com also pass.
                if (!string.IsNullOrEmpty(uri.Query))
                {
                    // The first "v" parameter wins and is unescaped. Example:
                    // "?feature=share&v=ABCDEFGHIJK" yields "ABCDEFGHIJK".
                    foreach (var pair in uri.Query.TrimStart('?').Split('&'))
                    {
                        var kv = pair.Split('=', 2);
                        if (kv.Length == 2 && kv[0] == "v" && !string.IsNullOrEmpty(kv[1]))
                            return Uri.UnescapeDataString(kv[1]);
                    }
                }
                // Example: "/shorts/ABCDEFGHIJK" splits into ["shorts", "ABCDEFGHIJK"], so the
                // second segment is returned.
                if (uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries) is {} path
                    && path.Length >= 2 && (path[0] == "embed" || path[0] == "shorts"))
                    return path[1];
            }
        }
        catch { }
        return null;
    }

    /// <summary>Simple URL input dialog for setting custom titantron</summary>
    private static async Task<string?> ShowUrlInputDialogAsync(Avalonia.Controls.Window owner)
    {
        // Only the OK handler sets this; Cancel or closing the window leaves it null.
        string? result = null;

        // A fixed-size modal window built in code, containing a label, a text box and
        // right-aligned Cancel and OK buttons, centred on the owner.
        var dialog = new Avalonia.Controls.Window
        {
            Title = "Set Custom Titantron",
            Width = 500,
            Height = 160,
            CanResize = false,
            WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
            Background = Avalonia.Media.Brush.Parse("#0a0a0b"),
        };

        var urlBox = new Avalonia.Controls.TextBox
        {
            Watermark = "Paste YouTube URL here (e.g. https://youtube.com/watch?v=...)",
            FontSize = 13,
            Margin = new Avalonia.Thickness(0, 0, 0, 12),
            Background = Avalonia.Media.Brush.Parse("#18181b"),
            Foreground = Avalonia.Media.Brush.Parse("#fafafa"),
            BorderBrush = Avalonia.Media.Brush.Parse("#27272a"),
            CaretBrush = Avalonia.Media.Brush.Parse("#22c55e"),
        };

        var okButton = new Avalonia.Controls.Button
        {
            Content = "Set Titantron",
            Padding = new Avalonia.Thickness(16, 8),
            CornerRadius = new Avalonia.CornerRadius(6),
            FontSize = 13,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            Background = Avalonia.Media.Brush.Parse("#22c55e"),
            Foreground = Avalonia.Media.Brush.Parse("#052e16"),
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
        };
        var cancelButton = new Avalonia.Controls.Button
        {
            Content = "Cancel",
            Padding = new Avalonia.Thickness(16, 8),
            CornerRadius = new Avalonia.CornerRadius(6),
            FontSize = 13,
            Background = Avalonia.Media.Brush.Parse("#27272a"),
            Foreground = Avalonia.Media.Brush.Parse("#a1a1aa"),
            Margin = new Avalonia.Thickness(0, 0, 8, 0),
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
        };

        // The text is copied before closing. It may be null if the box was never touched, and the
        // caller's IsNullOrWhiteSpace check covers that case.
        okButton.Click += (_, _) => { result = urlBox.Text; dialog.Close(); };
        cancelButton.Click += (_, _) => dialog.Close();

        var btnPanel = new Avalonia.Controls.StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 8
        };
        // Cancel is added before OK, so in the right-aligned row OK sits at the far right.
        btnPanel.Children.Add(cancelButton);
        btnPanel.Children.Add(okButton);

        var label = new Avalonia.Controls.TextBlock
        {
            Text = "Enter a YouTube link to use as the titantron for the current track:",
            FontSize = 13,
            Foreground = Avalonia.Media.Brush.Parse("#a1a1aa"),
            Margin = new Avalonia.Thickness(0, 0, 0, 8)
        };

        var panel = new Avalonia.Controls.StackPanel
        {
            Margin = new Avalonia.Thickness(20, 16)
        };
        panel.Children.Add(label);
        panel.Children.Add(urlBox);
        panel.Children.Add(btnPanel);

        dialog.Content = panel;

        // ShowDialog completes only when the dialog closes, and by then the OK handler has stored
        // any entered text in result.
        await dialog.ShowDialog(owner);
        return result;
    }
}
}
