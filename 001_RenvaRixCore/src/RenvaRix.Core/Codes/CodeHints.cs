/*
 * Looks up a short guidance string for a UI input from a pair made of a concept key and a design
 * code. One static dictionary holds one string per pair. It is built on first use of the class and
 * only read after that. The Concept constants supply the key text, and the enum value selects the
 * code. The one-argument Get reads the active code from ActiveSettings and passes it to the
 * two-argument Get. That method tries the exact pair, then the same concept under Sans10100, then
 * under Sans51992, and otherwise returns an empty string.
 */
using System.Collections.Generic;
using System.Linq;

namespace RenvaRix.Core.Codes
{
    /// <summary>
    /// Code-aware UI guidance. Maps a (concept, active code) pair to a short
    /// hint string that the UI renders as a placeholder / tooltip on
    /// inputs whose meaning depends on the design code.
    /// <para>
    /// Concept keys are flat strings; use the constants in <see cref="Concept"/> rather
    /// than typing keys by hand.  Every key should have an entry for every value of
    /// <see cref="DesignCodeId"/> — the lookup falls back to SANS 10100-1, then
    /// SANS 51992-1, if a concept/code pair is missing.
    /// </para>
    /// <para>
    /// Pure presentational helper — no reinforcement math, no code-clause lookups
    /// live here.  The string is authoritative only for UI rendering.
    /// </para>
    /// </summary>
    public static class CodeHints
    {
        /// <summary>
        /// Keyed by a value tuple, so a lookup must match both the concept string and the enum
        /// value. Strings are compared with the default comparer, which is ordinal and
        /// case-sensitive, so "col.links" and "Col.links" are different keys. The collection
        /// initializer calls Add for each entry. Writing the same (concept, code) pair twice
        /// therefore throws while this field is initialized, and every later use of CodeHints fails
        /// with a TypeInitializationException. Each of the 24 Concept keys has one entry for each
        /// of the five codes listed, 120 entries in all. Grouping by element is for reading only;
        /// entry order has no effect on lookup.
        /// </summary>
        static readonly Dictionary<(string Concept, DesignCodeId Code), string> Table = new Dictionary<(string, DesignCodeId), string>
        {
            // -- Column ---------------------------------------------------------
            { (Concept.ColumnLongAs, DesignCodeId.Sans10100), "Leave count at 0 for auto-sizing from As,min per SANS 10100-1 Cl. 4.11.4. Manual entry overrides auto. Min 4 bars rectangular, 6 bars circular." },
            { (Concept.ColumnLongAs, DesignCodeId.Sans51992), "Leave count at 0 for auto-sizing from As,min per SANS 51992-1 Cl. 9.5.2 (0.4 % min). Manual entry overrides auto. Min 4 bars rectangular, 6 bars circular." },
            { (Concept.ColumnLongAs, DesignCodeId.Bs8666), "Leave count at 0 for auto-sizing per BS 8110 Cl. 3.12.5 (0.4 % min, 6 % max). BS 8666 governs bending / cutting only. Min 4 rectangular, 6 circular." },
            { (Concept.ColumnLongAs, DesignCodeId.Eurocode2), "Leave count at 0 for auto-sizing per EN 1992-1-1 Cl. 9.5.2 (As,min = max(0.10·NEd/fyd, 0.002·Ac), 4 % max). Min 4 rectangular, 6 circular." },
            { (Concept.ColumnLongAs, DesignCodeId.Aci318), "Leave count at 0 for auto-sizing per ACI 318-19 §10.6.1.1 (1 % min – 8 % max). Min 4 bars rectangular, 6 bars circular." },

            { (Concept.ColumnLinks, DesignCodeId.Sans10100), "Max link spacing: min(12ø, b, 12·dia_link) per SANS 10100-1 Cl. 4.11.4.7. Helical pitch basis controls SC-86 helix in circular columns." },
            { (Concept.ColumnLinks, DesignCodeId.Sans51992), "Max link spacing: min(20ø_long, b, 400 mm) per SANS 51992-1 Cl. 9.5.3. Helical pitch basis: SANS 10100-1 Cl. 4.11.4.7 vs SANS 51992-1 Cl. 9.5.3." },
            { (Concept.ColumnLinks, DesignCodeId.Bs8666), "Max link spacing per BS 8110 Cl. 3.12.7: min(12ø_long). BS 8666 governs bend/cut geometry only — design clauses follow BS 8110." },
            { (Concept.ColumnLinks, DesignCodeId.Eurocode2), "Max link spacing: min(20ø_long, b, 400 mm) per EN 1992-1-1 Cl. 9.5.3. Reduce by 0.6 for laps and above/below beams or slabs." },
            { (Concept.ColumnLinks, DesignCodeId.Aci318), "Max tie spacing per ACI 318-19 §25.7.2.1: min(16·dia_long, 48·dia_tie, min column dim)." },

            { (Concept.ColumnTopCondition, DesignCodeId.Sans10100), "Continuous: SC-41 crank lapping into column above. End / roof: SC-37 hook into roof slab (anchorage per SANS 10100-1 Cl. 4.11.6). For specific lifts of multi-lift columns the engine auto-sets this per-lift." },
            { (Concept.ColumnTopCondition, DesignCodeId.Sans51992), "Continuous: SC-41 crank lapping into column above (lap l0 per Cl. 8.7). End / roof: SC-37 hook with anchorage lbd per Cl. 8.4. Per-lift override for multi-lift columns." },
            { (Concept.ColumnTopCondition, DesignCodeId.Bs8666), "Continuous: SC-41 crank to next lift. End / roof: SC-37 hook tucked into slab. Shape codes per BS 8666; design clauses per BS 8110 Cl. 3.12." },
            { (Concept.ColumnTopCondition, DesignCodeId.Eurocode2), "Continuous: crank-lap per EN 1992-1-1 Cl. 8.7. End / roof: 90° hook with lbd anchorage per Cl. 8.4 into the slab above. Per-lift override applies." },
            { (Concept.ColumnTopCondition, DesignCodeId.Aci318), "Continuous: lap-splice per ACI 318-19 §25.5. End / roof: 90° hook per §25.4.3 tucked into slab. Per-lift override applies." },

            { (Concept.ColumnMiddleBars, DesignCodeId.Sans10100), "Closure clip auto-selected per face: SC-60 closed clip (even counts), SC-85 cross-tie (odd counts). Tie every alternate longitudinal bar per SANS 10100-1 Cl. 4.11.4.5." },
            { (Concept.ColumnMiddleBars, DesignCodeId.Sans51992), "Closure clip auto-selected per face: SC-60 closed clip (even counts), SC-85 cross-tie (odd counts). Per SANS 51992-1 Cl. 9.5.3 every corner and alternate bar shall be restrained." },
            { (Concept.ColumnMiddleBars, DesignCodeId.Bs8666), "Closure clip auto-selected per face: SC-60 closed clip (even counts), SC-85 cross-tie (odd counts). Per BS 8110 Cl. 3.12.7.2 — every corner and alternate bar restrained." },
            { (Concept.ColumnMiddleBars, DesignCodeId.Eurocode2), "Closure clip auto-selected per face: SC-60 closed clip (even counts), SC-85 cross-tie (odd counts). Per EN 1992-1-1 Cl. 9.5.3(6) restrain every corner and alternate longitudinal bar." },
            { (Concept.ColumnMiddleBars, DesignCodeId.Aci318), "Closure tie auto-selected per face. Per ACI 318-19 §25.7.2.3 every corner bar and every other interior bar must have lateral support from a tie corner." },

            { (Concept.ColumnStockLength, DesignCodeId.Sans10100), "9 m: splices at low-moment zones ≤ 0.2L from supports. 13 m: fewer splices. Lap l0 per SANS 10100-1 Cl. 4.11.6.4. Stagger ≥ 1.3·l0 between adjacent bars." },
            { (Concept.ColumnStockLength, DesignCodeId.Sans51992), "9 m: splices at low-moment zones ≤ 0.2L from supports. 13 m: fewer splices. Lap l0 per SANS 51992-1 Cl. 8.7.3 (α₆ = 1.4 when 50 % lapped at section). Stagger ≥ 1.3·l0 between adjacent bars." },
            { (Concept.ColumnStockLength, DesignCodeId.Bs8666), "9 m: splices at low-moment zones. 13 m: fewer splices. Lap length per BS 8110 Cl. 3.12.8. Stagger laps between adjacent bars." },
            { (Concept.ColumnStockLength, DesignCodeId.Eurocode2), "9 m: splices at low-moment zones. 13 m: fewer splices. Lap l0 per EN 1992-1-1 Cl. 8.7.3. Stagger ≥ 1.3·l0 between adjacent bars." },
            { (Concept.ColumnStockLength, DesignCodeId.Aci318), "9 m: splices at low-moment zones. 13 m: fewer splices. Class-B lap splice = 1.3·ld per ACI 318-19 §25.5.2. Stagger laps where practical." },

            { (Concept.ColumnFoundation, DesignCodeId.Sans10100), "Starter bar foundation leg = 36·ø + 90° bend per SANS 10100-1 Cl. 4.11.6. Vertical lap into column = max(40·ø, lap+200 mm)." },
            { (Concept.ColumnFoundation, DesignCodeId.Sans51992), "Starter bar foundation leg = 36·ø full tension lap per SANS 51992-1 Cl. 8.7.3. Vertical lap into column = max(40·ø, l0+200 mm)." },
            { (Concept.ColumnFoundation, DesignCodeId.Bs8666), "Starter bar foundation leg = 36·ø + 90° bend per BS 8110 Cl. 3.12.8. Vertical lap into column = max(40·ø, lap+200 mm)." },
            { (Concept.ColumnFoundation, DesignCodeId.Eurocode2), "Starter bar foundation leg = full tension lap per EN 1992-1-1 Cl. 8.7.3. Vertical lap into column = max(40·ø, l0+200 mm)." },
            { (Concept.ColumnFoundation, DesignCodeId.Aci318), "Starter dowel from footing = development length ldh per ACI 318-19 §25.4.3 (90° hook). Vertical lap = Class-B 1.3·ld into column." },

            { (Concept.ColumnLaps, DesignCodeId.Sans10100), "Lap lengths and starter bar projections are calculated automatically per SANS 10100-1 Cl. 4.11.6.4. No overrides required for nominal design." },
            { (Concept.ColumnLaps, DesignCodeId.Sans51992), "Lap lengths and starter bar projections are calculated automatically per SANS 51992-1 Cl. 8.7. No overrides required for nominal design." },
            { (Concept.ColumnLaps, DesignCodeId.Bs8666), "Lap lengths and starter bar projections are calculated automatically per BS 8110 Cl. 3.12.8. No overrides required for nominal design." },
            { (Concept.ColumnLaps, DesignCodeId.Eurocode2), "Lap lengths and starter bar projections are calculated automatically per EN 1992-1-1 Cl. 8.7. No overrides required for nominal design." },
            { (Concept.ColumnLaps, DesignCodeId.Aci318), "Lap lengths and starter bar projections are calculated automatically per ACI 318-19 §25.5. No overrides required for nominal design." },

            // -- Beam -----------------------------------------------------------
            { (Concept.BeamMiddleClips, DesignCodeId.Sans10100), "Closure clips restrain each middle bar row face-to-face at 2× link spacing per SANS 10100-1 Cl. 4.11.7. SC-38 = open hairpin (⊓). SC-85 = Z-clip (small step at one end). None = no clips." },
            { (Concept.BeamMiddleClips, DesignCodeId.Sans51992), "Closure clips restrain each middle bar row face-to-face at 2× link spacing per SANS 51992-1 Cl. 9.5.3. SC-38 = open hairpin (⊓). SC-85 = Z-clip (small step at one end). None = no clips." },
            { (Concept.BeamMiddleClips, DesignCodeId.Bs8666), "Closure clips restrain each middle bar row face-to-face at 2× link spacing per BS 8110 Cl. 3.12.7. SC-38 / SC-85 shape codes per BS 8666." },
            { (Concept.BeamMiddleClips, DesignCodeId.Eurocode2), "Closure clips restrain each middle bar row face-to-face at 2× link spacing per EN 1992-1-1 Cl. 9.5.3. SC-38 / SC-85 alternatives." },
            { (Concept.BeamMiddleClips, DesignCodeId.Aci318), "Closure tie at each middle bar row at 2× stirrup spacing per ACI 318-19 §25.7.2.3." },

            { (Concept.BeamLinks, DesignCodeId.Sans10100), "Total transverse legs across the section (incl. 2 main stirrup legs). Even totals emit nested SC-72 U-bars; odd totals add one SC-85. Inner legs equally spaced at W/(N−1). SANS 10100-1 Cl. 4.11.6." },
            { (Concept.BeamLinks, DesignCodeId.Sans51992), "Total transverse legs across the section (incl. 2 main stirrup legs). Even totals emit nested SC-72 U-bars; odd totals add one SC-85. Inner legs equally spaced at W/(N−1). SANS 51992-1 Cl. 9.2.2." },
            { (Concept.BeamLinks, DesignCodeId.Bs8666), "Total transverse legs across the section (incl. 2 main stirrup legs). Inner legs equally spaced. BS 8110 Cl. 3.12.7 for spacing limits." },
            { (Concept.BeamLinks, DesignCodeId.Eurocode2), "Total transverse legs across the section. Spacing per EN 1992-1-1 Cl. 9.2.2 (min(0.75d, 24·ø_link))." },
            { (Concept.BeamLinks, DesignCodeId.Aci318), "Stirrup spacing per ACI 318-19 §9.7.6 (min(d/2, 600 mm) for non-prestressed beams)." },

            { (Concept.BeamStockLength, DesignCodeId.Sans10100), "Bottom bars spliced at ≤ 0.2L from supports. Top bars spliced at 0.35–0.65L midspan. Lap per SANS 10100-1 Cl. 4.11.6.4." },
            { (Concept.BeamStockLength, DesignCodeId.Sans51992), "Bottom bars spliced at ≤ 0.2L from supports. Top bars spliced at 0.35–0.65L midspan. Lap l0 per SANS 51992-1 Cl. 8.7.3." },
            { (Concept.BeamStockLength, DesignCodeId.Bs8666), "Bottom bars spliced at ≤ 0.2L from supports. Top bars spliced at 0.35–0.65L midspan. Lap per BS 8110 Cl. 3.12.8." },
            { (Concept.BeamStockLength, DesignCodeId.Eurocode2), "Bottom bars spliced at ≤ 0.2L from supports. Top bars spliced at 0.35–0.65L midspan. Lap per EN 1992-1-1 Cl. 8.7.3." },
            { (Concept.BeamStockLength, DesignCodeId.Aci318), "Bottom bars spliced at points of inflection. Top bars spliced at midspan. Class-B 1.3·ld per ACI 318-19 §25.5.2." },

            // -- Slab -----------------------------------------------------------
            { (Concept.SlabCurtailHeader, DesignCodeId.Sans10100), "CURTAILMENT RULES (SANS 10100-1 Cl. 4.11.7)" },
            { (Concept.SlabCurtailHeader, DesignCodeId.Sans51992), "CURTAILMENT RULES (SANS 51992-1 Cl. 9.3)" },
            { (Concept.SlabCurtailHeader, DesignCodeId.Bs8666), "CURTAILMENT RULES (BS 8110 Cl. 3.12.10)" },
            { (Concept.SlabCurtailHeader, DesignCodeId.Eurocode2), "CURTAILMENT RULES (EN 1992-1-1 Cl. 9.3)" },
            { (Concept.SlabCurtailHeader, DesignCodeId.Aci318), "CURTAILMENT RULES (ACI 318-19 §8.7)" },

            { (Concept.SlabCurtailBottomEnd, DesignCodeId.Sans10100), "Bottom end span (SC-37): crank at 0.2L from simple support face. Straight alternate 50 % of bars past support. SANS 10100-1 Cl. 4.11.7." },
            { (Concept.SlabCurtailBottomEnd, DesignCodeId.Sans51992), "Bottom end span (SC-37): crank at 0.2L from simple support face. Straight alternate 50 % of bars past support. SANS 51992-1 Cl. 9.3.1.2." },
            { (Concept.SlabCurtailBottomEnd, DesignCodeId.Bs8666), "Bottom end span (SC-37): crank at 0.2L from simple support face. BS 8110 Cl. 3.12.10.3." },
            { (Concept.SlabCurtailBottomEnd, DesignCodeId.Eurocode2), "Bottom end span (SC-37): crank at 0.2L. EN 1992-1-1 Cl. 9.3.1.2 for curtailment." },
            { (Concept.SlabCurtailBottomEnd, DesignCodeId.Aci318), "Bottom end span: hook at simple support per ACI 318-19 §9.7.3.8.4." },

            { (Concept.SlabCurtailBottomInt, DesignCodeId.Sans10100), "Bottom internal span (SC-20): extend lbd past face of support each side. SANS 10100-1 Cl. 4.11.7." },
            { (Concept.SlabCurtailBottomInt, DesignCodeId.Sans51992), "Bottom internal span (SC-20): extend lbd past face of support each side. SANS 51992-1 Cl. 9.3.1.2." },
            { (Concept.SlabCurtailBottomInt, DesignCodeId.Bs8666), "Bottom internal span (SC-20): extend full anchorage past support. BS 8110 Cl. 3.12.10." },
            { (Concept.SlabCurtailBottomInt, DesignCodeId.Eurocode2), "Bottom internal span (SC-20): extend lbd past support each side. EN 1992-1-1 Cl. 9.3.1.2." },
            { (Concept.SlabCurtailBottomInt, DesignCodeId.Aci318), "Bottom internal span: extend ld past face of support per ACI 318-19 §9.7.3.8." },

            { (Concept.SlabCurtailTopCorner, DesignCodeId.Sans10100), "Top edge / corner (SC-55): extend 0.3L from face of support. Hook at free edge. SANS 10100-1 Cl. 4.11.7." },
            { (Concept.SlabCurtailTopCorner, DesignCodeId.Sans51992), "Top edge / corner (SC-55): extend 0.3L from face of support. Hook at free edge. SANS 51992-1 Cl. 9.3.1.4." },
            { (Concept.SlabCurtailTopCorner, DesignCodeId.Bs8666), "Top edge / corner (SC-55): extend 0.3L past support face. BS 8110 Cl. 3.12.10." },
            { (Concept.SlabCurtailTopCorner, DesignCodeId.Eurocode2), "Top edge / corner (SC-55): extend 0.3L from face of support. EN 1992-1-1 Cl. 9.3.1.2." },
            { (Concept.SlabCurtailTopCorner, DesignCodeId.Aci318), "Top edge / corner: extend 0.3·ln from face of support per ACI 318-19 §8.7.3." },

            { (Concept.SlabCurtailTopInt, DesignCodeId.Sans10100), "Top internal (SC-20): extend 0.3L each side of continuous support centreline. SANS 10100-1 Cl. 4.11.7." },
            { (Concept.SlabCurtailTopInt, DesignCodeId.Sans51992), "Top internal (SC-20): extend 0.3L each side of continuous support centreline. SANS 51992-1 Cl. 9.3.1.4." },
            { (Concept.SlabCurtailTopInt, DesignCodeId.Bs8666), "Top internal (SC-20): extend 0.3L each side. BS 8110 Cl. 3.12.10." },
            { (Concept.SlabCurtailTopInt, DesignCodeId.Eurocode2), "Top internal (SC-20): extend 0.3L each side. EN 1992-1-1 Cl. 9.3.1.2." },
            { (Concept.SlabCurtailTopInt, DesignCodeId.Aci318), "Top internal: extend per ACI 318-19 §8.7.3." },

            { (Concept.SlabCurtailTopQ, DesignCodeId.Sans10100), "Top corner ¼+¾ (SC-55): extend 0.25Lx and 0.25Ly in both directions. Hook each end. SANS 10100-1 Cl. 4.11.7." },
            { (Concept.SlabCurtailTopQ, DesignCodeId.Sans51992), "Top corner ¼+¾ (SC-55): extend 0.25Lx and 0.25Ly in both directions. Hook each end. SANS 51992-1 Cl. 9.3.1.4." },
            { (Concept.SlabCurtailTopQ, DesignCodeId.Bs8666), "Top corner ¼+¾ (SC-55): extend 0.25Lx and 0.25Ly. BS 8110 Cl. 3.12.10." },
            { (Concept.SlabCurtailTopQ, DesignCodeId.Eurocode2), "Top corner ¼+¾ (SC-55): extend 0.25Lx and 0.25Ly. EN 1992-1-1 Cl. 9.3.1.4." },
            { (Concept.SlabCurtailTopQ, DesignCodeId.Aci318), "Top corner ¼+¾: extend per ACI 318-19 §8.7.3 (continuity reinf.)." },

            { (Concept.SlabCurtailDistribute, DesignCodeId.Sans10100), "Distribution bars (SC-20): span full width + 2·anchorage lbd. ≥ 20 % principal area per SANS 10100-1 Cl. 4.11.7." },
            { (Concept.SlabCurtailDistribute, DesignCodeId.Sans51992), "Distribution bars (SC-20): span full width + 2·lbd. ≥ 20 % principal area per SANS 51992-1 Cl. 9.3.1.1." },
            { (Concept.SlabCurtailDistribute, DesignCodeId.Bs8666), "Distribution bars (SC-20): span full width + 2·anchorage. ≥ 20 % principal per BS 8110 Cl. 3.12.5.3." },
            { (Concept.SlabCurtailDistribute, DesignCodeId.Eurocode2), "Distribution bars (SC-20): full width + 2·lbd. ≥ 20 % principal per EN 1992-1-1 Cl. 9.3.1.1." },
            { (Concept.SlabCurtailDistribute, DesignCodeId.Aci318), "Shrinkage / temperature reinforcement per ACI 318-19 §24.4 (≥ 0.0018·Ag in perpendicular direction)." },

            { (Concept.SlabStockLength, DesignCodeId.Sans10100), "9 m: splices at low-moment zones ≤ 0.2L from supports. 13 m: fewer splices. Lap per SANS 10100-1 Cl. 4.11.6.4." },
            { (Concept.SlabStockLength, DesignCodeId.Sans51992), "9 m: splices at low-moment zones ≤ 0.2L from supports. 13 m: fewer splices. Lap l0 per SANS 51992-1 Cl. 8.7.3." },
            { (Concept.SlabStockLength, DesignCodeId.Bs8666), "9 m: splices at low-moment zones. 13 m: fewer splices. Lap per BS 8110 Cl. 3.12.8." },
            { (Concept.SlabStockLength, DesignCodeId.Eurocode2), "9 m: splices at low-moment zones. 13 m: fewer splices. Lap per EN 1992-1-1 Cl. 8.7.3." },
            { (Concept.SlabStockLength, DesignCodeId.Aci318), "9 m: splices at low-moment zones. 13 m: fewer splices. Class-B lap = 1.3·ld per ACI 318-19 §25.5.2." },

            // -- Wall -----------------------------------------------------------
            { (Concept.WallReinforcement, DesignCodeId.Sans10100), "Wall vertical reinforcement: ρv,min per SANS 10100-1 Cl. 4.11.8 (0.4 % both faces). Horizontal reinforcement ≥ 0.25 % per face." },
            { (Concept.WallReinforcement, DesignCodeId.Sans51992), "Wall vertical reinforcement: ρv,min per SANS 51992-1 Cl. 9.6.2 (0.2 % both faces, 4 % max). Horizontal ≥ 25 % vertical per Cl. 9.6.3." },
            { (Concept.WallReinforcement, DesignCodeId.Bs8666), "Wall vertical reinforcement: 0.4 % min both faces per BS 8110 Cl. 3.12.5.3. Horizontal ≥ 0.25 % per face." },
            { (Concept.WallReinforcement, DesignCodeId.Eurocode2), "Wall vertical reinforcement: 0.2 % both faces per EN 1992-1-1 Cl. 9.6.2 (4 % max). Horizontal ≥ 25 % vertical per Cl. 9.6.3." },
            { (Concept.WallReinforcement, DesignCodeId.Aci318), "Wall vertical reinforcement: 0.12 % min per ACI 318-19 §11.6 (0.15 % for ρv > 0.01). Horizontal ≥ 0.20 % min." },

            { (Concept.WallStockLength, DesignCodeId.Sans10100), "Vertical bar laps staggered between faces. Lap per SANS 10100-1 Cl. 4.11.6.4." },
            { (Concept.WallStockLength, DesignCodeId.Sans51992), "Vertical bar laps staggered between faces. Lap l0 per SANS 51992-1 Cl. 8.7.3." },
            { (Concept.WallStockLength, DesignCodeId.Bs8666), "Vertical bar laps staggered between faces. Lap per BS 8110 Cl. 3.12.8." },
            { (Concept.WallStockLength, DesignCodeId.Eurocode2), "Vertical bar laps staggered between faces per EN 1992-1-1 Cl. 8.7." },
            { (Concept.WallStockLength, DesignCodeId.Aci318), "Vertical bar laps staggered between faces. Class-B 1.3·ld per ACI 318-19 §25.5.2." },

            // -- Foundation -----------------------------------------------------
            { (Concept.FoundationReinforcement, DesignCodeId.Sans10100), "Foundation bottom mat: ρmin = 0.13 % each way per SANS 10100-1 Cl. 4.11.5 (or 0.18 % for slabs)." },
            { (Concept.FoundationReinforcement, DesignCodeId.Sans51992), "Foundation bottom mat: ρmin = 0.13 % each way per SANS 51992-1 Cl. 9.3.1.1." },
            { (Concept.FoundationReinforcement, DesignCodeId.Bs8666), "Foundation bottom mat: ρmin = 0.13 % each way per BS 8110 Cl. 3.12.5." },
            { (Concept.FoundationReinforcement, DesignCodeId.Eurocode2), "Foundation bottom mat: ρmin per EN 1992-1-1 Cl. 9.3.1.1." },
            { (Concept.FoundationReinforcement, DesignCodeId.Aci318), "Footing bottom mat: ρmin = 0.0018·Ag per ACI 318-19 §13.3.2." },

            // -- Punching (shear) -----------------------------------------------
            { (Concept.PunchingRho, DesignCodeId.Sans10100), "ρl = As/(b×d) in each direction. Used in v_c per SANS 10100-1 Cl. 4.4.5 concrete shear resistance." },
            { (Concept.PunchingRho, DesignCodeId.Sans51992), "ρl = As/(b×d) in each direction. Used in vRd,c per SANS 51992-1 Cl. 6.4.4 concrete resistance." },
            { (Concept.PunchingRho, DesignCodeId.Bs8666), "ρl = As/(b×d) in each direction. Used in v_c per BS 8110 Cl. 3.5.5 concrete shear resistance." },
            { (Concept.PunchingRho, DesignCodeId.Eurocode2), "ρl = As/(b×d) in each direction. Used in vRd,c per EN 1992-1-1 Cl. 6.4.4 concrete resistance." },
            { (Concept.PunchingRho, DesignCodeId.Aci318), "ρl = As/(b×d) in each direction. Used in vc per ACI 318-19 §22.6.5 (two-way shear strength of concrete)." },

            { (Concept.PunchingStirrups, DesignCodeId.Sans10100), "Stirrup ø ≤ h/25. Radial spacing ≤ 0.75d per SANS 10100-1 Cl. 4.4.5.4. Cages run in both directions." },
            { (Concept.PunchingStirrups, DesignCodeId.Sans51992), "Stirrup ø ≤ h/25. Radial spacing ≤ 0.75d per SANS 51992-1 Cl. 9.3.2. Cages run in both directions." },
            { (Concept.PunchingStirrups, DesignCodeId.Bs8666), "Stirrup ø ≤ h/25. Radial spacing ≤ 0.75d per BS 8110 Cl. 3.7.7. Cages run in both directions." },
            { (Concept.PunchingStirrups, DesignCodeId.Eurocode2), "Stirrup ø ≤ h/25. Radial spacing ≤ 0.75d per EN 1992-1-1 Cl. 9.3.2. Cages run in both directions." },
            { (Concept.PunchingStirrups, DesignCodeId.Aci318), "Stirrup ø sized per ACI 318-19 §22.6.7. Spacing ≤ d/2 from column face. Cages run in both directions." },

            // -- Batch nominal layout -------------------------------------------
            { (Concept.BatchNominalNotice, DesignCodeId.Sans10100), "All elements will receive As,min reinforcement per SANS 10100-1. 9 m stock length applied to all bars. Verify each element after propagation." },
            { (Concept.BatchNominalNotice, DesignCodeId.Sans51992), "All elements will receive As,min reinforcement per SANS 51992-1. 9 m stock length applied to all bars. Verify each element after propagation." },
            { (Concept.BatchNominalNotice, DesignCodeId.Bs8666), "All elements will receive As,min reinforcement per BS 8110 / BS 8666 bend geometry. 9 m stock applied to all bars. Verify each element after propagation." },
            { (Concept.BatchNominalNotice, DesignCodeId.Eurocode2), "All elements will receive As,min reinforcement per EN 1992-1-1. 9 m stock length applied to all bars. Verify each element after propagation." },
            { (Concept.BatchNominalNotice, DesignCodeId.Aci318), "All elements will receive As,min reinforcement per ACI 318-19. 9 m stock length applied to all bars. Verify each element after propagation." },
        };

        /// <summary>
        /// Overload for call sites that want the hint for whichever design code is active at the
        /// moment of the call.
        /// </summary>
        public static string Get(string concept)
        {
            // The active code is read on every call and never cached. A hint fetched after the
            // active code changes reflects the new code, but text already shown in the UI is not
            // updated by this class.
            return Get(concept, ActiveSettings.DesignCode);
        }

        /// <summary>
        /// Resolves a hint in up to three dictionary lookups and stops at the first hit. For
        /// example, Get(Concept.BeamLinks, DesignCodeId.Aci318) hits the exact pair and returns the
        /// stirrup-spacing text. Get("col.unknown", any code) misses all three lookups and returns
        /// string.Empty. A null concept is a valid tuple component, so it misses every lookup and
        /// also yields the empty string rather than throwing. With the present table, an exact miss
        /// happens only for an unknown concept or for a code outside the five used in the table.
        /// </summary>
        public static string Get(string concept, DesignCodeId code)
        {
            // The exact pair is tried first, so a code-specific entry always takes precedence over
            // the fallback texts, even where the fallback wording would be the same.
            if (Table.TryGetValue((concept, code), out var hint)) return hint;

            // Fallback order when the (concept, code) pair is missing:
            //   (concept, Sans10100)
            //   (concept, Sans51992)
            //   ""
            if (Table.TryGetValue((concept, DesignCodeId.Sans10100), out var sansHint)) return sansHint;
            // This line is reached only when the concept has no Sans10100 entry. It lets a concept
            // defined only for Sans51992 still produce text under any other code.
            if (Table.TryGetValue((concept, DesignCodeId.Sans51992), out var islandHint)) return islandHint;
            // Returns an empty string rather than null when nothing matches, so the result can be
            // assigned or concatenated without a null check. The miss is not logged or reported,
            // so a mistyped key shows up only as a blank hint.
            return string.Empty;
        }

        /// <summary>
        /// All hint keys.  Use these constants at call sites to guard against
        /// typos — every concept should appear in the table above with a value
        /// for every <see cref="DesignCodeId"/>.
        /// </summary>
        public static class Concept
        {
            /// <summary>
            /// Column keys share the "col." prefix. The prefix is just part of the key text,
            /// because Get does no prefix or partial matching and every key must equal a table
            /// entry exactly. Each constant's text must also be unique across the class. Two
            /// constants with the same text would produce duplicate table pairs, and the
            /// initializer would throw.
            /// </summary>
            public const string ColumnLongAs          = "col.longAs";
            /// <summary>
            /// The hint texts give maximum link spacing as a min() of several limits. For example,
            /// under the Sans51992 entry with 16 mm longitudinal bars and b = 300 mm, min(20×16,
            /// 300, 400) = min(320, 300, 400) = 300 mm.
            /// </summary>
            public const string ColumnLinks           = "col.links";
            public const string ColumnTopCondition    = "col.topCond";
            /// <summary>
            /// Four of the five entries for this key say the closure clip is picked by the bar
            /// count on a face: even counts give SC-60 and odd counts give SC-85. Three middle bars
            /// on a face would therefore get SC-85 under Sans10100, Sans51992, Bs8666 and
            /// Eurocode2. The Aci318 entry only says a closure tie is auto-selected per face.
            /// </summary>
            public const string ColumnMiddleBars      = "col.middleBars";
            /// <summary>
            /// The column, beam, slab and wall stock-length keys differ only in their prefix, so
            /// each has its own five rows and its own wording. The beam rows describe separate
            /// splice zones for top and bottom bars, while the column rows add a stagger distance
            /// between adjacent bars.
            /// </summary>
            public const string ColumnStockLength     = "col.stock";
            public const string ColumnFoundation      = "col.foundation";
            public const string ColumnLaps            = "col.laps";

            /// <summary>
            /// Beams have three concepts: middle-bar clips, links and stock length. Any new beam
            /// input needing a hint needs a new constant here plus a row for each of the five codes
            /// in the table.
            /// </summary>
            public const string BeamMiddleClips       = "beam.middleClips";
            /// <summary>
            /// The Sans10100 and Sans51992 entries state inner legs are spaced at W/(N−1). For
            /// example, W = 300 mm with N = 4 total legs gives 300 / 3 = 100 mm between legs.
            /// </summary>
            public const string BeamLinks             = "beam.links";
            public const string BeamStockLength       = "beam.stock";

            /// <summary>
            /// Slab curtailment keys each have their own table rows, so each hint can be fetched on
            /// its own. The keys cover the bottom end span, bottom internal span, top edge or
            /// corner, top internal, top corner quarter zone and distribution bars.
            /// </summary>
            public const string SlabCurtailBottomEnd  = "slab.bottomEnd";
            public const string SlabCurtailBottomInt  = "slab.bottomInt";
            public const string SlabCurtailTopCorner  = "slab.topCorner";
            public const string SlabCurtailTopInt     = "slab.topInt";
            public const string SlabCurtailTopQ       = "slab.topQ";
            /// <summary>
            /// For Aci318 this key's entry describes shrinkage and temperature reinforcement
            /// (0.0018·Ag). The other four codes describe distribution bars as at least 20 % of the
            /// principal area.
            /// </summary>
            public const string SlabCurtailDistribute = "slab.distribute";
            public const string SlabStockLength       = "slab.stock";

            /// <summary>
            /// This key holds heading text rather than an input hint. Its entries are upper-case
            /// titles naming only the curtailment clause, but they come back through the same Get
            /// call and the same fallback order as every other key.
            /// </summary>
            public const string SlabCurtailHeader     = "slab.curtailHeader";

            /// <summary>
            /// Wall keys: minimum reinforcement ratios and lap staggering. Each of the five rows
            /// for the reinforcement key names a vertical minimum and a horizontal minimum.
            /// </summary>
            public const string WallReinforcement     = "wall.reinforcement";
            public const string WallStockLength       = "wall.stock";

            /// <summary>
            /// This key uses the "fnd." prefix, not "foundation.". A hand-typed
            /// "foundation.reinforcement" would miss all three lookups and silently return an empty
            /// string, which is why call sites should use this constant.
            /// </summary>
            public const string FoundationReinforcement = "fnd.reinforcement";

            /// <summary>
            /// Each code's entry for this key defines ρl = As/(b×d). For example, As = 1000 mm², b
            /// = 1000 mm and d = 200 mm gives 1000 / 200000 = 0.005.
            /// </summary>
            public const string PunchingRho           = "punching.rho";
            /// <summary>
            /// The stirrup entries for four codes cap bar size at h/25. For example, h = 250 mm
            /// gives a 10 mm limit. The Aci318 entry instead gives spacing ≤ d/2.
            /// </summary>
            public const string PunchingStirrups      = "punching.stirrups";

            /// <summary>
            /// This key holds a notice for the batch nominal layout rather than a per-field hint.
            /// Each code's entry states that all elements receive As,min reinforcement with a 9 m
            /// stock length and asks for each element to be checked afterwards.
            /// </summary>
            public const string BatchNominalNotice    = "batch.nominal";
        }
    }
}
