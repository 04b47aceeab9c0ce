using System;
using LibVLCSharp.Shared;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace SoundFactory.Services;

/// <summary>
/// Wraps a LibVLC instance and a muted, looping MediaPlayer used to show
/// Titantron videos from local files or streaming URLs.
/// </summary>
public class TitantronService : IDisposable
{
    private LibVLC? _libVlc;
    private MediaPlayer? _mediaPlayer;
    private bool _initialized;

    public bool Initialize()
    {
        // Only the first call does the setup; later calls report whether that setup succeeded.
        if (_initialized)
            return _libVlc != null;
        _initialized = true;

        try
        {
            // Load the native libvlc libraries
            Core.Initialize(null);
            // --no-audio keeps all playback muted.
            _libVlc = new LibVLC(
                "--no-audio",
                "--no-video-title-show",
                "--no-snapshot-preview",
                "--no-osd",
                "--network-caching=3000",
                "--file-caching=1000",
                "--live-caching=3000",
                "--verbose=2" // show VLC debug logs
            );
            // Warnings and above are logged, plus lower-level messages that mention video output
            // or http.
            // LibVLCSharp's log callback crashes the process on Linux arm64, so no log there.
            if (!(OperatingSystem.IsLinux() && System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.Arm64))
            _libVlc.Log += (_, e) =>
            {
                var msg = e.Message ?? "";
                // Log anything that smells like a video-related error
                if (e.Level >= LibVLCSharp.Shared.LogLevel.Warning ||
                    msg.Contains("vout") || msg.Contains("video") ||
                    msg.Contains("display") || msg.Contains("hwnd") ||
                    msg.Contains("direct3d") || msg.Contains("opengl"))
                {
                    System.Diagnostics.Debug.WriteLine($"[VLC-{e.Level}] {msg}");
                }
                else if (msg.Contains("http") || msg.Contains("bink"))
                {
                    System.Diagnostics.Debug.WriteLine($"[VLC-{e.Level}] {msg}");
                }
            };

            // Clicks on the picture go to the overlay's PointerPressed, not to VLC's own window.
            _mediaPlayer = new MediaPlayer(_libVlc) { EnableMouseInput = false };
            _mediaPlayer.Playing += (_, _) => { };
            _mediaPlayer.EncounteredError += (_, _) => { };
            _mediaPlayer.Buffering += (_, e) => { _ = e.Cache; };
            _mediaPlayer.EndReached += (_, _) =>
            {
                // Loop: replay from the beginning when reaching the end
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        // Stop followed by Play restarts the current media from the beginning.
                        _mediaPlayer.Stop();
                        _mediaPlayer.Play();
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"[Titantron] Loop failed: {ex.Message}");
                    }
                });
            };

            return true;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[Titantron] VLC init failed: {ex.Message}");
            _libVlc = null;
            _mediaPlayer = null;
            return false;
        }
    }

    public bool IsAvailable => _initialized && _libVlc != null;

    public bool IsPlaying => _mediaPlayer?.IsPlaying ?? false;

    /// <summary>
    /// True when the most recently played source was a local file (cached video),
    /// false for streaming URLs.
    /// </summary>
    public bool IsLocalFile { get; private set; }

    /// <summary>
    /// Play a local video file, looping indefinitely. Falls back to no-op if not initialized.
    /// </summary>
    public bool PlayFile(string filePath)
    {
        if (_libVlc == null || _mediaPlayer == null) return false;
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return false;

        // True means playback was queued; a failure to play shows up only in the debug log.
        IsLocalFile = true;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                if (_mediaPlayer.IsPlaying)
                    _mediaPlayer.Stop();

                // Local files use FromPath, while streams use FromLocation.
                var media = new Media(_libVlc, filePath, FromType.FromPath);
                _mediaPlayer.Play(media);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[Titantron] PlayFile failed: {ex.Message}");
            }
        });
        return true;
    }

    public void Play(string streamUrl)
    {
        if (_libVlc == null || _mediaPlayer == null || string.IsNullOrEmpty(streamUrl)) return;

        IsLocalFile = false;

        // Play on background thread — keeps UI responsive
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                if (_mediaPlayer.IsPlaying) _mediaPlayer.Stop();
                var media = new Media(_libVlc, streamUrl, FromType.FromLocation);
                // Critical HTTP options for YouTube googlevideo.com URLs
                media.AddOption(":network-caching=3000");
                _mediaPlayer.Play(media);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[Titantron] Play failed: {ex.Message}");
            }
        });
    }

    public void Stop()
    {
        IsLocalFile = false;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try { _mediaPlayer?.Stop(); } catch { }
        });
    }

    public MediaPlayer? MediaPlayer => _mediaPlayer;

    public void Dispose()
    {
        // Stop runs directly here, not on the pool, so the player is stopped before it is
        // disposed.
        try { _mediaPlayer?.Stop(); } catch { }
        _mediaPlayer?.Dispose();
        _libVlc?.Dispose();
        _mediaPlayer = null;
        _libVlc = null;
    }
}
