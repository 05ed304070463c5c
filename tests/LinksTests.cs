/*
 * The share-link parser through the paths that use it: Controller.AddText on pasted text,
 * Controller.RefreshSub on a served subscription, SelfTest's `xray run -test` of the configs built
 * from parsed servers, and the rules that keep unrunnable links and announcements from running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BrasaVel;
using Xunit;

namespace BrasaVel.Tests
{
    public class LinksTests : TestBase
    {
        /// <summary>
        /// One user id shared by every vless and vmess link and config below.
        /// </summary>
        const string Uuid = "6f1c1a52-0d2c-4a4e-9b1e-2b8f3d2c6a11";
        /// <summary>
        /// Standard base64 with padding. Ss trims the padding to check that the unpadded form
        /// parses too.
        /// </summary>
        static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        /// <summary>
        /// A complete REALITY link. The name in its fragment is percent-encoded and is expected
        /// back decoded as "🇩🇪 Berlin".
        /// </summary>
        static readonly string Reality = "vless://" + Uuid + "@127.0.0.1:443?encryption=none&security=reality&sni=www.example.com&fp=chrome"
            + "&pbk=Z84J2IelR9ch3k8VtlVhhs5ycBUlXA7wHBWcBrjqnAw&sid=6ba85179e30d4fc2&type=tcp&flow=xtls-rprx-vision#%F0%9F%87%A9%F0%9F%87%AA%20Berlin";
        /// <summary>
        /// A vmess link is base64 of a JSON object. Here ps is the name and net "ws" with path
        /// "/ws" gives a websocket transport under TLS.
        /// </summary>
        static readonly string Vmess = "vmess://" + B64("{\"v\":\"2\",\"ps\":\"VM\",\"add\":\"127.0.0.1\",\"port\":\"8443\",\"id\":\"" + Uuid
            + "\",\"aid\":\"0\",\"net\":\"ws\",\"type\":\"none\",\"host\":\"a.example\",\"path\":\"/ws\",\"tls\":\"tls\",\"sni\":\"a.example\"}");
        /// <summary>
        /// The percent-encoded "%40" in the password must come out as "pa@ss".
        /// </summary>
        const string Trojan = "trojan://pa%40ss@127.0.0.1:8444?sni=t.example&type=grpc&serviceName=gs#T";
        /// <summary>
        /// Here only "method:password" is base64 and the host and port stay plain.
        /// </summary>
        static readonly string Ss = "ss://" + B64("aes-256-gcm:secret").TrimEnd('=') + "@127.0.0.1:8388#SS";
        /// <summary>
        /// In this older form the whole "method:password@host:port" is base64.
        /// </summary>
        static readonly string SsOld = "ss://" + B64("chacha20-ietf-poly1305:pw@127.0.0.1:8389") + "#SS-old";

        /// <summary>
        /// An xray config with a balancer routing tcp and udp to its one vless outbound, which
        /// parses with Balanced set.
        /// </summary>
        static readonly string Balanced = "{\"remarks\":\"Авто\",\"outbounds\":[{\"tag\":\"a\",\"protocol\":\"vless\",\"settings\":{\"vnext\":[{\"address\":\"127.0.0.1\",\"port\":443,"
            + "\"users\":[{\"id\":\"" + Uuid + "\",\"encryption\":\"none\"}]}]}},{\"protocol\":\"freedom\",\"tag\":\"direct\"}],"
            + "\"routing\":{\"balancers\":[{\"tag\":\"b\",\"selector\":[\"a\"]}],\"rules\":[{\"type\":\"field\",\"network\":\"tcp,udp\",\"balancerTag\":\"b\"}]}}";
        /// <summary>
        /// An xray config with a single untagged trojan outbound and no routing.
        /// </summary>
        static readonly string Plain = "{\"remarks\":\"Один\",\"outbounds\":[{\"protocol\":\"trojan\",\"settings\":{\"servers\":[{\"address\":\"127.0.0.1\",\"port\":8444,\"password\":\"p\"}]}}]}";
        /// <summary>A subscription's config whose rules name an api inbound and outbound that it does not have.</summary>
        public static readonly string ApiJson = "{\"remarks\":\"api\",\"outbounds\":[{\"tag\":\"proxy\",\"protocol\":\"trojan\",\"settings\":{\"servers\":[{\"address\":\"127.0.0.1\",\"port\":8444,\"password\":\"p\"}]}}],"
            + "\"routing\":{\"rules\":[{\"type\":\"field\",\"inboundTag\":[\"api\"],\"outboundTag\":\"api\"}]}}";

        /// <summary>
        /// The first peer entry of an outbound: vnext for vless and vmess, servers for trojan and
        /// shadowsocks. Concat lets one lookup cover both shapes.
        /// </summary>
        static Dictionary<string, object> Peer(Server s)
        {
            var st = Json.Get(s.Outbound, "settings");
            return Json.Obj(Json.Arr(Json.Get(st, "vnext")).Concat(Json.Arr(Json.Get(st, "servers"))).First());
        }

        [Fact]
        public async Task AddText_AddsKeysOfEachSchemeTheSubscriptionAndReportsTheBrokenLine()
        {
            // The served subscription is base64 of the trojan link. Any other path answers 404.
            using (var http = new LocalHttp(p => p == "/sub" ? (200, null, B64(Trojan + "\n")) : (404, null, "")))
            {
                var c = new Controller();
                // The pasted text mixes CRLF lines, a blank line, the subscription URL, a vless
                // link with no user id and a hysteria2 link.
                var text = string.Join("\r\n", Reality, Vmess, Trojan, "", Ss, SsOld, http.Url + "/sub", "vless://127.0.0.1:443?security=none#no-id", "hysteria2://pw@127.0.0.1:443#H");
                var rep = await c.AddText(text);

                Assert.Equal(http.Url + "/sub", c.Data.Subs.Single().Url);
                Assert.Equal("trojan", c.Data.Subs[0].Servers.Single().Proto);
                // The vless link without a user id is the only error, and it is keyed by its own
                // line.
                Assert.Equal("vless://127.0.0.1:443?security=none#no-id", rep.Errors.Single().Key);
                // Added counts the five keys and the hysteria2 link but not the subscription,
                // which goes to Data.Subs instead.
                Assert.Equal(6, rep.Added);
                var m = c.Data.Manual;
                Assert.Equal(new[] { "vless", "vmess", "trojan", "shadowsocks", "shadowsocks", "hysteria2" }, m.Select(s => s.Proto));
                Assert.Equal(new[] { "🇩🇪 Berlin", "VM", "T", "SS", "SS-old" }, m.Take(5).Select(s => s.Name));

                var v = m[0];
                Assert.Equal("VLESS · Reality · TCP", v.Label);
                Assert.Equal("/ws", Json.Str(Json.Get(Json.Get(m[1].Outbound, "streamSettings"), "wsSettings"), "path"));
                Assert.Equal("pa@ss", Json.Str(Peer(m[2]), "password"));
                Assert.Equal("tls", m[2].Security);
                Assert.Equal(new[] { "aes-256-gcm:secret", "chacha20-ietf-poly1305:pw" }, m.Skip(3).Take(2).Select(s => Json.Str(Peer(s), "method") + ":" + Json.Str(Peer(s), "password")));
                Assert.True(m.Take(5).All(s => s.Supported));
                // The hysteria2 link is kept as a server but does not run, and its Why names the
                // protocol.
                Assert.False(m[5].Supported);
                Assert.Contains("hysteria2", m[5].Why);
            }
        }

        [Fact]
        public async Task RefreshSub_ReadsBase64BodyWithHeadersKeepsIdsAndRecordsA404()
        {
            // The body starts with a "#profile-title" header whose value is itself base64, and the
            // whole body is base64-encoded again for serving.
            var body = "#profile-title: base64:" + B64("Мой VPN") + "\n" + Reality + "\n" + Ss + "\n";
            using (var http = new LocalHttp(p => p == "/sub" ? (200, null, B64(body)) : (404, null, "")))
            {
                var c = new Controller();
                var sub = new Sub { Id = "s1", Url = http.Url + "/sub" };
                c.Data.Subs.Add(sub);
                // RefreshSub returns the number of servers read, and the header line supplies
                // Meta.Title.
                Assert.Equal(2, await c.RefreshSub(sub));
                Assert.Equal("Мой VPN", sub.Meta.Title);
                var ids = sub.Servers.Select(s => s.Id).ToList();
                Assert.Equal(new[] { "vless", "shadowsocks" }, sub.Servers.Select(s => s.Proto));

                await c.RefreshSub(sub);
                // A second refresh of the same content keeps each server's Id.
                Assert.Equal(ids, sub.Servers.Select(s => s.Id));

                var gone = new Sub { Id = "s2", Url = http.Url + "/gone" };
                c.Data.Subs.Add(gone);
                await Assert.ThrowsAsync<InvalidOperationException>(() => c.RefreshSub(gone));
                // A 404 makes RefreshSub throw, and the text stored in the subscription's Error
                // field records the status.
                Assert.Equal("код не найден (404)", gone.Error);
                c.RemoveSub(gone);
            }
        }

        [Fact]
        public void SelfTest_XrayAcceptsTheConfigBuiltFromEachParsedServerAndReportsARefusal()
        {
            var links = Path.Combine(Store.Dir, "links.txt");
            var configs = Path.Combine(Store.Dir, "configs.json");
            var outFile = Path.Combine(Store.Dir, "selftest.txt");
            File.WriteAllText(configs, "[" + Balanced + "," + Plain + "," + ApiJson + "]");
            // Ten links: the five above plus xhttp with alpn and extra, grpc multi, httpupgrade,
            // tcp with an http header, and a REALITY link without pbk.
            File.WriteAllText(links, string.Join("\n", Reality, Vmess, Trojan, Ss, SsOld,
                "vless://" + Uuid + "@127.0.0.1:443?security=tls&sni=x.example&alpn=h2%2Chttp%2F1.1&fp=firefox&type=xhttp&path=%2Fx&mode=packet-up&extra=%7B%22xPaddingBytes%22%3A%22100-1000%22%7D#xh",
                "vless://" + Uuid + "@127.0.0.1:443?security=tls&type=grpc&serviceName=gs&mode=multi#grpc",
                "trojan://p@127.0.0.1:443?security=none&type=httpupgrade&host=u.example&path=%2Fu#hu",
                "vless://" + Uuid + "@127.0.0.1:443?type=tcp&headerType=http&host=h.example&path=%2Fp#tcp-http",
                "vless://" + Uuid + "@127.0.0.1:443?security=reality&sni=www.example.com#no-pbk"));
            // SelfTest writes its report to the file named by AV_SELFTEST_OUT, which the finally
            // block clears afterwards.
            Environment.SetEnvironmentVariable("AV_SELFTEST_OUT", outFile);
            try
            {
                int rc = SelfTest.Run(new[] { links, configs });
                var report = File.ReadAllText(outFile);
                // The exit code is 1 because one link fails. The report is passed as the assertion
                // message so that a failure shows it.
                Assert.True(rc == 1, report);
                // the REALITY link without pbk fails with the core's reason; the same link with a key passes
                Assert.Contains("прокси 9/10, TUN 9/10", report);
                Assert.Contains("✗ no-pbk [VLESS · Reality · TCP] Failed to test config: outbound proxy: invalid REALITY \"publicKey\"", report);
                // All three json configs pass in both modes, including ApiJson with its missing
                // api tags.
                Assert.Contains("прокси 3/3, TUN 3/3", report);
            }
            finally { Environment.SetEnvironmentVariable("AV_SELFTEST_OUT", null); }
        }

        [Fact]
        public void ParseText_KeepsUnrunnableLinksAndNoticesAsServersThatDoNotRun()
        {
            var r = Links.ParseText(string.Join("\n",
                "vless://" + Uuid + "@0.0.0.0:443?security=none#Оплатите подписку на сайте",
                "vless://" + Uuid + "@example.com:1?security=none#Новый адрес: t.me/x",
                "vless://" + Uuid + "@127.0.0.1:443?type=h2#h2",
                "ss://" + B64("aes-256-cfb:pw") + "@127.0.0.1:8388#cfb",
                "ss://" + B64("aes-256-gcm:pw") + "@127.0.0.1:8388/?plugin=obfs-local%3Bobfs%3Dhttp#obfs",
                "tuic://u:p@127.0.0.1:443#tuic",
                "vless://" + Uuid + "@127.0.0.1:443?security=none#local"));
            Assert.Empty(r.Errors);
            Assert.Equal(new[] { true, true, false, false, false, false, false }, r.Servers.Select(s => s.Notice));
            // The h2 transport, the aes-256-cfb cipher, the obfs plugin, the tuic scheme and both
            // notices are kept as servers that do not run, not as errors. Only the last link runs.
            Assert.Equal(new[] { false, false, false, false, false, false, true }, r.Servers.Select(s => s.Supported));
            Assert.True(r.Servers.Take(6).All(s => s.Why != ""));
            // A notice keeps its full fragment as its name, so the text is shown as written.
            Assert.Equal("Новый адрес: t.me/x", r.Servers[1].Name);
        }

        [Fact]
        public void ParseText_ReadsXrayConfigsWithRemarksAndBalancers()
        {
            // A base64 JSON array of xray configs yields one json server per element, each named
            // by its remarks.
            var r = Links.ParseText(B64("[" + Balanced + "," + Plain + "]"));
            Assert.Equal(new[] { "Авто", "Один" }, r.Servers.Select(s => s.Name));
            Assert.True(r.Servers.All(s => s.Kind == "json" && s.Supported && s.Config != null));
            Assert.Equal(new[] { true, false }, r.Servers.Select(s => s.Balanced));
            // MainOutbound finds the trojan outbound in the config that has no balancer and no
            // tag.
            Assert.Equal("trojan", Json.Str(XrayConfig.MainOutbound(r.Servers[1]), "protocol"));
        }
    }
}
