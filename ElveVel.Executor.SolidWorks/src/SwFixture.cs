/*
 * Runs a one-off probe of native Advanced Hole creation on an open CAD session and records each
 * stage as JSON files in a fresh output folder. ProbeNativeAdvancedHole validates the controls
 * file, binds to the chosen process, opens the source part read-only, selects the near and far
 * fixture faces by ray, builds element arrays and calls AdvancedHole2. It then reads the created
 * feature back and saves part, STEP and inspection outputs. The rest of the file supports this:
 * face selection, a selection dump, typed JSON readers and a per-kind element property setter. The
 * source's SHA-256 is compared before and after, so the probe fails if the source bytes change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    /// <summary>
    /// Retired-surface fixture regeneration. It is explicit and never launched by a service.
    /// Real fixtures record their provenance, document type, target and assumptions; missing
    /// examples fail rather than making an unverified template into a standards answer.
    /// </summary>
    public static partial class SwFixture
    {
        private const string AssemblyTemplate = @"C:\ProgramData\SOLIDWORKS\SOLIDWORKS 2026\templates\Assembly.asmdot";
        private const string DrawingTemplate = @"C:\ProgramData\SOLIDWORKS\SOLIDWORKS 2026\templates\Drawing.drwdot";
        /// <summary>
        /// Selection marks for the near and far faces; SelectAdvancedFixtureFace selects with one
        /// of them and then reads back the first selected object under the same mark.
        /// </summary>
        private const int AdvancedHoleNearMark = 256;
        private const int AdvancedHoleFarMark = 512;

        [DllImport("oleaut32.dll", EntryPoint = "VariantClear")]
        private static extern int VariantClear(IntPtr variant);

        /// <summary>
        /// Returns the post-creation status object, which is also written to native-elements.json.
        /// Each intermediate JSON file is written before the step that could fail, so a failed run
        /// still leaves evidence of how far it got.
        /// </summary>
        public static JsonValue.Object ProbeNativeAdvancedHole(int pid, string source, string controlsPath, string output)
        {
            // Both paths are made absolute before the existence checks, the already-open lookup
            // and the open call.
            source = Path.GetFullPath(source);
            output = Path.GetFullPath(output);
            // The output path must not exist as a file or a directory, and the controls file is
            // capped at 64 KiB (64 * 1024 bytes) before it is read.
            if (!File.Exists(source) || !File.Exists(controlsPath)
                || new FileInfo(controlsPath).Length > 64 * 1024 || Directory.Exists(output) || File.Exists(output))
                throw new SwExportFailure("precondition", "Advanced Hole probe requires source, bounded controls and fresh output");
            JsonValue.Object controls = Json.Parse(File.ReadAllText(controlsPath)) as JsonValue.Object;
            // A non-object JSON root gives null and is rejected; any key outside these six is also
            // rejected, so a mistyped control cannot be silently ignored.
            if (controls == null || controls.Items.Any(x => !new[] { "near", "far",
                "UseBaselineDimensions", "CustomizeCallout", "IsDepthUptoTip", "array_encoding" }.Contains(x.Key)))
                throw new SwExportFailure("precondition", "unknown Advanced Hole fixture controls");
            Directory.CreateDirectory(output);
            // The accepted controls are written back out as UTF-8 without a BOM, so the output
            // records exactly what the probe ran with.
            File.WriteAllText(Path.Combine(output, "fixture-controls.json"),
                Json.Write(controls), new UTF8Encoding(false));
            // Bind and helper messages are discarded.
            Action<string> log = _ => { };
            ISldWorks sw = SwRot.BindByPid(pid, 5000, log);
            // The bound instance must report the requested process id.
            if (sw == null || sw.GetProcessID() != pid) throw new SwExportFailure("solidworks_bind", "selected instance unavailable");
            // A source that is already open is refused so that this probe owns the document it
            // later closes in the finally block.
            if (sw.GetOpenDocumentByName(source) != null)
                throw new SwExportFailure("precondition", "Advanced Hole source already open");
            // This hash is compared in the finally block whether the probe succeeds or fails.
            string before = SwIntake.Sha256OfFile(source);
            IModelDoc2 doc = null;
            List<object> created = new List<object>();
            try
            {
                int err = 0, warn = 0;
                doc = sw.OpenDoc6(source, (int)swDocumentTypes_e.swDocPART, (int)swOpenDocOptions_e.swOpenDocOptions_Silent
                    | (int)swOpenDocOptions_e.swOpenDocOptions_ReadOnly, "", ref err, ref warn);
                // doc is cleared before throwing so the finally block does not close a document
                // that belongs to another session.
                if ((warn & (int)swFileLoadWarning_e.swFileLoadWarning_AlreadyOpen) != 0)
                {
                    doc = null;
                    throw new SwExportFailure("precondition", "Advanced Hole source must be independent");
                }
                if (doc == null) throw new SwExportFailure("document_open", "Advanced Hole source unavailable");
                // Activation asks for no rebuild, so the part is probed in the state it was saved
                // in.
                sw.ActivateDoc3(doc.GetTitle(), false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref err);
                var near = AdvancedFixtureElements(controls, "near", 0);
                var far = AdvancedFixtureElements(controls, "far", 1);
                // A missing or empty near list fails here, before any selection is made; an empty
                // far list is allowed and skips the far face.
                if (near.Length == 0)
                    throw new SwExportFailure("precondition", "Advanced Hole needs near elements");
                doc.ClearSelection2(true);
                // The near face is the +Z plane at z = 0.015 m and replaces any selection; the far
                // face is the -Z plane at z = 0 and is appended.
                SelectAdvancedFixtureFace(sw, doc, 0.015, 1,
                    AdvancedHoleNearMark, false, log);
                if (far.Length > 0)
                    SelectAdvancedFixtureFace(sw, doc, 0, -1,
                        AdvancedHoleFarMark, true, log);
                // Controls without array_encoding default to raw; any other string is rejected and
                // a non-string throws in AdvancedFixtureString.
                string encoding = controls.TryGet("array_encoding", out JsonValue rawEncoding)
                    ? AdvancedFixtureString(rawEncoding) : "raw";
                if (encoding != "raw" && encoding != "dispatch")
                    throw new SwExportFailure("precondition", "Advanced Hole array_encoding must be raw or dispatch");
                // dispatch wraps each element in a DispatchWrapper, so the array passed is
                // DispatchWrapper[] instead of the original array; the runtime type names are
                // recorded below.
                object nearInput = encoding == "dispatch"
                    ? near.Select(x => new DispatchWrapper(x)).ToArray() : near;
                object farInput = encoding == "dispatch"
                    ? far.Select(x => new DispatchWrapper(x)).ToArray() : far;
                // This snapshot of the inputs and live selections is written before AdvancedHole2,
                // so it survives a creator exception.
                JsonValue.Object @in = new JsonValue.Object();
                @in.Add("near", ReadAdvancedFixtureElements(sw, doc, near));
                @in.Add("far", ReadAdvancedFixtureElements(sw, doc, far));
                @in.Add("array_encoding", new JsonValue.String(encoding));
                @in.Add("near_array_type", new JsonValue.String(nearInput.GetType().FullName));
                @in.Add("far_array_type", new JsonValue.String(farInput.GetType().FullName));
                @in.Add("selections", ReadAdvancedFixtureSelections(doc));
                File.WriteAllText(Path.Combine(output, "before-create.json"), Json.Write(@in), new UTF8Encoding(false));
                IFeature hole;
                object elementStatus = null;
                try
                {
                IFeatureManager featureManager = (IFeatureManager)doc.FeatureManager;
                hole = featureManager.AdvancedHole2(nearInput, farInput,
                    AdvancedFixtureFlag(controls, "UseBaselineDimensions"),
                    AdvancedFixtureFlag(controls, "CustomizeCallout"),
                    AdvancedFixtureFlag(controls, "IsDepthUptoTip"), ref elementStatus);
                }
                catch (COMException exception)
                {
                    JsonValue.Object failure = new JsonValue.Object();
                    failure.Add("stage", new JsonValue.String("AdvancedHole2"));
                    failure.Add("exception_type", new JsonValue.String(exception.GetType().FullName));
                    failure.Add("hresult", new JsonValue.Number(exception.HResult, false, true));
                    // The cast to uint renders a negative HRESULT as eight hex digits, e.g. -1
                    // becomes 0xFFFFFFFF.
                    failure.Add("hresult_hex", new JsonValue.String("0x" + ((uint)exception.HResult).ToString("X8")));
                    failure.Add("message", new JsonValue.String(exception.Message));
                    File.WriteAllText(Path.Combine(output, "creator-exception.json"),
                        Json.Write(failure), new UTF8Encoding(false));
                    throw;
                }
                JsonValue.Object statuses = new JsonValue.Object();
                JsonValue.Array statusValues = new JsonValue.Array();
                // Each returned element status is converted to Int32; the codes are written even
                // when no feature was created, which is when they matter most.
                foreach (object status in SwCom.Objs(elementStatus))
                    statusValues.Add(new JsonValue.Number(Convert.ToInt32(status), false, true));
                statuses.Add("element_result_codes", statusValues);
                statuses.Add("created", new JsonValue.Bool(hole != null));
                File.WriteAllText(Path.Combine(output, "creator-result.json"), Json.Write(statuses), new UTF8Encoding(false));
                if (hole == null) throw new SwExportFailure("native_step", "native AdvancedHole2 refused requested stack; see element result codes");
                hole.Name = "native_advanced_hole_probe";
                IAdvancedHoleFeatureData data = (IAdvancedHoleFeatureData)hole.GetDefinition();
                // Selection access is released only if AccessSelections returned true, while the
                // definition COM object is released in every case.
                bool accessed = false;
                try
                {
                    accessed = data.AccessSelections(doc, null);
                    statuses.Add("access_selections", new JsonValue.Bool(accessed));
                    statuses.Add("near", ReadAdvancedFixtureElements(sw, doc, data.GetNearSideElements()));
                    statuses.Add("far", ReadAdvancedFixtureElements(sw, doc, data.GetFarSideElements()));
                    statuses.Add("UseBaselineDimensions", new JsonValue.Bool(data.UseBaselineDimensions));
                    statuses.Add("CustomizeCallout", new JsonValue.Bool(data.CustomizeCallout));
                }
                finally { if (accessed) data.ReleaseSelectionAccess(); Marshal.ReleaseComObject(data); }
                // The rebuild result, the feature error code and warning, and the What's Wrong
                // count are recorded after the definition is released.
                statuses.Add("rebuild", new JsonValue.Bool(doc.ForceRebuild3(false)));
                statuses.Add("feature_error", new JsonValue.Number(hole.GetErrorCode2(out bool warning), false, true));
                statuses.Add("feature_warning", new JsonValue.Bool(warning));
                statuses.Add("whats_wrong_count", new JsonValue.Number(doc.Extension.GetWhatsWrongCount(), false, true));
                File.WriteAllText(Path.Combine(output, "native-elements.json"), Json.Write(statuses), new UTF8Encoding(false));
                string part = Path.Combine(output, "native-advanced.sldprt");
                SaveAs(sw, doc, part);
                SwReverseCapture.SaveStep(doc, Path.Combine(output, "native-advanced.step"), log);
                File.WriteAllText(Path.Combine(output, "inspection.json"),
                    Json.Write(new SwInspector(sw, log).InspectOpen(doc)), new UTF8Encoding(false));
                return statuses;
            }
            finally
            {
                // Objects gathered in created by the element factory are released here; non-COM
                // entries are skipped.
                foreach (object value in created) if (Marshal.IsComObject(value)) Marshal.ReleaseComObject(value);
                if (doc != null) sw.CloseDoc(doc.GetTitle());
                // An exception thrown here replaces any exception already in flight and also
                // discards a successful return value.
                if (SwIntake.Sha256OfFile(source) != before)
                    throw new SwExportFailure("source_mismatch", "Advanced Hole probe changed source bytes");
            }
            // The native element factory (AdvancedElements) over this probe's open
            // document and its list of created elements.
            object[] AdvancedFixtureElements(JsonValue.Object rows, string name, int orientation) => AdvancedElements(doc, rows, created, name, orientation);
        }

        /// <summary>
        /// Finds the single planar face of any solid body whose normal points along nz and that
        /// contains the point (0.04, 0.03, z) in metres, then selects it by ray with the given
        /// mark. Two matches, no match, a failed ray or a ray hit on a different face all throw.
        /// </summary>
        private static void SelectAdvancedFixtureFace(ISldWorks sw, IModelDoc2 doc, double z, int nz,
            int mark, bool append, Action<string> log)
        {
            SwMeasure measure = new SwMeasure(sw, log);
            IFace2 selected = null;
            foreach (IBody2 body in measure.SolidBodies(doc))
                foreach (IFace2 face in SwCom.Objs(body.GetFaces()))
                {
                    if (!((ISurface)face.GetSurface()).IsPlane()) continue;
                    // GetClosestPointOn returns the probe point itself, within 1e-9 on each axis,
                    // only when that point lies on the face; the normal test needs its Z component
                    // times nz to be at least 0.999999.
                    double[] normal = SwCom.Dbls(face.Normal), point = SwCom.Dbls(face.GetClosestPointOn(0.04, 0.03, z));
                    if (normal.Length == 3 && normal[2] * nz >= 0.999999 && point.Length >= 3
                        && Math.Abs(point[0] - 0.04) <= 1e-9 && Math.Abs(point[1] - 0.03) <= 1e-9
                        && Math.Abs(point[2] - z) <= 1e-9)
                    {
                        if (selected != null)
                            throw new SwExportFailure("precondition", "Advanced Hole fixture face ambiguous");
                        selected = face;
                    }
                }
            // The ray starts 1 mm outside the face and points back into it, e.g. near (z = 0.015,
            // nz = 1) casts from (0.04, 0.03, 0.016) along -Z with a 1e-6 radius.
            if (selected == null || !doc.Extension.SelectByRay(0.04, 0.03, z + nz * .001, 0, 0, -nz,
                1e-6, (int)swSelectType_e.swSelFACES, append, mark, (int)swSelectOption_e.swSelectOptionDefault)
                || sw.IsSame(((ISelectionMgr)doc.SelectionManager).GetSelectedObject6(1, mark), selected) != 1)
                throw new SwExportFailure("precondition", "Advanced Hole ray did not select exact fixture face");
        }

        /// <summary>
        /// Dumps every current selection, across all marks (-1), as one row with index, mark, type,
        /// base64 persistent reference, selection point and, for faces, the normal.
        /// </summary>
        private static JsonValue.Array ReadAdvancedFixtureSelections(IModelDoc2 doc)
        {
            JsonValue.Array rows = new JsonValue.Array();
            ISelectionMgr selections = (ISelectionMgr)doc.SelectionManager;
            int count = selections.GetSelectedObjectCount2(-1);
            // Selection manager indices are 1-based, so the loop runs from 1 to count inclusive.
            for (int index = 1; index <= count; index++)
            {
                JsonValue.Object row = new JsonValue.Object();
                row.Add("index", new JsonValue.Number(index, false, true));
                row.Add("mark", new JsonValue.Number(selections.GetSelectedObjectMark(index), false, true));
                row.Add("selection_type", new JsonValue.Number(selections.GetSelectedObjectType3(index, -1), false, true));
                // A failing getter records its exception type and HResult in the row, and the row
                // is still added with the fields already set.
                try
                {
                    object selected = selections.GetSelectedObject6(index, -1);
                    object reference = selected == null ? null : doc.Extension.GetPersistReference3(selected);
                    // The persistent reference is stored only when it comes back as a byte array;
                    // anything else becomes JSON null.
                    row.Add("persistent_reference", reference is byte[] bytes
                        ? (JsonValue)new JsonValue.String(Convert.ToBase64String(bytes))
                        : new JsonValue.Null());
                    double[] point = SwCom.Dbls(selections.GetSelectionPoint2(index, -1));
                    JsonValue.Array values = new JsonValue.Array();
                    foreach (double value in point) values.Add(new JsonValue.Number(value, false, true));
                    row.Add("selection_point_m", values);
                    if (selected is IFace2 face)
                    {
                        JsonValue.Array normal = new JsonValue.Array();
                        foreach (double value in SwCom.Dbls(face.Normal)) normal.Add(new JsonValue.Number(value, false, true));
                        row.Add("face_normal", normal);
                    }
                }
                catch (Exception exception)
                {
                    row.Add("getter_error", new JsonValue.String(exception.GetType().FullName));
                    row.Add("getter_hresult", new JsonValue.Number(exception.HResult, false, true));
                }
                rows.Add(row);
            }
            return rows;
        }

        private static double AdvancedFixtureNumber(JsonValue raw)
        {
            // Non-numbers, NaN and infinities are rejected, so every field read through here is a
            // finite double.
            if (!(raw is JsonValue.Number number) || double.IsNaN(number.Value)
                || double.IsInfinity(number.Value))
                throw new SwExportFailure("precondition", "Advanced Hole numeric field requires finite number");
            return number.Value;
        }

        private static int AdvancedFixtureInt(JsonValue raw)
        {
            double value = AdvancedFixtureNumber(raw);
            // Fractional or out-of-range values are rejected: 3.0 becomes 3, while 2.5 or 3e10
            // throw.
            if (value < int.MinValue || value > int.MaxValue || value != Math.Truncate(value))
                throw new SwExportFailure("precondition", "Advanced Hole enum requires Int32");
            return (int)value;
        }

        private static bool AdvancedFixtureBool(JsonValue raw)
        {
            if (!(raw is JsonValue.Bool value))
                throw new SwExportFailure("precondition", "Advanced Hole flag requires boolean");
            return value.Value;
        }

        private static bool AdvancedFixtureFlag(JsonValue.Object row, string name)
        {
            // An absent flag reads as false; a present non-boolean value throws.
            return row.TryGet(name, out JsonValue raw) && AdvancedFixtureBool(raw);
        }

        private static string AdvancedFixtureString(JsonValue raw)
        {
            if (!(raw is JsonValue.String value))
                throw new SwExportFailure("precondition", "Advanced Hole text requires string");
            return value.Value;
        }

        /// <summary>
        /// Sets one named property on an element, first through the common element interface for
        /// any kind, then through the interface chosen by kind: 0 counterbore, 1 countersink, 2
        /// straight, 3 straight tap, 4 tapered tap. Names such as EndShape exist for more than one
        /// kind, so kind decides which interface receives them.
        /// </summary>
        private static void SetAdvancedFixtureProperty(object element, int kind, string name, JsonValue value)
        {
            // The cast runs before the name is matched, so an element that does not implement the
            // common interface fails with InvalidCastException even for a kind-specific name.
            IAdvancedHoleElementData common = (IAdvancedHoleElementData)element;
            switch (name)
            {
                case "Orientation":
                    common.Orientation = AdvancedFixtureInt(value); return;
                case "Standard":
                    common.Standard = AdvancedFixtureInt(value); return;
                case "FastenerType":
                    common.FastenerType = AdvancedFixtureInt(value); return;
                case "Size":
                    common.Size = AdvancedFixtureString(value); return;
                case "Diameter":
                    common.Diameter = AdvancedFixtureNumber(value); return;
                case "DiameterOverride":
                    common.DiameterOverride = AdvancedFixtureBool(value); return;
                case "EndCondition":
                    common.EndCondition = AdvancedFixtureInt(value); return;
                case "BlindDepth":
                    common.BlindDepth = AdvancedFixtureNumber(value); return;
                case "OffsetDistance":
                    common.OffsetDistance = AdvancedFixtureNumber(value); return;
                case "OffsetReverseDirection":
                    common.OffsetReverseDirection = AdvancedFixtureBool(value); return;
                case "CalloutString":
                    common.CalloutString = AdvancedFixtureString(value); return;
            }
            // Reached only when the name was not a common property; each case returns on a match
            // and otherwise breaks to the final throw.
            switch (kind)
            {
                case 0:
                    ICounterboreElementData counterbore = (ICounterboreElementData)element;
                    switch (name)
                    {
                        case "EndConditionOverride":
                            counterbore.EndConditionOverride = AdvancedFixtureBool(value); return;
                        case "UseStandardDepth":
                            counterbore.UseStandardDepth = AdvancedFixtureBool(value); return;
                    }
                    break;
                case 1:
                    ICountersinkElementData countersink = (ICountersinkElementData)element;
                    switch (name)
                    {
                        case "EndConditionOverride":
                            countersink.EndConditionOverride = AdvancedFixtureBool(value); return;
                        case "Angle":
                            countersink.Angle = AdvancedFixtureNumber(value); return;
                        case "AngleOverride":
                            countersink.AngleOverride = AdvancedFixtureBool(value); return;
                        case "UseStandardDepth":
                            countersink.UseStandardDepth = AdvancedFixtureBool(value); return;
                    }
                    break;
                case 2:
                    IStraightElementData straight = (IStraightElementData)element;
                    switch (name)
                    {
                        case "FitType":
                            straight.FitType = AdvancedFixtureInt(value); return;
                        case "ClassificationType":
                            straight.ClassificationType = AdvancedFixtureInt(value); return;
                        case "HoleFit":
                            straight.HoleFit = AdvancedFixtureString(value); return;
                        case "ShaftFit":
                            straight.ShaftFit = AdvancedFixtureString(value); return;
                        case "Filter":
                            straight.Filter = AdvancedFixtureInt(value); return;
                        case "EndShape":
                            straight.EndShape = AdvancedFixtureInt(value); return;
                        case "DrillPointAngleOverride":
                            straight.DrillPointAngleOverride = AdvancedFixtureBool(value); return;
                        case "DrillPointAngle":
                            straight.DrillPointAngle = AdvancedFixtureNumber(value); return;
                    }
                    break;
                case 3:
                    IStraightTapElementData straightTap = (IStraightTapElementData)element;
                    switch (name)
                    {
                        case "CustomSizing":
                            straightTap.CustomSizing = AdvancedFixtureInt(value); return;
                        case "ThreadClass":
                            straightTap.ThreadClass = AdvancedFixtureInt(value); return;
                        case "ThreadClassOverride":
                            straightTap.ThreadClassOverride = AdvancedFixtureBool(value); return;
                        case "EndShape":
                            straightTap.EndShape = AdvancedFixtureInt(value); return;
                        case "DrillPointAngleOverride":
                            straightTap.DrillPointAngleOverride = AdvancedFixtureBool(value); return;
                        case "DrillPointAngle":
                            straightTap.DrillPointAngle = AdvancedFixtureNumber(value); return;
                        case "Equation":
                            straightTap.Equation = AdvancedFixtureInt(value); return;
                    }
                    break;
                case 4:
                    ITaperedTapElementData taperedTap = (ITaperedTapElementData)element;
                    switch (name)
                    {
                        case "CustomSizing":
                            taperedTap.CustomSizing = AdvancedFixtureInt(value); return;
                        case "EndConditionOverride":
                            taperedTap.EndConditionOverride = AdvancedFixtureBool(value); return;
                        case "ThreadClass":
                            taperedTap.ThreadClass = AdvancedFixtureInt(value); return;
                        case "ThreadClassOverride":
                            taperedTap.ThreadClassOverride = AdvancedFixtureBool(value); return;
                        case "UseStandardDepth":
                            taperedTap.UseStandardDepth = AdvancedFixtureBool(value); return;
                    }
                    break;
            }
            // Unknown names, names not valid for the given kind and kinds outside 0 to 4 all end
            // here.
            throw new SwExportFailure("precondition", "property not in exact native Advanced Hole element contract: " + name);
        }

        /// <summary>
        /// A new inspector with a silent log is built on each call; elements may be an array built
        /// here or one returned by the feature definition.
        /// </summary>
        private static JsonValue.Array ReadAdvancedFixtureElements(ISldWorks sw, IModelDoc2 doc, object elements)
        {
            // A neutral explicit receipt through the already implemented exact Advanced Hole getters.
            return new SwInspector(sw, _ => { }).AdvancedHoleNativeElements(doc, elements);
        }

    }
}
