/*
 * Turns the embedded files of one parsed PCK into SoundEntry records, one for each WEM with a
 * positive sample rate, in PCK order. For each file, Build first tries a chain of index sources
 * and stops at the first that succeeds. It then picks a display name, letting later sources
 * overwrite earlier ones and treating the "Sound {FileId}" placeholder as "still unnamed".
 * Category starts from the bank config or the file's own value and can later be replaced with
 * "Music" or the sound database's category.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SoundFactory.Models;

namespace SoundFactory.Services;

/// <summary>
/// Pure function: builds <see cref="SoundEntry"/> list from parsed PCK data.
/// </summary>
public class SoundEntryBuilder
{
    /// <summary>
    /// Bundles the lookup services and FileId maps that Build reads for every entry.
    /// </summary>
    public class Context
    {
        public required MusicListService MusicList { get; init; }
        public required SoundDatabaseService SoundDatabase { get; init; }
        public required LabelOverrideService LabelOverrides { get; init; }
        public required BankConfigService BankConfig { get; init; }
        /// <summary>
        /// FileId to music index; Build consults it before any other index source.
        /// </summary>
        public required IReadOnlyDictionary<uint, int> FileIdToIndex { get; init; }
        /// <summary>
        /// FileId to event name; Build uses it both for the fallback name and for the loop suffix.
        /// </summary>
        public required IReadOnlyDictionary<uint, string> FileIdToEventName { get; init; }
    }

    public static List<SoundEntry> Build(PckFileInfo pckInfo, string pckPath, Context ctx)
    {
        // Load bank config category for this PCK
        string? bankCategory = ctx.BankConfig.IsLoaded
            ? ctx.BankConfig.GetCategory(Path.GetFileName(pckPath))
            : null;

        // Slot metadata lookup for custom/music PCKs.
        PckSlotMetadata? fnvMetadata = null;
        var pckNameLower = Path.GetFileName(pckPath).ToLowerInvariant();
        // Condition 35 repeats this test, so slot metadata is loaded exactly for PCKs treated as
        // music PCKs.
        bool isMusicPck = pckNameLower.Contains("music") || pckNameLower.Contains("custom");
        if (pckNameLower.Contains("custom") || pckNameLower.Contains("music"))
        {
            // Any load failure leaves fnvMetadata null, and resolution falls through to the range
            // and hash branches.
            try { fnvMetadata = Services.CustomMusicPckService.LoadMetadata(pckPath); }
            catch { /* optional — fall through to legacy resolution */ }
        }

        // The capacity is an upper bound, because non-WEM files and files with zero sample rate
        // are skipped.
        var result = new List<SoundEntry>(pckInfo.EmbeddedFiles.Count);
        // GameSoundPack: compute base for music label resolution
        long? gameSoundBase = null;

        // Detect GameSoundPack by FileId range pattern:
        // ALL WEM in PCK have FileIds in a tight contiguous range.
        // Threshold: range must be ≤ count*4.
        if (isMusicPck && pckInfo.EmbeddedFiles.Count >= 4)
        {
            uint minFid = uint.MaxValue, maxFid = 0;
            int wemCount = 0;
            foreach (var f in pckInfo.EmbeddedFiles)
            {
                if (f.FileType == EmbeddedFileType.WEM)
                {
                    if (f.FileId < minFid) minFid = f.FileId;
                    if (f.FileId > maxFid) maxFid = f.FileId;
                    wemCount++;
                }
            }
            if (wemCount >= 4 && minFid != uint.MaxValue)
            {
                // Example: five WEMs with FileIds 10000..10012 give range 12 ≤ 5*4 = 20, so base =
                // 7000 and FileId 10005 maps to index 3005.
                ulong range = maxFid - minFid;
                // GameSoundPack: FileIds form tight contiguous RANGE (any ordering).
                if (range <= (ulong)wemCount * 4UL)
                {
                    gameSoundBase = minFid - 3000;
                }
            }
        }

        for (int i = 0; i < pckInfo.EmbeddedFiles.Count; i++)
        {
            var ef = pckInfo.EmbeddedFiles[i];
            // Because SubsongIndex and IndexId use i over all embedded files, skipped files leave
            // gaps in those numbers.
            if (ef.SampleRate <= 0 || ef.FileType != EmbeddedFileType.WEM)
                continue;

            // When there is no header offset, EntryOffset assumes 20-byte table entries, so i = 3
            // gives EntryTableOffset + 60. A TotalSamples fallback of 2.5 s at 48000 Hz gives
            // 120000.
            var entry = new SoundEntry
            {
                SubsongIndex = i + 1,
                FileSize = ef.Size,
                SlotSize = ef.SlotSize,
                FileId = ef.FileId,
                DataOffset = ef.Offset,
                EntryOffset = ef.HeaderEntryOffset > 0 ? ef.HeaderEntryOffset : pckInfo.EntryTableOffset + i * 20,
                IndexId = i,
                Category = bankCategory ?? ef.Category,
                SampleRate = ef.SampleRate,
                Channels = ef.Channels,
                Codec = !string.IsNullOrEmpty(ef.Codec) ? ef.Codec : "Unknown",
                TotalSamples = ef.TotalSamples > 0 ? ef.TotalSamples : (ef.SampleRate > 0 ? (long)(ef.DurationSeconds * ef.SampleRate) : 0),
                SourceFilePath = pckPath
            };

            // Resolve FileId → music index
            entry.Name = $"Sound {ef.FileId}";

            // An unresolved entry keeps IndexId = i with IsIndexResolved false.
            void SetResolved(int idx) { entry.IndexId = idx; entry.IsIndexResolved = true; }

            // This is an else-if chain, so the first source that matches wins. When slot metadata
            // exists but returns a negative ID, the range and hash branches are not tried.
            if (ctx.FileIdToIndex.TryGetValue(ef.FileId, out int bigMusicIndex))
                SetResolved(bigMusicIndex);
            else
            {
                var musicInfo = ctx.SoundDatabase.GetMusicInfo(ef.FileId);
                if (musicInfo != null)
                    SetResolved(musicInfo.IndexId);
                else if (fnvMetadata != null)
                {
                    // PCK slot metadata gives the music ID
                    int id = fnvMetadata.GetMusicId(ef.FileId);
                    if (id >= 0) SetResolved(id);
                }
                else if (ef.FileId >= CustomMusicPckService.FILEID_BASE && ef.FileId < 1580000000u)
                {
                    // Example: FileId 1080000042 gives static index 42, which is stored as 42 +
                    // MUSIC_ID_OFFSET.
                    int staticIndex = (int)ef.FileId - 1080000000;
                    SetResolved(staticIndex + CustomMusicPckService.MUSIC_ID_OFFSET);
                }
                else if (gameSoundBase.HasValue)
                {
                    long solidIndex = (long)ef.FileId - gameSoundBase.Value;
                    // Only offsets in [0, 500000000) count; FileIds below the base stay
                    // unresolved.
                    if (solidIndex >= 0 && solidIndex < 500000000L)
                        SetResolved((int)solidIndex);
                }
                else if (isMusicPck)
                {
                    // Music PCK with no metadata — derive IndexId from the FNV hash
                    // if it lands in the FnvHash music range.
                    int fnvId = CustomMusicPckService.TryResolveFnvMusicId(ef.FileId);
                    if (fnvId >= 0) SetResolved(fnvId);
                }
            }

            // Resolve music names from collection if available
            bool isStatic = ef.FileId >= CustomMusicPckService.FILEID_BASE && ef.FileId < 1580000000u;
            // Range membership is recomputed here, independent of which branch resolved the index,
            // because it only decides whether music-list names may be used.
            bool isGameSoundRange = false;
            if (gameSoundBase.HasValue)
            {
                long solidIndex = (long)ef.FileId - gameSoundBase.Value;
                isGameSoundRange = solidIndex >= 0 && solidIndex < 500000000L;
            }
            bool isFnvHash32 = isMusicPck && CustomMusicPckService.TryResolveFnvMusicId(ef.FileId) >= 0;
            bool isInLargeRange = isStatic || isGameSoundRange || isFnvHash32;
            bool hasSidecarData = !string.IsNullOrEmpty(
                AppSettingsService.Current.BakeFolderPath
            );
            // For large-range FileIds, music-list names apply only when a bake folder is
            // configured.
            bool useStaticName = isInLargeRange && !hasSidecarData;

            // Resolve display name — skip music list names for large-range FileIds without sidecar data
            if (isMusicPck && !useStaticName && entry.IsIndexResolved && ctx.MusicList.IsLoaded)
            {
                var name = ctx.MusicList.GetDisplayName(entry.IndexId);
                if (!string.IsNullOrEmpty(name))
                    entry.Name = name;
            }
            // A name that begins with "Sound " counts as unnamed, even when a real source supplied
            // it.
            if (entry.Name.StartsWith("Sound ") && ctx.FileIdToEventName.TryGetValue(ef.FileId, out string? eventName))
                entry.Name = FormatEventName(eventName);
            // Check sound_db build-time lookup
            if (entry.Name.StartsWith("Sound "))
            {
                var dbName = ctx.SoundDatabase.GetName(ef.FileId);
                if (!string.IsNullOrEmpty(dbName)) entry.Name = dbName;
            }
            // Label override by music index
            if (isMusicPck && entry.IsIndexResolved && ctx.LabelOverrides.IsLoaded)
            {
                // A label keyed by the music index replaces any name chosen so far.
                var overrideName = ctx.LabelOverrides.GetLabel(entry.IndexId);
                if (!string.IsNullOrEmpty(overrideName))
                    entry.Name = overrideName;
            }
            // If still unnamed in music PCK, use descriptive Music ID name
            if (isMusicPck && entry.IsIndexResolved && entry.Name.StartsWith("Sound "))
            {
                // This fallback also forces the category to "Music", overriding the bank category.
                entry.Name = $"Music ID {entry.IndexId}";
                entry.Category = "Music";
            }
            else if (isMusicPck && entry.IsIndexResolved && string.IsNullOrEmpty(entry.Category))
            {
                entry.Category = "Music";
            }
            // A sound-database hit overrides every earlier category; a null category becomes
            // "Music".
            var categoryInfo = ctx.SoundDatabase.GetMusicInfo(ef.FileId);
            if (categoryInfo != null)
                entry.Category = categoryInfo.Category ?? "Music";

            // Enum names override music ID names
            if (ctx.LabelOverrides.IsLoaded)
            {
                // A FileId-keyed label outranks every earlier name; only the loop suffix is
                // applied after it.
                var enumName = ctx.LabelOverrides.GetLabelByFileId(ef.FileId);
                if (!string.IsNullOrEmpty(enumName)) entry.Name = enumName;
            }

            // Distinguish loop (_LOOP suffix) vs regular (_PLAY) variants
            if (ctx.FileIdToEventName.TryGetValue(ef.FileId, out string? evtName)
                && !string.IsNullOrEmpty(evtName) && evtName.EndsWith("_LOOP", StringComparison.OrdinalIgnoreCase)
                && !entry.Name.Contains("Loop", StringComparison.OrdinalIgnoreCase))
            {
                // The suffix is skipped when the name already mentions "Loop" in any case, so it
                // is not doubled.
                entry.Name += " (Loop)";
            }

            result.Add(entry);
        }

        return result;
    }

    /// <summary>
    /// Example: "Play_Big_Entrance" becomes "Big Entrance" and "Stop_Crowd" becomes "Stop Crowd".
    /// Null or empty input is returned unchanged.
    /// </summary>
    public static string FormatEventName(string eventName)
    {
        if (string.IsNullOrEmpty(eventName)) return eventName;
        // The prefix test is ordinal and case-sensitive, so "play_x" keeps its prefix and becomes
        // "play x".
        if (eventName.StartsWith("Play_", StringComparison.Ordinal))
            eventName = eventName[5..];
        else if (eventName.StartsWith("Stop_", StringComparison.Ordinal))
            eventName = "Stop " + eventName[5..];
        return eventName.Replace('_', ' ');
    }
}
