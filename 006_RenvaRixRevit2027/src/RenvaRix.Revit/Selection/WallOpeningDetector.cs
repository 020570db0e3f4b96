using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RenvaRix.Core.Engines;

namespace RenvaRix.Revit.Selection;

/// <summary>
/// Reads a wall's openings and its base / top profile in the wall-local (u, v) frame of
/// Core's WallOpeningSplitter: u (mm) along the wall's location line from its start, v (mm)
/// the elevation. The openings are the wall's inserts (doors, windows, wall openings), each
/// taken as its bounding box projected on the wall. The base and top profiles are the lower
/// and upper edges of the wall's side face (its elevation outline): flat or sloped runs at
/// the base, flat, sloped or arc segments at the top.
/// </summary>
public static class WallOpeningDetector
{
    private const double FtToMm = 304.8;

    /// <summary>An edge of the elevation outline, drawn as (u, v) points in increasing u.</summary>
    private class ElevationEdge
    {
        public Curve Curve;
        public List<(double U, double V)> Pts;
        public double U0 => Pts[0].U;
        public double U1 => Pts[Pts.Count - 1].U;
        public double V0 => Pts[0].V;
        public double V1 => Pts[Pts.Count - 1].V;
    }

    public static List<WallOpeningInput> Detect(Document doc, Wall wall, List<string> report,
        List<WallBaseStep> baseProfile, List<WallTopSegment> topProfile)
    {
        var openings = new List<WallOpeningInput>();
        if (!TryFrame(wall, out XYZ p0, out XYZ dir))
        {
            report.Add($"Wall {wall.Id}: no location line or bounding box — openings and profile not read.");
            return openings;
        }
        if (!(wall.Location is LocationCurve { Curve: Line }))
            report.Add($"Wall {wall.Id}: no straight location line — u measured along the bounding box's longer side.");
        // u is the plan offset from p0 projected on dir, with Z ignored. For example, a point 2 ft
        // along dir gives u = 609.6 mm.
        double U(XYZ p) => ((p.X - p0.X) * dir.X + (p.Y - p0.Y) * dir.Y) * FtToMm;

        // Rectangular wall openings are included. Shadows, embedded walls and shared embedded
        // inserts are not.
        foreach (ElementId id in wall.FindInserts(true, false, false, false))
        {
            var insert = doc.GetElement(id);
            var bb = insert?.get_BoundingBox(null);
            if (bb == null)
            {
                report.Add($"Insert {id}: no bounding box — not read as an opening.");
                continue;
            }
            // The box is axis-aligned, but the wall may be skewed, so all four plan corners are
            // projected and their min and max give the opening's u extent.
            var us = new[]
            {
                U(bb.Min), U(bb.Max), U(new XYZ(bb.Min.X, bb.Max.Y, 0)), U(new XYZ(bb.Max.X, bb.Min.Y, 0)),
            };
            openings.Add(new WallOpeningInput
            {
                U0Mm = us.Min(),
                U1Mm = us.Max(),
                V0Mm = bb.Min.Z * FtToMm,
                V1Mm = bb.Max.Z * FtToMm,
                Source = $"{insert.Category?.Name ?? "Insert"} {insert.Id}",
            });
        }

        var opts = new Options
        {
            ComputeReferences = false,
            IncludeNonVisibleObjects = false,
            DetailLevel = ViewDetailLevel.Fine,
        };
        PlanarFace side = null;
        FindSideFace(wall.get_Geometry(opts), dir, ref side);
        if (side == null)
        {
            report.Add($"Wall {wall.Id}: no side face in its geometry — base / top profile not read.");
            return openings;
        }

        // Outer loop: the one reaching furthest along the wall.
        var loops = side.EdgeLoops.Select(loop => loop.Select(e => ToElevationEdge(e.AsCurve(), U)).ToList()).ToList();
        // Inner loops (holes cut through the face) span less u than the outline, so the widest
        // loop is taken as the outer one.
        var outer = loops.OrderByDescending(l => l.Max(e => e.U1) - l.Min(e => e.U0)).First();
        // Edges spanning 1 mm of u or less are vertical ends or jambs and take no part in either
        // profile.
        var runs = outer.Where(e => e.U1 - e.U0 > 1.0).ToList();

        foreach (var e in runs)
        {
            var mid = e.Curve.Evaluate(0.5, true);
            double um = U(mid), vm = mid.Z * FtToMm;
            // Heads and sills of openings notched into the outline belong to the openings.
            if (openings.Any(o => e.U0 >= o.U0Mm - 10 && e.U1 <= o.U1Mm + 10 && vm >= o.V0Mm - 10 && vm <= o.V1Mm + 10))
                continue;
            // Gives the v of every other run at this run's mid u. A run is the base if all of them
            // lie over 1 mm above it, and the top if all lie below. With nothing across, both
            // flags are true and the run is dropped.
            var across = runs.Where(o => o != e).Select(o => VAt(o, um)).Where(v => v.HasValue).Select(v => v.Value).ToList();
            bool lowest = across.All(v => v > vm + 1.0);
            bool highest = across.All(v => v < vm - 1.0);
            if (lowest && !highest)
            {
                bool flat = Math.Abs(e.V1 - e.V0) <= 1.0;
                var last = baseProfile.LastOrDefault();
                // Merges a flat run into the previous flat step when the base heights and the
                // joint match within 2 mm. It only catches runs that are adjacent in loop order.
                if (flat && last != null && !last.IsSloped && Math.Abs(last.BaseVMm - e.V0) < 2.0 && Math.Abs(last.UEndMm - e.U0) < 2.0)
                {
                    last.UEndMm = e.U1;
                    continue;
                }
                baseProfile.Add(new WallBaseStep
                {
                    UStartMm = e.U0, UEndMm = e.U1,
                    V0Mm = e.V0, V1Mm = flat ? e.V0 : e.V1,
                    BaseVMm = flat ? e.V0 : Math.Min(e.V0, e.V1),
                });
            }
            else if (highest && !lowest)
            {
                var seg = new WallTopSegment { U0Mm = e.U0, V0Mm = e.V0, U1Mm = e.U1, V1Mm = e.V1 };
                if (e.Curve is Arc arc)
                {
                    seg.Kind = WallTopKind.Arc;
                    seg.CentreUMm = U(arc.Center);
                    seg.CentreVMm = arc.Center.Z * FtToMm;
                    seg.RadiusMm = arc.Radius * FtToMm;
                }
                else
                {
                    seg.Kind = Math.Abs(e.V1 - e.V0) > 1.0 ? WallTopKind.Sloped : WallTopKind.Flat;
                }
                topProfile.Add(seg);
            }
        }
        // Loop order is not u order, so both profiles are sorted by their start u before they are
        // reported or used.
        baseProfile.Sort((a, b) => a.UStartMm.CompareTo(b.UStartMm));
        topProfile.Sort((a, b) => a.U0Mm.CompareTo(b.U0Mm));

        report.Add($"Base profile: {baseProfile.Count} run(s)" +
                   (baseProfile.Count > 0 ? " — " + string.Join("; ", baseProfile) : "") + ".");
        report.Add($"Top profile: {topProfile.Count} segment(s)" +
                   (topProfile.Count > 0 ? " — " + string.Join("; ", topProfile) : "") + ".");
        return openings;
    }

    /// <summary>Writes the openings found and the detection notes to the add-in log.</summary>
    public static void WriteReport(Document doc, Wall wall, List<WallOpeningInput> openings, List<string> warnings)
    {
        Logger.Info($"Wall openings — wall {wall?.Id} in '{doc?.Title}': {openings?.Count ?? 0} opening(s) " +
                    "(u along the wall from its start, v elevation, mm).");
        foreach (var o in openings ?? new List<WallOpeningInput>())
            Logger.Info($"  • {o}");
        foreach (var w in warnings ?? new List<string>())
            Logger.Info($"  {w}");
    }

    /// <summary>
    /// The wall frame as the wall placement resolves it: the start and plan direction of
    /// the location line, else the bounding box's minimum corner and its longer side.
    /// </summary>
    private static bool TryFrame(Wall wall, out XYZ p0, out XYZ dir)
    {
        if (wall.Location is LocationCurve lc && lc.Curve is Line ln)
        {
            p0 = ln.GetEndPoint(0);
            XYZ d = ln.GetEndPoint(1) - p0;
            // The direction is flattened to plan. A zero plan length falls through to the bounding
            // box.
            dir = new XYZ(d.X, d.Y, 0);
            if (!dir.IsZeroLength())
            {
                dir = dir.Normalize();
                return true;
            }
        }
        var bb = wall.get_BoundingBox(null);
        p0 = bb?.Min;
        // The fallback runs along the box's longer plan side. A tie picks X.
        dir = bb == null ? null : bb.Max.X - bb.Min.X >= bb.Max.Y - bb.Min.Y ? XYZ.BasisX : XYZ.BasisY;
        return bb != null;
    }

    /// <summary>The largest vertical planar face whose normal is square to the wall.</summary>
    private static void FindSideFace(GeometryElement geom, XYZ dir, ref PlanarFace best)
    {
        if (geom == null) return;
        foreach (GeometryObject obj in geom)
        {
            if (obj is GeometryInstance inst)
                FindSideFace(inst.GetInstanceGeometry(), dir, ref best);
            else if (obj is Solid solid)
            {
                foreach (Face face in solid.Faces)
                {
                    // Takes faces that are vertical and square to the wall within 0.01. Both wall
                    // faces qualify, and the larger one wins, with ties keeping the first found.
                    if (face is PlanarFace pf && Math.Abs(pf.FaceNormal.Z) < 0.01 && Math.Abs(pf.FaceNormal.DotProduct(dir)) < 0.01
                        && (best == null || pf.Area > best.Area))
                        best = pf;
                }
            }
        }
    }

    private static ElevationEdge ToElevationEdge(Curve c, Func<XYZ, double> u)
    {
        // A line needs only its two ends. Other curves are sampled at 25 points (24 chords).
        int n = c is Line ? 1 : 24;
        var pts = Enumerable.Range(0, n + 1)
            .Select(i => c.Evaluate((double)i / n, true))
            .Select(p => (U: u(p), V: p.Z * FtToMm))
            .ToList();
        // Points are reversed to run in increasing u, which U0/U1 and VAt depend on.
        if (pts[0].U > pts[n].U) pts.Reverse();
        return new ElevationEdge { Curve = c, Pts = pts };
    }

    /// <summary>v of the edge at u, or null when the edge does not reach u.</summary>
    private static double? VAt(ElevationEdge e, double u)
    {
        for (int i = 0; i + 1 < e.Pts.Count; i++)
        {
            var (ua, va) = e.Pts[i];
            var (ub, vb) = e.Pts[i + 1];
            if (u < Math.Min(ua, ub) || u > Math.Max(ua, ub)) continue;
            // A segment with no u span returns its lower v. The first segment that contains u
            // wins.
            return Math.Abs(ub - ua) < 1e-9 ? Math.Min(va, vb) : va + (vb - va) * (u - ua) / (ub - ua);
        }
        return null;
    }
}
