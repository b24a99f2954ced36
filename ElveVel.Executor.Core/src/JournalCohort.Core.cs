/*
 * Models parsed JSON as nested subclasses of JsonValue (Object, Array, String, Number, Bool and
 * Null), with typed accessors that throw JsonError when a value has another shape instead of
 * converting it. Object keeps its pairs in insertion order in a list and tracks the keys it holds
 * in a set, so Add refuses a repeated key while Set and Remove update both together. Readers test
 * a value's shape with Type, IsNull or a pattern match, then read it through AsString, AsNumber or
 * Number.AsInt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

// The JSON value model the cohort record parsers and writers share.
namespace ElveVel.Executor.Core
{
    /// <summary>
    /// A parsed JSON value. Objects keep their key order and refuse duplicate
    /// keys.
    /// </summary>
    public abstract class JsonValue
    {
        /// <summary>
        /// Protected, so values come only from derived classes such as the nested ones below.
        /// </summary>
        protected JsonValue()
        {
        }

        public string AsString()
        {
            // Only a String node counts; a Number, Bool or Null is not turned into text.
            var text = this as String;
            if (text != null)
            {
                return text.Value;
            }

            throw new JsonError("expected a string");
        }

        public bool IsNull()
        {
            return this is Null;
        }

        public double AsNumber()
        {
            // Integers and fractions alike come back as a double; Number.AsInt is the
            // integer-flagged route.
            var number = this as Number;
            if (number != null)
            {
                return number.Value;
            }

            throw new JsonError("expected a number");
        }

        public JsonValueType Type
        {
            get
            {
                // Each nested class maps to one enum member; any JsonValue that is none of the
                // first five, Null included, reports Null.
                if (this is Object) return JsonValueType.Object;
                if (this is Array) return JsonValueType.Array;
                if (this is String) return JsonValueType.String;
                if (this is Number) return JsonValueType.Number;
                if (this is Bool) return JsonValueType.Bool;
                return JsonValueType.Null;
            }
        }

        public sealed class Object : JsonValue, IEnumerable<KeyValuePair<string, JsonValue>>
        {
            /// <summary>
            /// Entries added straight to Items are not recorded in _seen, so Add would not treat
            /// them as duplicates; Add, Set and Remove keep both in step.
            /// </summary>
            public readonly List<KeyValuePair<string, JsonValue>> Items =
                new List<KeyValuePair<string, JsonValue>>();

            /// <summary>
            /// Holds every key currently in Items, for the constant-time duplicate test in Add.
            /// </summary>
            private readonly HashSet<string> _seen = new HashSet<string>();

            /// <summary>
            /// Builds a fresh list on each read, in insertion order, so callers cannot change the
            /// object through it.
            /// </summary>
            public IReadOnlyList<string> Keys
            {
                get
                {
                    var keys = new List<string>();
                    foreach (KeyValuePair<string, JsonValue> item in Items)
                    {
                        keys.Add(item.Key);
                    }

                    return keys;
                }
            }

            public void Add(string key, JsonValue value)
            {
                // HashSet.Add returns false for a key already present, so a repeated key throws
                // before Items changes.
                if (!_seen.Add(key))
                {
                    throw new JsonError("duplicate object key: " + key);
                }

                Items.Add(new KeyValuePair<string, JsonValue>(key, value));
            }

            /// <summary>Replaces an existing key (moving it to the end) or adds it.</summary>
            public void Set(string key, JsonValue value)
            {
                // Only the first match is removed, which is enough while keys go in through Add.
                // Example: keys a, b, c and Set("a", v) leave b, c, a.
                for (int index = 0; index < Items.Count; index++)
                {
                    if (Items[index].Key == key)
                    {
                        // The key leaves _seen first so the Add below does not count it as a
                        // duplicate.
                        _seen.Remove(key);
                        Items.RemoveAt(index);
                        break;
                    }
                }

                Add(key, value);
            }

            public bool TryGet(string key, out JsonValue value)
            {
                // Linear scan with ordinal, case-sensitive equality; the first match wins.
                foreach (KeyValuePair<string, JsonValue> item in Items)
                {
                    if (item.Key == key)
                    {
                        value = item.Value;
                        return true;
                    }
                }

                value = null;
                return false;
            }

            /// <summary>
            /// Like TryGet, but a missing key throws JsonError naming it.
            /// </summary>
            public JsonValue Get(string key)
            {
                JsonValue value;
                if (!TryGet(key, out value))
                {
                    throw new JsonError("missing key: " + key);
                }

                return value;
            }

            /// <summary>Takes a key out, keeping Items and the duplicate check in step.</summary>
            public bool Remove(string key)
            {
                // Clearing _seen first is harmless when the key is absent; RemoveAll reports
                // whether any entry went.
                _seen.Remove(key);
                return Items.RemoveAll(item => item.Key == key) > 0;
            }

            public JsonValue this[string key]
            {
                get { return Get(key); }
                // Assignment goes through Set, so writing an existing key moves it to the end.
                set { Set(key, value); }
            }

            public bool ContainsKey(string key)
            {
                return TryGet(key, out _);
            }

            public bool Has(string key)
            {
                // Same test as ContainsKey.
                return TryGet(key, out _);
            }

            public IEnumerator<KeyValuePair<string, JsonValue>> GetEnumerator()
            {
                return Items.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return Items.GetEnumerator();
            }
        }

        /// <summary>
        /// Enumerating yields strings, not JsonValue nodes; Items reaches items of any type.
        /// </summary>
        public sealed class Array : JsonValue, IEnumerable<string>
        {
            public readonly List<JsonValue> Items = new List<JsonValue>();

            public Array() { }
            public Array(IEnumerable<JsonValue> items) { Items.AddRange(items); }

            public void Add(JsonValue v)
            {
                Items.Add(v);
            }

            /// <summary>The items read as strings; a non-string item throws JsonError.</summary>
            public IEnumerator<string> GetEnumerator()
            {
                // Lazy: a non-string item throws only when enumeration reaches it, after earlier
                // items were already yielded.
                foreach (JsonValue item in Items)
                {
                    yield return item.AsString();
                }
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }

        public sealed class String : JsonValue
        {
            public readonly string Value;

            public String(string v)
            {
                Value = v;
            }
        }

        public sealed class Number : JsonValue
        {
            public readonly double Value;
            /// <summary>
            /// Set by whoever builds the number; AsInt relies on this flag instead of inspecting
            /// Value.
            /// </summary>
            public readonly bool IsInteger;
            public readonly bool PreservePrecision;

            public Number(double v, bool isInteger, bool preservePrecision = false)
            {
                Value = v;
                IsInteger = isInteger;
                PreservePrecision = preservePrecision;
            }

            public Number(double v, bool integer = false) : this(v, integer, false)
            {
            }

            public long AsInt
            {
                get
                {
                    if (!IsInteger)
                    {
                        throw new JsonError(
                            "expected an integer, got " + Value.ToString("R", CultureInfo.InvariantCulture));
                    }

                    // The cast truncates toward zero. Example: new Number(42, true).AsInt gives
                    // 42, while new Number(42).AsInt throws because IsInteger defaults to false.
                    return (long)Value;
                }
            }
        }

        public sealed class Bool : JsonValue
        {
            public readonly bool Value;

            public Bool(bool v)
            {
                Value = v;
            }
        }

        /// <summary>
        /// Carries no data; Type and IsNull recognise it by its class alone.
        /// </summary>
        public sealed class Null : JsonValue
        {
        }
    }

    /// <summary>Thrown for malformed or unexpected JSON.</summary>
    public sealed class JsonError : Exception
    {
        /// <summary>
        /// Carries only the message; the cohort record parsers catch failures from Json.Parse and
        /// rewrap the message as JournalCohortError.
        /// </summary>
        public JsonError(string message) : base(message)
        {
        }
    }
}
