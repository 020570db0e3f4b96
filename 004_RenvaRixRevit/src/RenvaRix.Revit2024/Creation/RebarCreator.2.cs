using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RenvaRix.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenvaRix.Revit.Creation
{
    /// <summary>
    /// Places RC reinforcing in the active Revit project from engine <see cref="RebarDefinition"/> output.
    /// </summary>
    public partial class RebarCreator
    {
        // =========================================================================
        //  RAKING WALL-P §5  —  BOTTOM WALL-OVER-FOOTING HORIZ (H1b), flat, crank-free
        // =========================================================================

        /// <summary>
        /// RAKING WALL-P §5: one bottom wall-over-footing horizontal bar (engine
        /// <c>H-CENTRE-B</c>/<c>H1b</c>). It is a single straight bar over the bar&apos;s own
        /// <c>u</c> extent (the whole wall axis when none is stamped), at the same per-axis
        /// lateral slot as the wall&apos;s other wall-strip bars. It is hosted on the foundation
        /// below the wall when there is one, otherwise on the wall itself.
        /// </summary>
        private IReadOnlyList<ElementId> PlaceWallRakingHoriz(RebarDefinition bar, RebarBarType bType,
            Wall wallHost, Ctx ctx, Dictionary<string, RebarShape> shapes, double cv,
            XYZ axisDir, XYZ thickDir, double axisLen, double thickness, XYZ p0Axis)
        {
            var placed = new List<ElementId>();
            // A null mark reads as empty, so it matches neither prefix and the bar goes to the
            // face-2 side.
            string mark = bar.BarMark ?? "";
            bool centre = mark.StartsWith("H-CENTRE");
            bool onFace1 = mark.StartsWith("H1");
            double faceOff = thickness / 2 - cv;
            // WW-LINKSTACK: face bars sit inside the links (link diameter plus a 5 mm gap).
            double linkClear = !centre && bar.LinkDiaMm > 0 ? (bar.LinkDiaMm + 5) * MM2FT : 0;
            // The link clearance is zero for centre bars and for bars without a link diameter.
            faceOff -= linkClear;
            // Worked example: a 300 mm wall with 40 mm cover and 10 mm links gives 150 − 40 − 15 =
            // 95 mm from the axis.
            double onAxisT = centre ? 0 : (onFace1 ? -faceOff : faceOff);

            // Span = the wall's u extent for this bar (axis-local), the whole axis when unset;
            // heights = the stamped bottom/top v, the context minimum when unset.
            double spanUStart = bar.WallUStartMm.HasValue ? bar.WallUStartMm.Value * MM2FT : 0;
            double spanUEnd = bar.WallUEndMm.HasValue ? bar.WallUEndMm.Value * MM2FT : axisLen;
            double defV = bar.WallVBottomMm.HasValue ? bar.WallVBottomMm.Value * MM2FT : ctx.Min.Z;
            double clV = bar.WallVTopMm.HasValue ? bar.WallVTopMm.Value * MM2FT : ctx.Min.Z;

            // Straight segment at the same per-axis lateral slot; axis-local span → world.
            XYZ p1 = p0Axis + axisDir * spanUStart + thickDir * onAxisT;
            XYZ p2 = p0Axis + axisDir * spanUEnd + thickDir * onAxisT;
            // The stamped heights are used as model Z directly. The bar rises from WallVBottom at
            // the u start to WallVTop at the u end, and is level only when both match or both are
            // unset.
            XYZ a = new XYZ(p1.X, p1.Y, defV);
            XYZ e = new XYZ(p2.X, p2.Y, clV);
            // Host: the foundation below the wall when there is one, otherwise the wall.
            Element footing = FindFoundationBelowWall(wallHost);
            Element hHost = footing ?? (Element)wallHost;
            // With thickDir as the normal, the bar lies in the wall plane, which holds the axis
            // and Z, so a sloped line stays in plane.
            Rebar hb = MakeBar(hHost, bType, null, new List<Curve> { Line.CreateBound(a, e) }, thickDir);
            if (hb != null)
            {
                placed.Add(hb.Id);
                Logger.Info(string.Format(
                    "Raking bottom horiz {0}: u[{1:F0}..{2:F0}]mm ", mark, bar.WallUStartMm, bar.WallUEndMm)
                    + string.Format(
                        "z[{0:F0}..{1:F0}]mm (soffit−200, host={2}).", bar.WallVBottomMm, bar.WallVTopMm,
                        footing != null ? "footing" : "wall"));
            }
            else
            {
                Logger.Warn("Raking bottom horiz " + mark + ": MakeBar returned null — skipped.");
            }
            return placed;
        }

        // =========================================================================
        //  RAKING WALL-P §7 — RAKED WALL-STRIP HORIZONTAL WEB LACERS (span-bounded)
        // =========================================================================

        /// <summary>
        /// RAKING WALL-P §7: the wall-strip HORIZONTAL web lacers placed along the wall axis.
        /// Rows lie on the pitch grid above the context minimum, limited by the wall height and
        /// by the bar&apos;s stamped bottom/top <c>v</c> band.
        /// <para>
        /// With a stamped <c>u</c> extent and no soffit/top band, one lacer set runs over that
        /// extent. With a soffit or top band every row is clipped on its own: a row is dropped
        /// when it lies outside the band, and a sloped band cuts the row where it crosses it.
        /// Without a <c>u</c> extent the lacers run from both hanger window ends with the
        /// 37-crank, again clipped row by row when soffit/top bands are stamped.
        /// A lacer is cranked only at an end that reaches the wall end.
        /// </para>
        /// </summary>
        private IReadOnlyList<ElementId> PlaceWallWebLacer(RebarDefinition bar, RebarBarType bType, Wall wallHost, Ctx ctx,
            Dictionary<string, RebarShape> shapes, double cv, XYZ axisDir, XYZ thickDir, double axisLen, double thickness, XYZ p0Axis, bool isFace1)
        {
            // A zero or negative count still places one row.
            int barCount = Math.Max(1, bar.Count);
            double spacingFt = bar.Spacing > 0 ? bar.Spacing * MM2FT : 0.65;
            // The first row sits one cover above the context bottom.
            double lacerZ = ctx.Min.Z + cv;
            double faceOff = thickness / 2 - cv;
            bool centreL1 = (bar.BarMark ?? "").StartsWith("H-CENTRE");
            // The face-1 bars take the −thickDir side, matching the bottom horizontal.
            double onAxisT = centreL1 ? 0 : (isFace1 ? -faceOff : faceOff);

            // 37-shape: B crank depth into the wall (80 by default), A leg length
            // (2200 by default) capped to the axis less the hanger.
            double crankInFt = (bar.B > 0 ? bar.B : 80) * MM2FT;
            // The hanger equals the cover, so lacers start one cover in from each wall end.
            double hangerFt = cv;
            double defineFt = (bar.A > 0 ? bar.A : 2200) * MM2FT;
            // The leg is capped at the axis less one hanger and never below 0.30 ft. Example: a
            // 2.0 ft axis with a 0.13 ft hanger caps the 2200 mm default to 1.87 ft.
            double maxDefine = Math.Max(0.30, axisLen - hangerFt);
            if (defineFt > maxDefine) defineFt = maxDefine;

            var placed = new List<ElementId>();
            // If shape 37 is not loaded, sh37 stays null and every lacer is built from curves
            // instead.
            shapes.TryGetValue("37", out var sh37);

            // The crank points back across the wall, opposite to the face offset. Centre bars have
            // no offset sign, so they crank towards +thickDir.
            XYZ crankDir = centreL1 ? thickDir : -Math.Sign(onAxisT) * thickDir;

            Rebar CreateLacer(XYZ origin, XYZ longDir, double legFt, bool doCrank)
            {
                Rebar out37 = null;
                if (doCrank && sh37 != null)
                {
                    try
                    {
                        // Lacers are always hosted on the wall, unlike the bottom horizontal,
                        // which prefers the footing.
                        out37 = Rebar.CreateFromRebarShape(_doc, sh37, bType, wallHost, origin, longDir, crankDir);
                        if (out37 != null)
                            out37.GetShapeDrivenAccessor().ScaleToBox(origin, longDir * legFt, crankDir * crankInFt);
                    }
                    catch (Exception e37)
                    {
                        Logger.Warn("PlaceWallWebLacer (" + MarkOf(bar) + "): " + e37.Message);
                        // A failed shape-driven bar falls back to the curve bar below rather than
                        // being lost.
                        out37 = null;
                    }
                }
                if (out37 == null)
                {
                    XYZ dP = origin + longDir * legFt;
                    var curvesO = new List<Curve>();
                    // The curves must chain end to start, so the crank runs from its tip into
                    // origin before the leg leaves origin.
                    if (doCrank) curvesO.Add(Line.CreateBound(origin + crankDir * crankInFt, origin));
                    curvesO.Add(Line.CreateBound(origin, dP));
                    // The crank and the leg are both horizontal, so Z is the plane normal of the
                    // curve bar.
                    out37 = MakeBar(wallHost, bType, null, curvesO, XYZ.BasisZ);
                }
                return out37;
            }

            // Places one lacer set: the first bar is created at origin0, the others follow as a
            // layout at the pitch; when the layout cannot be set, they are created one by one
            // up the same band.
            void PlaceLacerSet(XYZ origin0, XYZ longDir, double legFt, bool doCrank, int count)
            {
                // Legs shorter than MIN_L produce no bar at all.
                if (legFt < MIN_L) return;
                Rebar lacer0 = CreateLacer(origin0, longDir, legFt, doCrank);
                if (lacer0 == null) return;
                Tag(lacer0, bar); placed.Add(lacer0.Id);
                bool ok = true;
                if (count > 1 && spacingFt > MIN_L)
                {
                    try
                    {
                        var acc = lacer0.GetShapeDrivenAccessor();
                        // The layout is laid out along the bar normal. Picking the side from the
                        // normal's Z sign stacks the set upwards from origin0.
                        bool posZ = acc.Normal.Z >= 0;
                        // The two trues keep both the first and the last bar of the set.
                        acc.SetLayoutAsNumberWithSpacing(count, spacingFt, posZ, true, true);
                    }
                    catch (Exception ex)
                    {
                        ok = false;
                        Logger.Warn("PlaceWallWebLacer set layout failed (" + MarkOf(bar) + "): " + ex.Message);
                    }
                }
                // This fallback runs only when setting the layout threw. With a pitch at or below
                // MIN_L no layout is tried, and only the first bar of the set is placed.
                if (!ok)
                {
                    for (int k = 1; k < count; k++)
                    {
                        Rebar lk = CreateLacer(origin0 + new XYZ(0, 0, k * spacingFt), longDir, legFt, doCrank);
                        if (lk != null) { Tag(lk, bar); placed.Add(lk.Id); }
                    }
                }
            }

            // Row count: the bar count, limited to the rows that fit the pitch grid in the wall
            // height, then banded to the bar's stamped [WallVBottom, WallVTop] window.
            int rowCount = barCount;
            const double EPS = 1e-6;
            if (spacingFt > MIN_L)
            {
                // Worked example: with 3.0 ft between Min.Z and Max.Z, a cover of 0.13 ft and a
                // pitch of 0.65 ft, floor((3.0 − 0.26) / 0.65) = 4, so 5 rows fit. The bar count
                // can only lower that.
                int pitched = (int)Math.Floor((ctx.Max.Z - cv - lacerZ) / spacingFt);
                rowCount = Math.Max(1, Math.Min(barCount, pitched + 1));
            }
            double strV0 = bar.WallVBottomMm.HasValue ? bar.WallVBottomMm.Value * MM2FT : double.NegativeInfinity;
            double strV1 = bar.WallVTopMm.HasValue ? bar.WallVTopMm.Value * MM2FT : double.PositiveInfinity;
            int si = 0, sEndIdx = rowCount - 1;
            if (spacingFt > MIN_L)
            {
                if (!double.IsNegativeInfinity(strV0))
                    si = Math.Max(0, (int)Math.Ceiling((strV0 - lacerZ) / spacingFt - EPS));
                if (!double.IsPositiveInfinity(strV1))
                    sEndIdx = Math.Min(rowCount - 1, (int)Math.Floor((strV1 - lacerZ) / spacingFt + EPS));
            }
            // An empty band places nothing and returns an empty list.
            if (sEndIdx < si)
            {
                Logger.Info("PlaceWallWebLacer: " + MarkOf(bar) + " no rows in band "
                    + string.Format("[{0}..{1}] — skipped",
                        bar.WallVBottomMm, bar.WallVTopMm));
                return placed;
            }
            int stripCount = sEndIdx - si + 1;
            double originV0 = lacerZ + si * spacingFt;
            // Row points are built from p0Axis, so the row height is carried as an offset from
            // p0Axis.Z to land at model Z originV0.
            double originFt = originV0 - p0Axis.Z;
            if (bar.WallUStartMm.HasValue && bar.WallUEndMm.HasValue)
            {
                double spanU0 = bar.WallUStartMm.Value * MM2FT;
                double spanU1 = bar.WallUEndMm.Value * MM2FT;
                double spanLen = spanU1 - spanU0;
                // A span end within one hanger (plus 0.001 ft) of a wall end counts as reaching it
                // and earns the crank there.
                bool flatU0 = spanU0 <= hangerFt + 0.001;
                bool flatU1 = spanU1 >= axisLen - hangerFt - 0.001;
                // Each band needs both of its v values. A band with only one of them is ignored.
                bool sOk = bar.WallSoffitV0Mm.HasValue && bar.WallSoffitV1Mm.HasValue;
                bool kOk = bar.WallTopV0Mm.HasValue && bar.WallTopV1Mm.HasValue;

                if (!sOk && !kOk)
                {
                    // Un-raked run: one lacer set over the clipped span. A span that reaches only
                    // the far wall end runs backwards from there and is cranked at that end.
                    bool fromEnd = flatU1 && !flatU0;
                    XYZ oSet = p0Axis + axisDir * (fromEnd ? spanU1 : spanU0) + thickDir * onAxisT + new XYZ(0, 0, originFt);
                    XYZ dSet = fromEnd ? -axisDir : axisDir;
                    // A span that reaches both wall ends runs from the start and is cranked only
                    // there. A span reaching neither stays straight.
                    bool cSet = fromEnd || flatU0;
                    PlaceLacerSet(oSet, dSet, spanLen, cSet, stripCount);
                    Logger.Info(string.Format("PlaceWallWebLacer: {0} CLIP u[{1}..{2}] ", MarkOf(bar), bar.WallUStartMm, bar.WallUEndMm)
                        + string.Format("crank={0} rows={1}", cSet ? (fromEnd ? "end" : "start") : "none", stripCount));
                }
                else
                {
                    // Raked run: every row is clipped to the soffit/top bands on its own and
                    // dropped when nothing of the span is left.
                    double sv0 = sOk ? bar.WallSoffitV0Mm.Value : 0, sv1 = sOk ? bar.WallSoffitV1Mm.Value : 0;
                    double su0 = bar.WallSoffitU0Mm.HasValue ? bar.WallSoffitU0Mm.Value * MM2FT : 0;
                    double su1 = bar.WallSoffitU1Mm.HasValue ? bar.WallSoffitU1Mm.Value * MM2FT : axisLen;
                    double kv0 = kOk ? bar.WallTopV0Mm.Value : 0, kv1 = kOk ? bar.WallTopV1Mm.Value : 0;
                    int nKept = 0, nCut = 0;
                    for (int row = si; row <= sEndIdx; row++)
                    {
                        double rowZ = lacerZ + row * spacingFt;
                        double F = rowZ - p0Axis.Z;
                        double u0 = spanU0, u1 = spanU1;
                        bool keep = true;
                        if (sOk)
                        {
                            // The soffit test uses the row height less one cover, so a kept row
                            // clears the soffit by the cover. A level soffit drops the whole row
                            // when it lies above that height. A sloped soffit keeps the whole row
                            // above its higher end and drops it below its lower end.
                            double v = (rowZ - cv) / MM2FT;
                            if (Math.Abs(sv1 - sv0) < 1e-6) { if (sv0 > v + 1e-6) keep = false; }
                            else
                            {
                                double lo0 = Math.Min(sv0, sv1), hi0 = Math.Max(sv0, sv1);
                                if (v < lo0 - 1e-6) keep = false;
                                else if (v < hi0 - 1e-6)
                                {
                                    double dden = su1 - su0;
                                    // Worked example: a soffit from v 500 mm at u 0 ft to v 1500
                                    // mm at u 10 ft gives a row at v 1000 mm a crossing at 0 +
                                    // (1000 − 500) / (1500 − 500) × 10 = 5 ft. Band heights stay
                                    // in mm here while u stays in feet.
                                    double cu = Math.Abs(dden) < 1e-9 ? su0 : su0 + (v - sv0) / (sv1 - sv0) * dden;
                                    if (cu < su0) cu = su0; if (cu > su1) cu = su1;
                                    // A soffit rising along u leaves the row above it only before
                                    // the crossing, so the far end is trimmed. A falling soffit
                                    // trims the near end.
                                    if (sv1 > sv0) u1 = Math.Min(u1, cu); else u0 = Math.Max(u0, cu);
                                }
                            }
                        }
                        if (keep && kOk)
                        {
                            // The top band mirrors the soffit test with the row height plus one
                            // cover. A rising top trims the start of the row and a falling top
                            // trims the end.
                            double v = (rowZ + cv) / MM2FT;
                            if (Math.Abs(kv1 - kv0) < 1e-6) { if (kv0 < v - 1e-6) keep = false; }
                            else
                            {
                                double pu0 = bar.WallTopU0Mm.HasValue ? bar.WallTopU0Mm.Value * MM2FT : 0;
                                double pu1 = bar.WallTopU1Mm.HasValue ? bar.WallTopU1Mm.Value * MM2FT : axisLen;
                                double lo0 = Math.Min(kv0, kv1), hi0 = Math.Max(kv0, kv1);
                                if (v > hi0 + 1e-6) keep = false;
                                else if (v > lo0 + 1e-6)
                                {
                                    double dden = pu1 - pu0;
                                    double cu = Math.Abs(dden) < 1e-9 ? pu0 : pu0 + (v - kv0) / (kv1 - kv0) * dden;
                                    if (cu < pu0) cu = pu0; if (cu > pu1) cu = pu1;
                                    if (kv1 > kv0) u0 = Math.Max(u0, cu); else u1 = Math.Min(u1, cu);
                                }
                            }
                        }
                        // A row whose remaining span is no longer than MIN_L is dropped.
                        if (keep && u1 <= u0 + MIN_L) keep = false;
                        if (!keep) { nCut++; continue; }
                        // A clipped row is cranked only where its end is still the span end and
                        // that span end reaches the wall end. The start crank wins, so a row
                        // reaching both ends cranks at the start only.
                        bool crank0 = u0 <= spanU0 + 0.001 && flatU0;
                        bool fromEnd = u1 >= spanU1 - 0.001 && flatU1 && !crank0;
                        XYZ lSta = p0Axis + axisDir * (fromEnd ? u1 : u0) + thickDir * onAxisT + new XYZ(0, 0, F);
                        Rebar lk = CreateLacer(lSta, fromEnd ? -axisDir : axisDir, u1 - u0, fromEnd || crank0);
                        if (lk != null) { Tag(lk, bar); placed.Add(lk.Id); nKept++; }
                    }
                    Logger.Info(string.Format("PlaceWallWebLacer: {0} CLIP u[{1}..{2}] ", MarkOf(bar), bar.WallUStartMm, bar.WallUEndMm)
                        + string.Format("raked — {0} kept, {1} cut/dropped (rows={2}).", nKept, nCut, stripCount));
                }
            }
            else
            {
                // No `u` extent on the bar: lacers run from both hanger window ends; with
                // soffit/top bands every row is clipped on its own.
                bool sOk = bar.WallSoffitV0Mm.HasValue && bar.WallSoffitV1Mm.HasValue;
                bool kOk = bar.WallTopV0Mm.HasValue && bar.WallTopV1Mm.HasValue;
                if (!sOk && !kOk)
                {
                    // No bands: the end lacers run from the hanger window root/tip
                    // with the standard 37-crank.
                    XYZ lacerStart = p0Axis + axisDir * hangerFt + thickDir * onAxisT + new XYZ(0, 0, originFt);
                    XYZ lacerEnd = p0Axis + axisDir * (axisLen - hangerFt) + thickDir * onAxisT + new XYZ(0, 0, originFt);
                    PlaceLacerSet(lacerStart, axisDir, defineFt, true, stripCount);
                    PlaceLacerSet(lacerEnd, -axisDir, defineFt, true, stripCount);
                }
                else
                {
                    double sv0 = sOk ? bar.WallSoffitV0Mm.Value : 0, sv1 = sOk ? bar.WallSoffitV1Mm.Value : 0;
                    double kv0 = kOk ? bar.WallTopV0Mm.Value : 0, kv1 = kOk ? bar.WallTopV1Mm.Value : 0;
                    int nOut = 0, nPark = 0;
                    for (int k = 0; k < stripCount; k++)
                    {
                        // Row z on the pitch grid (model Z); F is its offset from the axis origin.
                        double ftOut = lacerZ + (si + k) * spacingFt;
                        double F = ftOut - p0Axis.Z;
                        double u0 = hangerFt, u1 = axisLen - hangerFt;
                        bool keep = true;
                        if (sOk)
                        {
                            double v = (ftOut - cv) / MM2FT;
                            if (Math.Abs(sv1 - sv0) < 1e-6) { if (sv0 > v + 1e-6) keep = false; }
                            else
                            {
                                double pu0 = bar.WallSoffitU0Mm.HasValue ? bar.WallSoffitU0Mm.Value * MM2FT : 0;
                                double pu1 = bar.WallSoffitU1Mm.HasValue ? bar.WallSoffitU1Mm.Value * MM2FT : axisLen;
                                double lo0 = Math.Min(sv0, sv1), hi0 = Math.Max(sv0, sv1);
                                if (v < lo0 - 1e-6) keep = false;
                                else if (v < hi0 - 1e-6)
                                {
                                    double dden = pu1 - pu0;
                                    double cu = Math.Abs(dden) < 1e-9 ? pu0 : pu0 + (v - sv0) / (sv1 - sv0) * dden;
                                    if (cu < pu0) cu = pu0; if (cu > pu1) cu = pu1;
                                    if (sv1 > sv0) u1 = Math.Min(u1, cu); else u0 = Math.Max(u0, cu);
                                }
                            }
                        }
                        if (keep && kOk)
                        {
                            double v = (ftOut + cv) / MM2FT;
                            if (Math.Abs(kv1 - kv0) < 1e-6) { if (kv0 < v - 1e-6) keep = false; }
                            else
                            {
                                double pu0 = bar.WallTopU0Mm.HasValue ? bar.WallTopU0Mm.Value * MM2FT : 0;
                                double pu1 = bar.WallTopU1Mm.HasValue ? bar.WallTopU1Mm.Value * MM2FT : axisLen;
                                double lo0 = Math.Min(kv0, kv1), hi0 = Math.Max(kv0, kv1);
                                if (v > hi0 + 1e-6) keep = false;
                                else if (v > lo0 + 1e-6)
                                {
                                    double dden = pu1 - pu0;
                                    double cu = Math.Abs(dden) < 1e-9 ? pu0 : pu0 + (v - kv0) / (kv1 - kv0) * dden;
                                    if (cu < pu0) cu = pu0; if (cu > pu1) cu = pu1;
                                    if (kv1 > kv0) u0 = Math.Max(u0, cu); else u1 = Math.Min(u1, cu);
                                }
                            }
                        }
                        if (keep && u1 <= u0 + MIN_L) keep = false;
                        if (!keep) { nOut++; continue; }
                        bool oFlat0 = u0 <= hangerFt + 0.001;
                        bool oFlat1 = u1 >= axisLen - hangerFt - 0.001;
                        // An unclipped row gets two lacers of defineFt from the hanger ends, not
                        // one bar over the whole axis.
                        if (oFlat0 && oFlat1)
                        {
                            // Unclipped row: both end lacers with the standard 37-crank.
                            XYZ lS = p0Axis + axisDir * hangerFt + thickDir * onAxisT + new XYZ(0, 0, F);
                            XYZ lE = p0Axis + axisDir * (axisLen - hangerFt) + thickDir * onAxisT + new XYZ(0, 0, F);
                            Rebar lk1 = CreateLacer(lS, axisDir, defineFt, true); if (lk1 != null) { Tag(lk1, bar); placed.Add(lk1.Id); }
                            Rebar lk2 = CreateLacer(lE, -axisDir, defineFt, true); if (lk2 != null) { Tag(lk2, bar); placed.Add(lk2.Id); }
                            nPark++;
                        }
                        else
                        {
                            // Clipped row: one lacer over the remaining span, cranked at the end
                            // that still reaches the hanger window; a row clipped at both ends stays straight.
                            bool pk0 = u0 <= hangerFt + 0.001, pk1 = u1 >= axisLen - hangerFt - 0.001;
                            XYZ lSta; XYZ ldir; bool doCrank;
                            // A row that reaches neither hanger end, or both after clipping, runs
                            // straight from u0 with no crank.
                            if (pk0 && !pk1) { lSta = p0Axis + axisDir * u0 + thickDir * onAxisT + new XYZ(0, 0, F); ldir = axisDir; doCrank = pk0; }
                            else if (pk1 && !pk0) { lSta = p0Axis + axisDir * u1 + thickDir * onAxisT + new XYZ(0, 0, F); ldir = -axisDir; doCrank = pk1; }
                            else { lSta = p0Axis + axisDir * u0 + thickDir * onAxisT + new XYZ(0, 0, F); ldir = axisDir; doCrank = pk0; }
                            // nOut counts both the dropped rows and the clipped lacers placed.
                            Rebar lk = CreateLacer(lSta, ldir, u1 - u0, doCrank); if (lk != null) { Tag(lk, bar); placed.Add(lk.Id); nOut++; }
                        }
                    }
                    Logger.Info(string.Format(
                        "PlaceWallWebLacer: {0} raked-soffit clip — {1} full row(s), {2} clipped/dropped.",
                        MarkOf(bar), nPark, nOut));
                }
            }
            Logger.Info(string.Format(
                "PlaceWallWebLacer: {0} placed {1} elements (",
                MarkOf(bar), placed.Count)
                + string.Format("{0} rows, face={1})", stripCount, (isFace1 ? "F1" : "F2")));
            return placed;
        }
    }
}
