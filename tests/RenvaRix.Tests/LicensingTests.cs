using RenvaRix.Licensing;
using Xunit;

namespace RenvaRix.Tests;

// The licence server is not reachable here and is not stood in for. Off Windows, GetFingerprint reads the
// Registry and throws PlatformNotSupportedException before any request is made; the DPAPI cache read fails
// and is taken as "no cache". Either way the tools stay unusable.
public class LicensingTests
{
    /// <summary>
    /// Location of the licence cache; deleted before each test so no earlier run's licence leaks
    /// in.
    /// </summary>
    private static readonly string CachePath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZaldedorSuite", "RenvaRix", "renvarix_license.cache");

    public LicensingTests() { if (File.Exists(CachePath)) File.Delete(CachePath); }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Startup_and_trial_without_a_licence_or_server_end_unusable(bool unreadableCache)
    {
        if (unreadableCache)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath));
            // Plain text rather than a DPAPI-protected blob, so reading it fails and is taken as
            // no cache.
            File.WriteAllText(CachePath, "KEY-1234\nheader.payload.sig\n0");
        }
        var manager = LicenseManager.Instance;

        // Startup and trial are both checked against the one shared singleton.
        foreach (Func<LicenseStatus> path in new Func<LicenseStatus>[] { manager.CheckStartup, () => manager.StartTrial("user@example.com") })
        {
            if (OperatingSystem.IsWindows())
                Assert.Equal(LicenseState.Unknown, path().State);
            else
                Assert.Throws<PlatformNotSupportedException>(() => path());
            Assert.False(manager.CanUseNow);
        }
        // A default status never grants use.
        Assert.False(new LicenseStatus().CanUse);
    }

    [Theory]
    [InlineData("activate", LicenseState.Invalid)]
    [InlineData("validate", LicenseState.NotActivated)]
    [InlineData("deactivate", LicenseState.NotActivated)]
    public void Key_operations_without_a_key_refuse_without_asking_the_server(string operation, LicenseState expected)
    {
        // Shared singleton, so Current reflects whichever operation ran last.
        var manager = LicenseManager.Instance;

        var status = operation switch
        {
            "activate" => manager.Activate("  "),
            "validate" => manager.Validate(),
            _ => manager.Deactivate() ? manager.Current : null
        };

        Assert.Equal(expected, status.State);
        // The returned status is the same object stored as Current.
        Assert.Same(status, manager.Current);
        Assert.False(manager.CanUseNow);
    }
}
