/*
 * Places single-layer reinforcement for flat footings and strip footings as Revit Rebar elements,
 * as part of RebarCreator. PlaceStripFooting works out the host's long and short plan axes from
 * the Ctx extents and reads cover overrides from the bar note. It then sends the bar by zone
 * prefix to a routine for transverse U or lapped bars, closed stirrups, longitudinal lacers, or
 * the wall lacer and starter routines. Each routine builds the bar's curves from the Ctx bounds,
 * the covers and the bar diameter. It creates the bar with MakeBar or MakeLink, retrying with a
 * null shape, then sets a number-with-spacing layout, tags the bar and returns its id. On any
 * failure it returns an empty list. The helpers at the end rotate points about a skew centre, map
 * a wall onto the strip's long axis, and clip a segment to a plan rectangle.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RenvaRix.Core.Models;

namespace RenvaRix.Revit.Creation
{
    public partial class RebarCreator
    {
        /// <summary>
        /// Lays one straight bar in a flat footing, one cover in from the minimum corner. If the
        /// zone contains "Top" the bar sits at Max.Z - cv, otherwise at Min.Z + cv. Zones
        /// containing "T2" or "B2" run along Y, and all others run along X. The bar's height is set
        /// by cover alone, with no half-diameter offset. A null zone gives a bottom bar along X.
        /// The shape comes from key "20" and is null when that key is missing.
        /// </summary>
        private IReadOnlyList<ElementId> PlaceFlat(RebarDefinition bar, RebarBarType bType, Element host,
            Ctx ctx, Dictionary<string, RebarShape> shapes, double cv)
        {
            bool top = bar.Zone?.Contains("Top") == true;
            bool cross = bar.Zone?.Contains("T2") == true || bar.Zone?.Contains("B2") == true;
            double z = top ? ctx.Max.Z - cv : ctx.Min.Z + cv;
            XYZ dir = cross ? XYZ.BasisY : XYZ.BasisX;
            // A positive A (mm) sets the length directly. Otherwise the bar spans the run
            // dimension less two covers: Dx = 10 ft and cv = 0.25 ft give 9.5 ft.
            double len = (bar.A > 0) ? bar.A * MM2FT
                : (cross ? ctx.Dy : ctx.Dx) - 2 * cv;
            XYZ st = new XYZ(ctx.Min.X + cv, ctx.Min.Y + cv, z);
            shapes.TryGetValue("20", out var sh);
            var bar_r = MakeBar(host, bType, sh, new List<Curve>
                { Line.CreateBound(st, st + dir * len) }, cross ? XYZ.BasisX : XYZ.BasisY);
            if (bar_r is null) return Array.Empty<ElementId>();
            if (bar.Count > 1)
            {
                // Without a spacing, the bars are spread evenly across the other plan dimension.
                // For example, Dy = 6 ft, cv = 0.25 ft and Count = 12 give 5.5 / 11 = 0.5 ft. If
                // the spacing is not above MIN_L, no layout is set and a single bar remains.
                double spc = bar.Spacing > 0 ? bar.Spacing * MM2FT
                    : ((cross ? ctx.Dx : ctx.Dy) - 2 * cv) / Math.Max(1, bar.Count - 1);
                if (spc > MIN_L)
                    bar_r.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(
                        bar.Count, spc, true, true, true);
            }
            Tag(bar_r, bar);
            return new[] { bar_r.Id };
        }

        /// <summary>
        /// Places one line of strip-footing reinforcement. Bars are distributed along the host's
        /// LONGER plan dimension; the transverse axis runs across the SHORTER plan dimension.
        /// The zone prefix selects the placement routine.
        /// </summary>
        private IReadOnlyList<ElementId> PlaceStripFooting(RebarDefinition bar, RebarBarType bType,
            Element host, Ctx ctx, Dictionary<string, RebarShape> shapes, double cv)
        {
            string zone = bar.Zone ?? string.Empty;
            string note = bar.Note ?? string.Empty;

            // HOST BBox in plan (Revit XY) — footing footprint.
            double planX = ctx.Dx, planY = ctx.Dy, hZ = ctx.Dz;
            // A square footprint counts as X-long. lenLong and widShort are full bounding-box
            // sizes, and covers are taken off later by each routine.
            bool xLong = planX >= planY;
            XYZ longDir = xLong ? XYZ.BasisX : XYZ.BasisY;        // direction bars are laid along
            XYZ shortDir = xLong ? XYZ.BasisY : XYZ.BasisX;       // perpendicular axis
            double lenLong  = xLong ? planX : planY;
            double widShort = xLong ? planY : planX;
            double Hz = hZ;

            // Bottom cover defaults to the side cover unless the note overrides it.
            double covBotFt = cv;

            // Cover overrides carried in the note (`covBot=N`, `covSide=M`, in mm).
            System.Text.RegularExpressions.Match mB = System.Text.RegularExpressions.Regex.Match(
                note, @"covBot=(\d+(?:\.\d+)?)");
            // Only the first covBot match is used. The value is parsed with the invariant culture,
            // so "50.5" reads as 50.5 mm whatever the machine locale.
            if (mB.Success && double.TryParse(mB.Groups[1].Value,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double covBotMmOver))
                covBotFt = covBotMmOver * MM2FT;
            System.Text.RegularExpressions.Match mS = System.Text.RegularExpressions.Regex.Match(
                note, @"covSide=(\d+(?:\.\d+)?)");
            if (mS.Success && double.TryParse(mS.Groups[1].Value,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double covSideMmOver))
            {
                // The old value is kept only for the log line; 304.8 converts feet back to
                // millimetres.
                double oldMm = cv * 304.8;
                // Reassigning cv here changes the side and top cover passed to every routine below
                // for this bar.
                cv = covSideMmOver * MM2FT;
                Logger.Info($"PlaceStripFooting: {bar.BarMark} cover override {oldMm:F0}→{covSideMmOver:F0}mm from covSide sentinel");
            }

            // STRIP WALL LACERS.
            if (zone.StartsWith("Strip-Wall-Lacers"))
                return PlaceStripWallLacers(bar, bType, host, ctx, shapes, cv,
                    longDir, shortDir, lenLong, widShort);

            // STRIP WALL STARTERS.
            if (zone.StartsWith("Strip-Wall-Starters"))
                return PlaceStripWallStarters(bar, bType, host, ctx, shapes, cv,
                    longDir, shortDir, lenLong, widShort);

            // STRIP STIRRUP — SC-60 closed rect.
            if (zone.StartsWith("Strip-Stirrup"))
                return PlaceStripStirrup(bar, bType, host, ctx, shapes, cv,
                    longDir, shortDir, lenLong, widShort, Hz, covBotFt);

            // LONGITUDINAL / LACERS — bars run along the strip inside the top or bottom cover.
            if (zone.StartsWith("Strip-Bottom-Longitudinal") || zone.StartsWith("Strip-Top-Longitudinal"))
                return PlaceStripLacers(bar, bType, host, ctx, shapes, cv,
                    longDir, shortDir, lenLong, widShort, Hz, covBotFt,
                    isTop: zone.StartsWith("Strip-Top-"));

            // TRANSVERSE — bars run across the strip inside the top or bottom cover.
            if (zone.StartsWith("Strip-Bottom-Transverse") || zone.StartsWith("Strip-Top-Transverse"))
                return PlaceStripTransverse(bar, bType, host, ctx, shapes, cv,
                    longDir, shortDir, lenLong, widShort, Hz, covBotFt,
                    isTop: zone.StartsWith("Strip-Top-"));

            // No prefix matched, so nothing is created and the caller receives an empty list.
            Logger.Warn($"PlaceStripFooting: unrecognised zone '{zone}' for {bar.BarMark}; skipping");
            return Array.Empty<ElementId>();
        }

        /// <summary>
        /// Makes one transverse bar that spans across the strip (bodyDir, the short axis) and is
        /// repeated along it (distDir, the long axis). Shape code "55" gives a lapped bar that
        /// drops to the bottom layer. Any other code, defaulting to "38", gives a U-bar with both
        /// legs turned into the section.
        /// </summary>
        private IReadOnlyList<ElementId> PlaceStripTransverse(
            RebarDefinition bar, RebarBarType bType, Element host, Ctx ctx,
            Dictionary<string, RebarShape> shapes, double cv,
            XYZ distDir, XYZ bodyDir, double lenLong, double widShort,
            double Hz, double covBotFt, bool isTop)
        {
            string mark = bar.BarMark ?? string.Empty;
            string code = (bar.ShapeCode ?? "38").Trim();
            // The diameter is cast to int before conversion, so any fraction of a millimetre is
            // dropped.
            double dia = (int)bar.Diameter * MM2FT;
            // Bar SPAN along body direction (the bar's long axis): widShort - 2·cov.
            double barLen = widShort - 2 * cv;
            // Distribution LENGTH along distDir: lenLong - 2·cov.
            double bodyLen = lenLong - 2 * cv;
            if (barLen < MIN_L || bodyLen < MIN_L)
            {
                Logger.Warn($"PlaceStripTransverse: degenerate strip geometry for {mark}");
                return Array.Empty<ElementId>();
            }

            // V-band: Z extent of the bar's band; falls back to the full host height.
            double vBot = bar.WallVBottomMm.HasValue ? bar.WallVBottomMm.Value * MM2FT : ctx.Min.Z;
            double vTop = bar.WallVTopMm.HasValue ? bar.WallVTopMm.Value * MM2FT : ctx.Max.Z;
            // The band height comes from the V limits only when both are given. With only one
            // given, that limit still sets vBot or vTop, but the height falls back to the host's
            // Dz.
            double vband = (bar.WallVBottomMm.HasValue && bar.WallVTopMm.HasValue) ? (vTop - vBot) : Hz;

            // Per-bar wall span along distDir: start offset and distribution length.
            double topEdge = cv;
            if (bar.WallUStartMm.HasValue && bar.WallUEndMm.HasValue)
            {
                // WallUStartMm is applied as an offset from ctx.Min along distDir. It replaces the
                // default start one cover in, and the span is kept at least MIN_L.
                topEdge = bar.WallUStartMm.Value * MM2FT;
                bodyLen = Math.Max(MIN_L, (bar.WallUEndMm.Value - bar.WallUStartMm.Value) * MM2FT);
            }

            // The default leg fills the band less both covers and 20 mm, with a floor of 0.5 ft.
            // For example, a 2 ft band with 0.25 ft covers gives 2 - 0.5 - 0.0656 = 1.434 ft.
            double len = bar.A > 0
                ? bar.A * MM2FT
                : Math.Max(0.5, vband - covBotFt - cv - 20.0 * MM2FT);

            // Within a known V-band, shorten the legs so they stay inside both covers.
            if (bar.WallVBottomMm.HasValue && bar.WallVTopMm.HasValue)
            {
                // With a known band, the leg is capped at the band less both covers and one
                // diameter. The capped value is written back to bar.A in mm, so Tag and any later
                // reader see the shortened leg.
                double maxLeg = vband - covBotFt - cv - dia;
                if (maxLeg > 0.5 && len > maxLeg)
                {
                    len = maxLeg;
                    bar.A = len / MM2FT;
                }
            }

            double zL = bar.LinkDiaMm > 0 ? bar.LinkDiaMm * MM2FT : 0.0;
            // The body sits one cover plus half a diameter inside the face, and it moves in
            // further by the link diameter when one is set.
            double zC = isTop
                ? vTop - cv - dia / 2.0 - zL
                : vBot + covBotFt + dia / 2.0 + zL;
            double legSign = isTop ? -1.0 : 1.0;
            // Along distDir the bar starts at topEdge. Along the across-strip axis, the cv + dia/2
            // set here is replaced by the next step.
            XYZ bod0 = new XYZ(ctx.Min.X + (distDir.X != 0 ? topEdge : cv + dia / 2.0),
                               ctx.Min.Y + (distDir.Y != 0 ? topEdge : cv + dia / 2.0),
                               zC);
            // This sets the across-strip start to exactly ctx.Min plus cv, so the body of length
            // barLen ends one cover short of the far side.
            if (bodyDir.X != 0)
                bod0 = new XYZ(ctx.Min.X + cv, bod0.Y, bod0.Z);
            else
                bod0 = new XYZ(bod0.X, ctx.Min.Y + cv, bod0.Z);

            shapes.TryGetValue(code, out var shape);
            Rebar barElem;
            if (code == "55")
            {
                // Lapped bar: body at zC, drops to the bottom layer at both ends, with 250 mm laps.
                double lap = 250.0 * MM2FT;
                double hostBarDia = bar.HostBarDiaMm > 0 ? bar.HostBarDiaMm * MM2FT : 0.0;
                // The low run sits on the bottom cover, lifted by half its own diameter plus the
                // host bar diameter so it lies on top of the host layer.
                double zLow = vBot + covBotFt + dia / 2.0 + hostBarDia;
                XYZ be = bod0 + bodyDir * barLen;
                XYZ bt = new XYZ(bod0.X, bod0.Y, zLow);
                XYZ by = new XYZ(be.X, be.Y, zLow);
                // The laps turn back inward from both low corners by 250 mm. The curve therefore
                // runs lap, rise, body, drop, lap, as a continuous chain of five lines.
                XYZ lapStart = bt + bodyDir * lap;
                XYZ lapEnd = by - bodyDir * lap;
                var lapPts = new List<Curve>
                {
                    Line.CreateBound(lapStart, bt),
                    Line.CreateBound(bt, bod0),
                    Line.CreateBound(bod0, be),
                    Line.CreateBound(be, by),
                    Line.CreateBound(by, lapEnd),
                };
                // MakeLink is tried first with the looked-up shape. If it returns null, MakeBar
                // retries with no shape and lets the curves alone define the bar.
                barElem = MakeLink(host, bType, shape, lapPts, distDir, code);
                if (barElem is null) barElem = MakeBar(host, bType, null, lapPts, distDir);
            }
            else
            {
                // U-bar: body across the strip, legs turned into the section (up for bottom, down for top).
                XYZ bod1 = bod0 + bodyDir * barLen;
                // legSign sends the legs up from a bottom body and down from a top body, each of
                // length len.
                XYZ leg0 = bod0 + new XYZ(0, 0, len * legSign);
                XYZ leg1 = bod1 + new XYZ(0, 0, len * legSign);
                var placePts = new List<Curve>
                {
                    Line.CreateBound(leg0, bod0),
                    Line.CreateBound(bod0, bod1),
                    Line.CreateBound(bod1, leg1),
                };
                barElem = MakeBar(host, bType, shape, placePts, distDir);
                if (barElem is null) barElem = MakeBar(host, bType, null, placePts, distDir);
            }
            if (barElem is null)
            {
                Logger.Warn($"PlaceStripTransverse: {mark} failed to create bar");
                return Array.Empty<ElementId>();
            }
            // Distribute copies along the strip's long axis (distDir) across the bar's
            // wall-clipped span; the count is refit to the span at the given spacing.
            int cnt = bar.Count > 0 ? bar.Count : 1;
            if (cnt > 1)
            {
                // The count is refit to the span: bodyLen = 9.5 ft with spacing 200 mm (0.656 ft)
                // gives floor(14.48) + 1 = 15. This can raise or lower the requested count. With
                // no spacing given, the spacing is derived from the count, so the fit normally
                // returns the same count.
                double spc = bar.Spacing > 0 ? bar.Spacing * MM2FT : bodyLen / (cnt - 1);
                int fitCnt = (int)Math.Floor(bodyLen / spc) + 1;
                if (fitCnt >= 1 && fitCnt != cnt)
                {
                    Logger.Info($"PlaceStripTransverse: {mark} count {cnt}→{fitCnt} to fill span={bodyLen*304.8:F0}mm spc={spc*304.8:F0}mm");
                    cnt = fitCnt;
                }
                // A layout failure is logged and the single bar created above is still tagged and
                // returned.
                try
                {
                    barElem.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(
                        cnt, spc, true, true, true);
                }
                catch (Exception lx)
                {
                    Logger.Warn($"PlaceStripTransverse: {mark} SetLayoutAsNumberWithSpacing failed: {lx.Message}");
                }
            }
            Tag(barElem, bar);
            Logger.Info($"PlaceStripTransverse: {mark} SC-{code} placed cnt={cnt} body={barLen*304.8:F0}mm");
            return new[] { barElem.Id };
        }

        // STRIP STIRRUP — SC-60 closed rectangle in the strip cross-section, repeated along the strip.
        private IReadOnlyList<ElementId> PlaceStripStirrup(
            RebarDefinition bar, RebarBarType bType, Element host, Ctx ctx,
            Dictionary<string, RebarShape> shapes, double cv,
            XYZ distDir, XYZ bodyDir, double lenLong, double widShort,
            double Hz, double covBotFt)
        {
            // Builds one closed rectangle in the strip's cross-section (bodyDir by Z) and repeats
            // it along distDir. The rectangle is one cover in at the sides and top, and covBotFt
            // up from the bottom.
            string mark = bar.BarMark ?? string.Empty;
            // Use the V-band as the Z extent; fall back to the full host height.
            double zBot = bar.WallVBottomMm.HasValue ? bar.WallVBottomMm.Value * MM2FT : ctx.Min.Z;
            double zTop = bar.WallVTopMm.HasValue ? bar.WallVTopMm.Value * MM2FT : ctx.Max.Z;
            double bodyHt = (bar.WallVBottomMm.HasValue && bar.WallVTopMm.HasValue) ? (zTop - zBot) : Hz;

            // Distribution span along distDir, clipped to the wall's u-range when given.
            double topEdge = cv;
            double spanBodyLen = lenLong - 2 * cv;
            if (bar.WallUStartMm.HasValue && bar.WallUEndMm.HasValue)
            {
                topEdge = bar.WallUStartMm.Value * MM2FT;
                spanBodyLen = Math.Max(MIN_L, (bar.WallUEndMm.Value - bar.WallUStartMm.Value) * MM2FT);
            }

            // Rectangle width across the strip and height inside top and bottom cover.
            double bodyW = widShort - 2 * cv;
            // The height is the band less the top and bottom covers. It is written to bar.A in mm
            // only when both V limits are known and the height exceeds MIN_L.
            double bodyH = bodyHt - cv - covBotFt;
            if (bar.WallVBottomMm.HasValue && bar.WallVTopMm.HasValue && bodyH > MIN_L)
                bar.A = bodyH / MM2FT;
            if (bodyW < MIN_L || bodyH < MIN_L)
            {
                Logger.Warn($"PlaceStripStirrup: degenerate strip cross-section for {mark}");
                return Array.Empty<ElementId>();
            }

            // The start corner takes topEdge along distDir and cv across the strip, at the bottom
            // cover height. The four lines run from it around the rectangle and back to the start.
            XYZ bp = new XYZ(ctx.Min.X + (distDir.X != 0 ? topEdge : 0.0) + (bodyDir.X != 0 ? cv : 0.0),
                             ctx.Min.Y + (distDir.Y != 0 ? topEdge : 0.0) + (bodyDir.Y != 0 ? cv : 0.0),
                             zBot + covBotFt);
            XYZ q1 = bp + bodyDir * bodyW;
            XYZ q2 = q1 + new XYZ(0, 0, bodyH);
            XYZ q3 = bp + new XYZ(0, 0, bodyH);

            // Single closed rectangle.
            var pts = new List<Curve>
            {
                Line.CreateBound(bp, q1),
                Line.CreateBound(q1, q2),
                Line.CreateBound(q2, q3),
                Line.CreateBound(q3, bp),
            };

            shapes.TryGetValue("60", out var shape);
            Rebar barElem = MakeLink(host, bType, shape, pts, distDir, "60");
            if (barElem is null) barElem = MakeLink(host, bType, null, pts, distDir, "60");
            if (barElem is null)
            {
                Logger.Warn($"PlaceStripStirrup: {mark} all stages failed");
                return Array.Empty<ElementId>();
            }

            int cnt = bar.Count > 0 ? bar.Count : 1;
            if (cnt > 1)
            {
                double spc = bar.Spacing > 0 ? bar.Spacing * MM2FT : spanBodyLen / (cnt - 1);
                // Unlike the transverse routine, this only lowers the count. For example, a 9.5 ft
                // span at 1 ft spacing fits 10, so a request for 12 becomes 10, while a request
                // for 8 stays 8.
                int fitCnt = (int)Math.Floor(spanBodyLen / spc) + 1;
                if (cnt > fitCnt && fitCnt >= 1)
                {
                    Logger.Info($"PlaceStripStirrup: {mark} clamping cnt {cnt}→{fitCnt} to fit strip lenLong={lenLong*304.8:F0}mm spc={spc*304.8:F0}mm");
                    cnt = fitCnt;
                }
                try
                {
                    barElem.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(
                        cnt, spc, true, true, true);
                }
                catch (Exception lx)
                {
                    Logger.Warn($"PlaceStripStirrup: {mark} SetLayoutAsNumberWithSpacing failed: {lx.Message}");
                }
            }
            Tag(barElem, bar);
            Logger.Info($"PlaceStripStirrup: {mark} SC-60 placed cnt={cnt} {bodyW*304.8:F0}×{bodyH*304.8:F0}mm");
            return new[] { barElem.Id };
        }

        // STRIP FOOTING LACERS (longitudinal) — bars run along distDir (lenLong) and are
        // spread across the strip width. Bottom bars sit above the bottom cover, top bars
        // below the top cover, both inside any link.
        private IReadOnlyList<ElementId> PlaceStripLacers(
            RebarDefinition bar, RebarBarType bType, Element host, Ctx ctx,
            Dictionary<string, RebarShape> shapes, double cv,
            XYZ distDir, XYZ bodyDir, double lenLong, double widShort,
            double Hz, double covBotFt, bool isTop)
        {
            string mark = bar.BarMark ?? string.Empty;
            double dia = (int)bar.Diameter * MM2FT;
            double span = lenLong - 2 * cv;
            double spanTop = cv;
            double wzBot = ctx.Min.Z;
            double wzTop = ctx.Max.Z;
            if (bar.WallUStartMm.HasValue && bar.WallUEndMm.HasValue)
            {
                spanTop = bar.WallUStartMm.Value * MM2FT;
                span = Math.Max(MIN_L, (bar.WallUEndMm.Value - bar.WallUStartMm.Value) * MM2FT);
            }
            if (bar.WallVBottomMm.HasValue) wzBot = bar.WallVBottomMm.Value * MM2FT;
            if (bar.WallVTopMm.HasValue) wzTop = bar.WallVTopMm.Value * MM2FT;
            // The span check runs after the U override, although that override already keeps the
            // span at least MIN_L.
            if (span < MIN_L)
            {
                Logger.Warn($"PlaceStripLacers: degenerate length for {mark}");
                return Array.Empty<ElementId>();
            }
            double zLinkM = bar.LinkDiaMm > 0 ? bar.LinkDiaMm * MM2FT : 0.0;
            double zL = isTop
                ? wzTop - cv - dia / 2.0 - zLinkM
                : wzBot + covBotFt + dia / 2.0 + zLinkM;
            // A count of zero or less falls back to four bars.
            int cnt = Math.Max(1, bar.Count > 0 ? bar.Count : 4);
            // The first bar is centred cv + dia/2 from the edge. Spreading over widShort - 2cv -
            // dia puts the last centre the same distance from the far edge. For example, widShort
            // = 2 ft, cv = 0.25 ft, dia = 0.0656 ft and four bars give 1.434 / 3 = 0.478 ft
            // spacing.
            double barOffU = widShort - 2 * cv - dia;
            shapes.TryGetValue("20", out var sh);
            double left = cv + dia / 2.0;
            XYZ st = new XYZ(ctx.Min.X + (distDir.X != 0 ? spanTop : 0.0) + (bodyDir.X != 0 ? left : 0.0),
                             ctx.Min.Y + (distDir.Y != 0 ? spanTop : 0.0) + (bodyDir.Y != 0 ? left : 0.0),
                             zL);
            XYZ et = st + distDir * span;
            var pts = new List<Curve> { Line.CreateBound(st, et) };
            Rebar barElem = MakeBar(host, bType, sh, pts, bodyDir);
            if (barElem is null) barElem = MakeBar(host, bType, null, pts, bodyDir);
            if (barElem is null)
            {
                Logger.Warn($"PlaceStripLacers: {mark} MakeBar returned null");
                return Array.Empty<ElementId>();
            }
            if (cnt > 1)
            {
                double spc2 = barOffU / (cnt - 1);
                try
                {
                    barElem.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(cnt, spc2, true, true, true);
                }
                catch (Exception lx)
                {
                    Logger.Warn($"PlaceStripLacers: {mark} SetLayoutAsNumberWithSpacing failed: {lx.Message}");
                }
            }
            Tag(barElem, bar);
            Logger.Info($"PlaceStripLacers: {mark} SC-20 grouped cnt={cnt} length={span*304.8:F0}mm at z={zL*304.8:F0}mm (isTop={isTop})");
            return new[] { barElem.Id };
        }

        /// <summary>Projects a wall's straight location line onto the strip's long axis
        /// (distDir) and returns its span along the strip, clamped to [0, lenLong].
        /// Returns false when the wall has no straight location line.</summary>
        private bool WallSpanAlongStrip(Element wallEl, Ctx ctx, XYZ distDir, double lenLong,
            out double wallStartFt, out double wallEndFt)
        {
            wallStartFt = 0;
            wallEndFt = lenLong;
            if ((wallEl?.Location as LocationCurve) is not { Curve: Line wallLine }) return false;
            double wlen = wallLine.Length;
            XYZ mid = (wallLine.GetEndPoint(0) + wallLine.GetEndPoint(1)) / 2.0;
            // Unrotate to plan-axis frame: the unrotated centroid is mid rotated by
            // -SkewAngle around SkewCenter.
            if (ctx.SkewAngle != 0.0 && ctx.SkewCenter is not null)
                mid = RotateZ(mid, ctx.SkewCenter, -ctx.SkewAngle);
            double ctr = distDir.X != 0
                ? mid.X - ctx.Min.X
                : mid.Y - ctx.Min.Y;
            double s0 = ctr - wlen / 2.0, s1 = ctr + wlen / 2.0;
            // A span that overhangs an end is shifted, not shortened. For example, lenLong = 20,
            // ctr = 1 and wlen = 6 give -2..4, which shifts to 0..6. A wall longer than the strip
            // ends up clamped to 0..lenLong.
            if (s0 < 0) { s1 -= s0; s0 = 0; }
            if (s1 > lenLong) { s0 = Math.Max(0, s0 - (s1 - lenLong)); s1 = lenLong; }
            wallStartFt = s0;
            wallEndFt = s1;
            // An empty or inverted span falls back to the whole strip.
            if (wallEndFt <= wallStartFt) { wallStartFt = 0; wallEndFt = lenLong; }
            Logger.Info($"WallSpanAlongStrip: wall {wallEl.Id} curveLen={wlen*304.8:F0}mm centreAlong={ctr*304.8:F0}mm → span {wallStartFt*304.8:F0}–{wallEndFt*304.8:F0}mm of strip {lenLong*304.8:F0}mm");
            return true;
        }

        /// <summary>Rotate point around z-axis by angle (radians) around axis center (x,y).</summary>
        private static XYZ RotateZ(XYZ p, XYZ c, double ang)
        {
            double dx = p.X - c.X, dy = p.Y - c.Y;
            double cs = Math.Cos(ang), sn = Math.Sin(ang);
            return new XYZ(c.X + dx * cs - dy * sn, c.Y + dx * sn + dy * cs, p.Z);
        }

        /// <summary>
        /// Clips segment a–b to a plan rectangle using the Liang–Barsky parameter form and returns
        /// false when no part lies inside. The clipped ends keep the Z of a and b rather than
        /// interpolating it. On false, ca and cb are left as a and b.
        /// </summary>
        private static bool ClipSegmentXY(
            XYZ a, XYZ b,
            double xmin, double xmax, double ymin, double ymax,
            out XYZ ca, out XYZ cb)
        {
            double ax = a.X, ay = a.Y;
            double dx = b.X - ax, dy = b.Y - ay;
            double t0 = 0.0, t1 = 1.0;
            // Each p/q pair belongs to one edge: xmin, xmax, ymin, then ymax. A point at parameter
            // t is inside that edge when t·p[i] ≤ q[i].
            double[] p = new[] { -dx, dx, -dy, dy };
            double[] q = new[]
            {
                ax               - xmin,
                xmax             - ax,
                ay               - ymin,
                ymax             - ay,
            };
            ca = a; cb = b;
            for (int i = 0; i < 4; i++)
            {
                // When the segment is parallel to an edge, it is entirely outside if it starts
                // beyond that edge, and otherwise that edge puts no limit on t.
                if (Math.Abs(p[i]) < 1e-12)
                {
                    if (q[i] < 0.0) return false;
                    continue;
                }
                double r = q[i] / p[i];
                // A negative p means the segment enters across this edge and can only raise t0,
                // while a positive p means it leaves and can only lower t1. For example, (-1, 0)
                // to (1, 0) against [0, 2]×[-1, 1] gives t0 = 0.5 and t1 = 1, so the result is (0,
                // 0) to (1, 0).
                if (p[i] < 0.0)
                {
                    if (r > t1) return false;
                    if (r > t0) t0 = r;
                }
                else
                {
                    if (r < t0) return false;
                    if (r < t1) t1 = r;
                }
            }
            if (t1 < t0) return false;
            ca = new XYZ(ax + t0 * dx, ay + t0 * dy, a.Z);
            cb = new XYZ(ax + t1 * dx, ay + t1 * dy, b.Z);
            return true;
        }
    }
}
