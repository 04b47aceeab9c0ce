namespace SoundFactory.Models;

/// <summary>
/// Settings that apply to the ENTIRE sound, independent of any region.
/// </summary>
public class MasterSettings
{
    // EQ
    public float SubBassDb { get; set; }     // 60Hz
    public float BassDb { get; set; }        // 150Hz
    public float WarmthDb { get; set; }      // 300Hz
    public float PresenceDb { get; set; }    // 3.5kHz
    public float TrebleDb { get; set; }      // 8kHz

    // Master output
    public float MasterVolumeDb { get; set; }
    public bool Normalize { get; set; }

    // Format
    public int SampleRate { get; set; } // 0 = auto

    // Computed
    public bool HasEQ => MathF.Abs(SubBassDb) > 0.01f || MathF.Abs(BassDb) > 0.01f
                      || MathF.Abs(WarmthDb) > 0.01f || MathF.Abs(PresenceDb) > 0.01f
                      || MathF.Abs(TrebleDb) > 0.01f;

    /// <summary>
    /// Any nonzero SampleRate counts as processing; 0 means auto.
    /// </summary>
    public bool HasProcessing => HasEQ || MathF.Abs(MasterVolumeDb) > 0.01f || Normalize || SampleRate > 0;

    /// <summary>
    /// A shallow copy is enough while every member is a value type. A reference-type member would
    /// end up shared between copies.
    /// </summary>
    public MasterSettings Clone() => (MasterSettings)MemberwiseClone();
}
