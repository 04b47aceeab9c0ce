/*
 * Describes one Wwise install: folder path, version, optional CLI path and supported codec names.
 */
namespace SoundFactory.Services;

public class WwiseInstallation
{
    public string Path { get; set; } = "";
    public string Version { get; set; } = "";
    public string? WwiseCliPath { get; set; }
    public List<string> SupportedCodecs { get; set; } = new();
}
