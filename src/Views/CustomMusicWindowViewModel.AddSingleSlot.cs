/*
 * Adds one new music slot to the loaded custom PCK, working from a user-picked audio file. The
 * command picks a file and proposes a free Music ID that avoids IDs in this PCK, in the game bank
 * map and in the music list. It then builds a modal dialog in code, with conflict checks that
 * re-run as the ID or the override box changes. On confirm, the audio is turned into WEM (or WAV
 * as a fallback) and written through the PCK service on a worker thread. It then records a backup,
 * prefills the JSFB name fields and reloads the PCK. It reads `_currentPck`, `_fileIdToIndex` and
 * `_musicList`, and reports progress through `StatusText`.
 */
namespace SoundFactory.Views;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoundFactory.Services;

public partial class CustomMusicWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The toolkit generates a command for this method, named without the Async suffix, that the
    /// view binds to.
    /// </summary>
    [RelayCommand]
    private async Task AddSingleSlotAsync()
    {
        // With no PCK loaded there is nothing to add to, and every later step dereferences
        // `_currentPck`.
        if (_currentPck == null) return;

        var options = new FilePickerOpenOptions
        {
            Title = "Select Audio File for New Slot",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Audio Files") { Patterns = new[] { "*.wem", "*.wav", "*.mp3" } },
                new FilePickerFileType("WEM Files") { Patterns = new[] { "*.wem" } },
                new FilePickerFileType("All Files") { Patterns = new[] { "*" } },
            }
        };

        // A cancelled picker returns an empty list, which ends the command with no changes.
        var results = await Window.StorageProvider.OpenFilePickerAsync(options);
        if (results.Count == 0) return;

        var audioPath = results[0].Path.LocalPath;
        // The whole file is loaded on a worker thread, so its size can be shown in the dialog and
        // a .wem file can be injected byte for byte.
        var audioBytes = await Task.Run(() => File.ReadAllBytes(audioPath));
        var audioFileName = Path.GetFileName(audioPath);
        // Lowercased so the later ".wem" and ".wav" checks match files such as "SONG.WAV".
        var audioExt = Path.GetExtension(audioPath).ToLowerInvariant();

        // Next free Music ID after the highest one in use
        int nextMusicId = CustomMusicPckService.MUSIC_ID_OFFSET;
        if (_currentPck.Entries.Count > 0)
        {
            // Negative Music IDs are skipped; if every entry is negative, DefaultIfEmpty makes the
            // result 2999 + 1 = 3000. Example: entries with IDs 3000, 3004 and -1 give 3005.
            nextMusicId = _currentPck.Entries.Where(e => e.MusicId >= 0).Select(e => e.MusicId).DefaultIfEmpty(2999).Max() + 1;
        }
        // Also avoid binary MusicList IDs (don't reclaim vanilla song IDs)
        var allBinMusicIds = new HashSet<int>();
        // The IDs from the music list, the bank map values and this PCK are pooled. The following
        // loop steps past any taken ID, stopping at 500,000,000, the same ceiling as the ID box.
        foreach (var kvp in _musicList.GetAll()) allBinMusicIds.Add(kvp.Key);
        foreach (var v in _fileIdToIndex.Values) allBinMusicIds.Add(v);
        foreach (var e in _currentPck.Entries.Where(x => x.MusicId >= 0)) allBinMusicIds.Add(e.MusicId);
        while (allBinMusicIds.Contains(nextMusicId) && nextMusicId < 500_000_000) nextMusicId++;

        // Detect scheme and compute IDs
        var pckScheme = CustomMusicPckService.DetectScheme(_currentPck);
        // The FileID depends on the scheme detected for this PCK; the legacy scheme also needs the
        // PCK's stored offset.
        uint computedFileId = CustomMusicPckService.ComputeFileIdForScheme(nextMusicId, pckScheme, _currentPck.LegacyOffset);
        // Display text only, showing which formula produced the FileID; it plays no part in the
        // calculation.
        var hashSource = pckScheme == CustomMusicPckService.FileIdScheme.LegacyOffset
            ? $"MusicID + {_currentPck.LegacyOffset:N0}"
            : $"FNV1(MUS_ID_{nextMusicId})";
        var eventName = $"Play_MUS_ID_{nextMusicId}";

        // Build dialog
        var dialog = new Window
        {
            Title = "Add Music Slot",
            Width = 520,
            Height = 680,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Background = Brush.Parse("#18181b"),
            Foreground = Brush.Parse("#e4e4e7"),
        };

        // NumericUpDown holds a nullable decimal, so readers below cast it to int and supply a
        // fallback for null.
        var musicIdBox = new NumericUpDown
        {
            Value = nextMusicId,
            Minimum = 0,
            Maximum = 500_000_000,
            Increment = 1,
            FormatString = "0",
            Width = 140,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Brush.Parse("#27272a"),
            Foreground = Brush.Parse("#e4e4e7"),
            BorderBrush = Brush.Parse("#3f3f46"),
        };

        // Shown as eight hex digits followed by the decimal value.
        var fileIdLabel = new TextBlock
        {
            Text = $"0x{computedFileId:X8}  ({computedFileId})",
            Foreground = Brush.Parse("#a1a1aa"),
            FontFamily = new FontFamily("Consolas, monospace"),
        };
        var hashSourceLabel = new TextBlock
        {
            Text = hashSource,
            Foreground = Brush.Parse("#a1a1aa"),
            FontFamily = new FontFamily("Consolas, monospace"),
        };
        var eventLabel = new TextBlock
        {
            Text = eventName,
            Foreground = Brush.Parse("#4ade80"),
            FontFamily = new FontFamily("Consolas, monospace"),
        };
        var eventLoopLabel = new TextBlock
        {
            Text = $"{eventName}_LOOP",
            Foreground = Brush.Parse("#4ade80"),
            FontFamily = new FontFamily("Consolas, monospace"),
        };

        // Set only by the confirm button, so closing the dialog any other way leaves it false and
        // the command stops after ShowDialog.
        var confirmed = false;
        var confirmBtn = new Button
        {
            Content = "Add Slot",
            Background = Brush.Parse("#16a34a"),
            Foreground = Brush.Parse("#ffffff"),
            Padding = new Thickness(24, 8),
            FontWeight = FontWeight.Bold,
            CornerRadius = new CornerRadius(6),
        };
        // `dialog` is a local captured by the lambda; the handler runs after assignment, hence the
        // null-forgiving operator.
        confirmBtn.Click += (_, _) => { confirmed = true; dialog!.Close(); };

        var statusBorder = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8),
            Margin = new Thickness(0, 8, 0, 0),
            Background = Brush.Parse("#052e16"),
            BorderThickness = new Thickness(1),
            BorderBrush = Brush.Parse("#22c55e"),
        };
        // Start in the "available" look; UpdateAddSlotStatus repaints these three parts on each
        // change.
        var statusIcon = new TextBlock { Text = "✓", FontSize = 16, Foreground = Brush.Parse("#22c55e"), VerticalAlignment = VerticalAlignment.Center };
        var statusText = new TextBlock { Text = "Available — no conflicts", Foreground = Brush.Parse("#22c55e"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        var statusDetails = new TextBlock { Text = "", Foreground = Brush.Parse("#a1a1aa"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0), IsVisible = false };
        statusBorder.Child = new StackPanel { Spacing = 4, Children = { new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { statusIcon, statusText } }, statusDetails } };

        // Pre-compute conflict reference sets
        var pckFileIds = new HashSet<uint>(_currentPck.Entries.Select(e => e.FileId));
        // Negative Music IDs are left out here too, matching how the proposal was chosen.
        var pckMusicIds = new HashSet<int>(_currentPck.Entries.Where(e => e.MusicId >= 0).Select(e => e.MusicId));
        // The bank map's keys are FileIDs and its values are Music IDs, so one map feeds both
        // sets.
        var bnkFileIds = new HashSet<uint>(_fileIdToIndex.Keys);
        var bnkMusicIds = new HashSet<int>(_fileIdToIndex.Values);
        var otherPckMusicIds = new HashSet<int>();
        // Other PCKs in the same folder are checked for Music ID clashes only; their FileIDs are
        // not collected.
        var pckVortexDir = Path.GetDirectoryName(_currentPck.FilePath);
        if (!string.IsNullOrEmpty(pckVortexDir))
        {
            foreach (var otherPckPath in MusicBankExtenderService.DiscoverMusicPcks(pckVortexDir))
            {
                // Case-insensitive comparison keeps the open PCK out of its own "other PCK" set.
                if (!string.Equals(otherPckPath, _currentPck.FilePath, StringComparison.OrdinalIgnoreCase))
                {
                    var otherPck = _pckService.ParsePck(otherPckPath);
                    // A PCK that fails to parse is skipped rather than stopping the dialog.
                    if (otherPck != null)
                    {
                        foreach (var e in otherPck.Entries.Where(e => e.MusicId >= 0))
                            otherPckMusicIds.Add(e.MusicId);
                    }
                }
            }
        }

        var forceOverride = new CheckBox { Content = "Force override (ignore conflicts)", Foreground = Brush.Parse("#a1a1aa"), FontSize = 11, IsChecked = false, Margin = new Thickness(0, 4, 0, 0) };

        // Recomputes the FileID for the candidate ID and checks it against five sets, collecting
        // one message per hit. Example: an ID already in this PCK and also a game song gives "2
        // conflict(s)" with both lines listed. The confirm button is enabled when there are no
        // hits or Force override is checked.
        void UpdateAddSlotStatus(int mid)
        {
            var fid = CustomMusicPckService.ComputeFileIdForScheme(mid, pckScheme, _currentPck.LegacyOffset);
            var conflicts = new List<string>();
            if (pckMusicIds.Contains(mid)) conflicts.Add($"Music ID {mid} is already in this PCK");
            if (pckFileIds.Contains(fid)) conflicts.Add($"FileID 0x{fid:X8} is already in this PCK");
            if (bnkMusicIds.Contains(mid)) conflicts.Add($"Music ID {mid} is a game song in music.pck");
            if (bnkFileIds.Contains(fid)) conflicts.Add($"FileID 0x{fid:X8} is a game file in music.pck");
            if (otherPckMusicIds.Contains(mid)) conflicts.Add($"Music ID {mid} is used by another PCK in this folder");
            bool ok = conflicts.Count == 0;
            var color = Brush.Parse(ok ? "#22c55e" : "#ef4444");
            statusBorder.Background = Brush.Parse(ok ? "#052e16" : "#450a0a");
            statusBorder.BorderBrush = color;
            statusIcon.Text = ok ? "✓" : "⚠";
            statusIcon.Foreground = statusText.Foreground = color;
            statusText.Text = ok ? "Available — no conflicts" : $"{conflicts.Count} conflict(s)";
            statusDetails.Text = string.Join("\n", conflicts);
            statusDetails.IsVisible = !ok;
            confirmBtn.IsEnabled = ok || forceOverride.IsChecked == true;
        }
        // Runs once up front so the panel and button match the proposed ID before the user edits
        // anything.
        UpdateAddSlotStatus(nextMusicId);
        // A cleared box reads as null and is checked as ID 0.
        musicIdBox.ValueChanged += (_, _) => { var mid = (int)(musicIdBox.Value ?? 0); UpdateAddSlotStatus(mid); };
        // Re-run on the checkbox so ticking it enables confirm without changing the ID.
        forceOverride.IsCheckedChanged += (_, _) => { var mid = (int)(musicIdBox.Value ?? 0); UpdateAddSlotStatus(mid); };

        // Cancel button
        var cancelBtn = new Button
        {
            Content = "Cancel",
            Background = Brush.Parse("#3f3f46"),
            Foreground = Brush.Parse("#e4e4e7"),
            Padding = new Thickness(24, 8),
            CornerRadius = new CornerRadius(6),
        };
        cancelBtn.Click += (_, _) => dialog!.Close();

        // Populate defaults from file name: "Artist - Track" or "Track (SuperstarName)"
        var nameToParse = Path.GetFileNameWithoutExtension(audioFileName);
        // Both defaults start empty so a pattern that finds no part leaves that field blank.
        string defaultStarName = "";
        string defaultTrackName = "";

        // "Artist - Track" form. Example: "Randy Orton - Voices" gives star "Randy Orton" and
        // track "Voices"; the split limit of 2 keeps later dashes, so "A - B - C" gives track "B -
        // C".
        if (nameToParse.Contains(" - "))
        {
            var dash = nameToParse.Split(" - ", 2);
            defaultStarName = dash[0].Trim();
            defaultTrackName = dash[1].Trim();
        }
        else if (nameToParse.Contains("(") && nameToParse.Contains(")"))
        {
            // The first '(' and the last ')' bound the star text, so nested brackets stay inside
            // it.
            var parenStart = nameToParse.IndexOf('(');
            var parenEnd = nameToParse.LastIndexOf(')');
            // Example: "Voices (Randy Orton Entrance Theme)" gives track "Voices" and inside text
            // "Randy Orton Entrance Theme".
            defaultTrackName = nameToParse[..parenStart].Trim();
            var insideParen = nameToParse[(parenStart + 1)..parenEnd].Trim();
            // The longer suffixes come first, so " Entrance Theme" is removed whole before "
            // Theme" could match; the example above gives star "Randy Orton".
            foreach (var suffix in new[] { " Entrance Theme", " Theme Song", " Theme" })
            {
                if (insideParen.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    defaultStarName = insideParen[..^suffix.Length].Trim();
                    break;
                }
            }
            // With no known suffix, the whole bracket text becomes the star name.
            if (string.IsNullOrEmpty(defaultStarName)) defaultStarName = insideParen;
        }
        else
        {
            // A name with no dash or brackets is taken entirely as the track name.
            defaultTrackName = nameToParse;
        }

        var starNameBox = new TextBox
        {
            Text = defaultStarName,
            Watermark = "e.g. Randy Orton",
            Background = Brush.Parse("#27272a"),
            Foreground = Brush.Parse("#e4e4e7"),
            BorderBrush = Brush.Parse("#3f3f46"),
            Padding = new Thickness(8, 6),
            CornerRadius = new CornerRadius(4),
        };

        var trackNameBox = new TextBox
        {
            Text = defaultTrackName,
            Watermark = "e.g. Voices",
            Background = Brush.Parse("#27272a"),
            Foreground = Brush.Parse("#e4e4e7"),
            BorderBrush = Brush.Parse("#3f3f46"),
            Padding = new Thickness(8, 6),
            CornerRadius = new CornerRadius(4),
        };

        // The size line uses KB with one decimal below 1,048,576 bytes and MB with two decimals
        // above. For example, 524,288 bytes shows "512.0 KB" and 3,145,728 bytes shows "3.00 MB".
        dialog.Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Margin = new Thickness(24, 20),
                Spacing = 2,
                Children =
                {
                    new TextBlock { Text = "Add Music Slot", FontSize = 18, FontWeight = FontWeight.Bold, Foreground = Brush.Parse("#e4e4e7"), Margin = new Thickness(0, 0, 0, 12) },

                    new TextBlock { Text = "AUDIO FILE", FontSize = 10, FontWeight = FontWeight.Bold, Foreground = Brush.Parse("#71717a"), Margin = new Thickness(0, 8, 0, 2) },
                    new TextBlock { Text = audioFileName, Foreground = Brush.Parse("#e4e4e7"), FontSize = 14 },

                    new TextBlock { Text = "SIZE / FORMAT", FontSize = 10, FontWeight = FontWeight.Bold, Foreground = Brush.Parse("#71717a"), Margin = new Thickness(0, 8, 0, 2) },
                    new TextBlock { Text = (audioBytes.Length < 1048576 ? $"{audioBytes.Length / 1024.0:F1} KB" : $"{audioBytes.Length / (1024.0*1024):F2} MB") + "  •  " + audioExt.TrimStart('.'), Foreground = Brush.Parse("#e4e4e7"), FontSize = 14 },

                    new Border { Height = 1, Background = Brush.Parse("#3f3f46"), Margin = new Thickness(0, 12) },

                    // Name fields
                    new TextBlock { Text = "STAR NAME", FontSize = 10, FontWeight = FontWeight.Bold, Foreground = Brush.Parse("#71717a"), Margin = new Thickness(0, 8, 0, 2) },
                    starNameBox,
                    new TextBlock { Text = "TRACK NAME", FontSize = 10, FontWeight = FontWeight.Bold, Foreground = Brush.Parse("#71717a"), Margin = new Thickness(0, 8, 0, 2) },
                    trackNameBox,

                    new Border { Height = 1, Background = Brush.Parse("#3f3f46"), Margin = new Thickness(0, 12) },

                    // Music ID
                    new TextBlock { Text = "MUSIC ID  (Short ID — the X in Play_MUS_ID_X)", FontSize = 10, FontWeight = FontWeight.Bold, Foreground = Brush.Parse("#71717a"), Margin = new Thickness(0, 8, 0, 2) },
                    musicIdBox,

                    statusBorder,
                    forceOverride,

                    new Border { Height = 1, Background = Brush.Parse("#3f3f46"), Margin = new Thickness(0, 12) },

                    // File ID
                    new TextBlock { Text = "FILE ID  (FNV-1 hash, auto-computed)", FontSize = 10, FontWeight = FontWeight.Bold, Foreground = Brush.Parse("#71717a"), Margin = new Thickness(0, 8, 0, 2) },
                    fileIdLabel,

                    // Hash source
                    new TextBlock { Text = "HASH SOURCE", FontSize = 10, FontWeight = FontWeight.Bold, Foreground = Brush.Parse("#71717a"), Margin = new Thickness(0, 8, 0, 2) },
                    hashSourceLabel,

                    // Event names
                    new TextBlock { Text = "BANK EVENTS (generated on Sync)", FontSize = 10, FontWeight = FontWeight.Bold, Foreground = Brush.Parse("#71717a"), Margin = new Thickness(0, 8, 0, 2) },
                    eventLabel,
                    eventLoopLabel,

                    // Buttons
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 8,
                        Margin = new Thickness(0, 20, 0, 0),
                        Children = { cancelBtn, confirmBtn },
                    },
                }
            }
        };

        // Awaits until the modal dialog closes; the owner window is blocked meanwhile.
        await dialog.ShowDialog(Window);
        if (!confirmed) return;

        // Falls back to the proposed ID if the box is empty; the change handlers use 0 in that
        // case.
        var finalMusicId = (int)(musicIdBox.Value ?? nextMusicId);
        // Recomputed because the user may have changed the ID since the preview values were made.
        var finalFileId = CustomMusicPckService.ComputeFileIdForScheme(finalMusicId, pckScheme, _currentPck.LegacyOffset);

        // Convert audio to WEM
        byte[] finalAudioBytes;
        // WEM input skips conversion and is used exactly as read from disk.
        if (audioExt == ".wem")
        {
            finalAudioBytes = audioBytes;
        }
        else
        {
            // Temp names carry the Music ID, so a second add with the same ID reuses and
            // overwrites the same paths.
            var tempDir = Path.Combine(Path.GetTempPath(), "CustomMusicManager");
            Directory.CreateDirectory(tempDir);
            var wavPath = Path.Combine(tempDir, $"add_{finalMusicId}.wav");
            var wemPath = Path.Combine(tempDir, $"add_{finalMusicId}.wem");
            try
            {
                // Step 1: Convert non-WAV to WAV (WAV passes through)
                if (audioExt != ".wav")
                {
                    StatusText = $"Converting {audioFileName} → WAV...";
                    var converter = new AudioConverterService();
                    // On failure the command returns early; the finally block still removes any
                    // partial temp files.
                    var (cOk, cErr) = await converter.ConvertToWavWithErrorAsync(audioPath, wavPath);
                    if (!cOk)
                    {
                        StatusText = !string.IsNullOrEmpty(cErr) ? $"Couldn't convert {audioFileName} to WAV: {cErr}" : $"Couldn't convert {audioFileName} to WAV (unknown error).";
                        return;
                    }
                }
                else
                {
                    // Pointing wavPath at the source lets the finally block skip it, so the user's
                    // own WAV is never deleted.
                    wavPath = audioPath; // Already WAV, use directly
                }

                // Step 2: Encode WAV → WEM
                var wwiseSvc = new WwiseConverterService();
                // Without Wwise the slot still gets audio, stored as WAV bytes instead of WEM.
                if (wwiseSvc.IsAvailable)
                {
                    // The encoder preset follows the codec found in the current PCK, defaulting to
                    // Vorbis, at 48000 Hz.
                    var presetCodec = DetectCurrentPckCodec() ?? "Vorbis";
                    var wemSettings = new WwiseConversionSettings
                    {
                        Preset = WwiseConversionSettings.PresetForCodec(presetCodec),
                        SampleRate = 48000
                    };

                    StatusText = $"Encoding {audioFileName} → WEM ({presetCodec})...";
                    var result = await wwiseSvc.ConvertToWemAsync(wavPath, wemPath, wemSettings);

                    // Both the reported success and an existing output file are required before
                    // the WEM is trusted; otherwise the WAV bytes are injected.
                    if (result.Success && File.Exists(wemPath))
                    {
                        finalAudioBytes = await File.ReadAllBytesAsync(wemPath);
                    }
                    else
                    {
                        StatusText = "Wwise encoding failed, injecting as WAV...";
                        finalAudioBytes = await File.ReadAllBytesAsync(wavPath);
                    }
                }
                else
                {
                    StatusText = $"No Wwise detected, injecting {audioFileName} as WAV...";
                    finalAudioBytes = await File.ReadAllBytesAsync(wavPath);
                }
            }
            finally
            {
                // Clean up temp files
                try { if (File.Exists(wavPath) && wavPath != audioPath) File.Delete(wavPath); } catch { }
                // Cleanup errors are swallowed so a locked temp file cannot abort an add that has
                // already produced its audio bytes.
                try { if (File.Exists(wemPath)) File.Delete(wemPath); } catch { }
            }
        }

        StatusText = $"Adding slot (Music ID {finalMusicId}, FileID 0x{finalFileId:X8})...";

        string? error = null;
        // The write runs on a worker thread; the out parameter fills the captured `error` local
        // for the message below.
        var added = await Task.Run(() => AddMusicSlot(finalMusicId, finalFileId, finalAudioBytes, out error));
        // On failure, no backup is made and the PCK is not reloaded, so the view still shows the
        // earlier contents.
        if (!added)
        {
            StatusText = $"Failed: {error}";
            return;
        }

        // Backup
        PckBackupService.BackupAdd(_currentPck.FilePath, finalMusicId, finalFileId, finalAudioBytes, audioFileName);

        // Prefill JSFB fields so user can export as mod
        var starNameFinal = starNameBox.Text?.Trim() ?? "";
        // Null text becomes empty so the JSFB properties never receive null.
        var trackNameFinal = trackNameBox.Text?.Trim() ?? "";
        // The flag is held true only while these two setters run; the finally clears it even if a
        // setter throws.
        _isPopulatingJsfb = true;
        try
        {
            JsfbSuperstarName = starNameFinal;
            JsfbTrackName = trackNameFinal;
        }
        finally { _isPopulatingJsfb = false; }

        // Refresh UI
        await LoadPckAsync(_currentPck.FilePath);
        // The hint depends on whether music.pck is linked, since syncing needs that path.
        StatusText = $"✓ Added Music ID {finalMusicId} → Play_MUS_ID_{finalMusicId}  •  " +
                     (_musicPckPath != null ? "Sync to update music.pck." : "Link music.pck and Sync when ready.");
    }

    /// <summary>
    /// The caller has already returned when `_currentPck` is null, which is what the null-forgiving
    /// operator relies on; success and error come straight from the service.
    /// </summary>
    private bool AddMusicSlot(int musicId, uint fileId, byte[] audio, out string? error)
        => _pckService.AddSlotWithAudio(_currentPck!.FilePath, audio, musicId, fileId, out error);
}
