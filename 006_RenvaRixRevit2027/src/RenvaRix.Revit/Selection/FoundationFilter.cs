/*
 * Selection filter that accepts only elements whose category id equals the OstStructuralFoundation
 * constant.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace RenvaRix.Revit.Selection
{
    public class FoundationFilter : ISelectionFilter
    {
        private const long OstStructuralFoundation = -2001300L;

        public bool AllowElement(Element? elem)
        {
            if (elem == null)
                return false;

            // A missing category or id gives null, which fails the comparison and rejects the
            // element.
            return elem.Category?.Id?.Value == OstStructuralFoundation;
        }

        public bool AllowReference(Reference r, XYZ p) => true;
    }
}
