/*
 * Runs two diagnostic probes against a live SolidWorks instance chosen by process id and writes
 * every receipt as JSON into a fresh output directory. ProbeSimpleHoleReverse edits a GUID-named
 * copy of a part. It flips its hole feature's ReverseDirection, snapshots the state before the
 * flip, after it and after undoing it, and compares those snapshots. It then saves, reopens and
 * snapshots a toggled file and a restored file. ProbeNativeSimpleHole opens an uncut stock part
 * read-only, picks its top face and calls SimpleHole2 with loaded inputs. Both probes reactivate
 * the previously active document and check the source hash in their finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using ElveVel.Executor.Core;

namespace ElveVel.Executor.SolidWorks
{
    public static partial class SwFixture
    {
        // Native edit intervention on an owned copy. It is not an execution verb: no reverse
        // geometry is inferred from a setter alone.
        public static JsonValue.Object ProbeSimpleHoleReverse(int pid, string source, string output)
        {
            // Paths are made absolute because later checks compare them with GetPathName
            // case-insensitively. The output must not exist as a file or a directory, so each run
            // writes into a directory of its own.
            source = Path.GetFullPath(source);
            output = Path.GetFullPath(output);
            if (!File.Exists(source) || Directory.Exists(output) || File.Exists(output)) throw new SwExportFailure("precondition", "Simple direction diagnostic requires existing source and fresh output");
            // The hash and last-write ticks are taken before any work so the finally block can
            // report source_unchanged from both.
            var before = SwIntake.Sha256OfFile(source);
            var ticks = File.GetLastWriteTimeUtc(source).Ticks;
            Directory.CreateDirectory(output);
            // Appends each message to executor.log in the output directory. It is passed to
            // binding, STEP export and inspection so all of them share one log.
            Action<string> log = text =>
            {
                File.AppendAllText(Path.Combine(output, "executor.log"), text + Environment.NewLine);
            };
            // The receipt gains keys stage by stage. The finally block writes it to result.json on
            // success and on failure, so a partial run still leaves what it reached.
            var root = new JsonValue.Object();
            root.Add("schema", new JsonValue.String("solidworks_simple_reverse_diagnostic.v1"));
            root.Add("source_sha256", new JsonValue.String(before));
            // We must restore and compare the whole intervention state.
            root.Add("interpretation", new JsonValue.String("native intervention only; no-op/refusal does not establish single-ended state; no second-end enum inferred"));
            // The bound instance's process id is checked again, so a different running instance is
            // never driven.
            var sw = SwRot.BindByPid(pid, 5000, log);
            if (sw == null || sw.GetProcessID() != pid) throw new SwExportFailure("solidworks_bind", "explicit instance unavailable");
            // Refuses when the source is already open in that instance, because the work must
            // happen on an independent copy.
            if (sw.GetOpenDocumentByName(source) != null) throw new SwExportFailure("precondition", "source must not be open");
            // active is kept so the user's document can be reactivated in finally. e and s are
            // error and warning out-parameters reused by every open and activate call.
            IModelDoc2 doc = null, active = sw.ActiveDoc as IModelDoc2; int e = 0, s = 0;
            // The GUID name keeps the copy from matching any open document. File.Copy with
            // overwrite false throws rather than replacing an existing file.
            var copy = Path.Combine(output, "reverse_" + Guid.NewGuid().ToString("N") + ".sldprt"); File.Copy(source, copy, false);
            try
            {
                doc = (IModelDoc2)sw.OpenDoc6(copy, (int)swDocumentTypes_e.swDocPART, 1, "", ref e, ref s);
                // doc is cleared before throwing so the finally block never closes a document this
                // probe did not open, such as one SolidWorks reported as already open.
                if (doc == null || (s & (int)swFileLoadWarning_e.swFileLoadWarning_AlreadyOpen) != 0 || !string.Equals(doc.GetPathName(), copy, StringComparison.OrdinalIgnoreCase)) { doc = null; throw new SwExportFailure("document_open", "owned GUID copy unavailable"); }
                // Activating without a rebuild makes the copy the document the later feature calls
                // act on.
                sw.ActivateDoc3(doc.GetTitle(), false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref e);
                // The owner is found once here with a null reference. Its persistent reference is
                // kept so that every later commit and snapshot, including those after reopening,
                // can find the same feature.
                var owner = SimpleInterfaceOwner(doc, null);
                var ownerReference = doc.Extension.GetPersistReference3(owner) as byte[];
                var supportReference = SimpleReverseSupport(doc, (Feature)owner);
                root.Add("owner_reference", InspectionEvidence.PersistentReference(ownerReference));
                root.Add("support_reference", InspectionEvidence.PersistentReference(supportReference));
                // The baseline must rebuild cleanly, otherwise no later difference could be blamed
                // on the edit.
                var baseline = SimpleReverseSnapshot(sw, doc, ownerReference, supportReference, output, "before", log);
                if (!((JsonValue.Bool)baseline.Get("rebuild_valid")).Value) throw new SwExportFailure("precondition", "initial native source is not healthy");
                // The original flag is read from the baseline's native_readback, so the value the
                // probe restores is the same one the comparison uses.
                bool original = ((JsonValue.Bool)((JsonValue.Object)baseline.Get("native_readback")).Get("ReverseDirection")).Value;
                root.Add("original_reverse_direction", new JsonValue.Bool(original));
                SimpleReverseCommit(doc, ownerReference, !original, output, "toggle", root);
                var toggled = SimpleReverseSnapshot(sw, doc, ownerReference, supportReference, output, "toggled", log);
                // SimpleReverseFixed drops ReverseDirection. opposite is true only when the
                // toggled part rebuilds validly and every other property, dimension, equation and
                // scope entry matches the baseline. For example, a depth dimension that changed
                // with the flip makes it false.
                var opposite = ((JsonValue.Bool)toggled.Get("rebuild_valid")).Value && SimplePmpSame(SimpleReverseFixed(baseline), SimpleReverseFixed(toggled));
                root.Add("toggle_other_scalar_dimension_equation_scope_state_fixed", new JsonValue.Bool(opposite));
                SimpleReverseCommit(doc, ownerReference, original, output, "restore", root);
                var restored = SimpleReverseSnapshot(sw, doc, ownerReference, supportReference, output, "restored", log);
                // This comparison keeps ReverseDirection and the measured geometry, so it checks
                // that undoing the toggle returned the whole visible state.
                bool restorationComplete = SimplePmpSame(SimpleReverseComparable(baseline), SimpleReverseComparable(restored));
                root.Add("restored_native_state_matches", new JsonValue.Bool(restorationComplete));
                // Both refusals come after the restore commit, so the copy is already back to its
                // original value and both flags are in the receipt when the exception leaves.
                if (!opposite) throw new SwExportFailure("native_intervention_changed_other_state", "ReverseDirection changed other native inputs/scope; restoration retained, inference refused");
                if (!restorationComplete) throw new SwExportFailure("source_restore_failed", "visible native state did not restore; no hidden-state inference permitted");
                // Persist the terminal opposite state once, close, OpenDoc, edit-restore and rebuild.
                SimpleReverseCommit(doc, ownerReference, !original, output, "toggle_for_persistence", root);
                string toggledPath = Path.Combine(output, "toggled.sldprt");
                SaveAs(sw, doc, toggledPath);
                // doc is nulled right after CloseDoc so the finally block does not close it a
                // second time. The hash is taken only after the file is closed.
                sw.CloseDoc(doc.GetTitle()); doc = null;
                root.Add("toggled_saved_sha256", new JsonValue.String(SwIntake.Sha256OfFile(toggledPath)));
                // The reopened part is looked up by the ownerReference taken from the copy. This
                // only works if the persistent references survive the save and reopen.
                doc = (IModelDoc2)sw.OpenDoc6(toggledPath, (int)swDocumentTypes_e.swDocPART, 1, "", ref e, ref s);
                if (doc == null || !string.Equals(doc.GetPathName(), toggledPath, StringComparison.OrdinalIgnoreCase)) throw new SwExportFailure("document_open", "owned toggled part did not reopen");
                // The return values of the reopened snapshots are dropped. Each one is kept only
                // in its own stage files and is not compared here.
                SimpleReverseSnapshot(sw, doc, ownerReference, supportReference, output, "toggled-reopened", log);
                SimpleReverseCommit(doc, ownerReference, original, output, "restore_reopened", root);
                SimpleReverseSnapshot(sw, doc, ownerReference, supportReference, output, "restored-from-reopened", log);
                string restoredPath = Path.Combine(output, "restored.sldprt");
                SaveAs(sw, doc, restoredPath);
                sw.CloseDoc(doc.GetTitle()); doc = null;
                root.Add("restored_saved_sha256", new JsonValue.String(SwIntake.Sha256OfFile(restoredPath)));
                // The restored file is reopened with a different options value from the earlier
                // opens and then snapshotted one last time.
                doc = (IModelDoc2)sw.OpenDoc6(restoredPath, (int)swDocumentTypes_e.swDocPART, 3, "", ref e, ref s);
                if (doc == null || !string.Equals(doc.GetPathName(), restoredPath, StringComparison.OrdinalIgnoreCase)) throw new SwExportFailure("document_open", "owned restored part did not reopen");
                SimpleReverseSnapshot(sw, doc, ownerReference, supportReference, output, "restored-reopened", log);
                // completed is added only when every stage has passed.
                root.Add("completed", new JsonValue.Bool(true));
                return root;
            }
            catch (Exception exn) { root.Add("failure", new JsonValue.String(exn.GetType().Name + ": " + exn.Message)); throw; }
            finally
            {
                if (doc != null) sw.CloseDoc(doc.GetTitle());
                // Reactivation runs even when the probe fails, so the document that was active
                // before gets focus back.
                if (active != null) sw.ActivateDoc3(active.GetTitle(), false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref e);
                // unchanged needs the source to still exist with both the same SHA-256 and the
                // same last-write ticks.
                bool unchanged = File.Exists(source) && SwIntake.Sha256OfFile(source) == before && File.GetLastWriteTimeUtc(source).Ticks == ticks;
                root.Add("source_unchanged", new JsonValue.Bool(unchanged));
                // Records whether the GUID copy's bytes on disk still equal the source hash after
                // the in-memory edits and SaveAs calls.
                root.Add("working_copy_bytes_unchanged", new JsonValue.Bool(File.Exists(copy) && SwIntake.Sha256OfFile(copy) == before));
                SimpleProbeWrite(output, "result.json", root);
                // The receipt is written before this check. If it throws here, it replaces any
                // exception already leaving the try block.
                if (!unchanged) throw new SwExportFailure("source_mismatch", "original source changed");
            }
        }

        /// <summary>
        /// Walks the owner's subfeatures and skips any that are not sketches. It returns the
        /// persistent reference of the one sketch's reference entity. A second sketch, or a sketch
        /// with no reference entity, throws. For example, one sketch plus one other child returns
        /// the sketch's support, and two sketches refuse.
        /// </summary>
        private static byte[] SimpleReverseSupport(IModelDoc2 doc, Feature owner)
        {
            byte[] found = null; int count = 0;
            for (var child = ((IFeature)owner).GetFirstSubFeature() as Feature; child != null; child = ((IFeature)child).GetNextSubFeature() as Feature)
            {
                // The walk stops with an exception on the 65th child rather than looping over an
                // unbounded chain.
                if (++count > 64) throw new NotSupportedException("owned child census exceeds64");
                var sketch = ((IFeature)child).GetSpecificFeature2() as ISketch;
                if (sketch == null) continue;
                // point is only the out-parameter GetReferenceEntity needs and is not used.
                int point = 0; object supportObject = sketch.GetReferenceEntity(ref point);
                if (supportObject == null || found != null) throw new NotSupportedException("unique exact owned sketch support unavailable");
                found = doc.Extension.GetPersistReference3(supportObject) as byte[];
            }
            // An empty byte array is treated like a missing reference.
            if (found == null || found.Length == 0) throw new NotSupportedException("exact sketch support reference unavailable");
            return found;
        }

        /// <summary>
        /// The owner and its definition are fetched fresh from ownerRef on every call, so no
        /// definition object is carried over from an earlier commit. Each stage writes a separate
        /// &lt;stage&gt;-commit.json.
        /// </summary>
        private static void SimpleReverseCommit(IModelDoc2 doc, byte[] ownerRef, bool requested, string output, string stage, JsonValue.Object receipt)
        {
            var owner = SimpleInterfaceOwner(doc, ownerRef); var definition = (object)owner.GetDefinition(); bool held = false, modified = false;
            var commit = new JsonValue.Object();
            try
            {
                var data = definition as ISimpleHoleFeatureData2 ?? throw new NotSupportedException("Simple2 definition unavailable");
                // AccessSelections must succeed before the setter, or the edit would not reach the
                // model.
                held = data.AccessSelections(doc, null); commit.Add("access_selections", new JsonValue.Bool(held)); if (!held) throw new NotSupportedException("native AccessSelections refused");
                commit.Add("before", new JsonValue.Bool(data.ReverseDirection)); commit.Add("requested", new JsonValue.Bool(requested));
                commit.Add("held_scope_count", new JsonValue.Number(data.GetFeatureScopeBodiesCount(), true));
                // after_setter records what the data object reports right after the setter, before
                // ModifyDefinition.
                data.ReverseDirection = requested; commit.Add("after_setter", new JsonValue.Bool(data.ReverseDirection));
                modified = owner.ModifyDefinition(data, doc, null); commit.Add("modify_definition", new JsonValue.Bool(modified));
                // A refused ModifyDefinition throws. The finally block still releases the COM
                // objects and writes the commit receipt.
                if (!modified) throw new SwExportFailure("native_edit_refused", "ReverseDirection commit refused; result remains ambiguous");
            }
            finally
            {
                // A successful ModifyDefinition ends the selection access, so an explicit release
                // is needed only when access was held but the commit failed or threw.
                if (held && !modified && definition is ISimpleHoleFeatureData2 held2) held2.ReleaseSelectionAccess();
                if (definition != null && Marshal.IsComObject(definition)) Marshal.ReleaseComObject(definition);
                // The commit receipt is written in finally, so a refused edit still leaves its
                // per-stage JSON.
                SimpleProbeWrite(output, stage + "-commit.json", commit);
            }
            // One fresh base readback after native release.
            var fresh = SimpleInterfaceOwner(doc, ownerRef).GetDefinition();
            try { if (!(fresh is ISimpleHoleFeatureData2 freshData) || freshData.ReverseDirection != requested) throw new SwExportFailure("native_edit_refused", "fresh ReverseDirection readback differs"); }
            finally { if (fresh != null && Marshal.IsComObject(fresh)) Marshal.ReleaseComObject(fresh); }
        }

        private static JsonValue.Object SimpleReverseSnapshot(ISldWorks sw, IModelDoc2 doc, byte[] ownerRef, byte[] supportRef, string output, string name, Action<string> log)
        {
            // Two forced rebuilds run in order. The snapshot counts as healthy only if both
            // succeed.
            bool first = doc.ForceRebuild3(false), second = doc.ForceRebuild3(false);
            var rebuild = new JsonValue.Object(); rebuild.Add("rebuild1", new JsonValue.Bool(first)); rebuild.Add("rebuild2", new JsonValue.Bool(second)); rebuild.Add("whats_wrong_count", new JsonValue.Number(doc.Extension.GetWhatsWrongCount(), true));
            // The rebuild results are written before any readback, so they survive if a later step
            // fails.
            SimpleProbeWrite(output, name + "-rebuild.json", rebuild);
            var owner = SimpleInterfaceOwner(doc, ownerRef);
            // The converted STEP is unused for this fixture's float-valued reverse-direction identity;
            // keep it as ancillary proof continuity, not the terminal equality witness.
            SwReverseCapture.SaveStep(doc, Path.Combine(output, name + "-before-inspection.step"), log);
            // The interior state comes from the owner found by reference and from the support
            // reference fixed at the start.
            var snapshot = SimpleInteriorState(sw, doc, (Feature)owner, supportRef);
            // Checkpoint the partial receipt immediately: this very native readback may be the
            // externally corrupting operation.
            SimpleProbeWrite(output, name + ".json", snapshot);
            SimpleProbeWrite(output, name + "-inspection.json", new SwInspector(sw, log).InspectOpen(doc));
            SwReverseCapture.SaveStep(doc, Path.Combine(output, name + ".step"), log);
            // The What's Wrong count is read again after inspection and STEP export, so
            // rebuild_valid uses that later value rather than the one in the rebuild file.
            snapshot.Add("rebuild_valid", new JsonValue.Bool(first && second && doc.Extension.GetWhatsWrongCount() == 0));
            SimpleProbeWrite(output, name + ".json", snapshot);
            return snapshot;
        }

        // Native child/entity/face order is not a semantic equality witness: key the observed
        // rows by their persistent references. Missing or duplicate identities remain
        // a refusal rather than being collapsed silently.
        private static JsonValue.Object SimpleReverseReferenceCensus(JsonValue value)
        {
            // Builds an object keyed by each row's reference string. For example, rows with
            // references A and B become {A:…, B:…}. A row with no reference, an empty reference or
            // a repeat of A throws.
            var array = value as JsonValue.Array ?? throw new NotSupportedException("native identity census is not an array");
            var byReference = new JsonValue.Object();
            foreach (JsonValue item in array.Items)
            {
                var row = item as JsonValue.Object; var reference = row?.Get("reference") as JsonValue.String;
                if (reference == null || string.IsNullOrEmpty(reference.Value) || byReference.TryGet(reference.Value, out _)) throw new NotSupportedException("native identity census has missing or duplicate persistent references");
                byReference.Add(reference.Value, row);
            }
            return byReference;
        }

        /// <summary>
        /// Builds the set of facts that flipping ReverseDirection is expected to leave unchanged.
        /// These are all readback properties except ReverseDirection, the owner's configuration,
        /// reference, type, dimensions and equations, and the held scope. Keys missing from the
        /// state are simply left out.
        /// </summary>
        private static JsonValue.Object SimpleReverseFixed(JsonValue.Object state)
        {
            var comparable = new JsonValue.Object();
            var properties = new JsonValue.Object();
            foreach (var item in ((JsonValue.Object)state.Get("native_readback")).Items) if (item.Key != "ReverseDirection") properties.Add(item.Key, item.Value);
            comparable.Add("properties", properties);
            var ownerFacts = (JsonValue.Object)state.Get("native_interface_state");
            foreach (string key in new[] { "configuration", "owner_reference", "feature_type", "dimensions", "equations" }) if (ownerFacts.TryGet(key, out var value)) comparable.Add(key, value);
            foreach (string key in new[] { "held_scope_feature_scope", "held_scope_auto_select", "held_scope_body_count", "held_scope_bodies" })
                if (state.TryGet(key, out var value)) comparable.Add(key, key == "held_scope_bodies" ? SimpleReverseReferenceCensus(value) : value);
            return comparable;
        }

        /// <summary>
        /// Builds the full state that a restore must reproduce, including ReverseDirection,
        /// measurements, profiles, cylinders and solid bodies. It also takes the What's Wrong count
        /// from the interface state, which SimpleReverseFixed leaves out.
        /// </summary>
        private static JsonValue.Object SimpleReverseComparable(JsonValue.Object state)
        {
            var comparable = new JsonValue.Object();
            foreach (string key in new[] { "rebuild_valid", "native_readback", "measure", "owned_profiles", "generated_cylinders", "solid_bodies", "scope_access_selections", "held_scope_feature_scope", "held_scope_auto_select", "held_scope_body_count", "held_scope_bodies" })
                if (state.TryGet(key, out var value)) comparable.Add(key, new[] { "solid_bodies", "generated_cylinders", "held_scope_bodies" }.Contains(key) ? SimpleReverseReferenceCensus(value) : value);
            var fields = (JsonValue.Object)state.Get("native_interface_state"); var selected = new JsonValue.Object();
            foreach (string key in new[] { "configuration", "owner_reference", "feature_type", "dimensions", "equations", "whats_wrong_count" }) if (fields.TryGet(key, out var value)) selected.Add(key, value);
            comparable.Add("native_interface_fields", selected);
            return comparable;
        }

        // Diagnostic-only native intervention: create a SimpleHole2 on the picked top face of an
        // independent owned stock and preserve the resulting topology. A null return is reported
        // as a native refusal; no substitute feature is created.
        public static JsonValue.Object ProbeNativeSimpleHole(int pid, string source, string inputPath, string output)
        {
            source = Path.GetFullPath(source); output = Path.GetFullPath(output);
            // Same fresh-output rule as the reverse probe.
            if (!File.Exists(source) || Directory.Exists(output) || File.Exists(output)) throw new SwExportFailure("precondition", "SimpleHole2 fixture needs a source and fresh output directory");
            // The inputs load before the output directory exists, so an input file that fails to
            // load leaves no directory behind.
            var inputs = SimpleHoleInputs.Load(inputPath);
            string before = SwIntake.Sha256OfFile(source);
            Directory.CreateDirectory(output);
            Action<string> log = text => File.AppendAllText(Path.Combine(output, "executor.log"), text + Environment.NewLine);
            // Writes the raw creator inputs as UTF-8 without a byte-order mark, next to the
            // result.
            File.WriteAllText(Path.Combine(output, "creator-inputs.json"), Json.Write(inputs.Raw), new UTF8Encoding(false));
            var sw = SwRot.BindByPid(pid, 5000, log);
            if (sw == null || sw.GetProcessID() != pid) throw new SwExportFailure("solidworks_bind", "selected instance unavailable");
            if (sw.GetOpenDocumentByName(source) != null) throw new SwExportFailure("precondition", "SimpleHole2 source must not already be open");
            IModelDoc2 active = sw.ActiveDoc as IModelDoc2;
            IModelDoc2 doc = null; int err = 0, warn = 0;
            try
            {
                // Unlike the reverse probe, this opens the source itself, with Silent and ReadOnly
                // flags instead of a copy.
                doc = (IModelDoc2)sw.OpenDoc6(source, (int)swDocumentTypes_e.swDocPART, (int)swOpenDocOptions_e.swOpenDocOptions_Silent | (int)swOpenDocOptions_e.swOpenDocOptions_ReadOnly, "", ref err, ref warn);
                // doc is cleared before throwing so the finally block does not close a document
                // someone else had open.
                if ((warn & (int)swFileLoadWarning_e.swFileLoadWarning_AlreadyOpen) != 0) { doc = null; throw new SwExportFailure("precondition", "SimpleHole2 source must be independently opened"); }
                if (doc == null) throw new SwExportFailure("document_open", "SimpleHole2 stock unavailable");
                // SolidWorks Open By Name can substitute its retained mutable copy for an already-open
                // document even with Silent. A probe must never create receipt/artifact state there.
                if (!string.Equals(doc.GetPathName(), source, StringComparison.OrdinalIgnoreCase)) { doc = null; throw new SwExportFailure("precondition", "SimpleHole2 open did not resolve the exact owned source path"); }
                var measureDiagnostics = new SwMeasure(sw, log);
                var beforeMeasure = measureDiagnostics.Measure(doc);
                // Requires one solid, no surface bodies, a volume of 80·60·15 = 72000 mm³ within
                // 1e-3, and a bounding box from the origin to (80,60,15) within 1e-6.
                if (beforeMeasure.SolidCount != 1 || beforeMeasure.SurfaceBodyCount != 0 || Math.Abs(beforeMeasure.VolumeMm3 - 80*60*15) > 1e-3 || (beforeMeasure.BboxMin - new Vec3(0, 0, 0)).Length > 1e-6 || (beforeMeasure.BboxMax - new Vec3(80, 60, 15)).Length > 1e-6) throw new SwExportFailure("precondition", "SimpleHole2 fixture requires the uncut 80x60x15mm stock");
                // Locate the single 80×60 XY top planar face of the fresh open.
                sw.ActivateDoc3(doc.GetTitle(), false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref err);
                IFace2 entry = null;
                foreach (object bodyObject in measureDiagnostics.SolidBodies(doc))
                    foreach (object faceObject in SwCom.Objs(((IBody2)bodyObject).GetFaces()))
                    {
                        var face = faceObject as IFace2; if (face == null || !((ISurface)(object)face.GetSurface()).IsPlane()) continue;
                        // The API works in meters, so (0.04, 0.03, 0.015) is the centre of the
                        // 80×60 top face at z = 15 mm. A face qualifies only if it is planar, its
                        // normal points along +z and its closest point to that centre is the
                        // centre itself.
                        var normal = SwCom.Dbls(face.Normal); var point = SwCom.Dbls(face.GetClosestPointOn(0.04, 0.03, 0.015));
                        if (normal.Length == 3 && normal[2] >= 0.999999 && point.Length >= 3 && Math.Abs(point[0] - 0.04) <= 1e-9 && Math.Abs(point[1] - 0.03) <= 1e-9 && Math.Abs(point[2] - 0.015) <= 1e-9)
                        { if (entry != null) throw new SwExportFailure("precondition", "SimpleHole2 entry face is ambiguous"); entry = face; }
                    }
                doc.ClearSelection2(true);
                // Casts a downward ray from 1 mm above the centre. The pick must be a face, and
                // IsSame must report it as the very face found by the scan.
                if (entry == null || !doc.Extension.SelectByRay(0.04, 0.03, 0.016, 0, 0, -1, 1e-6, (int)swSelectType_e.swSelFACES, false, 0, 0) || sw.IsSame(((SelectionMgr)doc.SelectionManager).GetSelectedObject6(1, 0), entry) != 1)
                    throw new SwExportFailure("precondition", "SimpleHole2 entry pick did not match the exact stock face");
                // The loaded inputs are passed to SimpleHole2 unchanged.
                var hole = ((FeatureManager)doc.FeatureManager).SimpleHole2(inputs.Dia, inputs.Sd, inputs.Flip, inputs.Dir, inputs.T1, inputs.T2, inputs.D1, inputs.D2, inputs.Dchk1, inputs.Dchk2, inputs.Ddir1, inputs.Ddir2, inputs.Dang1, inputs.Dang2, inputs.OffsetReverse1, inputs.OffsetReverse2, inputs.TranslateSurface1, inputs.TranslateSurface2, inputs.UseFeatScope, inputs.UseAutoSelect, inputs.AssemblyFeatureScope, inputs.AutoSelectComponents, inputs.PropagateFeatureToParts);
                if (hole == null) throw new SwExportFailure("native_step", "native SimpleHole2 returned null; no substitute feature was created");
                ((IFeature)hole).Name = "native_simple_hole_probe";
                bool rebuild = doc.ForceRebuild3(false);
                var status = new JsonValue.Object();
                status.Add("schema", new JsonValue.String("solidworks_simple_hole_fixture.v1"));
                status.Add("source_sha256", new JsonValue.String(before));
                status.Add("solidworks_revision", new JsonValue.String(sw.RevisionNumber()));
                status.Add("feature_type", new JsonValue.String(((IFeature)hole).GetTypeName2()));
                status.Add("feature_persistent_reference", InspectionEvidence.PersistentReference(doc.Extension.GetPersistReference3(hole)));
                status.Add("force_rebuild", new JsonValue.Bool(rebuild));
                status.Add("whats_wrong_count", new JsonValue.Number(doc.Extension.GetWhatsWrongCount(), true));
                status.Add("before_volume_mm3", new JsonValue.Number(beforeMeasure.VolumeMm3));
                // The after volume is measured once the rebuild has run.
                status.Add("after_volume_mm3", new JsonValue.Number(measureDiagnostics.Measure(doc).VolumeMm3));
                status.Add("native_readback", ReadSimpleHoleFixture(doc, hole));
                var snapshot = new SwInspector(sw, log).InspectOpen(doc);
                // The GUID-named save keeps the read-only source untouched and cannot collide with
                // earlier runs.
                string saveCopy = Path.Combine(output, "native-simple-hole-" + Guid.NewGuid().ToString("N") + ".sldprt");
                SaveAs(sw, doc, saveCopy);
                SwReverseCapture.SaveStep(doc, Path.Combine(output, "native-simple-hole.step"), log);
                status.Add("saved_path", new JsonValue.String(saveCopy));
                // inspection.json and result.json are written only on success. A failure leaves
                // only the log and the creator inputs.
                File.WriteAllText(Path.Combine(output, "inspection.json"), Json.Write(snapshot), new UTF8Encoding(false));
                File.WriteAllText(Path.Combine(output, "result.json"), Json.Write(status), new UTF8Encoding(false));
                return status;
            }
            finally
            {
                if (doc != null) sw.CloseDoc(doc.GetTitle());
                if (active != null) sw.ActivateDoc3(active.GetTitle(), false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref err);
                // A source whose hash changed throws from finally, which replaces any exception
                // already in flight.
                if (SwIntake.Sha256OfFile(source) != before) throw new SwExportFailure("source_mismatch", "SimpleHole2 fixture changed source bytes");
            }
        }
    }
}
