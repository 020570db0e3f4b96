/*
 * Builds a seed project that holds only the model's rebar bar types, hook types and shapes.
 * BuildSeed gathers their ids from the open model, copies them into a new metric project inside
 * one transaction, saves that project in the model's folder with the Revit version in its name,
 * and closes it. Execute runs it on the active document and shows either the saved path or the
 * error in a dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RenvaRix.Revit.Creation;
using RenvaRix.UI.Views;

namespace RenvaRix.Revit.Commands
{
    /// <summary>
    /// Dev tool: copy only the model's RebarBarType, RebarHookType and
    /// RebarShape definitions into a fresh, empty project and save it as
    /// RenvaRix_Seed_&lt;ver&gt;.rvt next to the model, the file that
    /// RebarInfrastructureProvisioner copies shapes from.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class BuildSeedCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData,
                              ref string message, ElementSet elements)
        {
            try
            {
                string path = BuildSeed(commandData.Application.ActiveUIDocument.Document);
                NotificationDialog.ShowInfo(
                    "Build Rebar Seed",
                    "Seed saved:\n\n" + path,
                    commandData.Application.MainWindowHandle);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // The message goes back to Revit as the command's failure text, in addition to the
                // error dialog.
                message = ex.Message;
                NotificationDialog.ShowError(
                    "Build Rebar Seed failed",
                    ex.GetType().Name + ": " + ex.Message,
                    commandData.Application.MainWindowHandle);
                return Result.Failed;
            }
        }

        /// <summary>Writes the seed next to <paramref name="doc"/> and returns its path.</summary>
        public static string BuildSeed(Document doc)
        {
            var ids = new List<ElementId>();
            // Ids of all three classes are gathered into one list so that a single CopyElements
            // call moves them together.
            foreach (var type in new[] { typeof(RebarBarType), typeof(RebarHookType), typeof(RebarShape) })
                ids.AddRange(new FilteredElementCollector(doc).OfClass(type).Select(e => e.Id));

            // The new project exists only in memory until SaveAs below writes it to disk.
            Document seed = doc.Application.NewProjectDocument(UnitSystem.Metric);
            try
            {
                using (var t = new Transaction(seed, "Copy rebar types"))
                {
                    t.Start();
                    var opts = new CopyPasteOptions();
                    // The new project can already hold types of its own, so this handler from
                    // RebarInfrastructureProvisioner decides what happens when a copied name
                    // already exists there.
                    opts.SetDuplicateTypeNamesHandler(new RebarInfrastructureProvisioner.UseDestinationOnDuplicate());
                    ElementTransformUtils.CopyElements(doc, ids, seed, Transform.Identity, opts);
                    t.Commit();
                }
                // The seed is written to the model's own folder, so the model must already have a
                // path on disk. With Revit 2027, for example, the file is RenvaRix_Seed_2027.rvt.
                string path = Path.Combine(Path.GetDirectoryName(doc.PathName),
                    $"RenvaRix_Seed_{doc.Application.VersionNumber}.rvt");
                seed.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true });
                return path;
            }
            finally
            {
                // This runs on success and on failure, so the new document never stays open. The
                // false argument discards unsaved changes, which leaves the file written by SaveAs
                // untouched.
                seed.Close(false);
            }
        }
    }
}
