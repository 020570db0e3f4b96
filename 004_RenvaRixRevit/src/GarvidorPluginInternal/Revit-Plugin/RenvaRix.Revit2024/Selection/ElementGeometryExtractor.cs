/*
 * Turns selected Revit elements into millimetre records (BeamGeometry, ColumnGeometry,
 * SlabGeometry, WallGeometry) and batch records for the reinforcement engines. It reads
 * parameters, bounding boxes and solid geometry, all of which Revit reports in feet.
 * ToBatchElement is the entry point: it drops piles and dispatches by category. For structural
 * foundations it chains pile detection below the cap, bundled-shaft counting, name parsing,
 * arrangement classification and cap-local outline and centroid extraction, or else strip
 * detection. The geometry helpers share one pattern: fetch geometry with chosen Options, descend
 * into GeometryInstance, scan solids for faces or edges, then dedupe points within a millimetre
 * tolerance. Every model access shown is a read, and many helpers swallow exceptions, returning 0,
 * null, false or an empty list and logging through Logger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RenvaRix.Core.Engines;

namespace RenvaRix.Revit.Selection
{
    /// <summary>
    /// Extracts geometry data from selected Revit elements.
    /// Handles different element types: Wall, Column, Framing, Floor, Foundation.
    /// </summary>
    public static class ElementGeometryExtractor
    {
        /// <summary>
        /// One foot is exactly 304.8 mm. Every length, coordinate and parameter value read from the
        /// API is multiplied by this, e.g. a 10 ft bounding-box side becomes 3048 mm. Tolerances
        /// written in mm are divided by it before they are compared with model coordinates.
        /// </summary>
        private const double FtToMm = 304.8; // Revit internal = feet

        // Slender-cap guard: a pile cap is broad and shallow, so a depth beyond
        // this multiple of the smaller plan dimension marks a slender element
        // (typically a pile shaft bundled into the cap family).
        private const double CapDepthAspectLimit = 2.5;

        /// <summary>Extract beam geometry from a Revit element.</summary>
        public static BeamGeometry GetBeamGeometry(Element element)
        {
            // GetMark falls back to the element id when ALL_MODEL_MARK is absent or has no value,
            // so Mark is not null here.
            var bm = new BeamGeometry { Mark = GetMark(element) };

            // Span = location curve length (beams don't have a span parameter)
            if (element.Location is LocationCurve lc)
            {
                // Curve length is the full 3D length, so a sloping beam reports its inclined
                // length. Only this LocationCurve branch sets the span; beams without one keep
                // whatever SpanMm BeamGeometry starts with.
                bm.SpanMm = lc.Curve.Length * FtToMm;

                // Compare the curve length with the bounding box extent projected
                // onto the beam's plan direction. When the curve is shorter than
                // half of that extent, the projected extent is used as the span.
                var bb = element.get_BoundingBox(null);
                // Only straight Line curves get the projection check; arcs and other curves keep
                // the curve length. get_BoundingBox(null) is the model-space box, not a view's.
                if (bb != null && lc.Curve is Line slantLine)
                {
                    var d = slantLine.Direction;
                    // hLen is the plan part of the unit direction. A purely vertical line has hLen
                    // 0 and skips the check, which also avoids dividing by zero below.
                    double hLen = Math.Sqrt(d.X * d.X + d.Y * d.Y);
                    if (hLen > 1e-9)
                    {
                        // ax and ay are the absolute cosines of the plan direction with X and Y,
                        // so each bounding-box side is weighted by how much the beam runs along
                        // it.
                        double ax = Math.Abs(d.X / hLen), ay = Math.Abs(d.Y / hLen);
                        // Project the axis-aligned BB onto the beam's horizontal direction.
                        double plan = (ax * (bb.Max.X - bb.Min.X) + ay * (bb.Max.Y - bb.Min.Y)) * FtToMm;
                        // Worked example: a beam along X (ax 1, ay 0) whose box is 20 ft long
                        // gives plan 6096 mm. A curve of 2 ft (609.6 mm) is below 0.5 × 6096 =
                        // 3048, so SpanMm becomes 6096; a curve of 18 ft (5486 mm) is kept. The
                        // plan > 1 test rejects a degenerate box.
                        if (plan > 1 && bm.SpanMm < 0.5 * plan)
                        {
                            bm.SpanMm = plan; // effective (projected) engineering span
                        }
                    }
                }

                // Detect support types from adjacent elements
                if (element.Document != null)
                {
                    // Curve ends 0 and 1 become the left and right supports respectively. Each end
                    // is probed on its own, so the two ends can report different support types.
                    var loc0 = lc.Curve.GetEndPoint(0);
                    var loc1 = lc.Curve.GetEndPoint(1);
                    bm.LeftSupportType = DetectSupportType(element.Document, loc0, element.Id);
                    bm.RightSupportType = DetectSupportType(element.Document, loc1, element.Id);
                }
            }

            // Width and depth are read from the type (FamilyInstance.Symbol), not from instance
            // parameters. Elements that are not family instances leave WidthMm and DepthMm as
            // BeamGeometry initialises them.
            var symbol = (element as FamilyInstance)?.Symbol;
            if (symbol != null)
            {
                // GetDimByName takes the first listed name that exists as a double parameter, so
                // "b" beats "Width". When none match, the width defaults to 300 mm.
                bm.WidthMm = GetDimByName(symbol, "b", "Width", "Flange Width", "Web Width") ?? 300;
                // Same lookup for depth with a 500 mm default; "d" is tried before "Depth", "h"
                // and "Height".
                bm.DepthMm = GetDimByName(symbol, "d", "Depth", "h", "Height") ?? 500;
            }

            return bm;
        }

        /// <summary>
        /// Detect what type of support exists at a location by checking for
        /// columns, walls or other beams at that point.
        /// </summary>
        private static string DetectSupportType(Document doc, XYZ point, ElementId excludeId)
        {
            // Search within 0.5 ft (~150mm) of the end point
            var bbFilter = new BoundingBoxIntersectsFilter(
                new Outline(
                    new XYZ(point.X - 0.5, point.Y - 0.5, point.Z - 0.5),
                    new XYZ(point.X + 0.5, point.Y + 0.5, point.Z + 0.5)));

            // Any element whose bounding box touches the probe cube counts. The three collectors
            // run in priority order, so a column at an end wins over a wall, and a wall wins over
            // another beam.
            var columns = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralColumns)
                .WhereElementIsNotElementType()
                .WherePasses(bbFilter)
                .ToList();

            // A column touching the end returns "Continuous" at once; walls and framing are then
            // not queried.
            if (columns.Count > 0)
                return "Continuous";

            // Check for walls at this point
            var walls = new FilteredElementCollector(doc)
                .OfClass(typeof(Wall))
                .WherePasses(bbFilter)
                .ToList();

            // OfClass(typeof(Wall)) matches wall instances of any category or structural use; wall
            // types are a different class and do not appear.
            if (walls.Count > 0)
                return "Fixed";

            // Check for framing (beams) at this point — beam over beam = continuous
            var framing = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralFraming)
                .WhereElementIsNotElementType()
                .WherePasses(bbFilter)
                .Where(e => e.Id != excludeId)
                .ToList();

            // The beam always touches its own end point, so excludeId removes it. Any other
            // framing element whose box reaches the probe counts.
            if (framing.Count > 0)
                return "Continuous"; // another beam at this point = continuous support

            // Reached only when no column, wall or other framing touches the probe.
            return "Pinned"; // no member detected = simple support (or free end)
        }

        /// <summary>
        /// Diameter (mm) of a slanted cylinder from its plan bounding extents
        /// (dxMm × dyMm), its axis direction du and its length Lmm. Falls back
        /// to the other axis, then to the smaller extent, when an estimate is
        /// unusable.
        /// </summary>
        internal static double SlantedCylinderDiameterMm(
            double dxMm, double dyMm, XYZ du, double Lmm)
        {
            // A cylinder of diameter D and length L along unit axis du spans L·|ux| + D·√(1−ux²)
            // in X. cosX is the factor that scales D in the X extent, and solving for D gives
            // dFromX; the same holds for Y.
            double cosX = Math.Sqrt(Math.Max(0.0, 1.0 - du.X * du.X));
            double cosY = Math.Sqrt(Math.Max(0.0, 1.0 - du.Y * du.Y));
            // Worked example: L 1000 mm, du (0.6, 0, 0.8), D 400 give dx = 600 + 400·0.8 = 920, so
            // dFromX = (920 − 600)/0.8 = 400. cosY is 1 and dy 400 gives dFromY 400. Since cosX
            // 0.8 < cosY 1, the Y estimate is the one chosen.
            double dFromX = cosX > 0.001
                ? (dxMm - Lmm * Math.Abs(du.X)) / cosX
                : double.NaN;
            // An axis almost parallel to Y (cosY ≤ 0.001) leaves the Y estimate undefined, marked
            // NaN, so the X estimate decides.
            double dFromY = cosY > 0.001
                ? (dyMm - Lmm * Math.Abs(du.Y)) / cosY
                : double.NaN;
            // Pick the axis where cos is larger (more reliable).
            double d = cosX >= cosY ? dFromX : dFromY;
            // If the chosen axis is NaN/zero, fall back to the other.
            if (double.IsNaN(d) || d <= 0.0)
                d = double.IsNaN(dFromY) ? dFromX : dFromY;
            // Second fallback: both estimates are NaN or non-positive, e.g. when an extent is
            // smaller than the projected length L·|u|. The smaller plan extent then stands in.
            if (double.IsNaN(d) || d <= 0.0)
                d = Math.Min(dxMm, dyMm);   // last-ditch: use the smaller extent
            // The result is not bounded above here; GetColumnGeometry compares it with the smaller
            // extent before use.
            return d;
        }

        /// <summary>
        /// Parse a circular-column diameter from the type or family name,
        /// e.g. "Column 300Ø", "RC Column Ø600", "DIA 800".
        /// Returns null if no plausible diameter (100mm ≤ D ≤ 3000mm) is found.
        /// </summary>
        internal static double? TryParseColumnDiaFromName(Element element)
        {
            // Any exception, e.g. while reading the symbol, is swallowed and null is returned.
            try
            {
                // Type name and family name are joined with a space. When both are null the string
                // is a single space, which IsNullOrWhiteSpace treats as empty, so the element's
                // own Name is used instead.
                string name = "";
                if (element is FamilyInstance fi)
                    name = fi.Symbol?.Name + " " + fi.Symbol?.FamilyName;
                if (string.IsNullOrWhiteSpace(name))
                    name = element.Name ?? "";
                // Upper-casing lets the patterns match "dia", "Dia" or "DIA" alike.
                name = name.ToUpperInvariant();
                // Match a 2-4 digit number directly preceding or following Ø/DIA.
                var m = Regex.Match(name, @"(\d{2,4})\s*(?:MM)?\s*(?:DIA|DIAM|Ø|ø)\b");
                // The first pattern wants the number before the marker, e.g. "600 DIA" or "300MM
                // Ø". Only when it fails is a marker followed by a number tried, e.g. "DIA.450" or
                // "Ø 600". Both capture 2 to 4 digits.
                if (!m.Success)
                    m = Regex.Match(name, @"(?:DIA|DIAM|Ø|ø)\.?\s*(\d{2,4})");
                // Worked example: "DIA 50" parses to 50, which is below 100, so the result is
                // null. "Ø4500" captures 4500 and fails the 3000 limit.
                if (m.Success && double.TryParse(m.Groups[1].Value, out double d)
                    && d >= 100 && d <= 3000)
                    return d;
            }
            catch { }
            return null;
        }

        /// <summary>Extract column geometry.</summary>
        public static ColumnGeometry GetColumnGeometry(Element element)
        {
            var col = new ColumnGeometry { Mark = GetMark(element) };
            // Without a family type, every section field keeps its initial value, and only the
            // name-diameter and height steps below run.
            var symbol = (element as FamilyInstance)?.Symbol;
            if (symbol != null)
            {
                // Circular columns expose either a radius or a diameter parameter.
                // When circular, WidthMm carries the diameter.
                var radiusParam = GetDimByName(symbol, "r", "Radius", "Column Radius", "Section Radius");
                // "d" is the last name in the diameter list, so a rectangular family's depth
                // parameter "d" also fills diaParam. The checks below decide whether that value
                // really is a diameter.
                var diaParam    = GetDimByName(symbol,
                    "D", "Diameter", "diam", "Column Diameter", "Section Diameter", "d");

                // Set when a radius or a confirmed diameter parameter decided the section.
                // Otherwise the rectangular lookup and the bounding-box test run.
                bool circularByParams = false;
                if (radiusParam.HasValue)
                {
                    col.IsCircular = true;
                    // Example: Radius 250 mm gives WidthMm 500; DepthMm is left untouched on this
                    // path.
                    col.WidthMm    = radiusParam.Value * 2; // diameter convention
                    circularByParams = true;
                }
                else if (diaParam.HasValue)
                {
                    // A "diam"/"d" parameter alone is ambiguous: only treat it as
                    // circular when a true diameter parameter exists or the family
                    // or type name signals a round column.
                    string famN  = (symbol.Family?.Name ?? string.Empty).ToLowerInvariant();
                    string typeN = (symbol.Name        ?? string.Empty).ToLowerInvariant();
                    // Case-insensitive substring tests on family and type names, e.g. "Round
                    // Column" or "CIRC-450" both give a hint.
                    bool circularHint = famN.Contains("circ")   || famN.Contains("round")   || famN.Contains("circular")
                                     || typeN.Contains("circ")  || typeN.Contains("round")   || typeN.Contains("circular");
                    // isDiaParam repeats the lookup without "diam" and "d", so it is true only
                    // when an explicit diameter parameter exists. Example: a type with only "d" =
                    // 600 and no round hint is treated as rectangular below.
                    bool isDiaParam = GetDimByName(symbol, "D", "Diameter", "Column Diameter", "Section Diameter") != null;
                    // Either condition marks the column circular, with WidthMm holding the
                    // diameter.
                    if (isDiaParam | circularHint)
                    {
                        col.IsCircular = true;
                        col.WidthMm    = diaParam.Value;
                        circularByParams = true;
                    }
                }

                if (!circularByParams)
                {
                    // Rectangular lookup: "b", "Width", "w" and then "d", "Depth", "h", each
                    // defaulting to 300 mm.
                    col.WidthMm = GetDimByName(symbol, "b", "Width", "w") ?? 300;
                    col.DepthMm = GetDimByName(symbol, "d", "Depth", "h") ?? 300;

                    // A column whose family or type name says circ/round is
                    // circular even without circle parameters: derive the
                    // diameter from the bounding box.
                    {
                        // The name is checked again because the earlier test runs only when a
                        // diameter-like parameter exists. Here it covers round families that
                        // expose only rectangular dimensions or none at all.
                        string famN  = (symbol.Family?.Name ?? string.Empty).ToLowerInvariant();
                        string typeN = (symbol.Name        ?? string.Empty).ToLowerInvariant();
                        bool circularNameHint =
                               famN.Contains("circ")  || famN.Contains("round")  || famN.Contains("circular")
                            || typeN.Contains("circ") || typeN.Contains("round") || typeN.Contains("circular");
                        if (circularNameHint)
                        {
                            // Plan extents come from the model bounding box. When the column is
                            // judged circular they overwrite the parameter values set just above.
                            var bb = element.get_BoundingBox(null);
                            if (bb != null)
                            {
                                double dX = (bb.Max.X - bb.Min.X) * FtToMm;
                                double dY = (bb.Max.Y - bb.Min.Y) * FtToMm;

                                // A slanted circular column's footprint is elongated
                                // along the slant, so its diameter is solved from
                                // the axis direction; an upright one must show a
                                // near-square footprint.
                                if (dX > 0 && dY > 0)
                                {
                                    // Column LocationCurve direction (slanted columns only).
                                    XYZ slantVec = null;
                                    // A slant is recognised only when the location is a straight
                                    // line with both a plan component and a vertical component
                                    // above 1e-6 ft. A point location or a plumb line leaves
                                    // slantVec null.
                                    if (element is FamilyInstance fiCol && fiCol.Location is LocationCurve locCol
                                        && locCol.Curve is Line linCol)
                                    {
                                        var d3 = linCol.GetEndPoint(1) - linCol.GetEndPoint(0);
                                        if (Math.Sqrt(d3.X * d3.X + d3.Y * d3.Y) > 1e-6
                                            && Math.Abs(d3.Z)                  > 1e-6)
                                            slantVec = d3;
                                    }
                                    if (slantVec != null)
                                    {
                                        // Lmm is the full 3D axis length, and du3 is the unit axis
                                        // that SlantedCylinderDiameterMm expects.
                                        double Lmm = slantVec.GetLength() * FtToMm;
                                        var du3   = slantVec.Normalize();
                                        double dEst = SlantedCylinderDiameterMm(dX, dY, du3, Lmm);
                                        col.IsCircular = true;
                                        // The estimate is used only when it exceeds 1 mm and is at
                                        // most the smaller plan extent plus 1 mm; otherwise the
                                        // smaller extent itself becomes the diameter.
                                        col.WidthMm    = (dEst > 1 && dEst <= Math.Min(dX, dY) + 1)
                                            ? dEst : Math.Min(dX, dY);
                                        // DepthMm 0 marks a circular section; the diameter lives
                                        // in WidthMm.
                                        col.DepthMm    = 0;
                                    }
                                    else if (Math.Abs(dX - dY) / Math.Max(dX, dY) < 0.05)
                                    {
                                        // Upright round column: accepted only when the two extents
                                        // differ by less than 5% of the larger. Example: 600 × 620
                                        // mm differs by 20/620 ≈ 3.2%, giving diameter 610. A 600
                                        // × 700 mm box (14%) stays rectangular.
                                        col.IsCircular = true;
                                        col.WidthMm    = (dX + dY) * 0.5;
                                        col.DepthMm    = 0;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // A diameter given in the type name wins over parameters and
            // bounding box: the name is designer input.
            var nameDia = TryParseColumnDiaFromName(element);
            // A plausible diameter in the name replaces whatever the parameters or bounding box
            // produced, including a rectangular result.
            if (nameDia.HasValue)
            {
                // Logged only when the name changes the outcome: the column was not circular, or
                // the two diameters differ by more than 1 mm.
                if (!col.IsCircular
                    || System.Math.Abs(col.WidthMm - nameDia.Value) > 1.0)
                {
                    Logger.Info($"Column {col.Mark}: diameter from name = {nameDia.Value:F0}mm "
                        + $"(geometry/param gave {(col.IsCircular ? $"{col.WidthMm:F0}mm" : "rect/unset")}).");
                }
                col.IsCircular = true;
                col.WidthMm    = nameDia.Value;
                col.DepthMm    = 0;
            }

            // Column height: bounding box vertical extent first; base/top offset
            // parameters only when no usable bounding box is present.
            try
            {
                // Vertical extent of the model bounding box; for a slanted column this is the
                // rise, not the axis length.
                var bboxCol = element.get_BoundingBox(null);
                if (bboxCol != null)
                {
                    double heightMmFromBbox = (bboxCol.Max.Z - bboxCol.Min.Z) * FtToMm;
                    // Extents of 100 mm or less are rejected and leave HeightMm unchanged.
                    if (heightMmFromBbox > 100) col.HeightMm = heightMmFromBbox;
                }
            }
            catch { /* defensive — bbox should never throw on a real element */ }

            // Runs whenever HeightMm is still 100 mm or less after the box step, e.g. when the
            // element has no bounding box.
            if (col.HeightMm <= 100)
            {
                double? baseElev = GetDoubleParam(element, BuiltInParameter.SCHEDULE_BASE_LEVEL_OFFSET_PARAM);
                double? topElev  = GetDoubleParam(element, BuiltInParameter.SCHEDULE_TOP_LEVEL_OFFSET_PARAM);
                // The offsets are raw feet; missing values default to 3 ft at the top and 0 at the
                // base. Example: base 0 and top 10 ft give 3048 mm. With neither parameter present
                // the result is (3 − 0) × 304.8 = 914.4 mm.
                col.HeightMm     = ((topElev ?? 3) - (baseElev ?? 0)) * FtToMm;
                // A non-positive result, e.g. a top offset below the base offset, becomes 3000 mm.
                if (col.HeightMm <= 0) col.HeightMm = 3000; // default
            }

            return col;
        }

        /// <summary>Extract slab geometry (floors, and foundations/caps by their bounding box).</summary>
        public static SlabGeometry GetSlabGeometry(Element element)
        {
            var slab = new SlabGeometry { Mark = GetMark(element) };

            // Floors take thickness from the floor type's default-thickness parameter (200 mm when
            // absent) and spans from the plan bounding box. Any other element, such as a
            // foundation, takes everything from the box and the cap-depth resolver.
            if (element is Floor floor)
            {
                slab.ThicknessMm = GetDimParam(floor.FloorType, BuiltInParameter.FLOOR_ATTR_DEFAULT_THICKNESS_PARAM) ?? 200;

                // The box is axis-aligned. A floor rotated in plan reports its enclosing
                // rectangle, and an irregular floor reports its overall extents.
                var bb = element.get_BoundingBox(null);
                if (bb != null)
                {
                    slab.SpanXMm = (bb.Max.X - bb.Min.X) * FtToMm;
                    slab.SpanYMm = (bb.Max.Y - bb.Min.Y) * FtToMm;
                }
            }
            else
            {
                // With no bounding box, all three values keep their SlabGeometry initial values.
                var bb = element.get_BoundingBox(null);
                if (bb != null)
                {
                    slab.SpanXMm = (bb.Max.X - bb.Min.X) * FtToMm;
                    slab.SpanYMm = (bb.Max.Y - bb.Min.Y) * FtToMm;
                    // The raw vertical extent is kept in bboxDepthMm before ResolveCapDepthMm
                    // replaces it, so the two can be compared in the log.
                    slab.ThicknessMm = (bb.Max.Z - bb.Min.Z) * FtToMm;

                    double bboxDepthMm = slab.ThicknessMm;
                    slab.ThicknessMm = ResolveCapDepthMm(element, out string depthSource);
                    // ResolveCapDepthMm returns 0 on failure or a missing box, and the raw box
                    // depth is used instead.
                    if (slab.ThicknessMm <= 0) slab.ThicknessMm = bboxDepthMm;
                    // The log names the depth's source and, when it differs from the box by more
                    // than 1 mm, the box value as well.
                    if (Math.Abs(slab.ThicknessMm - bboxDepthMm) > 1)
                        Logger.Info($"CapDepth {element.Id}: {slab.ThicknessMm:F0}mm from {depthSource}; "
                            + $"bbox Z was {bboxDepthMm:F0}mm.");
                    else
                        Logger.Info($"CapDepth {element.Id}: {slab.ThicknessMm:F0}mm from {depthSource}.");

                    // Compare the bounding box with the concrete plan outline.
                    try
                    {
                        // Diagnostic only: the spans keep their box values. It logs whether the
                        // box is wider than the largest horizontal face found by
                        // FindCapPlanOutlineXY.
                        var outline = FindCapPlanOutlineXY(element);
                        if (outline != null && outline.Count >= 3)
                        {
                            double oMinX = outline.Min(p => p.X);
                            double oMaxX = outline.Max(p => p.X);
                            double oMinY = outline.Min(p => p.Y);
                            double oMaxY = outline.Max(p => p.Y);
                            double outlineXMm = (oMaxX - oMinX) * FtToMm;
                            double outlineYMm = (oMaxY - oMinY) * FtToMm;
                            double excessX = slab.SpanXMm - outlineXMm;
                            double excessY = slab.SpanYMm - outlineYMm;
                            // 50 mm tolerance per axis. Example: box 3000 × 2000 mm and outline
                            // 2400 × 2000 mm give excessX 600 and a warning that also states where
                            // the outline sits inside the box.
                            if (Math.Abs(excessX) > 50 || Math.Abs(excessY) > 50)
                            {
                                Logger.Warn($"PlanExtent {element.Id}: bbox {slab.SpanXMm:F0}x{slab.SpanYMm:F0}mm "
                                    + $"but concrete outline is {outlineXMm:F0}x{outlineYMm:F0}mm "
                                    + $"(bbox larger by {excessX:F0}x{excessY:F0}mm); outline sits at local "
                                    + $"X {(oMinX - bb.Min.X) * FtToMm:F0}..{(oMaxX - bb.Min.X) * FtToMm:F0}, "
                                    + $"Y {(oMinY - bb.Min.Y) * FtToMm:F0}..{(oMaxY - bb.Min.Y) * FtToMm:F0}mm.");
                            }
                            else
                            {
                                Logger.Info($"PlanExtent {element.Id}: bbox matches concrete outline "
                                    + $"({outlineXMm:F0}x{outlineYMm:F0}mm).");
                            }
                        }
                    }
                    catch { }
                }
            }

            return slab;
        }

        /// <summary>
        /// Rotate plan points by -thetaRad about the bounding-box centre,
        /// returning the rotated X and Y coordinates (feet).
        /// </summary>
        private static void RotateToCapLocal(List<XYZ> pts, BoundingBoxXYZ bb, double thetaRad,
                                             out double[] rx, out double[] ry)
        {
            // The arrays are always allocated, of length pts.Count or 0 for null, so callers
            // receive non-null arrays.
            rx = new double[pts?.Count ?? 0];
            ry = new double[pts?.Count ?? 0];
            if (pts == null || pts.Count == 0) return;

            // The rotation centre is the bounding-box centre, or the model origin when bb is null.
            double cx = bb != null ? (bb.Min.X + bb.Max.X) / 2.0 : 0.0;
            double cy = bb != null ? (bb.Min.Y + bb.Max.Y) / 2.0 : 0.0;
            // Rotating by −theta undoes a cap rotation of theta. Example: with theta 30°, a point
            // 1 ft along +X from the centre maps to (0.866, −0.5) ft relative to the centre.
            double cos = Math.Cos(-thetaRad);
            double sin = Math.Sin(-thetaRad);
            for (int i = 0; i < pts.Count; i++)
            {
                double dx = pts[i].X - cx;
                double dy = pts[i].Y - cy;
                // The centre is added back, so results stay in model feet rather than
                // centre-relative values.
                rx[i] = dx * cos - dy * sin + cx;
                ry[i] = dx * sin + dy * cos + cy;
            }
        }

        /// <summary>
        /// Convert rotated coordinates (feet) to a flat [x0,y0,x1,y1,…] array in
        /// mm relative to the given origin, optionally sorted by Y then X.
        /// </summary>
        private static double[] ToLocalMm(double[] rx, double[] ry, double originXft, double originYft, bool sortLocal)
        {
            // Returns null, not an empty array, when there are no points, so the caller's field
            // stays null.
            if (rx == null || rx.Length == 0) return null;

            int count = rx.Length;
            // Sort keys are rounded to whole millimetres, so points whose Y differs by under half
            // a millimetre tie on Y and are ordered by X. Unsorted output keeps the input order,
            // which polygon outlines depend on.
            int[] order = sortLocal
                ? Enumerable.Range(0, count)
                    .OrderBy(i => Math.Round((ry[i] - originYft) * FtToMm, 0))
                    .ThenBy(i => Math.Round((rx[i] - originXft) * FtToMm, 0))
                    .ToArray()
                : Enumerable.Range(0, count).ToArray();

            // Output layout is [x0, y0, x1, y1, …], two entries per point in the chosen order.
            var result = new double[count * 2];
            for (int k = 0; k < order.Length; k++)
            {
                int i = order[k];
                // Example: origin (10, 20) ft and point (12, 21) ft give (609.6, 304.8) mm.
                result[k * 2]     = (rx[i] - originXft) * FtToMm;
                result[k * 2 + 1] = (ry[i] - originYft) * FtToMm;
            }
            return result;
        }

        /// <summary>
        /// Resolve a cap's concrete depth (mm). Order: solid geometry, type name
        /// (W x L x D), aspect clamp for slender elements, then bounding box.
        /// </summary>
        public static double ResolveCapDepthMm(Element element, out string source)
        {
            // "none" survives only when the element or its box is missing; every other return path
            // sets its own source.
            source = "none";
            try
            {
                if (element == null) return 0;
                var bb = element.get_BoundingBox(null);
                if (bb == null) return 0;

                // All three values come from the same axis-aligned model box.
                double bboxDepthMm = (bb.Max.Z - bb.Min.Z) * FtToMm;
                double planXMm = (bb.Max.X - bb.Min.X) * FtToMm;
                double planYMm = (bb.Max.Y - bb.Min.Y) * FtToMm;

                // A geometry depth is trusted only when the box is more than 200 mm deeper, i.e.
                // the box holds something below the concrete. Example: box 2500 mm and solid depth
                // 900 mm satisfy 2500 > 1100, so 900 is returned. A solid depth of 2400 mm fails
                // the test, and the name is tried next.
                double geomDepthMm = TryResolveCapDepthFromGeometry(element, out string how);
                if (geomDepthMm > 0 && bboxDepthMm > geomDepthMm + 200)
                {
                    source = "GEOMETRY (" + how + ")";
                    return ClampCapDepth(geomDepthMm);
                }

                // The type-name depth follows the same 200 mm rule, e.g. "1800x1800x900" with a
                // 2400 mm box returns 900.
                double nameDepthMm = TryParseCapDepthFromName(element);
                if (nameDepthMm > 0 && bboxDepthMm > nameDepthMm + 200)
                {
                    source = "TYPE NAME";
                    return ClampCapDepth(nameDepthMm);
                }

                // Example: plan 800 × 1000 mm with a 3000 mm box gives 3000 > 2.5 × 800 = 2000, so
                // the depth becomes the clamped smaller plan size, 800 mm, flagged unverified.
                double minPlanMm = Math.Min(planXMm, planYMm);
                if (minPlanMm > 1 && bboxDepthMm > CapDepthAspectLimit * minPlanMm)
                {
                    source = "ASPECT CLAMP (unverified)";
                    return ClampCapDepth(minPlanMm);
                }

                // Falls back to the raw box depth, which is not passed through ClampCapDepth.
                source = "BBOX";
                return bboxDepthMm;
            }
            catch
            {
                // Any exception yields 0 and "failed"; GetSlabGeometry then keeps the box depth.
                source = "failed";
                return 0;
            }
        }

        /// <summary>
        /// True when the foundation's plan outline is rotated away from the
        /// model axes (by more than 0.5°) and its bounding box does not simply
        /// match the outline. angleDeg is the deviation from the nearest axis.
        /// </summary>
        public static bool IsFoundationRotatedInPlan(Element element, out double angleDeg)
        {
            // angleDeg stays 0 on every false return that happens before the residual is computed.
            angleDeg = 0;
            try
            {
                // The longest outline edge defines the cap's principal direction.
                var outline = FindCapPlanOutlineXY(element);
                if (outline == null || outline.Count < 3) return false;

                double longest = 0;
                double longestAngleDeg = 0;
                for (int i = 0; i < outline.Count; i++)
                {
                    var a = outline[i];
                    var b = outline[(i + 1) % outline.Count];
                    double dx = b.X - a.X;
                    double dy = b.Y - a.Y;
                    double len = Math.Sqrt(dx * dx + dy * dy);
                    if (len > longest)
                    {
                        longest = len;
                        // Atan2 gives degrees in (−180, 180]; only the remainder against 90°
                        // matters below.
                        longestAngleDeg = Math.Atan2(dy, dx) * 180.0 / Math.PI;
                    }
                }

                // Worked example: an edge at 120° gives 120 % 90 = 30 and min(30, 60) = 30° off
                // axis. An edge at −88° gives 88 and min(88, 2) = 2°.
                double residual = Math.Abs(longestAngleDeg) % 90.0;
                double offAxis = Math.Min(residual, 90.0 - residual);
                angleDeg = offAxis;
                // Half a degree or less counts as aligned with the model axes.
                if (offAxis <= 0.5) return false;

                var bb = element.get_BoundingBox(null);
                if (bb != null)
                {
                    // Projects the outline onto the longest-edge frame (u along the edge, v across
                    // it) to get the outline's own extents.
                    double rad = longestAngleDeg * Math.PI / 180.0;
                    double cos = Math.Cos(rad);
                    double sin = Math.Sin(rad);
                    double uMin = double.MaxValue, uMax = double.MinValue;
                    double vMin = double.MaxValue, vMax = double.MinValue;
                    foreach (var p in outline)
                    {
                        double u = p.X * cos + p.Y * sin;
                        double v = -p.X * sin + p.Y * cos;
                        if (u < uMin) uMin = u;
                        if (u > uMax) uMax = u;
                        if (v < vMin) vMin = v;
                        if (v > vMax) vMax = v;
                    }
                    double extU = uMax - uMin;
                    double extV = vMax - vMin;
                    double bbX = bb.Max.X - bb.Min.X;
                    double bbY = bb.Max.Y - bb.Min.Y;
                    // The tolerance is 1% of the larger box side. The box may match the outline's
                    // extents in either orientation.
                    double tol = 0.01 * Math.Max(bbX, bbY);
                    // The bounding box already equals the outline's own extents:
                    // the outline is not rotated relative to the box.
                    if ((Math.Abs(bbX - extU) < tol && Math.Abs(bbY - extV) < tol)
                        || (Math.Abs(bbX - extV) < tol && Math.Abs(bbY - extU) < tol))
                        return false;
                }
                // Reached when the outline is more than 0.5° off axis and the box does not match
                // it, or when the element has no bounding box.
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Bounds a depth to 200–3000 mm: 150 becomes 200, 3200 becomes 3000, 900 stays.
        /// </summary>
        private static double ClampCapDepth(double mm)
        {
            if (mm < 200) return 200;
            if (mm > 3000) return 3000;
            return mm;
        }

        /// <summary>
        /// Depth (mm) of the largest solid of the element, when that solid stops
        /// at least 100mm above the bottom of the bounding box. Returns 0 otherwise.
        /// </summary>
        internal static double TryResolveCapDepthFromGeometry(Element element, out string how)
        {
            // how describes the outcome for the log; it stays "no solid" also when the box is
            // missing or flat.
            how = "no solid";
            try
            {
                var bb = element?.get_BoundingBox(null);
                if (bb == null) return 0;
                double topZ = bb.Max.Z;
                double botZ = bb.Min.Z;
                // A box with no height (under 1e-6 ft) cannot yield a depth.
                if (topZ - botZ < 1e-6) return 0;

                // Medium detail without hidden objects; the outline and centroid helpers read at
                // Coarse, so the geometry seen can differ.
                var opt = new Options
                {
                    ComputeReferences = false,
                    IncludeNonVisibleObjects = false,
                    DetailLevel = ViewDetailLevel.Medium
                };
                var geom = element.get_Geometry(opt);
                if (geom == null) return 0;

                // Only the single largest-volume solid is used, searched among top-level solids
                // and one level of instance geometry.
                Solid largest = null;
                double largestVolume = 0;
                foreach (var obj in geom)
                {
                    if (obj is Solid s && s.Volume > largestVolume)
                    {
                        largest = s;
                        largestVolume = s.Volume;
                    }
                    else if (obj is GeometryInstance gi)
                    {
                        // GetInstanceGeometry returns the symbol geometry placed in model
                        // coordinates, so its Z values compare directly with the element's
                        // bounding box.
                        foreach (var inner in gi.GetInstanceGeometry())
                        {
                            if (inner is Solid si && si.Volume > largestVolume)
                            {
                                largest = si;
                                largestVolume = si.Volume;
                            }
                        }
                    }
                }
                if (largest == null || largest.Volume < 1e-6) return 0;

                // The Z range is taken from edge end points only; faces are not sampled.
                double solidMinZ = double.MaxValue;
                double solidMaxZ = double.MinValue;
                foreach (Edge edge in largest.Edges)
                {
                    var curve = edge.AsCurve();
                    if (curve == null) continue;
                    var p0 = curve.GetEndPoint(0);
                    var p1 = curve.GetEndPoint(1);
                    solidMinZ = Math.Min(solidMinZ, Math.Min(p0.Z, p1.Z));
                    solidMaxZ = Math.Max(solidMaxZ, Math.Max(p0.Z, p1.Z));
                }
                // Still MaxValue means no edge produced a curve.
                if (solidMinZ == double.MaxValue)
                {
                    how = "no edges";
                    return 0;
                }

                // Worked example: box bottom at 0 ft and solid bottom at 1.5 ft give a 457 mm gap,
                // so the box reaches below the concrete. A gap under 100 mm means the box already
                // describes the concrete, and 0 is returned.
                double gapBelowMm = (solidMinZ - botZ) * FtToMm;
                if (gapBelowMm < 100)
                {
                    how = $"bbox clean (solid reaches within {gapBelowMm:F0}mm of bbox bottom)";
                    return 0;
                }

                // Depth runs from the box top, not the solid's own top, down to the solid's lowest
                // edge point. Example: box top 3 ft and solid bottom 1.5 ft give 457.2 mm.
                double depthMm = (topZ - solidMinZ) * FtToMm;
                // A depth under 50 mm is treated as degenerate.
                if (depthMm < 50)
                {
                    how = "degenerate solid depth";
                    return 0;
                }

                how = $"solid extent, {gapBelowMm:F0}mm of empty bbox below the concrete, "
                    + $"depth {depthMm:F0}mm";
                return depthMm;
            }
            catch
            {
                how = "geometry read failed";
                return 0;
            }
        }

        /// <summary>
        /// True (with a reason) when a pad depth is implausibly large for the
        /// element's plan size.
        /// </summary>
        public static bool CheckCapDepthSanity(Element element, double padDepthMm, out string reason)
        {
            reason = null;
            try
            {
                var bb = element?.get_BoundingBox(null);
                // A missing box or a non-positive depth is not reported.
                if (bb == null || padDepthMm <= 0) return false;

                double planXMm = (bb.Max.X - bb.Min.X) * FtToMm;
                double planYMm = (bb.Max.Y - bb.Min.Y) * FtToMm;
                double minPlanMm = Math.Min(planXMm, planYMm);
                // Plan extents below 1 mm make the ratio meaningless, so false is returned.
                if (minPlanMm < 1) return false;

                // Example: plan 600 × 900 mm with depth 1600 mm exceeds 2.5 × 600 = 1500 and is
                // flagged with a reason; 1400 mm passes.
                if (padDepthMm > CapDepthAspectLimit * minPlanMm)
                {
                    reason = $"pad depth {padDepthMm:F0}mm vs plan {planXMm:F0}×{planYMm:F0}mm "
                        + "— family may bundle a pile/shaft below the cap";
                    return true;
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Count pile shafts modelled inside the cap family itself, from vertical
        /// cylindrical faces and horizontal arc edges. Several detail levels are
        /// probed; the first probe that finds 1–12 shafts wins.
        /// </summary>
        public static int CountBundledPileShafts(Element pileCap, out string how)
        {
            // how reports the winning probe, or why none won, for the logs.
            how = "no geometry";
            if (pileCap == null) return 0;

            // Probes go from the richest read (Fine with hidden objects) to Coarse. The loop stops
            // at the first plausible count, so later probes run only after a result of 0 or more
            // than 12 shafts.
            var probes = new[]
            {
                new { Lvl = ViewDetailLevel.Fine,   NonVis = true  },
                new { Lvl = ViewDetailLevel.Fine,   NonVis = false },
                new { Lvl = ViewDetailLevel.Medium, NonVis = true  },
                new { Lvl = ViewDetailLevel.Coarse, NonVis = false },
            };

            foreach (var probe in probes)
            {
                try
                {
                    var opt = new Options
                    {
                        ComputeReferences = false,
                        IncludeNonVisibleObjects = probe.NonVis,
                        DetailLevel = probe.Lvl
                    };
                    // A probe that returns no geometry is skipped; it is not counted as a failure.
                    var geom = pileCap.get_Geometry(opt);
                    if (geom == null) continue;

                    // A missing bounding box ends the whole search with 0, not just this probe.
                    var bb = pileCap.get_BoundingBox(null);
                    if (bb == null) return 0;
                    // The test level sits 1.5 ft below the cap top and is handed to the cylinder
                    // scanner.
                    double zPileTest = bb.Max.Z - 1.5;

                    // One list collects candidate centres from both scanners; the counters only
                    // feed the log line.
                    var found = new List<XYZ>();
                    int solids = 0, faces = 0, cylFaces = 0, vertCyl = 0;
                    int arcEdges = 0, horizArcs = 0;

                    // The walk covers top-level instances, one nested instance level, top-level
                    // solids and nested geometry elements.
                    foreach (var topGeom in geom)
                    {
                        if (topGeom is GeometryInstance gi)
                        {
                            var inst = gi.GetInstanceGeometry();
                            if (inst != null)
                            {
                                // Vertical cylindrical faces and horizontal circular arcs are both
                                // scanned on the same geometry, so one shaft usually adds several
                                // candidates.
                                ScanGeometryForCylinders(inst, zPileTest, found, ref solids, ref faces, ref cylFaces, ref vertCyl);
                                ScanGeometryForHorizontalArcs(inst, found, ref arcEdges, ref horizArcs);
                                foreach (var child in inst)
                                {
                                    if (child is GeometryInstance gi2)
                                    {
                                        var inst2 = gi2.GetInstanceGeometry();
                                        if (inst2 != null)
                                        {
                                            ScanGeometryForCylinders(inst2, zPileTest, found, ref solids, ref faces, ref cylFaces, ref vertCyl);
                                            ScanGeometryForHorizontalArcs(inst2, found, ref arcEdges, ref horizArcs);
                                        }
                                    }
                                }
                            }
                        }
                        else if (topGeom is Solid sTop)
                        {
                            ScanSolidForCylinders(sTop, zPileTest, found, ref solids, ref faces, ref cylFaces, ref vertCyl);
                            ScanSolidForHorizontalArcs(sTop, found, ref arcEdges, ref horizArcs);
                        }
                        else if (topGeom is GeometryElement geTop)
                        {
                            ScanGeometryForCylinders(geTop, zPileTest, found, ref solids, ref faces, ref cylFaces, ref vertCyl);
                            ScanGeometryForHorizontalArcs(geTop, found, ref arcEdges, ref horizArcs);
                        }
                    }

                    // Dedupe within 100mm: each shaft exposes several primitives.
                    const double dedupTolFt = 100.0 / FtToMm;
                    // Dedupe compares X and Y separately against each kept point, a 100 mm square
                    // window. The first point of a cluster is kept and its Z is dropped.
                    var unique = new List<XYZ>();
                    foreach (var c in found)
                    {
                        bool dup = false;
                        foreach (var u in unique)
                        {
                            if (Math.Abs(u.X - c.X) < dedupTolFt && Math.Abs(u.Y - c.Y) < dedupTolFt) { dup = true; break; }
                        }
                        if (!dup) unique.Add(new XYZ(c.X, c.Y, 0));
                    }

                    Logger.Info($"CountBundledPileShafts {pileCap.Id}: probe {probe.Lvl}/nonVis={probe.NonVis} → "
                        + $"solids={solids} faces={faces} cylFaces={cylFaces} vertCyl={vertCyl} "
                        + $"arcs={arcEdges} horizArcs={horizArcs} → {unique.Count} unique shaft(s).");

                    // Counts outside 1–12 are treated as no evidence, and the next probe runs.
                    if (unique.Count >= 1 && unique.Count <= 12)
                    {
                        how = $"{probe.Lvl}/nonVis={probe.NonVis}, cyl={vertCyl} horizArcs={horizArcs}";
                        return unique.Count;
                    }
                }
                catch (Exception ex)
                {
                    // An exception aborts only this probe; the loop moves on to the next.
                    Logger.Warn($"CountBundledPileShafts {pileCap.Id}: probe {probe.Lvl}/nonVis={probe.NonVis} "
                        + "threw: " + ex.Message);
                }
            }

            // Reached after all four probes found nothing usable.
            how = "no circular evidence in any probe";
            return 0;
        }

        /// <summary>
        /// Parse a cap depth from a "W x L x D" pattern in the type (or family)
        /// name. Returns 0 when none is found.
        /// </summary>
        internal static double TryParseCapDepthFromName(Element element)
        {
            try
            {
                string typeName = string.Empty;
                string famName = string.Empty;
                if (element is FamilyInstance fi)
                {
                    typeName = fi.Symbol?.Name ?? string.Empty;
                    famName = fi.Symbol?.FamilyName ?? string.Empty;
                }
                // The family name is searched only when the type name is empty; the two are not
                // combined.
                string haystack = !string.IsNullOrEmpty(typeName) ? typeName : famName;
                if (string.IsNullOrEmpty(haystack)) return 0;

                // × and capital X are normalised to x first. Example: "PC 2400X1800X900" becomes
                // "PC 2400x1800x900", and group 3 gives 900. Only the first match counts, and
                // there is no range check here; ResolveCapDepthMm clamps the value.
                var m = Regex.Match(haystack.Replace('×', 'x').Replace('X', 'x'),
                    @"(\d+)\s*x\s*(\d+)\s*x\s*(\d+)");
                // Integer style with invariant culture, so only digit runs parse, whatever the
                // user's locale.
                if (m.Success && double.TryParse(m.Groups[3].Value,
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out double depth))
                    return depth;
                return 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// True (with a reason) when the element's largest solid lacks a flat
        /// bottom at the bounding-box floor or a flat top at its ceiling.
        /// </summary>
        public static bool HasNonRectangularProfile(Element element, out string reason)
        {
            // reason stays null on every false return.
            reason = null;
            try
            {
                var bb = element?.get_BoundingBox(null);
                if (bb == null) return false;
                double minZ = bb.Min.Z;
                double maxZ = bb.Max.Z;
                // A flat box (under 1e-6 ft tall) gives false.
                if (maxZ - minZ < 1e-6) return false;

                var opt = new Options
                {
                    ComputeReferences = false,
                    IncludeNonVisibleObjects = false,
                    DetailLevel = ViewDetailLevel.Medium
                };
                var geom = element.get_Geometry(opt);
                if (geom == null) return false;

                // The same largest-solid search as TryResolveCapDepthFromGeometry: top-level
                // solids and one instance level.
                Solid largest = null;
                double largestVolume = 0;
                foreach (var obj in geom)
                {
                    if (obj is Solid s && s.Volume > largestVolume)
                    {
                        largest = s;
                        largestVolume = s.Volume;
                    }
                    else if (obj is GeometryInstance gi)
                    {
                        foreach (var inner in gi.GetInstanceGeometry())
                        {
                            if (inner is Solid si && si.Volume > largestVolume)
                            {
                                largest = si;
                                largestVolume = si.Volume;
                            }
                        }
                    }
                }
                if (largest == null || largest.Volume < 1e-6) return false;

                // 10 mm expressed in feet, about 0.0328 ft.
                const double faceTolFt = 10.0 / FtToMm;
                bool hasFlatBottom = false;
                bool hasFlatTop = false;
                // A flat bottom is a planar face pointing straight down (normal Z below −0.999)
                // whose plane lies within 10 mm of the box bottom. A flat top is the upward
                // counterpart at the box top. Non-planar faces are ignored.
                foreach (Face face in largest.Faces)
                {
                    if (!(face is PlanarFace pf)) continue;
                    var n = pf.FaceNormal;
                    if (n.Z < -0.999 && Math.Abs(pf.Origin.Z - minZ) < faceTolFt)
                        hasFlatBottom = true;
                    else if (n.Z > 0.999 && Math.Abs(pf.Origin.Z - maxZ) < faceTolFt)
                        hasFlatTop = true;
                }

                // The bottom is checked first, so a shape lacking both reports the bottom.
                // Example: a cap with a sloped soffit has no face at the box bottom and returns
                // true with this reason.
                if (!hasFlatBottom)
                {
                    reason = "sloped / stepped BOTTOM";
                    return true;
                }
                if (!hasFlatTop)
                {
                    reason = "sloped / stepped TOP";
                    return true;
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Extract soffit regions for a continuous strip footing: downward-facing
        /// planar faces projected onto the strip axis, merged when consecutive
        /// regions share the same bottom level.
        /// </summary>
        public static System.Collections.Generic.List<WallBaseStep> GetStripSoffitProfile(Element strip)
        {
            // Always returns a list, empty on null input, missing geometry or an exception.
            var profile = new System.Collections.Generic.List<WallBaseStep>();
            if (strip == null) return profile;
            try
            {
                var bb = strip.get_BoundingBox(null);
                if (bb == null) return profile;

                // Strip axis: LocationCurve direction when available, else the
                // bounding box long axis.
                double dirX, dirY;
                // A straight location line of non-zero length gives the axis; curved or missing
                // locations use the box instead.
                if (strip.Location is LocationCurve lc && lc.Curve is Line ln
                    && (ln.GetEndPoint(1) - ln.GetEndPoint(0)).GetLength() > 1e-6)
                {
                    var d = ln.GetEndPoint(1) - ln.GetEndPoint(0);
                    double L = Math.Sqrt(d.X * d.X + d.Y * d.Y);
                    // A vertical location line has no plan length, so the axis falls back to +X.
                    if (L < 1e-6) { dirX = 1; dirY = 0; }
                    else { dirX = d.X / L; dirY = d.Y / L; }
                }
                else
                {
                    // A tie between the X and Y extents picks X.
                    bool xLong = (bb.Max.X - bb.Min.X) >= (bb.Max.Y - bb.Min.Y);
                    dirX = xLong ? 1.0 : 0.0;
                    dirY = xLong ? 0.0 : 1.0;
                }
                // Canonicalise the axis sign so strips drawn in opposite
                // directions give the same profile: the dominant component
                // is made non-negative.
                if (Math.Abs(dirX) >= Math.Abs(dirY))
                {
                    // Example: an axis of (−0.8, 0.6) has a negative dominant X, so it becomes
                    // (0.8, −0.6). A strip drawn from the other end starts as (0.8, −0.6) already.
                    if (dirX < 0) { dirX = -dirX; dirY = -dirY; }
                }
                else
                {
                    if (dirY < 0) { dirX = -dirX; dirY = -dirY; }
                }

                // Coarse detail without hidden objects.
                var opt = new Autodesk.Revit.DB.Options
                {
                    ComputeReferences = false,
                    IncludeNonVisibleObjects = false,
                    DetailLevel = ViewDetailLevel.Coarse
                };
                var geom = strip.get_Geometry(opt);
                if (geom == null) return profile;

                // Collect downward-facing planar faces with their U range (ft)
                // and base level in mm.
                var doubleFaces = new System.Collections.Generic.List<(double UMin, double UMax, double BaseV)>();
                // FtToMm is passed in, so faces come back with U in feet and the level in mm.
                ScanDownwardFaces(geom, dirX, dirY, FtToMm, doubleFaces);

                // No downward planar face means no soffit profile.
                if (doubleFaces.Count == 0) return profile;

                // Subtract the U origin in ft first, then convert.
                double originFtU = doubleFaces.Min(f => f.UMin);
                // U is shifted so the leftmost soffit starts at 0 mm; levels keep their model Z in
                // mm.
                var localFaces = doubleFaces
                    .Select(f => (
                        UMin: (f.UMin - originFtU) * FtToMm,
                        UMax: (f.UMax - originFtU) * FtToMm,
                        BaseV: f.BaseV))
                    .ToList();

                // Sort by UMin so the profile reads left→right.
                var ordered = localFaces.OrderBy(f => f.UMin).ToList();
                // A face joins the previous step rather than starting a new one when its level is
                // within 2 mm and it starts no more than 2 mm past that step's end. Example:
                // 0–3000 at −1000 followed by 2999–5000 at −1000.5 adds no new step. A later
                // 5000–7000 face at −1500 starts one.
                foreach (var f in ordered)
                {
                    if (profile.Count > 0)
                    {
                        var prev = profile[profile.Count - 1];
                        // Same level and touching/overlapping → extend the prior
                        // step (within 2mm tolerance).
                        if (Math.Abs(prev.BaseVMm - f.BaseV) < 2.0
                            && f.UMin <= prev.UEndMm + 2.0)
                        {
                            if (f.UMax > prev.UEndMm) prev.UEndMm = f.UMax;
                            continue;
                        }
                    }
                    profile.Add(new WallBaseStep
                    {
                        UStartMm = f.UMin,
                        UEndMm   = f.UMax,
                        BaseVMm  = f.BaseV
                    });
                }

                // Logs the step count and the lowest and highest soffit levels.
                Logger.Info($"GetStripSoffitProfile: strip {strip.Id} found "
                    + $"{profile.Count} soffit region(s)"
                    + (profile.Count > 0
                        ? $"; minZ={profile.Min(p => p.BaseVMm):F0} maxZ={profile.Max(p => p.BaseVMm):F0}"
                        : ""));
                return profile;
            }
            catch (Exception ex)
            {
                Logger.Warn($"GetStripSoffitProfile: strip {strip?.Id} exception: {ex.Message}");
                return profile;
            }
        }

        /// <summary>
        /// Recursive scanner: walks the GeometryElement tree, descends through
        /// GeometryInstance (family instances), and calls
        /// ScanSolidForDownwardFaces on each Solid. Appends
        /// (uMin, uMax, baseV_mm) triples to outFaces.
        /// </summary>
        private static void ScanDownwardFaces(
            GeometryElement g, double dirX, double dirY, double FT2MM,
            System.Collections.Generic.List<(double UMin, double UMax, double BaseV)> outFaces)
        {
            // A null element ends the branch.
            if (g == null) return;
            foreach (var geo in g)
            {
                // Instances are descended recursively, so any nesting depth is covered, unlike the
                // two-level walks used for caps.
                if (geo is GeometryInstance gi)
                {
                    var inst = gi.GetInstanceGeometry();
                    if (inst != null) ScanDownwardFaces(inst, dirX, dirY, FT2MM, outFaces);
                }
                else if (geo is Solid solid)
                {
                    ScanSolidForDownwardFaces(solid, dirX, dirY, FT2MM, outFaces);
                }
                else if (geo is GeometryElement nested)
                {
                    ScanDownwardFaces(nested, dirX, dirY, FT2MM, outFaces);
                }
            }
        }

        private static void ScanSolidForDownwardFaces(
            Solid s, double dirX, double dirY, double FT2MM,
            System.Collections.Generic.List<(double UMin, double UMax, double BaseV)> outFaces)
        {
            // Solids with volume under 1e-9 are skipped.
            if (s == null || s.Volume < 1e-9) return;
            try
            {
                foreach (Face face in s.Faces)
                {
                    if (!(face is PlanarFace pf)) continue;
                    // Only faces whose normal Z is at most −0.99 pass, i.e. within about 8° of
                    // straight down.
                    var normal = pf.FaceNormal;
                    // Downward-facing only.
                    if (normal == null || normal.Z > -0.99) continue;

                    // U range: project each outer-loop edge endpoint onto the strip axis.
                    double uMin = double.PositiveInfinity;
                    double uMax = double.NegativeInfinity;
                    var loops = face.EdgeLoops;
                    // Only loop 0 of the face is projected; other loops do not change the U range.
                    if (loops == null || loops.Size == 0) continue;
                    var outer = loops[0];
                    if (outer == null) continue;
                    foreach (Autodesk.Revit.DB.Edge e in outer)
                    {
                        var curve = e.AsCurve();
                        if (curve == null) continue;
                        foreach (var pt in new[] { curve.GetEndPoint(0), curve.GetEndPoint(1) })
                        {
                            // U is the dot product of the plan point with the unit axis, in feet.
                            var proj = pt.X * dirX + pt.Y * dirY;
                            if (proj < uMin) uMin = proj;
                            if (proj > uMax) uMax = proj;
                        }
                    }
                    // A face with no length along the axis (range under 1e-6 ft) adds no region.
                    if (double.IsInfinity(uMin) || (uMax - uMin) < 1e-6) continue;
                    // The level is the plane origin's Z in mm; on a level face every point shares
                    // it.
                    outFaces.Add((uMin, uMax, pf.Origin.Z * FT2MM));
                }
            }
            catch { /* malformed solid — skip this one */ }
        }

        /// <summary>Extract wall geometry.</summary>
        public static WallGeometry GetWallGeometry(Element element)
        {
            // Non-Wall elements return with only Mark set; the other fields keep their initial
            // values.
            var wall = new WallGeometry { Mark = GetMark(element) };

            if (element is Wall wl)
            {
                // Wall.Width is the wall's thickness in feet.
                wall.ThicknessMm = wl.Width * FtToMm;

                // Height: bounding box extent first, then the unconnected-height
                // parameter, then a 3000mm default.
                double bboxHeightMm = 0;
                try
                {
                    // The cast calls the base get_BoundingBox with a null view, i.e. the model
                    // box.
                    var bboxH = ((Element)wl).get_BoundingBox(null);
                    if (bboxH != null)
                        bboxHeightMm = (bboxH.Max.Z - bboxH.Min.Z) * FtToMm;
                }
                catch { /* defensive */ }

                double paramHeightMm = GetDimParam(wl, BuiltInParameter.WALL_USER_HEIGHT_PARAM) ?? 0;
                // Priority: box height above 100 mm, then a positive unconnected-height parameter,
                // then 3000 mm. Example: a box 10 ft tall gives 3048 mm whatever the parameter
                // says.
                wall.HeightMm = bboxHeightMm > 100 ? bboxHeightMm
                              : paramHeightMm > 0 ? paramHeightMm
                              : 3000;

                // Length from location curve
                if (element.Location is LocationCurve lc)
                {
                    // Length is the location curve's length, so an arc wall reports its arc
                    // length.
                    wall.LengthMm = lc.Curve.Length * FtToMm;
                }
            }

            return wall;
        }

        /// <summary>
        /// Is this wall's type a compound concrete cavity wall — a concrete
        /// structural layer inside a CompoundStructure alongside non-concrete
        /// layers? Re-uses DetectCompoundConcreteLayer so the gate and the
        /// routing can never disagree.
        /// </summary>
        public static bool IsCompoundConcreteCavityWall(Autodesk.Revit.DB.Wall wall)
        {
            if (wall == null) return false;
            // A scratch BatchElement receives the detection result and is then discarded; only
            // IsCompoundConcreteWall is read back.
            var tmp = new RenvaRix.Core.Engines.BatchElement();
            // The detection logs as a side effect; any exception reaching here gives false.
            try { DetectCompoundConcreteLayer(wall, tmp); }
            catch { return false; }
            return tmp.IsCompoundConcreteWall;
        }

        /// <summary>
        /// Detect a compound concrete wall — a wall type whose CompoundStructure
        /// has a concrete layer plus one or more non-concrete layers — and fill:
        ///   IsCompoundConcreteWall     = true
        ///   StructuralLayerThicknessMm = concrete layer width
        ///   StructuralLayerOffsetMm    = offset of the concrete layer's centre
        ///                                from the wall type's centre.
        /// When material classes are inconclusive, a type name containing
        /// "cavity" plus "concrete"/"rc"/"inner leaf" selects the thickest
        /// structural (else thickest) layer. Read-only; no Revit writes.
        /// </summary>
        private static void DetectCompoundConcreteLayer(Autodesk.Revit.DB.Wall wall,
                                                        RenvaRix.Core.Engines.BatchElement be)
        {
            try
            {
                // Each skip path logs its reason and leaves be unchanged.
                var wt = wall.WallType;
                if (wt == null) {
                    Logger.Info($"DetectCompoundConcreteLayer: wall {wall.Id} has no WallType — skip");
                    return;
                }
                string wtName = wt.Name ?? string.Empty;
                CompoundStructure cs;
                // GetCompoundStructure is wrapped separately, so its failure logs as a skip rather
                // than as a warning.
                try { cs = wt.GetCompoundStructure(); }
                catch (Exception eGcs) {
                    Logger.Info($"DetectCompoundConcreteLayer: wall {wall.Id} ('{wtName}') GetCompoundStructure threw {eGcs.GetType().Name} — skip");
                    return;
                }
                if (cs == null) {
                    Logger.Info($"DetectCompoundConcreteLayer: wall {wall.Id} ('{wtName}') has no CompoundStructure (single-material wall) — skip");
                    return;
                }
                var layers = cs.GetLayers();
                // Fewer than two layers cannot mix concrete with another material.
                if (layers == null || layers.Count < 2) {
                    Logger.Info($"DetectCompoundConcreteLayer: wall {wall.Id} ('{wtName}') has {(layers?.Count ?? 0)} layer(s) (need ≥ 2) — skip");
                    return;
                }

                // Widths stay in feet until they are written to be.
                int concreteStructIdx = -1;
                double concreteStructWidth = 0;
                bool hasNonConcreteLayer = false;
                var layerLog = new System.Text.StringBuilder();
                for (int li = 0; li < layers.Count; li++)
                {
                    var layer = layers[li];
                    // A layer without a material yields null and is classed as non-concrete; with
                    // a positive width it counts as a non-concrete layer.
                    var mat = wall.Document.GetElement(layer.MaterialId) as Material;
                    bool isConcrete = IsConcreteMaterial(mat);
                    string matName = mat?.Name ?? "<null>";
                    string matClass = mat?.MaterialClass ?? "<null>";
                    layerLog.Append(
                        $"\n    L{li}: width={layer.Width * FtToMm:F0}mm function={layer.Function} "
                        + $"material='{matName}' class='{matClass}' isConcrete={isConcrete}");

                    // Only the first concrete layer in list order is chosen. Later concrete layers
                    // are neither chosen nor counted as non-concrete.
                    if (isConcrete && concreteStructIdx < 0)
                    {
                        concreteStructIdx = li;
                        concreteStructWidth = layer.Width;
                    }
                    else if (!isConcrete && layer.Width > 0)
                    {
                        // Zero-width non-concrete layers, e.g. membranes, do not count.
                        hasNonConcreteLayer = true;
                    }
                }

                // Runs when no concrete layer was found, or when every other layer was concrete or
                // had zero width.
                if (concreteStructIdx < 0 || !hasNonConcreteLayer)
                {
                    // Name-keyword fallback for custom cavity wall types whose
                    // materials carry no concrete class.
                    string wtLower = wtName.ToLowerInvariant();
                    // Example: "Cavity Wall - Concrete Inner Leaf" matches; "Cavity Wall - Brick"
                    // does not.
                    bool typeNameSuggestsCavityConcrete =
                        wtLower.Contains("cavity")
                        && (wtLower.Contains("concrete") || wtLower.Contains("rc") || wtLower.Contains("inner leaf"));

                    if (typeNameSuggestsCavityConcrete)
                    {
                        int structIdx = -1;
                        double structWidth = 0;
                        // Picks the widest layer marked Structure; ties keep the first.
                        for (int li = 0; li < layers.Count; li++)
                        {
                            if (layers[li].Function == Autodesk.Revit.DB.MaterialFunctionAssignment.Structure
                                && layers[li].Width > structWidth)
                            {
                                structIdx = li;
                                structWidth = layers[li].Width;
                            }
                        }
                        // With no Structure layer, the widest layer of any function is taken.
                        if (structIdx < 0)
                        {
                            // Fall through: thickest layer.
                            for (int li = 0; li < layers.Count; li++)
                            {
                                if (layers[li].Width > structWidth) { structIdx = li; structWidth = layers[li].Width; }
                            }
                        }

                        // Only a chosen layer with positive width overrides the material-based
                        // result.
                        if (structIdx >= 0 && structWidth > 0)
                        {
                            concreteStructIdx    = structIdx;
                            concreteStructWidth  = structWidth;
                            Logger.Info($"DetectCompoundConcreteLayer: wall {wall.Id} ('{wtName}') — material classes inconclusive but wall TYPE NAME suggests cavity+concrete; using thickest structural layer #{structIdx} ({concreteStructWidth * FtToMm:F0}mm) as the concrete leaf.");
                        }
                    }

                    // Continues when a layer is chosen and there is either a real non-concrete
                    // layer or the name hint. Example: a concrete layer with no other material and
                    // no name hint logs "NOT matched" and returns.
                    if (concreteStructIdx < 0 || (!hasNonConcreteLayer && !typeNameSuggestsCavityConcrete))
                    {
                        Logger.Info($"DetectCompoundConcreteLayer: wall {wall.Id} ('{wtName}') — compound concrete pattern NOT matched (concreteIdx={concreteStructIdx}, hasNonConcrete={hasNonConcreteLayer}). Falls back to shear-wall path." + layerLog);
                        return;
                    }
                }

                // Offset of the concrete layer's centre from the wall type's
                // centre, in Revit's native layer order (layer 0 = exterior).
                double totalWidthFt = 0;
                // Worked example: layers of 100 mm brick, 50 mm cavity and 200 mm concrete give a
                // total of 350 and 150 before the concrete. The offset is 150 + 100 − 175 = 75 mm
                // toward the end of the layer list.
                for (int li = 0; li < layers.Count; li++)
                    totalWidthFt += layers[li].Width;
                double beforeConcreteFt = 0;
                for (int li = 0; li < concreteStructIdx; li++)
                    beforeConcreteFt += layers[li].Width;
                double offsetFt = beforeConcreteFt + concreteStructWidth / 2.0 - totalWidthFt / 2.0;

                // The three fields are written only on success.
                be.IsCompoundConcreteWall     = true;
                be.StructuralLayerThicknessMm = concreteStructWidth * FtToMm;
                be.StructuralLayerOffsetMm    = offsetFt * FtToMm;

                Logger.Info($"DetectCompoundConcreteLayer: wall {wall.Id} ('{wtName}') "
                    + $"DETECTED compound concrete: structural layer #{concreteStructIdx}, "
                    + $"thickness={be.StructuralLayerThicknessMm:F0}mm, "
                    + $"offset={be.StructuralLayerOffsetMm:F0}mm from wall centre. "
                    + "Routes to SingleLayer engine." + layerLog);
            }
            catch (Exception ex)
            {
                // Any other failure is logged as a warning and leaves be as it was.
                Logger.Warn($"DetectCompoundConcreteLayer: wall {wall.Id} threw {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns true if the Revit Material is concrete (reinforced or plain),
        /// from its MaterialClass or, failing that, from concrete keywords in its
        /// name ("Concrete", "RC", "C32/40"). Masonry, render, plaster and
        /// mortar names are never concrete.
        /// </summary>
        private static bool IsConcreteMaterial(Autodesk.Revit.DB.Material mat)
        {
            // A null material is not concrete.
            if (mat == null) return false;
            // Lower-casing makes every test below case-insensitive.
            string cls  = (mat.MaterialClass ?? string.Empty).ToLowerInvariant();
            // The exclusions below run before any concrete test, so "Concrete Block" is not
            // concrete even though it contains "concrete".
            string name = (mat.Name ?? string.Empty).ToLowerInvariant();

            // Hard exclusion before the weaker class/name tests.
            if (name.Contains("brick") || name.Contains("block")
                || name.Contains("masonry") || name.Contains("render")
                || name.Contains("plaster") || name.Contains("mortar"))
                return false;

            // Standard Revit concrete MaterialClass strings contain "Concrete".
            if (cls.Contains("concrete")) return true;

            // Name keyword fallback — covers user-defined materials whose
            // MaterialClass field is unset.
            if (name.Contains("concrete"))                        return true;
            // Any name containing "reinforced" counts as concrete.
            if (name.Contains("reinforced"))                      return true;
            // "rc" must stand as its own token: "rc wall", "rc-300" and "wall rc 300" match, while
            // "arc" does not.
            if (name.StartsWith("rc ") || name.StartsWith("rc-")
                || name.Contains(" rc ") || name.Contains("-rc-")) return true;
            // Strength-class pattern: a word-bounded "c" with two digits and an optional "/dd",
            // e.g. "c25/30" or "c40". "c250" has three digits and fails.
            if (System.Text.RegularExpressions.Regex.IsMatch(name, @"\bc\d{2}(/\d{2})?\b")) return true; // C25/30 etc.

            return false;
        }

        /// <summary>Is this element a pile (not reinforced) rather than a cap?</summary>
        private static bool IsPileElement(Element element)
        {
            try
            {
                // 0 stands for an element with no category.
                long catId = element.Category?.Id.Value ?? 0;
                // Type and family names are joined and upper-cased; the element's own name is used
                // when both are missing.
                string n = "";
                if (element is FamilyInstance fi)
                    n = (fi.Symbol?.Name + " " + fi.Symbol?.FamilyName).ToUpperInvariant();
                if (string.IsNullOrWhiteSpace(n))
                    n = (element.Name ?? "").ToUpperInvariant();

                // Without a bounding box, only the name tests below decide.
                var bb = element.get_BoundingBox(null);
                if (bb != null)
                {
                    // The larger of the two plan extents, in mm.
                    double footMaxMm = Math.Max((bb.Max.X - bb.Min.X) * FtToMm,
                                                (bb.Max.Y - bb.Min.Y) * FtToMm);
                    // A pile is small in plan; a large-plan element is never
                    // labelled a pile.
                    if (footMaxMm > 1500)
                    {
                        try
                        {
                            var capBelow = FindPileElementsBelow(element.Document, element);
                            if (capBelow.Count >= 1)
                            {
                                return false;   // it's the cap, NOT a pile
                            }
                        }
                        catch { }
                        return false;
                    }
                    // An element with pile elements below it is the cap.
                    try
                    {
                        // Runs before the name tests, so pile elements below override a name such
                        // as "PILE". A failing lookup is ignored and the name tests continue.
                        var capBelow = FindPileElementsBelow(element.Document, element);
                        if (capBelow.Count >= 1)
                        {
                            Logger.Info($"IsPileElement {element.Id}: has pile element(s) below "
                                + $"→ treated as a CAP, not a pile (name would have said otherwise).");
                            return false;
                        }
                    }
                    catch { }
                }

                // "PILE CAP" variants are excluded before the broader "PILE" test, which they
                // would also pass.
                if (n.Contains("PILE CAP") || n.Contains("PILECAP")
                    || n.Contains("PILE_CAP"))
                    return false;
                // Any remaining name with "PILE" is a pile, e.g. "BORED PILE 600".
                if (n.Contains("PILE")) return true;

                // A structural foundation with a pile-head sized footprint
                // (≤ 1200mm) that is at least 3× as tall as its plan is a pile.
                if (catId == (long)BuiltInCategory.OST_StructuralFoundation)
                {
                    // Example: a 600 × 600 mm foundation 2400 mm tall has plan 600 ≤ 1200 and 2400
                    // ≥ 1800, so it is a pile. A 1000 × 1000 × 900 pad is not.
                    var colBb = element.get_BoundingBox(null);
                    if (colBb != null)
                    {
                        double hW = (colBb.Max.X - colBb.Min.X) * FtToMm;
                        double hD = (colBb.Max.Y - colBb.Min.Y) * FtToMm;
                        double hH = (colBb.Max.Z - colBb.Min.Z) * FtToMm;
                        double plan = Math.Max(hW, hD);
                        if (plan > 0 && plan <= 1200 && hH >= 3 * plan)
                            return true;
                    }
                }
            }
            catch { }
            // Exceptions fall through to false, so the element is not excluded.
            return false;
        }

        /// <summary>Convert a selected element to a batch record (beam, column, slab, wall or foundation).</summary>
        public static BatchElement ToBatchElement(Element element)
        {
            // Null input, piles and unsupported categories all return null, which callers treat as
            // a skip.
            if (element == null) return null;

            // Piles are not reinforced (only their caps are).
            if (IsPileElement(element))
            {
                Logger.Info($"Batch: excluding pile element {element.Id} ({GetMark(element)}) — piles are not reinforced (only pile caps).");
                return null;
            }

            // Checks run in order: framing, columns, Floor instances, Wall instances, then the
            // foundation category. A Floor placed in the foundation category therefore becomes a
            // "Slab" here.
            long catId = element.Category?.Id.Value ?? 0;

            if (catId == (long)BuiltInCategory.OST_StructuralFraming)
            {
                // Beam width, depth and span are carried over; the detected support types are not
                // part of the batch record.
                var bm = GetBeamGeometry(element);
                return new BatchElement
                {
                    ElementId = element.Id.Value.ToString(),
                    Mark = bm.Mark, ElementType = "Beam",
                    Width = bm.WidthMm, Depth = bm.DepthMm, Span = bm.SpanMm
                };
            }
            else if (catId == (long)BuiltInCategory.OST_StructuralColumns)
            {
                // For circular columns, Width holds the diameter and Depth is 0.
                var col = GetColumnGeometry(element);
                return new BatchElement
                {
                    ElementId = element.Id.Value.ToString(),
                    Mark = col.Mark, ElementType = "Column",
                    Width = col.WidthMm, Depth = col.DepthMm, Height = col.HeightMm,
                    // Carry the circular flag downstream.
                    SectionSubtype = col.IsCircular ? "Circular" : "Rectangular"
                };
            }
            else if (element is Floor)
            {
                // Slab Span is the X extent and Length the Y extent of the bounding box.
                var sl = GetSlabGeometry(element);
                return new BatchElement
                {
                    ElementId = element.Id.Value.ToString(),
                    Mark = sl.Mark, ElementType = "Slab",
                    Depth = sl.ThicknessMm, Span = sl.SpanXMm, Length = sl.SpanYMm
                };
            }
            else if (element is Wall)
            {
                var wl = GetWallGeometry(element);
                var bew = new BatchElement
                {
                    ElementId = element.Id.Value.ToString(),
                    Mark = wl.Mark, ElementType = "Wall",
                    Width = wl.ThicknessMm,
                    Height = wl.HeightMm,
                    Length = wl.LengthMm
                };
                // Wall base elevation (bottom of the bounding box).
                try
                {
                    // The base elevation is the box bottom in model coordinates converted to mm,
                    // not a value relative to a level.
                    var bbw = element.get_BoundingBox(null);
                    if (bbw != null) bew.BaseElevationMm = bbw.Min.Z * FtToMm;
                }
                catch { /* defensive */ }

                // Compound concrete wall detection.
                DetectCompoundConcreteLayer((Wall)element, bew);
                // The record is returned whether or not a compound concrete layer was detected.
                return bew;
            }
            else if (catId == (long)BuiltInCategory.OST_StructuralFoundation)
            {
                // Foundation Width, Length and Depth come from GetSlabGeometry's box and cap-depth
                // path.
                var sl = GetSlabGeometry(element);
                // The subtype stays "Pad" unless pile or strip evidence below changes it. An
                // exception during classification also leaves "Pad".
                string subtype = "Pad";
                string pileCountSource = string.Empty;
                string pileArrangement = string.Empty;
                int pileCount = 0;
                double[] capOutlineXYmm = null;
                double[] pileCentroidsXYmm = null;

                try
                {
                    // Foundations that are not family instances keep an empty name, so only the
                    // geometric tests apply to them.
                    string typeName = "";
                    if (element is FamilyInstance fiPad)
                        typeName = (fiPad.Symbol?.Name + " " + fiPad.Symbol?.FamilyName).ToUpperInvariant();

                    // Pile elements below this cap, found with the soffit and plan tests of
                    // FindPileElementsBelow.
                    var pilesBelow = FindPileElementsBelow(element.Document, element);
                    bool hasPilesBelow = pilesBelow.Count >= 1;
                    bool isPileCapName = typeName.Contains("PILE CAP")
                                      || typeName.Contains("PILECAP")
                                      || typeName.Contains("PILE_CAP");

                    // Either flag makes this a pile cap; both are computed already.
                    if (hasPilesBelow | isPileCapName)
                    {
                        // Pile count: piles below the cap, then shafts bundled in
                        // the cap family, then the type name, then a default of 4.
                        int count = 0;
                        string countSource = "default";
                        try
                        {
                            // The geometric count is kept only when it is 1–12; otherwise it is
                            // zeroed so the next source is tried.
                            count = pilesBelow.Count;
                            if (count >= 1 && count <= 12)
                                countSource = "GEOMETRY (piles below cap)";
                            else
                                count = 0;

                            if (count == 0)
                            {
                                // Shafts modelled inside the cap family are counted next.
                                int shafts = CountBundledPileShafts(element, out string shaftHow);
                                if (shafts >= 1 && shafts <= 12)
                                {
                                    count = shafts;
                                    countSource = "GEOMETRY (bundled shafts: " + shaftHow + ")";
                                }
                            }
                        }
                        catch { count = 0; }

                        if (count >= 1 && count <= 12)
                        {
                            pileCount = count;
                        }
                        else
                        {
                            // Name pattern "N x DDDØ", e.g. "PILE CAP 3 X 600Ø" gives 3; the count
                            // must be 1–12.
                            var nameCountMatch = Regex.Match(typeName, @"(\d+)\s*[xX×]\s*\d{3,4}\s*[Øø]");
                            if (nameCountMatch.Success && int.TryParse(nameCountMatch.Groups[1].Value, out int namedCount)
                                && namedCount >= 1 && namedCount <= 12)
                            {
                                pileCount = namedCount;
                                countSource = "TYPE NAME";
                            }
                            else
                            {
                                // With no evidence at all, the count defaults to 4 and is flagged
                                // as unverified.
                                pileCount = 4;
                                countSource = "DEFAULT (4) — UNVERIFIED";
                            }
                        }

                        // Example subtype: "PileCap-3".
                        subtype = $"PileCap-{pileCount}";
                        pileCountSource = countSource;

                        // When geometry gave the count, a different count in the name only
                        // produces a warning; the geometric count is kept.
                        var nameMatch = Regex.Match(typeName, @"(\d+)\s*[xX×]\s*\d{3,4}\s*[Øø]");
                        if (nameMatch.Success && int.TryParse(nameMatch.Groups[1].Value, out int nameCount)
                            && nameCount != pileCount && countSource.StartsWith("GEOMETRY"))
                        {
                            Logger.Warn($"PileCount {element.Id}: geometry says {pileCount} but the type "
                                + $"name says {nameCount} — geometry wins. Check the family/type name.");
                        }
                        if (countSource.StartsWith("DEFAULT"))
                            Logger.Warn($"PileCount {element.Id}: NO pile count could be determined from "
                                + $"geometry or name — assuming {pileCount} piles. VERIFY THIS ELEMENT.");
                        else
                            Logger.Info($"PileCount {element.Id}: {pileCount} from {countSource}.");

                        // Measured pile arrangement vs the arrangement the engine assumes.
                        try
                        {
                            // Plan centres of the pile elements below the cap, sorted by Y then X.
                            var centroids = FindPileCentroidsFromElements(element.Document, element);
                            if (centroids != null && centroids.Count > 0)
                            {
                                pileArrangement = ClassifyPileArrangement(centroids, out string arrangementDetail);
                                Logger.Info($"PileArrangement {element.Id}: {pileArrangement} ({arrangementDetail}).");

                                string expected;
                                // The arrangement the engine expects for each count; counts of 7
                                // and above have no expectation and never warn.
                                switch (pileCount)
                                {
                                    case 1: expected = "Single"; break;
                                    case 2: expected = "Linear-2"; break;
                                    case 3: expected = "Triangular"; break;
                                    case 4: expected = "Quad"; break;
                                    case 5: expected = "Quincunx"; break;
                                    case 6: expected = "Grid-3x2"; break;
                                    default: expected = string.Empty; break;
                                }
                                // A 6-pile cap also accepts "Grid-2x3", because the classifier
                                // names rows and columns along its own principal axes.
                                if (!(expected.Length == 0 || pileArrangement == expected
                                      || (pileCount == 6 && pileArrangement == "Grid-2x3")))
                                {
                                    Logger.Warn($"PileArrangement {element.Id}: measured {pileArrangement} "
                                        + $"but the {pileCount}-pile engine assumes {expected}. "
                                        + "Mat and perimeter geometry may not match the actual pile layout.");
                                }

                                // Centroids are expressed in mm from the cap box's minimum corner,
                                // in model axes. For 3-pile caps this array is replaced below with
                                // cap-local coordinates.
                                var capBb = element.get_BoundingBox(null);
                                double originX = capBb?.Min.X ?? 0;
                                double originY = capBb != null ? capBb.Min.Y : 0;
                                var xy = new double[centroids.Count * 2];
                                for (int i = 0; i < centroids.Count; i++)
                                {
                                    xy[i * 2]     = (centroids[i].X - originX) * FtToMm;
                                    xy[i * 2 + 1] = (centroids[i].Y - originY) * FtToMm;
                                }
                                pileCentroidsXYmm = xy;
                            }
                            else
                            {
                                Logger.Warn($"PileArrangement {element.Id}: no pile centroids available — "
                                    + $"arrangement assumed from count ({pileCount}).");
                            }
                        }
                        catch (Exception exArr)
                        {
                            Logger.Warn($"PileArrangement {element.Id}: threw: {exArr.Message}");
                        }

                        // 3-pile caps: outline and centroids normalised to cap-local axes.
                        double capRotRad = 0;
                        double capOriginX = double.NaN;
                        double capOriginY = double.NaN;
                        // Only 3-pile caps get a plan-rotation estimate, taken from the outline's
                        // longest edge.
                        if (pileCount == 3)
                        {
                            try
                            {
                                var outline = FindCapPlanOutlineXY(element);
                                if (outline != null && outline.Count >= 3)
                                {
                                    double longest = 0;
                                    double longestAngle = 0;
                                    for (int i = 0; i < outline.Count; i++)
                                    {
                                        var a = outline[i];
                                        var b = outline[(i + 1) % outline.Count];
                                        double dx = b.X - a.X;
                                        double dy = b.Y - a.Y;
                                        double len = Math.Sqrt(dx * dx + dy * dy);
                                        if (len > longest)
                                        {
                                            longest = len;
                                            longestAngle = Math.Atan2(dy, dx);
                                        }
                                    }
                                    const double quarter = Math.PI / 2.0;
                                    // residual is the angle to the nearest multiple of 90°, in
                                    // radians. Example: longestAngle 1.0 rad rounds to one quarter
                                    // turn (1.5708) and leaves −0.5708 rad, about −32.7°. An angle
                                    // of 0.005 rad is under the 0.0087 rad (about 0.5°) limit and
                                    // leaves capRotRad at 0.
                                    double residual = longestAngle - Math.Round(longestAngle / quarter) * quarter;
                                    if (Math.Abs(residual) > 0.0087)
                                        capRotRad = residual;
                                }
                            }
                            catch { capRotRad = 0; }

                            if (Math.Abs(capRotRad) > 1e-9)
                            {
                                Logger.Info($"Extract: 3-pile cap {element.Id} plan rotation "
                                    + $"{capRotRad * 180.0 / Math.PI:F1}° — outline and centroids "
                                    + "normalised to cap-local axes for the engine.");
                            }
                        }

                        // The outline is read again here; its rotated minimum corner becomes the
                        // origin that the centroids share.
                        if (pileCount == 3)
                        {
                            try
                            {
                                var outline = FindCapPlanOutlineXY(element);
                                if (outline != null && outline.Count >= 3)
                                {
                                    var capBb = element.get_BoundingBox(null);
                                    RotateToCapLocal(outline, capBb, capRotRad, out double[] rx, out double[] ry);
                                    // capOriginX and capOriginY are the rotated outline's minimum,
                                    // so outline coordinates start at 0 mm.
                                    capOriginX = rx.Min();
                                    capOriginY = ry.Min();
                                    // Left unsorted to keep the counter-clockwise vertex order
                                    // from FindCapPlanOutlineXY.
                                    capOutlineXYmm = ToLocalMm(rx, ry, capOriginX, capOriginY, false);
                                    Logger.Info($"Extract: 3-pile cap {element.Id} outline extracted "
                                        + $"({outline.Count} verts, capLocalRot="
                                        + $"{capRotRad * 180.0 / Math.PI:F1}°) for batch propagation");
                                }
                                else
                                {
                                    Logger.Warn($"Extract: 3-pile cap {element.Id} outline extraction returned {outline?.Count ?? 0} verts — engine will use bbox fallback");
                                }
                            }
                            catch (Exception exOutline)
                            {
                                Logger.Warn($"Extract: 3-pile cap {element.Id} outline extraction threw: {exOutline.Message}");
                            }

                            try
                            {
                                var centres = FindPileCentroidsFromElements(element.Document, element);
                                string centreSource = "pile elements";
                                // With fewer than 3 pile elements, centres are inferred from the
                                // cap's own geometry instead.
                                if (centres == null || centres.Count < 3)
                                {
                                    centres = FindPileCentroids(element, 3);
                                    centreSource = "cap geometry (inferred)";
                                }
                                if (centres != null && centres.Count >= 3)
                                {
                                    var capBb = element.get_BoundingBox(null);
                                    RotateToCapLocal(centres, capBb, capRotRad, out double[] cx, out double[] cy);
                                    // Using the outline's origin keeps pile centroids and outline
                                    // in one frame; without an outline the centroids' own minimum
                                    // is the origin.
                                    double refX = double.IsNaN(capOriginX) ? cx.Min() : capOriginX;
                                    double refY = double.IsNaN(capOriginY) ? cy.Min() : capOriginY;
                                    if (double.IsNaN(capOriginX))
                                    {
                                        Logger.Warn($"Extract: 3-pile cap {element.Id} had no cap outline — "
                                            + "pile centroids referenced to their own origin; diagonal bands may be displaced.");
                                    }
                                    // Sorted by local Y then X, so pile numbering is stable.
                                    pileCentroidsXYmm = ToLocalMm(cx, cy, refX, refY, true);
                                    var pc = pileCentroidsXYmm;
                                    // Logs the first three coordinate pairs when at least six
                                    // values exist.
                                    if (pc != null && pc.Length >= 6)
                                    {
                                        Logger.Info($"Extract: 3-pile cap {element.Id} pile centroids from {centreSource} "
                                            + $"(cap-local mm, rot={capRotRad * 180.0 / Math.PI:F1}°): "
                                            + $"[{pc[0]:F0},{pc[1]:F0}], [{pc[2]:F0},{pc[3]:F0}], [{pc[4]:F0},{pc[5]:F0}]");
                                    }
                                }
                                else
                                {
                                    Logger.Warn($"Extract: 3-pile cap {element.Id} pile centroid detection returned {centres?.Count ?? 0} centroids — engine will use equilateral fallback");
                                }
                            }
                            catch (Exception exCentres)
                            {
                                Logger.Warn($"Extract: 3-pile cap {element.Id} pile centroid detection threw: {exCentres.Message}");
                            }
                        }
                    }
                    else
                    {
                        // Strip footing: by name, by a long-narrow plan (aspect ≥ 3)
                        // or by a wall standing on it.
                        bool typeNameSaysStrip = typeName.Contains("STRIP")
                                              || typeName.Contains("WALL FOOT")
                                              || typeName.Contains("WALL_FOOT");
                        // The strip tests use the plan extents from GetSlabGeometry.
                        double maxFootEdge = Math.Max(sl.SpanXMm, sl.SpanYMm);
                        double minFootEdge = Math.Min(sl.SpanXMm, sl.SpanYMm);
                        // Example: 6000 × 1000 mm gives a ratio of 6 ≥ 3, a strip. 2000 × 1000
                        // gives 2 and stays a pad unless the name or a wall says otherwise.
                        bool aspectSaysStrip = minFootEdge > 1 && maxFootEdge / minFootEdge >= 3.0;
                        bool wallOnTop = false;
                        try
                        {
                            // A failed wall search leaves wallOnTop false.
                            wallOnTop = FindWallsOnStrip(element.Document, element).Count > 0;
                        }
                        catch { }

                        if (typeNameSaysStrip | aspectSaysStrip | wallOnTop)
                        {
                            subtype = "Strip";
                            Logger.Info($"Extract: foundation {element.Id} → Strip "
                                + $"(name={typeNameSaysStrip}, aspect={aspectSaysStrip}, wallOnTop={wallOnTop}).");
                        }
                    }
                }
                catch { }

                // Span is the larger plan extent. The pile fields stay null or empty for
                // foundations that are not pile caps.
                return new BatchElement
                {
                    ElementId = element.Id.Value.ToString(),
                    Mark = sl.Mark, ElementType = "Foundation",
                    SectionSubtype = subtype,
                    CapOutlineXYmm = capOutlineXYmm,
                    PileCentroidsXYmm = pileCentroidsXYmm,
                    PileCountSource = pileCountSource,
                    PileArrangement = pileArrangement,
                    Width = sl.SpanXMm, Length = sl.SpanYMm, Depth = sl.ThicknessMm,
                    Span = Math.Max(sl.SpanXMm, sl.SpanYMm)
                };
            }
            else
            {
                // Elements of other categories are not converted.
                return null;
            }
        }

        // ── Helpers ──

        private static string GetMark(Element el)
        {
            var markParam = el.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
            // Returns ALL_MODEL_MARK's string, or the element id as text when the parameter is
            // absent or has no value. An empty mark string is returned as it is.
            return markParam?.AsString() ?? el.Id.Value.ToString();
        }

        private static double? GetDimParam(Element el, BuiltInParameter bip)
        {
            var param = el.get_Parameter(bip);
            // Parameters that are missing or not stored as doubles give null, so callers apply
            // their own defaults.
            if (param == null || param.StorageType != StorageType.Double) return null;
            return param.AsDouble() * FtToMm;
        }

        private static double? GetDoubleParam(Element el, BuiltInParameter bip)
        {
            var param = el.get_Parameter(bip);
            if (param == null || param.StorageType != StorageType.Double) return null;
            // Same as GetDimParam, but the value stays in raw feet.
            return param.AsDouble();
        }

        /// <summary>First double parameter found among the names, in mm.</summary>
        private static double? GetDimByName(Element el, params string[] names)
        {
            foreach (var name in names)
            {
                // Lookup is by parameter name on the element passed in; the callers shown pass a
                // type symbol or a column instance.
                var param = el.LookupParameter(name);
                // A name present with a non-double storage type is skipped, and the next name is
                // tried.
                if (param != null && param.StorageType == StorageType.Double)
                    return param.AsDouble() * FtToMm;
            }
            return null;
        }

        /// <summary>
        /// The structural column standing on the foundation: its bottom within
        /// 1.5 ft of the foundation top and overlapping its plan; the closest wins.
        /// </summary>
        public static Element FindColumnAbove(Document doc, Element foundation)
        {
            if (doc == null || foundation == null) return null;
            try
            {
                var bb = foundation.get_BoundingBox(null);
                if (bb == null) return null;

                // The reference level is the top of the foundation's box.
                double topZ = bb.Max.Z;
                double minX = bb.Min.X, maxX = bb.Max.X;
                double minY = bb.Min.Y, maxY = bb.Max.Y;
                // 1.5 ft is about 457 mm.
                const double zTol = 1.5;
                // 0.001 ft is about 0.3 mm, effectively a strict box-overlap test.
                const double planTol = 0.001;

                Element best = null;
                double bestGap = double.MaxValue;
                // Every column instance in the document is scanned; the collector has no spatial
                // filter.
                var columns = new FilteredElementCollector(doc)
                    .OfCategoryId(new ElementId(BuiltInCategory.OST_StructuralColumns))
                    .WhereElementIsNotElementType();
                foreach (Element col in columns)
                {
                    var cb = col.get_BoundingBox(null);
                    if (cb == null) continue;
                    // The gap is absolute, so a column starting up to 1.5 ft above or below the
                    // foundation top qualifies.
                    double gap = Math.Abs(cb.Min.Z - topZ);
                    if (gap > zTol) continue;
                    bool overlapX = !(cb.Max.X < minX - planTol) && !(cb.Min.X > maxX + planTol);
                    bool overlapY = !(cb.Max.Y < minY - planTol) && !(cb.Min.Y > maxY + planTol);
                    // The smallest gap wins; on equal gaps the first column enumerated is kept.
                    if (overlapX & overlapY && gap < bestGap)
                    {
                        bestGap = gap;
                        best = col;
                    }
                }
                return best;
            }
            catch { return null; }
        }

        /// <summary>The first wall standing on the strip, or null.</summary>
        public static Wall FindWallAbove(Document doc, Element strip)
        {
            // The first entry in FindWallsOnStrip's order: the hosted wall if any, otherwise
            // collector order.
            var walls = FindWallsOnStrip(doc, strip);
            return walls.Count > 0 ? walls[0] : null;
        }

        /// <summary>
        /// Walls standing on a strip footing. A WallFoundation/ContFooting host
        /// reports its wall directly; otherwise walls whose base is within 1.5 ft
        /// of the strip top and whose midpoint lies over the strip plan are taken.
        /// </summary>
        public static List<Wall> FindWallsOnStrip(Document doc, Element strip)
        {
            var result = new List<Wall>();
            if (doc == null || strip == null) return result;

            try
            {
                // Uses reflection on the runtime type name and a WallId property. Types without
                // that property give null and fall through to the geometric search.
                string typeName = strip.GetType().Name;
                if (typeName == "WallFoundation" || typeName == "ContFooting")
                {
                    var wallId = strip.GetType().GetProperty("WallId")?.GetValue(strip) as ElementId;
                    // An invalid id, or an element that is not a Wall, also falls through to the
                    // geometric search.
                    if (wallId != null && wallId != ElementId.InvalidElementId)
                    {
                        if (doc.GetElement(wallId) is Wall hostWall)
                        {
                            result.Add(hostWall);
                            // The host wall alone is returned, and the geometric search is
                            // skipped.
                            return result;
                        }
                    }
                }
            }
            catch { }

            try
            {
                var bb = strip.get_BoundingBox(null);
                if (bb == null) return result;

                double topZ = bb.Max.Z;
                double minX = bb.Min.X, maxX = bb.Max.X;
                double minY = bb.Min.Y, maxY = bb.Max.Y;
                const double zTol = 1.5;
                // 0.5 ft is about 152 mm around the strip's box.
                const double planTol = 0.5;

                var walls = new FilteredElementCollector(doc)
                    .OfCategoryId(new ElementId(BuiltInCategory.OST_Walls))
                    .WhereElementIsNotElementType();
                foreach (Element e in walls)
                {
                    if (!(e is Wall w)) continue;
                    var wb = e.get_BoundingBox(null);
                    // The wall bottom must lie within 1.5 ft of the strip top.
                    if (wb == null || Math.Abs(wb.Min.Z - topZ) > zTol) continue;
                    // Only straight walls are considered; curved walls are skipped.
                    if (!(w.Location is LocationCurve lc) || !(lc.Curve is Line line)) continue;
                    // Only the midpoint of the location line is tested, so a wall that crosses the
                    // strip with its midpoint elsewhere is not returned.
                    var mid = (line.GetEndPoint(0) + line.GetEndPoint(1)) / 2.0;
                    if (!(mid.X < minX - planTol) && !(mid.X > maxX + planTol)
                        && !(mid.Y < minY - planTol) && !(mid.Y > maxY + planTol))
                        result.Add(w);
                }
            }
            catch { }
            return result;
        }

        /// <summary>Thickness, length, height and suggested layer count of the wall on a strip.</summary>
        public static WallAboveSummary GetWallAboveSummary(Document doc, Element strip)
        {
            var wall = FindWallAbove(doc, strip);
            if (wall == null) return null;
            try
            {
                // Wall.Width is the thickness in feet.
                double thicknessMm = wall.Width * FtToMm;
                double heightMm = 0;
                // Height comes only from the unconnected-height parameter; it is 0 when the
                // parameter is absent or has no value.
                var hp = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                if (hp != null && hp.HasValue)
                    heightMm = hp.AsDouble() * FtToMm;
                double lengthMm = 0;
                var lc = wall.Location as LocationCurve;
                if (lc?.Curve != null)
                    lengthMm = lc.Curve.Length * FtToMm;
                // Example: a 300 mm wall suggests 2 layers, a 200 mm wall 1.
                int layers = thicknessMm >= 250 ? 2 : 1;
                return new WallAboveSummary
                {
                    ThicknessMm = thicknessMm,
                    LengthMm = lengthMm,
                    HeightMm = heightMm,
                    SuggestedLayers = layers
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Summarise a column standing on a foundation: plan size, round or not,
        /// and its main/middle vertical bars (from parameters, then from the
        /// hosted rebar whose marks start with V1/V2/V3).
        /// </summary>
        public static ColumnAboveSummary SummariseColumnAbove(Element column)
        {
            if (column == null) return null;
            try
            {
                var summary = new ColumnAboveSummary();
                // Width and depth are model-box extents, so a rotated column reports its enclosing
                // rectangle.
                var bb = column.get_BoundingBox(null);
                if (bb == null) return null;
                summary.WidthMm = (bb.Max.X - bb.Min.X) * FtToMm;
                summary.DepthMm = (bb.Max.Y - bb.Min.Y) * FtToMm;

                // Roundness is judged by name only; here "dia" and "ø" in the type name also
                // count.
                if (column is FamilyInstance fi)
                {
                    string famN = (fi.Symbol?.FamilyName ?? string.Empty).ToLowerInvariant();
                    string typeN = (fi.Symbol?.Name ?? string.Empty).ToLowerInvariant();
                    summary.IsCircular = famN.Contains("circ") || famN.Contains("round")
                                      || typeN.Contains("circ") || typeN.Contains("round")
                                      || typeN.Contains("ø") || typeN.Contains("dia");
                }

                // Parameter values are read first; rebar found below overrides them.
                var barDia = GetDimByName(column, "Main Bar Diameter", "Bar Diameter");
                // The cast truncates, so 19.9 becomes 19.
                summary.MainBarDiaMm = barDia.HasValue ? (int)barDia.Value : 0;

                // The first of three parameter names found is used, and only if it is
                // integer-typed.
                var countParam = column.LookupParameter("Number of Bars")
                              ?? column.LookupParameter("Bar Count")
                              ?? column.LookupParameter("Total Bars");
                if (countParam != null && countParam.StorageType == StorageType.Integer)
                    summary.MainBarCount = countParam.AsInteger();

                try
                {
                    var doc = column.Document;
                    var hostId = column.Id;
                    int mainCount = 0, longCount = 0, shortCount = 0;
                    int mainDia = 0, longDia = 0, shortDia = 0;

                    // All rebar instances in the document are enumerated and filtered by host id
                    // inside the loop.
                    var rebars = new FilteredElementCollector(doc)
                        .OfClass(typeof(Rebar))
                        .WhereElementIsNotElementType();
                    foreach (Rebar rebar in rebars)
                    {
                        if (rebar.GetHostId() != hostId) continue;

                        string mark = rebar.LookupParameter("Schedule Mark")?.AsString() ?? string.Empty;
                        if (string.IsNullOrEmpty(mark))
                        {
                            string modelMark = rebar.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
                            if (!string.IsNullOrEmpty(modelMark))
                            {
                                // Drop the leading prefix and a trailing ".n" index.
                                int dot = modelMark.IndexOf('.');
                                // Example: model mark "C1.V2.3" loses "C1." to give "V2.3", then
                                // the numeric ".3" suffix is dropped to give "V2". A mark without
                                // dots is kept whole.
                                mark = dot >= 0 && dot + 1 < modelMark.Length ? modelMark.Substring(dot + 1) : modelMark;
                                int lastDot = mark.LastIndexOf('.');
                                if (lastDot > 0 && int.TryParse(mark.Substring(lastDot + 1), out int _))
                                    mark = mark.Substring(0, lastDot);
                            }
                        }

                        // Only marks that start with "V" and do not end with "S" are counted.
                        if (string.IsNullOrEmpty(mark) || !mark.StartsWith("V") || mark.EndsWith("S")) continue;

                        // NumberOfBarPositions is the bar count of the set; at least 1 is counted.
                        int bars = Math.Max(1, rebar.NumberOfBarPositions);
                        int diaMm = 0;
                        if (doc.GetElement(rebar.GetTypeId()) is RebarBarType barType)
                        {
                            double dia = barType.get_Parameter(BuiltInParameter.REBAR_BAR_DIAMETER)?.AsDouble() ?? 0;
                            // The diameter is rounded to whole millimetres.
                            if (dia > 0) diaMm = (int)Math.Round(dia * FtToMm);
                        }

                        // V1 goes to main, V2 to middle-long, V3 to middle-short, and any other V
                        // mark to main. In each group the first positive diameter seen is kept.
                        if (mark.StartsWith("V1"))
                        {
                            mainCount += bars;
                            if (mainDia == 0 && diaMm > 0) mainDia = diaMm;
                        }
                        else if (mark.StartsWith("V2"))
                        {
                            longCount += bars;
                            if (longDia == 0 && diaMm > 0) longDia = diaMm;
                        }
                        else if (mark.StartsWith("V3"))
                        {
                            shortCount += bars;
                            if (shortDia == 0 && diaMm > 0) shortDia = diaMm;
                        }
                        else
                        {
                            mainCount += bars;
                            if (mainDia == 0 && diaMm > 0) mainDia = diaMm;
                        }
                    }

                    // Rebar results replace the parameter values only when at least one bar was
                    // counted, and MainBarCount then becomes the total of all three groups.
                    int total = mainCount + longCount + shortCount;
                    if (total > 0)
                    {
                        summary.MainBarCount = total;
                        summary.MiddleBarCountLong = longCount;
                        summary.MiddleBarCountShort = shortCount;
                        // The main diameter prefers main-group bars, then middle-long, then
                        // middle-short.
                        if (mainDia > 0) summary.MainBarDiaMm = mainDia;
                        else if (longDia > 0) summary.MainBarDiaMm = longDia;
                        else if (shortDia > 0) summary.MainBarDiaMm = shortDia;

                        if (longDia > 0) summary.MiddleBarDiaMm = longDia;
                        else if (shortDia > 0) summary.MiddleBarDiaMm = shortDia;
                    }
                }
                catch { }

                return summary;
            }
            catch { return null; }
        }

        /// <summary>
        /// Classify a pile layout (Single, Linear-n, Triangular, Quad, Quincunx,
        /// Grid-RxC, NonStandard-n) from plan centroids in feet, using the
        /// principal axes of the point set.
        /// </summary>
        public static string ClassifyPileArrangement(List<XYZ> centres, out string detail)
        {
            detail = string.Empty;
            try
            {
                // A null or empty input returns "Unknown".
                if (centres == null || centres.Count == 0) return "Unknown";
                int n = centres.Count;
                if (n == 1)
                {
                    detail = "single pile";
                    return "Single";
                }

                // Centroid of the piles, in feet.
                double meanX = 0, meanY = 0;
                foreach (var c in centres) { meanX += c.X; meanY += c.Y; }
                meanX /= n;
                meanY /= n;

                // Population covariance of the plan points.
                double sxx = 0, syy = 0, sxy = 0;
                foreach (var c in centres)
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

                // Eigenvalues of the 2×2 covariance are trace/2 ± √(trace²/4 − det); disc is
                // floored at 0 against rounding.
                double trace = sxx + syy;
                double det = sxx * syy - sxy * sxy;
                double disc = Math.Max(0, trace * trace / 4.0 - det);
                double lambdaMajor = trace / 2.0 + Math.Sqrt(disc);
                double lambdaMinor = trace / 2.0 - Math.Sqrt(disc);

                double ax, ay;
                // (λmajor − syy, sxy) is an eigenvector for λmajor. When sxy is 0, the axis with
                // the larger variance is taken directly.
                if (Math.Abs(sxy) > 1e-12) { ax = lambdaMajor - syy; ay = sxy; }
                else if (sxx >= syy) { ax = 1; ay = 0; }
                else { ax = 0; ay = 1; }
                double axLen = Math.Sqrt(ax * ax + ay * ay);
                if (axLen < 1e-12) { ax = 1; ay = 0; axLen = 1; }
                ax /= axLen;
                ay /= axLen;
                // (px, py) is the major axis turned by 90°.
                double px = -ay, py = ax;

                var along = new List<double>();
                var across = new List<double>();
                foreach (var c in centres)
                {
                    // along and across are mm coordinates on the major and minor axes, measured
                    // from the mean.
                    double dxMm = (c.X - meanX) * FtToMm;
                    double dyMm = (c.Y - meanY) * FtToMm;
                    along.Add(dxMm * ax + dyMm * ay);
                    across.Add(dxMm * px + dyMm * py);
                }

                double acrossSpan = across.Max() - across.Min();
                // Row test: every pile lies within 150 mm across the major axis. Example: piles at
                // X 0, 1000 and 2000 mm on one line give acrossSpan 0 and "Linear-3", spacing
                // 1000–1000mm.
                if (acrossSpan < 150)
                {
                    var sorted = along.OrderBy(x => x).ToList();
                    double minGap = double.MaxValue, maxGap = 0;
                    for (int i = 1; i < sorted.Count; i++)
                    {
                        double gap = sorted[i] - sorted[i - 1];
                        minGap = Math.Min(minGap, gap);
                        maxGap = Math.Max(maxGap, gap);
                    }
                    detail = $"{n} piles in a row, spacing {minGap:F0}–{maxGap:F0}mm";
                    return $"Linear-{n}";
                }

                double alongSpan = along.Max() - along.Min();
                // The cluster tolerance is 150 mm or a quarter of the smaller span, whichever is
                // larger.
                double tol = Math.Max(150, 0.25 * Math.Min(alongSpan, acrossSpan));
                int cols = CountClusters(along, tol);
                int rows = CountClusters(across, tol);

                // Interior piles are those not within tol of any of the four extreme lines.
                int interior = 0;
                double aMin = along.Min(), aMax = along.Max();
                double cMin = across.Min(), cMax = across.Max();
                for (int i = 0; i < n; i++)
                {
                    bool onAlongEdge = Math.Abs(along[i] - aMin) < tol || Math.Abs(along[i] - aMax) < tol;
                    bool onAcrossEdge = Math.Abs(across[i] - cMin) < tol || Math.Abs(across[i] - cMax) < tol;
                    if (!onAlongEdge && !onAcrossEdge) interior++;
                }

                string extent = $"extent {alongSpan:F0}x{acrossSpan:F0}mm";

                double isotropy = lambdaMajor > 1e-12 ? lambdaMinor / lambdaMajor : 1.0;
                // A ratio above 0.75 means a nearly round spread, classified by rings around the
                // mean. Example: corners at (±1000, ±1000) plus a centre pile give equal variances
                // and ratio 1. Radii of 1414 four times and 0 once give ring 4, centre 1,
                // "Quincunx".
                if (isotropy > 0.75)
                {
                    // Near-isotropic layout: classify by ring and centre counts.
                    var radii = new List<double>();
                    for (int i = 0; i < n; i++)
                        radii.Add(Math.Sqrt(along[i] * along[i] + across[i] * across[i]));
                    double maxR = radii.Max();
                    int centreCount = 0, ringCount = 0;
                    double ringMin = double.MaxValue, ringMax = 0;
                    for (int i = 0; i < n; i++)
                    {
                        // A pile counts as central when its radius is under a quarter of the
                        // largest radius.
                        if (radii[i] < 0.25 * maxR)
                        {
                            centreCount++;
                        }
                        else
                        {
                            ringCount++;
                            ringMin = Math.Min(ringMin, radii[i]);
                            ringMax = Math.Max(ringMax, radii[i]);
                        }
                    }
                    string radial = $"radial: ring={ringCount} centre={centreCount}, "
                                  + $"r={ringMin:F0}–{ringMax:F0}mm";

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
                    // Six piles spread evenly around a ring are reported as "Grid-3x2".
                    if (ringCount == 6 && centreCount == 0)
                    {
                        detail = "6 around a ring, " + radial;
                        return "Grid-3x2";
                    }
                    detail = $"{n} piles, {radial}";
                    return $"NonStandard-{n}";
                }

                // An elongated 3-pile layout that is not a row is still "Triangular".
                if (n == 3)
                {
                    detail = "triangular, " + extent;
                    return "Triangular";
                }
                // An elongated 4-pile layout is "Quad" only with 2 rows, 2 columns and no interior
                // pile.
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
                // Example: six piles in 2 rows 1500 mm apart and 3 columns 1500 mm apart. Along
                // span 3000 and across span 1500 give isotropy 562500/1500000 = 0.375. tol is
                // max(150, 375) = 375, cols 3 and rows 2, so the result is "Grid-2x3".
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

                // Any other layout is reported with its row, column and interior counts.
                detail = $"{n} piles, rows={rows} cols={cols} interior={interior}, {extent}";
                return $"NonStandard-{n}";
            }
            catch
            {
                detail = "classification failed";
                return "Unknown";
            }
        }

        /// <summary>Number of groups in the values when gaps larger than tol separate groups.</summary>
        private static int CountClusters(List<double> vals, double tol)
        {
            if (vals == null || vals.Count == 0) return 0;
            var sorted = vals.OrderBy(x => x).ToList();
            int clusters = 1;
            // Each cluster is measured from its first (smallest) value, not from the previous one.
            // Example: 0, 100, 200, 300 with tol 150: 200 is 200 past anchor 0 and opens a second
            // cluster anchored at 200, giving 2.
            double anchor = sorted[0];
            for (int i = 1; i < sorted.Count; i++)
            {
                if (sorted[i] - anchor > tol)
                {
                    clusters++;
                    anchor = sorted[i];
                }
            }
            return clusters;
        }

        /// <summary>
        /// Pile elements sitting below a cap: foundation, column, generic-model
        /// or framing elements whose top lies within 600mm of the cap soffit,
        /// whose plan lies inside the cap footprint (50mm tolerance), and that are
        /// named "pile" or are slender (height more than twice the plan size).
        /// </summary>
        public static List<Element> FindPileElementsBelow(Document doc, Element pileCap)
        {
            var result = new List<Element>();
            if (doc == null || pileCap == null) return result;
            try
            {
                var capBb = pileCap.get_BoundingBox(null);
                if (capBb == null) return result;

                // Reference level for pile tops: the cap soffit. When the cap's
                // solid stops short of its bounding box, the soffit follows the
                // measured cap depth.
                double zRef = capBb.Min.Z;
                // zRef starts at the cap box's bottom.
                string zRefSource = "bbox";
                // Non-zero only when the cap's solid stops at least 100 mm above its box bottom,
                // i.e. the box also holds something below the concrete.
                double capDepthMm = TryResolveCapDepthFromGeometry(pileCap, out _);
                if (capDepthMm > 0)
                {
                    // Example: cap top at 10 ft and a depth of 914.4 mm (3 ft) give zRef 7 ft.
                    zRef = capBb.Max.Z - capDepthMm / FtToMm;
                    zRefSource = $"soffit (cap depth {capDepthMm:F0}mm)";
                }

                double capMinX = capBb.Min.X, capMaxX = capBb.Max.X;
                double capMinY = capBb.Min.Y, capMaxY = capBb.Max.Y;
                long capId = pileCap.Id.Value;
                // 600 mm and 50 mm, expressed in feet.
                const double zTol = 600.0 / FtToMm;
                const double planTol = 50.0 / FtToMm;

                var categories = new List<BuiltInCategory>
                {
                    BuiltInCategory.OST_StructuralFoundation,
                    BuiltInCategory.OST_StructuralColumns,
                    BuiltInCategory.OST_GenericModel,
                    BuiltInCategory.OST_StructuralFraming
                };
                // All instances in the four categories across the document are scanned; the
                // collector has no spatial filter.
                var candidates = new FilteredElementCollector(doc)
                    .WherePasses(new ElementMulticategoryFilter(categories))
                    .WhereElementIsNotElementType();

                int rejected = 0;
                foreach (Element cand in candidates)
                {
                    // The cap itself is skipped.
                    if (cand.Id.Value == capId) continue;
                    var bb = cand.get_BoundingBox(null);
                    if (bb == null) continue;

                    double topZ = bb.Max.Z;
                    // A pile's top must lie within 600 mm above or below zRef.
                    if (topZ < zRef - zTol || topZ > zRef + zTol) continue;
                    // The candidate's whole plan box must lie inside the cap's box widened by 50
                    // mm on each side.
                    if (bb.Min.X < capMinX - planTol || bb.Max.X > capMaxX + planTol) continue;
                    if (bb.Min.Y < capMinY - planTol || bb.Max.Y > capMaxY + planTol) continue;

                    bool nameMatch = false;
                    if (cand is FamilyInstance fi)
                    {
                        string fam = (fi.Symbol?.FamilyName ?? string.Empty).ToLowerInvariant();
                        string type = (fi.Symbol?.Name ?? string.Empty).ToLowerInvariant();
                        nameMatch = fam.Contains("pile") || type.Contains("pile");
                    }
                    double w = bb.Max.X - bb.Min.X;
                    double d = bb.Max.Y - bb.Min.Y;
                    double h = bb.Max.Z - bb.Min.Z;
                    double planMax = Math.Max(w, d);
                    // Slender means taller than twice the larger plan extent. Example: 600 × 600 ×
                    // 1500 mm is slender; 600 × 600 × 1000 is not and needs a pile name.
                    bool slender = h > 2 * planMax && planMax > 0;

                    if (!nameMatch && !slender)
                        rejected++;
                    else
                        result.Add(cand);
                }

                // Rejections are logged only when nothing was accepted.
                if (result.Count == 0 && rejected > 0)
                {
                    Logger.Info($"FindPileElementsBelow {pileCap.Id}: {rejected} element(s) sat in the "
                        + "zone below the cap but were neither pile-named nor slender enough (zRef=" + zRefSource + ").");
                }
                else if (result.Count > 0)
                {
                    Logger.Info($"FindPileElementsBelow {pileCap.Id}: {result.Count} pile element(s) "
                        + "accepted using zRef=" + zRefSource + ".");
                }
            }
            catch { }
            // On an exception, the elements accepted so far are returned.
            return result;
        }

        /// <summary>
        /// Plan centres of the pile elements' bounding boxes in feet, with Z set to 0; the list is
        /// empty when there are no piles or on any failure.
        /// </summary>
        public static List<XYZ> FindPileCentroidsFromElements(Document doc, Element pileCap)
        {
            var centres = new List<XYZ>();
            try
            {
                var piles = FindPileElementsBelow(doc, pileCap);
                foreach (var p in piles)
                {
                    var bb = p.get_BoundingBox(null);
                    if (bb != null)
                        centres.Add(new XYZ((bb.Min.X + bb.Max.X) / 2.0,
                                            (bb.Min.Y + bb.Max.Y) / 2.0, 0));
                }
                // Sort canonically by Y then X so down-stream legend numbering
                // is deterministic.
                centres.Sort((a, b) => {
                    // Y first, then X, as the tie-break.
                    int c = a.Y.CompareTo(b.Y);
                    return c != 0 ? c : a.X.CompareTo(b.X);
                });
            }
            catch { }
            return centres;
        }

        /// <summary>
        /// Pile quantity for a pile cap: pile elements found below the cap; when
        /// none are found, the count parsed from the type/family name.
        /// </summary>
        public static int CountPilesBelow(Document doc, Element pileCap)
        {
            if (doc == null || pileCap == null) return 0;
            try
            {
                var piles = FindPileElementsBelow(doc, pileCap);
                // The name is consulted only when no pile element was found.
                if (piles.Count > 0) return piles.Count;   // geometric discovery wins
                return TryParsePileCountFromName(pileCap); // fallback: name
            }
            catch { return 0; }
        }

        /// <summary>
        /// Parse the pile count from the type and family names, e.g.
        ///   "... PAIR ..."          → 2
        ///   "TRIANGLE" / "3-PILE"   → 3
        ///   "with 3x short piles"   → 3
        ///   "4-pile"                → 4
        /// Returns 0 if no count (1–6) can be derived.
        /// </summary>
        private static int TryParsePileCountFromName(Element pileCap)
        {
            try
            {
                if (pileCap == null) return 0;

                string typeName = string.Empty;
                string famName  = string.Empty;
                if (pileCap is FamilyInstance fi)
                {
                    typeName = fi.Symbol?.Name       ?? string.Empty;
                    famName  = fi.Symbol?.FamilyName ?? string.Empty;
                }

                // Type and family names are joined and upper-cased. An element that is not a
                // family instance gives " ", which returns 0.
                string haystack = (typeName + " " + famName).ToUpperInvariant();
                if (string.IsNullOrWhiteSpace(haystack)) return 0;

                // The tests run in order, so a name with "PAIR" returns 2 even if it also holds a
                // number pattern.
                if (haystack.Contains("PAIR")) return 2;
                if (haystack.Contains("TRIANGLE") || haystack.Contains("3-PILE")) return 3;

                // "with N x ..." pattern.
                var with = System.Text.RegularExpressions.Regex.Match(
                    haystack, @"WITH\s+(\d+)\s*[X×]");
                // Example: "CAP WITH 3X SHORT PILES" gives 3; values of 7 or more are rejected.
                if (with.Success && int.TryParse(with.Groups[1].Value, out int cWith)
                    && cWith >= 1 && cWith <= 6) return cWith;

                // "N-pile" standalone.
                var standalone = System.Text.RegularExpressions.Regex.Match(haystack, @"(\d+)\s*-\s*PILE");
                // Example: "4 - PILE CAP" gives 4.
                if (standalone.Success && int.TryParse(standalone.Groups[1].Value, out int cSa)
                    && cSa >= 1 && cSa <= 6) return cSa;

                return 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Order: wall-foundation host types give Strip; a Floor in the foundation category gives
        /// Raft; a family instance with piles below, or whose names mention pile or cap, gives
        /// PileCap; other family instances give Pad; everything else gives Default.
        /// </summary>
        public static RenvaRix.Core.Models.FoundationSubtype ClassifyFoundation(Element elem)
        {
            if (elem == null) return RenvaRix.Core.Models.FoundationSubtype.Default;

            // Revit wall foundation hosts are strips.
            string typeName = elem.GetType().Name;
            // Checked by runtime type name.
            if (typeName == "WallFoundation" || typeName == "ContFooting")
                return RenvaRix.Core.Models.FoundationSubtype.Strip;

            // A Floor placed in the Structural Foundations category is a
            // foundation slab.
            if (elem is Floor floor)
            {
                // A Floor in any other category falls through to Default.
                if (floor.Category?.Id?.Value == (long)BuiltInCategory.OST_StructuralFoundation)
                    return RenvaRix.Core.Models.FoundationSubtype.Raft;
            }

            // Structure-driven pile cap detection first; the family/type name
            // is a tie-breaker for caps without pile elements below them.
            if (elem is FamilyInstance fi)
            {
                try
                {
                    var piles = ElementGeometryExtractor.FindPileElementsBelow(elem.Document, elem);
                    if (piles.Count >= 1)
                    {
                        Logger.Info($"ClassifyFoundation {elem.Id}: PileCap from GEOMETRY "
                            + $"({piles.Count} pile element(s) below cap).");
                        return RenvaRix.Core.Models.FoundationSubtype.PileCap;
                    }
                }
                catch { }

                // With no pile elements found, any family or type name containing "pile" or "cap"
                // still marks a pile cap.
                string fname = fi.Symbol?.FamilyName?.ToLowerInvariant() ?? string.Empty;
                string sname = fi.Symbol?.Name?.ToLowerInvariant()       ?? string.Empty;
                if (fname.Contains("pile") || sname.Contains("pile") ||
                    fname.Contains("cap")  || sname.Contains("cap"))
                {
                    Logger.Info($"ClassifyFoundation {elem.Id}: PileCap from NAME "
                        + $"(no pile elements found below the cap).");
                    return RenvaRix.Core.Models.FoundationSubtype.PileCap;
                }
                // A family instance with no pile evidence is a pad.
                return RenvaRix.Core.Models.FoundationSubtype.Pad;
            }
            return RenvaRix.Core.Models.FoundationSubtype.Default;
        }

        /// <summary>
        /// Find pile centroids (plan, feet) from the cap's own geometry:
        ///  1. vertical cylindrical faces,
        ///  2. horizontal circular arc edges (when fewer than expected),
        ///  3. for 3-pile caps, positions derived from the plan outline.
        /// Near-coincident centres (within 100mm) are merged.
        /// </summary>
        public static List<XYZ> FindPileCentroids(Element pileCap, int expectedCount = 0)
        {
            // Centres are plan positions in feet with Z set to 0.
            var centres = new List<XYZ>();
            if (pileCap == null) return centres;

            // Diagnostic counters for the summary log.
            int dbgSolids = 0, dbgFaces = 0, dbgCyl = 0, dbgVert = 0;
            int dbgArcEdges = 0, dbgHorizArcs = 0;

            try
            {
                // Coarse detail without hidden objects; CountBundledPileShafts probes richer
                // levels.
                var opt = new Autodesk.Revit.DB.Options
                {
                    ComputeReferences        = false,
                    IncludeNonVisibleObjects = false,
                    DetailLevel              = ViewDetailLevel.Coarse,
                };
                var geom = pileCap.get_Geometry(opt);
                if (geom == null)
                {
                    Logger.Warn($"FindPileCentroids: cap {pileCap.Id} returned no geometry");
                    return centres;
                }

                var bbAll = pileCap.get_BoundingBox(null);
                if (bbAll == null) return centres;
                double capTopZ = bbAll.Max.Z;       // ft
                double zPileTest = capTopZ - 1.5;   // 1.5 ft below the cap top

                // Strategy 1: walk cap geometry tree, collect cylindrical faces
                foreach (var topGeom in geom)
                {
                    // Strategy 1 walks top-level instances and one nested level. Nested
                    // GeometryElements are scanned without further descent.
                    if (topGeom is GeometryInstance gi)
                    {
                        var inst = gi.GetInstanceGeometry();
                        if (inst != null) ScanGeometryForCylinders(inst, zPileTest, centres, ref dbgSolids, ref dbgFaces, ref dbgCyl, ref dbgVert);
                        // Walk further into nested GeometryInstance
                        if (inst != null)
                            foreach (var gi2 in inst)
                                if (gi2 is GeometryInstance gi3)
                                {
                                    var inst2 = gi3.GetInstanceGeometry();
                                    if (inst2 != null) ScanGeometryForCylinders(inst2, zPileTest, centres, ref dbgSolids, ref dbgFaces, ref dbgCyl, ref dbgVert);
                                }
                    }
                    else if (topGeom is Solid sTop)
                    {
                        ScanSolidForCylinders(sTop, zPileTest, centres, ref dbgSolids, ref dbgFaces, ref dbgCyl, ref dbgVert);
                    }
                    else if (topGeom is GeometryElement geTop)
                    {
                        ScanGeometryForCylinders(geTop, zPileTest, centres, ref dbgSolids, ref dbgFaces, ref dbgCyl, ref dbgVert);
                    }
                }

                // Strategy 2: horizontal circular arc edges.
                if (centres.Count < expectedCount)
                {
                    // With the default expectedCount of 0, only strategy 1 runs. Arc centres go
                    // into the same list, and duplicates across strategies are removed later.
                    foreach (var topGeom in geom)
                    {
                        if (topGeom is GeometryInstance gi)
                        {
                            var inst = gi.GetInstanceGeometry();
                            if (inst != null) ScanGeometryForHorizontalArcs(inst, centres, ref dbgArcEdges, ref dbgHorizArcs);
                            if (inst != null)
                                foreach (var gi2 in inst)
                                    if (gi2 is GeometryInstance gi3)
                                    {
                                        var inst2 = gi3.GetInstanceGeometry();
                                        if (inst2 != null) ScanGeometryForHorizontalArcs(inst2, centres, ref dbgArcEdges, ref dbgHorizArcs);
                                    }
                        }
                        else if (topGeom is Solid sTop2)
                        {
                            ScanSolidForHorizontalArcs(sTop2, centres, ref dbgArcEdges, ref dbgHorizArcs);
                        }
                        else if (topGeom is GeometryElement geTop2)
                        {
                            ScanGeometryForHorizontalArcs(geTop2, centres, ref dbgArcEdges, ref dbgHorizArcs);
                        }
                    }
                }

                // Strategy 3: outline-derived centres for 3-pile caps whose
                // family has no cylinders or arcs. Two piles sit inside the ends
                // of the longest horizontal edge, the third inside the next one.
                if (centres.Count < expectedCount && expectedCount == 3)
                {
                    try
                    {
                        // Needs at least 5 outline vertices.
                        var outline = FindCapPlanOutlineXY(pileCap);
                        if (outline != null && outline.Count >= 5)
                        {
                            // 500 mm unless a "DDDØ" or "DDDDØ" pattern in the type or family name
                            // gives the diameter.
                            double pileDia = 500.0;   // default pile diameter
                            try
                            {
                                if (pileCap is FamilyInstance fi)
                                {
                                    var m = System.Text.RegularExpressions.Regex.Match(
                                        fi.Symbol?.Name + " " + fi.Symbol?.FamilyName, @"(\d{3,4})\s*[Øø]");
                                    if (m.Success
                                        && double.TryParse(m.Groups[1].Value,
                                            System.Globalization.NumberStyles.Float,
                                            System.Globalization.CultureInfo.InvariantCulture,
                                            out double pd))
                                        pileDia = pd;
                                }
                            }
                            catch { }

                            // Example: a 600 mm pile gives an offset of 300 + 150 = 450 mm, about
                            // 1.476 ft.
                            double offsetMm = pileDia / 2.0 + 150.0;     // 150mm clearance from edge
                            double offsetFt = offsetMm / FtToMm;

                            // Horizontal (constant-Y) edges, longest first.
                            var vEdgeMids = new List<(int idxA, double len, double c, double lo, double hi)>();
                            // Here "horizontal" means constant Y within 0.05 ft (about 15 mm),
                            // i.e. plan edges along X; edges shorter than 0.1 ft are ignored.
                            for (int i = 0; i < outline.Count; i++)
                            {
                                int j = (i + 1) % outline.Count;
                                double dy = outline[j].Y - outline[i].Y;
                                if (Math.Abs(dy) > 5e-2) continue;   // not horizontal
                                double dx = outline[j].X - outline[i].X;
                                double len = Math.Abs(dx);
                                if (len < 1e-1) continue;            // degenerate
                                double xMin = Math.Min(outline[i].X, outline[j].X);
                                double xMax = Math.Max(outline[i].X, outline[j].X);
                                vEdgeMids.Add((i, len, outline[i].Y, xMin, xMax));
                            }
                            // Longest edge first.
                            vEdgeMids.Sort((a, b) => b.len.CompareTo(a.len));
                            if (vEdgeMids.Count >= 1)
                            {
                                // Centroid of the outline.
                                double cx = 0, cy = 0;
                                // The centroid is the average of the vertices, not the area
                                // centroid.
                                foreach (var p in outline) { cx += p.X; cy += p.Y; }
                                cx /= outline.Count; cy /= outline.Count;

                                // Each vertex is moved offsetFt straight toward the centroid.
                                Action<int> addOffsetVertex = vi =>
                                {
                                    double vx = outline[vi].X, vy = outline[vi].Y;
                                    // direction from vertex towards the centroid
                                    double ux = cx - vx, uy = cy - vy;
                                    double mag = Math.Sqrt(ux * ux + uy * uy);
                                    if (mag < 1e-6) return;
                                    double pcx = vx + (ux / mag) * offsetFt;
                                    double pcy = vy + (uy / mag) * offsetFt;
                                    centres.Add(new XYZ(pcx, pcy, 0));
                                };
                                // A midpoint is moved offsetFt in Y toward the centroid's side of
                                // the edge.
                                Action<double, double, double> addOffsetMidpoint = (xMin, xMax, y) =>
                                {
                                    double midX = (xMin + xMax) / 2.0;
                                    double sign = (cy - y) >= 0 ? 1.0 : -1.0;
                                    double pcy = y + sign * offsetFt;
                                    centres.Add(new XYZ(midX, pcy, 0));
                                };

                                // Both ends of the longest X-parallel edge get a pile.
                                var e0 = vEdgeMids[0];
                                int i0 = e0.idxA;
                                int i1 = (e0.idxA + 1) % outline.Count;
                                addOffsetVertex(i0);
                                addOffsetVertex(i1);

                                // The third pile comes from the midpoint of the second-longest
                                // such edge.
                                if (vEdgeMids.Count >= 2)
                                {
                                    var e1 = vEdgeMids[1];
                                    addOffsetMidpoint(e1.lo, e1.hi, e1.c);
                                }
                                else
                                {
                                    // Single edge: third pile at the vertex farthest
                                    // (in Y) from the long edge.
                                    int idx0 = -1;
                                    // The vertex farthest in Y from the long edge gets the third
                                    // pile.
                                    double maxD = -1;
                                    double y0 = outline[i0].Y;
                                    for (int i = 0; i < outline.Count; i++)
                                    {
                                        if (i == i0 || i == i1) continue;
                                        double d = Math.Abs(outline[i].Y - y0);
                                        if (d > maxD) { maxD = d; idx0 = i; }
                                    }
                                    if (idx0 >= 0) addOffsetVertex(idx0);
                                }

                                // The logged count includes any centres already found by
                                // strategies 1 and 2.
                                Logger.Info($"FindPileCentroids: cap {pileCap.Id} Strategy 3 (outline-derived from {outline.Count}-vert) "
                                    + $"added {centres.Count} centres assuming pileDia={pileDia:F0}mm offset={offsetMm:F0}mm");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn($"FindPileCentroids: cap {pileCap.Id} Strategy 3 threw: {ex.Message}");
                    }
                }

                // Dedupe near-coincident primitives (each pile exposes several
                // cylindrical faces / arc centres).
                const double dedupTolFt = 100.0 / FtToMm;
                // Dedupe uses a 100 mm square window; the first point of each cluster is kept.
                var unique = new List<XYZ>();
                foreach (var c in centres)
                {
                    bool dup = false;
                    foreach (var u in unique)
                    {
                        if (Math.Abs(c.X - u.X) < dedupTolFt && Math.Abs(c.Y - u.Y) < dedupTolFt) { dup = true; break; }
                    }
                    if (!dup) unique.Add(c);
                }

                // Sort so legend numbering is deterministic — Y asc, then X asc.
                unique.Sort((a, b) => { var byY = a.Y.CompareTo(b.Y); return byY != 0 ? byY : a.X.CompareTo(b.X); });
                Logger.Info($"FindPileCentroids: cap {pileCap.Id} scanned "
                    + $"solids={dbgSolids} faces={dbgFaces} cylFaces={dbgCyl} vertCyl={dbgVert} "
                    + $"arcEdges={dbgArcEdges} horizArcs={dbgHorizArcs} "
                    + $"→ {unique.Count} unique centres (expected={expectedCount})");
                // Only a warning; the short list is returned as it is.
                if (unique.Count < expectedCount)
                {
                    Logger.Warn($"FindPileCentroids: cap {pileCap.Id} detected ONLY {unique.Count}/{expectedCount} piles. "
                        + "Family geometry has no cylindrical faces and no horizontal arc edges. "
                        + "Engine will use bbox-derived fallback; user can override via dialog pile-position inputs.");
                }
                return unique;
            }
            catch (Exception ex)
            {
                Logger.Warn($"FindPileCentroids: cap {pileCap.Id} exception: {ex.Message}");
                // On an exception, the raw list without deduplication is returned.
                return centres;
            }
        }

        // Family instances nest their geometry inside a GeometryInstance, so
        // callers descend into instances before using these helpers.

        private static void ScanGeometryForCylinders(GeometryElement g,
            double zPileTest,
            List<XYZ> centres,
            ref int solidsSeen, ref int facesSeen, ref int cylSeen, ref int vertCyl)
        {
            // Only direct Solid children of g are scanned; instances inside g are not descended
            // here.
            foreach (var geo in g)
            {
                if (geo is Solid s) ScanSolidForCylinders(s, zPileTest, centres, ref solidsSeen, ref facesSeen, ref cylSeen, ref vertCyl);
            }
        }

        private static void ScanSolidForCylinders(Solid s,
            double zPileTest,
            List<XYZ> centres,
            ref int solidsSeen, ref int facesSeen, ref int cylSeen, ref int vertCyl)
        {
            if (s == null) return;
            if (s.Volume < 1e-9) return;
            // Counts only solids with real volume.
            solidsSeen++;
            try
            {
                foreach (Face f in s.Faces)
                {
                    facesSeen++;
                    if (!(f is CylindricalFace cf)) continue;
                    cylSeen++;
                    var axis = cf.Axis;
                    if (axis == null) continue;
                    // An axis with |Z| ≥ 0.9 lies within about 25.8° of vertical.
                    if (Math.Abs(axis.Z) < 0.9) continue;  // vertical-axis cylinder only
                    vertCyl++;
                    var o = cf.Origin;
                    if (o == null) continue;
                    // The plan position of the face origin becomes the candidate centre; Z is
                    // dropped.
                    centres.Add(new XYZ(o.X, o.Y, 0));
                }
            }
            catch { }        // swallow geometry-API exceptions on weird faces
        }

        /// <summary>
        /// Scan a GeometryElement's solids for horizontal circular arc edges
        /// (arc normal within ~25° of vertical, radius 0.15–5 ft); each arc
        /// centre is a candidate pile centre.
        /// </summary>
        private static void ScanGeometryForHorizontalArcs(GeometryElement g,
            List<XYZ> centres,
            ref int arcEdgesSeen, ref int horizArcsSeen)
        {
            // Only direct Solid children are scanned, as in ScanGeometryForCylinders.
            foreach (var geo in g)
            {
                if (geo is Solid s) ScanSolidForHorizontalArcs(s, centres, ref arcEdgesSeen, ref horizArcsSeen);
            }
        }

        private static void ScanSolidForHorizontalArcs(Solid s,
            List<XYZ> centres,
            ref int arcEdgesSeen, ref int horizArcsSeen)
        {
            if (s == null) return;
            if (s.Volume < 1e-9) return;
            try
            {
                foreach (Edge edge in s.Edges)
                {
                    var curve = edge.AsCurve();
                    if (curve == null) continue;
                    // Only Arc edges are used; lines and splines are skipped.
                    if (!(curve is Arc arc)) continue;
                    arcEdgesSeen++;
                    var normal = arc.Normal;
                    if (normal == null || Math.Abs(normal.Z) < 0.9) continue;
                    horizArcsSeen++;
                    var centre = arc.Center;
                    if (centre == null) continue;
                    double radius = arc.Radius;
                    // 0.15–5 ft is about 46–1524 mm; arcs outside that range are ignored.
                    if (radius < 0.15 || radius > 5.0) continue;
                    centres.Add(new XYZ(centre.X, centre.Y, 0));
                }
            }
            catch { }
        }

        /// <summary>
        /// Find the largest horizontal planar face of the cap geometry and
        /// return its outer-loop vertices (feet), deduplicated within 5mm and
        /// ordered counter-clockwise. Descends two levels of GeometryInstance.
        /// Returns an empty list when no usable face is found.
        /// </summary>
        public static List<XYZ> FindCapPlanOutlineXY(Element pileCap)
        {
            // Returns an empty list on null input, missing geometry, no horizontal face, or any
            // exception.
            var pts = new List<XYZ>();
            if (pileCap == null) return pts;

            int dbgSolids = 0, dbgPlanarFaces = 0, dbgHorizFaces = 0;

            try
            {
                var opt = new Autodesk.Revit.DB.Options
                {
                    ComputeReferences        = false,
                    IncludeNonVisibleObjects = false,
                    DetailLevel              = ViewDetailLevel.Coarse,
                };
                var geom = pileCap.get_Geometry(opt);
                if (geom == null)
                {
                    Logger.Warn($"FindCapPlanOutlineXY: cap {pileCap.Id} returned no geometry");
                    return pts;
                }

                // The best face so far is shared by reference across the scanners.
                Face bestFace = null;
                double bestArea = 0;
                double bestZ = 0;

                // Two instance levels plus top-level solids and GeometryElements, as in
                // FindPileCentroids.
                foreach (var topGeom in geom)
                {
                    if (topGeom is GeometryInstance gi)
                    {
                        var inst = gi.GetInstanceGeometry();
                        if (inst != null)
                            ScanForLargestHorizFace(inst, ref bestFace, ref bestArea, ref bestZ,
                                ref dbgSolids, ref dbgPlanarFaces, ref dbgHorizFaces);
                        // One more level.
                        if (inst != null)
                            foreach (var gi2 in inst)
                                if (gi2 is GeometryInstance gi3)
                                {
                                    var inst2 = gi3.GetInstanceGeometry();
                                    if (inst2 != null)
                                        ScanForLargestHorizFace(inst2, ref bestFace, ref bestArea, ref bestZ,
                                            ref dbgSolids, ref dbgPlanarFaces, ref dbgHorizFaces);
                                }
                    }
                    else if (topGeom is Solid sTop)
                    {
                        ScanSolidForLargestHorizFace(sTop, ref bestFace, ref bestArea, ref bestZ,
                            ref dbgSolids, ref dbgPlanarFaces, ref dbgHorizFaces);
                    }
                    else if (topGeom is GeometryElement geTop)
                    {
                        ScanForLargestHorizFace(geTop, ref bestFace, ref bestArea, ref bestZ,
                            ref dbgSolids, ref dbgPlanarFaces, ref dbgHorizFaces);
                    }
                }

                if (bestFace == null)
                {
                    Logger.Warn($"FindCapPlanOutlineXY: cap {pileCap.Id} no horizontal face found "
                        + $"(solids={dbgSolids} planarFaces={dbgPlanarFaces} horiz={dbgHorizFaces})");
                    return pts;
                }

                var loops = bestFace.EdgeLoops;
                if (loops == null || loops.Size == 0)
                {
                    Logger.Warn($"FindCapPlanOutlineXY: cap {pileCap.Id} face has no edge loops");
                    return pts;
                }
                // Only loop 0 is read; other loops contribute no vertices.
                var outer = loops[0];
                if (outer == null || outer.Size == 0)
                {
                    Logger.Warn($"FindCapPlanOutlineXY: cap {pileCap.Id} outer loop empty");
                    return pts;
                }

                // Each edge contributes its start point, so an arc edge becomes a straight chord
                // between its ends.
                foreach (Autodesk.Revit.DB.Edge e in outer)
                {
                    var curve = e.AsCurve();
                    if (curve == null) continue;
                    pts.Add(curve.GetEndPoint(0));
                }

                // Dedupe near-coincident vertices.
                var dedup = new List<XYZ>();
                // Vertices within 5 mm (about 0.0164 ft) in both X and Y are merged, keeping the
                // first.
                const double tol = 5.0 / FtToMm;   // 5mm in ft
                foreach (var p in pts)
                {
                    bool dup = false;
                    foreach (var u in dedup)
                    {
                        if (Math.Abs(p.X - u.X) < tol && Math.Abs(p.Y - u.Y) < tol) { dup = true; break; }
                    }
                    if (!dup) dedup.Add(p);
                }

                // Ensure counter-clockwise order.
                double area2 = 0;
                // Shoelace sum: twice the signed area, positive for counter-clockwise order.
                // Example: (0,0), (1,0), (1,1), (0,1) gives 0 + 1 + 1 + 0 = 2, already
                // counter-clockwise.
                for (int i = 0; i < dedup.Count; i++)
                {
                    var a = dedup[i];
                    var b = dedup[(i + 1) % dedup.Count];
                    area2 += a.X * b.Y - b.X * a.Y;
                }
                // A clockwise loop is reversed in place.
                if (area2 < 0) dedup.Reverse();

                Logger.Info($"FindCapPlanOutlineXY: cap {pileCap.Id} extracted "
                    + $"{dedup.Count}-vertex outline (face area={bestArea:F2} ft², z={bestZ:F2} ft)");
                return dedup;
            }
            catch (Exception ex)
            {
                Logger.Warn($"FindCapPlanOutlineXY: cap {pileCap.Id} exception: {ex.Message}");
                return pts;
            }
        }

        /// <summary>
        /// Only direct Solid children of g are scanned.
        /// </summary>
        private static void ScanForLargestHorizFace(GeometryElement g,
            ref Face bestFace, ref double bestArea, ref double bestZ,
            ref int solidsSeen, ref int planarFacesSeen, ref int horizFacesSeen)
        {
            foreach (var geo in g)
            {
                if (geo is Solid s)
                    ScanSolidForLargestHorizFace(s, ref bestFace, ref bestArea, ref bestZ,
                        ref solidsSeen, ref planarFacesSeen, ref horizFacesSeen);
            }
        }

        private static void ScanSolidForLargestHorizFace(Solid s,
            ref Face bestFace, ref double bestArea, ref double bestZ,
            ref int solidsSeen, ref int planarFacesSeen, ref int horizFacesSeen)
        {
            if (s == null) return;
            if (s.Volume < 1e-9) return;
            solidsSeen++;
            try
            {
                foreach (Face f in s.Faces)
                {
                    if (!(f is PlanarFace pf)) continue;
                    planarFacesSeen++;

                    var n = pf.FaceNormal;
                    if (n == null) continue;
                    // |normal Z| ≥ 0.99 accepts faces pointing up or down within about 8°.
                    if (Math.Abs(n.Z) < 0.99) continue;         // horizontal only
                    horizFacesSeen++;

                    // Example: a prism's top and bottom faces have equal area; the higher one
                    // wins, so the outline comes from the top face.
                    double area = f.Area;
                    double faceZ = pf.Origin.Z;
                    // Largest area wins; tie-break by highest Z (top face over bottom face).
                    if (area > bestArea + 1e-6
                        || (Math.Abs(area - bestArea) < 1e-6 && faceZ > bestZ))
                    {
                        bestFace = pf;
                        bestArea = area;
                        bestZ = faceZ;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Result holder filled by GetWallAboveSummary; lengths are in mm.
        /// </summary>
        public class WallAboveSummary
        {
            public double ThicknessMm;
            public double LengthMm;
            public double HeightMm;
            /// <summary>
            /// 2 when the wall is 250 mm or thicker, otherwise 1.
            /// </summary>
            public int SuggestedLayers;
        }

        /// <summary>
        /// Result holder filled by SummariseColumnAbove; lengths are in mm and bar diameters in
        /// whole mm.
        /// </summary>
        public class ColumnAboveSummary
        {
            public double WidthMm;
            public double DepthMm;
            public int MainBarDiaMm;
            /// <summary>
            /// The total of all counted V bars when rebar was found; otherwise the parameter value,
            /// or 0.
            /// </summary>
            public int MainBarCount;
            public int MiddleBarCountLong;
            public int MiddleBarCountShort;
            public int MiddleBarDiaMm;
            public bool IsCircular;
        }
    }
}
