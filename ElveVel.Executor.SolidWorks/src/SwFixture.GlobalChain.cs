/*
 * Binds to a running SolidWorks instance by process id and records JSON evidence in an output
 * directory that must not exist yet, with progress messages appended to executor.log there. The
 * catalog path walks hole standards, then fasteners, then fastener table types, then table rows
 * and cells, sharing fastener, table and cell budgets across the whole walk before one
 * size-checked snapshot is written. The global-chain probe copies a checked hole-wizard part into
 * an owned folder and rewrites one global equation so the far countersink global follows the bore
 * dimension. It then drives the bore global to 7 mm and 6 mm and back, saving and reopening
 * between steps, and finally checks that the original file and the open-document count are
 * unchanged. The perturbation path hands one variable change to the inspector and records the
 * inspection and STEP export it produces.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Automation;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    public static partial class SwFixture
    {
        /// <summary>
        /// Returns the catalog snapshot and also writes it to hole-catalog-data.json. standardIndex
        /// and fastenerId narrow which entries are read in depth, and maxRows caps the rows emitted
        /// per table.
        /// </summary>
        public static JsonValue.Object CaptureHoleCatalogDataInExistingInstance(int pid, int generalHoleType,
            string output, int? standardIndex, int? fastenerId, int maxRows)
        {
            // A null selection passes the negativity test because a lifted comparison with null is
            // false. Rows may only be requested for one named standard and fastener. For example,
            // maxRows 5 with standardIndex 2 and no fastenerId throws, while maxRows 0 lists
            // tables with no rows.
            if (!Enum.IsDefined(typeof(swWzdGeneralHoleTypes_e), generalHoleType) || maxRows < 0 || maxRows > 1000 ||
                (standardIndex < 0 || fastenerId < 0 || (maxRows > 0 && !(standardIndex.HasValue && fastenerId.HasValue)))) {
                throw new SwExportFailure("precondition", "catalog query requires native general-hole type, nonnegative selections and maxRows0..1000");
            }
            // The path is normalised before the existence check, so a relative path is resolved
            // against the current directory.
            output = Path.GetFullPath(output);
            if (Directory.Exists(output) || File.Exists(output)) {
                throw new SwExportFailure("precondition", "catalog query requires fresh output directory");
            }
            Directory.CreateDirectory(output);
            // Each message reopens and appends to the log, so the log is created by its first
            // write.
            Action<string> log = message => File.AppendAllText(Path.Combine(output, "executor.log"), message + Environment.NewLine);
            ISldWorks sw = SwRot.BindByPid(pid, 5000, log);
            // Rechecking the process id makes sure the bound object belongs to the requested
            // instance and not some other session.
            if (sw == null || sw.GetProcessID() != pid) {
                throw new SwExportFailure("solidworks_bind", "selected instance unavailable");
            }
            // The as-cast turns a returned object of the wrong interface into null, which then
            // counts as unavailable.
            IHoleStandardsData catalog = sw.GetHoleStandardsData(generalHoleType) as IHoleStandardsData;
            if (catalog == null) {
                throw new SwExportFailure("catalog_unavailable", "native standards interface unavailable for selected creator family");
            }
            object names, indexes;
            // The out arguments come indexes first and names second, the reverse of how they are
            // unpacked below.
            if (!catalog.GetHoleStandards(out indexes, out names)) {
                throw new SwExportFailure("catalog_read", "native standards enumeration failed");
            }
            object[] standardNames = SwCom.Objs(names), standardIds = SwCom.Objs(indexes);
            // Names and ids are read as parallel arrays, so their lengths must match. More than
            // 256 standards is refused outright.
            if (standardNames.Length != standardIds.Length || standardNames.Length > 256) {
                throw new SwExportFailure("catalog_read", "native standards arrays differ or exceed query bound");
            }
            var root = new JsonValue.Object();
            root.Add("schema", new JsonValue.String("solidworks_hole_catalog_data.v1"));
            root.Add("solidworks_revision", new JsonValue.String(sw.RevisionNumber()));
            root.Add("hole_type_domain", new JsonValue.String("swWzdGeneralHoleTypes_e"));
            root.Add("general_hole_type", CatalogInteger(generalHoleType));
            root.Add("general_hole_type_name", new JsonValue.String(Enum.GetName(typeof(swWzdGeneralHoleTypes_e), generalHoleType)));
            root.Add("requested_standard_index", standardIndex.HasValue ? CatalogInteger(standardIndex.Value) : (JsonValue)new JsonValue.Null());
            root.Add("requested_fastener_id", fastenerId.HasValue ? CatalogInteger(fastenerId.Value) : (JsonValue)new JsonValue.Null());
            root.Add("max_rows_per_table", CatalogInteger(maxRows));
            var standards = new JsonValue.Array(); root.Add("standards", standards);
            // These budgets span every standard and fastener: at most 8192 tables, 20000 fasteners
            // and 20000 cells. The cell budget is passed by ref into each table read. Setting
            // truncated stops all three loops.
            int tables = 0, remainingCells = 20000, fastenerCount = 0; bool truncated = false;
            for (int si = 0; si < standardNames.Length; si++) {
                int standardId = Convert.ToInt32(standardIds[si], CultureInfo.InvariantCulture);
                string standardName = Convert.ToString(standardNames[si], CultureInfo.InvariantCulture);
                var standardValue = new JsonValue.Object(); standards.Add(standardValue);
                standardValue.Add("index", CatalogInteger(standardId));
                standardValue.Add("name", new JsonValue.String(standardName));
                // Non-matching standards are still listed with queried false, so the snapshot
                // always shows the full standard list.
                bool queriedStandard = !standardIndex.HasValue || standardIndex.Value == standardId;
                standardValue.Add("queried", new JsonValue.Bool(queriedStandard));
                if (!queriedStandard) continue;
                object fastenerNames, fastenerIds;
                // Fastener types are looked up by standard name, not by its index.
                bool fastenersRead = catalog.GetFastenerTypes(standardName, out fastenerIds, out fastenerNames);
                standardValue.Add("fasteners_available", new JsonValue.Bool(fastenersRead));
                if (!fastenersRead) continue;
                object[] fNames = SwCom.Objs(fastenerNames), fIds = SwCom.Objs(fastenerIds);
                if (fNames.Length != fIds.Length || fNames.Length > 4096) {
                    throw new SwExportFailure("catalog_read", "native fastener arrays differ or exceed query bound");
                }
                var fastenerValues = new JsonValue.Array(); standardValue.Add("fasteners", fastenerValues);
                for (int fi = 0; fi < fNames.Length; fi++) {
                    // The counter rises before the test, so the 20001st fastener sets truncated
                    // and is not emitted, counted across all standards.
                    if (++fastenerCount > 20000) { truncated = true; break; }
                    int fastener = Convert.ToInt32(fIds[fi], CultureInfo.InvariantCulture);
                    var fastenerValue = new JsonValue.Object(); fastenerValues.Add(fastenerValue);
                    fastenerValue.Add("id", CatalogInteger(fastener));
                    fastenerValue.Add("name", new JsonValue.String(Convert.ToString(fNames[fi], CultureInfo.InvariantCulture)));
                    bool queriedFastener = !fastenerId.HasValue || fastenerId.Value == fastener;
                    fastenerValue.Add("queried", new JsonValue.Bool(queriedFastener));
                    if (!queriedFastener) continue;
                    object tableIds = null;
                    // The table ids come back through a ref argument that starts out null.
                    bool tablesRead = catalog.GetFastenerTableTypes(standardName, fastener, ref tableIds);
                    fastenerValue.Add("tables_available", new JsonValue.Bool(tablesRead));
                    if (!tablesRead) continue;
                    var tableValues = new JsonValue.Array(); fastenerValue.Add("tables", tableValues);
                    object[] ids = SwCom.Objs(tableIds);
                    if (ids.Length > 64) throw new SwExportFailure("catalog_read", "native table IDs exceed query bound");
                    foreach (object id in ids) {
                        int tableId = Convert.ToInt32(id, CultureInfo.InvariantCulture);
                        // Table number 8193 sets truncated. The count covers every table
                        // attempted, including ones later reported unavailable.
                        if (tables >= 8192) { truncated = true; break; }
                        tables++;
                        tableValues.Add(ReadHoleCatalogTable(catalog, standardName, fastener, tableId, maxRows, ref remainingCells));
                    }
                    // Re-checking the flag carries the inner break out through the fastener loop
                    // and then the standard loop.
                    if (truncated) break;
                }
                if (truncated) break;
            }
            // table_count counts tables attempted, not only those whose data was read.
            root.Add("table_count", CatalogInteger(tables));
            root.Add("truncated", new JsonValue.Bool(truncated));
            string json = Json.Write(root);
            // The UTF-8 byte size of the serialised text is measured. Above 16 MiB nothing is
            // written, though the directory and log already exist.
            if (Encoding.UTF8.GetByteCount(json) > 16 * 1024 * 1024) {
                throw new SwExportFailure("catalog_query_bound", "catalog snapshot exceeds16MiB; query a standard/fastener subset");
            }
            // A UTF8Encoding constructed with false writes no byte-order mark.
            File.WriteAllText(Path.Combine(output, "hole-catalog-data.json"), json, new UTF8Encoding(false));
            return root;
        }

        /// <summary>
        /// Builds one table entry. remainingCells is the shared budget from the caller, and each
        /// emitted row takes its column count from it.
        /// </summary>
        private static JsonValue.Object ReadHoleCatalogTable(IHoleStandardsData catalog, string standard, int fastener,
            int tableId, int maxRows, ref int remainingCells)
        {
            var value = new JsonValue.Object();
            value.Add("id", CatalogInteger(tableId));
            // An id outside swFastenerTableTypes_e gets an empty type name rather than null.
            value.Add("table_type_name", new JsonValue.String(Enum.GetName(typeof(swFastenerTableTypes_e), tableId) ?? ""));
            try {
                object tableBoundary; bool tableFound = catalog.GetFastenerTable(standard, fastener, tableId, out tableBoundary);
                IHoleDataTable table = tableBoundary as IHoleDataTable;
                value.Add("available", new JsonValue.Bool(tableFound && table != null));
                // An unavailable table returns early with only its id, type name and availability.
                if (!tableFound || table == null) return value;
                // The table must report the same standard, fastener and type that were asked for,
                // or the whole query fails.
                if (table.StandardName != standard || table.FastenerID != fastener || table.TableTypeID != tableId) {
                    throw new SwExportFailure("catalog_identity", "native table identity differs from requested standard/fastener/table");
                }
                object columnsBoundary; int rows;
                bool columnsRead = table.GetColumnNames(out columnsBoundary);
                bool rowsRead = table.GetRowCount(out rows);
                value.Add("columns_available", new JsonValue.Bool(columnsRead));
                value.Add("row_count_available", new JsonValue.Bool(rowsRead));
                // Unreadable column names leave an empty column list, which yields rows with no
                // cells.
                object[] columns = columnsRead ? SwCom.Objs(columnsBoundary) : new object[0];
                if (columns.Length > 1024 || (rowsRead && rows < 0)) throw new SwExportFailure("catalog_read", "native table columns or row count invalid");
                var names = new JsonValue.Array(); value.Add("columns", names);
                foreach (object c in columns) names.Add(new JsonValue.String(Convert.ToString(c, CultureInfo.InvariantCulture)));
                value.Add("row_count", rowsRead ? CatalogInteger(rows) : (JsonValue)new JsonValue.Null());
                var rowValues = new JsonValue.Array(); value.Add("rows", rowValues);
                // Rows emitted are the smaller of the reported count and maxRows, or none when the
                // count is unreadable. For example, 40 rows with maxRows 10 gives 10.
                int emitted = rowsRead ? Math.Min(rows, maxRows) : 0, emittedCells = 0;
                // The loop stops once the remaining budget cannot hold a whole row, so rows are
                // never cut short. With zero columns each row costs nothing.
                for (int r = 0; r < emitted && remainingCells >= columns.Length; r++) {
                    // emittedCells rises by one per row, so it holds the number of rows emitted.
                    remainingCells -= columns.Length; emittedCells++;
                    var rowValue = new JsonValue.Object(); rowValues.Add(rowValue);
                    rowValue.Add("index", CatalogInteger(r));
                    var cells = new JsonValue.Array(); rowValue.Add("cells", cells);
                    foreach (object c in columns) {
                        string column = Convert.ToString(c, CultureInfo.InvariantCulture), cell;
                        // Cells are read by column name and zero-based row index.
                        bool cellRead = table.GetCellData(column, r, out cell);
                        var cellValue = new JsonValue.Object(); cells.Add(cellValue);
                        cellValue.Add("column", new JsonValue.String(column));
                        cellValue.Add("available", new JsonValue.Bool(cellRead));
                        // An unread cell gives null, while a read that returns null gives an empty
                        // string.
                        cellValue.Add("value", cellRead ? new JsonValue.String(cell ?? "") : (JsonValue)new JsonValue.Null());
                    }
                }
                // True whenever fewer rows were emitted than reported, whether maxRows or the cell
                // budget caused it. In the example above, 40 against 10 gives true.
                value.Add("rows_truncated", new JsonValue.Bool(rowsRead && rows > emittedCells));
            } catch (COMException exception) {
                value.Add("com_error_hresult", new JsonValue.String(exception.HResult.ToString("X8", CultureInfo.InvariantCulture)));
            }
            return value;
        }

        /// <summary>
        /// Every integer in the catalog snapshot is built through this one call, so all of them
        /// carry the same number flags.
        /// </summary>
        private static JsonValue.Number CatalogInteger(int value) { return new JsonValue.Number(value, true, false); }

        /// <summary>
        /// source is the part file and sourceInspection is a prior inspection of it. Only a copy of
        /// the part is ever opened or saved.
        /// </summary>
        public static JsonValue.Object ProbeHoleGlobalChain(int pid, string source, string sourceInspection, string output)
        {
            source = Path.GetFullPath(source);
            sourceInspection = Path.GetFullPath(sourceInspection);
            output = Path.GetFullPath(output);
            if (!File.Exists(source) || !File.Exists(sourceInspection) || Directory.Exists(output) || File.Exists(output)) {
                throw new SwExportFailure("precondition", "global chain needs exact owned source/inspection and fresh output");
            }
            // The hash and write time are kept for the final unchanged check.
            string digest = SwIntake.Sha256OfFile(source);
            long sourceTime = File.GetLastWriteTimeUtc(source).Ticks;
            var inspection = (JsonValue.Object)Json.Parse(File.ReadAllText(sourceInspection));
            // The inspection must name the exact bytes of the source by SHA-256.
            if (inspection.Get("source_sha256").AsString() != digest) {
                throw new SwExportFailure("source_mismatch", "inspection does not describe exact native source bytes");
            }
            // Single throws unless exactly one HoleWzd feature is present.
            var hole = ((JsonValue.Array)inspection.Get("features")).Items.Cast<JsonValue.Object>()
                .Single(row => row.Get("type").AsString() == "HoleWzd");
            var definition = (JsonValue.Object)hole.Get("definition");
            var props = (JsonValue.Object)definition.Get("native_properties");
            // Only this exact combination of native property values is accepted. Any other hole
            // definition throws before anything is opened.
            if (((JsonValue.Number)props.Get("Type")).Value != 30 || ((JsonValue.Number)props.Get("EndCondition")).Value != 1 || ((JsonValue.Number)props.Get("HeadClearanceType")).Value != 1) {
                throw new SwExportFailure("precondition", "bounded global chain source must be actual30 through mode1");
            }
            // Looks up the one eth_context entry with the given role and throws on zero or
            // several.
            JsonValue.Object Eth(string role) {
                var matches = ((JsonValue.Array)definition.Get("eth_context")).Items.Cast<JsonValue.Object>()
                    .Where(r=>r.Get("role").AsString()==role).ToArray(); if(matches.Length!=1) throw new SwExportFailure("precondition","ETH role count"); return matches[0];
            }
            // Finds the one dimension identity owned by the hole's native name with the given
            // dimension name, and throws on zero or several.
            JsonValue.Object Ident(string name){var matches=((JsonValue.Array)inspection.Get("dimension_identities")).Items.Cast<JsonValue.Object>().Where(r=>r.Get("owner_feature_native_name").AsString()==hole.Get("native_name").AsString()&&r.Get("dimension_name").AsString()==name).ToArray();if(matches.Length!=1)throw new SwExportFailure("precondition","source DIM identity count");return matches[0];}
            string boreName = Eth("ThruHoleDiameter").Get("dimension_name").AsString(), farName = Eth("FarCounterSinkDiameter").Get("dimension_name").AsString();
            JsonValue.Object boreIdentity = Ident(boreName), farIdentity = Ident(farName);
            string ownerRef = hole.Get("persistent_reference").AsString();
            // Both dimensions must belong to this hole's persistent reference directly, with an
            // empty dependency path and parameter type 0.
            foreach (var identity in new[] { boreIdentity, farIdentity }) {
                if (identity.Get("owner_feature_persistent_reference").AsString() != ownerRef||((JsonValue.Array)identity.Get("owner_dependency_path")).Items.Count!=0||((JsonValue.Number)identity.Get("parameter_type")).Value!=0) throw new SwExportFailure("precondition", "source DIM identity is not owned direct length");
            }
            // The GUID in N form gives a fresh owned folder, so the working copy never collides
            // with an existing file.
            Directory.CreateDirectory(output); string owned = Path.Combine(output, "owned_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(owned);
            // Copying without overwrite, then re-hashing, proves the working copy is
            // byte-identical to the source.
            string working = Path.Combine(owned, Path.GetFileName(source)); File.Copy(source, working, false);
            if (SwIntake.Sha256OfFile(working) != digest) throw new SwExportFailure("source_mismatch", "global chain source copy differs");
            Action<string> log = message => File.AppendAllText(Path.Combine(output, "executor.log"), message + Environment.NewLine);
            var result = new JsonValue.Object(); result.Add("schema", new JsonValue.String("native_hole_global_chain_diagnostic.v1"));
            result.Add("target_pid", new JsonValue.Number(pid, true, false)); result.Add("source_sha256", new JsonValue.String(digest));
            result.Add("source_inspection_sha256", new JsonValue.String(SwIntake.Sha256OfFile(sourceInspection))); result.Add("working_path", new JsonValue.String(working));
            result.Add("inherited_export_stamp_status", new JsonValue.String("STALE PROVENANCE after controlled edit; never update/import authority"));
            var phases = new JsonValue.Array(); result.Add("phases", phases);
            ISldWorks sw = SwRot.BindByPid(pid, 5000, log); if (sw == null) throw new SwExportFailure("solidworks_bind", "explicit instance unavailable");
            // A baselineDocuments of -1 marks that the count was never read, and the finally block
            // then skips the count check.
            int baselineDocuments = -1; string initialTitle = null; IModelDoc2 doc = null;
            int errors = 0, warnings = 0;
            using (SwSession.BorrowForFixture(sw, output, log)) {
            try {
                if (sw.GetProcessID() != pid) throw new SwExportFailure("solidworks_bind", "explicit instance unavailable");
                // The original must not be loaded already, since the work happens on the copy and
                // the source must stay untouched.
                if (sw.GetOpenDocumentByName(source) != null) throw new SwExportFailure("precondition", "original source must not be open");
                baselineDocuments = sw.GetDocumentCount(); result.Add("baseline_document_count", new JsonValue.Number(baselineDocuments, true, false));
                // The previously active document title is remembered so it can be reactivated
                // during cleanup.
                initialTitle = (sw.ActiveDoc as IModelDoc2)?.GetTitle();
                doc = Inspect("initial_inspection", result, phases);
                // SystemValue is in metres, so these demand a 6.6 mm bore and an 8 mm far
                // diameter, within 1e-12.
                if (Math.Abs(DimensionValue(boreName,boreIdentity).SystemValue-0.0066)>1e-12||Math.Abs(DimensionValue(farName,farIdentity).SystemValue-0.008)>1e-12) throw new SwExportFailure("precondition","bounded source bore/far dimensions differ from observed596");
                // Equations linked to an external file are refused, so each edit stays inside the
                // copy.
                IEquationMgr init = doc.GetEquationMgr(); if (init.LinkToFile || !string.IsNullOrEmpty(init.FilePath)) throw new SwExportFailure("precondition", "external equations refused");
                // Keeps the first two @-separated parts, for example D1@Sketch1@part becomes
                // D1@Sketch1, which is the form used on an equation's left side.
                Func<string, string> target = name => string.Join("@", name.Split('@').Take(2));
                // Finds the one equation whose quoted left side is lhs and whose global flag
                // matches. It throws when that equation is missing, ambiguous or disabled, and
                // otherwise returns its index.
                Func<IEquationMgr, string, bool, int> active = (m, lhs, hasGlobal) => {
                    int[] matches = Enumerable.Range(0, m.GetCount()).Where(i => m.get_GlobalVariable(i) == hasGlobal &&
                        m.get_Equation(i).Split('=')[0].Trim() == "\"" + lhs + "\"").ToArray();
                    if (matches.Length != 1 || SwEquationStates.ReadDisabled(m)[matches[0]]) throw new SwExportFailure("precondition", "exact active equation missing/ambiguous");
                    return matches[0];
                };
                // The right side must be a single quoted name, optionally wrapped in parentheses,
                // and the name itself is returned. For example, ("BoreG") gives BoreG. Any
                // arithmetic on that side is refused.
                Func<string,string> direct=text=>{var m=Regex.Match(text.Substring(text.IndexOf('=')+1).Trim(),"^\\(*\\s*\"([^\"]+)\"\\s*\\)*$");if(!m.Success)throw new SwExportFailure("precondition","source DIM is not a single direct named-global consumer");return m.Groups[1].Value;};
                string bore = direct(init.get_Equation(active(init, target(boreName), false))), far = direct(init.get_Equation(active(init, target(farName), false)));
                // Distinct globals are needed, since rewriting the far global must not also change
                // the bore.
                if (bore == far) throw new SwExportFailure("precondition", "source bore/far globals are not independent");
                // The original bore global text is what each restore step writes back.
                string originalBore = init.get_Equation(active(init, bore, true)), originalFar = init.get_Equation(active(init, far, true));
                result.Add("bore_dimension_name", new JsonValue.String(boreName)); result.Add("far_dimension_name", new JsonValue.String(farName));
                result.Add("bore_global", new JsonValue.String(bore)); result.Add("far_named_global", new JsonValue.String(far));
                result.Add("original_far_global_equation", new JsonValue.String(originalFar));
                // The far global becomes the bore dimension plus 2 mm, so a 6.6 mm bore should
                // give 8.6 mm.
                string derived = "\"" + far + "\" = \"" + target(boreName) + "\" + 2mm";
                // The derived text replaces the far global in place, at the index of that global's
                // own equation.
                init.set_Equation(active(init, far, true), derived); result.Add("requested_derived_equation", new JsonValue.String(derived));
                // Capture replaces doc with the reopened document, so later steps act on the saved
                // state.
                Rebuild("rebuild_baseline_derived", result, phases); Capture("baseline_derived", 6.6, ref doc);

                // Each value is applied and captured, then the original bore is restored and
                // captured again at 6.6.
                foreach (double v in new[] { 7, 6 }) {
                    // The manager is fetched again after every capture because the document object
                    // is replaced on reopen.
                    var equations = doc.GetEquationMgr();
                    // The R format writes 7 as 7, giving an equation such as "bore" = 7mm and
                    // stage labels such as bore_7.
                    equations.set_Equation(active(equations,bore,true),"\""+bore+"\" = "+v.ToString("R",CultureInfo.InvariantCulture)+"mm");
                    Capture("bore_"+v.ToString("R",CultureInfo.InvariantCulture), v, ref doc);
                    equations=doc.GetEquationMgr();
                    equations.set_Equation(active(equations,bore,true),originalBore);
                    Capture("restore_after_"+v.ToString("R",CultureInfo.InvariantCulture), 6.6, ref doc);
                }
                result.Add("completed", new JsonValue.Bool(true)); result.Add("baseline_with_derived_formula_saved", new JsonValue.Bool(true));
                // The finally block still runs after this return, and an exception thrown there
                // replaces the returned result.
                return result;
            }
            finally {
                try {
                    // The document is closed only if it still points at the working copy, compared
                    // without case. Otherwise it is left open and the refusal is logged.
                    if(doc!=null){if(string.Equals(doc.GetPathName(),working,StringComparison.OrdinalIgnoreCase))sw.CloseDoc(doc.GetTitle());else log("owned cleanup refused: native document path changed");}
                }
                finally {
                    // The source counts as unchanged only if it still exists with the same hash
                    // and the same last-write ticks.
                    bool unchanged = File.Exists(source) && SwIntake.Sha256OfFile(source) == digest && File.GetLastWriteTimeUtc(source).Ticks == sourceTime;
                    result.Add("source_unchanged", new JsonValue.Bool(unchanged));
                    // Reactivation uses no rebuild, and a COM error here is only logged so the
                    // remaining checks still run.
                    if (initialTitle != null) { try { sw.ActivateDoc3(initialTitle, false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref errors); } catch (COMException exception) { log("previous active restore: " + exception.ErrorCode); } }
                    // The count is compared only when a baseline was read, so a failure before
                    // that point reports no count.
                    bool preserved = true; if (baselineDocuments >= 0) { int finalDocuments = sw.GetDocumentCount(); result.Add("final_document_count", new JsonValue.Number(finalDocuments, true, false));
                        preserved = finalDocuments == baselineDocuments; result.Add("document_count_preserved", new JsonValue.Bool(preserved)); }
                    // These checks run last, so a changed source or an extra document overrides
                    // both success and any earlier error.
                    if (!unchanged) throw new SwExportFailure("source_mismatch", "global chain changed original source");
                    if (!preserved) throw new SwExportFailure("precondition", "global chain did not preserve native document count");
                }
            }
            }
            // The global-chain closure (GlobalChainProbe) over this probe's own locals.
            GlobalChainProbe Chain() => new GlobalChainProbe { definition = definition, output = output, result = result, sw = sw, working = working,
                errors = errors, warnings = warnings, doc = doc, ownerRef = ownerRef, log = log, phases = phases,
                boreName = boreName, boreIdentity = boreIdentity, farName = farName, farIdentity = farIdentity };
            // The full result is rewritten on every phase, so result.json always reflects the
            // latest step reached.
            void Record(JsonValue.Object record) =>
                File.WriteAllText(Path.Combine(output, "result.json"), Json.Write(record), new UTF8Encoding(false));
            // Opens the owned working copy independently, activates it without a rebuild and keeps
            // its inspection as the stage's evidence.
            IModelDoc2 Inspect(string label, JsonValue.Object record, JsonValue.Array rows)
            {
                // A fresh chain snapshot of the current locals is built for every open.
                IModelDoc2 opened = Chain().Open();
                int activation = 0;
                // The activation error code is kept in the phase row rather than thrown.
                sw.ActivateDoc3(opened.GetTitle(), false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref activation);
                JsonValue.Object inspection = new SwInspector(sw, log).InspectOpen(opened);
                // Each stage keeps its own inspection file, named after the stage label.
                File.WriteAllText(Path.Combine(output, label + ".inspection.json"), Json.Write(inspection), new UTF8Encoding(false));
                var row = new JsonValue.Object();
                rows.Add(row);
                row.Add("stage", new JsonValue.String(label));
                row.Add("activate_error", new JsonValue.Number(activation, true, false));
                row.Add("whats_wrong_count", inspection.Get("whats_wrong_count"));
                Record(record);
                return opened;
            }
            // Resolution goes through a new chain that carries the current document.
            IDimension DimensionValue(string name, JsonValue.Object identity) => Chain().ResolveDimension(name, identity);
            // Evaluates and rebuilds the owned copy while it is still open; a closed copy is only
            // recorded as such.
            void Rebuild(string label, JsonValue.Object record, JsonValue.Array rows)
            {
                // The row is added before the open check, so a closed document still leaves a
                // record with document_open false.
                var row = new JsonValue.Object();
                rows.Add(row);
                row.Add("stage", new JsonValue.String(label));
                // The document counts as open only while it is held and the working path is still
                // loaded.
                bool open = doc != null && sw.GetOpenDocumentByName(working) != null;
                row.Add("document_open", new JsonValue.Bool(open));
                if (open)
                {
                    // The equation manager's evaluate return code is recorded, then the rebuild
                    // result.
                    row.Add("evaluate_all", new JsonValue.Number(doc.GetEquationMgr().EvaluateAll(), true, false));
                    row.Add("rebuild", new JsonValue.Bool(doc.ForceRebuild3(false)));
                }
                Record(record);
            }
            // Checks the chain at the expected bore, saves, reopens and checks again; the reopened
            // document replaces the caller's.
            void Capture(string label, double expectedBore, ref IModelDoc2 current)
            {
                // The chain is built from the locals and then pointed at the caller's document.
                GlobalChainProbe chain = Chain();
                chain.doc = current;
                var scope = new ChainScope();
                chain.SaveAndReopen(label, expectedBore, ref scope);
                // The reopened document is handed back through the ref, replacing the caller's
                // reference.
                current = chain.doc;
            }
        }

        /// <summary>
        /// Binds to the given instance and lets the inspector change one variable on the source. It
        /// returns the perturbation record and also writes it to perturbation.json.
        /// </summary>
        public static JsonValue.Object PerturbHoleInExistingInstance(int pid, string source, string variable, double value, string output)
        {
            source = Path.GetFullPath(source);
            output = Path.GetFullPath(output);
            if (!File.Exists(source) || Directory.Exists(output) || File.Exists(output)) {
                throw new SwExportFailure("precondition", "hole perturbation requires a source and fresh output directory");
            }
            string digest = SwIntake.Sha256OfFile(source);
            Directory.CreateDirectory(output);
            Action<string> log = message => File.AppendAllText(Path.Combine(output, "executor.log"), message + Environment.NewLine);
            ISldWorks sw = SwRot.BindByPid(pid, 5000, log);
            if (sw == null || sw.GetProcessID() != pid) {
                throw new SwExportFailure("solidworks_bind", "selected instance unavailable");
            }
            var inspector = new SwInspector(sw, log);
            try
            {
                // The callback receives a document from PerturbVariable and records its
                // inspection, tagged with the source hash and the requested variable and value.
                JsonValue.Object perturbation = inspector.PerturbVariable(source, variable, value, doc => {
                    JsonValue.Object inspection = inspector.InspectOpen(doc);
                    inspection.Add("source_sha256", new JsonValue.String(digest));
                    var state = new JsonValue.Object(); state.Add("kind", new JsonValue.String("global_variable_perturbation"));
                    // The value is stored under value_mm with non-integer number flags, unlike the
                    // integer fields elsewhere.
                    state.Add("variable_name", new JsonValue.String(variable)); state.Add("value_mm", new JsonValue.Number(value, false, false));
                    inspection.Add("source_state", state);
                    // The STEP export is written to a fixed path, and its hash ties the inspection
                    // to that file.
                    string stepPath = Path.Combine(output, "perturbation.step"); SwReverseCapture.SaveStep(doc, stepPath, log);
                    inspection.Add("intervention_step_sha256", new JsonValue.String(SwIntake.Sha256OfFile(stepPath)));
                    File.WriteAllText(Path.Combine(output, "perturbation-inspection.json"), Json.Write(inspection), new UTF8Encoding(false));
                });
                File.WriteAllText(Path.Combine(output, "perturbation.json"), Json.Write(perturbation), new UTF8Encoding(false));
                return perturbation;
            }
            finally
            {
                // The source is re-hashed on every exit. A mismatch throws and replaces both the
                // return value and any earlier exception.
                if (SwIntake.Sha256OfFile(source) != digest) throw new SwExportFailure("source_mismatch", "perturbation changed its source file");
            }
        }
    }
}
