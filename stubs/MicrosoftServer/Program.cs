// Stand-in for Microsoft Entra ID's client-credentials token endpoint and Microsoft Graph v1.0 (groups,
// members, managers, devices, Intune managed devices): HttpListener on https://localhost, data in memory.
// It also serves the sign-in endpoints (OpenID Connect metadata, keys, authorize, code and refresh grants).
// Usage: MicrosoftServer.exe <port> <data file>. POST /_test/seed and /_test/signin are the tests' hooks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

class Reply : Exception
{
    public int Code; public JToken Body; public string Type, Text, Location;
    public Reply(int code, JToken body) { Code = code; Body = body; }
}

static class Program
{
    static JObject db;
    static readonly Dictionary<string, (string tenant, DateTime exp)> tokens = new Dictionary<string, (string, DateTime)>();
    static Dictionary<string, string> q; static string route, origin, path; static Match m;
    static readonly object gate = new object();
    // Codes and refresh tokens given out at sign-in, with their client, tenant, scope and user.
    static readonly Dictionary<string, JObject> grants = new Dictionary<string, JObject>();
    static JObject signIn; // the user who consents at /authorize (or {"error": ...} to refuse)
    static readonly RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048);
    static readonly string kid = B64(SHA1.Create().ComputeHash(rsa.ExportParameters(false).Modulus));

    static void Main(string[] args)
    {
        db = (JObject)Parse(File.ReadAllText(args[1])); signIn = db["signIn"] as JObject;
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
        var req = ctx.Request; Reply r;
        int i = req.RawUrl.IndexOf('?');
        path = i < 0 ? req.RawUrl : req.RawUrl.Substring(0, i);
        try
        {
            origin = req.Url.GetLeftPart(UriPartial.Authority);
            q = Form(i < 0 ? "" : req.RawUrl.Substring(i + 1));
            string body; using (var sr = new StreamReader(req.InputStream, Encoding.UTF8)) body = sr.ReadToEnd();
            r = new Reply(200, Route(req.HttpMethod, body, req.Headers["Authorization"]));
        }
        catch (Exception e) { r = e as Reply ?? Err(400, "BadRequest", e.Message); }
        var bytes = Encoding.UTF8.GetBytes(r.Text ?? r.Body?.ToString(Formatting.None) ?? "");
        try
        {
            ctx.Response.StatusCode = r.Code;
            ctx.Response.ContentType = r.Type ?? "application/json; charset=utf-8";
            if (r.Location != null) ctx.Response.RedirectLocation = r.Location;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
        catch (Exception e) { Console.WriteLine("  reply failed: " + e.Message); }
        Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss} {req.HttpMethod} {req.RawUrl} {r.Code}");
    }

    static JToken Route(string verb, string body, string auth)
    {
        route = verb + " " + path;
        if (Is("POST /([^/]+)/oauth2/v2.0/token")) return Token(Tenant(G(1)), Form(body));
        if (Is("GET /([^/]+)/oauth2/v2.0/authorize")) throw Authorize(Tenant(G(1)));
        if (Is("GET /([^/]+)/v2.0/.well-known/openid-configuration"))
        {
            var b = origin + "/" + (string)Tenant(G(1))["id"];
            return new JObject
            {
                ["issuer"] = b + "/v2.0", ["authorization_endpoint"] = b + "/oauth2/v2.0/authorize", ["token_endpoint"] = b + "/oauth2/v2.0/token",
                ["end_session_endpoint"] = b + "/oauth2/v2.0/logout", ["jwks_uri"] = origin + "/discovery/v2.0/keys",
                ["response_modes_supported"] = new JArray("query", "fragment", "form_post"),
                ["response_types_supported"] = new JArray("code", "id_token", "code id_token", "token id_token"),
                ["subject_types_supported"] = new JArray("pairwise"), ["id_token_signing_alg_values_supported"] = new JArray("RS256"),
                ["scopes_supported"] = new JArray("openid", "profile", "email", "offline_access"),
                ["token_endpoint_auth_methods_supported"] = new JArray("client_secret_post")
            };
        }
        if (Is("GET /discovery/v2.0/keys"))
        {
            var k = rsa.ExportParameters(false);
            return new JObject { ["keys"] = new JArray(new JObject { ["kty"] = "RSA", ["use"] = "sig", ["kid"] = kid, ["n"] = B64(k.Modulus), ["e"] = B64(k.Exponent) }) };
        }
        // Each key carries only kty, use, kid, n and e. Entra ID's key set also carries the
        // signing certificate (x5c) and its thumbprint (x5t), so a client that checks certificates
        // finds none here.
        if (Is("POST /_test/seed")) { db = (JObject)Parse(body); tokens.Clear(); grants.Clear(); signIn = db["signIn"] as JObject; return null; }
        if (Is("POST /_test/signin")) { signIn = (JObject)Parse(body); return null; }
        if (!path.StartsWith("/v1.0/")) throw NotFound();
        if (auth == null || !auth.StartsWith("Bearer ") || auth.Length == 7)
            throw Err(401, "InvalidAuthenticationToken", "Access token is empty.");
        // Any unexpired token of the tenant reaches every v1.0 route. Unlike Graph, no application
        // permission is checked; only the Intune route is refused, and that is decided by the
        // tenant's intune flag, not by the token.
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

    static JObject Tenant(string id) =>
        (JObject)db["tenants"].FirstOrDefault(x => Same(x["id"], id)) ?? throw new Reply(400, AadErr("invalid_request", 90002, $"Tenant '{id}' not found."));

    // Client credentials of an app of the tenant, or its sign-in code or refresh token; the access token remembers its tenant.
    static JToken Token(JObject t, Dictionary<string, string> f)
    {
        string V(string k) => f.TryGetValue(k, out var v) ? v : null;
        var kind = V("grant_type") == "authorization_code" ? "code" : V("grant_type");
        if (kind != "client_credentials" && kind != "code" && kind != "refresh_token")
            throw new Reply(400, AadErr("unsupported_grant_type", 70003, "The app requested an unsupported grant type."));
        // A matching client secret is required for every grant, including code and refresh grants.
        // Entra ID lets public clients redeem those without a secret.
        if (!L(t, "apps").Any(a => (string)a["clientId"] == V("client_id") && (string)a["secret"] == V("client_secret")))
            throw new Reply(401, AadErr("invalid_client", 7000215, "Invalid client secret provided."));
        var token = NewId();
        // Access tokens here are random opaque strings looked up in tokens, not the signed JWTs
        // Entra ID issues, so a client cannot read claims or expiry from them.
        tokens[token] = ((string)t["id"], DateTime.UtcNow.AddSeconds(3599));
        var r = new JObject { ["token_type"] = "Bearer", ["expires_in"] = 3599, ["ext_expires_in"] = 3599, ["access_token"] = token };
        if (kind == "client_credentials") return r;
        Reply Bad(int code, string text) => new Reply(400, AadErr("invalid_grant", code, text));
        if (!grants.TryGetValue(V(kind) ?? "", out var g) || (string)g["kind"] != kind || (string)g["tenant"] != (string)t["id"])
            throw Bad(9002313, "Invalid request. Request is malformed or invalid.");
        if ((string)g["client"] != V("client_id")) throw Bad(700005, "Provided grant is intended to use against another client, thus rejected.");
        if (kind == "code")
        {
            if ((bool)g["used"]) throw Bad(54005, "OAuth2 Authorization code was already redeemed, please retry with a new valid code or use an existing refresh token.");
            if ((DateTime)g["exp"] < DateTime.UtcNow) throw Bad(70008, "The provided authorization code or refresh token has expired due to inactivity.");
            // A code_challenge sent to authorize is never stored and code_verifier is never
            // checked. Entra ID rejects a code whose verifier does not match its challenge.
            if ((string)g["redirect"] != V("redirect_uri")) throw Bad(500112, $"The reply address '{V("redirect_uri")}' does not match the reply address '{g["redirect"]}' provided when requesting Authorization code.");
            g["used"] = true;
        }
        var refresh = NewId();
        grants[refresh] = new JObject { ["kind"] = "refresh_token", ["client"] = g["client"], ["tenant"] = g["tenant"], ["scope"] = g["scope"], ["user"] = g["user"] };
        r["scope"] = g["scope"]; r["refresh_token"] = refresh;
        r["id_token"] = IdToken(t, (string)g["client"], (JObject)g["user"], kind == "code" ? (string)g["nonce"] : null);
        return r;
    }

    // The configured user's answer to the app's sign-in request: a redirect (or, for form_post, a self-posting
    // form) to redirect_uri with a code and/or id_token (and, for "token", an access token), or the refusal.
    static Reply Authorize(JObject t)
    {
        string client = Q("client_id"), uri = Q("redirect_uri"), state = Q("state");
        var types = (Q("response_type") ?? "").Split(' ');
        if (!L(t, "apps").Any(a => (string)a["clientId"] == client))
            throw new Reply(400, AadErr("invalid_client", 700016, $"Application with identifier '{client}' was not found in the directory '{t["name"] ?? t["id"]}'."));
        if (uri == null || !types.Contains("code") && !types.Contains("id_token"))
            throw new Reply(400, AadErr("invalid_request", 900144, "The request must contain a 'redirect_uri' and a 'response_type' of code and/or id_token."));
        var user = (JObject)signIn?.DeepClone() ?? new JObject { ["error"] = "access_denied" };
        var p = new List<KeyValuePair<string, string>>();
        void Add(string k, string v) { if (v != null) p.Add(new KeyValuePair<string, string>(k, v)); }
        if (user["error"] != null)
        {
            Add("error", (string)user["error"]);
            Add("error_description", (string)user["error_description"] ?? "AADSTS65004: User declined to consent to access the app.");
        }
        else
        {
            if (types.Contains("code"))
            {
                Add("code", NewId());
                grants[p[0].Value] = new JObject { ["kind"] = "code", ["client"] = client, ["redirect"] = uri, ["tenant"] = t["id"], ["scope"] = Q("scope") ?? "openid profile",
                    ["user"] = user, ["nonce"] = Q("nonce"), ["used"] = false, ["exp"] = DateTime.UtcNow.AddMinutes(10) };
            }
            if (types.Contains("id_token")) Add("id_token", IdToken(t, client, user, Q("nonce")));
            if (types.Contains("token"))
            {
                Add("access_token", NewId()); Add("token_type", "Bearer"); Add("expires_in", "3599");
                tokens[p.Last(x => x.Key == "access_token").Value] = ((string)t["id"], DateTime.UtcNow.AddSeconds(3599));
            }
        }
        Add("state", state);
        var mode = Q("response_mode") ?? (types.Contains("id_token") || types.Contains("token") ? "fragment" : "query");
        if (mode == "form_post")
            return new Reply(200, null)
            {
                Type = "text/html; charset=utf-8",
                Text = $"<html><head><title>Working...</title></head><body><form method=\"post\" name=\"hiddenform\" action=\"{WebUtility.HtmlEncode(uri)}\">"
                    + string.Concat(p.Select(x => $"<input type=\"hidden\" name=\"{x.Key}\" value=\"{WebUtility.HtmlEncode(x.Value)}\"/>"))
                    + "<noscript><p>Script is disabled. Click Submit to continue.</p><input type=\"submit\" value=\"Submit\"/></noscript></form>"
                    + "<script>document.forms[0].submit();</script></body></html>"
            };
        return new Reply(302, null) { Location = uri + (mode == "fragment" ? "#" : uri.Contains("?") ? "&" : "?") + string.Join("&", p.Select(x => x.Key + "=" + Uri.EscapeDataString(x.Value))) };
    }

    // An RS256 id_token for the app from the tenant's issuer: standard claims plus every member of the user object.
    static string IdToken(JObject t, string client, JObject user, string nonce)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var c = new JObject { ["aud"] = client, ["iss"] = origin + "/" + t["id"] + "/v2.0", ["iat"] = now, ["nbf"] = now, ["exp"] = now + 3600 };
        if (nonce != null) c["nonce"] = nonce;
        c["tid"] = t["id"]; c["sub"] = user["oid"] ?? user["preferred_username"]; c["ver"] = "2.0";
        c.Merge(user);
        var s = Json(new JObject { ["typ"] = "JWT", ["alg"] = "RS256", ["kid"] = kid }) + "." + Json(c);
        return s + "." + B64(rsa.SignData(Encoding.ASCII.GetBytes(s), "SHA256"));
    }

    static string Json(JObject o) => B64(Encoding.UTF8.GetBytes(o.ToString(Formatting.None)));

    static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    static string NewId() => Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");

    static JObject AadErr(string error, int code, string text) =>
        new JObject { ["error"] = error, ["error_description"] = $"AADSTS{code}: {text}", ["error_codes"] = new JArray(code) };

    // The groups, filtered by ?$filter=displayName eq '...' (an OData literal, quotes doubled) when given.
    static IEnumerable<JObject> Groups(JObject t)
    {
        var f = Q("$filter");
        if (f == null) return L(t, "groups");
        // Only a single displayName eq condition is understood. Graph's other $filter forms, such
        // as and, or, startswith or other properties, get a 400 here.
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
        // $skiptoken is a plain item offset here, unlike Graph's opaque token; a non-integer
        // value, as with $top, throws FormatException and Handle answers 400. Example: with 250
        // items, $top=100 and no skiptoken, the page holds items 0 to 99 and its nextLink carries
        // $skiptoken=100.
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
