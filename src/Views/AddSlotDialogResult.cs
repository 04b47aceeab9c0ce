/*
 * Carries the outcome of AddSlotDialog along with its editable rows. Each AddSlotEntry parses its
 * ID text on demand and calls the dialog's callback whenever either ID text changes.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SoundFactory.Views;

public class AddSlotDialogResult
{
    public bool Confirmed { get; set; }
    public List<uint> FileIds { get; set; } = new();
    public List<int> IndexIds { get; set; } = new();
    public string? MusicPckPath { get; set; }
}

/// <summary>One WEM row of AddSlotDialog; editing either ID calls back so the dialog revalidates.</summary>
public partial class AddSlotEntry : ObservableObject
{
    private readonly Action _onChanged;

    public AddSlotEntry(Action onChanged) => _onChanged = onChanged;

    public int SlotNumber { get; set; }
    public string FileName { get; set; } = "";
    public string FilePath { get; set; } = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FileIdHex))]
    private string _fileIdText = "";

    [ObservableProperty] private string _indexIdText = "";
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private IBrush _statusBrush = Brushes.Gray;

    /// <summary>
    /// Surrounding spaces are trimmed, and any text that does not parse gives null.
    /// </summary>
    public uint? ParsedFileId => uint.TryParse(FileIdText?.Trim(), out var id) ? id : null;
    /// <summary>
    /// Negative numbers are rejected, so "-1" gives null just like invalid text.
    /// </summary>
    public int? ParsedIndexId => int.TryParse(IndexIdText?.Trim(), out var id) && id >= 0 ? id : null;
    /// <summary>
    /// Example: 255 shows as 0x000000FF.
    /// </summary>
    public string FileIdHex => ParsedFileId is uint id ? $"0x{id:X8}" : "—";

    /// <summary>
    /// These hooks come from the generated ObservableProperty setters and fire only when the value
    /// changes.
    /// </summary>
    partial void OnFileIdTextChanged(string value) => _onChanged();
    partial void OnIndexIdTextChanged(string value) => _onChanged();
}
