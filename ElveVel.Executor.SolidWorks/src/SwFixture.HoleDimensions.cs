/*
 * Gathers and checks hole-wizard evidence from a running SolidWorks instance over COM, and reads
 * and applies fixture inputs for native hole probes. DefaultCarrierDimensions takes a recipe of
 * persistent references and dimension names. It confirms that the wizard owns exactly one matching
 * profile child, then matches the profile's dimensions one to one against both the recipe and the
 * document's parameter lookup, and returns the result as JSON.
 * ProbeHoleDimensionInExistingInstance binds to an instance by process id, opens a source that
 * must not already be open, and hands the work to SwInspector. Afterwards it closes the document,
 * writes a receipt, restores the earlier active document and checks the source file's hash.
 * ReadWizardFixtureInputs checks a small controls JSON file against the native hole contracts.
 * SelectFixtureBottomFace finds and selects the single downward planar face through a fixed point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ElveVel.Executor.Core;
using SolidWorks.Interop.swconst;
using SwInterop = SolidWorks.Interop.sldworks;

namespace ElveVel.Executor.SolidWorks
{
    public static partial class SwFixture
    {
        /// <summary>
        /// Never lets the listed COM, cast and unsupported errors escape: they become
        /// qualified=false plus an "unavailable" message, and any other exception propagates with
        /// no result.
        /// </summary>
        static JsonValue.Object DefaultCarrierDimensions(SwInterop.ISldWorks sw, SwInterop.IModelDoc2 doc, JsonValue.Object recipe)
        {
            Func<double, JsonValue.Number> Exact = delegate(double value) { return new JsonValue.Number(value, false, true); };
            JsonValue.Object o = new JsonValue.Object();
            JsonValue.Array dimensions = new JsonValue.Array();
            // The array is attached before the try, so it appears even on failure, and entries
            // appended later still show because the object is shared.
            o.Add("dimensions", dimensions);
            try
            {
                SwInterop.IFeature owner = DefaultCarrierResolveFeature(doc, recipe.Get("owner_reference").AsString(), "HoleWzd");
                SwInterop.IFeature profileFeature = DefaultCarrierResolveFeature(doc, recipe.Get("profile_reference").AsString(), "ProfileFeature");
                int exactChildren = 0, childrenSeen = 0;
                // Counts sub-features of the wizard whose persistent reference text equals the
                // recipe's profile reference. Zero means the profile is not owned by this wizard,
                // and two or more would be ambiguous. The walk is capped at 256 children.
                for (SwInterop.IFeature child = owner.GetFirstSubFeature() as SwInterop.IFeature; child != null; child = child.GetNextSubFeature() as SwInterop.IFeature)
                {
                    if (++childrenSeen > 256) throw new NotSupportedException("native owned child census exceeds bound");
                    if (InspectionEvidence.PersistentReference(((SwInterop.IModelDocExtension)doc.Extension).GetPersistReference3(child)).AsString() == recipe.Get("profile_reference").AsString()) ++exactChildren;
                }
                if (exactChildren != 1) throw new NotSupportedException("source profile is not one exact owned Wizard child");
                o.Add("owner_reference", InspectionEvidence.PersistentReference(((SwInterop.IModelDocExtension)doc.Extension).GetPersistReference3(owner)));
                o.Add("profile_reference", InspectionEvidence.PersistentReference(((SwInterop.IModelDocExtension)doc.Extension).GetPersistReference3(profileFeature)));
                // Keyed by the normalised dimension target with ordinal comparison, so the recipe
                // names below are matched after the same DimensionTarget conversion.
                Dictionary<string, Tuple<SwInterop.IDisplayDimension, SwInterop.IDimension>> profile = new Dictionary<string, Tuple<SwInterop.IDisplayDimension, SwInterop.IDimension>>(StringComparer.Ordinal);
                int dimensionsSeen = 0;
                for (SwInterop.IDisplayDimension display = profileFeature.GetFirstDisplayDimension() as SwInterop.IDisplayDimension; display != null; display = profileFeature.GetNextDisplayDimension(display) as SwInterop.IDisplayDimension)
                {
                    if (++dimensionsSeen > 256) throw new NotSupportedException("native profile DIM census exceeds bound");
                    // Only the first dimension of each display dimension is read. A missing one or
                    // an empty full name fails the whole census rather than being skipped.
                    SwInterop.IDimension parameter = display.GetDimension2(0);
                    if (parameter == null || string.IsNullOrEmpty(parameter.FullName)) throw new NotSupportedException("native profile DIM is unavailable");
                    string target = EquationText.DimensionTarget(parameter.FullName);
                    // Two display dimensions mapping to one target would make the recipe lookup
                    // below ambiguous, so that is rejected.
                    if (profile.ContainsKey(target)) throw new NotSupportedException("native profile DIM target is duplicated");
                    profile.Add(target, Tuple.Create(display, parameter));
                }
                // A non-array "dimensions" value or a non-object item throws InvalidCastException
                // here, which the catch filter turns into qualified=false.
                JsonValue.Object[] census = ((JsonValue.Array)recipe.Get("dimensions")).Items.Cast<JsonValue.Object>().ToArray();
                // Equal counts, together with every recipe target being found in the loop, tie the
                // recipe census to the profile's dimensions.
                if (profile.Count != census.Length) throw new NotSupportedException("actual profile DIM census differs from the exact source census");
                foreach (JsonValue.Object item in census)
                {
                    string name = item.Get("name").AsString();
                    string target = EquationText.DimensionTarget(name);
                    Tuple<SwInterop.IDisplayDimension, SwInterop.IDimension> owned;
                    if (!profile.TryGetValue(target, out owned)) throw new NotSupportedException("exact source-owned DIM target is absent");
                    SwInterop.IDimension parameter = owned.Item2;
                    // Resolves the same target through the document-wide lookup, so the evidence
                    // can show whether the profile-owned dimension and the document's parameter
                    // are the same native object.
                    SwInterop.IDimension documentParameter = doc.Parameter(target) as SwInterop.IDimension;
                    JsonValue.Object parameterObject = new JsonValue.Object();
                    // The entry is appended before the checks below, so a failing item still
                    // leaves its recorded fields. For example, a failed document lookup leaves
                    // only source_full_name, target and actual_full_name.
                    dimensions.Add(parameterObject);
                    parameterObject.Add("source_full_name", new JsonValue.String(name));
                    parameterObject.Add("target", new JsonValue.String(target));
                    parameterObject.Add("actual_full_name", new JsonValue.String(parameter.FullName));
                    if (documentParameter == null || EquationText.DimensionTarget(documentParameter.FullName) != target) throw new NotSupportedException("document lookup did not resolve the exact owned DIM target");
                    // IsSame returning 1 is the only result accepted. The value is recorded first
                    // and checked at the end of the entry, so the receipt shows the actual
                    // comparison result.
                    int nativeIdentity = sw.IsSame(parameter, documentParameter);
                    parameterObject.Add("document_parameter_native_equality", new JsonValue.Number(nativeIdentity, true, false));
                    parameterObject.Add("parameter_full_name", new JsonValue.String(documentParameter.FullName));
                    parameterObject.Add("value_si", Exact(parameter.SystemValue));
                    parameterObject.Add("document_value_si", Exact(documentParameter.SystemValue));
                    parameterObject.Add("parameter_type", new JsonValue.Number((int)parameter.GetType(), true, false));
                    parameterObject.Add("display_dimension_type", new JsonValue.Number(owned.Item1.Type2, true, false));
                    parameterObject.Add("driven_state", new JsonValue.Number(parameter.DrivenState, true, false));
                    if (nativeIdentity != 1) throw new NotSupportedException("owned and document DIM native identity differs");
                }
                // Reached only when every recipe dimension passed both the lookup check and the
                // identity check.
                o.Add("qualified", new JsonValue.Bool(true));
            }
            catch (Exception e) when (e is System.Runtime.InteropServices.COMException || e is NotSupportedException || e is System.Runtime.InteropServices.InvalidComObjectException || e is InvalidCastException)
            {
                o.Add("qualified", new JsonValue.Bool(false));
                o.Add("unavailable", new JsonValue.String(e.GetType().FullName + ": " + e.Message));
            }
            return o;
        }

        /// <summary>
        /// Emits one object per equation index from 0 to GetCount()-1, pairing each with the
        /// disabled flag that SwEquationStates read for the same index.
        /// </summary>
        static JsonValue.Array DefaultCarrierEquations(SwInterop.IModelDoc2 doc)
        {
            SwInterop.IEquationMgr equations = doc.GetEquationMgr();
            bool[] disabled = SwEquationStates.ReadDisabled(equations);
            JsonValue.Array a = new JsonValue.Array();
            for (int i = 0; i < equations.GetCount(); i++)
            {
                JsonValue.Object o = new JsonValue.Object();
                o.Add("index", new JsonValue.Number(i, true, false));
                o.Add("text", new JsonValue.String(equations.get_Equation(i)));
                o.Add("value", new JsonValue.Number(equations.get_Value(i), false, true));
                o.Add("global", new JsonValue.Bool(equations.get_GlobalVariable(i)));
                o.Add("disabled", new JsonValue.Bool(disabled[i]));
                a.Add(o);
            }
            return a;
        }
        /// <summary>
        /// The source must be closed beforehand and freshOut must not exist. The opened document is
        /// closed even on failure, and the receipt is written in all cases once the output
        /// directory exists.
        /// </summary>
        public static JsonValue.Object ProbeHoleDimensionInExistingInstance(
            int pid, string source, string exactDimensionName, double valueMm, string freshOut)
        {
            // Full paths are used for the existence checks and for the later case-insensitive
            // comparison with the opened document's path.
            source = System.IO.Path.GetFullPath(source);
            freshOut = System.IO.Path.GetFullPath(freshOut);
            // freshOut must be absent both as a file and as a directory, so the log and receipt
            // always land in a new directory.
            if (!System.IO.File.Exists(source) || System.IO.Directory.Exists(freshOut) || System.IO.File.Exists(freshOut)
                || string.IsNullOrWhiteSpace(exactDimensionName) || double.IsNaN(valueMm) || double.IsInfinity(valueMm))
                throw new SwExportFailure("precondition", "native frame probe requires an exact dimension, finite value, source and fresh directory");
            // The hash is taken before anything is opened. The finally block compares against it
            // to detect any write to the source.
            string before = SwIntake.Sha256OfFile(source);
            System.IO.Directory.CreateDirectory(freshOut);
            // Appends to executor.log inside the directory, which is why the directory is created
            // first.
            Action<string> log = delegate(string text) { System.IO.File.AppendAllText(System.IO.Path.Combine(freshOut, "executor.log"), text + Environment.NewLine); };
            SwInterop.ISldWorks sw = SwRot.BindByPid(pid, 5000, log);
            // Rejects a binding whose process id differs from the requested one.
            if (sw == null || sw.GetProcessID() != pid) throw new SwExportFailure("solidworks_bind", "selected instance unavailable");
            // The earlier active document's title is kept so it can be re-activated after the
            // probe document is closed.
            string priorTitle = (sw.ActiveDoc as SwInterop.IModelDoc2) == null ? null : ((SwInterop.IModelDoc2)sw.ActiveDoc).GetTitle();
            SwInterop.IModelDoc2 opened = null;
            JsonValue.Object receipt = new JsonValue.Object();
            try
            {
                // The finally block closes the document by title, so an already-open source would
                // be closed underneath its user. It is refused up front.
                if (sw.GetOpenDocumentByName(source) != null) throw new SwExportFailure("precondition", "native frame probe source must not already be open");
                int openError = 0; int openWarning = 0;
                SwInterop.ModelDoc2 candidate = sw.OpenDoc6(source, 1, 3, "", ref openError, ref openWarning);
                // This warning is rejected before `opened` is assigned, so the finally block does
                // not close the document the call returned.
                if ((openWarning & 128) != 0)
                    throw new SwExportFailure("precondition", "native frame probe will not close an already-open document");
                opened = candidate;
                SwInterop.IModelDoc2 doc = opened;
                // This check runs after `opened` is set, so a document returned with errors is
                // still closed in the finally block.
                if (doc == null || openError != 0) throw new SwExportFailure("precondition", "native frame probe could not open source (errors " + openError + ")");
                if (!string.Equals(System.IO.Path.GetFullPath(doc.GetPathName()), source, StringComparison.OrdinalIgnoreCase))
                    throw new SwExportFailure("precondition", "native frame probe opened a different source path");
                var inspector = new SwInspector(sw, log);
                // Converts millimetres to metres, so 12.5 mm becomes 0.0125.
                receipt = inspector.ProbeExactFrameDimension(doc, exactDimensionName, valueMm / 1000.0, freshOut);
                return receipt;
            }
            catch (Exception ex) { receipt.Add("fixture_error", new JsonValue.String(ex.Message)); throw; }
            finally
            {
                // The nested try/finally makes the receipt write, the re-activation and the hash
                // check run even if CloseDoc throws.
                try { if (opened != null) sw.CloseDoc(opened.GetTitle()); }
                finally
                {
                    bool unchanged = SwIntake.Sha256OfFile(source) == before;
                    receipt.Add("source", new JsonValue.String(source));
                    receipt.Add("source_sha256", new JsonValue.String(before));
                    receipt.Add("solidworks_pid", new JsonValue.Number(pid, true, false));
                    receipt.Add("source_bytes_unchanged", new JsonValue.Bool(unchanged));
                    // The receipt is written as UTF-8 without a byte-order mark.
                    System.IO.File.WriteAllText(System.IO.Path.Combine(freshOut, "receipt.json"), ElveVel.Executor.Core.Json.Write(receipt), new UTF8Encoding(false));
                    // Re-activates the earlier document without rebuilding it.
                    if (priorTitle != null) { int activateErrors = 0; sw.ActivateDoc3(priorTitle, false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref activateErrors); }
                    // Thrown after the receipt is written. An exception thrown from a finally
                    // block replaces any exception already in flight.
                    if (!unchanged) throw new SwExportFailure("source_mismatch", "native frame intervention changed source bytes");
                }
            }
        }
        /// <summary>
        /// Accepts a file of at most 65536 bytes whose root object uses only the six listed keys.
        /// Any other key fails before values are read.
        /// </summary>
        static WizardFixtureInputs ReadWizardFixtureInputs(string path, string general, string end, int standard, string output)
        {
            if (!System.IO.File.Exists(path) || new System.IO.FileInfo(path).Length > 65536)
                throw new SwExportFailure("precondition", "native fixture requires a bounded controls JSON file");
            var root = Json.Parse(System.IO.File.ReadAllText(path)) as JsonValue.Object;
            if (root == null || root.Items.Any(item => !new[] { "diameter_m", "depth_m", "length_m", "controls_si", "end_reference", "edit_end_condition" }.Contains(item.Key)))
                throw new SwExportFailure("precondition", "native fixture contains unknown input fields");
            // An absent or null key yields -1. A present value that is not a number, or that is
            // NaN, infinite, zero or negative, throws. For example, {"diameter_m":0.006} gives
            // 0.006 for Diameter and -1 for Depth, while "depth_m":0 throws.
            Func<string, double> Dimension = delegate(string key)
            {
                JsonValue value;
                var number = root.TryGet(key, out value) && !(value is JsonValue.Null) ? value as JsonValue.Number : null;
                if (root.TryGet(key, out value) && !(value is JsonValue.Null) && (number == null || double.IsNaN(number.Value) || double.IsInfinity(number.Value) || number.Value <= 0))
                    throw new SwExportFailure("precondition", "native fixture dimensions require positive SI values");
                return number == null ? -1 : number.Value;
            };
            var wizardControls = new WizardFixtureInputs { Diameter = Dimension("diameter_m"), Depth = Dimension("depth_m"), Length = Dimension("length_m") };
            JsonValue controlsRaw;
            if (root.TryGet("controls_si", out controlsRaw))
            {
                var controls = controlsRaw as JsonValue.Object;
                if (controls == null) throw new SwExportFailure("precondition", "native fixture controls require an object");
                foreach (var item in controls.Items)
                {
                    // Each control must apply to the given end condition and standard name, be a
                    // finite number, and fall in the contract's enum domain when one exists.
                    // Contract slots are 1-based, hence Slot - 1.
                    var contract = NativeHoleContracts.GetParameter(general, item.Key);
                    var number = item.Value as JsonValue.Number;
                    if (!contract.Applicable(end, NativeHoleContracts.StandardName(standard)) || number == null || double.IsNaN(number.Value) || double.IsInfinity(number.Value)
                        || (contract.EnumDomain != null && !NativeHoleContracts.ChoiceContains(contract.EnumDomain, number.Value)))
                        throw new SwExportFailure("precondition", "native fixture control is not valid for this creator");
                    wizardControls.Values[contract.Slot - 1] = number.Value;
                }
            }
            JsonValue endReference;
            if (root.TryGet("end_reference", out endReference))
            {
                var text = endReference as JsonValue.String;
                // "bottom_face" is the only accepted reference. It sets BottomFace, which the
                // edit_end_condition check below depends on, so the order of these two blocks
                // matters.
                if (text == null || text.Value != "bottom_face") throw new SwExportFailure("precondition", "native fixture end reference must be bottom_face");
                wizardControls.BottomFace = true;
            }
            JsonValue editEnd;
            if (root.TryGet("edit_end_condition", out editEnd))
            {
                var text = editEnd as JsonValue.String;
                swEndConditions_e condition;
                // Requiring ToString() to equal the input rejects numeric text such as "3" and any
                // spelling other than the enum member name, because Enum.TryParse would otherwise
                // accept them.
                if (text == null || !Enum.TryParse(text.Value, out condition) || !Enum.IsDefined(typeof(swEndConditions_e), condition) || condition.ToString() != text.Value || !wizardControls.BottomFace) throw new SwExportFailure("precondition", "fixture edit_end_condition requires exact native enum name and explicit end reference");
                wizardControls.EditEndCondition = (int)condition;
            }
            // Writes the parsed input back to the output directory as re-serialised JSON, not as
            // the original bytes.
            System.IO.File.WriteAllText(System.IO.Path.Combine(output, "fixture-controls.json"), Json.Write(root));
            return wizardControls;
        }
        /// <summary>
        /// A face qualifies if it is planar, its normal points down (z at most -0.999999), and its
        /// closest point to (0.04, 0.03, 0) lies within 1e-9 of that point. That means the face
        /// contains the point on the z=0 plane.
        /// </summary>
        static SwInterop.IFace2 SelectFixtureBottomFace(SwInterop.ISldWorks sw, SwInterop.IModelDoc2 doc, Action<string> log)
        {
            SwInterop.IFace2 bottom = null;
            foreach (object body in new SwMeasure(sw, log).SolidBodies(doc))
                foreach (SwInterop.IFace2 face in SwCom.Objs(((SwInterop.IBody2)body).GetFaces()))
                {
                    if (!((SwInterop.ISurface)face.GetSurface()).IsPlane()) continue;
                    var normal = SwCom.Dbls(face.Normal); var point = SwCom.Dbls(face.GetClosestPointOn(0.04, 0.03, 0));
                    if (normal.Length != 3 || normal[2] > -0.999999 || point.Length < 3 || Math.Abs(point[0] - 0.04) > 1e-9 || Math.Abs(point[1] - 0.03) > 1e-9 || Math.Abs(point[2]) > 1e-9) continue;
                    // A second qualifying face on any solid body makes the choice ambiguous, so
                    // the scan throws rather than picking one.
                    if (bottom != null) throw new SwExportFailure("precondition", "fixture bottom face is ambiguous");
                    bottom = face;
                }
            // After the geometric match, the point is selected with mark 2 in append mode. The
            // first mark-2 selection must be the same native face, or the selection counts as
            // failed.
            if (bottom == null || !((SwInterop.IModelDocExtension)doc.Extension).SelectByID2("", "FACE", 0.04, 0.03, 0, true, 2, null, 0) || sw.IsSame(((SwInterop.ISelectionMgr)doc.SelectionManager).GetSelectedObject6(1, 2), bottom) != 1)
                throw new SwExportFailure("precondition", "fixture bottom face could not be selected");
            return bottom;
        }
    }
}
