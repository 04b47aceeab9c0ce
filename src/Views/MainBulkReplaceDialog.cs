/*
 * Builds a resizable dialog with one row per given sound, where each row lets the user pick or
 * clear an audio file, then returns those picks once the dialog closes. The constructor calls
 * BuildRow for every sound, and BuildRow records a RowState in _rows that the row's Browse and
 * Clear handlers update. The footer buttons set _confirmed before closing. ShowAsync opens the
 * dialog and, after it closes, reads _confirmed and _rows to build its result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using SoundFactory.Models;

namespace SoundFactory.Views;

/// <summary>
/// Modal dialog for replacing multiple selected sounds at once. Each row is a button-browse
/// for one sound; rows left unset are skipped on confirm.
/// </summary>
public class MainBulkReplaceDialog : Window
{
    /// <summary>
    /// Holds one entry per row, in the order the rows were built; it is the only link between the
    /// UI and the result that ShowAsync returns.
    /// </summary>
    private readonly List<RowState> _rows = new();
    /// <summary>
    /// Stays false unless Replace All was clicked, so closing the window through its frame counts
    /// as a cancel.
    /// </summary>
    private bool _confirmed;

    public MainBulkReplaceDialog(IList<SoundEntry> sounds)
    {
        Title = $"Bulk Replace — {sounds.Count} Sound(s)";
        Width = 720;
        Height = 540;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Avalonia.Media.Brush.Parse("#0a0a0d");
        CanResize = true;
        MinWidth = 600;
        MinHeight = 400;

        // Three rows: the header sized to its content, the row list taking the remaining height,
        // and the buttons sized to their content.
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Margin = new Thickness(16)
        };

        // Header
        var header = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 12) };
        header.Children.Add(new TextBlock
        {
            Text = $"Bulk Replace {sounds.Count} Sound(s)",
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            Foreground = Avalonia.Media.Brush.Parse("#e4e4e7")
        });
        header.Children.Add(new TextBlock
        {
            Text = "Browse to assign an audio file for each sound. Rows left blank are skipped. " +
                   "Files are converted to match each target PCK's codec automatically.",
            FontSize = 12,
            Foreground = Avalonia.Media.Brush.Parse("#a1a1aa"),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        // Scrollable list of rows
        var list = new StackPanel { Spacing = 6 };
        // An empty list builds no rows; confirming then returns an empty map rather than null.
        foreach (var sound in sounds)
            list.Children.Add(BuildRow(sound));

        // Horizontal scrolling is disabled so the star columns in each row share the visible
        // width, and long text is trimmed instead.
        var scroll = new ScrollViewer
        {
            Content = list,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);

        // Cancel / Replace All
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 12, 0, 0)
        };
        var cancelBtn = new Button { Content = "Cancel", Padding = new Thickness(16, 8) };
        cancelBtn.Click += (_, _) => { _confirmed = false; Close(); };
        var replaceBtn = new Button
        {
            Content = "Replace All",
            Padding = new Thickness(16, 8),
            Background = Avalonia.Media.Brush.Parse("#22c55e"),
            Foreground = Avalonia.Media.Brushes.White,
            FontWeight = FontWeight.SemiBold
        };
        replaceBtn.Click += (_, _) => { _confirmed = true; Close(); };
        buttons.Children.Add(cancelBtn);
        buttons.Children.Add(replaceBtn);
        Grid.SetRow(buttons, 2);
        root.Children.Add(buttons);

        Content = root;
    }

    private Control BuildRow(SoundEntry sound)
    {
        // The name and path columns split the free width 2.5 to 3; the two buttons take only their
        // own size.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2.5*,3*,Auto,Auto"),
            Margin = new Thickness(0, 0, 0, 0)
        };

        // Column 0: name + file id
        var namePanel = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
        var nameText = new TextBlock
        {
            Text = string.IsNullOrEmpty(sound.Name) ? $"FileID {sound.FileId}" : sound.Name,
            FontSize = 13,
            Foreground = Avalonia.Media.Brush.Parse("#e4e4e7"),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // The tooltip carries the full name because the visible text may be trimmed. It is set
        // from the raw name, so an unnamed sound gets the empty name rather than the FileID
        // fallback.
        ToolTip.SetTip(nameText, sound.Name);
        namePanel.Children.Add(nameText);
        namePanel.Children.Add(new TextBlock
        {
            Text = $"FileID {sound.FileId}",
            FontSize = 10,
            Foreground = Avalonia.Media.Brush.Parse("#71717a")
        });
        Grid.SetColumn(namePanel, 0);
        grid.Children.Add(namePanel);

        // Column 1: chosen file path label
        var pathLabel = new TextBlock
        {
            Text = "(no file selected)",
            FontSize = 11,
            Foreground = Avalonia.Media.Brush.Parse("#52525b"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(4, 0, 8, 0)
        };
        Grid.SetColumn(pathLabel, 1);
        grid.Children.Add(pathLabel);

        // Column 2: Browse
        var browseBtn = new Button { Content = "Browse…", Padding = new Thickness(10, 4) };
        // The RowState is created before the handlers so both closures share it. FilePath starts
        // empty, which ShowAsync treats as a skipped row.
        var row = new RowState(sound, pathLabel);
        _rows.Add(row);
        browseBtn.Click += async (_, _) =>
        {
            var top = TopLevel.GetTopLevel(this);
            // Without a top-level window no picker can be opened, so the click does nothing.
            if (top == null) return;
            var picker = top.StorageProvider;
            var files = await picker.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Select audio for " + sound.Name,
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Audio Files") { Patterns = new[] { "*.wem", "*.wav", "*.mp3", "*.ogg", "*.flac" } },
                    new FilePickerFileType("All Files") { Patterns = new[] { "*.*" } }
                }
            });
            // An empty result means the picker was dismissed, and any file chosen earlier is kept.
            if (files.Count == 0) return;
            // LocalPath turns the picked file's URI into a file system path. Only the file name is
            // shown, in green to mark the row as set.
            row.FilePath = files[0].Path.LocalPath;
            pathLabel.Text = Path.GetFileName(row.FilePath);
            pathLabel.Foreground = Avalonia.Media.Brush.Parse("#22c55e");
        };
        Grid.SetColumn(browseBtn, 2);
        grid.Children.Add(browseBtn);

        // Column 3: Clear
        var clearBtn = new Button { Content = "✕", Padding = new Thickness(8, 4), Margin = new Thickness(4, 0, 0, 0) };
        ToolTip.SetTip(clearBtn, "Clear this row");
        clearBtn.Click += (_, _) =>
        {
            // Resetting to an empty string makes ShowAsync leave this row out.
            row.FilePath = "";
            pathLabel.Text = "(no file selected)";
            pathLabel.Foreground = Avalonia.Media.Brush.Parse("#52525b");
        };
        Grid.SetColumn(clearBtn, 3);
        grid.Children.Add(clearBtn);

        return grid;
    }

    /// <summary>
    /// Runs the dialog and returns a map of (sound → file path) for every row that has a file
    /// selected, or null on cancel. Rows without a file are omitted.
    /// </summary>
    public async Task<Dictionary<SoundEntry, string>?> ShowAsync(Window owner)
    {
        // ShowDialog completes only when the window closes, so _confirmed and every row's FilePath
        // are final here.
        await ShowDialog(owner);
        if (!_confirmed) return null;

        var map = new Dictionary<SoundEntry, string>();
        foreach (var row in _rows)
        {
            // Existence is checked at confirm time, so a file deleted after it was picked is
            // dropped silently. If two rows hold equal SoundEntry keys, the later row's path
            // replaces the earlier one.
            if (!string.IsNullOrEmpty(row.FilePath) && File.Exists(row.FilePath))
                map[row.Sound] = row.FilePath;
        }
        return map;
    }

    /// <summary>
    /// Mutable per-row state, written by the Browse and Clear handlers and read by ShowAsync.
    /// </summary>
    private sealed class RowState
    {
        public SoundEntry Sound { get; }
        public TextBlock PathLabel { get; }
        public string FilePath { get; set; } = "";
        public RowState(SoundEntry sound, TextBlock label)
        {
            Sound = sound;
            PathLabel = label;
        }
    }
}
