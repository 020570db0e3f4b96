/*
 * Restricts interactive picking to walls: an element passes only if it is a Wall, and references
 * never pass.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace RenvaRix.Revit.Selection;

public class WallFilter : ISelectionFilter
{
    public bool AllowElement(Element elem)
    {
        return elem is Wall;
    }

    public bool AllowReference(Reference reference, XYZ position)
    {
        return false;
    }
}
