/*
 * Draws an audio timeline as a ruler strip, a waveform band of per-region peak bars with fade
 * overlays, and a strip of region labels beneath, and turns pointer input into playhead,
 * selection, fade, split and reorder requests. The playhead, selection, scroll offset and hover
 * position are fractions of TotalDuration in 0..1, and Zoom shows 1/Zoom of that range across the
 * control's width; PxToTime and TimeToPx convert between the two. Render reads the public
 * properties on every paint, but setting them does not repaint, so callers invalidate through
 * RefreshView. A pointer press picks a drag mode from the hit area and ActiveTool, pointer moves
 * apply it, and release finalizes and clears it. Fade and move changes are only raised as events;
 * the control never edits a region itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using SoundFactory.Models;

namespace SoundFactory.Views.Controls;

public class WaveformControl : Control
{
    /// <summary>
    /// Brushes, pens and typefaces are static and created once, so repeated paints reuse them.
    /// </summary>
    static readonly IBrush BgBrush = new SolidColorBrush(Color.Parse("#0a0a0b"));
    static readonly IBrush TrackBrush = new SolidColorBrush(Color.Parse("#111113"));
    static readonly IBrush RulerBrush = new SolidColorBrush(Color.Parse("#18181b"));
    static readonly IBrush GridBrush = new SolidColorBrush(Color.Parse("#ffffff"), 0.04);
    static readonly IBrush GridTextBrush = new SolidColorBrush(Color.Parse("#ffffff"), 0.25);
    static readonly IBrush PlayheadBrush = new SolidColorBrush(Color.Parse("#ef4444"));
    static readonly IBrush SelectionFillBrush = new SolidColorBrush(Color.Parse("#3b82f6"), 0.2);
    static readonly IBrush SelectionBorderBrush = new SolidColorBrush(Color.Parse("#3b82f6"), 1.0);
    static readonly IBrush SpliceBrush = new SolidColorBrush(Color.Parse("#eab308"));
    static readonly IBrush FadeHandleBrush = new SolidColorBrush(Color.Parse("#fbbf24"));
    static readonly IBrush HandleWhiteBrush = Brushes.White;

    static readonly IPen SplicePen = new Pen(SpliceBrush, 2, DashStyle.Dash);
    static readonly IPen PlayheadPen = new Pen(PlayheadBrush, 2);
    static readonly IPen SelectionPen = new Pen(SelectionBorderBrush, 1);
    static readonly IPen HoverPen = new Pen(new SolidColorBrush(Color.Parse("#ffffff"), 0.15), 1, DashStyle.Dot);
    static readonly IPen RulerLinePen = new Pen(new SolidColorBrush(Color.Parse("#3f3f46")), 1);
    static readonly Typeface MonoTypeface = new Typeface("Consolas, monospace", FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);
    static readonly Typeface SansTypeface = new Typeface("Segoe UI, system-ui, sans-serif", FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);

    const double RulerHeight = 26;
    const double SegLabelHeight = 22;
    /// <summary>
    /// The waveform band fills whatever height the ruler and label strip leave, but never less than
    /// 80 px, so on a short control the label strip can extend past the clipped bounds.
    /// </summary>
    double WaveHeight => Math.Max(80, Bounds.Height - RulerHeight - SegLabelHeight);
    double WaveTop => RulerHeight;

    // Properties
    public float[] Peaks { get; set; } = Array.Empty<float>();
    /// <summary>
    /// Length in seconds of the normalized 0..1 range; region SourceStart, SourceEnd and fade
    /// lengths are in seconds and are divided by this value.
    /// </summary>
    public double TotalDuration { get; set; } = 1.0;
    public List<AudioRegion> Regions { get; set; } = new();
    public int? SelectedRegionId { get; set; }
    /// <summary>
    /// The visible span is 1/Zoom of the normalized range; wheel zooming keeps Zoom between 1 and
    /// 30.
    /// </summary>
    public double Zoom { get; set; } = 1.0;
    /// <summary>
    /// Normalized time shown at the left edge of the control.
    /// </summary>
    public double ScrollOffset { get; set; }
    public double PlayheadPosition { get; set; }
    /// <summary>
    /// A pair of normalized times that can be in either order while an edge is being dragged.
    /// </summary>
    public (double, double)? Selection { get; set; }
    public EditorTool ActiveTool { get; set; } = EditorTool.Select;

    // Events
    public event Action<double>? PlayheadMoved;
    public event Action<(double, double)?>? SelectionChanged;
    public event Action<int>? RegionClicked;
    public event Action<double>? SplitRequested;
    public event Action<int, double>? FadeInChanged;
    public event Action<int, double>? FadeOutChanged;
    public event Action<int, int>? RegionMoveRequested; // regionId, newIndex

    public WaveformControl()
    {
        // Clipping keeps edge bars inside the control, and focusability lets the press handler
        // take keyboard focus.
        ClipToBounds = true;
        Focusable = true;
    }

    /// <summary>
    /// Worked example: Zoom 2, ScrollOffset 0.25, width 800, px 400 gives 0.25 + 0.5 * 0.5 = 0.5.
    /// </summary>
    double PxToTime(double px)
    {
        double vs = 1.0 / Zoom;
        return ScrollOffset + px / Bounds.Width * vs;
    }

    /// <summary>
    /// This is the inverse of PxToTime; times outside the visible window map outside 0..width, so
    /// callers check the range themselves.
    /// </summary>
    double TimeToPx(double t)
    {
        double vs = 1.0 / Zoom;
        return (t - ScrollOffset) / vs * Bounds.Width;
    }

    public override void Render(DrawingContext ctx)
    {
        base.Render(ctx);
        double w = Bounds.Width, h = Bounds.Height;
        if (w < 10 || h < 10) return;

        double waveH = WaveHeight;
        double waveTop = WaveTop;
        double segTop = waveTop + waveH;
        // The visible window in normalized time is used to cull regions, grid lines and ticks.
        double visStart = ScrollOffset;
        double visEnd = ScrollOffset + 1.0 / Zoom;

        ctx.FillRectangle(BgBrush, new Rect(0, 0, w, h));
        ctx.FillRectangle(TrackBrush, new Rect(0, waveTop, w, waveH));

        DrawGrid(ctx, w, waveTop, waveH, visStart, visEnd);

        // The list index is passed along so that only regions after the first get a splice line.
        foreach (var (reg, idx) in Regions.Select((r, i) => (r, i)))
        {
            double rs = reg.SourceStart / TotalDuration;
            double re = reg.SourceEnd / TotalDuration;
            // Regions lying entirely outside the visible window are skipped.
            if (re < visStart || rs > visEnd) continue;
            DrawRegion(ctx, reg, idx, w, waveTop, waveH, segTop);
        }

        if (Selection != null)
            DrawSelection(ctx, waveTop, waveH);

        // The playhead is drawn after the selection so it stays on top of the blue fill.
        DrawPlayhead(ctx, waveTop, waveH);

        if (_hoverTime is { } ht)
        {
            double hx = TimeToPx(ht);
            if (hx >= 0 && hx <= w)
                ctx.DrawLine(HoverPen, new Point(hx, waveTop), new Point(hx, waveTop + waveH));
        }

        // Ruler
        ctx.FillRectangle(RulerBrush, new Rect(0, 0, w, RulerHeight));
        // The ruler is painted after the waveform content, and its ticks are drawn over it.
        ctx.DrawLine(RulerLinePen, new Point(0, RulerHeight), new Point(w, RulerHeight));
        DrawRulerTicks(ctx, w, visStart, visEnd);
    }

    /// <summary>
    /// Chooses the smallest interval from the list whose lines are at least 80 px apart. Example:
    /// 60 s at Zoom 1 across 800 px gives about 13.3 px per second, so the minimum is 6 s and the
    /// result is 10.
    /// </summary>
    double CalcGridInterval(double w)
    {
        double vs = TotalDuration / Zoom;
        double ppsec = w / vs;
        double minSec = 80 / ppsec;
        double[] nice = { 1, 2, 5, 10, 15, 30, 60, 120, 300, 600 };
        foreach (double n in nice)
            if (n >= minSec) return n;
        return 600;
    }

    void DrawGrid(DrawingContext ctx, double w, double waveTop, double waveH, double visStart, double visEnd)
    {
        double iv = CalcGridInterval(w);
        var pen = new Pen(GridBrush, 1);
        // The loop steps in seconds from zero even when zoomed in and only draws lines inside the
        // window.
        for (double sec = 0; sec <= TotalDuration; sec += iv)
        {
            double tn = sec / TotalDuration;
            if (tn < visStart || tn > visEnd) continue;
            double px = TimeToPx(tn);
            ctx.DrawLine(pen, new Point(px, waveTop), new Point(px, waveTop + waveH));
        }
    }

    void DrawRulerTicks(DrawingContext ctx, double w, double visStart, double visEnd)
    {
        double iv = CalcGridInterval(w);
        for (double sec = 0; sec <= TotalDuration; sec += iv)
        {
            double tn = sec / TotalDuration;
            if (tn < visStart || tn > visEnd) continue;
            double px = TimeToPx(tn);
            var ft = new FormattedText(FormatTime(sec), System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, MonoTypeface, 10, GridTextBrush);
            // Each time label is centred on its tick and placed 10 px from the top.
            ctx.DrawText(ft, new Point(px - ft.Width / 2, 10));
        }
    }

    void DrawRegion(DrawingContext ctx, AudioRegion reg, int idx, double w,
        double waveTop, double waveH, double segTop)
    {
        double rs = reg.SourceStart / TotalDuration;
        double re = reg.SourceEnd / TotalDuration;
        // These are the pixel edges of the region, clipped to the control's width.
        double rxStart = Math.Max(0, TimeToPx(rs));
        double rxEnd = Math.Min(w, TimeToPx(re));
        double rw = rxEnd - rxStart;
        // Regions narrower than one pixel on screen draw nothing at all, including their label
        // strip.
        if (rw < 1) return;

        int btn = reg.Id;
        // The value -1 stands in for no selection, so a null SelectedRegionId matches no region.
        bool isSelected = btn == (SelectedRegionId ?? -1);
        var color = Color.Parse(reg.Color);
        var barColor = new SolidColorBrush(color, isSelected ? 1.0 : 0.7);

        using (ctx.PushClip(new Rect(rxStart, waveTop, rw, waveH)))
        {
            // Peak indices assume Peaks covers the whole duration evenly. Example: with 1000
            // peaks, a region spanning 0.2..0.5 reads indices 200..500.
            int sampleStart = (int)(rs * Peaks.Length);
            int sampleEnd = (int)(re * Peaks.Length);
            int count = sampleEnd - sampleStart;
            if (count > 0 && rw > 2)
            {
                // There is one bar slot per 2.5 px, and each bar fills 70% of its slot but is at
                // least 1.2 px wide. Example: rw 250 gives 100 bars, step 2.5, bar width 1.75.
                int bars = Math.Max(1, (int)(rw / 2.5));
                double barW = Math.Max(1.2, rw / bars * 0.7);
                double step = rw / bars;
                // These are the unclipped extents, so tReg is measured against the whole region
                // even when part of it is scrolled off-screen.
                double fullX = TimeToPx(rs), fullW = TimeToPx(re) - fullX;
                double srcDur = reg.SourceEnd - reg.SourceStart;

                for (int b = 0; b < bars; b++)
                {
                    double x = rxStart + b * step;
                    double tReg = (x - fullX) / fullW;
                    if (x < -barW || x > w + barW) continue;

                    int s0 = sampleStart + (int)(tReg * count);
                    int s1 = sampleStart + (int)((x + step - fullX) / fullW * count);
                    s1 = Math.Min(s1, sampleEnd);

                    float peak = 0;
                    // Each bar shows the maximum peak in its slot's index range; indices below 0
                    // or past the array end are ignored.
                    for (int s = s0; s < s1 && s < Peaks.Length; s++)
                        if (s >= 0 && Peaks[s] > peak) peak = Peaks[s];

                    // Inside the fade-in, g ramps from 0 to 1 across the fade length. Example:
                    // srcDur 4 and FadeIn 1 cover the first 25%, so a bar at tReg 0.1 gets g =
                    // 0.4.
                    if (reg.FadeIn > 0 && srcDur > 0 && tReg < reg.FadeIn / srcDur)
                    {
                        float g = (float)(tReg / (reg.FadeIn / srcDur));
                        peak *= FadeCurveHelper.Evaluate(reg.FadeInCurve, g);
                    }
                    // The fade-out mirrors the fade-in, with g falling toward 0 at the region's
                    // end.
                    if (reg.FadeOut > 0 && srcDur > 0 && tReg > 1.0 - reg.FadeOut / srcDur)
                    {
                        float g = (float)((1.0 - tReg) / (reg.FadeOut / srcDur));
                        peak *= FadeCurveHelper.Evaluate(reg.FadeOutCurve, g);
                    }
                    // Muted regions still show their shape, but at 15% height.
                    if (reg.IsMuted) peak *= 0.15f;

                    // Bars are centred vertically, use at most 85% of the band, and are never
                    // drawn less than 1 px tall.
                    double barH = peak * waveH * 0.85;
                    double cy = waveTop + waveH / 2;
                    ctx.FillRectangle(barColor, new Rect(x, cy - barH / 2, barW, Math.Max(1, barH)));
                }
            }

            // Fade-in overlay + handle
            if (reg.FadeIn > 0)
            {
                // The fade length is converted to a normalized width and then to pixels measured
                // from the clipped left edge.
                double fxFrac = reg.FadeIn / TotalDuration;
                double fxPx = TimeToPx(rs + fxFrac) - rxStart;
                if (fxPx > 2)
                {
                    var grad = new LinearGradientBrush
                    {
                        StartPoint = new RelativePoint(rxStart, 0, RelativeUnit.Absolute),
                        EndPoint = new RelativePoint(rxStart + fxPx, 0, RelativeUnit.Absolute),
                    };
                    grad.GradientStops.Add(new GradientStop(Color.Parse("#88000000"), 0));
                    grad.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
                    ctx.FillRectangle(grad, new Rect(rxStart, waveTop, fxPx, waveH));

                    var fadePen = new Pen(FadeHandleBrush, 2);
                    // The fade-in curve is drawn as 2 px line segments, with y measured up from
                    // the band's bottom, so a larger curve value is drawn higher.
                    for (double px = 0; px < fxPx - 2; px += 2)
                    {
                        float t1 = (float)(px / fxPx), t2 = (float)((px + 2) / fxPx);
                        double y1 = waveTop + waveH - FadeCurveHelper.Evaluate(reg.FadeInCurve, t1) * waveH;
                        double y2 = waveTop + waveH - FadeCurveHelper.Evaluate(reg.FadeInCurve, t2) * waveH;
                        ctx.DrawLine(fadePen, new Point(rxStart + px, y1), new Point(rxStart + px + 2, y2));
                    }
                    // The fade-in handle dot sits at the end of the fade, 10 px below the top of
                    // the band.
                    ctx.DrawEllipse(FadeHandleBrush, null, new Point(rxStart + fxPx, waveTop + 10), 5, 5);
                }
            }

            if (reg.FadeOut > 0)
            {
                double foFrac = reg.FadeOut / TotalDuration;
                // foPx is the offset of the fade-out start from the clipped left edge, and foWPx
                // is the distance from there to the clipped right edge.
                double foPx = TimeToPx(re - foFrac) - rxStart;
                double foWPx = rxEnd - rxStart - foPx;
                if (foWPx > 2)
                {
                    var grad = new LinearGradientBrush
                    {
                        StartPoint = new RelativePoint(rxStart + foPx, 0, RelativeUnit.Absolute),
                        EndPoint = new RelativePoint(rxStart + foPx + foWPx, 0, RelativeUnit.Absolute),
                    };
                    grad.GradientStops.Add(new GradientStop(Colors.Transparent, 0));
                    grad.GradientStops.Add(new GradientStop(Color.Parse("#88000000"), 1));
                    ctx.FillRectangle(grad, new Rect(rxStart + foPx, waveTop, foWPx, waveH));

                    var fadePen = new Pen(FadeHandleBrush, 2);
                    for (double px = 0; px < foWPx - 2; px += 2)
                    {
                        float t1 = (float)(px / foWPx), t2 = (float)((px + 2) / foWPx);
                        // Here y is measured down from the band's top, so a larger curve value is
                        // drawn lower.
                        double y1 = waveTop + FadeCurveHelper.Evaluate(reg.FadeOutCurve, t1) * waveH;
                        double y2 = waveTop + FadeCurveHelper.Evaluate(reg.FadeOutCurve, t2) * waveH;
                        ctx.DrawLine(fadePen, new Point(rxStart + foPx + px, y1), new Point(rxStart + foPx + px + 2, y2));
                    }
                    // The fade-out handle dot marks where the fade-out begins.
                    ctx.DrawEllipse(FadeHandleBrush, null, new Point(rxStart + foPx, waveTop + 10), 5, 5);
                }
            }
        }

        // Region border
        var reg_pen = new Pen(isSelected ? Brushes.White : new SolidColorBrush(Colors.White, 0.15),
            isSelected ? 2 : 1);
        // A selected region gets a solid white 2 px border; the others get a faint 1 px border.
        ctx.DrawRectangle(null, reg_pen, new Rect(rxStart, waveTop, rw, waveH));

        // Splice line
        if (idx > 0)
            ctx.DrawLine(SplicePen, new Point(rxStart, waveTop), new Point(rxStart, waveTop + waveH));

        // Segment label
        var segBgBrush = new SolidColorBrush(color, 0.2);
        var segLabelPen = new Pen(new SolidColorBrush(color, 0.4), 1);
        // The label strip below the band is tinted with the region's own colour.
        ctx.FillRectangle(segBgBrush, new Rect(rxStart, segTop, rw, SegLabelHeight));
        ctx.DrawRectangle(null, segLabelPen, new Rect(rxStart, segTop, rw, SegLabelHeight));

        // Labels are only drawn when the region is wider than 35 px.
        if (rw > 35)
        {
            string lbl = reg.Label;
            var ft = new FormattedText(lbl, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, SansTypeface, 10, new SolidColorBrush(color));
            ctx.DrawText(ft, new Point(rxStart + 5, segTop + 5));
        }
    }

    void DrawPlayhead(DrawingContext ctx, double waveTop, double waveH)
    {
        double px = TimeToPx(PlayheadPosition);
        // When the playhead is scrolled out of view, nothing is drawn.
        if (px < 0 || px > Bounds.Width) return;

        // The line starts at y = 0 so it spans the ruler as well as the waveform band.
        ctx.DrawLine(PlayheadPen, new Point(px, 0), new Point(px, waveTop + waveH));

        var geo = new StreamGeometry();
        using (var gctx = geo.Open())
        {
            // A 12 px wide, 9 px tall triangle pointing down marks the playhead at the top edge.
            gctx.BeginFigure(new Point(px - 6, 0), true);
            gctx.LineTo(new Point(px + 6, 0));
            gctx.LineTo(new Point(px, 9));
            gctx.EndFigure(true);
        }
        ctx.DrawGeometry(PlayheadBrush, null, geo);
    }

    void DrawSelection(DrawingContext ctx, double waveTop, double waveH)
    {
        if (Selection == null) return;
        double xs = TimeToPx(Selection.Value.Item1);
        double xe = TimeToPx(Selection.Value.Item2);
        // The selection can be reversed while an edge is being dragged, so the ends are ordered
        // before drawing.
        if (xs > xe) (xs, xe) = (xe, xs);

        ctx.FillRectangle(SelectionFillBrush, new Rect(xs, waveTop, xe - xs, waveH));
        ctx.DrawRectangle(null, SelectionPen, new Rect(xs, waveTop, xe - xs, waveH));

        // Handles
        ctx.FillRectangle(SelectionBorderBrush, new Rect(xs - 2, waveTop, 4, waveH));
        ctx.FillRectangle(SelectionBorderBrush, new Rect(xe - 2, waveTop, 4, waveH));
        ctx.DrawEllipse(HandleWhiteBrush, null, new Point(xs, waveTop + waveH / 2), 5, 5);
        ctx.DrawEllipse(HandleWhiteBrush, null, new Point(xe, waveTop + waveH / 2), 5, 5);
    }

    // ---- Interaction ----
    string? _dragMode;
    /// <summary>
    /// _dragMode is null or one of playhead, fadeIn, fadeOut, dragRegion, selStart, selEnd, selMove
    /// or selPending. _dragStartTime means the selection anchor for selPending, the pointer's
    /// offset from the selection start for selMove, and the press time for dragRegion.
    /// </summary>
    double _dragStartTime;
    int _dragRegionId;
    /// <summary>
    /// The last pointer position is read on release to find the drop target of a region drag.
    /// </summary>
    Point _lastMouse;
    /// <summary>
    /// Clamped normalized time under the pointer, drawn as a dotted line; it is null once the
    /// pointer leaves.
    /// </summary>
    double? _hoverTime;

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Focus is requested so the control receives keyboard input after a click.
        Focus();
        var pt = e.GetPosition(this);
        // t is unclamped here; the split request receives it as is, while the playhead gets a
        // clamped copy.
        double t = PxToTime(pt.X);

        // Clicking the ruler seeks and starts a playhead drag.
        if (pt.Y < RulerHeight)
        {
            PlayheadPosition = Math.Clamp(t, 0, 1);
            PlayheadMoved?.Invoke(PlayheadPosition);
            _dragMode = "playhead";
            e.Handled = true;
            InvalidateVisual();
            return;
        }

        if (pt.Y >= WaveTop && pt.Y < WaveTop + WaveHeight)
        {
            // Every tool first moves the playhead to the clicked time.
            PlayheadPosition = Math.Clamp(t, 0, 1);
            PlayheadMoved?.Invoke(PlayheadPosition);
            switch (ActiveTool)
            {
                case EditorTool.Cut:
                    SplitRequested?.Invoke(t);
                    e.Handled = true;
                    InvalidateVisual();
                    break;
                case EditorTool.FadeIn:
                    {
                        var r = FindRegionAt(t);
                        // Clicking with a fade tool selects the region under the pointer and
                        // starts a fade drag; a click outside any region starts no drag.
                        if (r != null) { _dragMode = "fadeIn"; _dragRegionId = r.Id; SelectedRegionId = r.Id; RegionClicked?.Invoke(r.Id); }
                        e.Handled = true;
                        InvalidateVisual();
                        break;
                    }
                case EditorTool.FadeOut:
                    {
                        var r = FindRegionAt(t);
                        if (r != null) { _dragMode = "fadeOut"; _dragRegionId = r.Id; SelectedRegionId = r.Id; RegionClicked?.Invoke(r.Id); }
                        e.Handled = true;
                        InvalidateVisual();
                        break;
                    }
                case EditorTool.Move:
                    {
                        var r = FindRegionAt(t);
                        if (r != null)
                        {
                            // The drop position is only decided on release, from the last pointer
                            // position.
                            _dragMode = "dragRegion"; _dragRegionId = r.Id; _dragStartTime = t;
                            SelectedRegionId = r.Id; RegionClicked?.Invoke(r.Id);
                        }
                        e.Handled = true;
                        break;
                    }
                default:
                    {
                        if (Selection != null)
                        {
                            double sx = TimeToPx(Selection.Value.Item1);
                            double ex = TimeToPx(Selection.Value.Item2);
                            // Edge handles are hit within 8 px and are tested before the interior,
                            // so a narrow selection can still be resized.
                            if (Math.Abs(pt.X - sx) < 8) { _dragMode = "selStart"; e.Handled = true; return; }
                            if (Math.Abs(pt.X - ex) < 8) { _dragMode = "selEnd"; e.Handled = true; return; }
                            // Clicking inside the selection stores the offset from its start, so
                            // moving keeps the grab point under the pointer.
                            if (pt.X > Math.Min(sx, ex) && pt.X < Math.Max(sx, ex))
                            { _dragMode = "selMove"; _dragStartTime = t - Selection.Value.Item1; e.Handled = true; return; }
                        }
                        // A plain click only becomes a selection once the pointer moves more than
                        // 4 px; the region under the click is selected straight away.
                        _dragMode = "selPending"; _dragStartTime = t;
                        var r = FindRegionAt(t);
                        if (r != null) { SelectedRegionId = r.Id; RegionClicked?.Invoke(r.Id); }
                        e.Handled = true;
                        InvalidateVisual();
                        break;
                    }
            }
            return;
        }

        // Clicking the label strip toggles selection of the region there, while still reporting
        // the click.
        if (pt.Y >= WaveTop + WaveHeight)
        {
            var r = FindRegionAt(t);
            if (r != null)
            {
                SelectedRegionId = (r.Id != SelectedRegionId) ? r.Id : null;
                RegionClicked?.Invoke(r.Id);
                InvalidateVisual();
            }
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var pt = e.GetPosition(this);
        // Moves are clamped to 0..1, so drags stop at the timeline ends.
        double t = Math.Clamp(PxToTime(pt.X), 0, 1);
        _hoverTime = t;
        _lastMouse = pt;

        switch (_dragMode)
        {
            case "playhead":
                PlayheadPosition = t;
                PlayheadMoved?.Invoke(t);
                break;
            case "selEnd":
                if (Selection is { } sel)
                {
                    Selection = (sel.Item1, t);
                    SelectionChanged?.Invoke(Selection);
                }
                break;
            case "selStart":
                if (Selection is { } sel2)
                {
                    Selection = (t, sel2.Item2);
                    SelectionChanged?.Invoke(Selection);
                }
                break;
            case "selMove":
                if (Selection is { } sel3)
                {
                    // The width is kept and the start is clamped so the selection stays within
                    // 0..1. Example: width 0.2 and offset 0.05 with t = 0.95 gives a start of 0.8.
                    double width = Math.Abs(sel3.Item2 - sel3.Item1);
                    double ns = Math.Clamp(t - _dragStartTime, 0, 1 - width);
                    Selection = (ns, ns + width);
                    SelectionChanged?.Invoke(Selection);
                }
                break;
            case "fadeIn":
                {
                    var reg = Regions.FirstOrDefault(r => r.Id == _dragRegionId);
                    if (reg != null)
                    {
                        // The fade-in length in seconds runs from the region start to the pointer.
                        // Example: TotalDuration 10, SourceStart 2, t 0.3 gives 1 s, capped at 90%
                        // of the region's Duration.
                        double fadeIn = Math.Max(0, (t - reg.SourceStart / TotalDuration) * TotalDuration);
                        FadeInChanged?.Invoke(_dragRegionId, Math.Min(fadeIn, reg.Duration * 0.9));
                    }
                    break;
                }
            case "fadeOut":
                {
                    var reg = Regions.FirstOrDefault(r => r.Id == _dragRegionId);
                    if (reg != null)
                    {
                        // The fade-out length runs from the pointer to the region end, with the
                        // same non-negative floor and 90% cap.
                        double fadeOut = Math.Max(0, (reg.SourceEnd / TotalDuration - t) * TotalDuration);
                        FadeOutChanged?.Invoke(_dragRegionId, Math.Min(fadeOut, reg.Duration * 0.9));
                    }
                    break;
                }
            case "selPending":
                {
                    // Both times are converted to pixels so the 4 px threshold does not depend on
                    // the zoom level.
                    double pxThresh = TimeToPx(t) - TimeToPx(_dragStartTime);
                    if (Math.Abs(pxThresh) > 4)
                    {
                        Selection = (_dragStartTime, t);
                        SelectionChanged?.Invoke(Selection);
                        // Once the drag starts, the press point stays as the anchor and later
                        // moves drag the selection's end.
                        _dragMode = "selEnd";
                    }
                    break;
                }
        }

        var tool = ActiveTool;
        // Tool cursors take precedence; with the select tool a hand cursor appears only during a
        // drag.
        Cursor = tool == EditorTool.Cut ? new Cursor(StandardCursorType.Cross)
               : tool == EditorTool.FadeIn || tool == EditorTool.FadeOut ? new Cursor(StandardCursorType.SizeWestEast)
               : tool == EditorTool.Move ? new Cursor(StandardCursorType.Hand)
               : _dragMode != null ? new Cursor(StandardCursorType.Hand)
               : Cursor.Default;

        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Only an end drag, which includes a drag that began as a pending selection, reorders a
        // reversed selection on release.
        if (_dragMode == "selEnd" && Selection != null)
        {
            var (s, en) = Selection.Value;
            if (s > en) Selection = (en, s);
        }
        // A click without a drag clears the selection.
        if (_dragMode == "selPending")
        {
            Selection = null;
        }
        if (_dragMode == "dragRegion")
        {
            // Find drop target
            double t = PxToTime(_lastMouse.X);
            // The drop index is that of the first region containing the last pointer time; a drop
            // outside every region raises no event.
            int newIdx = Regions.FindIndex(r => t >= r.SourceStart / TotalDuration && t <= r.SourceEnd / TotalDuration);
            if (newIdx >= 0)
                RegionMoveRequested?.Invoke(_dragRegionId, newIdx);
        }
        _dragMode = null;
        InvalidateVisual();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        _hoverTime = null;
        InvalidateVisual();
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        var pt = e.GetPosition(this);

        // Ctrl zoom keeps the time under the pointer fixed. Example: going from Zoom 1 to 1.15
        // with the pointer at mid-width over 0.5 gives a span of about 0.87 and an offset of about
        // 0.065.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            double mouseTime = PxToTime(pt.X);
            double newZoom = Math.Clamp(Zoom * (e.Delta.Y > 0 ? 1.15 : 0.87), 1, 30);
            double visSpan = 1.0 / newZoom;
            ScrollOffset = Math.Clamp(mouseTime - pt.X / Bounds.Width * visSpan, 0, 1 - visSpan);
            Zoom = newZoom;
        }
        else
        {
            // Plain wheel scrolling moves by 5% of the visible span, earlier for wheel up, and at
            // Zoom 1 the offset is held at 0.
            double delta = (e.Delta.Y > 0 ? -0.05 : 0.05) / Zoom;
            ScrollOffset = Math.Clamp(ScrollOffset + delta, 0, Math.Max(0, 1 - 1.0 / Zoom));
        }

        e.Handled = true;
        InvalidateVisual();
    }

    /// <summary>
    /// Both ends are inclusive, so at a shared boundary the region listed first wins.
    /// </summary>
    AudioRegion? FindRegionAt(double normTime)
        => Regions.FirstOrDefault(r => normTime >= r.SourceStart / TotalDuration && normTime <= r.SourceEnd / TotalDuration);

    /// <summary>
    /// The value is formatted as minutes and seconds with two decimals; for example, 75.5 becomes
    /// "1:15.50".
    /// </summary>
    static string FormatTime(double seconds)
    {
        int m = (int)(seconds / 60);
        double s = seconds % 60;
        return $"{m}:{s:00.00}";
    }

    /// <summary>
    /// The public properties do not repaint on their own, so callers use this after changing them.
    /// </summary>
    public void RefreshView() => InvalidateVisual();
}
