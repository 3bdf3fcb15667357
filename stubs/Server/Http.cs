// Stand-in for the GarveDor cloud web API: one request's arguments (query, form and JSON body merged, keys
// case-insensitive), the call context a route handler gets, and the reply it returns.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarveDor.Server
{
    // Thrown by handlers to end a call with a non-2xx status.
    public sealed class ApiException : Exception
    {
        public int Status { get; }

        public ApiException(int status, string message) : base(message)
        {
            Status = status;
        }
    }

    public sealed class Reply
    {
        public int Status { get; private set; } = 200;
        public string Body { get; private set; }

        public static Reply Json(JToken body) => new Reply { Body = J.Text(body) };

        // The "command" routes: 200 with an empty body means success to the app.
        public static Reply Empty() => new Reply();

        public static Reply Error(int status, string message) =>
            new Reply { Status = status, Body = J.Text(new JObject { ["Message"] = message }) };

        public static Reply Raw(int status, JToken body) => new Reply { Status = status, Body = J.Text(body) };
    }

    public sealed class Args
    {
        private readonly Dictionary<string, List<JToken>> _values = new Dictionary<string, List<JToken>>(StringComparer.OrdinalIgnoreCase);

        public static async Task<Args> ReadAsync(HttpRequest request)
        {
            var args = new Args();
            // The app builds GET query strings without URL-encoding, so split the raw text ourselves; '+' stays '+'.
            string query = request.QueryString.HasValue ? request.QueryString.Value.TrimStart('?') : "";
            foreach (string pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string key = eq < 0 ? pair : pair.Substring(0, eq);
                string value = eq < 0 ? "" : pair.Substring(eq + 1);
                args.Add(Unescape(key), new JValue(Unescape(value)));
            }
            if (request.HasFormContentType)
            {
                var form = await request.ReadFormAsync();
                foreach (var kv in form)
                {
                    foreach (string value in kv.Value)
                    {
                        args.Add(kv.Key, new JValue(value ?? ""));
                    }
                }
                return args;
            }
            string body;
            using (var reader = new StreamReader(request.Body))
            {
                body = await reader.ReadToEndAsync();
            }
            if (!string.IsNullOrWhiteSpace(body))
            {
                JToken json;
                try
                {
                    json = J.Parse(body);
                }
                catch (JsonException e)
                {
                    throw new ApiException(400, "The request body is not valid JSON: " + e.Message);
                }
                if (!(json is JObject obj))
                {
                    throw new ApiException(400, "The request body must be a JSON object.");
                }
                foreach (var prop in obj.Properties())
                {
                    args.Add(prop.Name, prop.Value);
                }
            }
            return args;
        }

        private static string Unescape(string s)
        {
            try
            {
                return Uri.UnescapeDataString(s);
            }
            catch (UriFormatException)
            {
                return s;
            }
        }

        private void Add(string key, JToken value)
        {
            if (!_values.TryGetValue(key, out var list))
            {
                _values[key] = list = new List<JToken>();
            }
            list.Add(value);
        }

        public JToken Token(string name) => _values.TryGetValue(name, out var list) && list.Count > 0 ? list[0] : null;

        public string Str(string name) => J.AsString(Token(name));

        public List<string> All(string name) =>
            _values.TryGetValue(name, out var list) ? list.Select(J.AsString).Where(s => s != null).ToList() : new List<string>();

        public string Required(string name)
        {
            string value = Str(name)?.Trim();
            if (string.IsNullOrEmpty(value))
            {
                throw new ApiException(400, "The field " + name + " is required.");
            }
            return value;
        }

        public bool RequiredBool(string name) =>
            J.AsBool(Token(name)) ?? throw new ApiException(400, "The field " + name + " must be true or false.");

        public double RequiredDouble(string name) =>
            double.TryParse(Required(name).Replace(',', '.'), System.Globalization.NumberStyles.Float, J.Inv, out double d)
                ? d : throw new ApiException(400, "The field " + name + " must be a number.");

        public int RequiredInt(string name) =>
            int.TryParse(Required(name), System.Globalization.NumberStyles.Integer, J.Inv, out int i)
                ? i : throw new ApiException(400, "The field " + name + " must be a whole number.");

        public DateTime RequiredDate(string name)
        {
            string s = Required(name);
            if (DateTime.TryParseExact(s, "yyyy-MM-dd", J.Inv, System.Globalization.DateTimeStyles.None, out DateTime exact)
                || DateTime.TryParse(s, J.Inv, System.Globalization.DateTimeStyles.None, out exact))
            {
                return DateTime.SpecifyKind(exact.Date, DateTimeKind.Utc);
            }
            throw new ApiException(400, "The field " + name + " must be a date (yyyy-MM-dd).");
        }
    }

    // What a route handler gets: the store, the caller (null on anonymous routes without a token) and the
    // customer the X-Spectrum-App header selected.
    public sealed class Call
    {
        public Store Store { get; set; }
        public Args Args { get; set; }
        public JObject User { get; set; }
        public JObject Customer { get; set; }

        public string CustomerId => Customer.Str("Id");

        // A device of the selected customer, by serial number, or 404.
        public JObject Device(string serial)
        {
            var device = Store.DevicesOf(CustomerId).FirstOrDefault(d => J.Same(d.Str("SerialNumber"), serial));
            return device ?? throw new ApiException(404, "No equipment " + serial + " for customer " + Customer.Str("Name") + ".");
        }
    }
}
