/*
 * Turns SolidWorks hole features into JSON evidence and runs a reversible dimension intervention.
 * For Advanced Holes it reads the native definition, the one plain 2D sketch that the feature
 * owns, and the solved positions. It pins owners and profiles by persistent reference and
 * re-resolves those references to check that they still name the same objects. The frame probe
 * changes one driving length dimension, records inspections and a STEP export, and then restores
 * the source value. Each stage is written to JSON files in an output folder, and the probe fails
 * unless restoration reproduces the starting inspection.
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
using static ElveVel.Executor.Core.JsonValue;
using Array = ElveVel.Executor.Core.JsonValue.Array;
using Object = ElveVel.Executor.Core.JsonValue.Object;

namespace ElveVel.Executor.SolidWorks;
public sealed partial class SwInspector
{
    /// <summary>
    /// SolidWorks application object; in this file it is used only through IsSame, to check that
    /// two COM references name the same native object.
    /// </summary>
    readonly ISldWorks _sw;
    readonly Action<string> _log;
    const double MmToM = 0.001, MToMm = 1000.0;
    const string CatalogComparisonBasis = "exact_native_state_except_verified_endpoint_object_equality_v1";
    /// <summary>
    /// Reads an Advanced Hole's native definition into a new JSON row. It throws
    /// NotSupportedException when the feature's definition is not IAdvancedHoleFeatureData. The
    /// definition's COM wrapper is released in the finally block, even when AdvancedHoleDefinition
    /// throws partway through filling the row.
    /// </summary>
    internal Object ReadNativeAdvancedFlatDefinition(IModelDoc2 doc, IFeature owner)
    {
        var hole = owner.GetDefinition() as IAdvancedHoleFeatureData
            ?? throw new NotSupportedException("native Advanced definition unavailable");
        try
        {
            var row = new Object();
            AdvancedHoleDefinition(doc, owner, hole, row); return row;
        }
        finally { Marshal.ReleaseComObject(hole); }
    }
    /// <summary>
    /// The cast throws InvalidCastException if FeatureDefinition returns any JsonValue other than
    /// an Object.
    /// </summary>
    public Object CaptureNativeWizardProfileState(IModelDoc2 doc, Feature feature)
        => (Object)FeatureDefinition(doc, feature);
    /// <summary>
    /// Only InvalidComObjectException is turned into data here; any other exception from
    /// WizardHoleNativeProperties propagates to the caller.
    /// </summary>
    internal Object DefaultCarrierFixtureProperties(IWizardHoleFeatureData2 carrier)
    {
        try { return WizardHoleNativeProperties(carrier); }
        catch (InvalidComObjectException error)
        {
            var errors = new Array();
            var result = new Object { { "extraction_errors", errors } };
            // The HResult is written as eight hex digits in two's complement, so -2147467259
            // becomes "80004005".
            errors.Add(new Object {
                { "field", new JsonValue.String("carrier") },
                { "message", new JsonValue.String(error.Message) },
                { "hresult", new JsonValue.String(error.HResult.ToString("X8")) }
            });
            return result;
        }
    }
    /// <summary>
    /// Temporarily sets one named length dimension to requestedSi and captures before, after and
    /// restored inspections plus a STEP export under output. It always tries to put the source
    /// value back. It returns the intervention record only when restoration reproduces the before
    /// inspection.
    /// </summary>
    internal Object ProbeExactFrameDimension(IModelDoc2 doc, string exactName, double requestedSi, string output)
    {
        var components = exactName.Split('@');
        // The FullName must split on '@' into exactly three non-empty parts, and the middle part
        // is used as the owning feature's name. "D1@Sketch1@Part" passes, while "D1@Sketch1" is
        // rejected.
        if (components.Length != 3 || components.Any(string.IsNullOrEmpty))
            throw new SwExportFailure("precondition", "native frame probe needs the complete native dimension FullName");
        var owners = new List<IFeature>();
        var visited = new HashSet<IntPtr>();
        // Walks a feature and its subfeatures depth-first. It keys each node by its IUnknown
        // pointer, so a node reached twice is counted once and a cyclic subfeature chain ends.
        void Walk(IFeature feature)
        {
            var unknown = Marshal.GetIUnknownForObject(feature);
            bool fresh;
            try { fresh = visited.Add(unknown); }
            finally { Marshal.Release(unknown); }
            if (!fresh) return;
            if (feature.Name == components[1]) owners.Add(feature);
            for (var sub = feature.GetFirstSubFeature() as IFeature; sub is not null;
                 sub = sub.GetNextSubFeature() as IFeature)
                Walk(sub);
        }
        for (var feature = doc.FirstFeature() as IFeature; feature is not null;
             feature = feature.GetNextFeature() as IFeature)
            Walk(feature);
        // Feature names are matched exactly, so zero matches or several same-named features
        // anywhere in the tree both stop the probe.
        if (owners.Count != 1)
            throw new SwExportFailure("precondition", "native frame probe dimension owner is not unique");
        var owner = owners.Single();
        var ownerReference = doc.Extension.GetPersistReference3(owner) as byte[];
        if (ownerReference is null || ownerReference.Length == 0)
            throw new SwExportFailure("precondition", "native frame probe owner lacks persistent identity");
        // The owner's persistent reference must resolve back to the very same COM object, so that
        // the base64 reference stored in the record really identifies this owner.
        var resolved = doc.Extension.GetObjectByPersistReference3(ownerReference, out int resolveError);
        if (resolveError != 0 || resolved is null || _sw.IsSame(owner, resolved) != 1)
            throw new SwExportFailure("precondition", "native frame probe owner identity did not round-trip");
        var matches = new List<IDimension>();
        var displays = new HashSet<IntPtr>();
        // Only displays owned by that feature are searched, and a display seen twice is treated as
        // a broken chain instead of being skipped.
        for (var display = owner.GetFirstDisplayDimension() as IDisplayDimension; display is not null;
             display = owner.GetNextDisplayDimension(display) as IDisplayDimension)
        {
            var unknown = Marshal.GetIUnknownForObject(display);
            bool fresh;
            try { fresh = displays.Add(unknown); }
            finally { Marshal.Release(unknown); }
            if (!fresh) throw new SwExportFailure("precondition", "cyclic native frame dimension display chain");
            var candidate = display.GetDimension2(0);
            if (candidate is not null && candidate.FullName == exactName) matches.Add(candidate);
        }
        if (matches.Count != 1)
            throw new SwExportFailure("precondition", "exact owned native display dimension is missing or ambiguous");
        var dimension = matches.Single();
        // Rejects any dimension whose type code is nonzero and any request that Finite refuses,
        // before the model is touched.
        if (dimension.GetType() != 0 || !Finite(requestedSi))
            throw new SwExportFailure("precondition", "native frame probe admits length dimensions only");
        // A dimension with no equation entry leaves sources null, so source stays null; two or
        // more equation sources for one dimension are refused as ambiguous.
        ProbeEquationSources(doc.GetEquationMgr()).TryGetValue(DimensionReference(exactName), out var sources);
        if (sources?.Count > 1)
            throw new SwExportFailure("precondition", "native frame probe equation identity is ambiguous");
        var source = sources is not null ? sources.SingleOrDefault() : null;
        // An attached equation counts as an active driver only while it is not disabled.
        if (!NativeProbeDimensionIsDriving(dimension.DrivenState, true, source is not null && !source.Disabled))
            throw new SwExportFailure("precondition", "native frame probe dimension is not independently driving");
        var sourceValue = dimension.SystemValue;
        // Requesting the current value would make before and after indistinguishable, so values
        // that Near treats as equal are refused.
        if (!Finite(sourceValue) || Near(sourceValue, requestedSi))
            throw new SwExportFailure("precondition", "native frame probe requires a distinct finite intervention");
        // The record is built before any change so that the error, restoration and save fields
        // added later all land in the one object written as intervention.json.
        var record = new Object {
            { "schema", new JsonValue.String("solidworks_fixture_dimension_intervention.v1") },
            { "dimension_name", new JsonValue.String(exactName) },
            { "owner_feature", new JsonValue.String(owner.Name) },
            { "owner_feature_type", new JsonValue.String(owner.GetTypeName2()) },
            { "owner_feature_persistent_reference", new JsonValue.String(Convert.ToBase64String(ownerReference)) },
            { "owner_reference_roundtrip", new Bool(true) },
            { "source_value_si", new Number(sourceValue, false, false) },
            { "requested_value_si", new Number(requestedSi, false, false) }
        };
        // This snapshot is taken before the change and is the baseline that SameProbeValue
        // compares the restored inspection against.
        var before = InspectOpen(doc);
        WriteFrameProbeJson(output, "before.json", before);
        var restored = false;
        try
        {
            SetProbeDimension(doc, dimension, requestedSi, source, false);
            var actual = dimension.SystemValue;
            record.Add("actual_value_si", new Number(actual, false, false));
            // A model that silently keeps or clamps the value is reported as probe_refused instead
            // of producing after evidence for a value it never took.
            if (!Near(actual, requestedSi))
                throw new SwExportFailure("probe_refused", "native frame dimension did not adopt the requested value");
            var after = InspectOpen(doc);
            WriteFrameProbeJson(output, "after.json", after);
            record.Add("after_whats_wrong_count", after.Get("whats_wrong_count"));
            int errors = 0, warnings = 0;
            var stepPath = Path.Combine(output, "after.step");
            // The save counters are recorded before they are checked, so a failed export still
            // leaves its error and warning counts in the record.
            var saved = doc.Extension.SaveAs3(stepPath, (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                (int)swSaveAsOptions_e.swSaveAsOptions_Silent, null, null, ref errors, ref warnings);
            record.Add("after_step_save_errors", new Number(errors, true, false));
            record.Add("after_step_save_warnings", new Number(warnings, true, false));
            if (!saved || errors != 0 || !File.Exists(stepPath))
                throw new SwExportFailure("save_failed", "native frame intervention could not export its independent STEP");
            // The STEP hash is added only after the save has been confirmed and the file is
            // present.
            record.Add("after_step_sha256", new JsonValue.String(SwIntake.Sha256OfFile(stepPath)));
        }
        catch (Exception error)
        {
            record.Add("intervention_error", new JsonValue.String(error.Message));
            throw;
        }
        finally
        {
            // Restoration runs on success and failure alike, passing true where the intervention
            // passed false.
            try
            {
                SetProbeDimension(doc, dimension, sourceValue, source, true);
                var restoredInspection = InspectOpen(doc);
                WriteFrameProbeJson(output, "restored.json", restoredInspection);
                // Both the dimension value and the whole inspection must match the before state; a
                // value that is back but whose rebuilt model differs still counts as not restored.
                restored = Near(dimension.SystemValue, sourceValue) && SameProbeValue(before, restoredInspection);
                record.Add("restored_value_si", new Number(dimension.SystemValue, false, false));
                record.Add("restored_whats_wrong_count", restoredInspection.Get("whats_wrong_count"));
                record.Add("source_state_restored", new Bool(restored));
            }
            catch (Exception error)
            {
                record.Add("restoration_error", new JsonValue.String(error.Message));
                throw;
            }
            finally { WriteFrameProbeJson(output, "intervention.json", record); }
            // An exception thrown from this finally block replaces one already propagating from
            // the intervention, so a failed restore is reported in place of the earlier error.
            if (!restored)
                throw new SwExportFailure("source_restore_failed", "native frame probe did not restore its full inspection and equations");
        }
        return record;
    }
    /// <summary>
    /// Writes UTF-8 without a byte-order mark and overwrites any existing file of the same name.
    /// </summary>
    static void WriteFrameProbeJson(string output, string name, JsonValue value)
        => File.WriteAllText(Path.Combine(output, name), Json.Write(value), new UTF8Encoding(false));
    /// <summary>
    /// A null native string becomes JSON null instead of being passed to S.
    /// </summary>
    static JsonValue AdvancedHoleNativeText(string value)
        => value is null ? new Null() : S(value);
    JsonValue AdvancedHoleSelection(IModelDoc2 doc, object entity)
    {
        // A missing selection is recorded as JSON null; otherwise its persistent reference and
        // entity description are read as separate fields of one row.
        if (entity is null) return new Null();
        var row = new Object();
        ReadField(row, "persistent_reference", () => InspectionEvidence.PersistentReference(doc.Extension.GetPersistReference3(entity)));
        ReadField(row, "entity", () => NativeHoleSelection(doc, entity));
        return row;
    }
    /// <summary>
    /// Fills row with the Advanced Hole's properties, owned shape and solved positions. Order
    /// matters here: the native_elements read is what sets retainedPositions, the two shape
    /// references and shapeEvidence, and the later solved-shape and positions reads depend on them.
    /// If that read stops before they are set, the references stay null and the later reads throw
    /// their own NotSupportedException.
    /// </summary>
    void AdvancedHoleDefinition(IModelDoc2 doc, IFeature owner, IAdvancedHoleFeatureData hole, Object row)
    {
        row.Add("definition_kind", S("advanced_hole"));
        var raw = new Object();
        ReadField(raw, "CustomizeCallout", () => new Bool(hole.CustomizeCallout));
        ReadField(raw, "UseBaselineDimensions", () => new Bool(hole.UseBaselineDimensions));
        row.Add("native_properties", raw);
        ReadField(row, "native_feature", () => NativeFeatureIdentity(doc, owner));
        row.Add("creator_state_evidence", S("depth_up_to_tip_state_unavailable_in_native_interface"));
        byte[]? retainedPositions = null, shapeOwnerReference = null, shapeReference = null;
        var shapeEvidence = new Object();
        ReadField(row, "native_elements", () =>
        {
            // retainedPositions is captured from the context feature identity and is needed later
            // to resolve solved positions.
            var native = new Object {
                { "context_feature", NativeFeatureIdentity(doc, owner, out retainedPositions) },
                { "element", AdvancedHoleSelection(doc, hole.Selection) },
                { "thread_side_to_view", new Bool(hole.ThreadSideToView) },
                { "hole_add8", new Bool(hole.HoleAdd8) },
                { "thread_selection_type", N(hole.ThreadSelectionType) },
                { "thread_class", NativeText(hole.ThreadClass) },
                { "thread_start_from_list_index", N(hole.ThreadStartFromListIndex) },
                { "thread_from_list_count", N(hole.ThreadFromListCount) },
                { "selected_thread_index", N(hole.SelectedThreadIndex) },
                { "thread_custom_callout", AdvancedHoleNativeText(hole.ThreadCustomCallout) },
                { "thread_custom_callout_type", N(hole.ThreadCustomCalloutType) },
                { "thread_note_override", new Bool(hole.ThreadNoteOverride) },
                { "advanced_hole_type", N(hole.AdvancedHoleType) },
                { "fastener_id", NativeText(hole.FastenerID) },
                { "fastener_norm_standard", NativeText(hole.FastenerNormStandard) },
                { "fastener_standard", N(hole.FastenerStandard) },
                { "fastener_finish", NativeText(hole.FastenerFinish) },
                { "fastener_type", NativeText(hole.FastenerType) },
                { "fastener_callout", NativeText(hole.FastenerCallout) },
                { "fastener_length", N(hole.FastenerLength) },
                { "fastener_length_until_distance", new Bool(hole.FastenerLengthUntilDistance) },
                { "fastener_length_part", new Bool(hole.FastenerLengthPart) },
                { "fastener_length_feature", new Bool(hole.FastenerLengthFeature) },
                { "fastener_is_standard", new Bool(hole.FastenerIsStandard) }
            };
            // AdvancedHoleOwnedShape supplies the owner and profile references through out
            // parameters, and these are what the solved-shape read re-resolves.
            var shape = AdvancedHoleOwnedShape(doc, owner, out shapeOwnerReference, out shapeReference);
            AdvancedHoleShapeMatchesFastener(hole, shape);
            shapeEvidence = shape;
            // The shape's sketch_feature is placed under native_elements as
            // generated_sketch_feature.
            native.Add("generated_sketch_feature", MoveValue(shape, "sketch_feature"));
            return native;
        });
        row.Add("owned_shape_profile", shapeEvidence);
        ReadField(shapeEvidence, "solved", () => AdvancedHoleSolvedShape(doc, shapeOwnerReference, shapeReference));
        ReadField(row, "positions", () => SolvedWizardPositions(doc, retainedPositions ?? throw new NotSupportedException("native retained Advanced elements unavailable")));
    }

    /// <summary>
    /// Accepts only a non-null sketch point of User type; any other point type is rejected before
    /// its endpoint identity is built.
    /// </summary>
    Object AdvancedOwnedLocatorPointIdentity(IModelDoc2 doc, ISketchPoint? point, ISketch? sketch)
    {
        if (point is null || point.Type != (int)swSketchPointType_e.swSketchPoint_User)
            throw new NotSupportedException("native Advanced locating point is not a User placement");
        return AdvancedShapeEndpointIdentity(doc, point, sketch);
    }
    /// <summary>
    /// Extends a solved wizard position with the point's identity after solving. Both persistent
    /// references are resolved again, and either resolve error, a missing point or a feature that
    /// is not a sketch aborts the read.
    /// </summary>
    Object SolvedAdvancedOwnedPosition(IModelDoc2 doc, byte[] pointReference,
        byte[] sketchReference, string pointId)
    {
        var position = SolvedWizardPosition(doc, pointReference, sketchReference, pointId);
        var native = doc.Extension.GetObjectByPersistReference3(pointReference, out int c1) as ISketchPoint;
        var feature = doc.Extension.GetObjectByPersistReference3(
            sketchReference, out int c2) as IFeature;
        if (c1 != 0 || c2 != 0 || native is null || feature?.GetSpecificFeature2() is not ISketch sketch)
            throw new NotSupportedException("native solved Advanced location identity unavailable");
        position.Add("point_identity_after", AdvancedOwnedLocatorPointIdentity(doc, native, sketch));
        return position;
    }
    /// <summary>
    /// Finds the single owned subfeature whose sketch has segments and requires it to be a plain 2D
    /// sketch. Sketches that are not sketches or have no segments are skipped, but a 3D or
    /// decorated sketch with segments throws instead of being skipped. Two qualifying sketches also
    /// throw.
    /// </summary>
    Object AdvancedHoleOwnedShape(IModelDoc2 doc, IFeature owner, out byte[] ownerReference,
        out byte[]? profileReference)
    {
        // Persistent references pin the actual native objects across a short
        // inspection; collection order is never treated as identity.
        ownerReference = AdvancedLocatorReference(doc, owner, null);
        // profileReference stays null unless a profile is found, and the method throws in that
        // case, so callers receive a non-null reference on return.
        profileReference = null;
        IFeature? actual = null;
        var children = new Array();
        var identities = new HashSet<string>(StringComparer.Ordinal);
        const int maxSubfeatures = 256;
        const int maxSegments = 1024;
        for (var item = owner.GetFirstSubFeature() as IFeature; item is not null;
             item = item.GetNextSubFeature() as IFeature)
        {
            var reference = AdvancedLocatorReference(doc, item, null);
            // Native sibling links must be a unique finite chain.
            if (identities.Count >= maxSubfeatures ||
                !identities.Add(Convert.ToBase64String(reference)))
                throw new NotSupportedException("native Advanced Hole shape subfeature census is cyclic or exceeds bound");
            // Every subfeature is listed in owned_subfeatures, including those skipped as
            // non-profiles.
            children.Add(NativeSketchFeatureIdentity(doc, item));
            var sketch = item.GetSpecificFeature2() as ISketch;
            if (sketch is null) continue;
            var segments = SwCom.Objs(sketch.GetSketchSegments());
            if (segments.Length == 0) continue;
            // More than 1024 segments, a 3D sketch, block instances, text or pictures make the
            // candidate unacceptable rather than skipped.
            if (segments.Length > maxSegments || sketch.Is3D() || sketch.GetSketchBlockInstanceCount() != 0 ||
                SwCom.Objs(sketch.GetSketchTextSegments()).Length != 0 ||
                sketch.GetSketchPictureCount() != 0)
                throw new NotSupportedException("native Advanced Hole shape is not a bounded plain 2D sketch");
            if (actual is not null)
                throw new NotSupportedException("native Advanced Hole has multiple owned shape profile candidates");
            actual = item;
            profileReference = reference;
        }
        if (actual is null) throw new NotSupportedException("native Advanced Hole has no unique actual owned shape profile");
        return new Object {
            { "state", S("before_feature") },
            { "context_feature", NativeSketchFeatureIdentity(doc, owner) }, { "sketch_feature", NativeSketchFeatureIdentity(doc, actual) },
            { "owned_subfeatures", children },
            { "sketch_reference_roundtrip", new Bool(true) },
            { "ownership_basis", S("native_owned_subfeature_identity") }
        };
    }
    /// <summary>
    /// Re-reads the profile chosen by AdvancedHoleOwnedShape after selection release. It requires
    /// both references to resolve and to re-derive to identical bytes, and it encodes the sketch
    /// transform and segments.
    /// </summary>
    Object AdvancedHoleSolvedShape(IModelDoc2 doc, byte[]? ownerReference, byte[]? profileReference)
    {
        if (ownerReference is null || profileReference is null)
            throw new NotSupportedException("native Advanced Hole shape lacks retained before-feature identity");
        var owner = doc.Extension.GetObjectByPersistReference3(ownerReference, out int ownerError) as IFeature;
        var profile = doc.Extension.GetObjectByPersistReference3(profileReference, out int profileError) as IFeature;
        if (ownerError != 0 || profileError != 0 || owner is null || profile is null ||
            !ownerReference.SequenceEqual(AdvancedLocatorReference(doc, owner, null)) ||
            !profileReference.SequenceEqual(AdvancedLocatorReference(doc, profile, null)))
            throw new NotSupportedException("native Advanced Hole solved shape persistent identities changed");
        // The profile must be one exact member of the retained owner census.
        const int maxSubfeatures = 256;
        // Duplicate references already throw through the hash set, so census can only end as 0 or
        // 1; it is 1 when the profile is still among the owner's subfeatures.
        var census = 0;
        var censusIdentities = new HashSet<string>(StringComparer.Ordinal);
        for (var item = owner.GetFirstSubFeature() as IFeature; item is not null;
             item = item.GetNextSubFeature() as IFeature)
        {
            var reference = AdvancedLocatorReference(doc, item, null);
            if (censusIdentities.Count >= maxSubfeatures ||
                !censusIdentities.Add(Convert.ToBase64String(reference)))
                throw new NotSupportedException("native Advanced Hole solved shape census is cyclic or exceeds bound");
            if (!reference.SequenceEqual(profileReference)) continue;
            if (_sw.IsSame(item, profile) != 1)
                throw new NotSupportedException("native Advanced Hole shape ownership resolved to different objects");
            census++;
        }
        // A census of 0 leaves sketch null, which is reported by the ambiguity exception below.
        var specific = census == 1 ? profile.GetSpecificFeature2() : null;
        var sketch = specific as ISketch;
        if (sketch is null || sketch.Is3D() || sketch.GetSketchBlockInstanceCount() != 0 ||
            SwCom.Objs(sketch.GetSketchTextSegments()).Length != 0 || sketch.GetSketchPictureCount() != 0)
            throw new NotSupportedException("native Advanced Hole solved shape ownership or plain-sketch census is ambiguous");
        // The transform must hold 16 finite values, one 4x4 matrix, before MatrixVertical formats
        // it.
        var transform = SwCom.Dbls(sketch.ModelToSketchTransform.ArrayData);
        if (transform.Length != 16 || transform.Any(v => double.IsNaN(v) || double.IsInfinity(v)))
            throw new NotSupportedException("native Advanced Hole solved shape transform is unreadable");
        var segments = SwCom.Objs(sketch.GetSketchSegments());
        const int maxSegments = 1024;
        // The census must be non-empty, bounded and contain only sketch segments, which makes the
        // typed foreach below cast safely.
        if (segments.Length == 0 || segments.Length > maxSegments || segments.Any(v => v is not ISketchSegment))
            throw new NotSupportedException("native Advanced Hole solved shape segment census is unreadable");
        var encoded = new Array();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (ISketchSegment segment in segments)
        {
            var id = SegmentId(segment);
            // Segment ids must be unique within the sketch, because the encoded segments are told
            // apart by id and not by their position in the list.
            if (!ids.Add(id)) throw new NotSupportedException("native Advanced Hole shape segment identities repeat");
            var row = new Object();
            row.Add("id", S(id));
            row.Add("construction", new Bool(segment.ConstructionGeometry));
            row.Add("solidworks_type", N(segment.GetType()));
            ReadField(row, "geometry", () => SegmentGeometry(doc, segment));
            encoded.Add(row);
        }
        // The solved record mirrors the before_feature record's context and sketch fields, so the
        // two states can be compared key by key.
        return new Object {
            { "state", S("after_selection_release") },
            { "context_feature", NativeSketchFeatureIdentity(doc, owner) }, { "sketch_feature", NativeSketchFeatureIdentity(doc, profile) },
            { "coordinate_units", S("mm") }, { "model_to_sketch_transform_si", MatrixVertical(transform) },
            { "segments", encoded },
            { "sketch_reference_roundtrip", new Bool(true) },
            { "ownership_basis", S("native_point_sketch_identity") }
        };
    }
}
