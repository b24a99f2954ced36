using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ElveVel.Executor.Core
{
    /// <summary>
    /// NX bundle and assembly helpers shared by export, the engine launch and the CLI: path
    /// normalisation, the bundle inventory and closure, the assembly save folder and its
    /// quarantine after a failed run, and the inspect.step params.
    /// </summary>
    public static class NxAssembly
    {
        private static readonly char[] Separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };

        /// <summary>The absolute form of a path without trailing separators (a root keeps its own),
        /// so "C:\runs\" and "C:\runs" name one directory.</summary>
        public static string FullPath(string path)
        {
            var full = Path.GetFullPath(path);
            var root = Path.GetPathRoot(full) ?? "";
            var trimmed = full.TrimEnd(Separators);
            return trimmed.Length < root.Length ? root : trimmed;
        }

        /// <summary>Whether path is root itself or lies beneath it. Letter case is ignored.</summary>
        public static bool Within(string path, string root)
        {
            var inner = FullPath(path);
            var outer = FullPath(root);
            if (string.Equals(inner, outer, StringComparison.OrdinalIgnoreCase)) return true;
            // The separator after the prefix keeps "out2" from counting as inside "out".
            var prefix = Separators.Contains(outer[outer.Length - 1]) ? outer : outer + Path.DirectorySeparatorChar;
            return inner.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Every file and directory under the bundle, as '/'-separated bundle-relative
        /// paths. A link anywhere in the bundle is refused: it is never followed.</summary>
        public static HashSet<string> Inventory(string bundleDir)
        {
            var root = FullPath(bundleDir);
            var found = new HashSet<string>(StringComparer.Ordinal);
            var pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                foreach (var entry in new DirectoryInfo(pending.Pop()).EnumerateFileSystemInfos())
                {
                    var relative = entry.FullName.Substring(root.Length).TrimStart(Separators).Replace(Path.DirectorySeparatorChar, '/');
                    if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                        throw new NxFailure("precondition", "The NX bundle holds a link, which is never followed: " + relative);
                    found.Add(relative);
                    if (entry is DirectoryInfo) pending.Push(entry.FullName);
                }
            }
            return found;
        }

        /// <summary>
        /// Resolve the plan's closure into bundle.Assets: every asset the plan declares is present
        /// with its declared digest (and size, when given), every asset a step, a fallback or a
        /// baked component names is declared, and an assembly's member plans (component path +
        /// "/plan.json") are read and resolved in turn, their files joining the bundle's assets.
        /// </summary>
        public static void VerifyClosure(NxBundle bundle, JsonValue.Object plan)
        {
            AddClosure(bundle, plan, "", "plan.json", bundle.DocumentKind);
        }

        private static void AddClosure(NxBundle bundle, JsonValue.Object plan, string prefix, string label, string kind)
        {
            var declared = new HashSet<string>(StringComparer.Ordinal);
            JsonValue raw;
            if (plan.TryGet("assets", out raw) && !(raw is JsonValue.Null))
            {
                var assets = raw as JsonValue.Array;
                if (assets == null) throw new NxFailure("precondition", "The assets of " + label + " are not a list.");
                foreach (var item in assets.Items)
                {
                    var entry = item as JsonValue.Object;
                    var path = Str(entry, "path");
                    var sha256 = Str(entry, "sha256");
                    if (path == null || sha256 == null)
                        throw new NxFailure("precondition", "An asset of " + label + " lacks its path or sha256.");
                    if (!declared.Add(path))
                        throw new NxFailure("precondition", label + " declares asset " + path + " twice.");
                    var relative = prefix + path;
                    var full = NxExport.MemberPath(bundle.BundleDir, relative);
                    var actual = NxExport.Sha256(full, relative);
                    if (!NxExport.DigestEquals(sha256, actual))
                        throw new NxFailure("precondition", "Bundle member " + relative + " does not match the digest " + label + " declares (got " + actual + ").");
                    JsonValue rawBytes;
                    if (entry.TryGet("bytes", out rawBytes) && rawBytes is JsonValue.Number bytes && (long)bytes.Value != new FileInfo(full).Length)
                        throw new NxFailure("precondition", "Bundle member " + relative + " does not have the size " + label + " declares.");
                    bundle.Assets[relative] = sha256;
                }
            }

            if (plan.TryGet("steps", out raw) && raw is JsonValue.Array steps)
            {
                foreach (var item in steps.Items)
                {
                    var step = item as JsonValue.Object;
                    if (step == null) continue;
                    foreach (var holder in new[] { "definition", "fallback" })
                    {
                        JsonValue rawHolder;
                        var named = step.TryGet(holder, out rawHolder) ? Str(rawHolder as JsonValue.Object, "asset") : null;
                        if (named != null && !declared.Contains(named))
                            throw new NxFailure("precondition", "A step of " + label + " names asset " + named + ", which the plan does not declare.");
                    }
                }
            }

            if (kind != "assembly") return;
            var components = plan.TryGet("components", out raw) ? raw as JsonValue.Array : null;
            if (components == null || components.Items.Count == 0)
                throw new NxFailure("precondition", "The NX assembly plan " + label + " lists no components.");
            foreach (var item in components.Items)
            {
                var component = item as JsonValue.Object;
                var memberDir = Str(component, "path");
                var baked = Str(component, "asset");
                if ((memberDir == null) == (baked == null))
                    throw new NxFailure("precondition", "A component of " + label + " needs exactly one of a member path or a baked asset.");
                if (baked != null)
                {
                    if (!declared.Contains(baked))
                        throw new NxFailure("precondition", "A component of " + label + " names asset " + baked + ", which the plan does not declare.");
                    continue;
                }
                var memberPlan = prefix + memberDir + "/plan.json";
                // Two components may share one member: it is resolved once.
                if (bundle.Assets.ContainsKey(memberPlan)) continue;
                JsonValue.Object memberJson;
                var member = NxExport.ReadPlan(bundle.BundleDir, memberPlan, out memberJson);
                var declaredKind = Str(component, "kind");
                if (declaredKind != null && declaredKind != member.DocumentKind)
                    throw new NxFailure("precondition", "Component " + memberDir + " of " + label + " is declared a " + declaredKind + " but its plan builds a " + member.DocumentKind + ".");
                bundle.Assets[memberPlan] = NxExport.Sha256(NxExport.MemberPath(bundle.BundleDir, memberPlan), memberPlan);
                AddClosure(bundle, memberJson, prefix + memberDir + "/", memberPlan, member.DocumentKind);
            }
        }

        /// <summary>Whether a path segment is a Windows reserved device name (CON, PRN, AUX, NUL,
        /// COM1-9, LPT1-9), with or without an extension, in any letter case.</summary>
        public static bool ReservedName(string segment)
        {
            return segment != null && Regex.IsMatch(segment, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\\.|$)", RegexOptions.IgnoreCase);
        }

        /// <summary>Refuse a member path that passes through a link (symbolic link, junction or
        /// other reparse point) anywhere below the bundle root.</summary>
        public static void RefuseLinks(string root, string full)
        {
            var top = root.TrimEnd(Separators);
            var current = full.TrimEnd(Separators);
            while (current != null && current.Length > top.Length && !string.Equals(current, top, StringComparison.OrdinalIgnoreCase))
            {
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new NxFailure("precondition", "Bundle member path passes through a link, which is never followed: " + current);
                current = Path.GetDirectoryName(current);
            }
        }

        /// <summary>The params document of an assembly export: the bundle and the folder the
        /// assembly and its member parts are saved in. The folder must not be a .prt path or a
        /// file, and an existing folder must be empty, so everything in it after the run is the
        /// run's own.</summary>
        public static JsonValue.Object EngineParams(NxBundle bundle, string saveDir)
        {
            if (string.IsNullOrEmpty(saveDir))
                throw new NxFailure("precondition", "An NX assembly export needs saveDir, the folder its parts are saved in.");
            if (saveDir.EndsWith(".prt", StringComparison.OrdinalIgnoreCase))
                throw new NxFailure("precondition", "An NX assembly is saved into a folder (saveDir), not a single .prt file: " + saveDir);
            var full = FullPath(saveDir);
            if (File.Exists(full))
                throw new NxFailure("precondition", "The NX assembly save folder is a file: " + full);
            if (Directory.Exists(full) && Directory.EnumerateFileSystemEntries(full).Any())
                throw new NxFailure("precondition", "The NX assembly save folder must be empty: " + full);
            var parameters = new JsonValue.Object();
            parameters.Add("bundle_dir", new JsonValue.String(bundle.BundleDir));
            parameters.Add("save_dir", new JsonValue.String(full));
            return parameters;
        }

        /// <summary>The assembly section of a report for a run that produced no assembly: no
        /// components or mates, the plan's expected_dof promise (or null) and no measured dof.</summary>
        public static JsonValue.Object EmptyReport(JsonValue.Number expectedDof)
        {
            var report = new JsonValue.Object();
            report.Add("components", new JsonValue.Array());
            report.Add("mates", new JsonValue.Array());
            report.Add("expected_dof", expectedDof != null ? (JsonValue)new JsonValue.Number(expectedDof.Value, true, false) : new JsonValue.Null());
            report.Add("dof", new JsonValue.Null());
            return report;
        }

        /// <summary>The params document of inspect.step: an existing .step/.stp file and a new
        /// output path that is not the STEP itself.</summary>
        public static JsonValue.Object InspectParams(string stepPath, string outputPath)
        {
            if (string.IsNullOrWhiteSpace(stepPath) || string.IsNullOrWhiteSpace(outputPath))
                throw new NxFailure("precondition", "nx.inspect.step needs stepPath and outputPath");
            var step = FullPath(stepPath);
            if (!File.Exists(step))
                throw new NxFailure("precondition", "The STEP file to inspect does not exist: " + step);
            var extension = Path.GetExtension(step);
            if (!extension.Equals(".step", StringComparison.OrdinalIgnoreCase) && !extension.Equals(".stp", StringComparison.OrdinalIgnoreCase))
                throw new NxFailure("precondition", "Only .step or .stp files are inspected: " + step);
            var output = FullPath(outputPath);
            if (output.Equals(step, StringComparison.OrdinalIgnoreCase))
                throw new NxFailure("precondition", "The STEP inspection output cannot replace the STEP file: " + output);
            // The output is new, so a failed run's file is this run's own and may be moved aside.
            if (File.Exists(output) || Directory.Exists(output))
                throw new NxFailure("precondition", "The STEP inspection output already exists: " + output);
            var parameters = new JsonValue.Object();
            parameters.Add("step_path", new JsonValue.String(step));
            parameters.Add("output_path", new JsonValue.String(output));
            return parameters;
        }

        /// <summary>Whether a final report records a failure: ok false, an error_kind, or a
        /// failed history.</summary>
        public static bool ReportFailed(JsonValue.Object report)
        {
            if (report == null) return false;
            JsonValue value;
            if (report.TryGet("ok", out value) && value is JsonValue.Bool ok && !ok.Value) return true;
            if (Str(report, "error_kind") != null) return true;
            return Str(report, "history_status") == "failed";
        }

        /// <summary>
        /// Move a failed run's output aside to a free sibling name (folder.failed, file.unfinished,
        /// then -2, -3, ...) and return where it went; null when there is nothing to move. A
        /// folder that existed before the run is recreated empty in its place; a file that existed
        /// before the run is the user's and stays.
        /// </summary>
        public static string Quarantine(string output, bool directory, bool existed)
        {
            if (string.IsNullOrEmpty(output)) return null;
            var full = FullPath(output);
            if (directory)
            {
                if (!Directory.Exists(full)) return null;
                if (existed && !Directory.EnumerateFileSystemEntries(full).Any()) return null;
                var aside = FreeSibling(full, ".failed");
                Directory.Move(full, aside);
                if (existed) Directory.CreateDirectory(full);
                return aside;
            }
            if (existed || !File.Exists(full)) return null;
            var moved = FreeSibling(full, ".unfinished");
            File.Move(full, moved);
            return moved;
        }

        private static string FreeSibling(string full, string suffix)
        {
            for (var n = 1; n <= 1000; n++)
            {
                var candidate = full + suffix + (n == 1 ? "" : "-" + n);
                if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
            }
            throw new NxFailure("precondition", "No free name to move the failed output aside: " + full + suffix);
        }

        private static string Str(JsonValue.Object o, string key)
        {
            JsonValue value;
            return o != null && o.TryGet(key, out value) && value is JsonValue.String s ? s.Value : null;
        }
    }
}
