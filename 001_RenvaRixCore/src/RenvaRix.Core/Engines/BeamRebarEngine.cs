/*
 * Sizes the longitudinal bars, links, side-face bars and clips of a single-span beam, and lists
 * them as rebar definitions with cutting lengths, notes and clause references. Design runs in a
 * fixed order: section geometry and bar diameters, then minimum and maximum steel, bottom bars,
 * top bars, links through DesignLinks, side-face rows and clips, optional stock-length splicing,
 * and finally area figures and a bottom-steel check in ValidateOutput. The anchorage, extension
 * and lap lengths that shape the bars come from AnchorageRules. The same quantities from the
 * selected code provider are only appended to the output's CalcAudit list. The link diameter that
 * DesignLinks returns is written onto the longitudinal bars after splicing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using RenvaRix.Core.Models;
using RenvaRix.Core.Rules;
using RenvaRix.Core.ShapeCodes;
using RenvaRix.Core.Codes;

namespace RenvaRix.Core.Engines;

/// <summary>
/// Holds no per-call state, so one instance can run Design for any number of beams; every result
/// lives in the RebarOutput each call builds.
/// </summary>
public class BeamRebarEngine
{
    private const double GammaC = 1.5;
    private const double GammaS = 1.15;

    /// <summary>
    /// Builds one RebarOutput from the input: it appends bar definitions, notes, warnings and
    /// clause references in the order of the sections below. Bar marks follow that order
    /// (B1/B1a/B1b, B1+, T1, T2, T3, T1+, L1/L2/LI, M, SC clips).
    /// </summary>
    public RebarOutput Design(BeamRebarInput input)
    {
        // ── Resolve code provider ─────────────────────────────────────────
        var codeId = input.DesignCode == DesignCodeId.Default ? ActiveSettings.DesignCode : input.DesignCode;
        // DesignCodeId.Default defers to the application-wide ActiveSettings choice, so the same
        // input can give different audit entries and clause text under different settings.
        var codeProvider = CodeProviderFactory.Get(codeId);

        var output = new RebarOutput
        {
            MemberMark  = input.MemberMark,
            IsNominal   = input.NominalMode,
            ActiveCode  = codeProvider.CodeName,
        };

        // ── Effective section depth — beam + integral slab ────────────────
        // SANS 51992-1 Cl. 5.3.2.1: where slab is monolithic with the beam,
        // the effective depth includes the slab.
        double h  = input.TotalDepthMm;                                  // beam stem depth
        // All dimensions here are millimetres; bw is the stem width and is used for steel ratios
        // and the link cage width.
        double bw = input.WebWidthMm;                                    // beam stem width
        double cover = input.Cover.CoverNominal;
        // Negative slab thicknesses are clamped to zero, so they never reduce the depth. Example:
        // stem 450, slab above 150 and slab below -20 give hEff = 600.
        double hEff  = h + Math.Max(0.0, input.SlabAboveMm) + Math.Max(0.0, input.SlabBelowMm);
        // Only strictly positive slab values count here, matching the clamping above, so the slab
        // note and clause reference appear only when a real slab is present.
        bool hasSlab = input.SlabAboveMm > 0.0 || input.SlabBelowMm > 0.0;

        // ── Bar sizes ─────────────────────────────────────────────────────
        int linkDia  = input.LinkDiameterMm > 0
            ? input.LinkDiameterMm
            : AutoLinkDia(bw);

        // A caller value of zero or less means "choose for me"; AutoBarDia then picks the diameter
        // from the stem depth alone.
        int barDiaBot = input.BottomBarDiameterMm > 0
            ? input.BottomBarDiameterMm
            : AutoBarDia(input, isTop: false);

        int barDiaTop = input.TopBarDiameterMm > 0
            ? input.TopBarDiameterMm
            : AutoBarDia(input, isTop: true);

        // ── Effective depth ──────────────────────────────────────────────
        // Effective depth d uses the DEEPER section (slab included).
        double dBot = hEff - cover - linkDia - barDiaBot * 0.5;
        // Example: hEff 600, cover 30, link ø8 and bottom ø20 give dBot = 600 − 30 − 8 − 10 = 552.
        // These depths keep the link diameter chosen here, even if DesignLinks later moves to a
        // larger link.
        double dTop = hEff - cover - linkDia - barDiaTop * 0.5;

        // ── Minimum tension steel — EC2 §9.2.1.1 ─────────────────────────
        // SANS 10100-1 Cl. 4.11.4 / SANS 51992-1 Cl. 9.2.1.1:
        //   As,min = max( 0.26·(Fctm/fyk)·bw·d , 0.0013·bw·d )
        // bw is the WEB width (not the flanged effective width).
        double fctm = MaterialProperties.Fctm(input.Concrete);
        // Both strengths come from MaterialProperties in N/mm², so the Fctm/fyk ratio below is
        // dimensionless.
        double fyk  = MaterialProperties.Fyk(input.Grade);

        // The larger of the two terms governs. Example: if Fctm returns 2.9 and Fyk returns 450,
        // 0.26·2.9/450 = 0.00168 exceeds 0.0013, giving 0.00168·300·552 ≈ 278 mm².
        double asMin = Math.Max(
            0.26 * (fctm / fyk) * bw * dBot,
            0.0013 * bw * dBot);

        // ── Maximum AS — 4% of Ac (gross concrete area) ──────────────────
        double asMax = 0.04 * bw * h;

        // ── Bar sizing ────────────────────────────────────────────────────
        int nBarsMin = BarsRequired(asMin, barDiaBot);
        // Example: 278 mm² with ø20 bars (314 mm² each) gives ceil(0.88) = 1 bar, which is raised
        // to 2 here.
        nBarsMin = Math.Max(nBarsMin, 2); // always ≥ 2 bottom bars

        // ── Anchorage length (lbd) — DesignAnchorageLength (EC2 §8.4) ────
        double lbd = AnchorageRules.DesignAnchorageLength(
            input.Concrete, input.Grade, barDiaBot,
            goodBond: true);

        // The provider's result is recorded for audit only; lbd above from AnchorageRules is the
        // value the bar geometry uses.
        var codeBottomAnch = codeProvider.DesignAnchorageLength(
            input.Concrete, input.Grade, barDiaBot, BondCondition.Good);
        // CalcAudit keeps one entry per provider call, in the order the calls are made in Design.
        output.CalcAudit.Add(codeBottomAnch);

        // ── Bottom bar extension beyond simple support ───────────────────
        double extBot = AnchorageRules.BottomBarExtensionBeyondSimpleSupport(
            input.Concrete, input.Grade, barDiaBot, input.SpanMm);
        // As with the anchorage, the provider's extension is audit-only, and extBot from
        // AnchorageRules sets the bar length.
        output.CalcAudit.Add(codeProvider.BottomBarExtensionBeyondSimpleSupport(
            input.Concrete, input.Grade, barDiaBot, input.SpanMm));

        // The bottom bar spans the clear span plus one extension at each support. Example: span
        // 6000 and extBot 200 give 6400.
        double barLengthBot = input.SpanMm + 2 * extBot;
        // RoundUp only moves upward, so 6401 becomes 6425 while 6400 stays as it is.
        barLengthBot = RoundUp(barLengthBot, 25); // round up to 25 mm

        // The user's bottom bar count is honoured; otherwise the minimum.
        int barsTypeTotal = input.BottomBarCount > 0
            ? input.BottomBarCount
            : nBarsMin;
        // The floor of 2 also applies to a caller count of 1, so the bottom layer never has fewer
        // than two bars.
        barsTypeTotal = Math.Max(2, barsTypeTotal);

        // A null shape code falls back to "20", which the cutting-length rule further down treats
        // as a straight bar with no leg added.
        string botShape = input.BottomBarShapeCode ?? "20";
        // Only the exact string "37S" selects the spliced layout; every other code goes to the
        // single full-length bar branch.
        if (botShape == "37S")
        {
            // "Spliced, crank at left support" pattern:
            //   Bottom-spliced-short: short bar with shape-37 crank at LEFT support.
            //   Bottom-spliced-long : long bar with shape-37 crank at RIGHT support,
            //                         lapping with the short bar near the LEFT support.
            double lSp         = AnchorageRules.LapLength(input.Concrete, input.Grade, barDiaBot);
            // Audit-only; lSp from AnchorageRules, rounded up to 25 mm on the next line, is the
            // lap that is actually used.
            output.CalcAudit.Add(codeProvider.LapLength(
                input.Concrete, input.Grade, barDiaBot, BondCondition.Good));
            lSp = RoundUp(lSp, 25.0);
            // The crank leg is shared by the short and long bars, and it is added once to each
            // cutting length.
            double legRaw = BendRadiusRules.CrankLegMm(barDiaBot, input.Grade, "crank");
            double leg = RoundUp(legRaw, 25.0);

            // Short bar (left): support extension + lap.
            double shortLen = extBot + lSp;

            // Same as shortLen but rounded to 25 mm, because extBot itself is not rounded.
            double lSpLeft = RoundUp(extBot + lSp, 25.0);
            // This algebra reduces to span + extBot. Example: span 6000, extBot 200 and lap 800
            // give short 1000 and long 6200; together they cover span + 2·extBot with the single
            // lap counted once.
            double longLen = RoundUp(input.SpanMm - shortLen + 2 * extBot + lSp, 25.0);

            // Count is the full bottom bar count, so each bar position receives one short bar and
            // one long bar.
            output.Bars.Add(new RebarDefinition
            {
                BarMark = "B1a",
                Zone    = "Bottom-Spliced-Short(Left)",
                Diameter= (BarDiameter)barDiaBot,
                Grade   = input.Grade, ShapeCode = "37",
                Count   = barsTypeTotal,
                A       = lSpLeft,
                B       = leg,
                C = Math.Max(0, input.SlabAboveMm),
                D = Math.Max(0, input.SlabBelowMm),
                CuttingLength = lSpLeft + leg,
                Note    = $"Spliced bottom — short bar cranked at LEFT support. " +
                          $"Lap = {lSp:F0} mm (Cl. 4.11.6.7 tension lap, off midspan).",
            });
            // The long bar carries the same leg and slab dimensions C and D as B1a; only A and the
            // cutting length differ.
            output.Bars.Add(new RebarDefinition
            {
                BarMark = "B1b",
                Zone    = "Bottom-Spliced-Long(Right)",
                Diameter= (BarDiameter)barDiaBot,
                Grade   = input.Grade, ShapeCode = "37",
                Count   = barsTypeTotal,
                A       = longLen,
                B       = leg,
                C = Math.Max(0, input.SlabAboveMm),
                D = Math.Max(0, input.SlabBelowMm),
                CuttingLength = longLen + leg,
                Note    = "Spliced bottom — long bar cranked at RIGHT support. Lap with B1a near LEFT support (off midspan tension zone)."
            });
            output.CodeReferences.Add("SANS 10100-1 Cl. 4.11.6.5 — anchorage at supports; Cl. 4.11.6.7 — tension lap location away from peak-moment region.");
        }
        else
        {
            // Maps the shape code to a leg style for CrankLegMm: "38" is bent up, "37" is a crank,
            // and any other code, including "20", asks for a 90° hook leg.
            string crankShape = botShape == "38" ? "bentup"
                              : botShape == "37" ? "crank"
                              : "90hook";
            // The leg is left unrounded here, unlike the spliced branch, and it appears as B on
            // the bar.
            double legRaw = BendRadiusRules.CrankLegMm(barDiaBot, input.Grade, crankShape);
            output.Bars.Add(new RebarDefinition
            {
                BarMark = "B1",
                Zone    = "Bottom-Full",
                Diameter= (BarDiameter)barDiaBot,
                Grade   = input.Grade, ShapeCode = botShape,
                Count   = barsTypeTotal,
                A       = barLengthBot,
                B       = legRaw,
                C = Math.Max(0, input.SlabAboveMm),
                D = Math.Max(0, input.SlabBelowMm),
                CuttingLength = botShape == "20" ? barLengthBot : botShape == "38" ? barLengthBot + 2 * legRaw : barLengthBot + legRaw,
                Note    = $"Full span bottom bars. lbd = {lbd:F0} mm. B (leg) = {legRaw:F0} mm."
            });
        }
        // Added after both branches, so every beam carries this reference once.
        output.CodeReferences.Add("SANS 51992-1 Cl. 9.2.1.1 — bottom tension steel");

        // ── Optional ADDITIONAL bottom (sagging) bars layer ──────────────
        // Emitted as a SEPARATE rebar entry — never merged into the main
        // bottom layer.
        if (input.AdditionalBottomBarCount > 0 && input.AdditionalBottomBarDiameterMm > 0)
        {
            // 0.7·span is not rounded to 25 mm, unlike the main bars. Example: span 6000 gives
            // 4200.
            double addLen  = 0.7 * input.SpanMm;               // 70% of span
            int addDia     = input.AdditionalBottomBarDiameterMm;
            int addCount   = input.AdditionalBottomBarCount;
            // Kept as its own entry, with zone "Bottom-Additional", so the host-diameter step
            // later and the bottom-steel total in ValidateOutput can find it.
            output.Bars.Add(new RebarDefinition
            {
                BarMark = "B1+",
                Zone    = "Bottom-Additional",
                Diameter= (BarDiameter)addDia,
                Grade   = input.Grade, ShapeCode = "20",
                Count   = addCount,
                A       = addLen,
                B       = 0.0,
                C = Math.Max(0, input.SlabAboveMm),
                D = Math.Max(0, input.SlabBelowMm),
                CuttingLength = addLen,
                Note    = $"Additional bottom bars at midspan ({addCount}×ø{addDia}). " +
                          $"Length = 0.70×{input.SpanMm:F0} = {addLen:F0} mm, " +
                          $"centred about midspan, layer above main bottom bars."
            });
            // The same facts go into Notes as well, so they show up at beam level and not only on
            // the bar line.
            output.Notes.Add(
                $"Additional bottom bars: {addCount}×ø{addDia} @ {addLen:F0}mm " +
                $"centred about midspan, resting on top of the main bottom bars.");
        }

        // ── Integral slab note ──────────────────────────────────────────
        if (hasSlab)
        {
            // Appears only when hasSlab is true; the slab depth still flows into dBot, As,min and
            // the link cage height either way.
            output.CodeReferences.Add(
                "SANS 51992-1 Cl. 5.3.2.1 — beam-slab T-section (effective depth includes flange)");
            output.Notes.Add(
                $"Integral slab: beam stem h={h:F0}mm + " +
                (input.SlabAboveMm > 0 ? $"slab above {input.SlabAboveMm:F0}mm " : "") +
                (input.SlabBelowMm > 0 ? $"slab below {input.SlabBelowMm:F0}mm " : "") +
                $"⇒ effective h={hEff:F0}mm, d={dBot:F0}mm.  As,min uses the " +
                "deeper section; link cage and bar placement stay inside the beam stem.");
        }

        // ── Hogging (top) bars at supports ───────────────────────────────
        // Cl. 9.2.1.2 curtailment — emitted at each support that is not
        // simply supported, or at both supports in nominal mode.
        bool leftCont  = input.LeftSupport  != BeamSupportLeft.Pinned;
        // Any support value other than Pinned counts as continuous, so new support kinds
        // automatically receive hogging bars.
        bool rightCont = input.RightSupport != BeamSupportRight.Pinned;

        // Hogging bars are sized for a quarter of As,min, and at least two are provided. Example:
        // 278 mm² gives 69.5 mm², so one ø16 bar (201 mm²) is needed and the floor raises this to
        // 2.
        int nHoggingBars = Math.Max(BarsRequired(0.25 * asMin, barDiaTop), 2);
        double extTop = AnchorageRules.TopBarExtensionBeyondSupport(
            dTop, barDiaTop, input.SpanMm);
        // Audit-only counterpart of extTop.
        output.CalcAudit.Add(codeProvider.TopBarExtensionBeyondSupport(
            dTop, barDiaTop, input.SpanMm));

        // Takes the larger of 0.35·span and extTop + lbd, where lbd is the anchorage computed
        // earlier for the bottom bar diameter. Example: span 6000 gives 2100, which exceeds 400 +
        // 800 = 1200, so the result is 2100.
        double barLengthTop = RoundUp(Math.Max(input.SpanMm * 0.35,
            extTop + lbd), 25);             // SANS §9.2.1.2 minimum

        // End legs of the top bars: bent (half anchorage) or straight (12φ).
        double lbdTopAnchor = AnchorageRules.DesignAnchorageLength(
            input.Concrete, input.Grade, barDiaTop, goodBond: true);
        // Audit-only counterpart of lbdTopAnchor.
        output.CalcAudit.Add(codeProvider.DesignAnchorageLength(
            input.Concrete, input.Grade, barDiaTop, BondCondition.Good));
        // Bent leg: half the top-bar anchorage, at least 150 mm, rounded up to 25 mm. Example: lbd
        // 640 gives 320, which rounds to 325.
        double capBend   = RoundUp(Math.Max(0.5 * lbdTopAnchor, 150.0), 25);
        // Straight leg: 12φ, at least 150 mm. Example: ø16 gives 192, which rounds to 200; ø10
        // gives 120, so the 150 minimum applies.
        double capStraight = RoundUp(Math.Max(12.0 * barDiaTop, 150.0), 25);

        // A caller count wins over the computed one; either way, T1, T2 and T3 all share this
        // count.
        int topBarsPerLayer = input.TopBarCount > 0 ? input.TopBarCount : nHoggingBars;
        topBarsPerLayer = Math.Max(2, topBarsPerLayer);

        // Shape "37" is the only value that switches the top-bar leg B to capBend; every other
        // code uses capStraight.
        string topShape = input.TopBarShapeCode ?? "55";   // Type 55 default
        // Cap the hogging bar length to the stock length less the end leg
        // and a small tolerance.
        if (input.StockLength is { } stockOne)
        {
            // The stock value is cast to int and treated as millimetres. The longer of the two
            // legs and a 50 mm allowance are taken off. Example: 6000 − 325 − 50 = 5625.
            double stockCap = (int)stockOne
                            - Math.Max(capBend, capStraight)
                            - 50.0; // small tolerance for leg geometry
            // The cap applies only when it still exceeds 2·lbd, so a short stock length cannot
            // shrink the top bar below that.
            if (stockCap > 2.0 * lbd)
                barLengthTop = Math.Min(barLengthTop, stockCap);
        }

        // Nominal mode emits the left hogging bar even over a pinned support.
        if (leftCont || input.NominalMode)
        {
            // The cutting length is A alone; the leg B is recorded as a dimension but is not added
            // here.
            output.Bars.Add(new RebarDefinition
            {
                BarMark  = "T1",
                Zone     = "Top-LeftSupport",
                Diameter = (BarDiameter)barDiaTop,
                Grade    = input.Grade, ShapeCode = topShape,
                Count    = topBarsPerLayer,
                A        = barLengthTop,
                CuttingLength = barLengthTop,
                B        = topShape == "37" ? capBend : capStraight,
                C        = Math.Max(0, input.SlabAboveMm),
                D        = Math.Max(0, input.SlabBelowMm),
                Note     = $"Top hogging bars at left support. " +
                           $"Ext. beyond support = {extTop:F0} mm."
            });
        }

        // Mirrors the left support test for the right end.
        if (rightCont || input.NominalMode)
        {
            // Identical to T1 apart from the mark, the zone and the note, so both ends have the
            // same length and leg.
            output.Bars.Add(new RebarDefinition
            {
                BarMark  = "T2",
                Zone     = "Top-RightSupport",
                Diameter = (BarDiameter)barDiaTop,
                Grade    = input.Grade, ShapeCode = topShape,
                Count    = topBarsPerLayer,
                A        = barLengthTop,
                CuttingLength = barLengthTop,
                B        = topShape == "37" ? capBend : capStraight,
                C        = Math.Max(0, input.SlabAboveMm),
                D        = Math.Max(0, input.SlabBelowMm),
                Note     = $"Top hogging bars at right support. " +
                           $"Ext. beyond support = {extTop:F0} mm."
            });
        }

        // ── Continuous top bar (lapped between supports) ─────────────────
        // Covers the midspan zone between the hogging bars T1 and T2.
        // Emitted when either support is continuous or in nominal mode.
        if (leftCont || rightCont || input.NominalMode)
        {
            // A span of zero or less skips T3 entirely rather than emitting a bar with a nonsense
            // length.
            if (input.SpanMm > 0)
            {
                // Lap into the hogging bars by 50·φ.
                double overlap = 50.0 * barDiaTop;
                // The span is reduced by the part of each hogging bar that lies outside the 50φ
                // overlap. Example: span 6000, top length 2100 and ø16 (overlap 800) give 6000 −
                // 2·1300 = 3400.
                double contLen = input.SpanMm - 2 * (barLengthTop - overlap);
                // Never shorter than two laps. Example: a span of 3000 would give −200, which is
                // lifted to 1600.
                contLen = RoundUp(Math.Max(contLen, 2 * overlap), 25);
                output.Bars.Add(new RebarDefinition
                {
                    BarMark  = "T3",
                    Zone     = "Top-Continuous",
                    Diameter = (BarDiameter)barDiaTop,
                    Grade    = input.Grade, ShapeCode = "20",
                    Count    = topBarsPerLayer,
                    A        = contLen,
                    CuttingLength = contLen,
                    C        = Math.Max(0, input.SlabAboveMm),
                    D        = Math.Max(0, input.SlabBelowMm),
                    Note     = $"Continuous top bar: laps {overlap:F0}mm into T1/T2 " +
                               $"at each end. {topBarsPerLayer}×ø{barDiaTop}."
                });
            }
        }
        // Added whether or not any top bars were emitted, because it sits outside the support
        // conditions.
        output.CodeReferences.Add("SANS 51992-1 Cl. 9.2.1.2 — top bar curtailment");

        // ── Optional ADDITIONAL top (hogging) bars layer ──────────────────
        // Independent of the main top bars (T1/T2/T3).  Length 0.7·L.
        if (input.AdditionalTopBarCount > 0 && input.AdditionalTopBarDiameterMm > 0)
        {
            // Unrounded 0.7·span, the same as the additional bottom layer.
            double addLen  = 0.7 * input.SpanMm;
            int addDia     = input.AdditionalTopBarDiameterMm;
            int addCount   = input.AdditionalTopBarCount;
            // The "Top-Additional" zone later picks up the top bar diameter as its host diameter;
            // ValidateOutput leaves it out because it only sums Bottom zones.
            output.Bars.Add(new RebarDefinition
            {
                BarMark = "T1+",
                Zone    = "Top-Additional",
                Diameter= (BarDiameter)addDia,
                Grade   = input.Grade, ShapeCode = "20",
                Count   = addCount,
                A       = addLen,
                B       = 0.0,
                C = Math.Max(0, input.SlabAboveMm),
                D = Math.Max(0, input.SlabBelowMm),
                CuttingLength = addLen,
                Note    = $"Additional top bars ({addCount}×ø{addDia}). " +
                          $"Length = 0.70×{input.SpanMm:F0} = {addLen:F0} mm, " +
                          $"centred about midspan, layer below main top bars."
            });
            // Beam-level note that repeats the additional top layer.
            output.Notes.Add(
                $"Additional top bars: {addCount}×ø{addDia} @ {addLen:F0}mm " +
                $"(layer below main top bars).");
        }

        // ── Link stirrups ────────────────────────────────────────────────
        linkDia = DesignLinks(input, output, bw, dBot, fyk, linkDia);

        // ── Side face reinforcement (SA Standard §9.2.4 / BS 8110 §3.12.5) ──
        // Emitted when requested, or in batch mode when h exceeds 750 mm
        // (SANS 10100) / 1000 mm (EC2).
        bool isSansBeam = codeId == DesignCodeId.Sans10100;
        // h here is the stem depth alone, so a slab does not push a beam over the side-face
        // threshold.
        double sideFaceThreshold = isSansBeam ? 750.0 : 1000.0;
        // An explicit middle bar count always triggers side-face bars; otherwise only batch mode
        // with a deep stem does.
        if (input.MiddleBarCount > 0 || (input.BatchMode && h > sideFaceThreshold))
        {
            int nMid;
            int midBarDia;
            double[] midRowFractions;

            // The SANS branch spaces rows at no more than 250 mm over the depth inside the cover;
            // the other branch uses a 300 mm step.
            if (isSansBeam)
            {
                // SANS 10100-1 (≈ BS 8110-1 §3.12.5.4) — max 250 mm c/c over full depth
                double innerDepth = Math.Max(100, h - 2 * cover);
                // Example: h 900 and cover 30 give an inner depth of 840; ceil(3.36) − 1 = 3 rows,
                // and at least one row is always placed.
                nMid = input.MiddleBarCount > 0
                    ? input.MiddleBarCount
                    : Math.Max(1, (int)Math.Ceiling(innerDepth / 250.0) - 1);
                // Gap between rows when nMid rows split the inner depth evenly. Example: 840/4 =
                // 210.
                double targetDepth = innerDepth / (nMid + 1);
                if (input.MiddleBarDiameterMm > 0)
                    midBarDia = input.MiddleBarDiameterMm;
                else
                {
                    // Estimate from row spacing, web width (≤ 500 mm) and fyk.
                    double btSide = Math.Min(bw, 500.0);
                    // Fetched again here; it is the same value as fyk above.
                    var fykSans = MaterialProperties.Fyk(input.Grade);
                    // Example: 210·300/450 = 140, whose square root is 11.8, so the smallest
                    // standard size at or above it, 12, is used.
                    midBarDia = RoundUpStandardBar(Math.Sqrt(targetDepth * btSide / fykSans));
                }
                // Row positions are evenly spaced fractions of the depth. Example: 3 rows give
                // 0.25, 0.50 and 0.75.
                midRowFractions = new double[nMid];
                for (int i = 0; i < nMid; ++i)
                    midRowFractions[i] = (i + 1.0) / (nMid + 1.0);
                // Recorded only on the SANS branch.
                output.CodeReferences.Add(
                    "SANS 10100-1 (BS 8110-1 Cl. 3.12.5.4 / 3.12.11.2.6) — side face bars, ≤250mm over full depth");
            }
            else
            {
                // SANS 51992-1 Cl. 9.2.4 — skin reinforcement
                midBarDia = input.MiddleBarDiameterMm > 0
                    ? input.MiddleBarDiameterMm : 12;
                // With the default count this branch is reached only when h exceeds 1000, so there
                // is always at least one row. Example: h 1100 gives ceil(900/300) = 3.
                nMid = input.MiddleBarCount > 0
                    ? input.MiddleBarCount
                    : (int)Math.Ceiling((h - 200.0) / 300.0);
                // Same even spacing of fractions as the SANS branch.
                midRowFractions = new double[nMid];
                for (int i = 0; i < nMid; ++i)
                    midRowFractions[i] = (i + 1.0) / (nMid + 1.0);
                // Recorded only on the non-SANS branch.
                output.CodeReferences.Add(
                    "SANS 51992-1 Cl. 9.2.4 / 7.3.3 — side face / skin reinforcement");
            }

            // Side-face bars run the span plus one lbd at each end. Example: 6000 + 1600 gives
            // 7600.
            double midLen = RoundUp(input.SpanMm + 2 * lbd, 25);
            // One definition per row; the row mark is "M1" when there is only one row and M1…Mn
            // otherwise.
            for (int row = 0; row < nMid; ++row)
            {
                // The fraction of this row's position across the depth.
                double rowFrac = midRowFractions[row];
                // Count 2 is one bar on each face. Spacing carries the row fraction times 1000
                // (0.25 becomes 250), not a centre-to-centre distance, and the note prints the
                // fraction with the invariant culture so the decimal mark is always a point.
                output.Bars.Add(new RebarDefinition
                {
                    BarMark  = nMid == 1 ? "M1" : $"M{row + 1}",
                    Zone     = "Middle / Side Face",
                    Diameter = (BarDiameter)midBarDia,
                    Grade    = input.Grade,
                    ShapeCode = input.MiddleBarShapeCode ?? "20",
                    Count    = 2,
                    A        = midLen,
                    CuttingLength = midLen,
                    Spacing  = rowFrac * 1000.0,
                    Note     = $"Side face row {row + 1}/{nMid} rowFrac={rowFrac.ToString("F4", CultureInfo.InvariantCulture)}: 2×ø{midBarDia}. Cl. 9.2.4."
                });
            }

            // ── SC-38C / SC-85C side-face closure clips ──
            // One clip row per side-face bar row, at twice the link spacing.
            string clipShape = (input.MiddleClipShape ?? "38").Trim();
            // "None" in any letter case turns the clips off; whitespace around it was already
            // trimmed.
            if (!string.Equals(clipShape, "None", StringComparison.OrdinalIgnoreCase))
            {
                // Follows the caller's link diameter or AutoLinkDia, not the value that
                // DesignLinks may have advanced.
                int clipBarDia = input.LinkDiameterMm > 0
                    ? input.LinkDiameterMm : AutoLinkDia(bw);
                // Uses the same rule as the default link spacing: min(0.75·d, 600) rounded down to
                // 25. Example: d 552 gives 414, which rounds down to 400.
                double clipSpacingActual = RoundDown(Math.Min(0.75 * dBot, 600.0), 25.0);
                // Clips sit at twice the link spacing. Example: links at 300 give clips at 600.
                double clipSpacing = (input.LinkSpacingMm > 0 ? input.LinkSpacingMm : clipSpacingActual) * 2.0;
                // Example: span 6000 at 600 gives 10 + 1 = 11 clips per row, counting both ends.
                int nClips = (int)Math.Ceiling(input.SpanMm / clipSpacing) + 1;

                // Clip width B spans the web inside the cover; end anchorage
                // legs are max(4φ, 75 mm).
                double tieB = RoundUp(bw - 2 * cover, 5.0);
                // Example: ø8 gives 32, so the 75 mm minimum applies; ø25 would give 100.
                double anchD = RoundUp(Math.Max(4.0 * clipBarDia, 75.0), 5.0);
                // Only shape "85" gets the extra 50 mm C segment.
                double anchC = clipShape == "85" ? 50.0 : 0.0;
                // Any value other than "85" takes the SC-38 geometry; "85" passes both anchorage
                // legs plus C as a single dimension.
                double cc    = clipShape == "85" ? ShapeCodeLibrary.ComputeCuttingLength("85", clipBarDia, tieB, anchD+anchD+anchC, 0, 0, 0, input.Grade, 0)
                                                 : ShapeCodeLibrary.ComputeCuttingLength("38", clipBarDia, tieB, 2 * anchD, 0, 0, 0, input.Grade, 0);
                // Any value other than "85" also uses the SC38C mark, while ShapeCode below keeps
                // the trimmed value as entered.
                string clipMark = clipShape == "85" ? "SC85C" : "SC38C";
                // One clip definition per side-face row, each with the same count and geometry.
                for (int row = 0; row < nMid; ++row)
                {
                    // The same fraction as the matching M row, so each clip row lines up with its
                    // bar row.
                    double rowFrac = midRowFractions[row];
                    // D is filled only for SC-85; the cutting length is rounded up to 5 mm.
                    output.Bars.Add(new RebarDefinition
                    {
                        BarMark = nMid == 1 ? clipMark : $"{clipMark}-R{row + 1}",
                        Zone    = "Middle-Bar Closure Clips (SC-" + clipShape + ")",
                        Diameter= (BarDiameter)clipBarDia,
                        Grade   = input.Grade,
                        ShapeCode = clipShape,
                        Count   = nClips,
                        A       = anchD,
                        B       = tieB,
                        C       = anchC,
                        D       = clipShape == "85" ? anchD : 0,
                        CuttingLength = RoundUp(cc, 5.0),
                        Spacing = clipSpacing,
                        Note    = $"SC-{clipShape} row {row + 1}/{nMid} rowFrac={rowFrac.ToString("F4", CultureInfo.InvariantCulture)}: {nClips}× ø{clipBarDia} @{clipSpacing:F0} c/c. Cl. 9.5.3."
                    });
                }
                // Added once, however many rows there are.
                output.CodeReferences.Add("SANS 51992-1 Cl. 9.5.3 — SC-" + clipShape + " closure clips at each middle bar row, 2× link spacing");
            }
        }

        // ── Stock-length splicing (optional) ─────────────────────────────
        if (input.StockLength.HasValue)
        {
            // Runs after every bar is listed, so splicing sees the final set; the link diameter
            // step below then covers any bars it adds or changes.
            SplicingEngine.Apply(output, input.StockLength.Value,
                                 input.Concrete, input.Grade, input.SpanMm);
        }

        // ── Thread LinkDiaMm onto every bar so the Rebar List can show the
        //    actual stirrup diameter.
        foreach (var b in output.Bars)
        {
            // A null zone is treated as empty, so such bars receive neither the link diameter nor
            // a host diameter.
            string z = b.Zone ?? string.Empty;
            // Stirrup, clip and intermediate-leg zones start with other words and are skipped.
            // Additional layers match "Bottom"/"Top" and receive the link diameter as well.
            if (z.StartsWith("Bottom") || z.StartsWith("Top") ||
                z == "Middle / Side Face")
                b.LinkDiaMm = linkDia;
            // Additional layers carry the host bar dia.
            if (z == "Bottom-Additional")
                b.HostBarDiaMm = barDiaBot;
            // The additional top layer records the main top bar diameter as its host.
            if (z == "Top-Additional")
                b.HostBarDiaMm = barDiaTop;
        }

        // ── Area calcs ───────────────────────────────────────────────────
        double longAsBot = barsTypeTotal * Math.PI / 4.0 * barDiaBot * barDiaBot;
        // Counts only the main bottom bars (barsTypeTotal of ø barDiaBot); additional and spliced
        // duplicates are not included.
        output.LongAsMm2 = longAsBot;
        // The gross area is the stem alone, bw·h, without the slab.
        output.GrossAcMm2 = bw * h;
        // Example: 278 mm² over 300·450 = 135000 gives about 0.21 %.
        output.MinAsPctRequired = asMin / (bw * h) * 100.0;
        // Always 4 %, since asMax is 0.04 of the same area.
        output.MaxAsPctAllowed  = asMax / (bw * h) * 100.0;
        // Only SANS 10100 gets the SANS clause text; every other code gets the 51992 wording.
        output.AsPctClauseRef   = codeId == DesignCodeId.Sans10100
            ? "SANS 10100-1 Cl. 4.11.4 (tension reinforcement)"
            : "SANS 51992-1 Cl. 9.2.1.1 (0.13 % min – 4 % max)";

        // ── Validation ───────────────────────────────────────────────────
        ValidateOutput(output, asMax, bw, h, input);

        // Warnings from ValidateOutput are already attached to the output when it is returned.
        return output;
    }

    /// <summary>
    /// Picks the link spacing, may raise the link diameter by one size, and emits the link bars,
    /// closing clips and optional inner legs. It returns the final link diameter. If the cage is
    /// under 70 mm it returns early with a note and a warning and emits no links.
    /// </summary>
    private static int DesignLinks(BeamRebarInput input, RebarOutput output,
                                   double bw, double d, double fyk, int linkDia)
    {
        // Minimum links — Cl 9.2.2:
        //   asw,min = 0.08·√fck/fyk·bw per metre
        double fck = MaterialProperties.Fck(input.Concrete);

        // Example: fck 30, fyk 450 and bw 300 give 0.08·5.477/450·300·1000 ≈ 292 mm² per metre.
        double asw_min = 0.08 * Math.Sqrt(fck) / fyk * bw * 1000.0; // mm²/m

        // Max spacing
        double sMax = Math.Min(0.75 * d, 600.0);
        // A caller spacing is used as given; otherwise min(0.75·d, 600) is rounded down to 25.
        // Example: d 552 gives 400.
        double spacing = input.LinkSpacingMm > 0
            ? input.LinkSpacingMm
            : RoundDown(sMax, 25);

        // Check shear: if the 2-leg area is too small, advance the link size
        double aswMm2  = 2.0 * Math.PI * Math.Pow(linkDia / 2.0, 2);
        // Example: 2-leg ø8 is 100.5 mm²; at 400 c/c that is 251 mm²/m.
        double aswPer1000 = aswMm2 / spacing * 1000.0;

        // Example: 251 < 292, so ø8 is raised to ø10 (157 mm², 393 mm²/m). A single step is taken.
        if (aswPer1000 < asw_min)
        {
            // Auto-advance link dia to next standard size
            linkDia = NextLinkDia(linkDia);
            // The new area feeds only the Asw shown in the link notes.
            aswMm2  = 2.0 * Math.PI * Math.Pow(linkDia / 2.0, 2);
        }

        // Link stirrup cutting length calculation
        double cageB = RoundUp(input.WebWidthMm - 2 * input.Cover.CoverNominal, 5);
        // Cage height A covers beam STEM + integral slab above/below, less
        // cover top and bottom.
        double cageA = RoundUp(input.TotalDepthMm
                              + Math.Max(0, input.SlabAboveMm)
                              + Math.Max(0, input.SlabBelowMm)
                              - 2 * input.Cover.CoverNominal, 5);

        // Stirrup count over the span
        int barCount = (int)Math.Ceiling(input.SpanMm / spacing) + 1;

        // Minimum practical cage height: below 70 mm a closed link cannot be
        // bent, so stirrups are omitted with an advisory note
        // (EC2-1-1 Cl 9.2.2 — omission permitted only when VEd ≤ VRdc).
        if (cageA < 70.0)
        {
            // Example: a 100 mm stem with 25 mm cover and no slab gives 50, so no links are
            // emitted.
            output.Notes.Add(
                $"Stirrups omitted: beam too shallow for closed-link bend geometry " +
                $"(effective inner depth {cageA:F0}mm < {70.0:F0}mm, " +
                $"physical floor for ø8 bend radii). " +
                $"Per SANS 51992-1 Cl. 9.2.2, shear reinforcement may be omitted " +
                $"when VEd ≤ VRdc — confirm shear capacity for this thin section.");
            // The warning accompanies the note so the omission shows up among the beam's warnings.
            output.Warnings.Add(
                $"Beam shallower than minimum for stirrup bend geometry — " +
                $"confirm shear carried by concrete alone (no stirrups emitted).");
            // Returns before any link, clip or intermediate leg is added, with the possibly
            // advanced diameter.
            return linkDia;
        }

        // Any stirrup type other than these two closed-link types falls through to the SC-72 plus
        // SC-38 pair.
        if (input.StirrupType == StirrupType.SC99_60_ClosedLink)
        {
            // SC-99-60: special closed link. Cage geometry identical to SC-60 (2-leg).
            double scLen99 = ShapeCodeLibrary.ComputeCuttingLength(
                "60", linkDia, cageB, cageA, 0, 0, 0, input.Grade);
            // Listed as grade Y450 whatever the main bar grade, although the cutting length above
            // used input.Grade.
            output.Bars.Add(new RebarDefinition
            {
                BarMark  = "L1",
                Zone     = "Stirrups-Closed Link (SC-99-60)",
                Diameter = (BarDiameter)linkDia,
                Grade    = SteelGrade.Y450,
                ShapeCode= "99-60",
                Count    = barCount,
                A        = cageB,
                B        = cageA,
                C        = Math.Max(0, input.SlabAboveMm),
                D        = Math.Max(0, input.SlabBelowMm),
                CuttingLength = RoundUp(scLen99, 5),
                Spacing  = spacing,
                Note     = $"SC-99-60 special closed links @ {spacing:F0} c/c. " +
                           $"2-leg. Asw = {aswMm2:F0} mm²."
            });
            // Each link branch adds exactly one clause reference.
            output.CodeReferences.Add(
                $"SANS 51992-1 Cl. 9.2.2 — SC-99-60 special closed link stirrups");
        }
        else if (input.StirrupType == StirrupType.SC60_ClosedLink)
        {
            // SC-60 / 2-leg closed stirrup — forms the outer corset.
            double scLen = ShapeCodeLibrary.ComputeCuttingLength(
                "60", linkDia, cageB, cageA, 0, 0, 0, input.Grade);

            // Identical to the SC-99-60 entry except for the shape code, the zone and the note.
            output.Bars.Add(new RebarDefinition
            {
                BarMark  = "L1",
                Zone     = "Stirrups-Closed Link (SC-60)",
                Diameter = (BarDiameter)linkDia,
                Grade    = SteelGrade.Y450,
                ShapeCode= "60",
                Count    = barCount,
                A        = cageB,
                B        = cageA,
                C        = Math.Max(0, input.SlabAboveMm),
                D        = Math.Max(0, input.SlabBelowMm),
                CuttingLength = RoundUp(scLen, 5),
                Spacing  = spacing,
                Note     = $"SC-60 closed links @ {spacing:F0} c/c. " +
                           $"2-leg. Asw = {aswMm2:F0} mm²."
            });
            // Clause for the SC-60 branch.
            output.CodeReferences.Add(
                $"SANS 51992-1 Cl. 9.2.2 — SC-60 closed link stirrups");
        }
        else
        {
            // SC-72 paired with SC-38 (closing clip) — open-topped stirrup.
            // The two share the same width and spacing; the clip closes the
            // open top of the SC-72.
            double scLen = ShapeCodeLibrary.ComputeCuttingLength(
                "72", linkDia, cageB, cageA, 0, 0, 0, input.Grade);

            // A and B are the cage width and height, the same as for the closed links.
            output.Bars.Add(new RebarDefinition
            {
                BarMark  = "L1",
                Zone     = "Stirrups-U-bar (SC-72)",
                Diameter = (BarDiameter)linkDia,
                Grade    = SteelGrade.Y450,
                ShapeCode= "72",
                Count    = barCount,
                A        = cageB,
                B        = cageA,
                C        = Math.Max(0, input.SlabAboveMm),
                D        = Math.Max(0, input.SlabBelowMm),
                CuttingLength = RoundUp(scLen, 5),
                Spacing  = spacing,
                Note     = $"SC-72 U-bar open stirrups @ {spacing:F0} c/c."
            });

            // Companion SC-38 closing clip per SC-72 U-bar
            int closeDia = linkDia;
            // The clip spans the cage width plus two legs of max(12φ, 100) and is rounded up to
            // 25. Example: ø8 gives 240 + 200 = 440, which becomes 450.
            double clipScLen = RoundUp(cageB + 2 * Math.Max(12*closeDia, 100), 25);
            // L2 shares the link count and spacing so every U-bar gets one clip. B is rounded to
            // 5, while the cutting length uses 25.
            output.Bars.Add(new RebarDefinition
            {
                BarMark  = "L2",
                Zone     = "Stirrup Closing Clip (SC-38)",
                Diameter = (BarDiameter)closeDia,
                Grade    = SteelGrade.Y450,
                ShapeCode= "38",
                Count    = barCount,
                A        = cageB,
                B        = RoundUp(Math.Max(12*closeDia, 100), 5),
                CuttingLength = clipScLen,
                Spacing  = spacing,
                Note     = $"SC-38 closing clip @ {spacing:F0} c/c — pairs with SC-72 U-bar."
            });
            // Clause for the open stirrup pair.
            output.CodeReferences.Add(
                $"SANS 51992-1 Cl. 9.2.2 — SC-72+SC-38 open stirrup + closing clip");
        }

        // ── Optional secondary "horizontal link" legs across the inner cage ──
        //   Total legs options: 4 → 1 pair, 6 → 2 pairs, 8 → 3 pairs
        //   Inner SC-72 pairs  +  SC-85 cross-tie for odd totals.
        // Leg spacing = W / (legs_total - 1).
        if (input.IntermediateStirrupsEnabled && input.IntermediateTotalLegs >= 4)
        {
            // Totals above 8 are capped at 8; totals under 4 never reach this block.
            int legs = Math.Min(8, input.IntermediateTotalLegs);
            bool hasCross = (legs % 2) == 1;   // Odd total — cross-tie needed.

            // The unrounded inner width and cage height; each leg rounds its own dimensions below.
            double innerW     = input.WebWidthMm - 2 * input.Cover.CoverNominal;
            double intSlabA   = Math.Max(0, input.SlabAboveMm);
            double intSlabB   = Math.Max(0, input.SlabBelowMm);
            double intCageA   = input.TotalDepthMm + intSlabA + intSlabB
                                                 - 2 * input.Cover.CoverNominal;

            // Inner pairs exclude the two outer legs of the main stirrup.
            int pairCount = (legs - 2 - (hasCross ? 1 : 0)) / 2;
            // Example: inner width 500 with 6 legs gives 100 mm between legs.
            double legSpacing = innerW / (legs - 1);

            for (int pair = 1; pair <= pairCount; ++pair)
            {
                // Each pair nests one leg spacing inside the previous one on each side. Example: 6
                // legs at 100 give widths of 300 for pair 1 and 100 for pair 2.
                double legLeft  = (legs - 1 - 2 * pair) * legSpacing;
                // Stops at the first pair narrower than 25 mm; the clause text below still reports
                // pairCount.
                if (legLeft < 25) break;          // Keep 25 mm minimum width.

                double pairB = RoundUp(legLeft, 5);
                double pairA = RoundUp(intCageA, 5);
                // SC-72 (open cage). Length for one row only.
                double scLen = ShapeCodeLibrary.ComputeCuttingLength(
                    "72", linkDia, pairB, pairA, 0, 0, 0, input.Grade);

                // Shares the main link count, spacing and diameter; the mark is LI1 when there is
                // only one pair.
                output.Bars.Add(new RebarDefinition
                {
                    BarMark  = pairCount == 1 ? "LI1" : $"LI{pair}",
                    Zone     = $"Intermediate Stirrup Leg (SC-72) pair {pair}/{pairCount}",
                    Diameter = (BarDiameter)linkDia,
                    Grade    = SteelGrade.Y450,
                    ShapeCode= "72",
                    Count    = barCount,
                    A        = pairB,
                    B        = pairA,
                    C        = intSlabA,
                    D        = intSlabB,
                    CuttingLength = RoundUp(scLen, 5),
                    Spacing  = spacing,
                    Note     = $"SC-72 intermediate U-bar pair {pair}/{pairCount} @ {spacing:F0} c/c. " +
                               $"Legs at positions {pair}·W/{legs - 1} and {legs - 1 - pair}·W/{legs - 1} of inner width."
                });
            }

            // Cross-tie at the centreline for odd totals.
            if (hasCross)
            {
                // Hook leg of at least 100 mm. Example: ø10 gives 100; ø12 gives 120.
                double cxA    = RoundUp(Math.Max(10 * linkDia, 100), 5);
                // Example: ø10 gives 80 + 25 = 105, which exceeds the 75 mm minimum.
                double cxB    = RoundUp(Math.Max(8 * linkDia + 25, 75), 5);
                double cxC    = RoundUp(intCageA, 5);
                double cxD    = RoundUp(Math.Max(10 * linkDia, 100), 5);
                // A, B and D are summed into the first dimension passed to the library, with the
                // full depth C as the second.
                double cxLen  = ShapeCodeLibrary.ComputeCuttingLength(
                    "85", linkDia, cxA + cxB + cxD, cxC, 0, 0, 0, input.Grade);

                // A single centred tie per link position, using the same count and spacing as L1.
                output.Bars.Add(new RebarDefinition
                {
                    BarMark  = "LIc",
                    Zone     = "Intermediate Stirrup Leg (SC-85, centred)",
                    Diameter = (BarDiameter)linkDia,
                    Grade    = SteelGrade.Y450,
                    ShapeCode= "85",
                    Count    = barCount,
                    A        = cxA,
                    B        = cxB,
                    C        = cxC,
                    D        = cxD,
                    CuttingLength = RoundUp(cxLen, 5),
                    Spacing  = spacing,
                    Note     = $"SC-85 centred intermediate cross-tie @ {spacing:F0} c/c. " +
                               $"Floating leg at beam centreline — " +
                               $"A={cxA:F0} hook, B={cxB:F0} tail, C={cxC:F0} full depth, " +
                               $"D={cxD:F0} bond foot. Dimensions scale with Ø{linkDia}."
                });
            }

            // Reports the capped leg total, the planned pairCount and the inner spacing.
            output.CodeReferences.Add(
                $"SANS 51992-1 Cl. 9.2.2 — intermediate stirrup legs: total {legs} legs " +
                $"({pairCount}× SC-72" +
                (hasCross ? " + 1× SC-85 centred" : "") + $"). Inner-leg spacing {legSpacing:F0} mm.");
        }

        // Returns the final diameter, which is then written onto the longitudinal and side-face
        // bars.
        return linkDia;
    }

    // ── Auto-diameter ────────────────────────────────────────────────────────

    /// <summary>
    /// Main bar ø from total depth, used when the caller has not specified one.
    /// </summary>
    private static int AutoBarDia(BeamRebarInput input, bool isTop)
    {
        // Only the stem depth is used; slab thickness and span do not affect the choice.
        double depth = input.TotalDepthMm;
        // Each band gives a top bar one size smaller than the bottom bar, except above 750 mm,
        // where the pairing is 20 and 32.
        if (depth <= 300.0) return isTop ? 12 : 16;
        if (depth <= 500.0) return isTop ? 16 : 20;
        if (depth <= 750.0) return isTop ? 20 : 25;
        return isTop ? 20 : 32;
    }

    /// <summary>
    /// Link ø from web width, used when the caller has not specified one
    /// via <c>LinkDiameterMm</c>.
    /// </summary>
    private static int AutoLinkDia(double bw) =>
        bw <= 300.0 ? 8 : 10;   // ≤300 mm beam → ø8; wider → ø10

    /// <summary>Pick the smallest standard SA diameter on/above the requested ø.</summary>
    private static int RoundUpStandardBar(double dMm)
    {
        // The search assumes this list is in ascending order.
        int[] stds = { 12, 16, 20, 25, 32, 40 };
        // Returns the first size at or above the request. Example: 11.8 gives 12 and 17 gives 20.
        foreach (var s in stds)
            if (s >= dMm) return s;
        // Requests above 40 are capped at 40.
        return stds[stds.Length - 1];
    }

    /// <summary>
    /// Example: 8 becomes 10; a size not listed, such as 16, gets 4 added to become 20.
    /// </summary>
    private static int NextLinkDia(int current) =>
        current switch { 6 => 8, 8 => 10, 10 => 12, 12 => 16, _ => current + 4 };

    // ── Helpers ──────────────────────────────────────────────────────────────

    private static int BarsRequired(double asReqMm2, int barDiaMm) =>
        (int)Math.Ceiling(asReqMm2 / (Math.PI / 4.0 * barDiaMm * barDiaMm));

    /// <summary>
    /// Example: RoundUp(6401, 25) = 6425; exact multiples stay as they are.
    /// </summary>
    private static double RoundUp(double v, double multiple) =>
        Math.Ceiling(v / multiple) * multiple;

    /// <summary>
    /// Example: RoundDown(414, 25) = 400.
    /// </summary>
    private static double RoundDown(double v, double multiple) =>
        Math.Floor(v / multiple) * multiple;

    /// <summary>
    /// Sums the area of every bar whose zone starts with "Bottom", including both spliced bars, the
    /// additional layer and any bars left by splicing, and warns when the total exceeds asMax.
    /// </summary>
    private void ValidateOutput(RebarOutput output, double asMax, double bw, double h, BeamRebarInput input)
    {
        // Count bottom steel
        double totalBotSteel = 0;
        // Runs over the final list, after splicing, and counts each bar definition's count times
        // its area.
        foreach (var bar in output.Bars)
        {
            // Unlike the earlier loop in Design, this uses Zone directly, with no empty fallback.
            if (bar.Zone.StartsWith("Bottom"))
                totalBotSteel += bar.Count * Math.PI / 4.0 * Math.Pow((int)bar.Diameter, 2);
        }

        // Example: 4×ø25 = 1963 mm² against asMax 0.04·300·450 = 5400 raises no warning.
        if (totalBotSteel > asMax)
        {
            // The warning is added to the output's Warnings list; the bars themselves are left as
            // they are.
            output.Warnings.Add($"WARNING: Bottom steel As = {totalBotSteel:F0} mm² exceeds As,max = {asMax:F0} mm² " +
                $"(Cl. 9.2.1.1). Reduce bar count or size.");
        }
    }
}
