/*
 * Resolves the frame that a mate reference points at and offers small helpers for 4x4 transforms
 * stored row-major as 16 doubles. PartFrame traces an occurrence back to its part definition,
 * either through an insert step or through a component pattern's seed. It then finds the matching
 * interface on that part and reorders its rotation columns by subref. AxisColumn reads one
 * rotation column as an axis, and Multiply4x4 composes two frames.
 */
using System;

namespace ElveVel.Executor.Core
{
    public static class MateFrames
    {
        public static double[] ApplySubref(double[] frame16, string subref)
        {
            // The input is cloned first, so the caller's array is never modified, even when it is
            // returned unchanged.
            double[] f = (double[])frame16.Clone();
            if (string.IsNullOrEmpty(subref))
            {
                return f;
            }

            int[] col;
            if (subref == "x_axis" || subref == "yz_plane")
            {
                // Output column c takes input column col[c], so here the new z column is the old x
                // column. Unknown subrefs return the frame unchanged.
                col = new int[] { 1, 2, 0 };
            }
            else if (subref == "y_axis" || subref == "xz_plane")
            {
                // Here the new z column is the old y column.
                col = new int[] { 2, 0, 1 };
            }
            else
            {
                return f;
            }

            // Copying again keeps the translation column and the bottom row, because only the
            // upper 3x3 is overwritten.
            double[] outFrame = (double[])f.Clone();
            for (int c = 0; c < 3; c++)
            {
                for (int r = 0; r < 3; r++)
                {
                    outFrame[r * 4 + c] = f[r * 4 + col[c]];
                }
            }

            return outFrame;
        }

        public static double[] AxisColumn(double[] frame16, MateEntityRef ent)
        {
            // Defaults to column 2 (z). A feature ending "__xz" picks column 1 and "__yz" picks
            // column 0, but a point entity always uses column 2.
            int col = 2;
            string feat = ent.Feature == null ? "" : ent.Feature;
            if (feat.EndsWith("__xz"))
            {
                col = 1;
            }
            else if (feat.EndsWith("__yz"))
            {
                col = 0;
            }

            if (ent.Entity == "point")
            {
                col = 2;
            }

            // Indices col, 4+col and 8+col are the first three rows of that column.
            return new double[] { frame16[col], frame16[4 + col], frame16[8 + col] };
        }

        public static string DefinitionOfOccurrence(BuildPlan plan, string occurrence)
        {
            foreach (PlanStep s in plan.Steps)
            {
                // The first insert step whose name matches case-insensitively wins.
                if (s.Op == "insert_component" && string.Equals(s.Name, occurrence, StringComparison.OrdinalIgnoreCase))
                {
                    return ((InsertComponentDefinition)s.Definition).Definition;
                }
            }

            // A name with no insert step may be a pattern copy. Recursing on its seed also handles
            // seeds that are themselves copies.
            string seed = PatternSeedOf(plan, occurrence);
            if (seed != null)
            {
                return DefinitionOfOccurrence(plan, seed);
            }

            return null;
        }

        public static string PatternSeedOf(BuildPlan plan, string occurrence)
        {
            foreach (PlanStep s in plan.Steps)
            {
                if (s.Op == "component_pattern")
                {
                    ComponentPatternDefinition d = (ComponentPatternDefinition)s.Definition;
                    // With Count 3 and Count2 2, total is 6, so copies are named seed__1 through
                    // seed__5. Index 0 is the seed itself.
                    int total = d.Count * (d.Count2 == null ? 1 : d.Count2.Value);
                    foreach (string seed in d.Seeds)
                    {
                        for (int i = 1; i < total; i++)
                        {
                            if (string.Equals(seed + "__" + i.ToString(), occurrence, StringComparison.OrdinalIgnoreCase))
                            {
                                return seed;
                            }
                        }
                    }
                }
            }

            return null;
        }

        public static double[] PartFrame(BuildPlan plan, MateEntityRef ent)
        {
            if (ent == null || ent.Interface == null)
            {
                return null;
            }

            if (ent.Datum != null)
            {
                // A datum frame is returned as stored, without any subref applied.
                return ent.Datum.Frame;
            }

            string def = DefinitionOfOccurrence(plan, ent.Occurrence);
            if (def == null)
            {
                return null;
            }

            foreach (AssemblyComponent c in plan.Components)
            {
                if (c.Kind != "part" || !string.Equals(c.Name, def, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                foreach (AssemblyInterface iface in c.Interfaces)
                {
                    if (string.Equals(iface.Name, ent.Interface, StringComparison.OrdinalIgnoreCase))
                    {
                        return ApplySubref(iface.Frame, ent.Subref);
                    }
                }
            }

            return null;
        }

        public static double[] Multiply4x4(double[] a, double[] b)
        {
            double[] m = new double[16];
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    double sum = 0;
                    for (int k = 0; k < 4; k++)
                    {
                        // This is the ordinary row-by-column product a·b over row-major arrays.
                        sum += a[r * 4 + k] * b[k * 4 + c];
                    }

                    m[r * 4 + c] = sum;
                }
            }

            return m;
        }
    }
}
