/*
 * Places vertical column bars for one host, picking a geometry per bar position: a two-leg SC-62
 * lap bar when the upper column is slanted, an in-place vertical SC-37 hook when the follow-above
 * step to the upper column's nearest bar exceeds 100 mm, a curve-built SC-41 crank, a shape-driven
 * ScaleToBox bar for 37/41, or a straight bar as the last resort. Later branches skip once `bar`
 * holds a result, so the first success wins. A placed bar is tagged, added to `result.placed` and
 * to the host's plan-position list in `_columnMainPlan`. Follow-above bars also get a unique
 * instance mark checked against `_usedInstanceMarks` and a partition identity cached per host.
 * PlaceElementBarRow spreads a count of bars evenly along one axis and calls PlaceElementBar for
 * each.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using System.Linq;
using RenvaRix.Core.Models;
using RenvaRix.Revit.Commands;

namespace RenvaRix.Revit.Creation;

/// <summary>
/// Creates actual Revit Rebar instances in the model using RebarShapes.
/// Handles bar placement, axes, dimension assignment, normals, and shape rotation.
/// </summary>
public partial class RebarCreator
{
    /// <summary>Places one vertical column bar into the Revit model.</summary>
    private void PlaceElementBar(double posX, double posY, XYZ nrmDir,
        ref ColumnLayoutGroup layout, ref ColumnPlacementResult result) {
        // Marks ending in "S" are extension bars and always use the straight fallback.
        bool isExtendable = !string.IsNullOrEmpty(layout.bar.BarMark) && layout.bar.BarMark.EndsWith("S");
        // V1/V2/V3 U-stirrup arms (37) hang from the top of the host instead of
        // starting at the floor.
        bool isVertTopAnchored = !isExtendable
            && layout.bar.ShapeCode == "37" && !string.IsNullOrEmpty(layout.bar.BarMark)
            && (layout.bar.BarMark.StartsWith("V1") || layout.bar.BarMark.StartsWith("V2")
                || layout.bar.BarMark.StartsWith("V3"));
        // Top-anchored bars start at the host's top and are later built downward; all others start
        // at the bottom plus cover plus the start offset converted by MM2FT. For example, Min.Z 0
        // ft, cover 0.1 ft and offset 0 give 0.1 ft.
        double markZ = isVertTopAnchored
            ? layout.ctx.Max.Z
            : layout.ctx.Min.Z + layout.cv + (layout.bar.StartOffsetMm * MM2FT);
        XYZ markPt = new(posX, posY, markZ);

        // `bar` stays null until a branch succeeds. `crank41` records that a follow-above verdict
        // was reached, `faCrank` chooses crank over hook, and the direction and step feed the
        // SC-41 curve builder further down.
        Rebar? bar = null;
        bool crank41 = false;
        bool faCrank = false;
        XYZ faCrankDir = XYZ.BasisX;
        double faCrankStep = 0;

        // FOLLOW ABOVE: find the nearest bar of the upper column's grid and decide
        // between a crank (small step) and a vertical in-place hook.
        if (layout.bar.FollowAboveActive) {
            // If anything throws before the verdict is set, `crank41` stays false and the bar is
            // placed as if follow-above were off; the exception is only logged.
            try {
                // Plan centre of the host's bounding box; bar offsets are measured from here.
                double cx = (layout.ctx.Min.X + layout.ctx.Max.X) * 0.5;
                double cy = (layout.ctx.Min.Y + layout.ctx.Max.Y) * 0.5;
                // Local frame of the host (pre-rotation).
                XYZ lxAxis = XYZ.BasisX, lyAxis = XYZ.BasisY;
                { 
                    // The host's transform axes, flattened to plan and normalised, define its
                    // local X/Y. Hosts that are not FamilyInstances, or whose axes are
                    // near-vertical, keep world X/Y.
                    FamilyInstance? fiHost = layout.host as FamilyInstance;
                    if (fiHost?.GetTransform() is Transform ht) {
                        var hx = new XYZ(ht.BasisX.X, ht.BasisX.Y, 0);
                        var hy = new XYZ(ht.BasisY.X, ht.BasisY.Y, 0);
                        if (hx.GetLength() > 1e-6) lxAxis = hx.Normalize();
                        if (hy.GetLength() > 1e-6) lyAxis = hy.Normalize();
                    }
                }
                var dXY = new XYZ(posX - cx, posY - cy, 0);
                // Local offset of the bar from the centre in millimetres (304.8 mm per foot). A
                // bar 0.5 ft along the host's X axis gives localXmm = 152.4.
                double localXmm = dXY.DotProduct(lxAxis) * 304.8;
                double localYmm = dXY.DotProduct(lyAxis) * 304.8;

                // The upper column may be eccentric and rotated relative to this one.
                double ecx = layout.bar.AboveLocalEccXMm;
                double ecy = layout.bar.AboveLocalEccYMm;
                // Shift by the upper column's eccentricity, then rotate by minus theta into the
                // upper column's own frame. With theta 90°, ct = 0 and stR = 1, so a shifted point
                // (100, 0) becomes (0, -100).
                double theta = layout.bar.AboveRelRotationDeg * Math.PI / 180.0;
                double ct = Math.Cos(theta), stR = Math.Sin(theta);
                double tx = localXmm - ecx, ty2 = localYmm - ecy;
                double px = tx * ct + ty2 * stR, py = -tx * stR + ty2 * ct;

                // Bar grid of the upper column.
                double coverMm = layout.cv * 304.8 + (layout.bar.LinkDiaMm > 0 ? layout.bar.LinkDiaMm : 8) + (int)layout.bar.Diameter / 2.0;
                // The cover passed to BarLine is cover plus link diameter (8 mm when none is
                // given) plus half the bar diameter, i.e. face-to-bar-centre distance. For cover
                // 40, link 10 and a 20 mm bar that is 60 mm. Nearest returns the upper grid bar
                // closest to (px, py) in that frame.
                var aboveBars = RenvaRix.Core.Geometry.ColumnCageLayout.BarLine(
                    layout.bar.AboveIsCircular, layout.bar.AboveRealWidthMm, layout.bar.AboveRealDepthMm, layout.bar.AboveRealDiameterMm,
                    coverMm, (int)layout.bar.Diameter, 0);
                int aboveN = aboveBars.Count;
                var (nearX, nearY, _) = RenvaRix.Core.Geometry.ColumnCageLayout.Nearest(aboveBars, px, py);

                // Whether the bar position lies inside the upper section.
                bool insideUpper;
                // A circular section tests radius against half the diameter; a rectangular one
                // tests each half-extent.
                if (layout.bar.AboveIsCircular) {
                    double halfD = layout.bar.AboveRealDiameterMm * 0.5;
                    insideUpper = Math.Sqrt(px * px + py * py) <= halfD;
                } else {
                    insideUpper = Math.Abs(px) <= layout.bar.AboveRealWidthMm * 0.5
                               && Math.Abs(py) <= layout.bar.AboveRealDepthMm * 0.5;
                }

                // The nearest upper bar is rotated back by plus theta and the eccentricity is
                // added, giving the target in this host's local frame. dX/dY is the lateral move
                // the bar must make to reach it.
                double targetX = nearX * ct - nearY * stR + ecx;
                double targetY = nearX * stR + nearY * ct + ecy;
                double dX = targetX - localXmm, dY = targetY - localYmm;
                double step = Math.Sqrt(dX * dX + dY * dY);
                double dirDeg = Math.Atan2(dY, dX) * 180.0 / Math.PI;

                // A step of 100 mm or less is cranked; anything larger becomes the in-place SC-37
                // hook below. A 60 mm step cranks, a 140 mm step hooks.
                crank41 = true;
                faCrank = step <= 100.0;
                faCrankStep = step;
                // Local mm components are mapped back to world plan directions through the host
                // axes. Only the direction is kept; the length comes from `faCrankStep`. A zero
                // step leaves the default BasisX.
                XYZ crankVec = lxAxis.Multiply(dX).Add(lyAxis.Multiply(dY));
                if (crankVec.GetLength() > 1e-6) faCrankDir = crankVec.Normalize();

                string verdict = faCrank ? "SC-41(crank)" : "SC-37(hook/pending)";
                string aboveDesc = layout.bar.AboveIsCircular
                    ? $"ø{layout.bar.AboveRealDiameterMm:F0}"
                    : $"{layout.bar.AboveRealWidthMm:F0}x{layout.bar.AboveRealDepthMm:F0}";
                Logger.Info($"DiagCrank2 {layout.bar.BarMark}: local=({localXmm:F0},{localYmm:F0}) "
                    + $"target=({targetX:F0},{targetY:F0}) step={step:F0}mm dir={dirDeg:F0}° "
                    + $"inside={insideUpper} gridN={aboveN} curUniformD={layout.bar.D:F0} → {verdict} "
                    + $"[above={aboveDesc} "
                    + $"ecc=({ecx:F0},{ecy:F0}) relRot={layout.bar.AboveRelRotationDeg:F0}]");
            } catch (Exception ex) {
                Logger.Warn($"DiagCrank2 {layout.bar.BarMark}: {ex.Message}");
            }
        }

        // Slanted upper columns are handled by the SC-62 lap bar below.
        if (layout.bar.AboveIsSlanted) { crank41 = false; faCrank = false; }

        // Results of the SC-62 measurement, carried into the build block. `sc62Act` stays false if
        // measurement throws, which disables the build.
        bool sc62Act = false, sc62HostRaked = false, sc62Inside = false;
        XYZ sc62AxisW = XYZ.BasisZ;
        Transform? sc62Rot = null;
        double sc62A = 0, sc62C = 0;
        // SC-62: measure the upper column's axis and the joint offset of this bar.
        if (layout.bar.AboveIsSlanted) {
            try {
                // The host counts as raked only when it has a slope axis, a slope centre and a
                // non-zero angle. tRot then maps the host's unrotated positions into their world
                // position, and stays Identity otherwise.
                bool hostRaked = layout.ctx.SlopeAxis != null && layout.ctx.SlopeCenter != null
                                 && Math.Abs(layout.ctx.SlopeAngle) > 1e-6;
                Transform tRot = hostRaked
                    ? Transform.CreateRotationAtPoint(layout.ctx.SlopeAxis!, layout.ctx.SlopeAngle, layout.ctx.SlopeCenter!)
                    : Transform.Identity;

                // Upper column axis from stored world components; a zero vector falls back to
                // vertical.
                var sAxisW = new XYZ(layout.bar.AboveAxisWx, layout.bar.AboveAxisWy, layout.bar.AboveAxisWz);
                if (sAxisW.GetLength() < 1e-9) sAxisW = XYZ.BasisZ;
                sAxisW = sAxisW.Normalize();
                // Section X axis of the upper column, in the joint plane.
                var sSecXW = new XYZ(layout.bar.AboveSecXWx, layout.bar.AboveSecXWy, layout.bar.AboveSecXWz);
                // The upper section X axis is made perpendicular to the upper axis. If nothing is
                // left, it becomes the horizontal direction perpendicular to the axis's plan
                // projection, or world X when the axis is vertical. sNW completes a right-handed
                // frame.
                sSecXW -= sAxisW.Multiply(sSecXW.DotProduct(sAxisW));
                if (sSecXW.GetLength() < 1e-9) {
                    var sProj = new XYZ(sAxisW.X, sAxisW.Y, 0);
                    sSecXW = sProj.GetLength() > 1e-9
                        ? XYZ.BasisZ.CrossProduct(sProj.Normalize()) : XYZ.BasisX;
                }
                sSecXW = sSecXW.Normalize();
                XYZ sNW = sAxisW.CrossProduct(sSecXW).Normalize();

                // Joint of this bar and of the upper centroid in world coordinates.
                XYZ sJW = tRot.OfPoint(new XYZ(posX, posY, layout.ctx.Max.Z));
                // The upper centroid's joint uses stored millimetre X/Y converted to feet and
                // takes the Z of this bar's joint, so both points lie at the same level.
                XYZ sCenJointW = new XYZ(
                    layout.bar.AboveJointWxMm / 304.8, layout.bar.AboveJointWyMm / 304.8, sJW.Z);

                int sDiaMm = (int)layout.bar.Diameter;
                // C of SC-62: host height minus one cover, in mm.
                double sSecMm = (layout.ctx.Max.Z - layout.ctx.Min.Z) * 304.8
                                - (layout.cv * 304.8);
                // The lap is TopLapLengthMm when above 1 mm, else 50 bar diameters; a 20 mm bar
                // gives 1000 mm.
                double sLapMm = layout.bar.TopLapLengthMm > 1 ? layout.bar.TopLapLengthMm : 50.0 * sDiaMm;
                // Lap tail follows the kink: horizontal = A·sinR, vertical = A·cosR.
                double sRakeRad = layout.bar.AboveRakeDeg * Math.PI / 180.0;
                // For a 10° kink and a 1000 mm lap, these are about 174 mm horizontal and 985 mm
                // vertical.
                double sSufHoriz = sLapMm * Math.Sin(sRakeRad);
                double sSufVert = sLapMm * Math.Cos(sRakeRad);
                // Offset of the bar from the upper centroid, in the upper section plane.
                XYZ sLocalB = sJW - sCenJointW;
                // The bar-to-centroid offset is projected onto the upper section plane and
                // expressed in that section's axes, in mm.
                XYZ sInPlane = sLocalB - sAxisW.Multiply(sLocalB.DotProduct(sAxisW));
                double sCxB = sInPlane.DotProduct(sSecXW) * 304.8;
                double sCyB = sInPlane.DotProduct(sNW) * 304.8;
                // Allowed half-extent is half the section size minus the face-to-bar-centre cover,
                // with 1 mm tolerance. When no usable section size is stored (1 mm or less),
                // sInside stays false.
                double sCovMmB = layout.cv * 304.8 + (layout.bar.LinkDiaMm > 0 ? layout.bar.LinkDiaMm : 8)
                                 + sDiaMm / 2.0;
                double sAllowX = 0, sAllowY = 0;
                bool sInside = false;
                if (layout.bar.AboveIsCircular && layout.bar.AboveRealDiameterMm > 1) {
                    sAllowX = sAllowY = layout.bar.AboveRealDiameterMm * 0.5 - sCovMmB;
                    sInside = Math.Sqrt(sCxB * sCxB + sCyB * sCyB) <= sAllowX + 1;
                } else if (layout.bar.AboveRealWidthMm > 1 && layout.bar.AboveRealDepthMm > 1) {
                    sAllowX = layout.bar.AboveRealWidthMm * 0.5 - sCovMmB;
                    sAllowY = layout.bar.AboveRealDepthMm * 0.5 - sCovMmB;
                    sInside = Math.Abs(sCxB) <= sAllowX + 1 && Math.Abs(sCyB) <= sAllowY + 1;
                }

                sc62Act = true;
                sc62HostRaked = hostRaked;
                sc62Inside = sInside;
                sc62AxisW = sAxisW;
                sc62Rot = tRot;
                sc62A = sLapMm;
                sc62C = sSecMm;
                Logger.Info($"DiagSlant62 {layout.bar.BarMark}: kink={layout.bar.AboveRakeDeg:F1}° hostRaked={hostRaked} "
                    + $"axisW=({sAxisW.X:F3},{sAxisW.Y:F3},{sAxisW.Z:F3}) "
                    + $"secXW=({sSecXW.X:F3},{sSecXW.Y:F3},{sSecXW.Z:F3}) "
                    + $"barJointW=({sJW.X * 304.8:F0},{sJW.Y * 304.8:F0}) "
                    + $"cenJointW=({sCenJointW.X * 304.8:F0},{sCenJointW.Y * 304.8:F0}) "
                    + $"proposed SC-62 C={sSecMm:F0} A={sLapMm:F0} "
                    + $"(B_horiz={sSufHoriz:F0}, D_vert={sSufVert:F0}) "
                    + $"secOffset=({sCxB:F0},{sCyB:F0})mm allow=({sAllowX:F0},{sAllowY:F0})mm "
                    + $"insideUpper={sInside} "
                    + $"currentShape={layout.bar.ShapeCode} D={layout.bar.D:F0} → NO GEOMETRY CHANGE (Slice 1)");
            } catch (Exception ex) {
                Logger.Warn($"DiagSlant62 {layout.bar.BarMark}: {ex.Message}");
            }
        }

        // SC-62 build: vertical leg up to the joint, then the lap tail along the upper axis.
        if (bar == null && sc62Act && sc62A > 1) {
            try {
                // The bar's points are built from unrotated posX/posY, so on a raked host the
                // world upper axis is taken back through the inverse rotation to stay in the same
                // frame.
                XYZ tailDir = sc62HostRaked && sc62Rot != null ? sc62Rot.Inverse.OfVector(sc62AxisW) : sc62AxisW;
                if (tailDir.GetLength() > 1e-9) tailDir = tailDir.Normalize();
                // Same base height as markZ uses for bottom-started bars.
                double baseZ = layout.ctx.Min.Z + layout.cv + (layout.bar.StartOffsetMm * MM2FT);
                XYZ sLowPt = new XYZ(posX, posY, baseZ);
                XYZ sJointPt = new XYZ(posX, posY, layout.ctx.Max.Z);
                // The tail runs from the joint along the upper axis for the lap length, converted
                // to feet.
                XYZ sTailPt = sJointPt + tailDir.Multiply(sc62A * MM2FT);
                // A vertical leg shorter than 0.05 ft (about 15 mm) is rejected; `bar` stays null
                // and later branches run.
                if ((sJointPt - sLowPt).GetLength() < 0.05) {
                    Logger.Warn($"SC-62 {layout.bar.BarMark}: vertical leg too short "
                        + $"({(sJointPt - sLowPt).GetLength() * 304.8:F0}mm) — left on existing geometry.");
                } else {
                    // The normal is that of the plane holding both legs. If they are collinear
                    // (vertical upper axis), BasisY is used.
                    XYZ sNormal = (sJointPt - sLowPt).CrossProduct(sTailPt - sJointPt);
                    sNormal = sNormal.GetLength() < 1e-6 ? XYZ.BasisY : sNormal.Normalize();
                    var sCurves = new List<Curve> {
                        Line.CreateBound(sLowPt, sJointPt),
                        Line.CreateBound(sJointPt, sTailPt) };
                    // When "62" is not in the map, shape62 is null and is passed to MakeBar as is.
                    layout.shapes.TryGetValue("62", out RebarShape? shape62);
                    Rebar? sc62Bar = MakeBar(layout.host, layout.bType, shape62, sCurves, sNormal);
                    if (sc62Bar != null) {
                        try {
                            // An auto-created shape is given the "62" name (or the next free variant).
                            var sAuto = _doc.GetElement(sc62Bar.GetShapeId()) as RebarShape;
                            if (sAuto is not null && sAuto.Name.StartsWith("Rebar Shape")) {
                                bool sRen = false;
                                try { sAuto.Name = "62"; sRen = true; }
                                catch {
                                    for (int n = 2; n < 200 && !sRen; n++)
                                        try { sAuto.Name = $"62-{n}"; sRen = true; }
                                        catch { }
                                }
                                if (sRen)
                                        { Logger.Info($"SC-62 {layout.bar.BarMark}: auto-shape renamed to '{sAuto.Name}'."); }
                            }
                        }
                        catch (Exception ex1)
                        { Logger.Warn($"SC-62 relabel ({layout.bar.BarMark}): {ex1.Message}"); }
                        bar = sc62Bar;
                        Logger.Info($"SC-62 PLACED {layout.bar.BarMark}: C={sc62C:F0} A={sc62A:F0} "
                            + $"kink={layout.bar.AboveRakeDeg:F1}° insideUpper={sc62Inside} "
                            + $"(replaces SC-{layout.bar.ShapeCode}).");
                        // The bar is kept even when its tail leaves the upper cover envelope; only
                        // a warning is written.
                        if (!sc62Inside) {
                            Logger.Warn($"SC-62 {layout.bar.BarMark}: lap tail sits OUTSIDE the upper section cover envelope — check the cage above.");
                        }
                    }
                    else {
                        Logger.Warn($"SC-62 {layout.bar.BarMark}: MakeBar returned null — left on existing geometry.");
                    }
                }
            } catch (Exception ex) {
                Logger.Warn($"SC-62 build ({layout.bar.BarMark}): {ex.Message} — left on existing geometry.");
            }
        }

        // Follow-above step too large for a crank: vertical SC-37 hook in place.
        bool inPlaceHook = crank41 && !faCrank;
        // This cannot clash with an SC-62 bar: crank41 is cleared for slanted upper columns, and
        // SC-62 only runs for them.
        if (inPlaceHook) {
            try {
                // The hook is anchored at the host's top and points toward the plan centre; a bar
                // exactly at the centre points along world X.
                if (layout.shapes.TryGetValue("37", out RebarShape? shape37) && shape37 != null) {
                    var toCentre = new XYZ((layout.ctx.Min.X + layout.ctx.Max.X) * 0.5 - posX,
                        (layout.ctx.Min.Y + layout.ctx.Max.Y) * 0.5 - posY, 0);
                    XYZ hookDirIn = toCentre.GetLength() > 1e-6 ? toCentre.Normalize() : XYZ.BasisX;
                    XYZ topPt = new XYZ(posX, posY, layout.ctx.Max.Z);
                    Rebar? hook = TryCreateFromRebarShape(layout.host, layout.bType, shape37, topPt, hookDirIn, "vertical");
                    if (hook != null) {
                        // The drop is host height minus cover. The hook is 12 diameters but at
                        // least 150 mm: a 10 mm bar gets 150, a 16 mm bar 192.
                        double dropFt = layout.ctx.Max.Z - layout.ctx.Min.Z - layout.cv;
                        double hookMm = Math.Max(12.0 * (int)layout.bar.Diameter, 150.0);
                        XYZ heightVec = XYZ.BasisZ * -dropFt;
                        XYZ hookVec = hookDirIn * (hookMm * MM2FT);
                        try {
                            // A ScaleToBox failure is only logged; A and B are still written
                            // below.
                            hook.GetShapeDrivenAccessor().ScaleToBox(topPt, heightVec, hookVec);
                        } catch (Exception ex) {
                            Logger.Warn($"FollowAbove SC-37 hook ScaleToBox ({layout.bar.BarMark}): {ex.Message}");
                        }
                        // A matches the drop height in mm.
                        double legAMm = (layout.ctx.Max.Z - layout.ctx.Min.Z) * 304.8 - layout.cv * 304.8;
                        SetShapeDim(hook, "A", legAMm);
                        SetShapeDim(hook, "B", hookMm);
                        bar = hook;
                        Logger.Info($"FollowAbove SC-37 hook placed {layout.bar.BarMark}: "
                            + $"A={legAMm:F0} B={hookMm:F0} (vertical in-place, no lateral)");
                    } else {
                        Logger.Warn($"FollowAbove SC-37 hook ({layout.bar.BarMark}): TryCreateFromRebarShape returned null — falling through to current geometry");
                    }
                } else {
                    Logger.Warn($"FollowAbove SC-37 hook ({layout.bar.BarMark}): shape '37' NOT in map — falling through to current geometry");
                }
            } catch (Exception ex) {
                Logger.Warn($"FollowAbove SC-37 hook ({layout.bar.BarMark}): {ex.Message}");
            }
        }

        // Regular shaped bars (37 / 41).
        if (bar == null && layout.sh != null && !isExtendable) {
            if (layout.bar.ShapeCode == "37" || layout.bar.ShapeCode == "41") {
                string mark = layout.bar.BarMark ?? "";
                XYZ hookDir;
                // V1/V1S hooks point at the centre axis by axis using signs, so a corner bar gets
                // (±1, ±1) and is normalised to 45° below.
                if (mark == "V1" || mark == "V1S") {
                    hookDir = new XYZ(
                        Math.Sign((layout.ctx.Min.X + layout.ctx.Max.X) / 2.0 - posX),
                        Math.Sign((layout.ctx.Min.Y + layout.ctx.Max.Y) / 2.0 - posY), 0);
                } else {
                    // Hook points inward from the nearest face.
                    double dMinX = Math.Abs(posX - (layout.ctx.Min.X + layout.cv));
                    // Distances to the cover-inset faces. The hook goes along the axis whose
                    // nearest face is closer, pointing away from that face; a tie favours X. A bar
                    // nearest the Min.X face hooks toward +X.
                    double dMaxX = Math.Abs(posX - (layout.ctx.Max.X - layout.cv));
                    double dMinY = Math.Abs(posY - (layout.ctx.Min.Y + layout.cv));
                    double dMaxY = Math.Abs(posY - (layout.ctx.Max.Y - layout.cv));
                    double nearestX = Math.Min(dMinX, dMaxX);
                    double nearestY = Math.Min(dMinY, dMaxY);
                    if (nearestX <= nearestY) {
                        hookDir = new XYZ(dMinX < dMaxX ? 1 : -1, 0, 0);
                    } else {
                        hookDir = new XYZ(0, dMinY < dMaxY ? 1 : -1, 0);
                    }
                }
                // A zero vector, possible for V1 bars on both centre axes, becomes BasisX.
                hookDir = hookDir.GetLength() < 0.001 ? XYZ.BasisX : hookDir.Normalize();

                // Top-anchored 41 bars skip the curve build and are placed by ScaleToBox below.
                if (layout.bar.ShapeCode == "41" && !isVertTopAnchored) {
                    // SC-41 crank built from curves: A up, cranked B, C up.
                    double legAFt = layout.bar.A * MM2FT;
                    // E (rise) is the vertical part of the slanted leg B, given horizontal offset
                    // D, or the bar diameter when D is not positive. B 300 with D 100 gives about
                    // 282.8 mm; an offset longer than B gives 0.
                    double slantMm = layout.bar.B;
                    double offsetMm = layout.bar.D > 0 ? layout.bar.D : (int)layout.bar.Diameter;
                    double riseMm = Math.Sqrt(Math.Max(0, slantMm * slantMm - offsetMm * offsetMm));
                    // With a follow-above crank, the measured step and direction replace the
                    // offset. The rise is still derived from the original offset.
                    bool useFaCrank = crank41 && faCrank;
                    XYZ crankDir = useFaCrank ? faCrankDir : hookDir;
                    double crankMm = useFaCrank ? faCrankStep : offsetMm;
                    // p0 to p1 is leg A, p1 to p2 the crank, p2 to p3 leg C.
                    XYZ p0 = markPt;
                    XYZ p1 = p0 + XYZ.BasisZ * legAFt;
                    XYZ p2 = p1 + XYZ.BasisZ * (riseMm * MM2FT) + crankDir * (crankMm * MM2FT);
                    XYZ p3 = p2 + XYZ.BasisZ * (layout.bar.C * MM2FT);
                    // The normal is horizontal and perpendicular to the crank plane.
                    XYZ crankNormal = crankDir.CrossProduct(XYZ.BasisZ);
                    crankNormal = crankNormal.GetLength() < 0.001 ? XYZ.BasisY : crankNormal.Normalize();
                    // Built with no shape, so the bar's shape is whatever MakeBar ends up with;
                    // the step below tries to switch it to layout.sh.
                    bar = MakeBar(layout.host, layout.bType, null,
                        new List<Curve> {
                            Line.CreateBound(p0, p1),
                            Line.CreateBound(p1, p2),
                            Line.CreateBound(p2, p3) },
                        crankNormal);
                    if (bar != null) {
                        bool shapeAssigned = false;
                        try {
                            // Reflection looks up ShapeDrivenAccessor.SetRebarShapeId first, then
                            // Rebar.SetShape. Each counts as success only if reading the shape id
                            // back matches. A method not found is skipped without error.
                            if (bar.GetShapeId() == layout.sh.Id) {
                                shapeAssigned = true;
                            } else {
                                object? accessor = bar.GetType().GetMethod("GetShapeDrivenAccessor")?.Invoke(bar, null);
                                if (accessor != null) {
                                    MethodInfo? setShapeId = accessor.GetType().GetMethod("SetRebarShapeId", new[] { typeof(ElementId) });
                                    if (setShapeId != null) {
                                        setShapeId.Invoke(accessor, new object[] { layout.sh.Id });
                                        shapeAssigned = bar.GetShapeId() == layout.sh.Id;
                                        if (shapeAssigned) {
                                            Logger.Info($"SC-41 {layout.bar.BarMark}: reassigned shape to SA template '41' via ShapeDrivenAccessor.SetRebarShapeId");
                                        }
                                    }
                                }
                                if (!shapeAssigned) {
                                    MethodInfo? setShape = bar.GetType().GetMethod("SetShape", new[] { typeof(ElementId) });
                                    if (setShape != null) {
                                        setShape.Invoke(bar, new object[] { layout.sh.Id });
                                        shapeAssigned = bar.GetShapeId() == layout.sh.Id;
                                        if (shapeAssigned) {
                                            Logger.Info($"SC-41 {layout.bar.BarMark}: reassigned shape to SA template '41' via Rebar.SetShape");
                                        }
                                    }
                                }
                            }
                        } catch (Exception ex) {
                            Logger.Warn($"SC-41 reassign-shape({layout.bar.BarMark}): {ex.GetType().Name}: {ex.Message}");
                        }
                        if (!shapeAssigned) {
                            try {
                                var autoShape = _doc.GetElement(bar.GetShapeId()) as RebarShape;
                                if (autoShape != null && autoShape.Name.StartsWith("Rebar Shape")) {
                                    const string shapeName = "41";
                                    bool renamed = false;
                                    try {
                                        autoShape.Name = shapeName;
                                        renamed = true;
                                        Logger.Info($"SC-41 {layout.bar.BarMark}: renamed auto-shape to '41'");
                                    } catch {
                                        for (int n = 2; n < 200 && !renamed; n++) {
                                            try {
                                                autoShape.Name = $"{shapeName}-{n}";
                                                renamed = true;
                                                Logger.Info($"SC-41 {layout.bar.BarMark}: renamed auto-shape to '41-{n}' (template '41' already exists)");
                                            } catch { }
                                        }
                                    }
                                }
                            } catch (Exception ex) {
                                Logger.Warn($"SC-41 auto-shape rename({layout.bar.BarMark}): {ex.Message}");
                            }
                        }
                        Logger.Info($"SC-41 curve-placed {layout.bar.BarMark}: "
                            + $"A={layout.bar.A:F0}, D={crankMm:F0}(orig {offsetMm:F0}), E={riseMm:F0}, "
                            + $"B={layout.bar.B:F0}, C={layout.bar.C:F0} (total={layout.bar.A + layout.bar.B + layout.bar.C:F0}mm){(useFaCrank ? " [FA-CRANK]" : "")}. "
                            + $"p0Z={p0.Z * 304.8:F0} p1Z={p1.Z * 304.8:F0} "
                            + $"p2Z={p2.Z * 304.8:F0} p3Z={p3.Z * 304.8:F0} mm");
                    } else {
                        // Leaves `bar` null so the shape-driven creation just below runs.
                        Logger.Warn($"SC-41 curve-placed {layout.bar.BarMark}: MakeBar failed; falling back to ScaleToBox path below.");
                    }
                }

                // Marks whether the bar came from the shape here rather than from curves, so a
                // curve-built 41 is not rescaled by ScaleToBox.
                bool shapeDriven = bar == null;
                if (bar == null) {
                    bar = TryCreateFromRebarShape(layout.host, layout.bType, layout.sh, markPt, hookDir, "vertical");
                }
                if (bar != null && (layout.bar.ShapeCode != "41" || shapeDriven)) {
                    // Length is A+B+C; if that is not positive it becomes the larger of 1000 mm
                    // and A.
                    double totalMm = layout.bar.A + layout.bar.B + layout.bar.C;
                    if (totalMm <= 0) totalMm = Math.Max(1000.0, layout.bar.A);
                    // Hook length is B, or 12 diameters when B is not positive.
                    double hookMm = layout.bar.B > 0 ? layout.bar.B : 12.0 * (int)layout.bar.Diameter;
                    double dropFt = layout.ctx.Max.Z - layout.ctx.Min.Z - layout.cv;
                    // For top-anchored bars the box points down by leg A when the start offset
                    // exceeds MIN_L, otherwise by the full drop. All other bars point up by the
                    // total length.
                    double legFt = layout.bar.StartOffsetMm > MIN_L ? layout.bar.A * MM2FT : dropFt;
                    XYZ heightVec = isVertTopAnchored
                        ? XYZ.BasisZ * -legFt
                        : XYZ.BasisZ * (totalMm * MM2FT);
                    XYZ hookVec = hookDir * (hookMm * MM2FT);
                    try {
                        bar.GetShapeDrivenAccessor().ScaleToBox(markPt, heightVec, hookVec);
                    } catch (Exception ex) {
                        Logger.Warn($"ScaleToBox({layout.bar.BarMark}/SC{layout.bar.ShapeCode}) failed (bar kept at defaults): {ex.Message}");
                    }
                    // Dimensions are written after scaling. C is written only when positive.
                    SetShapeDim(bar, "A", layout.bar.A);
                    SetShapeDim(bar, "B", layout.bar.B);
                    if (layout.bar.C > 0) SetShapeDim(bar, "C", layout.bar.C);
                }
            }
        }

        // Fallback: straight vertical bar.
        if (bar == null) {
            // Straight bar: top-anchored marks run from the host top down to bottom cover, others
            // run up by the total length, which falls back the same way as the shape-driven
            // length.
            double lengthMm = layout.bar.A + layout.bar.B + layout.bar.C;
            if (lengthMm <= 0) lengthMm = Math.Max(1000.0, layout.bar.A);
            IList<Curve> straight = new List<Curve> {
                Line.CreateBound(markPt, isVertTopAnchored ? new XYZ(posX, posY, layout.ctx.Min.Z + layout.cv) : markPt + XYZ.BasisZ * (lengthMm * MM2FT)) };
            bar = MakeBar(layout.host, layout.bType, layout.sh, straight, nrmDir);
        }
        // If every branch failed, nothing is tagged or recorded.
        if (bar == null) return;

        Tag(bar, layout.bar);
        result.placed.Add(bar.Id);
        try {
            // Per-host list of placed plan positions with Z forced to 0; errors here are swallowed
            // so placement still counts.
            if (!_columnMainPlan.TryGetValue(layout.host.Id, out List<XYZ>? plan)) {
                plan = new List<XYZ>();
                _columnMainPlan[layout.host.Id] = plan;
            }
            plan.Add(new XYZ(posX, posY, 0));
        } catch { }

        // Follow-above marks: every such bar gets its own instance mark.
        if (crank41) {
            // The index counts follow-above bars within `result`. Schedule mark is base mark·index
            // and instance mark is hostId.scheduleMark. A duplicate gets _2, _3… until the set
            // accepts it; host 123, mark V1, third bar gives 123.V1·3, then 123.V1·3_2 if taken.
            try {
                int barIdx = ++result.faBarIdx;
                string baseMark = string.IsNullOrEmpty(layout.bar.BarMark) ? "V" : layout.bar.BarMark;
                string scheduleMark = $"{baseMark}·{barIdx}";
                string hostKey = layout.host?.Id?.ToString() ?? "0";
                string instanceMark = hostKey + "." + scheduleMark;
                if (!_usedInstanceMarks.Add(instanceMark)) {
                    int suffix = 2;
                    string candidate;
                    do {
                        candidate = $"{instanceMark}_{suffix++}";
                    } while (!_usedInstanceMarks.Add(candidate));
                    instanceMark = candidate;
                }
                // The label reports 37 when the in-place hook was placed, whatever the bar's own
                // shape code.
                string placedShape = inPlaceHook ? "37" : layout.bar.ShapeCode;
                string shapeLabel = string.IsNullOrEmpty(placedShape) ? "" : "SC-" + placedShape;
                string comment = faCrank
                    ? $"{shapeLabel} | follow-above crank D={faCrankStep:F0} to upper bar"
                    : $"{shapeLabel} | follow-above vertical in-place hook (step {faCrankStep:F0} > lap)";
                // Identity is built once per host key and cached. If building throws or returns
                // blank, the first bar's schedule mark is cached for every later bar of that host.
                if (!_elementIdentityCache.TryGetValue(hostKey, out string? identity)) {
                    try {
                        identity = GenerateBBSCommand.BuildElementPartitionIdentity(_doc, layout.host!.Id);
                    } catch {
                        identity = null;
                    }
                    if (string.IsNullOrWhiteSpace(identity)) identity = scheduleMark;
                    _elementIdentityCache[hostKey] = identity;
                }
                TrySetStringParam(bar, BuiltInParameter.NUMBER_PARTITION_PARAM, identity);
                TrySetStringParam(bar, BuiltInParameter.REBAR_ELEM_SCHEDULE_MARK, scheduleMark);
                TrySetStringParam(bar, BuiltInParameter.ALL_MODEL_MARK, instanceMark);
                TrySetStringParam(bar, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, comment);
                // Records the element id as a string for follow-above bars marked here.
                _followAboveStamped.Add(bar.Id.ToString());
            } catch (Exception ex) {
                Logger.Warn($"follow-above mark ({layout.bar.BarMark}): {ex.Message}");
            }
        }
    }

    /// <summary>Places <paramref name="count"/> bars evenly along X or Y over <paramref name="spreadFt"/>.</summary>
    private void PlaceElementBarRow(double startX, double startY, XYZ nrmDir, int count, double spreadFt, bool alongX,
        ref ColumnLayoutGroup layout, ref ColumnPlacementResult result) {
        // One bar sits at the start; for more, spacing is spread/(count-1), so the first and last
        // land on both ends. Four bars over 0.9 ft sit at 0, 0.3, 0.6 and 0.9 ft.
        if (count < 1) return;
        double spacing = count > 1 ? spreadFt / (count - 1) : 0;
        for (int i = 0; i < count; i++) {
            double x = alongX ? startX + i * spacing : startX;
            double y = alongX ? startY : startY + i * spacing;
            PlaceElementBar(x, y, nrmDir, ref layout, ref result);
        }
    }
}
