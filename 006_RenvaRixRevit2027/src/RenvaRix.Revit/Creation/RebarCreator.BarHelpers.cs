using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RenvaRix.Core.Models;
namespace RenvaRix.Revit.Creation
{
    public partial class RebarCreator
    {
        /// <summary>
        /// Creates a bar from its curves. When an SA shape is known for the shape code, a strict
        /// useExistingShape=true attempt runs first; otherwise (or on failure) Revit is allowed
        /// to match or create a shape itself.
        /// </summary>
        Rebar MakeBarFreeForm(Element host, RebarBarType bType, IList<Autodesk.Revit.DB.Curve> cvs, XYZ nrm,
            string shapeCode = null, Dictionary<string, RebarShape> shapes = null)
        {
            // The curves must form a connected open chain; otherwise null is returned before any
            // API call.
            if (!OK(cvs, false)) return null;
            // A missing or near-zero normal falls back to +Z.
            if (nrm == null || nrm.GetLength() < 0.001) nrm = XYZ.BasisZ;

            RebarShape sh = null;
            // An unknown code leaves sh null, which skips the strict attempt.
            if (shapes != null && !string.IsNullOrEmpty(shapeCode))
                shapes.TryGetValue(shapeCode, out sh);

            // Hook-free shapes clear both hook ends so the API doesn't add phantom hooks.
            RebarHookType hk = (shapeCode == "20" || shapeCode == "38" || shapeCode == "37"
                               || shapeCode == "41" || shapeCode == "55") ? null : _hook90;

            Rebar freeR = null;
            // Strict attempt: the bar must reuse an existing shape and may not create one. Revit
            // throws when no shape fits, and the catch moves on to the adaptive call.
            if (sh != null)
            {
                try
                {
                    freeR = RebarApiCompat.CreateFromCurves(_doc, RebarStyle.Standard, bType,
                        hk, hk, host, nrm, cvs,
                        RebarHookOrientation.Left, RebarHookOrientation.Right,
                        true, false);
                }
                catch (Exception ex)
                {
                    Logger.Warn("MakeBarFreeForm strict-shape failed for SC=" + shapeCode + ": " + ex.Message);
                    freeR = null;
                }
            }
            if (freeR == null)
            {
                try
                {
                    // Adaptive attempt: a new shape may be created. Reusing an existing shape is
                    // still preferred, but only when a target shape was found.
                    freeR = RebarApiCompat.CreateFromCurves(_doc, RebarStyle.Standard, bType, hk, hk, host, nrm, cvs,
                        RebarHookOrientation.Left, RebarHookOrientation.Right, sh != null, true);
                }
                catch (Exception ex)
                {
                    Logger.Warn("MakeBarFreeForm adaptive failed for SC=" + shapeCode + ": " + ex.Message);
                    return null;
                }
            }
            // Unlike MakeLink, no shape reassignment follows, so the bar keeps whatever shape
            // Revit gave it.
            return freeR;
        }

        /// <summary>
        /// Two-stage link creation: strict useExistingShape=true first so the bar registers
        /// the SA shape from node 1; if Revit rejects that, drop to useExistingShape=false
        /// and let Revit re-match after the bar's first layout commit.
        /// </summary>
        Rebar MakeLink(Element host, RebarBarType bType, RebarShape sh,
            IList<Autodesk.Revit.DB.Curve> cvs, XYZ nrm, string shapeCode = null)
        {
            // Only the listed link codes are checked as closed loops, and only with 4 segments (or
            // 2 for 65). Any other combination is validated as an open chain.
            bool closed = (shapeCode == "60" || shapeCode == "52" || shapeCode == "99-60" || shapeCode == "65")
                          && (cvs.Count == 4 || (shapeCode == "65" && cvs.Count == 2));
            if (!OK(cvs, closed)) return null;
            if (nrm == null || nrm.GetLength() < 0.001) nrm = XYZ.BasisZ;

            bool is99    = shapeCode == "99-60";
            bool is60sq  = shapeCode == "60" || shapeCode == "52";
            bool is72t   = shapeCode == "72";
            bool is38bc  = shapeCode == "38";
            bool is55pyr = shapeCode == "55";
            bool is65wall= shapeCode == "65";
            bool is49h   = shapeCode == "49" || shapeCode == "99-45";

            // The listed codes get the stirrup/tie style; 38, 49 and 99-45 stay Standard.
            RebarStyle style  = (is99 || is60sq || is72t || is55pyr || is65wall)
                                ? RebarStyle.StirrupTie : RebarStyle.Standard;

            // Only 99-60 gets 135° hooks. The listed codes are hook-free, and all others get the
            // 90° hook.
            RebarHookType hk = is99    ? _hook135
                             : (is72t || is38bc || is60sq || is55pyr || is65wall || is49h) ? null
                             : _hook90;


            // Without a target shape, the strict stage and stage 3 are skipped, leaving only the
            // adaptive call.
            bool useExShape = sh != null;
            Rebar rb;

            if (useExShape)
            {
                try
                {
                    rb = RebarApiCompat.CreateFromCurves(_doc, style, bType, hk, hk, host, nrm, cvs,
                                      RebarHookOrientation.Left, RebarHookOrientation.Right, true, false);
                }
                catch (Exception ex)
                {
                    Logger.Warn("MakeLink strict-shape attempt failed for SC=" + shapeCode + ": " + ex.Message);
                    rb = null;
                }
            }
            else rb = null;

            if (rb == null)
            {
                try
                {
                    rb = RebarApiCompat.CreateFromCurves(_doc, style, bType, hk, hk, host, nrm, cvs,
                                        RebarHookOrientation.Left, RebarHookOrientation.Right, useExShape, true);
                }
                catch (Exception ex)
                {
                    Logger.Warn("MakeLink adaptive attempt failed for SC=" + shapeCode + ": " + ex.Message);
                    rb = null;
                }
            }

            // Stage 3: last-resort permissive call (useEx=false). Revit will free-form the
            // bar; TryReassignRebarShape below then attempts to attach the SA shape.
            if (rb == null && useExShape)
            {
                try
                {
                    // This stage is limited to useExShape because, without a shape, the call would
                    // exactly repeat the adaptive attempt.
                    rb = RebarApiCompat.CreateFromCurves(_doc, style, bType, hk, hk, host, nrm, cvs,
                                        RebarHookOrientation.Left, RebarHookOrientation.Right, false, true);
                    if (rb != null) Logger.Info("MakeLink Stage 3 (permissive useEx=false) created SC=" + shapeCode);
                }
                catch (Exception ex)
                {
                    Logger.Warn("MakeLink permissive attempt failed for SC=" + shapeCode + ": " + ex.Message);
                    // An exception here returns at once; a null result falls to the check below.
                    return null;
                }
            }

            if (rb == null)
            {
                Logger.Warn(string.Format("MakeLink: all three stages returned null for SC={0} ({1} segs)",
                    shapeCode, cvs.Count));
                return null;
            }

            if (rb != null && sh != null)
                TryReassignRebarShape(rb, sh, shapeCode);

            return rb;
        }

        /// <summary>
        /// Post-creation: if a bar came out with a different shape (GetShapeId != target),
        /// try to align it with the SA shape, first via a reflective SetShape(ElementId),
        /// then via the REBAR_SHAPE parameter.
        ///
        /// Returns <c>true</c> if the bar was aligned; <c>false</c> if every strategy
        /// failed (logged, the job carries on).
        /// </summary>
        private bool TryReassignRebarShape(Rebar created, RebarShape sh, string shapeCode)
        {
            if (created == null || sh == null) return false;

            try
            {
                ElementId current = created.GetShapeId();
                // Nothing to do when Revit already chose the target shape.
                if (current == sh.Id) return true;

                bool success = false;
                // Recorded only for the log message.
                bool freeFormBefore = !created.IsRebarShapeDriven();

                // Strategy 1 — reflective SetShape(ElementId), only if this Revit build exposes it.
                var setShapeMethod = created.GetType().GetMethod(
                    "SetShape",
                    new Type[] { typeof(ElementId) });

                if (setShapeMethod == null)
                {
                    Logger.Warn("TryReassignRebarShape SC-" + shapeCode +
                        ": SetShape(ElementId) method NOT FOUND on Rebar via reflection — " +
                        "Revit version may not support it");
                }
                else
                {
                    try
                    {
                        setShapeMethod.Invoke(created, new object[] { sh.Id });
                        ElementId after = created.GetShapeId();
                        // Success is judged by re-reading the shape id, not by the call returning.
                        if (after == sh.Id)
                        {
                            bool shapeDriven = created.IsRebarShapeDriven();
                            Logger.Info(string.Format(
                                "Reassigned bar shape from {0} to SA shape '{1}' via SetShape() — freeFormBefore={2} shapeDrivenAfter={3}",
                                current, sh.Name, freeFormBefore, shapeDriven));
                            success = true;
                        }
                        else
                        {
                            Logger.Warn(string.Format(
                                "TryReassignRebarShape SC-{0}: SetShape() returned but GetShapeId still reports {1} (target was {2}) — reflection invocation no-op on this bar (likely free-form rebar API limitation)",
                                shapeCode, after, sh.Id));
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("SetShape() reflection threw: " + ex.Message);
                    }
                }

                // Strategy 2 — direct parameter set via BuiltInParameter.REBAR_SHAPE,
                // only when the parameter is writable.
                if (!success)
                {
                    Parameter shapeParam = created.get_Parameter(BuiltInParameter.REBAR_SHAPE);
                    if (shapeParam != null && !shapeParam.IsReadOnly)
                    {
                        try
                        {
                            // A true result from Set counts as success; the shape id is not
                            // re-read on this route.
                            if (shapeParam.Set(sh.Id))
                            {
                                Logger.Info(string.Format(
                                    "Reassigned bar shape from {0} to SA shape '{1}' via REBAR_SHAPE param",
                                    current, sh.Name));
                                success = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Warn("REBAR_SHAPE param Set threw: " + ex.Message);
                        }
                    }
                }

                if (!success)
                {
                    Logger.Warn(string.Format(
                        "Could not reassign shape for SC={0}; bar will schedule as {1}",
                        shapeCode, current));
                }
                return success;
            }
            catch (Exception ex)
            {
                // Every failure is caught, so callers never see an exception from here.
                Logger.Warn("TryReassignRebarShape threw: " + ex.Message);
                return false;
            }
        }

        bool IsBarInsideHost(Rebar rb, Element host)
        {
            try
            {
                BoundingBoxXYZ hostBB = host.get_BoundingBox(null);
                // A host without a bounding box, or any exception, counts as inside. So false
                // means a bar end point was definitely found outside the box.
                if (hostBB == null) return true;
                // 0.5 ft is 152.4 mm. Only curve end points are tested, so an arc bulging past the
                // box while its ends stay inside still passes.
                double eps = 0.5; // 6" tolerance for curve points slightly outside bbox
                // This reads the centerline of bar position 0 only; other positions of a set are
                // not tested.
                var barCurves = rb.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, 0);
                foreach (var c in barCurves)
                {
                    foreach (var pt in new[] { c.GetEndPoint(0), c.GetEndPoint(1) })
                    {
                        if (pt.X < hostBB.Min.X - eps || pt.X > hostBB.Max.X + eps) return false;
                        if (pt.Y < hostBB.Min.Y - eps || pt.Y > hostBB.Max.Y + eps) return false;
                        if (pt.Z < hostBB.Min.Z - eps || pt.Z > hostBB.Max.Z + eps) return false;
                    }
                }
                return true;
            }
            catch { return true; }
        }

        /// <summary>
        /// Places an SA shape directly with <see cref="Rebar.CreateFromRebarShape"/>. The hint picks
        /// the shape's local X/Y axes: "vertical", "horizontal_tie", or a stirrup whose plane
        /// follows the dominant direction of <paramref name="dirOrNorm"/>.
        /// </summary>
        Rebar TryCreateFromRebarShape(Element host, RebarBarType bType, RebarShape sh, XYZ origin, XYZ dirOrNorm,
            string hint = "stirrup")
        {
            try
            {
                XYZ xVec, yVec;
                // For "vertical", the shape's X runs up +Z and its Y runs along dirOrNorm.
                if (hint == "vertical")
                {
                    xVec = XYZ.BasisZ;
                    yVec = dirOrNorm.GetLength() > 0.001 ? dirOrNorm.Normalize() : XYZ.BasisX;
                }
                else if (hint == "horizontal_tie")
                {
                    xVec = dirOrNorm.GetLength() > 0.001 ? dirOrNorm.Normalize() : XYZ.BasisX;
                    // Y is X turned 90° in plan; for example, X (1,0,0) gives Y (0,1,0). A
                    // vertical X gives a zero Y, which is replaced by +Y.
                    yVec = new XYZ(-xVec.Y, xVec.X, 0);
                    if (yVec.GetLength() < 0.001) yVec = XYZ.BasisY;
                }
                else if (Math.Abs(dirOrNorm.X) > 0.5)
                {
                    xVec = XYZ.BasisY;
                    yVec = XYZ.BasisZ;
                }
                else
                {
                    xVec = XYZ.BasisX;
                    yVec = XYZ.BasisZ;
                }
                return Rebar.CreateFromRebarShape(_doc, sh, bType, host, origin, xVec, yVec);
            }
            catch (Exception ex)
            {
                Logger.Warn("CreateFromRebarShape failed (hint=" + hint + "): " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Lays the bar out as a set along the inner span: spacing from the definition (or spread
        /// from the count), count trimmed so the set fits the span.
        /// </summary>
        void DistSpan(Rebar rb, RebarDefinition bar, Ctx ctx, double cv, bool flipNormal = false)
        {
            // Lengths here are in feet; bar.Spacing is in mm and is converted.
            double span = ctx.IS(cv);
            // Without a spacing, the count is spread across the span. A Count of 0 or 1 makes the
            // whole span the spacing.
            double spacing = bar.Spacing > 0 ? bar.Spacing * MM2FT : span / Math.Max(1, bar.Count - 1);
            // A given Count is used as-is before trimming; otherwise as many bars as fit are used.
            // Example: a 2000 mm span at 200 mm gives 11 bars. The loop then drops bars until the
            // set fits: Count 12 at 200 mm covers 2200 mm, so it falls to 11.
            int cnt = bar.Count > 0 ? bar.Count : Math.Max(1, (int)(span / spacing) + 1);
            while (cnt > 1 && (cnt - 1) * spacing > span + 0.001) cnt--;
            // With a single bar, or a spacing not above MIN_L, no layout is set and the bar stays
            // single.
            if (cnt > 1 && spacing > MIN_L)
            {
                // normalSide follows the sign of the normal along +X (or +Y when not SpansX), so
                // the set always spreads in the positive span direction. flipNormal is only
                // logged.
                bool normalSide = rb.GetShapeDrivenAccessor().Normal.DotProduct(ctx.SpansX ? XYZ.BasisX : XYZ.BasisY) >= 0;
                rb.GetShapeDrivenAccessor().SetLayoutAsNumberWithSpacing(cnt, spacing, normalSide, true, true);
                // 304.8 converts feet back to mm for the log.
                Logger.Info(string.Format("DistSpan: {0} cnt={1} spacing={2:F0}mm normalSide={3} (SpansX={4}, flipNormal={5})",
                    bar.BarMark, cnt, spacing * 304.8, normalSide, ctx.SpansX, flipNormal));
            }
        }

        static List<Autodesk.Revit.DB.Curve> Closed4(XYZ p0, XYZ p1, XYZ p2, XYZ p3)
        {
            // The last segment closes the loop back to p0, so the list passes OK with closed set
            // to true.
            return new List<Autodesk.Revit.DB.Curve>
            {
                Line.CreateBound(p0, p1),
                Line.CreateBound(p1, p2),
                Line.CreateBound(p2, p3),
                Line.CreateBound(p3, p0)
            };
        }

        /// <summary>Reads "rowFrac=&lt;number&gt;" from a note; 0.5 when absent or unreadable.</summary>
        static double ParseRowFrac(string note)
        {
            if (string.IsNullOrEmpty(note)) return 0.5;
            int idx = note.IndexOf("rowFrac=", StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return 0.5;
            // Skips the 8 characters of "rowFrac=".
            string rest = note.Substring(idx + 8);
            int len = 0;
            while (len < rest.Length)
            {
                char ch = rest[len];
                // Digits, point, comma and minus are taken, and a comma is read as a decimal
                // point. Example: "rowFrac=0,25;" gives 0.25.
                if (!char.IsDigit(ch) && ch != '.' && ch != ',' && ch != '-') break;
                len++;
            }
            if (len == 0) return 0.5;
            double frac;
            // A malformed run such as "1.2.3" fails to parse and gives 0.5.
            if (!double.TryParse(rest.Substring(0, len).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out frac))
                return 0.5;
            // The value is not clamped, so one outside 0–1 is returned as read.
            return frac;
        }

        /// <summary>
        /// Build the shape-letter → BuiltInParameter map defensively. Revit's enum naming
        /// isn't consistent across versions (e.g. REBAR_SHAPE_DIM_PARAM_A vs REBAR_SHAPE_DIM_A),
        /// so we probe a few candidate names and keep whichever the enum actually exposes.
        /// </summary>
        private static Dictionary<string, BuiltInParameter> BuildDimBips()
        {
            var map = new Dictionary<string, BuiltInParameter>();
            var letters = new[] { "A", "B", "C", "D", "E" };
            foreach (string letter in letters)
            {
                string[] candidates = new[]
                {
                    "REBAR_SHAPE_DIM_PARAM_" + letter,
                    "REBAR_SHAPE_DIM_" + letter
                };
                foreach (string name in candidates)
                {
                    // The first candidate the enum defines wins. Letters with no match are left
                    // out of the map, and SetShapeDim skips them.
                    if (Enum.TryParse<BuiltInParameter>(name, out BuiltInParameter bip))
                    {
                        map[letter] = bip;
                        break;
                    }
                }
            }
            return map;
        }

        /// <summary>Set a shape-dimension parameter (A/B/C/D/E) on an SA-shape rebar in mm.</summary>
        static void SetShapeDim(Rebar r, string dimName, double valueMm)
        {
            // Zero or negative values are ignored, so an unset dimension leaves the shape's own
            // value in place.
            if (r == null || valueMm <= 0) return;
            if (!_dimBips.TryGetValue(dimName, out BuiltInParameter bip)) return;
            try
            {
                Parameter p = r.get_Parameter(bip);
                if (p == null) return;
                // Revit stores all lengths in feet internally (backend unit) — use the MM2FT constant.
                p.Set(valueMm * MM2FT);
            }
            catch (Exception ex)
            {
                Logger.Warn(string.Format("SetShapeDim({0}={1}) failed: {2}", dimName, valueMm, ex.Message));
            }
        }

        Element FindFoundationBelow(Element column)
        {
            try
            {
                BoundingBoxXYZ colBox = column?.get_BoundingBox(null);
                if (colBox == null) { Logger.Warn("FindFoundationBelow: column has no bounding box"); return null; }
                double colMinZ = colBox.Min.Z;
                double colMinX = colBox.Min.X, colMaxX = colBox.Max.X;
                double colMinY = colBox.Min.Y, colMaxY = colBox.Max.Y;

                // Foundation top must lie within 1.5 ft of the column bottom, and its footprint
                // must overlap the column footprint (with a small tolerance).
                double maxDz = 1.5;
                double overlapTol = 0.001;
                Logger.Info(string.Format(
                    "FindFoundationBelow: column base Z={0:F3} ft, footprint X[{1:F2}..{2:F2}] Y[{3:F2}..{4:F2}]",
                    colMinZ, colMinX, colMaxX, colMinY, colMaxY));

                var fdnCollector = new FilteredElementCollector(_doc)
                    .OfCategoryId(new ElementId(BuiltInCategory.OST_StructuralFoundation))
                    .WhereElementIsNotElementType();

                int checkedCount = 0;
                Element best = null;
                double bestAbsDz = double.MaxValue;
                foreach (Element f in fdnCollector)
                {
                    checkedCount++;
                    BoundingBoxXYZ fBox = f.get_BoundingBox(null);
                    if (fBox == null) continue;
                    double fdnTopZ = fBox.Max.Z;
                    double absDz = Math.Abs(fdnTopZ - colMinZ);
                    bool footprintOverlapX = !(fBox.Max.X < colMinX - overlapTol) &&
                                             !(fBox.Min.X > colMaxX + overlapTol);
                    bool footprintOverlapY = !(fBox.Max.Y < colMinY - overlapTol) &&
                                             !(fBox.Min.Y > colMaxY + overlapTol);
                    Logger.Info(string.Format("  Candidate fdn Id={0} top Z={1:F3} ft dz={2:F3} overlapX={3} overlapY={4}",
                        f.Id, fdnTopZ, absDz, footprintOverlapX, footprintOverlapY));
                    // The closest top wins; on equal gaps the first one collected stays. A gap
                    // exactly equal to maxDz is accepted, and edges touching within overlapTol
                    // count as overlap.
                    if (!(absDz > maxDz) && footprintOverlapX && footprintOverlapY && absDz < bestAbsDz)
                    {
                        bestAbsDz = absDz;
                        best = f;
                    }
                }
                Logger.Info(string.Format("FindFoundationBelow: checked {0} foundations, best={1}",
                    checkedCount, best?.Id.ToString() ?? "NONE"));
                return best;
            }
            catch (Exception ex) { Logger.Warn("FindFoundationBelow failed: " + ex.Message); return null; }
        }

        static XYZ RotateAboutZ(XYZ v, double degrees)
        {
            double rad = degrees * Math.PI / 180.0;
            double cos = Math.Cos(rad);
            double sin = Math.Sin(rad);
            // The rotation is counter-clockwise seen from +Z, and Z is untouched. Example: (1,0,0)
            // at 90° gives (0,1,0), up to rounding.
            return new XYZ(v.X * cos - v.Y * sin,
                           v.X * sin + v.Y * cos,
                           v.Z);
        }

        /// <summary>
        /// Try to discover the real B2 layer top Z for a foundation by inspecting existing
        /// <see cref="Rebar"/> elements: bars hosted on <paramref name="fdn"/> or whose XY centre
        /// falls within the foundation's bounding box, that are horizontal and whose mid Z lies
        /// in [soffitZ, soffitZ + 0.82 m].
        /// <para><paramref name="found"/> = true when ≥1 matching bar was discovered.
        /// When false the caller MUST fall back (baseline = rebarBase − fdnCov).</para>
        /// </summary>
        /// <param name="fdn">Foundation element to inspect.</param>
        /// <param name="soffitZft">Footing slab soffit Z in feet.</param>
        /// <param name="fdnCovFt">Soffit→B1 offset in feet (informational only — detection uses
        /// a fixed offset of 0.82 m ≈ 2.69 ft).</param>
        /// <param name="found">[out] true if B2 detection succeeded.</param>
        /// <returns>B2 layer top Z in feet, or NaN if not found.</returns>
        double TryFoundationB2TopZ(Element fdn, double soffitZft, double fdnCovFt, out bool found)
        {
            found = false;
            double result = double.NaN;
            try
            {
                // The search band runs from the soffit to the soffit plus 250 mm, judged by each
                // bar's bounding-box mid Z.
                double barSearchHi = soffitZft + 250.0 * MM2FT;

                var rebarCollector = new FilteredElementCollector(_doc)
                    .OfClass(typeof(Rebar))
                    .Cast<Rebar>();

                var lowBandTopZ = new List<(double topZ, double height)>();
                foreach (var bar in rebarCollector)
                {
                    BoundingBoxXYZ bb = bar.get_BoundingBox(null);
                    if (bb == null) continue;
                    double barMidZ = (bb.Min.Z + bb.Max.Z) * 0.5;
                    if (barMidZ < soffitZft - 1e-6 || barMidZ > barSearchHi) continue;

                    bool hostMatches = false;
                    // A failing host lookup falls through to the position test below.
                    try { hostMatches = (bar.GetHostId() == fdn.Id); } catch { }
                    if (!hostMatches)
                    {
                        BoundingBoxXYZ hostBB = fdn.get_BoundingBox(null);
                        if (hostBB == null) continue;
                        double cx = (bb.Min.X + bb.Max.X) * 0.5;
                        double cy = (bb.Min.Y + bb.Max.Y) * 0.5;
                        // Bars hosted elsewhere still count when their plan centre lies inside the
                        // foundation's box.
                        hostMatches = cx >= hostBB.Min.X && cx <= hostBB.Max.X &&
                                      cy >= hostBB.Min.Y && cy <= hostBB.Max.Y;
                    }
                    if (!hostMatches) continue;

                    // Accept horizontal bars only (vertical height < horizontal footprint).
                    double barHeightZ = bb.Max.Z - bb.Min.Z;
                    double barMaxXY = Math.Max(bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y);
                    // Horizontal means the vertical extent is no larger than the larger plan
                    // extent.
                    if (barHeightZ > barMaxXY) continue;

                    // Height is floored at MIN_L so the cluster tolerance below is never zero.
                    lowBandTopZ.Add((bb.Max.Z, Math.Max(barHeightZ, MIN_L)));
                }

                if (lowBandTopZ.Count >= 1)
                {
                    // Sort by top Z; the layer top is the first bar top lying more than half a
                    // bar height above the lowest one (or the lowest top if none does).
                    lowBandTopZ.Sort((a, b) => a.topZ.CompareTo(b.topZ));
                    double lowestTopZ = lowBandTopZ[0].topZ;
                    // Only the lowest bar's height sets the tolerance. Example: tops of 0.40, 0.41
                    // and 0.47 ft with a lowest height of 0.05 ft give a tolerance of 0.025 ft, so
                    // the layer top is 0.47 ft. If every top lies within the tolerance, the lowest
                    // top is kept.
                    double clusterTol = lowBandTopZ[0].height * 0.5;
                    double layerTopZ = lowestTopZ;
                    foreach (var t in lowBandTopZ)
                    {
                        if (t.topZ > lowestTopZ + clusterTol) { layerTopZ = t.topZ; break; }
                    }
                    result = layerTopZ;
                    found = true;
                }
            }
            catch { found = false; }
            // Returns NaN with found false when no bar qualifies or anything throws.
            return result;
        }

        bool OK(IList<Autodesk.Revit.DB.Curve> cvs, bool closed)
        {
            if(cvs==null||cvs.Count==0)return false;
            // Every curve must be at least MIN_L long.
            foreach(var c in cvs)if(c==null||c.Length<MIN_L){Logger.Warn("Short curve");return false;}
            // Consecutive curves must meet end to start within 0.005 ft (about 1.5 mm). Curve
            // order and direction therefore matter, and a reversed segment fails.
            for(int i=0;i<cvs.Count-1;i++){double g=cvs[i].GetEndPoint(1).DistanceTo(cvs[i+1].GetEndPoint(0));if(g>0.005){Logger.Warn(string.Format("Gap {0:F1}mm seg{1}",g*304.8,i));return false;}}
            // Closed loops also need the last end to meet the first start.
            if(closed){double g=cvs[cvs.Count-1].GetEndPoint(1).DistanceTo(cvs[0].GetEndPoint(0));if(g>0.005){Logger.Warn(string.Format("Closure gap {0:F1}mm",g*304.8));return false;}}
            return true;
        }
        RebarBarType GetBarType(BarDiameter dia,SteelGrade grade)
        {
            // The name is the grade letter plus the diameter, e.g. Y16; every grade other than
            // R250 maps to Y.
            string nm=string.Format("{0}{1}",grade==SteelGrade.R250?"R":"Y",(int)dia);
            // Takes the first case-insensitive name match; a missing type is provisioned instead.
            var result=new FilteredElementCollector(_doc).OfClass(typeof(RebarBarType)).Cast<RebarBarType>().FirstOrDefault(t=>t.Name.Equals(nm,StringComparison.OrdinalIgnoreCase));
            if(result==null)
            {
                result=RebarInfrastructureProvisioner.GetOrCreateBarType(_doc,nm,(int)dia);
            }
            // Set SANS 920 bend diameter (4d for R, 6d for Y)
            if(result!=null) ConformBendDiameter(result,(int)dia,grade);
            return result;
        }

        /// <summary>
        /// Set RebarBarType.StandardBendDiameter (and hook variant, where writable) to
        /// SANS 920 4d (R) / 6d (Y). Each bar type is conformed once; later calls are no-ops.
        /// </summary>
        void ConformBendDiameter(RebarBarType bt, int diaMm, SteelGrade grade)
        {
            if (bt == null) return;
            if (_conformedBarTypes.Contains(bt.Id)) return;
            // The id is marked before setting, so a bar type whose set failed is not retried.
            _conformedBarTypes.Add(bt.Id);
            int factor = grade == SteelGrade.R250 ? 4 : 6;
            // Example: Y16 gives 6 × 16 = 96 mm, stored in feet.
            double bendDia = factor * diaMm * MM2FT; // internal arc diameter, not centerline r
            try
            {
                bt.StandardBendDiameter = bendDia;
            }
            catch (Exception ex) { Logger.Warn("Set StandardBendDiameter on " + bt.Name + " failed: " + ex.Message); }
            try
            {
                // The property is looked up by reflection and skipped when it is absent or
                // read-only.
                var hookProp = bt.GetType().GetProperty("StandardHookBendDiameter");
                if (hookProp != null && hookProp.CanWrite)
                    hookProp.SetValue(bt, bendDia);
            }
            catch (Exception ex) { Logger.Warn("Set StandardHookBendDiameter on " + bt.Name + " failed: " + ex.Message); }
            Logger.Info(string.Format("BarType {0}: bend diameter set to {1}d = ", bt.Name, factor)
                                      + string.Format("{0}mm (SANS 920 r={1}mm internal)", factor * diaMm, 3 * diaMm));
        }
    }
}
