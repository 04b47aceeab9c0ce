/*
 * Enumerates selectable audio output formats; the zero default value is Wav.
 */
namespace SoundFactory.Services;

public enum AudioOutputFormat
{
    Wav,
    Ogg,
    Mp3,
    Flac
}
