/*
 * Runs a list of dimension edits against a closed SolidWorks assembly and writes one JSON row of
 * evidence per edit. Run checks the inputs and hashes the source file. It then starts a session,
 * and Perturb opens the assembly read-only, saves a baseline inspection and passes each edit in
 * turn to Edit. Edit finds a part or mate dimension, sets and rebuilds it, reads it back, writes
 * evidence files and then calls Restore, which compares a fresh inspection with the baseline. One
 * EditContext carries the open assembly, the baseline and the part-hash dictionary, which Run
 * checks again after the session closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    /// <summary>
    /// Perturbs a closed assembly through its API: part dimensions named by the component
    /// document and configuration, or an assembly mate dimension. Each edit is rebuilt,
    /// inspected and recorded, then restored.
    /// </summary>
    public static class SwAssemblyPerturb
    {
        /// <summary>
        /// Name of the final record; Perturb also writes it early, just before it throws on a
        /// failed restore, so the rows already made are kept.
        /// </summary>
        private const string PerturbFile = "perturb.json";

        /// <summary>
        /// Checks the inputs before starting SolidWorks: the source must be an existing .sldasm
        /// (extension compared case-insensitively), the request must parse, and the output
        /// directory must be empty or absent. The record it returns is the same one written to
        /// perturb.json.
        /// </summary>
        public static JsonValue.Object Run(SwAssemblyPerturbOptions options)
        {
            var sourcePath = Path.GetFullPath(options.SourcePath);
            var outputDir = Path.GetFullPath(options.OutputDir);
            if (!File.Exists(sourcePath) || !sourcePath.EndsWith(".sldasm", StringComparison.OrdinalIgnoreCase))
                throw new SwExportFailure("source_invalid", "perturb-assembly requires an existing .sldasm");
            var requestPath = Path.GetFullPath(options.RequestPath);
            if (!File.Exists(requestPath))
                throw new SwExportFailure("precondition", "perturb request not found: " + requestPath);
            IReadOnlyList<AssemblyPerturbEdit> edits;
            // A parse error is wrapped again as a precondition SwExportFailure, so callers handle
            // one exception type for every bad input.
            try { edits = AssemblyPerturbRequest.Parse(File.ReadAllText(requestPath)); }
            catch (AssemblyPerturbRequestError e) { throw new SwExportFailure("precondition", e.Message); }
            // A directory that already holds entries is refused so that evidence from another run
            // can never sit beside this one; an absent or empty directory is accepted and then
            // created.
            if (Directory.Exists(outputDir) && Directory.EnumerateFileSystemEntries(outputDir).Any())
                throw new SwExportFailure("precondition", "perturb output directory must be empty");
            Directory.CreateDirectory(outputDir);
            // A null log becomes a no-op delegate, so the rest of the code can call log without
            // checking.
            var log = options.Log ?? delegate { };
            log("perturb-assembly source=" + sourcePath + " request=" + requestPath + " output=" + outputDir +
                " (" + edits.Count + " edit(s))");
            // Taken before SolidWorks opens anything; it is compared again only after the session
            // has been disposed.
            var sourceSha = SwIntake.Sha256OfFile(sourcePath);
            // Filled by PartTarget the first time an edit targets a part document; the keys are
            // compared case-insensitively, like Windows paths.
            var partHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var totalWatch = Stopwatch.StartNew();
            var runDir = Path.Combine(outputDir, "run");
            // Null and empty both fall back to the fixed default install path.
            var swExe = string.IsNullOrEmpty(options.SolidWorksExe)
                ? "C:\\Program Files\\SOLIDWORKS Corp\\SOLIDWORKS\\SLDWORKS.exe"
                : options.SolidWorksExe;
            JsonValue.Object documentRecord;
            using (var session = new SwSession(
                runDir,
                swExe,
                log))
            {
                try
                {
                    session.Start(300);
                    documentRecord = Perturb(session, sourcePath, sourceSha, edits, outputDir,
                        options.ExecutorVersion, partHashes, log);
                    // Perturb can return normally even though the watchdog killed SolidWorks;
                    // FailureAfterKill turns that into an exception, so no record from a killed
                    // session is written.
                    var abandoned = SwWatchdog.FailureAfterKill();
                    if (abandoned != null) throw abandoned;
                }
                catch (Exception exception)
                {
                    // The watchdog's failure, when there is one, replaces the caught exception;
                    // otherwise the bare throw rethrows the original with its stack trace intact.
                    var abandoned = SwWatchdog.FailureAfterKill(exception);
                    if (abandoned != null) throw abandoned;
                    throw;
                }
            }
            // These checks run after the using block has disposed the session, so they also cover
            // anything that touched the files while the session closed.
            if (SwIntake.Sha256OfFile(sourcePath) != sourceSha)
                throw new SwExportFailure("source_modified", "the source assembly changed during perturbation: " + sourcePath);
            // Each part document hashed when it was first targeted must still exist and match; a
            // deleted part also counts as modified.
            foreach (var part in partHashes)
            {
                if (!File.Exists(part.Key) || SharedSha256(part.Key) != part.Value)
                    throw new SwExportFailure("source_modified", "an edited part document changed during perturbation: " + part.Key);
            }
            // Written as UTF-8 without a byte order mark, the same as WriteJson.
            File.WriteAllText(
                Path.Combine(outputDir, PerturbFile),
                Json.Write(documentRecord),
                new UTF8Encoding(false));
            // The summary lists "id status" for every row, in request order.
            log("perturb-assembly done in " + totalWatch.Elapsed.TotalSeconds.ToString("0.0") + " s: " +
                string.Join(", ", ((JsonValue.Array)documentRecord.Get("edits")).Items.Cast<JsonValue.Object>()
                    .Select(row => row.Get("id").AsString() + " " + row.Get("status").AsString())));
            return documentRecord;
        }

        /// <summary>
        /// State shared by all edits of one run: the open assembly, the inspector, the baseline
        /// inspection that Restore compares against, its What's Wrong count that Rebuild compares
        /// against, the output directory, and the part-hash dictionary that belongs to Run.
        /// </summary>
        private sealed class EditContext
        {
            public ISldWorks Sw;
            public IModelDoc2 Assembly;
            public SwAssemblyInspector Inspector;
            public JsonValue.Object Before;
            public long BeforeWhatsWrong;
            public string Output;
            public Dictionary<string, string> PartHashes;
            public Action<string> Log;
        }

        /// <summary>
        /// One resolved edit target. Part is null for a mate, which makes Rebuild skip the part
        /// rebuild and Record skip the part evidence. OpenedConfiguration is non-null only when the
        /// edit names a configuration other than the active one; Restore shows that configuration
        /// again.
        /// </summary>
        private sealed class EditTarget
        {
            public IDimension Dimension;
            public IModelDoc2 Part;
            public string Configuration;
            public string OpenedConfiguration;
        }

        private static JsonValue.Object Perturb(SwSession session, string source, string sourceSha,
            IReadOnlyList<AssemblyPerturbEdit> edits, string output, string executorVersion,
            Dictionary<string, string> partHashes, Action<string> log)
        {
            var sw = session.Sw;
            int err = 0, warn = 0;
            // Opened silent and read-only, so the edits live only in the in-memory document; Run's
            // hash checks confirm afterwards that the file on disk is unchanged.
            var doc = (IModelDoc2)SwCom.Call(() => sw.OpenDoc6(source, (int)swDocumentTypes_e.swDocASSEMBLY,
                (int)(swOpenDocOptions_e.swOpenDocOptions_Silent | swOpenDocOptions_e.swOpenDocOptions_ReadOnly),
                "", ref err, ref warn), "OpenDoc6(perturb, read-only)", log);
            if (doc == null)
                throw new SwExportFailure("precondition", "could not open " + source + " for perturbation (errors " + err + ")");
            // Stays null until GetTitle succeeds; the finally block uses it to decide whether
            // there is a document to close.
            string title = null;
            try
            {
                title = doc.GetTitle();
                // With this warning SolidWorks hands back the copy already in memory, which may
                // differ from the file, so the run refuses instead of editing it.
                if ((warn & (int)swFileLoadWarning_e.swFileLoadWarning_AlreadyOpen) != 0)
                    throw new SwExportFailure("precondition", "perturb target is already open; the edits would act on memory, not the file");
                var inspector = new SwAssemblyInspector(sw, log);
                // The baseline: written to before.json and kept in the context, where Restore
                // compares each later inspection against it.
                var before = inspector.InspectOpen(doc);
                WriteJson(Path.Combine(output, "before.json"), before);
                // The same array object is placed into record, so rows added in the loop show up
                // both in the returned record and in the early write on failure.
                var editedRows = new JsonValue.Array();
                var record = new JsonValue.Object
                {
                    { "schema", S("solidworks_assembly_dimension_perturb.v1") },
                    { "source_path", S(source) },
                    { "source_sha256", S(sourceSha) },
                    { "solidworks_revision", S(session.Revision) },
                    { "executor_version", S(executorVersion ?? "") },
                    { "before", S("before.json") },
                    { "edits", editedRows },
                };
                var context = new EditContext
                {
                    Sw = sw,
                    Assembly = doc,
                    Inspector = inspector,
                    Before = before,
                    Output = output,
                    PartHashes = partHashes,
                    Log = log,
                    BeforeWhatsWrong = ((JsonValue.Number)before.Get("whats_wrong_count")).AsInt,
                };
                // Edits run in request order on the one open assembly, and each is restored before
                // the next one starts.
                foreach (var edit in edits)
                {
                    var watch = Stopwatch.StartNew();
                    string restoreMismatch;
                    var row = Edit(context, edit, out restoreMismatch);
                    editedRows.Add(row);
                    log("perturb " + edit.Id + " (" + edit.Kind + "): " + row.Get("status").AsString() + " in " +
                        watch.Elapsed.TotalSeconds.ToString("0.0") + " s");
                    // After a failed restore the assembly is no longer the one that was inspected,
                    // so no later edit is tried; the partial record is written first so the
                    // finished rows survive the throw.
                    if (restoreMismatch != null)
                    {
                        WriteJson(Path.Combine(output, PerturbFile), record);
                        throw new SwExportFailure("source_restore_failed",
                            "edit " + edit.Id + " was not undone: " + restoreMismatch);
                    }
                }
                return record;
            }
            finally
            {
                // Closing happens in finally, so a failed edit still closes the document; a
                // COMException on close is only logged, so it does not hide the exception that is
                // already propagating.
                if (title != null)
                    try
                    {
                        SwCom.Call(() => sw.CloseDoc(title), "CloseDoc(perturb)", log);
                    }
                    catch (COMException e) { log("CloseDoc(perturb) failed; the session is likely lost: " + e.Message); }
            }
        }

        /// <summary>One edit: resolve its target, set and rebuild, record, then restore to its original value.</summary>
        private static JsonValue.Object Edit(EditContext context, AssemblyPerturbEdit edit, out string restoreMismatch)
        {
            // Stays null unless Restore ran and reported a difference.
            restoreMismatch = null;
            var row = new JsonValue.Object();
            row.Add("id", S(edit.Id));
            row.Add("kind", S(edit.Kind));
            string matchedBy = null;
            var status = "ok";
            string reason = null;
            // Stays null until the first read succeeds; Restore then has no value to set back and
            // only restores the configuration.
            double? original = null;
            long? whatsWrong = null;
            bool? restored = null;
            string assemblyFile = null, partFile = null, stepFile = null;
            // Any kind other than "part_dimension" is resolved as a mate edit.
            var target = edit.Kind == "part_dimension"
                ? PartTarget(context, edit, out status, out reason, out matchedBy)
                : MateTarget(context, edit, out status, out reason);
            // A null target means the resolver has already set a non-ok status and reason; the row
            // is written with nothing edited and restored left null.
            if (target != null)
            {
                // The target is left as it was found: the configuration shown back, the value back.
                bool edited = false;
                try
                {
                    if (target.OpenedConfiguration != null)
                    {
                        edited = true;
                        // edited is set true before Activate because Activate may throw after
                        // changing the configuration; it goes back to false only when the part
                        // stayed in its opened configuration, where there is nothing to restore.
                        if (!Activate(target, context.Log))
                        {
                            edited = false;
                            throw new NotSupportedException("the part document stays in configuration " +
                                target.OpenedConfiguration + ": SolidWorks did not show " + target.Configuration +
                                ", so its inspection and STEP would not show the edit");
                        }
                        // The dimension is looked up again once the named configuration is shown,
                        // replacing the one PartTarget found in the previously active
                        // configuration.
                        target.Dimension = SwCom.Call(() => target.Part.Parameter(edit.Dimension) as IDimension,
                            "Parameter(" + edit.Dimension + ", " + target.Configuration + ")", context.Log);
                        if (target.Dimension == null)
                            throw new NotSupportedException("no dimension " + edit.Dimension + " in configuration " + target.Configuration);
                    }
                    // If this read throws, edited keeps its earlier value: true after a
                    // configuration change, so Restore shows the old configuration again, and
                    // false otherwise. If SetValue throws, edited is already true and Restore sets
                    // the original value back.
                    original = ReadValue(target, context.Log);
                    edited = true;
                    SetValue(target, edit.ValueSi, context.Log);
                }
                catch (Exception exception)
                {
                    // Expected COM and API failures become an edit_failed row; any other
                    // exception, or any exception after the watchdog fired, escapes and ends the
                    // whole run.
                    if (!IsEditFailure(exception)) throw;
                    status = "edit_failed";
                    reason = Describe(exception);
                }
                if (status == "ok")
                {
                    try
                    {
                        // A non-null string means the rebuild could not be called clean; the
                        // What's Wrong count is still recorded in the row.
                        string failure = Rebuild(context, target, out long rebuiltWhatsWrong);
                        whatsWrong = rebuiltWhatsWrong;
                        if (failure != null)
                        {
                            status = "rebuild_failed";
                            reason = failure;
                        }
                    }
                    catch (Exception exception)
                    {
                        if (!IsEditFailure(exception)) throw;
                        status = "rebuild_failed";
                        reason = "the rebuild failed: " + Describe(exception);
                    }
                }
                if (status == "ok")
                {
                    // A driving equation or design table can snap the dimension, so the edit
                    // only succeeds when the value reads back as requested.
                    try
                    {
                        double applied = ReadValue(target, context.Log);
                        if (!AssemblyPerturbRestore.SameValue(edit.ValueSi, applied))
                        {
                            status = "edit_failed";
                            reason = "the dimension reads " + R(applied) + " after the rebuild, not the requested " +
                                R(edit.ValueSi) + " (an equation or a design table may drive it)";
                        }
                    }
                    catch (Exception exception)
                    {
                        if (!IsEditFailure(exception)) throw;
                        status = "edit_failed";
                        reason = "the edited dimension could not be read back: " + Describe(exception);
                    }
                }
                if (status == "ok")
                {
                    // Only reached when the set, the rebuild and the read-back have all succeeded.
                    try { Record(context, edit, target, out assemblyFile, out partFile, out stepFile); }
                    catch (Exception exception)
                    {
                        if (!IsEditFailure(exception)) throw;
                        status = "edit_failed";
                        reason = "the edited state could not be recorded: " + Describe(exception);
                        // A file half-written as evidence must never sit beside a failed row.
                        assemblyFile = partFile = stepFile = null;
                        // RecordFiles returns the same names Record writes to, so every possible
                        // evidence file is removed; an IOException, such as a locked file, is
                        // ignored so the row still reports the recording failure.
                        foreach (var name in RecordFiles(edit))
                            try { File.Delete(Path.Combine(context.Output, name)); }
                            catch (IOException) { }
                    }
                }
                // Restore runs whenever the target may have changed, including after a failed edit
                // or rebuild, not only after success.
                if (edited)
                {
                    restoreMismatch = Restore(context, target, original);
                    restored = restoreMismatch == null;
                }
            }
            // Every row has the same keys in the same order, with JSON null for absent values;
            // matched_by is the one key added only when a file-name match was used.
            row.Add("status", S(status));
            row.Add("reason", reason == null ? (JsonValue)new JsonValue.Null() : S(reason));
            row.Add("original_value_si", original == null ? (JsonValue)new JsonValue.Null() : N(original.Value));
            row.Add("value_si", N(edit.ValueSi));
            if (matchedBy != null) row.Add("matched_by", S(matchedBy));
            row.Add("assembly", assemblyFile == null ? (JsonValue)new JsonValue.Null() : S(assemblyFile));
            row.Add("part", partFile == null ? (JsonValue)new JsonValue.Null() : S(partFile));
            row.Add("part_step", stepFile == null ? (JsonValue)new JsonValue.Null() : S(stepFile));
            row.Add("whats_wrong_count", whatsWrong == null ? (JsonValue)new JsonValue.Null() : new JsonValue.Number(whatsWrong.Value, true, false));
            row.Add("restored", restored == null ? (JsonValue)new JsonValue.Null() : new JsonValue.Bool(restored.Value));
            return row;
        }

        /// <summary>The part document's dimension, or the reason this edit cannot be made.</summary>
        private static EditTarget PartTarget(EditContext context, AssemblyPerturbEdit edit,
            out string status, out string reason, out string matchedBy)
        {
            status = "ok";
            reason = null;
            matchedBy = null;
            // GetComponents(false) returns components at every level, not only the top one.
            // Components with no readable path are dropped; when the edit names a configuration,
            // only components that reference it are kept. Sorting by Name2 in ordinal order makes
            // the choice among matches repeatable.
            var components = SwCom.Objs(SwCom.Call(() => (object)((IAssemblyDoc)context.Assembly).GetComponents(false),
                    "GetComponents(perturb)", context.Log))
                .Cast<IComponent2>()
                .Select(component => new { Component = component, Path = PathOf(component), Name = component.Name2 })
                .Where(item => item.Path != null &&
                    (edit.Configuration == null || ReferencedConfiguration(item.Component) == edit.Configuration))
                .OrderBy(item => item.Name, StringComparer.Ordinal)
                .ToList();
            // Full paths are matched exactly first, ignoring case.
            string wanted = FullPath(edit.DocumentPath);
            var matches = components
                .Where(item => string.Equals(item.Path, wanted, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Fallback by file name, accepted only when all components with that file name point
            // to one document. Example: p.sldprt under C:\a and under D:\b gives two distinct
            // paths and no match; three components all at C:\a\p.sldprt give one path and
            // matched_by "file_name".
            if (matches.Count == 0)
            {
                string fileName = Path.GetFileName(wanted);
                var byFileName = components
                    .Where(item => string.Equals(Path.GetFileName(item.Path), fileName, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (byFileName.Select(item => item.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1)
                {
                    matches = byFileName;
                    matchedBy = "file_name";
                }
            }
            if (matches.Count == 0)
            {
                status = "component_not_found";
                reason = "no single component document matches " + edit.DocumentPath +
                    (edit.Configuration == null ? "" : " in configuration " + edit.Configuration);
                return null;
            }
            // All matches share one path, whether from the exact match or the single file-name
            // path, so the first one names the document for all of them.
            string documentPath = matches[0].Path;
            // The part document's hash is taken when it is first targeted, before any edit.
            if (!context.PartHashes.ContainsKey(documentPath))
                context.PartHashes.Add(documentPath, SharedSha256(documentPath));
            IModelDoc2 part = null;
            // The first component in name order whose document loads supplies the part; the others
            // are tried only when an earlier one cannot be loaded.
            foreach (var match in matches)
            {
                part = LoadedDocument(match.Component, context.Log);
                if (part != null)
                {
                    context.Log("perturb: " + edit.Id + " edits " + documentPath + " through " + match.Name +
                        (matchedBy == null ? "" : " (matched by file name)"));
                    break;
                }
            }
            if (part == null)
            {
                status = "edit_failed";
                reason = "the part document of " + matches[0].Name + " is not loaded (suppressed or unresolvable)";
                return null;
            }
            string active;
            try
            {
                active = ActiveConfiguration(part, context.Log);
            }
            catch (COMException e)
            {
                status = "edit_failed";
                reason = "the active configuration of " + documentPath + " could not be read: " + Describe(e);
                return null;
            }
            if (active == null)
            {
                status = "edit_failed";
                reason = "the active configuration of " + documentPath + " could not be read";
                return null;
            }
            if (edit.Configuration == null &&
                !matches.Any(item => ReferencedConfiguration(item.Component) == active))
            {
                // A document loaded only under a non-active configuration (the shown one alone
                // suppressed, say) would silently edit a different one.
                status = "edit_failed";
                reason = "no component of " + documentPath + " references its active configuration " + active +
                    ", the one an edit naming no configuration changes";
                return null;
            }
            IDimension dimension;
            try
            {
                // A null result here is no exception: it means no dimension has that name, and it
                // is reported as dimension_not_found, not as edit_failed.
                dimension = SwCom.Call(() => part.Parameter(edit.Dimension) as IDimension,
                    "Parameter(" + edit.Dimension + ")", context.Log);
            }
            catch (COMException e)
            {
                status = "edit_failed";
                reason = Describe(e);
                return null;
            }
            if (dimension == null)
            {
                status = "dimension_not_found";
                reason = "no dimension " + edit.Dimension + " in " + documentPath;
                return null;
            }
            // OpenedConfiguration is set only when a named configuration differs from the active
            // one; when the edit names the active configuration or none, no configuration switch
            // happens.
            return new EditTarget
            {
                Dimension = dimension,
                Part = part,
                Configuration = edit.Configuration,
                OpenedConfiguration = edit.Configuration != null && edit.Configuration != active ? active : null,
            };
        }

        private static string ActiveConfiguration(IModelDoc2 document, Action<string> log)
        {
            // The null-conditional chain yields null instead of throwing when there is no
            // configuration manager or no active configuration; callers treat null as unreadable.
            return SwCom.Call(() => document.ConfigurationManager?.ActiveConfiguration?.Name,
                "ActiveConfiguration(perturb part)", log);
        }

        /// <summary>
        /// The result is taken from the configuration that is active afterwards, not from
        /// ShowConfiguration2's return value: true when the named configuration shows, false when
        /// the part stayed where it was, and an exception in any other state.
        /// </summary>
        private static bool Activate(EditTarget target, Action<string> log)
        {
            bool claimed = SwCom.Call(() => target.Part.ShowConfiguration2(target.Configuration),
                "ShowConfiguration2(perturb, " + target.Configuration + ")", log);
            string active = ActiveConfiguration(target.Part, log);
            if (active == target.Configuration) return true;
            if (active == target.OpenedConfiguration) return false;
            // Neither the requested configuration nor its prior one: the document is in a state
            // this run never chose.
            throw new NotSupportedException("ShowConfiguration2(" + target.Configuration + ") returned " + claimed +
                " and left the part document in configuration " + (active ?? "(unreadable)"));
        }

        /// <summary>The mate feature's first display dimension: a numeric mate's distance or angle.</summary>
        private static EditTarget MateTarget(EditContext context, AssemblyPerturbEdit edit,
            out string status, out string reason)
        {
            status = "ok";
            reason = null;
            Feature mate = null;
            // Only top-level features are walked, and only sub-features of MateGroup features are
            // searched; the first one whose name equals the edit's mate name exactly
            // (case-sensitive) is used, and the outer loop stops once it is found.
            for (var feature = (Feature)context.Assembly.FirstFeature(); feature != null && mate == null;
                 feature = (Feature)feature.GetNextFeature())
            {
                if (feature.GetTypeName2() != "MateGroup") continue;
                for (var sub = (Feature)feature.GetFirstSubFeature(); sub != null; sub = (Feature)sub.GetNextSubFeature())
                    if (sub.Name == edit.Mate) { mate = sub; break; }
            }
            if (mate == null)
            {
                status = "mate_not_found";
                reason = "no mate feature named " + edit.Mate + " in the assembly's MateGroup";
                return null;
            }
            IDimension dimension = null;
            try
            {
                var display = SwCom.Call(() => mate.GetFirstDisplayDimension() as IDisplayDimension,
                    "GetFirstDisplayDimension(" + edit.Mate + ")", context.Log);
                if (display != null) dimension = display.GetDimension2(0);
            }
            catch (COMException e)
            {
                status = "edit_failed";
                reason = Describe(e);
                return null;
            }
            if (dimension == null)
            {
                status = "dimension_not_found";
                reason = "mate " + edit.Mate + " has no display dimension";
                return null;
            }
            // With Part null, Rebuild rebuilds only the assembly and Record writes only the
            // assembly inspection; with no configuration, Edit skips activation.
            return new EditTarget { Dimension = dimension, Part = null, Configuration = null };
        }

        private static double ReadValue(EditTarget target, Action<string> log)
        {
            // Reads the value in the active configuration only. Exactly one finite value is
            // required; zero or several values, NaN or infinity throw NotSupportedException, which
            // IsEditFailure counts as an edit failure.
            var values = SwCom.Dbls(SwCom.Call(() => target.Dimension.GetSystemValue3((int)swInConfigurationOpts_e.swThisConfiguration, null),
                "GetSystemValue3(perturb)", log));
            if (values.Length != 1 || double.IsNaN(values[0]) || double.IsInfinity(values[0]))
                throw new NotSupportedException("the dimension's value could not be read (" + values.Length + " value(s))");
            return values[0];
        }

        private static void SetValue(EditTarget target, double value, Action<string> log)
        {
            // Any status other than successful is thrown with the raw code in the message, which
            // ends up in the row's reason.
            int status = SwCom.Call(() => target.Dimension.SetSystemValue3(value,
                (int)swInConfigurationOpts_e.swThisConfiguration, null), "SetSystemValue3(perturb)", log);
            if (status != (int)swSetValueReturnStatus_e.swSetValue_Successful)
                throw new NotSupportedException("SetSystemValue3 returned " + status + " (swSetValueReturnStatus_e)");
        }

        /// <summary>Rebuild the part (when it is open) and the assembly; the reason on a rebuild that cannot be called clean.</summary>
        private static string Rebuild(EditContext context, EditTarget target, out long whatsWrong)
        {
            // The part is rebuilt before the assembly, and mates skip the part rebuild. The count
            // is read even when a rebuild returned false, so the out value is always set before
            // returning.
            bool partRebuilt = target.Part == null ||
                SwCom.Call(() => target.Part.ForceRebuild3(false), "ForceRebuild3(perturb part)", context.Log);
            bool assemblyRebuilt = SwCom.Call(() => context.Assembly.ForceRebuild3(false),
                "ForceRebuild3(perturb assembly)", context.Log);
            whatsWrong = SwCom.Call(() => context.Assembly.Extension.GetWhatsWrongCount(),
                "GetWhatsWrongCount(perturb)", context.Log);
            if (!partRebuilt)
                return "the edited part did not rebuild (ForceRebuild3 returned false)";
            if (!assemblyRebuilt)
                return "the assembly did not rebuild (ForceRebuild3 returned false)";
            // Example: a baseline of 2 with a count of 3 after the rebuild gives the message "from
            // 2 to 3", while a count of 2 or 1 counts as clean.
            if (whatsWrong > context.BeforeWhatsWrong)
                return "the rebuild raised the assembly's What's Wrong count from " + context.BeforeWhatsWrong +
                    " to " + whatsWrong;
            return null;
        }

        private static string[] RecordFiles(AssemblyPerturbEdit edit)
        {
            // The index order matters: [0] is the assembly inspection, [1] the part inspection and
            // [2] the part STEP, and both Record and the cleanup in Edit rely on it.
            return edit.Kind == "part_dimension"
                ? new[] { "edit-" + edit.Id + ".json", "edit-" + edit.Id + "-part.json", "edit-" + edit.Id + "-part.step" }
                : new[] { "edit-" + edit.Id + ".json" };
        }

        /// <summary>The assembly and its document part, inspected and written while the edit holds.</summary>
        private static void Record(EditContext context, AssemblyPerturbEdit edit, EditTarget target,
            out string assemblyFile, out string partFile, out string stepFile)
        {
            var names = RecordFiles(edit);
            // Both inspections and the STEP export come before any JSON is written; if one throws,
            // Edit deletes whatever of these files exists.
            var assemblyChart = context.Inspector.InspectOpen(context.Assembly);
            JsonValue.Object partChart = null;
            if (target.Part != null)
            {
                partChart = new SwInspector(context.Sw, context.Log).InspectOpen(target.Part);
                SwReverseCapture.SaveStep(target.Part,
                    Path.Combine(context.Output, names[2]), context.Log);
            }
            // Each out value is set only after its file has been written, and the part and STEP
            // names only when there is a part.
            WriteJson(Path.Combine(context.Output, names[0]), assemblyChart);
            assemblyFile = names[0];
            partFile = stepFile = null;
            if (partChart != null)
            {
                WriteJson(Path.Combine(context.Output, names[1]), partChart);
                partFile = names[1];
                stepFile = names[2];
            }
        }

        /// <summary>
        /// Sets the original value back and rebuilds, shows the configuration the part document
        /// was opened in again, then re-inspects the assembly. Null when the assembly inspects
        /// as before; otherwise why it is not as it was found.
        /// </summary>
        private static string Restore(EditContext context, EditTarget target, double? original)
        {
            // A rebuild failure found while setting the value back is kept rather than returned,
            // so the configuration is still shown again; it is reported only after the
            // re-inspection.
            string rebuildFailure = null;
            if (original.HasValue)
            {
                try
                {
                    SetValue(target, original.Value, context.Log);
                }
                catch (Exception e) when (IsEditFailure(e))
                {
                    return "the original value " + R(original.Value) + " could not be set back: " + Describe(e);
                }
                try
                {
                    // The count is discarded here because the comparison of the final inspection
                    // with the baseline covers the assembly's state.
                    rebuildFailure = Rebuild(context, target, out _);
                }
                catch (Exception e) when (IsEditFailure(e))
                {
                    return "the rebuild after setting the original value back failed: " + Describe(e);
                }
                double value;
                try
                {
                    value = ReadValue(target, context.Log);
                }
                catch (Exception e) when (IsEditFailure(e))
                {
                    return "the dimension could not be read back: " + Describe(e);
                }
                // Example: if the value was 0.01 before and reads 0.012 after the restore, the
                // message names both values and the run stops after this edit.
                if (!AssemblyPerturbRestore.SameValue(original.Value, value))
                    return "the dimension reads " + R(value) + " after the restore, " + R(original.Value) + " before";
            }
            if (target.OpenedConfiguration != null)
            {
                string active;
                string configurationFailure;
                try
                {
                    SwCom.Call(() => target.Part.ShowConfiguration2(target.OpenedConfiguration),
                        "ShowConfiguration2(perturb restore, " + target.OpenedConfiguration + ")", context.Log);
                    active = ActiveConfiguration(target.Part, context.Log);
                }
                catch (Exception e) when (IsEditFailure(e))
                {
                    return "configuration " + target.OpenedConfiguration + " could not be shown again: " + Describe(e);
                }
                // The active configuration is read back, not trusted from the call, because a
                // configuration left different would make every later inspection differ.
                if (active != target.OpenedConfiguration)
                    return "the part document stays in configuration " + (active ?? "(unreadable)") + ", not " +
                        target.OpenedConfiguration + " as opened";
                try
                {
                    configurationFailure = Rebuild(context, target, out _);
                }
                catch (Exception e) when (IsEditFailure(e))
                {
                    return "the rebuild in configuration " + target.OpenedConfiguration + " failed: " + Describe(e);
                }
                // The first rebuild failure wins; the configuration rebuild's message is used only
                // when the value rebuild was clean or was skipped.
                rebuildFailure = rebuildFailure ?? configurationFailure;
            }
            JsonValue.Object after;
            try
            {
                after = context.Inspector.InspectOpen(context.Assembly);
            }
            catch (Exception e) when (IsEditFailure(e))
            {
                return "the re-inspection after the restore failed: " + Describe(e);
            }
            // Null from Mismatch means the re-inspection matches the baseline and the edit counts
            // as restored.
            if (rebuildFailure != null) return "after the restore " + rebuildFailure;
            return AssemblyPerturbRestore.Mismatch(context.Before, after);
        }

        private static string R(double value)
        {
            // The "R" round-trip format with the invariant culture prints the exact double with a
            // period as decimal separator, whatever the machine's locale, so close values that
            // differ stay distinguishable in messages.
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        private static bool IsEditFailure(Exception exception)
        {
            // Once the watchdog has fired, no exception counts as an edit failure, so every
            // handler and filter rethrows and the run ends instead of writing rows from a dead
            // session.
            if (SwWatchdog.Fired != null) return false;
            return exception is COMException || exception is InvalidComObjectException ||
                exception is NotSupportedException || exception is InvalidCastException ||
                exception is SwExportFailure;
        }

        private static string Describe(Exception exception)
        {
            var failure = exception as SwExportFailure;
            // An SwExportFailure is shown by its ErrorKind, any other exception by its type name,
            // for example "COMException: " followed by the message.
            return failure == null ? exception.GetType().Name + ": " + exception.Message : failure.ErrorKind + ": " + failure.Message;
        }

        /// <summary>
        /// Only lightweight and fully lightweight components are resolved to get their document;
        /// any other component without a loaded document returns null, which PartTarget reports as
        /// not loaded.
        /// </summary>
        private static IModelDoc2 LoadedDocument(IComponent2 component, Action<string> log)
        {
            var doc = SwCom.Call(() => component.GetModelDoc2() as IModelDoc2, "GetModelDoc2(perturb)", log);
            if (doc != null) return doc;
            var suppression = SwCom.Call(() => component.GetSuppression2(), "GetSuppression2(perturb)", log);
            if (suppression == (int)swComponentSuppressionState_e.swComponentLightweight ||
                suppression == (int)swComponentSuppressionState_e.swComponentFullyLightweight)
            {
                // Resolving a lightweight component at inspection time changes only in-memory
                // state; the part documents are checked as byte-identical afterwards.
                log("perturb: resolving lightweight component " + component.Name2);
                SwCom.Call(() => component.SetSuppression2((int)swComponentSuppressionState_e.swComponentFullyResolved),
                    "SetSuppression2(perturb resolve)", log);
                return SwCom.Call(() => component.GetModelDoc2() as IModelDoc2, "GetModelDoc2(perturb, resolved)", log);
            }
            return null;
        }

        private static string PathOf(IComponent2 component)
        {
            string path = null;
            try { path = component.GetPathName(); }
            catch (COMException) { }
            // A COMException or an empty path both give null, which PartTarget uses to drop the
            // component; any other path is normalized so it compares with the request's path.
            return string.IsNullOrEmpty(path) ? null : FullPath(path);
        }

        /// <summary>A component's driven configuration, or null when the component cannot say.</summary>
        private static string ReferencedConfiguration(IComponent2 component)
        {
            // A COMException gives null, which never equals a named configuration, so such
            // components are left out of the configuration filter.
            try { return component.ReferencedConfiguration; }
            catch (COMException) { return null; }
        }

        private static string FullPath(string path)
        {
            // A path that Path.GetFullPath rejects is returned unchanged instead of throwing, so a
            // malformed request path simply matches no component.
            try { return Path.GetFullPath(path); }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException) { return path; }
        }

        private static string SharedSha256(string path)
        {
            // Sharing Read, Write and Delete lets the hash be taken while SolidWorks keeps the
            // part file open; the result is "sha256:" followed by lowercase hex.
            using (var sha = SHA256.Create())
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                return "sha256:" + BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        private static JsonValue.String S(string value) { return new JsonValue.String(value); }
        private static JsonValue.Number N(double value) { return new JsonValue.Number(value, false, true); }

        private static void WriteJson(string path, JsonValue value)
        {
            // UTF-8 without a byte order mark, matching the final perturb.json write.
            File.WriteAllText(path, Json.Write(value), new UTF8Encoding(false));
        }
    }
}
