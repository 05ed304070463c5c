/*
 * The system side: the scheduler tasks through the schtasks.exe stand-in (its tasks in a folder
 * of this run), and the system proxy as Controller and Engine set, restore and recover it. Each
 * test leaves the proxy settings as it found them and its cores stopped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using BrasaVel;
using Xunit;

namespace BrasaVel.Tests
{
    public class SysTests : TestBase
    {
        readonly ProxyBackup before = SysProxy.Read();
        readonly List<Controller> made = new List<Controller>();

        public override void Dispose()
        {
            foreach (var c in made) c.Disconnect().Wait();
            SysProxy.Restore(before);
            base.Dispose();
        }

        static readonly ProxyBackup Foreign = new ProxyBackup { ProxyEnable = 1, ProxyServer = "127.0.0.1:10809", ProxyOverride = "<local>" };
        static readonly ProxyBackup Pac = new ProxyBackup { AutoConfigURL = "http://127.0.0.1:1/proxy.pac" };

        static void AssertProxy(ProxyBackup want)
        {
            var b = SysProxy.Read();
            Assert.Equal((want.ProxyEnable, want.ProxyServer, want.ProxyOverride, want.AutoConfigURL),
                         (b.ProxyEnable, b.ProxyServer, b.ProxyOverride, b.AutoConfigURL));
        }

        Controller Connectable(int farPort, string mode)
        {
            var c = new Controller { IsAdmin = true };
            made.Add(c);
            var far = Servers.Vless("far", farPort);
            c.Data.Manual.Add(far);
            c.Data.Selected = far.Id;
            c.S.Mode = mode;
            return c;
        }

        [Fact]
        public async Task ProxyModeTakesTheSystemProxyAndGivesItBack()
        {
            // PAC and proxy both set: the PAC would win over ours, so it goes too.
            var was = new ProxyBackup { ProxyEnable = 1, ProxyServer = Foreign.ProxyServer, ProxyOverride = Foreign.ProxyOverride, AutoConfigURL = Pac.AutoConfigURL };
            SysProxy.Restore(was);
            using (var far = new LocalHttp())
            {
                var c = Connectable(far.Port, "proxy");
                await c.Connect();
                Assert.True(SysProxy.IsOurs(c.Engine.Ports.Http));
                Assert.Equal("", SysProxy.Read().AutoConfigURL);
                Assert.Equal(c.Engine.Ports.Http, c.Data.ProxyOwnedPort);
                await c.Disconnect();
                AssertProxy(was);
                Assert.Null(c.Data.ProxyBackup);
            }
        }

        [Fact]
        public async Task TunSwitchesAForeignProxyOffForItsTime()
        {
            using (var far = new LocalHttp())
                foreach (var foreign in new[] { Foreign, Pac, new ProxyBackup() })
                {
                    SysProxy.Restore(foreign);
                    var c = Connectable(far.Port, "tun");
                    await c.Connect();
                    var during = SysProxy.Read();
                    Assert.Equal((0, ""), (during.ProxyEnable, during.AutoConfigURL));
                    bool wasOn = foreign.ProxyEnable != 0 || foreign.AutoConfigURL != "";
                    Assert.Equal(wasOn ? -1 : 0, c.Data.ProxyOwnedPort);
                    await c.Disconnect();
                    AssertProxy(foreign);
                }
        }

        /// <summary>One element's text in the task's XML, as schtasks gives it back.</summary>
        static string TaskXml(string task, string element)
        {
            using (var p = Process.Start(new ProcessStartInfo("schtasks.exe", "/Query /TN \"" + task + "\" /XML") { UseShellExecute = false, RedirectStandardOutput = true }))
                return XDocument.Parse(p.StandardOutput.ReadToEnd()).Descendants().Single(e => e.Name.LocalName == element).Value;
        }

        [Fact]
        public void RegisterTasksAndAutostart()
        {
            Assert.Equal(0, App.Main(new[] { "--register-tasks" }));
            Assert.Equal(Sys.ExePath, Sys.TaskTarget("CALVOTOR app"));
            // a run starts a new instance beside a running one, on battery too, with no time limit
            Assert.Equal(new[] { "Parallel", "false", "false", "PT0S" }, new[] { "MultipleInstancesPolicy", "DisallowStartIfOnBatteries",
                "StopIfGoingOnBatteries", "ExecutionTimeLimit" }.Select(e => TaskXml("CALVOTOR app", e)));

            Assert.True(Sys.SetAutostart(true));
            Assert.Equal(Sys.ExePath, Sys.TaskTarget("CALVOTOR app autostart"));
            Assert.Equal("--hidden", TaskXml("CALVOTOR app autostart", "Arguments"));
            Assert.True(Sys.SetAutostart(false));
            Assert.False(Sys.TaskExists("CALVOTOR app autostart"));
        }

        [Fact]
        public void RecoverProxyAfterCrash()
        {
            // Our proxy was left on over a foreign one: the foreign one comes back.
            SysProxy.Restore(Foreign);
            var crashed = new Controller();
            crashed.Engine.OnProxyBackup(SysProxy.Enable(20809), 20809);
            new Controller().RecoverProxy();
            AssertProxy(Foreign);

            // A foreign proxy switched off for TUN: it is switched back on.
            crashed = new Controller();
            crashed.Engine.OnProxyBackup(SysProxy.DisableForeign(), -1);
            Assert.Equal(0, SysProxy.Read().ProxyEnable);
            var c = new Controller();
            c.RecoverProxy();
            AssertProxy(Foreign);
            Assert.Null(c.Data.ProxyBackup);

            // Someone else set a proxy since: it stays.
            crashed = new Controller();
            crashed.Engine.OnProxyBackup(SysProxy.Enable(20809), 20809);
            var other = new ProxyBackup { ProxyEnable = 1, ProxyServer = "127.0.0.1:3128" };
            SysProxy.Restore(other);
            new Controller().RecoverProxy();
            AssertProxy(other);
        }
    }
}
