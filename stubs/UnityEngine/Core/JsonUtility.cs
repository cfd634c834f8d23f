// Stand-in for Unity's JsonUtility (not the real engine): Unity's serialization rules over reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    /// <summary>Serializes public and [SerializeField] instance fields (not static, readonly or [NonSerialized]; properties are
    /// ignored) of [Serializable] classes and structs; arrays and List&lt;T&gt; of them; enums as numbers; a null string as "",
    /// a null nested object as a default instance; no dictionaries. Unity's own structs (Vector3, Color...) serialize their fields.</summary>
    public static class JsonUtility
    {
        const int MaxDepth = 10;
        static readonly Assembly s_Engine = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            Type type = obj.GetType();
            if (type.IsPrimitive || obj is string || type.IsArray || obj is IList) return "{}";
            var sb = new StringBuilder();
            WriteObject(sb, obj, type, prettyPrint, 0);
            return sb.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (type.IsAbstract || type.IsPrimitive || type == typeof(string) || type.IsArray) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object value = Parser.Parse(json);
            object result = Activator.CreateInstance(type, true);
            if (value is Dictionary<string, object> map) Fill(result, type, map, 0);
            else throw new ArgumentException("JSON must represent an object type.");
            return result;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrWhiteSpace(json)) return;
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (Parser.Parse(json) is Dictionary<string, object> map) Fill(objectToOverwrite, objectToOverwrite.GetType(), map, 0);
            else throw new ArgumentException("JSON must represent an object type.");
        }

        // ---- rules ----
        static FieldInfo[] FieldsOf(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out FieldInfo[] cached)) return cached;
                var chain = new List<Type>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType) && t != typeof(Object)
                     && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                    chain.Insert(0, t);
                var list = new List<FieldInfo>();
                bool engineStruct = type.IsValueType && type.Assembly == s_Engine;
                foreach (Type t in chain)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsNotSerialized || f.IsInitOnly || f.IsLiteral) continue;
                        if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false) && !engineStruct) continue;
                        if (engineStruct && !f.IsPublic) continue;
                        if (!IsSerializableType(f.FieldType, true)) continue;
                        list.Add(f);
                    }
                return s_Fields[type] = list.ToArray();
            }
        }

        static bool IsSerializableType(Type t, bool allowCollection)
        {
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum) return t != typeof(IntPtr) && t != typeof(UIntPtr);
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return allowCollection && t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType(), false);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return allowCollection && IsSerializableType(t.GetGenericArguments()[0], false);
            if (t.IsGenericType && !t.IsValueType && t.GetGenericTypeDefinition() != typeof(List<>) && typeof(IEnumerable).IsAssignableFrom(t)) return false;
            if (t.IsAbstract || t.IsInterface || t == typeof(object) || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.Assembly == s_Engine && t.IsValueType) return true;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        // ---- writing ----
        static void WriteObject(StringBuilder sb, object obj, Type type, bool pretty, int depth)
        {
            FieldInfo[] fields = FieldsOf(type);
            sb.Append('{');
            bool first = true;
            foreach (FieldInfo f in fields)
            {
                if (depth >= MaxDepth && !f.FieldType.IsPrimitive && f.FieldType != typeof(string) && !f.FieldType.IsEnum) continue;
                if (!first) sb.Append(',');
                first = false;
                NewLine(sb, pretty, depth + 1);
                WriteString(sb, f.Name);
                sb.Append(pretty ? ": " : ":");
                WriteValue(sb, f.GetValue(obj), f.FieldType, pretty, depth + 1);
            }
            if (!first) NewLine(sb, pretty, depth);
            sb.Append('}');
        }

        static void NewLine(StringBuilder sb, bool pretty, int depth)
        {
            if (!pretty) return;
            sb.Append('\n');
            sb.Append(' ', depth * 4);
        }

        static void WriteValue(StringBuilder sb, object value, Type type, bool pretty, int depth)
        {
            if (type == typeof(string)) { WriteString(sb, (string)value ?? ""); return; }
            if (type == typeof(bool)) { sb.Append((bool)value ? "true" : "false"); return; }
            if (type == typeof(float)) { WriteFloat(sb, (float)value); return; }
            if (type == typeof(double)) { WriteDouble(sb, (double)value); return; }
            if (type.IsEnum) { sb.Append(Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); return; }
            if (type == typeof(char)) { sb.Append(((int)(char)value).ToString(CultureInfo.InvariantCulture)); return; }
            if (type.IsPrimitive) { sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture)); return; }
            if (typeof(Object).IsAssignableFrom(type))
            {
                var o = value as Object;
                sb.Append("{\"instanceID\":").Append(o ? o.m_InstanceId : 0).Append('}');
                return;
            }
            if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var list = value as IList;
                sb.Append('[');
                if (list != null && list.Count > 0)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        NewLine(sb, pretty, depth + 1);
                        WriteValue(sb, list[i], element, pretty, depth + 1);
                    }
                    NewLine(sb, pretty, depth);
                }
                sb.Append(']');
                return;
            }
            if (value == null) value = Activator.CreateInstance(type, true);
            WriteObject(sb, value, type, pretty, depth);
        }

        static void WriteFloat(StringBuilder sb, float f)
        {
            if (float.IsNaN(f) || float.IsInfinity(f)) { sb.Append(float.IsNaN(f) ? "NaN" : f > 0 ? "Infinity" : "-Infinity"); return; }
            string s = f.ToString("R", CultureInfo.InvariantCulture);
            sb.Append(s);
            if (s.IndexOf('.') < 0 && s.IndexOf('E') < 0) sb.Append(".0");
        }

        static void WriteDouble(StringBuilder sb, double d)
        {
            if (double.IsNaN(d) || double.IsInfinity(d)) { sb.Append(double.IsNaN(d) ? "NaN" : d > 0 ? "Infinity" : "-Infinity"); return; }
            string s = d.ToString("R", CultureInfo.InvariantCulture);
            sb.Append(s);
            if (s.IndexOf('.') < 0 && s.IndexOf('E') < 0) sb.Append(".0");
        }

        static void WriteString(StringBuilder sb, string s)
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
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ---- reading ----
        static void Fill(object target, Type type, Dictionary<string, object> map, int depth)
        {
            foreach (FieldInfo f in FieldsOf(type))
            {
                if (!map.TryGetValue(f.Name, out object raw)) continue;
                object current = f.GetValue(target);
                if (TryConvert(raw, f.FieldType, current, depth + 1, out object value)) f.SetValue(target, value);
            }
        }

        static bool TryConvert(object raw, Type type, object current, int depth, out object value)
        {
            value = null;
            if (depth > MaxDepth) return false;
            try
            {
                if (type == typeof(string))
                {
                    value = raw == null ? "" : raw is string s ? s : raw is bool b ? (b ? "true" : "false") : raw is JsonNumber n ? n.text : null;
                    return value != null;
                }
                if (type == typeof(bool))
                {
                    if (raw is bool b) { value = b; return true; }
                    if (raw is JsonNumber n) { value = n.AsDouble() != 0; return true; }
                    return false;
                }
                if (type.IsEnum)
                {
                    if (raw is JsonNumber n) { value = Enum.ToObject(type, n.AsLong()); return true; }
                    return false;
                }
                if (type.IsPrimitive)
                {
                    if (raw is bool b) raw = new JsonNumber(b ? "1" : "0");
                    if (!(raw is JsonNumber n)) return false;
                    if (type == typeof(float)) value = (float)n.AsDouble();
                    else if (type == typeof(double)) value = n.AsDouble();
                    else if (type == typeof(ulong)) value = n.AsULong();
                    else if (type == typeof(char)) value = (char)n.AsLong();
                    else value = Convert.ChangeType(n.AsLong(), type, CultureInfo.InvariantCulture);
                    return true;
                }
                if (typeof(Object).IsAssignableFrom(type)) return false;
                if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
                {
                    Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                    var items = new List<object>();
                    if (raw is List<object> array)
                        foreach (object item in array)
                            items.Add(TryConvert(item, element, null, depth, out object e) ? e : Default(element));
                    else if (raw != null) return false;
                    if (type.IsArray)
                    {
                        Array result = Array.CreateInstance(element, items.Count);
                        for (int i = 0; i < items.Count; i++) result.SetValue(items[i], i);
                        value = result;
                    }
                    else
                    {
                        var result = (IList)Activator.CreateInstance(type);
                        foreach (object item in items) result.Add(item);
                        value = result;
                    }
                    return true;
                }
                if (raw is Dictionary<string, object> map)
                {
                    object nested = current ?? Activator.CreateInstance(type, true);
                    Fill(nested, type, map, depth);
                    value = nested;
                    return true;
                }
                return false;
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException)
            {
                return false;
            }
        }

        static object Default(Type t)
        {
            if (t == typeof(string)) return "";
            if (t.IsValueType) return Activator.CreateInstance(t);
            if (typeof(Object).IsAssignableFrom(t) || t.IsAbstract) return null;
            return Activator.CreateInstance(t, true);
        }

        sealed class JsonNumber
        {
            public readonly string text;
            public JsonNumber(string text) { this.text = text; }
            public double AsDouble() => double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            public long AsLong() => long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l) ? l : (long)AsDouble();
            public ulong AsULong() => ulong.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out ulong l) ? l : (ulong)AsDouble();
        }

        /// <summary>A plain JSON reader: objects become Dictionary, arrays List, numbers JsonNumber.</summary>
        sealed class Parser
        {
            readonly string m_Text;
            int m_Pos;
            Parser(string text) { m_Text = text; }

            public static object Parse(string json)
            {
                var p = new Parser(json);
                p.SkipSpace();
                object value = p.ReadValue();
                p.SkipSpace();
                if (p.m_Pos < p.m_Text.Length) throw p.Error("The document root must not follow by other values.");
                return value;
            }

            ArgumentException Error(string message) => new ArgumentException("JSON parse error: " + message);

            void SkipSpace()
            {
                while (m_Pos < m_Text.Length && char.IsWhiteSpace(m_Text[m_Pos])) m_Pos++;
            }

            object ReadValue()
            {
                if (m_Pos >= m_Text.Length) throw Error("Invalid value.");
                char c = m_Text[m_Pos];
                switch (c)
                {
                    case '{': return ReadObject();
                    case '[': return ReadArray();
                    case '"': return ReadString();
                    case 't': Expect("true"); return true;
                    case 'f': Expect("false"); return false;
                    case 'n': Expect("null"); return null;
                    default:
                        if (c == '-' || char.IsDigit(c) || c == 'N' || c == 'I') return ReadNumber();
                        throw Error("Invalid value.");
                }
            }

            void Expect(string word)
            {
                if (string.CompareOrdinal(m_Text, m_Pos, word, 0, word.Length) != 0) throw Error("Invalid value.");
                m_Pos += word.Length;
            }

            Dictionary<string, object> ReadObject()
            {
                var map = new Dictionary<string, object>();
                m_Pos++;
                SkipSpace();
                if (m_Pos < m_Text.Length && m_Text[m_Pos] == '}') { m_Pos++; return map; }
                while (true)
                {
                    SkipSpace();
                    if (m_Pos >= m_Text.Length || m_Text[m_Pos] != '"') throw Error("Missing a name for object member.");
                    string key = ReadString();
                    SkipSpace();
                    if (m_Pos >= m_Text.Length || m_Text[m_Pos] != ':') throw Error("Missing a colon after a name of object member.");
                    m_Pos++;
                    SkipSpace();
                    map[key] = ReadValue();
                    SkipSpace();
                    if (m_Pos < m_Text.Length && m_Text[m_Pos] == ',') { m_Pos++; continue; }
                    if (m_Pos < m_Text.Length && m_Text[m_Pos] == '}') { m_Pos++; return map; }
                    throw Error("Missing a comma or '}' after an object member.");
                }
            }

            List<object> ReadArray()
            {
                var list = new List<object>();
                m_Pos++;
                SkipSpace();
                if (m_Pos < m_Text.Length && m_Text[m_Pos] == ']') { m_Pos++; return list; }
                while (true)
                {
                    SkipSpace();
                    list.Add(ReadValue());
                    SkipSpace();
                    if (m_Pos < m_Text.Length && m_Text[m_Pos] == ',') { m_Pos++; continue; }
                    if (m_Pos < m_Text.Length && m_Text[m_Pos] == ']') { m_Pos++; return list; }
                    throw Error("Missing a comma or ']' after an array element.");
                }
            }

            string ReadString()
            {
                var sb = new StringBuilder();
                m_Pos++;
                while (m_Pos < m_Text.Length)
                {
                    char c = m_Text[m_Pos++];
                    if (c == '"') return sb.ToString();
                    if (c != '\\') { sb.Append(c); continue; }
                    if (m_Pos >= m_Text.Length) break;
                    char e = m_Text[m_Pos++];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            if (m_Pos + 4 > m_Text.Length) throw Error("Incorrect hex digit after \\u escape in string.");
                            sb.Append((char)int.Parse(m_Text.Substring(m_Pos, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                            m_Pos += 4;
                            break;
                        // An unknown escape such as \q keeps the escaped character here, whereas
                        // Unity's JsonUtility parser rejects an invalid escape with a parse error.
                        default: sb.Append(e); break;
                    }
                }
                throw Error("Missing a closing quotation mark in string.");
            }

            JsonNumber ReadNumber()
            {
                int start = m_Pos;
                while (m_Pos < m_Text.Length && "+-0123456789.eEaNInfinity".IndexOf(m_Text[m_Pos]) >= 0) m_Pos++;
                string text = m_Text.Substring(start, m_Pos - start);
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) throw Error("Invalid value.");
                return new JsonNumber(text);
            }
        }
    }
}
