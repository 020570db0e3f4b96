using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using RenvaRix.Core;

namespace RenvaRix.Legal
{
    /// <summary>
    /// Local audit trail of the user's acceptance of the current legal document set.
    /// Persisted as JSON under %LOCALAPPDATA%\SimbiRebar\RebarAddin\acceptance.json.
    /// </summary>
    public class AcceptanceRecord
    {
        /// <summary>Identity of the person who accepted ("user@MachineName").</summary>
        public string UserId { get; set; }

        /// <summary>UTC timestamp when the user clicked Accept.</summary>
        public DateTime AcceptedAt { get; set; }

        /// <summary>doc_key ("disclaimer" / "eula" / "privacyPolicy") -> version string.</summary>
        public Dictionary<string, string> AcceptedVersions { get; set; } = new Dictionary<string, string>();

        /// <summary>Add-in version that was running at acceptance time.</summary>
        public string AddinVersion { get; set; }

        /// <summary>Local computer name (Environment.MachineName).</summary>
        public string MachineName { get; set; }

        /// <summary>Local IPv4 address of the machine (best-effort, may be null).</summary>
        public string IpAddress { get; set; }

        /// <summary>
        /// Prior acceptance records, oldest first. Entries are written without their own
        /// nested History. Empty on first acceptance.
        /// </summary>
        public List<AcceptanceRecord> History { get; set; } = new List<AcceptanceRecord>();

        /// <summary>
        /// The folder is LocalApplicationData\RenvaRix\RebarAddin. LocalApplicationData is per
        /// Windows user, so each profile keeps its own record.
        /// </summary>
        static string StoreFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                         "RenvaRix", "RebarAddin");

        static string StorePath => Path.Combine(StoreFolder, "acceptance.json");

        /// <summary>Loads the current acceptance record, or null if none exists / parsing fails.</summary>
        public static AcceptanceRecord LoadOrNull()
        {
            // A missing file means no acceptance yet, and the gate then shows the dialog with
            // first-launch wording.
            if (!File.Exists(StorePath)) return null;
            // Any read or parse failure also returns null. A damaged file is then treated like a
            // first launch, and the next Save replaces it with an empty History.
            try
            {
                var json = File.ReadAllText(StorePath);
                var obj = JsonHelper.ParseObject(json);
                return FromDict(obj);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Persists this record to disk, creating the directory if needed.</summary>
        public void Save()
        {
            Directory.CreateDirectory(StoreFolder);
            File.WriteAllText(StorePath, ToJson(this, 0));
        }

        /// <summary>
        /// True when every doc_key's version in this record matches the corresponding field
        /// in the supplied manifest. Used by the startup gate to decide whether re-acceptance
        /// is required.
        /// </summary>
        public bool MatchesManifest(LegalManifest manifest)
        {
            if (AcceptedVersions == null || manifest == null) return false;
            string d, e, p;
            // Each key is compared by exact string equality, so "1.0" against "1.00" counts as a
            // new version and forces re-acceptance. A missing key also fails the match.
            return AcceptedVersions.TryGetValue("disclaimer", out d) && d == manifest.Disclaimer
                && AcceptedVersions.TryGetValue("eula", out e) && e == manifest.Eula
                && AcceptedVersions.TryGetValue("privacyPolicy", out p) && p == manifest.PrivacyPolicy;
        }

        /// <summary>Returns the first IPv4 address of this machine, or null on failure.</summary>
        public static string GetLocalIpAddress()
        {
            try
            {
                // Only the first IPv4 address in resolver order is kept. A host with only IPv6
                // addresses records null.
                var entry = Dns.GetHostEntry(Dns.GetHostName());
                foreach (var addr in entry.AddressList)
                {
                    if (addr.AddressFamily == AddressFamily.InterNetwork)
                        return addr.ToString();
                }
            }
            catch
            {
                // Network resolution may fail offline; record may carry a null IP.
            }
            return null;
        }

        // -------------------------------------------------- hand-rolled JSON (de)serialization

        private static AcceptanceRecord FromDict(IDictionary<string, object> o)
        {
            if (o == null) return null;
            // Missing fields keep their defaults rather than failing the whole load.
            var r = new AcceptanceRecord
            {
                UserId = JsonHelper.GetStr(o, "UserId"),
                AddinVersion = JsonHelper.GetStr(o, "AddinVersion"),
                MachineName = JsonHelper.GetStr(o, "MachineName"),
                IpAddress = JsonHelper.GetStr(o, "IpAddress")
            };
            var ts = JsonHelper.GetStr(o, "AcceptedAt");
            if (!string.IsNullOrEmpty(ts))
            {
                DateTime parsed;
                // AdjustToUniversal returns a Utc-kind value, so the ToUniversalTime call in
                // WriteRecord does not shift it again on the next save. An unparsable value leaves
                // AcceptedAt at its default.
                if (DateTime.TryParse(ts, CultureInfo.InvariantCulture,
                                      DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                                      out parsed))
                    r.AcceptedAt = parsed;
            }

            var versions = JsonHelper.GetObj(o, "AcceptedVersions");
            if (versions != null)
            {
                foreach (var kv in versions)
                {
                    // Non-string JSON values are kept as their text form. Null values are dropped,
                    // so such a key can never match a manifest version.
                    var val = kv.Value as string ?? kv.Value?.ToString();
                    if (val != null) r.AcceptedVersions[kv.Key] = val;
                }
            }

            var hist = JsonHelper.GetArr(o, "History");
            if (hist != null)
            {
                foreach (var item in hist)
                {
                    // Array items that are not objects are skipped instead of failing the load.
                    if (item is IDictionary<string, object> hd)
                    {
                        var prev = FromDict(hd);
                        if (prev != null) r.History.Add(prev);
                    }
                }
            }
            return r;
        }

        internal static string ToJson(AcceptanceRecord r, int indent)
        {
            var sb = new StringBuilder();
            WriteRecord(sb, r, indent, includeHistory: true);
            return sb.ToString();
        }

        // History entries are serialized WITHOUT their own nested History to avoid ballooning.
        private static void WriteRecord(StringBuilder sb, AcceptanceRecord r, int indent, bool includeHistory)
        {
            // Each level indents two more spaces. At indent 0 the braces sit at column 0 and the
            // fields at column 2. History entries use indent + 2, so their braces sit at column 4
            // and their fields at column 6, inside the "History" array.
            string pad = new string(' ', indent * 2);
            string pad2 = new string(' ', (indent + 1) * 2);
            sb.Append(pad).Append("{\n");
            sb.Append(pad2).Append("\"UserId\": ").Append(JsonHelper.Escape(r.UserId)).Append(",\n");
            // The time is written to whole seconds with a literal Z, so a time of 12:30:45.678 UTC
            // is stored as 12:30:45Z. Sub-second precision does not survive a save and reload.
            sb.Append(pad2).Append("\"AcceptedAt\": ")
              .Append(JsonHelper.Escape(r.AcceptedAt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)))
              .Append(",\n");
            sb.Append(pad2).Append("\"AcceptedVersions\": {");
            if (r.AcceptedVersions != null && r.AcceptedVersions.Count > 0)
            {
                sb.Append("\n");
                int n = 0;
                foreach (var kv in r.AcceptedVersions)
                {
                    sb.Append(pad2).Append("  ").Append(JsonHelper.Escape(kv.Key))
                      .Append(": ").Append(JsonHelper.Escape(kv.Value));
                    // Every entry except the last gets a trailing comma. An empty dictionary is
                    // written as {}.
                    if (++n < r.AcceptedVersions.Count) sb.Append(",");
                    sb.Append("\n");
                }
                sb.Append(pad2);
            }
            sb.Append("},\n");
            sb.Append(pad2).Append("\"AddinVersion\": ").Append(JsonHelper.Escape(r.AddinVersion)).Append(",\n");
            sb.Append(pad2).Append("\"MachineName\": ").Append(JsonHelper.Escape(r.MachineName)).Append(",\n");
            sb.Append(pad2).Append("\"IpAddress\": ").Append(JsonHelper.Escape(r.IpAddress));
            // Without history the object ends right after IpAddress with no trailing comma, which
            // keeps each nested entry valid JSON.
            if (includeHistory)
            {
                sb.Append(",\n");
                sb.Append(pad2).Append("\"History\": [");
                if (r.History != null && r.History.Count > 0)
                {
                    sb.Append("\n");
                    for (int i = 0; i < r.History.Count; i++)
                    {
                        WriteRecord(sb, r.History[i], indent + 2, includeHistory: false);
                        if (i < r.History.Count - 1) sb.Append(",");
                        sb.Append("\n");
                    }
                    sb.Append(pad2);
                }
                sb.Append("]");
            }
            sb.Append("\n").Append(pad).Append("}");
        }
    }
}
