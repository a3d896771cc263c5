// Stand-in for the record importers' sources: JAMF Pro (/jamf/), OneRoster v1.1 (/oneroster/) and PowerSchool
// (/powerschool/), each with its token endpoint: HttpListener on 127.0.0.1, data in memory.
// Usage: SourcesServer.exe <port> <data file>. POST /_test/seed is the tests' hook.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

class Reply : Exception
{
    public int Code; public JToken Body;
    public Reply(int code, JToken body) { Code = code; Body = body; }
}

static class Program
{
    const string StudentExp = "demographics, addresses, alerts, phones, school_enrollment, ethnicity_race, contact, contact_info, initial_enrollment, schedule_setup, fees, lunch";
    const string StaffExp = "addresses, emails, phones, school_affiliations";
    static JObject db;
    static readonly Dictionary<string, (string source, DateTime exp)> tokens = new Dictionary<string, (string, DateTime)>();
    static Dictionary<string, string> q; static string route; static Match m;
    static readonly object gate = new object();

    static void Main(string[] args)
    {
        db = (JObject)Parse(File.ReadAllText(args[1]));
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        listener.Start();
        Console.WriteLine("Sources stand-in on http://127.0.0.1:" + args[0] + "/");
        while (true)
        {
            var ctx = listener.GetContext();
            ThreadPool.QueueUserWorkItem(_ => { lock (gate) Handle(ctx); });
        }
    }

    static void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request; int status = 200; JToken result;
        int i = req.RawUrl.IndexOf('?');
        // The importers join ServiceURL and their paths with doubled slashes at times: they count as one.
        var path = Regex.Replace(i < 0 ? req.RawUrl : req.RawUrl.Substring(0, i), "/{2,}", "/");
        try
        {
            q = Form(i < 0 ? "" : req.RawUrl.Substring(i + 1));
            string body; using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            result = Route(req.HttpMethod, path, body, req.Headers["Authorization"]);
        }
        catch (Exception e)
        {
            var r = e as Reply ?? new Reply(400, new JObject { ["message"] = e.Message });
            status = r.Code; result = r.Body;
        }
        var bytes = Encoding.UTF8.GetBytes(result == null ? "" : result.ToString(Formatting.None));
        try
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=UTF-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
        catch (Exception e) { Console.WriteLine("  reply failed: " + e.Message); }
        Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss} {req.HttpMethod} {req.RawUrl} {status}");
    }

    static JToken Route(string verb, string path, string body, string auth)
    {
        route = verb + " " + path;
        if (Is("POST /_test/seed")) { db = (JObject)Parse(body); tokens.Clear(); return null; }
        // JAMF Pro API: a bearer token for the Basic credentials of a user.
        if (Is("POST /jamf/api/v1/auth/token"))
        {
            if (Basic(auth, db["jamf"]["users"], "username", "password") == null)
                throw new Reply(401, new JObject { ["httpStatus"] = 401, ["errors"] = new JArray() });
            var exp = DateTime.UtcNow.AddMinutes(20);
            return new JObject { ["token"] = NewToken("jamf", exp), ["expires"] = exp.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'") };
        }
        // OneRoster and PowerSchool: OAuth 2 client credentials, the client sent as Basic credentials.
        if (Is("POST /(oneroster/API|powerschool)/oauth/access_token/?"))
        {
            var src = G(1).Split('/')[0];
            if (Basic(auth, db[src]["clients"], "clientId", "clientSecret") == null)
                throw new Reply(401, new JObject { ["error"] = "invalid_client", ["error_description"] = "Client authentication failed." });
            if (!Form(body).TryGetValue("grant_type", out var g) || g != "client_credentials")
                throw new Reply(400, new JObject { ["error"] = "unsupported_grant_type" });
            int ttl = src == "powerschool" ? 2592000 : 3600;
            return new JObject { ["access_token"] = NewToken(src, DateTime.UtcNow.AddSeconds(ttl)), ["token_type"] = "Bearer",
                ["expires_in"] = src == "powerschool" ? (JToken)ttl.ToString() : ttl };
        }
        var sm = Regex.Match(path, "^/(jamf|oneroster|powerschool)/");
        if (!sm.Success) throw NotFound();
        var s = sm.Groups[1].Value; var data = (JObject)db[s];
        if (auth == null || !auth.StartsWith("Bearer ") || !tokens.TryGetValue(auth.Substring(7), out var tok) || tok.source != s || tok.exp < DateTime.UtcNow)
            throw new Reply(401, s == "jamf" ? new JObject { ["httpStatus"] = 401, ["errors"] = new JArray() }
                : s == "oneroster" ? new JObject { ["imsx_codeMajor"] = "failure", ["imsx_severity"] = "error", ["imsx_description"] = "Unauthorized" }
                : new JObject { ["message"] = "Unauthorized" });
        route = verb + " " + path.Substring(s.Length + 1);
        // JAMF Pro Classic API: computers in their root element, mobile devices as the bare list JAMFDevices parses.
        if (Is("GET /JSSResource/computers")) return new JObject { ["computers"] = Jamf(data, "computers") };
        // The real JAMF Classic API wraps this list in a mobile_devices element, while this stub
        // returns the bare array.
        if (Is("GET /JSSResource/mobiledevices")) return Jamf(data, "mobile_devices");
        // OneRoster v1.1 rostering, in the importer's shapes (orgs.school, users.student, users.staff).
        if (Is("GET /ims/oneroster/v1p1/schools")) return Roster("orgs", "school", L(data, "orgs").Where(o => (string)o["type"] == "school"));
        if (Is("GET /ims/oneroster/v1p1/schools/([^/]+)/(students|teachers)"))
        {
            string id = G(1), role = G(2) == "students" ? "student" : "teacher";
            return Roster("users", role == "student" ? "student" : "staff",
                L(data, "users").Where(u => (string)u["role"] == role && u["orgs"].Any(o => (string)o["sourcedId"] == id)));
        }
        // PowerSchool ws/v1.
        if (Is("GET /ws/v1/district")) return new JObject { ["district"] = data["district"] };
        if (Is("GET /ws/v1/district/school")) return Ps("schools", "school", L(data, "schools"), "school_boundary, full_time_equivalencies, school_fees_setup");
        if (Is("GET /ws/v1/school/([^/]+)/student"))
            return Ps("students", "student", L(data, "students").Where(x => (string)x.SelectToken("school_enrollment.school_id") == G(1)), StudentExp);
        if (Is("GET /ws/v1/school/([^/]+)/staff"))
            return Ps("staffs", "staff", L(data, "staff").Where(x => (string)x.SelectToken("school_affiliations.school_affiliation.school_id") == G(1)), StaffExp);
        if (Is("GET /ws/v1/student/([^/]+)"))
        {
            var st = L(data, "students").FirstOrDefault(x => (string)x["id"] == G(1)) ?? throw NotFound();
            var r = Expand(st, StudentExp);
            var want = Names("extensions");
            var tables = (st.SelectToken("_extension_data._table_extension") as JArray ?? new JArray()).Where(t => want.Contains((string)t["name"])).ToList();
            // One table extension is an object, several an array.
            if (tables.Count > 0) r["_extension_data"] = new JObject { ["_table_extension"] = tables.Count == 1 ? tables[0] : new JArray(tables) };
            return new JObject { ["student"] = r };
        }
        throw NotFound();
    }

    static string NewToken(string source, DateTime exp)
    {
        var t = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        tokens[t] = (source, exp);
        return t;
    }

    // The entry of the list whose id and secret the Basic credentials give (null for none).
    static JToken Basic(string auth, JToken list, string idKey, string secretKey)
    {
        if (auth == null || !auth.StartsWith("Basic ")) return null;
        string s; try { s = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6))); } catch (FormatException) { return null; }
        int i = s.IndexOf(':');
        return i < 0 ? null : list.FirstOrDefault(c => (string)c[idKey] == s.Substring(0, i) && (string)c[secretKey] == s.Substring(i + 1));
    }

    // Page ?page (from 0) of ?page-size items (default 100).
    static JArray Jamf(JObject data, string key)
    {
        int n = Math.Max(1, int.Parse(Q("page-size") ?? "100")), p = Math.Max(0, int.Parse(Q("page") ?? "0"));
        return new JArray(L(data, key).Skip(p * n).Take(n));
    }

    // ?limit items (default 100) from ?offset; past the end an empty list.
    static JObject Roster(string key, string item, IEnumerable<JObject> xs)
    {
        int n = Math.Max(1, int.Parse(Q("limit") ?? "100")), o = Math.Max(0, int.Parse(Q("offset") ?? "0"));
        // OneRoster v1.1 puts the list directly under the collection name, as in orgs holding an
        // array. This stub nests it one level deeper, under the item name.
        return new JObject { [key] = new JObject { [item] = new JArray(xs.Skip(o).Take(n)) } };
    }

    // Filtered by ?q (path==value terms joined by ';'), page ?page (from 1) of ?pagesize (default and at most 100),
    // with the asked ?expansions; past the last page only the container's attributes are left, as PowerSchool does.
    static JObject Ps(string key, string item, IEnumerable<JObject> xs, string exps)
    {
        foreach (var t in (Q("q") ?? "").Split(';').Where(t => t != ""))
        {
            var tm = Regex.Match(t, @"^([\w.]+)==(.*)$");
            if (!tm.Success) throw new Reply(400, new JObject { ["message"] = "Invalid query: " + t });
            xs = xs.Where(x => string.Equals((string)x.SelectToken(tm.Groups[1].Value), tm.Groups[2].Value, StringComparison.OrdinalIgnoreCase));
        }
        int n = Math.Max(1, Math.Min(int.Parse(Q("pagesize") ?? "100"), 100)), p = Math.Max(1, int.Parse(Q("page") ?? "1"));
        var page = xs.Skip((p - 1) * n).Take(n).Select(x => Expand(x, exps)).ToList();
        var r = new JObject { ["@expansions"] = exps };
        if (page.Count > 0) r[item] = new JArray(page);
        return new JObject { [key] = r };
    }

    // A copy without the expansions not asked for and without extension data.
    static JObject Expand(JObject x, string exps)
    {
        x = (JObject)x.DeepClone(); x.Remove("_extension_data");
        foreach (var e in exps.Split(',').Select(e => e.Trim()).Except(Names("expansions"))) x.Remove(e);
        return x;
    }

    static List<string> Names(string k) => (Q(k) ?? "").Split(',').Select(e => e.Trim()).ToList();

    static IEnumerable<JObject> L(JObject o, string key) => (o[key] as JArray ?? new JArray()).Cast<JObject>();

    static string Q(string k) => q.TryGetValue(k, out var v) ? v : null;

    static bool Is(string pattern) => (m = Regex.Match(route, "^" + pattern + "$")).Success;

    static string G(int i) => Uri.UnescapeDataString(m.Groups[i].Value);

    static Dictionary<string, string> Form(string s)
    {
        var d = new Dictionary<string, string>();
        foreach (var p in s.Split('&').Where(p => p != "").Select(p => p.Split(new[] { '=' }, 2)))
            d[Dec(p[0])] = p.Length > 1 ? Dec(p[1]) : "";
        return d;
    }

    static string Dec(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

    static JToken Parse(string s) => JToken.ReadFrom(new JsonTextReader(new StringReader(s)) { DateParseHandling = DateParseHandling.None });

    static Reply NotFound() => new Reply(404, new JObject { ["message"] = "Not Found" });
}
