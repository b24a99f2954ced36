// Stand-in for NX (not NX): the stand-in's .prt files and the part methods (export.part,
// export.assembly, document.updateParameters, document.perturb). A stand-in .prt is NX's
// "SPLMSSTR" header, a comment line and one JSON object: the document built from an
// nx_build_plan.v0 bundle (its steps as features, its variables as expressions, an assembly's
// components as the member .prt files saved beside it).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace NxStandIn
{
    internal static class Parts
    {
        public const string Magic = "SPLMSSTR";
        public const string Schema = "nx_standin_part.v1";

        // ----------------------------------------------------------------- the .prt file

        public static void Write(string path, J part)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string text = Magic + "\n# stand-in NX part written by the NX stand-in (not NX)\n" + Json.Write(part) + "\n";
            File.WriteAllText(path, text, new UTF8Encoding(false));
        }

        /// <summary>Opens a .prt. A file without NX's header is refused, and so is an NX header
        /// whose body the stand-in did not write.</summary>
        public static J Read(string path)
        {
            if (!File.Exists(path)) throw new EngineError("precondition", "The part does not exist: " + path);
            byte[] bytes = File.ReadAllBytes(path);
            if (bytes.Length < Magic.Length || Encoding.ASCII.GetString(bytes, 0, Magic.Length) != Magic)
                throw new EngineError("nx_not_an_nx_part", "This .prt is not an NX part: " + path);
            string text = new UTF8Encoding(false, false).GetString(bytes);
            int brace = text.IndexOf('{');
            J part = null;
            if (brace >= 0)
            {
                try { part = Json.Obj(Json.Parse(text.Substring(brace))); }
                catch (ArgumentException) { part = null; }
                catch (InvalidOperationException) { part = null; }
            }
            if (part == null || Json.Str(part, "schema") != Schema)
                throw new EngineError("nx_engine_error", "The stand-in opens only the parts it wrote: " + path);
            return part;
        }

        private static J NewDocument(J plan)
        {
            J document = Json.Obj(plan, "document");
            J source = Json.Obj(plan, "source");
            return new J
            {
                ["schema"] = Schema,
                ["kind"] = Json.Str(document, "kind") ?? "part",
                ["name"] = Json.Str(document, "name"),
                ["units"] = Json.Str(document, "units"),
                ["plan_id"] = Json.Str(plan, "plan_id"),
                ["structure_digest"] = Json.Str(plan, "structure_digest"),
                ["lowering_version"] = plan.TryGetValue("lowering_version", out object v) ? v : null,
                ["build_id"] = Json.Str(source, "build_id"),
                ["run_id"] = Json.Str(source, "run_id"),
                ["features"] = new List<object>(),
                ["expressions"] = new List<object>(),
                ["components"] = new List<object>(),
            };
        }

        // ----------------------------------------------------------------- building from a plan

        /// <summary>The plan's variables become (or replace) the document's expressions.</summary>
        private static void ApplyVariables(J plan, J doc)
        {
            List<object> expressions = Json.Arr(doc, "expressions");
            foreach (object raw in Json.Arr(plan, "variables"))
            {
                J variable = Json.Obj(raw);
                string name = Json.Str(variable, "name");
                if (name == null) continue;
                J expression = new J { ["name"] = name, ["value"] = Json.Num(variable, "value"), ["unit"] = Json.Str(variable, "unit") };
                if (Json.Str(variable, "equation") != null) expression["equation"] = Json.Str(variable, "equation");
                int at = expressions.FindIndex(e => Json.Str(Json.Obj(e), "name") == name);
                if (at >= 0) expressions[at] = expression; else expressions.Add(expression);
            }
            doc["expressions"] = expressions;
        }

        /// <summary>Every plan step after an existing_document base becomes a feature: native, or
        /// baked from the bundle asset its definition names (read and hashed from the bundle).</summary>
        private static void BuildSteps(Engine engine, string bundleDir, string prefix, J plan, J doc, List<object> stepRows, List<object> bakes)
        {
            List<object> features = Json.Arr(doc, "features");
            List<J> steps = Json.Arr(plan, "steps").Select(Json.Obj).Where(s => s != null && Json.Str(s, "op") != "existing_document").ToList();
            for (int i = 0; i < steps.Count; i++)
            {
                J step = steps[i];
                string op = Json.Str(step, "op");
                string name = Json.Str(step, "name") ?? Json.Str(step, "node_id") ?? op + "(" + (i + 1) + ")";
                string asset = Json.Str(Json.Obj(step, "definition"), "asset");
                J feature = new J { ["index"] = features.Count + 1, ["name"] = name, ["op"] = op, ["status"] = asset != null ? "baked" : "native" };
                if (asset != null)
                {
                    string assetPath = Path.Combine(bundleDir, (prefix + asset).Replace('/', Path.DirectorySeparatorChar));
                    if (!File.Exists(assetPath)) throw new EngineError("step_failed", "Step " + name + " bakes asset " + prefix + asset + ", which the bundle lacks.");
                    feature["asset"] = prefix + asset;
                    feature["asset_sha256"] = Json.Sha256(assetPath);
                    feature["asset_bytes"] = new FileInfo(assetPath).Length;
                    bakes?.Add(new J { ["index"] = i + 1, ["name"] = name, ["asset"] = prefix + asset, ["sha256"] = feature["asset_sha256"] });
                }
                features.Add(feature);
                stepRows?.Add(new J { ["index"] = i + 1, ["name"] = name, ["op"] = op, ["outcome"] = feature["status"] });
                engine.Emit("progress", new J { ["phase"] = "build", ["step_index"] = i + 1, ["step_count"] = steps.Count, ["name"] = name, ["outcome"] = feature["status"] });
            }
            doc["features"] = features;
        }

        /// <summary>full when every feature is native, flat when every one is baked, else hybrid.</summary>
        private static string HistoryStatus(IEnumerable<J> docs)
        {
            List<string> statuses = docs.SelectMany(d => Json.Arr(d, "features").Select(f => Json.Str(Json.Obj(f), "status"))).ToList();
            if (statuses.All(s => s == "native")) return "full";
            return statuses.All(s => s == "baked") ? "flat" : "hybrid";
        }

        private static J DocumentRow(string path, J doc)
        {
            return new J
            {
                ["path"] = path, ["units"] = doc["units"], ["name"] = doc["name"],
                ["sha256"] = Json.Sha256(path), ["bytes"] = new FileInfo(path).Length,
            };
        }

        /// <summary>
        /// Unlike reopening in NX, this checks only that the feature and expression counts read
        /// back equal those built; names, values and geometry are not compared.
        /// </summary>
        private static J Reopen(string path, J saved)
        {
            J reopened = Read(path);
            int features = Json.Arr(reopened, "features").Count, expressions = Json.Arr(reopened, "expressions").Count;
            if (features != Json.Arr(saved, "features").Count || expressions != Json.Arr(saved, "expressions").Count)
                throw new EngineError("verify_failed", "The saved part does not reopen as it was built: " + path);
            return new J { ["reopened"] = true, ["features"] = features, ["expressions"] = expressions };
        }

        private static J ReportHead(J plan, J doc)
        {
            return new J
            {
                ["schema"] = "nx_export_report.v1",
                ["plan_id"] = doc["plan_id"],
                ["lowering_version"] = doc["lowering_version"],
                ["structure_digest"] = doc["structure_digest"],
                ["build_id"] = doc["build_id"],
                ["run_id"] = doc["run_id"],
                ["expected_history_status"] = Json.Str(Json.Obj(plan, "report_hints"), "history_status"),
            };
        }

        // ----------------------------------------------------------------- export.part

        public static J ExportPart(Engine engine, J p)
        {
            string bundleDir = Engine.Required(p, "bundle_dir");
            string savePath = Engine.Required(p, "save_path");
            string sourcePath = Json.Str(p, "source_path");
            J plan = Json.ReadFile(Path.Combine(bundleDir, "plan.json"));
            J doc = NewDocument(plan);
            if (sourcePath != null)
            {
                // An append opens the user's part and builds the plan's steps onto it.
                J source = Read(sourcePath);
                doc["features"] = Json.Arr(source, "features");
                doc["expressions"] = Json.Arr(source, "expressions");
                doc["append_source"] = Path.GetFileName(sourcePath);
                engine.Emit("progress", new J { ["phase"] = "open", ["name"] = Path.GetFileName(sourcePath) });
            }
            ApplyVariables(plan, doc);
            List<object> steps = new List<object>(), bakes = new List<object>();
            BuildSteps(engine, bundleDir, "", plan, doc, steps, bakes);
            engine.Emit("progress", new J { ["phase"] = "save", ["name"] = Path.GetFileName(savePath) });
            Write(savePath, doc);

            J report = ReportHead(plan, doc);
            if (sourcePath != null)
            {
                report["append_base"] = true;
                report["append_source_filename"] = Path.GetFileName(sourcePath);
                report["in_place"] = Json.Bool(p, "in_place");
            }
            report["document"] = DocumentRow(savePath, doc);
            report["steps"] = steps;
            report["bakes"] = bakes;
            report["expressions"] = doc["expressions"];
            report["history_status"] = HistoryStatus(new[] { doc });
            report["step_export"] = null;
            report["reopen"] = Reopen(savePath, doc);
            return report;
        }

        // ----------------------------------------------------------------- export.assembly

        public static J ExportAssembly(Engine engine, J p)
        {
            string bundleDir = Engine.Required(p, "bundle_dir");
            string saveDir = Engine.Required(p, "save_dir");
            J plan = Json.ReadFile(Path.Combine(bundleDir, "plan.json"));
            Directory.CreateDirectory(saveDir);
            AssemblyBuild build = new AssemblyBuild { Engine = engine, BundleDir = bundleDir, SaveDir = saveDir };
            J top;
            string topPath = build.Document("", plan, true, out top);

            J report = ReportHead(plan, top);
            J document = DocumentRow(topPath, top);
            document["kind"] = "assembly";
            document["files"] = build.Files.Cast<object>().ToList();
            report["document"] = document;
            report["steps"] = new List<object>();
            report["bakes"] = build.Bakes;
            report["history_status"] = HistoryStatus(build.Docs);
            report["step_export"] = null;
            report["reopen"] = Reopen(topPath, top);
            J hints = Json.Obj(plan, "report_hints");
            report["assembly"] = new J
            {
                ["components"] = Json.Arr(top, "components"),
                ["mates"] = Json.Arr(top, "mates"),
                ["expected_dof"] = hints != null && hints.TryGetValue("expected_dof", out object dof) ? dof : null,
                // The stand-in records mates but solves no constraints, so it measures no dof.
                ["dof"] = null,
            };
            return report;
        }

        private sealed class AssemblyBuild
        {
            public Engine Engine;
            public string BundleDir, SaveDir;
            public readonly List<string> Files = new List<string>();
            public readonly List<J> Docs = new List<J>();
            public readonly List<object> Bakes = new List<object>();
            private readonly Dictionary<string, string> _built = new Dictionary<string, string>(StringComparer.Ordinal);

            /// <summary>Builds one plan (a part, or an assembly and its members) into the save
            /// folder and returns the .prt it saved.</summary>
            public string Document(string prefix, J plan, bool top, out J doc)
            {
                doc = NewDocument(plan);
                ApplyVariables(plan, doc);
                if (Json.Str(doc, "kind") == "assembly")
                {
                    List<J> components = Json.Arr(plan, "components").Select(Json.Obj).ToList();
                    List<object> rows = new List<object>();
                    for (int i = 0; i < components.Count; i++)
                    {
                        J component = components[i];
                        string member = Json.Str(component, "path"), asset = Json.Str(component, "asset");
                        string name = Json.Str(component, "name") ?? (member ?? Path.GetFileNameWithoutExtension(asset)).Split('/').Last();
                        if (top) Engine.Emit("progress", new J { ["phase"] = "component", ["step_index"] = i + 1, ["step_count"] = components.Count, ["name"] = name });
                        string file = member != null ? Member(prefix + member + "/") : Baked(prefix + asset);
                        rows.Add(new J { ["name"] = name, ["kind"] = Json.Str(component, "kind"), ["source"] = prefix + (member ?? asset), ["part"] = Path.GetFileName(file), ["path"] = file });
                    }
                    doc["components"] = rows;
                    doc["mates"] = Json.Arr(plan, "mates").Select(Json.Obj).Where(m => m != null).Select(m => (object)new J
                    {
                        ["name"] = Json.Str(m, "name"), ["type"] = Json.Str(m, "type") ?? Json.Str(m, "kind"), ["status"] = "recorded",
                    }).ToList();
                }
                else
                {
                    BuildSteps(Engine, BundleDir, prefix, plan, doc, null, Bakes);
                }
                string path = Unique(Json.Str(doc, "name") ?? "document");
                Write(path, doc);
                Files.Add(path);
                Docs.Add(doc);
                return path;
            }

            private string Member(string prefix)
            {
                string planPath = prefix + "plan.json";
                if (_built.TryGetValue(planPath, out string done)) return done;
                J memberPlan = Json.ReadFile(Path.Combine(BundleDir, planPath.Replace('/', Path.DirectorySeparatorChar)));
                string file = Document(prefix, memberPlan, false, out J ignored);
                _built[planPath] = file;
                return file;
            }

            /// <summary>A baked component: a part holding the body imported from the bundle asset.</summary>
            private string Baked(string asset)
            {
                if (_built.TryGetValue(asset, out string done)) return done;
                string assetPath = Path.Combine(BundleDir, asset.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(assetPath)) throw new EngineError("step_failed", "A component bakes asset " + asset + ", which the bundle lacks.");
                string name = Path.GetFileNameWithoutExtension(asset);
                J doc = new J
                {
                    ["schema"] = Schema, ["kind"] = "part", ["name"] = name, ["units"] = null,
                    ["features"] = new List<object> { new J { ["index"] = 1, ["name"] = name, ["op"] = "import_body", ["status"] = "baked", ["asset"] = asset, ["asset_sha256"] = Json.Sha256(assetPath), ["asset_bytes"] = new FileInfo(assetPath).Length } },
                    ["expressions"] = new List<object>(), ["components"] = new List<object>(),
                };
                Bakes.Add(new J { ["index"] = Bakes.Count + 1, ["name"] = name, ["asset"] = asset, ["sha256"] = Json.Sha256(assetPath) });
                string file = Unique(name);
                Write(file, doc);
                Files.Add(file);
                Docs.Add(doc);
                _built[asset] = file;
                return file;
            }

            private string Unique(string name)
            {
                string path = Path.Combine(SaveDir, name + ".prt");
                for (int n = 2; Files.Any(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase)); n++)
                    path = Path.Combine(SaveDir, name + "-" + n + ".prt");
                return path;
            }
        }

        // ----------------------------------------------------------------- document.updateParameters

        /// <summary>Applies the bundle plan's variable values to the part built from that plan
        /// and saves it in place when anything changed.</summary>
        public static J Update(Engine engine, J p)
        {
            string bundleDir = Engine.Required(p, "bundle_dir");
            string targetPath = Engine.Required(p, "target_path");
            J plan = Json.ReadFile(Path.Combine(bundleDir, "plan.json"));
            J part = Read(targetPath);
            if (Json.Str(part, "plan_id") != Json.Str(plan, "plan_id"))
                throw new EngineError("precondition", "The part was not built from this plan (part plan " + (Json.Str(part, "plan_id") ?? "none") + ", bundle plan " + Json.Str(plan, "plan_id") + "): " + targetPath);
            if (Json.Str(part, "structure_digest") != Json.Str(plan, "structure_digest"))
                throw new EngineError("precondition", "The plan's structure differs from the part's; export it again: " + targetPath);
            List<object> expressions = Json.Arr(part, "expressions");
            List<J> variables = Json.Arr(plan, "variables").Select(Json.Obj).Where(v => Json.Str(v, "name") != null).ToList();
            List<object> changes = new List<object>();
            for (int i = 0; i < variables.Count; i++)
            {
                J variable = variables[i];
                string name = Json.Str(variable, "name");
                int at = expressions.FindIndex(e => Json.Str(Json.Obj(e), "name") == name);
                if (at < 0) throw new EngineError("precondition", "The part has no expression " + name + ": " + targetPath);
                J expression = Json.Obj(expressions[at]);
                double? before = Json.Num(expression, "value"), after = Json.Num(variable, "value");
                string equation = Json.Str(variable, "equation");
                // Only the stored number and equation are compared and replaced; no feature is
                // regenerated from the new value, so a value that would make an NX update fail is
                // accepted here.
                if (Nullable.Equals(before, after) && Json.Str(expression, "equation") == equation) continue;
                expression["value"] = after;
                if (equation != null) expression["equation"] = equation; else expression.Remove("equation");
                expressions[at] = expression;
                changes.Add(new J { ["name"] = name, ["old_value"] = before, ["value"] = after, ["unit"] = Json.Str(expression, "unit") });
                engine.Emit("progress", new J { ["phase"] = "update", ["step_index"] = i + 1, ["step_count"] = variables.Count, ["name"] = name, ["outcome"] = "changed" });
            }
            part["expressions"] = expressions;
            if (changes.Count > 0) Write(targetPath, part);
            return new J
            {
                ["schema"] = "nx_update_report.v1",
                ["plan_id"] = Json.Str(plan, "plan_id"),
                ["lowering_version"] = plan.TryGetValue("lowering_version", out object v) ? v : null,
                ["structure_digest"] = Json.Str(plan, "structure_digest"),
                ["target_path"] = targetPath,
                ["published"] = changes.Count > 0,
                ["no_changes"] = changes.Count == 0,
                ["changes"] = changes,
                ["document"] = DocumentRow(targetPath, part),
            };
        }

        // ----------------------------------------------------------------- document.perturb

        /// <summary>Sets one expression of the part to the value given and saves the part.</summary>
        public static J Perturb(Engine engine, J p)
        {
            string path = Engine.Required(p, "path");
            string name = Engine.Required(p, "expression");
            double value = Json.Num(p, "value") ?? throw new EngineError("precondition", "document.perturb needs a number value.");
            J part = Read(path);
            List<object> expressions = Json.Arr(part, "expressions");
            int at = expressions.FindIndex(e => Json.Str(Json.Obj(e), "name") == name);
            if (at < 0) throw new EngineError("precondition", "The part has no expression " + name + ": " + path);
            J expression = Json.Obj(expressions[at]);
            double? before = Json.Num(expression, "value");
            expression["value"] = value;
            // A value typed over a formula replaces it, as editing the expression in NX does.
            expression.Remove("equation");
            expressions[at] = expression;
            part["expressions"] = expressions;
            engine.Emit("progress", new J { ["phase"] = "perturb", ["name"] = name });
            Write(path, part);
            return new J
            {
                ["path"] = path, ["expression"] = name, ["old_value"] = before, ["value"] = value,
                ["unit"] = Json.Str(expression, "unit"), ["sha256"] = Json.Sha256(path),
            };
        }
    }
}
