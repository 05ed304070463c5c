/*
 * The system side: the scheduler tasks through the schtasks.exe stand-in (its tasks in a folder
 * of this run), and the system proxy as Controller and Engine set, restore and recover it. Each
 * test leaves the proxy settings as it found them.
 */
using System;
using System.IO;
using BrasaVel;
using Xunit;

namespace BrasaVel.Tests
{
    public class SysTests : TestBase, IDisposable
    {
        static SysTests()
        {
            Environment.SetEnvironmentVariable("AV_SCHTASKS_DIR", Path.Combine(Root, "tasks"));
        }

        readonly ProxyBackup before = SysProxy.Read();
        public void Dispose() { SysProxy.Restore(before); }

        static readonly ProxyBackup Foreign = new ProxyBackup { ProxyEnable = 1, ProxyServer = "127.0.0.1:10809", ProxyOverride = "<local>" };

        static void AssertProxy(ProxyBackup want)
        {
            var b = SysProxy.Read();
            Assert.Equal((want.ProxyEnable, want.ProxyServer, want.ProxyOverride, want.AutoConfigURL),
                         (b.ProxyEnable, b.ProxyServer, b.ProxyOverride, b.AutoConfigURL));
        }

        [Fact]
        public void RegisterTasksAndAutostart()
        {
            Assert.Equal(0, Sys.RegisterTasks());
            Assert.Equal(Sys.ExePath, Sys.TaskTarget("CALVOTOR app"));

            Assert.True(Sys.SetAutostart(true));
            Assert.Equal(Sys.ExePath, Sys.TaskTarget("CALVOTOR app autostart"));
            Assert.True(Sys.SetAutostart(false));
            Assert.False(Sys.TaskExists("CALVOTOR app autostart"));
            Assert.Null(Sys.TaskTarget("CALVOTOR app autostart"));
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
