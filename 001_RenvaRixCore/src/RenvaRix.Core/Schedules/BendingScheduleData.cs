using System;
using System.Collections.Generic;
using System.Linq;
using RenvaRix.Core.Models;

namespace RenvaRix.Core.Schedules
{
    /// <summary>
    /// Complete Bar Bending Schedule dataset, ready for the exporter: project
    /// metadata, the prepared-by block, the members with their rows, design
    /// notes and code references, plus derived totals for the Master Schedule.
    /// </summary>
    public class BendingScheduleData
    {
        // ══════════════════════════════════════════════════════════════════
        // PROJECT METADATA
        // ══════════════════════════════════════════════════════════════════

        /// <summary>Project name.</summary>
        public string ProjectName   { get; set; } = string.Empty;
        /// <summary>REF / DRAWING NO.</summary>
        public string DrawingNumber { get; set; } = string.Empty;
        /// <summary>SHEET / TITLE.</summary>
        public string SheetNumber   { get; set; } = string.Empty;
        /// <summary>Revision label; empty when unknown.</summary>
        public string Revision      { get; set; } = string.Empty;
        /// <summary>SHEET / DISCIPLINE.</summary>
        public string Section       { get; set; } = "Bar Bending Schedule";
        /// <summary>Level label.</summary>
        public string Level         { get; set; } = string.Empty;

        // ══════════════════════════════════════════════════════════════════
        // PREPARED-BY BLOCK
        // ══════════════════════════════════════════════════════════════════

        /// <summary>PREPARED BY name; empty when not supplied.</summary>
        public string PreparedBy { get; set; } = string.Empty;
        /// <summary>CHECKED BY name — see <see cref="PreparedBy"/>.</summary>
        public string CheckedBy  { get; set; } = string.Empty;
        /// <summary>Document date — defaults to now.</summary>
        public DateTime Date     { get; set; } = DateTime.Now;
        /// <summary>ACTIVE CODE label printed under the prepared-by block.</summary>
        public string ActiveCode { get; set; } = "SANS 51992-1";

        // ══════════════════════════════════════════════════════════════════
        // SCHEDULE CONTENT
        // ══════════════════════════════════════════════════════════════════

        /// <summary>Members / columns in elevation order.</summary>
        public List<BendingScheduleMember> Members { get; } = new List<BendingScheduleMember>();

        /// <summary>Free-text design notes.</summary>
        public List<string> DesignNotes { get; } = new List<string>();

        /// <summary>Code clauses referenced.</summary>
        public List<string> CodeReferences { get; } = new List<string>();

        /// <summary>Latest revision date; null when unknown.</summary>
        public DateTime? LastRevisedDate { get; set; }

        // ══════════════════════════════════════════════════════════════════
        // DERIVED VALUES (Master Schedule footer + per-diameter masses)
        // ══════════════════════════════════════════════════════════════════

        /// <summary>All bar definitions across every member, flattened (for totals).</summary>
        public IEnumerable<BendingScheduleRow> AllRows =>
            Members.SelectMany(m => m.Rows);

        /// <summary>Total steel mass for the entire schedule.</summary>
        public double TotalMassKg => Members.Sum(m => m.SubtotalMassKg);

        /// <summary>Total bar count for the entire schedule.</summary>
        public int TotalBarCount => Members.Sum(m => m.SubtotalBarCount);

        /// <summary>Mass per diameter.</summary>
        public IDictionary<int, double> MassByDiameter()
        {
            // Keys are diameters in mm. With no members, or members with no rows, the result is an
            // empty dictionary.
            var result = new Dictionary<int, double>();
            foreach (var row in AllRows)
            {
                // Each key is seeded with 0 first, because reading a missing key through the
                // indexer throws before += can add to it.
                if (!result.ContainsKey(row.DiameterMm)) result[row.DiameterMm] = 0;
                result[row.DiameterMm] += row.TotalMassKg;
            }
            return result;
        }

        /// <summary>
        /// Mass per Bar Type, ordered by descending diameter; within the same
        /// diameter Y450 (tag "Y") comes first, then R250 (tag "R"), then
        /// B500B (tag "B").
        ///
        /// Returned as a list of key/weight pairs (rather than a dictionary)
        /// so the consuming layer can colour-and-stack them in a specific
        /// order without re-sorting.
        /// </summary>
        public IList<KeyValuePair<string, double>> MassByBarType()
        {
            // Ordinal comparison, so labels that differ only in case become separate entries.
            var byType = new Dictionary<string, double>(StringComparer.Ordinal);
            // Rank and diameter come from the first row seen for each key. Later rows that share
            // an explicit label but differ in grade or diameter do not change where that label
            // sorts.
            var meta = new Dictionary<string, (int gradeRank, int dia)>(StringComparer.Ordinal);
            foreach (var row in AllRows)
            {
                // An explicit BarTypeLabel wins. A null or empty label falls back to the derived
                // one, e.g. Y450 at 12 mm gives "Y12".
                var key = string.IsNullOrEmpty(row.BarTypeLabel)
                        ? BarTypeLabelFor(row.Grade, row.DiameterMm)
                        : row.BarTypeLabel;
                if (!byType.ContainsKey(key))
                {
                    byType[key] = 0;
                    meta[key] = (GradeRank(row.Grade), row.DiameterMm);
                }
                byType[key] += row.TotalMassKg;
            }
            // List.Sort is not stable. Entries with equal diameter and equal rank, such as two
            // unknown-grade labels, have no fixed relative order.
            var ordered = new List<KeyValuePair<string, double>>(byType);
            ordered.Sort((a, b) =>
            {
                var (gaRank, dia) = meta[a.Key];
                var (gbRank, diaB) = meta[b.Key];
                // Group by size first, largest diameter first, so bars of the
                // same size sit together. Within the same diameter, fall back
                // to the Y > R > B rank.
                int dc = diaB.CompareTo(dia);
                // Ties are broken by ascending rank: Y (0), then R (1), then B (2), with unknown
                // grades (99) last. For example, Y16, R16, B16 and Y12 come out in that order.
                return dc != 0 ? dc : gaRank.CompareTo(gbRank);
            });
            return ordered;
        }

        /// <summary>Bar-type label, e.g. "Y12", "B16", "R20".</summary>
        public static string BarTypeLabelFor(SteelGrade grade, int diameterMm)
        {
            // Unknown grades still get a label, such as "?12". All unknown grades at one diameter
            // therefore share a key.
            char tag = grade switch
            {
                SteelGrade.Y450  => 'Y',
                SteelGrade.B500B => 'B',
                SteelGrade.R250  => 'R',
                _                => '?',
            };
            // The diameter is written without padding: 8 mm gives "Y8" and 16 mm gives "Y16".
            return $"{tag}{diameterMm}";
        }

        /// <summary>Bar-type ordering priority: Y first, then R, then B.</summary>
        private static int GradeRank(SteelGrade g) => g switch
        {
            SteelGrade.Y450  => 0,
            SteelGrade.R250  => 1,
            SteelGrade.B500B => 2,
            _                => 99,
        };
    }
}
