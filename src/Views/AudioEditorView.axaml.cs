/*
 * Runs an audio editor: a source file becomes a working WAV, its waveform peaks and duration load
 * off the UI thread, and the audio is held as an ordered list of regions that the user splits,
 * deletes, reorders, fades and equalizes through a WaveformControl and a side panel. Most region
 * edits first snapshot the list into the undo stack, then SyncWaveform recomputes timeline
 * positions and pushes the list to the waveform, and RefreshSegmentStrip and LoadSelectedToSliders
 * rebuild the panels. Playback streams the working WAV while a timer moves the playhead. Apply
 * renders regions plus master settings to a new temporary WAV and reports its path through
 * ResultWavPath and OnApplied. Initialize must run before the other entry points, because it
 * creates the playback service and wires every control event.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using SoundFactory.Models;
using SoundFactory.Services;
using SoundFactory.Views.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace SoundFactory.Views;

public partial class AudioEditorView : UserControl
{
    // ── Playback ──────────────────────────────────────────────
    private enum PlayState { Stopped, Playing, Paused }

    /// <summary>
    /// Path of the WAV that playback and rendering read; null until a load succeeds, so DoPlay and
    /// ApplyAsync do nothing before then.
    /// </summary>
    private string _sourceWavPath;
    private double _totalDuration;
    /// <summary>
    /// List order is the output order: SyncWaveform lays regions end to end in this order, and
    /// OnRegionMove reorders by moving entries.
    /// </summary>
    private List<AudioRegion> _regions = new();
    /// <summary>
    /// Points at an element of _regions, or is null; after a list is replaced (undo, redo, delete)
    /// it is reassigned, usually to the first region.
    /// </summary>
    private AudioRegion _selectedRegion;
    private readonly EditorUndoStack _undo = new();
    private readonly AudioEditorService.MasterSettings _master = new();
    /// <summary>
    /// Ids for regions created by split or delete count up from here and restart at 100 on each
    /// load.
    /// </summary>
    private int _nextId = 100;
    /// <summary>
    /// Set while LoadSelectedToSliders writes control values, so handlers skip their write-back and
    /// undo snapshot.
    /// </summary>
    private bool _suppressSliderSync;
    private IAudioPlaybackService _playback;
    private DispatcherTimer _playTimer;
    private PlayState _playState = PlayState.Stopped;

    /// <summary>
    /// Set only after a successful render; read by the host once OnApplied fires.
    /// </summary>
    public string ResultWavPath { get; private set; }
    public Action OnApplied { get; set; }

    public AudioEditorView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Must be called once before LoadFileAsync or playback; until then _playback is null and
    /// DoPlay returns immediately.
    /// </summary>
    public void Initialize()
    {
        _playback = AudioPlaybackFactory.Create();
        // The event may be raised off the UI thread, so the state change is posted to the
        // dispatcher.
        _playback.PlaybackStopped += (_, _) =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                // Only a Playing state is reset; if the stop came from DoPause, the state is
                // already Paused by the time this posted action runs and is left alone.
                if (_playState == PlayState.Playing)
                {
                    _playState = PlayState.Stopped;
                    _playTimer?.Stop();
                    UpdatePlayButton();
                }
            });
        };

        // ── Waveform events ──
        var wf = this.FindControl<WaveformControl>("Waveform");
        wf.PlayheadMoved += OnPlayheadMoved;
        wf.SelectionChanged += _ => UpdateSelectionLabel();
        wf.RegionClicked += OnRegionClicked;
        wf.SplitRequested += OnSplit;
        // Fade drags on the waveform save an undo state and then update the region found by id,
        // redrawing so the fade shape follows.
        wf.FadeInChanged += (id, val) => { SaveUndo(); var r = FindRegion(id); if (r != null) { r.FadeIn = val; SyncWaveform(); } };
        wf.FadeOutChanged += (id, val) => { SaveUndo(); var r = FindRegion(id); if (r != null) { r.FadeOut = val; SyncWaveform(); } };
        wf.RegionMoveRequested += OnRegionMove;

        // ── Transport ──
        Btn("BtnRewind").Click += (_, _) => SetPlayhead(0);
        Btn("BtnPlay").Click += (_, _) => TogglePlayPause();
        Btn("BtnStop").Click += (_, _) => StopAndRewind();

        // ── Tools ──
        Btn("BtnToolSelect").Click += (_, _) => SetTool(EditorTool.Select);
        Btn("BtnToolCut").Click += (_, _) => SetTool(EditorTool.Cut);
        Btn("BtnToolFadeIn").Click += (_, _) => SetTool(EditorTool.FadeIn);
        Btn("BtnToolFadeOut").Click += (_, _) => SetTool(EditorTool.FadeOut);
        Btn("BtnToolDelete").Click += (_, _) => SetTool(EditorTool.Delete);
        Btn("BtnToolMove").Click += (_, _) => SetTool(EditorTool.Move);

        // ── Undo/Redo ──
        Btn("BtnUndo").Click += (_, _) => Undo();
        Btn("BtnRedo").Click += (_, _) => Redo();

        // ── Zoom ──
        SliderChanged("ZoomSlider", val => { wf.Zoom = val; Txt("ZoomLabel").Text = $"{val:F1}x"; wf.RefreshView(); });

        // ── Segment FX ──
        SliderChanged("FadeInSlider", val => { if (_selectedRegion != null) { SaveUndo(); _selectedRegion.FadeIn = val; SyncWaveform(); } Txt("FadeInVal").Text = $"{val:F1}s"; });
        SliderChanged("FadeOutSlider", val => { if (_selectedRegion != null) { SaveUndo(); _selectedRegion.FadeOut = val; SyncWaveform(); } Txt("FadeOutVal").Text = $"{val:F1}s"; });
        // Gain only changes the region's value and label; no redraw is requested.
        SliderChanged("GainSlider", val => { if (_selectedRegion != null) { SaveUndo(); _selectedRegion.GainDb = val; } Txt("GainVal").Text = FormatDb((float)val); });
        SliderChanged("CrossfadeSlider", val => { if (_selectedRegion != null) { SaveUndo(); _selectedRegion.CrossfadeIn = val; SyncWaveform(); } Txt("CrossfadeVal").Text = $"{val:F1}s"; });

        this.FindControl<ComboBox>("FadeInCurve").SelectionChanged += (_, _) =>
        {
            // SelectedIndex is cast straight to FadeCurve, so the combo box items must follow the
            // enum's order; index -1 (no selection) is skipped.
            if (_selectedRegion != null && !_suppressSliderSync && this.FindControl<ComboBox>("FadeInCurve").SelectedIndex >= 0)
            {
                SaveUndo();
                _selectedRegion.FadeInCurve = (FadeCurve)this.FindControl<ComboBox>("FadeInCurve").SelectedIndex;
                SyncWaveform();
            }
        };
        this.FindControl<ComboBox>("FadeOutCurve").SelectionChanged += (_, _) =>
        {
            if (_selectedRegion != null && !_suppressSliderSync && this.FindControl<ComboBox>("FadeOutCurve").SelectedIndex >= 0)
            {
                SaveUndo();
                _selectedRegion.FadeOutCurve = (FadeCurve)this.FindControl<ComboBox>("FadeOutCurve").SelectedIndex;
                SyncWaveform();
            }
        };
        this.FindControl<CheckBox>("MuteCheck").IsCheckedChanged += (_, _) =>
        {
            // The segment strip is rebuilt as well because each card shows a mute icon.
            if (_selectedRegion != null && !_suppressSliderSync) { SaveUndo(); _selectedRegion.IsMuted = this.FindControl<CheckBox>("MuteCheck").IsChecked == true; SyncWaveform(); RefreshSegmentStrip(); }
        };

        // ── Segment EQ ──
        SliderChanged("EqSubBass", val => { if (_selectedRegion != null) _selectedRegion.SubBassDb = (float)val; Txt("EqSubBassVal").Text = FormatDb((float)val); });
        SliderChanged("EqBass", val => { if (_selectedRegion != null) _selectedRegion.BassBoostDb = (float)val; Txt("EqBassVal").Text = FormatDb((float)val); });
        SliderChanged("EqWarmth", val => { if (_selectedRegion != null) _selectedRegion.WarmthDb = (float)val; Txt("EqWarmthVal").Text = FormatDb((float)val); });
        SliderChanged("EqPresence", val => { if (_selectedRegion != null) _selectedRegion.PresenceDb = (float)val; Txt("EqPresenceVal").Text = FormatDb((float)val); });
        SliderChanged("EqTreble", val => { if (_selectedRegion != null) _selectedRegion.TrebleDb = (float)val; Txt("EqTrebleVal").Text = FormatDb((float)val); });
        Btn("BtnResetSegEq").Click += (_, _) => {
            if (_selectedRegion == null) return;
            SaveUndo();
            // Zeroes all five bands, then LoadSelectedToSliders moves the sliders back to 0 with
            // the suppress flag set, so their handlers do not fire again.
            _selectedRegion.SubBassDb = _selectedRegion.BassBoostDb = _selectedRegion.WarmthDb = _selectedRegion.PresenceDb = _selectedRegion.TrebleDb = 0;
            LoadSelectedToSliders();
        };

        // ── Master ──
        SliderChanged("MasterVol", val => { _master.MasterVolumeDb = (float)val; Txt("MasterVolVal").Text = FormatDb((float)val); });
        this.FindControl<CheckBox>("NormalizeCheck").IsCheckedChanged += (_, _) => _master.Normalize = this.FindControl<CheckBox>("NormalizeCheck").IsChecked == true;
        // Setting the MasterVol slider and the Normalize check box here also runs their own
        // handlers, which rewrite the same zero values and refresh the volume label.
        Btn("BtnResetMaster").Click += (_, _) => { _master.MasterVolumeDb = _master.SubBassDb = _master.BassDb = _master.WarmthDb = _master.PresenceDb = _master.TrebleDb = 0; _master.Normalize = false; Sld("MasterVol").Value = 0; this.FindControl<CheckBox>("NormalizeCheck").IsChecked = false; };

        // ── Apply ──
        Btn("BtnApply").Click += async (_, _) => await ApplyAsync();

        // ── Keyboard ──
        KeyDown += OnKeyDown;

        // ── Default tool ──
        SetTool(EditorTool.Select);
    }

    // ════════════════════════════════════════════════════════════
    //  Load
    // ════════════════════════════════════════════════════════════

    public async Task LoadFileAsync(string filePath)
    {
        // Any playback of the previous file is stopped, and the old path cleared so Play and Apply
        // stay inert during the load and after a failed one.
        StopPlayback();
        _sourceWavPath = null;

        string wavPath = filePath;
        string ext = Path.GetExtension(filePath).ToLowerInvariant();

        Txt("StatusText").Text = "Loading...";

        // WEM files are decoded to a temporary WAV through the vgmstream service; the load aborts
        // with a status message if the tool is missing or no output file appears.
        if (ext == ".wem")
        {
            var vgm = new VgmStreamService();
            vgm.Detect();
            if (vgm.IsAvailable)
            {
                string tempDecoded = Path.Combine(Path.GetTempPath(), $"sf_ed_{Guid.NewGuid():N}.wav");
                var result = await vgm.DecodeToWavAsync(filePath, 1, tempDecoded);
                if (result != null && File.Exists(tempDecoded))
                    wavPath = tempDecoded;
                else { Txt("StatusText").Text = "Failed to decode WEM."; return; }
            }
            else { Txt("StatusText").Text = "vgmstream-cli not found; cannot decode WEM."; return; }
        }
        else if (ext is ".mp3" or ".ogg" or ".flac" or ".m4a")
        {
            // Convert MP3 etc. to WAV
            string tempWav = Path.Combine(Path.GetTempPath(), $"sf_ed_{Guid.NewGuid():N}.wav");
            var converter = new AudioConverterService();
            bool ok = await converter.ConvertToWavAsync(filePath, tempWav);
            if (ok) wavPath = tempWav;
            else { Txt("StatusText").Text = "Failed to convert."; return; }
        }

        // Load from the WAV
        _sourceWavPath = wavPath;
        float[] peaks = Array.Empty<float>();
        double dur = 0;

        // Peak extraction and duration reading run on the thread pool; after the await, execution
        // is back on the UI thread, so the fields and controls below are set there.
        await System.Threading.Tasks.Task.Run(() =>
        {
            peaks = AudioEditorService.LoadWaveformPeaks(wavPath, 5000);
            dur = AudioEditorService.GetDuration(wavPath);
        });

        _totalDuration = dur;
        // Default regions come from the service for this WAV; the undo history is cleared so an
        // undo cannot restore regions from the previous file.
        _regions = AudioEditorService.CreateDefaultRegions(wavPath);
        _nextId = 100;
        _selectedRegion = _regions.FirstOrDefault();
        _undo.Clear();

        var wf = this.FindControl<WaveformControl>("Waveform");
        wf.Peaks = peaks;
        wf.TotalDuration = dur;
        wf.Regions = _regions;
        wf.PlayheadPosition = 0;
        wf.SelectedRegionId = _selectedRegion?.Id;
        wf.RefreshView();

        RefreshSegmentStrip();
        LoadSelectedToSliders();
        UpdateTimeDisplay();

        Txt("StatusText").Text = $"Loaded: {Path.GetFileName(filePath)} ({FormatTime(dur)})";
    }

    // ════════════════════════════════════════════════════════════
    //  Playback
    // ════════════════════════════════════════════════════════════

    private void TogglePlayPause()
    {
        if (_playState == PlayState.Playing)
            DoPause();
        else if (_playState == PlayState.Paused)
            DoResume();
        else
            DoPlay();
    }

    /// <summary>
    /// async void, so every failure must be caught here; an exception would otherwise escape to the
    /// dispatcher.
    /// </summary>
    private async void DoPlay()
    {
        if (_sourceWavPath == null || _playback == null) return;
        // Any current playback and timer are stopped first, so a single timer drives the playhead.
        StopPlayback();

        try
        {
            var wf = this.FindControl<WaveformControl>("Waveform");
            // Play from the current playhead position so playback matches the cursor
            await _playback.PlayAsync(_sourceWavPath);

            // Playback starts from the file's beginning and is then moved to the playhead:
            // playhead 0.5 of a 30 s file seeks to 15 s, while anything at or under 0.01 s skips
            // the seek.
            var posBeforeSeek = TimeSpan.FromSeconds(wf.PlayheadPosition * _totalDuration);
            if (posBeforeSeek.TotalSeconds > 0.01)
                _playback.Seek(posBeforeSeek);

            _playState = PlayState.Playing;
            UpdatePlayButton();
            StartPlayTimer();
        }
        catch (Exception ex)
        {
            Txt("StatusText").Text = "Playback error: " + ex.Message;
            _playState = PlayState.Stopped;
            UpdatePlayButton();
        }
    }

    /// <summary>
    /// Pausing stops the player outright and keeps the playhead where the timer last left it; the
    /// play timer is only stopped, not cleared.
    /// </summary>
    private void DoPause()
    {
        _playback?.Stop();
        _playTimer?.Stop();
        _playState = PlayState.Paused;
        UpdatePlayButton();
    }

    /// <summary>
    /// No position is kept by the player itself; DoPlay seeks back to the playhead, which also
    /// covers a playhead moved while paused.
    /// </summary>
    private void DoResume()
    {
        // Restart play from the current playhead position
        DoPlay();
    }

    /// <summary>
    /// Clearing the timer reference makes the next StartPlayTimer build a fresh timer.
    /// </summary>
    private void StopPlayback()
    {
        _playTimer?.Stop();
        _playTimer = null;
        _playback?.Stop();
        _playState = PlayState.Stopped;
        UpdatePlayButton();
    }

    private void StopAndRewind()
    {
        StopPlayback();
        SetPlayhead(0);
    }

    /// <summary>
    /// Button glyph and background reflect the three states; the button lookup may return null if
    /// the template lacks it.
    /// </summary>
    private void UpdatePlayButton()
    {
        var btn = this.FindControl<Button>("BtnPlay");
        if (btn == null) return;
        if (_playState == PlayState.Playing)
        {
            btn.Content = "⏸";
            btn.Background = new SolidColorBrush(Color.Parse("#dc2626"));
        }
        else if (_playState == PlayState.Paused)
        {
            btn.Content = "▶";
            btn.Background = new SolidColorBrush(Color.Parse("#f59e0b"));
        }
        else
        {
            btn.Content = "▶";
            btn.Background = new SolidColorBrush(Color.Parse("#16a34a"));
        }
    }

    /// <summary>
    /// A 20 ms dispatcher timer, about fifty ticks a second, converts the player's position to a
    /// 0–1 fraction of the duration for the waveform.
    /// </summary>
    private void StartPlayTimer()
    {
        _playTimer?.Stop();
        var wf = this.FindControl<WaveformControl>("Waveform");

        _playTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
        _playTimer.Tick += (_, _) =>
        {
            if (_playback == null || _playState != PlayState.Playing) return;
            try
            {
                // Example: 29.98 s into a 30 s file gives 0.9993, which is at least 0.999, so
                // playback stops instead of waiting for the very last sample.
                double norm = _playback.CurrentPosition.TotalSeconds / _totalDuration;
                if (norm >= 0.999)
                {
                    StopPlayback();
                    return;
                }
                // Exceptions from reading the position are swallowed so a single bad tick does not
                // stop the timer.
                wf.PlayheadPosition = Math.Clamp(norm, 0, 1);
                wf.RefreshView();
                UpdateTimeDisplay();
            }
            catch { }
        };
        _playTimer.Start();
    }

    /// <summary>
    /// Takes a fraction of the whole file, clamped to 0–1, and updates the waveform and time text.
    /// </summary>
    private void SetPlayhead(double norm)
    {
        var wf = this.FindControl<WaveformControl>("Waveform");
        norm = Math.Clamp(norm, 0, 1);
        wf.PlayheadPosition = norm;
        wf.RefreshView();
        UpdateTimeDisplay();

        // Playback restarts from the playhead if currently playing
        if (_playState == PlayState.Playing && _playback != null)
        {
            try { _playback.Seek(TimeSpan.FromSeconds(norm * _totalDuration)); }
            catch { }
        }
    }

    private void OnPlayheadMoved(double t) => SetPlayhead(t);

    // ════════════════════════════════════════════════════════════
    //  Keyboard
    // ════════════════════════════════════════════════════════════

    private void OnKeyDown(object s, KeyEventArgs e)
    {
        // Single letters pick tools; C and D are ignored with Control held so those shortcuts are
        // left free, while Z and Y act only with Control.
        switch (e.Key)
        {
            case Key.Space:
                TogglePlayPause();
                e.Handled = true;
                break;
            case Key.V:
                SetTool(EditorTool.Select);
                e.Handled = true;
                break;
            case Key.C when !e.KeyModifiers.HasFlag(KeyModifiers.Control):
                SetTool(EditorTool.Cut);
                e.Handled = true;
                break;
            case Key.I:
                SetTool(EditorTool.FadeIn);
                e.Handled = true;
                break;
            case Key.O:
                SetTool(EditorTool.FadeOut);
                e.Handled = true;
                break;
            case Key.D when !e.KeyModifiers.HasFlag(KeyModifiers.Control):
                SetTool(EditorTool.Delete);
                e.Handled = true;
                break;
            case Key.M:
                SetTool(EditorTool.Move);
                e.Handled = true;
                break;
            // Delete and Backspace share HandleDelete, which removes either the time selection or
            // the selected region.
            case Key.Delete or Key.Back:
                HandleDelete();
                e.Handled = true;
                break;
            case Key.Z when e.KeyModifiers.HasFlag(KeyModifiers.Control):
                Undo();
                e.Handled = true;
                break;
            case Key.Y when e.KeyModifiers.HasFlag(KeyModifiers.Control):
                Redo();
                e.Handled = true;
                break;
        }
    }

    // ════════════════════════════════════════════════════════════
    //  Tools
    // ════════════════════════════════════════════════════════════

    private void SetTool(EditorTool tool)
    {
        // The waveform's active tool and the "active" class on each tool button are kept in step,
        // with exactly one button marked.
        var wf = this.FindControl<WaveformControl>("Waveform");
        wf.ActiveTool = tool;

        SetToolActive("BtnToolSelect", tool == EditorTool.Select);
        SetToolActive("BtnToolCut", tool == EditorTool.Cut);
        SetToolActive("BtnToolFadeIn", tool == EditorTool.FadeIn);
        SetToolActive("BtnToolFadeOut", tool == EditorTool.FadeOut);
        SetToolActive("BtnToolDelete", tool == EditorTool.Delete);
        SetToolActive("BtnToolMove", tool == EditorTool.Move);

        wf.RefreshView();
    }

    private void SetToolActive(string name, bool active)
        => this.FindControl<Button>(name)?.Classes.Set("active", active);

    // ════════════════════════════════════════════════════════════
    //  Split / Delete / Region ops
    // ════════════════════════════════════════════════════════════

    private void OnSplit(double normTime)
    {
        // The split point is in source time, not timeline time: 0.25 of a 40 s file is 10 s, and
        // only a region whose source span strictly contains 10 s is split.
        double absTime = normTime * _totalDuration;
        var target = _regions.FirstOrDefault(r => absTime > r.SourceStart && absTime < r.SourceEnd);
        if (target == null) return;

        SaveUndo();
        // The left half keeps its place in the list and is selected; the right half gets a new id
        // and is inserted just after it.
        var (left, right) = AudioEditorService.SplitRegion(target, absTime);
        right.Id = _nextId++;

        int idx = _regions.IndexOf(target);
        _regions[idx] = left;
        _regions.Insert(idx + 1, right);
        _selectedRegion = left;

        SyncWaveform();
        RefreshSegmentStrip();
        LoadSelectedToSliders();
        Txt("StatusText").Text = $"Split at {FormatTime(absTime)}";
    }

    private void HandleDelete()
    {
        var wf = this.FindControl<WaveformControl>("Waveform");
        // With a time selection present, every region is cut against that source-time range;
        // otherwise the selected region is removed whole.
        if (wf.Selection is (var sa, var sb))
        {
            double start = Math.Min(sa, sb) * _totalDuration;
            double end = Math.Max(sa, sb) * _totalDuration;
            SaveUndo();

            var newRegions = new List<AudioRegion>();
            foreach (var reg in _regions)
            {
                // Regions wholly before or after the range are kept as they are, and regions
                // wholly inside it are dropped.
                if (reg.SourceEnd <= start || reg.SourceStart >= end)
                    newRegions.Add(reg);
                else if (reg.SourceStart >= start && reg.SourceEnd <= end)
                    continue; // fully inside — remove
                else
                {
                    // A region crossing a range edge is trimmed: region 2–10 s with selection 4–6
                    // s yields 2–4 s keeping the old id and 6–10 s with a new id and color.
                    if (reg.SourceStart < start)
                    {
                        var leftPart = reg.Clone();
                        leftPart.SourceEnd = start;
                        newRegions.Add(leftPart);
                    }
                    if (reg.SourceEnd > end)
                    {
                        var rightPart = reg.Clone();
                        // When only the right part survives, it keeps the original id and color,
                        // since no other piece claims them.
                        if (reg.SourceStart < start)
                        {
                            rightPart.Id = _nextId++;
                            rightPart.Color = AudioEditorService.NextColor();
                        }
                        rightPart.SourceStart = end;
                        newRegions.Add(rightPart);
                    }
                }
            }
            _regions = newRegions;
            // The selection stays on the same region if its id survives, otherwise falls back to
            // the first region or null.
            _selectedRegion = _regions.FirstOrDefault(r => r.Id == _selectedRegion?.Id) ?? _regions.FirstOrDefault();
            wf.Selection = null;
            UpdateSelectionLabel();
            SyncWaveform();
            RefreshSegmentStrip();
            LoadSelectedToSliders();
        }
        else if (_selectedRegion != null && _regions.Count > 1)
        {
            SaveUndo();
            _regions.Remove(_selectedRegion);
            _selectedRegion = _regions.FirstOrDefault();
            SyncWaveform();
            RefreshSegmentStrip();
            LoadSelectedToSliders();
        }
    }

    private void OnRegionClicked(int id)
    {
        _selectedRegion = _regions.FirstOrDefault(r => r.Id == id);
        var wf = this.FindControl<WaveformControl>("Waveform");
        wf.SelectedRegionId = _selectedRegion?.Id;
        wf.RefreshView();
        LoadSelectedToSliders();
        RefreshSegmentStrip();
    }

    /// <summary>
    /// The region is removed before the index is clamped, so any target past the end appends it to
    /// the list.
    /// </summary>
    private void OnRegionMove(int id, int targetIdx)
    {
        var r = _regions.FirstOrDefault(x => x.Id == id);
        if (r == null) return;
        SaveUndo();
        _regions.Remove(r);
        _regions.Insert(Math.Clamp(targetIdx, 0, _regions.Count), r);
        SyncWaveform();
        RefreshSegmentStrip();
    }

    // ════════════════════════════════════════════════════════════
    //  Undo / Redo
    // ════════════════════════════════════════════════════════════

    private void SaveUndo() => _undo.SaveState(_regions);

    /// <summary>
    /// The stack is given the current list and returns the list to restore, or null when there is
    /// nothing to undo; the selection resets to the first region.
    /// </summary>
    private void Undo()
    {
        var prev = _undo.Undo(_regions);
        if (prev != null)
        {
            _regions = prev;
            _selectedRegion = _regions.FirstOrDefault();
            SyncWaveform();
            RefreshSegmentStrip();
            LoadSelectedToSliders();
        }
    }

    private void Redo()
    {
        // Mirror of Undo: null means nothing to redo, and the returned list replaces the current
        // one.
        var next = _undo.Redo(_regions);
        if (next != null)
        {
            _regions = next;
            _selectedRegion = _regions.FirstOrDefault();
            SyncWaveform();
            RefreshSegmentStrip();
            LoadSelectedToSliders();
        }
    }

    // ════════════════════════════════════════════════════════════
    //  UI helpers
    // ════════════════════════════════════════════════════════════

    private void SyncWaveform()
    {
        // Update timeline starts after deletions
        double curTime = 0;
        // Each region starts where the previous one ends minus the next region's crossfade:
        // durations 4, 3, 5 s with crossfades 1 s and 0.5 s on the second and third give starts 0,
        // 3 and 5.5 s.
        for (int i = 0; i < _regions.Count; i++)
        {
            _regions[i].TimelineStart = curTime;
            double d = _regions[i].Duration;
            if (i < _regions.Count - 1) d -= _regions[i + 1].CrossfadeIn;
            // A crossfade longer than the region would move time backwards, so the step is floored
            // at zero.
            curTime += Math.Max(0, d);
        }

        var wf = this.FindControl<WaveformControl>("Waveform");
        wf.Regions = _regions;
        wf.SelectedRegionId = _selectedRegion?.Id;
        wf.RefreshView();
    }

    /// <summary>
    /// Pushes the selected region's values, or neutral defaults when none is selected, into every
    /// segment control and its label.
    /// </summary>
    private void LoadSelectedToSliders()
    {
        // This stops the programmatic sets below from reaching the control handlers, which would
        // save undo states and write back into the region. The flag covers handlers registered
        // through SliderChanged and the curve and mute handlers.
        _suppressSliderSync = true;
        try
        {
            var r = _selectedRegion;
            Txt("SegmentTitle").Text = r != null ? $"Segment: {r.Label}" : "No segment selected";
            Sld("FadeInSlider").Value = r?.FadeIn ?? 0;
            Sld("FadeOutSlider").Value = r?.FadeOut ?? 0;
            Sld("GainSlider").Value = r?.GainDb ?? 0;
            Sld("CrossfadeSlider").Value = r?.CrossfadeIn ?? 0;
            // The enum value is used as the combo index, the reverse of the handlers' cast, with
            // SCurve as the default when nothing is selected.
            this.FindControl<ComboBox>("FadeInCurve").SelectedIndex = (int)(r?.FadeInCurve ?? FadeCurve.SCurve);
            this.FindControl<ComboBox>("FadeOutCurve").SelectedIndex = (int)(r?.FadeOutCurve ?? FadeCurve.SCurve);
            this.FindControl<CheckBox>("MuteCheck").IsChecked = r?.IsMuted == true;

            Sld("EqSubBass").Value = r?.SubBassDb ?? 0;
            Sld("EqBass").Value = r?.BassBoostDb ?? 0;
            Sld("EqWarmth").Value = r?.WarmthDb ?? 0;
            Sld("EqPresence").Value = r?.PresenceDb ?? 0;
            Sld("EqTreble").Value = r?.TrebleDb ?? 0;

            Txt("FadeInVal").Text = $"{r?.FadeIn ?? 0:F1}s";
            Txt("FadeOutVal").Text = $"{r?.FadeOut ?? 0:F1}s";
            Txt("GainVal").Text = FormatDb((float)(r?.GainDb ?? 0));
            Txt("CrossfadeVal").Text = $"{r?.CrossfadeIn ?? 0:F1}s";
            Txt("EqSubBassVal").Text = FormatDb(r?.SubBassDb ?? 0);
            Txt("EqBassVal").Text = FormatDb(r?.BassBoostDb ?? 0);
            Txt("EqWarmthVal").Text = FormatDb(r?.WarmthDb ?? 0);
            Txt("EqPresenceVal").Text = FormatDb(r?.PresenceDb ?? 0);
            Txt("EqTrebleVal").Text = FormatDb(r?.TrebleDb ?? 0);
        }
        finally { _suppressSliderSync = false; }
    }

    /// <summary>
    /// Rebuilds all cards from scratch on every call; the selected card is tinted with its region's
    /// color at 0.25 opacity and outlined at 0.6.
    /// </summary>
    private void RefreshSegmentStrip()
    {
        var panel = this.FindControl<StackPanel>("SegmentStrip");
        panel.Children.Clear();

        foreach (var reg in _regions)
        {
            // Region colors are parsed as color strings, so each region's Color must be in a
            // format Color.Parse accepts.
            var col = Color.Parse(reg.Color);
            bool active = reg.Id == _selectedRegion?.Id;

            var card = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 4),
                Background = active ? new SolidColorBrush(col, 0.25) : new SolidColorBrush(Color.Parse("#18181b")),
                BorderBrush = active ? new SolidColorBrush(col, 0.6) : new SolidColorBrush(Color.Parse("#27272a")),
                BorderThickness = new Thickness(1),
                Cursor = new Cursor(StandardCursorType.Hand),
                MinWidth = 80
            };

            var sp = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
            sp.Children.Add(new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(2), Background = new SolidColorBrush(col), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });

            var labelSp = new StackPanel();
            labelSp.Children.Add(new TextBlock { Text = reg.Label, FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White });
            labelSp.Children.Add(new TextBlock
            {
                Text = $"{FormatTime(reg.SourceStart)} → {FormatTime(reg.SourceEnd)}",
                FontSize = 8,
                Foreground = new SolidColorBrush(Color.Parse("#52525b")),
                FontFamily = new FontFamily("Consolas")
            });
            sp.Children.Add(labelSp);

            if (reg.IsMuted) sp.Children.Add(new TextBlock { Text = "🔇", FontSize = 9, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
            if (reg.HasEQ) sp.Children.Add(new TextBlock { Text = "🎛", FontSize = 9, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });

            card.Child = sp;
            // The id is copied into a local before the click handler captures it.
            int regId = reg.Id;
            card.PointerPressed += (_, _) => OnRegionClicked(regId);
            panel.Children.Add(card);
        }
    }

    // ════════════════════════════════════════════════════════════
    //  Apply (render back to converter)
    // ════════════════════════════════════════════════════════════

    private async Task ApplyAsync()
    {
        // Nothing is rendered until a file has loaded; playback is stopped before the render
        // starts.
        if (_sourceWavPath == null) return;
        StopPlayback();
        Txt("StatusText").Text = "Rendering...";

        string outPath = Path.Combine(Path.GetTempPath(), $"sf_edited_{Guid.NewGuid():N}.wav");
        // The Progress is constructed inside the Task.Run lambda, on a pool thread with no
        // synchronization context, so its callbacks are not on the UI thread; hence the explicit
        // dispatcher post for each percentage.
        bool ok = await Task.Run(() => AudioEditorService.ProcessAndSave(
            _sourceWavPath, _regions, outPath,
            new Progress<int>(p => Dispatcher.UIThread.Post(() => Txt("StatusText").Text = $"Rendering... {p}%")),
            _master));

        // Success needs both a true result and an existing output file; only then is the path
        // published and the host notified.
        if (ok && File.Exists(outPath))
        {
            ResultWavPath = outPath;
            Txt("StatusText").Text = "✓ Applied. Returning to converter...";
            OnApplied?.Invoke();
        }
        else Txt("StatusText").Text = "Render failed.";
    }

    // ════════════════════════════════════════════════════════════
    //  Helpers
    // ════════════════════════════════════════════════════════════

    private void UpdateTimeDisplay()
    {
        var wf = this.FindControl<WaveformControl>("Waveform");
        if (wf == null) return;
        // Shows playhead time over total time, both from the 0–1 playhead scaled by the file
        // duration.
        Txt("TimeDisplay").Text = $"{FormatTime(wf.PlayheadPosition * _totalDuration)} / {FormatTime(_totalDuration)}";
    }

    private void UpdateSelectionLabel()
    {
        var wf = this.FindControl<WaveformControl>("Waveform");
        // Selection endpoints can arrive in either order, so Min and Max order them before scaling
        // to seconds.
        if (wf == null || wf.Selection == null) { Txt("SelectionLabel").Text = ""; return; }
        var (s1, s2) = wf.Selection.Value;
        double selStart = Math.Min(s1, s2) * _totalDuration, selEnd = Math.Max(s1, s2) * _totalDuration;
        Txt("SelectionLabel").Text = $"Sel: {FormatTime(selStart)} → {FormatTime(selEnd)} ({FormatTime(selEnd - selStart)})";
    }

    // Shorthand helpers to make the code above cleaner
    private Button Btn(string name) => this.FindControl<Button>(name);
    private TextBlock Txt(string name) => this.FindControl<TextBlock>(name);
    private Slider Sld(string name) => this.FindControl<Slider>(name);
    private AudioRegion FindRegion(int id) => _regions.FirstOrDefault(r => r.Id == id);

    /// <summary>
    /// PropertyChanged fires for every slider property, so only "Value" changes reach the handler,
    /// and only when the suppress flag is clear.
    /// </summary>
    private void SliderChanged(string name, Action<double> handler)
    {
        var slider = this.FindControl<Slider>(name);
        slider.PropertyChanged += (s, e) =>
        {
            if (e.Property.Name == "Value" && !_suppressSliderSync)
                handler(slider.Value);
        };
    }

    /// <summary>
    /// Minutes are truncated and seconds shown with two decimals: 75.5 s gives "1:15.50".
    /// </summary>
    static string FormatTime(double sec) { int m = (int)(sec / 60); double s = sec % 60; return $"{m}:{s:00.00}"; }
    /// <summary>
    /// Values within 0.05 of zero read as "0 dB"; others get one decimal and a sign, e.g. 3.4 gives
    /// "+3.4" and -2 gives "-2.0".
    /// </summary>
    static string FormatDb(float db) => MathF.Abs(db) < 0.05f ? "0 dB" : db > 0 ? $"+{db:F1}" : $"{db:F1}";

    /// <summary>
    /// Safe to call while stopped; the timer is stopped again even though StopPlayback already
    /// clears it.
    /// </summary>
    public void Cleanup()
    {
        // Stops only: Initialize creates the playback once, and the editor is shown again later.
        StopPlayback();
        _playTimer?.Stop();
    }
}
