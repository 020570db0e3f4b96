namespace RenvaRix.Core.Geometry;

/// <summary>
/// Nominal cage layout — bar count / bar size / bar positions. Everything is
/// a NOMINAL take-off estimate (indicative, NOT a shop drawing).
/// </summary>
public static class ColumnCageLayout
{
    const double NominalMaxSpacingMm = 250.0;
    /// <summary>
    /// Must stay in ascending order. NominalCount returns the first entry that meets the area, so
    /// the order decides which count is picked.
    /// </summary>
    static readonly int[] Standard = { 4, 6, 8, 10, 12, 16, 20 };

    /// <summary>Nominal total long-bar COUNT from ≥0.2% of Ac.</summary>
    public static int NominalCount(bool circular, double wMm, double dMm, double diaMm, int barDiaMm)
    {
        // Only the rectangular area is clamped to at least 1. A circular section with diaMm 0
        // gives a zero need, so the first entry passes and the count becomes 6.
        double ac = circular ? Math.PI / 4.0 * diaMm * diaMm : Math.Max(1, wMm * dMm);
        double bi = Math.PI / 4.0 * Math.Max(1, barDiaMm) * Math.Max(1, barDiaMm);
        double need = 0.002 * ac;
        // Example: a 400×400 section with Ø12 bars needs 0.002·160000 = 320 mm². One bar is about
        // 113 mm², and 4 bars give 452, so the result is 4.
        foreach (int n in Standard)
            if (n * bi >= need) return circular ? Math.Max(6, n) : n;
        // Reached only when even 20 bars fall short of the area; the count is then capped at 20.
        return Standard[Standard.Length - 1];
    }

    /// <summary>Nominal LONG BAR DIAMETER: smallest of {12,16,20,25,32,40} whose
    /// total area over the given bar count reaches 0.2% of Ac.
    /// Indicative NOMINAL take-off ONLY (NOT a design).</summary>
    public static int NominalBarDiameterMm(bool circular, double wMm, double dMm, double diaMm,
                                           int totalBars = 0)
    {
        double ac = circular ? Math.PI / 4.0 * Math.Max(1, diaMm) * Math.Max(1, diaMm)
                             : Math.Max(1, wMm) * Math.Max(1, dMm);
        if (totalBars <= 0)
            totalBars = NominalCount(circular, wMm, dMm, diaMm, 12);
        totalBars = Math.Max(circular ? 4 : 4, totalBars);
        double need = 0.002 * ac;                 // SANS-style 0.2% MIN of gross concrete area
        int[] sizes = { 12, 16, 20, 25, 32, 40 };
        int pick = 12;
        foreach (int d in sizes)
        {
            // pick is assigned before the test, so if no size reaches the area the loop ends on
            // 40. Example: a 1000×1000 section with 4 bars needs 2000 mm². Ø25 gives 1963 and
            // falls short, while Ø32 gives 3217, so the result is 32.
            pick = d;
            if (totalBars * (Math.PI / 4.0 * d * d) >= need) break;   // smallest size whose count reaches the MIN area
        }
        return Math.Max(12, pick);                // never below 12
    }

    /// <summary>Nominal LINK (stirrup) diameter as a function of the LONG bar
    /// size: 8mm below Ø32 long bars, 10mm from Ø32 up.
    /// Indicative ONLY.</summary>
    public static int NominalLinkDiameterMm(int longDiaMm)
        => longDiaMm < 32 ? 8 : 10;

    /// <summary>Bar positions INSET by clear cover (mm from centre).
    /// `totalCount > 0` = explicit total (circular: N bars, at least 6; rect: 4 corners +
    /// N−4 distributed on edges). 0 ⇒ auto.</summary>
    public static List<(double u, double v)> BarLine(bool circular, double wMm, double dMm,
                                                     double diaMm, double insetMm, int barDiaMm,
                                                     int totalCount = 0)
    {
        var line = new List<(double, double)>();
        if (circular)
        {
            // The bar-circle radius is clamped to at least 1 mm when the cover inset swallows the
            // section.
            double rr = Math.Max(1, diaMm * 0.5 - insetMm);
            int n = totalCount > 0 ? Math.Max(6, totalCount) : Math.Max(6, NominalCount(true, wMm, dMm, diaMm, barDiaMm));
            for (int k = 0; k < n; k++)
            {
                // Bars are equally spaced in angle, with the first on the +u axis.
                double a = 2 * Math.PI * k / n;
                line.Add((rr * Math.Cos(a), rr * Math.Sin(a)));
            }
            return line;
        }
        double hu = Math.Max(1, wMm * 0.5 - insetMm), hv = Math.Max(1, dMm * 0.5 - insetMm);
        // The four corner bars always come first in the list. Any totalCount from 1 to 4 falls
        // through to the automatic spacing branch.
        line.Add((hu, hv)); line.Add((hu, -hv)); line.Add((-hu, hv)); line.Add((-hu, -hv));
        double u2 = 2 * hu, v2 = 2 * hv;
        int eachU, eachV;
        if (totalCount > 4)
        {
            int extra = totalCount - 4;
            double perim = 2.0 * u2 + 2.0 * v2;
            // The U share is rounded to an even number so both U faces get the same count.
            // Example: 400×600 with inset 50 gives hu 150 and hv 250, so the perimeter is 1600.
            // With totalCount 12 the extra is 8, onU = 2·round(1.5) = 4 and onV = 4, giving 2 bars
            // per face.
            int onU = 2 * (int)Math.Round(extra * u2 / Math.Max(1, perim));
            int onV = extra - onU;
            eachU = Math.Max(0, onU / 2); eachV = Math.Max(0, onV / 2);
        }
        else
        {
            // Inserts just enough intermediate bars to keep face gaps at or below 250 mm. Example:
            // u2 = 300 gives ceil(1.2) − 1 = 1 bar per U face.
            eachU = Math.Max(0, (int)Math.Ceiling(u2 / NominalMaxSpacingMm) - 1);
            eachV = Math.Max(0, (int)Math.Ceiling(v2 / NominalMaxSpacingMm) - 1);
        }
        // Each intermediate position is mirrored onto the opposite face, so one step adds two
        // bars.
        for (int i = 1; i <= eachU; i++) { double u = -hu + 2 * hu * i / (eachU + 1); line.Add((u, hv)); line.Add((u, -hv)); }
        for (int j = 1; j <= eachV; j++) { double v = -hv + 2 * hv * j / (eachV + 1); line.Add((hu, v)); line.Add((-hu, v)); }
        return line;
    }

    /// <summary>Nearest BarLine point to (u,v). Returns (u,v,dist).</summary>
    public static (double u, double v, double dist) Nearest(System.Collections.Generic.IReadOnlyList<(double u, double v)> barLine, double qu, double qv)
    {
        // Squared distances are compared and the root is taken once at the end. An empty bar line
        // returns the query point with distance 0.
        double bu = qu, bv = qv, best = double.MaxValue;
        foreach (var (u, v) in barLine)
        {
            double du = u - qu, dv = v - qv, d = du * du + dv * dv;
            if (d < best) { best = d; bu = u; bv = v; }
        }
        return (bu, bv, Math.Sqrt(best == double.MaxValue ? 0 : best));
    }
}
