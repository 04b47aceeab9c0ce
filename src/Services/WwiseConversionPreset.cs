/*
 * Enumerates encoding presets by codec and quality tier; the zero default is VorbisQualityHigh.
 */
namespace SoundFactory.Services;


public enum WwiseConversionPreset
{
    VorbisQualityHigh,
    VorbisQualityMedium,
    VorbisQualityLow,
    PCM,
    ADPCM,
    OpusHigh,
    OpusMedium,
    OpusLow
}
