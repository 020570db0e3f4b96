/*
 * Supplies a fixed palette of solid WPF brushes as static read-only fields. Each one is built once
 * by a private helper when the class is first used, then frozen. Callers share these instances
 * instead of creating their own brushes.
 */
using System.Windows.Media;

namespace RenvaRix.UI.Views;

internal static class SC
{
    /// <summary>
    /// Builds an opaque brush from 0–255 channel values; Color.FromRgb always sets alpha to 255.
    /// </summary>
    private static SolidColorBrush Rgb(byte r, byte g, byte b)
    {
        var b2 = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Freezing makes the brush immutable, so one caller can't alter a shared static instance,
        // and it can be used from threads other than the one that created it.
        b2.Freeze();
        return b2;
    }
    public static readonly SolidColorBrush Red        = Rgb(200,  16,  46);
    public static readonly SolidColorBrush DarkGrey   = Rgb( 74,  74,  74);
    public static readonly SolidColorBrush LightGrey  = Rgb(192, 192, 192);
    public static readonly SolidColorBrush BgDark     = Rgb( 26,  26,  26);
    public static readonly SolidColorBrush Concrete   = Rgb( 58,  58,  58);
    public static readonly SolidColorBrush ConcreteEdge = Rgb(72, 72, 72);
    public static readonly SolidColorBrush HatchLine  = Rgb( 80,  80,  80);
    public static readonly SolidColorBrush CoverLine  = Rgb( 60,  60, 110);
    /// <summary>
    /// BarMain, BarTop, BarBottom, Annot and ColStrip repeat Red's channel values but are separate
    /// brush objects, so retuning one field leaves the others unchanged.
    /// </summary>
    public static readonly SolidColorBrush BarMain    = Rgb(200,  16,  46);
    public static readonly SolidColorBrush BarTop     = Rgb(200,  16,  46);
    public static readonly SolidColorBrush BarBottom  = Rgb(200,  16,  46);
    public static readonly SolidColorBrush BarMiddle  = Rgb( 80, 180,  80);
    public static readonly SolidColorBrush BarStarter = Rgb(200, 140,  50);
    public static readonly SolidColorBrush BarStarter2 = Rgb(240, 220, 110);
    public static readonly SolidColorBrush BarDist    = Rgb(160,  80, 160);
    public static readonly SolidColorBrush BarLacer   = Rgb(170,  80, 200);
    public static readonly SolidColorBrush BarWall    = Rgb(120, 210, 200);
    public static readonly SolidColorBrush BarOutsideFace = Rgb(255, 165, 60);
    public static readonly SolidColorBrush Link       = Rgb(150, 150, 200);
    public static readonly SolidColorBrush LinkClip   = Rgb(120, 120, 170);
    public static readonly SolidColorBrush Dim        = Rgb(140, 200, 240);
    public static readonly SolidColorBrush Label      = Rgb(220, 220, 220);
    public static readonly SolidColorBrush TextMuted  = Rgb(170, 170, 170);
    public static readonly SolidColorBrush Annot      = Rgb(200,  16,  46);
    public static readonly SolidColorBrush BreakLn    = Rgb(130, 130, 130);
    /// <summary>
    /// CoverVis copies CoverLine's values, and Stool copies BarStarter's, again as independent
    /// instances.
    /// </summary>
    public static readonly SolidColorBrush CoverVis   = Rgb( 60,  60, 110);
    public static readonly SolidColorBrush ColStrip   = Rgb(200,  16,  46);
    public static readonly SolidColorBrush MidStrip   = Rgb(100, 120, 200);
    public static readonly SolidColorBrush Stool      = Rgb(200, 140,  50);
}
