using SolidWorks.Interop.sldworks;

namespace ElveVel.Executor.SolidWorks
{
    internal static class NativeFeatureGeometryProbe
    {
        /// <summary>
        /// Gives a short label for a selection value. Null yields "null", and the first matching
        /// interface wins, so the order of the checks decides the label.
        /// </summary>
        internal static string ObjectValue(object value)
        {
            if (value == null) return "null";
            if (value is IFace2) return "face";
            if (value is IEdge) return "edge";
            if (value is IVertex) return "vertex";
            if (value is ISketchPoint) return "sketch_point";
            if (value is IFeature feature) return "feature:" + feature.GetTypeName2() + ":" + feature.Name;
            return value.GetType().FullName;
        }
    }
}
