/*
 * Builds a custom music pack from WAV files. Each WAV is encoded to a WEM in a temp folder that is
 * unique to the call, and the bytes are kept in memory. The list is then padded with null
 * placeholders up to totalSlots. CustomMusicPckService writes the .pck, and
 * MusicBankExtenderService then embeds the bank into that same file. DetectTools only reports what
 * WwiseConverterService found; a null version or path becomes "".
 */
namespace SoundFactory.Services;

public class WwiseTools
{
    public bool HasWwiseConsole { get; set; }
    public string Version { get; set; } = "";
    public string WwiseConsolePath { get; set; } = "";
}

public class WwiseBuildResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? OutputPckPath { get; set; }
}

/// <summary>
/// Builds a custom music pack with the user's Wwise: WwiseConsole encodes the WAVs, and the
/// package is written with its routing soundbank embedded.
/// </summary>
public class WwiseProjectService
{
    public static WwiseTools DetectTools()
    {
        var wwise = new WwiseConverterService();
        return new WwiseTools
        {
            HasWwiseConsole = wwise.IsAvailable,
            Version = wwise.WwiseVersion ?? "",
            WwiseConsolePath = wwise.WwiseConsolePath ?? ""
        };
    }

    /// <summary>{packName}.pck in outDir: the encoded WAVs, then placeholders up to totalSlots, index_ids from baseIndexId.</summary>
    public static async Task<WwiseBuildResult> BuildCustomMusicAsync(List<string> wavs, string outDir, int totalSlots, int baseIndexId,
        string packName, string wwiseConsolePath, IProgress<string>? progress)
    {
        var wwise = new WwiseConverterService();
        wwise.SetWwisePath(wwiseConsolePath);
        var audio = new List<byte[]>();
        // The unique folder name keeps concurrent builds from overwriting each other's numbered
        // .wem files.
        var tempDir = Path.Combine(Path.GetTempPath(), $"SoundFactory_wem_{Guid.NewGuid():N}");
        Directory.CreateDirectory(tempDir);
        try
        {
            for (int i = 0; i < wavs.Count; i++)
            {
                progress?.Report($"Encoding {i + 1}/{wavs.Count}: {Path.GetFileName(wavs[i])}...");
                var wem = Path.Combine(tempDir, $"{i}.wem");
                var converted = await wwise.ConvertToWemAsync(wavs[i], wem);
                // The first failed WAV ends the whole build with that file's name and error, and
                // no .pck is written.
                if (!converted.Success || !File.Exists(wem))
                    return new WwiseBuildResult { Error = $"{Path.GetFileName(wavs[i])}: {converted.ErrorMessage}" };
                audio.Add(await File.ReadAllBytesAsync(wem));
            }
        }
        finally
        {
            // This runs on the early return too. A failed delete is ignored, since every WEM is
            // already held in memory.
            try { Directory.Delete(tempDir, true); } catch { }
        }

        progress?.Report($"Writing {packName}.pck ({Math.Max(totalSlots, audio.Count)} slots) with its soundbank...");
        // Example: 3 WAVs with totalSlots 10 add 7 nulls, giving 10 slots. With 12 WAVs,
        // Math.Max(0, …) adds none and all 12 are kept.
        audio.AddRange(Enumerable.Repeat<byte[]>(null!, Math.Max(0, totalSlots - audio.Count)));
        var path = Path.Combine(outDir, packName + ".pck");
        string? error = null;
        // Because of &&, EmbedBank runs only after BuildFromFiles succeeds, so error holds the
        // message of whichever step failed.
        bool ok = await Task.Run(() => new CustomMusicPckService().BuildFromFiles(path, audio, baseIndexId, out error)
            && new MusicBankExtenderService().EmbedBank(path, out error));
        return ok ? new WwiseBuildResult { Success = true, OutputPckPath = path } : new WwiseBuildResult { Error = error };
    }
}
