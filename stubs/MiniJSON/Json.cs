// Stand-in for MiniJSON (not the original): Json.Deserialize/Serialize handed on to System.Text.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace MiniJSON
{
    public static class Json
    {
        // Dictionary<string,object>, List<object>, string, long (whole numbers), double, bool or null;
        // null when the text is not JSON.
        public static object Deserialize(string json)
        {
            if (json == null) return null;
            try
            {
                using (var doc = JsonDocument.Parse(json))
                    return FromElement(doc.RootElement);
            }
            catch (JsonException) { return null; }
        }

        static object FromElement(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var d = new Dictionary<string, object>();
                    foreach (var p in e.EnumerateObject()) d[p.Name] = FromElement(p.Value);
                    return d;
                case JsonValueKind.Array:
                    var l = new List<object>();
                    foreach (var v in e.EnumerateArray()) l.Add(FromElement(v));
                    return l;
                case JsonValueKind.String: return e.GetString();
                case JsonValueKind.Number:
                    long n;
                    if (e.TryGetInt64(out n)) return n;
                    return e.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                default: return null;
            }
        }

        public static string Serialize(object obj)
        {
            var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms)) Write(w, obj);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        static void Write(Utf8JsonWriter w, object o)
        {
            if (o == null) { w.WriteNullValue(); return; }
            if (o is string s) { w.WriteStringValue(s); return; }
            if (o is bool b) { w.WriteBooleanValue(b); return; }
            if (o is IDictionary dict)
            {
                w.WriteStartObject();
                foreach (DictionaryEntry kv in dict)
                {
                    w.WritePropertyName(kv.Key.ToString());
                    Write(w, kv.Value);
                }
                w.WriteEndObject();
                return;
            }
            if (o is IList list)
            {
                w.WriteStartArray();
                foreach (object v in list) Write(w, v);
                w.WriteEndArray();
                return;
            }
            if (o is char c) { w.WriteStringValue(c.ToString()); return; }
            if (o is float f) { w.WriteNumberValue((double)(decimal)f); return; }
            if (o is double || o is decimal) { w.WriteNumberValue(Convert.ToDouble(o, CultureInfo.InvariantCulture)); return; }
            // This stub writes enums as their numeric value, unlike MiniJSON, which has no enum
            // case and writes the enum's name as a JSON string.
            if (o is Enum) { w.WriteNumberValue(Convert.ToInt64(o)); return; }
            if (o is IConvertible && !(o is DateTime)) { w.WriteNumberValue(Convert.ToInt64(o, CultureInfo.InvariantCulture)); return; }
            w.WriteStringValue(o.ToString());
        }
    }
}
