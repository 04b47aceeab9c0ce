using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace SoundFactory.Services;

/// <summary>
/// A single modification recorded in the Mod Manifest.
/// Describes what changed in a _Music.pck file and enough metadata to undo it later.
/// </summary>
public class PckModEntry
{
    /// <summary>"replace" | "add"</summary>
    public string Type { get; set; } = "replace";
    /// <summary>The music ID.</summary>
    public int MusicId { get; set; }
    /// <summary>The WEM file ID.</summary>
    public uint FileId { get; set; }
    /// <summary>Slot index inside the pck for replace ops; -1 for adds.</summary>
    public int SlotIndex { get; set; }
    /// <summary>Source WEM filename.</summary>
    public string SourceFileName { get; set; } = string.Empty;
    /// <summary>Backup audio filename stored on disk (mid_{MusicId}.wem).</summary>
    public string BackupFileName { get; set; } = string.Empty;
    /// <summary>Byte count of the backed-up WEM audio.</summary>
    public long AudioSize { get; set; }
    /// <summary>UTC timestamp when the operation was recorded.</summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Manifest stored alongside backup audio inside a _Music.pck backup folder.
/// Folder: %APPDATA%\SoundFactory\backups\{pck_name}_{path_hash}\
/// </summary>
public class PckModManifest
{
    public int Version { get; set; } = 1;
    public string Generator { get; set; } = "SoundFactory";
    public string PckFileName { get; set; } = string.Empty;
    public string PckFullPath { get; set; } = string.Empty;
    public DateTime Created { get; set; } = DateTime.UtcNow;
    public DateTime LastModified { get; set; } = DateTime.UtcNow;
    public List<PckModEntry> Modifications { get; set; } = new();
}

/// <summary>
/// PCK Backup Service
/// Stores audio bytes of every replaced/added slot so the user can restore the pck.
/// Backup folder: %APPDATA%\SoundFactory\backups\{pckFileName}_{pathHash}\
///   manifest.json   — Mod Manifest (what was changed)
///   audio\          — WEM bytes per modification
/// </summary>
public static class PckBackupService
{
    private static string BackupsRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "SoundFactory", "backups");

    /// <summary>Returns the backup folder path for a given pck file.</summary>
    public static string GetBackupDir(string pckPath)
    {
        // The hash is taken over the lower-cased full path, so relative paths and different casing
        // of the same file share one folder. The file name before it only makes the folder
        // readable.
        uint hash = WwiseUtilities.GetFileId(Path.GetFullPath(pckPath).ToLowerInvariant());
        string name = Path.GetFileNameWithoutExtension(pckPath);
        // X8 gives 8 upper-case hex digits with leading zeros, for example "_Music_00A1B2C3".
        string dir = Path.Combine(BackupsRoot, $"{name}_{hash:X8}");
        // This creates the folder on every call, so even a read such as LoadManifest leaves the
        // folder on disk.
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string GetAudioDir(string pckPath)
    {
        string dir = Path.Combine(GetBackupDir(pckPath), "audio");
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string GetManifestPath(string pckPath)
        => Path.Combine(GetBackupDir(pckPath), "manifest.json");

    /// <summary>Load the Mod Manifest for a pck. Returns null if no modifications recorded yet.</summary>
    public static PckModManifest? LoadManifest(string pckPath)
    {
        var p = GetManifestPath(pckPath);
        if (!File.Exists(p)) return null;
        // An unreadable or malformed manifest is treated like a missing one. The next backup then
        // starts a new manifest and overwrites the old file.
        try
        {
            var json = File.ReadAllText(p);
            return JsonSerializer.Deserialize<PckModManifest>(json);
        }
        catch { return null; }
    }

    /// <summary>Persist the Mod Manifest. Also updates PckFileName and PckFullPath.</summary>
    public static void SaveManifest(string pckPath, PckModManifest manifest)
    {
        manifest.PckFileName  = Path.GetFileName(pckPath);
        manifest.PckFullPath  = Path.GetFullPath(pckPath);
        manifest.LastModified = DateTime.UtcNow;
        var p = GetManifestPath(pckPath);
        // Save failures are swallowed, so audio can already be on disk with no manifest entry for
        // it.
        try
        {
            var json = JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(p, json);
        } catch { }
    }

    /// <summary>
    /// Record a replace operation: save WEM bytes and register the change in the manifest.
    /// </summary>
    public static void BackupReplace(string pckPath, int slotIndex, int musicId, uint fileId,
                                     byte[] wemData, string sourceFileName)
    {
        var manifest  = LoadManifest(pckPath) ?? new PckModManifest();
        var audioDir  = GetAudioDir(pckPath);
        var audioName = $"mid_{musicId}.wem";

        // The audio is written before the manifest is touched. If the write fails, the manifest is
        // left unchanged.
        try { File.WriteAllBytes(Path.Combine(audioDir, audioName), wemData); }
        catch { return; }

        // Replace or insert manifest entry for this MusicId/"replace" operation
        var existing = manifest.Modifications.FirstOrDefault(m => m.MusicId == musicId && m.Type == "replace");
        // A repeated replace for the same MusicId updates the existing entry in place, so it keeps
        // its position in the list and one entry remains.
        if (existing != null)
        {
            existing.FileId         = fileId;
            existing.SlotIndex      = slotIndex;
            existing.SourceFileName = sourceFileName;
            existing.BackupFileName = audioName;
            existing.AudioSize      = wemData.Length;
            existing.Timestamp      = DateTime.UtcNow;
        }
        else
        {
            manifest.Modifications.Add(new PckModEntry
            {
                Type           = "replace",
                MusicId        = musicId,
                FileId         = fileId,
                SlotIndex      = slotIndex,
                SourceFileName = sourceFileName,
                BackupFileName = audioName,
                AudioSize      = wemData.Length
            });
        }

        SaveManifest(pckPath, manifest);
    }

    /// <summary>Record an add (append) operation.</summary>
    public static void BackupAdd(string pckPath, int musicId, uint fileId,
                                 byte[] wemData, string sourceFileName)
    {
        var manifest  = LoadManifest(pckPath) ?? new PckModManifest();
        var audioDir  = GetAudioDir(pckPath);
        // This is the same file name BackupReplace uses, so each MusicId has one backup file and
        // the most recent write replaces it.
        var audioName = $"mid_{musicId}.wem";

        try { File.WriteAllBytes(Path.Combine(audioDir, audioName), wemData); }
        catch { return; }

        // Remove any prior entry for the same MusicId (re-import)
        manifest.Modifications.RemoveAll(m => m.MusicId == musicId);
        // The add entry goes to the end of the list. The RemoveAll above it drops earlier entries
        // of any Type, including replace entries.
        manifest.Modifications.Add(new PckModEntry
        {
            Type           = "add",
            MusicId        = musicId,
            FileId         = fileId,
            SlotIndex      = -1,
            SourceFileName = sourceFileName,
            BackupFileName = audioName,
            AudioSize      = wemData.Length
        });

        SaveManifest(pckPath, manifest);
    }

    /// <summary>Returns the raw WEM bytes for a recorded modification, or null.</summary>
    public static byte[]? LoadBackupAudio(string pckPath, PckModEntry entry)
    {
        var p = Path.Combine(GetAudioDir(pckPath), entry.BackupFileName);
        // This returns null when the file is missing or cannot be read.
        if (!File.Exists(p)) return null;
        try { return File.ReadAllBytes(p); } catch { return null; }
    }

    /// <summary>Returns (replaceCount, addCount, totalAudioBytes) for the pck's Mod Manifest.</summary>
    public static (int Replaced, int Added, long TotalBytes) GetManifestSummary(string pckPath)
    {
        var m = LoadManifest(pckPath);
        if (m == null) return (0, 0, 0);
        int replaced = m.Modifications.Count(x => x.Type == "replace");
        int added    = m.Modifications.Count(x => x.Type == "add");
        // The total adds up the recorded AudioSize of every entry whatever its Type. It does not
        // measure the files on disk.
        long total   = m.Modifications.Sum(x => x.AudioSize);
        return (replaced, added, total);
    }

    /// <summary>
    /// Returns all modification entries whose backup audio file exists on disk.
    /// </summary>
    public static List<PckModEntry> GetRestorableEntries(string pckPath)
    {
        var manifest = LoadManifest(pckPath);
        if (manifest == null) return new();
        var audioDir = GetAudioDir(pckPath);
        // Entries whose audio file has been deleted are left out. With no manifest, an empty list
        // is returned.
        return manifest.Modifications.Where(e => File.Exists(Path.Combine(audioDir, e.BackupFileName))).ToList();
    }
}
