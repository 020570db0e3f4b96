using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RenvaRix.Core.Models;
using RenvaRix.Revit.Selection;

namespace RenvaRix.Revit.Creation
{
    public partial class RebarCreator
    {
        // ────────────────────────────────────────────────────────────────
        // Strip-proxy starters / lacers: bars are built in world coordinates
        // along each wall found on the strip host, clipped to the host's
        // bounding box and to the bar's optional U-band.
        // ────────────────────────────────────────────────────────────────

        /// <summary>SC-37 starters on each wall of a strip: a horizontal leg at
        /// the bottom (dropping to the wallFace side) plus a vertical body that
        /// runs from the footing top up past the slab bottom. Distributed along
        /// the clipped wall run by spacing or count.</summary>
        private IReadOnlyList<ElementId> PlaceStripWallStarters(
            RebarDefinition bar, RebarBarType bType, Element host, Ctx ctx,
            Dictionary<string, RebarShape> shapes, double cv,
            XYZ distDir, XYZ bodyDir, double lenLong, double widShort)
        {
            // Diameter is taken as its integer millimetre value, then converted to feet like every
            // other length here.
            string mark = bar.BarMark ?? string.Empty;
            string note = bar.Note ?? string.Empty;
            double barD = (int)bar.Diameter * MM2FT;

            double wallFaceMm = 0;
            // The value may be signed and may use a comma decimal separator. The comma is swapped
            // for a dot so the invariant parse accepts e.g. "wallFace=-12,5". With no match the
            // offset stays 0, which is the centreline.
            var wm = System.Text.RegularExpressions.Regex.Match(note, @"wallFace=([+-]?\d+(?:[.,]\d+)?)");
            if (wm.Success)
                double.TryParse(wm.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out wallFaceMm);
            double wallFaceFt = wallFaceMm * MM2FT;                          // perpendicular face offset from wall centerline
            // A non-positive A or B falls back to a fixed length that is already in feet.
            double legHFt = bar.A > 0 ? bar.A * MM2FT : 1.0;                  // horizontal starter leg length
            double bodyHFt = bar.B > 0 ? bar.B * MM2FT : 2.30;                // extension of the body above the slab bottom
            // WallVBottomMm and WallVTopMm are absolute elevations in mm. Without them, the host's
            // Z extents in ctx are used.
            double footTopFt = bar.WallVBottomMm.HasValue ? bar.WallVBottomMm.Value * MM2FT : ctx.Min.Z;
            double slabBotFt = bar.WallVTopMm.HasValue ? bar.WallVTopMm.Value * MM2FT : ctx.Max.Z;

            // Worked example in mm: footing top 0, cover 50 and bar 16 give zStart = 58. Slab
            // bottom 3000 and a body extension of 700 give zEnd = 3000 − 50 − 8 + 700 = 3642.
            double zStart = footTopFt + cv + barD / 2;                        // body bottom — rests on top of the footing
            double zEnd   = slabBotFt  - cv - barD / 2 + bodyHFt;             // body top — extends bodyHFt into the slab above
            // A wallFace of exactly 0 counts as positive, so the leg still gets a side.
            double sideSign = wallFaceMm >= 0 ? 1.0 : -1.0;                   // which face of the wall the leg drops on

            var placed = new List<ElementId>();
            RebarShape shape37;
            shapes.TryGetValue("37", out shape37);
            // A null bounding box skips the XY clip and keeps each full wall run.
            var bbStructBars = host.get_BoundingBox(null);

            var walls = ElementGeometryExtractor.FindWallsOnStrip(host.Document, host);
            if (walls.Count == 0)
            {
                Logger.Warn($"PlaceStripWallStarters: {mark} no wall on strip {host.Id} — skipping starters");
                return placed;
            }
            foreach (var wl in walls)
            {
                // Only walls with a straight location line are used. Curved or point-located walls
                // are skipped.
                if (!(wl.Location is LocationCurve wlc) || !(wlc.Curve is Line wlLine)) continue;
                XYZ a = wlLine.GetEndPoint(0), b = wlLine.GetEndPoint(1);

                // Clip the wall run to the host's bounding box.
                if (bbStructBars != null && !ClipSegmentXY(a, b,
                        bbStructBars.Min.X, bbStructBars.Max.X, bbStructBars.Min.Y, bbStructBars.Max.Y, out a, out b))
                    continue;

                // WallUStartMm/WallUEndMm: clip the wall run to the bar's
                // interval along the band axis (measured in the unskewed frame).
                if (bar.WallUStartMm.HasValue && bar.WallUEndMm.HasValue)
                {
                    double a0 = bar.WallUStartMm.Value * MM2FT, a1 = bar.WallUEndMm.Value * MM2FT;
                    // Endpoints are rotated back by −SkewAngle about SkewCenter, so the band
                    // limits compare against unskewed coordinates.
                    XYZ pa = ctx.SkewAngle != 0 && ctx.SkewCenter != null ? RotateZ(a, ctx.SkewCenter, -ctx.SkewAngle) : a;
                    XYZ pb = ctx.SkewAngle != 0 && ctx.SkewCenter != null ? RotateZ(b, ctx.SkewCenter, -ctx.SkewAngle) : b;
                    // u is measured from ctx.Min along X whenever distDir has any X component,
                    // otherwise along Y. pua is u at a, and pub is the change in u from a to b.
                    double pua = distDir.X != 0 ? pa.X - ctx.Min.X : pa.Y - ctx.Min.Y;
                    double pub = (distDir.X != 0 ? pb.X - ctx.Min.X : pb.Y - ctx.Min.Y) - pua;
                    if (Math.Abs(pub) > 1e-9)
                    {
                        // The rotation is rigid, so u varies linearly along a→b and tA, tB are the
                        // run parameters at the band limits. Example: pua 1, pub 4 and band 2..3
                        // give tA 0.25 and tB 0.5.
                        double tA = (a0 - pua) / pub, tB = (a1 - pua) / pub;
                        // The swap covers walls drawn against the band direction, where pub is
                        // negative.
                        if (tA > tB) (tA, tB) = (tB, tA);
                        double tL = Math.Max(0.0, tA), tR = Math.Min(1.0, tB);
                        // A band that misses the run, or barely overlaps it, drops this wall only.
                        if (tR <= tL + 1e-6) continue;
                        XYZ seg = b - a;
                        // b must be set before a, because both use the unclipped a.
                        b = a + seg * tR;
                        a = a + seg * tL;
                    }
                    // else: run parallel to band axis — can't clip, keep full run
                }

                XYZ runVec = b - a;
                double runLen = runVec.GetLength();
                if (runLen < MIN_L) continue;
                runVec = runVec.Normalize();
                // Z × run is the left-hand perpendicular in plan. Which side is positive wallFace
                // therefore depends on the direction in which the wall's line was drawn.
                XYZ hostBodyDir = XYZ.BasisZ.CrossProduct(runVec).Normalize();   // horizontal direction across the wall

                // With no spacing, Count bars share the run less end cover over Count − 1 gaps. A
                // Count of 1 gives one bar and skips the layout.
                double spacing = bar.Spacing > 0 ? bar.Spacing * MM2FT
                                 : (runLen - 2 * cv) / Math.Max(1, (bar.Count > 0 ? bar.Count : 1) - 1);
                // With a spacing, the count is whatever fits: a run of 3000 mm, cover 50 and
                // spacing 200 give floor(2900 / 200) + 1 = 15 bars.
                int cnt = bar.Spacing > 0 ? (int)Math.Floor((runLen - 2 * cv) / spacing) + 1
                                          : (bar.Count > 0 ? bar.Count : 1);
                // A run shorter than both covers makes the floor negative, but one bar is still
                // placed.
                if (cnt < 1) cnt = 1;

                XYZ p0    = a + runVec * cv + hostBodyDir * wallFaceFt;
                XYZ legCt = new XYZ(p0.X, p0.Y, zStart);
                // The leg reaches a further legHFt outward, on the same side as wallFace.
                XYZ hEnd  = legCt + hostBodyDir * (sideSign * legHFt);
                XYZ bodyE = new XYZ(p0.X, p0.Y, zEnd);
                var startCurves = new List<Curve>
                {
                    Line.CreateBound(hEnd, legCt),
                    Line.CreateBound(legCt, bodyE)
                };
                // If the SC-37 shape fails or is absent, a second attempt is made with no shape.
                var startBar = MakeBar(host, bType, shape37, startCurves, runVec);
                if (startBar == null)
                    startBar = MakeBar(host, bType, null, startCurves, runVec);

                if (startBar != null)
                {
                    if (cnt > 1)
                    {
                        try
                        {
                            // A layout failure is only logged. The single starter is still tagged
                            // and returned.
                            startBar.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(cnt, spacing, true, true, true);
                        }
                        catch (Exception lex)
                        {
                            Logger.Warn($"PlaceStripWallStarters: {mark} SetLayoutAsNumberWithSpacing failed: {lex.Message}");
                        }
                    }
                    Tag(startBar, bar);
                    placed.Add(startBar.Id);
                    // These bars are built in world coordinates, and they go into ctx.NoRotate as
                    // well as into placed.
                    ctx.NoRotate.Add(startBar.Id);
                    Logger.Info($"PlaceStripWallStarters: {mark} SC-37 cnt={cnt} on wall {wl.Id} clipLen={runLen * 304.8:F0}mm wallFace={wallFaceMm:F0}mm (world-built)");
                }
            }
            return placed;
        }

        /// <summary>SC-20 lacers on each wall of a strip: straight bars along the
        /// clipped wall run at zAbove over the wall top, hosted by the wall. With
        /// a "wallFace=±" note and a count of two, one bar is placed on each face.</summary>
        private IReadOnlyList<ElementId> PlaceStripWallLacers(
            RebarDefinition bar, RebarBarType bType, Element host, Ctx ctx,
            Dictionary<string, RebarShape> shapes, double cv,
            XYZ distDir, XYZ bodyDir, double lenLong, double widShort)
        {
            string mark = bar.BarMark ?? string.Empty;
            string note = bar.Note ?? string.Empty;

            // zAbove falls back to 200 mm.
            double zAbove = 200.0; // default fallback
            // The pattern admits no sign, so a negative zAbove does not match and the 200 mm
            // default stays.
            var mz = System.Text.RegularExpressions.Regex.Match(note, @"zAbove=(\d+(?:[.,]\d+)?)");
            if (mz.Success)
                double.TryParse(mz.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out zAbove);
            double zAboveFt = zAbove * MM2FT;                                 // level above the wall top
            double legHFt = 0;
            // A "±" anywhere in the note switches to the paired pattern. A signed "wallFace=+N"
            // then fails to match and the offset stays 0.
            bool isPair = note.Contains("±");
            var mW = System.Text.RegularExpressions.Regex.Match(note,
                isPair ? @"wallFace=±(\d+(?:[.,]\d+)?)" : @"wallFace=([+-]?\d+(?:[.,]\d+)?)");
            if (mW.Success)
                double.TryParse(mW.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out legHFt);
            // The parsed value is half the separation: wallFace=±100 puts the two bars 200 mm
            // apart, each 100 mm off the centreline.
            double legHalf = legHFt * MM2FT;                                  // ± face half-separation (across wall thickness)
            double zTop = (bar.WallVTopMm.HasValue ? bar.WallVTopMm.Value * MM2FT : ctx.Max.Z) + zAboveFt;

            int cnt = bar.Count > 0 ? bar.Count : 1;
            var lateralOffsets = new List<double>();
            // Only a pair with a count of exactly two is split across the faces. Any other count
            // gives one centreline bar per wall.
            if (isPair && cnt == 2) { lateralOffsets.Add(legHalf); lateralOffsets.Add(-legHalf); }
            else lateralOffsets.Add(0);

            var placed = new List<ElementId>();
            RebarShape shapeTib;
            shapes.TryGetValue("20", out shapeTib);
            var bbStruct = host.get_BoundingBox(null);
            var walls = ElementGeometryExtractor.FindWallsOnStrip(host.Document, host);
            if (walls.Count == 0)
            {
                Logger.Warn($"PlaceStripWallLacers: {mark} no wall on strip {host.Id} — skipping wall lacer");
                return Array.Empty<ElementId>();
            }

            foreach (var wl in walls)
            {
                if (!(wl.Location is LocationCurve wlc) || !(wlc.Curve is Line wlLine)) continue;
                XYZ a = wlLine.GetEndPoint(0), b = wlLine.GetEndPoint(1);

                if (bbStruct != null && !ClipSegmentXY(a, b,
                        bbStruct.Min.X, bbStruct.Max.X, bbStruct.Min.Y, bbStruct.Max.Y, out a, out b))
                    continue;

                // WallUStartMm/WallUEndMm: the per-row interval along the band axis.
                if (bar.WallUStartMm.HasValue && bar.WallUEndMm.HasValue)
                {
                    double a0 = bar.WallUStartMm.Value * MM2FT, a1 = bar.WallUEndMm.Value * MM2FT;
                    XYZ pa = ctx.SkewAngle != 0 && ctx.SkewCenter != null ? RotateZ(a, ctx.SkewCenter, -ctx.SkewAngle) : a;
                    XYZ pb = ctx.SkewAngle != 0 && ctx.SkewCenter != null ? RotateZ(b, ctx.SkewCenter, -ctx.SkewAngle) : b;
                    double pua = distDir.X != 0 ? pa.X - ctx.Min.X : pa.Y - ctx.Min.Y;
                    double pub = (distDir.X != 0 ? pb.X - ctx.Min.X : pb.Y - ctx.Min.Y) - pua;
                    if (Math.Abs(pub) > 1e-9)
                    {
                        double tA = (a0 - pua) / pub, tB = (a1 - pua) / pub;
                        if (tA > tB) (tA, tB) = (tB, tA);
                        double tL = Math.Max(0.0, tA), tR = Math.Min(1.0, tB);
                        if (tR <= tL + 1e-6) continue;
                        XYZ seg = b - a;
                        b = a + seg * tR;
                        a = a + seg * tL;
                    }
                    // else: run parallel to band axis — can't clip, keep full run
                }

                XYZ runVec  = b - a;   // generic along-run direction
                double runLen = runVec.GetLength();
                if (runLen < MIN_L) continue;
                runVec = runVec.Normalize();
                XYZ faceVec = XYZ.BasisZ.CrossProduct(runVec).Normalize();    // across-wall-thickness direction

                // Checked again because runLen ≥ MIN_L does not guarantee room once both end
                // covers are removed.
                double steelLen = runLen - 2 * cv;   // clipped run (symmetric end cover each side)
                if (steelLen < MIN_L) continue;

                foreach (double lat in lateralOffsets)
                {
                    XYZ p0 = a + runVec * cv + faceVec * lat;
                    var curves = new List<Curve>
                    {
                        Line.CreateBound(new XYZ(p0.X, p0.Y, zTop), new XYZ(p0.X, p0.Y, zTop) + runVec * steelLen)
                    };
                    // The lacer is hosted by the wall rather than the strip, with BasisZ as its
                    // norm.
                    var lbar = MakeBar(wl, bType, shapeTib, curves, XYZ.BasisZ);
                    if (lbar == null)
                        lbar = MakeBar(wl, bType, null, curves, XYZ.BasisZ);

                    if (lbar != null)
                    {
                        Tag(lbar, bar);
                        placed.Add(lbar.Id);
                        ctx.NoRotate.Add(lbar.Id);
                    }
                }
                Logger.Info($"PlaceStripWallLacers: {mark} SC-20 on wall {wl.Id} clipLen={runLen * 304.8:F0}mm zAbove={zAbove:F0}mm (world-built)");
            }
            return placed;
        }

        // ────────────────────────────────────────────────────────────────
        // Isolated footing mat: hooked bar set, or SC-55 U-cap
        // ────────────────────────────────────────────────────────────────
        private IReadOnlyList<ElementId> PlaceFoundationMat(
            RebarDefinition bar, RebarBarType bType, Element host, Ctx ctx,
            Dictionary<string, RebarShape> shapes, double cv)
        {
            double barD = (int)bar.Diameter * MM2FT;
            double dx = ctx.Dx, dy = ctx.Dy, thick = ctx.Dz;
            string zone = bar.Zone ?? string.Empty;
            string mark = bar.BarMark ?? string.Empty;
            string markNote = bar.Note ?? string.Empty;
            // B2 / T2 marks or zones denote the secondary layer.
            bool secondary = mark.Contains("B2") || mark.Contains("T2")
                || zone.Contains("Secondary") || zone.Contains("-B2") || zone.Contains("-T2");
            // Any mark starting with T is treated as a top mat, whatever the zone.
            bool isTopMat = zone.Contains("Top-Mat") || mark.StartsWith("T");
            // swapXY=1 in the note flips which pad side the primary bars run along.
            bool swap = markNote.Contains("swapXY=1");
            bool longXBase = dx >= dy;
            // Start on the longer side (X when square), flip for swapXY=1, then flip again for the
            // secondary layer. Example: with dx 3 m and dy 2 m, the primary runs along X and the
            // secondary along Y.
            bool bodyAlongX = ((swap ? !longXBase : longXBase) != secondary);
            XYZ bodyDirF = bodyAlongX ? XYZ.BasisX : XYZ.BasisY;
            XYZ normDirF = bodyAlongX ? XYZ.BasisY : XYZ.BasisX;

            // An inset note field pulls the mat toward the pad center.
            double inset = 0.0;
            if (!string.IsNullOrEmpty(bar.Note))
            {
                // Unlike the strip notes, inset and covBot accept only a dot decimal and no sign.
                // A value that does not match keeps the default.
                var im = System.Text.RegularExpressions.Regex.Match(bar.Note, @"inset=(\d+(?:\.\d+)?)");
                if (im.Success && double.TryParse(im.Groups[1].Value, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out double ins))
                    inset = ins * MM2FT;
            }

            // Cover and inset come off both ends: a 2000 mm side with 75 mm cover and no inset
            // leaves 1850 mm.
            double bodyClear = (bodyAlongX ? dx : dy) - 2 * cv - 2 * inset;   // straight-bar length along the body axis
            double normClear = (bodyAlongX ? dy : dx) - 2 * cv - 2 * inset;   // member span = group width
            if (bodyClear < MIN_L || normClear < MIN_L)
            {
                Logger.Warn($"PlaceFoundationMat: degenerate pad geometry for {mark}");
                return Array.Empty<ElementId>();
            }

            // covBot=<mm> in the note overrides the bottom cover.
            double cOverlayBot = cv;
            if (!string.IsNullOrEmpty(bar.Note))
            {
                var mBot = System.Text.RegularExpressions.Regex.Match(bar.Note, @"covBot=(\d+(?:\.\d+)?)");
                if (mBot.Success && double.TryParse(mBot.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double cb))
                    cOverlayBot = cb * MM2FT;
            }
            // The default leg fills the depth less both covers and 20 mm, never below 0.5 ft. For
            // example, 600 mm deep with covBot 75 and cover 50 gives 455 mm.
            double legHFt = bar.A > 0 ? bar.A * MM2FT : Math.Max(0.5, thick - cOverlayBot - cv - 20 * MM2FT);
            // The secondary layer moves one link diameter (LinkDiaMm, else its own diameter)
            // further from the face, past the primary layer.
            double linkDiaFt = secondary ? (bar.LinkDiaMm > 0 ? bar.LinkDiaMm * MM2FT : barD) : 0;
            // Top mats take cover and inset from the top. Bottom mats use the covBot override and
            // ignore inset in Z.
            double zLeg = isTopMat ? ctx.Max.Z - cv - inset - barD / 2 - linkDiaFt
                                   : ctx.Min.Z + cOverlayBot + barD / 2 + linkDiaFt;
            double sideSign = isTopMat ? -1.0 : 1.0;                          // hooks point up for the bottom mat, down for the top

            // Body with a 90° hook at each end.
            XYZ pStart     = new XYZ(ctx.Min.X + cv + inset, ctx.Min.Y + cv + inset, zLeg);
            XYZ hStart     = pStart;
            XYZ bodyEnd    = pStart + bodyDirF * bodyClear;
            XYZ hookEnd    = new XYZ(hStart.X, hStart.Y, hStart.Z + legHFt * sideSign);
            XYZ hookEndEnd = new XYZ(bodyEnd.X, bodyEnd.Y, bodyEnd.Z + legHFt * sideSign);
            var curves = new List<Curve>
            {
                Line.CreateBound(hookEnd, hStart),
                Line.CreateBound(hStart, bodyEnd),
                Line.CreateBound(bodyEnd, hookEndEnd)
            };

            // A missing ShapeCode defaults to 38. An unknown code leaves foundShape null, and that
            // null is what the first attempt receives.
            string shapeCode = (bar.ShapeCode ?? "38").Trim();
            RebarShape foundShape;
            shapes.TryGetValue(shapeCode, out foundShape);
            Rebar m38;
            if (shapeCode == "55")
            {
                // SC-55 U-cap: bottom flanges turned inward, two risers, top bar.
                double vertLeg = 0.500 / 0.609600;          // SC-55 bottom flange length
                // The U's top bar sits under the top cover for top and bottom mats alike.
                double zPadTop = ctx.Max.Z - cv - barD / 2 - linkDiaFt;
                double cHostTopBannedBot = bar.HostBarDiaMm > 0 ? bar.HostBarDiaMm * MM2FT : 0;   // host bar diameter
                // The risers stop at the bottom cover plus the host bar diameter, so the flanges
                // clear a bar layer of that size.
                double zPadTopBar = ctx.Min.Z + cOverlayBot + barD / 2 + cHostTopBannedBot;

                // Top corners of the U
                XYZ topPadLeft  = new XYZ(pStart.X, pStart.Y, zPadTop);
                XYZ topPadRight = pStart + bodyDirF * bodyClear;
                topPadRight = new XYZ(topPadRight.X, topPadRight.Y, zPadTop);

                // Bottom corners of the two legs, and the inward flange ends
                XYZ bottomLeftOuter  = new XYZ(topPadLeft.X, topPadLeft.Y, zPadTopBar);
                XYZ bottomRightOuter = new XYZ(topPadRight.X, topPadRight.Y, zPadTopBar);
                XYZ leftFlangeEnd  = bottomLeftOuter + bodyDirF * vertLeg;
                XYZ rightFlangeEnd = bottomRightOuter - bodyDirF * vertLeg;

                var reshaped = new List<Curve>
                {
                    Line.CreateBound(leftFlangeEnd, bottomLeftOuter),      // left bottom flange
                    Line.CreateBound(bottomLeftOuter, topPadLeft),         // left leg riser
                    Line.CreateBound(topPadLeft, topPadRight),             // top face line
                    Line.CreateBound(topPadRight, bottomRightOuter),       // right leg riser
                    Line.CreateBound(bottomRightOuter, rightFlangeEnd)     // right bottom flange
                };

                // SC-55 goes through MakeLink with its shape code. A shapeless MakeBar is tried
                // only if that fails.
                m38 = MakeLink(host, bType, foundShape, reshaped, normDirF, shapeCode);
                if (m38 == null)
                {
                    m38 = MakeBar(host, bType, null, reshaped, normDirF);
                    if (m38 != null)
                        Logger.Info($"PlaceFoundationMat: SC-55 {mark} fell back to invented shape");
                }
            }
            else
            {
                m38 = MakeBar(host, bType, foundShape, curves, normDirF);
                if (m38 == null)
                {
                    m38 = MakeBar(host, bType, null, curves, normDirF);
                    if (m38 != null)
                        Logger.Info($"PlaceFoundationMat: SC-{shapeCode} {mark} fell back to invented shape");
                }
            }

            if (m38 == null)
            {
                Logger.Warn($"PlaceFoundationMat: {mark} all stages failed");
                return Array.Empty<ElementId>();
            }

            int cnt = bar.Count > 0 ? bar.Count : 1;
            // Without a spacing, the default is 0.656 ft. The count is cut until the set spans no
            // more than normClear. Example: clear 1850 mm at 200 mm cuts a count of 12 to 10 (9 ×
            // 200 = 1800).
            double spacing = bar.Spacing > 0 ? bar.Spacing * MM2FT : 0.656;
            while (cnt > 1 && (cnt - 1) * spacing > normClear + 0.001) cnt--;
            // A spacing at or below MIN_L leaves the single bar without a layout.
            if (cnt > 1 && spacing > MIN_L)
            {
                try { m38.GetShapeDrivenAccessor()
                        .SetLayoutAsNumberWithSpacing(cnt, spacing, true, true, true); }
                catch (Exception ex) { Logger.Warn($"PlaceFoundationMat: SetLayoutAsNumberWithSpacing failed for {mark}: {ex.Message}"); }
            }

            Tag(m38, bar);
            Logger.Info($"PlaceFoundationMat: {mark} SC-{shapeCode} bodyAlongX={bodyAlongX} isTop={isTopMat} cnt={cnt} "
                + $"bodyClear={bodyClear * 304.8:F0}mm hook={legHFt * 304.8:F0}mm");
            return new[] { m38.Id };
        }
    }
}
