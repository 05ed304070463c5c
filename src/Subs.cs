/*
 * Downloads a subscription over HTTP(S), parses its body with Links.ParseText and reads provider
 * metadata into SubMeta. Each metadata value is taken from the response header if it is non-empty,
 * otherwise from the parsed body's Meta map. Traffic numbers come from the semicolon-separated
 * subscription-userinfo value. If there is no title, the content-disposition filename is used
 * instead. Network and HTTP failures are turned into InvalidOperationException with a short
 * message.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace BrasaVel
{
    public class SubFetch
    {
        public SubMeta Meta;
        public ParseResult Parsed;
        /// <summary>
        /// Set from body.Length, the number of decoded characters.
        /// </summary>
        public int Bytes;
    }

    public static class Subs
    {
        public static readonly string UserAgent = "AV-app/" + App.Version + " (Windows NT 10.0; Win64; x64)";
        /// <summary>
        /// Sets TLS 1.2 as the only protocol for the whole process the first time Subs is used.
        /// </summary>
        static Subs() { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }

        static string DecodeMaybe(string v)
        {
            string t = (v ?? "").Trim();
            // Только явный префикс base64:.
            if (!t.StartsWith("base64:", StringComparison.OrdinalIgnoreCase)) return t;
            // Example: "base64:SGk=" decodes after the 7-character prefix; if decoding throws, the
            // whole trimmed text is returned, prefix included.
            try { return Links.B64Decode(t.Substring(7)); } catch { return t; }
        }
        static long Field(string userinfo, string key)
        {
            // The key is placed into the pattern as is. For "upload=10; download=2048" the key
            // download gives 2048; a missing key gives 0, and digits beyond the long range make
            // long.Parse throw.
            var m = Regex.Match(userinfo ?? "", "(?:^|;)\\s*" + key + "\\s*=\\s*(\\d+)", RegexOptions.IgnoreCase);
            return m.Success ? long.Parse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture) : 0;
        }

        public static SubMeta ReadMeta(WebHeaderCollection headers, ParseResult parsed)
        {
            // Headers win when non-empty, then parsed.Meta, then ""; parsed must be non-null
            // because its Meta is read whenever a header is missing.
            Func<string, string> Get = k => !string.IsNullOrEmpty(headers?[k]) ? headers[k]
                : (parsed.Meta.TryGetValue(k, out string v) ? v : "");
            string ui = Get("subscription-userinfo");
            int iv;
            var m = new SubMeta
            {
                Title = DecodeMaybe(Get("profile-title")),
                Upload = Field(ui, "upload"), Download = Field(ui, "download"),
                Total = Field(ui, "total"), Expire = Field(ui, "expire"),
                Interval = int.TryParse(Get("profile-update-interval"), out iv) ? iv : 0,
                SupportUrl = Get("support-url"), WebPageUrl = Get("profile-web-page-url"),
                Announce = DecodeMaybe(Get("announce")),
                PingType = Get("ping-type")
            };
            // Имя файла из content-disposition — запасной вариант имени подписки.
            if (m.Title == "")
            {
                // Example: filename="My%20Sub.txt" gives "My%20Sub.txt", which is unescaped to "My
                // Sub.txt" and stripped to "My Sub".
                var cd = Regex.Match(Get("content-disposition"), "filename\\*?=(?:UTF-8'')?\"?([^\";]+)", RegexOptions.IgnoreCase);
                if (cd.Success) m.Title = Regex.Replace(Uri.UnescapeDataString(cd.Groups[1].Value), "\\.(txt|json|yaml)$", "", RegexOptions.IgnoreCase);
            }
            return m;
        }

        /// <param name="proxy">null — прямое соединение без прокси, иначе указанный прокси.</param>
        public static SubFetch Fetch(string url, string userAgent = null, IWebProxy proxy = null)
        {
            userAgent = userAgent ?? UserAgent;
            var uri = new Uri(url);
            // Only http and https pass; any other scheme throws before a request is made.
            if (uri.Scheme != "https" && uri.Scheme != "http") throw new InvalidOperationException("адрес подписки должен начинаться с https://");
            var req = (HttpWebRequest)WebRequest.Create(uri);
            req.UserAgent = userAgent;
            // Свои заголовки довешиваем только вместе со своим UA и только своему хосту.
            try { if (userAgent == UserAgent && DeviceInfo.IsOurs(uri)) foreach (var h in DeviceInfo.Headers()) if (h.Value != "") req.Headers[h.Key] = h.Value; }
            catch { }
            req.Accept = "*/*";
            // 12000 ms applies to both the connect/response wait and each read; the timeout
            // message below quotes these 12 seconds.
            req.Timeout = 12000; req.ReadWriteTimeout = 12000; req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // Каждый запрос — на новом соединении.
            req.KeepAlive = false;
            req.Proxy = proxy;
            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string body = sr.ReadToEnd();
                    var p = Links.ParseText(body, 0);
                    return new SubFetch { Meta = ReadMeta(resp.Headers, p), Parsed = p, Bytes = body.Length };
                }
            }
            catch (WebException e) when (e.Response is HttpWebResponse er)
            { using (er) throw new InvalidOperationException(er.StatusCode == HttpStatusCode.NotFound ? "код не найден (404)" : "сервер ответил " + (int)er.StatusCode); }
            catch (WebException e) { throw new InvalidOperationException(e.Status == WebExceptionStatus.Timeout ? "сервер подписки не ответил за 12 секунд" : "не удалось скачать: " + e.Message); }
        }
    }
}
