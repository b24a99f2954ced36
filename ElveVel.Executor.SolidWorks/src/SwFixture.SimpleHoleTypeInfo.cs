/*
 * Turns a SolidWorks simple-hole feature and the COM objects around it into JSON evidence trees
 * built from the Core JsonValue types. Each getter is tried on its own, and its value or its
 * exception text goes into the tree, so one failing property does not stop the rest. Registered
 * COM type information is walked through ITypeInfo to list functions, variables and implemented
 * interfaces, and no member is ever invoked. Parameter lookups are run through the feature and the
 * document, and the returned values are mapped to JSON. Every COM reference and unmanaged
 * descriptor is released in finally blocks, so results are returned only after cleanup.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Automation;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using ComTypes = System.Runtime.InteropServices.ComTypes;
using Array = ElveVel.Executor.Core.JsonValue.Array;
using Bool = ElveVel.Executor.Core.JsonValue.Bool;
using Null = ElveVel.Executor.Core.JsonValue.Null;
using Number = ElveVel.Executor.Core.JsonValue.Number;
using Object = ElveVel.Executor.Core.JsonValue.Object;
using String = ElveVel.Executor.Core.JsonValue.String;

namespace ElveVel.Executor.SolidWorks
{
    public static partial class SwFixture
    {
        /// <summary>
        /// Builds the evidence for one hole feature from its definition object. If the definition
        /// is not ISimpleHoleFeatureData2, the result holds only interface_available false and no
        /// getter_errors entry. Otherwise every getter, the selection reads and the per-side
        /// extrude reads are added under their own keys.
        /// </summary>
        private static Object ReadSimpleHoleFixture(IModelDoc2 doc, Feature feature)
        {
            Object result = new Object();
            // Collects one message per failed probe, keyed by the same name the value would have
            // used, so every probed name appears in either result or failures.
            Object failures = new Object();
            // The definition is fetched outside the try, and the finally below releases it on
            // every exit, including the early return for a missing interface.
            object definition = feature.GetDefinition();
            try
            {
                ISimpleHoleFeatureData2 data = definition as ISimpleHoleFeatureData2;
                if (data == null)
                {
                    result.Add("interface_available", new Bool(false));
                    return result;
                }
                result.Add("interface_available", new Bool(true));
                // Each Probe call is independent: an exception from one getter is recorded and the
                // next line still runs.
                Probe("Diameter", () => SimpleInterfaceNumber(data.Diameter)); Probe("Depth", () => SimpleInterfaceNumber(data.Depth));
                Probe("Type", () => new Number(data.Type, true, false)); Probe("ReverseDirection", () => new Bool(data.ReverseDirection));
                Probe("DraftWhileExtruding", () => new Bool(data.DraftWhileExtruding)); Probe("DraftOutward", () => new Bool(data.DraftOutward));
                Probe("DraftAngle", () => SimpleInterfaceNumber(data.DraftAngle)); Probe("ReverseOffset", () => new Bool(data.ReverseOffset));
                Probe("SurfaceOffset", () => SimpleInterfaceNumber(data.SurfaceOffset)); Probe("TranslateSurface", () => new Bool(data.TranslateSurface));
                Probe("FeatureScope", () => new Bool(data.FeatureScope)); Probe("AutoSelect", () => new Bool(data.AutoSelect));
                Probe("AssemblyFeatureScope", () => new Bool(data.AssemblyFeatureScope)); Probe("AutoSelectComponents", () => new Bool(data.AutoSelectComponents));
                Probe("PropagateFeatureToParts", () => new Bool(data.PropagateFeatureToParts));
                // Counts scope bodies without keeping them: an array gives its Length, null gives
                // 0, and any other single object gives 1.
                Probe("FeatureScopeBodiesCount", () => { object value = data.FeatureScopeBodies; return new Number(value is System.Array ? ((System.Array)value).Length : (value == null ? 0 : 1), true, false); });
                // Face, Vertex and GetDirection are read only between AccessSelections and
                // ReleaseSelectionAccess, and the finally makes sure the release follows even if a
                // probe throws past its catch.
                if (data.AccessSelections(doc, null))
                {
                    try
                    {
                        Probe("Face", () => SelectionRow(data.Face, 1u));
                        Probe("Vertex", () => SelectionRow(data.Vertex, 8u));
                        // Direction index -1 is recorded as the end-condition reference, and a
                        // null direction becomes a JSON null rather than an error.
                        Probe("end_condition_reference", () => { object direction = data.GetDirection(-1); return direction == null ? (JsonValue)new Null() : DirectionRow(direction); });
                        // Sides 0 and 1 are queried, and a side with no direction is skipped, so
                        // the array holds 0, 1 or 2 rows.
                        Probe("direction_references", () => { Array rows = new Array(); for (short side = 0; side < 2; side++) { object direction = data.GetDirection(side); if (direction != null) rows.Add(DirectionRow(direction)); } return rows; });
                    }
                    finally { data.ReleaseSelectionAccess(); }
                }
                else failures.Add("selections", new String("AccessSelections returned false"));
                // The failures object is attached here, and it is the same object the extrude
                // probes below write into.
                result.Add("getter_errors", failures);
                // Records whether the same definition also exposes the per-direction extrude
                // getters.
                result.Add("per_direction_getters_available", new Bool(definition is IExtrudeFeatureData2));
                IExtrudeFeatureData2 extrude = definition as IExtrudeFeatureData2;
                if (extrude != null)
                {
                    // The true side writes keys ending in 1 and the false side writes keys ending
                    // in 2. For example, GetDepth(true) is stored as Depth1 and GetDepth(false) as
                    // Depth2.
                    bool[] sides = { true, false };
                    for (int index = 0; index < sides.Length; index++)
                    {
                        // The loop variable is copied into a local so each lambda captures the
                        // side of its own iteration.
                        bool forward = sides[index];
                        string suffix = forward ? "1" : "2";
                        Probe("EndCondition" + suffix, () => new Number(extrude.GetEndCondition(forward), true, false));
                        Probe("Depth" + suffix, () => SimpleInterfaceNumber(extrude.GetDepth(forward)));
                        Probe("DraftEnabled" + suffix, () => new Bool(extrude.GetDraftWhileExtruding(forward)));
                        Probe("DraftOutward" + suffix, () => new Bool(extrude.GetDraftOutward(forward)));
                        Probe("DraftAngle" + suffix, () => SimpleInterfaceNumber(extrude.GetDraftAngle(forward)));
                    }
                }
                return result;
            }
            finally { if (definition != null && Marshal.IsComObject(definition)) Marshal.ReleaseComObject(definition); }
            // A local helper that shares result and failures with the enclosing method. It stores
            // getter() under name, or stores the exception type and message under the same name in
            // failures.
            void Probe(string name, Func<JsonValue> getter)
            {
                try { result.Add(name, getter()); }
                catch (Exception error) { failures.Add(name, new String(error.GetType().Name + ": " + error.Message)); }
            }
            // A selection read while access is held: its kind (1 face, 8 vertex, 0 other) against
            // the expected kind, and its persistent reference.
            JsonValue SelectionRow(object entity, uint expected)
            {
                Object row = new Object();
                row.Add("expected_kind", new Number(expected, true, false));
                row.Add("available", new Bool(entity != null));
                if (entity == null) return row;
                // Only IFace2 and IVertex are told apart. Any other entity type gets kind 0 and so
                // never matches an expected kind of 1 or 8.
                uint kind = entity is IFace2 ? 1u : entity is IVertex ? 8u : 0u;
                row.Add("kind", new Number(kind, true, false));
                row.Add("matches_expected", new Bool(kind == expected));
                // The persistent reference is taken from the document extension while selection
                // access is still held.
                row.Add("persistent_reference", InspectionEvidence.PersistentReference(doc.Extension.GetPersistReference3(entity)));
                return row;
            }
            // Describes a direction object by the kind string from
            // NativeFeatureGeometryProbe.ObjectValue and by its persistent reference.
            JsonValue DirectionRow(object direction)
            {
                Object row = new Object();
                row.Add("kind", new String(NativeFeatureGeometryProbe.ObjectValue(direction)));
                row.Add("persistent_reference", InspectionEvidence.PersistentReference(doc.Extension.GetPersistReference3(direction)));
                return row;
            }
        }
        /// <summary>
        /// Reads the type metadata the carrier exposes through ISimpleProbeDispatchMetadata,
        /// querying interfaces and descriptors only. Each HRESULT is recorded as hex, and a failing
        /// step ends the walk early with what was gathered so far. Listed exception kinds become
        /// metadata_error.
        /// </summary>
        private static Object SimpleRegisteredTypeInfo(object carrier)
        {
            Object result = new Object(); result.Add("member_invocations_performed", new Bool(false));
            IntPtr unknown = IntPtr.Zero, dispatch = IntPtr.Zero; object managed = null; ComTypes.ITypeInfo info = null;
            try
            {
                // GetIUnknownForObject and QueryInterface each return a counted pointer, and both
                // are released with Marshal.Release in the finally.
                unknown = Marshal.GetIUnknownForObject(carrier); Guid metadataId = typeof(ISimpleProbeDispatchMetadata).GUID;
                int queryHr = Marshal.QueryInterface(unknown, ref metadataId, out dispatch); result.Add("dispatch_query_hresult", new String(SimpleDispatchHresult(queryHr)));
                // A non-zero HRESULT or a null pointer returns with only the query HRESULT
                // recorded.
                if (queryHr != 0 || dispatch == IntPtr.Zero) return result;
                managed = Marshal.GetTypedObjectForIUnknown(dispatch, typeof(ISimpleProbeDispatchMetadata));
                ISimpleProbeDispatchMetadata metadata = managed as ISimpleProbeDispatchMetadata;
                if (metadata == null) throw new System.NotSupportedException("registered IDispatch metadata interface conversion unavailable");
                uint count; int hr = metadata.GetTypeInfoCount(out count); result.Add("count_hresult", new String(SimpleDispatchHresult(hr))); result.Add("type_info_count", new Number(count, true, false));
                if (hr != 0 || count == 0) return result;
                // A count above 1 is thrown as NotSupportedException, which the filtered catch
                // turns into metadata_error.
                if (count != 1) throw new System.NotSupportedException("IDispatch registered type count outside documented0/1 domain");
                // Type info index 0 with locale 0, the only index allowed once count is 1.
                hr = metadata.GetTypeInfo(0, 0, out info); result.Add("type_info_hresult", new String(SimpleDispatchHresult(hr)));
                if (hr != 0 || info == null) return result;
                result.Add("type", SimpleTypeInfoIdentity(info));
                IntPtr attr = IntPtr.Zero;
                try
                {
                    info.GetTypeAttr(out attr); ComTypes.TYPEATTR value = (ComTypes.TYPEATTR)Marshal.PtrToStructure(attr, typeof(ComTypes.TYPEATTR));
                    // Counts outside 0–512 functions, 0–256 variables or 0–32 implemented types
                    // stop the walk before any descriptor is read.
                    if (value.cFuncs < 0 || value.cFuncs > 512 || value.cVars < 0 || value.cVars > 256 || value.cImplTypes < 0 || value.cImplTypes > 32) throw new System.NotSupportedException("registered type metadata exceeds fixture bounds");
                    Array functions = new Array();
                    for (int index = 0; index < value.cFuncs; index++)
                    {
                        IntPtr description = IntPtr.Zero;
                        try
                        {
                            info.GetFuncDesc(index, out description); ComTypes.FUNCDESC function = (ComTypes.FUNCDESC)Marshal.PtrToStructure(description, typeof(ComTypes.FUNCDESC));
                            if (function.cParams < 0 || function.cParams > 32) throw new System.NotSupportedException("registered member parameter count exceeds fixture bound");
                            // GetNames fills slot 0 with the member name and later slots with
                            // parameter names, so the buffer holds cParams + 1 entries and named
                            // tells how many are filled.
                            string[] names = new string[function.cParams + 1]; int named; info.GetNames(function.memid, names, names.Length, out named);
                            Object row = new Object();
                            row.Add("index", new Number(index, true, false)); row.Add("member_id", new Number(function.memid, true, false));
                            row.Add("name", SimpleTypeName(named > 0 ? names[0] : null)); row.Add("invoke_kind", new String(function.invkind.ToString()));
                            row.Add("function_kind", new String(function.funckind.ToString())); row.Add("calling_convention", new String(function.callconv.ToString()));
                            row.Add("function_flags", new Number(function.wFuncFlags, true, false)); row.Add("parameter_count", new Number(function.cParams, true, false));
                            row.Add("optional_parameter_count", new Number(function.cParamsOpt, true, false));
                            row.Add("return_type", SimpleTypeDescriptor(info, function.elemdescFunc.tdesc, 0));
                            Array parameters = new Array(); int elementSize = Marshal.SizeOf(typeof(ComTypes.ELEMDESC));
                            for (int parameter = 0; parameter < function.cParams; parameter++)
                            {
                                if (function.lprgelemdescParam == IntPtr.Zero) throw new System.NotSupportedException("registered parameter descriptor array missing");
                                // Parameter descriptors are a packed ELEMDESC array. Parameter 2
                                // is read at lprgelemdescParam + 2 × SizeOf(ELEMDESC), and the
                                // checked multiply throws OverflowException instead of wrapping.
                                ComTypes.ELEMDESC element = (ComTypes.ELEMDESC)Marshal.PtrToStructure(IntPtr.Add(function.lprgelemdescParam, checked(parameter * elementSize)), typeof(ComTypes.ELEMDESC));
                                Object parameterRow = new Object(); parameterRow.Add("index", new Number(parameter, true, false));
                                // A parameter gets a name only if GetNames returned one. With
                                // cParams 2 and named 2, parameter 0 uses names[1] and parameter 1
                                // gets null.
                                parameterRow.Add("name", SimpleTypeName(parameter + 1 < named ? names[parameter + 1] : null));
                                parameterRow.Add("type", SimpleTypeDescriptor(info, element.tdesc, 0)); parameterRow.Add("parameter_flags", new String(element.desc.paramdesc.wParamFlags.ToString()));
                                parameterRow.Add("has_default_descriptor", new Bool(element.desc.paramdesc.lpVarValue != IntPtr.Zero)); parameters.Add(parameterRow);
                            }
                            row.Add("parameters", parameters); functions.Add(row);
                        }
                        finally { if (description != IntPtr.Zero) info.ReleaseFuncDesc(description); }
                    }
                    result.Add("functions", functions);
                    Array variables = new Array();
                    for (int index = 0; index < value.cVars; index++)
                    {
                        IntPtr description = IntPtr.Zero;
                        try
                        {
                            info.GetVarDesc(index, out description); ComTypes.VARDESC variable = (ComTypes.VARDESC)Marshal.PtrToStructure(description, typeof(ComTypes.VARDESC));
                            // Only one name slot is read for a variable, because a variable's
                            // member id has no parameter names.
                            string[] names = new string[1]; int named; info.GetNames(variable.memid, names, 1, out named);
                            Object row = new Object(); row.Add("index", new Number(index, true, false)); row.Add("member_id", new Number(variable.memid, true, false));
                            row.Add("name", SimpleTypeName(named > 0 ? names[0] : null)); row.Add("variable_kind", new String(variable.varkind.ToString()));
                            row.Add("variable_flags", new Number(variable.wVarFlags, true, false)); row.Add("type", SimpleTypeDescriptor(info, variable.elemdescVar.tdesc, 0)); variables.Add(row);
                        }
                        finally { if (description != IntPtr.Zero) info.ReleaseVarDesc(description); }
                    }
                    result.Add("variables", variables);
                    Array implemented = new Array();
                    for (int index = 0; index < value.cImplTypes; index++)
                    {
                        // Each implemented interface is resolved from its reference handle to a
                        // full identity row, and its index and implementation flags are then added
                        // to that row.
                        int reference; info.GetRefTypeOfImplType(index, out reference); ComTypes.IMPLTYPEFLAGS flags; info.GetImplTypeFlags(index, out flags);
                        Object row = SimpleReferencedTypeIdentity(info, reference); row.Add("index", new Number(index, true, false)); row.Add("implementation_flags", new String(flags.ToString())); implemented.Add(row);
                    }
                    result.Add("implemented_types", implemented);
                    // For a dual interface, GetRefTypeOfImplType(-1) resolves the vtable side. A
                    // COMException there is stored as its eight-digit hex code and does not end
                    // the walk.
                    if ((value.wTypeFlags & ComTypes.TYPEFLAGS.TYPEFLAG_FDUAL) != 0) { try { int dual; info.GetRefTypeOfImplType(-1, out dual); result.Add("dual_vtable_type", SimpleReferencedTypeIdentity(info, dual)); } catch (COMException error) { result.Add("dual_vtable_type_error", new String("COMException0x" + error.ErrorCode.ToString("X8"))); } }
                }
                finally { if (attr != IntPtr.Zero) info.ReleaseTypeAttr(attr); }
            }
            catch (Exception error) when (error is COMException || error is InvalidCastException || error is ArgumentException || error is NotSupportedException || error is OverflowException) { result.Add("metadata_error", new String(error.GetType().Name + ": " + error.Message)); }
            finally
            {
                // Releases run in reverse order of acquisition: the type info, then the typed
                // wrapper, then the two raw pointers.
                if (info != null && Marshal.IsComObject(info)) Marshal.ReleaseComObject(info);
                if (managed != null && Marshal.IsComObject(managed)) Marshal.ReleaseComObject(managed);
                if (dispatch != IntPtr.Zero) Marshal.Release(dispatch); if (unknown != IntPtr.Zero) Marshal.Release(unknown);
            }
            return result;
        }
        /// <summary>
        /// Maps null to JSON null, and throws NotSupportedException for names over 4096 characters,
        /// which the caller's filtered catch records.
        /// </summary>
        private static JsonValue SimpleTypeName(string name)
        {
            if (name == null) return new Null();
            if (name.Length > 4096) throw new System.NotSupportedException("registered metadata string exceeds bound");
            return new String(name);
        }
        /// <summary>
        /// Summarises one ITypeInfo. GetDocumentation with -1 describes the type itself rather than
        /// a member. TYPEATTR is freed with ReleaseTypeAttr even when reading fails.
        /// </summary>
        private static Object SimpleTypeInfoIdentity(ComTypes.ITypeInfo info)
        {
            IntPtr attr = IntPtr.Zero;
            try
            {
                info.GetTypeAttr(out attr); ComTypes.TYPEATTR value = (ComTypes.TYPEATTR)Marshal.PtrToStructure(attr, typeof(ComTypes.TYPEATTR));
                string name, documentation, file; int help; info.GetDocumentation(-1, out name, out documentation, out help, out file);
                Object result = new Object(); result.Add("name", SimpleTypeName(name)); result.Add("guid", new String(value.guid.ToString()));
                result.Add("kind", new String(value.typekind.ToString())); result.Add("type_flags", new String(value.wTypeFlags.ToString()));
                result.Add("function_count", new Number(value.cFuncs, true, false)); result.Add("variable_count", new Number(value.cVars, true, false));
                result.Add("implemented_type_count", new Number(value.cImplTypes, true, false)); result.Add("major_version", new Number(value.wMajorVerNum, true, false)); result.Add("minor_version", new Number(value.wMinorVerNum, true, false));
                return result;
            }
            finally { if (attr != IntPtr.Zero) info.ReleaseTypeAttr(attr); }
        }
        private static Object SimpleReferencedTypeIdentity(ComTypes.ITypeInfo info, int reference)
        {
            // A null referenced type is treated as an error, and a resolved one is released after
            // its identity row is built.
            ComTypes.ITypeInfo referenced = null; try { info.GetRefTypeInfo(reference, out referenced); if (referenced == null) throw new System.NotSupportedException("registered referenced type unavailable"); return SimpleTypeInfoIdentity(referenced); }
            finally { if (referenced != null && Marshal.IsComObject(referenced)) Marshal.ReleaseComObject(referenced); }
        }
        /// <summary>
        /// Describes a TYPEDESC recursively. Pointer and safe-array entries nest their element
        /// type, and user-defined entries resolve the referenced type. Depth 0 to 8 is allowed, so
        /// at most nine levels are written before NotSupportedException.
        /// </summary>
        private static Object SimpleTypeDescriptor(ComTypes.ITypeInfo info, ComTypes.TYPEDESC descriptor, int depth)
        {
            if (depth > 8) throw new System.NotSupportedException("registered type descriptor recursion exceeds bound");
            // vt is read through ushort so the number and VarEnum name come from the unsigned
            // 16-bit code.
            int variant = (ushort)descriptor.vt; Object row = new Object(); row.Add("variant_type", new Number(variant, true, false)); row.Add("variant_name", new String(((VarEnum)variant).ToString()));
            if (variant == (int)VarEnum.VT_PTR || variant == (int)VarEnum.VT_SAFEARRAY)
            {
                // For VT_PTR and VT_SAFEARRAY, lpValue points to the nested TYPEDESC, and a zero
                // pointer is reported as missing metadata.
                if (descriptor.lpValue == IntPtr.Zero) throw new System.NotSupportedException("registered nested type descriptor missing");
                ComTypes.TYPEDESC element = (ComTypes.TYPEDESC)Marshal.PtrToStructure(descriptor.lpValue, typeof(ComTypes.TYPEDESC)); row.Add("element", SimpleTypeDescriptor(info, element, depth + 1));
            }
            else if (variant == (int)VarEnum.VT_USERDEFINED) row.Add("referenced_type", SimpleReferencedTypeIdentity(info, (int)descriptor.lpValue.ToInt64()));
            return row;
        }
        /// <summary>
        /// Runs named parameter lookups on the feature and the document and returns one row per
        /// lookup. A fourth lookup by full name is added only when an earlier result reports a
        /// FullName containing the owner's name.
        /// </summary>
        private static Array SimpleKnownParameterQueries(IModelDoc2 doc, IFeature owner, string identifier, Object snapshot)
        {
            // The document-level lookup uses identifier@owner, for example D1 with owner Hole1
            // gives D1@Hole1.
            Array rows = new Array(); string qualified = identifier + "@" + owner.Name; string observedFullName = null;
            Probe("IFeature.Parameter", identifier, () => owner.Parameter(identifier));
            Probe("IFeature.IParameter", identifier, () => owner.IParameter(identifier));
            Probe("IModelDoc2.Parameter", qualified, () => doc.Parameter(qualified));
            // observedFullName is set only inside Probe, so this line depends on the three lookups
            // above running first.
            if (observedFullName != null) Probe("IModelDoc2.Parameter_observed_full_name", observedFullName, () => doc.Parameter(observedFullName));
            return rows;
            // Adds a row for every attempt, found or failed. Each non-null value is released as a
            // COM object after it is described.
            void Probe(string surface, string argument, Func<object> operation)
            {
                Object row = new Object(); row.Add("surface", new String(surface)); row.Add("identifier", new String(argument));
                // observedFullName and observed_full_name are set before SimpleDispatchValue runs.
                // If that mapping throws, the row keeps managed_type and observed_full_name and
                // gets the exception status instead of found.
                try { object value = operation(); try { if (value == null) row.Add("value", new Null()); else { row.Add("managed_type", new String(value.GetType().FullName)); string full = TryPropertyString(value, "FullName"); if (!string.IsNullOrEmpty(full) && full.IndexOf(owner.Name, StringComparison.Ordinal) >= 0) observedFullName = full; row.Add("observed_full_name", Snapshot(full)); row.Add("value", SimpleDispatchValue(value)); } row.Add("status", new String("found")); } finally { if (value != null && Marshal.IsComObject(value)) Marshal.ReleaseComObject(value); } }
                catch (Exception error) { byte[] bytes = Encoding.UTF8.GetBytes(Marshal.GetExceptionPointers() == IntPtr.Zero ? "managed exception unavailable" : "managed-exception"); row.Add("status", new String("managed_exception_unwrapped")); row.Add("message_utf8", new Array(bytes.Select(value => (JsonValue)new Number(value, true, false)))); }
                rows.Add(row);
            }
        }
        /// <summary>
        /// Formats an HRESULT as 0x plus eight uppercase hex digits of its bit pattern, for example
        /// -1 becomes 0xFFFFFFFF.
        /// </summary>
        private static string SimpleDispatchHresult(int code) { return "0x" + code.ToString("X8"); }
        /// <summary>
        /// Returns 32 zeroed bytes of COM task memory. The caller owns the block and frees it with
        /// Marshal.FreeCoTaskMem.
        /// </summary>
        private static IntPtr SimpleDispatchVariant() { IntPtr pointer = Marshal.AllocCoTaskMem(32); for (int index = 0; index < 32; index++) Marshal.WriteByte(pointer, index, 0); return pointer; }
        /// <summary>
        /// Maps a returned value to JSON: null gives null, DBNull gives the text VT_NULL, bools and
        /// numbers map by type, and strings are cut to their first 2048 characters. Any other type,
        /// such as long or byte, throws NotSupportedException.
        /// </summary>
        private static JsonValue SimpleDispatchValue(object value)
        {
            if (value == null) return new Null();
            if (value is DBNull) return new String("VT_NULL");
            if (value is bool) { bool boolean = (bool)value; return new Bool(boolean); }
            // Both float and double go through SimpleInterfaceNumber, while int, short and uint
            // become Number values directly.
            if (value is double) { double number = (double)value; return SimpleInterfaceNumber(number); }
            if (value is float) { float number = (float)value; return SimpleInterfaceNumber(number); }
            if (value is int) { int number = (int)value; return new Number(number, true, false); }
            if (value is short) { short number = (short)value; return new Number(number, true, false); }
            if (value is uint) { uint number = (uint)value; return new Number(number, true, false); }
            string text = value as string;
            if (text != null) return new String(text.Length <= 2048 ? text : text.Substring(0, 2048));
            throw new System.NotSupportedException("published getter returned unsupported managed VARIANT type " + value.GetType().FullName);
        }
    }
}
