using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace SoundFactory.Services;

/// <summary>
/// Label file contents (also the .sfl export). Keys of <see cref="Labels"/> are an IndexId
/// ("3042") or "fid:" + a FileId ("fid:1080000042").
/// </summary>
public class LabelOverrideData
{
    public Dictionary<string, string> Labels { get; set; } = new();
    /// <summary>FileId given with an IndexId label, removed together with it.</summary>
    public Dictionary<int, uint> FileIds { get; set; } = new();
}

/// <summary>
/// User labels by IndexId and by FileId, one JSON file per game under
/// &lt;AppData&gt;/SoundFactory/labels.
/// </summary>
public class LabelOverrideService
{
    private LabelOverrideData _data = new();
    private string _game = "_standalone";
    private readonly object _fileLock = new();

    private static string LabelsDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SoundFactory", "labels");

    public LabelOverrideService()
    {
        try { LoadForGame(_game); } catch { }
    }

    public bool IsLoaded => _data.Labels.Count > 0;
    public int Count => _data.Labels.Count;

    private static string FileKey(uint fileId) => "fid:" + fileId;

    public string? GetLabel(int indexId) => _data.Labels.GetValueOrDefault(indexId.ToString());
    public string? GetLabelByFileId(uint fileId) => _data.Labels.GetValueOrDefault(FileKey(fileId));

    public void SetLabel(int indexId, string label, uint? fileId = null)
    {
        _data.Labels[indexId.ToString()] = label;
        if (fileId != null) _data.FileIds[indexId] = fileId.Value;
    }

    public void SetLabelByFileId(uint fileId, string label) => _data.Labels[FileKey(fileId)] = label;

    /// <summary>Removes the IndexId label and the FileId label stored with it.</summary>
    public bool RemoveLabel(int indexId)
    {
        bool removed = _data.Labels.Remove(indexId.ToString());
        if (_data.FileIds.Remove(indexId, out var fileId)) _data.Labels.Remove(FileKey(fileId));
        return removed;
    }

    public bool RemoveLabelByFileId(uint fileId) => _data.Labels.Remove(FileKey(fileId));

    public void Clear() => _data = new();

    public void LoadForGame(string gameName)
    {
        var path = Path.Combine(LabelsDir, gameName + ".json");
        var data = File.Exists(path) ? JsonSerializer.Deserialize<LabelOverrideData>(File.ReadAllText(path)) ?? new() : new();
        lock (_fileLock) (_data, _game) = (data, gameName);
    }

    public void Save()
    {
        lock (_fileLock)
        {
            Directory.CreateDirectory(LabelsDir);
            File.WriteAllText(Path.Combine(LabelsDir, _game + ".json"), JsonSerializer.Serialize(_data, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    /// <summary>The labels as JSON, leaving out IndexId labels whose id is in <paramref name="idsToSkip"/>.</summary>
    public string ExportToJson(HashSet<int>? idsToSkip)
    {
        var data = new LabelOverrideData
        {
            Labels = _data.Labels.Where(kv => idsToSkip == null || !int.TryParse(kv.Key, out var id) || !idsToSkip.Contains(id))
                .ToDictionary(kv => kv.Key, kv => kv.Value),
            FileIds = new(_data.FileIds),
        };
        return JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Reads exported labels and saves them; without merge they replace the current ones. Returns how many were read.</summary>
    public int ImportFromJson(string json, bool merge)
    {
        var imported = JsonSerializer.Deserialize<LabelOverrideData>(json) ?? new();
        if (!merge) _data = new();
        foreach (var (k, v) in imported.Labels) _data.Labels[k] = v;
        foreach (var (k, v) in imported.FileIds) _data.FileIds[k] = v;
        Save();
        return imported.Labels.Count;
    }
}
