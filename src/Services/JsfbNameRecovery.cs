/*
 * Turns JSFB metadata JSON into candidate names, hashes each with WwiseUtilities.GetFileId and
 * keeps those whose hash is one of the target IDs given at construction. ProcessJsfbFileAsync
 * reads a file and passes its text to ProcessJsfbJsonAsync. That method locates the entry array,
 * pulls an index, superstar name, track name and type out of each entry, and calls TryJsfbEntry.
 * TryJsfbEntry gets its candidates from WwiseNameRecovery.GenerateWwePatterns and records matches
 * in two maps that persist across calls, so results from several files accumulate in one instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SoundFactory.Services;

/// <summary>
/// Recovers Wwise FNV-1 hashed names using JSFB entry metadata (superstar names, track titles, index IDs, media types).
/// </summary>
public class JsfbNameRecovery
{
    /// <summary>
    /// IDs to resolve; a candidate counts only if its hash is in this set. Duplicate IDs passed to
    /// the constructor collapse to one.
    /// </summary>
    private readonly HashSet<uint> _targetIds;
    /// <summary>
    /// First name that matched each ID. Later matches for the same ID never replace it, so the
    /// order of entries and patterns decides which name is kept.
    /// </summary>
    private readonly Dictionary<uint, string> _recoveredNames = new Dictionary<uint, string>();
    /// <summary>
    /// Every distinct matching pattern per ID, in first-seen order. Equivalent spellings or
    /// collisions stay visible here even after _recoveredNames has kept the first one.
    /// </summary>
    private readonly Dictionary<uint, List<string>> _allMatches = new Dictionary<uint, List<string>>();

    public IReadOnlyDictionary<uint, string> RecoveredNames => _recoveredNames;
    public IReadOnlyDictionary<uint, List<string>> AllMatches => _allMatches;
    public int RecoveredCount => _recoveredNames.Count;

    public JsfbNameRecovery(IEnumerable<uint> fileIds)
    {
        _targetIds = new HashSet<uint>(fileIds);
    }

    /// <summary>
    /// Attempts to recover the name of a file ID from a JSFB entry's metadata.
    /// </summary>
    public List<string> TryJsfbEntry(int indexId, string? superstarName, string? trackName, int? type = null)
    {
        var found = new List<string>();
        var patterns = WwiseNameRecovery.GenerateWwePatterns(superstarName, trackName, indexId, type);

        // Distinct drops strings that several pattern rules produce alike, so each string is
        // hashed once per call.
        foreach (var pattern in patterns.Distinct())
        {
            var hash = WwiseUtilities.GetFileId(pattern);
            if (_targetIds.Contains(hash))
            {
                if (!_allMatches.ContainsKey(hash))
                    _allMatches[hash] = new List<string>();

                if (!_allMatches[hash].Contains(pattern))
                    _allMatches[hash].Add(pattern);

                // Only a first-time recovery goes into the returned list. An ID already named by
                // an earlier entry still gains the pattern in _allMatches, but not in found.
                if (!_recoveredNames.ContainsKey(hash))
                {
                    _recoveredNames[hash] = pattern;
                    found.Add(pattern);
                }
            }
        }

        // Empty when nothing new was recovered, even if already-known IDs matched again.
        return found;
    }

    /// <summary>
    /// Attempts to recover names from a JSFB file.
    /// </summary>
    public async Task<int> ProcessJsfbFileAsync(string jsonPath, IProgress<(int tested, int found, string? currentMatch)>? progress = null, CancellationToken ct = default)
    {
        var jsonContent = await File.ReadAllTextAsync(jsonPath, ct);
        return await ProcessJsfbJsonAsync(jsonContent, progress, ct);
    }

    /// <summary>
    /// Attempts to recover names from JSFB metadata JSON content.
    /// </summary>
    public async Task<int> ProcessJsfbJsonAsync(string jsonContent, IProgress<(int tested, int found, string? currentMatch)>? progress = null, CancellationToken ct = default)
    {
        // Baseline, so the return value counts only names recovered by this call and not by
        // earlier calls on the same instance.
        var startCount = _recoveredNames.Count;

        try
        {
            using var doc = JsonDocument.Parse(jsonContent);
            var root = doc.RootElement;

            // The entry array is chosen in this order: a top-level array, then an "entries"
            // property, then the first array-valued property. If the object has none, entries
            // stays the root object.
            JsonElement entries;
            if (root.ValueKind == JsonValueKind.Array)
            {
                entries = root;
            }
            else if (root.TryGetProperty("entries", out var e))
            {
                entries = e;
            }
            else
            {
                entries = root;
                foreach (var prop in root.EnumerateObject())
                {
                    if (prop.Value.ValueKind == JsonValueKind.Array)
                    {
                        entries = prop.Value;
                        break;
                    }
                }
            }

            var processed = 0;
            // Entries are scanned on a thread-pool thread, but sequentially, so within this call
            // the shared maps are updated by one thread at a time.
            await Task.Run(() =>
            {
                foreach (var entry in entries.EnumerateArray())
                {
                    // Cancellation is checked between entries. OperationCanceledException is not
                    // caught below, so it reaches the caller.
                    ct.ThrowIfCancellationRequested();

                    // A missing or non-numeric ID leaves indexId at 0. That value is still passed
                    // on as a real index, so index patterns such as "0" and "0000" are generated.
                    var indexId = 0;
                    string? superstarName = null;
                    string? trackName = null;
                    int? type = null;

                    // Key spellings are tried in order and the first numeric one wins; an entry
                    // with both "index_id" and "id" uses "index_id". GetInt32 throws for
                    // fractional or out-of-range numbers.
                    if (entry.TryGetProperty("index_id", out var idEl) && idEl.ValueKind == JsonValueKind.Number)
                        indexId = idEl.GetInt32();
                    else if (entry.TryGetProperty("indexId", out idEl) && idEl.ValueKind == JsonValueKind.Number)
                        indexId = idEl.GetInt32();
                    else if (entry.TryGetProperty("id", out idEl) && idEl.ValueKind == JsonValueKind.Number)
                        indexId = idEl.GetInt32();

                    // Only string values count, so a numeric "name" falls through to "wrestler".
                    if (entry.TryGetProperty("superstar_name", out var sEl) && sEl.ValueKind == JsonValueKind.String)
                        superstarName = sEl.GetString();
                    else if (entry.TryGetProperty("superstarName", out sEl) && sEl.ValueKind == JsonValueKind.String)
                        superstarName = sEl.GetString();
                    else if (entry.TryGetProperty("name", out sEl) && sEl.ValueKind == JsonValueKind.String)
                        superstarName = sEl.GetString();
                    else if (entry.TryGetProperty("wrestler", out sEl) && sEl.ValueKind == JsonValueKind.String)
                        superstarName = sEl.GetString();

                    if (entry.TryGetProperty("track_name", out var tEl) && tEl.ValueKind == JsonValueKind.String)
                        trackName = tEl.GetString();
                    else if (entry.TryGetProperty("trackName", out tEl) && tEl.ValueKind == JsonValueKind.String)
                        trackName = tEl.GetString();
                    else if (entry.TryGetProperty("track", out tEl) && tEl.ValueKind == JsonValueKind.String)
                        trackName = tEl.GetString();
                    else if (entry.TryGetProperty("song", out tEl) && tEl.ValueKind == JsonValueKind.String)
                        trackName = tEl.GetString();
                    else if (entry.TryGetProperty("title", out tEl) && tEl.ValueKind == JsonValueKind.String)
                        trackName = tEl.GetString();

                    // Type is optional. When it is absent, GenerateWwePatterns skips its
                    // type-based patterns.
                    if (entry.TryGetProperty("type", out var typeEl) && typeEl.ValueKind == JsonValueKind.Number)
                        type = typeEl.GetInt32();

                    var found = TryJsfbEntry(indexId, superstarName, trackName, type);
                    processed++;

                    // A report goes out for each entry that recovers something, carrying its last
                    // new name. Otherwise one goes out every 50th entry, e.g. after entries 50,
                    // 100 and 150.
                    if (found.Count > 0)
                        progress?.Report((processed, _recoveredNames.Count, found.Last()));
                    else if (processed % 50 == 0)
                        progress?.Report((processed, _recoveredNames.Count, null));
                }
            }, ct);

            // A final report, so the listener sees the totals even when the entry count is not a
            // multiple of 50.
            progress?.Report((processed, _recoveredNames.Count, null));
        }
        catch (JsonException)
        {
            // Graceful failure for invalid JSON
        }

        // Net new IDs. A parse failure lands in the handler above with nothing changed, so it
        // gives 0.
        return _recoveredNames.Count - startCount;
    }
}
