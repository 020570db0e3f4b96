/*
 * Turns Revit elements into millimetre geometry records for the rebar engines, and ToBatchElement
 * routes each element by category to the matching extractor and packs the result into a
 * BatchElement. Revit lengths arrive in feet and are converted with FtToMm at the point of use.
 * Foundations take the longest path: GetSlabGeometry resolves the cap depth through
 * ResolveCapDepthMm; pile elements found below the cap, shafts bundled in the cap's own geometry,
 * or the type name then give the pile count; ClassifyPileArrangement, FindCapPlanOutlineXY and
 * FindPileCentroids supply the layout. Most helpers catch their own exceptions and return 0, null,
 * false or an empty list, so a failed probe falls through to the next source. Other public methods
 * describe neighbours: the column or wall standing on a foundation, that column's bars, and a
 * strip footing's stepped soffit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RenvaRix.Core.Engines;
using RenvaRix.Core.Models;

namespace RenvaRix.Revit.Selection
{
    /// <summary>
    /// Extracts key geometry from a Revit element for use by the rebar calc engines.
    /// Handles all major structural types: Beam, Column, Slab (Floor), Wall (shear),
    /// Foundation (Wall-Foundation, Column-Pad, Floor-Pad, Pile Cap).
    /// </summary>
    public static class ElementGeometryExtractor
    {
        /// <summary>
        /// Revit's internal length unit is the foot. Multiplying by 304.8 gives millimetres, and
        /// dividing a millimetre tolerance by it gives feet, for example 100 mm → about 0.328 ft.
        /// </summary>
        private const double FtToMm = 304.8;

        /// <summary>
        /// A cap deeper than this multiple of its smaller plan extent is
        /// treated as a family that bundles a pile/shaft below the cap.
        /// </summary>
        private const double CapDepthAspectLimit = 2.5;

        /// <summary>
        /// Builds a beam record from two sources: the location curve gives the span and the end
        /// supports, and the family type gives the section. Width and depth fall back to 300 and
        /// 500 mm when none of the listed type parameters stores a length. The span stays at its
        /// default when the beam has no curve location.
        /// </summary>
        public static BeamGeometry GetBeamGeometry(Element element)
        {
            var result = new BeamGeometry { Mark = GetMark(element) };

            if (element.Location is LocationCurve lc)
            {
                // Curve length in feet converted to mm, for example a 20 ft curve gives 6096 mm.
                // This is only the starting value; the bounding-box check below may replace it.
                result.SpanMm = lc.Curve.Length * FtToMm;

                // ── Bounding-box-aware span correction ──
                // The LocationCurve can be much shorter than the beam's
                // physical length. Project the bounding box onto the curve's
                // plan direction to get the beam's axial extent.
                var bb = element.get_BoundingBox(null);
                if (bb != null && lc.Curve is Line beamLine)
                {
                    XYZ dir = beamLine.Direction;
                    // Plan length of the direction vector. A purely vertical line has dirMag near
                    // 0 and skips the correction.
                    double dirMag = Math.Sqrt((dir.X * dir.X) + (dir.Y * dir.Y));
                    if (dirMag > 1e-9)
                    {
                        double unitDirX = Math.Abs(dir.X / dirMag);
                        double unitDirY = Math.Abs(dir.Y / dirMag);
                        // Projects the plan bounding box onto the beam direction by weighting each
                        // side with the absolute direction component. Example: a beam along X
                        // (unit 1, 0) in a box 8 ft by 1 ft gives 8 × 304.8 = 2438.4 mm. A
                        // diagonal beam mixes both sides, so part of the section width is counted
                        // as well.
                        double axialBboxMm = ((unitDirX * (bb.Max.X - bb.Min.X)) + (unitDirY * (bb.Max.Y - bb.Min.Y))) * FtToMm;

                        // If the LocationCurve is less than half the bounding
                        // box axial extent, use the axial extent instead.
                        if (axialBboxMm > 1.0 && result.SpanMm < 0.5 * axialBboxMm)
                        {
                            // Example: a curve of 1000 mm with an axial extent of 3000 mm gives
                            // 1000 < 1500, so the span becomes 3000 mm. A 2000 mm curve in the
                            // same box would be kept. The 1 mm floor stops a degenerate box from
                            // replacing the span.
                            result.SpanMm = axialBboxMm;
                        }
                    }
                }

                // Detect support type at each end:
                // Continuous = structural column or framing present at that end
                // Fixed = wall present at that end
                // Pinned = nothing (simple support)
                var doc = element.Document;
                // The document can be null for an element not tied to one. Both ends then keep the
                // BeamGeometry default support types.
                if (doc != null)
                {
                    XYZ leftPt  = lc.Curve.GetEndPoint(0);
                    XYZ rightPt = lc.Curve.GetEndPoint(1);
                    // Each end is probed on its own. The beam's own id is passed so that its
                    // bounding box, which always covers its own end points, is not counted as
                    // framing support.
                    result.LeftSupportType  = DetectSupportType(doc, leftPt,  element.Id);
                    result.RightSupportType = DetectSupportType(doc, rightPt, element.Id);
                }
            }

            // Section sizes come from the type (FamilySymbol), not the instance. GetDimByName
            // tries the names in order and takes the first that stores a double, so a type
            // defining both "b" and "Width" uses "b".
            if ((element as FamilyInstance)?.Symbol is FamilySymbol symbol)
            {
                // b and d parameter names (IS 456 notation)
                result.WidthMm = GetDimByName(symbol, "b", "Width", "Flange Width", "Web Width") ?? 300;
                result.DepthMm = GetDimByName(symbol, "d", "Depth", "h", "Height") ?? 500;
            }

            return result;
        }

        /// <summary>
        /// Spatially detect what is at a beam end.
        /// Checks for: structural column (→ Continuous), wall (→ Fixed),
        /// other structural framing (→ Continuous) or nothing (→ Pinned).
        /// Searches a 1 ft cube around the support point.
        /// </summary>
        private static string DetectSupportType(Document doc, XYZ point, Autodesk.Revit.DB.ElementId excludeId)
        {
            // The cube spans ±0.5 ft on each axis around the end point. The checks run in priority
            // order, so a column beats a wall and a wall beats framing when several touch the same
            // cube.
            const double TOL = 0.5; // 0.5 ft ≈ 15 cm tolerance
            var outline = new Outline(
                new XYZ(point.X - TOL, point.Y - TOL, point.Z - TOL),
                new XYZ(point.X + TOL, point.Y + TOL, point.Z + TOL));

            // The three collectors reuse one filter instance. BoundingBoxIntersectsFilter tests
            // element bounding boxes, not solids, so a large element whose box reaches the point
            // counts even where its body does not.
            var bbFilter = new BoundingBoxIntersectsFilter(outline);

            // Check structural columns
            var cols = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralColumns)
                .WhereElementIsNotElementType()
                .WherePasses(bbFilter)
                .ToList();
            if (cols.Count > 0) return "Continuous";

            // Check walls (classify as shear/fixed support)
            var walls = new FilteredElementCollector(doc)
                .OfClass(typeof(Wall))
                .WherePasses(bbFilter)
                .ToList();
            // The wall collector selects by class, which excludes types by itself, and has no
            // category or structural check. Any wall touching the cube therefore yields Fixed.
            if (walls.Count > 0) return "Fixed";

            // Check structural framing (beam-beam connection)
            var framing = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralFraming)
                .WhereElementIsNotElementType()
                .WherePasses(bbFilter)
                .Where(e => e.Id != excludeId)
                .ToList();
            // Excluding the beam's own id matters only here, because the beam is itself framing
            // and its box always touches its end points.
            if (framing.Count > 0) return "Continuous";

            // Pinned is the result when the cube touches no column, wall or other framing.
            return "Pinned";
        }

        /// <summary>
        /// Solve a slanted cylinder's DIAMETER from its plan bounding box.
        /// For a cylinder of diameter Ø and length L along the unit axis du,
        /// each plan axis gives an independent estimate
        /// Ø = (bbox − L·|du|) / sqrt(1 − du²); the better-conditioned axis
        /// is kept. Falls back to the other axis, then to the smaller bbox
        /// side, when an estimate is not usable.
        /// </summary>
        internal static double SlantedCylinderDiameterMm(
            double dxMm, double dyMm, XYZ du, double Lmm)
        {
            // s_x = sqrt(1 − du.X²) is the factor by which the diameter shows up in the X plan
            // extent. The Max(0, …) guard stops rounding from producing NaN when |du.X| is
            // slightly above 1.
            double s_x = Math.Sqrt(Math.Max(0.0, 1.0 - du.X * du.X));
            double s_y = Math.Sqrt(Math.Max(0.0, 1.0 - du.Y * du.Y));
            // Solves dx = L·|du.X| + Ø·s_x for Ø. Example: du = (0.6, 0, 0.8), L = 3000 and dx =
            // 2600 give s_x = 0.8 and Ø = (2600 − 1800) / 0.8 = 1000 mm. An axis whose factor
            // falls below 0.001 is left as NaN.
            double diaFromX = s_x > 1e-3 ? (dxMm - Lmm * Math.Abs(du.X)) / s_x : double.NaN;
            double diaFromY = s_y > 1e-3 ? (dyMm - Lmm * Math.Abs(du.Y)) / s_y : double.NaN;
            // The axis with the larger factor is chosen because a small divisor magnifies any
            // error in the bounding box. Ties go to X.
            double dia = s_x >= s_y ? diaFromX : diaFromY;
            // When the chosen estimate is NaN or not positive, the Y estimate is taken, or the X
            // estimate when Y is NaN. The next line handles the case where that value is still
            // unusable.
            if (double.IsNaN(dia) || dia <= 0) dia = double.IsNaN(diaFromY) ? diaFromX : diaFromY;
            // Last resort: the smaller plan side. For an upright cylinder this equals its
            // diameter.
            if (double.IsNaN(dia) || dia <= 0) dia = Math.Min(dxMm, dyMm);
            return dia;
        }

        /// <summary>
        /// Parse a column Ø from the family / type NAME, e.g. "COL-Ø600mm"
        /// or "600 DIA". Returns the parsed diameter in mm (100–3000) or
        /// null if there is no clear Ø marker.
        /// </summary>
        internal static double? TryParseColumnDiaFromName(Element element)
        {
            try
            {
                // Type name and family name are joined so that a marker in either one is found.
                // element.Name is read only when the element is not a family instance or both
                // symbol names are blank; a null symbol gives a single space, which counts as
                // blank.
                string raw = "";
                if (element is FamilyInstance fi)
                {
                    raw = (fi.Symbol?.Name ?? "") + " " + (fi.Symbol?.FamilyName ?? "");
                }
                if (string.IsNullOrWhiteSpace(raw))
                {
                    raw = element.Name ?? "";
                }
                // Upper-casing lets the patterns match "dia", "Dia" and "DIA" alike.
                // ToUpperInvariant also maps ø to Ø, so the symbol is matched in either case.
                raw = raw.ToUpperInvariant();
                // Match patterns like "Ø600", "Ø600MM", "600mm Ø", "600 DIA".
                var m = Regex.Match(raw, @"(\d{2,4})\s*(?:MM)?\s*(?:DIA|DIAM|Ø|ø)\b");
                if (!m.Success)
                {
                    // Second pattern: the marker first, an optional dot, then the digits.
                    // Examples: "COL-Ø600MM" → 600 and "DIA.450" → 450.
                    m = Regex.Match(raw, @"(?:DIA|DIAM|Ø|ø)\.?\s*(\d{2,4})");
                }
                // Values outside 100–3000 mm are discarded. For example "Ø12" parses to 12 and
                // returns null instead of a diameter.
                if (m.Success && double.TryParse(m.Groups[1].Value, out double d) && d >= 100 && d <= 3000)
                {
                    return d;
                }
            }
            catch
            {
                // best-effort
            }
            return null;
        }

        public static ColumnGeometry GetColumnGeometry(Element element)
        {
            // Builds a column record in five stages: type parameters for circular sizes, a
            // rectangular fallback with bounding-box circle detection, a diameter parsed from the
            // name that overrides both, then height from the bounding box Z and finally from level
            // offsets. For circular columns WidthMm holds the diameter. DepthMm is set to 0 on
            // every circular path except the radius and diameter parameter path, which leaves it
            // at its initial value.
            var result = new ColumnGeometry { Mark = GetMark(element) };

            var symbol = (element as FamilyInstance)?.Symbol;
            if (symbol != null)
            {
                // 1. Perfect Circular Detection via parameters: r (Radius) or D (Diameter)
                double? radiusParam = GetDimByName(symbol, "r", "Radius", "Column Radius", "Section Radius");
                // This list also accepts "d", the same name the rectangular fallback reads as
                // depth. A value found here is therefore not treated as proof of a circle on its
                // own; the name check and the narrower lookup below decide.
                double? diameterParam = GetDimByName(symbol, "D", "Diameter", "diam", "Column Diameter", "Section Diameter", "d");
                bool isPerfectlyCircular = false;

                // A radius parameter is taken as decisive, and the width becomes 2 × r. For
                // example r = 300 mm gives 600 mm.
                if (radiusParam.HasValue)
                {
                    result.IsCircular = true;
                    result.WidthMm = radiusParam.Value * 2.0;
                    isPerfectlyCircular = true;
                }
                else if (diameterParam.HasValue)
                {
                    string fam = (symbol.Family?.Name ?? string.Empty).ToLowerInvariant();
                    string typ = (symbol.Name ?? string.Empty).ToLowerInvariant();
                    bool isCircularFamName = fam.Contains("circ") || fam.Contains("round") || fam.Contains("circular") ||
                                             typ.Contains("circ") || typ.Contains("round") || typ.Contains("circular");
                    
                    // Repeats the diameter lookup without "diam" and "d". A diameter found only
                    // under those two names therefore needs a circular family or type name before
                    // it counts.
                    var cSpecificDia = GetDimByName(symbol, "D", "Diameter", "Column Diameter", "Section Diameter");
                    if (cSpecificDia.HasValue || isCircularFamName)
                    {
                        result.IsCircular = true;
                        result.WidthMm = diameterParam.Value;
                        isPerfectlyCircular = true;
                    }
                }

                // 2. Rectangular fallback
                if (!isPerfectlyCircular)
                {
                    // Rectangular defaults are 300 × 300 mm when no width or depth parameter
                    // exists. These values stay in place unless the bounding-box tests below find
                    // a circle.
                    result.WidthMm = GetDimByName(symbol, "b", "Width", "w") ?? 300;
                    result.DepthMm = GetDimByName(symbol, "d", "Depth", "h") ?? 300;

                    // ── Geometric circular heuristics ──
                    // A family or type name carrying circ/round keywords is
                    // checked against its bounding box: slanted columns are
                    // solved as tilted cylinders, upright ones are accepted
                    // when the bbox X and Y extents match within 5%.
                    string fam2 = (symbol.Family?.Name ?? string.Empty).ToLowerInvariant();
                    string typ2 = (symbol.Name ?? string.Empty).ToLowerInvariant();
                    bool famSaysCircular = fam2.Contains("circ") || fam2.Contains("round") || fam2.Contains("circular") ||
                                           typ2.Contains("circ") || typ2.Contains("round") || typ2.Contains("circular");
                    if (famSaysCircular)
                    {
                        var bbCol = element.get_BoundingBox(null);
                        if (bbCol != null)
                        {
                            // Plan extents of the whole instance in mm. For a vertical cylinder
                            // both equal the diameter; for a slanted one they also include the
                            // projection of the axis.
                            double xCol = (bbCol.Max.X - bbCol.Min.X) * FtToMm;
                            double yCol = (bbCol.Max.Y - bbCol.Min.Y) * FtToMm;

                            // ── Slanted-solid corrector ──────────────────
                            // A slanted column's LocationCurve gives the axis;
                            // its plan bbox then mixes the diameter with the
                            // axis projection, which SlantedCylinderDiameterMm
                            // separates again.
                            XYZ? axisDir = null;
                            if (element is FamilyInstance fiCol)
                            {
                                if (fiCol.Location is LocationCurve locCurve &&
                                    locCurve.Curve is Line axisLine)
                                {
                                    XYZ ad = axisLine.GetEndPoint(1) - axisLine.GetEndPoint(0);
                                    double adXy = Math.Sqrt(ad.X * ad.X + ad.Y * ad.Y);
                                    // A line counts as slanted only when it has both a plan
                                    // component and a vertical component. A plan-only or
                                    // vertical-only axis leaves axisDir null and goes to the
                                    // upright test.
                                    if (adXy > 1e-6 && Math.Abs(ad.Z) > 1e-6)
                                    {
                                        axisDir = ad;
                                    }
                                }
                            }

                            if (xCol > 0 && yCol > 0)
                            {
                                if (axisDir is XYZ ad)
                                {
                                    // ad is not normalised, so its length is the axis length in
                                    // feet. du is the unit vector that SlantedCylinderDiameterMm
                                    // expects.
                                    double L = ad.GetLength() * FtToMm;
                                    XYZ du = ad.Normalize();
                                    double dia = SlantedCylinderDiameterMm(xCol, yCol, du, L);
                                    result.IsCircular = true;
                                    // The solved diameter is kept only when it is above 1 mm and
                                    // no larger than the smaller plan side plus 1 mm, because a
                                    // cylinder's diameter cannot exceed any of its plan extents.
                                    // Otherwise the smaller side is used.
                                    result.WidthMm = (dia > 1.0) && (dia <= Math.Min(xCol, yCol) + 1.0)
                                                     ? dia
                                                     : Math.Min(xCol, yCol);
                                    result.DepthMm = 0; // DrawCircleCut uses 0 for radius
                                }
                                else if (Math.Abs(xCol - yCol) / Math.Max(xCol, yCol) < 0.05)
                                {
                                    // Pure upright cylinder — bbox X==Y within
                                    // 5% is the unambiguous case.
                                    result.IsCircular = true;
                                    // Example: a box of 598 × 610 mm gives 12 / 610 ≈ 2%, below
                                    // 5%, so the column is circular with width 604 mm. A box of
                                    // 600 × 700 mm (14%) stays rectangular with the parameter
                                    // sizes.
                                    result.WidthMm = (xCol + yCol) * 0.5;
                                    result.DepthMm = 0; // DrawCircleCut uses 0 for radius
                                }
                            }
                        }
                    }
                }
            }

            // 3. Family-NAME diameter override. The name is the designer's
            //    explicit intent, so it overrides a rectangular guess and
            //    corrects a circular diameter that disagrees. Logged whenever
            //    it actually changes something.
            double? nameDia = TryParseColumnDiaFromName(element);
            if (nameDia.HasValue)
            {
                // nameDia is applied after the geometry and parameter stages, so it wins whenever
                // it exists. Example: a parameter diameter of 550 mm with "Ø600" in the name is
                // logged and set to 600 mm. A rectangular column named "600 DIA" becomes circular.
                if (!result.IsCircular ||
                    Math.Abs(result.WidthMm - nameDia.Value) > 1.0)
                {
                    Logger.Info(
                        $"Column {result.Mark}: diameter from name = {nameDia.Value:F0}mm " +
                        $"(geometry/param gave {(result.IsCircular ? $"{result.WidthMm:F0}mm" : "rect/unset")}).");
                }
                result.IsCircular = true;
                result.WidthMm = nameDia.Value;
                result.DepthMm = 0;
            }

            // 4. Height derived from the 3D bounding box Z-extent
            try
            {
                // The bounding-box Z extent spans everything in the instance, so the height is the
                // physical top minus bottom, not a level-to-level distance.
                var bb3d = element.get_BoundingBox(null);
                if (bb3d != null)
                {
                    double hCol = (bb3d.Max.Z - bb3d.Min.Z) * FtToMm;
                    // Heights of 100 mm or less are treated as unreadable and left for the
                    // parameter fallback.
                    if (hCol > 100)
                    {
                        result.HeightMm = hCol;
                    }
                }
            }
            catch
            {
                // ignore
            }

            // 5. Final parameter fallback for height (TopLevel/BaseLevel offsets)
            if (result.HeightMm <= 100)
            {
                // GetDoubleParam returns feet, not mm, so the subtraction is done in feet and
                // converted afterwards.
                double? uh = GetDoubleParam(element, BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM);
                double? th = GetDoubleParam(element, BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM);
                // A missing top offset counts as 3 ft and a missing base offset as 0. Example: top
                // 10 ft and base 1 ft give 9 × 304.8 = 2743.2 mm. A zero or negative result is
                // replaced by 3000 mm.
                result.HeightMm = ((th ?? 3.0) - (uh ?? 0)) * FtToMm;
                if (result.HeightMm <= 0) result.HeightMm = 3000;
            }

            return result;
        }

        public static SlabGeometry GetSlabGeometry(Element element)
        {
            // Fills plan spans and thickness both for floors and for any other element passed
            // here, such as pads and pile caps. Only the non-floor path resolves the cap depth and
            // checks the plan extent against the concrete outline.
            var result = new SlabGeometry { Mark = GetMark(element) };

            // Check Floor first: slabs take their thickness from the floor type.
            if (element is Floor floor)
            {
                var ft = floor.FloorType;
                // Thickness comes from the floor type's thickness parameter. It is 200 mm when
                // that parameter is missing or not a double, and it is not checked against
                // geometry.
                result.ThicknessMm = GetDimParam(ft, BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM) ?? 200;

                // Get XY span from bounding box (slabs don't have a curve location)
                var bb = element.get_BoundingBox(null);
                if (bb != null)
                {
                    // Spans are the sides of the axis-aligned bounding box. A floor rotated in
                    // plan therefore reports the sides of its enclosing rectangle, not its own
                    // edge lengths.
                    result.SpanXMm = (bb.Max.X - bb.Min.X) * FtToMm;
                    result.SpanYMm = (bb.Max.Y - bb.Min.Y) * FtToMm;
                }
            }
            else
            {
                // For all other elements (pad foundations, pile caps, etc.)
                var bb = element.get_BoundingBox(null);
                if (bb != null)
                {
                    result.SpanXMm = (bb.Max.X - bb.Min.X) * FtToMm;
                    result.SpanYMm = (bb.Max.Y - bb.Min.Y) * FtToMm;
                    // Raw bounding-box depth. It is kept below as bbBarZMm for comparison and as
                    // the fallback.
                    result.ThicknessMm = (bb.Max.Z - bb.Min.Z) * FtToMm;

                    // The bbox Z can include a pile or shaft bundled below
                    // the cap, so resolve the real cap depth.
                    double bbBarZMm = result.ThicknessMm;
                    // ResolveCapDepthMm returns 0 when the box is missing or an exception occurs.
                    // The next check then restores the raw box depth.
                    result.ThicknessMm = ResolveCapDepthMm(element, out string capSource);
                    if (result.ThicknessMm <= 0)
                    {
                        result.ThicknessMm = bbBarZMm;
                    }
                    // The two log forms separate a depth that was corrected (more than 1 mm from
                    // the box depth) from one that matches the box.
                    if (System.Math.Abs(result.ThicknessMm - bbBarZMm) > 1.0)
                    {
                        Logger.Info(
                            $"CapDepth {element.Id}: {result.ThicknessMm:F0}mm from {capSource}; " +
                            $"bbox Z was {bbBarZMm:F0}mm.");
                    }
                    else
                    {
                        Logger.Info(
                            $"CapDepth {element.Id}: {result.ThicknessMm:F0}mm from {capSource}.");
                    }

                    // Compare the bbox plan extent with the concrete outline
                    // and log any mismatch.
                    try
                    {
                        // FindCapPlanOutlineXY returns the outer loop of the largest horizontal
                        // face. Three vertices is the least that can enclose an area.
                        var outline = FindCapPlanOutlineXY(element);
                        if (outline != null && outline.Count >= 3)
                        {
                            double outMinX = outline.Min(p => p.X);
                            double outMaxX = outline.Max(p => p.X);
                            double outMinY = outline.Min(p => p.Y);
                            double outMaxY = outline.Max(p => p.Y);
                            double outSpanXMm = (outMaxX - outMinX) * FtToMm;
                            double outSpanYMm = (outMaxY - outMinY) * FtToMm;

                            // A positive difference means the bounding box reaches beyond the
                            // concrete outline on that axis.
                            double dXMm = result.SpanXMm - outSpanXMm;
                            double dYMm = result.SpanYMm - outSpanYMm;

                            // Either axis off by more than 50 mm triggers the warning. Example: a
                            // 2400 mm box side against a 2300 mm outline is 100 mm off and is
                            // warned. Only logging is affected; the spans keep their box values.
                            bool bboxImplausible =
                                (System.Math.Abs(dXMm) > 50.0) ||
                                (System.Math.Abs(dYMm) > 50.0);
                            if (bboxImplausible)
                            {
                                Logger.Warn(
                                    $"PlanExtent {element.Id}: bbox " +
                                    $"{result.SpanXMm:F0}x{result.SpanYMm:F0}mm " +
                                    $"but concrete outline is {outSpanXMm:F0}x{outSpanYMm:F0}mm " +
                                    $"(bbox larger by {dXMm:F0}x{dYMm:F0}mm); " +
                                    $"outline sits at local " +
                                    $"X {(outMinX - bb.Min.X) * FtToMm:F0}..{(outMaxX - bb.Min.X) * FtToMm:F0}, " +
                                    $"Y {(outMinY - bb.Min.Y) * FtToMm:F0}..{(outMaxY - bb.Min.Y) * FtToMm:F0}mm.");
                            }
                            else
                            {
                                Logger.Info(
                                    $"PlanExtent {element.Id}: bbox matches concrete outline " +
                                    $"({outSpanXMm:F0}x{outSpanYMm:F0}mm).");
                            }
                        }
                    }
                    catch
                    {
                        // best-effort
                    }
                }
            }
            return result;
        }

        // Rotate each (x,y) point by -theta around the bbox centre so the
        // shape is brought into the cap-local frame.
        private static void RotateToCapLocal(
            System.Collections.Generic.List<XYZ> pts,
            BoundingBoxXYZ bb,
            double thetaRad,
            out double[] rx,
            out double[] ry)
        {
            // Both output arrays always match the input count and are empty for a null or empty
            // list, so callers can index them without a null check.
            rx = new double[pts?.Count ?? 0];
            ry = new double[pts?.Count ?? 0];
            if (pts == null || pts.Count == 0) return;
            // Rotation is about the bounding-box centre, or the model origin when bb is null. The
            // pivot only shifts the result, and callers later re-anchor at the minimum through
            // ToLocalMm.
            double anchorX = bb != null ? (bb.Min.X + bb.Max.X) / 2.0 : 0.0;
            double anchorY = bb != null ? (bb.Min.Y + bb.Max.Y) / 2.0 : 0.0;
            // Rotating by −θ undoes a plan rotation of θ. Example: with θ = 30°, a point 1 ft
            // along +X from the pivot lands at (0.866, −0.5) ft from it.
            double cos = Math.Cos(-thetaRad);
            double sin = Math.Sin(-thetaRad);
            for (int i = 0; i < pts.Count; i++)
            {
                double dx = pts[i].X - anchorX;
                double dy = pts[i].Y - anchorY;
                rx[i] = dx * cos - dy * sin + anchorX;
                ry[i] = dx * sin + dy * cos + anchorY;
            }
        }

        // Translate the rotated points into a flat mm-units local array
        // anchored at the origin, optionally sorted by Y row then X.
        private static double[] ToLocalMm(
            double[] rx, double[] ry,
            double originXft, double originYft,
            bool sortLocal)
        {
            // Returns null when there are no points; callers store that as "no data" in the batch
            // element.
            if (rx == null || rx.Length == 0) return null;
            int n = rx.Length;
            // With sortLocal, points are ordered by Y and then X after rounding to whole mm, so
            // two piles whose Y differs by a fraction of a mm are ordered by X. Without it the
            // input order is kept.
            int[] order = sortLocal
                ? System.Linq.Enumerable.Range(0, n).OrderBy(i => Math.Round((ry[i] - originYft) * FtToMm, 0))
                                                     .ThenBy(i => Math.Round((rx[i] - originXft) * FtToMm, 0)).ToArray()
                : System.Linq.Enumerable.Range(0, n).ToArray();
            // The output is interleaved as x0, y0, x1, y1 and so on, 2n values in mm relative to
            // the given origin. Example: a point at origin + (1, 2) ft becomes 304.8, 609.6.
            var flatMm = new double[n * 2];
            for (int k = 0; k < order.Length; k++)
            {
                int i = order[k];
                flatMm[k * 2]     = (rx[i] - originXft) * FtToMm;
                flatMm[k * 2 + 1] = (ry[i] - originYft) * FtToMm;
            }
            return flatMm;
        }

        // ── Foundation (Pad) cap-depth resolution ──────────────────────
        // Priority order:
        //   1) GEOMETRY      — depth of the largest solid, when the bbox
        //                      reaches more than 200mm below it
        //   2) TYPE NAME     — a `WxLxD` triple in the type/family name
        //   3) ASPECT CLAMP  — bbox depth beyond CapDepthAspectLimit × the
        //                      smaller plan extent
        //   4) BBOX          — the bounding-box depth as-is
        public static double ResolveCapDepthMm(Element element, out string source)
        {
            // source records which step produced the depth, for the log in GetSlabGeometry. It
            // stays "none" only on the two early returns for a null element or a missing box.
            source = "none";
            try
            {
                if (element == null) return 0;
                var bbOuter = element.get_BoundingBox(null);
                if (bbOuter == null) return 0;
                // All three extents come from the same axis-aligned bounding box and are in mm.
                double bbCapZMm = (bbOuter.Max.Z - bbOuter.Min.Z) * FtToMm;
                double capXMm = (bbOuter.Max.X - bbOuter.Min.X) * FtToMm;
                double capYMm = (bbOuter.Max.Y - bbOuter.Min.Y) * FtToMm;

                // (1) Geometry first.
                double geomResolvedMm = TryResolveCapDepthFromGeometry(element, out string how);
                // Geometry is used only when the bounding box is more than 200 mm deeper than the
                // solid's depth. Example: a 3500 mm box with a 900 mm solid depth is accepted and
                // clamped to 900. A smaller difference passes to the name step.
                if (geomResolvedMm > 0 && bbCapZMm > geomResolvedMm + 200)
                {
                    source = $"GEOMETRY ({how})";
                    return ClampCapDepth(geomResolvedMm);
                }

                // (2) Type / family name parse.
                double nameMm = TryParseCapDepthFromName(element);
                // The name step uses the same 200 mm margin. "PAD 1500x1500x600" with a 2000 mm
                // box gives 600; the same name with a 700 mm box falls through.
                if (nameMm > 0 && bbCapZMm > nameMm + 200)
                {
                    source = "TYPE NAME";
                    return ClampCapDepth(nameMm);
                }

                // (3) Aspect clamp — unverified guess.
                double spanMinMm = System.Math.Min(capXMm, capYMm);
                // Example: a plan of 800 × 1200 mm with a box depth of 2500 mm gives 2500 > 2.5 ×
                // 800 = 2000, so the depth becomes 800 mm, the smaller plan side.
                if (spanMinMm > 1 && bbCapZMm > CapDepthAspectLimit * spanMinMm)
                {
                    source = "ASPECT CLAMP (unverified)";
                    return ClampCapDepth(spanMinMm);
                }

                // (4) bbox — keeps the row alive.
                source = "BBOX";
                // Unlike the other steps, the box depth is returned unclamped, so it can fall
                // below 200 mm or above 3000 mm.
                return bbCapZMm;
            }
            catch
            {
                // An exception yields 0 with source "failed". GetSlabGeometry then falls back to
                // the box depth.
                source = "failed";
                return 0;
            }
        }

        /// <summary>
        /// True when the cap's plan outline is rotated more than 0.5° off
        /// the project axes; <paramref name="angleDeg"/> receives the
        /// deviation of the longest outline edge. Returns false when the
        /// outline cannot be read.
        /// </summary>
        public static bool IsFoundationRotatedInPlan(Autodesk.Revit.DB.Element element, out double angleDeg)
        {
            angleDeg = 0;
            try
            {
                var outline = FindCapPlanOutlineXY(element);
                if (outline == null || outline.Count < 3)
                    return false;

                // Only the longest outline edge sets the angle, and shorter edges are ignored.
                // When two edges are equally long, the first one found is kept.
                double bestLen = 0.0;
                double bestAngleDeg = 0.0;
                for (int k = 0; k < outline.Count; k++)
                {
                    var p0 = outline[k];
                    var p1 = outline[(k + 1) % outline.Count];
                    double dx = p1.X - p0.X;
                    double dy = p1.Y - p0.Y;
                    double len = Math.Sqrt(dx * dx + dy * dy);
                    if (len <= bestLen)
                        continue;
                    bestLen = len;
                    // Angle of the edge in degrees, in the range −180 to 180.
                    bestAngleDeg = Math.Atan2(dy, dx) * 180.0 / Math.PI;
                }

                // Folding into 0–45° treats edges along either axis, in either direction, as
                // unrotated. Example: an edge at 120° gives 120 % 90 = 30 and then min(30, 60) =
                // 30°. An edge at 178° gives 88 and then 2°.
                double normAngle = Math.Abs(bestAngleDeg) % 90.0;
                double deviation = Math.Min(normAngle, 90.0 - normAngle);
                angleDeg = deviation;
                // A deviation of 0.5° or less is reported as not rotated, with angleDeg still set
                // to the small deviation.
                if (deviation <= 0.5)
                    return false;

                // Verify this is a genuine rotation: if the outline spans,
                // measured along the longest edge, match the axis-aligned
                // bbox spans within 1% of the larger side, the outline is
                // not really rotated.
                var bb = element.get_BoundingBox(null);
                if (bb != null)
                {
                    // Projects every outline vertex onto axes aligned with the longest edge, then
                    // compares those spans with the bounding-box spans in both pairings.
                    double angleRad = bestAngleDeg * Math.PI / 180.0;
                    double cosTheta = Math.Cos(angleRad);
                    double sinTheta = Math.Sin(angleRad);
                    double minXPrime = double.MaxValue, maxXPrime = double.MinValue;
                    double minYPrime = double.MaxValue, maxYPrime = double.MinValue;
                    foreach (var p in outline)
                    {
                        double xp = p.X * cosTheta + p.Y * sinTheta;
                        double yp = -p.X * sinTheta + p.Y * cosTheta;
                        if (xp < minXPrime) minXPrime = xp;
                        if (xp > maxXPrime) maxXPrime = xp;
                        if (yp < minYPrime) minYPrime = yp;
                        if (yp > maxYPrime) maxYPrime = yp;
                    }
                    double outSpanX = maxXPrime - minXPrime;
                    double outSpanY = maxYPrime - minYPrime;
                    double bboxSpanX = bb.Max.X - bb.Min.X;
                    double bboxSpanY = bb.Max.Y - bb.Min.Y;
                    // The tolerance is 1% of the larger box side, in feet. For example a 10 ft box
                    // allows 0.1 ft.
                    double threshold = 0.01 * Math.Max(bboxSpanX, bboxSpanY);
                    bool aligned = (Math.Abs(bboxSpanX - outSpanX) < threshold) &&
                                   (Math.Abs(bboxSpanY - outSpanY) < threshold);
                    bool alignedFlipped = (Math.Abs(bboxSpanX - outSpanY) < threshold) &&
                                          (Math.Abs(bboxSpanY - outSpanX) < threshold);
                    if (aligned || alignedFlipped)
                    {
                        // False positive: the outline is axis-aligned.
                        return false;
                    }
                }
                // Reached when the deviation exceeds 0.5° and either the box is missing or its
                // spans disagree with the edge-aligned spans.
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static double ClampCapDepth(double mm)
        {
            // Limits every depth resolved from geometry, name or aspect to 200–3000 mm. For
            // example 150 → 200 and 3600 → 3000.
            if (mm < 200) return 200;
            if (mm > 3000) return 3000;
            return mm;
        }

        /// <summary>
        /// Measure a pad's cap depth from the largest solid of its geometry:
        /// when the bounding box reaches at least 100mm below that solid,
        /// the depth is the bbox top minus the solid's lowest edge point.
        /// Returns 0 when the bbox is already clean or the solid is unreadable.
        /// </summary>
        internal static double TryResolveCapDepthFromGeometry(Element element, out string how)
        {
            // how exists only for diagnostics. It is replaced on each exit path that has a more
            // specific reason.
            how = "no solid";
            try
            {
                var bb = element?.get_BoundingBox(null);
                if (bb == null) return 0;
                double topZ = bb.Max.Z;
                double bottomZ = bb.Min.Z;
                // A flat bounding box cannot contain any gap below the solid.
                if (topZ - bottomZ < 1e-6) return 0;

                // Medium detail without non-visible objects gives the geometry as normally
                // displayed. References are not computed because only volumes and edges are read.
                var opts = new Options
                {
                    ComputeReferences = false,
                    IncludeNonVisibleObjects = false,
                    DetailLevel = ViewDetailLevel.Medium,
                };
                var geom = element.get_Geometry(opts);
                if (geom == null) return 0;

                Solid largest = null;
                double largestVolume = 0;
                // Top-level solids and solids one level inside a family instance compete on
                // volume; deeper nesting is not searched. GetInstanceGeometry returns the geometry
                // placed at the instance's location, so its Z values compare directly with the
                // bounding box.
                foreach (GeometryObject obj in geom)
                {
                    if (obj is Solid solid && solid.Volume > largestVolume)
                    {
                        largest = solid;
                        largestVolume = solid.Volume;
                    }
                    else if (obj is GeometryInstance inst)
                    {
                        foreach (GeometryObject sub in inst.GetInstanceGeometry())
                        {
                            if (sub is Solid subSolid && subSolid.Volume > largestVolume)
                            {
                                largest = subSolid;
                                largestVolume = subSolid.Volume;
                            }
                        }
                    }
                }
                if (largest == null || largest.Volume < 1e-6) return 0;

                // Lowest Z over all edge end points of the largest solid. For a box-shaped cap
                // this is its soffit.
                double solidMinZ = double.MaxValue;
                foreach (Edge edge in largest.Edges)
                {
                    Curve curve = edge.AsCurve();
                    if (curve == null) continue;
                    XYZ p0 = curve.GetEndPoint(0);
                    XYZ p1 = curve.GetEndPoint(1);
                    solidMinZ = Math.Min(solidMinZ, Math.Min(p0.Z, p1.Z));
                }
                if (solidMinZ == double.MaxValue)
                {
                    how = "no edges";
                    return 0;
                }

                // Example: box bottom 6 ft below the top, solid edges reaching 3 ft below the top.
                // Then 3 ft × 304.8 = 914 mm is empty below, and the depth is also 914 mm.
                double emptyBelowMm = (solidMinZ - bottomZ) * FtToMm;
                // Less than 100 mm of empty space means the box already ends at the concrete. 0 is
                // returned, and ResolveCapDepthMm moves to its next source.
                if (emptyBelowMm < 100)
                {
                    how = $"bbox clean (solid reaches within {emptyBelowMm:F0}mm of bbox bottom)";
                    return 0;
                }
                double depthMm = (topZ - solidMinZ) * FtToMm;
                // A depth under 50 mm is rejected as a sliver rather than a cap.
                if (depthMm < 50)
                {
                    how = "degenerate solid depth";
                    return 0;
                }
                how = $"solid extent, {emptyBelowMm:F0}mm of empty bbox below the concrete, " +
                      $"depth {depthMm:F0}mm";
                return depthMm;
            }
            catch
            {
                how = "geometry read failed";
                return 0;
            }
        }

        /// <summary>
        /// True when the pad depth exceeds CapDepthAspectLimit × the smaller
        /// plan extent — the family may bundle a pile/shaft below the cap.
        /// </summary>
        public static bool CheckCapDepthSanity(
            Element element, double padDepthMm, out string reason)
        {
            // Only reports and never changes any depth. Example: a 2000 mm pad depth on a 700 ×
            // 900 mm plan gives 2000 > 2.5 × 700 = 1750, so it returns true with the reason text.
            reason = null;
            try
            {
                var bb = element?.get_BoundingBox(null);
                if (bb == null || padDepthMm <= 0) return false;
                double spanXMm = (bb.Max.X - bb.Min.X) * FtToMm;
                double spanYMm = (bb.Max.Y - bb.Min.Y) * FtToMm;
                double spanMinMm = Math.Min(spanXMm, spanYMm);
                // A plan side under 1 mm would make the ratio meaningless, so the method returns
                // false.
                if (spanMinMm < 1.0) return false;
                if (padDepthMm > CapDepthAspectLimit * spanMinMm)
                {
                    reason =
                        $"pad depth {padDepthMm:F0}mm vs plan {spanXMm:F0}×{spanYMm:F0}mm " +
                        $"— family may bundle a pile/shaft below the cap";
                    return true;
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Count the pile shafts bundled into one cap element by scanning its
        /// geometry for vertical cylindrical faces and horizontal arc edges.
        /// Probes Fine (with and without non-visible objects), Medium and
        /// Coarse detail in turn; the first probe finding 1–12 distinct
        /// shafts wins. Returns 0 when no probe does.
        /// </summary>
        public static int CountBundledPileShafts(Element pileCap, out string how)
        {
            // how ends as the winning probe's settings or as a failure note. A null cap returns at
            // once with "no geometry".
            how = "no geometry";
            if (pileCap == null) return 0;

            // Each probe starts with fresh counters and an empty circle list, so results from
            // different detail levels are never mixed. The loop stops at the first probe that
            // yields 1–12 shafts.
            foreach (var spec in new[]
            {
                (Lvl: ViewDetailLevel.Fine,   NonVis: true),
                (Lvl: ViewDetailLevel.Fine,   NonVis: false),
                (Lvl: ViewDetailLevel.Medium, NonVis: true),
                (Lvl: ViewDetailLevel.Coarse, NonVis: false),
            })
            {
                try
                {
                    var opts = new Options
                    {
                        ComputeReferences = false,
                        IncludeNonVisibleObjects = spec.NonVis,
                        DetailLevel = spec.Lvl,
                    };
                    var geom = pileCap.get_Geometry(opts);
                    if (geom == null) continue;
                    var capBb = pileCap.get_BoundingBox(null);
                    // A missing bounding box ends the whole search, not just this probe.
                    if (capBb == null) return 0;
                    // pileZ is the cap top minus 1.5 ft. It is passed on to every cylinder scan.
                    double pileZ = capBb.Max.Z - 1.5;
                    var circles = new List<XYZ>();
                    int solidsSeen = 0, facesSeen = 0, cylSeen = 0, vertCyl = 0, arcEdgesSeen = 0, horizArcsSeen = 0;
                    // Geometry is walked at most two instance levels deep: the element's own
                    // instance and instances nested directly inside it. Each level is scanned for
                    // vertical cylindrical faces and for horizontal arc edges, and all centres go
                    // into one list.
                    foreach (GeometryObject obj in geom)
                    {
                        if (obj is GeometryInstance inst)
                        {
                            var instGeom = inst.GetInstanceGeometry();
                            if (instGeom != null)
                            {
                                ScanGeometryForCylinders(instGeom, pileZ, circles,
                                    ref solidsSeen, ref facesSeen, ref cylSeen, ref vertCyl);
                                ScanGeometryForHorizontalArcs(instGeom, circles, ref arcEdgesSeen, ref horizArcsSeen);
                                // One level of nested family instances.
                                foreach (GeometryObject subInstRaw in instGeom)
                                {
                                    if (subInstRaw is GeometryInstance subInst)
                                    {
                                        var subGeom = subInst.GetInstanceGeometry();
                                        if (subGeom != null)
                                        {
                                            ScanGeometryForCylinders(subGeom, pileZ, circles,
                                                ref solidsSeen, ref facesSeen, ref cylSeen, ref vertCyl);
                                            ScanGeometryForHorizontalArcs(subGeom, circles, ref arcEdgesSeen, ref horizArcsSeen);
                                        }
                                    }
                                }
                            }
                        }
                        else if (obj is Solid s)
                        {
                            ScanSolidForCylinders(s, pileZ, circles,
                                ref solidsSeen, ref facesSeen, ref cylSeen, ref vertCyl);
                            ScanSolidForHorizontalArcs(s, circles, ref arcEdgesSeen, ref horizArcsSeen);
                        }
                        else if (obj is GeometryElement ge)
                        {
                            ScanGeometryForCylinders(ge, pileZ, circles,
                                ref solidsSeen, ref facesSeen, ref cylSeen, ref vertCyl);
                            ScanGeometryForHorizontalArcs(ge, circles, ref arcEdgesSeen, ref horizArcsSeen);
                        }
                    }

                    // Deduplicate shafts by XY centre (within 100 mm).
                    const double dedupFt = 100.0 / FtToMm;
                    // One shaft can be reported several times, by its cylindrical face and by its
                    // arc edges. Centres within 100 mm on both X and Y are therefore merged,
                    // keeping the first one seen.
                    var dedup = new List<XYZ>();
                    foreach (var c in circles)
                    {
                        bool dup = false;
                        foreach (var kept in dedup)
                        {
                            // The test is a square, not a circle. Points 99 mm apart on both axes
                            // (about 140 mm diagonally) still merge.
                            if (Math.Abs(kept.X - c.X) < dedupFt && Math.Abs(kept.Y - c.Y) < dedupFt)
                            {
                                dup = true;
                                break;
                            }
                        }
                        if (!dup)
                            dedup.Add(new XYZ(c.X, c.Y, 0));
                    }
                    Logger.Info($"CountBundledPileShafts {pileCap.Id}: probe {spec.Lvl}/nonVis={spec.NonVis} → " +
                                $"solids={solidsSeen} faces={facesSeen} cylFaces={cylSeen} vertCyl={vertCyl} " +
                                $"arcs={arcEdgesSeen} horizArcs={horizArcsSeen} → {dedup.Count} unique shaft(s).");
                    // A count of 0 or more than 12 is not accepted, and the next probe runs.
                    if (dedup.Count >= 1 && dedup.Count <= 12)
                    {
                        how = $"{spec.Lvl}/nonVis={spec.NonVis}, cyl={vertCyl} horizArcs={horizArcsSeen}";
                        return dedup.Count;
                    }
                }
                catch (Exception ex)
                {
                    // A probe that throws is logged, and the loop continues with the next probe.
                    Logger.Warn($"CountBundledPileShafts {pileCap.Id}: probe {spec.Lvl}/nonVis={spec.NonVis} " +
                                $"threw: {ex.Message}");
                }
            }
            how = "no circular evidence in any probe";
            return 0;
        }

        /// <summary>
        /// Parse a cap depth from a `WxLxD` triple in the type name (or the
        /// family name when the type has none), e.g. "PAD 1500x1500x600" → 600.
        /// Returns 0 when there is no triple.
        /// </summary>
        internal static double TryParseCapDepthFromName(Element element)
        {
            try
            {
                string typeName = string.Empty;
                string famName  = string.Empty;
                if (element is FamilyInstance fi)
                {
                    typeName = fi.Symbol?.Name ?? string.Empty;
                    famName  = fi.Symbol?.FamilyName ?? string.Empty;
                }
                // The type name is preferred. The family name is read only when the type name is
                // empty.
                string raw = !string.IsNullOrEmpty(typeName) ? typeName : famName;
                if (string.IsNullOrEmpty(raw)) return 0;

                // Both '×' and 'X' are turned into 'x', so "1500X1500X600" and "1500×1500×600"
                // both parse. The first triple found is used and its third number is returned.
                var m = Regex.Match(raw.Replace('×', 'x').Replace('X', 'x'),
                    @"(\d+)\s*x\s*(\d+)\s*x\s*(\d+)");
                if (m.Success &&
                    double.TryParse(m.Groups[3].Value,
                                    NumberStyles.Integer,
                                    CultureInfo.InvariantCulture,
                                    out double d))
                {
                    return d;
                }
                return 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// True when the largest solid has no flat face at the bbox bottom or
        /// at the bbox top, i.e. a sloped or stepped soffit or top that a
        /// plan-view extrusion cannot reproduce.
        /// </summary>
        public static bool HasNonRectangularProfile(Element element, out string reason)
        {
            reason = null;
            try
            {
                var bb = element?.get_BoundingBox(null);
                if (bb == null) return false;
                // The summary's "at the bbox bottom" and "at the bbox top" refer to these two
                // levels of the element's axis-aligned bounding box.
                double bottomZ = bb.Min.Z;
                double topZ = bb.Max.Z;
                if (topZ - bottomZ < 1e-6) return false;

                var opts = new Options
                {
                    ComputeReferences = false,
                    IncludeNonVisibleObjects = false,
                    DetailLevel = ViewDetailLevel.Medium,
                };
                var geom = element.get_Geometry(opts);
                if (geom == null) return false;

                // Same largest-solid search as TryResolveCapDepthFromGeometry: top-level solids
                // and one instance level, with the largest volume winning.
                Solid largest = null;
                double largestVolume = 0;
                foreach (GeometryObject obj in geom)
                {
                    if (obj is Solid solid && solid.Volume > largestVolume)
                    {
                        largest = solid;
                        largestVolume = solid.Volume;
                    }
                    else if (obj is GeometryInstance inst)
                    {
                        foreach (GeometryObject sub in inst.GetInstanceGeometry())
                        {
                            if (sub is Solid subSolid && subSolid.Volume > largestVolume)
                            {
                                largest = subSolid;
                                largestVolume = subSolid.Volume;
                            }
                        }
                    }
                }
                if (largest == null || largest.Volume < 1e-6) return false;

                // A face must lie within 10 mm (about 0.033 ft) of the box bottom or top to count.
                const double faceTolFt = 10.0 / FtToMm;
                bool flatBottom = false;
                bool flatTop = false;
                foreach (Face face in largest.Faces)
                {
                    if (face is PlanarFace pf)
                    {
                        XYZ normal = pf.FaceNormal;
                        // A face counts as a flat bottom when its normal points down within about
                        // 2.6° of vertical (Z < −0.999) and its origin lies at the box bottom. A
                        // flat top is tested the same way with Z > 0.999.
                        if (normal.Z < -0.999 && Math.Abs(pf.Origin.Z - bottomZ) < faceTolFt)
                            flatBottom = true;
                        else if (normal.Z > 0.999 && Math.Abs(pf.Origin.Z - topZ) < faceTolFt)
                            flatTop = true;
                    }
                }
                // The bottom is checked first, so a shape failing both tests reports only the
                // bottom.
                if (!flatBottom)
                {
                    reason = "sloped / stepped BOTTOM";
                    return true;
                }
                if (!flatTop)
                {
                    reason = "sloped / stepped TOP";
                    return true;
                }
                // False is also returned on every failure path, so callers see an unreadable
                // element as rectangular.
                return false;
            }
            catch
            {
                return false;
            }
        }

        public static WallGeometry GetWallGeometry(Element element)
        {
            var result = new WallGeometry { Mark = GetMark(element) };
            if (element is Wall wall)
            {
                // Wall.Width is the full type thickness in feet, with all layers included. The
                // concrete leaf of a compound wall is measured separately in
                // DetectCompoundConcreteLayer.
                result.ThicknessMm = wall.Width * FtToMm;

                double bboxHeightMm = 0;
                try
                {
                    var bb = wall.get_BoundingBox(null);
                    if (bb != null)
                        bboxHeightMm = (bb.Max.Z - bb.Min.Z) * FtToMm;
                }
                catch
                {
                    // ignore
                }
                double paramHeightMm = GetDimParam(wall, BuiltInParameter.WALL_USER_HEIGHT_PARAM) ?? 0;
                // Height priority: the box Z extent when it is over 100 mm, then the
                // unconnected-height parameter when positive, then 3000 mm.
                result.HeightMm = bboxHeightMm > 100 ? bboxHeightMm : paramHeightMm > 0 ? paramHeightMm : 3000;

                if (wall.Location is LocationCurve lc)
                {
                    // Length is the length of the location line. For a curved wall this is the
                    // length along that curve.
                    result.LengthMm = lc.Curve.Length * FtToMm;
                }
            }
            return result;
        }

        public static bool IsCompoundConcreteCavityWall(Wall wall)
        {
            if (wall == null) return false;
            // A throwaway BatchElement receives the detection result, so this yes/no query and
            // ToBatchElement share one detection routine. Only the compound flag of the probe is
            // read.
            var probe = new BatchElement();
            try
            {
                DetectCompoundConcreteLayer(wall, probe);
            }
            catch
            {
                return false;
            }
            return probe.IsCompoundConcreteWall;
        }

        /// <summary>
        /// Detect a compound wall whose structure contains one concrete leaf
        /// next to non-concrete layers; marks the batch element as a compound
        /// concrete wall with the concrete layer's thickness and its offset
        /// from the wall centre.
        /// </summary>
        private static void DetectCompoundConcreteLayer(Wall wall, BatchElement be)
        {
            try
            {
                // Every early exit logs why the wall is skipped and leaves be untouched, so the
                // compound flags keep their previous values.
                Autodesk.Revit.DB.WallType wallType = wall.WallType;
                if (wallType == null)
                {
                    Logger.Info($"DetectCompoundConcreteLayer: wall {wall.Id} has no WallType — skip");
                    return;
                }
                string typeName = wallType.Name ?? string.Empty;

                CompoundStructure structure;
                try
                {
                    // An exception from GetCompoundStructure and a null structure are both logged
                    // and skipped.
                    structure = wallType.GetCompoundStructure();
                }
                catch (Exception ex)
                {
                    Logger.Info($"DetectCompoundConcreteLayer: wall {wall.Id} ('{typeName}') GetCompoundStructure threw {ex.GetType().Name} — skip");
                    return;
                }
                if (structure == null)
                {
                    Logger.Info($"DetectCompoundConcreteLayer: wall {wall.Id} ('{typeName}') has no CompoundStructure (single-material wall) — skip");
                    return;
                }

                IList<CompoundStructureLayer> layers = structure.GetLayers();
                // At least two layers are needed for a concrete leaf to sit next to something
                // else.
                if (layers == null || layers.Count < 2)
                {
                    Logger.Info($"DetectCompoundConcreteLayer: wall {wall.Id} ('{typeName}') has {(layers != null ? layers.Count : 0)} layer(s) (need ≥ 2) — skip");
                    return;
                }

                int concreteIdx = -1;
                double concreteWidthFt = 0;
                bool hasNonConcrete = false;
                var layerLog = new StringBuilder();
                for (int idx = 0; idx < layers.Count; idx++)
                {
                    CompoundStructureLayer layer = layers[idx];
                    // The material is looked up for each layer. A layer without a material gives
                    // null, which IsConcreteMaterial treats as not concrete.
                    var material = wall.Document.GetElement(layer.MaterialId) as Material;
                    bool isConcrete = IsConcreteMaterial(material);
                    string matName = material?.Name ?? "<null>";
                    string matClass = material?.MaterialClass ?? "<null>";
                    layerLog.Append(
                        $"\n    L{idx}: width={layer.Width * FtToMm:F0}mm function={layer.Function} " +
                        $"material='{matName}' class='{matClass}' isConcrete={isConcrete}");

                    // Only the first concrete layer is recorded; a later concrete layer neither
                    // replaces it nor counts as non-concrete. Non-concrete layers of zero width do
                    // not set hasNonConcrete.
                    if (isConcrete && concreteIdx < 0)
                    {
                        concreteIdx = idx;
                        concreteWidthFt = layer.Width;
                    }
                    else if (!isConcrete && layer.Width > 0)
                    {
                        hasNonConcrete = true;
                    }
                }

                // Both a concrete layer and a non-concrete layer with some width are required. If
                // either is missing, the wall goes to the type-name fallback.
                if (concreteIdx < 0 || !hasNonConcrete)
                {
                    // Material classes inconclusive — fall back to the type name.
                    string lowerName = typeName.ToLowerInvariant();
                    // Example: "Cavity Wall - RC Inner Leaf" lower-cases to a name containing
                    // "cavity" and "rc", so the fallback applies. The "rc" test is a plain
                    // substring check anywhere in the name.
                    if (lowerName.Contains("cavity") &&
                        (lowerName.Contains("concrete") || lowerName.Contains("rc") || lowerName.Contains("inner leaf")))
                    {
                        int thickestIdx = -1;
                        double thickestWidth = 0;
                        for (int j = 0; j < layers.Count; j++)
                        {
                            // The preferred candidate is the thickest layer whose function is
                            // Structure. Among layers of equal width the first wins.
                            if (layers[j].Function == MaterialFunctionAssignment.Structure && layers[j].Width > thickestWidth)
                            {
                                thickestIdx = j;
                                thickestWidth = layers[j].Width;
                            }
                        }
                        if (thickestIdx < 0)
                        {
                            // When no layer has the Structure function, the thickest layer of any
                            // function is taken.
                            for (int j = 0; j < layers.Count; j++)
                            {
                                if (layers[j].Width > thickestWidth)
                                {
                                    thickestIdx = j;
                                    thickestWidth = layers[j].Width;
                                }
                            }
                        }
                        if (thickestIdx >= 0 && thickestWidth > 0)
                        {
                            concreteIdx = thickestIdx;
                            concreteWidthFt = thickestWidth;
                            // hasNonConcrete is set without checking the other layers; the type
                            // name is accepted as that evidence.
                            hasNonConcrete = true;
                            Logger.Info(
                                $"DetectCompoundConcreteLayer: wall {wall.Id} ('{typeName}') — " +
                                $"material classes inconclusive but wall TYPE NAME suggests " +
                                $"cavity+concrete; using thickest structural layer " +
                                $"#{thickestIdx} ({concreteWidthFt * FtToMm:F0}mm) as the concrete leaf.");
                        }
                    }
                    if (concreteIdx < 0 || !hasNonConcrete)
                    {
                        Logger.Info(
                            $"DetectCompoundConcreteLayer: wall {wall.Id} ('{typeName}') — " +
                            $"compound concrete pattern NOT matched (concreteIdx={concreteIdx}, " +
                            $"hasNonConcrete={hasNonConcrete}). Falls back to shear-wall path." +
                            layerLog.ToString());
                        return;
                    }
                }

                double totalWidthFt = 0;
                for (int j = 0; j < layers.Count; j++)
                    totalWidthFt += layers[j].Width;
                double widthBeforeFt = 0;
                for (int j = 0; j < concreteIdx; j++)
                    widthBeforeFt += layers[j].Width;
                // Offset of the concrete leaf's centre from the wall centre, counted from layer
                // 0's side. Example: layers of 100, 50 and 200 mm with concrete at index 2 give
                // 150 + 100 − 175 = 75 mm. A positive value lies toward the last layer's side.
                double offsetFt = widthBeforeFt + concreteWidthFt / 2.0 - totalWidthFt / 2.0;

                // The three fields are written together, so IsCompoundConcreteWall = true always
                // comes with a thickness and an offset.
                be.IsCompoundConcreteWall = true;
                be.StructuralLayerThicknessMm = concreteWidthFt * FtToMm;
                be.StructuralLayerOffsetMm = offsetFt * FtToMm;
                Logger.Info(
                    $"DetectCompoundConcreteLayer: wall {wall.Id} ('{typeName}') " +
                    $"DETECTED compound concrete: structural layer #{concreteIdx}, " +
                    $"thickness={be.StructuralLayerThicknessMm:F0}mm, " +
                    $"offset={be.StructuralLayerOffsetMm:F0}mm from wall centre. " +
                    $"Routes to SingleLayer engine." +
                    layerLog.ToString());
            }
            catch (Exception ex)
            {
                // Any other exception is logged as a warning and not rethrown, so batching
                // continues.
                Logger.Warn($"DetectCompoundConcreteLayer: wall {wall.Id} threw {ex.GetType().Name}: {ex.Message}");
            }
        }

        private static bool IsConcreteMaterial(Material mat)
        {
            if (mat == null) return false;
            string matClass = (mat.MaterialClass ?? string.Empty).ToLowerInvariant();
            string name = (mat.Name ?? string.Empty).ToLowerInvariant();
            // Masonry and finish words are checked first and override everything else. "Concrete
            // Block" or "Concrete Plaster" is therefore not concrete, even with a concrete
            // material class.
            if (name.Contains("brick") || name.Contains("block") || name.Contains("masonry") ||
                name.Contains("render") || name.Contains("plaster") || name.Contains("mortar"))
                return false;
            // After the exclusions, the material class is tested first and then the name keywords.
            if (matClass.Contains("concrete")) return true;
            if (name.Contains("concrete")) return true;
            if (name.Contains("reinforced")) return true;
            // "rc" must be a separate token: at the start followed by a space or hyphen, or
            // surrounded by spaces or by hyphens. "rc-wall" matches; "source" does not.
            if (name.StartsWith("rc ") || name.StartsWith("rc-") || name.Contains(" rc ") || name.Contains("-rc-"))
                return true;
            // Concrete grades such as C32 or C32/40.
            if (Regex.IsMatch(name, @"\bc\d{2}(/\d{2})?\b"))
                return true;
            // Anything reaching here is not concrete, including names without keywords and
            // grade-like text such as "c3" or "abc32", which the grade pattern rejects.
            return false;
        }

        private static bool IsPileElement(Element element)
        {
            // Decides whether an element is a pile, which excludes it from batching. Plan size and
            // piles found below rule it out first, then name keywords decide, then a
            // slender-foundation test.
            try
            {
                // The category id is read as a long so it can be compared with BuiltInCategory
                // values cast to long. It is 0 when the element has no category.
                long categoryId = element.Category?.Id.Value ?? 0L;
                string name = "";
                if (element is FamilyInstance fi)
                {
                    // Symbol name and family name are joined and upper-cased. A null symbol gives
                    // a single space, which the next check treats as blank.
                    name = (fi.Symbol?.Name + " " + fi.Symbol?.FamilyName).ToUpperInvariant();
                }
                if (string.IsNullOrWhiteSpace(name))
                {
                    name = (element.Name ?? "").ToUpperInvariant();
                }

                var bb = element.get_BoundingBox(null);
                if (bb != null)
                {
                    double planMaxMm = Math.Max((bb.Max.X - bb.Min.X) * FtToMm, (bb.Max.Y - bb.Min.Y) * FtToMm);
                    // Any element whose larger plan side exceeds 1500 mm is never a pile, whatever
                    // its name or whatever lies below it.
                    if (planMaxMm > 1500)
                    {
                        // Too wide in plan to be a single pile.
                        try
                        {
                            if (FindPileElementsBelow(element.Document, element).Count >= 1)
                                return false;
                        }
                        catch
                        {
                            // ignore
                        }
                        return false;
                    }
                    try
                    {
                        // Anything pile-like found below the element makes it a cap. This
                        // overrides a name containing PILE.
                        if (FindPileElementsBelow(element.Document, element).Count >= 1)
                        {
                            Logger.Info($"IsPileElement {element.Id}: has pile element(s) below " +
                                        $"→ treated as a CAP, not a pile (name would have said otherwise).");
                            return false;
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                }

                // Cap names are checked before the bare PILE test, because "PILE CAP" also
                // contains "PILE".
                if (name.Contains("PILE CAP") || name.Contains("PILECAP") || name.Contains("PILE_CAP"))
                    return false;
                if (name.Contains("PILE"))
                    return true;

                // Slender foundation: narrow in plan and at least 3x as deep.
                if (categoryId == (long)BuiltInCategory.OST_StructuralFoundation)
                {
                    var bbF = element.get_BoundingBox(null);
                    if (bbF != null)
                    {
                        double xMm = (bbF.Max.X - bbF.Min.X) * FtToMm;
                        double yMm = (bbF.Max.Y - bbF.Min.Y) * FtToMm;
                        double zMm = (bbF.Max.Z - bbF.Min.Z) * FtToMm;
                        double planMax = Math.Max(xMm, yMm);
                        // An unnamed slender foundation counts as a pile when its larger plan side
                        // is above 0 and at most 1200 mm and its depth is at least three times
                        // that side. Example: 600 mm square and 1800 mm deep.
                        if (planMax > 0 && planMax <= 1200 && zMm >= 3 * planMax)
                            return true;
                    }
                }
            }
            catch
            {
                // ignore
            }
            // Exceptions and every unmatched case return false, so an element is kept in the batch
            // when the tests are inconclusive.
            return false;
        }

        public static BatchElement ToBatchElement(Element element)
        {
            // Routes by category in a fixed order: framing, columns, floors, walls, then
            // structural foundations. Piles and anything else give null. A Floor in the
            // structural-foundation category goes to the Slab branch, because the Floor test comes
            // first.
            if (element == null) return null;

            // Pile detection runs before routing, so a pile in any category is excluded.
            if (IsPileElement(element))
            {
                Logger.Info($"Batch: excluding pile element {element.Id} ({GetMark(element)}) — piles are not reinforced (only pile caps).");
                return null;
            }

            long categoryId = element.Category?.Id.Value ?? 0L;

            if (categoryId == (long)BuiltInCategory.OST_StructuralFraming)
            {
                var beam = GetBeamGeometry(element);
                return new BatchElement
                {
                    ElementId = element.Id.Value.ToString(),
                    Mark = beam.Mark,
                    ElementType = "Beam",
                    Width = beam.WidthMm,
                    Depth = beam.DepthMm,
                    Span = beam.SpanMm,
                };
            }

            if (categoryId == (long)BuiltInCategory.OST_StructuralColumns)
            {
                var col = GetColumnGeometry(element);
                return new BatchElement
                {
                    ElementId = element.Id.Value.ToString(),
                    Mark = col.Mark,
                    ElementType = "Column",
                    Width = col.WidthMm,
                    Depth = col.DepthMm,
                    Height = col.HeightMm,
                    SectionSubtype = col.IsCircular ? "Circular" : "Rectangular",
                };
            }

            if (element is Floor)
            {
                var slab = GetSlabGeometry(element);
                return new BatchElement
                {
                    ElementId = element.Id.Value.ToString(),
                    Mark = slab.Mark,
                    ElementType = "Slab",
                    Depth = slab.ThicknessMm,
                    Span = slab.SpanXMm,
                    Length = slab.SpanYMm,
                };
            }

            if (element is Wall wallElement)
            {
                var wall = GetWallGeometry(element);
                var batch = new BatchElement
                {
                    ElementId = element.Id.Value.ToString(),
                    Mark = wall.Mark,
                    ElementType = "Wall",
                    Width = wall.ThicknessMm,
                    Height = wall.HeightMm,
                    Length = wall.LengthMm,
                };
                try
                {
                    // Base elevation is the bottom of the bounding box in the model's internal
                    // coordinates, in mm. It stays unset when the box is missing.
                    var bb = element.get_BoundingBox(null);
                    if (bb != null)
                        batch.BaseElevationMm = bb.Min.Z * FtToMm;
                }
                catch
                {
                    // ignore
                }
                // Compound detection runs last and only adds the compound fields to the record
                // that is already filled.
                DetectCompoundConcreteLayer(wallElement, batch);
                return batch;
            }

            if (categoryId == (long)BuiltInCategory.OST_StructuralFoundation)
            {
                // Foundations reuse the slab extractor, so depth comes from ResolveCapDepthMm and
                // the spans from the bounding box.
                var slab = GetSlabGeometry(element);
                // The default subtype is Pad. It becomes PileCap-n or Strip below, and it stays
                // Pad if anything in the try block throws before that point.
                string subtype = "Pad";
                string pileCountSource = string.Empty;
                string pileArrangement = string.Empty;
                int pileCount = 0;
                double[] capOutline = null;
                double[] pileCentroids = null;

                try
                {
                    string typeName = "";
                    if (element is FamilyInstance fi)
                    {
                        typeName = (fi.Symbol?.Name + " " + fi.Symbol?.FamilyName).ToUpperInvariant();
                    }

                    // One spatial search result is shared by the pile-cap test and the pile count.
                    var pilesBelow = FindPileElementsBelow(element.Document, element);
                    bool hasPilesBelow = pilesBelow.Count >= 1;
                    bool nameSaysPileCap = typeName.Contains("PILE CAP") || typeName.Contains("PILECAP") || typeName.Contains("PILE_CAP");

                    // A cap is recognised either by piles found below it or by a cap name; one is
                    // enough.
                    if (hasPilesBelow || nameSaysPileCap)
                    {
                        // ── Pile count: geometry first, then type name, then default ──
                        int geomCount = 0;
                        string source = "default";
                        try
                        {
                            geomCount = pilesBelow.Count;
                            // Only 1–12 found piles are accepted. A larger count is reset to 0 so
                            // that the bundled-shaft scan and the name parse get a turn.
                            if (geomCount >= 1 && geomCount <= 12)
                                source = "GEOMETRY (piles below cap)";
                            else
                                geomCount = 0;

                            if (geomCount == 0)
                            {
                                // Bundled shafts are searched only when no separate pile elements
                                // qualify.
                                int bundled = CountBundledPileShafts(element, out string bundledHow);
                                if (bundled >= 1 && bundled <= 12)
                                {
                                    geomCount = bundled;
                                    source = "GEOMETRY (bundled shafts: " + bundledHow + ")";
                                }
                            }
                        }
                        catch
                        {
                            geomCount = 0;
                        }

                        if (geomCount >= 1 && geomCount <= 12)
                        {
                            pileCount = geomCount;
                        }
                        else
                        {
                            // Name pattern: a count, an x, a 3–4 digit size and a diameter sign,
                            // for example "4 X 600Ø" → 4. The name is already upper-cased, so ø
                            // appears as Ø here.
                            var nameMatch = Regex.Match(typeName, @"(\d+)\s*[xX×]\s*\d{3,4}\s*[Øø]");
                            if (nameMatch.Success && int.TryParse(nameMatch.Groups[1].Value, out int nameCount) &&
                                nameCount >= 1 && nameCount <= 12)
                            {
                                pileCount = nameCount;
                                source = "TYPE NAME";
                            }
                            else
                            {
                                // With no other source, four piles are assumed and the source is
                                // marked unverified. A warning follows below.
                                pileCount = 4;
                                source = "DEFAULT (4) — UNVERIFIED";
                            }
                        }

                        subtype = $"PileCap-{pileCount}";
                        pileCountSource = source;

                        // The name is parsed again only to warn when geometry and name disagree.
                        // The geometry count is kept.
                        var nameCheck = Regex.Match(typeName, @"(\d+)\s*[xX×]\s*\d{3,4}\s*[Øø]");
                        if (nameCheck.Success && int.TryParse(nameCheck.Groups[1].Value, out int namedCount) &&
                            namedCount != pileCount && source.StartsWith("GEOMETRY"))
                        {
                            Logger.Warn($"PileCount {element.Id}: geometry says {pileCount} but the type " +
                                        $"name says {namedCount} — geometry wins. Check the family/type name.");
                        }
                        if (source.StartsWith("DEFAULT"))
                        {
                            Logger.Warn($"PileCount {element.Id}: NO pile count could be determined from " +
                                        $"geometry or name — assuming {pileCount} piles. VERIFY THIS ELEMENT.");
                        }
                        else
                        {
                            Logger.Info($"PileCount {element.Id}: {pileCount} from {source}.");
                        }

                        // ── Pile arrangement from the pile elements below ──
                        try
                        {
                            // Centres come only from separate pile elements. A cap whose count
                            // came from bundled shafts or from the name finds no centres here and
                            // takes the warning branch.
                            var centres = FindPileCentroidsFromElements(element.Document, element);
                            if (centres != null && centres.Count > 0)
                            {
                                pileArrangement = ClassifyPileArrangement(centres, out string arrangementDetail);
                                Logger.Info($"PileArrangement {element.Id}: {pileArrangement} ({arrangementDetail}).");

                                // The layout the engines assume for each count. Counts above 6
                                // have no expectation and never produce a warning.
                                string expected = pileCount switch
                                {
                                    1 => "Single",
                                    2 => "Linear-2",
                                    3 => "Triangular",
                                    4 => "Quad",
                                    5 => "Quincunx",
                                    6 => "Grid-3x2",
                                    _ => string.Empty,
                                };
                                // A 6-pile cap accepts both Grid-3x2 and Grid-2x3, because rows
                                // and columns depend on the direction of the principal axis.
                                if (!(expected.Length == 0 || pileArrangement == expected ||
                                      (pileCount == 6 && pileArrangement == "Grid-2x3")))
                                {
                                    Logger.Warn($"PileArrangement {element.Id}: measured {pileArrangement} " +
                                                $"but the {pileCount}-pile engine assumes {expected}. " +
                                                $"Mat and perimeter geometry may not match the actual pile layout.");
                                }

                                var capBb = element.get_BoundingBox(null);
                                double originX = capBb?.Min.X ?? 0;
                                double originY = capBb?.Min.Y ?? 0;
                                // Centroids are stored relative to the lower-left corner of the
                                // cap's bounding box, in mm, interleaved as X, Y, in the Y-then-X
                                // order of the centre list. For 3-pile caps they may be replaced
                                // below by cap-local values.
                                var flat = new double[centres.Count * 2];
                                for (int k = 0; k < centres.Count; k++)
                                {
                                    flat[k * 2] = (centres[k].X - originX) * FtToMm;
                                    flat[k * 2 + 1] = (centres[k].Y - originY) * FtToMm;
                                }
                                pileCentroids = flat;
                            }
                            else
                            {
                                Logger.Warn($"PileArrangement {element.Id}: no pile centroids available — " +
                                            $"arrangement assumed from count ({pileCount}).");
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Warn($"PileArrangement {element.Id}: threw: {ex.Message}");
                        }

                        // ── 3-pile caps: outline and centroids in cap-local axes ──
                        double capLocalRot = 0;
                        double outlineOriginX = double.NaN;
                        double outlineOriginY = double.NaN;
                        // Three-pile caps get a rotation correction. The angle of the longest
                        // outline edge is reduced to the nearest quarter turn, and the remainder
                        // becomes capLocalRot.
                        if (pileCount == 3)
                        {
                            try
                            {
                                var outline = FindCapPlanOutlineXY(element);
                                if (outline != null && outline.Count >= 3)
                                {
                                    double longest = 0;
                                    double longestAngle = 0;
                                    for (int k = 0; k < outline.Count; k++)
                                    {
                                        XYZ p0 = outline[k];
                                        XYZ p1 = outline[(k + 1) % outline.Count];
                                        double dx = p1.X - p0.X;
                                        double dy = p1.Y - p0.Y;
                                        double len = Math.Sqrt(dx * dx + dy * dy);
                                        if (len > longest)
                                        {
                                            longest = len;
                                            longestAngle = Math.Atan2(dy, dx);
                                        }
                                    }
                                    double quarter = Math.PI / 2.0;
                                    // Example: an edge at 32° rounds to 0, leaving a residual of
                                    // 32° (0.559 rad); an edge at 95° leaves 5°. Residuals up to
                                    // 0.0087 rad (about 0.5°) are ignored.
                                    double residual = longestAngle - Math.Round(longestAngle / quarter) * quarter;
                                    if (Math.Abs(residual) > 0.0087)
                                        capLocalRot = residual;
                                }
                            }
                            catch
                            {
                                capLocalRot = 0;
                            }
                            if (Math.Abs(capLocalRot) > 1e-9)
                            {
                                Logger.Info($"Extract: 3-pile cap {element.Id} plan rotation {capLocalRot * 180.0 / Math.PI:F1}° — outline and centroids " +
                                            $"normalised to cap-local axes for the engine.");
                            }
                        }

                        if (pileCount == 3)
                        {
                            try
                            {
                                // The outline is fetched again and rotated by −capLocalRot about
                                // the box centre. Its minimum corner becomes the origin that the
                                // centroids share.
                                var outline = FindCapPlanOutlineXY(element);
                                if (outline != null && outline.Count >= 3)
                                {
                                    var capBb = element.get_BoundingBox(null);
                                    RotateToCapLocal(outline, capBb, capLocalRot, out double[] ox, out double[] oy);
                                    outlineOriginX = ox.Min();
                                    outlineOriginY = oy.Min();
                                    // Outline vertices keep their counter-clockwise order and are
                                    // not sorted, unlike the centroids.
                                    capOutline = ToLocalMm(ox, oy, outlineOriginX, outlineOriginY, false);
                                    Logger.Info($"Extract: 3-pile cap {element.Id} outline extracted " +
                                                $"({outline.Count} verts, capLocalRot={capLocalRot * 180.0 / Math.PI:F1}°) for batch propagation");
                                }
                                else
                                {
                                    Logger.Warn($"Extract: 3-pile cap {element.Id} outline extraction returned {outline?.Count ?? 0} verts — engine will use bbox fallback");
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Warn($"Extract: 3-pile cap {element.Id} outline extraction threw: {ex.Message}");
                            }

                            try
                            {
                                // Pile elements are preferred. Fewer than three sends the search
                                // to the cap's own geometry, which can also infer centres from the
                                // outline.
                                var pileCentres = FindPileCentroidsFromElements(element.Document, element);
                                string centroidSource = "pile elements";
                                if (pileCentres == null || pileCentres.Count < 3)
                                {
                                    pileCentres = FindPileCentroids(element, 3);
                                    centroidSource = "cap geometry (inferred)";
                                }
                                if (pileCentres != null && pileCentres.Count >= 3)
                                {
                                    var capBb = element.get_BoundingBox(null);
                                    // Centroids are rotated with the same pivot and angle as the
                                    // outline and offset by the outline's origin, so both lie in
                                    // one local frame.
                                    RotateToCapLocal(pileCentres, capBb, capLocalRot, out double[] px, out double[] py);
                                    // Without an outline, the centroids use their own minimum as
                                    // origin. The lowest-left pile then sits at 0, 0 instead of
                                    // being placed relative to the cap edge.
                                    double originX = double.IsNaN(outlineOriginX) ? px.Min() : outlineOriginX;
                                    double originY = double.IsNaN(outlineOriginY) ? py.Min() : outlineOriginY;
                                    if (double.IsNaN(outlineOriginX))
                                    {
                                        Logger.Warn($"Extract: 3-pile cap {element.Id} had no cap outline — " +
                                                    $"pile centroids referenced to their own origin; " +
                                                    $"diagonal bands may be displaced.");
                                    }
                                    // Sorting by Y row and then X gives a fixed order, with the
                                    // lowest pile in the first pair.
                                    pileCentroids = ToLocalMm(px, py, originX, originY, true);
                                    double[] c = pileCentroids;
                                    if (c != null && c.Length >= 6)
                                    {
                                        Logger.Info($"Extract: 3-pile cap {element.Id} pile centroids from {centroidSource} " +
                                                    $"(cap-local mm, rot={capLocalRot * 180.0 / Math.PI:F1}°): " +
                                                    $"[{c[0]:F0},{c[1]:F0}], [{c[2]:F0},{c[3]:F0}], [{c[4]:F0},{c[5]:F0}]");
                                    }
                                }
                                else
                                {
                                    Logger.Warn($"Extract: 3-pile cap {element.Id} pile centroid detection returned {pileCentres?.Count ?? 0} centroids — engine will use equilateral fallback");
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Warn($"Extract: 3-pile cap {element.Id} pile centroid detection threw: {ex.Message}");
                            }
                        }
                    }
                    else
                    {
                        // Strip footing: by name, by elongated plan, or by a wall on top.
                        bool nameSaysStrip = typeName.Contains("STRIP") || typeName.Contains("WALL FOOT") || typeName.Contains("WALL_FOOT");
                        // Strip detection applies only to foundations that are not pile caps. Any
                        // one of a strip name, a plan ratio of 3 or more, or a wall standing on
                        // top makes it a Strip. Example: 6000 × 900 mm gives 6.7, so it is a
                        // Strip.
                        double longSide = Math.Max(slab.SpanXMm, slab.SpanYMm);
                        double shortSide = Math.Min(slab.SpanXMm, slab.SpanYMm);
                        bool elongated = shortSide > 1 && longSide / shortSide >= 3;
                        bool wallOnTop = false;
                        try
                        {
                            wallOnTop = FindWallsOnStrip(element.Document, element).Count > 0;
                        }
                        catch
                        {
                            // ignore
                        }
                        if (nameSaysStrip || elongated || wallOnTop)
                        {
                            subtype = "Strip";
                            Logger.Info($"Extract: foundation {element.Id} → Strip " +
                                        $"(name={nameSaysStrip}, aspect={elongated}, wallOnTop={wallOnTop}).");
                        }
                    }
                }
                catch
                {
                    // best-effort
                }

                // Width and Length carry the box plan sides and Span the larger of the two.
                // CapOutlineXYmm and PileCentroidsXYmm stay null unless filled above.
                return new BatchElement
                {
                    ElementId = element.Id.Value.ToString(),
                    Mark = slab.Mark,
                    ElementType = "Foundation",
                    SectionSubtype = subtype,
                    CapOutlineXYmm = capOutline,
                    PileCentroidsXYmm = pileCentroids,
                    PileCountSource = pileCountSource,
                    PileArrangement = pileArrangement,
                    Width = slab.SpanXMm,
                    Length = slab.SpanYMm,
                    Depth = slab.ThicknessMm,
                    Span = Math.Max(slab.SpanXMm, slab.SpanYMm),
                };
            }

            // Elements in any other category give null and are not batched.
            return null;
        }

        private static string GetMark(Element el)
        {
            // Uses the instance Mark parameter, or the numeric element id as text when the
            // parameter is missing or has no string value.
            return el.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? el.Id.Value.ToString();
        }

        private static double? GetDimParam(Element el, BuiltInParameter bip)
        {
            Parameter p = el.get_Parameter(bip);
            // Only parameters that store a double are read. An integer or string parameter with
            // the same name is treated as absent.
            if (p == null || p.StorageType != StorageType.Double) return null;
            // AsDouble returns internal units, feet for lengths, so the result is in mm only when
            // the parameter is a length.
            return p.AsDouble() * FtToMm;
        }

        private static double? GetDoubleParam(Element el, BuiltInParameter bip)
        {
            Parameter p = el.get_Parameter(bip);
            if (p == null || p.StorageType != StorageType.Double) return null;
            // Returns the raw internal value, feet for lengths; callers do the conversion.
            return p.AsDouble();
        }

        private static double? GetDimByName(Element el, params string[] names)
        {
            // Names are tried in the order given, and the first parameter that stores a double
            // wins; later names are not read.
            foreach (string name in names)
            {
                Parameter p = el.LookupParameter(name);
                if (p != null && p.StorageType == StorageType.Double)
                    return p.AsDouble() * FtToMm;
            }
            return null;
        }

        /// <summary>
        /// Find the structural column standing on a foundation: its base
        /// within 1.5 ft of the foundation top and its plan overlapping the
        /// foundation; the closest one in Z wins.
        /// </summary>
        public static Element FindColumnAbove(Document doc, Element foundation)
        {
            if (doc == null || foundation == null) return null;
            try
            {
                var bb = foundation.get_BoundingBox(null);
                if (bb == null) return null;
                // A column qualifies when its box bottom is within 1.5 ft (457 mm) of the
                // foundation top, above or below, and its plan box overlaps the foundation's. An
                // xyTol of 0.001 ft lets a touch-only overlap count.
                double topZ = bb.Max.Z;
                double minX = bb.Min.X;
                double maxX = bb.Max.X;
                double minY = bb.Min.Y;
                double maxY = bb.Max.Y;
                double zTol = 1.5;
                double xyTol = 0.001;

                Element best = null;
                double bestGap = double.MaxValue;
                foreach (Element col in new FilteredElementCollector(doc)
                    .OfCategoryId(new ElementId(BuiltInCategory.OST_StructuralColumns))
                    .WhereElementIsNotElementType())
                {
                    var cb = col.get_BoundingBox(null);
                    if (cb == null) continue;
                    double gap = Math.Abs(cb.Min.Z - topZ);
                    if (gap > zTol) continue;
                    bool overlapX = !(cb.Max.X < minX - xyTol) && !(cb.Min.X > maxX + xyTol);
                    bool overlapY = !(cb.Max.Y < minY - xyTol) && !(cb.Min.Y > maxY + xyTol);
                    // The smallest vertical gap wins; on equal gaps the first column collected is
                    // kept.
                    if (overlapX && overlapY && gap < bestGap)
                    {
                        bestGap = gap;
                        best = col;
                    }
                }
                return best;
            }
            catch
            {
                return null;
            }
        }

        public static Wall FindWallAbove(Document doc, Element strip)
        {
            // Returns the first wall in FindWallsOnStrip order, which is the hosted wall when one
            // exists.
            var walls = FindWallsOnStrip(doc, strip);
            return walls.Count > 0 ? walls[0] : null;
        }

        /// <summary>
        /// Walls standing on a strip footing: the hosted wall of a wall
        /// foundation, otherwise every straight wall whose base is within
        /// 1.5 ft of the strip top and whose midpoint lies over the strip.
        /// </summary>
        public static List<Wall> FindWallsOnStrip(Document doc, Element strip)
        {
            var walls = new List<Wall>();
            if (doc == null || strip == null) return walls;

            try
            {
                // The class is matched by its runtime name, and WallId is read through reflection.
                // When the property is missing or invalid, or the element is not a Wall, the
                // search falls through to geometry.
                string typeName = strip.GetType().Name;
                if (typeName == "WallFoundation" || typeName == "ContFooting")
                {
                    var wallId = strip.GetType().GetProperty("WallId")?.GetValue(strip) as ElementId;
                    if (wallId != null && wallId != ElementId.InvalidElementId &&
                        doc.GetElement(wallId) is Wall hostWall)
                    {
                        walls.Add(hostWall);
                        // A hosted wall is returned on its own, and the spatial search is skipped.
                        return walls;
                    }
                }
            }
            catch
            {
                // fall through to the spatial search
            }

            try
            {
                var bb = strip.get_BoundingBox(null);
                if (bb == null) return walls;
                double topZ = bb.Max.Z;
                double minX = bb.Min.X;
                double maxX = bb.Max.X;
                double minY = bb.Min.Y;
                double maxY = bb.Max.Y;
                double zTol = 1.5;
                // A wall is kept when its box bottom is within 1.5 ft of the strip top and the
                // midpoint of its location line lies inside the strip's box widened by 0.5 ft.
                // Walls without a straight location line are skipped.
                double xyTol = 0.5;

                foreach (Element e in new FilteredElementCollector(doc)
                    .OfCategoryId(new ElementId(BuiltInCategory.OST_Walls))
                    .WhereElementIsNotElementType())
                {
                    if (!(e is Wall wall)) continue;
                    var wb = e.get_BoundingBox(null);
                    if (wb == null || Math.Abs(wb.Min.Z - topZ) > zTol) continue;
                    if (!(wall.Location is LocationCurve lc) || !(lc.Curve is Line line)) continue;
                    XYZ mid = (line.GetEndPoint(0) + line.GetEndPoint(1)) / 2.0;
                    if (mid.X < minX - xyTol || mid.X > maxX + xyTol ||
                        mid.Y < minY - xyTol || mid.Y > maxY + xyTol) continue;
                    walls.Add(wall);
                }
            }
            catch
            {
                // ignore
            }
            return walls;
        }

        public static WallAboveSummary GetWallAboveSummary(Document doc, Element strip)
        {
            Wall wall = FindWallAbove(doc, strip);
            if (wall == null) return null;
            try
            {
                // Thickness is the full wall thickness. Height comes only from the
                // unconnected-height parameter and is 0 when that has no value.
                double thicknessMm = wall.Width * FtToMm;
                double heightMm = 0;
                Parameter heightParam = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                if (heightParam != null && heightParam.HasValue)
                    heightMm = heightParam.AsDouble() * FtToMm;
                double lengthMm = 0;
                if (wall.Location is LocationCurve lc && lc.Curve != null)
                    lengthMm = lc.Curve.Length * FtToMm;
                // Example: a 300 mm wall suggests 2 layers and a 200 mm wall 1.
                int suggestedLayers = thicknessMm >= 250 ? 2 : 1;
                return new WallAboveSummary
                {
                    ThicknessMm = thicknessMm,
                    LengthMm = lengthMm,
                    HeightMm = heightMm,
                    SuggestedLayers = suggestedLayers,
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Summarise a column standing on a foundation: plan size, shape and
        /// its vertical bars (from parameters, then from hosted rebar whose
        /// schedule mark starts with V1/V2/V3).
        /// </summary>
        public static ColumnAboveSummary SummariseColumnAbove(Element column)
        {
            if (column == null) return null;
            try
            {
                var summary = new ColumnAboveSummary();
                // Plan size is taken from the bounding box, so a column rotated in plan reports
                // its enclosing rectangle.
                var bb = column.get_BoundingBox(null);
                if (bb == null) return null;
                summary.WidthMm = (bb.Max.X - bb.Min.X) * FtToMm;
                summary.DepthMm = (bb.Max.Y - bb.Min.Y) * FtToMm;

                if (column is FamilyInstance fi)
                {
                    string fam = (fi.Symbol?.FamilyName ?? string.Empty).ToLowerInvariant();
                    string typ = (fi.Symbol?.Name ?? string.Empty).ToLowerInvariant();
                    // This name test also accepts "ø" and "dia" in the type name, which the shape
                    // test in GetColumnGeometry does not use.
                    summary.IsCircular = fam.Contains("circ") || fam.Contains("round") ||
                                         typ.Contains("circ") || typ.Contains("round") ||
                                         typ.Contains("ø") || typ.Contains("dia");
                }

                // Parameter values come first: the bar diameter in mm, truncated to whole mm, and
                // a count from the first of three integer parameters found. Hosted rebar counted
                // below replaces them.
                double? barDia = GetDimByName(column, "Main Bar Diameter", "Bar Diameter");
                summary.MainBarDiaMm = barDia.HasValue ? (int)barDia.Value : 0;
                Parameter countParam = column.LookupParameter("Number of Bars")
                                       ?? column.LookupParameter("Bar Count")
                                       ?? column.LookupParameter("Total Bars");
                if (countParam != null && countParam.StorageType == StorageType.Integer)
                    summary.MainBarCount = countParam.AsInteger();

                try
                {
                    Document doc = column.Document;
                    ElementId columnId = column.Id;
                    int v1Count = 0, v2Count = 0, v3Count = 0;
                    int v1Dia = 0, v2Dia = 0, v3Dia = 0;
                    // Every rebar in the document is collected and filtered by host id, so the
                    // cost grows with the model's total rebar count.
                    foreach (Rebar rebar in new FilteredElementCollector(doc)
                        .OfClass(typeof(Rebar))
                        .WhereElementIsNotElementType())
                    {
                        if (rebar.GetHostId() != columnId) continue;

                        // The schedule mark is read first. When it is empty, the model mark is
                        // reduced to the text after its first dot and then loses a trailing
                        // numeric part. Example: "C1.V1.2" → "V1.2" → "V1".
                        string mark = rebar.LookupParameter("Schedule Mark")?.AsString() ?? string.Empty;
                        if (string.IsNullOrEmpty(mark))
                        {
                            // Model mark like "C1.V1.2" → "V1".
                            string modelMark = rebar.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
                            if (!string.IsNullOrEmpty(modelMark))
                            {
                                int dot = modelMark.IndexOf('.');
                                mark = dot >= 0 && dot + 1 < modelMark.Length ? modelMark.Substring(dot + 1) : modelMark;
                                int lastDot = mark.LastIndexOf('.');
                                if (lastDot > 0 && int.TryParse(mark.Substring(lastDot + 1), out _))
                                    mark = mark.Substring(0, lastDot);
                            }
                        }
                        // Only marks that start with V and do not end in S are counted; for
                        // example "V1S" is skipped.
                        if (string.IsNullOrEmpty(mark) || !mark.StartsWith("V") || mark.EndsWith("S")) continue;

                        // A rebar set counts one bar per position, and at least 1.
                        int positions = Math.Max(1, rebar.NumberOfBarPositions);
                        int diaMm = 0;
                        if (doc.GetElement(rebar.GetTypeId()) is RebarBarType barType)
                        {
                            // The bar diameter comes from the bar type, converted from feet to mm
                            // and rounded. Each group keeps its first nonzero diameter.
                            double diaFt = barType.get_Parameter(BuiltInParameter.REBAR_BAR_DIAMETER)?.AsDouble() ?? 0;
                            if (diaFt > 0)
                                diaMm = (int)Math.Round(diaFt * FtToMm);
                        }

                        if (mark.StartsWith("V1"))
                        {
                            v1Count += positions;
                            if (v1Dia == 0 && diaMm > 0) v1Dia = diaMm;
                        }
                        else if (mark.StartsWith("V2"))
                        {
                            v2Count += positions;
                            if (v2Dia == 0 && diaMm > 0) v2Dia = diaMm;
                        }
                        else if (mark.StartsWith("V3"))
                        {
                            v3Count += positions;
                            if (v3Dia == 0 && diaMm > 0) v3Dia = diaMm;
                        }
                        else
                        {
                            v1Count += positions;
                            if (v1Dia == 0 && diaMm > 0) v1Dia = diaMm;
                        }
                    }

                    // Rebar data replaces the parameter values only when at least one bar was
                    // counted. The main diameter prefers V1, then V2, then V3; the middle-bar
                    // diameter prefers V2, then V3.
                    int total = v1Count + v2Count + v3Count;
                    if (total > 0)
                    {
                        summary.MainBarCount = total;
                        summary.MiddleBarCountLong = v2Count;
                        summary.MiddleBarCountShort = v3Count;
                        if (v1Dia > 0) summary.MainBarDiaMm = v1Dia;
                        else if (v2Dia > 0) summary.MainBarDiaMm = v2Dia;
                        else if (v3Dia > 0) summary.MainBarDiaMm = v3Dia;
                        if (v2Dia > 0) summary.MiddleBarDiaMm = v2Dia;
                        else if (v3Dia > 0) summary.MiddleBarDiaMm = v3Dia;
                    }
                }
                catch
                {
                    // parameters only
                }
                return summary;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Classify a pile layout (Single, Linear-n, Triangular, Quad,
        /// Quincunx, Grid-RxC or NonStandard-n) from the pile centres, using
        /// the layout's principal axes.
        /// </summary>
        public static string ClassifyPileArrangement(List<XYZ> centres, out string detail)
        {
            detail = string.Empty;
            try
            {
                // Returns Unknown for no centres and Single for one. Every other layout goes
                // through the principal-axis analysis.
                if (centres == null || centres.Count == 0) return "Unknown";
                int n = centres.Count;
                if (n == 1)
                {
                    detail = "single pile";
                    return "Single";
                }

                double meanX = 0, meanY = 0;
                foreach (XYZ c in centres)
                {
                    meanX += c.X;
                    meanY += c.Y;
                }
                meanX /= n;
                meanY /= n;

                // Covariance of the layout; its principal axis gives the row direction.
                double sxx = 0, syy = 0, sxy = 0;
                foreach (XYZ c in centres)
                {
                    double dx = c.X - meanX;
                    double dy = c.Y - meanY;
                    sxx += dx * dx;
                    syy += dy * dy;
                    sxy += dx * dy;
                }
                sxx /= n;
                syy /= n;
                sxy /= n;
                // Eigenvalues of the 2×2 covariance: λ = trace/2 ± sqrt(trace²/4 − det). disc is
                // clamped at 0 so rounding cannot make the square root NaN.
                double trace = sxx + syy;
                double det = sxx * syy - sxy * sxy;
                double disc = Math.Max(0, trace * trace / 4.0 - det);
                double lambdaMax = trace / 2.0 + Math.Sqrt(disc);
                double lambdaMin = trace / 2.0 - Math.Sqrt(disc);

                double ux, uy;
                if (Math.Abs(sxy) > 1e-12)
                {
                    // (λmax − syy, sxy) is an eigenvector for λmax. When sxy is 0 the axes are
                    // already principal, and the larger variance picks X or Y.
                    ux = lambdaMax - syy;
                    uy = sxy;
                }
                else if (sxx >= syy)
                {
                    ux = 1;
                    uy = 0;
                }
                else
                {
                    ux = 0;
                    uy = 1;
                }
                double norm = Math.Sqrt(ux * ux + uy * uy);
                if (norm < 1e-12)
                {
                    ux = 1;
                    uy = 0;
                    norm = 1;
                }
                ux /= norm;
                uy /= norm;
                // v is u turned 90° counter-clockwise and serves as the across-row axis.
                double vx = -uy;
                double vy = ux;

                var along = new List<double>();
                var across = new List<double>();
                foreach (XYZ c in centres)
                {
                    // Positions along and across the axes are in mm, relative to the mean.
                    double dxMm = (c.X - meanX) * FtToMm;
                    double dyMm = (c.Y - meanY) * FtToMm;
                    along.Add(dxMm * ux + dyMm * uy);
                    across.Add(dxMm * vx + dyMm * vy);
                }

                double acrossSpan = across.Max() - across.Min();
                // A spread across the row under 150 mm means all piles lie in one row, and the
                // detail gives the smallest and largest spacing. Example: along values −900, 0 and
                // 900 give Linear-3 with spacing 900–900mm.
                if (acrossSpan < 150)
                {
                    var sorted = along.OrderBy(x => x).ToList();
                    double minGap = double.MaxValue;
                    double maxGap = 0;
                    for (int k = 1; k < sorted.Count; k++)
                    {
                        double gap = sorted[k] - sorted[k - 1];
                        minGap = Math.Min(minGap, gap);
                        maxGap = Math.Max(maxGap, gap);
                    }
                    detail = $"{n} piles in a row, spacing {minGap:F0}–{maxGap:F0}mm";
                    return $"Linear-{n}";
                }

                double alongSpan = along.Max() - along.Min();
                // The cluster tolerance is a quarter of the smaller extent, and at least 150 mm.
                // Example: a 2400 × 2400 mm layout gives 600 mm.
                double tol = Math.Max(150, 0.25 * Math.Min(alongSpan, acrossSpan));
                int cols = CountClusters(along, tol);
                int rows = CountClusters(across, tol);

                // A pile is interior when it is farther than tol from all four extreme lines, as
                // with the centre pile of a quincunx.
                int interior = 0;
                double alongMin = along.Min();
                double alongMax = along.Max();
                double acrossMin = across.Min();
                double acrossMax = across.Max();
                for (int k = 0; k < n; k++)
                {
                    bool onAlongEdge = Math.Abs(along[k] - alongMin) < tol || Math.Abs(along[k] - alongMax) < tol;
                    bool onAcrossEdge = Math.Abs(across[k] - acrossMin) < tol || Math.Abs(across[k] - acrossMax) < tol;
                    if (!onAlongEdge && !onAcrossEdge)
                        interior++;
                }

                string extent = $"extent {alongSpan:F0}x{acrossSpan:F0}mm";

                // Near-isotropic layouts are classified radially.
                double isotropy = lambdaMax > 1e-12 ? lambdaMin / lambdaMax : 1.0;
                // Isotropy is λmin/λmax. Above 0.75 the layout is close to round or square and is
                // judged by radius from the centroid instead of by rows and columns. A 2×2 square
                // and an equilateral triangle both give 1.0.
                if (isotropy > 0.75)
                {
                    var radii = new List<double>();
                    for (int k = 0; k < n; k++)
                        radii.Add(Math.Sqrt(along[k] * along[k] + across[k] * across[k]));
                    double maxRadius = radii.Max();
                    int centreCount = 0;
                    int ringCount = 0;
                    double ringMin = double.MaxValue;
                    double ringMax = 0;
                    for (int k = 0; k < n; k++)
                    {
                        // Piles within a quarter of the largest radius count as centre piles and
                        // the rest as ring piles. A quincunx gives 1 centre and 4 ring piles.
                        if (radii[k] < 0.25 * maxRadius)
                        {
                            centreCount++;
                        }
                        else
                        {
                            ringCount++;
                            ringMin = Math.Min(ringMin, radii[k]);
                            ringMax = Math.Max(ringMax, radii[k]);
                        }
                    }
                    string radial = $"radial: ring={ringCount} centre={centreCount}, " +
                                    $"r={ringMin:F0}–{ringMax:F0}mm";
                    if (ringCount == 3 && centreCount == 0)
                    {
                        detail = "triangular, " + radial;
                        return "Triangular";
                    }
                    if (ringCount == 4 && centreCount == 0)
                    {
                        detail = "2x2, " + radial;
                        return "Quad";
                    }
                    if (ringCount == 4 && centreCount == 1)
                    {
                        detail = "4 corners + centre, " + radial;
                        return "Quincunx";
                    }
                    // Six ring piles with no centre map to Grid-3x2, the name the 6-pile check in
                    // ToBatchElement expects.
                    if (ringCount == 6 && centreCount == 0)
                    {
                        detail = "6 around a ring, " + radial;
                        return "Grid-3x2";
                    }
                    detail = $"{n} piles, {radial}";
                    return $"NonStandard-{n}";
                }

                // An elongated three-pile layout that is not a single row is still Triangular.
                if (n == 3)
                {
                    detail = "triangular, " + extent;
                    return "Triangular";
                }
                if (n == 4 && interior == 0 && rows == 2 && cols == 2)
                {
                    detail = "2x2, " + extent;
                    return "Quad";
                }
                if (n == 5 && interior == 1)
                {
                    detail = "4 corners + centre, " + extent;
                    return "Quincunx";
                }
                // A full grid has exactly rows × cols piles. A 2×2 grid that reaches here with an
                // interior pile is still named Quad.
                if (rows * cols == n && rows >= 1 && cols >= 1)
                {
                    if (rows == 2 && cols == 2)
                    {
                        detail = "2x2, " + extent;
                        return "Quad";
                    }
                    detail = $"{rows}x{cols} grid, {extent}";
                    return $"Grid-{rows}x{cols}";
                }
                detail = $"{n} piles, rows={rows} cols={cols} interior={interior}, {extent}";
                return $"NonStandard-{n}";
            }
            catch
            {
                detail = "classification failed";
                return "Unknown";
            }
        }

        private static int CountClusters(List<double> vals, double tol)
        {
            if (vals == null || vals.Count == 0) return 0;
            // Values are sorted, and a new cluster starts whenever a value exceeds the current
            // cluster's first value by more than tol. Example: 0, 100, 700, 750 with tol 600 gives
            // {0, 100} and {700, 750}, so 2.
            var sorted = vals.OrderBy(x => x).ToList();
            int clusters = 1;
            double clusterStart = sorted[0];
            for (int k = 1; k < sorted.Count; k++)
            {
                if (sorted[k] - clusterStart > tol)
                {
                    clusters++;
                    clusterStart = sorted[k];
                }
            }
            return clusters;
        }

        /// <summary>
        /// Find pile elements under a cap: foundations, columns, generic
        /// models or framing whose top lies within 600mm of the cap soffit
        /// and whose plan sits inside the cap (50mm tolerance), accepted when
        /// pile-named or slender (taller than twice their plan size).
        /// </summary>
        public static List<Element> FindPileElementsBelow(Document doc, Element pileCap)
        {
            var piles = new List<Element>();
            if (doc == null || pileCap == null) return piles;

            try
            {
                var bb = pileCap.get_BoundingBox(null);
                if (bb == null) return piles;

                // The soffit is the box bottom unless the cap's geometry shows empty space below
                // the solid. In that case it is the box top minus the resolved depth, so the
                // reference sits at the underside of the concrete.
                double soffitZ = bb.Min.Z;
                string zRef = "bbox";
                double capDepthMm = TryResolveCapDepthFromGeometry(pileCap, out _);
                if (capDepthMm > 0)
                {
                    soffitZ = bb.Max.Z - capDepthMm / FtToMm;
                    zRef = $"soffit (cap depth {capDepthMm:F0}mm)";
                }

                double minX = bb.Min.X;
                double maxX = bb.Max.X;
                double minY = bb.Min.Y;
                double maxY = bb.Max.Y;
                long capId = pileCap.Id.Value;
                // A candidate's top must lie within 600 mm of the soffit, above or below, and its
                // whole plan box must fit inside the cap's box grown by 50 mm.
                double zTol = 600.0 / FtToMm;
                double xyTol = 50.0 / FtToMm;

                var categories = new List<BuiltInCategory>
                {
                    BuiltInCategory.OST_StructuralFoundation,
                    BuiltInCategory.OST_StructuralColumns,
                    BuiltInCategory.OST_GenericModel,
                    BuiltInCategory.OST_StructuralFraming,
                };
                var collector = new FilteredElementCollector(doc)
                    .WherePasses(new ElementMulticategoryFilter(categories))
                    .WhereElementIsNotElementType();

                int rejected = 0;
                foreach (Element candidate in collector)
                {
                    // The cap itself is skipped, since its own category is among those searched.
                    if (candidate.Id.Value == capId) continue;
                    var cb = candidate.get_BoundingBox(null);
                    if (cb == null) continue;
                    double topZ = cb.Max.Z;
                    if (topZ < soffitZ - zTol || topZ > soffitZ + zTol) continue;
                    if (cb.Min.X < minX - xyTol || cb.Max.X > maxX + xyTol ||
                        cb.Min.Y < minY - xyTol || cb.Max.Y > maxY + xyTol) continue;

                    bool pileNamed = false;
                    if (candidate is FamilyInstance fi)
                    {
                        string fam = (fi.Symbol?.FamilyName ?? string.Empty).ToLowerInvariant();
                        string typ = (fi.Symbol?.Name ?? string.Empty).ToLowerInvariant();
                        pileNamed = fam.Contains("pile") || typ.Contains("pile");
                    }
                    double width = cb.Max.X - cb.Min.X;
                    double depth = cb.Max.Y - cb.Min.Y;
                    double height = cb.Max.Z - cb.Min.Z;
                    double planMax = Math.Max(width, depth);
                    // Slender means taller than twice the larger plan side. For example a 600 mm
                    // square element qualifies from just over 1200 mm tall.
                    bool slender = height > 2 * planMax && planMax > 0;

                    if (!pileNamed && !slender)
                        rejected++;
                    else
                        piles.Add(candidate);
                }

                // Rejected candidates are counted, and they are logged only when nothing was
                // accepted.
                if (piles.Count == 0 && rejected > 0)
                {
                    Logger.Info($"FindPileElementsBelow {pileCap.Id}: {rejected} element(s) sat in the " +
                                $"zone below the cap but were neither pile-named nor slender enough " +
                                $"(zRef={zRef}).");
                }
                else if (piles.Count > 0)
                {
                    Logger.Info($"FindPileElementsBelow {pileCap.Id}: {piles.Count} pile element(s) " +
                                $"accepted using zRef={zRef}.");
                }
            }
            catch
            {
                // best-effort
            }
            return piles;
        }

        public static List<XYZ> FindPileCentroidsFromElements(Document doc, Element pileCap)
        {
            var centres = new List<XYZ>();
            try
            {
                // Each pile's centre is the plan centre of its bounding box, with Z set to 0.
                foreach (Element pile in FindPileElementsBelow(doc, pileCap))
                {
                    var bb = pile.get_BoundingBox(null);
                    if (bb != null)
                        centres.Add(new XYZ((bb.Min.X + bb.Max.X) / 2.0, (bb.Min.Y + bb.Max.Y) / 2.0, 0));
                }
                // Sorting by Y and then X gives a fixed order. Y values tie only when exactly
                // equal; no tolerance is applied.
                centres.Sort((a, b) =>
                {
                    int cmp = a.Y.CompareTo(b.Y);
                    return cmp == 0 ? a.X.CompareTo(b.X) : cmp;
                });
            }
            catch
            {
                // best-effort
            }
            return centres;
        }

        public static int CountPilesBelow(Document doc, Element pileCap)
        {
            if (doc == null || pileCap == null) return 0;
            try
            {
                var piles = FindPileElementsBelow(doc, pileCap);
                // Found pile elements win. Otherwise the name parser supplies a count, or 0 when
                // nothing matches.
                if (piles.Count > 0) return piles.Count;
                return TryParsePileCountFromName(pileCap);
            }
            catch
            {
                return 0;
            }
        }

        private static int TryParsePileCountFromName(Element pileCap)
        {
            try
            {
                if (pileCap == null) return 0;
                string typeName = string.Empty;
                string famName = string.Empty;
                if (pileCap is FamilyInstance fi)
                {
                    typeName = fi.Symbol?.Name ?? string.Empty;
                    famName = fi.Symbol?.FamilyName ?? string.Empty;
                }
                // Type and family names are joined and upper-cased. For an element that is not a
                // family instance the string is a single space, and the method returns 0.
                string combined = (typeName + " " + famName).ToUpperInvariant();
                if (string.IsNullOrWhiteSpace(combined)) return 0;

                // Word tests come first: PAIR gives 2, and TRIANGLE or 3-PILE gives 3.
                if (combined.Contains("PAIR")) return 2;
                if (combined.Contains("TRIANGLE") || combined.Contains("3-PILE")) return 3;

                // Example: "CAP WITH 4 X 600" gives 4, and "6-PILE CAP" gives 6 through the next
                // pattern. Counts outside 1–6 are ignored here, unlike the 1–12 range used in
                // ToBatchElement.
                var m = Regex.Match(combined, @"WITH\s+(\d+)\s*[X×]");
                if (m.Success && int.TryParse(m.Groups[1].Value, out int withCount) && withCount >= 1 && withCount <= 6)
                    return withCount;

                m = Regex.Match(combined, @"(\d+)\s*-\s*PILE");
                if (m.Success && int.TryParse(m.Groups[1].Value, out int dashCount) && dashCount >= 1 && dashCount <= 6)
                    return dashCount;

                return 0;
            }
            catch
            {
                return 0;
            }
        }

        public static FoundationSubtype ClassifyFoundation(Element elem)
        {
            if (elem == null) return FoundationSubtype.Unknown;

            // Wall foundations are recognised by their runtime class name and are always Strip,
            // before any pile search runs.
            string typeName = elem.GetType().Name;
            if (typeName == "WallFoundation" || typeName == "ContFooting")
                return FoundationSubtype.Strip;

            // A Floor in the structural-foundation category is a Raft.
            if (elem is Floor floor &&
                floor.Category?.Id?.Value == (long)BuiltInCategory.OST_StructuralFoundation)
                return FoundationSubtype.Raft;

            if (elem is FamilyInstance fi)
            {
                try
                {
                    var piles = FindPileElementsBelow(elem.Document, elem);
                    if (piles.Count >= 1)
                    {
                        Logger.Info($"ClassifyFoundation {elem.Id}: PileCap from GEOMETRY " +
                                    $"({piles.Count} pile element(s) below cap).");
                        return FoundationSubtype.PileCap;
                    }
                }
                catch
                {
                    // fall back to the name
                }

                string fam = fi.Symbol?.FamilyName?.ToLowerInvariant() ?? string.Empty;
                string typ = fi.Symbol?.Name?.ToLowerInvariant() ?? string.Empty;
                // "pile" or "cap" anywhere in the family or type name makes a PileCap even when no
                // piles were found below. Other family instances are Pads, and non-family elements
                // are Unknown.
                if (fam.Contains("pile") || typ.Contains("pile") || fam.Contains("cap") || typ.Contains("cap"))
                {
                    Logger.Info($"ClassifyFoundation {elem.Id}: PileCap from NAME " +
                                $"(no pile elements found below the cap).");
                    return FoundationSubtype.PileCap;
                }
                return FoundationSubtype.Pad;
            }

            return FoundationSubtype.Unknown;
        }

        /// <summary>
        /// Find pile centres (plan XY) from the cap's own geometry:
        /// 1) vertical cylindrical faces, 2) horizontal arc edges, and for
        /// 3-pile caps 3) centres derived from a 5+-vertex plan outline.
        /// Centres within 100mm are merged; the result is sorted by Y then X.
        /// </summary>
        public static List<XYZ> FindPileCentroids(Element pileCap, int expectedCount = 0)
        {
            var centres = new List<XYZ>();
            if (pileCap == null) return centres;

            int solidsSeen = 0, facesSeen = 0, cylSeen = 0, vertCyl = 0, arcEdgesSeen = 0, horizArcsSeen = 0;
            try
            {
                // Uses Coarse detail without non-visible objects, unlike the Fine-first probing in
                // CountBundledPileShafts.
                var opts = new Options
                {
                    ComputeReferences = false,
                    IncludeNonVisibleObjects = false,
                    DetailLevel = ViewDetailLevel.Coarse,
                };
                var geom = pileCap.get_Geometry(opts);
                if (geom == null)
                {
                    Logger.Warn($"FindPileCentroids: cap {pileCap.Id} returned no geometry");
                    return centres;
                }
                var bb = pileCap.get_BoundingBox(null);
                if (bb == null) return centres;
                double zPileTest = bb.Max.Z - 1.5;

                // Strategy 1: vertical cylindrical faces.
                foreach (GeometryObject obj in geom)
                {
                    // Strategy 1 scans top-level solids, the instance geometry and one nested
                    // instance level.
                    if (obj is GeometryInstance inst)
                    {
                        var instGeom = inst.GetInstanceGeometry();
                        if (instGeom != null)
                        {
                            ScanGeometryForCylinders(instGeom, zPileTest, centres, ref solidsSeen, ref facesSeen, ref cylSeen, ref vertCyl);
                            foreach (GeometryObject sub in instGeom)
                            {
                                if (sub is GeometryInstance subInst)
                                {
                                    var subGeom = subInst.GetInstanceGeometry();
                                    if (subGeom != null)
                                        ScanGeometryForCylinders(subGeom, zPileTest, centres, ref solidsSeen, ref facesSeen, ref cylSeen, ref vertCyl);
                                }
                            }
                        }
                    }
                    else if (obj is Solid solid)
                    {
                        ScanSolidForCylinders(solid, zPileTest, centres, ref solidsSeen, ref facesSeen, ref cylSeen, ref vertCyl);
                    }
                    else if (obj is GeometryElement ge)
                    {
                        ScanGeometryForCylinders(ge, zPileTest, centres, ref solidsSeen, ref facesSeen, ref cylSeen, ref vertCyl);
                    }
                }

                // Strategy 2: horizontal arc edges.
                if (centres.Count < expectedCount)
                {
                    // Arc edges are scanned only while strategy 1 has found fewer centres than
                    // expected. With the default expectedCount of 0, neither this strategy nor
                    // strategy 3 runs.
                    foreach (GeometryObject obj in geom)
                    {
                        if (obj is GeometryInstance inst)
                        {
                            var instGeom = inst.GetInstanceGeometry();
                            if (instGeom != null)
                            {
                                ScanGeometryForHorizontalArcs(instGeom, centres, ref arcEdgesSeen, ref horizArcsSeen);
                                foreach (GeometryObject sub in instGeom)
                                {
                                    if (sub is GeometryInstance subInst)
                                    {
                                        var subGeom = subInst.GetInstanceGeometry();
                                        if (subGeom != null)
                                            ScanGeometryForHorizontalArcs(subGeom, centres, ref arcEdgesSeen, ref horizArcsSeen);
                                    }
                                }
                            }
                        }
                        else if (obj is Solid solid)
                        {
                            ScanSolidForHorizontalArcs(solid, centres, ref arcEdgesSeen, ref horizArcsSeen);
                        }
                        else if (obj is GeometryElement ge)
                        {
                            ScanGeometryForHorizontalArcs(ge, centres, ref arcEdgesSeen, ref horizArcsSeen);
                        }
                    }
                }

                // Strategy 3: 3-pile cap — derive centres from the plan outline,
                // offset inwards by half the pile diameter plus 150mm.
                if (centres.Count < expectedCount && expectedCount == 3)
                {
                    try
                    {
                        List<XYZ> outline = FindCapPlanOutlineXY(pileCap);
                        // The outline must have five or more vertices; outlines with fewer are
                        // skipped.
                        if (outline != null && outline.Count >= 5)
                        {
                            // The pile diameter defaults to 500 mm. It is replaced by a 3–4 digit
                            // number followed by a Ø sign in the type or family name.
                            double pileDiaMm = 500;
                            try
                            {
                                if (pileCap is FamilyInstance fi)
                                {
                                    var m = Regex.Match(fi.Symbol?.Name + " " + fi.Symbol?.FamilyName, @"(\d{3,4})\s*[Øø]");
                                    if (m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float,
                                            CultureInfo.InvariantCulture, out double parsedDia))
                                        pileDiaMm = parsedDia;
                                }
                            }
                            catch
                            {
                                // keep the default diameter
                            }
                            // Inward offset from the outline: half the diameter plus 150 mm.
                            // Example: 600 mm piles give 450 mm, about 1.476 ft.
                            double offsetMm = pileDiaMm / 2.0 + 150.0;
                            double offsetFt = offsetMm / FtToMm;

                            // Horizontal (constant-Y) outline edges, longest first.
                            var horizontalEdges = new List<(int Index, double Length, double Y, double XMin, double XMax)>();
                            for (int k = 0; k < outline.Count; k++)
                            {
                                int next = (k + 1) % outline.Count;
                                double edgeDx = outline[next].X - outline[k].X;
                                // An edge counts as horizontal when its end Y values differ by at
                                // most 0.05 ft (about 15 mm) and it is at least 0.1 ft long.
                                if (Math.Abs(outline[next].Y - outline[k].Y) > 0.05) continue;
                                double edgeLen = Math.Abs(edgeDx);
                                if (edgeLen < 0.1) continue;
                                double edgeMinX = Math.Min(outline[k].X, outline[next].X);
                                double edgeMaxX = Math.Max(outline[k].X, outline[next].X);
                                horizontalEdges.Add((k, edgeLen, outline[k].Y, edgeMinX, edgeMaxX));
                            }
                            // Sorted longest first, so index 0 is the base edge that carries two
                            // piles.
                            horizontalEdges.Sort((a, b) => b.Length.CompareTo(a.Length));

                            if (horizontalEdges.Count >= 1)
                            {
                                double cx = 0;
                                double cy = 0;

                                // Moves a vertex toward the vertex mean (cx, cy) by offsetFt. A
                                // vertex sitting at the mean is skipped.
                                void AddOffsetVertex(int vi)
                                {
                                    double vxFt = outline[vi].X;
                                    double vyFt = outline[vi].Y;
                                    double toCx = cx - vxFt;
                                    double toCy = cy - vyFt;
                                    double dist = Math.Sqrt(toCx * toCx + toCy * toCy);
                                    if (dist < 1e-6) return;
                                    centres.Add(new XYZ(vxFt + toCx / dist * offsetFt, vyFt + toCy / dist * offsetFt, 0));
                                }

                                // Places a pile at the edge midpoint, offsetFt from the edge
                                // toward the side where the vertex mean lies in Y.
                                void AddOffsetMidpoint(double xMin, double xMax, double edgeY)
                                {
                                    double midX = (xMin + xMax) / 2.0;
                                    double sign = cy - edgeY >= 0 ? 1 : -1;
                                    centres.Add(new XYZ(midX, edgeY + sign * offsetFt, 0));
                                }

                                // cx and cy are the mean of the vertices, not the area centroid.
                                // They are filled here, before either local function is called.
                                foreach (XYZ p in outline)
                                {
                                    cx += p.X;
                                    cy += p.Y;
                                }
                                cx /= outline.Count;
                                cy /= outline.Count;

                                // Two piles go at the ends of the longest horizontal edge;
                                // vertices first and first + 1 are its two ends.
                                int first = horizontalEdges[0].Index;
                                int second = (first + 1) % outline.Count;
                                AddOffsetVertex(first);
                                AddOffsetVertex(second);

                                if (horizontalEdges.Count >= 2)
                                {
                                    var opposite = horizontalEdges[1];
                                    // A second horizontal edge is taken as the opposite side, and
                                    // the third pile goes at its midpoint.
                                    AddOffsetMidpoint(opposite.XMin, opposite.XMax, opposite.Y);
                                }
                                else
                                {
                                    // The vertex farthest in Y from the longest edge.
                                    int farIdx = -1;
                                    double farDist = -1;
                                    double refY = outline[first].Y;
                                    for (int k = 0; k < outline.Count; k++)
                                    {
                                        if (k == first || k == second) continue;
                                        double dist = Math.Abs(outline[k].Y - refY);
                                        if (dist > farDist)
                                        {
                                            farDist = dist;
                                            farIdx = k;
                                        }
                                    }
                                    // Without a second horizontal edge, the third pile goes at the
                                    // vertex farthest in Y from the base edge, moved inward.
                                    if (farIdx >= 0)
                                        AddOffsetVertex(farIdx);
                                }

                                Logger.Info($"FindPileCentroids: cap {pileCap.Id} Strategy 3 (outline-derived from {outline.Count}-vert) " +
                                            $"added {centres.Count} centres assuming pileDia={pileDiaMm:F0}mm offset={offsetMm:F0}mm");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn($"FindPileCentroids: cap {pileCap.Id} Strategy 3 threw: {ex.Message}");
                    }
                }

                // Deduplicate centres within 100 mm.
                const double dedupFt = 100.0 / FtToMm;
                // The same 100 mm square merge as in CountBundledPileShafts, applied across the
                // results of all strategies and keeping the first occurrence.
                var unique = new List<XYZ>();
                foreach (XYZ c in centres)
                {
                    bool dup = false;
                    foreach (XYZ kept in unique)
                    {
                        if (Math.Abs(c.X - kept.X) < dedupFt && Math.Abs(c.Y - kept.Y) < dedupFt)
                        {
                            dup = true;
                            break;
                        }
                    }
                    if (!dup)
                        unique.Add(c);
                }
                // Sorted by Y and then X, matching FindPileCentroidsFromElements.
                unique.Sort((a, b) =>
                {
                    int cmp = a.Y.CompareTo(b.Y);
                    return cmp == 0 ? a.X.CompareTo(b.X) : cmp;
                });

                Logger.Info($"FindPileCentroids: cap {pileCap.Id} scanned " +
                            $"solids={solidsSeen} faces={facesSeen} cylFaces={cylSeen} vertCyl={vertCyl} " +
                            $"arcEdges={arcEdgesSeen} horizArcs={horizArcsSeen} " +
                            $"→ {unique.Count} unique centres (expected={expectedCount})");
                // Fewer centres than expected are still returned; the caller decides how to
                // proceed.
                if (unique.Count < expectedCount)
                {
                    Logger.Warn($"FindPileCentroids: cap {pileCap.Id} detected ONLY {unique.Count}/{expectedCount} piles. " +
                                $"Family geometry has no cylindrical faces and no horizontal arc edges. " +
                                $"Engine will use bbox-derived fallback; user can override via dialog pile-position inputs.");
                }
                return unique;
            }
            catch (Exception ex)
            {
                Logger.Warn($"FindPileCentroids: cap {pileCap.Id} exception: {ex.Message}");
                // On an exception, the raw, unmerged centres found so far are returned.
                return centres;
            }
        }

        private static void ScanGeometryForCylinders(GeometryElement g, double zPileTest, List<XYZ> centres,
            ref int solidsSeen, ref int facesSeen, ref int cylSeen, ref int vertCyl)
        {
            foreach (GeometryObject obj in g)
            {
                if (obj is Solid s)
                    ScanSolidForCylinders(s, zPileTest, centres, ref solidsSeen, ref facesSeen, ref cylSeen, ref vertCyl);
            }
        }

        private static void ScanSolidForCylinders(Solid s, double zPileTest, List<XYZ> centres,
            ref int solidsSeen, ref int facesSeen, ref int cylSeen, ref int vertCyl)
        {
            if (s == null) return;
            // Solids of near-zero volume are skipped before any counting.
            if (s.Volume < 1e-9) return;
            solidsSeen++;
            try
            {
                foreach (Face face in s.Faces)
                {
                    facesSeen++;
                    if (face is CylindricalFace cyl)
                    {
                        cylSeen++;
                        XYZ axis = cyl.Axis;
                        // An axis within about 25.8° of vertical (|Z| ≥ 0.9) counts as a vertical
                        // shaft. The plan XY of the face origin, a point on the axis, is taken as
                        // the shaft centre.
                        if (axis == null || Math.Abs(axis.Z) < 0.9) continue;
                        vertCyl++;
                        XYZ origin = cyl.Origin;
                        if (origin != null)
                            centres.Add(new XYZ(origin.X, origin.Y, 0));
                    }
                }
            }
            catch
            {
                // best-effort
            }
        }

        private static void ScanGeometryForHorizontalArcs(GeometryElement g, List<XYZ> centres,
            ref int arcEdgesSeen, ref int horizArcsSeen)
        {
            foreach (GeometryObject obj in g)
            {
                if (obj is Solid s)
                    ScanSolidForHorizontalArcs(s, centres, ref arcEdgesSeen, ref horizArcsSeen);
            }
        }

        private static void ScanSolidForHorizontalArcs(Solid s, List<XYZ> centres,
            ref int arcEdgesSeen, ref int horizArcsSeen)
        {
            if (s == null) return;
            if (s.Volume < 1e-9) return;
            try
            {
                foreach (Edge edge in s.Edges)
                {
                    Curve curve = edge.AsCurve();
                    if (curve == null) continue;
                    if (!(curve is Arc arc)) continue;
                    arcEdgesSeen++;
                    XYZ normal = arc.Normal;
                    // The arc's plane must be near-horizontal, with a normal of |Z| ≥ 0.9.
                    if (normal == null || Math.Abs(normal.Z) < 0.9) continue;
                    horizArcsSeen++;
                    XYZ centre = arc.Center;
                    if (centre == null) continue;
                    double radius = arc.Radius;
                    // The radius window of 0.15–5 ft (about 46–1524 mm) drops smaller and larger
                    // curved edges.
                    if (radius < 0.15 || radius > 5.0) continue;
                    centres.Add(new XYZ(centre.X, centre.Y, 0));
                }
            }
            catch
            {
                // best-effort
            }
        }

        /// <summary>
        /// Plan outline of a cap: the outer loop of its largest horizontal
        /// face (topmost on ties), with vertices within 5mm merged and the
        /// loop ordered counter-clockwise.
        /// </summary>
        public static List<XYZ> FindCapPlanOutlineXY(Element pileCap)
        {
            var points = new List<XYZ>();
            if (pileCap == null) return points;

            int solidsSeen = 0, planarFacesSeen = 0, horizFacesSeen = 0;
            try
            {
                // Coarse detail. Top-level solids, instance geometry and one nested instance level
                // are searched for the largest near-horizontal planar face.
                var opts = new Options
                {
                    ComputeReferences = false,
                    IncludeNonVisibleObjects = false,
                    DetailLevel = ViewDetailLevel.Coarse,
                };
                var geom = pileCap.get_Geometry(opts);
                if (geom == null)
                {
                    Logger.Warn($"FindCapPlanOutlineXY: cap {pileCap.Id} returned no geometry");
                    return points;
                }

                Face bestFace = null;
                double bestArea = 0;
                double bestZ = 0;
                foreach (GeometryObject obj in geom)
                {
                    if (obj is GeometryInstance inst)
                    {
                        var instGeom = inst.GetInstanceGeometry();
                        if (instGeom != null)
                        {
                            ScanForLargestHorizFace(instGeom, ref bestFace, ref bestArea, ref bestZ, ref solidsSeen, ref planarFacesSeen, ref horizFacesSeen);
                            foreach (GeometryObject sub in instGeom)
                            {
                                if (sub is GeometryInstance subInst)
                                {
                                    var subGeom = subInst.GetInstanceGeometry();
                                    if (subGeom != null)
                                        ScanForLargestHorizFace(subGeom, ref bestFace, ref bestArea, ref bestZ, ref solidsSeen, ref planarFacesSeen, ref horizFacesSeen);
                                }
                            }
                        }
                    }
                    else if (obj is Solid solid)
                    {
                        ScanSolidForLargestHorizFace(solid, ref bestFace, ref bestArea, ref bestZ, ref solidsSeen, ref planarFacesSeen, ref horizFacesSeen);
                    }
                    else if (obj is GeometryElement ge)
                    {
                        ScanForLargestHorizFace(ge, ref bestFace, ref bestArea, ref bestZ, ref solidsSeen, ref planarFacesSeen, ref horizFacesSeen);
                    }
                }

                if (bestFace == null)
                {
                    Logger.Warn($"FindCapPlanOutlineXY: cap {pileCap.Id} no horizontal face found " +
                                $"(solids={solidsSeen} planarFaces={planarFacesSeen} horiz={horizFacesSeen})");
                    return points;
                }

                EdgeArrayArray loops = bestFace.EdgeLoops;
                if (loops == null || loops.Size == 0)
                {
                    Logger.Warn($"FindCapPlanOutlineXY: cap {pileCap.Id} face has no edge loops");
                    return points;
                }
                // The first loop is treated as the outer boundary; any other loops are ignored.
                EdgeArray outer = loops.get_Item(0);
                if (outer == null || outer.Size == 0)
                {
                    Logger.Warn($"FindCapPlanOutlineXY: cap {pileCap.Id} outer loop empty");
                    return points;
                }
                foreach (Edge edge in outer)
                {
                    Curve curve = edge.AsCurve();
                    if (curve == null) continue;
                    // Each edge contributes its start point, so a closed loop yields one point per
                    // edge. Arcs contribute only their end points.
                    points.Add(curve.GetEndPoint(0));
                }

                // Merge vertices within 5 mm.
                var unique = new List<XYZ>();
                // Points within 5 mm of each other on both axes merge, keeping the first, which
                // removes repeated corners.
                const double mergeFt = 5.0 / FtToMm;
                foreach (XYZ p in points)
                {
                    bool dup = false;
                    foreach (XYZ kept in unique)
                    {
                        if (Math.Abs(p.X - kept.X) < mergeFt && Math.Abs(p.Y - kept.Y) < mergeFt)
                        {
                            dup = true;
                            break;
                        }
                    }
                    if (!dup)
                        unique.Add(p);
                }

                // Signed area: make the loop counter-clockwise.
                double signedArea = 0;
                // Shoelace sum, equal to twice the signed area. A negative sum means clockwise, so
                // the list is reversed to run counter-clockwise. Example: (0,0), (1,0), (1,1),
                // (0,1) gives +2 and is kept as is.
                for (int k = 0; k < unique.Count; k++)
                {
                    XYZ a = unique[k];
                    XYZ b = unique[(k + 1) % unique.Count];
                    signedArea += a.X * b.Y - b.X * a.Y;
                }
                if (signedArea < 0)
                    unique.Reverse();

                Logger.Info($"FindCapPlanOutlineXY: cap {pileCap.Id} extracted {unique.Count}-vertex outline (face area={bestArea:F2} ft², z={bestZ:F2} ft)");
                return unique;
            }
            catch (Exception ex)
            {
                Logger.Warn($"FindCapPlanOutlineXY: cap {pileCap.Id} exception: {ex.Message}");
                return points;
            }
        }

        private static void ScanForLargestHorizFace(GeometryElement g, ref Face bestFace, ref double bestArea, ref double bestZ,
            ref int solidsSeen, ref int planarFacesSeen, ref int horizFacesSeen)
        {
            foreach (GeometryObject obj in g)
            {
                if (obj is Solid s)
                    ScanSolidForLargestHorizFace(s, ref bestFace, ref bestArea, ref bestZ, ref solidsSeen, ref planarFacesSeen, ref horizFacesSeen);
            }
        }

        private static void ScanSolidForLargestHorizFace(Solid s, ref Face bestFace, ref double bestArea, ref double bestZ,
            ref int solidsSeen, ref int planarFacesSeen, ref int horizFacesSeen)
        {
            if (s == null) return;
            if (s.Volume < 1e-9) return;
            solidsSeen++;
            try
            {
                foreach (Face face in s.Faces)
                {
                    if (!(face is PlanarFace pf)) continue;
                    planarFacesSeen++;
                    XYZ normal = pf.FaceNormal;
                    // Normals within about 8° of vertical (|Z| ≥ 0.99) qualify, whether facing up
                    // or down.
                    if (normal == null || Math.Abs(normal.Z) < 0.99) continue;
                    horizFacesSeen++;
                    double area = pf.Area;
                    double z = pf.Origin.Z;
                    // The larger area wins. Within 1e-6 ft² of the best area, the higher face
                    // wins, so a top face beats an equal bottom face.
                    if (area > bestArea + 1e-6 || (Math.Abs(area - bestArea) < 1e-6 && z > bestZ))
                    {
                        bestFace = pf;
                        bestArea = area;
                        bestZ = z;
                    }
                }
            }
            catch
            {
                // best-effort
            }
        }

        /// <summary>
        /// Soffit profile of a strip footing along its axis: each downward
        /// facing planar face becomes a step (start/end station in mm from
        /// the first face, base level in mm); adjoining faces at the same
        /// level (within 2mm) are merged.
        /// </summary>
        public static List<WallBaseStep> GetStripSoffitProfile(Element strip)
        {
            var steps = new List<WallBaseStep>();
            if (strip == null) return steps;

            try
            {
                var bb = strip.get_BoundingBox(null);
                if (bb == null) return steps;

                // Stations are measured along the strip's plan axis. This is its location line
                // when that line has a nonzero length, otherwise the longer side of the bounding
                // box.
                double dirX, dirY;
                if (strip.Location is LocationCurve lc && lc.Curve is Line line &&
                    (line.GetEndPoint(1) - line.GetEndPoint(0)).GetLength() > 1e-6)
                {
                    XYZ d = line.GetEndPoint(1) - line.GetEndPoint(0);
                    double planLen = Math.Sqrt(d.X * d.X + d.Y * d.Y);
                    // A vertical line has no plan direction and falls back to +X.
                    if (planLen < 1e-6)
                    {
                        dirX = 1;
                        dirY = 0;
                    }
                    else
                    {
                        dirX = d.X / planLen;
                        dirY = d.Y / planLen;
                    }
                }
                else
                {
                    // No axis: use the longer bbox side.
                    bool alongX = bb.Max.X - bb.Min.X >= bb.Max.Y - bb.Min.Y;
                    dirX = alongX ? 1 : 0;
                    dirY = alongX ? 0 : 1;
                }

                // Point the axis along +X or +Y so stations increase consistently.
                if (Math.Abs(dirX) >= Math.Abs(dirY))
                {
                    if (dirX < 0)
                    {
                        dirX = -dirX;
                        dirY = -dirY;
                    }
                }
                else if (dirY < 0)
                {
                    dirX = -dirX;
                    dirY = -dirY;
                }

                var opts = new Options
                {
                    ComputeReferences = false,
                    IncludeNonVisibleObjects = false,
                    DetailLevel = ViewDetailLevel.Coarse,
                };
                var geom = strip.get_Geometry(opts);
                if (geom == null) return steps;

                var faces = new List<(double UStart, double UEnd, double ZMm)>();
                // Downward faces from every nesting level are gathered, each as its minimum and
                // maximum station in feet and its level in mm.
                ScanDownwardFaces(geom, dirX, dirY, FtToMm, faces);
                if (faces.Count == 0) return steps;

                // Stations are measured from the lowest face start, so the first step starts at 0
                // mm.
                double originFt = faces.Min(f => f.UStart);
                var stations = faces
                    .Select(f => (UStart: (f.UStart - originFt) * FtToMm, UEnd: (f.UEnd - originFt) * FtToMm, ZMm: f.ZMm))
                    .OrderBy(f => f.UStart)
                    .ToList();
                foreach (var face in stations)
                {
                    if (steps.Count > 0)
                    {
                        WallBaseStep last = steps[steps.Count - 1];
                        // A face joins the previous step when its level is within 2 mm and it
                        // starts no more than 2 mm after that step ends. Example: a step 0–3000 mm
                        // at −600 and a face 2999–6000 at −601 merge, and no second step is added.
                        if (Math.Abs(last.BaseVMm - face.ZMm) < 2.0 && face.UStart <= last.UEndMm + 2.0)
                        {
                            if (face.UEnd > last.UEndMm)
                                last.UEndMm = face.UEnd;
                            continue;
                        }
                    }
                    steps.Add(new WallBaseStep { UStartMm = face.UStart, UEndMm = face.UEnd, BaseVMm = face.ZMm });
                }

                Logger.Info($"GetStripSoffitProfile: strip {strip.Id} found {steps.Count} soffit region(s)" +
                            (steps.Count > 0
                                ? "; minZ=" + steps.Min(p => p.BaseVMm).ToString("F0") +
                                  " maxZ=" + steps.Max(p => p.BaseVMm).ToString("F0")
                                : ""));
                return steps;
            }
            catch (Exception ex)
            {
                Logger.Warn($"GetStripSoffitProfile: strip {strip?.Id} exception: {ex.Message}");
                return steps;
            }
        }

        private static void ScanDownwardFaces(GeometryElement g, double dirX, double dirY, double FT2MM,
            List<(double UStart, double UEnd, double ZMm)> outFaces)
        {
            if (g == null) return;
            // Recurses through every instance and nested geometry level, unlike the two-level
            // scans used for caps.
            foreach (GeometryObject obj in g)
            {
                if (obj is GeometryInstance inst)
                {
                    var instGeom = inst.GetInstanceGeometry();
                    if (instGeom != null)
                        ScanDownwardFaces(instGeom, dirX, dirY, FT2MM, outFaces);
                }
                else if (obj is Solid s)
                {
                    ScanSolidForDownwardFaces(s, dirX, dirY, FT2MM, outFaces);
                }
                else if (obj is GeometryElement ge)
                {
                    ScanDownwardFaces(ge, dirX, dirY, FT2MM, outFaces);
                }
            }
        }

        private static void ScanSolidForDownwardFaces(Solid s, double dirX, double dirY, double FT2MM,
            List<(double UStart, double UEnd, double ZMm)> outFaces)
        {
            if (s == null || s.Volume < 1e-9) return;
            try
            {
                foreach (Face face in s.Faces)
                {
                    if (!(face is PlanarFace pf)) continue;
                    XYZ normal = pf.FaceNormal;
                    // Only faces whose normal Z is −0.99 or lower, within about 8° of straight
                    // down, count as soffit faces.
                    if (normal == null || normal.Z > -0.99) continue;

                    double uMin = double.PositiveInfinity;
                    double uMax = double.NegativeInfinity;
                    EdgeArrayArray loops = pf.EdgeLoops;
                    if (loops == null || loops.Size == 0) continue;
                    EdgeArray outer = loops.get_Item(0);
                    if (outer == null) continue;
                    foreach (Edge edge in outer)
                    {
                        Curve curve = edge.AsCurve();
                        if (curve == null) continue;
                        // The face's extent along the axis is the minimum and maximum projection u
                        // = x·dirX + y·dirY over the end points of its outer-loop edges, in feet.
                        foreach (XYZ pt in new[] { curve.GetEndPoint(0), curve.GetEndPoint(1) })
                        {
                            double u = pt.X * dirX + pt.Y * dirY;
                            if (u < uMin) uMin = u;
                            if (u > uMax) uMax = u;
                        }
                    }
                    // Faces with no readable edges or with zero length along the axis are dropped.
                    if (double.IsInfinity(uMin) || uMax - uMin < 1e-6) continue;
                    // The level is the Z of the face origin, a point on the face plane, converted
                    // to mm.
                    outFaces.Add((uMin, uMax, pf.Origin.Z * FT2MM));
                }
            }
            catch
            {
                // best-effort
            }
        }

        /// <summary>
        /// Result record of GetWallAboveSummary; all lengths are in mm.
        /// </summary>
        public class WallAboveSummary
        {
            public double ThicknessMm;
            public double LengthMm;
            public double HeightMm;
            /// <summary>
            /// 1 for walls under 250 mm thick, 2 from 250 mm.
            /// </summary>
            public int SuggestedLayers;
        }

        /// <summary>
        /// Result of SummariseColumnAbove. Sizes are in mm, and bar counts are summed from V1–V3
        /// rebar positions when hosted rebar is found.
        /// </summary>
        public class ColumnAboveSummary
        {
            public double WidthMm;
            public double DepthMm;
            public int MainBarDiaMm;
            public int MainBarCount;
            /// <summary>
            /// Count of V2 positions; set only when hosted rebar was counted.
            /// </summary>
            public int MiddleBarCountLong;
            /// <summary>
            /// Count of V3 positions; set under the same rule as MiddleBarCountLong.
            /// </summary>
            public int MiddleBarCountShort;
            public int MiddleBarDiaMm;
            public bool IsCircular;
        }
    }
}
