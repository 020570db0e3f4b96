// Plays Revit's part for RenvaRix: reads the .addin manifest, starts the add-in (OnStartup), prints the ribbon,
// opens a small model made in code, raises DocumentOpened and clicks the button named on the command line,
// asking the button's availability class first, as Revit does.
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

// The first argument names the button to click, matched against its internal name or its label.
// With no argument the run only lists the ribbon and stops after it.
var button = args.Length > 0 ? args[0] : null;
Directory.SetCurrentDirectory(AppContext.BaseDirectory);   // Revit's working folder: the add-in writes C:\Temp-style paths relative to it here
// Reads the first AddIn element under the manifest's root. A missing AddIn, Assembly or
// FullClassName element gives a NullReferenceException, because these lines sit outside any try.
var manifest = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "RenvaRix.addin")).Root!.Element("AddIn")!;
var addin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, manifest.Element("Assembly")!.Value));
// Passing true to GetType makes an unknown class name throw instead of giving null. The cast then
// fails if the class does not implement IExternalApplication.
var app = (IExternalApplication)Activator.CreateInstance(addin.GetType(manifest.Element("FullClassName")!.Value, true)!)!;

var uiCtrl = new UIControlledApplication();
Result started;
// An exception from OnStartup is reported and counted as Failed, so the run ends with the message
// below instead of crashing.
try { started = app.OnStartup(uiCtrl); }
catch (Exception ex) { Console.WriteLine($"OnStartup threw: {ex.GetType().Name}: {ex.Message}"); started = Result.Failed; }
Console.WriteLine($"OnStartup: {started}");
if (started != Result.Succeeded)
{
    Console.WriteLine("The add-in did not start (here it stops where WPF is first needed: the legal acceptance window). " +
                      "Revit shows no RenvaRix ribbon and runs none of its commands.");
    return;
}

var revit = new Application();
var doc = revit.NewProjectDocument(UnitSystem.Metric);
var uiDoc = new UIDocument(doc);
// Commands reach the active document through ExternalCommandData, and Available hands this same
// uiApp to each availability class.
var uiApp = new UIApplication(revit) { ActiveUIDocument = uiDoc };
BuildModel(doc);
// This is raised only after OnStartup and BuildModel, so any handler the add-in attached at
// startup sees the finished model.
uiCtrl.ControlledApplication.RaiseDocumentOpened(doc);

PushButton? target = null;
foreach (var tab in uiCtrl.RibbonTabs)
{
    Console.WriteLine($"Tab: {tab}");
    foreach (var panel in uiCtrl.GetRibbonPanels(tab))
    {
        Console.WriteLine($"  Panel: {panel.Name}");
        foreach (var item in panel.GetItems().OfType<PushButton>())
        {
            bool available = Available(item);
            Console.WriteLine($"    {item.ItemText.Replace("\n", " ")} ({item.ClassName}){(available ? "" : " [greyed]")}");
            // Labels are compared with their line breaks turned into spaces, as printed above. If
            // several buttons match, the last one listed wins.
            if (button != null && (item.Name == button || item.ItemText.Replace("\n", " ") == button)) target = item;
        }
    }
}
if (button == null) return;
if (target == null) { Console.WriteLine($"No button named '{button}'."); return; }
// Availability is asked again just before the click, against the same uiApp and model the listing
// used.
if (!Available(target)) { Console.WriteLine($"'{button}' is greyed out."); return; }

// A new command instance is made for the click.
var command = (IExternalCommand)Activator.CreateInstance(addin.GetType(target.ClassName, true)!)!;
string message = "";
Result result;
// The command gets an empty element set, and any text it writes to message is printed after its
// result.
try { result = command.Execute(new ExternalCommandData(uiApp), ref message, new ElementSet()); }
catch (Exception ex) { Console.WriteLine($"{target.ClassName} threw: {ex.GetType().Name}: {ex.Message}"); return; }
Console.WriteLine($"{target.ClassName}: {result}{(string.IsNullOrEmpty(message) ? "" : " — " + message)}");
// The rebar count is taken whatever result the command returned, but not when it threw, since that
// path returns above.
var rebar = new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Cast<Rebar>().ToList();
Console.WriteLine($"Rebar in the model: {rebar.Count}");
// Bars are grouped by the name of their host element, with "?" when GetElement finds nothing for
// the host id.
foreach (var g in rebar.GroupBy(r => doc.GetElement(r.GetHostId())?.Name ?? "?"))
    Console.WriteLine($"  {g.Key}: {g.Count()} rebar, {g.Sum(r => r.Quantity)} bars");

bool Available(PushButton b)
{
    // A button with no availability class counts as enabled. Otherwise a fresh instance of that
    // class decides, given an empty category set.
    if (string.IsNullOrEmpty(b.AvailabilityClassName)) return true;
    var avail = (IExternalCommandAvailability)Activator.CreateInstance(addin.GetType(b.AvailabilityClassName, true)!)!;
    return avail.IsCommandAvailable(uiApp, new CategorySet());
}

// A column on a pad footing, a wall on a strip, a beam and a floor, between two levels (feet).
static void BuildModel(Document doc)
{
    var l1 = new Level(doc, "Level 1", 0.0);
    new Level(doc, "Level 2", 10.0);
    FamilyInstance Instance(string family, BuiltInCategory cat, string type, StructuralType st, XYZ min, XYZ max)
    {
        var sym = new FamilySymbol(doc, new Family(doc, family, cat), type);
        // The location point is the centre of the box, for example (0, 0, 5) for the column below;
        // the beam's point is replaced with a curve later.
        var fi = new FamilyInstance(doc, sym, st) { LevelId = l1.Id, Location = new LocationPoint((min + max) / 2) };
        fi.SetBoundingBox(new BoundingBoxXYZ { Min = min, Max = max });
        return fi;
    }
    // Sizes are in feet and follow the type names: 0.656 × 2 = 1.312 ft is about 400 mm square,
    // and the column runs from Level 1 up to Level 2 at 10 ft.
    Instance("Concrete-Rectangular-Column", BuiltInCategory.OST_StructuralColumns, "400 x 400mm", StructuralType.Column,
             new XYZ(-0.656, -0.656, 0), new XYZ(0.656, 0.656, 10));
    // The footing's top is at 0, under the column's base, and it reaches 1.640 ft (about 500 mm)
    // down; 5.906 ft square is about 1800 mm.
    Instance("Footing-Rectangular", BuiltInCategory.OST_StructuralFoundation, "1800 x 1800 x 500mm", StructuralType.Footing,
             new XYZ(-2.953, -2.953, -1.640), new XYZ(2.953, 2.953, 0));
    // The beam is 0.984 ft (about 300 mm) wide, and 10 − 8.031 = 1.969 ft (about 600 mm) deep,
    // with its top at Level 2.
    var beam = Instance("Concrete-Rectangular Beam", BuiltInCategory.OST_StructuralFraming, "300 x 600mm", StructuralType.Beam,
             new XYZ(0, -0.492, 8.031), new XYZ(19.685, 0.492, 10));
    // The beam's location becomes a line along its top at 10 ft, the height of Level 2.
    beam.Location = new LocationCurve(Line.CreateBound(new XYZ(0, 0, 10), new XYZ(19.685, 0, 10)));
    var wall = new Wall(doc, new WallType(doc, "Generic - 200mm", 0.656)) { LevelId = l1.Id,
        Location = new LocationCurve(Line.CreateBound(new XYZ(10, 10, 0), new XYZ(26.4, 10, 0))) };
    // The box spreads the wall type's 0.656 ft width around its line at y = 10, giving 9.672 to
    // 10.328.
    wall.SetBoundingBox(new BoundingBoxXYZ { Min = new XYZ(10, 9.672, 0), Max = new XYZ(26.4, 10.328, 10) });
    var floor = new Floor(doc, new FloorType(doc, "Generic 200mm")) { LevelId = l1.Id };
    // The floor is 10 − 9.344 = 0.656 ft thick with its top at 10 ft, so its box overlaps the tops
    // of the column, the wall and the beam.
    floor.SetBoundingBox(new BoundingBoxXYZ { Min = new XYZ(-5, -5, 9.344), Max = new XYZ(30, 15, 10) });
}
