/*
 * Builds the reinforcement schedule for one concrete column, or for one lift of it, as a list of
 * bar definitions with notes, warnings and clause references. Design can first narrow the input to
 * the lift height. It then sends the input to the rectangular or circular routine and runs three
 * passes that read the bars already placed: stamping the column-above geometry onto main bars,
 * adding kink-zone links, and adding starters into a slab below. Each shape routine sizes main
 * bars from a minimum steel area and adds foundation starters, optional middle and inner-row bars,
 * links or helices, and optional stock-length splicing. It ends with ValidateColumn, which checks
 * the steel limits and, when an axial load is given, the axial capacity. The RebarOutput object is
 * the shared state: each step appends to or updates its Bars, Notes, Warnings and CodeReferences,
 * so later steps depend on the marks and shape codes earlier steps wrote.
 */
using RenvaRix.Core.Models;
using RenvaRix.Core.Codes;
using RenvaRix.Core.Rules;
using RenvaRix.Core.ShapeCodes;

namespace RenvaRix.Core.Engines;

/// <summary>
/// Designs column reinforcement per SANS 51992-1 §9.5.
/// </summary>
public class ColumnRebarEngine
{
    /// <summary>
    /// Returns the same RebarOutput object that the shape routine filled in. The three passes after
    /// the shape dispatch change that object in place, so they must stay after it. Kink-zone links
    /// look for the L1 link and for SC-41 or SC-62 mains, and slab starters count V-marked mains;
    /// none of these exist before the section routine has run.
    /// </summary>
    public RebarOutput Design(ColumnRebarInput input)
    {
        // ── V1 LIFT slicing ───────────────────────────────────────────────
        // When the user has assigned V-numbers (LiftZBottomMm/LiftZTopMm
        // populated by V1Admin), design only the slice of the column that
        // spans this lift, using the lift height as ClearHeight. Without
        // V-numbers, behaviour is unchanged (full column height).
        if (input.LiftZBottomMm.HasValue && input.LiftZTopMm.HasValue)
        {
            // Example: a lift from 3000 to 6000 mm gives a 3000 mm lift height, which replaces
            // ClearHeightMm. A zero or negative span, with top at or below bottom, falls through
            // and the full input is designed unchanged. The lift fields are still copied into the
            // output below in that case.
            double liftHeight = input.LiftZTopMm.Value - input.LiftZBottomMm.Value;
            if (liftHeight > 0)
            {
                // Only the local parameter is reassigned. The caller's input object keeps its
                // original clear height, and everything below works on the clone.
                input = CloneForLift(input, liftHeight);
            }
        }
        // The lift fields are read from the input as it now stands, which may be the clone. The
        // output therefore records the lift even when its span was not positive and no slicing
        // took place.
        var output = new RebarOutput
        {
            MemberMark = input.MemberMark,
            IsNominal  = input.NominalMode,
            LiftZBottomMm = input.LiftZBottomMm,
            LiftZTopMm    = input.LiftZTopMm,
            LiftIndex     = input.LiftIndex,
        };

        // Any SectionType other than Rectangular, not only Circular, goes to the circular routine.
        // Both routines fill in and return the output object they were given.
        var result = input.SectionType == ColumnSectionType.Rectangular
            ? DesignRectangular(input, output)
            : DesignCircular(input, output);

        // Stamp Follow-above context (plan centroidal axis) onto mains, then
        // add the kink-zone links and slab starters, which are derived from
        // the bars already placed.
        StampFollowAbove(input, result);
        // Adds LK only when a kink is detected from the input or from cranked bars. It reads the
        // L1 link that the section routine has already written.
        AddKinkZoneLinks(input, result);
        // Runs last, so it also sees the LK links added just above. Their link shape codes are
        // filtered out before the main bars are counted, so they do not change the starter count.
        AddSlabStarters(input, result);
        return result;
    }

    /// <summary>
    /// Starter legs into a SLAB found below the column (spec: starter-bars
    /// bullet — always the column's own vertical main bars, never the 550H+
    /// hairpins; the slab's top mat is the excluded "repeated-above" scope).
    ///
    /// One starter is designed per column main bar of this lift. Which bars
    /// actually receive a starter is decided against the model at placement.
    /// </summary>
    private void AddSlabStarters(ColumnRebarInput input, RebarOutput output)
    {
        // There are three early exits: no bar list, starters switched off, or no slab detected
        // below. In each case the method returns without adding any note.
        if (output?.Bars == null) return;
        if (!input.StarterBarsEnabled) return;
        if (!input.StarterSlabFound) return;

        // Host column dia + total bar count of this lift's main mark(s),
        // and grade/cover for the legs below.
        int mainDia = 0, mainTotal = 0;
        // These defaults matter only if no main bar is found, and in that case the method returns
        // before using them.
        SteelGrade mainGrade = SteelGrade.Y450;
        int linkDiaHere = 0; // outer link dia, any main section/condition
        foreach (var b in output.Bars)
        {
            if (b.BarMark == null) continue;
            // Link, clip and helix shape codes are skipped when counting. Among those bars, only
            // the first one marked L1 or H1 sets the link diameter shown in the note. A split
            // helix uses the marks H1a and H1b, which do not match, so such columns fall back to
            // the automatic link diameter.
            if (b.ShapeCode == "60" ||
                b.ShapeCode == "99-60" ||
                b.ShapeCode == "52" ||
                b.ShapeCode == "65" ||
                b.ShapeCode == "67" ||
                b.ShapeCode == "86")
            {
                if (linkDiaHere == 0 && (b.BarMark == "L1" || b.BarMark == "H1"))
                    linkDiaHere = (int)b.Diameter;
                continue;
            }
            // Counts marks that begin with V and do not end in S. V1, V2, V3, VI, V2I and V3I all
            // count, while foundation starters such as V1S, V2S and VIS are left out.
            if (!b.BarMark.StartsWith("V") || b.BarMark.EndsWith("S")) continue; // only this lift's column bars
            // Diameter and grade come from the first qualifying bar. Later bars of another
            // diameter still add to the total but do not change the size of the starters.
            if (mainDia == 0)
            {
                mainDia   = (int)b.Diameter;
                mainGrade = b.Grade;
            }
            // A bar whose Count is 0 or less still adds one. Example: V1 with 8 bars plus V2 with
            // 4 gives mainTotal 12, and therefore 12 ST starters.
            mainTotal += Math.Max(1, b.Count);
        }
        // With no qualifying main bar there is nothing to start, so no ST bar and no note are
        // added.
        if (mainDia <= 0 || mainTotal <= 0) return;
        // If neither L1 nor H1 supplied a diameter, AutoColumnLinkDia decides it from the main
        // bar: Ø8 below Ø32 and Ø10 from Ø32 up.
        if (linkDiaHere <= 0)
            linkDiaHere = AutoColumnLinkDia(mainDia);

        // Cover falls back to 35 mm when no cover object is present. It is used only in the note
        // text, not in the leg lengths.
        double cov = input.Cover?.CoverNominal ?? 35.0;

        // One starter per column main bar; the designed count is cleared
        // against the model at placement.
        int starterBarCount = mainTotal;

        output.Notes.Add($"Starter bars enabled for this column ({mainTotal} Ø{mainDia} mains, " +
                  $"{cov:F0} mm cover, Ø{linkDiaHere} links). Which bars actually " +
                  $"receive a starter is decided against the bars present in the " +
                  $"model on both sides of the joint, so the final count may be " +
                  $"lower than {mainTotal}.");
        // Anchorage of a bent starter per §8.4.4.
        double lbdS = AnchorageRules.DesignAnchorageLength(
            input.Concrete, mainGrade, mainDia);
        // Anchorage and lap use the grade and diameter of the first main bar found, not the input
        // grade, so the legs match the bars being started.
        double lap = AnchorageRules.LapLength(input.Concrete, mainGrade, mainDia);
        // Example: lbd 600 mm gives 0.7 × 600 = 420 mm. lbd 200 mm gives 140 mm, which is raised
        // to the 150 mm floor.
        double legH = Math.Max(0.7 * lbdS, 150.0); // horizontal leg in the slab
        // Vertical leg spans the slab thickness (less 50 mm at the soffit)
        // plus a lap.
        double legV = Math.Max(0, input.StarterSlabThkMm - 50.0) + lap;
        // Example: a 250 mm slab and an 800 mm lap give legV = 200 + 800 = 1000 mm. A slab thinner
        // than 50 mm adds nothing, and the vertical leg is then just the lap. Both legs round up
        // to the next 5 mm.
        legH = RoundUp(legH, 5); legV = RoundUp(legV, 5);

        // One ST definition covers all starters. The empty PositionsUV array leaves the positions
        // to the placement step, and C records the slab-depth part of the vertical leg. The
        // cutting length is computed from the rounded legs and then rounded up to 5 mm again.
        output.Bars.Add(new RebarDefinition
        {
            BarMark       = "ST",
            Zone          = "Starter-Bars-IntoSlab",
            Diameter      = (BarDiameter)mainDia,
            Grade         = mainGrade,
            ShapeCode     = "37",
            Count         = starterBarCount,
            A             = legV,
            B             = legH,
            C             = Math.Max(0, input.StarterSlabThkMm - 50.0),
            CuttingLength = RoundUp(ShapeCodeLibrary.ComputeCuttingLength(
                "37", mainDia, legV, legH, 0, 0, 0, mainGrade, 0), 5),
            PositionsUV   = new double[0],  // corner/kink geometry comes at placement
            Note          = $"Starter bars: {starterBarCount} Ø{mainDia} L-bars cast " +
                            $"into the slab at the base, one for every main bar " +
                            $"that receives no lap from the column below. " +
                            $"Horizontal leg {legH:F0} mm (0.7·lbd, min 150) sitting " +
                            $"50 mm above the soffit and turned outward; vertical leg " +
                            $"{legV:F0} mm (slab {input.StarterSlabThkMm:F0} − 50 + " +
                            $"lap {lap:F0}). Placed against the bars actually " +
                            $"present in the model on both sides of the joint; " +
                            $"count revised at placement."
        });
        // This second note explains the mark and the anchorage basis. The earlier note gives the
        // bar count, cover and link size used.
        output.Notes.Add($"{starterBarCount} starter bar(s) added at the base " +
                         $"of this column (mark ST) for main bars with no lapping " +
                         $"bar below. Horizontal legs are anchorage, not laps — " +
                         $"0.7·lbd per SANS 51992-1 Cl. 8.4.4 for a bent bar.");
        // Added once per call. Because the method returns early when starters are off or no slab
        // is found, this reference appears only when ST bars were actually added.
        output.CodeReferences.Add("SANS 51992-1 Cl. 8.4.4 — anchorage of bent bars");
    }

    /// <summary>
    /// A bend in the column's central axis kinks its MAIN BARS at the joint.
    /// When such a kink is present, three detailing links (mark LK) are added
    /// below the top of the column.
    ///
    /// A kinked bar develops a transverse deviation force
    /// T = 2·F_bar·sin(θ/2) (≈17% of the bar force at 8°, ≈59% at 31°),
    /// which this SIMPLE mode does NOT size — per spec that is the
    /// engineer's call. The links LK below the joint are detailing only.
    /// </summary>
    private void AddKinkZoneLinks(ColumnRebarInput input, RebarOutput output)
    {
        // Nothing is added when the output has no bars, when no kink is detected, or when there is
        // no L1 link. Helical circular columns have no L1, so they never receive LK links.
        if (output?.Bars == null) return;

        bool slanted = input.ColumnAboveIsSlanted;
        // The rake comes from the input only when the slant flag is set. The bar scan below can
        // raise this value but never lower it.
        double rake = input.ColumnAboveIsSlanted ? input.ColumnAboveRakeDeg : 0;

        // Besides the input flag, a slant is also detected from the bar
        // shape codes just placed: if any kinked bar (SC-62 main lap, SC-41
        // corner crank) exists in the output, the rake is real and its
        // magnitude is recovered geometrically (asin(D/B) for the crank).
        foreach (RebarDefinition b in output.Bars)
        {
            // An SC-62 bar marks a kink but carries no angle, so the input rake is used, even when
            // the slant flag on the input is off.
            if (b.ShapeCode == "62")
            {
                slanted = true;
                rake = Math.Max(rake, input.ColumnAboveRakeDeg);
            }
            else if (b.ShapeCode == "41" && b.D > 0 && b.B > 0)
            {
                slanted = true;
                // D is capped at B so that Asin stays within its domain, and B is floored at 1 to
                // avoid dividing by zero. The section routines set D to bar plus link diameter on
                // every SC-41 crank, so cranked mains alone trigger this branch. Example: a Ø20
                // bar with Ø8 links gives D 28 and B 285, an angle of about 5.6°.
                double crankArg = Math.Min(1.0, b.D / Math.Max(1.0, b.B));
                rake = Math.Max(rake, Math.Asin(crankArg) * 180.0 / Math.PI);
            }
        }
        if (!slanted) return;

        // Reference link: the lift's outer link L1.
        RebarDefinition? corner = null;
        foreach (RebarDefinition b in output.Bars)
            if (b.BarMark == "L1") { corner = b; break; }
        // LK takes its diameter, grade, shape, dimensions and cutting length from the first L1
        // found, so it matches the outer link of this lift.
        if (corner == null) return;
        int links = 3;
        // This is 2·sin(θ/2) expressed as a percentage; rake·π/360 is half the angle in radians.
        // Example: 30° gives 200·sin(15°) ≈ 52 %.
        double deviationPct = 200.0 * Math.Sin(rake * Math.PI / 360.0);
        // The count of 3 at 75 mm spacing is fixed and does not depend on the rake. The deviation
        // figure appears only in the note.
        output.Bars.Add(new RebarDefinition
        {
            BarMark       = "LK",
            Zone          = "Links-KinkZone",
            Diameter      = corner.Diameter,
            Grade         = corner.Grade,
            ShapeCode     = corner.ShapeCode,
            Count         = links,
            A             = corner.A,
            B             = corner.B,
            CuttingLength = corner.CuttingLength,
            Spacing       = 75.0,
            Note          = $"Kink-zone links: {links} @ {75.0:F0} mm c/c " +
                            $"immediately below the top of the column, confining the " +
                            $"{rake:F1}° bend in the main bars (deviation force " +
                            $"≈ {deviationPct:F0}% of bar force). NOT sized against that force — " +
                            $"the engineer must verify."
        });
        output.Notes.Add($"{links} additional links (mark LK) added at {75.0:F0} mm c/c " +
                         $"below the top of this column to confine the {rake:F1}° bend " +
                         $"in the main bars. These are detailing links, not designed " +
                         $"reinforcement.");
        // Recorded only when LK links are actually added, because every earlier exit returns
        // before this point.
        output.CodeReferences.Add("SANS 51992-1 Cl. 8.7.4.1 — transverse reinforcement at laps");
    }

    /// <summary>
    /// Stamps follow-above + the rebar's OWN referenced-column plan geometry
    /// onto the designed bars (per docs/COLUMN-ABOVE-EXTRACTION.md §3.2, §6).
    ///
    /// V1 scope: the mains (V1/V2/V3 and inner VI) only — the "crank and
    /// continue" case the user cares about. The below-slab starters (…S) are
    /// part of the foundation, not the column's own rebar, and keep the
    /// existing continuous-vertical behaviour. Everything else (links,
    /// nominals, foundation) stays on the identity-collapse path.
    /// </summary>
    private void StampFollowAbove(ColumnRebarInput input, RebarOutput output)
    {
        // Returns with no notes when there are no bars. A real dimension above 1 mm on any axis
        // counts as real geometry; zeros mean the column above was not measured, and follow-above
        // is then silent.
        if (output?.Bars == null) return;

        // Detection: the above column has REAL dims populated. ColumnAbove*RealDim
        // is what the input carries when the AE1 Interrogate proxy ran; the
        // (ColumnAboveWidthMm,...) fields are the legacy plan-cell extents and
        // are no longer the trigger.
        bool aboveHasRealGeom =
            input.ColumnAboveRealWidthMm   > 1.0 ||
            input.ColumnAboveRealDepthMm   > 1.0 ||
            input.ColumnAboveRealDiameterMm > 1.0;

        // If the above column has no real geometry, follow-above cannot apply.
        bool enabled = aboveHasRealGeom;

        // Effective flag: turn off when above matches below within tolerance.
        bool effective = false;
        if (enabled)
        {
            // ── Geometry-difference check ────────────────────────────────
            // If the above is circular but this is rectangular (or vice
            // versa), it's ALWAYS a shape change — follow-above needs to
            // run, even if dims happen to look similar.
            bool thisCircular = input.SectionType == ColumnSectionType.Circular;
            bool aboveCircular = input.ColumnAboveIsCircular;
            // A change of shape is enough on its own. Otherwise the 10 mm tolerance applies to
            // each dimension: a 400 mm face below and 405 mm above is the same section, while 400
            // and 450 is a change. Circular pairs compare only their diameters.
            if (thisCircular != aboveCircular) effective = true;
            else if (!aboveCircular)
            {
                if (System.Math.Abs(input.WidthMm - input.ColumnAboveRealWidthMm) > 10.0
                 || System.Math.Abs(input.DepthMm - input.ColumnAboveRealDepthMm) > 10.0)
                    effective = true;
            }
            else
            {
                // For two circular sections only the diameter is tested, so an above width or
                // depth has no effect here.
                if (System.Math.Abs(input.DiameterMm - input.ColumnAboveRealDiameterMm) > 10.0)
                    effective = true;
            }

            // Eccentricity (local u/v)
            if (System.Math.Abs(input.ColumnAboveLocalEccXMm) > 10.0
             || System.Math.Abs(input.ColumnAboveLocalEccYMm) > 10.0)
                effective = true;

            // Rotation
            if (System.Math.Abs(input.ColumnAboveRelRotationDeg) > 2.0)
                effective = true;

            // Slanted column above is always an effective difference.
            if (input.ColumnAboveIsSlanted) effective = true;
        }

        // Follow-above needs all four conditions: the feature switch, the top lift of the stack,
        // real geometry above, and at least one difference. A difference is a shape change, a
        // dimension or local eccentricity beyond 10 mm, a relative rotation beyond 2°, or a slant.
        // Intermediate lifts never trigger, even when the geometry differs.
        bool trigger = input.FollowAboveEnabled && input.IsTopLift && enabled && effective;
        if (aboveHasRealGeom && !trigger)
        {
            // The conditions are checked in this order, so only the first failing one is reported.
            // With no real geometry above, no note is written at all.
            string reason =
                !input.FollowAboveEnabled ? "feature toggled OFF" :
                !input.IsTopLift          ? "not the stack-top lift (intermediate lifts run straight through)" :
                !effective                ? "section above matches within tolerance (no real change to follow)" :
                                            "unknown";
            output.Notes.Add($"Follow-above: not applied — {reason}.");
        }

        if (trigger)
        {
            // Eccentricity and relative rotation are reported rounded to whole numbers. The note
            // is added once per lift, not once per bar.
            output.Notes.Add($"Follow-above: active — above ecc=" +
                             $"({input.ColumnAboveLocalEccXMm:F0},{input.ColumnAboveLocalEccYMm:F0})mm, " +
                             $"relRot={input.ColumnAboveRelRotationDeg:F0}°, centroidInside={input.ColumnAboveCentroidInside} " +
                             $"(near bars crank ≤100mm, far/offset bars hook).");
            if (input.ColumnAboveIsSlanted)
            {
                // The 14.04° threshold is the angle of a 1-in-4 slope, atan(0.25). Example: a 10°
                // rake reports 200·sin(5°) ≈ 17 % and no warning; a 20° rake reports ≈ 35 % and
                // adds the warning.
                output.Notes.Add($"Axis change of {input.ColumnAboveRakeDeg:F1}° at the top of this column — " +
                                 $"main bars are placed as SC-62 kinked laps running parallel to the " +
                                 $"axis above. NOTE: a kinked bar develops a transverse deviation force " +
                                 $"of 2·F·sin(θ/2) ≈ {200.0 * Math.Sin(input.ColumnAboveRakeDeg * Math.PI / 360.0):F0}% " +
                                 $"of the bar force at the bend. Links at the joint must be checked to " +
                                 $"restrain it — RenvaRix does not size them." +
                                 (input.ColumnAboveRakeDeg > 14.04 ? "  WARNING: the kink exceeds 1:4; consider couplers or separately anchored bars instead of a bent lap." : string.Empty));
            }
        }

        foreach (var b in output.Bars)
        {
            string mark = b.BarMark ?? "";
            // For this purpose, main bars are marks starting V1, V2, V3 or VI that do not end in S
            // and have shape 41, 37 or 20. The V2 and V3 prefixes also take in the inner V2I and
            // V3I bars. Links, clips and starters are left untouched.
            bool isMain =
                (mark.StartsWith("V1") || mark.StartsWith("V2") || mark.StartsWith("V3") || mark.StartsWith("VI")) &&
                !mark.EndsWith("S") &&
                (b.ShapeCode == "41" || b.ShapeCode == "37" || b.ShapeCode == "20");
            if (isMain)
            {
                // The above-column geometry is copied onto main bars whether or not follow-above
                // triggered. FollowAboveActive is the only field that records the decision itself.
                b.FollowAboveActive = trigger;
                b.AboveIsCircular = input.ColumnAboveIsCircular;
                b.AboveRealWidthMm = input.ColumnAboveRealWidthMm;
                b.AboveRealDepthMm = input.ColumnAboveRealDepthMm;
                b.AboveRealDiameterMm = input.ColumnAboveRealDiameterMm;
                b.AboveLocalEccXMm = input.ColumnAboveLocalEccXMm;
                b.AboveLocalEccYMm = input.ColumnAboveLocalEccYMm;
                b.AboveRelRotationDeg = input.ColumnAboveRelRotationDeg;
                b.AboveCentroidInside = input.ColumnAboveCentroidInside;
                b.AboveIsSlanted = input.ColumnAboveIsSlanted;
                b.AboveRakeDeg = input.ColumnAboveRakeDeg;
                b.AboveSlantDxLocal = input.ColumnAboveSlantDxLocal;
                b.AboveSlantDyLocal = input.ColumnAboveSlantDyLocal;
                b.AboveSlantDz = input.ColumnAboveSlantDz;
                b.AboveAxisWx = input.ColumnAboveAxisWx;
                b.AboveAxisWy = input.ColumnAboveAxisWy;
                b.AboveAxisWz = input.ColumnAboveAxisWz;
                b.AboveSecXWx = input.ColumnAboveSecXWx;
                b.AboveSecXWy = input.ColumnAboveSecXWy;
                b.AboveSecXWz = input.ColumnAboveSecXWz;
                b.AboveJointWxMm = input.ColumnAboveJointWxMm;
                b.AboveJointWyMm = input.ColumnAboveJointWyMm;
                // Lap length at the top of the bar, in mm.
                b.TopLapLengthMm = AnchorageRules.LapLength(input.Concrete, input.Grade,
                                                            (int)b.Diameter);
            }
        }
    }

    /// <summary>
    /// V1 LIFT slice clone — copies every column input field but overrides
    /// ClearHeightMm to the supplied lift height. Used by Design() when
    /// V-numbering is active.
    /// </summary>
    private static ColumnRebarInput CloneForLift(ColumnRebarInput src, double liftHeightMm)
    {
        // Any ColumnRebarInput property that is not assigned in this initializer takes its default
        // value in the clone. A new input property must therefore be added here, or designs sliced
        // into lifts will lose it.
        return new ColumnRebarInput
        {
            MemberMark     = src.MemberMark,
            SectionType    = src.SectionType,
            WidthMm        = src.WidthMm,
            DepthMm        = src.DepthMm,
            DiameterMm     = src.DiameterMm,
            ClearHeightMm  = liftHeightMm,   // <-- the only difference
            Concrete       = src.Concrete,
            Grade          = src.Grade,
            Cover          = src.Cover,
            NEdKN          = src.NEdKN,
            NominalMode    = src.NominalMode,
            FollowAboveEnabled = src.FollowAboveEnabled,
            StarterBarsEnabled = src.StarterBarsEnabled,
            IsTopLift          = src.IsTopLift,
            LongBarDiameterMm = src.LongBarDiameterMm,
            LinkDiameterMm    = src.LinkDiameterMm,
            LinkPattern       = src.LinkPattern,
            LinkSpacingMm     = src.LinkSpacingMm,
            IsHelical         = src.IsHelical,
            TopCondition      = src.TopCondition,
            ManualMainBarCount = src.ManualMainBarCount,
            MiddleBarCountLong = src.MiddleBarCountLong,
            MiddleBarCountShort = src.MiddleBarCountShort,
            MiddleBarDiameterMm = src.MiddleBarDiameterMm,
            InnerRowEnabled   = src.InnerRowEnabled,
            InnerBarCount     = src.InnerBarCount,
            InnerBarDiameterMm = src.InnerBarDiameterMm,
            InnerCountLong    = src.InnerCountLong,
            InnerCountShort   = src.InnerCountShort,
            InnerOffsetMm     = src.InnerOffsetMm,
            ClipShape         = src.ClipShape,
            OuterLinkShapeCode = src.OuterLinkShapeCode,
            StockLength       = src.StockLength,
            HasFoundationBelow = src.HasFoundationBelow,
            FoundationCoverMm  = src.FoundationCoverMm,
            FoundationLengthMm = src.FoundationLengthMm,
            FoundationWidthMm  = src.FoundationWidthMm,
            FoundationDepthMm  = src.FoundationDepthMm,
            // Carry V-numbers through so the design output records the
            // lift index.
            LiftZBottomMm  = src.LiftZBottomMm,
            LiftZTopMm     = src.LiftZTopMm,
            LiftIndex      = src.LiftIndex,
            // Carry follow-above data through to each lift's clone
            DesignCode         = src.DesignCode,
            ColumnAboveWidthMm = src.ColumnAboveWidthMm,
            ColumnAboveDepthMm = src.ColumnAboveDepthMm,
            ColumnAboveDiameterMm = src.ColumnAboveDiameterMm,
            ColumnAboveEccentricXMm = src.ColumnAboveEccentricXMm,
            ColumnAboveEccentricYMm = src.ColumnAboveEccentricYMm,
            ColumnAboveShapeChange = src.ColumnAboveShapeChange,
            ColumnAboveIsCircular = src.ColumnAboveIsCircular,
            ColumnAboveRealWidthMm = src.ColumnAboveRealWidthMm,
            ColumnAboveRealDepthMm = src.ColumnAboveRealDepthMm,
            ColumnAboveRealDiameterMm = src.ColumnAboveRealDiameterMm,
            ColumnAboveLocalEccXMm = src.ColumnAboveLocalEccXMm,
            ColumnAboveLocalEccYMm = src.ColumnAboveLocalEccYMm,
            ColumnAboveRelRotationDeg = src.ColumnAboveRelRotationDeg,
            ColumnAboveCentroidInside = src.ColumnAboveCentroidInside,
            ColumnAboveIsSlanted = src.ColumnAboveIsSlanted,
            ColumnAboveRakeDeg = src.ColumnAboveRakeDeg,
            ColumnAboveSlantDxLocal = src.ColumnAboveSlantDxLocal,
            ColumnAboveSlantDyLocal = src.ColumnAboveSlantDyLocal,
            ColumnAboveSlantDz = src.ColumnAboveSlantDz,
            ColumnAboveAxisWx = src.ColumnAboveAxisWx,
            ColumnAboveAxisWy = src.ColumnAboveAxisWy,
            ColumnAboveAxisWz = src.ColumnAboveAxisWz,
            ColumnAboveSecXWx = src.ColumnAboveSecXWx,
            ColumnAboveSecXWy = src.ColumnAboveSecXWy,
            ColumnAboveSecXWz = src.ColumnAboveSecXWz,
            ColumnAboveJointWxMm = src.ColumnAboveJointWxMm,
            ColumnAboveJointWyMm = src.ColumnAboveJointWyMm,
            StarterSlabFound = src.StarterSlabFound,
            StarterSoffitZMm = src.StarterSoffitZMm,
            StarterSlabThkMm = src.StarterSlabThkMm,
            StarterPositionsUV = src.StarterPositionsUV,
            StarterBelowFound = src.StarterBelowFound,
            StarterBelowIsCircular = src.StarterBelowIsCircular,
            StarterBelowWidthMm = src.StarterBelowWidthMm,
            StarterBelowDepthMm = src.StarterBelowDepthMm,
            StarterBelowDiaMm = src.StarterBelowDiaMm,
            StarterBelowRelRotDeg = src.StarterBelowRelRotDeg,
            StarterBelowOffsetUMm = src.StarterBelowOffsetUMm,
            StarterBelowOffsetVMm = src.StarterBelowOffsetVMm,
            TopSlabThicknessMm = src.TopSlabThicknessMm,
        };
    }


    // ── rectangular ───────────────────────────────────────────────────────

    private RebarOutput DesignRectangular(ColumnRebarInput input, RebarOutput output)
    {
        // b and h are the section width and depth. Every steel limit below is a fraction of their
        // product, the gross area.
        double b  = input.WidthMm;
        double h  = input.DepthMm;
        double ac = b * h;
        double fyk = MaterialProperties.Fyk(input.Grade);
        double fyd = MaterialProperties.Fyd(input.Grade);
        double cov = input.Cover.CoverNominal;

        // §9.5.2: As,min = max(0.1·NEd/fyd, 0.002·Ac) for axial members; else 0.002·Ac (nominal)
        double asMin;
        // With a positive axial load outside nominal mode, the load-based area can govern;
        // otherwise the 0.2 % floor applies. Example: 400 × 400 mm gives Ac 160 000 mm², a floor
        // of 320 mm² and, at 4 %, asMax 6 400 mm².
        if (!input.NominalMode && input.NEdKN > 0)
        {
            double nedN = input.NEdKN * 1000;
            asMin = Math.Max(0.1 * nedN / fyd, 0.002 * ac);
        }
        else
        {
            asMin = 0.002 * ac;
        }
        double asMax = 0.04 * ac;  // 4%

        // Bar arrangement — override via manual bar count if specified.
        // Auto: default dia scales with section (16/20/25/32, sightline generator).
        int longDia = input.LongBarDiameterMm > 0
            ? input.LongBarDiameterMm
            : AutoColumnBarDia(ac);

        // Manual counts of 4 or more bypass SelectBarArrangement. Counts from 1 to 3 are treated
        // as no override, and the automatic selection runs instead.
        BarArrangement arr;
        if (input.ManualMainBarCount >= 4)
        {
            int nManual = input.ManualMainBarCount;
            // Example: 6 × Ø20 gives 3 bars per face and As,prov = 6 × 314.2 ≈ 1 885 mm². The
            // per-face values, ceil(n/2), also feed the L2 inner-link test in
            // DesignRectangularLinks.
            double aBar = Math.PI / 4.0 * longDia * longDia;
            // Arrangement only used by downstream half-perimeter math; record
            // the count and compute a rough layout (corner bars + middle row if > 8).
            arr = new BarArrangement
            {
                TotalBars = nManual,
                BarsPerFaceB = (int)Math.Ceiling(nManual / 2.0),
                BarsPerFaceH = (int)Math.Ceiling(nManual / 2.0),
                AsProvMm2 = nManual * aBar,
            };
            output.Notes.Add($"Manual bar count: {nManual} × ø{longDia} (user override). " +
                             $"As,prov = {arr.AsProvMm2:F0} mm².");
        }
        else
        {
            int linkDiaForSelect = input.LinkDiameterMm > 0
                ? input.LinkDiameterMm
                : AutoColumnLinkDia(longDia);
            // asMin is passed so that the smallest count carrying it with enough clear spacing is
            // chosen. The link diameter enters only the spacing check.
            arr = SelectBarArrangement(b, h, cov, longDia, linkDiaForSelect, asMin);
        }
        // Uses the same rule as linkDiaForSelect, so the spacing check and the scheduled links use
        // the same diameter.
        int linkDia = input.LinkDiameterMm > 0
            ? input.LinkDiameterMm
            : AutoColumnLinkDia(longDia);

        // ── Main bars: SC-37 end hook at an end condition, SC-41 crank otherwise ─
        output.CodeReferences.Add("SANS 51992-1 Cl. 9.5.2 — longitudinal reinforcement");

        double lbd = AnchorageRules.DesignAnchorageLength(input.Concrete, input.Grade, longDia);
        // The lap sets the SC-37 vertical length and the starter legs, both here and in the local
        // helpers below that capture it.
        double lap = AnchorageRules.LapLength(input.Concrete, input.Grade, longDia);

        // Shared middle-bar helper. Emits ONE RebarDefinition for a pair of
        // faces given a face count. No-op when countPerFace <= 0.
        void AddMiddleBars(int countPerFace, string mark, string zoneLabel)
        {
            // This local function captures input, output, longDia and lap, so it can only be
            // called after they are set. A zero or negative count adds nothing.
            if (countPerFace <= 0) return;
            int midDia = input.MiddleBarDiameterMm > 0 ? input.MiddleBarDiameterMm : longDia;
            // One definition covers both opposite faces: 3 bars per face gives Count 6.
            int totalCount = countPerFace * 2;

            // Any top condition other than EndCondition gives a cranked SC-41 middle bar.
            string scM = input.TopCondition == ColumnTopCondition.EndCondition
                ? "37" : "41";

            // The middle-bar crank differs from the V1 crank: its offset is 2.5·d, its crank leg
            // is at least 28·d or 200 mm, and it has a fixed 110 mm allowance. Example: Ø16 at
            // 3000 mm clear gives offset 40, leg 448, tail 800, vertical 3000 − 448 − 110 = 2442 →
            // 2445, and slope √(40² + 448²) ≈ 449.8 → 450.
            double crankDM = 2.5 * midDia;
            double crankBM = Math.Max(28.0 * midDia, 200.0);
            double crankEM = 110.0;
            double aM = RoundUp(50.0 * midDia, 5.0);
            double cM = RoundUp(Math.Max(100.0, input.ClearHeightMm - crankBM - crankEM), 5.0);
            double bM_val = RoundUp(Math.Sqrt((crankDM * crankDM) + (crankBM * crankBM)), 5.0);
            // Example: Ø16 gives 12·16 = 192, rounded up to 195 mm; Ø10 gives 120, raised to 150
            // mm.
            double hookLegM = RoundUp(Math.Max(12.0 * midDia, 150.0), 5.0);
            double aHook;
            double bHook;
            double cHook;
            double cutLen;
            if (scM == "37")
            {
                // The SC-37 end-hook bar runs the clear height plus one lap, rounded up to 50 mm,
                // and its hook leg becomes B.
                aHook = RoundUp(input.ClearHeightMm + lap, 50.0);
                bHook = hookLegM;
                cHook = 0.0;
                cutLen = ShapeCodeLibrary.ComputeCuttingLength(scM, midDia, aHook, bHook, 0.0, 0, 0, input.Grade, 0);
            }
            else
            {
                // For SC-41, the vertical run goes into A, the sloped crank into B and the 50·d
                // tail into C.
                aHook = cM;
                bHook = bM_val;
                cHook = aM;
                cutLen = ShapeCodeLibrary.ComputeCuttingLength(scM, midDia, aHook, bHook, cHook, 0, 0, input.Grade, 0);
            }

            output.Bars.Add(new RebarDefinition
            {
                BarMark       = mark,
                Zone          = zoneLabel,
                Diameter      = (BarDiameter)midDia,
                Grade         = input.Grade,
                ShapeCode     = scM,
                Count         = totalCount,
                A = aHook, B = bHook, C = cHook,
                CuttingLength = RoundUp(cutLen, 25),
                Note          = $"{zoneLabel}: {countPerFace}/face × 2 faces = {totalCount} total. ø{midDia}.",
            });

            // Each middle-bar group gets its own starter mark, made by appending S (for example
            // V2S), with the same count as the group.
            if (input.HasFoundationBelow)
            {
                // Foundation cover defaults to 50 mm. Both room values stay at −1 when the plan
                // size is unknown, which tells ComputeStarterFoot to skip its fit checks.
                double cov = input.FoundationCoverMm > 0 ? input.FoundationCoverMm : 50.0;
                double outRoom = -1, inRoom = -1;
                if (input.FoundationLengthMm > 0 && input.FoundationWidthMm > 0)
                {
                    double halfEmbInX = Math.Max(0, (input.FoundationLengthMm - input.WidthMm) / 2.0);
                    double halfEmbInZ = Math.Max(0, (input.FoundationWidthMm - input.DepthMm) / 2.0);
                    // Outward room is the smaller of the two clearances beyond the column face,
                    // less cover and one bar. Inward room is the smaller plan dimension less both
                    // covers and one bar. Example: a 1200 × 1200 pad, 400 × 400 column, 50 mm
                    // cover and Ø16 give outward 334 and inward 1084.
                    outRoom = Math.Min(
                        Math.Max(0, halfEmbInX - cov - midDia),
                        Math.Max(0, halfEmbInZ - cov - midDia));
                    inRoom = Math.Max(0,
                        Math.Min(input.FoundationLengthMm, input.FoundationWidthMm) - 2 * cov - midDia);
                }
                var f = ComputeStarterFoot(midDia, lap, input.FoundationDepthMm, cov, outRoom, inRoom);
                double legBValFndM = f.LegB;
                // The vertical leg is the foot drop plus the larger of 40·d and lap + 200 mm,
                // rounded up to 5 mm.
                double aLegFdnM = Math.Max(40.0 * midDia, lap + 200.0);
                double a_vertFdnM = RoundUp(f.FootDropMm + aLegFdnM, 5.0);
                double cutFdnCodeM = ShapeCodeLibrary.ComputeCuttingLength(
                    "37", midDia, a_vertFdnM, legBValFndM, 0, 0, 0, input.Grade, 0);
                output.Bars.Add(new RebarDefinition
                {
                    BarMark       = $"{mark}S",
                    Zone          = $"{mark} Starters",
                    Diameter      = (BarDiameter)midDia,
                    Grade         = input.Grade,
                    ShapeCode     = "37",
                    Count         = totalCount,
                    A             = a_vertFdnM,
                    B             = legBValFndM,
                    CuttingLength = RoundUp(cutFdnCodeM, 25),
                    Note          = $"{mark}S starter SC-37 ø{midDia}. A={a_vertFdnM:F0} (vert {f.FootDropMm:F0}+lap {aLegFdnM:F0}) + B={legBValFndM:F0} (foot on B2). " +
                                    $"Anchorage = vert {f.FootDropMm:F0} + R {4.0 * midDia:F0} + H {legBValFndM:F0}. " +
                                    $"footDrop={f.FootDropMm:F0} footDir={f.Dir}.{(f.Rotated ? " Foot rotated INWARD (outward wouldn't fit cap)." : "")}",
                });
                // Warnings from the foot sizing name both the column and this starter mark, so
                // each middle-bar group can be traced.
                if (f.Warning != null)
                    output.Warnings.Add($"Column {input.MemberMark} ({mark}S): {f.Warning}");
            }
        }

        // Same rule as for the middle bars: EndCondition gives SC-37 and every other top condition
        // gives SC-41.
        string scH = input.TopCondition == ColumnTopCondition.EndCondition
            ? "37" : "41";

        // ── First-bar parameters (V1) ──────────────────────────────────────
        // 550 crank (SC-41) shape: D crank offset, E = 10·D crank rise, B crank leg.
        double aH_crank = (double)longDia + (double)linkDia;
        double eH_crank = 10.0 * aH_crank;
        double bH_crank = Math.Sqrt(aH_crank * aH_crank + eH_crank * eH_crank);
        double dH_crank = RoundUp(50.0 * longDia, 5.0);              // 50·daia bar-end tail
        double hookH    = RoundUp(Math.Max(12.0 * longDia, 150.0), 5.0); // 150 mm leg
        // The 100 mm floor keeps the vertical run positive on very short lifts, where the rise
        // plus cover would exceed the clear height.
        double cH_vert  = RoundUp(Math.Max(100.0, input.ClearHeightMm - eH_crank - cov), 5.0);
        double bH_long  = RoundUp(bH_crank, 5.0);

        double aUsed;
        double bUsed;
        double cUsed;
        if (scH == "37")
        {
            aUsed = RoundUp(input.ClearHeightMm + lap, 50.0);
            bUsed = hookH;
            cUsed = 0.0;
        }
        else
        {
            aUsed = cH_vert;
            bUsed = bH_long;
            cUsed = dH_crank;
        }
        // Both cutting lengths come from the shape-code library and are rounded up to 25 mm when
        // stored on the bar.
        double cutLenH = scH == "37"
            ? ShapeCodeLibrary.ComputeCuttingLength("37", longDia, aUsed, bUsed, 0, 0, 0, input.Grade, 0)
            : ShapeCodeLibrary.ComputeCuttingLength("41", longDia, aUsed, bUsed, cUsed, 0, 0, input.Grade, 0);

        bool hasCrank = scH == "41";
        string v1Type = hasCrank ? "SC-41 crank" : "SC-37 end hook";
        string v1Note = hasCrank
            ? $"SC-41 crank: D={aH_crank:F0}mm, E={eH_crank:F0}mm, " +
              $"B={bH_long:F0}mm, A={cH_vert:F0}mm, C={dH_crank:F0}mm"
            : $"SC-37 hook: leg={hookH:F0}mm";

        // Count is the arrangement total, or the user's number under a manual override. D carries
        // the crank offset only for SC-41 and is 0 for the hook.
        output.Bars.Add(new RebarDefinition
        {
            BarMark   = "V1",
            Zone      = $"Main-Longitudinal ({v1Type})",
            Diameter  = (BarDiameter)longDia,
            LinkDiaMm = linkDia,
            Grade     = input.Grade,
            ShapeCode = scH,           // ← SC-41 when TopCondition != EndCondition
            Count     = arr.TotalBars,
            A = aUsed, B = bUsed, C = cUsed,
            D = hasCrank ? aH_crank : 0,
            CuttingLength = RoundUp(cutLenH, 25),
            Note = $"Main bars {arr.TotalBars}×ø{longDia}. As,prov={arr.AsProvMm2:F0}mm². {v1Note}. Lap={lap:F0}mm.",
        });

        // Starter bars: foundation → this column. The foot is sized by
        // ComputeStarterFoot: outward if it fits the foundation, otherwise
        // rotated inward toward the diagonal, with a warning if neither fits.
        if (input.HasFoundationBelow)
        {
            // The rooms start at −1 so that the foot check is skipped when the foundation plan
            // size is not known.
            double coverFndS = input.FoundationCoverMm > 0 ? input.FoundationCoverMm : 50.0;
            double outwardRoomS = -1, inwardRoomS = -1;
            if (input.FoundationLengthMm > 0 && input.FoundationWidthMm > 0)
            {
                double halfEmbInX = Math.Max(0, (input.FoundationLengthMm - input.WidthMm) / 2.0 - coverFndS - longDia);
                double halfEmbInZ = Math.Max(0, (input.FoundationWidthMm - input.DepthMm) / 2.0 - coverFndS - longDia);
                // The corner-bar foot runs diagonally, so the smaller clearance is scaled by √2.
                // Example: a 1200 × 1200 pad, 400 × 400 column, 50 mm cover and Ø20 give
                // clearances of 330 and an outward room of about 467 mm.
                outwardRoomS = Math.Min(halfEmbInX, halfEmbInZ) * 1.4142135624;
                double cornerX = input.FoundationLengthMm - 2 * coverFndS;
                double cornerZ = input.FoundationWidthMm - 2 * coverFndS;
                double diagFdnSmin = Math.Sqrt(cornerX * cornerX + cornerZ * cornerZ);
                double diagColCorn = Math.Sqrt(
                    Math.Pow(Math.Max(0, (input.FoundationLengthMm - input.WidthMm) / 2.0), 2) +
                    Math.Pow(Math.Max(0, (input.FoundationWidthMm - input.DepthMm) / 2.0), 2));
                // Inward room is the diagonal of the pad inside the cover, less the diagonal of
                // the pad overhang and one bar. Same example: √(1100² + 1100²) ≈ 1556, less √(400²
                // + 400²) ≈ 566, less 20, gives about 970 mm.
                inwardRoomS = Math.Max(0, diagFdnSmin - diagColCorn - longDia);
            }
            // Example with a 1000 mm lap and a 600 mm deep pad: the drop is 486 and the needed
            // foot is 1000 − 486 − 80 = 434 → 435. That fits the 467 mm outward room, so the foot
            // stays outward.
            var f = ComputeStarterFoot(longDia, lap, input.FoundationDepthMm, coverFndS, outwardRoomS, inwardRoomS);
            double legBVal = f.LegB;
            double aLegFdn = Math.Max(40.0 * longDia, lap + 200.0);
            // The drop is used after rounding. Continuing the example: 490 + max(800, 1200) = 1690
            // mm.
            double a_vert_fdn = RoundUp(f.FootDropMm + aLegFdn, 5.0);

            double cutLenV = ShapeCodeLibrary.ComputeCuttingLength(
                "37", longDia, a_vert_fdn, legBVal, 0, 0, 0, input.Grade, 0);
            output.Bars.Add(new RebarDefinition
            {
                BarMark       = "V1S",
                Zone          = "Starter-Bars",
                Diameter      = (BarDiameter)longDia,
                Grade         = input.Grade,
                ShapeCode     = "37",
                Count         = arr.TotalBars,
                A             = a_vert_fdn,
                B             = legBVal,
                CuttingLength = RoundUp(cutLenV, 25),
                Note          = $"V1S starter SC-37 ø{longDia}. A={a_vert_fdn:F0} (vert {f.FootDropMm:F0}+lap {aLegFdn:F0}) + B={legBVal:F0} (foot on B2). " +
                                $"Anchorage = vert {f.FootDropMm:F0} + R {4.0 * longDia:F0} + H {legBVal:F0}. " +
                                $"footDrop={f.FootDropMm:F0} footDir={f.Dir}." +
                                (f.Rotated ? " Foot rotated INWARD (outward wouldn't fit cap)." : ""),
            });
            if (f.Warning != null)
                output.Warnings.Add($"Column {input.MemberMark}: {f.Warning}");
        }
        else
        {
            // Without a foundation no V1S bar is added, and only this note records the choice.
            output.Notes.Add($"Starter bars omitted — column not founded (HasFoundationBelow = false).");
        }

        // ── Add pedestals — V2 / V3 in MIDDLE of the section ─────────────
        // Middle bars are cranked and continue down like the corner bars,
        // without the small extension.
        AddMiddleBars(input.MiddleBarCountLong,  "V2", "Middle-Bars Long-Face");
        AddMiddleBars(input.MiddleBarCountShort, "V3", "Middle-Bars Short-Face");
        if (input.MiddleBarCountLong + input.MiddleBarCountShort > 0)
        {
            output.CodeReferences.Add("SANS 51992-1 Cl. 9.5.3 — additional face bars (long/short)");
        }
        // Stays 0 unless the inner row is actually generated, so a skipped row adds no steel to
        // the final total.
        double asInnerAddedMm2 = 0.0;

        // Inner row — optional second set of bars MORE inboard of the outer row.
        // The secondary bars are offset towards the centre in both directions.
        // Reuses the same V1 layout via C41/C37.
        // 4 corners + 2 × (Long + Short) face bars; a face group with a zero
        // count is skipped.
        if (input.InnerRowEnabled)
        {
            // An offset of zero or less skips the whole inner row, including its starters.
            // DesignRectangularLinks applies the same test to its LI link.
            if (input.InnerOffsetMm <= 0)
            {
                output.Notes.Add("Inner row skipped — inner offset must be > 0 mm.");
            }
            else
            {
                int innerDia   = input.InnerBarDiameterMm > 0 ? input.InnerBarDiameterMm : longDia;
                double innerInset = input.InnerOffsetMm;
                // Inner bars follow the same top-condition rule as V1: EndCondition gives SC-37,
                // anything else SC-41.
                string scI = input.TopCondition == ColumnTopCondition.EndCondition
                    ? "37" : "41";

                // V1 crank/hook layout reused per inner bar.
                double aIn;
                double bIn;
                double cIn;
                double lenIn;
                if (scI == "41")
                {
                    // Same crank construction as V1 but using the inner bar diameter. The vertical
                    // run subtracts the outer cover, not the inset.
                    double innerCrankD = (double)innerDia + linkDia;
                    double innerCrankE = 10.0 * innerCrankD;
                    double innerCrankB = Math.Sqrt(innerCrankD * innerCrankD + innerCrankE * innerCrankE);
                    double cInnerVert  = RoundUp(Math.Max(100.0, input.ClearHeightMm - innerCrankE - cov), 5.0);
                    aIn   = cInnerVert;
                    bIn   = RoundUp(innerCrankB, 5.0);
                    cIn   = RoundUp(50.0 * innerDia, 5.0);
                    lenIn = ShapeCodeLibrary.ComputeCuttingLength("41", innerDia, aIn, bIn, cIn, 0, 0, input.Grade, 0);
                }
                else
                {
                    double hookLegIn = RoundUp(Math.Max(12.0 * innerDia, 150.0), 5.0);
                    aIn = RoundUp(input.ClearHeightMm + lap, 50.0);
                    bIn = hookLegIn;
                    cIn = 0;
                    lenIn = ShapeCodeLibrary.ComputeCuttingLength("37", innerDia, aIn, bIn, 0, 0, 0, input.Grade, 0);
                }

                // Single inner-row starter dimension shared by all inner groups,
                // so the corner, long-face and short-face starters get the same
                // A and B.
                double innerStarterCoverFdn = input.FoundationCoverMm > 0 ? input.FoundationCoverMm : 50.0;
                double innerStarterLegB = 0;
                double innerStarterA    = 0;
                bool   innerStarterClamped = false;
                if (input.HasFoundationBelow)
                {
                    // The inner starter foot starts at 36·d and is clamped only by the pad
                    // clearance beyond the column face; unlike V1S it has no foot drop and no
                    // inward turn. Example: Ø16 gives 576 → 580 mm, clamped to 335 for a 1200 mm
                    // pad, a 400 mm column and 50 mm cover.
                    innerStarterLegB = RoundUp(36.0 * innerDia, 5.0);
                    if (input.FoundationLengthMm > 0 && input.FoundationWidthMm > 0)
                    {
                        double halfEmbInX = Math.Max(0, (input.FoundationLengthMm - input.WidthMm) / 2.0);
                        double halfEmbInZ = Math.Max(0, (input.FoundationWidthMm - input.DepthMm) / 2.0);
                        double rebarCenterEmb = Math.Min(
                            Math.Max(0, halfEmbInX - innerStarterCoverFdn - innerDia),
                            Math.Max(0, halfEmbInZ - innerStarterCoverFdn - innerDia));
                        if (rebarCenterEmb < innerStarterLegB)
                        {
                            innerStarterLegB = RoundUp(rebarCenterEmb, 5.0);
                            if (innerStarterLegB < 0) innerStarterLegB = 0;
                            innerStarterClamped = true;
                        }
                    }
                    // Inner starter A is max(40·d, lap + 200), rounded up to 5 mm, with no foot
                    // drop added. It is shared by the corner, long-face and short-face starters.
                    innerStarterA = RoundUp(Math.Max(40.0 * innerDia, lap + 200.0), 5.0);
                }

                // Running total of the inner bars added by AddInnerBar. It is read after the three
                // calls to work out the inner steel area.
                int innerBarTally = 0;
                void AddInnerBar(string mark, int count, string face)
                {
                    // A group with a zero count adds neither bars nor starters and leaves the
                    // tally unchanged.
                    if (count <= 0) return;
                    innerBarTally = innerBarTally + count;
                    output.Bars.Add(new RebarDefinition
                    {
                        BarMark       = mark,
                        Zone          = $"Inner-Row {face} ({(scI == "41" ? "SC-41 crank" : "SC-37 end hook")})",
                        Diameter      = (BarDiameter)innerDia,
                        LinkDiaMm     = linkDia,
                        InnerInsetMm  = innerInset,
                        Grade         = input.Grade,
                        ShapeCode     = scI,
                        Count         = count,
                        A             = aIn,
                        B             = bIn,
                        C             = cIn,
                        D             = scI == "41" ? (double)innerDia + linkDia : 0,
                        CuttingLength = RoundUp(lenIn, 25),
                        Note          = $"Inner {face} {count}×ø{innerDia}, {innerInset:F0}mm inboard.",
                    });

                    if (input.HasFoundationBelow)
                    {
                        output.Bars.Add(new RebarDefinition
                        {
                            BarMark       = $"{mark}S",
                            Zone          = $"Inner-Row {face} Starters",
                            Diameter      = (BarDiameter)innerDia,
                            InnerInsetMm  = innerInset,
                            Grade         = input.Grade,
                            ShapeCode     = "37",
                            Count         = count,
                            A             = innerStarterA,
                            B             = innerStarterLegB,
                            CuttingLength = RoundUp(
                                ShapeCodeLibrary.ComputeCuttingLength("37", innerDia,
                                    innerStarterA, innerStarterLegB, 0, 0, 0, input.Grade, 0), 25),
                            Note          = $"{mark}S inner starter SC-37 ø{innerDia}. A={innerStarterA:F0} + B={innerStarterLegB:F0}." +
                                            (innerStarterClamped ? $" Foot clamped to {innerStarterLegB:F0}mm to fit foundation." : ""),
                        });
                    }
                }

                // The corner group is always 4 bars. Example: InnerCountLong 2 and InnerCountShort
                // 1 give 4 + 4 + 2 = 10 inner bars.
                AddInnerBar("VI", 4, "corners");
                AddInnerBar("V2I", input.InnerCountLong * 2,  "long-face");
                AddInnerBar("V3I", input.InnerCountShort * 2, "short-face");

                // Example: 10 × Ø16 gives 10 × 201.1 ≈ 2 011 mm². Starters are not part of this
                // area.
                asInnerAddedMm2 = innerBarTally * (Math.PI / 4.0 * innerDia * innerDia);
                output.Notes.Add($"Inner row: 4 corners + {input.InnerCountLong}/long + {input.InnerCountShort}/short " +
                                 $"= {innerBarTally}×ø{innerDia} at {innerInset:F0}mm inboard. " +
                                 $"As,prov(inner) = {asInnerAddedMm2:F0} mm².");
            }
        }

        // Links (rectangular per §9.5.3)
        DesignRectangularLinks(input, output, b, h, linkDia, longDia, arr, cov,
                               input.MiddleBarCountLong, input.MiddleBarCountShort,
                               input.ClipShape);

        // Stock-length splicing — apply only if user picked a stock length
        if (input.StockLength.HasValue)
        {
            // Runs only after all main bars, starters and links of this section are in the output.
            SplicingEngine.Apply(output, input.StockLength.Value, input.Concrete, input.Grade,
                                  input.ClearHeightMm);
        }

        // Compute final As_prov — corners (V1) + middle bars (V2/V3) + inner row.
        double dMainT = input.MiddleBarDiameterMm > 0 ? input.MiddleBarDiameterMm : longDia;
        // The middle-bar area uses the middle-bar diameter when one is set, otherwise the main
        // diameter. Example: 8 × Ø20 in V1 is 2 513 mm²; adding long 1 and short 1 middle bars (4
        // × Ø20 = 1 257 mm²) gives 3 770 mm².
        double aMainT = Math.PI / 4.0 * dMainT * dMainT;
        int nMainT = (input.MiddleBarCountLong + input.MiddleBarCountShort) * 2;
        double asMaintBarsMm2 = nMainT * aMainT;
        double asFinal = arr.AsProvMm2
                       + asMaintBarsMm2
                       + asInnerAddedMm2;
        if (nMainT > 0)
            output.Notes.Add($"Steel breakdown: V1 corner bars = {arr.AsProvMm2:F0} mm² + " +
                             $"V2/V3 middle bars ({nMainT}×ø{dMainT}) = {asMaintBarsMm2:F0} mm² → " +
                             $"Total As,prov = {asFinal:F0} mm².");

        // The gross area is b·h; the axial check in ValidateColumn subtracts the provided steel
        // from it.
        ValidateColumn(output, asMin, asMax, asFinal, acMm2: b * h, nedKN: input.NEdKN,
                        cc: input.Concrete, grade: input.Grade);

        output.LongAsMm2        = asFinal;
        output.GrossAcMm2       = b * h;
        // Both values are percentages of gross area. The 0.2 % floor alone gives 0.2 %, a
        // governing axial load gives more, and the maximum is always 4 %.
        output.MinAsPctRequired = asMin / (b * h) * 100;
        output.MaxAsPctAllowed  = asMax / (b * h) * 100;
        // An explicit design code on the input takes precedence over the active setting. Only the
        // clause label changes; the limits computed above stay the same.
        DesignCodeId designCodeR = input.DesignCode ?? ActiveSettings.DesignCode;
        output.AsPctClauseRef   = designCodeR == DesignCodeId.Sans10100
            ? "SANS 10100-1 Cl. 4.11.4 (0.4–6 %)"
            : "SANS 51992-1 Cl. 9.5.2 (0.4 % min – 4 % max)";

        return output;
    }

    /// <summary>
    /// Adds the outer link L1, an optional inner ring LI, SC-85 clips for the middle bars and an
    /// optional L2 diamond link. All of them share the one spacing and row count worked out here.
    /// </summary>
    private void DesignRectangularLinks(ColumnRebarInput input, RebarOutput output,
                                         double b, double h, int linkDia, int longDia,
                                         BarArrangement arr, double cov,
                                         int middleBarCountLong = 0,
                                         int middleBarCountShort = 0,
                                         ClipShapeCode clipShape = ClipShapeCode.SC60_Closed)
    {
        // SANS 51992-1 Cl. 9.5.3(d) — outer link spacing must be the smallest of:
        //   • 12 × longitudinal bar diameter
        //   • 0.6 × smaller column dimension (b or h)
        //   • 240 mm (the outer-link cap)
        double sMax = Math.Min(12.0 * longDia,
                       Math.Min(0.6 * Math.Min(b, h), 240.0));
        // Example: Ø20 in a 400 × 400 section gives min(240, 240, 240) = 240, rounded down to 225
        // mm. Ø16 in 300 × 300 gives min(192, 180, 240) = 180 → 175 mm.
        double s;
        if (input.LinkSpacingMm > 0)
        {
            // Manual override.
            s = input.LinkSpacingMm;
            // A manual spacing above the limit is kept as entered; only a warning is raised.
            if (s > sMax)
            {
                output.Warnings.Add(
                    $"Manual link spacing {s:F0} mm exceeds code maximum " +
                    $"sMax = {sMax:F0} mm (min of 12·ø_long, 0.6·b, 240 mm). " +
                    $"Verify against project requirements.");
            }
        }
        else
        {
            s = RoundDown(sMax, 25.0);
        }
        // The extra row covers both ends: 3000 mm at 225 mm gives ceil(13.33) + 1 = 15 links.
        int nLinks = (int)Math.Ceiling(input.ClearHeightMm / s) + 1;

        // ── SC-85 cross-tie clips for middle bars (Long/Short) ─────────────
        // A 1-leg 85 clip (straight bar with 180° hooks at both ends)
        // spanning the section to lock a middle bar against an opposite
        // face, preventing buckling during concrete placement. Two sub-
        // marks: LC-L for long-face bars (tie LONG face → opposite LONG),
        // LC-S for short-face bars (tie SHORT face → opposite SHORT).
        void AddClip(int countPerFace, string markSuffix, string crossDirLabel, double clipLengthMm)
        {
            // This local helper captures linkDia, s and nLinks. It adds one clip per middle bar
            // per link row, so 2 bars per face with 15 rows gives Count 30.
            if (countPerFace <= 0) return;
            double cuttingLength = ShapeCodeLibrary.ComputeCuttingLength(
                "85", linkDia, clipLengthMm, 0, 0, 0, 0, input.Grade, 0);
            output.Bars.Add(new RebarDefinition
            {
                BarMark       = $"LC-{markSuffix}",
                Zone          = $"Middle-Bar Clips {markSuffix} (SC-85 cross-tie)",
                Diameter      = (BarDiameter)linkDia,
                Grade         = input.Grade,
                ShapeCode     = "85",
                Count         = countPerFace * nLinks,
                A             = clipLengthMm, // straight tie-bar length
                B             = 0,
                CuttingLength = RoundUp(cuttingLength, 5.0),
                Spacing       = s,
                Note          = $"SC-85 cross-tie ø{linkDia} ({crossDirLabel}): {countPerFace}/row × {nLinks} rows = {countPerFace * nLinks}. " +
                                $"Length={clipLengthMm:F0}mm. Cl. 9.5.3.",
            });
        }

        // Outer link: SC 60 closed by default, SC 99-60 seismic when selected
        // ("99-60" or "99").
        string linkShape = string.IsNullOrWhiteSpace(input.OuterLinkShapeCode)
            ? "60" : input.OuterLinkShapeCode.Trim();
        // Only a blank value, "60", "99" or "99-60" has an effect. Any other text leaves
        // outerIsSeismic60 false, and the link is then scheduled as SC-60.
        bool outerIsSeismic60 = linkShape == "99-60" || linkShape == "99";

        // Seismic mark = SC 99-60 per SANS 282:2011 Annex A: 135°/135° corner
        // hooks with 10 ds extension legs (sightline spec).
        string linkMark = outerIsSeismic60 ? "99-60" : "60";

        // The link legs are the section less cover on each side. Example: 400 × 400 with 35 mm
        // cover gives 330 × 330 mm.
        double linkA = RoundUp(b - 2 * cov, 5.0);
        double linkB = RoundUp(h - 2 * cov, 5.0);

        // Cutting length: base 60 length + 2 hooks × max(10 ds, 75 mm) extension for seismic
        double baseLength = ShapeCodeLibrary.ComputeCuttingLength("60", linkDia, linkA, linkB, 0, 0, 0, input.Grade, 0);
        // Example: Ø8 gives max(80, 75) = 80 mm per hook, so 160 mm is added to the base length.
        if (outerIsSeismic60)
        {
            double hookExt = Math.Max(10.0 * linkDia, 75.0);
            baseLength += 2.0 * hookExt; // 2 corner hooks (135° each)
        }

        string zoneName = outerIsSeismic60
            ? "Links-Outer (SC 99-60 seismic)"
            : "Links-Outer";
        string notes = outerIsSeismic60
            ? $"Outer SC 99-60 seismic link (135° corner hooks) @ {s:F0} mm c/c. SANS 10160-4."
            : $"Outer rectangular links @ {s:F0} mm c/c. Cl. 9.5.3.";

        // Links are always graded Y450, whatever grade the main bars use.
        output.Bars.Add(new RebarDefinition
        {
            BarMark       = "L1",
            Zone          = zoneName,
            Diameter      = (BarDiameter)linkDia,
            Grade         = SteelGrade.Y450,
            ShapeCode     = linkMark,
            Count         = nLinks,
            A             = linkA, B = linkB,
            CuttingLength = RoundUp(baseLength, 5.0),
            Spacing       = s,
            Note          = notes,
        });
        output.CodeReferences.Add("SANS 51992-1 Cl. 9.5.3 — transverse reinforcement");
        if (outerIsSeismic60)
            output.CodeReferences.Add("SANS 10160-4 — seismic detailing (SC 99-60 outer link with 135° hooks)");

        // Inner ring link — wraps the inner-row bars when the inner row is
        // active, at the outer link spacing.
        if (input.InnerRowEnabled && input.InnerOffsetMm > 0)
        {
            // Example: a 400 mm face, 35 mm cover and 60 mm inset give 400 − 2·95 = 210 mm. A
            // section too small for the inset gives a leg of zero or less, and no LI is added.
            double innerInset = input.InnerOffsetMm;
            double innerLinkA = RoundUp(b - 2 * (cov + innerInset), 5.0);
            double innerLinkB = RoundUp(h - 2 * (cov + innerInset), 5.0);
            if (innerLinkA > 0 && innerLinkB > 0)
            {
                double innerCuttingLength = ShapeCodeLibrary.ComputeCuttingLength(
                    "60", linkDia, innerLinkA, innerLinkB, 0, 0, 0, input.Grade, 0);
                output.Bars.Add(new RebarDefinition
                {
                    BarMark       = "LI",
                    Zone          = $"Inner stirrup @ {s:F0} mm c/c (wraps inner row)",
                    Diameter      = (BarDiameter)linkDia,
                    Grade         = SteelGrade.Y450,
                    ShapeCode     = linkMark,
                    Count         = nLinks,
                    A = innerLinkA, B = innerLinkB,
                    InnerInsetMm  = innerInset,
                    CuttingLength = RoundUp(innerCuttingLength, 5.0),
                    Spacing       = s,
                    Note          = $"Inner stirrup ø{linkDia} (SC-{linkMark}) wrapping the inner row, {innerInset:F0}mm inboard. Matches outer link spacing.",
                });
            }
        }

        // ── SC-85 cross-tie clips for middle bars ─────────────────────────
        // When pedestals are present (V2/V3 counts > 0), generate clips to
        // restrain the middle bars against the section's opposite face.
        //
        // Two mark variants emitted independently — one per V2/V3 face:
        //   LC-L — ties the V2 long-face bars to the opposite long side,
        //          spanning the short dimension.
        //   LC-S — ties the V3 short-face bars to the opposite short side,
        //          spanning the long dimension.
        // Either variant is omitted when its middle-bar count is 0. Clip
        // length is rounded to 5 mm.
        if (middleBarCountLong > 0)
        {
            // LC-L spans the smaller dimension and LC-S the larger. Example: 300 × 500 with 35 mm
            // cover gives 230 and 430 mm.
            double clipLenL = RoundUp(Math.Min(b, h) - 2.0 * cov, 5.0);
            AddClip(middleBarCountLong, "L", "long-face → long-face", clipLenL);
        }
        if (middleBarCountShort > 0)
        {
            double clipLenS = RoundUp(Math.Max(b, h) - 2.0 * cov, 5.0);
            AddClip(middleBarCountShort, "S", "short-face → short-face", clipLenS);
        }
        if (middleBarCountLong + middleBarCountShort > 0)
        {
            output.CodeReferences.Add(
                "SANS 51992-1 Cl. 9.5.3 — clips/cross-ties to restrain middle bars (auto SC-60 for even counts, SC-85 for odd)");
        }

        // Inner diamond / cross link for larger bar configurations.
        if (arr.BarsPerFaceB > 4 || arr.BarsPerFaceH > 4 || arr.TotalBars > 8)
        {
            // Triggered by more than 4 bars per face or more than 8 in total. The legs are half
            // the outer link legs, so 330 becomes 165 mm.
            double innerLinkA = RoundUp((b - 2 * cov) * 0.5, 5.0);
            double innerLinkB = RoundUp((h - 2 * cov) * 0.5, 5.0);
            double innerLen   = ShapeCodeLibrary.ComputeCuttingLength("44", linkDia, innerLinkA, innerLinkB, 0, 0, 0, input.Grade, 0);
            output.Bars.Add(new RebarDefinition
            {
                BarMark       = "L2",
                Zone          = "Links-Inner",
                Diameter      = (BarDiameter)linkDia,
                Grade         = SteelGrade.Y450,
                ShapeCode     = "44",
                Count         = nLinks,
                A = innerLinkA, B = innerLinkB,
                CuttingLength = RoundUp(innerLen, 5.0),
                Spacing       = s,
                Note = "Inner diamond / cross link. Cl. 9.5.3(d).",
            });
        }
    }

    // ── circular ──────────────────────────────────────────────────────────

    private RebarOutput DesignCircular(ColumnRebarInput input, RebarOutput output)
    {
        // Gross area of a circle. Example: Ø400 gives about 125 664 mm² and a 0.2 % floor of about
        // 251 mm².
        double d   = input.DiameterMm;
        double ac  = Math.PI / 4.0 * d * d;
        double fyd = MaterialProperties.Fyd(input.Grade);
        double cov = input.Cover.CoverNominal;

        // Same rule as the rectangular routine: the load-based area can govern only outside
        // nominal mode and with a positive axial load.
        double asMin = input.NominalMode || input.NEdKN <= 0
            ? 0.002 * ac
            : Math.Max(0.1 * input.NEdKN * 1000.0 / fyd, 0.002 * ac);
        double asMax = 0.04 * ac;

        // Auto: default dia scales with column area (16/20/25/32 per sightline spec).
        int longDia   = input.LongBarDiameterMm > 0
            ? input.LongBarDiameterMm
            : AutoColumnBarDia(ac);
        int linkDiaC  = input.LinkDiameterMm > 0
            ? input.LinkDiameterMm
            : AutoColumnLinkDia(longDia);
        double aBar   = Math.PI / 4.0 * longDia * longDia;

        // Bar count — either manual override or derived from required As.
        int n;
        // Both paths enforce at least 6 bars and then an even count. Example: Ø400 with automatic
        // Ø20 bars gives 251 / 314 → 1, raised to 6; a manual 7 becomes 8.
        if (input.ManualMainBarCount > 0)
        {
            n = Math.Max(6, input.ManualMainBarCount);
        }
        else
        {
            n = Math.Max(6, (int)Math.Ceiling(asMin / aBar));
        }
        if (n % 2 != 0) n += 1;

        // ── 550 crank + hook bar — OUTER ring (V1) ───────────────────────
        double lapC = AnchorageRules.LapLength(input.Concrete, input.Grade, longDia);
        double lbd  = AnchorageRules.DesignAnchorageLength(input.Concrete, input.Grade, longDia);

        // Unlike the rectangular routine, only Continuous gives SC-41. EndCondition gives SC-37,
        // and any other top condition gives a straight SC-20 bar.
        string scC = input.TopCondition == ColumnTopCondition.Continuous      ? "41" :
                     input.TopCondition == ColumnTopCondition.EndCondition  ? "37" : "20";
        double aV1, bV1, cV1, dV1;
        if (scC == "41")
        {
            double aH = (double)longDia + linkDiaC;     // crank offset
            double eH = 10.0 * aH;                      // crank diagonal elevation
            double bH = Math.Sqrt(aH*aH + eH*eH);        // crank hypotenuse length
            double dH = RoundUp(50.0 * longDia, 5.0);   // 50·daia bar-end tail

            // The floor for the vertical run is 500 mm here, not the 100 mm used for rectangular
            // bars.
            aV1 = RoundUp(Math.Max(500.0, input.ClearHeightMm - eH - cov), 5.0);
            bV1 = RoundUp(bH, 5.0);
            cV1 = RoundUp(dH, 5.0);
            dV1 = aH;
        }
        else if (scC == "37")
        {
            // The circular SC-37 vertical is the clear height alone, without the lap that the
            // rectangular routine adds.
            aV1 = RoundUp(input.ClearHeightMm, 5.0);
            bV1 = RoundUp(Math.Max(12.0 * longDia, 150.0), 5.0);    // hook 150mm leg
            cV1 = 0;                                                  // unused for 37
            dV1 = 0;
        }
        else
        {
            // A straight bar is the clear height plus one lap, rounded up to 50 mm, and this is
            // also its cutting length.
            aV1 = RoundUp(input.ClearHeightMm + lapC, 50.0);
            bV1 = 0; cV1 = 0; dV1 = 0;
        }
        // Bent bars are rounded up to 50 mm here, against 25 mm in the rectangular routine.
        double v1Len = scC == "20"
            ? aV1   // straight bar: cutting length is the bar length
            : RoundUp(ShapeCodeLibrary.ComputeCuttingLength(scC, longDia, aV1, bV1, cV1, 0, 0, input.Grade, 0), 50.0);
        output.Bars.Add(new RebarDefinition
        {
            BarMark       = "V1",
            Zone          = "Vertical-Longitudinal",
            Diameter      = (BarDiameter)longDia,
            LinkDiaMm     = linkDiaC,
            Grade         = input.Grade,
            ShapeCode     = scC,
            Count         = n,
            A = aV1, B = bV1, C = cV1, D = dV1,
            CuttingLength = v1Len,
            Note = $"{n} × ø{longDia} bars (SC-{scC}). As,prov = {n * aBar:F0} mm²." +
                   (scC == "41"
                     ? $" Crank: D={dV1:F0}mm, E={10.0 * dV1:F0}mm, B={bV1:F0}mm, A={aV1:F0}mm, C={cV1:F0}mm."
                     : ""),
        });
        // This minimum-count reference is added even when the count came from a manual override,
        // because the count is raised to at least 6 in both cases.
        output.CodeReferences.Add("SANS 51992-1 Cl. 9.5.2 — ≥ 6 bars in circular column");

        // ── Starter bars (V1S) — foundation → column:
        //   • foot (B) = 36·ø, clamped to the foundation room outside the
        //     column less cover;
        //   • if 180 mm drop + 4·ø bend + foot falls short of lap + 50, the
        //     shortfall is reported as zDrop, limited by the foundation depth.
        if (input.HasFoundationBelow)
        {
            // The clamp uses the column diameter in both plan directions. Example: a 1200 × 1200
            // pad, Ø400 column, 50 mm cover and Ø20 give a 330 mm clearance. That is below the 720
            // mm default foot, so B becomes 330 and the note reports the clamp.
            double covFdn = input.FoundationCoverMm > 0 ? input.FoundationCoverMm : 50.0;
            double legBMax = RoundUp(36.0 * longDia, 5.0);
            double legBValue = legBMax;
            bool footClamped = false;
            if (input.FoundationLengthMm > 0 && input.FoundationWidthMm > 0)
            {
                double colDiaMm = input.DiameterMm;
                double halfEmbInX = Math.Max(0, (input.FoundationLengthMm - colDiaMm) / 2.0);
                double halfEmbInZ = Math.Max(0, (input.FoundationWidthMm - colDiaMm) / 2.0);
                double clearX = halfEmbInX - covFdn - longDia;
                double clearZ = halfEmbInZ - covFdn - longDia;
                double limit  = Math.Min(Math.Max(0, clearX), Math.Max(0, clearZ));
                if (limit < legBMax)
                {
                    legBValue = RoundUp(limit, 5.0);
                    if (legBValue < 0) legBValue = 0;
                    footClamped = true;
                }
            }

            double rebarH    = 4.0 * longDia;
            // Example: Ø20 with B 330 gives 180 + 80 + 330 = 590. With a 1000 mm lap the shortfall
            // is 1050 − 590 = 460, which rounds to a zDrop of 475.
            double anchorage = 180.0 + rebarH + legBValue;
            double zDrop     = 0;
            if (anchorage < lapC + 50.0)
            {
                zDrop = RoundUp(lapC + 50.0 - anchorage, 25.0);
                if (input.FoundationDepthMm > 0)
                {
                    // Example: a 600 mm pad with 50 mm cover allows 600 − 180 − 50 − 80 − 20 =
                    // 270, which rounds to 275 and raises the shallow-foundation warning.
                    double maxDrop = input.FoundationDepthMm - 180.0 - covFdn - rebarH - longDia;
                    if (maxDrop < 0) maxDrop = 0;
                    if (zDrop > maxDrop)
                    {
                        zDrop = RoundUp(maxDrop, 25.0);
                        output.Warnings.Add($"Circular column {input.MemberMark}: foundation too shallow for full " +
                                            $"tension lap of ø{longDia} starter — consider deeper pad.");
                    }
                }
            }

            // zDrop appears only in the note; A is set on its own as max(40·d, lap + 200), rounded
            // up to 5 mm.
            double aV1S = RoundUp(Math.Max(40.0 * longDia, lapC + 200.0), 5.0);
            double cuttingLengthV1S = ShapeCodeLibrary.ComputeCuttingLength(
                "37", longDia, aV1S, legBValue, 0, 0, 0, input.Grade, 0);

            output.Bars.Add(new RebarDefinition
            {
                BarMark       = "V1S",
                Zone          = "Starter-Bars-Circular",
                Diameter      = (BarDiameter)longDia,
                Grade         = input.Grade,
                ShapeCode     = "37",   // straight vertical + small foot tail
                Count         = n,
                A             = aV1S,
                B             = legBValue,       // small extension into foundation
                CuttingLength = RoundUp(cuttingLengthV1S, 25.0),
                Note = $"V1S starter SC-37 ø{longDia} ({n} bars). A={aV1S:F0} (lap above pad) + B={legBValue:F0} (foundation foot, radial)." +
                       (footClamped ? $" Foot clamped from {legBMax:F0}→{legBValue:F0}mm to fit foundation." : "") +
                       (zDrop > 0 ? $" zDrop={zDrop:F0} (bar deepened to make up tension anchorage)." : ""),
            });
        }
        else
        {
            // As in the rectangular routine, a column with no foundation gets only this note and
            // no V1S bar.
            output.Notes.Add("Starter bars omitted — column not founded (HasFoundationBelow = false).");
        }

        // ── Inner ring (VI) — sightline spec yellow ─────────────────────
        double asInner = 0.0;
        // Needs both the flag and a positive inner count. The offset test below can still skip the
        // ring, with a note.
        if (input.InnerRowEnabled && input.InnerBarCount > 0)
        {
            if (input.InnerOffsetMm <= 0)
            {
                output.Notes.Add("Inner row skipped — inner offset must be > 0 mm.");
            }
            else
            {
                int innerDia   = input.InnerBarDiameterMm > 0 ? input.InnerBarDiameterMm : longDia;
                // The count is at least 1 and then made even, so InnerBarCount 5 becomes 6 and 1
                // becomes 2.
                int innerCount = Math.Max(1, input.InnerBarCount);
                if (innerCount % 2 != 0) innerCount += 1;     // even count to be safe
                double innerInset = input.InnerOffsetMm;
                // Inner bars reuse the same V1-style geometry (crank/hook).
                // Pick SC-37/41/20 by the same outer-column rule.
                string scI = input.TopCondition == ColumnTopCondition.Continuous   ? "41" :
                             input.TopCondition == ColumnTopCondition.EndCondition ? "37" : "20";
                double aIn, bIn, cIn;
                double lenIn;
                if (scI == "41")
                {
                    double aHi = (double)innerDia + linkDiaC;
                    double eHi = 10.0 * aHi;
                    double bHi = Math.Sqrt(aHi*aHi + eHi*eHi);
                    // Same construction and 500 mm floor as the outer V1, using the inner diameter
                    // and the shared link diameter.
                    aIn = RoundUp(Math.Max(500.0, input.ClearHeightMm - eHi - cov), 5.0);
                    bIn = RoundUp(bHi, 5.0);
                    cIn = RoundUp(50.0 * innerDia, 5.0);
                    lenIn = RoundUp(ShapeCodeLibrary.ComputeCuttingLength("41", innerDia, aIn, bIn, cIn, 0, 0, input.Grade, 0), 50.0);
                }
                else if (scI == "37")
                {
                    aIn = RoundUp(input.ClearHeightMm, 5.0);
                    bIn = RoundUp(Math.Max(12.0 * innerDia, 150.0), 5.0);
                    cIn = 0;
                    lenIn = RoundUp(ShapeCodeLibrary.ComputeCuttingLength("37", innerDia, aIn, bIn, 0, 0, 0, input.Grade, 0), 50.0);
                }
                else
                {
                    aIn = RoundUp(input.ClearHeightMm + lapC, 50.0);
                    bIn = 0; cIn = 0;
                    lenIn = aIn;
                }
                output.Bars.Add(new RebarDefinition
                {
                    BarMark       = "VI",
                    Zone          = "Vertical-Longitudinal",
                    Diameter      = (BarDiameter)innerDia,
                    LinkDiaMm     = linkDiaC,
                    InnerInsetMm  = innerInset,
                    Grade         = input.Grade,
                    ShapeCode     = scI,
                    Count         = innerCount,
                    A = aIn, B = bIn, C = cIn,
                    D = scI == "41" ? (double)innerDia + linkDiaC : 0,
                    CuttingLength = lenIn,
                    Note = $"Inner ring {innerCount}×ø{innerDia} (SC-{scI}), offset {innerInset:F0}mm inboard.",
                });
                // Added to the outer steel when the final total is formed.
                asInner = innerCount * (Math.PI / 4.0 * innerDia * innerDia);

                // VIS starter — mirror the V1S foot-room check using the
                // inner-ring bar diameter.
                if (input.HasFoundationBelow)
                {
                    double coverStarter = input.FoundationCoverMm > 0 ? input.FoundationCoverMm : 50.0;
                    // Sightline-yellow default for inner-ring starter leg.
                    double legBMax = RoundUp(36.0 * innerDia, 5.0);
                    double legBVal = legBMax;
                    if (input.FoundationLengthMm > 0 && input.FoundationWidthMm > 0)
                    {
                        // The clamp uses the full column diameter, not the inset ring, so inner
                        // starters get the same room as the outer ones, less the inner bar size.
                        double innerDAvail = input.DiameterMm;  // full section diameter
                        double halfEmbInX  = Math.Max(0, (input.FoundationLengthMm - innerDAvail) / 2.0);
                        double halfEmbInZ  = Math.Max(0, (input.FoundationWidthMm  - innerDAvail) / 2.0);
                        double clearX = halfEmbInX - coverStarter - innerDia;
                        double clearZ = halfEmbInZ - coverStarter - innerDia;
                        double limit  = Math.Min(Math.Max(0, clearX), Math.Max(0, clearZ));
                        if (limit < legBMax)
                        {
                            legBVal = RoundUp(limit, 5.0);
                            if (legBVal < 0) legBVal = 0;
                        }
                    }
                    double aStarterLeg = RoundUp(Math.Max(40.0 * innerDia, lapC + 200.0), 5.0);
                    double cutLenStarter = RoundUp(
                        ShapeCodeLibrary.ComputeCuttingLength("37", innerDia,
                            aStarterLeg, legBVal, 0, 0, 0, input.Grade, 0), 25.0);
                    output.Bars.Add(new RebarDefinition
                    {
                        BarMark       = "VIS",
                        Zone          = "Inner-Row Starters-Circular",
                        Diameter      = (BarDiameter)innerDia,
                        InnerInsetMm  = innerInset,
                        Grade         = input.Grade,
                        ShapeCode     = "37",
                        Count         = innerCount,
                        A             = aStarterLeg,
                        B             = legBVal,
                        CuttingLength = cutLenStarter,
                        Note          = $"VIS inner starter SC-37 ø{innerDia} ({innerCount} bars). A={aStarterLeg:F0} + B={legBVal:F0}.",
                    });
                }

                output.Notes.Add($"Inner ring: {innerCount}×ø{innerDia} at {innerInset:F0}mm inboard. " +
                                 $"As,prov(inner) = {asInner:F0} mm².");
            }
        }

        // Stock-length splicing — apply only if user picked a stock length
        if (input.StockLength.HasValue)
        {
            SplicingEngine.Apply(output, input.StockLength.Value, input.Concrete, input.Grade,
                                  input.ClearHeightMm);
        }

        // Links — either circular spirals (SANS 51992-1 Cl. 9.5.3(e)) or hoops.
        if (input.IsHelical)
        {
            // Reference diameter for the pitch rule: section less cover on
            // both sides.
            double dHelixMain = d - 2.0 * cov;
            // Pitch per source standard:
            //   SANS 51992-1 (Eurocode-equivalent): Max(ø, 25 mm, Ø/5)
            //   SANS 10100-1 (Appendix legacy):     max(75, min(6·ø, 100))
            DesignCodeId helixCodeId = input.DesignCode ?? ActiveSettings.DesignCode;
            double pitch;
            string pitchClause;
            // Example under SANS 51992: Ø500, 40 mm cover and Ø20 bars give max(20, 25, 84) = 84 →
            // 85 mm. Under the other code, Ø20 gives max(75, min(120, 100)) = 100 mm and Ø12 gives
            // 75 mm.
            if (helixCodeId == DesignCodeId.Sans51992)
            {
                pitch = Math.Max(longDia, Math.Max(25.0, dHelixMain / 5.0));
                pitchClause = "SANS 51992-1 Cl. 9.5.3 — helical transverse reinforcement";
            }
            else
            {
                pitch = Math.Max(75.0, Math.Min(6.0 * longDia, 100.0));
                pitchClause = "SANS 10100-1 Cl. 4.11.4.7 — helical reinforcement pitch";
            }
            pitch = RoundUp(pitch, 5.0);
            // A manual pitch replaces the computed one. The warning limit is the larger of 150 mm
            // and the computed pitch under SANS 51992, and the computed pitch itself otherwise.
            if (input.LinkSpacingMm > 0)
            {
                double autoPitch = pitch;
                pitch = input.LinkSpacingMm;
                // Re-evaluate the code max for the warning about loose pitch.
                double codeMaxLoose = helixCodeId == DesignCodeId.Sans51992
                    ? Math.Max(150.0, autoPitch)
                    : autoPitch;
                if (pitch > codeMaxLoose)
                    output.Warnings.Add(
                        $"Manual helix pitch {pitch:F0} mm exceeds the code-derived " +
                        $"maximum {codeMaxLoose:F0} mm. Loose pitch reduces core confinement. " +
                        $"Verify against project requirements.");
                output.Notes.Add($"Helix pitch manually set to {pitch:F0} mm (auto would be {autoPitch:F0} mm).");
            }

            // Helix diameter = d − 2·cover − linkDia (min 50 mm). The helix
            // runs from the column base to the slab soffit above: effective
            // height = ClearHeight − slab-above thickness, at least 300 mm.
            double dHelix      = Math.Max(50.0, d - 2.0 * cov - linkDiaC);
            // Example: Ø500, 40 mm cover and Ø8 links give a 412 mm helix. A 3000 mm clear height
            // with a 250 mm slab gives 2750 mm effective height, which is floored at 300.
            double slabUnderZ  = input.ClearHeightMm - input.TopSlabThicknessMm;
            double effectiveH  = Math.Max(300.0, slabUnderZ);
            // Turns = ceil(effectiveH / pitch), at least 1.
            int turns    = Math.Max(1, (int)Math.Ceiling(effectiveH / pitch - 0.0001));

            // The developed length comes from the shape-code library. perTurn is one turn
            // unrolled, e.g. √((π·412)² + 85²) ≈ 1297 mm. The turn count above is used only in the
            // note; its small offset keeps an exact multiple, such as 2750 / 125 = 22, from
            // rounding up to 23.
            double legShapeW = ShapeCodeLibrary.ComputeCuttingLength(
                "86", linkDiaC, dHelix, pitch, effectiveH, 0, 0, input.Grade, 0);
            double perTurn = Math.Sqrt(Math.Pow(Math.PI * dHelix, 2) + pitch * pitch);

            string helixCode = helixCodeId == DesignCodeId.Sans51992 ? "SANS 51992-1" : "SANS 10100-1";
            if (input.TopSlabThicknessMm > 0)
                output.Notes.Add($"Helix shortened by {input.TopSlabThicknessMm:F0} mm " +
                                 $"(slab-above thickness) so it ends at slab soffit. " +
                                 $"Effective height = {effectiveH:F0} mm " +
                                 $"(was {input.ClearHeightMm:F0} mm).");

            // Up to 9100 mm the helix is one coil with no splice. Its height fields both hold the
            // effective height, and it starts at offset 0.
            if (legShapeW <= 9100.0)
            {
                // ── Single-bar case — no splice ────────────────────────────
                output.Bars.Add(new RebarDefinition
                {
                    BarMark       = "H1",
                    Zone          = "Helix-SC86",
                    Diameter      = (BarDiameter)linkDiaC,
                    Grade         = SteelGrade.Y450,
                    ShapeCode     = "86",
                    Count         = 1,
                    A = dHelix, B = pitch, C = effectiveH, D = effectiveH, E = 0,
                    CuttingLength = RoundUp(legShapeW, 25.0),
                    Spacing       = pitch,
                    StartOffsetMm = 0,
                    Note = $"Helical reinforcement SC-86 ({helixCode}). " +
                           $"Pitch = {pitch:F0} mm. Helix ø = {dHelix:F0} mm. " +
                           $"{turns} turns × {perTurn:F0} mm = {legShapeW:F0} mm developed length (single coil — no splice needed).",
                });
            }
            else
            {
                // ── Spliced case — split into pieces ≤ 9 m
                // Subsequent pieces wrap on top of the previous one with a
                // 1-turn overlap (mechanical lap, no welding required per
                // sightline spec). Marks: H1a (repeated full pieces) and H1b (remainder).
                double lapTurn = perTurn; // overlap = 1 turn
                // Each extra piece adds its length less one turn of overlap, and there are at
                // least two pieces. Example: 20 000 mm developed with a 1300 mm turn gives ceil(18
                // 700 / 7 700) = 3 pieces: two H1a of 9000 mm and a remainder of 20 000 − 2 × 7
                // 700 = 4 600 mm.
                int fullPieces = (int)Math.Ceiling((legShapeW - lapTurn) /
                                                   (9000.0 - lapTurn));
                if (fullPieces < 2) fullPieces = 2; // never split into single piece
                int remainderPiece = fullPieces - 1; // count of H1a copies
                double totalLen = legShapeW;
                double lastPieceLenMm = totalLen - (remainderPiece * (9000.0 - lapTurn));

                // H1a — repeated full-length pieces (each entirely within 9 m stock).
                double aPiece    = RoundUp(9000.0, 25.0);
                // D turns 9000 mm of bar into vertical height through the pitch-to-turn ratio, and
                // E is that height less one pitch, the rise between the starts of successive
                // pieces. Example: pitch 100 and turn 1300 give D ≈ 692 and E ≈ 592 mm.
                double lengthH1a = aPiece * pitch / perTurn;
                double pitchH1a  = lengthH1a - pitch;

                output.Bars.Add(new RebarDefinition
                {
                    BarMark     = "H1a",
                    Zone        = "Helix-SC86",
                    Diameter    = (BarDiameter)linkDiaC,
                    Grade       = SteelGrade.Y450,
                    ShapeCode   = "86",
                    Count       = remainderPiece,
                    A           = dHelix,
                    B           = pitch,
                    C           = effectiveH,
                    D           = lengthH1a,
                    E           = pitchH1a,
                    CuttingLength = aPiece,
                    Spacing     = pitch,
                    SelectedStockLength = StockLength.L9m,
                    PieceCuttingLength  = aPiece,
                    PiecesPerBar        = fullPieces,
                    StartOffsetMm       = 0,
                    Note = $"Helix SC-86 piece 1..{remainderPiece} of {fullPieces} ({helixCode}). " +
                           $"Pitch = {pitch:F0} mm. Helix ø = {dHelix:F0} mm. " +
                           $"Total developed = {totalLen:F0} mm split into {fullPieces} pieces × " +
                           $"≤9 m stock with 1-turn ({lapTurn:F0} mm) overlap at each splice.",
                });
                // A remainder of 100 mm or less adds no H1b piece.
                if (lastPieceLenMm > 100)
                {
                    // H1b — final remainder piece.
                    double aRem      = RoundUp(lastPieceLenMm, 25.0);
                    double lengthH1b = aRem * pitch / perTurn;
                    // H1b starts after all H1a pieces. Example: two pieces at E ≈ 592 give a start
                    // offset of about 1185 mm.
                    double startOffset = remainderPiece * pitchH1a;
                    output.Bars.Add(new RebarDefinition
                    {
                        BarMark     = "H1b",
                        Zone        = "Helix-SC86",
                        Diameter    = (BarDiameter)linkDiaC,
                        Grade       = SteelGrade.Y450,
                        ShapeCode   = "86",
                        Count       = 1,
                        A           = dHelix,
                        B           = pitch,
                        C           = effectiveH,
                        D           = lengthH1b,
                        E           = pitchH1a,
                        CuttingLength = aRem,
                        Spacing     = pitch,
                        SelectedStockLength = StockLength.L9m,
                        PieceCuttingLength  = aRem,
                        PiecesPerBar        = fullPieces,
                        StartOffsetMm       = startOffset,
                        Note = $"Helix SC-86 final piece ({fullPieces} of {fullPieces}) ({helixCode}). " +
                               $"Remainder = {aRem:F0} mm. " +
                               $"Laps with H1a piece {remainderPiece} over 1 turn ({lapTurn:F0} mm).",
                    });
                }
                // The lap reference is added only on the split path, since a single coil has no
                // splice.
                output.CodeReferences.Add(helixCodeId == DesignCodeId.Sans51992
                    ? "SANS 51992-1 Cl. 8.7 — helical reinforcement laps (1 turn overlap)"
                    : "SANS 10100-1 Cl. 4.11.6 — helical reinforcement laps (1 turn overlap)");
                output.Notes.Add($"Helix split into {fullPieces} pieces " +
                                 $"({remainderPiece} × {aPiece:F0} mm + 1 × {RoundUp(lastPieceLenMm, 25.0):F0} mm) " +
                                 $"due to 9 m stock-length limit. Lap = 1 turn = {lapTurn:F0} mm per splice.");
            }

            output.CodeReferences.Add(pitchClause);
            output.CodeReferences.Add("SANS 282:2011 Annex A — SC-86 helical reinforcement scheduling");

            // ── Inner helix (optional, for inner bar ring) ──────────────
            if (input.InnerRowEnabled && input.InnerBarCount > 0 && input.InnerOffsetMm > 0)
            {
                // The inner helix is smaller by the inset on both sides, with a 50 mm floor, and
                // uses the outer pitch and effective height. Splitting follows the outer helix,
                // with HIa and HIb marks.
                double dHelixIn = Math.Max(50.0, dHelix - 2.0 * input.InnerOffsetMm);
                double legShapeInner = ShapeCodeLibrary.ComputeCuttingLength(
                    "86", linkDiaC, dHelixIn, pitch, effectiveH, 0, 0, input.Grade, 0);
                double perTurnIn = Math.Sqrt(Math.Pow(Math.PI * dHelixIn, 2) + pitch * pitch);
                int turnsIn = Math.Max(1, (int)Math.Ceiling(effectiveH / pitch - 0.0001));
                if (legShapeInner <= 9100.0)
                {
                    output.Bars.Add(new RebarDefinition
                    {
                        BarMark       = "HI",
                        Zone          = "Inner-Helix-SC86",
                        Diameter      = (BarDiameter)linkDiaC,
                        Grade         = SteelGrade.Y450,
                        ShapeCode     = "86",
                        Count         = 1,
                        A = dHelixIn, B = pitch, C = effectiveH, D = effectiveH, E = 0,
                        CuttingLength = RoundUp(legShapeInner, 25.0),
                        Spacing       = pitch,
                        StartOffsetMm = 0,
                        Note = $"Inner helix SC-86 wrapping the inner ring ({helixCode}). " +
                               $"Pitch = {pitch:F0} mm. Helix ø = {dHelixIn:F0} mm. " +
                               $"{turnsIn} turns = {legShapeInner:F0} mm developed (single coil).",
                    });
                }
                else
                {
                    double lapTurnIn = perTurnIn;
                    int fpIn = (int)Math.Ceiling((legShapeInner - lapTurnIn) /
                                                  (9000.0 - lapTurnIn));
                    if (fpIn < 2) fpIn = 2;
                    int remainderIn = fpIn - 1;
                    double lastPieceIn = legShapeInner - (remainderIn *
                                                        (9000.0 - lapTurnIn));
                    double aPieceIn = RoundUp(9000.0, 25.0);
                    double lengthH1aIn = aPieceIn * pitch / perTurnIn;
                    double pitchH1aIn  = lengthH1aIn - pitch;
                    output.Bars.Add(new RebarDefinition
                    {
                        BarMark     = "HIa",
                        Zone        = "Inner-Helix-SC86",
                        Diameter    = (BarDiameter)linkDiaC,
                        Grade       = SteelGrade.Y450,
                        ShapeCode   = "86",
                        Count       = remainderIn,
                        A           = dHelixIn,
                        B           = pitch,
                        C           = effectiveH,
                        D           = lengthH1aIn,
                        E           = pitchH1aIn,
                        CuttingLength = aPieceIn,
                        Spacing     = pitch,
                        SelectedStockLength = StockLength.L9m,
                        PieceCuttingLength  = aPieceIn,
                        PiecesPerBar        = fpIn,
                        StartOffsetMm       = 0,
                        Note = $"Inner helix SC-86 piece 1..{remainderIn} of {fpIn} ({helixCode}). " +
                               $"Pitch = {pitch:F0} mm. Helix ø = {dHelixIn:F0} mm. " +
                               $"Total {legShapeInner:F0} mm split ≤9 m stock, 1-turn ({lapTurnIn:F0} mm) lap.",
                    });
                    if (lastPieceIn > 100)
                    {
                        double aRemIn = RoundUp(lastPieceIn, 25.0);
                        double lengthH1bIn = aRemIn * pitch / perTurnIn;
                        double startOffsetIn = remainderIn * pitchH1aIn;
                        output.Bars.Add(new RebarDefinition
                        {
                            BarMark = "HIb",
                            Zone    = "Inner-Helix-SC86",
                            Diameter    = (BarDiameter)linkDiaC,
                            Grade       = SteelGrade.Y450,
                            ShapeCode   = "86",
                            Count       = 1,
                            A = dHelixIn, B = pitch, C = effectiveH, D = lengthH1bIn, E = pitchH1aIn,
                            CuttingLength = aRemIn,
                            Spacing     = pitch,
                            SelectedStockLength = StockLength.L9m,
                            PieceCuttingLength  = aRemIn,
                            PiecesPerBar        = fpIn,
                            StartOffsetMm       = startOffsetIn,
                            Note = $"Inner helix SC-86 final piece ({fpIn} of {fpIn}). " +
                                   $"Remainder = {aRemIn:F0} mm.",
                        });
                    }
                }
                output.Notes.Add($"Inner helix added: ø{dHelixIn:F0} mm at pitch {pitch:F0} mm, " +
                                 $"{input.InnerOffsetMm:F0} mm inboard of the outer helix.");
            }
        }
        else
        {
            // ── Circular lateral links ────────────────────────────────────
            // Link spec per SANS 51992-1 Cl. 9.5.3:
            //   • s_max = min(12·ø_long, 240 mm)
            double sMaxC = Math.Min(12.0 * longDia, 240.0);
            double s;
            if (input.LinkSpacingMm > 0)
            {
                s = input.LinkSpacingMm;
                if (s > sMaxC)
                    output.Warnings.Add(
                        $"Manual link spacing {s:F0} mm exceeds code maximum " +
                        $"sMax = {sMaxC:F0} mm. Verify against project requirements.");
            }
            else
            {
                // Example: Ø20 gives min(240, 240) = 240 → 225 mm, and Ø16 gives 192 → 175 mm.
                // Unlike rectangular links, no section-size term enters.
                s = RoundDown(sMaxC, 25.0);
            }
            // Same row count as rectangular links: ceil(clear / s) + 1, so 3000 mm at 225 mm gives
            // 15 links.
            int nLinks = (int)Math.Ceiling(input.ClearHeightMm / s) + 1;
            // Circular links use SC-67; A = d − 2·cover.
            double circLinkACut = d - 2 * cov;
            // SC-67 is sized from the single dimension A, the section diameter less both covers;
            // for Ø400 with 35 mm cover that is 330 mm.
            double circCutLen = ShapeCodeLibrary.ComputeCuttingLength(
                "67", linkDiaC, circLinkACut, 0, 0, 0, 0, input.Grade, 0);
            output.Bars.Add(new RebarDefinition
            {
                BarMark       = "L1",
                Zone          = "Links-Circular",
                Diameter      = (BarDiameter)linkDiaC,
                Grade         = SteelGrade.Y450,
                ShapeCode     = "67",
                Count         = nLinks,
                A             = circLinkACut,
                CuttingLength = RoundUp(circCutLen, 5.0),
                Spacing       = s,
                Note          = $"Circular links @ {s:F0} mm c/c.",
            });
            output.CodeReferences.Add("SANS 51992-1 Cl. 9.5.3 — circular links");
        }

        // The final steel is the outer ring plus the inner ring; starters and links are not
        // counted.
        double asFinal = n * Math.PI / 4.0 * longDia * longDia + asInner;
        ValidateColumn(output, asMin, asMax, asFinal, acMm2: ac, nedKN: input.NEdKN,
                        cc: input.Concrete, grade: input.Grade);

        output.LongAsMm2        = asFinal;
        output.GrossAcMm2       = ac;
        output.MinAsPctRequired = asMin / ac * 100;
        output.MaxAsPctAllowed  = asMax / ac * 100;
        DesignCodeId designCodeCOut = input.DesignCode ?? ActiveSettings.DesignCode;
        output.AsPctClauseRef   = designCodeCOut == DesignCodeId.Sans10100
            ? "SANS 10100-1 Cl. 4.11.4 (0.4–6 %)"
            : "SANS 51992-1 Cl. 9.5.2 (0.4 % min – 4 % max)";
        return output;
    }

    // ── helpers ───────────────────────────────────────────────────────────

    private struct StarterFootResult
    {
        /// <summary>
        /// Filled only by ComputeStarterFoot. Dir starts as "out", and Rotated and Warning stay
        /// false and null unless the outward room is too small.
        /// </summary>
        public double LegB;        // final foot length the engine will record
        public double FootDropMm;  // vertical step the engine takes BEFORE the foot
        public string Dir;         // "out" or "in"
        public bool Rotated;       // did we switch dir to "in" because out didn't fit?
        public string Warning;     // optional flag - engine surfaces it as a Warning note
    }

    /// <summary>
    /// Holds the chosen main-bar count and its area. The per-face counts feed the L2 inner-link
    /// test, and TotalBars sets the V1 and V1S counts.
    /// </summary>
    private class BarArrangement
    {
        public int TotalBars { get; set; }
        public int BarsPerFaceB { get; set; }
        public int BarsPerFaceH { get; set; }
        public double AsProvMm2 { get; set; }
    }

    /// <summary>
    /// Selects a regular bar arrangement for a rectangular column.
    /// Prefers corner bars + middle bars on each face.
    /// </summary>
    private static BarArrangement SelectBarArrangement(double b, double h, double cov,
                                                        int longDia, int linkDia, double asMin)
    {
        // Tries counts from 4 upward and returns the first that both carries asMin and leaves a
        // clear spacing of at least max(20 mm, d) along b, with n/2 bars on that face. Example:
        // 400 wide, 35 mm cover, Ø8 links and Ø20 give (400 − 70 − 16 − 20) / 1 − 20 = 274 for 4
        // bars. If no count qualifies, 4 bars are returned even when short of asMin, and
        // ValidateColumn then warns.
        double aBar = Math.PI / 4 * longDia * longDia;

        // Minimum: 4 corner bars. Add face bars until As >= asMin.
        foreach (int n in new[] { 4, 6, 8, 10, 12, 16, 20 })
        {
            if (n * aBar >= asMin)
            {
                // Check clear spacing >= max(20mm, longDia)
                double clearSpacingB = (b - 2 * cov - 2 * linkDia - longDia) / Math.Max(1, (n / 2) - 1) - longDia;
                if (clearSpacingB >= Math.Max(20, longDia))
                {
                    return new BarArrangement
                    {
                        TotalBars    = n,
                        BarsPerFaceB = n / 2,
                        BarsPerFaceH = n / 2,
                        AsProvMm2    = n * aBar,
                    };
                }
            }
        }
        // Fallback: 4 corner bars
        return new BarArrangement { TotalBars = 4, BarsPerFaceB = 2, BarsPerFaceH = 2, AsProvMm2 = 4 * aBar };
    }

    /// <summary>
    /// Thresholds are areas of 300², 400² and 500² squares. Example: 350 × 350 = 122 500 mm² gives
    /// Ø20.
    /// </summary>
    private static int AutoColumnBarDia(double acMm2)
    {
        if (acMm2 <= 90_000)  return 16;      // sightline spec: Ø16
        if (acMm2 <= 160_000) return 20;      // ≤ 400²
        if (acMm2 <= 250_000) return 25;      // ≤ 500² or 400²+
        return 32;                             // > 250k mm²
    }

    /// <summary>
    /// Used wherever no link diameter is given, including the bar selection, the links themselves
    /// and the slab-starter note.
    /// </summary>
    private static int AutoColumnLinkDia(int longDia)
    {
        // Sightline spec: links to match bars (Ø16 bars → Ø8 links).
        // Larger bars need ≥ 10 mm carry also per Cl. 9.5.3(g).
        if (longDia < 32) return 8;
        return 10;
    }

    /// <summary>
    /// Rounds up to the next multiple: 281.4 with 5 gives 285, and an exact multiple stays
    /// unchanged.
    /// </summary>
    private static double RoundUp(double v, double mult) => Math.Ceiling(v / mult) * mult;

    private static StarterFootResult ComputeStarterFoot(double dia, double l0,
                                                        double fdnDepthMm, double fdnCovMm,
                                                        double outwardRoomMm,
                                                        double inwardRoomMm)
    {
        // A negative room value skips the matching fit check; callers pass −1 when the foundation
        // plan size is unknown.
        var res = new StarterFootResult { Dir = "out" };
        double fdnCov = fdnCovMm > 0 ? fdnCovMm : 50.0;
        double rebarH = 4.0 * dia;

        // Without a depth the drop is a fixed 180 mm. With one, it is the depth less cover less 64
        // mm, never negative. Example: 600 mm deep with 50 mm cover gives 486 mm.
        res.FootDropMm = fdnDepthMm > 0
            ? Math.Max(0.0, fdnDepthMm - fdnCov - 64.0)
            : 180.0;

        double minFoot    = Math.Max(6.0 * dia, 150.0);
        // The foot supplies whatever lap the drop and the 4·d bend do not, but never less than
        // max(6·d, 150).
        double neededFoot = Math.Max(minFoot, l0 - res.FootDropMm - rebarH);
        res.LegB = neededFoot;

        // Default outward (away from column). If outward room can't accommodate
        // the foot, flip inward to use the diagonal cap corners.
        if (outwardRoomMm >= 0 && neededFoot > outwardRoomMm)
        {
            res.Dir     = "in";
            res.Rotated = true;
            if (inwardRoomMm >= 0 && neededFoot > inwardRoomMm)
            {
                // Even inward doesn't fit. Clamp to inward room — engine
                // surfaces a warning so the user can sanity-check.
                res.LegB    = Math.Max(minFoot, inwardRoomMm);
                res.Warning = $"ø{dia:F0} starter foot needs {neededFoot:F0}mm to anchor but the cap " +
                              $"allows only {inwardRoomMm:F0}mm even rotated inward — increase cap " +
                              $"plan size or depth.";
            }
        }

        // Round up to 5mm increments
        res.LegB       = Math.Ceiling(res.LegB / 5.0) * 5.0;
        res.FootDropMm = Math.Ceiling(res.FootDropMm / 5.0) * 5.0;
        return res;
    }

    /// <summary>
    /// Example: 240 with 25 gives 225. It is used for link spacings so they never exceed the
    /// computed limit.
    /// </summary>
    private static double RoundDown(double v, double mult) => Math.Floor(v / mult) * mult;

    private void ValidateColumn(RebarOutput output, double asMin, double asMax, double asProv,
                                double acMm2 = 0, double nedKN = 0,
                                ConcreteClass cc = ConcreteClass.C30_37,
                                SteelGrade grade = SteelGrade.Y450)
    {
        // Both limits are checked separately from the axial check. Each failure adds a warning
        // rather than stopping the design.
        if (asProv < asMin)
            output.Warnings.Add($"As,prov = {asProv:F0} mm² < As,min = {asMin:F0} mm² (Cl. 9.5.2). Increase bar count or diameter.");
        if (asProv > asMax)
            output.Warnings.Add($"As,prov = {asProv:F0} mm² > As,max = {asMax:F0} mm² (Cl. 9.5.2). Reduce bar count or diameter.");

        // Axial capacity check when NEd is supplied.
        if (nedKN > 0 && acMm2 > 0)
        {
            double fck   = MaterialProperties.Fck(cc);
            double fcd   = fck / 1.5;
            double fyd   = MaterialProperties.Fyd(grade);
            // Example: Ac 160 000 mm² with 3 770 mm² of steel leaves 156 230 mm² of concrete, and
            // fck 30 MPa gives an fcd of 20 MPa.
            double acNetMm2 = Math.Max(0, acMm2 - asProv);   // approximation: Ac - As
            // NRd = 0.8 × (fcd × Ac_net + fyd × As_prov)
            double nRd   = 0.8 * (fcd * acNetMm2 + fyd * asProv) / 1000.0;  // kN
            // η above 1 means the load exceeds the capacity. AxialCheck is assigned only on this
            // path, so it is not set here when no load is given.
            double eta   = nedKN / nRd;
            bool passes  = nedKN <= nRd;

            // Per-stage capture for V23 axial-load UI.
            output.AxialCheck = new RenvaRix.Core.Models.AxialCheckResult
            {
                NEdKN       = nedKN,
                NRdKN       = nRd,
                Utilisation = eta,
                Passes      = passes,
                ClauseRef   = "SANS 51992-1 Cl. 6.1(4)",
                Formula     = "NRd = 0.8 × (fcd·Ac_net + fyd·As_prov)",
                InputSummary = $"fck={fck:F0} MPa  ·  fyd={fyd:F0} MPa  ·  Ac_net={acNetMm2:F0} mm²  ·  As,prov={asProv:F0} mm²",
            };
            output.CodeReferences.Add($"SANS 51992-1 Cl. 6.1(4) — axial capacity check: NRd = {nRd:F0} kN, NEd = {nedKN:F0} kN, η = {eta:P0}");
            if (!passes)
                output.Warnings.Add($"FAIL — NEd = {nedKN:F0} kN > NRd = {nRd:F0} kN (η = {eta:F2}). " +
                                     $"Increase section size, concrete class, or steel area.");
            else
                output.Notes.Add($"Axial capacity OK: NEd = {nedKN:F0} kN, NRd = {nRd:F0} kN, η = {eta:P0} " +
                                  $"(fck={fck:F0} MPa, As,prov={asProv:F0} mm²).");
        }
    }
}
