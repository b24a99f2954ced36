// Stand-in for NX (not NX): JSON reading and writing for the stand-in run_journal. Objects are
// Dictionary<string, object> (insertion order kept), arrays are lists, numbers come back as
// int, long or decimal.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace NxStandIn
{
    internal sealed class J : Dictionary<string, object>
    {
        public J() : base(StringComparer.Ordinal) { }
    }

    internal static class Json
    {
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 256 };

        public static object Parse(string text)
        {
            return Serializer.DeserializeObject(text);
        }

        public static J ReadFile(string path)
        {
            J o = Obj(Parse(File.ReadAllText(path, new UTF8Encoding(false, true))));
            if (o == null) throw new EngineError("precondition", "Not a JSON object: " + path);
            return o;
        }

        public static string Write(object value)
        {
            return Serializer.Serialize(value);
        }

        public static void WriteFile(string path, object value)
        {
            File.WriteAllText(path, Write(value) + "\n", new UTF8Encoding(false));
        }

        /// <summary>An object as J (copied from the serializer's dictionary), or null.</summary>
        public static J Obj(object value)
        {
            if (value is J j) return j;
            if (!(value is IDictionary<string, object> d)) return null;
            J copy = new J();
            foreach (KeyValuePair<string, object> kv in d) copy[kv.Key] = kv.Value;
            return copy;
        }

        public static J Obj(J o, string key)
        {
            return o != null && o.TryGetValue(key, out object v) ? Obj(v) : null;
        }

        public static List<object> Arr(J o, string key)
        {
            if (o == null || !o.TryGetValue(key, out object v) || v is string || !(v is IEnumerable e) || v is IDictionary) return new List<object>();
            List<object> list = new List<object>();
            foreach (object item in e) list.Add(item);
            return list;
        }

        public static string Str(J o, string key)
        {
            return o != null && o.TryGetValue(key, out object v) ? v as string : null;
        }

        public static bool IsNumber(object v)
        {
            return v is int || v is long || v is decimal || v is double || v is float;
        }

        public static double? Num(J o, string key)
        {
            return o != null && o.TryGetValue(key, out object v) && IsNumber(v) ? Convert.ToDouble(v, CultureInfo.InvariantCulture) : (double?)null;
        }

        public static bool Bool(J o, string key)
        {
            return o != null && o.TryGetValue(key, out object v) && v is bool b && b;
        }

        public static string Sha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                StringBuilder hex = new StringBuilder("sha256:");
                foreach (byte b in sha.ComputeHash(stream)) hex.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return hex.ToString();
            }
        }
    }

    /// <summary>An engine failure with its error kind, reported in result.json.</summary>
    internal sealed class EngineError : Exception
    {
        public readonly string Kind;

        public EngineError(string kind, string message) : base(message)
        {
            Kind = kind;
        }
    }
}
