using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RenvaRix.UI.Views;

namespace RenvaRix.Revit.Commands
{
    /// <summary>
    /// Batch by Filter: the user ticks levels and categories, the matching
    /// elements are handed to <see cref="BatchNominalCommand"/> as its
    /// preselection (with the ticked levels as its lift filter and the
    /// Follow above / Starter bars switches) and the nominal batch runs on them.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class BatchFilterCommand : IExternalCommand
    {
        /// <summary>The categories the nominal batch details, by the name the dialog shows.</summary>
        private static readonly Dictionary<string, BuiltInCategory> Categories = new Dictionary<string, BuiltInCategory>
        {
            { "Foundations", BuiltInCategory.OST_StructuralFoundation },
            { "Columns",     BuiltInCategory.OST_StructuralColumns },
            { "Walls",       BuiltInCategory.OST_Walls },
            { "Beams",       BuiltInCategory.OST_StructuralFraming },
        };

        /// <summary>
        /// Hands the filtered elements to BatchNominalCommand through its static hand-off
        /// properties, then runs it on the same command data.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiApp = commandData.Application;
            var doc = uiApp.ActiveUIDocument.Document;

            // Levels are sorted by elevation so the dialog lists them bottom-up.
            var levelNames = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation)
                .Select(l => l.Name)
                .ToList();
            var dlg = new BatchFilterDialog(levelNames, Categories.Keys);
            if (dlg.ShowDialog() != true)
                return Result.Cancelled;

            // Categories are disjoint, so no element appears twice in the result.
            var picked = SelectElements(doc, dlg.SelectedLevels, dlg.SelectedCategories);
            if (picked.Count == 0)
            {
                NotificationDialog.ShowInfo(
                    "RenvaRix — Batch by Filter",
                    "No elements of the ticked categories on the ticked levels.",
                    uiApp.MainWindowHandle);
                return Result.Cancelled;
            }
            Logger.Info($"BatchFilter: {picked.Count} element(s) on [{string.Join(",", dlg.SelectedLevels)}] " +
                        $"of [{string.Join(",", dlg.SelectedCategories)}] handed to the nominal batch.");

            // These statics must be set before Execute runs. BatchNominalCommand reads and clears
            // them on entry.
            BatchNominalCommand.PreselectedElements = picked;
            // Level names match case-insensitively, as in the batch's own level filter.
            BatchNominalCommand.PreselectedLevelFilter = new HashSet<string>(dlg.SelectedLevels, StringComparer.OrdinalIgnoreCase);
            BatchNominalCommand.PreselectedFollowAbove = dlg.FollowAbove;
            BatchNominalCommand.PreselectedStarterBars = dlg.StarterBars;
            return new BatchNominalCommand().Execute(commandData, ref message, elements);
        }

        /// <summary>
        /// The elements of the named categories that stand on one of the named
        /// levels, or pass through one (a multi-storey column or wall: the
        /// batch's level filter then skips its other lifts).
        /// </summary>
        public static List<Element> SelectElements(Document doc, ICollection<string> levelNames, ICollection<string> categoryNames)
        {
            // 1 mm expressed in feet. A level within 1 mm of an element's bottom or top does not
            // count as passing through it. So a column ending exactly at a level is picked for
            // that level only if it is hosted on it.
            const double TolFt = 1.0 / Core.Constants.FeetToMm;
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .Where(l => levelNames.Contains(l.Name))
                .ToList();
            var levelIds = new HashSet<ElementId>(levels.Select(l => l.Id));

            var picked = new List<Element>();
            foreach (var name in categoryNames)
            {
                // Names come from the dialog, which was built from Categories.Keys. A name outside
                // that table would throw here.
                foreach (var el in new FilteredElementCollector(doc).OfCategory(Categories[name]).WhereElementIsNotElementType())
                {
                    // An element without a bounding box is picked only through its LevelId.
                    var bb = el.get_BoundingBox(null);
                    if (levelIds.Contains(el.LevelId)
                        || (bb != null && levels.Any(l => l.Elevation > bb.Min.Z + TolFt && l.Elevation < bb.Max.Z - TolFt)))
                        picked.Add(el);
                }
            }
            return picked;
        }
    }
}
