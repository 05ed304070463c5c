using System;
using System.Collections.Generic;
namespace BrasaVel
{
    public class ProxyBackup { public int ProxyEnable; public string ProxyServer = "", ProxyOverride = "", AutoConfigURL = ""; }
    public static class SysProxy
    {
        public static ProxyBackup Read() { throw new NotImplementedException(); }
        public static ProxyBackup Enable(int httpPort) { throw new NotImplementedException(); }
        public static ProxyBackup DisableForeign() { throw new NotImplementedException(); }
        public static void Restore(ProxyBackup b) { throw new NotImplementedException(); }
        public static bool IsOurs(int port) { throw new NotImplementedException(); }
    }
    public static class Sys
    {
        public static string ExePath => throw new NotImplementedException();
        public static bool IsAdmin() { throw new NotImplementedException(); }
        public static bool RegisterTask() { throw new NotImplementedException(); }
        public static bool RunTask() { throw new NotImplementedException(); }
        public static string TaskTarget(string name) { throw new NotImplementedException(); }
        public static bool TaskExists(string name) { throw new NotImplementedException(); }
        public static int RegisterTasks() { throw new NotImplementedException(); }
        public static void FixTasks() { throw new NotImplementedException(); }
        public static void DeleteTasks() { throw new NotImplementedException(); }
        public static bool SetAutostart(bool on) { throw new NotImplementedException(); }
        public static bool ElevateForSetup() { throw new NotImplementedException(); }
        public static List<RunningApp> RunningApps() { throw new NotImplementedException(); }
    }
}
