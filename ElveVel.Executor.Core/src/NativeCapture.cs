/*
 * Plans and bounds native SolidWorks geometry capture for an assembly, working on parsed
 * inspection JSON and on the files of a capture output directory. Collection walks the inspected
 * component tree into sorted, de-duplicated part and subassembly document/configuration pairs.
 * Per-part helpers split the checkpoint and time budgets, choose which top-level features become
 * prefix checkpoints, and decide when to recycle the native session. Once parts sit under
 * parts/pNN folders, FitToLimits estimates the upload ZIP, then deletes prefix STEP files and
 * prunes their capture.json entries until the estimate fits. BuildManifest and SubassemblyRecord
 * produce the JSON records that go with the files. All working state lives on disk or in
 * arguments; the class itself holds only constants and a compiled pattern.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ElveVel.Executor.Core {
    /// <summary>
    /// Contract and planning logic for native SolidWorks geometry capture:
    /// checkpoint selection, per-part budgets, upload-limit fitting, part
    /// and subassembly pair collection, and the capture manifest.
    /// </summary>
    public static class NativeCapture {
        /// <summary>
        /// Written as the "schema" value of every manifest BuildManifest returns.
        /// </summary>
        public const string SchemaName = "solidworks_native_capture.v1";

        /// <summary>
        /// Inclusive cap on distinct part document/configuration pairs.
        /// </summary>
        public const int MaxPartPairs = 512;

        /// <summary>
        /// Failure detail CollectPartPairs raises when more than MaxPartPairs pairs are found.
        /// </summary>
        public const string TooManyPartsMessage = "SolidWorks starts support at most 512 part documents/configurations";

        /// <summary>
        /// Failure detail CollectPartPairs raises when the component walk yields no part pair.
        /// </summary>
        public const string NoPartsMessage = "This SolidWorks assembly has no unsuppressed part documents to start from";

        /// <summary>
        /// Inclusive cap on subassembly document/configuration pairs.
        /// </summary>
        public const int MaxSubassemblyPairs = 256;

        public const string TooManySubassembliesDetail =
            "the capture inspects at most 256 subassembly documents/configurations";

        /// <summary>
        /// Feature types that are never checkpoint candidates.
        /// </summary>
        public static readonly HashSet<string> SkippedFeatureTypes = new HashSet<string>(StringComparer.Ordinal) {
            "CommentsFolder", "FavoriteFolder", "HistoryFolder", "SelectionSetFolder",
            "SensorFolder", "DocsFolder", "DetailCabinet", "NotesAreaFtrFolder",
            "AnnotationViewFeat", "InkMarkupFolder", "SurfaceBodyFolder",
            "SolidBodyFolder", "CutListFolder", "EnvFolder", "AmbientLight",
            "DirectionLight", "EqnFolder", "MaterialFolder", "OriginProfileFeature",
            "RefPlane", "RefPoint", "RefPointFtrFolder", "RefAxisFtrFolder",
            "RefPlaneFtrFolder", "ProfileFtrFolder", "FeatSolidBodyFolder",
            "FeatSurfaceBodyFolder", "FtrFolder", "DetailFolder",
            "MateReferenceGroupFolder", "PosGroupFolder", "CosmeticThread",
            "Attribute", "FlatPattern", "RefAxis", "SketchBlockInst",
            "SketchBlockDef", "FoldUpDownSketchFolder", "UiBend", "SheetMetal",
            "RefSurface", "ConfigCommentsFolder", "AlignGroup", "SubWeldFolder",
            "CoordSys", "CoordinateSystem", "Helix", "ConfigTableFolder",
            "DesignTableFeature", "NativeConfigurationTableFeature",
            "ProfileFeature", "3DProfileFeature",
        };

        /// <summary>
        /// Prefix checkpoints one part can spend.
        /// </summary>
        public const int MaxCheckpointsPerPart = 16;

        /// <summary>
        /// Prefix checkpoints per assembly capture, the sum over parts.
        /// </summary>
        public const int MaxCheckpointsPerCapture = 2045;

        /// <summary>
        /// Checkpoint time budget for one capture's whole walk loop.
        /// </summary>
        public const double MaxCheckpointSecondsPerCapture = 1200.0;

        /// <summary>
        /// Upload size bounds of a capture package.
        /// </summary>
        public const long MaxCaptureZipBytes = 1_073_741_824L;
        /// <summary>
        /// Limit on the summed raw file sizes, pending entry included, that FitToLimits enforces; 4
        /// GiB.
        /// </summary>
        public const long MaxCaptureUncompressedBytes = 4_294_967_296L;
        /// <summary>
        /// Entry limit FitToLimits checks, counting the pending entry as one more than the gathered
        /// files.
        /// </summary>
        public const int MaxCaptureEntries = 4096;

        /// <summary>
        /// Margin kept under the ZIP limit when fitting a capture to the
        /// upload limits.
        /// </summary>
        public const long ZipEstimateMarginBytes = 1_048_576L;

        /// <summary>
        /// Number of part pairs after which the native session is recycled
        /// while pairs remain.
        /// </summary>
        public const int SessionRecyclePairs = 64;

        /// <summary>
        /// Checkpoint feature names among the unsuppressed, top-level,
        /// named features whose type is not skipped. Nothing is selected
        /// when the final feature is undescribed. Selection starts at the
        /// last undescribed feature before the final one and spreads the
        /// remaining budget evenly up to the feature before the final one.
        /// </summary>
        public static List<string> SelectCheckpoints(JsonValue.Array features, int limit) {
            // To become a candidate, an item must be an object that is not flagged suppressed and
            // has no non-empty parent_name, so only top-level features qualify. It also needs a
            // string type outside SkippedFeatureTypes and a string name; any other item is
            // skipped, not rejected.
            List<JsonValue.Object> candidates = new List<JsonValue.Object>();
            foreach (var item in features.Items) {
                var feature = item as JsonValue.Object;
                if (feature == null) {
                    continue;
                }
                JsonValue value;
                if (feature.TryGet("suppressed", out value) && value is JsonValue.Bool && ((JsonValue.Bool)value).Value) {
                    continue;
                }
                if (feature.TryGet("parent_name", out value) && value is JsonValue.String && ((JsonValue.String)value).Value.Length > 0) {
                    continue;
                }
                if (!feature.TryGet("type", out value) || !(value is JsonValue.String) || SkippedFeatureTypes.Contains(((JsonValue.String)value).Value)) {
                    continue;
                }
                if (!feature.TryGet("name", out value) || !(value is JsonValue.String)) {
                    continue;
                }
                candidates.Add(feature);
            }
            var selected = new List<string>();
            // The last candidate is the part's final state and is never itself a checkpoint; with
            // fewer than two candidates there is nothing before it to select.
            int finalIndex = candidates.Count - 1;
            if (limit <= 0 || finalIndex <= 0 || Undescribed(candidates[finalIndex])) {
                return selected;
            }
            // This scan leaves firstSelectable at the last undescribed candidate before the final
            // one, or at 0 when there is none, so checkpoints start after the last feature the
            // definitions cannot describe.
            int firstSelectable = 0;
            for (int i = 0; i < finalIndex; i++) {
                if (Undescribed(candidates[i])) {
                    firstSelectable = i;
                }
            }

            var indices = new List<int>();
            int remaining = limit;
            // An undescribed start feature is always taken and costs one slot; a described one at
            // index 0 is only where the spread begins. If this uses the last slot, remaining is 0
            // and the spread below adds nothing, because the loop body never runs and so never
            // divides by zero.
            if (Undescribed(candidates[firstSelectable])) {
                indices.Add(firstSelectable);
                firstSelectable++;
                remaining--;
            }
            int span = finalIndex - firstSelectable;
            // When the budget covers every feature between the start and the final one, each of
            // them is taken.
            if (span <= remaining) {
                for (int i = 0; i < span; i++) {
                    indices.Add(firstSelectable + i);
                }
            } else {
                for (int slot = 1; slot <= remaining; slot++) {
                    // Integer ceiling of slot*span/remaining, minus one, computed in long so the
                    // product cannot overflow int. Example with span 9 and remaining 4: the
                    // ceilings are 3, 5, 7 and 9, giving offsets 2, 4, 6 and 8. The last slot
                    // always lands on span-1, the feature just before the final one.
                    indices.Add(firstSelectable + (int)(((long)slot * span + remaining - 1) / remaining) - 1);
                }
            }
            foreach (int index in indices) {
                selected.Add(candidates[index].Get("name").AsString());
            }
            return selected;
        }

        /// <summary>
        /// A row counts as undescribed when it has no definition object, or when its definition
        /// status is exactly "not_supported"; a definition without a string status counts as
        /// described.
        /// </summary>
        private static bool Undescribed(JsonValue.Object row) {
            JsonValue value;
            JsonValue.Object definition;
            if (!row.TryGet("definition", out value) || (definition = value as JsonValue.Object) == null) {
                return true;
            }
            if (definition.TryGet("status", out value) && value is JsonValue.String) {
                return ((JsonValue.String)value).Value == "not_supported";
            }
            return false;
        }

        /// <summary>
        /// Checkpoint allowance for one part: the remaining budget split
        /// evenly over the remaining parts, at least one and at most
        /// <see cref="MaxCheckpointsPerPart"/>.
        /// </summary>
        public static int PartCheckpointLimit(int budgetLeft, int partsLeft) {
            // Zero when either count is non-positive. Otherwise 2045 left over 100 parts gives 20,
            // capped to 16, and 5 left over 10 parts gives 0, raised to 1. So every remaining part
            // gets at least one checkpoint, even when the budget is smaller than the number of
            // parts.
            if (budgetLeft <= 0 || partsLeft <= 0) {
                return 0;
            }
            return Math.Min(MaxCheckpointsPerPart, Math.Max(1, budgetLeft / partsLeft));
        }

        /// <summary>
        /// Number of prefix checkpoint files directly under
        /// <paramref name="partDir"/>.
        /// </summary>
        public static int PrefixFileCount(string partDir) {
            // A missing folder counts as zero, and subfolders are not searched.
            if (!Directory.Exists(partDir)) {
                return 0;
            }
            return Enumerable.Count(Directory.GetFiles(partDir), file => IsPrefixStep(Path.GetFileName(file)));
        }

        /// <summary>
        /// Whether the native session must be recycled before the next part
        /// pair: it has captured at least <see cref="SessionRecyclePairs"/>
        /// pairs and pairs remain.
        /// </summary>
        public static bool ShouldRecycleSession(int capturedInSession, int remaining) {
            // Example: after 64 pairs with 3 still to go, the session is recycled; after the last
            // pair (remaining 0) it is not.
            return capturedInSession >= SessionRecyclePairs && remaining > 0;
        }

        /// <summary>
        /// Seconds granted to one part: what is left of the time budget
        /// split evenly over the remaining parts.
        /// </summary>
        public static double PartCheckpointSeconds(double secondsLeft, int partsLeft) {
            // Example: 1200 seconds left over 40 parts gives 30 seconds each. Unlike
            // PartCheckpointLimit, there is no floor or cap.
            if (secondsLeft <= 0 || partsLeft <= 0) {
                return 0;
            }
            return secondsLeft / partsLeft;
        }

        /// <summary>
        /// Drops prefix checkpoints until the estimated upload package,
        /// including the pending entry, fits the upload limits with a margin
        /// under the ZIP limit.
        /// </summary>
        public static int FitToUploadLimits(string outputDir, string pendingName, long pendingBytes, Action<string> log) {
            // The ZIP target is 1 GiB less 1 MiB, which is 1,072,693,248 bytes; the raw limit is
            // MaxCaptureUncompressedBytes.
            return FitToLimits(
                outputDir,
                pendingName,
                pendingBytes,
                unchecked(MaxCaptureZipBytes - ZipEstimateMarginBytes),
                MaxCaptureUncompressedBytes,
                log);
        }

        /// <summary>
        /// Like <see cref="FitToUploadLimits"/> but against explicit
        /// limits.
        /// </summary>
        public static int FitToLimits(string outputDir, string pendingName, long pendingBytes, long zipTarget, long rawLimit, Action<string> log) {
            // Only root.json, root.step and the files under parts whose relative name passes
            // IsCaptureEntry are counted. The pending entry is added separately through
            // pendingName and pendingBytes. CapturePayloadFiles throws if it meets a link below
            // parts.
            string root = Path.GetFullPath(outputDir);
            var entries = new List<CaptureEntry>();
            string rootJson = Path.Combine(root, "root.json");
            if (File.Exists(rootJson)) {
                entries.Add(new CaptureEntry("root.json", rootJson));
            }
            string rootStep = Path.Combine(root, "root.step");
            if (File.Exists(rootStep)) {
                entries.Add(new CaptureEntry("root.step", rootStep));
            }
            string partsRoot = Path.Combine(root, "parts");
            if (Directory.Exists(partsRoot)) {
                foreach (var path in CapturePayloadFiles(partsRoot)) {
                    // Builds the archive-style name with forward slashes, e.g.
                    // parts/p03/prefix-00002.step; the pattern check and the ordinal sorts use
                    // this form.
                    string name = "parts/" + path.Substring(partsRoot.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                    if (IsCaptureEntry(name)) {
                        entries.Add(new CaptureEntry(name, path));
                    }
                }
            }

            const long eocdSuffix = 22;
            // Costs that never change while dropping: the pending entry's headers and bytes, and
            // the 22-byte end-of-central-directory record.
            long fixedOverhead = ZipEntryOverhead(pendingName) + pendingBytes + eocdSuffix;
            long raw = pendingBytes + entries.Sum(e => e.Raw);
            // Fast path: raw sizes bound the stored payloads from above, so if even this estimate
            // fits, nothing is compressed and nothing is dropped.
            if (fixedOverhead + entries.Sum(e => ZipEntryOverhead(e.Name) + e.Raw) <= zipTarget && raw <= rawLimit && entries.Count + 1 <= MaxCaptureEntries) {
                return 0;
            }
            foreach (var entry in entries) {
                // Each payload is estimated by actually deflating the file, keeping the raw size
                // when deflate would not shrink it; this reads every counted file once.
                entry.Payload = Math.Min(entry.Raw, DeflatedLength(entry.Path));
            }
            long zip = fixedOverhead + entries.Sum(e => ZipEntryOverhead(e.Name) + e.Payload);
            var drops = new List<CaptureEntry>();
            // Removes the first, ordinal-smallest entry of the given list and subtracts its share
            // from both running totals, so Over always reflects only the files still kept.
            void Drop(List<CaptureEntry> prefixes) {
                var victim = prefixes[0];
                prefixes.RemoveAt(0);
                drops.Add(victim);
                zip -= ZipEntryOverhead(victim.Name) + victim.Payload;
                raw -= victim.Raw;
            }
            // The +1 counts the pending entry, and subtracting drops.Count lowers the entry count
            // as files go.
            bool Over() {
                return zip > zipTarget || raw > rawLimit || entries.Count + 1 - drops.Count > MaxCaptureEntries;
            }
            var groups = new List<List<CaptureEntry>>();
            var others = new List<CaptureEntry>();
            // Prefix STEP files are grouped by part folder. Those listed among that folder's
            // capture.json checkpoints form one name-sorted group; the rest are treated as stray
            // singles.
            foreach (var group in entries.Where(e => IsPrefixStep(Path.GetFileName(e.Path))).GroupBy(e => Path.GetDirectoryName(e.Path))) {
                var listed = ListedPrefixes(Path.Combine(group.Key, "capture.json"));
                groups.Add(group.Where(e => listed.Contains(Path.GetFileName(e.Path))).OrderBy(e => e.Name, StringComparer.Ordinal).ToList());
                others.AddRange(group.Where(e => !listed.Contains(Path.GetFileName(e.Path))));
            }
            // Singles are dropped in ordinal name order across all folders.
            var singles = others.OrderBy(e => e.Name, StringComparer.Ordinal).ToList();
            // Unlisted prefixes go first, then one prefix at a time from the
            // folder with the largest payload, keeping each folder's last
            // prefix as long as any folder has more than one.
            while (singles.Count > 0 && Over()) {
                Drop(singles);
            }
            while (Over()) {
                // Folders holding several listed prefixes are drained before any folder loses its
                // last one; empty groups are never picked.
                var candidates = groups.Where(prefixes => prefixes.Count > 1).ToList();
                if (candidates.Count == 0) {
                    candidates = groups.Where(prefixes => prefixes.Count == 1).ToList();
                }
                // Stops once no prefix is left to drop, even if the estimate is still over; the
                // return value is then the number dropped so far.
                if (candidates.Count == 0) {
                    break;
                }
                // Ties in payload go to the folder whose next prefix sorts first. Within a folder,
                // the lowest-numbered prefix goes first because each group is sorted by name.
                Drop(candidates.OrderByDescending(prefixes => prefixes.Sum(e => e.Payload))
                    .ThenBy(prefixes => prefixes[0].Name, StringComparer.Ordinal).First());
            }

            // For each affected folder, capture.json is rewritten before its files are deleted.
            // Every key keeps its original order, and only checkpoints whose step_path is a
            // dropped file name are removed. The file is written as UTF-8 without a byte-order
            // mark.
            foreach (var group in drops.GroupBy(e => Path.GetDirectoryName(e.Path))) {
                string capturePath = Path.Combine(group.Key, "capture.json");
                if (File.Exists(capturePath)) {
                    var document = (JsonValue.Object)Json.Parse(File.ReadAllText(capturePath));
                    var removed = new HashSet<string>(group.Select(e => Path.GetFileName(e.Path)), StringComparer.Ordinal);
                    var kept = new JsonValue.Array();
                    foreach (var item in ((JsonValue.Array)document.Get("checkpoints")).Items) {
                        if (!removed.Contains(((JsonValue.Object)item).Get("step_path").AsString())) {
                            kept.Add(item);
                        }
                    }
                    var updated = new JsonValue.Object();
                    foreach (var pair in document.Items) {
                        updated.Add(pair.Key, pair.Key == "checkpoints" ? (JsonValue)kept : pair.Value);
                    }
                    File.WriteAllText(capturePath, Json.Write(updated), new System.Text.UTF8Encoding(false));
                }
                // Dropped files are deleted even in a folder that has no capture.json.
                foreach (var entry in group) {
                    File.Delete(entry.Path);
                }
            }
            if (drops.Count > 0) {
                // The logged sizes are the estimates after dropping, not measured archive sizes.
                log("capture.native: dropped " + drops.Count.ToString(CultureInfo.InvariantCulture) + " prefix checkpoint(s) to fit the upload limits (estimated ZIP " + zip.ToString(CultureInfo.InvariantCulture) + " of " + zipTarget.ToString(CultureInfo.InvariantCulture) + " bytes, " + raw.ToString(CultureInfo.InvariantCulture) + " of " + rawLimit.ToString(CultureInfo.InvariantCulture) + " uncompressed)");
            }
            // Zero both on the fast path and when the compressed estimate already fits.
            return drops.Count;
        }

        /// <summary>
        /// An absent capture.json yields an empty set, which makes every prefix in that folder a
        /// single. When the file is present, the casts require checkpoints to be an array of
        /// objects with string step_path values.
        /// </summary>
        private static HashSet<string> ListedPrefixes(string capturePath) {
            var listed = new HashSet<string>(StringComparer.Ordinal);
            if (!File.Exists(capturePath)) {
                return listed;
            }
            var document = (JsonValue.Object)Json.Parse(File.ReadAllText(capturePath));
            foreach (var item in ((JsonValue.Array)document.Get("checkpoints")).Items) {
                listed.Add(((JsonValue.Object)item).Get("step_path").AsString());
            }
            return listed;
        }

        // Anchored with \A and \z: in .NET '$' also matches before a
        // trailing newline.
        private static readonly System.Text.RegularExpressions.Regex CaptureEntryPattern =
            new System.Text.RegularExpressions.Regex(
                @"\A(native_capture\.json|root\.(?:json|step)|parts/p[0-9]{2,3}/(capture\.json|inspect\.json|final\.step|prefix-[0-9]{5}\.step|capture_error\.txt|dimension-[0-9]{2,10}-[01]\.(json|step)|catalog-defaults/[A-Za-z0-9][A-Za-z0-9_-]{0,95}\.json|thread-profiles/[0-9a-f]{64}/[0-9a-f]{64}/(profile-capture\.json|profile\.sldlfp)))\z",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// Accepts only the listed layout. For example, parts/p07/prefix-00012.step and root.step
        /// match, while parts/p7/final.step (one digit) and any name using backslashes do not. Null
        /// returns false.
        /// </summary>
        public static bool IsCaptureEntry(string name) {
            return name != null && CaptureEntryPattern.IsMatch(name);
        }

        /// <summary>
        /// Every file under a capture directory in ordinal order, refusing
        /// links and skipping run* directories.
        /// </summary>
        private static IEnumerable<string> CapturePayloadFiles(string directory) {
            // Depth-first and lazy: a folder's files come before its subfolders, each in ordinal
            // order, so the link exception is raised only when enumeration reaches the link.
            foreach (string file in Directory.GetFiles(directory).OrderBy(path => path, StringComparer.Ordinal)) {
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) {
                    throw new InvalidDataException("capture payload contains a link");
                }
                yield return file;
            }
            foreach (string subdirectory in Directory.GetDirectories(directory).OrderBy(path => path, StringComparer.Ordinal)) {
                if ((File.GetAttributes(subdirectory) & FileAttributes.ReparsePoint) != 0) {
                    throw new InvalidDataException("capture payload contains a link");
                }
                // The run prefix test here ignores case and applies at every depth, so
                // parts/p02/Run-1 is skipped as well.
                if (Path.GetFileName(subdirectory).StartsWith("run", StringComparison.OrdinalIgnoreCase)) {
                    // Session run directories are not capture payload.
                    continue;
                }
                foreach (string file in CapturePayloadFiles(subdirectory)) {
                    yield return file;
                }
            }
        }

        private static bool IsPrefixStep(string leaf) {
            // Requires exactly "prefix-", then five ASCII digits, then ".step", 17 characters in
            // all. prefix-00003.step matches; prefix-3.step and prefix-00003.STEP do not.
            if (leaf.Length != "prefix-00000.step".Length || !leaf.StartsWith("prefix-", StringComparison.Ordinal)
                || !leaf.EndsWith(".step", StringComparison.Ordinal)) {
                return false;
            }
            return leaf.Substring(7, 5).All(c => c >= '0' && c <= '9');
        }

        /// <summary>
        /// Bytes the local file header and the central-directory record,
        /// each carrying the name, add around a stored entry.
        /// </summary>
        private static long ZipEntryOverhead(string name) {
            // A 30-byte local file header plus a 46-byte central-directory record, with the UTF-8
            // name counted in each. Example: parts/p00/final.step is 20 bytes, giving 116.
            return 30 + 46 + 2 * System.Text.Encoding.UTF8.GetByteCount(name);
        }

        /// <summary>
        /// The size the file's content compresses to with DeflateStream at
        /// the optimal level.
        /// </summary>
        private static long DeflatedLength(string path) {
            // The deflate stream is opened with leaveOpen true and disposed before Length is read.
            // Disposing it flushes the final block into the counter, and the counter stays usable
            // afterwards.
            using (var counter = new CountingStream()) {
                using (var deflate = new System.IO.Compression.DeflateStream(counter, System.IO.Compression.CompressionLevel.Optimal, true)) {
                    using (var input = File.OpenRead(path)) {
                        input.CopyTo(deflate);
                    }
                }
                return counter.Length;
            }
        }

        /// <summary>
        /// Name is the archive name, Path the full file path, and Raw the file size, read once at
        /// construction. Payload starts as Raw and is replaced by the deflated estimate once
        /// compression is needed.
        /// </summary>
        private sealed class CaptureEntry {
            public readonly string Name;
            public readonly string Path;
            public readonly long Raw;
            public long Payload;

            public CaptureEntry(string name, string path) {
                Name = name;
                Path = path;
                Raw = new FileInfo(path).Length;
                Payload = Raw;
            }
        }

        /// <summary>
        /// Write-only sink that counts the bytes written to it.
        /// </summary>
        private sealed class CountingStream : Stream {
            /// <summary>
            /// Total of all counts passed to Write; the bytes themselves are discarded.
            /// </summary>
            private long _length;

            public override bool CanRead {
                get { return false; }
            }

            public override bool CanSeek {
                get { return false; }
            }

            public override bool CanWrite {
                get { return true; }
            }

            public override long Length {
                get { return _length; }
            }

            /// <summary>
            /// Position reports the same count as Length; setting it is not supported.
            /// </summary>
            public override long Position {
                get { return _length; }
                set { throw new NotSupportedException(); }
            }

            public override void Flush() {
            }

            public override int Read(byte[] buffer, int offset, int count) {
                throw new NotSupportedException();
            }

            public override long Seek(long offset, SeekOrigin origin) {
                throw new NotSupportedException();
            }

            public override void SetLength(long value) {
                throw new NotSupportedException();
            }

            public override void Write(byte[] buffer, int offset, int count) {
                // Only the count matters; the buffer contents are ignored.
                _length += count;
            }
        }

        /// <summary>
        /// The distinct unsuppressed part documents and referenced
        /// configurations of an assembly inspection. Fails when there are
        /// none or more than <see cref="MaxPartPairs"/>.
        /// </summary>
        public static List<NativeCapturePart> CollectPartPairs(JsonValue.Object assemblyInspect) {
            // A missing or non-array components value is a precondition failure for parts, whereas
            // CollectSubassemblyPairs returns an empty list in that case.
            JsonValue components;
            if (!assemblyInspect.TryGet("components", out components) || !(components is JsonValue.Array)) {
                throw new NativeCaptureFailure("precondition", "the assembly inspection lists no components");
            }
            List<NativeCapturePart> pairs = CollectComponentPairs((JsonValue.Array)components, ".sldprt");
            if (pairs.Count == 0) {
                throw new NativeCaptureFailure("precondition", NoPartsMessage);
            }
            // The limit is inclusive: 512 pairs pass and 513 fail.
            if (pairs.Count > MaxPartPairs) {
                throw new NativeCaptureFailure("precondition", TooManyPartsMessage);
            }
            return pairs;
        }

        /// <summary>
        /// The distinct unsuppressed subassembly documents and referenced
        /// configurations of the same inspection, one per normalized
        /// document path and configuration.
        /// </summary>
        public static List<NativeCapturePart> CollectSubassemblyPairs(JsonValue.Object assemblyInspect) {
            JsonValue components;
            if (!assemblyInspect.TryGet("components", out components) || !(components is JsonValue.Array)) {
                return new List<NativeCapturePart>();
            }
            // CollectComponentPairs de-duplicates on the exact document string. This second pass
            // merges spellings that normalize to the same path, keeping the first in sorted order.
            // For example, C:\A\Sub.SLDASM and c:/a/sub.sldasm with the same configuration
            // collapse to one.
            return CollectComponentPairs((JsonValue.Array)components, ".sldasm")
                .GroupBy(x => Tuple.Create(NormalizedDocumentPath(x.DocumentPath), x.Configuration))
                .Select(group => group.First())
                .ToList();
        }

        private static string NormalizedDocumentPath(string path) {
            // Backslashes become forward slashes before GetFullPath, which resolves relative paths
            // against the current directory. The result is then lowercased, so neither slash
            // direction nor letter case distinguishes documents.
            return Path.GetFullPath(path.Replace('\\', '/')).ToLowerInvariant();
        }

        private static List<NativeCapturePart> CollectComponentPairs(JsonValue.Array components, string suffix) {
            var pairs = new List<NativeCapturePart>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // An iterative depth-first walk with an explicit stack, so deep component trees do not
            // recurse.
            var stack = new Stack<JsonValue>();
            foreach (var root in components.Items) {
                stack.Push(root);
            }
            while (stack.Count > 0) {
                var node = stack.Pop() as JsonValue.Object;
                if (node == null) {
                    continue;
                }
                JsonValue children;
                // Children are pushed before the suppression test, so a suppressed component's own
                // document is skipped but its descendants are still visited.
                if (node.TryGet("children", out children) && children is JsonValue.Array) {
                    foreach (var child in ((JsonValue.Array)children).Items) {
                        stack.Push(child);
                    }
                }
                JsonValue suppressed;
                if (node.TryGet("suppressed", out suppressed) && (suppressed as JsonValue.Bool) != null && ((JsonValue.Bool)suppressed).Value) {
                    continue;
                }
                JsonValue reference;
                string referringDocument = node.TryGet("referring_document", out reference) && reference is JsonValue.String ? ((JsonValue.String)reference).Value : null;
                // Matching on the referring document's extension ignores case, so Bracket.SLDPRT
                // counts as a part; a missing or empty document skips the node.
                if (referringDocument == null || referringDocument.Length == 0 || !referringDocument.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }
                JsonValue configuration;
                // An empty configuration string is treated like a missing one and stored as null.
                string referencedConfiguration = node.TryGet("referenced_configuration", out configuration) && configuration is JsonValue.String && ((JsonValue.String)configuration).Value.Length > 0 ? ((JsonValue.String)configuration).Value : null;
                // The key is the document, a newline, then the configuration, or a NUL character
                // when there is none. A missing configuration thus stays distinct from any named
                // one, and the document string is compared exactly.
                if (seen.Add(referringDocument + "\n" + (referencedConfiguration ?? "\0"))) {
                    pairs.Add(new NativeCapturePart { DocumentPath = referringDocument, Configuration = referencedConfiguration });
                }
            }
            // Sorted by normalized path, then by configuration ordinally, with a null
            // configuration sorting before named ones.
            return pairs.OrderBy(p => NormalizedDocumentPath(p.DocumentPath), StringComparer.Ordinal).ThenBy(p => p.Configuration, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// A session's run directory must be outside the capture output
        /// directory or in a run* directory directly beneath it; the output
        /// directory itself is refused.
        /// </summary>
        public static void CheckRunDir(string outputDir, string runDir) {
            char[] separators = new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            // Both paths are made absolute and stripped of trailing separators, so C:\out\ and
            // C:\out compare equal.
            string output = Path.GetFullPath(outputDir).TrimEnd(separators);
            string run = Path.GetFullPath(runDir).TrimEnd(separators);
            // The separator check after the shared prefix keeps a sibling such as C:\out2 from
            // counting as nested under C:\out; the comparison ignores case.
            bool nested = run.Length > output.Length && run.StartsWith(output, StringComparison.OrdinalIgnoreCase) && Array.IndexOf(separators, run[output.Length]) >= 0;
            // A run directory entirely outside the output directory is accepted without further
            // checks.
            if (!nested && !string.Equals(run, output, StringComparison.OrdinalIgnoreCase)) {
                return;
            }
            // The first path segment below the output directory decides. C:\out\run1\logs is
            // accepted and C:\out\parts\run1 is refused. The output directory itself gets an empty
            // segment and is refused. This run test is case-sensitive.
            string inside = nested ? run.Substring(output.Length + 1).Split(separators)[0] : "";
            if (!inside.StartsWith("run", StringComparison.Ordinal)) {
                throw new NativeCaptureFailure("precondition", "native capture session logs must be outside the output directory or in a run* directory directly under it");
            }
        }

        public static string PartDir(int index) {
            // At least two digits: 3 gives parts/p03, 42 gives parts/p42 and 123 gives parts/p123.
            // Indexes below 1000 stay within the two or three digits IsCaptureEntry accepts.
            return "parts/p" + index.ToString("D2", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Per-subassembly capture record: an ok record carries the
        /// inspection and no error, a failed one carries the error and no
        /// inspection. A record with both or neither is a programming error.
        /// </summary>
        public static JsonValue.Object SubassemblyRecord(NativeCapturePart pair, JsonValue.Object inspection, string errorKind, string errorDetail) {
            // Exactly one of inspection and errorKind must be set; errorDetail is optional on a
            // failed record.
            if (inspection != null && errorKind != null) {
                throw new ArgumentException("an ok subassembly record carries no error", "errorKind");
            }
            if (inspection == null && errorKind == null) {
                throw new ArgumentException("a subassembly record is either an inspection or an error", "errorKind");
            }
            bool ok = inspection != null;
            // status follows from whether an inspection was given. A failed record carries
            // error_kind and a possibly null error_detail; an ok record carries nulls for both.
            return new JsonValue.Object {
                { "document_path", pair.DocumentPath != null ? (JsonValue)S(pair.DocumentPath) : new JsonValue.Null() },
                { "configuration", pair.Configuration != null ? (JsonValue)S(pair.Configuration) : new JsonValue.Null() },
                { "status", S(ok ? "ok" : "failed") },
                { "error_kind", ok || errorKind == null ? (JsonValue)new JsonValue.Null() : S(errorKind) },
                { "error_detail", ok || errorDetail == null ? (JsonValue)new JsonValue.Null() : S(errorDetail) },
                { "inspection", inspection != null ? (JsonValue)inspection : new JsonValue.Null() },
            };
        }

        public static JsonValue.Object BuildManifest(
                string kind,
                string sourceFilename,
                string sourceSha256,
                string rootInspectPath,
                string rootInspectSha256,
                string solidworksRevision,
                string executorVersion,
                IReadOnlyList<NativeCapturePartResult> parts) {
            var partList = new JsonValue.Array();
            foreach (var part in parts) {
                // Each part becomes one row, in the given order. status follows Ok, while
                // error_kind and error_detail are written whenever they are set, regardless of Ok.
                partList.Add(new JsonValue.Object {
                    { "dir", S(part.Dir) },
                    { "document_path", part.DocumentPath != null ? (JsonValue)S(part.DocumentPath) : new JsonValue.Null() },
                    { "configuration", part.Configuration != null ? (JsonValue)S(part.Configuration) : new JsonValue.Null() },
                    { "status", S(part.Ok ? "ok" : "failed") },
                    { "error_kind", part.ErrorKind != null ? (JsonValue)S(part.ErrorKind) : new JsonValue.Null() },
                    { "error_detail", part.ErrorDetail != null ? (JsonValue)S(part.ErrorDetail) : new JsonValue.Null() },
                });
            }
            // Only the two root inspection fields are nullable here; every other argument is
            // wrapped as a string as given.
            return new JsonValue.Object {
                { "schema", S(SchemaName) },
                { "kind", S(kind) },
                { "source_filename", S(sourceFilename) },
                { "source_sha256", S(sourceSha256) },
                { "root_inspect_path", rootInspectPath != null ? (JsonValue)S(rootInspectPath) : new JsonValue.Null() },
                { "root_inspect_sha256", rootInspectSha256 != null ? (JsonValue)S(rootInspectSha256) : new JsonValue.Null() },
                { "solidworks_revision", S(solidworksRevision) },
                { "executor_version", S(executorVersion) },
                { "parts", partList },
            };
        }

        public static string Sha256Hex(string path) {
            using (var sha = System.Security.Cryptography.SHA256.Create()) {
                using (var stream = System.IO.File.OpenRead(path)) {
                    // BitConverter yields uppercase byte pairs joined by dashes, e.g. "AB-0F".
                    // Removing the dashes and lowercasing gives a 64-character lowercase hex
                    // digest.
                    return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                }
            }
        }

        /// <summary>
        /// Shorthand the record builders use to wrap a string as a JSON string value.
        /// </summary>
        private static JsonValue.String S(string value) {
            return new JsonValue.String(value);
        }
    }
}
