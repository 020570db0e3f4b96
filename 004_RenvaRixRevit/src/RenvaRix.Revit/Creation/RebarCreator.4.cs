/*
 * Places column starter bars in a Revit model and provides helpers for filleting bar polylines and
 * tagging placed bars. PlaceColumnStarter first settles the host and the box it lays out in,
 * moving from a foundation to the column above it or to a notional 300 mm column. It then picks
 * plan positions for the bar mark and zone, derives the foot datum from the foundation below, and
 * turns each foot until it fits the footing. Each bar is created in one of three stages, from a
 * shape-driven SC-37 down to a bare vertical line. Each created bar goes through Tag, which
 * numbers marks using the shared _markCounters, so numbering continues across calls on the same
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RenvaRix.Core.Models;
using RenvaRix.Core.Rules;
using RenvaRix.Revit.Commands;
using RenvaRix.Revit.Selection;
using RShape = Autodesk.Revit.DB.Structure.RebarShape;

namespace RenvaRix.Revit.Creation
{
    /// <summary>
    /// Revit rebar creator.
    ///
    /// Column starter placement sequence (3-stage fallback, shape-driven first):
    ///   Stage 1 — RebarShape SC-37 (vertical) + ScaleToBox.
    ///   Stage 2 — explicit 3-point L-curve polyline (vertical + bent foot).
    ///   Stage 3 — single vertical line (last resort).
    /// </summary>
    public partial class RebarCreator
    {
        /// <summary>
        /// Built once for the type by BuildDimBips and shared by every instance.
        /// </summary>
        private static readonly Dictionary<string, BuiltInParameter> _dimBips = BuildDimBips();

        // ════════════════════════════════════════════════════════════════
        //  COLUMN STARTER BARS
        // ════════════════════════════════════════════════════════════════

        /// <summary>
        /// Place column starter bars, one Rebar per starter position.
        /// The vertical leg runs from the foot datum up to the lap height
        /// above the foundation; the foot is turned until it fits inside
        /// the footing outline.
        /// </summary>
        private IReadOnlyList<ElementId> PlaceColumnStarter(RebarDefinition bar, RebarBarType bType, Element columnHost, Ctx ctx, Dictionary<string, RShape> shapes, double cv)
        {
            Logger.Info(string.Format("━━━ PlaceColumnStarter ENTRY: {0} (SC={1}) ø{2} A={3:F0} B={4:F0}",
                bar.BarMark, bar.ShapeCode, (int)bar.Diameter, bar.A, bar.B));

            // A null zone becomes empty here, so the StartsWith and equality tests below cannot
            // throw.
            string zone = bar.Zone ?? string.Empty;
            // This prefix test matches both the plain and the "-Circular" foundation zones.
            bool fromFoundation = zone.StartsWith("Starter-Bars-FromFoundation");
            bool fromFoundationCircular = zone == "Starter-Bars-FromFoundation-Circular";

            if (fromFoundation)
            {
                // When a column stands on the foundation, both host and ctx switch to it, so
                // starters are laid out inside the column footprint and not the cap's.
                Element column = ElementGeometryExtractor.FindColumnAbove(_doc, columnHost);
                if (column != null)
                {
                    Logger.Info(string.Format("PlaceColumnStarter: switching host from foundation Id={0} to column Id={1}", columnHost.Id, column.Id));
                    columnHost = column;
                    BoundingBoxXYZ columnBox = column.get_BoundingBox(null);
                    if (columnBox != null)
                    {
                        // If the column has no bounding box, ctx keeps the foundation's box while
                        // the host is still the column.
                        ctx = new Ctx(columnBox);
                    }
                    if (fromFoundationCircular)
                    {
                        // The zone is renamed only when a column was found. Otherwise it stays
                        // "Starter-Bars-FromFoundation-Circular", which the circular test below
                        // does not match, so the rectangular layout is used.
                        zone = "Starter-Bars-Circular";
                    }
                }
                else
                {
                    // A 300 mm square is centred on the cap and rises from the cap top (ctx.Max.Z)
                    // to 300 mm above it. For a cap centred at (0,0), X and Y run from -150 to
                    // +150 mm.
                    double sideFt = 300.0 * MM2FT;
                    double capCx = (ctx.Min.X + ctx.Max.X) / 2.0;
                    double capCy = (ctx.Min.Y + ctx.Max.Y) / 2.0;
                    XYZ notionalMin = new XYZ(capCx - sideFt / 2.0, capCy - sideFt / 2.0, ctx.Max.Z);
                    XYZ notionalMax = new XYZ(capCx + sideFt / 2.0, capCy + sideFt / 2.0, ctx.Max.Z + sideFt);
                    ctx = new Ctx(new BoundingBoxXYZ { Min = notionalMin, Max = notionalMax });
                    Logger.Warn(string.Format("PlaceColumnStarter: no column above foundation {0} — placing starters inside notional {1:F0} mm column footprint at cap centre ({2:F0}, {3:F0})",
                        columnHost.Id, 300.0, capCx * 304.8, capCy * 304.8));
                }
            }

            string mark = bar.BarMark ?? "";
            bool isV1S = mark == "V1S";
            bool isV2 = mark == "V2S" || mark == "V2IS";
            bool isVIS = mark == "VIS";
            // The inner inset applies only to the VIS, V2IS and V3IS marks, and only when
            // InnerInsetMm is positive.
            double innerInsetFt = (isVIS || mark == "V2IS" || mark == "V3IS") && bar.InnerInsetMm > 0.0
                ? bar.InnerInsetMm * MM2FT
                : 0.0;
            double vertFt = bar.A * MM2FT;
            double footFt = bar.B * MM2FT;
            bool circular = zone == "Starter-Bars-Circular" || zone == "Inner-Row Starters-Circular";

            if (circular)
            {
                try
                {
                    Element fdn = HostMetricsHelper.FindFoundationBelow(_doc, columnHost);
                    if (fdn != null)
                    {
                        BoundingBoxXYZ fdnBox = fdn.get_BoundingBox(null);
                        if (fdnBox != null)
                        {
                            // Cover defaults to 50 mm unless the foundation's bottom cover type
                            // gives a positive distance. Lookup errors are swallowed and the
                            // default is kept.
                            double clampCoverFt = 50.0 * MM2FT;
                            try
                            {
                                Parameter coverParam = fdn.get_Parameter(BuiltInParameter.CLEAR_COVER_BOTTOM);
                                if (coverParam != null && _doc.GetElement(coverParam.AsElementId()) is RebarCoverType coverType && coverType.CoverDistance > 0.0)
                                {
                                    clampCoverFt = coverType.CoverDistance;
                                }
                            }
                            catch
                            {
                            }

                            // Each value is the distance from a column face to the matching
                            // foundation edge. Negative values count as zero, and the smallest
                            // side wins. For a 600 mm column centred in a 1200 mm footing, every
                            // side is 300 mm.
                            double overLeft = ctx.Min.X - fdnBox.Min.X;
                            double overRight = fdnBox.Max.X - ctx.Max.X;
                            double overFront = ctx.Min.Y - fdnBox.Min.Y;
                            double overBack = fdnBox.Max.Y - ctx.Max.Y;
                            double overhangFt = Math.Min(
                                Math.Min(Math.Max(0.0, overLeft), Math.Max(0.0, overRight)),
                                Math.Min(Math.Max(0.0, overFront), Math.Max(0.0, overBack)));
                            double clampDiaFt = (int)bar.Diameter * MM2FT;
                            // Continuing that example with a 16 mm bar and 50 mm cover gives 300 +
                            // 16 − 50 = 266 mm as the longest foot allowed.
                            double maxFootFt = Math.Max(0.0, overhangFt + clampDiaFt - clampCoverFt);

                            // The foot is only ever shortened here, never lengthened.
                            if (footFt > maxFootFt && maxFootFt >= 0.0)
                            {
                                double oldFootMm = bar.B;
                                double newFootMm = maxFootFt / MM2FT;
                                // Rounds down to a 5 mm multiple, so 266 mm becomes 265 mm.
                                newFootMm = Math.Floor(newFootMm / 5.0) * 5.0;
                                if (newFootMm < 0.0)
                                {
                                    newFootMm = 0.0;
                                }
                                footFt = newFootMm * MM2FT;
                                Logger.Info(string.Format("PlaceColumnStarter: clamp foot {0:F0}→{1:F0}mm ", oldFootMm, newFootMm)
                                    + string.Format("to fit foundation overhang {0:F0}mm ", overhangFt / MM2FT)
                                    + string.Format("− cover {0:F0}mm − dia clearance ", clampCoverFt / MM2FT)
                                    + "(belt-and-braces, engine should have clamped first).");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // On any exception footFt keeps the value taken from bar.B.
                    Logger.Warn("PlaceColumnStarter: foot-clamp query threw " + ex.GetType().Name + " — "
                        + string.Format("foot stays at engine value bar.B={0:F0}mm.", bar.B));
                }
            }

            // The placement rectangle is the ctx box inset by cv plus any inner inset. The spans
            // are floored at 0.08 ft so the spacing steps below never drop to zero or go negative.
            double xMin = ctx.Min.X + cv + innerInsetFt;
            double xMax = ctx.Max.X - cv - innerInsetFt;
            double yMin = ctx.Min.Y + cv + innerInsetFt;
            double yMax = ctx.Max.Y - cv - innerInsetFt;
            double spanX = Math.Max(0.08, ctx.Dx - 2.0 * (cv + innerInsetFt));
            double spanY = Math.Max(0.08, ctx.Dy - 2.0 * (cv + innerInsetFt));
            double baseZ = ctx.Min.Z;
            // Square boxes count as long in Y.
            bool longInY = ctx.Dy >= ctx.Dx;

            // Each entry holds a plan point and a unit direction toward the layout interior. The
            // foot is later aimed opposite this direction.
            var positions = new List<(double X, double Y, XYZ FootDir)>();

            if (circular)
            {
                double xc = (ctx.Min.X + ctx.Max.X) * 0.5;
                double yc = (ctx.Min.Y + ctx.Max.Y) * 0.5;
                double minSide = Math.Min(ctx.Dx, ctx.Dy);
                double ringDiaFt = (int)bar.Diameter * MM2FT;
                // The ring radius is half the shorter side, less cv, half a bar diameter and the
                // inset, with a floor of 0.05 ft.
                double radius = Math.Max(0.05, minSide * 0.5 - cv - 0.5 * ringDiaFt - innerInsetFt);
                // Non-VIS rings always get at least six bars, while VIS rings need only one.
                int ringCount = isVIS ? Math.Max(1, bar.Count) : Math.Max(6, bar.Count);
                for (int j = 0; j < ringCount; j++)
                {
                    // Bars are spaced evenly round the ring, the first on the +X side of the
                    // centre.
                    double angle = 2.0 * Math.PI * j / ringCount;
                    double px = xc + radius * Math.Cos(angle);
                    double py = yc + radius * Math.Sin(angle);
                    XYZ inward = new XYZ(xc - px, yc - py, 0.0);
                    // A point at the centre has no inward direction, so +X is used to avoid
                    // normalising a zero vector.
                    if (inward.GetLength() < 0.001)
                    {
                        inward = XYZ.BasisX;
                    }
                    else
                    {
                        inward = inward.Normalize();
                    }
                    positions.Add((px, py, inward));
                }
            }
            else if (isVIS)
            {
                double xCen = (ctx.Min.X + ctx.Max.X) * 0.5;
                double yCen = (ctx.Min.Y + ctx.Max.Y) * 0.5;

                void AddInnerPos(double atX, double atY)
                {
                    XYZ inward = new XYZ(xCen - atX, yCen - atY, 0.0);
                    inward = inward.GetLength() < 0.001 ? XYZ.BasisX : inward.Normalize();
                    positions.Add((atX, atY, inward));
                }

                // For VIS, perFace bars run along each Y face, corners included, plus perFace−2 on
                // each X side. Count 8 gives perFace 4, so 8 face bars and 4 side bars make 12
                // positions.
                int total = Math.Max(1, bar.Count);
                int perFace = Math.Max(2, total / 2);
                for (int j = 0; j < perFace; j++)
                {
                    // frac runs from 0 to 1, so the first and last bars sit exactly at xMin and
                    // xMax.
                    double frac = perFace > 1 ? (double)j / (double)(perFace - 1) : 0.5;
                    double px = xMin + frac * spanX;
                    AddInnerPos(px, yMin);
                    AddInnerPos(px, yMax);
                }

                int sideCount = Math.Max(0, perFace - 2);
                if (sideCount > 0)
                {
                    // Side bars leave out the corners: the Y span is cut into sideCount+1 gaps and
                    // bars sit at the interior divisions.
                    double step = spanY / (sideCount + 1);
                    for (int j = 0; j < sideCount; j++)
                    {
                        double py = yMin + (j + 1) * step;
                        AddInnerPos(xMin, py);
                        AddInnerPos(xMax, py);
                    }
                }
            }
            else if (isV1S)
            {
                // V1S gets exactly four corner bars, each pointing diagonally toward the centre.
                positions.Add((xMin, yMin, new XYZ(1.0, 1.0, 0.0).Normalize()));
                positions.Add((xMax, yMin, new XYZ(-1.0, 1.0, 0.0).Normalize()));
                positions.Add((xMin, yMax, new XYZ(1.0, -1.0, 0.0).Normalize()));
                positions.Add((xMax, yMax, new XYZ(-1.0, -1.0, 0.0).Normalize()));
            }
            else
            {
                // Other marks put total/2 bars on each of two opposite faces, corners excluded.
                // Count 1 still yields one bar per face, so two in all. Count 6 over a 2 ft span
                // gives steps of 0.5 ft, with bars at 0.5, 1.0 and 1.5 ft from yMin.
                int total = Math.Max(1, bar.Count);
                int perFace = Math.Max(1, total / 2);
                // V2S and V2IS run along the long side of the box, and all other marks along the
                // short side.
                bool alongY = isV2 ? longInY : !longInY;
                if (alongY)
                {
                    double step = spanY / (perFace + 1);
                    double start = yMin + step;
                    for (int j = 0; j < perFace; j++)
                    {
                        double py = start + j * step;
                        positions.Add((xMin, py, XYZ.BasisX));
                        positions.Add((xMax, py, XYZ.BasisX * -1.0));
                    }
                }
                else
                {
                    double step = spanX / (perFace + 1);
                    double start = xMin + step;
                    for (int j = 0; j < perFace; j++)
                    {
                        double px = start + j * step;
                        positions.Add((px, yMin, XYZ.BasisY));
                        positions.Add((px, yMax, XYZ.BasisY * -1.0));
                    }
                }
            }

            var placed = new List<ElementId>();

            // The drop defaults to 180 mm. A "footDrop=NNN" token in the note overrides it, and
            // the number is parsed culture-invariantly so decimals use a point.
            double footDropMm = 180.0;
            if (!string.IsNullOrEmpty(bar.Note))
            {
                Match dropMatch = Regex.Match(bar.Note, @"footDrop=(\d+(?:\.\d+)?)");
                if (dropMatch.Success
                    && double.TryParse(dropMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedDrop))
                {
                    footDropMm = parsedDrop;
                }
            }

            double totalMm = bar.A;
            // With A = 1200 mm and the default drop, the lap above the foundation is 1020 mm. It
            // never goes below zero.
            double lapAboveMm = Math.Max(0.0, totalMm - footDropMm);

            Element fdnBelow = null;
            BoundingBoxXYZ fdnBelowBox = null;
            List<XYZ> capOutline = null;
            // NaN marks a datum that could not be resolved. Both footZ and fdnTopZ must be
            // resolved for the foundation-based geometry to be used later.
            double coverFt = 50.0 * MM2FT;
            double footZ = double.NaN;
            double fdnTopZ = double.NaN;

            try
            {
                fdnBelow = HostMetricsHelper.FindFoundationBelow(_doc, columnHost);
                if (fdnBelow != null)
                {
                    fdnBelowBox = fdnBelow.get_BoundingBox(null);
                    try
                    {
                        capOutline = ElementGeometryExtractor.FindCapPlanOutlineXY(fdnBelow);
                        // An outline with fewer than three points cannot bound an area, so it is
                        // dropped and the box test is used instead.
                        if (capOutline != null && capOutline.Count < 3)
                        {
                            capOutline = null;
                        }
                    }
                    catch
                    {
                        capOutline = null;
                    }

                    if (fdnBelowBox != null)
                    {
                        fdnTopZ = fdnBelowBox.Max.Z;
                        double depthMm = ElementGeometryExtractor.ResolveCapDepthMm(fdnBelow, out string depthSource);
                        // A non-positive resolved depth falls back to the foundation box height.
                        if (depthMm <= 0.0)
                        {
                            depthMm = (fdnBelowBox.Max.Z - fdnBelowBox.Min.Z) / MM2FT;
                        }
                        double soffitZ = fdnTopZ - depthMm * MM2FT;

                        try
                        {
                            Parameter coverParam = fdnBelow.get_Parameter(BuiltInParameter.CLEAR_COVER_BOTTOM);
                            if (coverParam != null && _doc.GetElement(coverParam.AsElementId()) is RebarCoverType coverType && coverType.CoverDistance > 0.0)
                            {
                                coverFt = coverType.CoverDistance;
                            }
                        }
                        catch
                        {
                        }

                        // If TryFoundationB2TopZ reports actual bars, the foot sits at the level
                        // it returns. Otherwise the foot sits 64 mm above soffit plus cover.
                        double b2TopZ = TryFoundationB2TopZ(fdnBelow, soffitZ, coverFt, out bool actualBars);
                        if (actualBars)
                        {
                            footZ = b2TopZ;
                        }
                        else
                        {
                            footZ = soffitZ + coverFt + 64.0 * MM2FT;
                        }

                        Logger.Info(string.Format("Starter foot datum: fdnTop={0:F3}ft ", fdnTopZ)
                            + string.Format("soffit={0:F3}ft depth={1:F0}mm [{2}] ", soffitZ, depthMm, depthSource)
                            + string.Format("cov={0:F0}mm lapAbove={1:F0}mm → ", coverFt / MM2FT, lapAboveMm)
                            + string.Format("B2top={0:F3}ft (actualBars={1}).", footZ, actualBars));
                    }
                }
            }
            catch (Exception ex)
            {
                // footZ stays NaN here, so each bar takes the footDrop path below.
                Logger.Warn("Starter foot datum query failed (" + ex.GetType().Name + ") — falling back to engine footDrop note.");
            }

            foreach (var pos in positions)
            {
                int diaMm = (int)bar.Diameter;
                // The bar is moved inward by two diameters from its layout point, which is 32 mm
                // for a 16 mm bar.
                double insetFt = 2.0 * diaMm * MM2FT;
                double barX = pos.X + pos.FootDir.X * insetFt;
                double barY = pos.Y + pos.FootDir.Y * insetFt;
                // The foot is at least the larger of six diameters and 150 mm: 150 mm for a 20 mm
                // bar, 192 mm for a 32 mm bar.
                double minFootFt = Math.Max(6.0 * diaMm, 150.0) * MM2FT;
                double footLenFt = Math.Max(footFt, minFootFt);

                // The preferred foot points outward, away from the layout interior.
                XYZ outward = pos.FootDir * -1.0;
                XYZ footDir = outward;

                if (fdnBelowBox != null)
                {
                    // The foot end must stay cover plus one bar diameter inside the footing edge.
                    double edgeInsetFt = coverFt + diaMm * MM2FT;
                    double xLo = fdnBelowBox.Min.X + edgeInsetFt;
                    double xHi = fdnBelowBox.Max.X - edgeInsetFt;
                    double yLo = fdnBelowBox.Min.Y + edgeInsetFt;
                    double yHi = fdnBelowBox.Max.Y - edgeInsetFt;
                    bool fits = false;

                    // Angles, in degrees as logged, are tried from smallest to largest deviation
                    // from outward, and the first one whose foot end lies inside wins.
                    foreach (double angle in new double[] { 0.0, 45.0, -45.0, 90.0, -90.0, 135.0, -135.0, 180.0 })
                    {
                        XYZ rotated = RotateAboutZ(outward, angle);
                        double endX = barX + rotated.X * footLenFt;
                        double endY = barY + rotated.Y * footLenFt;
                        // With an outline, the end is tested against the real cap polygon. Without
                        // one, it is tested against the inset bounding box.
                        bool inside = capOutline != null
                            ? PointInsetInsidePolygon(capOutline, endX, endY, edgeInsetFt)
                            : endX >= xLo && endX <= xHi && endY >= yLo && endY <= yHi;
                        if (inside)
                        {
                            footDir = rotated;
                            fits = true;
                            if (Math.Abs(angle) > 0.5)
                            {
                                Logger.Info(string.Format("Starter {0}: foot rotated {1:F0}° (minimal angle) to fit footing.", mark, angle));
                            }
                            break;
                        }
                    }

                    // When no angle fits, the foot points inward.
                    if (!fits)
                    {
                        footDir = pos.FootDir;
                        Logger.Warn(string.Format("Starter {0}: foot {1:F0}mm sticks out of the ", mark, footLenFt / MM2FT)
                            + "footing at every rotation — placed fully inward; review footing size / anchorage.");
                    }
                }

                double bendZ;
                double topZ;
                // With both datums known, the bend sits at the foot datum and the top at
                // foundation top plus the lap. bar.A is overwritten with the resulting vertical
                // length, so the definition carries the placed length after return. vertFt and
                // lapAboveMm were computed earlier and do not change.
                if (!double.IsNaN(footZ) && !double.IsNaN(fdnTopZ))
                {
                    bendZ = footZ;
                    topZ = fdnTopZ + lapAboveMm * MM2FT;
                    double vertMm = (topZ - bendZ) / MM2FT;
                    if (vertMm > 0.0)
                    {
                        bar.A = vertMm;
                    }
                }
                else
                {
                    // Without datums, the bend is set footDrop below the host base, raised by half
                    // of cv, and the top is A above the bend.
                    bendZ = baseZ + cv * 0.5 - footDropMm * MM2FT;
                    topZ = bendZ + vertFt;
                }

                // pBack is the foot end, pBend the corner and pTop the top of the vertical leg.
                double backX = barX + footDir.X * footLenFt;
                double backY = barY + footDir.Y * footLenFt;
                XYZ pBack = new XYZ(backX, backY, bendZ);
                XYZ pBend = new XYZ(barX, barY, bendZ);
                XYZ pTop = new XYZ(barX, barY, topZ);
                Logger.Info(string.Format("Starter {0}: pBack=({1:F3},{2:F3},{3:F3})ft pBend=({4:F3},{5:F3},{6:F3})ft pTop=({7:F3},{8:F3},{9:F3})ft",
                    mark, backX, backY, bendZ, barX, barY, bendZ, barX, barY, topZ));

                Rebar rebar = null;

                // Stage 1 — shape-driven SC-37 scaled to the vertical + foot box.
                shapes.TryGetValue("37", out RShape sc37);
                if (sc37 != null)
                {
                    XYZ origin = new XYZ(barX, barY, bendZ);
                    rebar = TryCreateFromRebarShape(columnHost, bType, sc37, origin, footDir, "vertical");
                    if (rebar != null)
                    {
                        try
                        {
                            double vExtFt = topZ - bendZ;
                            XYZ vExt = XYZ.BasisZ * vExtFt;
                            XYZ footExt = footDir * footLenFt;
                            // The shape is scaled from the bend point by a vertical extent and a
                            // foot extent. If scaling throws, the bar is kept at the shape's
                            // default sizes.
                            rebar.GetShapeDrivenAccessor().ScaleToBox(origin, vExt, footExt);
                            Logger.Info(string.Format("  Starter {0} placed (Stage 1: shape-driven SC-37 + ScaleToBox, vExt={1:F0}mm)", mark, vExtFt * 304.8));
                        }
                        catch (Exception ex)
                        {
                            Logger.Warn("  Starter " + mark + " ScaleToBox failed (kept at defaults): " + ex.Message);
                        }
                    }
                    else
                    {
                        Logger.Warn("  Starter " + mark + " Stage 1 (shape-driven SC-37) FAILED");
                    }
                }

                // Stage 2 — explicit L-curves.
                if (rebar == null)
                {
                    // The foot segment comes first so the two lines join end to start at pBend.
                    var lCurves = new List<Curve> { Line.CreateBound(pBack, pBend), Line.CreateBound(pBend, pTop) };
                    rebar = MakeBar(columnHost, bType, null, lCurves, XYZ.BasisZ);
                    if (rebar != null)
                    {
                        Logger.Info("  Starter " + mark + " placed (Stage 2: explicit L-curves)");
                    }
                    else
                    {
                        Logger.Warn("  Starter " + mark + " Stage 2 (L-curves) FAILED");
                    }
                }

                // Stage 3 — vertical only.
                if (rebar == null)
                {
                    // The last resort drops the foot and keeps only the vertical leg from bend to
                    // top.
                    var vCurves = new List<Curve> { Line.CreateBound(new XYZ(barX, barY, bendZ), new XYZ(barX, barY, topZ)) };
                    rebar = MakeBar(columnHost, bType, null, vCurves, XYZ.BasisZ);
                    if (rebar != null)
                    {
                        Logger.Warn("  Starter " + mark + " fell back (Stage 3: vertical only)");
                    }
                    else
                    {
                        Logger.Warn("  Starter " + mark + " FAILED to place at all");
                    }
                }

                if (rebar != null)
                {
                    // Only created bars are tagged and returned, so the result can be shorter than
                    // the positions list. Failures show only in the log.
                    Tag(rebar, bar);
                    placed.Add(rebar.Id);
                }
            }

            Logger.Info(string.Format("━━━ PlaceColumnStarter EXIT: {0} placed {1} of {2} requested", bar.BarMark, placed.Count, positions.Count));
            return placed;
        }

        private double BendRadiusFt(int diaMm, SteelGrade grade)
        {
            // Converts the rule's minimum internal radius from millimetres to feet.
            return BendRadiusRules.MinInternalRadiusMm(diaMm, grade) * MM2FT;
        }

        /// <summary>
        /// Replaces each interior corner of a line polyline with a tangent arc
        /// of the given radius. Corners that are nearly straight, or whose
        /// neighbouring segments are too short for the arc, stay sharp.
        /// </summary>
        private IList<Curve> FilletPolyline(IList<Curve> rawLines, double radiusFt)
        {
            // Fewer than two curves, or a near-zero radius, returns the input list itself
            // unchanged.
            if (rawLines == null || rawLines.Count < 2 || radiusFt <= 1e-06)
            {
                return rawLines;
            }

            // Only the first curve's start and every curve's end are read, so the curves are
            // treated as joined end to start.
            var points = new List<XYZ> { rawLines[0].GetEndPoint(0) };
            foreach (Curve line in rawLines)
            {
                points.Add(line.GetEndPoint(1));
            }

            var result = new List<Curve>();
            // start tracks where the next straight piece begins. After a fillet this is the
            // trimmed tangent point, not the original vertex.
            XYZ start = points[0];

            for (int j = 0; j < points.Count - 1; j++)
            {
                XYZ next = points[j + 1];
                // The final segment has no corner after it and is emitted straight from start.
                if (j == points.Count - 2)
                {
                    if (start.DistanceTo(next) > 1e-06)
                    {
                        result.Add(Line.CreateBound(start, next));
                    }
                    break;
                }

                XYZ corner = points[j + 1];
                XYZ after = points[j + 2];
                XYZ dirIn = corner - start;
                XYZ dirOut = after - corner;
                double lenIn = dirIn.GetLength();
                double lenOut = dirOut.GetLength();

                // A zero-length neighbour gives no direction, so the corner stays sharp.
                if (lenIn < 1e-06 || lenOut < 1e-06)
                {
                    if (start.DistanceTo(next) > 1e-06)
                    {
                        result.Add(Line.CreateBound(start, next));
                    }
                    start = next;
                    continue;
                }

                dirIn = dirIn.Normalize();
                dirOut = dirOut.Normalize();
                double dot = dirIn.DotProduct(dirOut);
                dot = Math.Max(-1.0, Math.Min(1.0, dot));
                // interior is the angle between the two segments: π for a straight run and π/2 for
                // a right-angle bend.
                double interior = Math.PI - Math.Acos(dot);

                // Corners within MIN_L of a straight run or of a full fold-back stay sharp.
                if (interior < MIN_L || interior > Math.PI - MIN_L)
                {
                    if (start.DistanceTo(next) > 1e-06)
                    {
                        result.Add(Line.CreateBound(start, next));
                    }
                    start = next;
                    continue;
                }

                double tanHalf = Math.Tan(interior / 2.0);
                if (Math.Abs(tanHalf) < 1e-06)
                {
                    tanHalf = 1.0;
                }
                // The tangent points sit r / tan(interior/2) back from the corner. At a 90° corner
                // with r = 0.1 ft, tan 45° = 1, so each side is trimmed by 0.1 ft.
                double tangentLen = radiusFt / tanHalf;

                // If a trim would use up either neighbouring segment, the corner stays sharp.
                if (tangentLen >= lenIn - 1e-06 || tangentLen >= lenOut - 1e-06)
                {
                    if (start.DistanceTo(next) > 1e-06)
                    {
                        result.Add(Line.CreateBound(start, next));
                    }
                    start = next;
                    continue;
                }

                XYZ tangentIn = corner - dirIn * tangentLen;
                XYZ tangentOut = corner + dirOut * tangentLen;
                if (start.DistanceTo(tangentIn) > 1e-06)
                {
                    result.Add(Line.CreateBound(start, tangentIn));
                }

                // The bisector points into the angle. The centre lies r / sin(interior/2) along
                // it, which is r·√2 at 90°, and arcMid is the arc point closest to the corner.
                XYZ bisector = (dirIn.Negate() + dirOut).Normalize();
                double centreDist = radiusFt / Math.Sin(interior / 2.0);
                XYZ centre = corner + bisector * centreDist;
                XYZ towardCorner = (corner - centre).Normalize();
                XYZ arcMid = centre + towardCorner * radiusFt;
                try
                {
                    // Revit builds the arc from its two ends and a point on it. If that fails, a
                    // straight chord joins the tangent points.
                    Arc arc = Arc.Create(tangentIn, tangentOut, arcMid);
                    result.Add(arc);
                }
                catch
                {
                    result.Add(Line.CreateBound(tangentIn, tangentOut));
                }
                // The next segment starts at the outgoing tangent point, so the arc and the
                // following line share an endpoint.
                start = tangentOut;
            }

            return result;
        }

        /// <summary>
        /// Writes a running "MARK-n" number to the rebar's Mark parameter and
        /// the bar note to its Comments parameter.
        /// </summary>
        private void Tag(Rebar r, RebarDefinition bar)
        {
            string mark = bar.BarMark ?? "";
            string markText;
            // An empty mark writes an empty Mark value and does not touch any counter.
            if (string.IsNullOrEmpty(mark))
            {
                markText = "";
            }
            else
            {
                // Counters are kept per mark in _markCounters and persist across calls, so the
                // first V1S bar becomes "V1S-1" and the next "V1S-2".
                _markCounters.TryGetValue(mark, out int counter);
                counter++;
                _markCounters[mark] = counter;
                markText = string.Format("{0}-{1}", mark, counter);
            }
            // The null-conditional calls skip a parameter the rebar lacks instead of throwing.
            r.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.Set(markText);
            r.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(bar.Note ?? "");
        }
    }
}
