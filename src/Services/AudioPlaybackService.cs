/*
 * Plays WAV files or raw PCM buffers through NAudio, turning each source into float stereo at the
 * default output device's mix rate, with a volume stage at the end of the chain. PlayAsync,
 * PlayRawAsync and LoadAsync each tear down the previous session with StopInternal, then build a
 * decode pipeline, create an output device and subscribe to its stopped event. Play, Pause, Seek
 * and Stop then act on that session. A one-slot semaphore guards the player, stream and provider
 * fields, and a 50 ms timer raises position events while playing. State changes, position updates
 * and the end of playback are reported through three events.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace SoundFactory.Services;

public class AudioPlaybackService : IAudioPlaybackService, IDisposable
{
    /// <summary>
    /// The semaphore is not reentrant, so code that already holds it must call StopInternal rather
    /// than Stop. The timer tick only tries it and never waits.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private IWavePlayer? _wavePlayer;
    private WaveStream? _waveStream;
    private ISampleProvider? _sampleProvider;
    private VolumeSampleProvider? _volumeProvider;
    /// <summary>
    /// Kept outside the pipeline so the level survives rebuilds; every new VolumeSampleProvider is
    /// seeded from it.
    /// </summary>
    private float _volume = 1.0f;
    /// <summary>
    /// When set, StopInternal deletes this path from disk and then clears it.
    /// </summary>
    private string? _currentTempFile;
    private bool _disposed;
    private Timer? _positionTimer;

    public event EventHandler<PlaybackStateChangedEventArgs>? PlaybackStateChanged;
    public event EventHandler<PlaybackPositionEventArgs>? PlaybackPositionChanged;
    public event EventHandler? PlaybackStopped;

    public AudioPlaybackState State
    {
        get
        {
            // No player means nothing is loaded or StopInternal has run, and both report as
            // Stopped.
            if (_wavePlayer == null)
                return AudioPlaybackState.Stopped;

            return _wavePlayer.PlaybackState switch
            {
                NAudio.Wave.PlaybackState.Playing => AudioPlaybackState.Playing,
                NAudio.Wave.PlaybackState.Paused => AudioPlaybackState.Paused,
                _ => AudioPlaybackState.Stopped
            };
        }
    }

    /// <summary>
    /// Depends only on the operating system, not on whether an output device exists.
    /// </summary>
    public bool IsAvailable => OperatingSystem.IsWindows();

    public string BackendName
    {
        get
        {
            // Reports whichever output CreateOutputDevice actually managed to construct,
            // identified by its runtime type.
            return _wavePlayer switch
            {
                WasapiOut => "NAudio/WASAPI",
                DirectSoundOut => "NAudio/DirectSound",
                WaveOutEvent => "NAudio/WaveOut",
                _ => "NAudio"
            };
        }
    }

    /// <summary>
    /// Both positions read as zero while nothing is loaded.
    /// </summary>
    public TimeSpan CurrentPosition => _waveStream?.CurrentTime ?? TimeSpan.Zero;
    public TimeSpan TotalDuration => _waveStream?.TotalTime ?? TimeSpan.Zero;

    public float Volume
    {
        get => _volume;
        set
        {
            // For example, 1.5 becomes 1.0 and -0.2 becomes 0. The value applies at once to a live
            // pipeline, otherwise at the next build.
            _volume = Math.Clamp(value, 0f, 1f);
            if (_volumeProvider != null)
            {
                _volumeProvider.Volume = _volume;
            }
        }
    }

    /// <summary>
    /// Builds an IEEE-float stereo pipeline from a PCM or float source, branching on bit depth.
    /// Mono is duplicated to stereo, more than two channels are downmixed to stereo,
    /// and the result is resampled to the device mix rate when needed.
    /// </summary>
    private ISampleProvider BuildUniversalPipeline(WaveStream source)
    {
        // Any exception raised while building propagates to the caller. PlayAsync and LoadAsync
        // catch it and fall back to AudioFileReader.
        ISampleProvider pipeline;
        if (source.WaveFormat.Encoding == WaveFormatEncoding.IeeeFloat)
        {
            pipeline = new WaveToSampleProvider(source);
        }
        else if (source.WaveFormat.Encoding == WaveFormatEncoding.Pcm)
        {
            pipeline = source.WaveFormat.BitsPerSample switch
            {
                16 => new Pcm16BitToSampleProvider(source),
                24 => new Pcm24BitToSampleProvider(source),
                32 => new Pcm32BitToSampleProvider(source),
                8  => new Pcm8BitToSampleProvider(source),
                _  => new WaveToSampleProvider(new Wave16ToFloatProvider(source))
            };
        }
        else
        {
            // Encodings that are neither float nor PCM first try NAudio's generic conversion.
            try
            {
                pipeline = source.ToSampleProvider();
            }
            catch
            {
                pipeline = new WaveToSampleProvider(new Wave16ToFloatProvider(source));
            }
        }

        // Mono is duplicated, stereo passes through, and more channels are downmixed. For example,
        // a 6-channel 44.1 kHz file becomes stereo and is then resampled if the device mixes at 48
        // kHz.
        int channels = pipeline.WaveFormat.Channels;
        if (channels == 1)
            pipeline = new MonoToStereoSampleProvider(pipeline);
        else if (channels > 2)
            pipeline = new SurroundDownmixSampleProvider(pipeline);

        int deviceRate = GetDeviceMixSampleRate();
        if (pipeline.WaveFormat.SampleRate != deviceRate)
            pipeline = new WdlResamplingSampleProvider(pipeline, deviceRate);

        // The volume stage is stored in the field so the Volume setter can adjust the live stream.
        // It sits last, after resampling.
        _volumeProvider = new VolumeSampleProvider(pipeline) { Volume = _volume };
        return _volumeProvider;
    }

    /// <summary>
    /// Converts a 4-, 6- or 8-channel source to stereo.
    /// Channel order: FL FR FC [LFE] BL BR [SL SR].
    /// Front channels are scaled by 1/√2, the others mixed at 1/2; LFE is omitted.
    /// Other channel counts are averaged to mono and duplicated.
    /// </summary>
    internal sealed class SurroundDownmixSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private readonly int _srcCh;
        /// <summary>
        /// Scratch buffer, grown on demand and reused across reads; it never shrinks.
        /// </summary>
        private float[] _srcBuf = Array.Empty<float>();

        private const float COEF_DIRECT = 0.70710678f; // 1/√2
        private const float COEF_MIX    = 0.50f;        // 1/2

        public WaveFormat WaveFormat { get; }

        public SurroundDownmixSampleProvider(ISampleProvider source)
        {
            _source = source;
            _srcCh  = source.WaveFormat.Channels;
            // The output keeps the source sample rate and is always 2-channel float.
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 2);
        }

        public int Read(float[] buffer, int offset, int count)
        {
            // count is interleaved stereo samples, so count/2 frames are wanted, each needing
            // _srcCh source samples. For example, 960 requested with 6 channels gives 480 frames
            // and 2880 source samples.
            int neededSrc = (count / 2) * _srcCh;
            if (_srcBuf.Length < neededSrc) _srcBuf = new float[neededSrc];

            // Integer division converts returned samples to whole frames, discarding any partial
            // frame at the end.
            int readSrc = _source.Read(_srcBuf, 0, neededSrc) / _srcCh;

            for (int f = 0; f < readSrc; f++)
            {
                int b = f * _srcCh;
                int o = offset + f * 2;

                float l, r;
                switch (_srcCh)
                {
                    case 4: // channels 0-1 direct, 2-3 mixed
                        l = COEF_DIRECT * _srcBuf[b]     + COEF_MIX * _srcBuf[b + 2];
                        r = COEF_DIRECT * _srcBuf[b + 1] + COEF_MIX * _srcBuf[b + 3];
                        break;
                    case 6: // FL FR FC [LFE] BL BR
                        // Index 2 feeds both sides at 0.5, and index 3 is never read.
                        l = COEF_DIRECT * _srcBuf[b]     + COEF_MIX * _srcBuf[b + 2] + COEF_MIX * _srcBuf[b + 4];
                        r = COEF_DIRECT * _srcBuf[b + 1] + COEF_MIX * _srcBuf[b + 2] + COEF_MIX * _srcBuf[b + 5];
                        break;
                    case 8: // FL FR FC [LFE] BL BR SL SR
                        // With every channel at 1.0, l = 0.707 + 0.5 + 0.5 + 0.5 ≈ 2.21, which the
                        // clip below cuts to 1.
                        l = COEF_DIRECT * _srcBuf[b]     + COEF_MIX * _srcBuf[b + 2] + COEF_MIX * _srcBuf[b + 4] + COEF_MIX * _srcBuf[b + 6];
                        r = COEF_DIRECT * _srcBuf[b + 1] + COEF_MIX * _srcBuf[b + 2] + COEF_MIX * _srcBuf[b + 5] + COEF_MIX * _srcBuf[b + 7];
                        break;
                    default: // fallback: simple mono average → duplicate
                        float avg = 0f;
                        // Handles counts such as 3 or 5. For example, 0.3, 0.6 and 0.9 give 0.6 on
                        // both sides.
                        for (int c = 0; c < _srcCh; c++) avg += _srcBuf[b + c];
                        l = r = avg / _srcCh;
                        break;
                }

                // Hard clip to the range -1 to 1.
                buffer[o]     = l > 1f ? 1f : l < -1f ? -1f : l;
                buffer[o + 1] = r > 1f ? 1f : r < -1f ? -1f : r;
            }

            // Returns the stereo samples written, which is twice the frames read. A result of 0
            // tells the player the source has ended.
            return readSrc * 2;
        }
    }

    private static int GetDeviceMixSampleRate()
    {
        try
        {
            // Asks Core Audio for the default multimedia render endpoint and reads its shared mix
            // format.
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            int rate = device.AudioClient.MixFormat.SampleRate;
            // Falls back to 48000 when the rate is non-positive or any step throws, for example
            // when there is no device.
            return rate > 0 ? rate : 48000;
        }
        catch
        {
            return 48000;
        }
    }

    private IWavePlayer CreateOutputDevice()
    {
        try
        {
            // Tries WASAPI shared mode, then DirectSound, then WaveOut, all at 200 ms latency.
            // Only constructor failures are caught here; Init runs later in the callers.
            return new WasapiOut(AudioClientShareMode.Shared, 200);
        }
        catch (Exception)
        {
        }

        try
        {
            return new DirectSoundOut(200);
        }
        catch (Exception)
        {
        }

        // The last resort is not wrapped, so its failure propagates.
        return new WaveOutEvent
        {
            DesiredLatency = 200,
            NumberOfBuffers = 3
        };
    }

    public async Task PlayAsync(string wavFilePath, CancellationToken ct = default)
    {
        // The check runs before the lock is taken, so a missing file throws without disturbing
        // current playback.
        if (!File.Exists(wavFilePath))
            throw new FileNotFoundException("WAV file not found", wavFilePath);

        // The token only cancels the wait for the lock; once the lock is held, the setup runs to
        // completion.
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Raises a Stopped event before the Playing event below.
            StopInternal();

            _waveStream = new WaveFileReader(wavFilePath);
            ISampleProvider newPipeline;
            try
            {
                newPipeline = BuildUniversalPipeline(_waveStream);
            }
            catch (Exception)
            {
                // AudioFileReader already yields float samples, so this path skips channel
                // handling and resampling and gets only a volume stage.
                _waveStream.Dispose();
                var reader = new AudioFileReader(wavFilePath);
                _waveStream = reader;
                _volumeProvider = new VolumeSampleProvider(reader) { Volume = _volume };
                newPipeline = _volumeProvider;
            }

            _sampleProvider = newPipeline;
            _wavePlayer = CreateOutputDevice();
            _wavePlayer.Init(newPipeline);
            // StopInternal unsubscribes before stopping, so this handler sees only endings that
            // did not come from StopInternal.
            _wavePlayer.PlaybackStopped += OnPlaybackStopped;
            _wavePlayer.Play();

            // The timer fires immediately and then every 50 ms.
            StartPositionTimer();
            OnPlaybackStateChanged(AudioPlaybackState.Playing);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task PlayRawAsync(byte[] pcmData, int sampleRate, int channels, int bitsPerSample = 16, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            StopInternal();

            var waveFormat = new WaveFormat(sampleRate, bitsPerSample, channels);
            // MemoryStream wraps the caller's array directly, so the array's contents are what
            // gets played.
            var ms = new MemoryStream(pcmData);
            _waveStream = new RawSourceWaveStream(ms, waveFormat);
            // Unlike PlayAsync, there is no fallback here; a build failure propagates to the
            // caller.
            var rawPipeline = BuildUniversalPipeline(_waveStream);

            _sampleProvider = rawPipeline;
            _wavePlayer = CreateOutputDevice();
            _wavePlayer.Init(rawPipeline);
            _wavePlayer.PlaybackStopped += OnPlaybackStopped;
            _wavePlayer.Play();

            StartPositionTimer();
            OnPlaybackStateChanged(AudioPlaybackState.Playing);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task LoadAsync(string wavFilePath, CancellationToken ct = default)
    {
        if (!File.Exists(wavFilePath))
            throw new FileNotFoundException("WAV file not found", wavFilePath);

        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            StopInternal();
        }
        finally
        {
            _lock.Release();
        }

        // Stays null on the normal path, because there the returned pipeline is itself the volume
        // stage.
        VolumeSampleProvider? newVP = null;
        WaveStream newWaveStream = new WaveFileReader(wavFilePath);
        ISampleProvider newPipeline;
        try
        {
            newPipeline = BuildUniversalPipeline(newWaveStream);
        }
        catch (Exception)
        {
            newWaveStream.Dispose();
            var reader = new AudioFileReader(wavFilePath);
            newWaveStream = reader;
            newVP = new VolumeSampleProvider(reader) { Volume = _volume };
            newPipeline = newVP;
        }

        // The pipeline and device are built outside the lock so that other calls are not blocked
        // meanwhile.
        var newWavePlayer = CreateOutputDevice();
        newWavePlayer.Init(newPipeline);

        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Discards anything another call started between the two locked sections. Together
            // with the first stop, the caller sees two Stopped events.
            StopInternal();
            // The loaded file belongs to the caller and is not tracked as a temp file, so the
            // next StopInternal leaves it on disk.
            _currentTempFile = null;
            _waveStream = newWaveStream;
            _sampleProvider = newPipeline;
            // StopInternal just nulled the field, so it is restored from the fallback provider or
            // from the pipeline BuildUniversalPipeline returned.
            _volumeProvider = newVP ?? newPipeline as VolumeSampleProvider;
            _wavePlayer = newWavePlayer;
            // No timer is started and no Playing event is raised; the session waits for Play.
            _wavePlayer.PlaybackStopped += OnPlaybackStopped;
        }
        finally
        {
            _lock.Release();
        }
    }

    public void Play()
    {
        _lock.Wait();
        try
        {
            // Does nothing when no session is loaded.
            if (_wavePlayer == null) return;
            _wavePlayer.Play();
            StartPositionTimer();
            OnPlaybackStateChanged(AudioPlaybackState.Playing);
        }
        finally
        {
            _lock.Release();
        }
    }

    public void Pause()
    {
        _lock.Wait();
        try
        {
            if (_wavePlayer == null) return;
            _wavePlayer.Pause();
            StopPositionTimer();
            OnPlaybackStateChanged(AudioPlaybackState.Paused);
        }
        finally
        {
            _lock.Release();
        }
    }

    public void Seek(TimeSpan position)
    {
        _lock.Wait();
        try
        {
            if (_waveStream == null) return;
            // Clamped to the range from 0 to TotalTime.
            if (position < TimeSpan.Zero) position = TimeSpan.Zero;
            if (position > _waveStream.TotalTime) position = _waveStream.TotalTime;
            _waveStream.CurrentTime = position;
            // Raised directly because the timer is stopped while paused.
            RaisePlaybackPositionChanged();
        }
        finally
        {
            _lock.Release();
        }
    }

    public void SeekPercent(double percent)
    {
        _lock.Wait();
        try
        {
            if (_waveStream == null) return;
            percent = Math.Clamp(percent, 0, 100);
            var totalDuration = _waveStream.TotalTime;
            // For example, 25 percent of 200 s gives 50,000 ms.
            var newPosition = TimeSpan.FromMilliseconds(totalDuration.TotalMilliseconds * percent / 100.0);
            _waveStream.CurrentTime = newPosition;
            RaisePlaybackPositionChanged();
        }
        finally
        {
            _lock.Release();
        }
    }

    public void Stop()
    {
        _lock.Wait();
        try
        {
            StopInternal();
        }
        finally
        {
            _lock.Release();
        }
    }

    private void StopInternal()
    {
        // The timer goes first so no tick reads the stream while it is being disposed.
        StopPositionTimer();

        if (_wavePlayer != null)
        {
            _wavePlayer.PlaybackStopped -= OnPlaybackStopped;
            try
            {
                // Failures while stopping are ignored so that disposal still happens.
                _wavePlayer.Stop();
            }
            catch
            {
            }
            // The player is disposed before the stream it reads from.
            _wavePlayer.Dispose();
            _wavePlayer = null;
        }

        if (_waveStream != null)
        {
            _waveStream.Dispose();
            _waveStream = null;
        }

        _sampleProvider = null;
        _volumeProvider = null;

        // Clean up temp file
        if (_currentTempFile != null && File.Exists(_currentTempFile))
        {
            try
            {
                File.Delete(_currentTempFile);
            }
            catch
            {
            }
            _currentTempFile = null;
        }

        // Raised on every call, even when nothing was loaded.
        OnPlaybackStateChanged(AudioPlaybackState.Stopped);
    }

    private void StartPositionTimer()
    {
        // Replacing the old timer keeps Play on an already playing session from leaving two timers
        // running.
        _positionTimer?.Dispose();
        _positionTimer = new Timer(OnPositionTimerTick, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(50));
    }

    private void StopPositionTimer()
    {
        _positionTimer?.Dispose();
        _positionTimer = null;
    }

    private void OnPositionTimerTick(object? state)
    {
        // Tries the lock without blocking; if another operation holds it, this tick is skipped
        // rather than queued.
        if (!_lock.Wait(0)) return;
        try
        {
            if (_waveStream == null) return;
            RaisePlaybackPositionChanged();
        }
        finally
        {
            _lock.Release();
        }
    }

    private void RaisePlaybackPositionChanged()
    {
        if (_waveStream == null) return;
        try
        {
            PlaybackPositionChanged?.Invoke(this, new PlaybackPositionEventArgs
            {
                CurrentPosition = _waveStream.CurrentTime,
                TotalDuration = _waveStream.TotalTime
            });
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Runs on the player's callback without taking the lock.
    /// </summary>
    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        StopPositionTimer();
        PlaybackStopped?.Invoke(this, EventArgs.Empty);
        OnPlaybackStateChanged(AudioPlaybackState.Stopped);
    }

    private void OnPlaybackStateChanged(AudioPlaybackState state)
    {
        // Handlers run synchronously, and when called from a locked method they run while the lock
        // is held.
        PlaybackStateChanged?.Invoke(this, new PlaybackStateChangedEventArgs { State = state });
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        // Stop takes the lock, so it must run before the semaphore is disposed.
        Stop();
        _lock.Dispose();
        GC.SuppressFinalize(this);
    }
}

public class PlaybackStateChangedEventArgs : EventArgs
{
    public AudioPlaybackState State { get; init; }
}

public class PlaybackPositionEventArgs : EventArgs
{
    public TimeSpan CurrentPosition { get; init; }
    public TimeSpan TotalDuration { get; init; }
    /// <summary>
    /// Yields a fraction from 0 to 1, unlike SeekPercent's 0 to 100. For example, 30 s of 120 s
    /// gives 0.25, and a zero duration gives 0.
    /// </summary>
    public double ProgressPercent => TotalDuration.TotalSeconds > 0
        ? CurrentPosition.TotalSeconds / TotalDuration.TotalSeconds
        : 0;
}
