/*
 * Creates music-pack containers and adds routing to a copy of a music.pck soundbank.
 * CreateMusicPack writes the container and returns a slot table. AddSlotsToSoundBank and
 * SyncSoundBankToAudio each pick (MusicId, FileId) pairs and pass them to the private Update.
 * Update copies the bank file, reads its embedded bank, adds routing, and writes the file back
 * only when something was added. ParseSoundBank only reads the bank and counts objects.
 */
namespace SoundFactory.Services;

public class MusicPackResult
{
    public bool Success { get; set; }
    public int SlotCount { get; set; }
    public List<PackSlot> Slots { get; set; } = new();
    public string AudioContainerPath { get; set; } = "";
    public string? Message { get; set; }
}

public class PackSlot
{
    public uint FileId { get; set; }
    public string FileName { get; set; } = "";
    public int IndexId { get; set; }
    public int SlotIndex { get; set; }

    /// <summary>A MusicList entry for this slot, in the JSFB JSON shape.</summary>
    public string GenerateJsfbEntry(string superstarName, string trackName) =>
        $$"""
        {
          "index_id": {{IndexId}},
          "superstar_name": {{Quote(superstarName)}},
          "track_name": {{Quote(trackName)}},
          "type": 4,
          "music_cue": 0.0,
          "extras": {
            "unk_2": 1
          },
          "force_unlock": 1
        }
        """;

    /// <summary>
    /// Backslashes are escaped before quotes, so the backslashes added for quotes are not doubled
    /// again. For example, a"b becomes "a\"b".
    /// </summary>
    private static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
}

public class SoundBankInfo
{
    public uint BankId { get; set; }
    public uint BankVersion { get; set; }
    public int HircObjectCount { get; set; }
    public int SoundCount { get; set; }
    public int ActionCount { get; set; }
    public int EventCount { get; set; }
}

public class SoundBankUpdateResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public List<uint> EventIds { get; } = new();
    public int AddedCount { get; set; }
    public int ExistingSoundDefs { get; set; }
    public int MissingCount { get; set; }
    public int TotalAudioFiles { get; set; }
}

/// <summary>
/// Music packs (audio container + slot table) and the sound definitions for their slots in the
/// game's music.pck soundbank. The bank work is MusicBankExtenderService's.
/// </summary>
public static class WwiseSoundBankService
{
    public static uint FnvHash(string name) => MusicBankParser.Fnv1Hash(name);

    /// <summary>
    /// Writes {packName}.pck in outDir: the WEMs in order, then placeholders up to slotCount.
    /// Slot i has index_id baseIndexId + i and the legacy FileID for it.
    /// </summary>
    public static MusicPackResult CreateMusicPack(List<string> wems, string outDir, string packName, int baseIndexId, int slotCount)
    {
        var result = new MusicPackResult();
        try
        {
            // Example: 2 WEMs with slotCount 5 give count 5 and three null placeholders. With 6
            // WEMs and slotCount 5, count is 6.
            int count = Math.Max(slotCount, wems.Count);
            // Every WEM is read before anything is written. An unreadable file throws and ends up
            // in Message through the catch below.
            var audio = wems.Select(File.ReadAllBytes).Concat(Enumerable.Repeat<byte[]>(null!, count - wems.Count)).ToList();
            var path = Path.Combine(outDir, packName + ".pck");
            if (!new CustomMusicPckService().BuildFromFiles(path, audio, baseIndexId, out var error))
            {
                result.Message = error;
                return result;
            }
            // Slot i gets IndexId baseIndexId + i; with base 1000, slot 2 is 1002. Its FileId is
            // derived from that IndexId.
            for (int i = 0; i < count; i++)
            {
                result.Slots.Add(new PackSlot
                {
                    SlotIndex = i,
                    IndexId = baseIndexId + i,
                    FileId = CustomMusicPckService.MusicIdToFileId(baseIndexId + i),
                    FileName = i < wems.Count ? Path.GetFileName(wems[i]) : "(placeholder)"
                });
            }
            result.Success = true;
            result.SlotCount = count;
            result.AudioContainerPath = path;
            result.Message = $"Created {Path.GetFileName(path)} with {count} slots";
        }
        catch (Exception ex)
        {
            result.Message = ex.Message;
        }
        return result;
    }

    public static SoundBankInfo ParseSoundBank(string musicPckPath)
    {
        // A file without a bank throws InvalidDataException, which is not caught here.
        var bank = MusicBankExtenderService.ReadPckBank(musicPckPath)?.Bank
            ?? throw new InvalidDataException($"{Path.GetFileName(musicPckPath)} has {MusicBankExtenderService.NoBankMessage}");
        return new SoundBankInfo
        {
            BankId = bank.Id,
            BankVersion = bank.Version,
            HircObjectCount = bank.Objects.Count,
            SoundCount = bank.Objects.Count(o => o.Type == 2),
            ActionCount = bank.Objects.Count(o => o.Type == 3),
            EventCount = bank.Objects.Count(o => o.Type == 4)
        };
    }

    /// <summary>Copies musicPck to outPath with routing for the new FileIDs (MusicId from the legacy formula or the FNV table).</summary>
    public static SoundBankUpdateResult AddSlotsToSoundBank(string musicPck, List<uint> fileIds, string outPath)
    {
        // A negative MusicId means the FileId has none. Such FileIds are dropped here and reported
        // as a count in the message.
        var slots = fileIds.Select(f => (MusicId: CustomMusicPckService.ResolveMusicId(f, null), FileId: f))
            .Where(s => s.MusicId >= 0).ToList();
        var result = Update(musicPck, outPath, slots);
        if (result.Success)
        {
            // One play-event id is added per kept slot, in the order of fileIds.
            result.EventIds.AddRange(slots.Select(s => MusicBankExtenderService.PlayEventId(s.MusicId)));
            result.Message = $"Added {result.AddedCount} slot definitions ({fileIds.Count - slots.Count} FileIDs without a Music ID)";
        }
        return result;
    }

    /// <summary>Copies musicPck to outPath, giving every audio file of the container that has no Sound in the bank its routing.</summary>
    public static SoundBankUpdateResult SyncSoundBankToAudio(string audioPck, string musicPck, string outPath)
    {
        var pck = new CustomMusicPckService().ParsePck(audioPck);
        var bank = MusicBankExtenderService.ReadPckBank(musicPck)?.Bank;
        if (pck == null || bank == null)
            return new SoundBankUpdateResult { Message = pck == null ? $"Could not read {Path.GetFileName(audioPck)}" : $"{Path.GetFileName(musicPck)} has {MusicBankExtenderService.NoBankMessage}" };

        // These are the 32-bit values at byte offset 9 of every type-2 object whose body holds at
        // least 13 bytes (9 + 4). They are compared against the container's FileIds.
        var sources = bank.Objects.Where(o => o.Type == 2 && o.Body.Length >= 13).Select(o => BitConverter.ToUInt32(o.Body, 9)).ToHashSet();
        var missing = pck.Entries.Where(e => !sources.Contains(e.FileId)).ToList();
        // Missing entries without a MusicId are counted in MissingCount but not passed on, so
        // AddedCount can be lower than MissingCount.
        var result = Update(musicPck, outPath, missing.Where(e => e.MusicId >= 0).Select(e => (e.MusicId, e.FileId)).ToList());
        result.TotalAudioFiles = pck.Entries.Count;
        result.ExistingSoundDefs = pck.Entries.Count - missing.Count;
        result.MissingCount = missing.Count;
        if (result.Success)
            result.Message = missing.Count == 0
                ? $"All {pck.Entries.Count} audio files already have sound definitions."
                : $"Added {result.AddedCount} of {missing.Count} missing definitions (the rest have no Music ID or are the game's own events).";
        return result;
    }

    private static SoundBankUpdateResult Update(string musicPck, string outPath, List<(int MusicId, uint FileId)> slots)
    {
        var result = new SoundBankUpdateResult();
        try
        {
            // When outPath resolves to the same file as musicPck (compared case-insensitively),
            // the copy is skipped and the bank is edited in place.
            if (!string.Equals(Path.GetFullPath(musicPck), Path.GetFullPath(outPath), StringComparison.OrdinalIgnoreCase))
                File.Copy(musicPck, outPath, true);
            var pb = MusicBankExtenderService.ReadPckBank(outPath);
            if (pb == null) { result.Message = $"{Path.GetFileName(musicPck)} has {MusicBankExtenderService.NoBankMessage}"; return result; }
            result.AddedCount = new MusicBankExtenderService().AddRouting(pb.Bank, slots, out _);
            // The file is rewritten only when routing was added; otherwise outPath stays an
            // unchanged copy. A result with zero additions still counts as a success.
            if (result.AddedCount > 0) MusicBankExtenderService.WritePckBank(outPath, pb);
            result.Success = true;
        }
        catch (Exception ex)
        {
            result.Message = ex.Message;
        }
        return result;
    }
}
