namespace SoundFactory.Services;

/// <summary>
/// 32-bit FNV-1a hash used to derive audio FileIds from (lowercased) names and to
/// build per-PCK cache keys (see <see cref="CustomMusicPckService"/> and
/// <c>SoundEntryBuilder.Build</c>).
/// </summary>
public static class StableHash
{
    /// <summary>
    /// Compute the FNV-1a 32-bit hash of a string. Each char is lowercased and mixed
    /// in as a single byte; chars above 255 additionally get their high byte mixed in.
    /// </summary>
    public static uint Fnv1a(string? input)
    {
        // Null and empty map to 0 rather than the offset basis, so they share a value with any
        // string that hashes to 0.
        if (string.IsNullOrEmpty(input)) return 0;
        const uint fnvOffset = 2166136261u;
        const uint fnvPrime  = 16777619u;
        uint hash = fnvOffset;
        foreach (char c in input)
        {
            // Only the low byte of the lowercased char is mixed here, so case differences vanish
            // for chars whose lowercase form is a single-byte value.
            hash ^= (byte)char.ToLowerInvariant(c);
            // Relies on uint multiplication wrapping modulo 2^32.
            hash *= fnvPrime;
            if (c > 255)
            {
                // The high byte comes from the original char, not the lowercased one.
                hash ^= (byte)(c >> 8);
                hash *= fnvPrime;
            }
        }
        return hash;
    }

    /// <summary>
    /// Format hash as 8-hex-char uppercase.
    /// </summary>
    public static string ToHex(string? input) => Fnv1a(input).ToString("X8");

    /// <summary>
    /// Composite cache key for per-PCK caches (waveform, PCM samples). A FileId alone is
    /// only unique within a single PCK, so it is combined with the hash of the PCK path.
    /// </summary>
    public static int PlaybackCacheKey(uint fileId, string pckPath) => (int)(fileId ^ Fnv1a(pckPath));
}
