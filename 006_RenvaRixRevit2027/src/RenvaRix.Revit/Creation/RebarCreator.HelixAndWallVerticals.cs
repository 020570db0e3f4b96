/*
 * Places reinforcement bars into a Revit document for a helix definition or a wall host, working
 * from bar definitions held in millimetres. PlaceHelix stacks spiral pieces from a named shape,
 * resizes each one by reflection and sets its spiral properties through SetSpiralProp.
 * PlaceWallVertical first gets a wall frame from ResolveWallFrame: an axis direction, a thickness
 * direction, a length, a thickness and a base point. It then sends the bar to a placer chosen from
 * its segment coordinates or its mark prefix. Every placer returns the ids of the rebar it
 * created, and returns an empty list when it places nothing.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RenvaRix.Core.Models;

namespace RenvaRix.Revit.Creation
{
    public partial class RebarCreator
    {
        /// <summary>
        /// Places bar.Count helix pieces (at least one) from shape "86" about the plan centre of
        /// ctx's extent. Each piece gets its own mark. A piece that fails is logged and skipped, so
        /// the returned list can hold fewer ids than the count.
        /// </summary>
        private IReadOnlyList<ElementId> PlaceHelix(
            RebarDefinition bar, RebarBarType bType, Element host,
            Ctx ctx, Dictionary<string, RebarShape> shapes, double cv)
        {
            var placed = new List<ElementId>();
            // A missing or null "86" entry ends the method before any geometry is built, and an
            // empty list is returned.
            if (!shapes.TryGetValue("86", out var helixShape) || helixShape == null)
            {
                Logger.Warn("  Helix SC-86 placement skipped — template has no shape named '86'.  BBS entry recorded but no geometry placed.");
                return placed;
            }
            double extCx = (ctx.Min.X + ctx.Max.X) / 2.0;
            double extCy = (ctx.Min.Y + ctx.Max.Y) / 2.0;
            // The helix box side is bar.A and legHor is half of it, so the box is centred on the
            // extent centre. For example, A=400mm gives a box from centre−200mm to centre+200mm in
            // both X and Y.
            double hR     = bar.A * MM2FT;
            double legHor = hR / 2.0;
            double stepDZ = bar.B * MM2FT;
            // The first piece starts above the extent's lowest Z by the cover cv plus the
            // definition's start offset.
            double lift   = ctx.Min.Z + cv + bar.StartOffsetMm * MM2FT;
            double height = bar.D * MM2FT;
            double stride = bar.E * MM2FT;
            // A zero or negative count is raised to one, so one piece is still placed.
            int n = Math.Max(1, bar.Count);
            // A zero pitch, zero height or tiny radius would give a spiral the shape cannot build,
            // so the whole helix is dropped here.
            if (height < MIN_L || stepDZ < 0.001 || legHor < MIN_L)
            {
                Logger.Warn($"  Helix {bar.BarMark}: degenerate geometry " +
                             $"(Zextent={bar.D:F0}mm, pitch={bar.B:F0}mm, radius={bar.A/2:F0}mm) — skipped.");
                return placed;
            }
            Logger.Info($"  Helix {bar.BarMark} ×{n}: " +
                         $"centre=({extCx*304.8:F0},{extCy*304.8:F0}), " +
                         $"helix ø={bar.A:F0}mm, pitch={bar.B:F0}mm, " +
                         $"each piece Z extent={bar.D:F0}mm, stride={bar.E:F0}mm, " +
                         $"base Z above lift={bar.StartOffsetMm:F0}mm.");
            for (int k = 0; k < n; k++)
            {
                // Pieces are stacked by stride. With n=3 and E=1000mm, they start at lift,
                // lift+1000mm and lift+2000mm.
                double zPlace = lift + k * stride;
                // The origin is the box's lower-left corner in plan, and xLocal/yLocal are world X
                // and Y, so the helix axis stays vertical.
                var origin = new XYZ(extCx - legHor, extCy - legHor, zPlace);
                var xLocal = XYZ.BasisX;
                var yLocal = XYZ.BasisY;
                Rebar? r = null;
                try
                {
                    r = Rebar.CreateFromRebarShape(_doc, helixShape, bType, host,
                                                       origin, xLocal, yLocal);
                }
                catch (Exception ex)
                {
                    Logger.Warn($"    Piece {k+1}/{n} ({bar.BarMark}): " +
                                 $"Rebar.CreateFromRebarShape failed: {ex.GetType().Name}: {ex.Message}");
                    continue;
                }
                if (r == null)
                {
                    Logger.Warn($"    Piece {k+1}/{n} ({bar.BarMark}): " +
                                 $"Rebar.CreateFromRebarShape returned null.");
                    continue;
                }
                bool scaled = false;
                try
                {
                    // ScaleToBoxFor3D is looked up by reflection with its exact (XYZ, XYZ, XYZ,
                    // double) signature, first on the shape-driven accessor and then on the Rebar
                    // itself. Whichever is found first sizes the piece to the hR×hR box and the
                    // given height.
                    var acc = r.GetShapeDrivenAccessor();
                    var m = acc.GetType().GetMethod("ScaleToBoxFor3D",
                        new System.Type[] { typeof(XYZ), typeof(XYZ), typeof(XYZ), typeof(double) });
                    if (m != null)
                    {
                        m.Invoke(acc, new object[] { origin, xLocal * hR, yLocal * hR, height });
                        scaled = true;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn($"    Piece {k+1}/{n}: ScaleToBoxFor3D " +
                                 $"failed via accessor: {ex.GetType().Name}: {ex.Message}. " +
                                 $"Trying Rebar.ScaleToBoxFor3D fallback.");
                }
                // Only when the accessor attempt did not scale the piece is the Rebar-level method
                // tried. If neither exists, the piece keeps the shape's default size and placement
                // goes on.
                if (!scaled)
                {
                    try
                    {
                        var rebarType = r.GetType();
                        var sm = rebarType.GetMethod("ScaleToBoxFor3D",
                            new System.Type[] { typeof(XYZ), typeof(XYZ), typeof(XYZ), typeof(double) });
                        if (sm != null)
                        {
                            sm.Invoke(r, new object[] { origin, xLocal * hR, yLocal * hR, height });
                            scaled = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn($"    Piece {k+1}/{n}: ScaleToBoxFor3D " +
                                     $"fallback also failed: {ex.GetType().Name}: {ex.Message}");
                    }
                }
                // Height and pitch are set even when scaling happened. Both finishing-turn counts
                // are set to zero so the piece has no extra closing turns at either end.
                SetSpiralProp(r, "Height",             height);
                SetSpiralProp(r, "Pitch",              stepDZ);
                SetSpiralProp(r, "BaseFinishingTurns", 0.0);
                SetSpiralProp(r, "TopFinishingTurns",  0.0);
                try
                {
                    // The piece mark is the bar mark plus a 1-based suffix, e.g. "HX1.2" for the
                    // second piece. A missing, read-only or failing parameter leaves the mark
                    // unset without stopping placement.
                    var rMarkParam = r.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                    if (rMarkParam != null && !rMarkParam.IsReadOnly)
                        rMarkParam.Set($"{bar.BarMark}.{k+1}");
                }
                catch { }
                placed.Add(r.Id);
                Logger.Info($"    Piece {k+1}/{n} ({bar.BarMark}) placed at " +
                             $"Z={zPlace*304.8:F0}mm, height={bar.D:F0}mm.");
            }
            Logger.Info($"  Helix {bar.BarMark}: {placed.Count}/{n} pieces placed.");
            return placed;
        }
        /// <summary>
        /// Writes a named property by reflection, trying the shape-driven accessor first and the
        /// Rebar second. It returns at the first writable property that takes the value. Any
        /// exception in either attempt is swallowed, and the warning is logged only when neither
        /// attempt returned.
        /// </summary>
        private static void SetSpiralProp(Rebar rebar, string propName, double value)
        {
            object convertedVal = value;   
            try {
                var acc = rebar.GetShapeDrivenAccessor();
                var prop = acc.GetType().GetProperty(propName);
                if (prop != null && prop.CanWrite) {
                    var t = prop.PropertyType;
                    // An int property gets the value truncated toward zero, so 2.9 becomes 2.
                    // Properties of other types get the boxed double unchanged.
                    if (t == typeof(int))    convertedVal = (int)value;
                    else if (t == typeof(double)) convertedVal = value;
                    prop.SetValue(acc, convertedVal);
                    return;
                }
            } catch { }
            try {
                var prop = rebar.GetType().GetProperty(propName);
                if (prop != null && prop.CanWrite) {
                    var t = prop.PropertyType;
                    if (t == typeof(int))    convertedVal = (int)value;
                    else if (t == typeof(double)) convertedVal = value;
                    prop.SetValue(rebar, convertedVal);
                    return;
                }
            } catch { }
            Logger.Warn($"    SetSpiralProp('{propName}'): property not found on accessor or Rebar — value not applied.");
        }
        /// <summary>
        /// Sends one wall bar definition to a specialised placer. The wall frame must be resolved
        /// first, because every placer builds its points from axisDir, thickDir and p0Axis.
        /// </summary>
        private IReadOnlyList<ElementId> PlaceWallVertical(
            RebarDefinition bar, RebarBarType bType, Wall wallHost,
            Ctx ctx, Dictionary<string, RebarShape> shapes, double cv)
        {
            // Null mark, shape code or zone become defaults so the prefix tests and the log line
            // never see null. The "20" default here only affects the log.
            var mark = bar.BarMark  ?? "";
            var sc   = bar.ShapeCode ?? "20";
            var zone = bar.Zone      ?? "";
            Logger.Info($"PlaceWallVertical: Mark={mark} SC={sc} Zone={zone} Count={bar.Count} " +
                         $"A={bar.A:F0} B={bar.B:F0}");
            // ResolveWallFrame fails only for a zero-length location line, and then nothing is
            // placed.
            if (!ResolveWallFrame(wallHost, ctx, out XYZ axisDir, out XYZ thickDir,
                                    out double axisLen, out double thickness, out XYZ p0Axis))
            {
                Logger.Warn($"PlaceWallVertical: could not resolve wall frame for " +
                             $"{wallHost.Id} — falling back to legacy PlaceVertical");
                return Array.Empty<ElementId>();
            }
            // Explicit segment coordinates win over any mark rule. All four must be present, or
            // the mark decides.
            if (bar.WallSegU0Mm.HasValue && bar.WallSegV0Mm.HasValue &&
                bar.WallSegU1Mm.HasValue && bar.WallSegV1Mm.HasValue)
                return PlaceWallSegment(bar, bType, wallHost, shapes, cv, axisDir, thickDir, thickness, p0Axis);
            // Rules are tested in order and the first match wins. For example, "V1-RAKE" goes to
            // the web-vertical placer rather than the raking one, because the V1 test comes first.
            // Marks beginning "V1S" or "V1-S" fall through to later rules.
            if (mark.StartsWith("V1") && !mark.StartsWith("V1S") && !mark.StartsWith("V-") && !mark.StartsWith("V1-S"))
                return PlaceWallWebVertical(bar, bType, wallHost, ctx, shapes, cv,
                                            axisDir, thickDir, axisLen, thickness, p0Axis, isFace1: true);
            if (mark.StartsWith("V2") && !mark.StartsWith("V2S"))
                return PlaceWallWebVertical(bar, bType, wallHost, ctx, shapes, cv,
                                            axisDir, thickDir, axisLen, thickness, p0Axis, isFace1: false);
            // Raking is checked before the H1/H2 rules, so "H1-RAKE" is placed as a raking bar.
            if (mark.EndsWith("-RAKE"))
                return PlaceWallRakingHoriz(bar, bType, wallHost, ctx, shapes, cv,
                                            axisDir, thickDir, axisLen, thickness, p0Axis);
            if (mark.StartsWith("H1"))
                return PlaceWallWebLacer(bar, bType, wallHost, ctx, shapes, cv,
                                            axisDir, thickDir, axisLen, thickness, p0Axis, isFace1: true);
            if (mark.StartsWith("H2"))
                return PlaceWallWebLacer(bar, bType, wallHost, ctx, shapes, cv,
                                            axisDir, thickDir, axisLen, thickness, p0Axis, isFace1: false);
            if (mark.StartsWith("BE-V-L"))
                return PlaceWallBeVertical(bar, bType, wallHost, ctx, shapes, cv,
                                            axisDir, thickDir, axisLen, thickness, p0Axis, isLeftEnd: true);
            if (mark.StartsWith("BE-V-R"))
                return PlaceWallBeVertical(bar, bType, wallHost, ctx, shapes, cv,
                                            axisDir, thickDir, axisLen, thickness, p0Axis, isLeftEnd: false);
            // Link marks match either the BE-ST prefix or any mark containing both "-IL" and the
            // side token "-L-" or "-R-".
            if (mark.StartsWith("BE-ST-L") || (mark.Contains("-IL") && mark.Contains("-L-")))
                return PlaceWallBeLink(bar, bType, wallHost, ctx, shapes, cv,
                                            axisDir, thickDir, axisLen, thickness, p0Axis, isLeftEnd: true);
            if (mark.StartsWith("BE-ST-R") || (mark.Contains("-IL") && mark.Contains("-R-")))
                return PlaceWallBeLink(bar, bType, wallHost, ctx, shapes, cv,
                                            axisDir, thickDir, axisLen, thickness, p0Axis, isLeftEnd: false);
            if (mark.StartsWith("BE-XT-L"))
                return PlaceWallBeCrossTie(bar, bType, wallHost, ctx, shapes, cv,
                                            axisDir, thickDir, axisLen, thickness, p0Axis, isLeftEnd: true);
            if (mark.StartsWith("BE-XT-R"))
                return PlaceWallBeCrossTie(bar, bType, wallHost, ctx, shapes, cv,
                                            axisDir, thickDir, axisLen, thickness, p0Axis, isLeftEnd: false);
            if (mark.StartsWith("WC"))
                return PlaceWallWebClips(bar, bType, wallHost, ctx, shapes, cv,
                                            axisDir, thickDir, axisLen, thickness, p0Axis);
            if (mark.StartsWith("V-START-F1"))
                return PlaceWallWebStarter(bar, bType, wallHost, ctx, shapes, cv,
                                            axisDir, thickDir, axisLen, thickness, p0Axis, isFace1: true);
            if (mark.StartsWith("V-START-F2"))
                return PlaceWallWebStarter(bar, bType, wallHost, ctx, shapes, cv,
                                            axisDir, thickDir, axisLen, thickness, p0Axis, isFace1: false);
            if (mark.StartsWith("BE-START-L"))
                return PlaceWallBeStarter(bar, bType, wallHost, ctx, shapes, cv,
                                            axisDir, thickDir, axisLen, thickness, p0Axis, isLeftEnd: true);
            if (mark.StartsWith("BE-START-R"))
                return PlaceWallBeStarter(bar, bType, wallHost, ctx, shapes, cv,
                                            axisDir, thickDir, axisLen, thickness, p0Axis, isLeftEnd: false);
            // Centre-lap marks reuse the face-1 placers. The web placers then detect the CENTRE
            // prefix themselves and put the bar on the wall centreline.
            if (mark.StartsWith("V-CENTRE"))
                return PlaceWallWebVertical(bar, bType, wallHost, ctx, shapes, cv,
                                            axisDir, thickDir, axisLen, thickness, p0Axis, isFace1: true);
            if (mark.StartsWith("H-CENTRE"))
                return PlaceWallWebLacer(bar, bType, wallHost, ctx, shapes, cv,
                                            axisDir, thickDir, axisLen, thickness, p0Axis, isFace1: true);
            if (mark.StartsWith("V-START-CENTRE"))
                return PlaceWallWebStarter(bar, bType, wallHost, ctx, shapes, cv,
                                            axisDir, thickDir, axisLen, thickness, p0Axis, isFace1: true);
            if (mark.StartsWith("V-INS"))
                return PlaceWallWebVertical(bar, bType, wallHost, ctx, shapes, cv,
                                            axisDir, thickDir, axisLen, thickness, p0Axis, isFace1: true);
            if (mark.StartsWith("V-OUT"))
                return PlaceWallWebVertical(bar, bType, wallHost, ctx, shapes, cv,
                                            axisDir, thickDir, axisLen, thickness, p0Axis, isFace1: false);
            if (mark.StartsWith("H-INS"))
                return PlaceWallWebLacer(bar, bType, wallHost, ctx, shapes, cv,
                                            axisDir, thickDir, axisLen, thickness, p0Axis, isFace1: true);
            if (mark.StartsWith("H-OUT"))
                return PlaceWallWebLacer(bar, bType, wallHost, ctx, shapes, cv,
                                            axisDir, thickDir, axisLen, thickness, p0Axis, isFace1: false);
            if (mark.StartsWith("V-START-INSIDE"))
                return PlaceWallWebStarter(bar, bType, wallHost, ctx, shapes, cv,
                                            axisDir, thickDir, axisLen, thickness, p0Axis, isFace1: true);
            if (mark.StartsWith("V-START-OUTSIDE"))
                return PlaceWallWebStarter(bar, bType, wallHost, ctx, shapes, cv,
                                            axisDir, thickDir, axisLen, thickness, p0Axis, isFace1: false);
            // A mark matching no rule places nothing and returns an empty list.
            Logger.Warn($"PlaceWallVertical: unknown bar mark '{mark}' SC={sc} — skipping");
            return Array.Empty<ElementId>();
        }
        /// <summary>
        /// Builds a plan frame for the wall. axisDir runs along the wall, and thickDir is
        /// horizontal and perpendicular to it. p0Axis is the axis start at the extent's lowest Z.
        /// Placers then offset from p0Axis by u along the axis and by a signed amount across the
        /// thickness.
        /// </summary>
        private bool ResolveWallFrame(Wall wallHost, Ctx ctx,
            out XYZ axisDir, out XYZ thickDir, out double axisLen,
            out double thickness, out XYZ p0Axis)
        {
            // The out parameters must be assigned on every path, so placeholder values are set
            // before any early return.
            axisDir = thickDir = p0Axis = XYZ.BasisX;
            axisLen = thickness = 0;
            if (wallHost.Location is LocationCurve lc && lc.Curve is Line ln)
            {
                XYZ p0  = ln.GetEndPoint(0);
                XYZ p1  = ln.GetEndPoint(1);
                XYZ dir = p1 - p0;
                double len = dir.GetLength();
                if (len < MIN_L) return false;
                axisDir   = dir.Normalize();
                // Z × axis turns the axis 90° to its left in plan. An axis along +X gives thickDir
                // = +Y, so a negative thickness offset is on the right of the drawn line.
                thickDir  = XYZ.BasisZ.CrossProduct(axisDir).Normalize();
                axisLen   = len;
                // The wall type width is used when a wall type exists. Otherwise the smaller plan
                // side of the extent stands in.
                thickness = wallHost.WallType?.Width
                            ?? Math.Min(ctx.Dx, ctx.Dy);
                p0Axis    = new XYZ(p0.X, p0.Y, ctx.Min.Z);
                return true;
            }
            // For a wall without a straight location line, the longer plan side of the extent
            // becomes the axis, with X chosen on a tie. The origin is the extent's minimum corner.
            if (ctx.Dx >= ctx.Dy)
            {
                axisDir   = XYZ.BasisX; thickDir = XYZ.BasisY;
                axisLen   = ctx.Dx;     thickness= ctx.Dy;
            }
            else
            {
                axisDir   = XYZ.BasisY; thickDir = XYZ.BasisX;
                axisLen   = ctx.Dy;     thickness= ctx.Dx;
            }
            p0Axis = new XYZ(ctx.Min.X, ctx.Min.Y, ctx.Min.Z);
            Logger.Warn($"ResolveWallFrame: wall {wallHost.Id} has no Line " +
                         $"LocationCurve — using bbox fallback (axisLen={axisLen*304.8:F0}mm)");
            return true;
        }
        /// <summary>
        /// Places one straight SC-20 bar between two explicit (u, v) points on a chosen face. u is
        /// measured along the axis from p0Axis, and v is an absolute Z, not an offset from the wall
        /// base.
        /// </summary>
        private IReadOnlyList<ElementId> PlaceWallSegment(
            RebarDefinition bar, RebarBarType bType, Wall wallHost,
            Dictionary<string, RebarShape> shapes, double cv,
            XYZ axisDir, XYZ thickDir, double thickness, XYZ p0Axis)
        {
            // Face 1 sits at −halfEdge along thickDir, face 2 at +halfEdge, and any other face
            // value on the centreline. For example, a 200mm wall with 40mm cover puts the faces at
            // ∓60mm.
            double halfEdge = thickness / 2.0 - cv;
            double thickOff = bar.WallSegFace == 1 ? -halfEdge
                            : bar.WallSegFace == 2 ?  halfEdge
                            : 0.0;
            XYZ p0 = p0Axis + axisDir  * (bar.WallSegU0Mm!.Value * MM2FT)
                            + thickDir * thickOff;
            XYZ p1 = p0Axis + axisDir  * (bar.WallSegU1Mm!.Value * MM2FT)
                            + thickDir * thickOff;
            XYZ w0 = new XYZ(p0.X, p0.Y, bar.WallSegV0Mm!.Value * MM2FT);
            XYZ w1 = new XYZ(p1.X, p1.Y, bar.WallSegV1Mm!.Value * MM2FT);
            var placed = new List<ElementId>();
            // Points closer than MIN_L are rejected, because a zero-length line cannot form a bar.
            if (w0.DistanceTo(w1) < MIN_L)
            {
                Logger.Warn($"PlaceWallSegment: {MarkOf(bar)} degenerate (len<{MIN_L:F3}ft) — skipped");
                return placed;
            }
            // A missing "20" shape leaves sh null, and it is passed to MakeBar as is.
            shapes.TryGetValue("20", out var sh);
            var r = MakeBar(wallHost, bType, sh,
                            new List<Curve> { Line.CreateBound(w0, w1) }, thickDir);
            if (r != null) { Tag(r, bar); placed.Add(r.Id); }
            Logger.Info($"PlaceWallSegment: {MarkOf(bar)} SC20 face={bar.WallSegFace} " +
                         $"u[{bar.WallSegU0Mm:F0}->{bar.WallSegU1Mm:F0}] " +
                         $"v[{bar.WallSegV0Mm:F0}->{bar.WallSegV1Mm:F0}] (placed={placed.Count})");
            return placed;
        }
        /// <summary>
        /// Places a row of vertical bars along one face of a wall web, or on its centreline for
        /// centre-lap marks. SC-37 bars get an L shape built from the shape template, and other
        /// codes get a straight bar turned into a layout set.
        /// </summary>
        private IReadOnlyList<ElementId> PlaceWallWebVertical(
            RebarDefinition bar, RebarBarType bType, Wall wallHost,
            Ctx ctx, Dictionary<string, RebarShape> shapes, double cv,
            XYZ axisDir, XYZ thickDir, double axisLen, double thickness,
            XYZ p0Axis, bool isFace1)
        {
            double halfEdge = thickness / 2.0 - cv;
            string mk = bar.BarMark ?? "";
            bool centreLap = mk.StartsWith("V-CENTRE") || mk.StartsWith("V-START-CENTRE");
            // A face bar moves inward by the link diameter plus 5mm so it sits inside the links.
            // For example, a 300mm wall with 40mm cover and 10mm links gives halfEdge = 150−40−15
            // = 95mm.
            double linkOffsetFt = !centreLap && bar.LinkDiaMm > 0
                ? (bar.LinkDiaMm + 5.0) * MM2FT : 0.0;
            halfEdge -= linkOffsetFt;
            double thickOff = centreLap ? 0.0
                            : (isFace1 ? -halfEdge : halfEdge);
            double vBottom = ctx.Min.Z + cv;
            // By default the bar rises bar.A from the cover line above the extent's bottom.
            double vTop    = vBottom + bar.A * MM2FT;
            double bboxTopZ;
            try
            {
                var bb = wallHost.get_BoundingBox(null);
                if (bb != null)
                {
                    bboxTopZ = bb.Max.Z + 0.5;
                    // The top is clipped to 0.5 above the wall's bounding box unless the
                    // definition carries a through-slab lap length. Explicit V values below
                    // replace this clipped top entirely.
                    if (vTop > bboxTopZ && bar.WallThroughSlabLapMm <= 0)
                        vTop = bboxTopZ;
                }
            }
            catch { }
            double beLen = bar.WallBeLengthMm > 0 ? bar.WallBeLengthMm * MM2FT : 0;
            bool excludeBeZones = beLen > 0;
            int    nBars   = Math.Max(1, bar.Count);
            // Without boundary-element lengths, the bars run from cover to cover. For example,
            // axisLen 5000mm, cv 40mm and five bars give u from 40 to 4960, with a spacing of
            // 4920/4 = 1230mm.
            double uStart  = excludeBeZones ? beLen : cv;
            double uEnd    = axisLen - uStart;
            // The span is floored at 0.1 so the spacing stays positive even when the ends meet or
            // cross.
            double uStep   = Math.Max(0.1, uEnd - uStart);
            double spacing = nBars > 1 ? uStep / (nBars - 1) : 0;
            // An explicit u range, measured from p0Axis, replaces the computed span and spacing.
            if (bar.WallUStartMm.HasValue && bar.WallUEndMm.HasValue)
            {
                uStart  = bar.WallUStartMm.Value * MM2FT;
                uEnd    = bar.WallUEndMm.Value   * MM2FT;
                uStep   = Math.Max(0.1, uEnd - uStart);
                spacing = nBars > 1 ? uStep / (nBars - 1) : 0;
            }
            if (bar.WallVBottomMm.HasValue && bar.WallVTopMm.HasValue)
            {
                vBottom = bar.WallVBottomMm.Value * MM2FT;
                vTop    = bar.WallVTopMm.Value    * MM2FT;
            }
            var placed = new List<ElementId>();
            shapes.TryGetValue(bar.ShapeCode ?? "20", out var sh);
            // Every code other than "37" takes the first branch and returns from it. So the loop
            // further down only runs for SC-37.
            bool isSc37 = (bar.ShapeCode ?? "20") == "37";
            if (isSc37 == false)
            {
                double uRef = uStart;
                XYZ ptRef = p0Axis + axisDir * uRef + thickDir * thickOff;
                XYZ botPt = new XYZ(ptRef.X, ptRef.Y, vBottom);
                XYZ topPt = new XYZ(ptRef.X, ptRef.Y, vTop);
                // The bar's normal is axisDir, so a layout set repeats the first bar along the
                // wall on its normal side.
                var rSet = MakeBar(wallHost, bType, sh,
                                   new List<Curve> { Line.CreateBound(botPt, topPt) }, axisDir);
                if (rSet != null)
                {
                    Tag(rSet, bar);
                    bool useLayout = true;
                    // With one bar, or a spacing at or below MIN_L, no layout is set, and only the
                    // single bar at uStart is placed.
                    if (nBars > 1 && spacing > MIN_L)
                    {
                        try
                        {
                            var accessor = rSet.GetShapeDrivenAccessor();
                            accessor.SetLayoutAsNumberWithSpacing(nBars, spacing, true, true, true);
                        }
                        catch (Exception ex)
                        {
                            useLayout = false;
                            Logger.Warn($"PlaceWallWebVertical: {MarkOf(bar)} set layout failed, " +
                                         $"placing bars individually: {ex.Message}");
                        }
                    }
                    placed.Add(rSet.Id);
                    // If the layout call throws, the other bars are created one by one at the same
                    // spacing, starting from index 1 because index 0 already exists.
                    if (!useLayout)
                    {
                        for (int i = 1; i < nBars; i++)
                        {
                            double u = uStart + i * spacing;
                            XYZ pt = p0Axis + axisDir * u + thickDir * thickOff;
                            XYZ bPt = new XYZ(pt.X, pt.Y, vBottom);
                            XYZ tPt = new XYZ(pt.X, pt.Y, vTop);
                            var r2 = MakeBar(wallHost, bType, sh,
                                             new List<Curve> { Line.CreateBound(bPt, tPt) }, axisDir);
                            if (r2 != null) { Tag(r2, bar); placed.Add(r2.Id); }
                        }
                    }
                }
                Logger.Info($"PlaceWallWebVertical: {MarkOf(bar)} placed as set " +
                             $"(nBars={nBars}, face={(isFace1 ? "F1" : "F2")})");
                return placed;
            }
            bool setLayoutSucceeded = false;   
            for (int i = 0; i < nBars; i++)
            {
                if (setLayoutSucceeded) break;
                double u = uStart + i * spacing;
                XYZ pt = p0Axis + axisDir * u + thickDir * thickOff;
                XYZ bPt = new XYZ(pt.X, pt.Y, vBottom);
                XYZ tPt = new XYZ(pt.X, pt.Y, vTop);
                Rebar? r = null;
                if (isSc37 && sh != null)
                {
                    try
                    {
                        // The SC-37 bar is anchored at the top point. Its shape x axis points
                        // straight down over the bar's full height, and its y axis points toward
                        // the wall centre by the hook length. The hook follows the wall axis
                        // instead when the bar is on the centreline.
                        XYZ orig = tPt;   
                        XYZ xv = Math.Abs(thickOff) < 1e-6
                            ? axisDir
                            : (-Math.Sign(thickOff)) * thickDir;
                        XYZ yv = -XYZ.BasisZ;   
                        r = Rebar.CreateFromRebarShape(_doc, sh, bType, wallHost,
                                                          orig, yv, xv);
                        if (r != null)
                        {
                            // A zero or negative B gives a 200mm hook.
                            double hookLen = bar.B > 0 ? bar.B * MM2FT : 200.0 * MM2FT;
                            double vertDrop = vTop - vBottom;    
                            var accessor = r.GetShapeDrivenAccessor();
                            accessor.ScaleToBox(orig,
                                yv * vertDrop,
                                xv * hookLen);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn($"PlaceWallWebVertical SC-37 ({MarkOf(bar)}): {ex.Message}");
                    }
                }
                // If the shape-based bar could not be made, a straight bar along the same vertical
                // line is placed instead.
                if (r == null)
                {
                    r = MakeBar(wallHost, bType, sh,
                                new List<Curve> { Line.CreateBound(bPt, tPt) }, axisDir);
                }
                if (r != null)
                {
                    Tag(r, bar);
                    placed.Add(r.Id);
                    // Only the first bar is turned into a set, and only when its normal lies
                    // mostly along the wall axis. The normal side is chosen from the sign of that
                    // dot product so the set advances toward +axisDir.
                    if (i == 0 && nBars > 1 && spacing > MIN_L)
                    {
                        try
                        {
                            var accessor = r.GetShapeDrivenAccessor();
                            double nDotAxis = accessor.Normal.DotProduct(axisDir);
                            if (Math.Abs(nDotAxis) > 0.5)
                            {
                                accessor.SetLayoutAsNumberWithSpacing(nBars, spacing, nDotAxis >= 0, true, true);
                                // Once the set succeeds, the loop stops, because the set already
                                // covers every position.
                                setLayoutSucceeded = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Warn($"PlaceWallWebVertical SC-37 set layout failed ({MarkOf(bar)}): {ex.Message}");
                        }
                    }
                }
            }
            Logger.Info($"PlaceWallWebVertical: {MarkOf(bar)} placed {placed.Count}/{nBars} along axis (face={(isFace1 ? "F1" : "F2")})");
            return placed;
        }
        /// <summary>
        /// Places one straight, possibly sloping, horizontal bar along a wall face. It is hosted on
        /// the foundation found below the wall, or on the wall when none is found.
        /// </summary>
        private IReadOnlyList<ElementId> PlaceWallRakingHoriz(
            RebarDefinition bar, RebarBarType bType, Wall wallHost,
            Ctx ctx, Dictionary<string, RebarShape> shapes, double cv,
            XYZ axisDir, XYZ thickDir, double axisLen, double thickness, XYZ p0Axis)
        {
            var placed = new List<ElementId>();
            string mark = bar.BarMark ?? "";
            bool centreHoriz = mark.StartsWith("H-CENTRE");
            // Face and centreline are read from the mark prefix here. Any mark not starting with
            // "H1" is placed on face 2.
            bool isFace1     = mark.StartsWith("H1");
            double halfEdge  = thickness / 2.0 - cv;
            double linkOffsetFt = !centreHoriz && bar.LinkDiaMm > 0
                ? (bar.LinkDiaMm + 5.0) * MM2FT : 0.0;
            halfEdge -= linkOffsetFt;
            double thickOff = centreHoriz ? 0.0
                            : (isFace1 ? -halfEdge : halfEdge);
            // Missing u bounds default to the whole axis. A missing v bound defaults to the
            // extent's lowest Z, so with neither given the bar is level at the wall base.
            double uStart = bar.WallUStartMm.HasValue ? bar.WallUStartMm.Value * MM2FT : 0.0;
            double uEnd   = bar.WallUEndMm.HasValue   ? bar.WallUEndMm.Value   * MM2FT : axisLen;
            double v0 = bar.WallVBottomMm.HasValue ? bar.WallVBottomMm.Value * MM2FT : ctx.Min.Z;
            double v1 = bar.WallVTopMm.HasValue    ? bar.WallVTopMm.Value    * MM2FT : ctx.Min.Z;
            XYZ start = p0Axis + axisDir * uStart + thickDir * thickOff;
            XYZ end   = p0Axis + axisDir * uEnd   + thickDir * thickOff;
            XYZ p0bot = new XYZ(start.X, start.Y, v0);
            // The two ends take separate Z values, so differing bottom and top values make the bar
            // slope along the wall.
            XYZ p1bot = new XYZ(end.X,   end.Y,   v1);
            var footingBelow = FindFoundationBelowWall(wallHost);
            Element hostForBar = footingBelow ?? (Element)wallHost;
            // No shape is passed, so MakeBar builds the bar from the line alone.
            var r = MakeBar(hostForBar, bType, null,
                            new List<Curve> { Line.CreateBound(p0bot, p1bot) }, thickDir);
            if (r != null)
            {
                placed.Add(r.Id);
                Logger.Info($"Raking bottom horiz {mark}: " +
                             $"u[{bar.WallUStartMm:F0}..{bar.WallUEndMm:F0}]mm " +
                             $"z[{bar.WallVBottomMm:F0}..{bar.WallVTopMm:F0}]mm " +
                             $"(soffit−200, host={(footingBelow != null ? "footing" : "wall")})." );
            }
            else
            {
                Logger.Warn($"Raking bottom horiz {mark}: MakeBar returned null — skipped.");
            }
            return placed;
        }
    }
}
