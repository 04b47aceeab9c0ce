using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SoundFactory.Services;

/// <summary>
/// Wwise helpers: FileId hashing, install discovery, codec names and WAV→WEM conversion.
/// </summary>
public static class WwiseUtilities
{
    /// <summary>Wwise FileId of a name: FNV-1 32-bit of the lower-cased text.</summary>
    public static uint GetFileId(string name) => MusicBankParser.Fnv1Hash(name);

    /// <summary>
    /// Every Wwise install (a "Wwise*" folder with a console or CLI exe) under the settings path,
    /// WWISEROOT, Program Files and Wine/Proton/Bottles prefixes, newest version first.
    /// </summary>
    public static List<WwiseInstallation> FindWwiseInstallations()
    {
        var roots = new List<string?> { AppSettingsService.Current.WwiseRootPath, Environment.GetEnvironmentVariable("WWISEROOT") };
        if (OperatingSystem.IsWindows())
            roots.AddRange(new[] { @"C:\", @"D:\", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) });
        else
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            roots.Add(home);
            roots.Add(Path.Combine(home, ".wine", "drive_c"));
            foreach (var parent in new[] { Path.Combine(home, ".steam", "steam", "steamapps", "compatdata"), Path.Combine(home, ".var", "app", "com.usebottles.bottles", "data", "bottles") })
                if (Directory.Exists(parent))
                    foreach (var d in Directory.GetDirectories(parent))
                        roots.Add(Directory.Exists(Path.Combine(d, "pfx")) ? Path.Combine(d, "pfx", "drive_c") : Path.Combine(d, "drive_c"));
        }

        var found = new Dictionary<string, WwiseInstallation>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots.Where(r => !string.IsNullOrEmpty(r) && Directory.Exists(r)).Distinct())
        {
            // A root may be an install itself, or hold Wwise* folders directly or under Audiokinetic.
            var candidates = new List<string> { root! };
            foreach (var dir in new[] { root!, Path.Combine(root!, "Audiokinetic"), Path.Combine(root!, "Program Files", "Audiokinetic"), Path.Combine(root!, "Program Files (x86)", "Audiokinetic") })
                if (Directory.Exists(dir))
                    try { candidates.AddRange(Directory.GetDirectories(dir, "Wwise*")); } catch { }

            foreach (var path in candidates)
            {
                var cli = FindWwiseCli(path);
                if (cli == null || found.ContainsKey(path)) continue;
                var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
                // Codecs are probed from the encoder plugin file names beside the exe; PCM is built in.
                var binFiles = new List<string>();
                try { binFiles.AddRange(Directory.GetFiles(Path.GetDirectoryName(cli)!, "*", SearchOption.AllDirectories).Select(f => Path.GetFileName(f))); } catch { }
                var codecs = new List<string> { "PCM" };
                codecs.AddRange(new[] { "ADPCM", "Vorbis", "Opus" }.Where(c => binFiles.Any(f => f.Contains(c, StringComparison.OrdinalIgnoreCase))));
                found[path] = new WwiseInstallation
                {
                    Path = path,
                    Version = name.StartsWith("Wwise") ? name.Replace("Wwise", "").Trim() : name,
                    WwiseCliPath = cli,
                    SupportedCodecs = codecs,
                };
            }
        }
        return found.Values.OrderByDescending(i => i.Version, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// The command-line exe of an install: WwiseConsole.exe (2017+), else WwiseCLI.exe (2010–2016),
    /// under Authoring/{x64,Win32}/Release/bin. Null when neither exists.
    /// </summary>
    public static string? FindWwiseCli(string installPath)
    {
        foreach (var exe in new[] { "WwiseConsole.exe", "WwiseCLI.exe" })
            foreach (var arch in new[] { "x64", "Win32" })
            {
                var p = Path.Combine(installPath, "Authoring", arch, "Release", "bin", exe);
                if (File.Exists(p)) return p;
            }
        return null;
    }

    /// <summary>Codec name for a WAVE fmt format tag, as the PCK parser names them.</summary>
    public static string GetCodecFromFormatTag(ushort formatTag) => formatTag switch
    {
        0x0001 => "PCM",
        0x0002 => "ADPCM",
        0x0011 => "IMA ADPCM",
        0x0055 => "MP3",
        0x0165 => "XMA",
        0x0166 => "XMA2",
        0x3040 => "Opus (NX)",
        0x3041 => "Opus",
        0xFFFE => "Extensible",
        0xFFFF => "Vorbis",
        _ => $"0x{formatTag:X4}"
    };

    /// <summary>
    /// Converts an audio file to &lt;outDir&gt;/&lt;name&gt;.wem with WwiseConverterService, using
    /// the given WwiseConsole.exe when set.
    /// </summary>
    public static async Task<WwiseConversionResult> ConvertWavToWemAsync(string inputPath, string outputDir, string? wwiseCliPath, WemConversionSettings settings)
    {
        var converter = new WwiseConverterService();
        if (!string.IsNullOrEmpty(wwiseCliPath)) converter.SetWwisePath(wwiseCliPath);
        Directory.CreateDirectory(outputDir);
        var outputPath = Path.Combine(outputDir, Path.GetFileNameWithoutExtension(inputPath) + ".wem");
        return await converter.ConvertToWemAsync(inputPath, outputPath, new WwiseConversionSettings { SampleRate = settings.SampleRate });
    }
}
