/*
 * Provides the playback, export and bulk-replace commands of the main view model. Playback
 * commands pass straight to the shared audio playback service. The export commands pick a target
 * through the window's storage provider and resolve each sound to a readable source: a WEM
 * extracted from a PCK into a temp folder, a standalone file, or the open container plus a subsong
 * index. They then decode it with vgmstream, copy the raw WEM, or re-encode WAV to MP3. Bulk
 * replace runs in order: OpenBulkReplaceView fills BulkReplaceItems and switches ActiveView, the
 * user assigns a file to each row, and ExecuteBulkReplaceAsync turns each file into a WEM that
 * suits the target PCK, injects it by file id, then re-parses every touched PCK once. StatusText,
 * IsLoading, LoadProgress, _indexedPckData and _currentPckInfo are shared across these steps.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NAudio.Wave;
using SoundFactory.Models;
using SoundFactory.Services;

namespace SoundFactory.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Opens the stored URL with the operating system's default handler, but only when it parses as
    /// an absolute http or https URI; any other scheme or a relative string returns without doing
    /// anything.
    /// </summary>
    [RelayCommand]
    private void OpenTitantronInBrowser()
    {
        if (string.IsNullOrEmpty(TitantronYouTubeUrl)) return;
        if (!Uri.TryCreate(TitantronYouTubeUrl, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return;
        // UseShellExecute makes the shell resolve the URL instead of treating it as an executable
        // name; a failure to start is swallowed, so the command never raises an error.
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = TitantronYouTubeUrl,
                UseShellExecute = true
            };
            Process.Start(psi);
        }
        catch
        {
            // Fire-and-forget.
        }
    }

    /// <summary>
    /// Passes the percentage unchanged to the playback service; any range handling is left to
    /// SeekPercent.
    /// </summary>
    [RelayCommand]
    private void Seek(double percent)
    {
        _audioPlayback.SeekPercent(percent);
    }

    /// <summary>
    /// Restarts by seeking the current playback to zero rather than reloading the sound.
    /// </summary>
    [RelayCommand]
    private void Restart()
    {
        _audioPlayback.Seek(TimeSpan.Zero);
    }

    /// <summary>
    /// Exports the selected sound to a single file whose format follows the chosen extension: .wem
    /// is copied raw, .wav is decoded by vgmstream, and .mp3 is decoded to a temporary WAV and then
    /// encoded with LAME. Failures end as StatusText messages rather than exceptions.
    /// </summary>
    [RelayCommand]
    private async Task ExportSelectedAsync()
    {
        if (SelectedSound == null) return;

        // In multi-file mode each sound carries its own source path; otherwise every sound belongs
        // to the open file. This value only feeds the suggested file name, and the real audio
        // source is resolved again inside the try block.
        string? sourceFile = IsMultiFileMode && !string.IsNullOrEmpty(SelectedSound.SourceFilePath)
            ? SelectedSound.SourceFilePath
            : CurrentFilePath;

        if (string.IsNullOrEmpty(sourceFile)) return;

        var topLevel = GetTopLevel();
        if (topLevel == null) return;

        // Example: with no track title, source "music.pck" and subsong 7 suggest "music_0007".
        // With an empty superstar name and the title "Theme", the joined " - Theme" is trimmed of
        // spaces and dashes to "Theme".
        var saveFileName = Path.GetFileNameWithoutExtension(Path.GetFileName(sourceFile));
        // Fall back to file name + subsong index if there is no track title.
        var trackBit = !string.IsNullOrEmpty(SelectedSound.TrackTitle)
            ? (SelectedSound.SuperstarName + " - " + SelectedSound.TrackTitle).Trim(' ', '-')
            : $"{saveFileName}_{SelectedSound.SubsongIndex:D4}";

        var storageProvider = topLevel.StorageProvider;
        var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export Sound",
            SuggestedFileName = trackBit,
            DefaultExtension = "wav",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("WAV Audio") { Patterns = new[] { "*.wav" } },
                new FilePickerFileType("MP3 Audio") { Patterns = new[] { "*.mp3" } },
                new FilePickerFileType("WEM (Raw)") { Patterns = new[] { "*.wem" } }
            }
        });

        if (file == null) return;
        var path = file.Path.LocalPath;
        if (string.IsNullOrEmpty(path)) return;

        // Ensure the exported filename has an extension matching the chosen format.
        var chosenExt = Path.GetExtension(path).ToLowerInvariant();
        // Any other extension is kept and ".wav" is appended, so a typed "clip.ogg" becomes
        // "clip.ogg.wav" and is exported as WAV.
        if (chosenExt != ".wav" && chosenExt != ".mp3" && chosenExt != ".wem")
        {
            path = path + ".wav";
            chosenExt = ".wav";
        }

        try
        {
            StatusText = $"Exporting {SelectedSound.Name}...";
            IsLoading = true;

            string? extractedWemPath = null;
            // Stays 1 for a WEM extracted from a PCK, since that file holds one stream; the
            // branches that hand the whole container to vgmstream overwrite it with the sound's
            // subsong index.
            int subsongIndex = 1;
            string? tempWemPath = null;  // For cleanup if we create a temp WEM

            if (IsMultiFileMode && !string.IsNullOrEmpty(SelectedSound.SourceFilePath))
            {
                // Multi-file mode: source is a WEM file or PCK
                if (_indexedPckData.TryGetValue(SelectedSound.SourceFilePath, out var pckInfo) && pckInfo != null)
                {
                    // Indexed PCK source: the embedded WEM at zero-based position SubsongIndex - 1
                    // is extracted into a shared temp folder and tracked for deletion after the
                    // export.
                    var tempDir = Path.Combine(Path.GetTempPath(), "SoundFactory", "export_temp");
                    Directory.CreateDirectory(tempDir);
                    extractedWemPath = WwisePckService.ExtractWem(
                        SelectedSound.SourceFilePath,
                        SelectedSound.SubsongIndex - 1,
                        pckInfo,
                        tempDir);
                    tempWemPath = extractedWemPath; // Track for cleanup
                }
                else
                {
                    // Standalone WEM or other container: vgmstream reads it directly and selects
                    // the stream by the sound's subsong index.
                    extractedWemPath = SelectedSound.SourceFilePath;
                    subsongIndex = SelectedSound.SubsongIndex;
                }
            }
            else if (_isPckFile && _currentPckInfo != null)
            {
                // Single PCK mode
                var fileIndex = SelectedSound.SubsongIndex - 1;
                // Subsong indexes are one-based, so subsong 1 maps to embedded file 0; an index
                // out of range leaves extractedWemPath null, and the check below reports the
                // failure.
                if (fileIndex >= 0 && fileIndex < _currentPckInfo.EmbeddedFiles.Count)
                {
                    var tempDir = Path.Combine(Path.GetTempPath(), "SoundFactory", "export_temp");
                    Directory.CreateDirectory(tempDir);
                    extractedWemPath = WwisePckService.ExtractWem(
                        CurrentFilePath!,
                        fileIndex,
                        _currentPckInfo,
                        tempDir);
                    tempWemPath = extractedWemPath; // Track for cleanup
                }
            }
            else
            {
                // A file that is not a PCK is decoded in place using the selected subsong.
                extractedWemPath = CurrentFilePath;
                subsongIndex = SelectedSound.SubsongIndex;
            }

            if (string.IsNullOrEmpty(extractedWemPath) || !File.Exists(extractedWemPath))
            {
                StatusText = "Export failed: Could not extract audio source.";
                return;
            }

            // Raw export overwrites any existing file at the chosen path.
            if (chosenExt == ".wem")
            {
                // Raw WEM export — copy verbatim.
                File.Copy(extractedWemPath, path, overwrite: true);
                StatusText = $"Exported WEM to {Path.GetFileName(path)}";
            }
            else if (chosenExt == ".wav")
            {
                // DecodeToWavAsync signals success with a non-empty result string; a null or empty
                // result is reported as a decode error.
                var result = await _vgmStream.DecodeToWavAsync(extractedWemPath, subsongIndex, path);
                StatusText = !string.IsNullOrEmpty(result)
                    ? $"Exported to {Path.GetFileName(path)}"
                    : "Export failed: vgmstream decode error.";
            }
            else if (chosenExt == ".mp3")
            {
                // MP3 export: decode to a temp WAV file, then encode with NAudio LameMP3FileWriter.
                var tempWav = Path.Combine(Path.GetTempPath(), $"SF_export_{Guid.NewGuid():N}.wav");
                try
                {
                    // Step 1: Decode to temp WAV
                    StatusText = $"Decoding to WAV...";
                    var tempResult = await _vgmStream.DecodeToWavAsync(extractedWemPath, subsongIndex, tempWav);
                    // Decoding counts as failed when the result is empty, the WAV is missing, or
                    // it is under 100 bytes, which catches an empty or header-only file even when
                    // vgmstream returned a result.
                    if (string.IsNullOrEmpty(tempResult) || !File.Exists(tempWav) || new FileInfo(tempWav).Length < 100)
                    {
                        StatusText = "Export failed: Could not decode to WAV.";
                        return;
                    }

                    // Step 2: Convert WAV → MP3 via NAudio LAME
                    StatusText = "Encoding MP3...";
                    // Encoding runs on a thread-pool thread so the UI stays responsive. The using
                    // declarations close the reader and writer when the lambda ends, so the size
                    // check below sees the finished file.
                    await Task.Run(() =>
                    {
                        using var reader = new NAudio.Wave.WaveFileReader(tempWav);
                        using var writer = new NAudio.Lame.LameMP3FileWriter(path, reader.WaveFormat, NAudio.Lame.LAMEPreset.STANDARD);
                        reader.CopyTo(writer);
                    });

                    // An MP3 under 1000 bytes is treated as a failed encode and the user is
                    // pointed to WAV.
                    if (File.Exists(path) && new FileInfo(path).Length > 1000)
                    {
                        StatusText = $"Exported to {Path.GetFileName(path)}";
                    }
                    else
                    {
                        StatusText = "MP3 export failed. Try exporting as WAV instead.";
                    }
                }
                finally
                {
                    // Clean up temp WAV
                    try { if (File.Exists(tempWav)) File.Delete(tempWav); } catch { }
                }
            }
            else
            {
                StatusText = $"Unsupported export format: {chosenExt}";
            }

            // Clean up temp WEM if we created one
            if (!string.IsNullOrEmpty(tempWemPath) && tempWemPath != path)
            {
                try { File.Delete(tempWemPath); } catch { }
            }
        }
        catch (Exception ex)
        {
            StatusText = $"Export error: {ex.Message}";
        }
        finally
        {
            // Cleared in finally so the loading state ends on every early return and exception
            // inside the try.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Exports every sound in Sounds as a WAV into one chosen folder. It resolves each source the
    /// same way as single export and counts only the decodes that returned a result.
    /// </summary>
    [RelayCommand]
    private async Task ExportAllAsync()
    {
        // Needs at least one sound and an open file path even in multi-file mode, because the open
        // file name is the default base for output names.
        if (Sounds.Count == 0 || string.IsNullOrEmpty(CurrentFilePath)) return;

        var topLevel = GetTopLevel();
        if (topLevel == null) return;

        var storageProvider = topLevel.StorageProvider;
        var folders = await storageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select Export Folder",
            AllowMultiple = false
        });

        // A cancelled folder picker returns an empty list, and then nothing happens.
        if (folders.Count > 0)
        {
            var folder = folders[0].Path.LocalPath;
            if (string.IsNullOrEmpty(folder)) return;

            IsLoading = true;
            LoadProgress = 0;

            var baseFileName = Path.GetFileNameWithoutExtension(CurrentFileName);
            int exportedCount = 0;

            try
            {
                // Extracted WEMs share one temp folder, and each one is deleted right after its
                // own decode.
                var tempDir = Path.Combine(Path.GetTempPath(), "SoundFactory", "export_all_temp");
                Directory.CreateDirectory(tempDir);

                for (int i = 0; i < Sounds.Count; i++)
                {
                    var sound = Sounds[i];
                    var soundBaseName = IsMultiFileMode && !string.IsNullOrEmpty(sound.SourceFilePath)
                        ? Path.GetFileNameWithoutExtension(sound.SourceFilePath)
                        : baseFileName;
                    // Output names always end in .wav; for example, subsong 12 of "bank.pck"
                    // becomes "bank_0012.wav". In multi-file mode the base comes from each sound's
                    // own source file.
                    var outputFileName = $"{soundBaseName}_{sound.SubsongIndex:D4}.wav";
                    var outputPath = Path.Combine(folder, outputFileName);

                    StatusText = $"Exporting {sound.Name} ({i + 1}/{Sounds.Count})...";

                    string sourceFile;
                    int subsongIndex;
                    bool sourceIsTempExtract = false;

                    if (IsMultiFileMode && !string.IsNullOrEmpty(sound.SourceFilePath))
                    {
                        if (_indexedPckData.TryGetValue(sound.SourceFilePath, out var pckInfo) && pckInfo != null)
                        {
                            // An index outside the PCK's embedded files skips the sound through
                            // continue, so it is never counted as exported.
                            var fileIndex = sound.SubsongIndex - 1;
                            if (fileIndex >= 0 && fileIndex < pckInfo.EmbeddedFiles.Count)
                            {
                                sourceFile = WwisePckService.ExtractWem(
                                    sound.SourceFilePath,
                                    fileIndex,
                                    pckInfo,
                                    tempDir);
                                subsongIndex = 1;
                                sourceIsTempExtract = true;
                            }
                            else continue;
                        }
                        else
                        {
                            sourceFile = sound.SourceFilePath;
                            subsongIndex = sound.SubsongIndex;
                        }
                    }
                    else if (_isPckFile && _currentPckInfo != null)
                    {
                        var fileIndex = sound.SubsongIndex - 1;
                        if (fileIndex >= 0 && fileIndex < _currentPckInfo.EmbeddedFiles.Count)
                        {
                            sourceFile = WwisePckService.ExtractWem(
                                CurrentFilePath,
                                fileIndex,
                                _currentPckInfo,
                                tempDir);
                            subsongIndex = 1;
                            sourceIsTempExtract = true;
                        }
                        else continue;
                    }
                    else
                    {
                        sourceFile = CurrentFilePath;
                        subsongIndex = sound.SubsongIndex;
                    }

                    // A missing or unextracted source is skipped silently; only a non-empty decode
                    // result raises exportedCount.
                    if (!string.IsNullOrEmpty(sourceFile) && File.Exists(sourceFile))
                    {
                        var decodeResult = await _vgmStream.DecodeToWavAsync(sourceFile, subsongIndex, outputPath);
                        if (!string.IsNullOrEmpty(decodeResult)) exportedCount++;

                        if (sourceIsTempExtract)
                        {
                            try { File.Delete(sourceFile); }
                            catch { }
                        }
                    }

                    // Integer percentage: after the third of 8 sounds, 3 * 100 / 8 gives 37.
                    LoadProgress = (i + 1) * 100 / Sounds.Count;
                }

                StatusText = $"Exported {exportedCount} of {Sounds.Count} sounds to {folder}";
            }
            catch (Exception ex)
            {
                StatusText = $"Export error: {ex.Message}";
            }
            finally
            {
                IsLoading = false;
            }
        }
    }

    /// <summary>
    /// Lets the user browse for a vgmstream executable but only reports the path in StatusText; the
    /// path is not stored, so the message tells the user where to place the tool.
    /// </summary>
    [RelayCommand]
    private async Task LocateVgmstreamAsync()
    {
        var topLevel = GetTopLevel();
        if (topLevel == null) return;

        var storageProvider = topLevel.StorageProvider;
        var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Locate vgmstream-cli",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("Executable") { Patterns = new[] { "vgmstream-cli*", "*.exe" } } }
        });

        if (files.Count > 0)
        {
            var path = files[0].Path.LocalPath;
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                StatusText = $"Found vgmstream at: {path}. Restart the application with it in the 'vgmstream' folder.";
            }
        }
    }

    /// <summary>
    /// Returns true only for a path strictly inside the system temp folder, ignoring case. A
    /// trailing separator is added to the temp root before the prefix test, so a sibling such as
    /// "/tmpdata" does not pass for "/tmp". A path equal to the root, with or without a trailing
    /// separator, is rejected. Blank input, or a path that GetFullPath throws on, also returns
    /// false.
    /// </summary>
    private static bool IsSafeTempPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;

        string fullPath;
        try { fullPath = Path.GetFullPath(path); }
        catch { return false; }

        var tempRoot = Path.GetFullPath(Path.GetTempPath());
        if (!tempRoot.EndsWith(Path.DirectorySeparatorChar)) tempRoot += Path.DirectorySeparatorChar;

        if (!fullPath.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase)) return false;
        // Refuse the temp root itself.
        if (string.Equals(fullPath.TrimEnd(Path.DirectorySeparatorChar), tempRoot.TrimEnd(Path.DirectorySeparatorChar),
                          StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    // ─── Bulk Replace ───────────────────────────────────────────────────────

    /// <summary>
    /// Switch to the bulk-replace view populated with the provided sounds.
    /// The user then assigns files per row and confirms the bulk replace.
    /// </summary>
    public void OpenBulkReplaceView(IList<SoundEntry> sounds)
    {
        // A null or empty selection does nothing; bulk replace also needs a loaded PCK, as tracked
        // by _isPckFile.
        if (sounds == null || sounds.Count == 0) return;
        if (!_isPckFile)
        {
            StatusText = "Bulk Replace: no PCK file loaded.";
            return;
        }

        // One row is built per selected sound, in selection order, and the whole list is handed to
        // BulkReplaceItems in one call.
        var rows = new List<BulkReplaceRow>(sounds.Count);
        foreach (var s in sounds) rows.Add(new BulkReplaceRow(s));
        BulkReplaceItems.Replace(rows);

        // The "bulkReplace" view stays active until CancelBulkReplace or ExecuteBulkReplaceAsync
        // sets ActiveView back to "browser".
        ActiveView = "bulkReplace";
        StatusText = $"Bulk Replace — assign a file for each of {sounds.Count} sound(s).";
    }

    /// <summary>
    /// Picks one audio file for a row and stores its local path on the row; a cancelled picker
    /// leaves the row's path as it was.
    /// </summary>
    [RelayCommand]
    private async Task BrowseBulkRowAsync(BulkReplaceRow? row)
    {
        if (row == null) return;
        var topLevel = GetTopLevel();
        if (topLevel == null) return;

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select audio for " + row.Sound.Name,
            AllowMultiple = false,
            FileTypeFilter = new[] {
                new FilePickerFileType("Audio Files") { Patterns = new[] { "*.wem", "*.wav", "*.mp3", "*.ogg", "*.flac" } },
                new FilePickerFileType("All Files") { Patterns = new[] { "*.*" } }
            }
        });

        if (files.Count == 0) return;
        row.FilePath = files[0].Path.LocalPath;
    }

    /// <summary>
    /// Sets the row's path to an empty string; a null row is ignored.
    /// </summary>
    [RelayCommand]
    private void ClearBulkRow(BulkReplaceRow? row)
    {
        if (row != null) row.FilePath = "";
    }

    [RelayCommand]
    private void CancelBulkReplace()
    {
        // Return to the grid unchanged.
        BulkReplaceItems.Replace((IList<BulkReplaceRow>?)null);
        ActiveView = "browser";
        StatusText = "Bulk Replace cancelled.";
    }

    /// <summary>
    /// Replaces each row that has an existing file, one at a time and in row order. For each one it
    /// resolves the target PCK, produces a WEM suited to that PCK, backs the PCK up on first use,
    /// injects the WEM by file id and records metadata. A failing row adds a message to errors and
    /// moves on, so one bad file does not stop the rest.
    /// </summary>
    [RelayCommand]
    private async Task ExecuteBulkReplaceAsync()
    {
        var pairs = new List<(SoundEntry Sound, string SourcePath)>();
        foreach (var row in BulkReplaceItems)
        {
            // Rows without a file, or whose file no longer exists, are dropped here and are not
            // counted as failures.
            if (row.HasFile && File.Exists(row.FilePath))
                pairs.Add((row.Sound, row.FilePath));
        }

        if (pairs.Count == 0)
        {
            StatusText = "Bulk Replace: no files assigned to any row.";
            return;
        }

        // Track target PCKs so each is backed up exactly once.
        var backedUpPcks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Holds only PCKs with at least one successful injection; it drives re-indexing, the
        // reload of the open file and the PCK count in the status text.
        var modifiedPcks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        IsLoading = true;
        int successCount = 0;
        int failCount = 0;
        var errors = new List<string>();
        int index = 0;
        int total = pairs.Count;

        try
        {
            foreach (var (sound, sourcePath) in pairs)
            {
                index++;
                // Checked again because a file can vanish between collection and processing; this
                // case is counted as a failure.
                if (!File.Exists(sourcePath))
                {
                    errors.Add($"{sound.Name}: source file missing");
                    failCount++;
                    continue;
                }

                // Resolve target PCK path (multi-file vs single-file).
                string? targetPckPath = IsMultiFileMode && !string.IsNullOrEmpty(sound.SourceFilePath)
                    ? sound.SourceFilePath
                    : CurrentFilePath;

                if (string.IsNullOrEmpty(targetPckPath) || !File.Exists(targetPckPath))
                {
                    errors.Add($"{sound.Name}: target PCK not found");
                    failCount++;
                    continue;
                }

                StatusText = $"Bulk Replace [{index}/{total}] — {sound.Name}…";

                // A PCK missing from the index falls back to the open file's info, which may be
                // null; the codec then falls back to the sound's own codec.
                PckFileInfo? targetPckInfo = null;
                if (!_indexedPckData.TryGetValue(targetPckPath, out targetPckInfo))
                    targetPckInfo = _currentPckInfo;

                var pckCodec = targetPckInfo?.DetectedCodec ?? sound.Codec;
                // A zero or negative sample rate on the sound defaults to 48000 Hz.
                int targetSr = sound.SampleRate > 0 ? sound.SampleRate : 48000;

                // Convert source to a target-compatible WEM.
                // - If source is a .wem and its codec family matches the target → inject directly.
                // - If source is .wem but codec family mismatches → decode+re-encode.
                // - Otherwise: decode if needed, then encode with target preset.
                string? newWemPath = null;
                string? tempDir = null;
                var ext = Path.GetExtension(sourcePath).ToLowerInvariant();

                try
                {
                    if (ext == ".wem")
                    {
                        var sourceCodec = DetectWemCodec(sourcePath);
                        var sourceFamily = NormalizeCodecFamily(sourceCodec);
                        var targetFamily = NormalizeCodecFamily(pckCodec);

                        // Re-encoding happens only when both codec families are known and differ;
                        // if either family is empty, the WEM is injected as it is.
                        if (!string.IsNullOrEmpty(targetFamily)
                            && !string.IsNullOrEmpty(sourceFamily)
                            && sourceFamily != targetFamily)
                        {
                            // Each row gets its own uniquely named temp folder, so the
                            // intermediate files of different rows never collide.
                            tempDir = Path.Combine(Path.GetTempPath(), $"SoundFactory_Bulk_{Guid.NewGuid():N}");
                            Directory.CreateDirectory(tempDir);
                            var wavPath = Path.Combine(tempDir, "reencode.wav");
                            // The source WEM is decoded as subsong 1; a null result or a missing
                            // WAV fails the row.
                            var decVgm = await _vgmStream.DecodeToWavAsync(sourcePath, 1, wavPath);
                            if (decVgm == null || !File.Exists(wavPath))
                            {
                                errors.Add($"{sound.Name}: failed to decode WEM for re-encode");
                                failCount++;
                                continue;
                            }

                            var conv = new WwiseConverterService();
                            // The preset follows the target PCK's codec, the sample rate follows
                            // the sound, and big-endian targets ask for PreferLegacyInstall.
                            var settings = new WwiseConversionSettings
                            {
                                Preset = WwiseConversionSettings.PresetForCodec(pckCodec),
                                SampleRate = targetSr,
                                PreferLegacyInstall = targetPckInfo?.IsBigEndian == true
                            };
                            var reencWem = Path.Combine(tempDir, "output.wem");
                            var convResult = await conv.ConvertToWemAsync(wavPath, reencWem, settings);
                            if (!convResult.Success || !File.Exists(reencWem))
                            {
                                errors.Add($"{sound.Name}: re-encode failed ({convResult.ErrorMessage ?? "unknown"})");
                                failCount++;
                                continue;
                            }
                            newWemPath = reencWem;
                        }
                        else
                        {
                            newWemPath = sourcePath;
                        }
                    }
                    else
                    {
                        tempDir = Path.Combine(Path.GetTempPath(), $"SoundFactory_Bulk_{Guid.NewGuid():N}");
                        Directory.CreateDirectory(tempDir);

                        string wavIn;
                        // A WAV source is encoded directly; any other format is first converted to
                        // convert.wav in the row's temp folder.
                        if (ext == ".wav")
                        {
                            wavIn = sourcePath;
                        }
                        else
                        {
                            wavIn = Path.Combine(tempDir, "convert.wav");
                            var converter = new AudioConverterService();
                            var (ok, err) = await converter.ConvertToWavWithErrorAsync(sourcePath, wavIn);
                            if (!ok || !File.Exists(wavIn))
                            {
                                errors.Add($"{sound.Name}: WAV conversion failed ({err ?? "unknown"})");
                                failCount++;
                                continue;
                            }
                        }

                        var conv = new WwiseConverterService();
                        var settings = new WwiseConversionSettings
                        {
                            Preset = WwiseConversionSettings.PresetForCodec(pckCodec),
                            SampleRate = targetSr,
                            PreferLegacyInstall = targetPckInfo?.IsBigEndian == true
                        };
                        var wemOut = Path.Combine(tempDir, "output.wem");
                        var convResult = await conv.ConvertToWemAsync(wavIn, wemOut, settings);
                        if (!convResult.Success || !File.Exists(wemOut))
                        {
                            errors.Add($"{sound.Name}: WEM encode failed ({convResult.ErrorMessage ?? "unknown"})");
                            failCount++;
                            continue;
                        }
                        newWemPath = wemOut;
                    }

                    // Big-endian target: convert RIFF → RIFX before injection.
                    if ((targetPckInfo?.IsBigEndian ?? false) && newWemPath != null)
                    {
                        try
                        {
                            var bytes = File.ReadAllBytes(newWemPath);
                            // Only a file starting with the ASCII tag RIFF is converted. The
                            // converter's result is used only when it is non-null and a different
                            // path, so a failed conversion keeps the RIFF file, and any exception
                            // here is ignored the same way.
                            if (bytes.Length >= 4 && bytes[0] == (byte)'R' && bytes[1] == (byte)'I' && bytes[2] == (byte)'F' && bytes[3] == (byte)'F')
                            {
                                // Reuses the row's temp folder when there is one, since a WEM
                                // passed through unchanged has none yet.
                                tempDir ??= Path.Combine(Path.GetTempPath(), $"SoundFactory_BulkRifx_{Guid.NewGuid():N}");
                                Directory.CreateDirectory(tempDir);
                                var rifxOut = Path.Combine(tempDir, Path.GetFileNameWithoutExtension(newWemPath) + "_rifx.wem");
                                var conv = WwisePckService.ConvertWemToRifx(newWemPath, rifxOut);
                                if (conv != null && conv != newWemPath) newWemPath = conv;
                            }
                        }
                        catch { }
                    }

                    // Backup once per target PCK.
                    if (backedUpPcks.Add(targetPckPath))
                        BackupPckIfNeeded(targetPckPath);

                    // Only the first row aimed at a PCK triggers a backup, because HashSet.Add
                    // returns false for a path already present. The same path is then given as
                    // both source and output, so the PCK is rewritten in place on a worker thread.
                    var injectResult = await Task.Run(() =>
                        WwisePckService.ReplaceWemByFileId(
                            targetPckPath,
                            sound.FileId,
                            newWemPath!,
                            targetPckPath));

                    if (!injectResult.Success)
                    {
                        errors.Add($"{sound.Name}: inject failed ({injectResult.Message})");
                        failCount++;
                        continue;
                    }

                    // Records the new and original sizes and the source file name for this file
                    // id, then marks the sound with the replacement's name for display.
                    SaveReplacementMetadata(
                        sound.FileId,
                        newWemPath!,
                        injectResult.NewSize,
                        injectResult.OriginalSize,
                        targetPckPath,
                        Path.GetFileName(sourcePath));

                    modifiedPcks.Add(targetPckPath);
                    sound.ReplacedSound = Path.GetFileName(sourcePath);
                    successCount++;
                }
                catch (Exception rowEx)
                {
                    errors.Add($"{sound.Name}: {rowEx.Message}");
                    failCount++;
                }
            }

            // Re-index any modified PCK once, and refresh caches + search index.
            foreach (var pck in modifiedPcks)
            {
                // Each modified PCK is parsed once after all rows rather than after every row. The
                // fresh info replaces the index entry, game cache and search index, and a failure
                // for one PCK is ignored so the others still refresh.
                try
                {
                    var fresh = WwisePckService.ParsePck(pck);
                    WwisePckService.ReadAllWemInfoFast(pck, fresh);
                    _indexedPckData[pck] = fresh;
                    _gameCache?.UpdatePck(pck, fresh);
                    RefreshSearchIndexForPck(pck, fresh);
                    if (IsMultiFileMode) ClearMultiFileCacheForPck(pck);
                }
                catch { /* best-effort */ }
            }

            // Drop any cached WAVs built from the pre-replace audio.
            ClearWavCache();

            // Single-file mode: reload the open file, as Replace Selected does, so its list,
            // playback and extraction see the new entries.
            if (!IsMultiFileMode && CurrentFilePath != null && modifiedPcks.Contains(CurrentFilePath))
            {
                // The loading flag is cleared before the reload, and finally clears it again after
                // LoadFileAsync returns.
                IsLoading = false;
                await LoadFileAsync(CurrentFilePath);
            }

            // Report successes and failures.
            if (failCount == 0)
                StatusText = $"✓ Bulk Replace: {successCount} sound(s) replaced across {modifiedPcks.Count} PCK(s).";
            else if (successCount == 0)
                StatusText = $"⚠ Bulk Replace failed for all {failCount} sound(s). See debug log.";
            else
                StatusText = $"Bulk Replace: {successCount} succeeded, {failCount} failed across {modifiedPcks.Count} PCK(s).";
            // Per-row errors go only to Debug output, which is emitted only in builds that define
            // DEBUG.
            foreach (var e in errors)
                System.Diagnostics.Debug.WriteLine($"[BulkReplace] {e}");
        }
        finally
        {
            // Whatever the outcome, BulkReplaceItems.Replace is passed null and the view returns
            // to the browser, so another run has to start again from OpenBulkReplaceView.
            IsLoading = false;
            BulkReplaceItems.Replace((IList<BulkReplaceRow>?)null);
            ActiveView = "browser";
        }
    }
}
