/*
 * Selection filter that accepts elements in the framing, column, floor, wall or foundation
 * categories and rejects every sub-element reference.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace RenvaRix.Revit.Selection;

public class StructuralElementFilter : ISelectionFilter
{
    private static readonly long[] AllowedCats = new[]
    {
        (long)BuiltInCategory.OST_StructuralFraming,
        (long)BuiltInCategory.OST_StructuralColumns,
        (long)BuiltInCategory.OST_Floors,
        (long)BuiltInCategory.OST_Walls,
        (long)BuiltInCategory.OST_StructuralFoundation
    };

    public bool AllowElement(Element elem)
    {
        // Elements without a category are rejected before the id lookup, which would otherwise
        // throw on the null Category.
        return elem.Category != null && AllowedCats.Contains(elem.Category.Id.Value);
    }

    public bool AllowReference(Reference? reference, XYZ? position)
    {
        return false;
    }
}
