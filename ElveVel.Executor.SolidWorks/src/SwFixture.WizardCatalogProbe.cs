/*
 * Adds a hole-wizard feature to a part and records what the SolidWorks API actually built, so a
 * chosen catalog entry can be checked against its result. ProbeNativeWizardCatalog opens the
 * source read-only, finds one upward planar entry face through the fixed point (0.04, 0.03, 0.015)
 * m, and builds the hole by the chosen route. The routes are a feature definition or HoleWizard5,
 * with an optional edit of the end-condition reference and an optional modeled Thread. It then
 * requires a clean rebuild and writes inspection, volume and hole-type results plus saved part and
 * STEP copies into a fresh output folder. The diagnostic helpers write one JSON file per stage of
 * the end-reference edit, and the source file's hash must be unchanged when the probe finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    public static partial class SwFixture
    {
        public static JsonValue.Object ProbeNativeWizardCatalog(
            int pid,
            string source,
            string general,
            int standard,
            int fastener,
            string size,
            string end,
            string output,
            string route = "definition",
            string threadOption = "default")
        {
            // Both codes are resolved before any file or SolidWorks work, so an unknown family or
            // end-condition name fails before the output folder exists.
            int generalType = NativeHoleContracts.GeneralTypeCode(general);
            int endCondition = NativeHoleContracts.EndConditionCode(end);
            source = Path.GetFullPath(source);
            output = Path.GetFullPath(output);
            if (!File.Exists(source) || Directory.Exists(output) || File.Exists(output))
                throw new SwExportFailure("precondition", "native catalog probe needs a source and fresh output");
            string inputHash = SwIntake.Sha256OfFile(source);
            Directory.CreateDirectory(output);
            // Each log call reopens and appends to executor.log, so messages already written
            // survive a later exception.
            Action<string> log = message => File.AppendAllText(Path.Combine(output, "executor.log"), message + Environment.NewLine);
            ISldWorks sw = SwRot.BindByPid(pid, 5000, log);
            if (sw == null || sw.GetProcessID() != pid) throw new SwExportFailure("solidworks_bind", "selected instance unavailable");
            // The probe opens and closes the document itself, so a copy the user already has open
            // would be closed by the finally block.
            if (sw.GetOpenDocumentByName(source) != null) throw new SwExportFailure("precondition", "probe source is already open");
            IModelDoc2 doc = null;
            try
            {
                int openErrors = 0, openWarnings = 0;
                doc = (IModelDoc2)sw.OpenDoc6(source, (int)swDocumentTypes_e.swDocPART,
                    (int)(swOpenDocOptions_e.swOpenDocOptions_Silent | swOpenDocOptions_e.swOpenDocOptions_ReadOnly), "", ref openErrors, ref openWarnings);
                // Clearing doc before throwing keeps the finally block from closing a document
                // this call did not open.
                if ((openWarnings & (int)swFileLoadWarning_e.swFileLoadWarning_AlreadyOpen) != 0)
                {
                    doc = null;
                    throw new SwExportFailure("precondition", "probe source must be independent");
                }
                if (doc == null) throw new SwExportFailure("document_open", "catalog probe source unavailable");
                log("active source identity=" + sw.IsSame(sw.ActiveDoc, doc));
                // Activation passes swDontRebuildActiveDoc so the before-volume is measured on the
                // part as saved, not after a rebuild.
                sw.ActivateDoc3(doc.GetTitle(), false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref openErrors);
                var mz = new SwMeasure(sw, log);
                double before = mz.Measure(doc).VolumeMm3;
                IFace2 entry = null;
                // Every planar face of every solid body is tested, and exactly one may qualify.
                foreach (IBody2 body in mz.SolidBodies(doc))
                    foreach (IFace2 face in SwCom.Objs(body.GetFaces()))
                    {
                        if (!((ISurface)face.GetSurface()).IsPlane()) continue;
                        double[] normal = SwCom.Dbls(face.Normal);
                        // GetClosestPointOn returns the probe point itself only when that point
                        // lies on the face; together with a normal whose z is at least 0.999999,
                        // this picks the top face through the probe point.
                        double[] point = SwCom.Dbls(face.GetClosestPointOn(0.04, 0.03, 0.015));
                        if (normal.Length == 3 && point.Length >= 3
                            && normal[2] >= 0.999999 && Math.Abs(point[0] - 0.04) <= 1e-9
                            && Math.Abs(point[1] - 0.03) <= 1e-9 && Math.Abs(point[2] - 0.015) <= 1e-9)
                        {
                            // A second match would make the hole location depend on enumeration
                            // order, so it is rejected rather than taking the first.
                            if (entry != null) throw new SwExportFailure("precondition", "catalog probe entry is ambiguous");
                            entry = face;
                        }
                    }
                doc.ClearSelection2(true);
                SelectData selectData = ((ISelectionMgr)doc.SelectionManager).CreateSelectData();
                // The pick point is stored with the selection so the hole wizard places its sketch
                // point at the probe location.
                selectData.X = 0.04; selectData.Y = 0.03; selectData.Z = 0.015;
                if (entry == null || !((IEntity)entry).Select4(false, selectData))
                    throw new SwExportFailure("precondition", "catalog probe entry face is unavailable");
                byte[] endReference = null;
                Feature wizard;
                if (route == "definition" || route == "definition-thread")
                {
                    // The definition route takes its location from the face selected just above.
                    IWizardHoleFeatureData2 definition = (IWizardHoleFeatureData2)doc.FeatureManager.CreateDefinition((int)swFeatureNameID_e.swFmHoleWzd);
                    try
                    {
                        definition.InitializeHole(generalType, standard, fastener, size, endCondition);
                        wizard = (Feature)doc.FeatureManager.CreateFeature(definition);
                    }
                    finally { Marshal.ReleaseComObject(definition); }
                }
                else if (route == "wizard5-controls" || route == "wizard5" || route == "wizard5-example" || route == "wizard5-tap" || route == "wizard5-tap-none" || route == "wizard5-tap-no-callout" || route == "wizard5-tap-thread" || route == "wizard5-tap-thread-other-pick")
                {
                    doc.ClearSelection2(true);
                    // The ray starts 1 mm above the face (z 0.016) and points straight down along
                    // -Z, and the face it hits must be the same COM object as the entry found by
                    // geometry, which IsSame reports as 1.
                    if (!doc.Extension.SelectByRay(0.04, 0.03, 0.016, 0, 0, -1, 1e-6,
                            (int)swSelectType_e.swSelFACES, false, 0, (int)swSelectOption_e.swSelectOptionDefault)
                        || sw.IsSame(((ISelectionMgr)doc.SelectionManager).GetSelectedObject6(1, 0), entry) != 1)
                        throw new SwExportFailure("precondition", "native catalog location ray did not select the resolved entry identity");
                    if (route == "wizard5-controls")
                    {
                        var inputs = ReadWizardFixtureInputs(threadOption, general, end, standard, output);
                        // When the inputs ask for a bottom face, its persistent reference is kept
                        // as bytes so the face can be found again after the feature is created.
                        IFace2 bottom = inputs.BottomFace ? SelectFixtureBottomFace(sw, doc, log) : null;
                        byte[] reference = bottom == null ? null : (byte[])doc.Extension.GetPersistReference3(bottom);
                        endReference = reference;
                        double[] v = inputs.Values;
                        // The checked cast throws OverflowException if the end-condition code does
                        // not fit in a short instead of passing a truncated value.
                        wizard = doc.FeatureManager.HoleWizard5(generalType, standard, fastener, size, checked((short)endCondition),
                            inputs.Diameter, inputs.Depth, inputs.Length,
                            v[0], v[1], v[2], v[3], v[4], v[5], v[6], v[7], v[8], v[9], v[10], v[11],
                            "", false, false, false, false, false, false);
                        // The end reference is applied by editing the new feature's definition, so
                        // this block runs only when both the feature and a bottom-face reference
                        // exist.
                        if (wizard != null && reference != null)
                        {
                            var data = (IWizardHoleFeatureData2)wizard.GetDefinition();
                            bool accessed = false;
                            bool committed = false;
                            try
                            {
                                // AccessSelections must succeed before the definition's face
                                // references can be read or set.
                                accessed = data.AccessSelections(doc, null);
                                if (!accessed) throw new SwExportFailure("precondition", "native end reference access unavailable");
                                int refError;
                                // Resolving the stored bytes and re-encoding the result must give
                                // the same bytes, which proves the end face is the same entity
                                // that was selected.
                                object endFace = doc.Extension.GetObjectByPersistReference3(reference, out refError);
                                if (refError != (int)swPersistReferencedObjectStates_e.swPersistReferencedObject_Ok
                                    || !(endFace is IFace2) || !reference.SequenceEqual((byte[])doc.Extension.GetPersistReference3(endFace)))
                                    throw new SwExportFailure("precondition", "native end face identity did not round-trip");
                                // Diagnostics are written before the edit, before the setter and
                                // after the setter, so each file shows the state at one step.
                                WriteWizardEndDiagnostic(output, "before_edit", doc, wizard, data, true, reference);
                                if (inputs.EditEndCondition.HasValue)
                                    data.EndCondition = inputs.EditEndCondition.Value;
                                WriteWizardEndDiagnostic(output, "before_setter", doc, wizard, data, true, reference);
                                data.SetEndConditionReference(endFace);
                                WriteWizardEndDiagnostic(output, "after_setter", doc, wizard, data, true, reference);
                                // The result is written to a file before it is checked, so a
                                // refused commit still leaves a record.
                                committed = wizard.ModifyDefinition(data, doc, null);
                                File.WriteAllText(Path.Combine(output, "end-reference-commit-result.json"),
                                    "{\"modify_definition\":" + (committed ? "true" : "false") + "}", new System.Text.UTF8Encoding(false));
                                if (!committed) throw new SwExportFailure("native_step", "native end reference commit refused");
                            }
                            finally
                            {
                                // A successful ModifyDefinition ends selection access, so
                                // ReleaseSelectionAccess is called only when access was opened and
                                // the commit did not happen.
                                if (accessed && !committed) data.ReleaseSelectionAccess();
                                Marshal.ReleaseComObject(data);
                            }
                            // A fresh definition is read after the commit so the file shows what
                            // the feature kept, not what the edited object still holds.
                            WriteFreshWizardEndDiagnostic(output, "after_commit", doc, wizard, reference);
                        }
                    }
                    else
                    {
                        bool example = route == "wizard5-example";
                        bool cosmeticThread = route == "wizard5-tap" || route == "wizard5-tap-none" || route == "wizard5-tap-no-callout" || route == "wizard5-tap-thread" || route == "wizard5-tap-thread-other-pick";
                        // Callout flag: wizard5-tap-none gives 0, wizard5-tap-no-callout gives 2,
                        // and every other tap route gives 1.
                        int calloutFlag = route == "wizard5-tap-none" ? 0 : route == "wizard5-tap-no-callout" ? 2 : 1;
                        // A value of -1 leaves that argument unused. For wizard5-tap with end
                        // condition 0, the arguments are diameter 0.005, depth 0.01, length -1 and
                        // first value 0.006, with the callout flag in the tenth value.
                        wizard = doc.FeatureManager.HoleWizard5(generalType, standard, fastener, size, checked((short)endCondition),
                            cosmeticThread ? 0.005 : (example ? 0.0127 : -1),
                            example ? 0.0508 : (cosmeticThread && endCondition == 0 ? 0.01 : 0.02),
                            cosmeticThread ? -1d : (example ? 0.0254 : 0.013),
                            cosmeticThread ? (endCondition == 0 ? 0.006d : 0.01d) : -1,
                            example ? 1.7453292519943295 : -1, -1, -1,
                            -1, -1, cosmeticThread ? calloutFlag : -1, cosmeticThread ? 0d : -1, -1, -1, -1, -1,
                            "", false, false, false, false, false, false);
                    }
                }
                else throw new SwExportFailure("precondition", "catalog probe route must be definition or wizard5");
                // Every route that reaches here has assigned wizard, so null means the API refused
                // to build the feature.
                if (wizard == null) throw new SwExportFailure("native_step", "native catalog creator refused its supplied identity");
                wizard.Name = "native_catalog_probe";
                // Only the three thread routes add a modeled Thread, and only the other-pick route
                // moves the edge-selection ray to the opposite side of the bore.
                if (route == "definition-thread" || route == "wizard5-tap-thread" || route == "wizard5-tap-thread-other-pick")
                    CreateProbeNativeThread(sw, doc, wizard, route == "wizard5-tap-thread-other-pick", threadOption);
                // A rebuild that reports failure or leaves any What's Wrong entry stops the probe
                // before any result is saved.
                if (!doc.ForceRebuild3(false) || doc.Extension.GetWhatsWrongCount() != 0)
                    throw new SwExportFailure("verify_failed", "catalog probe did not rebuild cleanly");
                var inspector = new SwInspector(sw, log);
                var inspection = inspector.InspectOpen(doc);
                var result = new JsonValue.Object();
                result.Add("general_type", new JsonValue.String(general));
                result.Add("creator_route", new JsonValue.String(route));
                result.Add("thread_option", new JsonValue.String(threadOption));
                // The hole type is read back from the built feature, so actual_family_matches
                // compares what was built against the requested family name.
                var createdData = wizard.GetDefinition() as IWizardHoleFeatureData2;
                try
                {
                    result.Add("actual_hole_type", new JsonValue.String(NativeHoleContracts.HoleTypeName(createdData.Type)));
                    result.Add("actual_family_matches", new JsonValue.Bool(NativeHoleContracts.FamilyForHole(NativeHoleContracts.HoleTypeName(createdData.Type)) == general));
                }
                finally { Marshal.ReleaseComObject(createdData); }
                result.Add("before_volume_mm3", new JsonValue.Number(before, false, false));
                // The after-volume is measured once the hole and any thread are built, so the two
                // volumes show how much material was removed.
                result.Add("after_volume_mm3", new JsonValue.Number(mz.Measure(doc).VolumeMm3, false, false));
                string native = Path.Combine(output, "native-catalog.sldprt");
                // Saving to the output folder leaves the source part untouched, which the hash
                // check in the finally block requires.
                SaveAs(sw, doc, native);
                SwReverseCapture.SaveStep(doc, Path.Combine(output, "native-catalog.step"), log);
                File.WriteAllText(Path.Combine(output, "inspection.json"), Json.Write(inspection), new System.Text.UTF8Encoding(false));
                File.WriteAllText(Path.Combine(output, "result.json"), Json.Write(result), new System.Text.UTF8Encoding(false));
                // The after_commit file exists only if the end-reference commit ran in this call,
                // because the output folder was created fresh.
                if (route == "wizard5-controls" && File.Exists(Path.Combine(output, "end-reference-after_commit.json")))
                {
                    // The feature's persistent reference is taken before closing, because it is
                    // the only handle that can find the same feature in the reopened file.
                    byte[] savedReference = (byte[])doc.Extension.GetPersistReference3(wizard);
                    sw.CloseDoc(doc.GetTitle());
                    // Clearing doc means that if the reopen fails, the finally block does not try
                    // to close the document that was just closed.
                    doc = null;
                    openErrors = 0;
                    openWarnings = 0;
                    doc = (IModelDoc2)sw.OpenDoc6(native, (int)swDocumentTypes_e.swDocPART,
                        (int)(swOpenDocOptions_e.swOpenDocOptions_Silent | swOpenDocOptions_e.swOpenDocOptions_ReadOnly), "", ref openErrors, ref openWarnings);
                    if (doc == null) throw new SwExportFailure("document_open", "saved end-reference probe could not reopen");
                    int referenceError;
                    // The reference must resolve to a Feature whose own reference re-encodes to
                    // the same bytes, proving the identity survived the save.
                    Feature savedFeature = doc.Extension.GetObjectByPersistReference3(savedReference, out referenceError) as Feature;
                    if (referenceError != (int)swPersistReferencedObjectStates_e.swPersistReferencedObject_Ok
                        || savedFeature == null || !savedReference.SequenceEqual((byte[])doc.Extension.GetPersistReference3(savedFeature)))
                        throw new SwExportFailure("native_step", "saved end-reference feature persistent identity unavailable");
                    WriteFreshWizardEndDiagnostic(output, "saved_reopen", doc, savedFeature, endReference);
                }
                return result;
            }
            finally
            {
                // Whatever doc holds is closed on success and on failure; the reopened saved copy
                // is closed here too.
                if (doc != null) sw.CloseDoc(doc.GetTitle());
                // A hash mismatch throws from the finally block, which replaces any exception
                // already propagating.
                if (SwIntake.Sha256OfFile(source) != inputHash)
                    throw new SwExportFailure("source_mismatch", "native catalog probe changed its source bytes");
            }
        }

        /// <summary>
        /// Reads a fresh definition from the feature and opens selection access for it, so Face,
        /// Vertex and the end reference can be recorded. Access is released only if it was granted,
        /// and the definition is always released.
        /// </summary>
        private static void WriteFreshWizardEndDiagnostic(string output, string stage, IModelDoc2 doc,
            Feature feature, byte[] expectedReference)
        {
            var data = (IWizardHoleFeatureData2)feature.GetDefinition();
            bool accessed = false;
            try
            {
                accessed = data.AccessSelections(doc, null);
                WriteWizardEndDiagnostic(output, stage, doc, feature, data, accessed, expectedReference);
            }
            finally
            {
                if (accessed) data.ReleaseSelectionAccess();
                Marshal.ReleaseComObject(data);
            }
        }

        /// <summary>
        /// Writes one JSON row for a stage. It records whether selections were accessible and the
        /// expected reference as Base64, and each property read is wrapped so that a COM exception
        /// records its type name instead of stopping the diagnostic.
        /// </summary>
        private static void WriteWizardEndDiagnostic(string output, string stage, IModelDoc2 doc, Feature feature,
            IWizardHoleFeatureData2 data, bool accessed, byte[] expectedReference)
        {
            var row = new JsonValue.Object();
            row.Add("stage", new JsonValue.String(stage));
            row.Add("access_selections", new JsonValue.Bool(accessed));
            row.Add("expected_reference", expectedReference == null ? (JsonValue)new JsonValue.Null()
                : new JsonValue.String(Convert.ToBase64String(expectedReference)));
            // call adds the value under its label, or on any exception adds an object holding the
            // exception's full type name under the same label, so each label appears in the row
            // exactly once.
            bool call(string label, Func<JsonValue> read)
            {
                try { row.Add(label, read()); return true; }
                catch (Exception exception)
                {
                    var failure = new JsonValue.Object();
                    failure.Add("error", new JsonValue.String(exception.GetType().FullName));
                    row.Add(label, failure);
                    return false;
                }
            }
            call("end_condition", () => new JsonValue.Number(data.EndCondition, false, false));
            call("hole_type", () => new JsonValue.Number(data.Type, false, false));
            // Only the error code is recorded; the warning flag is discarded.
            call("feature_error", () => new JsonValue.Number(feature.GetErrorCode2(out bool isWarning), false, false));
            // The Face, Vertex and end-reference values can only be read while selection access is
            // open, so they are skipped otherwise.
            if (accessed)
            {
                call("Face", () => new JsonValue.String(NativeFeatureGeometryProbe.ObjectValue(data.Face)));
                call("Vertex", () => new JsonValue.String(NativeFeatureGeometryProbe.ObjectValue(data.Vertex)));
                call("end_condition_reference", () => new JsonValue.String(NativeFeatureGeometryProbe.ObjectValue(
                    doc.Extension.GetObjectByPersistReference3(expectedReference, out var referenceError))));
            }
            // The stage name forms the file name, so "after_commit" gives
            // end-reference-after_commit.json, the file the main method checks for.
            File.WriteAllText(Path.Combine(output, "end-reference-" + stage + ".json"), Json.Write(row),
                new System.Text.UTF8Encoding(false));
        }

        /// <summary>
        /// Adds a modeled Thread on the top edge of the tapped hole just built. It takes the bore
        /// diameter from the wizard data, finds the one circular edge at the probe point with that
        /// diameter, selects it by ray, checks that the ray picked the same edge, and builds the
        /// thread with the chosen option applied.
        /// </summary>
        private static void CreateProbeNativeThread(ISldWorks sw, IModelDoc2 doc, Feature wizard,
            bool otherPick, string option)
        {
            double tapDrillDiameter;
            var wizardData = (IWizardHoleFeatureData2)wizard.GetDefinition();
            try
            {
                // The thread size and profile below are fixed to M6x1.0, so any other fastener is
                // rejected before any geometry is touched.
                if (wizardData.FastenerSize != "M6x1.0" || wizardData.FastenerType2 != 43)
                    throw new SwExportFailure("precondition", "modeled thread fixture requires native ANSI Metric M6 tapped hole");
                // Through-all holes store their tap-drill size in a separate property, so the
                // value is read from the one that matches the end condition.
                tapDrillDiameter = wizardData.EndCondition == (int)swEndConditions_e.swEndCondThroughAll
                    ? wizardData.ThruTapDrillDiameter : wizardData.TapDrillDiameter;
            }
            finally { Marshal.ReleaseComObject(wizardData); }

            // Candidates are keyed by the Base64 persistent reference, so an edge shared by two of
            // the feature's faces is counted once.
            var candidates = new Dictionary<string, IEdge>();
            foreach (IFace2 face in SwCom.Objs(wizard.GetFaces()))
                foreach (IEdge edge in SwCom.Objs(face.GetEdges()))
                {
                    var curve = edge.GetCurve() as ICurve;
                    if (curve == null || !curve.IsCircle()) continue;
                    double[] circle = SwCom.Dbls(curve.CircleParams);
                    // CircleParams holds centre x, y, z, axis x, y, z and radius, so the edge must
                    // be centred on the probe point with twice its radius equal to the tap-drill
                    // diameter.
                    if (circle.Length == 7 && Math.Abs(circle[0] - 0.04) <= 1e-9
                        && Math.Abs(circle[1] - 0.03) <= 1e-9 && Math.Abs(circle[2] - 0.015) <= 1e-9
                        && Math.Abs(circle[6] * 2 - tapDrillDiameter) <= 1e-9)
                        candidates[Convert.ToBase64String((byte[])doc.Extension.GetPersistReference3(edge))] = edge;
                }
            if (candidates.Count != 1) throw new SwExportFailure("profile_identity", "thread fixture requires one native top bore edge");
            IEdge preselected = candidates.Single().Value;

            doc.ClearSelection2(true);
            // The ray starts on the bore edge, one radius away from the centre along x. With a tap
            // drill of 0.005 it starts at x 0.0425, or at 0.0375 for the other pick, and it uses
            // mark 1 for the thread edge.
            if (!doc.Extension.SelectByRay(0.04 + (otherPick ? -1 : 1) * tapDrillDiameter / 2.0, 0.03, 0.016,
                    0, 0, -1, 1e-7,
                    (int)swSelectType_e.swSelEDGES, false, 1, (int)swSelectOption_e.swSelectOptionDefault))
                throw new SwExportFailure("profile_identity", "native thread edge ray failed");
            // The object is read back with mark 1 and compared to the geometric candidate by
            // persistent-reference bytes, not by COM identity.
            object selected = ((ISelectionMgr)doc.SelectionManager).GetSelectedObject6(1, 1);
            if (!((byte[])doc.Extension.GetPersistReference3(selected))
                .SequenceEqual((byte[])doc.Extension.GetPersistReference3(preselected)))
                throw new SwExportFailure("profile_identity", "native thread edge ray selected a different edge");

            var data = (IThreadFeatureData)doc.FeatureManager.CreateDefinition((int)swFeatureNameID_e.swFmThread);
            try
            {
                // InitializeThreadData is called before any property is set. Blind with a 0.010
                // depth is the base that each option below changes.
                data.InitializeThreadData();
                data.Edge = (Edge)preselected; // SelectByRay-resolved native object identity.
                data.Type = @"C:\ProgramData\SOLIDWORKS\SOLIDWORKS 2026\Thread Profiles\Metric Tap.SLDLFP";
                data.Size = "M6x1.0";
                data.EndCondition = (int)swThreadEndCondition_e.swThreadEndCondition_Blind;
                data.BlindDepth = 0.010;
                switch (option)
                {
                    case "pitch": data.PitchOverride = true; data.Pitch = 0.00125; break;
                    case "diameter": data.DiameterOverride = true; data.Diameter = 0.0065; break;
                    case "offset": data.Offset = true; data.OffsetDistance = 0.002; break;
                    case "start-angle": data.ThreadStartAngle = Math.PI / 3; break;
                    case "left-hand": data.RightHanded = false; break;
                    case "multiple-start": data.MultipleStart = true; data.NumberOfStarts = 2; break;
                    // This option replaces the blind end condition with six revolutions.
                    case "revolutions": data.EndCondition = (int)swThreadEndCondition_e.swThreadEndCondition_Revolutions; data.Revolutions = 6.0; break;
                    case "trim": data.TrimStartFace = true; data.TrimEndFace = true; break;
                    case "mirror": data.MirrorProfile = true; data.MirrorType = 0; break;
                    case "default": break;
                    // Any option not listed fails before CreateFeature, so a misspelt option never
                    // silently builds the default thread.
                    default: throw new SwExportFailure("precondition", "unknown native Thread fixture option");
                }
                var thread = (Feature)doc.FeatureManager.CreateFeature(data);
                // Renaming the thread gives it a fixed name, like the hole feature above.
                if (thread == null) throw new SwExportFailure("native_step", "native modeled Thread creator refused the fixture");
                thread.Name = "native_modeled_thread_probe";
            }
            finally { Marshal.ReleaseComObject(data); }
        }
    }
}
