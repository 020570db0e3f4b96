/*
 * Turns a RebarOutput into a plain-text audit report: a header with member, code, timestamp and
 * counts, then audit entries grouped by clause, a bar schedule summary, and optional notes and
 * warnings. Render builds the whole document in one StringBuilder and returns it. SaveToTemp calls
 * Render, writes the text to a timestamped file in the system temp folder and returns that file's
 * path.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using RenvaRix.Core.Models;

namespace RenvaRix.Core.Codes
{
    /// <summary>
    /// Produces a side-by-side calculation audit trail showing every clause-
    /// cited formula, inputs, result, and the bar schedule — one combined
    /// document per element.
    ///
    /// Output goes to:
    ///   &lt;Temp&gt;\SimbiRebar_CalcAudit_&lt;MemberMark&gt;_&lt;stamp&gt;.txt
    ///
    /// Use case: "show me how you got this reinforcement" — open
    /// the .txt, see the formula → inputs → result chain for every code line.
    /// </summary>
    public static class CalcAuditWriter
    {
        /// <summary>Build the full audit document as a string.</summary>
        public static string Render(RebarOutput output)
        {
            var sb = new StringBuilder();
            sb.AppendLine("================================================================");
            sb.AppendLine("  RenvaRix CALCULATION AUDIT TRAIL");
            sb.AppendLine("  Member   : " + output.MemberMark);
            sb.AppendLine("  Code     : " + output.ActiveCode);
            sb.AppendLine("  Generated: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("  Bars     : " + output.Bars.Count);
            sb.AppendLine("  Audit    : " + output.CalcAudit.Count + " clause references");
            sb.AppendLine("================================================================");
            sb.AppendLine();

            // With no audit entries the report ends right after the header, so the bar schedule,
            // notes and warnings are not written either.
            if (!output.CalcAudit.Any())
            {
                sb.AppendLine("  (no audit entries — engine not yet wired through ICodeProvider)");
                return sb.ToString();
            }

            // The index runs across all groups rather than restarting per clause, so entries are
            // numbered 1..N in printed order. Groups are sorted by clause key, and entries inside
            // a group keep their order from CalcAudit.
            int index = 0;
            foreach (var grp in output.CalcAudit.GroupBy(r => r.Clause).OrderBy(g => g.Key))
            {
                sb.AppendLine("┌─[" + grp.Key + "]");
                foreach (var r in grp)
                {
                    index++;
                    // The symbol is padded to 8 characters and the value is right-aligned in 8
                    // with no decimals, so 412.6 prints as 413.
                    sb.AppendLine(string.Format(
                        "│  [{0,2}]  {1,-8}= {2,8:F0} mm",
                        index, r.Symbol, r.ValueMm));
                    sb.AppendLine("│        formula : " + r.Formula);
                    sb.AppendLine("│        inputs  : " + r.Inputs);
                    sb.AppendLine("│");
                }
                sb.AppendLine("└────");
                sb.AppendLine();
            }

            sb.AppendLine("─── BAR SCHEDULE SUMMARY ───────────────────────────────────────");
            foreach (var b in output.Bars)
            {
                // The cast to int drops any fractional part of the diameter, so 12.7 prints as
                // φ12.
                sb.AppendLine(string.Format(
                    "  {0,-6} {1,-32} SC={2,-4} φ{3,-3} ×{4,3}",
                    b.BarMark, b.Zone, b.ShapeCode, (int)b.Diameter, b.Count));
            }
            sb.AppendLine();

            // The notes and warnings sections are written only when they have entries.
            if (output.Notes.Any()) {
                sb.AppendLine("─── NOTES ───────────────────────────────────────────────────────");
                foreach (var n in output.Notes) sb.AppendLine("  ℹ " + n);
                sb.AppendLine();
            }
            if (output.Warnings.Any()) {
                sb.AppendLine("─── WARNINGS ───────────────────────────────────────────────────");
                foreach (var w in output.Warnings) sb.AppendLine("  ⚠ " + w);
            }
            return sb.ToString();
        }

        /// <summary>Save to <c>%TEMP%\SimbiRebar_CalcAudit_&lt;MemberMark&gt;_&lt;stamp&gt;.txt</c>.</summary>
        public static string SaveToTemp(RebarOutput output)
        {
            // The stamp only resolves to the second, so two saves for the same member within one
            // second get the same path, and the later save overwrites the earlier one.
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string path = Path.Combine(
                Path.GetTempPath(),
                "RenvaRix_CalcAudit_" + output.MemberMark + "_" + stamp + ".txt");
            File.WriteAllText(path, Render(output));
            return path;
        }
    }
}
