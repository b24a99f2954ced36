/*
 * Builds a SolidWorks native Thread feature from a plan definition, checks the result by reading
 * it back, and ties live driver values to equations. BuildSwThread resolves the profile type path,
 * the single start edge, the optional start and end references and an optional profile point. The
 * profile point can open a separate part read-only, and that part stays open until the build ends.
 * The method then selects the references under marks, fills an IThreadFeatureData, creates and
 * rebuilds the feature and compares each requested option with the created definition. Any
 * mismatch throws SwStepFailure. Only after every check passes does BindSwThreadDrivers bind each
 * live dimension. SelectPlaneWithPick is a separate selection helper that confirms its pick point
 * by reading it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    public sealed partial class SwFeatureBuilder
    {
        /// <summary>
        /// Selects a plane feature under sd.Mark at the pick point and confirms it. It first tries
        /// SelectByID2 with the document-qualified name, then falls back to Feature.Select2;
        /// neither appends to the selection. It returns true only when the selection point of the
        /// first item in the mark reads back as three finite coordinates, each within 1e-9 of sd.
        /// For example, a request of (0.01, 0, 0) that reads back as (0.0100000000005, 0, 0)
        /// passes, because the difference is 5e-13.
        /// </summary>
        private bool SelectPlaneWithPick(Feature planeFeature, SelectData sd)
        {
            bool ok;
            try
            {
                // The feature name is qualified with the document title; a feature Plane1 in a
                // document titled Part1 becomes "Plane1@Part1".
                ok = _ctx.Ext.SelectByID2(planeFeature.Name + "@" + _ctx.DocTitle,
                    "PLANE", sd.X, sd.Y, sd.Z, false, sd.Mark, null, 0);
            }
            catch (COMException)
            {
                // A COM error counts the same as a false return, so the Select2 fallback still
                // runs.
                ok = false;
            }
            // Select2 runs only when SelectByID2 did not select; if it also fails, the method
            // returns false before any pick point is set.
            if (!ok && !planeFeature.Select2(false, sd.Mark))
            {
                return false;
            }
            // The selection point of the mark must read back as the requested pick point.
            ISelectionMgr selMgr = (ISelectionMgr)_ctx.Doc.SelectionManager;
            // Index 1 is the first selected item within the mark; if setting the point fails, the
            // method gives up before any readback.
            if (!selMgr.SetSelectionPoint2(1, sd.Mark, sd.X, sd.Y, sd.Z))
            {
                return false;
            }
            // A readback of any length other than three makes the method return false below.
            double[] point = SwCom.Dbls(selMgr.GetSelectionPoint2(1, sd.Mark));
            // The tolerance 1e-9 is absolute and in the same units as sd's coordinates.
            return point.Length == 3
                && !double.IsNaN(point[0]) && !double.IsInfinity(point[0])
                && !double.IsNaN(point[1]) && !double.IsInfinity(point[1])
                && !double.IsNaN(point[2]) && !double.IsInfinity(point[2])
                && Math.Abs(point[0] - sd.X) <= 1e-9
                && Math.Abs(point[1] - sd.Y) <= 1e-9
                && Math.Abs(point[2] - sd.Z) <= 1e-9;
        }

        /// <summary>
        /// Creates the thread in a fixed order: resolve every input, select the references, build
        /// the definition, create and rebuild the feature, read every requested value back, then
        /// bind drivers. Any failure throws SwStepFailure. The outer finally closes a profile
        /// document that was opened for this call. Options left null or without a value keep the
        /// definition's initialized defaults and are not checked on readback.
        /// </summary>
        public Feature BuildSwThread(
            PlanStep step,
            SwThreadDefinition d,
            BuildPlan plan)
        {
            // With no profile source, Profile.Type is used as the type directly; otherwise the
            // exporter resolves the source to an asset path. The readback later compares against
            // this same path.
            string typePath = d.Profile.Source == null
                ? d.Profile.Type
                : _ctx.Exporter.ResolveThreadProfileAsset(d.Profile);
            // Exactly one matching edge is required; zero matches and several matches both fail
            // before anything is selected.
            Edge[] edges = _ctx.Exporter.MatchEdges(d.Edge);
            if (edges.Length != 1)
            {
                throw new SwStepFailure("sw_thread_start_edge_identity_ambiguous");
            }

            // Both references are resolved before any selection, so a missing upstream feature
            // fails the step without touching the document. A null result means the reference was
            // not given.
            object start = ResolveSwThreadReference(d.StartReference, plan);
            object end = ResolveSwThreadReference(d.EndReference, plan);
            // This stays null unless ResolveSwThreadProfilePoint opened a document and handed
            // ownership over; only then does the outer finally close it.
            IModelDoc2 profileDocument = null;
            // The profile document stays open until the thread is built and read back.
            object profileLocation = ResolveSwThreadProfilePoint(
                typePath,
                d.Profile.Source,
                d.ProfileLocation,
                out profileDocument);

            // The outer try covers creation, readback and driver binding, so the profile document
            // is closed whether the step succeeds or throws.
            try
            {
                IThreadFeatureData thread = null;
                Feature f = null;
                try
                {
                    // Clearing first means only the references selected next are in the selection
                    // set.
                    _ctx.Doc.ClearSelection2(true);
                    // Every selection appends. The edge and the end reference share mark 1, and
                    // the start reference takes mark 2.
                    SelectSwThreadReference(edges[0], 1);
                    if (end != null)
                    {
                        SelectSwThreadReference(end, 1);
                    }
                    if (start != null)
                    {
                        SelectSwThreadReference(start, 2);
                    }

                    // The definition is requested from the feature manager for the thread feature
                    // type and cast to IThreadFeatureData.
                    thread = (IThreadFeatureData)_ctx.Fm.CreateDefinition(
                        (int)swFeatureNameID_e.swFmThread);
                    // Initialization runs before any property is set, so the assignments below
                    // start from initialized data.
                    thread.InitializeThreadData();
                    thread.Edge = edges[0];
                    thread.Type = typePath;
                    thread.Size = d.Profile.Size;
                    // The end condition name is mapped to its native code through the
                    // "thread_ends" table; the readback uses the same mapping, so the two codes
                    // are comparable.
                    thread.EndCondition = NativeThreadContracts.Code(
                        "thread_ends", d.EndCondition);
                    // Each optional value is written only when the plan gives it. The other values
                    // are left as InitializeThreadData set them.
                    if (start != null)
                    {
                        thread.StartEntity = start;
                    }
                    if (end != null)
                    {
                        thread.SetEndConditionReference(end);
                    }
                    if (profileLocation != null)
                    {
                        thread.ProfileLocation = profileLocation;
                    }
                    if (d.Offset.HasValue)
                    {
                        thread.Offset = d.Offset.Value;
                    }
                    if (d.ReverseOffset.HasValue)
                    {
                        thread.ReverseOffset = d.ReverseOffset.Value;
                    }
                    if (d.ReverseDirection.HasValue)
                    {
                        thread.ReverseDirection = d.ReverseDirection.Value;
                    }
                    if (d.EndConditionOffset.HasValue)
                    {
                        thread.EndConditionOffset = d.EndConditionOffset.Value;
                    }
                    if (d.EndConditionOffsetReverse.HasValue)
                    {
                        thread.EndConditionOffsetReverse = d.EndConditionOffsetReverse.Value;
                    }
                    if (d.MaintainThreadLength.HasValue)
                    {
                        thread.MaintainThreadLength = d.MaintainThreadLength.Value;
                    }
                    if (d.DiameterOverride.HasValue)
                    {
                        thread.DiameterOverride = d.DiameterOverride.Value;
                    }
                    if (d.PitchOverride.HasValue)
                    {
                        thread.PitchOverride = d.PitchOverride.Value;
                    }
                    if (d.MirrorProfile.HasValue)
                    {
                        thread.MirrorProfile = d.MirrorProfile.Value;
                    }
                    if (d.RightHanded.HasValue)
                    {
                        thread.RightHanded = d.RightHanded.Value;
                    }
                    if (d.MultipleStart.HasValue)
                    {
                        thread.MultipleStart = d.MultipleStart.Value;
                    }
                    if (d.TrimStartFace.HasValue)
                    {
                        thread.TrimStartFace = d.TrimStartFace.Value;
                    }
                    if (d.TrimEndFace.HasValue)
                    {
                        thread.TrimEndFace = d.TrimEndFace.Value;
                    }
                    // Enumerated options go through NativeThreadContracts tables, one table per
                    // option kind.
                    if (d.ThreadMethod != null)
                    {
                        thread.ThreadMethod = NativeThreadContracts.Code("thread_methods", d.ThreadMethod);
                    }
                    if (d.MirrorType != null)
                    {
                        thread.MirrorType = NativeThreadContracts.Code("thread_mirror_types", d.MirrorType);
                    }
                    // Dimension drivers are converted by NativeHoleValue with a unit kind
                    // ("length", "angle" or "number"). The readback converts them the same way
                    // before comparing.
                    if (d.BlindDepth != null)
                    {
                        thread.BlindDepth = NativeHoleValue(d.BlindDepth, "length");
                    }
                    if (d.Revolutions != null)
                    {
                        thread.Revolutions = NativeHoleValue(d.Revolutions, "number");
                    }
                    if (d.OffsetDistance != null)
                    {
                        thread.OffsetDistance = NativeHoleValue(d.OffsetDistance, "length");
                    }
                    if (d.ThreadStartAngle != null)
                    {
                        thread.ThreadStartAngle = NativeHoleValue(d.ThreadStartAngle, "angle");
                    }
                    if (d.EndConditionOffsetDistance != null)
                    {
                        thread.EndConditionOffsetDistance = NativeHoleValue(
                            d.EndConditionOffsetDistance, "length");
                    }
                    if (d.Diameter != null)
                    {
                        thread.Diameter = NativeHoleValue(d.Diameter, "length");
                    }
                    if (d.Pitch != null)
                    {
                        thread.Pitch = NativeHoleValue(d.Pitch, "length");
                    }
                    if (d.RotationAngle != null)
                    {
                        thread.RotationAngle = NativeHoleValue(d.RotationAngle, "angle");
                    }
                    if (d.NumberOfStarts != null)
                    {
                        // The checked cast truncates any fraction and throws OverflowException
                        // when the value is outside the int range.
                        thread.NumberOfStarts = checked((int)d.NumberOfStarts.Value);
                    }

                    // The "as" cast leaves f null when CreateFeature returns nothing usable; this
                    // is checked after the definition is released.
                    f = _ctx.Fm.CreateFeature(thread) as Feature;
                }
                finally
                {
                    // The inner finally releases the definition COM object whether or not creation
                    // throws.
                    if (thread != null)
                    {
                        Marshal.ReleaseComObject(thread);
                    }
                }

                // A missing feature and a failed forced rebuild are reported as the same failure.
                if (f == null || !_ctx.Doc.ForceRebuild3(false))
                {
                    throw new SwStepFailure("sw_thread_native_creation_failed");
                }
                // The values are read from a fresh definition taken from the created feature, not
                // from the object that built it, so the checks see what was actually applied.
                IThreadFeatureData created = f.GetDefinition() as IThreadFeatureData;
                if (created == null)
                {
                    throw new SwStepFailure("sw_thread_native_definition_missing");
                }
                try
                {
                    // The type path is compared case-insensitively. The size must match exactly,
                    // and the end condition must equal the mapped code.
                    if (!string.Equals(created.Type, typePath, StringComparison.OrdinalIgnoreCase)
                        || created.Size != d.Profile.Size
                        || created.EndCondition != NativeThreadContracts.Code("thread_ends", d.EndCondition))
                    {
                        throw new SwStepFailure("sw_thread_native_profile_or_end_readback_mismatch");
                    }
                    // Each boolean option is checked only when the plan set it, which mirrors the
                    // conditional writes above.
                    if (d.Offset.HasValue && created.Offset != d.Offset.Value)
                    {
                        throw new SwStepFailure("sw_thread_option_readback_mismatch: offset");
                    }
                    if (d.ReverseOffset.HasValue && created.ReverseOffset != d.ReverseOffset.Value)
                    {
                        throw new SwStepFailure("sw_thread_option_readback_mismatch: reverse_offset");
                    }
                    if (d.ReverseDirection.HasValue && created.ReverseDirection != d.ReverseDirection.Value)
                    {
                        throw new SwStepFailure("sw_thread_option_readback_mismatch: reverse_direction");
                    }
                    if (d.EndConditionOffset.HasValue
                        && created.EndConditionOffset != d.EndConditionOffset.Value)
                    {
                        throw new SwStepFailure("sw_thread_option_readback_mismatch: end_condition_offset");
                    }
                    if (d.EndConditionOffsetReverse.HasValue
                        && created.EndConditionOffsetReverse != d.EndConditionOffsetReverse.Value)
                    {
                        throw new SwStepFailure("sw_thread_option_readback_mismatch: end_condition_offset_reverse");
                    }
                    if (d.MaintainThreadLength.HasValue
                        && created.MaintainThreadLength != d.MaintainThreadLength.Value)
                    {
                        throw new SwStepFailure("sw_thread_option_readback_mismatch: maintain_thread_length");
                    }
                    if (d.DiameterOverride.HasValue && created.DiameterOverride != d.DiameterOverride.Value)
                    {
                        throw new SwStepFailure("sw_thread_option_readback_mismatch: diameter_override");
                    }
                    if (d.PitchOverride.HasValue && created.PitchOverride != d.PitchOverride.Value)
                    {
                        throw new SwStepFailure("sw_thread_option_readback_mismatch: pitch_override");
                    }
                    if (d.MirrorProfile.HasValue && created.MirrorProfile != d.MirrorProfile.Value)
                    {
                        throw new SwStepFailure("sw_thread_option_readback_mismatch: mirror_profile");
                    }
                    if (d.RightHanded.HasValue && created.RightHanded != d.RightHanded.Value)
                    {
                        throw new SwStepFailure("sw_thread_option_readback_mismatch: right_handed");
                    }
                    if (d.MultipleStart.HasValue && created.MultipleStart != d.MultipleStart.Value)
                    {
                        throw new SwStepFailure("sw_thread_option_readback_mismatch: multiple_start");
                    }
                    if (d.TrimStartFace.HasValue && created.TrimStartFace != d.TrimStartFace.Value)
                    {
                        throw new SwStepFailure("sw_thread_option_readback_mismatch: trim_start_face");
                    }
                    if (d.TrimEndFace.HasValue && created.TrimEndFace != d.TrimEndFace.Value)
                    {
                        throw new SwStepFailure("sw_thread_option_readback_mismatch: trim_end_face");
                    }
                    // A mismatch in either enumerated option gives one shared failure code,
                    // without naming which option differed.
                    if ((d.ThreadMethod != null
                            && created.ThreadMethod != NativeThreadContracts.Code("thread_methods", d.ThreadMethod))
                        || (d.MirrorType != null
                            && created.MirrorType
                                != NativeThreadContracts.Code("thread_mirror_types", d.MirrorType)))
                    {
                        throw new SwStepFailure("sw_thread_enum_readback_mismatch");
                    }
                    // Dimensions are compared after the same NativeHoleValue conversion, with an
                    // absolute tolerance of 1e-9. A blind depth that converts to 0.01 and reads
                    // back as 0.0100000000002 passes.
                    if (d.BlindDepth != null
                        && Math.Abs(created.BlindDepth - NativeHoleValue(d.BlindDepth, "length")) > 1e-9)
                    {
                        throw new SwStepFailure("sw_thread_dimension_readback_mismatch: blind_depth");
                    }
                    if (d.Revolutions != null
                        && Math.Abs(created.Revolutions - NativeHoleValue(d.Revolutions, "number")) > 1e-9)
                    {
                        throw new SwStepFailure("sw_thread_dimension_readback_mismatch: revolutions");
                    }
                    if (d.OffsetDistance != null
                        && Math.Abs(created.OffsetDistance
                            - NativeHoleValue(d.OffsetDistance, "length")) > 1e-9)
                    {
                        throw new SwStepFailure("sw_thread_dimension_readback_mismatch: offset_distance");
                    }
                    if (d.ThreadStartAngle != null
                        && Math.Abs(created.ThreadStartAngle
                            - NativeHoleValue(d.ThreadStartAngle, "angle")) > 1e-9)
                    {
                        throw new SwStepFailure("sw_thread_dimension_readback_mismatch: thread_start_angle");
                    }
                    if (d.EndConditionOffsetDistance != null
                        && Math.Abs(created.EndConditionOffsetDistance
                            - NativeHoleValue(d.EndConditionOffsetDistance, "length")) > 1e-9)
                    {
                        throw new SwStepFailure(
                            "sw_thread_dimension_readback_mismatch: end_condition_offset_distance");
                    }
                    if (d.Diameter != null
                        && Math.Abs(created.Diameter - NativeHoleValue(d.Diameter, "length")) > 1e-9)
                    {
                        throw new SwStepFailure("sw_thread_dimension_readback_mismatch: diameter");
                    }
                    if (d.Pitch != null
                        && Math.Abs(created.Pitch - NativeHoleValue(d.Pitch, "length")) > 1e-9)
                    {
                        throw new SwStepFailure("sw_thread_dimension_readback_mismatch: pitch");
                    }
                    if (d.RotationAngle != null
                        && Math.Abs(created.RotationAngle
                            - NativeHoleValue(d.RotationAngle, "angle")) > 1e-9)
                    {
                        throw new SwStepFailure("sw_thread_dimension_readback_mismatch: rotation_angle");
                    }
                    // The number of starts was written through an integer cast but is compared
                    // against the "number" conversion, so a fractional plan value would fail here.
                    if (d.NumberOfStarts != null
                        && Math.Abs(created.NumberOfStarts
                            - NativeHoleValue(d.NumberOfStarts, "number")) > 1e-9)
                    {
                        throw new SwStepFailure("sw_thread_dimension_readback_mismatch: number_of_starts");
                    }
                }
                finally
                {
                    // The readback definition is released on both pass and failure paths.
                    Marshal.ReleaseComObject(created);
                }
                // Drivers are bound only after every readback check has passed.
                BindSwThreadDrivers(step, f, d);
                return f;
            }
            finally
            {
                // Only a document this call opened is closed, and it is closed by its title.
                if (profileDocument != null)
                {
                    _ctx.Sw.CloseDoc(profileDocument.GetTitle());
                }
            }
        }

        /// <summary>
        /// Opens the profile source part read-only and resolves the planned profile point in it.
        /// The point is checked for persistent identity, for the sketch that owns it and for its
        /// coordinates in millimetres. On success the open document is passed to the caller through
        /// owned, and the caller must close it. On failure the document is closed here and the
        /// exception propagates.
        /// </summary>
        private object ResolveSwThreadProfilePoint(
            string path,
            SwThreadProfileSource source,
            SwThreadProfilePoint location,
            out IModelDoc2 owned)
        {
            // owned is assigned before any early return or throw, so callers see null on every
            // path except success.
            owned = null;
            if (location == null)
            {
                // Without a planned location no document is opened, and BuildSwThread leaves
                // ProfileLocation unset.
                return null;
            }
            if (source == null)
            {
                throw new SwStepFailure("sw_thread_profile_point_source_missing");
            }
            // Only a document opened here is owned and may be closed afterwards.
            if (_ctx.Sw.GetOpenDocumentByName(path) != null)
            {
                // If the source is already open, the step is refused; closing it later would close
                // a document this code does not own.
                throw new SwStepFailure("sw_thread_profile_source_already_open");
            }
            int openErrors = 0;
            int openWarnings = 0;
            // The source opens silently and read-only as a part, in the planned configuration.
            IModelDoc2 doc = _ctx.Sw.OpenDoc6(
                path,
                (int)swDocumentTypes_e.swDocPART,
                (int)(swOpenDocOptions_e.swOpenDocOptions_Silent
                    | swOpenDocOptions_e.swOpenDocOptions_ReadOnly),
                source.Configuration,
                ref openErrors,
                ref openWarnings);
            // The AlreadyOpen warning bit is a second guard: a document reported as already open
            // is refused even though OpenDoc6 returned it.
            if ((openWarnings & (int)swFileLoadWarning_e.swFileLoadWarning_AlreadyOpen) != 0)
            {
                throw new SwStepFailure("sw_thread_profile_source_already_open");
            }
            // A null document is checked after the warning bits, so an AlreadyOpen warning takes
            // precedence in the failure code.
            if (doc == null)
            {
                throw new SwStepFailure("sw_thread_profile_source_open_failed");
            }
            try
            {
                // The opened path must match the requested path (case-insensitive), and the active
                // configuration name must match exactly.
                if (!string.Equals(
                        doc.GetPathName(),
                        path,
                        StringComparison.OrdinalIgnoreCase)
                    || ((IConfiguration)((IConfigurationManager)doc.ConfigurationManager)
                        .ActiveConfiguration).Name != source.Configuration)
                {
                    throw new SwStepFailure("sw_thread_profile_source_configuration_mismatch");
                }

                // The persistent reference is decoded from base64. A malformed string throws
                // FormatException, which the catch below handles by closing the document before
                // rethrowing.
                ISketchPoint profilePoint = ((IModelDocExtension)doc.Extension).GetObjectByPersistReference3(
                    Convert.FromBase64String(location.PersistentRef),
                    out int status) as ISketchPoint;
                if (status != (int)swPersistReferencedObjectStates_e.swPersistReferencedObject_Ok
                    || profilePoint == null)
                {
                    throw new SwStepFailure("sw_thread_profile_point_identity_unresolved");
                }

                // The point must belong to the named sketch and sit at the planned coordinates.
                Sketch owner = profilePoint.GetSketch();
                // The named sketch feature must exist, and the API must report its specific
                // feature as the same object as the point's sketch (IsSame returns 1).
                Feature ownerFeature = ((IPartDoc)doc).FeatureByName(location.SketchName) as Feature;
                if (ownerFeature == null
                    || _ctx.Sw.IsSame(ownerFeature.GetSpecificFeature2(), owner) != 1)
                {
                    throw new SwStepFailure("sw_thread_profile_point_sketch_identity_mismatch");
                }
                // Point coordinates are multiplied by 1000 to turn metres into millimetres. For
                // example, X = 0.0125 becomes 12.5 and must lie within 1e-7 of PointMm.X.
                if (Math.Abs(profilePoint.X * 1000.0 - location.PointMm.X) > 1e-7
                    || Math.Abs(profilePoint.Y * 1000.0 - location.PointMm.Y) > 1e-7
                    || Math.Abs(profilePoint.Z * 1000.0 - location.PointMm.Z) > 1e-7)
                {
                    throw new SwStepFailure("sw_thread_profile_point_readback_mismatch");
                }

                // Ownership passes to the caller only here, after every check has passed.
                owned = doc;
                return profilePoint;
            }
            catch
            {
                // On any failure the opened document is closed and the original exception is
                // rethrown.
                _ctx.Sw.CloseDoc(doc.GetTitle());
                throw;
            }
            finally
            {
                // The finally reactivates the target document without rebuilding it, on success
                // and on failure alike, because opening the source may have changed the active
                // document. openErrors is reused here to receive the activation errors.
                _ctx.Sw.ActivateDoc3(_ctx.DocTitle, false,
                    (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref openErrors);
            }
        }

        /// <summary>
        /// Appends one reference to the selection under the given mark. Entities select through
        /// Select4 with select data that carries the mark, and features select through Select2. Any
        /// other value, or a selection call that returns false, throws.
        /// </summary>
        private void SelectSwThreadReference(object value, int mark)
        {
            SelectData selectData = ((ISelectionMgr)_ctx.Doc.SelectionManager).CreateSelectData();
            selectData.Mark = mark;
            bool selected;
            if (value is IEntity entity)
            {
                selected = entity.Select4(true, selectData);
            }
            else if (value is Feature feature)
            {
                selected = feature.Select2(true, mark);
            }
            else
            {
                selected = false;
            }
            if (!selected)
            {
                throw new SwStepFailure("sw_thread_reference_selection_failed");
            }
        }

        /// <summary>
        /// Turns a plan reference into a native object. Null gives null. Edges must match exactly
        /// one edge, and faces go through the planar face matcher. Vertices always fail. Any other
        /// kind is looked up as the feature built by the plan step whose NodeId matches. Planes and
        /// axes return that feature itself, while points must wrap an IRefPoint.
        /// </summary>
        private object ResolveSwThreadReference(
            SwThreadReference reference,
            BuildPlan plan)
        {
            if (reference == null)
            {
                return null;
            }
            // Kinds are compared as exact, case-sensitive strings.
            if (reference.Kind == "edge")
            {
                Edge[] edges = _ctx.Exporter.MatchEdges(reference.Edges);
                if (edges.Length != 1)
                {
                    throw new SwStepFailure("sw_thread_reference_edge_ambiguous");
                }
                return edges[0];
            }
            if (reference.Kind == "face")
            {
                // A face reference resolves through the sketch builder's planar face
                // matcher, not through an upstream plan step.
                return _sketches.MatchPlanarFace(reference.Face, "native Thread reference");
            }
            if (reference.Kind == "vertex")
            {
                throw new SwStepFailure("sw_thread_vertex_identity_resolution_unavailable");
            }
            // Single throws InvalidOperationException when no step, or more than one step, has the
            // NodeId; that exception is not a SwStepFailure.
            PlanStep source = plan.Steps.Single(item => item.NodeId == reference.NodeId);
            // Only steps that produced a native feature appear in _featuresByStep; a step without
            // one cannot serve as a thread reference.
            if (!_featuresByStep.TryGetValue(source.Index, out Feature feature))
            {
                throw new SwStepFailure("sw_thread_reference_not_native");
            }
            if (reference.Kind == "plane" || reference.Kind == "axis")
            {
                return feature;
            }
            // A point reference needs the step's specific feature to be an IRefPoint; otherwise
            // the call falls through to the failure below.
            if (reference.Kind == "point" && feature.GetSpecificFeature2() is IRefPoint point)
            {
                return point;
            }
            throw new SwStepFailure("sw_thread_reference_identity_unavailable");
        }

        /// <summary>
        /// Binds every dimension driver the definition sets. Literal drivers are only recorded.
        /// Each live driver must map to exactly one native dimension name and gain an equation.
        /// That equation must be the only one targeting the dimension and must not be disabled. Any
        /// break throws SwStepFailure naming the property.
        /// </summary>
        private void BindSwThreadDrivers(
            PlanStep step,
            Feature feature,
            SwThreadDefinition d)
        {
            // Each item pairs a property name with its driver; the names must match the "property"
            // values that the inspector rows report.
            var values = new List<Tuple<string, Driver>>();
            if (d.BlindDepth != null)
            {
                values.Add(Tuple.Create("BlindDepth", d.BlindDepth));
            }
            if (d.Revolutions != null)
            {
                values.Add(Tuple.Create("Revolutions", d.Revolutions));
            }
            if (d.OffsetDistance != null)
            {
                values.Add(Tuple.Create("OffsetDistance", d.OffsetDistance));
            }
            if (d.ThreadStartAngle != null)
            {
                values.Add(Tuple.Create("ThreadStartAngle", d.ThreadStartAngle));
            }
            if (d.EndConditionOffsetDistance != null)
            {
                values.Add(Tuple.Create(
                    "EndConditionOffsetDistance",
                    d.EndConditionOffsetDistance));
            }
            if (d.Diameter != null)
            {
                values.Add(Tuple.Create("Diameter", d.Diameter));
            }
            if (d.Pitch != null)
            {
                values.Add(Tuple.Create("Pitch", d.Pitch));
            }
            if (d.RotationAngle != null)
            {
                values.Add(Tuple.Create("RotationAngle", d.RotationAngle));
            }
            if (d.NumberOfStarts != null)
            {
                values.Add(Tuple.Create("NumberOfStarts", d.NumberOfStarts));
            }

            JsonValue.Object rows = null;
            // The inspector runs only when at least one driver is live. rows stays null otherwise,
            // which is fine because rows is read only for live items.
            if (values.Any(item => item.Item2.IsLive))
            {
                // The same per-feature dimension readback the hole-wizard driver bindings use.
                rows = new SwInspector(_ctx.Sw, _ctx.Log).CaptureNativeFeatureDimensionBindings(
                    _ctx.Doc, feature, false);
            }
            foreach (var item in values)
            {
                // A literal driver is recorded with no dimension name or equation, and nothing is
                // written to the document.
                if (!item.Item2.IsLive)
                {
                    RecordBinding(
                        step,
                        "native_thread." + item.Item1,
                        "literal",
                        null,
                        null);
                    continue;
                }
                // The query keeps rows whose target_kind is "property" and whose property equals
                // this name, then collects their distinct dimension names. Repeated rows for the
                // same dimension count once.
                string[] names = ((JsonValue.Array)rows.Get("native_dimension_bindings")).Items
                    .Cast<JsonValue.Object>()
                    .Where(row => row.TryGet("target_kind", out JsonValue kind)
                        && kind.AsString() == "property"
                        && row.Get("property").AsString() == item.Item1)
                    .Select(row => row.Get("dimension_name").AsString())
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();
                // An unproved identity fails the step: no guessed dimension, no equation
                // without its driver.
                if (names.Length != 1)
                {
                    throw new SwStepFailure(
                        "sw_thread_driver_identity_unproved: " + item.Item1);
                }
                string message;
                // AddHoleEquation must report "bound"; any other status fails the step together
                // with the message it returned.
                if (AddHoleEquation(names[0], item.Item2.Equation.Text, out message) != "bound")
                {
                    throw new SwStepFailure(
                        "sw_thread_driver_binding_failed: " + item.Item1 + " " + message);
                }
                // The equation list is searched for entries that target the bound dimension;
                // exactly one must exist, and its disabled flag must be false.
                List<int> eqIdx = ElveVel.Executor.Core.EquationRollback.IndicesFor(
                    EquationTexts(), ElveVel.Executor.Core.EquationText.DimensionTarget(names[0]));
                if (eqIdx.Count != 1 || SwEquationStates.ReadDisabled(_ctx.Eq)[eqIdx[0]])
                {
                    throw new SwStepFailure(
                        "sw_thread_driver_equation_inactive: " + item.Item1);
                }
                // The binding is recorded with the proved dimension name and the equation text
                // that now drives it.
                RecordBinding(
                    step,
                    "native_thread." + item.Item1,
                    "bound",
                    names[0],
                    item.Item2.Equation.Text);
            }
        }
    }
}
