// Stand-in for Google's Admin SDK Directory API (Chrome OS devices, users, groups, org units,
// customers, domains) and its OAuth token endpoint: HttpListener on 127.0.0.1, data in memory.
// It also serves the admin's consent (code grant), the sign-in keys (certs) and Drive v3 files (list, resumable upload).
// Usage: GoogleServer.exe <port> <data file>. POST /_test/seed, /_test/fail, /_test/consent and /_test/idtoken are the tests' hooks.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.IO.Compression;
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
    public int Code; public JToken Body; public string Text;
    public readonly Dictionary<string, string> Head = new Dictionary<string, string>();
    public Reply(int code, JToken body) { Code = code; Body = body; }
}

static class Program
{
    static JObject db;
    static readonly Dictionary<string, DateTime> tokens = new Dictionary<string, DateTime>();
    static int failCount; static JObject fail;
    static Dictionary<string, string> q; static string route; static Match m;
    static readonly object gate = new object();
    static string origin; static byte[] raw; static NameValueCollection hd;
    // Consent codes (one use, 10 minutes) and the refresh tokens given for them, with client, redirect_uri and scope.
    static readonly Dictionary<string, JObject> grants = new Dictionary<string, JObject>();
    static string refuse; // the error the admin answers every consent with (POST /_test/consent), or null to consent
    static readonly Dictionary<string, (JObject file, MemoryStream data)> uploads = new Dictionary<string, (JObject, MemoryStream)>();
    static readonly RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048);
    static readonly string kid = BitConverter.ToString(SHA1.Create().ComputeHash(rsa.ExportParameters(false).Modulus)).Replace("-", "").ToLowerInvariant();

    static void Main(string[] args)
    {
        db = (JObject)Parse(File.ReadAllText(args[1]));
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        listener.Start();
        Console.WriteLine("Google stand-in on http://127.0.0.1:" + args[0] + "/");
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
        var path = i < 0 ? req.RawUrl : req.RawUrl.Substring(0, i);
        try
        {
            origin = req.Url.GetLeftPart(UriPartial.Authority); hd = req.Headers;
            q = Form(i < 0 ? "" : req.RawUrl.Substring(i + 1));
            Stream s = req.InputStream;
            if (req.Headers["Content-Encoding"] == "gzip") s = new GZipStream(s, CompressionMode.Decompress);
            using (var b = new MemoryStream()) { s.CopyTo(b); raw = b.ToArray(); }
            r = new Reply(200, Route(req.HttpMethod, path, Encoding.UTF8.GetString(raw), req.Headers["Authorization"]));
        }
        catch (Exception e) { r = e as Reply ?? Err(400, "invalid", e.Message); }
        var bytes = Encoding.UTF8.GetBytes(r.Text ?? r.Body?.ToString(Formatting.None) ?? "");
        try
        {
            ctx.Response.StatusCode = r.Code;
            ctx.Response.ContentType = r.Text != null ? "text/plain; charset=UTF-8" : "application/json; charset=UTF-8";
            foreach (var h in r.Head) ctx.Response.Headers[h.Key] = h.Value;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
        catch (Exception e) { Console.WriteLine("  reply failed: " + e.Message); }
        Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss} {req.HttpMethod} {req.RawUrl} {r.Code}");
    }

    static JToken Route(string verb, string path, string body, string auth)
    {
        route = verb + " " + path;
        if (Is("POST /token")) return Token(Form(body));
        // No sign-in or consent page is shown, unlike at Google; the 302 back to redirect_uri is
        // sent at once.
        if (Is("GET /o/oauth2/v2/auth")) throw Consent();
        if (Is("GET /oauth2/v3/certs"))
        {
            var k = rsa.ExportParameters(false);
            throw new Reply(200, new JObject { ["keys"] = new JArray(new JObject { ["kty"] = "RSA", ["alg"] = "RS256", ["use"] = "sig", ["kid"] = kid, ["n"] = B64(k.Modulus), ["e"] = B64(k.Exponent) }) })
                { Head = { ["Cache-Control"] = "public, max-age=21600, must-revalidate, no-transform" } };
        }
        // Seeding also forgets every access token, grant and upload session, so tokens obtained
        // before a seed are answered 401 after it.
        if (Is("POST /_test/seed")) { db = (JObject)Parse(body); tokens.Clear(); grants.Clear(); uploads.Clear(); refuse = null; failCount = 0; return null; }
        if (Is("POST /_test/fail")) { fail = (JObject)Parse(body); failCount = (int)fail["count"]; return null; }
        if (Is("POST /_test/consent")) { refuse = (string)Parse(body)["error"]; return null; }
        if (Is("POST /_test/idtoken")) throw new Reply(200, null) { Text = IdToken((JObject)Parse(body)) };
        if (!Regex.IsMatch(path, "^/(admin|drive|upload)/")) throw Err(404, "notFound", "Not Found");
        // Any unexpired token opens every path: unlike Google, the token's scope is never checked,
        // so no 403 for an insufficient scope is ever returned.
        if (auth == null || !auth.StartsWith("Bearer ") || !tokens.TryGetValue(auth.Substring(7), out var exp) || exp < DateTime.UtcNow)
            throw Err(401, "authError", "Invalid Credentials");
        if (failCount > 0) { failCount--; throw Err((int)fail["status"], (string)fail["reason"], (string)fail["message"]); }
        if (Is("GET /drive/v3/files"))
        {
            // The fields and q parameters are ignored and each file shows only id and name, where
            // Drive's default list also gives kind and mimeType.
            var r = Page("files", L(db, "files").Select(f => new JObject { ["id"] = f["id"], ["name"] = f["name"] }), 100, 1000);
            r["files"] = r["files"] ?? new JArray();
            return r;
        }
        // A resumable upload: the metadata first, answered with the session URL its content is PUT to.
        if (Is("POST /upload/drive/v3/files"))
        {
            // Only resumable uploads are accepted; the media and multipart uploads Drive also
            // takes are answered 400 here.
            if (Q("uploadType") != "resumable") throw Err(400, "badRequest", "Unsupported uploadType: " + Q("uploadType"));
            var f = new JObject { ["kind"] = "drive#file", ["id"] = "1" + NewId().Substring(0, 32) };
            f.Merge(body.Trim() == "" ? new JObject() : Parse(body));
            f["mimeType"] = f["mimeType"] ?? hd["X-Upload-Content-Type"] ?? "application/octet-stream";
            var id = NewId();
            uploads[id] = (f, new MemoryStream());
            throw new Reply(200, null) { Head = { ["Location"] = origin + path + "?uploadType=resumable&upload_id=" + id } };
        }
        if (Is("PUT /upload/drive/v3/files")) return Chunk();
        route = verb + " " + Regex.Replace(path, "^/admin/directory/v1/", "/");
        if (Is("GET /customer/([^/]+)/devices/chromeos")) return Devices(Customer(G(1)));
        if (Is("POST /customer/([^/]+)/devices/chromeos/moveDevicesToOu")) return Move(Customer(G(1)), body);
        if (Is("PUT /customer/([^/]+)/devices/chromeos/([^/]+)"))
        {
            var d = Device(Customer(G(1)), G(2));
            foreach (var p in ((JObject)Parse(body)).Properties().Where(p => new[] { "annotatedAssetId", "annotatedLocation", "annotatedUser", "notes" }.Contains(p.Name))) d[p.Name] = p.Value;
            return d;
        }
        if (Is("POST /customer/([^/]+)/devices/chromeos/([^/]+)/action"))
        {
            var d = Device(Customer(G(1)), G(2)); var a = (string)((JObject)Parse(body))["action"];
            // A deprovision is accepted without the deprovisionReason Google requires. Google's
            // pre_provisioned_disable and pre_provisioned_reenable actions fall to the 400 branch.
            d["status"] = a == "disable" ? "DISABLED" : a == "reenable" ? "ACTIVE" : a == "deprovision" ? "DEPROVISIONED" : throw Err(400, "invalid", "Invalid action: " + a);
            return null;
        }
        if (Is("GET /customers/([^/]+)"))
        {
            var c = Customer(G(1));
            return new JObject { ["id"] = c["id"], ["customerDomain"] = c["customerDomain"], ["postalAddress"] = c["postalAddress"] };
        }
        if (Is("GET /customer/([^/]+)/domains")) return new JObject { ["domains"] = Customer(G(1))["domains"] ?? new JArray() };
        if (Is("GET /groups")) return Groups();
        if (Is("GET /groups/([^/]+)/members")) return Page("members", L(Find("groups", "email", G(1)), "members"), 200, 200);
        if (Is("GET /customer/([^/]+)/orgunits/(.+)")) return FindOu(Customer(G(1)), G(2)) ?? throw Err(404, "notFound", "Org unit not found");
        if (Is("GET /customer/([^/]+)/orgunits")) return OrgUnits(Customer(G(1)));
        if (Is("GET /users")) return Users();
        if (Is("PUT /users/([^/]+)"))
        {
            var u = Find("users", "primaryEmail", G(1));
            foreach (var p in ((JObject)Parse(body)).Properties()) if (p.Value.Type != JTokenType.Null) u[p.Name] = p.Value;
            return u;
        }
        throw Err(404, "notFound", "Not Found");
    }

    // A refresh token (the client's configured one, or one given for a code) or a consent code of the client.
    static JToken Token(Dictionary<string, string> f)
    {
        string V(string k) => f.TryGetValue(k, out var v) ? v : null;
        var c = db["clients"].FirstOrDefault(x => (string)x["clientId"] == V("client_id") && (string)x["clientSecret"] == V("client_secret"));
        if (c == null) throw new Reply(400, new JObject { ["error"] = "invalid_client" });
        bool code = V("grant_type") == "authorization_code";
        var key = V(code ? "code" : "refresh_token") ?? "";
        var g = grants.TryGetValue(key, out var x) && (string)x["client"] == V("client_id") && (string)x["kind"] == (code ? "code" : "refresh") ? x : null;
        if (code)
        {
            grants.Remove(key);
            if (g == null || (DateTime)g["exp"] < DateTime.UtcNow) throw new Reply(400, new JObject { ["error"] = "invalid_grant", ["error_description"] = "Bad Request" });
            if ((string)g["redirect"] != V("redirect_uri")) throw new Reply(400, new JObject { ["error"] = "redirect_uri_mismatch", ["error_description"] = "Bad Request" });
        }
        else if (V("grant_type") != "refresh_token" || (string)c["refreshToken"] != key && g == null) throw new Reply(400, new JObject { ["error"] = "invalid_grant" });
        var t = "ya29." + Guid.NewGuid().ToString("N");
        tokens[t] = DateTime.UtcNow.AddSeconds(3600);
        var r = new JObject { ["access_token"] = t, ["expires_in"] = code ? 3599 : 3600 };
        if (code) grants[(string)(r["refresh_token"] = "1//0" + NewId())] = new JObject { ["kind"] = "refresh", ["client"] = g["client"], ["scope"] = g["scope"] };
        // Only a token backed by a grant gets a scope field; a refresh with the client's
        // configured refresh token gets none, whereas Google's token responses name the granted
        // scope.
        if (g != null) r["scope"] = g["scope"];
        r["token_type"] = "Bearer";
        return r;
    }

    // The admin's answer to the consent screen: a redirect to redirect_uri with a code (or the refusal set by /_test/consent).
    static Reply Consent()
    {
        string client = Q("client_id"), uri = Q("redirect_uri"), code = refuse == null ? "4/0" + NewId() : null;
        if (!db["clients"].Any(c => (string)c["clientId"] == client)) throw new Reply(400, new JObject { ["error"] = "invalid_client" });
        if (uri == null || Q("response_type") != "code") throw new Reply(400, new JObject { ["error"] = "invalid_request" });
        if (code != null) grants[code] = new JObject { ["kind"] = "code", ["client"] = client, ["redirect"] = uri, ["scope"] = Q("scope") ?? "", ["exp"] = DateTime.UtcNow.AddMinutes(10) };
        var p = code == null ? new[] { ("error", refuse), ("state", Q("state")) } : new[] { ("code", code), ("state", Q("state")), ("scope", Q("scope")) };
        return new Reply(302, null) { Head = { ["Location"] = uri + (uri.Contains("?") ? "&" : "?")
            + string.Join("&", p.Where(v => v.Item2 != null).Select(v => v.Item1 + "=" + Uri.EscapeDataString(v.Item2))) } };
    }

    // An RS256 ID token from Google's issuer, issued now and valid an hour, with the given claims.
    static string IdToken(JObject claims)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var c = new JObject { ["iss"] = "https://accounts.google.com", ["iat"] = now, ["exp"] = now + 3600 };
        c.Merge(claims);
        // Signed with this process's own key, not Google's, so only a verifier that fetches this
        // server's /oauth2/v3/certs accepts the token, even though iss reads as Google's issuer.
        var s = Json(new JObject { ["alg"] = "RS256", ["typ"] = "JWT", ["kid"] = kid }) + "." + Json(c);
        return s + "." + B64(rsa.SignData(Encoding.ASCII.GetBytes(s), "SHA256"));
    }

    // Content PUT to an upload session ("Content-Range: bytes a-b/total", "bytes */total", or none for all of it):
    // 308 with the Range held while bytes are missing, then the stored file.
    static JToken Chunk()
    {
        if (!uploads.TryGetValue(Q("upload_id") ?? "", out var u)) throw Err(404, "notFound", "Upload session not found");
        long start = 0, total = raw.Length;
        if (hd["Content-Range"] != null)
        {
            var cr = Regex.Match(hd["Content-Range"], @"^bytes (?:(\d+)-\d+|\*)/(\d+|\*)$");
            if (!cr.Success) throw Err(400, "badRequest", "Invalid Content-Range: " + hd["Content-Range"]);
            start = cr.Groups[1].Success ? long.Parse(cr.Groups[1].Value) : u.data.Length;
            total = cr.Groups[2].Value == "*" ? -1 : long.Parse(cr.Groups[2].Value);
        }
        if (start > u.data.Length) throw Err(400, "badRequest", "Content-Range starts after byte " + u.data.Length);
        u.data.SetLength(start); u.data.Position = start; u.data.Write(raw, 0, raw.Length);
        if (u.data.Length != total)
        {
            var r = new Reply(308, null);
            if (u.data.Length > 0) r.Head["Range"] = "bytes=0-" + (u.data.Length - 1);
            throw r;
        }
        uploads.Remove(Q("upload_id"));
        u.file["size"] = total.ToString();
        (db["files"] as JArray ?? (JArray)(db["files"] = new JArray())).Add(u.file);
        return u.file;
    }

    static JToken Devices(JObject c)
    {
        var ds = L(c, "devices");
        if (Q("orgUnitPath") != null && OuPath(c, Q("orgUnitPath")) == null) throw Err(400, "invalid", "Invalid Input: INVALID_OU_ID");
        if (Q("orgUnitPath") != null) ds = ds.Where(d => Under((string)d["orgUnitPath"], Q("orgUnitPath"), Q("includeChildOrgunits") == "true"));
        // Only sync:, register: and id: are understood. Any other term, prefix and all, must occur
        // in some string field of the device, so user:alice matches only a field holding that
        // whole text. Google's device query knows prefixes such as user:, location: and asset_id:.
        foreach (var t in Terms())
        {
            int i = t.IndexOf(':'); var k = i < 0 ? "" : t.Substring(0, i).ToLowerInvariant(); var v = t.Substring(i + 1);
            if (k == "sync" || k == "register") ds = ds.Where(d => InRange((string)d[k == "sync" ? "lastSync" : "lastEnrollmentTime"], v));
            else if (k == "id") ds = ds.Where(d => Same(d["serialNumber"], v));
            else ds = ds.Where(d => d.Properties().Any(p => p.Value.Type == JTokenType.String && ((string)p.Value).IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0));
        }
        ds = Sort(ds, d => (string)d[Q("orderBy")]);
        if (Q("projection")?.ToUpperInvariant() == "BASIC")
            ds = ds.Select(d => { d = (JObject)d.DeepClone(); d.Remove("activeTimeRanges"); d.Remove("recentUsers"); d.Remove("lastKnownNetwork"); return d; });
        return Page("chromeosdevices", ds, 100, 300);
    }

    static JObject Device(JObject c, string id) => L(c, "devices").FirstOrDefault(d => (string)d["deviceId"] == id) ?? throw Err(404, "notFound", "Resource Not Found: " + id);

    static JToken Move(JObject c, string body)
    {
        var ou = OuPath(c, Q("orgUnitPath")) ?? throw Err(400, "invalid", "Invalid Input: orgUnitPath");
        var ds = ((JObject)Parse(body))["deviceIds"].Select(id => L(c, "devices").FirstOrDefault(d => (string)d["deviceId"] == (string)id)
            ?? throw Err(404, "notFound", "Resource Not Found: " + id)).ToList();
        foreach (var d in ds) d["orgUnitPath"] = ou;
        return null;
    }

    static JToken Groups()
    {
        var gs = L(Scope(), "groups");
        if (Q("domain") != null) gs = gs.Where(g => ((string)g["email"]).EndsWith("@" + Q("domain"), StringComparison.OrdinalIgnoreCase));
        if (Q("userKey") != null) gs = gs.Where(g => L(g, "members").Any(x => Same(x["id"], Q("userKey")) || Same(x["email"], Q("userKey"))));
        foreach (var t in Terms())
        {
            var kv = t.Split(new[] { '=' }, 2);
            if (kv.Length < 2 || kv[0] != "name" && kv[0] != "email") throw Err(400, "invalid", "Invalid Input: " + t);
            gs = gs.Where(g => Same(g[kv[0]], kv[1]));
        }
        return Page("groups", gs.Select(g => new JObject { ["id"] = g["id"], ["name"] = g["name"], ["email"] = g["email"] }), 200, 200);
    }

    static JToken OrgUnits(JObject c)
    {
        var root = OuPath(c, Q("orgUnitPath") ?? "/") ?? throw Err(404, "notFound", "Org unit not found");
        var type = Q("type") ?? "all";
        var ous = L(c, "orgunits").Where(o => type == "children" ? Ou((string)o["parentOrgUnitPath"]) == root
            : Under((string)o["orgUnitPath"], root, true) && (type == "allIncludingParent" || Ou((string)o["orgUnitPath"]) != root));
        return new JObject { ["organizationUnits"] = new JArray(ous) };
    }

    static JToken Users()
    {
        var us = L(Scope(), "users");
        if (Q("domain") != null) us = us.Where(u => ((string)u["primaryEmail"]).EndsWith("@" + Q("domain"), StringComparison.OrdinalIgnoreCase));
        // Only isArchived=, isSuspended=, orgUnitPath= and email= are accepted, each with an
        // equals sign; any other term gets 400. Google's user search also accepts forms such as
        // email:, givenName: and familyName:.
        foreach (var t in Terms())
        {
            var kv = t.Split(new[] { '=' }, 2); var k = kv[0]; var v = kv.Length > 1 ? kv[1] : null;
            if (v != null && (k == "isArchived" || k == "isSuspended"))
            {
                var f = k == "isArchived" ? "archived" : "suspended"; var b = bool.Parse(v);
                us = us.Where(u => ((bool?)u[f] ?? false) == b);
            }
            else if (v != null && k == "orgUnitPath") us = us.Where(u => Under((string)u["orgUnitPath"], v, true));
            else if (v != null && k == "email") us = us.Where(u => Same(u["primaryEmail"], v));
            else throw Err(400, "invalid", "Invalid Input: " + t);
        }
        var ob = Q("orderBy");
        us = Sort(us, u => (string)(ob == "email" ? u["primaryEmail"] : u["name"]?[ob]));
        return Page("users", us, 100, 500);
    }

    // The customer of ?customer, or the one owning ?domain; one of them is required.
    static JObject Scope()
    {
        if (Q("customer") != null) return Customer(Q("customer"));
        if (Q("domain") == null) throw Err(400, "invalid", "Bad Request: customer or domain required");
        return (JObject)db["customers"].FirstOrDefault(c => Same(c["customerDomain"], Q("domain")) || c["domains"].Any(d => Same(d["domainName"], Q("domain"))))
            ?? throw Err(404, "notFound", "Domain not found");
    }

    /// <summary>
    /// my_customer means the first seeded customer, not the caller's own as at Google, because
    /// tokens here are kept with an expiry only and carry no user.
    /// </summary>
    static JObject Customer(string id) =>
        (JObject)(id == "my_customer" ? db["customers"].FirstOrDefault() : db["customers"].FirstOrDefault(c => (string)c["id"] == id))
        ?? throw Err(404, "notFound", "Resource Not Found: " + id);

    static JObject Find(string list, string email, string key) =>
        db["customers"].SelectMany(c => L((JObject)c, list)).FirstOrDefault(x => (string)x["id"] == key || Same(x[email], key))
        ?? throw Err(404, "notFound", "Resource Not Found: " + key);

    static JObject FindOu(JObject c, string key) =>
        L(c, "orgunits").FirstOrDefault(o => (string)o["orgUnitId"] == key || "id:" + o["orgUnitId"] == key || Ou((string)o["orgUnitPath"]) == Ou(key));

    static string OuPath(JObject c, string p) => p == null ? null : Ou(p) == "/" ? "/" : (string)FindOu(c, p)?["orgUnitPath"];

    static string Ou(string p) => "/" + (p ?? "").Trim('/');

    static bool Under(string p, string ou, bool sub)
    {
        p = Ou(p); ou = Ou(ou);
        return p == ou || sub && (ou == "/" || p.StartsWith(ou + "/"));
    }

    static bool InRange(string s, string range)
    {
        if (s == null) return false;
        var b = range.Split(new[] { ".." }, StringSplitOptions.None); var t = Time(s);
        return (b[0] == "" || Time(b[0]) <= t) && (b.Length < 2 || b[1] == "" || t <= Time(b[1]));
    }

    static DateTime Time(string s) => DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    static IEnumerable<JObject> Sort(IEnumerable<JObject> xs, Func<JObject, string> key) =>
        Q("orderBy") == null ? xs : Q("sortOrder")?.ToUpperInvariant() == "DESCENDING"
            ? xs.OrderByDescending(key, StringComparer.OrdinalIgnoreCase) : xs.OrderBy(key, StringComparer.OrdinalIgnoreCase);

    // One page of a list: the key is left out when the page is empty, nextPageToken when nothing follows.
    static JObject Page(string key, IEnumerable<JToken> items, int def, int max)
    {
        // Page tokens are plain offsets, unlike Google's opaque ones: with 250 items and
        // maxResults 100, the first page gives nextPageToken 100, the second 200, and the third
        // none. A pageToken that is not a number fails int.Parse and is answered 400 invalid.
        int n = Math.Max(1, Math.Min(int.Parse(Q("maxResults") ?? Q("pageSize") ?? def.ToString()), max)), start = int.Parse(Q("pageToken") ?? "0");
        var all = items.ToList(); var r = new JObject();
        if (start < all.Count) r[key] = new JArray(all.Skip(start).Take(n));
        if (start + n < all.Count) r["nextPageToken"] = (start + n).ToString();
        return r;
    }

    // The space-separated terms of ?query; quoted values may hold spaces, and lose their quotes.
    static IEnumerable<string> Terms() =>
        Regex.Matches(Q("query") ?? "", @"(?:'[^']*'|""[^""]*""|\S)+").Cast<Match>().Select(x => x.Value.Replace("'", "").Replace("\"", "")).ToList();

    static IEnumerable<JObject> L(JObject o, string key) => (o[key] as JArray ?? new JArray()).Cast<JObject>();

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

    static string Json(JObject o) => B64(Encoding.UTF8.GetBytes(o.ToString(Formatting.None)));

    static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    static string NewId() => Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");

    static string Dec(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

    static JToken Parse(string s) => JToken.ReadFrom(new JsonTextReader(new StringReader(s)) { DateParseHandling = DateParseHandling.None });

    static Reply Err(int code, string reason, string message) => new Reply(code, new JObject
    {
        ["error"] = new JObject
        {
            ["code"] = code, ["message"] = message,
            ["errors"] = new JArray(new JObject { ["message"] = message, ["domain"] = "global", ["reason"] = reason })
        }
    });
}
