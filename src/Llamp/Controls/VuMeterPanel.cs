using System;
using System.Windows;
using System.Windows.Media;

namespace Llamp.Controls;

// Vertical 15-segment level meter, laid out on a 20x104 design size
// and scaled to the actual height.
internal sealed class VuMeterPanel : FrameworkElement
{
    /// <summary>
    /// The design height fits 15 segments of 7 units each (6 fill plus 1 gap), which is 105 units,
    /// so the last gap overhangs 104 by one unit.
    /// </summary>
    private const int Segments = 15;
    private const double DesignWidth = 20d;
    private const double DesignHeight = 104d;

    private readonly Brush?[] _fills = new Brush?[Segments];

    public VuMeterPanel()
    {
        Width = DesignWidth;
    }

    protected override Size MeasureOverride(Size availableSize)
        => new(double.IsInfinity(availableSize.Width) ? DesignWidth : availableSize.Width,
               DesignHeight);

    /// <summary>
    /// The full arranged size is used, so the render scale follows the actual height rather than
    /// the measured design height.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize) => finalSize;

    /// <summary>
    /// The index must be between 0 and 14; a null brush leaves that segment undrawn. Callers must
    /// call Invalidate afterwards to repaint.
    /// </summary>
    public void SetFill(int index, Brush? brush) => _fills[index] = brush;

    public void Invalidate() => InvalidateVisual();

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        if (h <= 0) return;

        double scale = h / DesignHeight;
        // each segment = 6px fill + 1px gap
        double segHeight = 6d * scale;
        double gap = 1d * scale;
        // The corner radius follows the scale but is capped at 1.5, so tall meters keep small
        // corners.
        double radius = Math.Min(scale, 1.5);

        // segment [0] at the bottom, [14] at the top
        for (int i = Segments - 1; i >= 0; i--)
        {
            // Index 0 gets the largest y, which places it at the bottom. For example, at h = 208
            // the scale is 2, so segment 0 sits at y = 14 × 14 = 196.
            double y = (Segments - 1 - i) * (segHeight + gap);
            var brush = _fills[i];
            if (brush == null) continue;
            dc.DrawRoundedRectangle(brush, null, new Rect(0, y, w, segHeight), radius, radius);
        }
    }
}
