/*
 * Turns native SolidWorks hole, thread, weld bead and structural member data into JSON inspection
 * rows, and saves reusable thread profile captures next to an export. The hole and selection
 * readers put each native getter behind ReadField, so reads run one at a time, and they pair every
 * successful AccessSelections with a release in a finally block. CaptureNativeThreadProfiles runs
 * after the inspection document is built. It uses that document's persistent references to tie
 * each Thread feature to its profile sketch and, when it can, to its source Wizard hole. It then
 * adds the results to a shared capture JSON file on disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ElveVel.Executor.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using JV = ElveVel.Executor.Core.JsonValue;

namespace ElveVel.Executor.SolidWorks;
public sealed partial class SwInspector
{
    /// <summary>
    /// Each getter is wrapped in a lambda and handed to ReadField, so the getter runs inside that
    /// call rather than before it. Booleans are stored as JSON booleans, while Type and the numeric
    /// values go through NativeHoleNumber.
    /// </summary>
    JV.Object SimpleHoleNativeProperties(ISimpleHoleFeatureData2 hole)
    {
        var row = new JV.Object();
        ReadField(row, "ReverseDirection", () => new JV.Bool(hole.ReverseDirection));
        ReadField(row, "DraftWhileExtruding", () => new JV.Bool(hole.DraftWhileExtruding));
        ReadField(row, "DraftOutward", () => new JV.Bool(hole.DraftOutward));
        ReadField(row, "ReverseOffset", () => new JV.Bool(hole.ReverseOffset));
        ReadField(row, "Type", () => NativeHoleNumber(hole.Type));
        ReadField(row, "Diameter", () => NativeHoleNumber(hole.Diameter));
        ReadField(row, "Depth", () => NativeHoleNumber(hole.Depth));
        ReadField(row, "DraftAngle", () => NativeHoleNumber(hole.DraftAngle));
        ReadField(row, "SurfaceOffset", () => NativeHoleNumber(hole.SurfaceOffset));
        ReadField(row, "FeatureScope", () => new JV.Bool(hole.FeatureScope));
        ReadField(row, "AutoSelect", () => new JV.Bool(hole.AutoSelect));
        ReadField(row, "TranslateSurface", () => new JV.Bool(hole.TranslateSurface));
        ReadField(row, "AssemblyFeatureScope", () => new JV.Bool(hole.AssemblyFeatureScope));
        ReadField(row, "AutoSelectComponents", () => new JV.Bool(hole.AutoSelectComponents));
        ReadField(row, "PropagateFeatureToParts", () => new JV.Bool(hole.PropagateFeatureToParts));
        return row;
    }
    /// <summary>
    /// Fills the definition row in place. The native_selections reader gets this same row as well,
    /// because ReadScopeCoverage inside it writes body-scope coverage onto the definition rather
    /// than onto the selection evidence.
    /// </summary>
    void SimpleHoleDefinition(IModelDoc2 doc, IFeature owner, ISimpleHoleFeatureData2 hole, JV.Object row)
    {
        row.Add("definition_kind", S("simple_hole"));
        row.Add("native_properties", SimpleHoleNativeProperties(hole));
        row.Add("creator_state_evidence", S("single_ended_and_second_direction_state_unavailable_in_native_interface"));
        ReadField(row, "native_feature", () => InspectionFeatureReference(doc, owner));
        ReadField(row, "native_selections", () => SimpleHoleNativeSelections(doc, owner, hole, row));
    }
    /// <summary>
    /// Holds selection access open for every read below and releases it in the finally block, but
    /// only if AccessSelections returned true. Every read is passed through
    /// ReadAccessedNativeSelection along with the access result, and the outcome of each read is
    /// recorded under its own field name in the evidence object.
    /// </summary>
    JV.Object SimpleHoleNativeSelections(IModelDoc2 doc, IFeature owner,
        ISimpleHoleFeatureData2 hole, JV.Object definition)
    {
        var evidence = new JV.Object();
        evidence.Add("state", S("before_feature"));
        // The result is stored as evidence before any read, so a false result is visible in the
        // output even when every field below fails.
        bool accessed = hole.AccessSelections(doc, null);
        evidence.Add("access_selections", new JV.Bool(accessed));
        try
        {
            ReadField(evidence, "Face", () => ReadAccessedNativeSelection(accessed,
                () => NativeHoleSelection(doc, hole.Face)));
            ReadField(evidence, "Vertex", () => ReadAccessedNativeSelection(accessed,
                () => NativeHoleSelection(doc, hole.Vertex)));
            ReadField(evidence, "IFace", () => ReadAccessedNativeSelection(accessed,
                () => NativeHoleSelection(doc, hole.IFace)));
            ReadField(evidence, "IVertex", () => ReadAccessedNativeSelection(accessed,
                () => NativeHoleSelection(doc, hole.IVertex)));
            ReadField(evidence, "end_condition_reference", () => ReadAccessedNativeSelection(accessed, () =>
            {
                // The out parameter is only set by this call, so the reference type and the entity
                // are written together into one nested row.
                object entity = hole.GetEndConditionReference(out int referenceType);
                var row = new JV.Object();
                row.Add("reference_type", N(referenceType));
                row.Add("entity", NativeHoleSelection(doc, entity));
                return row;
            }));
            ReadField(evidence, "direction_reference", () => ReadAccessedNativeSelection(accessed, () =>
            {
                // Both the first and second reference slots are recorded along with the count the
                // call returns, whatever that count is.
                int count = hole.GetDirectionReference(
                    out object first, out int firstType, out object second, out int secondType);
                var row = new JV.Object();
                row.Add("count", N(count));
                row.Add("first_type", N(firstType));
                row.Add("first", NativeHoleSelection(doc, first));
                row.Add("second_type", N(secondType));
                row.Add("second", NativeHoleSelection(doc, second));
                return row;
            }));
            // Stays at -1 unless the count getter below actually runs and succeeds. The coverage
            // check relies on this to tell "count unknown" apart from a real count, for example
            // zero.
            int scopeCount = -1;
            ReadField(evidence, "FeatureScopeBodiesCount", () => ReadAccessedNativeSelection(accessed, () =>
            {
                scopeCount = hole.GetFeatureScopeBodiesCount();
                return N(scopeCount);
            }));
            // Must come after the count read above, because its check lambda only passes once
            // scopeCount has been set to a value of 0 or more.
            if (accessed)
            {
                ReadScopeCoverage(definition, doc, owner,
                    () => scopeCount < 0 ? throw new NotSupportedException(
                        "native Simple Hole body scope count is unavailable") : true,
                    () => { },
                    () => hole.FeatureScopeBodies);
            }
        }
        finally
        {
            if (accessed)
            {
                hole.ReleaseSelectionAccess();
            }
        }
        return evidence;
    }
    /// <summary>
    /// Reads the features array of a finished inspection and, for each Thread definition, writes
    /// profile files under output and attaches a capture reference or an error message to that
    /// definition. A failure on one thread is caught and logged so the loop carries on with the
    /// next feature. The captures map is keyed by relative path with ordinal comparison, so threads
    /// with the same source file and the same Size text share one capture per call.
    /// </summary>
    public void CaptureNativeThreadProfiles(IModelDoc2 doc, JV.Object inspection, string output)
    {
        var captures = new Dictionary<string, JV.Object>(StringComparer.Ordinal);
        foreach (JV.Object row in ((JV.Array)inspection.Get("features")).Items.Cast<JV.Object>())
        {
            // Rows without a definition object, or whose definition_kind is not "thread", are
            // skipped quietly rather than reported.
            if (!row.TryGet("definition", out JV definitionNode) ||
                definitionNode is not JV.Object definition ||
                !definition.TryGet("definition_kind", out JV kind) ||
                kind.AsString() != "thread")
            {
                continue;
            }
            try
            {
                var native = (JV.Object)definition.Get("native_properties");
                // The Type property is treated as the source library path and Size as the profile
                // spec text. The path must be absolute, end in .sldlfp (any case) and exist, or
                // the thread fails with a profile_source error.
                string sourcePath = native.Get("Type").AsString();
                string spec = native.Get("Size").AsString();
                if (!System.IO.Path.IsPathRooted(sourcePath) ||
                    !sourcePath.EndsWith(".sldlfp", StringComparison.OrdinalIgnoreCase) ||
                    !System.IO.File.Exists(sourcePath))
                {
                    throw new SwExportFailure("profile_source",
                        "native Thread profile getter did not resolve an available full .sldlfp path");
                }
                string sourceSha = SwIntake.Sha256OfFile(sourcePath);
                string sha;
                using (System.Security.Cryptography.SHA256 digest = System.Security.Cryptography.SHA256.Create())
                {
                    // The spec is hashed as UTF-8 bytes and rendered as lowercase hex without
                    // dashes, so the same Size text always maps to the same directory name.
                    sha = BitConverter.ToString(digest.ComputeHash(System.Text.Encoding.UTF8.GetBytes(spec))).Replace("-", "").ToLowerInvariant();
                }
                // The directory key is built from the source file hash and the spec hash, so a
                // different library file or a different size gives a separate capture.
                string relative = "thread-profiles/" + sourceSha.Substring(7) + "/" + sha;
                if (!captures.TryGetValue(relative, out JV.Object? sourceRef))
                {
                    string dir = System.IO.Path.Combine(output,
                        relative.Replace('/', System.IO.Path.DirectorySeparatorChar));
                    // The capture runs only the first time a key is seen. Later threads with the
                    // same key reuse sourceRef and only add their own instance relation to the
                    // capture file.
                    SwThreadProfileCapture.Capture(_sw, sourcePath, dir, spec, _log);
                    sourceRef = new JV.Object();
                    sourceRef.Add("capture", new JV.String(relative + "/profile-capture.json"));
                    sourceRef.Add("source", new JV.String(relative + "/profile.sldlfp"));
                    sourceRef.Add("capture_sha256", new JV.String(
                        SwIntake.Sha256OfFile(System.IO.Path.Combine(dir, "profile-capture.json"))));
                    sourceRef.Add("source_sha256", new JV.String(sourceSha));
                    captures.Add(relative, sourceRef);
                }

                // The thread's own stored persistent reference is decoded from Base64 and resolved
                // in the live document. Anything other than an Ok status and an IFeature result
                // stops this thread.
                object? identityObject = doc.Extension.GetObjectByPersistReference3(
                    Convert.FromBase64String(row.Get("persistent_reference").AsString()), out int status);
                if (status != (int)swPersistReferencedObjectStates_e.swPersistReferencedObject_Ok ||
                    identityObject is not IFeature instance)
                {
                    throw new SwExportFailure("profile_identity", "native Thread instance identity unavailable");
                }
                IFeature? profileFeature = null;
                // Walks every sub-feature and requires exactly one sketch. Zero or several
                // sketches are both treated as an identity failure rather than picking one.
                for (IFeature? candidate = instance.GetFirstSubFeature() as IFeature;
                     candidate is not null; candidate = candidate.GetNextSubFeature() as IFeature)
                {
                    if (candidate.GetSpecificFeature2() is ISketch)
                    {
                        if (profileFeature is not null)
                        {
                            throw new SwExportFailure("profile_identity",
                                "native Thread instance has multiple defining sketches");
                        }
                        profileFeature = candidate;
                    }
                }
                if (profileFeature is null)
                {
                    throw new SwExportFailure("profile_identity", "native Thread instance has no defining sketch");
                }
                string profileIdentity = InspectionEvidence.PersistentReference(
                    doc.Extension.GetPersistReference3(profileFeature)).AsString();
                // The profile sketch must appear exactly once in the inspection features, matched
                // by exact persistent reference string. Those inspection rows are the snapshots
                // copied into the relation.
                JV.Object[] profiles = ((JV.Array)inspection.Get("features")).Items.Cast<JV.Object>().Where(row =>
                    row.TryGet("persistent_reference", out JV identity) &&
                    identity is JV.String value && value.Value == profileIdentity).ToArray();
                if (profiles.Length != 1)
                {
                    throw new SwExportFailure("profile_identity",
                        "native Thread owned sketch inspection identity unavailable");
                }

                // Despite its name, this is the path of profile-capture.json inside the capture
                // directory. The file is read, extended and rewritten for each thread instance.
                string caseDir = System.IO.Path.Combine(output,
                    sourceRef.Get("capture").AsString().Replace('/', System.IO.Path.DirectorySeparatorChar));
                var caseRoot = (JV.Object)Json.Parse(System.IO.File.ReadAllText(caseDir));
                // The thread_instances array is created the first time and appended to afterwards,
                // so instances that share a capture build up in one file.
                if (!caseRoot.TryGet("thread_instances", out JV relations))
                {
                    relations = new JV.Array();
                    caseRoot.Add("thread_instances", relations);
                }
                var relation = new JV.Object();
                // The write-then-parse round trip gives the relation its own copy of each row, so
                // capture data added to the definition later in this loop does not appear inside
                // the saved snapshot.
                relation.Add("feature", Json.Parse(Json.Write(row)));
                relation.Add("profile_sketch", Json.Parse(Json.Write(profiles[0])));
                // The link to a source hole is optional. It is only tried when the recorded Edge
                // selection has a native_topology object, and skipping it does not fail the
                // thread.
                if (((JV.Object)((JV.Object)definition.Get("native_selections")).Get("Edge"))
                    .TryGet("native_topology", out JV edgeTopology) &&
                    edgeTopology is JV.Object edgeRow)
                {
                    JV.Object[] candidates = ((JV.Array)edgeRow.Get("adjacent_faces")).Items.Cast<JV.Object>().Where(
                        face => ((JV.Object)face.Get("geometry")).TryGet("surface_kind", out JV kindValue) &&
                            kindValue.AsString() == "cylinder").ToArray();
                    // It continues only when exactly one adjacent face has a cylinder surface.
                    // With no cylinder, or with several, there is no source hole link.
                    if (candidates.Length == 1)
                    {
                        var sourceFeature = (JV.Object)candidates[0].Get("source_feature");
                        string sourceIdentity = sourceFeature.Get("persistent_reference").AsString();
                        JV.Object[] sourceMatches = ((JV.Array)inspection.Get("features")).Items.Cast<JV.Object>().Where(
                            row => row.TryGet("persistent_reference", out JV identity) &&
                                identity is JV.String value && value.Value == sourceIdentity).ToArray();
                        // The cylinder's source feature must match exactly one inspection row, and
                        // that row's type must be HoleWzd. Other hole types are left unlinked
                        // without an error.
                        if (sourceMatches.Length == 1 && sourceMatches[0].Get("type").AsString() == "HoleWzd")
                        {
                            IFeature? hole = doc.Extension.GetObjectByPersistReference3(
                                    Convert.FromBase64String(sourceIdentity), out int sourceStatus) as IFeature;
                            if (sourceStatus != (int)swPersistReferencedObjectStates_e.swPersistReferencedObject_Ok || hole is null)
                            {
                                throw new SwExportFailure("profile_identity", "native Thread source hole identity unavailable");
                            }
                            var wizard = hole.GetDefinition() as IWizardHoleFeatureData2;
                            if (wizard is null)
                            {
                                throw new SwExportFailure("profile_identity", "native Thread source Wizard definition unavailable");
                            }
                            ISketch? locationSketch = null;
                            try
                            {
                                // The nested finally blocks release selection access before the
                                // COM object itself is released, in that order.
                                if (!wizard.AccessSelections(doc, null))
                                {
                                    throw new SwExportFailure("profile_identity", "native Thread source Wizard points unavailable");
                                }
                                try
                                {
                                    // Every Wizard sketch point must belong to the same sketch,
                                    // compared with IsSame. The last owner seen becomes the
                                    // location sketch.
                                    foreach (object item in SwCom.Objs(wizard.GetSketchPoints()))
                                    {
                                        if (item is not ISketchPoint point)
                                        {
                                            throw new SwExportFailure("profile_identity", "native Wizard point unavailable");
                                        }
                                        ISketch? owner = point.GetSketch() as ISketch;
                                        if (locationSketch is not null && _sw.IsSame(locationSketch, owner) != 1)
                                        {
                                            throw new SwExportFailure("profile_identity",
                                                "native Wizard points have distinct owners");
                                        }
                                        locationSketch = owner;
                                    }
                                }
                                finally
                                {
                                    wizard.ReleaseSelectionAccess();
                                }
                            }
                            finally
                            {
                                Marshal.ReleaseComObject(wizard);
                            }
                            IFeature? locationFeature = null;
                            // The location sketch has to be found among the hole's own
                            // sub-features, exactly once, so that a persistent reference for it
                            // can be taken from that feature.
                            for (IFeature? candidate = hole.GetFirstSubFeature() as IFeature;
                                 candidate is not null; candidate = candidate.GetNextSubFeature() as IFeature)
                            {
                                if (candidate.GetSpecificFeature2() is ISketch sketch &&
                                    _sw.IsSame(sketch, locationSketch) == 1)
                                {
                                    if (locationFeature is not null)
                                    {
                                        throw new SwExportFailure("profile_identity",
                                            "native Wizard location sketch ambiguous");
                                    }
                                    locationFeature = candidate;
                                }
                            }
                            if (locationFeature is null)
                            {
                                throw new SwExportFailure("profile_identity", "native Wizard location sketch missing");
                            }
                            string locationIdentity = InspectionEvidence.PersistentReference(
                                doc.Extension.GetPersistReference3(locationFeature)).AsString();
                            JV.Object[] locationMatches = ((JV.Array)inspection.Get("features")).Items.Cast<JV.Object>().Where(
                                row => row.TryGet("persistent_reference", out JV identity) &&
                                    identity is JV.String value && value.Value == locationIdentity).ToArray();
                            if (locationMatches.Length != 1)
                            {
                                throw new SwExportFailure("profile_identity", "native Wizard location snapshot missing");
                            }
                            relation.Add("source_hole_feature", Json.Parse(Json.Write(sourceMatches[0])));
                            relation.Add("source_hole_location_sketch", Json.Parse(Json.Write(locationMatches[0])));
                        }
                    }
                }
                ((JV.Array)relations).Add(relation);
                // Written as UTF-8 without a byte-order mark.
                System.IO.File.WriteAllText(caseDir, Json.Write(caseRoot), new System.Text.UTF8Encoding(false));
                // The hash is taken again because the file has just changed. The same sourceRef
                // object is attached to every definition sharing this capture, so after the loop
                // they all carry the hash of the last write.
                sourceRef.Set("capture_sha256", new JV.String(SwIntake.Sha256OfFile(caseDir)));
                definition.Add("native_thread_profile_capture", sourceRef);
            }
            catch (Exception ex) when (ex is SwExportFailure or System.IO.IOException or
                UnauthorizedAccessException or COMException)
            {
                // Only these exception types are caught here. The message is both stored on the
                // definition and sent to the log, and the loop moves on.
                definition.Add("native_thread_profile_capture_error", new JV.String(ex.Message));
                _log("native Thread profile capture unavailable: " + ex.Message);
            }
        }
    }
    /// <summary>
    /// Sends a watchdog beat before scanning, since the scan below touches every solid body.
    /// </summary>
    void WeldBeadDefinition(IModelDoc2 doc, IFeature bead, JV.Object row)
    {
        SwWatchdog.BeatCurrent("inspect weld bead " + bead.Name);
        row.Add("definition_kind", S("weld_bead"));
        ReadField(row, "solid_body_count", () =>
        {
            int count = 0;
            // A body is counted once if its feature list contains the bead. The break stops
            // duplicate entries in one body from counting twice. For example, three bodies where
            // two list the bead gives 2.
            foreach (object scan in AllSolidBodies(doc))
            {
                foreach (object item in SwCom.Objs(((IBody2)scan).GetFeatures()))
                {
                    if (item is IFeature scanned && _sw.IsSame(scanned, bead) == 1)
                    {
                        count++;
                        break;
                    }
                }
            }
            return new JV.Number(count, true, false);
        });
    }
    /// <summary>
    /// Calls access once and, if it succeeds, reads every field in order and then calls release in
    /// a finally block. A watchdog beat is sent before the access call, before each field and
    /// before the release.
    /// </summary>
    void ReadSelectionFields(JV.Object row, string what, Func<bool> access, Action release,
        params (string Name, Func<JV> Read)[] fields)
    {
        Exception? failure = null;
        bool accessed = false;
        SwWatchdog.BeatCurrent("AccessSelections(" + what + ")");
        // Only COM and invalid-cast failures are caught here. Any other exception from access
        // propagates, and release is not called.
        try { accessed = access(); }
        catch (Exception ex) when (ex is COMException or InvalidCastException) { failure = ex; }
        // On failure the fields are still written through ReadField with a lambda that throws the
        // same reason, so every field name appears with one shared cause. release is not called
        // because nothing was acquired.
        if (!accessed)
        {
            Exception reason = failure ?? new NotSupportedException("AccessSelections returned false");
            foreach (var field in fields)
            {
                ReadField(row, field.Name, () => throw reason);
            }
            return;
        }

        try
        {
            foreach (var field in fields)
            {
                SwWatchdog.BeatCurrent(what + " " + field.Name);
                ReadField(row, field.Name, field.Read);
            }
        }
        finally
        {
            SwWatchdog.BeatCurrent("ReleaseSelectionAccess(" + what + ")");
            release();
        }
    }
    JV.Array ConnectionPoints(IStructuralMemberFeatureData data)
    {
        object[] raw = SwCom.Objs(data.GetConnectionPoints());
        // Any entry that is not a sketch point fails the whole list, with a message such as "2 of
        // 5 connection points are unavailable", instead of returning only some points.
        int unavailable = raw.Count(item => item is not ISketchPoint);
        if (unavailable > 0)
        {
            throw new NotSupportedException($"{unavailable} of {raw.Length} connection points are unavailable");
        }
        var points = new JV.Array();
        foreach (ISketchPoint point in raw.Cast<ISketchPoint>())
        {
            var entry = new JV.Object();
            entry.Add("id", S(PointId(point)));
            // The coordinates are in metres and are scaled by 1000 to millimetres, so an X of
            // 0.025 becomes 25.
            ReadField(entry, "model_mm", () => P(point.X * 1000, point.Y * 1000, point.Z * 1000));
            ReadField(entry, "connection_type", () => N(data.GetConnectionPointType(point)));
            points.Add(entry);
        }
        return points;
    }
}
