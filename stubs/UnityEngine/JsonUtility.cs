// Stand-in for Unity's UnityEngine.JsonUtility: Unity's serialization rules (public and [SerializeField] fields of [Serializable] types).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        const int MaxDepth = 10;
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            WriteObject(sb, obj, prettyPrint, 0);
            return sb.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            // Any type is instantiated here, including UnityEngine.Object subclasses, which
            // Unity's FromJson refuses with an ArgumentException.
            var obj = Activator.CreateInstance(type, true);
            Overwrite(json, obj);
            return obj;
        }

        static void Overwrite(string json, object obj)
        {
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                Fill(obj, doc.RootElement, 0);
            }
        }

        // public or [SerializeField], not static, readonly or [NonSerialized], of a type Unity can serialize; base class fields first
        static FieldInfo[] Fields(Type t)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(t, out var fs)) return fs;
                var list = new List<FieldInfo>();
                if (t.BaseType != null && t.BaseType != typeof(object) && t.BaseType != typeof(ValueType)) list.AddRange(Fields(t.BaseType));
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsInitOnly && !f.IsNotSerialized && Serializable(f.FieldType, true))
                        list.Add(f);
                return fieldCache[t] = list.ToArray();
            }
        }

        static Type Element(Type t) => t.IsArray ? t.GetElementType() : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;

        static bool Serializable(Type t, bool allowCollection)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            var e = Element(t);
            if (e != null) return allowCollection && (!t.IsArray || t.GetArrayRank() == 1) && Serializable(e, false);
            // Here a type needs the [Serializable] attribute, and the Vector3, Color, Quaternion
            // and Rect structs in this stub carry none, so fields of those types are left out,
            // whereas Unity writes them as objects of their components.
            return t.IsSerializable && !t.IsAbstract && !t.IsInterface && !(t.Namespace ?? "").StartsWith("System");
        }

        static void Newline(StringBuilder sb, bool pretty, int indent) { if (pretty) sb.Append('\n').Append(' ', indent * 4); }

        static void WriteObject(StringBuilder sb, object obj, bool pretty, int indent)
        {
            sb.Append('{');
            var fs = Fields(obj.GetType());
            for (int i = 0; i < fs.Length; i++)
            {
                if (i > 0) sb.Append(',');
                Newline(sb, pretty, indent + 1);
                WriteString(sb, fs[i].Name);
                sb.Append(pretty ? ": " : ":");
                WriteValue(sb, fs[i].GetValue(obj), fs[i].FieldType, pretty, indent + 1);
            }
            if (fs.Length > 0) Newline(sb, pretty, indent);
            sb.Append('}');
        }

        static void WriteValue(StringBuilder sb, object v, Type t, bool pretty, int indent)
        {
            if (t == typeof(string)) WriteString(sb, (string)v ?? "");
            else if (t == typeof(bool)) sb.Append((bool)v ? "true" : "false");
            else if (t.IsEnum) sb.Append(Convert.ToInt64(v, Inv).ToString(Inv));
            else if (t == typeof(float) || t == typeof(double))
            {
                string s = t == typeof(float) ? ((float)v).ToString("R", Inv) : ((double)v).ToString("R", Inv);
                sb.Append(s.IndexOfAny(new[] { '.', 'E', 'N', 'I' }) < 0 ? s + ".0" : s);
            }
            else if (t == typeof(char)) sb.Append((int)(char)v);
            else if (t.IsPrimitive) sb.Append(Convert.ToString(v, Inv));
            else if (typeof(Object).IsAssignableFrom(t)) sb.Append("{\"instanceID\":").Append(v is Object o && o ? o.GetInstanceID() : 0).Append('}');
            else if (Element(t) is Type e)
            {
                var items = (IList)v;
                sb.Append('[');
                if (items != null && items.Count > 0)
                {
                    for (int i = 0; i < items.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        Newline(sb, pretty, indent + 1);
                        WriteValue(sb, items[i], e, pretty, indent + 1);
                    }
                    Newline(sb, pretty, indent);
                }
                sb.Append(']');
            }
            else if (v != null) WriteObject(sb, v, pretty, indent);
            else if (indent < MaxDepth) WriteObject(sb, Activator.CreateInstance(t, true), pretty, indent);
            else sb.Append("{}");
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
                    default: if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c); break;
                }
            }
            sb.Append('"');
        }

        static void Fill(object obj, JsonElement e, int depth)
        {
            foreach (var f in Fields(obj.GetType()))
                if (e.TryGetProperty(f.Name, out var v)) f.SetValue(obj, Read(v, f.FieldType, f.GetValue(obj), depth + 1));
        }

        // a value of the wrong JSON kind leaves the field as it was
        static object Read(JsonElement e, Type t, object current, int depth)
        {
            var k = e.ValueKind;
            if (t == typeof(string)) return k == JsonValueKind.String ? e.GetString() : k == JsonValueKind.Null ? null : current;
            if (t == typeof(bool)) return k == JsonValueKind.True || k == JsonValueKind.False ? e.GetBoolean() : k == JsonValueKind.Number ? e.GetDouble() != 0 : current;
            if (t.IsPrimitive || t.IsEnum)
            {
                string raw = k == JsonValueKind.Number ? e.GetRawText() : k == JsonValueKind.String ? e.GetString() : null;
                if (raw == null) return current;
                var nt = t.IsEnum ? Enum.GetUnderlyingType(t) : t;
                object n;
                if (nt == typeof(float) || nt == typeof(double)) n = Convert.ChangeType(double.Parse(raw, NumberStyles.Float, Inv), nt, Inv);
                else if (nt == typeof(char)) n = (char)long.Parse(raw, Inv);
                else if (long.TryParse(raw, NumberStyles.Integer, Inv, out long l)) n = nt == typeof(ulong) ? (ulong)l : Convert.ChangeType(l, nt, Inv);
                else if (ulong.TryParse(raw, NumberStyles.Integer, Inv, out ulong ul) && nt == typeof(ulong)) n = ul;
                else n = Convert.ChangeType(Math.Truncate(double.Parse(raw, NumberStyles.Float, Inv)), nt, Inv);
                return t.IsEnum ? Enum.ToObject(t, n) : n;
            }
            if (typeof(Object).IsAssignableFrom(t)) return current;
            if (Element(t) is Type et)
            {
                if (k != JsonValueKind.Array) return current;
                var items = new List<object>();
                foreach (var item in e.EnumerateArray()) items.Add(Read(item, et, et.IsValueType ? Activator.CreateInstance(et) : null, depth + 1));
                IList result = t.IsArray ? Array.CreateInstance(et, items.Count) : (IList)Activator.CreateInstance(t);
                for (int i = 0; i < items.Count; i++) { if (t.IsArray) result[i] = items[i]; else result.Add(items[i]); }
                return result;
            }
            if (k != JsonValueKind.Object || depth > MaxDepth) return current;
            var obj = current ?? Activator.CreateInstance(t, true);
            Fill(obj, e, depth);
            return obj;
        }
    }
}
