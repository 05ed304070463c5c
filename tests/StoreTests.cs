using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace BrasaVel.Tests
{
    public class StoreTests : TestBase
    {
        [Fact]
        public void StateRoundTripsThroughStateJson()
        {
            var a = new Store();
            var srv = Servers.Vless("de", 443);
            a.Data.Subs.Add(new Sub { Id = "s1", Url = "https://sub.example/x", Name = "Prov", AutoName = true,
                Meta = new SubMeta { Title = "Prov", Total = 100, Expire = 1800000000 }, Servers = { srv }, UpdatedAt = 42 });
            a.Data.Manual.Add(Servers.Vless("nl", 8443));
            a.Data.Selected = srv.Id;
            a.Data.Pings[srv.Id] = new PingResult { Ms = 120, Kind = "tls", At = 7 };
            a.Data.Settings.Mode = "proxy";
            a.Data.Settings.AppRules["steam.exe"] = "direct";
            a.Data.Settings.DomainRules["example.org"] = "vpn";
            a.Data.ProxyBackup = new ProxyBackup { ProxyEnable = 1, ProxyServer = "10.0.0.1:3128" };
            a.Data.ProxyOwnedPort = -1;
            a.Save(true);

            var b = new Store().Data;
            Assert.Equal("Prov", b.Subs.Single().Meta.Title);
            Assert.Equal(1800000000, b.Subs[0].Meta.Expire);
            Assert.Equal("127.0.0.1", Json.Str(Json.Arr(Json.Get(Json.Get(b.Subs[0].Servers[0].Outbound, "settings"), "vnext")).First(), "address"));
            Assert.Equal(8443, b.Manual.Single().Port);
            Assert.Equal(srv.Id, b.Selected);
            Assert.Equal(120, b.Pings[srv.Id].Ms);
            Assert.Equal("proxy", b.Settings.Mode);
            Assert.Equal("direct", b.Settings.AppRules["steam.exe"]);
            Assert.Equal("vpn", b.Settings.DomainRules["example.org"]);
            Assert.Equal("10.0.0.1:3128", b.ProxyBackup.ProxyServer);
            Assert.Equal(-1, b.ProxyOwnedPort);
        }

        [Fact]
        public void FreshStateIsMigratedAndStalePingsDropped()
        {
            var a = new Store();
            Assert.Equal(2, a.Data.Version);
            Assert.Equal("tun", a.Data.Settings.Mode);
            Assert.NotEqual(10808, a.Data.Settings.SocksPort);
            a.Data.Manual.Add(Servers.Vless("de", 443));
            a.Data.Pings["t-de"] = new PingResult { Ms = 1, Kind = "tcp" };
            a.Data.Pings["gone"] = new PingResult { Ms = 1, Kind = "tls" };
            a.Save(true);
            Assert.Empty(new Store().Data.Pings);
        }

        [Fact]
        public void BrokenStateIsRecovered()
        {
            string file = Path.Combine(Store.Dir, "state.json");
            // beyond repair: no .tmp or .bak, yet the subscription addresses survive
            File.WriteAllText(file, "{\"Version\":2,\"Subs\":[{\"Id\":\"x\",\"Url\":\"https://sub.example/a\",\"Servers\":[{\"Na");
            var s = new Store();
            Assert.Equal("https://sub.example/a", s.Data.Subs.Single().Url);
            Assert.True(File.Exists(file + ".old"));

            // a good .bak wins over scraping
            s.Data.Subs[0].Name = "kept";
            s.Save(true);
            s.Save(true);
            File.WriteAllText(file, "{broken");
            var r = new Store();
            Assert.Equal("state.json.bak", r.Recovered);
            Assert.Equal("kept", r.Data.Subs.Single().Name);
        }
    }
}
