/*
 * Presents a modal window where the user builds a list of music-ID and audio-file pairs, and
 * returns them as BulkReplaceEntry objects. The constructor lays out a five-row grid: title, count
 * selector, scrolling rows, hint and buttons. It then calls RebuildRows, which regenerates one
 * RowControls per entry and carries over values already typed. Each row's Browse button fills its
 * FilePath through the platform file picker, and its clear button empties it. Bulk Replace closes
 * the window with the list from CollectEntries and Cancel closes it with null, so a caller
 * awaiting the dialog can tell the two apart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace SoundFactory.Views;

/// <summary>
/// One row's bulk-replace settings: where the source audio lives and which
/// music ID it should land on. All rows are editable; clearing the file path
/// skips that row.
/// </summary>
public class BulkReplaceEntry
{
    /// <summary>
    /// Comes from the row's NumericUpDown, which is bounded by the dialog's min/max range; if that
    /// control has no value, the first music ID is used instead.
    /// </summary>
    public int MusicId { get; set; }
    /// <summary>
    /// Stays empty for rows where no file was chosen or the row was cleared; CollectEntries still
    /// returns such rows.
    /// </summary>
    public string FilePath { get; set; } = string.Empty;
}

/// <summary>
/// Modal that drives the bulk-replace workflow: the user picks a count, then
/// gets that many rows (each = a music ID + audio file). On OK the dialog
/// closes with the populated entries — the caller is responsible for
/// converting and writing them into the open PCK.
/// </summary>
public class BulkReplaceDialog : Window
{
    /// <summary>
    /// Inclusive bounds, passed to every row's ID input as Minimum/Maximum and used to clamp seed
    /// IDs in RebuildRows.
    /// </summary>
    private readonly int _minMusicId;
    private readonly int _maxMusicId;
    /// <summary>
    /// Seeds new rows, so row i gets this value plus i, and serves as the fallback whenever a row's
    /// ID input has no value.
    /// </summary>
    private readonly int _firstMusicId;

    private readonly NumericUpDown _countInput;
    private readonly StackPanel _rowsPanel;
    /// <summary>
    /// Kept in the same order as the row grids in _rowsPanel; RebuildRows clears and refills both
    /// together, and CollectEntries reads entries in this order.
    /// </summary>
    private readonly List<RowControls> _rows = new();

    /// <summary>
    /// Builds a fresh dialog. <paramref name="firstMusicId"/> seeds the first
    /// row's music ID; subsequent rows increment by 1 so the common case
    /// (replace N consecutive slots) is a one-click flow.
    /// </summary>
    public BulkReplaceDialog(int firstMusicId, int minMusicId, int maxMusicId)
    {
        _firstMusicId = firstMusicId;
        _minMusicId   = minMusicId;
        _maxMusicId   = maxMusicId;

        Title                 = "Bulk Replace Audio";
        Width                 = 640;
        Height                = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background            = Brushes.Black;

        var grid = new Grid
        {
            Margin         = new Thickness(20),
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto")
        };

        // Header
        var title = new TextBlock
        {
            Text       = "Bulk Replace Audio",
            FontSize   = 16,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            Margin     = new Thickness(0, 0, 0, 8)
        };
        Grid.SetRow(title, 0);
        grid.Children.Add(title);

        // Row-count selector
        var countRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing     = 8,
            Margin      = new Thickness(0, 0, 0, 10)
        };
        countRow.Children.Add(new TextBlock
        {
            Text              = "Number of entries:",
            Foreground        = Brushes.Gray,
            VerticalAlignment = VerticalAlignment.Center
        });
        _countInput = new NumericUpDown
        {
            Value        = 5,
            Minimum      = 1,
            Maximum      = 100,
            Increment    = 1,
            FormatString = "N0",
            Width        = 80
        };
        countRow.Children.Add(_countInput);
        var setButton = new Button
        {
            Content           = "Set",
            Padding           = new Thickness(12, 4),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The value is a nullable decimal, so an empty box falls back to 5; RebuildRows clamps
        // anything outside 1–100.
        setButton.Click += (_, _) => RebuildRows((int)(_countInput.Value ?? 5));
        countRow.Children.Add(setButton);
        countRow.Children.Add(new TextBlock
        {
            Text              = "  (Empty rows are skipped — pick a generous count.)",
            Foreground        = Brush.Parse("#52525b"),
            FontSize          = 10,
            VerticalAlignment = VerticalAlignment.Center
        });
        Grid.SetRow(countRow, 1);
        grid.Children.Add(countRow);

        // Scrollable rows panel.
        _rowsPanel = new StackPanel { Spacing = 4 };
        var scroll = new ScrollViewer
        {
            Content                = _rowsPanel,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility   = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Background             = Brush.Parse("#0f0f10"),
            Padding                = new Thickness(8)
        };
        Grid.SetRow(scroll, 2);
        grid.Children.Add(scroll);

        // Footer hint + buttons.
        var hint = new TextBlock
        {
            Text        = "Codec is detected from the loaded PCK at run time and applied to every conversion.",
            Foreground  = Brush.Parse("#52525b"),
            FontSize    = 10,
            TextWrapping = TextWrapping.Wrap,
            Margin      = new Thickness(0, 8, 0, 0)
        };
        Grid.SetRow(hint, 3);
        grid.Children.Add(hint);

        var buttonRow = new StackPanel
        {
            Orientation         = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing             = 8,
            Margin              = new Thickness(0, 12, 0, 0)
        };
        var cancelBtn = new Button { Content = "Cancel", Padding = new Thickness(16, 8) };
        cancelBtn.Click += (_, _) => Close(null);
        var okBtn = new Button
        {
            Content    = "Bulk Replace",
            Padding    = new Thickness(16, 8),
            Background = Brushes.Green
        };
        // Closing with null versus a list is the only signal of cancel versus submit;
        // CollectEntries runs at click time, so it reads the latest control values.
        okBtn.Click += (_, _) => Close(CollectEntries());
        buttonRow.Children.Add(cancelBtn);
        buttonRow.Children.Add(okBtn);
        Grid.SetRow(buttonRow, 4);
        grid.Children.Add(buttonRow);

        Content = grid;

        // Builds the initial five rows; with no earlier rows to carry over, they get consecutive
        // IDs starting at the first music ID.
        RebuildRows(5);
    }

    private void RebuildRows(int count)
    {
        // Matches the count selector's 1–100 range, so a direct call never produces zero rows or
        // more than 100.
        count = Math.Clamp(count, 1, 100);

        // Preserve any MusicID/file path the user already typed so changing
        // the count doesn't wipe their work.
        var saved = _rows.Select(r => (id: (int)(r.MusicIdInput.Value ?? _firstMusicId), path: r.FilePath)).ToList();
        _rows.Clear();
        _rowsPanel.Children.Clear();

        for (int i = 0; i < count; i++)
        {
            // Carried-over rows keep their own values, and only new rows get first ID plus index,
            // not last saved ID plus one. For example, with first ID 3000 and five rows edited to
            // 4000–4004, raising the count to 7 gives rows 6 and 7 the IDs 3005 and 3006. Lowering
            // the count drops saved rows past the new count.
            int seedId   = i < saved.Count ? saved[i].id   : _firstMusicId + i;
            string seedF = i < saved.Count ? saved[i].path : string.Empty;

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto"),
                Margin            = new Thickness(0, 2, 0, 2)
            };

            // Width 3 right-aligns the number, as in "  7." and " 42.", and the monospace font
            // keeps the ID column lined up.
            var indexLabel = new TextBlock
            {
                Text              = $"{i + 1,3}.",
                Foreground        = Brush.Parse("#52525b"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin            = new Thickness(0, 0, 8, 0),
                FontFamily        = new FontFamily("Consolas, Menlo, monospace")
            };
            Grid.SetColumn(indexLabel, 0);
            grid.Children.Add(indexLabel);

            var idInput = new NumericUpDown
            {
                Value        = Math.Clamp(seedId, _minMusicId, _maxMusicId),
                Minimum      = _minMusicId,
                Maximum      = _maxMusicId,
                Increment    = 1,
                FormatString = "N0",
                Width        = 110
            };
            Grid.SetColumn(idInput, 1);
            grid.Children.Add(idInput);

            var pathLabel = new TextBlock
            {
                Text              = string.IsNullOrEmpty(seedF) ? "(no file selected)" : Path.GetFileName(seedF),
                Foreground        = !string.IsNullOrEmpty(seedF) ? Brushes.LightGreen : Brush.Parse("#52525b"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin            = new Thickness(10, 0, 8, 0),
                TextTrimming      = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(pathLabel, 2);
            grid.Children.Add(pathLabel);

            // Declared inside the loop, so each Browse and clear handler below captures its own
            // row rather than the last one built.
            var row = new RowControls
            {
                MusicIdInput = idInput,
                PathLabel    = pathLabel,
                FilePath     = seedF
            };

            var browseBtn = new Button { Content = "Browse", Padding = new Thickness(10, 4) };
            browseBtn.Click += async (_, _) => await BrowseForRowAsync(row);
            Grid.SetColumn(browseBtn, 3);
            grid.Children.Add(browseBtn);

            var clearBtn = new Button
            {
                Content  = "✕",
                Padding  = new Thickness(8, 4),
                Margin   = new Thickness(4, 0, 0, 0)
            };
            ToolTip.SetTip(clearBtn, "Clear this row");
            clearBtn.Click += (_, _) =>
            {
                // Only the file is cleared; the row's music ID is left as it is.
                row.FilePath         = string.Empty;
                row.PathLabel.Text   = "(no file selected)";
                row.PathLabel.Foreground = Brush.Parse("#52525b");
            };
            Grid.SetColumn(clearBtn, 4);
            grid.Children.Add(clearBtn);

            _rows.Add(row);
            _rowsPanel.Children.Add(grid);
        }
    }

    /// <summary>
    /// Asks the window's storage provider for a single audio file, then stores its local path in
    /// the row and shows the file name in green.
    /// </summary>
    private async Task BrowseForRowAsync(RowControls row)
    {
        var options = new FilePickerOpenOptions
        {
            Title = "Select audio file",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Audio Files")
                {
                    Patterns = new[] { "*.wem", "*.wav", "*.mp3", "*.ogg", "*.flac", "*.m4a", "*.aiff", "*.aif" }
                }
            }
        };
        var files = await StorageProvider.OpenFilePickerAsync(options);
        // Cancelling the picker yields no files, which leaves the row's earlier selection
        // untouched.
        if (files.Count == 0) return;

        // LocalPath turns the picker's file URI into a filesystem path. FilePath holds the full
        // path, while the label shows only the name.
        row.FilePath       = files[0].Path.LocalPath;
        row.PathLabel.Text = Path.GetFileName(row.FilePath);
        row.PathLabel.Foreground = Brushes.LightGreen;
    }

    private List<BulkReplaceEntry> CollectEntries()
    {
        // Returns one entry per row in display order, including rows with an empty FilePath; no
        // filtering or duplicate-ID check happens here.
        return _rows.Select(r => new BulkReplaceEntry
        {
            MusicId  = (int)(r.MusicIdInput.Value ?? _firstMusicId),
            FilePath = r.FilePath
        }).ToList();
    }

    /// <summary>Mutable per-row state holding the controls we need to read on submit.</summary>
    private class RowControls
    {
        /// <summary>
        /// All three fields are set by the object initializer in RebuildRows before the row is
        /// stored; null! only silences the nullable warning until then.
        /// </summary>
        public NumericUpDown MusicIdInput = null!;
        public TextBlock     PathLabel    = null!;
        public string        FilePath     = string.Empty;
    }
}
