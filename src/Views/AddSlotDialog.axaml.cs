/*
 * Gathers new WEM files for a PCK, proposes a FileID and IndexID for each, and lets the user edit
 * them before confirming. The full constructor takes the caller's sets of used IDs and generates
 * non-colliding defaults. It then wraps each file in an AddSlotEntry that receives ValidateAll as
 * a callback. ValidateAll recolours each row and gates the Add button. Add_Click re-runs
 * validation and returns an AddSlotDialogResult through Close; Cancel_Click returns an unconfirmed
 * one.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using SoundFactory.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace SoundFactory.Views
{
    public partial class AddSlotDialog : Window
    {
        /// <summary>
        /// The caller's sets are stored by reference. The constructor copies them before generating
        /// IDs, so generation never changes them.
        /// </summary>
        private readonly HashSet<uint> _existingFileIds;
        private readonly Dictionary<uint, string> _fileIdToSource;
        private readonly HashSet<int> _existingIndexIds;

        public string MusicPckPath { get; set; }
        /// <summary>
        /// Starts as a default-constructed result, so a window closed by other means reports
        /// whatever those defaults are.
        /// </summary>
        public AddSlotDialogResult Result { get; private set; } = new();
        public ObservableCollection<AddSlotEntry> Entries { get; } = new();

        /// <summary>
        /// With no arguments the exclusion sets are empty, MusicPckPath stays null and no entries
        /// are built.
        /// </summary>
        public AddSlotDialog()
        {
            InitializeComponent();
            _existingFileIds = new HashSet<uint>();
            _fileIdToSource = new Dictionary<uint, string>();
            _existingIndexIds = new HashSet<int>();
        }

        public AddSlotDialog(
            List<string> wemPaths,
            HashSet<uint> existingFileIds,
            Dictionary<uint, string> fileIdToSource,
            HashSet<int> existingIndexIds,
            string pckFileName,
            uint rangeMin,
            uint rangeMax,
            int existingCount,
            int availableSlots,
            string autoMusicPckPath)
        {
            InitializeComponent();

            _existingFileIds = existingFileIds;
            _fileIdToSource  = fileIdToSource;
            _existingIndexIds = existingIndexIds;

            MusicPckPath = autoMusicPckPath;

            this.FindControl<TextBlock>("SubtitleText")!.Text =
                $"Adding {wemPaths.Count} WEM file(s) to {pckFileName}";

            this.FindControl<TextBlock>("PckInfoText")!.Text =
                $"📦 {pckFileName} — {existingCount} entries";

            this.FindControl<TextBlock>("RangeInfoText")!.Text =
                existingCount > 0
                    ? $"🔢 FileID range: {rangeMin} – {rangeMax}"
                    : "🔢 FileID range: (empty)";

            this.FindControl<TextBlock>("SlotInfoText")!.Text =
                $"📊 Available: {availableSlots} slot(s), adding {wemPaths.Count}";

            UpdateMusicPckDisplay();

            // Working copies grow as IDs are handed out, so two new files in this batch cannot
            // receive the same default.
            var usedIds = new HashSet<uint>(existingFileIds);
            var usedIndexIds = new HashSet<int>(existingIndexIds);

            // The fallback counter starts one past the highest existing IndexID. For example,
            // existing {0, 1, 5} starts it at 6.
            int nextAvailableIndexId = existingIndexIds.Count > 0
                ? existingIndexIds.Max() + 1
                : 0;

            for (int i = 0; i < wemPaths.Count; i++)
            {
                var stem = Path.GetFileNameWithoutExtension(wemPaths[i]);
                // The candidate comes from the file stem via WwiseUtilities.GetFileId. It is
                // bumped upward past 0 and any taken value. For example, if 100 and 101 are used,
                // 100 becomes 102.
                uint nextId = WwiseUtilities.GetFileId(stem);

                while (usedIds.Contains(nextId) || nextId == 0)
                    nextId++;

                usedIds.Add(nextId);

                int nextIndexId;
                var parsedIndex = TryParseEventIndex(stem);

                // An index parsed from the name is kept only when no existing slot and no earlier
                // file in this batch holds it. Otherwise the counter supplies the next free
                // number. A counter value can still equal a later file's parsed index, and that
                // later file then falls back to the counter too.
                if (parsedIndex != null &&
                    !usedIndexIds.Contains(parsedIndex.Value) &&
                    !existingIndexIds.Contains(parsedIndex.Value))
                {
                    nextIndexId = parsedIndex.Value;
                }
                else
                {
                    while (usedIndexIds.Contains(nextAvailableIndexId))
                        nextAvailableIndexId++;

                    nextIndexId = nextAvailableIndexId;
                    nextAvailableIndexId++;
                }

                usedIndexIds.Add(nextIndexId);

                // SlotNumber continues after the existing entries. With 10 existing entries, the
                // first new file is slot 11.
                var entry = new AddSlotEntry(ValidateAll)
                {
                    SlotNumber = existingCount + i + 1,
                    FileName = Path.GetFileName(wemPaths[i]),
                    FilePath = wemPaths[i],
                    FileIdText = nextId.ToString(),
                    IndexIdText = nextIndexId.ToString(),
                };

                Entries.Add(entry);
            }

            this.FindControl<ItemsControl>("EntryList")!.ItemsSource = Entries;
            // Validation runs once here so the badge and Add button reflect the generated defaults
            // before any edit.
            ValidateAll();
        }

        /// <summary>
        /// Checks every entry against the existing IDs and against earlier entries in the list. It
        /// writes a status line per entry and sets the summary badge. The Add button is enabled
        /// only when no entry has an issue. An empty list counts as zero errors and enables the
        /// button.
        /// </summary>
        internal void ValidateAll()
        {
            int errors = 0;

            var fileIdSeen = new Dictionary<uint, int>();
            var indexIdSeen = new Dictionary<int, int>();

            foreach (var entry in Entries)
            {
                var issues = new List<string>();

                // A FileID or IndexID that fails to parse skips the collision checks for that
                // field but still counts the entry as an error.
                if (entry.ParsedFileId is not uint fileId)
                {
                    issues.Add("FileID invalid");
                }
                else
                {
                    // A clash with an existing ID is reported in place of a duplicate within the
                    // batch. The source name comes from _fileIdToSource, or falls back to
                    // "existing".
                    if (_existingFileIds.Contains(fileId))
                    {
                        var source = _fileIdToSource.TryGetValue(fileId, out var s)
                            ? s
                            : "existing";

                        issues.Add($"FID taken ({source})");
                    }
                    else if (fileIdSeen.TryGetValue(fileId, out var dupSlot))
                    {
                        issues.Add($"FID dupe (#{dupSlot})");
                    }

                    // TryAdd keeps the first slot seen, so every later duplicate points back to
                    // the first occurrence. For example, slots 11 and 13 sharing an ID makes 13
                    // report "FID dupe (#11)".
                    fileIdSeen.TryAdd(fileId, entry.SlotNumber);
                }

                if (entry.ParsedIndexId is not int indexId)
                {
                    issues.Add("IndexID invalid");
                }
                else
                {
                    if (_existingIndexIds.Contains(indexId))
                    {
                        issues.Add($"Idx taken ({indexId})");
                    }
                    else if (indexIdSeen.TryGetValue(indexId, out var dupSlot))
                    {
                        issues.Add($"Idx dupe (#{dupSlot})");
                    }

                    indexIdSeen.TryAdd(indexId, entry.SlotNumber);
                }

                if (issues.Count > 0)
                {
                    entry.StatusText = "⛔ " + string.Join(", ", issues);
                    entry.StatusBrush = Avalonia.Media.Brush.Parse("#ef4444");
                    // The counter is per entry, not per issue. One row with two problems adds one
                    // to the "issue(s)" total.
                    errors++;
                }
                else
                {
                    entry.StatusText = "✓ OK";
                    entry.StatusBrush = Avalonia.Media.Brush.Parse("#4ade80");
                }
            }

            var badge = this.FindControl<Border>("ValidationBadge")!;
            var text = this.FindControl<TextBlock>("ValidationText")!;
            var addBtn = this.FindControl<Button>("AddButton")!;

            if (errors == 0)
            {
                badge.Background = Avalonia.Media.Brush.Parse("#052e16");
                text.Text = $"✓ {Entries.Count} ready";
                text.Foreground = Avalonia.Media.Brush.Parse("#22c55e");
                addBtn.IsEnabled = true;
            }
            else
            {
                badge.Background = Avalonia.Media.Brush.Parse("#450a0a");
                text.Text = $"⚠ {errors} issue(s)";
                text.Foreground = Avalonia.Media.Brush.Parse("#ef4444");
                addBtn.IsEnabled = false;
            }
        }

        private void UpdateMusicPckDisplay()
        {
            // Returns silently when the text control is absent.
            if (this.FindControl<TextBlock>("MusicPckText") is not { } musicPckText)
                return;

            // A null or empty path shows the not-found message; otherwise only the file name is
            // displayed.
            musicPckText.Text = !string.IsNullOrEmpty(MusicPckPath)
                ? "music.pck: " + Path.GetFileName(MusicPckPath) + " ✓"
                : "music.pck: Not found — slots won't register in-game";
        }

        private async void BrowseMusicPck_Click(object? sender, RoutedEventArgs e)
        {
            var files = await StorageProvider.OpenFilePickerAsync(
                new Avalonia.Platform.Storage.FilePickerOpenOptions
                {
                    Title = "Select music.pck",
                    AllowMultiple = false,
                    FileTypeFilter =
                    [
                        new Avalonia.Platform.Storage.FilePickerFileType("Wwise SoundBank")
                        {
                            Patterns = ["music.pck", "*.pck"]
                        }
                    ]
                });

            // Cancelling the picker yields no files, so the previously set path is kept.
            if (files.Count > 0)
            {
                MusicPckPath = files[0].Path.LocalPath;
                UpdateMusicPckDisplay();
            }
        }

        private void Add_Click(object? sender, RoutedEventArgs e)
        {
            // Validation is repeated because the button state is the only gate. The !.Value reads
            // below rely on it being enabled only when every entry parsed both IDs.
            ValidateAll();

            if (this.FindControl<Button>("AddButton")?.IsEnabled != true)
                return;

            Result = new AddSlotDialogResult
            {
                Confirmed = true,
                FileIds = Entries.Select(x => x.ParsedFileId!.Value).ToList(),
                IndexIds = Entries.Select(x => x.ParsedIndexId!.Value).ToList(),
                MusicPckPath = MusicPckPath
            };

            Close(Result);
        }

        /// <summary>
        /// Extracts a numeric event index from a file stem, ignoring case. A trailing "_LOOP" is
        /// stripped first. The patterns are tried in order and the first match with a parsable
        /// number wins. They are unanchored, so a match may occur anywhere in the stem. For
        /// example, "Play_MUS_ID_12_LOOP" becomes "Play_MUS_ID_12" and yields 12.
        /// </summary>
        private static int? TryParseEventIndex(string stem)
        {
            if (string.IsNullOrEmpty(stem))
                return null;

            var cleaned = stem;

            // The five characters removed are exactly "_LOOP", whatever their case.
            if (cleaned.EndsWith("_LOOP", StringComparison.OrdinalIgnoreCase))
                cleaned = cleaned[..^5];

            string[] patterns =
            [
                @"(?:Play_)?MUS_ID_(\d+)",
                @"(?:Play_)?SCN_(\d+)",
                @"(?:Play_)?HUB_(\d+)",
                @"(?:Play_)?ENT_(?:ID_)?(\d+)",

                @"Play_Music_(\d+)",
                @"Play_BGM_(\d+)",
                @"Play_Song_(\d+)",
                @"Play_Theme_(\d+)",
                @"Play_Entrance_(?:Music_)?(\d+)",
                @"Play_RA_(?:ID_)?(\d+)",

                @"MUS_Play_(\d+)",
                @"Music_Play_(\d+)"
            ];

            foreach (var pattern in patterns)
            {
                var match = System.Text.RegularExpressions.Regex.Match(
                    cleaned,
                    pattern,
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // Digits that match a pattern but overflow int fail TryParse, and the next pattern
                // is tried.
                if (match.Success
                    && int.TryParse(match.Groups[1].Value, out var value))
                {
                    return value;
                }
            }

            // A stem made only of a number is the last resort. "42" yields 42, while "-3" is
            // rejected by the range check.
            if (int.TryParse(cleaned, out var raw)
                && raw >= 0)
            {
                return raw;
            }

            return null;
        }

        private void Cancel_Click(object? sender, RoutedEventArgs e)
        {
            // Only Confirmed is set, leaving the ID lists and path at their defaults.
            Result = new AddSlotDialogResult { Confirmed = false };
            Close(Result);
        }
    }
}
