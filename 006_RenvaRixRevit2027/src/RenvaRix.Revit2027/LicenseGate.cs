using RenvaRix.Core;
using RenvaRix.Licensing;

namespace RenvaRix.Revit;

// Single point where the Revit add-in asks "may this user run the rebar
// propagation tools right now?". The live check uses a LOCAL clock read
// and LOCAL license file (plus the 7-day heartbeat cache), so it is
// cheap enough to run on the Revit ribbon-test callback repeatedly —
// no point in a startup-only cache that leaves the buttons stuck on
// after a license expires mid-session.
internal static class LicenseGate
{
    /// <summary>
    /// Evaluated fresh on every call with no caching. In DevMode, LicenseManager is never touched.
    /// </summary>
    public static bool CanUse
        => DevMode.IsEnabled || LicenseManager.Instance.CanUseNow;

    // Startup-only work (heartbeat if due, nag dialog once per session).
    public static void Evaluate()
    {
        // DevMode skips the startup check and any heartbeat entirely.
        if (DevMode.IsEnabled)
        {
            return;
        }
        // Reached through Task.Run from OnStartup, so this runs on a thread-pool thread, not
        // Revit's UI thread.
        try { LicenseManager.Instance.CheckStartup(); }
        catch { /* never let licensing break add-in load */ }
    }
}
