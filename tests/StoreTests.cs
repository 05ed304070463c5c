/*
 * Checks how Store keeps state.json in the data folder that TestBase wipes before each test. The
 * tests cover a save read back by a fresh Store, the migration of a file with no version, a
 * delayed save whose write fails followed by one that lands, and the recovery of a broken file.
 * State is always read through a new Store, so only what reached the disk counts. Save(true) is
 * read back straight away, while Save() writes later on a timer thread, which is why the failure
 * test polls with Until.
 */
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
            a.Data.Subs.Add(new Sub { Id = "s1", Url = "https://sub.example/x", Servers = { Servers.Vless("de", 443) } });
            a.Data.Settings.AppRules["steam.exe"] = "direct";
            a.Data.ProxyBackup = new ProxyBackup { ProxyEnable = 1, ProxyServer = "10.0.0.1:3128" };
            // The immediate save is needed for the new Store on the next line to find the data.
            a.Save(true);

            var b = new Store().Data;
            // Reading the address through settings.vnext[0] shows that the server's whole outbound
            // survived as JSON.
            Assert.Equal("127.0.0.1", Json.Str(Json.Arr(Json.Get(Json.Get(b.Subs.Single().Servers.Single().Outbound, "settings"), "vnext")).First(), "address"));
            Assert.Equal("direct", b.Settings.AppRules["steam.exe"]);
            Assert.Equal((1, "10.0.0.1:3128"), (b.ProxyBackup.ProxyEnable, b.ProxyBackup.ProxyServer));
        }

        [Fact]
        public void StateWithoutVersionIsMigratedAndStalePingsDropped()
        {
            // written before versioning: proxy mode, smart route and LAN on; a "tcp" ping and one
            // of a server that is gone
            Server de = Servers.Vless("de", 443), nl = Servers.Vless("nl", 8443);
            File.WriteAllText(Path.Combine(Store.Dir, "state.json"), "{\"Settings\":{\"Mode\":\"proxy\",\"Route\":\"smart\",\"AllowLan\":true},"
                + "\"Manual\":[" + Json.Stringify(de) + "," + Json.Stringify(nl) + "],\"Pings\":{\"" + de.Id + "\":{\"Ms\":1,\"Kind\":\"tls\"},"
                + "\"" + nl.Id + "\":{\"Ms\":1,\"Kind\":\"tcp\"},\"gone\":{\"Ms\":1,\"Kind\":\"tls\"}}}");
            var d = new Store().Data;
            // The migration moves the old settings to version 2 values: tun mode, global route and
            // LAN off.
            Assert.Equal((2, "tun", "global", false), (d.Version, d.Settings.Mode, d.Settings.Route, d.Settings.AllowLan));
            // Of the three pings only de's is kept: nl's has the "tcp" kind and "gone" names no
            // server.
            Assert.Equal(new[] { de.Id }, d.Pings.Keys);
        }

        [Fact]
        public void FailedDelayedWriteIsLoggedAndTheNextSaveLands()
        {
            // state.json taken by a folder: the write on the timer's thread fails
            string file = Path.Combine(Store.Dir, "state.json");
            var s = new Store();
            // A directory at the file's path makes the write fail.
            Directory.CreateDirectory(file);
            s.Save();
            string log = Path.Combine(Store.LogDir, "app.log");
            Assert.True(Until(() => File.Exists(log) && File.ReadAllText(log).Contains("состояние не записано")));

            // With the folder gone the next delayed save can land; a new Store reading "kept"
            // proves it reached the disk.
            Directory.Delete(file);
            s.Data.Selected = "kept";
            s.Save();
            Assert.True(Until(() => File.Exists(file) && new Store().Data.Selected == "kept"));
        }

        [Fact]
        public void BrokenStateIsRecovered()
        {
            string file = Path.Combine(Store.Dir, "state.json");
            // beyond repair: no .tmp or .bak, yet the subscription addresses survive
            File.WriteAllText(file, "{\"Version\":2,\"Subs\":[{\"Id\":\"x\",\"Url\":\"https://sub.example/a\",\"Servers\":[{\"Na");
            var s = new Store();
            Assert.Equal("https://sub.example/a", s.Data.Subs.Single().Url);
            // The unreadable file is set aside as .old.
            Assert.True(File.Exists(file + ".old"));

            // a good .bak wins over scraping
            s.Data.Subs[0].Name = "kept";
            s.Save(true);
            // The second save ensures a .bak holding the renamed subscription exists before the
            // file is broken.
            s.Save(true);
            File.WriteAllText(file, "{broken");
            var r = new Store();
            // Recovered names the file the state was read from.
            Assert.Equal("state.json.bak", r.Recovered);
            Assert.Equal("kept", r.Data.Subs.Single().Name);
        }
    }
}
