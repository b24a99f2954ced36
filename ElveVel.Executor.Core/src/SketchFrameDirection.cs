namespace ElveVel.Executor.Core
{
    /// <summary>How the recorded reference frame relates to the frame of the sketch
    /// that actually got built.</summary>
    public static class SketchFrameDirection
    {
        /// <summary>True when the authored frame's local z opposes the built sketch's.
        /// A degenerate axis - no direction to compare - is never flipped.</summary>
        public static bool Flipped(Frame authored, Frame actual)
        {
            if (authored.Z.Length < 1e-9 || actual.Z.Length < 1e-9) return false;
            // A perpendicular pair (dot exactly 0) counts as not flipped. Only an angle over 90
            // degrees flips.
            return authored.Z.Dot(actual.Z) < 0;
        }

        /// <summary>Whether an extruded cut reverses its plan direction: a backward plan
        /// direction, cancelled by a frame flip.</summary>
        public static bool ReverseFlag(string planDirection, bool frameFlipped)
        {
            // Exclusive or: backward plus a flip gives false, and forward plus a flip gives true.
            return (planDirection == "backward") != frameFlipped;
        }
    }
}
