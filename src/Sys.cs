/*
 * The system side of the app. SysProxy owns the current user's Windows proxy settings under
 * Internet Settings in HKCU and tells WinINet of each change; ProxyBackup carries the values it
 * replaced, so they can be put back (state.json keeps one across a crash). Sys answers whether
 * the process is elevated and where its exe is, keeps the Task Scheduler tasks that start the app
 * elevated without a prompt ("CALVOTOR app" on demand, "CALVOTOR app autostart" at logon) through
 * schtasks.exe, asks for elevation through UAC, and lists the running programs for the apps panel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BrasaVel
{
    /// <summary>
    /// The proxy values as they stood; empty strings stand for values that were absent.
    /// </summary>
    public class ProxyBackup { public int ProxyEnable; public string ProxyServer = "", ProxyOverride = "", AutoConfigURL = ""; }

    public static class SysProxy
    {
        const string Key = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        /// <summary>
        /// Loopback, the private ranges and plain host names go around our proxy.
        /// </summary>
        static readonly string Bypass = "localhost;127.*;10.*;"
            + string.Join(";", Enumerable.Range(16, 16).Select(i => "172." + i + ".*")) + ";192.168.*;<local>";

        [DllImport("wininet.dll")]
        static extern bool InternetSetOption(IntPtr hInternet, int option, IntPtr buffer, int length);

        public static ProxyBackup Read()
        {
            using (var k = Registry.CurrentUser.OpenSubKey(Key))
                return new ProxyBackup
                {
                    ProxyEnable = k?.GetValue("ProxyEnable") is int e ? e : 0,
                    ProxyServer = k?.GetValue("ProxyServer") as string ?? "",
                    ProxyOverride = k?.GetValue("ProxyOverride") as string ?? "",
                    AutoConfigURL = k?.GetValue("AutoConfigURL") as string ?? ""
                };
        }

        /// <summary>
        /// Our proxy replaces whatever was set, a PAC included, since WinINet would consult the PAC
        /// first.
        /// </summary>
        public static ProxyBackup Enable(int httpPort)
        {
            var was = Read();
            Write(new ProxyBackup { ProxyEnable = 1, ProxyServer = "127.0.0.1:" + httpPort, ProxyOverride = Bypass });
            return was;
        }

        /// <summary>
        /// Any enabled proxy or PAC counts as foreign; both are switched off, the rest is kept.
        /// </summary>
        public static ProxyBackup DisableForeign()
        {
            var was = Read();
            if (was.ProxyEnable == 0 && was.AutoConfigURL == "") return null;
            Write(new ProxyBackup { ProxyServer = was.ProxyServer, ProxyOverride = was.ProxyOverride });
            return was;
        }

        public static void Restore(ProxyBackup b) { Write(b); }

        public static bool IsOurs(int port)
        {
            var b = Read();
            return b.ProxyEnable != 0 && b.ProxyServer == "127.0.0.1:" + port;
        }

        static void Write(ProxyBackup b)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(Key))
            {
                k.SetValue("ProxyEnable", b.ProxyEnable, RegistryValueKind.DWord);
                foreach (var (name, value) in new[] { ("ProxyServer", b.ProxyServer), ("ProxyOverride", b.ProxyOverride), ("AutoConfigURL", b.AutoConfigURL) })
                    if (string.IsNullOrEmpty(value)) k.DeleteValue(name, false);
                    else k.SetValue(name, value);
            }
            // INTERNET_OPTION_SETTINGS_CHANGED, then INTERNET_OPTION_REFRESH. Without wininet.dll
            // (Mono) there is nobody to tell.
            try
            {
                InternetSetOption(IntPtr.Zero, 39, IntPtr.Zero, 0);
                InternetSetOption(IntPtr.Zero, 37, IntPtr.Zero, 0);
            }
            catch { }
        }
    }

    public static class Sys
    {
        const string TaskName = "CALVOTOR app", AutoName = "CALVOTOR app autostart";

        /// <summary>
        /// The app's own assembly file, also when another host has loaded it.
        /// </summary>
        public static string ExePath => typeof(Sys).Assembly.Location;

        public static bool IsAdmin()
        {
            using (var id = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Runs schtasks.exe with the arguments and gives its exit code and standard output; -1
        /// when it could not be started.
        /// </summary>
        static int Schtasks(string args, out string output)
        {
            output = "";
            try
            {
                using (var p = Process.Start(new ProcessStartInfo("schtasks.exe", args)
                    { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }))
                {
                    output = p.StandardOutput.ReadToEnd();
                    p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            catch (Win32Exception) { return -1; }
        }

        static bool Schtasks(string args) { return Schtasks(args, out _) == 0; }

        /// <summary>
        /// Creates the task from task XML, which needs elevation for its HighestAvailable run
        /// level. Parallel lets a run start a new instance while one is up (it then finds the
        /// mutex and shows the running window); no battery rule and no time limit stop the app.
        /// schtasks reads the file as UTF-16, as its declaration says.
        /// </summary>
        static bool Create(string name, string triggers, string args)
        {
            string xml = "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\n"
                + "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\n"
                + "  <Triggers>" + triggers + "</Triggers>\n"
                + "  <Principals><Principal id=\"Author\"><LogonType>InteractiveToken</LogonType><RunLevel>HighestAvailable</RunLevel></Principal></Principals>\n"
                + "  <Settings>\n    <MultipleInstancesPolicy>Parallel</MultipleInstancesPolicy>\n"
                + "    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>\n    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>\n"
                + "    <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>\n  </Settings>\n"
                + "  <Actions Context=\"Author\"><Exec><Command>" + WebUtility.HtmlEncode(ExePath) + "</Command>"
                + (args == "" ? "" : "<Arguments>" + WebUtility.HtmlEncode(args) + "</Arguments>") + "</Exec></Actions>\n</Task>\n";
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllText(file, xml, Encoding.Unicode);
                return Schtasks("/Create /TN \"" + name + "\" /XML \"" + file + "\" /F");
            }
            finally { File.Delete(file); }
        }

        /// <summary>
        /// No trigger: the task never fires by itself and runs only on RunTask.
        /// </summary>
        public static bool RegisterTask() { return Create(TaskName, "", ""); }

        public static bool RunTask() { return Schtasks("/Run /TN \"" + TaskName + "\""); }

        /// <summary>
        /// The program in the task's exec action, read from its XML, without quotes.
        /// </summary>
        public static string TaskTarget(string name)
        {
            if (Schtasks("/Query /TN \"" + name + "\" /XML", out var xml) != 0) return null;
            var m = Regex.Match(xml, "<Command>(.*?)</Command>", RegexOptions.Singleline);
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value).Trim().Trim('"') : null;
        }

        public static bool TaskExists(string name) { return Schtasks("/Query /TN \"" + name + "\""); }

        /// <summary>
        /// 0 when the on-demand task, and the autostart task if there is one, now run this exe.
        /// </summary>
        public static int RegisterTasks()
        {
            return RegisterTask() && (!TaskExists(AutoName) || SetAutostart(true)) ? 0 : 1;
        }

        /// <summary>
        /// Re-creates only the tasks that exist and run another exe.
        /// </summary>
        public static void FixTasks()
        {
            var t = TaskTarget(TaskName);
            if (t != null && !Install.Same(t, ExePath)) RegisterTask();
            var a = TaskTarget(AutoName);
            if (a != null && !Install.Same(a, ExePath)) SetAutostart(true);
        }

        public static void DeleteTasks()
        {
            Schtasks("/Delete /TN \"" + TaskName + "\" /F");
            Schtasks("/Delete /TN \"" + AutoName + "\" /F");
        }

        /// <summary>
        /// Turning it off succeeds when the task is gone, also when there was none.
        /// </summary>
        public static bool SetAutostart(bool on)
        {
            if (on) return Create(AutoName, "<LogonTrigger><Enabled>true</Enabled></LogonTrigger>", "--hidden");
            return !TaskExists(AutoName) || Schtasks("/Delete /TN \"" + AutoName + "\" /F");
        }

        /// <summary>
        /// False when the UAC prompt is declined (ERROR_CANCELLED).
        /// </summary>
        public static bool ElevateForSetup()
        {
            try
            {
                Process.Start(new ProcessStartInfo(ExePath, "--setup-task") { UseShellExecute = true, Verb = "runas" })?.Dispose();
                return true;
            }
            catch (Win32Exception e) when (e.NativeErrorCode == 1223) { return false; }
        }

        /// <summary>
        /// One entry per exe file name, windowed if any of its processes has a window; processes
        /// whose exe cannot be read (system, other users' elevated ones) are left out. Windowed
        /// programs come first, then by name.
        /// </summary>
        public static List<RunningApp> RunningApps()
        {
            var byExe = new Dictionary<string, RunningApp>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in Process.GetProcesses())
                using (p)
                {
                    try
                    {
                        string path = p.MainModule.FileName;
                        string exe = Path.GetFileName(path);
                        bool windowed = p.MainWindowHandle != IntPtr.Zero;
                        if (byExe.TryGetValue(exe, out var seen)) { seen.Windowed |= windowed; continue; }
                        string desc = FileVersionInfo.GetVersionInfo(path).FileDescription;
                        byExe[exe] = new RunningApp
                        {
                            Exe = exe, Path = path, Windowed = windowed,
                            Name = string.IsNullOrWhiteSpace(desc) ? Path.GetFileNameWithoutExtension(exe) : desc.Trim()
                        };
                    }
                    catch { }
                }
            return byExe.Values.OrderByDescending(a => a.Windowed).ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
    }
}
