using System;
using System.Collections.Generic;

namespace ElveVel.Executor.Core
{
    public static class EquationRollback
    {
        /// <summary>The indices of the equations whose left side names <paramref name="target"/>
        /// (quoted or not, ignoring case, as SolidWorks names do), highest index first so that
        /// deleting them in this order leaves the remaining indices valid.</summary>
        public static List<int> IndicesFor(IList<string> equations, string target)
        {
            var indices = new List<int>();
            string wanted = Unquote(target);
            if (equations == null || string.IsNullOrEmpty(wanted)) return indices;
            for (int i = equations.Count - 1; i >= 0; i--)
            {
                string text = equations[i];
                if (text == null) continue;
                int equals = text.IndexOf('=');
                if (equals < 0) continue;
                if (string.Equals(Unquote(text.Substring(0, equals)), wanted, StringComparison.OrdinalIgnoreCase))
                    indices.Add(i);
            }
            return indices;
        }

        private static string Unquote(string side)
        {
            if (side == null) return null;
            string trimmed = side.Trim();
            if (trimmed.Length >= 2 && trimmed[0] == '"' && trimmed[trimmed.Length - 1] == '"')
                trimmed = trimmed.Substring(1, trimmed.Length - 2).Trim();
            return trimmed;
        }
    }
}
