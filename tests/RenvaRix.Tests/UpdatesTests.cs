/*
 * Tests the update check. With no cached web manifest, the best manifest is the bundled one: it
 * lists a single release equal to the installed version, so no update is offered.
 * IsUpdateAvailable needs a Latest that parses and is strictly newer.
 */
using RenvaRix.Updates;
using Xunit;

namespace RenvaRix.Tests;

public class UpdatesTests
{
    [Fact]
    public void Without_a_web_answer_the_bundled_manifest_is_used_and_names_this_version_as_latest()
    {
        var service = new UpdatesService();

        var manifest = service.GetBestManifest();

        Assert.Null(UpdatesService.CachedWeb);
        Assert.Equal("RenvaRix", manifest.Product);
        Assert.Equal(UpdatesService.InstalledVersion.ToString(3), manifest.Latest);
        Assert.NotNull(manifest.MinimumSupportedVersion);
        Assert.NotNull(manifest.DownloadUrl);
        var release = Assert.Single(manifest.Releases);
        Assert.Equal(manifest.Latest, release.Version);
        Assert.NotEmpty(release.Highlights);
        Assert.NotEmpty(release.Changes.Added);
        Assert.False(service.IsUpdateAvailable(manifest));
    }

    [Fact]
    public void An_update_is_available_only_when_latest_parses_and_is_newer_than_the_installed_version()
    {
        var service = new UpdatesService();
        var installed = UpdatesService.InstalledVersion;

        Assert.True(service.IsUpdateAvailable(new UpdatesManifest { Latest = new Version(installed.Major + 1, 0).ToString() }));
        Assert.False(service.IsUpdateAvailable(new UpdatesManifest { Latest = installed.ToString() }));
        // A Latest that does not parse as a version counts as no update, and so does a null
        // manifest.
        Assert.False(service.IsUpdateAvailable(new UpdatesManifest { Latest = "next" }));
        Assert.False(service.IsUpdateAvailable(null));
    }
}
