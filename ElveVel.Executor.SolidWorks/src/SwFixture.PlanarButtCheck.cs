/*
 * Holds SolidWorks test fixtures and probes that write their findings into JSON receipts.
 * SimplePublishedDispatchProbe reads a hole feature's Depth through the typed interface, then
 * queries the same COM object for a dispatch interface and calls four published members by name
 * through raw IDispatch; SimpleDispatchInvoke performs and records each call. Only a Depth result
 * matching the typed value bit for bit unlocks the other three members. CheckPlanarButt opens a
 * part in its own session and checks the stamped native weldment features by persistent reference;
 * it can edit the radius, then saves, exports STEP, reopens and confirms the value survived. Other
 * entry points either bind to an already running process by id or validate an identity file before
 * delegating.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ElveVel.Executor.Core;
using SwConst = SolidWorks.Interop.swconst;
using SwSprocess = SolidWorks.Interop.sldworks;

namespace ElveVel.Executor.SolidWorks;

public static partial class SwFixture
{
    /// <summary>
    /// Builds the receipt step by step. COM, cast, argument and not-supported failures are recorded
    /// in the receipt instead of thrown, so for those a receipt is always returned; other exception
    /// types still propagate after the finally releases.
    /// </summary>
    private static JsonValue.Object
        SimplePublishedDispatchProbe(object carrier)
    {
        var receipt = new JsonValue.Object();
        receipt.Add("scope", (JsonValue)new JsonValue.String(
            "Published Depth/GetDepth/GetEndCondition/BothDirections getter "
            + "transport only; no hidden-state interpretation"));
        // The raw pointers and the wrapper are kept outside the try so the finally can release
        // whichever of them was obtained before a failure.
        IntPtr unknown = IntPtr.Zero;
        IntPtr dispatch = IntPtr.Zero;
        object actualDispatch = null;
        // Stays null when the carrier lacks the typed interface or the typed read failed; the
        // Depth dispatch call is then blocked, and with it every later member.
        double? typedDepth = null;
        try
        {
            // This inner try records a failed typed read as typed_canary_error and still lets the
            // dispatch path run.
            try
            {
                var typedData = carrier as SwSprocess.ISimpleHoleFeatureData2;
                if (typedData != null)
                {
                    double value = typedData.Depth;
                    // A nonfinite depth counts as a failed typed read, so there is no reference
                    // value for the canary.
                    if (double.IsNaN(value) || double.IsInfinity(value))
                    {
                        throw new NotSupportedException(
                            "typed Simple Depth is nonfinite");
                    }
                    typedDepth = value;
                    receipt.Add("typed_simple_depth_si", (JsonValue)
                        SimpleInterfaceNumber(value));
                }
            }
            catch (Exception exception) when (exception is COMException
                || exception is NotSupportedException)
            {
                receipt.Add("typed_canary_error", (JsonValue)new JsonValue
                    .String(exception.GetType().Name + ": "
                    + exception.Message));
            }
            // GetIUnknownForObject adds a reference to the native object, which the finally
            // releases.
            unknown = Marshal.GetIUnknownForObject(carrier);
            var iid = typeof(ISimplePublishedDispatch).GUID;
            // Asks the native object for the interface whose GUID is declared on
            // ISimplePublishedDispatch; on success dispatch holds a further reference of its own.
            int query = Marshal.QueryInterface(unknown, ref iid, out dispatch);
            receipt.Add("dispatch_query_hresult", (JsonValue)new JsonValue
                .String(SimpleDispatchHresult(query)));
            // Returning here skips the default added after the loop, so this receipt has no
            // canary_passed key at all; the finally still releases unknown.
            if (query != 0 || dispatch == IntPtr.Zero)
            {
                return receipt;
            }
            actualDispatch = Marshal.GetTypedObjectForIUnknown(dispatch,
                typeof(ISimplePublishedDispatch));
            // Marshal boundary check: casting or RCW creation alone never
            // proves that this exact QueryInterface pointer actually receives
            // IDispatch.Invoke. Query the proxy's own TypeInfoCount as the
            // transport probe before resolving any setter or getter DISPID.
            var actual = actualDispatch as ISimplePublishedDispatch;
            if (actual == null)
            {
                throw new NotSupportedException(
                    "actual IDispatch conversion unavailable");
            }
            // The HRESULT and count are only recorded; the member loop runs whatever they are.
            int typeInfoCount = actual.GetTypeInfoCount(out uint infos);
            receipt.Add("type_info_count_hresult", (JsonValue)
                new JsonValue.String(SimpleDispatchHresult(typeInfoCount)));
            receipt.Add("type_info_count", (JsonValue)new JsonValue
                .Number(infos, true, false));
            var members = new JsonValue.Array();
            receipt.Add("members", (JsonValue)members);
            bool depthCanaryPassed = false;
            // Depth must come first: its result sets depthCanaryPassed, which gates the three
            // names after it.
            foreach (string name in new[] { "Depth", "GetDepth",
                "GetEndCondition", "BothDirections" })
            {
                var item = new JsonValue.Object();
                members.Add((JsonValue)item);
                item.Add("published_name", (JsonValue)new JsonValue.String(
                    name));
                // An empty GUID is the IID_NULL that GetIDsOfNames requires for riid; one name is
                // resolved with locale 0.
                Guid invariant = Guid.Empty;
                // The -1 is overwritten only by a successful lookup, and the id is recorded only
                // in that case.
                int[] id = { -1 };
                int lookup = actual.GetIDsOfNames(ref invariant, new[] { name },
                    1, 0, id);
                item.Add("lookup_hresult", (JsonValue)new JsonValue.String(
                    SimpleDispatchHresult(lookup)));
                // A name the object does not publish is listed with invocation_performed false and
                // is never invoked.
                if (lookup != 0)
                {
                    item.Add("invocation_performed", (JsonValue)new JsonValue
                        .Bool(false));
                    continue;
                }
                item.Add("native_dispid", (JsonValue)new JsonValue
                    .Number(id[0], true, false));
                var invocations = new JsonValue.Array();
                item.Add("invocations", (JsonValue)invocations);
                // Flag 2 is DISPATCH_PROPERTYGET and flag 1 is DISPATCH_METHOD, the standard OLE
                // Automation invoke flags.
                if (name == "Depth")
                {
                    if (typedDepth == null)
                    {
                        item.Add("invocation_performed", (JsonValue)
                            new JsonValue.Bool(false));
                        item.Add("blocked_reason", (JsonValue)new JsonValue
                            .String("typed Simple Depth canary unavailable"));
                        continue;
                    }
                    JsonValue.Object canary = SimpleDispatchInvoke(actual,
                        id[0], 2, null, out object value);
                    invocations.Add((JsonValue)canary);
                    item.Add("invocation_performed", (JsonValue)new JsonValue
                        .Bool(true));
                    // Passes only when Invoke returned S_OK in the "0x00000000" form, the result
                    // unboxes to double, and its bits equal the typed read. For example, 0.025
                    // from both paths passes, while values differing in the last bit, or 0.0
                    // against -0.0, fail.
                    depthCanaryPassed = canary.TryGet("hresult",
                        out JsonValue hresult)
                        && hresult is JsonValue.String text
                        && text.Value == "0x00000000"
                        && value is double number
                        && BitConverter.DoubleToInt64Bits(number)
                        == BitConverter.DoubleToInt64Bits(typedDepth.Value);
                    receipt.Add("canary_passed", (JsonValue)new JsonValue
                        .Bool(depthCanaryPassed));
                    continue;
                }
                // Also taken when the Depth lookup failed or typedDepth was null, because
                // depthCanaryPassed then keeps its initial false.
                if (!depthCanaryPassed)
                {
                    item.Add("invocation_performed", (JsonValue)
                        new JsonValue.Bool(false));
                    item.Add("blocked_reason", (JsonValue)new JsonValue.String(
                        "Depth dispatch canary did not pass"));
                    continue;
                }
                item.Add("invocation_performed", (JsonValue)
                    new JsonValue.Bool(true));
                // BothDirections is read as a property with no arguments; GetDepth and
                // GetEndCondition are each called as methods twice, first with true and then with
                // false.
                if (name == "BothDirections")
                {
                    invocations.Add((JsonValue)SimpleDispatchInvoke(actual,
                        id[0], 2, null, out _));
                }
                else
                {
                    foreach (bool forwardArgument in new[] { true, false })
                    {
                        invocations.Add((JsonValue)SimpleDispatchInvoke(
                            actual, id[0], 1, forwardArgument, out _));
                    }
                }
            }
            // Covers the paths where Depth was never invoked, so a completed probe always carries
            // the key.
            if (!receipt.TryGet("canary_passed", out _))
            {
                receipt.Add("canary_passed", (JsonValue)new JsonValue.Bool(
                    false));
            }
        }
        catch (Exception exception) when (exception is COMException
            || exception is InvalidCastException
            || exception is NotSupportedException
            || exception is ArgumentException)
        {
            receipt.Add("transport_error", (JsonValue)new JsonValue.String(
                exception.GetType().Name + ": " + exception.Message));
            if (exception is COMException com)
            {
                receipt.Add("transport_hresult", (JsonValue)new JsonValue
                    .String(SimpleDispatchHresult(com.ErrorCode)));
            }
        }
        finally
        {
            // Releases in reverse order of acquisition: the wrapper, then the queried pointer,
            // then the IUnknown.
            if (actualDispatch != null && Marshal.IsComObject(actualDispatch))
            {
                Marshal.ReleaseComObject(actualDispatch);
            }
            if (dispatch != IntPtr.Zero)
            {
                Marshal.Release(dispatch);
            }
            if (unknown != IntPtr.Zero)
            {
                Marshal.Release(unknown);
            }
        }
        return receipt;
    }

    /// <summary>
    /// Performs one IDispatch.Invoke with zero or one positional boolean argument and records the
    /// raw outcome. value is set only when the HRESULT is 0, and listed exception types become
    /// invocation_error.
    /// </summary>
    private static JsonValue.Object SimpleDispatchInvoke(
        ISimplePublishedDispatch dispatch, int id, ushort flags,
        bool? forward, out object value)
    {
        var receipt = new JsonValue.Object();
        value = null;
        receipt.Add("invoke_flags", (JsonValue)new JsonValue.Number(
            flags, true, false));
        receipt.Add("argument_count", (JsonValue)new JsonValue.Number(
            forward == null ? 0 : 1, true, false));
        IntPtr arguments = IntPtr.Zero;
        // Allocated before the try so the finally can always clear and free it, even when building
        // the arguments fails.
        IntPtr result = SimpleDispatchVariant();
        object managedResult = null;
        try
        {
            var parameters = new System.Runtime.InteropServices.ComTypes
                .DISPPARAMS();
            if (forward != null)
            {
                arguments = SimpleDispatchVariant();
                // A boolean becomes VT_BOOL. The first two bytes of a VARIANT hold its type tag,
                // which is what ReadInt16 records.
                Marshal.GetNativeVariantForObject(forward.Value, arguments);
                parameters.rgvarg = arguments;
                // Named-argument fields keep their defaults, so the argument is passed
                // positionally only.
                parameters.cArgs = 1;
                receipt.Add("forward", (JsonValue)new JsonValue.Bool(
                    forward.Value));
                receipt.Add("argument_variant_type", (JsonValue)new JsonValue
                    .Number((ushort)Marshal.ReadInt16(arguments), true, false));
            }
            Guid invariant = Guid.Empty;
            var exception = new System.Runtime.InteropServices.ComTypes
                .EXCEPINFO();
            // argumentIndex is the puArgErr output. It is recorded raw because Invoke only fills
            // it for argument-related errors.
            int code = dispatch.Invoke(id, ref invariant, 0, flags, ref parameters,
                result, ref exception, out uint argumentIndex);
            receipt.Add("hresult", (JsonValue)new JsonValue.String(
                SimpleDispatchHresult(code)));
            receipt.Add("argument_error_index_raw", (JsonValue)new JsonValue
                .Number(argumentIndex, true, false));
            // The result's type tag is recorded even when Invoke failed.
            receipt.Add("returned_variant_type", (JsonValue)new JsonValue
                .Number((ushort)Marshal.ReadInt16(result), true, false));
            var exceptionReceipt = new JsonValue.Object();
            exceptionReceipt.Add("code", (JsonValue)new JsonValue.Number(
                exception.wCode, true, false));
            exceptionReceipt.Add("scode", (JsonValue)new JsonValue.String(
                SimpleDispatchHresult(exception.scode)));
            exceptionReceipt.Add("source", SimpleDispatchValue(
                exception.bstrSource));
            exceptionReceipt.Add("description", SimpleDispatchValue(
                exception.bstrDescription));
            // Only records whether a deferred fill-in callback exists; it is never called, so the
            // source and description may be empty when it is present.
            exceptionReceipt.Add(
                "deferred_fill_in_present_not_called", (JsonValue)new JsonValue
                .Bool(exception.pfnDeferredFillIn != IntPtr.Zero));
            receipt.Add("exception_info", exceptionReceipt);
            // The native result is converted to a managed object only after success, so a failed
            // call never produces value.
            if (code == 0)
            {
                managedResult = Marshal.GetObjectForNativeVariant(result);
                receipt.Add("managed_result_type", (JsonValue)(managedResult == null
                    ? new JsonValue.Null()
                    : (JsonValue)new JsonValue.String(
                        managedResult.GetType().FullName)));
                receipt.Add("value", SimpleDispatchValue(managedResult));
                value = managedResult;
            }
        }
        catch (Exception exception)
            when (exception is COMException || exception is NotSupportedException
                || exception is ArgumentException)
        {
            receipt.Add("invocation_error", (JsonValue)new JsonValue.String(
                exception.GetType().Name + ": " + exception.Message));
        }
        finally
        {
            // A COM result wrapper is released before VariantClear drops the native reference held
            // in the variant.
            if (managedResult != null && Marshal.IsComObject(managedResult))
            {
                Marshal.ReleaseComObject(managedResult);
            }
            // VariantClear frees any string or interface inside the variant. FreeCoTaskMem then
            // assumes SimpleDispatchVariant allocated the block with the COM task allocator.
            VariantClear(result);
            Marshal.FreeCoTaskMem(result);
            if (arguments != IntPtr.Zero)
            {
                VariantClear(arguments);
                Marshal.FreeCoTaskMem(arguments);
            }
        }
        return receipt;
    }

    // Fail-closed: bind only the already running instance with this exact
    // process id; never create or start SolidWorks here.
    public static JsonValue.Object CaptureThreadProfileInExistingInstance(
        int pid, string source, string output, string configuration)
    {
        // The logger passed to the bind is a no-op. The process id is checked again so that a bind
        // returning another instance is refused.
        SwSprocess.ISldWorks sw = SwRot.BindByPid(pid, 5000, _ => { });
        if (sw == null || sw.GetProcessID() != pid)
        {
            throw new SwExportFailure("solidworks_bind",
                "selected instance unavailable");
        }
        // Capture messages are appended to executor.log inside output. AppendAllText throws if
        // that directory does not exist.
        return SwThreadProfileCapture.Capture(sw, source, output, configuration,
            message => File.AppendAllText(Path.Combine(output, "executor.log"),
                message + Environment.NewLine));
    }

    /// <summary>
    /// Throws InvalidOperationException at the first failed check, so a returned receipt means
    /// every check passed. The same receipt is written to receipt.json beside the STEP exports and
    /// session.log.
    /// </summary>
    public static JsonValue.Object CheckPlanarButt(
        string exe,
        string runDir,
        string partPath,
        string planPath,
        string outputDir,
        bool editRadius)
    {
        // Controlled GUI-test fixture: it invokes the shipped Executor path and
        // native SolidWorks methods verbatim, but supplies no stamp or diagnosis.
        partPath = Path.GetFullPath(partPath);
        // The directory must exist before the session starts, because the session logger appends
        // to session.log inside it.
        outputDir = Path.GetFullPath(outputDir);
        Directory.CreateDirectory(outputDir);
        // Keeps only structural-member steps with at least one planar cut; the plan must contain
        // exactly one.
        PlanStep[] steps = PlanLoader.LoadDocument(File
            .ReadAllText(planPath)).Steps.Where(s => s.Definition is StructuralMemberDefinition d
            && d.PlanarCuts.Length > 0).ToArray();
        if (steps.Length != 1)
        {
            throw new InvalidOperationException(
                "fixture requires one production planar-cut member");
        }
        PlanStep cutStep = steps[0];
        var definition = (StructuralMemberDefinition)cutStep.Definition;
        using (var session = new SwSession(runDir, exe, s => File.AppendAllText(
            Path.Combine(outputDir, "session.log"), s + Environment.NewLine)))
        {
            session.Start(300);
            SwSprocess.IModelDoc2 doc = OpenButtFixture(session.Sw, partPath);
            // Reuse production deserialization instead of duplicating the
            // stamp grammar in this fixture.
            ProvenanceStamp stamp = ProvenanceStamp.ParseText(
                SwExporter.ReadStampOf(doc));
            // Every binding naming the cut step's node and carrying a persistent reference is
            // resolved, and any that no longer resolves throws. Only WeldMemberFeat features are
            // kept, and exactly one is required.
            var roots = stamp.Bindings.Where(b => b.NodeIds
                .Contains(cutStep.NodeId) && b.PersistRef != null)
                .Select(b => ResolveButtFixtureFeature(doc, b)).Where(
                    f => ((SwSprocess.IFeature)f).GetTypeName2() == "WeldMemberFeat")
                .ToArray();
            if (roots.Length != 1)
            {
                throw new InvalidOperationException(
                    "fixture requires one persistently stamped native member");
            }
            SwSprocess.Feature root = roots[0];
            int nativeTrimCount = 0;
            int nativeDiscardCount = 0;
            // A second pass over the same bindings requires each feature to be healthy. It counts
            // weld-corner features defined by trim/extend data and DeleteBody features; only the
            // trim count is enforced, and the discard count is just reported.
            foreach (var binding in stamp.Bindings.Where(b => b.PersistRef != null
                && b.NodeIds.Contains(cutStep.NodeId)))
            {
                SwSprocess.Feature created =
                    ResolveButtFixtureFeature(doc, binding);
                HealthyButtFixture(created);
                string kind = ((SwSprocess.IFeature)created).GetTypeName2();
                if (kind == "WeldCornerFeat" && ((SwSprocess.IFeature)created)
                    .GetDefinition() is SwSprocess.IWeldmentTrimExtendFeatureData)
                {
                    nativeTrimCount++;
                }
                if (kind == "DeleteBody")
                {
                    nativeDiscardCount++;
                }
            }
            if (nativeTrimCount < 1)
            {
                throw new InvalidOperationException(
                    "fixture found no persistently stamped planar native trim");
            }
            // Distinct lets several cuts share one radius dimension; cuts naming different
            // dimensions are refused.
            string[] ids = definition.PlanarCuts.Select(c => c.RadiusDimensionId)
                .Distinct().ToArray();
            if (ids.Length != 1)
            {
                throw new InvalidOperationException(
                    "fixture expects one exact outer-circle dimension");
            }
            var profiles = new List<SwSprocess.Feature>();
            // Walks the member's direct sub-features through GetFirstSubFeature and
            // GetNextSubFeature, ending when null is returned.
            for (SwSprocess.Feature sub = (SwSprocess.Feature)((SwSprocess.IFeature)root)
                .GetFirstSubFeature(); sub != null; sub = (SwSprocess
                .Feature)((SwSprocess.IFeature)sub).GetNextSubFeature())
            {
                if (((SwSprocess.IFeature)sub).GetTypeName2() == "ProfileFeature")
                {
                    profiles.Add(sub);
                }
            }
            if (profiles.Count != 1)
            {
                throw new InvalidOperationException(
                    "fixture requires the member's sole embedded profile");
            }
            // Builds a name of the form dimension@sketch; for example, id D1 in a profile named
            // Sketch3 gives D1@Sketch3.
            string parameter = ids[0] + "@" + ((SwSprocess.IFeature)profiles[0]).Name;
            var dimension = doc.Parameter(parameter) as SwSprocess.Dimension;
            if (dimension == null)
            {
                throw new InvalidOperationException(
                    "exact owned radius dimension missing: " + parameter);
            }
            // Reads the value for this configuration in system units (metres); Single throws
            // unless exactly one value comes back.
            double beforeReopen = SwCom.Dbls(dimension.GetSystemValue3(
                (int)SwConst.swInConfigurationOpts_e.swThisConfiguration,
                null)).Single();
            SketchDimension sourceDimension = definition.Profile.Dimensions
                .Single(d => d.Id == ids[0]);
            // The plan stores millimetres, so 25 becomes 0.025 m before the comparison. IsDiameter
            // reports whether the native dimension holds a diameter.
            RadiusDimension.MatchResult initialMatch = RadiusDimension.Match(
                sourceDimension.Value.Value / 1000.0, beforeReopen, true);
            if (!initialMatch.Accepted)
            {
                throw new InvalidOperationException(
                    "exact native radius does not match the production plan");
            }
            // Grows the radius by 1 mm in either case: 0.001 m is added to a radius value, or
            // 0.002 m to a diameter, so a 0.050 m diameter becomes 0.052.
            double edited = beforeReopen + (initialMatch.IsDiameter ? 0.002 : 0.001);
            if (editRadius)
            {
                // Only a literal radius may be edited; a radius driven by an equation is refused.
                if (sourceDimension.Value.Equation != null)
                {
                    throw new InvalidOperationException(
                        "manual fixture edits only a literal radius");
                }
                int code = dimension.SetSystemValue3(edited,
                    (int)SwConst.swInConfigurationOpts_e.swThisConfiguration,
                    null);
                if (code != 0)
                {
                    throw new InvalidOperationException(
                        "radius edit refused: " + code);
                }
            }
            // The rebuild runs even without an edit. Afterwards every persistently bound feature
            // in the stamp, not only the cut step's, must still be healthy.
            doc.ForceRebuild3(false);
            foreach (var binding in stamp.Bindings.Where(
                b => b.PersistRef != null))
            {
                HealthyButtFixture(ResolveButtFixtureFeature(doc, binding));
            }
            int save = 0;
            int warning = 0;
            // Both the false return and a nonzero error code count as failure; the warnings are
            // ignored.
            if (!doc.Save3((int)SwConst
                .swSaveAsOptions_e.swSaveAsOptions_Silent, ref save, ref warning)
                || save != 0)
            {
                throw new InvalidOperationException(
                    "fixture save failed: " + save);
            }
            // The STEP snapshot is taken before closing; the document is then closed by title and
            // reopened from the same path, so the checks that follow read what was saved to disk.
            SaveButtFixtureStep(doc, Path.Combine(outputDir, "before-reopen.step"));
            session.Sw.CloseDoc(doc.GetTitle());
            doc = OpenButtFixture(session.Sw, partPath);
            doc.ForceRebuild3(false);
            // The stamp parsed before reopening is reused, so its persistent references must still
            // resolve in the reopened document.
            foreach (var binding in stamp.Bindings.Where(
                b => b.PersistRef != null))
            {
                HealthyButtFixture(ResolveButtFixtureFeature(doc, binding));
            }
            var reopened = doc.Parameter(parameter) as SwSprocess.Dimension;
            if (reopened == null)
            {
                throw new InvalidOperationException(
                    "radius dimension lost after reopen");
            }
            double reopenedValue = SwCom.Dbls(reopened.GetSystemValue3(
                (int)SwConst.swInConfigurationOpts_e.swThisConfiguration,
                null)).Single();
            // Mirrors the edit amount; the nested conditional reads editRadius ? (IsDiameter ?
            // 0.002 : 0.001) : 0.0, compared within 1e-9 m.
            double expected = beforeReopen + (editRadius
                ? initialMatch.IsDiameter ? 0.002 : 0.001 : 0.0);
            if (Math.Abs(reopenedValue - expected) > 1e-9)
            {
                throw new InvalidOperationException(
                    "radius edit did not persist");
            }
            SaveButtFixtureStep(doc, Path.Combine(outputDir, "reopened.step"));
            var receipt = new JsonValue.Object();
            receipt.Add("native_trim_count", (JsonValue)new JsonValue.Number(
                nativeTrimCount, true, false));
            receipt.Add("native_discard_count", (JsonValue)new JsonValue
                .Number(nativeDiscardCount, true, false));
            receipt.Add("literal_radius_edited", (JsonValue)new JsonValue
                .Bool(editRadius));
            receipt.Add("radius_dimension", (JsonValue)new JsonValue
                .String(parameter));
            receipt.Add("reopened_native_dimension_m", (JsonValue)new JsonValue
                .Number(reopenedValue, false, false));
            // Always true here, because any suppressed or failing feature has already thrown.
            receipt.Add("persistent_history_healthy", (JsonValue)new JsonValue
                .Bool(true));
            File.WriteAllText(Path.Combine(outputDir, "receipt.json"),
                Json.Write(receipt));
            return receipt;
        }
    }

    /// <summary>
    /// Opens as document type 1, silently, with an empty configuration name. A null document or a
    /// nonzero error throws; warnings are ignored.
    /// </summary>
    private static SwSprocess.IModelDoc2 OpenButtFixture(
        SwSprocess.ISldWorks sw, string path)
    {
        int error = 0;
        int warning = 0;
        SwSprocess.ModelDoc2 doc = sw.OpenDoc6(path, 1,
            (int)SwConst.swOpenDocOptions_e.swOpenDocOptions_Silent, "",
            ref error, ref warning);
        if (doc == null || error != 0)
        {
            throw new InvalidOperationException(
                "fixture open failed: " + error);
        }
        return doc;
    }

    /// <summary>
    /// Resolves through the persistent reference. Any object that is not a Feature is treated the
    /// same as a resolve error.
    /// </summary>
    private static SwSprocess.Feature ResolveButtFixtureFeature(
        SwSprocess.IModelDoc2 doc, StampBinding binding)
    {
        int error;
        var feature = ((SwSprocess.IModelDocExtension)doc.Extension)
            .GetObjectByPersistReference3(binding.PersistRef, out error)
            as SwSprocess.Feature;
        if (feature == null || error != 0)
        {
            throw new InvalidOperationException(
                "stamped native history no longer resolves: " + error);
        }
        return feature;
    }

    /// <summary>
    /// Throws on a suppressed feature, or when FeatureHealth.IsFatal judges the error code and flag
    /// fatal; otherwise returns without effect.
    /// </summary>
    private static void HealthyButtFixture(SwSprocess.Feature feature)
    {
        if (((SwSprocess.IFeature)feature).IsSuppressed())
        {
            throw new InvalidOperationException(
                "stamped feature is suppressed: " + ((SwSprocess.IFeature)feature)
                .Name);
        }
        bool state;
        int code = ((SwSprocess.IFeature)feature).GetErrorCode2(out state);
        if (FeatureHealth.IsFatal(code, state))
        {
            throw new InvalidOperationException(
                "stamped feature has an error: " + ((SwSprocess.IFeature)feature)
                .Name);
        }
    }

    /// <summary>
    /// Success needs a true return, error 0 and the file actually present at path afterwards.
    /// </summary>
    private static void SaveButtFixtureStep(SwSprocess.IModelDoc2 doc, string path)
    {
        int error = 0;
        int warning = 0;
        bool saved = ((SwSprocess.IModelDocExtension)doc.Extension).SaveAs3(path,
            (int)SwConst.swSaveAsVersion_e.swSaveAsCurrentVersion,
            (int)SwConst.swSaveAsOptions_e.swSaveAsOptions_Silent, null,
            null, ref error, ref warning);
        if (!saved || error != 0 || !File.Exists(path))
        {
            throw new InvalidOperationException(
                "fixture STEP export failed: " + error);
        }
    }

    /// <summary>
    /// The identity file must have exactly the six listed keys and no others, the expected schema,
    /// feature type HoleWzd, a non-blank configuration and a non-empty native_properties object.
    /// </summary>
    public static JsonValue.Object ProbeWizardFeaturePropertyManagerCensus(
        int pid, string source, string exactIdentityFile, string output)
    {
        var identity = Json.Parse(File.ReadAllText(exactIdentityFile))
            as JsonValue.Object;
        string[] fields = { "schema", "source_sha256", "configuration",
            "feature_persistent_reference", "feature_type", "native_properties" };
        if (identity == null || identity.Items.Count != fields.Length
            || fields.Any(field => !identity.TryGet(field, out _))
            || identity.Get("schema").AsString()
                != "solidworks_wizard_editor_identity.v1"
            || identity.Get("feature_type").AsString() != "HoleWzd"
            || string.IsNullOrWhiteSpace(
                identity.Get("configuration").AsString())
            || !(identity.Get("native_properties") is JsonValue.Object properties
                && properties.Items.Count > 0))
        {
            throw new SwExportFailure("precondition",
                "Wizard editor requires the exact source/feature/native-property identity file");
        }
        // Text that is not valid Base64 raises FormatException here rather than SwExportFailure.
        byte[] persist = Convert.FromBase64String(identity.Get("feature_persistent_reference").AsString());
        // The hash of the source file is compared as an exact string with the recorded value, so
        // case and formatting must match what Sha256OfFile produces.
        if (persist.Length == 0 || SwIntake.Sha256OfFile(Path.GetFullPath(source))
            != identity.Get("source_sha256").AsString())
        {
            throw new SwExportFailure("source_mismatch",
                "Wizard editor identity is not bound to these source bytes");
        }
        // Hands the validated identity object on unchanged, along with the original source path.
        return ProbeWizardPropertyManagerCensusCore(pid, source, output, identity);
    }
}
