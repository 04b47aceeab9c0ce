// Stand-in for ManagedBass and the native BASS library (neither can be had here), with only the
// members SoundFactory's BassAudioPlaybackService calls. Streams decode for real through NAudio's
// AudioFileReader and play on a silent output: a timer pulls decoded samples at the rate a sound
// card would, so position, end sync, pause, seek and volume behave as on a device.
using System.Diagnostics;
using NAudio.Wave;

namespace ManagedBass;

public delegate void SyncProcedure(int Handle, int Channel, int Data, IntPtr User);

public enum DeviceInitFlags { Default = 0 }
public enum BassFlags { Default = 0 }
public enum ChannelAttribute { Volume = 2 }
public enum SyncFlags { End = 2 }
public enum Errors { OK = 0, FileOpen = 2, Handle = 5, Init = 8, FileFormat = 41 }

public static class Bass
{
    private sealed class Stream(AudioFileReader reader)
    {
        public readonly AudioFileReader Reader = reader;
        public readonly Stopwatch Clock = new();
        public long Played;
        public Timer? Pump;
        public SyncProcedure? End;
        public IntPtr User;
    }

    private static readonly object Gate = new();
    private static readonly Dictionary<int, Stream> Streams = new();
    private static int _nextHandle;
    // Each BassAudioPlaybackService opens and frees the output itself, so opens are counted.
    private static int _initCount;

    public static Errors LastError { get; private set; }

    public static bool Init(int Device, int Frequency, DeviceInitFlags Flags, IntPtr Win, IntPtr ClsID)
    {
        lock (Gate) { _initCount++; LastError = Errors.OK; return true; }
    }

    public static bool Free()
    {
        lock (Gate)
        {
            if (--_initCount > 0) return true;
            _initCount = 0;
            foreach (var h in Streams.Keys.ToList()) StreamFree(h);
            return true;
        }
    }

    public static int CreateStream(string File, long Offset, long Length, BassFlags Flags)
    {
        lock (Gate)
        {
            if (_initCount == 0) { LastError = Errors.Init; return 0; }
            AudioFileReader reader;
            try { reader = new AudioFileReader(File); }
            catch (FileNotFoundException) { LastError = Errors.FileOpen; return 0; }
            catch { LastError = Errors.FileFormat; return 0; }
            Streams[++_nextHandle] = new Stream(reader);
            LastError = Errors.OK;
            return _nextHandle;
        }
    }

    private static Stream? Get(int handle)
    {
        if (Streams.TryGetValue(handle, out var s)) { LastError = Errors.OK; return s; }
        LastError = Errors.Handle;
        return null;
    }

    public static bool StreamFree(int Handle)
    {
        lock (Gate)
        {
            if (Get(Handle) is not { } s) return false;
            Halt(s);
            s.Reader.Dispose();
            return Streams.Remove(Handle);
        }
    }

    public static bool ChannelSetAttribute(int Handle, ChannelAttribute Attribute, float Value)
    {
        lock (Gate)
        {
            if (Get(Handle) is not { } s) return false;
            if (Attribute == ChannelAttribute.Volume) s.Reader.Volume = Value;
            return true;
        }
    }

    public static int ChannelSetSync(int Handle, SyncFlags Type, long Parameter, SyncProcedure Procedure, IntPtr User)
    {
        lock (Gate)
        {
            if (Get(Handle) is not { } s) return 0;
            s.End = Procedure;
            s.User = User;
            return Handle;
        }
    }

    public static bool ChannelPlay(int Handle, bool Restart)
    {
        lock (Gate)
        {
            if (Get(Handle) is not { } s) return false;
            if (Restart) s.Reader.Position = 0;
            s.Played = 0;
            s.Clock.Restart();
            s.Pump ??= new Timer(_ => Pull(Handle), null, 0, 10);
            return true;
        }
    }

    public static bool ChannelPause(int Handle)
    {
        lock (Gate)
        {
            if (Get(Handle) is not { } s) return false;
            CatchUp(s);
            Halt(s);
            return true;
        }
    }

    public static bool ChannelStop(int Handle) => ChannelPause(Handle);

    private static void Halt(Stream s)
    {
        s.Clock.Stop();
        s.Pump?.Dispose();
        s.Pump = null;
    }

    /// <summary>Reads (and discards) the samples the silent output has played since the last pull.</summary>
    private static void Pull(int handle)
    {
        Stream? ended = null;
        lock (Gate)
        {
            if (Streams.TryGetValue(handle, out var s) && CatchUp(s)) { Halt(s); ended = s; }
        }
        ended?.End?.Invoke(0, handle, 0, ended.User);
    }

    /// <summary>Consumes what the clock has played; true at the end of the stream.</summary>
    private static bool CatchUp(Stream s)
    {
        if (!s.Clock.IsRunning) return false;
        var format = s.Reader.WaveFormat;
        long due = (long)(s.Clock.Elapsed.TotalSeconds * format.SampleRate) - s.Played;
        if (due <= 0) return false;
        var buffer = new float[due * format.Channels];
        int read = s.Reader.Read(buffer, 0, buffer.Length);
        s.Played += due;
        return read < buffer.Length;
    }

    public static long ChannelGetPosition(int Handle, int Mode = 0)
    {
        lock (Gate)
        {
            // Catching up here keeps the position on the clock when the timer runs late.
            if (Get(Handle) is not { } s) return -1;
            CatchUp(s);
            return s.Reader.Position;
        }
    }

    public static long ChannelGetLength(int Handle, int Mode = 0)
    {
        lock (Gate) return Get(Handle)?.Reader.Length ?? -1;
    }

    public static bool ChannelSetPosition(int Handle, long Position)
    {
        lock (Gate)
        {
            if (Get(Handle) is not { } s) return false;
            s.Reader.Position = Math.Clamp(Position, 0, s.Reader.Length);
            s.Played = 0;
            if (s.Clock.IsRunning) s.Clock.Restart();
            return true;
        }
    }

    public static double ChannelBytes2Seconds(int Handle, long Position)
    {
        lock (Gate) return Get(Handle) is { } s ? (double)Position / s.Reader.WaveFormat.AverageBytesPerSecond : -1;
    }

    public static long ChannelSeconds2Bytes(int Handle, double Position)
    {
        lock (Gate)
        {
            if (Get(Handle) is not { } s) return -1;
            var format = s.Reader.WaveFormat;
            return (long)(Position * format.SampleRate) * format.BlockAlign;
        }
    }
}
