/*
 * Limits element picking to one fixed category id; references are never accepted.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace RenvaRix.Revit.Selection;

public class StructuralFramingFilter : ISelectionFilter
{
    /// <summary>
    /// Elements without a category fail the null-lifted comparison.
    /// </summary>
    public bool AllowElement(Element elem)
        => elem.Category?.Id.Value == -2001320; // OST_StructuralFraming

    public bool AllowReference(Reference reference, XYZ position) => false;
}
