/*
 * Loads a chosen sound file into the view model's sound list. A file picker or a game browser
 * dialog supplies a path to LoadFileAsync. LoadFileAsync cancels any earlier load, clears the
 * previous entries and extracted files, re-detects vgmstream and then hands off by file content to
 * the WBND, AKPK or generic vgmstream loader. On success, every loader subscribes
 * OnSoundEntryPropertyChanged to its SoundEntry objects before replacing Sounds. The AKPK loader
 * shows placeholder entries at once and finishes name resolution on a background task. Static
 * helpers read a WEM codec from its RIFF or RIFX header, fold codec names into families and choose
 * category filters per bank name.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using NAudio.Wave;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoundFactory.Models;
using SoundFactory.Services;
using SoundFactory.Views;

namespace SoundFactory.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
    {
        #region Commands

        /// <summary>
        /// Opens a file dialog and loads the selected file.
        /// </summary>
        [RelayCommand]
        private async Task OpenFileAsync()
        {
            // A null top level leaves no window to host the picker, so the command quietly does
            // nothing.
            var topLevel = GetTopLevel();
            if (topLevel == null) return;

            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Open Sound Container",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Sound Containers")
                    {
                        // The .xwb extension handled later in LoadRegularFileAsync is not in these
                        // patterns and arrives only through the "All Files" filter.
                        Patterns = new[] { "*.pck", "*.bnk", "*.wbnd", "*.wem", "*.wav", "*.ogg", "*.xma" }
                    },
                    new FilePickerFileType("Wwise Files")
                    {
                        Patterns = new[] { "*.pck", "*.bnk", "*.wbnd", "*.wem" }
                    },
                    new FilePickerFileType("All Files")
                    {
                        Patterns = new[] { "*.*" }
                    }
                }
            });

            // The list is empty when the user cancels, and with AllowMultiple false only the first
            // item can matter.
            if (files.Count > 0)
            {
                // LocalPath can be empty for a non-file URI; such picks are skipped rather than
                // passed to the loader.
                var filePath = files[0].Path.LocalPath;
                if (!string.IsNullOrEmpty(filePath))
                {
                    await LoadFileAsync(filePath);
                }
            }
        }

        /// <summary>
        /// Opens the Steam game browser window.
        /// </summary>
        [RelayCommand]
        private async Task BrowseSteamGamesAsync()
        {
            // ShowDialog needs an owning Window, so the command returns without opening anything
            // when the top level is not a Window.
            if (GetTopLevel() is not global::Avalonia.Controls.Window ownerWindow)
                return;

            var browser = new SteamBrowserWindow();
            // The dialog yields a file path, or null or empty when it is closed without a choice,
            // and then nothing is loaded.
            var result = await browser.ShowDialog<string?>(ownerWindow);

            if (!string.IsNullOrEmpty(result))
            {
                await LoadFileAsync(result);
            }
        }

        /// <summary>
        /// Loads and parses the specified file.
        /// </summary>
        [RelayCommand]
        private async Task LoadFileAsync(string filePath)
        {
            // A missing path only changes the status text; nothing is cleared, so the previously
            // loaded file stays on screen.
            if (!File.Exists(filePath))
            {
                StatusText = $"File not found: {filePath}";
                return;
            }

            // Cancel previous load
            _loadCts?.Cancel();
            // Each load owns a fresh source whose token is captured in ct, so the next call to
            // this method can cancel a load that is still awaiting.
            _loadCts = new CancellationTokenSource();
            var ct = _loadCts.Token;

            // Clean up previously extracted PCK files
            CleanupExtractedFiles();

            // Progress restarts at zero; the finally block sets it to 100 on every exit from the
            // try.
            IsLoading = true;
            LoadProgress = 0;

            // Unsubscribe from old entries
            UnsubscribeFromSoundEntries();
            // The list is emptied before the new name and title are set, so old entries never
            // appear under the new file name.
            Sounds.Clear();

            CurrentFilePath = filePath;
            CurrentFileName = Path.GetFileName(filePath);
            WindowTitle = $"SoundFactory 1.05 - {CurrentFileName}";
            StatusText = $"Loading {CurrentFileName}...";

            try
            {
                // Verify vgmstream is available. Detecting again lets a path chosen on the Settings
                // page since the start take effect.
                _vgmStream.Detect();
                // The availability flag and path are copied into bound properties after every
                // detection, so the UI reflects the current executable state.
                VgmStreamAvailable = _vgmStream.IsAvailable;
                VgmStreamPath = _vgmStream.ExecutablePath;

                // This check runs before the format branches, so WBND and AKPK files also stop
                // here when vgmstream is missing; the return still passes through finally.
                if (!VgmStreamAvailable)
                {
                    StatusText = "ERROR: vgmstream-cli.exe not found!\n\n" +
                        "To fix this:\n" +
                        "1. Download vgmstream from: https://github.com/vgmstream/vgmstream/releases\n" +
                        "2. Get 'vgmstream-win64.zip' (or win32 for 32-bit)\n" +
                        "3. Extract vgmstream-cli.exe to the 'vgmstream' folder next to this app\n\n" +
                        $"Expected location: {Path.Combine(AppContext.BaseDirectory, "vgmstream", "vgmstream-cli.exe")}";
                    IsLoading = false;
                    return;
                }

                // Check if this is a Wwise BANKHASH_LIST container (.wbnd)
                if (WbndBankService.IsWbndFile(filePath))
                {
                    // The WBND test runs before the AKPK test, and the first matching test decides
                    // which loader runs.
                    await LoadWbndFileAsync(filePath, ct);
                    return;
                }

                // Check if this is a Wwise AKPK container (.pck)
                if (WwisePckService.IsAkpkFile(filePath))
                {
                    // The flag is raised here before the loader starts; LoadPckFileAsync sets and
                    // raises it again once the header is parsed.
                    _isPckFile = true;
                    OnPropertyChanged(nameof(IsPckFile));
                    await LoadPckFileAsync(filePath, ct);
                    return;
                }

                // Any file that is neither WBND nor AKPK clears the flag before the vgmstream path
                // runs.
                _isPckFile = false;
                OnPropertyChanged(nameof(IsPckFile));

                // Handle regular audio files through vgmstream
                await LoadRegularFileAsync(filePath, ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from any awaited loader step lands here instead of showing as an
                // error.
                StatusText = "Loading cancelled.";
            }
            catch (Exception ex)
            {
                // Other failures show only the exception message; the cleared list stays empty.
                StatusText = $"Error loading file: {ex.Message}";
            }
            finally
            {
                // Runs after every path, early returns included; for AKPK files the background
                // name resolution can still be running after this point.
                IsLoading = false;
                LoadProgress = 100;
            }
        }

        /// <summary>
        /// Case-insensitive substring test, e.g. "Music_Custom.PCK" gives true, and "music.pck"
        /// itself gives true too, which is why callers pair it with IsMusicBank.
        /// </summary>
        private static bool IsMusicPckFile(string fileName)
        {
            string lower = fileName.ToLowerInvariant();
            return lower.Contains("music") && lower.EndsWith(".pck");
        }

        private static bool IsMusicBank(string fileName)
        {
            // Only the exact name music.pck counts, in any letter case.
            return fileName.Equals("music.pck", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the set of allowed WwiseEventCategory values for a given bank file name.
        /// Used to filter out non-music sounds from music banks.
        /// </summary>
        private static HashSet<MusicBankParser.WwiseEventCategory> GetAllowedCategoriesForBank(string bankFileName)
        {
            // Lower-casing makes every comparison below case-insensitive.
            var lower = bankFileName.ToLowerInvariant();
            if (lower == "music.pck")
                return new HashSet<MusicBankParser.WwiseEventCategory>
                {
                    MusicBankParser.WwiseEventCategory.Music,
                    MusicBankParser.WwiseEventCategory.Hub,
                    MusicBankParser.WwiseEventCategory.Entrance,
                    MusicBankParser.WwiseEventCategory.Scene
                };
            // Prefix tests run in order and the first match wins, e.g. "lines_02.pck" allows only
            // Scene; any name starting with "ra" also lands here.
            if (lower.StartsWith("lines") || lower.StartsWith("ssvo") || lower.StartsWith("commentary") || lower.StartsWith("ra"))
                return new HashSet<MusicBankParser.WwiseEventCategory> { MusicBankParser.WwiseEventCategory.Scene };
            if (lower.StartsWith("arena"))
                return new HashSet<MusicBankParser.WwiseEventCategory> { MusicBankParser.WwiseEventCategory.Hub, MusicBankParser.WwiseEventCategory.Scene };
            // An empty set allows no category at all, so every sound from these banks is filtered
            // out.
            if (lower.StartsWith("sfx") || lower.StartsWith("amb"))
                return new HashSet<MusicBankParser.WwiseEventCategory>(); // No music
            // Default for other banks: allow Music and Scene
            return new HashSet<MusicBankParser.WwiseEventCategory>
            {
                MusicBankParser.WwiseEventCategory.Music,
                MusicBankParser.WwiseEventCategory.Scene
            };
        }

        /// <summary>
        /// Returns null for any unreadable, too-short or unrecognized file, including when an
        /// exception is thrown.
        /// </summary>
        private static string? DetectWemCodec(string wemPath)
        {
            try
            {
                using var fs = new FileStream(wemPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                // Files under 44 bytes are rejected before any bytes are read.
                if (fs.Length < 44) return null;

                // At most the first 512 bytes are read, so a fmt chunk that starts beyond the
                // buffer is never found and the result is null.
                var buf = new byte[Math.Min(512, (int)fs.Length)];
                fs.Read(buf, 0, buf.Length);

                bool isRIFX;
                // RIFF marks little-endian data and RIFX big-endian data; the flag picks the byte
                // order for chunk sizes and the format tag.
                if (buf[0] == 'R' && buf[1] == 'I' && buf[2] == 'F' && buf[3] == 'F')
                    isRIFX = false;
                else if (buf[0] == 'R' && buf[1] == 'I' && buf[2] == 'F' && buf[3] == 'X')
                    isRIFX = true;
                else
                    return null;

                if (buf[8] != 'W' || buf[9] != 'A' || buf[10] != 'V' || buf[11] != 'E')
                    return null;

                // Chunks start after the 12-byte header made of the magic, the size and the WAVE
                // form type.
                int pos = 12;
                while (pos + 8 <= buf.Length)
                {
                    string fourcc = System.Text.Encoding.ASCII.GetString(buf, pos, 4);
                    // Each chunk header is a four-character code followed by a 32-bit size in the
                    // file's byte order.
                    uint chunkSize = isRIFX ? ReadU32Be(buf, pos + 4) : BitConverter.ToUInt32(buf, pos + 4);

                    if (fourcc == "fmt ")
                    {
                        // The two-byte format tag must lie inside the buffer, otherwise the walk
                        // moves on past this chunk.
                        if (pos + 8 + 2 <= buf.Length)
                        {
                            ushort fmtTag = isRIFX
                                ? (ushort)((buf[pos + 8] << 8) | buf[pos + 9])
                                : BitConverter.ToUInt16(buf, pos + 8);
                            // The tag is mapped to a codec name by WwiseUtilities, and the first
                            // fmt chunk found decides the result.
                            return WwiseUtilities.GetCodecFromFormatTag(fmtTag);
                        }
                    }

                    // Skips header plus body and pads to an even offset, e.g. a chunk at 12 with
                    // size 25 gives 45, which rounds up to 46.
                    pos += 8 + (int)chunkSize;
                    if (pos % 2 == 1) pos++;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Big-endian read, e.g. bytes 00 00 01 2C give 300.
        /// </summary>
        private static uint ReadU32Be(byte[] buf, int offset)
        {
            return ((uint)buf[offset] << 24) | ((uint)buf[offset + 1] << 16) |
                   ((uint)buf[offset + 2] << 8) | buf[offset + 3];
        }

        /// <summary>
        /// Folds the many codec spellings into five families, or null when nothing matches.
        /// </summary>
        private static string? NormalizeCodecFamily(string? codec)
        {
            if (string.IsNullOrEmpty(codec))
                return null;

            // Upper-casing makes the tests case-insensitive, so "0xFFFF" is compared as "0XFFFF".
            string normalized = codec.ToUpperInvariant();
            // Order matters: a name containing both OPUS and VORBIS counts as Opus.
            if (normalized.Contains("OPUS")) return "Opus";
            if (normalized.Contains("VORBIS") || normalized == "0XFFFE" || normalized == "0XFFFF") return "Vorbis";
            // Only exact matches count here, so a string such as "PCM16" falls through and ends as
            // null.
            if (normalized == "PCM" || normalized == "0X0001") return "PCM";
            if (normalized.Contains("ADPCM")) return "ADPCM";
            if (normalized.Contains("XMA")) return "XMA";
            // Unrecognized names give null, the same result as a null or empty input.
            return null;
        }

        /// <summary>
        /// Builds one list of the music tracks across the music PCKs of a game, either from the
        /// cached search index or by parsing filePath.
        /// </summary>
        private async Task LoadCombinedMusicViewAsync(string filePath, CancellationToken ct)
        {
            StatusText = "Loading music library...";
            _allSounds.Clear();
            _fileIdToEventName.Clear();

            // An empty directory string makes the directory scan below fail its existence check.
            string dir = Path.GetDirectoryName(filePath) ?? "";

            // Collect music PCK file paths for tagging entries
            var musicPckPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The selected game's PCK list takes precedence; the directory of filePath is scanned
            // only when no game is selected.
            if (SelectedGame != null)
            {
                foreach (var pckFile in SelectedGame.PckFiles)
                {
                    // Names containing "music" count, except music.pck itself.
                    if (IsMusicPckFile(pckFile.FileName) && !IsMusicBank(pckFile.FileName))
                        musicPckPaths.Add(pckFile.FullPath);
                }
            }
            else if (Directory.Exists(dir))
            {
                foreach (var pckFile in Directory.GetFiles(dir, "*.pck"))
                {
                    string fileName = Path.GetFileName(pckFile);
                    if (IsMusicPckFile(fileName) && !IsMusicBank(fileName))
                        musicPckPaths.Add(pckFile);
                }
            }

            // Without any music PCK paths nothing is cleared from Sounds; only the status text
            // changes.
            if (musicPckPaths.Count == 0)
            {
                StatusText = "No music audio PCKs found";
                return;
            }

            // ==== Use cached search index if available ====
            List<SoundEntry> entries;
            // The cached path needs both the ready flag and some parsed PCK data; otherwise only
            // filePath is parsed below.
            if (_searchIndexReady && _indexedPckData.Count > 0)
            {
                // Build the full search index once from the cached PCK data.
                if (!_searchIndexFullyBuilt)
                {
                    // Rebuilt from every cached PCK, not only the music ones; the filter below
                    // narrows it.
                    _searchIndex.Clear();
                    foreach (var (path, info) in _indexedPckData)
                    {
                        _searchIndex.AddRange(BuildEntriesFromPckInfo(info, path));
                    }

                    // Later calls skip the rebuild and only filter the existing index.
                    _searchIndexFullyBuilt = true;
                }

                // Entries without a source path, or from PCKs outside the music set, are dropped.
                entries = _searchIndex
                    .Where(e => !string.IsNullOrEmpty(e.SourceFilePath) && musicPckPaths.Contains(e.SourceFilePath))
                    .ToList();
            }
            else
            {
            StatusText = $"Parsing {Path.GetFileName(filePath)}...";
            entries = new List<SoundEntry>();

            await Task.Run(() =>
            {
                string pckName = Path.GetFileName(filePath);

                // music.pck itself yields no entries, so the list stays empty and the empty-result
                // message is shown.
                if (IsMusicBank(pckName))
                    return;

                try
                {
                    // A null parse result leaves the list empty; exceptions are swallowed by the
                    // catch below.
                    var pckInfo = WwisePckService.ParsePck(filePath);
                    if (pckInfo == null) return;

                    // Fills codec, rate and length per WEM from the headers so the entries below
                    // can copy them.
                    WwisePckService.ReadAllWemInfoFast(filePath, pckInfo);

                    // Cache the parsed data
                    _indexedPckData[filePath] = pckInfo;
                    // The game cache is updated only when one exists.
                    _gameCache?.UpdatePck(filePath, pckInfo);

                    // The position is taken before filtering, so SubsongIndex is the 1-based place
                    // in the full embedded list, e.g. the third file gives 3 even if an earlier
                    // one was skipped.
                    foreach (var (embFile, idx) in pckInfo.EmbeddedFiles
                        .Select((e, i) => (e, i))
                        .Where(x => x.e.FileType == EmbeddedFileType.WEM && x.e.Size > 0))
                    {
                        var entry = new SoundEntry
                        {
                            SubsongIndex = idx + 1,
                            FileId = embFile.FileId,
                            FileSize = embFile.Size,
                            SlotSize = embFile.SlotSize,
                            DataOffset = embFile.Offset,
                            SampleRate = embFile.SampleRate,
                            Channels = embFile.Channels,
                            Codec = !string.IsNullOrEmpty(embFile.Codec) ? embFile.Codec : "WEM",
                            TotalSamples = embFile.TotalSamples > 0 ? embFile.TotalSamples : (embFile.SampleRate > 0 ? (long)(embFile.DurationSeconds * embFile.SampleRate) : 0),
                            SourceFilePath = filePath,
                            Name = $"Sound {embFile.FileId}"
                        };

                        // A FileId found in _fileIdToIndex marks the entry's index as resolved.
                        if (_fileIdToIndex.TryGetValue(embFile.FileId, out int idValue))
                        {
                            entry.IndexId = idValue;
                            entry.IsIndexResolved = true;
                        }

                        // The music list name is used only for resolved entries and only when the
                        // list is loaded and gives a non-empty name.
                        if (entry.IsIndexResolved && _musicList.IsLoaded)
                        {
                            string? name = _musicList.GetDisplayName(entry.IndexId);
                            if (!string.IsNullOrEmpty(name))
                                entry.Name = name;
                        }

                        // A resolved entry still named with the placeholder gets "Music ID n"
                        // instead.
                        if (entry.Name.StartsWith("Sound ") && entry.IsIndexResolved)
                        {
                            entry.Name = $"Music ID {entry.IndexId}";
                        }

                        // Resolved IDs of 3000 or more go to Custom, lower ones to Music, e.g.
                        // 3012 gives Custom; unresolved entries take the PCK name without
                        // extension.
                        entry.Category = entry.IsIndexResolved
                            ? (entry.IndexId >= 3000 ? "Custom" : "Music")
                            : Path.GetFileNameWithoutExtension(filePath);
                        entries.Add(entry);
                    }
                }
                catch (Exception) { /* skip unreadable PCKs */ }
            }, ct);
            }
            // Cancellation is checked only after the background work, so a cancelled parse still
            // completes before this throws.
            ct.ThrowIfCancellationRequested();

            if (entries.Count == 0)
            {
                StatusText = "No music audio entries found";
                return;
            }

            // ==== Display ====
            // Cache music.pck path (if present)
            string musicPckCandidate = Path.Combine(dir, "music.pck");
            // The music.pck path is remembered only when the file exists in the same directory.
            if (File.Exists(musicPckCandidate))
                _lastParsedMusicPckPath = musicPckCandidate;

            IsMultiFileMode = true;

            // Use the cached PCK info of the first entry's source (no re-parsing)
            string? sourcePckPath = entries.FirstOrDefault()?.SourceFilePath;
            if (sourcePckPath != null)
            {
                // The first entry's source decides _currentPckInfo, which stays unchanged when
                // that path was never cached.
                _indexedPckData.TryGetValue(sourcePckPath, out _currentPckInfo);
            }

            // _allSounds is cleared again here before it is filled with the final entries.
            _allSounds.Clear();
            _allSounds.AddRange(entries);
            foreach (var entry in entries)
                entry.PropertyChanged += OnSoundEntryPropertyChanged;

            Sounds.Replace(entries);

            // Music first, Custom second, then all other groups in their grouping order.
            var categories = entries
                .GroupBy(e => e.Category)
                .OrderBy(g => g.Key == "Music" ? 0 : (g.Key == "Custom" ? 1 : 2))
                .ToList();
            // "All" always leads the list and carries the total count.
            var catItems = new List<CategoryItem> { new("All", entries.Count) };
            foreach (var cat in categories)
                catItems.Add(new CategoryItem(cat.Key, cat.Count()));
            Categories.Replace(catItems);
            SelectedCategory = null;

            // Counts entries whose names are neither placeholder form.
            int lookedUp = entries.Count(e => !e.Name.StartsWith("Sound ") && !e.Name.StartsWith("Music ID "));
            int pckCount = musicPckPaths.Count;
            int customCount = entries.Count(e => e.Category == "Custom");
            StatusText = $"Music Library: {entries.Count} tracks across {pckCount} PCKs • {lookedUp} named" +
                         (customCount > 0 ? $" • {customCount} custom" : "");

            // Selecting the first sound gives the detail view something to show right away.
            if (Sounds.Count > 0)
                SelectedSound = Sounds[0];
        }

        #endregion

        #region WBND Bank File Loading

        /// <summary>
        /// Reads a WBND bank and turns each of its entries into a SoundEntry, preferring database
        /// names over stored ones.
        /// </summary>
        private async Task LoadWbndFileAsync(string filePath, CancellationToken ct)
        {
            StatusText = "Parsing WBND bank file...";
            
            _allSounds.Clear();
            // Categories are emptied first so the list never shows those of the previous file
            // while parsing runs.
            Categories.Replace(null!);
            SelectedCategory = null;

            _isPckFile = false;
            OnPropertyChanged(nameof(IsPckFile));

            var wbndService = new Services.WbndBankService();
            // Parsing runs on the thread pool; the token only prevents the task from starting.
            var wbndFile = await Task.Run(() => wbndService.Parse(filePath), ct);

            // The parsed file is kept for later use, even when it holds no entries.
            _currentWbndFile = wbndFile;

            // A null result and an empty bank lead to the same message and an empty list.
            if (_currentWbndFile == null || _currentWbndFile.Entries.Count == 0)
            {
                StatusText = "No sounds found in WBND file.";
                return;
            }

            LoadProgress = 30;
            StatusText = $"Found {_currentWbndFile.Entries.Count} sounds in {_currentWbndFile.Header.BankName}...";

            // Convert WBND entries to SoundEntry objects
            var soundEntries = new List<SoundEntry>();
            // One counter gives the 0-based Index and WbndEntryIndex and the 1-based SubsongIndex.
            int index = 0;

            foreach (var wbndEntry in _currentWbndFile.Entries)
            {
                // Checked once per entry, so a cancelled load stops partway through the
                // conversion.
                ct.ThrowIfCancellationRequested();

                // TotalSamples is duration times rate, e.g. 1.5 s at 48000 Hz gives 72000.
                var entry = new SoundEntry
                {
                    Index = index,
                    FileId = wbndEntry.WwiseId,
                    Name = wbndEntry.Name,
                    Offset = wbndEntry.DataOffset,
                    Size = (int)wbndEntry.DataSize,
                    FileSize = wbndEntry.DataSize,
                    Category = _currentWbndFile.Header.BankName ?? "WBND Bank",
                    Codec = wbndEntry.Codec,
                    SampleRate = wbndEntry.SampleRate,
                    Channels = wbndEntry.Channels,
                    TotalSamples = (long)(wbndEntry.Duration * wbndEntry.SampleRate),
                    IsWbndEntry = true,
                    WbndEntryIndex = index,
                    SubsongIndex = index + 1,
                };

                // Check soundbank database for better name
                var dbName = _soundDatabase.GetName(wbndEntry.WwiseId);
                // A database name equal to the numeric ID as text, such as "12345" for ID 12345,
                // is treated as no name.
                if (!string.IsNullOrEmpty(dbName) && dbName != wbndEntry.WwiseId.ToString())
                {
                    entry.Name = dbName;
                }

                soundEntries.Add(entry);
                index++;
            }

            // Progress moves in fixed steps of 30, 60, 80 and 100, not in proportion to work done.
            LoadProgress = 60;

            _allSounds.Clear();
            _allSounds.AddRange(soundEntries);

            // Build categories
            var categories = soundEntries
                .GroupBy(s => s.Category)
                .OrderBy(g => g.Key);

            // All entries share the bank name as category, so the list is normally "All" plus one
            // bank entry.
            var catItems = new List<CategoryItem> { new("All", soundEntries.Count) };
            foreach (var cat in categories)
                catItems.Add(new CategoryItem(cat.Key ?? "Unknown", cat.Count()));
            Categories.Replace(catItems);

            LoadProgress = 80;

            // Subscriptions are added before the entries reach Sounds, so no edit from the view is
            // missed.
            foreach (var entry in soundEntries)
                entry.PropertyChanged += OnSoundEntryPropertyChanged;

            Sounds.Replace(soundEntries);
            LoadProgress = 100;
            // The Vorbis count checks each entry's codec for the substring "Vorbis".
            StatusText = $"✓ Loaded {_currentWbndFile.Header.BankName}: {soundEntries.Count} sounds ({_currentWbndFile.Entries.Count(e => e.Codec.Contains("Vorbis"))} Vorbis)";
        }

        #endregion

        #region PCK File Loading (Fast - Header Parse Only)
        /// <summary>
        /// Parses an AKPK header and WEM info, shows placeholder entries at once, then resolves
        /// names on a background task.
        /// </summary>
        private async Task LoadPckFileAsync(string filePath, CancellationToken ct)
        {
            StatusText = $"Loading {Path.GetFileName(filePath)}...";
            _allSounds.Clear();
            _fileIdToIndex.Clear();
            _fileIdToEventName.Clear();

            // Step 1: Parse the AKPK header
            var pckInfo = await Task.Run(() => WwisePckService.ParsePck(filePath), ct);
            // Codec, rate and length of each WEM from its header, for the list's Length column.
            await Task.Run(() => WwisePckService.ReadAllWemInfoFast(filePath, pckInfo), ct);

            // When the container has no embedded files, an error is shown and no state beyond the
            // cleared lists changes.
            if (pckInfo.EmbeddedFiles.Count == 0)
            {
                StatusText = "Error: No audio files found in PCK container.";
                return;
            }

            _currentPckInfo = pckInfo;

            // Create extracted directory (we'll fill it on-demand)
            _extractedPckDir = WwisePckService.GetTempExtractionDir(filePath);
            // The folder is created empty here and filled later as WEMs are extracted on demand.
            Directory.CreateDirectory(_extractedPckDir);
            _extractedWemFiles = new List<string>();

            _isPckFile = true;
            // Format and version texts come from the parsed header.
            FormatInfo = $"Wwise AKPK Container (v{pckInfo.Version})";
            TotalSounds = pckInfo.EmbeddedFiles.Count;
            DetectedWwiseVersion = $"v{pckInfo.Version} ({pckInfo.WwiseVersionEstimate})";
            OnPropertyChanged(nameof(IsPckFile));

            // Slot metadata for custom or music PCKs, if available
            string lowerFileName = Path.GetFileName(filePath).ToLowerInvariant();
            // Slot metadata is read only for names containing "custom" or "music"; a read failure
            // leaves it null.
            bool isCustomPck = lowerFileName.Contains("custom");
            PckSlotMetadata? slotMetadata = null;
            if (isCustomPck || lowerFileName.Contains("music"))
            {
                try
                {
                    slotMetadata = CustomMusicPckService.LoadMetadata(filePath);
                }
                catch { }
            }

            // Detect the game from a music.pck next to this file
            string? gameId = null;
            try
            {
                // The game is identified from a music.pck in the same folder; any failure leaves
                // gameId null.
                string? pckDir = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(pckDir))
                {
                    string musicPckPath = Path.Combine(pckDir, "music.pck");
                    if (File.Exists(musicPckPath))
                    {
                        var profile = MusicBankExtenderService.DetectGameProfile(musicPckPath);
                        if (!string.IsNullOrEmpty(profile.GameId))
                            gameId = profile.GameId;
                    }
                }
            }
            catch { }

            // The music list supplies names only when it is loaded for the same game, compared
            // case-insensitively.
            bool musicListMatchesGame = _musicList.IsLoaded && !string.IsNullOrEmpty(gameId) &&
                string.Equals(_musicList.LoadedGameName, gameId, StringComparison.OrdinalIgnoreCase);
            int namedCount = 0;

            // Step 2: Build entries with only offset/size data
            var entries = new List<SoundEntry>(pckInfo.EmbeddedFiles.Count);
            // The loop index counts every embedded file, so Index and SubsongIndex stay aligned
            // with the container table even when non-WEM files are skipped.
            for (int i = 0; i < pckInfo.EmbeddedFiles.Count; i++)
            {
                var embFile = pckInfo.EmbeddedFiles[i];
                if (embFile.FileType != EmbeddedFileType.WEM)
                    continue;

                // Without a stored header offset, entries are assumed to be 20 bytes apart, e.g. i
                // = 3 gives EntryTableOffset + 60.
                var entry = new SoundEntry
                {
                    FileId = embFile.FileId,
                    Name = $"Sound {embFile.FileId}",
                    SubsongIndex = i + 1,
                    Index = i,
                    Size = (int)embFile.Size,
                    Offset = embFile.Offset,
                    DataOffset = embFile.Offset,
                    EntryOffset = embFile.HeaderEntryOffset > 0
                        ? embFile.HeaderEntryOffset
                        : pckInfo.EntryTableOffset + i * 20,
                    FileSize = embFile.Size,
                    SlotSize = embFile.SlotSize,
                    Category = embFile.Category,
                    SampleRate = embFile.SampleRate,
                    Channels = embFile.Channels,
                    Codec = embFile.Codec,
                    TotalSamples = embFile.TotalSamples > 0 ? embFile.TotalSamples : (long)(embFile.DurationSeconds * embFile.SampleRate),
                    SourceFilePath = filePath
                };

                string? labelCandidate = null;

                // 1) .lookup override by FileId.
                labelCandidate = _labelOverrides.GetLabelByFileId(entry.FileId);

                // 2) Universal dictionary lookup by FileId. In the custom music range
                //    (1080000000+) only when the entry's game tag is absent or matches.
                bool isInCustomRange = entry.FileId >= CustomMusicPckService.FILEID_BASE && entry.FileId < 1580000000U;
                // The database is consulted only when the FileId override gave nothing and the
                // database is loaded.
                if (labelCandidate == null && _soundDatabase.IsLoaded)
                {
                    // Outside the custom range the database name is always taken; inside it only
                    // if the stored game tag is empty or equals the detected game.
                    if (!isInCustomRange ||
                        (_soundDatabase.GetGameTag(entry.FileId) is var gameTag &&
                        (string.IsNullOrEmpty(gameTag) ||
                        (!string.IsNullOrEmpty(gameId) &&
                        string.Equals(gameTag, gameId, StringComparison.OrdinalIgnoreCase)))))
                    {
                        labelCandidate = _soundDatabase.GetName(entry.FileId);
                    }
                }

                // 3) Custom music IDs (1080000000+).
                if (labelCandidate == null && isInCustomRange)
                {
                    // The upper bound of the range keeps this cast within int; e.g. FileId
                    // 1080000007 gives idx 7.
                    int idx = (int)entry.FileId - 1080000000;
                    // The derived ID is the slot index plus MUSIC_ID_OFFSET, and the slot metadata
                    // below can replace it.
                    entry.IndexId = idx + CustomMusicPckService.MUSIC_ID_OFFSET;
                    entry.IsIndexResolved = true;

                    // Resolve the exact music id from the slot metadata, if loaded.
                    if (slotMetadata != null)
                    {
                        // A negative result means the metadata has no entry for this FileId, so
                        // the derived ID stays.
                        int metaMusicId = slotMetadata.GetMusicId(entry.FileId);
                        if (metaMusicId >= 0)
                            entry.IndexId = metaMusicId;
                    }

                    // Override labels keyed by the music ID come before names from the music list.
                    labelCandidate = _labelOverrides.GetLabel(entry.IndexId);
                    // The music list name also requires a configured bake folder.
                    if (labelCandidate == null && musicListMatchesGame && !string.IsNullOrEmpty(AppSettingsService.Current.BakeFolderPath))
                    {
                        string? name = _musicList.GetDisplayName(entry.IndexId);
                        if (!string.IsNullOrWhiteSpace(name))
                            labelCandidate = name;
                    }
                    // The last fallback means every custom-range entry ends up with a label.
                    if (labelCandidate == null)
                        labelCandidate = $"Music ID {entry.IndexId}";
                }

                // Apply the label now if one was found at this stage.
                if (!string.IsNullOrWhiteSpace(labelCandidate))
                {
                    // The "Music ID n" fallback also counts as named here.
                    entry.Name = labelCandidate;
                    namedCount++;
                }

                // Subscribed before display, so view changes to any entry are observed.
                entry.PropertyChanged += OnSoundEntryPropertyChanged;

                entries.Add(entry);
            }

            // Show the skeleton entries immediately
            _allSounds.Clear();
            _allSounds.AddRange(entries);
            // Placeholder entries appear before any background work starts.
            Sounds.Replace(entries);
            // LoadIndexAndPckInfoAsync builds this file's category list.
            Categories.Replace(null!);
            // Categories stay empty until LoadIndexAndPckInfoAsync rebuilds them.
            SelectedCategory = null;

            if (Sounds.Count > 0)
                SelectedSound = Sounds[0];

            // Sounds.Count equals the number of WEM entries because non-WEM files were skipped.
            StatusText = namedCount > 0 ? $"Loaded {Sounds.Count} sounds • {namedCount} named — resolving more..." : $"Loaded {Sounds.Count} sounds — resolving names...";

            // Step 3: Resolve remaining names in the background.
            _ = Task.Run(async () =>
            {
                // This task is not awaited; LoadFileAsync's finally runs before it ends.
                int resolved = 0;
                // FileId labels are reapplied only when the lookup filter has entries.
                if (_lookupFilter != null && _lookupFilter.Count > 0)
                {
                    // Apply labels immediately for all matching FileIds.
                    foreach (var entry in entries)
                    {
                        var label = _labelOverrides.GetLabelByFileId(entry.FileId);
                        if (!string.IsNullOrWhiteSpace(label))
                        {
                            entry.Name = label;
                            resolved++;
                        }
                    }
                }
                // NamedCount is changed through the UI dispatcher because this code runs on a pool
                // thread.
                Dispatcher.UIThread.Post(() => NamedCount += resolved);

                // Step 4: index IDs, names and the category list; then names via database and
                // custom IDs.
                await LoadIndexAndPckInfoAsync(filePath, entries, pckInfo,
                    () => Task.Run(() => AutoResolveNames(entries)), ct);
            }, ct);
        }
        #endregion

        #region Regular File Loading

        /// <summary>
        /// Hands any other file to vgmstream and lists its subsongs.
        /// </summary>
        private async Task LoadRegularFileAsync(string filePath, CancellationToken ct)
        {
            // Clear PCK state
            _allSounds.Clear();
            Categories.Replace(null!);
            SelectedCategory = null;
            // A dash marks that no container version applies.
            DetectedWwiseVersion = "—";

            // For XWB files, prefer simple Track Numbers over potentially meaningless internal names
            string fileExt = Path.GetExtension(filePath).ToLowerInvariant();
            // Only the lower-cased .xwb extension triggers the renaming below.
            bool isXwbFile = fileExt == ".xwb";

            // Get file info
            var fileInfo = await _vgmStream.GetFileInfoAsync(filePath, ct);

            // A null info result means vgmstream could not read the file; the list stays empty.
            if (fileInfo == null)
            {
                StatusText = "Error: Could not read file. It may not be a supported format.";
                return;
            }

            FormatInfo = fileInfo.FormatName;
            TotalSounds = fileInfo.SubsongCount;

            // Load subsongs with progress
            var progress = new Progress<int>(p => LoadProgress = p);
            // The Progress instance was created on the calling thread, so its updates to
            // LoadProgress are posted back to that thread's context.
            var subsongs = await _vgmStream.GetAllSubsongsAsync(filePath, progress, ct);

            // Override name for XWB files to use Track Numbers
            // XWB internal track names are usually meaningless (TRACK000, TRACK001, etc.)
            if (isXwbFile)
            {
                foreach (var subsong in subsongs)
                {
                    // Names use at least three digits, e.g. index 7 gives "Track 007" and 1234
                    // gives "Track 1234".
                    subsong.Name = $"Track {subsong.SubsongIndex:D3}";
                }
            }

            foreach (var entry in subsongs)
                entry.PropertyChanged += OnSoundEntryPropertyChanged;

            // Unlike the other loaders this one leaves _allSounds empty and fills only Sounds.
            Sounds.Replace(subsongs);
            StatusText = $"Loaded {Sounds.Count} sound(s) from {CurrentFileName}";

            if (Sounds.Count > 0)
                SelectedSound = Sounds[0];
        }

        #endregion
    }
