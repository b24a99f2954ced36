using System;
using System.Collections.Generic;
using System.Linq;

namespace ElveVel.Executor.Core
{
    /// <summary>
    /// One mate group while its mates are being added: its constraint system, its mate
    /// definitions, the native mates still to build (Pending), the mates built and kept
    /// (Standing), the pending mates no longer built because fixed placement already holds them
    /// (Skipped), and the occurrences fixed before any mate or pinned by a fallback since.
    /// </summary>
    public sealed class MateGroupState
    {
        public readonly int Group;
        public readonly MateConstraintSystem System;
        public readonly Dictionary<string, MateDefinition> Definitions =
            new Dictionary<string, MateDefinition>(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> Pending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> Standing = new List<string>();
        public readonly HashSet<string> Skipped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Set once the whole group has fallen back to fixed placement.</summary>
        public bool Demoted;

        /// <summary>Occurrences fixed before any mate was added (as their movers).</summary>
        public readonly HashSet<string> Fixed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Occurrences a fallback restored and fixed (as their movers).</summary>
        public readonly HashSet<string> Pinned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public MateGroupState(int group, MateConstraintSystem system, IEnumerable<string> fixedOccurrences)
        {
            Group = group;
            System = system;
            foreach (string occurrence in fixedOccurrences ?? new string[0])
                Fixed.Add(system.Mover(occurrence));
        }

        /// <summary>Every occurrence held in place by fixing: fixed from the start or pinned.</summary>
        public HashSet<string> Held
        {
            get
            {
                var held = new HashSet<string>(Fixed, StringComparer.OrdinalIgnoreCase);
                held.UnionWith(Pinned);
                return held;
            }
        }

        /// <summary>The mates that stand or will still be built, the given one left out.</summary>
        public List<string> Peers(string mate)
        {
            return Standing.Concat(Pending.Where(name => !Skipped.Contains(name)))
                .Where(name => !string.Equals(name, mate, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// The occurrences a mate moves, as their movers: the constraint system's list for a
        /// native mate, joined with the definition's own list (a baked mate has only that one).
        /// </summary>
        public List<string> OccurrencesOf(string mate)
        {
            var names = new List<string>(System.OccurrencesOf(mate));
            MateDefinition definition;
            if (Definitions.TryGetValue(mate, out definition) && definition.Occurrences != null)
                names.AddRange(definition.Occurrences.Where(name => name != null).Select(System.Mover));
            return names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
