/*
 * Classifies a plan operation name as one of four datum or reference-geometry operations.
 */
namespace ElveVel.Executor.Core
{
    // Datum features and reference geometry.
    public static class DatumOps
    {
        public static bool IsDatumOp(string op) =>
            op == "ref_plane" || op == "ref_axis" || op == "ref_point" || op == "coordinate_system";
    }
}
