/*
 * Serialization and parsing take separate paths that share only a few helpers. Serialize walks a
 * value through the recursive Write, which picks a form by the value's runtime type and, for plain
 * objects, reads members from a per-type reflection cache guarded by a lock. Deserialize parses
 * the text into a tree of Dictionary<string, object>, List<object>, string, bool, null and
 * JsonNumber, then Convert maps that tree onto the target type. Numbers stay as their original
 * text until the target type is known, so nothing is rounded before then. ParseEnvelope uses the
 * same tree and writes the payload subtree back to text for a later typed read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace EvleDor.Core.Json
{
    /// <summary>
    /// The JSON of page messages, store files and recorder events, with no outside library.
    /// Writing: objects by their public properties and fields, names starting lower-case
    /// ("ProjectId" is written "projectId"); dictionary keys and anonymous-object names as
    /// given; enums by name; dates in the round-trip "o" form; compact, no spaces.
    /// Reading: property names match case-insensitively, unknown names are skipped, and a JSON
    /// null leaves the property at its default. Untyped values (object) read as
    /// Dictionary&lt;string, object&gt;, List&lt;object&gt;, string, double, bool or null.
    /// Malformed text or a value of the wrong kind throws FormatException.
    /// </summary>
    public static class MiniJson
    {
        /// <summary>
        /// Write appends everything to one builder.
        /// </summary>
        public static string Serialize(object value)
        {
            var sb = new StringBuilder();
            Write(sb, value);
            return sb.ToString();
        }

        /// <summary>
        /// Parsing and typing are separate passes. A null json is parsed as empty text, which
        /// throws "unexpected end". A JSON null gives null for a reference T and default for a
        /// value T.
        /// </summary>
        public static T Deserialize<T>(string json)
        {
            object tree = new Parser(json ?? "").ParseDocument();
            return (T)Convert(tree, typeof(T));
        }

        /// <summary>
        /// Reads a page envelope {id, verb, payload}: the id as text ("" when absent), the verb,
        /// and the payload as JSON text ("{}" when absent or null).
        /// </summary>
        public static void ParseEnvelope(string json, out string id, out string type, out string data)
        {
            // An array or scalar at the top fails the cast, gives null and is rejected here.
            var envelope = new Parser(json ?? "").ParseDocument() as Dictionary<string, object>;
            if (envelope == null) throw new FormatException("The envelope is not a JSON object.");
            // Find ignores case, so "ID" and "Verb" are found too. A numeric id such as 42 becomes
            // "42" through TextOf.
            id = TextOf(Find(envelope, "id"));
            type = TextOf(Find(envelope, "verb"));
            object payload = Find(envelope, "payload");
            // The payload keeps its names' casing, because dictionary keys are written as given,
            // and its numbers keep their digits through JsonNumber. Example:
            // {"id":7,"verb":"save","payload":{"A":1.50}} gives id "7", type "save" and data
            // {"A":1.50}.
            data = payload == null ? "{}" : Serialize(payload);
        }

        // ------------------------------------------------------------------ writing

        private static void Write(StringBuilder sb, object value)
        {
            // The order of the cases matters. String comes before IEnumerable because a string is
            // a sequence of chars. IDictionary comes before IEnumerable so maps are not written as
            // arrays. Enum and char come before the integer test.
            switch (value)
            {
                case null: sb.Append("null"); return;
                case string s: WriteString(sb, s); return;
                case bool b: sb.Append(b ? "true" : "false"); return;
                case char c: WriteString(sb, c.ToString()); return;
                // A JsonNumber only comes from a parse tree, as in ParseEnvelope, and is written
                // with its text unchanged.
                case JsonNumber n: sb.Append(n.Text); return;
                case Enum e: WriteString(sb, e.ToString()); return;
                // The "o" form keeps the Kind marker, which DateTime.Parse with RoundtripKind
                // reads back.
                case DateTime dt: WriteString(sb, dt.ToString("o", CultureInfo.InvariantCulture)); return;
                case DateTimeOffset dto: WriteString(sb, dto.ToString("o", CultureInfo.InvariantCulture)); return;
                case TimeSpan ts: WriteString(sb, ts.ToString("c", CultureInfo.InvariantCulture)); return;
                case Guid g: WriteString(sb, g.ToString()); return;
                case double d: WriteDouble(sb, d); return;
                case float f: WriteDouble(sb, f); return;
                case decimal m: sb.Append(m.ToString(CultureInfo.InvariantCulture)); return;
                // Only the eight integer types pass here. Any other IConvertible falls through to
                // the object writer below.
                case IConvertible conv when IsInteger(value.GetType()):
                    sb.Append(conv.ToString(CultureInfo.InvariantCulture)); return;
                case IDictionary dict:
                    sb.Append('{');
                    bool firstKey = true;
                    foreach (DictionaryEntry entry in dict)
                    {
                        if (!firstKey) sb.Append(',');
                        firstKey = false;
                        // Keys of any type are written as invariant-culture text and are not
                        // lower-cased.
                        WriteString(sb, System.Convert.ToString(entry.Key, CultureInfo.InvariantCulture));
                        sb.Append(':');
                        Write(sb, entry.Value);
                    }
                    sb.Append('}');
                    return;
                // Any other sequence, such as an array, a list or a set, is written as a JSON
                // array.
                case IEnumerable items:
                    sb.Append('[');
                    bool firstItem = true;
                    foreach (object item in items)
                    {
                        if (!firstItem) sb.Append(',');
                        firstItem = false;
                        Write(sb, item);
                    }
                    sb.Append(']');
                    return;
            }
            // Values that reach this point are written as objects, member by member. Anonymous
            // types are recognised by their type name and keep member names as declared.
            Type type = value.GetType();
            bool anonymous = type.Name.Contains("AnonymousType");
            sb.Append('{');
            bool first = true;
            foreach (MemberInfo member in Members(type))
            {
                if (!first) sb.Append(',');
                first = false;
                WriteString(sb, anonymous ? member.Name : LowerFirst(member.Name));
                sb.Append(':');
                Write(sb, member is PropertyInfo p ? p.GetValue(value, null) : ((FieldInfo)member).GetValue(value));
            }
            sb.Append('}');
        }

        /// <summary>
        /// "R" gives text that parses back to the same double.
        /// </summary>
        private static void WriteDouble(StringBuilder sb, double d)
        {
            // JSON has no NaN or infinity; they are written as null.
            if (double.IsNaN(d) || double.IsInfinity(d)) sb.Append("null");
            else sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Text goes between quotes. Only the escapes the reader below understands are produced.
        /// </summary>
        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        // Control characters and the two line separators JavaScript treats as
                        // line ends are escaped; all other text is written as it is.
                        if (c < 0x20 || c == '\u2028' || c == '\u2029')
                            sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else
                            sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        /// <summary>
        /// "ProjectId" becomes "projectId" and "URL" becomes "uRL". Empty names and names already
        /// starting lower-case are returned unchanged.
        /// </summary>
        private static string LowerFirst(string name)
        {
            return name.Length == 0 || char.IsLower(name[0]) ? name : char.ToLowerInvariant(name[0]) + name.Substring(1);
        }

        /// <summary>
        /// The cache is shared by every caller on every thread, so each read and write of it
        /// happens inside the lock in Members.
        /// </summary>
        private static readonly Dictionary<Type, List<MemberInfo>> MemberCache = new Dictionary<Type, List<MemberInfo>>();

        /// <summary>
        /// Properties come first, in reflection order, then fields. Only readable, non-indexed
        /// properties with a public getter are kept, so a property with a private getter is never
        /// written.
        /// </summary>
        private static List<MemberInfo> Members(Type type)
        {
            lock (MemberCache)
            {
                List<MemberInfo> list;
                if (MemberCache.TryGetValue(type, out list)) return list;
                list = new List<MemberInfo>();
                foreach (PropertyInfo p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    if (p.CanRead && p.GetIndexParameters().Length == 0 && p.GetGetMethod() != null) list.Add(p);
                foreach (FieldInfo f in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
                    list.Add(f);
                MemberCache[type] = list;
                return list;
            }
        }

        // ------------------------------------------------------------------ reading

        /// <summary>A number as it stood in the text, so long values keep every digit.</summary>
        private sealed class JsonNumber
        {
            /// <summary>
            /// The text has already passed double.TryParse in ParseNumber.
            /// </summary>
            public JsonNumber(string text) { Text = text; }
            public string Text { get; }
            /// <summary>
            /// This can lose digits past double precision. It is used for double, float and object
            /// targets and as the integer fallback.
            /// </summary>
            public double AsDouble() => double.Parse(Text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A linear scan that ignores case. It returns null both for a missing name and for a JSON
        /// null.
        /// </summary>
        private static object Find(Dictionary<string, object> map, string key)
        {
            foreach (KeyValuePair<string, object> kv in map)
                if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }

        /// <summary>
        /// Strings, numbers and booleans become their text. Objects and arrays become their JSON
        /// text.
        /// </summary>
        private static string TextOf(object node)
        {
            if (node == null) return "";
            if (node is string s) return s;
            if (node is JsonNumber n) return n.Text;
            if (node is bool b) return b ? "true" : "false";
            return Serialize(node);
        }

        private static bool IsInteger(Type t)
        {
            return t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte)
                || t == typeof(uint) || t == typeof(ulong) || t == typeof(ushort) || t == typeof(sbyte);
        }

        /// <summary>
        /// The checks run from most specific to most general. Dictionaries are tested before lists
        /// because a dictionary is also a sequence.
        /// </summary>
        private static object Convert(object node, Type target)
        {
            Type underlying = Nullable.GetUnderlyingType(target);
            // The null check comes before the Nullable unwrap, so null read as int? gives null
            // while null read as int gives 0.
            if (node == null)
            {
                if (target.IsValueType && underlying == null) return Activator.CreateInstance(target);
                return null;
            }
            if (underlying != null) target = underlying;

            if (target == typeof(object)) return Untyped(node);
            if (target == typeof(string))
            {
                // A string target also accepts a number or a boolean as its text: 12.50 reads as
                // "12.50" and true as "true".
                if (node is string || node is JsonNumber || node is bool) return TextOf(node);
                throw Mismatch(node, target);
            }
            if (target == typeof(bool))
            {
                if (node is bool b) return b;
                throw Mismatch(node, target);
            }
            if (target.IsEnum)
            {
                // Enum names match ignoring case. A number is taken as the underlying value.
                if (node is string name) return Enum.Parse(target, name, true);
                if (node is JsonNumber en) return Enum.ToObject(target, long.Parse(en.Text, CultureInfo.InvariantCulture));
                throw Mismatch(node, target);
            }
            if (target.IsPrimitive || target == typeof(decimal))
            {
                if (!(node is JsonNumber num)) throw Mismatch(node, target);
                if (target == typeof(double)) return num.AsDouble();
                if (target == typeof(float)) return (float)num.AsDouble();
                if (target == typeof(decimal)) return decimal.Parse(num.Text, NumberStyles.Float, CultureInfo.InvariantCulture);
                // Integers are read as long and then narrowed. "3.0" fails long.TryParse and reads
                // through the double as 3. "2.7" becomes 2. A value outside long throws
                // OverflowException from the checked cast, and 300 read as byte throws from
                // ChangeType.
                if (IsInteger(target))
                {
                    long whole;
                    // A whole number written with a fraction or exponent (3.0, 1e3) still reads.
                    if (!long.TryParse(num.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out whole))
                        whole = checked((long)num.AsDouble());
                    return System.Convert.ChangeType(whole, target, CultureInfo.InvariantCulture);
                }
                if (target == typeof(char) && node is string cs && cs.Length == 1) return cs[0];
                throw Mismatch(node, target);
            }
            if (target == typeof(DateTime) || target == typeof(DateTimeOffset) || target == typeof(Guid) || target == typeof(TimeSpan))
            {
                if (!(node is string text)) throw Mismatch(node, target);
                // RoundtripKind keeps the UTC or local marker that the "o" form wrote.
                if (target == typeof(DateTime)) return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                if (target == typeof(DateTimeOffset)) return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                if (target == typeof(TimeSpan)) return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
                return Guid.Parse(text);
            }

            // The elements are first built in a typed List<T>, then copied into an array of
            // exactly that length.
            if (target.IsArray)
            {
                Type element = target.GetElementType();
                IList items = ListOf(node, element);
                Array array = Array.CreateInstance(element, items.Count);
                items.CopyTo(array, 0);
                return array;
            }
            Type dictValue;
            // This applies to any type implementing IDictionary or IReadOnlyDictionary with string
            // keys. An interface target gets a Dictionary<string, V>. A concrete target is created
            // with its parameterless constructor and filled through the non-generic IDictionary
            // indexer.
            if (IsDictionary(target, out dictValue))
            {
                var map = node as Dictionary<string, object>;
                if (map == null) throw Mismatch(node, target);
                Type concrete = target.IsInterface ? typeof(Dictionary<,>).MakeGenericType(typeof(string), dictValue) : target;
                var dict = (IDictionary)Activator.CreateInstance(concrete);
                foreach (KeyValuePair<string, object> kv in map) dict[kv.Key] = Convert(kv.Value, dictValue);
                return dict;
            }
            Type listElement;
            // This applies to any IEnumerable<T>. An interface target, or a List<T> target, gets
            // the List<T> built by ListOf as it is. Any other collection is created and filled one
            // by one through its Add(T).
            if (IsList(target, out listElement))
            {
                IList items = ListOf(node, listElement);
                if (target.IsInterface || target == items.GetType()) return items;
                object collection = Activator.CreateInstance(target);
                MethodInfo add = target.GetMethod("Add", new[] { listElement });
                foreach (object item in items) add.Invoke(collection, new[] { item });
                return collection;
            }

            // Anything else must be a JSON object. It is read as a class created through a
            // constructor that may be private.
            var fields = node as Dictionary<string, object>;
            if (fields == null) throw Mismatch(node, target);
            object result = Activator.CreateInstance(target, true);
            foreach (KeyValuePair<string, object> kv in fields)
            {
                // A null leaves the default the class gives the member.
                if (kv.Value == null) continue;
                // Names are looked up ignoring case, a property first and then a field. Names that
                // match neither are skipped.
                PropertyInfo property = target.GetProperty(kv.Key,
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property != null && property.GetIndexParameters().Length == 0)
                {
                    // Private setters are used too. A get-only property has no setter and keeps
                    // its constructed value, just as a readonly field does.
                    MethodInfo setter = property.GetSetMethod(true);
                    if (setter != null) setter.Invoke(result, new[] { Convert(kv.Value, property.PropertyType) });
                    continue;
                }
                FieldInfo field = target.GetField(kv.Key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (field != null && !field.IsInitOnly) field.SetValue(result, Convert(kv.Value, field.FieldType));
            }
            return result;
        }

        /// <summary>
        /// The JSON must be an array. A mismatch names the element's array type, for example
        /// Int32[].
        /// </summary>
        private static IList ListOf(object node, Type element)
        {
            var items = node as List<object>;
            if (items == null) throw Mismatch(node, element.MakeArrayType());
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element));
            foreach (object item in items) list.Add(Convert(item, element));
            return list;
        }

        /// <summary>
        /// Only string-keyed dictionaries qualify. Any other key type falls through to the list
        /// check.
        /// </summary>
        private static bool IsDictionary(Type t, out Type valueType)
        {
            valueType = null;
            foreach (Type i in Interfaces(t))
            {
                if (!i.IsGenericType) continue;
                Type def = i.GetGenericTypeDefinition();
                if ((def == typeof(IDictionary<,>) || def == typeof(IReadOnlyDictionary<,>)) && i.GetGenericArguments()[0] == typeof(string))
                {
                    valueType = i.GetGenericArguments()[1];
                    return true;
                }
            }
            return false;
        }

        private static bool IsList(Type t, out Type element)
        {
            element = null;
            foreach (Type i in Interfaces(t))
            {
                if (i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                {
                    element = i.GetGenericArguments()[0];
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// GetInterfaces on an interface does not include that interface, so it is yielded first.
        /// This lets a target of IDictionary&lt;string, V&gt; or IEnumerable&lt;T&gt; itself match.
        /// </summary>
        private static IEnumerable<Type> Interfaces(Type t)
        {
            if (t.IsInterface) yield return t;
            foreach (Type i in t.GetInterfaces()) yield return i;
        }

        /// <summary>The parse tree with numbers as doubles: what an object-typed member holds.</summary>
        private static object Untyped(object node)
        {
            // Nested arrays and objects are copied so that every JsonNumber inside them becomes a
            // double.
            if (node is JsonNumber n) return n.AsDouble();
            if (node is List<object> items)
            {
                var list = new List<object>(items.Count);
                foreach (object item in items) list.Add(Untyped(item));
                return list;
            }
            if (node is Dictionary<string, object> map)
            {
                var dict = new Dictionary<string, object>(map.Count);
                foreach (KeyValuePair<string, object> kv in map) dict[kv.Key] = Untyped(kv.Value);
                return dict;
            }
            return node;
        }

        /// <summary>
        /// Null never reaches here, because Convert handles it first. Any other node that is not a
        /// string, number, boolean or array is a parsed object.
        /// </summary>
        private static FormatException Mismatch(object node, Type target)
        {
            string kind = node is string ? "a string" : node is JsonNumber ? "a number" : node is bool ? "a boolean"
                : node is List<object> ? "an array" : "an object";
            return new FormatException("JSON " + kind + " cannot be read as " + target.Name + ".");
        }

        /// <summary>
        /// A recursive-descent reader over one string with a moving cursor. Each Parse method
        /// starts on its value's first character and leaves the cursor just past the value.
        /// </summary>
        private sealed class Parser
        {
            private readonly string _s;
            private int _i;

            public Parser(string s) { _s = s; }

            /// <summary>
            /// A whole document must be exactly one value: "{} x" throws "text after the value" and
            /// empty text throws "unexpected end".
            /// </summary>
            public object ParseDocument()
            {
                object value = ParseValue();
                SkipSpace();
                if (_i != _s.Length) throw Error("text after the value");
                return value;
            }

            private object ParseValue()
            {
                SkipSpace();
                if (_i >= _s.Length) throw Error("unexpected end");
                char c = _s[_i];
                switch (c)
                {
                    case '{': return ParseObject();
                    case '[': return ParseArray();
                    case '"': return ParseString();
                    case 't': Expect("true"); return true;
                    case 'f': Expect("false"); return false;
                    case 'n': Expect("null"); return null;
                }
                // A number must start with '-' or a digit, so "+1" and ".5" are rejected.
                if (c == '-' || (c >= '0' && c <= '9')) return ParseNumber();
                throw Error("unexpected character '" + c + "'");
            }

            private Dictionary<string, object> ParseObject()
            {
                var map = new Dictionary<string, object>();
                _i++;
                SkipSpace();
                // At the end of the text Peek gives '\0', which matches no expected character, so
                // truncated text throws.
                if (Peek() == '}') { _i++; return map; }
                while (true)
                {
                    SkipSpace();
                    if (Peek() != '"') throw Error("a name expected");
                    string key = ParseString();
                    SkipSpace();
                    if (Peek() != ':') throw Error("':' expected");
                    _i++;
                    // A repeated name keeps its last value.
                    map[key] = ParseValue();
                    SkipSpace();
                    char c = Peek();
                    // The cursor moves past the separator before it is checked, so an error's
                    // position points just after the bad character.
                    _i++;
                    if (c == '}') return map;
                    if (c != ',') throw Error("',' or '}' expected");
                }
            }

            private List<object> ParseArray()
            {
                var list = new List<object>();
                _i++;
                SkipSpace();
                if (Peek() == ']') { _i++; return list; }
                while (true)
                {
                    list.Add(ParseValue());
                    SkipSpace();
                    char c = Peek();
                    _i++;
                    if (c == ']') return list;
                    if (c != ',') throw Error("',' or ']' expected");
                }
            }

            private string ParseString()
            {
                _i++;
                var sb = new StringBuilder();
                while (true)
                {
                    if (_i >= _s.Length) throw Error("unterminated string");
                    char c = _s[_i++];
                    if (c == '"') return sb.ToString();
                    if (c != '\\') { sb.Append(c); continue; }
                    if (_i >= _s.Length) throw Error("unterminated escape");
                    char e = _s[_i++];
                    switch (e)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            int code;
                            if (_i + 4 > _s.Length || !int.TryParse(_s.Substring(_i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                                throw Error("bad \\u escape");
                            sb.Append((char)code);
                            _i += 4;
                            break;
                        default: throw Error("bad escape");
                    }
                }
            }

            /// <summary>
            /// The scan accepts any run of digits, dots, signs and exponent marks. Validity is left
            /// to double.TryParse: "1-2" is rejected, while "-0012" is accepted and kept as
            /// written.
            /// </summary>
            private JsonNumber ParseNumber()
            {
                int start = _i;
                if (Peek() == '-') _i++;
                while (_i < _s.Length && "0123456789.eE+-".IndexOf(_s[_i]) >= 0) _i++;
                string text = _s.Substring(start, _i - start);
                double check;
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out check))
                    throw Error("bad number");
                return new JsonNumber(text);
            }

            /// <summary>
            /// A truncated literal such as "nul" at the end of the text compares unequal and
            /// throws.
            /// </summary>
            private void Expect(string word)
            {
                if (string.CompareOrdinal(_s, _i, word, 0, word.Length) != 0) throw Error(word + " expected");
                _i += word.Length;
            }

            private char Peek() => _i < _s.Length ? _s[_i] : '\0';

            /// <summary>
            /// char.IsWhiteSpace covers more than the four JSON space characters, so other Unicode
            /// spaces between tokens are skipped as well.
            /// </summary>
            private void SkipSpace()
            {
                // A byte order mark at the start is passed over with the white space.
                while (_i < _s.Length && (char.IsWhiteSpace(_s[_i]) || _s[_i] == '\uFEFF')) _i++;
            }

            /// <summary>
            /// The position given is the cursor's index in the text when the error is raised.
            /// </summary>
            private FormatException Error(string what)
            {
                return new FormatException("Bad JSON at " + _i + ": " + what + ".");
            }
        }
    }
}
