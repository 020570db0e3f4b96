/*
 * Draws two reinforcement diagrams of a wall onto a WPF Canvas from a WallRebarViewModel. The
 * first is an elevation showing lifts, slab bands, web bars, lacers and boundary-element bars; the
 * second is a plan section through the wall thickness. Each public method reads the canvas size
 * from DP.Setup and turns millimetre values from the view model into pixel positions. It then
 * issues drawing calls in a fixed sequence: concrete fills and hatching first, then bars, then
 * labels and dimensions. A null view model is accepted throughout, with every value falling back
 * to a fixed default. The two methods share no state and can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;
using RenvaRix.Core.Engines;
using RenvaRix.UI.ViewModels;

namespace RenvaRix.UI.Views
{
    /// <summary>
    /// Stateless holder for the two drawing routines; every call rebuilds its layout from scratch,
    /// so nothing carries over between redraws.
    /// </summary>
    internal static class WallDiagram
    {
        // ═══════════════════════════════════════════════════════════════
        // ELEVATION — multi-lift wall with starters, web bars and BE bars
        // ═══════════════════════════════════════════════════════════════
        public static void DrawElevation(Canvas c, WallRebarViewModel vm)
        {
            // cw drives every horizontal position below and ch the vertical extent of the
            // elevation.
            var (cw, ch) = DP.Setup(c);

            // Layout
            double fhW = 180;  // label reserve on the left
            // The left and right reserves are subtracted from cw before the wall width is chosen.
            // For example, with cw = 900, avail = 540, wallW = 496.8 and x0 = 180 + 21.6 = 201.6.
            double topW = 180; // annotations on the right
            double botH = 48;  // footing/ground reserve below
            double titleH = 50;

            // avail can go negative on a narrow canvas. wallW is then held at its 120 px floor and
            // x0 is clamped to 40, so the wall may run past the right reserve.
            double avail = cw - fhW - topW;
            double wallW = Math.Max(120, avail * 0.92);
            double x0 = fhW + (avail - wallW) / 2;
            if (x0 < 40) x0 = 40;

            // The drawn wall height is clamped to 120..280 px regardless of the real height. For
            // example, ch = 400 gives min(292, 280) = 280 px.
            double wallH = Math.Max(120, Math.Min(ch - botH - titleH - 10, 280));
            // The top of the wall sits 48 px (botH) below the canvas top. Footing, dimensions and
            // callouts are placed below yTop + wallH.
            double yTop = botH;

            // Wall member properties from VM
            double t = 6; // bar inset from the outline (px)
            // Null-conditional reads with ?? defaults let the whole diagram render with no view
            // model, as a single-lift shear wall.
            bool isShear = vm?.IsShearWall ?? true;
            bool isRetaining = vm?.IsRetainingWall ?? false;
            bool isSingleLayer = vm?.IsSingleLayer ?? false;
            // Boundary elements are drawn only for shear walls, even if HasBoundaryElements is set
            // on another wall type.
            bool hasBE = isShear && (vm?.HasBoundaryElements ?? false);
            bool hasFnd = vm?.HasFoundationBelow ?? false;
            bool hasWallAbove = vm?.HasWallAbove ?? true;

            // A missing or non-positive length or height falls back to 5989 mm and 3000 mm. These
            // feed the pixel scaling and the dimension labels.
            double wallLen = vm != null && vm.LengthMm > 0 ? vm.LengthMm : 5989;
            double height = vm != null && vm.HeightMm > 0 ? vm.HeightMm : 3000;

            // BE geometry — drawn at 15% of wall length each end, capped at 70 px screen
            double beW = hasBE ? Math.Min(wallW * 0.15, 70) : 0;

            // ── Bar bundle data ──
            int vertN, lacD;
            double vertSpc, horSpc;
            int mainVert = 16, secondaryVert = 12, la = 12, lb = 10;
            double vertSpc1 = 150, vertSpc2 = 200, lacSpc1 = 200, lacSpc2 = 250;
            // Retaining walls take bar data per face. RetSwapFaces exchanges the inside and
            // outside values, so the "main" values (mainVert, vertSpc1, la, lacSpc1) always
            // describe the face listed first in the label. vertN, lacD, vertSpc and horSpc are
            // then set from the main face.
            if (isRetaining)
            {
                bool swap = vm?.RetSwapFaces ?? false;
                mainVert = swap ? (vm?.RetOutsideMainDia ?? 16) : (vm?.RetInsideMainDia ?? 16);
                secondaryVert = swap ? (vm?.RetInsideMainDia ?? 12) : (vm?.RetOutsideMainDia ?? 12);
                vertSpc1 = swap ? (vm?.RetOutsideMainSpcMm ?? 150) : (vm?.RetInsideMainSpcMm ?? 150);
                vertSpc2 = swap ? (vm?.RetInsideMainSpcMm ?? 200) : (vm?.RetOutsideMainSpcMm ?? 200);
                la = swap ? (vm?.RetOutsideLacerDia ?? 12) : (vm?.RetInsideLacerDia ?? 12);
                lb = swap ? (vm?.RetInsideLacerDia ?? 10) : (vm?.RetOutsideLacerDia ?? 10);
                lacSpc1 = swap ? (vm?.RetOutsideLacerSpcMm ?? 200) : (vm?.RetInsideLacerSpcMm ?? 200);
                lacSpc2 = swap ? (vm?.RetInsideLacerSpcMm ?? 250) : (vm?.RetOutsideLacerSpcMm ?? 250);
                vertN = mainVert;
                lacD = la;
                vertSpc = vertSpc1;
                horSpc = lacSpc1;
            }
            else if (isSingleLayer)
            {
                // Single-layer walls read their own Sl* properties instead of the general bar
                // fields.
                vertN = vm?.SlMainDia ?? 12;
                lacD = vm?.SlLacerDia ?? 10;
                vertSpc = vm?.SlMainSpcMm ?? 200;
                horSpc = vm?.SlLacerSpcMm ?? 250;
            }
            else
            {
                // When vm is null, vm?.VertBarDia > 0 compares a null and yields false, so the
                // default of 12 is used. The same lifted comparison guards the other > 0 checks
                // below.
                vertN = vm?.VertBarDia > 0 ? vm.VertBarDia : 12;
                lacD = vm?.HorizBarDia > 0 ? vm.HorizBarDia : 10;
                vertSpc = vm != null && vm.VertSpacingMm > 0 ? vm.VertSpacingMm : 200;
                horSpc = vm != null && vm.HorizSpacingMm > 0 ? vm.HorizSpacingMm : 200;
            }

            // Boundary-element counts and diameters fall back to 4 bars of 16, stirrups of 10 at
            // 100 mm. The BE spacing and counts below still use these values when hasBE is false,
            // but nothing BE-related is drawn then.
            int beN = vm?.BeVerticalBars > 0 ? vm.BeVerticalBars : 4;
            int beD = vm?.BeVertBarDia > 0 ? vm.BeVertBarDia : 16;
            int stirD = vm?.BeStirrupDia > 0 ? vm.BeStirrupDia : 10;
            double stirSpc = vm != null && vm.BeStirrupSpacingMm > 0 ? vm.BeStirrupSpacingMm : 100;

            // ── Lifts (multi-level continuous walls) ──
            var lifts = (vm?.Lifts != null && vm.Lifts.Count > 0)
                ? vm.Lifts
                : new List<WallLiftInput>
                {
                    new WallLiftInput { Index = 0, ZBottomMm = 0, ZTopMm = height, IsBottomLift = hasFnd, IsTopLift = true, SlabAboveThicknessMm = hasWallAbove ? 0 : 250 }
                };
            // The list is non-empty at this point, so Min and Max below cannot throw.
            int nLifts = lifts.Count;
            double yMinMm = lifts.Min(L => L.ZBottomMm);
            double yMaxMm = lifts.Max(L => L.ZTopMm);
            // yRange is at least 1 mm, which keeps scaleMm finite when all lifts share one level.
            // For a single 3000 mm lift in 280 px, scaleMm ≈ 0.0933 px/mm.
            double yRange = Math.Max(1.0, yMaxMm - yMinMm);
            double scaleMm = wallH / yRange;

            // Map mm Y → pixel Y
            double[] yLiftTops = new double[nLifts];
            double[] yLiftBots = new double[nLifts];
            double[] yLiftSlabTops = new double[nLifts];
            // Pixel Y grows downward, so the highest level yMaxMm maps to yTop and yMinMm maps to
            // yTop + wallH. yLiftSlabTops holds the pixel Y of the underside of the slab above
            // each lift, lying below yLiftTops by the slab thickness. For example, 250 mm × 0.0933
            // ≈ 23.3 px.
            for (int i = 0; i < nLifts; i++)
            {
                var L = lifts[i];
                yLiftTops[i] = yTop + wallH - (L.ZTopMm - yMinMm) * scaleMm;
                yLiftBots[i] = yTop + wallH - (L.ZBottomMm - yMinMm) * scaleMm;
                double zSlabBot = L.ZTopMm - (L.SlabAboveThicknessMm > 0 ? L.SlabAboveThicknessMm : 0);
                yLiftSlabTops[i] = yTop + wallH - (zSlabBot - yMinMm) * scaleMm;
            }

            // ── Footing block ──
            if (hasFnd)
            {
                // The footing band is 12 px tall and 10 px wider than the wall on each side.
                // Starter bars below extend 14 px, just past it.
                double yF = yTop + wallH;
                double hF = 12;
                DP.Rect(c, x0 - 10, yF, wallW + 20, hF,
                    new SolidColorBrush(Color.FromRgb(60, 52, 40)), SC.LightGrey, 1);
                DP.HatchClipped(c, x0 - 10, yF, wallW + 20, hF, 6, false);
                DP.Text(c, x0 + wallW + 6, yF + 1, "Footing", 8.5, SC.Annot);
            }

            // ── BE strips at both ends (continuous) ──
            if (hasBE)
            {
                // The BE strips are filled first, so the wall body and its hatching, drawn next,
                // are issued after them over the same area.
                DP.Rect(c, x0, yTop, beW, wallH, new SolidColorBrush(Color.FromRgb(50, 45, 35)), SC.LightGrey, 1);
                DP.HatchClipped(c, x0, yTop, beW, wallH, 7, false);
                DP.Rect(c, x0 + wallW - beW, yTop, beW, wallH, new SolidColorBrush(Color.FromRgb(50, 45, 35)), SC.LightGrey, 1);
                DP.HatchClipped(c, x0 + wallW - beW, yTop, beW, wallH, 7, false);
            }

            // ── Wall body (single tall rectangle) ──
            DP.Rect(c, x0, yTop, wallW, wallH, SC.Concrete, SC.LightGrey, 1.5);
            DP.HatchClipped(c, x0, yTop, wallW, wallH, 11, false);

            // ── Slab bands at intermediate lifts ──
            var slabBrush = new SolidColorBrush(Color.FromRgb(70, 65, 55));
            // A slab band is drawn for each lift carrying a slab above it, except the top lift
            // when a wall continues above. That slab stays inside the wall outline and gets no
            // band.
            for (int i = 0; i < nLifts; i++)
            {
                var L = lifts[i];
                if (L.SlabAboveThicknessMm <= 0) continue;
                bool roofSlabStayInside = L.IsTopLift && hasWallAbove;
                if (roofSlabStayInside) continue;
                double yB = yLiftTops[i];             // top of lift = top of slab (slab above)
                double yU = yLiftSlabTops[i];         // bottom of slab above
                double hSlab = yU - yB;
                // Bands thinner than 1.5 px are skipped, which happens for thin slabs on tall
                // multi-lift walls at this scale.
                if (hSlab < 1.5) continue;
                DP.Rect(c, x0, yB, wallW, hSlab, slabBrush, SC.LightGrey, 0.6);
                DP.HatchClipped(c, x0, yB, wallW, hSlab, 7, false);
                DP.Line(c, x0 - 3, yB, x0 + wallW + 3, yB, SC.LightGrey, 0.6);
                DP.Line(c, x0 - 3, yU, x0 + wallW + 3, yU, SC.LightGrey, 0.6);
                // Intermediate slabs are labelled with the two lift numbers they separate (L1/L2
                // for the first lift). A top lift with no wall above is labelled as the roof slab.
                if (!L.IsTopLift || hasWallAbove)
                    DP.Text(c, x0 + wallW + 6, (yB + yU) / 2 - 5, $"Slab L{i + 1}/L{i + 2}  {L.SlabAboveThicknessMm:F0}", 8.5, SC.Annot);
                else
                    DP.Text(c, x0 + wallW + 6, (yB + yU) / 2 - 5, $"Roof slab  {L.SlabAboveThicknessMm:F0}", 8.5, SC.Annot);
            }

            // Web inner limits — exclude BE strips
            double wL = x0 + (hasBE ? beW : 0) + t;
            double wR = x0 + wallW - (hasBE ? beW : 0) - t;
            double webW = Math.Max(0, wR - wL);
            // The real spacing is scaled by webW / wallLen into pixels, with a 10 px minimum. For
            // example, webW = 400, vertSpc = 200 and wallLen = 5989 give 13.36 px, so nv = 29 bars
            // and dxWeb = 400 / 28 ≈ 14.29 px.
            double spcFt = Math.Max(10, webW * vertSpc / Math.Max(1, wallLen));
            // At least two bars are drawn, so the first and last land on the web edges wL and wR.
            int nv = Math.Max(2, (int)(webW / spcFt));
            double dxWeb = webW / Math.Max(1, nv - 1);
            // cranklen is a 50-diameter lap converted to pixels; for ø12 at 0.0933 px/mm that is
            // about 56 px. crankDx is 40% of the bar pitch clamped to 5..14 px, and lapDrop is 50
            // mm in pixels with a 2 px floor.
            double cranklen = 50 * vertN * scaleMm;
            double crankDx = Math.Max(5, Math.Min(14, dxWeb * 0.4));
            double lapDrop = Math.Max(2, 50 * scaleMm);

            // ── Web vertical bars per lift ──
            for (int li = 0; li < nLifts; li++)
            {
                var L = lifts[li];
                bool isTop = L.IsTopLift;
                bool isBot = L.IsBottomLift;
                // A lift counts as having an intermediate slab when it carries slab thickness and
                // is not the top lift under a continuing wall. The same test is repeated in the BE
                // loops below.
                bool isIntSlab = L.SlabAboveThicknessMm > 0 && !(isTop && hasWallAbove);
                double yBot = yLiftBots[li];
                double yTopWall = yLiftTops[li];
                double yUnderSlab = yLiftSlabTops[li];

                for (int i = 0; i < nv; i++)
                {
                    double xC = wL + i * dxWeb;
                    if (isTop && !hasWallAbove)
                    {
                        // Top lift: bar runs up to just below the top, then hooks horizontally
                        // (SC-37), alternating sides.
                        double yBend = yTopWall + lapDrop;
                        // The bend point never drops below the slab underside, so on thin lifts
                        // the hook stays above the slab band.
                        if (yBend > yUnderSlab) yBend = yUnderSlab;
                        DP.Line(c, xC, yBend, xC, yBot, SC.BarMain, 1.2);
                        // Even-indexed bars hook right and odd-indexed bars hook left, each by
                        // crankDx px.
                        double hookSide = (i % 2 == 0 ? 1 : -1) * crankDx;
                        DP.Line(c, xC, yBend, xC + hookSide, yBend, SC.BarMain, 1.2);
                    }
                    else if (isIntSlab)
                    {
                        // intermediate lift with a slab on top: bar continues above the lift as lap
                        double yMid = yTopWall - cranklen;
                        DP.Line(c, xC, yMid, xC, yBot, SC.BarMain, 1.2);
                    }
                    else
                    {
                        DP.Line(c, xC, yTopWall, xC, yBot, SC.BarMain, 1.2);
                    }
                    // Only a bottom lift over a footing gets starter bars, drawn 14 px downward
                    // from the lift bottom.
                    if (isBot && hasFnd)
                        DP.Line(c, xC, yBot, xC, yBot + 14, SC.BarStarter, 1.6);
                }
            }

            // ── Lacers (spanning continuous walls) ──
            double horizSpacing = Math.Max(8, wallH * horSpc / Math.Max(1, height));
            int nh = Math.Max(3, (int)(wallH / horizSpacing));
            // Lacers are spread from yTop + t to yTop + wallH − t, so the first and last sit one
            // inset inside the wall outline.
            double dyH = (wallH - 2 * t) / Math.Max(1, nh - 1);
            double lastLacerY = -1;
            for (int h = 0; h < nh; h++)
            {
                double y = yTop + t + h * dyH;
                bool inAnySlab = false;
                // A lacer is suppressed when it falls within 0.5 px of any drawn slab band, using
                // the same slab rules as the band loop above.
                for (int li = 0; li < nLifts; li++)
                {
                    var L = lifts[li];
                    if (L.SlabAboveThicknessMm <= 0) continue;
                    if (L.IsTopLift && hasWallAbove) continue;
                    double yB = yLiftTops[li];
                    double yU = yLiftSlabTops[li];
                    if (y >= yB - 0.5 && y <= yU + 0.5) { inAnySlab = true; break; }
                }
                if (!inAnySlab)
                {
                    DP.Line(c, x0 + (hasBE ? beW : 0) + t, y,
                            x0 + wallW - (hasBE ? beW : 0) - t, y, SC.Link, 0.9);
                    // lastLacerY records the first drawn lacer lying below 30% of the wall height,
                    // because y increases with h and it is set only once. It anchors the lacer
                    // label; −1 means none was found.
                    if (lastLacerY < 0 && y > yTop + wallH * 0.3)
                        lastLacerY = y;
                }
            }

            // ── Start / top-hook rebar (footing base → top of wall) ──
            // For multi-lift walls, only the BOTTOM lift gets bottom starters and only the TOP lift gets top hooks.
            string web1Rule = lifts[nLifts - 1].IsTopLift && !hasWallAbove ? "SC-37 hook" : "SC-20 + lap";

            double dimLabelH = 18;
            double row1Y, row2Y, row3Y, row4Y;
            if (isRetaining)
            {
                row1Y = yTop + wallH * 0.20;
                row2Y = yTop + wallH * 0.38;
                row3Y = lastLacerY > 0 ? lastLacerY : yTop + wallH * 0.56;
                row4Y = yTop + wallH * 0.75;
                // The lacer label row is pushed at least dimLabelH (18 px) below the neighbouring
                // label row so the texts do not overlap.
                if (Math.Abs(row3Y - row2Y) < dimLabelH) row3Y = row2Y + dimLabelH;
            }
            else
            {
                row1Y = yTop + wallH * 0.30;
                row2Y = -1;
                row4Y = yTop + wallH * 0.75;
                row3Y = lastLacerY > 0 ? lastLacerY : yTop + wallH * 0.50;
                // Example: row1Y = 48 + 84 = 132 and the first lacer below it lies at 149.7. The
                // gap of 17.7 is under 18, so row3Y becomes 150. The second check then keeps it 18
                // px above row4Y.
                if (Math.Abs(row3Y - row1Y) < dimLabelH) row3Y = row1Y + dimLabelH;
                if (Math.Abs(row3Y - row4Y) < dimLabelH) row3Y = row4Y - dimLabelH;
            }
            // The vertical-bar leader points at the third web bar, or the second when only two
            // exist.
            double row1X = wL + Math.Min(nv - 1, 2) * dxWeb;

            // Elevation labels per design standard (shear/retaining wall)
            if (isRetaining)
            {
                // In the non-retaining branch row2Y is −1 and unused; only retaining walls draw
                // this second, outside-face label.
                DP.LeaderToLeft(c, row1X, row1Y, fhW - 6, row1Y,
                    $"V-INS ø{vertN:F0} @ {vertSpc:F0}  {web1Rule}", SC.BarMain);
                DP.LeaderToLeft(c, row1X, row2Y, fhW - 6, row2Y,
                    $"V-OUT ø{secondaryVert:F0} @ {vertSpc2:F0}  {web1Rule}", SC.BarOutsideFace);
            }
            else
            {
                DP.LeaderToLeft(c, row1X, row1Y, fhW - 6, row1Y,
                    $"V ø{vertN:F0} @ {vertSpc:F0}  {web1Rule}", SC.BarMain);
            }

            // The lacer label is drawn only when a lacer was found below 30% of the height.
            if (lastLacerY > 0)
            {
                double row3X = wL + 24;
                if (isRetaining)
                    DP.LeaderToLeft(c, row3X, row3Y, fhW - 6, row3Y,
                        $"H-INS ø{la:F0}@{lacSpc1:F0} / OUT ø{lb:F0}@{lacSpc2:F0}  SC-37", SC.Link);
                else
                    DP.LeaderToLeft(c, row3X, row3Y, fhW - 6, row3Y,
                        $"H ø{lacD:F0} @ {horSpc:F0}  SC-37 lacer", SC.Link);
            }

            // ── BE strips data (only shear) ──
            if (hasBE)
            {
                // At most six bars are shown per BE strip whatever the real count; the label below
                // still prints beN. With one bar, the divisor is clamped to 1.
                int nbV = Math.Min(beN, 6);
                double beDx = (beW - 2 * t) / Math.Max(1, nbV - 1);
                // vertL is the sideways offset of the crank, two diameters in pixels with a 2.5 px
                // floor. cranklenBE is a 50-diameter lap in pixels.
                double vertL = Math.Max(2.5, 2 * beD * scaleMm);
                double cranklenBE = 50 * beD * scaleMm;
                double beCrankDx = Math.Max(8, Math.Min(18, beDx * 0.45));

                for (int li = 0; li < nLifts; li++)
                {
                    var L = lifts[li];
                    bool isTop = L.IsTopLift;
                    bool isBot = L.IsBottomLift;
                    bool isIntSlab = L.SlabAboveThicknessMm > 0 && !(isTop && hasWallAbove);
                    double yCrank = isIntSlab ? yLiftSlabTops[li] : yLiftTops[li];
                    double yBot = yLiftBots[li];
                    double yTopWall = yLiftTops[li];
                    double yUnderSlab = yLiftSlabTops[li];

                    for (int i = 0; i < nbV; i++)
                    {
                        // Left-strip bars step rightward from x0 + t and right-strip bars step
                        // leftward from the far edge, so both strips mirror each other.
                        double xL_L = x0 + t + i * beDx;
                        double xL_R = x0 + wallW - t - i * beDx;

                        if (isTop && !hasWallAbove)
                        {
                            double yBend = yTopWall + lapDrop;
                            if (yBend > yUnderSlab) yBend = yUnderSlab;
                            DP.Line(c, xL_L, yBend, xL_L, yBot, SC.BarStarter, 1.6);
                            DP.Line(c, xL_R, yBend, xL_R, yBot, SC.BarStarter, 1.6);
                            DP.Line(c, xL_L, yBend, xL_L + beCrankDx, yBend, SC.BarStarter, 1.6);
                            DP.Line(c, xL_R, yBend, xL_R - beCrankDx, yBend, SC.BarStarter, 1.6);
                        }
                        else if (isIntSlab)
                        {
                            double yMid = yTopWall - cranklenBE;
                            // The cranked bar rises to the slab underside, then runs diagonally by
                            // vertL to the lift top. It continues straight up by cranklenBE into
                            // the lift above, offset inward.
                            DP.Line(c, xL_L, yBot, xL_L, yCrank, SC.BarStarter, 1.6);
                            DP.Line(c, xL_L, yCrank, xL_L + vertL, yTopWall, SC.BarStarter, 1.6);
                            DP.Line(c, xL_L + vertL, yTopWall, xL_L + vertL, yMid, SC.BarStarter, 1.6);
                            DP.Line(c, xL_R, yBot, xL_R, yCrank, SC.BarStarter, 1.6);
                            DP.Line(c, xL_R, yCrank, xL_R - vertL, yTopWall, SC.BarStarter, 1.6);
                            DP.Line(c, xL_R - vertL, yTopWall, xL_R - vertL, yMid, SC.BarStarter, 1.6);
                        }
                        else
                        {
                            DP.Line(c, xL_L, yTopWall, xL_L, yBot, SC.BarStarter, 1.6);
                            DP.Line(c, xL_R, yTopWall, xL_R, yBot, SC.BarStarter, 1.6);
                        }
                        // BE starters from the footing use a heavier line than the web starters
                        // but the same 14 px length.
                        if (isBot && hasFnd)
                        {
                            DP.Line(c, xL_L, yBot, xL_L, yBot + 14, SC.BarStarter2, 1.8);
                            DP.Line(c, xL_R, yBot, xL_R, yBot + 14, SC.BarStarter2, 1.8);
                        }
                    }
                }

                // BE hoops across continuous BE strip
                for (int li = 0; li < nLifts; li++)
                {
                    var L = lifts[li];
                    // Hoops stop at the slab underside when an intermediate slab sits on the lift,
                    // otherwise at the lift top.
                    double yHoopTop = L.SlabAboveThicknessMm > 0 && !(L.IsTopLift && hasWallAbove) ? yLiftSlabTops[li] : yLiftTops[li];
                    double yBot = yLiftBots[li];
                    double liftH2 = Math.Max(0, yBot - yHoopTop);
                    double beHoopSpacing = stirSpc * scaleMm;
                    beHoopSpacing = Math.Max(6, beHoopSpacing);
                    // The loop runs to nHoops inclusive, so nHoops + 1 hoops are spaced evenly
                    // with one at each end. For example, a 256.7 px lift at 100 mm × 0.0933 = 9.33
                    // px gives ceil(27.5) = 28, so 29 hoops. The 6 px spacing floor limits
                    // crowding.
                    int nHoops = Math.Max(2, (int)Math.Ceiling(liftH2 / beHoopSpacing));
                    for (int h = 0; h <= nHoops; h++)
                    {
                        double yh = yHoopTop + h * (liftH2 / nHoops);
                        DP.Line(c, x0 + t, yh, x0 + beW - t, yh, SC.Link, 1.4);
                        DP.Line(c, x0 + wallW - beW + t, yh, x0 + wallW - t, yh, SC.Link, 1.4);
                        // A short 6 px tick is drawn at the centre of each strip on every hoop
                        // line.
                        double xL = x0 + beW / 2;
                        double xR = x0 + wallW - beW / 2;
                        DP.Line(c, xL - 3, yh, xL + 3, yh, SC.LinkClip, 1.0);
                        DP.Line(c, xR - 3, yh, xR + 3, yh, SC.LinkClip, 1.0);
                    }
                }

                // WC Web Clip cassettes (SC-85)
                for (int li = 0; li < nLifts; li++)
                {
                    var L = lifts[li];
                    double yClipTop = L.SlabAboveThicknessMm > 0 && !(L.IsTopLift && hasWallAbove) ? yLiftSlabTops[li] : yLiftTops[li];
                    double yBot = yLiftBots[li];
                    double liftH2 = Math.Max(0, yBot - yClipTop);
                    // Clip spacing defaults to 300 mm and maps to pixels with an 8 px floor.
                    double webClipSpacing = vm?.WebClipSpacingMm > 0 ? vm.WebClipSpacingMm : 300;
                    double clipSpacing = Math.Max(8, webClipSpacing * scaleMm);
                    int rows = Math.Max(2, (int)(liftH2 / clipSpacing));
                    int cols = Math.Max(2, (int)(webW / clipSpacing));
                    // The grid is capped at 8 × 12 and floored at 2 × 2 per lift. For example,
                    // webW = 400 with 28 px spacing gives 14 columns, cut to 12 at a 33.3 px step.
                    if (rows > 8) rows = 8;
                    if (cols > 12) cols = 12;
                    double rowStep = liftH2 / Math.Max(1, rows);
                    double colStep = webW / Math.Max(1, cols);
                    for (int r = 0; r < rows; r++)
                    {
                        // Each dot is centred in its cell by the +0.5 offset, so none sits on a
                        // lift edge or web boundary.
                        double yc = yClipTop + (r + 0.5) * rowStep;
                        for (int cc = 0; cc < cols; cc++)
                        {
                            double xc = wL + (cc + 0.5) * colStep;
                            DP.Circle(c, xc, yc, 0.8, SC.LinkClip);
                        }
                    }
                }
            }

            if (hasBE)
            {
                // The BE label leader starts near the left strip and uses row4Y, 75% down the
                // wall.
                double beLabelX = x0 + t + 4;
                DP.LeaderToLeft(c, beLabelX, row4Y, fhW - 6, row4Y,
                    $"BE {beN}×ø{beD}  R{stirD}@{stirSpc:F0}", SC.BarStarter);
            }

            // Callouts (right column)
            double callX = x0 + wallW + 6;
            // Callouts start 50 px below the wall bottom and are stacked 12 px apart. ln starts at
            // 14 so the first line clears the heading.
            double yc0 = yTop + wallH + 50;
            DP.Text(c, callX, yc0, "Shape codes:", 8.5, SC.Label, true);
            int ln = 14;

            // Any wall with more than one lift is labelled as lapped above the slab, whatever the
            // top lift's hook state.
            if (nLifts > 1)
            {
                DP.Text(c, callX, yc0 + ln, $"Web V  SC-20 + lap above slab", 8.5, SC.BarMain); ln += 12;
            }
            else
            {
                DP.Text(c, callX, yc0 + ln, hasWallAbove ? "Web V  SC-20 straight" : "Web V  SC-37 top hook", 8.5, SC.BarMain); ln += 12;
            }
            DP.Text(c, callX, yc0 + ln, "Lacers SC-37 (2× cranked)", 8.5, SC.Link); ln += 12;
            if (hasBE)
            {
                DP.Text(c, callX, yc0 + ln, nLifts > 1 ? "BE-V  SC-41 crank in slab" : hasWallAbove ? "BE-V  SC-20" : "BE-V  SC-37 top hook", 8.5, SC.BarStarter); ln += 12;
                DP.Text(c, callX, yc0 + ln, "BE links 99-60 + SC-85 X-tie", 8.5, SC.LinkClip); ln += 12;
                DP.Text(c, callX, yc0 + ln, "WC web clips  SC-85 grid", 8.5, SC.LinkClip); ln += 12;
            }
            if (hasFnd) DP.Text(c, callX, yc0 + ln, "Starters SC-37 from footing", 8.5, SC.BarStarter2);

            // Dims
            DP.DimH(c, x0, yTop + wallH + (hasFnd ? 28 : 22), x0 + wallW, $"L = {wallLen:F0} mm");
            DP.DimV(c, x0 - 30, yTop, yTop + wallH, $"h = {height:F0}");

            // Shear takes precedence over retaining; anything else is titled single layer.
            var titleTxt = isShear ? "Shear" : isRetaining ? "Retaining" : "Single Layer";
            DP.Text(c, x0, yTop - 16,
                $"{titleTxt} Wall {(vm?.MemberMark ?? "W1")}   t = {(vm?.ThicknessMm ?? 200):F0} mm   " +
                (nLifts > 1 ? $"{nLifts} lifts" : "single lift"), 10.5, SC.Label, true);
        }

        // ═══════════════════════════════════════════════════════════════
        // SECTION — PLAN — INSIDE / OUTSIDE convention (never left/right)
        // ═══════════════════════════════════════════════════════════════
        public static void DrawSection(Canvas c, WallRebarViewModel vm)
        {
            var (cw, ch) = DP.Setup(c);

            bool isShear = vm?.IsShearWall ?? true;
            bool isRetaining = vm?.IsRetainingWall ?? false;
            bool isSingleLayer = vm?.IsSingleLayer ?? false;
            string titleTxt = isShear ? "Shear" : isRetaining ? "Retaining" : "Single Layer";
            DP.Text(c, 8, 6, "PLAN — SECTION through " + titleTxt.ToLower() + " wall", 10.5, SC.Label, true);

            // Here t is the real thickness in mm (default 200), not the pixel inset used in
            // DrawElevation.
            double t = vm != null && vm.ThicknessMm > 0 ? vm.ThicknessMm : 200;
            double L = vm != null && vm.LengthMm > 0 ? vm.LengthMm : 5989;
            bool hasBE = isShear && (vm?.HasBoundaryElements ?? false);

            int vertBarN, lacerN;
            int insideMain = 16, outsideMain = 12;
            // Face selection mirrors DrawElevation: RetSwapFaces makes the outside values the
            // inside main ones.
            if (isRetaining)
            {
                bool swap = vm?.RetSwapFaces ?? false;
                insideMain = swap ? (vm?.RetOutsideMainDia ?? 16) : (vm?.RetInsideMainDia ?? 16);
                outsideMain = swap ? (vm?.RetInsideMainDia ?? 12) : (vm?.RetOutsideMainDia ?? 12);
                vertBarN = insideMain;
                lacerN = swap ? (vm?.RetOutsideLacerDia ?? 12) : (vm?.RetInsideLacerDia ?? 12);
            }
            else if (isSingleLayer)
            {
                vertBarN = vm?.SlMainDia ?? 12;
                lacerN = vm?.SlLacerDia ?? 10;
            }
            else
            {
                vertBarN = vm?.VertBarDia > 0 ? vm.VertBarDia : 12;
                lacerN = vm?.HorizBarDia > 0 ? vm.HorizBarDia : 10;
            }
            int beVertN = vm?.BeVerticalBars > 0 ? vm.BeVerticalBars : 4;
            int beVertD = vm?.BeVertBarDia > 0 ? vm.BeVertBarDia : 16;
            double coverMm = vm != null && vm.CoverNominalMm > 0 ? vm.CoverNominalMm : 35;

            // madeW is the drawn thickness in pixels, at most 120. madeH is the
            // length-to-thickness ratio capped at 8, and the drawn length is then limited to 6
            // thicknesses. For example, 5989 / 200 ≈ 29.9 gives cellW = 720 px when the canvas is
            // wide enough.
            double madeW = Math.Min(ch - 80, 120);
            double madeH = Math.Min(8, L / Math.Max(1, t));
            double cellW = Math.Min(cw - 80, madeW * Math.Min(madeH, 6));
            double startX = (cw - cellW) / 2;
            double startY = 32;
            // The cover band is 9% of the drawn thickness with a 5 px floor. It is not scaled from
            // coverMm, which is only printed as text.
            double cover = Math.Max(5, madeW * 0.09);

            // The BE strips take 14% of the drawn length, capped at 50 px, at each end.
            double beWSec = hasBE ? Math.Min(cellW * 0.14, 50) : 0;

            if (hasBE)
            {
                DP.Rect(c, startX, startY, beWSec, madeW, new SolidColorBrush(Color.FromRgb(50, 45, 35)), SC.LightGrey, 0.8);
                DP.HatchClipped(c, startX, startY, beWSec, madeW, 7, false);
                DP.Rect(c, startX + cellW - beWSec, startY, beWSec, madeW, new SolidColorBrush(Color.FromRgb(50, 45, 35)), SC.LightGrey, 0.8);
                DP.HatchClipped(c, startX + cellW - beWSec, startY, beWSec, madeW, 7, false);
            }

            DP.Rect(c, startX, startY, cellW, madeW, SC.Concrete, SC.LightGrey, 1.5);
            DP.HatchClipped(c, startX, startY, cellW, madeW, 9, false);
            DP.Line(c, startX + cover, startY, startX + cover, startY + madeW, SC.CoverLine, 0.6, true);
            DP.Line(c, startX + cellW - cover, startY, startX + cellW - cover, startY + madeW, SC.CoverLine, 0.6, true);
            DP.Line(c, startX, startY + cover, startX + cellW, startY + cover, SC.CoverLine, 0.4, true);
            DP.Line(c, startX, startY + madeW - cover, startX + cellW, startY + madeW - cover, SC.CoverLine, 0.4, true);

            double xWebL = startX + beWSec + cover;
            double xWebR = startX + cellW - beWSec - cover;
            double webW = Math.Max(0, xWebR - xWebL);
            // Between 3 and 14 web bars are drawn, roughly one per 14 px. With nBars ≥ 3 the step
            // never divides by zero.
            int nBars = Math.Max(3, Math.Min(14, (int)(webW / 14)));
            double webStep = webW / Math.Max(1, nBars - 1);

            // A single layer puts one row of bars at mid-depth; otherwise one row sits 4 px inside
            // the cover line at each face.
            if (isSingleLayer)
            {
                for (int i = 0; i < nBars; i++)
                {
                    double xc = xWebL + i * webStep;
                    DP.Circle(c, xc, startY + madeW / 2, 3.6, SC.BarMain);
                }
            }
            else
            {
                for (int i = 0; i < nBars; i++)
                {
                    double xc = xWebL + i * webStep;
                    DP.Circle(c, xc, startY + cover + 4, 3.2, SC.BarMain);
                    // Retaining walls colour the outside-face row differently so it matches the
                    // OUTSIDE label and the elevation colours.
                    DP.Circle(c, xc, startY + madeW - cover - 4, 3.2, isRetaining ? SC.BarOutsideFace : SC.BarMain);
                }
                if (isRetaining)
                {
                    DP.Text(c, startX + cellW + 4, startY + cover + 2, "INSIDE", 8.5, SC.BarMain);
                    DP.Text(c, startX + cellW + 4, startY + madeW - cover - 7, "OUTSIDE", 8.5, SC.BarOutsideFace);
                }
            }

            if (isSingleLayer)
                DP.Line(c, startX + cover, startY + madeW / 2 + 2, startX + cellW - cover, startY + madeW / 2 + 2, SC.Link, 0.9, true);
            else
            {
                DP.Line(c, startX + cover, startY + madeW / 2 - 5, startX + cellW - cover, startY + madeW / 2 - 5, SC.Link, 0.9, true);
                DP.Line(c, startX + cover, startY + madeW / 2 + 5, startX + cellW - cover, startY + madeW / 2 + 5, SC.Link, 0.9, true);
            }

            if (hasBE)
            {
                // As in the elevation, at most six BE bars are drawn. A single bar is centred
                // through off = 0.5, which avoids the division by nbVv − 1.
                int nbVv = Math.Min(beVertN, 6);
                double xbl = startX + cover + 2;
                double xbr = startX + beWSec - cover - 2;
                double xbrR = startX + cellW - beWSec + cover + 2;
                double xbrRend = startX + cellW - cover - 2;
                for (int bi = 0; bi < nbVv; bi++)
                {
                    // off runs from 0 to 1 across the strip's inner width, so the left and right
                    // strips place their bars at matching fractions.
                    double off = nbVv == 1 ? 0.5 : ((double)bi / (nbVv - 1));
                    double bx = xbl + off * (xbr - xbl);
                    double bxr = xbrR + off * (xbrRend - xbrR);
                    DP.Circle(c, bx, startY + cover + 4, 4, SC.BarStarter);
                    DP.Circle(c, bx, startY + madeW - cover - 4, 4, SC.BarStarter);
                    DP.Circle(c, bxr, startY + cover + 4, 4, SC.BarStarter);
                    DP.Circle(c, bxr, startY + madeW - cover - 4, 4, SC.BarStarter);
                }

                // The stirrup parameter is 30% of the strip's inner width capped at 8. The +1 and
                // −1 arguments are passed for the left and right strips respectively.
                double stW = Math.Min(8, (beWSec - 2 * cover) * 0.3);
                DP.RoundedStirrup(c, startX + cover, startY + cover,
                    beWSec - 2 * cover, madeW - 2 * cover, stW, +1, SC.BarStarter, 1.6);
                DP.RoundedStirrup(c, startX + cellW - beWSec + cover, startY + cover,
                    beWSec - 2 * cover, madeW - 2 * cover, stW, -1, SC.BarStarter, 1.6);
            }

            DP.DimH(c, startX, startY + madeW + 14, startX + cellW, $"L = {L:F0}");
            DP.DimV(c, startX - 18, startY, startY + madeW, $"t = {t:F0}");
            DP.Text(c, startX + cellW + 8, startY + 4, $"cov {coverMm:F0}", 8.5, SC.Dim);

            // The legend row sits 28 px below the section. lx advances 120 or 130 px per entry so
            // the swatches and texts do not overlap.
            double yLeg = startY + madeW + 28;
            double lx = startX;
            if (isSingleLayer)
            {
                DP.Circle(c, lx, yLeg + 4, 3.5, SC.BarMain);
                DP.Text(c, lx + 9, yLeg, $"Centre main ø{vertBarN:F0}", 8.5, SC.BarMain); lx += 130;
                DP.Circle(c, lx, yLeg + 4, 3.5, SC.Link);
                DP.Text(c, lx + 9, yLeg, $"Lacer ø{lacerN:F0} (2× SC-37)", 8.5, SC.Link);
            }
            else if (isRetaining)
            {
                DP.Circle(c, lx, yLeg + 4, 3.5, SC.BarMain);
                DP.Text(c, lx + 9, yLeg, $"Inside main ø{insideMain:F0}", 8.5, SC.BarMain); lx += 120;
                DP.Circle(c, lx, yLeg + 4, 3.5, SC.BarOutsideFace);
                DP.Text(c, lx + 9, yLeg, $"Outside main ø{outsideMain:F0}", 8.5, SC.BarOutsideFace); lx += 130;
                DP.Circle(c, lx, yLeg + 4, 3.5, SC.Link);
                DP.Text(c, lx + 9, yLeg, "Lacers (2× SC-37)", 8.5, SC.Link);
            }
            else
            {
                DP.Circle(c, lx, yLeg + 4, 3.5, SC.BarMain);
                DP.Text(c, lx + 9, yLeg, $"Web vert ø{vertBarN:F0} (SC-20)", 8.5, SC.BarMain); lx += 130;
                DP.Circle(c, lx, yLeg + 4, 3.5, SC.Link);
                DP.Text(c, lx + 9, yLeg, $"Lacer ø{lacerN:F0} (2× SC-37)", 8.5, SC.Link); lx += 130;
                // The BE legend entry appears only in the final branch; shear walls are the only
                // type that reach it with hasBE true.
                if (hasBE)
                {
                    DP.Circle(c, lx, yLeg + 4, 4, SC.BarStarter);
                    DP.Text(c, lx + 9, yLeg, $"BE ø{beVertD} + SC 99-60", 8.5, SC.BarStarter);
                }
            }
        }
    }
}
