using System.IO;
using System.Reflection;
using RenvaRix.Core;

namespace RenvaRix.Legal
{
    /// <summary>
    /// Loads the bundled <c>Resources/Legal/Versions.json</c> shipped alongside the add-in
    /// DLL. This file is the single source of truth for the current Disclaimer / EULA /
    /// Privacy Policy versions and their last-updated date; change it to roll out new
    /// document editions, which in turn forces re-acceptance on every user's next launch.
    /// </summary>
    public class LegalManifest
    {
        /// <summary>Version of <c>Disclaimer.rtf</c>. Example: "1.0".</summary>
        public string Disclaimer { get; set; }

        /// <summary>Version of <c>EULA.rtf</c>. Example: "1.0".</summary>
        public string Eula { get; set; }

        /// <summary>Version of <c>PrivacyPolicy.rtf</c>. Example: "1.0".</summary>
        public string PrivacyPolicy { get; set; }

        /// <summary>Date the bundled documents were last revised.</summary>
        public string LastUpdated { get; set; }

        /// <summary>Reads and parses <c>Versions.json</c>. Throws if the file is missing or malformed.</summary>
        public static LegalManifest Load()
        {
            // The manifest and LegalFolder both resolve from this DLL's own folder. Versions.json
            // and the .rtf files must therefore ship together under Resources\Legal beside it.
            var addinDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var path = Path.Combine(addinDir, "Resources", "Legal", "Versions.json");
            if (!File.Exists(path))
                throw new FileNotFoundException("Legal version manifest not found. Ensure Resources/Legal/Versions.json is deployed alongside the add-in DLL.", path);

            // Any value here that differs from the version stored in the acceptance record forces
            // re-acceptance on the next gate check.
            var obj = JsonHelper.ParseObject(File.ReadAllText(path));
            return new LegalManifest
            {
                Disclaimer = JsonHelper.GetStr(obj, "disclaimer"),
                Eula = JsonHelper.GetStr(obj, "eula"),
                PrivacyPolicy = JsonHelper.GetStr(obj, "privacyPolicy"),
                LastUpdated = JsonHelper.GetStr(obj, "lastUpdated")
            };
        }

        /// <summary>
        /// Absolute path to the folder holding the .rtf documents, next to the executing
        /// add-in DLL. Used by LegalAcceptanceWindow's View buttons so nothing hardcodes a
        /// user profile path.
        /// </summary>
        public static string LegalFolder
        {
            get
            {
                // Recomputed on every access; nothing is cached.
                var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                return Path.Combine(dir, "Resources", "Legal");
            }
        }
    }
}
