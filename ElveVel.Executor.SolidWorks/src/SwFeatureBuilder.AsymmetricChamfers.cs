/*
 * Builds SolidWorks reference axes and reference points from a throwaway 3D sketch, and handles
 * asymmetric chamfers: it finds which chamfer dimension belongs to each plan driver by probing,
 * sets each edge's flip from plan points on the distance face, and verifies the built feature.
 * Plan values are in millimetres and degrees; the SolidWorks API works in metres and radians, so
 * every boundary multiplies by MmToM or 1000. All methods share _ctx (document, sketch and feature
 * managers, exporter, log). Claims built by ChamferFaceClaims are the input to both
 * ApplyChamferFaceSenses and VerifyAsymmetricChamfer. The probing helpers edit the live feature
 * and must put every value back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    /// <summary>
    /// Builds plan steps natively: reference axes from a 3D-sketch construction
    /// line, reference points from a 3D-sketch point, and the typed edits and
    /// checks of asymmetric chamfers.
    /// </summary>
    public sealed partial class SwFeatureBuilder
    {
        /// <summary>
        /// Build a RefAxis through a 3D-sketch construction line threaded through
        /// Origin ± 5·Direction, chosen with InsertAxis2. The created axis must run
        /// along the plan direction. The wire endpoints are model coordinates in mm,
        /// converted mm → m at this boundary.
        /// </summary>
        public Feature BuildRefAxis(PlanStep step, RefAxisDefinition def)
        {
            // The direction is normalised to u, so its magnitude does not matter. Example:
            // direction (0,0,2) with origin (10,0,0) gives u=(0,0,1) and endpoints (10,0,-5) and
            // (10,0,5), a 10 mm line. A near-zero length is rejected before it can be used as a
            // divisor.
            var d = def.Direction;
            double length = d.Length;
            if (length < 1e-12) throw new SwStepFailure($"ref_axis {step.NodeId} has a zero direction");
            Vec3 u = new(d.X / length, d.Y / length, d.Z / length);
            Vec3 a = def.Origin + (-5.0 * u);
            Vec3 b = def.Origin + (5.0 * u);

            // The selection is cleared so nothing selected earlier leaks into the new sketch.
            _ctx.Doc.ClearSelection2(true);
            SwCom.Call(() => _ctx.Skm.Insert3DSketch(false), "Insert3DSketch", _ctx.Log);
            _ = _ctx.Skm.ActiveSketch;
            // AddToDB is on only around CreateLine, so the endpoints go straight into the sketch
            // at the exact coordinates rather than through interactive snapping.
            _ctx.Skm.AddToDB = true;
            SketchSegment line = SwCom.Call(() => _ctx.Skm.CreateLine(
                a.X * MmToM, a.Y * MmToM, a.Z * MmToM,
                b.X * MmToM, b.Y * MmToM, b.Z * MmToM), "CreateLine(axis)", _ctx.Log);
            _ctx.Skm.AddToDB = false;
            // Construction geometry keeps the line as a reference and not as sketch profile
            // geometry.
            if (line != null) line.ConstructionGeometry = true;
            // The sketch is closed before the null check, so a failed CreateLine does not leave
            // the 3D sketch open.
            SwCom.Call(() => _ctx.Skm.Insert3DSketch(true), "close 3D sketch", _ctx.Log);
            if (line == null) throw new SwStepFailure("axis construction line creation failed");

            // The last added feature is renamed only if it really is the 3D sketch; any other type
            // is left alone.
            Feature? sketchFeat = _ctx.Ext.GetLastFeatureAdded() as Feature;
            if (sketchFeat is { } && sketchFeat.GetTypeName2() == "3DProfileFeature")
                _sketches.SafeRename(sketchFeat, step.Name + "_axis_geometry");

            // InsertAxis2 builds from the current selection, so the line must be the only selected
            // entity.
            _ctx.Doc.ClearSelection2(true);
            SelectData sdata = ((SelectionMgr)_ctx.Doc.SelectionManager).CreateSelectData();
            if (!line.Select4(false, sdata))
                throw new SwStepFailure("axis construction line could not be selected");
            bool taken = SwCom.Call(() => _ctx.Doc.InsertAxis2(true), "InsertAxis2", _ctx.Log);
            if (!taken) throw new SwStepFailure("InsertAxis2 returned false");

            // The return value of InsertAxis2 is only a flag, so the new feature is read back and
            // its type checked.
            Feature? made = _ctx.Ext.GetLastFeatureAdded() as Feature;
            if (made == null || made.GetTypeName2() != "RefAxis")
                throw new SwStepFailure("axis feature is not a RefAxis (got " +
                    (made == null ? "null" : made.GetTypeName2()) + ")");

            // The native axis's direction must be ±u within tolerance.
            var axisSpec = (IRefAxis)made.GetSpecificFeature2();
            // The six values are two points on the axis in metres; their difference, scaled to mm
            // and normalised, gives the axis direction.
            double[] pr = SwCom.Dbls(axisSpec.GetRefAxisParams());   // six doubles, m
            var cAxis = Vec3Sw.NormalizeOrZero(new Vec3(
                (pr[3] - pr[0]) * 1000.0, (pr[4] - pr[1]) * 1000.0, (pr[5] - pr[2]) * 1000.0));
            // The absolute dot product accepts either sense of the axis. The threshold 0.999999999
            // allows about 4.5e-5 rad (acos of the threshold) of deviation.
            if (Math.Abs(cAxis.Dot(u)) < 0.999999999)
                throw new SwStepFailure("created axis direction deviates from the plan direction");

            _sketches.SafeRename(made, step.Name);
            return made;
        }

        /// <summary>
        /// Build a RefPoint through a 3D-sketch construction point and
        /// InsertReferencePoint(7, 0). The point coordinate is a model position
        /// in mm, converted at this boundary.
        /// </summary>
        public Feature BuildRefPoint(PlanStep step, RefPointDefinition def)
        {
            // Follows the same open, create with AddToDB, and close order as BuildRefAxis, with a
            // single point in place of a line.
            _ctx.Doc.ClearSelection2(true);
            SwCom.Call(() => _ctx.Skm.Insert3DSketch(false), "Insert3DSketch", _ctx.Log);
            _ctx.Skm.AddToDB = true;
            SketchPoint point = SwCom.Call(() => _ctx.Skm.CreatePoint(
                def.Point.X * MmToM, def.Point.Y * MmToM, def.Point.Z * MmToM), "CreatePoint(refpoint)", _ctx.Log);
            _ctx.Skm.AddToDB = false;
            // The sketch is closed before the null check so a failed CreatePoint does not leave it
            // open.
            SwCom.Call(() => _ctx.Skm.Insert3DSketch(true), "close 3D sketch", _ctx.Log);
            if (point == null) throw new SwStepFailure("reference point construction point failed");

            Feature? sketchFeat = _ctx.Ext.GetLastFeatureAdded() as Feature;
            if (sketchFeat is { } && sketchFeat.GetTypeName2() == "3DProfileFeature")
                _sketches.SafeRename(sketchFeat, step.Name + "_point_geometry");

            _ctx.Doc.ClearSelection2(true);
            SelectData sdata = ((SelectionMgr)_ctx.Doc.SelectionManager).CreateSelectData();
            // The point alone is selected because InsertReferencePoint works from the current
            // selection.
            point.Select4(false, sdata);
            object? made = SwCom.Call(
                () => (object)_ctx.Fm.InsertReferencePoint(7, 0, 0, 1),
                "InsertReferencePoint", _ctx.Log);
            if (made == null) throw new SwStepFailure("InsertReferencePoint returned null");
            // If the returned object is not a Feature, the last added feature is used.
            Feature? pointFeat = made as Feature ?? _ctx.Ext.GetLastFeatureAdded() as Feature;

            _sketches.SafeRename(pointFeat, step.Name);
            return pointFeat!;
        }

        /// <summary>Fail a feature whose error code is fatal; log any other error code.</summary>
        public void CheckFeatureHealthy(Feature feat)
        {
            bool isWarning = false;
            // A zero error code means the feature is healthy. For a nonzero code,
            // FeatureHealth.IsFatal decides from the code and the warning flag.
            int code = feat.GetErrorCode2(out isWarning);
            if (code == 0) return;
            if (FeatureHealth.IsFatal(code, isWarning))
                throw new SwStepFailure(
                    $"feature {feat.GetTypeName2()} error code {code}");

            // Non-fatal codes are logged and the build continues.
            _ctx.Log($"feature {feat.GetTypeName2()} carries warning code {code} (isWarn); continuing");
        }

        /// <summary>Delete a feature through its own selection, then rebuild.</summary>
        public void DeleteFeature(Feature feat)
        {
            try
            {
                _ctx.Doc.ClearSelection2(true);
                var selMgr = (SelectionMgr)_ctx.Doc.SelectionManager;
                selMgr.CreateSelectData();
                // Select2 with append false replaces the selection, and the delete runs only if
                // the feature was actually selected. The rebuild runs either way.
                if (feat.Select2(false, 0)) _ctx.Doc.EditDelete();
                _ctx.Doc.EditRebuild3();
            }
            catch (Exception e) { _ctx.Log("feature delete failed: " + e.Message); }
        }

        /// <summary>
        /// One feature is kept per step index; registering the same index again replaces the
        /// earlier entry.
        /// </summary>
        public void RegisterStepFeature(int stepIndex, Feature feature) => _featuresByStep[stepIndex] = feature;
        /// <summary>
        /// The sketch is keyed by node id, and its sketch feature is also registered under the
        /// step's index, overwriting any feature already held there.
        /// </summary>
        public void RecordSketch(PlanStep step, BuiltSketch sketch)
        {
            _sketchesByNode[step.NodeId] = sketch;
            _featuresByStep[step.Index] = sketch.SketchFeature;
        }

        /// <summary>Bind each live chamfer driver (distance, and second distance or
        /// angle) to the dimension resolved for its role; a literal driver is
        /// recorded as a literal binding.</summary>
        private void BindAsymmetricChamferDrivers(Feature feature, PlanStep step, ChamferDefinition definition)
        {
            // Index 0 is always the first distance. Index 1 is the second distance when the plan
            // gives one, otherwise the angle. This matches the slot order that
            // ChamferRoleDimensions returns.
            var drivers = new[] { definition.Distance, definition.Distance2 ?? definition.Angle };
            var roles = new[] { "chamfer_distance", definition.Distance2 is not null ? "chamfer_distance2" : "chamfer_angle" };
            // The dimension behind each role is observed while resolving it: one
            // driver is a length and the other is an angle, but their slot order is
            // SolidWorks' implementation detail.
            var roleDimensions = drivers.Any(driver => driver.IsLive) ? ChamferRoleDimensions(feature, definition) : null;
            for (int index = 0; index < drivers.Length; index++)
            {
                var driver = drivers[index];
                // A literal driver gets no equation; only a binding record is written.
                if (!driver.IsLive) { RecordBinding(step, roles[index], "literal", null, null); continue; }
                // The dimension is looked up again by the name found while probing; if it no
                // longer resolves, the step fails.
                var dimension = _ctx.Doc.Parameter(EquationText.DimensionTarget(roleDimensions![index])) as Dimension;
                if (dimension is null) throw new SwStepFailure("typed chamfer dimension no longer resolves");
                // AddEquationForDimension reports whether the equation was attached. If not, the
                // binding is recorded as numeric_only with the same dimension and equation text.
                bool bound = AddEquationForDimension(dimension, driver.Equation.Text, roles[index]);
                RecordBinding(step, roles[index], bound ? "bound" : "numeric_only", dimension.FullName, driver.Equation.Text);
            }
        }

        /// <summary>The system value of every display dimension that belongs to the
        /// chamfer, keyed by the dimension's full name.</summary>
        private System.Collections.Generic.Dictionary<string, double> ChamferOwnedDimensions(Feature feature)
        {
            // Only dimensions whose full names belong to this feature's name are kept; other
            // display dimensions reached by the walk are skipped.
            var names = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal) { feature.Name };
            var dimensioned = new System.Collections.Generic.Dictionary<string, double>(StringComparer.Ordinal);
            for (object displayObject = feature.GetFirstDisplayDimension(); displayObject is not null;
                 displayObject = feature.GetNextDisplayDimension(displayObject))
            {
                var display = (DisplayDimension)displayObject;
                var dimension = (Dimension)display.GetDimension2(0);
                if (!DimensionName.BelongsToAny(dimension.FullName, names)) continue;
                // System values are SI units (metres or radians) for the active configuration.
                // This is the unit used by the typed slots, so the two can be compared directly.
                double[] values = SwCom.Dbls(dimension.GetSystemValue3((int)swInConfigurationOpts_e.swThisConfiguration, null));
                // Any dimension that does not report exactly one value fails the step, rather than
                // picking one of several.
                if (values.Length != 1) throw new SwStepFailure("chamfer dimension has no single configuration value");
                dimensioned[dimension.FullName] = values[0];
            }
            return dimensioned;
        }

        /// <summary>Read the chamfer's typed first distance and its second distance
        /// or angle from the feature's own definition.</summary>
        private double[] ChamferTypedSlots(Feature feature, bool twoDistances)
        {
            // Selection access must be granted before the definition can be read, and it is always
            // released in the finally block, since reading does not commit anything.
            var data = feature.GetDefinition() as IChamferFeatureData2;
            if (data is null || !data.AccessSelections(_ctx.Doc, null))
                throw new SwStepFailure("typed chamfer dimension access refused");
            try
            {
                // Values come back in system units: metres for distances, radians for the angle.
                return [data.GetEdgeChamferDistance(0),
                    twoDistances ? data.GetEdgeChamferDistance(1) : data.EdgeChamferAngle];
            }
            finally { data.ReleaseSelectionAccess(); }
        }

        /// <summary>Use SolidWorks' own typed chamfer distance/angle edit.</summary>
        private void SetChamferTypedSlot(Feature feature, bool twoDistances, int slot, double value)
        {
            var data = feature.GetDefinition() as IChamferFeatureData2;
            if (data is null || !data.AccessSelections(_ctx.Doc, null))
                throw new SwStepFailure("typed chamfer dimension edit access refused");
            bool committed = false;
            try
            {
                // Slot 0 is always the first distance. Slot 1 is a second distance only when
                // twoDistances is true; otherwise it is the angle.
                if (slot == 0 || twoDistances) data.SetEdgeChamferDistance(slot, value);
                else data.EdgeChamferAngle = value;
                // A refused ModifyDefinition fails the step.
                if (!feature.ModifyDefinition(data, _ctx.Doc, null))
                    throw new SwStepFailure("typed chamfer dimension edit refused");
                committed = true;
            }
            finally { if (!committed) data.ReleaseSelectionAccess(); }
            // The rebuild and health check make a probe value that breaks the model fail right
            // away.
            _ctx.Doc.EditRebuild3();
            CheckFeatureHealthy(feature);
        }

        /// <summary>Identify the two typed slots by changing each and observing which
        /// chamfer-owned dimension changed. Every baseline writes back.</summary>
        private string[] ChamferRoleDimensions(Feature feature, ChamferDefinition definition)
        {
            bool twoDistances = definition.Distance2 is not null;
            // The baseline values and the owned dimension set are captured once; every probe is
            // compared against them and restored to them.
            double[] baseline = ChamferTypedSlots(feature, twoDistances);
            var originalDimensions = ChamferOwnedDimensions(feature);
            var names = new string[2];
            for (int slot = 0; slot < baseline.Length; slot++)
            {
                // Each slot in turn is shrunk by 1%, for example 0.002 m to 0.00198 m. A zero
                // baseline gives a zero probe, no dimension changes, and the step fails as missing
                // or ambiguous.
                double probe = baseline[slot] * 0.99;
                // The watchdog beat comes before each probe, since each probe costs two rebuilds.
                SwWatchdog.BeatCurrent($"resolve native chamfer dimension role {slot}");
                try
                {
                    SetChamferTypedSlot(feature, twoDistances, slot, probe);
                    double[] changed = ChamferTypedSlots(feature, twoDistances);
                    var changedDimensions = ChamferOwnedDimensions(feature);
                    // The edit must set exactly the probed slot, leave the other slot unchanged,
                    // and keep the same set of owned dimension names.
                    if (Math.Abs(changed[slot] - probe) > 1e-10 || Math.Abs(changed[1 - slot] - baseline[1 - slot]) > 1e-10 ||
                        changedDimensions.Count != originalDimensions.Count || changedDimensions.Keys.Any(name => !originalDimensions.ContainsKey(name)))
                        throw new SwStepFailure("native chamfer typed role edit did not preserve its other dimensions");
                    // Exactly one owned dimension may change, and its new value must equal the
                    // probe. That dimension's full name becomes the role name for this slot.
                    var displayed = changedDimensions.Where(row => Math.Abs(row.Value - originalDimensions[row.Key]) > 1e-10).ToArray();
                    if (displayed.Length != 1 || Math.Abs(displayed[0].Value - probe) > 1e-10)
                        throw new SwStepFailure("native chamfer dimension role is missing or ambiguous");
                    names[slot] = displayed[0].Key;
                }
                finally
                {
                    // The baseline is written back even when the probe threw. A failed restore
                    // check throws from the finally block and replaces any earlier exception.
                    SetChamferTypedSlot(feature, twoDistances, slot, baseline[slot]);
                    var restored = ChamferTypedSlots(feature, twoDistances);
                    var restoredDimensions = ChamferOwnedDimensions(feature);
                    // The restore is checked against both typed slots and every owned dimension
                    // value, each to within 1e-10.
                    if (restored.Where((value, index) => Math.Abs(value - baseline[index]) > 1e-10).Any() ||
                        restoredDimensions.Count != originalDimensions.Count || originalDimensions.Any(row =>
                        !restoredDimensions.ContainsKey(row.Key) || Math.Abs(restoredDimensions[row.Key] - row.Value) > 1e-10))
                        throw new SwStepFailure("native chamfer dimension role edit did not restore its baseline");
                }
            }
            // Two slots resolving to one dimension would bind both drivers to it, so that case
            // fails.
            if (names[0] == names[1]) throw new SwStepFailure("native chamfer roles resolve to the same dimension");
            return names;
        }

        /// <summary>Group the plan's probe-owned edges by native model edge. Every
        /// point claimed for an edge must name the same adjacent face afterwards.</summary>
        private List<ChamferFaceClaim> ChamferFaceClaims(ChamferDefinition def)
        {
            // The exporter gives, for each plan probe, the native edges it matched.
            var perProbe = _ctx.Exporter.MatchEdgesPerProbe(def.Edges);
            var claims = new List<ChamferFaceClaim>();
            for (int probeIndex = 0; probeIndex < perProbe.Length; probeIndex++)
                foreach (var edge in perProbe[probeIndex])
                {
                    // Edges are grouped by object reference. A probe's distance-face point is
                    // added to every edge that probe matched. Example: probes 0 and 1 both match
                    // edge E, giving one claim for E with two points. Claims keep first-seen
                    // order.
                    var claim = claims.FirstOrDefault(row => ReferenceEquals(row.Edge, edge));
                    if (claim is null) { claim = new ChamferFaceClaim { Edge = edge }; claims.Add(claim); }
                    claim.Points.Add(def.DistanceFacePoints[probeIndex]);
                }
            return claims;
        }

        /// <summary>Set each stored edge's IsFlipped from its claimed distance face and
        /// the edge's sense in the first adjacent face, then commit the definition.</summary>
        private void ApplyChamferFaceSenses(Feature feat, List<ChamferFaceClaim> claims, string stepName)
        {
            var data = feat.GetDefinition() as IChamferFeatureData2;
            if (data is null) throw new SwStepFailure("chamfer definition unreadable");
            // AccessSelections is required before the stored edges can be read or their flip flags
            // changed.
            if (!SwCom.Call(() => data.AccessSelections(_ctx.Doc, null),
                    "chamfer AccessSelections", _ctx.Log))
                throw new SwStepFailure("chamfer AccessSelections returned false");
            bool committed = false;
            try
            {
                var edges = SwCom.Objs(data.Edges);
                // The feature must hold exactly one edge per claim, and each stored edge must
                // match a claim through IsSame, so no plan edge is missing and no extra edge is
                // present.
                if (edges.Length != claims.Count)
                    throw new SwStepFailure(
                        "chamfer holds " + edges.Length + " edge(s) for " +
                        claims.Count + " matched edge(s)");
                foreach (object element in edges)
                {
                    var storedEdge = (IEdge)element;
                    var claim = claims.FirstOrDefault(row => _ctx.Sw.IsSame(row.Edge, storedEdge) == 1);
                    if (claim is null) throw new SwStepFailure(
                        "the native chamfer holds an edge the plan did not select");
                    // NamedDistanceFace checks that there are two adjacent faces before faces[0]
                    // is used for the sense.
                    var faces = SwCom.Objs(storedEdge.GetTwoAdjacentFaces2()).OfType<IFace2>().ToArray();
                    int distanceFace = NamedDistanceFace(faces, claim,
                        "chamfer distance face for " + stepName);
                    bool faceSense;
                    try { faceSense = storedEdge.EdgeInFaceSense(faces[0]); }
                    catch (Exception e) { throw new SwStepFailure("EdgeInFaceSense failed: " + e.Message); }
                    // Flip is wanted when the distance face index differs from the sense as 0 or
                    // 1. Face 0 with sense true gives flipped; face 0 with sense false gives not
                    // flipped; face 1 gives the reverse.
                    bool wanted = distanceFace != (faceSense ? 1 : 0);
                    SwCom.Call(() => data.SetIsFlipped(storedEdge, wanted), "chamfer SetIsFlipped", _ctx.Log);
                    // The flag is read back because SetIsFlipped is not trusted to have taken
                    // effect.
                    if (data.GetIsFlipped(storedEdge) != wanted)
                        throw new SwStepFailure("chamfer SetIsFlipped did not take on one of the feature's edges");
                }
                if (!SwCom.Call(() => feat.ModifyDefinition(data, _ctx.Doc, null),
                        "chamfer ModifyDefinition", _ctx.Log))
                    throw new SwStepFailure("chamfer ModifyDefinition returned false");
                committed = true;
            }
            finally { if (!committed) data.ReleaseSelectionAccess(); }
        }

        /// <summary>Name the adjacent face (0 or 1) the claimed distance points lie on.
        /// Each point must lie on one face and clearly off the other, and all points
        /// must agree.</summary>
        private int NamedDistanceFace(IFace2[] faces, ChamferFaceClaim claim, string? detail)
        {
            if (faces.Length != 2) throw new SwStepFailure("chamfered edge does not have two adjacent faces");
            int distanceFace = -1;
            foreach (var point in claim.Points)
            {
                var distances = faces.Select(face => FacePointDistanceMm(face, point)).ToArray();
                // The nearer face wins, and a tie picks face 0.
                int matched = distances[0] <= distances[1] ? 0 : 1;
                // MmToM (one thousandth) is reused here as a millimetre tolerance. The point must
                // lie within 0.001 mm of the nearer face, and the two distances must differ by
                // more than that. Example: 0.0002 and 3 mm pass on face 0; 0.0002 and 0.0008 mm
                // fail.
                bool ok = distances[matched] <= MmToM && Math.Abs(distances[0] - distances[1]) > MmToM;
                // A probe record is written only when detail is given, so the verification pass,
                // which passes null, adds no records.
                if (detail is not null) _ctx.Exporter.RecordProbe(new ProbeRecord { Kind = "face",
                    Result = ok ? "matched" : "unmatched", WorstDistanceMm = distances[matched], Detail = detail });
                if (!ok) throw new SwStepFailure($"chamfer distance face point is not strictly inside one adjacent face ({distances[0].ToString("0.######", CultureInfo.InvariantCulture)} / {distances[1].ToString("0.######", CultureInfo.InvariantCulture)} mm)");
                // Every point in the claim must pick the same face. With no points, the result
                // stays -1.
                if (distanceFace >= 0 && distanceFace != matched) throw new SwStepFailure(
                    $"two edge probes claim the same native chamfer edge with different distance faces (adjacent face {distanceFace} and {matched})");
                distanceFace = matched;
            }
            return distanceFace;
        }

        /// <summary>Check that the built chamfer holds the type, edges, distance faces
        /// and values the plan asked for.</summary>
        private void VerifyAsymmetricChamfer(Feature feat, ChamferDefinition def, List<ChamferFaceClaim> claims)
        {
            var data = feat.GetDefinition() as IChamferFeatureData2;
            if (data is null) throw new SwStepFailure("chamfer definition unreadable");
            // Two plan distances expect chamfer type 2; distance plus angle expects type 1.
            int expected = def.Distance2 is not null ? 2 : 1;
            if (data.Type != expected)
                throw new SwStepFailure($"InsertFeatureChamfer built chamfer type {data.Type}, expected {expected}");
            // An equal-distance flag would make the second value meaningless, so it is rejected.
            if (data.EqualDistance) throw new SwStepFailure("the native chamfer reports equal distances; the plan's chamfer is asymmetric");
            if (!SwCom.Call(() => data.AccessSelections(_ctx.Doc, null),
                    "chamfer AccessSelections", _ctx.Log))
                throw new SwStepFailure("chamfer AccessSelections returned false");
            try
            {
                var edges = SwCom.Objs(data.Edges);
                if (edges.Length != claims.Count)
                    throw new SwStepFailure($"chamfer holds {edges.Length} of {claims.Count} matched edge(s)");
                foreach (object element in edges)
                {
                    var storedEdge = (IEdge)element;
                    var claim = claims.FirstOrDefault(row => _ctx.Sw.IsSame(row.Edge, storedEdge) == 1);
                    if (claim is null) throw new SwStepFailure("the native chamfer holds an edge the plan did not select");
                    var faces = SwCom.Objs(storedEdge.GetTwoAdjacentFaces2()).OfType<IFace2>().ToArray();
                    // The face is recomputed from the same claims without recording probes, and
                    // compared with the face implied by the stored flip and both edge senses. A
                    // null result from ChamferDistanceFace is reported as undecidable.
                    int distanceFace = NamedDistanceFace(faces, claim, null);
                    bool flipped = data.GetIsFlipped(storedEdge);
                    int? measured = SwEdgeGeometry.ChamferDistanceFace(
                        storedEdge.EdgeInFaceSense(faces[0]), storedEdge.EdgeInFaceSense(faces[1]), flipped);
                    if (measured != distanceFace) throw new SwStepFailure(
                        $"the native chamfer measures its first distance on {(measured is null ? "an undecidable face" : "adjacent face " + measured)}; the plan's distance face is {distanceFace}");
                }
                // Distances are converted from metres to mm and checked to a relative 1e-4, with a
                // floor of 1 mm in the scale. Example: 2 mm allows 0.0001 mm; 50 mm allows 0.005
                // mm.
                double first = data.GetEdgeChamferDistance(0) * 1000.0;
                if (Math.Abs(first - def.Distance.Value) > 0.0001 * Math.Max(1.0, def.Distance.Value))
                    throw new SwStepFailure($"chamfer first distance built as {first.ToString("0.######")} mm, expected {def.Distance.Value.ToString("0.######")}");
                if (def.Distance2 is not null)
                {
                    double second = data.GetEdgeChamferDistance(1) * 1000.0;
                    if (Math.Abs(second - def.Distance2.Value) > 0.0001 * Math.Max(1.0, def.Distance2.Value))
                        throw new SwStepFailure($"chamfer second distance built as {second.ToString("0.######")} mm, expected {def.Distance2.Value.ToString("0.######")}");
                }
                else
                {
                    // The angle is converted from radians to degrees and checked to an absolute
                    // 0.001 degree.
                    double angle = data.EdgeChamferAngle * 180.0 / Math.PI;
                    if (Math.Abs(angle - def.Angle!.Value) > 1e-3)
                        throw new SwStepFailure($"chamfer angle built as {angle.ToString("0.######")} deg, expected {def.Angle.Value.ToString("0.######")}");
                }
            }
            finally { data.ReleaseSelectionAccess(); }
        }

        private static double FacePointDistanceMm(IFace2 face, Vec3 pointMm)
        {
            // The closest point comes back in metres and is scaled to mm before the Euclidean
            // distance. Example: point (10,0,0) mm with closest point (0.010,0,0.001) m gives a
            // distance of 1 mm.
            double[] closest = SwCom.Dbls(face.GetClosestPointOn(pointMm.X * MmToM, pointMm.Y * MmToM, pointMm.Z * MmToM));
            return Math.Sqrt((closest[0] * 1000.0 - pointMm.X) * (closest[0] * 1000.0 - pointMm.X) +
                (closest[1] * 1000.0 - pointMm.Y) * (closest[1] * 1000.0 - pointMm.Y) +
                (closest[2] * 1000.0 - pointMm.Z) * (closest[2] * 1000.0 - pointMm.Z));
        }
    }
}
