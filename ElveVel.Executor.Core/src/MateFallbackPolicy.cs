using System;
using System.Collections.Generic;
using System.Linq;

namespace ElveVel.Executor.Core
{
    /// <summary>
    /// Decides how a mate group holds a mate SolidWorks refused, from the group's constraint
    /// system: redundant when its peers imply it, otherwise its occurrences stay on their solved
    /// pose (pinned, fixing the ones that drift), and the whole group falls back when the group
    /// has no constraint system or a fixed occurrence still drifts.
    /// </summary>
    public static class MateFallbackPolicy
    {
        /// <summary>The first decision on a refused mate, before anything is known to drift.</summary>
        public static MateFallbackDecision Decide(MateGroupState state, string mate)
        {
            MateConstraintSystem system = state.System;
            if (!system.Available)
                return Decision(MateFallbackKind.StructuralFallback,
                    "the group has no constraint system to hold " + mate + " per mate (" + system.Unavailable + ")");
            List<string> peers = state.Peers(mate);
            // Redundant: the native mates (with the occurrences fixed from the start) imply it.
            if (system.Implies(peers, state.Fixed, mate))
                return Decision(MateFallbackKind.DegenerateGroupPin,
                    mate + " is implied by the group's other mates");
            if (system.Implies(peers, state.Held, mate))
                return Decision(MateFallbackKind.StandingPin,
                    mate + " is held by the group's other mates and the pinned occurrences");
            return Decision(MateFallbackKind.StandingPin,
                mate + " is not implied; " + Names(state.OccurrencesOf(mate)) + " stay on the solved pose without it");
        }

        /// <summary>
        /// The decision once restoring the group left occurrences off their solved pose: pin
        /// (restore and fix) the drifted ones and release the standing mates that would then
        /// lie between fixed occurrences only; a drifted occurrence that is already fixed
        /// cannot be pinned, so the group falls back whole.
        /// </summary>
        public static MateFallbackDecision Pin(MateGroupState state, string mate, IEnumerable<string> drifted)
        {
            MateConstraintSystem system = state.System;
            if (!system.Available)
                return Decision(MateFallbackKind.StructuralFallback,
                    "the group has no constraint system to pin " + mate + " per mate (" + system.Unavailable + ")");
            HashSet<string> held = state.Held;
            var fix = (drifted ?? new string[0]).Select(system.Mover)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            string stuck = fix.FirstOrDefault(held.Contains);
            if (stuck != null)
                return Decision(MateFallbackKind.StructuralFallback,
                    "occurrence " + stuck + " is already fixed and still off its solved pose");
            if (fix.Count == 0)
                return Decision(MateFallbackKind.StandingPin, "nothing of " + mate + " is left off its solved pose");
            held.UnionWith(fix);
            var decision = Decision(MateFallbackKind.StandingPin,
                "pinning " + Names(fix) + " for " + mate);
            decision.Fix.AddRange(fix);
            foreach (string standing in state.Standing)
            {
                List<string> occurrences = state.OccurrencesOf(standing);
                if (occurrences.Count > 0 && occurrences.All(held.Contains))
                    decision.ReleaseStanding.Add(standing);
            }
            if (decision.ReleaseStanding.Count > 0)
                decision.Detail += "; releasing " + Names(decision.ReleaseStanding) + " held by fixed placement";
            return decision;
        }

        /// <summary>
        /// Records a carried-out decision: its occurrences are pinned, its released mates no
        /// longer stand, and every pending mate left between fixed occurrences only is skipped.
        /// </summary>
        public static void Apply(MateGroupState state, MateFallbackDecision decision)
        {
            foreach (string occurrence in decision.Fix)
                state.Pinned.Add(state.System.Mover(occurrence));
            foreach (string released in decision.ReleaseStanding)
                state.Standing.RemoveAll(name => string.Equals(name, released, StringComparison.OrdinalIgnoreCase));
            HashSet<string> held = state.Held;
            foreach (string pending in state.Pending)
            {
                List<string> occurrences = state.OccurrencesOf(pending);
                if (occurrences.Count > 0 && occurrences.All(held.Contains))
                    state.Skipped.Add(pending);
            }
        }

        /// <summary>Whether the group's standing native mates alone (with the occurrences fixed
        /// from the start) still imply the mate.</summary>
        public static bool StillRedundant(MateGroupState state, string mate)
        {
            return state.System.Implies(
                state.Standing.Where(name => !string.Equals(name, mate, StringComparison.OrdinalIgnoreCase)),
                state.Fixed, mate);
        }

        private static MateFallbackDecision Decision(MateFallbackKind kind, string detail)
        {
            return new MateFallbackDecision { Kind = kind, Detail = detail };
        }

        private static string Names(IEnumerable<string> names)
        {
            var list = names.ToList();
            return list.Count == 0 ? "no occurrence" : string.Join(", ", list);
        }
    }
}
