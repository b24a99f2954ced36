using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace ElveVel.Executor.Core
{
    // One component exactly as the link file names it.
    public sealed class LinkedComponent
    {
        public string SourceDocumentPath;
        public string Configuration;
    }

    public sealed class DrawingLink
    {
        public const string SchemaName = "solidworks_drawing_link.v1";
        public const string FileName = "link.json";
        public const int MaxPath = 400;
        public const int MaxComponents = 512;

        public string PlanId;
        public string Kind;       // the root kind, copied so a mismatched pairing throws
        public string SourceFilename;
        public string SourceSha256;
        public string Configuration;
        public readonly Dictionary<string, LinkedComponent> Components =
            new Dictionary<string, LinkedComponent>(StringComparer.Ordinal);
        public Checkpoint Expected;

        // The drawing references components by name (model_component), and the link
        // must supply a document for every one of them. Also rejects a link whose root
        // kind is not the plan's own.
        public void Validate(DrawingPlan plan, BuildPlan model)
        {
            // Ordinal comparison, so a null id matches only a null id.
            if (PlanId != plan.PlanId)
                throw new PlanSchemaError("drawing_link.plan_id does not match the drawing plan");
            if (Kind != model.Document.Kind)
                throw new PlanSchemaError("drawing_link.kind does not match the root model plan");
            // Unknown names are sorted so the error lists them in a stable order.
            var known = new HashSet<string>(model.Components.Select(c => c.Name), StringComparer.Ordinal);
            var unknown = Components.Keys.Where(k => !known.Contains(k))
                .OrderBy(k => k, StringComparer.Ordinal).ToList();
            if (unknown.Count > 0)
                throw new PlanSchemaError("drawing_link.components names definitions the model plan lacks: " + string.Join(", ", unknown));
            // Views with no model component need no entry. Link entries that no view uses are
            // allowed as long as the model defines them.
            foreach (DrawingView view in plan.Sheets.SelectMany(s => s.Views))
            {
                if (view.ModelComponent != null && !Components.ContainsKey(view.ModelComponent))
                    throw new PlanSchemaError("drawing_link has no captured document for view " + view.Id + "'s component '" + view.ModelComponent + "'");
            }
        }

        // A captured document is a file by construction: a model file with no directory
        // and no directive that could widen what it loads.
        public static bool IsDocumentName(string name, string kind)
        {
            // The name must be longer than the extension, so ".sldprt" on its own is rejected.
            if (string.IsNullOrEmpty(name) || name.Length <= ".sldprt".Length) return false;
            // Rejects directory separators, drive colons, wildcards and NUL, so the name cannot
            // point outside its folder.
            if (name.IndexOfAny(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*', '\0' }) >= 0)
                return false;
            // The extension check ignores case. A kind other than part or assembly accepts either
            // extension.
            string lower = name.ToLowerInvariant();
            if (kind == "part") return lower.EndsWith(".sldprt");
            if (kind == "assembly") return lower.EndsWith(".sldasm");
            return lower.EndsWith(".sldprt") || lower.EndsWith(".sldasm");
        }
    }

    // The exact identity of the source compared.
    public sealed class SourceFileState
    {
        public string Path;
        public string Sha256;
        public long Bytes;
        public DateTime LastWriteUtc;

        public static SourceFileState Read(string path)
        {
            var info = new FileInfo(path);
            using (SHA256 hash = SHA256.Create())
            using (FileStream stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                return new SourceFileState
                {
                    Path = info.FullName,
                    Sha256 = "sha256:" + BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(),
                    Bytes = info.Length,
                    LastWriteUtc = info.LastWriteTimeUtc,
                };
            }
        }

        /// <summary>
        /// All three must match, so a file that is only re-saved with identical bytes still counts
        /// as different.
        /// </summary>
        public bool SameAs(SourceFileState other) =>
            other != null && Sha256 == other.Sha256 && Bytes == other.Bytes && LastWriteUtc == other.LastWriteUtc;
    }
}
