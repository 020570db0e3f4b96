/*
 * Places three kinds of reinforcement into a Revit host: starter bars and horizontal lacer bars
 * along each wall standing on a strip footing, and one bar set of a foundation mat. Each method
 * reads sizes from a RebarDefinition and key=value tokens from its Note. It builds a chain of
 * world-space line segments and hands it to MakeBar, or MakeLink for SC-55 ties. If the looked-up
 * shape yields no bar, it calls MakeBar again with a null shape. The wall methods clip each wall's
 * location line to the host's bounding box, and optionally to a U range, before building bars.
 * Their ids go into ctx.NoRotate, while the mat returns a single set.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RenvaRix.Core.Models;
using RenvaRix.Revit.Detection;
using RenvaRix.Revit.Material;
using RenvaRix.Revit.Selection;

namespace RenvaRix.Revit.Creation;

/// <summary>Places RebarDefinition bars into a host element.</summary>
public partial class RebarCreator
{
    /// <summary>
    /// Builds one SC-37 starter set per straight wall found on the strip, hosted on the strip. It
    /// returns an empty list when no wall is found, and otherwise the ids of every set that was
    /// created.
    /// </summary>
    private IReadOnlyList<ElementId> PlaceStripWallStarters(
        RebarDefinition bar, RebarBarType bType, Element host, Ctx ctx,
        Dictionary<string, RebarShape> shapes, double cv, XYZ distDir, XYZ bodyDir, double lenLong, double widShort)
    {
        // SC-37 vertical starters laid out along each wall standing on the strip, grown up
        // from the footing and lapping the wall vertical bars. Hosted on the strip.
        string sm = bar.BarMark ?? string.Empty;
        string sn = bar.Note ?? string.Empty;
        // The diameter is cast to int before conversion, so a fractional diameter such as 12.5 mm
        // is treated as 12 mm.
        var sd = (int)bar.Diameter * MM2FT;
        // parse wallFace=±NNN from note — the wall's face offset across the wall.
        // Without it the starter sits on the wall axis.
        double wallFaceMm = 0.0;
        // The pattern accepts an optional sign and a dot or comma decimal; the comma is replaced
        // so invariant parsing works. "wallFace=-150" gives -150, and a failed parse leaves 0.
        var wm = Regex.Match(sn, @"wallFace=([+-]?\d+(?:[.,]\d+)?)");
        if (wm.Success) double.TryParse(wm.Groups[1].Value.Replace(',', '.'),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out wallFaceMm);
        var wallFaceOff = wallFaceMm * MM2FT;
        // When A or B is not positive, fixed fallbacks in feet are used: 1.0 for the foot leg and
        // 2.30 for the lap leg.
        var extend = bar.A > 0 ? bar.A * MM2FT : 1.0;
        var legUp = bar.B > 0 ? bar.B * MM2FT : 2.30;
        // The wall's vertical-bar Z range from the definition wins; without it the host's own Z
        // bounds are used.
        var botZ = bar.WallVBottomMm is { } wvb ? wvb * MM2FT : ctx.Min.Z;
        var topZ = bar.WallVTopMm is { } wvt ? wvt * MM2FT : ctx.Max.Z;
        // The starter's bottom run sits cover plus half a bar above botZ. Its top reaches legUp
        // past the wall's top-bar level, which is topZ minus cover and half a bar.
        var starterBotW = botZ + cv + sd / 2.0;
        var lapTopW = topZ - cv - sd / 2.0 + legUp;
        // the foot of the starter points across the wall, sign by the wall face side.
        var outSign = wallFaceMm >= 0 ? 1.0 : -1.0;
        var ids = new List<ElementId>();
        // shape37 stays null when no "37" shape is present, and MakeBar then receives a null shape
        // on both attempts.
        shapes.TryGetValue("37", out var shape37);

        // clip window in USER coords (see Ctx)
        var winBb = host.get_BoundingBox(null);
        var walls = ElementGeometryExtractor.FindWallsOnStrip(host.Document, host);
        if (walls.Count == 0)
        {
            Logger.Warn($"PlaceStripWallStarters: {sm} no wall on strip {host.Id} — skipping starters");
            return ids;
        }
        foreach (var wall in walls)
        {
            // Only walls located by a straight line are handled; any other wall is passed over
            // silently.
            if (!(wall.Location is LocationCurve lc) || !(lc.Curve is Line ln)) continue;
            var w0 = ln.GetEndPoint(0); var w1 = ln.GetEndPoint(1);
            if (winBb != null && !ClipSegmentXY(w0, w1, winBb.Min.X, winBb.Max.X, winBb.Min.Y, winBb.Max.Y, out w0, out w1))
                continue;
            // P4.16c+d: clip segment to [wallUStartMm,wallUEndMm] (strip-local, rotation-aware).
            if (bar.WallUStartMm.HasValue && bar.WallUEndMm.HasValue)
            {
                var uStartMm = bar.WallUStartMm.Value * MM2FT;
                var uEndMm   = bar.WallUEndMm.Value   * MM2FT;
                var pt0 = (ctx.SkewAngle != 0 && ctx.SkewCenter != null)
                    ? RotateZ(w0, ctx.SkewCenter, -ctx.SkewAngle) : w0;
                var pt1 = (ctx.SkewAngle != 0 && ctx.SkewCenter != null)
                    ? RotateZ(w1, ctx.SkewCenter, -ctx.SkewAngle) : w1;
                var u0 = distDir.X != 0 ? (pt0.X - ctx.Min.X) : (pt0.Y - ctx.Min.Y);
                var u1 = distDir.X != 0 ? (pt1.X - ctx.Min.X) : (pt1.Y - ctx.Min.Y);
                var du = u1 - u0;
                // If the wall runs across the U axis, so both ends have the same U, no trim is
                // applied.
                if (Math.Abs(du) > 1e-9)
                {
                    var f0 = (uStartMm - u0) / du;
                    var f1 = (uEndMm   - u0) / du;
                    // The swap keeps the trim correct for walls drawn against the U direction.
                    if (f0 > f1) { var st = f0; f0 = f1; f1 = st; }
                    var fc0 = Math.Max(0.0, f0);
                    var fc1 = Math.Min(1.0, f1);
                    // No overlap with the U range means no starters on this wall.
                    if (fc1 <= fc0 + 1e-6) continue;
                    var span0 = w1 - w0;
                    w1 = w0 + span0 * fc1;
                    w0 = w0 + span0 * fc0;
                }
            }
            var span = w1 - w0;
            var spanLen = span.GetLength();
            // ETA-A4-REVIT-09 (2026-05-28): skip if geometry was degenerated below min length.
            if (spanLen < MIN_L) continue;
            var alongDir = span.Normalize();

            // Z crossed with alongDir is the horizontal direction 90° counter-clockwise from
            // alongDir. Positive wallFace offsets therefore move to that side.
            var crossDir = XYZ.BasisZ.CrossProduct(alongDir).Normalize();

            // Without an explicit spacing, Count bars are spread over the span less both covers.
            // For example, a 10 ft span with 0.25 ft cover and Count 5 gives 9.5/4 = 2.375 ft. A
            // Count of 1 or less divides by 1.
            var spacing0 = bar.Spacing > 0 ? bar.Spacing * MM2FT : ((spanLen - 2 * cv) / Math.Max(1, (bar.Count > 0 ? bar.Count : 1) - 1));

            // With spacing, the count is floor(clear span / spacing) + 1, so 9.5 ft at 1 ft gives
            // 10. The guard below stops the count dropping under 1.
            var n37 = bar.Spacing > 0 ? (int)Math.Floor((spanLen - 2 * cv) / spacing0) + 1 : (bar.Count > 0 ? bar.Count : 1);
            if (n37 < 1) n37 = 1;
            // world coordinates: bottom point = along-wall position w0+cv, offset across the
            // wall by wallFaceOff; the lap top point is a PURE +Z offset from the bottom point.
            var hpBot = w0 + alongDir * cv + crossDir * wallFaceOff;
            var pBot = new XYZ(hpBot.X, hpBot.Y, starterBotW);
            // The chain runs foot end → bottom corner → lap top, giving an L with its foot across
            // the wall.
            var pTop = pBot + crossDir * (outSign * extend);
            var pLapTop = new XYZ(hpBot.X, hpBot.Y, lapTopW);
            var curves37 = new List<Curve> {
                Line.CreateBound(pTop, pBot),
                Line.CreateBound(pBot, pLapTop),
            };
            // alongDir is passed as the set's normal, so the layout below repeats the bar along
            // the wall.
            var bt37 = MakeBar(host, bType, shape37, curves37, alongDir);
            bt37 ??= MakeBar(host, bType, null, curves37, alongDir);
            if (bt37 != null) {
                // A layout failure is only logged; the single bar is kept and still tagged and
                // returned.
                if (n37 > 1) {
                    try { bt37.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(n37, spacing0, true, true, true); }
                    catch (Exception lx) { Logger.Warn($"PlaceStripWallStarters: {sm} SetLayoutAsNumberWithSpacing failed: {lx.Message}"); }
                }
                Tag(bt37, bar);
                ids.Add(bt37.Id);
                ctx.NoRotate.Add(bt37.Id);
                // 304.8 converts feet to millimetres for the log.
                Logger.Info($"PlaceStripWallStarters: {sm} SC-37 cnt={n37} on wall {wall.Id} clipLen={spanLen*304.8:F0}mm wallFace={wallFaceMm:F0}mm (world-built)");
            }
        }
        return ids;
    }

    /// <summary>P4.16c+d: Each SC-20 lacer is a horizontal straight bar running along the
    /// wall face at top-stack + ZAbove, at y ± wallFaceOff. Clip to [wallUStartMm..wallUEndMm].</summary>
    private IReadOnlyList<ElementId> PlaceStripWallLacers(
        RebarDefinition bar, RebarBarType bType, Element host, Ctx ctx,
        Dictionary<string, RebarShape> shapes, double cv, XYZ distDir, XYZ bodyDir, double lenLong, double widShort)
    {
        // SC-20 lacers are hosted on each wall, not on the strip, and no repeat layout is set on
        // them.
        string sm = bar.BarMark ?? string.Empty;
        string sn = bar.Note ?? string.Empty;

        var winBb = host.get_BoundingBox(null);

        var walls = ElementGeometryExtractor.FindWallsOnStrip(host.Document, host);
        if (walls.Count == 0)
        {
            Logger.Warn($"PlaceStripWallLacers: {sm} no wall on strip {host.Id} — skipping wall lacer");
            return Array.Empty<ElementId>();
        }

        // ZAbove: default 200 mm above wall top stack
        double zAboveMm = 200.0;
        // zAbove is unsigned. Without the token it stays 200 mm; a matched token that fails to
        // parse gives 0.
        var zAboveM = Regex.Match(sn, @"zAbove=(\d+(?:[.,]\d+)?)");
        if (zAboveM.Success) double.TryParse(zAboveM.Groups[1].Value.Replace(',', '.'),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out zAboveMm);
        var zAboveOff = zAboveMm * MM2FT;

        // Y offset: wallFace=+NNN (default) or wallFace=±NNN (two lacers, one per vertical strand)
        double wallFaceMm = 0.0;
        // Any "±" anywhere in the Note switches to the mirrored pattern. A plain "wallFace=+NNN"
        // then no longer matches, and the offset stays 0.
        bool isMirrored = sn.Contains("±");
        var wm = Regex.Match(sn, isMirrored
            ? @"wallFace=±(\d+(?:[.,]\d+)?)"
            : @"wallFace=([+-]?\d+(?:[.,]\d+)?)");
        if (wm.Success) double.TryParse(wm.Groups[1].Value.Replace(',', '.'),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out wallFaceMm);
        var wallFaceOff = wallFaceMm * MM2FT;

        // Lacers lie at the wall's top level, or the host's top when none is given, raised by
        // zAbove.
        double topZW = bar.WallVTopMm is { } wvtZ ? wvtZ * MM2FT : ctx.Max.Z;
        double lacerZ = topZW + zAboveOff;

        int lacerCount = bar.Count > 0 ? bar.Count : 1;

        // Build y-offset list: one entry for normal (y=0, single lacer), two for mirrored (y=+off, y=-off)
        var yOffsets = new List<double>();
        // Two lacers at ±offset are made only when mirrored and Count is exactly 2. In every other
        // case one lacer runs on the wall line, whatever wallFace says.
        if (isMirrored && lacerCount == 2) { yOffsets.Add(wallFaceOff); yOffsets.Add(-wallFaceOff); }
        else yOffsets.Add(0.0);

        var ids = new List<ElementId>();
        shapes.TryGetValue("20", out var shape20);

        foreach (var wall in walls)
        {
            if (!(wall.Location is LocationCurve lc) || !(lc.Curve is Line ln)) continue;
            var w0 = ln.GetEndPoint(0); var w1 = ln.GetEndPoint(1);

            // Clip segment to USER bounding box
            if (winBb != null && !ClipSegmentXY(w0, w1, winBb.Min.X, winBb.Max.X, winBb.Min.Y, winBb.Max.Y, out w0, out w1))
                continue;

            // P4.16c+d: U-range clip [wallUStartMm, wallUEndMm] (rotation-aware, same math as SC-37)
            if (bar.WallUStartMm.HasValue && bar.WallUEndMm.HasValue)
            {
                var uStartMm = bar.WallUStartMm.Value * MM2FT;
                var uEndMm   = bar.WallUEndMm.Value   * MM2FT;
                var pt0 = (ctx.SkewAngle != 0 && ctx.SkewCenter != null)
                    ? RotateZ(w0, ctx.SkewCenter, -ctx.SkewAngle) : w0;
                var pt1 = (ctx.SkewAngle != 0 && ctx.SkewCenter != null)
                    ? RotateZ(w1, ctx.SkewCenter, -ctx.SkewAngle) : w1;
                var u0 = distDir.X != 0 ? (pt0.X - ctx.Min.X) : (pt0.Y - ctx.Min.Y);
                var u1 = distDir.X != 0 ? (pt1.X - ctx.Min.X) : (pt1.Y - ctx.Min.Y);
                var du = u1 - u0;
                if (Math.Abs(du) > 1e-9)
                {
                    var f0 = (uStartMm - u0) / du;
                    var f1 = (uEndMm   - u0) / du;
                    if (f0 > f1) { var st = f0; f0 = f1; f1 = st; }
                    var fc0 = Math.Max(0.0, f0);
                    var fc1 = Math.Min(1.0, f1);
                    if (fc1 <= fc0 + 1e-6) continue;
                    var span0 = w1 - w0;
                    w1 = w0 + span0 * fc1;
                    w0 = w0 + span0 * fc0;
                }
            }

            var span = w1 - w0;
            var spanLen = span.GetLength();
            // ETA-A4-REVIT-09 (2026-05-28): skip if geometry was degenerated below min length.
            if (spanLen < MIN_L) continue;
            var alongDir = span.Normalize();

            var crossDir = XYZ.BasisZ.CrossProduct(alongDir).Normalize();
            // The lacer stops cover short of both clipped ends; if what remains is under MIN_L,
            // the wall gets no lacer and no log line.
            var lacerLen = spanLen - 2 * cv;

            if (!(lacerLen < MIN_L)) {
                foreach (var yOff in yOffsets)
                {
                    var hBot = w0 + alongDir * cv + crossDir * yOff;
                    var pBot38 = new XYZ(hBot.X, hBot.Y, lacerZ);
                    var pTop38 = pBot38 + alongDir * lacerLen;
                    var curves38 = new List<Curve> { Line.CreateBound(pBot38, pTop38) };
                    // BasisZ as normal gives one bar per offset, with no spread.
                    var bt36 = MakeBar(wall, bType, shape20, curves38, XYZ.BasisZ);
                    bt36 ??= MakeBar(wall, bType, null, curves38, XYZ.BasisZ);
                    if (bt36 != null) { Tag(bt36, bar); ids.Add(bt36.Id); ctx.NoRotate.Add(bt36.Id); }
                }
                Logger.Info($"PlaceStripWallLacers: {sm} SC-20 on wall {wall.Id} clipLen={spanLen*304.8:F0}mm zAbove={zAboveMm:F0}mm (world-built)");
            }
        }
        return ids;
    }

    /// <summary>
    /// Builds one straight-with-hooks bar set, or an SC-55 tie set, across a pad. Its direction
    /// comes from the host's plan proportions, an optional swap token and whether the mark denotes
    /// the secondary layer.
    /// </summary>
    private IReadOnlyList<ElementId> PlaceFoundationMat(
        RebarDefinition bar, RebarBarType bType, Element host, Ctx ctx,
        Dictionary<string, RebarShape> shapes, double cv)
    {
        var diaFt = (int)bar.Diameter * MM2FT;

        string zone0 = bar.Zone ?? string.Empty;
        string mark0 = bar.BarMark ?? string.Empty;
        var note = bar.Note ?? string.Empty;

        // Secondary (B2/T2) layer runs perpendicular to the primary layer.
        bool isSecondary = mark0.Contains("B2") || mark0.Contains("T2") || zone0.Contains("Secondary") || zone0.Contains("-B2") || zone0.Contains("-T2");
        // The longer plan side sets the body axis; swapXY=1 flips it and a secondary layer flips
        // it again. With Dx=3 and Dy=2, a secondary layer with swap runs along X.
        var bodyAlongXHost = ctx.Dx >= ctx.Dy;
        var swapXY0 = note.Contains("swapXY=1");
        var bodyAlongXFoot = swapXY0 ? !bodyAlongXHost : bodyAlongXHost;
        var bodyAlongX = isSecondary ? !bodyAlongXFoot : bodyAlongXFoot;
        // Top-Mat zones (or T-prefixed marks) place the slab TOP mat.
        var isTopMat0 = zone0.Contains("Top-Mat") || mark0.StartsWith("T");
        var bodyDir = bodyAlongX ? XYZ.BasisX : XYZ.BasisY;
        var distDir = bodyAlongX ? XYZ.BasisY : XYZ.BasisX;

        // P4.9: ZONE-INSET — pull bars inward by inset=NNN (mm) from Note; fall back to 0.
        double zoneInsetFt = 0.0;
        if (!string.IsNullOrEmpty(bar.Note))
        {
            // Only dot decimals are read here. The inset shortens both lengths by twice its value
            // and moves the start corner inward.
            var insetMatch = System.Text.RegularExpressions.Regex.Match(bar.Note, @"inset=(\d+(?:\.\d+)?)");
            if (insetMatch.Success &&
                double.TryParse(insetMatch.Groups[1].Value,
                                System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture,
                                out var insetMm))
                zoneInsetFt = insetMm * MM2FT;
        }

        // With Dx=10 ft, cover 0.25 ft and no inset, bodyLen is 9.5 ft.
        var bodyLen = (bodyAlongX ? ctx.Dx : ctx.Dy) - 2 * cv - 2 * zoneInsetFt;
        var acrossLen = (bodyAlongX ? ctx.Dy : ctx.Dx) - 2 * cv - 2 * zoneInsetFt;

        if (bodyLen < MIN_L || acrossLen < MIN_L)
        {
            Logger.Warn($"PlaceFoundationMat: degenerate pad geometry for {mark0}");
            return Array.Empty<ElementId>();
        }

        var effCov = cv;
        if (!string.IsNullOrEmpty(bar.Note))
        {
            // covBot replaces the cover only for the bottom level and the hook length; plan-edge
            // cover stays cv.
            var covMat501 = System.Text.RegularExpressions.Regex.Match(bar.Note, @"covBot=(\d+(?:\.\d+)?)");
            if (covMat501.Success && double.TryParse(covMat501.Groups[1].Value,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var covBotMm))
                effCov = covBotMm * MM2FT;
        }
        // Without A, the hook fills the depth less both covers and 20 mm, never under 0.5 ft. Dz=3
        // with 0.25 covers gives about 2.43 ft.
        var effHook = bar.A > 0 ? bar.A * MM2FT
            : Math.Max(0.5, ctx.Dz - effCov - cv - 20.0 * MM2FT);

        // The secondary layer stacks on the primary layer by the link bar diameter.
        var linkDia = isSecondary ? (bar.LinkDiaMm > 0 ? bar.LinkDiaMm * MM2FT : diaFt) : 0.0;
        var zB = isTopMat0
            ? ctx.Max.Z - cv - (diaFt / 2.0) - linkDia  // top layer: stack from Max.Z inward
            : ctx.Min.Z + effCov + (diaFt / 2.0) + linkDia;  // bottom layer: stack from Min.Z inward
        // Hooks point up from the bottom mat and down from the top mat.
        var hookZDir = isTopMat0 ? -1.0 : 1.0;

        // The start corner is always offset in both X and Y from ctx.Min, and the body then runs
        // along bodyDir.
        var startLocal = new XYZ(ctx.Min.X + cv + zoneInsetFt, ctx.Min.Y + cv + zoneInsetFt, zB);

        var endLocal = startLocal + bodyDir * bodyLen; // body-axis
        // The chain is hook → body → hook, so both ends turn the same way: up on a bottom mat,
        // down on a top mat.
        var hLocal = startLocal + new XYZ(0, 0, hookZDir * effHook);
        var hEnd = endLocal + new XYZ(0, 0, hookZDir * effHook);
        var curvesG = new List<Curve> {
            Line.CreateBound(hLocal, startLocal),
            Line.CreateBound(startLocal, endLocal),
            Line.CreateBound(endLocal, hEnd)
        };
        var curves = curvesG;

        // A missing shape code falls back to "38".
        var shapeCode = (bar.ShapeCode ?? "38").Trim();
        shapes.TryGetValue(shapeCode, out var shape); // null if not yet grouped
        Rebar? bar2 = null;
        if (shapeCode == "55")
        {
            // SC-55 tie: top run at the top-layer level, legs down to the bottom layer
            // (raised by the host bar diameter), and 250 mm returns inward at both feet.
            var returnLen = 250.0 * MM2FT;
            // The tie's top run uses the top-mat level, and its bottom run sits above the bottom
            // cover by the host bar diameter.
            var topZ55 = ctx.Max.Z - cv - (diaFt / 2.0) - linkDia;
            var hostDia = bar.HostBarDiaMm > 0 ? bar.HostBarDiaMm * MM2FT : 0.0;
            var botZ55 = ctx.Min.Z + effCov + (diaFt / 2.0) + hostDia;
            var topStart = new XYZ(startLocal.X, startLocal.Y, topZ55);
            var bodyEnd55 = startLocal + bodyDir * bodyLen;
            var topEnd = new XYZ(bodyEnd55.X, bodyEnd55.Y, topZ55);
            var botStart = new XYZ(topStart.X, topStart.Y, botZ55);
            var botEnd = new XYZ(topEnd.X, topEnd.Y, botZ55);
            // Both 250 mm returns point inward along the body, from each bottom corner toward the
            // other.
            var retStart = botStart + bodyDir * returnLen;
            var retEnd = botEnd - bodyDir * returnLen;
            var tieCurves = new List<Curve> {
                Line.CreateBound(retStart, botStart),
                Line.CreateBound(botStart, topStart),
                Line.CreateBound(topStart, topEnd),
                Line.CreateBound(topEnd, botEnd),
                Line.CreateBound(botEnd, retEnd)
            };
            // The tie is tried through MakeLink first, then as MakeBar with no shape.
            bar2 = MakeLink(host, bType, shape, tieCurves, distDir, shapeCode);
            if (bar2 is null)
            {
                bar2 = MakeBar(host, bType, null, tieCurves, distDir);
                if (bar2 != null)
                    Logger.Info($"PlaceFoundationMat: SC-55 {mark0} fell back to invented shape");
            }
        }
        else
        {
            bar2 = MakeBar(host, bType, shape, curves, distDir);
            if (bar2 is null)
            {
                bar2 = MakeBar(host, bType, null, curves, distDir);
                if (bar2 != null)
                    Logger.Info($"PlaceFoundationMat: SC-{shapeCode} {mark0} fell back to invented shape");
            }
        }

        // When every attempt fails, nothing is tagged and an empty list is returned.
        if (bar2 is null)
        {
            Logger.Warn($"PlaceFoundationMat: {mark0} all stages failed");
            return Array.Empty<ElementId>();
        }

        var n = bar.Count > 0 ? bar.Count : 1;
        // Without a spacing, a fixed default in feet is used.
        var spacing = bar.Spacing > 0 ? bar.Spacing * MM2FT : 0.656;
        // Cap: mat must FIT the footing — reduce the bar count until
        // the layout spans fit.
        var spanNeeded = acrossLen;
        // The count is reduced until the set fits the across length. For 9.5 ft at 0.656 ft with
        // Count 20, it stops at 15, since 14 × 0.656 = 9.18 while 15 × 0.656 = 9.84.
        for (; n > 1 && (n - 1) * spacing > spanNeeded + 1e-3; n--) { }
        // Layout is applied only for more than one bar and a spacing above MIN_L; a failure is
        // logged and the bar kept.
        if (n > 1 && spacing > MIN_L)
        {
            try { bar2.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(n, spacing, true, true, true); } catch (Exception ex) { Logger.Warn($"PlaceFoundationMat: SetLayoutAsNumberWithSpacing failed for {mark0}: {ex.Message}"); }
        }
        Tag(bar2, bar);
        Logger.Info($"PlaceFoundationMat: {mark0} SC-{shapeCode} bodyAlongX={bodyAlongX} isTop={isTopMat0} cnt={n} bodyClear={bodyLen*304.8:F0}mm hook={effHook*304.8:F0}mm");
        // Unlike the wall bars, the mat id is not added to ctx.NoRotate.
        return new[] { bar2.Id };
    }
}
