/*
 * Nested helper classes hold the state for probes of SolidWorks features: wizard hole definitions,
 * temporary coordinate dimensions, sheet-metal fold bends, Simple hole interfaces, definition
 * carriers and per-property captures. Most of them gather evidence into JsonValue objects through
 * SolidWorks interop calls and write it to JSON files or append it to log files under an output
 * directory. Several classes compare persistent references, encoded as Base64, to confirm that an
 * entity or feature is the expected one. Public fields are filled in by the caller before any
 * method runs. Failures that make a probe meaningless raise SwExportFailure, while expected COM
 * failures are recorded as evidence.
 */
using System.Diagnostics;
using ElveVel.Executor.Core;

namespace ElveVel.Executor.SolidWorks;

public static partial class SwFixture
{
    private sealed partial class WizardHoleProbeContext
    {
        /// <summary>
        /// Builds JSON for one entity: whether it is a face or a vertex, its persistent reference
        /// as Base64, whether that reference equals expectedReference byte for byte, and, when a
        /// reference exists, whether it resolves back to an object.
        /// </summary>
        internal JsonValue DescribeEntity(object entity)
        {
            // A null entity returns JSON null before any document call, so the describe helpers
            // below report null when the definition has no face, vertex or end-condition entity.
            if (entity == null) return new JsonValue.Null();
            var o = new JsonValue.Object();
            o.Add("is_face", new JsonValue.Bool(entity is global::SolidWorks.Interop.sldworks.IFace2));
            o.Add("is_vertex", new JsonValue.Bool(entity is global::SolidWorks.Interop.sldworks.IVertex));
            // The "as byte[]" cast yields null for any non-array result, which leaves
            // persistent_reference null and the match flag false.
            var reference = ((global::SolidWorks.Interop.sldworks.IModelDocExtension)(doc.Extension)).GetPersistReference3(entity) as byte[];
            o.Add("persistent_reference", reference != null ? new JsonValue.String(System.Convert.ToBase64String(reference)) : (JsonValue)new JsonValue.Null());
            // Both arrays must be present, and SequenceEqual also fails on a length difference, so
            // a reference that is one byte shorter never matches.
            o.Add("matches_expected_reference", new JsonValue.Bool(
                reference != null &&
                expectedReference != null &&
                System.Linq.Enumerable.SequenceEqual(reference, expectedReference)));
            // Without a reference the persistent_state and persistent_resolves keys are left out
            // entirely rather than set to null.
            if (reference != null)
            {
                int s;
                // The reference is resolved back through the same document extension, and the out
                // status code is reported as it comes back, without interpretation.
                object r = ((global::SolidWorks.Interop.sldworks.IModelDocExtension)(doc.Extension)).GetObjectByPersistReference3(reference, out s);
                o.Add("persistent_state", new JsonValue.Number(s, false, false));
                o.Add("persistent_resolves", new JsonValue.Bool(r != null));
            }
            return o;
        }
        internal JsonValue ReadEndCondition() => new JsonValue.Number(data.EndCondition, false, false);
        internal JsonValue ReadType() => new JsonValue.Number(data.Type, false, false);
        /// <summary>
        /// GetErrorCode2 returns the code and reports through its out parameter whether the
        /// condition is only a warning, and both go into one object.
        /// </summary>
        internal JsonValue ReadErrorCode() { bool w; int c = ((global::SolidWorks.Interop.sldworks.IFeature)(feature)).GetErrorCode2(out w); var o = new JsonValue.Object(); o.Add("code", new JsonValue.Number(c, false, false)); o.Add("warning", new JsonValue.Bool(w)); return o; }
        internal JsonValue DescribeFace() => DescribeEntity(data.Face);
        internal JsonValue DescribeVertex() => DescribeEntity(data.Vertex);
        /// <summary>
        /// The reference_type comes from the out parameter, and the declared entity goes through
        /// DescribeEntity, so a missing entity shows as null with its type still present.
        /// </summary>
        internal JsonValue DescribeEndConditionReference() { var declared = data.GetEndConditionReference(out var referenceType); var reference = new JsonValue.Object(); reference.Add("reference_type", new JsonValue.Number(referenceType, false, false)); reference.Add("entity", DescribeEntity(declared)); return reference; }
    }
    /// <summary>
    /// Session that repeatedly acquires the wizard hole definition of one verified owner feature
    /// and logs each acquisition as a timestamped stage row.
    /// </summary>
    private sealed class WizardCarrierSession
    {
        public JsonValue.Object recipe;
        public string output;
        public JsonValue.Object result;
        public Stopwatch clock;
        /// <summary>
        /// When true, AcquireCarrier reuses heldOwner instead of resolving the owner again from the
        /// recipe reference.
        /// </summary>
        public bool access;
        public JsonValue.Array stages;
        public global::SolidWorks.Interop.sldworks.IModelDoc2 doc;
        /// <summary>
        /// Set by the first successful AcquireCarrier and not cleared by this class.
        /// </summary>
        public global::SolidWorks.Interop.sldworks.IFeature heldOwner;
        /// <summary>
        /// Earlier definition that each newly acquired carrier is compared against, both as a
        /// managed object and natively.
        /// </summary>
        public global::SolidWorks.Interop.sldworks.IWizardHoleFeatureData2 original;
        public global::SolidWorks.Interop.sldworks.ISldWorks sw;
        /// <summary>
        /// Every carrier returned by AcquireCarrier is appended here after all checks pass.
        /// </summary>
        public System.Collections.Generic.List<global::SolidWorks.Interop.sldworks.IWizardHoleFeatureData2> retainedCarriers;
        public int pid;
        public string working;
        public SwInspector inspector;

        /// <summary>
        /// True only when the recipe has no entry for the key, whatever the stored value might be.
        /// </summary>
        internal bool IsMissing(string key) { JsonValue x; return !recipe.TryGet(key, out x); }
        /// <summary>
        /// Appends one line to executor.log in the output directory. AppendAllText creates the file
        /// if it does not exist.
        /// </summary>
        internal void Log(string text)
        {
            System.IO.File.AppendAllText(System.IO.Path.Combine(output, "executor.log"), text + System.Environment.NewLine);
        }
        internal void WriteResult() { SimpleProbeWrite(output, "result.json", result); }
        /// <summary>
        /// The row goes into stages and the result is written before the row is returned, so a
        /// stage appears on disk even if the caller fails right after. Fields the caller adds later
        /// land on the same stored object.
        /// </summary>
        internal JsonValue.Object BeginStage(string label)
        {
            var row = new JsonValue.Object();
            row.Add("stage", new JsonValue.String(label));
            row.Add("elapsed_ms", SwFixture.ElapsedMilliseconds(clock.Elapsed.TotalMilliseconds));
            row.Add("access_held", new JsonValue.Bool(access));
            stages.Add(row);
            WriteResult();
            return row;
        }
        /// <summary>
        /// Resolves the owner afresh from the recipe's owner_reference, limited to features of type
        /// "HoleWzd".
        /// </summary>
        internal global::SolidWorks.Interop.sldworks.IFeature ResolveOwner() => SwFixture.DefaultCarrierResolveFeature(doc, recipe.Get("owner_reference").AsString(), "HoleWzd");
        /// <summary>
        /// Begins a stage row, picks the held or a freshly resolved owner, checks it against the
        /// recipe reference, reads its wizard definition, compares it with original and retains it.
        /// </summary>
        internal global::SolidWorks.Interop.sldworks.IWizardHoleFeatureData2 AcquireCarrier(string label)
        {
            var evidence = BeginStage(label);
            // If access is true while heldOwner is still null, owner is null and the check below
            // throws.
            var owner = access
                ? heldOwner
                : ResolveOwner();
            if (owner == null)
            {
                throw new SwExportFailure("native_catalog_identity", "verified native owner is unavailable");
            }
            // Even a held owner is re-verified: its current persistent reference, encoded as
            // Base64, must equal the recipe string exactly, or acquisition stops.
            var reference = ((global::SolidWorks.Interop.sldworks.IModelDocExtension)(doc.Extension)).GetPersistReference3(owner) as byte[];
            if (reference == null || System.Convert.ToBase64String(reference) != recipe.Get("owner_reference").AsString())
            {
                throw new SwExportFailure("native_catalog_identity", "definition acquisition is not on the exact source owner");
            }
            evidence.Add("owner_reference", InspectionEvidence.PersistentReference(reference));
            evidence.Add("owner_resolution_basis", new JsonValue.String(
                access
                    ? "held_native_owner_verified_before_access"
                    : "fresh_source_PRef_resolution"));
            // Only the first verified owner is kept, so later fresh resolutions do not replace it.
            if (heldOwner == null)
            {
                heldOwner = owner;
            }
            // The cast gives null when the definition is not a wizard hole definition, and that
            // case is treated as a failure.
            var data = owner.GetDefinition() as global::SolidWorks.Interop.sldworks.IWizardHoleFeatureData2;
            if (data == null)
            {
                throw new SwExportFailure("native_catalog_identity", "exact default-carrier owner has no Wizard definition");
            }
            // ReferenceEquals tests only whether the managed wrapper is the same object. It is
            // false whenever original is null.
            evidence.Add("managed_same_as_original", new JsonValue.Bool(original != null && ReferenceEquals(original, data)));
            if (original != null)
            {
                try
                {
                    // The native comparison is recorded as a raw number. COM or invalid-object
                    // failures are recorded as text instead of ending acquisition.
                    evidence.Add("native_equality_to_original", new JsonValue.Number(sw.IsSame(original, data), true, false));
                }
                catch (System.Exception risk) when (
                    risk is System.Runtime.InteropServices.COMException ||
                    risk is System.Runtime.InteropServices.InvalidComObjectException)
                {
                    evidence.Add("native_equality_unavailable", new JsonValue.String(risk.GetType().FullName + ": " + risk.Message));
                }
            }
            retainedCarriers.Add(data);
            WriteResult();
            return data;
        }
        /// <summary>
        /// Checks the document first, then records carrier properties before and after an optional
        /// dimension read, so the two snapshots show whether reading dimensions changed anything.
        /// </summary>
        internal JsonValue.Object CaptureStage(string label, global::SolidWorks.Interop.sldworks.IWizardHoleFeatureData2 carrier, bool dimensions)
        {
            SwFixture.WizardCensusAssertDocument(sw, doc, pid, working);
            var evidence = BeginStage(label);
            evidence.Add("sdk_before_dimension_read", inspector.DefaultCarrierFixtureProperties(carrier));
            // Writing here keeps the first snapshot on disk if the dimension read that follows
            // throws.
            WriteResult();
            if (dimensions)
            {
                evidence.Add("owned_dimensions", SwFixture.DefaultCarrierDimensions(sw, doc, recipe));
            }
            evidence.Add("sdk_after_dimension_read", inspector.DefaultCarrierFixtureProperties(carrier));
            evidence.Add("equations", SwFixture.DefaultCarrierEquations(doc));
            WriteResult();
            return evidence;
        }
    }

    /// <summary>
    /// Adds a temporary horizontal or vertical dimension between an authored sketch point and the
    /// sketch origin, and requires it to be driving.
    /// </summary>
    private sealed class CoordinateDimensioning
    {
        public string output;
        public global::SolidWorks.Interop.sldworks.IModelDoc2 doc;
        internal void Log(string text)
        {
            System.IO.File.AppendAllText(System.IO.Path.Combine(output, "executor.log"), text + System.Environment.NewLine);
        }

        internal global::SolidWorks.Interop.sldworks.IDimension AddOriginDimension(bool xAxis, ref SwFixture.AuthoredPointScope a)
        {
            // Clearing first and selecting the point with append false leaves exactly the authored
            // point selected before the origin is added.
            doc.ClearSelection2(true);
            if (!a.point.Select4(false, ((global::SolidWorks.Interop.sldworks.ISelectionMgr)doc.SelectionManager).CreateSelectData()))
            {
                throw new SwExportFailure("native_step", "authored point selection refused");
            }
            // Tries the origin as an external sketch point and then as a plain sketch point, with
            // append true so the authored point stays selected.
            if (!doc.Extension.SelectByID2("Point1@Origin", "EXTSKETCHPOINT", 0, 0, 0, true, 0, null, 0) &&
                !doc.Extension.SelectByID2("Point1@Origin", "SKETCHPOINT", 0, 0, 0, true, 0, null, 0))
            {
                throw new SwExportFailure("native_step", "native origin reference unavailable");
            }
            // The coordinates only place the dimension text. The x axis gets a horizontal
            // dimension, and any other case gets a vertical one.
            var display = xAxis
                ? doc.AddHorizontalDimension2(0.001, -0.008, 0)
                : doc.AddVerticalDimension2(-0.008, 0.0015, 0);
            // If the result is not a display dimension, the null-conditional yields null and the
            // check below rejects it.
            var dimension = (display as global::SolidWorks.Interop.sldworks.IDisplayDimension)?.GetDimension2(0);
            if (dimension == null ||
                dimension.DrivenState != (int)global::SolidWorks.Interop.swconst.swDimensionDrivenState_e.swDimensionDriving)
            {
                throw new SwExportFailure("native_step", "temporary coordinate dimension is not driving");
            }
            return dimension;
        }
    }

    /// <summary>
    /// State for one sheet-metal fold step: the fold definition, its sketch step, the receipt file
    /// and the session log.
    /// </summary>
    private sealed class FoldSession
    {
        public ElveVel.Executor.Core.SheetFoldDefinition fold;
        public ElveVel.Executor.Core.JsonValue.Object result;
        public string receipt;
        public string outputDir;
        public ElveVel.Executor.Core.PlanStep sketchStep;
        public ElveVel.Executor.Core.PlanStep step;

        /// <summary>
        /// A step matches only when both its node id equals the fold's sketch node and its
        /// definition is a sketch.
        /// </summary>
        internal bool IsFoldSketch(ElveVel.Executor.Core.PlanStep s)
        { return s.NodeId == fold.SketchNodeId && s.Definition is ElveVel.Executor.Core.SketchDefinition; }
        /// <summary>
        /// Each phase change rewrites the whole receipt file with the full result, not only the
        /// phase field.
        /// </summary>
        internal void SetPhase(string value)
        {
            result.Set("phase", new ElveVel.Executor.Core.JsonValue.String(value));
            System.IO.File.WriteAllText(receipt, ElveVel.Executor.Core.Json.Write(result));
        }
        internal void Log(string value)
        {
            // Each line starts with a UTC timestamp in round-trip "O" format.
            System.IO.File.AppendAllText(System.IO.Path.Combine(outputDir, "session.log"), System.DateTime.UtcNow.ToString("O") + " " + value + System.Environment.NewLine);
        }
        /// <summary>
        /// A feature matches the sketch step only by exact name and a ProfileFeature type name.
        /// </summary>
        internal bool IsSketchFeature(global::SolidWorks.Interop.sldworks.Feature f) { return f.Name == sketchStep.Name && f.GetTypeName2() == "ProfileFeature"; }
        internal bool IsStepFeature(global::SolidWorks.Interop.sldworks.Feature f) { return f.Name == step.Name; }
    }
    /// <summary>
    /// Parameters for inserting a 3D sheet-metal bend for the session's fold.
    /// </summary>
    private sealed class FoldBend
    {
        public global::SolidWorks.Interop.sldworks.IModelDoc2 doc;
        public bool flip;
        public short position;
        public global::SolidWorks.Interop.sldworks.CustomBendAllowance allowance;
        public SwFixture.FoldSession session;
        /// <summary>
        /// The angle goes from degrees to radians, so 90 becomes about 1.5708. A null BendRadius
        /// sets the default-radius flag with radius 0. Otherwise millimetres become metres, so 2
        /// becomes 0.002.
        /// </summary>
        internal global::SolidWorks.Interop.sldworks.Feature InsertBend() { return doc.FeatureManager.InsertSheetMetal3dBend(session.fold.Angle.Value * System.Math.PI / 180.0, session.fold.BendRadius == null, session.fold.BendRadius == null ? 0.0 : session.fold.BendRadius.Value * 0.001, flip, position, allowance); }
    }
    private sealed class SimpleInterfaceSession
    {
        public string output;
        public global::SolidWorks.Interop.sldworks.ISldWorks sw;
        public string working;
        /// <summary>
        /// Receive status codes from OpenDoc6 and ActivateDoc3 through ref parameters.
        /// </summary>
        public int errors;
        public int warnings;
        public global::SolidWorks.Interop.sldworks.IModelDoc2 doc;
        public bool lateDispatch;
        public System.Action<string> log;
        public string knownParameter;
        public ElveVel.Executor.Core.JsonValue.Object receipt;

        internal void Log(string value)
        {
            System.IO.File.AppendAllText(System.IO.Path.Combine(output, "executor.log"), value + System.Environment.NewLine);
        }

        /// <summary>
        /// Opens the working copy silently and read-only, and rejects it if it is null, was already
        /// open, or has a different path. It then activates the copy without rebuilding and
        /// confirms that it is the active document.
        /// </summary>
        internal global::SolidWorks.Interop.sldworks.IModelDoc2 OpenWorkingCopy()
        {
            global::SolidWorks.Interop.sldworks.IModelDoc2 source = sw.OpenDoc6(working, (int)global::SolidWorks.Interop.swconst.swDocumentTypes_e.swDocPART, (int)global::SolidWorks.Interop.swconst.swOpenDocOptions_e.swOpenDocOptions_Silent | (int)global::SolidWorks.Interop.swconst.swOpenDocOptions_e.swOpenDocOptions_ReadOnly, "", ref errors, ref warnings);
            // The AlreadyOpen warning bit matters because an already-open document would not be an
            // independent copy. Paths are compared case-insensitively.
            if (source == null || (warnings & (int)global::SolidWorks.Interop.swconst.swFileLoadWarning_e.swFileLoadWarning_AlreadyOpen) != 0 || !string.Equals(source.GetPathName(), working, System.StringComparison.OrdinalIgnoreCase)) throw new SwExportFailure("document_open", "owned Simple interface copy did not open independently");
            // doc is assigned before activation is checked, so it holds the opened copy even when
            // the active-document check throws.
            doc = source;
            sw.ActivateDoc3(source.GetTitle(), false, (int)global::SolidWorks.Interop.swconst.swRebuildOnActivation_e.swDontRebuildActiveDoc, ref errors);
            var active = sw.ActiveDoc as global::SolidWorks.Interop.sldworks.IModelDoc2;
            if (active == null || !string.Equals(active.GetPathName(), working, System.StringComparison.OrdinalIgnoreCase)) throw new SwExportFailure("precondition", "owned Simple interface copy is not the active document");
            return source;
        }

        /// <summary>
        /// Captures one named phase of Simple interface state into name.json and records that file
        /// name in the receipt.
        /// </summary>
        internal void CapturePhase(string name, bool inside, [System.Runtime.InteropServices.Optional, System.Runtime.InteropServices.DefaultParameterValue(null)] object heldAccess, ref SwFixture.InterfaceOwnerScope a)
        {
            // With late dispatch, phases outside held access re-resolve the owner from its
            // reference, while inside phases keep the owner already in the scope.
            if (lateDispatch && !inside) a.owner = SwFixture.SimpleInterfaceOwner(doc, a.ownerReference);
            log("simple interface phase " + name);
            var value = SwFixture.SimpleInterfaceState(doc, a.owner, inside, heldAccess, name == "opened", lateDispatch);
            // The known-parameter queries receive the state object just captured.
            if (knownParameter != null)
                value.Add("known_parameter_queries", SwFixture.SimpleKnownParameterQueries(doc, a.owner, knownParameter, value));
            SwFixture.SimpleProbeWrite(output, name + ".json", value);
            receipt.Add(name, new ElveVel.Executor.Core.JsonValue.String(name + ".json"));
        }
    }
    /// <summary>
    /// Collects definition carriers read from one owner feature in different ways, and records COM
    /// failures on the row instead of stopping.
    /// </summary>
    private sealed class CarrierCollection
    {
        public System.Collections.Generic.List<System.Tuple<string, object>> carriers;
        public ElveVel.Executor.Core.JsonValue.Object row;
        public global::SolidWorks.Interop.sldworks.IFeature owner;

        internal void Collect(string name, System.Func<object> read)
        {
            // The read delegate runs inside the try, so a COMException from the read itself is
            // caught, while other exception types propagate.
            try { carriers.Add(System.Tuple.Create(name, read())); }
            catch (System.Runtime.InteropServices.COMException risk)
            {
                // The HRESULT is formatted as eight hex digits, so an ErrorCode of -2147467259
                // becomes "COMException0x80004005".
                var error = new JsonValue.Object(); error.Add("carrier", new JsonValue.String(name)); error.Add("error", new JsonValue.String("COMException0x" + risk.ErrorCode.ToString("X8")));
                // The carrier_errors array is created on the first failure, so rows without
                // failures have no such key.
                if (!row.TryGet("carrier_errors", out JsonValue errors)) { errors = new JsonValue.Array(); row.Add("carrier_errors", errors); }
                ((ElveVel.Executor.Core.JsonValue.Array)(object)errors).Add(error);
            }
        }
        /// <summary>
        /// This and the next two readers are the alternative ways to get a carrier, passed to
        /// Collect as its read delegate.
        /// </summary>
        internal object ReadDefinition() => owner.GetDefinition();
        internal object ReadInterfaceDefinition() => owner.IGetDefinition();
        internal object ReadSpecificFeature() => owner.GetSpecificFeature2();
    }
    /// <summary>
    /// Records named property values, storing null together with an error message when a getter
    /// fails in an expected way.
    /// </summary>
    private sealed class PropertyCapture
    {
        public ElveVel.Executor.Core.JsonValue.Object result;
        public ElveVel.Executor.Core.JsonValue.Object failures;
        public global::SolidWorks.Interop.sldworks.IModelDoc2 doc;
        /// <summary>
        /// Only COMException, NotSupportedException and InvalidCastException are absorbed. Any
        /// other exception leaves both objects untouched and propagates.
        /// </summary>
        internal void Capture(string name, System.Func<ElveVel.Executor.Core.JsonValue> getter)
        {
            try { result.Add(name, getter()); }
            catch (System.Exception risk) when (risk is System.Runtime.InteropServices.COMException || risk is System.NotSupportedException || risk is System.InvalidCastException) { result.Add(name, new JsonValue.Null()); failures.Add(name, new JsonValue.String(risk.GetType().Name + ": " + risk.Message)); }
        }
        /// <summary>
        /// A null entity becomes JSON null. Any other value is encoded from its persistent
        /// reference in doc.
        /// </summary>
        internal JsonValue Reference(object value) => value == null ? (JsonValue)new JsonValue.Null() : InspectionEvidence.PersistentReference(((global::SolidWorks.Interop.sldworks.IModelDocExtension)(doc.Extension)).GetPersistReference3(value));
    }
    /// <summary>
    /// Getters over Simple hole data meant to be passed to PropertyCapture.Capture, with entity
    /// values turned into persistent references through the shared capture.
    /// </summary>
    private sealed class SimpleHoleProperties
    {
        public global::SolidWorks.Interop.sldworks.ISimpleHoleFeatureData2 data;
        public global::SolidWorks.Interop.sldworks.IExtrudeFeatureData2 extrude;
        public SwFixture.PropertyCapture capture;
        internal JsonValue ReadDiameter() => SwFixture.SimpleInterfaceNumber(data.Diameter);
        internal JsonValue ReadDepth() => SwFixture.SimpleInterfaceNumber(data.Depth);
        internal JsonValue ReadType() => SwFixture.SimpleInterfaceNumber(data.Type);
        internal JsonValue ReadReverseDirection() => new JsonValue.Bool(data.ReverseDirection);
        internal JsonValue ReadDraftWhileExtruding() => new JsonValue.Bool(data.DraftWhileExtruding);
        internal JsonValue ReadDraftOutward() => new JsonValue.Bool(data.DraftOutward);
        internal JsonValue ReadDraftAngle() => SwFixture.SimpleInterfaceNumber(data.DraftAngle);
        internal JsonValue ReadReverseOffset() => new JsonValue.Bool(data.ReverseOffset);
        internal JsonValue ReadSurfaceOffset() => SwFixture.SimpleInterfaceNumber(data.SurfaceOffset);
        internal JsonValue ReadTranslateSurface() => new JsonValue.Bool(data.TranslateSurface);
        internal JsonValue ReadFeatureScope() => new JsonValue.Bool(data.FeatureScope);
        internal JsonValue ReadAutoSelect() => new JsonValue.Bool(data.AutoSelect);
        internal JsonValue ReadAssemblyFeatureScope() => new JsonValue.Bool(data.AssemblyFeatureScope);
        internal JsonValue ReadAutoSelectComponents() => new JsonValue.Bool(data.AutoSelectComponents);
        internal JsonValue ReadPropagateFeatureToParts() => new JsonValue.Bool(data.PropagateFeatureToParts);
        internal JsonValue ReadFeatureScopeBodiesCount() => SwFixture.SimpleInterfaceNumber(data.GetFeatureScopeBodiesCount());
        internal JsonValue ReadFace() => capture.Reference(data.Face);
        internal JsonValue ReadVertex() => capture.Reference(data.Vertex);
        /// <summary>
        /// The reference type comes from the out parameter and is reported even when the entity is
        /// null.
        /// </summary>
        internal JsonValue ReadEndConditionReference() { object o = data.GetEndConditionReference(out int kind); var r = new JsonValue.Object(); r.Add("reference_type", SwFixture.SimpleInterfaceNumber(kind)); r.Add("reference", capture.Reference(o)); return r; }
        /// <summary>
        /// Both direction slots are always reported along with the returned count, whatever that
        /// count is.
        /// </summary>
        internal JsonValue ReadDirectionReference() { int n = data.GetDirectionReference(out object o1, out int k1, out object o2, out int k2); var r = new JsonValue.Object(); r.Add("count", SwFixture.SimpleInterfaceNumber(n)); r.Add("first_type", SwFixture.SimpleInterfaceNumber(k1)); r.Add("first", capture.Reference(o1)); r.Add("second_type", SwFixture.SimpleInterfaceNumber(k2)); r.Add("second", capture.Reference(o2)); return r; }
    }
    /// <summary>
    /// The same draft and depth getters, read from the extrude data for the direction chosen by
    /// forward.
    /// </summary>
    private sealed class ExtrudeDirectionProperties
    {
        public bool forward;
        public SwFixture.SimpleHoleProperties hole;
        internal JsonValue ReadEndCondition() => SwFixture.SimpleInterfaceNumber(hole.extrude.GetEndCondition(forward));
        internal JsonValue ReadDepth() => SwFixture.SimpleInterfaceNumber(hole.extrude.GetDepth(forward));
        internal JsonValue ReadDraftWhileExtruding() => new JsonValue.Bool(hole.extrude.GetDraftWhileExtruding(forward));
        internal JsonValue ReadDraftOutward() => new JsonValue.Bool(hole.extrude.GetDraftOutward(forward));
        internal JsonValue ReadDraftAngle() => SwFixture.SimpleInterfaceNumber(hole.extrude.GetDraftAngle(forward));
    }
    private sealed partial class DisplayProbeContext
    {
        /// <summary>
        /// Fields only. The values are supplied and read outside this declaration.
        /// </summary>
        public ElveVel.Executor.Core.JsonValue.Array rows;
        public string observedFullName;
        public global::SolidWorks.Interop.sldworks.IModelDoc2 doc;
        public global::SolidWorks.Interop.sldworks.IFeature owner;
        public ElveVel.Executor.Core.JsonValue.Object snapshot;
        public string identifier;
        public string qualified;
    }
}
