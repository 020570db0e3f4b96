/*
 * Turns a wall description into a bar schedule. Design sends retaining walls and single-layer
 * walls to their own builders. Every other wall goes through the per-lift builder; if no lifts are
 * given and the height exceeds 1 mm, one full-height lift is made first, otherwise a one-shot
 * single-lift builder is used. Each builder appends RebarDefinition entries (mark, shape code,
 * legs, count, cutting length) to one RebarOutput, and the lift builders stamp each lift's bars
 * with its Z bounds. Lengths are rounded up by RndUp and laps and anchorages come from
 * AnchorageRules. Optional stock-length splicing runs after all bars exist, and the area and ratio
 * fields are filled last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenvaRix.Core.Codes;
using RenvaRix.Core.Models;
using RenvaRix.Core.Geometry;
using RenvaRix.Core.Rules;

namespace RenvaRix.Core.Engines;

/// <summary>
/// Holds no fields, so one instance can be reused for any number of walls. The design methods read
/// only the input they are given and build a fresh RebarOutput each time.
/// </summary>
public class WallRebarEngine
{
    /// <summary>
    /// Wall type is checked before any lift handling, so retaining and single-layer walls never
    /// reach the synthesis below; those builders make their own default lift. Worked: HeightMm 3000
    /// with no lifts gives one lift from 0 to 3000 that is both top and bottom, so DesignMultiLift
    /// emits V1-L1, V2-L1 and so on. HeightMm 0 with no lifts goes to DesignSingleLift.
    /// </summary>
    public RebarOutput Design(WallRebarInput input)
    {
        // RetainingWall and SingleLayer use dedicated engines.
        if (input.WallType == WallType.RetainingWall) return DesignRetainingWall(input);
        if (input.WallType == WallType.SingleLayer)   return DesignSingleLayerWall(input);

        // Multi-lift mode: if caller didn't provide Lifts but HeightMm > 0, synthesise a
        // single lift so the multi-lift path runs (generates per-lift marks V1-L1, etc.).
        if (input.Lifts == null || input.Lifts.Count == 0)
        {
            // The threshold is 1 mm, not 0. A height of 1 or less, including any fractional value,
            // leaves Lifts empty, and the wall falls through to DesignSingleLift.
            if (input.HeightMm > 1)
            {
                // The list is assigned onto input.Lifts itself, which is what the check below and
                // DesignMultiLift read. Because the one lift is both bottom and top, it receives
                // the foundation starters and the top-lift end treatment in the same pass.
                input.Lifts = new List<WallLiftInput> {
                    new WallLiftInput
                    {
                        Index = 0,
                        ZBottomMm = 0,
                        ZTopMm = input.HeightMm,
                        IsBottomLift = true,
                        IsTopLift = true
                    }
                };
            }
        }

        // Reached with either the caller's lifts or the synthesised one. Only an input with no
        // lifts and a height of 1 mm or less uses the single-lift builder.
        if (input.Lifts != null && input.Lifts.Count > 0)
            return DesignMultiLift(input);
        return DesignSingleLift(input);
    }

    /// <summary>
    /// Designs the whole wall as one piece: straight SC-20 verticals on two faces, straight SC-20
    /// horizontals on two faces, then boundary elements if requested, splicing and the ratio stamp.
    /// Marks here are plain V1, V2, H1 and H2, with no lift tag, and no lift bounds are written on
    /// the bars or the output.
    /// </summary>
    private RebarOutput DesignSingleLift(WallRebarInput input)
    {
        var out_ = new RebarOutput { MemberMark = input.MemberMark, IsNominal = input.NominalMode };
        double t = input.ThicknessMm;
        double ht = input.HeightMm;
        double lg = input.LengthMm;
        double cov = input.Cover.CoverNominal;

        // ── Bar sizes ──────────────────────────────────────────────────
        int vDia = input.VertBarDiaMm > 0 ? input.VertBarDiaMm : AutoWallDia(t);
        int hDia = input.HorizBarDiaMm > 0 ? input.HorizBarDiaMm : Math.Max(8, vDia - 2);

        // Default spacing is three times the thickness capped at 200 mm. Any wall thicker than
        // about 67 mm therefore gets 200, while a 50 mm wall would get 150.
        double sV = input.VertSpacingMm > 0 ? input.VertSpacingMm : Math.Min(3 * t, 200);
        double sH = input.HorizSpacingMm > 0 ? input.HorizSpacingMm : Math.Min(3 * t, 200);

        // With boundary elements, the web is what remains after one BE length is removed from each
        // end, but never less than 40 % of the wall. lg 3000 with BeLengthMm 600 gives max(1800,
        // 1200) = 1800. lg 1000 with BeLengthMm 400 gives max(200, 400) = 400.
        double webLen = input.BoundaryCondition == WallBoundaryCondition.WithBoundaryElements
            ? Math.Max(lg - 2 * input.BeLengthMm, lg * 0.4)
            : lg;

        // ld gives the end anchorage of the horizontal bars and l0 the lap of the verticals. Both
        // are computed from the vertical bar diameter. The trailing true argument is passed
        // through to AnchorageRules unchanged.
        double ld = AnchorageRules.DesignAnchorageLength(input.Concrete, input.Grade, vDia, true);
        double l0 = AnchorageRules.LapLength(input.Concrete, input.Grade, vDia);

        // ── Vertical bars: 2 faces (F1 & F2) ───────────────────────────
        int nVert = (int)Math.Ceiling(webLen / sV) + 1;
        // nVert above counts the spaces plus one end bar, so webLen 1800 at 200 gives 9 + 1 = 10
        // bars per face. Each vertical runs the full height plus one lap, rounded up to 50 mm:
        // 3000 + 480 = 3480 becomes 3500.
        double vLen = RndUp(ht + l0, 50);

        // Face 1 and face 2 are separate marks with identical geometry and count. LinkDiaMm
        // records the horizontal bar diameter on each vertical mark.
        out_.Bars.Add(new RebarDefinition
        {
            BarMark = "V1",
            Zone = "Web-Vertical F1 (SC-20)",
            Diameter = (BarDiameter)vDia,
            Grade = input.Grade, ShapeCode = "20",
            Count = nVert,
            A = vLen, CuttingLength = vLen,
            Spacing = sV, LinkDiaMm = hDia,
            Note = $"Web vertical face 1 @ {sV:F0} c/c. Cl. 9.6.2."
        });
        // Differs from V1 only in mark, zone and note text, so a change to the face-1 geometry
        // must be made here as well.
        out_.Bars.Add(new RebarDefinition
        {
            BarMark = "V2",
            Zone = "Web-Vertical F2 (SC-20)",
            Diameter = (BarDiameter)vDia,
            Grade = input.Grade, ShapeCode = "20",
            Count = nVert,
            A = vLen, CuttingLength = vLen,
            Spacing = sV, LinkDiaMm = hDia,
            Note = $"Web vertical face 2 @ {sV:F0} c/c."
        });
        out_.CodeReferences.Add("SANS 51992-1 Cl. 9.6.2 — wall vertical reinforcement");

        // ── Horizontal bars: 2 faces ───────────────────────────────────
        int nHoriz = (int)Math.Ceiling(ht / sH) + 1;
        // Rows run over the full height, so 3000 at 200 gives ceil(15) + 1 = 16 per face. Each
        // horizontal spans the web plus an anchorage length ld at each end, rounded up to 25 mm.
        // With webLen 1800 and ld 400 that is 2600.
        double hLen = RndUp(webLen + 2 * ld, 25);

        // Horizontals carry no LinkDiaMm. H1 and H2 share count, length and spacing.
        out_.Bars.Add(new RebarDefinition
        {
            BarMark = "H1",
            Zone = "Web-Horizontal F1 (SC-20)",
            Diameter = (BarDiameter)hDia,
            Grade = input.Grade, ShapeCode = "20",
            Count = nHoriz,
            A = hLen, CuttingLength = hLen,
            Spacing = sH,
            Note = $"Web horizontal face 1 @ {sH:F0} c/c. Cl. 9.6.3."
        });
        out_.Bars.Add(new RebarDefinition
        {
            BarMark = "H2",
            Zone = "Web-Horizontal F2 (SC-20)",
            Diameter = (BarDiameter)hDia,
            Grade = input.Grade, ShapeCode = "20",
            Count = nHoriz,
            A = hLen, CuttingLength = hLen,
            Spacing = sH,
            Note = $"Web horizontal face 2 @ {sH:F0} c/c."
        });
        out_.CodeReferences.Add("SANS 51992-1 Cl. 9.6.3 — wall horizontal reinforcement");

        // ── Boundary elements ──────────────────────────────────────────
        if (input.BoundaryCondition == WallBoundaryCondition.WithBoundaryElements)
            DesignBoundaryElements(input, out_, ht, cov, l0);

        // ── Retaining wall extras ──────────────────────────────────────
        if (input.WallType == WallType.RetainingWall)
        {
            out_.Warnings.Add("Retaining wall: add diagonal corner bars at openings per Cl. 9.6.");
        }

        // Apply stock-length splitting
        if (input.StockLength.HasValue)
            SplicingEngine.Apply(out_, input.StockLength.Value, input.Concrete, input.Grade, input.LengthMm);

        // Runs after splicing and after every bar is added. It reads only the vertical spacing,
        // the diameter and the thickness, so it adds no bars and does not depend on how bars were
        // spliced.
        StampReinforcementRatio(input, out_, sV, vDia, t);
        return out_;
    }

    /// <summary>
    /// Multi-lift wall design. Geometry is reused per lift; each lift emits its own
    /// uniquely-marked vertical (V1-L1, V2-L1, …), lacer (H1-L1, H2-L1, …), web clip and
    /// optional boundary-element bars. Bottom lifts over a foundation get SC-37 starters;
    /// top-lift verticals without a wall above carry an L-bar (SC-37) hook into the slab
    /// and no lap.
    /// </summary>
    private RebarOutput DesignMultiLift(WallRebarInput input)
    {
        // One output collects every lift's bars in lift order. Each lift's share of the list is
        // tracked by barStart so that it can be stamped with that lift's bounds.
        var output = new RebarOutput { MemberMark = input.MemberMark, IsNominal = input.NominalMode };
        var t = input.ThicknessMm;
        var wallW = input.LengthMm;
        var cov = input.Cover.CoverNominal;

        // Bar sizes
        var vDia = input.VertBarDiaMm > 0 ? input.VertBarDiaMm : AutoWallDia(t);
        var hDia = input.HorizBarDiaMm > 0 ? input.HorizBarDiaMm : Math.Max(8, vDia - 2);
        // Sizes and spacings resolve exactly as in DesignSingleLift, so a wall gets the same bar
        // choice on either path. They are fixed once here and reused unchanged for every lift.
        var sV   = input.VertSpacingMm > 0 ? input.VertSpacingMm : Math.Min(3 * t, 200);
        var sH   = input.HorizSpacingMm > 0 ? input.HorizSpacingMm : Math.Min(3 * t, 200);

        // Uses the same 40 % floor on the web width as the single-lift path. It feeds the vertical
        // count, the web-clip grid and the starters.
        var webW = input.BoundaryCondition == WallBoundaryCondition.WithBoundaryElements
            ? Math.Max(wallW - 2 * input.BeLengthMm, wallW * 0.4)
            : wallW;

        var ld = AnchorageRules.DesignAnchorageLength(input.Concrete, input.Grade, vDia, true);
        var l0 = AnchorageRules.LapLength(input.Concrete, input.Grade, vDia);

        // Crank length passed on to the boundary-element bars, rounded up to 5 mm.
        var beVertDia = Math.Max(input.VertBarDiaMm, Math.Max(input.BeVertBarDiaMm, 16));
        // beVertDia is the largest of the web vertical diameter, the BE vertical diameter and 16.
        // crank is the largest of 1.5·cov, 8·beVertDia and 100, rounded up to 5. With cov 40 and
        // beVertDia 16 that is max(60, 128, 100) = 128, giving 130.
        var crank = RndUp(Math.Max(Math.Max(1.5 * cov, 8.0 * beVertDia), 100.0), 5);
        // Computed once and reused for every lift, for both faces and for the coverage test when a
        // top lift is split by the footprint of the wall above.
        var nVert = (int)Math.Ceiling(webW / sV) + 1;

        // webL is the BE length when boundary elements exist and 0 otherwise. It is written to
        // bars as WallBeLengthMm and also serves as the first bar position in the split test.
        bool hasBE = input.BoundaryCondition == WallBoundaryCondition.WithBoundaryElements;
        double webL = hasBE ? input.BeLengthMm : 0.0;

        // Lifts are processed in list order. Their tags come from Index + 1, not from position, so
        // two lifts with the same Index produce identical marks.
        foreach (var L_ in input.Lifts)
        {
            var liftH = L_.HeightMm;
            // A lift with zero or negative height produces nothing, not even a note, and its bars
            // are not counted anywhere.
            if (liftH <= 0) continue;

            // Worked: Index 2 gives liftNum 3 and tag L3, so the marks read V1-L3, H1-L3 and
            // WC-L3.
            int liftNum = L_.Index + 1;
            string liftTag = $"L{liftNum}";

            // Filtered-out lift (Batch by Filter): this storey has no model element so
            // we don't emit bars for it, only a note.
            if (L_.Skip)
            {
                output.Notes.Add($"Lift {liftTag} skipped by Batch by Filter — level not in selection.");
                continue;
            }

            // Records where this lift's bars begin in the shared list. The stamping loop at the
            // end of the iteration can then tag every bar added since, including BE bars and
            // starters added by helpers.
            int barStart = output.Bars.Count;
            // True only for the top lift when there is no wall above. Every other lift, including
            // a top lift under a wall, laps upward.
            bool topNoContinuation = L_.IsTopLift && !input.HasWallAbove;

            // Top-lift verticals without a wall above: SC-37 L-bar, bend point 50 mm
            // below the slab top, hook leg = t − 2·cov inside the slab.
            string vShape = topNoContinuation ? "37" : "20";
            // Worked for an L-bar lift: liftH 3000, cov 40 and t 200 give vA = 2910 and vB = 120,
            // so vLen = RndUp(3030, 25) = 3050. For lapping lifts both legs are 0, and A takes
            // vLen when the bar is added.
            double vA = topNoContinuation ? RndUp(liftH - cov - 50, 5) : 0;   // storey leg
            double vB = topNoContinuation ? RndUp(t - 2 * cov, 5) : 0;        // hook leg inside slab
            // A top lift under a wall above laps through the slab thickness + l0.
            double tsLapAbove = L_.IsTopLift && input.HasWallAbove && L_.SlabAboveThicknessMm > 0
                ? L_.SlabAboveThicknessMm : 0.0;
            // A lapping bar runs the lift height, plus the slab thickness when lapping into a wall
            // above, plus l0, rounded up to 25. liftH 3000, slab 250 and l0 480 give 3750; without
            // a slab, 3480 becomes 3500. The excess over liftH becomes WallThroughSlabLapMm.
            double vLen = topNoContinuation ? RndUp(vA + vB, 25) : RndUp(liftH + tsLapAbove + l0, 25);

            var v1Mark = $"V1-{liftTag}";
            var v1Zone = topNoContinuation
                ? $"Web-Vertical {liftTag} F1 (SC-{vShape} L-bar)"
                : $"Web-Vertical {liftTag} F1 (SC-20)";
            // The note follows the same three-way choice as the length: L-bar, lap through a slab,
            // or plain lap. The F2 note is produced later by swapping F1 for F2 in this text.
            var v1Note = topNoContinuation
                ? $"Web vertical F1 top lift: SC-37 L-bar, bend point 50mm below slab top, hook leg = t − 2·cov = {vB:F0}mm inside slab. {liftH:F0} mm lift."
                : tsLapAbove > 0
                    ? $"Web vertical F1 lift {liftNum}: SC-20 straight, laps THROUGH {tsLapAbove:F0}mm slab + l0 into wall above. {liftH:F0} mm lift."
                    : $"Web vertical F1 lift {liftNum}: SC-20 straight + l0 lap to lift above. {liftH:F0} mm lift.";

            // If a wall above covers only part of this lift's plan, split each vertical
            // into per-segment bars — segments with wall above keep SC-20 with the lap;
            // segments with no wall above get an SC-37 hook into the slab.
            bool splitDone = false;
            // The split is tried only for a top lift with a wall above, a non-empty footprint list
            // and at least two verticals. Two verticals are needed so that stepU below has a
            // non-zero divisor.
            if (!topNoContinuation && L_.IsTopLift && input.HasWallAbove &&
                input.WallAboveFootprintU is { Count: > 0 } && nVert >= 2)
            {
                // Bar positions along the wall, u, run from wallStart to the mirrored point at the
                // far end: webL when BEs exist, otherwise cover. wallW 3000, cov 40 and nVert 16
                // give positions 40 to 2960 at 2920 / 15 ≈ 194.7 mm.
                double wallStart = webL > 0 ? webL : cov;
                double wallEnd   = wallW - wallStart;
                double stepU     = (wallEnd - wallStart) / (nVert - 1);
                // These use the same hook geometry as vA and vB. They are needed because
                // topNoContinuation is false on this path, so vA and vB are 0 here.
                double splitHookA = RndUp(liftH - cov - 50, 5);
                double splitHookB = RndUp(t - 2 * cov, 5);

                // Adds one mark for a run of neighbouring verticals on one face. Hook runs use the
                // SC-37 legs and have no lap. Lapping runs reuse vLen as a straight bar, so their
                // through-slab lap is vLen − liftH. Marks carry a segment suffix, such as V1-L2-3,
                // and each bar records its u range.
                void AddSplitSegment(string face, double uStart, double uEnd, int segN, bool isHook, int seg)
                {
                    string segShape = isHook ? "37" : "20";
                    double segA = isHook ? splitHookA : vLen;
                    double segB = isHook ? splitHookB : 0;
                    double segLen = isHook ? RndUp(splitHookA + splitHookB, 25) : vLen;
                    // For lap segments this is the same excess as the unsplit bar: 3750 − 3000 =
                    // 750 in the slab example.
                    double segLap = isHook ? 0 : vLen - liftH;
                    string segNote = isHook
                        ? $"Web vertical {face} lift {liftNum} seg{seg}: SC-37 hook — no wall above this stretch (u {uStart:F0}-{uEnd:F0}mm)."
                        : $"Web vertical {face} lift {liftNum} seg{seg}: SC-20 laps {(tsLapAbove > 0 ? $"THROUGH {tsLapAbove:F0}mm slab + " : "")}l0 into wall above (u {uStart:F0}-{uEnd:F0}mm).";
                    output.Bars.Add(new RebarDefinition
                    {
                        BarMark = $"V{(face == "F1" ? "1" : "2")}-{liftTag}-{seg}",
                        Zone = $"Web-Vertical {liftTag} {face} (SC-{segShape} {(isHook ? "hook/no-wall-above" : "lap-up")})",
                        Diameter = (BarDiameter)vDia,
                        Grade = input.Grade, ShapeCode = segShape,
                        Count = segN,
                        A = segA, B = segB,
                        CuttingLength = segLen,
                        Spacing = sV,
                        Note = segNote,
                        LinkDiaMm = hDia,
                        WallUStartMm = uStart,
                        WallUEndMm = uEnd,
                        WallThroughSlabLapMm = segLap,
                    });
                }

                // Each vertical counts as covered when its u position lies inside any footprint
                // interval, with both ends inclusive. anyCov and anyNone record whether each kind
                // occurs at least once.
                bool[] covered = new bool[nVert];
                bool anyCov = false, anyNone = false;
                for (int i = 0; i < nVert; i++)
                {
                    double uU = wallStart + i * stepU;
                    bool isCovered = false;
                    foreach (var (stu, enu) in input.WallAboveFootprintU)
                    {
                        if (uU >= stu && uU <= enu) { isCovered = true; break; }
                    }
                    covered[i] = isCovered;
                    if (isCovered) anyCov = true; else anyNone = true;
                }

                // Only a mixed result splits. If every bar is covered, or none is, splitDone stays
                // false and the unsplit lapping SC-20 bars are emitted, since topNoContinuation is
                // false on this path.
                if (anyCov && anyNone)
                {
                    // Scans for maximal runs of equal coverage. Worked: covered = [T, T, F, F, T]
                    // gives segment 1 (bars 0–1, lap), segment 2 (bars 2–3, hook) and segment 3
                    // (bar 4, lap). Each segment is emitted on F1 and then F2 with the same number
                    // and count, so the counts add up to nVert on each face.
                    int segCount = 0;
                    int runFirst = 0;
                    while (runFirst < nVert)
                    {
                        int runLast = runFirst;
                        while (runLast + 1 < nVert && covered[runLast + 1] == covered[runFirst]) runLast++;
                        segCount++;
                        double uStart = wallStart + runFirst * stepU;
                        double uEnd   = wallStart + runLast * stepU;
                        int    segN   = runLast - runFirst + 1;
                        AddSplitSegment("F1", uStart, uEnd, segN, !covered[runFirst], segCount);
                        AddSplitSegment("F2", uStart, uEnd, segN, !covered[runFirst], segCount);
                        runFirst = runLast + 1;
                    }
                    splitDone = true;
                }
            }

            // Without a split, each face gets one mark covering all nVert verticals. A is the
            // storey leg for an L-bar and the full length for a straight bar; B stays 0 for
            // straight bars.
            if (!splitDone)
            {
                // Vertical F1
                output.Bars.Add(new RebarDefinition
                {
                    BarMark = v1Mark,
                    Zone = v1Zone,
                    Diameter = (BarDiameter)vDia,
                    Grade = input.Grade, ShapeCode = vShape,
                    Count = nVert,
                    A = topNoContinuation ? vA : vLen,
                    B = vB,
                    CuttingLength = vLen,
                    Spacing = sV,
                    Note = v1Note,
                    LinkDiaMm = hDia,
                    WallBeLengthMm = webL,
                    WallThroughSlabLapMm = topNoContinuation ? 0 : (vLen - liftH),
                });

                // Vertical F2 — same geometry as F1.
                output.Bars.Add(new RebarDefinition
                {
                    BarMark = $"V2-{liftTag}",
                    Zone = v1Zone.Replace("F1", "F2"),
                    Diameter = (BarDiameter)vDia,
                    Grade = input.Grade, ShapeCode = vShape,
                    Count = nVert,
                    A = topNoContinuation ? vA : vLen,
                    B = vB,
                    CuttingLength = vLen,
                    Spacing = sV,
                    Note = v1Note.Replace("F1", "F2"),
                    LinkDiaMm = hDia,
                    WallBeLengthMm = webL,
                    WallThroughSlabLapMm = topNoContinuation ? 0 : (vLen - liftH),
                });
            }

            // ── Lacers: SC-37 L-bars on each face, cranked toward the wall centreline ──
            int nLacer = (int)Math.Ceiling(liftH / sH) + 1;
            // Leg A uses the full wall length, not the web width, halved plus 25 lacer diameters.
            // Leg B is half the core depth. Worked: wallW 3000 and hDia 10 give A = 1750; t 200
            // and cov 40 give B = 60; 1810 rounds to 1825. The row count uses lift height, so 3000
            // at 200 gives 16.
            double lacerA = RndUp(wallW / 2.0 + 25.0 * hDia, 25);
            // The core depth t − 2·cov is floored at 50 before halving, so leg B is never below
            // 25.
            double lacerB = RndUp(Math.Max(t - 2 * cov, 50.0) / 2.0, 5);
            double lacerTotalL = RndUp(lacerA + lacerB, 25);

            // Lacers are never split by the footprint of the wall above and have the same shape on
            // every lift. Only their count changes with the lift height.
            output.Bars.Add(new RebarDefinition
            {
                BarMark = $"H1-{liftTag}",
                Zone = $"Web-Lacer {liftTag} F1 (SC-37 cranked to centreline)",
                Diameter = (BarDiameter)hDia,
                Grade = input.Grade, ShapeCode = "37",
                Count = nLacer,
                A = lacerA, B = lacerB,
                CuttingLength = lacerTotalL,
                Spacing = sH,
                Note = $"Web lacer F1 lift {liftNum} — SC-37 L-bar, leg {lacerA:F0} along face + {lacerB:F0} cranked toward wall centreline. {sH:F0} c/c.",
                WallBeLengthMm = webL,
            });
            // Same geometry and count as H1. The two faces differ only in mark, zone and note.
            output.Bars.Add(new RebarDefinition
            {
                BarMark = $"H2-{liftTag}",
                Zone = $"Web-Lacer {liftTag} F2 (SC-37 cranked to centreline)",
                Diameter = (BarDiameter)hDia,
                Grade = input.Grade, ShapeCode = "37",
                Count = nLacer,
                A = lacerA, B = lacerB,
                CuttingLength = lacerTotalL,
                Spacing = sH,
                Note = $"Web lacer F2 lift {liftNum} — SC-37 L-bar pairs with F1, cranks meeting at centreline. {sH:F0} c/c.",
                WallBeLengthMm = webL,
            });

            // Boundary elements for this lift.
            if (hasBE)
                AddLiftBoundaryElements(input, output, L_, cov, l0, ld, crank);

            // Web-clip grid (SC-85) tying the two faces together.
            // Skipped for SingleLayer because the bar IS the wall core (no second face).
            if (input.WebClipSpacingMm > 0 && input.WallType != WallType.SingleLayer)
            {
                // Rows and columns are ceilings of lift height and web width over the clip pitch,
                // each at least 1. liftH 3000 and webW 3000 at 600 give a 5 × 5 grid of 25 clips.
                double webClipStep = input.WebClipSpacingMm;
                int webClipRows = Math.Max(1, (int)Math.Ceiling(liftH / webClipStep));
                int webClipCols = Math.Max(1, (int)Math.Ceiling(webW / webClipStep));
                int webClipQty  = webClipRows * webClipCols;
                // Length = web_thickness − 2·cov + 2·max(8·hook_dia, 75).
                int webClipDia = t < 180 ? 8 : Math.Max(8, Math.Min(10, hDia));
                double webClipLen = RndUp(t - 2 * cov + 2 * Math.Max(8 * webClipDia, 75), 25);
                output.Bars.Add(new RebarDefinition
                {
                    BarMark = $"WC-{liftTag}",
                    Zone = $"Web Clips {liftTag} (SC-85)",
                    Diameter = (BarDiameter)webClipDia,
                    Grade = input.Grade, ShapeCode = "85",
                    Count = webClipQty,
                    A = RndUp(t - 2 * cov, 5), CuttingLength = webClipLen,
                    Spacing = webClipStep,
                    Note = $"Web clips lift {liftNum} (SC-85) tying both " +
                           $"faces — grid {webClipCols}×{webClipRows} = {webClipQty} clips " +
                           $"at {webClipStep:F0} c/c both ways.",
                    WallBeLengthMm = webL,
                });
            }

            // Bottom lift: SC-37 starters from the foundation.
            if (L_.IsBottomLift && input.HasFoundationBelow && !input.SuppressBottomStarters)
            {
                // Receives the web width. The helper recomputes the vertical count from it, so
                // there is one starter per unsplit vertical position on each face.
                AddBottomStarters(input, output, vDia, sV, webW, l0, hasBE);
            }

            // Stamp every bar emitted during this iteration with the lift bounds.
            for (int i = barStart; i < output.Bars.Count; i++)
            {
                // Applies to every bar added since barStart, including BE bars and starters, so
                // every multi-lift bar carries the bounds of the lift that produced it.
                output.Bars[i].LiftZBottomMm = L_.ZBottomMm;
                output.Bars[i].LiftZTopMm    = L_.ZTopMm;
            }
        }

        // ── Top-level reference line items ────────────────────────────
        output.CodeReferences.Add("SANS 51992-1 Cl. 9.6.2 — wall vertical reinforcement (per-lift)");
        output.CodeReferences.Add("SANS 51992-1 Cl. 9.6.3 — wall horizontal reinforcement (per-lift)");
        // Clause lines are added once for the whole wall after all lifts, so repeated lifts do not
        // duplicate them.
        if (input.HasFoundationBelow)
            output.CodeReferences.Add("SANS 51992-1 Cl. 8.4 — anchorage of starter bars into foundation");
        // Any() walks the lifts, but the result depends only on whether some lift is a top lift
        // while HasWallAbove is false.
        if (input.Lifts.Any(L_ => L_.IsTopLift && !input.HasWallAbove))
            output.CodeReferences.Add("SANS 51992-1 Cl. 9.6.2 — top-storey L-bar (SC-37) hook into roof slab");

        // Single-lift walls also carry the lift bounds on the output itself.
        if (input.Lifts.Count == 1)
        {
            // With more than one lift, the output-level bounds are left unset here, and the
            // per-bar bounds carry the lift information instead.
            output.LiftZBottomMm = input.Lifts[0].ZBottomMm;
            output.LiftZTopMm    = input.Lifts[0].ZTopMm;
        }

        if (input.WallType == WallType.RetainingWall)
            output.Warnings.Add("Retaining wall: add diagonal corner bars at openings per Cl. 9.6.");

        // Stock-length splicing pass.
        if (input.StockLength.HasValue)
            SplicingEngine.Apply(output, input.StockLength.Value, input.Concrete, input.Grade, input.LengthMm);

        // The ratio is written after splicing and is based on the web vertical spacing and
        // diameter only; BE bars and starters do not enter it.
        StampReinforcementRatio(input, output, sV, vDia, t);
        return output;
    }

    // AddLiftBoundaryElements — BE bars for one lift.
    //
    // Emits (per lift):
    //   BE-V-L-Ln / BE-V-R-Ln          verticals at each end (SC-37 hook or SC-41 cranked lap)
    //   BE-ST-L-Ln / BE-ST-R-Ln        SC 99-60 closed outer links
    //   BE-IL{k}-L-Ln / BE-IL{k}-R-Ln  SC 99-60 inner links for multi-row BEs
    //   BE-XT-L-Ln / BE-XT-R-Ln        SC-85 cross-ties for an unpaired middle row
    private static void AddLiftBoundaryElements(
        WallRebarInput input, RebarOutput output, WallLiftInput lift,
        double cov, double l0, double ld, double crank)
    {
        // Minimums apply before any geometry: BE verticals at least 12, links at least 8, at least
        // 4 bars per end, and link spacing 100 when none is given. The same minimums are used by
        // AddBottomStarters for the BE starters.
        var beVertN   = Math.Max(12, input.BeVertBarDiaMm);
        var beStirN   = Math.Max(8,  input.BeStirrupDiaMm);
        var nVertPer  = Math.Max(4,  input.BeVerticalBars);
        var beL       = input.BeLengthMm;
        var t         = input.ThicknessMm;
        var beStirS   = input.BeStirrupSpacingMm > 0 ? input.BeStirrupSpacingMm : 100;
        var liftH     = lift.HeightMm;
        int liftNum   = lift.Index + 1;
        var liftTag   = $"L{liftNum}";
        // When true, both ends always hook and all crank quantities below are 0. Otherwise each
        // end is judged separately by BeEndHook.
        var topNoContinuation = lift.IsTopLift && !input.HasWallAbove;

        // Decide per BE end whether its verticals hook into the slab.
        //   Top lift + !HasWallAbove                      → hook
        //   Non-top lifts                                 → never hook
        //   Top lift + wall above, no footprint given     → lap into wall above
        //   Top lift + wall above footprint               → hook only where the end is not covered
        bool BeEndHook(double uMid)
        {
            if (topNoContinuation) return true;
            if (!lift.IsTopLift) return false;
            if (input.WallAboveFootprintU == null || input.WallAboveFootprintU.Count == 0) return false;
            // An end counts as covered when its midpoint lies inside any footprint interval, with
            // both ends inclusive. One covering interval is enough to give a lap.
            foreach (var (stu, enu) in input.WallAboveFootprintU)
                if (uMid >= stu && uMid <= enu) return false;
            return true;
        }

        // Cranked (SC-41) lap geometry for BE verticals continuing into the wall above.
        double crankOffset = topNoContinuation ? 0 : 2.0 * beVertN;
        double crankRise   = topNoContinuation ? 0 : 12.0 * beVertN;
        double crankDiag   = topNoContinuation ? 0 : Math.Sqrt(crankOffset * crankOffset + crankRise * crankRise);
        // When the lift gives no slab thickness, 250 mm is assumed for both the lower-leg and the
        // upper-leg lengths.
        double slabAbove   = lift.SlabAboveThicknessMm > 0 ? lift.SlabAboveThicknessMm : 250;
        double topA        = topNoContinuation ? RndUp(liftH - cov - 50, 5) : 0;
        double topB        = topNoContinuation ? RndUp(t - 2 * cov, 5) : 0;
        // Worked for a lapping lift with liftH 3000, cov 40, beVertN 16 and the 250 default: lower
        // leg 3000 − 250 − 40 = 2710; upper leg max(800, 250 − 192 + 800) = 858. The total is
        // RndUp(2710 + 194.7 + 858, 25) = 3775.
        double lowerLeg    = topNoContinuation ? topA : liftH - slabAbove - cov;
        double upperLeg    = topNoContinuation ? topB : Math.Max(50.0 * beVertN, slabAbove - crankRise + 50.0 * beVertN);
        double crankedLen  = topNoContinuation ? RndUp(topA + topB, 25) : RndUp(lowerLeg + crankDiag + upperLeg, 25);

        // Each end is judged at its BE midpoint. With BeLengthMm 600 and LengthMm 3000, the left
        // end is tested at 300 and the right at 2700. A footprint (0, 1500) covers the left end
        // only, so the left bars become SC-41 cranked and the right bars SC-37 hooks.
        double beMidU  = beL * 0.5;
        bool leftHook  = BeEndHook(beMidU);
        bool rightHook = BeEndHook(input.LengthMm - beMidU);

        // SC-37 hook: bend point 50 mm below slab top, hook leg = t − 2·cov.
        double hookA   = RndUp(liftH - cov - 50, 5);
        double hookB   = RndUp(t - 2 * cov, 5);
        // These hook legs are computed even when topNoContinuation is false, because BeEndHook can
        // still choose a hook for an end that the footprint leaves uncovered. Worked: liftH 3000,
        // cov 40 and t 200 give 2910 + 120, rounded to 3050.
        double hookLen = RndUp(hookA + hookB, 25);

        // ── BE vertical rebars ──────────────────────────────────────────
        output.Bars.Add(new RebarDefinition
        {
            BarMark   = $"BE-V-L-{liftTag}",
            Zone      = $"BE-Verticals LEFT {liftTag} (SC-{(leftHook ? "37" : "41")})",
            Diameter  = (BarDiameter)beVertN,
            Grade     = input.Grade,
            ShapeCode = leftHook ? "37" : "41",
            Count     = nVertPer,
            A = leftHook ? hookA : RndUp(lowerLeg, 5),
            B = leftHook ? hookB : RndUp(crankDiag, 25),
            C = leftHook ? 0 : RndUp(upperLeg, 5),
            D = leftHook ? 0 : RndUp(crankOffset, 5),
            CuttingLength = leftHook ? hookLen : crankedLen,
            Note      = leftHook
                ? $"Left BE vertical (SC-37 L-bar) lift {liftNum} — hooks into slab, no wall above this end."
                : $"Left BE vertical (SC-41 cranked) lift {liftNum} — laps into wall above.",
            LinkDiaMm = beStirN,
            WallBeLengthMm = beL,
        });
        // Mirrors the left mark but takes its shape from rightHook, so the two ends can differ on
        // the same lift. For cranked bars, A, B, C and D hold the lower leg, diagonal, upper leg
        // and offset; the diagonal rounds to 25 and the others to 5.
        output.Bars.Add(new RebarDefinition
        {
            BarMark   = $"BE-V-R-{liftTag}",
            Zone      = $"BE-Verticals RIGHT {liftTag} (SC-{(rightHook ? "37" : "41")})",
            Diameter  = (BarDiameter)beVertN,
            Grade     = input.Grade,
            ShapeCode = rightHook ? "37" : "41",
            Count     = nVertPer,
            A = rightHook ? hookA : RndUp(lowerLeg, 5),
            B = rightHook ? hookB : RndUp(crankDiag, 25),
            C = rightHook ? 0 : RndUp(upperLeg, 5),
            D = rightHook ? 0 : RndUp(crankOffset, 5),
            CuttingLength = rightHook ? hookLen : crankedLen,
            Note      = rightHook
                ? $"Right BE vertical (SC-37 L-bar) lift {liftNum} — hooks into slab, no wall above this end."
                : $"Right BE vertical (SC-41 cranked) lift {liftNum} — laps into wall above.",
            LinkDiaMm = beStirN,
            WallBeLengthMm = beL,
        });

        // ── Outer perimeter links ──────────────────────────────────────
        int nOuter = (int)Math.Ceiling(liftH / beStirS) + 1;
        // Worked: BeLengthMm 600, cov 40, t 200 and an 8 mm link give oa 520, ob 120 and hookExt
        // max(80, 75) = 80, so the length is RndUp(2·640 + 160, 25) = 1450. nOuter is liftH /
        // spacing rounded up plus one, so 3000 at 100 gives 31.
        double oa = RndUp(beL - 2 * cov, 5);
        double ob = RndUp(t - 2 * cov, 5);
        double hookExt = Math.Max(10 * beStirN, 75);
        double outerLen = RndUp(2 * (oa + ob) + 2 * hookExt, 25);

        // Inner links and cross-ties reuse nOuter and beStirS, so every link set in a BE has the
        // same count and spacing on a given lift.
        output.Bars.Add(new RebarDefinition
        {
            BarMark   = $"BE-ST-L-{liftTag}",
            Zone      = $"BE-Outer Link LEFT {liftTag} (SC 99-60)",
            Diameter  = (BarDiameter)beStirN,
            Grade     = input.Grade,
            ShapeCode = "99-60",
            Count     = nOuter,
            A = oa, B = ob, CuttingLength = outerLen,
            Spacing   = beStirS,
            Note      = $"Left BE outer link lift {liftNum} (SC 99-60 closed " +
                        $"rect with 135° corner hooks, SANS seismic spec) @ {beStirS:F0} c/c.",
            WallBeLengthMm = beL,
        });
        output.Bars.Add(new RebarDefinition
        {
            BarMark   = $"BE-ST-R-{liftTag}",
            Zone      = $"BE-Outer Link RIGHT {liftTag} (SC 99-60)",
            Diameter  = (BarDiameter)beStirN,
            Grade     = input.Grade,
            ShapeCode = "99-60",
            Count     = nOuter,
            A = oa, B = ob, CuttingLength = outerLen,
            Spacing   = beStirS,
            Note      = $"Right BE outer link lift {liftNum} (SC 99-60 closed " +
                        $"rect with 135° corner hooks, SANS seismic spec) @ {beStirS:F0} c/c.",
            WallBeLengthMm = beL,
        });

        // ── Inner links: one per pair of inner rows, nested inside the outer link ──
        int nVertPerEnd = nVertPer / 2;
        // The bar count is halved with integer division, so 9 gives 4. Worked: 8 bars give 4, one
        // inner link and no unpaired row; 10 give 5, one inner link and an unpaired row; 6 give 3,
        // no inner link and an unpaired row; 4 give 2 and neither.
        int nInner = Math.Max(0, (nVertPerEnd - 2) / 2);
        bool hasUnpairedRow = nVertPerEnd % 2 == 1;

        if (nInner > 0)
        {
            // rowClear is min(1.5·link dia, 10) + 5, so 15 for an 8 mm link. rowSpan is the BE
            // length less cover and clearance at each side, floored at 50, and rowPitch spreads
            // the rows over it. BeLengthMm 600, cov 40 and 4 rows give 490 / 3 ≈ 163.3.
            double rowClear   = Math.Min(beStirN * 1.5, 10.0) + 5.0;
            double rowSpan    = Math.Max(50.0, beL - 2 * (cov + rowClear));
            double rowPitch   = nVertPerEnd > 1 ? rowSpan / (nVertPerEnd - 1) : 0.0;
            // Allowance for wrapping the outer bars of the enclosed group: 2·(8 + 16/2 + 10) = 52
            // for an 8 mm link around 16 mm bars.
            double wrapAllow  = 2.0 * (beStirN + beVertN / 2.0 + 10.0);

            for (int k = 1; k <= nInner; k++)
            {
                // Link k encloses the rows left after k rows are dropped from each side. With 4
                // rows, pitch 163.3 and allowance 52, link 1 has A = RndUp(163.3 + 52, 5) = 220.
                // Its inset places it centrally in the BE: 300 − 40 − 110 = 150.
                double innerA   = RndUp((nVertPerEnd - 1 - 2 * k) * rowPitch + wrapAllow, 5);
                double innerB   = ob;
                double innerLen = RndUp(2 * (innerA + innerB) + 2 * hookExt, 25);
                double inset    = beL / 2.0 - cov - innerA / 2.0;

                // Left and right inner links share width, inset and count. The note names the
                // wrapped row as k + 1.
                output.Bars.Add(new RebarDefinition
                {
                    BarMark   = $"BE-IL{k}-L-{liftTag}",
                    Zone      = $"BE-Inner Link {k} LEFT {liftTag} (SC 99-60)",
                    Diameter  = (BarDiameter)beStirN,
                    Grade     = input.Grade,
                    ShapeCode = "99-60",
                    Count     = nOuter,
                    A = innerA, B = innerB, CuttingLength = innerLen,
                    Spacing   = beStirS,
                    StartOffsetMm = inset,
                    Note      = $"Left BE inner link #{k} (SC 99-60) lift {liftNum} — wraps row-{k + 1} bars " +
                                $"(width {innerA:F0}mm, inset {inset:F0}mm from BE edge).",
                });
                output.Bars.Add(new RebarDefinition
                {
                    BarMark   = $"BE-IL{k}-R-{liftTag}",
                    Zone      = $"BE-Inner Link {k} RIGHT {liftTag} (SC 99-60)",
                    Diameter  = (BarDiameter)beStirN,
                    Grade     = input.Grade,
                    ShapeCode = "99-60",
                    Count     = nOuter,
                    A = innerA, B = innerB, CuttingLength = innerLen,
                    Spacing   = beStirS,
                    StartOffsetMm = inset,
                    Note      = $"Right BE inner link #{k} (SC 99-60) lift {liftNum} — wraps row-{k + 1} bars " +
                                $"(width {innerA:F0}mm, inset {inset:F0}mm from BE edge).",
                });
            }
        }

        // ── Cross-ties for an unpaired middle row ──────────────────────
        if (hasUnpairedRow)
        {
            // A cross-tie spans the core width ob with a hook extension at each end: 120 + 160 =
            // 280, rounded up to 300. There is one mark per end, at the link spacing and count.
            double xtLen = RndUp(ob + 2 * hookExt, 25);
            output.Bars.Add(new RebarDefinition
            {
                BarMark   = $"BE-XT-L-{liftTag}",
                Zone      = $"BE-Cross Tie LEFT {liftTag} (SC-85)",
                Diameter  = (BarDiameter)beStirN,
                Grade     = input.Grade,
                ShapeCode = "85",
                Count     = nOuter,
                A = ob, CuttingLength = xtLen,
                Spacing   = beStirS,
                Note      = $"Left BE cross-tie (SC-85) lift {liftNum} — " +
                            $"ties the unpaired middle BE-V bars across thickness.",
                WallBeLengthMm = beL,
            });
            output.Bars.Add(new RebarDefinition
            {
                BarMark   = $"BE-XT-R-{liftTag}",
                Zone      = $"BE-Cross Tie RIGHT {liftTag} (SC-85)",
                Diameter  = (BarDiameter)beStirN,
                Grade     = input.Grade,
                ShapeCode = "85",
                Count     = nOuter,
                A = ob, CuttingLength = xtLen,
                Spacing   = beStirS,
                Note      = $"Right BE cross-tie (SC-85) lift {liftNum} — " +
                            $"ties the unpaired middle BE-V bars across thickness.",
                WallBeLengthMm = beL,
            });
        }
    }

    // AddBottomStarters
    // ---------------------------------------------------------------------------
    // Bottom lift of any wall gets SC-37 starter bars from the foundation:
    //   • V-START-F1 / F2 — starters at the web V positions, lapping with V1 / V2.
    //   • BE-START-L / BE-START-R — starters at the BE V positions (BE walls only),
    //     lapping with the bottom-lift BE verticals.
    private static void AddBottomStarters(
        WallRebarInput input, RebarOutput output,
        int vDia, double sV, double webL, double l0, bool hasBE)
    {
        // Repeats the web vertical count formula on the web width passed in. Both legs equal l0
        // rounded up to 25, so with l0 480 each leg is 500 and the cut length is 1000.
        int nVert = (int)Math.Ceiling(webL / sV) + 1;
        double vA = RndUp(l0, 25);
        double vB = RndUp(l0, 25);

        // BE starters use the same minimums as AddLiftBoundaryElements. Their foot reuses the web
        // starter leg, while their upper leg is a lap computed for the BE diameter, so a larger BE
        // bar gets a longer upper leg.
        int beVert = Math.Max(12, input.BeVertBarDiaMm);
        int beCount = Math.Max(4, input.BeVerticalBars);
        // Resolves the link diameter with the same default as the web horizontals, so the starters
        // carry the same LinkDiaMm as the verticals they lap with.
        int linkDia = input.HorizBarDiaMm > 0 ? input.HorizBarDiaMm : Math.Max(8, vDia - 2);
        int beStirDia = Math.Max(8, input.BeStirrupDiaMm);
        double beVA = vA;
        double beVB = RndUp(AnchorageRules.LapLength(input.Concrete, input.Grade, beVert), 25);
        // Without boundary elements the starters record a BE length of 0, matching the web bars.
        double beLen = hasBE ? input.BeLengthMm : 0.0;

        // Starter marks carry no lift tag. They are added only on the bottom lift, and the
        // caller's stamping loop gives them that lift's bounds.
        output.Bars.Add(new RebarDefinition
        {
            BarMark = "V-START-F1",
            Zone = "Web Starter F1 (SC-37 from footing)",
            Diameter = (BarDiameter)vDia,
            Grade = input.Grade, ShapeCode = "37",
            Count = nVert,
            A = vA, B = vB, CuttingLength = RndUp(vA + vB, 25),
            Spacing = sV,
            Note = $"Web starter F1: SC-37 from footing, leg A={vA:F0} into footing, leg B={vB:F0} into wall to lap with V1.",
            LinkDiaMm = linkDia,
            WallBeLengthMm = beLen,
        });
        output.Bars.Add(new RebarDefinition
        {
            BarMark = "V-START-F2",
            Zone = "Web Starter F2 (SC-37 from footing)",
            Diameter = (BarDiameter)vDia,
            Grade = input.Grade, ShapeCode = "37",
            Count = nVert,
            A = vA, B = vB, CuttingLength = RndUp(vA + vB, 25),
            Spacing = sV,
            Note = "Web starter F2: SC-37 from footing — laps with V2.",
            LinkDiaMm = linkDia,
            WallBeLengthMm = beLen,
        });

        // BE starters follow the hasBE flag passed in, so they appear only when the caller found
        // boundary elements.
        if (hasBE)
        {
            output.Bars.Add(new RebarDefinition
            {
                BarMark = "BE-START-L",
                Zone = "BE Starter LEFT (SC-37 from footing)",
                Diameter = (BarDiameter)beVert,
                Grade = input.Grade, ShapeCode = "37",
                Count = beCount,
                A = beVA, B = beVB, CuttingLength = RndUp(beVA + beVB, 25),
                Note = "Left BE starter (SC-37) from footing — laps with BE-V-L bottom lift.",
                LinkDiaMm = beStirDia,
                WallBeLengthMm = input.BeLengthMm,
            });
            output.Bars.Add(new RebarDefinition
            {
                BarMark = "BE-START-R",
                Zone = "BE Starter RIGHT (SC-37 from footing)",
                Diameter = (BarDiameter)beVert,
                Grade = input.Grade, ShapeCode = "37",
                Count = beCount,
                A = beVA, B = beVB, CuttingLength = RndUp(beVA + beVB, 25),
                Note = "Right BE starter (SC-37) from footing — laps with BE-V-R bottom lift.",
                LinkDiaMm = beStirDia,
                WallBeLengthMm = input.BeLengthMm,
            });
        }
    }

    /// <summary>
    /// Stamp wall reinforcement ratio on the output.
    /// vPerMetre = 1000 / sV; per-metre bar area = vPerMetre × PI/4 × vDia².
    /// For both-faces-vertical architecture: total = 2 × per-metre area.
    /// </summary>
    private static void StampReinforcementRatio(WallRebarInput input, RebarOutput output, double sV, int vDia, double t)
    {
        // Worked: sV 200 and vDia 12 give 5 bars per metre per face, and 5 · 2 · π/4 · 144 ≈ 1131
        // mm² per metre. With t 200 the gross area is 200000 mm², about 0.57 %. Spacing is floored
        // at 1 so the division stays finite.
        double vPerMetre = 1000.0 / Math.Max(1.0, sV);          // bars per metre of wall length per face
        double faceArea  = vPerMetre * 2.0 * Math.PI / 4.0 * vDia * vDia;  // mm² per metre of wall length (both faces)
        double wallAs = faceArea;
        // Holds the two-face total; DesignRetainingWall replaces it right after calling this
        // method.
        output.LongAsMm2 = wallAs;
        output.GrossAcMm2 = 1000.0 * t;     // per metre length × thickness
        // Wall ratio clause per code — SANS 10100-1 Cl 4.11.7 when that
        // design code is active, otherwise SANS 51992-1 Cl 9.6.2.
        bool s10100Wall = input.DesignCode == Codes.DesignCodeId.Sans10100;
        // The 0.2 % and 4 % limits are the same for both design codes; only the reference text
        // changes.
        output.MinAsPctRequired = 0.2;
        output.MaxAsPctAllowed  = 4.0;
        output.AsPctClauseRef = s10100Wall
            ? "SANS 10100-1 Cl. 4.11.7 (wall reinforcement)"
            : "SANS 51992-1 Cl. 9.6.2 (0.2 % min – 4 % max, both faces)";
    }


    /// <summary>
    /// Single-lift counterpart of AddLiftBoundaryElements. It emits straight SC-20 verticals of
    /// height plus lap, closed SC-60 stirrups over the whole height, and optional middle-row clips
    /// when BeMultiRow is set. It is called only from DesignSingleLift, and its bars carry no lift
    /// bounds.
    /// </summary>
    private static void DesignBoundaryElements(
        WallRebarInput input, RebarOutput output,
        double h, double cov, double l0)
    {
        var vDia  = Math.Max(12, input.BeVertBarDiaMm);
        var hDia  = Math.Max(8,  input.BeStirrupDiaMm);
        var count = Math.Max(4,  input.BeVerticalBars);
        var s     = input.BeLengthMm;     // BE element length (horizontal extent at each end)
        var t     = input.ThicknessMm;    // BE element width (wall thickness)
        var groundSclip  = input.BeStirrupSpacingMm > 0 ? input.BeStirrupSpacingMm : 100;

        // Despite the name, ld here holds the BE vertical length: h 3000 with l0 480 gives
        // RndUp(3480, 50) = 3500. The l0 it receives was computed for the web vertical diameter.
        var ld = RndUp(h + l0, 50);

        // BE verticals at each wall end.
        output.Bars.Add(new RebarDefinition
        {
            BarMark = "BE-V-L", Zone = "BE-Verticals LEFT (SC-20)",
            Diameter = (BarDiameter)vDia, Grade = input.Grade, ShapeCode = "20",
            Count = count, A = ld, CuttingLength = ld,
            Note = $"BE left vertical bars: {count} bars. ø{vDia}. At wall left end."
        });
        output.Bars.Add(new RebarDefinition
        {
            BarMark = "BE-V-R", Zone = "BE-Verticals RIGHT (SC-20)",
            Diameter = (BarDiameter)vDia, Grade = input.Grade, ShapeCode = "20",
            Count = count, A = ld, CuttingLength = ld,
            Note = $"BE right vertical bars: {count} bars. ø{vDia}. At wall right end."
        });
        output.CodeReferences.Add("SANS 10160-4 — Boundary element vertical bars (both ends)");

        // BE perimeter stirrup: BE length − 2·cov by wall thickness − 2·cov,
        // plus a hook allowance of max(10·dia, 75) at each end.
        int nStirrups = (int)Math.Ceiling(h / groundSclip) + 1;
        // nStirrups above is h / spacing rounded up plus one. Worked: BeLengthMm 600, t 200, cov
        // 40 and hDia 8 give 520 by 120 with max(80, 75) at each end, so RndUp(1280 + 160, 25) =
        // 1450.
        double outerLen = RndUp(s - 2 * cov, 5);     // along BE length
        double innerLen = RndUp(t - 2 * cov, 5);     // across wall thickness
        double perim    = RndUp(2 * (outerLen + innerLen) + 2 * Math.Max(10 * hDia, 75), 25);

        output.Bars.Add(new RebarDefinition
        {
            BarMark = "BE-ST-L", Zone = "BE-Stirrups LEFT (SC-60)",
            Diameter = (BarDiameter)hDia, Grade = input.Grade, ShapeCode = "60",
            Count = nStirrups,
            A     = outerLen,
            B     = innerLen,
            CuttingLength = perim,
            Spacing       = groundSclip,
            Note          = $"BE seismic stirrups LEFT (SC-60) @ {groundSclip:F0} c/c."
        });
        output.Bars.Add(new RebarDefinition
        {
            BarMark = "BE-ST-R", Zone = "BE-Stirrups RIGHT (SC-60)",
            Diameter = (BarDiameter)hDia, Grade = input.Grade, ShapeCode = "60",
            Count = nStirrups,
            A     = outerLen,
            B     = innerLen,
            CuttingLength = perim,
            Spacing       = groundSclip,
            Note          = $"BE seismic stirrups RIGHT (SC-60) @ {groundSclip:F0} c/c."
        });

        output.CodeReferences.Add("SANS 10160-4 Cl. 5.6 — BE seismic confinement stirrups (SC-60)");

        // Multi-row: seismic clips between middle rows
        if (input.BeMultiRow)
        {
            // There are two clips per stirrup level. Each spans the core width with ends of
            // max(10·dia, 50): 120 + 2·80 = 280, rounded up to 300. A is half the core width
            // rounded up to 5.
            double clipLen = RndUp(innerLen + 2 * Math.Max(10 * hDia, 50), 25);
            output.Bars.Add(new RebarDefinition
            {
                BarMark = "BE-CL", Zone = "BE-Seismic Clips Middle Rows (SC-60)",
                Diameter = (BarDiameter)hDia, Grade = input.Grade, ShapeCode = "60",
                Count = nStirrups * 2,
                A = RndUp(innerLen * 0.5, 5),
                B = innerLen,
                CuttingLength = clipLen,
                Spacing = groundSclip,
                Note = "BE seismic clips between middle rows (SC-60) — multi-row BE per SANS 10160-4."
            });
            output.CodeReferences.Add("SANS 10160-4 — seismic clips between middle BE rows (SC-60)");
        }
    }

    // ------------------------------------------------------------
    //  RETAINING WALL — two faces
    //
    // Each face carries its own vertical and lacer layer: the inside face
    // uses the wall's standard bar sizes, the outside (earth) face uses the
    // retaining-wall outside-face settings or derived defaults.
    // A single lift covering the full height is used when no lifts are given.
    // ------------------------------------------------------------
    private RebarOutput DesignRetainingWall(WallRebarInput input)
    {
        var output = new RebarOutput { MemberMark = input.MemberMark, IsNominal = input.NominalMode };
        var thk      = input.ThicknessMm;
        var wallLen  = input.LengthMm;
        var wallHt   = input.HeightMm;
        var covIn    = input.Cover.CoverNominal;

        // ── Inside face ──────────────────────────────────────────────
        int    inVMainDia  = input.VertBarDiaMm > 0 ? input.VertBarDiaMm : AutoWallDia(thk);
        // Inside-face defaults differ from the other wall types: vertical spacing is 150 and lacer
        // spacing 200, rather than min(3t, 200).
        double inVMainSpc  = input.VertSpacingMm > 0 ? input.VertSpacingMm : 150;
        int    inLacerDia  = input.HorizBarDiaMm > 0 ? input.HorizBarDiaMm : Math.Max(8, inVMainDia - 2);
        double inLacerSpc  = input.HorizSpacingMm > 0 ? input.HorizSpacingMm : 200;

        // ── Outside face (earth-facing) ──────────────────────────────
        int    outVMainDia = input.RetainingOutsideMainDiaMm > 0 ? input.RetainingOutsideMainDiaMm : Math.Max(10, inVMainDia - 4);
        double outVMainSpc = input.RetainingOutsideMainSpcMm > 0
                           ? input.RetainingOutsideMainSpcMm
                           : Math.Min(inVMainSpc * 1.5, 250);
        int    outLacerDia = input.RetainingOutsideLacerDiaMm > 0 ? input.RetainingOutsideLacerDiaMm : Math.Max(8, inLacerDia - 2);
        double outLacerSpc = input.RetainingOutsideLacerSpcMm > 0
                           ? input.RetainingOutsideLacerSpcMm
                           : Math.Min(inLacerSpc * 1.25, 300);

        // Anchorage and lap come from the inside diameter and are used for both faces, including
        // the outside starters.
        var ld       = AnchorageRules.DesignAnchorageLength(input.Concrete, input.Grade, inVMainDia, true);
        var l0       = AnchorageRules.LapLength(input.Concrete, input.Grade, inVMainDia);

        // ── Per-lift emission ────────────────────────────────────────
        var liftsRet = (input.Lifts != null && input.Lifts.Count > 0)
            ? input.Lifts
            : new List<WallLiftInput> {
                new WallLiftInput
                {
                    Index = 0, ZBottomMm = 0, ZTopMm = wallHt,
                    IsBottomLift = true, IsTopLift = true
                }
            };

        // Uses the caller's lifts when present, otherwise one full-height lift that is both top
        // and bottom. This list is local, so input.Lifts is left as it was.
        for (int li = 0; li < liftsRet.Count; li++)
        {
            var L_  = liftsRet[li];
            // A lift whose height is not positive takes the whole wall height instead of being
            // dropped.
            var liftH = L_.HeightMm > 0 ? L_.HeightMm : wallHt;
            int liftNum = L_.Index + 1;
            var liftTag = $"L{liftNum}";
            bool topNoContinuation = L_.IsTopLift && !input.HasWallAbove;
            int barStart = output.Bars.Count;
            // Non-zero only for a top lift under a wall above with a stated slab thickness. It
            // lengthens both faces' lapping verticals by that thickness.
            var slabAboveMm = L_.IsTopLift && input.HasWallAbove && L_.SlabAboveThicknessMm > 0
                ? L_.SlabAboveThicknessMm : 0.0;

            // Main verticals, inside then outside face
            EmitFaceVerticals(output, input, liftH, liftTag, "INSIDE",
                inVMainDia, inVMainSpc, wallLen, ld, l0,
                topNoContinuation: topNoContinuation, lacerDia: inLacerDia,
                slabAboveMm: slabAboveMm, isTopLift: L_.IsTopLift);
            // Face order is fixed: inside verticals, outside verticals, inside lacers, outside
            // lacers, then clips and starters. Marks differ by the face prefix, for example
            // V-INS-L1 and V-OUT-L1.
            EmitFaceVerticals(output, input, liftH, liftTag, "OUTSIDE",
                outVMainDia, outVMainSpc, wallLen, ld, l0,
                topNoContinuation: topNoContinuation, lacerDia: outLacerDia,
                slabAboveMm: slabAboveMm, isTopLift: L_.IsTopLift);

            // Lacers, inside then outside face
            EmitFaceLacers(output, input, liftH, liftTag, "INSIDE",
                inLacerDia, inLacerSpc, wallLen, l0, thk, covIn);
            EmitFaceLacers(output, input, liftH, liftTag, "OUTSIDE",
                outLacerDia, outLacerSpc, wallLen, l0, thk, covIn);

            // Web clips (SC-85) tying the two faces together.
            if (input.WebClipSpacingMm > 0)
            {
                // The clip grid spans the full wall length, since retaining walls have no boundary
                // elements here. Worked: 3000 by 3000 at 600 gives 25 clips.
                double clipStep = input.WebClipSpacingMm;
                int clipRows = Math.Max(1, (int)Math.Ceiling(liftH / clipStep));
                int clipCols = Math.Max(1, (int)Math.Ceiling(wallLen / clipStep));
                int clipQty  = clipRows * clipCols;
                // Follows the same diameter rule as the multi-lift web clips, driven by the inside
                // lacer diameter.
                int clipDia  = thk < 180 ? 8 : Math.Max(8, Math.Min(10, inLacerDia));
                double clipLen = RndUp(thk - 2 * covIn + 2 * Math.Max(8 * clipDia, 75), 25);
                output.Bars.Add(new RebarDefinition
                {
                    BarMark = $"WC-{liftTag}",
                    Zone = $"Web Clips {liftTag} (SC-85) — retaining wall",
                    Diameter = (BarDiameter)clipDia,
                    Grade = input.Grade, ShapeCode = "85",
                    Count = clipQty,
                    A = RndUp(thk - 2 * covIn, 5), CuttingLength = clipLen,
                    Spacing = clipStep,
                    Note = $"Retaining-wall web clips lift {liftNum} (SC-85) — {clipCols}×{clipRows} grid at {clipStep:F0} c/c both ways.",
                });
            }

            // Bottom lift: starters from the footing lapping with each face's verticals.
            if (L_.IsBottomLift && input.HasFoundationBelow && !input.SuppressBottomStarters)
            {
                // Counts use each face's own spacing over the full length. Both faces share leg
                // lengths: l0 480 gives A = 500 and B = RndUp(680, 25) = 700, a cut length of
                // 1200. The upper leg is 200 mm longer than the web starters in AddBottomStarters.
                int inStarterN  = (int)Math.Ceiling(wallLen / inVMainSpc) + 1;
                int outStarterN = (int)Math.Ceiling(wallLen / outVMainSpc) + 1;
                double vA = RndUp(l0, 25);
                double vB = RndUp(l0 + 200, 25);
                double vLen = RndUp(vA + vB, 25);
                output.Bars.Add(new RebarDefinition
                {
                    BarMark = "V-START-INSIDE",
                    Zone = "Inside Face Starter (SC-37 from footing)",
                    Diameter = (BarDiameter)inVMainDia,
                    Grade = input.Grade, ShapeCode = "37",
                    Count = inStarterN,
                    A = vA, B = vB, CuttingLength = vLen,
                    Spacing = inVMainSpc, LinkDiaMm = inLacerDia,
                    Note = "Inside-face starter SC-37 from footing — laps with inside vertical bars.",
                });
                output.Bars.Add(new RebarDefinition
                {
                    BarMark = "V-START-OUTSIDE",
                    Zone = "Outside Face Starter (SC-37 from footing)",
                    Diameter = (BarDiameter)outVMainDia,
                    Grade = input.Grade, ShapeCode = "37",
                    Count = outStarterN,
                    A = vA, B = vB, CuttingLength = vLen,
                    Spacing = outVMainSpc, LinkDiaMm = outLacerDia,
                    Note = "Outside-face starter SC-37 from footing — laps with outside vertical bars.",
                });
            }

            // Stamp every bar emitted in this iteration with the lift bounds.
            for (int bi = barStart; bi < output.Bars.Count; bi++)
            {
                output.Bars[bi].LiftZBottomMm = L_.ZBottomMm;
                output.Bars[bi].LiftZTopMm    = L_.ZTopMm;
            }
        }

        output.CodeReferences.Add("SANS 51992-1 Cl. 9.6 — retaining wall reinforcement (inside / outside faces)");
        output.CodeReferences.Add("SANS 51992-1 Cl. 9.6.3 — lacers as 2× SC-37 cranked to centreline");
        output.Warnings.Add("Retaining wall: add diagonal corner bars at openings per Cl. 9.6. Consider drainage rib at heel and tension-side cover check.");

        // Stock-length splicing
        if (input.StockLength.HasValue)
            SplicingEngine.Apply(output, input.StockLength.Value, input.Concrete, input.Grade, input.LengthMm);

        // The shared stamp is called with the inside face, and LongAsMm2 is then replaced by the
        // sum of both faces' per-metre areas, so these two statements must stay in this order.
        // Worked: 12 @ 150 gives about 754 mm² and 10 @ 225 about 349, a total of about 1103.
        StampReinforcementRatio(input, output, inVMainSpc, inVMainDia, thk);
        output.LongAsMm2 = 1000.0 / Math.Max(1.0, inVMainSpc) * Math.PI / 4.0 * inVMainDia * inVMainDia
                         + 1000.0 / Math.Max(1.0, outVMainSpc) * Math.PI / 4.0 * outVMainDia * outVMainDia;
        return output;
    }

    // ------------------------------------------------------------
    //  SINGLE LAYER WALL — one centre layer of bars
    //
    // Per lift: centre verticals (SC-20, lapping l0 into the lift above or
    // stopping cov below the wall top), lacers as 2× SC-20 lapped at midspan,
    // and on the bottom lift an SC-37 starter from the footing whose foot is
    // clamped to the wall thickness when the wall is too thin for full l0.
    // ------------------------------------------------------------
    private RebarOutput DesignSingleLayerWall(WallRebarInput input)
    {
        var output = new RebarOutput { MemberMark = input.MemberMark, IsNominal = input.NominalMode };
        var thk      = input.ThicknessMm;
        var wallLen  = input.LengthMm;
        var wallHt   = input.HeightMm;
        var covNom   = input.Cover.CoverNominal;
        var vDia =  input.VertBarDiaMm > 0 ? input.VertBarDiaMm : AutoWallDia(thk);
        // Defaults are 200 for verticals and 250 for lacers, independent of thickness. Only the
        // lap l0 is needed, since no bar here is anchored by ld.
        var sV     = input.VertSpacingMm > 0 ? input.VertSpacingMm : 200;
        var hDia   = input.HorizBarDiaMm > 0 ? input.HorizBarDiaMm : Math.Max(8, vDia - 2);
        var sH     = input.HorizSpacingMm > 0 ? input.HorizSpacingMm : 250;
        // Lap length is based on the centre vertical diameter and reused for the lacers' midspan
        // lap.
        var l0     = AnchorageRules.LapLength(input.Concrete, input.Grade, vDia);

        // ── Per-lift emission ────────────────────────────────────────
        var liftsS = (input.Lifts != null && input.Lifts.Count > 0)
            ? input.Lifts
            : new List<WallLiftInput> {
                new WallLiftInput
                {
                    Index = 0, ZBottomMm = 0, ZTopMm = wallHt,
                    IsBottomLift = true, IsTopLift = true
                }
            };

        for (int li = 0; li < liftsS.Count; li++)
        {
            var L_  = liftsS[li];
            // Like the retaining wall, a lift with no positive height falls back to the full wall
            // height.
            var liftH = L_.HeightMm > 0 ? L_.HeightMm : wallHt;
            int liftNum = L_.Index + 1;
            var liftTag = $"L{liftNum}";
            int barStart = output.Bars.Count;

            var topNoCont = L_.IsTopLift && !input.HasWallAbove;
            var slabMm    = L_.IsTopLift && input.HasWallAbove && L_.SlabAboveThicknessMm > 0
                            ? L_.SlabAboveThicknessMm : 0.0;

            // Centre verticals: stop cov below the wall top when nothing continues
            // above, otherwise lap through the slab + l0 into the lift above.
            double vLen = topNoCont ? RndUp(liftH - covNom, 25) : RndUp(liftH + slabMm + l0, 25);
            // vLen above: a final top stops cover below, so liftH 3000 and cov 40 give RndUp(2960,
            // 25) = 2975. Otherwise it is liftH + slab + l0, e.g. 3000 + 480 becoming 3500.
            // nWebVert counts over the full wall length, so 3000 at 200 gives 16.
            int nWebVert = (int)Math.Ceiling(wallLen / sV) + 1;

            // The split helper gets the span cov to wallLen − cov, no link diameter and SC-20 as
            // the terminating shape. Uncovered stretches therefore become straight bars stopping
            // cover below the top rather than hooks. When it returns false, one mark covers all
            // the verticals.
            if (!TryEmitVerticalSplit(output, input, L_.IsTopLift,
                    covNom, wallLen - covNom, nWebVert, sV, vDia, 0,
                    vLen, "20", RndUp(liftH - covNom, 25), 0, liftH, slabMm,
                    "V-CENTRE", "Centre", liftTag, liftNum))
            {
                output.Bars.Add(new RebarDefinition
                {
                    BarMark = $"V-CENTRE-{liftTag}",
                    Zone = $"Centre Layer Vertical {liftTag} (SC-20)",
                    Diameter = (BarDiameter)vDia,
                    Grade = input.Grade, ShapeCode = "20",
                    Count = nWebVert,
                    A = vLen, B = 0,
                    CuttingLength = vLen,
                    Spacing = sV,
                    WallThroughSlabLapMm = topNoCont ? 0 : vLen - liftH,
                    Note = topNoCont
                        ? $"Single-layer centre main lift {liftNum}: SC-20 straight bar, top end stops cov below wall top."
                        : $"Single-layer centre main lift {liftNum}: SC-20 straight + l0 lap to lift above.",
                });
            }

            // Lacers: two straight bars per row lapping at midspan.
            int nLacerRows = (int)Math.Ceiling(liftH / sH) + 1;
            // Each row has two bars, each covering half the length plus half a lap, so they
            // overlap by l0 at midspan. 3000 and l0 480 give RndUp(1740, 25) = 1750. Count doubles
            // the rows, so 3000 at 250 gives 13 rows and 26 bars.
            double lacerLen = RndUp(wallLen / 2.0 + l0 / 2.0, 25);
            output.Bars.Add(new RebarDefinition
            {
                BarMark = $"H-CENTRE-{liftTag}",
                Zone = $"Centre Layer Lacer {liftTag} (2× SC-20 spliced at midspan)",
                Diameter = (BarDiameter)hDia,
                Grade = input.Grade, ShapeCode = "20",
                Count = nLacerRows * 2,
                A = lacerLen, B = 0,
                CuttingLength = lacerLen,
                Spacing = sH,
                Note = $"Single-layer lacer lift {liftNum} — 2× SC-20 straight bars " +
                       $"per row, lapping at midspan (l0/2 from centre each side). {sH:F0} c/c.",
            });

            if (L_.IsBottomLift && input.HasFoundationBelow && !input.SuppressBottomStarters)
            {
                // Thin walls (thk − 2·cov < l0): clamp the foot and extend the lap leg
                // by the clamped-off length so the total development is preserved.
                double fullA = RndUp(l0, 25);
                double fullB = RndUp(l0 + 200, 25);
                // maxA is the core depth but not less than eight bar diameters. Worked: thk 150,
                // cov 40 and vDia 10 give max(70, 80) = 80. With l0 480, fullA 500 exceeds it, so
                // A = 80 and B = RndUp(700 + 420, 25) = 1125.
                double maxA  = Math.Max(thk - 2 * covNom, (double)(8 * vDia));
                double starterA, starterB;
                if (fullA > maxA)
                {
                    double overflow = fullA - maxA;
                    starterA = RndUp(maxA, 5);
                    starterB = RndUp(fullB + overflow, 25);
                }
                else
                {
                    starterA = fullA;
                    starterB = fullB;
                }

                // The starter count matches the unsplit centre verticals. The note switches to the
                // clamped wording whenever the final foot is shorter than fullA.
                output.Bars.Add(new RebarDefinition
                {
                    BarMark = "V-START-CENTRE",
                    Zone = "Centre Layer Starter (SC-37 from footing)",
                    Diameter = (BarDiameter)vDia,
                    Grade = input.Grade, ShapeCode = "37",
                    Count = nWebVert,
                    A = starterA, B = starterB,
                    CuttingLength = RndUp(starterA + starterB, 25),
                    Spacing = sV,
                    Note = starterA < fullA
                        ? $"Single-layer starter SC-37 from footing — foot clamped to t − 2·cov = {starterA:F0}mm (wall too thin for full l0), lap leg extended to compensate."
                        : "Single-layer starter SC-37 from footing — laps with centre vertical bars.",
                });
            }

            // Stamp every bar with the lift bounds.
            for (int si = barStart; si < output.Bars.Count; si++)
            {
                output.Bars[si].LiftZBottomMm = L_.ZBottomMm;
                output.Bars[si].LiftZTopMm    = L_.ZTopMm;
            }
        }

        output.CodeReferences.Add("SANS 51992-1 Cl. 9.6 — single-layer / brick reinforced wall");
        output.Warnings.Add("Single-layer wall: confirm cover both sides is ≥ nominal and that wall is not subject to significant out-of-plane moment.");

        if (input.StockLength.HasValue)
            SplicingEngine.Apply(output, input.StockLength.Value, input.Concrete, input.Grade, input.LengthMm);

        // Single-layer: only ONE face of vertical bars → ratio halves vs double-faced wall.
        double layerAsMm2 = 1000.0 / Math.Max(1.0, sV) * Math.PI / 4.0 * vDia * vDia;
        output.LongAsMm2 = layerAsMm2;
        output.GrossAcMm2 = 1000.0 * thk;
        output.MinAsPctRequired = 0.2;
        output.MaxAsPctAllowed  = 4.0;
        output.AsPctClauseRef = "SANS 51992-1 Cl. 9.6.2 (single-layer, 0.2 % min)";
        return output;
    }

    // TryEmitVerticalSplit — when a wall above covers only part of a top lift's plan,
    // emit the verticals as per-segment bars: covered segments lap up (SC-20),
    // uncovered segments use the terminating shape. Returns false when no split applies.
    private static bool TryEmitVerticalSplit(
        RebarOutput output, WallRebarInput input, bool isTopLift,
        double webStartMm, double webEndMm, int nVert, double spc, int dia, int linkDia,
        double lapLen, string termShape, double termA, double termB,
        double liftH, double tsLapAbove, string markPrefix, string faceLabel,
        string liftTag, int liftNum)
    {
        // A false return leaves the output untouched and tells the caller to emit its own unsplit
        // bar. Every guard below returns before any bar is added.
        if (!isTopLift || !input.HasWallAbove) return false;
        if (input.WallAboveFootprintU == null || input.WallAboveFootprintU.Count == 0) return false;
        // At least two verticals are needed so stepU is finite, and the span must have positive
        // length.
        if (nVert < 2 || webEndMm <= webStartMm) return false;

        // Positions follow the same rule as the split test in DesignMultiLift: bar i sits at
        // webStartMm + i·stepU and is tested inclusively against each footprint interval.
        double stepU = (webEndMm - webStartMm) / (nVert - 1);
        bool[] covered = new bool[nVert];
        bool anyCov = false, anyNone = false;
        for (int i = 0; i < nVert; i++)
        {
            double uU = webStartMm + i * stepU;
            bool isCovered = false;
            foreach (var (stu, enu) in input.WallAboveFootprintU)
            {
                if (uU >= stu && uU <= enu) { isCovered = true; break; }
            }
            covered[i] = isCovered;
            if (isCovered) anyCov = true; else anyNone = true;
        }

        // If every bar is covered, or none is, the result is false and the caller's unsplit bar is
        // used.
        if (!(anyCov && anyNone)) return false;

        double termLen = RndUp(termA + termB, 25);
        int i0 = 0;
        int seg = 0;
        // Finds runs of equal coverage, numbering segments from 1. Marks read prefix-tag-segment,
        // such as V-INS-L3-2, and the counts of all segments add up to nVert.
        while (i0 < nVert)
        {
            int i1 = i0;
            while (i1 + 1 < nVert && covered[i1 + 1] == covered[i0]) i1++;
            seg++;
            double uStart = webStartMm + i0 * stepU;
            double uEnd   = webStartMm + i1 * stepU;
            int    segN   = i1 - i0 + 1;
            // Terminating runs take termA and termB with no lap. Lapping runs take lapLen as a
            // straight bar whose excess over liftH is recorded as the through-slab lap.
            bool   isTerm = !covered[i0];
            string shape  = isTerm ? termShape : "20";

            output.Bars.Add(new RebarDefinition
            {
                BarMark = $"{markPrefix}-{liftTag}-{seg}",
                Zone = $"{faceLabel} Vertical {liftTag} (SC-{shape} {(isTerm ? "no-wall-above" : "lap-up")})",
                Diameter = (BarDiameter)dia,
                Grade = input.Grade,
                ShapeCode = shape,
                Count = segN,
                A = isTerm ? termA : lapLen,
                B = isTerm ? termB : 0,
                CuttingLength = isTerm ? termLen : lapLen,
                Spacing = spc,
                LinkDiaMm = linkDia,
                WallUStartMm = uStart,
                WallUEndMm = uEnd,
                WallThroughSlabLapMm = isTerm ? 0 : lapLen - liftH,
                Note = isTerm
                    ? $"{faceLabel} vertical lift {liftNum} seg{seg}: SC-{termShape} — no wall above this stretch (u {uStart:F0}-{uEnd:F0}mm)."
                    : $"{faceLabel} vertical lift {liftNum} seg{seg}: SC-20 laps {(tsLapAbove > 0 ? $"THROUGH {tsLapAbove:F0}mm slab + " : "")}l0 into wall above (u {uStart:F0}-{uEnd:F0}mm).",
            });
            i0 = i1 + 1;
        }
        return true;
    }

    // EmitFaceVerticals — main verticals on one face plane for one lift.
    //   SC-37 L-bar when nothing continues above (bend 50 mm below slab top,
    //   hook = t − 2·cov), otherwise SC-20 straight lapping through the slab + l0.
    private static void EmitFaceVerticals(
        RebarOutput output, WallRebarInput input,
        double liftH, string liftTag, string faceLabel,
        int dia, double spc, double L, double lbd, double l0,
        bool topNoContinuation, int lacerDia, double slabAboveMm = 0, bool isTopLift = false)
    {
        // The count spans the full length L: 3000 at 225 gives ceil(13.33) + 1 = 15. When split,
        // the helper spreads the same count of positions from cov to L − cov.
        int nVert = (int)Math.Ceiling(L / spc) + 1;
        string vShape = topNoContinuation ? "37" : "20";
        double t = input.ThicknessMm;
        double cov = input.Cover.CoverNominal;
        double vA = topNoContinuation ? RndUp(liftH - cov - 50, 5) : 0;
        double vB = topNoContinuation ? RndUp(t - 2 * cov, 5) : 0;
        double vLen = topNoContinuation ? RndUp(vA + vB, 25) : RndUp(liftH + slabAboveMm + l0, 25);
        // Marks take the first three letters of the face label, so INSIDE becomes V-INS-L2. The
        // label must have at least three characters for Substring.
        string vBase = $"V-{faceLabel.Substring(0, 3)}";
        string vMark = $"{vBase}-{liftTag}";

        // The lift number for split notes is parsed back from the tag by stripping the leading L,
        // so the tag must be L followed by digits, as the callers build it.
        if (TryEmitVerticalSplit(output, input, isTopLift,
                cov, L - cov, nVert, spc, dia, lacerDia,
                vLen, "37", RndUp(liftH - cov - 50, 5), RndUp(t - 2 * cov, 5),
                liftH, slabAboveMm, vBase, faceLabel,
                liftTag, int.Parse(liftTag.TrimStart('L'))))
        {
            return;
        }

        string note = topNoContinuation
            ? $"{faceLabel} face vertical lift {liftTag.TrimStart('L')}: SC-37 L-bar, bend 50mm below slab top, hook = t − 2·cov."
            : $"{faceLabel} face vertical lift {liftTag.TrimStart('L')}: SC-20 straight + l0 lap to lift above ({vLen:F0} mm).";

        output.Bars.Add(new RebarDefinition
        {
            BarMark = vMark, Zone = $"{faceLabel} Face Vertical {liftTag} (SC-{vShape})",
            Diameter = (BarDiameter)dia, Grade = input.Grade, ShapeCode = vShape,
            Count = nVert,
            A = topNoContinuation ? vA : vLen,
            B = topNoContinuation ? vB : 0,
            CuttingLength = vLen,
            Spacing = spc, LinkDiaMm = lacerDia,
            WallThroughSlabLapMm = topNoContinuation ? 0 : vLen - liftH,
            Note = note,
        });
    }

    // EmitFaceLacers — horizontal lacer bars on one face plane for one lift:
    // SC-37 with leg A = L/2 + l0/2 along the face and leg B cranked to the centreline.
    private static void EmitFaceLacers(
        RebarOutput output, WallRebarInput input,
        double liftH, string liftTag, string faceLabel,
        int dia, double spc, double L, double l0, double t, double cov)
    {
        int nLacer = (int)Math.Ceiling(liftH / spc) + 1;
        // Leg A covers half the length plus half a lap, and B is half the core depth floored at 50
        // before halving. Worked: L 3000, l0 480, t 250 and cov 50 give A 1750 and B 75, so the
        // total is RndUp(1825, 25) = 1825.
        double lA = RndUp(L / 2.0 + l0 / 2.0, 25);
        double lB = RndUp(Math.Max(t - 2 * cov, 50) / 2.0, 5);
        double lCL = RndUp(lA + lB, 25);

        output.Bars.Add(new RebarDefinition
        {
            BarMark = $"H-{faceLabel.Substring(0, 3)}-{liftTag}",
            Zone = $"{faceLabel} Face Lacer {liftTag} (SC-37 cranked)",
            Diameter = (BarDiameter)dia, Grade = input.Grade, ShapeCode = "37",
            Count = nLacer,
            A = lA, B = lB, CuttingLength = lCL,
            Spacing = spc,
            Note = $"{faceLabel} face lacer lift {liftTag.TrimStart('L')} — SC-37 cranked toward centreline. {spc:F0} c/c.",
        });
    }

    /// <summary>
    /// Thickness bands have inclusive upper bounds: up to 200 gives 10, up to 300 gives 12, and
    /// anything thicker gives 16. Exactly 200 therefore gives 10.
    /// </summary>
    private static int AutoWallDia(double t)
    {
        if (t <= 200) return 10;
        if (t <= 300) return 12;
        return 16;
    }

    /// <summary>
    /// Rounds up to the next multiple of m, and an exact multiple stays as it is: RndUp(3480, 50) =
    /// 3500. For negative v, Math.Ceiling moves toward zero, so RndUp(−12, 5) = −10. m must be
    /// non-zero.
    /// </summary>
    private static double RndUp(double v, double m) => Math.Ceiling(v / m) * m;
}
