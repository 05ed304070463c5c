/*
 * The core stand-ins as the program runs them: Controller.Connect starts them in proxy and TUN
 * mode, requests through the core's SOCKS and HTTP ports reach the selected server's far end (or
 * the destination, for a domain sent direct), Engine's telemetry reports the connection, a server
 * switch under TUN keeps the running tunnel, a config the core refuses fails Connect with the
 * core's reason, and one it accepts connects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using BrasaVel;
using Xunit;

namespace BrasaVel.Tests
{
    public class CoreTests : TestBase
    {
        readonly Controller c;

        // made after TestBase has emptied the data folder, so no earlier test's state.json is loaded
        public CoreTests() { Environment.SetEnvironmentVariable("AV_TEST_NOSYSPROXY", "1"); c = new Controller(); }

        public override void Dispose()
        {
            c.Disconnect().Wait();
            base.Dispose();
        }

        void Use(Server s, string mode)
        {
            c.Data.Manual.Add(s);
            c.Data.Selected = s.Id;
            c.S.Mode = mode;
        }

        /// <summary>A plain HTTP request for url through the core's HTTP port; the status line of the answer.</summary>
        static string ViaHttp(int port, string url)
        {
            using (var t = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 5000 })
            {
                var s = t.GetStream();
                var req = Encoding.ASCII.GetBytes("GET " + url + " HTTP/1.1\r\nHost: " + new Uri(url).Authority + "\r\nConnection: close\r\n\r\n");
                s.Write(req, 0, req.Length);
                return new StreamReader(s).ReadLine();
            }
        }

        [Fact]
        public async Task ProxyModeCarriesRequestsToTheServerAndReportsThem()
        {
            using (var far = new LocalHttp())
            using (var dest = new LocalHttp())
            {
                Traffic traffic = null;
                var flows = new List<Flow>();
                c.Engine.TrafficTick += t => traffic = t;
                c.Engine.FlowsTick += f => { lock (flows) flows.AddRange(f); };
                Use(Servers.Vless("far", far.Port), "proxy");
                await c.Connect();
                Assert.Equal("on", c.Engine.Status);

                // "localhost" is a name, so no private-range rule matches it: it goes to the server.
                var url = "http://localhost:" + dest.Port + "/";
                Assert.True(await Net.SocksHttpDelay(c.Engine.Ports.Socks, "localhost", "/", 5000) >= 0);
                Assert.StartsWith("HTTP/1.1 204", ViaHttp(c.Engine.Ports.Http, url));
                Assert.Equal(2, far.Hits);
                Assert.Equal(0, dest.Hits);

                Assert.True(Until(() => traffic != null && traffic.TotalUp > 0 && traffic.TotalDown > 0));
                Assert.True(Until(() => { lock (flows) return flows.Count(f => f.Host == "localhost" && f.Via == "proxy" && f.Route == "vpn") == 2; }));

                // A domain sent direct reaches the destination itself.
                await c.SetDomainRule("localhost", "direct");
                Assert.Equal("on", c.Engine.Status);
                Assert.StartsWith("HTTP/1.1 204", ViaHttp(c.Engine.Ports.Http, url));
                Assert.Equal(2, far.Hits);
                Assert.Equal(1, dest.Hits);
            }
        }

        [Fact]
        public async Task TunModeRunsTheTunnelAndKeepsItAcrossAServerSwitch()
        {
            using (var far = new LocalHttp())
            {
                var log = new List<string>();
                c.Engine.LogAdded += l => { lock (log) log.Add(l.Text); };
                c.IsAdmin = true;
                c.S.AppRules["steam.exe"] = "direct";
                Use(Servers.Vless("far", far.Port), "tun");
                await c.Connect();
                Assert.Equal("on", c.Engine.Status);
                lock (log) Assert.Contains(log, l => l.StartsWith("[туннель] ") && l.Contains("sing-box started"));
                // xray gets a proxy-mode copy of the settings; the app rules go to the tunnel
                string run = Path.Combine(Store.Dir, "run");
                var xray = Json.Obj(Json.Parse(File.ReadAllText(Path.Combine(run, "config.json"))));
                Assert.Equal(new[] { "socks", "http" }, Json.Arr(Json.Get(xray, "inbounds")).Select(x => Json.Str(x, "tag")));
                Assert.Contains("steam.exe", File.ReadAllText(Path.Combine(run, "tun.json")));
                Assert.Equal("tun", c.S.Mode);
                Assert.True(await Net.SocksHttpDelay(c.Engine.Ports.Socks, "localhost", "/", 5000) >= 0);
                Assert.Equal(1, far.Hits);

                // another server with the same TUN settings: only xray is restarted
                var next = Servers.Vless("next", far.Port);
                c.Data.Manual.Add(next);
                await c.Select(next);
                Assert.Equal("on", c.Engine.Status);
                lock (log)
                {
                    Assert.Contains(log, l => l.Contains("next · TUN (туннель уже поднят)"));
                    Assert.Single(log, l => l.Contains("sing-box started"));
                }
            }
        }

        [Fact]
        public async Task ConnectFailsWithTheCoresReasonAndRunsWhatTheCoreAccepts()
        {
            // a REALITY link without pbk: the core refuses its empty public key
            Use(Links.ParseText("vless://6f1c1a52-0d2c-4a4e-9b1e-2b8f3d2c6a11@127.0.0.1:443?security=reality&sni=a.test#R").Servers.Single(), "proxy");
            var e = await Assert.ThrowsAsync<InvalidOperationException>(() => c.Connect());
            Assert.Contains("REALITY \"publicKey\"", e.Message);
            Assert.DoesNotContain("Failed to start", e.Message);
            Assert.Equal("off", c.Engine.Status);
            Assert.Equal(e.Message, c.LastError);

            // a subscription's json config whose rules name an api inbound and outbound it lacks
            Use(Links.ParseText(LinksTests.ApiJson).Servers.Single(), "proxy");
            await c.Connect();
            Assert.Equal("on", c.Engine.Status);
        }
    }
}
