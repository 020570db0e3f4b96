/*
 * Places two kinds of wall rebar in a Revit document: web lacers that run along the wall axis in
 * horizontal rows, and boundary-element verticals at one wall end on both faces. Both methods work
 * in a wall frame given by the caller (axis origin p0Axis, axisDir, thickDir, axis length,
 * thickness and cover cv). They convert the millimetre fields of the bar definition to feet with
 * MM2FT and collect the ids of every element they create into a list they return. Each method
 * tries a shape-driven bar first, logs and deletes it on failure, and falls back to a curve-based
 * bar. Where possible the first bar is turned into a set with SetLayoutAsNumberWithSpacing; when
 * that fails, the remaining bars are created one by one.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RenvaRix.Core.Models;

namespace RenvaRix.Revit.Creation;

/// <summary>
/// Creates native Revit Rebar elements from RebarDefinition records.
/// </summary>
public partial class RebarCreator
{
    /// <summary>
    /// Wall web lacers: horizontal legs along the wall axis, one per row, with an
    /// optional crank (SC-37 or a two-segment polyline) into the wall thickness at the
    /// end the leg starts from. Rows may be limited to a vertical band and clipped per
    /// row against sloped soffit / top bands.
    /// </summary>
    private IReadOnlyList<ElementId> PlaceWallWebLacer(
        RebarDefinition bar, RebarBarType bType, Autodesk.Revit.DB.Wall wallHost,
        Ctx ctx, Dictionary<string, RebarShape> shapes, double cv,
        XYZ axisDir, XYZ thickDir, double axisLen, double thickness,
        XYZ p0Axis, bool isFace1)
    {
        // The count is clamped to at least 1, so a zero or negative Count still asks for one row.
        int count = Math.Max(1, bar.Count);
        // Spacing from the `@ YYY` token; falls back to 0.65 ft.
        double spacingFt = bar.Spacing > 0 ? bar.Spacing * MM2FT : 0.65;

        // Rows are measured upwards from this height, one cover above the bottom of the ctx box.
        double yMin = ctx.Min.Z + cv;
        // Distance from the wall centreline to the cover line on either face, across the
        // thickness.
        double tHalf = thickness / 2.0 - cv;
        // A null mark is treated as empty. Marks starting "H-CENTRE" put the lacer on the
        // centreline (hookY 0) instead of a face.
        bool centreHooks = (bar.BarMark ?? "").StartsWith("H-CENTRE");
        // Face 1 sits at -tHalf along thickDir and face 2 at +tHalf.
        double hookY = centreHooks ? 0.0 : (isFace1 ? -tHalf : +tHalf);
        double crankInFt = (bar.B > 0 ? bar.B : 80.0) * MM2FT;
        double endClear = cv;

        // Configured long leg length, limited to what fits along the wall.
        double ilLongFt = (bar.A > 0 ? bar.A : 2200.0) * MM2FT;
        // Example: axisLen 2.0 ft and cv 0.15 ft give 1.7 ft, so any longer configured leg is cut
        // to 1.7 ft. A very short wall still allows 0.3 ft.
        double maxLegFt = Math.Max(0.3, axisLen - 2.0 * endClear);
        if (ilLongFt > maxLegFt) ilLongFt = maxLegFt;

        // Ids of every lacer created, in creation order; this list is the method's result.
        var placed = new List<ElementId>();

        // sh37 stays null when the dictionary has no "37" entry, which sends every cranked lacer
        // to the polyline fallback in CreateLacer.
        shapes.TryGetValue("37", out var sh37);

        // Crank points into the wall thickness (towards the centre for H-CENTRE marks).
        XYZ crankDir = centreHooks ? thickDir : -Math.Sign(hookY) * thickDir;

        // zOff is relative to p0Axis.Z, which is why every caller subtracts p0Axis.Z from an
        // absolute row height.
        XYZ RowPoint(double u, double zOff) =>
            p0Axis + axisDir * u + thickDir * hookY + new XYZ(0, 0, zOff);

        // Builds one lacer at origin with a leg of legFt along longDir. When a crank is wanted and
        // the SC-37 shape exists, it tries a shape-driven bar first. Otherwise, or after a
        // failure, it draws a free polyline. Returns null only if the fallback MakeBar yields
        // null.
        Rebar? CreateLacer(XYZ origin, XYZ longDir, double legFt, bool doCrank)
        {
            Rebar? lacer = null;
            if (doCrank && sh37 != null)
            {
                try
                {
                    // The bar is created at origin with longDir and crankDir as its axes.
                    // ScaleToBox then stretches it to the leg length along longDir and the crank
                    // length along crankDir.
                    lacer = Rebar.CreateFromRebarShape(_doc, sh37, bType, wallHost, origin, longDir, crankDir);
                    if (lacer != null)
                        lacer.GetShapeDrivenAccessor().ScaleToBox(origin, longDir * legFt, crankDir * crankInFt);
                }
                catch (Exception ex)
                {
                    Logger.Warn("PlaceWallWebLacer (" + MarkOf(bar) + "): " + ex.Message);
                    // Deletes the half-made element so that the polyline fallback below does not
                    // leave two bars in the same place.
                    if (lacer != null) { try { _doc.Delete(lacer.Id); } catch { } }
                    lacer = null;
                }
            }
            if (lacer == null)
            {
                XYZ legEnd = origin + longDir * legFt;
                var curves = new List<Curve>();
                if (doCrank)
                    curves.Add(Line.CreateBound(origin + crankDir * crankInFt, origin));
                curves.Add(Line.CreateBound(origin, legEnd));
                // A BasisZ normal is used because every segment lies in the horizontal plane of
                // the row.
                lacer = MakeBar(wallHost, bType, null, curves, XYZ.BasisZ);
            }
            return lacer;
        }

        // Places the first bar of a group of setRows rows and tries to make it a set at spacingFt.
        // If the layout throws, the other rows are created as separate bars. With spacing at or
        // below MIN_L, laidOut stays true and only the first bar is placed.
        void PlaceLacerSet(XYZ origin0, XYZ longDir, double legFt, bool doCrank, int setRows)
        {
            // Legs shorter than MIN_L are not placed at all.
            if (legFt < MIN_L) return;
            var first = CreateLacer(origin0, longDir, legFt, doCrank);
            if (first == null) return;
            Tag(first, bar);
            placed.Add(first.Id);

            bool laidOut = true;
            if (setRows > 1 && spacingFt > MIN_L)
            {
                try
                {
                    var accessor = first.GetShapeDrivenAccessor();
                    // barsOnNormalSide follows the sign of the normal's Z. Whichever way the
                    // normal points, the set therefore grows upwards from the first bar, matching
                    // the upward fallback rows.
                    bool flip = accessor.Normal.Z >= 0;
                    // includeFirst and includeLast are both true, so the set holds exactly setRows
                    // bars.
                    accessor.SetLayoutAsNumberWithSpacing(setRows, spacingFt, flip, true, true);
                }
                catch (Exception ex)
                {
                    laidOut = false;
                    Logger.Warn("PlaceWallWebLacer set layout failed (" + MarkOf(bar) + "): " + ex.Message);
                }
            }
            if (!laidOut)
            {
                // Fall back to one bar per row.
                for (int k = 1; k < setRows; k++)
                {
                    // Row k is raised by k spacings from the first row, the same positions the set
                    // layout would give.
                    var extra = CreateLacer(origin0 + new XYZ(0, 0, k * spacingFt), longDir, legFt, doCrank);
                    if (extra != null)
                    {
                        Tag(extra, bar);
                        placed.Add(extra.Id);
                    }
                }
            }
        }

        // Rows that fit in the wall height, then limited to the bar's own V band.
        int maxRows = count;
        if (spacingFt > MIN_L)
        {
            // Counts the whole spacings between the first row and one cover below the box top.
            // Example: a 2.0 ft range with 0.65 ft spacing gives fit 3, so up to 4 rows, never
            // more than count.
            int fit = (int)Math.Floor((ctx.Max.Z - cv - yMin) / spacingFt);
            maxRows = Math.Max(1, Math.Min(count, fit + 1));
        }
        // A missing band end becomes infinite, which leaves that side unlimited. The band is
        // compared with the same absolute z as yMin.
        double bandLo = bar.WallVBottomMm.HasValue ? bar.WallVBottomMm.Value * MM2FT : double.NegativeInfinity;
        double bandHi = bar.WallVTopMm.HasValue ? bar.WallVTopMm.Value * MM2FT : double.PositiveInfinity;
        int firstRow = 0;
        int lastRow = maxRows - 1;
        if (spacingFt > MIN_L)
        {
            if (!double.IsNegativeInfinity(bandLo))
                firstRow = Math.Max(0, (int)Math.Ceiling((bandLo - yMin) / spacingFt - 1e-6));
            if (!double.IsPositiveInfinity(bandHi))
                lastRow = Math.Min(firstRow + maxRows - 1, (int)Math.Floor((bandHi - yMin) / spacingFt + 1e-6));
        }
        // An empty band ends the method with an empty list after logging.
        if (lastRow < firstRow)
        {
            Logger.Info($"PlaceWallWebLacer: {MarkOf(bar)} no rows in band " + $"[{bar.WallVBottomMm}..{bar.WallVTopMm}] — skipped");
            return placed;
        }
        int rows = lastRow - firstRow + 1;
        // Height of the first row relative to p0Axis.Z, in the form RowPoint expects.
        double z0 = yMin + firstRow * spacingFt - p0Axis.Z;

        // Soffit / top bands (V in mm, U in ft along the axis).
        bool hasSoffit = bar.WallSoffitV0Mm.HasValue && bar.WallSoffitV1Mm.HasValue;
        // A band exists only when both of its V ends are given. Missing U ends default to the
        // whole axis, 0 to axisLen.
        bool hasTop = bar.WallTopV0Mm.HasValue && bar.WallTopV1Mm.HasValue;
        // V values stay in millimetres and U values are converted to feet. The clip below
        // therefore converts each row height to millimetres before comparing it with V.
        double soffitV0 = hasSoffit ? bar.WallSoffitV0Mm!.Value : 0.0;
        double soffitV1 = hasSoffit ? bar.WallSoffitV1Mm!.Value : 0.0;
        double soffitU0 = bar.WallSoffitU0Mm.HasValue ? bar.WallSoffitU0Mm.Value * MM2FT : 0.0;
        double soffitU1 = bar.WallSoffitU1Mm.HasValue ? bar.WallSoffitU1Mm.Value * MM2FT : axisLen;
        double topV0 = hasTop ? bar.WallTopV0Mm!.Value : 0.0;
        double topV1 = hasTop ? bar.WallTopV1Mm!.Value : 0.0;
        double topU0 = bar.WallTopU0Mm.HasValue ? bar.WallTopU0Mm.Value * MM2FT : 0.0;
        double topU1 = bar.WallTopU1Mm.HasValue ? bar.WallTopU1Mm.Value * MM2FT : axisLen;

        // Clips one row's [uLo..uHi] against the soffit and top bands; false = row dropped.
        bool ClipRowToBands(double rowZ, ref double uLo, ref double uHi)
        {
            // The soffit is a lower boundary line from (U0,V0) to (U1,V1) and the top band is an
            // upper one. A row lying wholly outside a band is dropped, and a row inside a band's V
            // range is cut where the line reaches the row height. Any row whose remaining span is
            // MIN_L or less is also dropped.
            bool keep = true;
            if (hasSoffit)
            {
                // The row height less cover, in millimetres, is what is checked against the
                // soffit.
                double rowMm = (rowZ - cv) / MM2FT;
                if (Math.Abs(soffitV1 - soffitV0) < 1e-6)
                {
                    // Flat soffit: the row is kept only when the soffit is at or below it.
                    if (soffitV0 > rowMm + 1e-6) keep = false;
                }
                else
                {
                    double vLo = Math.Min(soffitV0, soffitV1);
                    double vHi = Math.Max(soffitV0, soffitV1);
                    if (rowMm < vLo - 1e-6)
                    {
                        // The row lies wholly below the sloped soffit.
                        keep = false;
                    }
                    else if (rowMm < vHi - 1e-6)
                    {
                        double uSpan = soffitU1 - soffitU0;
                        double uCut = Math.Abs(uSpan) < 1e-9
                            ? soffitU0
                            : soffitU0 + (rowMm - soffitV0) / (soffitV1 - soffitV0) * uSpan;
                        if (uCut < soffitU0) uCut = soffitU0;
                        if (uCut > soffitU1) uCut = soffitU1;
                        // When the soffit rises with U, the part of the row beyond uCut is under
                        // it, so uHi drops to the cut. When it falls, uLo rises instead.
                        if (soffitV1 > soffitV0) uHi = Math.Min(uHi, uCut);
                        else uLo = Math.Max(uLo, uCut);
                    }
                }
            }
            if (keep && hasTop)
            {
                // For the top band the row height plus cover is used, so the bar keeps its cover
                // below the top.
                double rowMm = (rowZ + cv) / MM2FT;
                if (Math.Abs(topV1 - topV0) < 1e-6)
                {
                    // Flat top: the row is kept only when the top is at or above it.
                    if (topV0 < rowMm - 1e-6) keep = false;
                }
                else
                {
                    double vLo = Math.Min(topV0, topV1);
                    double vHi = Math.Max(topV0, topV1);
                    if (rowMm > vHi + 1e-6)
                    {
                        keep = false;
                    }
                    else if (rowMm > vLo + 1e-6)
                    {
                        double uSpan = topU1 - topU0;
                        double uCut = Math.Abs(uSpan) < 1e-9
                            ? topU0
                            : topU0 + (rowMm - topV0) / (topV1 - topV0) * uSpan;
                        if (uCut < topU0) uCut = topU0;
                        if (uCut > topU1) uCut = topU1;
                        // When the top rises with U, the row pokes above it at low U, so the start
                        // moves up to the cut. When the top falls, the end is cut instead.
                        if (topV1 > topV0) uLo = Math.Max(uLo, uCut);
                        else uHi = Math.Min(uHi, uCut);
                    }
                }
            }
            // This also drops rows whose cuts have left them too short or inverted.
            if (keep && uHi <= uLo + MIN_L) keep = false;
            return keep;
        }

        // A bar limited to its own U range along the wall.
        if (bar.WallUStartMm.HasValue && bar.WallUEndMm.HasValue)
        {
            // Bar limited to its own U range along the wall.
            double uStart = bar.WallUStartMm.Value * MM2FT;
            double uEnd = bar.WallUEndMm.Value * MM2FT;
            double uLen = uEnd - uStart;
            // The range counts as reaching a wall end when it lies within cover plus 0.001 ft of
            // it.
            bool atStart = uStart <= endClear + 0.001;
            bool atEnd = uEnd >= axisLen - endClear - 0.001;

            if (!hasSoffit && !hasTop)
            {
                XYZ origin;
                XYZ dir;
                bool crank;
                // The crank goes at the wall end the range reaches. A range reaching both ends is
                // cranked only at the start, and one reaching neither end is straight.
                if (atEnd && !atStart)
                {
                    origin = RowPoint(uEnd, z0);
                    dir = -axisDir;
                    crank = true;
                }
                else
                {
                    origin = RowPoint(uStart, z0);
                    dir = axisDir;
                    crank = atStart;
                }
                // The whole range becomes one set of rows. uLen is not limited by maxLegFt.
                PlaceLacerSet(origin, dir, uLen, crank, rows);
                Logger.Info($"PlaceWallWebLacer: {MarkOf(bar)} CLIP u[{bar.WallUStartMm}..{bar.WallUEndMm}] " + $"crank={(crank ? (atEnd && !atStart ? "end" : "start") : "none")} rows={rows}");
            }
            else
            {
                int kept = 0;
                int dropped = 0;
                // With bands present each row is clipped on its own, so its length can differ and
                // each row is a separate bar.
                for (int row = firstRow; row <= lastRow; row++)
                {
                    double rowZ = yMin + row * spacingFt;
                    double rowOff = rowZ - p0Axis.Z;
                    double uLo = uStart;
                    double uHi = uEnd;
                    if (!ClipRowToBands(rowZ, ref uLo, ref uHi))
                    {
                        dropped++;
                        continue;
                    }

                    // The row is cranked at the start only when it still begins at uStart and
                    // uStart is at the wall start.
                    bool crankStart = uLo <= uStart + 0.001 && atStart;
                    XYZ origin;
                    XYZ dir;
                    bool crank;
                    // The row is cranked at the end only when it still reaches uEnd at the wall
                    // end and has no start crank.
                    if (uHi >= uEnd - 0.001 && atEnd && !crankStart)
                    {
                        origin = RowPoint(uHi, rowOff);
                        dir = -axisDir;
                        crank = true;
                    }
                    else
                    {
                        origin = RowPoint(uLo, rowOff);
                        dir = axisDir;
                        crank = crankStart;
                    }
                    var lacer = CreateLacer(origin, dir, uHi - uLo, crank);
                    if (lacer != null)
                    {
                        Tag(lacer, bar);
                        placed.Add(lacer.Id);
                        kept++;
                    }
                }
                Logger.Info($"PlaceWallWebLacer: {MarkOf(bar)} CLIP u[{bar.WallUStartMm}..{bar.WallUEndMm}] " + $"raked — {kept} kept, {dropped} cut/dropped (rows={rows}).");
            }
        }
        else if (!hasSoffit && !hasTop)
        {
            // One cranked set from each wall end.
            XYZ startPt = RowPoint(endClear, z0);
            XYZ endPt = RowPoint(axisLen - endClear, z0);
            // With no U range and no bands, two opposite sets are placed, each ilLongFt long and
            // cranked at its own wall end. Their legs overlap in the middle when twice ilLongFt
            // exceeds the clear length.
            PlaceLacerSet(startPt, axisDir, ilLongFt, true, rows);
            PlaceLacerSet(endPt, -axisDir, ilLongFt, true, rows);
        }
        else
        {
            // With bands but no U range, each row is clipped over the full clear length.
            int fullRows = 0;
            int clipped = 0;
            for (int r = 0; r < rows; r++)
            {
                double rowZ = yMin + (firstRow + r) * spacingFt;
                double rowOff = rowZ - p0Axis.Z;
                double uLo = endClear;
                double uHi = axisLen - endClear;
                // Rows are clipped starting from the full clear length between the end covers.
                if (!ClipRowToBands(rowZ, ref uLo, ref uHi))
                {
                    clipped++;
                }
                else if (uLo <= endClear + 0.001 && uHi >= axisLen - endClear - 0.001)
                {
                    // Row untouched by the bands: one cranked bar from each end.
                    var startBar = CreateLacer(RowPoint(endClear, rowOff), axisDir, ilLongFt, true);
                    // A row that reaches both clear ends still gets the two opposite cranked
                    // lacers, each ilLongFt long.
                    if (startBar != null)
                    {
                        Tag(startBar, bar);
                        placed.Add(startBar.Id);
                    }
                    var endBar = CreateLacer(RowPoint(axisLen - endClear, rowOff), -axisDir, ilLongFt, true);
                    if (endBar != null)
                    {
                        Tag(endBar, bar);
                        placed.Add(endBar.Id);
                    }
                    fullRows++;
                }
                else
                {
                    // A partial row is cranked at the wall end it still reaches, with the start
                    // taking precedence. A row reaching neither end is placed as a straight bar.
                    bool fromStart = uLo <= endClear + 0.001;
                    bool fromEnd = uHi >= axisLen - endClear - 0.001;
                    XYZ origin;
                    XYZ dir;
                    bool crank;
                    if (fromStart)
                    {
                        origin = RowPoint(uLo, rowOff);
                        dir = axisDir;
                        crank = true;
                    }
                    else if (fromEnd)
                    {
                        origin = RowPoint(uHi, rowOff);
                        dir = -axisDir;
                        crank = true;
                    }
                    else
                    {
                        origin = RowPoint(uLo, rowOff);
                        dir = axisDir;
                        crank = false;
                    }
                    var lacer = CreateLacer(origin, dir, uHi - uLo, crank);
                    if (lacer != null)
                    {
                        Tag(lacer, bar);
                        placed.Add(lacer.Id);
                        // clipped counts both dropped rows and partial rows that were placed.
                        clipped++;
                    }
                }
            }
            Logger.Info($"PlaceWallWebLacer: {MarkOf(bar)} raked-soffit clip — {fullRows} full row(s), {clipped} clipped/dropped.");
        }

        // rows here is the number of rows in the band, not the number of elements placed.
        Logger.Info($"PlaceWallWebLacer: {MarkOf(bar)} placed {placed.Count} elements " + $"({rows} rows, face={(isFace1 ? "F1" : "F2")})");
        return placed;
    }

    /// <summary>
    /// Vertical bars of a wall boundary element at the left or right wall end, on both
    /// faces. SC-41 is drawn as a cranked free-form bar, SC-37 as a hooked shape-driven
    /// bar, anything else as a straight vertical bar.
    /// </summary>
    private IReadOnlyList<ElementId> PlaceWallBeVertical(
        RebarDefinition bar, RebarBarType bType, Autodesk.Revit.DB.Wall wallHost,
        Ctx ctx, Dictionary<string, RebarShape> shapes, double cv,
        XYZ axisDir, XYZ thickDir, double axisLen, double thickness,
        XYZ p0Axis, bool isLeftEnd)
    {
        // Default boundary-element length: the smaller of 30% of the axis and the larger of twice
        // the thickness and 1.97 ft. Example: thickness 0.66 ft and axis 20 ft give 1.97 ft.
        double beLenFt = bar.WallBeLengthMm > 0
            ? bar.WallBeLengthMm * MM2FT
            : Math.Min(axisLen * 0.3, Math.Max(2.0 * thickness, 1.97));
        // Offset of the bar centre from the cover face (link diameter + 5 mm).
        double linkOffsetFt = ((bar.LinkDiaMm > 0 ? bar.LinkDiaMm : Math.Min((int)bar.Diameter * 0.625, 10.0)) + 5.0) * MM2FT;
        // At least 4 bars, split between the two faces with at least 2 per face. Odd totals round
        // down, so Count 7 gives 3 per face.
        int total = Math.Max(4, bar.Count);
        int perFace = Math.Max(2, total / 2);
        double endCover = cv;
        // Span from the first bar to the last: the length less cover and link offset at both ends,
        // and at least 0.1 ft.
        double spanFt = Math.Max(0.1, beLenFt - 2.0 * (cv + linkOffsetFt));
        // perFace is always at least 2, so the division is safe and the bars are evenly spaced.
        double stepFt = perFace > 1 ? spanFt / (perFace - 1) : 0.0;
        double startInset = endCover + linkOffsetFt;
        // At the left end the first bar sits at the inset from u = 0. At the right end the group
        // is shifted so the last bar sits at the inset from axisLen.
        double uFirst = isLeftEnd ? startInset : axisLen - startInset - spanFt;

        // By default the bar rises A from one cover above the ctx bottom. When both V ends are
        // given, they replace both heights as absolute feet.
        double zBot = ctx.Min.Z + cv;
        double legFt = (bar.A > 0 ? bar.A : 3450.0) * MM2FT;
        double zTop = zBot + legFt;
        if (bar.WallVBottomMm.HasValue && bar.WallVTopMm.HasValue)
        {
            zBot = bar.WallVBottomMm.Value * MM2FT;
            zTop = bar.WallVTopMm.Value * MM2FT;
        }
        try
        {
            var hostBb = wallHost.get_BoundingBox(null);
            if (hostBb != null)
            {
                // The top is capped 0.5 ft above the host's bounding box. If the box cannot be
                // read, zTop is left unchanged.
                double capZ = hostBb.Max.Z + 0.5;
                if (zTop > capZ) zTop = capZ;
            }
        }
        catch { }

        // A null ShapeCode is treated as "41". shape stays null when the code is not in the
        // dictionary; only the SC-37 branch requires it.
        string shapeCode = bar.ShapeCode ?? "41";
        shapes.TryGetValue(shapeCode, out var shape);
        var placed = new List<ElementId>();

        for (int face = 0; face < 2; face++)
        {
            bool isFace1 = face == 0;
            double tHalf = thickness / 2.0 - cv;
            // The bar centre is pulled in from the cover line by the link offset, on the negative
            // thickDir side for face 1.
            double crossY = isFace1 ? -(tHalf - linkOffsetFt) : tHalf - linkOffsetFt;
            bool laidOut = false;

            for (int j = 0; j < perFace; j++)
            {
                // Once the first bar has become a set, the remaining positions on this face are
                // already covered.
                if (laidOut) break;

                double u = uFirst + j * stepFt;
                XYZ basePt = p0Axis + axisDir * u + thickDir * crossY;
                XYZ bottom = new XYZ(basePt.X, basePt.Y, zBot);
                XYZ top = new XYZ(basePt.X, basePt.Y, zTop);
                Rebar? rebar = null;

                if (shapeCode == "41")
                {
                    try
                    {
                        // Points from the bar's face towards the wall centre.
                        XYZ inward = -Math.Sign(crossY) * thickDir;
                        double straightFt = (bar.A > 0 ? bar.A : 3000.0) * MM2FT;
                        double crankMm = bar.B > 0 ? bar.B : 184.0;
                        double offsetMm = bar.D > 0 ? bar.D : 130.0;
                        double tailFt = (bar.C > 0 ? bar.C : 400.0) * MM2FT;
                        // Vertical rise of the crank, taking the crank length as the hypotenuse
                        // and the offset as the horizontal leg. The defaults 184 and 130 mm give
                        // about 130.2 mm.
                        double riseFt = Math.Sqrt(Math.Max(0.0, crankMm * crankMm - offsetMm * offsetMm)) * MM2FT;
                        double offsetFt = offsetMm * MM2FT;

                        // The polyline runs a straight leg up, a crank inwards and a vertical tail
                        // above it.
                        XYZ p0 = bottom;
                        XYZ p1 = p0 + XYZ.BasisZ * straightFt;
                        XYZ p2 = p1 + XYZ.BasisZ * riseFt + inward * offsetFt;
                        XYZ p3 = p2 + XYZ.BasisZ * tailFt;
                        XYZ normal = inward.CrossProduct(XYZ.BasisZ);
                        // The normal is perpendicular to the plane holding the cranked bar. BasisY
                        // is used when the cross product is degenerate.
                        normal = normal.GetLength() < 0.001 ? XYZ.BasisY : normal.Normalize();

                        var curves = new List<Curve>
                        {
                            Line.CreateBound(p0, p1),
                            Line.CreateBound(p1, p2),
                            Line.CreateBound(p2, p3)
                        };
                        rebar = MakeBarFreeForm(wallHost, bType, curves, normal, "41", shapes);
                        if (rebar != null)
                        {
                            // Give an auto-named shape the SC-41 name.
                            try
                            {
                                var usedShape = _doc.GetElement(rebar.GetShapeId()) as RebarShape;
                                // Only a shape whose name starts with "Rebar Shape" is renamed.
                                // "41" is tried first, then "41-1" up to "41-199", until a setter
                                // does not throw.
                                if (usedShape != null && usedShape.Name.StartsWith("Rebar Shape"))
                                {
                                    bool renamed = false;
                                    try
                                    {
                                        usedShape.Name = "41";
                                        renamed = true;
                                    }
                                    catch { }
                                    if (!renamed)
                                    {
                                        for (int n = 1; n < 200; n++)
                                        {
                                            try
                                            {
                                                usedShape.Name = $"41-{n}";
                                                break;
                                            }
                                            catch { }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Warn("SC-41 BE-V shape check (" + MarkOf(bar) + "): " + ex.Message);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("PlaceWallBeVertical SC-41 curve-based (" + MarkOf(bar) + "): " + ex.Message);
                        rebar = null;
                    }
                }
                else if (shape != null && shapeCode == "37")
                {
                    try
                    {
                        XYZ inward = -Math.Sign(crossY) * thickDir;
                        XYZ origin = top;
                        XYZ down = -XYZ.BasisZ;
                        // The SC-37 bar starts at the top and runs downwards, with its hook
                        // pointing inwards. It is then scaled to the full height and a hook of B,
                        // default 200 mm.
                        rebar = Rebar.CreateFromRebarShape(_doc, shape, bType, wallHost, origin, down, inward);
                        if (rebar != null)
                        {
                            double hookFt = (bar.B > 0 ? bar.B : 200.0) * MM2FT;
                            double heightFt = zTop - zBot;
                            rebar.GetShapeDrivenAccessor().ScaleToBox(origin, down * heightFt, inward * hookFt);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("PlaceWallBeVertical SC-37 (" + MarkOf(bar) + "): " + ex.Message);
                        if (rebar != null) { try { _doc.Delete(rebar.Id); } catch { } }
                        rebar = null;
                    }
                }

                // Used when a shaped attempt failed, or for any other shape code: a straight bar
                // from bottom to top with the normal along the axis.
                if (rebar == null)
                {
                    rebar = MakeBar(wallHost, bType, shape, new List<Curve> { Line.CreateBound(bottom, top) }, axisDir);
                }

                if (rebar != null)
                {
                    Tag(rebar, bar);
                    placed.Add(rebar.Id);
                    // Only the first bar of a face tries to become a set. barsOnNormalSide follows
                    // the normal's direction against axisDir, so the set grows along +axisDir just
                    // as u does.
                    if (j == 0 && perFace > 1 && stepFt > MIN_L)
                    {
                        try
                        {
                            var accessor = rebar.GetShapeDrivenAccessor();
                            bool flip = accessor.Normal.DotProduct(axisDir) >= 0;
                            accessor.SetLayoutAsNumberWithSpacing(perFace, stepFt, flip, true, true);
                            laidOut = true;
                        }
                        catch (Exception ex)
                        {
                            // After a failed layout laidOut stays false, so the loop goes on and
                            // places a separate bar at each remaining station.
                            Logger.Warn("PlaceWallBeVertical set layout failed (" + MarkOf(bar) + "): " + ex.Message);
                        }
                    }
                }
            }
        }

        Logger.Info($"PlaceWallBeVertical: {MarkOf(bar)} placed {placed.Count} at {(isLeftEnd ? "LEFT" : "RIGHT")} end (set per face where possible)");
        return placed;
    }
}
