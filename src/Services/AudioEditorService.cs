/*
 * Edits audio as a list of regions cut from one source WAV, draws waveform peaks, and renders the
 * edit to a new file. ProcessAndSave holds the whole source in memory and lays the unmuted regions
 * end to end, overlapping them by their crossfades. It mixes each region with its fades and gain,
 * then applies per-region EQ, master EQ, volume, normalization and a final clamp before writing a
 * float WAV. Region and master EQ both reuse ApplyBiquadEQ over the same five band frequencies.
 * The palette index is static and shared by every caller of NextColor.
 */
using NAudio.Wave;
using SoundFactory.Models;

namespace SoundFactory.Services;

public class AudioEditorService
{
    static readonly string[] Palette = { "#22c55e","#3b82f6","#a855f7","#ec4899","#f59e0b","#14b8a6","#6366f1","#ef4444" };
    static int _colorIdx;

    /// <summary>
    /// Each peak is the largest absolute sample across all channels in one bin of frames, capped at
    /// 1. Short results are zero-padded to targetSamples, but truncated bin sizes can yield more:
    /// 10,500 frames with 4000 targets gives bins of 2 and 5250 peaks. Any error returns
    /// targetSamples zeros.
    /// </summary>
    public static float[] LoadWaveformPeaks(string wavPath, int targetSamples = 4000)
    {
        try
        {
            using var reader = new AudioFileReader(wavPath);
            var fmt = reader.WaveFormat;
            // Byte length divided by bytes per sample and by channel count gives the frame count.
            var totalSamples = reader.Length / (fmt.BitsPerSample / 8) / fmt.Channels;
            var samplesPerBin = Math.Max(1, (int)(totalSamples / targetSamples));

            var peaks = new List<float>();
            // One read covers one bin across all interleaved channels, and the last read may be
            // shorter.
            var batch = new float[samplesPerBin * fmt.Channels];
            while (true)
            {
                var n = reader.Read(batch, 0, batch.Length);
                if (n == 0) break;
                float max = 0;
                for (int i = 0; i < n; i++)
                {
                    var abs = Math.Abs(batch[i]);
                    if (abs > max) max = abs;
                }
                peaks.Add(Math.Min(1f, max));
            }
            while (peaks.Count < targetSamples) peaks.Add(0);
            return peaks.ToArray();
        }
        catch (Exception)
        {
            return new float[targetSamples];
        }
    }

    public static double GetDuration(string wavPath)
    {
        try
        {
            using var r = new AudioFileReader(wavPath);
            return r.TotalTime.TotalSeconds;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Empty or all-muted input, or any exception, returns false. Regions are placed by their
    /// TimelineStart order, not by their stored positions, and each recomputed TimelineStart is
    /// written back to the caller's region objects.
    /// </summary>
    public static bool ProcessAndSave(string sourceWavPath, List<AudioRegion> regions,
        string outputWavPath, IProgress<int>? progress = null,
        MasterSettings? master = null)
    {
        if (regions.Count == 0) return false;
        try
        {
            var ordered = regions.Where(r => !r.IsMuted && r.Duration > 0.001)
                .OrderBy(r => r.TimelineStart).ToList();
            if (ordered.Count == 0) return false;

            using var reader = new AudioFileReader(sourceWavPath);
            var fmt = reader.WaveFormat;
            var sr = fmt.SampleRate;
            var ch = fmt.Channels;

            var sourceSamples = new List<float>();
            // Reads one second of interleaved samples per call into a growing list.
            var buf = new float[sr * ch];
            int n;
            while ((n = reader.Read(buf, 0, buf.Length)) > 0)
                for (int i = 0; i < n; i++) sourceSamples.Add(buf[i]);

            var allSrc = sourceSamples.ToArray();
            var totalFrames = allSrc.Length / ch;

            var currentTime = 0.0;
            // Each region starts where the previous one ends, minus the next region's CrossfadeIn,
            // so the two overlap. Durations of 4 s and 3 s with a 1 s crossfade on the second give
            // starts of 0 and 3 and a 6 s render.
            for (int i = 0; i < ordered.Count; i++)
            {
                ordered[i].TimelineStart = currentTime;
                var regionEnd = ordered[i].Duration;
                if (i < ordered.Count - 1)
                    regionEnd -= ordered[i + 1].CrossfadeIn;
                currentTime += Math.Max(0, regionEnd);
            }

            var maxEnd = ordered.Max(r => r.TimelineStart + r.Duration);
            var outputSamples = new float[(int)(maxEnd * sr) * ch];

            for (int rIdx = 0; rIdx < ordered.Count; rIdx++)
            {
                var region = ordered[rIdx];
                var srcStart = (int)(region.SourceStart * sr);
                // Clamping to the frames actually read shortens any region whose SourceEnd lies
                // beyond the file.
                var srcEnd = Math.Min((int)(region.SourceEnd * sr), totalFrames);
                var tlStart = (int)(region.TimelineStart * sr);
                var frames = srcEnd - srcStart;
                // Converts decibels to linear amplitude, e.g. -6 dB gives about 0.501.
                var regionGain = (float)Math.Pow(10, region.GainDb / 20.0);
                var fadeIn = (int)(region.FadeIn * sr);
                var fadeOut = (int)(region.FadeOut * sr);
                var crossFade = (int)(region.CrossfadeIn * sr);

                for (int f = 0; f < frames; f++)
                {
                    var srcIdx = (srcStart + f) * ch;
                    var outIdx = (tlStart + f) * ch;
                    // Frames outside either array are skipped rather than wrapped.
                    if (srcIdx < 0 || srcIdx + ch > allSrc.Length || outIdx < 0 || outIdx + ch > outputSamples.Length)
                        continue;

                    float fadeMul = 1f;
                    if (fadeIn > 0 && f < fadeIn)
                    {
                        var fadeT = (float)f / fadeIn;
                        fadeMul *= FadeCurveHelper.Evaluate(region.FadeInCurve, fadeT);
                    }
                    // The fade-out covers the last fadeOut frames, with t falling to 1/fadeOut at
                    // the final frame.
                    if (fadeOut > 0 && f > frames - fadeOut)
                    {
                        var fadeT = (float)(frames - f) / fadeOut;
                        fadeMul *= FadeCurveHelper.Evaluate(region.FadeOutCurve, fadeT);
                    }
                    // The crossfade shapes only the incoming region's start, using a fixed
                    // S-curve.
                    if (crossFade > 0 && f < crossFade)
                    {
                        var cT = (float)f / crossFade;
                        fadeMul *= FadeCurveHelper.Evaluate(FadeCurve.SCurve, cT);
                    }

                    var totalGain = fadeMul * regionGain;
                    for (int c = 0; c < ch; c++)
                        outputSamples[outIdx + c] += allSrc[srcIdx + c] * totalGain;
                }

                // Progress is reported per region, so 3 regions report 33, 66 and 100.
                progress?.Report((rIdx + 1) * 100 / ordered.Count);

                // EQ runs on the region's output span after mixing, so any overlap the previous
                // region already wrote there is filtered too.
                if (region.HasEQ)
                    ApplyRegionEQ(outputSamples, tlStart, frames, sr, ch, region);
            }

            // The master stages run in a fixed order: EQ from low to high band, then volume, then
            // normalization.
            if (master != null && master.HasProcessing)
            {
                if (master.HasEQ)
                {
                    var eqBands = new[] {
                        (freq: 60f, db: master.SubBassDb),
                        (freq: 100f, db: master.BassDb),
                        (freq: 350f, db: master.WarmthDb),
                        (freq: 3000f, db: master.PresenceDb),
                        (freq: 8000f, db: master.TrebleDb),
                    };
                    foreach (var (freq, db) in eqBands)
                    {
                        if (MathF.Abs(db) < 0.01f) continue;
                        ApplyBiquadEQ(outputSamples, sr, ch, freq, db);
                    }
                }

                if (MathF.Abs(master.MasterVolumeDb) > 0.01f)
                {
                    var gain = MathF.Pow(10, master.MasterVolumeDb / 20f);
                    for (int i = 0; i < outputSamples.Length; i++)
                        outputSamples[i] *= gain;
                }

                if (master.Normalize)
                {
                    float maxAbs = 0;
                    for (int i = 0; i < outputSamples.Length; i++)
                    {
                        var abs = MathF.Abs(outputSamples[i]);
                        if (abs > maxAbs) maxAbs = abs;
                    }
                    // Only raises quiet mixes so the peak reaches 0.99; a 0.5 peak is scaled by
                    // 1.98. Peaks at or above 0.99 are left to the clamp, and near-silence is not
                    // boosted.
                    if (maxAbs > 0.001f && maxAbs < 0.99f)
                    {
                        var scale = 0.99f / maxAbs;
                        for (int i = 0; i < outputSamples.Length; i++)
                            outputSamples[i] *= scale;
                    }
                }
            }

            // Also catches region sums above full scale when normalization is off.
            for (int i = 0; i < outputSamples.Length; i++)
                outputSamples[i] = Math.Clamp(outputSamples[i], -1f, 1f);

            // The output is 32-bit IEEE float at the source's rate and channel count.
            var fmt16 = WaveFormat.CreateIeeeFloatWaveFormat(sr, ch);
            using var writer = new WaveFileWriter(outputWavPath, fmt16);
            writer.WriteSamples(outputSamples, 0, outputSamples.Length);

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public class MasterSettings
    {
        public float SubBassDb { get; set; }
        public float BassDb { get; set; }
        public float WarmthDb { get; set; }
        public float PresenceDb { get; set; }
        public float TrebleDb { get; set; }
        public float MasterVolumeDb { get; set; }
        public bool Normalize { get; set; }

        public bool HasEQ => MathF.Abs(SubBassDb) > 0.01f || MathF.Abs(BassDb) > 0.01f
            || MathF.Abs(WarmthDb) > 0.01f || MathF.Abs(PresenceDb) > 0.01f
            || MathF.Abs(TrebleDb) > 0.01f;

        /// <summary>
        /// ProcessAndSave skips the whole master stage when this is false.
        /// </summary>
        public bool HasProcessing => HasEQ || MathF.Abs(MasterVolumeDb) > 0.01f || Normalize;
    }

    /// <summary>
    /// If the duration can't be read, the region has zero length and ProcessAndSave drops it.
    /// </summary>
    public static List<AudioRegion> CreateDefaultRegions(string wavPath)
    {
        var dur = GetDuration(wavPath);
        return new List<AudioRegion>
        {
            new() { Id = 1, Label = "Full Track", Color = "#22c55e", SourceStart = 0, SourceEnd = dur, TimelineStart = 0 }
        };
    }

    /// <summary>
    /// splitTime is a source-file time, becoming the left's SourceEnd and the right's SourceStart.
    /// The left keeps the original Id, while the right gets a random Id from 10000 to 99998 and the
    /// next palette color. Fades at the cut are cleared, and TimelineStart is copied as is because
    /// ProcessAndSave recomputes it.
    /// </summary>
    public static (AudioRegion left, AudioRegion right) SplitRegion(AudioRegion region, double splitTime)
    {
        var left = region.Clone();
        left.SourceEnd = splitTime;
        left.FadeOut = 0;
        left.Label = region.Label + " L";

        var right = region.Clone();
        right.Id = new Random().Next(10000, 99999);
        right.SourceStart = splitTime;
        right.FadeIn = 0;
        right.Label = region.Label + " R";
        right.Color = ShiftColor(region.Color);

        return (left, right);
    }

    public static string NextColor()
    {
        return Palette[_colorIdx++ % Palette.Length];
    }

    /// <summary>
    /// A color missing from the palette is treated as index 0, so it maps to the second entry.
    /// </summary>
    static string ShiftColor(string hex)
    {
        var idx = Array.IndexOf(Palette, hex);
        return Palette[((idx < 0 ? 0 : idx) + 1) % Palette.Length];
    }

    /// <summary>
    /// Filters a copy of the interleaved span starting at frame startSample, clipped to the end of
    /// output, then copies it back. Bands within 0.01 dB of zero are skipped, and each band starts
    /// with zeroed filter history.
    /// </summary>
    public static void ApplyRegionEQ(float[] output, int startSample, int sampleCount,
        int sampleRate, int channels, AudioRegion region)
    {
        if (!region.HasEQ) return;

        var startIdx = startSample * channels;
        var sampleLength = sampleCount * channels;
        if (startIdx + sampleLength > output.Length)
            sampleLength = output.Length - startIdx;
        if (sampleLength <= 0) return;

        var buffer = new float[sampleLength];
        Array.Copy(output, startIdx, buffer, 0, sampleLength);

        var eqBands = new[] {
            (freq: 60f, db: region.SubBassDb),
            (freq: 100f, db: region.BassBoostDb),
            (freq: 350f, db: region.WarmthDb),
            (freq: 3000f, db: region.PresenceDb),
            (freq: 8000f, db: region.TrebleDb),
        };

        foreach (var (freq, db) in eqBands)
        {
            if (MathF.Abs(db) <= 0.01f) continue;
            ApplyBiquadEQ(buffer, sampleRate, channels, freq, db);
        }

        Array.Copy(buffer, 0, output, startIdx, sampleLength);
    }

    /// <summary>
    /// A peaking biquad boosts or cuts gainDb around frequency, with width set by q, and its
    /// coefficients are pre-divided by a0. For example, 6 dB at 3000 Hz and 48 kHz gives A ≈ 1.41
    /// and w0 ≈ 0.393. The buffer must start on a frame boundary, because i % channels picks each
    /// channel's own two-sample history.
    /// </summary>
    static void ApplyBiquadEQ(float[] buffer, int sampleRate, int channels, float frequency,
        float gainDb, float q = 1.0f)
    {
        var A = MathF.Pow(10, gainDb / 40f);
        var w0 = 2 * MathF.PI * frequency / sampleRate;
        var cosW0 = MathF.Cos(w0);
        var alpha = MathF.Sin(w0) / (2f * q);

        var a0 = 1f + alpha / A;
        var b0 = (1f + alpha * A) / a0;
        var b1 = (-2f * cosW0) / a0;
        var b2 = (1f - alpha * A) / a0;
        var a1 = (-2f * cosW0) / a0;
        var a2 = (1f - alpha / A) / a0;

        var x1_l = new float[channels];
        var x2_l = new float[channels];
        var y1_l = new float[channels];
        var y2_l = new float[channels];

        for (int i = 0; i < buffer.Length; i++)
        {
            var ch = i % channels;
            var x0 = buffer[i];
            var y0 = b0 * x0 + b1 * x1_l[ch] + b2 * x2_l[ch] - a1 * y1_l[ch] - a2 * y2_l[ch];
            x2_l[ch] = x1_l[ch]; x1_l[ch] = x0;
            y2_l[ch] = y1_l[ch]; y1_l[ch] = y0;
            buffer[i] = y0;
        }
    }
}
