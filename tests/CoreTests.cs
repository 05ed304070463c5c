/*
 * The core stand-ins as the program runs them: Controller.Connect starts them in proxy and TUN
 * mode, requests through the core's SOCKS and HTTP ports reach the selected server's far end (or
 * the destination, for a domain sent direct), Engine's telemetry reports the connection, a config
 * the core refuses fails Connect with the core's reason, and SelfTest checks a file of links.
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
        readonly Controller c = new Controller();

        public CoreTests() { Environment.SetEnvironmentVariable("AV_TEST_NOSYSPROXY", "1"); }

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

        /// <summary>A json config whose routing rule names an outbound it does not have.</summary>
        static Dictionary<string, object> Refused()
        {
            return Json.D("outbounds", Json.L(Servers.Vless("x", 1).Outbound),
                "routing", Json.D("rules", Json.L(Json.D("type", "field", "domain", Json.L("domain:a.test"), "outboundTag", "nowhere"))));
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
        public async Task TunModeStartsBothCores()
        {
            using (var far = new LocalHttp())
            {
                c.IsAdmin = true;
                Use(Servers.Vless("far", far.Port), "tun");
                await c.Connect();
                Assert.Equal("on", c.Engine.Status);
                Assert.True(await Net.SocksHttpDelay(c.Engine.Ports.Socks, "localhost", "/", 5000) >= 0);
                Assert.Equal(1, far.Hits);
            }
        }

        [Fact]
        public async Task ConfigTheCoreRefusesFailsConnectWithItsReason()
        {
            Use(new Server { Id = "bad", Name = "bad", Kind = "json", Supported = true, Config = Refused() }, "proxy");
            var e = await Assert.ThrowsAsync<InvalidOperationException>(() => c.Connect());
            Assert.Contains("nowhere", e.Message);
            Assert.DoesNotContain("Failed to start", e.Message);
            Assert.Equal("off", c.Engine.Status);
            Assert.Equal(e.Message, c.LastError);
        }

        [Fact]
        public void SelfTestRunsEveryServerThroughTheCoreTest()
        {
            string links = Path.Combine(Store.Dir, "links.txt"), bad = Path.Combine(Store.Dir, "bad.json"), report = Path.Combine(Store.Dir, "report.txt");
            File.WriteAllText(links, "vless://6f1c1a52-0d2c-4a4e-9b1e-2b8f3d2c6a11@127.0.0.1:443?type=tcp&security=reality&pbk=k&sid=01&sni=a.test#R\n" +
                                     "trojan://pw@127.0.0.1:443?type=ws&path=%2Fw#T\n");
            File.WriteAllText(bad, Json.Stringify(Refused()));
            Environment.SetEnvironmentVariable("AV_SELFTEST_OUT", report);
            try
            {
                Assert.Equal(0, SelfTest.Run(new[] { links }));
                Assert.Contains("прокси 2/2, TUN 2/2", File.ReadAllText(report));
                Assert.Equal(1, SelfTest.Run(new[] { bad }));
                var text = File.ReadAllText(report);
                Assert.Contains("прокси 0/1, TUN 0/1", text);
                Assert.Contains("outbound tag not found: nowhere", text);
            }
            finally { Environment.SetEnvironmentVariable("AV_SELFTEST_OUT", null); }
        }
    }
}
