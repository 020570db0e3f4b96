using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RenvaRix.Core.Models;

namespace RenvaRix.Revit.Creation;

public partial class RebarCreator
{
    private Rebar MakeLink(Element host, RebarBarType bType, RebarShape sh, IList<Curve> cvs, XYZ nrm,
                           string shapeCode = null)
    {
        // Only these codes with exactly four segments, or 65 with two, get the closure check.
        // Every other list is validated as an open chain.
        bool isClosedShape = (shapeCode == "60" || shapeCode == "52" || shapeCode == "99-60" || shapeCode == "65") &&
                             (cvs.Count == 4 || (shapeCode == "65" && cvs.Count == 2));
        // Rejects a null or empty list, any segment shorter than MIN_L, and any end-to-start gap
        // over 0.005 ft.
        if (!OK(cvs, isClosedShape)) return null;

        // A null or near-zero normal falls back to BasisZ.
        if (nrm == null || nrm.GetLength() < 0.001) nrm = XYZ.BasisZ;

        // Hooks: 99-60 takes the 135-degree hook; 60, 52, 72, 38, 55, 65, 49
        // and 99-45 get no hook from the API, so only the supplied segments
        // are used; every other shape code takes the 90-degree hook.
        bool is99_60   = shapeCode == "99-60";
        bool is60      = shapeCode == "60";
        bool is52      = shapeCode == "52";
        bool is55      = shapeCode == "55";       // RC straight column
        bool is65      = shapeCode == "65";       // closed column tie
        bool is72      = shapeCode == "72";       // U-bar multi-storey zigzag
        bool is38      = shapeCode == "38";       // 4-segment wall cut bar
        bool is49      = shapeCode == "49" || shapeCode == "99-45";
        var style = (is99_60 || is60 || is52 || is72 || is55 || is65) ? RebarStyle.StirrupTie : RebarStyle.Standard;
        // The same hook goes on both ends, and null means no hook.
        RebarHookType h0 = is99_60 ? _hook135 : (is72 || is38 || is52 || is60 || is55 || is65 || is49 ? null : _hook90);

        // STAGE 1: STRICT SHAPE MATCH (No auto-shape generation)
        bool allowAutoShape = sh != null;
        Rebar created = null;
        if (allowAutoShape) {
            try {
                created = RebarApiCompat.CreateFromCurves(
                    _doc, style, bType, h0, h0, host, nrm, cvs,
                    RebarHookOrientation.Left,
                    RebarHookOrientation.Right,
                    true,  // useExistingShapeIfPossible
                    false  // createNewShape
                );
            } catch (Exception ex) {
                Logger.Warn($"MakeLink strict-shape attempt failed for SC={shapeCode}: {ex.Message}");
                created = null;
            }
        }

        // STAGE 2: Adaptive match (Let Revit generate if needed)
        if (created == null) {
            try {
                created = RebarApiCompat.CreateFromCurves(
                    _doc, style, bType, h0, h0, host, nrm, cvs,
                    RebarHookOrientation.Left,
                    RebarHookOrientation.Right,
                    allowAutoShape,
                    true // createNewShape
                );
            } catch (Exception ex) {
                Logger.Warn($"MakeLink adaptive attempt failed for SC={shapeCode}: {ex.Message}");
                created = null;
            }
        }

        // STAGE 3 (fallback): when both strict and adaptive creation fail,
        // retry with permissive flags. This is a last resort that recovers the
        // common case where the .rfa carries a pattern slightly off from what
        // Revit's strict span checker demands. The requested shape is then
        // applied by TryReassignRebarShape below.
        if (created == null && allowAutoShape) {
            try
            {
                created = RebarApiCompat.CreateFromCurves(
                    _doc, style, bType, h0, h0, host, nrm, cvs,
                    RebarHookOrientation.Left,
                    RebarHookOrientation.Right,
                    false, // useExistingShapeIfPossible
                    true   // createNewShape
                );
                if (created != null)
                    Logger.Info($"MakeLink Stage 3 (permissive useEx=false) created SC={shapeCode}");
            }
            catch (Exception ex)
            {
                Logger.Warn($"MakeLink permissive attempt failed for SC={shapeCode}: {ex.Message}");
                // A throw here returns at once, so the all-stages warning below is not logged for
                // it.
                return null;
            }
        }

        if (created == null)
        {
            Logger.Warn($"MakeLink: all three stages returned null for SC={shapeCode} ({cvs.Count} segs)");
            return null;
        }

        // Force the requested SA shape: Revit may have picked another shape by geometry.
        if (created != null && sh != null)
        {
            // The result is ignored. The bar is returned whether or not the requested shape stuck.
            TryReassignRebarShape(created, sh, shapeCode);
        }

        return created;
    }


    // FIELD: After bar creation, Revit may assign a similar-geometry SA shape (e.g. 000-05-01
    // instead of 000-05-04) because adding the shape as a loadable family symbol isn't
    // always sufficient to lock Revit onto the right one when there are several 4-segment
    // L-shapes.  This post-hook pass reassigns the requested RebarShape, first through
    // Rebar.SetShape(ElementId) and then through the shape parameter.
    private bool TryReassignRebarShape(Rebar created, RebarShape sh, string shapeCode)
    {
        if (created == null || sh == null) return false;
        try
        {
            ElementId currentShapeId = created.GetShapeId();
            // Already on the requested shape: report success without touching the bar.
            if (currentShapeId == sh.Id) return true;

            // FIELD #3 DIAGNOSTIC: Snapshot shape-driven state BEFORE the SetShape
            // attempt so we can tell, after the fact, whether the bar was free-form
            // (IsRebarShapeDriven()==false) at the moment SetShape ran.
            bool success = false;
            // Only logged. It is read before SetShape because SetShape can change it.
            bool freeFormBefore = !created.IsRebarShapeDriven();

            // FIRST TRY: Rebar.SetShape(ElementId), looked up by reflection so
            // API versions without that overload are handled cleanly.
            var setShapeMI = created.GetType().GetMethod("SetShape",
                new Type[] { typeof(ElementId) });
            if (setShapeMI == null)
            {
                Logger.Warn($"TryReassignRebarShape SC-{shapeCode}: SetShape(ElementId) method NOT FOUND on Rebar via reflection — Revit version may not support it");
            }
            else
            {
                try
                {
                    setShapeMI.Invoke(created, new object[] { sh.Id });
                    // Re-read after the call, because completing without an exception does not
                    // prove the shape changed.
                    ElementId after = created.GetShapeId();
                    if (after == sh.Id)
                    {
                        bool shapeDrivenAfter = created.IsRebarShapeDriven();
                        Logger.Info($"Reassigned bar shape from {currentShapeId} to SA shape '{sh.Name}' via SetShape() — freeFormBefore={freeFormBefore} shapeDrivenAfter={shapeDrivenAfter}");
                        success = true;
                    }
                    else
                    {
                        Logger.Warn($"TryReassignRebarShape SC-{shapeCode}: SetShape() returned but GetShapeId still reports {after} (target was {sh.Id}) — reflection invocation no-op on this bar (likely free-form rebar API limitation)");
                    }
                }
                catch (Exception refEx)
                {
                    Logger.Warn($"SetShape() reflection threw: {refEx.Message}");
                }
            }

            // FALLBACK: write the shape id into the raw rebar shape
            // BuiltInParameter when it is writable.
            if (!success)
            {
                // Reached only when SetShape is missing, throws or leaves the id unchanged. Set
                // returning false keeps success false.
                var shapeIdParam = created.get_Parameter((BuiltInParameter)(-1017015L));
                if (shapeIdParam != null && !shapeIdParam.IsReadOnly)
                {
                    try
                    {
                        if (shapeIdParam.Set(sh.Id))
                        {
                            Logger.Info($"Reassigned bar shape from {currentShapeId} to SA shape '{sh.Name}' via REBAR_SHAPE param");
                            success = true;
                        }
                    }
                    catch (Exception setEx)
                    {
                        Logger.Warn($"REBAR_SHAPE param Set threw: {setEx.Message}");
                    }
                }
            }

            if (!success)
            {
                Logger.Warn($"Could not reassign shape for SC={shapeCode}; bar will schedule as {currentShapeId}");
            }
            return success;
        }
        catch (Exception ex)
        {
            // Any other exception also yields false, so callers never see a throw from this
            // method.
            Logger.Warn($"TryReassignRebarShape threw: {ex.Message}");
            return false;
        }
    }

    // FIELD FIX (bar-outside-window): check whether every centreline endpoint of
    // the bar lies within the host's bounding box (with 0.5ft tolerance for
    // cover-wrapping bars that legitimately start a few cm outside the concrete).
    private bool IsBarInsideHost(Rebar rb, Element host)
    {
        try
        {
            BoundingBoxXYZ hb = host.get_BoundingBox(null);
            if (hb == null) return true; // cannot check — don't suppress

            // 0.5 ft is 152.4 mm, applied on each side of every axis.
            double tol = 0.5;
            // Only segment endpoints are tested against the box.
            foreach (Curve c in rb.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, 0))
            {
                XYZ[] pts = { c.GetEndPoint(0), c.GetEndPoint(1) };
                foreach (XYZ p in pts)
                {
                    if (p.X < hb.Min.X - tol || p.X > hb.Max.X + tol) return false;
                    if (p.Y < hb.Min.Y - tol || p.Y > hb.Max.Y + tol) return false;
                    if (p.Z < hb.Min.Z - tol || p.Z > hb.Max.Z + tol) return false;
                }
            }
            return true;
        }
        catch
        {
            // Errors report the bar as inside, so they never suppress creation.
            return true; // errors → default to creating (fail-open)
        }
    }

    // FIELD: TryCreateFromRebarShape — uses Revit's RebarShape element with exact 4-leg geometry
    // Parameter 'dirOrNorm' meaning depends on hint:
    //   "stirrup"/"column"/"rc_column"/"ring_spiral" → dirOrNorm is the outward normal (to CP)
    //   "vertical"                                   → dirOrNorm is the bar direction (UP or DOWN from origin)
    //   "horizontal_tie"                             → dirOrNorm is the horizontal along-wall direction
    // Always culls silently if Revit refuses; caller falls back to MakeLink.
    private Rebar TryCreateFromRebarShape(Element host, RebarBarType bType, RebarShape sh,
                                           XYZ origin, XYZ dirOrNorm, string hint = "stirrup")
    {
        // A null dirOrNorm throws inside this try and ends as a null return.
        try
        {
            XYZ normal, bDir;
            if (hint == "vertical")
            {
                normal = XYZ.BasisZ;
                bDir   = dirOrNorm.GetLength() > 0.001 ? dirOrNorm.Normalize() : XYZ.BasisX;
            }
            else if (hint == "horizontal_tie")
            {
                XYZ h = dirOrNorm.GetLength() > 0.001 ? dirOrNorm.Normalize() : XYZ.BasisX;
                normal = h;
                // h is turned +90° about Z with its Z dropped; for example, (1,0,0) gives (0,1,0).
                // A vertical h yields a zero vector, hence the BasisY fallback.
                bDir   = new XYZ(-h.Y, h.X, 0);
                if (bDir.GetLength() < 0.001) bDir = XYZ.BasisY;
            }
            else // stirrup family & column ties
            {
                // Only the size of the X component matters, not its sign. The bar direction is
                // always BasisZ here.
                if (Math.Abs(dirOrNorm.X) > 0.5) { normal = XYZ.BasisY; bDir = XYZ.BasisZ; }
                else                             { normal = XYZ.BasisX; bDir = XYZ.BasisZ; }
            }

            return Rebar.CreateFromRebarShape(_doc, sh, bType, host, origin, normal, bDir);
        }
        catch (Exception ex)
        {
            Logger.Warn($"CreateFromRebarShape failed (hint={hint}): {ex.Message}");
            return null;
        }
    }


    private void DistSpan(Rebar rb, RebarDefinition bar, Ctx ctx, double cv, bool flipNormal = false)
    {
        double inc = ctx.IS(cv);
        double spacing = bar.Spacing > 0 ? bar.Spacing * MM2FT : inc / Math.Max(1, bar.Count - 1);
        int count = bar.Count > 0 ? bar.Count : Math.Max(1, (int)(inc / spacing) + 1);
        while (count > 1 && (count - 1) * spacing > inc + 0.001) count--;
        // A single bar, or a spacing not above MIN_L, leaves the bar's layout as created.
        if (count > 1 && spacing > MIN_L)
        {
            // FIELD FIX (spacing-axis reversed for column links):
            // SpansX means the set BasisX matches drawing X — true for walls and horizontal ties.
            // For column main/link bars, the cage orientation gets flipped so the set BasisX
            // ends up along drawing Y. flipNormal=true handles that.
            bool norm = ctx.SpansX;
            if (flipNormal) norm = !norm;
            // Arguments are count, spacing, bars on the normal side, include first bar and include
            // last bar.
            rb.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(count, spacing, norm, true, true);
            Logger.Info($"DistSpan: {bar.BarMark} cnt={count} spacing={spacing * 304.8:F0}mm normalSide={norm} (SpansX={ctx.SpansX}, flipNormal={flipNormal})");
        }
    }

    /// <summary>
    /// Lines run p0→p1→p2→p3→p0. Consecutive points must be far enough apart for Revit to accept
    /// each line.
    /// </summary>
    private static List<Curve> Closed4(XYZ p0, XYZ p1, XYZ p2, XYZ p3) => new()
    {
        Line.CreateBound(p0, p1), Line.CreateBound(p1, p2),
        Line.CreateBound(p2, p3), Line.CreateBound(p3, p0)
    };

    // FIELD: parse 'rowFrac=<0..1>' from RebarDefinition.Notes. Empty / missing/
    // malformed → 0.5 (placement centred). Every other column bar type writes
    // 'rowFrac=0.082' / '0.5' / '0.85' into its Notes; RebarCreator picks the
    // anchor-wall face via the standard 'anchorTOP = frac > 0.5' test.
    private static double ParseRowFrac(string note)
    {
        if (string.IsNullOrEmpty(note)) return 0.5;
        // Only the first occurrence counts, and the key match ignores case.
        int idx = note.IndexOf("rowFrac=", StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return 0.5;
        string rest = note.Substring(idx + "rowFrac=".Length);
        int end = 0;
        while (end < rest.Length)
        {
            char ch = rest[end];
            // Digits, '.', ',' and '-' are taken up to the first other character. The comma
            // becomes a dot, so "rowFrac=0,85;x" gives 0.85.
            if (!(char.IsDigit(ch) || ch == '.' || ch == ',' || ch == '-')) break;
            end++;
        }
        if (end == 0) return 0.5;
        if (!double.TryParse(rest.Substring(0, end).Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double v))
            return 0.5;
        // Not clamped, so "rowFrac=1.5" returns 1.5. A run such as "1,2.5" fails to parse and
        // gives 0.5.
        return v;
    }

    private bool OK(IList<Curve> cvs, bool closed)
    {
        if (cvs == null || cvs.Count == 0) return false;
        foreach (Curve c in cvs) if (c == null || c.Length < MIN_L) { Logger.Warn("Short curve"); return false; }
        for (int i = 0; i < cvs.Count - 1; i++)
        {
            // Direction matters: segment i's end must meet segment i+1's start within 0.005 ft,
            // about 1.5 mm.
            double gap = cvs[i].GetEndPoint(1).DistanceTo(cvs[i + 1].GetEndPoint(0));
            if (gap > 0.005) { Logger.Warn($"Gap {gap * 304.8:F1}mm seg{i}"); return false; }
        }
        if (closed)
        {
            double gap = cvs[cvs.Count - 1].GetEndPoint(1).DistanceTo(cvs[0].GetEndPoint(0));
            if (gap > 0.005) { Logger.Warn($"Closure gap {gap * 304.8:F1}mm"); return false; }
        }
        return true;
    }

    private RebarBarType GetBarType(BarDiameter dia, SteelGrade grade)
    {
        // The name is R or Y plus the diameter, e.g. Y16. The match ignores case and the first
        // match wins.
        string nm = $"{(grade == SteelGrade.Mild ? "R" : "Y")}{(int)dia}";
        var bt = new FilteredElementCollector(_doc).OfClass(typeof(RebarBarType))
            .Cast<RebarBarType>().FirstOrDefault(t => t.Name.Equals(nm, StringComparison.OrdinalIgnoreCase));
        if (bt == null) bt = RebarInfrastructureProvisioner.GetOrCreateBarType(_doc, nm, (int)dia);
        // This also changes an existing project type found by name, not only a newly created one.
        if (bt != null) ConformBendDiameter(bt, (int)dia, grade);
        return bt;
    }

    // BEND DIAMETER CONFORM.
    //
    // Sets the bar type's StandardBendDiameter to factor × d (4d for Mild,
    // 6d for every other grade), converted from mm to feet because Revit
    // stores lengths internally in imperial feet. The same value is mirrored
    // on StandardHookBendDiameter when the API exposes it.
    //
    // This is invoked ONCE per bar type per command session (cached) because
    // the same RebarBarType is shared across many creates; mutating the shared
    // RebarBarType's BendDiameter on each create would be wasteful.
    private void ConformBendDiameter(RebarBarType bt, int diaMm, SteelGrade grade)
    {
        if (bt == null) return;
        // The id is cached before the writes, so a type whose write failed is not retried while
        // the cache lives.
        if (_conformedBarTypes.Contains(bt.Id)) return;
        _conformedBarTypes.Add(bt.Id);

        int factor = grade == SteelGrade.Mild ? 4 : 6;
        // Worked example: a non-Mild 16 mm bar gets 6 × 16 = 96 mm, about 0.315 ft.
        double bendFt = factor * diaMm * MM2FT;

        try { bt.StandardBendDiameter = bendFt; }
        catch (Exception e) { Logger.Warn("Set StandardBendDiameter on " + bt.Name + " failed: " + e.Message); }

        // StandardHookBendDiameter is looked up by reflection so versions
        // without the property are a clean no-op; the bend diameter set above
        // still applies.
        try
        {
            var prop = bt.GetType().GetProperty("StandardHookBendDiameter");
            if (prop != null && prop.CanWrite) prop.SetValue(bt, bendFt);
        }
        catch (Exception e) { Logger.Warn("Set StandardHookBendDiameter on " + bt.Name + " failed: " + e.Message); }

        Logger.Info($"BarType {bt.Name}: bend diameter set to {factor}d = {factor * diaMm}mm (SANS 920 r={3 * diaMm}mm internal)");
    }

    // FIELD FIX (per-instance dim override).
    //
    // RebarShape-driven rebar files carry default dimension parameters
    // (REBAR_SHAPE_DIM_PARAM_A etc.). SetShapeDim overrides a dimension on
    // the instance; the BuiltInParameter is resolved by name with both the
    // _PARAM_Letter and the _Letter spellings so either Revit version binds.
    private static Dictionary<string, BuiltInParameter> BuildDimBips()
    {
        var d = new Dictionary<string, BuiltInParameter>();
        string[] letters = { "A", "B", "C", "D", "E" };
        string[] prefixes = { "REBAR_SHAPE_DIM_PARAM_", "REBAR_SHAPE_DIM_" };
        foreach (var ltr in letters)
            foreach (var p in prefixes)
            {
                if (System.Enum.TryParse<BuiltInParameter>(p + ltr, out var bip))
                {
                    d[ltr] = bip;
                    // The _PARAM_ spelling wins when both exist. A letter with neither spelling is
                    // left out, and SetShapeDim then does nothing for it.
                    break;
                }
            }
        return d;
    }

    private static void SetShapeDim(Rebar r, string dimName, double valueMm)
    {
        // Zero or negative values, unknown letters and a missing parameter are all silent no-ops.
        if (r == null || valueMm <= 0) return;
        if (!_dimBips.TryGetValue(dimName, out var bip)) return;
        try { r.get_Parameter(bip)?.Set(valueMm * MM2FT); }
        catch (System.Exception ex) { Logger.Warn($"SetShapeDim({dimName}={valueMm}) failed: {ex.Message}"); }
    }

    // GBG NODE SUPPORT
    //
    // Nearest structural foundation whose top lies within 1.5ft of the column
    // base and whose footprint overlaps the column's — column bars' hooks must
    // land inside the foundation body, not float at the column base. Returns
    // null for pedestals, decks, isolated columns with no pad — in which case
    // the caller should not attempt node detection.
    private Element FindFoundationBelow(Element column)
    {
        try
        {
            var b = column?.get_BoundingBox(null);
            if (b == null) { Logger.Warn("FindFoundationBelow: column has no bounding box"); return null; }
            double colBaseZ = b.Min.Z;
            double footMinX = b.Min.X, footMaxX = b.Max.X;
            double footMinY = b.Min.Y, footMaxY = b.Max.Y;
            double MAX_DZ = 1.5;
            const double TOL = 0.001;
            Logger.Info($"FindFoundationBelow: column base Z={colBaseZ:F3} ft, footprint X[{footMinX:F2}..{footMaxX:F2}] Y[{footMinY:F2}..{footMaxY:F2}]");

            var fdnCat = new FilteredElementCollector(_doc)
                .OfCategoryId(new ElementId(BuiltInCategory.OST_StructuralFoundation))
                .WhereElementIsNotElementType();
            int checked_ = 0;
            Element best = null;
            double bestDz = double.MaxValue;
            foreach (Element fe in fdnCat)
            {
                checked_++;
                var fb = fe.get_BoundingBox(null);
                if (fb == null) continue;
                double fTop = fb.Max.Z;
                // dz is absolute, so a foundation whose top is up to 1.5 ft (457 mm) above the
                // column base also qualifies.
                double dz = Math.Abs(fTop - colBaseZ);
                bool overlapX = fb.Max.X >= footMinX - TOL && fb.Min.X <= footMaxX + TOL;
                bool overlapY = fb.Max.Y >= footMinY - TOL && fb.Min.Y <= footMaxY + TOL;
                Logger.Info($"  Candidate fdn Id={fe.Id} top Z={fTop:F3} ft dz={dz:F3} overlapX={overlapX} overlapY={overlapY}");
                // On equal dz, the first foundation found is kept.
                if (dz <= MAX_DZ && overlapX && overlapY && dz < bestDz)
                {
                    bestDz = dz;
                    best = fe;
                }
            }
            Logger.Info($"FindFoundationBelow: checked {checked_} foundations, best={best?.Id.ToString() ?? "NONE"}");
            return best;
        }
        catch (Exception e)
        {
            Logger.Warn($"FindFoundationBelow failed: {e.Message}");
            return null;
        }
    }

    private static XYZ RotateAboutZ(XYZ v, double degrees)
    {
        double rad = degrees * Math.PI / 180.0;
        double c = Math.Cos(rad), s = Math.Sin(rad);
        // Positive degrees turn counter-clockwise seen from +Z, and Z is kept. For example, 90°
        // takes (1,0,0) to (0,1,0).
        return new XYZ(v.X * c - v.Y * s, v.X * s + v.Y * c, v.Z);
    }

    // F1i — B2Z CASCADE — run the B2Z discovery against a caller-supplied
    // foundation element. Enumerates rebars whose host IS this foundation
    // OR whose XY centroid falls inside the foundation footprint (handles
    // link bars dropped as free rebars that spatially lie inside the
    // footprint), and whose Z centroid lies between the column soffit and
    // 250mm above it.
    private double TryFoundationB2TopZ(Element fdn, double soffitZft,
                                       double fdnCovFt, out bool found)
    {
        found = false;
        double topZ = double.NaN;
        try
        {
            // The band runs from the soffit to 250 mm above it. Bars whose Z centroid is outside
            // it are ignored.
            double zCeiling = soffitZft + 250.0 * MM2FT; // 250mm

            var folderBars = new FilteredElementCollector(_doc)
                .OfClass(typeof(Rebar))
                .Cast<Rebar>();

            // Collect candidate B2Z-bar tops. A bar counts when its Z
            // centroid is within the band above the soffit and either
            // (a) its host is the foundation or (b) its XY centroid sits
            // inside the foundation footprint. Bars taller than they are
            // long are skipped.
            var candidates = new System.Collections.Generic.List<(double zMax, double hookH)>();
            foreach (var r in folderBars)
            {
                var bb = r.get_BoundingBox(null);
                if (bb == null) continue;
                double cz = (bb.Min.Z + bb.Max.Z) * 0.5;
                if (cz < soffitZft - 1e-6) continue;
                if (cz > zCeiling) continue;

                bool spatial = false;
                try { spatial = r.GetHostId() == fdn.Id; } catch { }

                if (!spatial)
                {
                    // Fetched for each bar. A null box makes every non-hosted bar be skipped.
                    var pb = fdn.get_BoundingBox(null);
                    if (pb == null) continue;
                    double cx = (bb.Min.X + bb.Max.X) * 0.5;
                    double cy = (bb.Min.Y + bb.Max.Y) * 0.5;
                    spatial = cx >= pb.Min.X && cx <= pb.Max.X
                           && cy >= pb.Min.Y && cy <= pb.Max.Y;
                }
                if (!spatial) continue;

                double hookH = bb.Max.Z - bb.Min.Z;
                double barLen = Math.Max(bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y);
                // Bars taller than their plan extent are skipped. The height is floored at MIN_L,
                // so the half-height step below is never zero.
                if (hookH > barLen) continue;
                candidates.Add((bb.Max.Z, Math.Max(hookH, MIN_L)));
            }

            if (candidates.Count >= 1)
            {
                // Start from the lowest bar top; take the first top more than
                // half that bar's height above it, or the lowest top if none.
                candidates.Sort((a, b) => a.zMax.CompareTo(b.zMax));
                // Worked example: tops at 10.00, 10.05 and 10.40 ft, with a lowest-bar height of
                // 0.3 ft. The threshold is 10.00 + 0.15 = 10.15, so 10.40 is picked. With no top
                // above the threshold, the lowest top is kept.
                double zLower = candidates[0].zMax;
                double hL = candidates[0].hookH * 0.5;
                double topZLocal = zLower;
                foreach (var c in candidates)
                {
                    if (c.zMax > zLower + hL)
                    {
                        topZLocal = c.zMax;
                        break;
                    }
                }
                topZ = topZLocal;
                found = true;
            }
        }
        catch { found = false; }
        // Stays NaN, with found false, when no bar qualifies or anything throws.
        return topZ;
    }
}
