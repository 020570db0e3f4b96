using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace RenvaRix.Revit.Selection
{
    /// <summary>
    /// Allows only Structural Framing (Beam) elements to be picked.
    /// </summary>
    public class StructuralFramingFilter : ISelectionFilter
    {
        /// <summary>
        /// Elements without a category compare null to a number, which is false, so they are
        /// rejected.
        /// </summary>
        public bool AllowElement(Element elem) =>
            elem.Category?.Id.Value == (long)BuiltInCategory.OST_StructuralFraming;

        /// <summary>
        /// Faces, edges and points are never pickable; only whole elements.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position) => false;
    }

    /// <summary>
    /// Allows only Structural Column elements to be picked.
    /// </summary>
    public class StructuralColumnFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem) =>
            elem.Category?.Id.Value == (long)BuiltInCategory.OST_StructuralColumns;

        public bool AllowReference(Reference reference, XYZ position) => false;
    }
}
