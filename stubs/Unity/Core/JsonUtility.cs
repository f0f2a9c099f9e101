// Stand-in for Unity's JsonUtility: only the members the game calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>Writes and reads the public and [SerializeField] fields of [Serializable] types; enums as numbers.</summary>
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            using var stream = new MemoryStream();
            using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                WriteObject(w, obj);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            var target = Activator.CreateInstance(type, true);
            FromJsonOverwrite(json, ref target);
            return target;
        }

        /// <summary>
        /// Here the overwrite is private, takes the target by ref, and is reached only through
        /// FromJson. Unity's FromJsonOverwrite is public and takes the object to fill as a plain
        /// argument, so game code can refill an existing object.
        /// </summary>
        static void FromJsonOverwrite(string json, ref object target)
        {
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
            Fill(doc.RootElement, target);
        }

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            foreach (var t in chain)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsDefined(typeof(NonSerializedAttribute), false) && !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && Supported(f.FieldType))
                        yield return f;
        }

        static bool Supported(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Supported(t.GetElementType()) && !IsCollection(t.GetElementType());
            if (IsList(t)) return Supported(t.GetGenericArguments()[0]) && !IsCollection(t.GetGenericArguments()[0]);
            if (typeof(Object).IsAssignableFrom(t) || typeof(Delegate).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface || t.IsGenericType) return false;
            return t.IsDefined(typeof(SerializableAttribute), false) || (t.IsValueType && t.Namespace == "UnityEngine");
        }

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        static bool IsCollection(Type t) => t.IsArray || IsList(t);

        static void WriteObject(Utf8JsonWriter w, object obj)
        {
            w.WriteStartObject();
            foreach (var f in Fields(obj.GetType()))
            {
                w.WritePropertyName(f.Name);
                WriteValue(w, f.GetValue(obj), f.FieldType);
            }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, object v, Type t)
        {
            if (t == typeof(string)) { w.WriteStringValue((string)v ?? ""); return; }
            if (t.IsEnum) { w.WriteNumberValue(Convert.ToInt64(v)); return; }
            if (t == typeof(bool)) { w.WriteBooleanValue((bool)v); return; }
            if (t == typeof(float)) { w.WriteNumberValue((float)v); return; }
            if (t == typeof(double)) { w.WriteNumberValue((double)v); return; }
            if (t == typeof(decimal)) { w.WriteNumberValue((decimal)v); return; }
            if (t == typeof(ulong)) { w.WriteNumberValue((ulong)v); return; }
            if (t == typeof(char)) { w.WriteNumberValue((char)v); return; }
            if (t.IsPrimitive) { w.WriteNumberValue(Convert.ToInt64(v)); return; }
            if (t.IsArray || IsList(t))
            {
                var element = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                w.WriteStartArray();
                if (v != null) foreach (var item in (IEnumerable)v) WriteValue(w, item, element);
                w.WriteEndArray();
                return;
            }
            WriteObject(w, v ?? Activator.CreateInstance(t, true));
        }

        static void Fill(JsonElement json, object target)
        {
            var fields = new Dictionary<string, FieldInfo>();
            foreach (var f in Fields(target.GetType())) fields[f.Name] = f;
            foreach (var p in json.EnumerateObject())
                if (fields.TryGetValue(p.Name, out var f) && TryRead(p.Value, f.FieldType, out var v))
                    f.SetValue(target, v);
        }

        static bool TryRead(JsonElement e, Type t, out object value)
        {
            value = null;
            try
            {
                switch (e.ValueKind)
                {
                    case JsonValueKind.Null:
                        return t == typeof(string);
                    case JsonValueKind.String:
                        if (t == typeof(string)) { value = e.GetString(); return true; }
                        return false;
                    case JsonValueKind.True:
                    case JsonValueKind.False:
                        if (t == typeof(bool)) { value = e.GetBoolean(); return true; }
                        return false;
                    case JsonValueKind.Number:
                        if (t.IsEnum) { value = Enum.ToObject(t, e.TryGetInt64(out var l) ? l : (long)e.GetDouble()); return true; }
                        if (t == typeof(bool)) { value = e.GetDouble() != 0; return true; }
                        if (!t.IsPrimitive && t != typeof(decimal)) return false;
                        if (t == typeof(float) || t == typeof(double) || t == typeof(decimal)) { value = Convert.ChangeType(e.GetDouble(), t); return true; }
                        value = e.TryGetInt64(out var n) ? Convert.ChangeType(n, t) : Convert.ChangeType(Math.Round(e.GetDouble()), t);
                        return true;
                    case JsonValueKind.Array:
                        if (!t.IsArray && !IsList(t)) return false;
                        var element = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                        var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element));
                        foreach (var item in e.EnumerateArray())
                            list.Add(TryRead(item, element, out var x) ? x : element.IsValueType ? Activator.CreateInstance(element) : null);
                        if (t.IsArray)
                        {
                            var array = Array.CreateInstance(element, list.Count);
                            list.CopyTo(array, 0);
                            value = array;
                        }
                        else value = list;
                        return true;
                    case JsonValueKind.Object:
                        if (t.IsPrimitive || t == typeof(string) || IsCollection(t)) return false;
                        value = Activator.CreateInstance(t, true);
                        Fill(e, value);
                        return true;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException) { }
            return false;
        }
    }
}
