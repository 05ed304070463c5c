using System.Collections.Generic;
using System.Linq;

namespace BrasaVel
{
    /// <summary>
    /// Генератор конфигурации sing-box.
    /// </summary>
    public static class SingBox
    {
        /// <summary>
        /// Отпечаток правил для приложений.
        /// </summary>
        public static string Signature(Settings s)
        {
            // Sorting by key makes the string independent of dictionary order, so the same rule
            // set always gives the same fingerprint; for example {b=vpn, a=direct} gives
            // ["a=direct","b=vpn"].
            return Json.Stringify(s.AppRules.OrderBy(kv => kv.Key).Select(kv => kv.Key + "=" + kv.Value).ToList());
        }

        /// <summary>
        /// Passes its alternating key and value arguments straight to Json.D; used for every route
        /// rule below.
        /// </summary>
        static Dictionary<string, object> Rule(params object[] kv)
        {
            return Json.D(kv);
        }

        /// <param name="testPort">
        /// Не 0 — поднимается только смешанный прокси на 127.0.0.1:port (и DNS на port+1) и никакого TUN.
        /// </param>
        public static Dictionary<string, object> Build(Settings s, int socksPort, string ifName, int testPort = 0)
        {
            // The order of this list is the match order, so the index-based inserts below rely on
            // this base layout: sniff, hijack-dns, core processes, private IPs, UDP reject, TCP
            // reject.
            var route = new List<object>();
            route.Add(Rule("action", "sniff"));
            route.Add(Rule("protocol", "dns", "action", "hijack-dns"));
            // Собственные процессы ядра ходят мимо прокси.
            route.Add(Rule("process_name", Json.L("xray.exe", "sing-box.exe"), "outbound", "direct"));
            // Private and LAN destinations never go through the proxy.
            route.Add(Rule("ip_is_private", true, "outbound", "direct"));
            // UDP to 443 or 853 and TCP to 853 are rejected rather than proxied or sent direct.
            route.Add(Rule("network", "udp", "port", Json.L(443, 853), "action", "reject"));
            route.Add(Rule("network", "tcp", "port", 853, "action", "reject"));
            // Only in TUN mode, inserted at index 3, right after the core-process rule: the
            // process named here goes direct unless the destination lies in the fake-IP range, so
            // its traffic to fake addresses still reaches the proxy.
            if (testPort == 0)
                route.Insert(3, Json.D("type", "logical", "mode", "and",
                    "rules", Json.L(
                        Json.D("process_name", Json.L(Install.ExeName)),
                        Json.D("ip_cidr", Json.L("198.18.0.0/15"), "invert", true)),
                    "outbound", "direct"));
            // Для ядра приложение — только имя процесса на Windows, пути правила нет в принципе.
            var direct = s.AppRules.Where(kv => kv.Value == "direct").Select(kv => kv.Key).ToList<object>();
            // Rule values other than "direct" and "vpn" match neither list and are ignored.
            var force = s.AppRules.Where(kv => kv.Value == "vpn").Select(kv => kv.Key).ToList<object>();
            // Index 2 puts user "direct" apps right after hijack-dns and ahead of everything else.
            // In TUN mode with both lists set, the final order is sniff, hijack-dns, user direct,
            // core, logical, private, UDP reject, TCP reject, user vpn.
            if (direct.Count > 0) route.Insert(2, Rule("process_name", direct, "outbound", "direct"));
            // Appended last, after the reject rules, so forced apps still have UDP 443/853 and TCP
            // 853 rejected; since "final" is already "proxy", this rule only matters once those
            // rejects miss.
            if (force.Count > 0) route.Add(Rule("process_name", force, "outbound", "proxy"));

            // The DNS listener in test mode always uses testPort + 1, so both ports must be free.
            var inbounds = testPort > 0
                ? Json.L(Json.D("type", "mixed", "tag", "test-in", "listen", "127.0.0.1", "listen_port", testPort),
                         Json.D("type", "direct", "tag", "test-dns", "network", "udp", "listen", "127.0.0.1", "listen_port", testPort + 1))
                : Json.L(Json.D(
                    "type", "tun", "tag", "tun-in", "interface_name", ifName,
                    "address", Json.L("172.19.0.1/30", "fdfe:dcba:9876::1/126"),
                    "mtu", 1492, "auto_route", true, "strict_route", true, "stack", "system"));

            // fakeip.db keeps fake-IP mappings in the cache file across restarts; rewrite_ttl 5
            // keeps fake answers short-lived, and ipv4_only applies to the direct-dns resolver
            // used for domains.
            return Json.D(
                "log", Json.D("level", "warn", "timestamp", true),
                "dns", Json.D(
                    "servers", Json.L(
                        Json.D("type", "fakeip", "tag", "fake", "inet4_range", "198.18.0.0/15"),
                        Json.D("type", "udp", "tag", "direct-dns", "server", "77.88.8.8")),
                    "rules", Json.L(Json.D(
                        "query_type", Json.L("A", "AAAA"),
                        "server", "fake", "rewrite_ttl", 5)),
                    "final", "direct-dns", "strategy", "ipv4_only"),
                "experimental", Json.D("cache_file", Json.D("enabled", true, "path", "fakeip.db", "store_fakeip", true)),
                "inbounds", inbounds,
                "outbounds", Json.L(
                    Json.D("type", "socks", "tag", "proxy", "server", "127.0.0.1", "server_port", socksPort, "version", "5"),
                    Json.D("type", "direct", "tag", "direct")),
                "route", Json.D(
                    "rules", route,
                    "final", "proxy", "auto_detect_interface", true, "default_domain_resolver", "direct-dns"));
        }
    }
}
