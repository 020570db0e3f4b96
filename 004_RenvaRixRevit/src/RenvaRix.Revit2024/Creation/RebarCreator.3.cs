/*
 * Builds a per-host geometry snapshot for placing rebar, plus helpers that spread link stacks
 * along a row, build shape-driven bars and record cage positions. Ctx starts from an element's
 * bounding box, which fixes the extents, the vertical or flat flags and which plan axis is the
 * span. Its other methods then refine that box in place from the element's location curve or point
 * and from its type parameters. The refinements can re-express the box in the element's own frame,
 * recording a skew about vertical or a slope about a tilted axis so the box can later be rotated
 * back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RenvaRix.Core;

namespace RenvaRix.Revit.Creation
{
    public partial class RebarCreator
    {
        /// <summary>
        /// Spreads count link stacks evenly over spreadFt, stepping along X when alongX is set and
        /// along Y otherwise. The same direction, scope and cage are passed to every LinkStack
        /// call. Example: count 4 and spreadFt 3 give a step of 1, so stacks land at start, +1, +2
        /// and +3.
        /// </summary>
        private void PlaceLinkRow(double startX, double startY, XYZ nrmDir , int count , double spreadFt , bool alongX , ref RebarCreator.LinkStackScope scope , ref RebarCreator.LinkStackCage cage )
        {
            if (count < 1) { return; }
            // A single stack gets step 0, which avoids dividing by zero and places it at the start
            // point. A count below 1 has already returned with nothing placed.
            double step = count > 1 ? spreadFt / (count - 1) : 0;
            for (int i = 0; i < count; i++)
            {
                double x = alongX ? startX + i * step : startX;
                double y = alongX ? startY : startY + i * step;
                LinkStack(x, y, nrmDir, ref scope , ref cage );
            }
        }
 /// <summary>
 /// Builds one bar from the given curves, using the shape registered for scope.sc. Any exception
 /// from MakeLink is logged with the mark and shape code and turned into a null return, so callers
 /// must check for null.
 /// </summary>
 private Rebar BuildShapeDriven(System.Collections.Generic.IList<Autodesk.Revit.DB.Curve> cvs, Autodesk.Revit.DB.XYZ normal , ref RebarCreator.ShapeScope scope )
 {
     Autodesk.Revit.DB.Structure.RebarShape shape;
     // The lookup's result is ignored: when scope.sc has no entry, shape keeps its default null
     // and is still passed to MakeLink.
     scope.shapes.TryGetValue(scope.sc, out shape);
     try
     {
         return MakeLink(scope.host, scope.bType, shape, cvs, normal, scope.sc);
     }
     catch (Exception ex)
     {
         Logger.Warn("PlaceFoundationRange5: " + scope.mark + " BuildShapeDriven SC-" + scope.sc + " threw: " + ex.Message);
         return null;
     }
 }

        // Adds one (x, y, direction-to-centre) position to the positions list.
        private static void AddPosition(double px, double py, ref RebarCreator.PositionScope scope , ref RebarCreator.CentreScope centre )
        {
            // Plan vector from the point to the centre, with z forced to 0. Example: centre (2, 2)
            // and point (0, 2) give (2, 0, 0), which normalizes to +X.
            XYZ dirToCenter = new XYZ(centre.xCen - px, centre.yCen - py, 0);
            // A point within 0.001 ft of the centre has no usable direction, so +X is used, which
            // gives every stored entry a unit vector.
            if (dirToCenter.GetLength() < 0.001) dirToCenter = XYZ.BasisX;
            else dirToCenter = dirToCenter.Normalize();
            scope.positions.Add((px, py, dirToCenter));
        }

        /// <summary>
        /// Local Element-Host Context snapshot. Carries the host's
        /// bounding-box anchor, the resolved span/width/depth
        /// dimensions, and a rotation-exclusion set. The
        /// <see cref="ApplyLocationCurve"/> helper and the localizers
        /// mutate the snapshot in place so the caller's host element
        /// isn't touched.
        /// </summary>
        private partial class Ctx
        {
            public XYZ Min;
            public XYZ Max;
            /// <summary>
            /// Absolute box extents in feet (logs multiply by 304.8 to get mm). The localizers
            /// overwrite them with section or local-frame sizes.
            /// </summary>
            public double Dx, Dy, Dz;
            /// <summary>
            /// SpanFt is the longer plan extent and WidthFt the shorter; DepthFt is vertical. The
            /// refinement methods reassign these, so they can differ from the raw box.
            /// </summary>
            public double SpanFt, WidthFt, DepthFt;
            public bool SpansX;
            public bool IsVertical, IsFlat;
            /// <summary>
            /// Null until ApplyLocationCurve or TryLocalizeSkewBeam sets the span endpoints.
            /// </summary>
            public XYZ SpanStart;
            public XYZ SpanEnd;
            /// <summary>
            /// True only while SpanStart and SpanEnd come from the element's own curve, or from the
            /// skew localization. The stub-curve fallback clears it.
            /// </summary>
            public bool HasLocationCurve;

            // Skewed-beam / rotated-column localization — see
            // TryLocalizeSkewBeam and TryLocalizeRotatedColumn.
            // SkewAngle != 0 signals that the box has been re-expressed
            // in the element's local frame (length along +X, width
            // along +Y), rotated by SkewAngle about the vertical line
            // through SkewCenter.
            public double SkewAngle;
            public XYZ SkewCenter;             // (x, y) centre; z taken from Min

            // Ramped-beam / slanted-column localization (ApplyBeamSlope,
            // TryLocalizeSlantedColumn). Distinct from SkewAngle: here the
            // longitudinal axis is inclined, so the rotation is about
            // SlopeAxis rather than about vertical. SlopeAngle == 0
            // means "no slope rotation".
            public double SlopeAngle;          // radians
            public XYZ    SlopeAxis;           // unit rotation axis
            public XYZ    SlopeCenter;         // point on the rotation axis
            // Columns can be slanted (raked) too — same rotation, about
            // a line through the footpoint.

            public readonly HashSet<ElementId> NoRotate = new HashSet<ElementId>();

            /// <summary>
            /// Classifies the box by ratios. Example: 10 × 1 × 2 ft is neither vertical (2 is not
            /// above 15) nor flat (2 is not under 0.5), spans X, SpanFt 10, WidthFt 1. A 1 × 1 × 10
            /// column is vertical; a 20 × 10 × 0.4 slab is flat. Equal plan sides count as spanning
            /// X.
            /// </summary>
            public Ctx(BoundingBoxXYZ bb)
            {
                Min = bb.Min;
                Max = bb.Max;
                // Abs keeps the extents positive even if Min and Max are not ordered.
                Dx = Math.Abs(Max.X - Min.X);
                Dy = Math.Abs(Max.Y - Min.Y);
                Dz = Math.Abs(Max.Z - Min.Z);
                double planMax = Math.Max(Dx, Dy);
                double planMin = Math.Min(Dx, Dy);
                IsVertical = Dz > planMax * 1.5;
                IsFlat = Dz < 0.5 && Dz < planMin * 0.3;
                SpansX = Dx >= Dy;
                SpanFt = SpansX ? Dx : Dy;
                WidthFt = SpansX ? Dy : Dx;
                DepthFt = Dz;
                SpanStart = null;
                SpanEnd = null;
                HasLocationCurve = false;
            }

            /// <summary>
            /// Uses the instance's LocationCurve, when it has one, to set the span endpoints and
            /// span length, and may flip the span axis and clip the box to the curve's ends.
            /// Non-curve hosts leave the snapshot unchanged.
            /// </summary>
            public void ApplyLocationCurve(Element host)
            {
                if (!(host is FamilyInstance fi)) return;
                if (!(fi.Location is LocationCurve lc) || lc.Curve == null) return;

                Curve curve = lc.Curve;
                XYZ p0 = curve.GetEndPoint(0);
                XYZ p1 = curve.GetEndPoint(1);
                SpanStart = p0;
                SpanEnd = p1;
                HasLocationCurve = true;

                XYZ dir = p1 - p0;
                double len = dir.GetLength();
                // A curve no longer than MIN_L keeps its endpoints but leaves the box-derived span
                // and extents in place.
                if (len <= MIN_L) return;

                SpanFt = len;
                double absX = Math.Abs(dir.X);
                double absY = Math.Abs(dir.Y);
                // Dominant plan axis of the curve; an exact tie counts as Y because the test is
                // strict.
                bool curveAlongX = absX > absY;
                double bboxSpan = curveAlongX ? Dx : Dy;

                // A location curve much shorter than the box is a stub;
                // trust the bounding box instead.
                if (bboxSpan > MIN_L && len < 0.5 * bboxSpan)
                {
                    // Rebuilds the span endpoints along the box centreline at soffit height.
                    // Example: a 2 ft curve in a box 10 ft long on that axis is under half of it,
                    // so the span becomes 10 ft.
                    SpansX = curveAlongX;
                    SpanFt = bboxSpan;
                    WidthFt = SpansX ? Dy : Dx;
                    double mid = SpansX ? (Min.Y + Max.Y) / 2 : (Min.X + Max.X) / 2;
                    SpanStart = SpansX ? new XYZ(Min.X, mid, Min.Z) : new XYZ(mid, Min.Y, Min.Z);
                    SpanEnd = SpansX ? new XYZ(Max.X, mid, Min.Z) : new XYZ(mid, Max.Y, Min.Z);
                    HasLocationCurve = false;
                    Logger.Warn(string.Format("ApplyLocationCurve: stub LocationCurve {0:F0}mm « bbox {1:F0}mm along span — using bbox span (curve unreliable; would bunch cage at one end).", len * 304.8, bboxSpan * 304.8));
                    return;
                }

                // The axis flips only when the curve's X and Y components differ by more than 0.5
                // ft. Example: a curve of (6, 1) forces X even if the box is deeper in Y. SpanFt
                // stays the curve length set above.
                if (curveAlongX != SpansX && Math.Abs(absX - absY) > 0.5)
                {
                    SpansX = curveAlongX;
                    WidthFt = SpansX ? Dy : Dx;
                }

                // Clips the box on the span axis to the curve's end coordinates so the box length
                // matches the curve; the other two axes are left alone.
                if (SpansX)
                {
                    double minX = Math.Min(p0.X, p1.X);
                    double maxX = Math.Max(p0.X, p1.X);
                    Min = new XYZ(minX, Min.Y, Min.Z);
                    Max = new XYZ(maxX, Max.Y, Max.Z);
                    Dx = maxX - minX;
                    return;
                }

                double minY = Math.Min(p0.Y, p1.Y);
                double maxY = Math.Max(p0.Y, p1.Y);
                Min = new XYZ(Min.X, minY, Min.Z);
                Max = new XYZ(Max.X, maxY, Max.Z);
                Dy = maxY - minY;
            }

            /// <summary>
            /// Returns the first listed type parameter that is a positive length, tried in the
            /// order shown, or 0 when none is found.
            /// </summary>
            private static double SymbolDepthFt(FamilyInstance fi)
            {
                if (fi?.Symbol == null) return 0;
                foreach (string name in new[] { "d", "Depth", "h", "Height" })
                {
                    Parameter p = fi.Symbol.LookupParameter(name);
                    if (p != null && p.StorageType == StorageType.Double && p.AsDouble() > 1e-6)
                        return p.AsDouble();
                }
                return 0;
            }

            /// <summary>
            /// Same search as the depth helper, over width-style parameter names; 0 means no width
            /// was found.
            /// </summary>
            private static double SymbolWidthFt(FamilyInstance fi)
            {
                if (fi?.Symbol == null) return 0;
                foreach (string name in new[] { "b", "Width", "w", "bf" })
                {
                    Parameter p = fi.Symbol.LookupParameter(name);
                    if (p != null && p.StorageType == StorageType.Double && p.AsDouble() > 1e-6)
                        return p.AsDouble();
                }
                return 0;
            }

            /// <summary>
            /// When the box is more than 2 mm taller than the type's depth, keeps the top face and
            /// raises the soffit to Max.Z minus that depth. Example: Dz 2 ft with a symbol depth of
            /// 1.5 ft moves Min.Z to Max.Z − 1.5. Returns true only when it re-anchored.
            /// </summary>
            public bool FlatBeamTrueDepth(Element host)
            {
                if (!(host is FamilyInstance fi)) return false;

                double symDepth = SymbolDepthFt(fi);
                if (symDepth <= 1e-6) return false;
                // 2 mm tolerance
                if (Dz <= symDepth + 0.006561679790026247) return false;

                double oldSoffitMm = Min.Z * 304.8;
                double oldDzMm = Dz * 304.8;
                Min = new XYZ(Min.X, Min.Y, Max.Z - symDepth);
                Dz = symDepth;
                DepthFt = symDepth;
                IsVertical = false;
                // The flat test is re-run on the reduced depth using the same thresholds as the
                // constructor.
                IsFlat = Dz < 0.5 && Dz < Math.Min(Dx, Dy) * 0.3;
                Logger.Info(string.Format("  Flat-beam depth re-anchor: AABB Dz {0:F0}mm → symbol depth {1:F0}mm; ", oldDzMm, symDepth * 304.8)
                    + string.Format("soffit raised from Z={0:F0}mm to {1:F0}mm (top face fixed). ", oldSoffitMm, Min.Z * 304.8)
                    + "If this beam is slab-attached/joined, verify — this path assumes bare beam.");
                return true;
            }

            /// <summary>
            /// Slope fields are cleared first, so every early return leaves SlopeAngle at 0,
            /// meaning no slope rotation.
            /// </summary>
            public void ApplyBeamSlope(Element host)
            {
                SlopeAngle = 0;
                SlopeAxis = null;
                SlopeCenter = null;

                if (!(host is FamilyInstance fi)) return;
                if (!(fi.Location is LocationCurve lc) || !(lc.Curve is Line line)) return;

                XYZ p0 = line.GetEndPoint(0);
                XYZ p1 = line.GetEndPoint(1);
                double rise = p1.Z - p0.Z;
                double absRise = Math.Abs(rise);
                XYZ plan = new XYZ(p1.X - p0.X, p1.Y - p0.Y, 0);
                double run = plan.GetLength();
                // A curve with no plan run is purely vertical and is not treated as a ramp.
                if (run < 1e-6) return;

                // Less than 2 mm rise: treat as level.
                if (absRise < 0.006561679790026247)
                {
                    // A near-level beam goes through the flat-beam depth correction instead, and
                    // gets no slope.
                    FlatBeamTrueDepth(host);
                    return;
                }

                // Inclination from horizontal. Example: a rise of 1 ft over a run of 10 ft gives
                // about 0.0997 rad.
                double slope = Math.Atan2(absRise, run);
                double trueDepth = SymbolDepthFt(fi);
                if (trueDepth <= 1e-6)
                    trueDepth = (Dz - absRise) * Math.Cos(slope);
                if (trueDepth <= 1e-6) return;

                // The box is recentred vertically about its mid height at the true depth, so it
                // now describes the cross-section rather than the inclined envelope.
                double midZ = (Min.Z + Max.Z) / 2;
                Min = new XYZ(Min.X, Min.Y, midZ - trueDepth / 2);
                Max = new XYZ(Max.X, Max.Y, midZ + trueDepth / 2);
                Dz = trueDepth;
                DepthFt = trueDepth;
                IsVertical = false;
                IsFlat = Dz < 0.5 && Dz < Math.Min(Dx, Dy) * 0.3;

                // upDir points uphill in plan. Its cross product with Z is a horizontal axis
                // across the beam; an uphill +X gives the axis (0, −1, 0).
                XYZ upDir = plan.Normalize();
                if (rise < 0) upDir = upDir.Negate();
                SlopeAxis = upDir.CrossProduct(XYZ.BasisZ).Normalize();
                SlopeCenter = new XYZ((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, midZ);
                SlopeAngle = slope;
                Logger.Info(string.Format("  Ramped beam: rise={0:F0}mm over {1:F0}mm ", absRise * 304.8, run * 304.8)
                    + string.Format("→ slope {0:F1}°, true depth {1:F0}mm.", slope * 180 / Math.PI, trueDepth * 304.8));
            }

            /// <summary>
            /// Re-expresses a plan-skewed straight beam as an axis-aligned box, with length along X
            /// and width along Y, centred on the old box centre. SkewAngle records the turn needed
            /// to put it back. It gives up for vertical hosts, degenerate curves and near-axis
            /// directions.
            /// </summary>
            public bool TryLocalizeSkewBeam(Element host)
            {
                bool verbose = DevMode.IsEnabled;
                SkewAngle = 0;
                SkewCenter = null;

                if (!(host is FamilyInstance fi)) return false;
                if (!(fi.Location is LocationCurve lc) || !(lc.Curve is Line line))
                {
                    if (verbose) Logger.Info("  SkewBeam: bail — no Line LocationCurve.");
                    return false;
                }
                if (IsVertical)
                {
                    if (verbose) Logger.Info("  SkewBeam: bail — IsVertical.");
                    return false;
                }

                XYZ p0 = line.GetEndPoint(0);
                XYZ p1 = line.GetEndPoint(1);
                XYZ dir = new XYZ(p1.X - p0.X, p1.Y - p0.Y, 0);
                double planLen = dir.GetLength();
                if (planLen < MIN_L)
                {
                    if (verbose) Logger.Info("  SkewBeam: bail — degenerate curve.");
                    return false;
                }
                dir = dir.Normalize();

                double cos = Math.Abs(dir.X);
                double sin = Math.Abs(dir.Y);
                // Either direction component below 0.0175 means the beam is close enough to an
                // axis that the plain box is used.
                if (cos < 0.0175 || sin < 0.0175)
                {
                    if (verbose) Logger.Info(string.Format("  SkewBeam: bail — near-axis (c={0:F3} sN={1:F3} < {2}).", cos, sin, 0.0175));
                    return false;
                }

                // Invert Dx = L·c + W·s, Dy = L·s + W·c for L and W.
                double len, width;
                double det = cos * cos - sin * sin;
                // Near equal cos and sin the determinant vanishes and inversion is
                // ill-conditioned. The fallback takes the curve's plan length and solves one
                // extent for width. Example for the normal path: L 10 and W 1 at c 0.866, s 0.5
                // give Dx 9.16 and Dy 5.866, which invert back to 10 and 1.
                if (Math.Abs(det) > 0.02)
                {
                    len = (Dx * cos - Dy * sin) / det;
                    width = (Dy * cos - Dx * sin) / det;
                }
                else
                {
                    len = planLen;
                    width = sin >= cos ? (Dx - len * cos) / sin : (Dy - len * sin) / cos;
                }

                double symWidth = SymbolWidthFt(fi);
                if (verbose)
                {
                    Logger.Info(string.Format("  SkewBeam solve: Dx={0:F0} Dy={1:F0} c={2:F3} sN={3:F3} ", Dx * 304.8, Dy * 304.8, cos, sin)
                        + string.Format("det={0:F3} → L={1:F0}mm W={2:F0}mm symW={3:F0}mm", det, len * 304.8, width * 304.8, symWidth * 304.8));
                }
                // A type width, when present, overrides the solved values, and the length is then
                // the curve's plan length.
                if (symWidth > 1e-6)
                {
                    width = symWidth;
                    len = planLen;
                }

                // Non-positive, NaN or infinite sizes abandon the localization, leaving the
                // snapshot as it was apart from the cleared skew fields.
                if (len <= MIN_L || width <= MIN_L || double.IsNaN(len) || double.IsNaN(width) || double.IsInfinity(len) || double.IsInfinity(width))
                {
                    if (verbose) Logger.Info(string.Format("  SkewBeam: bail — L/W invalid (L={0:F0} W={1:F0}).", len * 304.8, width * 304.8));
                    return false;
                }

                double cx = (Min.X + Max.X) / 2;
                double cy = (Min.Y + Max.Y) / 2;
                double zMin = Min.Z;
                double zMax = Max.Z;
                // The z extents are kept; only the plan rectangle is replaced.
                Min = new XYZ(cx - len / 2, cy - width / 2, zMin);
                Max = new XYZ(cx + len / 2, cy + width / 2, zMax);
                Dx = len;
                Dy = width;
                IsFlat = Dz < 0.5 && Dz < Math.Min(len, width) * 0.3;
                SpanFt = len;
                WidthFt = width;
                // After localization the span always lies along local +X, with endpoints on the
                // centreline at soffit level.
                SpansX = true;
                HasLocationCurve = true;
                SpanStart = new XYZ(Min.X, cy, zMin);
                SpanEnd = new XYZ(Max.X, cy, zMin);
                // Signed plan angle of the beam direction from +X, in the range (−π, π].
                SkewAngle = Math.Atan2(dir.Y, dir.X);
                SkewCenter = new XYZ(cx, cy, zMin);
                return true;
            }

            /// <summary>
            /// Rebuilds a raked column as an upright section box on its footpoint, with the shaft
            /// length as its height. It records the rotation that maps the local frame to the real
            /// one as SlopeAxis and SlopeAngle. Only structural columns with a straight location
            /// line of at least 0.05 ft qualify.
            /// </summary>
            public bool TryLocalizeSlantedColumn(Element host)
            {
                SkewAngle = 0;
                SkewCenter = null;
                SlopeAngle = 0;
                SlopeAxis = null;
                SlopeCenter = null;

                if (!(host is FamilyInstance fi)) return false;
                if (fi.StructuralType != StructuralType.Column) return false;
                if (!(fi.Location is LocationCurve lc) || !(lc.Curve is Line line)) return false;

                XYZ bottom = line.GetEndPoint(0);
                XYZ top = line.GetEndPoint(1);
                XYZ shaft = top - bottom;
                double axialFt = shaft.GetLength();
                if (axialFt < 0.05) return false;

                XYZ up = shaft.Normalize();
                // The frame must point upward, so a curve drawn top-down has its endpoints swapped
                // and bottom becomes the lower end.
                if (up.Z < 0)
                {
                    up = up.Negate();
                    XYZ tmp = bottom;
                    bottom = top;
                    top = tmp;
                }

                // Angle from vertical. The clamp keeps Acos defined when rounding pushes up.Z just
                // past 1.
                double rake = Math.Acos(Math.Max(-1, Math.Min(1, up.Z)));
                if (rake < 0.0175) return false;

                double secW, secD;
                // Section source: type parameters first. If none are found, only a
                // circular-looking name lets the diameter be recovered from the box; otherwise the
                // column is skipped.
                if (!TryColumnSection(fi.Symbol, out secW, out secD))
                {
                    if (!NameLooksCircular(fi.Symbol)) return false;
                    double bboxXMm = (Max.X - Min.X) * 304.8;
                    double bboxYMm = (Max.Y - Min.Y) * 304.8;
                    double diaMm = SlantedCylinderDiameterMm(bboxXMm, bboxYMm, up, axialFt * 304.8);
                    if (diaMm <= 1) return false;
                    secW = secD = diaMm / 304.8;
                }
                else if (NameLooksCircular(fi.Symbol))
                {
                    double reportedMm = Math.Max(secW, secD) * 304.8;
                    double bestMm = reportedMm;
                    string source = "TryColumnSection";
                    double bboxXMm = (Max.X - Min.X) * 304.8;
                    double bboxYMm = (Max.Y - Min.Y) * 304.8;
                    double invertedMm = SlantedCylinderDiameterMm(bboxXMm, bboxYMm, up, axialFt * 304.8);
                    if (invertedMm > 1 && invertedMm < bestMm - 2)
                    {
                        bestMm = invertedMm;
                        source = "slant-inversion";
                    }
                    double? nameMm = TryParseColumnDiaFromNameLocal(fi);
                    if (nameMm.HasValue && nameMm.Value > 1 && nameMm.Value < bestMm - 2)
                    {
                        bestMm = nameMm.Value;
                        source = "type name";
                    }
                    if (bestMm < reportedMm - 2)
                    {
                        Logger.Warn(string.Format("TryLocalizeSlantedColumn {0}: circular section ", host.Id)
                            + string.Format("{0:F0}mm from TryColumnSection is inflated by the ", reportedMm)
                            + string.Format("{0:F1}° rake — using {1:F0}mm from {2}. ", rake * 180 / Math.PI, bestMm, source)
                            + string.Format("Cage radius corrected by {0:F0}mm.", (reportedMm - bestMm) / 2));
                        secW = secD = bestMm / 304.8;
                    }
                }

                // The box becomes the section centred on the footpoint, rising by the axial
                // length, and is always marked vertical.
                double baseX = bottom.X;
                double baseY = bottom.Y;
                double baseZ = bottom.Z;
                Min = new XYZ(baseX - secW / 2, baseY - secD / 2, baseZ);
                Max = new XYZ(baseX + secW / 2, baseY + secD / 2, baseZ + axialFt);
                Dx = secW;
                Dy = secD;
                Dz = axialFt;
                SpansX = secW >= secD;
                SpanFt = Math.Max(secW, secD);
                WidthFt = Math.Min(secW, secD);
                DepthFt = axialFt;
                IsVertical = true;
                IsFlat = false;

                // Build the column's local frame (xLocal, yLocal, zLocal = shaft).
                XYZ zLocal = up;
                XYZ instX = null;
                // The instance X basis is projected perpendicular to the shaft. Any exception from
                // reading the transform just leaves it null.
                try { instX = fi.GetTransform()?.BasisX; }
                catch { instX = null; }
                XYZ xLocal = ProjectPerp(instX, zLocal);
                // If X is parallel to the shaft, the instance Y basis is tried, and xLocal is z ×
                // yProj.
                if (xLocal == null)
                {
                    XYZ instY = null;
                    try { instY = fi.GetTransform()?.BasisY; }
                    catch { instY = null; }
                    XYZ yProj = ProjectPerp(instY, zLocal);
                    if (yProj != null)
                        xLocal = zLocal.CrossProduct(yProj).Normalize();
                }
                // Last fallback: a horizontal axis perpendicular to the lean, or +X when there is
                // no horizontal lean.
                if (xLocal == null)
                {
                    XYZ horiz = new XYZ(up.X, up.Y, 0);
                    xLocal = horiz.GetLength() > 1e-9
                        ? XYZ.BasisZ.CrossProduct(horiz.Normalize()).Normalize()
                        : XYZ.BasisX;
                }
                // Completes a right-handed frame.
                XYZ yLocal = zLocal.CrossProduct(xLocal).Normalize();

                // Axis-angle of the frame rotation from its trace.
                double trace = xLocal.X + yLocal.Y + zLocal.Z;
                // With xLocal, yLocal and zLocal as matrix columns, the trace equals 1 +
                // 2·cos(angle).
                double cosAngle = Math.Max(-1, Math.Min(1, (trace - 1) / 2));
                // When sin(angle) is about 0, the axis formula below degenerates, so the axis is
                // taken perpendicular to the lean in plan and the angle is the rake.
                if (Math.Sqrt(Math.Max(0, 1 - cosAngle * cosAngle)) < 1e-6)
                {
                    XYZ horiz = new XYZ(up.X, up.Y, 0);
                    if (horiz.GetLength() < 1e-9) return false;
                    SlopeAxis = XYZ.BasisZ.CrossProduct(horiz.Normalize()).Normalize();
                    SlopeAngle = rake;
                }
                else
                {
                    // The axis comes from the antisymmetric part of the rotation matrix: (R32 −
                    // R23, R13 − R31, R21 − R12).
                    SlopeAxis = new XYZ(yLocal.Z - zLocal.Y, zLocal.X - xLocal.Z, xLocal.Y - yLocal.X).Normalize();
                    SlopeAngle = Math.Acos(cosAngle);
                }
                // The rotation is about a line through the footpoint.
                SlopeCenter = new XYZ(baseX, baseY, baseZ);
                Logger.Info(string.Format("  Slanted column: rake {0:F1}° from vertical, ", rake * 180 / Math.PI)
                    + string.Format("frame-rotation {0:F1}°, axial {1:F0}mm, ", SlopeAngle * 180 / Math.PI, axialFt * 304.8)
                    + string.Format("section {0:F0}×{1:F0}mm.", secW * 304.8, secD * 304.8));
                return true;
            }

            /// <summary>
            /// Reads a column section from type parameters: a diameter first, then a radius
            /// (doubled), then a width and depth pair. The pair needs both values, or it returns
            /// false with both outputs 0.
            /// </summary>
            private bool TryColumnSection(FamilySymbol sym, out double wFt, out double depFt)
            {
                wFt = 0;
                depFt = 0;
                if (sym == null) return false;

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
                        wFt = depFt = 2 * p.AsDouble();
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
            /// Removes v's component along axis, which is assumed to be unit length. It returns
            /// null for a null v or when the remainder is not above 1e-6, which also covers NaN
            /// lengths.
            /// </summary>
            private static XYZ ProjectPerp(XYZ v, XYZ axis)
            {
                if (v == null) return null;
                XYZ perp = v - axis.Multiply(v.DotProduct(axis));
                if (!(perp.GetLength() > 1e-6)) return null;
                return perp.Normalize();
            }

            /// <summary>
            /// Scans the type name, then the family name, for runs of 2–4 digits. It returns the
            /// first value from 100 to 3000 as millimetres. Example: a type named "C-450" yields
            /// 450. Any exception gives null.
            /// </summary>
            private static double? TryParseColumnDiaFromNameLocal(FamilyInstance fi)
            {
                try
                {
                    string typeName = fi?.Symbol?.Name ?? string.Empty;
                    string familyName = fi?.Symbol?.Family?.Name ?? string.Empty;
                    foreach (string s in new[] { typeName, familyName })
                    {
                        for (Match m = Regex.Match(s, "(\\d{2,4})"); m.Success; m = m.NextMatch())
                        {
                            double value;
                            if (double.TryParse(m.Groups[1].Value, out value) && value >= 100 && value <= 3000)
                                return value;
                        }
                    }
                }
                catch
                {
                }
                return null;
            }

            /// <summary>
            /// Case-insensitive substring check of the family and type names against the listed
            /// tokens.
            /// </summary>
            private static bool NameLooksCircular(FamilySymbol sym)
            {
                if (sym == null) return false;
                string familyName = (sym.Family?.Name ?? string.Empty).ToLowerInvariant();
                string typeName = (sym.Name ?? string.Empty).ToLowerInvariant();
                foreach (string token in new[] { "circ", "round", "circular", "ø", "dia" })
                {
                    if (familyName.Contains(token) || typeName.Contains(token))
                        return true;
                }
                return false;
            }

            // Recovers a raked cylinder's diameter from its bounding-box
            // extents: extent = L·|u| + D·sqrt(1 - u²) on each plan axis.
            private static double SlantedCylinderDiameterMm(double dxMm, double dyMm, XYZ du, double Lmm)
            {
                // sx and sy are how much a unit diameter adds to each plan extent for axis
                // direction du.
                double sx = Math.Sqrt(Math.Max(0, 1 - du.X * du.X));
                double sy = Math.Sqrt(Math.Max(0, 1 - du.Y * du.Y));
                double fromX = sx > 0.001 ? (dxMm - Lmm * Math.Abs(du.X)) / sx : double.NaN;
                double fromY = sy > 0.001 ? (dyMm - Lmm * Math.Abs(du.Y)) / sy : double.NaN;
                // Prefers the plan axis whose extent depends more on the diameter. Example: du
                // (0.5, 0, 0.866), L 3000 and D 600 give Dx ≈ 2019.6 and Dy 600; sy 1 beats sx
                // 0.866, so D = 600.
                double dia = sx >= sy ? fromX : fromY;
                if (double.IsNaN(dia) || dia <= 0)
                    dia = double.IsNaN(fromY) ? fromX : fromY;
                // If neither axis yields a positive value, the smaller plan extent is used.
                if (double.IsNaN(dia) || dia <= 0)
                    dia = Math.Min(dxMm, dyMm);
                return dia;
            }

            /// <summary>
            /// Undoes a point-placed vertical column's rotation away from a quarter turn by solving
            /// its true width and depth from the box. Only the leftover angle is stored as
            /// SkewAngle.
            /// </summary>
            public bool TryLocalizeRotatedColumn(Element host)
            {
                SkewAngle = 0;
                SkewCenter = null;
                if (!IsVertical) return false;
                if (host is Wall) return false;
                if (!(host is FamilyInstance fi)) return false;
                if (!(fi.Location is LocationPoint lp)) return false;

                double quarter = Math.PI / 2;
                // Rotation left after removing the nearest multiple of 90°, within ±45°. Example:
                // 100° leaves 10°. Under 0.0175 rad the box is used as is.
                double residual = lp.Rotation - Math.Round(lp.Rotation / quarter) * quarter;
                if (Math.Abs(residual) < 0.0175) return false;

                double cos = Math.Abs(Math.Cos(residual));
                double sin = Math.Abs(Math.Sin(residual));
                // det equals cos(2·residual), so it vanishes near 45°.
                double det = cos * cos - sin * sin;
                double w, d;
                if (Math.Abs(det) <= 0.02)
                {
                    // Near 45°: the box can't be inverted, use the type's section.
                    double secW, secD;
                    if (!TryColumnSection(fi.Symbol, out secW, out secD)) return false;
                    // An odd number of quarter turns swaps the type's width and depth in plan.
                    bool quarterTurned = (int)Math.Round(lp.Rotation / quarter) % 2 != 0;
                    w = quarterTurned ? secD : secW;
                    d = quarterTurned ? secW : secD;
                    double tol = 0.08202099737532809; // 25 mm
                    // Checks the rotated rectangle's predicted extents against the box within 25
                    // mm. If they do not match, the swapped orientation is tried, and if that
                    // fails too the column is skipped.
                    double fitX = w * cos + d * sin;
                    double fitY = w * sin + d * cos;
                    if (Math.Abs(fitX - Dx) > tol || Math.Abs(fitY - Dy) > tol)
                    {
                        double tmp = w;
                        w = d;
                        d = tmp;
                        fitX = w * cos + d * sin;
                        fitY = w * sin + d * cos;
                        if (Math.Abs(fitX - Dx) > tol || Math.Abs(fitY - Dy) > tol) return false;
                    }
                }
                else
                {
                    // Example: w 2 and d 1 at 20° give Dx ≈ 2.221 and Dy ≈ 1.624; with det ≈ 0.766
                    // the inversion returns 2.0 and 1.0.
                    w = (Dx * cos - Dy * sin) / det;
                    d = (Dy * cos - Dx * sin) / det;
                }

                if (w <= MIN_L || d <= MIN_L || double.IsNaN(w) || double.IsNaN(d) || double.IsInfinity(w) || double.IsInfinity(d))
                    return false;

                double cx = (Min.X + Max.X) / 2;
                double cy = (Min.Y + Max.Y) / 2;
                double zMin = Min.Z;
                double zMax = Max.Z;
                // The plan rectangle is replaced by the unrotated section about the old centre;
                // the z extents are kept.
                Min = new XYZ(cx - w / 2, cy - d / 2, zMin);
                Max = new XYZ(cx + w / 2, cy + d / 2, zMax);
                Dx = w;
                Dy = d;
                SpansX = w >= d;
                SpanFt = Math.Max(w, d);
                WidthFt = Math.Min(w, d);
                SkewAngle = residual;
                SkewCenter = new XYZ(cx, cy, zMin);
                return true;
            }
        }
    }
}
