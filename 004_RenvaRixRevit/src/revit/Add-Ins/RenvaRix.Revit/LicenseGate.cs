/*
 * Decides whether licence-gated ribbon commands can run: developer mode bypasses the licence, and
 * Revit asks LicenseAvailability, which buttons name by string, for each command's enabled state.
 */
using RenvaRix.Core;
using RenvaRix.Licensing;

namespace RenvaRix.Revit
{
    internal static class LicenseGate
    {
        public static bool CanUse =>
            DevMode.IsEnabled || LicenseManager.Instance.CanUseNow;

        public static void Evaluate()
        {
            if (DevMode.IsEnabled) return;
            // Exceptions are swallowed because this runs unawaited on a background task.
            try { LicenseManager.Instance.CheckStartup(); }
            catch { }
        }
    }

    public class LicenseAvailability : Autodesk.Revit.UI.IExternalCommandAvailability
    {
        public bool IsCommandAvailable(Autodesk.Revit.UI.UIApplication applicationData,
                                       Autodesk.Revit.DB.CategorySet selectedCategories)
            => LicenseGate.CanUse;
    }
}
