/*
 * Builds and refines an axis-aligned working box for one host element, starting from its bounding
 * box and then correcting it with Revit data such as the location curve, symbol size parameters
 * and instance rotation. Every method reads and overwrites the same fields: corners, extents,
 * span/width/depth, orientation flags and the skew or slope rotation. So what a method sees
 * depends on which methods ran before it. For example, TryLocalizeSkewBeam bails when IsVertical
 * is set, and TryLocalizeRotatedColumn needs it set. The skew fields (angle and centre) and slope
 * fields (axis, angle and centre) describe the rotation that takes the localized box back onto the
 * real, rotated or tilted host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RenvaRix.Core;

namespace RenvaRix.Revit.Creation
{
    public partial class RebarCreator
    {
        private partial class Ctx
        {
            /// <summary>
            /// Box corners in feet. They start as the bounding box and are replaced by a localized
            /// box when a skew, slope, slanted or rotated case is detected.
            /// </summary>
            public XYZ Min;
            public XYZ Max;
            /// <summary>
            /// Extents along X, Y and Z. Each method that moves Min/Max also updates the matching
            /// extent.
            /// </summary>
            public double Dx;
            public double Dy;
            public double Dz;
            /// <summary>
            /// Span is the longer plan side (or the curve length), width the shorter plan side,
            /// depth the Z extent. All are in feet.
            /// </summary>
            public double SpanFt;
            public double WidthFt;
            public double DepthFt;
            /// <summary>
            /// True when the span runs along X. Ties go to X.
            /// </summary>
            public bool SpansX;
            public bool IsVertical;
            public bool IsFlat;
            /// <summary>
            /// Span line endpoints. They stay null until a location curve or a skew localization
            /// supplies them.
            /// </summary>
            public XYZ SpanStart;
            public XYZ SpanEnd;
            public bool HasLocationCurve;
            /// <summary>
            /// Plan rotation about a vertical axis through SkewCenter. It is zero with a null
            /// centre when no skew applies.
            /// </summary>
            public double SkewAngle;
            public XYZ SkewCenter;
            /// <summary>
            /// Rotation by SlopeAngle about SlopeAxis through SlopeCenter. It is zero with null
            /// vectors when no slope applies.
            /// </summary>
            public double SlopeAngle;
            public XYZ SlopeAxis;
            public XYZ SlopeCenter;
            public readonly HashSet<ElementId> NoRotate = new HashSet<ElementId>();

            /// <summary>
            /// Classifies from the box alone. A 0.4×0.4×3 ft box gives 3 &gt; 0.4×1.5, so it is
            /// vertical. A 20×10×0.4 ft box gives 0.4 &lt; 0.5 and 0.4 &lt; 10×0.3, so it is flat.
            /// </summary>
            public Ctx(BoundingBoxXYZ bb)
            {
                Min = bb.Min;
                Max = bb.Max;
                Dx = Math.Abs(Max.X - Min.X);
                Dy = Math.Abs(Max.Y - Min.Y);
                Dz = Math.Abs(Max.Z - Min.Z);
                double longer = Math.Max(Dx, Dy);
                double shorter = Math.Min(Dx, Dy);
                IsVertical = Dz > longer * 1.5;
                IsFlat = Dz < 0.5 && Dz < shorter * 0.3;
                SpansX = Dx >= Dy;
                SpanFt = SpansX ? Dx : Dy;
                WidthFt = SpansX ? Dy : Dx;
                DepthFt = Dz;
                SpanStart = null;
                SpanEnd = null;
                HasLocationCurve = false;
            }

            /// <summary>
            /// Replaces the span with the host's location curve when it has one, or falls back to a
            /// centred box span when the curve is a stub. Non-family instances and point-located
            /// hosts leave every field untouched.
            /// </summary>
            public void ApplyLocationCurve(Element host)
            {
                if (!(host is FamilyInstance fi))
                    return;
                if (!(fi.Location is LocationCurve locCurve) || locCurve.Curve == null)
                    return;

                Curve curve = locCurve.Curve;
                XYZ start = curve.GetEndPoint(0);
                XYZ end = curve.GetEndPoint(1);
                // The endpoints and HasLocationCurve are set before the length check. A degenerate
                // curve therefore still records its endpoints, while the span stays at the box
                // value.
                SpanStart = start;
                SpanEnd = end;
                HasLocationCurve = true;

                XYZ dir = end - start;
                double length = dir.GetLength();
                if (length <= MIN_L)
                    return;

                SpanFt = length;
                double absX = Math.Abs(dir.X);
                double absY = Math.Abs(dir.Y);
                bool curveAlongX = absX > absY;
                double bboxSpan = curveAlongX ? Dx : Dy;

                // A stub curve much shorter than the bounding box would bunch the cage at one end.
                if (bboxSpan > MIN_L && length < 0.5 * bboxSpan)
                {
                    // Example: a box span of 20 ft with a 6 ft curve gives 6 < 10, so the span
                    // stays 20 ft. The span line is rebuilt along the box centreline at the bottom
                    // face, and HasLocationCurve is cleared.
                    SpansX = curveAlongX;
                    SpanFt = bboxSpan;
                    WidthFt = SpansX ? Dy : Dx;
                    double mid = SpansX ? (Min.Y + Max.Y) / 2.0 : (Min.X + Max.X) / 2.0;
                    SpanStart = SpansX ? new XYZ(Min.X, mid, Min.Z) : new XYZ(mid, Min.Y, Min.Z);
                    SpanEnd = SpansX ? new XYZ(Max.X, mid, Min.Z) : new XYZ(mid, Max.Y, Min.Z);
                    HasLocationCurve = false;
                    Logger.Warn($"ApplyLocationCurve: stub LocationCurve {length * 304.8:F0}mm « bbox {bboxSpan * 304.8:F0}mm along span — using bbox span (curve unreliable; would bunch cage at one end).");
                    return;
                }

                // The axis is switched only when the curve's X and Y components differ by more
                // than 0.5 ft. A near-diagonal direction such as (3, 3.2) keeps the box
                // orientation.
                if (curveAlongX != SpansX && Math.Abs(absX - absY) > 0.5)
                {
                    SpansX = curveAlongX;
                    WidthFt = SpansX ? Dy : Dx;
                }

                // Trims the box along the span axis to the curve's endpoint extent while the cross
                // axis and Z keep their box values. SpanFt stays the full 3D curve length, so it
                // can exceed Dx or Dy when the curve also runs sideways or rises.
                if (SpansX)
                {
                    double minX = Math.Min(start.X, end.X);
                    double maxX = Math.Max(start.X, end.X);
                    Min = new XYZ(minX, Min.Y, Min.Z);
                    Max = new XYZ(maxX, Max.Y, Max.Z);
                    Dx = maxX - minX;
                    return;
                }

                double minY = Math.Min(start.Y, end.Y);
                double maxY = Math.Max(start.Y, end.Y);
                Min = new XYZ(Min.X, minY, Min.Z);
                Max = new XYZ(Max.X, maxY, Max.Z);
                Dy = maxY - minY;
            }

            /// <summary>
            /// Returns the first positive double found among the depth names, in the order listed.
            /// A result of 0 means no usable parameter, and callers treat that as unknown.
            /// </summary>
            private static double SymbolDepthFt(FamilyInstance fi)
            {
                if (fi?.Symbol == null)
                    return 0.0;
                foreach (string name in new[] { "d", "Depth", "h", "Height" })
                {
                    Parameter p = fi.Symbol.LookupParameter(name);
                    if (p != null && p.StorageType == StorageType.Double && p.AsDouble() > 1e-6)
                        return p.AsDouble();
                }
                return 0.0;
            }

            /// <summary>
            /// Same lookup as SymbolDepthFt, but over width names. A result of 0 means not found.
            /// </summary>
            private static double SymbolWidthFt(FamilyInstance fi)
            {
                if (fi?.Symbol == null)
                    return 0.0;
                foreach (string name in new[] { "b", "Width", "w", "bf" })
                {
                    Parameter p = fi.Symbol.LookupParameter(name);
                    if (p != null && p.StorageType == StorageType.Double && p.AsDouble() > 1e-6)
                        return p.AsDouble();
                }
                return 0.0;
            }

            /// <summary>
            /// When the box is more than 2 mm taller than the symbol depth, keeps the top face and
            /// moves the soffit up. Example: Dz 1.5 ft with depth 1.0 ft gives Min.Z = Max.Z − 1.0.
            /// Returns true only when this change is made.
            /// </summary>
            public bool FlatBeamTrueDepth(Element host)
            {
                if (!(host is FamilyInstance fi))
                    return false;
                double symDepth = SymbolDepthFt(fi);
                if (symDepth <= 1e-6)
                    return false;
                // Tolerance of 2 mm.
                if (Dz <= symDepth + 2.0 * MM2FT)
                    return false;

                double oldSoffitMm = Min.Z * 304.8;
                double oldDzMm = Dz * 304.8;
                Min = new XYZ(Min.X, Min.Y, Max.Z - symDepth);
                Dz = symDepth;
                DepthFt = symDepth;
                // The box is now as tall as the symbol depth, so the vertical test no longer
                // applies. Flatness is recomputed against the unchanged plan extents.
                IsVertical = false;
                IsFlat = Dz < 0.5 && Dz < Math.Min(Dx, Dy) * 0.3;
                Logger.Info($"  Flat-beam depth re-anchor: AABB Dz {oldDzMm:F0}mm → symbol depth {symDepth * 304.8:F0}mm; " +
                            $"soffit raised from Z={oldSoffitMm:F0}mm to {Min.Z * 304.8:F0}mm (top face fixed). " +
                            $"If this beam is slab-attached/joined, verify — this path assumes bare beam.");
                return true;
            }

            /// <summary>
            /// Slope fields are cleared first, so a host that is not a straight sloped beam leaves
            /// no earlier rotation behind. Only straight Line curves are handled.
            /// </summary>
            public void ApplyBeamSlope(Element host)
            {
                SlopeAngle = 0.0;
                SlopeAxis = null;
                SlopeCenter = null;
                if (!(host is FamilyInstance fi))
                    return;
                if (!(fi.Location is LocationCurve locCurve) || !(locCurve.Curve is Line line))
                    return;

                XYZ start = line.GetEndPoint(0);
                XYZ end = line.GetEndPoint(1);
                double dz = end.Z - start.Z;
                double rise = Math.Abs(dz);
                XYZ plan = new XYZ(end.X - start.X, end.Y - start.Y, 0.0);
                double run = plan.GetLength();
                // A zero plan run means a vertical curve, which has no beam slope to describe.
                if (run < 1e-6)
                    return;
                // Less than 2 mm of rise counts as flat.
                if (rise < 2.0 * MM2FT)
                {
                    // A near-level beam gets only the depth correction, and SlopeAngle stays 0.
                    FlatBeamTrueDepth(host);
                    return;
                }

                // Example: a 1 ft rise over a 10 ft run gives about 0.0997 rad, about 5.7°.
                double angle = Math.Atan2(rise, run);
                double trueDepth = SymbolDepthFt(fi);
                // The box of a sloped beam is rise + depth/cos(angle) tall, so depth = (Dz −
                // rise)·cos(angle). Example: depth 2 ft at 5.7° gives a box Dz of about 3.01 ft,
                // which solves back to 2.0 ft.
                if (trueDepth <= 1e-6)
                    trueDepth = (Dz - rise) * Math.Cos(angle);
                if (trueDepth <= 1e-6)
                    return;

                // Re-centres the box on its mid-height, so the local box is the beam laid level
                // about its centre.
                double midZ = (Min.Z + Max.Z) / 2.0;
                Min = new XYZ(Min.X, Min.Y, midZ - trueDepth / 2.0);
                Max = new XYZ(Max.X, Max.Y, midZ + trueDepth / 2.0);
                Dz = trueDepth;
                DepthFt = trueDepth;
                IsVertical = false;
                IsFlat = Dz < 0.5 && Dz < Math.Min(Dx, Dy) * 0.3;

                // planDir is made to point toward the higher end. The horizontal axis planDir × Z
                // then tilts planDir upward under a positive right-hand rotation by SlopeAngle.
                XYZ planDir = plan.Normalize();
                if (dz < 0.0)
                    planDir = planDir.Negate();
                SlopeAxis = planDir.CrossProduct(XYZ.BasisZ).Normalize();
                SlopeCenter = new XYZ((Min.X + Max.X) / 2.0, (Min.Y + Max.Y) / 2.0, midZ);
                SlopeAngle = angle;
                Logger.Info($"  Ramped beam: rise={rise * 304.8:F0}mm over {run * 304.8:F0}mm " +
                            $"→ slope {angle * 180.0 / Math.PI:F1}°, true depth {trueDepth * 304.8:F0}mm.");
            }

            /// <summary>
            /// Finds the true length and width of a beam that runs diagonally in plan. It rebuilds
            /// an X-aligned box around the original centre and returns the plan angle, or false
            /// when it cannot.
            /// </summary>
            public bool TryLocalizeSkewBeam(Element host)
            {
                bool verbose = DevMode.IsEnabled;
                SkewAngle = 0.0;
                SkewCenter = null;
                if (!(host is FamilyInstance fi))
                    return false;
                if (!(fi.Location is LocationCurve locCurve) || !(locCurve.Curve is Line line))
                {
                    if (verbose)
                        Logger.Info("  SkewBeam: bail — no Line LocationCurve.");
                    return false;
                }
                if (IsVertical)
                {
                    if (verbose)
                        Logger.Info("  SkewBeam: bail — IsVertical.");
                    return false;
                }

                XYZ start = line.GetEndPoint(0);
                XYZ end = line.GetEndPoint(1);
                XYZ dir = new XYZ(end.X - start.X, end.Y - start.Y, 0.0);
                double planLength = dir.GetLength();
                if (planLength < MIN_L)
                {
                    if (verbose)
                        Logger.Info("  SkewBeam: bail — degenerate curve.");
                    return false;
                }

                // cos and sin are absolute values, so the solve below works on a positive
                // first-quadrant angle. The signed direction is kept in dir for SkewAngle.
                dir = dir.Normalize();
                double cos = Math.Abs(dir.X);
                double sin = Math.Abs(dir.Y);
                // A direction within about 1° of either axis already fits its box, so it is left
                // unskewed.
                if (cos < 0.0175 || sin < 0.0175)
                {
                    if (verbose)
                        Logger.Info($"  SkewBeam: bail — near-axis (c={cos:F3} sN={sin:F3} < {0.0175}).");
                    return false;
                }

                double length, width;
                // A rotated L×W rectangle has box sides Dx = L·cos + W·sin and Dy = L·sin + W·cos.
                // Solving these gives the lines below. Example: at 30° with L 20 and W 1, Dx 17.82
                // and Dy 10.866 return L ≈ 20.
                double det = cos * cos - sin * sin;
                if (Math.Abs(det) > 0.02)
                {
                    length = (Dx * cos - Dy * sin) / det;
                    width = (Dy * cos - Dx * sin) / det;
                }
                else
                {
                    // Near 45° the determinant vanishes, so the curve's plan length is used as L.
                    // W comes from whichever box equation divides by the larger of sin and cos.
                    length = planLength;
                    width = sin >= cos ? (Dx - length * cos) / sin : (Dy - length * sin) / cos;
                }

                double symWidth = SymbolWidthFt(fi);
                if (verbose)
                {
                    Logger.Info($"  SkewBeam solve: Dx={Dx * 304.8:F0} Dy={Dy * 304.8:F0} c={cos:F3} sN={sin:F3} " +
                                $"det={det:F3} → L={length * 304.8:F0}mm W={width * 304.8:F0}mm symW={symWidth * 304.8:F0}mm");
                }
                // A positive symbol width replaces the solved values outright, and length reverts
                // to the curve's plan length.
                if (symWidth > 1e-6)
                {
                    width = symWidth;
                    length = planLength;
                }

                if (length <= MIN_L || width <= MIN_L || double.IsNaN(length) || double.IsNaN(width) ||
                    double.IsInfinity(length) || double.IsInfinity(width))
                {
                    if (verbose)
                        Logger.Info($"  SkewBeam: bail — L/W invalid (L={length * 304.8:F0} W={width * 304.8:F0}).");
                    return false;
                }

                // The new box is centred on the old plan centre with X along the beam. Z, Dz and
                // DepthFt are unchanged, and the span line runs along the centreline at the bottom
                // face.
                double cx = (Min.X + Max.X) / 2.0;
                double cy = (Min.Y + Max.Y) / 2.0;
                double bottomZ = Min.Z;
                double topZ = Max.Z;
                Min = new XYZ(cx - length / 2.0, cy - width / 2.0, bottomZ);
                Max = new XYZ(cx + length / 2.0, cy + width / 2.0, topZ);
                Dx = length;
                Dy = width;
                IsFlat = Dz < 0.5 && Dz < Math.Min(length, width) * 0.3;
                SpanFt = length;
                WidthFt = width;
                SpansX = true;
                HasLocationCurve = true;
                SpanStart = new XYZ(Min.X, cy, bottomZ);
                SpanEnd = new XYZ(Max.X, cy, bottomZ);
                // Signed plan angle of the beam in (−π, π], measured from +X.
                SkewAngle = Math.Atan2(dir.Y, dir.X);
                SkewCenter = new XYZ(cx, cy, bottomZ);
                return true;
            }

            /// <summary>
            /// Handles raked columns with a straight location line. It builds a local vertical box
            /// standing on the lower endpoint and a slope rotation that tilts it onto the real
            /// axis. Both skew and slope are reset first.
            /// </summary>
            public bool TryLocalizeSlantedColumn(Element host)
            {
                SkewAngle = 0.0;
                SkewCenter = null;
                SlopeAngle = 0.0;
                SlopeAxis = null;
                SlopeCenter = null;
                if (!(host is FamilyInstance fi))
                    return false;
                if (fi.StructuralType != StructuralType.Column)
                    return false;
                if (!(fi.Location is LocationCurve locCurve) || !(locCurve.Curve is Line line))
                    return false;

                XYZ bottom = line.GetEndPoint(0);
                XYZ top = line.GetEndPoint(1);
                XYZ axis = top - bottom;
                double axialLength = axis.GetLength();
                if (axialLength < 0.05)
                    return false;

                XYZ axisDir = axis.Normalize();
                // Orients the axis upward and swaps the endpoints so that bottom is always the
                // lower end.
                if (axisDir.Z < 0.0)
                {
                    axisDir = axisDir.Negate();
                    XYZ swap = bottom;
                    bottom = top;
                    top = swap;
                }

                // The clamp keeps Acos defined when rounding pushes Z slightly outside [−1, 1]. A
                // rake under about 1° is treated as vertical.
                double rake = Math.Acos(Math.Max(-1.0, Math.Min(1.0, axisDir.Z)));
                if (rake < 0.0175)
                    return false;

                double secW, secD;
                // Without section parameters, only circular-looking names continue, with the
                // diameter taken from the bounding box. Rectangular sections without parameters
                // are rejected.
                if (!TryColumnSection(fi.Symbol, out secW, out secD))
                {
                    if (!NameLooksCircular(fi.Symbol))
                        return false;
                    double bboxXmm = (Max.X - Min.X) * 304.8;
                    double bboxYmm = (Max.Y - Min.Y) * 304.8;
                    double diaMm = SlantedCylinderDiameterMm(bboxXmm, bboxYmm, axisDir, axialLength * 304.8);
                    if (diaMm <= 1.0)
                        return false;
                    secW = secD = diaMm / 304.8;
                }
                else if (NameLooksCircular(fi.Symbol))
                {
                    // Each alternative must beat the current best by more than 2 mm. Example:
                    // reported 600 mm, slant 520 mm and name 500 mm give 500 mm from the type
                    // name, and a warning is logged.
                    double reportedMm = Math.Max(secW, secD) * 304.8;
                    double bestMm = reportedMm;
                    string source = "TryColumnSection";
                    double bboxXmm = (Max.X - Min.X) * 304.8;
                    double bboxYmm = (Max.Y - Min.Y) * 304.8;
                    double slantMm = SlantedCylinderDiameterMm(bboxXmm, bboxYmm, axisDir, axialLength * 304.8);
                    if (slantMm > 1.0 && slantMm < bestMm - 2.0)
                    {
                        bestMm = slantMm;
                        source = "slant-inversion";
                    }
                    double? nameMm = TryParseColumnDiaFromNameLocal(fi);
                    if (nameMm.HasValue && nameMm.Value > 1.0 && nameMm.Value < bestMm - 2.0)
                    {
                        bestMm = nameMm.Value;
                        source = "type name";
                    }
                    if (bestMm < reportedMm - 2.0)
                    {
                        Logger.Warn($"TryLocalizeSlantedColumn {host.Id}: circular section {reportedMm:F0}mm from TryColumnSection is inflated by the {rake * 180.0 / Math.PI:F1}° rake — using {bestMm:F0}mm from {source}. " +
                                    $"Cage radius corrected by {(reportedMm - bestMm) / 2.0:F0}mm.");
                        secW = secD = bestMm / 304.8;
                    }
                }

                // The local box stands on the bottom endpoint and rises by the axial length, so
                // SpanFt and WidthFt describe the cross-section.
                double baseX = bottom.X;
                double baseY = bottom.Y;
                double baseZ = bottom.Z;
                Min = new XYZ(baseX - secW / 2.0, baseY - secD / 2.0, baseZ);
                Max = new XYZ(baseX + secW / 2.0, baseY + secD / 2.0, baseZ + axialLength);
                Dx = secW;
                Dy = secD;
                Dz = axialLength;
                SpansX = secW >= secD;
                SpanFt = Math.Max(secW, secD);
                WidthFt = Math.Min(secW, secD);
                DepthFt = axialLength;
                IsVertical = true;
                IsFlat = false;

                // The frame's Z follows the column axis, and X comes from the instance X projected
                // square to it. The fallbacks are the projected instance Y, then the horizontal
                // direction square to the lean.
                XYZ frameZ = axisDir;
                XYZ instanceX = null;
                try
                {
                    instanceX = fi.GetTransform()?.BasisX;
                }
                catch
                {
                    instanceX = null;
                }
                XYZ frameX = ProjectPerp(instanceX, frameZ);
                if (frameX == null)
                {
                    XYZ instanceY = null;
                    try
                    {
                        instanceY = fi.GetTransform()?.BasisY;
                    }
                    catch
                    {
                        instanceY = null;
                    }
                    XYZ projectedY = ProjectPerp(instanceY, frameZ);
                    if (projectedY != null)
                        frameX = frameZ.CrossProduct(projectedY).Normalize();
                }
                if (frameX == null)
                {
                    XYZ planDir = new XYZ(axisDir.X, axisDir.Y, 0.0);
                    frameX = planDir.GetLength() > 1e-9
                        ? XYZ.BasisZ.CrossProduct(planDir.Normalize()).Normalize()
                        : XYZ.BasisX;
                }
                // Z × X completes a right-handed frame.
                XYZ frameY = frameZ.CrossProduct(frameX).Normalize();

                // The frame vectors are the columns of a rotation matrix R. Its trace equals 1 +
                // 2·cos(angle), which gives the frame rotation angle.
                double trace = frameX.X + frameY.Y + frameZ.Z;
                double cosAngle = Math.Max(-1.0, Math.Min(1.0, (trace - 1.0) / 2.0));
                // A near-zero sine leaves the antisymmetric part of R too small to give an axis.
                // The rotation then tilts about Z × planDir by the rake, which leans vertical
                // toward the column's plan direction.
                if (Math.Sqrt(Math.Max(0.0, 1.0 - cosAngle * cosAngle)) < 1e-6)
                {
                    XYZ planDir = new XYZ(axisDir.X, axisDir.Y, 0.0);
                    if (planDir.GetLength() < 1e-9)
                        return false;
                    SlopeAxis = XYZ.BasisZ.CrossProduct(planDir.Normalize()).Normalize();
                    SlopeAngle = rake;
                }
                else
                {
                    // The axis comes from R's antisymmetric part: (R32 − R23, R13 − R31, R21 −
                    // R12).
                    SlopeAxis = new XYZ(frameY.Z - frameZ.Y, frameZ.X - frameX.Z, frameX.Y - frameY.X).Normalize();
                    SlopeAngle = Math.Acos(cosAngle);
                }
                // The rotation pivots at the base endpoint, where the local box sits.
                SlopeCenter = new XYZ(baseX, baseY, baseZ);
                Logger.Info($"  Slanted column: rake {rake * 180.0 / Math.PI:F1}° from vertical, " +
                            $"frame-rotation {SlopeAngle * 180.0 / Math.PI:F1}°, axial {axialLength * 304.8:F0}mm, " +
                            $"section {secW * 304.8:F0}×{secD * 304.8:F0}mm.");
                return true;
            }

            /// <summary>
            /// Looks for a diameter first, then a radius (doubled), then a width together with a
            /// depth. Returns false with both outputs 0 when no complete set of positive doubles is
            /// found.
            /// </summary>
            private bool TryColumnSection(FamilySymbol sym, out double wFt, out double depFt)
            {
                wFt = 0.0;
                depFt = 0.0;
                if (sym == null)
                    return false;

                foreach (string name in new[] { "D", "Diameter", "Column Diameter", "Section Diameter" })
                {
                    Parameter p = sym.LookupParameter(name);
                    if (p != null && p.StorageType == StorageType.Double && p.AsDouble() > 1e-6)
                    {
                        wFt = depFt = p.AsDouble();
                        return true;
                    }
                }
                foreach (string name in new[] { "r", "Radius", "Column Radius", "Section Radius" })
                {
                    Parameter p = sym.LookupParameter(name);
                    if (p != null && p.StorageType == StorageType.Double && p.AsDouble() > 1e-6)
                    {
                        wFt = depFt = 2.0 * p.AsDouble();
                        return true;
                    }
                }

                double? width = null;
                double? depth = null;
                foreach (string name in new[] { "b", "Width", "w" })
                {
                    Parameter p = sym.LookupParameter(name);
                    if (p != null && p.StorageType == StorageType.Double && p.AsDouble() > 1e-6)
                    {
                        width = p.AsDouble();
                        break;
                    }
                }
                foreach (string name in new[] { "d", "Depth", "h" })
                {
                    Parameter p = sym.LookupParameter(name);
                    if (p != null && p.StorageType == StorageType.Double && p.AsDouble() > 1e-6)
                    {
                        depth = p.AsDouble();
                        break;
                    }
                }
                if (width.HasValue && depth.HasValue)
                {
                    wFt = width.Value;
                    depFt = depth.Value;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Removes the component of v along axis, which callers pass as a unit vector. Returns
            /// null for a null v, or when v is parallel to the axis or the length is NaN.
            /// </summary>
            private static XYZ ProjectPerp(XYZ v, XYZ axis)
            {
                if (v == null)
                    return null;
                XYZ perp = v - axis.Multiply(v.DotProduct(axis));
                if (!(perp.GetLength() > 1e-6))
                    return null;
                return perp.Normalize();
            }

            /// <summary>
            /// Scans the type name, then the family name, for runs of two to four digits. It
            /// returns the first value in 100–3000 as millimetres. Example: a name with "12-600"
            /// rejects 12 and returns 600. Exceptions give null.
            /// </summary>
            private static double? TryParseColumnDiaFromNameLocal(FamilyInstance fi)
            {
                try
                {
                    string typeName = fi?.Symbol?.Name ?? string.Empty;
                    string familyName = fi?.Symbol?.Family?.Name ?? string.Empty;
                    foreach (string s in new[] { typeName, familyName })
                    {
                        for (Match m = Regex.Match(s, @"(\d{2,4})"); m.Success; m = m.NextMatch())
                        {
                            if (double.TryParse(m.Groups[1].Value, out double mm) && mm >= 100.0 && mm <= 3000.0)
                                return mm;
                        }
                    }
                }
                catch
                {
                }
                return null;
            }

            /// <summary>
            /// Lowercased substring match against the tokens, on either the family name or the type
            /// name.
            /// </summary>
            private static bool NameLooksCircular(FamilySymbol sym)
            {
                if (sym == null)
                    return false;
                string familyName = (sym.Family?.Name ?? string.Empty).ToLowerInvariant();
                string typeName = (sym.Name ?? string.Empty).ToLowerInvariant();
                foreach (string token in new[] { "circ", "round", "circular", "ø", "dia" })
                {
                    if (familyName.Contains(token) || typeName.Contains(token))
                        return true;
                }
                return false;
            }

            /// <summary>
            /// A tilted cylinder of length L and diameter d spans L·|u| + d·√(1 − u²) along each
            /// plan axis, which is solved here for d. Example: axis (0.5, 0, 0.866), L 3000, box Y
            /// 500 gives 500 mm via the Y side, because sinY ≥ sinX.
            /// </summary>
            private static double SlantedCylinderDiameterMm(double dxMm, double dyMm, XYZ du, double Lmm)
            {
                double sinX = Math.Sqrt(Math.Max(0.0, 1.0 - du.X * du.X));
                double sinY = Math.Sqrt(Math.Max(0.0, 1.0 - du.Y * du.Y));
                double fromX = sinX > 0.001 ? (dxMm - Lmm * Math.Abs(du.X)) / sinX : double.NaN;
                double fromY = sinY > 0.001 ? (dyMm - Lmm * Math.Abs(du.Y)) / sinY : double.NaN;
                double dia = sinX >= sinY ? fromX : fromY;
                // If the preferred side gives no positive value, the other side is tried. If that
                // also fails, the smaller box side is used.
                if (double.IsNaN(dia) || dia <= 0.0)
                    dia = double.IsNaN(fromY) ? fromX : fromY;
                if (double.IsNaN(dia) || dia <= 0.0)
                    dia = Math.Min(dxMm, dyMm);
                return dia;
            }

            /// <summary>
            /// Handles vertical point-placed columns turned off a quarter turn. It recovers the
            /// section from the rotated box and records the leftover angle as the skew.
            /// </summary>
            public bool TryLocalizeRotatedColumn(Element host)
            {
                SkewAngle = 0.0;
                SkewCenter = null;
                if (!IsVertical)
                    return false;
                if (host is Wall)
                    return false;
                if (!(host is FamilyInstance fi))
                    return false;
                if (!(fi.Location is LocationPoint locPoint))
                    return false;

                double quarter = Math.PI / 2.0;
                // Residual from the nearest multiple of 90°, in [−45°, 45°]. Example: a rotation
                // of 100° gives a residual of 10°.
                double residual = locPoint.Rotation - Math.Round(locPoint.Rotation / quarter) * quarter;
                if (Math.Abs(residual) < 0.0175)
                    return false;

                double cos = Math.Abs(Math.Cos(residual));
                double sin = Math.Abs(Math.Sin(residual));
                double det = cos * cos - sin * sin;
                double width, depth;
                // Near 45° the box equations are unstable. The symbol section is used instead,
                // swapped for odd quarter turns, and must reproduce the box within 25 mm in one of
                // its two orientations.
                if (Math.Abs(det) <= 0.02)
                {
                    double symW, symD;
                    if (!TryColumnSection(fi.Symbol, out symW, out symD))
                        return false;
                    bool quarterTurned = (int)Math.Round(locPoint.Rotation / quarter) % 2 != 0;
                    width = quarterTurned ? symD : symW;
                    depth = quarterTurned ? symW : symD;
                    // Tolerance of 25 mm.
                    double tol = 25.0 * MM2FT;
                    double fitX = width * cos + depth * sin;
                    double fitY = width * sin + depth * cos;
                    if (Math.Abs(fitX - Dx) > tol || Math.Abs(fitY - Dy) > tol)
                    {
                        double swap = width;
                        width = depth;
                        depth = swap;
                        fitX = width * cos + depth * sin;
                        fitY = width * sin + depth * cos;
                        if (Math.Abs(fitX - Dx) > tol || Math.Abs(fitY - Dy) > tol)
                            return false;
                    }
                }
                else
                {
                    // Same inversion as the skew beam: Dx = w·cos + d·sin and Dy = w·sin + d·cos.
                    width = (Dx * cos - Dy * sin) / det;
                    depth = (Dy * cos - Dx * sin) / det;
                }

                if (width <= MIN_L || depth <= MIN_L || double.IsNaN(width) || double.IsNaN(depth) ||
                    double.IsInfinity(width) || double.IsInfinity(depth))
                    return false;

                // Re-centres the box on the original plan centre with Z unchanged. The signed
                // residual becomes the skew about the bottom centre.
                double cx = (Min.X + Max.X) / 2.0;
                double cy = (Min.Y + Max.Y) / 2.0;
                double bottomZ = Min.Z;
                double topZ = Max.Z;
                Min = new XYZ(cx - width / 2.0, cy - depth / 2.0, bottomZ);
                Max = new XYZ(cx + width / 2.0, cy + depth / 2.0, topZ);
                Dx = width;
                Dy = depth;
                SpansX = width >= depth;
                SpanFt = Math.Max(width, depth);
                WidthFt = Math.Min(width, depth);
                SkewAngle = residual;
                SkewCenter = new XYZ(cx, cy, bottomZ);
                return true;
            }
        }
    }
}
