/*
 * Holds one profile row bound to the UI, with DisplayText built from the index, superstar name and
 * track name; changes to either name also raise a change for DisplayText, so bound labels refresh.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SoundFactory.Views;

public class FactoryProfileEntry : ObservableObject
{
    private string _superstarName = "";
    private string _trackName = "";

    public int IndexId { get; set; }

    public string SuperstarName
    {
        get => _superstarName;
        set
        {
            if (SetProperty(ref _superstarName, value))
                OnPropertyChanged("DisplayText");
        }
    }

    public string TrackName
    {
        get => _trackName;
        set
        {
            if (SetProperty(ref _trackName, value))
                OnPropertyChanged("DisplayText");
        }
    }

    /// <summary>
    /// An empty name gives just the index. Otherwise the track is added in parentheses only when it
    /// is set, so 7, "X", "Y" gives "7 — X (Y)".
    /// </summary>
    public string DisplayText
    {
        get
        {
            if (string.IsNullOrEmpty(SuperstarName))
                return $"{IndexId}";
            var track = !string.IsNullOrEmpty(TrackName) ? " (" + TrackName + ")" : "";
            return $"{IndexId} — {SuperstarName}{track}";
        }
    }

    public int Type { get; set; } = 4;

    public int ForceUnlock { get; set; } = 1;

    public ulong HideId { get; set; } = 14880728652374265385ul;

    public string SourcePck { get; set; } = "";
}
