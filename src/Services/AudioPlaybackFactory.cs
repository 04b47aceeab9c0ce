namespace SoundFactory.Services;

/// <summary>
/// NAudio's output devices are Windows audio APIs (see AudioPlaybackService.IsAvailable), so other
/// systems get the BASS back end.
/// </summary>
public static class AudioPlaybackFactory
{
    public static IAudioPlaybackService Create() =>
        OperatingSystem.IsWindows() ? new AudioPlaybackService() : new BassAudioPlaybackService();
}
