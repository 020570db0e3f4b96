using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace RenvaRix.Tests;

/// <summary>Small models on the Revit stand-in, as a test's own setup (lengths in feet, as Revit's).</summary>
internal static class StandInModel
{
    public const double Ft = 1 / 304.8;

    public static (ExternalCommandData Data, Document Doc, FamilyInstance Column) ColumnOnLevel(double widthMm = 400, double heightMm = 3000)
    {
        var app = new Application();
        var doc = app.NewProjectDocument(UnitSystem.Metric);
        var level = new Level(doc, "Level 1", 0.0);
        new Level(doc, "Level 2", heightMm * Ft);
        var sym = new FamilySymbol(doc, new Family(doc, "Concrete-Rectangular-Column", BuiltInCategory.OST_StructuralColumns), $"{widthMm} x {widthMm}mm");
        var col = new FamilyInstance(doc, sym, StructuralType.Column) { LevelId = level.Id, Location = new LocationPoint(XYZ.Zero) };
        double h = widthMm / 2 * Ft;
        col.SetBoundingBox(new BoundingBoxXYZ { Min = new XYZ(-h, -h, 0), Max = new XYZ(h, h, heightMm * Ft) });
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
}
