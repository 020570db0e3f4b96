using System;
using System.Collections.Generic;
using RenvaRix.Core.Models;

namespace RenvaRix.Core.Schedules
{
    /// <summary>
    /// One SANS 282 shape code: its declared dimension letters and the formula that
    /// Sans282Reference.CuttingLength applies to it.
    /// </summary>
    public class Sans282Shape
    {
        public string Code { get; set; } = "";
        public string Description { get; set; } = "";
        /// <summary>
        /// SANS 282 declared-dimension string for this shape code (e.g.
        /// <c>"ABCD"</c> for 36, <c>""</c> for the straight 99 cut).
        /// </summary>
        public string DeclaredDims { get; set; } = "";
        /// <summary>
        /// Arguments in order: A, B, C, D, E, the bar diameter, then the three per-size allowances.
        /// The default returns A alone, like a straight bar.
        /// </summary>
        public Func<double, double, double, double, double, int, double, double, double, double> Length { get; set; } =
            (a, b, c, d, e, di, r, h, n) => a;
        public bool ShowsRadius { get; set; }
    }

    // SANS 282 shape table plus per-size allowances, so a shape's cutting length
    // can be computed from its declared dimensions and a bar's diameter/grade.

    public static class Sans282Reference
    {
        // Nominal bar sizes; an allowance lookup snaps to the nearest one.
        private static readonly int[] _sizes = { 6, 8, 10, 12, 16, 20, 25, 32, 40 };
        // Mild steel (R250):  (a, contact, hook), per bar size
        private static readonly Dictionary<int, (int a, int contact, int hook)> _mild = new Dictionary<int, (int, int, int)>
        {
            { 6, (100, 100, 12) },  { 8, (100, 100, 16) },  { 10, (120, 100, 20) },
            { 12, (120, 100, 24) }, { 16, (160, 100, 32) }, { 20, (200, 120, 40) },
            { 25, (260, 160, 50) }, { 32, (320, 200, 64) }, { 40, (400, 240, 80) },
        };
        // Other grades:  (a, contact, hook)
        private static readonly Dictionary<int, (int a, int contact, int hook)> _hy = new Dictionary<int, (int, int, int)>
        {
            { 6, (100, 100, 18) },  { 8, (100, 100, 24) },  { 10, (120, 100, 30) },
            { 12, (160, 100, 36) }, { 16, (200, 120, 48) }, { 20, (240, 140, 60) },
            { 25, (300, 180, 75) }, { 32, (400, 220, 96) }, { 40, (480, 260, 120) },
        };

        /// <summary>
        /// Allowances for a bar of this grade, with the diameter snapped to the
        /// nearest tabulated size. Returned as (hook, a, contact).
        /// </summary>
        public static (double hook, double a, double contact) Allowances(SteelGrade grade, int dia)
        {
            // Only R250 reads the mild table. Every other grade, including any added later, reads
            // the second table.
            var table = grade == SteelGrade.R250 ? _mild : _hy;
            // The snap keeps the first size with the smallest distance, because the test is a
            // strict "<". Examples: 14 is 2 from both 12 and 16 and snaps to 12. 28 snaps to 25. 0
            // or a negative diameter snaps to 6. 50 snaps to 40.
            int nearest = _sizes[0];
            int best = Math.Abs(dia - nearest);
            foreach (int size in _sizes)
            {
                int d = Math.Abs(dia - size);
                if (d < best) { nearest = size; best = d; }
            }
            // Both tables hold every size in _sizes, so this lookup cannot miss. The tables store
            // (a, contact, hook); the method returns (hook, a, contact).
            var (a, contact, hook) = table[nearest];
            return (hook, a, contact);
        }

        /// <summary>
        /// Ordinal and case-sensitive, so the key must match exactly. GetDeclaredDims strips
        /// prefixes and pads to two digits before it looks up.
        /// </summary>
        private static readonly Dictionary<string, Sans282Shape> _shapesByCode = new Dictionary<string, Sans282Shape>(StringComparer.Ordinal);
        static Sans282Reference()
        {
            // Uses an indexer assignment, so registering the same code twice keeps the later
            // formula.
            void R(string code, string dims, bool sr, Func<double, double, double, double, double, int, double, double, double, double> f) =>
                _shapesByCode[code] = new Sans282Shape { Code = code, DeclaredDims = dims, ShowsRadius = sr, Length = f };

            // Each L formula takes the shape's dimensions A–E, the bar diameter
            // and the three per-size allowances (r, h, n).
            R("20", "A", false, (a, b, c, d, e, di, r, h, n) => a);              // a – Straight
            R("32", "A", false, (a, b, c, d, e, di, r, h, n) => a + h);          // a + h
            R("33", "A", false, (a, b, c, d, e, di, r, h, n) => a + 2.0 * h);    // a + 2h
            R("34", "A", false, (a, b, c, d, e, di, r, h, n) => a + n);          // a + n
            R("35", "A", false, (a, b, c, d, e, di, r, h, n) => a + 2.0 * n);    // a + 2n
            R("36", "ABCD", false, (a, b, c, d, e, di, r, h, n) => a + c + e + 0.57 * (b + d) - 3.14 * di);
            R("37", "A", false, (a, b, c, d, e, di, r, h, n) => a + b - 0.5 * r - di);
            R("38", "AB", false, (a, b, c, d, e, di, r, h, n) => a + b + c - r - 2 * di);
            R("39", "AB", false, (a, b, c, d, e, di, r, h, n) => a + 0.57 * b + c - 1.57 * di);
            R("41", "ABD", false, (a, b, c, d, e, di, r, h, n) => a + b + c);
            R("42", "ABCD", false, (a, b, c, d, e, di, r, h, n) => a + b + c + n);
            R("43", "ABCD", false, (a, b, c, d, e, di, r, h, n) => a + 2 * b + c + e);
            R("45", "ABD", false, (a, b, c, d, e, di, r, h, n) => a + b + c - 0.5 * r - di);
            R("48", "ABC", false, (a, b, c, d, e, di, r, h, n) => a + b + c);
            R("49", "ABDE", false, (a, b, c, d, e, di, r, h, n) => a + b + c);
            R("51", "A", true, (a, b, c, d, e, di, r, h, n) => a + b - 0.43 * r - 1.21 * di);
            R("52", "ABC", false, (a, b, c, d, e, di, r, h, n) => a + b + c + d - 1.5 * r - 3 * di);
            R("53", "ABCD", false, (a, b, c, d, e, di, r, h, n) => a + b + c + d + e - 2 * r - 4 * di);
            R("54", "AB", false, (a, b, c, d, e, di, r, h, n) => a + b + c - r - 2 * di);
            R("55", "ABCD", false, (a, b, c, d, e, di, r, h, n) => a + b + c + d + e - 2 * r - 4 * di);
            R("60", "AB", false, (a, b, c, d, e, di, r, h, n) => 2 * (a + b + n) - 1.5 * r - 3 * di);
            R("62", "AB", false, (a, b, c, d, e, di, r, h, n) => a + c);
            R("65", "A", true, (a, b, c, d, e, di, r, h, n) => a);
            R("72", "AB", false, (a, b, c, d, e, di, r, h, n) => 2 * a + b + 2 * h - r - 2 * di);
            R("73", "ABC", false, (a, b, c, d, e, di, r, h, n) => 2 * a + b + c + n - 1.5 * r - 3 * di);
            R("74", "AB", false, (a, b, c, d, e, di, r, h, n) => 2 * a + 3 * b + 2 * n - 2 * r - 4 * di);
            R("75", "ABCDE", false, (a, b, c, d, e, di, r, h, n) => a + b + c + 2 * d + e + n - 2.5 * r - 5 * di);
            R("81", "A", true, (a, b, c, d, e, di, r, h, n) => 2 * a + r + di + 2 * h);
            R("83", "ABC", false, (a, b, c, d, e, di, r, h, n) => a + 2 * b + c + d - 2 * r - 4 * di);
            R("85", "ABC", false, (a, b, c, d, e, di, r, h, n) => a + b + 0.57 * c + d - 0.5 * r - 2.57 * di);
            R("86", "ABC", false, (a, b, c, d, e, di, r, h, n) =>
            {
                // Any non-positive A, B or C gives 0. CuttingLength then returns 0, not A.
                if (a <= 0 || b <= 0 || c <= 0) return 0;
                // c / b is the number of turns. The 1e-4 stops floating-point noise from rounding
                // an exact multiple up, so c = 1000 and b = 200 gives 5, not 6.
                double n_ = Math.Ceiling(c / b - 1e-4);   // number of turns
                // A very small c relative to b still counts as one turn.
                if (n_ < 1) n_ = 1;
                // Length of one turn of a helix with pitch B and mean diameter A minus the bar
                // diameter.
                double arc = Math.Sqrt(Math.Pow(Math.PI * (a - di), 2) + b * b);
                // The turns plus two extra flat circles. Example: A = 500, diameter 10, B = 200, C
                // = 1000 gives 5 × 1552.3 + 3078.8 = 10840.4, which the caller rounds to 10850.
                return n_ * arc + 2 * Math.PI * (a - di);
            });
            // Non-standard 99-suffixed shapes
            R("99-45", "ABC", true, (a, b, c, d, e, di, r, h, n) => a + b + c - r - 2 * di);
            R("99-38", "ABCE", true, (a, b, c, d, e, di, r, h, n) => 2 * a + 2 * b + c - 2 * r - 4 * di);
            R("99-60", "ABCD", true, (a, b, c, d, e, di, r, h, n) => 2 * a + 2 * b + c + d - 3 * r - 6 * di);
            // Straight cut
            R("99", "", false, (a, b, c, d, e, di, r, h, n) => a);
        }

        /// <summary>The shape definition for one shape code; null if the code isn't in SANS 282.</summary>
        public static Sans282Shape? Get(string? sansCode) =>
            sansCode != null && _shapesByCode.TryGetValue(sansCode, out var s) ? s : null;

        /// <summary>True if the shape code is one we know.</summary>
        public static bool Has(string? sansCode) => sansCode != null && _shapesByCode.ContainsKey(sansCode);

        /// <summary>All shapes (for listing/validation tooling).</summary>
        public static IEnumerable<Sans282Shape> All => _shapesByCode.Values;

        /// <summary>
        /// SANS 282 cutting length — shape formula with the per-size allowances, rounded
        /// up to the next 50 mm. Returns <paramref name="a"/> when the code is unknown or
        /// the diameter isn't positive, and 0 when the formula yields no length.
        /// </summary>
        public static double CuttingLength(string? sansCode, SteelGrade grade, int dia,
                                           double a = 0, double b = 0, double c = 0, double d = 0, double e = 0)
        {
            var shape = Get(sansCode);
            // An unknown code or a non-positive diameter returns A unchanged and unrounded. A null
            // code counts as unknown.
            if (shape == null || dia <= 0) return a;
            // The formulas receive these three values as r, h and n, in this order. So r is the
            // tabulated hook value, h the a value and n the contact value.
            var (hook, allowance, contact) = Allowances(grade, dia);
            double raw = shape.Length(a, b, c, d, e, dia, hook, allowance, contact);
            // Deductions can outweigh small dimensions. The result is then reported as 0, never as
            // a negative length.
            if (raw <= 0) return 0;
            // Example: 1234 becomes 1250. 1250 stays 1250. 0.1 becomes 50.
            return Math.Ceiling(raw / 50.0) * 50.0;   // round up to the next 50 mm
        }
    }

    /// <summary>
    /// Maps shape codes to their SANS 282 declared-dimension strings.
    ///
    /// Two-source lookup:
    /// <list type="number">
    ///   <item><b>Primary</b> — <see cref="Sans282Reference"/>'s shape table.</item>
    ///   <item><b>Fallback</b> — a code-default table for codes the reference
    ///   doesn't hold (e.g. 00, 67).</item>
    /// </list>
    /// Returns null when neither source knows the code.
    /// </summary>
    public static class SansShapeMetadata
    {
        /// <summary>
        /// Code-default declared-dim table — used as the fallback path inside
        /// <see cref="GetDeclaredDims"/> for codes <see cref="Sans282Reference"/>
        /// doesn't hold.
        /// </summary>
        private static readonly Dictionary<string, string> _byCode = new(StringComparer.OrdinalIgnoreCase)
        {
            {"00", ""    },
            {"20", "A"   },
            {"32", "A"   },
            {"33", "A"   },
            {"34", "A"   },
            {"35", "A"   },
            {"36", "ABCD"},
            {"37", "A"   },
            {"38", "AB"  },
            {"39", "AB"  },
            {"41", "ABD" },
            {"42", "ABCD"},
            {"43", "ABCD"},
            {"45", "ABD" },
            {"48", "ABD" },
            {"49", "ABDE"},
            {"51", "A"   },
            {"52", "ABC" },
            {"53", "ABCD"},
            {"54", "AB"  },
            {"55", "ABCD"},
            {"60", "AB"  },
            {"62", "AB"  },
            {"65", "A"   },
            {"67", "A"   },
            {"72", "AB"  },
            {"73", "ABC" },
            {"74", "AB"  },
            {"75", "ABCDE"},
            {"81", "A"   },
            {"83", "ABC" },
            {"85", "ABC" },
            {"86", "ABC" },
            {"99-38","ABCE"},
            {"99-45","ABC" },
            {"99-60","ABCD"},
            {"99",   ""    },
        };

        /// <summary>
        /// Resolves a SANS shape code to its SANS 282 declared-dimension set.
        /// Primary source is <see cref="Sans282Reference"/>; fallback is the
        /// <see cref="_byCode"/> table.
        ///
        /// Input normalisation:
        /// <list type="bullet">
        ///   <item>Strips an "SC-" or "SC" prefix.</item>
        ///   <item>Canonicalises the shape code to 2-digit form ("0" → "00").</item>
        /// </list>
        /// Returns null if the code is unknown to both sources.
        /// </summary>
        public static string? GetDeclaredDims(string? shapeCode)
        {
            // Whitespace-only input passes this check. It trims to "" and is padded to "00" below,
            // so it resolves to the "00" entry.
            if (string.IsNullOrEmpty(shapeCode)) return null;
            string trimmed = shapeCode!.Trim();
            // "SC-" is tested first; otherwise "SC-36" would leave "-36".
            if (trimmed.StartsWith("SC-", StringComparison.OrdinalIgnoreCase))
                trimmed = trimmed.Substring(3);    // drop the SC in "SC-XX"
            else if (trimmed.StartsWith("SC", StringComparison.OrdinalIgnoreCase))
                trimmed = trimmed.Substring(2);    // drop the SC in "SCXX"

            // Codes are two-digit on the SANS sheet (00-99); canonicalise here.
            string stripped = trimmed.TrimStart('0');
            // Examples: "036" becomes "36", "7" becomes "07", and "0" or "000" becomes "00". Codes
            // like "99-45" have no leading zero and pass through unchanged.
            if (stripped.Length == 0) stripped = "0";
            if (stripped.Length == 1) stripped = "0" + stripped;

            // Primary: the bundled SANS 282 reference table.
            var r = Sans282Reference.Get(stripped);
            // Every reference entry has a non-null DeclaredDims. So any code the reference holds
            // is answered here, and the fallback never overrides it.
            if (r != null && r.DeclaredDims != null) return r.DeclaredDims;

            // Fallback: code-default table; don't fabricate a declared set.
            if (_byCode.TryGetValue(stripped, out var decl)) return decl;
            // Unknown codes return null rather than a guessed set.
            return null;
        }

        /// <summary>
        /// True when <paramref name="shapeCode"/> has a known declared-dimension
        /// set and isn't the straight 99 cut.
        /// </summary>
        public static bool IsCanonical(string? shapeCode)
        {
            // Any code GetDeclaredDims cannot resolve is not canonical, including null and empty.
            var declared = GetDeclaredDims(shapeCode);
            if (declared == null) return false;
            // Strips the prefix the same way as GetDeclaredDims but does not pad. So "99", "099"
            // and "SC-99" are all caught by the test below, while "99-45" is not.
            var trimmed = (shapeCode ?? string.Empty).Trim();
            if (trimmed.StartsWith("SC-", StringComparison.OrdinalIgnoreCase))
                trimmed = trimmed.Substring(3);
            else if (trimmed.StartsWith("SC", StringComparison.OrdinalIgnoreCase))
                trimmed = trimmed.Substring(2);
            var stripped = trimmed.TrimStart('0');
            if (stripped == "99") return false;        // straight cut, no canonical shape
            return true;
        }
    }
}
