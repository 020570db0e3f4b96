// Stand-in for Autodesk's Revit API (the host program, not rebuilt): points, transforms, curves and the
// geometry objects an element holds. Lengths are in feet, angles in radians, as in Revit.
using System.Collections;

namespace Autodesk.Revit.DB;

public class XYZ
{
    public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public static XYZ Zero => new(0, 0, 0);
    public static XYZ BasisX => new(1, 0, 0);
    public static XYZ BasisY => new(0, 1, 0);
    public static XYZ BasisZ => new(0, 0, 1);

    public XYZ Add(XYZ source) => new(X + source.X, Y + source.Y, Z + source.Z);
    internal XYZ Subtract(XYZ source) => new(X - source.X, Y - source.Y, Z - source.Z);
    public XYZ Multiply(double value) => new(X * value, Y * value, Z * value);
    internal XYZ Divide(double value) => new(X / value, Y / value, Z / value);
    public XYZ Negate() => new(-X, -Y, -Z);
    public double DotProduct(XYZ source) => X * source.X + Y * source.Y + Z * source.Z;
    public XYZ CrossProduct(XYZ source) =>
        new(Y * source.Z - Z * source.Y, Z * source.X - X * source.Z, X * source.Y - Y * source.X);
    public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
    public double DistanceTo(XYZ source) => Subtract(source).GetLength();
    public bool IsZeroLength() => GetLength() < 1e-9;

    /// <summary>Unit vector in the same direction; a zero vector stays zero.</summary>
    public XYZ Normalize()
    {
        double len = GetLength();
        return len < 1e-12 ? Zero : Divide(len);
    }

    internal bool IsAlmostEqualTo(XYZ source) => IsAlmostEqualTo(source, 1e-9);
    internal bool IsAlmostEqualTo(XYZ source, double tolerance) =>
        Math.Abs(X - source.X) <= tolerance && Math.Abs(Y - source.Y) <= tolerance && Math.Abs(Z - source.Z) <= tolerance;

    public static XYZ operator +(XYZ left, XYZ right) => left.Add(right);
    public static XYZ operator -(XYZ left, XYZ right) => left.Subtract(right);
    public static XYZ operator -(XYZ source) => source.Negate();
    public static XYZ operator *(XYZ left, double value) => left.Multiply(value);
    public static XYZ operator *(double value, XYZ right) => right.Multiply(value);
    public static XYZ operator /(XYZ left, double value) => left.Divide(value);

    public override string ToString() =>
        string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000}, {2:0.000000000})", X, Y, Z);
}

/// <summary>An affine transform: point p goes to Origin + BasisX*p.X + BasisY*p.Y + BasisZ*p.Z.</summary>
public class Transform
{
    internal XYZ Origin { get; set; } = XYZ.Zero;
    public XYZ BasisX { get; set; } = XYZ.BasisX;
    public XYZ BasisY { get; set; } = XYZ.BasisY;
    internal XYZ BasisZ { get; set; } = XYZ.BasisZ;

    public static Transform Identity => new();
    internal bool IsIdentity =>
        Origin.IsZeroLength() && BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);

    internal static Transform CreateTranslation(XYZ vector) => new() { Origin = vector };
    internal static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);

    /// <summary>Rotation by <paramref name="angle"/> (right hand) about the axis through <paramref name="origin"/>.</summary>
    public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
    {
        XYZ k = axis.Normalize();
        double cos = Math.Cos(angle), sin = Math.Sin(angle);
        XYZ Rotate(XYZ v) => v * cos + k.CrossProduct(v) * sin + k * (k.DotProduct(v) * (1 - cos));
        var t = new Transform { BasisX = Rotate(XYZ.BasisX), BasisY = Rotate(XYZ.BasisY), BasisZ = Rotate(XYZ.BasisZ) };
        t.Origin = origin - t.OfVector(origin);
        return t;
    }

    public XYZ OfVector(XYZ vector) => BasisX * vector.X + BasisY * vector.Y + BasisZ * vector.Z;
    public XYZ OfPoint(XYZ point) => Origin + OfVector(point);

    public Transform Inverse
    {
        get
        {
            XYZ a = BasisX, b = BasisY, c = BasisZ;
            double det = a.DotProduct(b.CrossProduct(c));
            if (Math.Abs(det) < 1e-12) throw new InvalidOperationException("The transform is not invertible.");
            XYZ r1 = b.CrossProduct(c) / det, r2 = c.CrossProduct(a) / det, r3 = a.CrossProduct(b) / det;
            var inv = new Transform
            {
                BasisX = new XYZ(r1.X, r2.X, r3.X),
                BasisY = new XYZ(r1.Y, r2.Y, r3.Y),
                BasisZ = new XYZ(r1.Z, r2.Z, r3.Z)
            };
            inv.Origin = -inv.OfVector(Origin);
            return inv;
        }
    }
}

public class BoundingBoxXYZ
{
    public XYZ Min { get; set; } = XYZ.Zero;
    public XYZ Max { get; set; } = XYZ.Zero;
}

public class Outline
{
    public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }

    internal XYZ MinimumPoint { get; set; }
    internal XYZ MaximumPoint { get; set; }

    internal bool Intersects(Outline outline, double tolerance) =>
        MinimumPoint.X <= outline.MaximumPoint.X + tolerance && outline.MinimumPoint.X <= MaximumPoint.X + tolerance &&
        MinimumPoint.Y <= outline.MaximumPoint.Y + tolerance && outline.MinimumPoint.Y <= MaximumPoint.Y + tolerance &&
        MinimumPoint.Z <= outline.MaximumPoint.Z + tolerance && outline.MinimumPoint.Z <= MaximumPoint.Z + tolerance;
}

public abstract class GeometryObject { }

/// <summary>A bound curve between two end points (parameter 0 at end 0).</summary>
public abstract class Curve : GeometryObject
{
    public abstract double Length { get; }
    public abstract XYZ GetEndPoint(int index);

    /// <summary>Point at <paramref name="parameter"/>: 0..1 along the curve when normalized, else the raw parameter.</summary>
    public abstract XYZ Evaluate(double parameter, bool normalized);
    public abstract Curve CreateTransformed(Transform transform);

    /// <summary>Points along the curve, end points included.</summary>
    internal virtual IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };
}

public class Line : Curve
{
    private readonly XYZ _start, _end;

    private Line(XYZ start, XYZ end) { _start = start; _end = end; }

    public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
    {
        // Only ends within 1e-9 ft of each other are refused here, whereas Revit refuses any line
        // shorter than its short-curve tolerance, so very short lines that Revit rejects are made
        // here.
        if (endpoint1.DistanceTo(endpoint2) < 1e-9)
            throw new ArgumentException("The two end points of the line are too close together.");
        return new Line(endpoint1, endpoint2);
    }

    internal XYZ Origin => _start;
    public XYZ Direction => (_end - _start).Normalize();
    public override double Length => _start.DistanceTo(_end);
    public override XYZ GetEndPoint(int index) => index == 0 ? _start : index == 1 ? _end : throw new ArgumentOutOfRangeException(nameof(index));
    public override XYZ Evaluate(double parameter, bool normalized) =>
        normalized ? _start + (_end - _start) * parameter : _start + Direction * parameter;
    public override Curve CreateTransformed(Transform transform) => new Line(transform.OfPoint(_start), transform.OfPoint(_end));
}

/// <summary>A circular arc, counter-clockwise about Normal from end 0 (angle 0) to end 1; its raw parameter is the angle.</summary>
public class Arc : Curve
{
    private readonly double _endAngle;

    private Arc(XYZ center, double radius, XYZ xDirection, XYZ yDirection, double endAngle)
    {
        Center = center; Radius = radius; XDirection = xDirection; YDirection = yDirection; _endAngle = endAngle;
    }

    /// <summary>The arc from <paramref name="end0"/> through <paramref name="pointOnArc"/> to <paramref name="end1"/>.</summary>
    public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
    {
        XYZ a = end0 - pointOnArc, b = end1 - pointOnArc, axb = a.CrossProduct(b);
        double den = 2 * axb.DotProduct(axb);
        if (den < 1e-18) throw new ArgumentException("The three points lie on a line.");
        XYZ center = pointOnArc + (b * a.DotProduct(a) - a * b.DotProduct(b)).CrossProduct(axb) / den;
        XYZ normal = (pointOnArc - end0).CrossProduct(end1 - pointOnArc).Normalize();
        double radius = center.DistanceTo(end0);
        XYZ x = (end0 - center).Normalize(), y = normal.CrossProduct(x);
        XYZ e = end1 - center;
        double end = Math.Atan2(e.DotProduct(y), e.DotProduct(x));
        if (end <= 1e-12) end += 2 * Math.PI;
        return new Arc(center, radius, x, y, end);
    }

    public XYZ Center { get; }
    public double Radius { get; }
    private XYZ XDirection { get; }
    private XYZ YDirection { get; }
    public XYZ Normal => XDirection.CrossProduct(YDirection);
    public override double Length => Radius * _endAngle;

    private XYZ At(double angle) => Center + XDirection * (Radius * Math.Cos(angle)) + YDirection * (Radius * Math.Sin(angle));
    public override XYZ GetEndPoint(int index) => index == 0 ? At(0) : index == 1 ? At(_endAngle) : throw new ArgumentOutOfRangeException(nameof(index));
    public override XYZ Evaluate(double parameter, bool normalized) => At(normalized ? parameter * _endAngle : parameter);
    /// <summary>
    /// Radius, and so Length, stay as given even when the transform scales, while the points from
    /// At follow the transformed directions; Revit transforms the whole arc.
    /// </summary>
    public override Curve CreateTransformed(Transform transform) =>
        new Arc(transform.OfPoint(Center), Radius, transform.OfVector(XDirection), transform.OfVector(YDirection), _endAngle);

    internal override IList<XYZ> Tessellate()
    {
        int n = Math.Max(2, (int)Math.Ceiling(_endAngle / (Math.PI / 36)));
        return Enumerable.Range(0, n + 1).Select(i => At(_endAngle * i / n)).ToList();
    }
}

public class Edge : GeometryObject
{
    private readonly Curve _curve;
    internal Edge(Curve curve) { _curve = curve; }
    public Curve AsCurve() => _curve;
}

public class EdgeArray : IEnumerable<Edge>
{
    private readonly List<Edge> _items;
    internal EdgeArray(IEnumerable<Edge> edges) { _items = edges.ToList(); }
    public int Size => _items.Count;
    public IEnumerator<Edge> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class EdgeArrayArray : IEnumerable<EdgeArray>
{
    private readonly List<EdgeArray> _items;
    internal EdgeArrayArray(IEnumerable<EdgeArray> loops) { _items = loops.ToList(); }
    public int Size => _items.Count;
    public EdgeArray get_Item(int index) => _items[index];
    [System.Runtime.CompilerServices.IndexerName("Items")] // keeps get_Item free for the method
    internal EdgeArray this[int index] => _items[index];
    public IEnumerator<EdgeArray> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public abstract class Face : GeometryObject
{
    protected Face(IEnumerable<IList<Curve>> loops)
    {
        EdgeLoops = new EdgeArrayArray(loops.Select(l => new EdgeArray(l.Select(c => new Edge(c)))));
    }

    public abstract double Area { get; }
    /// <summary>The boundary loops, outer loop first.</summary>
    public EdgeArrayArray EdgeLoops { get; }
}

/// <summary>A flat face; its area is worked out from its loops (outer loop less the inner ones).</summary>
public class PlanarFace : Face
{
    /// <summary>
    /// Revit gives PlanarFace no public constructor, whereas here one is built from a normal, which
    /// is normalized, an origin and its curve loops.
    /// </summary>
    public PlanarFace(XYZ faceNormal, XYZ origin, params IList<Curve>[] loops) : base(loops)
    {
        FaceNormal = faceNormal.Normalize();
        Origin = origin;
    }

    public XYZ FaceNormal { get; }
    public XYZ Origin { get; }

    public override double Area
    {
        get
        {
            double total = 0;
            for (int i = 0; i < EdgeLoops.Size; i++)
            {
                // Arcs enter as chords of at most 5 degrees, so the area is that of the inscribed
                // polygon, not Revit's exact area: a circle of radius r cut into 72 chords gives
                // 36·sin 5°·r² ≈ 3.1376 r² against π r² ≈ 3.1416 r², about 0.13% low.
                var pts = EdgeLoops[i].SelectMany(e => e.AsCurve().Tessellate().SkipLast(1)).ToList();
                var sum = XYZ.Zero;
                for (int k = 0; k < pts.Count; k++) sum += pts[k].CrossProduct(pts[(k + 1) % pts.Count]);
                double a = Math.Abs(sum.DotProduct(FaceNormal)) / 2;
                total += i == 0 ? a : -a;
            }
            return total;
        }
    }
}

/// <summary>A cylindrical face about Axis through Origin; holds the area it is given.</summary>
public class CylindricalFace : Face
{
    private readonly double _area;

    internal CylindricalFace(XYZ origin, XYZ axis, double area, params IList<Curve>[] loops) : base(loops)
    {
        Origin = origin; Axis = axis.Normalize(); _area = area;
    }

    public XYZ Origin { get; }
    public XYZ Axis { get; }
    public override double Area => _area;
}

public class FaceArray : IEnumerable<Face>
{
    private readonly List<Face> _items;
    internal FaceArray(IEnumerable<Face> faces) { _items = faces.ToList(); }
    public int Size => _items.Count;
    public IEnumerator<Face> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A closed body: the faces and the volume it is given; its edges are those of its faces, each once.</summary>
public class Solid : GeometryObject
{
    public Solid(IEnumerable<Face> faces, double volume)
    {
        Faces = new FaceArray(faces);
        Volume = volume;
    }

    public FaceArray Faces { get; }
    public double Volume { get; }

    public EdgeArray Edges
    {
        get
        {
            var edges = new List<Edge>();
            foreach (var edge in Faces.SelectMany(f => f.EdgeLoops.SelectMany(l => l)))
            {
                Curve c = edge.AsCurve();
                XYZ a = c.GetEndPoint(0), b = c.GetEndPoint(1), mid = c.Evaluate(0.5, true);
                bool shared = edges.Select(e => e.AsCurve()).Any(o => o.Evaluate(0.5, true).IsAlmostEqualTo(mid, 1e-6) &&
                    (o.GetEndPoint(0).IsAlmostEqualTo(a, 1e-6) && o.GetEndPoint(1).IsAlmostEqualTo(b, 1e-6) ||
                     o.GetEndPoint(0).IsAlmostEqualTo(b, 1e-6) && o.GetEndPoint(1).IsAlmostEqualTo(a, 1e-6)));
                if (!shared) edges.Add(edge);
            }
            return new EdgeArray(edges);
        }
    }
}

public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
{
    private readonly List<GeometryObject> _objects;
    public GeometryElement(IEnumerable<GeometryObject> objects) { _objects = objects.ToList(); }
    public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Family geometry placed in the model; holds its geometry already in model coordinates.</summary>
public class GeometryInstance : GeometryObject
{
    private readonly GeometryElement _geometry;
    internal GeometryInstance(GeometryElement instanceGeometry) { _geometry = instanceGeometry; }
    public GeometryElement GetInstanceGeometry() => _geometry;
}

public class Options
{
    public bool ComputeReferences { get; set; }
    public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
    public bool IncludeNonVisibleObjects { get; set; }
}
