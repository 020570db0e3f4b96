using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace RenvaRix.Revit.Creation;

/// <summary>
/// Provisions the Revit-native rebar infrastructure that bent bars depend on:
///   1. <see cref="RebarBarType"/>s   — Y and R types for the standard diameters
///   2. <see cref="RebarHookType"/>s  — a 90° hook and a 135° seismic hook
///   3. <see cref="RebarShape"/>s     — copied from a per-version seed .rvt next to the add-in
/// Each pass skips what is already present, so it can be called repeatedly.
/// </summary>
public static class RebarInfrastructureProvisioner
{
    // Revit lengths are internal (foot-based). 1mm converted constant.
    private const double MM2FT = 1.0 / 304.8;
    /// <summary>
    /// A core shape code counts as present either bare or with this prefix.
    /// </summary>
    private const string SePrefix = "SE_SC_";

    /// <summary>Standard bar diameters provisioned as RebarBarType, mm.</summary>
    private static readonly int[] StdDiameters = { 8, 10, 12, 16, 20, 25, 32, 40 };

    // ---------------------------------------------------------------------
    //  PUBLIC ENTRY — call once per open document.
    // ---------------------------------------------------------------------
    public static void EnsureAll(Document doc)
    {
        if (doc == null) return;
        // Each pass has its own try, so a failure in one still lets the later passes run.
        try { EnsureBarTypes(doc); } catch (Exception ex) { Logger.Warn("Provision bar types failed: " + ex.Message); }
        try { EnsureHookTypes(doc); } catch (Exception ex) { Logger.Warn("Provision hook types failed: " + ex.Message); }
        try { EnsureShapes(doc); }    catch (Exception ex) { Logger.Warn("Provision shapes failed: " + ex.Message); }
    }

    // ---------------------------------------------------------------------
    //  1. RebarBarType
    // ---------------------------------------------------------------------
    public static void EnsureBarTypes(Document doc)
    {
        // Names are compared case-insensitively. Eight diameters give up to 16 types, Y and R for
        // each.
        var existing = new HashSet<string>(
            new FilteredElementCollector(doc).OfClass(typeof(RebarBarType))
                .Cast<RebarBarType>().Select(t => t.Name),
            StringComparer.OrdinalIgnoreCase);

        foreach (int d in StdDiameters)
        {
            if (!existing.Contains($"Y{d}")) GetOrCreateBarType(doc, $"Y{d}", d);
            if (!existing.Contains($"R{d}")) GetOrCreateBarType(doc, $"R{d}", d);
        }
    }

    public static RebarBarType? GetOrCreateBarType(Document doc, string name, int diaMm)
    {
        var existing = new FilteredElementCollector(doc)
            .OfClass(typeof(RebarBarType))
            .Cast<RebarBarType>()
            .FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (existing != null) return existing;

        RebarBarType bt;
        try { bt = RebarBarType.Create(doc); }
        catch (Exception ex) { Logger.Warn($"RebarBarType.Create failed for '{name}': {ex.Message}"); return null; }

        SetBarDiameter(bt, diaMm);
        // If the rename fails, the new type is still returned under its default name.
        try { bt.Name = name; }
        catch (Exception ex) { Logger.Warn($"Renaming new bar type to '{name}' failed: {ex.Message}"); }
        Logger.Info($"Provisioned RebarBarType '{name}' (Ø{diaMm}mm)");
        return bt;
    }

    private static void SetBarDiameter(RebarBarType bt, int diaMm)
    {
        // Example: 16 mm × (1/304.8) gives about 0.0525 ft.
        double ft = diaMm * MM2FT;
        // Looked up by reflection so that whichever of these properties the running API exposes
        // gets set. Missing or read-only ones are skipped without a warning.
        foreach (string prop in new[] { "BarModelDiameter", "BarNominalDiameter", "BarDiameter" })
        {
            try
            {
                var pi = typeof(RebarBarType).GetProperty(prop);
                if (pi != null && pi.CanWrite) pi.SetValue(bt, ft);
            }
            catch (Exception ex) { Logger.Warn($"Set {prop} on bar type failed: {ex.Message}"); }
        }
        // The built-in parameter is set as well; any failure here is ignored.
        try { bt.get_Parameter(BuiltInParameter.RIGID_TYPE_BAR_DIAMETER)?.Set(ft); } catch { }
    }

    // ---------------------------------------------------------------------
    //  2. RebarHookType — 90° and 135° (seismic)
    // ---------------------------------------------------------------------
    public static void EnsureHookTypes(Document doc)
    {
        var existing = new FilteredElementCollector(doc).OfClass(typeof(RebarHookType))
            .Cast<RebarHookType>().ToList();
        // Presence is a case-insensitive substring test on the name, so any existing hook whose
        // name contains "90" counts.
        bool has90  = existing.Any(h => h.Name.IndexOf("90",  StringComparison.OrdinalIgnoreCase) >= 0);
        bool has135 = existing.Any(h => h.Name.IndexOf("135", StringComparison.OrdinalIgnoreCase) >= 0
                                     || h.Name.IndexOf("seismic", StringComparison.OrdinalIgnoreCase) >= 0);
        if (!has90)  CreateHook(doc, 90,  4,  "RenvaRix Hook - 90 deg");
        if (!has135) CreateHook(doc, 135, 8,  "RenvaRix Seismic Hook - 135 deg");
    }

    private static RebarHookType? CreateHook(Document doc, double angleDeg, double multiplier, string name)
    {
        // Example: 90° gives π/2 ≈ 1.5708 rad.
        double rad = angleDeg * Math.PI / 180.0;
        RebarHookType? hook = null;
        try
        {
            // The three-argument Create overload is preferred, with the two-argument one as
            // fallback. If neither exists, hook stays null and nothing is logged.
            var m3 = typeof(RebarHookType).GetMethod("Create", new[] { typeof(Document), typeof(double), typeof(double) });
            if (m3 != null) hook = (RebarHookType)m3.Invoke(null, new object[] { doc, rad, multiplier });
            else
            {
                var m2 = typeof(RebarHookType).GetMethod("Create", new[] { typeof(Document), typeof(double) });
                if (m2 != null) hook = (RebarHookType)m2.Invoke(null, new object[] { doc, rad });
            }
        }
        catch (Exception ex) { Logger.Warn($"RebarHookType.Create({angleDeg}°) failed: {ex.Message}"); }

        if (hook != null)
        {
            try { hook.Name = name; } catch { }
            Logger.Info($"Provisioned RebarHookType '{name}' ({angleDeg}°)");
        }
        return hook;
    }

    // ---------------------------------------------------------------------
    //  3. RebarShape — copied from a per-version seed .rvt.
    //
    //  The seed lives next to the add-in as
    //    RenvaRix_Seed_<year>.rvt   (falls back to RenvaRix_Seed.rvt)
    //  Its RebarShape definitions are copied into the document once per document per session.
    // ---------------------------------------------------------------------
    private static readonly HashSet<string> _seedTriedDocs = new(); // session-guard: try the seed once per document

    /// <summary>
    /// Copies RebarShape definitions from the per-version seed .rvt into the open document.
    /// Non-blocking: if the seed is missing or the copy fails, a warning is logged and
    /// bent bars fall back to Revit auto-generated shapes.
    /// </summary>
    public static void EnsureShapes(Document doc)
    {
        // Skip the seed-copy if every core shape code is already defined in this document.
        var existing = new FilteredElementCollector(doc).OfClass(typeof(RebarShape))
            .Cast<RebarShape>().Where(s => !string.IsNullOrEmpty(s.Name)).Select(s => s.Name.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Checked before the session guard, so a document that already has every core code is
        // never marked as tried.
        if (CoreShapeCodes.All(c => existing.Contains(c) || existing.Contains(SePrefix + c))) return;

        string key = DocKey(doc);
        if (_seedTriedDocs.Contains(key)) return;        // only try the seed once per document per session
        // The key is recorded before the attempt, so a missing seed or a failed copy is not
        // retried for this document in this session.
        _seedTriedDocs.Add(key);

        Autodesk.Revit.ApplicationServices.Application app = doc.Application;
        string? seedFile = ResolveSeedPath(app);
        if (string.IsNullOrEmpty(seedFile) || !File.Exists(seedFile))
        {
            Logger.Warn($"Shape seed not found for Revit {app?.VersionNumber} " +
                        $"(looked for RenvaRix_Seed_{app?.VersionNumber}.rvt next to the add-in). " +
                        $"Bars will still be created, but bent bars will use Revit auto-generated " +
                        $"shapes (generic BBS shape codes) until the seed is supplied for this version.");
            return;
        }

        Document? seed = null;
        try
        {
            ModelPath seedPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(seedFile);
            var openOptions = new OpenOptions();
            // The seed is closed without saving in the finally block, whatever happens here.
            seed = app.OpenDocumentFile(seedPath, openOptions);

            // Map destination shapes by name:
            //   name missing in doc         → the copied shape takes the seed name
            //   name held by another shape  → move the local shape aside, then name the copy.
            var docShapeByName = new Dictionary<string, RebarShape>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in new FilteredElementCollector(doc).OfClass(typeof(RebarShape)).Cast<RebarShape>())
            {
                string nm = (s.Name ?? "").Trim();
                // The first shape per trimmed name wins; shapes with an empty name are not mapped.
                if (nm.Length > 0 && !docShapeByName.ContainsKey(nm)) docShapeByName[nm] = s;
            }
            var docNames = new HashSet<string>(docShapeByName.Keys, StringComparer.OrdinalIgnoreCase);

            var shapeList = new FilteredElementCollector(seed)
                .OfClass(typeof(RebarShape)).Cast<RebarShape>()
                .Where(s => !string.IsNullOrEmpty(s.Name))
                .ToList();
            var shapeIds = new List<ElementId>(shapeList.Select(s => s.Id));
            var shapeNames = new List<string>(shapeList.Select(s => s.Name.Trim()));

            if (shapeIds.Count > 0)
            {
                CopyPasteOptions copts = new CopyPasteOptions();
                // On a type-name clash, the destination document's types are used.
                copts.SetDuplicateTypeNamesHandler(new UseDestinationOnDuplicate());

                var resulting = new List<ElementId>();
                var resultNames = new List<string>();
                for (int j = 0; j < shapeIds.Count; j++)
                {
                    // Shapes are copied one at a time so each resulting RebarShape pairs with its
                    // seed name. Other ids returned with it are ignored, and an exception anywhere
                    // ends the whole copy.
                    foreach (var rid in ElementTransformUtils.CopyElements(seed, new List<ElementId> { shapeIds[j] }, doc, Transform.Identity, copts))
                    {
                        if (doc.GetElement(rid) is RebarShape) { resulting.Add(rid); resultNames.Add(shapeNames[j]); break; }
                    }
                }

                int copied = 0, renamed = 0, failed = 0;
                for (int i = 0; i < resulting.Count && i < shapeNames.Count; i++)
                {
                    var cShape = doc.GetElement(resulting[i]) as RebarShape;
                    if (cShape == null) continue;
                    string name = resultNames[i];
                    try
                    {
                        // A different local shape holds the seed name. It is renamed to "<name>
                        // (template)" or a numbered variant, and the copy then takes the bare
                        // name.
                        if (docShapeByName.TryGetValue(name, out var clash) && clash.Id != cShape.Id)
                        {
                            // A different local shape holds this name: move it aside.
                            string unique = UniqueName(name + " (template)", docNames);
                            clash.Name = unique;
                            docNames.Add(unique);
                            // Removed because that shape no longer holds the name.
                            docShapeByName.Remove(name);
                            renamed++;
                        }
                        cShape.Name = name;
                        docNames.Add(name);
                        copied++;
                    }
                    catch { failed++; }
                }
                Logger.Info($"Provisioned {resulting.Count} RebarShape definition(s) from seed " +
                            $"'{Path.GetFileName(seedFile)}': {copied} named to bare SANS code, " +
                            $"{renamed} template shape(s) renamed aside, {failed} left default.");
            }
            else
            {
                Logger.Info("Shape seed contained no RebarShape definitions to copy.");
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"Shape seed-copy skipped ({ex.GetType().Name}: {ex.Message}). " +
                        $"Bars will use Revit auto-generated shapes for bent bars.");
        }
        finally
        {
            try { seed?.Close(false); } catch { }
        }
    }

    // Collision-safe rename for shapes moved aside by the seed copy.
    private static string UniqueName(string baseName, HashSet<string> used)
    {
        if (!used.Contains(baseName)) return baseName;
        // Tries "<base> 2" up to "<base> 999", then falls back to a six-character random suffix.
        for (int k = 2; k < 1000; k++)
        {
            string cand = baseName + " " + k;
            if (!used.Contains(cand)) return cand;
        }
        return baseName + " " + Guid.NewGuid().ToString("N").Substring(0, 6);
    }

    /// <summary>
    /// Uses the path, then the title, then the hash code. Two unsaved documents with the same title
    /// share one key.
    /// </summary>
    private static string DocKey(Document doc) { try { if (!string.IsNullOrEmpty(doc.PathName)) return doc.PathName; return doc.Title ?? doc.GetHashCode().ToString(); } catch { return doc.GetHashCode().ToString(); } }

    /// <summary>
    /// Locates the per-version shape seed next to the add-in:
    /// RenvaRix_Seed_&lt;VersionNumber&gt;.rvt, falling back to the unversioned
    /// RenvaRix_Seed.rvt. Returns the versioned path when neither exists.
    /// </summary>
    private static string? ResolveSeedPath(Autodesk.Revit.ApplicationServices.Application app)
    {
        try
        {
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
            if (string.IsNullOrEmpty(dir)) return null;
            string verNum = app?.VersionNumber ?? "";
            string versioned = Path.Combine(dir, "RenvaRix_Seed_" + verNum + ".rvt");
            if (File.Exists(versioned)) return versioned;
            string generic = Path.Combine(dir, "RenvaRix_Seed.rvt");
            if (File.Exists(generic)) return generic;
            // The versioned path is returned even though it does not exist, so the caller's
            // File.Exists check fails and the warning names that file.
            return versioned;
        }
        catch (Exception ex)
        {
            Logger.Warn("ResolveSeedPath failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>The core shape codes; when all are present the seed copy is skipped.</summary>
    private static readonly string[] CoreShapeCodes =
    { "20", "37", "38", "41", "60", "72", "85", "55" };
    internal sealed class UseDestinationOnDuplicate : IDuplicateTypeNamesHandler
    {
        public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args)
        {
            // Keep the destination's types rather than importing duplicates from the seed.
            return DuplicateTypeAction.UseDestinationTypes;
        }
    }
}
