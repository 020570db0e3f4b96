/*
 * Static helpers that draw onto a WPF Canvas by creating shapes and text blocks, placing them with
 * Canvas.SetLeft/SetTop or with absolute line coordinates, and adding them to the canvas's
 * children. Rect, Line, Circle and Text are the base calls; the dimension, hatch and leader
 * helpers are built from Line, Circle and Text. Setup clears the canvas and gives the size to draw
 * in, so it belongs before the other calls. Children are drawn in the order they are added, so
 * later calls paint over earlier ones.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace RenvaRix.UI.Views
{
    /// <summary>
    /// Shared drawing helpers.
    /// </summary>
    internal static class DP
    {
        // ═══════════════════════════════════════════════════════════════
        // PRIMITIVES
        // ═══════════════════════════════════════════════════════════════
        public static Rectangle Rect(Canvas c, double x, double y,
            double w, double h, Brush fill, Brush stroke = null, double thick = 1)
        {
            // With no stroke given, the outline falls back to SC.LightGrey rather than having
            // none.
            var r = new Rectangle { Width = w, Height = h, Fill = fill,
                Stroke = stroke ?? SC.LightGrey, StrokeThickness = thick };
            Canvas.SetLeft(r, x); Canvas.SetTop(r, y);
            c.Children.Add(r);
            return r;
        }

        public static Line Line(Canvas c, double x1, double y1,
            double x2, double y2, Brush stroke, double thick = 1, bool dashed = false)
        {
            var l = new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = stroke,
                StrokeThickness = thick,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
            // WPF measures dash lengths in multiples of the stroke thickness, so at thickness 1
            // this gives dashes of 4 and gaps of 3.
            if (dashed) l.StrokeDashArray = new DoubleCollection { 4, 3 };
            c.Children.Add(l);
            return l;
        }

        public static Ellipse Circle(Canvas c, double cx, double cy,
            double r, Brush fill, Brush stroke = null)
        {
            // The stroke defaults to the fill brush, so a plain call draws a solid disc slightly
            // larger than r.
            var e = new Ellipse { Width = r * 2, Height = r * 2, Fill = fill,
                Stroke = stroke ?? fill, StrokeThickness = 0.5 };
            // The ellipse is placed by its bounding box, so the centre is moved by r. For example,
            // cx=50, cy=30, r=2 puts the top-left corner at (48, 28).
            Canvas.SetLeft(e, cx - r); Canvas.SetTop(e, cy - r);
            c.Children.Add(e);
            return e;
        }

        public static TextBlock Text(Canvas c, double x, double y,
            string text, double size = 9, Brush brush = null, bool bold = false)
        {
            var t = new TextBlock { Text = text, FontSize = size,
                Foreground = brush ?? SC.Dim,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                FontFamily = new FontFamily("Segoe UI") };
            // The position (x, y) is the top-left corner of the text block, not its baseline.
            Canvas.SetLeft(t, x); Canvas.SetTop(t, y);
            c.Children.Add(t);
            return t;
        }

        // ═══════════════════════════════════════════════════════════════
        // BREAK LINE — zigzag separator
        // ═══════════════════════════════════════════════════════════════
        public static void BreakLine(Canvas c, double x, double y1, double y2)
        {
            // The zigzag spans 16 units around the midpoint. For example, y1=0 and y2=100 give
            // mid=50, so the line runs straight to 42, swings to x+5 at 46 and x-5 at 54, returns
            // to x at 58, then runs straight to 100.
            double mid = (y1 + y2) / 2, amp = 5;
            var pts = new PointCollection {
                new(x, y1), new(x, mid - 8), new(x+amp, mid-4),
                new(x-amp, mid+4), new(x, mid+8), new(x, y2)
            };
            // The transparent fill keeps the open polyline from being filled in.
            c.Children.Add(new Polyline { Points = pts, Stroke = SC.BreakLn,
                StrokeThickness = 1, Fill = Brushes.Transparent });
        }

        // ═══════════════════════════════════════════════════════════════
        // STIRRUP DRAWING
        // ═══════════════════════════════════════════════════════════════
        public static void Stirrup(Canvas c, double x, double y,
            double w, double h, double thick = 1.5)
        {
            var r = new Rectangle { Width = w, Height = h,
                Fill = Brushes.Transparent, Stroke = SC.Link,
                StrokeThickness = thick };
            Canvas.SetLeft(r, x); Canvas.SetTop(r, y);
            c.Children.Add(r);
        }

        // ═══════════════════════════════════════════════════════════════
        // CONCRETE HATCH PATTERN
        // ═══════════════════════════════════════════════════════════════
        public static void HatchClipped(Canvas c, double x, double y,
            double w, double h, double spacing = 8, bool cross = false)
        {
            // The 45° lines are indexed by d = offset along x plus rise from the bottom edge. The
            // loop covers 0 < d < w + h, so each line crosses the rectangle.
            for (double d = spacing; d < w + h; d += spacing)
            {
                // Each end is clipped to the rectangle. For example, with w=20, h=10 and spacing
                // 8, d=8 runs from (x, y+2) to (x+8, y+10), d=16 from (x+6, y) to (x+16, y+10),
                // and d=24 from (x+14, y) to (x+20, y+6).
                double x1 = x + Math.Max(0, d - h), y1 = y + Math.Max(0, h - d);
                double x2 = x + Math.Min(w, d), y2 = y + Math.Min(h, h - (d - w));
                Line(c, x1, y1, x2, y2, SC.HatchLine, 0.4, false);
                // The cross hatch mirrors each line about the vertical centre x + w/2.
                if (cross) Line(c, 2 * x + w - x1, y1, 2 * x + w - x2, y2, SC.HatchLine, 0.4, false);
            }
        }

        // ═══════════════════════════════════════════════════════════════
        // DIMENSION LINE (horizontal with ticks and label)
        // ═══════════════════════════════════════════════════════════════
        public static void DimH(Canvas c, double x1, double y,
            double x2, string label, double arrowSize = 5, double textOffset = -14)
        {
            Line(c, x1, y, x2, y, SC.Dim, 0.7);
            // Each end gets two short strokes that form an open arrowhead pointing outward,
            // arrowSize long and spread half of arrowSize to each side.
            Line(c, x1, y, x1+arrowSize, y-arrowSize*0.5, SC.Dim, 0.7);
            Line(c, x1, y, x1+arrowSize, y+arrowSize*0.5, SC.Dim, 0.7);
            Line(c, x2, y, x2-arrowSize, y-arrowSize*0.5, SC.Dim, 0.7);
            Line(c, x2, y, x2-arrowSize, y+arrowSize*0.5, SC.Dim, 0.7);
            // The label is shifted 12 left of the midpoint; the default textOffset of -14 sets it
            // above the line.
            Text(c, (x1+x2)/2 - 12, y + textOffset, label, 8);
        }

        // ═══════════════════════════════════════════════════════════════
        // CANVAS SETUP, VERTICAL DIMENSION, LEADER, ROUNDED LINK
        // ═══════════════════════════════════════════════════════════════
        /// <summary>Clears the canvas and returns its drawable size.</summary>
        public static (double, double) Setup(Canvas c)
        {
            c.Children.Clear();
            // Before layout, ActualWidth is 0, so the explicit Width is used. If that is unset
            // (NaN), 600 is used instead, and 400 for the height below.
            double w = c.ActualWidth > 0 ? c.ActualWidth : double.IsNaN(c.Width) ? 600 : c.Width;
            double h = c.ActualHeight > 0 ? c.ActualHeight : double.IsNaN(c.Height) ? 400 : c.Height;
            return (w, h);
        }

        public static void DimV(Canvas c, double x, double y1,
            double y2, string label, double arrowSize = 5)
        {
            Line(c, x, y1, x, y2, SC.Dim, 0.7);
            Line(c, x, y1, x-arrowSize*0.5, y1+arrowSize, SC.Dim, 0.7);
            Line(c, x, y1, x+arrowSize*0.5, y1+arrowSize, SC.Dim, 0.7);
            Line(c, x, y2, x-arrowSize*0.5, y2-arrowSize, SC.Dim, 0.7);
            Line(c, x, y2, x+arrowSize*0.5, y2-arrowSize, SC.Dim, 0.7);
            // The rotation turns about the text block's top-left corner, so the label reads bottom
            // to top, starting 20 below the midpoint.
            var t = Text(c, x - 14, (y1+y2)/2 + 20, label, 8);
            t.RenderTransform = new RotateTransform(-90);
        }

        /// <summary>Leader from a bar at (x1, y1) to (x2, y2); the text ends at x2.</summary>
        public static void LeaderToLeft(Canvas c, double x1, double y1,
            double x2, double y2, string text, Brush brush)
        {
            Line(c, x1, y1, x2, y2, brush, 0.7);
            Circle(c, x1, y1, 1.5, brush);
            // The text block starts at x=0 and is right-aligned, so the text ends 4 units left of
            // x2.
            var t = Text(c, 0, y2 - 6, text, 8.5, brush);
            // Math.Max keeps the width from going negative when x2 is under 4.
            t.Width = Math.Max(0, x2 - 4);
            t.TextAlignment = TextAlignment.Right;
        }

        /// <summary>Closed link with rounded corners and its 135° hooks at the top
        /// corner on the side given by dir (+1 left, -1 right).</summary>
        public static void RoundedStirrup(Canvas c, double x, double y,
            double w, double h, double r, int dir, Brush stroke, double thick)
        {
            // Negative sizes are clamped to zero. The hook positions below still use the raw w.
            var rr = new Rectangle { Width = Math.Max(0, w), Height = Math.Max(0, h),
                RadiusX = r, RadiusY = r, Fill = Brushes.Transparent,
                Stroke = stroke, StrokeThickness = thick };
            Canvas.SetLeft(rr, x); Canvas.SetTop(rr, y);
            c.Children.Add(rr);
            // cx is the left edge when dir > 0 and the right edge otherwise. The hook is at least
            // 4 units long even when r is small.
            double cx = dir > 0 ? x : x + w, hook = Math.Max(4, r);
            // Both hooks run at 45° into the link, starting where the corner arc meets the
            // straight edges. For example, x=10, y=20, r=3 and dir=1 give hook=4, with lines from
            // (13,20) to (17,24) and from (10,23) to (14,27).
            Line(c, cx + dir * r, y, cx + dir * (r + hook), y + hook, stroke, thick);
            Line(c, cx, y + r, cx + dir * hook, y + r + hook, stroke, thick);
        }
    }
}
