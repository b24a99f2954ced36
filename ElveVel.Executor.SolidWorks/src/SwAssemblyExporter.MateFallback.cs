/*
 * Builds a saved assembly document from a build plan and, when a mate is refused, decides how to
 * hold the affected mate group without it. BuildAssemblyDocument follows a fixed sequence: adopt a
 * file title, preload the definitions, insert and place every component, then suppress. After that
 * it settles placements, processes patterns, adds mates unless placement is fixed-only, stamps,
 * verifies, and saves. HoldWithoutMate asks MateFallbackPolicy for a decision. It then restores
 * drifted placements, pins occurrences by deleting released standing mates and fixing them, or
 * escalates the whole group through EscalateGroup. The fallback methods share _mateFeatures,
 * _groupMates and CurrentMateRows. Drift is always measured against the planned transforms, with
 * the plan's tolerances raised to fixed floors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    /// <summary>
    /// Assembly lane: inserts one component per occurrence at its planned world transform, rebuilds the
    /// ordered mates, and saves the SLDASM.
    /// </summary>
    public sealed partial class SwAssemblyExporter
    {
        /// <summary>
        /// Returns the document object after CloseQuietly has already run on it. A failure at
        /// creation, insertion, suppression or the final save throws SwExportFailure with a
        /// category string.
        /// </summary>
        private IModelDoc2 BuildAssemblyDocument(
            BuildPlan plan, string savePath, string runDir, bool fixedPlacementOnly,
            string definitionName = null)
        {
            // These per-run fields are reset at entry so state from an earlier assembly build does
            // not leak into this one.
            _activeDefinition = definitionName;
            _activePlan = plan;
            _nestedMateComponents.Clear();
            IModelDoc2 doc = NewAssemblyDocument();
            int errs = 0, warns = 0;
            object exp = null, adv = null;
            // The first save happens before any insert so the new document has a file title. That
            // title is needed later by ActivateDoc3 and AddMates. If this save fails, the build
            // stops with document_create.
            if (!SwCom.Call(() => (bool)doc.Extension.SaveAs3(
                savePath, (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                (int)swSaveAsOptions_e.swSaveAsOptions_Silent, exp, adv, ref errs, ref warns),
                "SaveAs3(adopt asm title)", _log))
            {
                throw new SwExportFailure("document_create",
                    "could not adopt the assembly title (SaveAs3 errors " + errs + ")");
            }
            string title = doc.GetTitle();
            IAssemblyDoc asm = (IAssemblyDoc)doc;
            var transforms = new Dictionary<string, double[]>();
            // Components are keyed case-insensitively by step name, while the transforms
            // dictionary uses the default case-sensitive comparer.
            var components = new Dictionary<string, IComponent2>(StringComparer.OrdinalIgnoreCase);
            _patternInstanceOccurrences.Clear();
            Notify(ExportProgress.Of("component",
                "inserting components"));
            // Pre-load every referenced definition BEFORE the first insert, then re-activate the
            // assembly document so each insert has it as the active document.
            foreach (PlanStep step in plan.Steps)
            {
                if (step.Op != "insert_component") continue;
                var ic = (InsertComponentDefinition)step.Definition;
                string defFilePre;
                // Definitions with no exported file are skipped here; the insert loop below turns
                // the same case into a precondition failure.
                if (_definitionFiles.TryGetValue(ic.Definition, out defFilePre))
                {
                    PreloadDocument(defFilePre, IsAssemblyFile(defFilePre) ? 2 : 1);
                }
            }
            {
                int actErr2 = 0;
                // The result and error code are not checked, so inserts go ahead even if
                // activation did not succeed.
                SwCom.Call(() => (object)_session.Sw.ActivateDoc3(title, false,
                        (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref actErr2),
                    "ActivateDoc3(before inserts)", _log);
            }
            // Only the first inserted component is checked for arriving already fixed. If the plan
            // does not want it fixed, it is unfixed before placement.
            bool firstInserted = false;
            foreach (PlanStep step in plan.Steps)
            {
                if (step.Op != "insert_component") continue;
                var ic = (InsertComponentDefinition)step.Definition;
                string file;
                if (!_definitionFiles.TryGetValue(ic.Definition, out file))
                {
                    throw new SwExportFailure("precondition",
                        "component " + ic.Definition + " was not exported before insertion");
                }
                IComponent2 comp = SwCom.Call(
                    () => asm.AddComponent5(file, (int)swAddComponentConfigOptions_e.swAddComponentConfigOptions_CurrentSelectedConfig,
                        "", false, "", 0, 0, 0),
                    "AddComponent5(" + ic.Definition + ")", _log);
                if (comp == null)
                {
                    throw new SwExportFailure("step_failed",
                        "AddComponent5 returned null for " + ic.Definition);
                }
                // With fixedPlacementOnly every component is fixed, whatever its Grounded flag
                // says.
                bool isFixed = ic.Grounded || fixedPlacementOnly;
                if (!firstInserted)
                {
                    firstInserted = true;
                    if (IsFixed(comp) && !isFixed) FixUnfix(asm, comp, false, step.Name);
                }
                IMathTransform math = ToMathTransform(ic.Transform);
                // The transform is applied before fixing. A component that gets fixed is then
                // pinned at its planned pose rather than where AddComponent5 put it.
                SwCom.Call(() => { comp.Transform2 = (MathTransform)math; }, "Transform2(" + step.Name + ")", _log);
                if (isFixed && !IsFixed(comp)) FixUnfix(asm, comp, true, step.Name);
                // A later step with the same name, compared case-insensitively, replaces the
                // earlier entry.
                components[step.Name] = comp;
                transforms[step.Name] = ic.Transform;
                _log.Invoke("inserted " + step.Name + " as " + comp.Name2 + " (fixed=" + IsFixed(comp) + ")");
            }
            // Suppression is a later assembly step, after every component is inserted and placed.
            foreach (PlanStep step in plan.Steps.Where(s => s.Op == "insert_component"))
            {
                var ic = (InsertComponentDefinition)step.Definition;
                if (!ic.Suppressed) continue;
                // Every insert step was stored in components by the previous loop, so this lookup
                // finds the placed component.
                IComponent2 comp = components[step.Name];
                int sup = SwCom.Call(
                    () => comp.SetSuppression2((int)swComponentSuppressionState_e.swComponentSuppressed),
                    "SetSuppression2(" + step.Name + ")", _log);
                // Any result other than swSuppressionChangeOk aborts the whole build.
                if (sup != (int)swSuppressionError_e.swSuppressionChangeOk)
                {
                    throw new SwExportFailure("step_failed", "suppression of " + step.Name + " failed (" + sup + ")");
                }
            }
            // Settle placements before the first mate.
            RebuildMates(doc);
            ProcessComponentPatterns(plan, doc, asm, components, transforms);
            if (definitionName != null)
            {
                // The occurrence-to-component-name map is recorded only when a named definition is
                // being built, replacing any earlier map for that name.
                _definitionOccurrenceNames[definitionName] = components.ToDictionary(
                    pair => pair.Key, pair => pair.Value.Name2,
                    StringComparer.OrdinalIgnoreCase);
            }
            // Preloaded definition documents are closed before mates are added.
            ClosePreloadedDocuments();

            // Placement-checkpoint inputs: suppressed occurrences are left out.
            var checkComponents = new Dictionary<string, IComponent2>(StringComparer.OrdinalIgnoreCase);
            // For example, occurrences A, B and C with B marked suppressed in the final checkpoint
            // give a check set of A and C only. The full components map is still used for mates
            // and the stamp.
            foreach (var kv in components)
                if (!SuppressedOccurrence(plan, kv.Key)) checkComponents[kv.Key] = kv.Value;
            // Mates are skipped entirely when placement is fixed-only, since every component was
            // fixed at insertion.
            if (!fixedPlacementOnly)
            {
                Notify(ExportProgress.Of("mate", "adding mates"));
                try
                {
                    AddMates(plan, doc, asm, title, components, transforms);
                }
                finally { DeleteProbeStudy(); }
            }
            // Identity stamped AFTER mates: every later property write dirties the file.
            WriteAssemblyStamp(plan, doc, components);
            VerifyPlacements(plan, doc, checkComponents, transforms, asm);
            RebuildMates(doc);
            doc.ClearSelection2(true);
            SwExporter.FitSavedView(doc, _log);
            // The counters are reset so the log line and the exception describe only this final
            // save.
            errs = 0; warns = 0;
            bool ok = SwCom.Call(() => (bool)doc.Extension.SaveAs3(
                savePath, (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                (int)swSaveAsOptions_e.swSaveAsOptions_Silent, exp, adv, ref errs, ref warns),
                "SaveAs3(assembly)", _log);
            _log.Invoke("assembly SaveAs3 -> ok=" + ok + " errs=" + errs + " warns=" + warns);
            if (!ok)
            {
                throw new SwExportFailure("save_failed",
                    "assembly SaveAs3 failed (errors " + errs + ", warnings " + warns + ")");
            }
            CloseQuietly(doc);
            return doc;
        }
        /// <summary>
        /// This is a linear scan with a case-sensitive name comparison, and the first match wins. A
        /// missing checkpoint or an unlisted occurrence counts as not suppressed.
        /// </summary>
        private static bool SuppressedOccurrence(BuildPlan plan, string occurrence)
        {
            var checkpoint = plan.FinalPlacementCheckpoint;
            if (checkpoint == null) return false;
            foreach (OccurrencePlacement occurrencePlacement in checkpoint.Occurrences)
            {
                if (occurrencePlacement.Name == occurrence) return occurrencePlacement.Suppressed;
            }
            return false;
        }
        private void Notify(ExportProgress progress)
        {
            // Progress is optional; without a callback nothing is computed.
            if (_options.Progress == null) return;
            // Definition exports run first and are announced with a smaller total; once the components
            // are known, the assembly phase owns the progress totals.
            if (_components.Count > 0)
            {
                // With 3 components and 3 exported definition files, the total is 4. Completed is
                // 3 during other phases and 4 once the phase is done, the extra document being the
                // assembly itself.
                progress.TotalDocuments = _components.Count + 1;
                progress.CompletedDocuments = _definitionFiles.Count + (progress.Phase == "done" ? 1 : 0);
            }
            _options.Progress(progress);
        }
        /// <summary>
        /// Builds one state per mate group: its constraint system, its mate definitions, and the
        /// native mates still pending.
        /// </summary>
        private Dictionary<int, MateGroupState> MateGroupStates(
            BuildPlan plan, Dictionary<string, IComponent2> components,
            Dictionary<string, double[]> transforms)
        {
            // The fixed set is a snapshot taken once and shared by every group state built in this
            // call.
            List<string> fixedOccurrences = components.Where(kv => IsFixed(kv.Value)).Select(kv => kv.Key).ToList();
            var states = new Dictionary<int, MateGroupState>();
            // Mate steps are grouped by their MateDefinition.Group, and each group gets its own
            // state keyed by that number.
            foreach (var group in plan.Steps.Where(step => step.Op == "mate")
                .GroupBy(step => ((MateDefinition)step.Definition).Group))
            {
                List<PlanStep> steps = group.ToList();
                // Planned frames are resolved through PlannedMateFrame with false as its flag,
                // together with the planned transforms and pattern instance occurrences.
                var built = MateConstraintSystem.Build(plan, steps, transforms, _patternInstanceOccurrences,
                    entity => PlannedMateFrame(plan, entity, false));
                // An unavailable constraint system is only logged; the group still gets a state.
                if (!built.Available)
                {
                    _log.Invoke("mate group " + group.Key + ": per-mate fallback unavailable (" + built.Unavailable + ")");
                }
                MateGroupState state = new MateGroupState(group.Key, built, fixedOccurrences);
                foreach (PlanStep step in steps)
                {
                    var def = (MateDefinition)step.Definition;
                    state.Definitions[step.Name] = def;
                    // Only native mates are queued as pending; every mate, native or not, is
                    // recorded in Definitions.
                    if (def.Native) state.Pending.Add(step.Name);
                }
                states[group.Key] = state;
            }
            return states;
        }
        /// <summary>
        /// Sets the row's reason first, then chooses among restoring, pinning and whole-group
        /// escalation. Each path ends with row.Outcome set, either here or through EscalateGroup.
        /// </summary>
        private void HoldWithoutMate(BuildPlan plan, IModelDoc2 doc, IAssemblyDoc asm, MateGroupState state,
            PlanStep step, AssemblyMateReport row, string reason, Dictionary<string, IComponent2> components,
            Dictionary<string, double[]> transforms)
        {
            var def = (MateDefinition)step.Definition;
            row.Reason = reason;
            MateFallbackDecision decision = MateFallbackPolicy.Decide(state, step.Name);
            _log.Invoke("mate " + step.Name + " fallback: " + decision.Kind + " (" + decision.Detail + ")");
            // A drifting refusal moves carried pose through the refusal rebuild itself; the policy
            // then pins on the restored pose or issues the whole-group structural fallback.
            if (decision.Kind == MateFallbackKind.DegenerateGroupPin || decision.Kind == MateFallbackKind.StandingPin)
            {
                // A successful restore ends the fallback with no mate deleted. The outcome is
                // redundant for a degenerate group pin and fixed_placement for a standing pin.
                string restoreError = RestoreGroupPlacements(plan, doc, asm, state.Group, components, transforms);
                if (restoreError == null)
                {
                    row.Outcome = decision.Kind == MateFallbackKind.DegenerateGroupPin
                        ? "redundant" : "fixed_placement";
                    return;
                }
                // When restore fails, the policy is asked again with the occurrences still
                // drifted. Only a structural answer escalates here; any other decision continues
                // to the pin path below.
                decision = MateFallbackPolicy.Pin(state, step.Name,
                    DriftedOccurrences(plan, state.Group, components, transforms));
                _log.Invoke("mate " + step.Name + " fallback: " + decision.Kind + " (" + decision.Detail + ") after " + restoreError);
                if (decision.Kind == MateFallbackKind.StructuralFallback)
                {
                    EscalateGroup(plan, doc, asm, state, row, reason, components, transforms,
                        def.Native, restoreError + "; " + decision.Detail);
                    return;
                }
            }
            if (decision.Kind == MateFallbackKind.StructuralFallback)
            {
                EscalateGroup(plan, doc, asm, state, row, reason, components, transforms, def.Native, decision.Detail);
                return;
            }
            // StandingPin over healthy kept mates: delete only the released occurrences' standing mates,
            // restore + fix, rebuild, and verify. RestoreAndFix runs after the delete.
            string badFix = decision.Fix.FirstOrDefault(name => !components.ContainsKey(name) || !transforms.ContainsKey(name));
            if (badFix != null)
            {
                EscalateGroup(plan, doc, asm, state, row, reason, components, transforms, def.Native,
                    "occurrence " + badFix + " has no inserted component to fix");
                return;
            }
            foreach (string released in decision.ReleaseStanding)
            {
                List<IFeature> features;
                // Released mates with no recorded features are skipped. Deleted features are also
                // removed from the group's mate list so later whole-group handling does not touch
                // them again.
                if (!_mateFeatures.TryGetValue(released, out features)) continue;
                foreach (IFeature feature in features)
                {
                    DeleteFeature(doc, feature);
                    List<IFeature> groupFeatures;
                    if (_groupMates.TryGetValue(state.Group, out groupFeatures))
                    {
                        groupFeatures.Remove(feature);
                    }
                }
                _mateFeatures.Remove(released);
            }
            // The rebuild after the deletes comes before RestoreAndFix, so occurrences are fixed
            // against a model without the released mates.
            RebuildMates(doc);
            foreach (string occurrence in decision.Fix) RestoreAndFix(doc, asm, occurrence, components, transforms);
            RebuildMates(doc);
            // Any drift left after the pins sends the group to escalation.
            string restoreProblem = RestoreGroupPlacements(plan, doc, asm, state.Group, components, transforms);
            if (restoreProblem != null)
            {
                // The decision is applied and rows relabelled before escalating, so the state and
                // report reflect the release even on the failure path.
                MateFallbackPolicy.Apply(state, decision);
                RelabelReleased(decision);
                EscalateGroup(plan, doc, asm, state, row, reason, components, transforms, def.Native, restoreProblem);
                return;
            }
            MateFallbackPolicy.Apply(state, decision);
            RelabelReleased(decision);
            RebuildMates(doc);
            // Verification follows a fresh rebuild, and its first problem escalates the group.
            string verifyProblem = VerifyGroupAfterFallback(plan, state, components, transforms);
            if (verifyProblem != null)
            {
                EscalateGroup(plan, doc, asm, state, row, reason, components, transforms, def.Native, verifyProblem);
                return;
            }
            row.Outcome = "fixed_placement";
        }
        /// <summary>
        /// A standing pin held over an unsolved kept mate: mark that mate's report row fixed_placement
        /// so the processing record shows the mate is NOT represented graphically.
        /// </summary>
        private void RelabelReleased(MateFallbackDecision decision)
        {
            // Rows are matched case-insensitively and the first match is taken. Released names
            // without a report row are skipped.
            foreach (string releasedName in decision.ReleaseStanding)
            {
                AssemblyMateReport heldRow = CurrentMateRows.FirstOrDefault(report =>
                    string.Equals(report.Name, releasedName, StringComparison.OrdinalIgnoreCase));
                if (heldRow != null)
                {
                    heldRow.Outcome = "fixed_placement";
                    heldRow.Reason = HeldByFixedPlacement;
                }
            }
        }
        /// <summary>
        /// Whole-group structural fallback: demote every mate and fix every occurrence in the group.
        /// </summary>
        private void EscalateGroup(BuildPlan plan, IModelDoc2 doc, IAssemblyDoc asm, MateGroupState state,
            AssemblyMateReport row, string reason, Dictionary<string, IComponent2> components,
            Dictionary<string, double[]> transforms, bool native, string detail)
        {
            _log.Invoke("mate group " + state.Group + " falls back whole: " + detail);
            // The native flag chooses the reason passed to DemoteAndFixGroup:
            // constraint_group_fallback for native mates, constraint_group_contains_baked_mate
            // otherwise.
            DemoteAndFixGroup(doc, asm, plan, state.Group, components, transforms, _groupMates,
                native ? "constraint_group_fallback" : "constraint_group_contains_baked_mate");
            // Standing mates lose their feature records once demoted, so VerifyGroupAfterFallback
            // and later deletes find nothing for them.
            foreach (string standing in state.Standing)
            {
                _mateFeatures.Remove(standing);
            }
            state.Demoted = true;
            row.Outcome = DemotedGroupOutcome(plan, state.Group, components);
            row.Reason = reason;
        }
        /// <summary>
        /// Restores drifted occurrences to their solved poses, rebuilds, and reports whether the drift
        /// is gone. Returns null when the group is back on its pose, otherwise why it could not be.
        /// </summary>
        private string RestoreGroupPlacements(BuildPlan plan, IModelDoc2 doc, IAssemblyDoc asm, int group,
            Dictionary<string, IComponent2> components, Dictionary<string, double[]> transforms)
        {
            List<string> drifted = DriftedOccurrences(plan, group, components, transforms);
            // With nothing drifted the method returns at once without a rebuild.
            if (drifted.Count == 0) return null;
            foreach (string occurrence in drifted)
            {
                IComponent2 component;
                double[] planned;
                // Occurrences lacking a component or planned transform are skipped, but they can
                // still show up in the recheck below.
                if (!components.TryGetValue(occurrence, out component) || !transforms.TryGetValue(occurrence, out planned)) continue;
                _log.Invoke("restoring " + occurrence + " to its solved pose after a refused mate");
                // Fixed components go through RestoreAndFix; free ones just get the planned
                // transform applied directly.
                if (IsFixed(component)) RestoreAndFix(doc, asm, occurrence, components, transforms);
                else
                {
                    IMathTransform math = ToMathTransform(planned);
                    SwCom.Call(() => { component.Transform2 = (MathTransform)math; },
                        "Transform2(restore " + occurrence + ")", _log);
                }
            }
            RebuildMates(doc);
            // Drift is measured again after the rebuild, since mates may pull restored occurrences
            // back off their pose.
            List<string> stillDrifted = DriftedOccurrences(plan, group, components, transforms);
            return stillDrifted.Count == 0
                ? null
                : "placements drifted: " + DriftList(stillDrifted, components, transforms);
        }
        private string DriftList(List<string> drifted, Dictionary<string, IComponent2> components,
            Dictionary<string, double[]> transforms)
        {
            // With six drifted names, the text lists the first four with their drift and ends with
            // " and 2 more".
            return string.Join(", ", drifted.Take(4).Select(name => name + " " + DriftText(name, components, transforms)).ToArray())
                + (drifted.Count > 4 ? " and " + (drifted.Count - 4) + " more" : "");
        }
        // The group's occurrences whose pose drifted from the planned one: instances follow their
        // seed, and each seed is checked once.
        private List<string> DriftedOccurrences(BuildPlan plan, int group,
            Dictionary<string, IComponent2> components, Dictionary<string, double[]> transforms)
        {
            // The floors keep tiny plan tolerances from flagging solver noise. A plan value of
            // 0.001 mm becomes 0.01 mm, and 0.01 degrees becomes 0.05 degrees.
            double linearTolerance = Math.Max(plan.Tolerances.LinearAbsoluteMm, 0.01);
            double angularTolerance = Math.Max(plan.Tolerances.AngularAbsoluteDeg, 0.05);
            List<string> drifted = new List<string>();
            var seedsChecked = new List<string>();
            foreach (string occurrence in OccurrencesOfGroup(plan, group, components))
            {
                // Pattern instances map to their seed. A seed that is null, not inserted, or
                // itself a pattern instance is dropped, and duplicates are removed
                // case-insensitively.
                string seed = IsPatternInstance(occurrence)
                    ? MateFrames.PatternSeedOf(plan, occurrence) : occurrence;
                if (seed == null || !components.ContainsKey(seed) || IsPatternInstance(seed)) continue;
                if (seedsChecked.Contains(seed, StringComparer.OrdinalIgnoreCase)) continue;
                seedsChecked.Add(seed);
            }
            foreach (string seed in seedsChecked)
            {
                double[] planned;
                if (!transforms.TryGetValue(seed, out planned)) continue;
                double[] actual = ComponentTransform16(components[seed]);
                // A component whose transform cannot be read counts as drifted.
                if (actual == null) { drifted.Add(seed); continue; }
                // Elements 3, 7 and 11 of the 16-value arrays are compared as the position. The
                // pose drifts if that distance or the rotation error exceeds its tolerance.
                if (Distance(new[] { actual[3], actual[7], actual[11] }, new[] { planned[3], planned[7], planned[11] }) > linearTolerance
                    || RotationErrorDeg(actual, planned) > angularTolerance)
                {
                    drifted.Add(seed);
                }
            }
            return drifted;
        }
        /// <summary>
        /// Closure check after a held refusal: every standing mate of the group rebuilt with its
        /// invariant, and no occurrence moved. Null when both hold.
        /// </summary>
        private string VerifyGroupAfterFallback(BuildPlan plan, MateGroupState state,
            Dictionary<string, IComponent2> components, Dictionary<string, double[]> transforms)
        {
            // The first problem found is returned. Features are checked before invariants, and
            // drift only after every standing mate passes.
            foreach (string standing in state.Standing)
            {
                List<IFeature> features;
                if (_mateFeatures.TryGetValue(standing, out features))
                {
                    foreach (IFeature feature in features)
                    {
                        bool rebuildError;
                        int code = feature.GetErrorCode2(out rebuildError);
                        // A suppressed mate feature fails the check just like a fatal rebuild
                        // error.
                        if (FeatureHealth.IsFatal(code, rebuildError) || feature.IsSuppressed())
                        {
                            return "mate " + standing + " rebuilt with error " + code + " after the fallback";
                        }
                    }
                }
                // Invariants are checked from the plan's feature definitions even when no built
                // feature was recorded for the mate.
                foreach (AssemblyMateFeature feature in state.Definitions[standing].Features)
                {
                    string problem = VerifyMateInvariants(plan, feature, components);
                    if (problem != null)
                    {
                        return "mate " + standing + " lost its invariant after the fallback: " + problem;
                    }
                }
            }
            List<string> drifted = DriftedOccurrences(plan, state.Group, components, transforms);
            if (drifted.Count != 0)
            {
                return "placements drifted after the fallback: " + DriftList(drifted, components, transforms);
            }
            return null;
        }
    }
}
