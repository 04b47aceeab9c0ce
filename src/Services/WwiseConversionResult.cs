/*
 * Carries one conversion's outcome: success or an error message, output path and size, a duration,
 * the requested preset, and fallback and legacy-setup flags.
 */
namespace SoundFactory.Services;

public class WwiseConversionResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string? OutputPath { get; set; }
    public long OutputFileSize { get; set; }
    public TimeSpan Duration { get; set; }
    public bool CodecFellBack { get; set; }
    public string? RequestedPreset { get; set; }
    public bool NeedsLegacyProjectSetup { get; set; }
}
