/*
 * Plays audio through the BASS native library via ManagedBass: files are opened as BASS streams,
 * and raw PCM is first wrapped in a temporary WAV file. The one stream handle is the shared state.
 * PlayAsync, LoadAsync, Play, Pause, Seek and Stop change it under a single semaphore, and each
 * stream replacement first goes through StopInternal, which frees the old stream and deletes any
 * tracked temp file. While playing, a 50 ms timer publishes position and duration. A BASS
 * end-of-stream sync raises PlaybackStopped. LoadAsync prepares a stream without playing it, so
 * Play can start it later.
 */
using ManagedBass;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SoundFactory.Services
{
    /// <summary>
    /// Audio playback service using ManagedBass (BASS decoder).
    /// Supports MP3/WAV/OGG/FLAC etc. via BASS native library.
    /// Uses BASS stream playback API — decode-while-playing, working seek.
    /// </summary>
    public class BassAudioPlaybackService : IAudioPlaybackService, IDisposable
    {
        /// <summary>
        /// Native BASS stream handle, where 0 means no stream is loaded; members that use the
        /// channel check for 0 first.
        /// </summary>
        private int _streamHandle = 0;
        private bool _initialized = false;
        private bool _disposed = false;
        /// <summary>
        /// Path of a WAV written by PlayRawAsync. StopInternal deletes that file and clears the
        /// field, and LoadAsync sets it to null so a caller's file is not deleted.
        /// </summary>
        private string? _currentTempFile;
        private System.Threading.Timer? _positionTimer;
        private AudioPlaybackState _state = AudioPlaybackState.Stopped;
        private float _volume = 1.0f;
        /// <summary>
        /// Binary semaphore that serializes stream replacement, play, pause, seek and stop. It is a
        /// SemaphoreSlim so PlayAsync and LoadAsync can await it. The position timer only tries to
        /// take it and skips a tick when it is busy.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _lock = new System.Threading.SemaphoreSlim(1, 1);
        /// <summary>
        /// The same delegate instance is registered as the end sync on each stream that PlayAsync
        /// or LoadAsync creates, so each stream's end runs OnStreamEnd.
        /// </summary>
        private readonly SyncProcedure _streamEndSync;

        public event EventHandler<PlaybackStateChangedEventArgs>? PlaybackStateChanged;
        public event EventHandler<PlaybackPositionEventArgs>? PlaybackPositionChanged;
        public event EventHandler? PlaybackStopped;

        public AudioPlaybackState State => _state;

        public TimeSpan CurrentPosition
        {
            get
            {
                if (_streamHandle == 0) return TimeSpan.Zero;
                try
                {
                    // BASS reports position as a byte count of decoded data, and converting it
                    // through the channel's own format gives seconds. Math.Max keeps any negative
                    // result at zero.
                    long bytePos = Bass.ChannelGetPosition(_streamHandle, 0);
                    double seconds = Bass.ChannelBytes2Seconds(_streamHandle, bytePos);
                    return TimeSpan.FromSeconds(Math.Max(0, seconds));
                }
                catch { return TimeSpan.Zero; }
            }
        }

        public TimeSpan TotalDuration
        {
            get
            {
                if (_streamHandle == 0) return TimeSpan.Zero;
                try
                {
                    // Whole-stream length in bytes, converted the same way as CurrentPosition;
                    // Seek and SeekPercent use it to bound their targets.
                    long length = Bass.ChannelGetLength(_streamHandle, 0);
                    double seconds = Bass.ChannelBytes2Seconds(_streamHandle, length);
                    return TimeSpan.FromSeconds(Math.Max(0, seconds));
                }
                catch { return TimeSpan.Zero; }
            }
        }

        public float Volume
        {
            get => _volume;
            set
            {
                // The value is stored even with no stream, so the next PlayAsync or LoadAsync
                // applies it. For example, 1.5 becomes 1.0 and -0.2 becomes 0.
                _volume = Math.Clamp(value, 0f, 1f);
                if (_streamHandle != 0)
                {
                    try { Bass.ChannelSetAttribute(_streamHandle, ChannelAttribute.Volume, _volume); }
                    catch { /* ignore */ }
                }
            }
        }

        public bool IsAvailable { get; private set; }
        public string BackendName
        {
            get
            {
                if (!_initialized) return "ManagedBass (not initialized)";
                var os = OperatingSystem.IsLinux() ? "Linux" :
                         OperatingSystem.IsMacOS() ? "macOS" :
                         "Windows";
                return $"ManagedBass/{os}";
            }
        }

        public BassAudioPlaybackService()
        {
            // Keep the delegate alive while native code holds it
            _streamEndSync = OnStreamEnd;
            try
            {
                // Tries the default output device (-1) at 44100 Hz first, then device 0.
                // IsAvailable mirrors the final result, and the play, load, pause and seek methods
                // return early while _initialized is false.
                _initialized = Bass.Init(-1, 44100, (DeviceInitFlags)0, (IntPtr)0, (IntPtr)0);
                if (!_initialized)
                {
                    var err = Bass.LastError;
                    _initialized = Bass.Init(0, 44100, (DeviceInitFlags)0, (IntPtr)0, (IntPtr)0);
                }
                IsAvailable = _initialized;
                if (_initialized)
                    System.Diagnostics.Debug.WriteLine($"[Audio] BASS/ManagedBass initialized: {BackendName}");
                else
                    System.Diagnostics.Debug.WriteLine($"[Audio] BASS init failed: {Bass.LastError}");
            }
            catch (DllNotFoundException)
            {
                // Thrown when the native BASS library cannot be loaded; the service is still
                // constructed, but it is unavailable.
                IsAvailable = false;
                System.Diagnostics.Debug.WriteLine("[Audio] BASS native library not found. Audio preview disabled.");
            }
            catch (Exception ex)
            {
                IsAvailable = false;
                System.Diagnostics.Debug.WriteLine($"[Audio] BASS init error: {ex.Message}");
            }
        }

        public async Task PlayAsync(string wavFilePath, CancellationToken ct = default)
        {
            // A missing file or an uninitialized library is ignored silently, with no state change
            // and no event.
            if (!_initialized || !File.Exists(wavFilePath)) return;
            await _lock.WaitAsync(ct);
            try
            {
                // The current stream and any tracked temp file are released before the new handle
                // is stored, so only one stream exists at a time.
                StopInternal();
                _streamHandle = Bass.CreateStream(wavFilePath, 0, 0, BassFlags.Default);
                // On failure the old stream is already gone, so the service ends Stopped with
                // handle 0.
                if (_streamHandle == 0)
                {
                    System.Diagnostics.Debug.WriteLine($"[Audio] CreateStream failed: {Bass.LastError}");
                    return;
                }
                Bass.ChannelSetAttribute(_streamHandle, ChannelAttribute.Volume, _volume);
                // Each new stream needs its own end sync, which calls OnStreamEnd when playback
                // reaches the end.
                Bass.ChannelSetSync(_streamHandle, SyncFlags.End, 0, _streamEndSync, (IntPtr)0);
                Bass.ChannelPlay(_streamHandle, true);
                _state = AudioPlaybackState.Playing;
                StartPositionTimer();
                OnPlaybackStateChanged(AudioPlaybackState.Playing);
                System.Diagnostics.Debug.WriteLine($"[Audio] ▶ BASS streaming: {wavFilePath}");
            }
            finally { _lock.Release(); }
        }

        public async Task PlayRawAsync(byte[] pcmData, int sampleRate, int channels, int bitsPerSample = 16, CancellationToken ct = default)
        {
            if (!_initialized) return;
            // A GUID-based name in the temp folder keeps concurrent calls from colliding on the
            // same WAV file.
            string tempPath = Path.Combine(Path.GetTempPath(), $"sf_bass_{Guid.NewGuid():N}.wav");
            try
            {
                WriteWavFile(tempPath, pcmData, sampleRate, channels, bitsPerSample);
                await PlayAsync(tempPath, ct);
                // The path is recorded after PlayAsync, whose own StopInternal has already run, so
                // the file survives until the next Stop, Dispose or play call deletes it.
                _currentTempFile = tempPath;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[Audio] BASS PlayRaw failed: {ex.Message}");
                // A write or playback exception lands here, and the partly written file is removed
                // on a best-effort basis.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            }
        }

        /// <summary>
        /// Pre-loads a WAV file into a BASS stream without starting playback.
        /// </summary>
        public async Task LoadAsync(string wavFilePath, CancellationToken ct = default)
        {
            if (!_initialized || !File.Exists(wavFilePath)) return;

            await _lock.WaitAsync(ct);
            // This first pass under the lock stops and frees the old stream before the potentially
            // slow stream creation below.
            try { StopInternal(); }
            finally { _lock.Release(); }

            // Create the new stream handle outside the lock (CreateStream can be slow for large files)
            int newStreamHandle = Bass.CreateStream(wavFilePath, 0, 0, BassFlags.Default);
            // A failed load leaves the service stopped with no stream, because the old one was
            // already freed.
            if (newStreamHandle == 0) return;

            // Set up the stream before we commit (without playing yet)
            Bass.ChannelSetAttribute(newStreamHandle, ChannelAttribute.Volume, _volume);
            Bass.ChannelSetSync(newStreamHandle, SyncFlags.End, 0, _streamEndSync, (IntPtr)0);

            await _lock.WaitAsync(ct);
            try
            {
                // A second StopInternal discards anything another call installed while the lock
                // was free, so the prepared stream always wins.
                StopInternal();
                _streamHandle = newStreamHandle;
                // The loaded file belongs to the caller and is not tracked as a temp file, so the
                // next StopInternal leaves it on disk.
                _currentTempFile = null;
            }
            finally { _lock.Release(); }
        }

        public void Play()
        {
            if (!_initialized || _streamHandle == 0) return;
            _lock.Wait();
            // Passing false resumes from the channel's current position, so playback continues
            // after Pause, or starts a freshly loaded stream.
            try { Bass.ChannelPlay(_streamHandle, false); _state = AudioPlaybackState.Playing; StartPositionTimer(); OnPlaybackStateChanged(_state); }
            finally { _lock.Release(); }
        }

        public void Pause()
        {
            if (!_initialized || _streamHandle == 0) return;
            _lock.Wait();
            // The position timer stops with the channel, so no position events arrive while
            // paused.
            try { Bass.ChannelPause(_streamHandle); _state = AudioPlaybackState.Paused; StopPositionTimer(); OnPlaybackStateChanged(_state); }
            finally { _lock.Release(); }
        }

        public void Stop()
        {
            _lock.Wait();
            try { StopInternal(); }
            finally { _lock.Release(); }
        }

        public void Seek(TimeSpan position)
        {
            if (!_initialized || _streamHandle == 0) return;
            _lock.Wait();
            try
            {
                // The target is clamped to the stream length: for a 90 s stream, -5 s seeks to 0
                // and 120 s seeks to 90. TotalDuration takes no lock, so reading it here cannot
                // block.
                double seconds = Math.Clamp(position.TotalSeconds, 0, TotalDuration.TotalSeconds);
                long bytePos = Bass.ChannelSeconds2Bytes(_streamHandle, seconds);
                Bass.ChannelSetPosition(_streamHandle, bytePos);
                System.Diagnostics.Debug.WriteLine($"[Audio] BASS seeked to {seconds:F2}s");
            }
            finally { _lock.Release(); }
        }

        public void SeekPercent(double percent)
        {
            if (!_initialized || _streamHandle == 0) return;
            _lock.Wait();
            try
            {
                // For example, a 120 s stream at percent 25 gives targetSec 30, and percents
                // outside 0..100 clamp to the ends.
                percent = Math.Clamp(percent, 0, 100);
                double duration = TotalDuration.TotalSeconds;
                double targetSec = duration * percent / 100.0;
                long bytePos = Bass.ChannelSeconds2Bytes(_streamHandle, targetSec);
                Bass.ChannelSetPosition(_streamHandle, bytePos);
                System.Diagnostics.Debug.WriteLine($"[Audio] BASS seeked to {percent:F1}% ({targetSec:F2}s)");
            }
            finally { _lock.Release(); }
        }

        /// <summary>
        /// Callers must already hold _lock. PlaybackStateChanged(Stopped) is raised on every call,
        /// even when no stream was loaded.
        /// </summary>
        private void StopInternal()
        {
            StopPositionTimer();
            if (_streamHandle != 0)
            {
                try { Bass.ChannelStop(_streamHandle); } catch { }
                try { Bass.StreamFree(_streamHandle); } catch { }
                _streamHandle = 0;
            }
            if (_currentTempFile != null && File.Exists(_currentTempFile))
            {
                try { File.Delete(_currentTempFile); } catch { }
                _currentTempFile = null;
            }
            _state = AudioPlaybackState.Stopped;
            OnPlaybackStateChanged(_state);
        }

        /// <summary>
        /// Called from a BASS thread without taking _lock. It leaves the stream handle loaded, so
        /// Seek and Play still act on the finished stream.
        /// </summary>
        private void OnStreamEnd(int handle, int channel, int data, nint user)
        {
            _state = AudioPlaybackState.Stopped;
            StopPositionTimer();
            PlaybackStopped?.Invoke(this, EventArgs.Empty);
            OnPlaybackStateChanged(AudioPlaybackState.Stopped);
        }

        private void OnPlaybackStateChanged(AudioPlaybackState state)
        {
            PlaybackStateChanged?.Invoke(this, new PlaybackStateChangedEventArgs { State = state });
        }

        private void StartPositionTimer()
        {
            _positionTimer?.Dispose();
            // A due time of zero sends one update at once, then one every 50 ms on a thread-pool
            // thread; the previous timer is disposed first, so only one timer exists.
            _positionTimer = new System.Threading.Timer(OnPositionTick, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(50));
        }

        private void StopPositionTimer()
        {
            _positionTimer?.Dispose();
            _positionTimer = null;
        }

        private void OnPositionTick(object? state)
        {
            // Wait(0) returns false at once when another call holds the lock, so the tick is
            // dropped instead of blocking a pool thread.
            if (!_lock.Wait(0)) return;
            try
            {
                if (_streamHandle == 0) return;
                PlaybackPositionChanged?.Invoke(this, new PlaybackPositionEventArgs
                {
                    CurrentPosition = CurrentPosition,
                    TotalDuration = TotalDuration
                });
            }
            finally { _lock.Release(); }
        }

        private static void WriteWavFile(string path, byte[] pcmData, int sampleRate, int channels, int bitsPerSample)
        {
            // For example, 44100 Hz, 2 channels and 16 bits give a byteRate of 176400 and a
            // blockAlign of 4; the bits are divided by 8 with integer division.
            int byteRate = sampleRate * channels * (bitsPerSample / 8);
            short blockAlign = (short)(channels * (bitsPerSample / 8));
            using var fs = File.Create(path);
            using var bw = new BinaryWriter(fs);
            bw.Write("RIFF"u8.ToArray());
            // The RIFF size is the file length minus this tag and field, 8 bytes: 4 for WAVE, 24
            // for the fmt chunk and 8 for the data header make up the 36.
            bw.Write(36 + pcmData.Length);
            bw.Write("WAVE"u8.ToArray());
            bw.Write("fmt "u8.ToArray());
            bw.Write(16);
            bw.Write((short)1); // PCM
            bw.Write((short)channels);
            bw.Write(sampleRate);
            bw.Write(byteRate);
            bw.Write(blockAlign);
            bw.Write((short)bitsPerSample);
            bw.Write("data"u8.ToArray());
            bw.Write(pcmData.Length);
            bw.Write(pcmData);
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Stop runs before Bass.Free so the stream and temp file are released while the
            // library is still loaded. The semaphore is disposed last because Stop needs it.
            Stop();
            if (_initialized)
            {
                try { Bass.Free(); } catch { }
            }
            _lock.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
