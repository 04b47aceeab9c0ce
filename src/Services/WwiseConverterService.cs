using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace SoundFactory.Services
{
    /// <summary>
    /// Service for converting audio files to WEM format using WwiseConsole
    /// </summary>
    public class WwiseConverterService
    {
        private string? _wwiseConsolePath;
        private string? _projectPath;
        private readonly string _workDir;
        private List<WwiseInstallation>? _knownInstalls;
        private static readonly SemaphoreSlim _legacyEncodeLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Detects whether the current process is running under Wine.
        /// Used to decide whether Z: drive access makes sense.
        /// </summary>
        private static bool IsRunningUnderWine()
        {
            // The Wine environment variables are checked first. A reachable Z:\home is the last
            // test.
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WINELOADERNOEXEC")))
                return true;
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WINEPREFIX")))
                return true;
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WINE")))
                return true;
            // On Wine, Z: maps to the host root. Check if /home is accessible
            // as an indicator that we're on a Wine-hosted Linux system.
            if (Directory.Exists(@"Z:\home"))
                return true;
            return false;
        }

        /// <summary>
        /// The file's existence is checked on every read, so a deleted exe makes this false without
        /// running detection again.
        /// </summary>
        public bool IsAvailable => !string.IsNullOrEmpty(_wwiseConsolePath) && File.Exists(_wwiseConsolePath);
        public string? WwiseConsolePath => _wwiseConsolePath;

        /// <summary>
        /// True when the preset uses our managed Opus encoder, which needs
        /// neither WwiseConsole.exe nor the GenerateSoundbank authoring plugin.
        /// </summary>
        public static bool IsOpusPreset(WwiseConversionPreset preset)
            => preset == WwiseConversionPreset.OpusHigh
            || preset == WwiseConversionPreset.OpusMedium
            || preset == WwiseConversionPreset.OpusLow;

        /// <summary>
        /// True when the given codec can be encoded with no Wwise at all.
        /// Drives the Import page's "you don't need WwiseConsole" messaging.
        /// </summary>
        public static bool CanEncodeCodecWithoutWwise(string? codec)
            => !string.IsNullOrEmpty(codec) && IsOpusPreset(WwiseConversionSettings.PresetForCodec(codec));

        /// <summary>
        /// Wwise version detected from the install path (e.g. "2024.1.5"). Null if unknown.
        /// </summary>
        public string? WwiseVersion { get; private set; }

        public WwiseConverterService()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            _workDir = Path.Combine(appData, "SoundFactory", "WwiseConvert");
            // The work folder is created before any conversion, because temporary WAVs and
            // projects are written into it.
            Directory.CreateDirectory(_workDir);
            // Detection runs synchronously in the constructor and can walk several drives and home
            // folders.
            DetectWwise();
        }

        #region Wwise Detection

        /// <summary>
        /// Detects Wwise installation using settings, environment, and comprehensive scanning.
        /// On Linux, scans the Wine prefixes for Audiokinetic directories.
        /// </summary>
        public void DetectWwise()
        {
            // 1. Check user settings first
            var settings = AppSettingsService.Current;
            // The precedence is the user setting, then WWISEROOT, then the disk scan. Each stage
            // returns as soon as one folder yields a WwiseConsole.exe, so a working setting is
            // never replaced by a scan result.
            if (!string.IsNullOrEmpty(settings.WwiseRootPath))
            {
                // A file path is handed to SetWwisePath, which accepts it only when the name ends
                // in WwiseConsole.exe.
                if (File.Exists(settings.WwiseRootPath))
                {
                    // User pointed directly to WwiseConsole.exe
                    SetWwisePath(settings.WwiseRootPath);
                    return;
                }
                if (Directory.Exists(settings.WwiseRootPath))
                {
                    if (ScanWwiseFolder(settings.WwiseRootPath)) return;
                }
            }

            // 2. Check environment variable
            var wwiseEnv = Environment.GetEnvironmentVariable("WWISEROOT");
            if (!string.IsNullOrEmpty(wwiseEnv) && Directory.Exists(wwiseEnv))
            {
                if (ScanWwiseFolder(wwiseEnv)) return;
            }

            // 3. Scan common installation paths
            var installPaths = new List<string>();

            // On Windows the scan covers C:, D: and both Program Files folders. Under Wine it also
            // adds every home folder reached through Z:.
            if (OperatingSystem.IsWindows())
            {
                // Standard Windows paths
                installPaths.Add(@"C:\");
                installPaths.Add(@"D:\");
                installPaths.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
                installPaths.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));

                // Under Wine on Linux: scan Z: drive for all Wine prefixes
                // Z: maps to the host filesystem root on Wine
                if (IsRunningUnderWine())
                {
                    try
                    {
                        // Each home folder is added twice: once as its default Wine drive_c and
                        // once as itself. The home itself is searched only at its top level and in
                        // its Program Files folders, not recursively.
                        if (Directory.Exists(@"Z:\home"))
                        {
                            foreach (var homeDir in Directory.GetDirectories(@"Z:\home"))
                            {
                                // Typical Wine prefixes inside home directories
                                installPaths.Add(Path.Combine(homeDir, ".wine", "drive_c"));
                                installPaths.Add(homeDir); // scan whole home for any drive_c
                            }
                        }
                    }
                    catch { }
                }
            }
            else
            {
                // Native Linux: scan known Wine prefix locations
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (!string.IsNullOrEmpty(home))
                {
                    // Default Wine prefix
                    installPaths.Add(Path.Combine(home, ".wine", "drive_c"));
                    
                    // Steam Proton compatdata (scan all numbered prefixes)
                    var compatDataPath = Path.Combine(home, ".steam", "steam", "steamapps", "compatdata");
                    // Only compatdata entries that already contain pfx/drive_c are added. Entries
                    // that do not exist are never queued.
                    if (Directory.Exists(compatDataPath))
                    {
                        try
                        {
                            foreach (var appDir in Directory.GetDirectories(compatDataPath))
                            {
                                var pfxPath = Path.Combine(appDir, "pfx", "drive_c");
                                if (Directory.Exists(pfxPath))
                                    installPaths.Add(pfxPath);
                            }
                        }
                        catch { }
                    }

                    // Bottles (flatpak - com.usebottles.bottles)
                    installPaths.Add(Path.Combine(home, ".var", "app", "com.usebottles.bottles", "data", "bottles"));

                    // Manual native installs (some users install Wwise for Linux locally)
                    installPaths.Add(home);
                }
            }

            foreach (var drive in installPaths)
            {
                // The list holds guessed roots that often do not exist, so missing ones are
                // skipped without error.
                if (!Directory.Exists(drive)) continue;

                // An error in one root is swallowed, and the scan moves on to the next root.
                try
                {
                    // Check for standard Audiokinetic folder structure
                    var audiokineticPath = Path.Combine(drive, "Audiokinetic");
                    // An Audiokinetic folder directly in the root takes precedence. Otherwise the
                    // first of Program Files or Program Files (x86) that holds one is used.
                    if (!Directory.Exists(audiokineticPath))
                    {
                        // Also check "Program Files" subfolder within Wine prefix drive_c
                        foreach (var subFolder in new[] { "Program Files", "Program Files (x86)" })
                        {
                            var altPath = Path.Combine(drive, subFolder, "Audiokinetic");
                            if (Directory.Exists(altPath)) { audiokineticPath = altPath; break; }
                        }
                    }

                    if (Directory.Exists(audiokineticPath))
                    {
                        var wwiseFolders = Directory.GetDirectories(audiokineticPath, "Wwise*");
                        // Folders are sorted by name in descending order, so "Wwise 2024.1.5" is
                        // tried before "Wwise 2023.1.0". The comparison is on text, not on numeric
                        // version parts.
                        foreach (var folder in wwiseFolders.OrderByDescending(d => d))
                        {
                            if (ScanWwiseFolder(folder)) return;
                        }
                    }

                    // Direct Wwise folder in drive root (common for native Linux installs)
                    try
                    {
                        // Wwise* folders sitting directly in the root are also tried, at most
                        // five, highest name first. This runs even when an Audiokinetic folder
                        // existed but held no usable install.
                        var directWwise = Directory.GetDirectories(drive, "Wwise*")
                            .OrderByDescending(d => d);
                        foreach (var folder in directWwise.Take(5))
                        {
                            if (ScanWwiseFolder(folder)) return;
                        }
                    }
                    catch { }
                }
                catch { }
            }
        }

        /// <summary>
        /// Scans a Wwise folder for WwiseConsole.exe.
        /// Checks all known subpaths used by Wwise 2015-2026 installations.
        /// </summary>
        public bool ScanWwiseFolder(string wwiseRoot)
        {
            if (!Directory.Exists(wwiseRoot)) return false;

            // Extract version from folder name
            var folderName = Path.GetFileName(wwiseRoot);
            // The version is the folder name with "Wwise" removed and trimmed. For example, "Wwise
            // 2024.1.5" gives "2024.1.5" and "Wwise2019.2" gives "2019.2". Names not starting with
            // "Wwise" are kept whole. Replace removes every occurrence of "Wwise", not only the
            // prefix.
            var extractedVersion = folderName.StartsWith("Wwise") ? folderName.Replace("Wwise", "").Trim() : folderName;

            // Standard Wwise 2015-2026 subpath: Authoring/x64/Release/bin/
            var possiblePaths = new[]
            {
                Path.Combine(wwiseRoot, "Authoring", "x64", "Release", "bin"),
                Path.Combine(wwiseRoot, "Authoring", "Win32", "Release", "bin"),
                Path.Combine(wwiseRoot, "Authoring", "x64", "Debug", "bin"),
            };

            // The subpaths are checked in the order x64 Release, Win32 Release, x64 Debug. The
            // first one containing WwiseConsole.exe wins.
            foreach (var binPath in possiblePaths)
            {
                if (!Directory.Exists(binPath)) continue;

                var wcPath = Path.Combine(binPath, "WwiseConsole.exe");
                if (!File.Exists(wcPath)) continue;

                // The path and version change only on success. A miss leaves the previous install
                // selected.
                _wwiseConsolePath = wcPath;
                WwiseVersion = extractedVersion;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Manually set Wwise path. Accepts either a WwiseConsole.exe path or a Wwise root folder.
        /// </summary>
        public void SetWwisePath(string path)
        {
            if (File.Exists(path) && path.EndsWith("WwiseConsole.exe", StringComparison.OrdinalIgnoreCase))
            {
                _wwiseConsolePath = path;
                // Extract version from path (e.g., ".../Audiokinetic/Wwise 2024.1.0.2800/...")
                var dir = Path.GetDirectoryName(path);
                // This walks up from the exe's folder to the first ancestor whose name starts with
                // "Wwise", in any case. For example, ".../Audiokinetic/Wwise
                // 2024.1.0.2800/Authoring/x64/Release/bin" gives "2024.1.0.2800". With no such
                // ancestor, WwiseVersion keeps its previous value.
                while (dir != null)
                {
                    var name = Path.GetFileName(dir);
                    if (name.StartsWith("Wwise", StringComparison.OrdinalIgnoreCase))
                    {
                        WwiseVersion = name.Replace("Wwise", "").Trim();
                        break;
                    }
                    dir = Path.GetDirectoryName(dir);
                }
            }
            else if (Directory.Exists(path))
            {
                // A folder goes through ScanWwiseFolder. Any other input, including an existing
                // file with a different name, changes nothing.
                ScanWwiseFolder(path);
            }
        }

        private string ExtractVersionFromPath(string path)
        {
            // Try to extract Wwise version from folder name (e.g., "Wwise 2024.1.5" -> "2024.1.5")
            var folderName = Path.GetFileName(path);
            // "Wwise " is six characters long. Only the spelling with a space is stripped here.
            if (folderName.StartsWith("Wwise "))
                return folderName.Substring(6);
            return folderName;
        }

        #endregion

        #region Project Management

        /// <summary>
        /// Creates a minimal Wwise project for conversion purposes
        /// </summary>
        private async Task<string?> EnsureProjectExistsAsync(CancellationToken ct = default)
        {
            // Returns null when the project is ready, or an error message otherwise. Callers stop
            // on any non-null result.
            var baseProjectName = "WemConverter";
            var projectDir = _projectPath != null
                ? Path.GetDirectoryName(_projectPath)!
                : Path.Combine(_workDir, baseProjectName);
            // A per-install project chosen by TrySelectInstallForPreset is kept; otherwise
            // _projectPath is set to the default WemConverter project under the work folder.
            _projectPath ??= Path.Combine(projectDir, $"{baseProjectName}.wproj");

            // Skip if project already exists with valid structure,
            // unless its conversion work unit still carries stale IDs or conversion info
            if (File.Exists(_projectPath))
            {
                // A project file with no conversion work unit counts as current and is kept.
                bool needsRecreate = false;
                var wwuPath = Path.Combine(projectDir, "Conversion Settings", "Default Work Unit.wwu");
                if (File.Exists(wwuPath))
                {
                    // Finding any one of the listed strings in the conversion work unit triggers a
                    // full rebuild of the project.
                    var content = File.ReadAllText(wwuPath);
                    // Recreate if any of the stale markers is present
                    needsRecreate = content.Contains("A0000001-0000-0000-0000")
                                 || content.Contains("B0000001-0000-0000-0000")
                                 || content.Contains("ConversionInfo>")
                                 || content.Contains("PluginID=\"262145\"")
                                 || content.Contains("PluginID=\"1245185\"");
                }
                if (needsRecreate)
                {
                    try
                    {
                        // A failure to delete the stale project is swallowed here. The cleanup
                        // below tries again and reports an error if that attempt fails too.
                        Directory.Delete(projectDir, true);
                        // Waits 200 ms after the delete before the same path is reused. A
                        // cancellation during the wait throws out of this method.
                        await Task.Delay(200, ct);
                    }
                    catch { }
                }
                else
                {
                    return null; // Project is up to date
                }
            }

            // This is reached when the .wproj is missing or was stale. Any leftover folder is
            // removed so create-new-project starts from an empty path.
            if (Directory.Exists(projectDir))
            {
                try
                {
                    Directory.Delete(projectDir, true);
                    await Task.Delay(200, ct);
                }
                catch (Exception ex)
                {
                    return $"Failed to clean up project folder: {ex.Message}. Please manually delete: {projectDir}";
                }
            }

            // Only the work folder is created here. projectDir is left for create-new-project to
            // make.
            Directory.CreateDirectory(_workDir);

            // Create project using WwiseConsole
            var args = $"create-new-project \"{_projectPath}\"";
            var (exitCode, stdout, stderr) = await RunWwiseConsoleAsync(args, ct);

            // Even if exit code is non-zero, the project may have been created
            if (File.Exists(_projectPath))
                return null;

            // Check if it failed
            var errorOutput = string.Join(" | ", new[] { stderr, stdout }
                .Where(s => !string.IsNullOrWhiteSpace(s)));

            // An exit code of 0 with no project file falls through to the second message.
            if (exitCode != 0)
                return $"Failed to create Wwise project (exit code {exitCode}). Output: {errorOutput}";

            return $"Wwise project file was not created at: {_projectPath}. Output: {errorOutput}";
        }

        #endregion

        #region Conversion

        /// <summary>
        /// Converts an audio file to WEM format
        /// </summary>
        public async Task<WwiseConversionResult> ConvertToWemAsync(
            string inputPath,
            string? outputPath = null,
            WwiseConversionSettings? settings = null,
            IProgress<string>? progress = null,
            CancellationToken ct = default)
        {
            settings ??= new WwiseConversionSettings();

            var result = new WwiseConversionResult();
            var sw = Stopwatch.StartNew();

            try
            {
                // Validate input
                if (!File.Exists(inputPath))
                {
                    result.ErrorMessage = $"Input file not found: {inputPath}";
                    return result;
                }

                // Opus presets branch off before install selection and the availability check, so
                // they still work when no Wwise is found.
                if (IsOpusPreset(settings.Preset))
                {
                    return await ConvertToWemViaGenerateSoundbankAsync(inputPath, outputPath, settings, progress, ct);
                }

                // ── Pick the right Wwise install for this codec ────────────
                // Default is the newest capable install. LegacyBE flips to
                // the oldest capable install.
                TrySelectInstallForPreset(settings.Preset, settings.PreferLegacyInstall);

                // ── Step 0: Wwise must be available ────────────────────────
                // No fallback writeWemFile path. If Wwise isn't usable we
                // report that and tell the user to supply a pre-converted
                // .wem via GoTo MODE (which skips this service entirely).
                if (!IsAvailable)
                {
                    result.ErrorMessage = $"Wwise not available — cannot encode {settings.Preset}. " +
                        "Drop a pre-converted .wem file instead.";
                    return result;
                }

                // ── LegacyBE branch ──────────────────────────────────────
                // The bundled legacy project template produces a Vorbis-quality
                // WEM from a Wwise 2015 install.
                // BE order of operations: try Wwise 2015 first. If that fails —
                // or doesn't exist — fall back to a raw PCM RIFX WEM, which loses
                // Vorbis entirely but still produces a usable file.
                if (settings.PreferLegacyInstall)
                {
                    // The legacy branch never reaches the project setup below. It uses its own
                    // template project and CLI.
                    progress?.Report("Legacy BE: trying Wwise 2015 Vorbis encode...");
                    var wwiseAttempt = await ConvertToWemViaLegacyWwiseAsync(
                        inputPath, outputPath, settings, progress, ct);

                    if (wwiseAttempt.Success)
                        return wwiseAttempt;

                    var reason = wwiseAttempt.ErrorMessage ?? "(no error message)";
                    progress?.Report($"Wwise Vorbis failed — falling back to PCM. Reason: {reason}");

                    var pcmAttempt = await ConvertToWemViaLegacyPcmAsync(
                        inputPath, outputPath, settings, progress, ct);

                    // A successful PCM fallback still carries an ErrorMessage. Callers must test
                    // Success, not ErrorMessage, to tell a real failure from a fallback.
                    if (pcmAttempt.Success)
                    {
                        // Surface BOTH the Wwise failure and the PCM fallback in
                        // the result so the caller can decide whether to tell
                        // the user to install Wwise 2015 for Vorbis quality.
                        pcmAttempt.ErrorMessage = $"[Vorbis→PCM fallback: {reason}]";
                    }

                    return pcmAttempt;
                }

                // Ensure project exists
                progress?.Report("Preparing conversion...");
                var projError = await EnsureProjectExistsAsync(ct);
                if (projError != null)
                {
                    result.ErrorMessage = projError;
                    return result;
                }

                // Always convert to WAV first — WwiseConsole is only given WAV input
                progress?.Report("Converting to WAV...");
                var (wavPath, wavError) = await PrepareWavFileAsync(inputPath, settings, ct);
                if (wavPath == null)
                {
                    result.ErrorMessage = wavError ?? $"Failed to prepare WAV file for conversion. Input: {inputPath}";
                    return result;
                }

                // Create a unique staging folder inside the project directory
                var guid = Guid.NewGuid().ToString("N");
                var projDir = Path.GetDirectoryName(_projectPath)!;
                // The staging folder and the output folder share one GUID, so each conversion in a
                // batch gets its own pair of folders.
                var stageDir = Path.Combine(projDir, ".SourceFiles", guid);
                Directory.CreateDirectory(stageDir);

                // Copy WAV into staging
                var stagedWavPath = Path.Combine(stageDir, "input.wav");
                // The WAV is copied, not moved. The prepared temporary WAV is deleted separately
                // after a successful conversion.
                File.Copy(wavPath, stagedWavPath, true);

                // Generate the wsources file
                progress?.Report("Creating conversion manifest...");
                var wsourcesPath = Path.Combine(stageDir, "convert.wsources");
                // The manifest lists a single source, so one .wem is expected in the output
                // folder.
                CreateWsourcesFile(wsourcesPath, stagedWavPath, settings);

                // Run Wwise conversion
                progress?.Report($"Converting to WEM ({settings.GetConversionName()})...");

                // Create a unique output directory for this conversion
                var wemOutputDir = Path.Combine(_workDir, "output", guid);
                Directory.CreateDirectory(wemOutputDir);

                // Every path is wrapped in quotes because the work folder lies under the user's
                // application data folder, which can contain spaces.
                var args = $"convert-external-source \"{_projectPath}\" --source-file \"{wsourcesPath}\" --output \"{wemOutputDir}\"";
                var (exitCode, stdout, stderr) = await RunWwiseConsoleAsync(args, ct);

                // Wwise may write its errors to stdout rather than stderr,
                // so both streams are checked.
                var hasStdout = !string.IsNullOrWhiteSpace(stdout);
                var hasStderr = !string.IsNullOrWhiteSpace(stderr);

                // Exit 0 = fully converted
                // Exit 2 (ConversionSettingsNotFound) = SOME files converted, SOME missing Conversion Info
                //   → still check if any .wem file exists before giving up
                bool codecFellBackToVorbis = false;
                // Exit code 2 continues to the .wem check below. It is flagged as a Vorbis
                // fallback only when the output text names ConversionSettingsNotFound. Every other
                // non-zero exit, including −1 from a failed start, ends here.
                if (exitCode != 0 && exitCode != 2)
                {
                    var msg = hasStderr ? stderr : (hasStdout ? stdout : "No error details");
                    result.ErrorMessage = $"Wwise conversion failed (exit {exitCode}): {msg}. " +
                        $"Command: {args}";
                    return result;
                }
                else if (exitCode == 2 && (stdout + stderr).Contains("ConversionSettingsNotFound"))
                {
                    // Requested codec (e.g. Opus High) has no conversion plugin — fell back to Vorbis.
                    // Mark result so UI can warn the user instead of treating it as a hard failure.
                    codecFellBackToVorbis = true;
                }

                // Recursively search for ANY *.wem file under the output directory.
                var wemFiles = Directory.GetFiles(wemOutputDir, "*.wem", SearchOption.AllDirectories);

                // An exit code of 0 or 2 that produced no .wem is still a failure.
                if (wemFiles.Length == 0)
                {
                    result.ErrorMessage = $"Wwise produced no WEM files. Output dir: {wemOutputDir}. " +
                        $"stdout: {stdout}";
                    return result;
                }

                // Success - take the first generated WEM file
                var wemPath = wemFiles[0];

                // Determine final output path - ALWAYS use .wem extension
                if (string.IsNullOrEmpty(outputPath))
                {
                    // The default output sits beside the input, with .wem replacing the extension.
                    // For example, "C:\sfx\hit.mp3" becomes "C:\sfx\hit.wem".
                    outputPath = Path.ChangeExtension(inputPath, ".wem");
                }

                // Copy to final destination
                var outDir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(outDir))
                    Directory.CreateDirectory(outDir);

                // An existing file at outputPath is overwritten.
                File.Copy(wemPath, outputPath, true);

                // Cleanup temp WAV
                if (wavPath != inputPath && File.Exists(wavPath))
                    File.Delete(wavPath);

                // Cleanup staged source dir
                try { Directory.Delete(stageDir, true); } catch { }
                try { Directory.Delete(wemOutputDir, true); } catch { }

                result.Success = true;
                result.OutputPath = outputPath;
                // The size is read from disk after the copy, not taken from the Wwise output.
                result.OutputFileSize = new FileInfo(outputPath).Length;
                result.Duration = sw.Elapsed;
                result.CodecFellBack = codecFellBackToVorbis;
                // RequestedPreset is filled only on fallback, and it names the conversion that was
                // asked for.
                if (codecFellBackToVorbis) result.RequestedPreset = settings.GetConversionName();

                progress?.Report($"Done! Output: {Path.GetFileName(outputPath)} ({result.OutputFileSize / 1024}KB)" +
                    (codecFellBackToVorbis ? $" [WARNING: fell back to Vorbis — {settings.GetConversionName()} not available]" : ""));
            }
            catch (Exception ex)
            {
                // Exceptions, including cancellations raised during the conversion, become a
                // failed result, so this method does not throw to its caller.
                result.ErrorMessage = $"Exception: {ex.GetType().Name}: {ex.Message}";
            }

            return result;
        }

        /// <summary>
        /// Converts multiple files to WEM format in parallel
        /// </summary>
        public async Task<List<WwiseConversionResult>> ConvertBatchAsync(
            IEnumerable<string> inputPaths,
            string? outputDir = null,
            WwiseConversionSettings? settings = null,
            IProgress<(int current, int total, string file)>? progress = null,
            CancellationToken ct = default)
        {
            var inputList = new List<string>(inputPaths);
            var total = inputList.Count;
            // Results are indexed by input position, so the returned list follows input order
            // whatever the completion order.
            var results = new WwiseConversionResult[total];
            int completed = 0;

            // --- Rerun safety: presence-checks ---------------------------------
            // Skip files whose .wem output already exists (pointing past a previous run
            // is essentially a free resume). Walk through the inputs ourselves BEFORE
            // the parallel loop so the progress counters and the ordered results list
            // line up exactly with the original (pre-filtering) input order.
            int existingOutputs = 0;
            // pendingToEncode remembers which (origIndex, input, output) tuples still need work.
            var pendingToEncode = new List<(int origIndex, string input, string? output)>(total);
            for (int i = 0; i < total; i++)
            {
                var filePath = inputList[i];
                string? alreadyDonePath = null;
                // The resume check applies only when an outputDir is given. Without one, each file
                // is written beside its input and is always re-encoded.
                if (!string.IsNullOrEmpty(outputDir))
                {
                    // For example, "C:\in\boom.mp3" with outputDir "D:\out" maps to
                    // "D:\out\boom.wem". The source folder is dropped, so only the file name
                    // matters.
                    alreadyDonePath = Path.Combine(
                        outputDir,
                        Path.ChangeExtension(Path.GetFileName(filePath), ".wem"));
                }

                if (alreadyDonePath != null && File.Exists(alreadyDonePath))
                {
                    // Only treat an existing output as "done" if its size is non-trivial;
                    // a tiny partial file is re-encoded.
                    try
                    {
                        var sizeInfo = new FileInfo(alreadyDonePath);
                        // An output of 100 bytes or less counts as incomplete and is re-encoded. A
                        // resumed result has Success set to true and carries a marker in
                        // ErrorMessage.
                        if (sizeInfo.Length > 100L)
                        {
                            results[i] = new WwiseConversionResult
                            {
                                Success = true,
                                OutputPath = alreadyDonePath,
                                ErrorMessage = "[resume: output already exists]",
                            };
                            // These counters use the same Interlocked updates as the parallel
                            // loop, which later increments completed from several threads.
                            Interlocked.Increment(ref completed);
                            Interlocked.Increment(ref existingOutputs);
                            continue; // skip encoding; this file is already done
                        }
                    }
                    catch (IOException) { /* race with writer; just encode below */ }
                }

                // Any file whose output is missing, too small or unreadable is queued for
                // encoding, together with its original index.
                pendingToEncode.Add((i, filePath, alreadyDonePath));
            }

            // A single progress report summarizes the resumed files before encoding starts. Its
            // current value already includes them.
            if (existingOutputs > 0)
            {
                progress?.Report((
                    current: completed,
                    total: total,
                    file: $"Resuming — {existingOutputs} done, {pendingToEncode.Count} to encode"));
            }

            // When every output is already present, the method returns without starting any
            // encoder.
            if (pendingToEncode.Count == 0)
                return new List<WwiseConversionResult>(results);

            // Use all cores for the compute-bound Opus encoder; Wwise's own subprocess
            // is heavier per file, so it stays conservative.
            var dop = settings != null && IsOpusPreset(settings.Preset)
                ? CpuInfo.OptimalParallelism
                : Math.Min(2, Environment.ProcessorCount);

            // Non-Opus presets, and a null settings object, allow at most two parallel
            // conversions, or one on a single-core machine.
            var parallelOptions = new ParallelOptions
            {
                MaxDegreeOfParallelism = dop,
                CancellationToken = ct
            };

            try
            {
                await Parallel.ForEachAsync(pendingToEncode, parallelOptions, async (item, token) =>
                {
                    try
                    {
                        token.ThrowIfCancellationRequested();

                        // Encode this file, honoring any existing explicit output path.
                        var perFileOut = string.IsNullOrEmpty(item.output) ? null : item.output;
                        // Per-file progress is passed as null, so only the batch counter reports
                        // progress. Status text from inside a conversion is not shown.
                        var result = await ConvertToWemAsync(item.input, perFileOut, settings, null, token);
                        results[item.origIndex] = result;

                        // completed counts resumed files and finished conversions, including
                        // failed ones. current therefore runs from the resumed count up to total.
                        int current = Interlocked.Increment(ref completed);
                        progress?.Report((current, total, Path.GetFileName(item.input)));
                    }
                    catch (OperationCanceledException)
                    {
                        // This catches cancellation observed before the conversion starts. That
                        // item gets no progress report.
                        results[item.origIndex] = new WwiseConversionResult { ErrorMessage = "Cancelled" };
                    }
                    catch (Exception ex)
                    {
                        results[item.origIndex] = new WwiseConversionResult { ErrorMessage = ex.Message };
                    }
                });
            }
            catch (OperationCanceledException)
            {
                // Parallel.ForEachAsync will cancel remaining tasks
                for (int i = 0; i < total; i++)
                {
                    // Slots that were never reached are still null at this point. They are filled
                    // in so the returned list never holds a null.
                    if (results[i] == null)
                        results[i] = new WwiseConversionResult { ErrorMessage = "Cancelled" };
                }
            }

            return new List<WwiseConversionResult>(results);
        }

        /// <summary>
        /// Prepares a WAV file for Wwise conversion (converts other formats to WAV).
        /// Supports: MP3, M4A/AAC, OGG, FLAC, WAV via NAudio.
        /// </summary>
        internal async Task<(string? wavPath, string? error)> PrepareWavFileAsync(string inputPath, WwiseConversionSettings settings, CancellationToken ct)
        {
            var ext = Path.GetExtension(inputPath).ToLowerInvariant();

            // Any non-default setting forces a re-encode to a temporary 16-bit WAV. The Opus path
            // repeats this same condition to decide whether to call this method at all, so the two
            // copies must stay identical.
            bool applyProcessing = settings.SampleRate != 0 || settings.Channels != 0
                || Math.Abs(settings.VolumeDb) > 0.01f
                || settings.HasEQ || settings.TrimStartSeconds > 0 || settings.TrimEndSeconds > 0 || settings.Normalize;

            // If already WAV and no processing is needed, return directly
            if (ext == ".wav" && !applyProcessing)
            {
                // This branch returns the caller's own file. Callers compare the returned path
                // with inputPath to decide whether to delete it, so no other branch may return
                // inputPath.
                return (inputPath, null);
            }

            // Each temporary file gets a fresh GUID name in the work folder, so parallel batch
            // conversions never write to the same file.
            var outputPath = Path.Combine(_workDir, Guid.NewGuid().ToString("N") + ".wav");
            string? error = null;

            try
            {
                await Task.Run(() =>
                {
                    // Create the appropriate reader based on format
                    using var reader = CreateAudioReader(inputPath);
                    if (reader == null)
                    {
                        // The Task.Run body returns nothing, so a read failure is passed out
                        // through this captured variable. It is checked right after the await.
                        error = $"NAudio could not read the audio file format: {ext}";
                        return;
                    }

                    var inputFormat = reader.WaveFormat;
                    var totalDuration = reader.TotalTime;

                    // Determine target sample rate
                    int targetSampleRate = settings.SampleRate > 0 ? settings.SampleRate : inputFormat.SampleRate;
                    int targetChannels = settings.Channels > 0 ? settings.Channels : inputFormat.Channels;

                    // Build the audio stream with effects
                    ISampleProvider audioStream = reader.ToSampleProvider();

                    // Trim start
                    if (settings.TrimStartSeconds > 0)
                    {
                        // The trim start is placed before the resampler, so SkipOver is counted at
                        // the source rate and channel count, not the target ones.
                        audioStream = new OffsetSampleProvider(audioStream) { SkipOver = TimeSpan.FromSeconds(settings.TrimStartSeconds) };
                    }

                    TimeSpan? trimEnd = null;
                    // TrimEndSeconds is an absolute position in the source. A value at or beyond
                    // the source length is ignored, and the file then runs to its end.
                    if (settings.TrimEndSeconds > 0 && settings.TrimEndSeconds < totalDuration.TotalSeconds)
                    {
                        // The kept length is the end position minus the skipped start. For
                        // example, an end of 10 s with a start of 2 s keeps 8 s. An end at or
                        // before the start leaves trimEnd null, so nothing is cut from the end.
                        double durSecs = settings.TrimEndSeconds - settings.TrimStartSeconds;
                        if (durSecs > 0)
                        {
                            trimEnd = TimeSpan.FromSeconds(durSecs);
                        }
                    }

                    // Resample if needed
                    if (targetSampleRate != inputFormat.SampleRate)
                    {
                        // Resampling happens after the trim and before channel mixing and EQ, so
                        // every filter below computes its coefficients at the target rate.
                        audioStream = new WdlResamplingSampleProvider(audioStream, targetSampleRate);
                    }

                    // Mix to target channel count
                    if (targetChannels != audioStream.WaveFormat.Channels)
                    {
                        // Only stereo-to-mono and mono-to-stereo are converted here. Every other
                        // pairing keeps the channel count that reaches this point.
                        if (targetChannels == 1 && audioStream.WaveFormat.Channels == 2)
                            audioStream = new StereoToMonoSampleProvider(audioStream);
                        else if (targetChannels == 2 && audioStream.WaveFormat.Channels == 1)
                            audioStream = new MonoToStereoSampleProvider(audioStream);
                    }
                    // The written format follows the channel count the chain actually produces.
                    targetChannels = audioStream.WaveFormat.Channels;

                    // Apply EQ bands as BiQuad filters
                    if (settings.BassBoostDb > 0.01f)
                    {
                        // Bass boost at 100Hz
                        audioStream = new ParametricEQSampleProvider(audioStream, 100f, settings.BassBoostDb, 1.0f);
                    }
                    // The 100 Hz bass boost above accepts only positive gain. This band and the
                    // three after it also accept cuts. Magnitudes up to 0.01 dB count as zero and
                    // add no filter.
                    if (Math.Abs(settings.SubBassDb) > 0.01f)
                    {
                        // Sub-bass at 60Hz for deep bass
                        audioStream = new ParametricEQSampleProvider(audioStream, 60f, settings.SubBassDb, 1.0f);
                    }
                    if (Math.Abs(settings.WarmthDb) > 0.01f)
                    {
                        audioStream = new ParametricEQSampleProvider(audioStream, 350f, settings.WarmthDb, 1.0f);
                    }
                    if (Math.Abs(settings.PresenceDb) > 0.01f)
                    {
                        audioStream = new ParametricEQSampleProvider(audioStream, 3000f, settings.PresenceDb, 1.0f);
                    }
                    if (Math.Abs(settings.TrebleDb) > 0.01f)
                    {
                        audioStream = new ParametricEQSampleProvider(audioStream, 8000f, settings.TrebleDb, 1.0f);
                    }

                    // Volume adjustment (in dB → linear)
                    if (Math.Abs(settings.VolumeDb) > 0.01f)
                    {
                        // Convert dB to linear multiplier: 10^(dB/20)
                        float volumeMultiplier = (float)Math.Pow(10.0, settings.VolumeDb / 20.0);
                        // Gain is applied after all EQ bands. In linear terms, +6 dB ≈ 1.995, −6
                        // dB ≈ 0.501, and −20 dB = 0.1.
                        audioStream = new VolumeSampleProvider(audioStream)
                        {
                            Volume = volumeMultiplier
                        };
                    }

                    // Now write to WAV file using WaveFileWriter
                    var outputFormat = new WaveFormat(targetSampleRate, 16, targetChannels);
                    // Disposing the writer at the end of the lambda completes the WAV file. The
                    // file's existence is checked only after the await returns.
                    using var writer = new WaveFileWriter(outputPath, outputFormat);

                    // The buffer holds one second of interleaved samples in the target format. For
                    // example, 48000 Hz stereo needs 96000 floats.
                    var buffer = new float[targetSampleRate * targetChannels];
                    int samplesRead;
                    long totalSamples = 0;

                    TimeSpan? maxDur = trimEnd.HasValue ? trimEnd.Value : (TimeSpan?)null;
                    // The limit is counted in interleaved samples at the target rate. For example,
                    // 8 s at 48000 Hz stereo is 768000. Without a trim end the limit is
                    // long.MaxValue, and reading runs until the chain returns 0.
                    long maxSamples = maxDur.HasValue ? (long)(maxDur.Value.TotalSeconds * targetSampleRate * targetChannels) : long.MaxValue;
                    // Normalize holds the samples back until the peak of the whole file is known.
                    var held = settings.Normalize ? new List<float>() : null;

                    while ((samplesRead = audioStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Cancellation is checked once per block of about one second of audio.
                        ct.ThrowIfCancellationRequested();

                        // Apply trim-end limit
                        int samplesToWrite = (int)Math.Min(samplesRead, maxSamples - totalSamples);
                        // The last block is cut to the remaining allowance, so the output stops
                        // exactly at maxSamples.
                        if (samplesToWrite <= 0) break;

                        // Write as 16-bit PCM
                        for (int i = 0; i < samplesToWrite; i++)
                        {
                            if (held != null) { held.Add(buffer[i]); continue; }
                            // Samples are clamped to ±1 before the 16-bit write because EQ boosts
                            // and positive gain can push them past full scale.
                            var sample = Math.Max(-1.0f, Math.Min(1.0f, buffer[i]));
                            writer.WriteSample(sample);
                        }
                        totalSamples += samplesToWrite;

                        if (totalSamples >= maxSamples) break;
                    }

                    // The peak is scaled to 0.99, so nothing reaches the clamp of full scale.
                    float peak = held?.Count > 0 ? held.Max(Math.Abs) : 0;
                    foreach (var sample in held ?? [])
                        writer.WriteSample(peak > 0.001f ? sample * 0.99f / peak : sample);
                }, ct);

                if (error != null)
                    return (null, error);

                if (!File.Exists(outputPath))
                    return (null, "WAV file was not created");

                return (outputPath, null);
            }
            catch (Exception ex)
            {
                // A failed or cancelled conversion deletes its partial temporary WAV. Cancellation
                // also lands here and is returned as an error string rather than rethrown.
                if (File.Exists(outputPath))
                    File.Delete(outputPath);
                return (null, $"Audio conversion error: {ex.Message}");
            }
        }

        /// <summary>
        /// Creates the appropriate NAudio reader for the given file format
        /// </summary>
        private WaveStream? CreateAudioReader(string path)
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            try
            {
                // The reader is chosen by extension alone, and anything unlisted goes to Media
                // Foundation. If the chosen reader throws, Media Foundation is tried once more. A
                // null result means both attempts failed, and the caller reports it.
                return ext switch
                {
                    ".wav" => new WaveFileReader(path),
                    ".mp3" => new Mp3FileReader(path),
                    ".aiff" or ".aif" => new AiffFileReader(path),
                    // For M4A/AAC/OGG/FLAC - Media Foundation handles these
                    _ => new MediaFoundationReader(path)
                };
            }
            catch
            {
                // Fallback: try Media Foundation universal reader
                try { return new MediaFoundationReader(path); }
                catch { return null; }
            }
        }

        /// <summary>
        /// Legacy Xbox360 encode path backed by a bundled Wwise-2015
        /// project template. Used when the user has asked for Vorbis-at-X360
        /// quality (Legacy BE install + compact platform). Returns a successful
        /// result only if Wwise produced a valid .wem; otherwise returns the
        /// Wwise error and lets callers fall through to the PCM fallback.
        /// </summary>
        private async Task<WwiseConversionResult> ConvertToWemViaLegacyWwiseAsync(
            string inputPath,
            string? outputPath,
            WwiseConversionSettings settings,
            IProgress<string>? progress,
            CancellationToken ct)
        {
            var result = new WwiseConversionResult();
            var sw = Stopwatch.StartNew();

            try
            {
                // 1. Pick a 2010–2016 install for Vorbis-compact platforms.
                var legacyInstalls = KnownInstallations
                    .Where(i => !string.IsNullOrEmpty(i.Version)
                             && !string.IsNullOrEmpty(i.Path)
                             && Directory.Exists(i.Path)
                             && (i.Version.StartsWith("2010")
                              || i.Version.StartsWith("2011")
                              || i.Version.StartsWith("2012")
                              || i.Version.StartsWith("2013")
                              || i.Version.StartsWith("2014")
                              || i.Version.StartsWith("2015")
                              || i.Version.StartsWith("2016")))
                    .OrderBy(i => i.Version, StringComparer.Ordinal)
                    .ToList();

                // Only versions whose text starts with 2010 to 2016, and whose folder exists, are
                // candidates. Ordinal ordering puts the oldest first, so "2013.2.x" comes before
                // "2015.1.x".
                var oldestLegacy = legacyInstalls.FirstOrDefault();
                if (oldestLegacy == null)
                {
                    // The error message lists every known install with its version and path.
                    var foundStr = string.Join(", ", KnownInstallations.Select(i => $"'{i.Version}'@{i.Path}"));
                    result.ErrorMessage = "No Wwise 2010–2016 install found (needed for Xbox360 Vorbis). " +
                        $"Found installs: [{(string.IsNullOrEmpty(foundStr) ? "none" : foundStr)}]";
                    return result;
                }

                // Point the standard conversion machinery at WwiseCLI.exe (2015's CLI).
                var wwiseCliPath = Path.Combine(oldestLegacy.Path, "Authoring", "x64", "Release", "bin", "WwiseCLI.exe");
                // The x64 CLI is preferred. Win32 is checked only when x64 has none.
                if (!File.Exists(wwiseCliPath))
                    wwiseCliPath = Path.Combine(oldestLegacy.Path, "Authoring", "Win32", "Release", "bin", "WwiseCLI.exe");
                if (!File.Exists(wwiseCliPath))
                {
                    result.ErrorMessage = $"WwiseCLI.exe not found in {oldestLegacy.Path}";
                    return result;
                }

                // Swap the working CLI for this encode only; we restore after.
                await _legacyEncodeLock.WaitAsync(ct);
                var savedWwiseConsole = _wwiseConsolePath;
                // The CLI path is swapped in because RunWwiseConsoleAsync reads _wwiseConsolePath.
                // The finally block below restores it on every exit path, including early returns
                // and exceptions.
                _wwiseConsolePath = wwiseCliPath;

                try
                {
                    // 2. Ensure the legacy project template exists.
                    //    Template folder name is picked to match the install version
                    //    (2010, 2013, or 2015 have slight .wproj differences around
                    //    plugin wiring — 2016-2018 mostly fits 2015's layout).
                    var templateFolderName = PickLegacyTemplateFolder(oldestLegacy.Version);
                    var projectDir = Path.Combine(_workDir, "WemConverter_Legacy", templateFolderName);
                    var templateWproj = Path.Combine(projectDir, "Template.wproj");

                    // Stale-template version stamp: invalidate when the template changes.
                    // Format: folder is wiped and re-extracted when this stamp differs.
                    const string TEMPLATE_SCHEMA = "v5";
                    var stampPath = Path.Combine(projectDir, ".template_version");
                    var existingStamp = File.Exists(stampPath) ? File.ReadAllText(stampPath).Trim() : "";
                    // The stamp looks like "LegacyWwiseTemplate_2015-v5". Raising TEMPLATE_SCHEMA
                    // forces every extracted copy to be wiped and extracted again.
                    var expectedStamp = templateFolderName + "-" + TEMPLATE_SCHEMA;

                    if (!File.Exists(templateWproj) || existingStamp != expectedStamp)
                    {
                        progress?.Report("Extracting bundled Wwise 2015 template project (" + expectedStamp + ")...");

                        // Wipe stale state.
                        if (Directory.Exists(projectDir))
                        {
                            // If the delete fails, the copy below overwrites files one by one in
                            // the existing folder.
                            try { Directory.Delete(projectDir, true); } catch (Exception) { /* will retry with Directory.Create */ }
                        }

                        // CopyDirectoryRecursive copies the whole template folder;
                        // Template.wproj.txt is renamed afterwards.
                        var exeDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)
                                     ?? AppContext.BaseDirectory;
                        // The template is looked up in a Data folder next to the executing
                        // assembly. AppContext.BaseDirectory is used when the assembly location
                        // yields no directory.
                        var templateSrcDir = Path.Combine(exeDir, "Data", templateFolderName);
                        if (!Directory.Exists(templateSrcDir))
                        {
                            // Fall back to the 2015 template
                            var v5Alt = Path.Combine(exeDir, "Data", "LegacyWwiseTemplate_2015");
                            // A missing version-specific template falls back to the 2015 one, and
                            // only a missing 2015 template is an error. The stamp still names the
                            // folder that was requested.
                            if (Directory.Exists(v5Alt)) templateSrcDir = v5Alt;
                            else
                            {
                                result.ErrorMessage = $"Bundled Wwise template not found at {templateSrcDir}. " +
                                    "(Was the Data folder copied to output? Try rebuilding.)";
                                return result;
                            }
                        }

                        var wprojSource = Path.Combine(templateSrcDir, "Template.wproj.txt");
                        if (!File.Exists(wprojSource))
                        {
                            result.ErrorMessage = $"Bundled Template.wproj.txt not found at {wprojSource}. " +
                                $"Directory contents: [{string.Join(", ", Directory.GetFiles(templateSrcDir).Select(Path.GetFileName))}]";
                            return result;
                        }

                        // The whole folder is copied first and renamed afterwards. The wprojSource
                        // check above ensures the rename has a file to work with.
                        CopyDirectoryRecursive(templateSrcDir, projectDir);
                        // 'Template.wproj.txt' → 'Template.wproj' so Wwise opens it.
                        var inflatedWproj = Path.Combine(projectDir, "Template.wproj.txt");
                        if (File.Exists(inflatedWproj))
                        {
                            if (File.Exists(templateWproj)) File.Delete(templateWproj);
                            File.Move(inflatedWproj, templateWproj);
                        }
                        if (!File.Exists(templateWproj))
                        {
                            result.ErrorMessage = $"Template extraction completed but {templateWproj} " +
                                $"is missing. Extracted directory contents: " +
                                $"[{string.Join(", ", Directory.GetFiles(projectDir).Select(Path.GetFileName))}]";
                            return result;
                        }

                        // The stamp is written last, only after a complete extraction. If the
                        // write fails, the template is simply extracted again next time.
                        try { File.WriteAllText(stampPath, expectedStamp); } catch (Exception) { /* best effort */ }
                    }

                    // 3. Write the requested audio into the generator's Originals slot.
                    //    Reuse the standard PrepareWavFileAsync so format/sample-rate/EQ
                    //    settings still apply; the template project is mono/stereo agnostic
                    //    by virtue of its single "source" sound.
                    progress?.Report("Preparing WAV source...");
                    var (wavPath, wavError) = await PrepareWavFileAsync(inputPath, settings, ct);
                    if (wavPath == null || !File.Exists(wavPath))
                    {
                        result.ErrorMessage = $"Failed to prepare WAV: {wavError}";
                        return result;
                    }

                    // Copy WAV into the project's expected location.
                    // Template.wproj references Originals\SFX\song.wav, so we drop the
                    // prepared audio there regardless of original filename — keeps the
                    // project file static across runs.
                    var destWav = Path.Combine(projectDir, "Originals", "SFX", "song.wav");
                    // The fixed name song.wav is overwritten on every run, so the template project
                    // never needs editing.
                    File.Copy(wavPath, destWav, true);
                    // The temporary WAV is deleted once copied. A pass-through input is the user's
                    // own file and is never deleted.
                    if (wavPath != inputPath)
                    {
                        try { File.Delete(wavPath); } catch { }
                    }

                    // 4. Run WwiseCLI -GenerateSoundBanks -Platform Xbox360.
                    //    Snapshot .wem listing BEFORE so we can detect newly-produced
                    //    files and ignore anything left over from earlier runs.
                    progress?.Report($"Running WwiseCLI (Wwise {oldestLegacy.Version}) for Xbox360...");
                    var runStartUtc = DateTime.UtcNow;
                    HashSet<string> wemsBefore;
                    // The snapshot compares paths case-insensitively. If listing fails it starts
                    // empty, so every .wem found afterwards counts as new.
                    try { wemsBefore = new HashSet<string>(Directory.GetFiles(projectDir, "*.wem", SearchOption.AllDirectories), StringComparer.OrdinalIgnoreCase); }
                    catch { wemsBefore = new HashSet<string>(); }

                    var args = $"\"" + templateWproj + "\" -GenerateSoundBanks -Platform Xbox360";
                    var (exitCode, stdout, stderr) = await RunWwiseConsoleAsync(args, ct);

                    // Build a list of .wem files that EXIST NOW but didn't exist before.
                    // That's the encoded output — ignore everything else.
                    var wemsAfter = SafeListWems(projectDir);
                    var newWems = wemsAfter.Where(w => !wemsBefore.Contains(w)).ToArray();

                    // Xbox360 produced nothing? Retry with the 'Windows' platform and
                    // byte-swap the output to big-endian RIFX at the end.
                    bool needsEndianSwap = false;
                    // If the Xbox360 run produced nothing, the Windows platform is tried next. The
                    // file it produces is byte-swapped to RIFX after the copy.
                    if (newWems.Length == 0)
                    {
                        progress?.Report("Xbox360 produced no output — trying Windows + byte-swap fallback...");

                        // Re-snapshot since we haven't added new files yet this attempt.
                        try { wemsBefore = new HashSet<string>(wemsAfter, StringComparer.OrdinalIgnoreCase); } catch { }

                        var winArgs = $"\"" + templateWproj + "\" -GenerateSoundBanks -Platform Windows";
                        var (winExit, winStdout, winStderr) = await RunWwiseConsoleAsync(winArgs, ct);
                        // The Windows attempt's exit code replaces the first one. stdout and
                        // stderr keep the output of both attempts for the error message.
                        exitCode = winExit;
                        stdout += "\n--- Windows attempt ---\n" + winStdout;
                        stderr += "\n--- Windows attempt ---\n" + winStderr;
                        needsEndianSwap = true;
                    }

                    // Recursive search across the whole project directory.
                    var produced = SafeListWems(projectDir);

                    // Prefer files we didn't see in wemsBefore (truly new this run),
                    // then fall back to the most recently written .wem from this run.
                    var producedWem = produced.FirstOrDefault(w => !wemsBefore.Contains(w))
                            ?? produced.Where(w => File.GetLastWriteTimeUtc(w) >= runStartUtc)
                                       .OrderByDescending(w => File.GetLastWriteTimeUtc(w)).FirstOrDefault();

                    // The selection prefers any file missing from the latest snapshot. Failing
                    // that, it takes the newest .wem in the project written during this run.
                    if (producedWem == null || !File.Exists(producedWem))
                    {
                        var errOutput = string.Join(" | ", new[] { stderr, stdout }.Where(s => !string.IsNullOrWhiteSpace(s)));
                        result.ErrorMessage =
                            $"WwiseCLI produced no .wem anywhere in {projectDir}. " +
                            $"Exit {exitCode}. Output: {errOutput}";
                        return result;
                    }

                    // 5. Copy result to final output.
                    if (string.IsNullOrEmpty(outputPath))
                        outputPath = Path.ChangeExtension(inputPath, ".wem");
                    var outDir = Path.GetDirectoryName(outputPath);
                    if (!string.IsNullOrEmpty(outDir)) Directory.CreateDirectory(outDir);
                    File.Copy(producedWem, outputPath, true);

                    // 5b. X360 WEM bytes must be in RIFX (big-endian) container form.
                    if (needsEndianSwap)
                    {
                        progress?.Report("Converting Windows output to RIFX container (big-endian)...");
                        // The swap runs in place on the copied output. If it fails, the unswapped
                        // file stays at outputPath while the result reports failure.
                        var convErr = WemEndianConverter.ConvertRiffToRifx(outputPath);
                        if (convErr != null)
                        {
                            result.ErrorMessage = $"Byte-swap RIFF→RIFX failed: {convErr}";
                            return result;
                        }
                    }

                    result.Success = true;
                    result.OutputPath = outputPath;
                    result.OutputFileSize = new FileInfo(outputPath).Length;
                    result.Duration = sw.Elapsed;
                    // CodecFellBack stays false even when the Windows retry and byte-swap were
                    // used.
                    result.CodecFellBack = false;

                    progress?.Report($"Done: {Path.GetFileName(outputPath)} ({result.OutputFileSize / 1024} KB)");
                }
                finally
                {
                    // Restore whatever Wwise console we had set before — keeps
                    // the rest of the app behaving normally for newer installs.
                    _wwiseConsolePath = savedWwiseConsole;
                    _legacyEncodeLock.Release();
                }
            }
            catch (Exception ex)
            {
                result.ErrorMessage = $"Legacy Wwise encode exception: {ex.Message}";
            }

            return result;
        }

        /// <summary>
        /// Recursive *.wem listing that swallows IO errors and returns empty.
        /// Safe for diagnostic enumeration on a populated result directory.
        /// </summary>
        private static string[] SafeListWems(string projectDir)
        {
            try { return Directory.GetFiles(projectDir, "*.wem", SearchOption.AllDirectories); }
            catch { return Array.Empty<string>(); }
        }

        /// <summary>
        /// Recursively copies all files + directories from src to dst, using
        /// File.Copy with overwrite. Used to inflate the bundled Data template
        /// (which is stored as 'Template.wproj.txt') into a working project folder.
        /// </summary>
        private static void CopyDirectoryRecursive(string src, string dst)
        {
            // Copies into dst, merging with anything already there. Files with the same name are
            // overwritten, and extra files already in dst are kept.
            Directory.CreateDirectory(dst);
            foreach (var file in Directory.EnumerateFiles(src, "*", SearchOption.TopDirectoryOnly))
            {
                var dest = Path.Combine(dst, Path.GetFileName(file));
                File.Copy(file, dest, overwrite: true);
            }
            foreach (var sub in Directory.EnumerateDirectories(src, "*", SearchOption.TopDirectoryOnly))
            {
                CopyDirectoryRecursive(sub, Path.Combine(dst, Path.GetFileName(sub)));
            }
        }

        /// <summary>
        /// Picks the best template folder for the user's Wwise install.
        /// Each version has a slightly different Template.wproj schema; using
        /// the closest-matching template avoids Wwise rejecting unknown plugin
        /// references. Falls back to the 2015 template.
        /// </summary>
        private static string PickLegacyTemplateFolder(string wwiseVersion)
        {
            // The 2013 and 2015 templates differ in how they declare the
            // Xbox360 compact-audio Vorbis plugin (ids 262145 vs 1245185).
            // 2015.1.x needs 2015; 2014.1.x needs 2013.
            if (string.IsNullOrEmpty(wwiseVersion))
                return "LegacyWwiseTemplate_2015";
            // Versions are matched by text prefix. For example, "2012.x" maps to the 2010
            // template, "2014.1.14" to the 2013 template, and "2016.2.1" to the 2015 template. Any
            // other value maps to 2015.
            if (wwiseVersion.StartsWith("2010") || wwiseVersion.StartsWith("2011") || wwiseVersion.StartsWith("2012"))
                return "LegacyWwiseTemplate_2010";
            if (wwiseVersion.StartsWith("2013") || wwiseVersion.StartsWith("2014"))
                return "LegacyWwiseTemplate_2013";
            // 2015, 2016, 2017, 2018 — the 2015 template covers all of them.
            return "LegacyWwiseTemplate_2015";
        }

        /// <summary>
        /// PCM fallback for the Legacy BE path, used when the Wwise Vorbis
        /// encode fails: the prepared WAV is wrapped as-is into a RIFX WEM.
        /// Quality is preserved 1:1 from the input WAV; file size is larger.
        /// </summary>
        private async Task<WwiseConversionResult> ConvertToWemViaLegacyPcmAsync(
            string inputPath,
            string? outputPath,
            WwiseConversionSettings settings,
            IProgress<string>? progress,
            CancellationToken ct)
        {
            var result = new WwiseConversionResult();
            var sw = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                progress?.Report($"Preparing {Path.GetFileName(inputPath)} as PCM...");
                var (wavPath, wavError) = await PrepareWavFileAsync(inputPath, settings, ct);
                if (wavPath == null || !File.Exists(wavPath))
                {
                    result.ErrorMessage = $"Failed to prepare PCM WAV: {wavError}";
                    return result;
                }

                progress?.Report("Building RIFX PCM WEM...");
                // A null result from the builder is treated as failure, and no output file is
                // written.
                var rifxBytes = WwisePckService.BuildPcmRifxWemFromWav(wavPath);
                if (rifxBytes == null)
                {
                    result.ErrorMessage = "BuildPcmRifxWemFromWav returned null — WAV wasn't standard PCM (16/24/32-bit).";
                    return result;
                }

                if (string.IsNullOrEmpty(outputPath))
                    outputPath = Path.ChangeExtension(inputPath, ".wem");
                var outDir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(outDir)) Directory.CreateDirectory(outDir);

                // The write honours ct. A cancellation lands in the catch below and becomes a
                // failed result.
                await File.WriteAllBytesAsync(outputPath, rifxBytes, ct);

                // Delete the prepared WAV only when it was a temp file
                // (pass-through never creates a temp file — inputPath == wavPath).
                if (wavPath != inputPath)
                {
                    try { File.Delete(wavPath); } catch { }
                }

                result.Success = true;
                result.OutputPath = outputPath;
                // The size is taken from the byte array, so the file is not read back.
                result.OutputFileSize = rifxBytes.Length;
                result.Duration = sw.Elapsed;
                result.CodecFellBack = false;

                progress?.Report($"Done: {Path.GetFileName(outputPath)} ({result.OutputFileSize / 1024} KB)");
            }
            catch (Exception ex)
            {
                result.ErrorMessage = $"Legacy PCM encode exception: {ex.Message}";
            }

            return result;
        }

        /// <summary>
        /// Opus path: encode straight to a WEM with our managed encoder.
        /// No WwiseConsole.exe and no Wine are needed.
        ///
        /// Audio is only run through the prepare step when resample/EQ/trim/gain
        /// is requested; otherwise the user's file is encoded directly.
        /// </summary>
        private async Task<WwiseConversionResult> ConvertToWemViaGenerateSoundbankAsync(
            string inputPath,
            string? outputPath,
            WwiseConversionSettings settings,
            IProgress<string>? progress,
            CancellationToken ct)
        {
            var result = new WwiseConversionResult();
            var sw = Stopwatch.StartNew();

            try
            {
                // This is the same condition as in PrepareWavFileAsync. When it is false, the
                // user's file goes to the encoder untouched, in whatever format it has.
                bool applyProcessing = settings.SampleRate != 0 || settings.Channels != 0
                    || Math.Abs(settings.VolumeDb) > 0.01f
                    || settings.HasEQ || settings.TrimStartSeconds > 0 || settings.TrimEndSeconds > 0 || settings.Normalize;

                string encoderInputPath;
                string? tempWav = null;
                if (applyProcessing)
                {
                    progress?.Report("Processing audio...");
                    var (wavPath, wavError) = await PrepareWavFileAsync(inputPath, settings, ct);
                    if (wavPath == null)
                    {
                        result.ErrorMessage = wavError ?? "Failed to prepare WAV.";
                        return result;
                    }
                    encoderInputPath = wavPath;
                    // tempWav stays null when PrepareWavFileAsync handed back the input file
                    // itself.
                    if (wavPath != inputPath) tempWav = wavPath;
                }
                else
                {
                    // No processing: encode straight from the user's file
                    // (mp3/m4a/ogg/flac/wav).
                    encoderInputPath = inputPath;
                }

                try
                {
                    // Only a null outputPath triggers the default, which is the input path with a
                    // .wem extension.
                    if (outputPath == null)
                        outputPath = Path.ChangeExtension(inputPath, ".wem");
                    var outDir = Path.GetDirectoryName(outputPath);
                    if (!string.IsNullOrEmpty(outDir)) Directory.CreateDirectory(outDir);

                    var bitrate = OpusWemEncoder.BitrateForPreset(settings.Preset);
                    // The token passed to Task.Run only prevents the start. Once Encode is
                    // running, it continues until it finishes.
                    var encodeErr = await Task.Run(
                        () => OpusWemEncoder.Encode(encoderInputPath, outputPath, bitrate, progress), ct);

                    // Either a returned error string or a missing output file counts as failure.
                    if (encodeErr != null || !File.Exists(outputPath))
                    {
                        result.ErrorMessage = encodeErr ?? "Opus encoding produced no output file.";
                        return result;
                    }

                    result.Success = true;
                    result.OutputPath = outputPath;
                    result.OutputFileSize = new FileInfo(outputPath).Length;
                    result.Duration = sw.Elapsed;
                    progress?.Report($"Done! Opus WEM: {Path.GetFileName(outputPath)} ({result.OutputFileSize / 1024}KB)");
                }
                finally
                {
                    // Only ever deletes our own prepared temp WAV — the pass-through
                    // case has tempWav == null, so the user's file is never touched.
                    if (tempWav != null && File.Exists(tempWav))
                        try { File.Delete(tempWav); } catch { }
                }
            }
            catch (Exception ex)
            {
                result.ErrorMessage = $"Opus conversion error: {ex.Message}";
            }

            return result;
        }

        private void CreateWsourcesFile(string wsourcesPath, string wavPath, WwiseConversionSettings settings)
        {
            var dir = Path.GetDirectoryName(wavPath);
            var fileName = Path.GetFileName(wavPath);
            var conversion = settings.GetConversionName();

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            // Root is the staging folder, and Path is a file name relative to it. Conversion comes
            // from GetConversionName, the same name shown in the fallback warning.
            sb.AppendLine($"<ExternalSourcesList SchemaVersion=\"1\" Root=\"{dir}\">");
            sb.AppendLine($"  <Source Path=\"{fileName}\" Conversion=\"{conversion}\"/>");
            sb.AppendLine("</ExternalSourcesList>");

            // Encoding.UTF8 writes a byte-order mark ahead of the XML declaration.
            File.WriteAllText(wsourcesPath, sb.ToString(), System.Text.Encoding.UTF8);
        }

        private async Task<(int exitCode, string stdout, string stderr)> RunWwiseConsoleAsync(
            string arguments,
            CancellationToken ct)
        {
            try
            {
                // On non-Windows systems an .exe is run through Wine, with the exe path as the
                // first argument. A path without .exe is run directly. The "wine" set here is
                // replaced below by the resolved binary.
                var psi = new ProcessStartInfo
                {
                    // Wwise is a Windows binary; on other systems it is run through Wine.
                    FileName = OperatingSystem.IsWindows() 
                        ? _wwiseConsolePath! 
                        : (_wwiseConsolePath?.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) == true
                            ? "wine"    // Wwise is a Windows binary, needs Wine on Linux
                            : _wwiseConsolePath!),
                    Arguments = OperatingSystem.IsWindows()
                        ? arguments
                        : (_wwiseConsolePath?.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) == true
                            ? $"\"{_wwiseConsolePath}\" {arguments}"
                            : arguments),
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                // Detect Wine prefix and set WINEPREFIX so wine runs with correct environment.
                // Supports the common installation layouts:
                //   - Steam Proton:  ~/.steam/steam/steamapps/compatdata/<id>/pfx/drive_c
                //   - Plain Wine:    ~/.wine/drive_c
                //   - Bottles:       ~/.var/app/com.usebottles.bottles/data/bottles/<name>
                if (!OperatingSystem.IsWindows() && _wwiseConsolePath?.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) == true)
                {
                    var (wineBinary, winePrefix) = ResolveWineEnvironment(_wwiseConsolePath);
                    // The resolved Wine binary replaces the plain "wine" name chosen above,
                    // whether it comes from a Proton build, a system path or a Bottles runner.
                    psi.FileName = wineBinary;
                    if (!string.IsNullOrEmpty(winePrefix))
                    {
                        // WINEPREFIX is set only when the exe path matches a known prefix layout.
                        // Otherwise Wine runs with whatever prefix its own environment gives it.
                        psi.Environment["WINEPREFIX"] = winePrefix;
                    }

                    // Reduce Wine stderr noise from Windows-side debug prints that don't actually fail the build
                    psi.Environment["WINEDEBUG"] = "-all";
                }

                using var process = new Process { StartInfo = psi };
                process.Start();

                var stdoutTask = process.StandardOutput.ReadToEndAsync(ct);
                var stderrTask = process.StandardError.ReadToEndAsync(ct);
                var stdout = await stdoutTask;
                var stderr = await stderrTask;

                // ExitCode is read only after WaitForExitAsync, because it is not available while
                // the process is still running.
                await process.WaitForExitAsync(ct);

                return (process.ExitCode, stdout, stderr);
            }
            catch (Exception ex)
            {
                // Any start or wait failure returns exit code −1, with the message in the stderr
                // slot. This includes cancellation through ct. Callers treat it like any other
                // non-zero, non-2 exit.
                return (-1, "", $"Failed to start WwiseConsole: {ex.Message}");
            }
        }

        /// <summary>
        /// Resolves which Wine binary and WINEPREFIX to use based on the WwiseConsole.exe path.
        /// Returns ("wine", prefixPath) tuple.
        /// </summary>
        private static (string wineBinary, string? winePrefix) ResolveWineEnvironment(string exePath)
        {
            string? prefix = null;
            string? wineBin = "wine";

            // Match Steam Proton pattern: .../steamapps/compatdata/<appid>/pfx/drive_c
            var protonMatch = System.Text.RegularExpressions.Regex.Match(exePath,
                @"(.+?/compatdata/(\d+)/pfx)/drive_c/");
            // Match plain Wine pattern: .../.wine/drive_c
            var plainMatch = System.Text.RegularExpressions.Regex.Match(exePath, @"(.+?/\.wine)/drive_c/");
            // Match Bottles flatpak pattern: ~/.var/app/com.usebottles.bottles/data/bottles/<env>/drive_c
            var bottlesMatch = System.Text.RegularExpressions.Regex.Match(exePath,
                @"(.+?/bottles/[^/]+)/drive_c/");

            // The Proton pattern is tried first, so it wins when several could match. All three
            // patterns need forward slashes and a "/drive_c/" segment, so only Unix-style paths
            // inside a prefix match. For example,
            // "/home/user/.steam/steam/steamapps/compatdata/12345/pfx/drive_c/Audiokinetic/…"
            // gives the prefix ".../compatdata/12345/pfx" and group 2 "12345".
            if (protonMatch.Success)
            {
                prefix = protonMatch.Groups[1].Value;
                // Proton native Wine binary location
                wineBin = FindProtonWineBinary(protonMatch.Groups[2].Value);
                // When no Proton build is found, system Wine is used, but the Proton prefix stays
                // set.
                if (wineBin == null)
                    wineBin = FindSystemWine(); // fall back to system Wine
            }
            else if (plainMatch.Success)
            {
                prefix = plainMatch.Groups[1].Value;
                wineBin = FindSystemWine();
            }
            else if (bottlesMatch.Success)
            {
                prefix = bottlesMatch.Groups[1].Value;
                wineBin = FindSystemWine();
            }
            else
            {
                // Unknown path — try system Wine anyway, no prefix
                wineBin = FindSystemWine();
            }

            // wineBin is never null here, because FindSystemWine always returns a value.
            return (wineBin, prefix);
        }

        /// <summary>
        /// Locates the native Wine binary inside a Proton package directory.
        /// Returns the absolute path to wine / wine64, or null.
        /// </summary>
        private static string? FindProtonWineBinary(string appId)
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Without a home folder there is no Proton lookup. The caller then falls back to
            // system Wine.
            if (string.IsNullOrEmpty(home))
                return null;

            // Look in common Proton locations
            var rootDirs = new List<string>();

            // Steam Proton (GE / Vanilla / Experimental)
            var steamCommon = Path.Combine(home, ".steam", "steam", "steamapps", "common");
            if (Directory.Exists(steamCommon))
            {
                try
                {
                    // Under steamapps/common only folders named Proton* count, while every folder
                    // under a compatibilitytools.d directory is accepted.
                    foreach (var d in Directory.GetDirectories(steamCommon, "Proton*"))
                        rootDirs.Add(d);
                }
                catch { }
            }

            // Custom Proton builds in compatibilitytools.d folders
            foreach (var toolDir in new[]
            {
                Path.Combine(home, ".steam", "steam", "compatibilitytools.d"),
                Path.Combine(home, ".steam", "root", "compatibilitytools.d"),
                Path.Combine(home, ".local", "share", "Steam", "compatibilitytools.d"),
            })
            {
                if (Directory.Exists(toolDir))
                {
                    try { foreach (var d in Directory.GetDirectories(toolDir)) rootDirs.Add(d); }
                    catch { }
                }
            }

            // Try each Proton build directory for wine64 / wine
            foreach (var dir in rootDirs.OrderByDescending(d => d))
            {
                // Build folders are tried in descending name order, and the first existing binary
                // wins. Within one folder, files/ is checked before dist/, and wine64 before wine.
                foreach (var subPath in new[] {
                    Path.Combine(dir, "files", "bin", "wine64"),      // Proton-GE / Proton 8+
                    Path.Combine(dir, "files", "bin", "wine"),        // older builds
                    Path.Combine(dir, "dist", "bin", "wine64"),       // Wine-GE releases
                    Path.Combine(dir, "dist", "bin", "wine"),
                })
                {
                    if (File.Exists(subPath)) return subPath;
                }
            }

            return null;
        }

        /// <summary>
        /// Falls back to a system Wine installation.
        /// Checks the usual /usr and /usr/local binaries first,
        /// then the newest Wine runner installed by Bottles.
        /// </summary>
        private static string FindSystemWine()
        {
            // Fixed system paths are checked before any Bottles runner, /usr before /usr/local,
            // and wine64 before wine.
            foreach (var p in new[] { "/usr/bin/wine64", "/usr/bin/wine", "/usr/local/bin/wine64", "/usr/local/bin/wine" })
            {
                if (File.Exists(p)) return p;
            }

            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(home))
            {
                // Bottles Wine runner
                var bottlesRunners = Path.Combine(home, ".var", "app", "com.usebottles.bottles", "data", "bottles", "runners");
                if (Directory.Exists(bottlesRunners))
                {
                    try
                    {
                        // Bottles runners are tried in descending name order. The first one with
                        // bin/wine64 or bin/wine wins.
                        foreach (var runner in Directory.GetDirectories(bottlesRunners).OrderByDescending(d => d))
                        {
                            var wine64 = Path.Combine(runner, "bin", "wine64");
                            var wine = Path.Combine(runner, "bin", "wine");
                            if (File.Exists(wine64)) return wine64;
                            if (File.Exists(wine)) return wine;
                        }
                    }
                    catch { }
                }
            }

            // The bare name "wine" leaves the lookup to the PATH search that Process.Start
            // performs when shell execution is off.
            return "wine";
        }

        #endregion

        #region Preset Helpers

        /// <summary>
        /// Gets a list of all conversion presets
        /// </summary>
        public static IEnumerable<(WwiseConversionPreset preset, string name, string description)> GetAvailablePresets()
        {
            // Modern presets first, uncompressed and ADPCM last.
            yield return (WwiseConversionPreset.VorbisQualityHigh, "Vorbis High (2K19–2K25)", "Best quality (~192kbps)");
            // The Medium Vorbis and Medium Opus presets exist in the mappings elsewhere in this
            // class but are not offered in this list.
            yield return (WwiseConversionPreset.VorbisQualityLow,  "Vorbis Low (2K19–2K25)",  "Smaller files (~96kbps)");
            yield return (WwiseConversionPreset.OpusHigh,          "Opus High (2K26+)",       "Best quality (~256kbps)");
            yield return (WwiseConversionPreset.OpusLow,           "Opus Low (2K26+)",        "Smaller files (~64kbps)");
            yield return (WwiseConversionPreset.PCM,                "PCM (Uncompressed)",     "Lossless, very large files");
            yield return (WwiseConversionPreset.ADPCM,               "ADPCM",                 "Old compression, moderate size");
        }

        /// <summary>
        /// Resets the Wwise project (recreates it fresh).
        /// Clears the default project and all per-install project folders
        /// so users can self-remedy broken-project issues without editing files manually.
        /// </summary>
        public void ResetProject()
        {
            try 
            {
                // Remove the current project
                var projectPath = Path.Combine(_workDir, "WemConverter");
                if (Directory.Exists(projectPath))
                {
                    try { Directory.Delete(projectPath, true); }
                    catch { }
                }

                // Also wipe any per-install folders (WemConverter_<version>)
                if (Directory.Exists(_workDir))
                {
                    // The pattern also matches WemConverter_Legacy, so the extracted legacy
                    // templates are wiped and extracted again on the next legacy encode.
                    foreach (var dir in Directory.GetDirectories(_workDir, "WemConverter_*"))
                    {
                        try { Directory.Delete(dir, true); }
                        catch { }
                    }
                }

                // The cleared path is set again by EnsureProjectExistsAsync or
                // TrySelectInstallForPreset before the next Wwise run.
                _projectPath = null;
            }
            catch { }
        }

        /// <summary>
        /// Gets the work directory path
        /// </summary>
        public string WorkDirectory => _workDir;

        /// <summary>
        /// Cleans up temporary files
        /// </summary>
        public void Cleanup()
        {
            try
            {
                // This deletes everything under the work folder, including projects, legacy
                // templates, staging and output folders, and temporary WAVs.
                if (Directory.Exists(_workDir))
                    Directory.Delete(_workDir, true);
            }
            catch { }
        }

        #endregion

        #region Known Installations Cache

        /// <summary>
        /// Lazy access to the full set of locatable Wwise installations. Populated
        /// the first time anything asks for it; never refreshed automatically so
        /// that the UI sees a stable list during a session.
        /// Used by the "relevant version" auto-selector before encoding and
        /// the Legacy BE path that points at a 2010-2016 install.
        /// </summary>
        public IReadOnlyList<WwiseInstallation> KnownInstallations
        {
            get
            {
                if (_knownInstalls == null)
                {
                    // A failed scan caches an empty list. There is no new scan until
                    // RefreshKnownInstallations is called.
                    try { _knownInstalls = WwiseUtilities.FindWwiseInstallations(); }
                    catch { _knownInstalls = new List<WwiseInstallation>(); }
                }
                return _knownInstalls;
            }
        }

        /// <summary>
        /// Forces a fresh scan, e.g. if the user just installed a new Wwise version
        /// while the app was running.
        /// </summary>
        public void RefreshKnownInstallations()
        {
            try { _knownInstalls = WwiseUtilities.FindWwiseInstallations(); }
            catch { _knownInstalls = new List<WwiseInstallation>(); }
        }

        /// <summary>
        /// Maps a conversion preset to the codec family string used in install
        /// metadata, e.g. VorbisQualityHigh → "Vorbis".
        /// </summary>
        public static string CodecFamilyForPreset(WwiseConversionPreset preset) => preset switch
        {
            WwiseConversionPreset.VorbisQualityHigh    => "Vorbis",
            WwiseConversionPreset.VorbisQualityMedium  => "Vorbis",
            WwiseConversionPreset.VorbisQualityLow     => "Vorbis",
            WwiseConversionPreset.OpusHigh             => "Opus",
            WwiseConversionPreset.OpusMedium           => "Opus",
            WwiseConversionPreset.OpusLow              => "Opus",
            WwiseConversionPreset.PCM                  => "PCM",
            WwiseConversionPreset.ADPCM                => "ADPCM",
            _                                          => "Vorbis",
        };

        /// <summary>
        /// Switches WwiseConsole to the most relevant install available for the
        /// given conversion preset. Selection rules:
        ///
        /// Legacy mode: the oldest install whose SupportedCodecs list
        ///      advertises the requested codec.
        /// Default mode: keep the current install if it supports the codec,
        ///      otherwise the newest install that supports it.
        /// </summary>
        private void TrySelectInstallForPreset(WwiseConversionPreset preset, bool preferLegacy = false)
        {
            var installs = KnownInstallations;
            // With no known installs, whatever DetectWwise found stays selected.
            if (installs.Count == 0) return;

            var codec = CodecFamilyForPreset(preset);

            // 1. Outside legacy mode, keep the current install when it already
            //    supports the codec.
            if (!preferLegacy)
            {
                // The current install is matched by comparing its CLI path with _wwiseConsolePath,
                // ignoring case.
                var current = installs.FirstOrDefault(i =>
                    !string.IsNullOrEmpty(_wwiseConsolePath) &&
                    string.Equals(i.WwiseCliPath, _wwiseConsolePath, StringComparison.OrdinalIgnoreCase));

                if (current != null && current.SupportedCodecs.Contains(codec))
                {
                    return; // current install already handles this codec
                }
            }

            // 2. Pick the right install for the codec.
            var capable = installs
                .Where(i => !string.IsNullOrEmpty(i.WwiseCliPath)
                            && i.SupportedCodecs.Contains(codec))
                .ToList();

            // Versions are sorted as text: legacy mode takes the lowest and default mode takes the
            // highest.
            var best = preferLegacy
                ? capable.OrderBy(i => i.Version).FirstOrDefault()
                : capable.OrderByDescending(i => i.Version).FirstOrDefault();

            // When no install supports the codec, the selection is left unchanged, and the
            // availability check in ConvertToWemAsync decides what happens.
            if (best == null) return;

            if (string.Equals(best.WwiseCliPath, _wwiseConsolePath, StringComparison.OrdinalIgnoreCase))
                return; // already on the right install

            _wwiseConsolePath = best.WwiseCliPath;

            // Per-version project dir so swapping installs doesn't carry stale ids
            // from the other Wwise version.
            var projDirSafe = string.Concat(best.Version.Where(c => char.IsLetterOrDigit(c) || c == '.'));
            // Only letters, digits and dots survive in the folder name. For example,
            // "2024.1.5.8679" stays as it is, and "2019.2 (64-bit)" becomes "2019.264bit".
            var projDir = Path.Combine(_workDir, $"WemConverter_{projDirSafe}");
            Directory.CreateDirectory(projDir);
            _projectPath = Path.Combine(projDir, "WemConverter.wproj");
        }

        #endregion

        #region Minimal Project Files

        /// <summary>
        /// Generates the minimum viable Wwise project files for a Wwise 2015 install:
        ///   - .wproj with the project info, platform, languages and work units
        ///   - Work units for each of the standard folders
        ///   - Actor-Mixer and SoundBanks work units that reference our source asset
        ///
        /// Returns an error message string if generation fails, or null on success.
        /// </summary>
        private string? GenerateLegacyWwiseProject(string projectDir, string projectName, string platform)
        {
            try
            {
                Directory.CreateDirectory(projectDir);

                // Stable UUIDs used in the metadata file tree. They just need
                // to be unique within the tree.
                var converterSoundId  = "{11111111-1111-1111-1111-111111111111}";
                var converterBankId   = "{22222222-2222-2222-2222-222222222222}";
                var workUnitConvId    = "{44444444-4444-4444-4444-444444444444}";
                // These IDs cross-reference each other. The sound ID reappears in the SoundBank's
                // inclusion list, and each work unit's document ID equals its entry in the .wproj.
                // Changing one requires changing the other.
                var projectGuid       = "{55555555-5555-5555-5555-555555555555}";

                // Ensure all standard Wwise folders exist.
                string[] stdDirs = {
                    "Actor-Mixer Hierarchy", "Events", "SoundBanks",
                    "Conversion Settings", "Interactive Music Hierarchy",
                    "Master-Mixer Hierarchy", "States", "Switches",
                    "Game Parameters", "Effects", "Presets",
                    "Triggers", "Virtual Acoustics",
                    "Originals", Path.Combine("Originals", "SFX"), Path.Combine("Originals", "Voices")
                };
                foreach (var d in stdDirs)
                    Directory.CreateDirectory(Path.Combine(projectDir, d));

                // Dummy WAV so Wwise has a valid asset reference (will be replaced by real audio).
                var dummyWav = Path.Combine(projectDir, "Originals", "SFX", "source.wav");
                // The file is written only when absent, so an existing source.wav is kept.
                if (!File.Exists(dummyWav))
                {
                    // This is 1024 samples of 48 kHz mono silence: about 21 ms and 2048 data
                    // bytes.
                    var silence = BuildSilenceWav(1024, 48000, 1);
                    File.WriteAllBytes(dummyWav, silence);
                }

                // --- .wproj (project root) ---
                var wprojPath = Path.Combine(projectDir, projectName + ".wproj");
                var sb = new System.Text.StringBuilder();
                sb.Append($"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n");
                sb.Append($"<WwiseDocument Type=\"WorkUnit\" ID=\"{projectGuid}\" SchemaVersion=\"86\">\n");
                sb.Append($"  <ProjectInfo>\n");
                sb.Append($"    <Project Name=\"{projectName}\" ID=\"{projectGuid}\">\n");
                sb.Append($"      <PropertyList>\n");
                sb.Append($"        <Property Name=\"OriginalsPath\" Type=\"string\" Value=\"Originals\"/>\n");
                sb.Append($"        <Property Name=\"SoundBankHeaderFilePath\" Type=\"string\" Value=\"GeneratedSoundBanks\"/>\n");
                sb.Append($"        <Property Name=\"SoundBankPath\" Type=\"string\" Value=\"GeneratedSoundBanks\"/>\n");
                sb.Append($"        <Property Name=\"CacheFolder\" Type=\"string\" Value=\".cache\"/>\n");
                sb.Append($"        <Property Name=\"WwiseVersionWhenCreated\" Type=\"string\" Value=\"Branch=wwise_v2015.1|VersionName=v2015.1.9\"/>\n");
                sb.Append($"      </PropertyList>\n");
                sb.Append($"      <Platforms>\n");
                // The one platform name is used as the platform, its reference and its base.
                sb.Append($"        <Platform Name=\"{platform}\" ReferencePlatform=\"{platform}\">\n");
                sb.Append($"          <BasePlatform Name=\"{platform}\"/>\n");
                sb.Append($"        </Platform>\n");
                sb.Append($"      </Platforms>\n");
                sb.Append($"      <Languages>\n");
                sb.Append($"        <Language Name=\"SFX\" ID=\"{{00000000-0000-0000-0000-000000000000}}\"/>\n");
                sb.Append($"        <Language Name=\"English(US)\" ID=\"{{AAAAAAAA-0000-0000-0000-000000000000}}\"/>\n");
                sb.Append($"      </Languages>\n");
                sb.Append($"      <DefaultLanguage>English(US)</DefaultLanguage>\n");
                sb.Append($"      <WorkUnits>\n");
                sb.Append($"        <WorkUnit Name=\"Actor-Mixer Hierarchy\" ID=\"{{5EA7BBF8-64C0-4A50-8821-A07E8BE21D68}}\" PersistMode=\"Standalone\"/>\n");
                sb.Append($"        <WorkUnit Name=\"Events\" ID=\"{{EFA7BBF8-64C0-4A50-8821-A07E8BE21D68}}\" PersistMode=\"Standalone\"/>\n");
                sb.Append($"        <WorkUnit Name=\"SoundBanks\" ID=\"{{5BA7BBF8-64C0-4A50-8821-A07E8BE21D68}}\" PersistMode=\"Standalone\"/>\n");
                sb.Append($"        <WorkUnit Name=\"Master-Mixer Hierarchy\" ID=\"{{B4A7BBF8-64C0-4A50-8821-A07E8BE21D68}}\" PersistMode=\"Standalone\"/>\n");
                sb.Append($"        <WorkUnit Name=\"Conversion Settings\" ID=\"{{C0A7BBF8-64C0-4A50-8821-A07E8BE21D68}}\" PersistMode=\"Standalone\"/>\n");
                sb.Append($"        <WorkUnit Name=\"Interactive Music Hierarchy\" ID=\"{{D0A7BBF8-64C0-4A50-8821-A07E8BE21D68}}\" PersistMode=\"Standalone\"/>\n");
                sb.Append($"        <WorkUnit Name=\"States\" ID=\"{{E0A7BBF8-64C0-4A50-8821-A07E8BE21D68}}\" PersistMode=\"Standalone\"/>\n");
                sb.Append($"        <WorkUnit Name=\"Switches\" ID=\"{{E1A7BBF8-64C0-4A50-8821-A07E8BE21D68}}\" PersistMode=\"Standalone\"/>\n");
                sb.Append($"        <WorkUnit Name=\"Game Parameters\" ID=\"{{E2A7BBF8-64C0-4A50-8821-A07E8BE21D68}}\" PersistMode=\"Standalone\"/>\n");
                sb.Append($"        <WorkUnit Name=\"Effects\" ID=\"{{E3A7BBF8-64C0-4A50-8821-A07E8BE21D68}}\" PersistMode=\"Standalone\"/>\n");
                sb.Append($"        <WorkUnit Name=\"Presets\" ID=\"{{E4A7BBF8-64C0-4A50-8821-A07E8BE21D68}}\" PersistMode=\"Standalone\"/>\n");
                sb.Append($"        <WorkUnit Name=\"Triggers\" ID=\"{{E5A7BBF8-64C0-4A50-8821-A07E8BE21D68}}\" PersistMode=\"Standalone\"/>\n");
                sb.Append($"        <WorkUnit Name=\"Virtual Acoustics\" ID=\"{{E6A7BBF8-64C0-4A50-8821-A07E8BE21D68}}\" PersistMode=\"Standalone\"/>\n");
                sb.Append($"      </WorkUnits>\n");
                sb.Append($"    </Project>\n");
                sb.Append($"  </ProjectInfo>\n");
                sb.Append($"</WwiseDocument>\n");
                // The project files are written as UTF-8 without a byte-order mark.
                File.WriteAllText(wprojPath, sb.ToString(), new System.Text.UTF8Encoding(false));

                // --- Actor-Mixer Hierarchy work unit with our source sound ---
                var amhPath = Path.Combine(projectDir, "Actor-Mixer Hierarchy", "Default Work Unit.wwu");
                // The AudioFile path is relative to the OriginalsPath set in the .wproj, which
                // resolves to Originals/SFX/source.wav written above.
                var amhContent = $"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n" +
                    $"<WwiseDocument Type=\"WorkUnit\" ID=\"{{5EA7BBF8-64C0-4A50-8821-A07E8BE21D68}}\" SchemaVersion=\"86\">\n" +
                    $"  <ActorMixerHierarchy>\n" +
                    $"    <WorkUnit Name=\"Actor-Mixer Hierarchy\" ID=\"{{5EA7BBF8-64C0-4A50-8821-A07E8BE21D68}}\" PersistMode=\"Standalone\">\n" +
                    $"      <ChildrenList>\n" +
                    $"        <Sound Name=\"source\" ID=\"{converterSoundId}\">\n" +
                    $"          <AudioFileSource Name=\"source\" ID=\"{workUnitConvId}\" Language=\"SFX\">\n" +
                    $"            <AudioFile>SFX\\source.wav</AudioFile>\n" +
                    $"          </AudioFileSource>\n" +
                    $"        </Sound>\n" +
                    $"      </ChildrenList>\n" +
                    $"    </WorkUnit>\n" +
                    $"  </ActorMixerHierarchy>\n" +
                    $"</WwiseDocument>\n";
                File.WriteAllText(amhPath, amhContent, new System.Text.UTF8Encoding(false));

                // --- SoundBanks work unit referencing the source sound ---
                var sbsPath = Path.Combine(projectDir, "SoundBanks", "Default Work Unit.wwu");
                // The bank includes the sound by its ID, so converterSoundId must match the
                // Actor-Mixer entry.
                var sbsContent = $"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n" +
                    $"<WwiseDocument Type=\"WorkUnit\" ID=\"{{5BA7BBF8-64C0-4A50-8821-A07E8BE21D68}}\" SchemaVersion=\"86\">\n" +
                    $"  <SoundBanks>\n" +
                    $"    <WorkUnit Name=\"SoundBanks\" ID=\"{{5BA7BBF8-64C0-4A50-8821-A07E8BE21D68}}\" PersistMode=\"Standalone\">\n" +
                    $"      <ChildrenList>\n" +
                    $"        <SoundBank Name=\"Converter\" ID=\"{converterBankId}\">\n" +
                    $"          <ReferenceList>\n" +
                    $"            <Reference Name=\"Inclusions\">\n" +
                    $"              <ObjectRef Name=\"source\" ID=\"{converterSoundId}\"/>\n" +
                    $"            </Reference>\n" +
                    $"          </ReferenceList>\n" +
                    $"        </SoundBank>\n" +
                    $"      </ChildrenList>\n" +
                    $"    </WorkUnit>\n" +
                    $"  </SoundBanks>\n" +
                    $"</WwiseDocument>\n";
                File.WriteAllText(sbsPath, sbsContent, new System.Text.UTF8Encoding(false));

                // --- Remaining folders with empty-but-valid work units ---
                foreach (var dir in new[] {
                    "Events", "Conversion Settings", "Interactive Music Hierarchy",
                    "Master-Mixer Hierarchy", "States", "Switches", "Game Parameters",
                    "Effects", "Presets", "Triggers", "Virtual Acoustics"
                })
                {
                    var wuPath = Path.Combine(projectDir, dir, "Default Work Unit.wwu");
                    // The remaining work units carry no ID and no children.
                    var wuContent = $"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n" +
                        $"<WwiseDocument Type=\"WorkUnit\" SchemaVersion=\"86\">\n" +
                        $"  <WorkUnit Name=\"{dir}\" PersistMode=\"Standalone\"/>\n" +
                        $"</WwiseDocument>\n";
                    File.WriteAllText(wuPath, wuContent, new System.Text.UTF8Encoding(false));
                }

                return null;
            }
            catch (Exception ex)
            {
                // Failures come back as a message rather than an exception, matching the
                // null-on-success contract.
                return $"Project generation threw: {ex.Message}";
            }
        }

        /// <summary>
        /// Builds a minimal PCM wave file. Used as a dummy source when no real
        /// audio is provided — Wwise needs something valid to bootstrap from.
        /// </summary>
        private static byte[] BuildSilenceWav(int durationSamples, int sampleRate, int channels)
        {
            short bitsPerSample = 16;
            // This is bytes per sample (2 for 16-bit), not per frame. The frame alignment written
            // below is channels × this value.
            int blockAlign = bitsPerSample / 8;
            int byteRate = sampleRate * channels * blockAlign;
            int dataSize = durationSamples * channels * blockAlign;
            // The RIFF size field excludes the 8-byte RIFF header: 36 = 4 for "WAVE" + 24 for the
            // fmt chunk + 8 for the data header. For 1024 mono samples the field holds 2084, and
            // the file is 2092 bytes.
            int totalSize = 36 + dataSize;

            using var ms = new MemoryStream();
            using (var bw = new BinaryWriter(ms))
            {
                // RIFF header
                bw.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
                bw.Write(totalSize);
                bw.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));

                // fmt chunk
                bw.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
                bw.Write(16);
                bw.Write((short)1); // PCM
                bw.Write((short)channels);
                bw.Write(sampleRate);
                bw.Write(byteRate);
                bw.Write((short)(channels * blockAlign));
                bw.Write(bitsPerSample);

                // data chunk
                bw.Write(System.Text.Encoding.ASCII.GetBytes("data"));
                bw.Write(dataSize);
                // Zero bytes are silence for signed 16-bit PCM.
                bw.Write(new byte[dataSize]);

                bw.Flush();
                return ms.ToArray();
            }
        }

        #endregion

        #region Parametric EQ Filter

        /// <summary>
        /// Parametric EQ using a BiQuad (2nd-order) peaking filter
        /// at the given frequency and gain, with a fixed Q of 1.0.
        /// </summary>
        private class ParametricEQSampleProvider : ISampleProvider
        {
            private readonly ISampleProvider _source;
            private readonly float _frequency;
            private readonly float _gainDb;
            private readonly int _channels;
            private readonly float[] _x1, _x2, _y1, _y2;
            private float _a0, _a1, _a2, _b1, _b2;
            private bool _initialized;

            public WaveFormat WaveFormat => _source.WaveFormat;

            public ParametricEQSampleProvider(ISampleProvider source, float frequency, float gainDb, float q = 1.0f)
            {
                _source = source;
                _frequency = frequency;
                _gainDb = gainDb;
                // The channel count is fixed when the filter is built, and the four history arrays
                // are sized to it. The filter must wrap a source whose format no longer changes.
                _channels = source.WaveFormat.Channels;
                _x1 = new float[_channels];
                _x2 = new float[_channels];
                _y1 = new float[_channels];
                _y2 = new float[_channels];
            }

            private void InitializeCoefficients(int sampleRate)
            {
                // The coefficients are computed only once, on the first read that returns samples,
                // from the sample rate seen at that moment. Later reads reuse them, so the
                // upstream rate must not change after that first read.
                if (_initialized) return;
                _initialized = true;

                // a is the square root of the linear peak gain, which is why the divisor is 40 and
                // not 20. At +6 dB, a ≈ 1.413 and the peak amplitude gain is a² ≈ 1.995. At −6 dB,
                // a ≈ 0.708.
                float a = MathF.Pow(10f, _gainDb / 40f);
                // This is the normalized centre frequency in radians per sample. For example, 100
                // Hz at 48000 Hz gives w ≈ 0.01309, and 8000 Hz at 48000 Hz gives w ≈ 1.047.
                float w = 2f * MathF.PI * _frequency / sampleRate;
                float cos = MathF.Cos(w);
                // With Q fixed at 1 the bandwidth term is sin(w) / (2·Q), which is sin(w) / 2. The
                // q argument passed to the constructor has no effect on this value.
                float sin = MathF.Sin(w) / 2f * 1.0f; // fixed Q = 1.0

                // Every coefficient is divided by the leading denominator term (1 + alpha / a), so
                // the recurrence in Read can treat the output coefficient as 1. For a peaking
                // filter the two x[n-1] and y[n-1] coefficients are equal, so _a1 and _b1 hold the
                // same value.
                float norm = 1f + sin / a;
                _a0 = (1f + sin * a) / norm;
                _a1 = (-2f * cos) / norm;
                _a2 = (1f - sin * a) / norm;
                _b1 = (-2f * cos) / norm;
                _b2 = (1f - sin / a) / norm;
            }

            public int Read(float[] buffer, int offset, int count)
            {
                int samples = _source.Read(buffer, offset, count);
                if (samples == 0) return 0;

                InitializeCoefficients(WaveFormat.SampleRate);

                for (int i = 0; i < samples; i++)
                {
                    // The channel index is taken from the position inside this call's block. The
                    // per-channel history therefore stays aligned only while every read starts on
                    // a frame boundary and returns whole frames.
                    int ch = i % _channels;
                    float input = buffer[offset + i];
                    float output = _a0 * input + _a1 * _x1[ch] + _a2 * _x2[ch]
                                                - _b1 * _y1[ch] - _b2 * _y2[ch];
                    _x2[ch] = _x1[ch]; _x1[ch] = input;
                    _y2[ch] = _y1[ch]; _y1[ch] = output;
                    buffer[offset + i] = output;
                }
                return samples;
            }
        }

        /// <summary>
        /// Sample provider that skips initial samples.
        /// </summary>
        private class OffsetSampleProvider : ISampleProvider
        {
            private readonly ISampleProvider _source;
            private bool _skipped;
            public TimeSpan SkipOver { get; set; }
            public WaveFormat WaveFormat => _source.WaveFormat;

            public OffsetSampleProvider(ISampleProvider source)
            {
                _source = source;
            }

            public int Read(float[] buffer, int offset, int count)
            {
                // A SkipOver of zero or less makes this provider a plain pass-through from the
                // very first read.
                if (!_skipped && SkipOver.TotalSeconds > 0)
                {
                    // The skip length is counted in interleaved samples at the source's rate and
                    // channel count. For example, 1.5 s of 44100 Hz stereo is 66150 frames × 2 =
                    // 132300 samples.
                    var skipSamples = (int)(SkipOver.TotalSeconds * WaveFormat.SampleRate * WaveFormat.Channels);
                    // The discard buffer is capped at 44100 × channels samples. A long trim is
                    // therefore read away in chunks instead of allocating the whole skipped span
                    // at once.
                    var discard = new float[Math.Min(skipSamples, 44100 * WaveFormat.Channels)];
                    while (skipSamples > 0)
                    {
                        int toRead = Math.Min(skipSamples, discard.Length);
                        int read = _source.Read(discard, 0, toRead);
                        // If the source ends before the skip completes, the loop stops early. The
                        // following read then returns 0, so a trim longer than the file yields
                        // empty audio.
                        if (read == 0) break;
                        skipSamples -= read;
                    }
                    // The skip happens at most once, during the first Read call, whatever count
                    // that caller asked for.
                    _skipped = true;
                }
                return _source.Read(buffer, offset, count);
            }
        }

        #endregion
    }
}
