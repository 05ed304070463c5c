/*
 * Tests of the core configs: XrayConfig.Build's rule order for proxy and TUN, global and smart,
 * the app and domain rules in it and in SingBox.Build, a json server's balancer and socks/http
 * rules, and the shortened TLS fingerprints.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace BrasaVel.Tests
{
    public class ConfigTests : TestBase
    {
        /// <summary>
        /// Fixed ports passed to every XrayConfig.Build call here; none of the expected rule
        /// strings below contains these numbers.
        /// </summary>
        static readonly Ports P = new Ports { Socks = 20808, Http = 20809, Metrics = 20810 };

        /// <summary>
        /// A rule as one line: each matching key with its (first) value, then "&gt;" and where it
        /// goes. Example: "inboundTag:tun ip:::/0&gt;block".
        /// </summary>
        static string Line(object rule)
        {
            var r = Json.Obj(rule);
            // V turns a value into text: a string stays as it is, a dictionary becomes "{}", any
            // other enumerable is reduced to its first element and then recursively, and
            // everything else uses ToString. For example, inboundTag ["tun"] gives "tun", a
            // logical rule's list of sub-rules gives "{}", and a boolean true gives "True". An
            // empty list would throw on First.
            string V(object v) => v is string s ? s : v is IDictionary ? "{}" : v is IEnumerable e ? V(e.Cast<object>().First()) : v.ToString();
            var target = new[] { "outboundTag", "balancerTag", "outbound" };
            // The rule's destination is the first of outboundTag, balancerTag or outbound that has
            // a non-empty value. Json.Str yields "" for a missing key, which is why the filter is
            // x != "". If there is none, to stays null and the line gets no ">" suffix, as in
            // "action:sniff".
            string to = target.Select(k => Json.Str(r, k)).FirstOrDefault(x => x != "");
            // The destination keys are left out, and so is the xray "type":"field" pair, so that
            // rules read the same across servers. A sing-box "type":"logical" is kept. Keys appear
            // in the dictionary's enumeration order, so the expected strings depend on the order
            // in which Build inserts them.
            return string.Join(" ", r.Where(kv => !target.Contains(kv.Key) && !(kv.Key == "type" && Equals(kv.Value, "field")))
                .Select(kv => kv.Key + ":" + V(kv.Value))) + (to != null ? ">" + to : "");
        }

        /// <summary>
        /// Each xray rule under routing.rules as one Line string, in order.
        /// </summary>
        static List<string> XrayRules(Dictionary<string, object> cfg) => Json.Arr(Json.Get(Json.Get(cfg, "routing"), "rules")).Select(Line).ToList();
        /// <summary>
        /// The tag of each entry in the inbounds or outbounds array, in array order.
        /// </summary>
        static List<string> Tags(Dictionary<string, object> cfg, string key) => Json.Arr(Json.Get(cfg, key)).Select(x => Json.Str(x, "tag")).ToList();

        /// <summary>
        /// Fixed rules that Build adds. V6 blocks IPv6 arriving on the tun inbound. Dns sends tun
        /// UDP port 53 to the proxy target. Torrent and Private go direct. Ru is the smart-route
        /// addition. In "domain:domain:ru", the key is domain and the value's first element is
        /// "domain:ru".
        /// </summary>
        const string V6 = "inboundTag:tun ip:::/0>block", Dns = "inboundTag:tun network:udp port:53>proxy",
            Torrent = "protocol:bittorrent>direct", Private = "ip:10.0.0.0/8>direct", Ru = "domain:domain:ru>direct";

        [Fact]
        public void RuleOrderForProxyAndTunGlobalAndSmart()
        {
            var srv = Servers.Vless("de", 443);
            // In proxy mode with the global route, only the torrent and private rules remain.
            // There are no tun rules and no tun inbound.
            var cfg = XrayConfig.Build(srv, new Settings { Mode = "proxy", Route = "global" }, P);
            Assert.Equal(new[] { Torrent, Private }, XrayRules(cfg));
            Assert.Equal(new[] { "socks", "http" }, Tags(cfg, "inbounds"));
            Assert.Equal(new[] { "proxy", "direct", "block" }, Tags(cfg, "outbounds"));

            cfg = XrayConfig.Build(srv, new Settings { Mode = "proxy", Route = "smart" }, P);
            // The smart route appends the Ru rule after the private rule and adds nothing in
            // front.
            Assert.Equal(new[] { Torrent, Private, Ru }, XrayRules(cfg));

            cfg = XrayConfig.Build(srv, new Settings { Mode = "tun", Route = "global" }, P);
            // TUN mode puts V6 and Dns ahead of the shared rules and adds a tun inbound ahead of
            // socks and http.
            Assert.Equal(new[] { V6, Dns, Torrent, Private }, XrayRules(cfg));
            Assert.Equal(new[] { "tun", "socks", "http" }, Tags(cfg, "inbounds"));
        }

        [Fact]
        public void AppAndDomainRules()
        {
            var s = new Settings { Mode = "tun" };
            // "vpn" rules are expected to come out with the proxy target and "direct" rules with
            // the direct target, as the assertion below shows.
            s.AppRules["steam.exe"] = "direct";
            s.AppRules["telegram.exe"] = "vpn";
            s.DomainRules["example.org"] = "direct";
            s.DomainRules["chat.example"] = "vpn";
            var srv = Servers.Vless("de", 443);

            // the user's rules come first, apps only in TUN, direct before vpn
            Assert.Equal(new[] { V6, Dns, "process:steam.exe>direct", "process:telegram.exe>proxy",
                "domain:domain:example.org>direct", "domain:domain:chat.example>proxy", Torrent, Private },
                XrayRules(XrayConfig.Build(srv, s, P)));
            // In proxy mode the process rules disappear, while the domain rules stay in the same
            // place ahead of Torrent and Private.
            s.Mode = "proxy";
            Assert.Equal(new[] { "domain:domain:example.org>direct", "domain:domain:chat.example>proxy", Torrent, Private },
                XrayRules(XrayConfig.Build(srv, s, P)));

            // the tunnel: direct apps ahead of everything, our own exe direct unless bound for a
            // fake address, forced apps last
            var route = Json.Get(SingBox.Build(s, 20808, "AV app 123"), "route");
            // The tunnel's rule order is as follows. Sniffing and DNS hijack come first, then the
            // direct app and xray.exe, then the logical rule (flattened to "rules:{}" by V), then
            // private IPs direct. After that come rejects for UDP 443 and TCP 853, and the vpn app
            // comes last. The domain rules do not appear in the route.
            Assert.Equal(new[] { "action:sniff", "protocol:dns action:hijack-dns", "process_name:steam.exe>direct",
                "process_name:xray.exe>direct", "type:logical mode:and rules:{}>direct", "ip_is_private:True>direct",
                "network:udp port:443 action:reject", "network:tcp port:853 action:reject", "process_name:telegram.exe>proxy" },
                Json.Arr(Json.Get(route, "rules")).Select(Line));
            // Traffic that matches no rule falls through to the proxy outbound.
            Assert.Equal("proxy", Json.Str(route, "final"));
            // the test instance has no tunnel and no own-exe rule
            var test = SingBox.Build(s, 20808, "", 30000);
            Assert.DoesNotContain(Json.Arr(Json.Get(Json.Get(test, "route"), "rules")), r => Json.Str(r, "type") == "logical");
            // The test instance listens on the given port (mixed) and the next one (direct): 30000
            // and 30001.
            Assert.Equal(new[] { "mixed:30000", "direct:30001" }, Json.Arr(Json.Get(test, "inbounds")).Select(x => Json.Str(x, "type") + ":" + Json.Str(x, "listen_port")));
        }

        [Fact]
        public void JsonServerBalancerIsTargetAndSocksRulesReachTun()
        {
            // This is a server's own xray config. It has its own socks inbound on 1080, two vless
            // outbounds, a balancer "lb" over them, a socks-only rule to b, and a catch-all rule
            // to the balancer.
            var conf = Json.D(
                "remarks", "two nodes",
                "inbounds", Json.L(Json.D("tag", "own", "port", 1080, "protocol", "socks")),
                "outbounds", Json.L(Json.D("tag", "a", "protocol", "vless"), Json.D("tag", "b", "protocol", "vless")),
                "routing", Json.D(
                    "balancers", Json.L(Json.D("tag", "lb", "selector", Json.L("a", "b"))),
                    "rules", Json.L(
                        Json.D("type", "field", "inboundTag", Json.L("socks"), "domain", Json.L("domain:corp.example"), "outboundTag", "b"),
                        Json.D("type", "field", "network", "tcp,udp", "balancerTag", "lb"))));
            var srv = new Server { Id = "j", Kind = "json", Supported = true, Config = conf };
            var s = new Settings { Mode = "tun" };
            s.DomainRules["chat.example"] = "vpn";

            var cfg = XrayConfig.Build(srv, s, P);
            // With a balancer, the target that would be "proxy" becomes "lb", both for Dns and for
            // the user's domain rule. The server's two rules follow in their own order. Torrent
            // and Private are not added.
            Assert.Equal(new[] { V6, "inboundTag:tun network:udp port:53>lb", "domain:domain:chat.example>lb",
                "inboundTag:socks domain:domain:corp.example>b", "network:tcp,udp>lb" }, XrayRules(cfg));
            // Element 3 is the server's socks rule. In TUN mode "tun" is appended to its
            // inboundTag so that tunnel traffic matches it too.
            Assert.Equal(new[] { "socks", "tun" }, Json.Arr(Json.Get(Json.Arr(Json.Get(Json.Get(cfg, "routing"), "rules")).ElementAt(3), "inboundTag")));
            // The server's outbounds are kept in order, with direct and block appended after them.
            Assert.Equal(new[] { "a", "b", "direct", "block" }, Tags(cfg, "outbounds"));
            // The server's "own" socks inbound on 1080 is replaced by the app's tun, socks and
            // http inbounds.
            Assert.Equal(new[] { "tun", "socks", "http" }, Tags(cfg, "inbounds"));
            Assert.Equal("lb", Json.Str(Json.Arr(Json.Get(Json.Get(cfg, "routing"), "balancers")).Single(), "tag"));
            // Top-level "remarks" is not carried into the built config.
            Assert.False(cfg.ContainsKey("remarks"));
            // the server's own config is left as it was
            Assert.Equal(new[] { "socks" }, Json.Arr(Json.Get(Json.Arr(Json.Get(Json.Get(conf, "routing"), "rules")).First(), "inboundTag")));

            // in proxy mode the socks rule stays socks-only
            cfg = XrayConfig.Build(srv, new Settings { Mode = "proxy" }, P);
            // With no domain rules and proxy mode, the server's socks rule is the first rule and
            // is left socks-only.
            Assert.Equal(new[] { "socks" }, Json.Arr(Json.Get(Json.Arr(Json.Get(Json.Get(cfg, "routing"), "rules")).First(), "inboundTag")));

            // without a balancer the first outbound is the target, named proxy when untagged
            var plain = new Server { Id = "p", Kind = "json", Supported = true,
                Config = Json.D("outbounds", Json.L(Json.D("protocol", "vless"), Json.D("tag", "b", "protocol", "vless"))) };
            // The untagged first outbound is tagged "proxy" and becomes the target of the user's
            // domain rule, since there is no balancer.
            cfg = XrayConfig.Build(plain, s, P);
            Assert.Equal(new[] { "proxy", "b", "direct", "block" }, Tags(cfg, "outbounds"));
            Assert.Contains("domain:domain:chat.example>proxy", XrayRules(cfg));
        }

        [Fact]
        public void FingerprintsAreShortened()
        {
            // Out builds a vless outbound whose "<security>Settings" holds the fingerprint, or is
            // empty when fp is null.
            Dictionary<string, object> Out(string security, string fp) => Json.D("protocol", "vless",
                "streamSettings", Json.D("security", security, security + "Settings", fp == null ? Json.D() : Json.D("fingerprint", fp)));
            // Fp looks up the settings block by the outbound's security name and returns "(none)"
            // when it has no fingerprint.
            string Fp(object o) => Json.Str(Json.Get(Json.Get(o, "streamSettings"), Json.Str(Json.Get(o, "streamSettings"), "security") + "Settings"), "fingerprint", "(none)");

            var link = Servers.Vless("de", 443);
            link.Outbound = Out("reality", null);
            // A link server whose REALITY settings lack a fingerprint gets hellochrome_120 in the
            // built config, while link.Outbound itself stays without one.
            var cfg = XrayConfig.Build(link, new Settings(), P);
            Assert.Equal("hellochrome_120", Fp(Json.Arr(Json.Get(cfg, "outbounds")).First()));
            Assert.Equal("(none)", Fp(link.Outbound));

            var json = new Server { Id = "j", Kind = "json", Supported = true, Config = Json.D("outbounds", Json.L(
                Out("tls", "safari"), Out("tls", "Chrome"), Out("tls", "qq"), Out("tls", null))) };
            cfg = XrayConfig.Build(json, new Settings(), P);
            // Expected mappings: "safari" becomes "ios", "Chrome" in any case becomes
            // hellochrome_120, and "qq" passes unchanged. A TLS outbound without a fingerprint
            // gets none, unlike the REALITY case above.
            Assert.Equal(new[] { "ios", "hellochrome_120", "qq", "(none)" },
                Json.Arr(Json.Get(cfg, "outbounds")).Take(4).Select(Fp));
        }
    }
}
