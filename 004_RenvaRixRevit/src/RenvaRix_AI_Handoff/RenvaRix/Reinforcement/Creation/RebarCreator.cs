/*
 * Places one vertical main bar of a column cage at a plan position and records it for later
 * passes. It first runs up to two measurements. When follow-above is active, it finds the nearest
 * bar position in the section above and picks a crank or an in-place hook. When the upper column
 * is slanted, it measures a lap bar along the upper axis instead. Each placement path then runs
 * only while no bar has been placed yet: SC-62 lap bar, follow-above SC-37 hook, shape-driven
 * SC-37/SC-41, then a straight bar. A placed bar is tagged and recorded in runState and
 * _columnMainPlan. A follow-above bar also takes marks from _usedInstanceMarks,
 * _elementIdentityCache and runState.faBarIdx.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace RenvaRix.Revit.Creation
{
    public partial class RebarCreator
    {
        // ============================================================
        // COLUMN MAIN BAR PLACEMENT.
        //
        // Places one main vertical bar at (posX, posY). When the bar follows the
        // column above it is either cranked (SC-41) toward the nearest upper bar
        // position or given an in-place vertical hook (SC-37); a slanted upper
        // column gets a two-leg SC-62 lap bar. Everything else falls back to the
        // shape-driven SC-37/SC-41 placement or a plain straight bar.
        // ============================================================
        private void PlaceColumnMainBar(double posX, double posY, XYZ nrmDir,
                                        ref ColumnBarContext barCtx, ref ColumnBarRunState runState)
        {
            // Unpacks the context. cv is in feet: it is added to Z values directly and multiplied
            // by 304.8 wherever millimetres are needed.
            var bar = barCtx.bar;
            var ctx = barCtx.ctx;
            var host = barCtx.host;
            double cv = barCtx.cv;

            // isSplice is true only for a non-empty mark ending in upper-case "S", for example
            // "V1S". It switches off top-down placement and the whole shape-driven SC-37/SC-41
            // block.
            bool isSplice = !string.IsNullOrEmpty(bar.BarMark) && bar.BarMark.EndsWith("S");
            // Top-down needs shape "37", a mark starting with V1, V2 or V3, and no splice. For
            // example "V2" gives true, "V2S" and "V4" give false, and "V10" gives true because it
            // starts with "V1".
            bool topDown = !isSplice && bar.ShapeCode == "37" && !string.IsNullOrEmpty(bar.BarMark)
                && (bar.BarMark.StartsWith("V1") || bar.BarMark.StartsWith("V2") || bar.BarMark.StartsWith("V3"));
            // Top-down bars start at the section top and later run downward. All others start at
            // the bottom plus cv plus StartOffsetMm converted to feet.
            double startZ = topDown ? ctx.Max.Z : ctx.Min.Z + cv + bar.StartOffsetMm * MM2FT;
            XYZ origin = new XYZ(posX, posY, startZ);
            Rebar placedBar = null;

            // These four values carry the follow-above verdict to the hook, crank and marking
            // blocks. crankDir and crankStepMm only shape geometry when crank is true.
            bool followAbove = false;
            bool crank = false;
            XYZ crankDir = XYZ.BasisX;
            double crankStepMm = 0.0;

            // Follow-above measurement: where does this bar land in the section above?
            if (bar.FollowAboveActive)
            {
                // A failure before followAbove is set leaves it false, so the bar drops through to
                // the ordinary paths. The exception is only logged.
                try
                {
                    // Plan centre of the host's bounding box, in feet. Offsets below are measured
                    // from it.
                    double centreX = (ctx.Min.X + ctx.Max.X) * 0.5;
                    double centreY = (ctx.Min.Y + ctx.Max.Y) * 0.5;
                    XYZ axisX = XYZ.BasisX;
                    XYZ axisY = XYZ.BasisY;
                    // The local axes default to world X and Y. For a FamilyInstance host, the X
                    // and Y bases of its transform are flattened onto the plan and normalised. A
                    // basis whose plan length is at most 1e-6 keeps the world default.
                    FamilyInstance instance = host as FamilyInstance;
                    if (instance != null)
                    {
                        Transform hostTransform = instance.GetTransform();
                        if (hostTransform != null)
                        {
                            XYZ flatX = new XYZ(hostTransform.BasisX.X, hostTransform.BasisX.Y, 0.0);
                            XYZ flatY = new XYZ(hostTransform.BasisY.X, hostTransform.BasisY.Y, 0.0);
                            if (flatX.GetLength() > 1e-6) axisX = flatX.Normalize();
                            if (flatY.GetLength() > 1e-6) axisY = flatY.Normalize();
                        }
                    }
                    // The bar's offset from the centre is projected onto the local axes and
                    // converted from feet to millimetres. For example, 0.5 ft along axisX gives
                    // localX = 152.4.
                    XYZ offset = new XYZ(posX - centreX, posY - centreY, 0.0);
                    double localX = offset.DotProduct(axisX) * 304.8;
                    double localY = offset.DotProduct(axisY) * 304.8;
                    double eccX = bar.AboveLocalEccXMm;
                    double eccY = bar.AboveLocalEccYMm;
                    // Moves into the upper section's frame by subtracting the upper eccentricity
                    // and then rotating by minus the relative rotation. For example, with a
                    // rotation of 90° and rel = (100, 0), this gives above = (0, -100).
                    double rot = bar.AboveRelRotationDeg * Math.PI / 180.0;
                    double cos = Math.Cos(rot);
                    double sin = Math.Sin(rot);
                    double relX = localX - eccX;
                    double relY = localY - eccY;
                    double aboveX = relX * cos + relY * sin;
                    double aboveY = -relX * sin + relY * cos;
                    // The inset in millimetres is cv, plus the link diameter (8 when LinkDiaMm is
                    // not positive), plus half the bar diameter cast to int. For example, cv of 40
                    // mm, a 10 mm link and a 20 mm bar give 40 + 10 + 10 = 60.
                    double inset = cv * 304.8 + (bar.LinkDiaMm > 0.0 ? bar.LinkDiaMm : 8.0) + (int)bar.Diameter / 2.0;
                    // The grid from BarLine is built for the upper section's size and inset and
                    // serves as the set of candidate upper bar positions. Nearest picks the one
                    // closest to (aboveX, aboveY).
                    var grid = RenvaRix.Core.Geometry.ColumnCageLayout.BarLine(
                        bar.AboveIsCircular, bar.AboveRealWidthMm, bar.AboveRealDepthMm, bar.AboveRealDiameterMm,
                        inset, (int)bar.Diameter, 0);
                    int gridCount = grid.Count;
                    var nearest = RenvaRix.Core.Geometry.ColumnCageLayout.Nearest(grid, aboveX, aboveY);
                    // inside is only written to the diagnostic log. It plays no part in the crank
                    // or hook verdict.
                    bool inside;
                    if (bar.AboveIsCircular)
                    {
                        double radius = bar.AboveRealDiameterMm * 0.5;
                        inside = Math.Sqrt(aboveX * aboveX + aboveY * aboveY) <= radius;
                    }
                    else
                    {
                        inside = Math.Abs(aboveX) <= bar.AboveRealWidthMm * 0.5 && Math.Abs(aboveY) <= bar.AboveRealDepthMm * 0.5;
                    }
                    // The chosen upper point is rotated back by plus the rotation and shifted by
                    // the eccentricity into this section's local frame. dx and dy are then the
                    // lateral move, in millimetres, from this bar to that upper bar.
                    double targetX = nearest.Item1 * cos - nearest.Item2 * sin + eccX;
                    double targetY = nearest.Item1 * sin + nearest.Item2 * cos + eccY;
                    double dx = targetX - localX;
                    double dy = targetY - localY;
                    double step = Math.Sqrt(dx * dx + dy * dy);
                    double dirDeg = Math.Atan2(dy, dx) * 180.0 / Math.PI;
                    followAbove = true;
                    // A crank is chosen when the step is at most 100 mm. For example, a step of 80
                    // gives an SC-41 crank of 80 mm, while a step of 150 gives an in-place hook.
                    // crankDir is the step direction rebuilt in world plan axes and stays world X
                    // when the step is zero.
                    crank = step <= 100.0;
                    crankStepMm = step;
                    XYZ stepDir = axisX.Multiply(dx).Add(axisY.Multiply(dy));
                    if (stepDir.GetLength() > 1e-6) crankDir = stepDir.Normalize();
                    string verdict = crank ? "SC-41(crank)" : "SC-37(hook/pending)";
                    // Diagnostic line only. It records the local and target positions, the step
                    // and the verdict for this bar.
                    Logger.Info(
                        string.Format("DiagCrank2 {0}: local=({1:F0},{2:F0}) ", bar.BarMark, localX, localY)
                        + string.Format("target=({0:F0},{1:F0}) step={2:F0}mm dir={3:F0}° ", targetX, targetY, step, dirDeg)
                        + string.Format("inside={0} gridN={1} curUniformD={2:F0} → {3} ", inside, gridCount, bar.D, verdict)
                        + "[above="
                        + (bar.AboveIsCircular
                            ? string.Format("ø{0:F0}", bar.AboveRealDiameterMm)
                            : string.Format("{0:F0}x{1:F0}", bar.AboveRealWidthMm, bar.AboveRealDepthMm))
                        + " "
                        + string.Format("ecc=({0:F0},{1:F0}) relRot={2:F0}]", eccX, eccY, bar.AboveRelRotationDeg));
                }
                catch (Exception ex)
                {
                    // The warning only reports the failure. Values set before the throw stay as
                    // they were.
                    Logger.Warn("DiagCrank2 " + bar.BarMark + ": " + ex.Message);
                }
            }
            // A slanted upper column overrides the follow-above verdict. Neither the crank nor the
            // in-place hook runs, and the SC-62 lap bar takes over.
            if (bar.AboveIsSlanted)
            {
                followAbove = false;
                crank = false;
            }

            // Slanted upper column: measure the SC-62 lap bar that follows the upper axis.
            bool slantMeasured = false;
            // The slant results are copied here only after a measurement completes. The SC-62
            // block reads them only when slantMeasured is true.
            bool hostRaked = false;
            bool insideUpper = false;
            XYZ upperAxis = XYZ.BasisZ;
            Transform slopeTransform = null;
            double lapMm = 0.0;
            double verticalMm = 0.0;
            if (bar.AboveIsSlanted)
            {
                try
                {
                    // The host counts as raked only when a slope axis and centre exist and the
                    // angle exceeds 1e-6. slope then rotates points by that angle about that axis
                    // through that centre; otherwise it is the identity.
                    bool raked = ctx.SlopeAxis != null && ctx.SlopeCenter != null && Math.Abs(ctx.SlopeAngle) > 1e-6;
                    Transform slope = raked
                        ? Transform.CreateRotationAtPoint(ctx.SlopeAxis, ctx.SlopeAngle, ctx.SlopeCenter)
                        : Transform.Identity;
                    // The upper axis is in world coordinates and falls back to vertical when it
                    // has zero length.
                    XYZ axis = new XYZ(bar.AboveAxisWx, bar.AboveAxisWy, bar.AboveAxisWz);
                    if (axis.GetLength() < 1e-9) axis = XYZ.BasisZ;
                    axis = axis.Normalize();
                    // secX has its component along the axis removed, making it perpendicular to
                    // the axis.
                    XYZ secX = new XYZ(bar.AboveSecXWx, bar.AboveSecXWy, bar.AboveSecXWz);
                    secX -= axis.Multiply(secX.DotProduct(axis));
                    // If secX was parallel to the axis, a horizontal perpendicular of the axis's
                    // plan direction is used instead. When the axis is vertical, world X is used.
                    if (secX.GetLength() < 1e-9)
                    {
                        XYZ flat = new XYZ(axis.X, axis.Y, 0.0);
                        secX = flat.GetLength() > 1e-9 ? XYZ.BasisZ.CrossProduct(flat.Normalize()) : XYZ.BasisX;
                    }
                    secX = secX.Normalize();
                    // secY completes a right-handed section frame with the axis and secX.
                    XYZ secY = axis.CrossProduct(secX).Normalize();
                    // The top of the bar is passed through the slope rotation so it lies in the
                    // same world frame as the upper joint centre. That centre is converted from
                    // millimetres and placed at the same Z.
                    XYZ barJoint = slope.OfPoint(new XYZ(posX, posY, ctx.Max.Z));
                    XYZ centreJoint = new XYZ(bar.AboveJointWxMm / 304.8, bar.AboveJointWyMm / 304.8, barJoint.Z);
                    int dia = (int)bar.Diameter;
                    // vertMm is the section height minus cv, in millimetres. The lap defaults to
                    // 50 times the diameter when TopLapLengthMm is at most 1; for a 20 mm bar that
                    // is 1000 mm.
                    double vertMm = (ctx.Max.Z - ctx.Min.Z) * 304.8 - cv * 304.8;
                    double lap = bar.TopLapLengthMm > 1.0 ? bar.TopLapLengthMm : 50.0 * dia;
                    // horiz and vert split the lap by the rake angle. They appear only in the log.
                    double kink = bar.AboveRakeDeg * Math.PI / 180.0;
                    double horiz = lap * Math.Sin(kink);
                    double vert = lap * Math.Cos(kink);
                    // Projecting the joint offset onto the plane normal to the upper axis gives
                    // the bar's offset in the upper section's frame, in millimetres.
                    XYZ rel = barJoint - centreJoint;
                    XYZ inPlane = rel - axis.Multiply(rel.DotProduct(axis));
                    double secOffX = inPlane.DotProduct(secX) * 304.8;
                    double secOffY = inPlane.DotProduct(secY) * 304.8;
                    double inset = cv * 304.8 + (bar.LinkDiaMm > 0.0 ? bar.LinkDiaMm : 8.0) + dia / 2.0;
                    double allowX = 0.0;
                    double allowY = 0.0;
                    bool inUpper = false;
                    // The allowed offset is half the section size minus the inset, with 1 mm of
                    // tolerance. For example, width 400 and inset 60 give allowX = 140, so 141
                    // passes and 141.5 fails. With no usable size, inUpper stays false.
                    if (bar.AboveIsCircular && bar.AboveRealDiameterMm > 1.0)
                    {
                        allowX = allowY = bar.AboveRealDiameterMm * 0.5 - inset;
                        inUpper = Math.Sqrt(secOffX * secOffX + secOffY * secOffY) <= allowX + 1.0;
                    }
                    else if (bar.AboveRealWidthMm > 1.0 && bar.AboveRealDepthMm > 1.0)
                    {
                        allowX = bar.AboveRealWidthMm * 0.5 - inset;
                        allowY = bar.AboveRealDepthMm * 0.5 - inset;
                        inUpper = Math.Abs(secOffX) <= allowX + 1.0 && Math.Abs(secOffY) <= allowY + 1.0;
                    }
                    // These values are copied out only after every measurement step has succeeded.
                    // A throw earlier leaves slantMeasured false and skips SC-62.
                    slantMeasured = true;
                    hostRaked = raked;
                    insideUpper = inUpper;
                    upperAxis = axis;
                    slopeTransform = slope;
                    lapMm = lap;
                    verticalMm = vertMm;
                    Logger.Info(
                        string.Format("DiagSlant62 {0}: kink={1:F1}° hostRaked={2} ", bar.BarMark, bar.AboveRakeDeg, raked)
                        + string.Format("axisW=({0:F3},{1:F3},{2:F3}) ", axis.X, axis.Y, axis.Z)
                        + string.Format("secXW=({0:F3},{1:F3},{2:F3}) ", secX.X, secX.Y, secX.Z)
                        + string.Format("barJointW=({0:F0},{1:F0}) ", barJoint.X * 304.8, barJoint.Y * 304.8)
                        + string.Format("cenJointW=({0:F0},{1:F0}) ", centreJoint.X * 304.8, centreJoint.Y * 304.8)
                        + string.Format("proposed SC-62 C={0:F0} A={1:F0} ", vertMm, lap)
                        + string.Format("(B_horiz={0:F0}, D_vert={1:F0}) ", horiz, vert)
                        + string.Format("secOffset=({0:F0},{1:F0})mm allow=({2:F0},{3:F0})mm ", secOffX, secOffY, allowX, allowY)
                        + string.Format("insideUpper={0} ", inUpper)
                        + string.Format("currentShape={0} D={1:F0} → NO GEOMETRY CHANGE (Slice 1)", bar.ShapeCode, bar.D));
                }
                catch (Exception ex)
                {
                    Logger.Warn("DiagSlant62 " + bar.BarMark + ": " + ex.Message);
                }
            }

            // SC-62: vertical leg up to the joint, then the lap leg along the upper axis.
            if (placedBar == null && slantMeasured && lapMm > 1.0)
            {
                // Any failure while building the lap bar is logged, and placedBar stays null so
                // the later paths can still place a bar.
                try
                {
                    // When the host is raked, the upper axis is turned back through the inverse
                    // slope rotation. This puts it in the same coordinates as p0 and p1, which are
                    // built from posX, posY and the bounding-box Z values that the slope rotation
                    // was applied to above.
                    XYZ lapDir = hostRaked && slopeTransform != null ? slopeTransform.Inverse.OfVector(upperAxis) : upperAxis;
                    if (lapDir.GetLength() > 1e-9) lapDir = lapDir.Normalize();
                    // The vertical leg runs from the bottom (cv plus StartOffsetMm) to the section
                    // top. The lap leg then continues lapMm along lapDir. This start ignores
                    // topDown.
                    double bottomZ = ctx.Min.Z + cv + bar.StartOffsetMm * MM2FT;
                    XYZ p0 = new XYZ(posX, posY, bottomZ);
                    XYZ p1 = new XYZ(posX, posY, ctx.Max.Z);
                    XYZ p2 = p1 + lapDir.Multiply(lapMm * MM2FT);
                    // The minimum of 0.05 ft is about 15 mm. A shorter leg places nothing here, so
                    // the shape-driven or straight-bar path runs instead.
                    if ((p1 - p0).GetLength() < 0.05)
                    {
                        Logger.Warn("SC-62 " + bar.BarMark + ": vertical leg too short "
                            + string.Format("({0:F0}mm) — left on existing geometry.", (p1 - p0).GetLength() * 304.8));
                    }
                    else
                    {
                        // The bar plane is spanned by the two legs. Collinear legs, which occur
                        // when the upper axis is vertical, fall back to world Y as the normal.
                        XYZ planeNormal = (p1 - p0).CrossProduct(p2 - p1);
                        planeNormal = planeNormal.GetLength() < 1e-6 ? XYZ.BasisY : planeNormal.Normalize();
                        List<Curve> curves = new List<Curve> { Line.CreateBound(p0, p1), Line.CreateBound(p1, p2) };
                        RebarShape shape62;
                        // shape62 stays null when the map has no "62" entry, and MakeBar is then
                        // called without a shape.
                        barCtx.shapes.TryGetValue("62", out shape62);
                        Rebar slanted = MakeBar(host, barCtx.bType, shape62, curves, planeNormal);
                        if (slanted != null)
                        {
                            try
                            {
                                // An automatically named shape (name starting "Rebar Shape") is
                                // renamed to "62". If that name is rejected, "62-2" up to "62-199"
                                // are tried. A failed rename never blocks placement.
                                RebarShape autoShape = _doc.GetElement(slanted.GetShapeId()) as RebarShape;
                                if (autoShape != null && autoShape.Name.StartsWith("Rebar Shape"))
                                {
                                    bool renamed = false;
                                    try
                                    {
                                        autoShape.Name = "62";
                                        renamed = true;
                                    }
                                    catch
                                    {
                                        for (int n = 2; n < 200 && !renamed; n++)
                                        {
                                            try
                                            {
                                                autoShape.Name = string.Format("62-{0}", n);
                                                renamed = true;
                                            }
                                            catch
                                            {
                                            }
                                        }
                                    }
                                    if (renamed)
                                        Logger.Info("SC-62 " + bar.BarMark + ": auto-shape renamed to '" + autoShape.Name + "'.");
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Warn("SC-62 relabel (" + bar.BarMark + "): " + ex.Message);
                            }
                            // The bar counts as placed whatever the outcome of the rename.
                            placedBar = slanted;
                            Logger.Info(
                                string.Format("SC-62 PLACED {0}: C={1:F0} A={2:F0} ", bar.BarMark, verticalMm, lapMm)
                                + string.Format("kink={0:F1}° insideUpper={1} ", bar.AboveRakeDeg, insideUpper)
                                + "(replaces SC-" + bar.ShapeCode + ").");
                            // insideUpper is also false when the upper section size was unknown,
                            // so the warning fires in that case too.
                            if (!insideUpper)
                                Logger.Warn("SC-62 " + bar.BarMark + ": lap tail sits OUTSIDE the upper section cover envelope — check the cage above.");
                        }
                        else
                        {
                            Logger.Warn("SC-62 " + bar.BarMark + ": MakeBar returned null — left on existing geometry.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn("SC-62 build (" + bar.BarMark + "): " + ex.Message + " — left on existing geometry.");
                }
            }

            // Follow-above step too large for a crank: vertical in-place SC-37 hook toward the centre.
            bool hookInPlace = followAbove && !crank;
            // The hook runs only when follow-above measured a step above 100 mm. A slanted upper
            // column has already cleared followAbove, so this path never runs after an SC-62 bar.
            if (hookInPlace)
            {
                try
                {
                    RebarShape shape37;
                    if (barCtx.shapes.TryGetValue("37", out shape37) && shape37 != null)
                    {
                        // The hook points horizontally from the bar toward the plan centre. A bar
                        // exactly at the centre uses world X.
                        XYZ toCentre = new XYZ((ctx.Min.X + ctx.Max.X) * 0.5 - posX, (ctx.Min.Y + ctx.Max.Y) * 0.5 - posY, 0.0);
                        XYZ hookDir = toCentre.GetLength() > 1e-6 ? toCentre.Normalize() : XYZ.BasisX;
                        XYZ top = new XYZ(posX, posY, ctx.Max.Z);
                        Rebar hookBar = TryCreateFromRebarShape(host, barCtx.bType, shape37, top, hookDir, "vertical");
                        if (hookBar != null)
                        {
                            // ScaleToBox stretches the shape from the top: the vertical leg goes
                            // down by drop and the hook leg runs hookMm along hookDir. hookMm is
                            // the larger of 12 times the diameter and 150, so a 12 mm bar gets 150
                            // and a 20 mm bar gets 240.
                            double drop = ctx.Max.Z - ctx.Min.Z - cv;
                            double hookMm = Math.Max(12.0 * (int)bar.Diameter, 150.0);
                            XYZ vertVec = XYZ.BasisZ * -drop;
                            XYZ hookVec = hookDir * (hookMm * MM2FT);
                            try
                            {
                                hookBar.GetShapeDrivenAccessor().ScaleToBox(top, vertVec, hookVec);
                            }
                            catch (Exception ex)
                            {
                                Logger.Warn("FollowAbove SC-37 hook ScaleToBox (" + bar.BarMark + "): " + ex.Message);
                            }
                            // A and B are then written explicitly, with legMm equal to drop in
                            // millimetres. They are set even when ScaleToBox failed, and the bar
                            // is kept either way.
                            double legMm = (ctx.Max.Z - ctx.Min.Z) * 304.8 - cv * 304.8;
                            SetShapeDim(hookBar, "A", legMm);
                            SetShapeDim(hookBar, "B", hookMm);
                            placedBar = hookBar;
                            Logger.Info("FollowAbove SC-37 hook placed " + bar.BarMark + ": "
                                + string.Format("A={0:F0} B={1:F0} (vertical in-place, no lateral)", legMm, hookMm));
                        }
                        else
                        {
                            Logger.Warn("FollowAbove SC-37 hook (" + bar.BarMark + "): TryCreateFromRebarShape returned null — falling through to current geometry");
                        }
                    }
                    else
                    {
                        Logger.Warn("FollowAbove SC-37 hook (" + bar.BarMark + "): shape '37' NOT in map — falling through to current geometry");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn("FollowAbove SC-37 hook (" + bar.BarMark + "): " + ex.Message);
                }
            }

            // Shape-driven SC-37 / SC-41 placement.
            if (placedBar == null && barCtx.sh != null && !isSplice)
            {
                // This block needs no bar placed yet, a shape sh, and a non-splice bar. Only codes
                // "37" and "41" are handled; other codes fall through to the straight bar.
                if (bar.ShapeCode == "37" || bar.ShapeCode == "41")
                {
                    // For mark V1, inward is the sign vector toward the centre on both axes, which
                    // normalises to a diagonal. Other marks point away from the nearest cover
                    // line, with ties going to X. For example, a bar 50 mm from the min-X line and
                    // 200 mm from the min-Y line gets inward (1, 0, 0).
                    string mark = bar.BarMark ?? "";
                    XYZ inward;
                    if (mark == "V1" || mark == "V1S")
                    {
                        inward = new XYZ(Math.Sign((ctx.Min.X + ctx.Max.X) / 2.0 - posX),
                                         Math.Sign((ctx.Min.Y + ctx.Max.Y) / 2.0 - posY), 0.0);
                    }
                    else
                    {
                        double dMinX = Math.Abs(posX - (ctx.Min.X + cv));
                        double dMaxX = Math.Abs(posX - (ctx.Max.X - cv));
                        double dMinY = Math.Abs(posY - (ctx.Min.Y + cv));
                        double dMaxY = Math.Abs(posY - (ctx.Max.Y - cv));
                        double nearX = Math.Min(dMinX, dMaxX);
                        double nearY = Math.Min(dMinY, dMaxY);
                        if (nearX <= nearY)
                            inward = new XYZ(dMinX < dMaxX ? 1 : -1, 0.0, 0.0);
                        else
                            inward = new XYZ(0.0, dMinY < dMaxY ? 1 : -1, 0.0);
                    }
                    // A zero vector, such as a V1 bar at the centre, falls back to world X.
                    inward = inward.GetLength() < 0.001 ? XYZ.BasisX : inward.Normalize();

                    if (bar.ShapeCode == "41" && !topDown)
                    {
                        // SC-41 is drawn as three lines: A straight up, a diagonal rising riseMm
                        // while shifting sideways, then C straight up. riseMm is the square root
                        // of B² minus offsetMm², clamped at zero. For example, B = 300 and an
                        // offset of 20 give a rise of about 299.3.
                        double aFt = bar.A * MM2FT;
                        double diagMm = bar.B;
                        double offsetMm = bar.D > 0.0 ? bar.D : (int)bar.Diameter;
                        double riseMm = Math.Sqrt(Math.Max(0.0, diagMm * diagMm - offsetMm * offsetMm));
                        // With a follow-above crank, the sideways shift uses the measured step and
                        // its direction. Otherwise it uses D (or the bar diameter when D is not
                        // positive) along inward. riseMm always comes from offsetMm.
                        XYZ crankVec = followAbove && crank ? crankDir : inward;
                        double usedOffsetMm = followAbove && crank ? crankStepMm : offsetMm;
                        double offsetFt = usedOffsetMm * MM2FT;
                        double cFt = bar.C * MM2FT;
                        double riseFt = riseMm * MM2FT;
                        XYZ q0 = origin;
                        XYZ q1 = q0 + XYZ.BasisZ * aFt;
                        XYZ q2 = q1 + XYZ.BasisZ * riseFt + crankVec * offsetFt;
                        XYZ q3 = q2 + XYZ.BasisZ * cFt;
                        // crankVec is horizontal, so its cross product with Z is a horizontal
                        // normal to the bar's plane. A degenerate result falls back to world Y.
                        XYZ planeNormal = crankVec.CrossProduct(XYZ.BasisZ);
                        planeNormal = planeNormal.GetLength() < 0.001 ? XYZ.BasisY : planeNormal.Normalize();
                        List<Curve> curves = new List<Curve>
                        {
                            Line.CreateBound(q0, q1),
                            Line.CreateBound(q1, q2),
                            Line.CreateBound(q2, q3)
                        };
                        // MakeBar gets no shape here. The shape id of the resulting bar is then
                        // compared with sh and, where possible, switched to it.
                        placedBar = MakeBar(host, barCtx.bType, null, curves, planeNormal);
                        if (placedBar != null)
                        {
                            bool shapeMatched = false;
                            if (barCtx.sh != null)
                            {
                                try
                                {
                                    if (placedBar.GetShapeId() == barCtx.sh.Id)
                                    {
                                        shapeMatched = true;
                                    }
                                    else
                                    {
                                        // The accessor's SetRebarShapeId and then Rebar.SetShape
                                        // are looked up by reflection, so a missing member is
                                        // simply skipped. Each attempt counts only if re-reading
                                        // GetShapeId returns sh's id.
                                        object accessor = placedBar.GetType().GetMethod("GetShapeDrivenAccessor")?.Invoke(placedBar, null);
                                        if (accessor != null)
                                        {
                                            MethodInfo setShapeId = accessor.GetType().GetMethod("SetRebarShapeId", new Type[] { typeof(ElementId) });
                                            if (setShapeId != null)
                                            {
                                                setShapeId.Invoke(accessor, new object[] { barCtx.sh.Id });
                                                shapeMatched = placedBar.GetShapeId() == barCtx.sh.Id;
                                                if (shapeMatched)
                                                    Logger.Info("SC-41 " + bar.BarMark + ": reassigned shape to SA template '41' via ShapeDrivenAccessor.SetRebarShapeId");
                                            }
                                        }
                                        if (!shapeMatched)
                                        {
                                            MethodInfo setShape = placedBar.GetType().GetMethod("SetShape", new Type[] { typeof(ElementId) });
                                            if (setShape != null)
                                            {
                                                setShape.Invoke(placedBar, new object[] { barCtx.sh.Id });
                                                shapeMatched = placedBar.GetShapeId() == barCtx.sh.Id;
                                                if (shapeMatched)
                                                    Logger.Info("SC-41 " + bar.BarMark + ": reassigned shape to SA template '41' via Rebar.SetShape");
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Warn("SC-41 reassign-shape(" + bar.BarMark + "): " + ex.GetType().Name + ": " + ex.Message);
                                }
                            }
                            // When the bar could not be switched to sh, its automatically named
                            // shape is renamed to "41". If that is rejected, "41-2" up to "41-199"
                            // are tried.
                            if (!shapeMatched)
                            {
                                try
                                {
                                    ElementId shapeId = placedBar.GetShapeId();
                                    RebarShape autoShape = _doc.GetElement(shapeId) as RebarShape;
                                    if (autoShape != null && autoShape.Name.StartsWith("Rebar Shape"))
                                    {
                                        string baseName = "41";
                                        bool renamed = false;
                                        try
                                        {
                                            autoShape.Name = baseName;
                                            renamed = true;
                                            Logger.Info("SC-41 " + bar.BarMark + ": renamed auto-shape to '41'");
                                        }
                                        catch
                                        {
                                            for (int n = 2; n < 200 && !renamed; n++)
                                            {
                                                try
                                                {
                                                    autoShape.Name = string.Format("{0}-{1}", baseName, n);
                                                    renamed = true;
                                                    Logger.Info("SC-41 " + bar.BarMark + ": "
                                                        + string.Format("renamed auto-shape to '41-{0}' ", n)
                                                        + "(template '41' already exists)");
                                                }
                                                catch
                                                {
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Warn("SC-41 auto-shape rename(" + bar.BarMark + "): " + ex.Message);
                                }
                            }
                            // The log shows the offset actually used next to the original D and
                            // the Z of all four points, in millimetres.
                            Logger.Info("SC-41 curve-placed " + bar.BarMark + ": "
                                + string.Format("A={0:F0}, D={1:F0}(orig {2:F0}), E={3:F0}, ", bar.A, usedOffsetMm, offsetMm, riseMm)
                                + string.Format("B={0:F0}, C={1:F0} (total={2:F0}mm)", bar.B, bar.C, bar.A + bar.B + bar.C)
                                + (followAbove && crank ? " [FA-CRANK]" : "")
                                + ". "
                                + string.Format("p0Z={0:F0} p1Z={1:F0} ", q0.Z * 304.8, q1.Z * 304.8)
                                + string.Format("p2Z={0:F0} p3Z={1:F0} mm", q2.Z * 304.8, q3.Z * 304.8));
                        }
                        else
                        {
                            Logger.Warn("SC-41 curve-placed " + bar.BarMark + ": MakeBar failed; falling back to ScaleToBox path below.");
                        }
                    }

                    // This fallback covers SC-37 bars, top-down SC-41 bars and a failed SC-41
                    // curve build. It creates the bar from sh at origin with its leg toward
                    // inward.
                    if (placedBar == null)
                        placedBar = TryCreateFromRebarShape(host, barCtx.bType, barCtx.sh, origin, inward, "vertical");

                    if (placedBar != null && bar.ShapeCode != "41")
                    {
                        // Bars other than SC-41 are scaled. An A + B + C that is not positive
                        // falls back to the larger of 1000 and A. legMm is B, or 12 times the
                        // diameter when B is not positive.
                        double totalMm = bar.A + bar.B + bar.C;
                        if (totalMm <= 0.0) totalMm = Math.Max(1000.0, bar.A);
                        double legMm = bar.B > 0.0 ? bar.B : 12.0 * (int)bar.Diameter;
                        double drop = ctx.Max.Z - ctx.Min.Z - cv;
                        // Top-down bars drop by A when StartOffsetMm exceeds MIN_L, and otherwise
                        // by the full section height minus cv. All other bars rise by the total
                        // length.
                        double vertFt = bar.StartOffsetMm > MIN_L ? bar.A * MM2FT : drop;
                        XYZ vertVec = topDown ? XYZ.BasisZ * -vertFt : XYZ.BasisZ * (totalMm * MM2FT);
                        XYZ legVec = inward * (legMm * MM2FT);
                        try
                        {
                            placedBar.GetShapeDrivenAccessor().ScaleToBox(origin, vertVec, legVec);
                        }
                        catch (Exception ex)
                        {
                            Logger.Warn("ScaleToBox(" + bar.BarMark + "/SC" + bar.ShapeCode + ") failed (bar kept at defaults): " + ex.Message);
                        }
                        // Shape parameters are written in millimetres after scaling. C is written
                        // only when positive.
                        SetShapeDim(placedBar, "A", bar.A);
                        SetShapeDim(placedBar, "B", bar.B);
                        if (bar.C > 0.0) SetShapeDim(placedBar, "C", bar.C);
                    }
                }
            }

            // Plain straight bar as the last resort.
            if (placedBar == null)
            {
                // Last resort is a straight bar. A top-down bar runs from the section top down to
                // Min.Z plus cv. Any other bar rises A + B + C, with the same 1000 mm fallback. sh
                // may be null here.
                double lengthMm = bar.A + bar.B + bar.C;
                if (lengthMm <= 0.0) lengthMm = Math.Max(1000.0, bar.A);
                IList<Curve> line = new List<Curve> { Line.CreateBound(origin, topDown ? new XYZ(posX, posY, ctx.Min.Z + cv) : origin + XYZ.BasisZ * (lengthMm * MM2FT)) };
                placedBar = MakeBar(host, barCtx.bType, barCtx.sh, line, nrmDir);
            }
            // When nothing could be placed, the bar is neither tagged, recorded nor marked.
            if (placedBar == null) return;

            // The placed bar's plan position, with Z set to 0, is appended to a per-host list
            // keyed by the host id. A failure there is swallowed so the marking below still runs.
            Tag(placedBar, bar);
            runState.placed.Add(placedBar.Id);
            try
            {
                List<XYZ> plan;
                if (!_columnMainPlan.TryGetValue(host.Id, out plan))
                {
                    plan = new List<XYZ>();
                    _columnMainPlan[host.Id] = plan;
                }
                plan.Add(new XYZ(posX, posY, 0.0));
            }
            catch
            {
            }

            // Follow-above bars get their own schedule mark, unique instance mark, partition and comment.
            if (followAbove)
            {
                // faBarIdx counts follow-above bars across the run, giving schedule marks like
                // "V3·4". The instance mark prefixes the host id, for example "12345.V3·4". If
                // that mark is already in _usedInstanceMarks, "_2", "_3" and so on are appended
                // until one is new.
                try
                {
                    int index = ++runState.faBarIdx;
                    string baseMark = string.IsNullOrEmpty(bar.BarMark) ? "V" : bar.BarMark;
                    string scheduleMark = string.Format("{0}·{1}", baseMark, index);
                    string hostKey = host?.Id?.ToString() ?? "0";
                    string instanceMark = hostKey + "." + scheduleMark;
                    if (!_usedInstanceMarks.Add(instanceMark))
                    {
                        int suffix = 2;
                        string candidate;
                        do
                        {
                            candidate = string.Format("{0}_{1}", instanceMark, suffix++);
                        } while (!_usedInstanceMarks.Add(candidate));
                        instanceMark = candidate;
                    }
                    // A bar placed as an in-place hook is labelled SC-37 whatever its own code.
                    // The comment text is picked by crank alone.
                    string shapeCode = hookInPlace ? "37" : bar.ShapeCode;
                    string shapeLabel = string.IsNullOrEmpty(shapeCode) ? "" : "SC-" + shapeCode;
                    string comment = crank
                        ? string.Format("{0} | follow-above crank D={1:F0} to upper bar", shapeLabel, crankStepMm)
                        : string.Format("{0} | follow-above vertical in-place hook (step {1:F0} > lap)", shapeLabel, crankStepMm);
                    // The partition is computed once per host and cached. If building it fails or
                    // returns blank, the schedule mark of the first follow-above bar on that host
                    // is cached and shared by later bars of that host.
                    string partition;
                    if (!_elementIdentityCache.TryGetValue(hostKey, out partition))
                    {
                        try
                        {
                            partition = RenvaRix.Revit.Commands.GenerateBBSCommand.BuildElementPartitionIdentity(_doc, host.Id);
                        }
                        catch
                        {
                            partition = null;
                        }
                        if (string.IsNullOrWhiteSpace(partition)) partition = scheduleMark;
                        _elementIdentityCache[hostKey] = partition;
                    }
                    // All four parameters go through TrySetStringParam, and the bar's id string is
                    // then added to _followAboveStamped.
                    TrySetStringParam(placedBar, BuiltInParameter.NUMBER_PARTITION_PARAM, partition);
                    TrySetStringParam(placedBar, BuiltInParameter.REBAR_ELEM_SCHEDULE_MARK, scheduleMark);
                    TrySetStringParam(placedBar, BuiltInParameter.ALL_MODEL_MARK, instanceMark);
                    TrySetStringParam(placedBar, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, comment);
                    _followAboveStamped.Add(placedBar.Id.ToString());
                }
                catch (Exception ex)
                {
                    Logger.Warn("follow-above mark (" + bar.BarMark + "): " + ex.Message);
                }
            }
        }
    }
}
