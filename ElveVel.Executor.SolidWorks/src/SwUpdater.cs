using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    // The parameter-only update (ADR-0099): the export's own .SLDPRT is changed
    // the way SolidWorks itself changes parameters — its global variables are
    // set, the model rebuilds, the standard checkpoint is measured again — and
    // the result either replaces the original or the original is untouched.
    //
    // Working copy -> edits -> rebuild -> verify -> stamp -> save ->
    // reopen/verify -> atomic replace of the original.
    public sealed class SwUpdater
    {
        private const int PersistRefAlive = 0;
        private const int PersistRefSuppressed = 2;
        private const int FilletProfileConic = 3;
        private const int UpdateProjectionRulesVersion = 6;

        private readonly SwUpdateOptions _options;
        private readonly SwSession _sharedSession;     // watch-driven updates share an open instance
        private SwSession _session;
        private IModelDoc2 _doc;
        private string _docTitle;
        private string _workingPath;
        private DateTime _originalLastWriteUtc;
        private string _originalSha256;
        private List<PlanDependencyScan.ChangedVariable> _changes = new List<PlanDependencyScan.ChangedVariable>();
        private UpdateReport _report;

        public SwUpdater(SwUpdateOptions options)
        {
            _options = options;
        }

        // Watch mode carries one open SolidWorks instance per watched run
        // (ADR-0111): updates go in through its COM object, never a second
        // instance.
        internal SwUpdater(SwUpdateOptions options, SwSession sharedSession) : this(options)
        {
            _sharedSession = sharedSession ?? throw new ArgumentNullException(nameof(sharedSession));
        }

        /// <summary>
        /// Run never throws. Every failure is caught, classified into ErrorKind and ErrorDetail,
        /// and returned in the report. A null ErrorKind means success.
        /// </summary>
        public UpdateReport Run(BuildPlan plan)
        {
            var totalClock = Stopwatch.StartNew();
            _report = new UpdateReport
            {
                PlanId = plan.PlanId,
                BuildId = plan.Source.BuildId,
                RunId = plan.Source.RunId,
                StructureDigest = plan.StructureDigest,
                LoweringVersion = plan.LoweringVersion,
                TargetPath = _options.TargetPath,
                ExecutorVersion = typeof(SwUpdater).Assembly.GetName().Version.ToString()
            };

            try
            {
                RunCore(plan);
            }
            catch (Exception ex)
            {
                // Classify fills the report's error fields directly, so they are set before the
                // progress message that reports the failure.
                SwWatchdog.Classify(ex, out _report.ErrorKind, out _report.ErrorDetail);
            }
            finally
            {
                // The working document is closed before any teardown, while the session can still
                // close it.
                CloseWorkingDocument();
                // A shared session belongs to watch mode and stays open across
                // files (watch rule 5); only a session this updater started is
                // its to tear down.
                if (_session != null && _sharedSession == null) _session.Teardown();
            }

            totalClock.Stop();
            _report.TotalMs = totalClock.Elapsed.TotalMilliseconds;
            if (_report.ErrorKind == null)
                Notify("done", _report.NoChanges ? "the file already holds these values" : "updated in place");
            else
                Notify("failed", _report.ErrorKind + ": " + _report.ErrorDetail);
            return _report;
        }

        private void Notify(string phase, string detail)
        {
            _options.Progress?.Invoke(new ExportProgress { Phase = phase, Detail = detail });
        }

        private void RunCore(BuildPlan plan)
        {
            SwExporter.RefuseGenericHolePlan(plan);
            SwFileRefusal refusal = SwFileChecks.UpdateTarget(plan, _options.TargetPath);
            if (refusal != null) throw new SwExportFailure(refusal.ErrorKind, refusal.Detail);
            string target = Path.GetFullPath(_options.TargetPath);
            _report.TargetPath = target;
            // The last-write time and the hash taken here are the baseline Publish compares
            // against before replacing the file.
            _originalLastWriteUtc = File.GetLastWriteTimeUtc(target);
            // The byte identity the update began with: checked again right
            // before anything is written back over the file (ADR-0099 §3.11).
            _originalSha256 = SwIntake.Sha256OfFile(target);

            Directory.CreateDirectory(_options.RunDir);
            string backupPath = Path.Combine(_options.RunDir, "backup.sldprt");
            _workingPath = Path.Combine(_options.RunDir, "working.sldprt");
            // If either workspace file were the target itself, the backup copy would land on the
            // original and the TryDelete calls below would delete it, so the run is refused before
            // any file is touched. Windows paths are case-insensitive, hence the ignore-case
            // comparison.
            if (string.Equals(Path.GetFullPath(backupPath), target, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(Path.GetFullPath(_workingPath), target, StringComparison.OrdinalIgnoreCase))
                throw new SwExportFailure("precondition", "the update workspace must be separate from the target file");
            // Leftovers from an earlier run in the same workspace are removed before the new
            // backup and working copy are written.
            TryDelete(backupPath);
            TryDelete(_workingPath);

            // Backup first (ADR-0099 §3.8): a copy SolidWorks has open resolves
            // to the open document, so both are copied while nothing has the
            // file open, then the backup is byte-checked against the source.
            File.Copy(target, backupPath, overwrite: true);
            // The same TOCTOU the export refuses (stock.cad_asset_changed): a
            // file saved between two reads must not be updated under a backup
            // it does not match.
            if (!string.Equals(SwIntake.Sha256OfFile(backupPath), _originalSha256, StringComparison.Ordinal) ||
                !string.Equals(SwIntake.Sha256OfFile(target), _originalSha256, StringComparison.Ordinal))
                throw new SwExportFailure("file_changed_during_update",
                    "the target changed while its backup was made");
            // The working copy is taken from the backup, not from the target, so SolidWorks edits
            // exactly the bytes that were just hash-checked.
            File.Copy(backupPath, _workingPath, overwrite: true);
            _options.Log("update workspace: backup=" + backupPath + " working=" + _workingPath);

            Notify("checking", "preconditions");
            // An own session is started here with 300 as its Start argument. A shared session is
            // used as it is.
            _session = _sharedSession ?? new SwSession(_options.RunDir, _options.SolidWorksExe, _options.Log);
            if (_sharedSession == null) _session.Start(300);
            _report.SolidWorksRevision = _session.Revision;
            _report.SolidWorksLicenseType = _session.LicenseType;
            foreach (string a in _session.AddInsLoaded) _report.AddInsLoaded.Add(a);

            int openErr = 0;
            int openWarn = 0;
            object opened = SwCom.Call(() => _session.Sw.OpenDoc6(
                _workingPath, (int)swDocumentTypes_e.swDocPART,
                (int)swOpenDocOptions_e.swOpenDocOptions_Silent,
                "", ref openErr, ref openWarn), "OpenDoc6(update)", _options.Log);
            if (opened == null)
                throw new SwExportFailure("document_open", "could not open the working copy (errors " + openErr + ")");
            // A working copy already open in this session could file the
            // in-memory document under its path; refusing beats editing it.
            if ((openWarn & (int)swFileLoadWarning_e.swFileLoadWarning_AlreadyOpen) != 0)
            {
                SwCom.Call(() => _session.Sw.CloseDoc(((IModelDoc2)opened).GetTitle()), "CloseDoc(already-open)", _options.Log);
                throw new SwExportFailure("document_open", "the working copy was already open; refusing to update in memory");
            }
            _doc = (IModelDoc2)opened;
            _docTitle = _doc.GetTitle();
            // A feature error dialog would stall an unattended run. If the property cannot be set,
            // the run goes on without it.
            try { _doc.ShowFeatureErrorDialog = false; } catch { }
            // Rebuild once so the precondition measurement runs against a
            // consistent tree (ADR-0099 §3.5: refuse a failing file up front).
            SwCom.Call(() => _doc.ForceRebuild3(false), "ForceRebuild3(preconditions)", _options.Log);

            // Preconditions, then eligibility — both before a single value changes.
            ProvenanceStamp prior = CheckPreconditions(plan);
            // When nothing differs, the run ends here with Verified set. Nothing is written, and
            // the working copy is discarded by the close in Run.
            bool hasValueChanges = Admit(plan, prior);
            if (!hasValueChanges)
            {
                NativeOwnedHolePositionVerification.Verify(_session.Sw, _doc, plan);
                _report.NoChanges = true;
                _report.Verified = true;
                // Verified here means the file already matches. No stamp is rewritten and no save
                // happens.
                return;   // nothing differs: the file already is this plan's state
            }
            // Chamfers: zero-rho cuts that follow a changed value are a pin, and
            // a pin is about to be unpinned (ADR-0105) — their edge angles as the
            // file holds them now are the contract the apply must keep.
            List<ChamferBaseline> chamfers = MeasureChamfersBefore(plan, prior);

            // The order here is required. The chamfer baseline must be read before ApplyValues
            // changes anything. The angle check comes before the checkpoint Verify. The stamp is
            // written before the save so that it is part of the saved file. Publish is the only
            // step that writes to the target, so a throw anywhere earlier leaves the original
            // untouched.
            ApplyValues(plan, prior);
            CheckChamfersAfter(plan, chamfers);
            Verify(plan);
            Notify("saving", "re-stamping and saving the working copy");
            WriteUpdateStamp(plan, prior);
            SaveWorkingCopy(plan);

            Notify("verifying", "reopened-file verification");
            ReopenAndVerify(plan);
            Notify("publishing", "replacing the original");
            Publish(target);
            _report.Verified = true;
        }

        private ProvenanceStamp CheckPreconditions(BuildPlan plan)
        {
            string stampText = SwExporter.ReadStampOf(_doc);
            // Each Check records its outcome in the report before the matching throw, so refused
            // runs still list the failed precondition.
            Check("stamp", stampText != null, "provenance custom property present");
            if (stampText == null)
                throw new SwExportFailure("stamp_missing",
                    "the file carries no elvevel_provenance stamp; it was not exported by this app or the stamp was removed");
            ProvenanceStamp prior;
            // A stamp that does not parse is treated like a missing stamp.
            try { prior = ProvenanceStamp.ParseText(stampText); }
            catch (ProvenanceStamp.StampError ex)
            {
                throw new SwExportFailure("stamp_missing", "the stamp does not parse: " + ex.Message);
            }
            _report.PriorPlanId = prior.PlanId;
            // Evaluated-mode exports are refused before the schema version is examined.
            if (prior.ParameterMode == "evaluated")
                throw new SwExportFailure("evaluated_parameter_mode",
                    "this native export contains evaluated dimensions without DSL parameter " +
                    "connections; export a fresh copy to apply DSL parameter changes");
            _report.PriorStampSchema = prior.Schema;
            Check("stamp_version", prior.IsV2,
                "stamp schema " + prior.Schema + " (v1 exports predate definition hashes; update needs elvevel_stamp.v2)");
            if (!prior.IsV2)
                throw new SwExportFailure("stamp_version_unsupported",
                    "the file's stamp is " + prior.Schema + "; it was exported before M6 and its features cannot be verified unmodified - export a fresh copy");

            // Lineage is decided by BuildId alone. The run ids appear only in the check detail.
            bool lineageOk = prior.BuildId == plan.Source.BuildId;
            Check("lineage", lineageOk, "stamp build/run " + prior.BuildId + "/" + prior.RunId + " vs plan " + plan.Source.BuildId + "/" + plan.Source.RunId);
            if (!lineageOk)
                throw new SwExportFailure("lineage_mismatch",
                    "the file was exported from build " + prior.BuildId + ", but the update plan belongs to build " + plan.Source.BuildId);

            bool digestOk = string.Equals(prior.StructureDigest, plan.StructureDigest, StringComparison.Ordinal);
            Check("structure_digest", digestOk, digestOk
                ? "structure digest equal"
                : "stamp " + prior.StructureDigest + " vs plan " + plan.StructureDigest);
            if (!digestOk)
                throw new SwExportFailure("structure_changed",
                    "the graph's structure changed (stamp digest " + prior.StructureDigest + ", plan digest " + plan.StructureDigest + "); a parameter-only update is not admissible - export a fresh copy");

            // Every stamped feature, suppressed or not, resolves by persistent
            // reference and hashes the same as at export time.
            Dictionary<string, string> equationTargets = SwDefinitionHash.EquationTargets(_doc);
            int checkedFeatures = 0;
            // Each stamped feature must have a persist reference, resolve to a Feature and hash as
            // recorded. Any one failing refuses the whole update.
            foreach (StampBinding binding in prior.Bindings)
            {
                if (binding.PersistRef == null)
                    throw new SwExportFailure("stamp_missing",
                        "stamped feature '" + binding.Name + "' (nodes " + string.Join(",", binding.NodeIds) + ") has no recorded persist reference, so its state cannot be verified - export a fresh copy");
                int state = ResolvePersistRef(binding.PersistRef, binding.Name, binding.NodeIds, out object featureObj);
                if (featureObj == null)
                    throw new SwExportFailure("feature_modified",
                        "stamped feature '" + binding.Name + "' (nodes " + string.Join(",", binding.NodeIds) + ") cannot be verified (persist-ref state " + state + ")");
                if (!(featureObj is Feature stampedFeature))
                    throw new SwExportFailure("feature_modified",
                        "stamped feature '" + binding.Name + "' resolved to an unexpected object type");
                checkedFeatures++;
                // The equation targets are read once above and shared by every binding's hash.
                string now = SwDefinitionHash.FeatureHash(_doc, stampedFeature, equationTargets);
                if (!string.Equals(now, binding.FeatureHash, StringComparison.Ordinal))
                    throw new SwExportFailure("feature_modified",
                        "stamped feature '" + stampedFeature.Name + "' (nodes " + string.Join(",", binding.NodeIds) + ") was edited after export (definition hash " + now + " vs recorded " + binding.FeatureHash + ")");
            }
            Check("features", true, checkedFeatures + " stamped feature(s) resolve with unchanged definition hashes");

            // The binding loop only sees stamped features. Comparing the total count also catches
            // features that were added without a stamp.
            int featureCount = SwDefinitionHash.FeatureCountOf(_doc);
            bool noAdds = featureCount == prior.FeatureCount;
            Check("feature_count", noAdds, featureCount + " feature(s) in the tree vs " + prior.FeatureCount + " at export");
            if (!noAdds)
                throw new SwExportFailure("feature_modified",
                    "the document tree holds " + featureCount + " feature(s); the export recorded " + prior.FeatureCount + " - features were added or deleted after export");

            string currentEquations = SwDefinitionHash.DocumentEquationsHash(_doc);
            bool equationsOk = string.Equals(currentEquations, prior.EquationsHash, StringComparison.Ordinal);
            Check("equations", equationsOk, equationsOk
                ? "document equation state unchanged"
                : "equations hash " + currentEquations + " vs recorded " + prior.EquationsHash);
            if (!equationsOk)
                throw new SwExportFailure("feature_modified",
                    "the document's equations were edited after export (hash " + currentEquations + " vs recorded " + prior.EquationsHash + ")");

            // Every changed variable must be a document global under its
            // stamped name: values live in variables, not in literals, and the
            // stamped name withstands a SolidWorks-side rename (§3.9).
            IEquationMgr eqMgr = _doc.GetEquationMgr();
            var globalNames = new HashSet<string>(StringComparer.Ordinal);
            // Only global variables count, and each is indexed under its defined name. An equation
            // whose name cannot be read is left out.
            for (int i = 0; i < eqMgr.GetCount(); i++)
            {
                if (!eqMgr.get_GlobalVariable(i)) continue;
                string defined = SwInspector.DefinedName(eqMgr.get_Equation(i));
                if (defined != null) globalNames.Add(defined);
            }
            foreach (PlanVariable pv in plan.Variables)
            {
                string docName = DocumentVariableName(prior, pv.Name);
                if (!globalNames.Contains(docName))
                    throw new SwExportFailure("variable_missing",
                        "global variable '" + docName + "' (plan variable '" + pv.Name + "') is missing from the document");
            }
            Check("variables", true,
                plan.Variables.Length + " plan variable(s) present as document globals");

            // A global that an equation's left side already takes over is not
            // an independent input (SolidWorks refuses to set it directly), and
            // is judged through that equation's own consistency instead.
            VerifyIndependentGlobalBaseline(eqMgr, plan, prior);
            Check("variable_values", true,
                "every independent document global still holds its exported value");
            return prior;
        }

        // Definition and value are different things (ADR-0099 §3.5): values
        // live in DSL variables that SolidWorks stores as native global
        // variables, while the artifact compiler lowers them into dimensions
        // and equations. A global that an equation's left side already takes
        // over is not an independent input - SolidWorks itself refuses to set
        // it directly. Any other global holding a different value was edited
        // after export; applying the new plan value would silently clobber
        // that edit.
        private static void VerifyIndependentGlobalBaseline(IEquationMgr eqMgr, BuildPlan plan, ProvenanceStamp stamp)
        {
            foreach (PlanVariable v in plan.Variables)
            {
                // Variables that an equation defines are skipped here and in both apply passes.
                // The equations hash covers them instead.
                if (v.Equation != null) continue;   // owned by the equation gate
                string docName = DocumentVariableName(stamp, v.Name);
                // A plan variable with no export value in the stamp is refused, because there is
                // no baseline to compare against.
                double? recorded = stamp.Variables.TryGetValue(v.Name, out double stampedValue)
                    ? stampedValue : (double?)null;
                if (recorded == null)
                    throw new SwExportFailure("stamp_missing",
                        "the stamp records no export value for plan variable '" + v.Name + "'");
                double inFile = GlobalValue(eqMgr, docName);
                // How closely the file's value must match is decided by the plan's lowering
                // version.
                if (!PlanScalarPrecision.NativeValueMatches(inFile, recorded.Value,
                    plan.LoweringVersion))
                    throw new SwExportFailure("feature_modified",
                        "global variable '" + docName + "' holds " +
                        inFile.ToString("R", System.Globalization.CultureInfo.InvariantCulture) +
                        " in the file but the export set " +
                        recorded.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture) +
                        " - it was edited after export, and an update would overwrite that edit");
            }
        }

        /// <summary>
        /// Returns the first global whose defined name matches. A missing name throws, so callers
        /// never get a default value.
        /// </summary>
        private static double GlobalValue(IEquationMgr eqMgr, string docName)
        {
            for (int i = 0; i < eqMgr.GetCount(); i++)
            {
                if (!eqMgr.get_GlobalVariable(i)) continue;
                if (SwInspector.DefinedName(eqMgr.get_Equation(i)) == docName)
                    return eqMgr.get_Value(i);
            }
            throw new SwExportFailure("variable_missing",
                "global variable '" + docName + "' is missing from the document");
        }

        /// <summary>
        /// Without a recorded rename, the document name is the plan name.
        /// </summary>
        private static string DocumentVariableName(ProvenanceStamp stamp, string planName)
        {
            return stamp.VariableRenames.TryGetValue(planName, out string docName) ? docName : planName;
        }

        // One persist reference, re-resolved at its own stamped site. SolidWorks
        // answers this only for that site (ADR-0099 §3.5, probe R-06/R-07), and
        // a rebuild may move where it resolves - callers that need the feature
        // after a rebuild must use this again rather than a pre-rebuild object.
        private int ResolvePersistRef(byte[] persistRef, string name, string[] nodeIds, out object obj)
        {
            // If resolution throws, the COM failure is reported as feature_modified, so an
            // unreadable reference refuses the same way an edited feature does.
            int state = 0;
            try
            {
                obj = SwCom.Call(() => SwDefinitionHash.ResolveStampedFeature(_doc, persistRef, out state), "GetObjectByPersistReference3", _options.Log);
            }
            catch (Exception e)
            {
                throw new SwExportFailure("feature_modified",
                    "persist reference for '" + name + "' (nodes " + string.Join(",", nodeIds) + ") could not be resolved: " + e.Message);
            }
            return state;
        }

        // ---- the update gate (ADR-0099 §3.3) ------------------------------

        // Classifies every plan/export difference; returns true only when
        // there is at least one value change and every change is admissible
        // (fully live-bound). Non-admissible changes under a full plan refuse
        // as a whole — no guess about which one mattered.
        private bool Admit(BuildPlan plan, ProvenanceStamp stamp)
        {
            // This check runs before any change is classified. It refuses plans lowered below
            // version 21, and stamps whose projection rules differ from
            // UpdateProjectionRulesVersion.
            ValidateEquationUpdateSemantics(plan.LoweringVersion, stamp.UpdateProjectionVersion);
            List<PlanDependencyScan.ChangedVariable> changes =
                PlanDependencyScan.ClassifyChanges(plan, stamp.Variables);
            // The list is stored before any refusal. Both the chamfer baseline and the refusal
            // text in RefuseChamfers read it later.
            _changes = changes;
            HashSet<string> liveVariables = SwDefinitionHash.LiveDocumentVariables(_doc);

            // A changed value with no live equation in the file is not live,
            // whatever else the plan contains: SolidWorks only rebuilds features
            // on graph edges, so there is nothing for the value to reach. This
            // is the dead link the derivation probes exposed (PLAN_CONTRACT).
            var deadInDocument = new List<string>();
            foreach (PlanDependencyScan.ChangedVariable c in changes)
            {
                // A block reason already set by ClassifyChanges is kept; only unblocked changes
                // are tested against the live set.
                if (c.BlockReason != null) continue;
                if (!liveVariables.Contains(DocumentVariableName(stamp, c.Name)))
                {
                    c.BlockReason = "no_live_binding";
                    deadInDocument.Add(c.Name);
                }
            }

            // Reported regardless of the verdict (ADR-0099 §3.6).
            foreach (PlanDependencyScan.ChangedVariable c in changes)
                _report.ChangedVariables.Add(new UpdateChangedVariable
                {
                    NodeId = c.NodeId, Name = c.Name, Unit = c.Unit,
                    FromValue = c.FromValue, ToValue = c.ToValue, BlockReason = c.BlockReason
                });

            List<PlanDependencyScan.ChangedVariable> blocking = changes.Where(c => c.BlockReason != null).ToList();
            Check("eligibility", blocking.Count == 0,
                blocking.Count == 0
                    ? (changes.Count == 0
                        ? "no value changes: the file already holds these values"
                        : changes.Count + " changed variable(s), all live-bound")
                    : "blocked: " + string.Join("; ", blocking.ConvertAll(c => c.Name + " (" + c.BlockReason + ")")));
            if (blocking.Count > 0)
                throw new SwExportFailure("parameter_not_live",
                    "changed parameter(s) not fully live in the exported file: " +
                    string.Join("; ", blocking.ConvertAll(c => "'" + c.Name + "' " + c.FromValue + "->" + c.ToValue +
                        " (" + c.BlockReason + (deadInDocument.Contains(c.Name) ? ": the file holds no live equation for it" : "") + ")")) +
                    "; export a fresh copy instead");
            // With no changes, the baked-asset and projection gates never run, so the no-op path
            // does not read plan.json.
            if (changes.Count == 0) return false;

            // Baked geometry reshaping is never admissible in place.
            List<PlanDependencyScan.BakedAssetChange> moved =
                PlanDependencyScan.ChangedBakedAssets(plan, stamp.BakedAssets);
            Check("baked_geometry", moved.Count == 0,
                moved.Count == 0
                    ? stamp.BakedAssets.Count + " baked body import(s) unchanged by the new values"
                    : "moved: " + string.Join(", ", moved.ConvertAll(m => m.StepNodeId)));
            if (moved.Count > 0)
                throw new SwExportFailure("parameter_not_live",
                    "the new values reshape baked geometry (step node(s) " +
                    string.Join(", ", moved.ConvertAll(m => m.StepNodeId)) +
                    "), which no variable can move in place; export a fresh copy instead");

            // The non-value shape of the plan must be identical to what the
            // file was exported from (ADR-0099 §10) — checked last, as the
            // whole-plan gate that value-only updates stand behind.
            if (stamp.UpdateProjectionVersion != UpdateProjectionRulesVersion)
            {
                Check("plan_projection", false,
                    "stamp projection rules v" + stamp.UpdateProjectionVersion +
                    ", executor v" + UpdateProjectionRulesVersion);
                throw new SwExportFailure("stamp_version_unsupported",
                    "the file was exported under different update rules (projection v" +
                    stamp.UpdateProjectionVersion + ") - export a fresh copy");
            }
            // The projection digest is computed from the raw plan.json in the bundle directory,
            // not from the plan object passed to Run.
            string currentProjection = PlanDependencyScan.UpdateProjectionDigest(
                File.ReadAllText(Path.Combine(_options.BundleDir, "plan.json")));
            bool projectionMatches = string.Equals(currentProjection, stamp.UpdateProjectionDigest, StringComparison.Ordinal);
            Check("plan_projection", projectionMatches,
                projectionMatches
                    ? "the new plan differs from the export only in update slots"
                    : "projection " + currentProjection + " vs recorded " + stamp.UpdateProjectionDigest);
            if (!projectionMatches)
                throw new SwExportFailure("parameter_not_live",
                    "this file cannot take the new values in place: it was exported by an older " +
                    "version of ElveVel, which wrote parts of the plan differently, or the new " +
                    "values change plan literals it holds as numbers or fixed choices (numeric " +
                    "datums, in-plane sketch placement, pattern extents, baked bodies); export a " +
                    "fresh copy, and later updates of that copy apply in place");
            return true;
        }

        private static void ValidateEquationUpdateSemantics(int loweringVersion, int projectionVersion)
        {
            // The numbers here are hard gates. A lowering version below 21, or any projection
            // version other than UpdateProjectionRulesVersion, refuses the whole update.
            if (loweringVersion < 21 || projectionVersion != UpdateProjectionRulesVersion)
                throw new SwExportFailure("stamp_version_unsupported",
                    "the plan or file uses older native equation rules - compile and export a fresh copy");
        }

        // ---- the apply (ADR-0099 §3.5) -------------------------------------

        private void ApplyValues(BuildPlan plan, ProvenanceStamp stamp)
        {
            int changed = _report.ChangedVariables.Count;
            Notify("applying", changed + " variable change(s)");
            IEquationMgr eqMgr = _doc.GetEquationMgr();
            int globalsSet = 0;
            foreach (PlanVariable v in plan.Variables)
            {
                // Every independent variable is rewritten, changed or not. Unchanged ones are set
                // to the value they already hold.
                if (v.Equation != null) continue;     // definition is the compiler's
                string docName = DocumentVariableName(stamp, v.Name);
                int found = -1;
                for (int i = 0; i < eqMgr.GetCount(); i++)
                {
                    if (!eqMgr.get_GlobalVariable(i)) continue;
                    if (SwInspector.DefinedName(eqMgr.get_Equation(i)) != docName) continue;
                    found = i;
                    break;
                }
                if (found < 0)
                    throw new SwExportFailure("variable_missing",
                        "global variable '" + docName + "' disappeared before the apply");
                // The equation is rebuilt in the form "\"name\" = number", using the document-side
                // name, so a variable renamed in SolidWorks is set under its current name.
                string equationText = "\"" + docName + "\" = " +
                    PlanScalarPrecision.EquationNumber(v.Value, plan.LoweringVersion);
                int target = found;
                // A scripted unattended process must never meet a modal, so the
                // variable edit rides the same watchdog as every other COM call.
                SwCom.Call(() => { eqMgr.set_Equation(target, equationText); }, "set variable " + docName, _options.Log);
                globalsSet++;
            }
            SwCom.Call(() => eqMgr.EvaluateAll(), "EvaluateAll(update)", _options.Log);
            // rebuildOk is only logged. The WhatsWrongCount taken below is what Verify refuses on.
            bool rebuildOk = SwCom.Call(() => _doc.ForceRebuild3(false), "ForceRebuild3(update)", _options.Log);
            // SolidWorks can accept set_Equation and still keep an old value. Reading every global
            // back after the rebuild turns that into a parameter_edit_refused error.
            VerifyAppliedGlobalValues(eqMgr, plan, stamp);
            _report.Applied = true;
            _report.WhatsWrongCount = _doc.Extension.GetWhatsWrongCount();
            _options.Log("applied " + globalsSet + " variable value(s); rebuild=" + rebuildOk +
                " whatsWrong=" + _report.WhatsWrongCount);
        }

        private static void VerifyAppliedGlobalValues(IEquationMgr manager, BuildPlan plan, ProvenanceStamp stamp)
        {
            foreach (PlanVariable variable in plan.Variables)
            {
                if (variable.Equation != null) continue;
                string documentName = DocumentVariableName(stamp, variable.Name);
                double actual = GlobalValue(manager, documentName);
                if (!PlanScalarPrecision.NativeValueMatches(actual, variable.Value, plan.LoweringVersion))
                    throw new SwExportFailure("parameter_edit_refused",
                        "global variable '" + documentName + "' did not adopt its requested value " +
                        "after rebuild; expected=" +
                        variable.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture) +
                        "; actual=" + actual.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        // ---- chamfer edge angles (ADR-0105) --------------------------------
        // A zero-radius cut is a pin: its recorded tangent chamfer angle is
        // re-derived from the model (plan p19/p20). Unpinning it while its
        // edges move is the in-place economy - and reporting success while the
        // finished cone is no longer the drawing's is the lie it must not
        // become, so the edge angles are measured before the apply and compared
        // again afterwards, against the file's own uninstrumented rebuild.
        private List<ChamferBaseline> MeasureChamfersBefore(BuildPlan plan, ProvenanceStamp stamp)
        {
            // _changes is filled by Admit, so this must run after Admit. With an empty list, no
            // chamfer is reached and no baseline is recorded.
            List<string> changedNames = _changes.ConvertAll(c => c.Name);
            var baselines = new List<ChamferBaseline>();
            foreach (StampBinding binding in stamp.Bindings)
            {
                if (binding.NodeIds.Length == 0 || binding.PersistRef == null) continue;
                Feature feature = ResolveStampedFeature(binding);
                // A feature that fails to resolve throws inside ResolveStampedFeature rather than
                // being skipped.
                if (!IsZeroRhoChamfer(feature, binding.Role)) continue;
                // Only the first node id of a binding decides which variables lie upstream of the
                // chamfer. A chamfer reached by none of the changed names is skipped.
                HashSet<string> before = PlanDependencyScan.VariablesBefore(plan, binding.NodeIds[0]);
                List<string> reached = changedNames.FindAll(before.Contains);
                if (reached.Count == 0) continue;
                baselines.Add(new ChamferBaseline
                {
                    Binding = binding,
                    Name = feature.Name,
                    ReachedBy = reached,
                    BeforeRad = ChamferInputDihedrals(feature),
                });
            }
            _options.Log("chamfer dihedral baseline: " +
                (baselines.Count == 0 ? "no zero-rho chamfer downstream of a changed value"
                    : string.Join("; ", baselines.ConvertAll(b => b.Name + " [" + DegreesList(b.BeforeRad, precise: true) + "] reached by " + string.Join(",", b.ReachedBy)))));
            // A chamfer whose own recorded edge pair is degenerate has no
            // meaningful tangent (ADR-0105 §3.3): leaving it pinned would carry
            // its planned radius forward unchanged, which is a stale answer
            // about a pair that has no answer - export a fresh copy instead.
            var baselineFindings = new List<ChamferDihedralCheck.Finding>();
            foreach (ChamferBaseline b in baselines)
            {
                ChamferDihedralCheck.Finding f = ChamferDihedralCheck.Baseline(b.Name, b.BeforeRad);
                if (f != null) baselineFindings.Add(f);
            }
            // A degenerate baseline refuses before the apply. The throw leaves the original file
            // untouched.
            if (baselineFindings.Count > 0)
                RefuseChamfers(baselines, baselineFindings);
            return baselines;
        }

        private void CheckChamfersAfter(BuildPlan plan, List<ChamferBaseline> baselines)
        {
            if (baselines.Count == 0)
            {
                Check("chamfer_dihedrals", true, "no zero-rho chamfer downstream of a changed value");
                return;
            }
            Notify("checking", "chamfer edge angles");
            // The tolerance is in degrees, while BeforeRad and the measured values are radians.
            // The conversion is left to ChamferDihedralCheck.Compare.
            double tolerance = plan.Tolerances.AngularAbsoluteDeg;
            var findings = new List<ChamferDihedralCheck.Finding>();
            var rows = new List<string>();
            foreach (ChamferBaseline b in baselines)
            {
                // Re-resolved: the rebuild just done may have moved these
                // features' resolve site (ADR-0099 §3.5).
                Feature feature = ResolveStampedFeature(b.Binding);
                // After the rebuild, the reference is resolved again rather than reusing the
                // feature object captured before the apply.
                double[] after = ChamferInputDihedrals(feature);
                _options.Log("chamfer " + b.Name + " dihedral after the apply: [" +
                    DegreesList(after, precise: true) + "] (before [" + DegreesList(b.BeforeRad, precise: true) + "])");
                ChamferDihedralCheck.Finding finding = ChamferDihedralCheck.Compare(b.Name, b.BeforeRad, after, tolerance);
                if (finding != null) findings.Add(finding);
                else rows.Add(b.Name + " " + DegreesList(after) + " deg");
            }
            // The verify pass and the save that follows see a resolved tree.
            SwCom.Call(() => _doc.EditRebuild3(), "EditRebuild3(chamfer check)", _options.Log);
            if (findings.Count > 0)
                RefuseChamfers(baselines, findings);
            Check("chamfer_dihedrals", true, baselines.Count +
                " chamfer(s) keep their exported edge angles within " +
                tolerance.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture) +
                " deg: " + string.Join("; ", rows));
        }

        private void RefuseChamfers(List<ChamferBaseline> baselines, List<ChamferDihedralCheck.Finding> findings)
        {
            // Name the changed variables that reach each offending chamfer, in
            // the plan's own order - the discovery question they discharge.
            var reason = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (ChamferDihedralCheck.Finding f in findings)
                foreach (string name in baselines.Find(b => b.Name == f.Feature).ReachedBy)
                    if (!reason.ContainsKey(name) || f.Reason == "chamfer_angle_changed")
                        reason[name] = f.Reason;
            // Only variables that are not already blocked take a chamfer reason, so an earlier
            // block reason is never overwritten.
            foreach (UpdateChangedVariable cv in _report.ChangedVariables)
                if (cv.BlockReason == null && reason.TryGetValue(cv.Name, out string why))
                    cv.BlockReason = why;
            string causes = string.Join("; ", findings.ConvertAll(f =>
            {
                IEnumerable<string> reached = baselines.Find(b => b.Name == f.Feature).ReachedBy.ConvertAll(n =>
                {
                    PlanDependencyScan.ChangedVariable c = _changes.Find(v => v.Name == n);
                    return "'" + n + "' " + c.FromValue.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                        "->" + c.ToValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
                });
                return string.Join(", ", reached) + " (" + f.Reason + ": chamfer '" + f.Feature + "' " + f.Detail + ")";
            }));
            Check("chamfer_dihedrals", false, causes);
            throw new SwExportFailure("parameter_not_live",
                "changed parameter(s) not fully live in the exported file: " + causes + "; export a fresh copy instead");
        }

        private Feature ResolveStampedFeature(StampBinding binding)
        {
            int state = ResolvePersistRef(binding.PersistRef, binding.Name, binding.NodeIds, out object obj);
            if (!(obj is Feature feature))
                throw new SwExportFailure("feature_modified", "stamped feature '" + binding.Name +
                    "' (nodes " + string.Join(",", binding.NodeIds) + ") no longer resolves (persist-ref state " + state + ")");
            // A suppressed feature still resolves, but its geometry cannot show an edit, so its
            // definition hash must still match the stamp. Alive features are not re-hashed here.
            if (state == PersistRefSuppressed &&
                !string.Equals(SwDefinitionHash.FeatureHash(_doc, feature, SwDefinitionHash.EquationTargets(_doc)), binding.FeatureHash, StringComparison.Ordinal))
                throw new SwExportFailure("feature_modified", "suppressed stamped feature definition changed");
            return feature;
        }

        // A feature stamped in the chamfer role, or a fillet whose profile
        // SolidWorks itself reports conic; a native chamfer definition is not
        // this pin.
        private bool IsZeroRhoChamfer(Feature feature, string role)
        {
            // If the definition cannot be read, the stamped role decides: "chamfer" is measured
            // and anything else is skipped.
            object definition;
            try { definition = feature.GetDefinition(); }
            catch (Exception ex)
            {
                _options.Log("definition read failed on stamped feature '" + feature.Name + "': " + ex.Message);
                return role == "chamfer";
            }
            // A native chamfer definition is never measured, even when its binding is stamped with
            // the chamfer role.
            if (definition is IChamferFeatureData2) return false;
            // With the chamfer role, any non-chamfer definition is measured. Without that role,
            // only a simple fillet whose profile type equals FilletProfileConic is measured.
            if (role == "chamfer") return true;
            if (!(definition is ISimpleFilletFeatureData2 fillet)) return false;
            try { return fillet.ConicTypeForCrossSectionProfile == FilletProfileConic; }
            catch (Exception ex)
            {
                // Conservative either way: an unreadable profile type is
                // measured as a chamfer rather than skipped (ADR-0105 §3.3).
                _options.Log("fillet profile read failed on '" + feature.Name + "': " + ex.Message + "; measuring it as a chamfer");
                return true;
            }
        }

        // The edges a cut's next regeneration will interpolate between, read
        // from the fillet definition's own edge selection.
        private double[] ChamferInputDihedrals(Feature feature)
        {
            // This returns null when the definition, its type or its selection access cannot be
            // read. DegreesList prints null as "unreadable", and the result is handed to
            // ChamferDihedralCheck as is.
            ISimpleFilletFeatureData2 fillet;
            try { fillet = feature.GetDefinition() as ISimpleFilletFeatureData2; }
            catch (Exception ex)
            {
                _options.Log("chamfer definition read failed on '" + feature.Name + "': " + ex.Message);
                return null;
            }
            if (fillet == null)
            {
                _options.Log("chamfer '" + feature.Name + "' is not a fillet definition");
                return null;
            }
            if (!SwCom.Call(() => fillet.AccessSelections(_doc, null), "AccessSelections(chamfer " + feature.Name + ")", _options.Log))
            {
                _options.Log("chamfer '" + feature.Name + "': AccessSelections returned false");
                return null;
            }
            try
            {
                object[] edges = SwCom.Objs(fillet.Edges);
                var result = new double[edges.Length];
                for (int i = 0; i < edges.Length; i++)
                    result[i] = edges[i] is IEdge edge ? SwEdgeGeometry.InteriorDihedralRad(edge, _options.Log) : double.NaN;
                return result;
            }
            finally
            {
                // Selection access is released in finally, so a throw while measuring an edge does
                // not leave the definition holding its selections.
                SwCom.Call(() => fillet.ReleaseSelectionAccess(), "ReleaseSelectionAccess(chamfer " + feature.Name + ")", _options.Log);
            }
        }

        private static string DegreesList(double[] radians, bool precise = false)
        {
            // Precise output has nine decimals, so an angle of Math.PI / 4 radians prints as
            // "45.000000000".
            return radians == null ? "unreadable"
                : string.Join(", ", radians.Select(r => precise
                    ? (r * 180.0 / Math.PI).ToString("0.000000000", System.Globalization.CultureInfo.InvariantCulture)
                    : ChamferDihedralCheck.Deg(r * 180.0 / Math.PI)));
        }

        // The new state must hold exactly what the instrumented export did
        // (ADR-0099 §3.5): the same source slice, restricted to value edits.
        private void Verify(BuildPlan plan)
        {
            // Any whatsWrong entry from the apply rebuild refuses before measurement begins.
            if (_report.WhatsWrongCount > 0)
                throw new SwExportFailure("verify_failed",
                    "the rebuilt document reports " + _report.WhatsWrongCount + " error(s)/warning(s)");
            var measurer = new SwMeasure(_session.Sw, _options.Log);
            MeasuredState measured = measurer.Measure(_doc);
            List<CheckpointMismatch> mismatches = CheckpointCompare.Compare(measured, plan.FinalCheckpoint, plan.Tolerances);
            if (mismatches.Count > 0)
                throw new SwExportFailure("verify_failed",
                    "the rebuilt document diverged from the new plan's checkpoint: " +
                    string.Join("; ", mismatches.ConvertAll(
                        m => m.Field + ": expected " + m.Expected + ", measured " + m.Measured)));
            // Checkpoint agreement alone is not enough: Wizard hole profiles and hole positions
            // are checked against the plan as well.
            VerifyNativeWizardProfileValues(_doc, plan);
            NativeOwnedHolePositionVerification.Verify(_session.Sw, _doc, plan);
            Check("verify", true, "checkpoint agreement after the parameter apply");
        }

        // The native profile seed is one currentUnits field in every family -
        // a tagged size for ANSI 81/973/974, deciseconds (0.1 s) for DIN 974 -
        // not an unambiguous millimetres key. Both the distinct file hash and
        // the SDK control definition are accepted as the same physical member
        // only after each resolves to the one persisted driver of that exact
        // feature state, and each defines the same size in its native unit.
        // That binds the owner without naming a prefix, and without a physical
        // millimetre number that SolidWorks need not store in SI.
        private void VerifyNativeWizardProfileValues(IModelDoc2 doc, BuildPlan plan)
        {
            PlanStep[] wizardHoles = plan.Steps.Where(step => step.Definition is SwWizardHoleDefinition definition && definition.ProfileDimensions.Length > 0).ToArray();
            if (wizardHoles.Length == 0) return;
            // The stamp is read back from the document passed in. In Verify that is the prior
            // stamp and after reopen it is the new one. Both carry the same bindings and persist
            // references.
            ProvenanceStamp stamp = ProvenanceStamp.ParseText(SwExporter.ReadStampOf(doc));
            foreach (PlanStep step in wizardHoles)
            {
                var owners = new List<Feature>();
                foreach (StampBinding binding in stamp.Bindings.Where(binding => binding.Role == "sw_hole_wizard" &&
                    binding.NodeIds.Contains(step.NodeId) && binding.PersistRef != null))
                {
                    // Only a binding that resolves alive and to a HoleWzd feature counts as an
                    // owner. Suppressed or differently typed matches are ignored.
                    Feature feature = doc.Extension.GetObjectByPersistReference3(binding.PersistRef, out int state) as Feature;
                    if (state == PersistRefAlive &&
                        feature?.GetTypeName2() == "HoleWzd")
                        owners.Add(feature);
                }
                // Zero owners and several owners are both refused; the profile check binds to
                // exactly one feature.
                if (owners.Count != 1)
                    throw new SwExportFailure("verify_failed",
                        "native profile dimension has no unique stamped Wizard owner");
                var definition = (SwWizardHoleDefinition)step.Definition;
                JsonValue.Object properties =
                    new SwInspector(_session.Sw, _options.Log).CaptureNativeWizardProfileState(doc, owners[0]);
                NativeWizardProfileGeometry.Measurement measured;
                try
                {
                    measured = NativeWizardProfileGeometry.Measure(properties);
                }
                catch (Exception exception) when (exception is NotSupportedException or JsonError or InvalidCastException)
                {
                    throw new SwExportFailure("verify_failed",
                        "native updated physical profile is unqualified: " + exception.Message);
                }
                // The first profile dimension is read in millimetres and compared in SI. For
                // example, 2.5 mm becomes 0.0025, which must match within 1e-9.
                if (Math.Abs(measured.HeadClearanceSi - definition.ProfileDimensions[0].Value.Value * .001) > 1e-9)
                    throw new SwExportFailure("verify_failed",
                        "native physical HeadClearance differs from the updated profile driver");
                Driver[] seedDrivers = definition.Properties.Where(item => item.Name == "HeadClearance")
                    .Select(item => item.Value)
                    .Concat(definition.Controls.Where(item => item.Name == "HeadClearance").Select(item => item.Value))
                    .ToArray();
                var nativeProperties = (JsonValue.Object)properties.Get("native_properties");
                // Properties and controls together must name HeadClearance exactly once as a
                // fixed, non-live value. The native property must still equal that value times
                // 0.001.
                if (seedDrivers.Length != 1 || seedDrivers[0].IsLive ||
                    Math.Abs(((JsonValue.Number)nativeProperties.Get("HeadClearance")).Value - seedDrivers[0].Value * .001) > 1e-9)
                    throw new SwExportFailure("verify_failed",
                        "native SDK HeadClearance seed changed during profile update");
            }
        }

        // ---- stamp refresh, save, verify, publish --------------------------

        private void WriteUpdateStamp(BuildPlan plan, ProvenanceStamp prior)
        {
            // Equation targets are read once from the rebuilt document.
            Dictionary<string, string> equationTargets = SwDefinitionHash.EquationTargets(_doc);
            var root = new JsonValue.Object();
            // v2 keeps v1's closed key set (ADR-0099 §3.4); what a value-only
            // update changes is the source identity (the version of the already
            // built model being carried forward) and the variable records. The
            // bindings and their recorded hashes stay exactly what was verified.
            root.Add("schema", new JsonValue.String("elvevel_stamp.v2"));
            root.Add("plan_id", new JsonValue.String(plan.PlanId));
            root.Add("build_id", new JsonValue.String(plan.Source.BuildId));
            root.Add("run_id", new JsonValue.String(plan.Source.RunId));
            root.Add("structure_digest", new JsonValue.String(plan.StructureDigest));
            root.Add("lowering_version", new JsonValue.Number(plan.LoweringVersion, integer: true));
            // A null digest is written as an empty string, so the key is always present.
            root.Add("parameter_values_digest", new JsonValue.String(plan.Source.ParameterValuesDigest ?? ""));
            root.Add("graph_digest", new JsonValue.String(plan.Source.GraphDigest ?? ""));
            var variables = new JsonValue.Object();
            foreach (PlanVariable v in plan.Variables)
                variables.Add(v.Name, PlanScalarPrecision.StampNumber(v.Value, plan.LoweringVersion));
            root.Add("variables", variables);
            var renames = new JsonValue.Object();
            foreach (KeyValuePair<string, string> rename in prior.VariableRenames)
                renames.Add(rename.Key, new JsonValue.String(rename.Value));
            root.Add("variable_renames", renames);
            // The equations hash is recomputed after the apply. The next update's precondition
            // compares against this post-update state, not the export's.
            root.Add("equations_hash", new JsonValue.String(SwDefinitionHash.DocumentEquationsHash(_doc)));

            var bindings = new JsonValue.Array();
            int changedHashes = 0;
            foreach (StampBinding binding in prior.Bindings)
            {
                var nodeIds = new JsonValue.Array();
                foreach (string nodeId in binding.NodeIds) nodeIds.Add(new JsonValue.String(nodeId));
                var node = new JsonValue.Object();
                node.Add("node_ids", nodeIds);
                node.Add("role", new JsonValue.String(binding.Role ?? ""));
                node.Add("status", new JsonValue.String(binding.Status ?? ""));
                string hash = binding.FeatureHash;
                if (binding.PersistRef != null)
                {
                    int state = 0;
                    object resolved = null;
                    // A failed resolve is swallowed here and leaves resolved null. That reaches
                    // the throw below, which reports the resolution state.
                    try { resolved = SwCom.Call(
                        () => SwDefinitionHash.ResolveStampedFeature(_doc, binding.PersistRef, out state),
                        "GetObjectByPersistReference3(restamp)", _options.Log); }
                    catch { }
                    if (resolved is Feature feature)
                    {
                        node.Add("name", new JsonValue.String(feature.Name));
                        node.Add("persist_ref", new JsonValue.String(Convert.ToBase64String(binding.PersistRef)));
                        string current = SwDefinitionHash.FeatureHash(_doc, feature, equationTargets);
                        // A suppressed feature must hash the same across the rebuild. An alive
                        // feature may change hash, and the new stamp then records its live hash.
                        if (state == PersistRefSuppressed &&
                            !string.Equals(current, hash, StringComparison.Ordinal))
                            throw new SwExportFailure("feature_modified", "suppressed stamped feature changed across update rebuild");
                        if (hash != null && !string.Equals(current, hash, StringComparison.Ordinal)) changedHashes++;
                        hash = current;
                    }
                    else
                    {
                        throw new SwExportFailure("feature_modified",
                            "stamped feature no longer resolves during restamp (state " + state + ")");
                    }
                }
                else
                {
                    throw new SwExportFailure("stamp_missing",
                        "stamped feature has no persistent identity during restamp");
                }
                node.Add("feature_hash", hash == null ? (JsonValue)new JsonValue.Null() : new JsonValue.String(hash));
                if (binding.Native3DTargets != null)
                    node.Add("native_3d_targets",
                        ProvenanceStamp.Native3DTargetsJson(binding.Native3DTargets));
                bindings.Add(node);
            }
            root.Add("bindings", bindings);
            // The feature count is re-read from the document, so the next update's add/delete
            // check compares against this tree.
            root.Add("feature_count", new JsonValue.Number(SwDefinitionHash.FeatureCountOf(_doc), integer: true));
            // Carried forward verbatim from the prior stamp.
            root.Add("baked_assets", ProvenanceStamp.BakedAssetsJson(prior.BakedAssets));
            // The prior projection digest is bound to the ORIGINAL exported plan,
            // not this update's rewritten one (ADR-0099 §10.4: WHAT was exported
            // stays comparable); the projection rule version was already proven
            // equal to this executor's own rules in Admit.
            root.Add("update_projection_digest", new JsonValue.String(prior.UpdateProjectionDigest));
            root.Add("update_projection_version", new JsonValue.Number(prior.UpdateProjectionVersion, integer: true));
            if (changedHashes > 0)
                _options.Log("WARNING: " + changedHashes + " definition hash(es) changed across the update rebuild; the new stamp records the live state");
            SwExporter.WriteStampProperty(_doc, root);
        }

        private void SaveWorkingCopy(BuildPlan plan)
        {
            // Selections are cleared before saving, so no selection state from the chamfer or
            // measurement passes goes into the save.
            _doc.ClearSelection2(true);
            int errs = 0, warns = 0;
            object exp = null, adv = null;
            bool saved = SwCom.Call(() => _doc.Extension.SaveAs3(
                _workingPath, (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                (int)swSaveAsOptions_e.swSaveAsOptions_Silent,
                exp, adv, ref errs, ref warns), "SaveAs3(update)", _options.Log);
            _options.Log("SaveAs3(update) -> ok=" + saved + " errs=" + errs + " warns=" + warns);
            if (!saved)
                throw new SwExportFailure("save_failed", "saving the updated working copy failed (errors " + errs + ")");
        }

        private void ReopenAndVerify(BuildPlan plan)
        {
            // The edited document is closed first, so OpenDoc6 loads the saved bytes from disk
            // rather than the in-memory model.
            CloseWorkingDocument();
            int errs = 0, warns = 0;
            object obj = SwCom.Call(() => _session.Sw.OpenDoc6(
                _workingPath, (int)swDocumentTypes_e.swDocPART,
                (int)swOpenDocOptions_e.swOpenDocOptions_Silent,
                "", ref errs, ref warns), "OpenDoc6(update verify)", _options.Log);
            if (obj == null)
            {
                throw new SwExportFailure("save_failed", "the updated file could not be reopened (errors " + errs + ")");
            }
            // A reopen that reports the document as already open would be verifying the in-memory
            // copy, so it is refused.
            if ((warns & (int)swFileLoadWarning_e.swFileLoadWarning_AlreadyOpen) != 0)
            {
                // Cannot happen behind a fresh SaveAs3, but "verified" must never
                // rest on the in-memory document (same guard as the export's).
                throw new SwExportFailure("save_failed",
                    "reopen returned the in-memory document; round trip invalid");
            }
            var doc = (IModelDoc2)obj;
            string title = doc.GetTitle();
            try
            {
                bool rebuildOk = SwCom.Call(() => doc.ForceRebuild3(false), "ForceRebuild3(update verify)", _options.Log);
                int whatsWrong = doc.Extension.GetWhatsWrongCount();
                // ReopenedClean requires both a successful rebuild and no whatsWrong entries. Only
                // whatsWrong refuses here.
                _report.ReopenedClean = rebuildOk && whatsWrong == 0;
                _report.WhatsWrongCount = whatsWrong;
                if (whatsWrong > 0)
                    throw new SwExportFailure("verify_failed",
                        "the reopened updated file reports whatsWrong " + whatsWrong);
                var measurer = new SwMeasure(_session.Sw, _options.Log);
                MeasuredState measured = measurer.Measure(doc);
                List<CheckpointMismatch> mismatches = CheckpointCompare.Compare(measured, plan.FinalCheckpoint, plan.Tolerances);
                if (mismatches.Count > 0)
                    throw new SwExportFailure("verify_failed",
                        "the reopened updated file diverged: " + string.Join("; ", mismatches.ConvertAll(
                            m => m.Field + ": expected " + m.Expected + ", measured " + m.Measured)));
                VerifyNativeWizardProfileValues(doc, plan);
                // A native Position solely equal to the seed proves the old
                // straight-line identity; re-open the accepted live definition
                // before trusting updated hole centers (ADR-0117).
                NativeOwnedHolePositionVerification.Verify(_session.Sw, doc, plan);
                string stampText = SwExporter.ReadStampOf(doc);
                if (stampText == null)
                    throw new SwExportFailure("verify_failed", "the updated stamp did not survive save/reopen");
                // Admit has already refused lowering versions below 21, so on this path the branch
                // always runs.
                if (plan.LoweringVersion >= 21)
                {
                    ProvenanceStamp stamp;
                    try { stamp = ProvenanceStamp.ParseText(stampText); }
                    catch (ProvenanceStamp.StampError ex)
                    { throw new SwExportFailure("verify_failed", "the reopened updated stamp is invalid: " + ex.Message); }
                    string mismatch = SwExporter.IndependentInputMismatch(doc.GetEquationMgr(), plan, stamp.VariableRenames);
                    if (mismatch != null)
                        throw new SwExportFailure("verify_failed", "the reopened update changed an independent input: " + mismatch);
                }
            }
            finally
            {
                // The reopened document is closed by the title captured before the try, whether
                // verification passes or throws.
                SwCom.Call(() => _session.Sw.CloseDoc(title), "CloseDoc(update verify)", _options.Log);
            }
        }

        private void Publish(string target)
        {
            // One more look before anything reaches the original: a save that
            // landed during the verify (windows are short, not zero) must
            // never be clobbered. Bytes and last-write time both still match
            // the pre-update values, and the write permission is re-read now.
            DateTime lastWriteNow = File.GetLastWriteTimeUtc(target);
            // Both the last-write time and the hash must equal the values captured at the start.
            // Either one moving refuses the publish.
            if (lastWriteNow != _originalLastWriteUtc)
                throw new SwExportFailure("file_changed_during_update",
                    "the target's last-write time moved during the update (" +
                    _originalLastWriteUtc.ToString("o") + " -> " + lastWriteNow.ToString("o") +
                    "); the file was saved by someone else - not clobbering it");
            // The bytes are hashed again even when the time matches, because a write can leave the
            // last-write time unchanged.
            if (!string.Equals(SwIntake.Sha256OfFile(target), _originalSha256, StringComparison.Ordinal))
                throw new SwExportFailure("file_changed_during_update",
                    "the target's bytes changed during the update; re-export it and try again");
            // Write access is checked just before the replace, not at the start of the run.
            RequireWritable(target);
            // Replace within the target's own directory so the swap is one
            // same-volume move.
            string tempPath = Path.Combine(Path.GetDirectoryName(target),
                ".cad-m6-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.Copy(_workingPath, tempPath, overwrite: false);
                // File.Replace swaps the temp file's content into the target and consumes the temp
                // file. With a null backup name, no copy of the old target is left beside it.
                File.Replace(tempPath, target, destinationBackupFileName: null);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new SwExportFailure("target_locked",
                    "the updated part could not replace " + target + " (" + ex.Message + "); the original is unchanged");
            }
            finally
            {
                // On success the temp file is already gone. On failure it is removed here, so no
                // temp file stays next to the target.
                TryDelete(tempPath);
            }
            // The size and hash are read back from the published target itself, and the hash is
            // prefixed "sha256:".
            _report.SavedBytes = new FileInfo(target).Length;
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var stream = File.OpenRead(target))
                _report.SavedSha256 = "sha256:" + SwExporter.ConvertToHex(sha.ComputeHash(stream));
            _options.Log("published update over " + target + " (" + _report.SavedSha256 + ")");
        }

        private void CloseWorkingDocument()
        {
            // This is safe to call twice: ReopenAndVerify and Run's finally both call it, and the
            // second call finds _doc null.
            if (_doc == null) return;
            try
            {
                // The title captured at open is preferred; GetTitle is called only when none was
                // stored.
                string title = _docTitle ?? _doc.GetTitle();
                SwCom.Call(() => _session.Sw.CloseDoc(title), "CloseDoc(update working)", _options.Log);
            }
            catch (Exception ex) { _options.Log("working-copy close failed: " + ex.Message); }
            _doc = null;
            _docTitle = null;
        }

        /// <summary>
        /// Every check is both appended to the report and logged, whether it passed or failed.
        /// </summary>
        private void Check(string name, bool passed, string detail)
        {
            _report.Checks.Add(new UpdateCheck { Check = name, Passed = passed, Detail = detail });
            _options.Log("precondition " + name + ": " + (passed ? "ok" : "FAILED") + " - " + detail);
        }

        // A file another process holds open reports writable-looking
        // attributes but refuses the final replacement; check access rights
        // directly so that case is refused before the replacement.
        private static void RequireWritable(string target)
        {
            SwFileRefusal refusal = SwFileChecks.Unwritable(target, "the file cannot be written");
            if (refusal != null) throw new SwExportFailure(refusal.ErrorKind, refusal.Detail);
        }

        private static void TryDelete(string path)
        {
            // Deletion failures are ignored; callers copy with overwrite or use fresh names, so a
            // leftover file does no harm.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        private sealed class ChamferBaseline
        {
            public StampBinding Binding;
            public string Name;
            public List<string> ReachedBy;
            /// <summary>
            /// Radians per edge in edge-selection order; null when the fillet definition could not
            /// be read.
            /// </summary>
            public double[] BeforeRad;
        }
    }
}
