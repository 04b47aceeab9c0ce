/*
 * Wraps the PCK, soundbank, conversion, database and launch services behind one object whose
 * public methods return result objects rather than throw. Most public operations check their input
 * paths, call a static or instance service, and turn any exception into ApiResult.Fail with a
 * prefixed message. A CakeMusicConfig holds the tool and folder paths that every method reads. It
 * is either passed in or auto-detected from the application folder and PATH, and its working
 * directory is created on construction. Some methods chain others: InjectAudioAsync converts audio
 * and then calls ReplaceSlot, and ExportSlotMapping calls LoadPck and looks up names in the
 * database that LoadDatabaseAsync fills. The remaining types are plain result, option and status
 * carriers.
 */
using System.Diagnostics;
using SoundFactory.Services;

namespace SoundFactory;

/// <summary>
/// High-level API for AI/automation to create and manage Wwise custom music packs.
/// 
/// Usage:
///   var api = new CakeMusicApi(config);
///   api.LoadPck("music.pck");
///   api.ReplaceSlot("music.pck", 0, "boss_theme.wem");
/// </summary>
public class CakeMusicApi : ICakeMusicApi
{
    public CakeMusicConfig Config { get; }
    
    /// <summary>
    /// Held per instance, so GetSoundName and ExportSlotMapping only see names that
    /// LoadDatabaseAsync imported on this same object.
    /// </summary>
    private readonly SoundDatabaseService _dbService;
    private readonly MusicBankExtenderService _bankExtender;

    public CakeMusicApi(CakeMusicConfig? config = null)
    {
        // A null config runs AutoDetect, which always sets WorkingDirectory to a CakeAudio folder
        // under the temp path.
        Config = config ?? CakeMusicConfig.AutoDetect();
        _dbService = new SoundDatabaseService();
        _bankExtender = new MusicBankExtenderService();
        
        // Only a supplied config can leave WorkingDirectory unset. When it is null, later methods
        // fall back to the temp path, but an empty string is passed on as is.
        if (!string.IsNullOrEmpty(Config.WorkingDirectory))
            Directory.CreateDirectory(Config.WorkingDirectory);
    }
    
    #region Audio Tool Checks
    
    /// <summary>Check if required audio tools are available</summary>
    public ToolAvailability CheckTools()
    {
        // Each tool flag is set only when a path is configured and that file exists. The three
        // checks are independent, so any combination can come back.
        var result = new ToolAvailability();
        
        // vgmstream
        if (!string.IsNullOrEmpty(Config.VgmStreamPath) && File.Exists(Config.VgmStreamPath))
        {
            result.VgmStream = true;
            result.VgmStreamPath = Config.VgmStreamPath;
            
            // Get version
            try
            {
                // The version query is best-effort: if it throws, VgmStreamVersion stays null
                // while VgmStream remains true.
                var psi = new ProcessStartInfo(Config.VgmStreamPath, "--version")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // Process.Start can return null when no new process is started, and then no
                // version is recorded.
                using var proc = Process.Start(psi);
                if (proc != null)
                {
                    // Standard output is read to the end before standard error, then the process
                    // gets up to 3 seconds to exit. The version is the first line of the trimmed
                    // combined text, so two lines of output yield only the first.
                    var stdout = proc.StandardOutput.ReadToEnd() + proc.StandardError.ReadToEnd();
                    proc.WaitForExit(3000);
                    result.VgmStreamVersion = stdout.Trim().Split('\n').FirstOrDefault()?.Trim();
                }
            }
            catch { /* Version check failed, not critical */ }
        }
        
        // ffmpeg
        if (!string.IsNullOrEmpty(Config.FfmpegPath) && File.Exists(Config.FfmpegPath))
        {
            result.Ffmpeg = true;
            result.FfmpegPath = Config.FfmpegPath;
        }
        
        // Wwise CLI
        if (!string.IsNullOrEmpty(Config.WwiseCliPath) && File.Exists(Config.WwiseCliPath))
        {
            result.WwiseCli = true;
            result.WwiseCliPath = Config.WwiseCliPath;
        }
        
        return result;
    }
    
    #endregion

    #region PCK Operations
    
    /// <summary>Load a PCK and return info about its contents</summary>
    public ApiResult<PckInfo> LoadPck(string pckPath)
    {
        try
        {
            // Checked first, so a missing file gives this message instead of an exception text
            // from parsing.
            if (!File.Exists(pckPath))
                return ApiResult<PckInfo>.Fail($"File not found: {pckPath}");
            
            var info = WwisePckService.ParsePck(pckPath);
            var result = new PckInfo
            {
                FilePath = pckPath,
                FileName = Path.GetFileName(pckPath),
                EntryCount = info.EmbeddedFiles.Count,
                FileSize = new FileInfo(pckPath).Length,
                IsCustomMusic = IsCustomMusicPck(info),
                Slots = new List<SlotInfo>()
            };
            
            // A slot's Index is its position in EmbeddedFiles, which is the value to pass as
            // slotIndex to the other methods of this class.
            for (int i = 0; i < info.EmbeddedFiles.Count; i++)
            {
                var ef = info.EmbeddedFiles[i];
                // IsPlaceholder comes from size alone: an entry of 1,999 bytes counts as a
                // placeholder and one of 2,000 does not. The content is not inspected.
                var slot = new SlotInfo
                {
                    Index = i,
                    FileId = ef.FileId,
                    IndexId = CustomMusicPckService.FileIdToMusicId(ef.FileId),
                    Size = ef.Size,
                    SlotSize = ef.SlotSize,
                    IsPlaceholder = ef.Size < 2000
                };
                result.Slots.Add(slot);
            }
            
            return ApiResult<PckInfo>.Ok(result, $"Loaded {result.EntryCount} entries from {result.FileName}");
        }
        catch (Exception ex)
        {
            // Any exception from parsing or file access becomes a failed result that carries the
            // exception message.
            return ApiResult<PckInfo>.Fail($"Failed to load PCK: {ex.Message}");
        }
    }
    
    /// <summary>Replace a slot's WEM in the loaded PCK</summary>
    public ApiResult ReplaceSlot(string pckPath, int slotIndex, string wemPath, string? outputPath = null)
    {
        try
        {
            if (!File.Exists(pckPath))
                return ApiResult.Fail($"PCK not found: {pckPath}");
            if (!File.Exists(wemPath))
                return ApiResult.Fail($"WEM not found: {wemPath}");
            
            // outputPath is passed through unchanged, so when it is null,
            // WwisePckService.ReplaceWem decides where the result goes.
            var replaceResult = WwisePckService.ReplaceWem(pckPath, slotIndex, wemPath, outputPath);
            
            // N0 adds group separators, so 1234567 is shown as 1,234,567 under an English culture.
            if (replaceResult.Success)
                return ApiResult.Ok($"Replaced slot {slotIndex} ({replaceResult.NewSize:N0} bytes)");
            else
                return ApiResult.Fail(replaceResult.Message);
        }
        catch (Exception ex)
        {
            return ApiResult.Fail($"Replace failed: {ex.Message}");
        }
    }
    
    /// <summary>Add new slots to a PCK (requires placeholder WEMs)</summary>
    public ApiResult<int> AddSlots(string pckPath, int count, string outputPath)
    {
        try
        {
            if (!File.Exists(pckPath))
                return ApiResult<int>.Fail($"PCK not found: {pckPath}");
            
            // Create placeholder WEMs
            var placeholders = new List<string>();
            // Placeholders go in a new_slots subfolder of the working directory, or of the temp
            // path when WorkingDirectory is null.
            var tempDir = Path.Combine(Config.WorkingDirectory ?? Path.GetTempPath(), "new_slots");
            Directory.CreateDirectory(tempDir);
            
            var placeholderPath = Path.Combine(tempDir, "placeholder.wem");
            // An existing placeholder.wem is reused without being rewritten, so whatever file
            // already sits at that path is what gets added.
            if (!File.Exists(placeholderPath))
            {
                // Create minimal silent WEM placeholder
                CreateSilentWemPlaceholder(placeholderPath);
            }
            
            // The same path is listed count times, so every new slot gets identical content. A
            // count of zero or less leaves the list empty.
            for (int i = 0; i < count; i++)
                placeholders.Add(placeholderPath);
            
            // The last argument is passed as null. The returned NewCount, the slot total after
            // adding, becomes the result data.
            var addResult = WwisePckService.AddNewSlots(pckPath, placeholders, outputPath, null);
            
            if (addResult.Success)
                return ApiResult<int>.Ok(addResult.NewCount, $"Added {count} slots. Total: {addResult.NewCount}");
            else
                return ApiResult<int>.Fail(addResult.Message);
        }
        catch (Exception ex)
        {
            return ApiResult<int>.Fail($"Add slots failed: {ex.Message}");
        }
    }
    
    /// <summary>Extract a single WEM from PCK</summary>
    public ApiResult<string> ExtractWem(string pckPath, int slotIndex, string? outputDir = null)
    {
        try
        {
            // The output folder is chosen in order: the outputDir argument, then WorkingDirectory,
            // then the system temp path.
            var dir = outputDir ?? Config.WorkingDirectory ?? Path.GetTempPath();
            var path = WwisePckService.ExtractWem(pckPath, slotIndex, dir);
            return ApiResult<string>.Ok(path, $"Extracted to {path}");
        }
        catch (Exception ex)
        {
            return ApiResult<string>.Fail($"Extract failed: {ex.Message}");
        }
    }
    
    /// <summary>Extract all WEMs from PCK</summary>
    public async Task<ApiResult<List<string>>> ExtractAllAsync(string pckPath, string outputDir, IProgress<int>? progress = null)
    {
        try
        {
            // Progress reports go straight to the service; this method adds none of its own.
            var files = await WwisePckService.ExtractAllAsync(pckPath, outputDir, progress);
            return ApiResult<List<string>>.Ok(files, $"Extracted {files.Count} files");
        }
        catch (Exception ex)
        {
            return ApiResult<List<string>>.Fail($"Batch extract failed: {ex.Message}");
        }
    }
    
    /// <summary>Get the free slot space available in a PCK (0 on error)</summary>
    public int GetAvailableSlotSpace(string pckPath)
    {
        try
        {
            // Every exception maps to 0, so a caller cannot tell an unreadable PCK apart from one
            // with no free space.
            return WwisePckService.GetAvailableSlotSpace(pckPath);
        }
        catch
        {
            return 0;
        }
    }
    
    #endregion

    #region Music Pack Creation
    
    /// <summary>Create a complete music pack with WEMs, binary sections, and HIRC</summary>
    public ApiResult<MusicPackResult> CreateMusicPack(CreatePackOptions options)
    {
        try
        {
            // The options are unpacked into positional arguments. The returned Success flag picks
            // Ok or Fail, with a generic message when the service supplies none.
            var result = WwiseSoundBankService.CreateMusicPack(
                options.WemFiles,
                options.OutputDirectory,
                options.PackName,
                options.BaseIndexId,
                options.TotalSlots);
            
            return result.Success
                ? ApiResult<MusicPackResult>.Ok(result, $"Created pack: {result.SlotCount} slots")
                : ApiResult<MusicPackResult>.Fail(result.Message ?? "Pack creation failed");
        }
        catch (Exception ex)
        {
            return ApiResult<MusicPackResult>.Fail($"Pack creation failed: {ex.Message}");
        }
    }
    
    /// <summary>Extend an existing music.pck with additional slots</summary>
    public ApiResult ExtendSoundBank(string musicPckPath, int additionalSlots)
    {
        try
        {
            if (!File.Exists(musicPckPath))
                return ApiResult.Fail($"music.pck not found: {musicPckPath}");
            
            // ExtendMusicPck reports failure through its return value plus an out error text, and
            // a null error falls back to a generic message.
            var success = _bankExtender.ExtendMusicPck(
                musicPckPath, additionalSlots, out var error);
            return success
                ? ApiResult.Ok($"Extended soundbank by {additionalSlots} slots")
                : ApiResult.Fail(error ?? "Extension failed");
        }
        catch (Exception ex)
        {
            return ApiResult.Fail($"Extend failed: {ex.Message}");
        }
    }
    
    /// <summary>Parse a soundbank to extract HIRC structure</summary>
    public ApiResult<SoundBankInfo> ParseSoundBank(string musicPckPath)
    {
        try
        {
            // Unlike the PCK methods, there is no existence check first; any exception is reported
            // with a Parse failed prefix.
            var info = WwiseSoundBankService.ParseSoundBank(musicPckPath);
            return ApiResult<SoundBankInfo>.Ok(info, "OK");
        }
        catch (Exception ex)
        {
            return ApiResult<SoundBankInfo>.Fail($"Parse failed: {ex.Message}");
        }
    }
    
    #endregion

    #region ID Conversion Utilities
    
    /// <summary>Convert FileID to IndexID (for dialogue/music event triggers)</summary>
    public int GetIndexId(uint fileId)
    {
        // The ID helpers pass straight through to CustomMusicPckService, so the mapping rules live
        // there.
        return CustomMusicPckService.FileIdToMusicId(fileId);
    }
    
    /// <summary>Convert IndexID to FileID</summary>
    public uint GetFileId(int indexId)
    {
        return CustomMusicPckService.MusicIdToFileId(indexId);
    }
    
    /// <summary>Get PCK slot index from IndexID</summary>
    public int GetSlotIndex(int indexId)
    {
        return CustomMusicPckService.MusicIdToPckIndex(indexId);
    }
    
    /// <summary>Get IndexID from slot index</summary>
    public int GetIndexIdFromSlot(int slotIndex)
    {
        // Plain addition, so slot numbers are not range-checked; slot 12 maps to 12 plus
        // MUSIC_ID_OFFSET.
        return slotIndex + CustomMusicPckService.MUSIC_ID_OFFSET; // Convention: slot 0 = ID 3000
    }
    
    /// <summary>Compute Wwise FNV-1 hash for an event name</summary>
    public uint ComputeWwiseHash(string name)
    {
        return WwiseSoundBankService.FnvHash(name);
    }
    
    #endregion

    #region Audio Conversion
    
    /// <summary>Convert any audio file to Wwise WEM format</summary>
    public async Task<ApiResult<string>> ConvertToWemAsync(string inputPath, WemEncodeOptions? options = null)
    {
        try
        {
            if (!File.Exists(inputPath))
                return ApiResult<string>.Fail($"Input file not found: {inputPath}");
            
            // A null options object means the defaults, including a 48000 Hz sample rate.
            options ??= new WemEncodeOptions();
            // Converted output goes to WorkingDirectory, or to the temp path when that is null.
            var outputDir = Config.WorkingDirectory ?? Path.GetTempPath();
            
            // Use Wwise CLI if available
            if (!string.IsNullOrEmpty(Config.WwiseCliPath) && File.Exists(Config.WwiseCliPath))
            {
                // Whenever the Wwise CLI file exists it is used, even for input that is already
                // .wem.
                var settings = new WemConversionSettings
                {
                    SampleRate = options.SampleRate,
                };
                var result = await WwiseUtilities.ConvertWavToWemAsync(inputPath, outputDir, Config.WwiseCliPath, settings);
                
                // Success also requires a non-empty OutputPath, which becomes the result data.
                if (result.Success && !string.IsNullOrEmpty(result.OutputPath))
                    return ApiResult<string>.Ok(result.OutputPath);
                else
                    return ApiResult<string>.Fail(result.ErrorMessage ?? "WEM conversion failed");
            }
            
            // Fallback: direct copy if already WEM
            if (Path.GetExtension(inputPath).Equals(".wem", StringComparison.OrdinalIgnoreCase))
                return ApiResult<string>.Ok(inputPath, "File is already WEM format");
            
            // Reached only when no Wwise CLI file exists and the input is not .wem. A .wem input
            // is returned just above as its own path, and no file is written.
            return ApiResult<string>.Fail("No WEM encoder available. Install Wwise CLI or provide a .wem file directly.");
        }
        catch (Exception ex)
        {
            return ApiResult<string>.Fail($"Conversion failed: {ex.Message}");
        }
    }
    
    /// <summary>Decode a WEM to WAV for preview/editing</summary>
    public async Task<ApiResult<string>> DecodeWemAsync(string wemPath, string? outputPath = null)
    {
        try
        {
            if (!File.Exists(wemPath))
                return ApiResult<string>.Fail($"WEM not found: {wemPath}");
            
            // Only emptiness is checked. A configured path that does not exist makes Process.Start
            // throw, which the catch below turns into a failure.
            if (string.IsNullOrEmpty(Config.VgmStreamPath))
                return ApiResult<string>.Fail("vgmstream not configured");
            
            // By default the WAV goes beside the WEM with the extension swapped, so
            // music/track.wem becomes music/track.wav.
            var outPath = outputPath ?? Path.ChangeExtension(wemPath, ".wav");
            
            var psi = new ProcessStartInfo(Config.VgmStreamPath)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // ArgumentList passes each path as its own argument, so paths with spaces need no
            // manual quoting.
            psi.ArgumentList.Add("-o");
            psi.ArgumentList.Add(outPath);
            psi.ArgumentList.Add(wemPath);
            
            using var proc = Process.Start(psi);
            if (proc == null) return ApiResult<string>.Fail("Failed to start vgmstream");
            
            await proc.WaitForExitAsync();
            
            // Success needs both exit code 0 and the output file on disk. Otherwise vgmstream's
            // standard error text becomes the failure message.
            if (proc.ExitCode == 0 && File.Exists(outPath))
                return ApiResult<string>.Ok(outPath);
            
            var error = await proc.StandardError.ReadToEndAsync();
            return ApiResult<string>.Fail($"vgmstream error: {error}");
        }
        catch (Exception ex)
        {
            return ApiResult<string>.Fail($"Decode failed: {ex.Message}");
        }
    }
    
    /// <summary>Prepare and inject audio into a PCK slot (full pipeline: convert + replace)</summary>
    public async Task<ApiResult> InjectAudioAsync(
        string pckPath,
        int slotIndex,
        string audioPath,
        WemEncodeOptions? options = null)
    {
        try
        {
            // Step 1: Convert to WEM
            var wemPath = audioPath;
            // Files already ending in .wem, compared without case, skip conversion, so the Wwise
            // CLI is never run for them here.
            if (!Path.GetExtension(audioPath).Equals(".wem", StringComparison.OrdinalIgnoreCase))
            {
                var convResult = await ConvertToWemAsync(audioPath, options);
                if (!convResult.Success)
                    return ApiResult.Fail($"Audio conversion failed: {convResult.Error}");
                // Data is non-null here because every successful return in ConvertToWemAsync
                // carries a path.
                wemPath = convResult.Data!;
            }
            
            // Step 2: Replace in PCK
            return ReplaceSlot(pckPath, slotIndex, wemPath);
        }
        catch (Exception ex)
        {
            return ApiResult.Fail($"Inject failed: {ex.Message}");
        }
    }
    
    #endregion

    #region Recordings Database
    
    /// <summary>Load a recordings database (JSON files with game audio metadata)</summary>
    public async Task<ApiResult<int>> LoadDatabaseAsync(string? databasePath = null)
    {
        try
        {
            // An explicit databasePath overrides the configured one. If the chosen value is null
            // or empty, the method fails before calling the service.
            var path = databasePath ?? Config.DatabasePath;
            if (string.IsNullOrEmpty(path))
                return ApiResult<int>.Fail("No database path configured");
            
            // The two trailing arguments are passed as null, and the returned count is reported as
            // the number of loaded entries.
            var count = await _dbService.ImportFolderAsync(path, null, null);
            
            return ApiResult<int>.Ok(count, $"Loaded {count} sound entries from database");
        }
        catch (Exception ex)
        {
            return ApiResult<int>.Fail($"Database load failed: {ex.Message}");
        }
    }
    
    /// <summary>Look up a sound by its Wwise FileID</summary>
    public string? GetSoundName(uint fileId)
    {
        // Answers only from what LoadDatabaseAsync imported into this instance's service.
        return _dbService.GetName(fileId);
    }
    
    #endregion

    #region Export & Documentation
    
    /// <summary>Export slot mapping to a file (for documentation)</summary>
    public ApiResult ExportSlotMapping(string pckPath, string outputPath)
    {
        try
        {
            // Reuses LoadPck, so a missing or unparsable file fails with LoadPck's own message.
            var loadResult = LoadPck(pckPath);
            if (!loadResult.Success || loadResult.Data == null)
                return ApiResult.Fail(loadResult.Error ?? "Failed to load PCK");
            
            var lines = new System.Text.StringBuilder();
            lines.AppendLine($"# Slot Mapping: {loadResult.Data.FileName}");
            // The timestamp uses local time.
            lines.AppendLine($"# Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            lines.AppendLine($"# Total Slots: {loadResult.Data.EntryCount}");
            lines.AppendLine();
            lines.AppendLine("Slot\tFileID\tIndexID\tSize\tPlaceholder");
            
            // Rows are tab-separated in slot order. A sixth field holds the database name, left
            // blank when GetSoundName returns null.
            foreach (var slot in loadResult.Data.Slots)
            {
                var name = GetSoundName(slot.FileId);
                lines.AppendLine($"{slot.Index}\t{slot.FileId}\t{slot.IndexId}\t{slot.Size}\t{slot.IsPlaceholder}\t{name ?? ""}");
            }
            
            // WriteAllText replaces any file already at outputPath.
            File.WriteAllText(outputPath, lines.ToString());
            return ApiResult.Ok($"Exported mapping to {outputPath}");
        }
        catch (Exception ex)
        {
            return ApiResult.Fail($"Export failed: {ex.Message}");
        }
    }
    
    #endregion

    #region UI Launch
    
    /// <summary>Launch the SoundFactory UI with a specific PCK loaded</summary>
    public ApiResult LaunchEditor(string? pckPath = null, int? selectedSlot = null)
    {
        try
        {
            // When the running process is not SoundFactory itself, such as when this API is hosted
            // by another program, the executable is looked for beside this assembly, with the .exe
            // name only on Windows.
            var exePath = Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(exePath) || Path.GetFileNameWithoutExtension(exePath) != "SoundFactory")
            {
                exePath = Path.Combine(
                    Path.GetDirectoryName(typeof(CakeMusicApi).Assembly.Location) ?? "",
                    OperatingSystem.IsWindows() ? "SoundFactory.exe" : "SoundFactory");
            }
            
            if (!File.Exists(exePath))
                return ApiResult.Fail("SoundFactory.exe not found");
            
            var args = new List<string>();
            // The arguments become one space-joined string, so the PCK path is wrapped in quotes
            // to keep spaces intact, for example --open "my packs/music.pck" --slot 3.
            if (!string.IsNullOrEmpty(pckPath))
            {
                args.Add("--open");
                args.Add($"\"{pckPath}\"");
            }
            if (selectedSlot.HasValue)
            {
                args.Add("--slot");
                args.Add(selectedSlot.Value.ToString());
            }
            
            // The process is started through the shell and not waited on, so success means only
            // that it launched.
            Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = string.Join(" ", args),
                UseShellExecute = true
            });
            
            return ApiResult.Ok("Editor launched");
        }
        catch (Exception ex)
        {
            return ApiResult.Fail($"Launch failed: {ex.Message}");
        }
    }
    
    #endregion

    #region Private Helpers
    
    private static bool IsCustomMusicPck(PckFileInfo info)
    {
        // An empty PCK is never treated as custom music. Otherwise only the first entry's FileID
        // decides, and later entries are not checked.
        if (info.EmbeddedFiles.Count == 0) return false;
        
        // Check if first file ID is in the custom music range (1080000000-1080099999)
        var firstId = info.EmbeddedFiles[0].FileId;
        // The lower bound is inclusive and the upper bound exclusive, so a first FileID of exactly
        // 1080100000 fails the test.
        return firstId >= CustomMusicPckService.FILEID_BASE && firstId < 1080100000;
    }

    /// <summary>
    /// Builds the whole file in memory and writes it in one call, so an exception while building
    /// writes nothing.
    /// </summary>
    private static void CreateSilentWemPlaceholder(string outputPath)
    {
        // Minimal RIFF/WAVE with silence (raw PCM, 48kHz 16-bit mono)
        using var ms = new MemoryStream();
        using var writer = new BinaryWriter(ms);
        
        // RIFF header
        writer.Write(new byte[] { 0x52, 0x49, 0x46, 0x46 });
        // The total size is unknown until every chunk is written, so zero goes in now and is
        // patched at the end.
        writer.Write(0); // Placeholder
        writer.Write(new byte[] { 0x57, 0x41, 0x56, 0x45 });
        writer.Write(new byte[] { 0x66, 0x6D, 0x74, 0x20 });
        // This is the length of the fmt body that follows: 2+2+4+4+2+2 = 16 bytes.
        writer.Write(16);
        writer.Write((short)1); // PCM
        writer.Write((short)1); // Mono
        writer.Write(48000); // Sample rate
        // Byte rate = 48000 samples × 1 channel × 2 bytes = 96000, and block align = 1 channel × 2
        // bytes = 2.
        writer.Write(96000); // Byte rate
        writer.Write((short)2); // Block align
        writer.Write((short)16); // Bits per sample
        // Data chunk
        writer.Write(new byte[] { 0x64, 0x61, 0x74, 0x61 });
        // All-zero 16-bit samples are silence. 1800 bytes is 900 samples, and 900 / 48000 is about
        // 18.75 ms.
        var silence = new byte[1800]; // ~18ms silence
        writer.Write(silence.Length);
        writer.Write(silence);
        
        // Fix RIFF size
        int pos = (int)ms.Position;
        // The stream ends at 1844 bytes: 12 header, 24 fmt, 8 data header and 1800 sample bytes.
        // The size field excludes the first 8 bytes, so 1836 is written at offset 4.
        ms.Position = 4;
        writer.Write(pos - 8);
        
        File.WriteAllBytes(outputPath, ms.ToArray());
    }
    
    #endregion
}

/// <summary>Configuration for CakeMusicApi</summary>
public class CakeMusicConfig
{
    /// <summary>Path to vgmstream-cli executable</summary>
    public string? VgmStreamPath { get; set; }
    
    /// <summary>Path to ffmpeg executable</summary>
    public string? FfmpegPath { get; set; }
    
    /// <summary>Path to Wwise CLI</summary>
    public string? WwiseCliPath { get; set; }
    
    /// <summary>Working directory for temp files</summary>
    public string? WorkingDirectory { get; set; }
    
    /// <summary>Default recordings database path</summary>
    public string? DatabasePath { get; set; }
    
    /// <summary>Auto-detect tools from application directory</summary>
    public static CakeMusicConfig AutoDetect()
    {
        // Only the working folder is set up front; each tool path stays null unless its file is
        // found below.
        var config = new CakeMusicConfig
        {
            WorkingDirectory = Path.Combine(Path.GetTempPath(), "CakeAudio")
        };
        
        var appDir = Path.GetDirectoryName(typeof(CakeMusicConfig).Assembly.Location) ?? "";
        
        // Look for vgmstream
        var vgmPath = Path.Combine(appDir, "vgmstream", "vgmstream-cli.exe");
        // vgmstream is looked for only as vgmstream-cli.exe in a vgmstream subfolder of the app
        // directory, and PATH is not searched for it.
        if (File.Exists(vgmPath))
            config.VgmStreamPath = vgmPath;
        
        // Look for ffmpeg in app dir
        var ffmpegPath = Path.Combine(appDir, "externals", "ffmpeg.exe");
        if (File.Exists(ffmpegPath))
            config.FfmpegPath = ffmpegPath;
        else
        {
            // Check PATH
            var pathDirs = Environment.GetEnvironmentVariable("PATH")?.Split(Path.PathSeparator) ?? Array.Empty<string>();
            
            // PATH entries are tried in order and the first directory holding ffmpeg wins, using
            // the .exe name only on Windows.
            foreach (var dir in pathDirs)
            {
                var candidate = Path.Combine(dir, OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg");
                if (File.Exists(candidate))
                {
                    config.FfmpegPath = candidate;
                    break;
                }
            }
        }
        
        // Look for Wwise
        var installations = WwiseUtilities.FindWwiseInstallations();
        // Only the first installation found is tried; if it has no CLI, the others are not
        // checked.
        if (installations.Count > 0)
        {
            var cli = WwiseUtilities.FindWwiseCli(installations[0].Path);
            if (cli != null)
                config.WwiseCliPath = cli;
        }
        
        // Check for recordings database
        var dataDb = Path.Combine(appDir, "Data");
        // A Data folder beside the assembly becomes the default path for LoadDatabaseAsync.
        if (Directory.Exists(dataDb))
            config.DatabasePath = dataDb;
        
        return config;
    }
}

// ── Result Types ──

/// <summary>Generic API result</summary>
public class ApiResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public string? Error { get; set; }
    
    public static ApiResult Ok(string message = "OK") => new() { Success = true, Message = message };
    /// <summary>
    /// Fail copies the error into Message as well, so callers that read only Message still see the
    /// reason.
    /// </summary>
    public static ApiResult Fail(string error) => new() { Success = false, Error = error, Message = error };
}

/// <summary>Generic API result with data</summary>
public class ApiResult<T> : ApiResult
{
    public T? Data { get; set; }
    
    /// <summary>
    /// new hides the base factories so ApiResult&lt;T&gt;.Ok and Fail return the typed result. Fail
    /// leaves Data at its default.
    /// </summary>
    public static new ApiResult<T> Ok(T data, string message = "OK") => new() { Success = true, Data = data, Message = message };
    public static new ApiResult<T> Fail(string error) => new() { Success = false, Error = error, Message = error };
}

/// <summary>Info about a loaded PCK</summary>
public class PckInfo
{
    public string FilePath { get; set; } = "";
    public string FileName { get; set; } = "";
    public int EntryCount { get; set; }
    public long FileSize { get; set; }
    public bool IsCustomMusic { get; set; }
    public List<SlotInfo> Slots { get; set; } = new();
}

/// <summary>Info about a single PCK slot</summary>
public class SlotInfo
{
    public int Index { get; set; }
    public uint FileId { get; set; }
    /// <summary>
    /// Filled by LoadPck through CustomMusicPckService.FileIdToMusicId.
    /// </summary>
    public int IndexId { get; set; }
    public uint Size { get; set; }
    public uint SlotSize { get; set; }
    public bool IsPlaceholder { get; set; }
    public string? ReplacedWith { get; set; }
}

/// <summary>Options for creating a new music pack</summary>
public class CreatePackOptions
{
    /// <summary>WEM files to include</summary>
    public List<string> WemFiles { get; set; } = new();
    
    /// <summary>Output directory for the pack</summary>
    public string OutputDirectory { get; set; } = "";
    
    /// <summary>Name for the pack</summary>
    public string PackName { get; set; } = "Custom_Music";
    
    /// <summary>Base IndexID</summary>
    public int BaseIndexId { get; set; }
    
    /// <summary>Total number of slots to reserve (can be larger than WemFiles.Count)</summary>
    public int TotalSlots { get; set; } = 1500;
    
    /// <summary>Placeholder WEM for unused slots</summary>
    public string? PlaceholderWemPath { get; set; }
}

/// <summary>Options for WEM encoding</summary>
public class WemEncodeOptions
{
    /// <summary>Target sample rate (default 48000)</summary>
    public int SampleRate { get; set; } = 48000;
    
    /// <summary>Loop the audio</summary>
    public bool Loop { get; set; }
    
    /// <summary>Vorbis quality (-q value, default 4)</summary>
    public string Quality { get; set; } = "4";
}

/// <summary>Tool availability status</summary>
public class ToolAvailability
{
    public bool VgmStream { get; set; }
    public string? VgmStreamPath { get; set; }
    public string? VgmStreamVersion { get; set; }
    
    public bool Ffmpeg { get; set; }
    public string? FfmpegPath { get; set; }
    
    public bool WwiseCli { get; set; }
    public string? WwiseCliPath { get; set; }
    public string? WwiseVersion { get; set; }
    
    /// <summary>True if basic decoding is available (vgmstream)</summary>
    public bool HasDecoder => VgmStream;
    
    /// <summary>True if encoding is available (Wwise CLI or ffmpeg)</summary>
    public bool HasEncoder => WwiseCli || Ffmpeg;
    
    /// <summary>True if full pipeline is available</summary>
    public bool HasFullPipeline => HasDecoder && HasEncoder;
}
