/*
 * Recovers the names behind 32-bit hashed IDs by generating candidate strings, hashing them and
 * matching the hashes against a target set fixed at construction. Candidates come from fixed
 * prefix, name and suffix lists, from a caller's word list, from every short suffix after a known
 * prefix, from single-character completion, and from single names. Matches go into one map that
 * keeps the first name found per ID, and the parallel searches update it under a lock. The static
 * NormalizeName and GenerateWwePatterns build variants from metadata; JsfbNameRecovery uses them
 * too. The prefix and completion searches use the local FNV-1 routines, so a known prefix is
 * hashed once and then extended byte by byte.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SoundFactory.Services;

/// <summary>
/// Advanced Wwise name recovery using pattern matching and brute-force techniques.
/// Designed for recovering hashed FNV1 names in Wwise banks (.bnk).
/// </summary>
public class WwiseNameRecovery
{
    // Common FNV-1 constants matching Wwise implementation
    private const uint FNV_OFFSET_BASIS = 0x811C9DC5;
    /// <summary>
    /// Together with the offset basis above, these are the standard 32-bit FNV-1 parameters. FNV-1
    /// multiplies by the prime and then XORs each byte, the order ComputePartialHash and ExtendHash
    /// follow.
    /// </summary>
    private const uint FNV_PRIME = 0x1000193;

    private readonly HashSet<uint> _targetIds;
    /// <summary>
    /// First name recovered per ID, shared by all recovery methods. Each writer checks ContainsKey
    /// first, so an earlier result is never overwritten.
    /// </summary>
    private readonly Dictionary<uint, string> _recoveredNames;
    /// <summary>
    /// Guards updates to _recoveredNames from parallel loop bodies. The check-then-add inside it
    /// means that when two threads hit the same ID, only one stores a name.
    /// </summary>
    private readonly object _lock = new object();

    /// <summary>
    /// Normalizes a string according to Wwise naming conventions: lowercase, and replaces non-alphanumeric characters with underscores.
    /// Removes consecutive or trailing underscores.
    /// </summary>
    public static string NormalizeName(string name)
    {
        if (string.IsNullOrEmpty(name)) return "";
        var sb = new StringBuilder();
        bool lastWasUnderscore = false;
        string lowerName = name.ToLowerInvariant();
        foreach (char c in lowerName)
        {
            // char.IsLetterOrDigit also keeps non-ASCII letters and digits, so accented names keep
            // their accents, just lowercased.
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(c);
                lastWasUnderscore = false;
            }
            else
            {
                // sb.Length > 0 drops leading separators and lastWasUnderscore collapses runs.
                // Trace: "  John  Cena!" becomes "john_cena_", which the trim below turns into
                // "john_cena".
                if (!lastWasUnderscore && sb.Length > 0)
                {
                    sb.Append('_');
                    lastWasUnderscore = true;
                }
            }
        }
        // Only trailing underscores need trimming, because leading ones are never appended.
        return sb.ToString().TrimEnd('_');
    }

    /// <summary>
    /// Generates a comprehensive list of naming patterns and variations for a WWE track, derived from superstar name,
    /// track title, index ID, and media type.
    /// Yields values lazily (yield return).
    /// </summary>
    public static IEnumerable<string> GenerateWwePatterns(string superstarName, string trackName, int? indexId = null, int? type = null)
    {
        // A null or blank name gives an empty list, so every section that uses that name yields
        // nothing.
        var superstarVariants = GenerateNameVariants(superstarName);
        var trackVariants = GenerateNameVariants(trackName);

        // The empty prefix and suffix make the same string come out several times; a bare track
        // variant is yielded three times. Section 1 gives 1 + 13 × 10 = 131 strings per track
        // variant, and callers such as JsfbNameRecovery apply Distinct.
        var prefixes = new[] { "", "play_", "stop_", "music_", "mus_", "entrance_", "ent_", "theme_", "bgm_", "track_",
                               "Play_", "Music_", "Entrance_" };
        var suffixes = new[] { "", "_loop", "_intro", "_main", "_start", "_end", "_lp", "_Loop", "_Intro" };

        // 1. Track title alone
        foreach (var track in trackVariants)
        {
            yield return track;
            foreach (var pre in prefixes)
            {
                yield return pre + track;
                foreach (var suf in suffixes)
                {
                    yield return pre + track + suf;
                }
            }
        }

        // 2. Superstar name alone
        foreach (var track in superstarVariants)
        {
            yield return track;
            foreach (var pre in prefixes)
            {
                yield return pre + track;
                foreach (var suf in suffixes)
                {
                    yield return pre + track + suf;
                }
            }
        }

        // 3. Combinations
        foreach (var track in superstarVariants)
        {
            // Here the loop variable track holds a superstar variant and pre holds a track
            // variant. Each pair is joined with "_", " " or nothing in both orders, then wrapped
            // with every prefix and suffix: 3 × (2 + 13 × (2 + 18)) = 786 strings per pair.
            foreach (var pre in trackVariants)
            {
                foreach (var sep in new[] { "_", " ", "" })
                {
                    yield return track + sep + pre;
                    yield return pre + sep + track;

                    foreach (var p in prefixes)
                    {
                        yield return p + track + sep + pre;
                        yield return p + pre + sep + track;
                        foreach (var suf in suffixes)
                        {
                            yield return $"{p}{track}{sep}{pre}{suf}";
                            yield return $"{p}{pre}{sep}{track}{suf}";
                        }
                    }
                }
            }
        }

        // 4. Index IDs
        if (indexId.HasValue)
        {
            var id = indexId.Value;
            foreach (var p in prefixes)
            {
                yield return $"{p}{id}";
                // D4 zero-pads to four digits, so 7 gives "0007". IDs with four or more digits
                // repeat the plain form.
                yield return $"{p}{id:D4}";
                yield return $"{p}music_{id}";
                yield return $"{p}track_{id}";
                foreach (var pre in superstarVariants)
                {
                    yield return $"{p}{pre}_{id}";
                    yield return $"{p}{pre} {id}";
                }
                foreach (var pre in trackVariants)
                {
                    yield return $"{p}{pre}_{id}";
                    yield return $"{p}{pre} {id}";
                }
            }
        }

        // 5. Types
        if (type.HasValue)
        {
            // Track variants get the type with and without the word, e.g. "x_type3" and "x_3" for
            // type 3. Superstar variants get only the "_type" form.
            var t = type.Value;
            foreach (var p in prefixes)
            {
                foreach (var pre in trackVariants)
                {
                    yield return $"{p}{pre}_type{t}";
                    yield return $"{p}{pre}_{t}";
                }
                foreach (var pre in superstarVariants)
                {
                    yield return $"{p}{pre}_type{t}";
                }
            }
        }
    }

    /// <summary>
    /// Builds spelling variants of one name; for "Eat Defeat '25" the result is "Eat Defeat '25",
    /// "eat defeat '25", "eat_defeat_25", "eatdefeat25", "Eat Defeat", "eat defeat", "eat_defeat"
    /// and "eat_defeat25". A second "eat_defeat_25" is dropped by Distinct.
    /// </summary>
    private static List<string> GenerateNameVariants(string name)
    {
        var variants = new List<string>();
        if (string.IsNullOrWhiteSpace(name)) return variants;

        variants.Add(name.Trim());
        variants.Add(name.Trim().ToLowerInvariant());
        variants.Add(NormalizeName(name));
        variants.Add(name.Replace(" ", "").Replace("'", "").ToLowerInvariant());

        // WWE tracks often have 2-digit suffixes like "Karmageddon '11" or "Eat Defeat '25"
        var match = System.Text.RegularExpressions.Regex.Match(name, @"['\s](\d{2,4})$");
        if (match.Success)
        {
            var baseName = name.Substring(0, match.Index).Trim();
            var suffixNum = match.Groups[1].Value;

            variants.Add(baseName);
            variants.Add(baseName.ToLowerInvariant());
            variants.Add(NormalizeName(baseName));
            variants.Add(NormalizeName(baseName) + "_" + suffixNum);
            variants.Add(NormalizeName(baseName) + suffixNum);
        }

        // Distinct keeps the first occurrence, so the original spellings come before the derived
        // ones.
        return variants.Distinct().ToList();
    }

    public int TotalTargets => _targetIds.Count;
    public int RecoveredCount => _recoveredNames.Count;
    public IReadOnlyDictionary<uint, string> RecoveredNames => _recoveredNames;

    public WwiseNameRecovery(IEnumerable<uint> fileIds)
    {
        _targetIds = new HashSet<uint>(fileIds);
        _recoveredNames = new Dictionary<uint, string>();
    }

    /// <summary>
    /// Attempt to recover a name using "unfuzzy" technique - try all alphanumeric characters
    /// </summary>
    public string? UnfuzzyRecover(uint fileId, string partialName)
    {
        // Needs at least two characters. All but the last are kept, and only the final character
        // is searched for.
        if (string.IsNullOrEmpty(partialName) || partialName.Length < 2)
            return null;

        // Compute hash of all but the last character
        var prefix = partialName.ToLowerInvariant();
        // The input is lowercased and its last character is discarded rather than used as a hint.
        // For "play_musi?", "play_musi" is hashed once and 37 endings are tried.
        var hash = ComputePartialHash(Encoding.UTF8.GetBytes(prefix[..^1]));

        // Try each possible character
        const string chars = "0123456789abcdefghijklmnopqrstuvwxyz_";

        foreach (char c in chars)
        {
            // Each try costs one FNV-1 step on the saved prefix hash. The alphabet is plain ASCII,
            // so the byte cast is exact. The first match is returned without being stored in
            // _recoveredNames.
            if (ExtendHash(hash, (byte)c) == fileId)
            {
                return prefix[..^1] + c;
            }
        }

        return null;
    }

    /// <summary>
    /// Batch recovery using pattern-based combination generation
    /// </summary>
    public async Task<int> RecoverWithPatternsAsync(IProgress<(int tested, int found, string? currentMatch)>? progress = null, CancellationToken ct = default)
    {
        var tested = 0;
        var startCount = _recoveredNames.Count;

        // Generate combinations systematically
        var combinations = GenerateCombinations();

        await Task.Run(() =>
        {
            Parallel.ForEach(combinations, new ParallelOptions
            {
                MaxDegreeOfParallelism = Environment.ProcessorCount,
                CancellationToken = ct
            }, name =>
            {
                var hash = WwiseUtilities.GetFileId(name);

                // Hashing and the set lookup run outside the lock; only the map update is taken
                // under _lock.
                if (_targetIds.Contains(hash))
                {
                    lock (_lock)
                    {
                        // Re-checked inside the lock, so when two threads hit the same ID only the
                        // first stores its name.
                        if (!_recoveredNames.ContainsKey(hash))
                        {
                            _recoveredNames[hash] = name;
                            progress?.Report((tested, _recoveredNames.Count, name));
                        }
                    }
                }

                // Interlocked keeps the shared counter exact across threads. The modulo test below
                // gives a progress report roughly every 100000 candidates.
                Interlocked.Increment(ref tested);

                if (tested % 100000 == 0)
                {
                    progress?.Report((tested, _recoveredNames.Count, null));
                }
            });
        }, ct);

        progress?.Report((tested, _recoveredNames.Count, null));
        // Net new IDs from this run; names recovered earlier on the instance are excluded.
        return _recoveredNames.Count - startCount;
    }

    /// <summary>
    /// Recovery using wordlist-based dictionary attack
    /// </summary>
    public async Task<int> RecoverWithWordlistAsync(
        IEnumerable<string> words,
        bool useAffixes = true,
        IProgress<(int tested, int found, string? currentMatch)>? progress = null,
        CancellationToken ct = default)
    {
        var tested = 0;
        var startCount = _recoveredNames.Count;
        // Materialized once, so the caller's sequence is enumerated a single time.
        var wordList = words.ToList();

        // With useAffixes false, only the bare lowercased word is tried. Otherwise every pairing
        // of CommonPrefixes and CommonSuffixes is tried.
        var prefixes = useAffixes ? CommonPrefixes : new[] { "" };
        var suffixes = useAffixes ? CommonSuffixes : new[] { "" };

        await Task.Run(() =>
        {
            foreach (var baseWord in wordList)
            {
                ct.ThrowIfCancellationRequested();

                foreach (var prefix in prefixes)
                {
                    foreach (var suffix in suffixes)
                    {
                        // Only the word is lowercased here; the affix lists are already lowercase.
                        var candidate = prefix + baseWord.ToLowerInvariant() + suffix;
                        var hash = WwiseUtilities.GetFileId(candidate);

                        if (_targetIds.Contains(hash))
                        {
                            lock (_lock)
                            {
                                // The same first-wins check as the parallel searches, under the
                                // shared lock.
                                if (!_recoveredNames.ContainsKey(hash))
                                {
                                    _recoveredNames[hash] = candidate;
                                    progress?.Report((tested, _recoveredNames.Count, candidate));
                                }
                            }
                        }
                        tested++;
                    }
                }

                // Checked once per word, after all its affix pairings. With useAffixes false each
                // word adds one test, so a report goes out every 10000 words.
                if (tested % 10000 == 0)
                {
                    progress?.Report((tested, _recoveredNames.Count, null));
                }
            }
        }, ct);

        return _recoveredNames.Count - startCount;
    }

    /// <summary>
    /// Recovery using prefix-based progressive approach
    /// </summary>
    public async Task<int> RecoverWithPrefixAsync(
        string prefix,
        int maxSuffixLength = 4,
        IProgress<(int tested, int found, string? currentMatch)>? progress = null,
        CancellationToken ct = default)
    {
        var tested = 0;
        var startCount = _recoveredNames.Count;
        // The prefix is lowercased and hashed once. Extending that hash by a suffix gives the same
        // value as hashing prefix plus suffix from the start, because FNV-1 consumes bytes left to
        // right.
        var lowerPrefix = prefix.ToLowerInvariant();

        // Compute hash of prefix once
        var prefixBytes = Encoding.UTF8.GetBytes(lowerPrefix);
        var prefixHash = ComputePartialHash(prefixBytes);

        // Generate all possible suffixes
        const string chars = "0123456789abcdefghijklmnopqrstuvwxyz_";

        await Task.Run(() =>
        {
            // Suffixes run from length 1 up to maxSuffixLength, capped at 4. The default of 4
            // gives 37 + 1369 + 50653 + 1874161 = 1926220 candidates. The prefix alone is not
            // tried.
            var suffixList = GenerateSuffixes(chars, maxSuffixLength);

            Parallel.ForEach(suffixList, new ParallelOptions
            {
                MaxDegreeOfParallelism = Environment.ProcessorCount,
                CancellationToken = ct
            }, suffix =>
            {
                var suffixBytes = Encoding.UTF8.GetBytes(suffix);
                // Only the suffix bytes are hashed for each candidate.
                var hash = ExtendHash(prefixHash, suffixBytes);

                if (_targetIds.Contains(hash))
                {
                    var fullName = lowerPrefix + suffix;
                    lock (_lock)
                    {
                        if (!_recoveredNames.ContainsKey(hash))
                        {
                            _recoveredNames[hash] = fullName;
                            progress?.Report((tested, _recoveredNames.Count, fullName));
                        }
                    }
                }

                Interlocked.Increment(ref tested);
            });
        }, ct);

        return _recoveredNames.Count - startCount;
    }

    /// <summary>
    /// Try to match a specific name directly
    /// </summary>
    public bool TryName(string name)
    {
        // The name is hashed exactly as given, but it is stored lowercased. Returns false when the
        // hash is not a target or the ID already has a name.
        var hash = WwiseUtilities.GetFileId(name);
        if (_targetIds.Contains(hash) && !_recoveredNames.ContainsKey(hash))
        {
            _recoveredNames[hash] = name.ToLowerInvariant();
            return true;
        }
        return false;
    }

    #region Pattern Generation

    /// <summary>
    /// Shared by GenerateCombinations and the word-list search. The leading "" lets the bare name
    /// through without a prefix.
    /// </summary>
    public static readonly string[] CommonPrefixes = new[]
    {
        "",
        "play_", "stop_", "pause_", "resume_", "set_", "get_",
        "sfx_", "music_", "mus_", "bgm_", "vo_", "voice_", "amb_", "ambience_",
        "ui_", "menu_", "fx_", "foley_", "hit_", "impact_",
        "entrance_", "ent_", "victory_", "intro_", "outro_", "crowd_",
        "commentary_", "announcer_", "ref_", "move_", "attack_", "finisher_", "taunt_", "emote_",
        "wwe_", "2k_", "custom_", "caw_", "create_"
    };

    public static readonly string[] CommonSuffixes = new[]
    {
        "",
        "_loop", "_start", "_end", "_in", "_out",
        "_01", "_02", "_03", "_04", "_05", "_06", "_07", "_08", "_09", "_10",
        "_a", "_b", "_c", "_d", "_e",
        "_l", "_r", "_c", "_lfe", "_ls", "_rs",
        "_short", "_long", "_med", "_full",
        "_lp", "_intro", "_main", "_outro"
    };

    /// <summary>
    /// Base names for GenerateCombinations, already written in normalized form (lowercase,
    /// underscores).
    /// </summary>
    public static readonly string[] WweNames = new[]
    {
        // Top Superstars
        "john_cena", "roman_reigns", "brock_lesnar", "the_rock", "stone_cold",
        "undertaker", "triple_h", "randy_orton", "seth_rollins", "dean_ambrose",
        "aj_styles", "shinsuke_nakamura", "finn_balor", "kevin_owens", "sami_zayn",
        "becky_lynch", "charlotte_flair", "sasha_banks", "bayley", "asuka",
        "rhea_ripley", "bianca_belair", "cody_rhodes", "cm_punk", "drew_mcintyre",
        "bobby_lashley", "edge", "rey_mysterio", "kofi_kingston", "big_e",
        
        // Legends
        "hulk_hogan", "macho_man", "ultimate_warrior", "andre_giant", "ric_flair",
        "shawn_michaels", "bret_hart", "diesel", "razor_ramon", "mankind",
        
        // Show names
        "wrestlemania", "summerslam", "royal_rumble", "survivor_series",
        "raw", "smackdown", "nxt", "main_event", "superstar",
        
        // Generic terms
        "wrestler", "champion", "title", "belt"
    };

    /// <summary>
    /// Yields prefix + name + suffix for every triple, then two numeric forms per prefix for each
    /// number 0 to 999: "play_007" and "play_7" for 7. From 100 up the two forms are equal.
    /// </summary>
    private IEnumerable<string> GenerateCombinations()
    {
        // Generate all prefix + name + suffix combinations
        foreach (var prefix in CommonPrefixes)
        {
            foreach (var name in WweNames)
            {
                foreach (var suffix in CommonSuffixes)
                {
                    yield return prefix + name + suffix;
                }
            }
        }

        // Numeric suffixes for unnamed sounds
        for (int i = 0; i <= 999; i++)
        {
            foreach (var prefix in CommonPrefixes)
            {
                yield return $"{prefix}{i:D3}";
                yield return $"{prefix}{i}";
            }
        }
    }

    private IEnumerable<string> GenerateSuffixes(string chars, int maxLength)
    {
        // A length of 0 or less yields nothing. The nested loops list all strings over chars,
        // shortest length first.
        if (maxLength <= 0) yield break;

        foreach (char c1 in chars)
            yield return c1.ToString();

        if (maxLength >= 2)
        {
            foreach (char c1 in chars)
                foreach (char c2 in chars)
                    yield return $"{c1}{c2}";
        }

        if (maxLength >= 3)
        {
            foreach (char c1 in chars)
                foreach (char c2 in chars)
                    foreach (char c3 in chars)
                        yield return $"{c1}{c2}{c3}";
        }

        if (maxLength >= 4)
        {
            foreach (char c1 in chars)
                foreach (char c2 in chars)
                    foreach (char c3 in chars)
                        foreach (char c4 in chars)
                            yield return $"{c1}{c2}{c3}{c4}";
        }
    }

    #endregion

    #region FNV-1 Hash Computation

    /// <summary>
    /// FNV-1 from the offset basis: for each byte, multiply then XOR. uint arithmetic wraps modulo
    /// 2^32 in the default unchecked context.
    /// </summary>
    private static uint ComputePartialHash(byte[] bytes)
    {
        uint hash = FNV_OFFSET_BASIS;
        foreach (byte b in bytes)
        {
            hash *= FNV_PRIME;
            hash ^= b;
        }
        return hash;
    }

    /// <summary>
    /// A single FNV-1 step, so a saved prefix hash can be continued one byte at a time.
    /// </summary>
    private static uint ExtendHash(uint hash, byte b)
    {
        hash *= FNV_PRIME;
        hash ^= b;
        return hash;
    }

    /// <summary>
    /// Continues a hash over several bytes. ExtendHash(ComputePartialHash(a), b) equals
    /// ComputePartialHash of a followed by b.
    /// </summary>
    private static uint ExtendHash(uint hash, byte[] bytes)
    {
        foreach (byte b in bytes)
        {
            hash *= FNV_PRIME;
            hash ^= b;
        }
        return hash;
    }

    #endregion
}
