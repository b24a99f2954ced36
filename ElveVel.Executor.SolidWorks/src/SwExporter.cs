/*
 * Executes a validated build plan step by step in a SolidWorks session and fills an ExportReport.
 * Run wraps RunCore. RunCore hashes the bundle assets, starts or borrows a session, builds
 * inserted source Parts through nested exporters, and opens a new or appended working document. It
 * then creates global variables and runs each step through Execute and VerifyNativeStep. A failing
 * or diverging step is rolled back to a feature-name snapshot and then retried by alternates,
 * replaced by a baked fallback, or skipped, depending on its op. Finish stamps, saves to a staging
 * path, reopens and re-verifies before publishing. _ctx, _stepStates and _currentRecord are shared
 * across these phases, so this call order matters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    /// <summary>Runs a validated build plan on a live SolidWorks session and produces an
    /// export report: per-step checkpoint results, runtime-fallback decisions, the reopened
    /// file's findings, and — only when everything verified — a published native file.</summary>
    public sealed class SwExporter
    {
        /// <summary>
        /// Fixed template path that NewDocument tries first. When this file is absent, the user's
        /// default-part-template preference is read instead, and that preference itself is left
        /// unchanged.
        /// </summary>
        private const string PartTemplate = @"C:\ProgramData\SOLIDWORKS\SOLIDWORKS 2026\templates\Part.prtdot";

        /// <summary>
        /// Value written to the equation manager's AngularEquationUnits property.
        /// ConfigureAngularEquationUnits also treats a read-back equal to this number, as text, as
        /// meaning the angles are in degrees.
        /// </summary>
        private const int AngularEquationUnitsDegrees = 1;

        /// <summary>
        /// TransformType assigned to move/copy body feature data when a rotation is needed. The
        /// feature is first inserted as a plain move and then redefined with this type.
        /// </summary>
        private const int MoveCopyBodyRotate = 2;

        /// <summary>
        /// Custom property name that WriteStamp uses to store the compact JSON provenance stamp,
        /// and that ReadStampOf reads back after the reopen.
        /// </summary>
        public const string StampPropertyName = "elvevel_provenance";

        private readonly SwExportOptions _options;
        /// <summary>
        /// Session handed in by a parent exporter. When it is set, RunCore uses it instead of
        /// creating one, and Run leaves it running.
        /// </summary>
        private readonly SwSession _sharedSession;
        /// <summary>
        /// Session this run actually uses: either the shared one or one that RunCore created and
        /// started.
        /// </summary>
        private SwSession _session;
        /// <summary>
        /// Document context shared with the sketch and feature builders.
        /// VerifyReopenedCosmeticThreads points its Doc at the reopened document for a while and
        /// then restores it.
        /// </summary>
        private SwDocContext _ctx;
        private SwSketchBuilder _sketchBuilder;
        private SwFeatureBuilder _features;
        /// <summary>
        /// Report created by Run and filled by every phase. A non-null ErrorKind marks the run as
        /// failed even when no exception was thrown.
        /// </summary>
        private ExportReport _report;
        /// <summary>
        /// Staging path inside the run directory. The working document is bound to it, saved there,
        /// reopened from there, and only then copied to the requested path.
        /// </summary>
        private string _tempPath;

        /// <summary>True while the working document is open in the session: between its
        /// creation and the close after reopen verification. The failure path closes it
        /// only when it is still open.</summary>
        private bool _workingDocumentOpen;
        /// <summary>
        /// Handle to the current working document: first the built document, then the reopened file
        /// during verification. It is cleared each time that document is closed.
        /// </summary>
        private IModelDoc2 _workingDocument;
        /// <summary>
        /// Profile files written beside the save path for weldments and threads. They are discarded
        /// when the run fails without publishing.
        /// </summary>
        private SwWeldmentProfiles _profiles;
        /// <summary>
        /// Set once a failure progress event has been sent, so Run does not announce the same
        /// failure a second time.
        /// </summary>
        private bool _notifiedFailure;
        /// <summary>
        /// Definition of the existing_document first step when the plan appends to the user's part.
        /// When it is non-null, equation pruning is limited to this run's own features, the view
        /// fit is skipped, and the angular unit setting is kept.
        /// </summary>
        private ExistingDocumentDefinition _appendBase;
        /// <summary>
        /// Last-write time of the source file, taken before it is copied. An in-place publish
        /// compares it again to detect edits made while the run was working.
        /// </summary>
        private DateTime _appendSourceLastWriteUtc;
        /// <summary>
        /// Plan being executed. Alternates, fallbacks and the thread-profile resolver use it to
        /// reach tolerances and the asset table.
        /// </summary>
        private BuildPlan _currentPlan;
        /// <summary>
        /// Number of datum steps degraded to skipped. Once it is non-zero, later step failures and
        /// divergences are logged and tolerated instead of aborting, and the final checkpoint
        /// decides the outcome.
        /// </summary>
        private int _degradedDatumSteps;
        /// <summary>
        /// Record of the step that is currently executing. The builder callbacks RecordProbe,
        /// RecordBinding and RecordNote write into it.
        /// </summary>
        private StepRecord _currentRecord;

        /// <summary>Copies the qualified datum-skeleton seed into this run's working space.
        /// The bytes are a resource compiled into the executor, not a file beside the
        /// executable; the sha256 pin guards the copy.</summary>
        internal string DatumSeed()
        {
            // The seed is copied into a folder under the run directory, so each run directory
            // holds its own copy.
            var directory = Path.Combine(_options.RunDir, "native-datum-templates");
            Directory.CreateDirectory(directory);
            var local = Path.Combine(directory, "DatumSkeleton.v1.sldlfp");
            // An existing copy is reused without being rewritten. It still goes through the digest
            // check below, so a changed file is refused.
            if (!File.Exists(local))
            {
                // FileMode.CreateNew fails if the file exists instead of overwriting it.
                using (var resource = typeof(SwExporter).Assembly.GetManifestResourceStream(
                    "ElveVel.Native.DatumSkeleton.v1.sldlfp"))
                using (var output = new FileStream(local, FileMode.CreateNew,
                    FileAccess.Write, FileShare.Read))
                {
                    if (resource == null) throw new SwStepFailure("sw_datum_template_resource_missing");
                    resource.CopyTo(output);
                }
            }
            // The digest comparison runs on every call, whether the file was just written or was
            // already there. A mismatch fails the current step.
            if (SwIntake.Sha256OfFile(local) !=
                "sha256:bc5260220102976da3c45f9a95d17e0b2a944e237acb69210e440ad6ca01c26c")
                throw new SwStepFailure("sw_datum_template_resource_mismatch");
            return local;
        }

        /// <summary>Materializes every native part below inserted parts, bounded and cycle-checked.</summary>
        private void BuildPartSources(BuildPlan plan)
        {
            // SourceDepth grows by one for each nested exporter. Stopping at 32 bounds the
            // recursion. A Part that inserts itself, directly or indirectly, is stopped here too,
            // because a source is added to BuiltPartSources only after its own run finishes.
            if (_options.SourceDepth >= 32)
                throw new SwExportFailure("bundle_invalid",
                    "Part source closure exceeds 32 documents or contains a cycle");
            // This dictionary and PartSourceNames are created once at the top level and then
            // passed by reference to every nested exporter. All levels therefore share one cache
            // keyed by graph digest and one name allocator.
            if (_options.BuiltPartSources == null)
                _options.BuiltPartSources = new Dictionary<string, ExportReport>();
            // Source Parts are written beside the save path unless a parent already chose a root.
            // This keeps every nesting level in a single directory.
            var sourceDirectory = _options.SourceDocumentRoot ?? Path.GetDirectoryName(_options.SavePath);
            if (_options.PartSourceNames == null)
            {
                // Names already taken are reserved: the top-level save file and every existing
                // entry in the source directory. Allocated source names therefore do not collide
                // with files that are already there.
                var used = new List<string> { Path.GetFileName(_options.SavePath) };
                if (Directory.Exists(sourceDirectory))
                    used.AddRange(Directory.EnumerateFileSystemEntries(sourceDirectory)
                        .Select(Path.GetFileName));
                _options.PartSourceNames = new PartSourceNames(used);
            }
            // Each insert_part step names a source bundle. A bundle already materialized for this
            // plan is skipped, so two inserts of the same source share one file.
            foreach (var definition in plan.Steps.Select(s => s.Definition).OfType<InsertPartDefinition>())
            {
                if (_partSources.ContainsKey(definition.SourceBundle)) continue;
                // Bundle paths in the plan use forward slashes. They are converted to the local
                // separator before being combined with BundleDir.
                var bundle = Path.Combine(_options.BundleDir, definition.SourceBundle.Replace('/', Path.DirectorySeparatorChar));
                var child = PlanLoader.LoadDocument(File.ReadAllText(Path.Combine(bundle, "plan.json")));
                // Parent and child plans must use the same parameter mode before the child is
                // accepted.
                PlanParameterMode.RequireSameMode(plan, child);
                // The child plan must be a Part and its graph digest must equal the one pinned in
                // the insert step. Its final checkpoint must also expect exactly one solid,
                // because the derived body is later looked up as a single body.
                if (child.Document.Kind != "part" || child.Source.GraphDigest != definition.SourceGraphDigest ||
                    child.FinalCheckpoint == null || child.FinalCheckpoint.SolidCount != 1)
                    throw new SwExportFailure("bundle_invalid",
                        "associative source must be the pinned single-solid Part");
                ExportReport childReport;
                // A source with the same graph digest may already have been built elsewhere in the
                // tree, for example by a sibling Part. In that case its saved path and report are
                // linked without building it again.
                if (_options.BuiltPartSources.TryGetValue(definition.SourceGraphDigest, out childReport))
                {
                    _partSources.Add(definition.SourceBundle, childReport.SavedPath);
                    _report.AssemblyPartStatuses.Add(
                        childReport.ResultingHistoryStatus(out _, out _, out _));
                    _report.SourceDocuments.Add(childReport.ToJson());
                    continue;
                }
                // The nested exporter borrows this session through the two-argument constructor,
                // so it neither starts nor tears down SolidWorks. It gets its own run directory
                // under this one, derived from the bundle path.
                Directory.CreateDirectory(sourceDirectory);
                var saved = Path.Combine(sourceDirectory,
                    _options.PartSourceNames.Allocate(definition.SourceGraphDigest, child.Document.Name));
                var sub = new SwExporter(new SwExportOptions
                {
                    BundleDir = bundle,
                    SavePath = saved,
                    RunDir = Path.Combine(_options.RunDir,
                        definition.SourceBundle.Replace('/', Path.DirectorySeparatorChar)),
                    Log = _options.Log,
                    SolidWorksExe = _options.SolidWorksExe,
                    SourceDepth = _options.SourceDepth + 1,
                    SourceDocumentRoot = sourceDirectory,
                    BuiltPartSources = _options.BuiltPartSources,
                    PartSourceNames = _options.PartSourceNames
                }, _session);
                // The child runs to completion, including its save, close, reopen and publish,
                // before this parent creates its own working document.
                var childSubtree = sub.Run(child);
                // A failed child can leave its working document open. It is closed here before the
                // whole export aborts, so the shared session does not carry a stray document.
                if (childSubtree.ErrorKind != null)
                {
                    sub.CloseFailedWorkingDocument();
                    throw new SwExportFailure("step_failed",
                        "source Part failed: " + childSubtree.ErrorKind + ": " + childSubtree.ErrorDetail);
                }
                // The child's native, baked and refused counts are read out, but this report keeps
                // only the resulting status string.
                int native, bakeds, refused;
                _report.AssemblyPartStatuses.Add(childSubtree.ResultingHistoryStatus(out native, out bakeds, out refused));
                _report.AnyRuntimeBake |= childSubtree.AnyRuntimeBake;
                _report.SourceDocuments.Add(childSubtree.ToJson());
                // Only children that succeeded are cached, so a later insert with the same digest
                // reuses a file that passed verification.
                _options.BuiltPartSources.Add(definition.SourceGraphDigest, childSubtree);
                _partSources.Add(definition.SourceBundle, saved);
            }
        }

        private IBody2 InsertedBody(Feature producer)
        {
            // Scans every solid body and keeps the ones whose own feature list contains the
            // producing feature. Features are compared by SolidWorks identity (IsSame), not by COM
            // reference equality.
            var matches = SwCom.Objs(_ctx.Part.GetBodies2((int)swBodyType_e.swSolidBody, false))
                .OfType<IBody2>().Where(body => SwCom.Objs(body.GetFeatures())
                    .Any(feature => _ctx.Sw.IsSame(feature, producer) == 1)).ToArray();
            // Zero matches and several matches both fail. The move features select their body
            // through this lookup, so a split or merged result cannot be placed.
            if (matches.Length != 1)
                throw new SwStepFailure("inserted Part no longer owns exactly one native body; refusing ambiguous placement");
            return matches[0];
        }

        private Feature MoveInsertedBody(Feature producer, double[] values, bool rotation, string name)
        {
            // Selection is cleared first, and the body is then selected alone with mark 1 so it is
            // the only input to the move/copy insert.
            _ctx.Doc.ClearSelection2(true);
            var mark = ((SelectionMgr)_ctx.Doc.SelectionManager).CreateSelectData();
            mark.Mark = 1;
            if (!InsertedBody(producer).Select2(false, mark))
                throw new SwStepFailure("inserted body selection failed");
            // For a translation, the first three values are offsets in metres. For a rotation, the
            // insert is made with zero offsets and then redefined below, because the angles are
            // set through the feature data instead.
            var feature = _ctx.Fm.InsertMoveCopyBody2(
                rotation ? 0 : values[0], rotation ? 0 : values[1], rotation ? 0 : values[2],
                0, 0, 0, 0, 0, 0, rotation ? 0.01 : 0, false, 1);
            if (feature == null) throw new SwStepFailure("InsertMoveCopyBody2 returned null");
            // The feature is renamed straight away, so the folder logic and the stamp refer to a
            // stable name derived from the plan.
            feature.Name = name;
            if (rotation)
            {
                // AccessSelections must succeed before the data can be modified. The finally block
                // releases the access only when ModifyDefinition did not succeed, so a failure
                // does not leave the feature in edit access.
                var data = (IMoveCopyBodyFeatureData)feature.GetDefinition();
                if (!data.AccessSelections(_ctx.Doc, null)) throw new SwStepFailure("rotation selection access failed");
                bool modified = false;
                try
                {
                    data.TransformType = MoveCopyBodyRotate;
                    // The three values are the Euler angles from BodyPlacement.EulerXYZ, and the
                    // rotation is about the model origin. It is applied before any separate
                    // translation feature.
                    data.TransformX = values[0]; data.TransformY = values[1]; data.TransformZ = values[2];
                    data.RotationOriginX = 0; data.RotationOriginY = 0; data.RotationOriginZ = 0;
                    modified = feature.ModifyDefinition(data, _ctx.Doc, null);
                    if (!modified) throw new SwStepFailure("rotation ModifyDefinition returned false");
                }
                finally { if (!modified) data.ReleaseSelectionAccess(); }
            }
            // Rebuilding makes the moved body visible to the next InsertedBody lookup and to later
            // measurement.
            _ctx.Doc.ForceRebuild3(false);
            return feature;
        }

        private List<Feature> BuildInsertedPart(PlanStep step, InsertPartDefinition definition)
        {
            // The path comes from BuildPartSources, which has already built and published this
            // source. A bundle that is not in the dictionary makes the indexer throw.
            var sourcePath = _partSources[definition.SourceBundle];
            _ctx.Doc.ClearSelection2(true);
            // Inserts the source file as a derived part using its configuration named "Default".
            var feature = _ctx.Part.InsertPart3(sourcePath, 1, "Default");
            if (feature == null) throw new SwStepFailure("InsertPart3 returned null");
            var data = feature.GetDefinition() as IDerivedPartFeatureData;
            // The derived feature's recorded path and the source path are both normalized to full
            // paths and compared case-insensitively. This proves the association points at the
            // file that was just built.
            if (data == null || !string.Equals(Path.GetFullPath(data.PathName), Path.GetFullPath(sourcePath), StringComparison.OrdinalIgnoreCase))
                throw new SwStepFailure("inserted Part source association did not read back");
            _ctx.Doc.ForceRebuild3(false);
            // Called only for its check: it throws unless the derived feature owns exactly one
            // solid body.
            InsertedBody(feature);
            var features = new List<Feature> { feature };
            var matrix = definition.Transform;
            // Transform is a row-major 4x4 matrix. Indices 4*i+j for i and j in 0..2 form the
            // rotation block, compared with the identity within 1e-9. Indices 3, 7 and 11 hold the
            // translation in millimetres.
            if (Enumerable.Range(0, 3).Any(i => Enumerable.Range(0, 3).Any(j => Math.Abs(matrix[4 * i + j] - (i == j ? 1 : 0)) > 1e-9)))
                features.Add(MoveInsertedBody(feature, BodyPlacement.EulerXYZ(matrix), true, step.Name + "_rotation"));
            // The translation becomes a second move feature after the rotation. Millimetres are
            // scaled to metres, so a 25 mm offset is passed as 0.025.
            if (new[] { matrix[3], matrix[7], matrix[11] }.Any(v => Math.Abs(v) > 1e-9))
                features.Add(MoveInsertedBody(feature, new[] { matrix[3] * .001, matrix[7] * .001, matrix[11] * .001 }, false, step.Name + "_translation"));
            // The instance folder name starts from the stem of the step name. If that name is
            // taken, -2, -3 and so on are tried in turn, so a second "Bracket" folder becomes
            // "Bracket-2".
            var baseName = PartSourceNames.Stem(step.Name);
            var folderName = baseName;
            for (int collision = 2; _ctx.Fm.IsNameUsed((int)swNameType_e.swFeatureName, folderName); collision++)
                folderName = baseName + "-" + collision.ToString(System.Globalization.CultureInfo.InvariantCulture);
            _ctx.Doc.ClearSelection2(true);
            // Every feature this step produced is selected and grouped into one containing folder:
            // the derived part and any rotation or translation move.
            foreach (var member in features)
                if (!member.Select2(true, 0)) throw new SwStepFailure("instance folder member selection failed");
            var folder = _ctx.Fm.InsertFeatureTreeFolder2((int)swFeatureTreeFolderType_e.swFeatureTreeFolder_Containing);
            _ctx.Doc.ClearSelection2(true);
            if (folder == null) throw new SwStepFailure("instance folder creation failed");
            folder.Name = folderName;
            // A name that does not read back exactly fails the step. Otherwise reopen verification
            // would look for a folder name that is not in the tree.
            if (folder.Name != folderName) throw new SwStepFailure("instance folder name did not read back: " + folderName);
            // Persistent references to the derived feature and to the folder are kept, so
            // VerifyInsertedPartLabels can resolve both in the reopened file.
            var persistedBody = _ctx.Ext.GetPersistReference3(feature) as byte[];
            var persistedFolder = _ctx.Ext.GetPersistReference3(folder) as byte[];
            if (persistedBody == null || persistedBody.Length == 0 || persistedFolder == null || persistedFolder.Length == 0)
                throw new SwStepFailure("inserted Part has no persistent reference for saved-label verification");
            _insertedPartLabels.Add(new InsertedPartLabel
            {
                Link = persistedBody,
                Folder = persistedFolder,
                Name = folderName,
                Source = Path.GetFullPath(sourcePath)
            });
            // The folder goes last in the list. Execute registers the first entry, the derived
            // feature, as the step's feature.
            features.Add(folder);
            return features;
        }

        private List<Feature> BuildBodyMotion(PlanStep step, BodyMotionDefinition definition)
        {
            // The feature builder decides which existing body moves, using the plan's tolerances.
            var body = _features.ResolveMotionBody(definition, step, _currentPlan.Tolerances);
            var matrix = definition.Transform;
            // A rotation is needed when any entry of the upper-left 3x3 block differs from the
            // identity by more than 1e-9.
            bool rotation = Enumerable.Range(0, 3).Any(i =>
                Enumerable.Range(0, 3).Any(j =>
                    Math.Abs(matrix[4 * i + j] - (i == j ? 1 : 0)) > 1e-9));
            _ctx.Doc.ClearSelection2(true);
            var mark = ((SelectionMgr)_ctx.Doc.SelectionManager).CreateSelectData();
            mark.Mark = 1;
            if (!body.Select2(false, mark)) throw new SwStepFailure("motion body selection failed");
            // copy_body passes true as the copy flag, which leaves the original body in place.
            // move_body passes false.
            bool copy = step.Op == "copy_body";
            // Without a rotation the feature carries the translation directly, in metres. With a
            // rotation it is inserted with zero offsets and redefined below.
            var feature = _ctx.Fm.InsertMoveCopyBody2(
                rotation ? 0 : matrix[3] * .001,
                rotation ? 0 : matrix[7] * .001,
                rotation ? 0 : matrix[11] * .001,
                0, 0, 0, 0, 0, 0, rotation ? .01 : 0, copy,
                1);
            if (feature == null) throw new SwStepFailure("InsertMoveCopyBody2 returned null for body motion");
            feature.Name = step.Name;
            if (rotation)
            {
                var euler = BodyPlacement.EulerXYZ(matrix);
                var data = (IMoveCopyBodyFeatureData)feature.GetDefinition();
                if (!data.AccessSelections(_ctx.Doc, null))
                    throw new SwStepFailure("motion selection access failed");
                bool modified = false;
                try
                {
                    data.TransformType = MoveCopyBodyRotate;
                    data.TransformX = euler[0];
                    data.TransformY = euler[1];
                    data.TransformZ = euler[2];
                    data.RotationOriginX = 0;
                    data.RotationOriginY = 0;
                    data.RotationOriginZ = 0;
                    modified = feature.ModifyDefinition(data, _ctx.Doc, null);
                    if (!modified)
                        throw new SwStepFailure("motion ModifyDefinition returned false");
                }
                finally
                {
                    if (!modified)
                        data.ReleaseSelectionAccess();
                }
            }
            _ctx.Doc.ForceRebuild3(false);
            var features = new List<Feature> { feature };
            // When the transform both rotates and translates, the translation goes into a second
            // move feature. That feature selects the body produced by the first one through
            // InsertedBody.
            if (rotation && new[] { matrix[3], matrix[7], matrix[11] }.Any(v => Math.Abs(v) > 1e-9))
                features.Add(MoveInsertedBody(feature,
                    new[] { matrix[3] * .001, matrix[7] * .001, matrix[11] * .001 },
                    false, step.Name + "_translation"));
            return features;
        }

        private void VerifyInsertedPartLabels(IModelDoc2 doc)
        {
            // Each label recorded by BuildInsertedPart is resolved in the reopened document
            // through its two persistent references.
            foreach (var expected in _insertedPartLabels)
            {
                int bodyErr;
                var body = doc.Extension.GetObjectByPersistReference3(expected.Link, out bodyErr) as Feature;
                var link = body?.GetDefinition() as IDerivedPartFeatureData;
                int folderErr;
                var folderFeature = doc.Extension.GetObjectByPersistReference3(expected.Folder, out folderErr) as Feature;
                var folderData = folderFeature?.GetSpecificFeature2() as FeatureFolder;
                // Folder membership is checked by SolidWorks identity, so a folder that survived
                // but no longer holds the derived feature is still caught.
                bool contains = body != null && folderData != null && SwCom.Objs(folderData.GetFeatures())
                    .Any(member => _session.Sw.IsSame(member, body) == 1);
                // Any of these marks the report verify_failed: a resolve error, a missing feature
                // or link, a different source path, a renamed folder, or a lost member. The loop
                // stops at the first bad label instead of throwing, so Finish can still close the
                // document.
                if (bodyErr != 0 || body == null || link == null || string.IsNullOrEmpty(link.PathName) ||
                    !string.Equals(Path.GetFullPath(link.PathName), expected.Source, StringComparison.OrdinalIgnoreCase) ||
                    folderErr != 0 || folderFeature == null || folderFeature.Name != expected.Name || !contains)
                {
                    _report.ErrorKind = "verify_failed";
                    _report.ErrorDetail = "reopened inserted Part lost its instance folder or source: " + expected.Name;
                    return;
                }
                _options.Log("reopened linked Part " + expected.Name + " -> " + Path.GetFileName(expected.Source));
            }
        }

        private void VerifyReopenedCosmeticThreads(IModelDoc2 doc, BuildPlan plan)
        {
            // The feature builder works through _ctx.Doc, so it is pointed at the reopened
            // document for the whole check and restored in the finally block.
            var preserved = _ctx.Doc;
            _ctx.Doc = doc;
            var part = (IPartDoc)doc;
            bool removedInvalid = false;
            try
            {
                // Datum features are registered again by name from the reopened tree. The feature
                // objects recorded earlier belong to the document that was closed.
                foreach (var state in _stepStates.Where(s => s.DatumFeatureName != null))
                    _features.RegisterStepFeature(state.Record.Index, (Feature)part.FeatureByName(state.DatumFeatureName));
                // Only cosmetic threads whose step ended native are verified. A skipped thread has
                // no feature to check.
                foreach (var state in _stepStates.Where(s =>
                    s.CosmeticFeatureName != null && s.Record.Outcome == StepOutcomeKind.Native))
                {
                    var feature = (Feature)part.FeatureByName(state.CosmeticFeatureName);
                    try
                    {
                        if (feature == null) throw new SwStepFailure("feature missing after reopen");
                        _features.VerifyCosmeticThread(feature,
                            (CosmeticThreadDefinition)plan.Steps[state.Record.Index].Definition);
                    }
                    catch (Exception failure) when (failure is SwStepFailure || failure is COMException)
                    {
                        // A thread that fails verification is deleted and its step downgraded to
                        // Skipped. If a feature with that name still exists after the delete, the
                        // export fails instead of publishing the invalid metadata.
                        if (feature != null) _features.DeleteFeature(feature);
                        if (part.FeatureByName(state.CosmeticFeatureName) != null)
                            throw new SwExportFailure("save_failed",
                                "could not remove invalid reopened Cosmetic Thread metadata");
                        state.Record.Outcome = StepOutcomeKind.Skipped;
                        state.Record.Reason = "Cosmetic Thread metadata failed reopen verification: "
                            + failure.Message;
                        state.Record.Bindings.Clear();
                        removedInvalid = true;
                    }
                }
                // With nothing removed, the reopened file is left untouched: no rebuild and no
                // save.
                if (!removedInvalid) return;
                doc.EditRebuild3();
                int saveErrors = 0, saveWarnings = 0;
                // The removal is saved in place to the staging file, so the file published later
                // matches the corrected document.
                if (!doc.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref saveErrors, ref saveWarnings))
                    throw new SwExportFailure("save_failed",
                        "could not save removal of invalid reopened Cosmetic Thread metadata");
            }
            finally { _ctx.Doc = preserved; }
        }

        public ExportReport Report { get { return _report; } }

        /// <summary>Failure-path cleanup: close the still-open working document so the next
        /// run is not hostage to an unclean document, and verify that it actually closed.</summary>
        internal void CloseFailedWorkingDocument()
        {
            // Nothing to do when no working document is open, either because none was created or
            // because Finish has already closed it.
            if (!_workingDocumentOpen) return;
            int before = _session.Sw.GetDocumentCount();
            var title = _workingDocument.GetTitle();
            SwCom.Call(() => _session.Sw.CloseDoc(title), "CloseDoc(failed part)", _options.Log, 6);
            // A drop in the open-document count is taken as proof that the document closed. An
            // unchanged count throws.
            if (_session.Sw.GetDocumentCount() >= before)
                throw new SwExportFailure("save_failed", "failed part document did not close: " + title);
            _workingDocumentOpen = false;
            _workingDocument = null;
            // Profiles written for this run are discarded only after the document that used them
            // has been closed.
            DiscardUnpublishedProfiles();
        }

        private void DiscardUnpublishedProfiles()
        {
            // Profiles are kept when the run succeeded or a file was published. With no profiles
            // or no report yet, there is nothing to discard.
            if (_profiles == null || _report == null || _report.ErrorKind == null
                || _report.SavedPath != null) return;
            _profiles.DiscardAll();
        }

        /// <summary>
        /// Used for a top-level run: _ownsSession keeps its true initializer, so RunCore creates
        /// and starts a session and Run tears it down.
        /// </summary>
        public SwExporter(SwExportOptions options)
        {
            _options = options;
        }

        /// <summary>
        /// Used by a parent exporter to share its running session. _ownsSession is set to false,
        /// overriding its initializer, so this exporter neither starts nor tears the session down.
        /// </summary>
        public SwExporter(SwExportOptions options, SwSession sharedSession)
        {
            _options = options;
            _sharedSession = sharedSession;
            _ownsSession = false;
        }

        /// <summary>
        /// Maps an insert step's source bundle path to the saved source Part file built for it.
        /// </summary>
        private readonly Dictionary<string, string> _partSources = new Dictionary<string, string>();
        /// <summary>
        /// Labels of inserted Parts, recorded while building and checked again in the reopened
        /// file.
        /// </summary>
        private readonly List<InsertedPartLabel> _insertedPartLabels = new List<InsertedPartLabel>();
        private sealed class InsertedPartLabel
        {
            public byte[] Link; public byte[] Folder; public string Name; public string Source;
        }
        private readonly bool _ownsSession = true;
        /// <summary>
        /// Maps a plan asset path to its hash-verified file in the bundle. It is filled in RunCore
        /// before any step runs and read by planned bakes, runtime fallbacks and thread profiles.
        /// </summary>
        private readonly Dictionary<string, string> _assetFiles = new Dictionary<string, string>();
        /// <summary>
        /// Maps an original variable name to the name SolidWorks accepted. CreateVariables fills it
        /// when a name is refused.
        /// </summary>
        private readonly Dictionary<string, string> _variableRenames = new Dictionary<string, string>();
        /// <summary>
        /// One entry per executed step, in plan order. Rollback, baking, diagnostics and the stamp
        /// all walk this list.
        /// </summary>
        private readonly List<StepState> _stepStates = new List<StepState>();

        private sealed class StepState
        {
            public StepRecord Record;
            /// <summary>
            /// Features this step created. They are deleted on rollback or bake and become stamp
            /// bindings when the run succeeds.
            /// </summary>
            public List<Feature> CreatedFeatures = new List<Feature>();
            /// <summary>
            /// Cosmetic thread features attached during the step. They are kept apart because they
            /// are removed through the builder's dedicated thread delete, not DeleteFeature.
            /// </summary>
            public List<Feature> ThreadFeatures = new List<Feature>();
            /// <summary>Marks a step whose features produce or replace bodies.</summary>
            public bool IsBodyFeature;
            /// <summary>The manifest asset a bake actually re-imported — from the plan's
            /// server decision (planned bake) or a runtime fallback.</summary>
            public string ImportedAsset;
            /// <summary>Name of the cosmetic thread feature, for reopen verification.</summary>
            public string CosmeticFeatureName;
            /// <summary>Name of the feature a ref_plane step built, for reopen verification.</summary>
            public string DatumFeatureName;
        }

        // ---- entry point -------------------------------------------------------

        public ExportReport Run(BuildPlan plan)
        {
            // Measures the whole run, including teardown, and is stored as TotalMs.
            var stepwatch = Stopwatch.StartNew();
            // The report is created before anything can fail, so even an early exception returns a
            // report carrying the plan's identity.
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
                ExecutorVersion = typeof(SwExporter).Assembly.GetName().Version.ToString()
            };

            try
            {
                Notify(ExportProgress.Of("start", "plan " + plan.PlanId + " with " + plan.Steps.Length + " step(s)"));
                RunCore(plan);
            }
            catch (SwExportFailure e)
            {
                // Classification fills ErrorKind and ErrorDetail from the exception. Only this
                // catch, for export failures, also tries a debug save of the document.
                SwWatchdog.Classify(e, out _report.ErrorKind, out _report.ErrorDetail);
                Notify(ExportProgress.Of("failed", _report.ErrorKind + ": " + _report.ErrorDetail));
                _notifiedFailure = true;
                TryDebugSave();
            }
            catch (Exception e)
            {
                SwWatchdog.Classify(e, out _report.ErrorKind, out _report.ErrorDetail);
                // For an unexpected exception the raw message is shown, unless the watchdog fired;
                // in that case the classified kind and detail are shown.
                Notify(ExportProgress.Of("failed", SwWatchdog.Fired != null
                    ? _report.ErrorKind + ": " + _report.ErrorDetail : e.Message));
                _notifiedFailure = true;
            }
            finally
            {
                // Only a session this exporter started is torn down; a shared one stays
                // alive for its owner.
                if (_session != null && _ownsSession)
                    _session.Teardown();
            }
            // Runs after teardown and lets the watchdog adjust the error fields by reference
            // before the final notification.
            SwWatchdog.AttributeRecordedFailure(ref _report.ErrorKind, ref _report.ErrorDetail);
            // Failures that Finish recorded without throwing also reach this point, so profile
            // cleanup covers both failure paths.
            DiscardUnpublishedProfiles();
            if (_report.ErrorKind == null) Notify(ExportProgress.Of("done", "export finished"));
            else if (!_notifiedFailure) Notify(ExportProgress.Of("failed", _report.ErrorKind + ": " + _report.ErrorDetail));
            stepwatch.Stop();
            _report.TotalMs = stepwatch.Elapsed.TotalMilliseconds;
            return _report;
        }

        private void RunCore(BuildPlan plan)
        {
            // Stored so builder callbacks, alternates and fallbacks can reach the plan's
            // tolerances and asset table.
            _currentPlan = plan;
            var log = _options.Log;
            // Every asset is hashed before the session starts, so a bundle with a missing or
            // altered file is refused before any document is touched.
            foreach (var asset in plan.Assets)
            {
                var full = Path.Combine(_options.BundleDir, asset.Path.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(full))
                    throw new SwExportFailure("bundle_invalid", "asset " + asset.Path + " is missing from the bundle");
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    using (var stream = File.OpenRead(full))
                    {
                        // The digest is "sha256:" followed by lower-case hex from ConvertToHex,
                        // compared ordinally with the plan's value.
                        var actual = "sha256:" + ConvertToHex(sha.ComputeHash(stream));
                        if (!string.Equals(actual, asset.Sha256, StringComparison.Ordinal))
                            throw new SwExportFailure("bundle_invalid", "asset " + asset.Path + " hash mismatch (got " + actual + ")");
                    }
                }
                _assetFiles[asset.Path] = full;
            }

            // A shared session from a parent is reused as it is. Otherwise a new session is
            // created and, because this exporter owns it, started below.
            _session = _sharedSession ?? new SwSession(_options.RunDir, _options.SolidWorksExe, log, null, null, null, null);
            if (_ownsSession) _session.Start(300);

            _report.SolidWorksRevision = _session.Revision;
            // Source Parts are built now, before this run creates its working document. Each
            // nested exporter therefore saves, closes and reopens its own file first.
            BuildPartSources(plan);
            _report.SolidWorksLicenseType = _session.LicenseType;
            foreach (var addIn in _session.AddInsLoaded) _report.AddInsLoaded.Add(addIn);

            Directory.CreateDirectory(_options.RunDir);
            // Profile files go in a "weldment profiles" folder beside the save path, with backups
            // under the run directory.
            _profiles = new SwWeldmentProfiles(
                Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_options.SavePath)), "weldment profiles"),
                Path.Combine(_options.RunDir, "weldment-profile-backups"), log);
            var stageDirectory = ExportStaging.NewStageDirectory(_options.RunDir);
            // The working file takes the save file's stem with a .sldprt extension in a fresh
            // stage directory. For example, a save path ending "Plate.SLDPRT" gives "Plate.sldprt"
            // in the stage folder.
            var tempPath = Path.Combine(stageDirectory,
                Path.GetFileNameWithoutExtension(_options.SavePath) + ".sldprt");
            _tempPath = tempPath;
            // The two paths are compared case-insensitively after normalization. Working on the
            // source path itself would make the user's file the active document.
            if (!string.IsNullOrEmpty(_options.SourcePath) && string.Equals(
                Path.GetFullPath(tempPath), Path.GetFullPath(_options.SourcePath), StringComparison.OrdinalIgnoreCase))
                throw new SwExportFailure("precondition", "the export workspace must be separate from the source file");

            // The plan decides the base document: a from-scratch plan opens a new template
            // document, a from-existing plan operates on a copy of the user's own file inside
            // the working space, so the source is never the active document.
            IModelDoc2 doc;
            // Only a first step whose op is existing_document selects the append path.
            if (plan.Steps.Length > 0 && plan.Steps[0].Op == "existing_document")
            {
                _appendBase = (ExistingDocumentDefinition)plan.Steps[0].Definition;
                _report.AppendBase = true;
                _report.AppendSourceFilename = _appendBase.SourceFilename;
                doc = OpenAppendWorkingCopy(plan, tempPath);
            }
            else
            {
                doc = NewDocument(_session.Sw);
                // Marked open before the title is adopted, so a failing SaveAs3 still lets
                // CloseFailedWorkingDocument close the new document.
                _workingDocument = doc;
                _workingDocumentOpen = true;
                int adoptErrs = 0, adoptWarns = 0;
                object adoptExp = null, adoptAdv = null;
                // SaveAs3 with copy=0 binds the active document to the final title (no file
                // is written until the end of the run), so no step ever references the
                // language-dependent template title "Part2".
                if (!SwCom.Call(() => doc.Extension.SaveAs3(tempPath, 0, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, adoptExp, adoptAdv, ref adoptErrs, ref adoptWarns), "SaveAs3(adopt title)", log, 6))
                    throw new SwExportFailure("document_create", "could not adopt the final document title (SaveAs3 errors " + adoptErrs + ")");
            }
            _workingDocument = doc;
            // The context captures the document's managers once, and every builder works through
            // these shared handles.
            _ctx = new SwDocContext
            {
                Sw = _session.Sw,
                Doc = doc,
                Part = (IPartDoc)doc,
                Ext = doc.Extension,
                Fm = doc.FeatureManager,
                Skm = doc.SketchManager,
                Eq = doc.GetEquationMgr(),
                DocTitle = doc.GetTitle(),
                Measure = new SwMeasure(_session.Sw, log),
                Log = log,
                ParameterMode = plan.ParameterMode
            };
            // Set again here because the append path opens its document without setting this flag.
            _workingDocumentOpen = true;
            // Builders call back into this exporter to match edges, record probes, bindings and
            // notes, and obtain seed files.
            _ctx.Exporter = this;
            _sketchBuilder = new SwSketchBuilder(_ctx);
            _features = new SwFeatureBuilder(_ctx, _sketchBuilder);

            // Angular equation text is degree-dependent: a new document is switched to
            // degrees, an appended user document keeps its own setting.
            if (plan.ParameterMode == "preserve")
                PinAngularEquationUnits();

            // Global variables exist before steps, so equation bindings can reference them.
            CreateVariables(plan);

            RunSteps(plan);

            // A run that inserted source Parts adds its own status after the children's: "hybrid"
            // when any step ended other than native, "full" otherwise.
            if (_report.SourceDocuments.Count > 0)
                _report.AssemblyPartStatuses.Add(_stepStates.Any(
                    s => s.Record.Outcome != StepOutcomeKind.Native) ? "hybrid" : "full");

            Finish(plan, doc);
        }

        private void PinAngularEquationUnits()
        {
            ConfigureAngularEquationUnits(_ctx, _appendBase != null, _options.Log);
        }

        internal static void ConfigureAngularEquationUnits(SwDocContext ctx, bool preserveUserSetting,
            Action<string> log)
        {
            object current;
            string readError;
            // An unreadable value becomes an "(unreadable: …)" text. That text never equals the
            // degrees value, so the flag below is then false.
            var before = SwLateBound.TryGet(ctx.Eq, "AngularEquationUnits",
                out current, out readError)
                ? Convert.ToString(current, CultureInfo.InvariantCulture)
                : "(unreadable: " + readError + ")";
            // AngularEquationsInDegrees decides whether CreateVariables may write equation text.
            // When it is false, only numeric values are written.
            ctx.AngularEquationsInDegrees = before == AngularEquationUnitsDegrees.ToString();
            // An appended user document keeps its own setting. The method only records the flag
            // and writes a log line.
            if (preserveUserSetting)
            {
                log("angular equation units left as the user's document has them (" + before
                    + "); new equation bindings " + (ctx.AngularEquationsInDegrees
                        ? "enabled" : "numeric-only"));
                return;
            }
            string error;
            // If the set fails, the flag keeps the value derived from the first read, and the run
            // continues.
            if (!SwLateBound.TrySet(ctx.Eq, "AngularEquationUnits",
                AngularEquationUnitsDegrees, out error))
            {
                log("angular equation units could not be set to degrees via "
                    + SwLateBound.Route(ctx.Eq) + " (template value " + before + "): " + error);
                return;
            }
            // The value is read back after setting, so the flag reflects what the document
            // actually holds rather than what was requested.
            var after = SwLateBound.TryGet(ctx.Eq, "AngularEquationUnits",
                out current, out readError)
                ? Convert.ToString(current, CultureInfo.InvariantCulture)
                : "(unreadable: " + readError + ")";
            ctx.AngularEquationsInDegrees = after == AngularEquationUnitsDegrees.ToString();
            log("angular equation units set to degrees (" + AngularEquationUnitsDegrees
                + ") via " + SwLateBound.Route(ctx.Eq) + ": template value " + before
                + ", now " + after);
        }

        // ---- environment -------------------------------------------------------

        /// <summary>Copies the pinned source to a working location and opens that copy; the
        /// source file itself is never activated, so it cannot end up locked for the user.
        /// The copy is then proven to be the body that was taken in and that the plan
        /// compiled from, and the rollback bar is moved to the end of the tree.</summary>
        private IModelDoc2 OpenAppendWorkingCopy(BuildPlan plan, string workingPath)
        {
            var log = _options.Log;
            if (string.IsNullOrEmpty(_options.SourcePath))
                throw new SwExportFailure("precondition", "this plan appends to the user's own part; sourcePath is required");
            var source = Path.GetFullPath(_options.SourcePath);
            // SwFileChecks decides whether this source may be appended to, given the save path,
            // the in-place option and the pinned intake hash. Any refusal aborts before anything
            // is copied.
            var refusal = SwFileChecks.AppendSource(source, _options.SavePath, _options.AppendInPlace, _appendBase.SourceSha256);
            if (refusal != null) throw new SwExportFailure(refusal.ErrorKind, refusal.Detail);
            var sourceSha = _appendBase.SourceSha256;
            // Taken before the copy, so an edit made to the source at any later point is caught by
            // Finish's in-place publish check.
            _appendSourceLastWriteUtc = File.GetLastWriteTimeUtc(source);
            // The copy overwrites any earlier file at the staging path.
            File.Copy(source, workingPath, true);
            log("append workspace: source=" + source + " working=" + workingPath
                + " mode=" + (_options.AppendInPlace ? "in-place" : "copy"));

            int openErr = 0, openWarn = 0;
            object opened = SwCom.Call(() => _session.Sw.OpenDoc6(workingPath,
                (int)swDocumentTypes_e.swDocPART, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "",
                ref openErr, ref openWarn), "OpenDoc6(append)", log, 6);
            if (opened == null)
                throw new SwExportFailure("document_open", "could not open the working copy (errors " + openErr + ")");
            // The AlreadyOpen warning means SolidWorks returned a document that was already in
            // memory instead of loading the copied file. That document is closed and the run
            // refused.
            if ((openWarn & (int)swFileLoadWarning_e.swFileLoadWarning_AlreadyOpen) != 0)
            {
                SwCom.Call(() => _session.Sw.CloseDoc(((IModelDoc2)opened).GetTitle()),
                    "CloseDoc(already-open append)", log, 6);
                throw new SwExportFailure("document_open", "the working copy was already open; refusing to append in memory");
            }
            var doc = (IModelDoc2)opened;
            // If GetType throws, the type stays -1 and the check below refuses the document.
            int documentType = -1;
            try
            {
                documentType = doc.GetType();
            }
            catch
            {
            }
            if (documentType != (int)swDocumentTypes_e.swDocPART)
                throw new SwExportFailure("source_not_part", "the append source opened as document type " + documentType);
            try
            {
                // Feature error dialogs are turned off where possible. A failure to set the flag
                // is ignored.
                doc.ShowFeatureErrorDialog = false;
            }
            catch
            {
            }
            int actErr = 0;
            // The document is activated without a rebuild and then rebuilt explicitly, so the
            // measurement below reflects the current tree.
            SwCom.Call(() => (object)_session.Sw.ActivateDoc3(doc.GetTitle(), false,
                (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref actErr), "ActivateDoc3(append)", log, 6);
            SwCom.Call(() => doc.ForceRebuild3(false), "ForceRebuild3(append)", log, 6);

            var configuration = "(none)";
            try
            {
                var active = doc.ConfigurationManager.ActiveConfiguration;
                if (active != null && active.Name != null) configuration = active.Name;
            }
            catch (Exception failure)
            {
                throw new SwExportFailure("document_open", "the active configuration could not be read: " + failure.Message);
            }
            // The active configuration name must equal the one recorded at intake, compared
            // exactly. "(none)" stands for a document whose active configuration name could not be
            // found.
            if (!string.Equals(configuration, _appendBase.Configuration, StringComparison.Ordinal))
                throw new SwExportFailure("source_mismatch", "the active configuration changed since intake (recorded '"
                    + _appendBase.Configuration + "', active '" + configuration + "')");

            var measure = new SwMeasure(_session.Sw, log);
            // The body is measured once and compared twice. Against the intake snapshot, it proves
            // the file is unchanged since intake. Against step 0's checkpoint, it proves the plan
            // was compiled from this same body.
            var measured = measure.Measure(doc);
            var intakeMismatches = CheckpointCompare.Compare(measured, _appendBase.Body, plan.Tolerances);
            if (intakeMismatches.Count > 0)
                throw new SwExportFailure("source_mismatch", "the part's body no longer matches its intake snapshot: "
                    + string.Join("; ", intakeMismatches.ConvertAll(m =>
                        m.Field + ": expected " + m.Expected + ", measured " + m.Measured)));
            var planMismatches = CheckpointCompare.Compare(measured, plan.Steps[0].Checkpoint, plan.Tolerances);
            if (planMismatches.Count > 0)
                throw new SwExportFailure("verify_failed", "the part diverges from the body the plan compiled from (STEP roundtrip): "
                    + string.Join("; ", planMismatches.ConvertAll(m =>
                        m.Field + ": expected " + m.Expected + ", measured " + m.Measured)));
            log("append identity verified (source " + sourceSha + ", configuration '" + configuration + "', "
                + measured.SolidCount + " solid(s), volume " + Json.R6(measured.VolumeMm3) + " mm3)");
            // Rolling the bar to the end places new features after every existing one in the
            // user's tree.
            RollToTreeEnd(doc);
            return doc;
        }

        private void RollToTreeEnd(IModelDoc2 doc)
        {
            Feature last = null;
            // Walks the top-level features to find the last one. An empty tree has nothing to
            // roll.
            for (var feature = (Feature)doc.FirstFeature(); feature != null; feature = (Feature)feature.GetNextFeature())
                last = feature;
            if (last == null) return;
            doc.ClearSelection2(true);
            if (!SwCom.Call(() => last.Select2(false, 0), "Select2(rollback anchor)", _options.Log, 6))
                throw new SwExportFailure("precondition", "could not select the tree's last feature ('"
                    + last.Name + "') to roll the bar to the end");
            // With the last feature selected as the anchor, the rollback bar is moved to the end
            // of the tree.
            SwCom.Call(() => doc.FeatureManager.EditRollback((int)swMoveRollbackBarTo_e.swMoveRollbackBarToEnd, "f"),
                "EditRollback(f)", _options.Log, 6);
            _options.Log("rolled the tree to its end (anchor '" + last.Name + "')");
        }

        /// <summary>Refuses a target that cannot be written, by probing the file itself.</summary>
        private static void RequireWritableSource(string target)
        {
            // A non-null refusal carries the error kind and detail that are thrown.
            var refusal = SwFileChecks.Unwritable(target, "the part cannot be written");
            if (refusal != null) throw new SwExportFailure(refusal.ErrorKind, refusal.Detail);
        }

        private IModelDoc2 NewDocument(ISldWorks sw)
        {
            // Use the fixed template only if it exists; else fall back to the user's
            // default-template preference. Never touch the setting.
            string template = Executor.SolidWorks.SwExporter.PartTemplate;
            if (!File.Exists(template))
            {
                string pref = sw.GetUserPreferenceStringValue((int)swUserPreferenceStringValue_e.swDefaultTemplatePart);
                if (string.IsNullOrEmpty(pref) || !File.Exists(pref))
                    throw new SwExportFailure("document_create", "no part template (tried " + template + " and the default-template preference)");
                template = pref;
            }
            // The document is created from whichever template was found. A null result aborts as
            // document_create.
            object docObj = SwCom.Call(() => sw.NewDocument(template, 0, 0.0, 0.0), "NewDocument", _options.Log, 6);
            if (docObj == null) throw new SwExportFailure("document_create", "NewDocument returned null");
            var doc = (IModelDoc2)docObj;
            int actErr = 0;
            SwCom.Call(() => { _session.Sw.ActivateDoc3(doc.GetTitle(), false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref actErr); }, "ActivateDoc3", _options.Log, 6);
            try
            {
                doc.ShowFeatureErrorDialog = false;
            }
            catch
            {
            }
            // The unit system is set to MMGS on the new document only. An appended document is
            // opened elsewhere and keeps its own units.
            SwCom.Call(() => doc.Extension.SetUserPreferenceInteger((int)swUserPreferenceIntegerValue_e.swUnitSystem, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified, (int)swUnitSystem_e.swUnitSystem_MMGS), "units MMGS", _options.Log, 6);
            return doc;
        }

        // ---- variables & finish ------------------------------------------------

        private void CreateVariables(BuildPlan plan)
        {
            // Evaluated plans create no global variables in the document.
            if (plan.ParameterMode == "evaluated") return;
            // All plan variable names are reserved up front, so a fallback name cannot clash with
            // another plan variable.
            var usedNames = new HashSet<string>();
            foreach (var variable in plan.Variables) usedNames.Add(variable.Name);
            foreach (var variable in plan.Variables)
            {
                string equation;
                var name = variable.Name;
                int index;
                while (true)
                {
                    // Equation text is written only when the variable has an equation and angles
                    // are in degrees. Otherwise the numeric value is written, formatted for the
                    // lowering version.
                    equation = variable.Equation != null && _ctx.AngularEquationsInDegrees
                        ? "\"" + name + "\" = " + RewriteEquationText(variable.Equation)
                        : "\"" + name + "\" = " + FormatNumber(variable.Value, plan.LoweringVersion);
                    index = SwCom.Call(() => _ctx.Eq.Add2(-1, equation, false), "Eq.Add2(" + name + ")", _options.Log, 6);
                    // The loop stops on success, or after one retry under a new name: from then
                    // on, name differs from variable.Name.
                    if (index >= 0 || name != variable.Name) break;
                    // SolidWorks refused the source name. A renamed global is the fallback;
                    // every drive that referenced the name is rewritten to the new one, so the
                    // model still computes the intended value.
                    string local = variable.Name + "_p";
                    while (usedNames.Contains(local)) local += "p";
                    usedNames.Add(local);
                    _variableRenames[variable.Name] = local;
                    _options.Log("global variable '" + variable.Name + "' rejected by SolidWorks (reserved name); renaming to '" + local + "'");
                    name = local;
                }
                // If the renamed variable is also refused, the export aborts.
                if (index < 0) throw new SwExportFailure("step_failed", "global variable '" + name + "' could not be created");
            }
            // All equations are evaluated before drivers are rewritten and before values are
            // verified.
            SwCom.Call(() => _ctx.Eq.EvaluateAll(), "EvaluateAll(variables)", _options.Log, 6);
            foreach (var rename in _variableRenames)
                _report.VariableRenames.Add(new KeyValuePair<string, string>(rename.Key, rename.Value));
            // Driver equations in every step definition are rewritten, so they reference the names
            // SolidWorks accepted.
            if (_variableRenames.Count > 0) RewriteAllDriverEquations(plan);
            // Independent globals are native inputs, not DSL expressions. Catch a lossy or
            // ignored native value before any feature can rebuild around it.
            if (plan.LoweringVersion >= 21 && plan.Variables.Any(variable =>
                variable.Equation == null))
                VerifyCreatedInputValues(plan, null);
        }

        /// <summary>Rewrites quoted occurrences of each renamed variable inside an equation
        /// text, so no equation points at a global the document never declared.</summary>
        private string RewriteEquationText(string text)
        {
            if (text == null) return null;
            foreach (var rename in _variableRenames)
                text = text.Replace("\"" + rename.Key + "\"", "\"" + rename.Value + "\"");
            return text;
        }

        private void RewriteAllDriverEquations(BuildPlan plan)
        {
            foreach (var step in plan.Steps)
                WalkDrivers(step.Definition, 0);
        }

        private void WalkDrivers(object node, int depth)
        {
            // A depth above 12 ends the reflection walk, which bounds deep or self-referencing
            // object graphs.
            if (node == null || depth > 12) return;
            var driver = node as Driver;
            if (driver != null)
            {
                // A new Equation object replaces the old one, with rewritten text and the same
                // variables, binding and reason. The driver's other fields are left as they are.
                if (driver.Equation != null)
                    driver.Equation = new Equation
                    {
                        Text = RewriteEquationText(driver.Equation.Text),
                        Variables = driver.Equation.Variables,
                        Binding = driver.Equation.Binding,
                        Reason = driver.Equation.Reason
                    };
                // A Driver is treated as a leaf, so its own fields are not walked further.
                return;
            }
            // Public fields are walked through reflection: nested Drivers, each item of any
            // non-string collection, and any other non-null, non-primitive, non-string value.
            foreach (var field in node.GetType().GetFields())
            {
                var value = field.GetValue(node);
                if (value is Driver) WalkDrivers(value, depth + 1);
                else if (value is System.Collections.IEnumerable && !(value is string))
                    foreach (var item in (System.Collections.IEnumerable)value) WalkDrivers(item, depth + 1);
                else if (value != null && !field.FieldType.IsPrimitive && field.FieldType != typeof(string))
                    WalkDrivers(value, depth + 1);
            }
        }

        private void VerifyCreatedInputValues(BuildPlan plan, IEquationMgr nativeManager = null)
        {
            var mismatch = IndependentInputMismatch(nativeManager ?? _ctx.Eq, plan, _variableRenames);
            if (mismatch != null)
                throw new SwExportFailure("step_failed", mismatch);
        }

        internal static string IndependentInputMismatch(IEquationMgr manager, BuildPlan plan,
            IDictionary<string, string> renames)
        {
            // Returns null when the plan has no independent variable, even if no equation manager
            // is available.
            if (!plan.Variables.Any(variable => variable.Equation == null)) return null;
            if (manager == null) return "native independent global values are unavailable";
            var actual = new Dictionary<string, List<double>>(StringComparer.Ordinal);
            // Global variables are grouped by the name they define. Equations from which no name
            // can be read are ignored.
            for (int index = 0; index < manager.GetCount(); index++)
            {
                if (!manager.GlobalVariable[index]) continue;
                var definedName = SwInspector.DefinedName(manager.Equation[index]);
                if (definedName == null) continue;
                List<double> values;
                if (!actual.TryGetValue(definedName, out values))
                    actual[definedName] = values = new List<double>();
                // Values are collected as lists, so a name defined more than once can be detected.
                values.Add(manager.Value[index]);
            }
            foreach (var variable in plan.Variables)
            {
                if (variable.Equation != null) continue;
                string expected;
                // A renamed variable is looked up under its accepted name.
                var nativeName = renames != null && renames.TryGetValue(variable.Name, out expected)
                    ? expected : variable.Name;
                List<double> values;
                // A message is returned when the name is missing, is defined more than once, or
                // holds a value rejected by the lowering version's precision rules. Only the first
                // failing variable is reported, with values in round-trip format.
                if (!actual.TryGetValue(nativeName, out values) || values.Count != 1 ||
                    !PlanScalarPrecision.NativeValueMatches(values[0], variable.Value, plan.LoweringVersion))
                {
                    var observed = values == null
                        ? "<missing>"
                        : String.Join(",", values.Select(value => value.ToString(
                            "R", CultureInfo.InvariantCulture)));
                    return "native global '" + nativeName
                        + "' did not retain its requested full-precision value; expected="
                        + variable.Value.ToString("R", CultureInfo.InvariantCulture)
                        + "; actual=" + observed;
                }
            }
            return null;
        }

        private static string FormatNumber(double value, int loweringVersion)
        {
            return PlanScalarPrecision.EquationNumber(value, loweringVersion);
        }

        /// <summary>Final checkpoint, provenance stamp, save, close, reopen from disk and
        /// re-verify; only a clean reopen is published to the requested path.</summary>
        private void Finish(BuildPlan plan, IModelDoc2 doc)
        {
            _currentPlan = plan;
            bool appended = _appendBase != null;
            // The live document is measured first. A mismatch records a diagnostic and sets
            // verify_failed without throwing, which leaves the working document open for
            // CloseFailedWorkingDocument.
            var measured = _ctx.Measure.Measure(_ctx.Doc);
            var mismatches = CheckpointCompare.Compare(measured, plan.FinalCheckpoint, plan.Tolerances);
            if (mismatches.Count > 0)
            {
                RecordFinalCheckpointDiagnostic("final", measured, plan, mismatches);
                _report.ErrorKind = "verify_failed";
                _report.ErrorDetail = "final checkpoint mismatch: " + string.Join("; ", mismatches.ConvertAll(m =>
                    m.Field + ": expected " + m.Expected + ", measured " + m.Measured));
                return;
            }
            // In an appended document, only equations owned by this run's features may be pruned,
            // so the user's own dangling equations are left alone.
            PruneDanglingEquations(doc, appended ? OurFeatureNames() : null);
            SwCom.Call(() => doc.ForceRebuild3(false), "ForceRebuild3(stamp)", _options.Log, 6);
            // Independent inputs are checked again just before stamping, against the document's
            // current equation manager.
            if (plan.LoweringVersion >= 21 && plan.Variables.Any(variable => variable.Equation == null))
                VerifyCreatedInputValues(plan, doc.GetEquationMgr());
            // The stamp is written before saving, so it is part of the file that gets reopened.
            WriteStamp(plan, doc);
            // Hole positions owned by native features are verified on the live document before it
            // is saved.
            NativeOwnedHolePositionVerification.Verify(_session.Sw, doc, plan);

            Notify(ExportProgress.Of("save", "writing the native file"));
            Directory.CreateDirectory(_options.RunDir);
            var tempPath = _tempPath;
            // Any earlier file at the staging path is deleted, so the existence check logged after
            // SaveAs3 reflects this save.
            TryDelete(tempPath);
            doc.ClearSelection2(true);
            int actErr = 0;
            // The document is activated by the title it adopted, because the view fit and the save
            // act on it.
            SwCom.Call(() => { _session.Sw.ActivateDoc3(_ctx.DocTitle, false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref actErr); }, "ActivateDoc3(save)", _options.Log, 6);
            // Only a new document has its view fitted. An appended user part keeps the view it
            // had.
            if (!appended) FitSavedView(doc, _options.Log);
            int errs = 0, warns = 0;
            object expData = null, adv = null;
            bool saved = SwCom.Call(() => doc.Extension.SaveAs3(tempPath, 0, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, expData, adv, ref errs, ref warns), "SaveAs3", _options.Log, 6);
            _options.Log("SaveAs3 -> ok=" + saved + " errs=" + errs + " warns=" + warns
                + " exists=" + File.Exists(tempPath) + " path=" + tempPath);
            if (!saved)
                throw new SwExportFailure("save_failed", "SaveAs3 failed (errors " + errs + ", warnings " + warns + ")");

            var savedTitle = doc.GetTitle();
            // Closing must lower the open-document count. Otherwise the reopen below could return
            // the document held in memory instead of reading the file.
            int before = _session.Sw.GetDocumentCount();
            SwCom.Call(() => _session.Sw.CloseDoc(savedTitle), "CloseDoc(saved)", _options.Log, 6);
            if (_session.Sw.GetDocumentCount() >= before)
                throw new SwExportFailure("save_failed", "the saved document did not close; a reopen would read memory, not the file");
            _workingDocumentOpen = false;
            _workingDocument = null;

            Notify(ExportProgress.Of("verify", "reopened-file verification"));
            int openErr = 0, openWarn = 0;
            var opened = SwCom.Call(() => _session.Sw.OpenDoc6(tempPath, (int)swDocumentTypes_e.swDocPART,
                (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref openErr, ref openWarn), "OpenDoc6", _options.Log, 6);
            if (opened == null)
                throw new SwExportFailure("save_failed", "OpenDoc6 returned null (errors " + openErr + ")");
            // An AlreadyOpen warning means the reopen did not read the file from disk, so the
            // round trip proves nothing.
            if ((openWarn & (int)swFileLoadWarning_e.swFileLoadWarning_AlreadyOpen) != 0)
                throw new SwExportFailure("save_failed", "OpenDoc6 returned the still-open in-memory document; round trip invalid");
            var reopened = (IModelDoc2)opened;
            _workingDocument = reopened;
            _workingDocumentOpen = true;
            // The order matters. Invalid cosmetic threads are removed and saved first. Then the
            // file is rebuilt and hole positions and inserted Part labels are checked. Only after
            // that are errors counted and the body measured.
            VerifyReopenedCosmeticThreads(reopened, plan);
            bool rebuilt = reopened.ForceRebuild3(false);
            NativeOwnedHolePositionVerification.Verify(_session.Sw, reopened, plan);
            VerifyInsertedPartLabels(reopened);
            int whatsWrong = reopened.Extension.GetWhatsWrongCount();
            int fatalErrors = CountFatalFeatureErrors(reopened);
            _report.Reopened = true;
            _report.RebuildClean = rebuilt;
            _report.WhatsWrongCount = whatsWrong;
            _report.ReopenedFeatureErrorCount = fatalErrors;
            var reopenedState = _ctx.Measure.Measure(reopened);
            var reopenedMismatches = CheckpointCompare.Compare(reopenedState, plan.FinalCheckpoint, plan.Tolerances);
            RecordFinalCheckpointDiagnostic("reopened", reopenedState, plan, reopenedMismatches);
            // ReopenGatePolicy decides from the rebuild result, the count of fatal feature errors
            // and the checkpoint mismatches. whatsWrong items without fatal errors lead only to a
            // log line.
            if (ReopenGatePolicy.MustFail(rebuilt, fatalErrors, reopenedMismatches.Count))
            {
                _report.ErrorKind = "verify_failed";
                _report.ErrorDetail = "the reopened file failed verification (rebuilt " + rebuilt + ", whatsWrong " + whatsWrong
                    + ", feature errors " + fatalErrors
                    + (reopenedMismatches.Count > 0
                        ? "; " + reopenedMismatches[0].Field + ": expected " + reopenedMismatches[0].Expected
                            + ", measured " + reopenedMismatches[0].Measured
                        : "") + ")";
                _options.Log("reopen gate failed: whatsWrong " + whatsWrong + " (feature errors " + fatalErrors + ")");
            }
            else if (whatsWrong > 0)
            {
                _options.Log("reopened file carries " + whatsWrong + " whatsWrong item(s) with ZERO fatal feature errors; delivering natively (RR3-70 warning-only reopen policy)");
            }

            // A missing stamp fails verification. Otherwise, evaluated plans check the stamp's
            // identity and preserve plans check that the update baseline reproduces.
            var stampText = ReadStampOf(reopened);
            if (stampText == null)
            {
                _report.ErrorKind = "verify_failed";
                _report.ErrorDetail = "the provenance stamp did not survive save/reopen";
            }
            else if (plan.ParameterMode == "evaluated")
            {
                var parsed = ProvenanceStamp.ParseText(stampText);
                // For evaluated plans the stamp must still name evaluated mode and this plan id.
                // UpdateBaselineStable is left null because no baseline applies.
                if (parsed.ParameterMode != "evaluated" || parsed.PlanId != plan.PlanId)
                    throw new SwExportFailure("verify_failed", "evaluated provenance identity changed on reopen");
                _report.UpdateBaselineStable = null;
                _report.UpdateBaselineDetail = "this native export contains evaluated dimensions without DSL parameter connections; export a fresh copy to apply DSL parameter changes";
            }
            else
            {
                string drift;
                try
                {
                    // For preserve plans the stamp is compared with the reopened document. Drift
                    // is recorded and logged but does not fail the export; it only makes
                    // UpdateBaselineStable false.
                    drift = SwDefinitionHash.StampDrift(reopened, ProvenanceStamp.ParseText(stampText), true);
                }
                catch (ProvenanceStamp.StampError error)
                {
                    drift = "the stamp read back does not parse: " + error.Message;
                }
                _report.UpdateBaselineStable = drift == null;
                _report.UpdateBaselineDetail = drift;
                if (drift != null)
                    _options.Log("WARNING: update baseline does not reproduce on the reopened file: " + drift);
            }
            if (plan.LoweringVersion >= 21 && plan.Variables.Any(variable => variable.Equation == null))
            {
                var inputMismatch = IndependentInputMismatch(reopened.GetEquationMgr(), plan, _variableRenames);
                if (inputMismatch != null)
                {
                    _report.ErrorKind = "verify_failed";
                    _report.ErrorDetail = "the reopened file changed an independent input: " + inputMismatch;
                    _options.Log(_report.ErrorDetail);
                }
            }
            // The report decides whether to keep the staged native file as a witness of a failed
            // verification.
            _report.RetainNativeWitnessOnVerifyFailure(tempPath);
            if (_report.NativeWitnessPath != null)
                _options.Log("native-stage witness retained at " + _report.NativeWitnessPath);

            var closeTitle = reopened.GetTitle();
            // Closing is confirmed by looking up the staging path among the open documents.
            SwCom.Call(() => _session.Sw.CloseDoc(closeTitle), "CloseDoc(reopened)", _options.Log, 6);
            if (_session.Sw.GetOpenDocumentByName(tempPath) != null)
                throw new SwExportFailure("save_failed", "the verified document did not close");
            _workingDocumentOpen = false;
            _workingDocument = null;
            _options.Log("after reopen-close: temp exists=" + File.Exists(tempPath) + " docs=" + _session.Sw.GetDocumentCount());

            // Any error recorded above stops here, after the document has been closed, so nothing
            // is published.
            if (_report.ErrorKind != null) return;
            var target = Path.GetFullPath(_options.SavePath);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            if (appended && _options.AppendInPlace)
            {
                var source = Path.GetFullPath(_options.SourcePath);
                var lastWrite = File.GetLastWriteTimeUtc(source);
                // Both the last-write time and the content hash must still match the intake
                // values. Either change means the part was saved by someone else during the run.
                if (lastWrite != _appendSourceLastWriteUtc)
                    throw new SwExportFailure("file_changed_during_update", "the part's last-write time moved during the append ("
                        + _appendSourceLastWriteUtc.ToString("o") + " -> " + lastWrite.ToString("o")
                        + "); it was saved by someone else - not clobbering it");
                if (!string.Equals(SwIntake.Sha256OfFile(source), _appendBase.SourceSha256, StringComparison.Ordinal))
                    throw new SwExportFailure("file_changed_during_update", "the part's bytes changed during the append; re-import it and run again");
                RequireWritableSource(source);
                // The new file is staged in the source's own directory, so File.Replace stays on
                // one volume. A backup of the original goes to the run directory and is kept
                // afterwards.
                var staged = Path.Combine(Path.GetDirectoryName(source), ".cad-m7-" + Guid.NewGuid().ToString("N") + ".tmp");
                var backup = Path.Combine(_options.RunDir, "source-before-append-" + Guid.NewGuid().ToString("N") + ".sldprt");
                try
                {
                    File.Copy(tempPath, staged, false);
                    File.Copy(source, backup, false);
                    // The backup and the source are hashed again after copying, so a change that
                    // slipped in between the earlier checks is caught before the replace.
                    if (!string.Equals(SwIntake.Sha256OfFile(backup), _appendBase.SourceSha256, StringComparison.Ordinal) ||
                        !string.Equals(SwIntake.Sha256OfFile(source), _appendBase.SourceSha256, StringComparison.Ordinal))
                        throw new SwExportFailure("file_changed_during_update", "the part changed while its backup was made; not replacing it");
                    // File.Replace with no backup name puts the staged file in place of the
                    // source.
                    File.Replace(staged, source, null);
                }
                catch (Exception failure) when (failure is IOException || failure is UnauthorizedAccessException)
                {
                    throw new SwExportFailure("target_locked", "the appended part could not replace " + source
                        + " (" + failure.Message + "); the original is unchanged");
                }
                finally
                {
                    // The staged file is deleted whether or not the replace succeeded. After a
                    // successful replace it no longer exists, so nothing is removed.
                    TryDelete(staged);
                }
                _options.Log("kept the pre-append source backup at " + backup);
                _options.Log("published the append over " + source);
            }
            else if (!string.Equals(Path.GetFullPath(tempPath), target, StringComparison.OrdinalIgnoreCase))
            {
                // Publishing to a different path also goes through a staged copy beside the
                // target. That copy replaces an existing target or is moved to the new path.
                var staged = Path.Combine(Path.GetDirectoryName(target), ".cad-pub-" + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    File.Copy(tempPath, staged, false);
                    if (File.Exists(target)) File.Replace(staged, target, null);
                    else File.Move(staged, target);
                }
                catch (Exception failure) when (failure is IOException || failure is UnauthorizedAccessException)
                {
                    throw new SwExportFailure("publish_failed", "the verified part could not be published to " + target
                        + " (" + failure.Message + ")");
                }
                finally
                {
                    TryDelete(staged);
                }
            }
            else
            {
                // The staging path and the target are the same file, so there is nothing to copy.
                _options.Log("publish in place: the verified save path is already " + target);
            }
            // SavedPath is set only here, after a successful publish. DiscardUnpublishedProfiles
            // relies on it to keep the profiles.
            _report.SavedPath = _options.SavePath;
            _report.SavedBytes = new FileInfo(_options.SavePath).Length;
            // The published file is hashed, not the staging file, so the report describes what the
            // user actually received.
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var stream = File.OpenRead(_options.SavePath))
                _report.SavedSha256 = "sha256:" + ConvertToHex(sha.ComputeHash(stream));
            Notify(ExportProgress.Of("done", "saved " + _report.SavedBytes + " bytes (" + _report.SavedSha256 + ")"));
        }

        internal static void FitSavedView(IModelDoc2 doc, Action<string> log)
        {
            // Failures are logged and ignored, because the saved view does not affect geometry or
            // verification.
            try
            {
                SwCom.Call(() => doc.ShowNamedView2("*Isometric", (int)swStandardViews_e.swIsometricView), "ShowNamedView2(saved view)", log, 6);
                SwCom.Call(() => doc.ViewZoomtofit2(), "ViewZoomtofit2(saved view)", log, 6);
                log("saved view fitted to a standard isometric (cosmetic only)");
            }
            catch (Exception failure)
            {
                log("saved view left as the session had it: fitting failed (cosmetic only): " + failure.Message);
            }
        }

        private HashSet<string> OurFeatureNames()
        {
            // Names of every feature this run created, including their sub-features, compared
            // case-insensitively.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var state in _stepStates)
                foreach (var feature in state.CreatedFeatures)
                    if (feature != null) CollectFeatureNames(feature, names);
            return names;
        }

        /// <summary>Deletes equations whose owning feature is no longer in the tree; with
        /// <paramref name="onlyOwners"/> set, only equations owned by those features.</summary>
        private void PruneDanglingEquations(IModelDoc2 doc, HashSet<string> onlyOwners)
        {
            // Every feature name in the tree, sub-features included, counts as present.
            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            CollectFeatureNames((Feature)doc.FirstFeature(), present);
            var eq = doc.GetEquationMgr();
            int pruned = 0;
            // Walked from the end, so deleting index i does not shift the indices still to be
            // visited.
            for (int i = eq.GetCount() - 1; i >= 0; i--)
            {
                if (eq.GlobalVariable[i]) continue;
                var equation = eq.Equation[i];
                // Only equations shaped like "\"name@owner\" = …" are considered: the text must
                // start with a quote, and '=' must appear after its first character.
                if (equation.IndexOf('=') < 1 || equation[0] != '"') continue;
                // The quoted left side is split at '@'. For "\"D1@Sketch1\" = 10" the owner is
                // "Sketch1". A left side without '@' is skipped.
                var parts = equation.Substring(1, equation.IndexOf('"', 1) - 1).Split('@');
                if (parts.Length < 2) continue;
                var owner = parts[1];
                if (present.Contains(owner)) continue;
                if (onlyOwners != null && !onlyOwners.Contains(owner)) continue;
                _options.Log("pruning dangling equation '" + equation + "' (owner " + owner + " is not in the tree)");
                int index = i;
                SwCom.Call(() => eq.Delete(index), "DeleteEquation(dangling)", _options.Log, 6);
                pruned++;
            }
            // Nothing was pruned, so no evaluation or rebuild is needed.
            if (pruned == 0) return;
            SwCom.Call(() => eq.EvaluateAll(), "EvaluateAll(prune)", _options.Log, 6);
            _report.DanglingEquationsPruned += pruned;
            try
            {
                // Rebuild errors after pruning are ignored; later measurements and gates judge the
                // document.
                doc.EditRebuild3();
            }
            catch
            {
            }
        }

        private static void CollectFeatureNames(Feature feature, HashSet<string> owners)
        {
            // A set of seen names, local to this call, stops a sub-feature reached from several
            // parents from being walked twice.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (; feature != null; feature = (Feature)feature.GetNextFeature())
            {
                if (seen.Add(feature.Name)) owners.Add(feature.Name);
                CollectUnseenSubFeatures(feature, owners, seen);
            }
        }

        /// <summary>
        /// Recurses depth first through sub-features. A name already seen is neither added again
        /// nor descended into.
        /// </summary>
        private static void CollectUnseenSubFeatures(Feature feature, HashSet<string> owners, HashSet<string> seen)
        {
            for (var sub = (Feature)feature.GetFirstSubFeature(); sub != null; sub = (Feature)sub.GetNextSubFeature())
            {
                if (!seen.Add(sub.Name)) continue;
                owners.Add(sub.Name);
                CollectUnseenSubFeatures(sub, owners, seen);
            }
        }

        private void WriteStamp(BuildPlan plan, IModelDoc2 doc)
        {
            // Equation targets are gathered once and reused for every feature hash.
            var equationTargets = SwDefinitionHash.EquationTargets(doc);
            var stamp = new JsonValue.Object();
            stamp.Add("schema", new JsonValue.String("elvevel_stamp.v2"));
            stamp.Add("plan_id", new JsonValue.String(plan.PlanId));
            stamp.Add("build_id", new JsonValue.String(plan.Source.BuildId));
            stamp.Add("run_id", new JsonValue.String(plan.Source.RunId));
            stamp.Add("structure_digest", new JsonValue.String(plan.StructureDigest));
            stamp.Add("lowering_version", new JsonValue.Number(plan.LoweringVersion, true, false));
            // Evaluated plans record their mode and graph digest. Preserve plans record the
            // parameter digest, variable values and renames needed to check the update baseline.
            if (plan.ParameterMode == "evaluated")
            {
                stamp.Add("parameter_mode", new JsonValue.String(plan.ParameterMode));
                stamp.Add("graph_digest", new JsonValue.String(plan.Source.GraphDigest ?? ""));
            }
            else
            {
                stamp.Add("parameter_values_digest", new JsonValue.String(plan.Source.ParameterValuesDigest ?? ""));
                stamp.Add("graph_digest", new JsonValue.String(plan.Source.GraphDigest ?? ""));
                var variables = new JsonValue.Object();
                foreach (var variable in plan.Variables)
                    variables.Add(variable.Name, PlanScalarPrecision.StampNumber(variable.Value, plan.LoweringVersion));
                stamp.Add("variables", variables);
                var renames = new JsonValue.Object();
                foreach (var rename in _variableRenames)
                    renames.Add(rename.Key, new JsonValue.String(rename.Value));
                stamp.Add("variable_renames", renames);
            }
            stamp.Add("equations_hash", new JsonValue.String(SwDefinitionHash.DocumentEquationsHash(doc)));

            var bindings = new JsonValue.Array();
            // One binding per created feature. It holds the step's node id and covered node ids,
            // its op, its outcome, the feature name, a persistent reference and a definition hash.
            foreach (var state in _stepStates)
            {
                foreach (var feature in state.CreatedFeatures)
                {
                    if (feature == null) continue;
                    var binding = new JsonValue.Object();
                    var nodeIds = new JsonValue.Array();
                    nodeIds.Add(new JsonValue.String(state.Record.NodeId));
                    foreach (var covered in state.Record.CoveredNodeIds)
                        nodeIds.Add(new JsonValue.String(covered));
                    binding.Add("node_ids", nodeIds);
                    binding.Add("role", new JsonValue.String(state.Record.Op));
                    binding.Add("status", new JsonValue.String(ExportReport.OutcomeText(state.Record.Outcome)));
                    binding.Add("name", new JsonValue.String(feature.Name));
                    try
                    {
                        // A failing or absent persistent reference is stored as JSON null, not as
                        // an error.
                        var persisted = _ctx.Ext.GetPersistReference3(feature) as byte[];
                        binding.Add("persist_ref", persisted != null
                            ? (JsonValue)new JsonValue.String(Convert.ToBase64String(persisted))
                            : new JsonValue.Null());
                    }
                    catch
                    {
                        binding.Add("persist_ref", new JsonValue.Null());
                    }
                    binding.Add("feature_hash", new JsonValue.String(SwDefinitionHash.FeatureHash(doc, feature, equationTargets)));
                    // SingleOrDefault throws if two plan steps share this node id.
                    var step = plan.Steps.SingleOrDefault(candidate => candidate.NodeId == state.Record.NodeId);
                    if (plan.ParameterMode == "preserve")
                    {
                        var hole = step?.Definition as SwWizardHoleDefinition;
                        // Only Hole Wizard features of wizard-hole steps with owned 3D positions
                        // get captured 3D targets, and only in preserve mode.
                        if (hole != null && hole.OwnedPositions3D != null && feature.GetTypeName2() == "HoleWzd")
                        {
                            var targets = NativeOwnedHole3DVerification.CaptureTargets(_session.Sw, doc, plan, step, feature,
                                node => _stepStates.Where(source => source.Record.NodeId == node)
                                    .SelectMany(source => source.CreatedFeatures)
                                    .Where(source => source != null)
                                    .Cast<IFeature>());
                            binding.Add("native_3d_targets", ProvenanceStamp.Native3DTargetsJson(targets));
                        }
                    }
                    bindings.Add(binding);
                }
            }
            stamp.Add("bindings", bindings);
            stamp.Add("feature_count", new JsonValue.Number(SwDefinitionHash.FeatureCountOf(doc), true, false));

            // Baked assets are listed per step with the digest from the plan's asset table. An
            // imported asset that is missing from the table fails the export.
            var assetHashes = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var asset in plan.Assets ?? new PlanAsset[0])
                assetHashes[asset.Path] = asset.Sha256;
            var bakedAssets = new List<StampBakedAsset>();
            foreach (var state in _stepStates)
            {
                if (state.ImportedAsset == null) continue;
                string sha;
                if (!assetHashes.TryGetValue(state.ImportedAsset, out sha))
                    throw new SwExportFailure("bundle_invalid", "imported asset " + state.ImportedAsset + " is not in the plan's asset table");
                bakedAssets.Add(new StampBakedAsset { StepNodeId = state.Record.NodeId, AssetSha256 = sha });
            }
            stamp.Add("baked_assets", ProvenanceStamp.BakedAssetsJson(bakedAssets));
            if (plan.ParameterMode == "preserve")
            {
                // Preserve plans also stamp a digest of plan.json's update projection, together
                // with projection version 6.
                stamp.Add("update_projection_digest", new JsonValue.String(PlanDependencyScan.UpdateProjectionDigest(
                    File.ReadAllText(Path.Combine(_options.BundleDir, "plan.json")))));
                stamp.Add("update_projection_version", new JsonValue.Number(6d, true, false));
            }
            WriteStampProperty(doc, stamp);
        }

        internal static void WriteStampProperty(IModelDoc2 doc, JsonValue.Object stamp)
        {
            // Add3 with the replace option overwrites any existing stamp. Any non-zero result
            // aborts as save_failed.
            int result = doc.Extension.get_CustomPropertyManager("").Add3(StampPropertyName,
                (int)swCustomInfoType_e.swCustomInfoText, JsonCompactExtensions.WriteCompact(stamp),
                (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
            if (result != 0)
                throw new SwExportFailure("save_failed", "provenance custom property Add3 returned " + result);
        }

        public static string ReadStampOf(IModelDoc2 doc)
        {
            var properties = doc.Extension.get_CustomPropertyManager("");
            string value, resolved;
            bool wasResolved, linked;
            // Any result other than NotPresent returns the value, so an empty stamp comes back as
            // text rather than null.
            if (properties.Get6(StampPropertyName, false, out value, out resolved, out wasResolved, out linked)
                != (int)swCustomInfoGetResult_e.swCustomInfoGetResult_NotPresent)
                return value;
            return null;
        }

        private void TryDebugSave()
        {
            try
            {
                // Reached only from the export-failure catch. It writes failed-debug.sldprt in the
                // run directory and logs any error instead of throwing, so the original failure is
                // not masked.
                if (_ctx == null || _ctx.Doc == null || string.IsNullOrEmpty(_options.RunDir)) return;
                int errs = 0, warns = 0;
                object expData = null, adv = null;
                var path = Path.Combine(_options.RunDir, "failed-debug.sldprt");
                TryDelete(path);
                _ctx.Doc.Extension.SaveAs3(path, 0, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, expData, adv, ref errs, ref warns);
                _options.Log("debug-saved failing document to " + path);
            }
            catch (Exception failure)
            {
                _options.Log("debug save failed: " + failure.Message);
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                // Deletion errors are ignored, so a locked or missing file does not stop cleanup.
                if (File.Exists(path)) File.Delete(path);
            }
            catch
            {
            }
        }

        internal static string ConvertToHex(byte[] bytes)
        {
            // Two lower-case hex digits per byte: bytes 0x0A and 0xFF give "0aff".
            var builder = new StringBuilder(bytes.Length * 2);
            foreach (var value in bytes) builder.Append(value.ToString("x2"));
            return builder.ToString();
        }

        // ---- steps -------------------------------------------------------------

        private HashSet<string> SnapshotFeatureNames()
        {
            // Top-level feature names only, compared case-insensitively. Used as a step's rollback
            // boundary.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var feature = (Feature)_ctx.Doc.FirstFeature(); feature != null; feature = (Feature)feature.GetNextFeature())
                names.Add(feature.Name);
            return names;
        }

        private void DeleteFeaturesNotIn(HashSet<string> snapshot, string why)
        {
            // A null snapshot means there is no boundary to roll back to.
            if (snapshot == null) return;
            var added = new List<Feature>();
            for (var feature = (Feature)_ctx.Doc.FirstFeature(); feature != null; feature = (Feature)feature.GetNextFeature())
                if (!snapshot.Contains(feature.Name)) added.Add(feature);
            // Deleted newest first, so later features in the same step go before the ones they
            // were built on.
            for (int i = added.Count - 1; i >= 0; i--)
                _features.DeleteFeature(added[i]);
            if (added.Count > 0)
                _options.Log("removed " + added.Count + " feature(s) added by " + why);
        }

        internal static void RefuseGenericHolePlan(BuildPlan plan)
        {
            // The whole plan is refused before any step runs if it contains a generic hole op.
            if (plan.Steps.Any(step => step.Op == "hole"))
                throw new SwExportFailure("sw_generic_hole_requires_native_api",
                    "SolidWorks holes require part.sw_hole_wizard; legacy generic hole plans cannot execute as cuts or baked bodies");
        }

        private void RunSteps(BuildPlan plan)
        {
            RefuseGenericHolePlan(plan);
            int total = plan.Steps.Length;
            foreach (var step in plan.Steps)
            {
                // The appended base document is recorded as native and measured. Nothing is
                // executed for it.
                if (step.Op == "existing_document")
                {
                    var baseState = new StepState { Record = NewRecord(step) };
                    _stepStates.Add(baseState);
                    baseState.Record.Outcome = StepOutcomeKind.Native;
                    baseState.Record.Measured = _ctx.Measure.Measure(_ctx.Doc);
                    baseState.Record.Notes.Add("the user's own document; identity verified against the intake snapshot");
                    foreach (var covered in step.CoveredNodeIds)
                        baseState.Record.Notes.Add("covered node " + covered);
                    NotifyStep(total, step, baseState);
                    continue;
                }
                // A schema-only op aborts the export rather than degrading a single step.
                if (PlanVocabulary.SchemaOnlyOps.Contains(step.Op))
                    throw new SwExportFailure("step_failed", "op '" + step.Op + "' is schema-only and has no executor support");
                // Heartbeat to the watchdog at the start of each executed step.
                SwWatchdog.BeatCurrent(null);
                var state = new StepState { Record = NewRecord(step) };
                _stepStates.Add(state);
                _currentRecord = state.Record;
                var stepwatch = Stopwatch.StartNew();
                // Feature names, the registered-plane count and the profile mark are captured
                // before the step, so a failure can roll each of them back to this point.
                var snapshot = SnapshotFeatureNames();
                int knownPlanes = _sketchBuilder.KnownPlanes.Count;
                int profileMark = _profiles?.Mark ?? 0;
                try
                {
                    try
                    {
                        Execute(step, state);
                        VerifyNativeStep(plan, step, state);
                    }
                    catch (COMException com)
                    {
                        // COM faults are turned into step failures carrying their HRESULT, so they
                        // go through the same rollback and fallback handling.
                        throw new SwStepFailure("COM fault (0x" + com.HResult.ToString("X8") + "): " + com.Message);
                    }
                }
                catch (SwStepFailure failure)
                {
                    // Rollback order: the step's cosmetic threads first, then every feature added
                    // since the snapshot. The created-feature list is then emptied.
                    state.Record.Reason = failure.Message;
                    state.ThreadFeatures.AddRange(_features.TakeStepThreadFeatures());
                    DeleteStepThreads(state, state.ThreadFeatures, "failed step " + step.Index);
                    DeleteFeaturesNotIn(snapshot, "failed step " + step.Index);
                    state.CreatedFeatures.Clear();
                    // Native hole and thread ops have no fallback, so their failure aborts the
                    // export.
                    if (step.Op == "sw_advanced_hole" || step.Op == "sw_hole_wizard" || step.Op == "sw_thread" || step.Op == "sw_simple_hole")
                        throw new SwExportFailure("step_failed", "native SolidWorks hole refused: " + failure.Message);
                    // Profiles written since the mark and planes registered by the failed step are
                    // forgotten, so later steps cannot pick them up.
                    _profiles?.DiscardSince(profileMark);
                    int forgotten = _sketchBuilder.ForgetPlanesFrom(knownPlanes);
                    if (forgotten > 0)
                        _options.Log("forgot " + forgotten + " plane(s) registered by failed step " + step.Index);
                    if (step.Op == "cosmetic_thread")
                    {
                        // A failed cosmetic thread is only metadata, so it is skipped and its
                        // bindings dropped.
                        state.Record.Outcome = StepOutcomeKind.Skipped;
                        state.Record.Bindings.Clear();
                        state.Record.Reason = "Cosmetic Thread metadata omitted: " + failure.Message;
                    }
                    else if (step.Op == "sketch" || step.Op == "sketch3d")
                    {
                        // A failed sketch is marked failed and removed, and the run goes on to the
                        // next step.
                        state.Record.Outcome = StepOutcomeKind.Failed;
                        _options.Log("sketch step " + step.Index + " (" + step.Name + ") failed and was removed: " + failure.Message);
                    }
                    else if (DatumOps.IsDatumOp(step.Op))
                    {
                        // A failed datum step is skipped and counted. The count relaxes how later
                        // failures are handled.
                        state.Record.Outcome = StepOutcomeKind.Skipped;
                        state.Record.Reason = "datum step degraded (skipped): " + failure.Message;
                        _degradedDatumSteps++;
                        _options.Log("datum step " + step.Index + " (" + step.Op + " " + step.Name + ") failed and was degraded: "
                            + failure.Message + "; dependent steps will surface their own fallbacks");
                    }
                    else if (!TryRuntimeFallback(step, state, "step_failed: " + failure.Message))
                    {
                        state.Record.Outcome = StepOutcomeKind.Failed;
                        // Without an earlier datum degradation, a step with no fallback aborts the
                        // export. After one, the failure is tolerated and the final checkpoint
                        // decides.
                        if (_degradedDatumSteps == 0)
                            throw new SwExportFailure("step_failed", "step " + step.Index + " (" + step.Op + " " + step.Name + ") failed: " + failure.Message);
                        _options.Log("step " + step.Index + " (" + step.Op + " " + step.Name
                            + ") failed with no fallback after datum degradation; continuing, the final checkpoint arbitrates: " + failure.Message);
                    }
                }
                stepwatch.Stop();
                state.Record.DurationMs = stepwatch.Elapsed.TotalMilliseconds;
                NotifyStep(total, step, state);
            }
        }

        private void VerifyNativeStep(BuildPlan plan, PlanStep step, StepState state)
        {
            // Only steps that have a checkpoint and are still native are measured. Baked or
            // skipped steps return at once.
            if (step.Checkpoint == null || state.Record.Outcome != StepOutcomeKind.Native) return;
            // Rebuilt before measuring, so the measurement reflects the step's result.
            _ctx.Doc.EditRebuild3();
            var measured = _ctx.Measure.Measure(_ctx.Doc);
            state.Record.Measured = measured;
            var mismatches = CheckpointCompare.Compare(measured, step.Checkpoint, plan.Tolerances);
            state.Record.Mismatches = mismatches;
            if (mismatches.Count == 0) return;
            // Alternates are tried in a fixed order, and the first one that clears the mismatch
            // ends the check. After them come a runtime fallback, then tolerance once a datum step
            // has degraded, and otherwise the export fails.
            if (TryIslandAlternate(step, state, plan, measured)) return;
            if (TryFilletAlternate(step, state, plan, mismatches)) return;
            if (TryHoleCutAlternate(step, state, plan, mismatches)) return;
            if (TryLinearReplayAlternate(step, state, plan, measured)) return;
            // The diagnostic is recorded before the fallback replaces the measurement.
            RecordCheckpointDiagnostic(state, "native", plan.Tolerances);
            state.Record.Reason = "checkpoint mismatch: " + mismatches[0].Field + " expected " + mismatches[0].Expected
                + " measured " + mismatches[0].Measured;
            if (TryRuntimeFallback(step, state, "verify_failed: " + string.Join("; ", mismatches.ConvertAll(m =>
                m.Field + ": expected " + m.Expected + ", measured " + m.Measured))))
                return;
            if (_degradedDatumSteps > 0)
            {
                _options.Log("step " + step.Index + " (" + step.Op + " " + step.Name
                    + ") diverged with no fallback after datum degradation; continuing, the final checkpoint arbitrates");
                return;
            }
            state.Record.Outcome = StepOutcomeKind.Failed;
            throw new SwExportFailure("verify_failed", "step " + step.Index + " (" + step.Op + " " + step.Name
                + ") diverged from its checkpoint: " + string.Join("; ", mismatches.ConvertAll(m =>
                    m.Field + ": expected " + m.Expected + ", measured " + m.Measured)));
        }

        private void NotifyStep(int total, PlanStep step, StepState state)
        {
            if (_options.Progress == null) return;
            // StepIndex is reported one-based, so step 0 of 5 appears as 1 of 5.
            _options.Progress(new ExportProgress
            {
                Phase = "step",
                StepIndex = step.Index + 1,
                StepCount = total,
                StepName = step.Name,
                Outcome = ExportReport.OutcomeText(state.Record.Outcome)
            });
        }

        private void Notify(ExportProgress progress)
        {
            if (_options.Progress != null) _options.Progress(progress);
        }

        private StepRecord NewRecord(PlanStep step)
        {
            var record = new StepRecord
            {
                Index = step.Index,
                NodeId = step.NodeId,
                Op = step.Op,
                Name = step.Name,
                Expected = step.Checkpoint,
                CoveredNodeIds = step.CoveredNodeIds
            };
            // The record joins the report immediately, so it appears even when the step fails.
            _report.Steps.Add(record);
            return record;
        }

        private void Execute(PlanStep step, StepState state)
        {
            switch (step.Op)
            {
                case "ref_plane":
                {
                    // The plane's name is kept for reopen verification, and the plane is
                    // registered under the step index for later references.
                    var plane = _features.BuildRefPlane(step, (RefPlaneDefinition)step.Definition, state.CreatedFeatures);
                    state.DatumFeatureName = plane.Name;
                    _features.RegisterStepFeature(step.Index, plane);
                    break;
                }
                case "coordinate_system":
                    state.CreatedFeatures.Add(_features.BuildCoordinateSystem(step, (CoordinateSystemDefinition)step.Definition));
                    break;
                case "ref_axis":
                    state.CreatedFeatures.Add(_features.BuildRefAxis(step, (RefAxisDefinition)step.Definition));
                    break;
                case "ref_point":
                    state.CreatedFeatures.Add(_features.BuildRefPoint(step, (RefPointDefinition)step.Definition));
                    break;
                case "sketch":
                {
                    var sketch = _sketchBuilder.Build(step, (SketchDefinition)step.Definition, null);
                    _features.RecordSketch(step, sketch);
                    // Relation notes, bindings and the constraint status from the sketch builder
                    // go into the step record.
                    state.Record.RelationNotes.AddRange(sketch.Notes);
                    state.Record.Bindings.AddRange(sketch.Bindings);
                    state.Record.Notes.Add("constrained status " + sketch.ConstrainedStatus
                        + (sketch.ConstrainedStatus == (int)swConstrainedStatus_e.swFullyConstrained ? " (fully defined)" : ""));
                    if (sketch.FragileHost) state.Record.Notes.Add("face-probe host (fragile)");
                    state.CreatedFeatures.Add(sketch.SketchFeature);
                    break;
                }
                case "sketch3d":
                {
                    var sketch = _sketchBuilder.Build3D(step, (Sketch3DDefinition)step.Definition);
                    _features.RecordSketch(step, sketch);
                    state.CreatedFeatures.Add(sketch.SketchFeature);
                    break;
                }
                case "weldment":
                    state.CreatedFeatures.Add(_features.BuildWeldment(step));
                    break;
                case "structural_member":
                {
                    var member = _features.BuildStructuralMember(step, (StructuralMemberDefinition)step.Definition, _profiles, _currentPlan.Tolerances);
                    state.CreatedFeatures.Add(member);
                    // Auxiliary features the member builder created are taken into this step, so
                    // rollback and bakes remove them along with the member.
                    state.CreatedFeatures.AddRange(_features.TakeMemberAuxiliaryFeatures());
                    _features.RegisterStepFeature(step.Index, member);
                    state.IsBodyFeature = true;
                    break;
                }
                case "member_trim":
                {
                    var trims = _features.BuildMemberTrim(step, (MemberTrimDefinition)step.Definition, _currentPlan.Tolerances);
                    state.CreatedFeatures.AddRange(trims);
                    // All trim features are kept, and the first one stands for the step.
                    _features.RegisterStepFeature(step.Index, trims[0]);
                    state.IsBodyFeature = true;
                    break;
                }
                case "hide_bodies":
                    // Creates no feature to record, but the step counts as a body step for bakes
                    // and rollback.
                    _features.BuildHideBodies((HideBodiesDefinition)step.Definition, _currentPlan.Tolerances);
                    state.IsBodyFeature = true;
                    break;
                case "insert_part":
                {
                    var inserted = BuildInsertedPart(step, (InsertPartDefinition)step.Definition);
                    state.CreatedFeatures.AddRange(inserted);
                    _features.RegisterStepFeature(step.Index, inserted[0]);
                    state.IsBodyFeature = true;
                    break;
                }
                case "move_body":
                case "copy_body":
                {
                    var motion = BuildBodyMotion(step, (BodyMotionDefinition)step.Definition);
                    state.CreatedFeatures.AddRange(motion);
                    _features.RegisterStepFeature(step.Index, motion[0]);
                    state.IsBodyFeature = true;
                    break;
                }
                case "extrude":
                {
                    var extrude = _features.BuildExtrude(step, (ExtrudeDefinition)step.Definition, _currentPlan.Tolerances, true);
                    state.CreatedFeatures.Add(extrude);
                    _features.RegisterStepFeature(step.Index, extrude);
                    state.IsBodyFeature = true;
                    break;
                }
                case "revolve":
                {
                    var revolve = _features.BuildRevolve(step, (RevolveDefinition)step.Definition, _currentPlan.Tolerances, true);
                    state.CreatedFeatures.Add(revolve);
                    _features.RegisterStepFeature(step.Index, revolve);
                    state.IsBodyFeature = true;
                    break;
                }
                case "hole":
                    // Generic holes are refused even if a plan reaches this point.
                    throw new SwExportFailure("sw_generic_hole_requires_native_api", "Use part.sw_hole_wizard for SolidWorks holes");
                case "sw_advanced_hole":
                {
                    var hole = _features.BuildSwAdvancedHole(step, (SwAdvancedHoleDefinition)step.Definition, _currentPlan);
                    state.CreatedFeatures.Add(hole);
                    _features.RegisterStepFeature(step.Index, hole);
                    state.IsBodyFeature = true;
                    break;
                }
                case "sw_simple_hole":
                {
                    var hole = _features.BuildSwSimpleHole(step, (SwSimpleHoleDefinition)step.Definition);
                    state.CreatedFeatures.Add(hole);
                    _features.RegisterStepFeature(step.Index, hole);
                    state.IsBodyFeature = true;
                    break;
                }
                case "sw_hole_wizard":
                {
                    var hole = _features.BuildSwWizardHole(step, (SwWizardHoleDefinition)step.Definition, _currentPlan);
                    state.CreatedFeatures.Add(hole);
                    _features.TakeStepHoleFeatures();
                    _features.RegisterStepFeature(step.Index, hole);
                    state.IsBodyFeature = true;
                    break;
                }
                case "sw_thread":
                {
                    var thread = _features.BuildSwThread(step, (SwThreadDefinition)step.Definition, _currentPlan);
                    state.CreatedFeatures.Add(thread);
                    _features.RegisterStepFeature(step.Index, thread);
                    state.IsBodyFeature = true;
                    break;
                }
                case "cosmetic_thread":
                {
                    var cosmetic = _features.BuildCosmeticThread(step, (CosmeticThreadDefinition)step.Definition);
                    // Thread features attached by the builder are taken into this step, so they
                    // can be deleted with it.
                    state.ThreadFeatures.AddRange(_features.TakeStepThreadFeatures());
                    state.CreatedFeatures.Add(cosmetic);
                    state.CosmeticFeatureName = cosmetic.Name;
                    break;
                }
                case "fillet":
                {
                    var fillet = _features.BuildFillet(step, (FilletDefinition)step.Definition, true);
                    state.CreatedFeatures.Add(fillet);
                    _features.RegisterStepFeature(step.Index, fillet);
                    state.IsBodyFeature = true;
                    break;
                }
                case "chamfer":
                {
                    var chamfer = _features.BuildChamfer(step, (ChamferDefinition)step.Definition);
                    state.CreatedFeatures.Add(chamfer);
                    _features.RegisterStepFeature(step.Index, chamfer);
                    state.IsBodyFeature = true;
                    break;
                }
                case "linear_pattern":
                {
                    var pattern = _features.BuildLinearPattern(step, (LinearPatternDefinition)step.Definition);
                    state.CreatedFeatures.Add(pattern);
                    _features.RegisterStepFeature(step.Index, pattern);
                    state.IsBodyFeature = true;
                    break;
                }
                case "circular_pattern":
                {
                    var pattern = _features.BuildCircularPattern(step, (CircularPatternDefinition)step.Definition);
                    state.CreatedFeatures.Add(pattern);
                    _features.RegisterStepFeature(step.Index, pattern);
                    state.IsBodyFeature = true;
                    break;
                }
                case "mirror":
                {
                    var mirror = _features.BuildMirror(step, (MirrorPatternDefinition)step.Definition);
                    state.CreatedFeatures.Add(mirror);
                    _features.RegisterStepFeature(step.Index, mirror);
                    state.IsBodyFeature = true;
                    break;
                }
                case "sweep":
                {
                    var sweep = _features.BuildSweep(step, (SweepDefinition)step.Definition);
                    state.CreatedFeatures.Add(sweep);
                    _features.RegisterStepFeature(step.Index, sweep);
                    state.IsBodyFeature = true;
                    break;
                }
                case "loft":
                {
                    var loft = _features.BuildLoft(step, (LoftDefinition)step.Definition);
                    state.CreatedFeatures.Add(loft);
                    _features.RegisterStepFeature(step.Index, loft);
                    state.IsBodyFeature = true;
                    break;
                }
                case "sheet_base_flange":
                {
                    var flange = _features.BuildSheetBaseFlange(step, (SheetBaseFlangeDefinition)step.Definition);
                    state.CreatedFeatures.Add(flange);
                    // Extra sheet-metal features created for the flange are taken into this step.
                    state.CreatedFeatures.AddRange(_features.TakeStepSheetFeatures());
                    _features.RegisterStepFeature(step.Index, flange);
                    state.IsBodyFeature = true;
                    break;
                }
                case "sheet_tab":
                {
                    var tab = _features.BuildSheetTab(step, (SheetTabDefinition)step.Definition);
                    state.CreatedFeatures.Add(tab);
                    state.CreatedFeatures.AddRange(_features.TakeStepSheetFeatures());
                    _features.RegisterStepFeature(step.Index, tab);
                    state.IsBodyFeature = true;
                    break;
                }
                case "sheet_fold":
                {
                    var fold = _features.BuildSheetFold(step, (SheetFoldDefinition)step.Definition);
                    state.CreatedFeatures.Add(fold);
                    _features.RegisterStepFeature(step.Index, fold);
                    state.IsBodyFeature = true;
                    break;
                }
                case "import_body":
                    // The bake replaces every body, and its checkpoint comparison does not gate.
                    ExecutePlannedBake(step, (ImportBodyDefinition)step.Definition, state);
                    break;
                default:
                    // An unknown op becomes a step failure, so it goes through rollback and may
                    // still use a runtime fallback.
                    throw new SwStepFailure("no executor for op " + step.Op);
            }
            // An outcome already set during execution is kept. Only a step still Pending becomes
            // Native.
            if (state.Record.Outcome == StepOutcomeKind.Pending)
                state.Record.Outcome = StepOutcomeKind.Native;
        }

        private void ExecutePlannedBake(PlanStep step, ImportBodyDefinition definition, StepState state)
        {
            // Only whole-document replacement is supported: every earlier body feature is deleted
            // before the asset's bodies are imported.
            if (!definition.ReplacesAllBodies)
                throw new SwStepFailure("import_body without replaces_all_bodies is not produced by lowering v1");
            DeleteAllBodyFeatures("planned bake at step " + step.Index);
            var imported = _features.ImportBodies(_assetFiles[definition.Asset], step);
            state.CreatedFeatures.AddRange(imported);
            state.IsBodyFeature = true;
            state.ImportedAsset = definition.Asset;
            foreach (var covered in step.CoveredNodeIds)
                state.Record.Notes.Add("covered node " + covered);
            // Recorded as a planned bake, together with the body steps executed before it.
            BakeRecording.Record(_report, state.Record, true, "server-decided baked span", BodyStepRecordsBefore(step.Index));
            ComparePlannedBakeCheckpoint(step, state);
        }

        private void ComparePlannedBakeCheckpoint(PlanStep step, StepState state)
        {
            if (step.Checkpoint == null)
            {
                state.Record.Notes.Add("planned bake not compared: the plan carries no checkpoint for this step");
                return;
            }
            MeasuredState measured;
            List<CheckpointMismatch> mismatches;
            // Measurement faults are noted on the record instead of failing the step.
            try
            {
                measured = _ctx.Measure.Measure(_ctx.Doc);
                mismatches = CheckpointCompare.Compare(measured, step.Checkpoint, _currentPlan.Tolerances);
            }
            catch (COMException com)
            {
                NotePlannedBakeUncompared(state, "COM fault (0x" + com.HResult.ToString("X8") + "): " + com.Message);
                return;
            }
            catch (SwExportFailure failure)
            {
                NotePlannedBakeUncompared(state, failure.ErrorKind + ": " + failure.Message);
                return;
            }
            // A measurement with non-finite fields is noted as not compared rather than stored.
            var nonFinite = CheckpointDiagnostic.NonFiniteFields(measured);
            if (nonFinite.Count > 0)
            {
                NotePlannedBakeUncompared(state, "the measurement has non-finite " + string.Join(", ", nonFinite.ToArray()));
                return;
            }
            state.Record.Measured = measured;
            state.Record.Mismatches = mismatches;
            // A mismatch is noted and diagnosed but does not fail the bake.
            if (mismatches.Count == 0) return;
            RecordCheckpointDiagnostic(state, "planned_bake", _currentPlan.Tolerances);
            state.Record.Notes.Add("planned bake checkpoint mismatch (not gating; later step checkpoints and the final checkpoint arbitrate): "
                + string.Join("; ", mismatches.ConvertAll(m => m.Field + ": expected " + m.Expected + ", measured " + m.Measured)));
        }

        private void NotePlannedBakeUncompared(StepState state, string why)
        {
            var note = "planned bake not compared (not gating; later step checkpoints and the final checkpoint arbitrate): " + why;
            _options.Log("step " + state.Record.Index + ": " + note);
            state.Record.Notes.Add(note);
        }

        private List<StepRecord> BodyStepRecordsBefore(int stepIndex)
        {
            var records = new List<StepRecord>();
            foreach (var state in _stepStates)
            {
                // Stops at the step's own record, so only earlier body-producing steps are
                // returned, in plan order.
                if (state.Record.Index == stepIndex) break;
                if (state.IsBodyFeature) records.Add(state.Record);
            }
            return records;
        }

        private void RecordCheckpointDiagnostic(StepState state, string phase, PlanTolerances tolerances)
        {
            if (!state.Record.Measured.HasValue || state.Record.Expected == null) return;
            var diagnostic = BuildCheckpointDiagnostic(phase, state.Record.Measured.Value, state.Record.Expected,
                state.Record.Mismatches, tolerances, state.Record.Index);
            state.Record.CheckpointDiagnostic = diagnostic;
            _options.Log("checkpoint diagnostic step " + state.Record.Index + " (" + state.Record.Op + " " + state.Record.Name
                + "): " + diagnostic.Summary());
        }

        private CheckpointDiagnostic BuildCheckpointDiagnostic(string phase, MeasuredState measured, Checkpoint expected,
            List<CheckpointMismatch> mismatches, PlanTolerances tolerances, int beforeIndex)
        {
            int? previousIndex = null;
            MeasuredState? previousMeasured = null;
            Checkpoint previousExpected = null;
            // Searches backwards for the latest earlier step that has both a measurement and a
            // checkpoint, giving the diagnostic a previous state to compare. With beforeIndex set
            // to int.MaxValue, any step qualifies.
            for (int i = _stepStates.Count - 1; i >= 0; i--)
            {
                var state = _stepStates[i];
                if (state.Record.Index < beforeIndex && state.Record.Measured.HasValue && state.Record.Expected != null)
                {
                    previousIndex = state.Record.Index;
                    previousMeasured = state.Record.Measured;
                    previousExpected = state.Record.Expected;
                    break;
                }
            }
            return CheckpointDiagnostic.Build(phase, measured, expected, mismatches, tolerances,
                previousIndex, previousMeasured, previousExpected);
        }

        private void RecordFinalCheckpointDiagnostic(string phase, MeasuredState measured, BuildPlan plan,
            List<CheckpointMismatch> mismatches)
        {
            // Nothing is recorded when the plan has no final checkpoint or no mismatch was found.
            if (plan.FinalCheckpoint == null || mismatches == null || mismatches.Count == 0) return;
            var diagnostic = BuildCheckpointDiagnostic(phase, measured, plan.FinalCheckpoint, mismatches,
                plan.Tolerances, int.MaxValue);
            _report.FinalCheckpointDiagnostics.Add(diagnostic);
            _options.Log("checkpoint diagnostic (" + phase + " document): " + diagnostic.Summary());
        }

        private bool TryIslandAlternate(PlanStep step, StepState state, BuildPlan plan, MeasuredState measured)
        {
            if (step.Op != "extrude") return false;
            var definition = step.Definition as ExtrudeDefinition;
            if (definition == null || definition.Op != "add") return false;
            // Applies only when the additive extrude produced fewer solids than expected while its
            // volume is within tolerance, which points to merged bodies. For example, a checkpoint
            // of 2 solids and 1000 mm3 against a measured 1 solid and 1000.4 mm3 with a relative
            // tolerance of 0.001 allows 1 mm3, so the step is rebuilt.
            if (step.Checkpoint == null || measured.SolidCount >= step.Checkpoint.SolidCount) return false;
            if (Math.Abs(measured.VolumeMm3 - step.Checkpoint.VolumeMm3) >
                plan.Tolerances.VolumeRelative * Math.Max(1d, Math.Abs(step.Checkpoint.VolumeMm3)))
                return false;
            _options.Log("island alternate: rebuilding " + step.Name + " with Merge=false (measured " + measured.SolidCount
                + " solids, checkpoint wants " + step.Checkpoint.SolidCount + ")");
            // The merged extrude is deleted and built again with merging off, then measured
            // afresh.
            foreach (var feature in state.CreatedFeatures) _features.DeleteFeature(feature);
            state.CreatedFeatures.Clear();
            var rebuilt = _features.BuildExtrude(step, definition, plan.Tolerances, false);
            state.CreatedFeatures.Add(rebuilt);
            _features.RegisterStepFeature(step.Index, rebuilt);
            var remeasured = _ctx.Measure.Measure(_ctx.Doc);
            state.Record.Measured = remeasured;
            var mismatches = CheckpointCompare.Compare(remeasured, step.Checkpoint, plan.Tolerances);
            state.Record.Mismatches = mismatches;
            if (mismatches.Count == 0)
            {
                state.Record.Reason = null;
                return true;
            }
            // The record keeps the first remaining mismatch field. The caller then tries the next
            // alternate.
            state.Record.Reason = "checkpoint mismatch (after island alternate): " + mismatches[0].Field;
            return false;
        }

        private bool TryFilletAlternate(PlanStep step, StepState state, BuildPlan plan, List<CheckpointMismatch> mismatches)
        {
            if (step.Op != "fillet") return false;
            var definition = step.Definition as FilletDefinition;
            if (definition == null || step.Checkpoint == null) return false;
            _options.Log("fillet alternate: rebuilding " + step.Name + " without tangent propagation (" + mismatches[0].Field
                + " expected " + mismatches[0].Expected + ", measured " + mismatches[0].Measured + ")");
            foreach (var feature in state.CreatedFeatures) _features.DeleteFeature(feature);
            state.CreatedFeatures.Clear();
            // Bindings are saved before rebuilding, so they can be restored if the alternate build
            // fails.
            var previousBindings = new List<BindingRecord>(state.Record.Bindings);
            state.Record.Bindings.Clear();
            // Equations left behind by the deleted fillet are pruned before the new one is built.
            PruneDanglingEquations(_ctx.Doc, _appendBase != null ? OurFeatureNames() : null);
            var snapshot = SnapshotFeatureNames();
            Feature rebuilt;
            try
            {
                rebuilt = _features.BuildFillet(step, definition, false);
            }
            catch (Exception failure) when (failure is SwStepFailure || failure is COMException)
            {
                _options.Log("fillet alternate failed for " + step.Name + ": " + failure.Message);
                // Anything the failed alternate added is removed by snapshot.
                DeleteFeaturesNotIn(snapshot, "failed fillet alternate at step " + step.Index);
                state.Record.Bindings.Clear();
                state.Record.Bindings.AddRange(previousBindings);
                return false;
            }
            state.CreatedFeatures.Add(rebuilt);
            _features.RegisterStepFeature(step.Index, rebuilt);
            var remeasured = _ctx.Measure.Measure(_ctx.Doc);
            var remaining = CheckpointCompare.Compare(remeasured, step.Checkpoint, plan.Tolerances);
            if (remaining.Count == 0)
            {
                state.Record.Measured = remeasured;
                state.Record.Mismatches = remaining;
                state.Record.Reason = null;
                state.Record.Notes.Add("fillet built without tangent propagation: with it SolidWorks filleted more than the plan's edges ("
                    + mismatches[0].Field + " expected " + mismatches[0].Expected + ", measured " + mismatches[0].Measured + ")");
                return true;
            }
            _options.Log("fillet alternate for " + step.Name + " also missed the checkpoint: " + remaining[0].Field
                + " expected " + remaining[0].Expected + ", measured " + remaining[0].Measured);
            return false;
        }

        private bool TryHoleCutAlternate(PlanStep step, StepState state, BuildPlan plan, List<CheckpointMismatch> wizardMismatches)
        {
            if (step.Op == "hole")
                throw new SwExportFailure("sw_generic_hole_requires_native_api", "Generic holes cannot use cut alternates");
            return false;
        }

        private bool TryLinearReplayAlternate(PlanStep step, StepState state, BuildPlan plan, MeasuredState measured)
        {
            var definition = step.Definition as LinearPatternDefinition;
            // Applies only to a linear pattern that produced fewer solids than its checkpoint
            // expects. VerifyNativeStep has already ensured the checkpoint exists.
            if (definition == null || step.Checkpoint.SolidCount <= measured.SolidCount) return false;
            var target = plan.Steps[definition.Target.StepIndex];
            // The feature builder decides whether the pattern's target step can be replayed.
            if (!_features.CanReplayLinearPattern(definition, target)) return false;
            foreach (var feature in state.CreatedFeatures) _features.DeleteFeature(feature);
            state.CreatedFeatures.Clear();
            state.Record.Bindings.Clear();
            PruneDanglingEquations(_ctx.Doc, _appendBase != null ? OurFeatureNames() : null);
            var snapshot = SnapshotFeatureNames();
            int knownPlanes = _sketchBuilder.KnownPlanes.Count;
            try
            {
                state.CreatedFeatures.AddRange(_features.ReplayLinearPattern(step, definition, target));
                var remeasured = _ctx.Measure.Measure(_ctx.Doc);
                var mismatches = CheckpointCompare.Compare(remeasured, step.Checkpoint, plan.Tolerances);
                if (mismatches.Count == 0)
                {
                    state.Record.Measured = remeasured;
                    state.Record.Mismatches = mismatches;
                    state.Record.Reason = null;
                    _features.RegisterStepFeature(step.Index, state.CreatedFeatures[0]);
                    return true;
                }
                _options.Log("linear replay checkpoint mismatch: " + mismatches[0].Field);
            }
            catch (Exception failure) when (failure is SwStepFailure || failure is COMException)
            {
                _options.Log("linear replay failed: " + failure.Message);
            }
            // On a mismatch or a failure, everything the replay added is deleted, its planes are
            // forgotten, and the step's features list is left empty.
            DeleteFeaturesNotIn(snapshot, "failed linear pattern replay");
            _sketchBuilder.ForgetPlanesFrom(knownPlanes);
            state.CreatedFeatures.Clear();
            return false;
        }

        private bool TryRuntimeFallback(PlanStep step, StepState state, string reason)
        {
            // A fallback is possible only when the step names one and its asset was verified in
            // the bundle.
            if (step.Fallback == null || !_assetFiles.ContainsKey(step.Fallback.Asset)) return false;
            _options.Log("runtime fallback at step " + step.Index + " (" + step.Op + "): " + reason);
            DeleteStepThreads(state, state.ThreadFeatures, "runtime fallback at step " + step.Index);
            foreach (var feature in state.CreatedFeatures) _features.DeleteFeature(feature);
            state.CreatedFeatures.Clear();
            // The fallback replaces all bodies, not just this step's, so every earlier body
            // feature is deleted before import.
            DeleteAllBodyFeatures("runtime fallback at step " + step.Index);
            var imported = _features.ImportBodies(_assetFiles[step.Fallback.Asset], step);
            state.CreatedFeatures.AddRange(imported);
            state.IsBodyFeature = true;
            state.ImportedAsset = step.Fallback.Asset;
            // The old measurement is cleared first, so a step without a checkpoint does not keep
            // stale values.
            state.Record.Measured = null;
            state.Record.Mismatches = new List<CheckpointMismatch>();
            BakeRecording.Record(_report, state.Record, false, "runtime baked fallback: " + reason, BodyStepRecordsBefore(step.Index));
            if (step.Checkpoint != null)
            {
                var measured = _ctx.Measure.Measure(_ctx.Doc);
                var mismatches = CheckpointCompare.Compare(measured, step.Checkpoint, _currentPlan.Tolerances);
                state.Record.Measured = measured;
                state.Record.Mismatches = mismatches;
                // A fallback asset that itself misses the checkpoint aborts the export instead of
                // trying anything further.
                if (mismatches.Count > 0)
                    throw new SwExportFailure("verify_failed", "the runtime fallback asset itself diverged from the checkpoint at step "
                        + step.Index + ": " + mismatches[0].Field);
            }
            return true;
        }

        internal static int CountFatalFeatureErrors(IModelDoc2 doc)
        {
            // Lazily walks the top-level features. ReopenGatePolicy reaches sub-features through
            // SubFeatures.
            IEnumerable<Feature> AllFeatures()
            {
                var feature = (Feature)doc.FirstFeature();
                while (feature != null)
                {
                    yield return feature;
                    feature = (Feature)feature.GetNextFeature();
                }
            }
            return ReopenGatePolicy.CountFatalFeatures(AllFeatures(), feature => feature.Name, SubFeatures, IsFatalFeature);
        }

        private void DeleteStepThreads(StepState state, List<Feature> threads, string why)
        {
            if (threads == null || threads.Count == 0) return;
            var remaining = _features.DeleteThreadFeatures(threads);
            _options.Log("removed " + (threads.Count - remaining.Count) + " of " + threads.Count + " cosmetic thread(s) of step "
                + state.Record.Index + " (" + why + ")");
            threads.Clear();
            // For a cosmetic_thread step, threads that cannot be removed abort the export. For
            // other steps they become a note, and the reopen gate decides.
            if (remaining.Count > 0 && state.Record.Op == "cosmetic_thread")
                throw new SwExportFailure("step_failed", "could not remove incorrect Cosmetic Thread metadata: "
                    + string.Join(", ", remaining.ToArray()));
            if (remaining.Count > 0)
                state.Record.Notes.Add("cosmetic thread(s) " + string.Join(", ", remaining.ToArray()) + " still present or unconfirmed after the delete ("
                    + why + "); the reopen gate arbitrates the document");
        }

        private void DeleteAllBodyFeatures(string why)
        {
            // Cosmetic thread steps are handled first, newest first. Their metadata is deleted and
            // the steps downgraded, because the bodies they annotate are about to be replaced.
            foreach (var threadState in _stepStates.Where(s => s.Record.Op == "cosmetic_thread" && s.ThreadFeatures.Count > 0).Reverse())
            {
                DeleteStepThreads(threadState, threadState.ThreadFeatures, why);
                threadState.CreatedFeatures.Clear();
                threadState.Record.Outcome = StepOutcomeKind.Skipped;
                threadState.Record.Reason = "Cosmetic Thread metadata lost when its body was replaced: " + why;
                threadState.Record.Bindings.Clear();
            }
            // Body steps are emptied newest first, and each step's registered feature is cleared,
            // so later lookups cannot resolve a deleted feature.
            for (int i = _stepStates.Count - 1; i >= 0; i--)
            {
                var state = _stepStates[i];
                if (!state.IsBodyFeature) continue;
                DeleteStepThreads(state, state.ThreadFeatures, why);
                foreach (var feature in state.CreatedFeatures) _features.DeleteFeature(feature);
                state.CreatedFeatures.Clear();
                _features.RegisterStepFeature(state.Record.Index, null);
                _options.Log("deleted body features of step " + state.Record.Index + " (" + why + ")");
            }
            try
            {
                // Rebuild errors are ignored. Sketches left unsolved are handled next.
                _ctx.Doc.EditRebuild3();
            }
            catch
            {
            }
            // In each step, at most one sketch is removed: the first whose status is neither fully
            // nor under constrained. A status that cannot be read is skipped.
            for (int i = _stepStates.Count - 1; i >= 0; i--)
            {
                var state = _stepStates[i];
                foreach (var feature in state.CreatedFeatures)
                {
                    if (feature.GetTypeName2() != "ProfileFeature") continue;
                    int status;
                    try
                    {
                        status = ((ISketch)feature.GetSpecificFeature2()).GetConstrainedStatus();
                    }
                    catch
                    {
                        continue;
                    }
                    if (status == (int)swConstrainedStatus_e.swFullyConstrained ||
                        status == (int)swConstrainedStatus_e.swUnderConstrained)
                        continue;
                    _options.Log("removing unsolved sketch " + feature.Name + " (status " + status + ") with the bake; the step table records it");
                    _features.DeleteFeature(feature);
                    state.CreatedFeatures.Remove(feature);
                    state.Record.Notes.Add("sketch removed at bake time (constraint status " + status + ")");
                    break;
                }
            }
            // Equations that pointed at deleted features are pruned. In an appended document only
            // this run's own ones are eligible.
            PruneDanglingEquations(_ctx.Doc, _appendBase != null ? OurFeatureNames() : null);
        }

        // ---- builder callbacks -------------------------------------------------

        public void RecordProbe(ProbeRecord record)
        {
            // Probes reported when no step is running are ignored.
            if (_currentRecord != null) _currentRecord.Probes.Add(record);
        }

        public void RecordBinding(BindingRecord record)
        {
            if (_currentRecord != null) _currentRecord.Bindings.Add(record);
        }

        public void RecordNote(string note)
        {
            if (_currentRecord != null && !string.IsNullOrEmpty(note)) _currentRecord.Notes.Add(note);
        }

        public Edge[] MatchEdges(EdgeProbeGroup group)
        {
            var matched = new List<Edge>();
            // The union of all per-probe matches, with duplicates removed and first-seen order
            // kept.
            foreach (var perProbe in MatchEdgesPerProbe(group))
                foreach (var edge in perProbe)
                    if (!matched.Contains(edge)) matched.Add(edge);
            return matched.ToArray();
        }

        public Edge[][] MatchEdgesPerProbe(EdgeProbeGroup group)
        {
            var candidates = new List<MatchCandidate>();
            var edges = new List<Edge>();
            int index = 0;
            // Candidates are numbered across solid bodies first and then sheet bodies. The index
            // ties each candidate to its edge.
            foreach (var bodyObj in _ctx.Measure.SolidBodies(_ctx.Doc).Concat(_ctx.Measure.SheetBodies(_ctx.Doc)))
            {
                foreach (var item in SwCom.Objs(SwCom.Call(() => (object)((IBody2)bodyObj).GetEdges(), "GetEdges", _ctx.Log, 6)))
                {
                    var edge = (Edge)item;
                    // An edge without a start vertex gets no length.
                    double? length = edge.GetStartVertex() != null ? SwEdgeGeometry.LengthMm(edge) : (double?)null;
                    candidates.Add(new MatchCandidate
                    {
                        Index = index,
                        Name = "edge" + index,
                        LengthMm = length,
                        ClosestPoint = p =>
                        {
                            // Probe points are in millimetres; they are passed to SolidWorks in
                            // metres and the closest point is converted back.
                            var point = SwCom.Dbls(edge.GetClosestPointOn(p.X * .001, p.Y * .001, p.Z * .001));
                            return new Vec3(point[0] * 1000d, point[1] * 1000d, point[2] * 1000d);
                        }
                    });
                    edges.Add(edge);
                    index++;
                }
            }
            var perProbe = new List<Edge[]>();
            foreach (var probe in group.Probes)
            {
                // A non-positive group tolerance falls back to 0.001 mm.
                var resolution = ProbeMatcher.MatchEdge(probe, candidates, group.ToleranceMm > 0d ? group.ToleranceMm : 0.001);
                RecordProbe(new ProbeRecord
                {
                    Kind = "edge",
                    Result = resolution.Result,
                    WorstDistanceMm = resolution.WorstSampleDistanceMm,
                    Detail = resolution.Detail
                });
                // An unmatched or ambiguous probe fails the step after its result has been
                // recorded.
                if (resolution.Result == "unmatched" || resolution.Result == "ambiguous")
                    throw new SwStepFailure("probe_unmatched (" + resolution.Result + "): " + resolution.Detail);
                // Matched candidate indices are mapped back to their edges.
                perProbe.Add(resolution.MatchedCandidates.Select(candidateIndex => edges[candidateIndex]).ToArray());
            }
            return perProbe.ToArray();
        }

        public string ResolveThreadProfileAsset(SwThreadProfile profile)
        {
            return ResolveThreadProfileAssetCore(profile?.Source, profile?.Type);
        }

        private string ResolveThreadProfileAssetCore(SwThreadProfileSource source, string nativeType)
        {
            string assetPath;
            // Fails when the source, the plan, the profile store or a verified asset file is
            // unavailable.
            if (source == null || _currentPlan == null || _profiles == null || !_assetFiles.TryGetValue(source.Artifact, out assetPath))
                throw new SwStepFailure("sw_thread_profile_asset_unavailable");
            var asset = _currentPlan.Assets.SingleOrDefault(row => row.Path == source.Artifact);
            // The asset must be a .sldlfp file. The plan's digest must equal "sha256:" plus the
            // source's evidence digest, and the file on disk must hash to the same value.
            if (asset == null || !assetPath.EndsWith(".sldlfp", StringComparison.OrdinalIgnoreCase) ||
                asset.Sha256 != "sha256:" + source.EvidenceSha256 || SwIntake.Sha256OfFile(assetPath) != asset.Sha256)
                throw new SwStepFailure("sw_thread_profile_asset_identity_mismatch");
            // Backslashes become slashes before the file name is taken, so any directory part is
            // dropped. "dir\\M6" gives "M6", and ".sldlfp" is added below when missing.
            var fileName = Path.GetFileName((nativeType ?? "").Replace('\\', '/'));
            if (string.IsNullOrWhiteSpace(fileName) || fileName == "." || fileName == ".." ||
                fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new SwStepFailure("sw_thread_profile_type_filename_invalid");
            if (!fileName.EndsWith(".sldlfp", StringComparison.OrdinalIgnoreCase)) fileName += ".sldlfp";
            // Each evidence digest gets its own thread- folder, so profiles from different sources
            // do not overwrite each other.
            var prepared = _profiles.Prepare(Path.Combine("thread-" + source.EvidenceSha256, fileName));
            File.Copy(assetPath, prepared, true);
            // The prepared copy is hashed again, so a failed or partial copy is refused.
            if (SwIntake.Sha256OfFile(prepared) != asset.Sha256)
                throw new SwStepFailure("sw_thread_profile_materialization_mismatch");
            return prepared;
        }

        internal string HoleSeed(NativeHoleTemplateSeed seed)
        {
            // The seed's digest must be exactly 64 characters long to qualify.
            if (seed == null || seed.Sha256 == null || seed.Sha256.Length != 64)
                throw new SwStepFailure("sw_hole_template_seed_not_qualified");
            var directory = Path.Combine(_options.RunDir, "native-hole-templates");
            Directory.CreateDirectory(directory);
            // The resource name is the same file name under the fixed prefix, so the seed decides
            // which embedded file is copied.
            var local = Path.Combine(directory, seed.FileName);
            if (!File.Exists(local))
            {
                using (var resource = typeof(SwExporter).Assembly.GetManifestResourceStream("ElveVel.Native." + seed.FileName))
                using (var output = new FileStream(local, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                {
                    if (resource == null) throw new SwStepFailure("sw_hole_template_resource_missing");
                    resource.CopyTo(output);
                }
            }
            // Checked on every call, whether the file was just written or already present.
            if (SwIntake.Sha256OfFile(local) != "sha256:" + seed.Sha256)
                throw new SwStepFailure("sw_hole_template_resource_mismatch");
            return local;
        }

        internal string TapSeed(int fastenerType, int actualType, bool throughAllThread = false)
        {
            // Accepted combinations: actualType 48 requires fastenerType 43; actualType 46 accepts
            // fastenerType 43 or 42; every other combination fails.
            bool through = actualType == 48;
            bool tapped = fastenerType == 43;
            if (actualType != 46 && !through || (through && !tapped || !tapped && fastenerType != 42))
                throw new SwStepFailure("sw_hole_template_catalog_unqualified");
            // throughAllThread is allowed only with actualType 48.
            if (throughAllThread && !through)
                throw new SwStepFailure("sw_hole_template_thread_termination_unqualified");
            // The flags choose one embedded file. throughAllThread wins first, then through, then
            // tapped, and otherwise the blind cosmetic file is used.
            var fileName = throughAllThread ? "ThroughAllTappedHole.v1.sldlfp"
                : through ? "ThroughTappedHole.v1.sldlfp"
                : tapped ? "BlindTappedHole.v1.sldlfp"
                : "BlindCosmeticTap.v1.sldlfp";
            var resourceName = "ElveVel.Native." + fileName;
            // Each file name has its own fixed digest, and the local copy must match it exactly.
            var pin = throughAllThread ? "92ef748cbe7b8b55082532f55dd182975cbabb1f576fcc3dcc1c21e626b26c16"
                : through ? "2da8fa39320ce8b38f9b9d7481532ce20918ad33babc4ba2cfa1a068754c5019"
                : tapped ? "22d7c6161e8145b165e2814c30f42c1b2df8b93ae80da7c697a286c63bd643f9"
                : "73b5ac79c6fab1284763325a58fb43a98d0fb3eb19b6ea436276f7fd722f5bd2";
            var directory = Path.Combine(_options.RunDir, "native-hole-templates");
            Directory.CreateDirectory(directory);
            var local = Path.Combine(directory, fileName);
            if (!File.Exists(local))
            {
                using (var resource = typeof(SwExporter).Assembly.GetManifestResourceStream(resourceName))
                using (var output = new FileStream(local, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                {
                    if (resource == null) throw new SwStepFailure("sw_hole_template_resource_missing");
                    resource.CopyTo(output);
                }
            }
            if (SwIntake.Sha256OfFile(local) != "sha256:" + pin)
                throw new SwStepFailure("sw_hole_template_resource_mismatch");
            return local;
        }

        internal static IEnumerable<Feature> SubFeatures(Feature parent)
        {
            // Lazily yields the direct sub-features of the parent, in tree order.
            var child = (Feature)parent.GetFirstSubFeature();
            while (child != null)
            {
                yield return child;
                child = (Feature)child.GetNextSubFeature();
            }
        }

        internal static bool IsFatalFeature(Feature feature)
        {
            bool isWarning = false;
            // If reading the error code throws, code 1 with no warning flag goes to
            // FeatureHealth.IsFatal.
            int code = 1;
            try
            {
                code = feature.GetErrorCode2(out isWarning);
            }
            catch
            {
            }
            return FeatureHealth.IsFatal(code, isWarning);
        }
    }
}
