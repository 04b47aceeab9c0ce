/*
 * Shows a modal form for the settings of a new custom music PCK: slot count, starting music ID,
 * FileID scheme and placeholder codec. The constructor builds the whole layout, and only the four
 * input controls are kept as fields, read once when Create is clicked. Create closes the window
 * with a CreatePckResult built from those controls. Cancel closes it with null, leaving the PCK
 * creation itself to whoever opened the dialog.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SoundFactory.Services;

namespace SoundFactory.Views;

public class CreatePckDialog : Window
{
    private readonly NumericUpDown _slotCountInput;
    private readonly NumericUpDown _startIdInput;
    private readonly ComboBox _schemeCombo;
    private readonly ComboBox _codecCombo;

    public CreatePckDialog()
    {
        // Used both as the initial control values and as fallbacks when a NumericUpDown is empty
        // at the moment Create is clicked.
        const int defaultSlots = 1500;
        const int defaultStartId = 3000;

        Title = "Create New Custom_Music.pck";
        Width = 420;
        Height = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.Black;

        var panel = new StackPanel { Margin = new Thickness(20), Spacing = 14 };

        panel.Children.Add(new TextBlock
        {
            Text = "Create New Custom Music PCK",
            FontSize = 16,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White
        });

        // Slot count
        var slotPanel = new StackPanel { Spacing = 4 };
        slotPanel.Children.Add(new TextBlock { Text = "Number of Slots:", Foreground = Brushes.Gray });
        // Steps by 100 per click, and the N0 format shows thousands separators, e.g. 1,500; the
        // 10,000,000 maximum fits in an int.
        _slotCountInput = new NumericUpDown
        {
            Value = defaultSlots, Minimum = 1, Maximum = 10_000_000, Increment = 100, FormatString = "N0"
        };
        slotPanel.Children.Add(_slotCountInput);
        panel.Children.Add(slotPanel);

        // Starting music ID
        var idPanel = new StackPanel { Spacing = 4 };
        idPanel.Children.Add(new TextBlock { Text = "Starting Music ID:", Foreground = Brushes.Gray });
        // The 500,000,000 maximum also stays within int range, so the decimal-to-int cast on
        // Create cannot overflow.
        _startIdInput = new NumericUpDown
        {
            Value = defaultStartId, Minimum = 0, Maximum = 500_000_000, Increment = 1000, FormatString = "N0"
        };
        idPanel.Children.Add(_startIdInput);
        panel.Children.Add(idPanel);

        // FileID scheme (Legacy sequential vs FNV hash)
        var schemePanel = new StackPanel { Spacing = 4 };
        schemePanel.Children.Add(new TextBlock { Text = "FileID Format:", Foreground = Brushes.Gray });
        // Item order matters: Create maps index 1 to FnvHash and any other index to
        // LegacySequential.
        _schemeCombo = new ComboBox
        {
            ItemsSource = new[] { "Legacy Sequential (recommended)", "FNV Hash (advanced)" },
            SelectedIndex = 0
        };
        schemePanel.Children.Add(_schemeCombo);
        schemePanel.Children.Add(new TextBlock
        {
            Text = "Legacy: sequential IDs, always reversible, no sidecar needed.\n" +
                   "FNV Hash: Wwise-native hashed IDs, requires metadata sidecar.",
            Foreground = Brush.Parse("#52525b"),
            FontSize = 10,
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(schemePanel);

        // Placeholder codec
        var codecPanel = new StackPanel { Spacing = 4 };
        codecPanel.Children.Add(new TextBlock { Text = "Audio Codec:", Foreground = Brushes.Gray });
        // Index 1 maps to Opus; any other index, including no selection (-1), maps to Vorbis.
        _codecCombo = new ComboBox
        {
            ItemsSource = new[] { "Vorbis (universal — 2K22 to 2K26)", "Opus (2K26 native)" },
            SelectedIndex = 0
        };
        codecPanel.Children.Add(_codecCombo);
        codecPanel.Children.Add(new TextBlock
        {
            Text = "Vorbis: works in every supported game; safe default.\n" +
                   "Opus: matches 2K26 vanilla — avoids codec-mismatch warnings on import.",
            Foreground = Brush.Parse("#52525b"),
            FontSize = 10,
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(codecPanel);

        // Buttons
        var buttonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 12, 0, 0)
        };

        var cancelButton = new Button { Content = "Cancel", Padding = new Thickness(16, 8) };
        cancelButton.Click += (_, _) => { Close(null); };
        buttonPanel.Children.Add(cancelButton);

        var createButton = new Button
        {
            Content = "Create", Padding = new Thickness(16, 8), Background = Brushes.Green
        };
        createButton.Click += (_, _) =>
        {
            // Values are read here at click time and cast from nullable decimal to int, with the
            // defaults used for empty boxes.
            var result = new CreatePckResult
            {
                SlotCount = (int)(_slotCountInput.Value ?? defaultSlots),
                StartMusicId = (int)(_startIdInput.Value ?? defaultStartId),
                Scheme = _schemeCombo.SelectedIndex == 1
                    ? CustomMusicPckService.FileIdScheme.FnvHash
                    : CustomMusicPckService.FileIdScheme.LegacySequential,
                PlaceholderCodec = _codecCombo.SelectedIndex == 1
                    ? CustomMusicPckService.PlaceholderCodec.Opus
                    : CustomMusicPckService.PlaceholderCodec.Vorbis
            };
            Close(result);
        };
        buttonPanel.Children.Add(createButton);

        panel.Children.Add(buttonPanel);
        Content = panel;
    }
}

/// <summary>
/// Plain data returned by CreatePckDialog. If it is built elsewhere, SlotCount and StartMusicId
/// default to 0, while Scheme and PlaceholderCodec default to LegacySequential and Vorbis, the
/// dialog's first combo items.
/// </summary>
public class CreatePckResult
{
    public int SlotCount { get; set; }
    public int StartMusicId { get; set; }
    public CustomMusicPckService.FileIdScheme Scheme { get; set; } =
        CustomMusicPckService.FileIdScheme.LegacySequential;
    public CustomMusicPckService.PlaceholderCodec PlaceholderCodec {
        get; set;
    } = CustomMusicPckService.PlaceholderCodec.Vorbis;
}
