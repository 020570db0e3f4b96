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
    internal static class Draw
    {
        // ═══════════════════════════════════════════════════════════════
        // PRIMITIVES
        // ═══════════════════════════════════════════════════════════════
        public static Rectangle Rect(Canvas c, double x, double y,
            double w, double h, Brush fill, Brush stroke = null, double thick = 1)
        {
            var r = new Rectangle { Width = w, Height = h, Fill = fill,
                Stroke = stroke ?? DC.Outline, StrokeThickness = thick };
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
            if (dashed) l.StrokeDashArray = new DoubleCollection { 4, 3 };
            c.Children.Add(l);
            return l;
        }

        public static Ellipse Circle(Canvas c, double cx, double cy,
            double r, Brush fill, Brush stroke = null)
        {
            var e = new Ellipse { Width = r * 2, Height = r * 2, Fill = fill,
                Stroke = stroke ?? fill, StrokeThickness = 0.5 };
            Canvas.SetLeft(e, cx - r); Canvas.SetTop(e, cy - r);
            c.Children.Add(e);
            return e;
        }

        public static TextBlock Label(Canvas c, double x, double y,
            string text, double size = 9, Brush brush = null, bool bold = false)
        {
            var t = new TextBlock { Text = text, FontSize = size,
                Foreground = brush ?? DC.DimText,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                FontFamily = new FontFamily("Segoe UI") };
            Canvas.SetLeft(t, x); Canvas.SetTop(t, y);
            c.Children.Add(t);
            return t;
        }

        // ═══════════════════════════════════════════════════════════════
        // BREAK LINE — zigzag separator
        // ═══════════════════════════════════════════════════════════════
        public static void BreakLine(Canvas c, double x, double y1, double y2)
        {
            double mid = (y1 + y2) / 2, amp = 5;
            var pts = new PointCollection {
                new(x, y1), new(x, mid - 8), new(x+amp, mid-4),
                new(x-amp, mid+4), new(x, mid+8), new(x, y2)
            };
            c.Children.Add(new Polyline { Points = pts, Stroke = DC.BreakLine,
                StrokeThickness = 1, Fill = Brushes.Transparent });
        }

        // ═══════════════════════════════════════════════════════════════
        // STIRRUP DRAWING
        // ═══════════════════════════════════════════════════════════════
        public static void Stirrup(Canvas c, double x, double y,
            double w, double h, double thick = 1.5)
        {
            var r = new Rectangle { Width = w, Height = h,
                Fill = Brushes.Transparent, Stroke = DC.LinkGray,
                StrokeThickness = thick };
            Canvas.SetLeft(r, x); Canvas.SetTop(r, y);
            c.Children.Add(r);
        }

        // ═══════════════════════════════════════════════════════════════
        // CONCRETE HATCH PATTERN
        // ═══════════════════════════════════════════════════════════════
        public static void Hatch(Canvas c, double x, double y,
            double w, double h, double spacing = 8)
        {
            for (double d = spacing; d < w + h; d += spacing)
            {
                double x1 = x + Math.Max(0, d - h), y1 = y + Math.Max(0, h - d);
                double x2 = x + Math.Min(w, d), y2 = y + Math.Min(h, h - (d - w));
                Line(c, x1, y1, x2, y2, DC.Concrete, 0.4, false);
            }
        }

        // ═══════════════════════════════════════════════════════════════
        // DIMENSION LINE (horizontal with ticks and label)
        // ═══════════════════════════════════════════════════════════════
        public static void Dim(Canvas c, double x1, double y,
            double x2, string label, double arrowSize = 5, double textOffset = -14)
        {
            Line(c, x1, y, x2, y, DC.DimText, 0.7);
            Line(c, x1, y, x1+arrowSize, y-arrowSize*0.5, DC.DimText, 0.7);
            Line(c, x1, y, x1+arrowSize, y+arrowSize*0.5, DC.DimText, 0.7);
            Line(c, x2, y, x2-arrowSize, y-arrowSize*0.5, DC.DimText, 0.7);
            Line(c, x2, y, x2-arrowSize, y+arrowSize*0.5, DC.DimText, 0.7);
            Label(c, (x1+x2)/2 - 12, y + textOffset, label, 8);
        }
    }
}
