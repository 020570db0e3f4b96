using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace RenvaRix.Revit.Creation;

// The Rebar factory calls the creator makes, kept in one place so that a Revit
// version that changes their signatures is met here, not at every call site.
internal static class RebarApiCompat
{
    /// <summary>
    /// Takes the same parameter order as Rebar.CreateFromCurves. Callers vary the last two flags,
    /// useExistingShapeIfPossible then createNewShape, to step from a strict attempt to a
    /// permissive one.
    /// </summary>
    public static Rebar CreateFromCurves(Document doc, RebarStyle style, RebarBarType barType,
        RebarHookType startHook, RebarHookType endHook, Element host, XYZ norm, IList<Curve> curves,
        RebarHookOrientation startHookOrient, RebarHookOrientation endHookOrient,
        bool useExistingShapeIfPossible, bool createNewShape)
    {
        return Rebar.CreateFromCurves(doc, style, barType, startHook, endHook, host, norm, curves,
            startHookOrient, endHookOrient, useExistingShapeIfPossible, createNewShape);
    }

    /// <summary>
    /// error receives Revit's validation result for the curve loops.
    /// </summary>
    public static Rebar CreateFreeForm(Document doc, RebarBarType barType, Element host,
        IList<IList<Curve>> curves, out RebarFreeFormValidationResult error)
    {
        return Rebar.CreateFreeForm(doc, barType, host, curves, out error);
    }
}
