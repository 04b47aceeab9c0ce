/*
 * Draws a ring of actions and tracks which one is highlighted. Callers set the items, open the
 * menu, and drive the highlight by angle or index. Confirm or Cancel then closes the menu and
 * raises ItemSelected or Closed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace SoundFactory.Views.Controls;

/// <summary>
/// Ring of actions opened from the controller. Items sit clockwise from the top; a stick angle
/// or the D-pad highlights one, A confirms it, B cancels.
/// </summary>
public class RadialMenuControl : Control
{
    static readonly IBrush BackBrush = new SolidColorBrush(Color.Parse("#e0101014"));
    static readonly IBrush HighlightBrush = new SolidColorBrush(Color.Parse("#3b82f6"));
    static readonly IBrush ItemBrush = new SolidColorBrush(Color.Parse("#27272a"));
    static readonly IPen RingPen = new Pen(new SolidColorBrush(Color.Parse("#3f3f46")), 2);
    static readonly Typeface Face = new("Segoe UI, system-ui, sans-serif");

    private List<RadialMenuItem> _items = new();
    private bool _isOpen;
    private int _highlightedIndex = -1;

    public event Action<RadialMenuItem>? ItemSelected;
    public event Action? Closed;

    public void SetItems(List<RadialMenuItem> items)
    {
        _items = items;
        // The old index may not fit the new list, so the highlight is cleared.
        _highlightedIndex = -1;
        InvalidateVisual();
    }

    public bool IsOpen
    {
        get => _isOpen;
        set
        {
            _isOpen = value;
            // Visibility follows IsOpen, and each opening starts with no item highlighted.
            IsVisible = value;
            if (value) _highlightedIndex = -1;
            InvalidateVisual();
        }
    }

    /// <summary>Index of the highlighted item, -1 for none.</summary>
    public int HighlightedIndex
    {
        get => _highlightedIndex;
        set { _highlightedIndex = value; InvalidateVisual(); }
    }

    /// <summary>Highlights the item nearest the angle (degrees, 0 = up, clockwise). A negative
    /// angle (centred stick) leaves the highlight as it is.</summary>
    public void SetHighlightFromAngle(double deg)
    {
        if (_items.Count == 0 || deg < 0) return;
        double step = 360.0 / _items.Count;
        // Example: with 4 items the step is 90°. An angle of 350° gives Round(3.89) = 4, and 4 % 4
        // = 0, the top item; 100° gives item 1.
        HighlightedIndex = (int)Math.Round(deg % 360 / step) % _items.Count;
    }

    /// <summary>Closes the menu and raises ItemSelected for the highlighted item, if it is enabled.</summary>
    public void ConfirmSelection()
    {
        if (_highlightedIndex < 0 || _highlightedIndex >= _items.Count) return;
        var item = _items[_highlightedIndex];
        // A disabled item leaves the menu open and raises nothing.
        if (!item.IsEnabled) return;
        // The menu closes before ItemSelected fires, so handlers already see it closed.
        IsOpen = false;
        ItemSelected?.Invoke(item);
    }

    public void Cancel()
    {
        IsOpen = false;
        Closed?.Invoke();
    }

    public override void Render(DrawingContext ctx)
    {
        base.Render(ctx);
        if (!_isOpen || _items.Count == 0) return;

        var c = new Point(Bounds.Width / 2, Bounds.Height / 2);
        // The radius is 80% of half the smaller side; anything under 40 px is not drawn.
        double radius = Math.Min(Bounds.Width, Bounds.Height) / 2 * 0.8;
        if (radius < 40) return;
        // π·ring/n is half the arc between neighbouring item centres. Capping itemR at 90% of it
        // keeps circles apart: with 8 items and ring 100, itemR is at most about 35.3.
        double ring = radius * 0.68, itemR = Math.Min(radius * 0.26, Math.PI * ring / _items.Count * 0.9);

        ctx.DrawEllipse(BackBrush, RingPen, c, radius, radius);
        for (int i = 0; i < _items.Count; i++)
        {
            var item = _items[i];
            double a = i * 2 * Math.PI / _items.Count;
            // Sin and cos measure clockwise from the top, and y is subtracted because screen y
            // grows downward.
            var p = new Point(c.X + ring * Math.Sin(a), c.Y - ring * Math.Cos(a));
            ctx.DrawEllipse(i == _highlightedIndex ? HighlightBrush : ItemBrush, null, p, itemR, itemR);
            double opacity = item.IsEnabled ? 1.0 : 0.35;
            DrawCentred(ctx, item.Icon, itemR * 0.7, opacity, new Point(p.X, p.Y - itemR * 0.25));
            DrawCentred(ctx, item.Label, Math.Max(9, itemR * 0.28), opacity, new Point(p.X, p.Y + itemR * 0.45));
        }
        // The highlighted item's label is repeated, larger, in the centre.
        if (_highlightedIndex >= 0 && _highlightedIndex < _items.Count)
            DrawCentred(ctx, _items[_highlightedIndex].Label, Math.Max(12, radius * 0.1), 1.0, c);
    }

    static void DrawCentred(DrawingContext ctx, string text, double size, double opacity, Point centre)
    {
        var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Face, size,
            new SolidColorBrush(Colors.White, opacity));
        // Shifting the origin by half the text's width and height centres it on the point.
        ctx.DrawText(ft, new Point(centre.X - ft.Width / 2, centre.Y - ft.Height / 2));
    }
}

public class RadialMenuItem
{
    public RadialMenuItem(string icon, string label, string actionId, bool isEnabled)
    {
        Icon = icon;
        Label = label;
        ActionId = actionId;
        IsEnabled = isEnabled;
    }

    public string Icon { get; }
    public string Label { get; }
    public string ActionId { get; }
    public bool IsEnabled { get; }
}
