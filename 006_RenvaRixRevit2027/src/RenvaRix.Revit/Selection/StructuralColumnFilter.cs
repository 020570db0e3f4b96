/*
 * Lets interactive picking accept only elements of one fixed category id.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace RenvaRix.Revit.Selection;

public class StructuralColumnFilter : ISelectionFilter
{
    /// <summary>
    /// A null Category makes the comparison false, so uncategorised elements are rejected.
    /// </summary>
    public bool AllowElement(Element elem)
        => elem.Category?.Id.Value == -2001330; // OST_StructuralColumns

    public bool AllowReference(Reference reference, XYZ position) => false;
}
