using System;
using System.Collections;
using System.Globalization;

namespace ElveVel.Executor.Core
{
    /// <summary>
    /// Turns values read from a CAD session into inspection evidence. A value that is not there
    /// is a NotSupportedException, which the inspection readers record as an extraction error on
    /// the field instead of writing an empty value.
    /// </summary>
    public static class InspectionEvidence
    {
        /// <summary>A persistent reference as its base64 wire string; a missing, non-byte[] or
        /// empty reference is refused.</summary>
        public static JsonValue PersistentReference(object reference)
        {
            var bytes = reference as byte[];
            if (bytes == null || bytes.Length == 0)
                throw new NotSupportedException("persistent reference unavailable");
            return new JsonValue.String(Convert.ToBase64String(bytes));
        }

        /// <summary>The value itself, or a NotSupportedException with the message when it is null.</summary>
        public static T RequireAvailable<T>(T value, string message) where T : class
        {
            if (value == null)
                throw new NotSupportedException(message);
            return value;
        }

        /// <summary>A native value (scalar, array, dictionary, or nested arrays of them) as JSON,
        /// keeping its shape: numbers keep their full precision, integers stay integers.</summary>
        public static JsonValue Structured(object value)
        {
            switch (value)
            {
                case null:
                case DBNull _:
                    return new JsonValue.Null();
                case JsonValue json:
                    return json;
                case string s:
                    return new JsonValue.String(s);
                case bool b:
                    return new JsonValue.Bool(b);
                case char c:
                    return new JsonValue.String(c.ToString());
                case Enum e:
                    return new JsonValue.Number(Convert.ToDouble(e, CultureInfo.InvariantCulture), true);
                case double d:
                    return new JsonValue.Number(d, false, true);
                case float f:
                    return new JsonValue.Number(f, false, true);
                case decimal m:
                    return new JsonValue.Number((double)m, false, true);
                case byte _:
                case sbyte _:
                case short _:
                case ushort _:
                case int _:
                case uint _:
                case long _:
                case ulong _:
                    return new JsonValue.Number(Convert.ToDouble(value, CultureInfo.InvariantCulture), true);
                case IDictionary dictionary:
                {
                    var o = new JsonValue.Object();
                    foreach (DictionaryEntry entry in dictionary)
                        o.Add(Convert.ToString(entry.Key, CultureInfo.InvariantCulture), Structured(entry.Value));
                    return o;
                }
                case IEnumerable items:
                {
                    var a = new JsonValue.Array();
                    foreach (var item in items)
                        a.Add(Structured(item));
                    return a;
                }
                default:
                    return new JsonValue.Object { { "type", new JsonValue.String(value.GetType().FullName) } };
            }
        }
    }
}
