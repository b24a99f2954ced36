/*
 * Decides whether a reopen check fails and supplies the counts it needs, working through
 * caller-supplied delegates so any feature or component model fits. MustFail combines the rebuild
 * result with the fatal-feature and mismatch counts. CountFatalFeatures walks a feature tree,
 * CountFatalComponentFeatures sums per-document counts across components, and LoadedDocument finds
 * a component's open document by path.
 */
using System;
using System.Collections.Generic;

namespace ElveVel.Executor.Core
{
    public static class ReopenGatePolicy
    {
        public static bool MustFail(
            bool rebuilt,
            int fatalFeatureErrors,
            int mismatchCount)
        {
            // Any single condition fails the gate: no rebuild, one fatal feature, or one mismatch.
            return !rebuilt || fatalFeatureErrors > 0 || mismatchCount > 0;
        }

        public static int CountFatalFeatures<T>(
            IEnumerable<T> roots,
            Func<T, string> name,
            Func<T, IEnumerable<T>> children,
            Func<T, bool> isFatal) where T : class
        {
            var count = 0;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void Visit(T feature)
            {
                if (feature == null) return;
                string featureName = name(feature);
                // A repeated name, compared ignoring case, is skipped together with its subtree,
                // which also ends any cycle through named features; unnamed features are always
                // visited.
                if (featureName != null && !seen.Add(featureName)) return;
                if (isFatal(feature)) count++;
                foreach (T child in children(feature)) Visit(child);
            }
            foreach (T root in roots) Visit(root);
            return count;
        }

        public static int? CountFatalComponentFeatures<T>(
            IEnumerable<T> components,
            Func<T, string> path,
            Func<T, bool> isSuppressed,
            Func<T, int?> fatalCount,
            out string unavailablePath)
        {
            var count = 0;
            unavailablePath = null;
            var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (T component in components)
            {
                if (isSuppressed(component)) continue;
                string documentPath = path(component);
                // Instances of one loaded document expose the same feature graph.
                if (documentPath != null && !seenPaths.Add(documentPath)) continue;
                int? fatal = fatalCount(component);
                // One component whose count cannot be read makes the total unknown, so the method
                // returns null and reports that component's path.
                if (!fatal.HasValue)
                {
                    unavailablePath = documentPath ?? "<unknown>";
                    return null;
                }
                count += fatal.Value;
            }
            return count;
        }

        public static TDocument LoadedDocument<TComponent, TDocument>(
            IEnumerable<TComponent> components,
            string expectedPath,
            Func<TComponent, string> path,
            Func<TComponent, bool> isSuppressed,
            Func<TComponent, TDocument> document) where TDocument : class
        {
            foreach (TComponent component in components)
            {
                if (isSuppressed(component)) continue;
                // Paths match ignoring case; the first unsuppressed match with a non-null document
                // wins, and later instances are tried only when an earlier one yields null.
                if (!string.Equals(path(component), expectedPath, StringComparison.OrdinalIgnoreCase))
                    continue;
                TDocument loaded = document(component);
                if (loaded != null) return loaded;
            }
            return null;
        }
    }
}
