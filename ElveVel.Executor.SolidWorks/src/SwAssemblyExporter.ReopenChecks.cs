/*
 * Creates and opens SolidWorks documents for an assembly export, writes a JSON provenance stamp
 * into a document custom property, and verifies a relocated copy of the exported assembly.
 * NewPartDocument, PreloadDocument and the stamp writers throw SwExportFailure when they fail, and
 * preloaded documents are recorded in _preloadedTitles until ClosePreloadedDocuments closes them.
 * ReopenRelocatedCopy copies the export folder, opens the copy and checks component count,
 * reference containment, rebuild and feature errors, native mates (top level, then each nested
 * definition) and grounded placements. It records the first failure in _report as verify_failed
 * instead of throwing. The grounded check reads back the stamp that WriteAssemblyStamp stored and
 * relies on its "occ:" component bindings, so that stamp must already be saved in the exported
 * assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SWConst = SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    public sealed partial class SwAssemblyExporter
    {
        /// <summary>
        /// Returns a new part document built from the fixed default template path, or from the
        /// user-preference default part template when that file is absent. Throws SwExportFailure
        /// "document_create" when neither template exists or when NewDocument returns null.
        /// </summary>
        private IModelDoc2 NewPartDocument()
        {
            // NewDocument(template, papersize, width, height): width/height are
            // inch-based template sizes, not the coordinate unit - 0 takes the
            // template as-is.
            var template = "C:\\ProgramData\\SOLIDWORKS\\SOLIDWORKS 2026\\templates\\Part.prtdot";
            if (!File.Exists(template))
            {
                // Fallback for a non-default SOLIDWORKS install: the install-level part
                // template. A template-less NewDocument instead opens the Auto-recover
                // Files dialog and blows the watchdog.
                var installTemplate = _session.Sw.GetUserPreferenceStringValue(
                    (int)SWConst.swUserPreferenceStringValue_e.swDefaultTemplatePart);
                // An empty preference and a preference naming a missing file end in the same
                // failure, so NewDocument only runs once a template file has been found.
                if (string.IsNullOrEmpty(installTemplate) || !File.Exists(installTemplate))
                    throw new SwExportFailure("document_create",
                        "no part template for the baked part");
                template = installTemplate;
            }
            // The result is boxed as object so it can be tested for null before the cast to
            // IModelDoc2.
            var bare = SwCom.Call(() => (object)_session.Sw.NewDocument(template, 0, 0.0, 0.0),
                "NewDocument(baked part)", _log);
            if (bare == null) throw new SwExportFailure("document_create",
                "baked part NewDocument returned null");
            var doc = (IModelDoc2)bare;
            // The bare part comes up hidden; activate it once so its features evaluate
            // as the part feature list is written.
            int actErr = 0;
            // The document is looked up by its title. The swDontRebuildActiveDoc option stops
            // activation from triggering a rebuild of its own.
            SwCom.Call(() => (object)_session.Sw.ActivateDoc3(doc.GetTitle(), false, (int)SWConst.swRebuildOnActivation_e.swDontRebuildActiveDoc, ref actErr),
                "ActivateDoc3(baked part)", _log);
            // If disabling the feature error dialog is rejected, the rejection is only logged and
            // the document is still returned.
            try { doc.ShowFeatureErrorDialog = false; }
            catch (Exception error) { _log("ShowFeatureErrorDialog=false rejected: " + error.Message); }
            return doc;
        }

        /// <summary>Open a document invisibly and record it for a later close.</summary>
        private void PreloadDocument(string path, int documentType)
        {
            // New documents of this type are hidden only for the duration of the open. The finally
            // block restores visibility even when OpenDoc6 throws or the null check fails, so
            // later opens of the same type are not left hidden.
            SwCom.Call(() => _session.Sw.DocumentVisible(false, documentType),
                "DocumentVisible(false)", _log);
            try
            {
                int errors = 0, warnings = 0;
                var doc = SwCom.Call(() => _session.Sw.OpenDoc6(path, documentType,
                    (int)SWConst.swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errors, ref warnings),
                    "OpenDoc6(preload " + Path.GetFileName(path) + ")", _log);
                // The SolidWorks error code from OpenDoc6 is carried into the failure detail, and
                // the path is not recorded.
                if (doc == null) throw new SwExportFailure("step_failed",
                    "preload failed (errors " + errors + ") for " + path);
                // The full path is stored, not the window title, and only after a successful open.
                // ClosePreloadedDocuments passes these entries straight to CloseDoc.
                _preloadedTitles.Add(path);
            }
            finally
            {
                SwCom.Call(() => _session.Sw.DocumentVisible(true, documentType),
                    "DocumentVisible(true)", _log);
            }
        }

        /// <summary>
        /// The comparison ignores case, so "Frame.SLDASM" counts as an assembly. "frame.sldasm.bak"
        /// does not, because GetExtension returns only ".bak".
        /// </summary>
        private static bool IsAssemblyFile(string path)
        {
            return Path.GetExtension(path)
                .Equals(".sldasm", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Each recorded entry is closed on its own; a failure is logged and the loop continues
        /// with the rest. The list is cleared afterwards whatever happened, so a second call closes
        /// nothing.
        /// </summary>
        private void ClosePreloadedDocuments()
        {
            // Close by the name recorded at open, not by whatever ActiveDoc names.
            foreach (var title in _preloadedTitles)
            {
                try
                {
                    _session.Sw.CloseDoc(title);
                }
                catch (Exception error)
                { _log("preloaded close failed (" + title + "): " + error.Message); }
            }
            _preloadedTitles.Clear();
        }
        /// <summary>
        /// Saved documents are closed by full path. An unsaved document has an empty path, so its
        /// title is used instead. Any exception is logged and swallowed.
        /// </summary>
        private void CloseQuietly(IModelDoc2 doc)
        {
            try { var path = doc.GetPathName(); _session.Sw.CloseDoc(string.IsNullOrEmpty(path) ? doc.GetTitle() : path); }
            catch (Exception error) { _log("close failed: " + error.Message); }
        }

        /// <summary>
        /// Serialises the plan identity plus one binding row per component, pattern and mate into
        /// the "elvevel_provenance" text property. For example, a dictionary key "bracket" yields
        /// node_ids ["occ:bracket"], role "component", status "native" and the component's Name2 as
        /// name.
        /// </summary>
        private void WriteAssemblyStamp(BuildPlan plan, IModelDoc2 doc, Dictionary<string, IComponent2> components)
        {
            var stamp = new JsonValue.Object();
            stamp.Add("schema", new JsonValue.String("elvevel_stamp.v1"));
            stamp.Add("plan_id", new JsonValue.String(plan.PlanId));
            stamp.Add("build_id", new JsonValue.String(plan.Source.BuildId));
            stamp.Add("run_id", new JsonValue.String(plan.Source.RunId));
            stamp.Add("structure_digest", new JsonValue.String(plan.StructureDigest));
            stamp.Add("lowering_version", new JsonValue.Number(plan.LoweringVersion));
            // parameter_mode is written only when its value is "evaluated"; for every other mode
            // the key is absent from the stamp.
            if (plan.ParameterMode == "evaluated")
            {
                stamp.Add("parameter_mode", new JsonValue.String(plan.ParameterMode));
            }
            var bindings = new JsonValue.Array();
            foreach (var pair in components)
            {
                var row = new JsonValue.Object();
                var nodes = new JsonValue.Array();
                nodes.Add(new JsonValue.String("occ:" + pair.Key));
                row.Add("node_ids", nodes);
                row.Add("role", new JsonValue.String("component"));
                row.Add("status", new JsonValue.String("native"));
                row.Add("name", new JsonValue.String(pair.Value.Name2));
                // Component rows are the only rows that ReopenedGroundedPlacementProblem maps.
                // There each must have exactly one node id and a non-empty name, and no two rows
                // may repeat a node id or a name.
                bindings.Add(row);
            }
            // assembly-level construction records bind to their reopened object: mates
            // by name and pattern occurrences as written
            foreach (var pattern in CurrentPatternRows)
            {
                var row = new JsonValue.Object();
                var nodes = new JsonValue.Array();
                nodes.Add(new JsonValue.String(pattern.NodeId));
                row.Add("node_ids", nodes);
                row.Add("role", new JsonValue.String("component_pattern"));
                row.Add("status", new JsonValue.String(pattern.Native ? "native" : "baked"));
                // The feature name is preferred when the pattern has one; otherwise the pattern's
                // own Name is stored.
                row.Add("name", new JsonValue.String(pattern.FeatureName ?? pattern.Name));
                bindings.Add(row);
            }
            foreach (var mate in CurrentMateRows)
            {
                var row = new JsonValue.Object();
                var nodes = new JsonValue.Array();
                nodes.Add(new JsonValue.String("mate:" + mate.Name));
                row.Add("node_ids", nodes);
                row.Add("role", new JsonValue.String("mate"));
                // Mate rows carry no "name" field. The grounded-placement readback skips every
                // non-component role, so this does not make the stamp unreadable.
                row.Add("status", new JsonValue.String(mate.Outcome));
                bindings.Add(row);
            }
            stamp.Add("bindings", bindings);
            // The empty configuration name addresses the document-level custom properties. The
            // replace option overwrites any stamp from an earlier write instead of failing on an
            // existing property.
            var status = doc.Extension.CustomPropertyManager[""].Add3(
                "elvevel_provenance",
                (int)SWConst.swCustomInfoType_e.swCustomInfoText,
                stamp.WriteCompact(),
                (int)SWConst.swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
            // a lost stamp would make later runs diff against nothing: hard failure.
            if (status != (int)SWConst.swCustomInfoAddResult_e.swCustomInfoAddResult_AddedOrChanged)
                throw new SwExportFailure("save_failed", "assembly provenance Add3 returned " + status);
        }

        /// <summary>Stamps a baked component document with a single component binding
        /// under its parent plan's identity.</summary>
        private void WriteAssemblyStampComponent(IModelDoc2 doc, string componentName, BuildPlan parent)
        {
            var stamp = new JsonValue.Object();
            stamp.Add("schema", new JsonValue.String("elvevel_stamp.v1"));
            stamp.Add("plan_id", new JsonValue.String(parent.PlanId));
            stamp.Add("build_id", new JsonValue.String(parent.Source.BuildId));
            stamp.Add("run_id", new JsonValue.String(parent.Source.RunId));
            stamp.Add("structure_digest", new JsonValue.String(parent.StructureDigest));
            stamp.Add("lowering_version", new JsonValue.Number(parent.LoweringVersion));
            if (parent.ParameterMode == "evaluated")
            {
                stamp.Add("parameter_mode", new JsonValue.String(parent.ParameterMode));
            }
            var bindings = new JsonValue.Array();
            var row = new JsonValue.Object();
            var nodes = new JsonValue.Array();
            // This binding uses a "component:" prefix and has no name field, unlike the "occ:"
            // rows of the assembly stamp. Status is always "baked".
            nodes.Add(new JsonValue.String("component:" + componentName));
            row.Add("node_ids", nodes);
            row.Add("role", new JsonValue.String("component"));
            row.Add("status", new JsonValue.String("baked"));
            bindings.Add(row);
            stamp.Add("bindings", bindings);
            // Stamps the baked component document with the same property name and replace option
            // as the assembly stamp.
            doc.Extension.CustomPropertyManager[""].Add3(
                "elvevel_provenance",
                (int)SWConst.swCustomInfoType_e.swCustomInfoText,
                stamp.WriteCompact(),
                (int)SWConst.swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
        }

        /// <summary>
        /// Verifies that the exported assembly opens and rebuilds from a copied folder, then sets
        /// _report.Reopened, _assembly.ReopenedClean and the reopen counts and note. Only the first
        /// failing check's text is kept in _report.ErrorDetail.
        /// </summary>
        private void ReopenRelocatedCopy(BuildPlan plan, string exportRoot)
        {
            Notify(ExportProgress.Of("verify", "relocated-copy reopen"));
            var relocated = Path.Combine(_options.RunDir, "relocated");
            // A copy left by an earlier run is deleted first, so stale files cannot satisfy the
            // containment or count checks.
            if (Directory.Exists(relocated)) Directory.Delete(relocated, true);
            CopyDirectory(exportRoot, relocated);
            // The session's current working directory points at the copy rather than the export
            // root while it is being opened.
            SwCom.Call(() => _session.Sw.SetCurrentWorkingDirectory(relocated),
                "SetCurrentWorkingDirectory(relocated)", _log);
            // The file name has to follow the same SafeName rule used when the assembly was
            // exported, or the open below fails.
            var asmPath = Path.Combine(relocated, SafeName(plan.Document.Name) + ".sldasm");
            // The placement checkpoint's occurrence count is the expected number of
            // top-level components.
            var checkpoint = plan.FinalPlacementCheckpoint;
            // Without a placement checkpoint the expected count is 0, so any reopened component
            // makes countOk false.
            var expected = checkpoint == null ? 0 : checkpoint.Occurrences.Length;
            int errors = 0, warnings = 0;
            var opened = SwCom.Call(() => _session.Sw.OpenDoc6(asmPath,
                (int)SWConst.swDocumentTypes_e.swDocASSEMBLY,
                (int)(SWConst.swOpenDocOptions_e.swOpenDocOptions_Silent |
                    SWConst.swOpenDocOptions_e.swOpenDocOptions_OverrideDefaultLoadLightweight),
                "", ref errors, ref warnings), "OpenDoc6(relocated)", _log);
            // An early return here leaves _report.Reopened and _assembly.ReopenedClean untouched
            // and skips the reopen note.
            if (opened == null)
            {
                _report.ErrorKind = "verify_failed";
                _report.ErrorDetail = "the relocated assembly copy did not open (errors " + errors + ")";
                return;
            }
            var doc = (IModelDoc2)opened;
            var asm = (IAssemblyDoc)doc;
            _report.Reopened = true;
            // Only top-level components are counted, matching the meaning of the checkpoint's
            // occurrence count.
            var count = asm.GetComponentCount(true);
            _assembly.ReopenedComponentCount = count;
            // Opening an external lightweight definition leaves its components as
            // "pseudo" occurrences; resolve them once before checking self-containment,
            // otherwise every reference below reads empty.
            if (asm.GetLightWeightComponentCount() > 0)
            {
                int resolveStatus = SwCom.Call(() => asm.ResolveAllLightWeightComponents(false),
                    "ResolveAllLightWeightComponents(relocated)", _log);
                // A reopen that cannot resolve the external definitions is not a
                // self-contained file.
                if (resolveStatus != (int)SWConst.swComponentResolveStatus_e.swResolveOk)
                {
                    _report.ErrorKind = "verify_failed";
                    _report.ErrorDetail = "the relocated copy could not resolve lightweight components (status " + resolveStatus + ")";
                    CloseQuietly(doc);
                    return;
                }
            }
            // Self-containment: every component file must sit inside the copied
            // assembly folder (no leftover source-tree path).
            var containedOut = "";
            // The containment result is not acted on here. It joins the verdict and error
            // precedence further down.
            var contained = ReferencesStayInside(asm, relocated, out containedOut);
            // ForceRebuild3(false) is not limited to the top level. Its boolean result and the
            // What's Wrong count are both reported.
            var rebuilt = doc.ForceRebuild3(false);
            var whatsWrong = doc.Extension.GetWhatsWrongCount();
            _report.RebuildClean = rebuilt;
            _report.WhatsWrongCount = whatsWrong;
            // A failed assembly feature is evidence the document reconstructed
            // incompletely; classify it as fatal before the receipt gate.
            var fatalFeatureErrors = CountFatalAssemblyFeatureErrors(doc, asm, out var featureErrorDetail);
            // Null means the feature tree could not be inspected, which is a different outcome
            // from zero fatal errors.
            if (fatalFeatureErrors == null)
            {
                _report.ErrorKind = "verify_failed";
                _report.ErrorDetail = "the relocated copy could not inspect feature errors for component " +
                    featureErrorDetail;
                CloseQuietly(doc);
                return;
            }
            _report.ReopenedFeatureErrorCount = fatalFeatureErrors.Value;
            var countOk = count == expected;
            // Native mates of the top-level document are checked first. Nested definitions are
            // checked only when these pass.
            bool matesOk = ReopenedNativeMatesPersisted(doc, plan, out var nativeMates, out var mateProblem);
            if (matesOk)
            {
                // Each nested definition is checked in the relocated copy, preferring a
                // document already loaded with a top-level occurrence.
                var topLevel = (asm.GetComponents(false) as object[] ?? new object[0])
                    .OfType<IComponent2>()
                    .ToArray();
                // Each nested path is rebuilt relative to the copy by stripping the export root
                // and its separator. For example, root "C:\out" and exported "C:\out\sub\A.sldasm"
                // give Substring(7) = "sub\A.sldasm" under the relocated folder.
                foreach (var pair in _definitionPlans)
                {
                    var exportedPath = _definitionFiles[pair.Key];
                    var relocatedPath = Path.Combine(
                        relocated,
                        exportedPath.Substring(exportRoot.Length + 1)
                    );
                    if (!ReopenedNestedMatesPersisted(
                            pair.Value,
                            pair.Key,
                            relocatedPath,
                            relocated,
                            topLevel,
                            out var nested,
                            out var nestedProblem
                        ))
                    {
                        // The first failing definition stops the loop, so nativeMates then holds
                        // only the counts gathered before it.
                        matesOk = false;
                        mateProblem = pair.Key + ": " + nestedProblem;
                        break;
                    }
                    nativeMates += nested;
                }
            }
            _assembly.ReopenedNativeMateFeatureCount = nativeMates;
            // The rebuild result and fatal feature errors decide the gate. whatsWrong is reported
            // but is not passed in here.
            var failClosed = ReopenGatePolicy.MustFail(
                rebuilt,
                fatalFeatureErrors.Value,
                0
            );
            // The grounded-placement readback runs only when every earlier check passed, so its
            // problem text never hides an earlier failure.
            var groundedProblem = !failClosed && countOk && contained && matesOk
                ? ReopenedGroundedPlacementProblem(plan, doc, asm)
                : null;
            _assembly.ReopenedClean = !failClosed && countOk && contained && matesOk && groundedProblem == null;
            // Precedence for the error text is containment, then count, then rebuild gate, then
            // mates, then grounded placement. Only the first failing check is described.
            if (!contained)
            {
                _report.ErrorKind = "verify_failed";
                _report.ErrorDetail = "the relocated copy resolved a component outside its folder: " + containedOut;
            }
            else if (!countOk)
            {
                _report.ErrorKind = "verify_failed";
                _report.ErrorDetail = "the relocated copy has " + count + " top-level components; expected " + expected;
            }
            else if (failClosed)
            {
                _report.ErrorKind = "verify_failed";
                _report.ErrorDetail = "the relocated copy rebuilt with whatsWrong " + whatsWrong +
                    ", feature errors " + fatalFeatureErrors + " (rebuilt " + rebuilt + ")";
            }
            else if (!matesOk)
            {
                _report.ErrorKind = "verify_failed";
                _report.ErrorDetail = "the relocated copy lost a native mate: " + mateProblem;
            }
            else if (groundedProblem != null)
            {
                _report.ErrorKind = "verify_failed";
                _report.ErrorDetail = "the relocated copy could not verify a grounded placement: " + groundedProblem;
            }
            // The copy is closed on every path that reaches here. The note is then built and
            // logged whether or not verification passed.
            CloseQuietly(doc);
            _assembly.ReopenNote = "relocated copy reopened with " + count + " top-level components (expected " +
                expected + ") and " + nativeMates + " native mate features";
            _log(_assembly.ReopenNote);
        }

        /// <summary>Grounded occurrences are matched to reopened components through the
        /// assembly stamp's bindings, not by name; each must still be unsuppressed, fixed
        /// and within tolerance of its planned transform.</summary>
        private string ReopenedGroundedPlacementProblem(
            BuildPlan plan,
            IModelDoc2 doc,
            IAssemblyDoc asm)
        {
            // Only grounded, unsuppressed insert steps take part. With none, the method returns
            // null without reading the stamp or components.
            var expected = plan.Steps
                .Where(step => step.Definition is InsertComponentDefinition insert &&
                    insert.Grounded && !insert.Suppressed)
                .ToArray();
            if (expected.Length == 0) return null;
            try
            {
                var stampText = SwCom.Call(() => SwExporter.ReadStampOf(doc),
                    "read reopened assembly stamp", _log);
                if (string.IsNullOrEmpty(stampText))
                    return "the assembly provenance stamp is missing";
                var rawStamp = Json.Parse(stampText) as JsonValue.Object;
                var stamp = ProvenanceStamp.Parse(rawStamp);
                // The stamp must carry this plan's identity fields; parameter_mode is not
                // compared. A mismatch means the bindings may belong to a different plan.
                if (stamp.PlanId != plan.PlanId || stamp.BuildId != plan.Source.BuildId ||
                    stamp.RunId != plan.Source.RunId ||
                    stamp.StructureDigest != plan.StructureDigest ||
                    stamp.LoweringVersion != plan.LoweringVersion)
                {
                    return "the assembly provenance stamp does not identify the signed plan";
                }

                JsonValue bindingsValue;
                if (!rawStamp.TryGet("bindings", out bindingsValue) ||
                    !(bindingsValue is JsonValue.Array bindings))
                {
                    return "the assembly provenance stamp has no occurrence bindings";
                }
                var nodeByComponent = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var componentNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in bindings.Items)
                {
                    if (!(item is JsonValue.Object row) || !row.TryGet("role", out var roleValue) ||
                        !(roleValue is JsonValue.String role))
                    {
                        return "the assembly provenance stamp has an unreadable binding";
                    }
                    // Pattern and mate rows are skipped, so only component rows feed the
                    // node-to-name map.
                    if (role.Value != "component") continue;
                    // Each component row needs exactly one string node id and a non-empty name
                    // string. Anything else is treated as unreadable rather than skipped.
                    if (!row.TryGet("node_ids", out var nodesValue) ||
                        !(nodesValue is JsonValue.Array nodes) || nodes.Items.Count != 1 ||
                        !(nodes.Items[0] is JsonValue.String node) ||
                        !row.TryGet("name", out var nameValue) ||
                        !(nameValue is JsonValue.String name) ||
                        string.IsNullOrEmpty(name.Value) || string.IsNullOrEmpty(node.Value))
                    {
                        return "the assembly provenance stamp has an unreadable occurrence binding";
                    }
                    // Both directions must be unique, which makes the map one-to-one. A repeated
                    // node id or a repeated component name, ignoring case, rejects the whole
                    // stamp.
                    if (nodeByComponent.ContainsKey(node.Value) || !componentNames.Add(name.Value))
                    {
                        return "the assembly provenance stamp has ambiguous occurrence bindings";
                    }
                    nodeByComponent.Add(node.Value, name.Value);
                }

                // Top-level components are requested here, and they are keyed by Name2 below.
                var topLevel = SwCom.Call(() => (object)asm.GetComponents(true),
                    "read reopened top-level components", _log) as object[];
                if (topLevel == null) return "the reopened component list is unavailable";
                var byName = new Dictionary<string, IComponent2>(StringComparer.OrdinalIgnoreCase);
                foreach (var raw in topLevel)
                {
                    if (!(raw is IComponent2 component))
                        return "a reopened component is unreadable";
                    var name = SwCom.Call(() => component.Name2,
                        "read reopened component identity", _log);
                    // Duplicate reopened names would make the stamp lookup pick an arbitrary
                    // component, so they fail instead.
                    if (string.IsNullOrEmpty(name) || byName.ContainsKey(name))
                        return "a reopened component identity is missing or ambiguous";
                    byName.Add(name, component);
                }

                foreach (var step in expected)
                {
                    var definition = (InsertComponentDefinition)step.Definition;
                    // The "occ:" prefix matches the one WriteAssemblyStamp puts on component keys.
                    // Either a missing binding or a missing reopened component fails the step.
                    if (!nodeByComponent.TryGetValue("occ:" + step.Name, out var componentName) ||
                        !byName.TryGetValue(componentName, out var component))
                    {
                        return step.Name + " has no matching reopened component";
                    }
                    var suppressed = SwCom.Call(() => component.GetSuppression(),
                        "read reopened suppression (" + step.Name + ")", _log);
                    // A component passes only when it is not fully suppressed and IsFixed reports
                    // it as fixed.
                    if (suppressed == (int)SWConst.swComponentSuppressionState_e.swComponentSuppressed ||
                        !IsFixed(component))
                    {
                        return step.Name + " is suppressed or no longer fixed";
                    }
                    // The interop transform array is converted to the planned layout, or null when
                    // it is not a finite, unscaled, right-handed rigid transform.
                    var actual = CanonicalRigidPlacement(SwCom.Call(
                        () => ((IMathTransform)component.Transform2)?.ArrayData as double[],
                        "read reopened transform (" + step.Name + ")", _log));
                    if (actual == null)
                        return step.Name + " has no readable rigid transform";
                    var expectedTransform = definition.Transform;
                    // In the row-major layout the translation sits at indices 3, 7 and 11 of both
                    // arrays.
                    var linear = Distance(
                        new[] { actual[3], actual[7], actual[11] },
                        new[] { expectedTransform[3], expectedTransform[7], expectedTransform[11] });
                    var angular = RotationErrorDeg(actual, expectedTransform);
                    // The plan tolerances are floored at 0.01 mm and 0.05 deg. For example, a plan
                    // linear tolerance of 0 still allows 0.01 mm of drift.
                    if (linear > Math.Max(plan.Tolerances.LinearAbsoluteMm, 0.01) ||
                        angular > Math.Max(plan.Tolerances.AngularAbsoluteDeg, 0.05))
                    {
                        return step.Name + " drifted by " + linear.ToString("0.######") +
                            " mm and " + angular.ToString("0.######") + " deg";
                    }
                }
                return null;
            }
            catch (Exception error) when (error is COMException ||
                error is InvalidComObjectException ||
                error is InvalidCastException || error is JsonError ||
                error is ProvenanceStamp.StampError)
            {
                // When the watchdog killed the session, its failure is rethrown instead of being
                // turned into a placement problem string.
                var failure = SwWatchdog.FailureAfterKill(error);
                if (failure != null) throw failure;
                return "reopened placement readback failed (" + error.Message + ")";
            }
        }

        /// <summary>Interop affine matrices keep the translation separated from the
        /// normalized linear part.  Convert that representation to the row-major
        /// document transform expected by planned InsertComponentDefinition rows
        /// before rotation and distance comparisons.</summary>
        private static double[] CanonicalRigidPlacement(double[] sw)
        {
            // At least 13 finite entries are required, and entry 12 (the scale) must be 1 within
            // 1e-9; otherwise the placement is unreadable.
            if (sw == null || sw.Length < 13 || sw.Take(13).Any(v => double.IsNaN(v) || double.IsInfinity(v)) ||
                Math.Abs(sw[12] - 1.0) > 1e-9)
            {
                return null;
            }
            var x = new[] { sw[0], sw[1], sw[2] };
            var y = new[] { sw[3], sw[4], sw[5] };
            var z = new[] { sw[6], sw[7], sw[8] };
            // The three rotation rows must be unit length and mutually orthogonal within MmToM.
            // The triple product must not be negative, so mirrored frames are rejected.
            if (Math.Abs(Dot(x, x) - 1.0) > MmToM || Math.Abs(Dot(y, y) - 1.0) > MmToM ||
                Math.Abs(Dot(z, z) - 1.0) > MmToM || Math.Abs(Dot(x, y)) > MmToM ||
                Math.Abs(Dot(x, z)) > MmToM || Math.Abs(Dot(y, z)) > MmToM ||
                Dot(Cross(x, y), z) < 0)
            {
                return null;
            }
            // The conversion result is rejected if any entry came out infinite.
            var transform = SwTransform.FromSwTransformArray(sw);
            return transform.Any(v => double.IsInfinity(v)) ? null : transform;
        }

        /// <summary>
        /// Checks one nested definition in the copy and returns whether its native mates persisted.
        /// count receives the mate count and failure describes the first problem found.
        /// </summary>
        private bool ReopenedNestedMatesPersisted(
            BuildPlan plan,
            string definition,
            string path,
            string relocated,
            IComponent2[] components,
            out int count,
            out string failure
        )
        {
            // Both outputs are set up front, so every early return reports a count of 0.
            count = 0;
            failure = null;
            // Prefer evidence already loaded with the relocated top-level occurrence.
            // An occurrence whose GetModelDoc2 is NULL (lightweight pseudo occurrences
            // and lazily-loaded subassemblies) falls through to an explicit open.
            var doc = ReopenGatePolicy.LoadedDocument(
                components,
                path,
                component => component.GetPathName(),
                component => component.GetSuppression() == (int)SWConst
                    .swComponentSuppressionState_e
                    .swComponentSuppressed,
                component => component.GetModelDoc2() as IModelDoc2
            );
            // explicitlyOpened records ownership. Only a document this method opened is closed in
            // the finally block; a document borrowed from a loaded occurrence stays open.
            var explicitlyOpened = doc == null;
            if (doc == null)
            {
                int errors = 0;
                int warnings = 0;
                // Silent-open contract: the nested file is opened invisibly, and
                // visibility is restored after the read, alive or not.
                SwCom.Call(() => _session.Sw.DocumentVisible(false,
                    (int)SWConst.swDocumentTypes_e.swDocASSEMBLY),
                    "DocumentVisible(false nested reopen)", _log);
                try
                {
                    // The nested file is opened read-only, silently, and with the lightweight
                    // default overridden.
                    doc = SwCom.Call(() => _session.Sw.OpenDoc6(path,
                        (int)SWConst.swDocumentTypes_e.swDocASSEMBLY,
                        (int)(SWConst.swOpenDocOptions_e.swOpenDocOptions_Silent |
                            SWConst.swOpenDocOptions_e.swOpenDocOptions_ReadOnly |
                            SWConst.swOpenDocOptions_e.swOpenDocOptions_OverrideDefaultLoadLightweight),
                        "", ref errors, ref warnings),
                        "OpenDoc6(relocated nested " + definition + ")", _log);
                }
                finally
                {
                    SwCom.Call(() => _session.Sw.DocumentVisible(true,
                        (int)SWConst.swDocumentTypes_e.swDocASSEMBLY),
                        "DocumentVisible(true nested reopen)", _log);
                }
                if (doc == null)
                {
                    failure = "the relocated nested file did not open (errors " + errors + ")";
                    return false;
                }
                _log("relocated nested definition " + definition + " opened explicitly (no loaded occurrence)");
            }
            try
            {
                // A document borrowed from a loaded occurrence skips these checks and goes
                // straight to the mate check.
                if (explicitlyOpened)
                {
                    // Self-containment and rebuild evidence are assembly-document
                    // facts; a resolved part document proves neither.
                    var nested = doc as IAssemblyDoc;
                    if (nested == null)
                    {
                        failure = "the relocated nested file is not an assembly";
                        return false;
                    }
                    // The resolve call is made only when lightweight components exist, and any
                    // status other than swResolveOk fails the definition.
                    if (nested.GetLightWeightComponentCount() > 0 &&
                        nested.ResolveAllLightWeightComponents(false) !=
                            (int)SWConst.swComponentResolveStatus_e.swResolveOk)
                    {
                        failure = "the relocated nested file could not resolve lightweight components";
                        return false;
                    }
                    var rebuilt = doc.ForceRebuild3(false);
                    var fatal = CountFatalAssemblyFeatureErrors(doc, nested, out var evidenceFailure);
                    if (fatal == null)
                    {
                        failure = "the relocated nested feature tree is unavailable: " +
                            evidenceFailure;
                        return false;
                    }
                    // The same gate as the top-level reopen is applied, with the same third
                    // argument 0.
                    if (ReopenGatePolicy.MustFail(rebuilt, fatal.Value, 0))
                    {
                        failure = "the relocated nested file did not rebuild cleanly " +
                            "(fatal feature errors " + fatal + ")";
                        return false;
                    }
                    var containedOut = "";
                    if (!ReferencesStayInside(nested, relocated, out containedOut))
                    {
                        failure = "the relocated nested file has an external or missing reference: " +
                            containedOut;
                        return false;
                    }
                }
                // The mate check supplies count and failure for both the borrowed and the
                // explicitly opened case.
                return ReopenedDocumentNativeMatesPersisted(doc, plan, definition, out count, out failure);
            }
            finally
            {
                // An explicitly opened document is closed even when a check above returns false.
                if (explicitlyOpened) CloseQuietly(doc);
            }
        }
    }
}
