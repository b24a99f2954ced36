/*
 * Drives a SolidWorks part through recorded probe sequences. A nested thread-depth probe edits a
 * hole wizard's thread depth and an owned linear dimension, snapshots parent, child and dimension
 * state around each commit and rebuild, then restores and compares. Small holder classes each wrap
 * one COM call (open, rebuild, equation add, delete, replace or evaluate) over public fields a
 * caller fills in. GlobalNameProbe and the budget classes write equation censuses, timings and
 * process memory to result.json after each step. GlobalChainProbe resolves features by persistent
 * reference and checks two equation-driven dimensions across rebuild, save and reopen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks;

public static partial class SwFixture
{
    private sealed partial class ThreadDepthProbe
    {
        /// <summary>
        /// Walks every display dimension on the owned child feature and keeps those whose full name
        /// equals linearDimensionName, whose display type is linear and whose parameter type is
        /// unknown. When requireDriving is true, driven ones are skipped. Exactly one survivor is
        /// required.
        /// </summary>
        internal IDimension FindLinearDimension(bool requireDriving = true)
        {
            var child = ChildFeature();
            var matches = new List<IDimension>();
            // Ordinal set of full names already visited, used to detect a census that lists the
            // same dimension twice.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var display = child.GetFirstDisplayDimension() as IDisplayDimension;
            while (display != null)
            {
                var dimension = display.GetDimension2(0);
                // A null dimension or a repeated full name aborts the whole walk instead of being
                // skipped, so a partly readable list never yields a match.
                if (dimension == null || !seen.Add(dimension.FullName))
                    throw new SwExportFailure("precondition", "owned linear DIM census is ambiguous");
                if (dimension.FullName == linearDimensionName &&
                    display.Type2 == (int)swDimensionType_e.swLinearDimension &&
                    dimension.GetType() == (int)swDimensionParamType_e.swDimensionParamTypeUnknown)
                {
                    // With requireDriving false, a driven dimension still counts. Snapshot relies
                    // on this so it can record the value even after the driven state has changed.
                    if (!requireDriving || dimension.DrivenState == (int)swDimensionDrivenState_e.swDimensionDriving)
                        matches.Add(dimension);
                }
                display = child.GetNextDisplayDimension(display) as IDisplayDimension;
            }
            // Zero matches and two or more matches both fail the same way. For example, two
            // driving linear dimensions with the same name but different display objects would
            // already have thrown as duplicates above.
            if (matches.Count != 1)
                throw new SwExportFailure("precondition", "exact owned driving linear DIM is unavailable");
            return matches[0];
        }

        /// <summary>
        /// Reads the parent hole-wizard definition and the child cosmetic-thread definition and
        /// builds one row from them, labelled with stage. The row is appended to phases and Flush
        /// is called before it is returned, so Restore can compare it field by field. Both
        /// definitions are released in finally, even when a step throws.
        /// </summary>
        internal JsonValue.Object Snapshot(string stage)
        {
            IWizardHoleFeatureData2 parentData = null;
            ICosmeticThreadFeatureData childData = null;
            try
            {
                parentData = ParentFeature().GetDefinition() as IWizardHoleFeatureData2;
                childData = ChildFeature().GetDefinition() as ICosmeticThreadFeatureData;
                // The as-casts give null when a feature's definition is not of the expected
                // interface; either null aborts before any row is built.
                if (parentData == null || childData == null)
                    throw new SwExportFailure("precondition", "parent or owned child definition is unavailable");
                var row = new JsonValue.Object();
                row.Add("stage", new JsonValue.String(stage));
                row.Add("parent_thread_depth_si", new JsonValue.Number(parentData.ThreadDepth, false, true));
                row.Add("child_blind_depth_si", new JsonValue.Number(childData.BlindDepth, false, true));
                row.Add("child_apply_thread", new JsonValue.Number((double)childData.ApplyThread, true, false));
                row.Add("child_end_condition", new JsonValue.Number((double)childData.EndCondition, true, false));
                row.Add("dimension_name", new JsonValue.String(linearDimensionName));
                row.Add("child_reference", new JsonValue.String(ownedChildReference));
                // Passes false so the snapshot can still read a dimension that has become driven.
                // It still throws unless exactly one dimension matches by name and type.
                var dimension = FindLinearDimension(false);
                row.Add("dimension_value_si", new JsonValue.Number(dimension.SystemValue, false, true));
                row.Add("dimension_driven_state", new JsonValue.Number((double)dimension.DrivenState, true, false));
                phases.Add(row);
                Flush();
                return row;
            }
            finally
            {
                if (parentData != null) Marshal.ReleaseComObject(parentData);
                if (childData != null) Marshal.ReleaseComObject(childData);
            }
        }

        /// <summary>
        /// Ordered edit of the parent thread depth: snapshot, gain selection access, write
        /// ThreadDepth, read it back, commit with ModifyDefinition, record and flush, then snapshot
        /// again after the commit and after a forced rebuild, then inspect. A refused access,
        /// commit or rebuild throws at that point, and the later snapshots are not taken.
        /// </summary>
        internal void SetParentDepth(double value, string label)
        {
            log("setter " + label);
            Snapshot(label + "_before_parent_setter");
            var parent = ParentFeature();
            var data = parent.GetDefinition() as IWizardHoleFeatureData2;
            var accessed = false;
            var modified = false;
            try
            {
                // The assignment inside the condition records whether access was granted, so the
                // finally block knows whether access must be released.
                if (data == null || !(accessed = data.AccessSelections(doc, null)))
                    throw new SwExportFailure("precondition", "thread-depth AccessSelections refused");
                var row = new JsonValue.Object();
                row.Add("stage", new JsonValue.String(label + "_setter"));
                row.Add("before_si", new JsonValue.Number(data.ThreadDepth, false, true));
                data.ThreadDepth = value;
                row.Add("requested_si", new JsonValue.Number(value, false, true));
                // The readback is what the definition object holds before the commit. It can be
                // compared with requested_si to see whether the setter itself changed the value.
                row.Add("held_readback_si", new JsonValue.Number(data.ThreadDepth, false, true));
                modified = parent.ModifyDefinition(data, doc, null);
                row.Add("modify_definition", new JsonValue.Bool(modified));
                // The row is stored and flushed before the refusal check, so a refused
                // ModifyDefinition still leaves its row on record.
                phases.Add(row);
                Flush();
                if (!modified)
                    throw new SwExportFailure("precondition", "thread-depth ModifyDefinition refused");
            }
            finally
            {
                if (data != null)
                {
                    // A successful ModifyDefinition is treated as ending selection access.
                    // ReleaseSelectionAccess is therefore called only when access was granted but
                    // the commit was refused.
                    if (accessed && !modified) data.ReleaseSelectionAccess();
                    Marshal.ReleaseComObject(data);
                }
            }
            // Snapshots taken after the commit and again after the rebuild separate what the
            // commit changed from what the rebuild changed.
            Snapshot(label + "_after_commit_before_rebuild");
            if (!doc.ForceRebuild3(false))
                throw new SwExportFailure("precondition", "thread-depth rebuild failed");
            Snapshot(label + "_after_rebuild_before_inspection");
            Inspect(label + "_after_rebuild");
        }

        /// <summary>
        /// Edits the single driving linear dimension in the active configuration only, records the
        /// SetSystemValue3 status, then snapshots before and after a forced rebuild and inspects. A
        /// driven dimension cannot be selected here, because requireDriving is true.
        /// </summary>
        internal void SetDimension(double value, string label)
        {
            Snapshot(label + "_before_dimension_edit");
            var status = FindLinearDimension(true).SetSystemValue3(value, (int)swSetValueInConfiguration_e.swSetValue_InThisConfiguration, null);
            var row = new JsonValue.Object();
            row.Add("stage", new JsonValue.String(label + "_dimension_setter"));
            row.Add("requested_si", new JsonValue.Number(value, false, true));
            // The status is recorded as returned; in this method only a failed rebuild throws.
            row.Add("set_system_value_status", new JsonValue.Number((double)status, true, false));
            phases.Add(row);
            Flush();
            Snapshot(label + "_after_dimension_edit_before_rebuild");
            if (!doc.ForceRebuild3(false))
                throw new SwExportFailure("precondition", "dimension intervention rebuild failed");
            Snapshot(label + "_after_dimension_rebuild_before_inspection");
            Inspect(label + "_after_dimension_rebuild");
        }

        /// <summary>
        /// Puts the parent depth back first, then the dimension value from originalState, and then
        /// compares six recorded fields with exact equality. For example, a child blind depth of
        /// 0.0100000001 against an original 0.01 throws source_restore_failed, because no tolerance
        /// is applied.
        /// </summary>
        internal void Restore(string label)
        {
            SetParentDepth(originalDepth.Value, label + "_parent_restore");
            // originalState must hold dimension_value_si as a Number; any other shape fails at the
            // cast.
            SetDimension(((JsonValue.Number)originalState.Get("dimension_value_si")).Value, label + "_dimension_restore");
            var check = Snapshot(label + "_restoration_check");
            foreach (var key in new[] { "parent_thread_depth_si", "child_blind_depth_si", "dimension_value_si", "child_apply_thread", "child_end_condition", "dimension_driven_state" })
            {
                if (((JsonValue.Number)check.Get(key)).Value != ((JsonValue.Number)originalState.Get(key)).Value)
                    throw new SwExportFailure("source_restore_failed", "thread-depth state did not restore: " + key);
            }
        }
    }

    /// <summary>
    /// Holds the path, application and OpenDoc6 error and warning codes for a silent part open. err
    /// and warn are fields so the ref outputs stay readable after the call.
    /// </summary>
    private sealed class ReopenContext
    {
        public string partPath;
        public ISldWorks sw;
        public int err;
        public int warn;
        public IModelDoc2 doc;

        internal ModelDoc2 Open()
        {
            // The opened document is returned, not stored. The caller must assign doc before
            // calling Rebuild.
            return sw.OpenDoc6(partPath, (int)swDocumentTypes_e.swDocPART, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref err, ref warn);
        }

        internal bool Rebuild()
        {
            return doc.ForceRebuild3(false);
        }
    }

    /// <summary>
    /// Replaces the equation at index found with text, and evaluates all equations as a separate
    /// step. The EvaluateAll result is passed back to the caller unchecked.
    /// </summary>
    private sealed class EquationEdit
    {
        public IEquationMgr eqMgr;
        public int found;
        public string text;

        internal void Apply()
        {
            eqMgr.set_Equation(found, text);
        }

        internal int Evaluate()
        {
            return eqMgr.EvaluateAll();
        }
    }

    /// <summary>
    /// Same shape and calls as ReopenContext. Open again returns the document without assigning
    /// doc.
    /// </summary>
    private sealed class CopyReopenContext
    {
        public string partPath;
        public ISldWorks sw;
        public int err;
        public int warn;
        public IModelDoc2 doc;

        internal ModelDoc2 Open()
        {
            return sw.OpenDoc6(partPath, (int)swDocumentTypes_e.swDocPART, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref err, ref warn);
        }

        internal bool Rebuild()
        {
            return doc.ForceRebuild3(false);
        }
    }

    /// <summary>
    /// Shared equation manager through which the addition and deletion holders reach the same list.
    /// </summary>
    private sealed class EquationManagerContext
    {
        public IEquationMgr eqMgr;

        internal int Evaluate()
        {
            return eqMgr.EvaluateAll();
        }
    }

    private sealed class EquationAddition
    {
        public string row;
        public EquationManagerContext owner;

        internal int Add()
        {
            // An index of -1 appends the row at the end of the list; the returned value is passed
            // up as is.
            return owner.eqMgr.Add2(-1, row, true);
        }
    }

    private sealed class EquationDeletion
    {
        public int index;
        public EquationManagerContext owner;

        internal int Delete()
        {
            // index is applied to owner's manager at the time Delete runs, so it must match that
            // list's current positions.
            return owner.eqMgr.Delete(index);
        }
    }

    /// <summary>
    /// Opens one working part copy, adds prefixed named equations to it and takes censuses of only
    /// those equations. result.json is rewritten after every addition and census.
    /// </summary>
    private sealed class GlobalNameProbe
    {
        public string output;
        public JsonValue.Object result;
        public ISldWorks sw;
        public string working;
        public int errors;
        public int warnings;
        public IModelDoc2 doc;
        public List<string> names;
        public JsonValue.Array created;

        internal void Log(string text)
        {
            File.AppendAllText(Path.Combine(output, "executor.log"), text + Environment.NewLine);
        }

        internal void Save()
        {
            File.WriteAllText(Path.Combine(output, "result.json"), Json.Write(result), new UTF8Encoding(false));
        }

        internal IModelDoc2 Open()
        {
            IModelDoc2 opened = sw.OpenDoc6(working, (int)swDocumentTypes_e.swDocPART, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errors, ref warnings);
            // Refuses a null document, any open error, the already-open warning, or a path that
            // differs ignoring case. This way only a separate copy at working is accepted.
            if (opened == null || errors != 0 || (warnings & (int)swFileLoadWarning_e.swFileLoadWarning_AlreadyOpen) != 0 ||
                !string.Equals(opened.GetPathName(), working, StringComparison.OrdinalIgnoreCase))
                throw new SwExportFailure("document_open", "owned equation copy did not open independently");
            doc = opened;
            // Activates by title without rebuilding, so activation alone does not change the
            // equation values recorded next. errors is reused as the ref output.
            sw.ActivateDoc3(doc.GetTitle(), false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref errors);
            return doc;
        }

        /// <summary>
        /// Builds the name as prefix plus suffix and quotes it on the left side; for example,
        /// prefix "g_" with suffix "a" and expression "5" gives "g_a" = 5. The name and row are
        /// recorded before Add2 runs, so a failed add is still listed.
        /// </summary>
        internal void AddNamed(string suffix, string expression, ref NameScope scope)
        {
            var name = scope.prefix + suffix;
            names.Add(name);
            var equation = "\"" + name + "\" = " + expression;
            var row = new JsonValue.Object();
            created.Add(row);
            row.Add("name", new JsonValue.String(name));
            row.Add("requested_equation", new JsonValue.String(equation));
            try
            {
                // scope.manager must already be set; Census assigns it from the open document.
                row.Add("add_index", JsonNumber(scope.manager.Add2(-1, equation, true)));
            }
            catch (COMException ex)
            {
                // A COMException is kept as an eight-digit hex HRESULT and not rethrown. For
                // example, ErrorCode -2147467259 is written as 80004005.
                row.Add("hresult", new JsonValue.String(ex.ErrorCode.ToString("X8", CultureInfo.InvariantCulture)));
                row.Add("error", new JsonValue.String(ex.GetType().FullName));
            }
            Save();
        }

        /// <summary>
        /// Fetches a fresh equation manager into scope, reads the disabled flags, and records only
        /// equations whose text starts with a quote followed by the prefix. Each is stored with its
        /// index, text, value, global flag and disabled flag, and the entry goes under the stage
        /// key.
        /// </summary>
        internal void Census(string stage, ref NameScope scope)
        {
            var entry = new JsonValue.Object();
            entry.Add("stage", new JsonValue.String(stage));
            var equations = new JsonValue.Array();
            entry.Add("equations", equations);
            scope.manager = doc.GetEquationMgr();
            var disabled = SwEquationStates.ReadDisabled(scope.manager);
            // GetCount is read on each pass; indexes are positions in the full list, not among the
            // prefixed rows only.
            for (var i = 0; i < scope.manager.GetCount(); i++)
            {
                var text = scope.manager.get_Equation(i);
                if (!text.StartsWith("\"" + scope.prefix, StringComparison.Ordinal)) continue;
                var row = new JsonValue.Object();
                equations.Add(row);
                row.Add("index", JsonNumber(i));
                row.Add("equation", new JsonValue.String(text));
                try
                {
                    double value = scope.manager.get_Value(i);
                    row.Add("value", JsonNumber(value));
                    // The R format keeps a string that parses back to the same double, stored
                    // beside the JSON number.
                    row.Add("value_roundtrip", new JsonValue.String(value.ToString("R", CultureInfo.InvariantCulture)));
                    row.Add("global", new JsonValue.Bool(scope.manager.get_GlobalVariable(i)));
                    row.Add("disabled", new JsonValue.Bool(disabled[i]));
                }
                catch (COMException ex)
                {
                    // A failing read is recorded on that row and the loop goes on with the next
                    // equation.
                    row.Add("hresult", new JsonValue.String(ex.ErrorCode.ToString("X8", CultureInfo.InvariantCulture)));
                }
            }
            result.Add(stage, entry);
            Save();
        }
    }

    /// <summary>
    /// Shared state for budget cells: the total stopwatch and process id used for timing, plus the
    /// open document and OpenDoc6/Save3 codes.
    /// </summary>
    private sealed class BudgetProbe
    {
        public string output;
        public JsonValue.Object result;
        public Stopwatch total;
        public int pid;
        public ISldWorks sw;
        public int errors;
        public int warnings;
        public IModelDoc2 doc;

        internal void Log(string text)
        {
            File.AppendAllText(Path.Combine(output, "executor.log"), text + Environment.NewLine);
        }

        internal void Save()
        {
            File.WriteAllText(Path.Combine(output, "result.json"), Json.Write(result), new UTF8Encoding(false));
        }

        internal bool Rebuild()
        {
            return doc.ForceRebuild3(false);
        }

        internal bool RebuildAfterEdit()
        {
            // Makes the same call as Rebuild.
            return doc.ForceRebuild3(false);
        }

        internal bool SaveDocument()
        {
            // Saves silently in place; errors and warnings overwrite the shared fields.
            return doc.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref errors, ref warnings);
        }

        /// <summary>
        /// CloseDoc gives no result here, so this always returns true; CloseAfterSave does the
        /// same.
        /// </summary>
        internal bool Close()
        {
            sw.CloseDoc(doc.GetTitle());
            return true;
        }

        internal bool CloseAfterSave()
        {
            sw.CloseDoc(doc.GetTitle());
            return true;
        }
    }

    private sealed class BudgetCell
    {
        public JsonValue.Array events;
        public string copy;
        public IEquationMgr manager;
        public string prefix;
        public JsonValue.Object cell;
        public IDimension dimension;
        public string fullName;
        public BudgetProbe probe;

        /// <summary>
        /// Wraps one step in an event row. The row records start time from the shared total
        /// stopwatch and the start private bytes of process pid, and is saved before the step runs,
        /// so a step that never returns still leaves its start on disk. Duration and end bytes are
        /// added in finally and saved again.
        /// </summary>
        internal T Timed<T>(string name, Func<T> action)
        {
            var entry = new JsonValue.Object();
            events.Add(entry);
            entry.Add("stage", new JsonValue.String(name));
            entry.Add("start_elapsed_ms", JsonMetric(probe.total.Elapsed.TotalMilliseconds));
            // GetProcessById throws if no process with pid is running, which stops the step before
            // it starts.
            using (var process = Process.GetProcessById(probe.pid))
            {
                entry.Add("start_private_bytes", JsonMetric(process.PrivateMemorySize64));
            }
            probe.Save();
            var watch = Stopwatch.StartNew();
            try
            {
                var value = action();
                // returned is set only on success; a failed step has a duration but no returned
                // flag.
                entry.Add("returned", new JsonValue.Bool(true));
                return value;
            }
            catch (COMException ex)
            {
                entry.Add("hresult", new JsonValue.String(ex.ErrorCode.ToString("X8", CultureInfo.InvariantCulture)));
                // The HRESULT is recorded and the same exception is rethrown. Other exception
                // types propagate without an hresult entry.
                throw;
            }
            finally
            {
                entry.Add("duration_ms", JsonMetric(watch.Elapsed.TotalMilliseconds));
                using (var process = Process.GetProcessById(probe.pid))
                {
                    entry.Add("end_private_bytes", JsonMetric(process.PrivateMemorySize64));
                }
                probe.Save();
            }
        }

        internal IModelDoc2 OpenCopy()
        {
            // Opens the copy silently; the result is returned and not stored in probe.doc.
            return probe.sw.OpenDoc6(copy, (int)swDocumentTypes_e.swDocPART, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref probe.errors, ref probe.warnings);
        }

        internal int Evaluate()
        {
            return manager.EvaluateAll();
        }

        /// <summary>
        /// Records every equation whose text contains prefix anywhere, or whose left side starts
        /// with the quoted "D1@internal datum", with its value. When a dimension was set, it also
        /// records that dimension's current SI value under stage-named keys.
        /// </summary>
        internal void Record(string stage)
        {
            var equations = new JsonValue.Array();
            for (var i = 0; i < manager.GetCount(); i++)
            {
                var text = manager.get_Equation(i);
                if (text.Contains(prefix) || text.StartsWith("\"D1@internal datum\"", StringComparison.Ordinal))
                {
                    var row = new JsonValue.Object();
                    row.Add("text", new JsonValue.String(text));
                    row.Add("value", JsonMetric(manager.get_Value(i)));
                    equations.Add(row);
                }
            }
            cell.Add(stage + "_equations", equations);
            if (dimension != null)
            {
                // The dimension is looked up again by fullName in whatever document probe.doc now
                // holds. The stored dimension field only decides whether this lookup happens.
                var current = probe.doc.Parameter(fullName) as IDimension;
                if (current == null)
                    throw new SwExportFailure("native_step", "exact DIM lost");
                cell.Add(stage + "_dimension_si", JsonMetric(current.SystemValue));
            }
        }

        internal bool SaveCopy()
        {
            // Writes the open document to the copy path in the current file version, silently,
            // using the shared error and warning fields.
            return ((IModelDocExtension)probe.doc.Extension).SaveAs3(copy, (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                (int)swSaveAsOptions_e.swSaveAsOptions_Silent, null, null, ref probe.errors, ref probe.warnings);
        }

        internal IModelDoc2 ReopenCopy()
        {
            return probe.sw.OpenDoc6(copy, (int)swDocumentTypes_e.swDocPART, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref probe.errors, ref probe.warnings);
        }
    }

    private sealed class BudgetEquation
    {
        public string equation;
        public BudgetCell cell;

        internal int Add()
        {
            // Appends the stored equation text at the end of the cell's list.
            return cell.manager.Add2(-1, equation, true);
        }
    }

    private sealed class BudgetNamedEquation
    {
        public string lhs;
        public string text;
        public BudgetCell cell;

        internal bool Matches(int i)
        {
            // Compares the trimmed text before the first '=' with the quoted lhs. For example, "w"
            // = 3 yields "w", which matches an lhs of w.
            return cell.manager.get_Equation(i).Split('=')[0].Trim() == "\"" + lhs + "\"";
        }

        internal int Add()
        {
            return cell.manager.Add2(-1, text, true);
        }
    }

    private sealed class LogSink
    {
        public string output;

        /// <summary>
        /// Appends one line to executor.log in output.
        /// </summary>
        internal void Log(string message)
        {
            File.AppendAllText(Path.Combine(output, "executor.log"), message + Environment.NewLine);
        }
    }

    private sealed class GlobalChainProbe
    {
        public JsonValue.Object definition;
        public string output;
        public JsonValue.Object result;
        public ISldWorks sw;
        public string working;
        public int errors;
        public int warnings;
        public IModelDoc2 doc;
        public string ownerRef;
        public Action<string> log;
        public JsonValue.Array phases;
        public string boreName;
        public JsonValue.Object boreIdentity;
        public string farName;
        public JsonValue.Object farIdentity;

        /// <summary>
        /// Single throws when no binding, or more than one, has target_kind property and the given
        /// property name.
        /// </summary>
        internal JsonValue.Object BindingFor(string property)
        {
            return ((JsonValue.Array)definition.Get("native_dimension_bindings")).Items.Cast<JsonValue.Object>()
                .Single(row => row.Get("target_kind").AsString() == "property" && row.Get("property").AsString() == property);
        }

        internal JsonValue.Object DimensionFor(string name)
        {
            // Single throws unless exactly one native dimension carries this name.
            return ((JsonValue.Array)definition.Get("native_dimensions")).Items.Cast<JsonValue.Object>()
                .Single(row => row.Get("dimension_name").AsString() == name);
        }

        internal void Log(string text)
        {
            File.AppendAllText(Path.Combine(output, "executor.log"), text + Environment.NewLine);
        }

        internal void Save()
        {
            File.WriteAllText(Path.Combine(output, "result.json"), Json.Write(result), new UTF8Encoding(false));
        }

        /// <summary>
        /// Refuses a working path that is already open, resets the codes, then opens silently. doc
        /// is set only for a same-path, not-already-open result, and any open error throws
        /// afterwards.
        /// </summary>
        internal IModelDoc2 Open()
        {
            if (sw.GetOpenDocumentByName(working) != null)
                throw new SwExportFailure("precondition", "owned global chain path is already open");
            errors = 0;
            warnings = 0;
            IModelDoc2 opened = sw.OpenDoc6(working, (int)swDocumentTypes_e.swDocPART, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errors, ref warnings);
            var alreadyOpen = (warnings & (int)swFileLoadWarning_e.swFileLoadWarning_AlreadyOpen) != 0;
            var samePath = opened != null && string.Equals(opened.GetPathName(), working, StringComparison.OrdinalIgnoreCase);
            if (samePath && !alreadyOpen) doc = opened;
            // The non-short-circuit | gives the same truth value as || here; all three conditions
            // lead to the same refusal.
            if (!samePath | alreadyOpen || errors != 0)
                throw new SwExportFailure("document_open", "owned global chain copy did not open independently");
            return opened;
        }

        /// <summary>
        /// Decodes the Base64 reference, resolves it, and requires an Ok status and the expected
        /// type name. Asking for the resolved feature's reference again must give back the same
        /// bytes.
        /// </summary>
        internal IFeature ResolveFeature(string reference, string type)
        {
            var bytes = Convert.FromBase64String(reference);
            var feature = ((IModelDocExtension)doc.Extension).GetObjectByPersistReference3(bytes, out int status) as IFeature;
            var replay = feature == null ? null : ((IModelDocExtension)doc.Extension).GetPersistReference3(feature) as byte[];
            if (status != (int)swPersistReferencedObjectStates_e.swPersistReferencedObject_Ok || feature == null ||
                feature.GetTypeName2() != type || replay == null || !replay.SequenceEqual(bytes))
                throw new SwExportFailure("precondition", "native feature identity does not replay");
            return feature;
        }

        /// <summary>
        /// Resolves the parent hole feature and the profile named in identity. Exactly one of the
        /// parent's sub-features must pass the lookup's profile test. The dimension found on the
        /// parent and on the profile must agree within 1e-12 in SI units, and the parent's
        /// dimension is returned.
        /// </summary>
        internal IDimension ResolveDimension(string name, JsonValue.Object identity)
        {
            var lookup = new DimensionLookup();
            lookup.name = name;
            var parent = ResolveFeature(ownerRef, "HoleWzd");
            lookup.profileRef = identity.Get("owner_profile_reference").AsString();
            var profile = ResolveFeature(lookup.profileRef, "ProfileFeature");
            var children = new List<string>();
            for (var child = parent.GetFirstSubFeature() as IFeature; child != null; child = child.GetNextSubFeature() as IFeature)
                children.Add(Convert.ToBase64String(((IModelDocExtension)doc.Extension).GetPersistReference3(child) as byte[]));
            if (children.Count(lookup.MatchesProfile) != 1)
                throw new SwExportFailure("precondition", "exact DIM profile is not uniquely owned");
            var parentDimension = lookup.FindDimension(parent);
            var profileDimension = lookup.FindDimension(profile);
            if (Math.Abs(parentDimension.SystemValue - profileDimension.SystemValue) > 1e-12)
                throw new SwExportFailure("precondition", "parent/profile native DIM disagree");
            return parentDimension;
        }

        /// <summary>
        /// Evaluates all equations, forces two rebuilds, writes an inspection file, and then reads
        /// both dimensions. expectedBore is in millimetres: for example, 10 expects a bore of 0.010
        /// m and a far value of (10 + 2) × 0.001 = 0.012 m, each within 1e-12. A STEP export
        /// follows, then a save of result.json.
        /// </summary>
        internal void Check(string label, double expectedBore, ref ChainScope scope)
        {
            scope.manager = doc.GetEquationMgr();
            scope.manager.EvaluateAll();
            doc.ForceRebuild3(false);
            doc.ForceRebuild3(false);
            var inspection = new SwInspector(sw, log).InspectOpen(doc);
            File.WriteAllText(Path.Combine(output, label + ".inspection.json"), Json.Write(inspection), new UTF8Encoding(false));
            var row = new JsonValue.Object();
            phases.Add(row);
            row.Add("stage", new JsonValue.String(label));
            // Written as true on every check row.
            row.Add("old_stamp_is_stale", new JsonValue.Bool(true));
            double bore = ResolveDimension(boreName, boreIdentity).SystemValue;
            double far = ResolveDimension(farName, farIdentity).SystemValue;
            row.Add("bore_DIM_si", JsonSi(bore));
            row.Add("far_DIM_si", JsonSi(far));
            if (Math.Abs(bore - expectedBore * 0.001) > 1e-12 || Math.Abs(far - (expectedBore + 2d) * 0.001) > 1e-12)
                throw new SwExportFailure("probe_refused", "native named-global DIM chain did not adopt expected values");
            SwReverseCapture.SaveStep(doc, Path.Combine(output, label + ".step"), log);
            Save();
        }

        /// <summary>
        /// Checks before saving, saves silently, closes by title, confirms the path is no longer
        /// open, and records the SHA-256 of the saved file. It then reopens through Open and checks
        /// the same expected bore again.
        /// </summary>
        internal void SaveAndReopen(string label, double bore, ref ChainScope scope)
        {
            Check(label + "_before_save", bore, ref scope);
            errors = 0;
            warnings = 0;
            if (!doc.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref errors, ref warnings) || errors != 0)
                throw new SwExportFailure("save_failed", "owned global chain save refused");
            var title = doc.GetTitle();
            sw.CloseDoc(title);
            if (sw.GetOpenDocumentByName(working) != null)
                throw new SwExportFailure("save_failed", "owned chain did not close");
            // Cleared before reopening, so a refused Open leaves doc null rather than pointing at
            // the closed document.
            doc = null;
            result.Set("latest_saved_sha256", new JsonValue.String(SwIntake.Sha256OfFile(working)));
            doc = Open();
            Check(label + "_reopened", bore, ref scope);
        }
    }

    private sealed partial class DimensionLookup
    {
        /// <summary>
        /// ResolveDimension fills both fields before calling the lookup's methods.
        /// </summary>
        public string profileRef;
        public string name;
    }
}
