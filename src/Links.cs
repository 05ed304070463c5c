/*
 * Reads what a user pastes or a subscription serves: share links (vless, vmess, trojan, ss) one
 * per line, subscription addresses, a body wrapped in base64, xray JSON configs and provider
 * headers written as "#key: value" lines. Each link becomes a Server that carries the xray outbound
 * built from it; links the core cannot run and provider announcements are kept, marked not
 * Supported. Also the SHA-256 ids and the base64 decoding the rest of the app uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BrasaVel
{
    public static class Links
    {
        /// <summary>
        /// Protocols that count as a connection to a server: FromConfig takes the first outbound in
        /// a config whose protocol is in this set, so outbounds like freedom or blackhole are
        /// passed over.
        /// </summary>
        public static readonly HashSet<string> ProxyProtocols = new HashSet<string> { "vless", "vmess", "trojan", "shadowsocks", "socks", "http", "wireguard" };
        /// <summary>
        /// Transports a link may name, mapped to xray's network name; any other is not supported.
        /// </summary>
        static readonly Dictionary<string, string> Nets = new Dictionary<string, string> {
            {"tcp","tcp"},{"raw","tcp"},{"ws","ws"},{"grpc","grpc"},{"xhttp","xhttp"},{"splithttp","xhttp"},{"httpupgrade","httpupgrade"} };
        /// <summary>
        /// Shadowsocks ciphers the core accepts; FromLink compares the link's method lower-cased,
        /// so "AES-256-GCM" passes, and any other method sets Why while the outbound is still
        /// built.
        /// </summary>
        static readonly HashSet<string> SsMethods = new HashSet<string> { "aes-128-gcm", "aes-256-gcm", "chacha20-poly1305", "chacha20-ietf-poly1305",
            "xchacha20-poly1305", "xchacha20-ietf-poly1305", "none", "plain", "2022-blake3-aes-128-gcm", "2022-blake3-aes-256-gcm", "2022-blake3-chacha20-poly1305" };
        /// <summary>
        /// Display names for Label; "none" drops out, unknown words are upper-cased.
        /// </summary>
        static readonly Dictionary<string, string> Names = new Dictionary<string, string> {
            {"vless","VLESS"},{"vmess","VMess"},{"trojan","Trojan"},{"shadowsocks","Shadowsocks"},{"tls","TLS"},{"reality","Reality"},{"none",""},
            {"tcp","TCP"},{"ws","WS"},{"grpc","gRPC"},{"xhttp","XHTTP"},{"httpupgrade","HTTPUpgrade"},{"json","JSON"} };

        /// <summary>
        /// Each part is looked up in Names or else upper-cased, and empty results are dropped, so
        /// Label("vmess", "none", "ws") gives "VMess · WS" and Label("vless", "reality", "quic")
        /// gives "VLESS · Reality · QUIC".
        /// </summary>
        static string Label(params string[] parts)
            => string.Join(" · ", parts.Select(p => Names.TryGetValue(p, out var n) ? n : p.ToUpperInvariant()).Where(p => p != ""));
        /// <summary>
        /// Turns an empty query value into null, so "??" can fall back to another value and
        /// optional settings carry null rather than "".
        /// </summary>
        static string N(string s) { return s == "" ? null : s; }

        /// <summary>
        /// Lower-case hex of the SHA-256 of the UTF-8 bytes, always 64 characters; the same text
        /// always gives the same id.
        /// </summary>
        public static string Sha(string s)
        {
            using (var h = SHA256.Create()) return string.Concat(h.ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// Throws on text that is not base64 or does not decode to valid UTF-8.
        /// </summary>
        public static string B64Decode(string s)
        {
            // Whitespace and padding are stripped and the base64url alphabet is mapped to the
            // standard one before padding is added again: "YWI" (length 3) gets one '='. A length
            // of 1 mod 4 gets three '=' and FromBase64String throws.
            s = Regex.Replace(s, "\\s", "").TrimEnd('=').Replace('-', '+').Replace('_', '/');
            // The decoder is built to throw on invalid bytes, so binary that happens to be valid
            // base64 is still rejected.
            return new UTF8Encoding(false, true).GetString(Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4)));
        }

        /// <summary>
        /// depth counts nested base64 layers; decoding stops after three.
        /// </summary>
        public static ParseResult ParseText(string text, int depth = 0)
        {
            var r = new ParseResult();
            // A null or blank text gives an empty result with no errors.
            text = (text ?? "").Trim();
            // Text that opens like JSON is read only as a config or a list of configs; no line of
            // it is tried as a link.
            if (text.StartsWith("{") || text.StartsWith("["))
            {
                try
                {
                    var j = Json.Parse(text);
                    // A single object is wrapped in a list and an array is taken as it is. Entries
                    // without "outbounds" are skipped silently, and any failure adds one error
                    // keyed by the first line.
                    foreach (var cfg in (j is Dictionary<string, object> ? Json.L(j) : Json.Arr(j)).Select(Json.Obj).Where(c => c != null && c.ContainsKey("outbounds")))
                        r.Servers.Add(FromConfig(cfg));
                }
                catch { r.Errors.Add(new KeyValuePair<string, string>(text.Split('\n')[0].Trim(), "конфиг JSON не читается")); }
                return r;
            }
            var rest = new List<string>();
            foreach (var l in text.Split('\n').Select(x => x.Trim()).Where(x => x != ""))
            {
                // "#key: value" lines become Meta entries, and a later line with the same key
                // overwrites an earlier one. Other lines starting with '#' are dropped.
                var m = Regex.Match(l, @"^#\s*([\w-]+)\s*:\s*(.*)$");
                if (m.Success) r.Meta[m.Groups[1].Value] = m.Groups[2].Value;
                else if (!l.StartsWith("#")) rest.Add(l);
            }
            // No line is a link: the body may be base64 of the real one.
            if (depth < 3 && rest.Count > 0 && !rest.Any(l => l.Contains("://")))
            {
                string inner = null;
                // The lines are joined first, since a base64 body may be wrapped over several
                // lines. If decoding fails, inner stays null and the lines go on to link parsing
                // below.
                try { inner = B64Decode(string.Concat(rest)); } catch { }
                if (inner != null)
                {
                    var p = ParseText(inner, depth + 1);
                    // Keys from the decoded body overwrite outer headers of the same name.
                    foreach (var kv in p.Meta) r.Meta[kv.Key] = kv.Value;
                    r.Servers.AddRange(p.Servers); r.SubUrls.AddRange(p.SubUrls); r.Errors.AddRange(p.Errors);
                    // Returning here keeps the outer lines from also being read as links.
                    return r;
                }
            }
            foreach (var l in rest)
            {
                var sm = Regex.Match(l, @"^([a-zA-Z][\w+.-]*)://");
                // A line with no scheme is skipped and adds no error.
                if (!sm.Success) continue;
                var scheme = sm.Groups[1].Value.ToLowerInvariant();
                // http and https lines are subscription addresses; a repeated one is kept once.
                if (scheme == "http" || scheme == "https") { if (!r.SubUrls.Contains(l)) r.SubUrls.Add(l); continue; }
                // A link that throws is kept as an error entry, and the other lines still parse.
                try { r.Servers.Add(FromLink(l, scheme)); }
                catch { r.Errors.Add(new KeyValuePair<string, string>(l, "ссылка " + scheme + ":// не читается")); }
            }
            return r;
        }

        static Server FromConfig(Dictionary<string, object> cfg)
        {
            // When no outbound has a proxy protocol, o is null and the server is marked not
            // Supported.
            var o = Json.Arr(Json.Get(cfg, "outbounds")).Select(Json.Obj).FirstOrDefault(x => x != null && ProxyProtocols.Contains(Json.Str(x, "protocol")));
            var st = Json.Get(o, "settings");
            // The peer is the first entry of vnext (vless, vmess) or else of servers (trojan,
            // shadowsocks).
            var peer = Json.Arr(Json.Get(st, "vnext")).Concat(Json.Arr(Json.Get(st, "servers"))).FirstOrDefault();
            var stream = Json.Get(o, "streamSettings");
            // A config with any balancer gets the fixed label "Автовыбор · JSON" instead of the
            // protocol label.
            bool bal = Json.Arr(Json.Get(Json.Get(cfg, "routing"), "balancers")).Any();
            // An absent security counts as "none" and an absent network as "tcp".
            string proto = Json.Str(o, "protocol"), sec = Json.Str(stream, "security", "none"), net = Json.Str(stream, "network", "tcp");
            return new Server
            {
                Id = Sha(Json.Stringify(cfg)), Kind = "json", Name = Json.Str(cfg, "remarks"), Config = cfg, Balanced = bal,
                Proto = proto, Security = sec, Network = net, Address = Json.Str(peer, "address"), Port = Json.Int(peer, "port"),
                Label = bal ? "Автовыбор · JSON" : Label(proto, sec, net, "json"),
                Supported = o != null, Why = o != null ? "" : "в конфиге нет исходящего к серверу"
            };
        }

        /// <summary>
        /// Throws on a link that cannot be read; ParseText turns that into an Errors entry.
        /// </summary>
        static Server FromLink(string line, string scheme)
        {
            string s = line.Substring(scheme.Length + 3), name = "";
            int i = s.IndexOf('#');
            // The text after the first '#' is the percent-decoded display name; the rest is cut
            // off before any other parsing.
            if (i >= 0) { name = Uri.UnescapeDataString(s.Substring(i + 1)).Trim(); s = s.Substring(0, i); }
            // Any other scheme becomes a Server without Outbound; Supported keeps its default
            // false.
            if (!new[] { "vless", "vmess", "trojan", "ss" }.Contains(scheme))
                return new Server { Id = Sha(line), Name = name, Proto = scheme, Label = Label(scheme), Raw = line, Why = "протокол " + scheme + " не поддерживается" };

            // Query keys match case-insensitively, and G returns "" for a key that is absent.
            var q = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string G(string k) => q.TryGetValue(k, out var v) ? v : "";
            string user = null, host, method = null, scy = "auto";
            int port, aid = 0;
            if (scheme == "vmess")
            {
                // vmess://base64 of a JSON object in the v2rayN layout.
                var v = Json.Obj(Json.Parse(B64Decode(s)));
                // A name in the link's fragment wins over the JSON "ps".
                if (name == "") name = Json.Str(v, "ps").Trim();
                // A port that is not a number throws here, which makes the link an error entry.
                user = Json.Str(v, "id"); host = Json.Str(v, "add"); port = int.Parse(Json.Str(v, "port"));
                aid = Json.Int(v, "aid"); scy = N(Json.Str(v, "scy")) ?? "auto";
                string type = Json.Str(v, "type"), vpath = Json.Str(v, "path");
                // The vmess fields are copied under the query names of the other links, so the
                // code below reads both forms alike.
                q["type"] = Json.Str(v, "net"); q["security"] = Json.Str(v, "tls"); q["sni"] = Json.Str(v, "sni"); q["alpn"] = Json.Str(v, "alpn");
                q["fp"] = Json.Str(v, "fp"); q["host"] = Json.Str(v, "host"); q["path"] = vpath; q["serviceName"] = vpath;
                // "type" serves both as the tcp header type and as the grpc or xhttp mode, except
                // for "none".
                q["headerType"] = type; q["mode"] = type == "none" ? "" : type;
            }
            else
            {
                i = s.IndexOf('?');
                if (i >= 0)
                {
                    // Keys and values are percent-decoded. A repeated key keeps its last value,
                    // and a key without '=' gets "".
                    foreach (var kv in s.Substring(i + 1).Split('&').Where(x => x != ""))
                    {
                        var p = kv.Split(new[] { '=' }, 2);
                        q[Uri.UnescapeDataString(p[0])] = p.Length > 1 ? Uri.UnescapeDataString(p[1]) : "";
                    }
                    s = s.Substring(0, i);
                }
                s = s.TrimEnd('/');
                // The last '@' is used, so an '@' inside the user part stays in it.
                i = s.LastIndexOf('@');
                // The older ss form: the whole method:password@host:port in base64.
                if (scheme == "ss" && i < 0) { s = B64Decode(s); i = s.LastIndexOf('@'); }
                if (i >= 0) { user = Uri.UnescapeDataString(s.Substring(0, i)); s = s.Substring(i + 1); }
                i = s.LastIndexOf(':');
                // The port follows the last ':', so "[::1]:443" gives host "::1" and port 443.
                // Text with no ':' makes Substring throw.
                host = s.Substring(0, i).Trim('[', ']'); port = int.Parse(s.Substring(i + 1));
                if (scheme == "ss")
                {
                    // SIP002 userinfo: base64url of method:password, or percent-encoded as is.
                    if (!user.Contains(':')) user = B64Decode(user);
                    // Only the first ':' splits the method from the password, so a password may
                    // itself contain ':'.
                    i = user.IndexOf(':'); method = user.Substring(0, i); user = user.Substring(i + 1);
                }
            }
            // A link with no user or an empty host throws and becomes an error entry.
            if (string.IsNullOrEmpty(user) || host == "") throw new FormatException();

            string net = G("type") == "" ? "tcp" : G("type").ToLowerInvariant();
            // Trojan without a security parameter defaults to TLS; the other protocols default to
            // none.
            string sec = G("security") == "" ? (scheme == "trojan" ? "tls" : "none") : G("security").ToLowerInvariant();
            // The first failing check decides Why, in the order transport, security, cipher,
            // plugin. For "plugin=obfs-local;obfs=http" it names only "obfs-local".
            string why = !Nets.ContainsKey(net) ? "транспорт " + net + " не поддерживается"
                : sec != "none" && sec != "tls" && sec != "reality" ? "защита " + sec + " не поддерживается"
                : method != null && !SsMethods.Contains(method.ToLowerInvariant()) ? "шифр " + method + " не поддерживается"
                : G("plugin") != "" ? "плагин " + G("plugin").Split(';')[0] + " не поддерживается" : "";
            // Aliases are folded into xray names (raw becomes tcp, splithttp becomes xhttp); an
            // unknown net is left as it is.
            if (Nets.ContainsKey(net)) net = Nets[net];

            string path = G("path") == "" ? "/" : G("path"), hostH = G("host");
            var stream = Json.D("network", net, "security", sec);
            // The TLS server name falls back to the host header. An alpn of "h2,http/1.1" becomes
            // ["h2", "http/1.1"].
            if (sec == "tls") stream["tlsSettings"] = Json.D("serverName", N(G("sni")) ?? N(hostH), "fingerprint", N(G("fp")),
                "alpn", G("alpn") == "" ? null : G("alpn").Split(',').Cast<object>().ToList());
            // Reality takes its server name from sni only, with no host fallback.
            if (sec == "reality") stream["realitySettings"] = Json.D("serverName", N(G("sni")), "fingerprint", N(G("fp")),
                "publicKey", G("pbk"), "shortId", G("sid"), "spiderX", N(G("spx")));
            // The settings key is built from the network name: "wsSettings" or
            // "httpupgradeSettings".
            if (net == "ws" || net == "httpupgrade") stream[net + "Settings"] = Json.D("path", path, "host", N(hostH));
            // multiMode is true only for mode "multi".
            if (net == "grpc") stream["grpcSettings"] = Json.D("serviceName", G("serviceName"), "authority", N(G("authority")), "multiMode", G("mode") == "multi");
            // Malformed "extra" JSON throws and turns the whole link into an error entry.
            if (net == "xhttp") stream["xhttpSettings"] = Json.D("path", path, "host", N(hostH), "mode", N(G("mode")) ?? "auto",
                "extra", G("extra") == "" ? null : Json.Obj(Json.Parse(G("extra"))));
            if (net == "tcp" && G("headerType") == "http") stream["tcpSettings"] = Json.D("header", Json.D("type", "http",
                "request", Json.D("path", Json.L(path), "headers", hostH == "" ? null : Json.D("Host", Json.L(hostH)))));

            string proto = scheme == "ss" ? "shadowsocks" : scheme;
            // For trojan and shadowsocks the user part is the password; trojan's method stays
            // null.
            var settings = scheme == "vless" ? Json.D("vnext", Json.L(Json.D("address", host, "port", port,
                    "users", Json.L(Json.D("id", user, "encryption", N(G("encryption")) ?? "none", "flow", N(G("flow")))))))
                : scheme == "vmess" ? Json.D("vnext", Json.L(Json.D("address", host, "port", port,
                    "users", Json.L(Json.D("id", user, "alterId", aid, "security", scy)))))
                : Json.D("servers", Json.L(Json.D("address", host, "port", port, "method", method, "password", user)));
            // A provider's announcement dressed as a server: a placeholder address or port.
            bool notice = host == "0.0.0.0" || port <= 1;
            // The id hashes the whole line, name included, so renaming a link changes its id.
            return new Server
            {
                Id = Sha(line), Name = name, Proto = proto, Security = sec, Network = net, Address = host, Port = port,
                Label = Label(proto, sec, net), Raw = line, Notice = notice,
                Supported = why == "" && !notice, Why = notice ? "объявление провайдера, не сервер" : why,
                Outbound = Json.D("protocol", proto, "settings", settings, "streamSettings", stream)
            };
        }
    }
}
