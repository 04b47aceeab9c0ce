/*
 * Builds a batch of JSON entries for consecutive music ids and puts the text on the clipboard, and
 * handles property changes for the view model. Picking a slot fills the music-id calculator and
 * both name fields, with _isPopulatingJsfb set while the names are assigned. Those assignments
 * raise the name-change handlers, and each of them schedules a debounced save. Turning auto sync
 * on refreshes the status and, when a music pck path is known, schedules a debounced sync.
 */
namespace SoundFactory.Views;

using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoundFactory.Services;

/// <summary>
/// Batch entry command and observable properties for CustomMusicWindowViewModel.
/// </summary>
public partial class CustomMusicWindowViewModel : ObservableObject, IDisposable
{
    // =========================================================================
    // Command Implementations
    // =========================================================================

    [RelayCommand]
    private async Task CopyBatchEntriesAsync()
    {
        if (!int.TryParse(BatchStartId, out var startId) || !int.TryParse(BatchCount, out var count))
        {
            StatusText = "Invalid batch parameters";
            return;
        }

        // Zero or negative counts are rejected, and the upper cap limits how much text is built.
        if (count <= 0 || count > 10000)
        {
            StatusText = "Count must be between 1 and 10000";
            return;
        }

        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < count; i++)
        {
            var musicId = startId + i;
            // The separator goes before every entry except the first, so the result is a
            // comma-joined list with no surrounding brackets.
            if (i > 0)
                sb.AppendLine(",");
            // Doubled braces in the interpolated string produce literal braces in the JSON text.
            sb.Append($"    {{\n" +
                      $"      \"index_id\": {musicId},\n" +
                      $"      \"superstar_name\": \"Custom Music {musicId}\",\n" +
                      $"      \"track_name\": \"Track {musicId}\",\n" +
                      $"      \"type\": 4,\n" +
                      $"      \"music_cue\": 0.0,\n" +
                      $"      \"extras\": {{\n" +
                      $"        \"unk_2\": 1\n" +
                      $"      }},\n" +
                      $"      \"force_unlock\": 1\n" +
                      $"    }}");
        }

        try
        {
            // If the window has no top level or no clipboard, nothing is copied and the status
            // text stays unchanged.
            var clipboard = TopLevel.GetTopLevel(Window)?.Clipboard;
            if (clipboard != null)
            {
                await clipboard.SetTextAsync(sb.ToString());
                // The last id is startId + count - 1, so start 500 and count 3 reports 500 - 502.
                StatusText = $"Copied {count} JSFB entries (MusicID {startId} - {startId + count - 1}) to clipboard";
            }
        }
        catch (Exception ex)
        {
            StatusText = $"Failed to copy: {ex.Message}";
        }
    }

    /// <summary>
    /// Backslashes are escaped first so the backslashes added by later replacements are not
    /// doubled, e.g. a"b becomes a\"b.
    /// </summary>
    private static string EscapeJson(string s) =>
        s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r");


    // =========================================================================
    // Property Change Handlers
    // =========================================================================

    partial void OnAutoSyncEnabledChanged(bool value)
    {
        UpdateMusicPckStatus();
        // Sync is scheduled only when the feature is being enabled and a path is set.
        if (value && !string.IsNullOrEmpty(_musicPckPath))
        {
            DebouncedAutoSync();
        }
    }

    partial void OnSelectedSlotChanged(MusicSlotEntry? value)
    {
        if (value != null)
        {
            CalcMusicId = value.MusicId.ToString();
            // The flag is set before the name assignments, which raise the name-change handlers,
            // and the finally block clears it even if a setter throws.
            _isPopulatingJsfb = true;
            try
            {
                // Null names become empty strings.
                JsfbSuperstarName = value.SuperstarName ?? "";
                JsfbTrackName = value.TrackName ?? "";
            }
            finally
            {
                _isPopulatingJsfb = false;
            }
        }
    }

    partial void OnCalcMusicIdChanged(string value)
    {
        if (int.TryParse(value, out var id))
        {
            // The offsets turn a music id into its file and sound ids, e.g. 1000 gives
            // 1,079,998,000, 1,077,998,000 and 1,078,998,000, matching the defaults. The sums are
            // computed in long, so no int overflow. Text that does not parse leaves the
            // previous ids shown.
            long fileId = id + (long)CustomMusicPckService.MAGIC_OFFSET;
            long sound1 = id + MusicBankExtenderService.Sound1Base;
            long sound2 = id + MusicBankExtenderService.Sound2Base;
            // "N0" adds group separators, which follow the current culture.
            CalcFileId = fileId.ToString("N0");
            CalcSound1Id = sound1.ToString("N0");
            CalcSound2Id = sound2.ToString("N0");
        }
    }

    /// <summary>
    /// Both name handlers go to the same debounced save.
    /// </summary>
    partial void OnJsfbSuperstarNameChanged(string value)
    {
        DebouncedJsfbSave();
    }

    partial void OnJsfbTrackNameChanged(string value)
    {
        DebouncedJsfbSave();
    }
}
