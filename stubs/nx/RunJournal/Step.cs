// Stand-in for NX (not NX): STEP (ISO 10303-21) for the stand-in run_journal. intake.read and
// capture write a part's STEP from the .prt (its product, units, features, expressions and, for an
// assembly, its component products); inspect.step reads the STEP text it is given (header,
// entity types, products, length unit, solids, assembly occurrences, point bounding box).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace NxStandIn
{
    internal static class Step
    {
        // ----------------------------------------------------------------- writing

        public static void Write(string path, J part, string partDir, string release)
        {
            StringBuilder data = new StringBuilder();
            int id = 0;
            int Add(string entity) { id++; data.Append('#').Append(id).Append('=').Append(entity).Append(";\n"); return id; }

            int app = Add("APPLICATION_CONTEXT('automotive design')");
            int productContext = Add("PRODUCT_CONTEXT('',#" + app + ",'mechanical')");
            int definitionContext = Add("PRODUCT_DEFINITION_CONTEXT('part definition',#" + app + ",'design')");
            string units = Json.Str(part, "units");
            if (units == "in") Add("(CONVERSION_BASED_UNIT('INCH',$)LENGTH_UNIT()NAMED_UNIT(*))");
            else if (units == "mm") Add("(LENGTH_UNIT()NAMED_UNIT(*)SI_UNIT(.MILLI.,.METRE.))");

            int Product(string name)
            {
                int product = Add("PRODUCT(" + S(name) + "," + S(name) + ",'',(#" + productContext + "))");
                int formation = Add("PRODUCT_DEFINITION_FORMATION('',''," + "#" + product + ")");
                return Add("PRODUCT_DEFINITION('design','',#" + formation + ",#" + definitionContext + ")");
            }

            void Body(J doc, int definition)
            {
                int shape = Add("PRODUCT_DEFINITION_SHAPE('','',#" + definition + ")");
                List<J> features = Json.Arr(doc, "features").Select(Json.Obj).ToList();
                foreach (J feature in features)
                    Add("SHAPE_ASPECT(" + S(Json.Str(feature, "name")) + "," + S(Json.Str(feature, "op")) + ",#" + shape + ",.T.)");
                foreach (J expression in Json.Arr(doc, "expressions").Select(Json.Obj))
                {
                    double? value = Json.Num(expression, "value");
                    string text = (value.HasValue ? value.Value.ToString("R", CultureInfo.InvariantCulture) : "") + " " + Json.Str(expression, "unit");
                    Add("DESCRIPTIVE_REPRESENTATION_ITEM(" + S(Json.Str(expression, "name")) + "," + S(text.Trim()) + ")");
                }
                // This stub writes the solid as a bare MANIFOLD_SOLID_BREP with $ for its shell
                // and no faces, edges or CARTESIAN_POINT records, whereas NX's STEP export writes
                // the body's B-rep geometry. Inspect on this stub's own output therefore counts
                // the solids but returns a null bounding_box.
                if (features.Count > 0) Add("MANIFOLD_SOLID_BREP(" + S(Json.Str(doc, "name")) + ",$)");
            }

            int root = Product(Json.Str(part, "name") ?? Path.GetFileNameWithoutExtension(path));
            if (Json.Str(part, "kind") == "assembly")
            {
                int n = 0;
                // A part used by several components is one product with several occurrences.
                Dictionary<string, int> definitions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (J component in Json.Arr(part, "components").Select(Json.Obj))
                {
                    string file = partDir == null ? null : Path.Combine(partDir, Json.Str(component, "part") ?? "");
                    J child = file != null && File.Exists(file) ? Parts.Read(file) : null;
                    if (child == null || !definitions.TryGetValue(file, out int childDefinition))
                    {
                        childDefinition = Product(Json.Str(child, "name") ?? Json.Str(component, "name"));
                        if (child != null && Json.Str(child, "kind") != "assembly") Body(child, childDefinition);
                        if (child != null) definitions[file] = childDefinition;
                    }
                    n++;
                    Add("NEXT_ASSEMBLY_USAGE_OCCURRENCE(" + S(n.ToString(CultureInfo.InvariantCulture)) + "," + S(Json.Str(component, "name")) + ",'',#" + root + ",#" + childDefinition + ",$)");
                }
            }
            else
            {
                Body(part, root);
            }

            // The schema is fixed at AP214 (AUTOMOTIVE_DESIGN) here, whereas NX's STEP export can
            // write AP203, AP214 or AP242 according to its export settings.
            string text2 = "ISO-10303-21;\nHEADER;\n" +
                "FILE_DESCRIPTION(('STEP written by the NX stand-in (not NX)'),'2;1');\n" +
                "FILE_NAME(" + S(Path.GetFileName(path)) + "," + S(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)) + ",(''),(''),''," + S("NX stand-in " + release) + ",'');\n" +
                "FILE_SCHEMA(('AUTOMOTIVE_DESIGN { 1 0 10303 214 1 1 1 1 }'));\nENDSEC;\nDATA;\n" + data + "ENDSEC;\nEND-ISO-10303-21;\n";
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text2, new UTF8Encoding(false));
        }

        /// <summary>A STEP string literal: quotes doubled, non-ASCII as \X2\ hex.</summary>
        private static string S(string value)
        {
            StringBuilder s = new StringBuilder("'");
            foreach (char c in value ?? "")
            {
                if (c == '\'') s.Append("''");
                else if (c == '\\') s.Append("\\\\");
                else if (c < 0x20 || c > 0x7e) s.Append("\\X2\\").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture)).Append("\\X0\\");
                else s.Append(c);
            }
            return s.Append('\'').ToString();
        }

        private static string Unquote(string token)
        {
            token = token.Trim();
            if (token.Length < 2 || token[0] != '\'' || token[token.Length - 1] != '\'') return null;
            string body = token.Substring(1, token.Length - 2).Replace("''", "'");
            body = Regex.Replace(body, @"\\X2\\((?:[0-9A-Fa-f]{4})+)\\X0\\", m =>
                string.Concat(Enumerable.Range(0, m.Groups[1].Value.Length / 4).Select(i => (char)Convert.ToInt32(m.Groups[1].Value.Substring(i * 4, 4), 16))));
            return body.Replace("\\\\", "\\");
        }

        // ----------------------------------------------------------------- reading

        /// <summary>The top-level records of a section, split at ';' outside strings and comments.</summary>
        private static List<string> Records(string text)
        {
            List<string> records = new List<string>();
            StringBuilder current = new StringBuilder();
            bool inString = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (!inString && c == '/' && i + 1 < text.Length && text[i + 1] == '*')
                {
                    int end = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? text.Length : end + 1;
                    continue;
                }
                if (c == '\'') inString = !inString;
                if (c == ';' && !inString)
                {
                    records.Add(current.ToString().Trim());
                    current.Clear();
                    continue;
                }
                current.Append(c);
            }
            if (current.ToString().Trim().Length > 0) records.Add(current.ToString().Trim());
            return records;
        }

        /// <summary>The arguments of NAME(a,b,(c,d)) split at depth one.</summary>
        private static List<string> Args(string call)
        {
            List<string> args = new List<string>();
            int open = call.IndexOf('(');
            if (open < 0) return args;
            int depth = 0;
            bool inString = false;
            StringBuilder current = new StringBuilder();
            for (int i = open; i < call.Length; i++)
            {
                char c = call[i];
                if (c == '\'') inString = !inString;
                if (!inString && c == '(') { depth++; if (depth == 1) continue; }
                if (!inString && c == ')') { depth--; if (depth == 0) break; }
                if (!inString && c == ',' && depth == 1) { args.Add(current.ToString()); current.Clear(); continue; }
                current.Append(c);
            }
            args.Add(current.ToString());
            return args;
        }

        /// <summary>The entity type names of a record body: one for NAME(...), each part of a
        /// complex (A(...)B(...)) instance.</summary>
        private static List<string> Types(string body)
        {
            List<string> types = new List<string>();
            if (!body.StartsWith("(", StringComparison.Ordinal))
            {
                int open = body.IndexOf('(');
                types.Add((open < 0 ? body : body.Substring(0, open)).Trim().ToUpperInvariant());
                return types;
            }
            int depth = 0;
            bool inString = false;
            StringBuilder name = new StringBuilder();
            foreach (char c in body)
            {
                if (c == '\'') inString = !inString;
                if (inString) continue;
                if (c == '(') { if (depth == 1 && name.ToString().Trim().Length > 0) types.Add(name.ToString().Trim().ToUpperInvariant()); name.Clear(); depth++; continue; }
                if (c == ')') { depth--; continue; }
                if (depth == 1 && (char.IsLetterOrDigit(c) || c == '_')) name.Append(c);
            }
            return types;
        }

        public static J Inspect(string stepPath)
        {
            string text = File.ReadAllText(stepPath).TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
            if (!text.StartsWith("ISO-10303-21;", StringComparison.Ordinal))
                throw new EngineError("step_failed", "Not an ISO 10303-21 STEP file: " + stepPath);
            if (text.IndexOf("END-ISO-10303-21;", StringComparison.Ordinal) < 0)
                throw new EngineError("step_failed", "The STEP file is truncated (no END-ISO-10303-21): " + stepPath);
            int header = text.IndexOf("HEADER;", StringComparison.Ordinal), data = text.IndexOf("DATA;", StringComparison.Ordinal);
            if (header < 0 || data < 0)
                throw new EngineError("step_failed", "The STEP file has no HEADER or DATA section: " + stepPath);

            string fileName = null, originating = null;
            List<object> schemas = new List<object>();
            foreach (string record in Records(text.Substring(header + 7, data - header - 7)))
            {
                List<string> args = Args(record);
                if (record.StartsWith("FILE_NAME", StringComparison.Ordinal) && args.Count >= 6) { fileName = Unquote(args[0]); originating = Unquote(args[5]); }
                if (record.StartsWith("FILE_SCHEMA", StringComparison.Ordinal) && args.Count >= 1)
                    schemas.AddRange(Args("(" + args[0].Trim().TrimStart('(').TrimEnd(')') + ")").Select(Unquote).Where(s => s != null));
            }

            int dataEnd = text.IndexOf("ENDSEC;", data, StringComparison.Ordinal);
            SortedDictionary<string, int> counts = new SortedDictionary<string, int>(StringComparer.Ordinal);
            List<object> products = new List<object>();
            string lengthUnit = null;
            int entities = 0;
            double[] min = null, max = null;
            foreach (string record in Records(text.Substring(data + 5, (dataEnd < 0 ? text.Length : dataEnd) - data - 5)))
            {
                Match m = Regex.Match(record, @"^#\d+\s*=\s*(.*)$", RegexOptions.Singleline);
                if (!m.Success) continue;
                string body = m.Groups[1].Value.Trim();
                entities++;
                List<string> types = Types(body);
                foreach (string type in types) counts[type] = counts.TryGetValue(type, out int n) ? n + 1 : 1;
                if (types.Count == 1 && types[0] == "PRODUCT")
                {
                    List<string> args = Args(body);
                    if (args.Count >= 2) products.Add(Unquote(args[1]) ?? Unquote(args[0]));
                }
                if (types.Contains("LENGTH_UNIT") && lengthUnit == null)
                {
                    string upper = body.ToUpperInvariant();
                    if (upper.Contains("'INCH'")) lengthUnit = "in";
                    else if (upper.Contains("SI_UNIT(.MILLI.,.METRE.)")) lengthUnit = "mm";
                    else if (upper.Contains("SI_UNIT(.CENTI.,.METRE.)")) lengthUnit = "cm";
                    else if (upper.Contains("SI_UNIT($,.METRE.)")) lengthUnit = "m";
                }
                if (types.Count == 1 && types[0] == "CARTESIAN_POINT")
                {
                    List<string> args = Args(body);
                    if (args.Count < 2) continue;
                    double[] point = args[1].Trim().TrimStart('(').TrimEnd(')').Split(',')
                        .Select(s => double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : double.NaN).ToArray();
                    if (point.Length != 3 || point.Any(double.IsNaN)) continue;
                    min = min == null ? (double[])point.Clone() : min.Zip(point, Math.Min).ToArray();
                    max = max == null ? (double[])point.Clone() : max.Zip(point, Math.Max).ToArray();
                }
            }
            J types2 = new J();
            foreach (KeyValuePair<string, int> kv in counts) types2[kv.Key] = kv.Value;
            int Count(string type) => counts.TryGetValue(type, out int n) ? n : 0;
            return new J
            {
                ["schema"] = "nx_step_inspection.v1",
                ["step_path"] = stepPath,
                ["step_sha256"] = Json.Sha256(stepPath),
                ["step_bytes"] = new FileInfo(stepPath).Length,
                ["file_name"] = fileName,
                ["originating_system"] = originating,
                ["file_schema"] = schemas,
                ["entity_count"] = entities,
                ["entity_types"] = types2,
                ["products"] = products,
                ["length_unit"] = lengthUnit,
                ["solid_count"] = Count("MANIFOLD_SOLID_BREP") + Count("BREP_WITH_VOIDS"),
                ["assembly_occurrences"] = Count("NEXT_ASSEMBLY_USAGE_OCCURRENCE"),
                ["bounding_box"] = min == null ? null : new J { ["min"] = min, ["max"] = max },
            };
        }

        // ----------------------------------------------------------------- methods

        /// <summary>inspect.step: reads step_path, writes the inspection to output_path and returns it.</summary>
        public static J InspectMethod(Engine engine, J p)
        {
            string stepPath = Engine.Required(p, "step_path");
            string outputPath = Engine.Required(p, "output_path");
            if (!File.Exists(stepPath)) throw new EngineError("precondition", "The STEP file does not exist: " + stepPath);
            engine.Emit("progress", new J { ["phase"] = "inspect", ["name"] = Path.GetFileName(stepPath) });
            J inspection = Inspect(stepPath);
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
            Json.WriteFile(outputPath, inspection);
            inspection["output_path"] = outputPath;
            return inspection;
        }

        /// <summary>intake.read: opens source_path read-only and exports it to step_path.</summary>
        public static J Intake(Engine engine, J p)
        {
            string sourcePath = Engine.Required(p, "source_path");
            string stepPath = Engine.Required(p, "step_path");
            engine.Emit("progress", new J { ["phase"] = "open", ["name"] = Path.GetFileName(sourcePath) });
            J part = Parts.Read(sourcePath);
            engine.Emit("progress", new J { ["phase"] = "export", ["name"] = Path.GetFileName(stepPath) });
            Write(stepPath, part, Path.GetDirectoryName(sourcePath), engine.Release);
            return new J
            {
                ["source_path"] = sourcePath,
                ["source_sha256"] = Json.Sha256(sourcePath),
                ["step_path"] = stepPath,
                ["step_sha256"] = Json.Sha256(stepPath),
                ["step_bytes"] = new FileInfo(stepPath).Length,
                ["name"] = Json.Str(part, "name"),
                ["kind"] = Json.Str(part, "kind"),
                ["units"] = Json.Str(part, "units"),
                ["features"] = Json.Arr(part, "features").Count,
                ["expressions"] = Json.Arr(part, "expressions"),
            };
        }
    }
}
