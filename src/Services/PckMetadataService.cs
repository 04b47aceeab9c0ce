using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace SoundFactory.Services
{
    /// <summary>
    /// Manages .pckmeta.json files that accompany .pck files.
    /// Stores custom names, replacement history, and other metadata.
    /// </summary>
    public class PckMetadataService
    {
        private const string LEGACY_EXTENSION = ".pckmeta.json";

        /// <summary>
        /// Centralized metadata directory — avoids polluting source folders with
        /// .pckmeta.json files. Each PCK's metadata file is named after the PCK
        /// and a hash of its full path.
        /// </summary>
        private static string MetadataDir
        {
            // Creates the folder on every access, so callers can write to the returned path
            // directly.
            get
            {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "SoundFactory",
                    "pckmeta");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// Get the metadata file path for a .pck file.
        /// </summary>
        public static string GetMetadataPath(string pckPath)
        {
            // Key by a hash of the full normalized path so the same PCK accessed via
            // different relative strings still maps to the same metadata.
            var fileId = WwiseUtilities.GetFileId(Path.GetFullPath(pckPath).ToLowerInvariant());
            // Keyed by WwiseUtilities.GetFileId of the lower-cased full path. Different relative
            // or differently cased spellings of one PCK therefore share a file, and the file name
            // alone doesn't decide the key.
            var name = Path.GetFileNameWithoutExtension(pckPath);
            return Path.Combine(MetadataDir, $"{name}_{fileId:X8}.pckmeta.json");
        }

        /// <summary>
        /// The legacy sidecar sits next to the PCK: X.pck becomes X.pck.pckmeta.json.
        /// </summary>
        private static string GetLegacyPath(string pckPath) => pckPath + LEGACY_EXTENSION;

        /// <summary>
        /// Check if metadata exists for a PCK file (centralized or legacy location).
        /// </summary>
        public static bool MetadataExists(string pckPath)
            => File.Exists(GetMetadataPath(pckPath)) || File.Exists(GetLegacyPath(pckPath));

        /// <summary>
        /// Load metadata from a .pck file's metadata file. Checks the centralized
        /// store first, then the legacy sidecar location (migrating on access).
        /// </summary>
        public static PckMetadata Load(string pckPath)
        {
            string metaPath = GetMetadataPath(pckPath);
            // The centralized file wins. If it is missing, unreadable or deserializes to null, the
            // legacy sidecar is tried.
            if (File.Exists(metaPath))
            {
                try
                {
                    string json = File.ReadAllText(metaPath);
                    var metadata = JsonSerializer.Deserialize<PckMetadata>(json, GetJsonOptions());
                    if (metadata != null)
                    {
                        // PckPath is not serialized, so it is restored from the argument after
                        // every load.
                        metadata.PckPath = pckPath;
                        return metadata;
                    }
                }
                catch (Exception) { }
            }

            // Legacy migration: metadata stored next to the PCK.
            string legacy = GetLegacyPath(pckPath);
            if (File.Exists(legacy))
            {
                try
                {
                    string json = File.ReadAllText(legacy);
                    var metadata = JsonSerializer.Deserialize<PckMetadata>(json, GetJsonOptions());
                    if (metadata != null)
                    {
                        metadata.PckPath = pckPath;
                        // Move into the centralized store and drop the legacy copy.
                        bool saved = Save(metadata);
                        // A failed delete is ignored. The sidecar is then found again on later
                        // loads, but the centralized file takes precedence.
                        if (saved) { try { File.Delete(legacy); } catch { } }
                        return metadata;
                    }
                }
                catch (Exception) { }
            }

            // With nothing readable, an empty record bound to the path is returned. Nothing is
            // written until Save.
            return new PckMetadata { PckPath = pckPath };
        }

        /// <summary>
        /// Save metadata to a .pck file's metadata file (centralized store).
        /// </summary>
        public static bool Save(PckMetadata metadata)
        {
            // Without a PckPath there is no target file, so nothing is written.
            if (string.IsNullOrEmpty(metadata.PckPath)) return false;

            try
            {
                // LastModified is stamped in local time on the passed object before writing.
                metadata.LastModified = DateTime.Now;
                string metaPath = GetMetadataPath(metadata.PckPath);
                string json = JsonSerializer.Serialize(metadata, GetJsonOptions());
                File.WriteAllText(metaPath, json);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Delete metadata file (cleanup) — wipes both the centralized file and
        /// any legacy sidecar still sitting next to the PCK.
        /// </summary>
        public static void Delete(string pckPath)
        {
            string metaPath = GetMetadataPath(pckPath);
            if (File.Exists(metaPath))
            {
                try { File.Delete(metaPath); } catch { }
            }
            string legacy = GetLegacyPath(pckPath);
            if (File.Exists(legacy))
            {
                try { File.Delete(legacy); } catch { }
            }
        }

        /// <summary>
        /// Bulk-migrate every legacy .pckmeta.json found under the provided directories
        /// to the centralized store. Safe to call repeatedly — migrated legacy files
        /// are deleted and so are not found again.
        /// </summary>
        public static async Task<int> MigrateLegacyFilesAsync(IEnumerable<string>? searchDirectories = null)
        {
            int migrated = 0;
            await Task.Run(() =>
            {
                // A case-insensitive set, so a folder given twice is scanned once. Null, empty and
                // missing folders are dropped.
                var dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (searchDirectories != null)
                    foreach (var d in searchDirectories)
                        if (!string.IsNullOrEmpty(d) && Directory.Exists(d)) dirs.Add(d);

                foreach (var dir in dirs)
                {
                    try
                    {
                        // Top-level only; subfolders are not searched.
                        foreach (var legacy in Directory.GetFiles(dir, "*" + LEGACY_EXTENSION, SearchOption.TopDirectoryOnly))
                        {
                            // Reconstruct the PCK path the legacy JSON belongs to by stripping
                            // the extension — G58_Music01.pck.pckmeta.json → G58_Music01.pck
                            if (!legacy.EndsWith(LEGACY_EXTENSION, StringComparison.OrdinalIgnoreCase)) continue;
                            // The PCK itself need not exist; the key is computed from the path
                            // alone.
                            var pckPath = legacy.Substring(0, legacy.Length - LEGACY_EXTENSION.Length);
                            try
                            {
                                var json = File.ReadAllText(legacy);
                                var meta = JsonSerializer.Deserialize<PckMetadata>(json, GetJsonOptions());
                                if (meta == null) continue;
                                // An existing centralized file wins. The legacy file is still
                                // deleted and counted as migrated.
                                meta.PckPath = pckPath;
                                // Don't overwrite a newer centralized file with an older legacy one
                                if (!File.Exists(GetMetadataPath(pckPath)) && !Save(meta))
                                    continue;
                                File.Delete(legacy);
                                migrated++;
                            }
                            catch (Exception) { }
                        }
                    }
                    catch { }
                }
            });
            return migrated;
        }

        /// <summary>
        /// camelCase names, with null members such as Notes and ConversionSettings omitted. uint
        /// dictionary keys are written as numeric strings.
        /// </summary>
        private static JsonSerializerOptions GetJsonOptions() => new()
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
    }

    /// <summary>
    /// Metadata for a .pck file — stored in sidecar JSON.
    /// </summary>
    public class PckMetadata
    {
        /// <summary>
        /// Not stored in the JSON; Load sets it from the path it was given.
        /// </summary>
        [JsonIgnore]
        public string PckPath { get; set; } = string.Empty;

        /// <summary>
        /// Version of the metadata format.
        /// </summary>
        public int Version { get; set; } = 1;

        /// <summary>
        /// Custom user-assigned names for FileIDs.
        /// Key = FileID, Value = Custom name.
        /// </summary>
        public Dictionary<uint, string> CustomNames { get; set; } = new();

        /// <summary>
        /// History of sound replacements.
        /// Key = FileID, Value = Replacement info.
        /// </summary>
        public Dictionary<uint, ReplacementInfo> Replacements { get; set; } = new();

        /// <summary>
        /// Superstar / wrestler names assigned to entity banks.
        /// Key = FileID, Value = Custom superstar name.
        /// </summary>
        public Dictionary<uint, string> SuperstarNames { get; set; } = new();

        /// <summary>
        /// Track titles assigned to Music_XXX entries.
        /// Key = FileID, Value = Custom track title.
        /// </summary>
        public Dictionary<uint, string> TrackTitles { get; set; } = new();

        /// <summary>
        /// User-assigned free-form notes for this PCK file.
        /// </summary>
        public string? Notes { get; set; }

        /// <summary>
        /// Last modified timestamp.
        /// </summary>
        public DateTime LastModified { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// Information about a sound replacement.
    /// </summary>
    public class ReplacementInfo
    {
        /// <summary>
        /// Source file path used for replacement.
        /// </summary>
        public string SourceFile { get; set; } = string.Empty;

        /// <summary>
        /// Source file name only.
        /// </summary>
        public string SourceFileName { get; set; } = string.Empty;

        /// <summary>
        /// When the replacement was made.
        /// </summary>
        public DateTime ReplacedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// Original file size.
        /// </summary>
        public long OriginalSize { get; set; }

        /// <summary>
        /// Replacement file size.
        /// </summary>
        public long ReplacementSize { get; set; }

        /// <summary>
        /// Conversion settings used (if converted).
        /// </summary>
        public string? ConversionSettings { get; set; }
    }
}
