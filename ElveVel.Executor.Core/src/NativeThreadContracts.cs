/*
 * Looks up native thread codes in a separate parse of the same embedded .NativeHoleContracts.json
 * resource, made once when the class is first used.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ElveVel.Executor.Core
{
    /// <summary>Native thread codes, read from the embedded NativeHoleContracts.json resource.</summary>
    public static class NativeThreadContracts
    {
        private static readonly JsonValue.Object Document = Read();
        private static JsonValue.Object Read()
        {
            var assembly = typeof(NativeThreadContracts).Assembly;
            string name = assembly.GetManifestResourceNames()
                .Single((n => n.EndsWith(".NativeHoleContracts.json", StringComparison.Ordinal)));
            using (var stream = assembly.GetManifestResourceStream(name))
                using (var reader = new StreamReader(stream))
                    return (JsonValue.Object)Json.Parse(reader.ReadToEnd());
        }

        public static int Code(string domain, string name)
        {
            // The pattern test rejects a domain whose value is not a JSON object, so an unknown
            // domain, a non-object domain, a null name and an unknown name all raise
            // PlanSchemaError.
            if (!Document.TryGet(domain, out JsonValue entry) || !(entry is JsonValue.Object table) || name == null
                || !table.TryGet(name, out JsonValue value))
                throw new PlanSchemaError("unknown native Thread " + domain + " name: " + name);
            return (int)((JsonValue.Number)value).AsInt;
        }
    }
}
