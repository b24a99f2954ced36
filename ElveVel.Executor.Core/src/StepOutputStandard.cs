/*
 * Records and checks the STEP export options that apply during a capture. StepExportOptionVector
 * holds nine option values and renders them as JSON keyed by option name and numeric id.
 * StepExportOptionPolicy compares two vectors, decides with AdmissionRefusal whether a capture may
 * start, and with ChangedOptions describes how the options differ between a before and an after
 * snapshot. Each policy method returns null for "no problem" and a message otherwise. Both
 * comparisons treat a null output coordinate system as equal to "".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElveVel.Executor.Core
{
    /// <summary>The SolidWorks STEP export option vector: schema, geometry preference,
    /// output coordinate system and six file-affecting toggles.
    /// <see cref="OutputCoordinateSystem"/> must be empty for the entity
    /// offsets and rotation unit vectors to be the part's coordinates.</summary>
    public sealed class StepExportOptionVector
    {
        public int StepAp;
        public int GeometryPreference;
        /// <summary>
        /// The default is empty, which is the only value AdmissionRefusal admits.
        /// </summary>
        public string OutputCoordinateSystem = "";
        public bool SplitPeriodicFaces;
        public bool FaceEdgeProperties;
        public bool ConfigurationData;
        public bool CurveFeatures;
        public bool AtomicSave;
        public bool Appearances;

        /// <summary>
        /// Each key carries the option's id in parentheses. The two numeric options and the
        /// coordinate system sit at the top level, and the six booleans are nested under "toggles".
        /// </summary>
        public JsonValue.Object ToJson()
        {
            JsonValue.Object toggles = new JsonValue.Object();
            toggles.Add("swStepExportSplitPeriodic (396)", new JsonValue.Bool(SplitPeriodicFaces));
            toggles.Add("swStepExportFaceEdgeProps (397)", new JsonValue.Bool(FaceEdgeProperties));
            toggles.Add("swStepExportConfigurationData (403)", new JsonValue.Bool(ConfigurationData));
            toggles.Add("swStepExport3DCurveFeatures (497)", new JsonValue.Bool(CurveFeatures));
            toggles.Add("swStepExportAtomicSave (786)", new JsonValue.Bool(AtomicSave));
            toggles.Add("swStepExportAppearances (787)", new JsonValue.Bool(Appearances));
            JsonValue.Object o = new JsonValue.Object();
            o.Add("swStepAP (75)", new JsonValue.Number(StepAp, true));
            o.Add("swStepExportPreference (142)", new JsonValue.Number(GeometryPreference, true));
            // A null coordinate system is written as "", the same form that the comparisons use.
            o.Add("swExportOutputCoordinateSystem (134)", new JsonValue.String(OutputCoordinateSystem ?? ""));
            o.Add("toggles", toggles);
            return o;
        }
    }

    public static class StepExportOptionPolicy
    {
        /// <summary>
        /// Compares field by field with an ordinal string comparison. Neither vector may be null,
        /// because the first member access would throw.
        /// </summary>
        public static bool SameOptions(StepExportOptionVector a, StepExportOptionVector b)
        {
            return a.StepAp == b.StepAp
                && a.GeometryPreference == b.GeometryPreference
                && string.Equals(a.OutputCoordinateSystem ?? "", b.OutputCoordinateSystem ?? "",
                    StringComparison.Ordinal)
                && a.SplitPeriodicFaces == b.SplitPeriodicFaces
                && a.FaceEdgeProperties == b.FaceEdgeProperties
                && a.ConfigurationData == b.ConfigurationData
                && a.CurveFeatures == b.CurveFeatures
                && a.AtomicSave == b.AtomicSave
                && a.Appearances == b.Appearances;
        }

        /// <summary>The fail-fast admission rule: refuse unless the AP is 203 or 214, a
        /// solid/surface geometry preference was supplied and is the one in effect, the
        /// output coordinate system is the default model frame, and both separate 3D curve
        /// features and configuration data are off. The message names the option that
        /// blocked and the compensating action.</summary>
        public static string AdmissionRefusal(StepExportOptionVector v, Nullable<int> solidSurfaceGeometryPreference)
        {
            // Every refusal message ends with this compensating action, except the
            // unresolved-preference blocker, which names its own.
            const string compensation = " run a serial capture instead";
            // The checks run in a fixed order and the first failing check returns, so a vector
            // with several problems reports only the earliest one.
            if (v.StepAp != 203 && v.StepAp != 214)
                return "SolidWorks STEP schema preference swStepAP (id 75) is "
                    + v.StepAp.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + "; the capture-only measurement pilot admits only 203 or 214;"
                    + compensation;
            // This check comes before the value comparison, so when no preference is supplied
            // every session is refused, whatever the vector holds.
            if (!solidSurfaceGeometryPreference.HasValue)
                return "UNRESOLVED ADMISSION BLOCKER: the solid/surface geometry preference "
                    + "swStepExportPreference (id 142) reads "
                    + v.GeometryPreference.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + ", but no exact installed interop constant was supplied; no default is"
                    + " invented, so every capture-only session refuses until"
                    + " SwStepOptions.SolidSurfaceGeometryPreference is filled with the exact"
                    + " installed interop constant";
            // The vector must equal the supplied value exactly. For example, a supplied value of 2
            // with the vector reading 3 is refused, and the message shows both numbers.
            if (v.GeometryPreference != solidSurfaceGeometryPreference.Value)
                return "STEP output geometry preference swStepExportPreference (id 142) is "
                    + v.GeometryPreference.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " instead of the admitted solid/surface value "
                    + solidSurfaceGeometryPreference.Value.ToString(
                        System.Globalization.CultureInfo.InvariantCulture)
                    + " (wireframe/curve output, with or without sketch entities, is not a"
                    + " capture material baseline);" + compensation;
            // IsNullOrEmpty admits both null and "" as the default model frame.
            if (!string.IsNullOrEmpty(v.OutputCoordinateSystem))
                return "STEP output coordinate system swExportOutputCoordinateSystem (id 134) names"
                    + " \"" + v.OutputCoordinateSystem + "\"; the capture-only pilot admits only"
                    + " the default model frame (the empty value);" + compensation;
            if (v.CurveFeatures)
                return "STEP export of separate 3D curve features is ON (swStepExport3DCurveFeatures,"
                    + " id 497); the capture pilot's material baseline is solid/surface geometry"
                    + " only, so" + compensation;
            if (v.ConfigurationData)
                return "STEP export of configuration data is ON (swStepExportConfigurationData, id"
                    + " 403); it can alter modeled configurations, which the first narrow part pilot"
                    + " refuses;" + compensation;
            // Null means the vector passed every admission check. The split-periodic, face/edge,
            // atomic-save and appearance toggles never block admission.
            return null;
        }

        /// <summary>
        /// Returns null when the two vectors match. Otherwise it lists every differing option as
        /// "name (id): before -&gt; after", joined with "; ". For example, AP 214 -&gt; 203 plus an
        /// atomic-save change gives "swStepAP (75): 214 -&gt; 203; swStepExportAtomicSave (786):
        /// False -&gt; True".
        /// </summary>
        public static string ChangedOptions(StepExportOptionVector before, StepExportOptionVector after)
        {
            if (SameOptions(before, after))
                return null;
            List<string> parts = new List<string>();
            // Integers and bools are concatenated directly, so booleans appear as True or False.
            if (before.StepAp != after.StepAp)
                parts.Add("swStepAP (75): " + before.StepAp + " -> " + after.StepAp);
            if (before.GeometryPreference != after.GeometryPreference)
                parts.Add("swStepExportPreference (142): " + before.GeometryPreference + " -> "
                    + after.GeometryPreference);
            // This uses the same null-as-empty comparison as SameOptions. The message prints the
            // raw values, so a null prints as empty quotes.
            if (!string.Equals(before.OutputCoordinateSystem ?? "", after.OutputCoordinateSystem ?? "",
                    StringComparison.Ordinal))
                parts.Add("swExportOutputCoordinateSystem (134): \"" + before.OutputCoordinateSystem
                    + "\" -> \"" + after.OutputCoordinateSystem + "\"");
            if (before.SplitPeriodicFaces != after.SplitPeriodicFaces)
                parts.Add("swStepExportSplitPeriodic (396): " + before.SplitPeriodicFaces + " -> "
                    + after.SplitPeriodicFaces);
            if (before.FaceEdgeProperties != after.FaceEdgeProperties)
                parts.Add("swStepExportFaceEdgeProps (397): " + before.FaceEdgeProperties + " -> "
                    + after.FaceEdgeProperties);
            if (before.ConfigurationData != after.ConfigurationData)
                parts.Add("swStepExportConfigurationData (403): " + before.ConfigurationData + " -> "
                    + after.ConfigurationData);
            if (before.CurveFeatures != after.CurveFeatures)
                parts.Add("swStepExport3DCurveFeatures (497): " + before.CurveFeatures + " -> "
                    + after.CurveFeatures);
            if (before.AtomicSave != after.AtomicSave)
                parts.Add("swStepExportAtomicSave (786): " + before.AtomicSave + " -> "
                    + after.AtomicSave);
            if (before.Appearances != after.Appearances)
                parts.Add("swStepExportAppearances (787): " + before.Appearances + " -> "
                    + after.Appearances);
            // The list cannot be empty here, because each field is tested exactly as SameOptions
            // tests it, so any mismatch adds at least one part.
            return "STEP export options changed during the capture: " + string.Join("; ", parts);
        }
    }
}
