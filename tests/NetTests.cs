/*
 * Net and TlsPinger as the controller uses them: pings through a tester core and by TLS or TCP, the
 * speed race, the watchdog's failover, and the port choice. Live servers are local far ends, dead
 * ones a closed port; the core is the xray stand-in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BrasaVel.Tests
{
    public class NetTests : TestBase
    {
        /// <summary>
        /// TestBase's constructor runs first and clears AV_TEST_NOSYSPROXY, so setting it to 1 here
        /// wins and keeps every controller in these tests off the system proxy.
        /// </summary>
        public NetTests() { Environment.SetEnvironmentVariable("AV_TEST_NOSYSPROXY", "1"); }

        /// <summary>
        /// Fails the test when t is still running after ms milliseconds: WhenAny returns the Delay
        /// task in that case and Assert.Same breaks. Awaiting t afterwards rethrows its exception,
        /// which WhenAny on its own would not.
        /// </summary>
        static async Task Within(Task t, int ms)
        {
            Assert.Same(t, await Task.WhenAny(t, Task.Delay(ms)));
            await t;
        }

        /// <summary>
        /// Binds port 0 so the OS hands out a free port, then releases it, so a connect to that
        /// port is refused as long as nothing else takes it meanwhile.
        /// </summary>
        internal static int ClosedPort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        /// <summary>A json config whose main outbound is the vless key of Servers.Vless.</summary>
        static Server JsonAt(string name, int port)
        {
            // A direct freedom outbound is listed ahead of the vless one, so the vless outbound is
            // not the first in the list.
            return new Server
            {
                Id = "t-" + name, Name = name, Kind = "json", Supported = true,
                Config = Json.D("outbounds", Json.L(Json.D("protocol", "freedom", "tag", "direct"), Servers.Vless(name, port).Outbound))
            };
        }

        [Fact]
        public async Task ProxyPingStoresLiveAndDeadAndReportsEachOnce()
        {
            using (var far = new LocalHttp())
            {
                var C = new Controller();
                var live = Servers.Vless("live", far.Port);
                var dead = Servers.Vless("dead", ClosedPort());
                // no proxy outbound at all: nothing to measure through
                var bare = new Server { Id = "t-bare", Name = "bare", Kind = "json", Supported = true, Config = Json.D("outbounds", Json.L(Json.D("protocol", "freedom"))) };
                // Two reachable servers (a vless key and a json config, both at the far end), one
                // at a refused port, and one with nothing to measure.
                C.Data.Manual.AddRange(new[] { live, dead, bare, JsonAt("json", far.Port) });
                var seen = new List<string>();
                // Reports may come from different threads, so the handler locks the list before
                // adding.
                C.Pinged += (s, ms, kind) => { lock (seen) seen.Add(s.Id); };

                // With a null first argument all four manual servers are measured; the 40 s bound
                // leaves room for the dead server to fail.
                await Within(C.Ping(null, "proxy"), 40000);

                // A measured delay is zero or more; a failure is stored as -1.
                Assert.True(C.Data.Pings[live.Id].Ms >= 0);
                Assert.Equal("proxy", C.Data.Pings[live.Id].Kind);
                Assert.True(C.Data.Pings["t-json"].Ms >= 0);
                // failures are stored only by the retry pass
                Assert.Equal(-1, C.Data.Pings[dead.Id].Ms);
                Assert.Equal(-1, C.Data.Pings[bare.Id].Ms);
                // Both sides are sorted, so only which Ids were reported and how often is
                // compared, not their order; each of the four appears exactly once.
                Assert.Equal(new[] { bare.Id, dead.Id, "t-json", live.Id }.OrderBy(x => x), seen.OrderBy(x => x));
                // The last request that reached the far end named this host, the one the proxy
                // ping asks for.
                Assert.Equal("cp.cloudflare.com", far.LastHost);
            }
        }

        [Fact]
        public async Task TcpPingTimesTheHandshakeOfATlsServerAndTheConnectOfOneWithout()
        {
            // The relay's target is a refused port, so its forwarding thread fails to connect and
            // disposes each accepted client at once, without a byte of TLS.
            using (var tls = new TlsFarEnd())
            using (var plain = new SlowRelay(ClosedPort(), 0))
            {
                var C = new Controller();
                // With security=tls and an sni, the tcp mode times a TLS handshake against
                // TlsFarEnd and records the kind as "tls".
                var live = Servers.Vless("live", tls.Port, "security=tls&sni=www.example.com");
                var dead = Servers.Vless("dead", ClosedPort(), "security=tls");
                // the port accepts, then closes without a TLS handshake
                var noHandshake = Servers.Vless("plain", plain.Port, "security=tls");
                // The userinfo is base64 of method and password. The server points at the same
                // dropping relay as noHandshake, where only a bare TCP connect can succeed.
                var ss = Links.ParseText("ss://" + Convert.ToBase64String(Encoding.UTF8.GetBytes("aes-256-gcm:pw")) + "@127.0.0.1:" + plain.Port + "#ss").Servers.Single();
                C.Data.Manual.AddRange(new[] { live, dead, noHandshake, ss, JsonAt("json", tls.Port) });

                await Within(C.Ping(null, "tcp"), 30000);

                Assert.True(C.Data.Pings[live.Id].Ms >= 0);
                Assert.Equal("tls", C.Data.Pings[live.Id].Kind);
                // a json server is measured at its main outbound's server
                Assert.True(C.Data.Pings["t-json"].Ms >= 0);
                // Both the refused port and the relay that drops the connection store -1.
                Assert.Equal(-1, C.Data.Pings[dead.Id].Ms);
                Assert.Equal(-1, C.Data.Pings[noHandshake.Id].Ms);
                // shadowsocks has no TLS: its plain TCP connect is timed
                Assert.True(C.Data.Pings[ss.Id].Ms >= 0);
            }
        }

        [Fact]
        public async Task FastestPicksTheFasterLiveServerAndConnects()
        {
            // The same TLS far end is reached directly and through a relay that waits 400 ms
            // before forwarding, so the two live servers differ only in delay.
            using (var tls = new TlsFarEnd())
            using (var relay = new SlowRelay(tls.Port, 400))
            {
                var C = new Controller();
                // Fastest ends by connecting, so the mode is set first. The finally block
                // disconnects even when an assertion fails.
                C.S.Mode = "proxy";
                var slow = Servers.Vless("slow", relay.Port, "security=tls");
                var fast = Servers.Vless("fast", tls.Port, "security=tls");
                C.Data.Manual.AddRange(new[] { Servers.Vless("dead", ClosedPort(), "security=tls"), slow, fast });
                try
                {
                    await Within(C.Fastest(null), 30000);
                    // The relay sleeps before it opens the forward connection, so a handshake
                    // through it cannot finish in under 400 ms.
                    Assert.True(C.Data.Pings[slow.Id].Ms >= 400);
                    // The dead server fails and the slow one loses the race, so the direct one is
                    // selected and connected.
                    Assert.Equal(fast.Id, C.Data.Selected);
                    Assert.Equal("on", C.Engine.Status);
                }
                finally { await Within(C.Disconnect(), 10000); }
            }
        }

        [Fact]
        public async Task WatchdogLeavesAServerThatStopsAnswering()
        {
            using (var a = new LocalHttp())
            using (var b = new LocalHttp())
            {
                var C = new Controller();
                C.S.Mode = "proxy";
                var A = Servers.Vless("a", a.Port);
                var B = Servers.Vless("b", b.Port);
                C.Data.Manual.AddRange(new[] { A, B });
                Server from = null, to = null;
                // FailedOver is raised away from the test's flow; the event lets the test block
                // until it fires, with an upper bound.
                var done = new ManualResetEventSlim();
                C.FailedOver += (f, t) => { from = f; to = t; done.Set(); };
                try
                {
                    await Within(C.Select(A), 10000);
                    await Within(C.Connect(), 20000);
                    // Stopping a's listener makes every later probe through A fail.
                    a.Dispose();
                    // 20 s of grace after the start, then three failed probes 5 s apart
                    Assert.True(await Task.Run(() => done.Wait(90000)));
                    Assert.Equal(A.Id, from.Id);
                    Assert.Equal(B.Id, to.Id);
                    // After the failover B is the selected server and the engine is still on.
                    Assert.Equal(B.Id, C.Data.Selected);
                    Assert.Equal("on", C.Engine.Status);
                }
                finally { await Within(C.Disconnect(), 10000); }
            }
        }

        [Fact]
        public void PickPortsTakesTheConfiguredPortsOnlyWhenFree()
        {
            // A listener holding the configured port keeps it busy for the first PickPorts call.
            var held = new TcpListener(IPAddress.Loopback, 0);
            held.Start();
            int port = ((IPEndPoint)held.LocalEndpoint).Port;
            // Socks and Http are configured to the same port, so even when that port is free only
            // one of them can have it.
            var s = new Settings { SocksPort = port, HttpPort = port, AllowLan = true };
            var p = Net.PickPorts(s);
            Assert.NotEqual(port, p.Socks);
            // The three chosen ports all differ, so the duplicate in the settings is resolved as
            // well.
            Assert.Equal(3, new[] { p.Socks, p.Http, p.Metrics }.Distinct().Count());
            held.Stop();
            // Once the port is released it is taken again for Socks.
            Assert.Equal(port, Net.PickPorts(s).Socks);
        }

        /// <summary>Forwards each connection to 127.0.0.1:target after a delay, so a server looks slower.</summary>
        class SlowRelay : IDisposable
        {
            readonly TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            public int Port => ((IPEndPoint)l.LocalEndpoint).Port;

            /// <summary>
            /// One thread accepts connections and gives each its own thread. That thread sleeps
            /// delayMs before connecting to target, so the whole session, handshake included,
            /// starts late.
            /// </summary>
            public SlowRelay(int target, int delayMs)
            {
                l.Start();
                new Thread(() =>
                {
                    while (true)
                    {
                        TcpClient c;
                        // Stop in Dispose makes AcceptTcpClient throw, which ends the accept loop.
                        try { c = l.AcceptTcpClient(); } catch { return; }
                        new Thread(() =>
                        {
                            Thread.Sleep(delayMs);
                            try
                            {
                                using (c) using (var t = new TcpClient("127.0.0.1", target))
                                {
                                    var a = c.GetStream().CopyToAsync(t.GetStream());
                                    var b = t.GetStream().CopyToAsync(c.GetStream());
                                    // The relay ends when either direction finishes or after 10 s;
                                    // leaving the usings then closes both sockets.
                                    Task.WaitAny(new[] { a, b }, 10000);
                                }
                            }
                            catch { }
                        }) { IsBackground = true }.Start();
                    }
                }) { IsBackground = true }.Start();
            }

            public void Dispose() { l.Stop(); }
        }
    }
}
