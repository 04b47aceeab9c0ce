/*
 * Holds the main view model's profile badge, converter paths, player state and selected game, and
 * reacts when they change. Change hooks pass slider moves to the playback service as seeks and
 * volume changes to its volume, rerun the filter on search or category changes, and fill the label
 * fields when a sound is selected. Switching game rescopes the cache, clears per-game parse and
 * lookup state, and chains a label save and then a load on one task so they run in order off the
 * UI thread. The music library comes from a preloaded dictionary, or is preloaded in the
 * background and applied only if that game is still selected.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoundFactory.Models;
using SoundFactory.Services;
using SoundFactory.Views;

namespace SoundFactory.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    #region Profile Tips Notification System

    [ObservableProperty]
    private bool _hasProfileEntries;

    [ObservableProperty]
    private bool _isProfileBadgeFlashing;

    [ObservableProperty]
    private FactoryProfileEntry? _selectedProfileEntry;

    #endregion

    #region Global Wwise Converter State

    [ObservableProperty]
    private string _selectedWwisePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        "Audiokinetic", "Wwise 2023.1.7.8889");

    [ObservableProperty]
    private string _ffmpegPath = "";

    [ObservableProperty]
    private bool _isRecoveringNames;

    #endregion

    #region Player State

    [ObservableProperty]
    private SoundEntry? _selectedSound;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPlayer))]
    private bool _isPlaying;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPlayer))]
    private bool _isPaused;

    [ObservableProperty]
    private bool _isRepeatEnabled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPlayer))]
    private bool _hasAudioLoaded;

    [ObservableProperty]
    private TimeSpan _currentPosition;

    [ObservableProperty]
    private TimeSpan _totalDuration;

    /// <summary>
    /// When true, OnProgressPercentChanged does not seek, so progress changes made while it is set
    /// are not sent back to playback as seeks.
    /// </summary>
    private bool _isUpdatingPosition;

    [ObservableProperty]
    private double _progressPercent;

    [ObservableProperty]
    private string _currentSoundInfo = "";

    [ObservableProperty]
    private int _totalSounds;

    [ObservableProperty]
    private string _formatInfo = "";

    [ObservableProperty]
    private string _selectedCategory = "";

    partial void OnIsDetailPanelOpenChanged(bool value)
    {
        // Clear badge when user opens the profile panel
        if (value)
        {
            IsProfileBadgeFlashing = false;
        }
    }

    partial void OnSearchTextChanged(string value)
    {
        ApplySearchFilter();
    }

    partial void OnProgressPercentChanged(double value)
    {
        // Only seek when the user moved the slider, not when playback updates the position
        if (!_isUpdatingPosition && TotalDuration.TotalMilliseconds > 0)
        {
            // The slider value goes to the service as a percentage; the duration check above stops
            // seeks while no audio with a length is loaded.
            _audioPlayback.SeekPercent(value);
        }
    }

    partial void OnSelectedCategoryChanged(string value)
    {
        ApplySearchFilter();
    }

    partial void OnVolumeChanged(double value)
    {
        // Volume is narrowed to float for the playback service, and VolumePercent is raised here
        // because it depends on Volume.
        _audioPlayback.Volume = (float)value;
        OnPropertyChanged(nameof(VolumePercent));
    }

    #endregion

    #region Selected Game Handling

    /// <summary>
    /// Tail of a continuation chain: each game switch appends to it, so saves and loads from quick
    /// successive switches run one after another instead of overlapping.
    /// </summary>
    private Task _labelOverridesTask = Task.CompletedTask;

    partial void OnSelectedGameChanged(SteamGameService.GameInfo? value)
    {
        // Determine the game name for cache key. Standalone mode uses a sentinel.
        string gameName = value != null ? NormalizeGameName(value.Name) : "_standalone";

        // Swap the cache scope to this game's directory
        _gameCache.SwitchGame(gameName);

        // Reset cross-game parse state
        _lastParsedMusicPckPath = null;
        // Without these clears, indexes and list entries from the previous game would mix with the
        // new game's.
        _fileIdToIndex.Clear();
        _musicList.Clear();

        // Clear Wwise cache on game switch (legacy path)
        _wwiseIds.Clear();
        _bankConfig.Clear();
        _fileIdToEventName.Clear();

        // Clear YouTube lookup cache when game changes (avoids stale GameInfo references)
        _youtubeLookup.ClearCache();

        // Save the previous game's overrides (fire-and-forget)
        _labelOverridesTask = _labelOverridesTask.ContinueWith(_ =>
        {
            // The save is queued before the load so the outgoing game's overrides are written
            // while they are still in memory; the catch keeps a failure from faulting the chain.
            try { _labelOverrides.Save(); } catch (Exception ex) { Debug.WriteLine($"[MainVM] Save labels on game switch failed: {ex.Message}"); }
        }, TaskScheduler.Default);

        // Then the new game's overrides are loaded, or the standalone ones when no game is
        // selected, so a later save cannot write an emptied set over the previous game's file.
        _labelOverridesTask = _labelOverridesTask.ContinueWith(_ =>
        {
            try { _labelOverrides.LoadForGame(gameName); } catch (Exception ex) { Debug.WriteLine($"[MainVM] LoadForGame labels failed: {ex.Message}"); }
            // The continuation runs on the thread pool, so the count change is posted to the UI
            // thread.
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => OnPropertyChanged(nameof(LabelOverrideCount)));
        }, TaskScheduler.Default);

        if (value != null)
        {
            if (_preloadedLibraries.TryGetValue(gameName, out var preloaded))
            {
                _musicList.LoadFromPreloaded(preloaded, gameName);
            }
            else
            {
                // If the user switches to game A and then to B before A finishes preloading, this
                // continuation finds that SelectedGame is no longer A and does not load A's
                // library over B's.
                _ = EnsureGameLibraryPreloaded(gameName).ContinueWith(_ =>
                {
                    if (_preloadedLibraries.TryGetValue(gameName, out var loaded))
                    {
                        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        {
                            // A reference comparison, so a different GameInfo object with the same
                            // name also counts as a switch away.
                            if (ReferenceEquals(SelectedGame, value))
                                _musicList.LoadFromPreloaded(loaded, gameName);
                        });
                    }
                }, TaskScheduler.Default);
            }

            // Index all game PCK files so they are present in _fileIdToIndex
            if (value.PckFiles.Count > 0)
                _ = IndexAllGamePcksAsync();
        }
    }

    partial void OnFileIdInputNameChanged(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            FileIdResult = string.Empty;
        else
        {
            uint id = WwiseUtilities.GetFileId(value);
            // X8 pads to eight hex digits, so an id of 255 shows as "255 (0x000000FF)".
            FileIdResult = $"{id} (0x{id:X8})";
        }
    }

    partial void OnSelectedSoundChanged(SoundEntry? value)
    {
        try
        {
            if (value != null)
            {
                // While a sound is playing, its info line stays in place and is not replaced by
                // the info of the newly selected entry.
                if (!IsPlaying)
                    CurrentSoundInfo = $"{value.Name} | {value.Codec} | {value.Channels}ch | {value.SampleRate}Hz | {value.DurationFormatted}";
                LabelCurrentName = value.Name ?? "";
                try
                {
                    // Priority is the saved override label, then the replacement file's name
                    // without extension, then the entry name; any exception falls back to the
                    // entry name.
                    string? labeled = _labelOverrides.GetLabel(value.IndexId);
                    if (!string.IsNullOrEmpty(labeled)) LabelNewName = labeled;
                    else if (!string.IsNullOrEmpty(value.ReplacedSound)) LabelNewName = Path.GetFileNameWithoutExtension(value.ReplacedSound);
                    else LabelNewName = value.Name ?? "";
                }
                catch { LabelNewName = value.Name ?? ""; }

                // Predictive decoding runs only when the open source is a PCK with parsed info.
                if (_isPckFile && _currentPckInfo != null)
                {
                    StartPredictiveDecode(value);
                }
            }
            else
            {
                LabelCurrentName = "";
                LabelNewName = "";
            }
        }
        catch (Exception ex) { Debug.WriteLine($"[MainVM] OnSelectedSoundChanged failed: {ex.Message}"); }
    }

    #endregion
}
