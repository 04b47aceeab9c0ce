/*
 * Runs a modal editor that loads one audio file as WAV, converting WEM and compressed formats to a
 * temporary WAV first. It shows the audio as regions of the source that can be split, trimmed,
 * deleted, reordered, faded, gain-adjusted, EQ'd and muted, then renders a new WAV. The static
 * OpenAsync builds the window, loads the audio and waits for the dialog to close. It then returns
 * the rendered file path, or null. The shared state is the _regions list. Region edits call
 * SaveUndo, change the list or a region, then call SyncToCanvas to recompute timeline positions
 * and push the list to the waveform control. Preview and Apply both render through
 * AudioEditorService.ProcessAndSave with the regions and _master.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using SoundFactory.Models;
using SoundFactory.Services;
using SoundFactory.Views.Controls;

namespace SoundFactory.Views;

public partial class AdvancedEditorWindow : Window
{
    /// <summary>
    /// Path of the WAV being edited. Both preview and Apply render from it, and region
    /// SourceStart/SourceEnd are seconds within it.
    /// </summary>
    private string _sourceWavPath = "";
    /// <summary>
    /// Length of the source in seconds. Normalized positions from the waveform control (0..1) are
    /// multiplied by it to get source seconds.
    /// </summary>
    private double _totalDuration;
    /// <summary>
    /// Ordered regions that make up the output. List order is playback order, and SyncToCanvas
    /// derives each TimelineStart from it. The list is replaced wholesale by delete-selection, undo
    /// and redo, so nothing should hold the old reference.
    /// </summary>
    private List<AudioRegion> _regions = new();

    /// <summary>
    /// Current tool. The Delete/Backspace key reads it to choose between deleting the selected
    /// segment and deleting the selected time range.
    /// </summary>
    private EditorTool _activeTool = EditorTool.Select;
    /// <summary>
    /// Snapshots of the region list taken before each region edit. Undo and Redo each receive the
    /// current list and may return a replacement.
    /// </summary>
    private readonly EditorUndoStack _undo = new();
    /// <summary>
    /// Ids handed to regions created by split and middle cuts. It restarts at 100 on every load.
    /// </summary>
    private int _nextRegionId = 100;

    /// <summary>
    /// True while a preview is playing. The play button toggles on it, so a second press stops
    /// instead of starting again.
    /// </summary>
    private bool _isPlaying;
    /// <summary>
    /// File returned by OpenAsync. It is set only by a successful Apply and cleared by Cancel.
    /// </summary>
    private string? _resultWavPath;

    private readonly IAudioPlaybackService _playback;
    /// <summary>
    /// Drives the playhead during preview. It is null whenever nothing is playing.
    /// </summary>
    private DispatcherTimer? _playTimer;

    /// <summary>
    /// Master EQ, volume and normalize settings passed to every render. They are edited in the
    /// properties panel without SaveUndo.
    /// </summary>
    private readonly AudioEditorService.MasterSettings _master = new();

    /// <summary>
    /// Set while a slider callback syncs, so SyncToCanvas does not rebuild the properties panel
    /// that holds the slider being dragged.
    /// </summary>
    private bool _syncingFromSlider;

    // VGMStream
    private readonly VgmStreamService _vgmStream = new();

    /// <summary>
    /// Wires waveform-control events to the editor's handlers, hooks the zoom slider and keyboard,
    /// and highlights the Select tool.
    /// </summary>
    public AdvancedEditorWindow()
    {
        InitializeComponent();
        _playback = AudioPlaybackFactory.Create();

        // The waveform control is looked up by name here and in most handlers. The null-forgiving
        // operator means a missing control throws.
        var wf = this.FindControl<WaveformControl>("WaveformCanvas")!;
        // Playhead and selection events only update readouts. Region clicks toggle selection and
        // redraw.
        wf.PlayheadMoved += (t) => { wf.PlayheadPosition = t; UpdateTimeDisplay(); };
        wf.SelectionChanged += (sel) => UpdateSelectionInfo();
        wf.RegionClicked += (id) => { SelectRegion(id); wf.RefreshView(); };
        wf.SplitRequested += HandleSplit;
        // Fade drags from the canvas save an undo snapshot per event, then set the fade on the
        // region with that id. An unknown id changes nothing.
        wf.FadeInChanged += (id, val) => { SaveUndo(); var r = _regions.FirstOrDefault(x => x.Id == id); if (r != null) { r.FadeIn = val; SyncToCanvas(); } };
        wf.FadeOutChanged += (id, val) => { SaveUndo(); var r = _regions.FirstOrDefault(x => x.Id == id); if (r != null) { r.FadeOut = val; SyncToCanvas(); } };
        wf.RegionMoveRequested += HandleRegionMove;

        // Zoom slider
        var zoomSlider = this.FindControl<Avalonia.Controls.Slider>("ZoomSlider");
        // The zoom slider is optional. Without it the zoom stays at whatever the waveform control
        // defaults to.
        if (zoomSlider != null)
        {
            zoomSlider.PropertyChanged += (s, e) =>
            {
                // PropertyChanged fires for every property, so only Value changes update the zoom,
                // its text and the view.
                if (e.Property.Name == "Value")
                {
                    wf.Zoom = zoomSlider.Value;
                    var zt = this.FindControl<TextBlock>("ZoomText");
                    if (zt != null) zt.Text = $"{zoomSlider.Value:F1}x";
                    wf.RefreshView();
                }
            };
        }

        // Keyboard shortcuts
        KeyDown += OnGlobalKeyDown;
        SetActiveTool(EditorTool.Select);
    }

    /// <summary>
    /// Decodes the input to WAV when needed, shows the editor modally and returns the rendered WAV
    /// path, or null if the user cancelled. The caller owns the returned file. The temporary
    /// decoded file is deleted here unless it is itself the result.
    /// </summary>
    public static async System.Threading.Tasks.Task<string?> OpenAsync(Avalonia.Controls.Window owner, string audioPath, string soundName)
    {
        // Decode WEM → WAV if needed
        string wavPath = audioPath;
        string? tempDecoded = null;
        // The extension check is case-insensitive. A file ending .WEM also takes the vgmstream
        // path.
        var ext = System.IO.Path.GetExtension(audioPath).ToLowerInvariant();
        // If vgmstream is not available or decoding fails, wavPath stays the original file and the
        // editor tries to load it directly.
        if (ext == ".wem")
        {
            var vgm = new SoundFactory.Services.VgmStreamService();
            vgm.Detect();
            if (vgm.IsAvailable)
            {
                // A fresh GUID name keeps temporary decodes from colliding. The N format gives 32
                // hex digits with no dashes.
                tempDecoded = Path.Combine(Path.GetTempPath(), $"sf_edit_{Guid.NewGuid():N}.wav");
                var result = await vgm.DecodeToWavAsync(audioPath, 1, tempDecoded);
                // Decoding counts as a success only when the call returns a result and the file
                // exists. Otherwise tempDecoded is cleared so cleanup skips it.
                if (result != null && File.Exists(tempDecoded)) wavPath = tempDecoded;
                else tempDecoded = null;
            }
        }
        else if (ext == ".mp3" || ext == ".ogg" || ext == ".flac" || ext == ".m4a" || ext == ".aac")
        {
            // Decode to WAV for editing
            try
            {
                tempDecoded = Path.Combine(Path.GetTempPath(), $"sf_edit_{Guid.NewGuid():N}.wav");
                var converter = new AudioConverterService();
                // A false return, a missing output or any exception leaves wavPath on the original
                // file and tempDecoded null.
                if (await converter.ConvertToWavAsync(audioPath, tempDecoded))
                {
                    if (File.Exists(tempDecoded)) wavPath = tempDecoded;
                    else tempDecoded = null;
                }
                else tempDecoded = null;
            }
            catch { tempDecoded = null; }
        }

        // The audio is loaded before ShowDialog, so the waveform and segment list are filled when
        // the window opens.
        var window = new AdvancedEditorWindow();
        window.Title = $"Advanced Editor — {soundName}";
        await window.LoadAudioAsync(wavPath);

        // Control resumes here only after the window closes, through Apply, Cancel or the window
        // frame.
        await window.ShowDialog(owner);

        // Cleanup temp file
        if (tempDecoded != null && window._resultWavPath != tempDecoded)
        {
            // Delete failures are ignored, so a locked temporary file cannot stop the result from
            // being returned.
            try { File.Delete(tempDecoded); } catch { }
        }
        // This is null on Cancel or when the window is closed without a successful Apply.
        return window._resultWavPath;
    }

    /// <summary>
    /// Reads waveform peaks and duration on a worker thread, then, back on the UI thread, resets
    /// the regions and id counter and refreshes the canvas, lists and time readout.
    /// </summary>
    private async System.Threading.Tasks.Task LoadAudioAsync(string wavPath)
    {
        _sourceWavPath = wavPath;
        StatusText.Text = "Loading waveform...";

        float[] peaks = Array.Empty<float>();
        double duration = 0;

        // Peak loading (5000 points) and duration reading run off the UI thread. Both results are
        // written to locals that are read only after the await.
        await System.Threading.Tasks.Task.Run(() =>
        {
            peaks = AudioEditorService.LoadWaveformPeaks(wavPath, 5000);
            duration = AudioEditorService.GetDuration(wavPath);
        });

        _totalDuration = duration;
        // Default regions are built from the file itself and replace any earlier list. The undo
        // stack is not cleared here.
        _regions = AudioEditorService.CreateDefaultRegions(wavPath);
        _nextRegionId = 100;

        var wf = this.FindControl<WaveformControl>("WaveformCanvas")!;
        wf.Peaks = peaks;
        wf.TotalDuration = duration;
        wf.Regions = _regions;
        wf.PlayheadPosition = 0;
        wf.RefreshView();

        RefreshSegmentList();
        UpdateTimeDisplay();
        StatusText.Text = $"Loaded: {Path.GetFileName(wavPath)} ({FormatTime(duration)})";
    }

    // ── Tool Selection ──
    private void SetActiveTool(EditorTool tool)
    {
        // The tool is stored here and on the waveform control. The control uses it to decide how
        // pointer input acts.
        _activeTool = tool;
        var wf = this.FindControl<WaveformControl>("WaveformCanvas")!;
        wf.ActiveTool = tool;

        SetToolBtnActive("ToolSelect", tool == EditorTool.Select);
        SetToolBtnActive("ToolCut", tool == EditorTool.Cut);
        SetToolBtnActive("ToolFadeIn", tool == EditorTool.FadeIn);
        SetToolBtnActive("ToolFadeOut", tool == EditorTool.FadeOut);
        SetToolBtnActive("ToolDelete", tool == EditorTool.Delete);
        SetToolBtnActive("ToolMove", tool == EditorTool.Move);
        wf.RefreshView();
    }

    /// <summary>
    /// Toggles the "active" style class on a named toolbar button. A missing button is skipped.
    /// </summary>
    private void SetToolBtnActive(string name, bool active)
    {
        var btn = this.FindControl<Button>(name);
        if (btn == null) return;
        if (active) btn.Classes.Set("active", true);
        else btn.Classes.Set("active", false);
    }

    private void ToolSelect_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e) => SetActiveTool(EditorTool.Select);
    private void ToolCut_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e) => SetActiveTool(EditorTool.Cut);
    private void ToolFadeIn_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e) => SetActiveTool(EditorTool.FadeIn);
    private void ToolFadeOut_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e) => SetActiveTool(EditorTool.FadeOut);
    private void ToolDelete_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e) => SetActiveTool(EditorTool.Delete);
    private void ToolMove_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e) => SetActiveTool(EditorTool.Move);

    // ── Playback ──
    private async void PlayPause_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // A second press while playing stops playback instead of starting a new preview.
        if (_isPlaying) { StopPlayback(); return; }

        try
        {
            var wf = this.FindControl<WaveformControl>("WaveformCanvas")!;
            // Each preview is rendered to a new temporary WAV with all current edits and master
            // settings, so muted regions and fades are heard as they will be exported.
            var previewPath = Path.Combine(Path.GetTempPath(), $"sf_preview_{Guid.NewGuid():N}.wav");

            StatusText.Text = "Rendering preview...";

            // Rendering runs on a worker thread. It reads _regions and _master as they are at this
            // moment.
            var outputOk = await System.Threading.Tasks.Task.Run(()
                => AudioEditorService.ProcessAndSave(_sourceWavPath, _regions, previewPath, null, _master));
            if (!outputOk || !File.Exists(previewPath))
            {
                StatusText.Text = "Preview rendering failed.";
                return;
            }

            await _playback.PlayAsync(previewPath);
            _isPlaying = true;
            PlayBtn.Content = "⏸";
            PlayBtn.Background = new SolidColorBrush(Color.Parse("#dc2626"));
            StatusText.Text = "Playing preview...";

            // Timeline-aware playback timer
            double startTime = 0;
            var startedAt = DateTime.Now;
            // Expected output length is the sum of unmuted region durations. For example, regions
            // of 2 s and 3 s with the second muted give 2 s.
            double outputDuration = _regions
                .Where(r => !r.IsMuted)
                .Sum(r => r.Duration);

            // Playhead updates run every 30 ms from wall-clock time since start, not from the
            // playback service.
            _playTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
            _playTimer.Tick += (_, _) =>
            {
                var elapsed = (DateTime.Now - startedAt).TotalSeconds;
                var outputTime = startTime + elapsed;
                // Math.Max(0.1, ...) avoids dividing by zero. With every region muted,
                // outputDuration is 0, so playback stops once 0.1 s has passed.
                var normPos = outputTime / Math.Max(0.1, outputDuration);

                // Playback stops when elapsed time reaches the expected output length, even if the
                // service is still playing.
                if (normPos >= 1.0)
                {
                    StopPlayback();
                    return;
                }

                // The playhead is set to elapsed output seconds over the source length. For
                // example, 4 s into a 10 s source puts it at 0.4.
                wf.PlayheadPosition = outputTime / Math.Max(0.1, _totalDuration);
                wf.RefreshView();
                UpdateTimeDisplay();
            };
            _playTimer.Start();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Playback error: " + ex.Message;
            StopPlayback();
        }
    }

    /// <summary>
    /// Stops the timer and the player and restores the play button. It is safe to call when nothing
    /// is playing, because the timer is null-checked.
    /// </summary>
    private void StopPlayback()
    {
        _isPlaying = false;
        _playTimer?.Stop();
        _playTimer = null;
        _playback.Stop();
        PlayBtn.Content = "▶";
        PlayBtn.Background = new SolidColorBrush(Color.Parse("#16a34a"));
        StatusText.Text = "Ready";
    }

    private void Rewind_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var wf = this.FindControl<WaveformControl>("WaveformCanvas")!;
        wf.PlayheadPosition = 0; wf.RefreshView(); UpdateTimeDisplay();
    }

    private void Stop_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        StopPlayback();
        var wf = this.FindControl<WaveformControl>("WaveformCanvas")!;
        wf.PlayheadPosition = 0; wf.RefreshView(); UpdateTimeDisplay();
    }

    // ── Split ──
    private void HandleSplit(double normTime)
    {
        // Converts the normalized click to source seconds. For example, 0.25 on an 8 s source
        // gives 2 s.
        double absTime = normTime * _totalDuration;
        // Strict comparisons mean a click exactly on a region edge splits nothing. When regions
        // overlap in source time, the first one in list order is split.
        var region = _regions.FirstOrDefault(r => absTime > r.SourceStart && absTime < r.SourceEnd);
        if (region == null) return;

        // The snapshot is taken only after a region to split has been found, so a split that does
        // nothing leaves no undo entry.
        SaveUndo();
        var (left, right) = AudioEditorService.SplitRegion(region, absTime);
        // Only the right half gets a new id. The left half takes the original's place in the list.
        right.Id = _nextRegionId++;

        // The two halves replace the original at its index, so the output order is kept.
        int idx = _regions.IndexOf(region);
        _regions[idx] = left;
        _regions.Insert(idx + 1, right);

        SyncToCanvas();
        RefreshSegmentList();
        StatusText.Text = "Split \"" + region.Label + "\" at " + FormatTime(absTime);
    }

    // ── Delete Selection ──
    private void HandleDeleteSelection()
    {
        var wf = this.FindControl<WaveformControl>("WaveformCanvas")!;
        // Works on the time range selected on the canvas. It does nothing without a selection.
        if (!wf.Selection.HasValue) return;
        var (s1, s2) = wf.Selection.Value;
        // The selection ends may be stored in either order. Min/Max put them in order before
        // converting to source seconds.
        double selStartSource = Math.Min(s1, s2) * _totalDuration;
        double selEndSource = Math.Max(s1, s2) * _totalDuration;

        SaveUndo();

        // Builds a new list rather than editing in place, trimming each region against the
        // selected source range.
        var newRegions = new List<AudioRegion>();
        foreach (var reg in _regions)
        {
            // A region that only touches the selection edge counts as no overlap and is kept
            // unchanged.
            if (reg.SourceEnd <= selStartSource || reg.SourceStart >= selEndSource)
            {
                newRegions.Add(reg); // No overlap
                continue;
            }

            // A region lying wholly inside the selection is dropped.
            if (reg.SourceStart >= selStartSource && reg.SourceEnd <= selEndSource)
            {
                continue; // Fully covered — remove
            }

            // A selection strictly inside one region leaves two pieces. For example, region 0–10 s
            // with selection 3–5 s becomes "A" at 0–3 s and "B" at 5–10 s.
            if (reg.SourceStart < selStartSource && reg.SourceEnd > selEndSource)
            {
                // Middle cut
                var left = reg.Clone();
                left.SourceEnd = selStartSource;
                left.Label += " A";

                var right = reg.Clone();
                // Only the "B" piece gets a new id and color. "A" keeps the original id.
                right.Id = _nextRegionId++;
                right.SourceStart = selEndSource;
                right.Label += " B";
                // NextColor is called once per middle cut, so each new "B" piece gets the next
                // color.
                right.Color = AudioEditorService.NextColor();

                newRegions.Add(left); newRegions.Add(right);
            }
            else if (reg.SourceStart < selStartSource)
            {
                // The selection covers the region's tail: keep 0 to selStart. For example, region
                // 0–10 s with selection 8–12 s becomes 0–8 s.
                var left = reg.Clone();
                left.SourceEnd = selStartSource;
                newRegions.Add(left);
            }
            else
            {
                // The selection covers the region's head: keep from selEnd on. For example, region
                // 5–10 s with selection 3–6 s becomes 6–10 s.
                var right = reg.Clone();
                right.SourceStart = selEndSource;
                newRegions.Add(right);
            }
        }

        // Clearing the selection afterwards stops a second Delete press from cutting the same
        // range again.
        _regions = newRegions;
        wf.Selection = null;
        SyncToCanvas();
        RefreshSegmentList();
        StatusText.Text = "Deleted region " + FormatTime(selStartSource) + " → " + FormatTime(selEndSource);
    }

    private void HandleRegionMove(int regionId, int targetIdx)
    {
        // Moves a region to a new list position. An unknown id changes nothing.
        var region = _regions.FirstOrDefault(r => r.Id == regionId);
        if (region == null) return;

        SaveUndo();
        // The region is removed before clamping, so the index refers to the shorter list. For
        // example, with 3 regions and target 5, the count drops to 2 and the region is appended at
        // index 2.
        _regions.Remove(region);
        targetIdx = Math.Clamp(targetIdx, 0, _regions.Count);
        _regions.Insert(targetIdx, region);

        SyncToCanvas();
        RefreshSegmentList();
        StatusText.Text = $"Moved \"{region.Label}\" to position {targetIdx + 1}";
    }

    // ── Delete Selected Region Segment ──
    private void DeleteSelectedRegion()
    {
        var wf = this.FindControl<WaveformControl>("WaveformCanvas")!;
        // The last remaining region cannot be deleted, so the list never becomes empty this way.
        if (wf.SelectedRegionId == null || _regions.Count <= 1) return;

        SaveUndo();
        var regionToDel = _regions.FirstOrDefault(r => r.Id == wf.SelectedRegionId);
        if (regionToDel != null)
        {
            _regions.Remove(regionToDel);
            wf.SelectedRegionId = null;
            SyncToCanvas();
            RefreshSegmentList();
            StatusText.Text = "Deleted segment \"" + regionToDel.Label + "\"";
        }
    }

    // ── Undo/Redo ──
    private void SaveUndo() => _undo.SaveState(_regions);

    /// <summary>
    /// Undo gets the current list so the stack can keep it for redo. A null result means there is
    /// nothing to undo.
    /// </summary>
    private void Undo_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var prev = _undo.Undo(_regions);
        if (prev != null) { _regions = prev; SyncToCanvas(); RefreshSegmentList(); StatusText.Text = "Undone"; }
    }

    private void Redo_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var next = _undo.Redo(_regions);
        if (next != null) { _regions = next; SyncToCanvas(); RefreshSegmentList(); StatusText.Text = "Redone"; }
    }

    // ── Keyboard Shortcuts ──
    private void OnGlobalKeyDown(object? s, KeyEventArgs e)
    {
        // Shortcut keys are single letters. C and D skip when Ctrl is held so those combinations
        // are left for other handlers.
        if (e.Key == Key.Space) { PlayPause_Click(null, null!); e.Handled = true; return; }
        if (e.Key == Key.V) { SetActiveTool(EditorTool.Select); e.Handled = true; return; }
        if (e.Key == Key.C && !e.KeyModifiers.HasFlag(KeyModifiers.Control)) { SetActiveTool(EditorTool.Cut); e.Handled = true; return; }
        if (e.Key == Key.I) { SetActiveTool(EditorTool.FadeIn); e.Handled = true; return; }
        if (e.Key == Key.O) { SetActiveTool(EditorTool.FadeOut); e.Handled = true; return; }
        if (e.Key == Key.D && !e.KeyModifiers.HasFlag(KeyModifiers.Control)) { SetActiveTool(EditorTool.Delete); e.Handled = true; return; }
        if (e.Key == Key.M) { SetActiveTool(EditorTool.Move); e.Handled = true; return; }
        // Delete and Backspace remove the selected segment when the Delete tool is active.
        // Otherwise they cut the selected time range.
        if (e.Key == Key.Delete || e.Key == Key.Back)
        {
            if (_activeTool == EditorTool.Delete) DeleteSelectedRegion();
            else HandleDeleteSelection();
            e.Handled = true; return;
        }
        // Ctrl+Z = Undo, Ctrl+Y = Redo
        if (e.Key == Key.Z && e.KeyModifiers.HasFlag(KeyModifiers.Control)) { Undo_Click(null, null!); e.Handled = true; return; }
        if (e.Key == Key.Y && e.KeyModifiers.HasFlag(KeyModifiers.Control)) { Redo_Click(null, null!); e.Handled = true; }
    }

    // ── Segment List Panel ──
    private void RefreshSegmentList()
    {
        // Rebuilds the segment list from _regions each time, so row order matches list order.
        var panel = this.FindControl<StackPanel>("SegmentListPanel")!;
        panel.Children.Clear();

        foreach (var r in _regions)
        {
            // A row is highlighted when its id matches the canvas selection.
            bool selected = this.FindControl<WaveformControl>("WaveformCanvas")?.SelectedRegionId == r.Id;
            var color = Color.Parse(r.Color);

            var itemBorder = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 4),
                Margin = new Thickness(0, 1),
                Background = selected ? new SolidColorBrush(color, 0.15) : Brushes.Transparent,
                BorderBrush = selected ? new SolidColorBrush(color, 0.3) : Brushes.Transparent,
                BorderThickness = new Thickness(1),
                Cursor = new Cursor(StandardCursorType.Hand),
            };

            var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };

            row.Children.Add(new Border
            {
                Width = 8, Height = 8, CornerRadius = new CornerRadius(2),
                Background = new SolidColorBrush(color, 1.0),
            });

            var textPanel = new StackPanel();
            textPanel.Children.Add(new TextBlock { Text = r.Label, FontSize = 10, FontWeight = Avalonia.Media.FontWeight.SemiBold, Foreground = Brushes.White });
            textPanel.Children.Add(new TextBlock
            {
                Text = $"{FormatTime(r.SourceStart)} → {FormatTime(r.SourceEnd)}  ({FormatTime(r.Duration)})",
                FontSize = 8,
                Foreground = new SolidColorBrush(Color.Parse("#71717a")),
                FontFamily = new Avalonia.Media.FontFamily("Consolas"),
            });
            row.Children.Add(textPanel);

            if (r.IsMuted) row.Children.Add(new TextBlock { Text = "🔇", FontSize = 10, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });

            itemBorder.Child = row;
            // The id is copied into a local so each row's click handler selects its own region.
            int regionId = r.Id;
            itemBorder.PointerPressed += (_, _) => { SelectRegion(regionId); };
            panel.Children.Add(itemBorder);
        }

        UpdatePropsPanel();
    }

    private void SelectRegion(int id)
    {
        var wf = this.FindControl<WaveformControl>("WaveformCanvas")!;
        // Clicking the selected region again deselects it. Clicking another region selects that
        // one.
        wf.SelectedRegionId = wf.SelectedRegionId == id ? null : id;
        RefreshSegmentList();
        wf.RefreshView();
    }

    private void UpdatePropsPanel()
    {
        var panel = this.FindControl<StackPanel>("PropsPanel")!;
        panel.Children.Clear();

        var wf = this.FindControl<WaveformControl>("WaveformCanvas")!;
        // The panel is built for the region the canvas has selected. With none selected it shows
        // only a hint.
        var reg = _regions.FirstOrDefault(r => r.Id == wf.SelectedRegionId);
        if (reg == null)
        {
            panel.Children.Add(new TextBlock { Text = "Select a segment to edit its properties", FontSize = 11, Foreground = new SolidColorBrush(Color.Parse("#71717a")), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, Margin = new Thickness(0, 20) });
            return;
        }

        // The fade sliders stop at 90% of the region length and crossfade at 50%. Gain runs from
        // −20 to +12 dB.
        panel.Children.Add(new TextBlock { Text = $"SEGMENT: {reg.Label}", FontSize = 9, FontWeight = Avalonia.Media.FontWeight.Bold, Foreground = new SolidColorBrush(Color.Parse("#71717a")), Margin = new Thickness(0, 0, 0, 8), LetterSpacing = 1 });

        // Fade In
        var fadeInRow = CreateSliderRow("Fade In", reg.FadeIn, 0, reg.Duration * 0.9, (val) => { SaveUndo(); reg.FadeIn = val; SyncFromSlider(); }, $"{reg.FadeIn:F2}s");
        panel.Children.Add(fadeInRow);
        panel.Children.Add(CreateCurveSelector("Curve", reg.FadeInCurve, (c) => { SaveUndo(); reg.FadeInCurve = c; SyncToCanvas(); }));

        // Fade Out
        var fadeOutRow = CreateSliderRow("Fade Out", reg.FadeOut, 0, reg.Duration * 0.9, (val) => { SaveUndo(); reg.FadeOut = val; SyncFromSlider(); }, $"{reg.FadeOut:F2}s");
        panel.Children.Add(fadeOutRow);
        panel.Children.Add(CreateCurveSelector("Curve", reg.FadeOutCurve, (c) => { SaveUndo(); reg.FadeOutCurve = c; SyncToCanvas(); }));

        // Gain
        var gainRow = CreateSliderRow("Gain (dB)", reg.GainDb, -20, 12, (val) => { SaveUndo(); reg.GainDb = val; SyncFromSlider(); }, $"{reg.GainDb:+0.0;-0.0;0} dB");
        panel.Children.Add(gainRow);

        // Crossfade
        var xfadeRow = CreateSliderRow("Crossfade In", reg.CrossfadeIn, 0, reg.Duration * 0.5, (val) => { SaveUndo(); reg.CrossfadeIn = val; SyncFromSlider(); }, $"{reg.CrossfadeIn:F2}s");
        panel.Children.Add(xfadeRow);

        // Separator
        panel.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.Parse("#3f3f46")), Margin = new Thickness(0, 8), Opacity = 0.3 });

        // ── Per-Segment EQ ──
        panel.Children.Add(new TextBlock { Text = "SEGMENT EQ", FontSize = 9, FontWeight = Avalonia.Media.FontWeight.Bold, Foreground = new SolidColorBrush(Color.Parse("#71717a")), Margin = new Thickness(0, 0, 0, 4), LetterSpacing = 1 });

        // EQ changes save an undo snapshot and set the region value but do not sync the canvas.
        // They are heard in the next preview or render.
        panel.Children.Add(CreateEqSlider("Sub Bass (60Hz)", reg.SubBassDb, (val) => { SaveUndo(); reg.SubBassDb = val; }));
        panel.Children.Add(CreateEqSlider("Bass (100Hz)", reg.BassBoostDb, (val) => { SaveUndo(); reg.BassBoostDb = val; }));
        panel.Children.Add(CreateEqSlider("Warmth (350Hz)", reg.WarmthDb, (val) => { SaveUndo(); reg.WarmthDb = val; }));
        panel.Children.Add(CreateEqSlider("Presence (3kHz)", reg.PresenceDb, (val) => { SaveUndo(); reg.PresenceDb = val; }));
        panel.Children.Add(CreateEqSlider("Treble (8kHz)", reg.TrebleDb, (val) => { SaveUndo(); reg.TrebleDb = val; }));

        // Reset EQ button
        var resetEqBtn = new Button { Content = "Reset EQ", FontSize = 9, Padding = new Thickness(10, 3), CornerRadius = new CornerRadius(4), Background = new SolidColorBrush(Color.Parse("#27272a")), Foreground = new SolidColorBrush(Color.Parse("#a1a1aa")), Margin = new Thickness(0, 4, 0, 0) };
        // Reset sets all five region EQ bands to 0 and rebuilds the panel so the sliders show it.
        resetEqBtn.Click += (_, _) => { SaveUndo(); reg.SubBassDb = reg.BassBoostDb = reg.WarmthDb = reg.PresenceDb = reg.TrebleDb = 0; UpdatePropsPanel(); };
        panel.Children.Add(resetEqBtn);

        // Separator
        panel.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.Parse("#3f3f46")), Margin = new Thickness(0, 8), Opacity = 0.3 });

        // ── Master Settings ──
        panel.Children.Add(new TextBlock { Text = "MASTER", FontSize = 9, FontWeight = Avalonia.Media.FontWeight.Bold, Foreground = new SolidColorBrush(Color.Parse("#f59e0b")), Margin = new Thickness(0, 0, 0, 4), LetterSpacing = 1 });

        // Master sliders write straight into _master with no undo snapshot.
        panel.Children.Add(CreateEqSlider("M Sub Bass (60Hz)", _master.SubBassDb, (val) => _master.SubBassDb = val));
        panel.Children.Add(CreateEqSlider("M Bass (100Hz)", _master.BassDb, (val) => _master.BassDb = val));
        panel.Children.Add(CreateEqSlider("M Warmth (350Hz)", _master.WarmthDb, (val) => _master.WarmthDb = val));
        panel.Children.Add(CreateEqSlider("M Presence (3kHz)", _master.PresenceDb, (val) => _master.PresenceDb = val));
        panel.Children.Add(CreateEqSlider("M Treble (8kHz)", _master.TrebleDb, (val) => _master.TrebleDb = val));
        // Master volume has the same −20 to +12 dB range as region gain.
        panel.Children.Add(CreateSliderRow("Master Volume", _master.MasterVolumeDb, -20, 12, (val) => { _master.MasterVolumeDb = (float)val; }, $"{_master.MasterVolumeDb:+0.0;-0.0;0} dB"));

        // The checkbox is tied to _master.Normalize. Reset Master clears it with the other master
        // values.
        var normCheck = new CheckBox { Content = "Normalize (peak to -0.1dB)", FontSize = 10, IsChecked = _master.Normalize, Foreground = new SolidColorBrush(Color.Parse("#a1a1aa")), Margin = new Thickness(0, 4) };
        normCheck.IsCheckedChanged += (_, _) => _master.Normalize = normCheck.IsChecked == true;
        panel.Children.Add(normCheck);

        var resetMasterBtn = new Button { Content = "Reset Master", FontSize = 9, Padding = new Thickness(10, 3), CornerRadius = new CornerRadius(4), Background = new SolidColorBrush(Color.Parse("#27272a")), Foreground = new SolidColorBrush(Color.Parse("#a1a1aa")), Margin = new Thickness(0, 4, 0, 0) };
        // Reset Master zeroes the five master bands and the volume, turns Normalize off, then
        // rebuilds the panel.
        resetMasterBtn.Click += (_, _) => { _master.SubBassDb = _master.BassDb = _master.WarmthDb = _master.PresenceDb = _master.TrebleDb = _master.MasterVolumeDb = 0; _master.Normalize = false; UpdatePropsPanel(); };
        panel.Children.Add(resetMasterBtn);

        panel.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.Parse("#3f3f46")), Margin = new Thickness(0, 8), Opacity = 0.3 });

        // Mute
        var muteBtn = new Button
        {
            Content = reg.IsMuted ? "🔇 Unmute" : "🔊 Mute",
            Background = reg.IsMuted ? new SolidColorBrush(Color.Parse("#dc2626")) : new SolidColorBrush(Color.Parse("#27272a")),
            Foreground = Brushes.White, FontSize = 10, Padding = new Thickness(12, 4), CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 6, 0, 0),
        };
        // Mute changes the canvas, the list's mute icon and the expected preview length, so it
        // syncs and rebuilds both panels.
        muteBtn.Click += (_, _) => { SaveUndo(); reg.IsMuted = !reg.IsMuted; SyncToCanvas(); RefreshSegmentList(); };
        panel.Children.Add(muteBtn);

        // Info
        var infoText = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        infoText.Children.Add(new TextBlock
        {
            Text = $"Start: {FormatTime(reg.SourceStart)}    End: {FormatTime(reg.SourceEnd)}    Duration: {FormatTime(reg.Duration)}",
            FontSize = 10, FontFamily = new FontFamily("Consolas"), Foreground = new SolidColorBrush(Color.Parse("#52525b")),
        });
        panel.Children.Add(infoText);
    }

    private StackPanel CreateSliderRow(string label, double value, double min, double max, Action<double> onChanged, string displayVal)
    {
        var row = new StackPanel { Margin = new Thickness(0, 4) };
        row.Children.Add(new TextBlock { Text = label.ToUpperInvariant(), FontSize = 9, FontWeight = Avalonia.Media.FontWeight.SemiBold, Foreground = new SolidColorBrush(Color.Parse("#71717a")), Margin = new Thickness(0, 0, 0, 2) });

        var grid = new Grid { ColumnDefinitions = Avalonia.Controls.ColumnDefinitions.Parse("*,40") };

        // The maximum is kept at least 0.001 above the minimum, so a zero-length region still gets
        // a valid slider range.
        var slider = new Avalonia.Controls.Slider { Minimum = min, Maximum = Math.Max(min + 0.001, max), Value = value, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        var valText = new TextBlock { Text = displayVal, FontSize = 9, FontFamily = new Avalonia.Media.FontFamily("Consolas"), Foreground = new SolidColorBrush(Color.Parse("#a1a1aa")), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };

        // Each Value change calls onChanged straight away, and every caller above saves an undo
        // snapshot, so one drag can push many snapshots.
        slider.PropertyChanged += (s, e) =>
        {
            if (e.Property.Name == "Value")
            {
                onChanged(slider.Value);
                // Labels containing "Gain" show signed dB, for example +3.0 dB. Every other label
                // shows seconds with two decimals.
                valText.Text = label.Contains("Gain") ? $"{slider.Value:+0.0;-0.0;0} dB" : $"{slider.Value:F2}s";
            }
        };

        grid.Children.Add(slider);
        Grid.SetColumn(slider, 0);
        grid.Children.Add(valText);
        Grid.SetColumn(valText, 1);

        row.Children.Add(grid);
        return row;
    }

    private StackPanel CreateCurveSelector(string label, FadeCurve current, Action<FadeCurve> onChanged)
    {
        var row = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
        // Item order must match the FadeCurve values, because the selected index is cast to and
        // from the enum.
        var combo = new Avalonia.Controls.ComboBox
        {
            ItemsSource = new[] { "Linear", "Exponential", "Logarithmic", "S-Curve" },
            SelectedIndex = (int)current,
            FontSize = 10, Padding = new Thickness(6, 3),
            Background = new SolidColorBrush(Color.Parse("#27272a")),
            Foreground = Brushes.White,
        };
        // Index −1 (no selection) is ignored so it is never cast to a curve.
        combo.SelectionChanged += (_, _) => { if (combo.SelectedIndex >= 0) onChanged((FadeCurve)combo.SelectedIndex); };
        row.Children.Add(combo);
        return row;
    }

    private StackPanel CreateEqSlider(string label, float value, Action<float> onChanged)
    {
        var row = new StackPanel { Margin = new Thickness(0, 2) };
        var headerGrid = new Grid { ColumnDefinitions = Avalonia.Controls.ColumnDefinitions.Parse("*,Auto") };

        var nameText = new TextBlock { Text = label, FontSize = 9, Foreground = new SolidColorBrush(Color.Parse("#a1a1aa")), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        headerGrid.Children.Add(nameText);

        var valText = new TextBlock
        {
            Text = FormatDb(value), FontSize = 9, FontFamily = new Avalonia.Media.FontFamily("Consolas"),
            Foreground = value > 0.01f ? new SolidColorBrush(Color.Parse("#4ade80")) : (value < -0.01f ? new SolidColorBrush(Color.Parse("#f87171")) : new SolidColorBrush(Color.Parse("#71717a"))),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        Grid.SetColumn(valText, 1);
        headerGrid.Children.Add(valText);

        row.Children.Add(headerGrid);

        // EQ sliders cover −12 to +12 dB. The value text turns green above +0.01, red below −0.01,
        // and grey otherwise.
        var slider = new Avalonia.Controls.Slider { Minimum = -12, Maximum = 12, Value = value, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        slider.PropertyChanged += (s, e) => { if (e.Property.Name == "Value") { float v = (float)slider.Value; onChanged(v); valText.Text = FormatDb(v); valText.Foreground = v > 0.01f ? new SolidColorBrush(Color.Parse("#4ade80")) : (v < -0.01f ? new SolidColorBrush(Color.Parse("#f87171")) : new SolidColorBrush(Color.Parse("#71717a"))); } };

        row.Children.Add(slider);
        return row;
    }

    /// <summary>
    /// Values under 0.05 dB in size show as "0 dB". For example, 2.34 shows "+2.3 dB" and −3 shows
    /// "-3.0 dB".
    /// </summary>
    private static string FormatDb(float db) => Math.Abs(db) < 0.05f ? "0 dB" : (db > 0 ? $"+{db:F1} dB" : $"{db:F1} dB");

    // ── Sync to Canvas ──
    private void SyncToCanvas()
    {
        // Lays regions end to end, pulling each one earlier by the next region's crossfade so the
        // two overlap.
        double t = 0;
        for (int i = 0; i < _regions.Count; i++)
        {
            _regions[i].TimelineStart = t;
            double effDur = _regions[i].Duration;
            // For example, durations 2, 3 and 4 s with crossfades 0.5 s and 1 s on the 2nd and 3rd
            // regions give starts of 0, 1.5 and 3.5 s. The first region's crossfade has no effect.
            if (i < _regions.Count - 1) effDur -= _regions[i + 1].CrossfadeIn;
            // Math.Max keeps the timeline from going backwards when a crossfade is longer than the
            // region before it.
            t += Math.Max(0, effDur);
        }

        var wf = this.FindControl<WaveformControl>("WaveformCanvas")!;
        wf.Regions = _regions;
        wf.RefreshView();
        // During a slider drag the panel is not rebuilt. Rebuilding would replace the slider the
        // user is holding.
        if (!_syncingFromSlider) UpdatePropsPanel();
    }

    private void SyncFromSlider()
    {
        // The finally block clears the flag even when a sync throws, so later syncs rebuild the
        // panel again.
        _syncingFromSlider = true;
        try { SyncToCanvas(); }
        finally { _syncingFromSlider = false; }
    }

    // ── Apply & Cancel ──
    private async void Apply_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        StopPlayback();
        StatusText.Text = "Processing audio...";

        // The result goes to its own temporary file. OpenAsync hands it to the caller and does not
        // delete it.
        var outputPath = Path.Combine(Path.GetTempPath(), $"sf_edited_{Guid.NewGuid():N}.wav");

        var success = await System.Threading.Tasks.Task.Run(() =>
        {
            // The Progress object is created inside Task.Run, so its callbacks are posted to the
            // UI thread before they touch StatusText.
            return AudioEditorService.ProcessAndSave(_sourceWavPath, _regions, outputPath, new Progress<int>(p =>
                Avalonia.Threading.Dispatcher.UIThread.Post(() => StatusText.Text = $"Processing... {p}%")), _master);
        });

        // The window closes only on success. On failure it stays open with the edits intact.
        if (success && File.Exists(outputPath))
        {
            _resultWavPath = outputPath;
            StatusText.Text = "Done! Closing...";
            Close();
        }
        else
        {
            StatusText.Text = "Processing failed — check source file.";
        }
    }

    private void Cancel_Click(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        StopPlayback();
        // Clearing the result makes OpenAsync return null.
        _resultWavPath = null;
        Close();
    }

    // ── Helpers ──
    private void UpdateTimeDisplay()
    {
        var wf = this.FindControl<WaveformControl>("WaveformCanvas");
        if (wf == null) return;
        // Shows the playhead as a fraction of the source length in source time, followed by the
        // total length.
        TimeDisplay.Text = FormatTime(wf.PlayheadPosition * _totalDuration) + " / " + FormatTime(_totalDuration);
    }

    private void UpdateSelectionInfo()
    {
        var wf = this.FindControl<WaveformControl>("WaveformCanvas");
        if (wf == null || wf.Selection == null) { SelectionInfo.Text = ""; return; }
        var (s1, s2) = wf.Selection.Value;
        double selStart = Math.Min(s1, s2) * _totalDuration;
        double selEnd = Math.Max(s1, s2) * _totalDuration;
        SelectionInfo.Text = $"Selection: {FormatTime(selStart)} → {FormatTime(selEnd)} ({FormatTime(selEnd - selStart)})";
    }

    private static string FormatTime(double seconds)
    {
        int m = (int)(seconds / 60);
        // Minutes and seconds with two decimals. For example, 75.5 s gives m = 1 and s = 15.5,
        // shown as "1:15.50".
        double s = seconds % 60;
        return $"{m}:{s:00.00}";
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops the preview timer and releases the player and vgmstream service when the window
        // closes, however it was closed.
        _playTimer?.Stop();
        _playback.Dispose();
        _vgmStream.Dispose();
        base.OnClosed(e);
    }
}
