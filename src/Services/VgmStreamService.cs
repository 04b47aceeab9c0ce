/*
 * Runs the external vgmstream-cli tool as a child process and turns its text output into sound
 * metadata or decoded audio. Detect or SetExecutablePath must set the tool path first. After that,
 * every public query checks IsAvailable and starts the process through RunVgmstreamAsync. The "-m"
 * metadata text is parsed with the shared static regexes: ParseFileInfo handles a whole file and
 * ParseSubsongInfo handles one subsong. GetAllSubsongsAsync chains the two to list every sound in
 * a container. Most failures set the shared _lastError field and return null. A missing tool makes
 * the info and decode methods throw, while GetDurationInfoAsync just returns null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SoundFactory.Models;

namespace SoundFactory.Services
{
    /// <summary>
    /// Keeps no process open between calls: each query starts its own process and disposes it
    /// before returning.
    /// </summary>
    public class VgmStreamService : IDisposable
    {
        /// <summary>
        /// Full path of the executable. It stays empty until Detect, FindVgmstream or
        /// SetExecutablePath finds an existing file, and IsAvailable treats empty as not available.
        /// </summary>
        private string _vgmstreamPath;
        private bool _disposed;
        /// <summary>
        /// Message of the most recent failure. Successful calls mostly leave it as it is, so it may
        /// describe an older failure; only a successful SetExecutablePath resets it to null.
        /// </summary>
        private string _lastError;

        // Pre-compiled regex patterns (avoid recompilation on every call)
        private static readonly Regex s_subsongCountRegex = new(@"stream count:\s*(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex s_formatRegex = new(@"metadata from:\s*(.+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex s_channelsRegex = new(@"channels:\s*(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex s_sampleRateRegex = new(@"sample rate:\s*(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Tried before s_samplesRegex because the looser "samples:" pattern would also match
        /// inside a "stream total samples:" line.
        /// </summary>
        private static readonly Regex s_streamSamplesRegex = new(@"stream total samples:\s*(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex s_samplesRegex = new(@"samples:\s*(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex s_codecRegex = new(@"encoding:\s*(.+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Both loop patterns need the word "samples" after the number, so only lines giving the
        /// loop point as a sample count match.
        /// </summary>
        private static readonly Regex s_loopStartRegex = new(@"loop start:\s*(\d+)\s+samples", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex s_loopEndRegex = new(@"loop end:\s*(\d+)\s+samples", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex s_streamNameRegex = new(@"stream name:\s*(.+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex s_bitrateRegex = new(@"bitrate:\s*(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// The constructor only sets an empty path, so IsAvailable stays false until Detect or
        /// SetExecutablePath is called.
        /// </summary>
        public VgmStreamService()
        {
            _vgmstreamPath = string.Empty;
        }

        /// <summary>
        /// The vgmstream-cli saved on the Settings page wins while its file exists; else the
        /// search's copy.
        /// </summary>
        public void Detect()
        {
            // File.Exists is false for a null or empty string, so an unset setting falls through
            // to the search just like a saved file that was deleted.
            string saved = AppSettingsService.Current.VgmstreamPath;
            if (File.Exists(saved))
                SetExecutablePath(saved);
            else
                FindVgmstream();
        }

        private void FindVgmstream()
        {
            // Candidates are tried in list order. A copy beside the application wins over one in
            // the current directory, and in each folder the .exe name comes before the bare Unix
            // name.
            var appDir = AppContext.BaseDirectory;
            var possiblePaths = new System.Collections.Generic.List<string>
            {
                Path.Combine(appDir, "vgmstream", "vgmstream-cli.exe"),
                Path.Combine(appDir, "vgmstream-cli.exe"),
                Path.Combine(appDir, "vgmstream", "vgmstream-cli"),
                Path.Combine(appDir, "vgmstream-cli"),
                Path.Combine(Environment.CurrentDirectory, "vgmstream", "vgmstream-cli.exe"),
                Path.Combine(Environment.CurrentDirectory, "vgmstream-cli.exe"),
                Path.Combine(Environment.CurrentDirectory, "vgmstream", "vgmstream-cli"),
                Path.Combine(Environment.CurrentDirectory, "vgmstream-cli")
            };

            // On Unix/macOS, also check common system paths
            if (!OperatingSystem.IsWindows())
            {
                // System paths are added after the local ones and only when not running on
                // Windows.
                possiblePaths.AddRange(new[] {
                    "/usr/bin/vgmstream-cli",
                    "/usr/local/bin/vgmstream-cli",
                    "/usr/bin/vgmstream123",
                });
            }

            // The first existing path wins and the search stops; an earlier _lastError is not
            // cleared on success.
            foreach (var path in possiblePaths)
            {
                if (File.Exists(path))
                {
                    _vgmstreamPath = path;
                    return;
                }
            }

            // When nothing is found, _vgmstreamPath keeps its previous value and the message lists
            // every candidate, one per line.
            _lastError = "vgmstream-cli not found. Searched in:\n" + string.Join("\n", possiblePaths);
        }

        /// <summary>
        /// Checks the disk on every read, so a tool deleted after detection makes this false.
        /// </summary>
        public bool IsAvailable => !string.IsNullOrEmpty(_vgmstreamPath) && File.Exists(_vgmstreamPath);

        public string ExecutablePath => _vgmstreamPath;

        public string? LastError => _lastError;

        /// <summary>
        /// An invalid path leaves the current one in place and only records the error.
        /// </summary>
        public void SetExecutablePath(string path)
        {
            if (File.Exists(path))
            {
                _vgmstreamPath = path;
                _lastError = null;
            }
            else
            {
                _lastError = $"File not found: {path}";
            }
        }

        /// <summary>
        /// Runs the tool with "-m" on the whole file. A non-zero exit code gives null with stderr
        /// in LastError. A missing tool or input file sets LastError and then throws.
        /// </summary>
        public async Task<SoundFileInfo?> GetFileInfoAsync(string filePath, CancellationToken ct = default)
        {
            if (!IsAvailable)
            {
                _lastError = "vgmstream-cli not found at: " + _vgmstreamPath;
                throw new InvalidOperationException(_lastError);
            }

            if (!File.Exists(filePath))
            {
                _lastError = $"File not found: {filePath}";
                throw new FileNotFoundException("File not found", filePath);
            }

            var (exitCode, output, error) = await RunVgmstreamAsync(new[] { "-m", filePath }, ct).ConfigureAwait(false);

            if (exitCode != 0)
            {
                _lastError = $"vgmstream failed (exit code {exitCode}): {error}";
                return null;
            }

            return ParseFileInfo(output, filePath);
        }

        /// <summary>
        /// Sends the subsong index with "-s"; GetAllSubsongsAsync passes indexes starting at 1.
        /// Unlike GetFileInfoAsync, it does not check that the input file exists, so a bad path
        /// shows up as a failed exit code and a null result.
        /// </summary>
        public async Task<SoundEntry?> GetSubsongInfoAsync(string filePath, int subsongIndex, CancellationToken ct = default)
        {
            if (!IsAvailable)
            {
                _lastError = "vgmstream-cli not found";
                throw new InvalidOperationException(_lastError);
            }

            var (exitCode, output, error) = await RunVgmstreamAsync(new[] { "-m", "-s", subsongIndex.ToString(), filePath }, ct).ConfigureAwait(false);

            if (exitCode != 0)
            {
                _lastError = $"vgmstream failed for subsong {subsongIndex}: {error}";
                return null;
            }

            return ParseSubsongInfo(output, subsongIndex, filePath);
        }

        /// <summary>
        /// Starts one process for the file info and then one per subsong, one after another, so the
        /// cost grows with the subsong count. Subsongs whose query returns null are left out, so
        /// the list can be shorter than the count. Exceptions from GetFileInfoAsync propagate to
        /// the caller.
        /// </summary>
        public async Task<List<SoundEntry>> GetAllSubsongsAsync(string filePath, IProgress<int>? progress = null, CancellationToken ct = default)
        {
            var sounds = new List<SoundEntry>();

            var fileInfo = await GetFileInfoAsync(filePath, ct).ConfigureAwait(false);
            if (fileInfo == null) return sounds;

            var subsongCount = fileInfo.SubsongCount;
            // A count of zero or less is treated as one, so a single-stream file is still queried
            // once with index 1.
            if (subsongCount <= 0) subsongCount = 1;

            for (int i = 1; i <= subsongCount; i++)
            {
                // Checked once per subsong so cancellation can stop the loop between processes.
                // Inside RunVgmstreamAsync, cancellation is caught and becomes an exit code of -1,
                // so it does not throw there.
                ct.ThrowIfCancellationRequested();

                var subsong = await GetSubsongInfoAsync(filePath, i, ct).ConfigureAwait(false);
                if (subsong != null)
                {
                    sounds.Add(subsong);
                }

                // Reports whole percent after each subsong; with 3 subsongs it reports 33, 66 and
                // 100. Multiplying before dividing keeps integer division from giving 0 for every
                // step but the last.
                progress?.Report(i * 100 / subsongCount);
            }

            return sounds;
        }

        /// <summary>
        /// Without an outputPath it writes a uniquely named .wav in the temp folder. The file is
        /// not deleted here, so the caller owns it. Null means the run failed or wrote no file.
        /// </summary>
        public async Task<string?> DecodeToWavAsync(string filePath, int subsongIndex, string? outputPath = null, CancellationToken ct = default)
        {
            if (!IsAvailable)
            {
                _lastError = "vgmstream-cli not found";
                throw new InvalidOperationException(_lastError);
            }

            if (outputPath == null)
            {
                outputPath = Path.Combine(Path.GetTempPath(), $"pck_sound_{Guid.NewGuid():N}.wav");
            }

            var args = new[] { "-s", subsongIndex.ToString(), "-o", outputPath, filePath };
            var (exitCode, _, error) = await RunVgmstreamAsync(args, ct).ConfigureAwait(false);

            // A zero exit code alone is not enough: the output file must also exist for the call
            // to count as a success.
            if (exitCode == 0 && File.Exists(outputPath))
            {
                return outputPath;
            }

            _lastError = $"Decode failed: {error}";
            return null;
        }

        /// <summary>
        /// Decodes into a uniquely named temp file, returns its bytes in memory and deletes the
        /// file afterwards. Null means the run failed or produced no file.
        /// </summary>
        public async Task<byte[]?> DecodeToRawAsync(string filePath, int subsongIndex, CancellationToken ct = default)
        {
            if (!IsAvailable)
            {
                _lastError = "vgmstream-cli not found";
                throw new InvalidOperationException(_lastError);
            }

            var tempFile = Path.Combine(Path.GetTempPath(), $"pck_raw_{Guid.NewGuid():N}.raw");
            try
            {
                var args = new[] { "-s", subsongIndex.ToString(), "-p", "-o", tempFile, filePath };
                var (exitCode, _, error) = await RunVgmstreamAsync(args, ct).ConfigureAwait(false);

                if (exitCode == 0 && File.Exists(tempFile))
                {
                    // The read also takes the token, so cancellation during the read still reaches
                    // the finally block.
                    return await File.ReadAllBytesAsync(tempFile, ct).ConfigureAwait(false);
                }

                _lastError = $"Raw decode failed: {error}";
                return null;
            }
            finally
            {
                // Runs after success, failure and cancellation alike, so the temp file is removed
                // whichever way the decode ended.
                if (File.Exists(tempFile))
                    File.Delete(tempFile);
            }
        }

        /// <summary>
        /// Returns the exit code together with all of stdout and stderr. Any exception, including a
        /// failed start or a cancellation, is caught and returned as exit code -1 with the message
        /// as the error text. Callers therefore see it as an ordinary failure.
        /// </summary>
        private async Task<(int exitCode, string output, string error)> RunVgmstreamAsync(string[] arguments, CancellationToken ct)
        {
            try
            {
                // Shell execution is turned off so both streams can be redirected. The working
                // directory is the tool's own folder, or the application folder when the path has
                // no directory part.
                var psi = new ProcessStartInfo
                {
                    FileName = _vgmstreamPath,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(_vgmstreamPath) ?? AppContext.BaseDirectory
                };
                // ArgumentList passes each argument as its own item, so file paths with spaces
                // need no manual quoting.
                foreach (var argument in arguments)
                    psi.ArgumentList.Add(argument);

                using var process = new Process { StartInfo = psi };
                process.Start();

                // Both streams are read at the same time and before waiting for exit. If the child
                // filled a pipe that nobody was reading, it would block and WaitForExitAsync would
                // never complete.
                var outputTask = process.StandardOutput.ReadToEndAsync(ct);
                var errorTask = process.StandardError.ReadToEndAsync(ct);

                await process.WaitForExitAsync(ct).ConfigureAwait(false);

                var output = await outputTask.ConfigureAwait(false);
                var error = await errorTask.ConfigureAwait(false);

                // ExitCode is read here, while the process object is still alive inside its using
                // scope.
                return (process.ExitCode, output, error);
            }
            catch (Exception ex)
            {
                _lastError = $"Failed to run vgmstream: {ex.Message}";
                return (-1, string.Empty, ex.Message);
            }
        }



        /// <summary>
        /// A missing "stream count:" line means one subsong. FormatName stays null when there is no
        /// "metadata from:" line. int.Parse throws if the count does not fit in an int.
        /// </summary>
        private SoundFileInfo ParseFileInfo(string output, string filePath)
        {
            var info = new SoundFileInfo
            {
                FilePath = filePath,
                FileName = Path.GetFileName(filePath)
            };

            var subsongCountMatch = s_subsongCountRegex.Match(output);
            info.SubsongCount = subsongCountMatch.Success ? int.Parse(subsongCountMatch.Groups[1].Value) : 1;

            var formatMatch = s_formatRegex.Match(output);
            if (formatMatch.Success)
                info.FormatName = formatMatch.Groups[1].Value.Trim();

            return info;
        }

        /// <summary>
        /// Each field is set only when its line is found; missing lines keep the SoundEntry
        /// defaults. Name starts as "Sound" plus the index padded to four digits, so subsong 7
        /// becomes "Sound 0007", and a non-blank stream name replaces it.
        /// </summary>
        private SoundEntry ParseSubsongInfo(string output, int subsongIndex, string filePath)
        {
            var entry = new SoundEntry
            {
                SubsongIndex = subsongIndex,
                Name = $"Sound {subsongIndex:D4}"
            };

            var channelsMatch = s_channelsRegex.Match(output);
            if (channelsMatch.Success)
                entry.Channels = int.Parse(channelsMatch.Groups[1].Value);

            var sampleRateMatch = s_sampleRateRegex.Match(output);
            if (sampleRateMatch.Success)
                entry.SampleRate = int.Parse(sampleRateMatch.Groups[1].Value);

            var samplesMatch = s_streamSamplesRegex.Match(output);
            // The plain "samples:" pattern is used only when no "stream total samples:" line
            // exists.
            if (!samplesMatch.Success)
                samplesMatch = s_samplesRegex.Match(output);
            if (samplesMatch.Success)
                entry.TotalSamples = long.Parse(samplesMatch.Groups[1].Value);

            var codecMatch = s_codecRegex.Match(output);
            if (codecMatch.Success)
                entry.Codec = codecMatch.Groups[1].Value.Trim();

            var loopStartMatch = s_loopStartRegex.Match(output);
            var loopEndMatch = s_loopEndRegex.Match(output);
            // A loop is recorded only when both the start and the end are found; one without the
            // other leaves HasLoop unset.
            if (loopStartMatch.Success && loopEndMatch.Success)
            {
                entry.HasLoop = true;
                entry.LoopStart = long.Parse(loopStartMatch.Groups[1].Value);
                entry.LoopEnd = long.Parse(loopEndMatch.Groups[1].Value);
            }

            var streamNameMatch = s_streamNameRegex.Match(output);
            if (streamNameMatch.Success && !string.IsNullOrWhiteSpace(streamNameMatch.Groups[1].Value))
            {
                var name = streamNameMatch.Groups[1].Value.Trim();
                entry.StreamName = name;
                if (!string.IsNullOrEmpty(name))
                    entry.Name = name;
            }

            var bitrateMatch = s_bitrateRegex.Match(output);
            if (bitrateMatch.Success)
                entry.Bitrate = int.Parse(bitrateMatch.Groups[1].Value);

            entry.FormatInfo = output; // Keep raw output for detailed analysis

            return entry;
        }

        /// <summary>
        /// Only sets the flag. The service holds no open process or handle between calls, so there
        /// is nothing else to release.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Returns null instead of throwing when the tool or the file is missing, the run fails,
        /// parsing fails, or either value is zero. The pair gives the length in seconds as samples
        /// divided by sampleRate, for example 441000 / 44100 = 10.
        /// </summary>
        public async Task<(long samples, int sampleRate)?> GetDurationInfoAsync(string filePath, CancellationToken ct = default)
        {
            if (!IsAvailable || !File.Exists(filePath))
                return null;

            try
            {
                var (exitCode, output, _) = await RunVgmstreamAsync(new[] { "-m", filePath }, ct).ConfigureAwait(false);
                if (exitCode != 0)
                    return null;

                // Parse sample rate
                int sampleRate = 0;
                var sampleRateMatch = s_sampleRateRegex.Match(output);
                if (sampleRateMatch.Success)
                    sampleRate = int.Parse(sampleRateMatch.Groups[1].Value);

                // Parse total samples
                long samples = 0;
                var samplesMatch = s_streamSamplesRegex.Match(output);
                if (!samplesMatch.Success)
                    samplesMatch = s_samplesRegex.Match(output);
                if (samplesMatch.Success)
                    samples = long.Parse(samplesMatch.Groups[1].Value);

                if (samples > 0 && sampleRate > 0)
                    return (samples, sampleRate);

                return null;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Whole-file result of ParseFileInfo. SubsongCount is 1 when the tool's output had no stream
    /// count line.
    /// </summary>
    public class SoundFileInfo
    {
        public string FilePath { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public int SubsongCount { get; set; }
        public string? FormatName { get; set; }
    }
}
