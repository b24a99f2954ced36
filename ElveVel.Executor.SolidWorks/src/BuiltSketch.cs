/*
 * Mutable record that sketch-building code fills in and later reads. Apart from the per-axis hold
 * helpers and the TracksDatumOrigin check, it holds no logic, so callers decide when each field is
 * set. Its collections start empty rather than null, and the readonly pin and hold collections can
 * have their contents changed but can never be replaced.
 */
using System.Collections.Generic;
using System.Linq;
using ElveVel.Executor.Core;

namespace ElveVel.Executor.SolidWorks
{
    /// <summary>
    /// One built sketch: its SOLIDWORKS feature (for selection), the canonical vocabulary id ->
    /// SketchPoint/SketchSegment maps (for dimensions and mates), the stated intent (for the
    /// visual comparison), and how it settled.
    /// </summary>
    public sealed class BuiltSketch
    {
        public global::SolidWorks.Interop.sldworks.Feature SketchFeature;
        public SketchDefinition Definition;
        public Dictionary<string, global::SolidWorks.Interop.sldworks.SketchPoint> Points = new Dictionary<string, global::SolidWorks.Interop.sldworks.SketchPoint>();
        public Dictionary<string, global::SolidWorks.Interop.sldworks.SketchSegment> Segments = new Dictionary<string, global::SolidWorks.Interop.sldworks.SketchSegment>();

        public object HostEntity;
        public SwSketchBuilder.PlaneEntry DatumHost;
        public Frame ActualFrame;
        public FrameMap Map;
        public bool FragileHost;

        public global::SolidWorks.Interop.sldworks.SketchPoint FaceAnchor;
        public double AnchorOffsetU, AnchorOffsetV;

        public global::SolidWorks.Interop.sldworks.Feature FaceCenterReference;

        public BuiltSketch BezierControls;

        public HashSet<string> AuthoredDimensionNames = new HashSet<string>();

        public HashSet<string> GeneratedPinNames = new HashSet<string>();
        /// <summary>
        /// Keeps the order in which pins were added, which the GeneratedPinNames set does not keep.
        /// </summary>
        public readonly List<string> GeneratedPinOrder = new List<string>();
        public readonly Dictionary<string, string> GeneratedPinPoint =
            new Dictionary<string, string>();
        public readonly HashSet<string> HeldXPointIds = new HashSet<string>();
        public readonly HashSet<string> HeldYPointIds = new HashSet<string>();
        public readonly Dictionary<string, global::SolidWorks.Interop.sldworks.DisplayDimension> GeneratedPinDisplays =
            new Dictionary<string, global::SolidWorks.Interop.sldworks.DisplayDimension>();

        /// <summary>
        /// Starts at -1 rather than 0, so a status that was never assigned stays distinct from a
        /// status of 0.
        /// </summary>
        public int ConstrainedStatus = -1;
        public List<string> Notes = new List<string>();
        public List<BindingRecord> Bindings = new List<BindingRecord>();

        public int StructuralTiesApplied;

        /// <summary>
        /// The flag picks the X or Y set, so a point can be held on one axis, on both, or on
        /// neither. Marking the same point twice changes nothing, because the sets ignore
        /// duplicates.
        /// </summary>
        public void MarkAxisHeld(string pointId, bool xAxis)
        {
            (xAxis ? HeldXPointIds : HeldYPointIds).Add(pointId);
        }

        /// <summary>
        /// Removing an id that was never marked on that axis does nothing.
        /// </summary>
        public void ClearAxisHeld(string pointId, bool xAxis)
        {
            (xAxis ? HeldXPointIds : HeldYPointIds).Remove(pointId);
        }

        /// <summary>
        /// True only when there is a datum host with a coordinate system and at least one non-null
        /// driver reports IsLive. A null DatumHost gives false through the ?. check, and so does an
        /// empty driver list.
        /// </summary>
        public bool TracksDatumOrigin => DatumHost?.CoordinateSystem != null
            && DatumHost.OriginDrivers != null
            && DatumHost.OriginDrivers.Any(driver => driver != null && driver.IsLive);
    }
}
