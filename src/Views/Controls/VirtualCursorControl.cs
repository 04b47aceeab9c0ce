using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace SoundFactory.Views.Controls;

/// <summary>
/// On-screen pointer driven by the left stick. It overlays the window without taking input;
/// Click and SendScroll send pointer events to whatever lies under it.
/// </summary>
public class VirtualCursorControl : Control
{
    /// <summary>Pixels per second at full deflection.</summary>
    const double MaxSpeed = 900;
    static readonly IBrush FillBrush = Brushes.White;
    static readonly IPen OutlinePen = new Pen(Brushes.Black, 1.5);

    private readonly DispatcherTimer _timer;
    private readonly Pointer _pointer = new(Pointer.GetNextFreeId(), PointerType.Mouse, true);
    private Point? _position;
    private double _stickX, _stickY;
    private DateTime _lastTick;

    public VirtualCursorControl()
    {
        IsHitTestVisible = false;
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(16), DispatcherPriority.Input, (_, _) => Tick());
    }

    public bool IsCursorEnabled { get; private set; }

    /// <summary>True while the cursor is shown and can click.</summary>
    public bool IsCursorActive => IsCursorEnabled && IsEffectivelyVisible;

    private Point Position => _position ??= new Point(Bounds.Width / 2, Bounds.Height / 2);

    public void Show()
    {
        IsCursorEnabled = true;
        InvalidateVisual();
    }

    public void Hide()
    {
        IsCursorEnabled = false;
        SetStickInput(0, 0);
        InvalidateVisual();
    }

    /// <summary>Stick deflection in -1..1, y up. The cursor keeps moving while it is held.</summary>
    public void SetStickInput(double x, double y)
    {
        _stickX = x;
        _stickY = y;
        if ((x != 0 || y != 0) && IsCursorEnabled)
        {
            if (!_timer.IsEnabled) { _lastTick = DateTime.UtcNow; _timer.Start(); }
        }
        else _timer.Stop();
    }

    private void Tick()
    {
        var now = DateTime.UtcNow;
        double dt = Math.Min((now - _lastTick).TotalSeconds, 0.1);
        _lastTick = now;
        // Squared magnitude gives fine control near the centre and speed at full tilt.
        double mag = Math.Min(1, Math.Sqrt(_stickX * _stickX + _stickY * _stickY));
        double speed = MaxSpeed * mag * dt;
        var p = Position;
        _position = new Point(
            Math.Clamp(p.X + _stickX * speed, 0, Bounds.Width),
            Math.Clamp(p.Y - _stickY * speed, 0, Bounds.Height));
        InvalidateVisual();
    }

    /// <summary>Left-button press and release at the cursor, on the element under it.</summary>
    public void Click()
    {
        if (Target() is not var (root, target, at)) return;
        var now = (ulong)Environment.TickCount64;
        target.RaiseEvent(new PointerPressedEventArgs(target, _pointer, root, at, now,
            new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed),
            KeyModifiers.None));
        target.RaiseEvent(new PointerReleasedEventArgs(target, _pointer, root, at, now,
            new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.LeftButtonReleased),
            KeyModifiers.None, MouseButton.Left));
        _pointer.Capture(null);
    }

    /// <summary>Mouse-wheel steps at the cursor (positive = up), so the list or ScrollViewer
    /// under it scrolls.</summary>
    public void SendScroll(int steps)
    {
        if (steps == 0 || Target() is not var (root, target, at)) return;
        target.RaiseEvent(new PointerWheelEventArgs(target, _pointer, root, at, (ulong)Environment.TickCount64,
            new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.Other),
            KeyModifiers.None, new Vector(0, steps)));
    }

    private (Visual Root, Interactive Target, Point At)? Target()
    {
        if (TopLevel.GetTopLevel(this) is not { } root) return null;
        if (this.TranslatePoint(Position, root) is not { } at) return null;
        return root.InputHitTest(at) is Interactive target ? (root, target, at) : null;
    }

    public override void Render(DrawingContext ctx)
    {
        if (!IsCursorEnabled) return;
        var p = Position;
        var geo = new StreamGeometry();
        using (var g = geo.Open())
        {
            g.BeginFigure(p, true);
            g.LineTo(p + new Point(0, 18));
            g.LineTo(p + new Point(5, 14));
            g.LineTo(p + new Point(9, 22));
            g.LineTo(p + new Point(12, 20.5));
            g.LineTo(p + new Point(8, 13));
            g.LineTo(p + new Point(13, 13));
            g.EndFigure(true);
        }
        ctx.DrawGeometry(FillBrush, OutlinePen, geo);
    }
}
