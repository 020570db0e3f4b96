/*
 * Places L-shaped column starter bars and supplies shared geometry helpers: corner filleting,
 * per-mark numbering, and wall-clip placement with sloped top and soffit checks.
 * PlaceColumnStarter first settles the host and plan box: a foundation host is swapped for the
 * column above it, or for a notional 300 mm footprint at the cap. It then lays out plan positions
 * by mark and zone and finds the foot level from the foundation below. Each bar is built in up to
 * three stages, from most to least shaped. Tag numbers marks through _markCounters, which persists
 * across calls. The clip helpers take ClipCtx by ref, so BuildWcU85 can measure the first clip's
 * thickness offset and cache it for later clips.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RenvaRix.Core;
using RenvaRix.Core.Models;
using RenvaRix.Core.Rules;
using RenvaRix.Revit.Commands;
using RenvaRix.Revit.Selection;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenvaRix.Revit.Creation;

public partial class RebarCreator
{
    /// <summary>
    /// Returns the ids of the bars actually placed, which may be fewer than the positions computed.
    /// It may rewrite bar.A when a foundation datum is found. cv is in internal feet, like ctx, and
    /// both columnHost and ctx can be replaced before any layout happens.
    /// </summary>
    IReadOnlyList<ElementId> PlaceColumnStarter(RebarDefinition bar, RebarBarType bType,
        Element columnHost, Ctx ctx, Dictionary<string,RebarShape> shapes, double cv)
    {
        Logger.Info($"━━━ PlaceColumnStarter ENTRY: {bar.BarMark} (SC={bar.ShapeCode}) ø{(int)bar.Diameter} "
                  + $"A={bar.A:F0} B={bar.B:F0}");
        // A null zone becomes empty so the StartsWith and equality tests below never see null.
        var zone = bar.Zone ?? string.Empty;
        bool fromFoundation = zone.StartsWith("Starter-Bars-FromFoundation");
        bool fromFoundationCircular = zone == "Starter-Bars-FromFoundation-Circular";

        if (fromFoundation)
        {
            // If a column sits above the foundation it becomes the host, and its bounding box
            // replaces ctx so every later position lies in the column footprint.
            var colAbove = ElementGeometryExtractor.FindColumnAbove(_doc, columnHost);
            if (colAbove != null)
            {
                Logger.Info($"PlaceColumnStarter: switching host from foundation Id={columnHost.Id} to column Id={colAbove.Id}");
                columnHost = colAbove;
                var colBB = colAbove.get_BoundingBox(null);
                if (colBB != null) ctx = new Ctx(colBB);
                // Renaming the zone sends a circular column through the circular layout and
                // foot-clamp branches below.
                if (fromFoundationCircular) zone = "Starter-Bars-Circular";
            }
            else
            {
                // Without a column, a 300 mm square box is centred on the cap in plan, with its
                // bottom at the cap top and a height of 300 mm. The later capTop, taken from
                // ctx.Min.Z, therefore equals the foundation top.
                double notional = 300.0 / 304.8;
                double xC = (ctx.Min.X + ctx.Max.X) / 2.0;
                double yC = (ctx.Min.Y + ctx.Max.Y) / 2.0;
                var newMin = new XYZ(xC - notional / 2.0, yC - notional / 2.0, ctx.Max.Z);
                var newMax = new XYZ(xC + notional / 2.0, yC + notional / 2.0, ctx.Max.Z + notional);
                ctx = new Ctx(new BoundingBoxXYZ { Min = newMin, Max = newMax });
                Logger.Warn($"PlaceColumnStarter: no column above foundation {columnHost.Id} — "
                          + $"placing starters inside notional {300.0:F0} mm column footprint at cap "
                          + $"centre ({xC*304.8:F0}, {yC*304.8:F0})");
            }
        }
        string mark = bar.BarMark ?? "";
        bool V1 = mark=="V1S";
        bool V2 = mark=="V2S" || mark=="V2IS";
        bool V3 = mark=="V3S" || mark=="V3IS";
        bool V1I= mark=="VIS";

        // Only the inner-row marks (VIS, V2IS, V3IS) with a positive InnerInsetMm are pulled
        // further in from the faces, converted from mm to feet.
        double inset = ((V1I || mark=="V2IS" || mark=="V3IS") && bar.InnerInsetMm > 0) ? bar.InnerInsetMm * MM2FT : 0.0;
        double aV = bar.A * MM2FT;
        double bV = bar.B * MM2FT;
        bool circularCol = zone == "Starter-Bars-Circular" || zone == "Inner-Row Starters-Circular";
        if (circularCol)
        {
            try
            {
                // For circular columns the foot length bV is capped so the foot cannot reach past
                // the foundation edge. The log calls this a second check after the engine's own
                // clamp.
                var fdn = HostMetricsHelper.FindFoundationBelow(_doc, columnHost);
                if (fdn != null)
                {
                    var fBB = fdn.get_BoundingBox(null);
                    if (fBB != null)
                    {
                        // The default bottom cover is 50 mm; a positive value from the foundation
                        // replaces it, and any error there keeps the default.
                        double fdnCover = 50.0 / 304.8;
                        try
                        {
                            double covFt = HostMetricsHelper.BottomCoverFt(fdn);
                            if (covFt > 0) fdnCover = covFt;
                        }
                        catch { }
                        // Overhang is the smallest of the four plan distances from the column box
                        // to the foundation box, with negatives counted as 0. Example: a 400 mm
                        // column centred on a 1000 mm foundation gives 300 mm.
                        double ovXMin = ctx.Min.X - fBB.Min.X;
                        double ovXMax = fBB.Max.X - ctx.Max.X;
                        double ovYMin = ctx.Min.Y - fBB.Min.Y;
                        double ovYMax = fBB.Max.Y - ctx.Max.Y;
                        double overhang = Math.Min(Math.Min(Math.Max(0.0, ovXMin), Math.Max(0.0, ovXMax)),
                                                   Math.Min(Math.Max(0.0, ovYMin), Math.Max(0.0, ovYMax)));
                        double diaFt = (int)bar.Diameter * MM2FT;
                        // The allowed foot is overhang plus bar diameter minus cover. Example: 300
                        // + 16 − 50 = 266 mm, floored to a 5 mm multiple, gives 265 mm.
                        double maxFoot = Math.Max(0.0, overhang + diaFt - fdnCover);
                        if (bV > maxFoot && maxFoot >= 0)
                        {
                            double oldMm = bar.B;
                            double newMm = maxFoot / MM2FT;
                            newMm = Math.Floor(newMm / 5.0) * 5.0;
                            if (newMm < 0) newMm = 0;
                            bV = newMm * MM2FT;
                            Logger.Info($"PlaceColumnStarter: clamp foot {oldMm:F0}→{newMm:F0}mm "
                                + $"to fit foundation overhang {overhang / MM2FT:F0}mm "
                                + $"− cover {fdnCover / MM2FT:F0}mm − dia clearance "
                                + "(belt-and-braces, engine should have clamped first).");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On any exception bV keeps the engine's bar.B value, so the bar is still placed.
                Logger.Warn($"PlaceColumnStarter: foot-clamp query threw {ex.GetType().Name} — "
                          + $"foot stays at engine value bar.B={bar.B:F0}mm.");
            }
        }

        // These are bar-line limits inside cover and inset on each face. The spans xD and yD never
        // fall below 0.08 ft, so the spacing divisions below stay positive.
        double xMin=ctx.Min.X+cv+inset, xMax=ctx.Max.X-cv-inset;
        double yMin=ctx.Min.Y+cv+inset, yMax=ctx.Max.Y-cv-inset;
        double xD=Math.Max(0.08,ctx.Dx-2*(cv+inset));
        double yD=Math.Max(0.08,ctx.Dy-2*(cv+inset));
        // capTop is the bottom of the current box: the column base, or the foundation top when the
        // notional box is used.
        double capTop=ctx.Min.Z;
        bool isLong=ctx.Dy>=ctx.Dx;

        // Each entry holds a plan position and a horizontal unit vector pointing from that
        // position toward the section interior. The foot is later laid opposite to this vector
        // first.
        var pts = new List<(double x,double y,XYZ axisOut)>();
        if (zone == "Starter-Bars-Circular" || zone == "Inner-Row Starters-Circular")
        {
            double cx = (ctx.Min.X + ctx.Max.X) * 0.5;
            double cy = (ctx.Min.Y + ctx.Max.Y) * 0.5;
            // The smaller plan extent is used as the circle diameter, and r runs to the bar
            // centres. Example: a 600 mm column, 50 mm cover and a 20 mm bar give r = 300 − 50 −
            // 10 = 240 mm, with a floor of 0.05 ft.
            double R1 = Math.Min(ctx.Dx, ctx.Dy);
            double dbar = (int)bar.Diameter * MM2FT;
            double r = Math.Max(0.05, R1 * 0.5 - cv - 0.5 * dbar - inset);
            // Circular layouts use at least six bars, except VIS, which needs only one. Angles
            // start on +X and are evenly spaced.
            int n = V1I ? Math.Max(1, bar.Count) : Math.Max(6, bar.Count);
            for (int i = 0; i < n; i++)
            {
                double a = 2.0 * Math.PI * i / n;
                double x = cx + r * Math.Cos(a);
                double y = cy + r * Math.Sin(a);
                var outDir = new XYZ(cx - x, cy - y, 0);
                if (outDir.GetLength() < 1e-3) outDir = XYZ.BasisX;
                else outDir = outDir.Normalize();
                pts.Add((x, y, outDir));
            }
        }
        else if (V1I)
        {
            double xCen = (ctx.Min.X + ctx.Max.X) * 0.5;
            double yCen = (ctx.Min.Y + ctx.Max.Y) * 0.5;
            void AddInnerPos(double x, double y)
            {
                var d = new XYZ(xCen - x, yCen - y, 0);
                d = d.GetLength() < 1e-3 ? XYZ.BasisX : d.Normalize();
                pts.Add((x, y, d));
            }
            int total = Math.Max(1, bar.Count);
            // VIS puts per bars on each Y face, corners included, and per − 2 more on each X face
            // between the corners. Example: Count 8 gives per 4, so 4 + 4 + 2 + 2 = 12 positions.
            int per = Math.Max(2, total / 2);
            for (int i = 0; i < per; i++)
            {
                // t runs from 0 to 1, so the first and last bars of each row land exactly on the
                // corners.
                double t = per > 1 ? (double)i / (per - 1) : 0.5;
                double x = xMin + t * xD;
                AddInnerPos(x, yMin); AddInnerPos(x, yMax);
            }
            int per2 = Math.Max(0, per - 2);
            if (per2 > 0)
            {
                // The side bars sit at per2 + 1 equal gaps, strictly between yMin and yMax, so no
                // corner is duplicated.
                double y = yD / (per2 + 1);
                for (int i = 0; i < per2; i++)
                {
                    double yy = yMin + (i + 1) * y;
                    AddInnerPos(xMin, yy); AddInnerPos(xMax, yy);
                }
            }
        }
        else if (V1)
        {
            // One per main bar, as PlaceVertical lays V1: half along each X face, corners included.
            foreach (var (yy, n, sy) in new[] { (yMin, Math.Max(2, (bar.Count + 1) / 2), +1), (yMax, Math.Max(2, bar.Count / 2), -1) })
                for (int i = 0; i < n; i++)
                    pts.Add((xMin + i * xD / (n - 1), yy, new XYZ(i == 0 ? +1 : i == n - 1 ? -1 : 0, sy, 0).Normalize()));
        }
        else
        {
            // V2 and V3 put total/2 bars on each of two opposite faces, so an odd count such as 5
            // yields 4. V2 uses the X faces of a section that is long in Y, and V3 uses the other
            // pair.
            int total=Math.Max(1,bar.Count);
            int per=Math.Max(1,total/2);
            bool along = V2 ? isLong : !isLong;
            if (along)
            {
                // Positions exclude the corners: per + 1 equal gaps. Example: yD 1.0 ft with per 3
                // places bars at 0.25, 0.5 and 0.75 ft from yMin.
                double y=yD/(per+1);
                double y0=yMin+y;
                for(int i=0;i<per;i++)
                {
                    double yy=y0+i*y;
                    pts.Add((xMin,yy,new XYZ(+1,0,0)));
                    pts.Add((xMax,yy,new XYZ(-1,0,0)));
                }
            }
            else
            {
                double x=xD/(per+1);
                double x0=xMin+x;
                for(int i=0;i<per;i++)
                {
                    double xx=x0+i*x;
                    pts.Add((xx,yMin,new XYZ(0,+1,0)));
                    pts.Add((xx,yMax,new XYZ(0,-1,0)));
                }
            }
        }

        var placedStarters = new List<Autodesk.Revit.DB.ElementId>();
        // The foot drop defaults to 180 mm. A "footDrop=NNN" token in the note, parsed with
        // invariant culture, overrides it.
        double footDropMm = 180.0;
        if (!string.IsNullOrEmpty(bar.Note))
        {
            var m = System.Text.RegularExpressions.Regex.Match(bar.Note, @"footDrop=(\d+(?:\.\d+)?)");
            if (m.Success && double.TryParse(m.Groups[1].Value,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var fd))
                footDropMm = fd;
        }
        double aModelMm = bar.A;
        // lapAboveMm is the projection above the foundation top used when a datum is found.
        // Example: A 1000 and drop 180 give 820 mm, never below 0.
        double lapAboveMm = Math.Max(0.0, aModelMm - footDropMm);

        Element? fdnEl = null;
        BoundingBoxXYZ? fdnBB = null;
        List<XYZ>? capOutline = null;
        double fdnCoverFt = 50.0 / 304.8;
        // NaN marks each datum as unknown. Both must be resolved for the foundation-based levels
        // to be used below.
        double b2TopZ = double.NaN;
        double fdnTopZ = double.NaN;
        try
        {
            fdnEl = HostMetricsHelper.FindFoundationBelow(_doc, columnHost);
            if (fdnEl != null)
            {
                fdnBB = fdnEl.get_BoundingBox(null);
                try
                {
                    capOutline = ElementGeometryExtractor.FindCapPlanOutlineXY(fdnEl);
                    // An outline with fewer than three points cannot bound an area, so it is
                    // dropped and the bounding-box test is used instead.
                    if (capOutline != null && capOutline.Count < 3) capOutline = null;
                }
                catch { capOutline = null; }
                if (fdnBB != null)
                {
                    fdnTopZ = fdnBB.Max.Z;
                    double depthMm = ElementGeometryExtractor.ResolveCapDepthMm(fdnEl, out string depthSrc);
                    // If no cap depth is resolved, the foundation bounding-box height is used as
                    // the depth.
                    if (depthMm <= 0) depthMm = (fdnBB.Max.Z - fdnBB.Min.Z) / MM2FT;
                    double soffitZ = fdnTopZ - depthMm * MM2FT;
                    try
                    {
                        double covFt = HostMetricsHelper.BottomCoverFt(fdnEl);
                        if (covFt > 0) fdnCoverFt = covFt;
                    }
                    catch { }
                    double b2 = TryFoundationB2TopZ(fdnEl, soffitZ, fdnCoverFt, out bool actualBars);
                    // The foot sits on top of the foundation's second layer. The measured level is
                    // used when actual bars were found; otherwise the level is soffit plus cover
                    // plus a fixed 64 mm.
                    b2TopZ = actualBars ? b2 : soffitZ + fdnCoverFt + 64.0 / 304.8;
                    Logger.Info($"Starter foot datum: fdnTop={fdnTopZ:F3}ft "
                              + $"soffit={soffitZ:F3}ft depth={depthMm:F0}mm [{depthSrc}] "
                              + $"cov={fdnCoverFt / MM2FT:F0}mm lapAbove={lapAboveMm:F0}mm → "
                              + $"B2top={b2TopZ:F3}ft (actualBars={actualBars}).");
                }
            }
        }
        catch (Exception ex)
        {
            // Values resolved before the failure may remain, but the per-bar check needs both
            // levels, so a partial result still takes the footDrop fallback.
            Logger.Warn($"Starter foot datum query failed ({ex.GetType().Name}) — falling back to engine footDrop note.");
        }

        foreach (var (x,y,axisOut) in pts)
        {
            int dia=(int)bar.Diameter;
            // The bar moves two diameters along axisOut, i.e. inward. Example: a 16 mm bar moves
            // 32 mm.
            double shift=2.0*dia*MM2FT;
            double xs=x+axisOut.X*shift; double ys=y+axisOut.Y*shift;
            // The foot is at least a lap of max(6 × dia, 150 mm). Example: 20 mm gives 150 mm, so
            // a B of 300 mm gives a half of 300 mm.
            double lap=Math.Max(6.0*dia,150)*MM2FT;
            double half=Math.Max(bV,lap);
            XYZ chosenAxis=axisOut*-1.0;
            if (fdnBB!=null)
            {
                // The foot end must stay cover plus one diameter inside the foundation edges.
                double footprintEdgeOut = fdnCoverFt + dia * MM2FT;
                double xMinB = fdnBB.Min.X + footprintEdgeOut;
                double xMaxB = fdnBB.Max.X - footprintEdgeOut;
                double yMinB = fdnBB.Min.Y + footprintEdgeOut;
                double yMaxB = fdnBB.Max.Y - footprintEdgeOut;
                bool fitFound = false;
                // Angles are tried in the listed order, smallest deviation first with both signs,
                // so the first fit found is the smallest rotation from the outward direction.
                double[] tryAngles = new double[]{0, 45, -45, 90, -90, 135, -135, 180};
                foreach (var testAngle in tryAngles)
                {
                    var candAxis = RotateAboutZ(chosenAxis, testAngle);
                    double xEndT = xs + candAxis.X * half, yEndT = ys + candAxis.Y * half;
                    // The cap outline polygon is tested when it is available; otherwise the inset
                    // bounding box is.
                    if (capOutline != null
                        ? PointInsetInsidePolygon(capOutline, xEndT, yEndT, footprintEdgeOut)
                        : (xEndT >= xMinB && xEndT <= xMaxB &&
                           yEndT >= yMinB && yEndT <= yMaxB))
                    {
                        chosenAxis = candAxis; fitFound = true;
                        if (Math.Abs(testAngle) > 0.5)
                            Logger.Info($"Starter {mark}: foot rotated {testAngle:F0}° "
                                + $"(minimal angle) to fit footing.");
                        break;
                    }
                }
                if (!fitFound)
                {
                    // When no rotation fits, the foot points inward toward the section centre and
                    // a warning is logged.
                    chosenAxis = axisOut;
                    Logger.Warn($"Starter {mark}: foot {half/MM2FT:F0}mm sticks out of the "
                        + $"footing at every rotation — placed fully inward; review "
                        + $"footing size / anchorage.");
                }
            }

            double startOriginZ, topSoffitAlign;
            if (!double.IsNaN(b2TopZ) && !double.IsNaN(fdnTopZ))
            {
                // The bar runs from the layer top to the foundation top plus lapAbove, and bar.A
                // becomes that length. Example: a layer top 700 mm below the foundation top and
                // lapAbove 820 give A = 1520 mm.
                startOriginZ = b2TopZ;
                topSoffitAlign = fdnTopZ + lapAboveMm * MM2FT;
                double newAMm = (topSoffitAlign - startOriginZ) / MM2FT;
                if (newAMm > 0) bar.A = newAMm;
            }
            else
            {
                // Fallback levels: the foot sits at capTop + cv/2 − footDrop, and the top lies A
                // above it.
                startOriginZ = capTop + cv * 0.5 - footDropMm * MM2FT;
                topSoffitAlign = startOriginZ + aV;
            }
            // pBack is the foot end, pBend the corner and pTop the top of the vertical leg, all at
            // the shifted plan position.
            XYZ pBack = new XYZ(xs + chosenAxis.X * half,
                                 ys + chosenAxis.Y * half,
                                 startOriginZ);
            XYZ pBend = new XYZ(xs, ys, startOriginZ);
            XYZ pTop  = new XYZ(xs, ys, topSoffitAlign);

            Logger.Info($"Starter {mark}: pBack=({pBack.X:F3},{pBack.Y:F3},{pBack.Z:F3})ft "
                + $"pBend=({pBend.X:F3},{pBend.Y:F3},{pBend.Z:F3})ft "
                + $"pTop=({pTop.X:F3},{pTop.Y:F3},{pTop.Z:F3})ft");

            Rebar? r = null;
            // Stage 1 runs only when shape "37" is in the supplied dictionary.
            shapes.TryGetValue("37", out var sc37);
            if (sc37 != null)
            {
                var pStart = new XYZ(xs, ys, startOriginZ);
                var hostN = new XYZ(chosenAxis.X, chosenAxis.Y, 0.0);
                // A zero horizontal axis cannot be normalised, so BasisX is used instead.
                if (hostN.GetLength() < 1e-9) hostN = XYZ.BasisX;
                hostN = hostN.Normalize();

                r = TryCreateFromRebarShape(columnHost, bType, sc37, pStart, hostN,
                                                 "vertical");
                if (r != null)
                {
                    try
                    {
                        // Despite its name, this height is in internal feet; it is converted to mm
                        // only for the log.
                        double vExtLenMm = topSoffitAlign - startOriginZ;
                        var vExtOffset = new XYZ(0, 0, vExtLenMm);
                        var hBendOffset = hostN * half;
                        // The shape is fitted to a box given by the origin, the vertical extent
                        // and the horizontal foot extent. If that fails, the bar keeps its default
                        // dimensions but still counts as placed.
                        r.GetShapeDrivenAccessor().ScaleToBox(pStart, vExtOffset, hBendOffset);
                        Logger.Info($"  Starter {mark} placed "
                                    + $"(Stage 1: shape-driven SC-37 + ScaleToBox, vExt={vExtLenMm*304.8:F0}mm)");
                    }
                    catch (Exception exS1) { Logger.Warn($"  Starter {mark} ScaleToBox failed (kept at defaults): {exS1.Message}"); }
                }
                else Logger.Warn($"  Starter {mark} Stage 1 (shape-driven SC-37) FAILED");
            }

            if (r == null)
            {
                var crv = new List<Curve>
                {
                    Line.CreateBound(pBack, pBend),
                    Line.CreateBound(pBend, pTop),
                };
                // Stage 2 draws the L explicitly from the foot end, through the bend, to the top.
                r = MakeBar(columnHost, bType, null, crv, XYZ.BasisZ);
                if (r != null) Logger.Info($"  Starter {mark} placed (Stage 2: explicit L-curves)");
                else Logger.Warn($"  Starter {mark} Stage 2 (L-curves) FAILED");
            }

            if (r == null)
            {
                // Stage 3 keeps only the vertical leg, dropping the foot.
                var crv = new List<Curve> { Line.CreateBound(pBend, pTop) };
                r = MakeBar(columnHost, bType, null, crv, XYZ.BasisZ);
                if (r != null) Logger.Warn($"  Starter {mark} fell back (Stage 3: vertical only)");
                else Logger.Warn($"  Starter {mark} FAILED to place at all");
            }

            if (r != null)
            {
                // Only created bars are tagged and returned, so the exit log can compare placed
                // and requested counts.
                Tag(r, bar);
                placedStarters.Add(r.Id);
            }
        }
        Logger.Info($"━━━ PlaceColumnStarter EXIT: {bar.BarMark} placed {placedStarters.Count} of {pts.Count} requested");
        return placedStarters;
    }
    /// <summary>
    /// Converts the minimum internal bend radius for the diameter and grade from mm to feet.
    /// </summary>
    double BendRadiusFt(int diaMm, SteelGrade grade)
        => BendRadiusRules.MinInternalRadiusMm(diaMm,grade)*MM2FT;

    /// <summary>
    /// Uses only the curve endpoints, treating the input as a connected polyline, and replaces each
    /// suitable corner with a tangent arc of radiusFt. Fewer than two curves, or a radius near
    /// zero, returns the input list itself.
    /// </summary>
    IList<Curve> FilletPolyline(IList<Curve> rawLines, double radiusFt)
    {
        if (rawLines==null||rawLines.Count<2||radiusFt<=1e-6) return rawLines;

        // The point list is the first start point followed by every end point, so n curves give n
        // + 1 points.
        var pts=new List<XYZ>{rawLines[0].GetEndPoint(0)};
        foreach(var c in rawLines) pts.Add(c.GetEndPoint(1));

        var out_=new List<Curve>();
        XYZ segStart=pts[0];

        for(int i=0;i<pts.Count-1;i++)
        {
            XYZ corner  =pts[i+1];

            // The last leg runs from the current start, which may be the previous fillet end, to
            // the final point.
            if(i==pts.Count-2)
            {
                if(segStart.DistanceTo(corner)>1e-6)
                    out_.Add(Line.CreateBound(segStart,corner));
                break;
            }

            XYZ next=pts[i+2];
            XYZ d1=corner-segStart;
            XYZ d2=next  -corner;
            double l1=d1.GetLength(), l2=d2.GetLength();

            // A zero-length leg has no direction, so the corner is kept sharp.
            if(l1<1e-6||l2<1e-6)
            {
                if(segStart.DistanceTo(corner)>1e-6) out_.Add(Line.CreateBound(segStart,corner));
                segStart=corner;
                continue;
            }
            d1=d1.Normalize(); d2=d2.Normalize();
            double dotP=d1.DotProduct(d2);
            dotP=Math.Max(-1.0,Math.Min(1.0,dotP));
            // ang is the turning angle: 0 for straight on and π for a reversal. Example: a 90°
            // corner gives dot 0, so ang = π/2. Angles within MIN_L of either extreme are left
            // sharp.
            double ang=Math.PI-Math.Acos(dotP);
            if(ang<MIN_L||ang>Math.PI-MIN_L)
            {
                if(segStart.DistanceTo(corner)>1e-6) out_.Add(Line.CreateBound(segStart,corner));
                segStart=corner;
                continue;
            }

            double t=Math.Tan(ang/2);
            if(Math.Abs(t)<1e-6) t=1.0;
            // The setback from the corner to the arc ends is r / tan(ang/2). Example: at 90°, tan
            // 45° = 1, so the setback equals the radius.
            double setback=radiusFt/t;

            // If the arc would use up either leg, the corner stays sharp rather than overlapping
            // the neighbouring segment.
            if(setback>=l1-1e-6 || setback>=l2-1e-6)
            {
                if(segStart.DistanceTo(corner)>1e-6) out_.Add(Line.CreateBound(segStart,corner));
                segStart=corner;
                continue;
            }

            XYZ filletStart=corner-d1*setback;
            XYZ filletEnd  =corner+d2*setback;

            if(segStart.DistanceTo(filletStart)>1e-6)
                out_.Add(Line.CreateBound(segStart,filletStart));

            // The bisector points into the bend. The centre lies r / sin(ang/2) from the corner,
            // e.g. r·√2 at 90°, and mid is the arc point nearest the corner, giving Arc.Create a
            // third point.
            XYZ bisector=(d1.Negate()+d2).Normalize();
            double distToCentre=radiusFt/Math.Sin(ang/2);
            XYZ center=corner+bisector*distToCentre;

            XYZ fromCenter=(corner-center).Normalize();
            XYZ mid=center+fromCenter*radiusFt;
            try
            {
                var arc=Arc.Create(filletStart,filletEnd,mid);
                out_.Add(arc);
            }
            catch
            {
                // If the arc cannot be built, a straight chord between the tangent points keeps
                // the chain continuous.
                out_.Add(Line.CreateBound(filletStart,filletEnd));
            }
            segStart=filletEnd;
        }
        return out_;
    }

    /// <summary>
    /// Numbers each mark across all bars tagged by this instance, so the first V1S becomes "V1S-1"
    /// and the next "V1S-2". An empty mark is stored as empty with no counter. The note is copied
    /// to comments.
    /// </summary>
    void Tag  (Rebar r,RebarDefinition bar)
    {
        var mark=bar.BarMark??"";
        string markS;
        if(string.IsNullOrEmpty(mark)) markS="";
        else
        {
            _markCounters.TryGetValue(mark,out int k); k++; _markCounters[mark]=k;
            markS=$"{mark}-{k}";
        }
        r.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.Set(markS);
        r.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(bar.Note??"");
    }

    /// <summary>
    /// Static, so it is built once and shared by every RebarCreator instance.
    /// </summary>
    static readonly Dictionary<string, BuiltInParameter> _dimBips = BuildDimBips();

    /// <summary>
    /// Places one SC-85 clip at alongFt along the clip axis and zOrigin, offset across the wall
    /// thickness. ClipCtx is passed by ref so the thickness correction measured here reaches later
    /// calls.
    /// </summary>
    Rebar? BuildWcU85(double alongFt, double zOrigin, ref ClipCtx c)
    {
        var p = c.p0Axis + c.axisDir * alongFt;
        c.shapes.TryGetValue("85", out var sh2);
        if (sh2 == null) return null;
        // Once a corrected offset is cached it is used directly; the first clip uses the
        // uncorrected start offset.
        double off = c.clipThickCorrFt ?? c.clipThickOffStart;
        var position = new XYZ(p.X, p.Y, zOrigin) + c.thickDir * off;

        BuildWcU85Refs refs = default;
        try
        {
            refs.rb = Rebar.CreateFromRebarShape(_doc, sh2, c.bType, c.wallHost,
                position, c.thickDir, XYZ.BasisZ);
            if (refs.rb == null)
            {
                Logger.Warn($"WC SC-85 ({MarkOf(c.bar)}): CreateFromRebarShape returned null "
                    + $"(dia={c.clipBarDiaMm:F0}mm).");
                return null;
            }

            // The tail is at least 40 mm or 4 × dia. Example: a 12 mm bar gives 48 mm.
            double tailMm = Math.Max(40.0, 4.0 * c.clipBarDiaMm);

            // The body spans the wall thickness minus cover on both faces, never less than 40 mm.
            double bodyThickInteriorFt = Math.Max(40.0 * MM2FT,
                c.thickness - 2.0 * c.cv);
            WcSetDim("A", tailMm, ref c, ref refs);
            WcSetDim("C", 80.0, ref c, ref refs);
            WcSetDim("D", 75.0, ref c, ref refs);
            _doc.Regenerate();
            // B is set only after A, C and D are regenerated, and the document is regenerated
            // again so the bounding box read below reflects all four dimensions.
            WcSetDim("B", bodyThickInteriorFt / MM2FT, ref c, ref refs);
            _doc.Regenerate();

            // For the first clip only, the offset of the bounding-box centre from the intended
            // position across the thickness is measured, and the bar is moved back by it. The
            // corrected offset is then cached. Example: a start offset of 100 mm measured 30 mm
            // off caches 70 mm.
            if (!c.clipThickCorrFt.HasValue)
            {
                var rbbGeo = refs.rb.get_BoundingBox(null);
                if (rbbGeo != null)
                {
                    var actualMid3 = (rbbGeo.Min + rbbGeo.Max) * 0.5;
                    double off3 = (actualMid3 - position).DotProduct(c.thickDir);
                    if (Math.Abs(off3) > 1e-4)
                        ElementTransformUtils.MoveElement(_doc, refs.rb.Id, c.thickDir * (-off3));
                    c.clipThickCorrFt = c.clipThickOffStart - off3;
                    Logger.Info($"  WC thick-centre {MarkOf(c.bar)}: thickness={c.thickness/MM2FT:F0}mm, "
                        + $"first-clip body-thick-off={off3*304.8:F0}mm → cached corrected "
                        + $"offset {c.clipThickCorrFt.Value*304.8:F0}mm for remaining clips (measured once).");
                }
                else c.clipThickCorrFt = c.clipThickOffStart;
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"WC SC-85 ({MarkOf(c.bar)}): CreateFromRebarShape/SetShapeDim failed: "
                + $"{ex.GetType().Name}: {ex.Message} (span={c.clipSpanFt/MM2FT:F0}mm, "
                + $"dia={c.clipBarDiaMm:F0}mm)");
            // A partly built bar is deleted and any delete error ignored, so a failed clip leaves
            // nothing behind.
            try { if (refs.rb != null) _doc.Delete(refs.rb.Id); } catch { }
            return null;
        }
        return refs.rb;
    }

    /// <summary>
    /// Sets a named shape dimension, converting mm to feet. A missing or read-only parameter is
    /// only logged, so the clip keeps that dimension's default. refs.rb must already exist.
    /// </summary>
    void WcSetDim(string n, double mm, ref ClipCtx c, ref BuildWcU85Refs refs)
    {
        var par = refs.rb.LookupParameter(n);
        if (par != null && !par.IsReadOnly) { par.Set(mm * MM2FT); return; }   // Revit length param = internal feet
        Logger.Warn($"WC SC-85 ({MarkOf(c.bar)}): dim '{n}' " + (par == null ? "not found" : "is read-only") + " — not set.");
    }

    /// <summary>
    /// Interpolates the wall top linearly between V0 at U0 and V1 at U1, with U defaulting to 0 and
    /// the span length, and clamps outside that range. Example: 3000 to 3600 mm over 0 to 6000 mm
    /// at 1500 mm gives 3150 mm. Both V values must be set.
    /// </summary>
    double WallTopZ(double alongFt, ref ClipCtx c, ref ClipSlopeSpan spn)
    {
        double tv0=c.bar.WallTopV0Mm!.Value, tv1=c.bar.WallTopV1Mm!.Value;
        double tu0=c.bar.WallTopU0Mm??0, tu1=c.bar.WallTopU1Mm??spn.LengthMm;
        double alongMm=alongFt/MM2FT;
        // A zero-length U range gives f = 0, so the V0 value is used.
        double f = Math.Abs(tu1-tu0)>1e-6 ? (alongMm-tu0)/(tu1-tu0) : 0;
        if(f<0)f=0; if(f>1)f=1;
        return (tv0+(tv1-tv0)*f)*MM2FT;
    }

    /// <summary>
    /// Same linear interpolation and clamping as WallTopZ, applied to the wall soffit values.
    /// </summary>
    double WallSoffitZ(double alongFt, ref ClipCtx c, ref ClipSlopeSpan spn)
    {
        double sv0=c.bar.WallSoffitV0Mm!.Value, sv1=c.bar.WallSoffitV1Mm!.Value;
        double su0=c.bar.WallSoffitU0Mm??0, su1=c.bar.WallSoffitU1Mm??spn.LengthMm;
        double alongMm=alongFt/MM2FT;
        double f = Math.Abs(su1-su0)>1e-6 ? (alongMm-su0)/(su1-su0) : 0;
        if(f<0)f=0; if(f>1)f=1;
        return (sv0+(sv1-sv0)*f)*MM2FT;
    }

    /// <summary>
    /// A clip position is clear only inside the span rectangle with 1 mm tolerance, and, when each
    /// check is enabled, at least one cover above the soffit and one cover below the top at that
    /// point.
    /// </summary>
    bool PosClear(double alongFtP, double zLacP, ref ClipCtx c, ref ClipSlopeSpan spn)
    {
        double aMm=alongFtP/MM2FT, vMm=zLacP/MM2FT;
        if(aMm<spn.UStartMm-1.0||aMm>spn.UEndMm+1.0||vMm<spn.VBottomMm-1.0||vMm>spn.VTopMm+1.0) return false;
        if(c.priSoffit && zLacP < WallSoffitZ(alongFtP,ref c,ref spn)+c.cv) return false;
        if(c.priTop && zLacP > WallTopZ(alongFtP,ref c,ref spn)-c.cv) return false;
        return true;
    }
}
