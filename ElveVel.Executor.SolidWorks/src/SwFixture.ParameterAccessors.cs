/*
 * Builds one JSON evidence row per parameter lookup, so that different ways of reaching the same
 * dimension can be compared side by side. RecordAccessor runs a supplied reader and, if it yields
 * an IDimension, records its full name, values, owner and persistent-reference round trips. It
 * also lists the snapshot's displayed dimensions that share that full name. The four accessor
 * methods at the end each match the Func<object> shape RecordAccessor takes. They reach the
 * parameter through the owner or the document, by qualified name or by the first full name
 * observed. The two COM interfaces declare dispatch method slots with PreserveSig, so failures
 * come back as HRESULT integers instead of exceptions.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using ElveVel.Executor.Core;
using Marshal = System.Runtime.InteropServices.Marshal;

namespace ElveVel.Executor.SolidWorks
{
    public static partial class SwFixture
    {
        /// <summary>
        /// Declares all four dispatch slots in their vtable order; with PreserveSig each returns
        /// its HRESULT as an int.
        /// </summary>
        [ComImport, Guid("00020400-0000-0000-C000-000000000046"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ISimplePublishedDispatch
        {
            [PreserveSig]
            int GetTypeInfoCount(out uint count);

            [PreserveSig]
            int GetTypeInfo(uint index, uint locale, out ITypeInfo info);

            [PreserveSig]
            int GetIDsOfNames(
                ref Guid iid,
                [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr,
                    SizeParamIndex = 2)] string[] names,
                uint count,
                uint locale,
                [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)]
                int[] ids);

            [PreserveSig]
            int Invoke(
                int id,
                ref Guid iid,
                uint locale,
                ushort flags,
                ref System.Runtime.InteropServices.ComTypes.DISPPARAMS parameters,
                IntPtr result,
                ref System.Runtime.InteropServices.ComTypes.EXCEPINFO exception,
                out uint argumentError);
        }

        /// <summary>
        /// Uses the same interface id as the declaration above but declares only the first two
        /// slots, with the locale taken as a signed int.
        /// </summary>
        [ComImport, Guid("00020400-0000-0000-C000-000000000046"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ISimpleProbeDispatchMetadata
        {
            [PreserveSig]
            int GetTypeInfoCount(out uint count);

            [PreserveSig]
            int GetTypeInfo(uint index, int lcid, out ITypeInfo info);
        }

        private sealed partial class DisplayProbeContext
        {
            /// <summary>
            /// Appends the row before reading, so a lookup that throws still leaves a row carrying
            /// its error fields; exceptions other than the three caught types propagate, but the
            /// finally block still runs.
            /// </summary>
            internal void RecordAccessor(string accessor, string target, Func<object> read)
            {
                var row = new JsonValue.Object();
                rows.Add(row);
                row.Add("accessor", new JsonValue.String(accessor));
                row.Add("target", new JsonValue.String(target));
                object value = null;
                try
                {
                    value = read();
                    row.Add("returned_object", new JsonValue.Bool(value != null));
                    row.Add("is_dimension", new JsonValue.Bool(value is IDimension));
                    var dimension = value as IDimension;
                    // A non-dimension result keeps only the two flags, and the finally block still
                    // releases it.
                    if (dimension == null) return;

                    string full = dimension.FullName;
                    // Only the first non-null full name recorded by this context is kept;
                    // DocumentShortParameter depends on it.
                    if (observedFullName == null) observedFullName = full;
                    row.Add("full_name", new JsonValue.String(full));
                    Probe(row, "parameter_type",
                        () => new JsonValue.Number((double)dimension.GetType(), true));
                    Probe(row, "value_si",
                        () => SimpleInterfaceNumber(dimension.SystemValue));
                    Probe(row, "read_only",
                        () => new JsonValue.Bool(dimension.ReadOnly));
                    Probe(row, "driven_state",
                        () => new JsonValue.Number((double)dimension.DrivenState, true));
                    Probe(row, "design_table_dimension",
                        () => new JsonValue.Bool(dimension.IsDesignTableDimension()));
                    Probe(row, "active_configuration_values_si",
                        () => SimpleInteriorNumbers(SwCom.Dbls(
                            dimension.GetSystemValue3((int)swInConfigurationOpts_e.swThisConfiguration, null))));
                    Probe(row, "feature_owner_reference",
                        () => InspectionEvidence.PersistentReference(
                            doc.Extension.GetPersistReference3(dimension.GetFeatureOwner())));
                    // True only when the owner resolved from the dimension has the same persistent
                    // ID as this context's owner.
                    Probe(row, "feature_owner_is_exact_owner",
                        () => {
                            var resolved = dimension.GetFeatureOwner();
                            return new JsonValue.Bool(resolved != null && doc.Extension.IsSamePersistentID(
                                doc.Extension.GetPersistReference3(owner),
                                doc.Extension.GetPersistReference3(resolved)) == 1);
                        });
                    // An empty or non-byte-array reference becomes a NotSupportedException.
                    Probe(row, "dimension_reference", () => {
                        object native = doc.Extension.GetPersistReference3(dimension);
                        var bytes = native as byte[];
                        if (bytes == null || bytes.Length == 0)
                            throw new NotSupportedException(
                                "native dimension persistent reference unavailable");
                        return InspectionEvidence.PersistentReference(bytes);
                    });
                    Probe(row, "dimension_reference_roundtrip", () =>
                    {
                        object native = doc.Extension.GetPersistReference3(dimension);
                        var bytes = native as byte[];
                        if (bytes == null || bytes.Length == 0)
                            throw new NotSupportedException(
                                "native dimension persistent reference unavailable");

                        int errors;
                        object resolved = doc.Extension.GetObjectByPersistReference3(bytes,
                            out errors);
                        // Short-circuits: the reference must resolve without error, to an
                        // IDimension with the same full name, whose own reference is the same
                        // persistent ID as the bytes used.
                        bool same = errors == (int)swPersistReferencedObjectStates_e
                            .swPersistReferencedObject_Ok &&
                            resolved is IDimension candidate &&
                            candidate.FullName == full &&
                            doc.Extension.IsSamePersistentID(
                                bytes,
                                doc.Extension.GetPersistReference3(resolved)) == 1;
                        return new JsonValue.Bool(same);
                    });

                    var matches = new JsonValue.Array();
                    // A snapshot whose dimensions entry is not an array throws
                    // InvalidCastException, which the catch below records on this row.
                    foreach (JsonValue candidate in ((JsonValue.Array)
                             snapshot.Get("dimensions")).Items)
                    {
                        var displayed = candidate as JsonValue.Object;
                        if (displayed != null && displayed.Get("dimension_name")
                            .AsString() == full) matches.Add(displayed);
                    }
                    row.Add("enumerated_display_matches", matches);
                }
                catch (Exception e) when (e is COMException ||
                                          e is NotSupportedException ||
                                          e is InvalidCastException)
                {
                    // Records the exception type and message; for a COMException the code is added
                    // in hex, for example ErrorCode -1 gives 0xFFFFFFFF.
                    row.Add("error", new JsonValue.String(e.GetType().Name + ": " + e.Message));
                    var com = e as COMException;
                    if (com != null) row.Add("hresult", new JsonValue.String(
                        "0x" + com.ErrorCode.ToString("X8")));
                }
                finally
                {
                    // Releases the runtime wrapper of whatever the reader returned, including the
                    // dimension used by every probe above, which have all finished by this point.
                    if (value != null && Marshal.IsComObject(value))
                        Marshal.ReleaseComObject(value);
                }
            }

            internal object LateParameter() { return owner.Parameter(identifier); }
            internal object TypedParameter() { return owner.IParameter(identifier); }
            internal object DocumentParameter() { return doc.Parameter(qualified); }
            /// <summary>
            /// Passes null to doc.Parameter until a RecordAccessor call has captured a full name.
            /// </summary>
            internal object DocumentShortParameter() { return doc.Parameter(observedFullName); }
        }
    }
}
