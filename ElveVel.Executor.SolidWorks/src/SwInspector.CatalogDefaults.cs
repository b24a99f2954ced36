/*
 * Checks a SolidWorks hole against its native clearance catalog, and reads and compares probe
 * state for advanced flat holes. RestoreNativeCatalogSourceContext brings the primary source
 * document back into focus and rebuilds it. PlainClearanceCatalogDefault resolves one ANSI Metric
 * screw-clearance row and returns the diameter for the hole's fit. CatalogSourceStateForComparison
 * keeps only the sketch endpoints whose identity round-trips are fully recorded, and
 * CatalogStateSha hashes such a state string. ReadAdvancedFlatProbeState captures a profile's
 * owned dimensions alongside the measured element and position state, and AdvancedFlatFixedAgree
 * compares two such snapshots while ignoring one property and one dimension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks;

public sealed partial class SwInspector
{
    private const int PlainHoleWizardType = 25;
    private const int AnsiMetricStandard = 1;
    private const int ScrewClearanceFastener = 40;
    private const int HoleStandardsDataKind = 2;
    private const int ClearanceSizeTableType = 0;
    private const int WizardHoleGeneralType = 2;

    /// <summary>
    /// Uses the error output of ActivateDoc3 and two IsSame checks, on both the returned object and
    /// ActiveDoc, so that a different document with the same title cannot pass. The rebuild comes
    /// only after activation has been confirmed.
    /// </summary>
    private void RestoreNativeCatalogSourceContext(IModelDoc2 sourceDoc)
    {
        int active = 0;
        object raw = _sw.ActivateDoc3(sourceDoc.GetTitle(), false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref active);
        if (active != 0 || raw == null || _sw.IsSame(raw, sourceDoc) != 1 || _sw.IsSame(_sw.ActiveDoc, sourceDoc) != 1)
            throw new SwExportFailure("native_catalog_source", "catalog probe could not reactivate the exact primary source document");
        if (!sourceDoc.ForceRebuild3(false))
            throw new SwExportFailure("native_catalog_source", "reactivated primary source did not rebuild");
    }

    /// <summary>
    /// Returns null when the hole is outside the narrow case this handles: plain type, through-all,
    /// the typed standard and fastener IDs, and no countersink on any side. Once the typed identity
    /// matches, every mismatch or unreadable catalog step throws instead of falling back.
    /// </summary>
    private JsonValue.Object PlainClearanceCatalogDefault(IWizardHoleFeatureData2 hole)
    {
        if (hole.Type != PlainHoleWizardType || hole.EndCondition != (int)swEndConditions_e.swEndCondThroughAll
            || hole.Standard2 != AnsiMetricStandard || hole.FastenerType2 != ScrewClearanceFastener
            || hole.NearSideCounterSink || hole.FarSideCounterSink || hole.UnderHeadCounterSink)
            return null;
        // The fit index picks one of three fit columns below, so only 0, 1 and 2 are accepted.
        int fitIndex = hole.HoleFit;
        if (fitIndex < 0 || fitIndex > 2) throw new SwExportFailure("native_catalog_incomplete", "plain clearance catalog fit is unavailable");
        string requestedSize = hole.FastenerSize;
        // The string names must agree with the typed IDs that were already checked, and a size is
        // needed for the row lookup.
        if (hole.Standard != "ANSI Metric" || hole.FastenerType != "Screw Clearances" || string.IsNullOrEmpty(requestedSize))
            throw new SwExportFailure("native_catalog_identity", "plain clearance catalog names differ from typed native identity");

        // The standards object is released in the finally block. The type check stays outside the
        // try, so that block never sees a null standardsData.
        object rawStandards = _sw.GetHoleStandardsData(HoleStandardsDataKind);
        if (!(rawStandards is IHoleStandardsData standardsData))
            throw new SwExportFailure("native_catalog_incomplete", "plain clearance standards table is unavailable");
        IHoleDataTable table = null;
        try
        {
            if (!standardsData.GetHoleStandards(out object ids, out object names))
                throw new SwExportFailure("native_catalog_incomplete", "plain clearance standards enumeration is unavailable");
            // Exactly one index must pair the expected ID with the exact name. Any other count,
            // mismatched array lengths, or more than 256 entries is rejected as ambiguous.
            object[] standardIds = SwCom.Objs(ids), standardNames = SwCom.Objs(names);
            if (standardIds.Length != standardNames.Length || standardIds.Length > 256 || Enumerable.Range(0, standardIds.Length).Count(i =>
                Convert.ToInt32(standardIds[i]) == AnsiMetricStandard && string.Equals((string)standardNames[i], "ANSI Metric", StringComparison.Ordinal))
                != 1)
                throw new SwExportFailure("native_catalog_identity", "plain clearance standard ID/name is not unique");

            if (!standardsData.GetFastenerTypes("ANSI Metric", out ids, out names))
                throw new SwExportFailure("native_catalog_incomplete", "plain clearance fastener enumeration is unavailable");
            object[] fastenerIds = SwCom.Objs(ids), fastenerNames = SwCom.Objs(names);
            // Uses the same exactly-one pairing rule as for standards, with a bound of 4096
            // fastener entries.
            if (fastenerIds.Length != fastenerNames.Length || fastenerIds.Length > 4096 || Enumerable.Range(0, fastenerIds.Length).Count(i =>
                Convert.ToInt32(fastenerIds[i]) == ScrewClearanceFastener && string.Equals((string)fastenerNames[i], "Screw Clearances", StringComparison.Ordinal))
                != 1)
                throw new SwExportFailure("native_catalog_identity", "plain clearance fastener ID/name is not unique");

            if (!standardsData.GetFastenerTable("ANSI Metric", ScrewClearanceFastener, ClearanceSizeTableType, out object tableObject) || !(tableObject is IHoleDataTable holeTable))
                throw new SwExportFailure("native_catalog_incomplete", "plain clearance size table is unavailable");
            table = holeTable;
            // Checks that the table returned actually describes the standard, fastener and table
            // type that were requested.
            if (table.StandardName != "ANSI Metric" || table.FastenerID != ScrewClearanceFastener || table.TableTypeID != ClearanceSizeTableType)
                throw new SwExportFailure("native_catalog_identity", "plain clearance size table identity differs");
            // The row count must be between 1 and 4096, so the scan below is bounded.
            if (!table.GetColumnNames(out object columnObject) || !table.GetRowCount(out int rows) || rows <= 0 || rows > 4096)
                throw new SwExportFailure("native_catalog_incomplete", "plain clearance size table has an unread or unbounded shape");
            string[] columns = { "SIZE", "CLOSE_FIT", "NORMAL_FIT", "LOOSE_FIT", "enabled" };
            object[] columnNames = SwCom.Objs(columnObject);
            // Each required column must appear exactly once. A missing or duplicated column name
            // fails.
            if (columns.Any(name => columnNames.Count(column => (string)column == name) != 1))
                throw new SwExportFailure("native_catalog_incomplete", "plain clearance size table columns are missing or ambiguous");

            int row = -1, matches = 0;
            // Scans every row rather than stopping at the first hit, so a duplicated size is
            // detected. An ordinal match of, say, "M5" on exactly one row sets row to that index.
            for (int i = 0; i < rows; i++)
            {
                if (!table.GetCellData("SIZE", i, out string size)) throw new SwExportFailure("native_catalog_incomplete", "plain clearance size row could not be read");
                if (size == requestedSize) { row = i; matches++; }
            }
            if (matches != 1) throw new SwExportFailure("native_catalog_identity", "plain clearance size has no unique exact catalog row");
            var cells = new JsonValue.Object();
            // Copies all five required cells of the chosen row as strings, so the output records
            // the whole row and not only the chosen diameter.
            foreach (string column in columns)
            {
                if (!table.GetCellData(column, row, out string value))
                    throw new SwExportFailure("native_catalog_incomplete", "plain clearance selected row has unread cells");
                cells.Add(column, S(value));
            }
            // Maps fit 0 to CLOSE_FIT, 1 to NORMAL_FIT and 2 to LOOSE_FIT.
            string selectedColumn = new[] { "CLOSE_FIT", "NORMAL_FIT", "LOOSE_FIT" }[fitIndex];
            // The row must be enabled ("1"). The chosen cell must parse under the invariant
            // culture to a finite positive number: "5.5" gives 5.5, while "5,5", "NaN" or "0"
            // throws.
            if (cells.Get("enabled").AsString() != "1" || cells.Get("SIZE").AsString() != requestedSize
                || !double.TryParse(cells.Get(selectedColumn).AsString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double diameterMm)
                || double.IsNaN(diameterMm) || double.IsInfinity(diameterMm) || diameterMm <= 0.0)
                throw new SwExportFailure("native_catalog_incomplete", "plain clearance row is disabled or its selected fit diameter is invalid");

            // Records the resolved identity, the table shape, the row position and the match count
            // next to the cells, so the choice can be checked afterwards.
            var result = new JsonValue.Object();
            result.Add("general_type", N(WizardHoleGeneralType));
            result.Add("standard", N(AnsiMetricStandard));
            result.Add("standard_name", S("ANSI Metric"));
            result.Add("fastener_type", N(ScrewClearanceFastener));
            result.Add("fastener_name", S("Screw Clearances"));
            result.Add("table_type", N(ClearanceSizeTableType));
            result.Add("row_count", N(rows));
            result.Add("row_index", N(row));
            result.Add("size_match_count", N(matches));
            result.Add("cells", cells);
            result.Add("unit", S("mm"));
            result.Add("property", S("ThruHoleDiameter"));
            result.Add("fit", N(fitIndex));
            result.Add("column", S(selectedColumn));
            // The catalog diameter is in millimetres and is divided by MToMm to give value_si.
            result.Add("value_si", new JsonValue.Number(diameterMm / MToMm, false, true));
            return result;
        }
        finally
        {
            // Runs on success and on every throw. The table is null if the failure came before it
            // was obtained.
            if (table != null && Marshal.IsComObject(table)) Marshal.ReleaseComObject(table);
            if (Marshal.IsComObject(standardsData)) Marshal.ReleaseComObject(standardsData);
        }
    }

    /// <summary>
    /// Produces "sha256:" followed by 64 lowercase hex digits of the SHA-256 of the UTF-8 bytes,
    /// with the dashes from BitConverter removed.
    /// </summary>
    private static string CatalogStateSha(string state)
    {
        using var sha = SHA256.Create();
        return "sha256:" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(state))).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Collects the endpoint rows that carry a full identity round-trip, then serializes the state
    /// built by ComparableCatalogState from the source and those candidates. With no features array
    /// the candidate set is empty, but the state is still written.
    /// </summary>
    private static string CatalogSourceStateForComparison(JsonValue.Object source)
    {
        var candidateRoundtrips = new HashSet<JsonValue.Object>();
        if (source.TryGet("features", out JsonValue featuresValue) && featuresValue is JsonValue.Array features)
        {
            foreach (JsonValue.Object feature in features.Items.OfType<JsonValue.Object>())
            {
                string profile = null;
                JsonValue.Object definition = ChildObject(feature, "definition");
                JsonValue.Object solvedProfile = definition == null ? null : ChildObject(definition, "owned_shape_profile");
                // Only features whose owned profile has object rows for both before and solved are
                // considered.
                if (solvedProfile == null || !IsObjectRow(solvedProfile)) continue;
                JsonValue.Object before = ChildObject(solvedProfile, "before");
                JsonValue.Object solved = ChildObject(solvedProfile, "solved");
                // The profile must have been captured before the feature and again after selection
                // release, by native point-sketch identity, with the sketch reference
                // round-tripping both times.
                if (before == null || solved == null || !IsObjectRow(before) || !IsObjectRow(solved)
                    || !TextEquals(before, "state", "before_feature")
                    || !TextEquals(solved, "state", "after_selection_release")
                    || !TextEquals(solved, "ownership_basis", "native_point_sketch_identity")
                    || !FlagSet(before, "sketch_reference_roundtrip")
                    || !FlagSet(solved, "sketch_reference_roundtrip"))
                    continue;
                profile = TextOf(before, "sketch_feature");
                string context = TextOf(before, "context_feature");
                // The sketch and context feature must be non-empty and the same in both snapshots.
                // The feature's own persistent_reference must equal that context.
                if (string.IsNullOrEmpty(profile) || string.IsNullOrEmpty(context)
                    || profile != TextOf(solved, "sketch_feature")
                    || context != TextOf(solved, "context_feature")
                    || (!feature.TryGet("persistent_reference", out JsonValue contextReference))
                    || !(contextReference is JsonValue.String contextText) || contextText.Value != context
                    || (!before.TryGet("owned_subfeatures", out JsonValue beforeSubfeatures)))
                    continue;
                bool ProfileMatches(JsonValue.Object row) => IsOwnedProfileSubfeature(row, profile);
                // Exactly one owned subfeature recorded before the feature must match the profile.
                // Zero or several skip the whole feature.
                if (!(beforeSubfeatures is JsonValue.Array beforeSubfeatureRows) || beforeSubfeatureRows.Items.OfType<JsonValue.Object>().Count(ProfileMatches) != 1
                    || (!solved.TryGet("segments", out JsonValue segments)) || !(segments is JsonValue.Array segmentRows)) continue;
                foreach (JsonValue.Object segment in segmentRows.Items.OfType<JsonValue.Object>())
                {
                    JsonValue.Object geometry = ChildObject(segment, "geometry");
                    // Only line segments are examined. Other geometry kinds add no candidates.
                    if (!IsObjectRow(segment) || geometry == null
                        || !TextEquals(geometry, "kind", "line")) continue;
                    foreach (string endpointName in new[] { "start", "end" })
                    {
                        JsonValue.Object endpoint = ChildObject(geometry, endpointName);
                        // An endpoint qualifies only if its persistent ID equality is exactly 1,
                        // its native object equality is 0 or 1, and its resolved point ID equals
                        // its own non-empty id. Each sketch-identity and round-trip flag must also
                        // be set.
                        if (endpoint == null || !IsObjectRow(endpoint)
                            || !TextEquals(endpoint, "identity_basis", "native_persistent_id_and_point_sketch_identity")
                            || !FlagSet(endpoint, "persistent_reference_roundtrip")
                            || !FlagSet(endpoint, "sketch_identity") || !FlagSet(endpoint, "resolved_sketch_identity")
                            || (!endpoint.TryGet("persistent_id_equality", out JsonValue persistentEquality))
                            || !(persistentEquality is JsonValue.Number persistentMatch) || persistentMatch.Value != 1.0
                            || (!endpoint.TryGet("native_object_equality", out JsonValue nativeEquality)) || !(nativeEquality is JsonValue.Number nativeMatch)
                            || (nativeMatch.Value != 0.0 && nativeMatch.Value != 1.0)
                            || !endpoint.TryGet("id", out JsonValue idValue) || !(idValue is JsonValue.String id) || string.IsNullOrEmpty(id.Value)
                            || !TextEquals(endpoint, "resolved_point_id", id.Value)
                            || !endpoint.TryGet("persistent_reference", out JsonValue referenceValue)
                            || !(referenceValue is JsonValue.String reference) || string.IsNullOrEmpty(reference.Value)) continue;
                        candidateRoundtrips.Add(endpoint);
                    }
                }
            }
        }
        return Json.Write(ComparableCatalogState(source, candidateRoundtrips));
    }

    /// <summary>
    /// Reports true only for an advanced_hole definition that Measure accepts. Those three
    /// exception types mean "not a flat probe source"; any other exception propagates, and the
    /// measurement itself is discarded.
    /// </summary>
    private static bool IsAdvancedFlatProbeSource(JsonValue.Object definition)
    {
        if (!definition.TryGet("definition_kind", out JsonValue kind) || kind.AsString() != "advanced_hole") return false;
        try { NativeAdvancedFlatGeometry.Measure(definition); return true; }
        catch (NotSupportedException) { return false; }
        catch (JsonError) { return false; }
        catch (InvalidCastException) { return false; }
    }

    /// <summary>
    /// Requires exactly one locating point. It copies the seven identity and placement keys from
    /// that point, then checks on the source that it was solved after selection release and is
    /// planar.
    /// </summary>
    private static JsonValue.Object AdvancedFlatPositionState(JsonValue.Object definition)
    {
        JsonValue.Array positions = (JsonValue.Array)definition.Get("positions");
        if (positions.Items.Count != 1)
            throw new NotSupportedException("Advanced live element requires one identity-backed locating point");
        var source = (JsonValue.Object)positions.Items[0];
        var row = new JsonValue.Object();
        foreach (string key in new[] { "id", "persistent_reference", "sketch_feature_persistent_reference", "model_mm", "sketch_transform_si", "position_state", "is_3d" })
            row.Add(key, source.Get(key));
        // A missing or non-boolean is_3d fails just like true.
        if (source.Get("position_state").AsString() != "after_selection_release" || source.Get("is_3d") is not JsonValue.Bool threeD || threeD.Value)
            throw new NotSupportedException("Advanced element locating point is not solved planar geometry");
        return row;
    }

    /// <summary>
    /// Returns null when the definition cannot be measured. Once measured, any mismatch in identity
    /// or dimensions throws instead.
    /// </summary>
    private AdvancedFlatProbeState ReadAdvancedFlatProbeState(IModelDoc2 doc, Feature feature, JsonValue.Object definition, List<ProbeDimension> dimensions)
    {
        NativeAdvancedFlatGeometry.Measurement measurement;
        try { measurement = NativeAdvancedFlatGeometry.Measure(definition); }
        catch (NotSupportedException) { return null; }
        catch (JsonError) { return null; }
        catch (InvalidCastException) { return null; }
        // The context feature reference recorded in the profile's before snapshot must equal the
        // Base64 persist reference of the live feature. A null reference compares as the empty
        // string.
        if (((JsonValue.Object)((JsonValue.Object)((JsonValue.Object)definition.Get("owned_shape_profile")).Get("before")).Get("context_feature")).Get("persistent_reference").AsString() != Convert.ToBase64String(doc.Extension.GetPersistReference3(feature) as byte[] ?? new byte[0]))
            throw new NotSupportedException("Advanced flat source/profile owner mismatch");
        byte[] profileReference = Convert.FromBase64String(measurement.ProfileReference);
        int profileStatus;
        // The stored profile reference must resolve with status 0 to a feature whose own persist
        // reference is the same ID.
        if (!(doc.Extension.GetObjectByPersistReference3(profileReference, out profileStatus) is IFeature profile) || profileStatus != 0 || doc.Extension.IsSamePersistentID(profileReference, doc.Extension.GetPersistReference3(profile)) != 1)
            throw new NotSupportedException("Advanced flat profile identity unavailable");
        var nativeDimensions = new List<IDimension>();
        var names = new HashSet<string>(StringComparer.Ordinal);
        const int maximumDimensions = 128;
        int dimensionCount = 0;
        // Walks the profile's display dimensions, stopping at 128. Each must yield a dimension
        // with a name not seen before, so a later match by name finds at most one.
        if (profile.GetFirstDisplayDimension() is IDisplayDimension nativeDisplay)
            while (nativeDisplay != null)
            {
                if (++dimensionCount > maximumDimensions) throw new NotSupportedException("Advanced flat profile DIM census exceeds bound");
                IDimension nativeDimension = nativeDisplay.GetDimension2(0);
                if (nativeDimension == null || !names.Add(nativeDimension.FullName))
                    throw new NotSupportedException("Advanced flat profile DIM identity repeats");
                nativeDimensions.Add(nativeDimension);
                nativeDisplay = profile.GetNextDisplayDimension(nativeDisplay) as IDisplayDimension;
            }
        var ownedDimensions = new JsonValue.Object();
        foreach (ProbeDimension item in dimensions)
        {
            // Requested dimensions that the profile does not own are skipped, not treated as
            // errors.
            IDimension[] owned = nativeDimensions.Where(value => value.FullName == item.NativeName).ToArray();
            if (owned.Length == 0) continue;
            // The same dimension is fetched again through the document's parameter lookup. It must
            // be the very object found on the profile, with the expected name and runtime type,
            // and with a finite system value.
            var exact = doc.Parameter(EquationText.DimensionTarget(item.NativeName)) as IDimension;
            if (owned.Length != 1 || exact == null || exact.FullName != item.NativeName || exact.GetType() != item.ParameterType
                || _sw.IsSame(owned[0], exact) != 1 || !Finite(exact.SystemValue))
                throw new NotSupportedException("Advanced flat exact owned DIM readback unavailable");
            ownedDimensions.Add(item.NativeName, NativeHoleNumber(exact.SystemValue));
        }
        // Mutates the caller's definition, adding the owned dimension values before the element,
        // element state and positions are read from it.
        definition.Set("advanced_element_dimension_values", ownedDimensions);
        return new AdvancedFlatProbeState
        {
            ProfileReference = measurement.ProfileReference,
            Element = NativeAdvancedFlatGeometry.Element(definition),
            Elements = NativeAdvancedFlatGeometry.State(definition),
            Dimensions = ownedDimensions,
            Positions = AdvancedFlatPositionState(definition),
        };
    }

    /// <summary>
    /// Returns a finite number stored under key. A null row, a missing key, a non-number or a
    /// non-finite value throws with the key in the message.
    /// </summary>
    private static double AdvancedFlatNumber(JsonValue.Object row, string key)
    {
        if (row == null || !row.TryGet(key, out JsonValue value) || !(value is JsonValue.Number number) || !Finite(number.Value))
            throw new NotSupportedException("Advanced flat measured operand unavailable: " + key);
        return number.Value;
    }

    /// <summary>
    /// True when two snapshots agree on everything except the named element property and the named
    /// dimension. A null state, a different profile reference, different positions, or different
    /// element or dimension counts gives false, while source must not be null.
    /// </summary>
    private static bool AdvancedFlatFixedAgree(AdvancedFlatProbeState source, AdvancedFlatProbeState state, string property, string dimension)
    {
        if (state == null || source.ProfileReference != state.ProfileReference || !SameProbeValue(source.Positions, state.Positions)
            || source.Element.Items.Count != state.Element.Items.Count || source.Dimensions.Items.Count != state.Dimensions.Items.Count)
            return false;
        // Every other key in the source element must exist in the state with the same value. For
        // example, with property "diameter", changing 5 to 6 still agrees, but any other change
        // does not.
        bool ElementMatches(System.Collections.Generic.KeyValuePair<string, JsonValue> pair)
            => pair.Key == property || (state.Element.TryGet(pair.Key, out JsonValue value) && SameProbeValue(pair.Value, value));
        bool DimensionMatches(System.Collections.Generic.KeyValuePair<string, JsonValue> pair)
            => pair.Key == dimension || (state.Dimensions.TryGet(pair.Key, out JsonValue value) && SameProbeValue(pair.Value, value));
        // The native_properties and far parts of the element state must also match, and neither of
        // them is exempt.
        return source.Element.Items.All(ElementMatches) && source.Dimensions.Items.All(DimensionMatches)
            && SameProbeValue(source.Elements.Get("native_properties"), state.Elements.Get("native_properties")) && SameProbeValue(source.Elements.Get("far"), state.Elements.Get("far"));
    }
}
