using System.Collections.Generic;

namespace ElveVel.Executor.Core
{
    /// <summary>The segment materialization rule as data, so the state contract knows
    /// exactly which entities an extrude actually uses.</summary>
    public static class ProfilePolicy
    {
        /// <summary>The segments an extrusion uses: construction entities stay out.</summary>
        public static List<string> ProfileSegments(IEnumerable<string> builtSegmentIds,
            SketchDefinition def)
        {
            HashSet<string> construction = new HashSet<string>();
            // With no definition or entity list, every built segment counts as profile.
            if (def != null && def.Entities != null)
                foreach (SketchEntity entity in def.Entities)
                    if (entity.Construction) construction.Add(entity.Id);
            List<string> profile = new List<string>();
            // Keeps the built order and any duplicates. Ids absent from the definition are kept.
            foreach (string id in builtSegmentIds)
                if (!construction.Contains(id)) profile.Add(id);
            return profile;
        }
    }
}
