namespace SoundFactory.Models;

/// <summary>
/// A region of audio to cut from the source file with independent settings.
/// </summary>
public class AudioRegion
{
    public int Id { get; set; }
    public string Label { get; set; } = "";
    public string Color { get; set; } = "#22c55e";

    // Source position (start)
    public double SourceStart { get; set; }
    // Source position (end)
    public double SourceEnd { get; set; }
    /// <summary>
    /// Negative if SourceEnd precedes SourceStart; nothing here keeps them ordered.
    /// </summary>
    public double Duration => SourceEnd - SourceStart;

    // Transitions within this cut
    public double FadeIn { get; set; }
    public FadeCurve FadeInCurve { get; set; } = FadeCurve.SCurve;
    public double FadeOut { get; set; }
    public FadeCurve FadeOutCurve { get; set; } = FadeCurve.SCurve;
    public double GainDb { get; set; }

    // Per-region EQ (added on top of master EQ)
    public float SubBassDb { get; set; }     // 60Hz
    public float BassBoostDb { get; set; }   // 150Hz
    public float WarmthDb { get; set; }      // 300Hz
    public float PresenceDb { get; set; }    // 3.5kHz
    public float TrebleDb { get; set; }      // 8kHz

    /// <summary>
    /// Bands within 0.01 dB of zero count as flat, so float residue does not switch EQ on.
    /// </summary>
    public bool HasEQ => MathF.Abs(SubBassDb) > 0.01f || MathF.Abs(BassBoostDb) > 0.01f
                      || MathF.Abs(WarmthDb) > 0.01f || MathF.Abs(PresenceDb) > 0.01f
                      || MathF.Abs(TrebleDb) > 0.01f;

    // Timeline position (set during assembly)
    public double TimelineStart { get; set; }
    public double CrossfadeIn { get; set; }

    // Mute flag — when true, region is excluded from playback/export
    public bool IsMuted { get; set; }

    /// <summary>
    /// Every property must be copied here, or undo snapshots silently lose it.
    /// </summary>
    public AudioRegion Clone() => new()
    {
        Id = Id, Label = Label, Color = Color,
        SourceStart = SourceStart, SourceEnd = SourceEnd,
        FadeIn = FadeIn, FadeOut = FadeOut,
        FadeInCurve = FadeInCurve, FadeOutCurve = FadeOutCurve,
        GainDb = GainDb, TimelineStart = TimelineStart,
        CrossfadeIn = CrossfadeIn, IsMuted = IsMuted,
        SubBassDb = SubBassDb, BassBoostDb = BassBoostDb,
        WarmthDb = WarmthDb, PresenceDb = PresenceDb, TrebleDb = TrebleDb,
    };
}
