namespace ElveVel.Executor.Core
{
    /// <summary>Unit relations between a mate's recorded reverse flag, its motion signs
    /// and SolidWorks' native alignment.</summary>
    public static class SwMateDirections
    {
        /// <summary>The reverse flag a gear pair implies: the native reverse, flipped
        /// when the two rotation signs differ.</summary>
        public static bool GearPlannedReverse(bool nativeReverse, int signA, int signB)
        {
            // Signs compare by equality, so any two different ints count as opposed. Example:
            // native false with signs 1 and -1 gives true.
            return nativeReverse != (signA != signB);
        }

        /// <summary>A rack-pinion mesh: true when the native reverse matches whether the
        /// rack's translation opposes the pinion's rotation.</summary>
        public static bool RackPlannedReverse(bool nativeReverse, int signRack, int signPinion)
        {
            // The negation of the gear rule: native false with differing signs gives false.
            return nativeReverse == (signRack != signPinion);
        }

        /// <summary>Creation normalization: what to write at creation time so the
        /// saved pair lands on the recorded state - the reported reverse, flipped
        /// when the native axes oppose.</summary>
        public static bool GearCreationReverse(bool reportedReverse, bool nativeAxesOpposed)
        {
            return reportedReverse != nativeAxesOpposed;
        }

        public static bool RackCreationReverse(bool reportedReverse)
        {
            // Creation always writes the opposite of the reported reverse.
            return !reportedReverse;
        }

        /// <summary>The planned state, flipped when the bore sides plus the reversed
        /// datum planes are odd.</summary>
        public static bool TangentNativeAntiAligned(bool plannedAntiAligned,
                int boreSides, int reversedDatumPlanes)
        {
            // Example: 1 bore side plus 2 reversed planes is 3, which is odd, so the planned state
            // flips. Counts are expected to be non-negative.
            return plannedAntiAligned != (((boreSides + reversedDatumPlanes) % 2) == 1);
        }

        /// <summary>The planned same-distance state, flipped when the two signs
        /// differ.</summary>
        public static bool SymmetricNativeAntiAligned(bool plannedAntiAligned,
                int signA, int signB)
        {
            return plannedAntiAligned != (signA != signB);
        }
    }
}
