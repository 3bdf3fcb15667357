// Stand-in for the GarveDor cloud web API: JSON helpers. All data is kept as Newtonsoft JObject/JArray; these
// helpers read members case-insensitively (the app and the tests send keys in any case) and parse without
// turning date-like strings into dates.
using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarveDor.Server
{
    public static class J
    {
        public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static JToken Parse(string text)
        {
            using (var reader = new JsonTextReader(new StringReader(text)))
            {
                reader.DateParseHandling = DateParseHandling.None;
                reader.FloatParseHandling = FloatParseHandling.Double;
                return JToken.ReadFrom(reader);
            }
        }

        public static string Text(JToken token) => token.ToString(Formatting.None);

        public static bool IsNull(JToken t) => t == null || t.Type == JTokenType.Null || t.Type == JTokenType.Undefined;

        public static JToken Get(this JObject o, string name) => o?.GetValue(name, StringComparison.OrdinalIgnoreCase);

        public static JObject Obj(this JObject o, string name) => o.Get(name) as JObject;

        public static JArray Arr(this JObject o, string name) => o.Get(name) as JArray;

        public static string Str(this JObject o, string name) => AsString(o.Get(name));

        public static int? Int(this JObject o, string name) => AsInt(o.Get(name));

        public static long? Long(this JObject o, string name) => AsDouble(o.Get(name)) is double d ? (long)Math.Round(d) : (long?)null;

        public static double? Dbl(this JObject o, string name) => AsDouble(o.Get(name));

        public static bool Bool(this JObject o, string name, bool fallback = false) => AsBool(o.Get(name)) ?? fallback;

        public static bool Has(this JObject o, string name) => !IsNull(o.Get(name));

        // Sets a member, replacing one whose name differs only in case. Setting a member to the token it already
        // holds is a no-op (Newtonsoft would otherwise store a copy, and later changes to the token would be lost).
        public static void Set(this JObject o, string name, JToken value)
        {
            var prop = o.Property(name, StringComparison.OrdinalIgnoreCase);
            if (prop == null || !ReferenceEquals(prop.Value, value))
            {
                o[prop?.Name ?? name] = value ?? JValue.CreateNull();
            }
        }

        // Sets a member only when it is absent or null.
        public static void Default(this JObject o, string name, JToken value)
        {
            if (IsNull(o.Get(name)))
            {
                o.Set(name, value);
            }
        }

        // Default() for every member of a JSON object literal, e.g. "{'IsPup':false,'SoilTypePorts':[]}".
        public static JObject Defaults(this JObject o, string json)
        {
            foreach (var prop in ((JObject)Parse(json)).Properties())
            {
                o.Default(prop.Name, prop.Value);
            }
            return o;
        }

        public static string AsString(JToken t)
        {
            if (IsNull(t))
            {
                return null;
            }
            if (t.Type == JTokenType.Boolean)
            {
                return (bool)t ? "true" : "false";
            }
            if (t is JValue v)
            {
                return Convert.ToString(v.Value, Inv);
            }
            return Text(t);
        }

        public static int? AsInt(JToken t)
        {
            var d = AsDouble(t);
            return d.HasValue ? (int)Math.Round(d.Value) : (int?)null;
        }

        public static double? AsDouble(JToken t)
        {
            if (IsNull(t))
            {
                return null;
            }
            if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float)
            {
                return (double)t;
            }
            if (t.Type == JTokenType.String && double.TryParse((string)t, NumberStyles.Float, Inv, out double d))
            {
                return d;
            }
            return null;
        }

        public static bool? AsBool(JToken t)
        {
            if (IsNull(t))
            {
                return null;
            }
            if (t.Type == JTokenType.Boolean)
            {
                return (bool)t;
            }
            string s = AsString(t)?.Trim();
            return Same(s, "true") || s == "1" ? true : Same(s, "false") || s == "0" ? false : (bool?)null;
        }

        public static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        public static long EpochMs(DateTime utc) => (long)(utc - DateTime.UnixEpoch).TotalMilliseconds;

        public static DateTime FromMs(long ms) => DateTime.UnixEpoch.AddMilliseconds(ms);

        // Rounds for a reply: integral values stay integers in the JSON, others are floats.
        public static JToken Number(double v, int decimals)
        {
            double r = Math.Round(v, decimals, MidpointRounding.AwayFromZero);
            return r == Math.Floor(r) && Math.Abs(r) < 1e15 ? new JValue((long)r) : new JValue(r);
        }

        public static string Format(double v, int decimals) =>
            Math.Round(v, decimals, MidpointRounding.AwayFromZero).ToString("0.###", Inv);
    }
}
