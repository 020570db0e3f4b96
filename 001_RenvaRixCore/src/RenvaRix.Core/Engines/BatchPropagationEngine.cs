/*
 * Runs rebar design for a list of structural elements, one at a time, against shared batch
 * settings. Process reads each element's type and resolves its cover. It then hands the element to
 * a per-type builder that fills a nominal-mode input object and calls the matching design engine.
 * Every exception is caught per element and stored as a failed BatchResult, so later elements
 * still run. Columns with two or more lifts produce one output per lift. Summarise then folds the
 * results into counts, bar totals, mass, warnings and failure messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenvaRix.Core.Codes;
using RenvaRix.Core.Models;

namespace RenvaRix.Core.Engines
{
    /// <summary>
    /// Processes a list of BatchElements against shared BatchSettings.
    /// One element failing never stops the rest — all errors are stored in
    /// BatchResult and reported at the end in BatchSummary.
    /// </summary>
    public class BatchPropagationEngine
    {
        /// <summary>
        /// Each engine is created once with this object and reused for every element and every lift
        /// that it processes.
        /// </summary>
        private readonly BeamRebarEngine _beamEngine = new BeamRebarEngine();
        private readonly ColumnRebarEngine _colEngine = new ColumnRebarEngine();
        private readonly SlabRebarEngine _slabEngine = new SlabRebarEngine();
        private readonly WallRebarEngine _wallEngine = new WallRebarEngine();
        private readonly FoundationRebarEngine _fndEngine = new FoundationRebarEngine();

        /// <summary>
        /// Process all elements and return per-element results.
        /// The optional progress callback fires before each element is designed.
        /// </summary>
        public IReadOnlyList<BatchResult> Process(
            IEnumerable<BatchElement> elements,
            BatchSettings settings,
            Action<int, int, string> progressCallback = null)
        {
            var results = new List<BatchResult>();
            // The input is materialised once, so the total is known up front for progress
            // reporting and the sequence is not enumerated twice.
            var list = elements.ToList();
            int total = list.Count;

            for (int i = 0; i < total; i++)
            {
                var el = list[i];
                // Reports a 1-based position before designing, for example (3, 10, "C3"), so the
                // callback also fires for elements that later fail.
                progressCallback?.Invoke(i + 1, total, el.Mark);

                try
                {
                    // Cover is resolved inside the try, so an exception here is recorded against
                    // this element only. The value is then adjusted below before any processor
                    // receives it.
                    var cov = CoverSpec.ForExposure(settings.Exposure, settings.Concrete);
                    // Only a positive override counts; zero or a negative value falls through to
                    // the per-type cover from ActiveSettings.
                    if (settings.CoverOverride > 0)
                    {
                        cov.CoverNominal = settings.CoverOverride;
                        // An explicit cover also applies to the bottom face of a foundation.
                        if (string.Equals(el.ElementType, "Foundation", StringComparison.OrdinalIgnoreCase))
                            cov.CoverBottom = settings.CoverOverride;
                    }
                    else
                    {
                        // No user-specified cover → apply the per-element-type cover
                        // from the active settings; foundations also take the
                        // configured bottom cover.
                        cov.CoverNominal = ActiveSettings.CoverForType(
                            el.ElementType, cov.CoverNominal);
                        // These type checks ignore case. The switch further down is
                        // case-sensitive, so "wall" still reaches the wall processor while "beam"
                        // reaches the default branch and throws.
                        if (string.Equals(el.ElementType, "Foundation", StringComparison.OrdinalIgnoreCase))
                            cov.CoverBottom = ActiveSettings.CoverFoundationBottomMm;
                    }

                    // Both stay null for beams, columns and slabs; only the wall and foundation
                    // processors fill them through their out parameters.
                    WallRebarInput wallInput = null;
                    FoundationRebarInput fndInput = null;

                    var allOuts = new List<RebarOutput>();
                    if (string.Equals(el.ElementType, "Wall", StringComparison.OrdinalIgnoreCase))
                    {
                        // The constructed wall input is kept on the result.
                        var oneOut = ProcessWall(el, settings, cov, out wallInput);
                        allOuts.Add(oneOut);
                    }
                    else if (string.Equals(el.ElementType, "Foundation", StringComparison.OrdinalIgnoreCase))
                    {
                        var oneOut = ProcessFoundation(el, settings, cov, out fndInput);
                        allOuts.Add(oneOut);
                    }
                    else
                    {
                        // Exact, case-sensitive match on the type string; any other value throws
                        // and is recorded as a failed result with the exception message.
                        switch (el.ElementType)
                        {
                            case "Beam":  allOuts.Add(ProcessBeam(el, settings, cov)); break;
                            // Columns replace the whole list rather than appending, because the
                            // lift processor returns one output per lift.
                            case "Column":  allOuts = ProcessColumnLifts(el, settings, cov); break;
                            case "Slab":  allOuts.Add(ProcessSlab(el, settings, cov)); break;
                            default:
                                throw new NotSupportedException($"Element type '{el.ElementType}' is not supported.");
                        }
                    }

                    // Every successful branch leaves at least one output in allOuts, so allOuts[0]
                    // exists here; for a multi-lift column it is the first lift.
                    results.Add(new BatchResult
                    {
                        Element = el,
                        Output = allOuts[0],  // first lift for legacy single-output display
                        AllOutputs = allOuts,
                        WallInput = wallInput,
                        FoundationInput = fndInput,
                        Success = true,
                    });
                }
                catch (Exception ex)
                {
                    // Failed results carry a placeholder output holding only the mark, and no wall
                    // or foundation input, so Summarise still has an Output to fall back on.
                    results.Add(new BatchResult
                    {
                        Element = el,
                        Output = new RebarOutput { MemberMark = el.Mark },
                        Success = false,
                        Error = ex.Message,
                    });
                }
            }

            return results;
        }

        // ── Per-type processors ───────────────────────────────────────────────

        private RebarOutput ProcessBeam(BatchElement el, BatchSettings s, CoverSpec cov)
        {
            // Beams with an EFFECTIVE total depth < 350 mm use straight Type 20 bars.
            // Effective depth = the beam's own section height plus any integral
            // slab thickness above and below (negative slab values count as 0).
            double effectiveDepth = el.Depth
                + Math.Max(0.0, el.IntegralSlabAboveMm)
                + Math.Max(0.0, el.IntegralSlabBelowMm);
            // Example: Depth 250 with 150 mm of slab above and -20 below gives 250 + 150 + 0 =
            // 400, which is not shallow. The same beam with no slabs gives 250, which is shallow.
            bool shallow = effectiveDepth < 350.0;
            // Otherwise the bottom bars use shape code '37S' and the top bars '37'.
            string bottomShape = (effectiveDepth < 350.0) ? "20"  : "37S";
            // Shallow beams use "20" for both faces; deeper beams get "37S" at the bottom and "37"
            // at the top.
            string topShape    = (effectiveDepth < 350.0) ? "20" : "37";

            // TotalDepthMm receives the beam's own depth only; the slab thicknesses travel
            // separately. Supports are always pinned, and only the exact strings "TBeam" and
            // "LBeam" change the section from rectangular.
            var input = new BeamRebarInput
            {
                MemberMark      = el.Mark,
                WebWidthMm      = el.Width,
                TotalDepthMm    = el.Depth,
                SpanMm          = el.Span,
                Concrete        = s.Concrete,
                Grade           = s.Grade,
                Cover           = cov,
                NominalMode     = true,
                BatchMode       = true,
                LeftSupport     = BeamSupportLeft.Pinned,    // conservative default
                RightSupport    = BeamSupportRight.Pinned,
                SectionType     = el.SectionSubtype == "TBeam" ? BeamSection.TBeam :
                                  el.SectionSubtype == "LBeam" ? BeamSection.LBeam : BeamSection.Rectangular,
                BottomBarShapeCode = bottomShape,
                TopBarShapeCode    = topShape,
                StockLength     = StockLength.L9m,
                DesignCode      = ActiveSettings.DesignCode,
                // Integral slab thicknesses passed to the beam engine.
                SlabAboveMm     = el.IntegralSlabAboveMm,
                SlabBelowMm     = el.IntegralSlabBelowMm,
            };
            // The shallow-beam note is appended to the engine's output after design, so it sits
            // after any notes the engine wrote.
            var bo = _beamEngine.Design(input);
            if (shallow)
            {
                bo.Notes.Add(
                    $"Shallow beam (effective h={effectiveDepth:F0}mm < 350mm) — " +
                    $"bottom and top bars emitted as SC-20 straight bars instead of SC-37 cranked.");
            }
            return bo;
        }

        /// <summary>
        /// Used for columns with fewer than two lifts, and only reached through ProcessColumnLifts.
        /// </summary>
        private RebarOutput ProcessColumn(BatchElement el, BatchSettings s, CoverSpec cov)
        {
            // Only the exact subtype "Circular" gives a circular, helical column, and Width then
            // serves as the diameter. With a column above, the top condition is Continuous for
            // either section shape.
            bool isWired = el.SectionSubtype == "Circular";

            // Middle bars are selected by ApplyAutoColumnSideBars after the input is built.
            var input = new ColumnRebarInput
            {
                MemberMark = el.Mark,
                SectionType = isWired ? ColumnSectionType.Circular : ColumnSectionType.Rectangular,
                WidthMm = el.Width,
                DepthMm = el.Depth,
                DiameterMm = isWired ? el.Width : el.Width, // Column uses WidthMm for diameter in circular
                ClearHeightMm = el.Height,
                Concrete = s.Concrete,
                Grade = s.Grade,
                Cover = cov,
                NominalMode = true,
                FollowAboveEnabled = s.FollowAboveEnabled,
                StarterBarsEnabled = s.StarterBarsEnabled,
                IsHelical = isWired,
                HasFoundationBelow = el.HasFoundationBelow,
                TopCondition = !el.HasColumnAbove ? ColumnTopCondition.EndCondition :
                               isWired ? ColumnTopCondition.Continuous : ColumnTopCondition.Continuous,
                TopSlabThicknessMm = el.TopSlabThicknessMm,
                FoundationDepthMm = el.FoundationBelowDepthMm,
                FoundationLengthMm = el.FoundationBelowLengthMm,
                FoundationWidthMm  = el.FoundationBelowWidthMm,
                FoundationCoverMm  = el.FoundationBelowCoverMm,
                StockLength = StockLength.L9m,
                DesignCode = ActiveSettings.DesignCode,
                // Propagate geometry data from extractor for above column
                ColumnAboveIsCircular = el.AboveIsCircular,
                ColumnAboveRealWidthMm = el.AboveRealWidthMm,
                ColumnAboveRealDepthMm = el.AboveRealDepthMm,
                ColumnAboveRealDiameterMm = el.AboveRealDiameterMm,
                ColumnAboveLocalEccXMm = el.AboveLocalEccXMm,
                ColumnAboveLocalEccYMm = el.AboveLocalEccYMm,
                ColumnAboveRelRotationDeg = el.AboveRelRotationDeg,
                ColumnAboveCentroidInside = el.AboveCentroidInside,
                ColumnAboveIsSlanted = el.AboveIsSlanted,
                ColumnAboveRakeDeg = el.AboveRakeDeg,
                ColumnAboveSlantDxLocal = el.AboveSlantDxLocal,
                ColumnAboveSlantDyLocal = el.AboveSlantDyLocal,
                ColumnAboveSlantDz = el.AboveSlantDz,
                ColumnAboveAxisWx   = el.AboveAxisWx,
                ColumnAboveAxisWy   = el.AboveAxisWy,
                ColumnAboveAxisWz   = el.AboveAxisWz,
                ColumnAboveSecXWx   = el.AboveSecXWx,
                ColumnAboveSecXWy   = el.AboveSecXWy,
                ColumnAboveSecXWz   = el.AboveSecXWz,

                // World-XY joint between this column and the one above
                ColumnAboveJointWxMm = el.AboveJointWxMm,
                ColumnAboveJointWyMm = el.AboveJointWyMm,
                // Starter pile-hat — XY + slab context from BatchElement.
                StarterSlabFound = el.StarterSlabFound,
                StarterSoffitZMm = el.StarterSoffitZMm,
                StarterSlabThkMm = el.StarterSlabThkMm,
                StarterPositionsUV = el.StarterPositionsUV,
                // Below-column foundation footprint resolved at extract time.
                StarterBelowFound       = el.StarterBelowFound,
                StarterBelowIsCircular  = el.StarterBelowIsCircular,
                StarterBelowWidthMm     = el.StarterBelowWidthMm,
                StarterBelowDepthMm     = el.StarterBelowDepthMm,
                StarterBelowDiaMm       = el.StarterBelowDiaMm,
                StarterBelowRelRotDeg   = el.StarterBelowRelRotDeg,
                StarterBelowOffsetUMm   = el.StarterBelowOffsetUMm,
                StarterBelowOffsetVMm   = el.StarterBelowOffsetVMm,
            };
            // Side-bar sizing runs before Design and only alters rectangular inputs that have no
            // middle bars or manual count yet.
            ApplyAutoColumnSideBars(input);
            return _colEngine.Design(input);
        }

        /// <summary>
        /// Size-based middle-bar selection for rectangular columns.
        ///
        /// Middle bars per side are derived from the clear length between the
        /// corner-bar insets (cover + 10 mm link + 6 mm) at a maximum spacing of
        /// 250 mm. The main-bar diameter is the smallest catalogue size whose
        /// total area reaches 0.2 % of the gross section.
        /// Selects MiddleBarCountLong, MiddleBarCountShort, LongBarDiameterMm and
        /// MiddleBarDiameterMm. Idempotent: skips when middles already set or when
        /// ManualMainBarCount ≥ 4 (manual mode).
        /// </summary>
        private static void ApplyAutoColumnSideBars(ColumnRebarInput input)
        {
            // The early returns leave the input untouched, and the engine then chooses the bars
            // itself.
            if (input == null) return;
            if (input.SectionType != ColumnSectionType.Rectangular) return;
            // After one run, ManualMainBarCount is 4 and the middle counts are set, so a second
            // call returns here without changing anything.
            if (input.MiddleBarCountLong > 0 || input.MiddleBarCountShort > 0 ||
                input.ManualMainBarCount >= 4)
                return;

            double longDim  = input.WidthMm;
            double shortDim = input.DepthMm;
            // A zero or negative dimension skips auto-selection rather than producing negative
            // clear lengths.
            if (longDim <= 0 || shortDim <= 0) return;

            // A null cover falls back to 40 mm nominal. Each corner inset is cover + 10 + 6, for
            // example 40 → 56 mm.
            double cover = input.Cover != null ? input.Cover.CoverNominal : 40.0;
            double edgeInsetMm = cover + 10.0 + 6.0;

            // Converts a face dimension into a middle-bar count by dividing the clear length
            // between corner bars into bays no wider than 250 mm.
            int MiddlesFor(double dim)
            {
                const double maxSpacing = 250.0;
                double clear = dim - 2.0 * edgeInsetMm;
                // A clear length of exactly 250 gives no middle bars; 251 gives Ceiling(1.004) = 2
                // bays, so one middle bar.
                if (clear <= maxSpacing) return 0;
                var d = (int)System.Math.Ceiling(clear / maxSpacing);
                // Bays minus one gives the number of middle bars, since the corner bars close both
                // ends.
                return System.Math.Max(0, d - 1);
            }

            // Sides are sorted by size, so the larger dimension gets the long-face count whichever
            // of width or depth it came from.
            double longSide  = System.Math.Max(longDim, shortDim);
            double shortSide = System.Math.Min(longDim, shortDim);
            int middlesLong  = MiddlesFor(longSide);
            int middlesShort = MiddlesFor(shortSide);
            // When neither face needs middle bars, for example 300 × 300 with 56 mm insets (clear
            // 188), the method returns and the engine decides.
            if (middlesLong + middlesShort == 0) return;

            // Four corners plus middle bars on both long faces and both short faces. For 600 × 400
            // with 40 cover: clears 488 and 288 give one middle each, so 4 + 2 + 2 = 8.
            int totalMains   = 4 + 2 * middlesLong + 2 * middlesShort;

            // Minimum steel is 0.2 % of the gross section; for 600 × 400 that is 480 mm².
            double minSteelRequired = 0.002 * longDim * shortDim;     // 0.2%

            int[] diaCatalog = new[] { 12, 16, 20, 25, 32, 40 };
            int pickedDia = 12;
            // Takes the first catalogue size whose total area meets the minimum. For the 8-bar
            // example, 12 mm gives 8 × 113.1 ≈ 905 ≥ 480, so 12 is picked. If no size meets it,
            // the loop ends on 40.
            foreach (int d in diaCatalog)
            {
                pickedDia = d;
                double aSingle = System.Math.PI / 4.0 * d * d;
                if (totalMains * aSingle >= minSteelRequired) break;
            }
            if (pickedDia < 12) pickedDia = 12;   // never below 12T

            // Marks the input as auto-sized with four corner bars; together with the middle counts
            // this stops later calls from resizing it.
            input.ManualMainBarCount = 4;
            input.MiddleBarCountLong = middlesLong;
            input.MiddleBarCountShort = middlesShort;
            input.LongBarDiameterMm = pickedDia;
            // Corner and middle bars share one diameter.
            input.MiddleBarDiameterMm = pickedDia;
        }

        /// <summary>
        /// Per-lift processor. When the element carries multiple lifts,
        /// generates one ColumnOutput per lift with the lift-specific
        /// foundation and top flags. Falls back to single-lift
        /// processing when the element has 0-1 lifts (legacy behaviour).
        /// </summary>
        private System.Collections.Generic.List<RebarOutput> ProcessColumnLifts(
            BatchElement el, BatchSettings s, CoverSpec cov)
        {
            // If no lifts, fall back to single-element processing (legacy path).
            if (el.Lifts == null || el.Lifts.Count < 2)
                return new System.Collections.Generic.List<RebarOutput> { ProcessColumn(el, s, cov) };

            // Reached only for two or more lifts; like ProcessColumn, only the exact "Circular"
            // subtype is helical.
            bool isWired = el.SectionSubtype == "Circular";
            var outputs = new System.Collections.Generic.List<RebarOutput>();
            // Every lift adds exactly one output, skipped or not, so the outputs line up with the
            // element's lifts.
            foreach (var lift in el.Lifts)
            {
                // Skipped lifts emit an empty RebarOutput so the 1-based index
                // doesn't shift but no rebar is produced.
                if (lift.Skip)
                {
                    // A skipped lift's mark gets a lift suffix, for example Index 0 → "C1.L1".
                    // Designed lifts keep the plain element mark and are told apart by LiftIndex.
                    var skipOut = new RebarOutput
                    {
                        MemberMark = $"{el.Mark}.L{lift.Index + 1}",
                        IsNominal  = true,
                    };
                    skipOut.Notes.Add("Lift skipped by Batch by Filter — level not in selection.");
                    outputs.Add(skipOut);
                    continue;
                }
                // Only a top lift with no column above ends in EndCondition and takes the slab
                // thickness. A top lift under a continuing column is treated as Continuous.
                bool lastLift = lift.IsTopLift && !el.HasColumnAbove;
                // Each lift receives the whole element height as ClearHeightMm; the lift's own
                // extent is given by LiftZBottomMm and LiftZTopMm.
                var input = new ColumnRebarInput
                {
                    MemberMark = el.Mark,
                    SectionType = isWired ? ColumnSectionType.Circular : ColumnSectionType.Rectangular,
                    WidthMm  = el.Width,
                    DepthMm  = el.Depth,
                    DiameterMm = el.Width,
                    ClearHeightMm = el.Height,
                    Concrete = s.Concrete,
                    Grade = s.Grade,
                    Cover = cov,
                    NominalMode = true,
                    IsTopLift = lift.IsTopLift,
                    FollowAboveEnabled = s.FollowAboveEnabled,
                    StarterBarsEnabled = s.StarterBarsEnabled,
                    IsHelical = isWired,
                    // Foundation flags: bottom lift inherits el's flag; upper lifts always false.
                    HasFoundationBelow = lift.IsBottomLift && el.HasFoundationBelow,
                    FoundationDepthMm = lift.IsBottomLift ? el.FoundationBelowDepthMm : 0,
                    FoundationLengthMm = lift.IsBottomLift ? el.FoundationBelowLengthMm : 0,
                    FoundationWidthMm  = lift.IsBottomLift ? el.FoundationBelowWidthMm  : 0,
                    FoundationCoverMm  = lift.IsBottomLift ? el.FoundationBelowCoverMm  : 0,
                    // Last lift → SlabRectangular; other lifts → SlabHelical (circular) or ColumnAbove.
                    TopCondition = lastLift ? ColumnTopCondition.EndCondition
                                  : isWired ? ColumnTopCondition.Continuous
                                  :           ColumnTopCondition.Continuous,
                    // The discriminators that pick the right term per level:
                    LiftZBottomMm = lift.ZBottomMm,
                    LiftZTopMm    = lift.ZTopMm,
                    LiftIndex     = lift.Index,
                    // Per-lift slab thickness for the last lift.
                    TopSlabThicknessMm = lastLift ? lift.SlabAboveThicknessMm : 0,
                    StockLength = StockLength.L9m,
                    DesignCode = ActiveSettings.DesignCode,
                    // Above-column geometry.
                    ColumnAboveIsCircular     = el.AboveIsCircular,
                    ColumnAboveRealWidthMm    = el.AboveRealWidthMm,
                    ColumnAboveRealDepthMm    = el.AboveRealDepthMm,
                    ColumnAboveRealDiameterMm = el.AboveRealDiameterMm,
                    ColumnAboveLocalEccXMm    = el.AboveLocalEccXMm,
                    ColumnAboveLocalEccYMm    = el.AboveLocalEccYMm,
                    ColumnAboveRelRotationDeg = el.AboveRelRotationDeg,
                    ColumnAboveCentroidInside = el.AboveCentroidInside,
                    ColumnAboveIsSlanted      = el.AboveIsSlanted,
                    ColumnAboveRakeDeg        = el.AboveRakeDeg,
                    ColumnAboveSlantDxLocal   = el.AboveSlantDxLocal,
                    ColumnAboveSlantDyLocal   = el.AboveSlantDyLocal,
                    ColumnAboveSlantDz        = el.AboveSlantDz,
                    ColumnAboveAxisWx         = el.AboveAxisWx,
                    ColumnAboveAxisWy         = el.AboveAxisWy,
                    ColumnAboveAxisWz         = el.AboveAxisWz,
                    ColumnAboveSecXWx         = el.AboveSecXWx,
                    ColumnAboveSecXWy         = el.AboveSecXWy,
                    ColumnAboveSecXWz         = el.AboveSecXWz,
                    ColumnAboveJointWxMm      = el.AboveJointWxMm,
                    ColumnAboveJointWyMm      = el.AboveJointWyMm,
                    // Starter pile-hat data is only passed at the bottom lift.
                    StarterSlabFound   = lift.IsBottomLift && el.StarterSlabFound,
                    StarterSoffitZMm   = el.StarterSoffitZMm,
                    StarterSlabThkMm   = el.StarterSlabThkMm,
                    StarterPositionsUV = lift.IsBottomLift ? el.StarterPositionsUV : new double[0],
                    // Below-column foundation footprint (shared across all lifts).
                    StarterBelowFound       = el.StarterBelowFound,
                    StarterBelowIsCircular  = el.StarterBelowIsCircular,
                    StarterBelowWidthMm     = el.StarterBelowWidthMm,
                    StarterBelowDepthMm     = el.StarterBelowDepthMm,
                    StarterBelowDiaMm       = el.StarterBelowDiaMm,
                    StarterBelowRelRotDeg   = el.StarterBelowRelRotDeg,
                    StarterBelowOffsetUMm   = el.StarterBelowOffsetUMm,
                    StarterBelowOffsetVMm   = el.StarterBelowOffsetVMm,
                };
                // Side bars are sized again for every lift. All lifts share the element's section,
                // so each gets the same selection.
                ApplyAutoColumnSideBars(input);
                outputs.Add(_colEngine.Design(input));
            }
            return outputs;
        }

        private RebarOutput ProcessSlab(BatchElement el, BatchSettings s, CoverSpec cov)
        {
            // SpanY falls back to 1.5 × Span when Length is not positive, for example 4000 → 6000.
            // Only the exact "TwoWay" subtype makes a two-way slab.
            var input = new SlabRebarInput
            {
                MemberMark = el.Mark,
                ThicknessMm = el.Depth,
                SpanXMm = el.Span,
                SpanYMm = el.Length > 0 ? el.Length : el.Span * 1.5,
                Concrete = s.Concrete,
                Grade = s.Grade,
                Cover = cov,
                NominalMode = true,
                SlabType = el.SectionSubtype == "TwoWay" ? SlabType.TwoWay : SlabType.OneWay,
                StockLength = StockLength.L9m,
                DesignCode = ActiveSettings.DesignCode,
            };
            return _slabEngine.Design(input);
        }

        private RebarOutput ProcessWall(BatchElement el, BatchSettings s, CoverSpec cov, out WallRebarInput builtInput)
        {
            // Infill mode needs both the compound flag and a positive structural-layer thickness;
            // otherwise the full Width is used for design.
            bool isCompoundInfill = el.IsCompoundConcreteWall && el.StructuralLayerThicknessMm > 0;
            double engThickness = isCompoundInfill ? el.StructuralLayerThicknessMm : el.Width;

            // The steel ratios below are scaled by m: 1.0 for single-layer infill, 0.5 for other
            // walls.
            double m = isCompoundInfill ? 1.0 : 0.5;
            // Spacing is capped at the smaller of three times the thickness and 400 mm.
            double maxSpacing = System.Math.Min(3.0 * engThickness, 400.0);

            int vDia = isCompoundInfill ? 10 : 12;
            double vAw = m * 0.0020 * engThickness * 1000.0;
            // Spacing is bar area × 1000 / required area per metre, floored to 25 mm. Example: a
            // 200 mm wall needs 0.5 × 0.002 × 200 × 1000 = 200 mm²/m; a 12 mm bar gives 565.5,
            // which floors to 550 and is then capped to 400. The Max(1.0, …) keeps zero thickness
            // from dividing by zero.
            double vSpacing = System.Math.Floor(System.Math.PI * (vDia / 2.0) * (vDia / 2.0) * 1000.0 / System.Math.Max(1.0, vAw) / 25.0) * 25.0;
            if (vSpacing > maxSpacing) vSpacing = System.Math.Floor(maxSpacing / 25.0) * 25.0;
            // Spacing never goes below 100 mm. With zero thickness the cap is 0, so the clamp sets
            // 100.
            if (vSpacing < 100) vSpacing = 100;

            int hDia = isCompoundInfill ? 8 : 10;
            // For positive thickness the first term is the larger, so the horizontal minimum is m
            // × 0.1 % per metre. Example: 200 mm wall → 100 mm²/m; a 10 mm bar gives 775, which is
            // capped to 400.
            double hMin = m * System.Math.Max(0.0010 * engThickness * 1000.0, 0.0005 * engThickness * 1000.0);
            double hSpacing = System.Math.Floor(System.Math.PI * (hDia / 2.0) * (hDia / 2.0) * 1000.0 / System.Math.Max(1.0, hMin) / 25.0) * 25.0;
            if (hSpacing > maxSpacing) hSpacing = System.Math.Floor(maxSpacing / 25.0) * 25.0;
            if (hSpacing < 100) hSpacing = 100;

            // Infill is always single-layer; otherwise only the exact "RetainingWall" subtype
            // changes the default shear-wall type.
            var wType = isCompoundInfill ? WallType.SingleLayer : (el.SectionSubtype == "RetainingWall" ? WallType.RetainingWall : WallType.ShearWall);

            // Per-lift splicing: one WallLiftInput per lift carried by the element.
            // When the element has no lifts, a single lift is synthesised from
            // the base elevation and the wall height.
            var lifts = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                (el.Lifts ?? new System.Collections.Generic.List<BatchLift>()),
                (BatchLift L) => new WallLiftInput
                {
                    Index             = L.Index,
                    ZBottomMm         = L.ZBottomMm,
                    ZTopMm            = L.ZTopMm,
                    IsBottomLift      = L.IsBottomLift,
                    IsTopLift         = L.IsTopLift,
                    SlabAboveThicknessMm = L.SlabAboveThicknessMm,
                    Skip              = L.Skip,
                }));
            // Skip flags are copied through unchanged, so the wall engine handles skipped lifts
            // itself, unlike the column path.
            if (lifts.Count == 0)
            {
                double baseZ = el.BaseElevationMm;
                lifts.Add(new WallLiftInput
                {
                    Index             = 0,
                    ZBottomMm         = baseZ,
                    ZTopMm            = baseZ + el.Height,
                    IsBottomLift      = true,
                    IsTopLift         = true,
                    SlabAboveThicknessMm = 0,
                    Skip              = false,
                });
            }

            // Length falls back to Span when not positive. Web clips are off for infill or walls
            // under 1000 mm tall, and 800 mm otherwise. A column above is passed as HasWallAbove.
            var input = new WallRebarInput
            {
                MemberMark = el.Mark,
                ThicknessMm = engThickness,
                HeightMm = el.Height,
                LengthMm = el.Length > 0 ? el.Length : el.Span,
                Concrete = s.Concrete,
                Grade = s.Grade,
                Cover = cov,
                NominalMode = true,
                WallType = wType,
                BoundaryCondition = WallBoundaryCondition.None,
                WebClipSpacingMm = (isCompoundInfill || el.Height < 1000) ? 0 : 800,
                VertBarDiaMm = vDia,
                VertSpacingMm = vSpacing,
                HorizBarDiaMm = hDia,
                HorizSpacingMm = hSpacing,
                StockLength = StockLength.L9m,
                DesignCode = ActiveSettings.DesignCode,
                // Propagate wall rules
                HasFoundationBelow = el.HasFoundationBelow,
                HasWallAbove = el.HasColumnAbove,
                WallAboveFootprintU = el.WallAboveFootprintU,
                SuppressBottomStarters = false,
                Lifts = lifts,
            };
            // Assigned before Design runs; the caller keeps it only on a successful result.
            builtInput = input;
            return _wallEngine.Design(input);
        }

        private RebarOutput ProcessFoundation(BatchElement el, BatchSettings s, CoverSpec cov, out FoundationRebarInput builtInput)
        {
            // Structural form is tagged via SectionSubtype:
            // 'Pad' (default), 'PileCap-N' (N = 1..12 pile count),
            // or 'Strip' (wall footing).
            var subtype = FoundationSubtype.Pad;
            // The default of four piles stays unless the suffix parses to 1..12. "PileCap-3" gives
            // 3 and turns on the B3 diagonal, while "PileCap-15" or "PileCap-x" stays at 4.
            int pileCount = 4;
            // A null or empty subtype, and any unrecognised string, leaves the foundation as a
            // Pad.
            if (!string.IsNullOrEmpty(el.SectionSubtype))
            {
                if (el.SectionSubtype.StartsWith("PileCap-", StringComparison.OrdinalIgnoreCase))
                {
                    subtype = FoundationSubtype.PileCap;
                    if (int.TryParse(el.SectionSubtype.Substring("PileCap-".Length), out int pc) && pc >= 1 && pc <= 12)
                        pileCount = pc;
                }
                else if (el.SectionSubtype.Equals("Strip", StringComparison.OrdinalIgnoreCase))
                    subtype = FoundationSubtype.Strip;
            }

            // For a PileCap the two footprint axes are passed exactly as they appear
            // on the model — no swap.
            // For Strip: Length = longer axis so the strip runs along the longer span.
            double padLengthMm, padWidthMm, stripLengthMm;
            if (subtype == FoundationSubtype.PileCap)
            {
                padLengthMm = el.Width;   // X-extent
                padWidthMm  = el.Length;  // Y-extent
                stripLengthMm = 0;
            }
            else if (subtype == FoundationSubtype.Strip)
            {
                // Example: Length 1000 and Width 6000 give a 6000 mm strip that is 1000 mm wide.
                stripLengthMm = Math.Max(el.Length, el.Width);   // longer axis = strip running direction
                padLengthMm = stripLengthMm;
                padWidthMm  = Math.Min(el.Length, el.Width);
            }
            else  // Pad
            {
                // Pad length takes the larger of Length and Span, and width the smaller of Length
                // and Width. For example, Length 2000, Span 1500 and Width 1800 give 2000 × 1800.
                padLengthMm = Math.Max(el.Length, el.Span);
                padWidthMm  = Math.Min(el.Length, el.Width);
                stripLengthMm = 0;
            }

            // Depth falls back to Height when not positive. Top bars are always requested,
            // perimeter bars only for pile caps, starters are off, and the strip options are fixed
            // values.
            var input = new FoundationRebarInput
            {
                MemberMark = el.Mark,
                PadLengthMm = padLengthMm,
                PadWidthMm  = padWidthMm,
                PadDepthMm = el.Depth > 0 ? el.Depth : el.Height,
                StripLengthMm = stripLengthMm,
                Concrete = s.Concrete,
                Grade = s.Grade,
                Cover = cov,
                NominalMode = true,
                StockLength = StockLength.L9m,
                DesignCode = ActiveSettings.DesignCode,
                Subtype = subtype,
                PileCount = pileCount,
                CapOutlineXYmm        = el.CapOutlineXYmm,
                PileCentroidsXYmm     = el.PileCentroidsXYmm,
                HasTopReinforcement   = true,
                HasPerimeterReinforcement = (subtype == FoundationSubtype.PileCap),
                StripUseStirrup       = false,
                StripWallStarters     = false,
                StripWallLayers       = 2,
                StripUseSplice        = false,
                StripSpliceLengthMm   = 9000,
                HasB3Diagonal         = (pileCount == 3),
                B3BarCount            = 3,
                GenerateStarters      = false,
            };
            builtInput = input;
            return _fndEngine.Design(input);
        }

        // ── Post-batch summary ────────────────────────────────────────────────

        public static BatchSummary Summarise(IReadOnlyList<BatchResult> results)
        {
            // Every output of a result is counted (all lifts), falling back to
            // the single Output when AllOutputs is empty.
            IEnumerable<RebarOutput> Outs(BatchResult r) =>
                (r.AllOutputs != null && r.AllOutputs.Count > 0) ? r.AllOutputs : new[] { r.Output };
            // Bars and mass come only from successful results, counting every lift. Warnings are
            // gathered from all results, including failed placeholders, with null warning lists
            // treated as empty.
            return new BatchSummary
            {
                TotalElements = results.Count,
                Succeeded = results.Count(r => r.Success),
                Failed = results.Count(r => !r.Success),
                TotalBars = results.Where(r => r.Success)
                                   .SelectMany(Outs)
                                   .Sum(o => o.Bars.Sum(b => b.Count)),
                TotalMassKg = results.Where(r => r.Success)
                                     .SelectMany(Outs)
                                     .Sum(o => o.Bars.Sum(b => b.TotalMass)),
                Warnings = results.SelectMany(Outs)
                                     .SelectMany(o => o.Warnings ?? new List<string>())
                                     .ToList(),
                FailedElements = results.Where(r => !r.Success)
                                        .Select(r => $"{r.Element.Mark}: {r.Error}")
                                        .ToList(),
            };
        }
    }

    /// <summary>
    /// Aggregate returned by Summarise. The lists start empty so a summary built by hand never has
    /// null collections.
    /// </summary>
    public class BatchSummary
    {
        public int TotalElements { get; set; }
        public int Succeeded { get; set; }
        public int Failed { get; set; }
        public int TotalBars { get; set; }
        public double TotalMassKg { get; set; }
        public List<string> Warnings { get; set; } = new List<string>();
        public List<string> FailedElements { get; set; } = new List<string>();
    }
}
