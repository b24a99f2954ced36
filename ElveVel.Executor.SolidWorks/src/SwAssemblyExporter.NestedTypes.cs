/*
 * Declares private helper types nested in the exporter: an outcome enumeration, an identity-based
 * comparer for component objects, and two plain mutable field holders.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    public sealed partial class SwAssemblyExporter
    {
        private enum CouplingProbeOutcome
        {
            Keep,
            Unobservable,
            ToggleReverse,
            SwapRatio,
            Mismatch,
        }
        /// <summary>
        /// Matches components only when both are the same object instance; the RuntimeHelpers hash
        /// ignores any overridden GetHashCode, which keeps hashing consistent with Equals.
        /// </summary>
        private sealed class ReferenceEqualityComparer : IEqualityComparer<IComponent2>
        {
            /// <summary>
            /// The comparer holds no state, so one shared instance serves every caller.
            /// </summary>
            public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();
            public bool Equals(IComponent2 x, IComponent2 y) => ReferenceEquals(x, y);
            public int GetHashCode(IComponent2 obj) => RuntimeHelpers.GetHashCode(obj);
        }
        private sealed class WidthQuantities
        {
            public double WidthMm;
            public double MidMm;
            public double HalfThicknessMm;
            public double Gap1Mm;
            public double Gap2Mm;
        }

        private sealed class RevolvedFaceFacts
        {
            public double RadiusMm;
            public int Sigma;
            /// <summary>
            /// Unlike the radius and sign fields, these two are nullable, so they can stay unset.
            /// </summary>
            public double? ApexOffsetMm;
            public double? SemiAngleDeg;
        }
    }
}
