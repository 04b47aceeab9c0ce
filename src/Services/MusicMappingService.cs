using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using SoundFactory.Services;

namespace SoundFactory.Services
{
    /// <summary>
    /// Music mapping service: builds track Index IDs, Event IDs, and FileIDs from a PCK.
    /// </summary>
    public class MusicMappingService
    {
        /// <summary>
        /// Both maps are rebuilt together by LoadFromPck. _fileIdToIndex only holds FileIds of
        /// tracks present in _musicEntries, and a FileId of 0 is never a key.
        /// </summary>
        private readonly MusicBankParser _bankParser = new MusicBankParser();
        private Dictionary<int, MusicEntry> _musicEntries = new();
        private Dictionary<uint, int> _fileIdToIndex = new();

        /// <summary>
        /// Music entry model
        /// </summary>
        public class MusicEntry
        {
            public int IndexId { get; set; }           // Track index (for tracklist `Index` attribute)
            public uint PlayEventId { get; set; }      // Play_MUS_ID_x
            public uint PlayFileId { get; set; }       // WEM FileId for Play
            public uint LoopEventId { get; set; }      // 4xLoop event
            public uint LoopFileId { get; set; }       // WEM FileId for 4xLoop
            public string EventName { get; set; } = "";
        }

        /// <summary>
        /// Parse the music PCK and build the Index/FileID mapping.
        /// </summary>
        public void LoadFromPck(string musicPckPath)
        {
            var mappings = _bankParser.Parse(musicPckPath);

            // Clearing first makes each load a full replacement, so tracks from an earlier PCK
            // never linger in either lookup.
            _musicEntries.Clear();
            _fileIdToIndex.Clear();

            foreach (var (indexId, mapping) in mappings)
            {
                var entry = new MusicEntry
                {
                    IndexId = indexId,
                    PlayEventId = mapping.PlayEventId,
                    PlayFileId = mapping.PlayFileId,
                    LoopEventId = mapping.LoopEventId,
                    LoopFileId = mapping.LoopFileId,
                    EventName = $"Play_MUS_ID_{indexId}"
                };

                // A repeated index from the parser overwrites the earlier entry.
                _musicEntries[indexId] = entry;

                if (entry.PlayFileId != 0)
                {
                    // TryAdd keeps the first track that claims a FileId, so a file shared by
                    // several tracks resolves to the earliest index enumerated.
                    _fileIdToIndex.TryAdd(entry.PlayFileId, indexId);
                }
                // 0 means no file. A loop that reuses the Play file adds no new key.
                if (entry.LoopFileId != 0 && entry.LoopFileId != entry.PlayFileId)
                {
                    _fileIdToIndex.TryAdd(entry.LoopFileId, indexId);
                }
            }
        }

        /// <summary>
        /// Load mappings from the music PCK. The IDs file path is currently not used.
        /// </summary>
        public void LoadMappings(string musicPckPath, string wwiseIdsPath)
        {
            // Load bank parsing results
            LoadFromPck(musicPckPath);
        }

        /// <summary>
        /// Lookup a music track by FileId.
        /// </summary>
        public int? GetIndexForFileId(uint fileId)
        {
            return _fileIdToIndex.TryGetValue(fileId, out var indexId) ? indexId : null;
        }

        /// <summary>
        /// Lookup a FileId by music Index ID.
        /// </summary>
        public uint? GetFileIdForIndex(int indexId)
        {
            // Prefers the Play file and falls back to the Loop file. A known track with neither
            // yields 0, not null.
            if (_musicEntries.TryGetValue(indexId, out var entry))
                return entry.PlayFileId != 0 ? entry.PlayFileId : entry.LoopFileId;
            return null;
        }

        /// <summary>
        /// Return the FileId → Index ID lookup.
        /// </summary>
        public IReadOnlyDictionary<uint, int> GetFileIdToIndexLookup() => _fileIdToIndex;

        /// <summary>
        /// Return all loaded music mappings.
        /// </summary>
        public IReadOnlyDictionary<int, MusicEntry> GetAllMappings() => _musicEntries;

        /// <summary>
        /// Build a FileId → Name lookup for sound mapping.
        /// </summary>
        public Dictionary<uint, string> GetFileIdToNameLookup()
        {
            // Unlike _fileIdToIndex, a FileId shared by several tracks takes the name of the last
            // track enumerated here.
            var result = new Dictionary<uint, string>();
            foreach (var entry in _musicEntries.Values)
            {
                var name = $"Music_{entry.IndexId}";
                if (entry.PlayFileId != 0)
                    result[entry.PlayFileId] = name;
                // A loop file with its own FileId gets a _LOOP suffix, e.g. track 12 gives
                // "Music_12" and "Music_12_LOOP".
                if (entry.LoopFileId != 0 && entry.LoopFileId != entry.PlayFileId)
                    result[entry.LoopFileId] = $"{name}_LOOP";
            }
            return result;
        }

        /// <summary>
        /// Whether any real mappings are loaded.
        /// </summary>
        public bool IsLoaded => _musicEntries.Count > 0;

        /// <summary>
        /// Export mappings to JSON.
        /// </summary>
        public void ExportToJson(string outputPath)
        {
            var records = new List<object>();

            foreach (var entry in _musicEntries.Values)
            {
                records.Add(new
                {
                    IndexId = entry.IndexId,
                    EventName = entry.EventName,
                    PlayEventId = entry.PlayEventId,
                    PlayFileId = entry.PlayFileId,
                    LoopEventId = entry.LoopEventId,
                    LoopFileId = entry.LoopFileId
                });
            }

            var json = JsonSerializer.Serialize(records, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            File.WriteAllText(outputPath, json);
        }

        /// <summary>
        /// Export mappings in XML format.
        /// </summary>
        public void ExportToXml(string outputPath)
        {
            using var writer = new StreamWriter(outputPath);
            writer.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            writer.WriteLine("<SoundDatabase>");

            foreach (var entry in _musicEntries.Values)
            {
                var name = $"Music_{entry.IndexId}";
                // Only Play FileIds are written. Loop files and tracks whose PlayFileId is 0 are
                // left out.
                if (entry.PlayFileId != 0)
                    writer.WriteLine($"  <Sound FileId=\"{entry.PlayFileId}\" Name=\"{name}\" Category=\"Music\" IndexId=\"{entry.IndexId}\" />");
            }

            writer.WriteLine("</SoundDatabase>");
        }

        public int Count => _musicEntries.Count;
    }
}
