/*
 * Pairs one sound with a chosen replacement file; setting FilePath also notifies HasFile,
 * DisplayPath and PathColor so bound views refresh together.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SoundFactory.Models;

namespace SoundFactory.ViewModels
{
    public partial class BulkReplaceRow : ObservableObject
    {
        public SoundEntry Sound { get; }
        [ObservableProperty, NotifyPropertyChangedFor(nameof(HasFile), nameof(DisplayPath), nameof(PathColor))]
        private string _filePath = "";

        public bool HasFile => !string.IsNullOrEmpty(FilePath);
        /// <summary>
        /// Shows only the file name, so "C:\sounds\hit.wav" displays "hit.wav"; an empty or null
        /// path shows the placeholder.
        /// </summary>
        public string DisplayPath => !string.IsNullOrEmpty(FilePath)
            ? System.IO.Path.GetFileName(FilePath) : "(no file selected)";
        public string PathColor => HasFile ? "#22c55e" : "#52525b";

        public BulkReplaceRow(SoundEntry sound) { Sound = sound; }
    }
}
