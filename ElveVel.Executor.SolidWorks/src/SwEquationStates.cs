using System;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace ElveVel.Executor.SolidWorks
{
    /// <summary>Interpretation of the SOLIDWORKS equation manager's disabled-equation state. Only the state with no
    /// disabled equations is accepted; anything else fails instead of guessing.</summary>
    internal static class SwEquationStates
    {
        /// <summary>Reads the disabled flags by equation index. A zero disabled count gives all false; an out-of-range
        /// count or per-index flags that contradict it fail, and a consistent nonzero count is not supported.</summary>
        public static bool[] ReadDisabled(IEquationMgr manager)
        {
            int count = manager.GetCount();
            int disabledCount = manager.GetDisabledEquationCount();
            // The count is checked before any per-index flag is read.
            if (disabledCount < 0 || disabledCount > count)
                throw new NotSupportedException("native disabled-equation count is inconsistent");
            // With nothing disabled, the result is count entries, all false.
            if (disabledCount == 0) return new bool[count];
            // Per-index flags are compared only to tell a contradictory state apart from a
            // consistent one. Both fail, with different messages.
            if (Enumerable.Range(0, count).Select(index => manager.get_Disabled(index)).ToArray().Count(value => value) != disabledCount)
                throw new NotSupportedException("native indexed equation state contradicts the disabled-equation count");
            throw new NotSupportedException("native positive disabled-equation identities require a restored source probe");
        }
    }
}
