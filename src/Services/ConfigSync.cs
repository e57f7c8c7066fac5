using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObsaRex.Services
{
    /// <summary>
    /// Three-way merge of two config.json copies against a common base
    /// (say "last time this machine synced"). For every top-level key:
    /// if this machine's copy changed it, that change wins; otherwise the
    /// other machine's value is taken. So a key you actually changed here
    /// survives a sync from the shared copy, and keys only the other side
    /// has are carried over.
    /// </summary>
    public static class ConfigSync
    {
        public static string Merge(string baseJson, string mine, string theirs)
        {
            JsonObject b = Parse(baseJson);
            JsonObject m = Parse(mine);
            JsonObject t = Parse(theirs);
            var outObj = new JsonObject();
            // Theirs' keys come first, then keys only mine has.
            foreach (string k in t.Select(kv => kv.Key).Union(m.Select(kv => kv.Key)))
            {
                // Mine wins only if it still has the key and its serialized text differs from
                // base. A key deleted here takes theirs' value. Reordered nested properties count
                // as a change.
                JsonObject src = Str(m, k) != Str(b, k) && m.ContainsKey(k) ? m : t;
                // Cloning is required because the node already has a parent in m or t, and
                // attaching it directly would throw.
                if (src.ContainsKey(k)) outObj[k] = src[k]?.DeepClone();
            }
            return outObj.ToJsonString(new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });
        }

        /// <summary>Keys whose values differ between two JSON documents.</summary>
        public static List<string> Diff(string a, string b)
        {
            JsonObject x = Parse(a);
            JsonObject y = Parse(b);
            return x.Select(kv => kv.Key).Union(y.Select(kv => kv.Key))
                .Where(k => Str(x, k) != Str(y, k)).ToList();
        }

        private static JsonObject Parse(string? json)
        {
            // Null, empty, malformed or non-object input becomes an empty object with no keys.
            try { return JsonNode.Parse(json ?? "") as JsonObject ?? new JsonObject(); }
            catch { return new JsonObject(); }
        }

        private static string? Str(JsonObject o, string key)
            => o.TryGetPropertyValue(key, out JsonNode? v) ? v?.ToJsonString() : null;
    }
}
