/*
 * Renames, exports, imports, saves and reapplies user label overrides for sounds, and also
 * resolves FileIDs, locates the FFmpeg and WwiseCLI tools and runs pattern-based name recovery.
 * The label commands share _labelOverrides, which holds labels keyed by Index ID and by FileId and
 * is saved after each change. The music list (JSFB) and _soundDatabase are consulted to decide
 * which name a sound shows. Each command reports its outcome through StatusText, and any command
 * that changes the override count raises LabelOverrideCount so the UI refreshes. The file pickers
 * and dialogs need a top-level window, so these commands return silently when GetTopLevel finds
 * none.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Net.Http;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoundFactory.Models;
using SoundFactory.Services;
using SoundFactory.Views;

namespace SoundFactory.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Shows a modal dialog prefilled with the entry's current "Superstar - Track" text, then
        /// splits the committed text back into the two fields and stores the whole trimmed text as
        /// an Index ID override.
        /// </summary>
        [RelayCommand]
        private async Task RenameProfileEntryAsync()
        {
            if (SelectedProfileEntry == null) return;

            var entry = SelectedProfileEntry;

            var topLevel = GetTopLevel();
            if (topLevel == null) return;

            // If SuperstarName is empty, the box starts empty even when TrackName has a value;
            // with only SuperstarName set, no " - " suffix is added.
            var currentText = !string.IsNullOrEmpty(entry.SuperstarName)
                ? string.IsNullOrEmpty(entry.TrackName)
                    ? entry.SuperstarName
                    : entry.SuperstarName + " - " + entry.TrackName
                : "";

            var dialog = new Window
            {
                Title = "Rename Label", Width = 420, Height = 180,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Avalonia.Media.Brushes.Transparent,
                ExtendClientAreaToDecorationsHint = true,
                SystemDecorations = Avalonia.Controls.SystemDecorations.None,
                CanResize = false,
                TransparencyLevelHint = new[]
                {
                    Avalonia.Controls.WindowTransparencyLevel.AcrylicBlur,
                    Avalonia.Controls.WindowTransparencyLevel.Blur,
                    Avalonia.Controls.WindowTransparencyLevel.None
                },
            };

            var textBox = new TextBox
            {
                Text = currentText,
                Watermark = "Superstar - Track Name",
                Background = Avalonia.Media.Brush.Parse("#27272a"),
                Foreground = Avalonia.Media.Brush.Parse("#fafafa"),
                BorderThickness = new Avalonia.Thickness(0), Padding = new Avalonia.Thickness(12, 10),
                CornerRadius = new Avalonia.CornerRadius(8), FontSize = 14,
            };
            // Focusing and selecting all once the box is in the visual tree lets typing replace
            // the prefilled label at once.
            textBox.AttachedToVisualTree += (_, __) =>
            {
                textBox.Focus();
                textBox.SelectAll();
            };

            // Only the Rename button or Enter assigns result; Cancel, Escape or closing the window
            // leave it null, so nothing is changed after the dialog.
            string result = null;
            var okBtn = new Button
            {
                Content = "Rename", Background = Avalonia.Media.Brush.Parse("#052e16"),
                Foreground = Avalonia.Media.Brush.Parse("#22c55e"), Padding = new Avalonia.Thickness(16, 8),
                CornerRadius = new Avalonia.CornerRadius(8), FontWeight = Avalonia.Media.FontWeight.SemiBold
            };
            var cancelBtn = new Button
            {
                Content = "Cancel", Background = Avalonia.Media.Brush.Parse("#27272a"),
                Foreground = Avalonia.Media.Brush.Parse("#a1a1aa"), Padding = new Avalonia.Thickness(16, 8),
                CornerRadius = new Avalonia.CornerRadius(8)
            };

            okBtn.Click += (_, __) =>
            {
                result = textBox.Text;
                dialog.Close();
            };
            cancelBtn.Click += (_, __) => dialog.Close();
            textBox.KeyDown += (_, e) =>
            {
                if (e.Key == Avalonia.Input.Key.Enter)
                {
                    result = textBox.Text;
                    dialog.Close();
                }

                if (e.Key == Avalonia.Input.Key.Escape) dialog.Close();
            };

            dialog.Content = new Border
            {
                Background = Avalonia.Media.Brush.Parse("#18181b"), CornerRadius = new Avalonia.CornerRadius(16),
                BorderBrush = Avalonia.Media.Brush.Parse("#27272a"), BorderThickness = new Avalonia.Thickness(1),
                Child = new StackPanel
                {
                    Spacing = 12, Margin = new Avalonia.Thickness(20),
                    Children =
                    {
                        new TextBlock
                        {
                            Text = $"✏️ Rename — Index ID {entry.IndexId}", FontWeight = Avalonia.Media.FontWeight.Bold,
                            FontSize = 16,
                            Foreground = Avalonia.Media.Brush.Parse("#fafafa"),
                        },
                        textBox,
                        new StackPanel
                        {
                            Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8,
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                            Children = { cancelBtn, okBtn }
                        },
                    }
                }
            };

            // Execution resumes here only after one of the handlers above closes the dialog.
            await dialog.ShowDialog((Window)topLevel);

            // Whitespace-only input counts as a cancel, so an existing label can't be blanked from
            // this dialog.
            if (!string.IsNullOrWhiteSpace(result))
            {
                // Only the first " - " splits, so "A - B - C" gives SuperstarName "A" and
                // TrackName "B - C"; a separator at position 0 fails the > 0 test and the whole
                // text becomes SuperstarName.
                var parts = result.IndexOf(" - ", StringComparison.Ordinal);
                if (parts > 0)
                {
                    entry.SuperstarName = result.Substring(0, parts).Trim();
                    entry.TrackName = result.Substring(parts + 3).Trim();
                }
                else
                {
                    entry.SuperstarName = result.Trim();
                    entry.TrackName = "";
                }

                // The override keeps the full trimmed text, not the split parts, and is written to
                // disk right away.
                _labelOverrides.SetLabel(entry.IndexId, result.Trim());
                _labelOverrides.Save();
                OnPropertyChanged(nameof(LabelOverrideCount));
                StatusText = $"✓ Renamed profile entry {entry.IndexId}";
            }
        }

        /// <summary>
        /// Writes the overrides to a user-chosen .sfl file, passing the set of Index IDs that the
        /// music list already names so the export can leave them out.
        /// </summary>
        [RelayCommand]
        private async Task ExportLabelsAsync()
        {
            if (_labelOverrides.Count == 0)
            {
                StatusText = "No label overrides to export.";
                return;
            }

            var topLevel = GetTopLevel();
            if (topLevel == null) return;

            // Collect JSFB-named Index IDs for dedup filtering
            HashSet<int> jsfbNamedIds = null;
            // When the music list isn't loaded the set stays null and no IDs are offered for
            // exclusion.
            if (_musicList.IsLoaded)
            {
                jsfbNamedIds = new HashSet<int>();
                foreach (var sound in _allSounds)
                {
                    if (sound.IsIndexResolved &&
                        !string.IsNullOrEmpty(_musicList.GetDisplayName(sound.IndexId)))
                    {
                        jsfbNamedIds.Add(sound.IndexId);
                    }
                }
            }

            // With no game selected the suggested name is "labels_labels.sfl"; otherwise it is the
            // normalized game name plus "_labels.sfl".
            var gameName = SelectedGame != null ? NormalizeGameName(SelectedGame.Name) : "labels";
            var saveFile = await topLevel.StorageProvider.SaveFilePickerAsync(
                new FilePickerSaveOptions
                {
                    Title = "Export Label Overrides",
                    SuggestedFileName = gameName + "_labels.sfl",
                    FileTypeChoices = new[]
                    {
                        new FilePickerFileType("SoundFactory Labels")
                        {
                            Patterns = new[] { "*.sfl" }
                        },
                    },
                });

            // A cancelled save picker returns null and nothing is written.
            if (saveFile == null) return;

            try
            {
                var json = _labelOverrides.ExportToJson(jsfbNamedIds);
                await File.WriteAllTextAsync(saveFile.Path.LocalPath, json);

                // Count exported vs skipped for status
                var exportedCount = System.Text.Json.JsonSerializer
                    .Deserialize<LabelOverrideData>(json)?.Labels.Count ?? 0;
                var skippedCount = _labelOverrides.Count - exportedCount;

                StatusText = $"✓ Exported {exportedCount} label overrides to {Path.GetFileName(saveFile.Path.LocalPath)}" +
                             (skippedCount > 0 ? $" ({skippedCount} JSFB-named entries skipped)" : "");
            }
            catch (Exception ex)
            {
                StatusText = $"Export failed: {ex.Message}";
            }
        }

        /// <summary>
        /// Loads a .sfl file into _labelOverrides, then relabels the loaded sounds so the imported
        /// names show without reloading.
        /// </summary>
        [RelayCommand]
        private async Task ImportLabelsAsync()
        {
            var topLevel = GetTopLevel();
            if (topLevel == null) return;

            var files = await topLevel.StorageProvider.OpenFilePickerAsync(
                new FilePickerOpenOptions
                {
                    Title = "Import Label Overrides",
                    AllowMultiple = false,
                    FileTypeFilter = new[]
                    {
                        new FilePickerFileType("SoundFactory Labels")
                        {
                            Patterns = new[] { "*.sfl" }
                        },
                    },
                });

            // A cancelled open picker gives an empty list.
            if (files.Count == 0) return;

            try
            {
                var json = await File.ReadAllTextAsync(files[0].Path.LocalPath);
                // The call is made with merge set to false; count is what the import reports,
                // while the status also shows the store's total afterwards.
                var count = _labelOverrides.ImportFromJson(json, merge: false);

                OnPropertyChanged(nameof(LabelOverrideCount));

                // Apply imported labels to currently loaded sounds
                ApplyLabelOverridesToSounds();

                StatusText = $"✓ Imported {count} label overrides from {Path.GetFileName(files[0].Path.LocalPath)} " +
                             $"({_labelOverrides.Count} total)";
            }
            catch (Exception ex)
            {
                StatusText = $"Import failed: {ex.Message}";
            }
        }

        /// <summary>
        /// Applies LabelNewName to the selected sound, or, when that is blank, removes its
        /// overrides and restores the best non-custom name.
        /// </summary>
        [RelayCommand]
        private void SaveLabel()
        {
            if (SelectedSound == null)
            {
                StatusText = "No sound selected.";
                return;
            }

            var sound = SelectedSound;
            var newLabel = LabelNewName?.Trim();

            // ── No new name → revert to original / unnamed ──────────
            if (string.IsNullOrEmpty(newLabel))
            {
                // Only do anything if there's actually an override to remove, under either key
                if (_labelOverrides.RemoveLabel(sound.IndexId) | _labelOverrides.RemoveLabelByFileId(sound.FileId))
                {
                    _labelOverrides.Save();
                    OnPropertyChanged(nameof(LabelOverrideCount));
                    // The label's auto-saved database copy goes too, as Reset Name drops it.
                    _soundDatabase.RemoveName(sound.FileId);

                    // Restore the best available original name
                    var originalName = $"Sound {sound.FileId}";

                    // For Index-resolved sounds, try MusicList first
                    if (sound.IsIndexResolved && _musicList.IsLoaded)
                    {
                        var info = _musicList.GetDisplayName(sound.IndexId);
                        if (!string.IsNullOrEmpty(info))
                            originalName = info;
                    }

                    // Fall back to Wwise DB / Event DB
                    if (originalName.StartsWith("Sound "))
                    {
                        // Reached when the music list gave nothing (or the sound isn't
                        // Index-resolved), since originalName still carries the "Sound "
                        // placeholder.
                        var dbName = _soundDatabase.GetName(sound.FileId);
                        if (!string.IsNullOrEmpty(dbName))
                            originalName = dbName;
                    }

                    // For index-resolved sounds, show clean "Music ID X" rather
                    // than "Sound XXXXXXXXXX" even after all lookups fail
                    if (sound.IsIndexResolved && originalName.StartsWith("Sound "))
                        originalName = $"Music ID {sound.IndexId}";

                    sound.Name = originalName;
                    sound.RefreshName();
                    // The refresh's auto-save stored the restored name; it is not a custom one.
                    _soundDatabase.RemoveName(sound.FileId);
                    LabelCurrentName = originalName;
                    // Clearing LabelNewName after setting LabelCurrentName leaves the box empty,
                    // so a second save with no text has no override left to remove and does
                    // nothing.
                    LabelNewName = ""; // keep textbox empty

                    OnPropertyChanged(nameof(SelectedSound)); //Refresh UI
                    StatusText = $"✓ Removed label override for Index ID {sound.IndexId}";
                }

                return;
            }

            // ── Normal save path ─────────────────────────────────────
            var oldName = sound.Name;
            sound.Name = newLabel;
            sound.RefreshName();
            LabelCurrentName = newLabel;
            LabelNewName = newLabel;

            // Save keyed by Index ID (primary)
            if (sound.IsIndexResolved)
                _labelOverrides.SetLabel(sound.IndexId, newLabel, sound.FileId);

            // Always also save keyed by FileId — covers FNV hash misses and
            // makes the label findable after a restart regardless of which key
            // was available at the time
            _labelOverrides.SetLabelByFileId(sound.FileId, newLabel);

            _labelOverrides.Save();
            OnPropertyChanged(nameof(LabelOverrideCount));
            OnPropertyChanged(nameof(SelectedSound)); //Refresh UI

            // The status names the Index ID whenever one exists, even though the FileId key is
            // also written.
            var keyUsed = sound.IsIndexResolved ? $"Index ID {sound.IndexId}" : $"FileID {sound.FileId}";
            StatusText = $"✓ Label saved — {keyUsed}: \"{oldName}\" → \"{newLabel}\"";
        }

        /// <summary>
        /// Reapplies label overrides to all currently loaded sounds.
        /// Called after importing a .sfl file to show updated names immediately.
        /// </summary>
        private void ApplyLabelOverridesToSounds()
        {
            // With no overrides loaded, every sound keeps its current name.
            if (!_labelOverrides.IsLoaded)
                return;

            int applied = 0;
            foreach (var sound in _allSounds)
            {
                // FileId-keyed overrides win over everything, as when a file is loaded; the rest
                // relabels only Index-resolved sounds.
                var fileLabel = _labelOverrides.GetLabelByFileId(sound.FileId);
                if (!string.IsNullOrEmpty(fileLabel))
                {
                    sound.Name = fileLabel;
                    sound.RefreshName();
                    applied++;
                    continue;
                }
                if (!sound.IsIndexResolved)
                    continue;

                // Don't override if JSFB has a name for this Index ID
                if (_musicList.IsLoaded)
                {
                    var jsfbName = _musicList.GetDisplayName(sound.IndexId);
                    if (!string.IsNullOrEmpty(jsfbName))
                        continue;
                }

                var labelOverride = _labelOverrides.GetLabel(sound.IndexId);
                if (!string.IsNullOrEmpty(labelOverride))
                {
                    sound.Name = labelOverride;
                    sound.RefreshName();
                    applied++;
                }
            }
        }

        /// <summary>
        /// Hashes the text in FileIdInputName into a Wwise FileID and puts its decimal form on the
        /// clipboard.
        /// </summary>
        [RelayCommand]
        private void CopyFileId()
        {
            if (!string.IsNullOrEmpty(FileIdInputName))
            {
                var fileId = WwiseUtilities.GetFileId(FileIdInputName);
                var app = Avalonia.Application.Current;
                // The clipboard is reached only through a desktop lifetime's main window; the
                // SetTextAsync call is started and not awaited.
                if (app?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
                {
                    desktop.MainWindow?.Clipboard?.SetTextAsync(fileId.ToString());
                    StatusText = $"Copied FileID {fileId} to clipboard";
                }
            }
        }

        /// <summary>
        /// Selects the first sound in Sounds whose FileID matches the input, read as hex, decimal
        /// or a name to hash.
        /// </summary>
        [RelayCommand]
        private void JumpToFileId()
        {
            if (string.IsNullOrWhiteSpace(FileIdInputName)) return;

            uint fileId;
            // "0x1A" is parsed as hex 26; a bad hex digit after the prefix returns silently
            // instead of falling back to hashing.
            if (FileIdInputName.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                if (!uint.TryParse(FileIdInputName.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out fileId))
                    return;
            }
            else if (uint.TryParse(FileIdInputName, out var dec))
            {
                fileId = dec;
            }
            else
            {
                // Text that isn't a number, such as an event name, is hashed the same way
                // CopyFileId hashes it.
                fileId = WwiseUtilities.GetFileId(FileIdInputName);
            }

            // Only the Sounds collection is searched, so a sound not in it isn't found.
            var found = Sounds.FirstOrDefault(s => s.FileId == fileId);
            if (found != null)
            {
                SelectedSound = found;
                StatusText = $"Found: {found.Name} (FileID: {fileId})";
            }
            else
            {
                StatusText = $"No sound found with FileID {fileId}";
            }
        }

        /// <summary>
        /// The null-conditional Count makes a null installation list compare as false, so a
        /// manually chosen path alone is enough.
        /// </summary>
        public bool HasWwise => _wwiseInstallations?.Count > 0 || !string.IsNullOrEmpty(SelectedWwisePath);
        /// <summary>
        /// Existence is checked on every read, so a file deleted after detection turns this false.
        /// </summary>
        public bool HasFfmpeg => !string.IsNullOrEmpty(FfmpegPath) && File.Exists(FfmpegPath);

        private void DetectFfmpeg()
        {
            DetectFfmpegInternal();
        }

        /// <summary>
        /// Looks for ffmpeg.exe in the "externals" folder under the application base directory
        /// first, then in each PATH entry in order; the first existing file wins.
        /// </summary>
        private void DetectFfmpegInternal()
        {
            // Check for bundled FFmpeg first
            var externalsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "externals", "ffmpeg.exe");
            if (File.Exists(externalsPath))
            {
                FfmpegPath = externalsPath;
                FfmpegStatus = "Found (externals)";
                OnPropertyChanged(nameof(HasFfmpeg));
                return;
            }

            // Check PATH for FFmpeg
            var pathEnv = Environment.GetEnvironmentVariable("PATH");
            // An unset PATH yields an empty array, so the loop is skipped and the status becomes
            // "Not found".
            var paths = pathEnv?.Split(Path.PathSeparator) ?? [];
            
            foreach (var path in paths)
            {
                var ffmpegExe = Path.Combine(path, OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg");
                if (File.Exists(ffmpegExe))
                {
                    FfmpegPath = ffmpegExe;
                    FfmpegStatus = "Found (PATH)";
                    OnPropertyChanged(nameof(HasFfmpeg));
                    return;
                }
            }

            // This branch leaves any earlier FfmpegPath in place, and HasFfmpeg re-checks whether
            // that file exists.
            FfmpegStatus = "Not found";
            OnPropertyChanged(nameof(HasFfmpeg));
        }

        /// <summary>
        /// Any picked file becomes FfmpegPath; HasFfmpeg then depends only on that file existing.
        /// </summary>
        [RelayCommand]
        private async Task BrowseFfmpegAsync()
        {
            var topLevel = GetTopLevel();
            if (topLevel == null) return;

            var files = await topLevel.StorageProvider.OpenFilePickerAsync(
                new FilePickerOpenOptions
                {
                    Title = "Select ffmpeg.exe",
                    AllowMultiple = false,
                    FileTypeFilter = new[]
                    {
                        new FilePickerFileType("FFmpeg") { Patterns = new[] { "ffmpeg.exe" } },
                        new FilePickerFileType("All Files") { Patterns = new[] { "*.*" } }
                    }
                });

            if (files.Count > 0)
            {
                FfmpegPath = files[0].Path.LocalPath;
                FfmpegStatus = "Selected";
                OnPropertyChanged(nameof(HasFfmpeg));
            }
        }
        [RelayCommand]
        private void DetectWwise()
        {
            DetectWwiseInternal();
        }

        /// <summary>
        /// Fills _wwiseInstallations and selects the CLI path of the first installation returned.
        /// </summary>
        private void DetectWwiseInternal()
        {
            _wwiseInstallations = WwiseUtilities.FindWwiseInstallations();

            if (_wwiseInstallations.Count > 0)
            {
                var latest = _wwiseInstallations[0];
                SelectedWwisePath = latest.WwiseCliPath;
                WwiseStatus = $"Wwise {latest.Version} detected";
                OnPropertyChanged(nameof(HasWwise));
            }
            else
            {
                // When nothing is found, SelectedWwisePath keeps its previous value and HasWwise
                // is not raised.
                WwiseStatus = "Not found - select manually";
            }
        }

        [RelayCommand]
        private async Task BrowseWwiseAsync()
        {
            var topLevel = GetTopLevel();
            if (topLevel == null) return;

            var files = await topLevel.StorageProvider.OpenFilePickerAsync(
                new FilePickerOpenOptions
                {
                    Title = "Select WwiseCLI.exe",
                    AllowMultiple = false,
                    FileTypeFilter = new[]
                    {
                        new FilePickerFileType("WwiseCLI") { Patterns = new[] { "WwiseCLI.exe" } },
                        new FilePickerFileType("All Files") { Patterns = new[] { "*.*" } }
                    }
                });

            if (files.Count > 0)
            {
                SelectedWwisePath = files[0].Path.LocalPath;
                // The status shows the name of the folder two levels above the chosen file: for
                // C:\A\B\C\WwiseCLI.exe it shows "B".
                WwiseStatus = $"Selected: {Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(SelectedWwisePath)))}";
                OnPropertyChanged(nameof(HasWwise));
            }
        }

        /// <summary>
        /// Tries to recover names for the loaded sounds' FileIDs, renames sounds still showing a
        /// placeholder, and stores every recovered name in the sound database.
        /// </summary>
        [RelayCommand]
        private async Task RecoverNamesAsync()
        {
            if (Sounds.Count == 0)
            {
                StatusText = "No sounds loaded - open a PCK file first";
                return;
            }

            // IsRecoveringNames stays true for the whole run and is cleared in the finally block,
            // even when recovery throws.
            IsRecoveringNames = true;
            NameRecoveryStatus = "Initializing...";

            try
            {
                // Duplicate FileIDs are collapsed so each ID is given to the recovery once.
                var allFileIds = Sounds.Select(s => s.FileId).Distinct().ToList();
                var recovery = new WwiseNameRecovery(allFileIds);

                // Progress reports are posted to the UI thread; a non-null lastName shows the
                // newest find, otherwise the running test and find counts.
                var progress = new Progress<(int tested, int found, string lastName)>(p =>
                {
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        if (p.lastName != null)
                            NameRecoveryStatus = $"Found {p.found}: {p.lastName}";
                        else
                            NameRecoveryStatus = $"Tested {p.tested:N0} | Found {p.found}";
                    });
                });

                StatusText = "Running pattern-based name recovery...";

                int found = await recovery.RecoverWithPatternsAsync(progress);

                int applied = 0;
                foreach (var sound in Sounds)
                {
                    if (recovery.RecoveredNames.TryGetValue(sound.FileId, out var name))
                    {
                        // Only names that still begin with the "Sound " placeholder are replaced,
                        // so labels and names found earlier are kept.
                        if (sound.Name.StartsWith("Sound "))
                        {
                            sound.Name = name;
                            sound.RefreshName();
                            applied++;
                        }
                    }
                }

                // Every recovered name goes to the database, including those for sounds that kept
                // their existing name, so the applied count can be lower than found.
                foreach (var kvp in recovery.RecoveredNames)
                {
                    _soundDatabase.SetName(kvp.Key, kvp.Value);
                }

                NameRecoveryStatus = $"Done! Found {found} names";
                StatusText = $"Name recovery complete: {found} names found, {applied} applied to current file";
            }
            catch (Exception ex)
            {
                StatusText = $"Name recovery error: {ex.Message}";
                NameRecoveryStatus = "Error";
            }
            finally
            {
                IsRecoveringNames = false;
            }
        }
    }
}
