using System;
using System.Collections.Generic;

namespace RenvaRix.Core.Rules
{
    /// <summary>
    /// Lift-merge plan for a reinforcement cage poured in separate lifts. Each boundary
    /// between lift i and lift i+1 either lets the bar run through or stops it; lifts
    /// joined by run-through boundaries form one merge group.
    /// </summary>
    public static class LiftMergePlan
    {
        /// <summary>
        /// Group a [0 .. liftCount-1] lift sequence by a per-boundary flag list.
        /// <paramref name="runThroughBoundaries"/> is the set of boundary indices b
        /// (0-based, between lift b and lift b+1) where the bar RUNS THROUGH;
        /// any other boundary 0..liftCount-2 STOPS. Each run of lifts bounded by STOP
        /// boundaries produces one group, ordered bottom-up.
        /// Returns a list of (first, last) inclusive lift-index pairs. Empty when
        /// liftCount &lt;= 0. When every boundary runs through, one (0, liftCount-1) group.
        /// </summary>
        public static List<(int first, int last)> GroupRuns(int liftCount,
                                                            ISet<int> runThroughBoundaries)
        {
            // e.g. 4 lifts with run-through {1}: boundary 0 stops, 1 runs, 2 stops, giving (0,0),
            // (1,2), (3,3). A null set stops at every boundary, so each lift forms its own group.
            // Indices outside 0..liftCount-2 have no effect.
            var groups = new List<(int first, int last)>();
            if (liftCount <= 0) return groups;

            // Walk boundaries 0..liftCount-2; a STOP boundary closes the current run at
            // that lift and starts a new run at the next lift. RUN-THROUGH boundaries do
            // not close — they keep accumulating.
            int runStart = 0;
            for (int i = 0; i < liftCount - 1; i++)
            {
                bool runs = runThroughBoundaries != null && runThroughBoundaries.Contains(i);
                if (!runs)
                {
                    groups.Add((runStart, i));
                    runStart = i + 1;
                }
            }
            // The last run has no closing boundary, so it is always added here.
            groups.Add((runStart, liftCount - 1));
            return groups;
        }
    }
}
