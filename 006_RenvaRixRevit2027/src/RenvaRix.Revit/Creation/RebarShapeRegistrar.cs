using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenvaRix.Revit.Creation;

/// <summary>
/// Builds the shape-code → <see cref="RebarShape"/> map used at bar creation time.
///
/// Lookup order (first key wins):
///   1. SE_SC_-prefixed shapes, keyed by the text after the prefix;
///   2. core codes resolved against bare-named shapes in the document;
///   3. a fallback by segment count and style for codes still missing.
/// </summary>
public static class RebarShapeRegistrar
{
    private const string Prefix = "SE_SC_";

    public static Dictionary<string, RebarShape> GetShapeMap(Document doc)   // code -> RebarShape
    {
        // Keys are case-insensitive, so "c2-1" and "C2-1" are the same code.
        var map = new Dictionary<string, RebarShape>(StringComparer.OrdinalIgnoreCase);

        // FIRST: SE_SC_-prefixed shapes, keyed by the text after the prefix (e.g. "C2-1").
        var docShapes = new FilteredElementCollector(doc).OfClass(typeof(RebarShape)).Cast<RebarShape>().ToList();
        foreach (var sh in docShapes)
        {
            if (!string.IsNullOrEmpty(sh.Name) && sh.Name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            {
                // Text after the prefix is trimmed. Prefixed shapes claim their codes before any
                // core or fallback match can.
                string raw = sh.Name.Substring(Prefix.Length).Trim();
                TryAdd(map, raw, sh);
            }
        }

        // Shapes by trimmed name (case-insensitive, first one wins).
        var docShapeByName = new Dictionary<string, RebarShape>(StringComparer.OrdinalIgnoreCase);
        foreach (var sh in docShapes)
        {
            // When two names differ only in case or surrounding spaces, the shape the collector
            // returns first is kept.
            if (!string.IsNullOrEmpty(sh.Name) && !docShapeByName.ContainsKey(sh.Name.Trim())) docShapeByName[sh.Name.Trim()] = sh;
        }

        // Core codes keyed off the bare shape name; "99" is an alias of "99-60".
        var core = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
          { "20", "20" }, { "37", "37" }, { "38", "38" }, { "55", "55" }, { "32", "32" }, { "39", "39" }, { "83", "83" }, { "41", "41" }, { "52", "52" }, { "60", "60" }, { "72", "72" }, { "73", "73" }, { "74", "74" }, { "75", "75" }, { "81", "81" }, { "85", "85" },
          { "99-60", "99-60" }, { "99", "99-60" }, { "99-38", "99-38" }, { "99-45", "99-45" },
          { "33", "33" }, { "34", "34" }, { "35", "35" }, { "36", "36" }, { "42", "42" }, { "43", "43" }, { "45", "45" }, { "48", "48" }, { "49", "49" }, { "51", "51" }, { "53", "53" }, { "54", "54" }, { "62", "62" }, { "65", "65" }, { "86", "86" }
        };
        // "99" and "99-60" both resolve to the shape named "99-60", so they end up as the same
        // shape.
        foreach (var kv in core)
        {
            if (docShapeByName.TryGetValue(kv.Value, out var sh)) TryAdd(map, kv.Key, sh);
        }

        // Fallback by segment count and style: only adds keys not already present.
        foreach (var sh in docShapes)
        {
            var def = sh.GetRebarShapeDefinition() as RebarShapeDefinitionBySegments;
            // Shapes that are not defined by segments never take part in the fallback.
            if (def == null) continue;
            int n = def.NumberOfSegments; string nm = (sh.Name ?? "").ToLowerInvariant();
            // If RebarStyle cannot be read, the shape is treated as not StirrupTie.
            bool hasHooks = false; try { hasHooks = sh.RebarStyle == RebarStyle.StirrupTie; } catch { }
            if (n == 1 && !hasHooks) TryAdd(map, "20", sh);
            else if (n == 2 && !hasHooks) TryAdd(map, "37", sh);
            else if (n == 3 && !hasHooks) TryAdd(map, "38", sh);
            else if (n == 3 &&  hasHooks) TryAdd(map, "72", sh);
            else if (n == 4 && nm.Contains("99")) TryAdd(map, "99-60", sh);
            else if (n == 4 && !hasHooks) TryAdd(map, "60", sh);
            else if (n == 4 &&  hasHooks) TryAdd(map, "52", sh);
        }

        // Codes with no matching shape are absent from the map, and callers must handle a missing
        // key.
        return map;
    }

    // Never overwrite an existing key (first-wins).
    private static void TryAdd(Dictionary<string, RebarShape> map, string key, RebarShape sh) { if (!map.ContainsKey(key)) map[key] = sh; }
}
