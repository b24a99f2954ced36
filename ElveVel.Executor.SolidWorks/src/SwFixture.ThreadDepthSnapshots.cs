/*
 * Records and checks the native state of a SolidWorks Hole Wizard feature and its cosmetic thread
 * children while thread depths are edited and then put back. MultiThreadProbe.Snapshot inspects
 * the open document and builds a stage record. If a baseline exists, it rejects any change other
 * than thread depth. SetDepth edits one dimension and rebuilds, and Restore writes every original
 * value back and then proves the baseline returned. MultiThreadDepthHarness opens an independent
 * working copy, replays the parent by persistent reference, pins the one owned cosmetic child and
 * its driving linear dimension on the first snapshot, and re-resolves that child later. Each step
 * saves before it throws, so observations made so far survive a failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using ElveVel.Executor.Core;

namespace ElveVel.Executor.SolidWorks {
public static partial class SwFixture {
    sealed partial class MultiThreadProbe {
        /// <summary>
        /// Builds a stage for the given label, returns it, and also appends it to phases. If a
        /// baseline stage exists, only the parent's ThreadDepth property and each child's
        /// blind_depth_si may differ from it.
        /// </summary>
        internal JsonValue.Object Snapshot(string label) {
            log("snapshot " + label);
            // Takes a fresh inspection on every call and writes it next to the results as
            // "<label>-inspection.json" in UTF-8 without a byte-order mark.
            JsonValue.Object snapshot = new SwInspector(sw, log).InspectOpen(doc);
            File.WriteAllText(Path.Combine(output, label + "-inspection.json"),
                Json.Write(snapshot), new UTF8Encoding(false));
            IFeature current = Parent();
            // Single throws unless exactly one inspected feature carries the parent's persistent
            // reference, Base64-encoded, so the parent must appear once in the inspection.
            JsonValue.Object row = ((JsonValue.Array)snapshot.Get("features")).Items.Cast<
                JsonValue.Object>().Single(item => item.TryGet(
                    "persistent_reference", out JsonValue id)
                    && id.AsString() == Convert.ToBase64String(parentReference));
            JsonValue.Object stage = new JsonValue.Object();
            stage.Add("stage", new JsonValue.String(label));
            // The stage goes into phases before it is filled, so this Save and every later Save
            // record whatever the stage holds so far, even if a check below throws.
            phases.Add(stage);
            Save();
            stage.Add("owned_dimension_census", DimensionCensus());
            stage.Add("native_properties", ((JsonValue.Object)row.Get("definition"))
                .Get("native_properties"));
            stage.Add("bodies", snapshot.Get("bodies"));
            stage.Add("equations", snapshot.Get("equations"));
            stage.Add("whats_wrong_count", snapshot.Get("whats_wrong_count"));
            stage.Add("force_rebuild", snapshot.Get("force_rebuild"));
            // A missing or non-Bool force_rebuild fails the check, as does false. The
            // whats_wrong_count cast runs only when the rebuild value is true, and any nonzero
            // count fails. Saving first keeps the failing stage on disk.
            if (!(snapshot.Get("force_rebuild") is JsonValue.Bool rebuilt)
                || !rebuilt.Value
                || ((JsonValue.Number)snapshot.Get("whats_wrong_count")).Value != 0) {
                Save();
                throw new SwExportFailure("precondition",
                    "multi-thread snapshot is not a clean rebuilt native state");
            }
            // Gathers the persistent reference of every edge on every face of the parent. An edge
            // shared by two faces is stored once because of the set, and ordinal comparison keeps
            // the references exact.
            HashSet<string> parentFaceOwnedEdges = new HashSet<string>(StringComparer.Ordinal);
            foreach (object faceRaw in SwCom.Objs(current.GetFaces())) {
                IFace2 face = faceRaw as IFace2 ?? throw new SwExportFailure("precondition",
                    "Wizard owned-face census is unreadable");
                foreach (object edgeRaw in SwCom.Objs(face.GetEdges())) {
                    IEdge edge = edgeRaw as IEdge ?? throw new SwExportFailure("precondition",
                        "Wizard owned-edge census is unreadable");
                    parentFaceOwnedEdges.Add(PersistentReference(edge));
                }
            }
            // Sorting ordinally makes the array deterministic, so the serialized text comparison
            // against the baseline below does not depend on face or edge enumeration order.
            JsonValue.Array edgeReferences = new JsonValue.Array();
            foreach (string value in parentFaceOwnedEdges.OrderBy(value => value,
                StringComparer.Ordinal)) {
                edgeReferences.Add(new JsonValue.String(value));
            }
            stage.Add("parent_owned_edge_references", edgeReferences);
            JsonValue.Array points = new JsonValue.Array();
            stage.Add("native_location_points", points);
            // If the parent's definition is not a Wizard hole definition, the method stops here,
            // before any selection access is opened.
            if (!(current.GetDefinition() is IWizardHoleFeatureData2 wizard)) {
                throw new SwExportFailure("precondition",
                    "native Wizard definition is unavailable");
            }
            // The flag lets the finally block release selection access only when it was granted.
            // The COM definition object is released whether or not reading succeeded.
            bool selectionsAccessed = false;
            try {
                stage.Add("parent_thread_depth_si", new JsonValue.Number(
                    wizard.ThreadDepth, false, true));
                // Selection access must be granted before the sketch points are read. If it is
                // refused, the method throws, and nothing is released except the definition.
                selectionsAccessed = wizard.AccessSelections(doc, null);
                if (!selectionsAccessed) {
                    throw new SwExportFailure("precondition",
                        "native Wizard point selection access refused");
                }
                foreach (object pointRaw in SwCom.Objs(wizard.GetSketchPoints())) {
                    ISketchPoint point = pointRaw as ISketchPoint
                        ?? throw new SwExportFailure("precondition",
                            "Wizard native point census is unreadable");
                    Sketch sketch = point.GetSketch();
                    Frame frame = new SwSketchBuilder(null).ReadSketchFrame(sketch);
                    // Point coordinates are sketch-local API values in metres, so they are scaled
                    // to millimetres before mapping through the sketch frame. For example, X =
                    // 0.0125 becomes 12.5 before the transform.
                    Vec3 model = frame.ToModel(new Vec3(point.X * 1000, point.Y * 1000,
                        point.Z * 1000));
                    JsonValue.Object item = new JsonValue.Object();
                    // GetID returns the point's identifier as an array of numbers, and the array
                    // is stored as read.
                    item.Add("id", MultiThreadNumbers(SwCom.Dbls(point.GetID())));
                    item.Add("type", new JsonValue.Number((double)point.Type, true, false));
                    item.Add("sketch_is_3d", new JsonValue.Bool(sketch.Is3D()));
                    item.Add("model_mm", MultiThreadNumbers(new double[] {
                        model.X, model.Y, model.Z }));
                    points.Add(item);
                }
            } finally {
                if (selectionsAccessed) {
                    wizard.ReleaseSelectionAccess();
                }
                Marshal.ReleaseComObject(wizard);
            }
            // Each child row is added to the array before its fields are filled, so a failure part
            // way through still leaves the partial row in the stage.
            JsonValue.Array cosmetics = new JsonValue.Array();
            stage.Add("cosmetic_children", cosmetics);
            foreach (IFeature child in CosmeticChildren()) {
                JsonValue.Object childRow = new JsonValue.Object();
                cosmetics.Add(childRow);
                childRow.Add("persistent_reference", new JsonValue.String(
                    PersistentReference(child)));
                childRow.Add("name", new JsonValue.String(child.Name));
                childRow.Add("suppressed", new JsonValue.Bool(child.IsSuppressed()));
                // GetErrorCode2 returns the error code and reports through its out parameter
                // whether the condition is only a warning. Both are kept for the baseline
                // comparison.
                int rawError = child.GetErrorCode2(out bool warning);
                childRow.Add("error_code", new JsonValue.Number((double)rawError, true, false));
                childRow.Add("warning", new JsonValue.Bool(warning));
                // A child whose definition is not a cosmetic thread definition aborts the snapshot
                // before its try block, so there is no definition object to release.
                if (!(child.GetDefinition() is ICosmeticThreadFeatureData data)) {
                    throw new SwExportFailure("precondition",
                        "owned cosmetic child definition unavailable");
                }
                bool selectionAccess = false;
                try {
                    childRow.Add("blind_depth_si", new JsonValue.Number(data.BlindDepth,
                        false, true));
                    childRow.Add("diameter_si", new JsonValue.Number(data.Diameter,
                        false, true));
                    childRow.Add("end_condition", new JsonValue.Number((double)
                        data.EndCondition, true, false));
                    childRow.Add("apply_thread", new JsonValue.Number((double)
                        data.ApplyThread, true, false));
                    // Reading the entry edge below requires selection access on the cosmetic
                    // definition. Refusal throws, and the finally block releases only the
                    // definition.
                    selectionAccess = data.AccessSelections(doc, null);
                    if (!selectionAccess) {
                        throw new SwExportFailure("precondition",
                            "cosmetic child edge access refused");
                    }
                    IEdge edge = data.Edge;
                    if (edge == null) {
                        throw new SwExportFailure("precondition",
                            "cosmetic child has no readable entry edge");
                    }
                    string edgeReference = PersistentReference(edge);
                    childRow.Add("edge_reference", new JsonValue.String(edgeReference));
                    // Records whether the cosmetic thread's entry edge is one of the parent's own
                    // face edges gathered above, matched by exact persistent reference.
                    childRow.Add("edge_in_parent_owned_face_census", new JsonValue.Bool(
                        parentFaceOwnedEdges.Contains(edgeReference)));
                    ICurve curve = edge.GetCurve() as ICurve;
                    childRow.Add("edge_is_circle", new JsonValue.Bool(curve != null
                        && curve.IsCircle()));
                    // circle_params_si is added only for circular edges. The key count of a child
                    // row therefore depends on edge shape, and the baseline comparison checks that
                    // count.
                    if (curve != null && curve.IsCircle()) {
                        childRow.Add("circle_params_si", MultiThreadNumbers(
                            SwCom.Dbls(curve.CircleParams)));
                    }
                } finally {
                    if (selectionAccess) {
                        data.ReleaseSelectionAccess();
                    }
                    Marshal.ReleaseComObject(data);
                }
            }
            // Each listed key must serialize to the same JSON text as in the baseline, so values,
            // element order and key order all have to match. The first difference saves and
            // throws.
            if (baseline != null) {
                foreach (string key in new[] { "bodies", "equations",
                    "whats_wrong_count", "native_location_points",
                    "parent_owned_edge_references" }) {
                    if (Json.Write(stage.Get(key)) != Json.Write(baseline.Get(key))) {
                        Save();
                        throw new SwExportFailure("probe_fixed_state_changed",
                            "multi-thread intervention changed " + key);
                    }
                }
                JsonValue.Object properties = (JsonValue.Object)stage.Get(
                    "native_properties");
                JsonValue.Object expected = (JsonValue.Object)baseline.Get(
                    "native_properties");
                // The property sets must have the same size, and every baseline key except
                // ThreadDepth must exist with identical serialized value. For example, ThreadDepth
                // moving from 0.010 to 0.012 passes, but any change in Type fails.
                if (properties.Items.Count != expected.Items.Count
                    || expected.Items.Any(pair => pair.Key != "ThreadDepth" && (
                        !properties.TryGet(pair.Key, out JsonValue observed)
                        || Json.Write(observed) != Json.Write(pair.Value)))) {
                    Save();
                    throw new SwExportFailure("probe_fixed_state_changed",
                        "another native Wizard property changed");
                }
                // Baseline children are keyed by persistent reference. ToDictionary throws if two
                // baseline children share a reference.
                Dictionary<string, JsonValue.Object> baselineChildren =
                    ((JsonValue.Array)baseline.Get("cosmetic_children")).Items.Cast<
                        JsonValue.Object>().ToDictionary(child =>
                            child.Get("persistent_reference").AsString(),
                        StringComparer.Ordinal);
                if (cosmetics.Items.Count != baselineChildren.Count) {
                    Save();
                    throw new SwExportFailure("probe_fixed_state_changed",
                        "owned cosmetic child count changed");
                }
                // Every current child must match a baseline child by reference and key count, with
                // all fields except blind_depth_si equal as serialized JSON, so an edge or error
                // change is rejected.
                foreach (JsonValue.Object child in cosmetics.Items.Cast<JsonValue.Object>()) {
                    if (!baselineChildren.TryGetValue(child.Get("persistent_reference")
                            .AsString(), out JsonValue.Object expectedChild)
                        || child.Items.Count != expectedChild.Items.Count
                        || expectedChild.Items.Any(pair => pair.Key != "blind_depth_si"
                            && (!child.TryGet(pair.Key, out JsonValue observed)
                                || Json.Write(observed) != Json.Write(pair.Value)))) {
                        Save();
                        throw new SwExportFailure("probe_fixed_state_changed",
                            "owned cosmetic child metadata changed beyond depth");
                    }
                }
            }
            // Reached only when every check passed. The final Save records the completed stage.
            Save();
            return stage;
        }

        /// <summary>
        /// Writes an SI value to the target's dimension in the active configuration only. The
        /// attempt and the setter status are recorded and saved before they are checked, so a
        /// refused edit still leaves a phase behind.
        /// </summary>
        internal void SetDepth(MultiThreadDepthTarget target, double value, string stage) {
            int status = Dimension(target).SetSystemValue3(value,
                (int)swSetValueInConfiguration_e.swSetValue_InThisConfiguration, null);
            JsonValue.Object phase = new JsonValue.Object();
            phase.Add("stage", new JsonValue.String(stage));
            phase.Add("edited_child_reference", new JsonValue.String(target.ChildReference));
            phase.Add("dimension_name", new JsonValue.String(target.DimensionName));
            phase.Add("requested_value_si", new JsonValue.Number(value, false, true));
            phase.Add("setter_status", new JsonValue.Number((double)status, true, false));
            phases.Add(phase);
            Save();
            // Any nonzero setter status throws without attempting a rebuild. Otherwise the rebuild
            // must report success.
            if (status != 0 || !doc.ForceRebuild3(false)) {
                throw new SwExportFailure("precondition",
                    "multi-thread dimension edit/rebuild refused");
            }
        }

        /// <summary>
        /// Tries every target even after one fails and collects only COM and export-failure
        /// messages. Any other exception escapes at once. Stage names take the form
        /// "&lt;stage&gt;_dimension_&lt;index&gt;".
        /// </summary>
        internal void Restore(string stage) {
            List<string> failures = new List<string>();
            foreach (MultiThreadDepthTarget target in targets) {
                try {
                    SetDepth(target, target.OriginalValue,
                        stage + "_dimension_" + targets.IndexOf(target).ToString());
                } catch (Exception error) when (error is COMException
                    || error is SwExportFailure) {
                    failures.Add(target.DimensionName + ": " + error.Message);
                }
            }
            // The snapshot runs before failures are reported, so the post-restore state is always
            // recorded. Its own baseline checks can throw first.
            JsonValue.Object restored = Snapshot(stage);
            if (failures.Count > 0) {
                throw new SwExportFailure("source_restore_failed",
                    "multi-thread restoration refused: " + string.Join("; ", failures));
            }
            // After restoration the parent thread depth and the whole child list must match the
            // baseline exactly, including the blind depths that Snapshot tolerates. This requires
            // a baseline to have been taken.
            foreach (string key in new[] { "parent_thread_depth_si", "cosmetic_children" }) {
                if (Json.Write(restored.Get(key)) != Json.Write(baseline.Get(key))) {
                    throw new SwExportFailure("source_restore_failed",
                        "multi-thread original state did not restore: " + key);
                }
            }
            // Set only after every dimension was rewritten and both exact comparisons passed.
            allRestored = true;
        }
    }

    /// <summary>
    /// Pairs a depth target with the probe and recognizes a feature when its persistent reference
    /// string equals the target's child reference exactly.
    /// </summary>
    sealed class ChildMatch {
        public MultiThreadDepthTarget target;
        public MultiThreadProbe probe;

        internal bool Matches(IFeature child) {
            return probe.PersistentReference(child) == target.ChildReference;
        }
    }

    sealed partial class MultiThreadDepthHarness {
        /// <summary>
        /// The same toggle id is written by SetDimensionDisplay and read back by Snapshot as
        /// display_feature_dimensions.
        /// </summary>
        const int FeatureDimensionsToggle = 32;

        public string output;
        public JsonValue.Object result;
        public ISldWorks sw;
        public string working;
        public string configuration;
        public IModelDoc2 doc;
        public byte[] parentReference;
        public Action<string> log;
        public string ownedChildReference;
        public string linearDimensionName;
        public JsonValue.Object baselineProperties;
        public JsonValue.Array phases;
        public double? originalDepth;
        public JsonValue.Object originalState;

        /// <summary>
        /// Appends one line to executor.log, prefixed with a round-trip UTC timestamp. Snapshot
        /// logs through the log delegate instead.
        /// </summary>
        internal void Log(string text) { File.AppendAllText(Path.Combine(output, "executor.log"),
            DateTime.UtcNow.ToString("o") + " " + text + Environment.NewLine); }

        /// <summary>
        /// Overwrites result.json with the whole result object on every call, in UTF-8 without a
        /// byte-order mark.
        /// </summary>
        internal void Save() { File.WriteAllText(Path.Combine(output, "result.json"), Json.Write(
            result), new UTF8Encoding(false)); }

        /// <summary>
        /// The working path must not already be open. After a silent open in the named
        /// configuration, the returned document must have that exact path (ignoring case), no
        /// already-open warning and zero errors.
        /// </summary>
        internal void Open() {
            if (sw.GetOpenDocumentByName(working) != null) {
                throw new SwExportFailure("precondition",
                    "owned thread-depth path is already open");
            }
            int errors = 0, warnings = 0;
            object raw = sw.OpenDoc6(working, (int)swDocumentTypes_e.swDocPART,
                (int)swOpenDocOptions_e.swOpenDocOptions_Silent, configuration,
                ref errors, ref warnings);
            bool alreadyOpen = (warnings & (int)swFileLoadWarning_e.swFileLoadWarning_AlreadyOpen) != 0;
            IModelDoc2 owned = raw as IModelDoc2;
            bool independent = owned != null && string.Equals(
                owned.GetPathName(), working, StringComparison.OrdinalIgnoreCase);
            // doc is assigned before the error check, so it can be set even when the open is then
            // rejected because errors were reported.
            if (independent && !alreadyOpen) { doc = owned; }
            if (!independent || alreadyOpen || errors != 0) {
                throw new SwExportFailure("document_open",
                    "owned thread-depth copy did not open independently");
            }
            // The active configuration name must equal the requested one exactly. Otherwise the
            // opened copy is treated as a different identity.
            if (((IConfiguration)((IConfigurationManager)doc.ConfigurationManager)
                    .ActiveConfiguration).Name != configuration) {
                throw new SwExportFailure("precondition",
                    "thread-depth configuration differs from identity");
            }
        }

        /// <summary>
        /// Resolves the parent from its stored persistent reference. It then re-derives that
        /// reference and requires it to match byte for byte, with a HoleWzd type and a zero lookup
        /// code, so a different feature cannot be mistaken for the parent.
        /// </summary>
        internal IFeature Replay() {
            IFeature feature = ((IModelDocExtension)doc.Extension)
                .GetObjectByPersistReference3(parentReference, out int code) as IFeature;
            byte[] current = feature == null ? null : ((IModelDocExtension)doc.Extension)
                .GetPersistReference3(feature) as byte[];
            if (code != 0 || feature == null || feature.GetTypeName2() != "HoleWzd"
                || current == null || !current.SequenceEqual(parentReference)) {
                throw new SwExportFailure("precondition",
                    "thread-depth parent identity did not replay");
            }
            return feature;
        }

        /// <summary>
        /// Sets the document toggle and reads it back. If the document does not adopt the value,
        /// the method throws.
        /// </summary>
        internal void SetDimensionDisplay(bool value) {
            doc.SetUserPreferenceToggle(FeatureDimensionsToggle, value);
            if (doc.GetUserPreferenceToggle(FeatureDimensionsToggle) != value) {
                throw new SwExportFailure("precondition",
                    "document dimension display preference did not adopt");
            }
        }

        /// <summary>
        /// Replays the parent, inspects the document, and builds a stage that is appended to phases
        /// and saved. It returns the parent's native properties, and the first call also fixes the
        /// owned child and its dimension name.
        /// </summary>
        internal JsonValue.Object Snapshot(string label) {
            log("snapshot " + label);
            IFeature feature = Replay();
            JsonValue.Object inspection = new SwInspector(sw, log).InspectOpen(doc);
            File.WriteAllText(Path.Combine(output, label + "-inspection.json"),
                Json.Write(inspection), new UTF8Encoding(false));
            string reference = Convert.ToBase64String(parentReference);
            JsonValue.Object row = ((JsonValue.Array)inspection.Get("features"))
                .Items.Cast<JsonValue.Object>().Single(item =>
                    item.TryGet("persistent_reference", out JsonValue value)
                    && value.AsString() == reference);
            JsonValue.Object properties = (JsonValue.Object)
                ((JsonValue.Object)row.Get("definition")).Get("native_properties");
            // Each listed native property must equal its fixed value exactly. A missing or
            // non-numeric property fails at the cast instead.
            foreach (Tuple<string, double> choice in new[] {
                    Tuple.Create("Type", 48d),
                    Tuple.Create("EndCondition", 1d),
                    Tuple.Create("ThreadEndCondition", 0d),
                    Tuple.Create("CosmeticThreadType", 1d) }) {
                if (((JsonValue.Number)properties.Get(choice.Item1)).Value
                        != choice.Item2) {
                    throw new SwExportFailure("precondition",
                        "thread-depth fixed native choice changed: " + choice.Item1);
                }
            }
            JsonValue.Object stage = new JsonValue.Object();
            stage.Add("stage", new JsonValue.String(label));
            stage.Add("display_feature_dimensions", new JsonValue.Bool(
                doc.GetUserPreferenceToggle(FeatureDimensionsToggle)));
            stage.Add("parent_reference", new JsonValue.String(reference));
            JsonValue.Array census = SwFixture.WizardThreadDepthCensus(doc, feature);
            stage.Add("owned_dimension_census", census);
            JsonValue.Object[] children = census.Items.Cast<JsonValue.Object>()
                .Where(item => item.Get("feature_type").AsString()
                    == "CosmeticThread").ToArray();
            // Exactly one cosmetic thread entry must appear in the parent's owned-dimension
            // census. None or several both throw.
            if (children.Length != 1) {
                throw new SwExportFailure("precondition",
                    "thread-depth parent has no unique owned cosmetic child");
            }
            string childReference = children[0].Get("feature_reference").AsString();
            // On the first snapshot the child reference is pinned, together with the name of the
            // one dimension whose display, parameter and driven codes all match. Later snapshots
            // must see the same child reference.
            if (ownedChildReference == null) {
                ownedChildReference = childReference;
                JsonValue.Object[] linear = ((JsonValue.Array)children[0]
                    .Get("dimensions")).Items.Cast<JsonValue.Object>().Where(item =>
                        ((JsonValue.Number)item.Get("display_type")).Value == 2
                        && ((JsonValue.Number)item.Get("parameter_type")).Value == 0
                        && ((JsonValue.Number)item.Get("driven_state")).Value == 2)
                    .ToArray();
                if (linear.Length != 1) {
                    throw new SwExportFailure("precondition",
                        "owned child has no unique driving linear DIM");
                }
                linearDimensionName = linear[0].Get("dimension_name").AsString();
            } else if (ownedChildReference != childReference) {
                throw new SwExportFailure("precondition",
                    "owned cosmetic child identity changed");
            }
            JsonValue.Object child = ((JsonValue.Array)inspection.Get("features"))
                .Items.Cast<JsonValue.Object>().Single(item =>
                    item.TryGet("persistent_reference", out JsonValue value)
                    && value.AsString() == childReference);
            stage.Add("owned_cosmetic_child", child);
            // The first snapshot has no baseline and counts as equal. Later ones need the same
            // property count and equal serialized values for every key except ThreadDepth.
            bool equalProperties = baselineProperties == null
                || (baselineProperties.Items.Count == properties.Items.Count
                && baselineProperties.Items.Where(pair => pair.Key != "ThreadDepth")
                    .All(pair => properties.TryGet(pair.Key, out JsonValue value)
                        && Json.Write(value) == Json.Write(pair.Value)));
            stage.Add("other_native_properties_equal", new JsonValue.Bool(
                equalProperties));
            stage.Add("inspection", inspection);
            phases.Add(stage);
            // The baseline is taken only from the first snapshot, after the comparison, so later
            // calls cannot move it.
            if (baselineProperties == null) {
                baselineProperties = properties;
            }
            // Saving before the inequality check keeps the differing stage and its full inspection
            // on disk when the exception is thrown.
            Save();
            if (!equalProperties) {
                throw new SwExportFailure("probe_fixed_state_changed",
                    "another native Wizard property changed; observations retained");
            }
            return properties;
        }

        /// <summary>
        /// Requires a prior snapshot to have set ownedChildReference. The child must resolve with a
        /// zero code, be a CosmeticThread, round-trip to the same reference bytes, and still appear
        /// in a fresh census taken under the replayed parent.
        /// </summary>
        internal IFeature Child() {
            byte[] reference = Convert.FromBase64String(ownedChildReference);
            IFeature child = ((IModelDocExtension)doc.Extension).GetObjectByPersistReference3(
                reference, out int code) as IFeature;
            byte[] current = child == null ? null : ((IModelDocExtension)doc.Extension)
                .GetPersistReference3(child) as byte[];
            if (code != 0 || child == null || child.GetTypeName2() != "CosmeticThread"
                || current == null || !current.SequenceEqual(reference)
                || !SwFixture.WizardThreadDepthCensus(doc, Replay())
                    .Items.Cast<JsonValue.Object>().Any(row => row.Get(
                        "feature_reference").AsString() == ownedChildReference)) {
                throw new SwExportFailure("precondition",
                    "cosmetic child no longer belongs to exact parent");
            }
            return child;
        }
    }
}
}
