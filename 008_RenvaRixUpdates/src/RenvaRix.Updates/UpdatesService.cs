using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using RenvaRix.Core;

namespace RenvaRix.Updates
{
    /// <summary>
    /// Reads the release manifest from the web or from Resources\Updates\updates.json.
    /// </summary>
    public class UpdatesService
    {
        // URL for the release manifest.
        public const string ManifestUrl = "https://updates.example/updates/updates.json";
        /// <summary>
        /// Used for both the response timeout and the stream read timeout, so each phase of the
        /// fetch is capped at five seconds.
        /// </summary>
        private const int TimeoutMs = 5000;

        /// <summary>
        /// Result of the last web fetch. May be null when no fetch has completed
        /// yet or the last fetch failed.
        /// </summary>
        private static volatile UpdatesManifest _cachedWeb;

        /// <summary>
        /// Last manifest fetched from the web. Use this preferentially;
        /// fall back to GetManifest() (bundled copy) when null.
        /// </summary>
        public static UpdatesManifest CachedWeb => _cachedWeb;

        /// <summary>
        /// Version of the currently-loaded plugin - what the user has installed.
        /// </summary>
        public static Version InstalledVersion
        {
            get
            {
                try
                {
                    // Falls back to 0.0.0, so IsUpdateAvailable reports an update for any
                    // parseable manifest version above that.
                    return Assembly.GetExecutingAssembly().GetName().Version
                           ?? new Version(0, 0, 0);
                }
                catch { return new Version(0, 0, 0); }
            }
        }

        /// <summary>
        /// Fetches the manifest from the web and caches the result.
        /// </summary>
        public static void PrimeCacheFromWeb()
        {
            try
            {
                // A failed fetch returns null and overwrites any earlier good copy, so readers
                // then fall back to the bundled file.
                _cachedWeb = new UpdatesService().GetManifestFromWeb();
            }
            catch { }
        }

        /// <summary>
        /// Returns the best manifest currently available: cached web copy first,
        /// then the bundled fallback.
        /// </summary>
        public UpdatesManifest GetBestManifest()
        {
            // The bundled fallback can itself be null when the file is missing or unreadable.
            return _cachedWeb ?? GetManifest();
        }

        /// <summary>
        /// Fetches the manifest from ManifestUrl. Returns null on any failure so the
        /// caller can fall through to the bundled copy.
        /// </summary>
        public UpdatesManifest GetManifestFromWeb()
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(ManifestUrl);
                req.Method = "GET";
                req.Timeout = TimeoutMs;
                req.ReadWriteTimeout = TimeoutMs;
                req.UserAgent = "RenvaRix-Updates";

                string json;
                // GetResponse throws for error statuses such as 404, which lands in the catch. The
                // OK check still rejects other success codes such as 204.
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    if (resp.StatusCode != HttpStatusCode.OK) return null;
                    using (var sr = new StreamReader(resp.GetResponseStream()))
                        json = sr.ReadToEnd();
                }

                if (string.IsNullOrWhiteSpace(json)) return null;
                // Rejects bodies that are not a JSON object, such as an HTML page served with
                // status 200, before parsing.
                if (!json.TrimStart().StartsWith("{")) return null;

                var parsed = Parse(json);
                // A manifest without "latest" counts as a failed fetch, so the caller uses the
                // bundled copy instead.
                return (parsed != null && !string.IsNullOrEmpty(parsed.Latest)) ? parsed : null;
            }
            catch { return null; }
        }

        public UpdatesManifest GetManifest()
        {
            try
            {
                // The bundled file sits beside this assembly. Location is empty for assemblies
                // loaded from bytes, hence the check below.
                var here = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(here)) return null;
                var path = Path.Combine(here, "Resources", "Updates", "updates.json");
                if (!File.Exists(path)) return null;
                // Unlike the web path, the bundled copy is returned even when "latest" is missing.
                return Parse(File.ReadAllText(path));
            }
            catch { return null; }
        }

        public bool IsUpdateAvailable(UpdatesManifest manifest)
        {
            try
            {
                if (manifest == null || string.IsNullOrEmpty(manifest.Latest)) return false;
                Version latest;
                // A "latest" that Version cannot parse, such as "2.0-beta", reports no update
                // rather than throwing.
                if (!Version.TryParse(manifest.Latest, out latest)) return false;
                return latest > InstalledVersion;
            }
            catch { return false; }
        }

        /// <summary>
        /// Parse exceptions propagate from here. Both callers catch them and return null.
        /// </summary>
        private static UpdatesManifest Parse(string json)
        {
            var root = JsonHelper.ParseObject(json);
            var m = new UpdatesManifest
            {
                Product                  = JsonHelper.GetStr(root, "product"),
                Latest                   = JsonHelper.GetStr(root, "latest"),
                DownloadUrl              = JsonHelper.GetStr(root, "downloadUrl"),
                MinimumSupportedVersion  = JsonHelper.GetStr(root, "minimumSupportedVersion"),
                Releases                 = new List<Release>()
            };
            var releases = JsonHelper.GetArr(root, "releases");
            if (releases != null)
            {
                foreach (var item in releases)
                {
                    // Array entries that are not JSON objects are skipped rather than becoming
                    // empty releases.
                    var r = item as IDictionary<string, object>;
                    if (r == null) continue;

                    var rel = new Release
                    {
                        Version   = JsonHelper.GetStr(r, "version"),
                        Date      = JsonHelper.GetStr(r, "date"),
                        Channel   = JsonHelper.GetStr(r, "channel"),
                        Title     = JsonHelper.GetStr(r, "title"),
                        Highlights = ToStringList(JsonHelper.GetArr(r, "highlights"))
                    };

                    var changes = JsonHelper.GetObj(r, "changes");
                    if (changes != null)
                    {
                        rel.Changes = new ReleaseChanges
                        {
                            Added    = ToStringList(JsonHelper.GetArr(changes, "added")),
                            Improved = ToStringList(JsonHelper.GetArr(changes, "improved")),
                            Fixed    = ToStringList(JsonHelper.GetArr(changes, "fixed"))
                        };
                    }
                    m.Releases.Add(rel);
                }
            }
            return m;
        }

        /// <summary>
        /// Null items are dropped and non-string items such as numbers are kept through ToString. A
        /// missing array gives an empty list, never null.
        /// </summary>
        private static List<string> ToStringList(List<object> arr)
        {
            var result = new List<string>();
            if (arr == null) return result;
            foreach (var o in arr)
            {
                var s = o as string;
                if (s != null) result.Add(s);
                else if (o != null) result.Add(o.ToString());
            }
            return result;
        }
    }
}
