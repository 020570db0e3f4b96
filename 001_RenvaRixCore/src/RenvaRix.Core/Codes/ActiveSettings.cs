using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace RenvaRix.Core.Codes
{
    /// <summary>
    /// Process-wide active design-code choice, plus a few user-editable
    /// clause-detail overrides (cover lookup tables, default concrete
    /// grade, exposure class).
    ///
    /// Persistence: <see cref="SaveDefaults"/> / <see cref="LoadDefaults"/>
    /// round-trip the user-editable parameters to/from JSON at
    /// <c>%LOCALAPPDATA%\SimbiRebar\RebarAddin\project-defaults.json</c>.
    /// </summary>
    public static class ActiveSettings
    {
        /// <summary>
        /// The file sits under the per-user local application data folder, so each Windows user
        /// keeps separate defaults.
        /// </summary>
        private static readonly string DefaultsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RenvaRix", "RebarAddin", "project-defaults.json");

        /// <summary>
        /// This flag is set before any disk access in LoadDefaults. A load that throws or finds no
        /// file is therefore not retried later in the same process.
        /// </summary>
        private static bool _defaultsLoaded;

        public static DesignCodeId DesignCode { get; set; } = DesignCodeId.Sans10100;

        // Cover table: beam=column=35 mm, slab=35, wall=35, foundation=50
        public static double CoverBeamMm { get; set; } = 35.0;
        public static double CoverColumnMm { get; set; } = 35.0;
        public static double CoverSlabMm { get; set; } = 35.0;
        public static double CoverWallMm { get; set; } = 35.0;
        public static double CoverFoundationMm { get; set; } = 50.0;
        /// <summary>Foundation/footing BOTTOM cover.</summary>
        public static double CoverFoundationBottomMm { get; set; } = 75.0;

        public static string DefaultConcrete { get; set; } = "C30/37";
        public static string DefaultGrade { get; set; } = "Y450";
        public static string DefaultExposure { get; set; } = "XC1";

        /// <summary>
        /// Returns the configured cover (mm) for the given element
        /// type, or <paramref name="fallback"/> on unknown type.
        /// </summary>
        public static double CoverForType(string? elementType, double fallback)
        {
            if (string.IsNullOrWhiteSpace(elementType)) return fallback;
            // Matching ignores case and surrounding whitespace, so " Beam " and "BEAM" both
            // resolve to CoverBeamMm. The foundation bottom cover is not reachable here; callers
            // read CoverFoundationBottomMm directly.
            double has = elementType.Trim().ToLowerInvariant() switch
            {
                "beam" => CoverBeamMm,
                "column" => CoverColumnMm,
                "slab" => CoverSlabMm,
                "wall" => CoverWallMm,
                "foundation" => CoverFoundationMm,
                _ => 0.0,
            };
            // Unknown types map to 0. A configured cover of zero or less also returns the
            // fallback, so a cleared setting never yields zero cover.
            return has > 0 ? has : fallback;
        }

        /// <summary>
        /// Load defaults from disk if not already loaded this process.
        /// Safe to call many times — only the first call does work.
        /// Resilient to missing/corrupt JSON: keeps hard-coded defaults.
        /// </summary>
        public static void LoadDefaults()
        {
            if (_defaultsLoaded) return;
            _defaultsLoaded = true;
            try
            {
                if (!File.Exists(DefaultsPath)) return;
                string json = File.ReadAllText(DefaultsPath);
                var dict = JsonHelper.ParseObject(json);
                // A key that is absent or does not parse keeps its current value on its own,
                // without failing the rest of the load.
                if (dict == null) return;
                CoverBeamMm = GetD(dict, "CoverBeamMm", CoverBeamMm);
                CoverColumnMm = GetD(dict, "CoverColumnMm", CoverColumnMm);
                CoverSlabMm = GetD(dict, "CoverSlabMm", CoverSlabMm);
                CoverWallMm = GetD(dict, "CoverWallMm", CoverWallMm);
                CoverFoundationMm = GetD(dict, "CoverFoundationMm", CoverFoundationMm);
                CoverFoundationBottomMm = GetD(dict, "CoverFoundationBottomMm", CoverFoundationBottomMm);
                DefaultConcrete = GetS(dict, "DefaultConcrete", DefaultConcrete);
                DefaultGrade = GetS(dict, "DefaultGrade", DefaultGrade);
                DefaultExposure = GetS(dict, "DefaultExposure", DefaultExposure);
            }
            catch
            {
                // Soft-fail — keep defaults.
            }
        }

        /// <summary>
        /// Persist the current values to disk. Cheap; safe to call on every
        /// change of any user-editable parameter.
        /// </summary>
        public static void SaveDefaults()
        {
            try
            {
                string? dir = Path.GetDirectoryName(DefaultsPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var sb = new System.Text.StringBuilder();
                // The JSON is built by hand. The last entry has no trailing comma, so a new key
                // must go before DefaultExposure, or the comma must be moved.
                sb.Append("{\n");
                sb.Append("  \"CoverBeamMm\": ").Append(D(CoverBeamMm)).Append(",\n");
                sb.Append("  \"CoverColumnMm\": ").Append(D(CoverColumnMm)).Append(",\n");
                sb.Append("  \"CoverSlabMm\": ").Append(D(CoverSlabMm)).Append(",\n");
                sb.Append("  \"CoverWallMm\": ").Append(D(CoverWallMm)).Append(",\n");
                sb.Append("  \"CoverFoundationMm\": ").Append(D(CoverFoundationMm)).Append(",\n");
                sb.Append("  \"CoverFoundationBottomMm\": ").Append(D(CoverFoundationBottomMm)).Append(",\n");
                sb.Append("  \"DefaultConcrete\": ").Append(JsonHelper.Escape(DefaultConcrete)).Append(",\n");
                sb.Append("  \"DefaultGrade\": ").Append(JsonHelper.Escape(DefaultGrade)).Append(",\n");
                sb.Append("  \"DefaultExposure\": ").Append(JsonHelper.Escape(DefaultExposure)).Append("\n");
                sb.Append("}\n");
                File.WriteAllText(DefaultsPath, sb.ToString());
            }
            catch
            {
                // Soft-fail — UI keeps working even if disk write fails.
            }
        }

        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator. For example, 37.5 is written as
        /// "37.5" even under a comma-decimal locale, which matches the invariant parse in GetD.
        /// </summary>
        static string D(double d) => d.ToString(CultureInfo.InvariantCulture);
        static double GetD(IDictionary<string, object?> d, string k, double cur)
        {
            if (d.TryGetValue(k, out object? v) && v != null
                && double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture),
                    NumberStyles.Any, CultureInfo.InvariantCulture, out double p))
                return p;
            return cur;
        }
        static string GetS(IDictionary<string, object?> d, string k, string cur)
        {
            if (d.TryGetValue(k, out object? v) && v != null)
                return Convert.ToString(v) ?? cur;
            return cur;
        }

        /// <summary>Map a UI combo label into the enum.</summary>
        public static DesignCodeId Parse(string? uiLabel)
        {
            if (string.IsNullOrWhiteSpace(uiLabel)) return DesignCodeId.Sans10100;
            string s = uiLabel!.ToLowerInvariant();
            // Order matters here. "51992" is tested before "10100", so a label containing both
            // maps to Sans51992. Empty or unrecognised labels fall back to Sans10100.
            if (s.Contains("51992")) return DesignCodeId.Sans51992;
            if (s.Contains("10100")) return DesignCodeId.Sans10100;
            if (s.Contains("8666")) return DesignCodeId.Bs8666;
            if (s.Contains("ec2") || s.Contains("eurocode")) return DesignCodeId.Eurocode2;
            if (s.Contains("aci") || s.Contains("318")) return DesignCodeId.Aci318;
            return DesignCodeId.Sans10100;
        }
    }
}
