// Stand-in for NX (not NX): capture.native for the stand-in run_journal. Opens the part, writes
// root.json (its inspection) and root.step, for an assembly one parts/pNN folder per distinct
// component part, then the manifest native_capture.json (nx_native_capture.v1) that the executor
// folds into its result. Each finished entry is listed in the state file (state_path), so a fresh
// session carries on where an earlier one stopped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NxStandIn
{
    internal static class Capture
    {
        public static J Run(Engine engine, J p)
        {
            string path = Engine.Required(p, "path");
            string outputDir = Engine.Required(p, "output_dir");
            string statePath = Json.Str(p, "state_path");
            Directory.CreateDirectory(outputDir);
            HashSet<string> done = new HashSet<string>(StringComparer.Ordinal);
            if (statePath != null && File.Exists(statePath))
                foreach (object entry in Json.Arr(Json.ReadFile(statePath), "done")) done.Add(entry as string);

            J part = Parts.Read(path);
            string partDir = Path.GetDirectoryName(path);
            List<J> components = Json.Str(part, "kind") == "assembly"
                ? Json.Arr(part, "components").Select(Json.Obj).Where(c => File.Exists(Path.Combine(partDir, Json.Str(c, "part") ?? "")))
                    .GroupBy(c => Json.Str(c, "part"), StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList()
                : new List<J>();
            int total = 1 + components.Count;

            void Entry(string key, int index, string name, string dir, J doc)
            {
                string folder = Path.Combine(outputDir, dir);
                string json = Path.Combine(folder, dir.Length == 0 ? "root.json" : "part.json");
                string step = Path.ChangeExtension(json, ".step");
                engine.Emit("capture", new J { ["phase"] = dir.Length == 0 ? "root" : "part", ["index"] = index, ["total"] = total, ["name"] = name });
                if (done.Contains(key) && File.Exists(json) && File.Exists(step)) return;
                Directory.CreateDirectory(folder);
                Json.WriteFile(json, new J
                {
                    ["name"] = doc["name"], ["kind"] = doc["kind"], ["units"] = doc["units"], ["plan_id"] = Json.Str(doc, "plan_id"),
                    ["features"] = Json.Arr(doc, "features"), ["expressions"] = Json.Arr(doc, "expressions"), ["components"] = Json.Arr(doc, "components"),
                });
                Step.Write(step, doc, partDir, engine.Release);
                done.Add(key);
                if (statePath != null)
                    Json.WriteFile(statePath, new J { ["schema"] = "nx_capture_state.v1", ["source_path"] = path, ["done"] = done.OrderBy(d => d, StringComparer.Ordinal).ToList() });
            }

            Entry("root", 1, Json.Str(part, "name"), "", part);
            List<object> parts = new List<object>();
            for (int i = 0; i < components.Count; i++)
            {
                string file = Path.Combine(partDir, Json.Str(components[i], "part"));
                string dir = "parts/p" + i.ToString("D2");
                Entry(dir, i + 2, Path.GetFileName(file), dir, Parts.Read(file));
                parts.Add(new J
                {
                    ["dir"] = dir, ["document_path"] = file,
                    ["status"] = "ok", ["error_kind"] = null, ["error_detail"] = null,
                });
            }

            J manifest = new J
            {
                ["schema"] = "nx_native_capture.v1",
                ["kind"] = Json.Str(part, "kind"),
                ["source_filename"] = Path.GetFileName(path),
                ["source_sha256"] = Json.Sha256(path),
                ["root_inspect_path"] = "root.json",
                ["root_inspect_sha256"] = Json.Sha256(Path.Combine(outputDir, "root.json")),
                ["root_step_path"] = "root.step",
                ["root_step_sha256"] = Json.Sha256(Path.Combine(outputDir, "root.step")),
                ["nx_release"] = engine.Release,
                ["executor_version"] = p.TryGetValue("executor_version", out object version) ? version : null,
                ["engine_digest"] = p.TryGetValue("engine_digest", out object digest) ? digest : null,
                ["parts"] = parts,
            };
            Json.WriteFile(Path.Combine(outputDir, "native_capture.json"), manifest);
            J result = new J(); foreach (KeyValuePair<string, object> kv in manifest) result[kv.Key] = kv.Value;
            result["output_dir"] = outputDir;
            return result;
        }
    }
}
