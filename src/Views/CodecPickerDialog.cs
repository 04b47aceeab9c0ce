using System.Threading.Tasks;
using Avalonia.Controls;
using SoundFactory.Services;

namespace SoundFactory.Views;

/// <summary>
/// Modal dialog presented per-file during Import Replacements. Lets the
/// user pick a conversion codec + target sample rate for one replacement.
/// </summary>
public partial class CodecPickerDialog : Window
{
    /// <summary>
    /// Selected settings, or null if the user cancelled. Set by the
    /// Convert & Inject button; read after ShowDialog.
    /// </summary>
    public WwiseConversionSettings? Result { get; private set; }

    public CodecPickerDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Static helper that materializes the dialog scoped to a specific
    /// parent window and returns the user's pick. Pre-selects the
    /// matching ComboBox item if suggestedPreset has one.
    /// </summary>
    public static async Task<WwiseConversionSettings?> ShowAsync(
        Window? owner,
        string fileName,
        WwiseConversionPreset suggestedPreset = WwiseConversionPreset.VorbisQualityHigh,
        int targetSampleRate = 0,
        long targetSlotSize = 0,
        bool isLegacyBigEndian = false,
        string? detectedCodec = null)
    {
        var dialog = new CodecPickerDialog();
        var fileNameText = dialog.FindControl<TextBlock>("FileNameText");
        if (fileNameText != null) fileNameText.Text = fileName;

        // Slot-size hint banner
        if (targetSlotSize > 0)
        {
            var slotBanner = dialog.FindControl<Border>("SlotInfoBorder");
            var slotText = dialog.FindControl<TextBlock>("SlotInfoText");
            if (slotBanner != null && slotText != null)
            {
                // Switches to MB at 1024 KB or more. For example, 3,145,728 bytes gives 3072 KB,
                // shown as "3.0 MB", and 512,000 bytes gives 500 KB, shown as "500 KB".
                double kb = targetSlotSize / 1024.0;
                string pretty = kb >= 1024.0 ? $"{kb / 1024.0:F1} MB" : $"{kb:F0} KB";
                slotText.Text = isLegacyBigEndian
                    ? $"Target slot: {pretty}. Legacy 360/PS3 PCK — audio larger than the slot " +
                      $"will be appended to the file (original slot becomes dead space). " +
                      $"Keeping your encoded audio at or under the slot size is cleaner."
                    : $"Target slot: {pretty}. Encoded audio over this size triggers a full PCK rebuild.";
                slotBanner.IsVisible = true;
            }
        }

        // Wire up the codec-mismatch warning banner. Subscribes to the
        // CodecCombo's SelectionChanged event so as the user picks
        // different codec options the banner updates live.
        if (!string.IsNullOrEmpty(detectedCodec))
        {
            var warnBorder = dialog.FindControl<Border>("WarningBorder");
            var warnText = dialog.FindControl<TextBlock>("WarningText");
            var codecCombo = dialog.FindControl<ComboBox>("CodecCombo");
            if (warnBorder != null && warnText != null && codecCombo != null)
            {
                // Subscribed before the pre-selection below, so a suggested item other than the
                // one already selected raises SelectionChanged and the banner shows its state
                // straight away.
                codecCombo.SelectionChanged += (_, _) =>
                {
                    if (codecCombo.SelectedItem is not ComboBoxItem item ||
                        item.Tag is not string tagStr)
                        return;
                    // An unparsable tag falls back to the enum's default value instead of
                    // throwing.
                    var pickedPreset = System.Enum.TryParse<WwiseConversionPreset>(tagStr, out var p)
                        ? p : default;
                    string pickedFamily = FamilyOfPreset(pickedPreset);
                    // Non-null here because the handler is only attached when detectedCodec is
                    // non-empty.
                    string detectedFamily = NormalizeFamily(detectedCodec!);

                    // Picking ADPCM for an XMA target is not flagged as a
                    // codec mismatch.
                    bool isCosmeticMismatch =
                        string.Equals(detectedFamily, "XMA", System.StringComparison.OrdinalIgnoreCase)
                        && string.Equals(pickedFamily, "ADPCM", System.StringComparison.OrdinalIgnoreCase);

                    // On legacy 360/PS3 targets, Vorbis and ADPCM only work
                    // with an older Wwise install. Surface a warning so the
                    // user knows what they're asking for, without blocking.
                    bool targetIsLegacyTarget = isLegacyBigEndian
                        && (string.Equals(pickedFamily, "Vorbis", System.StringComparison.OrdinalIgnoreCase)
                            || string.Equals(pickedFamily, "ADPCM", System.StringComparison.OrdinalIgnoreCase));

                    // The legacy notice wins over the mismatch check, so a Vorbis or ADPCM pick on
                    // a legacy target shows it even when the families differ.
                    if (targetIsLegacyTarget)
                    {
                        warnText.Text =
                            $"ℹ Legacy 360/PS3 target — {pickedFamily} only works if an older " +
                            $"Wwise install (2015 or earlier) is detected. SoundFactory will " +
                            $"auto-route to it. If only modern Wwise is installed, use PCM " +
                            $"instead (larger files, but decoded natively by the game runtime).";
                        warnBorder.IsVisible = true;
                    }
                    else if (!string.Equals(pickedFamily, detectedFamily, System.StringComparison.OrdinalIgnoreCase) && !isCosmeticMismatch)
                    {
                        warnText.Text =
                            $"Target PCK uses {detectedCodec}. {pickedPreset} may not play in-game — " +
                            $"games typically only decode the codec the PCK was originally built with.";
                        warnBorder.IsVisible = true;
                    }
                    else
                    {
                        // The banner keeps its last state between selections, so a matching pick
                        // must hide it explicitly.
                        warnBorder.IsVisible = false;
                    }
                };
            }
        }

        // Pre-select the codec dropdown item matching the suggested preset.
        var comboBox = dialog.FindControl<ComboBox>("CodecCombo");
        if (comboBox != null)
        {
            string suggestedTag = suggestedPreset.ToString();
            // With no matching tag, the XAML default SelectedIndex="0" stays selected.
            for (int i = 0; i < comboBox.ItemCount; i++)
            {
                if (comboBox.Items[i] is ComboBoxItem item &&
                    item.Tag is string tag &&
                    tag == suggestedTag)
                {
                    comboBox.SelectedIndex = i;
                    break;
                }
            }
        }

        // A rate of zero or less leaves the first item, "Match target slot" (tag "0"), selected.
        if (targetSampleRate > 0)
        {
            var sampleCombo = dialog.FindControl<ComboBox>("SampleRateCombo");
            if (sampleCombo != null)
            {
                string tag = targetSampleRate.ToString();
                for (int i = 0; i < sampleCombo.ItemCount; i++)
                {
                    if (sampleCombo.Items[i] is ComboBoxItem item &&
                        item.Tag is string t &&
                        t == tag)
                    {
                        sampleCombo.SelectedIndex = i;
                        break;
                    }
                }
            }
        }

        await dialog.ShowDialog(owner!);
        // Only Ok_Click assigns a value, so closing the window any other way returns null.
        return dialog.Result;
    }

    /// <summary>Maps a preset to its codec family for compatibility
    /// checks. Vorbis preset → "Vorbis", Opus → "Opus", ADPCM/PCM passthrough.</summary>
    private static string FamilyOfPreset(WwiseConversionPreset p) => p switch
    {
        WwiseConversionPreset.VorbisQualityHigh
            or WwiseConversionPreset.VorbisQualityMedium
            or WwiseConversionPreset.VorbisQualityLow    => "Vorbis",
        WwiseConversionPreset.OpusHigh
            or WwiseConversionPreset.OpusMedium
            or WwiseConversionPreset.OpusLow             => "Opus",
        WwiseConversionPreset.ADPCM                       => "ADPCM",
        WwiseConversionPreset.PCM                         => "PCM",
        _                                                 => "Vorbis",
    };

    /// <summary>Normalizes a codec display name (e.g. "Vorbis (Q5)" or
    /// "Opus Q8") to a family string for cross-codec comparison.</summary>
    private static string NormalizeFamily(string codec)
    {
        if (string.IsNullOrEmpty(codec)) return "";
        string up = codec.ToUpperInvariant();
        // Order matters: "ADPCM" contains "PCM", so ADPCM must be tested before PCM. Unknown names
        // come back unchanged and so never equal a picked family, which shows the mismatch
        // warning.
        if (up.Contains("OPUS")) return "Opus";
        if (up.Contains("VORBIS")) return "Vorbis";
        if (up.Contains("XMA")) return "XMA";
        if (up.Contains("ADPCM")) return "ADPCM";
        if (up.Contains("PCM")) return "PCM";
        return codec;
    }

    private void Ok_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Fields whose combo tag is missing or unparsable keep the settings object's own defaults.
        var settings = new WwiseConversionSettings();

        // Parse codec selection out of the ComboBoxItem's Tag string.
        var codecCombo = this.FindControl<ComboBox>("CodecCombo");
        if (codecCombo?.SelectedItem is ComboBoxItem codecItem &&
            codecItem.Tag is string codecTag)
        {
            settings.Preset = System.Enum.TryParse<WwiseConversionPreset>(codecTag, out var preset)
                ? preset : default;
        }

        var sampleCombo = this.FindControl<ComboBox>("SampleRateCombo");
        if (sampleCombo?.SelectedItem is ComboBoxItem sampleItem &&
            sampleItem.Tag is string sampleTag &&
            int.TryParse(sampleTag, out int sampleRate))
        {
            // The "Match target slot" item passes through as 0.
            settings.SampleRate = sampleRate;
        }

        Result = settings;
        Close();
    }

    private void Cancel_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Result = null;
        Close();
    }
}
