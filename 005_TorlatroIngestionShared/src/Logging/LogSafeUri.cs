using System;
using System.Text;

namespace Torlatro.Ingestion.Shared.Logging
{
    /// <summary>
    /// Renders a request target for a log line with the sensitive parts removed: the fragment is
    /// dropped, userinfo in the authority is stripped, and every query parameter value is replaced
    /// by the mask while the parameter names are kept.
    /// </summary>
    public static class LogSafeUri
    {
        private const string NoUri = "(no uri)";

        /// <summary>
        /// Renders a request URI with the sensitive parts removed. An absolute URI keeps its scheme,
        /// host, port and path; a relative URI is rendered from its original text.
        /// </summary>
        public static string Describe(Uri uri)
        {
            if (uri is null)
            {
                return NoUri;
            }

            if (!uri.IsAbsoluteUri)
            {
                return DescribeRelative(uri.OriginalString);
            }

            // Userinfo, query and fragment are left out of the components; the query is appended
            // masked.
            return uri.GetComponents(
                       UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.Path,
                       UriFormat.UriEscaped)
                   + MaskQuery(uri.Query.TrimStart('?'));
        }

        /// <summary>
        /// Renders a stored source URL - relative or absolute - safe to embed in a log line: the
        /// fragment is dropped, userinfo is stripped and every query parameter value is masked.
        /// </summary>
        public static string Describe(string url)
        {
            if (url is null)
            {
                return NoUri;
            }

            // Only text with a scheme separator that is not rooted at '/' is parsed as absolute;
            // file URIs and failed parses fall back to textual handling.
            if (url.Length > 0 && url[0] != '/'
                               && url.Contains("://", StringComparison.Ordinal)
                               && Uri.TryCreate(url, UriKind.Absolute, out var uri)
                               && !uri.IsFile)
            {
                return Describe(uri);
            }

            return DescribeRelative(url);
        }

        private static string DescribeRelative(string value)
        {
            // The fragment is cut before the query is searched, so a '?' inside the fragment is
            // never treated as a query.
            var fragment = value.IndexOf('#');
            if (fragment >= 0)
            {
                value = value[..fragment];
            }

            var query = value.IndexOf('?');
            return query < 0
                ? StripUserInfo(value)
                : StripUserInfo(value[..query]) + MaskQuery(value[(query + 1)..]);
        }

        /// <summary>
        /// Removes the userinfo (<c>user:pass@</c>) from a <c>scheme://authority</c> prefix. The path
        /// is kept.
        /// </summary>
        private static string StripUserInfo(string path)
        {
            var scheme = path.IndexOf("://", StringComparison.Ordinal);
            if (scheme < 0)
            {
                return path;
            }

            var authorityStart = scheme + 3;
            // The authority ends at the first '/' after "://", or at the end of the string when
            // there is no path.
            var authorityEnd = path.IndexOf('/', authorityStart);
            if (authorityEnd < 0)
            {
                authorityEnd = path.Length;
            }

            var at = path[authorityStart..authorityEnd].LastIndexOf('@');
            return at < 0 ? path : path[..authorityStart] + path[(authorityStart + at + 1)..];
        }

        private static string MaskQuery(string query)
        {
            if (query.Length == 0)
            {
                return string.Empty;
            }

            // Keep the parameter names but mask every value unconditionally.
            var sb = new StringBuilder("?");
            var first = true;
            foreach (var pair in query.Split('&'))
            {
                if (!first)
                {
                    sb.Append('&');
                }

                first = false;
                var equals = pair.IndexOf('=');
                // A parameter without '=' is kept as is, since it carries only a name.
                if (equals < 0)
                {
                    sb.Append(pair);
                    continue;
                }

                // "a=1&b" becomes "?a=*****&b".
                sb.Append(pair, 0, equals).Append('=').Append(SecretNames.Mask);
            }

            return sb.ToString();
        }
    }
}
