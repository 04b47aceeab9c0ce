using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;

namespace SoundFactory.Services;

/// <summary>
/// Represents a custom _Music.pck file.
/// </summary>
public class CustomMusicPck
{
    public uint HeaderSize { get; set; }
    public uint Version { get; set; }
    public uint LanguageMapSize { get; set; }
    public uint SoundbanksLutSize { get; set; }
    public uint StmLutSize { get; set; }
    public uint ExternalLutSize { get; set; }
    public ulong DataSectionStart { get; set; }
    public List<MusicSlotEntry> Entries { get; set; } = new();
    public string FilePath { get; set; } = string.Empty;

    public long LegacyOffset { get; set; } = CustomMusicPckService.MAGIC_OFFSET;

    /// <summary>
    /// SlotCount includes placeholder entries. With no entries, FirstMusicId is 3000 and
    /// LastMusicId is 2999, so LastMusicId - FirstMusicId + 1 comes out as 0 slots.
    /// </summary>
    public int SlotCount => Entries.Count;

    /// <summary>First music ID assigned to this PCK, derived from the first entry.</summary>
    public int FirstMusicId => Entries.Count > 0 ? Entries[0].MusicId : CustomMusicPckService.MUSIC_ID_OFFSET;

    /// <summary>Last music ID in this PCK, derived from the last entry.</summary>
    public int LastMusicId => Entries.Count > 0 ? Entries[^1].MusicId : 2999;
}

/// <summary>
/// Represents a music slot entry in the PCK with metadata fields.
/// </summary>
public class MusicSlotEntry : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>Makes bound rows read every column again after the entry was changed in place.</summary>
    public void RaiseAllChanged() => PropertyChanged?.Invoke(this, new(null));

    public int Index { get; set; }
    public uint FileId { get; set; }
    public uint BlockSize { get; set; }
    public uint FileSize { get; set; }
    public uint Offset { get; set; }
    public uint LanguageId { get; set; }
    public int MusicId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string SuperstarName { get; set; } = string.Empty;
    public string TrackName { get; set; } = string.Empty;
    public ulong ByteOffset { get; set; }
    public bool IsPlaceholder { get; set; }
    public bool IsResolved { get; set; }

    // UI Columns for MusicSlotsSection
    public string Status => IsPlaceholder ? "Empty" : "Has Audio";
    /// <summary>
    /// Uses 1024-based units: 1023 gives "1023 B", 1536 gives "1.5 KB" and 3145728 gives "3.00 MB".
    /// </summary>
    public string SizeFormatted => FileSize >= 1024
        ? FileSize >= 1048576 ? $"{FileSize / 1048576.0:F2} MB" : $"{FileSize / 1024.0:F1} KB"
        : $"{FileSize} B";
    public bool IsNotPlaceholder => !IsPlaceholder;
    /// <summary>
    /// A named entry always shows its Name. Without one, a placeholder shows a dash and a real slot
    /// falls back to its FileId, for example "Sound 42".
    /// </summary>
    public string DisplayName => string.IsNullOrEmpty(Name)
        ? IsPlaceholder ? "—" : $"Sound {FileId}"
        : Name;
}

/// <summary>
/// Metadata for a custom .pck.
/// Contains the file_id → MusicId mapping for every file_id baked into the pck.
/// </summary>
public class PckSlotMetadata
{
    public int Version { get; set; } = 1;
    public string Generator { get; set; } = "SoundFactory";
    public DateTime Created { get; set; } = DateTime.UtcNow;
    public DateTime LastModified { get; set; } = DateTime.UtcNow;
    public string PckFileName { get; set; } = string.Empty;
    public string PckFullPath { get; set; } = string.Empty;
    public List<PckSlotMetadataEntry> Entries { get; set; } = new();

    /// <summary>
    /// Lookup dictionaries for O(1) access. Built lazily from Entries.
    /// Invalidated when Entries changes (call InvalidateLookups()).
    /// </summary>
    private Dictionary<uint, PckSlotMetadataEntry>? _fileIdLookup;
    private Dictionary<int, PckSlotMetadataEntry>? _musicIdLookup;

    /// <summary>
    /// The lookups are built on first use and then reused. Changing Entries does not rebuild them,
    /// so InvalidateLookups must be called after such a change.
    /// </summary>
    private void EnsureLookups()
    {
        // Both dictionaries are built and cleared together, so checking one of them is enough.
        if (_fileIdLookup != null) return;
        _fileIdLookup = new Dictionary<uint, PckSlotMetadataEntry>(Entries.Count);
        _musicIdLookup = new Dictionary<int, PckSlotMetadataEntry>(Entries.Count);
        foreach (var e in Entries)
        {
            // If a FileId appears twice, the first entry in Entries wins and later duplicates are
            // not indexed.
            _fileIdLookup.TryAdd(e.FileId, e);
            // Entries with a negative MusicId are left out of the MusicId index, so HasMusicId is
            // false for them even though their FileId is indexed.
            if (e.MusicId >= 0) _musicIdLookup.TryAdd(e.MusicId, e);
        }
    }

    /// <summary>
    /// Call this after adding, removing or editing entries, including a change to an entry's FileId
    /// or MusicId.
    /// </summary>
    public void InvalidateLookups()
    {
        _fileIdLookup = null;
        _musicIdLookup = null;
    }

    /// <summary>
    /// Find MusicId for a given FileId. Returns -1 if not found.
    /// O(1) via cached dictionary lookup.
    /// </summary>
    public int GetMusicId(uint fileId)
    {
        EnsureLookups();
        // A result of -1 can also come from an indexed entry whose MusicId is -1, so use HasFileId
        // to tell that case apart from a missing FileId.
        return _fileIdLookup!.TryGetValue(fileId, out var entry) ? entry.MusicId : -1;
    }

    /// <summary>
    /// Check if a MusicId exists in the metadata. O(1) via cached dictionary lookup.
    /// </summary>
    public bool HasMusicId(int musicId)
    {
        EnsureLookups();
        return _musicIdLookup!.ContainsKey(musicId);
    }

    /// <summary>
    /// Check if a FileId exists directly. O(1) via cached dictionary lookup.
    /// </summary>
    public bool HasFileId(uint fileId)
    {
        EnsureLookups();
        return _fileIdLookup!.ContainsKey(fileId);
    }
}

/// <summary>
/// A single entry in the metadata.
/// Maps a file_id to a MusicId.
/// </summary>
public class PckSlotMetadataEntry
{
    /// <summary>The WEM file_id in the PCK.</summary>
    public uint FileId { get; set; }

    /// <summary>The music ID.</summary>
    public int MusicId { get; set; }

    /// <summary>Original source file path for identification.</summary>
    public string SourceFile { get; set; } = string.Empty;

    /// <summary>Human-readable hash string (for debugging).</summary>
    public string HashSource { get; set; } = string.Empty;

    /// <summary>True if FileId was assigned via legacy formula.</summary>
    public bool IsLegacyFormula { get; set; }
}
