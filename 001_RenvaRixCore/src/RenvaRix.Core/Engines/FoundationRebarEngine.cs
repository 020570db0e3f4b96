/*
 * Turns a foundation input into a list of bar definitions for the add-in to place. Design picks
 * the code provider and hands the input to one of three designers: strips, pile caps, or pads,
 * rafts and unclassified footings together. It then adds column starters for every subtype except
 * strips and rafts. Every bar goes through Bar, which computes the cutting length from the shape
 * code and A, B and C, and stores a note whose tags the placer reads. CheckMinSteel and
 * CheckAnchorage write audit entries and warnings into the same RebarOutput, while Fill and Count
 * set bar numbers from spans between covers.
 */
using RenvaRix.Core.Codes;
using RenvaRix.Core.Models;
using RenvaRix.Core.ShapeCodes;

namespace RenvaRix.Core.Engines;

/// <summary>
/// Designs pad, strip, pile-cap and raft reinforcement. Zones, shape codes, dimensions and the
/// note fields (covBot=, covSide=, inset=, swapXY=1, footDrop=, wallFace=, zAbove=, range5=, along=,
/// cross=, poly=, perim=, dir=, anchor=) are the ones the add-in's RebarCreator places from;
/// a stepped strip is split afterwards per soffit level by FoundationStepSplitter.
/// </summary>
public class FoundationRebarEngine
{
    /// <summary>
    /// Returns one RebarOutput that collects the bars, calc audit, warnings, notes and code
    /// references of the chosen subtype.
    /// </summary>
    public RebarOutput Design(FoundationRebarInput input)
    {
        // A Default design code defers to the add-in's active setting, so the same input can give
        // different results as that setting changes.
        var code = CodeProviderFactory.Get(input.DesignCode == DesignCodeId.Default ? ActiveSettings.DesignCode : input.DesignCode);
        var output = new RebarOutput { MemberMark = input.MemberMark, IsNominal = input.NominalMode, ActiveCode = code.CodeName };

        if (input.Subtype == FoundationSubtype.Strip) DesignStrip(input, code, output);
        else if (input.Subtype == FoundationSubtype.PileCap) DesignPileCap(input, code, output);
        else DesignMat(input, code, output);   // pad (also an unclassified footing) and raft

        // Starters and their fixing stirrups are appended after the main bars. Strips build their
        // own wall starters in DesignStrip, and rafts get none.
        if (input.GenerateStarters && input.Subtype is not (FoundationSubtype.Strip or FoundationSubtype.Raft))
            AddColumnStarters(input, code, output);
        return output;
    }

    // ── Pad / raft: bottom (and top) mat both ways, SC-38 with the ends turned through the depth ──
    private static void DesignMat(FoundationRebarInput input, ICodeProvider code, RebarOutput output)
    {
        // A raft differs from a pad only in its zone prefix, in ignoring swapXY, in skipping the
        // anchorage check and in its code reference.
        bool raft = input.Subtype == FoundationSubtype.Raft;
        string pre = raft ? "Foundation" : "Pad";
        double cov = input.Cover.CoverNominal, covBot = input.Cover.CoverBottomEffective;
        // Primary bars run along the longer side (PlaceFoundationMat), the other way with swapXY=1 (pad only).
        bool swap = input.SwapPrimaryDirection && !raft;
        // The comparison is XORed with the swap flag. A 2000 × 1500 pad has primary bars along X,
        // and with swapXY they run along Y. Equal sides count as along X.
        bool primaryAlongX = (input.PadLengthMm >= input.PadWidthMm) != swap;
        double lP = primaryAlongX ? input.PadLengthMm : input.PadWidthMm;
        double lS = primaryAlongX ? input.PadWidthMm : input.PadLengthMm;
        // The turned leg fills the depth between bottom and top cover, rounded down to 5 mm: 600
        // deep with 75 bottom and 50 nominal cover gives 475.
        double leg = RndDn(input.PadDepthMm - covBot - cov, 5);
        // inset= pulls the mat in from the placer's fixed 35 mm cover to the designed one (sides, and the top mat's top).
        string tags = $"covBot={covBot:F0} inset={Math.Max(0, cov - 35):F0}" + (swap ? " swapXY=1" : "");

        // A circular column, or a circular column above, uses one diameter both ways. ColDia takes
        // it from ColWidthMm when no diameter is set.
        bool circ = input.IsCircularColumn || input.ColumnAboveIsCircular;
        double colP = circ ? ColDia(input) : primaryAlongX ? input.ColWidthMm : input.ColDepthMm;
        double colS = circ ? ColDia(input) : primaryAlongX ? input.ColDepthMm : input.ColWidthMm;

        // Runs once for the bottom mat and, when top steel is asked for, again for the top mat.
        // The steel and anchorage checks after the continue apply to the bottom mat only.
        foreach (bool top in input.HasTopReinforcement ? new[] { false, true } : new[] { false })
        {
            string l = top ? "T" : "B", zone = $"{pre}-{(top ? "Top" : "Bottom")}-Mat";
            int d1 = top ? input.TopBarDiaMm : input.BottomBarDiaMm;
            double s1 = top ? input.TopSpacingMm : input.BottomSpacingMm;
            // A secondary diameter or spacing of zero or less falls back to the primary value
            // through Or.
            int d2 = Or(top ? input.TopBarDiaSecondaryMm : input.BottomBarDiaSecondaryMm, d1);
            double s2 = Or(top ? input.TopSpacingSecondaryMm : input.BottomSpacingSecondaryMm, s1);

            // Primary bars are spread across the secondary side and secondary bars across the
            // primary side, each inside the side covers. Fill evens the pitch, so 1450 mm at 200
            // gives 9 bars at 181.25.
            var (n1, p1) = Fill(lS - 2 * cov, s1);
            var (n2, p2) = Fill(lP - 2 * cov, s2);
            output.Bars.Add(Bar(input, l + "1", $"{zone}-{l}1", d1, "38", n1, p1, leg, lP - 2 * cov, leg,
                $"{l}1 primary mat Ø{d1} @ {s1:F0}, ends turned {(top ? "down" : "up")} {leg:F0}. {tags}"));
            // B2 (T2) sits on B1 (under T1): its ends are turned a bar diameter shorter so they stop at the same cover.
            var b2 = Bar(input, l + "2", $"{zone}-{l}2", d2, "38", n2, p2, leg - d1, lS - 2 * cov, leg - d1,
                $"{l}2 secondary mat Ø{d2} @ {s2:F0} on {l}1. {tags}");
            // LinkDiaMm records the diameter of the layer B2 rests on, the same amount its legs
            // were shortened by.
            b2.LinkDiaMm = d1;
            output.Bars.Add(b2);
            if (top) continue;

            CheckMinSteel(input, code, output, "B1", d1, s1, input.PadDepthMm);
            CheckMinSteel(input, code, output, "B2", d2, s2, input.PadDepthMm);
            if (!raft)
            {
                // The projection beyond the column face on each side: a 1500 pad under a 300
                // column leaves 600 mm for B1.
                CheckAnchorage(input, code, output, "B1", d1, (lP - colP) / 2, leg);
                CheckAnchorage(input, code, output, "B2", d2, (lS - colS) / 2, leg - d1);
            }
        }
        output.CodeReferences.Add(raft
            ? "SANS 51992-1 Cl. 9.3.1 — raft as a flat slab: bottom and top mats both ways, ends turned through the depth"
            : "SANS 51992-1 Cl. 9.8.2 — column footing: bottom mat both ways, anchored beyond the column face (Cl. 9.8.2.2)");
    }

    // ── Strip: transverse SC-38 trap pair (or SC-60 stirrup) + longitudinal lacers + wall starters ──
    private static void DesignStrip(FoundationRebarInput input, ICodeProvider code, RebarOutput output)
    {
        double cov = input.Cover.CoverNominal, covBot = input.Cover.CoverBottomEffective;
        // The strip runs along its longer plan side, and w is its width across the wall.
        double len = Math.Max(input.PadLengthMm, input.PadWidthMm), w = Math.Min(input.PadLengthMm, input.PadWidthMm);
        // A stepped strip's depth is its overall height: each run is as deep as that less the step (as FoundationStepSplitter cuts it).
        var prof = input.StripBaseProfile;
        // The step is the difference between the highest and lowest base levels. A missing or
        // single-point profile gives no step.
        double step = prof is { Count: > 1 } ? prof.Max(p => p.BaseVMm) - prof.Min(p => p.BaseVMm) : 0;
        // Steps of 1 mm or less are ignored, and the run depth never drops below 150 mm. A 700
        // strip with a 300 step is designed as 400 deep.
        double depth = step > 1 ? Math.Max(150, input.PadDepthMm - step) : input.PadDepthMm;
        double leg = RndDn(depth - covBot - cov, 5);
        string tags = $"covBot={covBot:F0} covSide={cov:F0}";
        int dB = input.BottomBarDiaMm, dT = input.TopBarDiaMm;
        // nAlong is the length between the end covers. Transverse bars are counted along it, and
        // the longitudinal bars are cut to it.
        double sB = input.BottomSpacingMm, nAlong = len - 2 * cov;

        // With a stirrup, bottom and top transverse steel is one closed SC-60 bar at the bottom
        // diameter and spacing, so no separate T1 is made.
        if (input.StripUseStirrup)
        {
            output.Bars.Add(Bar(input, "B1", "Strip-Stirrup", dB, "60", Count(nAlong, sB), sB, leg, w - 2 * cov, 0,
                $"B1+T1 closed stirrup (SC-60) Ø{dB} @ {sB:F0}. {tags}"));
        }
        else
        {
            output.Bars.Add(Bar(input, "B1", "Strip-Bottom-Transverse", dB, "38", Count(nAlong, sB), sB, leg, w - 2 * cov, leg,
                $"B1 bottom transverse (SC-38) Ø{dB} @ {sB:F0}, legs up {leg:F0}. {tags}"));
            if (input.HasTopReinforcement)
                output.Bars.Add(Bar(input, "T1", "Strip-Top-Transverse", dT, "38", Count(nAlong, input.TopSpacingMm), input.TopSpacingMm,
                    leg, w - 2 * cov, leg, $"T1 top transverse (SC-38) Ø{dT} @ {input.TopSpacingMm:F0}, legs down {leg:F0}. {tags}"));
        }
        CheckMinSteel(input, code, output, "B1", dB, sB, depth);
        // Anchorage is measured from the wall face: a 900 strip under a 230 wall projects 335 mm
        // each side.
        CheckAnchorage(input, code, output, "B1", dB, (w - input.WallThicknessMm) / 2, leg);

        foreach (bool top in input.HasTopReinforcement ? new[] { false, true } : new[] { false })
        {
            int d = Or(top ? input.TopBarDiaSecondaryMm : input.BottomBarDiaSecondaryMm, top ? dT : dB);
            // LinkDiaMm is the transverse bar the lacer lies against. That is the bottom bar for
            // the bottom layer and for either layer when a stirrup is used, and the top transverse
            // bar otherwise.
            int under = input.StripUseStirrup || !top ? dB : dT;
            double s = Or(top ? input.TopSpacingSecondaryMm : input.BottomSpacingSecondaryMm, top ? input.TopSpacingMm : sB);
            // The width less the side covers and one lacer diameter is filled at no more than the
            // secondary spacing.
            var (nL, pL) = Fill(w - 2 * cov - d, s);   // the placer spreads the count over the width
            var lon = Bar(input, top ? "T2" : "B2", top ? "Strip-Top-Longitudinal" : "Strip-Bottom-Longitudinal", d, "20",
                nL, pL, nAlong, 0, 0, $"{(top ? "T2 top" : "B2 bottom")} longitudinal lacers Ø{d} inside the transverse bars. {tags}");
            lon.LinkDiaMm = under;
            // Only runs longer than StripSpliceLengthMm are spliced or warned about.
            if (nAlong > input.StripSpliceLengthMm)
            {
                if (input.StripUseSplice)
                {
                    var lap = code.LapLength(input.Concrete, input.Grade, d);
                    output.CalcAudit.Add(lap);
                    double l0 = RndUp(lap.ValueMm, 25);
                    // Each extra piece gains one stock length less a lap. A 14000 run in 6000
                    // stock lapped 600 needs ceil(13400 / 5400) = 3 pieces.
                    lon.PiecesPerBar = (int)Math.Ceiling((nAlong - l0) / (input.StripSpliceLengthMm - l0));
                    // The total cut length adds one lap per joint: 14000 + 2 × 600 = 15200.
                    lon.CuttingLength = nAlong + (lon.PiecesPerBar - 1) * l0;
                    lon.Note += $" {lon.PiecesPerBar} pieces ≤ {input.StripSpliceLengthMm} mm lapped {l0:F0} mm.";
                }
                else
                    output.Warnings.Add($"Strip {input.MemberMark}: {lon.BarMark} run {nAlong:F0} mm exceeds the {input.StripSpliceLengthMm} mm stock length — enable splicing.");
            }
            output.Bars.Add(lon);
        }

        if (input.StripWallStarters && input.StarterDiaFace1Mm > 0)
        {
            // Two wall layers give one starter set per face, and face 2 falls back to face 1's
            // diameter and spacing. One layer gives a single set on the centre line.
            bool two = input.StripWallLayers == 2;
            foreach (int f in two ? new[] { 1, 2 } : new[] { 1 })
            {
                int d = f == 1 ? input.StarterDiaFace1Mm : Or(input.StarterDiaFace2Mm, input.StarterDiaFace1Mm);
                double s = f == 1 ? input.StarterSpcFace1Mm : Or(input.StarterSpcFace2Mm, input.StarterSpcFace1Mm);
                var lap = code.LapLength(input.Concrete, input.Grade, d);
                output.CalcAudit.Add(lap);
                double up = RndUp(lap.ValueMm, 5), drop = depth - covBot - cov;
                // This is the signed offset of each face set from the wall centre line. A 230 wall
                // with 50 cover and Ø12 bars puts the sets at ±59 mm, and a single layer sits at
                // 0.
                double face = two ? (f == 1 ? 1 : -1) * (input.WallThicknessMm / 2 - cov - d / 2.0) : 0;
                // The foot runs from the starter out to the strip's side cover; it is cut there when the anchorage wants more.
                double need = Foot(d, lap.ValueMm, drop), foot = Math.Min(need, RndDn(w / 2 - cov - Math.Abs(face), 5));
                if (foot < need)
                    output.Warnings.Add($"Strip {input.MemberMark}: W{f}S starter foot cut to {foot:F0} mm at the strip's side cover ({need:F0} mm wanted) — widen the strip or use smaller starters.");
                // B as the placer reads it: the body stands B above cover + Ø/2 under the strip's top.
                var st = Bar(input, $"W{f}S", two ? $"Strip-Wall-Starters-F{f}" : "Strip-Wall-Starters", d, "37", Count(nAlong, s), s, foot, up + cov + d / 2.0, 0,
                    $"Wall starters (SC-37) Ø{d} @ {s:F0}: foot {foot:F0} on the bottom mat, {up:F0} lap above the footing. wallFace={face:F0} {tags}");
                // The cutting length is recomputed from the real bar, with the drop to the mat
                // plus the lap above and the foot. The A and B passed to Bar are laid out as the
                // placer reads them instead.
                st.CuttingLength = ShapeCodeLibrary.ComputeCuttingLength("37", d, drop + up, foot, 0, 0, 0, input.Grade, 0);
                output.Bars.Add(st);
            }
            // The wall lacer is two sizes below the face-1 starter, but never under Ø8.
            int dL = Math.Max(8, input.StarterDiaFace1Mm - 2);
            // The lacers' offset from the wall centre line, just inside the starters. It is
            // written into the note only for two layers.
            double half = input.WallThicknessMm / 2 - cov - input.StarterDiaFace1Mm - dL / 2.0;
            output.Bars.Add(Bar(input, "WL", "Strip-Wall-Lacers", dL, "20", two ? 2 : 1, 0, nAlong, 0, 0,
                $"Wall lacer Ø{dL} tying the starters 200 mm above the footing. zAbove=200{(two ? $" wallFace=±{half:F0}" : "")} {tags}"));
            output.CodeReferences.Add("SANS 51992-1 Cl. 8.7.3 — wall starters lapped l0 with the wall verticals");
        }
        output.CodeReferences.Add("SANS 51992-1 Cl. 9.8.2 — wall footing: transverse bars anchored beyond the wall face, longitudinal distribution bars");
    }

    // ── Pile cap: range bars both ways (clipped to the cap outline), perimeter hoops, B3 diagonals over 3 piles ──
    private static void DesignPileCap(FoundationRebarInput input, ICodeProvider code, RebarOutput output)
    {
        double cov = input.Cover.CoverNominal, covBot = input.Cover.CoverBottomEffective;
        // Pile caps keep X and Y as given, without sorting by length, and record the cap depth as
        // HostDepthMm.
        double lx = input.PadLengthMm, ly = input.PadWidthMm, leg = RndDn(input.PadDepthMm - covBot - cov, 5);
        output.HostDepthMm = input.PadDepthMm;
        // An outline needs at least three x,y points. When given, it is inset by the cover, clips
        // the range bars (zone suffix Vary) and shapes the perimeter hoops. Without it the bars
        // form the Fixed rectangular set.
        var outline = input.CapOutlineXYmm is { Length: >= 6 } xy ? Inset(xy, cov) : null;
        string poly = outline == null ? "" : " poly=" + Xy(outline);
        string kind = outline == null ? "Fixed" : "Vary";

        // Holds the summed diameter of both mat layers per face, bottom at 0 and top at 1. The B3
        // and T3 legs are shortened by it.
        int[] under = new int[2];
        foreach (bool top in input.HasTopReinforcement ? new[] { false, true } : new[] { false })
        {
            string l = top ? "T" : "B", face = top ? "Top" : "Bottom";
            int d1 = top ? input.TopBarDiaMm : input.BottomBarDiaMm;
            double s1 = top ? input.TopSpacingMm : input.BottomSpacingMm;
            int d2 = Or(top ? input.TopBarDiaSecondaryMm : input.BottomBarDiaSecondaryMm, d1);
            double s2 = Or(top ? input.TopSpacingSecondaryMm : input.BottomSpacingSecondaryMm, s1);
            // The bar count comes from the perpendicular span. The range5 tags give the along and
            // cross extents between covers.
            output.Bars.Add(Bar(input, l + "1", $"Foundation-{face}-D1-{kind}", d1, "38", Count(ly - 2 * cov, s1), s1, leg, lx - 2 * cov, leg,
                $"{l}1 along X Ø{d1} @ {s1:F0}. range5=horiz along={cov:F0},{ly - cov:F0} cross={cov:F0},{lx - cov:F0}{poly}"));
            // D2 sits on D1 (under it at the top): ends a D1 diameter shorter, as the pad's B2.
            var b2 = Bar(input, l + "2", $"Foundation-{face}-D2-{kind}", d2, "38", Count(lx - 2 * cov, s2), s2, leg - d1, ly - 2 * cov, leg - d1,
                $"{l}2 along Y Ø{d2} @ {s2:F0} on {l}1. range5=vert along={cov:F0},{lx - cov:F0} cross={cov:F0},{ly - cov:F0}{poly}");
            b2.LinkDiaMm = d1;
            output.Bars.Add(b2);
            under[top ? 1 : 0] = d1 + d2;
            if (!top) { CheckMinSteel(input, code, output, "B1", d1, s1, input.PadDepthMm); CheckMinSteel(input, code, output, "B2", d2, s2, input.PadDepthMm); }
        }

        if (input.HasPerimeterReinforcement)
        {
            int d = input.PerimeterBarDiaMm;
            // Hoops are stacked up the cap faces over the depth between bottom and top cover, at
            // the perimeter spacing.
            int n = Count(input.PadDepthMm - covBot - cov, input.PerimeterSpacingMm);
            if (outline == null)
                output.Bars.Add(Bar(input, "P1", "PileCap-Perimeter", d, "60", n, input.PerimeterSpacingMm, lx - 2 * cov, ly - 2 * cov, 0,
                    $"Perimeter hoops (SC-60) Ø{d} @ {input.PerimeterSpacingMm:F0} up the cap faces. covBot={covBot:F0}"));
            else
            {
                var lap = code.LapLength(input.Concrete, input.Grade, d);
                output.CalcAudit.Add(lap);
                // Repeating the first vertex closes the ring, so the Zip over consecutive pairs
                // also measures the last edge.
                var ring = outline.Append(outline[0]).ToList();
                double perim = ring.Zip(ring.Skip(1), (a, b) => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y))).Sum();
                var hoop = Bar(input, "P1", "PileCap-Perimeter-3Pile-Hoop", d, "49", n, input.PerimeterSpacingMm, RndUp(perim, 5), 0, 0,
                    $"Perimeter hoops Ø{d} following the cap outline, lapped {lap.ValueMm:F0}. perim={Xy(ring)}");
                hoop.CuttingLength = RndUp(perim + lap.ValueMm, 50);   // closed polygon: outline length plus the closing lap
                output.Bars.Add(hoop);
            }
        }

        if (input.HasB3Diagonal && input.PileCount == 3)
        {
            // Given centroids are read as three x,y pairs. Otherwise the piles sit on a circle
            // about the cap centre, with the first pile in +Y. A radius of (spacing + diameter)/√3
            // gives an equilateral triangle of side spacing + diameter.
            var piles = input.PileCentroidsXYmm is { Length: >= 6 } c
                ? Enumerable.Range(0, 3).Select(i => (X: c[2 * i], Y: c[2 * i + 1])).ToList()
                : Enumerable.Range(0, 3).Select(i => (X: lx / 2 + (input.PileSpacingMm + input.PileDiameterMm) / Math.Sqrt(3) * Math.Cos(Math.PI / 2 + i * 2 * Math.PI / 3),
                                                      Y: ly / 2 + (input.PileSpacingMm + input.PileDiameterMm) / Math.Sqrt(3) * Math.Sin(Math.PI / 2 + i * 2 * Math.PI / 3))).ToList();
            if (input.PileCentroidsXYmm is not { Length: >= 6 })
                output.Notes.Add("3-pile cap: pile centroids not given — B3 bands laid on an equilateral pile group at the cap centre.");
            int d = input.B3BarDiaMm, n = Math.Max(1, input.B3BarCount);
            // The band bars share one pile diameter: 4 bars over a 600 pile give a 150 spacing.
            // Each band runs half a diameter past both pile centres.
            double s = RndDn(input.PileDiameterMm / n, 5), ext = input.PileDiameterMm / 2;
            foreach (bool top in input.HasTopReinforcement ? new[] { false, true } : new[] { false })
                for (int i = 0; i < 3; i++)
                {
                    // Each band pairs pile i with the next one, wrapping so the third band joins
                    // piles 3 and 1.
                    var (a, b) = (piles[i], piles[(i + 1) % 3]);
                    double dx = b.X - a.X, dy = b.Y - a.Y, span = Math.Sqrt(dx * dx + dy * dy);
                    int lift = under[top ? 1 : 0];   // laid over both mat layers: ends shorter by them
                    // The anchor= tag is the start pile moved back half a diameter against the
                    // band direction, where the bar begins.
                    var bar = Bar(input, top ? "T3" : "B3", $"Foundation-{(top ? "Top" : "Bottom")}-Mat-Diagonal-{i + 1}", d, "38", n, s, leg - lift, RndUp(span + 2 * ext, 5), leg - lift,
                        $"{(top ? "T3" : "B3")} band Ø{d} over piles {i + 1}-{(i + 1) % 3 + 1}. dir={dx:F0},{dy:F0} anchor={a.X - dx / span * ext:F0},{a.Y - dy / span * ext:F0} covBot={covBot:F0}");
                    bar.LinkDiaMm = lift;
                    output.Bars.Add(bar);
                }
            output.CodeReferences.Add("SANS 51992-1 Cl. 9.8.1(3) — 3-pile cap: tension bands concentrated over the pile heads (B3)");
        }
        output.CodeReferences.Add("SANS 51992-1 Cl. 9.8.1 — pile cap: bottom tension mat anchored over the piles, perimeter bars on the faces");
    }

    // ── Column starters (SC-37, foot on the bottom mat) and the fixing stirrups that hold them ──
    private static void AddColumnStarters(FoundationRebarInput input, ICodeProvider code, RebarOutput output)
    {
        bool circ = input.IsCircularColumn || input.ColumnAboveIsCircular;
        string zone = circ ? "Starter-Bars-FromFoundation-Circular" : "Starter-Bars-FromFoundation";
        // The foot drop is never negative and is rounded up to 5 mm.
        double footDrop = RndUp(Math.Max(0, input.PadDepthMm - input.Cover.CoverBottomEffective - 64), 5);
        double above = 0;
        // V1S is always made. The middle sets V2S and V3S are added only for rectangular columns
        // with a count above zero.
        var sets = new List<(string Mark, int Dia, int Count)> { ("V1S", input.StarterBarDiaMm, input.StarterBarCount) };
        if (!circ)
        {
            int dm = Or(input.MiddleStarterDiaMm, input.StarterBarDiaMm);
            if (input.MiddleBarCountLong > 0) sets.Add(("V2S", dm, input.MiddleBarCountLong));   // totals, as the command passes them
            if (input.MiddleBarCountShort > 0) sets.Add(("V3S", dm, input.MiddleBarCountShort));
        }
        foreach (var (mark, d, n) in sets)
        {
            var lap = code.LapLength(input.Concrete, input.Grade, d);
            output.CalcAudit.Add(lap);
            // Projection above the footing is the larger of 40 diameters and the lap plus 200 mm.
            // Ø16 with a 640 lap gives max(640, 840) = 840.
            double lapAbove = Math.Max(40.0 * d, lap.ValueMm + 200);
            double a = RndUp(footDrop + lapAbove, 5), foot = Foot(d, lap.ValueMm, footDrop);
            // above keeps the tallest projection of all sets, and that height sizes the
            // fixing-stirrup zone.
            above = Math.Max(above, a - footDrop);
            output.Bars.Add(Bar(input, mark, zone, d, "37", n, 0, a, foot, 0,
                $"{mark} column starter (SC-37) Ø{d}: {footDrop:F0} down to the bottom mat + {lapAbove:F0} lap above, foot {foot:F0}. footDrop={footDrop:F0}"));
        }

        double cc = ActiveSettings.CoverColumnMm, sF = input.FixingStirrupSpacingMm;
        // Fixing stirrups fill the projection less 100 mm, capped at 1000 mm. Count keeps at least
        // one even when that span is negative.
        int nF = Count(Math.Min(above - 100, 1000), sF);
        int dF = input.FixingStirrupDiaMm;
        // The add-in routes both by SC-60 + "FixingStirrup"; the circular ring (A = its diameter) is cut as a circular link.
        var fs = circ
            ? Bar(input, "FS", "PileCap-Perimeter-FixingStirrup-Circular", dF, "60", nF, sF, ColDia(input) - 2 * cc, 0, 0,
                $"Circular fixing ring Ø{dF} @ {sF:F0} holding the starters above the footing")
            : Bar(input, "FS", "PileCap-Perimeter-FixingStirrup", dF, "60", nF, sF, input.ColWidthMm - 2 * cc, input.ColDepthMm - 2 * cc, 0,
                $"Fixing stirrup (SC-60) Ø{dF} @ {sF:F0} holding the starters above the footing");
        // The ring's cutting length uses shape code 67, with A as the ring diameter inside the
        // column cover. It replaces the SC-60 value Bar computed.
        if (circ) fs.CuttingLength = ShapeCodeLibrary.ComputeCuttingLength("67", dF, fs.A, 0, 0, 0, 0, input.Grade, 0);
        output.Bars.Add(fs);
        output.CodeReferences.Add("SANS 51992-1 Cl. 8.7.3 — column starters lapped l0 above the footing, foot anchored on the bottom mat");
    }

    // ── Checks: minimum tension steel per metre and anchorage beyond the critical face ──
    private static void CheckMinSteel(FoundationRebarInput input, ICodeProvider code, RebarOutput output, string mark, int dia, double spacing, double depth)
    {
        // Minimum steel is taken per 1000 mm width, with the effective depth measured from the
        // bottom cover to the bar centre.
        var asMin = code.MinTensionReinforcement(1000, depth - input.Cover.CoverBottomEffective - dia / 2.0, input.Concrete, input.Grade);
        output.CalcAudit.Add(asMin);
        // This is the steel area provided per metre: Ø12 at 200 gives 113.1 × 5 ≈ 565 mm²/m.
        double asProv = Math.PI / 4 * dia * dia * 1000 / spacing;
        if (asProv < asMin.ValueMm)
            output.Warnings.Add($"{mark}: As,prov = {asProv:F0} mm²/m < As,min = {asMin.ValueMm:F0} mm²/m ({asMin.Clause}). Reduce spacing or increase Ø.");
    }

    private static void CheckAnchorage(FoundationRebarInput input, ICodeProvider code, RebarOutput output, string mark, int dia, double projection, double leg)
    {
        var lbd = code.DesignAnchorageLength(input.Concrete, input.Grade, dia);
        output.CalcAudit.Add(lbd);
        // Available anchorage is the straight projection less the side cover, plus the turned leg:
        // 600 − 50 + 475 = 1025 mm.
        double available = projection - input.Cover.CoverNominal + leg;
        if (available < lbd.ValueMm)
            output.Warnings.Add($"{mark}: anchorage beyond the face {available:F0} mm < lbd = {lbd.ValueMm:F0} mm ({lbd.Clause}). Enlarge the footing or use smaller bars.");
    }

    // ── Helpers ──
    private static RebarDefinition Bar(FoundationRebarInput input, string mark, string zone, int dia, string sc, int count, double spacing,
                                       double a, double b, double c, FormattableString note) => new()
    {
        BarMark = mark, Zone = zone, Diameter = (BarDiameter)dia, Grade = input.Grade, ShapeCode = sc,
        Count = count, Spacing = spacing, A = a, B = b, C = c, Note = FormattableString.Invariant(note),   // the add-in parses the note invariantly
        CuttingLength = ShapeCodeLibrary.ComputeCuttingLength(sc, dia, a, b, c, 0, 0, input.Grade, 0),
    };

    /// <summary>Starter foot: at least max(6·Ø, 150), long enough to anchor what the drop leaves (as ColumnRebarEngine).</summary>
    private static double Foot(int dia, double anchorage, double drop) => RndUp(Math.Max(Math.Max(6.0 * dia, 150), anchorage - drop - 4.0 * dia), 5);

    /// <summary>Cap outline (cap-local mm, x,y pairs) moved inward by the cover: each vertex on the mitre of its two edges.</summary>
    private static List<(double X, double Y)> Inset(double[] xy, double cover)
    {
        var p = Enumerable.Range(0, xy.Length / 2).Select(i => (X: xy[2 * i], Y: xy[2 * i + 1])).ToList();
        // A closing vertex repeated within 1 mm of the first is dropped, so it is not treated as a
        // zero-length edge.
        if (Math.Abs(p[0].X - p[^1].X) + Math.Abs(p[0].Y - p[^1].Y) < 1) p.RemoveAt(p.Count - 1);
        // The shoelace sign is positive for a counter-clockwise outline and negative for a
        // clockwise one, so Normal points inward either way. A zero-area outline gives sign 0 and
        // leaves the vertices unmoved.
        double sign = Math.Sign(p.Select((a, i) => a.X * p[(i + 1) % p.Count].Y - p[(i + 1) % p.Count].X * a.Y).Sum());
        (double X, double Y) Normal((double X, double Y) a, (double X, double Y) b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, l = Math.Sqrt(dx * dx + dy * dy);
            return (-sign * dy / l, sign * dx / l);
        }
        return p.Select((v, i) =>
        {
            var n1 = Normal(p[(i + p.Count - 1) % p.Count], v);
            var n2 = Normal(v, p[(i + 1) % p.Count]);
            // This is the mitre distance. At a 90° corner n1·n2 is 0 and the vertex moves a full
            // cover along both normals. As the corner sharpens the dot product nears −1 and the
            // shift grows.
            double k = cover / (1 + n1.X * n2.X + n1.Y * n2.Y);
            return (v.X + k * (n1.X + n2.X), v.Y + k * (n1.Y + n2.Y));
        }).ToList();
    }

    private static string Xy(IEnumerable<(double X, double Y)> pts) => string.Join(";", pts.Select(p => FormattableString.Invariant($"{p.X:F0},{p.Y:F0}")));
    private static double ColDia(FoundationRebarInput input) => input.ColDiameterMm > 0 ? input.ColDiameterMm : input.ColWidthMm;
    /// <summary>
    /// Count takes the whole spacings that fit plus one, with at least one bar, so 1450 at 200
    /// gives 8. A spacing under 1 is treated as 1.
    /// </summary>
    private static int Count(double span, double spacing) => Math.Max(1, (int)Math.Floor(span / Math.Max(1.0, spacing)) + 1);
    /// <summary>Bars from cover line to cover line at no more than the spacing: their count and even pitch.</summary>
    private static (int N, double S) Fill(double span, double spacing)
    {
        // Unlike Count, Fill rounds up so the pitch never exceeds the spacing, and it keeps at
        // least two bars. The 1e-6 stops an exact multiple from gaining a bar.
        int n = Math.Max(2, (int)Math.Ceiling(span / Math.Max(1.0, spacing) - 1e-6) + 1);
        return (n, span / (n - 1));
    }
    /// <summary>
    /// Zero and negative values count as unset.
    /// </summary>
    private static int Or(int v, int fallback) => v > 0 ? v : fallback;
    private static double Or(double v, double fallback) => v > 0 ? v : fallback;
    private static double RndUp(double v, double m) => Math.Ceiling(v / m) * m;
    private static double RndDn(double v, double m) => Math.Floor(v / m) * m;
}
