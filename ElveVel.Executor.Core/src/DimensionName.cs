using System;
using System.Collections.Generic;

namespace ElveVel.Executor.Core
{
    /// <summary>Classifies dimensions purely by their name - "D<n>@<feature>" -
    /// so attribution never needs FeatureByName or Feature.GetDefinition().</summary>
    public static class DimensionName
    {
        /// <summary>The owner's name for a "<Prefix><n>@<owner>" or
        /// "<Prefix><n>@<owner>@<more>" dimension full name, or null when
        /// the name carries no owner: everything after the first '@' separator
        /// and before the second, when one exists.</summary>
        public static string OwnerFeature(string dimensionFullName)
        {
            if (dimensionFullName == null) return null;
            // Examples: "D1@Sketch2" gives "Sketch2", "D1@Boss@Part1" gives "Boss", and "D1" with
            // no '@' gives null.
            int first = dimensionFullName.IndexOf('@');
            if (first < 0) return null;
            // Searching from first + 1 skips the first separator, and anything after the second
            // '@' is ignored.
            int second = dimensionFullName.IndexOf('@', first + 1);
            return second < 0
                ? dimensionFullName.Substring(first + 1)
                : dimensionFullName.Substring(first + 1, second - first - 1);
        }

        /// <summary>True when the dimension belongs to the named owner.</summary>
        public static bool BelongsToFeature(string dimensionFullName, string featureName)
        {
            if (dimensionFullName == null || featureName == null) return false;
            // Ordinal: owner names must match exactly, case included.
            return string.Equals(OwnerFeature(dimensionFullName), featureName,
                StringComparison.Ordinal);
        }

        /// <summary>True when the dimension belongs to any of the given owner
        /// names.</summary>
        public static bool BelongsToAny(string dimensionFullName, IEnumerable<string> ownerNames)
        {
            // A null name or owner list is never a match, and an empty list matches nothing.
            if (dimensionFullName == null || ownerNames == null) return false;
            string owner = OwnerFeature(dimensionFullName);
            foreach (string name in ownerNames)
                if (string.Equals(owner, name, StringComparison.Ordinal)) return true;
            return false;
        }
    }
}
