using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RenvaRix.Core.Models;

namespace RenvaRix.Revit.Creation
{
    public partial class RebarCreator
    {
        // True when (x, y) lies inside the polygon and at least clearFt
        // away from every one of its edges.
        private static bool PointInsetInsidePolygon(
            List<XYZ> poly, double x, double y, double clearFt)
        {
            // Fewer than three vertices cannot enclose a point.
            if (poly == null || poly.Count < 3) return false;
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                double xi = poly[i].X, yi = poly[i].Y;
                double xj = poly[j].X, yj = poly[j].Y;
                // Ray casting: each edge that straddles y and crosses to the right of x flips
                // inside. When yi equals yj the straddle test is false, so the division is never
                // reached.
                if ((yi > y) != (yj > y) &&
                    x < (xj - xi) * (y - yi) /
                        ((yj - yi) == 0.0 ? 1e-12 : (yj - yi)) + xi)
                    inside = !inside;
            }
            if (!inside) return false;
            // distance to every edge segment
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                double xi = poly[i].X, yi = poly[i].Y;
                double xj = poly[j].X, yj = poly[j].Y;
                double dx = xj - xi, dy = yj - yi;
                double l2 = dx * dx + dy * dy;
                // Zero-length edges from repeated vertices would divide by zero, so they are
                // skipped.
                if (l2 < 1e-12) continue;
                double t = ((x - xi) * dx + (y - yi) * dy) / l2;
                // Clamping t measures the distance to the nearest endpoint when the projection
                // falls outside the segment.
                t = t < 0 ? 0 : t > 1 ? 1 : t;
                double px = xi + t * dx, py = yi + t * dy;
                if (Math.Sqrt((x - px) * (x - px) + (y - py) * (y - py)) < clearFt)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// SC-37 starters: one two-leg bar per registered column main bar of
        /// the host that has no continuing bar below within 100 mm. The bend
        /// point sits at the bar's plan position, bar.C mm below the joint
        /// level; leg B runs outward in plan towards the column face (radially
        /// for a round section) and leg A rises vertically. The bar count is
        /// revised to the number of bars actually placed.
        /// </summary>
        private IReadOnlyList<ElementId> PlaceSlabStarters(
            RebarDefinition bar, RebarBarType bType, Element host, Ctx ctx,
            Dictionary<string, RebarShape> shapes, double cv)
        {
            var ids = new List<ElementId>();
            try
            {
                double memberHeight = bar.A;   // vertical leg A
                double starterLen   = bar.B;   // horizontal leg B
                // Legs under 1 mm give no bar. This return and the one for a missing drop leave
                // bar.Count unchanged.
                if (memberHeight < 1.0 || starterLen < 1.0) return ids;

                // Plan axes taken from the host's transform.
                XYZ aX = XYZ.BasisX, aY = XYZ.BasisY;
                if (host is FamilyInstance fiOr && fiOr.GetTransform() is Transform tr)
                {
                    var tx = new XYZ(tr.BasisX.X, tr.BasisX.Y, 0);
                    var ty = new XYZ(tr.BasisY.X, tr.BasisY.Y, 0);
                    if (tx.GetLength() > 1e-6) aX = tx.Normalize();
                    if (ty.GetLength() > 1e-6) aY = ty.Normalize();
                }
                double cx = (ctx.Min.X + ctx.Max.X) * 0.5;
                double cy = (ctx.Min.Y + ctx.Max.Y) * 0.5;

                // Bend elevation: bar.C mm below the joint level.
                double dropMm = bar.C;
                if (dropMm <= 0)
                {
                    Logger.Warn("SC-37 starters (" + bar.BarMark +
                        "): slab drop not supplied — skipped rather than " +
                        "guessing an elevation.");
                    return ids;
                }
                double floorZ = ctx.Min.Z - dropMm * MM2FT;

                // 0.016404199475065617 ft is 5 mm, so any section whose plan sizes differ by less
                // than 5 mm takes the radial branch.
                bool circular = ctx.Dx > 0
                    && Math.Abs(ctx.Dx - ctx.Dy) < 0.016404199475065617;
                // The section sizes are in feet; 304.8 turns them into millimetres so they match
                // di and dj.
                double halfX = ctx.Dx * 304.8 * 0.5;   // rectangle section
                double halfY = ctx.Dy * 304.8 * 0.5;   // half-sizes (mm)

                // Main-bar plan points registered for this host at placement.
                var myBars = new List<XYZ>();
                if (_columnMainPlan.TryGetValue(host.Id, out var regd)
                    && regd.Count > 0)
                    myBars.AddRange(regd);
                bool fromRegister = myBars.Count > 0;
                if (!fromRegister)
                {
                    Logger.Warn(
                        $"SC-37 starters: host={host.Id} has no registered main " +
                        "bars — no starters placed.");
                    // With nothing registered the count drops to 0, so the mark reports no bars.
                    bar.Count = 0;
                    return ids;
                }

                var slabBars = new List<XYZ>();
                // slabBars receives every bar found below. The returned list holds only those that
                // continue, and only those suppress a starter.
                var belowBars = ReadMainBarPlanBelow(host, ctx, slabBars);

                // A main bar needs a starter when no continuing bar below
                // lies within 100 mm of it in plan.
                var starterBars = new List<XYZ>();
                foreach (var P in myBars)
                {
                    double nearest = double.MaxValue;
                    foreach (var q in belowBars)
                    {
                        double d = Math.Sqrt((P.X - q.X) * (P.X - q.X) +
                                             (P.Y - q.Y) * (P.Y - q.Y));
                        if (d < nearest) nearest = d;
                    }
                    // 0.32808398950131235 ft is 100 mm (100 / 304.8). When nothing continues
                    // below, every registered bar gets a starter.
                    if (belowBars.Count == 0 || nearest > 0.32808398950131235)
                        starterBars.Add(P);
                }

                // The same test against all bars below, terminating ones
                // included; reported only.
                int ignoringTermination = 0;
                foreach (var P in myBars)
                {
                    double nearest = double.MaxValue;
                    foreach (var q in slabBars)
                    {
                        double d = Math.Sqrt((P.X - q.X) * (P.X - q.X) +
                                             (P.Y - q.Y) * (P.Y - q.Y));
                        if (d < nearest) nearest = d;
                    }
                    if (slabBars.Count == 0 || nearest > 0.32808398950131235)
                        ignoringTermination++;
                }

                Logger.Info(
                    $"SC-37 starters: host={host.Id} myBars={myBars.Count} " +
                    $"(register={fromRegister}) barsBelow={slabBars.Count} " +
                    $"ofWhichContinue={belowBars.Count} " +
                    $"jointZ={ctx.Min.Z * 304.8:F0}mm " +
                    $"needStarter={starterBars.Count} " +
                    $"(ignoringTermination={ignoringTermination}, engine had said {bar.Count}).");

                foreach (var P in starterBars)
                {
                    // direction FROM the column axis centre TO the bar
                    // plan point: the leg leans outward.
                    var rel = new XYZ(P.X - cx, P.Y - cy, 0);
                    double di = rel.DotProduct(aX) * 304.8;
                    double dj = rel.DotProduct(aY) * 304.8;
                    double hi, hj;
                    if (circular)
                    {
                        // round column section — lean along the bar's
                        // radial direction, no axis snap.
                        double rr = Math.Sqrt(di * di + dj * dj);
                        // A bar at the centre has no radial direction, so the leg falls back to
                        // the +X host axis.
                        if (rr < 1e-6) { hi = 1.0; hj = 0.0; }
                        else { hi = di / rr; hj = dj / rr; }
                    }
                    else
                    {
                        // rectangular: snap to the axis whose face the bar
                        // is relatively closer to.
                        double fx = halfX > 1 ? Math.Abs(di) / halfX : 0.0;
                        double fy = halfY > 1 ? Math.Abs(dj) / halfY : 0.0;
                        // The bar is compared by its offset as a fraction of each half-size, not
                        // in millimetres. For a 400 × 600 section with di = 150 and dj = 250, fx =
                        // 0.75 and fy ≈ 0.83, so the leg runs along Y. On a tie the leg runs along
                        // X when halfY >= halfX.
                        if (fx > fy + 1e-6
                            || (Math.Abs(fx - fy) <= 1e-6 && halfY >= halfX))
                        { hi = Math.Sign(di) == 0 ? 1 : Math.Sign(di); hj = 0; }
                        else
                        { hi = 0; hj = Math.Sign(dj) == 0 ? 1 : Math.Sign(dj); }
                    }

                    // Bend point: bar plan position at the floor. Leg B runs
                    // outward in plan, leg A rises vertically.
                    var p1 = new XYZ(P.X, P.Y, floorZ);
                    var dir = aX.Multiply(hi).Add(aY.Multiply(hj));
                    if (dir.GetLength() < 1e-9) dir = aX;
                    dir = dir.Normalize();

                    var p2 = p1 + dir.Multiply(starterLen * MM2FT);
                    var p3 = p1 + XYZ.BasisZ.Multiply(memberHeight * MM2FT);

                    // Normal = plane of the two legs.
                    var pn = (p2 - p1).CrossProduct(p3 - p1);
                    // If the two legs are parallel there is no plane, so the normal falls back to
                    // Z.
                    pn = pn.GetLength() < 1e-6 ? XYZ.BasisZ : pn.Normalize();

                    // The curve order runs from the free end of leg B through the bend to the top
                    // of leg A.
                    var curves = new List<Curve> { Line.CreateBound(p2, p1), Line.CreateBound(p1, p3) };
                    // If no shape "37" exists, shape stays null and is passed on as such.
                    shapes.TryGetValue("37", out var shape);
                    var sb = MakeBar(host, bType, shape, curves, pn);
                    if (sb != null)
                    {
                        // Rename a generic "Rebar Shape..." to "37", or to
                        // "37-N" when that name is already taken.
                        try
                        {
                            var sh = _doc.GetElement(sb.GetShapeId()) as RebarShape;
                            if (sh != null && sh.Name.StartsWith("Rebar Shape"))
                            {
                                bool ok = false;
                                try { sh.Name = "37"; ok = true; } catch { }
                                // Names "37-2" to "37-199" are tried in turn. If all of them fail,
                                // the generic name stays.
                                for (int j = 2; !ok && j < 200; j++)
                                {
                                    try { sh.Name = "37-" + j; ok = true; } catch { }
                                }
                            }
                        }
                        catch { /* cosmetic only */ }

                        Tag(sb, bar);
                        ids.Add(sb.Id);
                    }
                }
                // Revise the count to the number of bars placed.
                if (ids.Count != bar.Count)
                {
                    Logger.Info("SC-37 starters: revising " + bar.BarMark +
                        " count " + $"{bar.Count} → {ids.Count} (engine " +
                        "estimate vs placed).");
                    // The count follows the bars actually created, so it becomes 0 when MakeBar
                    // returns null every time.
                    bar.Count = ids.Count;
                }
                Logger.Info(
                    $"SC-37 starters placed: {ids.Count}/{starterBars.Count} for {bar.BarMark} " +
                    $"(vert={memberHeight:F0} horiz={starterLen:F0}, bend z={floorZ * 304.8:F0}mm, " +
                    $"circular={circular}).");
            }
            catch (Exception ex)
            {
                // An exception ends placement early. Bars already made are still returned, and
                // bar.Count is left at whatever it held at that point.
                Logger.Warn("PlaceSlabStarters(" + bar.BarMark + "): " +
                            ex.GetType().Name + ": " + ex.Message);
            }
            return ids;
        }
    }
}
