using System.Text.Json;
using System.Text.RegularExpressions;

namespace SoundFactory.Services;

/// <summary>
/// Maps bank names, case-insensitively, to their description and folder.
/// </summary>
public class BankConfigService
{
    // key: bank name (case-insensitive), value: bank info
    private readonly Dictionary<string, BankInfo> _banks =
        new(StringComparer.OrdinalIgnoreCase);

    public int Count => _banks.Count;
    /// <summary>
    /// False both before loading and after a file that yields no named banks.
    /// </summary>
    public bool IsLoaded => _banks.Count > 0;

    // Matches trailing numeric suffixes: _001, _002, etc.
    private static readonly Regex TrailingNumberPattern = new(@"_\d+$", RegexOptions.Compiled);

    /// <summary>Tries to load bank_config.audioquery from the standard Data/Games/ structure next to the executable.</summary>
    public bool TryAutoLoad(string gameName)
    {
        string baseDir  = AppContext.BaseDirectory;
        string[] bases  = [
            Path.Combine(baseDir, "Data", "Games", gameName),
            Path.Combine(baseDir, "..", "Data", "Games", gameName)
        ];
        // The first location that parses wins, and the executable directory is tried before its
        // parent.
        foreach (string dir in bases)
        {
            if (!Directory.Exists(dir)) continue;
            string configPath = Path.Combine(dir, "bank_config.audioquery");
            if (!File.Exists(configPath)) continue;
            try { Parse(File.ReadAllText(configPath)); return true; }
            catch { /* malformed — try the next location */ }
        }
        return false;
    }

    /// <summary>Loads bank_config.audioquery from os file path.</summary>
    public bool TryLoadFromDirectory(string? dirPath)
    {
        // Returns false without touching the current table.
        if (string.IsNullOrEmpty(dirPath) || !Directory.Exists(dirPath))
            return false;

        string configPath = Path.Combine(dirPath, "bank_config.audioquery");
        if (!File.Exists(configPath))
            return false;

        // A failure part-way leaves whatever banks were added before it.
        try
        {
            Parse(File.ReadAllText(configPath));
            return true;
        }
        catch { return false; }
    }

    public void Clear() => _banks.Clear();

    /// <summary>Parses the bank_config.audioquery JSON into an in-memory lookup table.</summary>
    public void Parse(string json)
    {
        // Cleared first, so a malformed file empties the table, and JSON without a recognised
        // array leaves it empty without error.
        _banks.Clear();
        using JsonDocument doc = JsonDocument.Parse(json);

        JsonElement root = doc.RootElement;
        // Only "Banks" and "banks" are recognised, because TryGetProperty is case-sensitive.
        JsonElement banksArray;

        // Support { "Banks": [...] }, { "banks": [...] }, or a bare array root
        if (root.ValueKind == JsonValueKind.Array)
            banksArray = root;
        else if (root.TryGetProperty("Banks", out banksArray) ||
                 root.TryGetProperty("banks", out banksArray))
        { }
        else
            return;

        // A non-array value throws here, and the loaders catch it.
        foreach (JsonElement bankEl in banksArray.EnumerateArray())
        {
            // Support nested "Indexing": { "Name": "...", "Description": "..." }
            // as well as flat { "Name": "...", "Description": "..." }
            var info = new BankInfo();

            // When Indexing is present, fields outside it are ignored.
            if (bankEl.TryGetProperty("Indexing", out JsonElement indexing) ||
                bankEl.TryGetProperty("indexing", out indexing))
            {
                ExtractBankFields(indexing, info);
            }
            else
            {
                ExtractBankFields(bankEl, info);
            }

            if (!string.IsNullOrEmpty(info.Name))
            {
                // Entries without a name are dropped. On a case-insensitive duplicate, the first
                // entry is kept.
                _banks.TryAdd(info.Name, info);
            }
        }
    }

    private static void ExtractBankFields(JsonElement element, BankInfo info)
    {
        // Name: "Name" or "name"
        if (element.TryGetProperty("Name", out JsonElement n) ||
            element.TryGetProperty("name", out n))
        {
            // JSON null becomes "", and any other non-string value throws.
            info.Name = n.GetString() ?? "";
        }

        // Description: "Description" or "description"
        if (element.TryGetProperty("Description", out JsonElement d) ||
            element.TryGetProperty("description", out d))
        {
            info.Description = d.GetString() ?? "";
        }

        // FolderPath: "FolderPath" or "folderPath"
        if (element.TryGetProperty("FolderPath", out JsonElement fp) ||
            element.TryGetProperty("folderPath", out fp))
        {
            // FolderPath takes precedence. Folders is read only under this exact casing.
            info.FolderPath = fp.GetString() ?? "";
        }
        // Folders array: [{ "Name": "sc", "Folderspec": "sc" }]
        else if (element.TryGetProperty("Folders", out JsonElement foldersArr) &&
                 foldersArr.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement folder in foldersArr.EnumerateArray())
            {
                // Folders lacking Folderspec are skipped.
                if ((folder.TryGetProperty("Folderspec", out JsonElement spec) ||
                     folder.TryGetProperty("folderspec", out spec)))
                {
                    info.FolderPath = spec.GetString() ?? "";
                    break; // Use first folder
                }
            }
        }
    }

    /// <summary>
    /// Returns the Description for a given PCK filename, or null if not found.
    /// Strips file extension and trailing _NNN suffix before lookup.
    /// </summary>
    public string? GetCategory(string pckFileName)
    {
        if (string.IsNullOrEmpty(pckFileName)) return null;

        // Strip extension
        string nameOnly = Path.GetFileNameWithoutExtension(pckFileName);

        // Strip trailing _NNN (e.g. _00275 → remove last 5 chars if digits)
        string stripped = TrailingNumberPattern.Replace(nameOnly, "").ToUpperInvariant();

        // For example, "vo_intro_00275.pck" is looked up as "VO_INTRO" and then as
        // "VO_INTRO_LINES". Upper-casing does not affect the match, since the dictionary ignores
        // case.
        if (_banks.TryGetValue(stripped, out BankInfo? info)) return info.Description;

        // Try with _LINES suffix variant
        string withLines = stripped + "_LINES";
        if (_banks.TryGetValue(withLines, out info)) return info.Description;

        return null;
    }

    /// <summary>Returns the full BankInfo for a given PCK filename, or null.</summary>
    public BankInfo? GetBankInfo(string pckFileName)
    {
        // Derives keys the same way as GetCategory, so the two must change together.
        if (string.IsNullOrEmpty(pckFileName)) return null;

        string nameOnly = Path.GetFileNameWithoutExtension(pckFileName);
        string stripped = TrailingNumberPattern.Replace(nameOnly, "").ToUpperInvariant();

        if (_banks.TryGetValue(stripped, out BankInfo? info)) return info;

        string withLines = stripped + "_LINES";
        if (_banks.TryGetValue(withLines, out info)) return info;

        return null;
    }

    /// <summary>
    /// A live view that reflects later Parse or Clear calls.
    /// </summary>
    public IReadOnlyDictionary<string, BankInfo> Banks => _banks;

    public class BankInfo
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string FolderPath { get; set; } = "";
    }
}
