using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RenvaRix.Core.Models;
using RenvaRix.Revit.Selection;

namespace RenvaRix.Revit.Creation;

public partial class RebarCreator
{
    // BE starter bars for wall hosts: two sets, one per wall face, each made from shape 37 (or a
    // foot + up-leg fallback) and laid out along the wall axis from the chosen wall end. Bars are
    // hosted on the foundation found below the wall, or on the wall itself when there is none.
    private IReadOnlyList<ElementId> PlaceWallBeStarter(Core.Models.RebarDefinition bar,
        RebarBarType bType, Wall wallHost, Ctx ctx, Dictionary<string, RebarShape> shapes, double cv,
        XYZ axisDir, XYZ thickDir, double axisLen, double thickness, XYZ p0Axis, bool isLeftEnd)
    {
        // At least 4 bars in total. An odd count loses one to the integer split, so Count 5 gives
        // two sets of 2.
        int cnt = Math.Max(4, bar.Count);
        // Count 6 gives 3 bars per face; any Count below 4 gives 2 per face. This is never below
        // 2, so spacing below always divides by at least 1.
        int nSets = Math.Max(2, cnt / 2);                                    // bars per set
        double footMm = bar.A > 0 ? bar.A : 400.0;                           // foot (anchorage into foundation)
        double upMm = bar.B > 0 ? bar.B : 725.0;                            // up leg height (in wall)
        double footFt = footMm * MM2FT, upFt = upMm * MM2FT;
        // Default is 30% of the wall length, but not less than the larger of 2× thickness and 1.97
        // ft. Example: 20 ft wall, 0.66 ft thick: max(1.32, 1.97) = 1.97 and min(6.0, 1.97) = 1.97
        // ft.
        double bottomLenFt = bar.WallBeLengthMm > 0 ? bar.WallBeLengthMm * MM2FT : Math.Min(axisLen * 0.3, Math.Max(2 * thickness, 1.97));
        // The diameter is truncated to an integer first. 16 mm gives 10 mm, 12 mm gives 7.5 mm.
        double linkDiaMm = bar.LinkDiaMm > 0 ? bar.LinkDiaMm : Math.Min((int)bar.Diameter * 0.625, 10.0);
        double sideMm = linkDiaMm + 5.0;
        double sideFt = sideMm * MM2FT;
        // The 0.1 ft floor keeps the set length and spacing positive when the covers use up the
        // whole length.
        double bottomFt = Math.Max(0.1, bottomLenFt - 2 * (cv + sideFt));   // set length along the wall, less end covers
        double spacingFt = nSets > 1 ? bottomFt / (nSets - 1) : 0;           // bar spacing along the wall
        double startOff = cv + sideFt;                                       // first bar at cover + link from the wall end
        // At the right end the set is placed so that its last bar sits startOff in from the far
        // wall end.
        double unionLeftAlong = isLeftEnd ? startOff : axisLen - startOff - bottomFt;

        // When shape 37 is missing, each bar is built from the two-segment fallback below.
        shapes.TryGetValue("37", out var sh37);

        // Host the BE rebar on the foundation below the wall. Falls back to the wall host when no
        // foundation sits below. The per-segment soffit and the foot drop are read from the same element.
        Element? fdnHost = FindFoundationBelowWall(wallHost);
        Element baseHost = fdnHost ?? (Element)wallHost;
        double baseZ, segSoffitZft, dropFt;
        {
            // Absolute reference level. The bar's V bottom is used when given, else the wall
            // bottom.
            double refAbsFt = bar.WallVBottomMm.HasValue ? bar.WallVBottomMm.Value * MM2FT : ctx.Min.Z;
            segSoffitZft = SteppedStarterSegmentSoffitFt(fdnHost, bar);
            dropFt = WallStarterFootDropFt(fdnHost, refAbsFt, bar.WallVBottomMm.HasValue, segSoffitZft);
            baseZ = refAbsFt - dropFt;
        }

        // The up leg grows by the drop, so its top stays upMm above the reference level.
        upFt += dropFt;

        // Clamp the foot so it stays inside the foundation below the wall.
        double seriesBottomFt = Math.Max(cv, 40.0 * MM2FT);
        // Same plane as the bars: half thickness less cover less link offset, measured from the
        // wall centre.
        double footPlaneY = thickness / 2.0 - cv - sideFt;
        XYZ wallCenterOnAxis = p0Axis + axisDir * (unionLeftAlong + 0.5 * bottomFt);
        // The smaller of the two faces' limits is taken, so both feet get the same length. An
        // infinite limit is logged as -1.
        double maxFootFt = Math.Min(MaxStarterFootFt(fdnHost, wallCenterOnAxis, thickDir, footPlaneY, seriesBottomFt),
                                    MaxStarterFootFt(fdnHost, wallCenterOnAxis, thickDir, -footPlaneY, seriesBottomFt));   // feet on both faces
        Logger.Info($"PlaceWallBeStarter: {MarkOf(bar)} foot-clamp check — foot={footMm:F0}mm, " +
            $"maxFoot={(double.IsInfinity(maxFootFt) ? -1 : maxFootFt / MM2FT):F0}mm, " +
            $"fdn={(fdnHost != null ? "found" : "NONE")}.");
        // The 1e-6 tolerance avoids clamping when the foot already equals the limit.
        if (footFt > maxFootFt + 1e-6)
        {
            // A negative limit becomes a zero-length foot.
            double clampedMm = Math.Max(0.0, maxFootFt) / MM2FT;
            Logger.Info($"PlaceWallBeStarter: {MarkOf(bar)} foot clamped {footMm:F0}→{clampedMm:F0}mm.");
            // Warn only: the bar is still placed with the short foot.
            if (clampedMm < 75.0)
                Logger.Warn($"PlaceWallBeStarter: {MarkOf(bar)} clamped foot {clampedMm:F0}mm < 75mm — " +
                    $"strip footing too narrow for full BE starter foot anchorage.");
            footFt = Math.Max(0.0, maxFootFt);
            footMm = clampedMm;
            // The clamp is written back to the definition, so later reads of A and of the cutting
            // length see it.
            bar.A = clampedMm;
            // Rounded up to 25 mm, without the foot drop. Example: 312 + 725 = 1037 gives 1050.
            bar.CuttingLength = Math.Ceiling((clampedMm + (bar.B > 0 ? bar.B : upMm)) / 25.0) * 25.0;
        }

        var beIds = new List<ElementId>();
        // Face 0 lies on the negative thickDir side, face 1 on the positive side.
        for (int face = 0; face < 2; face++)
        {
            bool inPlane = face == 0;
            double offT = thickness / 2.0 - cv;                              // cover offset from the wall centre plane
            double signedOff = inPlane ? -(offT - sideFt) : (offT - sideFt); // one face per pass
            XYZ outwardDir = Math.Sign(signedOff) * thickDir;                // foot direction, toward the wall face

            // Local creator for placement
            Rebar? CreateBeStarter(double alongFt, double signedOff, XYZ outwardDir)
            {
                XYZ endPt = p0Axis + axisDir * alongFt + thickDir * signedOff;
                XYZ bottomPt = new(endPt.X, endPt.Y, baseZ);                 // at the foot base level
                Rebar? result = null;
                if (sh37 != null)
                    try
                    {
                        // The X axis of the shape is vertical and Y points outward. ScaleToBox
                        // then sizes the up leg to upFt and the foot to footFt.
                        result = Rebar.CreateFromRebarShape(_doc, sh37, bType, baseHost, bottomPt, XYZ.BasisZ, outwardDir);
                        result?.GetShapeDrivenAccessor().ScaleToBox(bottomPt, XYZ.BasisZ * upFt, outwardDir * footFt);
                    }
                    catch (Exception ex) { Logger.Warn($"PlaceWallBeStarter SC-37 ({MarkOf(bar)}): {ex.Message}"); if (result != null) { try { _doc.Delete(result.Id); } catch { } } result = null; }
                if (result == null)
                {
                    // Fallback curves run from the foot tip to the corner and then up. They lie in
                    // the vertical plane across the wall, hence the axisDir normal.
                    XYZ farPt = bottomPt + outwardDir * footFt;              // fallback: foot, then up leg
                    XYZ upPt = bottomPt + XYZ.BasisZ * upFt;
                    result = MakeBar(baseHost, bType, null,
                        new List<Curve> { Line.CreateBound(farPt, bottomPt), Line.CreateBound(bottomPt, upPt) },
                        axisDir);
                }
                return result;
            }

            // First bar on this face at the set's start position
            Rebar? tie = CreateBeStarter(unionLeftAlong, signedOff, outwardDir);

            if (tie != null)
            {
                Tag(tie, bar);
                beIds.Add(tie.Id);
                
                // With spacing at or below MIN_L only the first bar per face is placed.
                if (nSets > 1 && spacingFt > MIN_L)
                {
                    bool layoutOk = true;
                    try
                    {
                        RebarShapeDrivenAccessor acc = tie.GetShapeDrivenAccessor();
                        // Bars go on the normal side, so this makes the set run along +axisDir
                        // from unionLeftAlong.
                        bool sameDir = acc.Normal.DotProduct(axisDir) >= 0;
                        acc.SetLayoutAsNumberWithSpacing(nSets, spacingFt, sameDir, true, true);
                    }
                    catch (Exception ex)
                    {
                        layoutOk = false;
                        Logger.Warn($"PlaceWallBeStarter set layout failed ({MarkOf(bar)}): {ex.Message}");
                    }
                    if (!layoutOk)
                    {
                        // The first bar already exists, so separate bars start at j = 1.
                        for (int j = 1; j < nSets; j++)
                        {
                            double pos = unionLeftAlong + j * spacingFt;
                            var extra = CreateBeStarter(pos, signedOff, outwardDir);
                            if (extra != null) { Tag(extra, bar); beIds.Add(extra.Id); }
                        }
                    }
                }
            }
        }
        Logger.Info($"PlaceWallBeStarter: {MarkOf(bar)} placed {beIds.Count} as sets " +
            $"({(isLeftEnd ? "LEFT" : "RIGHT")} end, foot outward)");
        return beIds;
    }

    // How far the starter base drops below the reference level into the foundation below.
    // 200 mm when there is no foundation or it cannot be read. With a per-segment soffit the pad top is
    // that soffit; otherwise it comes from the cap depth (or bounding box height, capped at 1500 mm).
    // A found step top below the reference wins, capped at 1500 mm; else the depth less both covers.
    private double WallStarterFootDropFt(Element fdnHost, double baseRefZftAbs, bool perSegment, double segSoffitZftAbs = double.NaN)
    {
        // With no foundation the drop is a fixed 200 mm. Any exception below also gives 200 mm.
        if (fdnHost == null) return 200 * MM2FT;
        BoundingBoxXYZ? bb;
        try
        {
            bb = fdnHost.get_BoundingBox(null);
            if (bb == null) return 200 * MM2FT;
            double cover = 50 * MM2FT;
            // The bottom cover defaults to 50 mm when the helper throws or returns a value of zero
            // or less.
            try { double covFt = HostMetricsHelper.BottomCoverFt(fdnHost); if (covFt > 0) cover = covFt; } catch { }
            double padTopAt, padDepthMm;
            // Prefer the per-segment soffit as the pad top; otherwise use the cap depth.
            if (!double.IsNaN(segSoffitZftAbs))
            {
                padTopAt = segSoffitZftAbs;
                // Depth is measured from the reference level down to the segment soffit.
                padDepthMm = (baseRefZftAbs - segSoffitZftAbs) / MM2FT;
            }
            else
            {
                double dp = RenvaRix.Revit.Selection.ElementGeometryExtractor.ResolveCapDepthMm(fdnHost, out string _);
                // With no readable cap depth, the bounding-box height is used. Either value is
                // capped at 1500 mm.
                if (dp <= 0)
                    dp = (bb.Max.Z - bb.Min.Z) / MM2FT;
                if (dp > 1500)
                    dp = 1500;
                padDepthMm = dp;
                padTopAt = baseRefZftAbs - dp * MM2FT;
            }
            double stepTopZ = TryFoundationB2TopZ(fdnHost, padTopAt, cover, out bool found);
            // A step top is used only when it lies below the reference level.
            if (found && (baseRefZftAbs - stepTopZ) > 0)
                return Math.Min((baseRefZftAbs - stepTopZ), 1500 * MM2FT);
            // Fallback: depth less the bottom cover and a further 64 mm.
            double abc = 64 * MM2FT;
            // Example: 600 mm depth, 50 mm cover: 600 − 50 − 64 = 486 mm. Never negative.
            return Math.Max(0.0, padDepthMm * MM2FT - cover - abc);
        }
        catch { return 200 * MM2FT; }
    }

    // Soffit level (ft) of the foundation strip step under the middle of the bar's wall
    // U-range. NaN when there is no foundation, no U-range, fewer than two steps, or the steps are all
    // at the same level. When no step contains the U, the step whose centre is nearest is used.
    private double SteppedStarterSegmentSoffitFt(Element fdnHost, Core.Models.RebarDefinition bar)
    {
        try
        {
            if (fdnHost == null || bar == null) return double.NaN;
            if (!bar.WallUStartMm.HasValue || !bar.WallUEndMm.HasValue) return double.NaN;
            var profile = RenvaRix.Revit.Selection.ElementGeometryExtractor.GetStripSoffitProfile(fdnHost);
            if (profile == null || profile.Count < 2) return double.NaN;
            double vMin = profile.Min(p => p.BaseVMm), vMax = profile.Max(p => p.BaseVMm);
            // A profile whose levels spread less than 1 mm counts as flat. NaN sends the caller to
            // the cap depth.
            if (vMax - vMin < 1.0) return double.NaN;
            double uMid = 0.5 * (bar.WallUStartMm.Value + bar.WallUEndMm.Value);
            foreach (var s in profile)
            {
                // 1 mm tolerance at band edges. At a shared edge the first band in profile order
                // wins.
                if (uMid >= s.UStartMm - 1.0 && uMid <= s.UEndMm + 1.0)
                    return (s.IsSloped ? s.VAtU(uMid) : s.BaseVMm) * MM2FT;
            }
            // No profile band contains the U — choose nearest by U-mid.
            var nearest = profile.OrderBy(p => Math.Abs(uMid - 0.5 * (p.UStartMm + p.UEndMm))).First();
            return (nearest.IsSloped ? nearest.VAtU(uMid) : nearest.BaseVMm) * MM2FT;
        }
        catch { return double.NaN; }
    }

    // The structural foundation whose plan box overlaps the wall and whose bottom sits at or
    // below the wall base, preferring the one covering the most wall length (ties go to the higher top).
    // Null when none qualifies — caller falls back to the wall host.
    private Element? FindFoundationBelowWall(Wall wallHost)
    {
        bool dbg = RenvaRix.Core.DevMode.IsEnabled;
        try
        {
            // Only walls located by a straight line are handled. Others get no foundation.
            if (wallHost.Location is not LocationCurve lc || lc.Curve is not Line line) return null;
            var hostBB = wallHost.get_BoundingBox(null);
            if (hostBB == null) return null;
            var fdns = new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_StructuralFoundation).WhereElementIsNotElementType();
            Element? best = null;
            double bestZ = double.NegativeInfinity;
            double bestOverlap = -1;
            double wallBaseZ = hostBB.Min.Z;
            XYZ wallStart = line.GetEndPoint(0), wallEnd = line.GetEndPoint(1);
            XYZ axis = wallEnd - wallStart;
            // WU captures the variable axis. After axis is normalised below, WU returns distances
            // along the wall in feet, comparable with wallLen.
            Func<XYZ, double> WU = p => (p - wallStart).DotProduct(axis);
            double wallLen = axis.GetLength();
            if (wallLen < 1e-6) return null;
            axis = axis.Normalize();
            double wallUMin = 0, wallUMax = wallLen;
            foreach (var fdn in fdns)
            {
                var bb = fdn.get_BoundingBox(null);
                if (bb == null) continue;
                // Plan boxes are compared with a 0.05 ft tolerance on every side.
                bool planeOverlap = !(bb.Max.X < hostBB.Min.X - 0.05 || bb.Min.X > hostBB.Max.X + 0.05 ||
                                      bb.Max.Y < hostBB.Min.Y - 0.05 || bb.Min.Y > hostBB.Max.Y + 0.05);
                // The foundation bottom must be no more than 0.05 ft above the wall base.
                bool atOrBelowWall = bb.Min.Z <= wallBaseZ + 0.05;
                // Wall length covered: the foundation box corners projected on the wall axis, clipped to the wall.
                var uvs = new[]
                {
                    WU(new XYZ(bb.Min.X, bb.Min.Y, 0)), WU(new XYZ(bb.Max.X, bb.Min.Y, 0)),
                    WU(new XYZ(bb.Min.X, bb.Max.Y, 0)), WU(new XYZ(bb.Max.X, bb.Max.Y, 0))
                };
                double uLo = Math.Min(Math.Min(uvs[0], uvs[1]), Math.Min(uvs[2], uvs[3]));
                double uHi = Math.Max(Math.Max(uvs[0], uvs[1]), Math.Max(uvs[2], uvs[3]));
                double overlap = Math.Max(0, Math.Min(uHi, wallUMax) - Math.Max(uLo, wallUMin));
                if (dbg)
                    Logger.Info($"  WallFdn candidate id={fdn.Id} maxZ={bb.Max.Z*304.8:F0} minZ={bb.Min.Z*304.8:F0} " +
                        $"wallBase={wallBaseZ*304.8:F0} plan={planeOverlap} atOrBelow={atOrBelowWall} " +
                        $"cover={overlap*304.8:F0}mm of {wallLen*304.8:F0}mm");
                if (!planeOverlap || !atOrBelowWall) continue;
                // Most wall length covered wins; ties break by the higher top (maxZ).
                if (overlap > bestOverlap + 1e-9 || (Math.Abs(overlap - bestOverlap) <= 1e-9 && bb.Max.Z > bestZ))
                { bestOverlap = overlap; bestZ = bb.Max.Z; best = fdn; }
            }
            if (best != null && dbg)
            {
                Logger.Info($"  WallFdn chosen id={best.Id} cover={bestOverlap*304.8:F0}mm");
                try
                {
                    var prof = RenvaRix.Revit.Selection.ElementGeometryExtractor.GetStripSoffitProfile(best);
                    string s = string.Join(",", prof.ConvertAll(s2 => s2.IsSloped
                        ? $"u[{s2.UStartMm:F0}-{s2.UEndMm:F0}]V{s2.V0Mm:F0}->{s2.V1Mm:F0}"
                        : $"u[{s2.UStartMm:F0}-{s2.UEndMm:F0}]V{s2.BaseVMm:F0}"));
                    Logger.Info($"  WallFdn chosen strip soffit-profile: {prof.Count} step(s) → [{s}]mm");
                }
                catch (Exception sx)
                {
                    Logger.Info($"  WallFdn soffit-profile read threw: {sx.Message}");
                }
            }
            else if (dbg) Logger.Info("  WallFdn: no foundation selected below wall.");
            return best;
        }
        catch { return null; }
    }

    private static string MarkOf(Core.Models.RebarDefinition? bar) => bar?.BarMark ?? "?";

    // Finds the structural column below the host whose top is nearest the base level, then reads
    // its main bars (tie and helix shapes skipped). Each bar adds its plan point nearest 500 mm below the base
    // to shaftPts; bars reaching above base + 50 mm also add the plan point of their end nearest the base to
    // the returned list.
    private List<XYZ> ReadMainBarPlanBelow(Element host, Ctx ctx, List<XYZ> shaftPts)
    {
        var footings = new List<XYZ>();
        try
        {
            BoundingBoxXYZ? hbb = host.get_BoundingBox(null);
            if (hbb == null) return footings;
            double z0 = ctx.Min.Z;
            Element? bestFix = null;
            double dBest = double.MaxValue;
            foreach (Element f in new FilteredElementCollector(_doc).OfCategoryId(new ElementId(BuiltInCategory.OST_StructuralColumns)).WhereElementIsNotElementType())
            {
                if (f.Id == host.Id) continue;
                BoundingBoxXYZ? fbb = f.get_BoundingBox(null);
                if (fbb == null) continue;
                // Only columns whose plan box touches the host's box, within 1e-3 ft, are
                // considered.
                if (fbb.Max.X < hbb.Min.X - 1e-3 || fbb.Min.X > hbb.Max.X + 1e-3 ||
                    fbb.Max.Y < hbb.Min.Y - 1e-3 || fbb.Min.Y > hbb.Max.Y + 1e-3) continue;
                double dz = Math.Abs(fbb.Max.Z - z0);
                // Only a top within 1.5 ft of the base level counts. A strict comparison keeps the
                // first column found on ties.
                if (dz > 1.5 || dz >= dBest) continue;
                dBest = dz; bestFix = f;
            }
            if (bestFix == null) return footings;
            BoundingBoxXYZ? fixbb = bestFix.get_BoundingBox(null);
            var barCol = new FilteredElementCollector(_doc).OfCategoryId(new ElementId(BuiltInCategory.OST_Rebar)).WhereElementIsNotElementType();
            // The bounding-box filter narrows the search. Host ownership is checked per bar below.
            if (fixbb != null) barCol = barCol.WherePasses(new BoundingBoxIntersectsFilter(new Outline(fixbb.Min, fixbb.Max)));
            var hostPileShapes = new HashSet<string> { "60", "52", "99-60", "65", "67", "85", "86", "55", "72" };
            foreach (Element e in barCol)
            {
                if (e is not Rebar r) continue;
                ElementId hid;
                try { hid = r.GetHostId(); } catch { continue; }
                if (hid != bestFix.Id) continue;
                string sName = string.Empty;
                try { sName = (_doc.GetElement(r.GetShapeId())?.Name ?? string.Empty).Trim(); } catch { }
                if (hostPileShapes.Contains(sName)) continue;
                try
                {
                    var cs = r.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, 0);
                    if (cs == null || cs.Count == 0) continue;
                    double topZ = double.MinValue;
                    foreach (var c2 in cs) { double a1 = Math.Max(c2.GetEndPoint(0).Z, c2.GetEndPoint(1).Z); if (a1 > topZ) topZ = a1; }
                    // A bar whose highest point stays below base + 50 mm adds no point to the
                    // returned list.
                    bool isBottomBar = topZ < z0 + 50.0 * MM2FT;
                    XYZ? chosen = null; double zDist = double.MaxValue;
                    XYZ? end = null; double endDist = double.MaxValue;
                    foreach (Curve c2 in cs)
                    {
                        foreach (XYZ ep in new[] { c2.GetEndPoint(0), c2.GetEndPoint(1) })
                        {
                            double dz = Math.Abs(ep.Z - z0);
                            if (dz < endDist) { endDist = dz; end = ep; }
                        }
                        try
                        {
                            double z1AtThisCurve = z0 - 500.0 * MM2FT;
                            // Each curve is sampled at 21 normalised parameters, step 0.05.
                            for (double u = 0.0; u <= 1.0001; u += 0.05)
                            {
                                XYZ pt = c2.Evaluate(u, true);
                                double dz = Math.Abs(pt.Z - z1AtThisCurve);
                                if (dz < zDist) { zDist = dz; chosen = pt; }
                            }
                        }
                        catch { }
                    }
                    // When no sample comes within 1 ft of the target level, the end nearest the
                    // base is used instead.
                    if (chosen == null || zDist > 1.0) chosen = end;
                    if (chosen == null) continue;
                    // Plan points are flattened to Z = 0.
                    shaftPts.Add(new XYZ(chosen.X, chosen.Y, 0));
                    if (!isBottomBar) footings.Add(new XYZ(end.X, end.Y, 0));
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"ReadMainBarPlanBelow({host?.Id}): {ex.GetType().Name}: {ex.Message}");
        }
        return footings;
    }

    /// <summary>
    /// Ray-cast point-in-polygon (x,y) + edge ≥ clearFt inset check on the host
    /// footprint. Standard even-odd crossing-number test for inside, straight point-to-segment min
    /// distance for edge clearance. Winding-agnostic.
    /// </summary>
    private static bool PointInsetInsidePolygon(
        List<XYZ> poly, double x, double y, double clearFt)
    {
        if (poly is null || poly.Count < 3) return false;
        // 1) Inside-outline ray cast (even-odd crossing-number, segment edges only).
        bool inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i, i++)
        {
            double xi = poly[i].X, yi = poly[i].Y, xj = poly[j].X, yj = poly[j].Y;
            // The half-open test (y above vs not above) counts a vertex that lies on the ray only
            // once.
            if ((yi > y) != (yj > y)
                && x < (xj - xi) * (y - yi) / (yj - yi == 0 ? 1e-12 : yj - yi) + xi)
                inside = !inside;
        }
        if (!inside) return false;
        // 2) Edge clearance: shortest segment-to-point distance must not be below clearFt.
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i, i++)
        {
            double ax = poly[i].X, ay = poly[i].Y, bx = poly[j].X, by = poly[j].Y;
            double dx = bx - ax, dy = by - ay;
            double len2 = dx * dx + dy * dy;
            // Zero-length edges are skipped.
            if (len2 < 1e-12) continue;
            double t = ((x - ax) * dx + (y - ay) * dy) / len2;
            // The projection is clamped so the distance is measured to the segment, not the
            // infinite line.
            t = t < 0 ? 0 : (t > 1 ? 1 : t);
            double cx = ax + t * dx, cy = ay + t * dy;
            double dist = Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
            if (dist < clearFt) return false;
        }
        return true;
    }
}
