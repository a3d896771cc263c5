/*
 * Two URL helpers: one appends an escaped name=value pair to a Uri's query, the other joins path
 * parts with single slashes.
 */
using System;
using System.Linq;

namespace MqUtilsNET
{
    public static class URI
    {
        /// <summary>The URI with name=value added to its query (the value URL-encoded).</summary>
        public static Uri AddParameter(Uri uri, string name, string value)
        {
            var builder = new UriBuilder(uri);
            string pair = Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(value ?? "");
            // UriBuilder.Query is read with its leading '?', which is trimmed before the query is
            // set back; e.g. query "?a=1" plus b and "x y" gives "a=1&b=x%20y".
            string query = builder.Query.TrimStart('?');
            builder.Query = query.Length == 0 ? pair : query + "&" + pair;
            return builder.Uri;
        }

        /// <summary>Joins URL parts with exactly one "/" between them.</summary>
        public static string Combine(params string[] parts)
        {
            // Null and empty parts are skipped; e.g. ("a/", "", "/b/", "c") gives "a/b/c", and
            // only the last part keeps a trailing slash.
            var used = parts.Where(p => !string.IsNullOrEmpty(p)).ToArray();
            return string.Join("/", used.Select((p, i) =>
            {
                if (i > 0)
                {
                    p = p.TrimStart('/');
                }
                return i < used.Length - 1 ? p.TrimEnd('/') : p;
            }));
        }
    }
}
