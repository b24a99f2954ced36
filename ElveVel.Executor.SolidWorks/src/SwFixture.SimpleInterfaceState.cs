/*
 * Builds a JSON snapshot of one SketchHole feature in an open SolidWorks document.
 * SimpleInterfaceOwner finds the feature, either by resolving a stored persistent reference or by
 * walking the whole feature tree for the only SketchHole. SimpleInterfaceState records the active
 * configuration, dimensions, equations and, outside the access-selections window, volume, solid
 * count and rebuild errors. It then collects several "carrier" objects for the feature and asks
 * SimpleInterfaceCarrier to QueryInterface each one for four feature-data interfaces. Each
 * successful query goes to SimpleInterfaceReadValues, and every pair of carriers is compared by
 * IUnknown identity. Every COM reference the code acquires is released in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    public static partial class SwFixture
    {
        /// <summary>
        /// Returns the hole feature that the snapshot describes. When expected bytes are given, it
        /// resolves them and accepts the result only if resolution reports Ok, the object is a
        /// SketchHole, and its own reference maps back to the same persistent ID. When expected is
        /// null, it takes a census of the tree and requires exactly one SketchHole.
        /// </summary>
        private static IFeature SimpleInterfaceOwner(IModelDoc2 doc, byte[] expected)
        {
            if (expected != null)
            {
                int code;
                var owner = doc.Extension.GetObjectByPersistReference3(
                    expected, out code) as IFeature;
                // The checks short-circuit in order, so GetTypeName2 and the ID comparison run
                // only on a non-null owner. Only a return of 1 from IsSamePersistentID counts as a
                // match.
                if (code != (int)swPersistReferencedObjectStates_e.swPersistReferencedObject_Ok
                    || owner == null || owner.GetTypeName2() != "SketchHole"
                    || doc.Extension.IsSamePersistentID(expected,
                        doc.Extension.GetPersistReference3(owner)) != 1)
                {
                    throw new SwExportFailure("native_step",
                        "original Simple Feature identity does not resolve after reopen");
                }
                return owner;
            }
            // Features are keyed by the Base64 text of their persistent-reference bytes. Ordinal
            // comparison makes two features equal only when their bytes are identical.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var found = new List<IFeature>();
            // The delegate is declared as null first so that its body can call walk recursively
            // for sub-features.
            Action<IFeature> walk = null;
            walk = delegate(IFeature feature)
            {
                var bytes = doc.Extension.GetPersistReference3(feature) as byte[];
                // A feature with no readable reference aborts the whole census instead of being
                // skipped, so an unidentifiable feature can never hide a second SketchHole.
                if (bytes == null || bytes.Length == 0)
                {
                    throw new SwExportFailure("native_step",
                        "Simple feature census identity unavailable");
                }
                var key = Convert.ToBase64String(bytes);
                // A feature that was already visited returns at once. A feature reachable twice is
                // therefore neither counted twice nor descended into again, which also stops any
                // cycle.
                if (!seen.Add(key)) return;
                // This bounds the number of distinct features across the whole walk. The check
                // runs after the add, so the 10,001st unique key throws.
                if (seen.Count > 10000)
                {
                    throw new SwExportFailure("native_step",
                        "Simple feature census exceeds bound");
                }
                if (feature.GetTypeName2() == "SketchHole") found.Add(feature);
                // The counter is per parent and limits direct children only. The 257th child of
                // one feature throws, while depth is limited only by the global distinct-feature
                // bound.
                var children = 0;
                var child = feature.GetFirstSubFeature() as IFeature;
                while (child != null)
                {
                    if (++children > 256)
                    {
                        throw new SwExportFailure("native_step",
                            "Simple child census exceeds bound");
                    }
                    walk(child);
                    child = child.GetNextSubFeature() as IFeature;
                }
            };
            // Top-level features are counted separately from the distinct-key set. A tree with
            // more than 10,000 top-level entries fails here even if sub-features were already
            // seen.
            var top = 0;
            var current = doc.FirstFeature() as IFeature;
            while (current != null)
            {
                if (++top > 10000)
                {
                    throw new SwExportFailure("native_step",
                        "Simple tree exceeds bound");
                }
                walk(current);
                current = current.GetNextFeature() as IFeature;
            }
            // Zero holes or two or more holes are reported as a precondition failure rather than a
            // native_step failure, so callers can tell a wrong fixture from a failing API.
            if (found.Count != 1)
            {
                throw new SwExportFailure("precondition",
                    "Simple interface fixture requires exactly one actual SketchHole");
            }
            return found[0];
        }
        /// <summary>
        /// Produces one state row for owner. `inside` means the call happens while access
        /// selections are held: it skips the measurements and lets heldAccess be added as a
        /// carrier. typeInfo requests registered type info for every carrier, and lateDispatch adds
        /// a published dispatch probe to three of them.
        /// </summary>
        private static JsonValue.Object SimpleInterfaceState(
            IModelDoc2 doc,
            IFeature owner,
            bool inside,
            object heldAccess,
            bool typeInfo,
            bool lateDispatch = false)
        {
            var row = new JsonValue.Object();
            row.Add("inside_access_selections", new JsonValue.Bool(inside));
            row.Add("configuration", new JsonValue.String(
                ((IConfiguration)doc.ConfigurationManager.ActiveConfiguration).Name));
            row.Add("owner_reference", InspectionEvidence.PersistentReference(
                doc.Extension.GetPersistReference3(owner)));
            row.Add("feature_type", new JsonValue.String(owner.GetTypeName2()));
            var dimensions = new JsonValue.Array();
            // Dimensions are read from the owner first and then from its direct sub-features only,
            // with no recursion. At most 256 sub-features are read.
            var featureOwners = new List<IFeature> { owner };
            var childCount = 0;
            var child = owner.GetFirstSubFeature() as IFeature;
            while (child != null)
            {
                if (++childCount > 256)
                {
                    throw new SwExportFailure("native_step",
                        "Simple DIM child census exceeds bound");
                }
                featureOwners.Add(child);
                child = child.GetNextSubFeature() as IFeature;
            }
            foreach (var featureOwner in featureOwners)
            {
                // The name set is rebuilt for each feature owner. The same FullName under two
                // different owners is accepted, but a repeat under one owner throws.
                var names = new HashSet<string>(StringComparer.Ordinal);
                var displayCount = 0;
                var display = featureOwner.GetFirstDisplayDimension() as IDisplayDimension;
                while (display != null)
                {
                    if (++displayCount > 128)
                    {
                        throw new SwExportFailure("native_step",
                            "Simple DIM display census exceeds bound");
                    }
                    // A display dimension that yields no IDimension fails the same way as a
                    // duplicate name, so every entry in the output array has a readable dimension
                    // behind it.
                    var dimension = display.GetDimension2(0) as IDimension;
                    if (dimension == null || !names.Add(dimension.FullName))
                    {
                        throw new SwExportFailure("native_step",
                            "Simple DIM census repeats/unreadable");
                    }
                    var value = new JsonValue.Object();
                    value.Add("owner_reference", InspectionEvidence.PersistentReference(
                        doc.Extension.GetPersistReference3(featureOwner)));
                    value.Add("dimension_name", new JsonValue.String(dimension.FullName));
                    value.Add("parameter_type", new JsonValue.Number(
                        dimension.GetType(), true, false));
                    value.Add("display_type", new JsonValue.Number(display.Type2, true, false));
                    // SimpleInterfaceNumber throws NotSupportedException for a non-finite value.
                    // Nothing in this method catches it, so one NaN dimension aborts the whole
                    // row.
                    value.Add("value_si", SimpleInterfaceNumber(dimension.SystemValue));
                    value.Add("driven_state", new JsonValue.Number(dimension.DrivenState, true, false));
                    dimensions.Add(value);
                    // Iteration advances by passing the current display back to the owning
                    // feature, not by asking the display for its successor.
                    display = featureOwner.GetNextDisplayDimension(display) as IDisplayDimension;
                }
            }
            row.Add("dimensions", dimensions);
            var equations = new JsonValue.Array();
            var manager = doc.GetEquationMgr() as IEquationMgr;
            if (manager == null)
            {
                throw new SwExportFailure("native_step",
                    "Simple equation manager unavailable");
            }
            // A negative count or one above 512 is treated as an API failure before anything is
            // indexed.
            var equationCount = manager.GetCount();
            if (equationCount < 0 || equationCount > 512)
            {
                throw new SwExportFailure("native_step",
                    "Simple equation census exceeds bound");
            }
            // The disabled flags are fetched once and indexed by equation position. The loop below
            // assumes the result has at least equationCount entries.
            var disabled = SwEquationStates.ReadDisabled(manager);
            for (var equation = 0; equation < equationCount; equation += 1)
            {
                var value = new JsonValue.Object();
                value.Add("index", new JsonValue.Number(equation, true, false));
                value.Add("text", new JsonValue.String(manager.get_Equation(equation)));
                value.Add("disabled", new JsonValue.Bool(disabled[equation]));
                value.Add("global_variable", new JsonValue.Bool(
                    manager.get_GlobalVariable(equation)));
                value.Add("value", SimpleInterfaceNumber(manager.get_Value(equation)));
                equations.Add(value);
            }
            row.Add("equations", equations);
            // Geometry evidence is taken only outside the access-selections window. A row with
            // inside = true has no volume_mm3, solid_count or whats_wrong_count keys.
            if (!inside)
            {
                // The measurer is built with null and a delegate that ignores its string argument,
                // and it is used once for this document.
                var measured = new SwMeasure(null, delegate(string _) { })
                    .Measure(doc);
                row.Add("volume_mm3", SimpleInterfaceNumber(measured.VolumeMm3));
                row.Add("solid_count", new JsonValue.Number(measured.SolidCount, true, false));
                row.Add("whats_wrong_count", new JsonValue.Number(
                    doc.Extension.GetWhatsWrongCount(), true, false));
            }
            // Each entry pairs a label with the object that label's route returned. A null object
            // means the route failed or returned nothing.
            var carriers = new List<Tuple<string, object>>();
            // Runs one factory. COM, cast and not-supported exceptions are swallowed, and the
            // label is still recorded with a null object, so the output shows it as unavailable
            // instead of leaving it out. Any other exception propagates.
            Action<string, Func<object>> add = delegate(string name, Func<object> create)
            {
                object value = null;
                try { value = create(); }
                catch (Exception error)
                {
                    if (!(error is COMException) && !(error is InvalidCastException)
                        && !(error is NotSupportedException))
                    {
                        throw;
                    }
                }
                carriers.Add(Tuple.Create(name, value));
            };
            add("GetDefinition", delegate
            {
                object value = owner.GetDefinition();
                return value;
            });
            add("IGetDefinition", delegate { return owner.IGetDefinition(); });
            add("GetSpecificFeature2", delegate { return owner.GetSpecificFeature2(); });
            // The feature itself is a carrier too, so identity pairs can show whether a definition
            // object is the same COM object as the feature.
            carriers.Add(Tuple.Create<string, object>("Feature", owner));
            // heldAccess comes from the caller and is recorded only inside the window. Outside it,
            // the row never mentions AccessSelectionsOwner.
            if (inside && heldAccess != null)
            {
                carriers.Add(Tuple.Create<string, object>(
                    "AccessSelectionsOwner", heldAccess));
            }
            var rows = new JsonValue.Array();
            var identityPairs = new JsonValue.Array();
            try
            {
                foreach (var carrier in carriers)
                {
                    // Type info is always requested for AccessSelectionsOwner, whatever the
                    // typeInfo argument says.
                    var value = SimpleInterfaceCarrier(
                        carrier.Item1,
                        carrier.Item2,
                        inside,
                        typeInfo || carrier.Item1 == "AccessSelectionsOwner");
                    // The dispatch probe runs only for the two definition routes and the held
                    // access object, and only when the object is non-null.
                    if (lateDispatch && carrier.Item2 != null
                        && (carrier.Item1 == "GetDefinition"
                        || carrier.Item1 == "IGetDefinition"
                        || carrier.Item1 == "AccessSelectionsOwner"))
                    {
                        value.Add("published_dispatch_probe",
                            SimplePublishedDispatchProbe(carrier.Item2));
                    }
                    rows.Add(value);
                }
                // Visits each unordered pair once. With five non-null carriers this gives 10
                // pairs, and any pair containing a null is skipped. COM identity rules make
                // IUnknown pointers equal exactly when both wrappers refer to the same object.
                for (var left = 0; left < carriers.Count; left += 1)
                {
                    for (var right = left + 1; right < carriers.Count; right += 1)
                    {
                        if (carriers[left].Item2 == null || carriers[right].Item2 == null)
                        {
                            continue;
                        }
                        var leftIu = IntPtr.Zero;
                        var rightIu = IntPtr.Zero;
                        // GetIUnknownForObject adds a reference each time it is called. The
                        // finally releases whichever pointers were obtained, even if the second
                        // call throws.
                        try
                        {
                            leftIu = Marshal.GetIUnknownForObject(carriers[left].Item2);
                            rightIu = Marshal.GetIUnknownForObject(carriers[right].Item2);
                            var identity = new JsonValue.Object();
                            identity.Add("first", new JsonValue.String(carriers[left].Item1));
                            identity.Add("second", new JsonValue.String(carriers[right].Item1));
                            identity.Add("same_iunknown", new JsonValue.Bool(leftIu == rightIu));
                            identityPairs.Add(identity);
                        }
                        finally
                        {
                            if (leftIu != IntPtr.Zero) Marshal.Release(leftIu);
                            if (rightIu != IntPtr.Zero) Marshal.Release(rightIu);
                        }
                    }
                }
            }
            finally
            {
                // Runs even when carrier inspection throws. Only the three objects created by the
                // add routes are released. Feature and AccessSelectionsOwner were supplied by the
                // caller and are left for it to release.
                foreach (var carrier in carriers.Where(
                    delegate(Tuple<string, object> candidate)
                    {
                        return candidate.Item1 != "Feature"
                            && candidate.Item1 != "AccessSelectionsOwner"
                            && candidate.Item2 != null
                            && Marshal.IsComObject(candidate.Item2);
                    }))
                {
                    Marshal.ReleaseComObject(carrier.Item2);
                }
            }
            row.Add("carriers", rows);
            row.Add("carrier_identity_pairs", identityPairs);
            return row;
        }
        /// <summary>
        /// Rejects NaN and infinities with NotSupportedException. The read wrapper in
        /// SimpleInterfaceReadValues lists that exception type, so there a non-finite getter
        /// becomes a recorded error instead of a failure.
        /// </summary>
        private static JsonValue.Number SimpleInterfaceNumber(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                throw new NotSupportedException(
                    "native Simple interface number nonfinite");
            }
            return new JsonValue.Number(value, false, true);
        }
        /// <summary>
        /// A null carrier yields only its name and available = false. Otherwise it records optional
        /// registered type info, then tries the four interfaces in a fixed order and records one
        /// query object per interface.
        /// </summary>
        private static JsonValue.Object SimpleInterfaceCarrier(
            string name, object carrier, bool inside, bool typeInfo)
        {
            var value = new JsonValue.Object();
            value.Add("carrier", new JsonValue.String(name));
            value.Add("available", new JsonValue.Bool(carrier != null));
            if (carrier == null) return value;
            value.Add("registered_type_info_requested", new JsonValue.Bool(typeInfo));
            if (typeInfo)
            {
                value.Add("registered_type_info", SimpleRegisteredTypeInfo(carrier));
            }
            var queries = new JsonValue.Array();
            var pointer = IntPtr.Zero;
            try
            {
                // One IUnknown pointer serves all four queries and is released in the outer
                // finally.
                pointer = Marshal.GetIUnknownForObject(carrier);
                foreach (var type in new[]
                {
                    typeof(ISimpleHoleFeatureData),
                    typeof(ISimpleHoleFeatureData2),
                    typeof(IExtrudeFeatureData),
                    typeof(IExtrudeFeatureData2)
                })
                {
                    var query = new JsonValue.Object();
                    // The query object is added to the array before any COM call, so a failed or
                    // skipped interface still appears with whatever fields were set.
                    queries.Add(query);
                    query.Add("interface", new JsonValue.String(type.Name));
                    query.Add("iid", new JsonValue.String(type.GUID.ToString()));
                    var interfacePointer = IntPtr.Zero;
                    object typed = null;
                    try
                    {
                        var guid = type.GUID;
                        // The HRESULT is written as eight hex digits. A nonzero result or a null
                        // pointer marks the query as failed and moves on. The continue still runs
                        // the inner finally.
                        var hr = Marshal.QueryInterface(
                            pointer, ref guid, out interfacePointer);
                        query.Add("query_hresult", new JsonValue.String(
                            "0x" + hr.ToString("X8")));
                        query.Add("query_succeeded", new JsonValue.Bool(
                            hr == 0 && interfacePointer != IntPtr.Zero));
                        if (hr != 0 || interfacePointer == IntPtr.Zero) continue;
                        // Wraps the raw interface pointer in a runtime wrapper of the requested
                        // type. A wrapper that is not an instance of that type is recorded as
                        // unavailable and skipped.
                        typed = Marshal.GetTypedObjectForIUnknown(
                            interfacePointer, type);
                        query.Add("typed_interface_available",
                            new JsonValue.Bool(type.IsInstanceOfType(typed)));
                        if (!type.IsInstanceOfType(typed)) continue;
                        var values = new JsonValue.Object();
                        query.Add("values", values);
                        SimpleInterfaceReadValues(
                            typed, type, values, inside);
                    }
                    catch (Exception error)
                    {
                        if (!(error is COMException) && !(error is InvalidCastException)
                            && !(error is ArgumentException)
                            && !(error is NotSupportedException)) throw;
                        query.Add("error", new JsonValue.String(
                            error.GetType().Name + ": " + error.Message));
                    }
                    finally
                    {
                        // The typed wrapper and the raw QueryInterface pointer are released
                        // separately, because each holds its own reference to the object.
                        if (typed != null && Marshal.IsComObject(typed))
                        {
                            Marshal.ReleaseComObject(typed);
                        }
                        if (interfacePointer != IntPtr.Zero) Marshal.Release(interfacePointer);
                    }
                }
            }
            finally
            {
                if (pointer != IntPtr.Zero) Marshal.Release(pointer);
            }
            value.Add("queries", queries);
            return value;
        }
        private static void SimpleInterfaceReadValues(
            object value, Type type, JsonValue.Object row, bool inside)
        {
            // Adds one field to the row by running its getter. On a tolerated exception the field
            // is left out and a {field, error} entry is appended to getter_errors, an array
            // created on the first failure only.
            Action<string, Func<JsonValue>> read = delegate(
                string name, Func<JsonValue> getter)
            {
                try
                {
                    row.Add(name, getter());
                }
                catch (Exception error)
                {
                    if (!(error is COMException) && !(error is InvalidCastException)
                        && !(error is NotSupportedException)) throw;
                    var item = new JsonValue.Object();
                    item.Add("field", new JsonValue.String(name));
                    item.Add("error", new JsonValue.String(
                        error.GetType().Name + ": " + error.Message));
                    JsonValue existing;
                    if (!row.TryGet("getter_errors", out existing))
                    {
                        existing = new JsonValue.Array();
                        row.Add("getter_errors", existing);
                    }
                    ((JsonValue.Array)existing).Add(item);
                }
            };
            // Branches are chosen by exact type equality, matching the four types
            // SimpleInterfaceCarrier queries. The version-2 hole branch reads every field of the
            // version-1 branch plus scope, selection, propagation and body-count fields.
            if (type == typeof(ISimpleHoleFeatureData2))
            {
                var data = (ISimpleHoleFeatureData2)value;
                read("Type", delegate { return SimpleInterfaceNumber(data.Type); });
                read("Diameter", delegate
                    { return SimpleInterfaceNumber(data.Diameter); });
                read("Depth", delegate { return SimpleInterfaceNumber(data.Depth); });
                read("ReverseDirection", delegate
                    { return new JsonValue.Bool(data.ReverseDirection); });
                read("DraftWhileExtruding", delegate
                    { return new JsonValue.Bool(data.DraftWhileExtruding); });
                read("DraftOutward", delegate
                    { return new JsonValue.Bool(data.DraftOutward); });
                read("DraftAngle", delegate
                    { return SimpleInterfaceNumber(data.DraftAngle); });
                read("ReverseOffset", delegate
                    { return new JsonValue.Bool(data.ReverseOffset); });
                read("SurfaceOffset", delegate
                    { return SimpleInterfaceNumber(data.SurfaceOffset); });
                read("TranslateSurface", delegate
                    { return new JsonValue.Bool(data.TranslateSurface); });
                read("FeatureScope", delegate
                    { return new JsonValue.Bool(data.FeatureScope); });
                read("AutoSelect", delegate
                    { return new JsonValue.Bool(data.AutoSelect); });
                read("AssemblyFeatureScope", delegate
                    { return new JsonValue.Bool(data.AssemblyFeatureScope); });
                read("AutoSelectComponents", delegate
                    { return new JsonValue.Bool(data.AutoSelectComponents); });
                read("PropagateFeatureToParts", delegate
                    { return new JsonValue.Bool(data.PropagateFeatureToParts); });
                read("FeatureScopeBodiesCount", delegate
                    { return SimpleInterfaceNumber(data.GetFeatureScopeBodiesCount()); });
                return;
            }
            if (type == typeof(ISimpleHoleFeatureData))
            {
                var data = (ISimpleHoleFeatureData)value;
                read("Type", delegate { return SimpleInterfaceNumber(data.Type); });
                read("Diameter", delegate
                    { return SimpleInterfaceNumber(data.Diameter); });
                read("Depth", delegate { return SimpleInterfaceNumber(data.Depth); });
                read("ReverseDirection", delegate
                    { return new JsonValue.Bool(data.ReverseDirection); });
                read("DraftWhileExtruding", delegate
                    { return new JsonValue.Bool(data.DraftWhileExtruding); });
                read("DraftOutward", delegate
                    { return new JsonValue.Bool(data.DraftOutward); });
                read("DraftAngle", delegate
                    { return SimpleInterfaceNumber(data.DraftAngle); });
                read("ReverseOffset", delegate
                    { return new JsonValue.Bool(data.ReverseOffset); });
                read("SurfaceOffset", delegate
                    { return SimpleInterfaceNumber(data.SurfaceOffset); });
                return;
            }
            if (type == typeof(IExtrudeFeatureData2))
            {
                var data = (IExtrudeFeatureData2)value;
                read("BothDirections", delegate
                    { return new JsonValue.Bool(data.BothDirections); });
                read("FlipSideToCut", delegate
                    { return new JsonValue.Bool(data.FlipSideToCut); });
                read("ReverseDirection", delegate
                    { return new JsonValue.Bool(data.ReverseDirection); });
                // Direction true maps to suffix 1 and false to suffix 2. For example,
                // GetDepth(false) is stored as Depth2. The getters run right away inside read, so
                // each delegate sees its own loop value.
                foreach (var forward in new[] { true, false })
                {
                    var suffix = forward ? "1" : "2";
                    read("EndCondition" + suffix, delegate
                        { return SimpleInterfaceNumber(data.GetEndCondition(forward)); });
                    read("Depth" + suffix, delegate
                        { return SimpleInterfaceNumber(data.GetDepth(forward)); });
                    read("DraftEnabled" + suffix, delegate
                        { return new JsonValue.Bool(data.GetDraftWhileExtruding(forward)); });
                    read("DraftOutward" + suffix, delegate
                        { return new JsonValue.Bool(data.GetDraftOutward(forward)); });
                    read("DraftAngle" + suffix, delegate
                        { return SimpleInterfaceNumber(data.GetDraftAngle(forward)); });
                    read("ReverseOffset" + suffix, delegate
                        { return new JsonValue.Bool(data.GetReverseOffset(forward)); });
                    read("TranslateSurface" + suffix, delegate
                        { return new JsonValue.Bool(data.GetTranslateSurface(forward)); });
                }
                return;
            }
            // The version-1 extrude branch reads the same fields as version 2 except ReverseOffset
            // and TranslateSurface, for both directions.
            if (type == typeof(IExtrudeFeatureData))
            {
                var data = (IExtrudeFeatureData)value;
                read("BothDirections", delegate
                    { return new JsonValue.Bool(data.BothDirections); });
                read("FlipSideToCut", delegate
                    { return new JsonValue.Bool(data.FlipSideToCut); });
                read("ReverseDirection", delegate
                    { return new JsonValue.Bool(data.ReverseDirection); });
                foreach (var forward in new[] { true, false })
                {
                    var suffix = forward ? "1" : "2";
                    read("EndCondition" + suffix, delegate
                        { return SimpleInterfaceNumber(data.GetEndCondition(forward)); });
                    read("Depth" + suffix, delegate
                        { return SimpleInterfaceNumber(data.GetDepth(forward)); });
                    read("DraftEnabled" + suffix, delegate
                        { return new JsonValue.Bool(data.GetDraftWhileExtruding(forward)); });
                    read("DraftOutward" + suffix, delegate
                        { return new JsonValue.Bool(data.GetDraftOutward(forward)); });
                    read("DraftAngle" + suffix, delegate
                        { return SimpleInterfaceNumber(data.GetDraftAngle(forward)); });
                }
            }
        }
        /// <summary>
        /// Passes false for both trailing flags of the shared route.
        /// </summary>
        public static JsonValue.Object ProbeSimpleHoleInterior(
            int pid, string source, string planeReference,
            string controls, string output)
        {
            return ProbeSimpleHoleInteriorRoute(
                pid, source, planeReference, controls, output, false, false);
        }
        /// <summary>
        /// Differs from ProbeSimpleHoleInterior only in passing true as the first trailing flag.
        /// </summary>
        public static JsonValue.Object ProbeSimpleHoleInteriorCircle(
            int pid, string source, string planeReference,
            string controls, string output)
        {
            return ProbeSimpleHoleInteriorRoute(
                pid, source, planeReference, controls, output, true, false);
        }
        /// <summary>
        /// Takes no plane reference: it passes null in its place and sets only the second trailing
        /// flag.
        /// </summary>
        public static JsonValue.Object ProbeSimpleHoleGapFace(
            int pid, string source, string controls, string output)
        {
            return ProbeSimpleHoleInteriorRoute(
                pid, source, null, controls, output, false, true);
        }
    }
}
