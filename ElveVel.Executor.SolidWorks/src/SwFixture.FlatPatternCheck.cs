/*
 * Runs fixture checks against SolidWorks part files and records what it sees as JSON receipts.
 * CheckFlatPattern starts its own session on a copy of a part. It temporarily unsuppresses the
 * part's single FlatPattern feature, snapshots the model before, during and after, and restores
 * the original suppression. ProbeSimpleHoleInterfaces binds to a running instance by process id
 * and opens a fresh copy of the source. It records simple-hole definition data around a
 * selection-access session and across a close and reopen, then checks that the source's bytes and
 * modification time did not change. ConfirmReplaySketch and ReplayPoint compare a planned single
 * sketch line with the native line through coordinate frames. Each probe writes its receipt on the
 * failure path as well as on success.
 */
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace ElveVel.Executor.SolidWorks
{
    public static partial class SwFixture
    {
        /// <summary>
        /// Needs an existing part copy and an output directory that does not exist yet. Returns the
        /// receipt object, which is also written to receipt.json in the output directory. Any
        /// failure is recorded in the receipt as status and error before it is rethrown.
        /// </summary>
        public static ElveVel.Executor.Core.JsonValue.Object CheckFlatPattern(string exe, string runDir, string ownedCopyPath, string outputDir)
        {
            // Full paths make the receipt record absolute locations and keep the before and after
            // hashes tied to the same file.
            ownedCopyPath = System.IO.Path.GetFullPath(ownedCopyPath);
            outputDir = System.IO.Path.GetFullPath(outputDir);
            if (!System.IO.File.Exists(ownedCopyPath)) throw new System.InvalidOperationException("owned part copy does not exist");
            // Requiring a fresh directory keeps receipts, logs and STEP files from earlier runs
            // out of this run's evidence.
            if (System.IO.Directory.Exists(outputDir) || System.IO.File.Exists(outputDir)) throw new System.InvalidOperationException("flat-pattern output directory must be fresh");
            System.IO.Directory.CreateDirectory(outputDir);
            var receipt = System.IO.Path.Combine(outputDir, "receipt.json");
            var result = new ElveVel.Executor.Core.JsonValue.Object();
            result.Add("schema", new ElveVel.Executor.Core.JsonValue.String("solidworks_flat_pattern_check.v1"));
            result.Add("owned_copy_path", new ElveVel.Executor.Core.JsonValue.String(ownedCopyPath));
            // This hash is compared with one taken in the outer finally to prove the session never
            // wrote to the copy.
            var before = FlatFixtureHash(ownedCopyPath);
            result.Add("source_sha256_before", new ElveVel.Executor.Core.JsonValue.String(before));
            // Each call overwrites the phase and rewrites the whole receipt, so after a crash the
            // file on disk shows the last phase that was reached.
            System.Action<string> save = value =>
            {
                result.Set("phase", new ElveVel.Executor.Core.JsonValue.String(value));
                System.IO.File.WriteAllText(receipt, ElveVel.Executor.Core.Json.Write(result));
            };
            // Appends one line per message to session.log, prefixed with a round-trip ("O") UTC
            // timestamp.
            System.Action<string> log = value => System.IO.File.AppendAllText(System.IO.Path.Combine(outputDir, "session.log"), System.DateTime.UtcNow.ToString("O") + " " + value + System.Environment.NewLine);
            save("before_start");
            try
            {
                using (var session = new SwSession(runDir, exe, log))
                {
                    // The Pid of the started session is recorded so the receipt names the process
                    // this run owned.
                    var first = session.Start(300);
                    result.Add("owned_pid", new ElveVel.Executor.Core.JsonValue.Number(first.Pid, true, false));
                    save("before_open");
                    var doc = OpenButtFixture(session.Sw, ownedCopyPath);
                    try
                    {
                        // Collects only features whose type name is exactly "FlatPattern". The
                        // count is saved before it is checked, so a wrong count still reaches the
                        // receipt.
                        var patterns = SwCom.Objs(doc.FeatureManager.GetFeatures(false)).Cast<Feature>().Where(f => f.GetTypeName2() == "FlatPattern").ToArray();
                        result.Add("flat_pattern_count", new ElveVel.Executor.Core.JsonValue.Number(patterns.Length, true, false));
                        save("patterns_resolved");
                        // Zero or several matches abort the run before any suppression state is
                        // touched.
                        if (patterns.Length != 1) throw new System.InvalidOperationException("requires exactly one actual FlatPattern feature; found " + patterns.Length);
                        var pattern = patterns[0];
                        // The initial suppression state is kept so the finally block can put the
                        // feature back exactly as it was found.
                        var suppressed = pattern.IsSuppressed();
                        result.Add("flat_pattern_name", new ElveVel.Executor.Core.JsonValue.String(pattern.Name));
                        result.Add("initially_suppressed", new ElveVel.Executor.Core.JsonValue.Bool(suppressed));
                        var measure = new SwMeasure(session.Sw, log);
                        // One SwMeasure instance serves the initial, flat and restored snapshots,
                        // so the three can be compared directly.
                        result.Add("initial", FlatFixtureState(session.Sw, doc, pattern, measure));
                        save("initial_observed");
                        try
                        {
                            // Exporting before unsuppressing captures the geometry as it was
                            // found.
                            SaveButtFixtureStep(doc, System.IO.Path.Combine(outputDir, "initial.step"));
                            save("before_unsuppress");
                            // The boolean from SetSuppression2 is only recorded. The actual
                            // suppression state is read back in the next snapshot.
                            result.Add("unsuppress_api_return", new ElveVel.Executor.Core.JsonValue.Bool(pattern.SetSuppression2((int)swFeatureSuppressionAction_e.swUnSuppressFeature, (int)swInConfigurationOpts_e.swThisConfiguration, null)));
                            save("before_flat_rebuild");
                            result.Add("flat_rebuild_api_return", new ElveVel.Executor.Core.JsonValue.Bool(doc.ForceRebuild3(false)));
                            result.Add("flat", FlatFixtureState(session.Sw, doc, pattern, measure));
                            save("flat_observed");
                            SaveButtFixtureStep(doc, System.IO.Path.Combine(outputDir, "flat-observed.step"));
                            save("flat_step_written");
                        }
                        catch (System.Exception error)
                        {
                            // The error is stored and rethrown, and the finally below still tries
                            // to restore the feature.
                            result.Add("attempt_error", new ElveVel.Executor.Core.JsonValue.String(error.ToString()));
                            throw;
                        }
                        finally
                        {
                            // Restoration has its own try, so a restore failure is recorded as
                            // restore_error separately from attempt_error.
                            try
                            {
                                // Suppresses the feature again if it started suppressed, otherwise
                                // unsuppresses it, always in this configuration only.
                                result.Add("restore_api_return", new ElveVel.Executor.Core.JsonValue.Bool(pattern.SetSuppression2(suppressed ? (int)swFeatureSuppressionAction_e.swSuppressFeature : (int)swFeatureSuppressionAction_e.swUnSuppressFeature, (int)swInConfigurationOpts_e.swThisConfiguration, null)));
                                result.Add("restore_rebuild_api_return", new ElveVel.Executor.Core.JsonValue.Bool(doc.ForceRebuild3(false)));
                                // Compares the live state with the captured initial state rather
                                // than trusting the API return values.
                                var restored = pattern.IsSuppressed() == suppressed;
                                result.Add("suppression_restored", new ElveVel.Executor.Core.JsonValue.Bool(restored));
                                result.Add("restored", FlatFixtureState(session.Sw, doc, pattern, measure));
                                save("restore_observed");
                                // If the attempt already failed, this exception replaces the one
                                // in flight; attempt_error still keeps the earlier one in the
                                // receipt.
                                if (!restored) throw new System.InvalidOperationException("flat-pattern suppression did not restore");
                            }
                            catch (System.Exception error)
                            {
                                result.Set("restore_error", new ElveVel.Executor.Core.JsonValue.String(error.ToString()));
                                throw;
                            }
                        }
                    }
                    finally { session.Sw.CloseDoc(doc.GetTitle()); }
                }
                // Reached only after the using block has disposed the session, so success means
                // the owned session also shut down without throwing.
                result.Add("status", new ElveVel.Executor.Core.JsonValue.String("observations_complete"));
                save("owned_session_disposed");
                return result;
            }
            catch (System.Exception error)
            {
                // Set overwrites a status that may already exist when the failure comes from the
                // final save.
                result.Set("status", new ElveVel.Executor.Core.JsonValue.String("failed"));
                result.Set("error", new ElveVel.Executor.Core.JsonValue.String(error.ToString()));
                throw;
            }
            finally
            {
                // Runs on every exit path. Because the returned object is this same result, the
                // caller also sees the keys added here.
                var after = FlatFixtureHash(ownedCopyPath);
                result.Add("source_sha256_after", new ElveVel.Executor.Core.JsonValue.String(after));
                result.Add("source_file_unchanged", new ElveVel.Executor.Core.JsonValue.Bool(before == after));
                // A changed hash marks the run failed even when every observation succeeded.
                if (before != after)
                {
                    result.Set("status", new ElveVel.Executor.Core.JsonValue.String("failed"));
                    result.Set("error", new ElveVel.Executor.Core.JsonValue.String("owned native copy changed on disk"));
                }
                // Written without updating phase, so phase keeps the last value passed to save.
                System.IO.File.WriteAllText(receipt, ElveVel.Executor.Core.Json.Write(result));
                // Throwing here replaces either the pending return or any earlier exception.
                if (before != after) throw new System.InvalidOperationException("owned native copy changed on disk");
            }
        }

        /// <summary>
        /// Builds one snapshot with these parts: suppression state, the what's-wrong count, the
        /// bend state, each feature's error code, native messages and mass measurements. Each query
        /// except the first two is wrapped, so one failing call adds an *_error field instead of
        /// losing the whole snapshot.
        /// </summary>
        private static ElveVel.Executor.Core.JsonValue.Object FlatFixtureState(global::SolidWorks.Interop.sldworks.ISldWorks sw, global::SolidWorks.Interop.sldworks.IModelDoc2 doc, Feature pattern, SwMeasure measure)
        {
            var result = new ElveVel.Executor.Core.JsonValue.Object();
            result.Add("pattern_suppressed", new ElveVel.Executor.Core.JsonValue.Bool(pattern.IsSuppressed()));
            // Not wrapped, so a failure of this call propagates out of the snapshot.
            result.Add("whats_wrong_count", new ElveVel.Executor.Core.JsonValue.Number(doc.Extension.GetWhatsWrongCount(), true, false));
            try
            {
                // Both the raw number and the enum name are stored. For a value with no enum
                // member, ToString yields the number as text.
                var state = doc.GetBendState();
                result.Add("bend_state", new ElveVel.Executor.Core.JsonValue.Number((int)state, true, false));
                result.Add("bend_state_name", new ElveVel.Executor.Core.JsonValue.String(((global::SolidWorks.Interop.swconst.swSMBendState_e)state).ToString()));
            }
            catch (System.Exception error) { result.Add("bend_state_error", new ElveVel.Executor.Core.JsonValue.String(error.Message)); }
            var features = new ElveVel.Executor.Core.JsonValue.Array();
            // Enumerates the features again on each snapshot, so rebuild changes to any feature
            // show up.
            foreach (Feature feature in SwCom.Objs(doc.FeatureManager.GetFeatures(false)))
            {
                var item = new ElveVel.Executor.Core.JsonValue.Object();
                item.Add("name", new ElveVel.Executor.Core.JsonValue.String(feature.Name));
                item.Add("type", new ElveVel.Executor.Core.JsonValue.String(feature.GetTypeName2()));
                try
                {
                    item.Add("suppressed", new ElveVel.Executor.Core.JsonValue.Bool(feature.IsSuppressed()));
                    // GetErrorCode2 returns the error code and reports through its out parameter
                    // whether it is only a warning.
                    var code = feature.GetErrorCode2(out var warning);
                    item.Add("error_code", new ElveVel.Executor.Core.JsonValue.Number(code, true, false));
                    item.Add("is_warning", new ElveVel.Executor.Core.JsonValue.Bool(warning));
                }
                catch (System.Exception error) { item.Add("observation_error", new ElveVel.Executor.Core.JsonValue.String(error.Message)); }
                features.Add(item);
            }
            result.Add("features", features);
            try
            {
                // Only the first out array is kept. Each message is stored through its ToString
                // text.
                var count = sw.GetErrorMessages(out var errors, out _, out _);
                result.Add("native_message_count", new ElveVel.Executor.Core.JsonValue.Number(count, true, false));
                var values = new ElveVel.Executor.Core.JsonValue.Array();
                foreach (var value in SwCom.Objs(errors)) values.Add(new ElveVel.Executor.Core.JsonValue.String(value.ToString()));
                result.Add("native_messages", values);
            }
            catch (System.Exception error) { result.Add("native_messages_error", new ElveVel.Executor.Core.JsonValue.String(error.Message)); }
            // The finally clears the selection whether measuring succeeds or fails, so no
            // selection is left behind for later steps.
            try
            {
                var measured = measure.Measure(doc);
                var material = new ElveVel.Executor.Core.JsonValue.Object();
                material.Add("volume_mm3", new ElveVel.Executor.Core.JsonValue.Number(measured.VolumeMm3, false, false));
                material.Add("surface_area_mm2", new ElveVel.Executor.Core.JsonValue.Number(measured.SurfaceAreaMm2, false, false));
                material.Add("solid_count", new ElveVel.Executor.Core.JsonValue.Number(measured.SolidCount, true, false));
                material.Add("surface_body_count", new ElveVel.Executor.Core.JsonValue.Number(measured.SurfaceBodyCount, true, false));
                material.Add("bbox_min", FlatFixtureVector(measured.BboxMin));
                material.Add("bbox_max", FlatFixtureVector(measured.BboxMax));
                material.Add("centroid", FlatFixtureVector(measured.Centroid));
                result.Add("material", material);
            }
            catch (System.Exception error) { result.Add("material_error", new ElveVel.Executor.Core.JsonValue.String(error.ToString())); }
            finally { doc.ClearSelection2(true); }
            return result;
        }

        /// <summary>
        /// Turns a vector into a three-element JSON array [X, Y, Z].
        /// </summary>
        private static ElveVel.Executor.Core.JsonValue.Array FlatFixtureVector(ElveVel.Executor.Core.Vec3 value)
        {
            var result = new ElveVel.Executor.Core.JsonValue.Array();
            result.Add(new ElveVel.Executor.Core.JsonValue.Number(value.X, false, false));
            result.Add(new ElveVel.Executor.Core.JsonValue.Number(value.Y, false, false));
            result.Add(new ElveVel.Executor.Core.JsonValue.Number(value.Z, false, false));
            return result;
        }

        /// <summary>
        /// Returns the SHA-256 of the file's contents as lowercase hex with no separators; for
        /// example, bytes AB 01 become "AB-01" from BitConverter, then "ab01".
        /// </summary>
        private static string FlatFixtureHash(string path)
        {
            using (var stream = System.IO.File.OpenRead(path))
            using (var hasher = System.Security.Cryptography.SHA256.Create())
                return System.BitConverter.ToString(hasher.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }


        /// <summary>
        /// Checks that the sketch holds the plan's single line, with endpoints matching within 1e-6
        /// mm in either direction. On success it returns the measured endpoints and the frame
        /// normal.
        /// </summary>
        private static ElveVel.Executor.Core.JsonValue.Object ConfirmReplaySketch(
            ElveVel.Executor.Core.SketchDefinition definition,
            global::SolidWorks.Interop.sldworks.ISketch sketch,
            ElveVel.Executor.Core.Frame actualFrame)
        {
            // Called only for its effect; the return value is discarded.
            ElveVel.Executor.Core.FrameMap.Between(definition.Frame, actualFrame, 1e-6);
            // Only non-construction entities that are not points count as the plan's geometry.
            var semantic = definition.Entities.Where(e => !e.Construction && e.Type != "point").ToArray();
            var native = SwCom.Objs(sketch.GetSketchSegments()).Cast<global::SolidWorks.Interop.sldworks.ISketchSegment>().Where(s => !s.ConstructionGeometry).ToArray();
            // Both sides must have exactly one such item: a line in the plan and an ISketchLine
            // among the non-construction native segments.
            if (semantic.Length != 1 || semantic[0].Type != "line" || native.Length != 1 || !(native[0] is global::SolidWorks.Interop.sldworks.ISketchLine nativeLine)) throw new System.InvalidOperationException("replay requires exactly the plan's one nonconstruction native line");
            // ToDictionary throws on duplicate point ids, and the indexers throw if a line
            // endpoint id has no point.
            var points = definition.Entities.Where(e => e.Type == "point").ToDictionary(e => e.Id);
            var start = points[semantic[0].StartId];
            var end = points[semantic[0].EndId];
            // Plan points lie in the sketch plane (z = 0) and are mapped to model space through
            // the plan frame. The .Value calls throw if a coordinate is null.
            var expectedStart = ReplayPoint(definition.Frame, start.X.Value, start.Y.Value, 0);
            var expectedEnd = ReplayPoint(definition.Frame, end.X.Value, end.Y.Value, 0);
            var nativeStart = (global::SolidWorks.Interop.sldworks.ISketchPoint)nativeLine.GetStartPoint2();
            var nativeEnd = (global::SolidWorks.Interop.sldworks.ISketchPoint)nativeLine.GetEndPoint2();
            // SolidWorks reports sketch point coordinates in metres. Multiplying by 1000 gives
            // millimetres to match the plan, and the result is mapped through the actual frame.
            var actualStart = ReplayPoint(actualFrame, nativeStart.X * 1000, nativeStart.Y * 1000, nativeStart.Z * 1000);
            var actualEnd = ReplayPoint(actualFrame, nativeEnd.X * 1000, nativeEnd.Y * 1000, nativeEnd.Z * 1000);
            // Takes the worse endpoint error in each pairing and keeps the smaller of the two. For
            // example, a plan line (0,0)-(10,0) against a native (10,0)-(0,0) gives 10
            // same-direction, 0 reversed, so the distance is 0.
            var sameDirection = System.Math.Max(expectedStart.DistanceTo(actualStart), expectedEnd.DistanceTo(actualEnd));
            var reversed = System.Math.Max(expectedStart.DistanceTo(actualEnd), expectedEnd.DistanceTo(actualStart));
            var distance = System.Math.Min(sameDirection, reversed);
            if (distance > 1e-6) throw new System.InvalidOperationException("native replay line differs from plan endpoints by " + distance.ToString("R") + " mm");
            var result = new ElveVel.Executor.Core.JsonValue.Object();
            result.Add("endpoint_distance_mm", new ElveVel.Executor.Core.JsonValue.Number(distance, false, false));
            result.Add("actual_start", FlatFixtureVector(actualStart));
            result.Add("actual_end", FlatFixtureVector(actualEnd));
            // The actual frame's Z axis is recorded as the sketch normal.
            result.Add("actual_normal", FlatFixtureVector(actualFrame.Z));
            return result;
        }

        /// <summary>
        /// Maps local coordinates to model space as origin + x·X + y·Y + z·Z. For example, origin
        /// (1,2,3) with unit axes and local (5,6,0) gives (6,8,3).
        /// </summary>
        private static ElveVel.Executor.Core.Vec3 ReplayPoint(ElveVel.Executor.Core.Frame frame, double x, double y, double z)
        {
            return new ElveVel.Executor.Core.Vec3(
                frame.Origin.X + x * frame.X.X + y * frame.Y.X + z * frame.Z.X,
                frame.Origin.Y + x * frame.X.Y + y * frame.Y.Y + z * frame.Z.Y,
                frame.Origin.Z + x * frame.X.Z + y * frame.Y.Z + z * frame.Z.Z);
        }

        /// <summary>
        /// Default probe: no known parameter and no late-dispatch readings.
        /// </summary>
        public static ElveVel.Executor.Core.JsonValue.Object ProbeSimpleHoleInterfaces(int pid,string source,string output)
        {
            return ProbeSimpleHoleInterfaces(pid,source,output,null,false);
        }
        public static ElveVel.Executor.Core.JsonValue.Object ProbeSimpleHoleKnownParameter(int pid,string source,string localIdentifier,string output)
        {
            // Accepts 1 to 200 characters of letters, digits or underscore only, so dotted
            // qualified names and wildcard patterns are rejected. char.IsLetterOrDigit also admits
            // non-ASCII letters.
            if(string.IsNullOrWhiteSpace(localIdentifier)||localIdentifier.Length>200||localIdentifier.Any(c=>!(char.IsLetterOrDigit(c)||c=='_')))throw new SwExportFailure("precondition","supply one observed feature-local native identifier, not a pattern or qualified name");
            return ProbeSimpleHoleInterfaces(pid,source,output,localIdentifier,false);
        }
        /// <summary>
        /// Same probe, with the late-dispatch keys added to every observation.
        /// </summary>
        public static ElveVel.Executor.Core.JsonValue.Object ProbeSimpleHoleLateDispatch(int pid,string source,string output)
        {
            return ProbeSimpleHoleInterfaces(pid,source,output,null,true);
        }
        /// <summary>
        /// Core of the three public probes. knownParameter adds dimension lookups, and lateDispatch
        /// adds SwCom.Param readings.
        /// </summary>
        static ElveVel.Executor.Core.JsonValue.Object ProbeSimpleHoleInterfaces(int pid,string source,string output,string knownParameter,bool lateDispatch=false)
        {
            source=System.IO.Path.GetFullPath(source); output=System.IO.Path.GetFullPath(output);
            if(!System.IO.File.Exists(source)||System.IO.Directory.Exists(output)||System.IO.File.Exists(output))throw new SwExportFailure("precondition","Simple interface fixture needs existing owned source and fresh output");
            // The source's hash and last-write ticks are captured before anything opens it and are
            // compared again in the final finally.
            var expected=SwIntake.Sha256OfFile(source); var expectedWrite=System.IO.File.GetLastWriteTimeUtc(source).Ticks; System.IO.Directory.CreateDirectory(output);
            // Log is the local function at the end of this method, which writes through a
            // SimpleInterfaceSession rooted at output.
            System.Action<string> log=Log;
            var receipt=new ElveVel.Executor.Core.JsonValue.Object();
            receipt.Add("schema",new ElveVel.Executor.Core.JsonValue.String("solidworks_simple_interface_probe.v1"));
            receipt.Add("source_sha256",new ElveVel.Executor.Core.JsonValue.String(expected));
            receipt.Add("source_last_write_utc_ticks",new ElveVel.Executor.Core.JsonValue.String(expectedWrite.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            // The "N" format gives a 32-hex-digit name without dashes. Copy with overwrite false
            // throws rather than replace an existing file.
            var working=System.IO.Path.Combine(output,"simple_interface_"+System.Guid.NewGuid().ToString("N")+".sldprt"); System.IO.File.Copy(source,working,false);
            // Verifying the copy first means a later byte difference cannot come from a bad copy.
            if(SwIntake.Sha256OfFile(working)!=expected)throw new SwExportFailure("source_mismatch","Simple interface copy differs before open");
            // Binds to the given process and confirms the bound instance reports that same process
            // id.
            var sw=SwRot.BindByPid(pid,5000,log); if(sw==null||sw.GetProcessID()!=pid)throw new SwExportFailure("solidworks_bind","explicit instance unavailable");
            // Never reuse/close the human's document; fixture requires absence.
            if(sw.GetOpenDocumentByName(source)!=null||sw.GetOpenDocumentByName(working)!=null)throw new SwExportFailure("precondition","Simple interface source/copy must not be open");
            // The previously active document is kept so the final finally can reactivate it
            // without a rebuild.
            var priorActive=sw.ActiveDoc as global::SolidWorks.Interop.sldworks.IModelDoc2;

            // Shared with observe: owner is replaced after the reopen, and ownerReference is how
            // the same feature is found again.
            global::SolidWorks.Interop.sldworks.IModelDoc2 doc=null; int errors=0,warnings=0; global::SolidWorks.Interop.sldworks.IFeature owner=null; byte[] ownerReference=null;
            // x is the phase label prefixed to every key. With accessed true, the caller's data
            // object is used and left for the caller to release. Otherwise the definition is
            // fetched here and its COM object released in the finally. Integer direction keys 0
            // and 1 become "first" and "second", other integers use their number, and non-integer
            // keys are skipped. A null definition writes no direction or array keys.
            void observe(string x,bool accessed,global::SolidWorks.Interop.sldworks.ISimpleHoleFeatureData2 accessedData){if(owner==null)throw new SwExportFailure("native_step","Simple hole feature not found for " + x);var data=accessed?accessedData:owner.GetDefinition() as global::SolidWorks.Interop.sldworks.ISimpleHoleFeatureData2;try{if(data!=null){var directions=new ElveVel.Executor.Core.JsonValue.Object();foreach(System.Collections.DictionaryEntry entry in data.GetDirections2())if(entry.Key is int)directions.Add(((int)entry.Key)==0?"first":((int)entry.Key)==1?"second":entry.Key.ToString(),ElveVel.Executor.Core.InspectionEvidence.Structured(entry.Value));var arrays=new ElveVel.Executor.Core.JsonValue.Object();arrays.Add("ChamferAngle",ElveVel.Executor.Core.InspectionEvidence.Structured(data.GetChamferAngle2()));arrays.Add("ChamferParameters",ElveVel.Executor.Core.InspectionEvidence.Structured(data.GetChamferParameters2()));arrays.Add("ConditionalFaceSelection",ElveVel.Executor.Core.InspectionEvidence.Structured(data.GetConditionalFaceSelection2()));arrays.Add("CounterBoreAngle",ElveVel.Executor.Core.InspectionEvidence.Structured(data.GetCounterBoreAngle2()));arrays.Add("CounterBoreParameters",ElveVel.Executor.Core.InspectionEvidence.Structured(data.GetCounterBoreParameters2()));arrays.Add("CounterSinkAngle",ElveVel.Executor.Core.InspectionEvidence.Structured(data.GetCounterSinkAngle2()));arrays.Add("CounterSinkParameters",ElveVel.Executor.Core.InspectionEvidence.Structured(data.GetCounterSinkParameters2()));arrays.Add("NPTData",ElveVel.Executor.Core.InspectionEvidence.Structured(data.GetNPTData2()));arrays.Add("SimpleHoleCSinkSizeTable",ElveVel.Executor.Core.InspectionEvidence.Structured(data.GetSimpleHoleCSinkSizeTable2()));arrays.Add("SimpleHoleCBoreSizeTable",ElveVel.Executor.Core.InspectionEvidence.Structured(data.GetSimpleHoleCboreSizeTable2()));arrays.Add("SimpleHoleSizeTable",ElveVel.Executor.Core.InspectionEvidence.Structured(data.GetSimpleHoleSizeTable2()));receipt.Add(x+"_second_direction",directions);receipt.Add(x+"_two_dimension_arrays",arrays);}}finally{if(!accessed&&data!=null&&System.Runtime.InteropServices.Marshal.IsComObject(data))System.Runtime.InteropServices.Marshal.ReleaseComObject(data);}
                // The known parameter is read as an IDimension, and the null-conditional reads
                // record null when it is not one. In late-dispatch mode the direct and
                // late-dispatch keys are filled with SwCom.Param on the owner seen as object, or
                // with "<not-requested>" markers when no identifier was given.
                receipt.Add(x+"_origin_positions",ElveVel.Executor.Core.InspectionEvidence.Structured(owner.Parameter("Origin Positions")));receipt.Add(x+"_model_positions",ElveVel.Executor.Core.InspectionEvidence.Structured(owner.Parameter("Model Positions")));if(knownParameter!=null){var observed=owner.Parameter(knownParameter) as global::SolidWorks.Interop.sldworks.IDimension;receipt.Add(x+"_known_parameter_name",ElveVel.Executor.Core.InspectionEvidence.Structured(observed?.Name));receipt.Add(x+"_known_parameter_system_value",ElveVel.Executor.Core.InspectionEvidence.Structured(observed?.SystemValue));receipt.Add(x+"_known_parameter_display_value",ElveVel.Executor.Core.InspectionEvidence.Structured(observed?.Value));}if(lateDispatch){if(knownParameter!=null){var item=owner as object;receipt.Add(x+"_known_parameter_direct",ElveVel.Executor.Core.InspectionEvidence.Structured(SwCom.Param(item,knownParameter)));receipt.Add(x+"_known_parameter_late_dispatch",ElveVel.Executor.Core.InspectionEvidence.Structured(SwCom.Param(item,knownParameter)));}else{receipt.Add(x+"_known_parameter_direct",new ElveVel.Executor.Core.JsonValue.String("<not-requested>"));receipt.Add(x+"_known_parameter_late_dispatch",new ElveVel.Executor.Core.JsonValue.String("<not-requested>"));}}}
            // The finally closes the open document. A nested finally then runs even if that close
            // throws: it rechecks the source hash and mtime and the copy's hash, writes
            // result.json, and tries to reactivate the prior document, logging a COMException code
            // instead of rethrowing. Last, it throws source_mismatch if the source changed. These
            // keys land on the same receipt object that is returned.
            using(SwSession.BorrowForFixture(sw,output,log)){
            // Sequence: open the copy and find the simple-hole owner, save its persistent
            // reference, observe, then export before.step. Next: access selections, observe,
            // release, rebuild, observe, export after.step. Then close the copy and confirm it is
            // closed. Finally, reopen it, find the owner again by its reference, observe before
            // and after a rebuild, and export reopened.step.
            try{doc=OpenButtFixture(sw,working);owner=SimpleInterfaceOwner(doc,null);ownerReference=((global::SolidWorks.Interop.sldworks.IModelDocExtension)doc.Extension).GetPersistReference3(owner) as byte[];if(knownParameter!=null){receipt.Add("observed_local_identifier",new ElveVel.Executor.Core.JsonValue.String(knownParameter));receipt.Add("parameter_interpretation",new ElveVel.Executor.Core.JsonValue.String("lookup only; existence/editability does not identify active second direction or end enum"));}receipt.Add("solidworks_revision",new ElveVel.Executor.Core.JsonValue.String(sw.RevisionNumber()));receipt.Add("owned_working_path",new ElveVel.Executor.Core.JsonValue.String(working));receipt.Add("owner_reference",ElveVel.Executor.Core.InspectionEvidence.PersistentReference(ownerReference));observe("opened",false,null);SwReverseCapture.SaveStep(doc,System.IO.Path.Combine(output,"before.step"),log);
                // Exercise only the feature's native selection/access session.
                // Do not call accessor/size-run APIs or mutate geometry/options.
                var data=owner.GetDefinition() as global::SolidWorks.Interop.sldworks.ISimpleHoleFeatureData2;bool accessed=false;try{if(data==null)throw new SwExportFailure("native_step","Simple2 interface unavailable for guarded rollback phase");accessed=data.AccessSelections(doc,null);receipt.Add("access_selections",new ElveVel.Executor.Core.JsonValue.Bool(accessed));if(accessed)observe("accessed",true,data);}finally{if(accessed)data.ReleaseSelectionAccess();if(data!=null&&System.Runtime.InteropServices.Marshal.IsComObject(data))System.Runtime.InteropServices.Marshal.ReleaseComObject(data);}observe("released",false,null);receipt.Add("force_rebuild_before_close",new ElveVel.Executor.Core.JsonValue.Bool(doc.ForceRebuild3(false)));observe("rebuilt",false,null);SwReverseCapture.SaveStep(doc,System.IO.Path.Combine(output,"after.step"),log);var title=doc.GetTitle();sw.CloseDoc(title);doc=null;if(sw.GetOpenDocumentByName(working)!=null)throw new SwExportFailure("precondition","owned Simple probe copy did not close");doc=OpenButtFixture(sw,working);owner=SimpleInterfaceOwner(doc,ownerReference);observe("reopened_before_rebuild",false,null);receipt.Add("force_rebuild_after_reopen",new ElveVel.Executor.Core.JsonValue.Bool(doc.ForceRebuild3(false)));observe("reopened",false,null);SwReverseCapture.SaveStep(doc,System.IO.Path.Combine(output,"reopened.step"),log);receipt.Add("completed",new ElveVel.Executor.Core.JsonValue.Bool(true));return receipt;}
            finally{try{if(doc!=null)sw.CloseDoc(doc.GetTitle());}finally{bool unchanged=System.IO.File.Exists(source)&&SwIntake.Sha256OfFile(source)==expected&&System.IO.File.GetLastWriteTimeUtc(source).Ticks==expectedWrite;receipt.Add("source_unchanged",new ElveVel.Executor.Core.JsonValue.Bool(unchanged));receipt.Add("owned_copy_bytes_unchanged",new ElveVel.Executor.Core.JsonValue.Bool(System.IO.File.Exists(working)&&SwIntake.Sha256OfFile(working)==expected));SimpleProbeWrite(output,"result.json",receipt);if(priorActive!=null)try{sw.ActivateDoc3(priorActive.GetTitle(),false,(int)swRebuildOnActivation_e.swDontRebuildActiveDoc,ref errors);}catch(System.Runtime.InteropServices.COMException e){log("prior active document restore unavailable: "+e.ErrorCode);}if(!unchanged)throw new SwExportFailure("source_mismatch","Simple interface probe changed original source bytes or mtime");}}
            }
            // The Simple interface session log (SimpleInterfaceSession) under this output.
            void Log(string value) => new SimpleInterfaceSession { output = output }.Log(value);
        }
        /// <summary>
        /// Writes the JSON as UTF-8 without a byte-order mark, replacing any existing file of that
        /// name.
        /// </summary>
        private static void SimpleProbeWrite(string directory, string name, ElveVel.Executor.Core.JsonValue value)
        {
            System.IO.File.WriteAllText(System.IO.Path.Combine(directory, name), ElveVel.Executor.Core.Json.Write(value), new System.Text.UTF8Encoding(false));
        }
    }
}
