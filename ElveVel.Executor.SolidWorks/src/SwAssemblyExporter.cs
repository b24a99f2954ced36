/*
 * Exports an assembly build plan into native SolidWorks part and assembly documents and returns
 * one report describing the run. Run creates the report, calls RunCore and turns any failure into
 * an error kind and detail on the report. RunCore starts a shared session and registers every
 * component by name. It then exports each part definition, either through a nested part exporter
 * on the same session or from a baked asset, and then each subassembly definition depth-first.
 * Finally it builds, hashes and verifies the top assembly. _definitionFiles makes each definition
 * export once, _assembly collects report rows across all phases, and a non-null ErrorKind on
 * _report stops the remaining phases.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    public sealed partial class SwAssemblyExporter
    {
        private const string AssemblyTemplate = "C:\\ProgramData\\SOLIDWORKS\\SOLIDWORKS 2026\\templates\\Assembly.asmdot";
        /// <summary>
        /// Supplies SavePath, RunDir, BundleDir, SolidWorksExe and Log; nested part exports copy
        /// the executable and log from here.
        /// </summary>
        private readonly SwExportOptions _options;
        /// <summary>
        /// Created in RunCore and torn down in Run's finally block; nested part exporters receive
        /// this session instead of a new one.
        /// </summary>
        private SwSession _session;
        /// <summary>
        /// Replaced at the start of each Run. RunCore checks its ErrorKind between phases and
        /// returns early once it is set.
        /// </summary>
        private ExportReport _report;
        private readonly Action<string> _log;

        // RR3-60 — the assembly section of the report: parts, mates, placements and component patterns.
        private readonly AssemblyReport _assembly = new AssemblyReport();

        /// <summary>
        /// The Current*Rows views below compare each report row's Document against this value.
        /// </summary>
        private string _activeDefinition;
        /// <summary>
        /// Set by either catch block once it has sent a "failed" progress event, so Run does not
        /// send a second one after attribution.
        /// </summary>
        private bool _notifiedFailure;
        private const string HeldByFixedPlacement = "held_by_fixed_placement";

        // RR3-59/RR3-61 — a definition's exported document path, keyed by definition name, so every
        // occurrence of it in every assembly shares one file.
        private readonly Dictionary<string, string> _definitionFiles =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Read-only view of the definition-to-file map for code in the same assembly.
        /// </summary>
        internal IReadOnlyDictionary<string, string> ExportedDefinitions => _definitionFiles;

        // RR3-59 — component name -> its component, registered once before any part export.
        private readonly Dictionary<string, AssemblyComponent> _components =
            new Dictionary<string, AssemblyComponent>(StringComparer.OrdinalIgnoreCase);

        // RR3-63 — a subassembly definition's own lowered plan, keyed by definition name.
        private readonly Dictionary<string, ElveVel.Executor.Core.BuildPlan> _definitionPlans =
            new Dictionary<string, ElveVel.Executor.Core.BuildPlan>(StringComparer.Ordinal);

        private readonly Dictionary<string, Dictionary<string, string>> _definitionOccurrenceNames =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

        // RR3-61b/d/h/i — mate features grouped by their mate-group id.
        private readonly Dictionary<int, List<IFeature>> _groupMates =
            new Dictionary<int, List<IFeature>>();

        private readonly HashSet<string> _patternInstanceOccurrences =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, List<IFeature>> _mateFeatures =
            new Dictionary<string, List<IFeature>>(StringComparer.OrdinalIgnoreCase);

        // RR3-64 — SOURCE datum node id -> the native feature the exporter created for it.
        private readonly Dictionary<string, IFeature> _assemblyDatums =
            new Dictionary<string, IFeature>(StringComparer.OrdinalIgnoreCase);

        // RR3-64 — an axis datum's creation-time SKETCH line, kept separately from its feature.
        private readonly Dictionary<string, SketchSegment> _assemblyDatumLines =
            new Dictionary<string, SketchSegment>(StringComparer.OrdinalIgnoreCase);

        // RR3-64 — a point datum's creation-time 3DSketch point.
        private readonly Dictionary<string, ISketchPoint> _assemblyDatumPoints =
            new Dictionary<string, ISketchPoint>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<MateEntityRef, IComponent2> _nestedMateComponents =
            new Dictionary<MateEntityRef, IComponent2>();

        /// <summary>
        /// Re-evaluated on every enumeration, so the filter uses _activeDefinition as it is when
        /// enumerated, not when the property was first read.
        /// </summary>
        private IEnumerable<AssemblyMateReport> CurrentMateRows =>
            _assembly.Mates.Where(row => row.Document == _activeDefinition);
        private IEnumerable<AssemblyPlacementReport> CurrentPlacementRows =>
            _assembly.Placements.Where(row => row.Document == _activeDefinition);
        private IEnumerable<AssemblyComponentPatternReport> CurrentPatternRows =>
            _assembly.ComponentPatterns.Where(row => row.Document == _activeDefinition);

        private readonly List<string> _preloadedTitles = new List<string>();
        private IAssemblyDoc _assemblyDoc;
        private const double WidthPercentScale = 1.0;

        private const string CouplingMotionUnobservable = "coupling_motion_unobservable";
        private const string CouplingMotionMismatch = "coupling_motion_mismatch";
        private const double CouplingDragFloorDeg = 0.5;

        /// <summary>The coupling's reverse flag never reached SolidWorks.</summary>
        private const string CouplingReverseToggled = "coupling_reverse_toggled";

        /// <summary>The coupling's ratio never reached SolidWorks (or the two directions failed to diverge).</summary>
        private const string CouplingRatioSwapped = "coupling_ratio_swapped";

        /// <summary>Drive extent of the Sub Position round-trip probe.</summary>
        private const double CouplingProbeTurnDeg = 10.0;

        /// <summary>Playback frame rate of the Sub Position round-trip probe.</summary>
        private const int CouplingProbeFrameRate = 100;

        /// <summary>Player timeout of the Sub Position round-trip probe.</summary>
        private const double CouplingProbeSettleSeconds = 20.0;

        /// <summary>The throwaway motion study the probe synthesises.</summary>
        private object? _probeStudy;
        private object? _probeStudyManager;
        private string? _probeStudyName;

        /// <summary>The lowered plan being exported RIGHT NOW, at any nesting depth.</summary>
        private BuildPlan? _activePlan;

        /// <summary>Metres per source millimetre. Kept as an explicit fact rather than scattering unit
        /// policy through placement and import code.</summary>
        private const double MmToM = 0.001;

        /// <summary>
        /// Only stores the options and caches their Log delegate; no session starts until Run.
        /// </summary>
        public SwAssemblyExporter(SwExportOptions options)
        {
            _options = options;
            _log = options.Log;
        }

        /// <summary>
        /// Failures thrown by RunCore are caught and recorded on the returned report instead of
        /// propagating. The session is torn down whether the run succeeds or fails.
        /// </summary>
        public ExportReport Run(BuildPlan plan)
        {
            // Timing covers session start, every definition export, verification and teardown.
            Stopwatch stopwatch = Stopwatch.StartNew();
            // The plan's identity fields are copied before any work, so a failed run still reports
            // which plan, build and run it belonged to. ExecutorVersion comes from this assembly's
            // own version.
            _report = new ExportReport
            {
                PlanId = plan.PlanId,
                BuildId = plan.Source.BuildId,
                RunId = plan.Source.RunId,
                StructureDigest = plan.StructureDigest,
                LoweringVersion = plan.LoweringVersion,
                ParameterMode = plan.ParameterMode,
                ExpectedHistoryStatus = plan.ReportHints.HistoryStatus,
                DocumentName = plan.Document.Name,
                ExecutorVersion = typeof(SwAssemblyExporter).Assembly.GetName().Version.ToString()
            };
            try
            {
                Notify(ExportProgress.Of("start", "assembly plan " + plan.PlanId));
                RunCore(plan);
            }
            catch (SwExportFailure failure)
            {
                // Classify writes straight into the report's ErrorKind and ErrorDetail through out
                // parameters.
                SwWatchdog.Classify(failure, out _report.ErrorKind, out _report.ErrorDetail);
                Notify(ExportProgress.Of("failed", _report.ErrorKind + ": " + _report.ErrorDetail));
                _notifiedFailure = true;
            }
            catch (Exception ex)
            {
                // Both branches classify the exception onto the report. The progress message uses
                // the classified kind and detail only when the watchdog has fired; otherwise it
                // shows the raw exception message.
                SwWatchdog.Classify(ex, out _report.ErrorKind, out _report.ErrorDetail);
                Notify(ExportProgress.Of("failed", SwWatchdog.Fired != null
                    ? _report.ErrorKind + ": " + _report.ErrorDetail
                    : ex.Message));
                _notifiedFailure = true;
            }
            finally
            {
                // Null-conditional because a failure before the session was constructed, such as
                // creating the export directory, leaves _session null.
                _session?.Teardown();
            }

            // The watchdog can adjust ErrorKind and ErrorDetail by reference here. The done/failed
            // decision is therefore made after this call rather than inside the catch blocks.
            SwWatchdog.AttributeRecordedFailure(ref _report.ErrorKind, ref _report.ErrorDetail);
            // Three cases: no error sends "done"; an error already reported by a catch sends
            // nothing; an error set without an exception, such as one added by attribution, sends
            // "failed" once.
            if (_report.ErrorKind == null)
                Notify(ExportProgress.Of("done", "assembly export finished"));
            else if (!_notifiedFailure)
                Notify(ExportProgress.Of("failed", _report.ErrorKind + ": " + _report.ErrorDetail));

            stopwatch.Stop();
            // Recorded after teardown, so TotalMs includes session shutdown.
            _report.TotalMs = stopwatch.Elapsed.TotalMilliseconds;
            // Runs even after a failure and summarises whatever rows the phases managed to add.
            RecordStructureStatuses(plan);
            // Serialised last so the section includes rows from every phase.
            _report.AssemblySection = _assembly.ToJson();
            return _report;
        }

        /// <summary>
        /// Adds one status per structural element. A "flat" entry is added when the plan's history
        /// hint is not "full". Each subassembly row contributes its own history status. Mates map
        /// native or redundant to "full", fixed_placement or pattern_placement to "flat", and
        /// anything else to "failed". Patterns map native to "full" and otherwise to "flat".
        /// Example: hint "full", one "full" subassembly, a native mate, a fixed_placement mate and
        /// one non-native pattern gives full, full, flat, flat.
        /// </summary>
        private void RecordStructureStatuses(BuildPlan plan)
        {
            if (plan.ReportHints.HistoryStatus != "full")
                _report.AssemblyStructureStatuses.Add("flat");
            foreach (AssemblyPartReport part in _assembly.Parts)
            {
                if (part.Kind == "assembly")
                    _report.AssemblyStructureStatuses.Add(part.HistoryStatus);
            }
            foreach (AssemblyMateReport mate in _assembly.Mates)
            {
                _report.AssemblyStructureStatuses.Add(
                    mate.Outcome == "native" || mate.Outcome == "redundant" ? "full"
                    : mate.Outcome == "fixed_placement" || mate.Outcome == "pattern_placement" ? "flat"
                    : "failed");
            }
            foreach (AssemblyComponentPatternReport pattern in _assembly.ComponentPatterns)
                _report.AssemblyStructureStatuses.Add(pattern.Native ? "full" : "flat");
        }

        /// <summary>
        /// Parts are exported in one pass and subassemblies in a second, so every part file is
        /// already in _definitionFiles before any subassembly is built. A failed part throws and
        /// aborts the whole run. The ErrorKind checks catch errors that were recorded on the report
        /// without a throw.
        /// </summary>
        private void RunCore(BuildPlan plan)
        {
            // Made absolute so the working directory set below and every derived save path are
            // absolute.
            string exportRoot = Path.GetFullPath(_options.SavePath);
            Directory.CreateDirectory(exportRoot);
            Directory.CreateDirectory(_options.RunDir);

            _session = new SwSession(_options.RunDir, _options.SolidWorksExe, _log, null, null, null, null);
            _session.Start(300);
            _report.SolidWorksRevision = _session.Revision;
            _report.SolidWorksLicenseType = _session.LicenseType;
            foreach (string addIn in _session.AddInsLoaded)
                _report.AddInsLoaded.Add(addIn);
            SwCom.Call<bool>(() => _session.Sw.SetCurrentWorkingDirectory(exportRoot),
                "SetCurrentWorkingDirectory", _log, 6);

            // Registration runs first, so a component with neither sub-bundle nor asset fails
            // before any SolidWorks document is created.
            RegisterComponents(plan);
            foreach (AssemblyComponent component in plan.Components)
            {
                if (component.Kind == "part")
                    ExportPartDefinition(plan, component, exportRoot);
            }
            foreach (AssemblyComponent component in plan.Components)
            {
                if (component.Kind == "assembly")
                    ExportSubassemblyDefinition(component, exportRoot);
            }
            if (_report.ErrorKind != null)
                return;

            BuildTopAssembly(plan, exportRoot);
            if (_report.ErrorKind != null)
                return;

            // Rebuilt the same way as in BuildTopAssembly. FileInfo.Length throws
            // FileNotFoundException if the file was not written, and Run's general catch records
            // that failure.
            _assembly.SavedPath = Path.Combine(exportRoot, SafeName(plan.Document.Name) + ".sldasm");
            _assembly.SavedBytes = new FileInfo(_assembly.SavedPath).Length;
            // The digest covers the saved file's bytes and is stored as "sha256:" followed by its
            // hex form.
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(_assembly.SavedPath))
            {
                _assembly.SavedSha256 = "sha256:" + ToHex(sha.ComputeHash(stream));
            }
            // The top-level report mirrors the assembly section's saved path, hash and size.
            _report.SavedPath = _assembly.SavedPath;
            _report.SavedSha256 = _assembly.SavedSha256;
            _report.SavedBytes = _assembly.SavedBytes;

            Notify(ExportProgress.Of("verify", "Verifying the saved assembly"));
            // Size and hash are taken before verification, so they describe the file exactly as
            // the build saved it.
            ReopenRelocatedCopy(plan, exportRoot);
        }

        /// <summary>
        /// Names compare case-insensitively, so a later component with the same name overwrites the
        /// earlier entry. A component with neither Path nor Asset throws bundle_invalid.
        /// </summary>
        private void RegisterComponents(BuildPlan plan)
        {
            foreach (AssemblyComponent component in plan.Components)
            {
                _components[component.Name] = component;
                if (component.Path == null && component.Asset == null)
                    throw new SwExportFailure("bundle_invalid",
                        "component " + component.Name + " has neither a sub-bundle nor an asset");
            }
        }

        /// <summary>
        /// Does nothing for a name already exported. A component with a sub-bundle path runs a
        /// nested part exporter. If that fails verification and a final fallback asset exists, the
        /// part is rebuilt from the asset and recorded as baked. Any other failure records a failed
        /// row and then throws step_failed. A component with only an asset is built directly from
        /// it.
        /// </summary>
        private void ExportPartDefinition(BuildPlan parent, AssemblyComponent component, string exportRoot)
        {
            if (_definitionFiles.ContainsKey(component.Name))
                return;

            Notify(ExportProgress.Of("part", "exporting part " + component.Name));
            // Each part gets its own package folder and document under exportRoot/parts and its
            // own scratch run folder, all named by SafeName.
            string packageDir = Path.Combine(exportRoot, "parts", SafeName(component.Name));
            string savePath = Path.Combine(packageDir, SafeName(component.Name) + ".sldprt");
            string runDir = Path.Combine(_options.RunDir, "parts", SafeName(component.Name));
            Directory.CreateDirectory(packageDir);
            Directory.CreateDirectory(runDir);

            if (component.Path != null)
            {
                // Component paths are bundle-relative with forward slashes and are converted to
                // the platform separator here.
                string planPath = Path.Combine(_options.BundleDir,
                    component.Path.Replace('/', Path.DirectorySeparatorChar), "plan.json");
                if (!File.Exists(planPath))
                    throw new SwExportFailure("bundle_invalid", "part sub-bundle missing: " + planPath);

                BuildPlan subPlan = PlanLoader.LoadDocument(File.ReadAllText(planPath));
                PlanParameterMode.RequireSameMode(parent, subPlan);

                // Of the nested exporter's progress events, only "step" events are forwarded, so
                // its own start, done and failed events do not reach this exporter's listener.
                SwExporter exporter = new SwExporter(new SwExportOptions
                {
                    BundleDir = Path.GetDirectoryName(planPath),
                    SavePath = savePath,
                    RunDir = runDir,
                    SolidWorksExe = _options.SolidWorksExe,
                    Log = _log,
                    Progress = step =>
                    {
                        if (step.Phase == "step")
                            Notify(step);
                    }
                }, _session);
                ExportReport partReport = exporter.Run(subPlan);
                // The failed working document is closed before either the fallback rebuild or the
                // failure row and throw.
                if (partReport.ErrorKind != null)
                    exporter.CloseFailedWorkingDocument();

                // Only verify_failed is eligible for degrading to the baked asset; any other error
                // kind goes straight to a failed row.
                if (partReport.ErrorKind != null && partReport.ErrorKind == "verify_failed")
                {
                    string fallbackAsset = FinalFallbackAsset(component, subPlan);
                    if (fallbackAsset != null)
                    {
                        _log("degrading part " + component.Name + " to its baked asset after "
                             + partReport.ErrorKind + ": " + partReport.ErrorDetail);
                        // The copy keeps the name, kind and interfaces but drops Path, so
                        // BuildBakedPart imports the fallback asset, a path relative to the parent
                        // bundle.
                        AssemblyComponent bakedComponent = new AssemblyComponent
                        {
                            Name = component.Name,
                            Kind = component.Kind,
                            Path = null,
                            Asset = fallbackAsset,
                            Interfaces = component.Interfaces
                        };
                        // Passing the sub-plan's variables lets the baked part re-create its
                        // global variables.
                        BuildBakedPart(parent, bakedComponent, savePath, runDir, subPlan.Variables);

                        // SavedPath stays null when no file exists at the save path.
                        AssemblyPartReport bakedRow = new AssemblyPartReport
                        {
                            Name = component.Name,
                            Kind = "part",
                            SavedPath = File.Exists(savePath) ? savePath : null,
                            Outcome = "baked",
                            ErrorKind = partReport.ErrorKind,
                            HistoryStatus = "flat",
                            NativeWitnessPath = AssemblyWitness.CopyToPackage(
                                partReport.NativeWitnessPath, exportRoot, SafeName(component.Name))
                        };
                        // AnyRuntimeBake and StepBakedCount are applied after TakeFrom, so if it
                        // copies those fields, the fallback values still win.
                        bakedRow.TakeFrom(partReport);
                        bakedRow.AnyRuntimeBake = true;
                        bakedRow.StepBakedCount++;

                        // A synthetic step row records the fallback. Its index equals the number
                        // of recorded steps; with 12 steps it gets index 12, the next position.
                        JsonValue.Object stepRow = new JsonValue.Object();
                        stepRow.Add("index", new JsonValue.Number((double)partReport.Steps.Count, true, false));
                        stepRow.Add("op", new JsonValue.String("import_body"));
                        stepRow.Add("name", new JsonValue.String(component.Name + "_verify_fallback"));
                        stepRow.Add("outcome", new JsonValue.String("baked"));
                        stepRow.Add("reason", new JsonValue.String(
                            "assembly fallback after " + partReport.ErrorKind + ": " + partReport.ErrorDetail));
                        bakedRow.StepRows.Add(stepRow);

                        _assembly.Parts.Add(bakedRow);
                        _report.AnyRuntimeBake = true;
                        _report.AssemblyPartStatuses.Add("flat");
                        // Recorded here because the return skips the shared assignment at the end
                        // of the method.
                        _definitionFiles[component.Name] = savePath;
                        return;
                    }
                    // With no fallback asset, the failure continues into the failed row and the
                    // throw below.
                    _log("part " + component.Name + " failed verification and has no fallback asset to degrade to");
                }

                AssemblyPartReport row = new AssemblyPartReport
                {
                    Name = component.Name,
                    Kind = "part",
                    SavedPath = File.Exists(savePath) ? savePath : null,
                    Outcome = partReport.ErrorKind == null ? "native" : "failed",
                    ErrorKind = partReport.ErrorKind,
                    HistoryStatus = PartHistoryStatus(partReport)
                };
                row.TakeFrom(partReport);
                _assembly.Parts.Add(row);
                // OR-ed in, so one part that baked at runtime marks the whole report.
                _report.AnyRuntimeBake |= partReport.AnyRuntimeBake;
                _report.AssemblyPartStatuses.Add(row.HistoryStatus);
                // The row is added before the throw, so the failed part still appears in the
                // assembly section.
                if (partReport.ErrorKind != null)
                    throw new SwExportFailure("step_failed", "part " + component.Name + " failed: "
                        + partReport.ErrorKind + ": " + partReport.ErrorDetail);
            }
            else
            {
                // Asset-only components have no sub-plan and so no variables to re-create.
                BuildBakedPart(parent, component, savePath, runDir, null);
                _assembly.Parts.Add(new AssemblyPartReport
                {
                    Name = component.Name,
                    Kind = "part",
                    SavedPath = savePath,
                    Outcome = "baked",
                    HistoryStatus = "flat"
                });
                _report.AssemblyPartStatuses.Add("flat");
            }
            _definitionFiles[component.Name] = savePath;
        }

        /// <summary>
        /// Returns null when the policy picks no asset or the asset is not listed in the sub-plan's
        /// Assets by exact path. Otherwise it prefixes the component's path so the result resolves
        /// against the parent bundle. Example: path "parts/bracket" and asset "assets/final.step"
        /// give "parts/bracket/assets/final.step".
        /// </summary>
        private string FinalFallbackAsset(AssemblyComponent component, BuildPlan subPlan)
        {
            string asset = AssemblyFallbackPolicy.FinalCumulativeAsset(subPlan);
            if (asset == null || subPlan.Assets == null || !subPlan.Assets.Any(entry => entry.Path == asset))
                return null;
            return component.Path.Replace('\\', '/') + "/" + asset;
        }

        /// <summary>
        /// A missing asset file throws bundle_invalid before any document opens. The steps are:
        /// create a new part, import the asset with all bodies replaced, add interface features,
        /// add globals, write the stamp, save silently, close. A failed SaveAs3 throws save_failed,
        /// and in that case CloseQuietly is not reached.
        /// </summary>
        private void BuildBakedPart(BuildPlan parent, AssemblyComponent component, string savePath, string runDir,
            IList<PlanVariable> variables = null)
        {
            string assetPath = Path.Combine(_options.BundleDir, component.Asset.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(assetPath))
                throw new SwExportFailure("bundle_invalid", "baked part asset missing: " + assetPath);

            IModelDoc2 doc = NewPartDocument();
            SwDocContext ctx = new SwDocContext
            {
                Sw = _session.Sw,
                Doc = doc,
                Part = (IPartDoc)doc,
                Ext = doc.Extension,
                Fm = doc.FeatureManager,
                Skm = doc.SketchManager,
                Eq = doc.GetEquationMgr(),
                DocTitle = doc.GetTitle(),
                Measure = new SwMeasure(_session.Sw, _log),
                Log = _log
            };
            SwSketchBuilder sketches = new SwSketchBuilder(ctx);
            SwFeatureBuilder features = new SwFeatureBuilder(ctx, sketches);
            // The node id "component:<name>" is both the step's node and its only covered node.
            features.ImportBodies(assetPath, new PlanStep
            {
                Index = 0,
                NodeId = "component:" + component.Name,
                Name = component.Name,
                Op = "import_body",
                Definition = new ImportBodyDefinition { Asset = component.Asset, ReplacesAllBodies = true },
                CoveredNodeIds = new[] { "component:" + component.Name }
            });
            // One feature is created per interface feature, in plan order, after the import so
            // they sit on top of the imported bodies.
            foreach (AssemblyInterface face in component.Interfaces)
            {
                foreach (InterfaceFeature feature in face.Features)
                    CreateInterfaceFeature(features, feature);
            }
            if (variables != null && variables.Count > 0)
                CreateBakedGlobals(ctx, component.Name, variables);
            // The stamp is written before SaveAs3, so it is stored in the saved part.
            WriteAssemblyStampComponent(doc, component.Name, parent);

            int errs = 0;
            int warns = 0;
            object exportData = null;
            object advanced = null;
            if (!SwCom.Call<bool>(() => doc.Extension.SaveAs3(savePath,
                    (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)swSaveAsOptions_e.swSaveAsOptions_Silent,
                    exportData, advanced, ref errs, ref warns),
                "SaveAs3(baked part)", _log, 6))
            {
                throw new SwExportFailure("save_failed",
                    "baked part " + component.Name + " SaveAs3 failed (errors " + errs.ToString() + ")");
            }
            CloseQuietly(doc);
        }

        /// <summary>
        /// First tries to make angular equation units degrees. If that cannot be confirmed, every
        /// variable is written as its nominal numeric value instead of its equation. Each variable
        /// is added under its own name; if SolidWorks rejects it, the name is retried once with
        /// "_p" appended, adding more "p" until the name is unused. Example: "length" is rejected
        /// and "length_p" is taken, so it becomes "length_pp".
        /// </summary>
        private void CreateBakedGlobals(SwDocContext ctx, string partName, IList<PlanVariable> variables)
        {
            SwExporter.ConfigureAngularEquationUnits(ctx, false, _log);
            if (!ctx.AngularEquationsInDegrees)
                _log("baked part " + partName + ": derived globals kept at their nominal values because angular equation units could not be verified as degrees");

            Dictionary<string, string> renames = new Dictionary<string, string>();
            HashSet<string> taken = new HashSet<string>();
            foreach (PlanVariable variable in variables)
                taken.Add(variable.Name);

            int created = 0;
            foreach (PlanVariable variable in variables)
            {
                string name = variable.Name;
                int index;
                while (true)
                {
                    // The value form keeps up to 15 decimals in invariant culture; value 2.5 for w
                    // yields "w" = 2.5 with the name quoted. Only renames recorded before this
                    // variable are applied to its equation.
                    string equation = variable.Equation != null && ctx.AngularEquationsInDegrees
                        ? "\"" + name + "\" = " + RenameReferences(variable.Equation)
                        : "\"" + name + "\" = " + variable.Value.ToString("0.###############", CultureInfo.InvariantCulture);
                    index = SwCom.Call<int>(() => ctx.Eq.Add2(-1, equation, true), "Eq.Add2(baked " + name + ")", _log, 6);
                    // Stops on success, or after the one retry under a renamed name.
                    if (index >= 0 || name != variable.Name)
                        break;

                    string renamed = variable.Name + "_p";
                    while (taken.Contains(renamed))
                        renamed += "p";
                    taken.Add(renamed);
                    renames[variable.Name] = renamed;
                    _log("baked part " + partName + ": global variable '" + variable.Name
                         + "' rejected by SolidWorks (reserved name); renaming to '" + renamed + "'");
                    name = renamed;
                }
                // A variable that still fails is logged and left out of the created count, and the
                // remaining variables continue.
                if (index < 0)
                    _log("baked part " + partName + ": global variable '" + name + "' could not be re-created");
                else
                    created++;
            }
            // Equations are evaluated once, after every variable has been added.
            SwCom.Call<int>(() => ctx.Eq.EvaluateAll(), "EvaluateAll(baked variables)", _log, 6);
            _log("baked part " + partName + ": re-created " + created.ToString() + "/" + variables.Count.ToString()
                 + " global variable(s) (RR3-70 degrade policy)");

            // Matches only quoted names, so a name that is a substring of another unquoted name is
            // not rewritten.
            string RenameReferences(string text)
            {
                foreach (KeyValuePair<string, string> rename in renames)
                    text = text.Replace("\"" + rename.Key + "\"", "\"" + rename.Value + "\"");
                return text;
            }
        }

        /// <summary>
        /// Dispatches on Kind. An axis uses the frame's origin and Z direction, a plane uses the
        /// whole frame, and a point uses the origin. Any other kind, including an unrecognised one,
        /// becomes a coordinate system. Each step uses index 0 and node id "iface:&lt;name&gt;".
        /// </summary>
        private void CreateInterfaceFeature(SwFeatureBuilder features, InterfaceFeature feature)
        {
            if (feature.Kind == "axis")
            {
                RefAxisDefinition axis = new RefAxisDefinition
                {
                    Origin = ToVec3(FrameOrigin(feature.Frame)),
                    Direction = ToVec3(FrameZ(feature.Frame))
                };
                features.BuildRefAxis(new PlanStep
                {
                    Index = 0, NodeId = "iface:" + feature.Name, Name = feature.Name, Op = "ref_axis", Definition = axis
                }, axis);
                return;
            }
            if (feature.Kind == "plane")
            {
                RefPlaneDefinition plane = new RefPlaneDefinition { Frame = CoreFrameOf(feature.Frame), Offset = null };
                features.BuildRefPlane(new PlanStep
                {
                    Index = 0, NodeId = "iface:" + feature.Name, Name = feature.Name, Op = "ref_plane", Definition = plane
                }, plane, null);
                return;
            }
            if (feature.Kind == "point")
            {
                RefPointDefinition point = new RefPointDefinition { Point = ToVec3(FrameOrigin(feature.Frame)) };
                features.BuildRefPoint(new PlanStep
                {
                    Index = 0, NodeId = "iface:" + feature.Name, Name = feature.Name, Op = "ref_point", Definition = point
                }, point);
                return;
            }
            CoordinateSystemDefinition frame = new CoordinateSystemDefinition { Frame = CoreFrameOf(feature.Frame) };
            features.BuildCoordinateSystem(new PlanStep
            {
                Index = 0, NodeId = "iface:" + feature.Name, Name = feature.Name, Op = "coordinate_system", Definition = frame
            }, frame);
        }

        /// <summary>
        /// Takes the combined status the part report computes and discards its three out values.
        /// </summary>
        private static string PartHistoryStatus(ExportReport report) =>
            report.ResultingHistoryStatus(out _, out _, out _);

        /// <summary>
        /// Depth-first: nested subassemblies export before this one, so their files are recorded
        /// before this document is built. A name already exported returns at once. The parameter
        /// mode is checked against the top-level report's mode, and the loaded plan is stored in
        /// _definitionPlans.
        /// </summary>
        private void ExportSubassemblyDefinition(AssemblyComponent component, string exportRoot)
        {
            if (_definitionFiles.ContainsKey(component.Name))
                return;

            string planPath = Path.Combine(_options.BundleDir,
                component.Path.Replace('/', Path.DirectorySeparatorChar), "plan.json");
            if (!File.Exists(planPath))
                throw new SwExportFailure("bundle_invalid", "subassembly plan missing: " + planPath);

            BuildPlan subPlan = PlanLoader.LoadDocument(File.ReadAllText(planPath));
            PlanParameterMode.RequireSameMode(_report.ParameterMode, subPlan);
            _definitionPlans[component.Name] = subPlan;

            foreach (AssemblyComponent child in subPlan.Components)
            {
                if (child.Kind == "assembly")
                    ExportSubassemblyDefinition(child, exportRoot);
            }

            Notify(ExportProgress.Of("part", "exporting subassembly " + component.Name));
            string packageDir = Path.Combine(exportRoot, "subassemblies", SafeName(component.Name));
            string savePath = Path.Combine(packageDir, SafeName(component.Name) + ".sldasm");
            string runDir = Path.Combine(_options.RunDir, "subassemblies", SafeName(component.Name));
            Directory.CreateDirectory(packageDir);
            Directory.CreateDirectory(runDir);

            // A plan with no mate or component_pattern step is built with fixed placements and
            // recorded with outcome "fixed_placement".
            bool fixedOnly = !subPlan.Steps.Any(step => step.Op == "mate" || step.Op == "component_pattern");
            BuildAssemblyDocument(subPlan, savePath, runDir, fixedOnly, component.Name);

            // A scratch report that exists only to combine statuses. Child definitions already in
            // _assembly.Parts contribute their history statuses, found by first exact-case name
            // match.
            ExportReport statuses = new ExportReport();
            foreach (AssemblyComponent definition in subPlan.Components)
            {
                AssemblyPartReport part = _assembly.Parts.FirstOrDefault(p => p.Name == definition.Name);
                if (part != null)
                    statuses.AssemblyPartStatuses.Add(part.HistoryStatus);
            }
            // A "flat" entry is added for a fixed-only plan or for a plan whose history hint is
            // not "full".
            if (fixedOnly || subPlan.ReportHints.HistoryStatus != "full")
                statuses.AssemblyStructureStatuses.Add("flat");
            // Read right after this definition's document is built. Unlike the top-level summary,
            // a non-native mate counts as "flat" here, not "failed".
            foreach (AssemblyMateReport mate in CurrentMateRows)
                statuses.AssemblyStructureStatuses.Add(mate.Outcome == "native" || mate.Outcome == "redundant" ? "full" : "flat");
            foreach (AssemblyComponentPatternReport pattern in CurrentPatternRows)
                statuses.AssemblyStructureStatuses.Add(pattern.Native ? "full" : "flat");

            _assembly.Parts.Add(new AssemblyPartReport
            {
                Name = component.Name,
                Kind = "assembly",
                SavedPath = savePath,
                Outcome = fixedOnly ? "fixed_placement" : "native",
                HistoryStatus = statuses.ResultingHistoryStatus(out _, out _, out _)
            });
            _definitionFiles[component.Name] = savePath;
        }

        /// <summary>
        /// The top assembly is never fixed-only and has no definition name. SavedPath is set only
        /// when building it left no error on the report.
        /// </summary>
        private void BuildTopAssembly(BuildPlan plan, string exportRoot)
        {
            string savePath = Path.Combine(exportRoot, SafeName(plan.Document.Name) + ".sldasm");
            BuildAssemblyDocument(plan, savePath, _options.RunDir, false, null);
            if (_report.ErrorKind != null)
                return;
            _assembly.SavedPath = savePath;
        }
    }
}
