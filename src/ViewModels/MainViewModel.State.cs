/*
 * Holds this part of the main view model: its observable UI state, the services it uses, and its
 * working fields for each load. It also contains two loading steps. One names sound entries and
 * fills in custom-range index ids. The other opens a file, and optionally a slot, from start
 * arguments.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using SoundFactory.Models;
using SoundFactory.Services;

namespace SoundFactory.ViewModels;

public partial class MainViewModel
{
    [ObservableProperty]
    private bool _isDetailPanelOpen;

    [ObservableProperty]
    private SteamGameService.GameInfo? _selectedGame;

    // ==================== File and load state ====================

    [ObservableProperty]
    private string _currentFilePath = "";

    [ObservableProperty]
    private string _currentFileName = "";

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private int _loadProgress;

    /// <summary>
    /// Changing this or IndexedFileCount also raises a change notification for MultiFileStatusText.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MultiFileStatusText))]
    private bool _isMultiFileMode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MultiFileStatusText))]
    private int _indexedFileCount;

    [ObservableProperty]
    private bool _isBackgroundIndexing;

    [ObservableProperty]
    private bool _isTranscribing;

    [ObservableProperty]
    private bool _isTitantronCached;

    [ObservableProperty]
    private bool _isTitantronVisible;

    [ObservableProperty]
    private bool _showGameBrowser;

    [ObservableProperty]
    private bool _vgmStreamAvailable;

    [ObservableProperty]
    private string? _vgmStreamPath;

    [ObservableProperty]
    private int _namedCount;

    // ==================== Controller ====================

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsXboxController))]
    private bool _isGamepadConnected;

    /// <summary>
    /// Both controller flags also raise a change notification for IsXboxController.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsXboxController))]
    private bool _isPlayStationController;

    [ObservableProperty]
    private bool _isRadialMenuOpen;

    // ==================== Shared with the custom music page ====================

    public MusicListService? SharedMusicList => _musicList;
    public Dictionary<uint, int>? SharedFileIdToIndex => _fileIdToIndex;
    public string? SharedMusicPckPath => _lastParsedMusicPckPath;
    /// <summary>
    /// This is null when no game is selected; otherwise it is the normalized name.
    /// </summary>
    public string? SharedGameName => SelectedGame != null ? NormalizeGameName(SelectedGame.Name) : null;

    /// <summary>Asks the view to scroll the sound list to SelectedSound.</summary>
    public event Action? SoundListAnchorRequested;

    // ==================== Services and working state ====================

    private readonly IAudioPlaybackService _audioPlayback;
    private readonly VgmStreamService _vgmStream;
    private readonly AudioConverterService _audioConverter;
    private readonly SoundDatabaseService _soundDatabase;
    private GameCacheStore? _gameCache;
    private SteamGameService? _steamService;

    private PckFileInfo? _currentPckInfo;
    private WbndBankService.WbndFile? _currentWbndFile;
    private PckMetadata? _currentMetadata;
    private SoundEntry? _currentlyPlayingSound;
    private string? _currentTempWav, _extractedPckDir, _lastParsedMusicPckPath;
    private List<string>? _extractedWemFiles;
    private bool _isPckFile, _disposed, _searchIndexReady, _searchIndexFullyBuilt;
    private uint _currentTitantronFileId;
    private VideoResult? _currentVideoResult;
    private Task<string?>? _currentDecodeTask;
    /// <summary>
    /// Each kind of background work keeps its own token source.
    /// </summary>
    private CancellationTokenSource? _backgroundIndexCts, _loadCts, _playCts, _predictiveDecodeCts, _transcribeCts;
    private List<WwiseInstallation>? _wwiseInstallations;
    /// <summary>FileIds limited to the .lookup labels; null = no filter.</summary>
    private HashSet<uint>? _lookupFilter;

    /// <summary>
    /// Names entries still on the "Sound N" placeholder from the Wwise event names or the sound
    /// database, and gives custom-range entries (1080000000+) their IndexId.
    /// </summary>
    private void AutoResolveNames(List<SoundEntry> entries)
    {
        int resolved = 0;
        foreach (var entry in entries)
        {
            // IsIndexResolved keeps the index from being resolved twice. This step runs before the
            // name check below, so entries that are already named still get their IndexId.
            if (!entry.IsIndexResolved && CustomMusicPckService.IsLegacyFileId(entry.FileId))
            {
                entry.IndexId = CustomMusicPckService.FileIdToMusicId(entry.FileId);
                entry.IsIndexResolved = true;
                // The refresh is posted to the UI thread, like the counter update below.
                Dispatcher.UIThread.Post(entry.RefreshIndexId);
            }
            // Only entries still carrying the placeholder name are renamed.
            if (!entry.Name.StartsWith("Sound "))
                continue;
            // Wwise event names take precedence. The sound database is consulted only when it is
            // loaded and no event name exists.
            string? name = _fileIdToEventName.TryGetValue(entry.FileId, out var evt) ? evt
                : _soundDatabase.IsLoaded ? _soundDatabase.GetName(entry.FileId) : null;
            // An empty or whitespace name keeps the placeholder, and the entry is not counted.
            if (string.IsNullOrWhiteSpace(name))
                continue;
            entry.Name = name;
            resolved++;
        }
        // This counts every entry with a real name, including those named before this pass, while
        // resolved counts only this pass.
        int named = entries.Count(e => !e.Name.StartsWith("Sound ") && !e.Name.StartsWith("Music ID "));
        Dispatcher.UIThread.Post(() =>
        {
            // NamedCount accumulates across calls.
            NamedCount += resolved;
            // Ends the load's "resolving names..." status.
            StatusText = $"Loaded {entries.Count} sounds • {named} named";
        });
    }

    /// <summary>
    /// Start arguments (as CakeMusicApi.LaunchEditor passes them): <c>--open FILE</c> loads the
    /// file, <c>--slot N</c> then selects the sound at container index N.
    /// </summary>
    public async Task OpenFromArgsAsync(string[]? args)
    {
        args ??= [];
        // IndexOf finds the first occurrence of each flag. Example: ["--open", "a.pck", "--slot",
        // "3"] loads a.pck and then selects the sound whose Index is 3.
        int open = Array.IndexOf(args, "--open"), slot = Array.IndexOf(args, "--slot");
        // A missing --open flag, or one with nothing after it, does nothing.
        if (open < 0 || open + 1 >= args.Length)
            return;
        await LoadFileAsync(args[open + 1]);
        // The slot is ignored when its value is not a number or when no loaded sound has that
        // Index.
        if (slot >= 0 && slot + 1 < args.Length && int.TryParse(args[slot + 1], out int n)
            && Sounds.FirstOrDefault(s => s.Index == n) is { } entry)
        {
            SelectedSound = entry;
            SoundListAnchorRequested?.Invoke();
        }
    }
}
