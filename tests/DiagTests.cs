/*
 * Runs Diag.RunAll against two servers, one a live TLS far end and one on a closed port. It sets a
 * system proxy to a fixed address and aims the MTU probe at loopback. It then checks that each of
 * the eight steps reports twice in a fixed order: first "run", then a verdict. The previous proxy
 * settings are read first and restored in finally, even if RunAll throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace BrasaVel.Tests
{
    public class DiagTests : TestBase
    {
        [Fact]
        public async Task RunAllReportsEightStepsInOrder()
        {
            Environment.SetEnvironmentVariable("AV_MTU_HOST", "127.0.0.1");
            var was = SysProxy.Read();
            SysProxy.Restore(new ProxyBackup { ProxyEnable = 1, ProxyServer = "10.9.9.9:3128" });
            var steps = new List<DiagStep>();
            try
            {
                using (var live = new TlsFarEnd())
                {
                    var servers = new List<Server> { Servers.Vless("live", live.Port), Servers.Vless("dead", NetTests.ClosedPort()) };
                    await Diag.RunAll(servers, 20809, s => { lock (steps) steps.Add(s); });
                }
            }
            finally { SysProxy.Restore(was); }

            var ids = new[] { "net", "clock", "conflict", "proxy", "dns", "ipv6", "mtu", "servers" };
            // Each id appears twice in a row, as in "net", "net", "clock", "clock", so even
            // indexes are the start reports and odd ones are the results.
            Assert.Equal(ids.SelectMany(id => new[] { id, id }), steps.Select(s => s.Id));
            Assert.All(steps.Where((s, i) => i % 2 == 0), s => Assert.Equal("run", s.State));
            var v = steps.Where((s, i) => i % 2 == 1).ToDictionary(s => s.Id);
            Assert.Equal("ok", v["mtu"].State);
            Assert.Equal("warn", v["proxy"].State);
            Assert.Contains("10.9.9.9:3128", v["proxy"].Text);
            Assert.Equal("warn", v["servers"].State);
            Assert.Contains("отвечают 1 из 2", v["servers"].Text);
        }
    }
}
