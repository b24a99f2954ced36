/*
 * Rejects an asset path from a plan by throwing PlanSchemaError, prefixed with the caller's
 * location, at the first rule it breaks; a passing path is relative, '/'-separated, under assets/,
 * free of empty, '.' or '..' segments, and ends in .step or .sldlfp.
 */
using System;

namespace ElveVel.Executor.Core
{
    public static partial class PlanLoader
    {
        private static void ValidateAssetPath(string path, string where, bool allowNested)
        {
            if (path.IndexOf('\\') >= 0)
                throw new PlanSchemaError(where + ": asset paths use '/' separators; got '" + path + "'");
            if (path.StartsWith("/"))
                throw new PlanSchemaError(where + ": asset paths must be relative; got '" + path + "'");
            if (!path.StartsWith("assets/"))
                throw new PlanSchemaError(where + ": asset paths must live under assets/; got '" + path + "'");

            // A trailing or doubled slash, as in "assets/" or "assets//a.step", yields an empty
            // segment and is rejected below.
            string[] segs = path.Split('/');
            foreach (string s in segs)
                if (s == "" || s == "." || s == "..")
                    throw new PlanSchemaError(where + ": asset path traversal or empty segment; got '" + path + "'");
            // Segment 0 is already known to be "assets", so only later segments go through
            // IsSafePathSegment.
            for (int i = 1; i < segs.Length; i++)
                if (!IsSafePathSegment(segs[i]))
                    throw new PlanSchemaError(where + ": asset path contains an unsafe segment; got '" + path + "'");
            // "assets/a.step" has 2 segments and passes either way; "assets/x/a.step" has 3 and
            // passes only when allowNested is true.
            if (segs.Length != 2 && !(allowNested && segs.Length > 2))
            {
                string shape = allowNested ? "at least assets/<file>" : "exactly assets/<file>";
                throw new PlanSchemaError(where + ": asset paths are " + shape + "; got '" + path + "'");
            }
            if (!segs[segs.Length - 1].EndsWith(".step") && !segs[segs.Length - 1].EndsWith(".sldlfp"))
                throw new PlanSchemaError(where + ": assets must be STEP bodies or native library profiles; got '" + path + "'");
        }
    }
}
