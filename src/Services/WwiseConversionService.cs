using System;
using System.Collections.Generic;

namespace SoundFactory.Services
{
    /// <summary>
    /// Wwise conversion presets.
    /// </summary>
    public enum WwiseConversionPreset
    {
        /// <summary>
        /// Members carry implicit values 0–7, so inserting one shifts the numbers of every member
        /// after it.
        /// </summary>
        VorbisQualityHigh,
        VorbisQualityMedium,
        VorbisQualityLow,
        PCM,
        ADPCM,
        OpusHigh,
        OpusMedium,
        OpusLow
    }

    /// <summary>
    /// Settings for converting audio to Wwise format.
    /// </summary>
    public class WwiseConversionSettings
    {
        public WwiseConversionPreset Preset { get; set; } = WwiseConversionPreset.VorbisQualityHigh;
        
        /// <summary>
        /// Target sample rate in Hz. 0 = use original sample rate.
        /// </summary>
        public int SampleRate { get; set; } = 0;
        
        /// <summary>
        /// Target channels. 0 = use original channels.
        /// </summary>
        public int Channels { get; set; } = 0;
        
        /// <summary>
        /// Volume in dB (negative values = quieter). Default 0.
        /// </summary>
        public float VolumeDb { get; set; } = 0f;
        
        /// <summary>
        /// Bass boost in dB. Default 0.
        /// </summary>
        public float BassBoostDb { get; set; } = 0f;
        
        /// <summary>
        /// Sub-bass (&lt;150Hz) adjustment in dB.
        /// </summary>
        public float SubBassDb { get; set; } = 0f;
        
        /// <summary>
        /// Mid-low (150-800Hz) warmth adjustment in dB.
        /// </summary>
        public float WarmthDb { get; set; } = 0f;

        /// <summary>
        /// Presence (3-6kHz) adjustment in dB.
        /// </summary>
        public float PresenceDb { get; set; } = 0f;
        
        /// <summary>
        /// Treble adjustment in dB.
        /// </summary>
        public float TrebleDb { get; set; } = 0f;
        
        /// <summary>
        /// Start trim in seconds from beginning.
        /// </summary>
        public double TrimStartSeconds { get; set; } = 0;
        
        /// <summary>
        /// End trim in seconds from end.
        /// </summary>
        public double TrimEndSeconds { get; set; } = 0;
        
        /// <summary>
        /// Normalize audio to prevent clipping.
        /// </summary>
        public bool Normalize { get; set; } = false;

        /// <summary>
        /// Prefer the legacy install layout.
        /// </summary>
        public bool PreferLegacyInstall { get; set; } = false;

        /// <summary>
        /// Returns default conversion preset based on codec.
        /// </summary>
        public static WwiseConversionPreset PresetForCodec(string codec)
        {
            // A null or empty codec gets Vorbis high, the same as any unmatched name.
            if (string.IsNullOrEmpty(codec)) return WwiseConversionPreset.VorbisQualityHigh;
            
            // Matching ignores case but compares the whole string. So "Vorbis (Long)" or "Unknown
            // (41)" from WbndBankService falls through to the default, and both XMA names map to
            // ADPCM.
            return codec.ToUpperInvariant() switch
            {
                "OPUS" or "OPUS (NX)" => WwiseConversionPreset.OpusHigh,
                "VORBIS" => WwiseConversionPreset.VorbisQualityHigh,
                "PCM" => WwiseConversionPreset.PCM,
                "ADPCM" => WwiseConversionPreset.ADPCM,
                "XMA2" or "XMA" => WwiseConversionPreset.ADPCM,
                _ => WwiseConversionPreset.VorbisQualityHigh
            };
        }

        /// <summary>
        /// Returns a human-readable preset name.
        /// </summary>
        public string GetConversionName()
        {
            // The default arm is reached only for values outside the enum, such as an out-of-range
            // integer cast.
            return Preset switch
            {
                WwiseConversionPreset.VorbisQualityHigh => "Vorbis Quality High",
                WwiseConversionPreset.VorbisQualityMedium => "Vorbis Quality Medium",
                WwiseConversionPreset.VorbisQualityLow => "Vorbis Quality Low",
                WwiseConversionPreset.PCM => "PCM",
                WwiseConversionPreset.ADPCM => "ADPCM",
                WwiseConversionPreset.OpusHigh => "Opus High",
                WwiseConversionPreset.OpusMedium => "Opus Medium",
                WwiseConversionPreset.OpusLow => "Opus Low",
                _ => "Vorbis Quality High"
            };
        }

        /// <summary>
        /// Returns summary text showing applied enhancements.
        /// </summary>
        public string GetSummary()
        {
            // Example: OpusHigh, 44100 Hz, 1 channel, -3 dB and a 2 s start trim give "Opus High,
            // 44100Hz, Mono, -3dB, Trimmed".
            var parts = new List<string> { GetConversionName() };
            
            if (SampleRate > 0) parts.Add($"{SampleRate}Hz");
            // Any count above one is labelled "Stereo", including 6 channels.
            if (Channels > 0) parts.Add(Channels == 1 ? "Mono" : "Stereo");
            // Volume within 0.1 dB of zero is omitted, and the format rounds to whole decibels, so
            // 2.6 prints "+3dB".
            if (Math.Abs(VolumeDb) > 0.1) parts.Add($"{VolumeDb:+0;-0}dB");
            if (HasEQ) parts.Add("EQ");
            if (TrimStartSeconds > 0 || TrimEndSeconds > 0) parts.Add("Trimmed");
            
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Uses a 0.01 dB threshold so float residue does not count as EQ. Volume in GetSummary
        /// uses 0.1 instead.
        /// </summary>
        public bool HasEQ => Math.Abs(BassBoostDb) > 0.01f || Math.Abs(SubBassDb) > 0.01f || 
                            Math.Abs(WarmthDb) > 0.01f || Math.Abs(PresenceDb) > 0.01f || Math.Abs(TrebleDb) > 0.01f;
    }
}
