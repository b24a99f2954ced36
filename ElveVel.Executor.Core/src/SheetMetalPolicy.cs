namespace ElveVel.Executor.Core
{
    public static class SheetMetalPolicy
    {
        /// <summary>Starting the flange's sketch on the anchor face already fixes the start
        /// edge, so the remembered flag is the translated one. Starting it on the opposite
        /// face grows away from the anchor, so the flag must state the opposite growth. The
        /// translation is its own inverse: the edit-back must ask for the flag the flange
        /// grew with, not the one it was created with, or re-targeting a side flange would
        /// reverse the rebuild against a model the update has already proven equal.</summary>
        public static bool GrowsAlongSketchNormal(bool reverse, bool frameFlipped)
        {
            // Returns true when both inputs agree: not reversed and not flipped, or reversed and
            // flipped. Either one alone gives false.
            return reverse == frameFlipped;
        }

        public static bool ReverseFlangeFlags(bool growsAlongSketchNormal)
        {
            // Inverts: growth along the sketch normal asks for an unreversed flange, and growth
            // against it asks for a reversed one.
            return !growsAlongSketchNormal;
        }

        /// <summary>Whether folding the single member against the lying leaf raises the far
        /// side of the bend rather than bending it onto the anchored one.</summary>
        public static bool FoldFlip(Vec3 toward, Vec3 fixedFaceNormal)
        {
            // Strictly negative, so a perpendicular direction (dot product 0) is not a flip.
            return toward.Dot(fixedFaceNormal) < 0.0;
        }

        /// <summary>Whether a declared position already holds for free. The port drags to wizard
        /// CENTRE, where `OffsetBendEx`'s uniform inset is 0: the flaps then sit in the gap
        /// between them, neither faces parallel nor coincident, and the native Position token
        /// reads 0 whatever is asked — accepting that read-back as the request is exactly the
        /// unsatisfiable no-op the gate exists to fail, and a position that is the facility's
        /// default is not a thing to demand. A declared
        /// non-default position always interprets native faces, including an egg-shaped body
        /// whose two faces happen to agree at their probe points.</summary>
        public static bool PositionHolds(string position, bool sketchAgreesWithFace)
        {
            // Centreline holds even when sketch and face disagree. Every other position depends on
            // the face check.
            return sketchAgreesWithFace || position == "bend_centerline";
        }

        /// <summary>Strict from birth: the constructor is called only on the BendV2 path, and a
        /// position the compiler did not produce is a plan it refused to write. Silently reading
        /// an unknown position as centreline faked exactly the success this file refuses.</summary>
        public static short BendPosition(string position) => position switch
        {
            "bend_centerline" => 0, // MtBendCentreLine
            "material_outside" => 2, // MtOutsideSetback
            "bend_outside" => 3, // MtOutsideBend
            _ => throw new System.ArgumentException("unknown sheet fold position " + position),
        };

        /// <summary>
        /// Differs from BendPosition only for centreline (4 here, 0 there). Unknown positions throw
        /// in both.
        /// </summary>
        public static int PositionType(string position) => position switch
        {
            "bend_centerline" => 4, // SwConst_BendPostionTypeEnum_e.swBendPositionCenterline
            "material_outside" => 2, // swBendPositionOutsideSetback
            "bend_outside" => 3, // swBendPositionOutside
            _ => throw new System.ArgumentException("unknown sheet fold position " + position),
        };
    }
}
