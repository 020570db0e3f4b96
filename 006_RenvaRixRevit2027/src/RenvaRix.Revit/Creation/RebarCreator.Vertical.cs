using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RenvaRix.Core.Models;

namespace RenvaRix.Revit.Creation;

public partial class RebarCreator
{
    // ============================================================
    // PlaceVertical - every bar of a vertical host (column or wall)
    // ============================================================
    // Walls go to PlaceWallVertical. On a column the bar picks its placer:
    //   helix (SC-86)                  -> PlaceHelix
    //   starters into the slab (ST)    -> PlaceSlabStarters
    //   starters from the footing      -> PlaceColumnStarter   (mark ...S, SC-37)
    //   cross-tie clips (LC-, SC-85)   -> PlaceColumnClips
    //   links (L1, LI, L2, LK)         -> PlaceColumnLinks
    //   main bars (V1, V2, V3, VI ...) -> PlaceElementBar at each position:
    //     ring            zone "Vertical-Longitudinal" (circular column)
    //     face middles    V2 on the long faces, V3 on the short faces
    //     two rows        the rest (V1, VI): half the bars along each X face,
    //                     corners included
    // Bar centres sit inside the link: cover + link + half the bar, plus the
    // inner-row inset.
    // ============================================================

    private IReadOnlyList<ElementId> PlaceVertical(
        RebarDefinition bar,
        RebarBarType bType,
        Element host,
        Ctx ctx,
        Dictionary<string, RebarShape> shapes,
        double cv)
    {
        // Walls are handed off before any shape or zone test.
        if (host is Wall wall)
            return PlaceWallVertical(bar, bType, wall, ctx, shapes, cv);

        string sc = bar.ShapeCode ?? "20";
        string zone = bar.Zone ?? "";
        string mark = bar.BarMark ?? "";

        // Order matters. Helix, slab starters, footing starters and SC-85 clips are tested before
        // the general L test, so an L mark with any other shape code becomes a link set.
        if (sc == "86" || zone.Contains("Helix"))
            return PlaceHelix(bar, bType, host, ctx, shapes, cv);
        if (zone == "Starter-Bars-IntoSlab")
            return PlaceSlabStarters(bar, bType, host, ctx, shapes, cv);
        if (mark.EndsWith("S") && sc == "37")
            return PlaceColumnStarter(bar, bType, host, ctx, shapes, cv);
        if (mark.StartsWith("L") && sc == "85")
            return PlaceColumnClips(bar, bType, host, ctx, shapes, cv);
        if (mark.StartsWith("L"))
            return PlaceColumnLinks(bar, bType, host, ctx, shapes, cv);

        shapes.TryGetValue(sc, out RebarShape? sh);
        var layout = new ColumnLayoutGroup
        {
            bar = bar, bType = bType, host = host, ctx = ctx, shapes = shapes, sh = sh, cv = cv,
        };
        var result = new ColumnPlacementResult { placed = new List<ElementId>() };

        double linkMm = bar.LinkDiaMm > 0 ? bar.LinkDiaMm : 8;
        // The bar centre inset is cover + full link + half bar + inner inset. Cover 40 mm, link 8
        // and bar 16 give 40 + 8 + 8 = 56 mm.
        double inset = cv + (linkMm + (int)bar.Diameter / 2.0 + bar.InnerInsetMm) * MM2FT;
        double xMin = ctx.Min.X + inset, xMax = ctx.Max.X - inset;
        double yMin = ctx.Min.Y + inset, yMax = ctx.Max.Y - inset;
        int count = Math.Max(1, bar.Count);

        if (zone == "Vertical-Longitudinal")
        {
            double cx = (ctx.Min.X + ctx.Max.X) * 0.5;
            double cy = (ctx.Min.Y + ctx.Max.Y) * 0.5;
            // The radius comes from the smaller plan side and is never below 0.05 ft. The first
            // bar sits on +X, and the rest follow counter-clockwise at equal angles.
            double r = Math.Max(0.05, Math.Min(ctx.Dx, ctx.Dy) * 0.5 - inset);
            for (int i = 0; i < count; i++)
            {
                double a = 2.0 * Math.PI * i / count;
                var toCentre = new XYZ(-Math.Cos(a), -Math.Sin(a), 0);
                PlaceElementBar(cx + r * Math.Cos(a), cy + r * Math.Sin(a), toCentre, ref layout, ref result);
            }
        }
        else if (mark.StartsWith("V2") || mark.StartsWith("V3"))
        {
            // Integer halving means an odd count loses a bar: 5 gives 2 per face.
            int per = Math.Max(1, count / 2);
            // A square column counts as long in Y.
            bool isLong = ctx.Dy >= ctx.Dx;
            if (mark.StartsWith("V2") ? isLong : !isLong)
            {
                // Per + 1 gaps keep the corners free. For example, 400 mm between insets with 3
                // bars puts bars at 100, 200 and 300 mm.
                double step = (yMax - yMin) / (per + 1);
                PlaceElementBarRow(xMin, yMin + step, XYZ.BasisX, per, step * (per - 1), false, ref layout, ref result);
                PlaceElementBarRow(xMax, yMin + step, -XYZ.BasisX, per, step * (per - 1), false, ref layout, ref result);
            }
            else
            {
                double step = (xMax - xMin) / (per + 1);
                PlaceElementBarRow(xMin + step, yMin, XYZ.BasisY, per, step * (per - 1), true, ref layout, ref result);
                PlaceElementBarRow(xMin + step, yMax, -XYZ.BasisY, per, step * (per - 1), true, ref layout, ref result);
            }
        }
        else
        {
            // An odd count puts the extra bar in the first row. Each row holds at least two bars,
            // so even a count of 1 gives four bars.
            PlaceElementBarRow(xMin, yMin, XYZ.BasisY, Math.Max(2, (count + 1) / 2), xMax - xMin, true, ref layout, ref result);
            PlaceElementBarRow(xMin, yMax, -XYZ.BasisY, Math.Max(2, count / 2), xMax - xMin, true, ref layout, ref result);
        }

        Logger.Info($"PlaceVertical: {mark} SC-{sc} placed {result.placed.Count} of {bar.Count}");
        return result.placed;
    }

    // What PlaceElementBar / PlaceElementBarRow read about the bar group.
    private struct ColumnLayoutGroup
    {
        public RebarDefinition bar;
        public RebarBarType bType;
        public Element host;
        public Ctx ctx;
        public Dictionary<string, RebarShape> shapes;
        public RebarShape? sh;
        public double cv;
    }

    // The bars placed so far, and the running follow-above bar index.
    private struct ColumnPlacementResult
    {
        public List<ElementId> placed;
        /// <summary>
        /// This is a value type, so callers pass it by ref for faBarIdx to advance across calls.
        /// </summary>
        public int faBarIdx;
    }

    // ============================================================
    // PlaceColumnLinks - one link set up the column
    // ============================================================
    //   SC-67  circular hoop            (two half arcs)
    //   SC-44  inner diamond            (corners at the face middles)
    //   other  rectangular closed link  (60, 99-60, 52)
    // The loop lies in plan at cover + half the link (+ inner inset) and is
    // laid out up the column at the row spacing, the count trimmed to fit
    // between the covers. Kink-zone links (LK) stack down from the top.
    // ============================================================

    private IReadOnlyList<ElementId> PlaceColumnLinks(
        RebarDefinition bar,
        RebarBarType bType,
        Element host,
        Ctx ctx,
        Dictionary<string, RebarShape> shapes,
        double cv)
    {
        string sc = bar.ShapeCode ?? "60";
        double height = Math.Max(MIN_L, ctx.Max.Z - ctx.Min.Z - 2.0 * cv);
        // Without a spacing, Count links share the height. A Count of 1 gives a single link.
        double spacing = bar.Spacing > 0 ? bar.Spacing * MM2FT : height / Math.Max(1, bar.Count - 1);
        int count = Math.Max(1, bar.Count);
        while (count > 1 && (count - 1) * spacing > height + 0.001) count--;
        // Kink-zone sets start low enough that the last link lands one cover below the top.
        double z = (bar.Zone ?? "") == "Links-KinkZone"
            ? ctx.Max.Z - cv - (count - 1) * spacing
            : ctx.Min.Z + cv;

        // Here the bar is the link itself, so only half its diameter is added to the cover.
        double inset = cv + ((int)bar.Diameter / 2.0 + bar.InnerInsetMm) * MM2FT;
        double cx = (ctx.Min.X + ctx.Max.X) * 0.5;
        double cy = (ctx.Min.Y + ctx.Max.Y) * 0.5;
        List<Curve> curves;
        if (sc == "67")
        {
            double r = Math.Max(MIN_L, Math.Min(ctx.Dx, ctx.Dy) * 0.5 - inset);
            var east = new XYZ(cx + r, cy, z);
            var west = new XYZ(cx - r, cy, z);
            // Arc.Create takes both ends and a point on the arc. The north half runs east to west,
            // and the south half runs back.
            curves = new List<Curve>
            {
                Arc.Create(east, west, new XYZ(cx, cy + r, z)),
                Arc.Create(west, east, new XYZ(cx, cy - r, z)),
            };
        }
        else if (sc == "44")
        {
            double a = ctx.Dx * 0.5 - inset, b = ctx.Dy * 0.5 - inset;
            curves = Closed4(new XYZ(cx - a, cy, z), new XYZ(cx, cy - b, z),
                             new XYZ(cx + a, cy, z), new XYZ(cx, cy + b, z));
        }
        else
        {
            curves = Closed4(new XYZ(ctx.Min.X + inset, ctx.Min.Y + inset, z), new XYZ(ctx.Max.X - inset, ctx.Min.Y + inset, z),
                             new XYZ(ctx.Max.X - inset, ctx.Max.Y - inset, z), new XYZ(ctx.Min.X + inset, ctx.Max.Y - inset, z));
        }

        shapes.TryGetValue(sc, out RebarShape? shape);
        Rebar? link = MakeLink(host, bType, shape, curves, XYZ.BasisZ, sc);
        if (link == null) return Array.Empty<ElementId>();
        if (count > 1)
        {
            RebarShapeDrivenAccessor acc = link.GetShapeDrivenAccessor();
            // barsOnNormalSide follows the sign of the normal's Z, so the set always climbs from z
            // whichever way the loop's normal points.
            acc.SetLayoutAsNumberWithSpacing(count, spacing, acc.Normal.DotProduct(XYZ.BasisZ) >= 0, true, true);
        }
        Tag(link, bar);
        Logger.Info($"PlaceColumnLinks: {bar.BarMark} SC-{sc} {count} @ {spacing * 304.8:F0}mm from Z={z * 304.8:F0}mm");
        return new[] { link.Id };
    }

    // ============================================================
    // PlaceColumnClips - SC-85 cross-ties holding the middle bars
    // ============================================================
    // LC-L ties the long-face middle bars across the short side, LC-S the
    // short-face ones across the long side. The engine's count is clips per
    // row times link rows; each clip position gets one set up the column at
    // the link spacing.
    // ============================================================

    private IReadOnlyList<ElementId> PlaceColumnClips(
        RebarDefinition bar,
        RebarBarType bType,
        Element host,
        Ctx ctx,
        Dictionary<string, RebarShape> shapes,
        double cv)
    {
        double height = Math.Max(MIN_L, ctx.Max.Z - ctx.Min.Z - 2.0 * cv);
        double spacing = bar.Spacing > 0 ? bar.Spacing * MM2FT : 0.49;
        // Rows are counted over the full height without cover, as a ceiling plus one. At 150 mm,
        // 3000 mm gives 21 rows, so a count of 42 means 2 clips per row.
        double engineRows = Math.Ceiling((ctx.Max.Z - ctx.Min.Z) / spacing) + 1;   // as the engine counts its link rows
        int per = Math.Max(1, (int)Math.Round(Math.Max(1, bar.Count) / engineRows));
        // The epsilon keeps an exact multiple of the spacing from losing a row to rounding.
        int rows = (int)Math.Floor(height / spacing + 1e-6) + 1;                  // rows that fit between the covers

        bool longFace = (bar.BarMark ?? "").EndsWith("L");
        // Long-face clips span the short side. With Y long, the long faces run along Y and the
        // clips run in X.
        bool facesAlongY = longFace == (ctx.Dy >= ctx.Dx);   // tied faces run along Y: clips span X
        double z = ctx.Min.Z + cv;
        shapes.TryGetValue("85", out RebarShape? sh85);

        var placed = new List<ElementId>();
        for (int i = 0; i < per; i++)
        {
            // Positions split the face between covers into per + 1 gaps, so no clip falls at a
            // corner.
            double f = (i + 1.0) / (per + 1);
            XYZ p0, p1;
            if (facesAlongY)
            {
                double y = ctx.Min.Y + cv + f * (ctx.Dy - 2.0 * cv);
                p0 = new XYZ(ctx.Min.X + cv, y, z);
                p1 = new XYZ(ctx.Max.X - cv, y, z);
            }
            else
            {
                double x = ctx.Min.X + cv + f * (ctx.Dx - 2.0 * cv);
                p0 = new XYZ(x, ctx.Min.Y + cv, z);
                p1 = new XYZ(x, ctx.Max.Y - cv, z);
            }
            Rebar? clip = MakeBar(host, bType, sh85, new List<Curve> { Line.CreateBound(p0, p1) }, XYZ.BasisZ);
            if (clip == null) continue;
            if (rows > 1)
            {
                RebarShapeDrivenAccessor acc = clip.GetShapeDrivenAccessor();
                acc.SetLayoutAsNumberWithSpacing(rows, spacing, acc.Normal.DotProduct(XYZ.BasisZ) >= 0, true, true);
            }
            Tag(clip, bar);
            placed.Add(clip.Id);
        }
        Logger.Info($"PlaceColumnClips: {bar.BarMark} {placed.Count} position(s) x {rows} rows @ {spacing * 304.8:F0}mm");
        return placed;
    }
}
