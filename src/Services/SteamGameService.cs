using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SoundFactory.Services;

/// <summary>
/// Discovers Steam games and their audio PCK files across all Steam libraries.
/// </summary>
public class SteamGameService
{
    /// <summary>
    /// Manually set the Steam path (e.g. from a folder picker)
    /// </summary>
    public void SetSteamPath(string path)
    {
        // A path that does not exist is ignored; neither the current state nor the settings
        // change.
        if (Directory.Exists(path))
        {
            _steamPath = path;
            // Libraries are reloaded before saving, so the service reflects the new path even if
            // saving fails.
            LoadLibraryFolders();
            // Save selection to settings
            AppSettingsService.Current.SteamPath = path;
            AppSettingsService.Save();
        }
    }
    /// <summary>
    /// Detect whether we're running inside a Wine/Proton prefix (Linux compatibility layer),
    /// using Wine's environment variables or the Z:\home mount that Wine exposes.
    /// </summary>
    private static bool IsRunningUnderWine()
    {
        // The reliable signal is either a Wine environment variable (may not always be
        // passed) or the Z:\home layout that Wine exposes the Linux host's home as.
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WINELOADERNOEXEC"))) return true;
        // Any one of these variables counts; the Z:\home check covers prefixes where none is
        // passed.
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WINEPREFIX"))) return true;
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WINE"))) return true;
        // Wine exposes the host's home directory as Z:\home
        if (Directory.Exists(@"Z:\home")) return true;
        return false;
    }

    /// <summary>
    /// Stays null when no source finds Steam; the library list is then empty and scans return
    /// nothing.
    /// </summary>
    private string? _steamPath;
    public string? SteamPath => _steamPath;
    public bool IsSteamDetected => !string.IsNullOrEmpty(_steamPath);

    /// <summary>
    /// Known WWE 2K games and their display names.
    /// Keys are Steam app IDs.
    /// </summary>
    private static readonly Dictionary<string, string> KnownGames = new()
    {
        { "1255630", "WWE 2K22" },
        { "1866180", "WWE 2K23" },
        { "2677660", "WWE 2K24" },
        { "2927690", "WWE 2K25" },
    };

    /// <summary>
    /// The steamapps folders of all detected Steam libraries.
    /// </summary>
    private readonly List<string> _libraryFolders = new();

    /// <summary>
    /// Detection runs eagerly here, including registry and disk access.
    /// </summary>
    public SteamGameService()
    {
        DetectSteamPath();
    }

    /// <summary>
    /// The first source that yields a usable directory wins: saved setting, then registry, then
    /// candidate paths. Each success loads the library folders before returning.
    /// </summary>
    private void DetectSteamPath()
    {
        // 0. Check saved user-selected path first
        var saved = AppSettingsService.Current;
        // A saved path that no longer exists is ignored rather than cleared.
        if (!string.IsNullOrEmpty(saved.SteamPath) && Directory.Exists(saved.SteamPath))
        {
            _steamPath = saved.SteamPath;
            LoadLibraryFolders();
            return;
        }

        // 1. Try Windows Registry (most reliable on Windows)
        try
        {
            // On non-Windows this throws and is caught below, so detection continues with
            // candidate paths.
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Valve\\Steam");
            if (key != null)
            {
                var steamDir = key.GetValue("SteamPath") as string;
                if (!string.IsNullOrEmpty(steamDir) && Directory.Exists(steamDir))
                {
                    _steamPath = steamDir;
                    LoadLibraryFolders();
                    return;
                }
            }
        }
        catch { /* Registry access may fail on non-Windows */ }

        // 2. Standard paths — order matters: check Windows default first, then common drives
        var paths = new List<string>();
        // Standard Windows Steam install locations
        if (OperatingSystem.IsWindows())
        {
            // Windows defaults
            paths.AddRange(new[]
            {
                @"C:\Program Files (x86)\Steam",
                @"C:\Program Files\Steam",
                @"D:\Steam",
                @"D:\SteamLibrary",
                @"E:\Steam",
                @"E:\SteamLibrary",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Steam"),
            });

            // Running under Wine (e.g. Proton compat data) — also search real Linux paths
            // that the user might have installed Steam to.
            if (IsRunningUnderWine())
            {
                // Appended after the Windows defaults, so a Windows-side install is preferred when
                // both exist.
                paths.AddRange(new[]
                {
                    @"Z:\home\deck\.steam\steam",
                    @"Z:\home\deck\.local\share\Steam",
                });
                // Also try any other home dir under /home
                try
                {
                    if (Directory.Exists(@"Z:\home"))
                    {
                        // Duplicates of the deck paths may be added; this is harmless because the
                        // first existing match returns.
                        foreach (var homeDir in Directory.GetDirectories(@"Z:\home"))
                        {
                            paths.Add(Path.Combine(homeDir, ".steam", "steam"));
                            paths.Add(Path.Combine(homeDir, ".local", "share", "Steam"));
                        }
                    }
                }
                catch { /* Linux dir enumeration failed */ }
            }
        }
        else
        {
            // Real Linux (Steam Deck native or desktop)
            var homeDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(homeDir))
            {
                paths.AddRange(new[]
                {
                    Path.Combine(homeDir, ".steam", "steam"),
                    Path.Combine(homeDir, ".local", "share", "Steam"),
                    Path.Combine(homeDir, ".steam"),
                    Path.Combine(homeDir, "snap", "steam", "common", ".steam", "steam"),
                    // Fallback for common Steam Deck username
                    "/home/deck/.steam/steam",
                    "/home/deck/.local/share/Steam",
                });
            }
        }

        foreach (var p in paths)
        {
            if (Directory.Exists(p))
            {
                // Check it looks like a real Steam directory (has steam.exe or steamapps folder)
                if (File.Exists(Path.Combine(p, "steam.exe")) || Directory.Exists(Path.Combine(p, "steamapps")) || File.Exists(Path.Combine(p, "steam.sh")))
                {
                    _steamPath = p;
                    LoadLibraryFolders();
                    return;
                }
            }
        }
    }

    private void LoadLibraryFolders()
    {
        // Cleared first so repeated calls (SetSteamPath) do not accumulate stale libraries.
        _libraryFolders.Clear();
        if (string.IsNullOrEmpty(_steamPath)) return;

        var defaultSteamApps = Path.Combine(_steamPath, "steamapps");
        if (Directory.Exists(defaultSteamApps))
            _libraryFolders.Add(defaultSteamApps);

        // Parse libraryfolders.vdf for additional libraries
        var vdfPath = Path.Combine(_steamPath, "steamapps", "libraryfolders.vdf");
        if (File.Exists(vdfPath))
        {
            try
            {
                var content = File.ReadAllText(vdfPath);
                // VDF strings escape backslashes, so "D:\\SteamLibrary" is collapsed to
                // D:\SteamLibrary below.
                var pathPattern = new Regex(@"""path""\s+""([^""]+)""", RegexOptions.IgnoreCase);
                foreach (Match match in pathPattern.Matches(content))
                {
                    var libPath = match.Groups[1].Value.Replace(@"\\", @"\");
                    // On Wine, Steam's libraryfolders.vdf stores /home/deck/... Linux paths
                    // (not Z:\home\deck\...). To actually access the game files, translate
                    // the Linux path into the equivalent Z:\ path inside Wine.
                    if (IsRunningUnderWine() && libPath.StartsWith("/"))
                    {
                        // Example: /home/deck/Games becomes Z:\home\deck\Games.
                        libPath = "Z:" + libPath.Replace("/", @"\");
                    }
                    var fullSteamApps = Path.Combine(libPath, "steamapps");
                    // The duplicate check compares normalized full paths (case-insensitive on
                    // Windows), so the default library listed again in the VDF is skipped.
                    if (Directory.Exists(fullSteamApps) && !_libraryFolders.Any(f => string.Equals(
                            Path.GetFullPath(f), Path.GetFullPath(fullSteamApps),
                            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)))
                        _libraryFolders.Add(fullSteamApps);
                }
            }
            catch { /* VDF parse error — fall back to default library */ }
        }
    }

    /// <summary>
    /// Games come first from known app manifests, then from folder names. A game with no PCK files
    /// is left out.
    /// </summary>
    public List<GameInfo> ScanForGames()
    {
        var results = new List<GameInfo>();

        foreach (var libPath in _libraryFolders)
        {
            var commonDir = Path.Combine(libPath, "common");
            if (!Directory.Exists(commonDir)) continue;

            foreach (var kvp in KnownGames)
            {
                var manifest = Path.Combine(libPath, $"appmanifest_{kvp.Key}.acf");
                if (!File.Exists(manifest)) continue;

                var gameName = kvp.Value;
                var installDir = ParseInstallDir(manifest);
                if (string.IsNullOrEmpty(installDir)) continue;

                var gamePath = Path.Combine(commonDir, installDir);
                if (!Directory.Exists(gamePath)) continue;

                var game = new GameInfo
                {
                    Name = gameName,
                    AppId = kvp.Key,
                    InstallPath = gamePath,
                };
                game.PckFiles = ScanForPckFiles(gamePath);

                if (game.PckFiles.Count > 0)
                    results.Add(game);
            }

            // Fallback: scan common directory for any folder containing WWE 2K audio PCKs
            try
            {
                var allDirs = Directory.GetDirectories(commonDir);
                for (int i = 0; i < allDirs.Length; i++)
                {
                var dir = allDirs[i];
                var folderName = Path.GetFileName(dir);
                if (folderName.Contains("WWE 2K", StringComparison.OrdinalIgnoreCase) ||
                    folderName.Contains("WWE2K", StringComparison.OrdinalIgnoreCase))
                {
                    // Folders already found via a manifest are skipped; the comparison is
                    // case-insensitive.
                    if (results.Any(g => g.InstallPath.Equals(dir, StringComparison.OrdinalIgnoreCase))) continue;
                    var pckFiles = ScanForPckFiles(dir);
                    if (pckFiles.Count > 0)
                    {
                        results.Add(new GameInfo
                        {
                            Name = folderName,
                            AppId = "unknown",
                            InstallPath = dir,
                            PckFiles = pckFiles,
                        });
                    }
                }
            }
            } catch { /* game detection scan — skip unreadable paths */ }
        }

        // Descending by name, so newer titles such as "WWE 2K25" list before "WWE 2K22".
        return results.OrderByDescending(g => g.Name).ToList();
    }

    /// <summary>
    /// Returns null when the key is absent or the file cannot be read; the caller then skips the
    /// game.
    /// </summary>
    private string? ParseInstallDir(string acfPath)
    {
        try
        {
            var content = File.ReadAllText(acfPath);
            var match = Regex.Match(content, @"""installdir""\s+""([^""]+)""", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value : null;
        }
        catch { return null; }  // ACF file parse error — skip file
    }

    private List<PckFileInfo> ScanForPckFiles(string gamePath)
    {
        var pckFiles = new List<PckFileInfo>();

        try
        {
            // Scan ALL PCK files in the game directory — no filtering by name
            var allPcks = Directory.GetFiles(gamePath, "*.pck", SearchOption.AllDirectories);
            foreach (var file in allPcks)
            {
                var fi = new FileInfo(file);
                // Every file comes from under gamePath, so stripping that prefix leaves the path
                // relative to the game folder.
                var relativePath = file.Substring(gamePath.Length).TrimStart(Path.DirectorySeparatorChar);

                // Derive category name from file name
                string category = CategorizePck(file);

                pckFiles.Add(new PckFileInfo
                {
                    FullPath = file,
                    FileName = Path.GetFileName(file),
                    RelativePath = relativePath,
                    Size = fi.Length,
                    Category = category,
                });
            }
        }
        catch { /* PCK scan — skip unreadable game files */ }

        return pckFiles.OrderBy(f => f.Category).ThenBy(f => f.FileName).ToList();
    }

    /// <summary>
    /// Checks run in order and the first match wins, so a name containing both "music" and "vo" is
    /// Music.
    /// </summary>
    private static string CategorizePck(string filePath)
    {
        var lower = Path.GetFileNameWithoutExtension(filePath).ToLowerInvariant();

        if (lower.Contains("music"))
            return "🎵 Music";
        if (lower.Contains("vo") || lower.Contains("voice") || lower.Contains("commentary"))
            return "🎤 Voice";
        if (lower.Contains("sfx") || lower.Contains("sound"))
            return "🔊 SFX";
        if (lower.Contains("crowd") || lower.Contains("ambient"))
            return "👥 Crowd";
        if (lower.Contains("ui") || lower.Contains("menu"))
            return "📱 UI";
        if (lower.Contains("create") || lower.Contains("caw"))
            return "🎨 Create";

        return "📦 Other";
    }

    // --- Data Models ---

    public class GameInfo
    {
        public string Name { get; set; } = "";
        public string AppId { get; set; } = "";
        public string InstallPath { get; set; } = "";
        public List<PckFileInfo> PckFiles { get; set; } = new();
        public string? IconPath { get; set; }

        // Convenience: only show PCK files by default (never scan .wem directly)
        public List<PckFileInfo> AudioPckFiles => PckFiles;
    }

    public class PckFileInfo
    {
        public string FullPath { get; set; } = "";
        public string FileName { get; set; } = "";
        public string RelativePath { get; set; } = "";
        public long Size { get; set; }
        public string Category { get; set; } = "";

        public bool IsAudioPck => true;

        public string DisplayName => Path.GetFileNameWithoutExtension(FileName).Replace("_", " ");
        public string CategoryIcon => Category?.ToLowerInvariant() switch
        {
            "music" => "♫",
            "voice" => "◈",
            _ => "♪"
        };
        public string CategoryColor => Category?.ToLowerInvariant() switch
        {
            "music" => "#22c55e",
            "voice" => "#818cf8",
            _ => "#f59e0b"
        };
        /// <summary>
        /// Binary units, e.g. 1536 bytes shows as "1.5 KB".
        /// </summary>
        public string SizeDisplay => Size switch
        {
            < 1024 => $"{Size} B",
            < 1048576 => $"{Size / 1024.0:F1} KB",
            < 1073741824 => $"{Size / 1048576.0:F1} MB",
            _ => $"{Size / 1073741824.0:F2} GB"
        };
    }
}
