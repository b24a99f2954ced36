/*
 * Decides whether a perturbed assembly came back as it was found. SameValue checks one dimension
 * read back against the value set; Mismatch walks the before and after inspections together
 * through Difference and returns a sentence for the first difference, located by a path like
 * parts[2].mass, or null. Both rest on Close, a relative tolerance floored at magnitude one, and
 * Show renders values inside the messages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ElveVel.Executor.Core
{
    /// <summary>
    /// Whether a perturbed assembly came back as it was found: a dimension value reads back as
    /// set, and the assembly inspected after the restore matches the one inspected before.
    /// </summary>
    public static class AssemblyPerturbRestore
    {
        /// <summary>Relative tolerance of a dimension value (metres or radians), floored at one unit.</summary>
        public const double ValueTolerance = 1e-9;

        /// <summary>Relative tolerance of an inspected number, floored at one unit (mm for lengths).</summary>
        public const double InspectionTolerance = 1e-6;

        public static bool SameValue(double expected, double actual)
        {
            // With ValueTolerance 1e-9, an expected 0.05 m allows 1e-9 absolute (the floor), while
            // 2000 allows 2e-6.
            return Close(expected, actual, ValueTolerance);
        }

        /// <summary>Null when the two inspections agree; otherwise the first difference, by path.</summary>
        public static string Mismatch(JsonValue before, JsonValue after)
        {
            return Difference("", before, after);
        }

        private static string Difference(string path, JsonValue before, JsonValue after)
        {
            // An empty path means the root, which messages call "the assembly".
            string where = path.Length == 0 ? "the assembly" : path;
            // Two nulls agree; a single null is reported as new or gone depending on which side
            // holds it.
            if (before == null || after == null)
                return before == after ? null : where + " is " + (before == null ? "new" : "gone") + " after the restore";
            if (before.Type != after.Type)
                return where + " is " + Show(after) + " after the restore, " + Show(before) + " before";
            switch (before)
            {
                case JsonValue.Object a:
                {
                    var b = (JsonValue.Object)after;
                    // Keys of before are checked first, in their order, so a changed or missing
                    // key is reported ahead of any key that exists only after.
                    foreach (KeyValuePair<string, JsonValue> item in a.Items)
                    {
                        JsonValue other;
                        string child = path.Length == 0 ? item.Key : path + "." + item.Key;
                        if (!b.TryGet(item.Key, out other))
                            return child + " is gone after the restore";
                        string difference = Difference(child, item.Value, other);
                        if (difference != null) return difference;
                    }
                    foreach (KeyValuePair<string, JsonValue> item in b.Items)
                        if (!a.ContainsKey(item.Key))
                            return (path.Length == 0 ? item.Key : path + "." + item.Key) + " is new after the restore";
                    return null;
                }
                case JsonValue.Array a:
                {
                    var b = (JsonValue.Array)after;
                    // Arrays are compared position by position, so the same entries in another
                    // order count as a difference.
                    if (a.Items.Count != b.Items.Count)
                        return where + " holds " + b.Items.Count + " entries after the restore, " + a.Items.Count + " before";
                    for (int i = 0; i < a.Items.Count; i++)
                    {
                        string difference = Difference(path + "[" + i + "]", a.Items[i], b.Items[i]);
                        if (difference != null) return difference;
                    }
                    return null;
                }
                case JsonValue.Number a:
                    // With InspectionTolerance 1e-6, 100.0 against 100.00005 differs by 5e-5,
                    // within 1e-4, so the values agree.
                    return Close(a.Value, ((JsonValue.Number)after).Value, InspectionTolerance)
                        ? null
                        : where + " is " + Show(after) + " after the restore, " + Show(before) + " before";
                case JsonValue.String a:
                    return a.Value == ((JsonValue.String)after).Value
                        ? null
                        : where + " is " + Show(after) + " after the restore, " + Show(before) + " before";
                case JsonValue.Bool a:
                    return a.Value == ((JsonValue.Bool)after).Value
                        ? null
                        : where + " is " + Show(after) + " after the restore, " + Show(before) + " before";
                // Reached when both values are JSON null, since the types already match, so they
                // agree.
                default:
                    return null;
            }
        }

        private static bool Close(double a, double b, double relative)
        {
            // A NaN on either side makes the comparison false, so NaN is never close to anything,
            // not even to itself.
            return Math.Abs(a - b) <= relative * Math.Max(1.0, Math.Max(Math.Abs(a), Math.Abs(b)));
        }

        private static string Show(JsonValue value)
        {
            switch (value)
            {
                case JsonValue.String s: return Json.WriteString(s.Value);
                case JsonValue.Number n: return n.Value.ToString("R", CultureInfo.InvariantCulture);
                case JsonValue.Bool b: return b.Value ? "true" : "false";
                case JsonValue.Null _: return "null";
                case JsonValue.Array a: return "a list of " + a.Items.Count;
                // Covers objects, the only kind left.
                default: return "an object";
            }
        }
    }
}
