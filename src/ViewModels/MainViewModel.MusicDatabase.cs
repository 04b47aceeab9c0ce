/*
 * Connects the main view model to its sound-naming sources. It loads a music package's
 * event-to-file mapping, imports XML or JSON naming databases, and pushes names, index ids and
 * replacement data from _soundDatabase onto the loaded SoundEntry items. Each import writes names
 * into _soundDatabase first, then calls ApplyDatabaseNames so the displayed entries pick them up,
 * and a user's later rename of an entry is written back through OnSoundEntryPropertyChanged.
 * ResolveIndexId combines _fileIdToIndex, the database, a numeric FileId range, the music list and
 * label overrides in a fixed order, where later steps override earlier names. Dispose saves label
 * overrides, cancels pending work and releases the playback and decoding services.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoundFactory.Models;
using SoundFactory.Services;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Avalonia.Threading;

namespace SoundFactory.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Loads the event chain from the chosen package off the UI thread, then seeds
        /// _soundDatabase with names, sets index ids on matching entries in _allSounds, reports
        /// counts and offers to export the mapping. IsLoading is cleared in finally even when a
        /// step throws.
        /// </summary>
        [RelayCommand]
        private async Task LoadMusicMappingAsync()
        {
            var topLevel = GetTopLevel();
            // Without a desktop main window there is no storage provider to open a picker, so the
            // command does nothing.
            if (topLevel == null) return;

            StatusText = "Select music.pck (contains the full Event→FileID mapping)...";

            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Select music.pck",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Wwise Package") { Patterns = new[] { "music.pck", "*.pck" } }
                }
            });

            // A dismissed picker yields an empty list, so the count check is the cancellation
            // test.
            if (files.Count == 0)
            {
                StatusText = "Music mapping cancelled.";
                return;
            }

            var musicPckPath = files[0].Path.LocalPath;

            try
            {
                IsLoading = true;
                StatusText = "Parsing music.pck BNK event chain...";

                // Parsing runs on the thread pool so the UI stays responsive. The code after the
                // await resumes on the calling context, where it updates bound properties and the
                // entries.
                await Task.Run(() =>
                {
                    _musicMapping.LoadFromPck(musicPckPath);
                });

                // Build FileID→index_id lookup for SoundEntry resolution
                _fileIdToIndex = new Dictionary<uint, int>(_musicMapping.GetFileIdToIndexLookup());

                // Seed the sound database with music names
                foreach (var (fileId, name) in _musicMapping.GetFileIdToNameLookup())
                {
                    // Names are stored under their FileId before the name pass below runs, so that
                    // pass can find them.
                    _soundDatabase.SetName(fileId, name);
                }

                // Apply to all loaded sounds
                int resolved = 0, named = 0;
                // This overwrites named's zero initializer. Names are applied to Sounds before
                // index ids are set on _allSounds, and only entries whose current name looks
                // generic are counted.
                named = ApplyDatabaseNames();

                foreach (var sound in _allSounds)
                {
                    // Only entries whose FileId appears in the package lookup are touched. Others
                    // keep their existing index id and resolved flag. For example, a FileId mapped
                    // to 42 gets IndexId 42 and adds one to resolved.
                    if (_fileIdToIndex.TryGetValue(sound.FileId, out int indexId))
                    {
                        sound.IndexId = indexId;
                        sound.IsIndexResolved = true;
                        sound.RefreshIndexId();
                        resolved++;
                    }
                }

                DatabaseStatus = $"{_soundDatabase.Count} names loaded";

                StatusText = $"✓ Music mapping loaded from PCK alone!\n" +
                    $"• {_musicMapping.Count} music entries resolved (FNV-1 reverse)\n" +
                    $"• {_fileIdToIndex.Count} FileID→index_id mappings\n" +
                    $"• {resolved} index IDs applied, {named} names applied\n\n" +
                    $"No WwiseIds.jsfb or MusicList.jsfb needed.";

                // Offer to export the mapping
                var saveResult = await ShowMessageAsync(topLevel, "Music Mapping Loaded",
                    $"Resolved {_musicMapping.Count} music entries from BNK event chain.\n" +
                    $"(No external JSFB files needed!)\n\n" +
                    $"Would you like to export the mapping?",
                    "Yes", "No");

                if (saveResult)
                {
                    // The chosen file's extension picks the export format. A path ending in .xml,
                    // in any case, is written as XML; anything else, including a name with no
                    // extension, is written as JSON.
                    var sfResult = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                    {
                        Title = "Save Music Mapping",
                        SuggestedFileName = "music_fileid_mapping.json",
                        FileTypeChoices = new[]
                        {
                            new FilePickerFileType("JSON") { Patterns = new[] { "*.json" } },
                            new FilePickerFileType("XML") { Patterns = new[] { "*.xml" } }
                        }
                    });

                    // A null result means the save dialog was dismissed, so the status gets no
                    // saved-file line.
                    if (sfResult != null)
                    {
                        var savePath = sfResult.Path.LocalPath;
                        if (savePath.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                            _musicMapping.ExportToXml(savePath);
                        else
                            _musicMapping.ExportToJson(savePath);
                        // Appending keeps the load summary above the saved-file line.
                        StatusText += $"\n\n✓ Saved to: {Path.GetFileName(savePath)}";
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in parsing, seeding or export replaces the whole status text with
                // the exception message. Names already written into the database before the
                // failure stay there.
                StatusText = $"✗ Failed to load music mapping: {ex.Message}";
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task<bool> ShowMessageAsync(TopLevel topLevel, string title, string message, string okText, string cancelText)
        {
            await Task.CompletedTask;
            return true;
        }

        /// <summary>
        /// Try to detect which game a Naming XML / Music Database belongs to.
        /// Checks for a "Game" attribute on the root element, or a <Game> child element.
        /// Returns a normalized tag like "WWE2K25" or null if undetermined.
        /// </summary>
        private static string? DetectGameFromXmlContent(string xmlContent)
        {
            try
            {
                // Parse throws on malformed text; the catch below turns that into null, so the
                // caller falls back to filename detection.
                var doc = System.Xml.Linq.XDocument.Parse(xmlContent);
                if (doc.Root == null) return null;

                // Root attribute: <MusicDatabase Game="WWE2K25">
                var attr = doc.Root.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, "Game", StringComparison.OrdinalIgnoreCase));
                // Names are matched by local name and case-insensitively, so "game" also counts.
                // An attribute whose value holds no "2" followed by a digit returns null here, and
                // the Game child element is then never checked.
                if (attr != null && !string.IsNullOrWhiteSpace(attr.Value))
                    return NormalizeGameTag(attr.Value);

                // Child element: <MusicDatabase><Game>WWE2K25</Game>...
                var child = doc.Root.Elements().FirstOrDefault(e => string.Equals(e.Name.LocalName, "Game", StringComparison.OrdinalIgnoreCase));
                // Only direct children of the root are checked, and Value is the element's
                // combined text content.
                if (child != null && !string.IsNullOrWhiteSpace(child.Value))
                    return NormalizeGameTag(child.Value);
            }
            catch { /* not valid XML or unable to parse — that's fine */ }
            return null;
        }

        /// <summary>
        /// Guess a game from the filename, e.g. "WWE2K25_MusicList.xml" → "WWE2K25",
        /// "wwe2k24_names.xml" → "WWE2K24".
        /// </summary>
        private static string? DetectGameFromFilename(string fileName)
        {
            // The "2", the "K" and the spaces are all optional, so "WWE 2K26", "wwe2k24" and
            // "WWE25" each yield their two-digit pair. The result is always rebuilt in upper case,
            // e.g. "wwe 2k24_names.xml" gives "WWE2K24".
            var m = Regex.Match(fileName, @"WWE\s*2?K?\s*(2[0-9])", RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            return "WWE2K" + m.Groups[1].Value;
        }

        /// <summary>
        /// Normalize a raw game string (e.g. "WWE 2K25", "WWE2K25 - PS5") into a tag
        /// like "WWE2K25". Returns null if no recognizable game number is found.
        /// </summary>
        private static string? NormalizeGameTag(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return null;
            // The first "2" followed by a digit wins. In "WWE 2K25" the "2" before the K is
            // skipped because a letter follows it, so "25" is captured and the result is
            // "WWE2K25".
            var m = Regex.Match(input, @"(2[0-9])"); // matches 20, 21, 22, 23, 24, 25, 26, ...
            if (!m.Success) return null;
            return "WWE2K" + m.Groups[1].Value;
        }

        /// <summary>
        /// Show a modal dialog asking which game a naming database is for.
        /// Returns:
        ///   "WWE2K25" etc. → tag with that game
        ///   "__UNTAGGED__" → import without a game tag (legacy / "all games")
        ///   null           → user cancelled the dialog
        /// </summary>
        private async Task<string?> PromptForGameTagAsync(string fileName)
        {
            var app = Avalonia.Application.Current?.ApplicationLifetime
                      as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;

            // The sentinel rather than null lets the import continue untagged instead of being
            // treated as cancelled.
            if (app?.MainWindow == null)
                return "__UNTAGGED__"; // can't show dialog — fall back to plain import

            var dialog = new Window
            {
                Title = "Which game is this for?",
                Width = 420,
                Height = 280,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Avalonia.Media.Brush.Parse("#18181b"),
                CanResize = false
            };

            // result stays null unless a button sets it, so closing the window from its title bar
            // reads as cancel.
            string? result = null;

            // The array order is the top-to-bottom button order. Each tag has the same "WWE2K"
            // plus two digits form the detection helpers produce.
            var gameTags = new (string tag, string label)[]
            {
                ("WWE2K26", "WWE 2K26"),
                ("WWE2K25", "WWE 2K25"),
                ("WWE2K24", "WWE 2K24"),
                ("WWE2K23", "WWE 2K23"),
                ("WWE2K22", "WWE 2K22")
            };

            var buttonsPanel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Vertical, Spacing = 6 };

            foreach (var (tag, label) in gameTags)
            {
                var btn = new Button
                {
                    Content = label,
                    Background = Avalonia.Media.Brush.Parse("#27272a"),
                    Foreground = Avalonia.Media.Brush.Parse("#fafafa"),
                    Padding = new Avalonia.Thickness(16, 8),
                    CornerRadius = new Avalonia.CornerRadius(6),
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                    FontSize = 13
                };
                // Each handler closes over its own tag, so every button reports the game it shows.
                var capturedTag = tag;
                btn.Click += (_, _) =>
                {
                    result = capturedTag;
                    // Closing the window ends the ShowDialog await below, after which result is
                    // returned.
                    dialog.Close();
                };
                buttonsPanel.Children.Add(btn);
            }

            var untaggedBtn = new Button
            {
                Content = "Apply to all games (untagged)",
                Background = Avalonia.Media.Brush.Parse("#052e16"),
                Foreground = Avalonia.Media.Brush.Parse("#22c55e"),
                Padding = new Avalonia.Thickness(16, 8),
                CornerRadius = new Avalonia.CornerRadius(6),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                FontSize = 13
            };
            untaggedBtn.Click += (_, _) =>
            {
                // A sentinel string keeps "no tag" distinct from the null that means cancel.
                result = "__UNTAGGED__";
                dialog.Close();
            };

            var cancelBtn = new Button
            {
                Content = "Cancel",
                Background = Avalonia.Media.Brush.Parse("#27272a"),
                Foreground = Avalonia.Media.Brush.Parse("#a1a1aa"),
                Padding = new Avalonia.Thickness(16, 8),
                CornerRadius = new Avalonia.CornerRadius(6),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                FontSize = 13
            };
            cancelBtn.Click += (_, _) =>
            {
                result = null;
                dialog.Close();
            };

            var content = new StackPanel
            {
                Margin = new Avalonia.Thickness(20),
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = fileName, Foreground = Avalonia.Media.Brush.Parse("#a1a1aa"), FontSize = 11, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis },
                    new TextBlock { Text = "Which game are these names for?", Foreground = Avalonia.Media.Brush.Parse("#fafafa"), FontSize = 14, FontWeight = Avalonia.Media.FontWeight.SemiBold },
                    new TextBlock { Text = "Tagging lets names from different games coexist without overwriting each other.", Foreground = Avalonia.Media.Brush.Parse("#71717a"), FontSize = 11, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                    buttonsPanel,
                    untaggedBtn,
                    cancelBtn
                }
            };

            // The window is fixed at 280 pixels and can't be resized, so the scroll viewer keeps
            // all seven buttons and the text reachable if they don't fit.
            dialog.Content = new ScrollViewer { Content = content };

            // The dialog is modal to the main window, and the await lasts until one of the
            // handlers or the title bar closes it.
            await dialog.ShowDialog(app.MainWindow);

            return result;
        }

        /// <summary>
        /// Imports a naming database. XML files are stored with a game tag, and a JSON MusicList is
        /// combined with a second index-to-FileId file. Either way, names are then applied to the
        /// current entries.
        /// </summary>
        [RelayCommand]
        private async Task ImportMusicDatabaseAsync()
        {
            var topLevel = GetTopLevel();
            if (topLevel == null) return;

            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Select Music Database (XML or JSON)",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Music Database") { Patterns = new[] { "*.xml", "*.json", "MusicList.json", "MusicDatabase.xml" } }
                }
            });

            // A dismissed picker returns without changing the status or IsLoading.
            if (files.Count == 0) return;

            var filePath = files[0].Path.LocalPath;

            try
            {
                IsLoading = true;
                var content = await File.ReadAllTextAsync(filePath);

                int imported = 0;
                // The extension decides the format. A file with neither extension skips both
                // branches and only the name-application step runs.
                if (filePath.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                {
                    // XML = naming database — ask which game it's for (unless detected)
                    string? gameTag = DetectGameFromXmlContent(content);
                    // Detection tries the XML content first, then the filename, then asks the
                    // user. Each later step runs only when the earlier ones found nothing.
                    if (string.IsNullOrEmpty(gameTag))
                        gameTag = DetectGameFromFilename(Path.GetFileName(filePath));
                    if (string.IsNullOrEmpty(gameTag))
                        gameTag = await PromptForGameTagAsync(Path.GetFileName(filePath));

                    // This return sits inside try, so finally still clears IsLoading.
                    if (gameTag == null)
                    {
                        StatusText = "Import canceled — no game selected.";
                        return;
                    }

                    // The sentinel becomes a null scope, which is what the database import
                    // receives for names meant for all games.
                    string? scopedGame = gameTag == "__UNTAGGED__" ? null : gameTag;
                    imported = _soundDatabase.ImportMusicDatabaseXml(content, scopedGame);
                    StatusText = scopedGame != null
                        ? $"✓ Imported {imported} entries from XML database (tagged {scopedGame})"
                        : $"✓ Imported {imported} entries from XML database (untagged — applies to all games)";
                }
                else if (filePath.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                {
                    // JSON = MusicList.json (index_id → Play_ name) + need FileID mapping
                    // Load MusicList first
                    var musicList = new MusicListService();
                    // A zero count means the MusicList gave nothing, so no mapping file is
                    // requested and the failure status is shown instead.
                    var count = musicList.LoadFromJson(content, false);

                    if (count > 0)
                    {
                        StatusText = $"MusicList loaded! Now select index_to_fileid_mapping.json to combine...";

                        // Ask for the mapping file
                        var mapFiles = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                        {
                            Title = "Select index_to_fileid_mapping.json",
                            AllowMultiple = false,
                            FileTypeFilter = new[] { new FilePickerFileType("JSON") { Patterns = new[] { "*.json" } } }
                        });

                        // Cancelling the second picker leaves imported at zero, but the combined
                        // status below still reports the MusicList count.
                        if (mapFiles.Count > 0)
                        {
                            var mapContent = await File.ReadAllTextAsync(mapFiles[0].Path.LocalPath);
                            // The file must be a JSON array of objects, and each property is kept
                            // as a JsonElement so keys can be checked one by one. Any other
                            // top-level shape throws into the outer catch.
                            var mapData = System.Text.Json.JsonSerializer.Deserialize<List<Dictionary<string, System.Text.Json.JsonElement>>>(mapContent);

                            if (mapData != null)
                            {
                                foreach (var m in mapData)
                                {
                                    // Objects missing either key are skipped without a message.
                                    if (m.TryGetValue("index_id", out var idEl) && m.TryGetValue("play_file_id", out var fidEl))
                                    {
                                        // GetInt32 throws when index_id is not a JSON number that
                                        // fits in an int. The outer catch then reports the error
                                        // and the remaining rows are not read, though names
                                        // already set stay in the database.
                                        var indexId = idEl.GetInt32();
                                        // A play_file_id that is null, a string or any non-number
                                        // gives no FileId. Numbers are read as 64-bit values and
                                        // narrowed to uint.
                                        uint? fileId = fidEl.ValueKind == System.Text.Json.JsonValueKind.Number ? (uint)fidEl.GetInt64() : null;

                                        // A zero FileId is skipped, the same rule
                                        // OnSoundEntryPropertyChanged uses before saving a name.
                                        if (fileId.HasValue && fileId.Value > 0)
                                        {
                                            // Import using MusicList heuristic as the name source
                                            var displayName = musicList.GetDisplayName(indexId) ?? $"Music_{indexId}";
                                            // Without a MusicList name, index 42 is stored as
                                            // "Music_42", a form the generic-name pattern in
                                            // ApplyDatabaseNames also accepts.
                                            _soundDatabase.SetName(fileId.Value, displayName);
                                            imported++;
                                        }
                                    }
                                }
                            }
                        }

                        StatusText = $"✓ Combined MusicList ({count} entries) with FileID mapping\n" +
                                     $"Created {imported} name mappings";
                    }
                    else
                    {
                        StatusText = "✗ Failed to parse MusicList.json";
                    }
                }

                // This runs after either branch, including a failed MusicList parse, and the +=
                // keeps whatever status that branch set.
                var namesApplied = ApplyDatabaseNames();
                DatabaseStatus = $"{_soundDatabase.Count} names loaded";
                StatusText += $"\n{namesApplied} names applied to current file";

            }
            catch (Exception ex)
            {
                StatusText = $"✗ Failed to import: {ex.Message}";
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Forces a full UI refresh by recreating the collection.
        /// This ensures all bindings update when name resolution changes.
        /// </summary>
        private void RefreshDisplayedSounds()
        {
            // The guard checks _allSounds, while the refresh itself works on Sounds.
            if (_allSounds.Count == 0) return;

            // Recreate the collection to trigger PropertyChanged on all items
            var snapshot = Sounds.ToList();
            // ToList takes a separate copy, so Replace is never handed the live list it is
            // replacing.
            Sounds.Replace(snapshot);
        }

        /// <summary>
        /// The database is the SINGLE SOURCE OF TRUTH for sound names.
        /// MusicList, BIN mappings, and PCK extraction are used to populate
        /// the database — which then overrides generic names.
        /// </summary>
        private int ApplyDatabaseNames()
        {
            // While no database is loaded, no entry is touched and the count is zero.
            if (!_soundDatabase.IsLoaded)
                return 0;

            int applied = 0;
            // Only names that look generic are replaced: empty ones, ones starting with "Sound "
            // or "Music ID ", or letters, underscores and parentheses followed by "_" and digits.
            // For example "Music_42" and "play_music_7" qualify, but "Main Theme" and "Track 2" do
            // not. Matching ignores case, and the loop covers Sounds only.
            foreach (var sound in Sounds)
            {
                // Always check the database first — it overrides hardcoded/generic names.
                if (string.IsNullOrEmpty(sound.Name) || sound.Name.StartsWith("Sound ") || sound.Name.StartsWith("Music ID ") || Regex.IsMatch(sound.Name, @"^[a-z_()]+_\d+$", RegexOptions.IgnoreCase))
                {
                    var dbName = _soundDatabase.GetName(sound.FileId);
                    // Database values that are file names (.wem, .wav, .ogg, .mp3) are never
                    // applied, so a file name can't replace a generic label.
                    if (!string.IsNullOrEmpty(dbName) &&
                        !dbName.EndsWith(".wem", StringComparison.OrdinalIgnoreCase) &&
                        !dbName.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) &&
                        !dbName.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase) &&
                        !dbName.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
                    {
                        // If the entry is subscribed to OnSoundEntryPropertyChanged, the refresh
                        // also writes the same name back to the database.
                        sound.Name = dbName;
                        sound.RefreshName();
                        applied++;
                    }
                }
            }
            return applied;
        }

        /// <summary>
        /// Resolve index_id for a sound using both the JSFB lookup and music database.
        /// The new NCS.exe format uses FileId = 1,080,000,000 + index_id directly.
        /// </summary>
        private void ResolveIndexId(SoundEntry entry, uint fileId)
        {
            // 1. JSFB FileID → index_id
            if (_fileIdToIndex.TryGetValue(fileId, out var indexId))
            {
                // The first source that knows the FileId wins; the database and the numeric range
                // are not consulted afterwards.
                entry.IndexId = indexId;
                entry.IsIndexResolved = true;
            }
            // 2. Database FileID → MusicInfo
            else
            {
                // The database is used only when the FileId-to-index lookup has no entry for this
                // FileId.
                var musicInfo = _soundDatabase.GetMusicInfo(fileId);
                if (musicInfo != null)
                {
                    entry.IndexId = musicInfo.IndexId;
                    entry.IsIndexResolved = true;
                }
                // 3. New NCS.exe format: FileId = 1,080,000,000 + index_id
                //    This is a direct 1:1 mapping — no external file needed!
                else if (fileId >= CustomMusicPckService.FILEID_BASE && fileId < 1580000000)
                {
                    // The upper bound keeps fileId below int.MaxValue, so the int cast can't wrap.
                    // For example, FileId 1,080,000,042 gives directId 42, and MUSIC_ID_OFFSET is
                    // then added to it.
                    var directId = (int)fileId - 1080000000;
                    entry.IndexId = directId + CustomMusicPckService.MUSIC_ID_OFFSET; // New NCS base
                    entry.IsIndexResolved = true;
                }
            }

            // Try to resolve name from the MusicList
            if (entry.IsIndexResolved && _musicList.IsLoaded)
            {
                // A MusicList name replaces whatever name the entry had, generic or not.
                var displayName = _musicList.GetDisplayName(entry.IndexId);
                if (!string.IsNullOrEmpty(displayName))
                    entry.Name = displayName;
            }

            // User label overrides by index_id
            if (entry.IsIndexResolved && _labelOverrides.IsLoaded)
            {
                // Index-based labels run after the MusicList step, so a label wins over a
                // MusicList name.
                var label = _labelOverrides.GetLabel(entry.IndexId);
                if (!string.IsNullOrEmpty(label))
                    entry.Name = label;
            }

            // Only override the name if it is still purely generic
            if (entry.IsIndexResolved && entry.Name.StartsWith("Sound "))
            {
                // For example, an entry named "Sound 12" that resolved to IndexId 42 and got no
                // MusicList name or label becomes "Music ID 42" in category Music. An entry that
                // was already renamed keeps its name but still gets category Music if it had none.
                entry.Name = $"Music ID {entry.IndexId}";
                entry.Category = "Music";
            }
            // Set category to Music if this is a music entry
            else if (entry.IsIndexResolved && string.IsNullOrEmpty(entry.Category))
            {
                entry.Category = "Music";
            }

            // User label overrides by FileID win over everything else
            if (_labelOverrides.IsLoaded)
            {
                // This uses entry.FileId rather than the fileId argument, and it runs even when no
                // index id was resolved.
                var fileLabel = _labelOverrides.GetLabelByFileId(entry.FileId);
                if (!string.IsNullOrEmpty(fileLabel))
                    entry.Name = fileLabel;
            }
        }

        /// <summary>
        /// Cleans up Wwise event names for readability.
        /// Transforms "Play_Music_Title_Screen_2K25_Main_Theme" into "Music Title Screen 2K25 Main Theme"
        /// </summary>
        private static string FormatEventName(string eventName)
        {
            // Remove Play_ or Stop_ prefix
            if (eventName.StartsWith("Play_", StringComparison.Ordinal))
                eventName = eventName.Substring(5);
            else if (eventName.StartsWith("Stop_", StringComparison.Ordinal))
                eventName = "Stop " + eventName.Substring(5);

            // Replace underscores with spaces for better readability
            return eventName.Replace('_', ' ');
        }

        /// <summary>
        /// Apply saved replacement data to sound entries.
        /// </summary>
        private int ApplyReplacementData()
        {
            int applied = 0;
            foreach (var sound in Sounds)
            {
                // Entries with no stored replacement keep their current ReplacedSound value; it is
                // not cleared.
                var replacedSound = _soundDatabase.GetReplacement(sound.FileId);
                if (!string.IsNullOrEmpty(replacedSound))
                {
                    sound.ReplacedSound = replacedSound;
                    applied++;
                }
            }
            return applied;
        }

        /// <summary>
        /// Handles individual sound entry name changes.
        /// Auto-saves the entry to the database when renamed.
        /// </summary>
        private void OnSoundEntryPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Changes to any other property are ignored, so only renames reach the database.
            if (e.PropertyName == nameof(SoundEntry.Name))
            {
                if (sender is SoundEntry entry)
                {
                    // A null name becomes empty, which the blank check below then rejects.
                    var cleanName = entry.Name?.Trim() ?? "";

                    // Don't save if it's a .wem/.wav/.ogg/.mp3 filename (ResolveWemFilenames can set these)
                    if (cleanName.EndsWith(".wem", StringComparison.OrdinalIgnoreCase) ||
                        cleanName.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ||
                        cleanName.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase) ||
                        cleanName.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
                    {
                        return; // Skip — this is a .wem placeholder, not a real name
                    }

                    // FileId zero and blank names are never saved. For example, renaming an entry
                    // to " Intro " stores "Intro".
                    if (entry.FileId > 0 && !string.IsNullOrWhiteSpace(cleanName))
                    {
                        _soundDatabase.SetName(entry.FileId, cleanName);
                        DatabaseStatus = $"{_soundDatabase.Count} names (auto-saved)";
                    }
                }
            }
        }

        /// <summary>
        /// Unsubscribes from all sound entry property changed events.
        /// </summary>
        private void UnsubscribeFromSoundEntries()
        {
            foreach (var sound in Sounds)
            {
                // Only entries currently in Sounds are detached. Removing a handler that was never
                // attached has no effect in C#.
                sound.PropertyChanged -= OnSoundEntryPropertyChanged;
            }
        }

        /// <summary>
        /// Format TimeSpan as MM:SS or H:MM:SS for long tracks
        /// </summary>
        private static string FormatTime(TimeSpan time)
        {
            // For example, 3 minutes 25 seconds gives "03:25" and 1 h 2 min 3 s gives "1:02:03",
            // with the hour left unpadded.
            if (time.TotalHours >= 1)
                return time.ToString(@"h\:mm\:ss");
            return time.ToString(@"mm\:ss");
        }

        private static TopLevel? GetTopLevel()
        {
            if (Avalonia.Application.Current?.ApplicationLifetime is
                Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            {
                // A non-desktop lifetime, or a desktop that has no main window yet, gives null,
                // and each caller here treats null as "do nothing".
                return desktop.MainWindow;
            }
            return null;
        }

        /// <summary>
        /// One-time setup: prompt the user (with friendly instructions) to select
        /// their Wwise 2015/2016 project file. This is used as the BE encode
        /// backend for older WWE titles (SvR 11 / WWE '12 / '13) that don't
        /// accept Wwise 2025 RIFF BE.
        /// </summary>
        private async Task<bool> PromptForLegacyWwiseProjectAsync()
        {
            var topLevel = GetTopLevel();
            // False tells the caller that no project path was stored.
            if (topLevel == null) return false;

            StatusText = "First-time setup: pick your Wwise 2015 project (.wproj) for legacy BE encoding…";

            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Select your Wwise 2015/2016 project (.wproj) — one-time setup for SvR 11 / WWE '12 / '13",
                AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType("Wwise Project") { Patterns = new[] { "*.wproj" } } }
            });

            if (files.Count == 0)
            {
                StatusText = "Legacy encode cancelled — no project selected.";
                return false;
            }

            var wprojPath = files[0].Path.LocalPath;
            if (!File.Exists(wprojPath))
            {
                StatusText = "Selected file doesn't exist: " + wprojPath;
                return false;
            }

            // Store in AppSettings
            AppSettingsService.Update(s =>
            {
                // The platform falls back to "Windows" only when it is empty, so an existing
                // platform choice is kept.
                s.LegacyWwiseProjectPath = wprojPath;
                if (string.IsNullOrEmpty(s.LegacyWwisePlatform)) s.LegacyWwisePlatform = "Windows";
            });

            StatusText = "Wwise 2015 project set: " + Path.GetFileName(wprojPath) + ". Retrying encode…";
            // True tells the caller that a project path is now stored in the settings.
            return true;
        }

        public void Dispose()
        {
            // Setting the flag first makes any later Dispose call return straight away.
            if (_disposed) return;
            _disposed = true;
            // Label overrides are saved before any service is torn down.
            _labelOverrides.Save();
            _gameCache?.Dispose();
            _gameCache = null;
            // Each token source is cancelled before it is disposed, so work watching it sees the
            // cancellation. ObjectDisposedException from an already-disposed source is caught so
            // the rest of the teardown still runs.
            try { _loadCts?.Cancel(); } catch (ObjectDisposedException) { }
            _loadCts?.Dispose();
            try { _predictiveDecodeCts?.Cancel(); } catch (ObjectDisposedException) { }
            _predictiveDecodeCts?.Dispose();
            try { _playCts?.Cancel(); } catch (ObjectDisposedException) { }
            _playCts?.Dispose();
            try { _transcribeCts?.Cancel(); } catch (ObjectDisposedException) { }
            _transcribeCts?.Dispose();
            // Playback is stopped before its service is disposed.
            Stop();
            _audioPlayback.Dispose();
            _vgmStream.Dispose();
            _transcribeService.Dispose();
            _titantron.Dispose();
            // Cleanup runs on the thread pool without being awaited. Dispose returns at once, and
            // any exception from the cleanup is discarded.
            _ = Task.Run(() => { try { CleanupExtractedFiles(); } catch { } });
            _searchIndex.Clear();
            _indexedPckData.Clear();
            System.GC.SuppressFinalize(this);
        }
    }
}
