/*
 * Plain data classes for the parsed update manifest: top-level product, latest-version and
 * download strings, then a list of releases, each with optional grouped change lists. Versions and
 * dates stay as raw strings, and UpdatesService.Parse fills these objects while the window reads
 * them.
 */
using System.Collections.Generic;

namespace RenvaRix.Updates
{
    /// <summary>
    /// Mirrors Resources\Updates\updates.json. Standard library types only - no
    /// external JSON dependency.
    /// </summary>
    public class UpdatesManifest
    {
        public string Product { get; set; }
        public string Latest { get; set; }
        public string DownloadUrl { get; set; }
        public string MinimumSupportedVersion { get; set; }
        public List<Release> Releases { get; set; } = new List<Release>();
    }

    public class Release
    {
        public string Version { get; set; }
        public string Date { get; set; }
        public string Channel { get; set; }
        public string Title { get; set; }
        public List<string> Highlights { get; set; } = new List<string>();
        /// <summary>
        /// Unlike the lists, Changes starts null, so readers must null-check it, as ReleaseRow.From
        /// does with ?.
        /// </summary>
        public ReleaseChanges Changes { get; set; }
    }

    public class ReleaseChanges
    {
        public List<string> Added { get; set; } = new List<string>();
        public List<string> Improved { get; set; } = new List<string>();
        public List<string> Fixed { get; set; } = new List<string>();
    }
}
