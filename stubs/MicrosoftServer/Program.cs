// Stand-in for Microsoft Entra ID's client-credentials token endpoint and Microsoft Graph v1.0 (groups,
// members, managers, devices, Intune managed devices): HttpListener on https://localhost, data in memory.
// Usage: MicrosoftServer.exe <port> <data file>. POST /_test/seed is the tests' hook.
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
    static JObject db;
    static readonly Dictionary<string, (string tenant, DateTime exp)> tokens = new Dictionary<string, (string, DateTime)>();
    static Dictionary<string, string> q; static string route, origin, path; static Match m;
    static readonly object gate = new object();

    static void Main(string[] args)
    {
        db = (JObject)Parse(File.ReadAllText(args[1]));
        var listener = new HttpListener();
        listener.Prefixes.Add("https://localhost:" + args[0] + "/");
        listener.Start();
        Console.WriteLine("Microsoft stand-in on https://localhost:" + args[0] + "/");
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
        path = i < 0 ? req.RawUrl : req.RawUrl.Substring(0, i);
        try
        {
            origin = req.Url.GetLeftPart(UriPartial.Authority);
            q = Form(i < 0 ? "" : req.RawUrl.Substring(i + 1));
            string body; using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            result = Route(req.HttpMethod, body, req.Headers["Authorization"]);
        }
        catch (Exception e)
        {
            var r = e as Reply ?? Err(400, "BadRequest", e.Message);
            status = r.Code; result = r.Body;
        }
        var bytes = Encoding.UTF8.GetBytes(result == null ? "" : result.ToString(Formatting.None));
        try
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
        catch (Exception e) { Console.WriteLine("  reply failed: " + e.Message); }
        Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss} {req.HttpMethod} {req.RawUrl} {status}");
    }

    static JToken Route(string verb, string body, string auth)
    {
        route = verb + " " + path;
        if (Is("POST /([^/]+)/oauth2/v2.0/token")) return Token(G(1), Form(body));
        if (Is("POST /_test/seed")) { db = (JObject)Parse(body); tokens.Clear(); return null; }
        if (!path.StartsWith("/v1.0/")) throw NotFound();
        if (auth == null || !auth.StartsWith("Bearer ") || auth.Length == 7)
            throw Err(401, "InvalidAuthenticationToken", "Access token is empty.");
        if (!tokens.TryGetValue(auth.Substring(7), out var tok) || tok.exp < DateTime.UtcNow)
            throw Err(401, "InvalidAuthenticationToken", "Access token validation failure.");
        var t = (JObject)db["tenants"].FirstOrDefault(x => (string)x["id"] == tok.tenant) ?? throw Err(401, "InvalidAuthenticationToken", "Access token validation failure.");
        route = verb + " " + path.Substring(5);
        if (Is("GET /groups")) return Page(Groups(t).Select(g => Strip(g, "members")));
        if (Is("GET /groups/([^/]+)/members")) return Page(Users(t, A(Find(t, "groups", G(1)), "members")));
        if (Is("GET /users/([^/]+)/manager"))
        {
            var u = L(t, "users").FirstOrDefault(x => Same(x["id"], G(1)) || Same(x["userPrincipalName"], G(1)) || Same(x["mail"], G(1)))
                ?? throw Missing(G(1));
            return Users(t, new[] { u["manager"] }).FirstOrDefault() ?? throw Missing("manager");
        }
        if (Is("GET /devices")) return Page(L(t, "devices").Select(d => Strip(d, "registeredOwners", "registeredUsers")));
        if (Is("GET /devices/([^/]+)/(registeredOwners|registeredUsers)")) return Page(Users(t, A(Find(t, "devices", G(1)), G(2))));
        if (Is("GET /deviceManagement/managedDevices"))
        {
            if ((bool?)t["intune"] != true)
                throw Err(403, "Forbidden", "Application is not authorized to perform this operation. Application must have one of the following scopes: DeviceManagementManagedDevices.Read.All");
            return Page(L(t, "managedDevices"));
        }
        throw NotFound();
    }

    // Client credentials of an app of the tenant; the token remembers its tenant.
    static JToken Token(string tenant, Dictionary<string, string> f)
    {
        string V(string k) => f.TryGetValue(k, out var v) ? v : null;
        var t = db["tenants"].FirstOrDefault(x => Same(x["id"], tenant)) ?? throw new Reply(400, AadErr("invalid_request", 90002, $"Tenant '{tenant}' not found."));
        if (V("grant_type") != "client_credentials") throw new Reply(400, AadErr("unsupported_grant_type", 70003, "The app requested an unsupported grant type."));
        if (!L((JObject)t, "apps").Any(a => (string)a["clientId"] == V("client_id") && (string)a["secret"] == V("client_secret")))
            throw new Reply(401, AadErr("invalid_client", 7000215, "Invalid client secret provided."));
        var token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        tokens[token] = ((string)t["id"], DateTime.UtcNow.AddSeconds(3599));
        return new JObject { ["token_type"] = "Bearer", ["expires_in"] = 3599, ["ext_expires_in"] = 3599, ["access_token"] = token };
    }

    static JObject AadErr(string error, int code, string text) =>
        new JObject { ["error"] = error, ["error_description"] = $"AADSTS{code}: {text}", ["error_codes"] = new JArray(code) };

    // The groups, filtered by ?$filter=displayName eq '...' (an OData literal, quotes doubled) when given.
    static IEnumerable<JObject> Groups(JObject t)
    {
        var f = Q("$filter");
        if (f == null) return L(t, "groups");
        var fm = Regex.Match(f, @"^\s*displayName\s+eq\s+'((?:[^']|'')*)'\s*$");
        if (!fm.Success) throw Err(400, "Request_UnsupportedQuery", "Unsupported or invalid query filter clause specified for property 'displayName' of resource 'Group'.");
        return L(t, "groups").Where(g => Same(g["displayName"], fm.Groups[1].Value.Replace("''", "'")));
    }

    // The tenant's users of the given ids, as directory objects: typed, without the stored manager id.
    static IEnumerable<JObject> Users(JObject t, IEnumerable<JToken> ids) =>
        ids.Select(id => L(t, "users").FirstOrDefault(u => (string)u["id"] == (string)id)).Where(u => u != null)
            .Select(u => { var r = new JObject { ["@odata.type"] = "#microsoft.graph.user" }; r.Merge(Strip(u, "manager")); return r; });

    static JObject Find(JObject t, string list, string id) => L(t, list).FirstOrDefault(x => Same(x["id"], id)) ?? throw Missing(id);

    static JObject Strip(JObject o, params string[] keys)
    {
        o = (JObject)o.DeepClone();
        foreach (var k in keys) o.Remove(k);
        return o;
    }

    // One page of ?$top items (default 100; at most the data's "pageSize", else 999) from ?$skiptoken, with an
    // absolute @odata.nextLink when more follow.
    static JObject Page(IEnumerable<JObject> items)
    {
        int n = Math.Max(1, Math.Min(int.Parse(Q("$top") ?? "100"), (int?)db["pageSize"] ?? 999)), start = int.Parse(Q("$skiptoken") ?? "0");
        var all = items.ToList(); var r = new JObject { ["value"] = new JArray(all.Skip(start).Take(n)) };
        if (start + n < all.Count)
            r["@odata.nextLink"] = origin + path + "?" + string.Join("&", q.Where(p => p.Key != "$skiptoken").Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value))
                .Concat(new[] { "$skiptoken=" + (start + n) }));
        return r;
    }

    static JArray A(JObject o, string key) => o[key] as JArray ?? new JArray();

    static IEnumerable<JObject> L(JObject o, string key) => A(o, key).Cast<JObject>();

    static bool Same(JToken a, string b) => string.Equals((string)a, b, StringComparison.OrdinalIgnoreCase);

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

    static Reply Missing(string what) => Err(404, "Request_ResourceNotFound", $"Resource '{what}' does not exist or one of its queried reference-property objects are not present.");

    static Reply NotFound() => Err(404, "NotFound", $"Resource not found for the segment '{path.Split('/').Last()}'.");

    static Reply Err(int code, string error, string message) =>
        new Reply(code, new JObject { ["error"] = new JObject { ["code"] = error, ["message"] = message } });
}
