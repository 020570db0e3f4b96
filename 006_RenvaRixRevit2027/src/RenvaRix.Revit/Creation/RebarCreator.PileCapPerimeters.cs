using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RenvaRix.Core.Models;
using RenvaRix.Revit.Selection;

namespace RenvaRix.Revit.Creation
{
    /// <summary>
    /// Places Rebar elements in the Revit document from RebarDefinition objects.
    /// </summary>
    public partial class RebarCreator
    {
#if false // same ParseInvariantPair/ParsePoly as RebarCreator.FoundationRangeAndDiagonalMat.cs, which is built
        private static void ParseInvariantPair(string note, string key, out double a, out double b)
        {
            a = 0;
            b = 0;
            var m = Regex.Match(
                note,
                key + "=(-?\\d+(?:[.,]\\d+)?),(-?\\d+(?:[.,]\\d+)?)");
            if (!m.Success) return;
            double.TryParse(
                m.Groups[1].Value.Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out a);
            double.TryParse(
                m.Groups[2].Value.Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out b);
        }

        private static List<(double x, double y)> ParsePoly(string note)
        {
            var result = new List<(double, double)>();
            var m = Regex.Match(note, "poly=([^\\s]+)");
            if (!m.Success) return result;
            foreach (var pair in m.Groups[1].Value.Split(';'))
            {
                var xy = pair.Split(',');
                if (xy.Length < 2) continue;
                if (double.TryParse(xy[0].Replace(',', '.'),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double x) &&
                    double.TryParse(xy[1].Replace(',', '.'),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double y))
                {
                    result.Add((x, y));
                }
            }
            return result;
        }
#endif

        private static bool ClipBarAgainstPolygon(
            List<(double x, double y)> poly,
            bool horizontal,
            double along,
            out double crossStart,
            out double crossEnd)
        {
            crossStart = 0;
            crossEnd = 0;
            var hits = new List<double>();
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                var a = poly[i];
                var b = poly[(i + 1) % n];
                if (horizontal)
                {
                    if (Math.Abs(b.y - a.y) < 1e-6) continue;
                    double t = (along - a.y) / (b.y - a.y);
                    if (t < -1e-6 || t > 1 + 1e-6) continue;
                    double x = a.x + t * (b.x - a.x);
                    hits.Add(x);
                }
                else
                {
                    if (Math.Abs(b.x - a.x) < 1e-6) continue;
                    double t = (along - a.x) / (b.x - a.x);
                    if (t < -1e-6 || t > 1 + 1e-6) continue;
                    double y = a.y + t * (b.y - a.y);
                    hits.Add(y);
                }
            }
            if (hits.Count < 2) return false;
            hits.Sort();
            crossStart = hits[0];
            crossEnd = hits[hits.Count - 1];
            return (crossEnd - crossStart) > 1.0; // 1 mm min — below this the bar is degenerate
        }

        // === Three-pile cap perimeter hoop placement ===
        //
        // The engine passes the perimeter trace via the Note sentinel
        // ``perim=x1,y1;x2,y2;...`` (mm, relative to the host bbox minimum).
        // One hoop is placed per Z level, spread evenly between the bottom and
        // top cover planes. Each level tries the registered shape first, then a
        // free-form bar, then an invented shape.
        private IReadOnlyList<ElementId> PlacePileCap3PilePerimeter(
            RebarDefinition bar,
            RebarBarType bType,
            Element host,
            Ctx ctx,
            Dictionary<string, RebarShape> shapes,
            double cv)
        {
            string barMark = bar.BarMark ?? "?";
            string zone = bar.Zone ?? "";
            string note = bar.Note ?? "";
            string sc = (bar.ShapeCode ?? "49").Trim();
            double diaFt = ((int)bar.Diameter) * MM2FT;

            // Parse perim=x1,y1;x2,y2;...
            var verts = new List<(double x, double y)>();
            var rm = Regex.Match(note, "perim=([^\\s]+)");
            if (!rm.Success)
            {
                Logger.Warn($"PlacePileCap3PilePerimeter: {barMark} no perim= sentinel in note — skipping");
                return Array.Empty<ElementId>();
            }
            foreach (var pair in rm.Groups[1].Value.Split(';'))
            {
                var xy = pair.Split(',');
                if (xy.Length < 2) continue;
                if (double.TryParse(xy[0].Replace(',', '.'),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double px) &&
                    double.TryParse(xy[1].Replace(',', '.'),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double py))
                {
                    verts.Add((px, py));
                }
            }
            if (verts.Count < 2)
            {
                Logger.Warn($"PlacePileCap3PilePerimeter: {barMark} perim has {verts.Count} verts (need ≥2) — skipping");
                return Array.Empty<ElementId>();
            }

            int cnt = Math.Max(2, bar.Count);
            double spacingMm = bar.Spacing > 0 ? bar.Spacing : 200.0;
            // Z levels between the bottom and top cover planes
            double zFirst = ctx.Min.Z + cv + diaFt / 2.0;
            double zLast  = ctx.Max.Z - cv - diaFt / 2.0;
            double zSpan  = Math.Max(0.0, zLast - zFirst);
            var zLevels   = new double[cnt];
            if (cnt == 1) zLevels[0] = (zFirst + zLast) / 2.0;
            else for (int i = 0; i < cnt; i++) zLevels[i] = zFirst + zSpan * i / (cnt - 1);

            Logger.Info($"PlacePileCap3PilePerimeter: {barMark} SC-{sc} verts={verts.Count} cnt={cnt} " +
                        $"spc={spacingMm:F0}mm zRange=[{zFirst:F3},{zLast:F3}]ft");

            shapes.TryGetValue(sc, out RebarShape? preStamped);

            var ids = new List<ElementId>();
            int shapeDriven = 0, freeForm = 0, invented = 0;

            // Perimeter vertices in world XY (ft).
            var worldXY = new List<XYZ>(verts.Count);
            foreach (var v in verts)
                worldXY.Add(new XYZ(ctx.Min.X + v.x * MM2FT, ctx.Min.Y + v.y * MM2FT, 0.0));

            // SC-49 and SC-99-45 have no registered shape: stamp one from the
            // perimeter curves at the first Z level.
            if (preStamped == null)
            {
                if (sc == "99-45" || sc == "49")
                {
                    var stamped = StampPerimeterShapeIfMissing(
                        host, bType, sc, worldXY, zLevels[0], minSegs: 3);
                    if (stamped != null)
                    {
                        preStamped = stamped;
                        shapes[sc] = stamped;
                    }
                }
            }

            // Rename the shape if it carries the old SE_SC_XX name from
            // a previous stamp.
            if (preStamped != null)
            {
                string? preName = preStamped.Name;
                if (preName != null && preName.StartsWith("SE_SC_", StringComparison.Ordinal))
                {
                    try
                    {
                        preStamped.Name = sc;
                        Logger.Info($"PlacePileCap3PilePerimeter: renamed legacy shape '{preName}' → '{sc}'");
                    }
                    catch (Exception renEx)
                    {
                        Logger.Warn($"PlacePileCap3PilePerimeter: rename '{preName}' → '{sc}' failed: {renEx.Message}");
                    }
                }
            }

            for (int li = 0; li < cnt; li++)
            {
                double zL = zLevels[li];
                var curves = new List<Curve>();
                for (int i = 0; i < worldXY.Count - 1; i++)
                {
                    var a = new XYZ(worldXY[i].X, worldXY[i].Y, zL);
                    var b = new XYZ(worldXY[i + 1].X, worldXY[i + 1].Y, zL);
                    if (a.DistanceTo(b) < MIN_L) continue;
                    curves.Add(Line.CreateBound(a, b));
                }
                if (curves.Count == 0) continue;

                Rebar? placed = null;
                var normal = XYZ.BasisZ;

                // ─── Shape-driven: registered shape. ───
                if (preStamped != null)
                {
                    try
                    {
                        placed = MakeLink(host, bType, preStamped, curves, normal, sc);
                    }
                    catch (Exception linkEx)
                    {
                        if (li == 0)
                            Logger.Warn($"PlacePileCap3PilePerimeter: {barMark} MakeLink threw at level 0: {linkEx.Message}");
                    }
                    if (placed != null) shapeDriven++;
                }

                // ─── Free-form bar, re-assigned to the registered shape. ───
                if (placed == null && host != null)
                {
                    try
                    {
                        var curveLoops = new List<IList<Curve>> { curves };
                        placed = RebarApiCompat.CreateFreeForm(_doc, bType, host, curveLoops,
                            out RebarFreeFormValidationResult _);
                        if (placed != null)
                        {
                            freeForm++;
                            if (preStamped != null)
                                TryReassignRebarShape(placed, preStamped, sc);
                        }
                    }
                    catch (Exception ffEx)
                    {
                        if (li == 0)
                            Logger.Warn($"PlacePileCap3PilePerimeter: {barMark} CreateFreeForm threw at level 0: {ffEx.Message}");
                    }
                }

                // ─── Fallback: MakeBar (no shape) — bare perimeter line. ───
                if (placed == null)
                {
                    placed = MakeBar(host, bType, null, curves, normal);
                    if (placed != null) invented++;
                }

                if (placed != null)
                {
                    Tag(placed, bar);
                    ids.Add(placed.Id);
                }
            }

            Logger.Info($"PlacePileCap3PilePerimeter: {barMark} SC-{sc} cnt={ids.Count}/{cnt} " +
                        $"shapeDriven={shapeDriven} freeForm={freeForm} fallback={invented}");
            return ids.ToArray();
        }

        /// <summary>
        /// Stamps a closed-perimeter shape from the host's geometry: a temporary
        /// Rebar is created from the perimeter curves, the RebarShape Revit
        /// assigned to it is renamed to the SC key, and the temporary bar is
        /// deleted. Returns null when the shape has fewer than
        /// <paramref name="minSegs"/> segments or creation fails.
        /// </summary>
        private RebarShape? StampPerimeterShapeIfMissing(
            Element host,
            RebarBarType? bType,
            string sc,
            IList<XYZ> worldXY,
            double zL,
            int minSegs)
        {
            try
            {
                if (host == null || bType == null || worldXY == null || worldXY.Count < 2) return null;

                // Build the perimeter polygon at this Z level
                var curves = new List<Curve>();
                for (int i = 0; i < worldXY.Count - 1; i++)
                {
                    var a = new XYZ(worldXY[i].X, worldXY[i].Y, zL);
                    var b = new XYZ(worldXY[i + 1].X, worldXY[i + 1].Y, zL);
                    if (a.DistanceTo(b) < MIN_L) continue;
                    curves.Add(Line.CreateBound(a, b));
                }
                if (curves.Count < minSegs) return null;

                Rebar seed = null;
                try
                {
                    seed = RebarApiCompat.CreateFromCurves(
                        _doc,
                        RebarStyle.Standard,
                        bType,
                        null,
                        null,
                        host,
                        XYZ.BasisZ,
                        curves,
                        RebarHookOrientation.Left,
                        RebarHookOrientation.Right,
                        false,
                        true);
                }
                catch (Exception seedEx)
                {
                    Logger.Warn($"StampPerimeterShape SC-{sc}: CreateFromCurves threw: {seedEx.Message}");
                    return null;
                }

                if (seed == null) return null;

                RebarShape? shape = null;
                int segCount = 0;
                try
                {
                    shape = _doc.GetElement(seed.GetShapeId()) as RebarShape;
                    if (shape?.GetRebarShapeDefinition()
                        is Autodesk.Revit.DB.Structure.RebarShapeDefinitionBySegments byS)
                    {
                        segCount = byS.NumberOfSegments;
                    }
                }
                catch { shape = null; }

                if (shape == null || segCount < minSegs)
                {
                    // Drop the temporary bar.
                    try { _doc.Delete(seed.Id); } catch { }
                    Logger.Warn(
                        $"StampPerimeterShape SC-{sc}: auto-shape had {segCount} seg(s) (<{minSegs}); " +
                        "discarded (host likely projected it flat).");
                    return null;
                }

                // Rename the harvested shape to the SC key (or the first free
                // numbered variant).
                string storedKey = sc;
                try { shape.Name = storedKey; }
                catch
                {
                    for (int v = 2; v < 100; v++)
                    {
                        try { shape.Name = $"{sc}-{v}"; storedKey = $"{sc}-{v}"; break; }
                        catch { continue; }
                    }
                }

                // Discard the temporary bar; the shape stays in the document.
                try { _doc.Delete(seed.Id); } catch { }

                Logger.Info(
                    $"StampPerimeterShape SC-{sc}: created + registered '{storedKey}' " +
                    $"({segCount} segs) from perimeter curves.");
                return shape;
            }
            catch (Exception ex)
            {
                Logger.Warn($"StampPerimeterShape SC-{sc} failed: {ex.Message}");
                return null;
            }
        }

        // === Pile-cap perimeter hoop placement (rectangular) ===

        /// <summary>
        /// Places the rectangular perimeter hoop (SC-60) for pile caps. Inner
        /// dimensions come from A/B or the host bbox minus 2× cover, clamped to
        /// the host. Uses CreateFromRebarShape + ScaleToBox, falling back to
        /// curve-based placement. Circular fixing stirrups are routed to
        /// <see cref="PlacePileCapPerimeterCircular"/>.
        /// </summary>
        private IReadOnlyList<ElementId> PlacePileCapPerimeter(
            RebarDefinition bar,
            RebarBarType bType,
            Element host,
            Ctx ctx,
            Dictionary<string, RebarShape> shapes,
            double cv)
        {
            double diaFt = ((int)bar.Diameter) * MM2FT;
            string zoneStr = bar.Zone ?? "";

            bool fsStirrup = zoneStr.Contains("FixingStirrup");
            // Circular fixing-stirrup variant routes through the circular branch.
            bool isCircularFS = zoneStr.Contains("FixingStirrup-Circular");
            if (isCircularFS) return this.PlacePileCapPerimeterCircular(
                bar, bType, host, ctx, shapes, cv);

            // Inner dimensions = outer - 2× cover (mm -> ft)
            double rawInnerDx = bar.A > 0 ? (bar.A * MM2FT) : (ctx.Dx - 2 * cv);
            double rawInnerDy = bar.B > 0 ? (bar.B * MM2FT) : (ctx.Dy - 2 * cv);

            // === AXIS-ORIENTATION SWAP ===
            // If A doesn't fit the host's X extent but fits its Y extent, and B
            // fits the X extent, swap A ↔ B so A lands on the host's X axis.
            double dxMm = ctx.Dx * 304.8, dyMm = ctx.Dy * 304.8;
            if (rawInnerDx > ctx.Dx + MM2FT &&
                rawInnerDx <= ctx.Dy + MM2FT &&
                rawInnerDy <= ctx.Dx + MM2FT)
            {
                Logger.Info($"PlacePileCapPerimeter: {bar.BarMark} engine A×B " +
                            $"{rawInnerDx * 304.8:F0}×{rawInnerDy * 304.8:F0} mm doesn't fit host bbox " +
                            $"{dxMm:F0}×{dyMm:F0} mm — swapping to {rawInnerDy * 304.8:F0}×" +
                            $"{rawInnerDx * 304.8:F0} to match host axis orientation");
                double t = rawInnerDx; rawInnerDx = rawInnerDy; rawInnerDy = t;
            }

            double innerDx    = rawInnerDx;
            double innerDy    = rawInnerDy;
            double xSpan      = Math.Max(0.0, ctx.Dx - 2 * cv);
            double ySpan      = Math.Max(0.0, ctx.Dy - 2 * cv);
            double innerDxC   = Math.Min(innerDx, xSpan);
            double innerDyC   = Math.Min(innerDy, ySpan);

            if (innerDxC < MIN_L || innerDyC < MIN_L)
            {
                Logger.Warn($"PlacePileCapPerimeter: degenerate inner span for {bar.BarMark} " +
                            $"(clamped from {innerDx*304.8:F0}×{innerDy*304.8:F0} to " +
                            $"{innerDxC*304.8:F0}×{innerDyC*304.8:F0} mm)");
                return Array.Empty<ElementId>();
            }
            if (Math.Abs(innerDxC - innerDx) > MIN_L || Math.Abs(innerDyC - innerDy) > MIN_L)
            {
                Logger.Info($"PlacePileCapPerimeter: clamped {bar.BarMark} inner span " +
                            $"{innerDx*304.8:F0}×{innerDy*304.8:F0} → {innerDxC*304.8:F0}×{innerDyC*304.8:F0} mm " +
                            $"to fit host bbox");
            }

            innerDx = innerDxC;
            innerDy = innerDyC;

            // === APPLY covBot FROM NOTE ===
            // The engine's RebarDefinition.Note may carry covBot in mm; it
            // overrides the passed-in cover for the bottom hoop plane.
            double covBotMm = cv / MM2FT;
            if (!string.IsNullOrEmpty(bar.Note))
            {
                var m = System.Text.RegularExpressions.Regex.Match(bar.Note, @"covBot=(\d+(?:\.\d+)?)");
                if (m.Success && double.TryParse(m.Groups[1].Value,
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double parsedCov))
                    covBotMm = parsedCov;
            }
            double cvEff = covBotMm * MM2FT;  // override local cv with note value
            double hoopZ;
            if (fsStirrup)
            {
                // Fixing-stirrup hoops sit 100 mm above the cap top.
                hoopZ = ctx.Max.Z + 100.0 * MM2FT - diaFt / 2.0;
            }
            else
            {
                hoopZ = ctx.Min.Z + cvEff + diaFt / 2.0;
            }

            // Three-stage path:
            //   1. CreateFromRebarShape + ScaleToBox  (registered SC-60 shape)
            //   2. MakeBar from the 4-corner rectangle
            //   3. MakeBar with an invented shape (last resort)

            double xStart, yStart;
            if (fsStirrup)
            {
                // Centre the inner span on the column above the cap, or on the
                // cap centre when there is none.
                var col = RenvaRix.Revit.Selection.ElementGeometryExtractor.FindColumnAbove(_doc, host);
                double hoopXCentre;
                double hoopYCentre;
                if (col != null)
                {
                    var cb = col.get_BoundingBox(null);
                    hoopXCentre = (cb.Min.X + cb.Max.X) / 2.0;
                    hoopYCentre = (cb.Min.Y + cb.Max.Y) / 2.0;
                    Logger.Info($"PlacePileCapPerimeter (FixingStirrup): centred on column above Id={col.Id}");
                }
                else
                {
                    hoopXCentre = (ctx.Min.X + ctx.Max.X) / 2.0;
                    hoopYCentre = (ctx.Min.Y + ctx.Max.Y) / 2.0;
                    Logger.Info("PlacePileCapPerimeter (FixingStirrup): no column above; using cap centre");
                }
                xStart = hoopXCentre - innerDx / 2.0;
                yStart = hoopYCentre - innerDy / 2.0;
            }
            else
            {
                xStart = ctx.Min.X + cv;
                yStart = ctx.Min.Y + cv;
            }
            var p0 = new XYZ(xStart,           yStart,           hoopZ);
            var p1 = new XYZ(xStart + innerDx, yStart,           hoopZ);
            var p2 = new XYZ(xStart + innerDx, yStart + innerDy, hoopZ);
            var p3 = new XYZ(xStart,           yStart + innerDy, hoopZ);
            var corners = Closed4(p0, p1, p2, p3);

            // === STAGE A: native CreateFromRebarShape + ScaleToBox ===
            shapes.TryGetValue("60", out RebarShape? shapeForStageA);
            Rebar? placed = null;

            if (shapeForStageA != null)
            {
                try
                {
                    XYZ placementCentre = p0;
                    placed = Rebar.CreateFromRebarShape(_doc,
                        shapeForStageA, bType, host, placementCentre,
                        XYZ.BasisX, XYZ.BasisY);
                    if (placed != null)
                    {
                        var accessor = placed.GetShapeDrivenAccessor();
                        accessor.ScaleToBox(placementCentre,
                            XYZ.BasisX * innerDx, XYZ.BasisY * innerDy);
                        Logger.Info($"PlacePileCapPerimeter: {bar.BarMark} SC-60 " +
                                    $"placed (Stage A: shape-driven + ScaleToBox)");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn($"PlacePileCapPerimeter: SC-60 CreateFromRebarShape " +
                                $"failed for {bar.BarMark}: {ex.Message}");
                    if (placed != null) { try { _doc.Delete(placed.Id); } catch { } }
                    placed = null;
                }
            }

            // === STAGE B: custom 4-corner CreateFromCurves with normal=BasisZ ===
            if (placed == null)
                placed = MakeBar(host, bType, shapeForStageA, corners, XYZ.BasisZ);

            // === STAGE C: invented XML shape (last resort) ===
            if (placed == null)
            {
                placed = MakeBar(host, bType, null, corners, XYZ.BasisZ);
                if (placed != null) Logger.Info($"PlacePileCapPerimeter: {bar.BarMark} fell back to invented shape");
            }

            if (placed == null)
            {
                Logger.Warn($"PlacePileCapPerimeter: {bar.BarMark} MakeBar returned null");
                return Array.Empty<ElementId>();
            }

            // === SPACING-SPAN CLAMP ===
            // Reduce the count until the layout fits within the available span.
            int finalCount = bar.Count > 0 ? bar.Count : 1;
            double finalSpacing = bar.Spacing > 0 ? (bar.Spacing * MM2FT) : 0.656;

            double maxLayoutSpan;
            if (fsStirrup)
            {
                // Fixing stirrups stack above the cap: allow up to 1000 mm.
                maxLayoutSpan = 1000.0 * MM2FT;
            }
            else
            {
                // Floor perimeter: the cap-top cover plane is the upper bound.
                maxLayoutSpan = ctx.Max.Z - cv - diaFt / 2.0 - hoopZ;
            }

            while (finalCount > 1 &&
                   (finalCount - 1) * finalSpacing > maxLayoutSpan + 1e-3)
                finalCount--;

            if (finalCount > 1 && finalSpacing > MIN_L)
            {
                try
                {
                    var accessor = placed.GetShapeDrivenAccessor();
                    accessor.SetLayoutAsNumberWithSpacing(
                        finalCount, finalSpacing, true, true, true);
                }
                catch (Exception ex)
                {
                    Logger.Warn($"PlacePileCapPerimeter: SetLayoutAsNumberWithSpacing failed for {bar.BarMark}: {ex.Message}");
                }
            }

            Tag(placed, bar);
            Logger.Info($"PlacePileCapPerimeter: {bar.BarMark} SC-60 inner=({innerDx*304.8:F0},{innerDy*304.8:F0})mm " +
                        $"cnt={finalCount} spacing={finalSpacing*304.8:F0}mm");
            return new[] { placed.Id };
        }

        /// <summary>
        /// Places a circular fixing-stirrup hoop (SC-65) built from two arcs,
        /// 100 mm above the cap top, centred on the column above the cap (or
        /// on the cap centre when there is none).
        /// </summary>
        private IReadOnlyList<ElementId> PlacePileCapPerimeterCircular(
            RebarDefinition bar,
            RebarBarType bType,
            Element host,
            Ctx ctx,
            Dictionary<string, RebarShape> shapes,
            double cv)
        {
            double diaFt = ((int)bar.Diameter) * MM2FT;
            double hoopDia = bar.A > 0 ? bar.A : 200.0;
            double hoopRadiusFt = hoopDia * 0.5 * MM2FT;
            if (hoopRadiusFt < MIN_L)
            {
                Logger.Warn($"PlacePileCapPerimeterCircular: hoop dia too small ({hoopDia:F0} mm)");
                return Array.Empty<ElementId>();
            }

            // Centre on the column above; cap centre as fallback.
            var centre = new XYZ((ctx.Min.X + ctx.Max.X) * 0.5, (ctx.Min.Y + ctx.Max.Y) * 0.5, 0.0);
            var colForCentre = RenvaRix.Revit.Selection.ElementGeometryExtractor.FindColumnAbove(_doc, host);
            if (colForCentre != null)
            {
                var cb = colForCentre.get_BoundingBox(null);
                if (cb != null)
                    centre = new XYZ((cb.Min.X + cb.Max.X) * 0.5, (cb.Min.Y + cb.Max.Y) * 0.5, 0.0);
            }

            double hoopZ = ctx.Max.Z + 100.0 * MM2FT - diaFt / 2.0;

            var origin = new XYZ(centre.X, centre.Y, hoopZ);
            var east  = origin + new XYZ(hoopRadiusFt, 0.0, 0.0);
            var west  = origin + new XYZ(-hoopRadiusFt, 0.0, 0.0);
            var north = origin + new XYZ(0.0, hoopRadiusFt, 0.0);
            var south = origin + new XYZ(0.0, -hoopRadiusFt, 0.0);

            var arc1 = Arc.Create(east, west, north);
            var arc2 = Arc.Create(west, east, south);
            if (arc1 == null || arc2 == null)
            {
                Logger.Warn("PlacePileCapPerimeterCircular: Arc.Create failed");
                return Array.Empty<ElementId>();
            }
            var arcs = new List<Curve> { arc1, arc2 };

            shapes.TryGetValue("65", out RebarShape? shape);
            Rebar? placed = MakeLink(host, bType, shape, arcs, XYZ.BasisZ, "65");
            if (placed == null)
            {
                placed = MakeBar(host, bType, null, arcs, XYZ.BasisZ);
                if (placed != null)
                    Logger.Info("PlacePileCapPerimeterCircular: SC-65 MakeLink failed; fell back to invented shape");
            }

            if (placed == null)
            {
                Logger.Warn($"PlacePileCapPerimeterCircular: {bar.BarMark} all stages failed");
                return Array.Empty<ElementId>();
            }

            int count = bar.Count > 0 ? bar.Count : 3;
            double spacingFt = bar.Spacing > 0 ? (bar.Spacing * MM2FT) : (150.0 * MM2FT);

            if (count > 1 && spacingFt > MIN_L)
            {
                try
                {
                    var accessor = placed.GetShapeDrivenAccessor();
                    accessor.SetLayoutAsNumberWithSpacing(count, spacingFt, true, true, true);
                }
                catch (Exception ex)
                {
                    Logger.Warn($"PlacePileCapPerimeterCircular: layout-as-spacing failed for {bar.BarMark}: {ex.Message}");
                }
            }

            Tag(placed, bar);
            Logger.Info($"PlacePileCapPerimeterCircular: {bar.BarMark} hoop ø{hoopDia:F0}mm cnt={count} " +
                        $"spacing={spacingFt * 304.8:F0}mm");
            return new[] { placed.Id };
        }

        // =========================================================
        // MakeBar ⑃ CreateFromCurves WRAPPER
        // =========================================================

        /// <summary>
        /// Create a Rebar from curves, letting Revit reuse a matching shape or,
        /// failing that, create a new one. Returns null if curves are invalid
        /// or creation fails.
        /// </summary>
        private Rebar MakeBar(
            Element host,
            RebarBarType bType,
            RebarShape sh,
            IList<Curve> cvs,
            XYZ nrm)
        {
            if (!OK(cvs, false)) return null;
            if (nrm == null || nrm.GetLength() < 0.001) nrm = XYZ.BasisZ;

            try
            {
                // Reuse an existing shape only.
                var r = RebarApiCompat.CreateFromCurves(_doc,
                    RebarStyle.Standard,
                    bType, null, null,
                    host, nrm, cvs,
                    RebarHookOrientation.Left, RebarHookOrientation.Right,
                    true,
                    false);
                if (r != null) return r;
            }
            catch { }

            // First attempt failed — retry allowing Revit to create a new shape.
            try
            {
                var r2 = RebarApiCompat.CreateFromCurves(_doc,
                    RebarStyle.Standard,
                    bType, null, null,
                    host, nrm, cvs,
                    RebarHookOrientation.Left, RebarHookOrientation.Right,
                    true,
                    true);
                if (r2 != null)
                {
                    string factoryName = "?";
                    try { factoryName = _doc.GetElement(r2.GetShapeId())?.Name ?? "?"; }
                    catch { }
                    // Revit invented a shape for this bar rather than using one
                    // from the seed.
                    Logger.Warn(
                        $"SEED MISS: no shape in the seed matched this bar on host " +
                        $"{host?.Id} ({cvs.Count} segment(s)) — Revit created " +
                        $"'{factoryName}'. Add a matching shape to the seed; until then " +
                        $"this bar has no SANS shape code and will schedule as SC-99.");
                }
                return r2;
            }
            catch (Exception ex)
            {
                Logger.Warn("MakeBar failed: " + ex.Message);
                return null;
            }
        }
    }
}
