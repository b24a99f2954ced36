/*
 * Fingerprints a SolidWorks part so a later run can tell whether the live document still matches a
 * provenance stamp. FeatureHash builds a canonical "key=value|…" text per feature and hashes it
 * with SHA-256. The text covers the feature's type, suppression, faces, extrude end conditions,
 * coordinate-system references, hole metadata, sketch census and dimensions. Dimensions are
 * recorded by their driving equation when EquationTargets has one, or by value otherwise.
 * StampDrift resolves each stamped binding through ResolveStampedFeature, rehashes it, and
 * compares the feature count and DocumentEquationsHash against the stamp. It reports at most four
 * divergences.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    public static class SwDefinitionHash
    {
        /// <summary>
        /// Maps the quoted left-hand target of every non-global equation to that equation's full
        /// text. Keys compare case-insensitively, and a later equation with the same target
        /// overwrites an earlier one. Equations whose target EquationTarget cannot extract are
        /// skipped.
        /// </summary>
        public static Dictionary<string, string> EquationTargets(IModelDoc2 doc)
        {
            var targets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var mgr = doc.GetEquationMgr();
            for (int index = 0; index < mgr.GetCount(); index++)
            {
                if (mgr.get_GlobalVariable(index)) continue;
                string equation = mgr.get_Equation(index);
                string target = EquationTarget(equation);
                if (target != null) targets[target] = equation;
            }

            return targets;
        }

        /// <summary>
        /// Counts every feature reached by following GetNextFeature from FirstFeature, and returns
        /// 0 when the document has none.
        /// </summary>
        public static int FeatureCountOf(IModelDoc2 doc)
        {
            int count = 0;
            var feature = (Feature)doc.FirstFeature();
            while (feature != null)
            {
                count++;
                feature = (Feature)feature.GetNextFeature();
            }

            return count;
        }

        /// <summary>
        /// Extracts the quoted name before the '=' sign. For "\"D1@Boss\" = 10" the '=' is at 10
        /// and the closing quote at 8, which yields "D1@Boss". The result is null when there is no
        /// '=', when '=' is the first character, when the text does not open with a quote, or when
        /// the closing quote is missing or lies past the '='.
        /// </summary>
        internal static string EquationTarget(string equationText)
        {
            if (equationText == null) return null;
            int equals = equationText.IndexOf('=');
            if (equals < 1 || equationText[0] != '"') return null;
            int closing = equationText.IndexOf('"', 1);
            if (closing < 0 || closing >= equals) return null;
            return equationText.Substring(1, closing - 1);
        }

        /// <summary>
        /// Resolves a stamped persist reference to a feature. State 0 resolves
        /// directly; a suppressed feature reported in state 2 is accepted only
        /// when its own persist reference is the same persistent ID.
        /// </summary>
        public static Feature ResolveStampedFeature(IModelDoc2 doc,
            byte[] reference, out int state)
        {
            // -1 marks that no lookup was attempted because the reference was null or empty.
            state = -1;
            if (reference == null || reference.Length == 0) return null;
            object entity = doc.Extension.GetObjectByPersistReference3(
                reference, out state);
            var feature = entity as Feature;
            if (feature == null) return null;
            // State 0 is accepted without further checks.
            if (state == 0) return feature;
            if (state != 2
                || !feature.IsSuppressed()) return null;
            // For a suppressed feature in state 2, its own persist reference is recomputed so
            // identity is confirmed by IsSamePersistentID returning 1 rather than assumed.
            var actualReference = doc.Extension.GetPersistReference3(feature) as byte[];
            return actualReference != null && actualReference.Length > 0
                && doc.Extension.IsSamePersistentID(actualReference, reference) == 1
                    ? feature
                    : null;
        }

        /// <summary>
        /// Compares the live document to a provenance stamp. Returns null when
        /// they agree and an account of the first (at most four) divergences
        /// otherwise: bindings without or with an unresolvable persist
        /// reference, changed definition hashes, feature-count drift, or a
        /// changed equations hash. When <paramref name="definitionHashes"/> is
        /// false, only features resolved in state 2 are rehashed.
        /// </summary>
        public static string StampDrift(IModelDoc2 doc, ProvenanceStamp stamp,
            bool definitionHashes = true)
        {
            // Problems accumulate in a fixed order: per-binding issues first, then feature count,
            // then equations. Only the first four survive, so binding problems can crowd out the
            // later two.
            var problems = new List<string>();
            // Built once and shared by every FeatureHash call in the loop.
            Dictionary<string, string> equations = EquationTargets(doc);
            foreach (StampBinding binding in stamp.Bindings)
            {
                if (binding.PersistRef == null)
                {
                    problems.Add("'" + binding.Name + "' has no persist reference");
                    continue;
                }
                int state = 0;
                Feature feature = null;
                // Any exception while resolving is reported the same way as a null result, so one
                // bad reference does not abort the comparison.
                try { feature = ResolveStampedFeature(doc, binding.PersistRef, out state); }
                catch { /* unresolvable persist reference */ }
                if (feature == null)
                {
                    problems.Add("'" + binding.Name + "' does not resolve (state "
                        + state + ")");
                    continue;
                }
                // With definitionHashes false, features resolved in state 0 are skipped, and only
                // state-2 matches get rehashed.
                if (!definitionHashes && state != 2)
                    continue;
                // FeatureHash is called outside the try, so a SwExportFailure from a coordinate
                // system propagates to the caller.
                string hash = FeatureHash(doc, feature, equations);
                if (!string.Equals(hash, binding.FeatureHash, StringComparison.Ordinal))
                    problems.Add("'" + binding.Name + "' definition hash " + hash
                        + " vs stamped " + binding.FeatureHash);
            }

            int count = FeatureCountOf(doc);
            if (count != stamp.FeatureCount)
                problems.Add("feature count " + count + " vs stamped " + stamp.FeatureCount);

            string equationsHash = DocumentEquationsHash(doc);
            if (!string.Equals(equationsHash, stamp.EquationsHash, StringComparison.Ordinal))
                problems.Add("equations hash " + equationsHash + " vs stamped "
                    + stamp.EquationsHash);

            // Null means no drift. With six problems, GetRange(0, 4) keeps the first four joined
            // by "; ".
            if (problems.Count == 0) return null;
            return string.Join("; ", problems.GetRange(
                0, Math.Min(4, problems.Count)).ToArray());
        }

        /// <summary>
        /// Splits the live equations into dimension equations and global
        /// variables and resolves the document variables they reference.
        /// </summary>
        public static HashSet<string> LiveDocumentVariables(IModelDoc2 doc)
        {
            // Dimension equations are passed as full text. Globals are keyed by their extracted
            // name, case-sensitively, and a later duplicate overwrites an earlier one. A global
            // without a quoted name is dropped.
            IEquationMgr mgr = doc.GetEquationMgr();
            var dimensionLeft = new List<string>();
            var globals = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int index = 0; index < mgr.GetCount(); index++)
            {
                string equationText = mgr.get_Equation(index);
                if (mgr.get_GlobalVariable(index))
                {
                    string name = EquationTarget(equationText);
                    if (name != null) globals[name] = equationText;
                }
                else
                {
                    dimensionLeft.Add(equationText);
                }
            }

            return PlanDependencyScan.LiveDocumentVariables(
                dimensionLeft, globals);
        }

        /// <summary>
        /// Hashes every dimension equation verbatim plus each global whose value is not a plain
        /// number. For example, "\"W\" =\"H\"*2" becomes "\"W\"= \"H\"*2", while "\"Width\"= 12.5"
        /// is omitted entirely.
        /// </summary>
        public static string DocumentEquationsHash(IModelDoc2 doc)
        {
            IEquationMgr mgr = doc.GetEquationMgr();
            var lines = new List<string>();
            for (int index = 0; index < mgr.GetCount(); index++)
            {
                string equation = mgr.get_Equation(index);
                if (mgr.get_GlobalVariable(index))
                {
                    // Globals with a plain numeric value are left out; other
                    // globals are normalized to "name= value".
                    int separator = equation.IndexOf('=');
                    // A global with no '=' is kept verbatim.
                    if (separator >= 0)
                    {
                        string value = equation.Substring(separator + 1).Trim();
                        // Invariant culture with NumberStyles.Float accepts "12.5" or "1e3" but
                        // not "12mm", which is then kept and normalized.
                        if (double.TryParse(value, NumberStyles.Float,
                                CultureInfo.InvariantCulture, out _)) continue;
                        equation = equation.Substring(0, separator).TrimEnd()
                            + "= " + value;
                    }
                }
                lines.Add(equation);
            }

            // Ordinal sorting makes the hash independent of the order in which the equation
            // manager lists equations.
            lines.Sort(StringComparer.Ordinal);
            return Hash(string.Join("\n", lines.ToArray()));
        }

        /// <summary>
        /// Appends fields in a fixed order and with fixed keys, so changing either alters every
        /// hash and makes previously stored stamps report drift.
        /// </summary>
        public static string FeatureHash(IModelDoc2 doc,
            Feature feature, Dictionary<string, string> equations)
        {
            var text = new StringBuilder();
            text.Append("type=").Append(feature.GetTypeName2());
            var suppressed = false;
            // If suppression cannot be read, the feature is recorded as unsuppressed.
            try { suppressed = feature.IsSuppressed(); } catch { }
            text.Append("|suppressed=").Append(suppressed ? 1 : 0);
            string typeName = feature.GetTypeName2();
            // A face count that throws is recorded as "?" instead of failing the hash.
            try { text.Append("|faces=").Append(feature.GetFaceCount()); }
            catch { text.Append("|faces=?"); }

            try
            {
                // Only extrude definitions add end conditions. end2 is -1 when the extrude is
                // one-directional, and other feature types cast to null and add nothing.
                var data = feature.GetDefinition() as IExtrudeFeatureData2;
                if (data != null)
                {
                    text.Append("|end1=").Append(data.GetEndCondition(true))
                        .Append("|end2=").Append(data.BothDirections
                            ? data.GetEndCondition(false) : -1)
                        .Append("|reverse=").Append(data.ReverseDirection ? 1 : 0)
                        .Append("|flipCut=").Append(data.FlipSideToCut ? 1 : 0);
                }
            }
            catch { text.Append("|extrude=unreadable"); }
            // Unlike the other sections, this one throws SwExportFailure instead of writing a
            // placeholder when references cannot be read.
            if (typeName == "CoordSys" || typeName == "CoordinateSystem")
                AppendCoordinateSystemReferences(doc, feature, text);
            if (typeName == "HoleWzd")
            {
                // Hole wizard features append tap metadata only when StaticChildMetadata returns
                // non-null.
                string tapCollection = NativeTapTemplateMetadata.StaticChildMetadata(
                    doc, feature);
                if (tapCollection != null)
                    text.Append("|cosmeticMetadata=").Append(tapCollection);
            }
            // Sketches contribute point count, segment count and constrained status, and any
            // failure is written as "sketch=unreadable".
            if (typeName == "ProfileFeature" || typeName == "3DProfileFeature")
            {
                try
                {
                    var sketch = (ISketch)feature.GetSpecificFeature2();
                    text.Append("|sketchPoints=")
                        .Append(SwCom.Objs(sketch.GetSketchPoints()).Length);
                    text.Append("|sketchSegments=")
                        .Append(SwCom.Objs(sketch.GetSketchSegments()).Length);
                    text.Append("|constrained=")
                        .Append(sketch.GetConstrainedStatus());
                }
                catch { text.Append("|sketch=unreadable"); }
            }

            // Equation-driven dimensions contribute their formula, so changing the driving
            // equation changes the hash even when the evaluated value stays the same. Other
            // dimensions contribute their system value. Dimensions with an empty full name are
            // skipped.
            var dimsInvariant = new List<string>();
            object display = feature.GetFirstDisplayDimension();
            while (display != null)
            {
                Dimension dimension =
                    ((DisplayDimension)display).GetDimension2(0);
                if (dimension != null)
                {
                    string fullName = dimension.FullName;
                    if (!string.IsNullOrEmpty(fullName))
                    {
                        // The canonical name drops the document suffix, but the lookup below still
                        // uses the untrimmed full name.
                        string canonical = TrimDocumentTitle(fullName);
                        string equation;
                        string dim = TryFindEquation(equations, fullName, out equation)
                            ? canonical + "|eq|" + equation
                            : canonical + "|val|" + FirstSystemValue(dimension);
                        dimsInvariant.Add(dim);
                    }
                }
                display = feature.GetNextDisplayDimension(display);
            }

            // Sorting makes the hash independent of display-dimension order.
            dimsInvariant.Sort(StringComparer.Ordinal);
            text.Append("|dims=").Append(string.Join(";", dimsInvariant.ToArray()));
            return Hash(text.ToString());
        }
        /// <summary>
        /// Adds the origin, each axis's flip flag, reference count and references, and the
        /// transform. Each reference is identified by the Base64 of its persist reference. Any gap
        /// throws SwExportFailure with code "feature_definition_unavailable" rather than producing
        /// a partial hash.
        /// </summary>
        private static void AppendCoordinateSystemReferences(IModelDoc2 document,
            Feature feature, StringBuilder text)
        {
            string identity(object entity)
            {
                var bytes = document.Extension.GetPersistReference3(entity) as byte[];
                if (bytes == null || bytes.Length == 0)
                    throw new SwExportFailure("feature_definition_unavailable",
                        "coordinate system reference has no persistent identity");
                return Convert.ToBase64String(bytes);
            }
            void axis(string name, object references, int expectedCount, bool flipped)
            {
                object[] entities = SwCom.Objs(references);
                // The reported count must equal the array length with no null entries, and a
                // negative count is rejected.
                if (expectedCount < 0 || entities.Length != expectedCount
                    || Array.Exists(entities, entity => entity == null))
                    throw new SwExportFailure("feature_definition_unavailable",
                        "coordinate system " + name + " reference census is incomplete");
                text.Append("|coordinate_").Append(name)
                    .Append("_flipped=").Append(flipped ? 1 : 0)
                    .Append("|coordinate_").Append(name)
                    .Append("_count=").Append(entities.Length);
                foreach (object entity in entities)
                    text.Append("|coordinate_").Append(name)
                        .Append("_reference=").Append(identity(entity));
            }
            var data = feature.GetDefinition() as ICoordinateSystemFeatureData;
            if (data == null)
                throw new SwExportFailure("feature_definition_unavailable",
                    "coordinate system reference definition is unavailable");
            // Selections must be accessed before reading origin and axis entities, and the finally
            // block releases that access on every path, including throws.
            if (!data.AccessSelections((ModelDoc2)document, null))
                throw new SwExportFailure("feature_definition_unavailable",
                    "coordinate system reference selections are unavailable");
            try
            {
                object origin = data.OriginEntity;
                text.Append("|coordinate_origin=")
                    .Append(origin == null ? "none" : identity(origin));
                int xCount = data.GetXAxisEntitiesCount();
                int yCount = data.GetYAxisEntitiesCount();
                int zCount = data.GetZAxisEntitiesCount();
                axis("x", data.XAxisEntities, xCount, data.XFlipped);
                axis("y", data.YAxisEntities, yCount, data.YFlipped);
                axis("z", data.ZAxisEntities, zCount, data.ZFlipped);
                var transform = data.Transform;
                // A missing transform becomes an empty array and fails the 16-value check below,
                // as does any NaN or infinite element.
                double[] values = transform == null ? new double[0] : SwCom.Dbls(transform.ArrayData);
                if (values.Length != 16 || Array.Exists(values,
                        value => double.IsNaN(value) || double.IsInfinity(value)))
                    throw new SwExportFailure("feature_definition_unavailable",
                        "coordinate-system transform is incomplete");
                // With no origin or axis references, the pose is literal and the first 13
                // transform values are recorded. "R" formatting writes each double so it
                // round-trips exactly.
                if (origin == null && xCount == 0 && yCount == 0 && zCount == 0)
                {
                    text.Append("|coordinate_literal_pose=")
                        .Append(string.Join(",", Array.ConvertAll(
                            new List<double>(values).GetRange(0, 13).ToArray(),
                            value => value.ToString("R",
                                System.Globalization.CultureInfo.InvariantCulture))));
                }
                else
                {
                    // With references present, the first nine values plus the value at index 12
                    // are recorded, and indices 9–11 are left out.
                    var basis = new List<double>(values).GetRange(0, 9);
                    basis.Add(values[12]);
                    text.Append("|coordinate_fixed_basis=")
                        .Append(string.Join(",", Array.ConvertAll(basis.ToArray(),
                            value => value.ToString("R",
                                System.Globalization.CultureInfo.InvariantCulture))));
                }
            }
            finally
            {
                data.ReleaseSelectionAccess();
            }
        }


        internal static string TrimDocumentTitle(string fullName)
        {
            string[] parts = fullName.Split('@');
            return parts.Length > 2
                ? string.Join("@", parts, 0, parts.Length - 1)
                : fullName;
        }

        private static bool TryFindEquation(Dictionary<string, string> equations,
            string dimensionFullName, out string equation)
        {
            foreach (KeyValuePair<string, string> candidate in equations)
            {
                if (string.Equals(candidate.Key, dimensionFullName,
                        StringComparison.OrdinalIgnoreCase)
                    || dimensionFullName.StartsWith(
                        candidate.Key + "@", StringComparison.OrdinalIgnoreCase))
                {
                    equation = candidate.Value;
                    return true;
                }
            }

            equation = null;
            return false;
        }

        /// <summary>
        /// Reads the value across all configurations and formats the first element invariantly
        /// after Json.R6. It returns "?" when no value comes back.
        /// </summary>
        private static string FirstSystemValue(Dimension dimension)
        {
            var values = SwCom.Objs(dimension.GetSystemValue3(
                (int)swInConfigurationOpts_e.swAllConfiguration, null));
            return values.Length > 0
                ? Json.R6(Convert.ToDouble(values[0])).ToString(CultureInfo.InvariantCulture)
                : "?";
        }

        /// <summary>
        /// Hashes the UTF-8 bytes and returns the hex digest prefixed with "sha256:", the same
        /// format stored in stamps.
        /// </summary>
        internal static string Hash(string canonical)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return "sha256:" + SwExporter.ConvertToHex(sha.ComputeHash(
                    Encoding.UTF8.GetBytes(canonical)));
            }
        }
    }
}
