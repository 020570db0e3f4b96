using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using RenvaRix.Core.Models;

namespace RenvaRix.Core.Schedules
{
    /// <summary>
    /// Collapses a stack of per-host-bar <see cref="RebarOutput"/> rows into one
    /// row per unique (member × barMark × shape × dims × dia × grade × radius × count)
    /// combination. The returned <see cref="CollapsedScheduleRow.PartitionCount"/>
    /// records how many rows contributed, and
    /// <see cref="CollapsedScheduleRow.BarsPerMember"/> carries the rows' shared
    /// <see cref="RebarDefinition.Count"/>.
    /// </summary>
    public static class RebarOutputCollapser
    {
        /// <summary>
        /// Rename close-cousin geometries that ended up sharing a variable-length
        /// bar mark so each distinct geometry becomes its own BBS line.
        ///
        /// Bars whose mark ends in a variable-length suffix are grouped by mark.
        /// When a mark holds more than one geometry cluster, the bars of every
        /// cluster get the mark <c>{mark}-1</c>, <c>{mark}-2</c>, ... in order
        /// of ascending summed dimensions.
        /// </summary>
        /// <remarks>
        /// Skipped when:
        /// <list type="bullet">
        ///   <item>The output is null or empty.</item>
        ///   <item>Only one geometry cluster exists per mark.</item>
        /// </list>
        /// Geometry comparison rounds each dim to the nearest 5 mm.
        /// </remarks>
        public static void UniquifyVariableMarks(RebarOutput output)
        {
            if (output?.Bars == null || output.Bars.Count == 0) return;

            // Round to nearest 5 mm so geometry equality tolerates
            // sub-millimetre precision differences that would otherwise
            // split two visually-identical clusters.
            static int R(double v) => (int)Math.Round(v / 5.0) * 5;
            static string GeoKey(RebarDefinition b) =>
                $"{b.ShapeCode}|{R(b.A)}|{R(b.B)}|{R(b.C)}|{R(b.D)}|{R(b.E)}|{(int)b.Diameter}|{b.Grade}";

            // Iterate one mark group at a time so each rename operates only
            // on bars that actually share a mark.
            foreach (var group in output.Bars
                .Where(b => b != null && IsVariableMark(b.BarMark))
                .GroupBy(b => b.BarMark)
                .ToList())
            {
                var byGeo = new Dictionary<string, List<RebarDefinition>>();
                foreach (var b in group)
                {
                    var k = GeoKey(b);
                    if (!byGeo.TryGetValue(k, out var lst))
                    {
                        lst = new List<RebarDefinition>();
                        byGeo[k] = lst;
                    }
                    lst.Add(b);
                }
                if (byGeo.Count < 2) continue;

                // Sort clusters by the representative's summed dimensions so
                // the numbering stays stable from run to run.
                var ordered = byGeo.Values
                    .OrderBy(lst => lst[0].A + lst[0].B + lst[0].C + lst[0].D + lst[0].E)
                    .ToList();

                for (int i = 0; i < ordered.Count; i++)
                {
                    foreach (var b in ordered[i])
                        b.BarMark = $"{b.BarMark}-{i + 1}";
                }
            }
        }

        /// <summary>
        /// True for the variable-length bar mark suffixes:
        /// <c>-s</c> (slab), <c>-RAKE</c> (rake), <c>-t</c> (tail).
        /// </summary>
        internal static bool IsVariableMark(string m) =>
            !string.IsNullOrEmpty(m) &&
            (m.EndsWith("-s")
              || m.EndsWith("-RAKE")
              || m.EndsWith("-t"));

        /// <summary>
        /// Matches the trailing <c>[#NNNNNN]</c> HostID suffix on per-host-unique
        /// BarMark values (e.g. <c>"S0-s [#974990]"</c>).
        /// <see cref="StripHostIdSuffix"/> strips it so the same physical mark
        /// yields the same key across host bars.
        /// </summary>
        private static readonly Regex _hostIdSuffix =
            new(@"\s*\[#\d+\]\s*$", RegexOptions.Compiled);

        /// <summary>
        /// Removes the <c>[#NNNNNN]</c> HostID suffix from a bar mark.
        /// Returns the input unchanged when no suffix is present.
        /// </summary>
        public static string StripHostIdSuffix(string mark)
        {
            if (string.IsNullOrEmpty(mark)) return mark ?? string.Empty;
            return _hostIdSuffix.Replace(mark, "").Trim();
        }

        /// <summary>
        /// Stable identity key for collapse grouping. Captures every field
        /// that distinguishes one physical bar line from another, except the
        /// host-id bookkeeping we accumulate in <see cref="CollapsedScheduleRow.HostIds"/>.
        /// </summary>
        private static string IdentityKey(string memberMark, RebarDefinition b)
        {
            // Round A/B/C/D/E, BendRadius and CuttingLength to the nearest mm so
            // floating-point noise doesn't accidentally split otherwise-identical bars.
            int r(double v) => (int)Math.Round(v);
            // Strip any [#NNNNNN] HostID suffix so per-host distinct identities
            // don't bypass the (Mark, Shape, Dims ...) collapse and emit one
            // BBS row per host bar.
            var bareMark = StripHostIdSuffix(b.BarMark ?? string.Empty);
            return string.Join("|", new object[]
            {
                memberMark ?? string.Empty,
                bareMark,
                ((int)b.Diameter).ToString(),
                b.Grade.ToString(),
                b.ShapeCode ?? string.Empty,
                b.DeclaredDims ?? string.Empty,
                r(b.A), r(b.B), r(b.C), r(b.D), r(b.E), r(b.BendRadius),
                r(b.CuttingLength), b.Count,
            });
        }

        /// <summary>
        /// Collapse identical-geometry, same-count rows of a flat list of <see cref="RebarOutput"/>
        /// rows, per member, into a single entry whose
        /// <see cref="CollapsedScheduleRow.PartitionCount"/> counts the contributing
        /// rows. The member mark is kept on the
        /// <see cref="CollapsedScheduleRow.MemberMark"/> field; rows appear in the
        /// order they were first seen.
        /// </summary>
        public static List<CollapsedScheduleRow> Collapse(IList<RebarOutput> outputs)
        {
            var result = new List<CollapsedScheduleRow>();
            if (outputs == null || outputs.Count == 0) return result;

            // Single pass — collapse identical (member × mark × geometry) rows.
            var seen = new Dictionary<string, CollapsedScheduleRow>(StringComparer.Ordinal);

            foreach (var output in outputs)
            {
                if (output?.Bars == null) continue;
                var member = output.MemberMark ?? string.Empty;
                // The source HostID is encoded into BarMark as
                // "[#NNNNNN]" — capture it here once per output so we can
                // populate CollapsedScheduleRow.HostIds.
                var hostId = TryExtractHostId(output.Bars);
                foreach (var b in output.Bars)
                {
                    var key = IdentityKey(member, b);
                    if (seen.TryGetValue(key, out var existing))
                    {
                        existing.PartitionCount += 1;
                        if (hostId > 0) existing.HostIds.Add(hostId);
                        continue;
                    }
                    var collapsed = new CollapsedScheduleRow
                    {
                        MemberMark      = member,
                        BarMark        = StripHostIdSuffix(b.BarMark ?? string.Empty),
                        ShapeCode      = b.ShapeCode ?? string.Empty,
                        PartitionCount = 1,
                        BarsPerMember  = b.Count,
                        Diameter       = b.Diameter,
                        Grade          = b.Grade,
                        CuttingLength  = b.CuttingLength,
                        A              = b.A,
                        B              = b.B,
                        C              = b.C,
                        D              = b.D,
                        E              = b.E,
                        DeclaredDims   = b.DeclaredDims ?? string.Empty,
                        BendRadius     = b.BendRadius,
                    };
                    if (hostId > 0) collapsed.HostIds.Add(hostId);
                    seen[key]   = collapsed;
                    result.Add(collapsed);
                }
            }

            return result;
        }

        /// <summary>
        /// Pull a HostID out of the <c>[#NNNNNN]</c> suffix on per-host barmarks.
        /// 0 if the bars don't carry one. Looks at the first bar with a parseable suffix.
        /// </summary>
        private static long TryExtractHostId(IList<RebarDefinition> bars)
        {
            if (bars == null) return 0;
            foreach (var b in bars)
            {
                if (b == null) continue;
                var m = Regex.Match(b.BarMark ?? string.Empty, @"\[#(\d+)\]");
                if (m.Success && long.TryParse(m.Groups[1].Value, out var id))
                    return id;
            }
            return 0;
        }
    }
}
