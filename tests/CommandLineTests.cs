/*
 * Tests of the one-shot command-line modes run through App.Main as the command line starts them:
 * --apply-update hands the stage folder to the update helper and exits with its code, and
 * --uninstall-admin ends the other copies of the app, spares the one that waits, and deletes the
 * scheduler tasks (the schtasks.exe stand-in keeps them in this run's folder).
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace BrasaVel.Tests
{
    public class CommandLineTests : TestBase
    {
        [Fact]
        public void ApplyUpdateExitsWithTheHelpersCode()
        {
            string stage = Path.Combine(Store.Dir, "update", "9.0.0");
            Directory.CreateDirectory(stage);
            string manifest = Json.Stringify(Json.D("app", "CALVOTOR app", "version", "9.0.0",
                "files", Json.L(Json.D("p", "CALVOTOR app.exe", "h", new string('a', 64), "s", 1))));
            File.WriteAllText(Path.Combine(stage, "signed.json"), UpdateServer.JunkSigned(manifest));

            Assert.Equal(Updater.HelperBadSig, App.Main(new[] { "--apply-update", stage }));
            Assert.Equal(1, App.Main(new[] { "--apply-update" }));
        }

        [Fact]
        public void UninstallAdminEndsOtherCopiesAndDeletesTasks()
        {
            // Two stand-in copies of the app: processes named "CALVOTOR app" (a copy of sleep).
            string dir = Path.Combine(Root, "copies");
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, "CALVOTOR app");
            if (!File.Exists(exe)) File.Copy("/bin/sleep", exe);
            Process Copy() => Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false });
            Process waiting = Copy(), other = Copy();
            try
            {
                // The uninstall ends every other process of that name on this machine, so it runs
                // only when there are no others than these two.
                var foreign = Process.GetProcessesByName("CALVOTOR app").Select(p => p.Id).Except(new[] { waiting.Id, other.Id }).ToList();
                if (foreign.Count > 0) Assert.Fail("other copies of the app are running (" + string.Join(", ", foreign) + "); the uninstall would end them");
                Assert.Equal(0, Sys.RegisterTasks());
                Assert.True(Sys.SetAutostart(true));

                Assert.Equal(0, App.Main(new[] { "--uninstall-admin", waiting.Id.ToString() }));

                Assert.True(other.WaitForExit(5000));
                Assert.False(waiting.HasExited);
                Assert.False(Sys.TaskExists("CALVOTOR app"));
                Assert.False(Sys.TaskExists("CALVOTOR app autostart"));
            }
            finally
            {
                foreach (var p in new[] { waiting, other })
                    using (p) if (!p.HasExited) { p.Kill(); p.WaitForExit(); }
            }
        }
    }
}
