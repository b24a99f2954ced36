/*
 * Measures how a part responds to a changed global variable, and records the default values of
 * hole wizard features from a separate copy of the file. PerturbVariable opens a part and rewrites
 * one global-variable equation. It evaluates and rebuilds, snapshots the equation at four stages,
 * and gathers body measurements and sketch points. It can hand the rebuilt document to an
 * observer, then closes the document without saving. CaptureNativeCatalogBaselines picks the
 * qualifying wizard features, checks each one's persistent identity, and resolves its defaults
 * through IndependentWizardDefaults on a hash-checked copy. It compares the source state before
 * and after, and only then writes per-feature evidence files and attaches baselines into the
 * inspection object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks;

public sealed partial class SwInspector
{
    /// <summary>
    /// Returns an evidence object for one variable edit and throws SwExportFailure on any refusal.
    /// Once the document is open, the finally block closes it by title, whether the method succeeds
    /// or throws.
    /// </summary>
    internal JsonValue.Object PerturbVariable(
        string path,
        string variableName,
        double valueMm,
        Action<IModelDoc2>? observer)
    {
        // OpenDoc6 fills err and warn through ref; err is quoted in the open-failure message.
        var err = 0;
        var warn = 0;
        var obj = SwCom.Call(() => _sw.OpenDoc6(path, 1, 1, "", ref err, ref warn),
            "OpenDoc6(perturb)", _log);
        if (obj == null)
            throw new SwExportFailure("precondition", $"could not open {path} (errors {err})");
        // A set 128 bit in warn is refused as "already open". This throw comes before the try, so
        // no CloseDoc is issued for a document this call did not open.
        if ((warn & 128) != 0)
            throw new SwExportFailure("precondition", "perturb target is already open");
        var doc = (IModelDoc2)obj;
        // The title is captured before the try because the finally block closes the document by
        // title.
        var title = doc.GetTitle();
        try
        {
            var eq = doc.GetEquationMgr();
            // Read before any edit, so the reported count reflects the untouched equation set.
            var disabled = eq.GetDisabledEquationCount();
            int found = -1;
            // Linear scan that stops at the first global-variable equation whose quoted left-hand
            // name equals variableName exactly (case-sensitive). For example, `"Width" = 10`
            // matches "Width" but not "width".
            for (int i = 0; i < eq.GetCount(); i++)
                if (eq.get_GlobalVariable(i) && DefinedName(eq.get_Equation(i)) == variableName)
                { found = i; break; }
            if (found < 0)
                throw new SwExportFailure("precondition", $"global variable '{variableName}' not found");
            var editStages = new JsonValue.Array();
            // Stage sampler: appends a snapshot row to editStages and logs it. Status, LinkToFile
            // and FilePath are read by reflection. A property missing from IEquationMgr is
            // skipped, and a read that throws is recorded as name_read_error with the exception
            // type name, so one bad read never aborts the edit.
            Action<string, int?> samplePerturbationStage = (stage, evaluationReturn) =>
            {
                var row = new JsonValue.Object();
                row.Add("stage", new JsonValue.String(stage));
                row.Add("configuration", new JsonValue.String(doc.ConfigurationManager.ActiveConfiguration.Name));
                row.Add("index", new JsonValue.Number(found, isInteger: true));
                row.Add("equation", new JsonValue.String(eq.get_Equation(found)));
                row.Add("value", new JsonValue.Number(eq.get_Value(found)));
                row.Add("global_variable", new JsonValue.Bool(eq.get_GlobalVariable(found)));
                if (evaluationReturn != null)
                    row.Add("evaluate_all_return",
                        new JsonValue.Number(evaluationReturn.Value, isInteger: true));
                foreach (var optionalName in new[] { "Status", "LinkToFile", "FilePath" })
                {
                    var optional = typeof(IEquationMgr).GetProperty(optionalName);
                    if (optional == null) continue;
                    try
                    {
                        var parameters = optional.GetIndexParameters();
                        // An indexed property receives the found equation index as its only
                        // argument; a plain property is read with no index.
                        var value = optional.GetValue(eq, parameters.Length == 0 ? null : new object[] { found });
                        row.Add(optionalName, new JsonValue.String(
                            Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? ""));
                    }
                    catch (Exception ex)
                    {
                        row.Add(optionalName + "_read_error", new JsonValue.String(ex.GetType().Name));
                    }
                }
                editStages.Add(row);
                _log("parameter_edit_stage " + Json.Write(row));
            };
            samplePerturbationStage("before_assignment", null);
            var before = eq.get_Equation(found);
            var oldValue = eq.get_Value(found);
            // The new text has the form `"Width" = ` followed by Json.R6(valueMm), formatted with
            // the invariant culture so the decimal separator is '.' on every locale.
            eq.set_Equation(found, $"\"{variableName}\" = " + Json.R6(valueMm).ToString(System.Globalization.CultureInfo.InvariantCulture));
            samplePerturbationStage("after_assignment", null);
            // The EvaluateAll return value is attached to the after_evaluate and after_rebuild
            // samples only.
            var evaluateReturn = SwCom.Call(() => eq.EvaluateAll(), "EvaluateAll(perturb)", _log);
            samplePerturbationStage("after_evaluate", evaluateReturn);
            // Both the rebuild result and the what's-wrong count are recorded; together they also
            // gate the observer call.
            bool rebuilt = doc.ForceRebuild3(false);
            int wrong = doc.Extension.GetWhatsWrongCount();
            samplePerturbationStage("after_rebuild", evaluateReturn);
            // The value after rebuild is the one checked against the request at the end.
            var newValue = eq.get_Value(found);
            var perturbEvidence = new JsonValue.Object();
            perturbEvidence.Add("edit_stages", editStages);
            perturbEvidence.Add("before_value_mm", new JsonValue.Number(oldValue));
            perturbEvidence.Add("requested_value_mm", new JsonValue.Number(Json.R6(valueMm)));
            perturbEvidence.Add("after_value_mm", new JsonValue.Number(newValue));
            perturbEvidence.Add("disabled_equation_count_before", new JsonValue.Number(disabled, isInteger: true));
            var states = new JsonValue.Array();
            // Every equation is listed, not just the edited one, with its disabled flag read
            // through both the interface and the EquationMgr class cast.
            for (var stateIndex = 0; stateIndex < eq.GetCount(); stateIndex++)
            {
                var state = new JsonValue.Object();
                state.Add("text", new JsonValue.String(eq.get_Equation(stateIndex)));
                state.Add("interface_disabled", new JsonValue.Bool(eq.get_Disabled(stateIndex)));
                state.Add("class_disabled", new JsonValue.Bool(((EquationMgr)eq).get_Disabled(stateIndex)));
                states.Add(state);
            }
            perturbEvidence.Add("equation_states", states);
            perturbEvidence.Add("before_equation", new JsonValue.String(before));
            perturbEvidence.Add("after_equation", new JsonValue.String(eq.get_Equation(found)));
            perturbEvidence.Add("force_rebuild", new JsonValue.Bool(rebuilt));
            perturbEvidence.Add("whats_wrong_count", new JsonValue.Number(wrong, isInteger: true));
            // Measurement runs on the rebuilt document, so the volume, area and bounding box
            // reflect the new value.
            var m = new SwMeasure(_sw, _log).Measure(doc);
            var bodies = new JsonValue.Object();
            bodies.Add("volume_mm3", new JsonValue.Number(Json.R6(m.VolumeMm3)));
            bodies.Add("surface_area_mm2", new JsonValue.Number(Json.R6(m.SurfaceAreaMm2)));
            bodies.Add("solid_count", new JsonValue.Number(m.SolidCount, isInteger: true));
            bodies.Add("surface_body_count", new JsonValue.Number(m.SurfaceBodyCount, isInteger: true));
            bodies.Add("bbox_min", Vec3Json(m.BboxMin));
            bodies.Add("bbox_max", Vec3Json(m.BboxMax));
            bodies.Add("centroid", Vec3Json(m.Centroid));
            perturbEvidence.Add("bodies", bodies);
            var sketches = new JsonValue.Array();
            // Walks the whole feature tree and keeps only ProfileFeature entries, each read as a
            // sketch.
            for (Feature? f = (Feature?)doc.FirstFeature(); f != null; f = (Feature?)f.GetNextFeature())
            {
                if (f.GetTypeName2() != "ProfileFeature") continue;
                var sk = (ISketch)f.GetSpecificFeature2();
                var row = new JsonValue.Object();
                row.Add("name", new JsonValue.String(f.Name));
                row.Add("constrained_status", new JsonValue.Number(sk.GetConstrainedStatus(), isInteger: true));
                var points = new JsonValue.Array();
                foreach (var ptLine in SketchPointModelCoords(sk))
                    points.Add(new JsonValue.String(ptLine));
                row.Add("sketch_points_model_mm", points);
                sketches.Add(row);
            }
            perturbEvidence.Add("sketches", sketches);
            // The observer sees the document only after a rebuild that returned true with zero
            // what's-wrong entries. It runs before the adoption check, so it may still be called
            // when the method later throws.
            if (rebuilt && wrong == 0 && observer != null)
                observer(doc);
            // NaN or infinite values, or a rounded mismatch, are refused after all evidence is
            // built; that evidence is then discarded with the exception. For example, a request of
            // 12.5 that reads back as 12.4 throws parameter_edit_refused.
            if (double.IsNaN(newValue) || double.IsInfinity(newValue)
                || Json.R6(newValue) != Json.R6(valueMm))
                throw new SwExportFailure(
                    "parameter_edit_refused",
                    $"global variable '{variableName}' did not adopt the requested value after rebuild");
            return perturbEvidence;
        }
        finally
        {
            // No save call is made, so this method never writes the equation edit back to the
            // file.
            SwCom.Call(() => _sw.CloseDoc(title), "CloseDoc(perturbed, discard)", _log);
        }
    }

    /// <summary>
    /// Returns the quoted name left of the first '='. For `"Width" = 10` it trims to `"Width"` and
    /// returns Width. Text that is null, has no '=', or whose left side is not wrapped in double
    /// quotes yields null.
    /// </summary>
    internal static string? DefinedName(string equationText)
    {
        if (equationText == null) return null;
        var eq = equationText.IndexOf('=');
        if (eq < 0) return null;
        var lhs = equationText.Substring(0, eq).Trim();
        if (lhs.Length < 2 || lhs[0] != '"' || lhs[lhs.Length - 1] != '"') return null;
        return lhs.Substring(1, lhs.Length - 2);
    }

    // Sketch point coordinates converted to model space, sorted ordinally.
    private List<string> SketchPointModelCoords(ISketch sk)
    {
        // Each point is mapped through ToModel and written as "x,y,z" using R6 then the "R"
        // format. Because the sort is by characters, "10,0,0" sorts before "2,0,0".
        var rows = new List<string>();
        foreach (var p in SwCom.Objs(sk.GetSketchPoints()).Cast<SketchPoint>())
        {
            var model = ToModel(sk, p);
            rows.Add(
                Json.R6(model.X).ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "," +
                Json.R6(model.Y).ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "," +
                Json.R6(model.Z).ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        }
        rows.Sort(System.StringComparer.Ordinal);
        return rows;
    }

    private static JsonValue ParseJsonSafe(string text)
    {
        // Any parse exception is swallowed and the raw text is returned wrapped as a JSON string
        // instead.
        try { return Json.Parse(text); } catch { return new JsonValue.String(text); }
    }

    /// <summary>
    /// Produces a three-element [x, y, z] array with each component passed through Json.R6.
    /// </summary>
    private static JsonValue Vec3Json(Vec3 v)
    {
        var a = new JsonValue.Array();
        a.Add(new JsonValue.Number(Json.R6(v.X)));
        a.Add(new JsonValue.Number(Json.R6(v.Y)));
        a.Add(new JsonValue.Number(Json.R6(v.Z)));
        return a;
    }

    private void RetainNativeRoleProbeDiagnostics(JsonValue.Object evidence)
    {
        // Carriage returns and line feeds are removed so the whole evidence object lands on one
        // log line.
        var line = Json.Write(evidence).Replace("\r", "").Replace("\n", "");
        _log("native role probe evidence.v1: " + line);
    }

    /// <summary>
    /// Mutates inspection in place, adding native_catalog_baseline to each selected feature's
    /// definition, and writes evidence files under output. Probe work for every feature finishes
    /// before any file under catalog-defaults is written.
    /// </summary>
    public void CaptureNativeCatalogBaselines(
        IModelDoc2 doc, JsonValue.Object inspection, string output)
    {
        // Keeps only features whose definition is an object with definition_kind "hole_wizard" and
        // a native Type of at least 10. A row that passes the kind check but lacks
        // native_properties or Type throws from Get or the casts.
        var wizards = ((JsonValue.Array)inspection.Get("features")).Items.Cast<JsonValue.Object>().Where(row =>
        {
            if (!row.TryGet("definition", out var d) || !(d is JsonValue.Object dobj))
                return false;
            if (!dobj.TryGet("definition_kind", out var kind) || kind.AsString() != "hole_wizard") return false;
            var props = (JsonValue.Object)dobj.Get("native_properties");
            return ((JsonValue.Number)props.Get("Type")).Value >= 10;
        }).ToArray();
        // With no qualifying features the method returns before taking any snapshot or writing any
        // file.
        if (wizards.Length == 0) return;
        // Snapshot of the open document, serialized once; the same text is used for comparison,
        // file output and hashing.
        var before = InspectOpen(doc);
        var beforeJson = Json.Write(before);
        var pending = new List<Tuple<JsonValue.Object, JsonValue.Object, JsonValue.Object>>();
        foreach (var target in wizards)
        {
            // The captured base64 reference must resolve in the open document with status 0 to an
            // IFeature; otherwise the method throws.
            var targetReference = (byte[])Convert.FromBase64String(target.Get("persistent_reference").AsString());
            var feature = doc.Extension.GetObjectByPersistReference3(targetReference,
                out var refStatus) as IFeature;
            if (refStatus != 0 || feature == null)
                throw new SwExportFailure("native_catalog_identity",
                    "catalog baseline source feature is unavailable");
            // Re-deriving the reference and comparing its serialized form confirms the resolved
            // feature is the captured one and not a near match.
            var featureRef = InspectionEvidence.PersistentReference(
                doc.Extension.GetPersistReference3(feature));
            if (Json.Write(featureRef) != Json.Write(target.Get("persistent_reference")))
                throw new SwExportFailure("native_catalog_identity",
                    "catalog baseline feature identity differs from capture");
            _log("native catalog baseline: " + feature.Name);
            var passive = IndependentWizardDefaults(doc, inspection, target, output);
            var eq = (JsonValue.Object)passive.Get("native_catalog_identity");
            var nativeProps = (JsonValue.Object)passive.Get("native_properties");
            // Any extraction_errors entry in the resolved defaults stops the whole capture.
            if (nativeProps.TryGet("extraction_errors", out _))
                throw new SwExportFailure("native_catalog_incomplete",
                    "catalog defaults contain unread native properties");
            var catalog = (JsonValue.Object)eq.Get("catalog");
            var definition = new JsonValue.Object();
            definition.Add("catalog", catalog);
            var holeType = NativeHoleContracts.HoleTypeName(
                (int)((JsonValue.Number)nativeProps.Get("Type")).Value);
            definition.Add("hole_type", new JsonValue.String(holeType));
            var dimensions = new JsonValue.Array();
            // Length properties come before angle properties, filtered per hole type.
            // ThruHoleDiameter takes the catalog size table's value_si when one was resolved, and
            // otherwise the native property value.
            foreach (var name in WizardLengthProperties.Concat(WizardAngleProperties))
            {
                if (!NativeHoleContracts.PropertyApplies(holeType, name)) continue;
                var dimension = new JsonValue.Object();
                dimension.Add("property", new JsonValue.String(name));
                var value = nativeProps.Get(name);
                if (name == "ThruHoleDiameter" &&
                    passive.TryGet("catalog_size_table", out var clearanceTable))
                    value = ((JsonValue.Object)clearanceTable).Get("value_si");
                dimension.Add("value_si", value);
                dimensions.Add(dimension);
            }
            definition.Add("dimensions", dimensions);
            // passive, returned by IndependentWizardDefaults, becomes the full evidence document
            // for this feature.
            passive.Add("schema", new JsonValue.String("solidworks_hole_catalog_baseline.v1"));
            passive.Add("source_sha256", inspection.Get("source_sha256"));
            passive.Add("configuration", inspection.Get("configuration"));
            passive.Add("feature_name", target.Get("name"));
            passive.Add("feature_persistent_reference", featureRef);
            passive.Add("source_properties", ((JsonValue.Object)target.Get("definition")).Get("native_properties"));
            passive.Add("catalog", catalog);
            passive.Add("hole_type", new JsonValue.String(holeType));
            passive.Add("dimensions", dimensions);
            passive.Add("solidworks_revision", new JsonValue.String(_sw.RevisionNumber()));
            // Item1 is the inspection definition to update, Item2 the compact baseline attached to
            // it, and Item3 the evidence file body. All three are held until the source check
            // passes.
            pending.Add(Tuple.Create(
                (JsonValue.Object)target.Get("definition"), definition, passive));
        }
        var after = InspectOpen(doc);
        var afterJson = Json.Write(after);
        // A raw text difference only writes diagnostic before/after files to the output root. Only
        // a difference in CatalogSourceStateForComparison throws.
        if (afterJson != beforeJson)
        {
            File.WriteAllText(Path.Combine(output, "catalog-source-before.json"), beforeJson, new System.Text.UTF8Encoding(false));
            File.WriteAllText(Path.Combine(output, "catalog-source-after.json"), afterJson, new System.Text.UTF8Encoding(false));
        }
        if (CatalogSourceStateForComparison(after) != CatalogSourceStateForComparison(before))
        {
            File.WriteAllText(Path.Combine(output, "catalog-source-before.json"), beforeJson, new System.Text.UTF8Encoding(false));
            File.WriteAllText(Path.Combine(output, "catalog-source-after.json"), Json.Write(after), new System.Text.UTF8Encoding(false));
            throw new SwExportFailure("native_catalog_source_changed",
                "catalog resolution changed the primary source state; no baseline evidence was published");
        }
        // Reached only when the comparison states match, so every evidence file below records a
        // restored source.
        var evidenceDirectory = Path.Combine(output, "catalog-defaults");
        Directory.CreateDirectory(evidenceDirectory);
        File.WriteAllText(Path.Combine(evidenceDirectory, "source-state-before.json"),
            beforeJson, new System.Text.UTF8Encoding(false));
        File.WriteAllText(Path.Combine(evidenceDirectory, "source-state-after.json"),
            afterJson, new System.Text.UTF8Encoding(false));
        for (int index = 0; index < pending.Count; index++)
        {
            var row = pending[index];
            // Zero-padded index, for example index 3 gives catalog-defaults/wizard-0003.json. The
            // '/' form is stored as the reference, and the separator is converted for the disk
            // path.
            var relative = "catalog-defaults/wizard-" + index.ToString("D4") + ".json";
            var path = Path.Combine(output, relative.Replace('/', Path.DirectorySeparatorChar));
            row.Item3.Add("source_state_restored", new JsonValue.Bool(true));
            row.Item3.Add("source_state_comparison_basis", new JsonValue.String(CatalogComparisonBasis));
            row.Item3.Add("source_state_before_ref", new JsonValue.String("catalog-defaults/source-state-before.json"));
            row.Item3.Add("source_state_after_ref", new JsonValue.String("catalog-defaults/source-state-after.json"));
            row.Item3.Add("source_state_before_sha256",
                new JsonValue.String(CatalogStateSha(beforeJson)));
            row.Item3.Add("source_state_after_sha256",
                new JsonValue.String(CatalogStateSha(afterJson)));
            // The file is written first and then hashed from disk, with the "sha256:" prefix
            // stripped. Provenance goes only into Item2, which is added after the write, so the
            // evidence file never contains its own hash.
            File.WriteAllText(path, Json.Write(row.Item3), new System.Text.UTF8Encoding(false));
            var provenance = new JsonValue.Object();
            provenance.Add("evidence_ref", new JsonValue.String(relative));
            provenance.Add("evidence_sha256", new JsonValue.String(
                SwIntake.Sha256OfFile(path).Substring("sha256:".Length)));
            provenance.Add("solidworks_revision", new JsonValue.String(_sw.RevisionNumber()));
            row.Item2.Add("provenance", provenance);
            row.Item2.Add("source_state_restored", new JsonValue.Bool(true));
            // This is the step that changes the caller's inspection object.
            row.Item1.Add("native_catalog_baseline", row.Item2);
        }
    }

    /// <summary>
    /// Resolves wizard defaults on a fresh copy of the source file, never on sourceDoc's feature,
    /// and returns the passive evidence object.
    /// </summary>
    private JsonValue.Object IndependentWizardDefaults(
        IModelDoc2 sourceDoc, JsonValue.Object inspection, JsonValue.Object target, string output)
    {
        var sourcePath = Path.GetFullPath(sourceDoc.GetPathName());
        var sourceHash = inspection.Get("source_sha256").AsString();
        // The source on disk must still hash to the captured source_sha256 before it is copied.
        if (!File.Exists(sourcePath) || SwIntake.Sha256OfFile(sourcePath) != sourceHash)
            throw new SwExportFailure("native_catalog_source",
                "catalog source bytes differ from the captured source");
        var probeDirectory = Path.GetFullPath(Path.Combine(output, "catalog-probes"));
        Directory.CreateDirectory(probeDirectory);
        // The GUID "N" form gives a unique name, and File.Copy with overwrite false throws rather
        // than replace an existing file.
        var probePath = Path.Combine(probeDirectory,
            "catalog_probe_" + Guid.NewGuid().ToString("N") + ".sldprt");
        File.Copy(sourcePath, probePath, false);
        IModelDoc2 probe = null;
        try
        {
            // The copy is re-hashed so the probe provably holds the same bytes as the source.
            if (SwIntake.Sha256OfFile(probePath) != sourceHash)
                throw new SwExportFailure("native_catalog_source",
                    "independent catalog copy differs from the source bytes");
            var err = 0;
            var warn = 0;
            var configuration = inspection.Get("configuration").AsString();
            probe = _sw.OpenDoc6(probePath, 1, 3, configuration, ref err, ref warn);
            // probe is nulled before throwing so the finally block does not close a document this
            // call did not open.
            if ((warn & 128) != 0)
            { probe = null; throw new SwExportFailure("native_catalog_source",
                "catalog probe document was already open"); }
            if (probe == null || probe.ConfigurationManager.ActiveConfiguration.Name != configuration)
                throw new SwExportFailure("native_catalog_source",
                    "catalog probe configuration could not be opened");
            if (!probe.ForceRebuild3(false))
                throw new SwExportFailure("native_catalog_source",
                    "independent catalog source did not rebuild");
            var targetReference = target.Get("persistent_reference");
            var feature = probe.Extension.GetObjectByPersistReference3(
                (byte[])Convert.FromBase64String(targetReference.AsString()),
                out var refStatus) as IFeature;
            // Identity must round-trip on the copy: status 0, the same type name as captured, and
            // an identical re-serialized persistent reference.
            if (refStatus != 0 || feature == null ||
                feature.GetTypeName2() != target.Get("type").AsString() ||
                Json.Write(InspectionEvidence.PersistentReference(
                    probe.Extension.GetPersistReference3(feature))) != Json.Write(targetReference))
                throw new SwExportFailure("native_catalog_identity",
                    "catalog probe native feature identity did not round-trip");
            var hole = feature.GetDefinition() as IWizardHoleFeatureData2;
            if (hole == null)
                throw new SwExportFailure("native_catalog_identity",
                    "catalog probe is not a native Wizard");
            var selectionAccessGranted = false;
            try
            {
                var expectedProperties = ((JsonValue.Object)target.Get("definition")).Get("native_properties");
                // Before defaults are restored, the copy's hole properties must equal the captured
                // ones exactly in serialized form.
                if (Json.Write(WizardHoleNativeProperties(hole)) != Json.Write(expectedProperties))
                    throw new SwExportFailure("native_catalog_source",
                        "independent catalog source properties differ from capture");
                // Selection access must be granted before RestoreDefaultValues. The flag ensures
                // ReleaseSelectionAccess runs only after a successful grant, while the COM object
                // is released in every case.
                selectionAccessGranted = hole.AccessSelections(probe, null);
                if (!selectionAccessGranted)
                    throw new SwExportFailure("native_catalog_selection",
                        "independent catalog selections unavailable");
                // Defaults are restored only on the in-memory definition; the properties, catalog
                // identity and clearance table below are all read after the restore.
                hole.RestoreDefaultValues();
                var passive = new JsonValue.Object();
                passive.Add("resolution_method", new JsonValue.String("independent_readonly_copy"));
                passive.Add("resolution_source_sha256", new JsonValue.String(sourceHash));
                passive.Add("native_properties", WizardHoleNativeProperties(hole));
                passive.Add("native_catalog_identity", WizardCatalogIdentity(hole));
                var clearanceTable = PlainClearanceCatalogDefault(hole);
                if (clearanceTable != null) passive.Add("catalog_size_table", clearanceTable);
                return passive;
            }
            finally
            {
                if (selectionAccessGranted) hole.ReleaseSelectionAccess();
                System.Runtime.InteropServices.Marshal.ReleaseComObject(hole);
            }
        }
        finally
        {
            // Cleanup order: close the probe, delete the copy, remove the probe folder only if
            // empty, restore the source context, then re-hash the source. A throw here replaces
            // any exception already in flight.
            if (probe != null) _sw.CloseDoc(probe.GetTitle());
            if (File.Exists(probePath)) File.Delete(probePath);
            if (!Directory.EnumerateFileSystemEntries(probeDirectory).Any())
                Directory.Delete(probeDirectory);
            RestoreNativeCatalogSourceContext(sourceDoc);
            if (SwIntake.Sha256OfFile(sourcePath) != sourceHash)
                throw new SwExportFailure("native_catalog_source",
                    "catalog resolution changed source file bytes");
        }
    }
}
