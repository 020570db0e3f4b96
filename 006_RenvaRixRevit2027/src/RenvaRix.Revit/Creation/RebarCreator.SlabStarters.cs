/*
 * Places L-shaped starter bars for one host: each registered main bar of the host with no
 * continuing bar below within 100 mm gets a vertical leg rising from a bend point below the host's
 * bottom, plus a horizontal leg pointing outward. Registered bar positions come from
 * _columnMainPlan, neighbours come from ReadMainBarPlanBelow, and the outward direction is worked
 * out in the host's own plan axes. Each bar is built by MakeBar, its shape may be renamed, and it
 * is tagged. The definition's Count is then overwritten with the number actually placed.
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
        /// Returns the ids of the created bars. bar.A is the vertical leg length, bar.B the
        /// horizontal leg and bar.C the drop below the host's bottom, all in millimetres. A missing
        /// drop, leg or registered bar returns an empty list.
        /// </summary>
        private IReadOnlyList<ElementId> PlaceSlabStarters(
            RebarDefinition bar, RebarBarType bType, Element host,
            Ctx ctx, Dictionary<string, RebarShape> shapes, double cv)
        {
            var placed = new List<ElementId>();
            try
            {
                double vert = bar.A, horiz = bar.B;
                if (vert < 1 || horiz < 1) return placed;

                // Plan axes start as world X and Y and are replaced by the family transform's axes
                // flattened to plan, so a rotated host points its legs along its own sides; a
                // near-vertical basis keeps the world axis.
                XYZ ex = XYZ.BasisX, ey = XYZ.BasisY;
                var fi = host as FamilyInstance;
                if (fi != null) {
                    var t = fi.GetTransform();
                    if (t != null) {
                        var bx = new XYZ(t.BasisX.X, t.BasisX.Y, 0);
                        var by = new XYZ(t.BasisY.X, t.BasisY.Y, 0);
                        if (bx.GetLength()>1e-6) ex=bx.Normalize();
                        if (by.GetLength()>1e-6) ey=by.Normalize();
                    }
                }
                double cx = (ctx.Min.X+ctx.Max.X)/2.0, cy = (ctx.Min.Y+ctx.Max.Y)/2.0;
                double drop = bar.C;
                if (drop <= 0) {
                    Logger.Warn($"SC-37 starters ({bar.BarMark}): slab drop not supplied — " +
                                  "skipped rather than guessing an elevation.");
                    return placed;
                }
                // The bend sits drop millimetres below the bottom of the host box.
                double zb = ctx.Min.Z - drop * MM2FT;

                // A host whose plan box is square (within 5 mm) is treated as circular.
                bool circular = ctx.Dx > 0 && Math.Abs(ctx.Dx - ctx.Dy) < 5.0 / 304.8;
                // ctx extents are in feet, so the half-widths are converted to millimetres for the
                // edge-ratio test below.
                double halfX = ctx.Dx * 304.8 * 0.5, halfY = ctx.Dy * 304.8 * 0.5;

                List<XYZ> myBars = new List<XYZ>();
                if (_columnMainPlan.TryGetValue(host.Id, out var pl) && pl.Count > 0)
                    myBars.AddRange(pl);
                bool register = myBars.Count > 0;
                if (!register) {
                    Logger.Warn($"SC-37 starters: host={host.Id} has no registered main " +
                                  "bars — no starters placed.");
                    // Count is zeroed so the definition does not report bars that were never
                    // placed.
                    bar.Count = 0;
                    return placed;
                }

                var barsBelow = new List<XYZ>();
                // barsBelow is filled by the call, and the returned list is what decides which
                // bars continue.
                var others = ReadMainBarPlanBelow(host, ctx, barsBelow);

                // A main bar needs a starter when no continuing bar lies within the band.
                var needStarter = new List<XYZ>();
                // 100 mm expressed in feet, matching the units of the plan points.
                double bandFt = 100.0 / 304.8;
                foreach (var corner in myBars) {
                    double nd = double.MaxValue;
                    foreach (var o in others) {
                        double dx = corner.X - o.X, dy = corner.Y - o.Y;
                        double d = Math.Sqrt(dx*dx + dy*dy);
                        if (d < nd) nd = d;
                    }
                    if (others.Count == 0 || nd > bandFt)
                        needStarter.Add(corner);
                }

                // This second pass measures against every bar below rather than only the
                // continuing ones, and it is used only in the log.
                int noNeighbour = 0;
                foreach (var b in myBars) {
                    double nd = double.MaxValue;
                    foreach (var o in barsBelow) {
                        double dx = b.X - o.X, dy = b.Y - o.Y;
                        double d = Math.Sqrt(dx*dx + dy*dy);
                        if (d < nd) nd = d;
                    }
                    if (barsBelow.Count == 0 || nd > bandFt)
                        noNeighbour++;
                }
                Logger.Info($"SC-37 starters: host={host.Id} myBars={myBars.Count} " +
                              $"(register={register}) barsBelow={barsBelow.Count} " +
                              $"ofWhichContinue={others.Count} " +
                              $"jointZ={ctx.Min.Z*304.8:F0}mm " +
                              $"needStarter={needStarter.Count} " +
                              $"(ignoringTermination={noNeighbour}, engine had said {bar.Count}).");

                int n = needStarter.Count, ok = 0;
                for (int i = 0; i < n; i++) {
                    var corner = needStarter[i];
                    // vector from joint centre to corner, in slab plane (mm)
                    var v = new XYZ(corner.X - cx, corner.Y - cy, 0);
                    // The offset is projected onto the host axes and scaled to millimetres, so the
                    // direction choice works in the host's frame.
                    double vpx = v.DotProduct(ex) * 304.8, vpy = v.DotProduct(ey) * 304.8;

                    double pvx, pvy;
                    if (circular) {
                        // radial from the joint centre
                        double vlen = Math.Sqrt(vpx * vpx + vpy * vpy);
                        // A bar exactly at the centre has no radial direction and defaults to +X
                        // of the host.
                        if (vlen < 1e-6) {
                            pvx = 1;
                            pvy = 0;
                        } else {
                            pvx = vpx / vlen;
                            pvy = vpy / vlen;
                        }
                    } else {
                        // toward the edge the corner lies relatively closest to
                        double rx = halfX > 1 ? Math.Abs(vpx) / halfX : 0;
                        double ry = halfY > 1 ? Math.Abs(vpy) / halfY : 0;
                        // The axis whose edge is relatively nearer wins. For example, halfX=300,
                        // halfY=200, vpx=150, vpy=-180 gives rx=0.5 and ry=0.9, so the leg points
                        // along -ey. On a tie, X wins when the host is at least as deep in Y.
                        if (rx > ry + 1e-6 || (Math.Abs(rx - ry) <= 1e-6 && halfY >= halfX)) {
                            pvx = Math.Sign(vpx) == 0 ? 1 : Math.Sign(vpx);
                            pvy = 0;
                        } else {
                            pvx = 0;
                            pvy = Math.Sign(vpy) == 0 ? 1 : Math.Sign(vpy);
                        }
                    }

                    var p1 = new XYZ(corner.X, corner.Y, zb);
                    var p2 = ex.Multiply(pvx).Add(ey.Multiply(pvy)); // unit step toward the edge
                    // A zero step can only arise from degenerate axes, so it falls back to ex
                    // before normalising.
                    if (p2.GetLength() < 1e-9) p2 = ex;
                    p2 = p2.Normalize();

                    var f2 = p1 + p2.Multiply(horiz * MM2FT);
                    var f1 = p1 + XYZ.BasisZ.Multiply(vert * MM2FT);

                    // The normal of the plane holding both legs is passed to MakeBar. If the legs
                    // are collinear, it falls back to Z.
                    var normal = (f2 - p1).CrossProduct(f1 - p1);
                    normal = (normal.GetLength() < 1e-6) ? XYZ.BasisZ : normal.Normalize();

                    // Curves run from the horizontal leg's tip through the bend and up the
                    // vertical leg, forming one continuous polyline.
                    var curves = new List<Curve> {
                        Line.CreateBound(f2, p1),
                        Line.CreateBound(p1, f1)
                    };

                    // A missing "37" entry leaves hook null, and that null is passed on to
                    // MakeBar.
                    shapes.TryGetValue("37", out var hook);
                    var starter = MakeBar(host, bType, hook, curves, normal);
                    if (starter != null) {
                        // Give a generically named shape the name "37",
                        // or "37-2", "37-3", ... if that is taken.
                        try {
                            var st = _doc.GetElement(starter.GetShapeId()) as RebarShape;
                            // Only shapes still carrying a default "Rebar Shape" name are renamed.
                            // The loop tries "37", then "37-2" up to "37-199", and stops at the
                            // first name Revit accepts. Any failure is swallowed, so renaming
                            // never blocks placement.
                            if (st != null && st.Name.StartsWith("Rebar Shape")) {
                                bool done = false;
                                try {
                                    st.Name = "37";
                                    done = true;
                                }
                                catch {
                                    for (int k = 2; k < 200 && !done; k++) {
                                        try {
                                            st.Name = $"37-{k}";
                                            done = true;
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                        catch { }
                        Tag(starter, bar);
                        placed.Add(starter.Id);
                        ok++;
                    }
                }

                // The placed count replaces the engine estimate, so later steps see real
                // quantities.
                if (ok != bar.Count) {
                    Logger.Info($"SC-37 starters: revising {bar.BarMark} count " +
                                  $"{bar.Count} → {ok} (engine estimate vs placed).");
                    bar.Count = ok;
                }
                Logger.Info($"SC-37 starters placed: {ok}/{n} for {bar.BarMark} " +
                              $"(vert={vert:F0} horiz={horiz:F0}, bend z={zb*304.8:F0}mm, " +
                              $"circular={circular}).");
            }
            catch (Exception ex) {
                // Any exception is logged without being rethrown, and bars created before it stay
                // in the returned list.
                Logger.Warn($"PlaceSlabStarters({bar.BarMark}): " +
                              $"{ex.GetType().Name}: {ex.Message}");
            }
            return placed;
        }
    }
}
