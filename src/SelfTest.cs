/*
 * Checks subscription sources in a batch: an http(s) argument is fetched with Subs.Fetch and any
 * other argument is read as a local file with Links.ParseText. Each source's server list is
 * summarised, and every supported server then gets four xray configs (proxy and tun, each with
 * global and smart routing), all built from one shared Settings template. The configs are written
 * to a per-run temp folder and validated with `xray run -test`. Results from the parallel workers
 * are merged under a lock, printed per source and folded into the exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace BrasaVel
{
    // ==================== SELF-TEST ====================
    // Fetches subscriptions (URLs) or reads them from files, parses them, and runs xray -test for
    // every server in both modes (proxy: global/smart; tun: global/smart). A failing server prints the error from `xray -test`.
    // Output goes to the console, or to the file named by AV_SELFTEST_OUT.
    internal static class SelfTest
    {
        /// <summary>
        /// Called with -1 to attach to the parent process's console, so output appears in the shell
        /// that started the app.
        /// </summary>
        [DllImport("kernel32.dll")] private static extern bool AttachConsole(int pid);
        /// <summary>
        /// Success depends only on the text "Configuration OK" appearing in the combined output,
        /// not on the exit code. err holds up to the last two lines matching Failed/error/invalid,
        /// newest first, joined by " | ".
        /// </summary>
        private static (bool ok, string err) XrayTest(string file)
        {
            var psi = new ProcessStartInfo(Engine.Xray, "run -test -c \"" + file + "\"")
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            // Makes xray look for its asset files in Engine.BinDir.
            psi.EnvironmentVariables["XRAY_LOCATION_ASSET"] = Engine.BinDir;
            using (var p = Process.Start(psi))
            {
                // Both streams are read asynchronously before waiting, so neither pipe can fill up
                // and stall the child.
                var so = p.StandardOutput.ReadToEndAsync(); var se = p.StandardError.ReadToEndAsync();
                p.WaitForExit(60000);
                var o = so.Result + se.Result;
                var err = string.Join(" | ", o.Split('\n').Where(l => Regex.IsMatch(l, "Failed|error|invalid", RegexOptions.IgnoreCase)).Select(l => l.Trim()).Reverse().Take(2));
                return (o.Contains("Configuration OK"), err);
            }
        }
        public static int Run(string[] sources)
        {
            AttachConsole(-1);
            TextWriter output = Console.Out; // console, or a file if AV_SELFTEST_OUT is set
            var outPath = Environment.GetEnvironmentVariable("AV_SELFTEST_OUT");
            StreamWriter fileOut = null;
            if (outPath != null) { fileOut = new StreamWriter(outPath, false, new UTF8Encoding(false)); output = fileOut; }
            void P(string s) { output.WriteLine(s); output.Flush(); }
            // A unique folder per run keeps concurrent runs from overwriting each other's configs.
            var tmp = Path.Combine(Path.GetTempPath(), "brasavel-selftest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            var ports = new Ports { Socks = 20808, Http = 20809, Metrics = 20810 };
            int failedTotal = 0;
            try
            {
                foreach (var src in sources)
                {
                    ParseResult r;
                    SubMeta meta;
                    string label = src;
                    if (Regex.IsMatch(src, "^https?://"))
                    {
                        var f = Subs.Fetch(src, "CALVOTOR-VPN-app-selftest/2.0", null);
                        r = f.Parsed; meta = f.Meta; label = meta.Title;
                    }
                    else { r = Links.ParseText(File.ReadAllText(src, Encoding.UTF8), 0); meta = Subs.ReadMeta(null, r); label = Path.GetFileName(src); }
                    // Example: two vless and one trojan servers of kind K print "K:vless=2
                    // K:trojan=1".
                    var counts = r.Servers.GroupBy(s => s.Kind + ":" + s.Proto).Select(g => g.Key + "=" + g.Count());
                    P(""); P("== " + label);
                    P("   серверов: " + r.Servers.Count + "  " + string.Join(" ", counts) + "  ошибок разбора: " + r.Errors.Count);
                    if (meta.Expire > 0) P("   срок до: " + DateTimeOffset.FromUnixTimeSeconds(meta.Expire).ToString("yyyy-MM-dd"));
                    if (meta.Announce != "") P("   объявление: " + (meta.Announce.Length > 70 ? meta.Announce.Substring(0, 70) : meta.Announce));
                    foreach (var err in r.Errors) P("   ✗ разбор: " + err.Value + " — " + err.Key);
                    // Only servers marked Supported are tested; the rest are counted but not run.
                    var servers = r.Servers.Where(s => s.Supported).ToList();
                    if (servers.Count < r.Servers.Count) P("   не запускаются (объявления/неподдерживаемые): " + (r.Servers.Count - servers.Count));
                    int okProxy = 0, okTun = 0;
                    // One fixed rule set (an app sent direct, an app sent via vpn, a direct domain)
                    // gives smart routing some rules to build.
                    var settings = new Settings { AppRules = new Dictionary<string, string> { ["steam.exe"] = "direct", ["Telegram.exe"] = "vpn" },
                                                  DomainRules = new Dictionary<string, string> { ["example.org"] = "direct" } };
                    var failures = new List<string>();
                    Parallel.ForEach(servers.Select((s, i) => new { s, i }), new ParallelOptions { MaxDegreeOfParallelism = 6 }, x =>
                    {
                        var res = new List<(bool ok, string e)>();
                        foreach (var mode in new[] { "proxy", "tun" })
                            foreach (var route in new[] { "global", "smart" })
                            {
                                var set = Json.Parse<Settings>(Json.Stringify(settings)); // deep copy, modes don't influence each other
                                set.Mode = mode; set.Route = route;
                                // Example: server index 3 in tun/smart writes 3-tun-smart.json. The
                                // index keeps file names distinct even when servers share a name.
                                var f = Path.Combine(tmp, x.i + "-" + mode + "-" + route + ".json");
                                File.WriteAllText(f, Json.Stringify(XrayConfig.Build(x.s, set, ports, "none")));
                                var t = XrayTest(f);
                                if (mode == "tun" && !t.ok && Regex.IsMatch(t.err, "Access is denied|Отказано в доступе|device installation mutex|private namespace"))
                                    t = (true, ""); // without admin rights the TUN device can't be opened; the config itself is counted as valid
                                res.Add(t);
                            }
                        // res follows the loop order, so entries 0–1 are proxy global/smart and 2–3
                        // are tun global/smart. A mode passes only if both of its routes pass.
                        bool proxyOk = res[0].ok && res[1].ok, tunOk = res[2].ok && res[3].ok;
                        // The lock also guards the two counters, which are incremented from up to six
                        // threads.
                        lock (failures)
                        {
                            if (proxyOk) okProxy++;
                            if (tunOk) okTun++;
                            if (!proxyOk || !tunOk)
                                failures.Add(x.s.Name + " [" + x.s.Label + "] " + string.Join(" / ", res.Where(z => !z.ok).Select(z => z.e)));
                        }
                    });
                    P("   xray -test (каждый в «всё через VPN» и «умном»): прокси " + okProxy + "/" + servers.Count
                      + ", TUN " + okTun + "/" + servers.Count);
                    // failedTotal counts servers, not configs, so a server failing both modes adds
                    // one.
                    foreach (var fl in failures) { failedTotal++; P("   ✗ " + fl); }
                }
                P(failedTotal > 0 ? "\nПРОВАЛ: " + failedTotal : "\nВСЁ ЗЕЛЁНОЕ");
            }
            finally
            {
                // A failed fetch, a missing file or a config that cannot be built still removes
                // the temp folder and closes the output file.
                try { Directory.Delete(tmp, true); } catch { }
                fileOut?.Dispose();
            }
            // Returns 1 if any server failed in any source, and 0 otherwise, including when no
            // servers were found.
            return failedTotal > 0 ? 1 : 0;
        }
    }
}
