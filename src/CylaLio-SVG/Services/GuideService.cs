/*
 * Draws zoom-aware rulers beside the canvas and dashed guide lines over it. It also snaps and
 * hit-tests points against the grid and the document's guides. DrawRuler works in screen pixels,
 * converting document units with zoom and the scroll offset, while guide drawing, snapping and hit
 * testing stay in document units. Each drawing method clears its canvas first, so it can be called
 * again on every zoom, scroll or guide change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using CylaLio.Svg.Models;

namespace CylaLio.Svg.Services;

/// <summary>
/// Document rulers + guide lines for SVG canvas.
/// Ruler backgrounds and ticks are WPF-only and never serialized.
/// </summary>
public static class GuideService
{
    public const double RulerThickness = 24;
    /// <summary>
    /// This threshold is compared with document-coordinate distances, so the snap reach is 6
    /// document units at any zoom.
    /// </summary>
    const double SnapThreshold = 6;

    // === RULERS ===

    public static void DrawRuler(Canvas canvas, bool horizontal, double length, double zoom, double offsetPx)
    {
        canvas.Children.Clear();

        var bg = new Rectangle
        {
            Width = horizontal ? length : RulerThickness,
            Height = horizontal ? RulerThickness : length,
            Fill = new SolidColorBrush(Color.FromRgb(245, 245, 245)),
            Stroke = Brushes.LightGray,
            StrokeThickness = 1
        };
        canvas.Children.Add(bg);

        // Adaptive tick interval to prevent overcrowding at low zoom
        int interval = zoom >= 1.5 ? 10 : zoom >= 0.5 ? 20 : 50;
        // Intervals of 10, 20 or 50 (for zoom of at least 1.5, at least 0.5, or below) put major
        // ticks every 50, 100 or 250 document units.
        int majorEvery = interval * 5;

        var tick = Brushes.DimGray;

        // 滚动过的整格数也算进刻度值：d 是文档坐标
        double start = Math.Floor(offsetPx / (interval * zoom)) * interval;
        // Example: offsetPx 130 at zoom 1 with interval 20 gives start 120. That tick lands at px
        // -10 and is skipped, so the first drawn tick is 140 at px 10. The extra interval in the
        // bound covers the partial cell at the far end.
        for (double d = start; d <= start + length / zoom + interval; d += interval)
        {
            double px = d * zoom - offsetPx;
            if (px < -1 || px > length + 1) continue;

            // Math.Abs lets negative positions, from a negative offset, count as major too. Labels
            // are still drawn only for d of 0 or more.
            bool major = Math.Abs(d % majorEvery) < 0.01;

            if (horizontal)
            {
                var line = new Line
                {
                    X1 = px, Y1 = major ? 8 : 14, X2 = px, Y2 = RulerThickness,
                    Stroke = tick, StrokeThickness = major ? 1 : 0.5
                };
                canvas.Children.Add(line);
                if (major && d >= 0)
                {
                    var lbl = new TextBlock { Text = ((int)d).ToString(), FontSize = 9, Foreground = tick };
                    Canvas.SetLeft(lbl, px + 2);
                    Canvas.SetTop(lbl, 1);
                    canvas.Children.Add(lbl);
                }
            }
            else
            {
                var line = new Line
                {
                    X1 = major ? 8 : 14, Y1 = px, X2 = RulerThickness, Y2 = px,
                    Stroke = tick, StrokeThickness = major ? 1 : 0.5
                };
                canvas.Children.Add(line);
                if (major && d >= 0)
                {
                    var lbl = new TextBlock { Text = ((int)d).ToString(), FontSize = 9, Foreground = tick };
                    Canvas.SetLeft(lbl, 1);
                    Canvas.SetTop(lbl, px + 2);
                    canvas.Children.Add(lbl);
                }
            }
        }
    }

    // === GUIDE LINES IN CANVAS ===

    /// <summary>Redraws guide lines as visual overlays. Positions are in canvas SVG-unit space.</summary>
    public static void DrawGuides(Canvas canvas, SvgDocumentModel doc)
    {
        canvas.Children.Clear();
        // An empty guide list still clears old lines but leaves the canvas size untouched.
        if (doc.Guides.Count == 0) return;

        canvas.Width = doc.Width;
        canvas.Height = doc.Height;

        foreach (var g in doc.Guides)
        {
            // The lines ignore hit testing so they never catch mouse input meant for the drawing;
            // HitTestGuide finds guides by position instead. The Tag carries the guide id.
            var line = new Line
            {
                X1 = g.Vertical ? g.Position : 0,
                Y1 = g.Vertical ? 0 : g.Position,
                X2 = g.Vertical ? g.Position : doc.Width,
                Y2 = g.Vertical ? doc.Height : g.Position,
                Stroke = new SolidColorBrush(Color.FromRgb(0, 200, 255)),
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                Tag = $"guide:{g.Id}",
                IsHitTestVisible = false
            };
            canvas.Children.Add(line);
        }
    }

    // === SNAPPING ===

    /// <summary>Snaps a document-coordinate point to grid and/or nearby guides.</summary>
    public static Point SnapPoint(Point p, SvgDocumentModel doc, bool snapGrid, double gridSize, bool snapGuides)
    {
        var x = p.X;
        var y = p.Y;
        // A grid size under 2 turns grid snapping off.
        if (snapGrid && gridSize >= 2)
        {
            x = Math.Round(x / gridSize) * gridSize;
            y = Math.Round(y / gridSize) * gridSize;
        }
        if (snapGuides)
        {
            // Guides are measured from the raw point, not the grid-snapped one, and override the
            // grid on their axis. If several are in reach, the last in the list wins. Example:
            // grid 10 turns x 47 into 50, then a vertical guide at 44 is 3 away and sets x to 44.
            foreach (var g in doc.Guides)
            {
                if (g.Vertical && Math.Abs(p.X - g.Position) <= SnapThreshold)
                    x = g.Position;
                if (!g.Vertical && Math.Abs(p.Y - g.Position) <= SnapThreshold)
                    y = g.Position;
            }
        }
        return new Point(x, y);
    }

    /// <summary>Snaps a 1-D value for delta tools (X only or Y only).</summary>
    public static double SnapValue(double v, SvgDocumentModel doc, bool vertical, bool snapGrid, double gridSize, bool snapGuides)
    {
        if (snapGrid && gridSize >= 2)
            v = Math.Round(v / gridSize) * gridSize;
        if (snapGuides)
        {
            foreach (var g in doc.Guides)
            {
                // Unlike SnapPoint, this test uses the grid-snapped value and returns the first
                // guide in reach. Grid 10 turns 47 into 50, and a guide at 45 is 5 away, so 45 is
                // returned.
                if (g.Vertical == vertical && Math.Abs(v - g.Position) <= SnapThreshold)
                    return g.Position;
            }
        }
        return v;
    }

    /// <summary>Returns the id of the guide under the point (default threshold 6), or null.</summary>
    public static string? HitTestGuide(SvgDocumentModel doc, Point pos, double threshold = 6)
    {
        foreach (var g in doc.Guides)
        {
            // The first guide in list order within the threshold wins, even if a later one is
            // closer.
            if (g.Vertical && Math.Abs(pos.X - g.Position) <= threshold) return g.Id;
            if (!g.Vertical && Math.Abs(pos.Y - g.Position) <= threshold) return g.Id;
        }
        return null;
    }

    public static GuideLineModel? FindGuide(SvgDocumentModel doc, string id) =>
        doc.Guides.FirstOrDefault(g => g.Id == id);
}
