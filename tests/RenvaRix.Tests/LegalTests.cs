/*
 * Checks the acceptance record against the legal manifest: a saved record reloads intact and still
 * matches, one downgraded document version breaks the match, and a missing or unreadable file
 * loads as null. The constructor deletes the record file, and xUnit builds a new class instance
 * per test, so no test sees another's saved acceptance.
 */
using RenvaRix.Legal;
using Xunit;

namespace RenvaRix.Tests;

public class LegalTests
{
    /// <summary>
    /// Save is expected to write here, and the assert after Save checks that this file exists.
    /// </summary>
    private static readonly string AcceptancePath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenvaRix", "RebarAddin", "acceptance.json");

    public LegalTests() { if (File.Exists(AcceptancePath)) File.Delete(AcceptancePath); }

    [Fact]
    public void Saved_acceptance_loads_back_and_matches_the_manifest()
    {
        var manifest = LegalManifest.Load();
        var record = new AcceptanceRecord
        {
            UserId = "engineer@PC-1",
            AcceptedAt = new DateTime(2026, 12, 10, 8, 30, 0, DateTimeKind.Utc),
            AcceptedVersions = { ["disclaimer"] = manifest.Disclaimer, ["eula"] = manifest.Eula, ["privacyPolicy"] = manifest.PrivacyPolicy },
            AddinVersion = "1.0.0.0",
            MachineName = "PC-1",
            History = { new AcceptanceRecord { UserId = "engineer@PC-1", AcceptedVersions = { ["eula"] = "0.9" } } }
        };

        record.Save();
        var loaded = AcceptanceRecord.LoadOrNull();

        Assert.True(File.Exists(AcceptancePath));
        Assert.Equal("engineer@PC-1", loaded.UserId);
        Assert.Equal(record.AcceptedAt, loaded.AcceptedAt);
        // IpAddress is never set, so it must come back null and not be filled in on save or load.
        Assert.Null(loaded.IpAddress);
        // History holds one nested record, and Single fails if the list was dropped or duplicated
        // on the way through JSON.
        Assert.Equal("0.9", Assert.Single(loaded.History).AcceptedVersions["eula"]);
        Assert.True(loaded.MatchesManifest(manifest));
    }

    [Theory]
    [InlineData("eula")]
    public void Acceptance_no_longer_matches_once_a_document_version_changes(string docKey)
    {
        var manifest = LegalManifest.Load();
        var record = new AcceptanceRecord
        {
            AcceptedVersions = { ["disclaimer"] = manifest.Disclaimer, ["eula"] = manifest.Eula, ["privacyPolicy"] = manifest.PrivacyPolicy }
        };
        // Only one key is downgraded, so MatchesManifest must compare every document's version.
        record.AcceptedVersions[docKey] = "0.9";

        Assert.False(record.MatchesManifest(manifest));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ \"UserId\": ")]
    public void Missing_or_corrupt_acceptance_file_means_not_yet_accepted(string? content)
    {
        // With null content no file exists, because the constructor deleted it; otherwise the text
        // stops mid-object and must not parse.
        if (content != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AcceptancePath));
            File.WriteAllText(AcceptancePath, content);
        }

        Assert.Null(AcceptanceRecord.LoadOrNull());
    }
}
