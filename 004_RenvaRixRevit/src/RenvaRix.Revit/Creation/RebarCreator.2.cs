/*
 * Turns foundation mat bar definitions into Revit rebar for two layouts: a diagonal stack of
 * hooked bars, and a "Range-5" set of straight rows or columns. Both methods read their layout
 * from key=value tokens in the bar's note. Positions in those tokens are in mm from the host's
 * plan minimum (ctx.Min) and are converted to model units with MM2FT. The z-layer comes from the
 * cover, the bar diameter and an optional LinkDiaMm lift off the top or bottom face. Each method
 * tries its own sequence of creators (MakeLink with a shape template,
 * RebarApiCompat.CreateFreeForm, MakeBar) until one returns a bar, then passes it to Tag. The Vary
 * path also stamps per-bar marks through _usedInstanceMarks, _elementIdentityCache and
 * _perBarMarkStamped, which persist across calls on the same RebarCreator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RenvaRix.Core.Geometry;
using RenvaRix.Core.Models;
using RenvaRix.Revit.Commands;

namespace RenvaRix.Revit.Creation
{
    public partial class RebarCreator
    {
        /// <summary>
        /// Mat zone diagonal placement. The bar note carries the direction
        /// (dir=x,y), the anchor in mm from the host's plan minimum
        /// (anchor=x,y) and the side of the perpendicular stack (perpSign=±1).
        /// Tries a native shape-driven set first, then one multi-loop free-form
        /// bar, and finally places each bar on its own.
        /// </summary>
        private IReadOnlyList<ElementId> PlaceFoundationMatDiagonal(
            RebarDefinition bar, RebarBarType bType, Element? host,
            Ctx ctx, Dictionary<string, RebarShape> shapes, double cv)
        {
            // The mark is used only in log lines and falls back to "?" when the definition has
            // none.
            string mark = bar.BarMark ?? "?";
            string zone = bar.Zone ?? "";
            string note = bar.Note ?? "";
            // The diameter is cast to int before conversion, so only its whole-number value
            // becomes the bar thickness used for the z-layer.
            double diaFt = (int)bar.Diameter * MM2FT;

            // Parse direction + anchor from note
            double dirX = 1.0, dirY = 0.0, anchorWorldMmX = 0.0, anchorWorldMmY = 0.0;
            // Each number may carry a minus sign and a dot or comma decimal. For example,
            // "dir=0,7071,0,7071" still splits into "0,7071" and "0,7071", because each group
            // takes at most one separator followed by digits.
            var dM = Regex.Match(note, @"dir=(-?\d+(?:[.,]\d+)?),(-?\d+(?:[.,]\d+)?)");
            if (dM.Success)
            {
                // Comma decimals are rewritten to dots so invariant-culture parsing reads them the
                // same on any machine locale.
                string sx = dM.Groups[1].Value.Replace(',', '.');
                string sy = dM.Groups[2].Value.Replace(',', '.');
                // If the token is absent, the defaults (1,0) stay and the bar runs along +X. A
                // failed TryParse would set the component to 0.
                double.TryParse(sx, NumberStyles.Float, CultureInfo.InvariantCulture, out dirX);
                double.TryParse(sy, NumberStyles.Float, CultureInfo.InvariantCulture, out dirY);
            }
            // Without an anchor token the bar starts at the host's plan minimum corner (0,0 mm).
            var aM = Regex.Match(note, @"anchor=(-?\d+(?:[.,]\d+)?),(-?\d+(?:[.,]\d+)?)");
            if (aM.Success)
            {
                string sx = aM.Groups[1].Value.Replace(',', '.');
                string sy = aM.Groups[2].Value.Replace(',', '.');
                double.TryParse(sx, NumberStyles.Float, CultureInfo.InvariantCulture, out anchorWorldMmX);
                double.TryParse(sy, NumberStyles.Float, CultureInfo.InvariantCulture, out anchorWorldMmY);
            }
            int perpSign = 1;
            // Only a literal "1" or "-1" is captured. Any other value, or a missing token, leaves
            // the stack on the +1 side.
            var ps = Regex.Match(note, @"perpSign=(-?1)");
            if (ps.Success) perpSign = ps.Groups[1].Value == "-1" ? -1 : 1;

            // Normalise the direction (XY only)
            double dlen = Math.Sqrt(dirX * dirX + dirY * dirY);
            // A zero vector, such as "dir=0,0", cannot give a direction, so nothing is placed and
            // an empty list is returned.
            if (dlen < 1e-6)
            {
                Logger.Warn($"PlaceFoundationMatDiagonal: {mark} invalid direction in note");
                return Array.Empty<ElementId>();
            }
            // Normalising makes the body length exact regardless of how the note scaled the
            // vector: dir=3,4 becomes (0.6, 0.8).
            dirX /= dlen; dirY /= dlen;
            // Perp = dir rotated 90° CCW: (-dirY, dirX); flip by perpSign
            double perpVX = perpSign * (-dirY);
            double perpVY = perpSign * ( dirX);

            var dirV  = new XYZ(dirX,  dirY,  0.0);
            var perpV = new XYZ(perpVX, perpVY, 0.0);

            // The body is at least 150 mm and each hook at least 50 mm, whatever B and A hold.
            double body      = Math.Max(150.0, bar.B);
            double bodyFt    = body * MM2FT;
            double hook      = Math.Max(50.0, bar.A);
            double hookFt    = hook * MM2FT;
            // Top or bottom mat is decided only by the substring "Top-Mat" in the zone name.
            bool   isTopMat  = zone.Contains("Top-Mat");
            double coverMm   = cv;
            // Bottom-mat per-zone covBot override.
            var coverBotMatch = Regex.Match(note, @"covBot=(\d+(?:\.\d+)?)");
            if (coverBotMatch.Success && double.TryParse(coverBotMatch.Groups[1].Value,
                NumberStyles.Float, CultureInfo.InvariantCulture, out double mCovBot))
                coverMm = mCovBot * MM2FT;

            // Explicit LinkDiaMm lifts the mat layer clear of the host bars.
            double hostClearFt = bar.LinkDiaMm > 0 ? bar.LinkDiaMm * MM2FT : 0.0;

            // A top mat sits below the top face by cover, half a bar and the lift. A bottom mat
            // sits above the bottom face by the same terms, using the covBot override when
            // present.
            double zLayer = isTopMat
                ? ctx.Max.Z - cv - diaFt / 2.0 - hostClearFt     // top surface - lift
                : ctx.Min.Z + coverMm + diaFt / 2.0 + hostClearFt; // bottom surface + lift
            // Hooks point into the slab: down (-1) from a top mat, up (+1) from a bottom mat.
            double downwardSign = isTopMat ? -1.0 : 1.0;

            // Base anchor point = note anchor lifted to the z-layer.
            var anchorWorld = new XYZ(
                ctx.Min.X + anchorWorldMmX * MM2FT,
                ctx.Min.Y + anchorWorldMmY * MM2FT,
                zLayer);

            // q1 → q2 is the body along the diagonal; q0 and q3 are the hooks.
            var q1 = anchorWorld;
            // q2 is the body end, body length along the unit direction from the anchor.
            var q2 = q1 + dirV * bodyFt;
            // Both hooks are vertical legs of hook length at each end of the body. For example, a
            // 200 mm hook on a bottom mat rises 200 mm from q1 and from q2.
            var q0 = q1 + new XYZ(0, 0, hookFt * downwardSign);
            var q3 = q2 + new XYZ(0, 0, hookFt * downwardSign);

            // A missing shape code defaults to "38". The trimmed code is also the key into the
            // shapes template dictionary.
            string shapeCode = (bar.ShapeCode ?? "38").Trim();
            Logger.Info($"PlaceFoundationMatDiagonal: {mark} SC-{shapeCode} INTENT " +
                $"dir=({dirX:F4},{dirY:F4}) perpSign={perpSign} " +
                $"q0=({q0.X:F3},{q0.Y:F3},{q0.Z:F3}) " +
                $"q1=({q1.X:F3},{q1.Y:F3},{q1.Z:F3}) " +
                $"q2=({q2.X:F3},{q2.Y:F3},{q2.Z:F3}) " +
                $"q3=({q3.X:F3},{q3.Y:F3},{q3.Z:F3}) " +
                $"body={body:F0}mm hook={hook:F0}mm");

            // At least one bar is placed. A non-positive spacing falls back to 75 mm between bars
            // of the stack.
            int matCount    = Math.Max(1, bar.Count);
            double spacingMm = bar.Spacing > 0 ? (double)bar.Spacing : 75.0;
            double spacingFtStack = spacingMm * MM2FT;

            int diagCount  = matCount;
            double diagSpacingFt = spacingFtStack;

            var placed = new List<ElementId>();
            // Counts bars attributed to a fallback path for the summary logs. Stage 0 also sets it
            // when it succeeds.
            int usedFallback = 0;

            // Helper: build one (q0, q1, q2, q3) chain per bar, stacked along the
            // perpendicular and centred on the anchor.
            List<IList<Curve>> BuildDiagonalLoops()
            {
                var result = new List<IList<Curve>>();
                for (int i = 0; i < diagCount; i++)
                {
                    // Offsets are centred on the anchor. Three bars at 75 mm give -75, 0 and +75
                    // mm along perpV; four give -112.5, -37.5, +37.5 and +112.5 mm. Loop 0
                    // therefore always holds the most negative offset.
                    double stackDOffset = (i - (diagCount - 1) / 2.0) * diagSpacingFt;
                    var stackOffsetV = perpV * stackDOffset;
                    var p0 = q0 + stackOffsetV;
                    var p1 = q1 + stackOffsetV;
                    var p2 = q2 + stackOffsetV;
                    var p3 = q3 + stackOffsetV;
                    // Each loop is one hook-body-hook chain whose lines meet end to end, which the
                    // curve-based creators expect.
                    result.Add(new List<Curve>
                    {
                        Line.CreateBound(p0, p1),
                        Line.CreateBound(p1, p2),
                        Line.CreateBound(p2, p3)
                    });
                }
                return result;
            }

            var loops = BuildDiagonalLoops();

            RebarShape? diagTemplate = null;
            // A missing template leaves diagTemplate null. That skips Stage 0 and the later shape
            // reassignment.
            shapes.TryGetValue(shapeCode, out diagTemplate);

            Rebar? rebar = null;
            string diagPath = "";

            // ── STAGE 0: native shape-driven bar, spread with SetLayoutAsNumberWithSpacing.
            // If Revit projects the bar off the requested direction, the trial bar
            // is deleted and the free-form path takes over.
            if (host != null && diagTemplate != null && loops.Count > 0)
            {
                // The whole stage is wrapped so any exception from MakeLink drops through to the
                // free-form stage with rebar still null.
                try
                {
                    var firstLoop = loops[0];
                    // Only the first (most negative offset) loop is built. perpV is passed as the
                    // normal, the same direction the layout below spreads copies along.
                    Rebar? diagRebar = MakeLink(host, bType, diagTemplate, firstLoop, perpV, shapeCode);
                    if (diagRebar != null)
                    {
                        bool projected = false;
                        try
                        {
                            // The centreline is read back to check whether the created bar still
                            // follows the requested plan direction.
                            var actualCurves = diagRebar.GetCenterlineCurves(false, false, false,
                                MultiplanarOption.IncludeOnlyPlanarCurves, 0);
                            if (actualCurves != null && actualCurves.Count > 0)
                            {
                                // Pick the longest curve (the body line)
                                Curve? bodyCurve = null;
                                // The longest segment is taken as the body, on the assumption that
                                // the hooks are shorter.
                                double bestLen = 0.0;
                                foreach (var c in actualCurves)
                                {
                                    var cl = c.Length;
                                    if (cl > bestLen) { bestLen = cl; bodyCurve = c; }
                                }
                                if (bodyCurve != null)
                                {
                                    var s = bodyCurve.GetEndPoint(0);
                                    var e = bodyCurve.GetEndPoint(1);
                                    double actualDx = e.X - s.X, actualDy = e.Y - s.Y;
                                    double actualLen = Math.Sqrt(actualDx*actualDx + actualDy*actualDy);
                                    // A segment with no plan length (a vertical leg) keeps a zero
                                    // direction. Its dot product is then 0, so it counts as
                                    // projected.
                                    if (actualLen > 1e-6) { actualDx /= actualLen; actualDy /= actualLen; }
                                    double dotABS = dirX * actualDx + dirY * actualDy;
                                    // |dot| < 0.99 means the body has turned more than about 8.1°
                                    // from the requested direction. The absolute value lets a body
                                    // drawn end-to-start still pass.
                                    if (Math.Abs(dotABS) < 0.99)
                                    {
                                        projected = true;
                                        Logger.Warn($"PlaceFoundationMatDiagonal: {mark} shape-driven projected from " +
                                            $"intent=({dirX:F3},{dirY:F3}) to actual=({actualDx:F3},{actualDy:F3}) dot={dotABS:F4} — " +
                                            "deleting and falling back to free-form");
                                    }
                                }
                            }
                        }
                        catch (Exception rbEx)
                        {
                            // If the readback itself fails, projected stays false and the trial
                            // bar is kept as the result.
                            Logger.Warn($"PlaceFoundationMatDiagonal: {mark} Stage 0 readback failed: {rbEx.Message} — accepting shape-driven anyway");
                        }

                        if (projected)
                        {
                            try
                            {
                                // After deletion rebar is still null, so Stage 1 runs. A failed
                                // delete is only logged.
                                _doc.Delete(diagRebar.Id);
                            }
                            catch (Exception delEx)
                            {
                                Logger.Warn($"PlaceFoundationMatDiagonal: {mark} failed to delete projected trial bar: {delEx.Message}");
                            }
                        }
                        else
                        {
                            // A single bar needs no layout. For several bars the set is spread
                            // from the first bar.
                            if (diagCount > 1)
                            {
                                try
                                {
                                    // The arguments are count, spacing, bars on the normal side,
                                    // include first and include last. Starting at loop 0 and
                                    // stepping toward +perpV reproduces the centred offsets from
                                    // BuildDiagonalLoops.
                                    diagRebar.GetShapeDrivenAccessor()
                                        .SetLayoutAsNumberWithSpacing(diagCount, diagSpacingFt, true, true, true);
                                }
                                catch (Exception layEx)
                                {
                                    // A layout failure still keeps the single trial bar as the
                                    // result.
                                    Logger.Warn($"PlaceFoundationMatDiagonal: {mark} SetLayoutAsNumberWithSpacing failed: {layEx.Message}");
                                }
                            }
                            rebar = diagRebar;
                            diagPath = "shape-driven-set";
                            usedFallback = diagCount;
                            Logger.Info($"PlaceFoundationMatDiagonal: {mark} Stage 0 shape-driven succeeded — no projection, SC-{shapeCode} classified natively");
                        }
                    }
                    else
                    {
                        Logger.Info($"PlaceFoundationMatDiagonal: {mark} Stage 0 shape-driven returned null — falling back to free-form");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn($"PlaceFoundationMatDiagonal: {mark} Stage 0 shape-driven threw: {ex.Message} — falling back to free-form");
                }
            }

            // ── STAGE 1: one free-form bar holding all loops ────
            if (rebar == null && host != null && loops.Count > 0)
            {
                try
                {
                    // All loops go into one free-form element. The validation result is logged
                    // when creation returns null.
                    Rebar? freeFormMultiLoop = RebarApiCompat.CreateFreeForm(
                        _doc, bType, host, loops, out var multiValidation);
                    if (freeFormMultiLoop != null)
                    {
                        rebar = freeFormMultiLoop;
                        diagPath = "free-form-multi-loop";
                    }
                    else
                    {
                        Logger.Warn($"PlaceFoundationMatDiagonal: {mark} multi-loop CreateFreeForm returned null, validation={multiValidation}");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn($"PlaceFoundationMatDiagonal: {mark} multi-loop CreateFreeForm threw: {ex.Message}");
                    // Leaves rebar null so Stage 2 runs.
                    rebar = null;
                }
            }

            // ── STAGE 2 (last resort): one bar per loop.
            if (rebar == null)
            {
                // Each loop becomes its own bar through MakeBar with no shape. Failures are
                // skipped, so fewer than diagCount ids may come back, and the log reports
                // cnt=placed/diagCount.
                for (int li = 0; li < loops.Count; li++)
                {
                    var l0 = loops[li];
                    var p = MakeBar(host, bType, null, l0, perpV);
                    if (p != null)
                    {
                        usedFallback++;
                        Tag(p, bar);
                        placed.Add(p.Id);
                        // The warning is logged once, on the first loop, rather than per bar.
                        if (li == 0)
                            Logger.Warn($"PlaceFoundationMatDiagonal: {mark} fell back to per-bar shape-driven (projection risk)");
                    }
                }
                Logger.Info($"PlaceFoundationMatDiagonal: {mark} SC-{shapeCode} dir=({dirX:F3},{dirY:F3}) " +
                    $"body={body:F0}mm cnt={placed.Count}/{diagCount} spc={spacingMm:F0}mm " +
                    $"perpSign={perpSign} fallback={usedFallback}");
                // This path returns early, so its bars get no shape reassignment or readback.
                return placed.ToArray();
            }

            // Reassign the template shape so the bar schedules with the requested code.
            if (diagTemplate != null && !TryReassignRebarShape(rebar, diagTemplate, shapeCode))
            {
                Logger.Warn($"PlaceFoundationMatDiagonal: {mark} could not reassign shape to SA template SC-{shapeCode} — bar will schedule as auto-classified");
            }
            // Only one element id is returned for the whole stack on these paths.
            Tag(rebar, bar);
            placed.Add(rebar.Id);
            try
            {
                // This readback is diagnostic only. It uses a stricter threshold (0.996, about
                // 5.1°) than Stage 0 and never changes the result.
                var actualCurves = rebar.GetCenterlineCurves(false, false, false,
                    MultiplanarOption.IncludeOnlyPlanarCurves, 0);
                if (actualCurves != null && actualCurves.Count > 0)
                {
                    Curve? bodyCurve = null;
                    double bestLen = 0.0;
                    foreach (var c in actualCurves)
                    {
                        var cl = c.Length;
                        if (cl > bestLen) { bestLen = cl; bodyCurve = c; }
                    }
                    if (bodyCurve != null)
                    {
                        var s = bodyCurve.GetEndPoint(0);
                        var e = bodyCurve.GetEndPoint(1);
                        double actualDx = e.X - s.X, actualDy = e.Y - s.Y;
                        double actualLen = Math.Sqrt(actualDx*actualDx + actualDy*actualDy);
                        if (actualLen > 1e-6) { actualDx /= actualLen; actualDy /= actualLen; }
                        Logger.Info($"PlaceFoundationMatDiagonal: {mark} ACTUAL body " +
                            $"start=({s.X:F3},{s.Y:F3},{s.Z:F3}) " +
                            $"end=({e.X:F3},{e.Y:F3},{e.Z:F3}) " +
                            $"dir=({actualDx:F4},{actualDy:F4}) len_ft={bestLen:F3}");
                        double actDot = dirX * actualDx + dirY * actualDy;
                        if (Math.Abs(actDot) < 0.996)
                        {
                            Logger.Warn($"PlaceFoundationMatDiagonal: {mark} DIRECTION PROJECTED — " +
                                $"intent=({dirX:F3},{dirY:F3}) actual=({actualDx:F3},{actualDy:F3}) dot={actDot:F4}");
                        }
                    }
                }
            }
            catch (Exception rbEx)
            {
                Logger.Warn($"PlaceFoundationMatDiagonal: {mark} readback failed: {rbEx.Message}");
            }
            // Log the perpendicular offsets of the first and last bar
            try
            {
                // These are the nominal offsets from BuildDiagonalLoops, in mm. Four bars at 75 mm
                // give -112.5 and +112.5.
                double bar0PerpOffset = (0-(diagCount-1)/2.0)*spacingMm;
                double barLastPerpOffset = (diagCount-1-(diagCount-1)/2.0)*spacingMm;
                Logger.Info($"PlaceFoundationMatDiagonal: {mark} CENTRING " +
                    $"bar0_perpOffset={bar0PerpOffset:F0}mm bar{diagCount-1}_perpOffset={barLastPerpOffset:F0}mm " +
                    $"(should be equal magnitude opposite sign if centred — perp dir along ({perpV.X:F3},{perpV.Y:F3}))");
            }
            catch { /* best-effort only */ }
            // loops.Count equals diagCount here, so the summary reports the planned stack size.
            Logger.Info($"PlaceFoundationMatDiagonal: {mark} SC-{shapeCode} " +
                $"dir=({dirX:F3},{dirY:F3}) " +
                $"body={body:F0}mm cnt={diagCount} spc={spacingMm:F0}mm " +
                $"perpSign={perpSign} via [{diagPath}] (single set with {loops.Count} bars)");
            return placed.ToArray();
        }

        /// <summary>Mat zone Range-5 placement.
        /// The note carries `range5=horiz|vert along=N,M cross=X,Y` (invariant-locale)
        /// and, for Vary zones, `poly=x1,y1;x2,y2;...`.
        ///
        /// Rows are stepped through [along0, along1]; each bar spans [cross0, cross1]
        /// (or the polygon clip for Vary zones).
        /// HORIZ: bars run along X, one per Y row. VERT: bars run along Y, one per X column.
        /// Spacing default = 200mm.</summary>
        private IReadOnlyList<ElementId> PlaceFoundationRange5(
            RebarDefinition bar, RebarBarType bType, Element? host,
            Ctx ctx, Dictionary<string, RebarShape> shapes, double cv)
        {
            // The mark is used only in logs. Unlike barMark below, it falls back to "?" when
            // missing.
            string mark = bar.BarMark ?? "?";
            string zone = bar.Zone ?? "";
            string note = bar.Note   ?? "";
            string shapeCode = (bar.ShapeCode ?? "38").Trim();

            // Shape-driven bar from the template for shapeCode.
            Rebar? BuildShapeDriven(IList<Curve> cvs, XYZ normal)
            {
                // The template is looked up on each call. An unknown code passes a null shape to
                // MakeLink, and any exception becomes a null result.
                RebarShape? sA = null; shapes.TryGetValue(shapeCode, out sA);
                try { return MakeLink(host, bType, sA, cvs, normal, shapeCode); }
                catch (Exception ex)
                {
                    Logger.Warn($"PlaceFoundationRange5: {mark} BuildShapeDriven SC-{shapeCode} threw: {ex.Message}");
                    return null;
                }
            }
            double dia     = (int)bar.Diameter * MM2FT;
            // Top and Vary are detected by the substrings "-Top-" and "-Vary" in the zone name.
            bool   isTop   = zone.Contains("-Top-");
            bool   isVary  = zone.Contains("-Vary");

            // ── Parse range5 payload from the note ────────────────────
            bool   isHoriz = true;
            // Without a range5 token the bars run horizontally (along X).
            var    dirM    = Regex.Match(note, @"range5=(horiz|vert)");
            if (dirM.Success) isHoriz = dirM.Groups[1].Value == "horiz";

            double along0 = 0, along1 = 0, cross0 = 0, cross1 = 0;
            // Both pairs start at 0 and are in mm from the host's plan minimum. along is the row
            // axis and cross is the bar's own extent.
            ParseInvariantPair(note, "along", out along0, out along1);
            ParseInvariantPair(note, "cross", out cross0, out cross1);

            // Parse `poly=x1,y1;x2,y2;...` vertices for polygon clip (Vary path).
            var poly = ParsePoly(note);
            // A Vary zone without a usable polygon still takes the per-bar Vary path below, but
            // every row uses the plain cross bounds.
            if (poly.Count < 3 && isVary)
                Logger.Warn($"PlaceFoundationRange5: {mark} VARY range with <3 poly vertices — using crossMin/Max as fallback bounds");

            double hookMm  = Math.Max(50.0, bar.A);
            double hookFt  = hookMm * MM2FT;
            // Here perpSign is the vertical hook sign: hooks point down from a top layer and up
            // from a bottom layer.
            double perpSign   = isTop ? -1.0 : 1.0;
            double hostClearFt = bar.LinkDiaMm > 0 ? bar.LinkDiaMm * MM2FT : 0.0;
            // Same z-layer rule as the diagonal mat, except cv is always used, with no covBot
            // override.
            double origZ = isTop
                ? ctx.Max.Z - cv - dia / 2.0 - hostClearFt
                : ctx.Min.Z + cv + dia / 2.0 + hostClearFt;

            // ── Spacing & count ──────────────────────────────────────────
            int cnt = Math.Max(1, bar.Count);
            // A non-positive spacing falls back to 200 mm between rows.
            double spcMm = bar.Spacing > 0 ? (double)bar.Spacing : 200.0;
            double spcFt = spcMm * MM2FT;

            // ── Centre the rows within [along0, along1] ──────
            //   total layout occupies (cnt-1)*spc  (centre-to-centre extent)
            //   start offset = along0 + max(0, (span - layoutSpan) / 2)
            double spanC      = along1 - along0;
            // For along=[0,1000], 4 bars at 200 mm: layoutSpan is 600, slack is 400, and the rows
            // land at 200, 400, 600 and 800. When the layout is wider than the span, slack is 0
            // and the rows start at along0.
            double layoutSpan = (cnt - 1) * spcMm;
            double slack      = Math.Max(0, spanC - layoutSpan);
            double origCross  = along0 + slack / 2.0;

            Logger.Info(
                $"PlaceFoundationRange5: {mark} SC-{shapeCode} zone={zone} " +
                $"horiz={isHoriz} vary={isVary} top={isTop} " +
                $"along=[{along0:F0},{along1:F0}] cross=[{cross0:F0},{cross1:F0}] " +
                $"cnt={cnt} spc={spcMm:F0}mm hook={hookMm:F0}mm poly={poly.Count}v");

            var curvesList  = new List<IList<Curve>>();
            var perRowCrossV = new List<double>();
            double minL = 0;

            for (int i = 0; i < cnt; i++)
            {
                // x is the row position in mm on the along axis.
                double x = origCross + i * spcMm;
                // Rows past along1 (with 0.5 mm tolerance) stop the loop. For example, a 500 mm
                // span with 4 bars at 200 mm keeps rows 0, 200 and 400 and drops 600.
                if (x > along1 + 0.5) break;

                double lower, upper;
                if (isVary && poly.Count >= 3)
                {
                    // Rows that miss the polygon, or whose clipped extent is under 50 mm, are
                    // skipped. This can leave fewer bars than cnt and uneven gaps between rows.
                    if (!ClipBarAgainstPolygon(poly, isHoriz, x, out lower, out upper)) continue;
                    if (upper - lower < 50.0) continue;
                }
                else
                {
                    lower = cross0;
                    upper = cross1;
                }

                XYZ lower3, upper3;
                // Plan coordinates are offsets from ctx.Min. Horizontal bars fix Y at the row and
                // span X; vertical bars do the reverse.
                if (isHoriz)
                {
                    // HORIZ: bar runs along X at fixed Y (row).
                    lower3 = new XYZ(ctx.Min.X + lower * MM2FT,
                                      ctx.Min.Y + x    * MM2FT, origZ);
                    upper3 = new XYZ(ctx.Min.X + upper * MM2FT,
                                      ctx.Min.Y + x    * MM2FT, origZ);
                }
                else
                {
                    // VERT: bar runs along Y at fixed X (column).
                    lower3 = new XYZ(ctx.Min.X + x    * MM2FT,
                                      ctx.Min.Y + lower * MM2FT, origZ);
                    upper3 = new XYZ(ctx.Min.X + x    * MM2FT,
                                      ctx.Min.Y + upper * MM2FT, origZ);
                }

                List<Curve> curves;
                // Only top bars with shape code "55" get this five-segment form. Every other case
                // gets the three-segment hooked bar.
                if (shapeCode == "55" && isTop)
                {
                    // Top SC-55: legs drop through the depth, then turn back inward.
                    double legFt = Math.Max(150.0, bar.A) * MM2FT;
                    // The drop is the host depth less twice the cover and one diameter, but never
                    // below MIN_L. HostBarDiaMm then raises the turned-back bottom legs by that
                    // amount.
                    double dropFt = Math.Max(MIN_L, ctx.Dz - 2.0 * cv - dia);
                    double hostLiftFt = bar.HostBarDiaMm > 0 ? bar.HostBarDiaMm * MM2FT : 0.0;
                    double zBottom = origZ - dropFt + hostLiftFt;
                    var lowerBot = new XYZ(lower3.X, lower3.Y, zBottom);
                    var upperBot = new XYZ(upper3.X, upper3.Y, zBottom);
                    XYZ alongDir;
                    // alongDir points from the lower end toward the upper end, so both tails turn
                    // inward under the bar rather than outward.
                    if (isHoriz)
                        alongDir = upper3.X >= lower3.X ? new XYZ(1, 0, 0) : new XYZ(-1, 0, 0);
                    else
                        alongDir = upper3.Y >= lower3.Y ? new XYZ(0, 1, 0) : new XYZ(0, -1, 0);
                    // Each tail is at least 150 mm (A), laid from the bottom corner back toward
                    // the bar's middle.
                    var lowerTail = lowerBot + alongDir * legFt;
                    var upperTail = upperBot - alongDir * legFt;
                    // The chain runs tail, drop, body, drop, tail, with each line starting where
                    // the previous one ends.
                    curves = new List<Curve>
                    {
                        Line.CreateBound(lowerTail, lowerBot),
                        Line.CreateBound(lowerBot,  lower3),
                        Line.CreateBound(lower3,    upper3),
                        Line.CreateBound(upper3,    upperBot),
                        Line.CreateBound(upperBot,  upperTail),
                    };
                }
                else
                {
                    // The hooks are vertical legs at least 50 mm long at both ends, pointing into
                    // the host.
                    var lowerHook = lower3 + new XYZ(0, 0, hookFt * perpSign);
                    var upperHook = upper3 + new XYZ(0, 0, hookFt * perpSign);
                    curves = new List<Curve>
                    {
                        Line.CreateBound(lowerHook, lower3),
                        Line.CreateBound(lower3,    upper3),
                        Line.CreateBound(upper3,    upperHook),
                    };
                }

                curvesList.Add(curves);
                perRowCrossV.Add(x);
                // Only the first kept row's extent, in mm, is recorded, and it is used only in the
                // FIXED log line.
                if (curvesList.Count == 1) minL = upper - lower; // body extent for log
            }

            // This happens when every row was clipped away or skipped.
            if (curvesList.Count == 0)
            {
                Logger.Warn($"PlaceFoundationRange5: {mark} produced 0 valid bars — range likely outside cap polygon");
                return System.Array.Empty<ElementId>();
            }

            var results = new List<ElementId>();
            int shapeDrivenCount = 0;
            int freeFormFallback = 0;
            int fallbackCount = 0;

            // ── FIXED path: one set spread with SetLayoutAsNumberWithSpacing ──
            if (!isVary)
            {
                // Normal perpendicular to the bar line: HORIZ = Y, VERT = X.
                var normForCall = isHoriz ? new XYZ(0, 1, 0) : new XYZ(1, 0, 0);
                var firstCurves = curvesList[0];

                // Creation order is template-driven shape, then MakeBar with no shape, then a
                // single-loop free-form bar.
                var rebarsList = BuildShapeDriven(firstCurves, normForCall);
                if (rebarsList != null) shapeDrivenCount++;

                if (rebarsList == null)
                {
                    rebarsList = MakeBar(host, bType, null, firstCurves, normForCall);
                    if (rebarsList != null)
                    {
                        fallbackCount++;
                        Logger.Info($"PlaceFoundationRange5: {mark} fell back to invented shape (no template)");
                    }
                }

                if (rebarsList == null)
                {
                    try
                    {
                        var ffLoops = new List<IList<Curve>> { firstCurves };
                        // The free-form validation result is discarded on this path.
                        rebarsList = RebarApiCompat.CreateFreeForm(
                            _doc, bType, host, ffLoops, out var fVal);
                        if (rebarsList != null) freeFormFallback++;
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn($"PlaceFoundationRange5: {mark} free-form fallback threw: {ex.Message}");
                    }
                }

                if (rebarsList == null)
                {
                    Logger.Warn($"PlaceFoundationRange5: {mark} all FIXED creation paths failed");
                    return System.Array.Empty<ElementId>();
                }

                // The set size is the number of rows kept, which can be below cnt when rows ran
                // past along1.
                int setCount = curvesList.Count;
                if (setCount > 1)
                {
                    try
                    {
                        rebarsList.GetShapeDrivenAccessor()
                            .SetLayoutAsNumberWithSpacing(setCount, spcFt, true, true, true);
                    }
                    catch (Exception ex)
                    {
                        // A layout failure leaves a single bar, which is still tagged and
                        // returned.
                        Logger.Warn($"PlaceFoundationRange5: {mark} SetLayoutAsNumberWithSpacing failed: {ex.Message}");
                    }
                }

                Tag(rebarsList, bar);
                results.Add(rebarsList.Id);

                Logger.Info(
                    $"PlaceFoundationRange5: {mark} FIXED single-set N={setCount} spc={spcMm:F0}mm " +
                    $"shapeDriven={shapeDrivenCount} fallback={fallbackCount} freeForm={freeFormFallback} " +
                    $"body={minL:F0}mm SC-{shapeCode}");

                return results.ToArray();
            }

            // ── VARY path: one bar per row, each with its own Mark ────────
            XYZ stackN = isHoriz ? new XYZ(0, 1, 0) : new XYZ(1, 0, 0);

            // Per-bar lengths rounded to 5mm; distinct lengths define the groups.
            var barLens = new List<int>(curvesList.Count);
            var distinctLens = new List<int>();
            foreach (var crv in curvesList)
            {
                double L = 0;
                // Segment lengths are converted to mm and summed over the whole chain, hooks
                // included.
                foreach (var c in crv) L += c.Length * 304.8;
                // Lengths are rounded to the nearest 5 mm: 1234.4 becomes 1235. Math.Round uses
                // round-half-to-even, so 1232.5 becomes 1230.
                int rounded = (int)(Math.Round(L / 5) * 5);
                barLens.Add(rounded);
                if (!distinctLens.Contains(rounded)) distinctLens.Add(rounded);
            }
            // Sorted ascending, so group 1 is always the shortest length.
            distinctLens.Sort();
            // Mark suffixes are written only when at least two distinct lengths exist.
            bool multiGroup = distinctLens.Count > 1;

            string barMark = bar.BarMark ?? "";
            // A null host gives the key "0" for instance marks and the identity cache.
            string hostElementStr = host?.Id?.ToString() ?? "0";

            for (int i = 0; i < curvesList.Count; i++)
            {
                var curves = curvesList[i];

                // The order differs from the fixed path: template-driven shape first, then
                // free-form with the template reassigned, then MakeBar.
                Rebar? rebar = BuildShapeDriven(curves, stackN);
                if (rebar != null) shapeDrivenCount++;

                if (rebar == null)
                {
                    try
                    {
                        var legacyLoops = new List<IList<Curve>> { curves };
                        rebar = RebarApiCompat.CreateFreeForm(
                            _doc, bType, host, legacyLoops, out var _);
                        if (rebar != null)
                        {
                            freeFormFallback++;
                            shapes.TryGetValue(shapeCode, out var ffShape);
                            if (ffShape != null) TryReassignRebarShape(rebar, ffShape, shapeCode);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn($"PlaceFoundationRange5: {mark} VARY bar#{i} CreateFreeForm threw: {ex.Message}");
                        rebar = null;
                    }
                }
                if (rebar == null)
                {
                    rebar = MakeBar(host, bType, null, curves, stackN);
                    if (rebar != null) fallbackCount++;
                }
                // Rows whose bar could not be created in any way are skipped silently, apart from
                // the count in the final log.
                if (rebar == null) continue;

                Tag(rebar, bar);

                // For example, barMark "B1" with lengths [1230, 1500]: a 1500 mm bar gets "B1-2",
                // and on host id 12345 its instance mark is "12345.B1-2".
                if (multiGroup && barMark.Length > 0)
                {
                    int n = distinctLens.IndexOf(barLens[i]) + 1;
                    string suffixed = $"{barMark}-{n}";
                    string instanceMark = $"{hostElementStr}.{suffixed}";
                    // Add returns false when the mark is already taken. Suffixes _2, _3 and so on
                    // are then tried until one is free, so instance marks stay unique across every
                    // call on this creator.
                    if (!_usedInstanceMarks.Add(instanceMark))
                    {
                        int dupN = 2;
                        string alt;
                        do { alt = $"{instanceMark}_{dupN++}"; }
                        while (!_usedInstanceMarks.Add(alt));
                        instanceMark = alt;
                    }
                    string shapeLabel = string.IsNullOrEmpty(shapeCode) ? string.Empty : $"SC-{shapeCode}";
                    // Identity is cached per host element.
                    if (!_elementIdentityCache.TryGetValue(hostElementStr, out var identityGuid))
                    {
                        try
                        {
                            identityGuid = GenerateBBSCommand.BuildElementPartitionIdentity(_doc, host!.Id);
                        }
                        catch { identityGuid = null; }
                        if (string.IsNullOrWhiteSpace(identityGuid)) identityGuid = suffixed;
                        _elementIdentityCache[hostElementStr] = identityGuid;
                    }
                    // The partition, rebar number and instance mark are written in turn. The
                    // number groups bars of equal length under the same suffix.
                    TrySetStringParam(rebar, BuiltInParameter.NUMBER_PARTITION_PARAM, identityGuid);
                    TrySetStringParam(rebar, BuiltInParameter.REBAR_NUMBER, suffixed);
                    TrySetStringParam(rebar, BuiltInParameter.ALL_MODEL_MARK, instanceMark);

                    // The shape label is always non-empty here, because shapeCode falls back to
                    // "38". The comment records the shape, mark and rounded length.
                    if (shapeLabel.Length > 0)
                    {
                        TrySetStringParam(rebar, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS,
                            $"{shapeLabel} | {barMark} L≈{barLens[i]}mm");
                    }

                    // The id string is recorded so other code in the class can tell which bars
                    // already carry a per-bar mark.
                    _perBarMarkStamped.Add(rebar.Id.ToString());
                }

                // Bars are returned whether or not they were stamped.
                results.Add(rebar.Id);
            }

            // The count compares bars created with rows kept after clipping, not with the
            // requested cnt.
            Logger.Info($"PlaceFoundationRange5: {mark} VARY per-bar cnt={results.Count}/{curvesList.Count} " +
                $"shapeDriven={shapeDrivenCount} freeForm={freeFormFallback} fallback={fallbackCount} " +
                $"SC-{shapeCode}");

            return results.ToArray();
        }
    }
}
