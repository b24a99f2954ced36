using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ElveVel.Executor.Core
{
    /// <summary>
    /// NX bundle export. The NX executor verifies a build bundle, performs the
    /// host checks for an export or an in-place update, and writes the result
    /// formats:
    ///
    ///   nx_export_report.v1 — the export report;
    ///   nx_update_report.v1 — the in-place NX part update report.
    /// </summary>
    public static class NxExport
    {
        /// <summary>The engine method for building a new NX part.</summary>
        public const string EngineMethod = "export.part";

        /// <summary>The engine method for updating an NX part in place.</summary>
        public const string UpdateEngineMethod = "document.updateParameters";

        public const string PlanSchema = "nx_build_plan.v0";
        public const string PlanTarget = "nx";

        public const string ManifestSchema = "nx_bundle_manifest.v1";
        public const string ReportSchema = "nx_export_report.v1";
        public const string UpdateReportSchema = "nx_update_report.v1";

        /// <summary>
        /// The lowering versions this executor builds. Version 4 opens or joins
        /// a user's part (step 0) and appends; versions 1, 3 and 5 build new
        /// parts; version 2 builds assemblies.
        /// </summary>
        public static readonly IReadOnlyList<int> LoweringVersions = new int[] { 1, 2, 3, 4, 5 };

        /// <summary>The newest part lowering version (version 5).</summary>
        public const int NxMeasuredLoweringVersion = 5;

        /// <summary>The lowering version that appends to a user's part (version 4).</summary>
        public const int AppendLoweringVersion = 4;

        /// <summary>The definition.op of a plan's step 0 that opens or joins a user's part.</summary>
        public const string AppendBaseOp = "existing_document";

        public const string SignatureSchema = "nx_bundle_signature.v1";

        /// <summary>True if a plan for a document kind and lowering version is one this executor builds.</summary>
        public static bool KindAdmits(string kind, int version)
        {
            // Any kind other than "part" admits only version 2. ReadPlan has already limited kind
            // to "part" or "assembly".
            return kind == "part" ? version == 1 || version == 3 || version == 4 || version == NxMeasuredLoweringVersion : version == 2;
        }

        /// <summary>Verify a bundle directory's manifest hashes and return its plan.</summary>
        public static NxBundle VerifyBundle(string bundleDir)
        {
            // Only read and access errors become a precondition failure. An NxFailure raised
            // inside passes through unchanged.
            try { return VerifyBundleFiles(bundleDir); }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            { throw new NxFailure("precondition", "The NX bundle cannot be read: " + error.Message); }
        }

        /// <summary>
        /// Walk the bundle, verify it, and read the plan: the inventory first,
        /// then the plan, the manifest and the signature.
        /// </summary>
        private static NxBundle VerifyBundleFiles(string bundleDir)
        {
            if (string.IsNullOrEmpty(bundleDir) || !Directory.Exists(bundleDir))
                throw new NxFailure("precondition", "The NX bundle directory does not exist: " + bundleDir);
            // The path is made full only after the existence check, so a null or empty path never
            // reaches it.
            bundleDir = NxAssembly.FullPath(bundleDir);

            // The inventory is taken before any plan is read, so it lists what is on disk rather
            // than what the plan names.
            var inventory = NxAssembly.Inventory(bundleDir);

            var planPath = Path.Combine(bundleDir, "plan.json");
            if (!File.Exists(planPath)) throw new NxFailure("precondition", "The NX bundle has no plan.json: " + bundleDir);

            JsonValue.Object documentJson;
            var bundle = ReadPlan(bundleDir, "plan.json", out documentJson);
            // ReadPlan does not resolve references across assembly members. The closure is checked
            // here, once the root plan is known.
            NxAssembly.VerifyClosure(bundle, documentJson);

            // The manifest and signature come together or not at all; when
            // present, both are checked and the bundle records it.
            var manifestPath = Path.Combine(bundleDir, "manifest.json");
            var signaturePath = Path.Combine(bundleDir, "signature.json");
            bool hasManifest = File.Exists(manifestPath), hasSignature = File.Exists(signaturePath);
            // A manifest without its signature, or a signature without its manifest, is refused.
            // Only both or neither is accepted.
            if (hasManifest != hasSignature)
                throw new NxFailure("precondition",
                    hasManifest ? "The bundle has a manifest.json without its signature.json." : "The bundle has a signature.json without its manifest.json.");
            if (hasManifest)
            {
                // The manifest is verified first, and the object it returns feeds the signature
                // check. ManifestChecked is set only after both pass.
                VerifySignatureFile(VerifyManifest(bundle, planPath, manifestPath), manifestPath, signaturePath);
                bundle.ManifestChecked = true;
            }
            // This runs whether or not a manifest was present. Without one, the allowed set is
            // still the plan's assets plus the three fixed file names.
            RefuseUnsignedMembers(bundle, inventory);
            return bundle;
        }

        /// <summary>
        /// Read and check one plan — the root plan.json or an assembly member —
        /// WITHOUT resolving the closure across members (that needs the root).
        /// </summary>
        internal static NxBundle ReadPlan(string bundleDir, string relative, out JsonValue.Object plan)
        {
            var path = MemberPath(bundleDir, relative);
            if (!File.Exists(path)) throw new NxFailure("precondition", "Bundle member " + relative + " is missing.");
            try { plan = ReadBundleJson(path); }
            catch (Exception error) when (error is JsonError || error is IOException || error is DecoderFallbackException)
            { throw new NxFailure("precondition", "The NX plan is unreadable: " + error.Message); }
            if (plan == null) throw new NxFailure("precondition", "The NX plan is not a JSON object.");

            var schema = StrOf(plan, "schema");
            if (schema != PlanSchema)
                throw new NxFailure("precondition", "This bundle is not an NX plan (schema '" + schema + "'); NX builds nx_build_plan.v0 only.");
            var target = StrOf(plan, "target");
            if (target != PlanTarget)
                throw new NxFailure("precondition", "This plan targets '" + target + "', not NX.");
            JsonValue rawVersion; var lowering = plan.TryGet("lowering_version", out rawVersion) ? rawVersion as JsonValue.Number : null;
            // A missing, non-numeric or fractional lowering_version becomes -1, which is never in
            // LoweringVersions. The refusal then reports version -1.
            var version = lowering != null && lowering.IsInteger ? (int)lowering.Value : -1;
            if (!LoweringVersions.Contains(version))
                throw new NxFailure("precondition",
                    "This ElveVel builds NX lowering versions " + string.Join(", ", LoweringVersions) + "; the plan is version " + version + ". Update ElveVel.");

            JsonValue rawDocument;
            var document = plan.TryGet("document", out rawDocument) ? rawDocument as JsonValue.Object : null;
            var kind = StrOf(document, "kind");
            if (kind != "part" && kind != "assembly")
                throw new NxFailure("precondition", "Only NX part plans or assembly plans are built.");
            if (!KindAdmits(kind, version))
                throw new NxFailure("precondition", "NX " + kind + " plans require lowering version " + (kind == "part" ? "1, 3, 4 or 5" : "2") + "; " + relative + " declares version " + version + ".");
            // An NX assembly declares the nx mate family; a part declares none.
            if (kind == "assembly" && StrOf(document, "mate_family") != PlanTarget)
                throw new NxFailure("precondition", "An NX assembly must declare mate_family nx.");
            JsonValue rawMateFamily;
            // Any mate_family key on a part is refused, even one whose value is null. The document
            // is known to be non-null here, because a null document gives a null kind, and that
            // kind was refused above.
            if (kind == "part" && document.TryGet("mate_family", out rawMateFamily))
                throw new NxFailure("precondition", "NX part plans do not declare a mate_family.");

            var bundle = new NxBundle
            {
                BundleDir = bundleDir,
                DocumentKind = kind,
                PlanId = StrOf(plan, "plan_id"),
                LoweringVersion = version,
                DocumentName = StrOf(document, "name"),
                Units = StrOf(document, "units"),
                StructureDigest = StrOf(plan, "structure_digest")
            };
            JsonValue rawHints; var hints = plan.TryGet("report_hints", out rawHints) ? rawHints as JsonValue.Object : null;
            bundle.ExpectedHistoryStatus = StrOf(hints, "history_status");
            JsonValue rawSource; var source = plan.TryGet("source", out rawSource) ? rawSource as JsonValue.Object : null;
            if (source != null) { bundle.BuildId = StrOf(source, "build_id"); bundle.RunId = StrOf(source, "run_id"); }

            if (kind == "part")
            {
                bundle.AppendBase = ReadAppendBase(plan);
                // The NX plan's step 0 says whether it appends, and it must agree
                // with the lowering version.
                if (bundle.IsAppend != (version == AppendLoweringVersion))
                    throw new NxFailure("precondition", "An NX part plan appends to the user's part (step 0 " + AppendBaseOp + ") exactly when it is lowering version " + AppendLoweringVersion + "; " + relative + " declares version " + version + ".");
                // Only the root plan.json may append. An assembly member read through this method
                // may not.
                if (bundle.IsAppend && relative != "plan.json")
                    throw new NxFailure("precondition", "An assembly member never appends to a user's part: " + relative + ".");
            }
            // expected_dof is read only for assemblies. A part's hint is ignored, and an absent or
            // null hint leaves ExpectedDof unset.
            JsonValue rawDof; var dofPromise = bundle.IsAssembly && hints != null && hints.TryGet("expected_dof", out rawDof) ? rawDof : null;
            if (dofPromise != null && !(dofPromise is JsonValue.Null))
            {
                var number = dofPromise as JsonValue.Number;
                // This accepts 0 and refuses negatives, fractions and non-numbers.
                if (number == null || !number.IsInteger || number.Value < 0)
                    throw new NxFailure("precondition", "NX assembly report_hints.expected_dof must be a nonnegative integer or null: " + relative);
                bundle.ExpectedDof = number;
            }
            return bundle;
        }

        /// <summary>The append base a plan's step 0 declares; null for a new part plan.</summary>
        private static NxAppendBase ReadAppendBase(JsonValue.Object plan)
        {
            JsonValue rawSteps;
            var steps = plan.TryGet("steps", out rawSteps) ? rawSteps as JsonValue.Array : null;
            if (steps == null || steps.Items.Count == 0) return null;
            var first = steps.Items[0] as JsonValue.Object;
            // A step 0 with any other op means a new part plan. Once the op is existing_document,
            // a full definition is required.
            if (first == null || StrOf(first, "op") != AppendBaseOp) return null;
            JsonValue rawDefinition;
            var definition = first.TryGet("definition", out rawDefinition) ? rawDefinition as JsonValue.Object : null;
            var digest = StrOf(definition, "source_sha256");
            var filename = StrOf(definition, "source_filename");
            var units = StrOf(definition, "units");
            // The digest must be "sha256:" followed by 64 lowercase hex digits, the filename must
            // be non-empty, and the units must be exactly "mm" or "in".
            if (digest == null || !Regex.IsMatch(digest, "^sha256:[0-9a-f]{64}$") || string.IsNullOrEmpty(filename) || (units != "mm" && units != "in"))
                throw new NxFailure("precondition", "The NX plan's append base names no source part digest, name and units.");
            return new NxAppendBase { SourceSha256 = digest, SourceFilename = filename, Units = units };
        }

        /// <summary>Verify manifest.json covers plan.json and every plan asset by hash and size; returns the manifest.</summary>
        private static JsonValue.Object VerifyManifest(NxBundle bundle, string planPath, string manifestPath)
        {
            JsonValue.Object manifest;
            try { manifest = ReadBundleJson(manifestPath); }
            catch (Exception error) when (error is JsonError || error is IOException || error is DecoderFallbackException)
            { throw new NxFailure("precondition", "The bundle manifest is unreadable: " + error.Message); }
            if (manifest == null || StrOf(manifest, "schema") != ManifestSchema)
                throw new NxFailure("precondition", "The bundle manifest is not nx_bundle_manifest.v1.");
            if (StrOf(manifest, "target") != PlanTarget) throw new NxFailure("precondition", "The bundle manifest does not target NX.");
            if (StrOf(manifest, "plan_schema") != PlanSchema) throw new NxFailure("precondition", "The bundle manifest does not name an nx_build_plan.v0 plan.");
            JsonValue rawManifestVersion; var manifestLowering = manifest.TryGet("lowering_version", out rawManifestVersion) ? rawManifestVersion as JsonValue.Number : null;
            var manifestVersion = manifestLowering != null && manifestLowering.IsInteger ? (int)manifestLowering.Value : -1;
            if (!LoweringVersions.Contains(manifestVersion))
                throw new NxFailure("precondition",
                    "The bundle manifest names NX lowering version " + manifestVersion + "; this ElveVel builds " + string.Join(", ", LoweringVersions) + ".");
            // The manifest's version must match the root plan's version, as well as being one this
            // executor builds.
            if (manifestVersion != bundle.LoweringVersion)
                throw new NxFailure("precondition", "The bundle manifest's lowering version is not the root plan's.");

            var planSha = StrOf(manifest, "plan_sha256");
            // The plan hash is computed over the plan.json bytes on disk, not over the parsed
            // plan.
            if (planSha == null || !DigestEquals(planSha, Sha256(planPath, "plan.json")))
                throw new NxFailure("precondition", "plan.json does not match the manifest's plan hash.");

            JsonValue rawAssets;
            var assets = manifest.TryGet("assets", out rawAssets) ? rawAssets as JsonValue.Array : null;
            if (assets == null) throw new NxFailure("precondition", "The bundle manifest lists no assets.");
            var covered = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in assets.Items)
            {
                var entry = item as JsonValue.Object;
                var path = entry == null ? null : StrOf(entry, "path");
                var sha256 = entry == null ? null : StrOf(entry, "sha256");
                JsonValue rawBytes; JsonValue.Number bytes;
                // bytes must be an integer JSON number. A missing path or sha256 is refused
                // together with it.
                if (path == null || sha256 == null || !entry.TryGet("bytes", out rawBytes) || (bytes = rawBytes as JsonValue.Number) == null || !bytes.IsInteger)
                    throw new NxFailure("precondition", "A bundle manifest asset lacks its path, sha256 or bytes.");
                if (!bundle.Assets.ContainsKey(path)) throw new NxFailure("precondition", "The manifest names an asset the plan does not: " + path);
                // A repeated path is refused, even when both entries agree.
                if (!covered.Add(path)) throw new NxFailure("precondition", "The bundle manifest repeats member " + path + ".");
                var assetPath = MemberPath(bundle.BundleDir, path);
                var actual = Sha256(assetPath, path);
                if (!DigestEquals(sha256, actual)) throw new NxFailure("precondition", "Bundle member " + path + " does not match the manifest (got " + actual + ").");
                // The size is compared only after the hash matches, against the file's current
                // length.
                if ((long)bytes.Value != new FileInfo(assetPath).Length)
                    throw new NxFailure("precondition", "Bundle member " + path + " does not have the manifest's size.");
            }
            var missing = bundle.Assets.Keys.Where(path => !covered.Contains(path)).ToList();
            // Every asset the plan names must appear in the manifest. The message lists at most
            // five.
            if (missing.Count > 0) throw new NxFailure("precondition", "The manifest does not cover plan asset(s) " + string.Join(", ", missing.Take(5)) + ".");
            var extra = covered.Where(path => !bundle.Assets.ContainsKey(path)).ToList();
            if (extra.Count > 0) throw new NxFailure("precondition", "The manifest names asset(s) the plan does not: " + string.Join(", ", extra.Take(5)) + ".");
            return manifest;
        }

        /// <summary>
        /// Check the signature file: its schema, the ed25519 algorithm, the
        /// manifest's key id, the manifest hash and the form of the signature.
        /// The signature itself is not verified against a key.
        /// </summary>
        private static void VerifySignatureFile(JsonValue.Object manifest, string manifestPath, string signaturePath)
        {
            JsonValue.Object signature;
            try { signature = ReadBundleJson(signaturePath); }
            catch (Exception error) when (error is JsonError || error is IOException || error is DecoderFallbackException)
            { throw new NxFailure("precondition", "The bundle signature is unreadable: " + error.Message); }
            if (signature == null || StrOf(signature, "schema") != SignatureSchema)
                throw new NxFailure("precondition", "The bundle signature is not nx_bundle_signature.v1.");
            if (StrOf(signature, "algorithm") != "ed25519")
                throw new NxFailure("precondition", "The bundle signature is not ed25519.");
            // A missing key id is refused on its own, since a null on both sides would otherwise
            // compare equal.
            if (StrOf(signature, "key_id") == null || StrOf(signature, "key_id") != StrOf(manifest, "key_id"))
                throw new NxFailure("precondition", "The bundle signature's key id is not the manifest's.");
            // A missing manifest_sha256 is refused, because DigestEquals returns false for null.
            if (!DigestEquals(StrOf(signature, "manifest_sha256"), Sha256(manifestPath, "manifest.json")))
                throw new NxFailure("precondition", "The bundle signature is not over this manifest.");
            var hex = StrOf(signature, "signature") ?? "";
            // 128 lowercase hex characters make 64 bytes. Uppercase hex is refused here, although
            // digests elsewhere ignore case.
            if (hex.Length != 128 || !hex.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
                throw new NxFailure("precondition", "The bundle signature is not a 64-byte hex Ed25519 signature.");
        }

        /// <summary>
        /// Refuse member(s) of the bundle the manifest does not cover. Every
        /// plan asset and every directory above one is covered.
        /// </summary>
        private static void RefuseUnsignedMembers(NxBundle bundle, HashSet<string> inventory)
        {
            var allowed = new HashSet<string>(bundle.Assets.Keys, StringComparer.Ordinal) { "plan.json", "manifest.json", "signature.json" };
            foreach (var path in bundle.Assets.Keys)
            {
                var slash = path.LastIndexOf('/');
                // This adds every ancestor directory of an asset, so those directories in the
                // inventory are not refused. For example, "a/b/c.step" adds "a/b" and then "a".
                while (slash >= 0) { allowed.Add(path.Substring(0, slash)); slash = path.LastIndexOf('/', slash - 1); }
            }
            // The list is sorted ordinally so the refusal names the same first five members on
            // every run.
            var extra = inventory.Where(relative => !allowed.Contains(relative)).OrderBy(relative => relative, StringComparer.Ordinal).ToList();
            if (extra.Count > 0)
                throw new NxFailure("precondition", "The bundle carries member(s) the manifest does not cover: " + string.Join(", ", extra.Take(5)) + ".");
        }

        /// <summary>Read a bundle JSON file under size, depth and token bounds.</summary>
        private static JsonValue.Object ReadBundleJson(string path)
        {
            string json;
            using (var stream = File.OpenRead(path))
            using (var reader = new StreamReader(stream, new UTF8Encoding(false, true)))
            {
                // This refuses an oversized file by its byte length before anything is decoded.
                if (stream.Length > 16777216L) throw new NxFailure("precondition", "NX bundle JSON size limit exceeded.");
                var text = new StringBuilder();
                var buffer = new char[4096]; int read;
                while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // This bounds the decoded text in characters, because the byte check alone
                    // does not cover it. The decoder throws on invalid UTF-8, and callers turn
                    // that DecoderFallbackException into a precondition failure.
                    if (text.Length + read > 16777216) throw new NxFailure("precondition", "NX bundle JSON size limit exceeded.");
                    text.Append(buffer, 0, read);
                }
                json = text.ToString();
            }
            // This scan only bounds the text before the parser sees it. Characters inside string
            // literals are skipped, so brackets and commas in values count for nothing. The
            // escaped flag keeps a \" from ending a string early.
            var depth = 0; var tokens = 0; var inString = false; var escaped = false;
            foreach (var c in json)
            {
                if (inString)
                {
                    if (escaped) escaped = false; else if (c == '\\') escaped = true; else if (c == '"') inString = false;
                    continue;
                }
                if (c == '"') inString = true;
                if (c == '[' || c == '{') depth++;
                if (c == ']' || c == '}') depth--;
                // Tokens are counted at each comma, colon and opening bracket. For example,
                // {"a":[1,2]} counts 4: the brace, the colon, the bracket and the comma.
                if (c == ',' || c == ':' || c == '[' || c == '{') tokens++;
                // Depth is checked after every character, so a 65th nested opening bracket fails
                // at once, even if the document would later close it.
                if (depth > 64 || tokens > 1000000)
                    throw new NxFailure("precondition", "NX bundle JSON complexity limit exceeded (depth 64, 1000000 tokens).");
            }
            // A valid JSON document whose top level is not an object comes back as null, and each
            // caller refuses it.
            return Json.Parse(json) as JsonValue.Object;
        }

        /// <summary>The failure report for a run that died before the NX create/update step could commit.</summary>
        public static JsonValue.Object FailureReport(NxBundle bundle, string engineMethod, NxFailure failure, string runDir, string syslogPath, string partPath)
        {
            // The engine method alone picks the report schema. An update report carries
            // target_path and the published/no_changes flags instead of the document, step and
            // export fields.
            var isUpdate = engineMethod == UpdateEngineMethod;
            var report = new JsonValue.Object();
            report.Add("schema", new JsonValue.String(isUpdate ? UpdateReportSchema : ReportSchema));
            report.Add("plan_id", Nullable(bundle.PlanId));
            report.Add("lowering_version", new JsonValue.Number(bundle.LoweringVersion, true, false));
            report.Add("structure_digest", Nullable(bundle.StructureDigest));
            if (isUpdate)
            {
                report.Add("target_path", Nullable(partPath));
                report.Add("published", new JsonValue.Bool(false));
                report.Add("no_changes", new JsonValue.Bool(false));
            }
            else
            {
                report.Add("build_id", Nullable(bundle.BuildId));
                report.Add("run_id", Nullable(bundle.RunId));
                report.Add("expected_history_status", Nullable(bundle.ExpectedHistoryStatus));
                // append_source_filename is written only for an append plan, where AppendBase is
                // set.
                if (bundle.IsAppend) { report.Add("append_base", new JsonValue.Bool(true)); report.Add("append_source_filename", new JsonValue.String(bundle.AppendBase.SourceFilename)); }
                var document = new JsonValue.Object();
                document.Add("path", Nullable(partPath));
                document.Add("units", Nullable(bundle.Units));
                document.Add("name", Nullable(bundle.DocumentName));
                if (bundle.IsAssembly)
                {
                    document.Add("kind", new JsonValue.String("assembly"));
                    document.Add("files", new JsonValue.Array()); // no member files on a failed run
                    // The assembly section is still written, holding only the expected DOF, so a
                    // failed assembly report has the same shape as a successful one.
                    report.Add("assembly", NxAssembly.EmptyReport(bundle.ExpectedDof));
                }
                report.Add("document", document);
                report.Add("steps", new JsonValue.Array());
                report.Add("bakes", new JsonValue.Array());
                report.Add("history_status", new JsonValue.String("failed"));
                report.Add("step_export", new JsonValue.Null());
                report.Add("reopen", new JsonValue.Null());
            }
            report.Add("error_kind", new JsonValue.String(failure.ErrorKind));
            report.Add("error_detail", new JsonValue.String(failure.Message ?? ""));
            // engine_failure is always true here, because this report only describes a run that
            // did not commit.
            report.Add("engine_failure", new JsonValue.Bool(true));
            report.Add("run_dir", Nullable(runDir));
            report.Add("syslog_path", Nullable(syslogPath));
            return report;
        }

        /// <summary>
        /// A missing value is written as JSON null rather than left out, so every key is present in
        /// the report.
        /// </summary>
        private static JsonValue Nullable(string value) { return value == null ? (JsonValue)new JsonValue.Null() : new JsonValue.String(value); }

        /// <summary>Resolve a bundle-relative member path, refusing escapes.</summary>
        public static string MemberPath(string bundleDir, string relative)
        {
            // Member paths use '/' only. A leading slash, a backslash or a colon is refused, and
            // so is any empty, "." or ".." segment.
            if (string.IsNullOrEmpty(relative) || relative.StartsWith("/", StringComparison.Ordinal) ||
                relative.IndexOf('\\') >= 0 || relative.IndexOf(':') >= 0 || relative.Split('/', '\\')
                    .Any(p => p == ".." || p == "." || p.Length == 0 || p.EndsWith(".", StringComparison.Ordinal) ||
                        p.EndsWith(" ", StringComparison.Ordinal) || NxAssembly.ReservedName(p) || p.Any(c => c < 0x20 || "<>\"|?*".IndexOf(c) >= 0)))
                throw new NxFailure("precondition", "Bundle member path '" + relative + "' is not bundle-relative.");
            // The root ends in a separator so that a sibling such as "C:\bundle2\x" does not pass
            // as being under "C:\bundle".
            var root = Path.GetFullPath(bundleDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(Path.Combine(bundleDir, Path.Combine(relative.Split('/', '\\'))));
            // The comparison ignores case, matching how Windows paths compare.
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new NxFailure("precondition", "Bundle member path '" + relative + "' leaves the bundle.");
            NxAssembly.RefuseLinks(root.TrimEnd(Path.DirectorySeparatorChar), full);
            return full;
        }

        internal static string Sha256(string path, string label)
        {
            if (!File.Exists(path)) throw new NxFailure("precondition", "Bundle member " + label + " is missing.");
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
                return "sha256:" + string.Concat(sha.ComputeHash(stream).Select(x => x.ToString("x2", CultureInfo.InvariantCulture)));
        }

        public static bool DigestEquals(string expected, string actual)
        {
            // The "sha256:" prefix is optional and case is ignored. For example, "sha256:AB12…"
            // equals "ab12…".
            string Strip(string s) { return (s.StartsWith("sha256:", StringComparison.Ordinal) ? s.Substring(7) : s).ToLowerInvariant(); }
            // A null on either side is never equal. A missing digest field therefore fails every
            // check that uses this method.
            return expected != null && actual != null && Strip(expected) == Strip(actual);
        }

        /// <summary>The params document the NX create journal reads.</summary>
        public static JsonValue.Object EngineParams(NxBundle bundle, string savePath)
        {
            if (bundle.IsAssembly) return NxAssembly.EngineParams(bundle, savePath);
            // A null or empty path is refused here, as is any extension but .prt in any case.
            // Assemblies skip this check and use their own parameters.
            if (string.IsNullOrEmpty(savePath) || !savePath.EndsWith(".prt", StringComparison.OrdinalIgnoreCase))
                throw new NxFailure("precondition", "The NX part must be saved as a .prt file: " + savePath);
            var parameters = new JsonValue.Object();
            parameters.Add("bundle_dir", new JsonValue.String(bundle.BundleDir));
            parameters.Add("save_path", new JsonValue.String(Path.GetFullPath(savePath)));
            return parameters;
        }

        public static JsonValue.Object UpdateParams(NxBundle bundle, string targetPath)
        {
            // Assembly plans are refused up front: only parts update in place.
            if (bundle.IsAssembly) throw new NxFailure("assembly_update_unsupported", "NX assembly parameter updates are not supported.");
            var parameters = new JsonValue.Object();
            parameters.Add("bundle_dir", new JsonValue.String(bundle.BundleDir));
            parameters.Add("target_path", new JsonValue.String(Path.GetFullPath(targetPath)));
            return parameters;
        }
        /// <summary>
        /// A lifecycle progress event from a stage journal, in the host progress
        /// vocabulary: {phase,step_index,step_count,name,outcome,detail}. Null
        /// for anything that is not a progress event with a phase.
        /// </summary>
        public static JsonValue.Object ProgressParams(JsonValue.Object engineEvent)
        {
            if (engineEvent == null) return null;
            JsonValue rawKind;
            // An event with no "event" field, or with a non-string one, is not a progress event.
            if (!(engineEvent.TryGet("event", out rawKind) && rawKind is JsonValue.String kind && kind.Value == "progress")) return null;
            var phase = StrOf(engineEvent, "phase");
            if (phase == null) return null;
            var progress = new JsonValue.Object();
            progress.Add("phase", new JsonValue.String(phase));
            JsonValue rawStep;
            // step_index must be a positive integer and step_count an integer. Both are written or
            // neither is, so an index of 0 drops the pair.
            if (engineEvent.TryGet("step_index", out rawStep) && rawStep is JsonValue.Number step && step.IsInteger && step.Value > 0
                && engineEvent.TryGet("step_count", out var rawCount) && rawCount is JsonValue.Number count && count.IsInteger)
            {
                progress.Add("step_index", new JsonValue.Number(step.Value, true, false));
                progress.Add("step_count", new JsonValue.Number(count.Value, true, false));
            }
            // Only string values are copied. Non-string name, outcome or detail fields are
            // dropped.
            foreach (var field in new[] { "name", "outcome", "detail" })
            {
                var value = StrOf(engineEvent, field);
                if (value != null) progress.Add(field, new JsonValue.String(value));
            }
            return progress;
        }
        private static string StrOf(JsonValue.Object o, string key)
        {
            JsonValue value;
            return o != null && o.TryGet(key, out value) && value is JsonValue.String s ? s.Value : null;
        }

        /// <summary>What kind of .prt file a user picked.</summary>
        public enum PartFileKind
        {
            /// <summary>NX's own header: the file starts with SPLMSSTR.</summary>
            Nx,
            /// <summary>NX compatibility part with an OLE compound header (D0 CF 11 E0).</summary>
            NxLegacyOle,
            /// <summary>NX compatibility part starting with 01 0D 55 47 49 49 ("UGII").</summary>
            NxLegacyUgii,
            /// <summary>Another CAD's .prt (occurs with the .prt extension; has to be refused).</summary>
            NotNx,
        }

        /// <summary>
        /// Classify a .prt file from its first bytes — never trust the extension.
        /// The native, OLE compound and "UGII" headers are NX; anything else,
        /// including truncated headers, is NotNx.
        /// </summary>
        public static PartFileKind ClassifyPartHeader(byte[] header)
        {
            // A header shorter than a prefix cannot match it, so truncated headers fall through to
            // NotNx.
            if (header == null) return PartFileKind.NotNx;
            var magic = Encoding.ASCII.GetBytes("SPLMSSTR");
            if (header.Length >= magic.Length && header.Take(magic.Length).SequenceEqual(magic)) return PartFileKind.Nx;
            // OLE compound header: compatibility part.
            var ole = new byte[] { 0xd0, 0xcf, 0x11, 0xe0 };
            if (header.Length >= ole.Length && header.Take(ole.Length).SequenceEqual(ole)) return PartFileKind.NxLegacyOle;
            // UGII header: older compatibility part.
            var ugii = new byte[] { 0x01, 0x0d, 0x55, 0x47, 0x49, 0x49 };
            if (header.Length >= ugii.Length && header.Take(ugii.Length).SequenceEqual(ugii)) return PartFileKind.NxLegacyUgii;
            return PartFileKind.NotNx;
        }

        /// <summary>Refuse a path that is not an NX .prt (another CAD may use the extension) before anything else.</summary>
        public static void RequireNxPart(string path, byte[] header, string action = "updated")
        {
            RequireNxPartName(path, action);
            // Only NotNx is refused here. The two legacy kinds pass.
            if (ClassifyPartHeader(header) == PartFileKind.NotNx)
                throw new NxFailure("nx_not_an_nx_part", "This .prt is not an NX part (another CAD uses the extension too): " + path);
        }

        /// <summary>As RequireNxPart, reading the header first. A read fault refuses with the reason the file could not be inspected.</summary>
        public static void RequireNxPart(string path, Func<string, byte[]> readHeader, string action = "updated")
        {
            RequireNxPartName(path, action);
            byte[] header;
            try { header = readHeader(path); }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { throw UnreadablePart(path, action, error); }
            RequireNxPart(path, header, action);
        }

        /// <summary>The refusal for a part ElveVel cannot even inspect — the real cause, by its exception type, never doubling the message's period.</summary>
        public static NxFailure UnreadablePart(string path, string action, Exception error)
        {
            // An access fault is reported as a denial rather than by its message.
            var cause = error is UnauthorizedAccessException
                ? "Windows denied access to it"
                : ((error.Message ?? "").Replace("\r", " ").Replace("\n", " ").Trim().TrimEnd('.'));
            // An exception with an empty message is named by its type, so the parentheses are
            // never empty. For example, "Disk full.\r\n" becomes "Disk full".
            if (cause.Length == 0) cause = error.GetType().Name;
            return new NxFailure("precondition", "The NX file to be " + action + " cannot be read (" + cause + "): " + path);
        }

        private static void RequireNxPartName(string path, string action)
        {
            // The name checks come before the header is read, so a wrong extension or an "@DB/"
            // path costs no file access.
            if (!path.EndsWith(".prt", StringComparison.OrdinalIgnoreCase))
                throw new NxFailure("nx_not_an_nx_part", "Only NX .prt files can be " + action + ": " + path);
            if (path.StartsWith("@DB/", StringComparison.OrdinalIgnoreCase))
                throw new NxFailure("nx_managed_mode_unsupported", "Teamcenter-managed NX data is not supported: " + path);
        }

        /// <summary>
        /// A running NX is an interactive design session — it does not lock the
        /// part files it has open, so the change could succeed behind the user's
        /// back. `ugraf` is the interactive session image name.
        /// </summary>
        public static NxFailure InteractiveNxRefusal(IEnumerable<string> runningImageNames, string targetPath, string action = "update")
        {
            // The image name matches with or without ".exe", and case is ignored.
            bool running = (runningImageNames ?? Enumerable.Empty<string>()).Any(name =>
                string.Equals(name, "ugraf.exe", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "ugraf", StringComparison.OrdinalIgnoreCase));
            if (!running) return null;
            return new NxFailure("target_locked", "Close NX and retry: NX is running, and it does not lock the parts it has open, so the " + action + " cannot tell whether " + Path.GetFileName(targetPath) + " is open there.");
        }

        /// <summary>
        /// The pre-flight source checks a part-appending plan promises: the
        /// source exists and is an NX .prt, an in-place append saves over its
        /// own path, a copied append saves elsewhere, and the file is still the
        /// one the build started from. Returns the full source path.
        /// </summary>
        public static string CheckAppendSource(NxAppendBase appendBase, string sourcePath, string savePath, bool inPlace, NxHostProbe probe)
        {
            if (string.IsNullOrEmpty(sourcePath)) throw new NxFailure("precondition", "This plan appends to your own NX part; sourcePath is required.");
            // Backslashes are normalized first, so "@DB\" is refused as well.
            if (sourcePath.Replace('\\', '/').StartsWith("@DB/", StringComparison.OrdinalIgnoreCase))
                throw new NxFailure("nx_managed_mode_unsupported", "Teamcenter-managed NX data is not supported: " + sourcePath);
            var full = Path.GetFullPath(sourcePath);
            if (!File.Exists(full)) throw new NxFailure("source_missing", "The part this build started from is no longer there: " + full);
            RequireNxPart(full, probe.ReadHeader, "appended to");
            // Paths are compared in full and without regard to case.
            var isSame = string.Equals(full, Path.GetFullPath(savePath), StringComparison.OrdinalIgnoreCase);
            // A copied append must not target its own source, and an in-place append must target
            // it.
            if (!inPlace && isSame) throw new NxFailure("destination_is_source", "The appended copy cannot replace your part; choose another file for the copy.");
            if (inPlace && !isSame) throw new NxFailure("precondition", "An in-place append saves over the part it appends to.");
            var identity = IntakeSourceIdentity.Sha256OfFile(full);
            // The recorded digest and the computed one are compared ordinally, so they must agree
            // in form and case.
            if (!string.Equals(identity, appendBase.SourceSha256, StringComparison.Ordinal))
                throw new NxFailure("source_mismatch", "The part changed since this build started from it (recorded " + appendBase.SourceSha256 + ", the file is " + identity + "): start a build from the changed part.");
            // The running-NX check comes last, after every file check has passed.
            var interactive = InteractiveNxRefusal(probe.SessionProcessNames(), full, "append");
            if (interactive != null) throw interactive;
            return full;
        }

        /// <summary>Perform every host check before anything is launched. Append variants also take sourcePath / inPlace.</summary>
        public static NxLaunch CheckExport(string bundleDir, string savePath, NxHostProbe probe,
            string sourcePath = null, bool inPlace = false)
        {
            // Installed NX is checked before the bundle is read, so an unsupported host is refused
            // without touching the bundle.
            var installs = probe.Discover();
            var unsupported = NxDiscovery.Refusal(installs);
            if (unsupported != null) throw unsupported;

            var bundle = VerifyBundle(Path.GetFullPath(bundleDir));
            var parameters = EngineParams(bundle, savePath);
            // A part-append plan names the part it appends to; a new part plan
            // never carries source_path.
            if (bundle.IsAppend)
            {
                var sourceFull = CheckAppendSource(bundle.AppendBase, sourcePath, savePath, inPlace, probe);
                // source_path and in_place are added only for append plans. A new part plan never
                // carries them.
                parameters.Add("source_path", new JsonValue.String(sourceFull));
                parameters.Add("in_place", new JsonValue.Bool(inPlace));
            }
            // For assemblies, the top part's path comes from the save_dir that
            // NxAssembly.EngineParams produced, joined with the document name and ".prt".
            var partPath = bundle.IsAssembly ? Path.Combine(parameters.Get("save_dir").AsString(), bundle.DocumentName + ".prt") : Path.GetFullPath(savePath);
            return new NxLaunch { Installs = installs, Bundle = bundle, EngineParams = parameters, PartPath = partPath };
        }

        /// <summary>Perform every host check before the update's engine runs; no save target exists.</summary>
        public static NxLaunch CheckUpdate(string bundleDir, string targetPath, NxHostProbe probe)
        {
            // An update checks its target first. That covers existence, the NX header, the path
            // and a running NX, all before install discovery or bundle verification.
            targetPath = Path.GetFullPath(targetPath);
            if (!File.Exists(targetPath)) throw new NxFailure("precondition", "The part to update does not exist: " + targetPath);
            RequireNxPart(targetPath, probe.ReadHeader, "updated"); // refuses non-NX files and @DB/ up front, before any engine work
            var interactive = InteractiveNxRefusal(probe.SessionProcessNames(), targetPath);
            if (interactive != null) throw interactive;
            var installs = probe.Discover();
            var unsupported = NxDiscovery.Refusal(installs);
            if (unsupported != null) throw unsupported;

            var bundle = VerifyBundle(Path.GetFullPath(bundleDir));
            // An append plan is refused only after the bundle has verified, since IsAppend is
            // known only then.
            if (bundle.IsAppend) throw new NxFailure("stamp_version_unsupported", "A part appended to your own NX part does not update in place: export it again.");
            return new NxLaunch { Installs = installs, Bundle = bundle, EngineParams = UpdateParams(bundle, targetPath), PartPath = targetPath };
        }

        /// <summary>
        /// A notice when NX's syslog shows a failed browser sign-in or an
        /// offline license session. The run still succeeds; the user should
        /// hear about the sign-in prompt. Null when neither is found.
        /// </summary>
        public static JsonValue.Object LicenseSessionNotice(string syslogText)
        {
            if (string.IsNullOrEmpty(syslogText)) return null;
            var signInNeeded = syslogText.IndexOf("Failure while login with browser", StringComparison.Ordinal) >= 0;
            // The pattern allows any whitespace around the colon.
            var offline = Regex.IsMatch(syslogText, @"Session id\s*:\s*Offline");
            if (!signInNeeded && !offline) return null;
            var notice = new JsonValue.Object();
            notice.Add("signin_needed", new JsonValue.Bool(signInNeeded));
            notice.Add("offline_session", new JsonValue.Bool(offline));
            notice.Add("detail", new JsonValue.String("NX's cloud license session has expired: NX tried to open a browser sign-in and waited for it before licensing offline. Open NX once and sign in to your Siemens account to make exports start promptly again."));
            return notice;
        }
    }
}
