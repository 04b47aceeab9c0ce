/*
 * Defines the contract for audio playback backends: state, position, duration, volume,
 * availability, three change events and transport controls. Audio comes from a WAV path, from raw
 * PCM bytes whose rate, channels and bit depth the caller supplies, or from a loaded file then
 * driven by Play, Pause, Stop and Seek.
 */
namespace SoundFactory.Services;

using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Stopped is listed first, so it is this enum's default value.
/// </summary>
public enum AudioPlaybackState
{
    Stopped,
    Playing,
    Paused
}

// ══════════════════════════════════════════════════════════════
// INTERFACE
// ══════════════════════════════════════════════════════════════

public interface IAudioPlaybackService : IDisposable
{
    AudioPlaybackState State { get; }
    TimeSpan CurrentPosition { get; }
    TimeSpan TotalDuration { get; }
    float Volume { get; set; }
    bool IsAvailable { get; }
    string BackendName { get; }

    event EventHandler<PlaybackStateChangedEventArgs>? PlaybackStateChanged;
    event EventHandler<PlaybackPositionEventArgs>? PlaybackPositionChanged;
    event EventHandler? PlaybackStopped;

    Task PlayAsync(string wavFilePath, CancellationToken ct = default);
    Task PlayRawAsync(byte[] pcmData, int sampleRate, int channels, int bitsPerSample = 16, CancellationToken ct = default);
    Task LoadAsync(string wavFilePath, CancellationToken ct = default);
    void Play();
    void Pause();
    void Stop();
    void Seek(TimeSpan position);
    void SeekPercent(double percent);
}
