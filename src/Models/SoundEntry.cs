/*
 * Holds one sound's metadata as plain settable properties and derives display values from them: a
 * duration from the sample count and rate, and names from the source path. Change notification
 * comes only from the IsPlaying setter and the two Refresh methods, which all go through one
 * private raise helper.
 */
using System.ComponentModel;
using System.IO;

namespace SoundFactory.Models;

/// <summary>
/// One sound of an opened package: a row of every sound list. Setters do not notify; callers
/// raise the change with RefreshName / RefreshIndexId, except IsPlaying, which a list shows at once.
/// </summary>
public class SoundEntry : INotifyPropertyChanged
{
    private bool _isPlaying;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Name { get; set; } = string.Empty;
    public uint FileId { get; set; }
    public int IndexId { get; set; }
    public bool IsIndexResolved { get; set; }
    public bool IsUnnamed { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Codec { get; set; } = string.Empty;
    public string FormatInfo { get; set; } = string.Empty;
    public string StreamName { get; set; } = string.Empty;
    public int Channels { get; set; }
    public int SampleRate { get; set; }
    public int Bitrate { get; set; }
    public long TotalSamples { get; set; }
    public long LoopStart { get; set; }
    public long LoopEnd { get; set; }
    public bool HasLoop { get; set; }
    /// <summary>
    /// Defaults to 1 rather than 0.
    /// </summary>
    public int SubsongIndex { get; set; } = 1;
    public int Index { get; set; }
    public int Size { get; set; }
    public int WbndEntryIndex { get; set; }
    public long DataOffset { get; set; }
    public long EntryOffset { get; set; }
    public long Offset { get; set; }
    public uint FileSize { get; set; }
    public uint SlotSize { get; set; }
    public bool IsWbndEntry { get; set; }
    public string? SourceFilePath { get; set; }
    public string? ReplacedSound { get; set; }
    public string? SuperstarName { get; set; }
    public string? TrackTitle { get; set; }

    public bool IsPlaying
    {
        get => _isPlaying;
        set
        {
            // Setting the value it already has returns here, so no event is raised.
            if (_isPlaying == value) return;
            _isPlaying = value;
            OnPropertyChanged(nameof(IsPlaying));
        }
    }

    /// <summary>
    /// For example, 96000 TotalSamples at a SampleRate of 48000 gives 2 seconds. A SampleRate of 0
    /// or less gives zero, so there is no division by zero.
    /// </summary>
    public TimeSpan Duration => SampleRate > 0 ? TimeSpan.FromSeconds((double)TotalSamples / SampleRate) : TimeSpan.Zero;

    /// <summary>
    /// Under an hour the text shows minutes, seconds and tenths, so 2.5 s is 0:02.5. An hour or
    /// more drops the tenths, as in 1:05:03.
    /// </summary>
    public string DurationFormatted => Duration.TotalHours >= 1 ? Duration.ToString(@"h\:mm\:ss") : Duration.ToString(@"m\:ss\.f");

    public string FileIdDecimal => FileId.ToString();

    /// <summary>
    /// Keeps the extension, while SourcePckName below drops it.
    /// </summary>
    public string SourceFileName => Path.GetFileName(SourceFilePath);

    /// <summary>
    /// For example, a source path ending in music.pck gives music.
    /// </summary>
    public string? SourcePckName => SourceFilePath == null ? null : Path.GetFileNameWithoutExtension(SourceFilePath);

    public void RefreshName() => OnPropertyChanged(nameof(Name));

    public void RefreshIndexId() => OnPropertyChanged(nameof(IndexId));

    /// <summary>
    /// The null-conditional call skips raising when nothing has subscribed.
    /// </summary>
    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
