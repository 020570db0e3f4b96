using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RenvaRix.Core.Models;
using RenvaRix.Revit.Creation;

namespace RenvaRix.Tests;

/// <summary>Small models on the Revit stand-in, as a test's own setup (lengths in feet, as Revit's).</summary>
internal static class StandInModel
{
    /// <summary>
    /// Millimetres to Revit's internal feet, since 1 ft = 304.8 mm. For example, 400 mm * Ft ≈
    /// 1.312 ft.
    /// </summary>
    public const double Ft = 1 / 304.8;

    /// <summary>
    /// Builds a fresh project with levels at 0 and at the column height. The column stands at the
    /// origin on the lower level, and its data carries the document as the active UI document.
    /// </summary>
    public static (ExternalCommandData Data, Document Doc, FamilyInstance Column) ColumnOnLevel(double widthMm = 400, double heightMm = 3000)
    {
        var app = new Application();
        var doc = app.NewProjectDocument(UnitSystem.Metric);
        var level = new Level(doc, "Level 1", 0.0);
        new Level(doc, "Level 2", heightMm * Ft);
        var sym = new FamilySymbol(doc, new Family(doc, "Concrete-Rectangular-Column", BuiltInCategory.OST_StructuralColumns), $"{widthMm} x {widthMm}mm");
        var col = new FamilyInstance(doc, sym, StructuralType.Column) { LevelId = level.Id, Location = new LocationPoint(XYZ.Zero) };
        // Half the width, so the square box is centred on the location point. For example, 400 mm
        // gives ±200 mm, about ±0.656 ft.
        double h = widthMm / 2 * Ft;
        col.SetBoundingBox(new BoundingBoxXYZ { Min = new XYZ(-h, -h, 0), Max = new XYZ(h, h, heightMm * Ft) });
        // ActiveUIDocument is set so that code reading the command data's active document finds
        // this document.
        var data = new ExternalCommandData(new UIApplication(app) { ActiveUIDocument = new UIDocument(doc) });
        return (data, doc, col);
    }

    public static RebarBarType BarType(Document doc, string name, int diaMm)
    {
        var t = RebarBarType.Create(doc);
        t.Name = name;
        t.BarNominalDiameter = diaMm * Ft;
        return t;
    }

    /// <summary>The SANS rebar shapes a project seeded by the add-in holds (so placement does not look for the seed file).</summary>
    public static void SansShapes(Document doc)
    {
        // These shapes are registered as standard bars; the next line registers the stirrup/tie
        // shapes.
        foreach (var code in new[] { "20", "37", "38", "41", "85" }) new RebarShape(doc) { Name = code, RebarStyle = RebarStyle.Standard };
        foreach (var code in new[] { "60", "72", "55", "86" }) new RebarShape(doc) { Name = code, RebarStyle = RebarStyle.StirrupTie };
    }

    /// <summary>A footing (structural foundation family instance) filling the box <paramref name="minMm"/>..<paramref name="maxMm"/>.</summary>
    public static FamilyInstance Footing(Document doc, XYZ minMm, XYZ maxMm)
    {
        // The centre is taken in plan, with Z at the bottom face, all in mm, then scaled to feet.
        var pad = new FamilyInstance(doc, new FamilySymbol(doc, new Family(doc, "Footing", BuiltInCategory.OST_StructuralFoundation), "Footing"),
            StructuralType.Footing) { Location = new LocationPoint(new XYZ((minMm.X + maxMm.X) / 2, (minMm.Y + maxMm.Y) / 2, minMm.Z) * Ft) };
        pad.SetBoundingBox(new BoundingBoxXYZ { Min = minMm * Ft, Max = maxMm * Ft });
        return pad;
    }

    /// <summary>A flat face through the given corners (mm), closed back to the first.</summary>
    public static PlanarFace Face(XYZ normal, params XYZ[] cornersMm)
    {
        var p = cornersMm.Select(c => c * Ft).ToArray();
        // Each edge runs from one corner to the next, and the modulo closes the last edge back to
        // corner 0. The first corner is the face origin.
        return new PlanarFace(normal, p[0], p.Select((q, i) => (Curve)Line.CreateBound(q, p[(i + 1) % p.Length])).ToList());
    }

    /// <summary>A column on the ground at (x, y) mm; its type carries the section dimensions (mm) by parameter name.</summary>
    public static FamilyInstance Column(Document doc, string family, double xMm, double yMm, double widthMm, double depthMm,
        double heightMm, params (string Name, double Mm)[] typeDims)
    {
        var sym = new FamilySymbol(doc, new Family(doc, family, BuiltInCategory.OST_StructuralColumns), $"{widthMm} x {depthMm}mm");
        // Type dimensions are stored in feet, as Revit's lengths are.
        foreach (var (name, mm) in typeDims) sym.AddParameter(new Parameter(name, StorageType.Double, mm * Ft));
        var col = new FamilyInstance(doc, sym, StructuralType.Column) { Location = new LocationPoint(new XYZ(xMm, yMm, 0) * Ft) };
        col.SetBoundingBox(new BoundingBoxXYZ
        {
            Min = new XYZ(xMm - widthMm / 2, yMm - depthMm / 2, 0) * Ft,
            Max = new XYZ(xMm + widthMm / 2, yMm + depthMm / 2, heightMm) * Ft
        });
        return col;
    }

    /// <summary>A beam along X (or along Y) from x0 to x1 mm, its top at topMm; its type carries b and h.</summary>
    public static FamilyInstance Beam(Document doc, double x0Mm, double x1Mm, double topMm, double widthMm, double depthMm, bool alongY = false)
    {
        // Maps (along, across, z) into plan, so the same body builds a beam along X or along Y.
        XYZ At(double along, double across, double z) => (alongY ? new XYZ(across, along, z) : new XYZ(along, across, z)) * Ft;
        var sym = new FamilySymbol(doc, new Family(doc, "Concrete-Rectangular Beam", BuiltInCategory.OST_StructuralFraming), $"{widthMm} x {depthMm}mm");
        sym.AddParameter(new Parameter("b", StorageType.Double, widthMm * Ft));
        sym.AddParameter(new Parameter("h", StorageType.Double, depthMm * Ft));
        var beam = new FamilyInstance(doc, sym, StructuralType.Beam)
        {
            Location = new LocationCurve(Line.CreateBound(At(x0Mm, 0, topMm), At(x1Mm, 0, topMm)))
        };
        // The location line lies on the beam top, and the box reaches depthMm below it.
        beam.SetBoundingBox(new BoundingBoxXYZ
        {
            Min = At(x0Mm, -widthMm / 2, topMm - depthMm),
            Max = At(x1Mm, widthMm / 2, topMm)
        });
        return beam;
    }

    /// <summary>As the rebar commands do after their dialog: the engine's bars placed by RebarCreator in one transaction.</summary>
    public static List<Rebar> Place(Document doc, Element host, RebarOutput output)
    {
        // Creation changes the document, so it runs inside a transaction. A throw from
        // CreateFromOutput skips Commit.
        using var t = new Transaction(doc, "Create Rebar");
        t.Start();
        var ids = new RebarCreator(doc).CreateFromOutput(output, host);
        t.Commit();
        // Assumes every returned id is a Rebar in the document.
        return ids.Select(id => (Rebar)doc.GetElement(id)).ToList();
    }
}
