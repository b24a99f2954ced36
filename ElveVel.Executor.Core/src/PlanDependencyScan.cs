// Plan dependency scan and update-projection digest.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ElveVel.Executor.Core {

    /// <summary>
    /// Static helpers over a build plan: scans of which variables its steps reference and how they
    /// are bound, checks of stamped assets and changed values against an export, and a canonical
    /// JSON projection that hashes a plan while ignoring the values meant to change.
    /// </summary>
    public static class PlanDependencyScan {

        /// <summary>
        /// One row of ClassifyChanges output. FromValue is the exported value and ToValue the
        /// plan's value, both passed through PlanScalarPrecision.Value at the plan's
        /// LoweringVersion. BlockReason is null when nothing blocks the change, else one of the
        /// three reason strings set there.
        /// </summary>
        public sealed class ChangedVariable {
            public string NodeId;
            public string Name;
            public string Unit;
            public double FromValue;
            public double ToValue;
            public string BlockReason; // null = no blocker
        }

        /// <summary>
        /// One row of ChangedBakedAssets output. OldSha256 is the hash stamped at export; NewSha256
        /// is the plan's current hash for the step's imported asset, or null when the step, its
        /// asset path or that path's plan entry is not found.
        /// </summary>
        public sealed class BakedAssetChange {
            public string StepNodeId;
            public string OldSha256;
            public string NewSha256;
        }

        /// <summary>
        /// Transitive closure of quoted names: names quoted in the dimension equations seed a
        /// worklist, and each name that has a global equation adds the names quoted there. For
        /// example, "D1" = "W" * 2 seeds W; if the global equation for W is "W" = "L" / 2, then L
        /// is added, giving {W, L}. Names with no global equation still land in the result.
        /// </summary>
        public static HashSet<string> LiveDocumentVariables(IEnumerable<string> dimensionEquations,
                                                            Dictionary<string, string> globalEquations) {
            HashSet<string> consumed = new HashSet<string>(StringComparer.Ordinal);
            Stack<string> pending = new Stack<string>();
            foreach (string eq in dimensionEquations)
                CollectEquationReferences(eq, pending);
            while (pending.Count > 0) {
                string name = pending.Pop();
                // A failed Add means the name was already expanded, so cycles such as W referring
                // to L and L referring to W end instead of looping, and duplicates are expanded
                // once.
                if (!consumed.Add(name)) continue;
                string expression;
                if (globalEquations.TryGetValue(name, out expression))
                    CollectEquationReferences(expression, pending);
            }
            return consumed;
        }

        /// <summary>
        /// Pushes every double-quoted token found after the first '=', so the left-hand name is
        /// never pushed. For "A" = "B" + "C" it pushes B, then C. Null text or text without '='
        /// pushes nothing, an unmatched trailing quote ends the scan, and "" pushes an empty name.
        /// </summary>
        private static void CollectEquationReferences(string text, Stack<string> pending) {
            if (text == null) return;
            int equals = text.IndexOf('=');
            if (equals < 0) return;
            int start = equals + 1;
            while ((start = text.IndexOf('"', start)) >= 0) {
                int end = text.IndexOf('"', start + 1);
                if (end < 0) return;
                pending.Push(text.Substring(start + 1, end - start - 1));
                start = end + 1;
            }
        }

        /// <summary>
        /// Walks an object graph by reflection and files each Driver equation's variables into
        /// bound when its Binding is "bound", else into numericOnly. Callers may pass the same set
        /// twice to merge both kinds. Dictionaries are walked by value only, other enumerables by
        /// item, and other objects by their public fields; properties are not visited.
        /// </summary>
        public static void CollectDriverVariables(object node, int depth,
                                                  HashSet<string> bound, HashSet<string> numericOnly) {
            // Anything nested more than 16 levels below the starting node is silently skipped, so
            // its variables are never collected.
            if (node == null || depth > 16) return;
            Driver driver = node as Driver;
            if (driver != null) {
                if (driver.Equation != null) {
                    HashSet<string> bucket = driver.Equation.Binding == "bound" ? bound : numericOnly;
                    foreach (string variable in driver.Equation.Variables)
                        bucket.Add(variable);
                }
                // A Driver is a leaf: its own fields are not walked further.
                return;
            }
            IDictionary map = node as IDictionary;
            if (map != null) {
                foreach (object value in map.Values) CollectDriverVariables(value, depth + 1, bound, numericOnly);
                return;
            }
            IEnumerable items = node as IEnumerable;
            // Strings are enumerable but are excluded here so they are not walked character by
            // character.
            if (items != null && !(node is string)) {
                foreach (object value in items) CollectDriverVariables(value, depth + 1, bound, numericOnly);
                return;
            }
            Type type = node.GetType();
            if (type.IsPrimitive || node is string) return;
            SwWizardHoleDefinition wizard = node as SwWizardHoleDefinition;
            // This is true only for a wizard hole whose expected hole type value is 48 and which
            // has a ThreadEndCondition control with value 1; any other wizard definition is walked
            // unchanged.
            bool wizardThroughAll = wizard != null
                && wizard.ExpectedHoleTypeValue.GetValueOrDefault() == 48
                && wizard.Controls != null
                && wizard.Controls.Any(control => control != null
                    && control.Name == "ThreadEndCondition"
                    && control.Value != null
                    && control.Value.Value == 1);
            foreach (System.Reflection.FieldInfo field in type.GetFields()) {
                object value = field.GetValue(node);
                if (value == null) continue;
                // Both the Controls and Properties fields are rebuilt without controls named
                // ThreadDepth before recursing, so that control's driver variables reach neither
                // set.
                if (wizardThroughAll && (field.Name == "Controls" || field.Name == "Properties")) {
                    // A through-all hole's ThreadDepth control is inactive; its
                    // equation must not bind.
                    value = ((SwWizardControl[])value)
                        .Where(control => control.Name != "ThreadDepth")
                        .ToArray();
                }
                CollectDriverVariables(value, depth + 1, bound, numericOnly);
            }
        }

        /// <summary>
        /// Maps each variable name referenced by any step to the binding kinds seen for it. A name
        /// used by both a bound and an unbound driver gets both "bound" and "numeric_only", which
        /// ClassifyChanges treats as blocked.
        /// </summary>
        public static Dictionary<string, HashSet<string>> VariableBindings(BuildPlan plan) {
            HashSet<string> bound = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> numeric = new HashSet<string>(StringComparer.Ordinal);
            foreach (PlanStep step in plan.Steps)
                CollectDriverVariables(step.Definition, 0, bound, numeric);
            Dictionary<string, HashSet<string>> result = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            foreach (string name in bound) AddStatus(result, name, "bound");
            foreach (string name in numeric) AddStatus(result, name, "numeric_only");
            return result;
        }

        private static void AddStatus(Dictionary<string, HashSet<string>> map, string key, string status) {
            HashSet<string> set;
            if (!map.TryGetValue(key, out set)) { set = new HashSet<string>(StringComparer.Ordinal); map[key] = set; }
            set.Add(status);
        }

        /// <summary>
        /// Variables referenced by the steps strictly before the first step whose NodeId matches,
        /// with bound and unbound merged into one set. When no step matches, every step's variables
        /// are returned.
        /// </summary>
        public static HashSet<string> VariablesBefore(BuildPlan plan, string stepNodeId) {
            HashSet<string> referenced = new HashSet<string>(StringComparer.Ordinal);
            foreach (PlanStep step in plan.Steps) {
                // Returning before collecting keeps the matching step's own variables out of the
                // result.
                if (string.Equals(step.NodeId, stepNodeId, StringComparison.Ordinal)) return referenced;
                CollectDriverVariables(step.Definition, 0, referenced, referenced);
            }
            return referenced;
        }

        /// <summary>
        /// Node ids of chamfer steps that follow some step referencing a changed name. Because each
        /// step is checked before its own variables are added, a chamfer's own references do not
        /// count. With steps [extrude using W, chamfer, chamfer using L]: changed {W} lists both
        /// chamfers, while changed {L} lists neither.
        /// </summary>
        public static List<string> ChamferChecks(BuildPlan plan, IEnumerable<string> changedNames) {
            HashSet<string> changed = new HashSet<string>(changedNames, StringComparer.Ordinal);
            HashSet<string> referenced = new HashSet<string>(StringComparer.Ordinal);
            List<string> checks = new List<string>();
            foreach (PlanStep step in plan.Steps) {
                if (step.Op == "chamfer" && referenced.Overlaps(changed)) checks.Add(step.NodeId);
                CollectDriverVariables(step.Definition, 0, referenced, referenced);
            }
            return checks;
        }

        /// <summary>
        /// The asset path an import_body step reads from its ImportBodyDefinition. Otherwise,
        /// including an import_body whose definition has another type, it uses the step's fallback
        /// asset, and returns null when there is no fallback.
        /// </summary>
        public static string ImportedAssetOf(PlanStep step) {
            if (step.Op == "import_body") {
                ImportBodyDefinition importBody = step.Definition as ImportBodyDefinition;
                if (importBody != null) return importBody.Asset;
            }
            return step.Fallback == null ? null : step.Fallback.Asset;
        }

        /// <summary>
        /// Compares each exported stamp's asset hash with the plan's current hash for the same
        /// step's imported asset, reporting every stamp whose hash differs by ordinal comparison.
        /// </summary>
        public static List<BakedAssetChange> ChangedBakedAssets(BuildPlan plan,
                                                                IEnumerable<StampBakedAsset> exported) {
            Dictionary<string, string> byPath = new Dictionary<string, string>(StringComparer.Ordinal);
            // A null asset list counts as empty; when a path repeats, the later entry's hash wins.
            foreach (PlanAsset asset in plan.Assets ?? Array.Empty<PlanAsset>())
                byPath[asset.Path] = asset.Sha256;
            Dictionary<string, PlanStep> byNode = new Dictionary<string, PlanStep>(StringComparer.Ordinal);
            foreach (PlanStep step in plan.Steps)
                if (!byNode.ContainsKey(step.NodeId)) byNode[step.NodeId] = step;
            List<BakedAssetChange> changed = new List<BakedAssetChange>();
            foreach (StampBakedAsset record in exported) {
                string current = null;
                PlanStep step;
                if (byNode.TryGetValue(record.StepNodeId, out step)) {
                    string asset = ImportedAssetOf(step);
                    if (asset != null) byPath.TryGetValue(asset, out current);
                }
                // string.Equals treats two nulls as equal, so a stamp without a hash whose step
                // also resolves to no hash is not reported.
                if (!string.Equals(current, record.AssetSha256, StringComparison.Ordinal))
                    changed.Add(new BakedAssetChange {
                        StepNodeId = record.StepNodeId,
                        OldSha256 = record.AssetSha256,
                        NewSha256 = current,
                    });
            }
            return changed;
        }

        /// <summary>
        /// Lists plan variables whose input value differs from the exported one. Variables that
        /// carry an equation, and names missing from the export, are skipped. The blocker is chosen
        /// in priority order. An insert_part step anywhere in the plan blocks every change. Next
        /// comes any numeric_only status, even alongside bound. Last comes the absence of a bound
        /// status. For example, W with statuses {bound, numeric_only} in a plan without insert_part
        /// gets numeric_only_binding.
        /// </summary>
        public static List<ChangedVariable> ClassifyChanges(BuildPlan plan,
                                                            Dictionary<string, double> exportedValues) {
            Dictionary<string, HashSet<string>> bindings = VariableBindings(plan);
            List<ChangedVariable> changed = new List<ChangedVariable>();
            foreach (PlanVariable variable in plan.Variables) {
                double exported;
                if (variable.Equation != null || exportedValues == null
                    || !exportedValues.TryGetValue(variable.Name, out exported)) continue;
                // Equality is judged by PlanScalarPrecision at the plan's LoweringVersion rather
                // than by raw double comparison.
                if (PlanScalarPrecision.SameInput(exported, variable.Value, plan.LoweringVersion)) continue;
                HashSet<string> status;
                bindings.TryGetValue(variable.Name, out status);
                string blocker = null;
                // This test does not depend on the variable, so it gives the same answer for every
                // changed variable.
                if (plan.Steps.Any(step => step.Op == "insert_part"))
                    blocker = "source_document_transaction_unqualified";
                else if (status != null && status.Contains("numeric_only"))
                    blocker = "numeric_only_binding";
                else if (status == null || !status.Contains("bound"))
                    blocker = "no_live_binding";
                changed.Add(new ChangedVariable {
                    NodeId = variable.NodeId,
                    Name = variable.Name,
                    Unit = variable.Unit,
                    FromValue = PlanScalarPrecision.Value(exported, plan.LoweringVersion),
                    ToValue = PlanScalarPrecision.Value(variable.Value, plan.LoweringVersion),
                    BlockReason = blocker,
                });
            }
            return changed;
        }

        /// <summary>
        /// Parses the plan text, projects it, writes the projection back with Json.Write and hashes
        /// the UTF-8 bytes with SHA-256. The digest is taken over that written text, so any change
        /// in what Json.Write emits for the same projection changes the digest. A root that is not
        /// a JSON object throws JsonError.
        /// </summary>
        public static string UpdateProjectionDigest(string planJsonText) {
            JsonValue.Object plan = Json.Parse(planJsonText) as JsonValue.Object;
            if (plan == null) throw new JsonError("plan document is not a JSON object");
            string text = Json.Write(UpdateProjection(plan));
            using (SHA256 sha = SHA256.Create()) {
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                StringBuilder hex = new StringBuilder("sha256:");
                // Each of the 32 digest bytes becomes two lowercase hex digits, so the result is
                // "sha256:" followed by 64 characters.
                foreach (byte b in digest) hex.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return hex.ToString();
            }
        }

        /// <summary>
        /// Placeholder written in place of values that may change, so every slotted value hashes
        /// the same whatever it held.
        /// </summary>
        private const string Slot = "<slot>";

        /// <summary>
        /// In Project, an object whose key set equals exactly one of these sets is treated as that
        /// shape; a single extra or missing key makes it fall through to later rules.
        /// </summary>
        private static readonly HashSet<string> FrameKeys =
            new HashSet<string>(StringComparer.Ordinal) { "origin", "x", "y", "z" };
        private static readonly HashSet<string> EdgeProbeKeys =
            new HashSet<string>(StringComparer.Ordinal) {
                "points", "curve_kind", "length_mm", "seam", "likely_merge_split", "source_node_id" };
        private static readonly HashSet<string> FaceProbeKeys =
            new HashSet<string>(StringComparer.Ordinal) {
                "points", "normals", "surface_kind", "area_mm2", "boundary_samples", "source_node_id" };
        private static readonly HashSet<string> BodyProbeKeys =
            new HashSet<string>(StringComparer.Ordinal) {
                "kind", "interior_point", "bbox_min", "bbox_max", "volume_mm3", "area_mm2", "samples" };

        /// <summary>
        /// Version stamp of the update-projection digest input.
        /// </summary>
        public const int UpdateProjectionVersion = 6;

        /// <summary>
        /// Number of decimal places ProjectionScalar keeps.
        /// </summary>
        public const int ProjectionScalarDecimals = 9;

        /// <summary>
        /// Builds the digest input in two passes. The first tolerantly gathers the asset paths
        /// named by import_body step definitions, skipping members of unexpected types. The second
        /// copies top-level members in their input order with per-key rules and casts directly, so
        /// variables, assets and steps are expected to be arrays of objects. The version member is
        /// appended last.
        /// </summary>
        public static JsonValue.Object UpdateProjection(JsonValue.Object plan) {
            HashSet<string> assetPaths = new HashSet<string>(StringComparer.Ordinal);
            JsonValue stepsValue;
            if (plan.TryGet("steps", out stepsValue)) {
                JsonValue.Array steps = stepsValue as JsonValue.Array;
                if (steps != null) foreach (JsonValue step in steps.Items) {
                    JsonValue.Object o = step as JsonValue.Object;
                    JsonValue op;
                    if (o != null && o.TryGet("op", out op)) {
                        JsonValue.String s = op as JsonValue.String;
                        JsonValue definition;
                        if (s != null && s.Value == "import_body" && o.TryGet("definition", out definition)) {
                            JsonValue.Object d = definition as JsonValue.Object;
                            JsonValue asset;
                            if (d != null && d.TryGet("asset", out asset)) {
                                JsonValue.String a = asset as JsonValue.String;
                                if (a != null) assetPaths.Add(a.Value);
                            }
                        }
                    }
                }
            }
            JsonValue.Object output = new JsonValue.Object();
            foreach (KeyValuePair<string, JsonValue> field in plan.Items) {
                switch (field.Key) {
                // Every member of a variable except its value is kept, so renaming or adding a
                // variable changes the digest while a new value does not.
                case "variables": {
                    JsonValue.Array projected = new JsonValue.Array();
                    foreach (JsonValue entry in ((JsonValue.Array)field.Value).Items) {
                        JsonValue.Object variable = CopyObject((JsonValue.Object)entry);
                        variable.Set("value", new JsonValue.String(Slot));
                        projected.Add(variable);
                    }
                    output.Add(field.Key, projected);
                    break;
                }
                // Only assets read by some import_body step survive, reduced to path and sha256;
                // all other asset entries drop out of the digest.
                case "assets": {
                    JsonValue.Array projected = new JsonValue.Array();
                    foreach (JsonValue.Object asset in ((JsonValue.Array)field.Value).Items) {
                        string path = asset.Get("path").AsString();
                        if (assetPaths.Contains(path)) {
                            JsonValue.Object pinned = new JsonValue.Object();
                            pinned.Add("path", asset.Get("path"));
                            pinned.Add("sha256", asset.Get("sha256"));
                            projected.Add(pinned);
                        }
                    }
                    output.Add(field.Key, projected);
                    break;
                }
                // Checkpoint and fallback are slotted unless they are JSON null, so whether they
                // are present still affects the digest but their content does not. Every other
                // step member goes through Project.
                case "steps": {
                    JsonValue.Array projected = new JsonValue.Array();
                    foreach (JsonValue.Object step in ((JsonValue.Array)field.Value).Items) {
                        JsonValue.Object copied = new JsonValue.Object();
                        foreach (KeyValuePair<string, JsonValue> member in step.Items) {
                            if (member.Key == "checkpoint" || member.Key == "fallback") {
                                copied.Add(member.Key,
                                           member.Value is JsonValue.Null ? member.Value : new JsonValue.String(Slot));
                            } else {
                                copied.Add(member.Key, Project(member.Value));
                            }
                        }
                        // This runs after Project so its origin overrides whatever Project wrote.
                        // It gets the original step and the full original steps array so it can
                        // read the datum step that the host names.
                        ProjectDatumHostedOrigin(step, copied, (JsonValue.Array)field.Value);
                        projected.Add(copied);
                    }
                    output.Add(field.Key, projected);
                    break;
                }
                // These four members are dropped from the projection entirely.
                case "plan_id":
                case "source":
                case "final_checkpoint":
                case "final_placement_checkpoint":
                    break;
                // Any other top-level member is copied as it stands, without projection.
                default:
                    output.Add(field.Key, field.Value);
                    break;
                }
            }
            // The version constant is part of the hashed text, so changing it changes every
            // digest.
            output.Add("update_projection_version",
                       new JsonValue.Number(UpdateProjectionVersion, true));
            return output;
        }

        /// <summary>
        /// One-level copy: each member is added to a new object with the same key and value, so
        /// later Set calls change only the copy's member list.
        /// </summary>
        private static JsonValue.Object CopyObject(JsonValue.Object source) {
            JsonValue.Object copy = new JsonValue.Object();
            foreach (KeyValuePair<string, JsonValue> member in source.Items) copy.Add(member.Key, member.Value);
            return copy;
        }

        /// <summary>
        /// True only for an object with exactly two members, value and equation, whose equation is
        /// an object with the string binding "bound". The same out variable is reused, so it ends
        /// up holding the equation member. For example, {"value":3,"equation":{"binding":"bound"}}
        /// is true, and the same driver with "numeric_only" is false.
        /// </summary>
        private static bool IsBoundDriver(JsonValue value) {
            JsonValue.Object d = value as JsonValue.Object;
            if (d == null || d.Items.Count != 2) return false;
            JsonValue equation;
            JsonValue.Object e;
            if (!d.TryGet("value", out equation) || !d.TryGet("equation", out equation))
                return false;
            e = equation as JsonValue.Object;
            JsonValue binding;
            if (e != null && e.TryGet("binding", out binding)) {
                JsonValue.String s = binding as JsonValue.String;
                if (s != null) return s.Value == "bound";
            }
            return false;
        }

        /// <summary>
        /// Exact key-set match: the member count must equal the set's size and every key must be in
        /// the set.
        /// </summary>
        private static bool KeysAre(JsonValue.Object o, HashSet<string> keys) {
            if (o.Items.Count != keys.Count) return false;
            foreach (KeyValuePair<string, JsonValue> member in o.Items)
                if (!keys.Contains(member.Key)) return false;
            return true;
        }

        /// <summary>
        /// Replaces an array member by its length as an integer number, so sampled geometry
        /// contributes only how many entries it has.
        /// </summary>
        private static JsonValue Count(JsonValue.Object o, string key) {
            return new JsonValue.Number(((JsonValue.Array)o.Get(key)).Items.Count, true);
        }

        /// <summary>
        /// Expresses the frame origin in the frame's own plane as its dot products with the x and y
        /// axes, rounded by Json.R6. The component along the normal is dropped. For example, origin
        /// (10, 5, 3) with x = (1,0,0) and y = (0,1,0) gives [10, 5].
        /// </summary>
        private static JsonValue.Array InPlaneOrigin(JsonValue.Object frame) {
            JsonValue.Array origin = (JsonValue.Array)frame.Get("origin");
            JsonValue.Array axisX = (JsonValue.Array)frame.Get("x");
            JsonValue.Array axisY = (JsonValue.Array)frame.Get("y");
            double u = 0.0, v = 0.0;
            for (int i = 0; i < 3; i++) {
                double component = ((JsonValue.Number)origin.Items[i]).Value;
                u += component * ((JsonValue.Number)axisX.Items[i]).Value;
                v += component * ((JsonValue.Number)axisY.Items[i]).Value;
            }
            JsonValue.Array pair = new JsonValue.Array();
            pair.Add(new JsonValue.Number(Json.R6(u)));
            pair.Add(new JsonValue.Number(Json.R6(v)));
            return pair;
        }

        /// <summary>
        /// For a step whose definition.host holds datum_step, that number is a zero-based index
        /// into the plan's steps. For each axis whose datum origin driver is bound, the step's
        /// origin is written relative to the datum frame's origin; otherwise the step's own
        /// coordinate is rounded. For example, step x = 25 with datum x = 20 gives 5 on a bound
        /// axis, so moving the datum and the step together keeps the digest. On an unbound axis it
        /// gives 25. Without an origin_drivers array every axis is rounded.
        /// </summary>
        private static void ProjectDatumHostedOrigin(JsonValue.Object step, JsonValue.Object projected,
                                                     JsonValue.Array steps) {
            JsonValue.Object definition = (JsonValue.Object)step.Get("definition");
            JsonValue host;
            JsonValue.Object o;
            JsonValue datumStep;
            if (!definition.TryGet("host", out host)
                || (o = host as JsonValue.Object) == null
                || !o.TryGet("datum_step", out datumStep)) return;
            // The index number is cast to int, which truncates any fractional part.
            int index = (int)((JsonValue.Number)datumStep).Value;
            JsonValue.Object datumDefinition =
                (JsonValue.Object)((JsonValue.Object)steps.Items[index]).Get("definition");
            JsonValue drivers;
            datumDefinition.TryGet("origin_drivers", out drivers);
            JsonValue.Array driverList = drivers as JsonValue.Array;
            JsonValue.Array origin = (JsonValue.Array)((JsonValue.Object)definition.Get("frame")).Get("origin");
            JsonValue.Array planOrigin = (JsonValue.Array)((JsonValue.Object)datumDefinition.Get("frame")).Get("origin");
            JsonValue.Array projectedOrigin = new JsonValue.Array();
            for (int axis = 0; axis < 3; axis++) {
                double component = ((JsonValue.Number)origin.Items[axis]).Value;
                projectedOrigin.Add(driverList != null && IsBoundDriver(driverList.Items[axis])
                    ? (JsonValue)new JsonValue.Number(Json.R6(component - ((JsonValue.Number)planOrigin.Items[axis]).Value))
                    : new JsonValue.Number(ProjectionScalar(component), false, true));
            }
            ((JsonValue.Object)((JsonValue.Object)projected.Get("definition")).Get("frame"))
                .Set("origin", projectedOrigin);
        }

        /// <summary>
        /// Rounds to ProjectionScalarDecimals places so that noise below that precision does not
        /// change the digest. For example, 1.0000000004 becomes 1.0, and -1e-10 rounds to negative
        /// zero, which compares equal to 0.0 and is returned as positive 0.0.
        /// </summary>
        public static double ProjectionScalar(double value) {
            double rounded = Math.Round(value, ProjectionScalarDecimals);
            // Normalize a signed negative zero to positive.
            return rounded == 0.0 ? 0.0 : rounded;
        }

        /// <summary>
        /// Recursive canonicalizer. Arrays are projected item by item, and non-object values are
        /// returned as they are. Objects are matched in this order, first match wins: a point
        /// triple, a frame, a bare driver, an edge, face or body probe, and finally a generic
        /// object with extra handling for frames, placement frames and distance points.
        /// </summary>
        private static JsonValue Project(JsonValue node) {
            JsonValue.Array arr = node as JsonValue.Array;
            if (arr != null) {
                JsonValue.Array projected = new JsonValue.Array();
                foreach (JsonValue item in arr.Items) projected.Add(Project(item));
                return projected;
            }
            JsonValue.Object o = node as JsonValue.Object;
            if (o == null) return node;

            // Point triples: unbound coordinates are rounded, bound ones slotted
            // (id kept).
            if (KeysAre(o, new HashSet<string>(StringComparer.Ordinal) { "id", "x", "y", "z" })
                && o.Get("x") is JsonValue.Object && o.Get("y") is JsonValue.Object && o.Get("z") is JsonValue.Object
                && KeysAre((JsonValue.Object)o.Get("x"), new HashSet<string>(StringComparer.Ordinal) { "value", "equation" })
                && KeysAre((JsonValue.Object)o.Get("y"), new HashSet<string>(StringComparer.Ordinal) { "value", "equation" })
                && KeysAre((JsonValue.Object)o.Get("z"), new HashSet<string>(StringComparer.Ordinal) { "value", "equation" })) {
                // Each coordinate is first projected through the bare-driver rule, which slots
                // bound drivers and rounds unbound ones; unbound results whose value is a number
                // are then passed through ProjectionScalar again. The id member is projected
                // without rounding.
                JsonValue.Object projected = new JsonValue.Object();
                foreach (KeyValuePair<string, JsonValue> member in o.Items) {
                    JsonValue value = Project(member.Value);
                    if (member.Key != "id" && !IsBoundDriver(member.Value)
                        && value is JsonValue.Object scalarObject
                        && scalarObject.Get("value") is JsonValue.Number scalar) {
                        JsonValue.Object clone = CopyObject(scalarObject);
                        clone.Set("value",
                                  new JsonValue.Number(ProjectionScalar(scalar.Value), scalar.IsInteger, true));
                        value = clone;
                    }
                    projected.Add(member.Key, value);
                }
                return projected;
            }

            // Frames round every vector coordinate.
            if (KeysAre(o, FrameKeys)) {
                // Numeric vector coordinates are rounded with their integer flag kept; non-numeric
                // coordinates and non-array members are projected recursively.
                JsonValue.Object projected = new JsonValue.Object();
                foreach (KeyValuePair<string, JsonValue> member in o.Items) {
                    JsonValue.Array vector = member.Value as JsonValue.Array;
                    if (vector == null) {
                        projected.Add(member.Key, Project(member.Value));
                    } else {
                        JsonValue.Array vectorProjection = new JsonValue.Array();
                        foreach (JsonValue coordinate in vector.Items)
                            vectorProjection.Add(coordinate is JsonValue.Number number
                                ? (JsonValue)new JsonValue.Number(ProjectionScalar(number.Value), number.IsInteger, true)
                                : Project(coordinate));
                        projected.Add(member.Key, vectorProjection);
                    }
                }
                return projected;
            }

            // Bare drivers and probes.
            {
                // The out variable ends up holding the equation member, which is what the bound
                // slot keeps. For example, {"value":12.5,"equation":{"binding":"bound"}} becomes
                // {"value":"<slot>","equation":{...}}. An unbound driver keeps its equation and
                // gets a rounded value.
                JsonValue value;
                if (o.Items.Count == 2 && o.TryGet("value", out value)
                    && o.TryGet("equation", out value)) {
                    if (!IsBoundDriver(o)) {
                        JsonValue.Object projected = CopyObject(o);
                        JsonValue.Number scalar = (JsonValue.Number)o.Get("value");
                        projected.Set("value", new JsonValue.Number(ProjectionScalar(scalar.Value),
                                                                    scalar.IsInteger, true));
                        return projected;
                    }
                    JsonValue.Object boundSlot = new JsonValue.Object();
                    boundSlot.Add("value", new JsonValue.String(Slot));
                    boundSlot.Add("equation", value);
                    return boundSlot;
                }
                // Edge probe: point samples collapse to a count and the length is slotted; curve
                // kind, seam, merge flag and source id stay as they are.
                if (KeysAre(o, EdgeProbeKeys)) {
                    JsonValue.Object projected = CopyObject(o);
                    projected.Set("points", Count(o, "points"));
                    projected.Set("length_mm", new JsonValue.String(Slot));
                    return projected;
                }
                // Face probe: points, normals and boundary samples collapse to counts and the area
                // is slotted; surface kind and source id stay as they are.
                if (KeysAre(o, FaceProbeKeys)) {
                    JsonValue.Object projected = CopyObject(o);
                    projected.Set("points", Count(o, "points"));
                    projected.Set("normals", Count(o, "normals"));
                    projected.Set("area_mm2", new JsonValue.String(Slot));
                    projected.Set("boundary_samples", Count(o, "boundary_samples"));
                    return projected;
                }
                // Body probe: only the kind and the sample count remain; the interior point,
                // bounding box, volume and area are left out entirely.
                if (KeysAre(o, BodyProbeKeys)) {
                    JsonValue.Object projected = new JsonValue.Object();
                    projected.Add("kind", o.Get("kind"));
                    projected.Add("samples", Count(o, "samples"));
                    return projected;
                }
            }

            // Default: recurse; frame origins slot their bound axes or reduce to
            // in-plane coordinates, and placement frames slot their origin.
            JsonValue.Object generic = new JsonValue.Object();
            // Generic objects keep every member, each projected recursively; the frame, placement
            // frame and distance-point rules below then overwrite chosen members of this result.
            foreach (KeyValuePair<string, JsonValue> member in o.Items)
                generic.Add(member.Key, Project(member.Value));
            // The frame origin is rewritten only when the frame has an origin. An origin_drivers
            // array wins: bound axes are slotted and unbound axes take the input frame's origin
            // number. Otherwise, an object with a host member, or one with exactly two members
            // including a bound offset driver, gets its origin reduced to in-plane coordinates.
            // The origin out variable is reused for the host test, so planeFrame means only that
            // host exists.
            JsonValue frame;
            if (o.TryGet("frame", out frame) && frame as JsonValue.Object != null) {
                JsonValue origin;
                JsonValue.Object frameObject = (JsonValue.Object)frame;
                if (frameObject.TryGet("origin", out origin)) {
                    bool planeFrame = o.TryGet("host", out origin);
                    bool datumHosted = o.Items.Count == 2 && o.TryGet("offset", out JsonValue offsetDriver)
                        && IsBoundDriver(offsetDriver);
                    JsonValue driversValue;
                    if (o.TryGet("origin_drivers", out driversValue) && driversValue as JsonValue.Array != null) {
                        JsonValue.Array driverList = (JsonValue.Array)driversValue;
                        JsonValue.Array actualOrigin = (JsonValue.Array)frameObject.Get("origin");
                        JsonValue.Array projectedOrigin = new JsonValue.Array();
                        for (int axis = 0; axis < 3; axis++)
                            projectedOrigin.Add(IsBoundDriver(driverList.Items[axis])
                                ? (JsonValue)new JsonValue.String(Slot)
                                : new JsonValue.Number(((JsonValue.Number)actualOrigin.Items[axis]).Value, false, true));
                        ((JsonValue.Object)generic.Get("frame")).Set("origin", projectedOrigin);
                    } else if (planeFrame || datumHosted) {
                        JsonValue.Object slot = CopyObject((JsonValue.Object)generic.Get("frame"));
                        slot.Set("origin", InPlaneOrigin(frameObject));
                        generic.Set("frame", slot);
                    }
                }
            }
            // A plane_frame that sits next to a non-null face_probe has its origin slotted, so the
            // placement origin does not affect the digest.
            JsonValue placementFrame;
            if (o.TryGet("plane_frame", out placementFrame) && placementFrame as JsonValue.Object != null
                && o.TryGet("face_probe", out JsonValue placementProbe) && !(placementProbe is JsonValue.Null)) {
                JsonValue.Object slot = CopyObject((JsonValue.Object)generic.Get("plane_frame"));
                slot.Set("origin", new JsonValue.String(Slot));
                generic.Set("plane_frame", slot);
            }
            // Distance face points contribute only their count.
            if (o.TryGet("distance_face_points", out JsonValue distancePoints) && distancePoints as JsonValue.Array != null)
                generic.Set("distance_face_points", Count(o, "distance_face_points"));
            return generic;
        }
    }
}
