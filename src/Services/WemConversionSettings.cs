/*
 * Carries a single integer sample rate for WEM conversion settings.
 */
namespace SoundFactory.Services;

public class WemConversionSettings
{
    public int SampleRate { get; set; }
}
