/*
 * Send makes one HTTP exchange and returns its status, headers and page. The caller's
 * CookieContainer carries cookies from one call into the next. FormBody and FormAction read that
 * page back with regular expressions, and both use Attr to find attribute values.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Tests
{
    /// <summary>
    /// What the browser-like tests share: one HTTP exchange with a cookie jar (redirects are not followed)
    /// and reading a page's form back.
    /// </summary>
    public static class TestHttp
    {
        public class Reply
        {
            public HttpStatusCode Status;
            /// <summary>
            /// SetCookies holds every Set-Cookie header joined by newlines, and is empty when there
            /// are none.
            /// </summary>
            public string Location, SetCookies, Html;
        }

        public static Reply Send(Uri url, CookieContainer cookies, string body = null, string authorization = null, string proxy = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            if (proxy != null)
                request.Proxy = new WebProxy(proxy);
            request.CookieContainer = cookies;
            // With redirects off, a 3xx reply keeps its own Status and Location.
            request.AllowAutoRedirect = false;
            // The timeout is in milliseconds, so 120000 is two minutes.
            request.Timeout = 120000;
            if (authorization != null)
                request.Headers[HttpRequestHeader.Authorization] = authorization;
            // A body makes the request a form POST; without one it stays a GET.
            if (body != null)
            {
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                var bytes = Encoding.UTF8.GetBytes(body);
                using (var s = request.GetRequestStream())
                    s.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse response;
            // An error status such as 404 throws a WebException that carries the response, and
            // that response is returned like any other. Failures with no response, such as a
            // timeout, still throw.
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { response = (HttpWebResponse)ex.Response; }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return new Reply
                {
                    Status = response.StatusCode,
                    Location = response.Headers["Location"],
                    SetCookies = string.Join("\n", response.Headers.GetValues("Set-Cookie") ?? new string[0]),
                    Html = reader.ReadToEnd()
                };
            }
        }

        /// <summary>The page's hidden fields with these fields (name, value, …) over them, as a form body.</summary>
        public static string FormBody(string html, params string[] fields)
        {
            // Only double-quoted type="hidden" inputs are read, and two of them with the same name
            // make ToDictionary throw.
            var form = Regex.Matches(html, "<input[^>]*type=\"hidden\"[^>]*>").Cast<Match>()
                .Where(m => Attr(m.Value, "name") != null)
                .ToDictionary(m => Attr(m.Value, "name"), m => Attr(m.Value, "value") ?? "");
            // Fields come in name/value pairs that replace or add entries, so an odd count throws
            // on the last name.
            for (int i = 0; i < fields.Length; i += 2)
                form[fields[i]] = fields[i + 1];
            // Only values are escaped; names go in as written.
            return string.Join("&", form.Select(f => f.Key + "=" + Uri.EscapeDataString(f.Value)));
        }

        public static string FormAction(string html)
        {
            // Only the first form tag is read, giving null when it has no action.
            return Attr(Regex.Match(html, "<form[^>]*>").Value, "action");
        }

        public static string Attr(string tag, string name)
        {
            var m = Regex.Match(tag, name + "=\"([^\"]*)\"");
            // The first double-quoted match is HTML-decoded, so &amp;amp; becomes &amp;.
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
        }
    }
}
