using System;
using System.Collections.Generic;

namespace ElveVel.Executor.Core
{
    /// <summary>
    /// The shallowest binding we need. Everything else — features, derivations, dimensions —
    /// is metadata. <c>PersistRef</c> is a live COM proxy the session minted; without it the
    /// feature is nameable but not actionable, so it is the one field that cannot be dropped.
    /// </summary>
    public sealed class StampBinding
    {
        public string Role;
        public string Status;
        public string Name;
        public byte[] PersistRef;
        /// <summary>Provenance v2's base64 persist_ref wire string (null only for a foreign binding).</summary>
        public string PersistRefBase64;
        /// <summary>hex FNV-1a over the feature's defining plan subtree (SolidWorksSession.FeatureHash).</summary>
        public string FeatureHash;
        /// <summary>Exhaustive native geometry targets. Malformed metadata is rejected; a
        /// target-specific absence is the empty array.</summary>
        public string[] NodeIds = Array.Empty<string>();
        /// <summary>
        /// Null when the binding has no native_3d_targets field. Otherwise it is a non-empty array.
        /// </summary>
        public StampNative3DTarget[] Native3DTargets;
    }

    /// <summary>One native3D graph target from a versioned plan-stamp binding.</summary>
    public sealed class StampNative3DTarget
    {
        public string PointId;
        public string RelationId;
        public string ProducerNodeId;
        public string NativePointId;
        public byte[] LocatorReference;
        public byte[] PointReference;
        public byte[] FaceReference;
        public byte[] ProducerReference;
    }

    /// <summary>One bending/forming activation a Feature owns (stamp v2 <c>bindings[].baked_assets</c>).</summary>
    public sealed class StampBakedAsset
    {
        public string StepNodeId;
        public string AssetSha256;   // "" = an explicitly proven absence
    }

    /// <summary>
    /// A typed view of the <c>sw_provenance_lib</c> v1 identity record (and the schema-v2 stamp
    /// this executor stamps). See docs/provenance.md.
    ///
    /// <para>Everything an in-place update does with a saved part — deciding the tool can see a
    /// model the compiler did not write, deciding two model versions are the same model wearing
    /// different parameters, knowing which definition a Feature answers to — is a decision this
    /// type makes. It is a type, not a convention: before, those decisions were string probes on
    /// an untyped metadata dictionary, and a part stamped against a model that has since been
    /// edited read as "still its own" while every node the plan needed had moved. That is how
    /// sw-cli could bore the wrong face of a padded cylinder into a live single-body assembly.
    /// </para>
    /// </summary>
    public sealed class ProvenanceStamp
    {
        public const string SchemaNameV1 = "elvevel_stamp.v1";
        public const string SchemaNameV2 = "elvevel_stamp.v2";

        public string Schema;
        public string PlanId;          // absent in v1
        public string BuildId;
        public string RunId;
        public string StructureDigest;
        public string ParameterValuesDigest;
        public string GraphDigest;     // null in v1 — v1 could name no stale owner at all
        public int LoweringVersion;
        public int FeatureCount;
        public string EquationsHash;
        /// <summary>
        /// Ordinal keys, so variable names that differ only in case stay distinct.
        /// </summary>
        public readonly Dictionary<string, double> Variables = new Dictionary<string, double>(StringComparer.Ordinal);
        public readonly Dictionary<string, string> VariableRenames = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Null for a v1 stamp. A parsed v2 stamp always has a list, which may be empty.
        /// </summary>
        public System.Collections.Generic.List<StampBakedAsset> BakedAssets;
        public string UpdateProjectionDigest;
        public int UpdateProjectionVersion;
        public string ParameterMode = PlanParameterMode.Preserve;
        public readonly List<StampBinding> Bindings = new List<StampBinding>();

        /// <summary>
        /// False for v1 and for any stamp whose Schema was never set.
        /// </summary>
        public bool IsV2 { get { return Schema == SchemaNameV2; } }

        /// <summary>The name a stamped variable carries among the document's equations: its
        /// recorded rename, or the variable name itself when it was never renamed.</summary>
        public string VariableOriginalName(string variable)
            => VariableRenames.TryGetValue(variable, out string renamed) ? renamed : variable;

        /// <summary>The stamp's identity fields; <c>graph_digest</c> is null when absent.</summary>
        public JsonValue.Object IdentityJson() => new JsonValue.Object
        {
            { "schema", new JsonValue.String(Schema) },
            { "plan_id", new JsonValue.String(PlanId ?? "") },
            { "build_id", new JsonValue.String(BuildId ?? "") },
            { "run_id", new JsonValue.String(RunId ?? "") },
            { "structure_digest", new JsonValue.String(StructureDigest ?? "") },
            { "graph_digest", GraphDigest != null ? (JsonValue)new JsonValue.String(GraphDigest) : new JsonValue.Null() },
        };

        /// <summary>A stamp this code refuses to interpret rather than reads partially.</summary>
        public sealed class StampError : Exception
        {
            public StampError(string message) : base(message) { }
        }

        private static string Str(JsonValue.Object o, string key)
        {
            // Returns null for an absent or non-string field and never throws, which lets v1
            // tolerate missing fields.
            return o.TryGet(key, out JsonValue v) && v is JsonValue.String s ? s.Value : null;
        }

        /// <summary>
        /// Parse a stamp pulled back off a part. Rejects rather than guesses on an unknown
        /// schema: a stamp from a newer compiler is one this code cannot read.
        /// </summary>
        public static ProvenanceStamp Parse(JsonValue.Object stamp)
        {
            if (stamp == null) throw new StampError("stamp payload is null");

            // A missing or non-string schema reads as null and is reported as unknown.
            string schema = stamp.TryGet("schema", out JsonValue sv) && sv is JsonValue.String ss ? ss.Value : null;
            if (schema != SchemaNameV1 && schema != SchemaNameV2)
                throw new StampError($"unknown stamp schema '{schema}'");

            string parameterMode = stamp.TryGet("parameter_mode", out JsonValue modeValue) &&
                                   modeValue is JsonValue.String modeString
                ? modeString.Value
                : PlanParameterMode.Preserve;
            // The field may appear only with "evaluated". An explicit "preserve", or a non-string
            // value that fell back to preserve above, is rejected.
            if (stamp.TryGet("parameter_mode", out _) &&
                parameterMode != PlanParameterMode.Evaluated)
                throw new StampError("invalid parameter_mode in provenance stamp");
            // An evaluated stamp needs an integral 22. This applies to v1 too, so a missing or
            // fractional version throws here.
            if (parameterMode == PlanParameterMode.Evaluated &&
                ReqInt(stamp, "lowering_version") != 22)
                throw new StampError("evaluated provenance needs lowering_version 22");
            // A preserve stamp must not claim version 22. A non-number version is left to the
            // later reads.
            if (parameterMode == PlanParameterMode.Preserve &&
                stamp.TryGet("lowering_version", out JsonValue versionForMode) &&
                versionForMode is JsonValue.Number version && version.Value == 22)
                throw new StampError("lowering_version 22 provenance requires evaluated parameter_mode");

            // A v1 result leaves GraphDigest and BakedAssets null, Bindings empty and FeatureCount
            // 0.
            if (schema == SchemaNameV1)
            {
                // The legacy reader. A v1 stamp carries no plan identity and no graph digest:
                // it can name its model, and that is ALL it can do — "which things to remake",
                // whether anything is out of date, and whether this stamp evaluated the current
                // scalars cannot be answered from any of its fields. A driving variable does not
                // flip graph_digest (it feeds structure_digest instead), so an old silent
                // graph-digest comparison labelled a parameterized edit as meaningful topology.
                // The caller (Bridge.ReadMetadata, via InPlaceUpdate) reports the one question v1
                // cannot answer; it no longer has this default mislabel.
                return new ProvenanceStamp
                {
                    Schema = schema,
                    ParameterMode = parameterMode,
                    PlanId = Str(stamp, "plan_id"),
                    BuildId = Str(stamp, "build_id"),
                    RunId = Str(stamp, "run_id"),
                    StructureDigest = Str(stamp, "structure_digest"),
                    LoweringVersion = stamp.TryGet("lowering_version", out JsonValue lv) && lv is JsonValue.Number n ? (int)n.Value : 0,
                };
            }

            // Every required v2 field throws when missing, so a partial stamp is never returned.
            // Evaluated stamps leave both digests null and the projection version 0.
            var parsed = new ProvenanceStamp
            {
                Schema = schema,
                ParameterMode = parameterMode,
                PlanId = ReqStr(stamp, "plan_id"),
                BuildId = ReqStr(stamp, "build_id"),
                RunId = ReqStr(stamp, "run_id"),
                StructureDigest = ReqStr(stamp, "structure_digest"),
                ParameterValuesDigest = parameterMode == PlanParameterMode.Preserve
                    ? ReqStr(stamp, "parameter_values_digest")
                    : null,
                GraphDigest = ReqStr(stamp, "graph_digest"),
                LoweringVersion = ReqInt(stamp, "lowering_version"),
                FeatureCount = ReqInt(stamp, "feature_count"),
                EquationsHash = ReqStr(stamp, "equations_hash"),
                UpdateProjectionDigest = parameterMode == PlanParameterMode.Preserve
                    ? ReqStr(stamp, "update_projection_digest")
                    : null,
                UpdateProjectionVersion = parameterMode == PlanParameterMode.Preserve
                    ? ReqInt(stamp, "update_projection_version")
                    : 0,
                BakedAssets = new System.Collections.Generic.List<StampBakedAsset>(),
            };
            if (parameterMode == PlanParameterMode.Evaluated)
            {
                // Evaluated stamps must not carry these fields at all, not even as JSON null.
                foreach (string field in new[] {
                    "variables", "variable_renames", "parameter_values_digest",
                    "update_projection_digest", "update_projection_version",
                })
                    if (stamp.TryGet(field, out _))
                        throw new StampError(
                            "evaluated provenance must not contain " + field);
            }
            else
            {
                foreach (var entry in ReqObj(stamp, "variables").Items)
                    parsed.Variables[entry.Key] = entry.Value is JsonValue.Number n ? n.Value
                        : throw new StampError($"variables['{entry.Key}'] is not a number");
                foreach (var entry in ReqObj(stamp, "variable_renames").Items)
                    parsed.VariableRenames[entry.Key] = entry.Value is JsonValue.String s ? s.Value
                        : throw new StampError($"variable_renames['{entry.Key}'] is not a string");
            }
            // Required in both modes, but may be empty. An empty asset_sha256 is accepted, since
            // ReqStr allows "".
            foreach (var baked in ReqArr(stamp, "baked_assets").Items)
            {
                if (baked is not JsonValue.Object b)
                    throw new StampError("baked_assets entries must be objects");
                parsed.BakedAssets.Add(new StampBakedAsset
                {
                    StepNodeId = ReqStr(b, "step_node_id"),
                    AssetSha256 = ReqStr(b, "asset_sha256"),
                });
            }

            // bindings is required and may be empty.
            foreach (var raw in ReqArr(stamp, "bindings").Items)
            {
                if (raw is not JsonValue.Object b) throw new StampError("bindings entries must be objects");
                var binding = new StampBinding
                {
                    Role = ReqStr(b, "role"),
                    Status = ReqStr(b, "status"),
                    Name = ReqStr(b, "name"),
                    FeatureHash = ReqStr(b, "feature_hash"),
                };
                // A binding is KEPT, not dropped, when it has no actionable reference: the
                // identity part's own feature resolves to no component footprint on a
                // foreign model, the tool then cannot aim at it, and the read must say so
                // with feature names while the rest of the document still updates. The
                // edited-part path's chains were built by its own extraction, so a missing
                // reference there means an identity failure (an incomplete metadata read
                // or a stale part) and the apply fails closed downstream.
                if (!b.TryGet("persist_ref", out JsonValue refValue))
                    throw new StampError($"binding '{binding.Name}' has no persist_ref field");
                if (refValue is JsonValue.String refBase64)
                {
                    binding.PersistRefBase64 = refBase64.Value;
                    try
                    {
                        // An empty string decodes to an empty array. That passes here but fails
                        // the native3D check below.
                        binding.PersistRef = System.Convert.FromBase64String(refBase64.Value);
                    }
                    catch (FormatException decode)
                    {
                        throw new StampError("persist_ref is not base64: " + decode.Message);
                    }
                }
                else if (refValue is not JsonValue.Null)
                    throw new StampError($"binding '{binding.Name}' persist_ref is neither a string nor null");
                var nodeIds = new List<string>();
                // node_ids is required, may be empty, and must hold only strings.
                foreach (var node in ReqArr(b, "node_ids").Items)
                {
                    if (node is not JsonValue.String s) throw new StampError($"binding '{binding.Name}' node_ids must be strings");
                    nodeIds.Add(s.Value);
                }
                binding.NodeIds = nodeIds.ToArray();
                binding.Native3DTargets = ParseNative3DTargets(
                    b, parsed.LoweringVersion, binding.Role);
                // Native3D targets need a non-empty reference, at least one node id and a name on
                // their owning binding.
                if (binding.Native3DTargets != null &&
                    (binding.PersistRef == null || binding.PersistRef.Length == 0 ||
                     binding.NodeIds.Length == 0 || string.IsNullOrEmpty(binding.Name)))
                    throw new StampError(
                        "native3D entity targets require an identified owning Feature binding");
                parsed.Bindings.Add(binding);
            }
            return parsed;
        }

        private static string ReqStr(JsonValue.Object o, string key)
        {
            return o.TryGet(key, out JsonValue v) && v is JsonValue.String s
                ? s.Value
                : throw new StampError($"v2 stamp field '{key}' is missing or not a string");
        }

        private static int ReqInt(JsonValue.Object o, string key)
        {
            // The value must be integral: 21.0 passes, while 21.5 and NaN are rejected.
            return o.TryGet(key, out JsonValue v) && v is JsonValue.Number n && n.Value == Math.Floor(n.Value)
                ? (int)n.Value
                : throw new StampError($"v2 stamp field '{key}' is missing or not an integer");
        }

        private static JsonValue.Object ReqObj(JsonValue.Object o, string key)
        {
            return o.TryGet(key, out JsonValue v) && v is JsonValue.Object obj
                ? obj
                : throw new StampError($"v2 stamp field '{key}' is missing or not an object");
        }

        private static JsonValue.Array ReqArr(JsonValue.Object o, string key)
        {
            return o.TryGet(key, out JsonValue v) && v is JsonValue.Array arr
                ? arr
                : throw new StampError($"v2 stamp field '{key}' is missing or not an array");
        }

        public static ProvenanceStamp ParseText(string text)
        {
            JsonValue parsed;
            try
            {
                parsed = Json.Parse(text);
            }
            catch (JsonError e)
            {
                throw new StampError("stamp is not JSON: " + e.Message);
            }

            if (!(parsed is JsonValue.Object stamp))
                throw new StampError("stamp is not a JSON object");
            return Parse(stamp);
        }

        public static JsonValue.Array BakedAssetsJson(
            System.Collections.Generic.IEnumerable<StampBakedAsset> baked)
        {
            var values = new JsonValue.Array();
            foreach (StampBakedAsset entry in baked)
                values.Add(new JsonValue.Object
                {
                    { "step_node_id", new JsonValue.String(entry.StepNodeId) },
                    { "asset_sha256", new JsonValue.String(entry.AssetSha256) },
                });
            return values;
        }

        public static JsonValue.Array Native3DTargetsJson(
            System.Collections.Generic.IEnumerable<StampNative3DTarget> targets)
        {
            // Writes the same eight keys that ParseNative3DTargets demands. A null reference array
            // makes Convert.ToBase64String throw.
            var values = new JsonValue.Array();
            foreach (StampNative3DTarget target in targets)
                values.Add(new JsonValue.Object
                {
                    { "point_id", new JsonValue.String(target.PointId) },
                    { "relation_id", new JsonValue.String(target.RelationId) },
                    { "producer_node_id", new JsonValue.String(target.ProducerNodeId) },
                    { "native_point_id", new JsonValue.String(target.NativePointId) },
                    { "locator_ref", new JsonValue.String(
                        Convert.ToBase64String(target.LocatorReference)) },
                    { "point_ref", new JsonValue.String(
                        Convert.ToBase64String(target.PointReference)) },
                    { "face_ref", new JsonValue.String(
                        Convert.ToBase64String(target.FaceReference)) },
                    { "producer_ref", new JsonValue.String(
                        Convert.ToBase64String(target.ProducerReference)) },
                });
            return values;
        }

        /// <summary>Null for an older producer; present v16 producers must be well formed.</summary>
        private static StampNative3DTarget[] ParseNative3DTargets(
            JsonValue.Object binding, int version, string role)
        {
            byte[] Ref(JsonValue.Object row, string key)
            {
                string text = ReqStr(row, key);
                // Length is checked before decoding, so oversized text is never decoded. At most
                // 4096 bytes is allowed, which encodes to 5464 characters, well under the 8192
                // text limit.
                if (text.Length == 0 || text.Length > 8192)
                    throw new StampError("native3D reference length invalid");
                try
                {
                    byte[] decoded = Convert.FromBase64String(text);
                    // This StampError is not a FormatException, so it passes through the catch
                    // below unchanged.
                    if (decoded.Length == 0 || decoded.Length > 4096)
                        throw new StampError("native3D reference length invalid");
                    return decoded;
                }
                catch (FormatException)
                {
                    throw new StampError("native3D reference is not base64");
                }
            }
            string Id(JsonValue.Object row, string key)
            {
                string value = ReqStr(row, key);
                // Identities must be 1 to 512 characters.
                if (value.Length == 0 || value.Length > 512)
                    throw new StampError("native3D target identity length invalid");
                return value;
            }
            // An absent field means an older producer and yields null. A present field with the
            // wrong version, role or shape fails the whole stamp.
            if (!binding.TryGet("native_3d_targets", out JsonValue value))
                return null;
            if (version < 16 || role != "sw_hole_wizard" || value is not JsonValue.Array array ||
                array.Items.Count == 0 || array.Items.Count > 10000)
                throw new StampError("invalid native_3d_targets envelope");
            var points = new HashSet<string>(StringComparer.Ordinal);
            var relations = new HashSet<string>(StringComparer.Ordinal);
            var natives = new HashSet<string>(StringComparer.Ordinal);
            var nativeRefs = new HashSet<string>(StringComparer.Ordinal);
            var targets = new List<StampNative3DTarget>();
            foreach (JsonValue raw in array.Items)
            {
                // Exactly eight keys. With the eight required names below, any extra key is
                // rejected.
                if (raw is not JsonValue.Object row || row.Items.Count != 8)
                    throw new StampError(
                        "native3D target must contain exactly eight typed fields");
                var target = new StampNative3DTarget
                {
                    PointId = Id(row, "point_id"),
                    RelationId = Id(row, "relation_id"),
                    ProducerNodeId = Id(row, "producer_node_id"),
                    NativePointId = Id(row, "native_point_id"),
                    LocatorReference = Ref(row, "locator_ref"),
                    PointReference = Ref(row, "point_ref"),
                    FaceReference = Ref(row, "face_ref"),
                    ProducerReference = Ref(row, "producer_ref"),
                };
                // Point ids, relation ids, native point ids and point-reference bytes must each be
                // unique within the binding. Producer ids and the other references may repeat.
                if (!points.Add(target.PointId) || !relations.Add(target.RelationId) ||
                    !natives.Add(target.NativePointId) ||
                    !nativeRefs.Add(Convert.ToBase64String(target.PointReference)))
                    throw new StampError("native3D target identities repeat");
                targets.Add(target);
            }
            return targets.ToArray();
        }
    }
}
