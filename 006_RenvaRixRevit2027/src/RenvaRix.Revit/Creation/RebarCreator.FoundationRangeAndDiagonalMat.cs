/*
 * Places foundation mat rebar from a bar definition whose note string carries placement tags. It
 * supports two layouts: range5 sets of parallel bars stepped across an along-range, and diagonal
 * sets offset perpendicular to a plan direction. Both methods read the note with regexes, using
 * the two static helpers for `key=a,b` pairs and `poly=` vertex lists. Each then sets the bar
 * height from the host box, cover, bar and link diameters, and builds hook–body–hook curve lists
 * for every bar. Creation paths are tried in a fixed order: shape-driven from the shape dictionary
 * keyed by shape code, then free-form, then an unshaped bar. Varying-length range5 bars become one
 * rebar each, and when their lengths differ they are stamped with marks checked against a shared
 * instance-mark set and a per-host identity cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RenvaRix.Core.Models;
using RenvaRix.Revit.Commands;
using StructRebar = Autodesk.Revit.DB.Structure.Rebar;

namespace RenvaRix.Revit.Creation;

public partial class RebarCreator
{
    // ══════════════════════════════════════════════════════════════════════════
    // RANGE5 HORIZ/VERT CREATION
    // ──────────────────────────────────────────────────────────────────────────
    // Algorithm for range5 columns, parameterized by orientation:
    //
    //  horiz=1: bars run along X, with `count` copies stepped along Y
    //           between along1 and along2.
    //  horiz=0: bars run along Y, with `count` copies stepped along X
    //           between along1 and along2.
    //
    // VARY=1 — clip each bar's cross extent against the actual cap polygon at
    // that along position. Bars hitting the cap edge produce shorter rebar;
    // bars outside the cap or shorter than 50 mm are dropped.
    //
    // VARY=0 — bars span cross1..cross2.
    // ══════════════════════════════════════════════════════════════════════════
    private IReadOnlyList<ElementId> PlaceFoundationRange5(
        RebarDefinition bar, RebarBarType bType, Element host,
        Ctx ctx, Dictionary<string, RebarShape> shapes, double cv)
    {
        // Null fields fall back to placeholders so logging and substring tests below never meet
        // null.
        string mark = bar.BarMark ?? "?";
        string lay  = bar.Zone ?? "";
        string note = bar.Note ?? "";
        // Shape code defaults to "38" and is trimmed, so the dictionary lookup and the "55"
        // comparison below match on clean text.
        string sc   = (bar.ShapeCode ?? "38").Trim();

        // ────────────────────────────────────────────────────────────────
        // SHAPE-DRIVEN helper — local function so it can reference `shapes`
        // and `host`.
        // ────────────────────────────────────────────────────────────────
        StructRebar? BuildShapeDriven(
            System.Collections.Generic.IList<Curve> cvs,
            XYZ normal)
        {
            // A missing template leaves foundSh null; it is still passed on, so the call may
            // either build without a template or fail.
            shapes.TryGetValue(sc, out var foundSh);
            try
            {
                return MakeLink(host, bType, foundSh, cvs, normal, sc);
            }
            catch (Exception ex)
            {
                // Any exception becomes a null result, which tells the caller to move on to its
                // next creation path.
                Logger.Warn($"PlaceFoundationRange5: {mark} BuildShapeDriven SC-{sc} threw: {ex.Message}");
                return null;
            }
        }

        // Diameter is cast to int before the unit conversion, so only whole millimetres reach the
        // geometry.
        double diaFt = (int)bar.Diameter * MM2FT;
        // Top/bottom and fixed/varying are taken from substrings of the zone text, not from
        // separate fields.
        bool top = lay.Contains("-Top-");
        bool vary = lay.Contains("-Vary");

        // horiz flag from note tag `range5=horiz|vert`.
        bool horiz = true;
        // Without a `range5=` tag the bars run along X; only an exact "horiz" value keeps that,
        // and "vert" switches to Y.
        var mH = System.Text.RegularExpressions.Regex.Match(note, @"range5=(horiz|vert)");
        if (mH.Success) horiz = (mH.Groups[1].Value == "horiz");

        // Along (step) and cross (bar extent) ranges in mm from the note.
        double along1Mm = 0, along2Mm = 0, cross1Mm = 0, cross2Mm = 0;
        // A missing `along=` or `cross=` tag leaves both ends at 0, which yields a zero-length
        // range.
        ParseInvariantPair(note, "along", out along1Mm, out along2Mm);
        ParseInvariantPair(note, "cross", out cross1Mm, out cross2Mm);

        // For VARY bars we need the cap polygon to clip against.
        var polyMm = ParsePoly(note);
        // Clipping needs at least a triangle; with fewer vertices a VARY bar uses cross1..cross2
        // like a fixed bar.
        bool polyAvailable = polyMm.Count >= 3;
        if (!polyAvailable && vary)
            Logger.Warn($"PlaceFoundationRange5: {mark} VARY range with <3 poly vertices — using crossMin/Max as fallback bounds");

        // The hook leg is never shorter than 50 mm, even when A is 0 or negative.
        double aMm = Math.Max(50.0, bar.A);
        double aFt = aMm * MM2FT;

        // Negative for top bars so the hook legs point down into the cap, positive for bottom bars
        // so they point up.
        double outSignLocal = top ? -1.0 : +1.0;   // height-direction sign local

        // The bar centreline sits inside cover, half its own diameter and the link diameter from
        // the box face. Top bars are measured down from Max.Z, bottom bars up from Min.Z.
        double linkDiaR5 = bar.LinkDiaMm > 0 ? bar.LinkDiaMm * MM2FT : 0;
        double zHeight = top ? ctx.Max.Z - cv - diaFt/2.0 - linkDiaR5
                             : ctx.Min.Z + cv + diaFt/2.0 + linkDiaR5;

        // ── Copies are stepped across [along1, along2]; each bar spans [cross1, cross2].
        int cnt = Math.Max(1, bar.Count);
        // A non-positive spacing falls back to 200 mm.
        double spaceMm = bar.Spacing > 0 ? bar.Spacing : 200;
        double spaceFt = spaceMm * MM2FT;

        // Centre the `cnt` bars at the given spacing within the along-range.
        double along2Dist = along2Mm - along1Mm;
        // Example: along 0..1000, cnt 4, spacing 200 gives usedSpan 600 and leftover 400, so bars
        // sit at 200, 400, 600, 800. When the bars overflow the range, leftover is clamped to 0
        // and stepping starts at along1.
        double usedSpan = (cnt - 1) * spaceMm;
        double leftover = Math.Max(0, along2Dist - usedSpan);
        double along1SteppedMm = along1Mm + leftover / 2.0;

        // Logs the parsed inputs once per call, before any geometry is built.
        Logger.Info($"PlaceFoundationRange5: {mark} SC-{sc} zone={lay} " +
                    $"horiz={horiz} vary={vary} top={top} " +
                    $"along=[{along1Mm:F0},{along2Mm:F0}] cross=[{cross1Mm:F0},{cross2Mm:F0}] " +
                    $"cnt={cnt} spc={spaceMm:F0}mm hook={aMm:F0}mm poly={polyMm.Count}v");

        // Curve lists and their along positions are collected in parallel; only bars that survive
        // clipping are added.
        var perBarCurves = new List<System.Collections.Generic.IList<Curve>>();
        var perBarAlongMm = new List<double>();
        double maxAxisSpanMm = 0;
        // Overflow case: along 0..1000, cnt 8, spacing 200 starts at 0. The break below stops
        // after 1000, so six bars are built, not eight.
        for (int k = 0; k < cnt; k++)
        {
            double along = along1SteppedMm + k * spaceMm;
            // The 0.5 mm tolerance keeps a bar that lands on along2 apart from rounding.
            if (along > along2Mm + 0.5) break;

            double innerMm, outerMm;
            if (vary && polyAvailable)
            {
                // A false result means the line at this along position does not cross the polygon,
                // so no bar is made there.
                if (!ClipBarAgainstPolygon(polyMm, horiz, along, out innerMm, out outerMm))
                {
                    Logger.Warn($"  range5 {mark}: along {along:F0} missed cap entirely, dropping");
                    continue;
                }
                // Clipped pieces under 50 mm are dropped rather than placed as stubs.
                if (outerMm - innerMm < 50.0)
                {
                    Logger.Warn($"  range5 {mark}: along {along:F0} clip collapsed ({innerMm:F0},{outerMm:F0}), dropping");
                    continue;
                }
            }
            else
            {
                // Fixed bars, or VARY bars without a usable polygon, all share the same cross
                // extent.
                innerMm = cross1Mm;
                outerMm = cross2Mm;
            }

            // Build XYZ corners. For horiz=1: bar runs along X, Y-step at along.
            // For horiz=0: bar runs along Y, X-step at along.
            XYZ a_, b_;
            // All note values are millimetres measured from the host box minimum corner, so both
            // ends are offsets from ctx.Min.
            if (horiz)
            {
                a_ = new XYZ(ctx.Min.X + innerMm * MM2FT, ctx.Min.Y + along * MM2FT, zHeight);
                b_ = new XYZ(ctx.Min.X + outerMm * MM2FT, ctx.Min.Y + along * MM2FT, zHeight);
            }
            else
            {
                a_ = new XYZ(ctx.Min.X + along * MM2FT, ctx.Min.Y + innerMm * MM2FT, zHeight);
                b_ = new XYZ(ctx.Min.X + along * MM2FT, ctx.Min.Y + outerMm * MM2FT, zHeight);
            }

            // Hooks turn down (-Z) for top bars and up (+Z) for bottom bars.
            var curves = new List<Curve>();
            // Only top bars with shape code 55 get the longer five-segment form; every other case
            // uses a plain hook–body–hook.
            if (sc == "55" && top)
            {
                // SC-55 top bars: legs drop by dz - 2*cover - d, then arms of
                // max(150, A) turn inward.
                double ArmFt = Math.Max(150.0, bar.A) * MM2FT;
                // The leg drop is the cap depth less both covers and one bar diameter, floored at
                // MIN_L so a thin cap still gets a positive leg.
                double dZd   = Math.Max(MIN_L, ctx.Dz - 2.0 * cv - diaFt);
                double linkDia = bar.HostBarDiaMm > 0 ? bar.HostBarDiaMm * MM2FT : 0;
                // The drop ends one host-bar diameter short when HostBarDiaMm is set.
                double topZ  = zHeight - dZd + linkDia;
                var p1a1 = new XYZ(a_.X, a_.Y, topZ);
                var p1b1 = new XYZ(b_.X, b_.Y, topZ);
                // armDir points from a_ toward b_, so the start arm is pushed toward b and the end
                // arm back toward a: both arms turn inward.
                XYZ armDir;
                if (horiz)
                    armDir = (b_.X >= a_.X) ? new XYZ(1, 0, 0) : new XYZ(-1, 0, 0);
                else
                    armDir = (b_.Y >= a_.Y) ? new XYZ(0, 1, 0) : new XYZ(0, -1, 0);
                var start  = p1a1 + armDir * ArmFt;
                var extEnd = p1b1 - armDir * ArmFt;
                // The segments form one continuous chain in order: inward arm, leg up to a_, body,
                // leg down from b_, inward arm.
                curves.AddRange(new Curve[] {
                    Line.CreateBound(start, p1a1),
                    Line.CreateBound(p1a1,  a_),
                    Line.CreateBound(a_, b_),
                    Line.CreateBound(b_, p1b1),
                    Line.CreateBound(p1b1, extEnd)});
            }
            else
            {
                // Each hook is a vertical leg of length A, placed below the body for top bars and
                // above it for bottom bars.
                var p1 = a_ + new XYZ(0, 0, aFt * outSignLocal);
                var p2 = b_ + new XYZ(0, 0, aFt * outSignLocal);
                curves.AddRange(new Curve[] {
                    Line.CreateBound(p1, a_),
                    Line.CreateBound(a_, b_),
                    Line.CreateBound(b_, p2)});
            }
            perBarCurves.Add(curves);
            perBarAlongMm.Add(along);
            // Only the first accepted bar's span is kept, and it is used only in the FIXED summary
            // log.
            if (perBarCurves.Count == 1)
                maxAxisSpanMm = outerMm - innerMm;
        }

        // Happens when every position was past along2 or was clipped away.
        if (perBarCurves.Count == 0)
        {
            Logger.Warn($"PlaceFoundationRange5: {mark} produced 0 valid bars — range likely outside cap polygon");
            return Array.Empty<ElementId>();
        }

        // ────────────────────────────────────────────────────────────────
        // FIXED (same length across set): 1 shape + SetLayoutAsNumberWithSpacing
        // VARY (length varies per bar): one rebar per bar
        // ────────────────────────────────────────────────────────────────
        var placed = new List<ElementId>();
        // These counters track which creation path produced each result and appear only in the
        // logs.
        int shapeDriven = 0, freeFormCount = 0, fallback = 0;

        // Fixed bars all share one length, so a single rebar is built from the first bar and laid
        // out as a set.
        if (!vary)
        {
            // FIXED — single set
            XYZ normal = horiz ? new XYZ(0, 1, 0) : new XYZ(1, 0, 0);
            // The set is built from the first bar's curves; the layout call then produces the
            // other positions at the spacing.
            var first = perBarCurves[0];

            StructRebar? set0 = BuildShapeDriven(first, normal);
            if (set0 != null) shapeDriven++;
            if (set0 == null)
            {
                // Second path: a bar with no template shape.
                set0 = MakeBar(host, bType, null, first, normal);
                if (set0 != null) { fallback++;
                    Logger.Info($"PlaceFoundationRange5: {mark} fell back to invented shape (no template)"); }
            }
            if (set0 == null)
            {
                try {
                    // The free-form path gets every bar's curves at once, so this one set already
                    // holds all positions.
                    var curvesList = perBarCurves;
                    Autodesk.Revit.DB.Structure.RebarFreeFormValidationResult _;
                    set0 = RebarApiCompat.CreateFreeForm(_doc, bType, host, curvesList, out _);
                    if (set0 != null) freeFormCount++;
                } catch (Exception ex) {
                    Logger.Warn($"PlaceFoundationRange5: {mark} free-form fallback threw: {ex.Message}"); }
            }
            if (set0 == null)
            {
                Logger.Warn($"PlaceFoundationRange5: {mark} all FIXED creation paths failed");
                return Array.Empty<ElementId>();
            }

            // total can be smaller than cnt when stepping broke past along2.
            int total = perBarCurves.Count;
            // The layout is skipped for free-form sets because they already contain every bar.
            if (total > 1 && freeFormCount == 0)
            {
                // Asks for total positions at the spacing with bars on the normal side and both
                // end bars included. A failure is only logged and leaves the single bar.
                try { set0.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(total, spaceFt, true, true, true); }
                catch (Exception ex)
                { Logger.Warn($"PlaceFoundationRange5: {mark} SetLayoutAsNumberWithSpacing failed: {ex.Message}"); }
            }
            // One element id is returned for the whole fixed set.
            Tag(set0, bar);
            placed.Add(set0.Id);
            Logger.Info($"PlaceFoundationRange5: {mark} FIXED single-set N={total} spc={spaceMm:F0}mm " +
                        $"shapeDriven={shapeDriven} fallback={fallback} freeForm={freeFormCount} " +
                        $"body={maxAxisSpanMm:F0}mm SC-{sc}");
            return placed.ToArray();
        }

        // ── VARY: one rebar per bar. When the bar lengths differ, each bar
        // gets a per-host unique mark, a length-based label and the host's
        // identity.
        XYZ varyNormal = horiz ? new XYZ(0, 1, 0) : new XYZ(1, 0, 0);
        // A null or empty mark turns off per-bar stamping below.
        string baseBarMark = bar.BarMark ?? "";
        // The host id string is the key for both the mark prefix and the identity cache; "0"
        // stands in when host is null.
        string stampHostId = host?.Id?.ToString() ?? "0";

        // Pre-compute per-bar rounded L (mm, to 5 mm).
        var perBarL_mm = new List<int>(perBarCurves.Count);
        foreach (var cs in perBarCurves)
        {
            double len = 0;
            // Centerline lengths are in feet, so 304.8 converts them to millimetres.
            foreach (var cv_ in cs) len += cv_.Length * 304.8;
            // Rounds to 5 mm; Math.Round rounds halves to even. Example: 1237 mm → 247.4 → 247 →
            // 1235 mm.
            perBarL_mm.Add((int)(Math.Round(len / 5.0) * 5));
        }

        // Distinct per-bar L values, ascending.
        var distinctLs = new List<int>();
        // Builds an ascending list of unique rounded lengths; its 1-based index becomes each bar's
        // suffix.
        foreach (var L in perBarL_mm)
            if (!distinctLs.Contains(L)) distinctLs.Add(L);
        distinctLs.Sort();
        // Per-bar stamping only happens when at least two rounded lengths differ.
        bool hasMultipleLs = distinctLs.Count > 1;

        for (int k = 0; k < perBarCurves.Count; k++)
        {
            var c = perBarCurves[k];
            // VARY path order is shape-driven, then free-form, then unshaped. The FIXED path tries
            // unshaped before free-form.
            StructRebar? rb = BuildShapeDriven(c, varyNormal);
            if (rb != null) shapeDriven++;
            if (rb == null)
            {
                // CreateFreeForm for irregular VARY bars.
                try {
                    var curvesList = new List<System.Collections.Generic.IList<Autodesk.Revit.DB.Curve>> { c };
                    Autodesk.Revit.DB.Structure.RebarFreeFormValidationResult _;
                    rb = RebarApiCompat.CreateFreeForm(_doc, bType, host, curvesList, out _);
                    if (rb != null) {
                        freeFormCount++;
                        Autodesk.Revit.DB.Structure.RebarShape? s;
                        shapes.TryGetValue(sc, out s);
                        // A free-form bar is offered the template shape afterwards so it can carry
                        // the shape code.
                        if (s != null) TryReassignRebarShape(rb, s, sc);
                    }
                } catch (Exception ex) {
                    Logger.Warn($"PlaceFoundationRange5: {mark} VARY bar#{k} CreateFreeForm threw: {ex.Message}"); rb = null; }
            }
            // Last resort: a bar with no template shape.
            if (rb == null) { rb = MakeBar(host, bType, null, c, varyNormal);
                if (rb != null) fallback++; }
            if (rb != null)
            {
                Tag(rb, bar);
                if (hasMultipleLs && baseBarMark.Length > 0)
                {
                    // Per-bar integer = index into distinct-L table (1-based).
                    // Two bars with same L → same per-bar integer.
                    int perBarInt = distinctLs.IndexOf(perBarL_mm[k]) + 1;
                    string uniqueMark = $"{baseBarMark}-{perBarInt}";
                    // The full mark is host id, dot, then the unique mark, e.g. "123.B1-2" for
                    // host 123, mark B1, suffix 2.
                    string full = $"{stampHostId}.{uniqueMark}";
                    // The set is shared across calls. When the full mark is already present, _2,
                    // _3, … are tried until one is added, so every stamped full mark is new.
                    if (!_usedInstanceMarks!.Add(full))
                    {
                        // Dup-suffix for marks already used.
                        int suffix = 2;
                        string tryFull;
                        do { tryFull = $"{full}_{suffix++}"; }
                        while (!_usedInstanceMarks.Add(tryFull));
                        full = tryFull;
                    }
                    string shapeTag = string.IsNullOrEmpty(sc) ? string.Empty : $"SC-{sc}";

                    // Per-host identity, computed once per host.
                    if (!_elementIdentityCache!.TryGetValue(stampHostId, out var identity))
                    {
                        try
                        {
                            identity = GenerateBBSCommand.BuildElementPartitionIdentity(
                                _doc, host.Id);
                        }
                        catch { identity = null; }
                        if (string.IsNullOrWhiteSpace(identity))
                            identity = uniqueMark;
                        _elementIdentityCache[stampHostId] = identity;
                    }
                    // Partition, rebar number and mark are written separately; only the mark
                    // carries the host prefix and any duplicate suffix.
                    TrySetStringParam(rb, BuiltInParameter.NUMBER_PARTITION_PARAM, identity);
                    TrySetStringParam(rb, BuiltInParameter.REBAR_NUMBER, uniqueMark);
                    TrySetStringParam(rb, BuiltInParameter.ALL_MODEL_MARK, full);

                    // Shape + length note in the instance comments.
                    if (shapeTag.Length > 0)
                    {
                        // The comment records the shape code, the base mark and the rounded
                        // length.
                        string pieceNote = $"{shapeTag} | {mark} L≈{perBarL_mm[k]}mm";
                        TrySetStringParam(rb, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, pieceNote);
                    }
                    // Ids of stamped bars are recorded in a shared set that outlives this call.
                    _perBarMarkStamped!.Add(rb.Id.ToString());
                    placed.Add(rb.Id);
                }
                else
                {
                    // Bars with equal lengths, or without a base mark, are only tagged.
                    placed.Add(rb.Id);
                }
            }
        }

        // The count may be lower than the bar total when all three paths failed for some bars.
        Logger.Info($"PlaceFoundationRange5: {mark} VARY per-bar cnt={placed.Count}/{perBarCurves.Count} " +
                    $"shapeDriven={shapeDriven} freeForm={freeFormCount} fallback={fallback} SC-{sc}");
        return placed.ToArray();
    }

    // ══════════════════════════════════════════════════════════════════════════
    // DIAGONAL MAT BARS — plan direction and anchor point come from the note
    // (`dir=x,y`, `anchor=x,y` in mm from the cap's min corner). Each bar is
    // offset from the anchor along the perpendicular direction:
    //
    //   bar_offset(k) = (k - (count-1)/2) * spacing  along perpDir
    //
    // perpDir = perpSign * (-dirY, dirX, 0)
    //
    // Flow:
    //   1. Build curves = hook + body + hook for every bar.
    //   2. Try a shape-driven set from the template shape; delete it again if
    //      Revit projected the body off the intended direction.
    //   3. Otherwise one free-form set holding all bars.
    //   4. Last resort: one rebar per bar.
    // ══════════════════════════════════════════════════════════════════════════
    private IReadOnlyList<ElementId> PlaceFoundationMatDiagonal(
        RebarDefinition bar, RebarBarType bType, Element host,
        Ctx ctx, Dictionary<string, RebarShape> shapes, double cv)
    {
        string mark = bar.BarMark ?? "?";
        string lay  = bar.Zone ?? "";
        string note = bar.Note ?? "";
        // Diameter is cast to int before conversion, as in the range5 path.
        double diaFt = (int)bar.Diameter * MM2FT;

        // Direction defaults to +X when the note has no `dir=` tag.
        double dirX = 1.0, dirY = 0.0;
        // Accepts comma or dot decimals. Because the comma also separates x and y, `dir=1,0` reads
        // as (1, 0) after backtracking.
        var mDir = Regex.Match(note, @"dir=(-?\d+(?:[.,]\d+)?),(-?\d+(?:[.,]\d+)?)");
        if (mDir.Success)
        {
            double.TryParse(mDir.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out dirX);
            double.TryParse(mDir.Groups[2].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out dirY);
        }
        // A missing `anchor=` tag puts the body start at the host box minimum corner in plan.
        ParseInvariantPair(note, "anchor", out double anchorXMm, out double anchorYMm);

        int perpSign = 1;
        // Only an exact -1 flips the offset side; any other value keeps +1.
        var mSign = Regex.Match(note, @"perpSign=(-?1)");
        if (mSign.Success) perpSign = mSign.Groups[1].Value == "-1" ? -1 : 1;

        double dirLen = Math.Sqrt(dirX * dirX + dirY * dirY);
        // A zero direction, or one that failed to parse into zeros, cannot be normalised, so
        // nothing is placed.
        if (dirLen < 1e-6)
        {
            Logger.Warn($"PlaceFoundationMatDiagonal: {mark} invalid direction in note");
            return Array.Empty<ElementId>();
        }
        dirX /= dirLen;
        dirY /= dirLen;
        var dir = new XYZ(dirX, dirY, 0);
        // perpDir is dir turned 90° counterclockwise, or clockwise when perpSign is -1. Example:
        // dir=3,4 normalises to (0.6, 0.8), giving perp (-0.8, 0.6), or (0.8, -0.6) with perpSign
        // -1.
        var perpDir = new XYZ(perpSign * -dirY, perpSign * dirX, 0);

        // Body length is B floored at 150 mm; hook length is A floored at 50 mm.
        double bodyMm = Math.Max(150.0, bar.B);
        double bodyFt = bodyMm * MM2FT;
        double hookMm = Math.Max(50.0, bar.A);
        double hookFt = hookMm * MM2FT;
        // Top detection here uses the substring "Top-Mat", not "-Top-" as in range5.
        bool top = lay.Contains("Top-Mat");

        // Bottom cover may be overridden by `covBot=<mm>` in the note.
        double botCover = cv;
        // Only dot decimals are accepted here, and the override changes bottom bars only; top bars
        // keep cv.
        var mCov = Regex.Match(note, @"covBot=(\d+(?:\.\d+)?)");
        if (mCov.Success && double.TryParse(mCov.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double covMm))
            botCover = covMm * MM2FT;

        double linkDia = bar.LinkDiaMm > 0 ? bar.LinkDiaMm * MM2FT : 0;
        double zHeight = top ? ctx.Max.Z - cv - diaFt / 2.0 - linkDia
                             : ctx.Min.Z + botCover + diaFt / 2.0 + linkDia;
        double hookSign = top ? -1.0 : 1.0;

        // The anchor is the start of the body, not its centre: q1 is the anchor, q2 lies
        // body-length along dir, and q0 and q3 are vertical hooks at each end.
        var q1 = new XYZ(ctx.Min.X + anchorXMm * MM2FT, ctx.Min.Y + anchorYMm * MM2FT, zHeight);
        var q2 = q1 + dir * bodyFt;
        var q0 = q1 + new XYZ(0, 0, hookFt * hookSign);
        var q3 = q2 + new XYZ(0, 0, hookFt * hookSign);
        string sc = (bar.ShapeCode ?? "38").Trim();

        Logger.Info($"PlaceFoundationMatDiagonal: {mark} SC-{sc} INTENT " +
                    $"dir=({dirX:F4},{dirY:F4}) perpSign={perpSign} " +
                    $"q0=({q0.X:F3},{q0.Y:F3},{q0.Z:F3}) " +
                    $"q1=({q1.X:F3},{q1.Y:F3},{q1.Z:F3}) " +
                    $"q2=({q2.X:F3},{q2.Y:F3},{q2.Z:F3}) " +
                    $"q3=({q3.X:F3},{q3.Y:F3},{q3.Z:F3}) " +
                    $"body={bodyMm:F0}mm hook={hookMm:F0}mm");

        // A non-positive spacing falls back to 75 mm.
        int cnt = Math.Max(1, bar.Count);
        double spaceMm = bar.Spacing > 0 ? bar.Spacing : 75;
        double spaceFt = spaceMm * MM2FT;

        var placed = new List<ElementId>();
        int fallback = 0;
        var perBarCurves = new List<System.Collections.Generic.IList<Curve>>();
        for (int k = 0; k < cnt; k++)
        {
            // Offsets are centred on the anchor. Example: cnt 4, spacing 75 gives -112.5, -37.5,
            // 37.5 and 112.5 mm along perpDir.
            double offsetFt = (k - (cnt - 1) / 2.0) * spaceFt;
            XYZ shift = perpDir * offsetFt;
            perBarCurves.Add(new List<Curve> {
                Line.CreateBound(q0 + shift, q1 + shift),
                Line.CreateBound(q1 + shift, q2 + shift),
                Line.CreateBound(q2 + shift, q3 + shift)});
        }

        // Longest centerline segment = the bar body.
        Curve? LongestSegment(StructRebar rebar)
        {
            // Reads bar position 0 with hooks and bend radii kept. The longest segment is taken as
            // the body, and ties keep the first one found.
            var centerline = rebar.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeOnlyPlanarCurves, 0);
            if (centerline == null) return null;
            Curve? longest = null;
            double maxLen = 0;
            foreach (var seg in centerline)
            {
                if (seg.Length > maxLen)
                {
                    maxLen = seg.Length;
                    longest = seg;
                }
            }
            return longest;
        }

        shapes.TryGetValue(sc, out var shape);
        StructRebar? set = null;
        string via = "";

        // Stage 0 — shape-driven set from the template shape.
        if (host != null && shape != null && perBarCurves.Count > 0)
        {
            try
            {
                // perpDir is used as the bar plane normal, the same direction the copies are laid
                // out along.
                StructRebar? trial = MakeLink(host, bType, shape, perBarCurves[0], perpDir, sc);
                if (trial != null)
                {
                    bool projected = false;
                    try
                    {
                        var body = LongestSegment(trial);
                        if (body != null)
                        {
                            XYZ s0 = body.GetEndPoint(0);
                            XYZ s1 = body.GetEndPoint(1);
                            double ax = s1.X - s0.X;
                            double ay = s1.Y - s0.Y;
                            // Only plan components are compared; the vector is normalised unless
                            // it is degenerate.
                            double an = Math.Sqrt(ax * ax + ay * ay);
                            if (an > 1e-6) { ax /= an; ay /= an; }
                            double dot = dirX * ax + dirY * ay;
                            // |dot| below 0.99 means the body turned more than about 8° from the
                            // intended direction. A reversed body still passes because of the
                            // absolute value.
                            if (Math.Abs(dot) < 0.99)
                            {
                                projected = true;
                                Logger.Warn($"PlaceFoundationMatDiagonal: {mark} shape-driven projected from " +
                                            $"intent=({dirX:F3},{dirY:F3}) to actual=({ax:F3},{ay:F3}) dot={dot:F4} — " +
                                            $"deleting and falling back to free-form");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed readback is treated as no projection, so the trial bar is kept.
                        Logger.Warn($"PlaceFoundationMatDiagonal: {mark} Stage 0 readback failed: {ex.Message} — accepting shape-driven anyway");
                    }

                    if (projected)
                    {
                        // The projected bar is removed so that the free-form set replaces it
                        // rather than duplicating it.
                        try { _doc.Delete(trial.Id); }
                        catch (Exception ex)
                        { Logger.Warn($"PlaceFoundationMatDiagonal: {mark} failed to delete projected trial bar: {ex.Message}"); }
                    }
                    else
                    {
                        if (cnt > 1)
                        {
                            // Copies the trial into cnt positions at the spacing, matching the
                            // centred offsets only if the layout is applied from the trial's side
                            // as built.
                            try { trial.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(cnt, spaceFt, true, true, true); }
                            catch (Exception ex)
                            { Logger.Warn($"PlaceFoundationMatDiagonal: {mark} SetLayoutAsNumberWithSpacing failed: {ex.Message}"); }
                        }
                        set = trial;
                        via = "shape-driven-set";
                        Logger.Info($"PlaceFoundationMatDiagonal: {mark} Stage 0 shape-driven succeeded — no projection, SC-{sc} classified natively");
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

        // Free-form — one set holding every bar.
        if (set == null && host != null && perBarCurves.Count > 0)
        {
            try
            {
                Autodesk.Revit.DB.Structure.RebarFreeFormValidationResult validation;
                // All bar curve lists go into one free-form set, so no layout call is needed
                // afterwards.
                set = RebarApiCompat.CreateFreeForm(_doc, bType, host, perBarCurves, out validation);
                if (set != null)
                    via = "free-form-multi-loop";
                else
                    Logger.Warn($"PlaceFoundationMatDiagonal: {mark} multi-loop CreateFreeForm returned null, validation={validation}");
            }
            catch (Exception ex)
            {
                Logger.Warn($"PlaceFoundationMatDiagonal: {mark} multi-loop CreateFreeForm threw: {ex.Message}");
                set = null;
            }
        }

        // Last resort — one rebar per bar.
        if (set == null)
        {
            // Per-bar results return early here and skip the shape reassignment, readback and
            // centring logs.
            for (int k = 0; k < perBarCurves.Count; k++)
            {
                StructRebar? rb = MakeBar(host, bType, null, perBarCurves[k], perpDir);
                if (rb != null)
                {
                    fallback++;
                    Tag(rb, bar);
                    placed.Add(rb.Id);
                    if (k == 0)
                        Logger.Warn($"PlaceFoundationMatDiagonal: {mark} fell back to per-bar shape-driven (projection risk)");
                }
            }
            Logger.Info($"PlaceFoundationMatDiagonal: {mark} SC-{sc} dir=({dirX:F3},{dirY:F3}) " +
                        $"body={bodyMm:F0}mm cnt={placed.Count}/{cnt} spc={spaceMm:F0}mm " +
                        $"perpSign={perpSign} fallback={fallback}");
            return placed.ToArray();
        }

        // Reassignment also runs on a Stage 0 set that already has the shape; a failure only logs,
        // and the set is kept.
        if (shape != null && !TryReassignRebarShape(set, shape, sc))
            Logger.Warn($"PlaceFoundationMatDiagonal: {mark} could not reassign shape to SA template SC-{sc} — bar will schedule as auto-classified");
        Tag(set, bar);
        placed.Add(set.Id);

        // Read back the placed body and compare with the intended direction.
        try
        {
            // This readback only logs. It uses a tighter 0.996 threshold, about 5°, than Stage 0
            // and never deletes the set.
            var body = LongestSegment(set);
            if (body != null)
            {
                XYZ s0 = body.GetEndPoint(0);
                XYZ s1 = body.GetEndPoint(1);
                double ax = s1.X - s0.X;
                double ay = s1.Y - s0.Y;
                double an = Math.Sqrt(ax * ax + ay * ay);
                if (an > 1e-6) { ax /= an; ay /= an; }
                Logger.Info($"PlaceFoundationMatDiagonal: {mark} ACTUAL body " +
                            $"start=({s0.X:F3},{s0.Y:F3},{s0.Z:F3}) " +
                            $"end=({s1.X:F3},{s1.Y:F3},{s1.Z:F3}) " +
                            $"dir=({ax:F4},{ay:F4}) len_ft={body.Length:F3}");
                double dot = dirX * ax + dirY * ay;
                if (Math.Abs(dot) < 0.996)
                    Logger.Warn($"PlaceFoundationMatDiagonal: {mark} DIRECTION PROJECTED — " +
                                $"intent=({dirX:F3},{dirY:F3}) actual=({ax:F3},{ay:F3}) dot={dot:F4}");
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"PlaceFoundationMatDiagonal: {mark} readback failed: {ex.Message}");
        }

        try
        {
            // By construction these are -(cnt-1)/2·spacing and +(cnt-1)/2·spacing, so they always
            // have equal magnitude; the line only reports them.
            double firstOffMm = (0 - (cnt - 1) / 2.0) * spaceMm;
            double lastOffMm  = (cnt - 1 - (cnt - 1) / 2.0) * spaceMm;
            Logger.Info($"PlaceFoundationMatDiagonal: {mark} CENTRING " +
                        $"bar0_perpOffset={firstOffMm:F0}mm bar{cnt - 1}_perpOffset={lastOffMm:F0}mm " +
                        $"(should be equal magnitude opposite sign if centred — perp dir along ({perpDir.X:F3},{perpDir.Y:F3}))");
        }
        catch
        {
        }

        // The summary reports cnt, not a readback count, since a single set was placed.
        Logger.Info($"PlaceFoundationMatDiagonal: {mark} SC-{sc} dir=({dirX:F3},{dirY:F3}) " +
                    $"body={bodyMm:F0}mm cnt={cnt} spc={spaceMm:F0}mm " +
                    $"perpSign={perpSign} via [{via}] (single set with {perBarCurves.Count} bars)");
        return placed.ToArray();
    }

    // Reads `key=a,b` from the note (invariant culture, comma or dot decimals).
    // Both values stay 0 when the key is missing.
    private static void ParseInvariantPair(string note, string key, out double a, out double b)
    {
        // Both outputs start at 0, and a value whose parse fails is also left at 0.
        a = 0;
        b = 0;
        // Only the first occurrence of the key is used. Comma decimals backtrack:
        // `along=100,5,900` reads as (100.5, 900), while `along=100,900` reads as (100, 900).
        var m = Regex.Match(note, key + @"=(-?\d+(?:[.,]\d+)?),(-?\d+(?:[.,]\d+)?)");
        if (!m.Success) return;
        double.TryParse(m.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out a);
        double.TryParse(m.Groups[2].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out b);
    }

    // Reads `poly=x1,y1;x2,y2;...` (mm) from the note; unparsable vertices are skipped.
    private static List<(double, double)> ParsePoly(string note)
    {
        var poly = new List<(double, double)>();
        // Takes everything up to the next whitespace after `poly=`, so the vertex list must
        // contain no spaces.
        var m = Regex.Match(note, @"poly=([^\s]+)");
        if (!m.Success) return poly;
        // Vertices are split on ';' and coordinates on ',', so only dot decimals work here. Empty
        // or one-part pieces, such as from a trailing ';', are skipped.
        foreach (string vertex in m.Groups[1].Value.Split(';', StringSplitOptions.None))
        {
            string[] parts = vertex.Split(',', StringSplitOptions.None);
            if (parts.Length >= 2
                && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
                && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
            {
                poly.Add((x, y));
            }
        }
        // Example: `poly=0,0;1000,0;1000,800` yields three vertices, enough for clipping.
        return poly;
    }
}
