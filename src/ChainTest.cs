/*
 * Runs end-to-end checks of the tunnel and writes every result line to one report file, picking a
 * single mode from environment variables. Run opens the shared writer w and turns any crash into
 * exit code 2. Inner then dispatches to the calm watchdog test, the subscription-refresh timing,
 * the failover test, config dumps, the per-server ping, or the default chain check. The chain
 * check starts the core and sing-box as child processes for each chosen server, resolves each site
 * through the tunnel's own DNS, fetches it with curl, and measures download speed. Exit code 0
 * means everything passed and 1 means some check failed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace BrasaVel {

    /// <summary>
    /// All members are static, so the writer w and the logs map are shared by every mode in one
    /// process.
    /// </summary>
    static class ChainTest {
        /// <summary>
        /// The default chain check walks these in order, resolving each host through the tunnel;
        /// all are https, so the port chosen at the fetch is always 443.
        /// </summary>
        static readonly string[] Sites = { "https://api.ipify.org",
                                         "https://www.youtube.com/", "https://www.youtube.com/generate_204",
                                         "https://i.ytimg.com/vi/dQw4w9WgXcQ/hqdefault.jpg",
                                         "https://www.instagram.com/",
                                         "https://t.me/", "https://web.telegram.org/",
                                         "https://chatgpt.com/", "https://rutracker.org/",
                                         "https://ya.ru/" };
        /// <summary>
        /// Assigned only in Run; P dereferences it, so any call to P before Run opens the file
        /// throws.
        /// </summary>
        static StreamWriter w;
        /// <summary>
        /// Flushing after every line keeps the report complete up to the last step even if a later
        /// step hangs or the process is killed.
        /// </summary>
        static void P(string s) { w.WriteLine(s); w.Flush(); }

        /// <summary>
        /// Parses curl's "-w" output of "code seconds". For example "200 0.350123" becomes "200 за
        /// 350 мс", since 0.350123 × 1000 is truncated to 350. Callers detect failure only by the
        /// "НЕТ" prefix of the failure string.
        /// </summary>
        static string Curl(string args, int limitSec) {
            // One shot: status code plus TOTAL time. No second chance - a site
            // that let the proxy through and then died is a lie, not a miss.
            var p = Process.Start(new ProcessStartInfo("curl.exe",
                "-s -o NUL -w \"%{http_code} %{time_total}\" --max-time " + limitSec +
                " -A \"Mozilla/5.0 av-vpn-test\" " + args) {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true });
            using (p) {
                // The output is read to the end before waiting, so the process can never block on
                // a full output pipe while this side waits for it to exit.
                string o = p.StandardOutput.ReadToEnd(); p.WaitForExit();
                var f = o.Split(' ');
                // Code "000" means curl got no HTTP response at all, which counts as a failure
                // even when a time is printed. Invariant culture is used because curl prints a dot
                // decimal whatever the Windows locale is.
                if (f.Length == 2 && f[0] != "000" &&
                    double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double sec))
                    return f[0] + " за " + (int)(sec * 1000) + " мс";
                // The raw output and the exit code are kept in the message so a timeout can be
                // told apart from a refused connection; ExitCode is valid here because WaitForExit
                // has returned.
                return "НЕТ ОТВЕТА (" + o + ", код curl " + p.ExitCode + ")";
            }
        }
        // Resolve a name through the tunnel's detour DNS. Direct DNS resolves the
        // local network's blacklist and answers differently - a blocked site
        // came back "unknown" while the VPN resolved it fine.
        static string Resolve(string host, int port) {
            // Builds a single-question query by hand: a fixed 12-byte header, followed by the name
            // and the question trailer.
            var q = new List<byte> { 0x12, 0x34, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
            foreach (var part in host.Split('.')) { q.Add((byte)part.Length); q.AddRange(Encoding.ASCII.GetBytes(part)); }
            // Ends the name and appends the question's type and class fields.
            q.AddRange(new byte[] { 0, 0, 1, 0, 1 });
            using (var u = new UdpClient()) {
                // Without the 3 s receive timeout, Receive would wait forever on a silent
                // resolver. Connect on UDP only fixes the destination, so Send needs no endpoint.
                u.Client.ReceiveTimeout = 3000; u.Connect("127.0.0.1", port);
                u.Send(q.ToArray(), q.Count);
                System.Net.IPEndPoint ep = null; byte[] r;
                // A timeout or a socket error becomes null, which the caller reports as the tunnel
                // DNS not answering.
                try { r = u.Receive(ref ep); } catch { return null; }
                // Scans backwards so that i + 13 always stays inside the reply. The scan stops at
                // q.Count, so the echoed question at the start of the reply is never mistaken for
                // an answer. The first match found from the end wins.
                for (int i = r.Length - 14; i >= q.Count; i--) // answer record, type A
                    if (r[i] == 0 && r[i + 1] == 1 && r[i + 2] == 0 && r[i + 3] == 1 && r[i + 8] == 0 && r[i + 9] == 4)
                        return r[i + 10] + "." + r[i + 11] + "." + r[i + 12] + "." + r[i + 13];
                // Also reached when the reply holds only other record kinds, for example a name
                // with no address of this kind.
                return null;
            }
        }

        /// <summary>
        /// Maps each child process created by Start to its collected output, so the finally block
        /// of the chain check can print the tail of that output after killing the process.
        /// </summary>
        static readonly Dictionary<Process, StringBuilder> logs =
            new Dictionary<Process, StringBuilder>();
        /// <summary>
        /// Both children run from Engine.BinDir, and the asset variable points the core at its data
        /// files there; GOMEMLIMIT is the Go runtime's soft memory limit.
        /// </summary>
        static Process Start(string exe, string args) {
            var p = Process.Start(new ProcessStartInfo(exe, args) {
                UseShellExecute = false, CreateNoWindow = true,
                WorkingDirectory = Engine.BinDir,
                RedirectStandardOutput = true, RedirectStandardError = true,
                EnvironmentVariables = { ["XRAY_LOCATION_ASSET"] = Engine.BinDir, ["GOMEMLIMIT"] = "28MiB" } });
            // Read from the start: a full error buffer blocks the process mid-handshake.
            var log = new StringBuilder();
            // The data events fire on pool threads, so every append takes the builder's lock; a
            // null Data marks the end of the stream.
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (log) log.AppendLine(e.Data); };
            p.ErrorDataReceived  += (s, e) => { if (e.Data != null) lock (log) log.AppendLine(e.Data); };
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
            // The process is registered before it is returned, so the finally block can always
            // look up its log.
            logs[p] = log;
            return p;
        }
        /// <summary>
        /// Polls the local port until a TCP connect succeeds, treating a non-negative TcpPing
        /// result as success. Each try costs up to 200 ms plus a 100 ms sleep, so a 10000 ms budget
        /// gives roughly 33 attempts.
        /// </summary>
        static bool WaitPort(int port, int ms) {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms) {
                if (Net.TcpPing("127.0.0.1", port, 200).GetAwaiter().GetResult() >= 0) return true;
                System.Threading.Thread.Sleep(100);
            }
            return false;
        }

        // Failover test: connects to a deliberately dead copy of a live server and
        // waits for the watchdog to switch away, then lists the watchdog's own log lines.
        static int WatchTest() {
            // Leave the system proxy alone during the test.
            Environment.SetEnvironmentVariable("AV_TEST_NOSYSPROXY", "1");
            var C = new Controller();
            P("=== сторож связи " + DateTime.Now.ToString("HH:mm:ss"));
            // The refresh gets a current server list. First throws if no supported reality link
            // exists; Run catches that and returns 2.
            C.RefreshSub(C.Data.Subs[0]).GetAwaiter().GetResult();
            var live = C.Data.Subs[0].Servers.First(s => s.Supported && s.Kind == "link" &&
                s.Security == "reality");
            // A copy of the live server pointed at a closed port.
            var dead = Json.Parse<Server>(Json.Stringify(live));
            dead.Id = "dead-test"; dead.Name = "Мёртвый (проверка)"; dead.Port = 9;
            // The outbound is replaced with a clone before its vnext ports are rewritten, so that
            // the outbound config, not just the Port field, points at the dead port.
            dead.Outbound = Json.Clone(live.Outbound);
            foreach (var vn in Json.Arr(Json.Get(Json.Obj(Json.Get(dead.Outbound, "settings")), "vnext"))
                .Select(Json.Obj)) vn["port"] = 9;
            // Removing any leftover copy first keeps a run that was interrupted earlier from
            // leaving two servers with the same Id.
            C.Data.Manual.RemoveAll(s => s.Id == "dead-test");
            C.Data.Manual.Add(dead);
            C.S.Mode = "proxy"; C.S.Route = "global";
            Server failedTo = null;
            var gotFailover = new System.Threading.ManualResetEventSlim();
            // The handler records where the watchdog went and releases the 60 s wait below.
            C.FailedOver += (from, to) => { failedTo = to; gotFailover.Set(); };

            // Started before Select and Connect, so the reported time includes connecting to the
            // dead server.
            var sw = Stopwatch.StartNew();
            C.Select(dead).GetAwaiter().GetResult();
            C.Connect().GetAwaiter().GetResult();
            P("  подключён к мёртвому, статус " + C.Engine.Status);

            bool ok = gotFailover.Wait(60000);
            // Elapsed time is shown in whole seconds by integer division.
            P(ok ? "  через " + (sw.ElapsedMilliseconds / 1000) + " с сторож переключил на «" + failedTo.Name + "»"
                 : "  за 60 с сторож НЕ переключил");
            if (ok) {
                System.Threading.Thread.Sleep(1500);
                foreach (var u in new[] { "https://t.me/", "https://www.instagram.com/", "https://www.youtube.com/generate_204" })
                    P("    " + u + " → " + Curl("--socks5-hostname 127.0.0.1:" + C.Engine.Ports.Socks + " " + u, 10));
            }

            C.Disconnect().GetAwaiter().GetResult();
            C.Data.Manual.RemoveAll(s => s.Id == "dead-test");
            // Selection goes back to the live server and is saved, so the profile never stays
            // pointed at the dead copy that was just removed.
            C.Data.Selected = live.Id; C.Store.Save(true);
            // The watchdog's messages are picked out by fragments of their Russian text; rewording
            // those messages elsewhere silently empties this list.
            foreach (var l in C.Engine.Logs.Where(l => l.Text.Contains("Сервер «") ||
                l.Text.Contains("Переключился") || l.Text.Contains("Сторож") || l.Text.Contains("Живых")))
                P("  журнал: " + l.Text);
            // Success here means only that a failover event arrived within 60 s.
            return ok ? 0 : 1;
        }

        static int CalmTest() {
            // On a LIVE server the watchdog must not keep switching, no matter how long it waits.
            Environment.SetEnvironmentVariable("AV_TEST_NOSYSPROXY", "1");
            var C = new Controller();
            C.Data.Manual.RemoveAll(x => x.Id == "dead-test");
            C.RefreshSub(C.Data.Subs[0]).GetAwaiter().GetResult();
            C.S.Mode = "proxy"; C.S.Route = "global";
            C.S.AutoSwitch = false;   // no bigger country to flee to, so it would
                                       // only say «Переключиться не на что»

            // Far-apart points of presence, NOT all behind one address. The split
            // hosts of one dual-stack server share a machine - watching that one
            // server's own load is not the same test.
            var all = C.Data.Subs[0].Servers;
            // Names are matched by suffix, and any that are missing are dropped, so the list may
            // hold fewer than four servers.
            var servers = new[] { "CALVOTOR VPN Windows Germany", "CALVOTOR VPN Windows Spain", "CALVOTOR VPN Windows", "CALVOTOR VPN euro 7" }
                          .Select(n => all.FirstOrDefault(x => x.Name.EndsWith(n))).Where(x => x != null).ToList();

            int badAlarms = 0;
            P("=== сторож: по 100 с на каждом живом сервере " + DateTime.Now.ToString("HH:mm:ss"));
            foreach (var srv in servers) {
                C.Select(srv).GetAwaiter().GetResult();
                if (C.Engine.Status != "on") C.Connect().GetAwaiter().GetResult();
                // The alarm count taken before the loop lets the difference afterwards count only
                // alarms raised during this server's period.
                int before = C.Engine.Logs.Count(l => l.Text.Contains("не отвечает"));

                // Keep fetching a real page for the whole period.
                int normal = 0, tries = 0;
                var endAt = Stopwatch.StartNew();
                // The check runs before each fetch. With fast replies each round is about 9.3 s,
                // so starts at 0, 9.3 … 93 s give about 11 tries.
                while (endAt.Elapsed.TotalSeconds < 100) {
                    string r = Curl("--socks5-hostname 127.0.0.1:" + C.Engine.Ports.Socks + " https://t.me/", 10);
                    tries++; if (!r.StartsWith("НЕТ")) normal++;
                    System.Threading.Thread.Sleep(9000);
                }
                int alarms = C.Engine.Logs.Count(l => l.Text.Contains("не отвечает")) - before;
                badAlarms += alarms;
                P("  " + srv.Name + ": сайт открылся " + normal + " из " + tries +
                  ", тревог сторожа: " + alarms + ", сервер остался: " + (C.Data.Selected == srv.Id ? "да" : "НЕТ"));
            }

            // Rapid switching: four clicks in quick succession, and the LAST choice
            // must win and work.
            P("");
            P("=== быстрые щелчки: 4 сервера подряд без ожидания, побеждает последний");
            for (int round = 0; round < 3; round++) {
                var sw = Stopwatch.StartNew();
                // ToList forces all four Select calls to start 150 ms apart without waiting for
                // any of them to finish, which mimics quick clicks.
                var tasks = servers.Select(sv => { var t = C.Select(sv); System.Threading.Thread.Sleep(150); return t; }).ToList();
                // WaitAll wraps failures in an AggregateException; only the first inner message is
                // reported.
                try { Task.WaitAll(tasks.ToArray()); } catch (Exception e) { P("  ошибка: " + e.InnerException?.Message); }
                // The last server in the current order is the one that must end up selected.
                var last = servers.Last();
                string r = Curl("--socks5-hostname 127.0.0.1:" + C.Engine.Ports.Socks + " https://t.me/", 10);
                P("  круг " + (round + 1) + ": за " + sw.ElapsedMilliseconds + " мс, выбран «" +
                  C.Store.Find(C.Data.Selected).Name + "» (" + (C.Data.Selected == last.Id ? "верно" : "НЕВЕРНО") +
                  "), t.me → " + r);
                // Reversing changes which server is last in each round. After three rounds the
                // list stays reversed, so the single-switch section below walks it in reverse
                // order.
                servers.Reverse();
            }

            // Single switches, each server twice: time until the first site opens.
            P("");
            P("=== одиночные переключения: время до первого открытого сайта");
            foreach (var sv in servers.Concat(servers)) {
                var sw = Stopwatch.StartNew();
                C.Select(sv).GetAwaiter().GetResult();
                // Measures only how long Select took to return.
                long core = sw.ElapsedMilliseconds;
                // Retries with a 5 s limit until a fetch succeeds or 15 s have passed since the
                // switch began. If Select alone took 15 s, no fetch runs and r stays empty.
                string r = ""; while (sw.Elapsed.TotalSeconds < 15) { r = Curl("--socks5-hostname 127.0.0.1:" + C.Engine.Ports.Socks + " https://t.me/", 5); if (!r.StartsWith("НЕТ")) break; }
                P("  → " + sv.Name.PadRight(30) + " ядро за " + core + " мс, первый сайт через " + sw.ElapsedMilliseconds + " мс (" + r + ")");
            }

            C.Disconnect().GetAwaiter().GetResult();
            // Only false alarms decide the verdict; failed fetches and wrong rapid-switch winners
            // are reported but not counted.
            P(badAlarms == 0 ? "=== ИТОГ: ложных тревог нет" : "=== ИТОГ: ложных тревог " + badAlarms);
            return badAlarms == 0 ? 0 : 1;
        }

        public static int Run() {
            // AV_TEST_OUT overrides the report path. The file is overwritten and written with a
            // UTF-8 byte order mark so editors read the Cyrillic text correctly.
            w = new StreamWriter(Environment.GetEnvironmentVariable("AV_TEST_OUT") ?? Path.Combine(Store.Dir, "chain-test.txt"), false, new UTF8Encoding(true));
            // Any exception from any mode is written to the report and becomes exit code 2; the
            // writer is always disposed.
            try { return Inner(); }
            catch (Exception e) { P("СБОЙ ТЕСТА: " + e); return 2; }
            finally { w.Dispose(); }
        }
        static int Inner() {
            // The variables are checked in a fixed order, and the first one set picks the only
            // mode that runs.
            if (Environment.GetEnvironmentVariable("AV_CALM_TEST") == "1") return CalmTest();
            // How long a subscription refresh takes while connected, and again after
            // disconnecting. Several runs while connected, because the first one is
            // always unrepresentative.
            if (Environment.GetEnvironmentVariable("AV_SUB_TEST") == "1") {
                Environment.SetEnvironmentVariable("AV_TEST_NOSYSPROXY", "1");
                var ctrl = new Controller();
                ctrl.S.Mode = "proxy";
                ctrl.Connect().GetAwaiter().GetResult();
                // Three connected runs are made because the first one alone is not representative.
                for (int i = 0; i < 3; i++) {
                    var sw = Stopwatch.StartNew();
                    // RefreshSub returns the number of servers, which is reported next to the
                    // time.
                    try { int n = ctrl.RefreshSub(ctrl.Data.Subs[0]).GetAwaiter().GetResult();
                          P("подключён: подписка обновлена за " + sw.ElapsedMilliseconds + " мс, серверов " + n); }
                    catch (Exception e) { P("подключён: ОШИБКА за " + sw.ElapsedMilliseconds + " мс: " + e.Message); }
                }
                ctrl.Disconnect().GetAwaiter().GetResult();
                // A single refresh after disconnecting serves as the comparison.
                var s2 = Stopwatch.StartNew();
                try { int n2 = ctrl.RefreshSub(ctrl.Data.Subs[0]).GetAwaiter().GetResult();
                      P("отключён: подписка обновлена за " + s2.ElapsedMilliseconds + " мс, серверов " + n2); }
                catch (Exception e) { P("отключён: ОШИБКА: " + e.Message); }
                return 0;
            }
            // The watchdog's behaviour on a dead path.
            if (Environment.GetEnvironmentVariable("AV_WATCH_TEST") == "1") return WatchTest();

            var dumpSb = Environment.GetEnvironmentVariable("AV_WRITE_SB");
            // Writes a tun-mode sing-box config to the given path and stops without running
            // anything.
            if (dumpSb != null) { File.WriteAllText(dumpSb, Json.Stringify(SingBox.Build(new Settings { Mode = "tun" }, 20808, "CALVOTOR app 1", 0))); P("записан " + dumpSb); return 0; }
            // Every server's latency through the chosen path.
            if (Environment.GetEnvironmentVariable("AV_PING_TEST") == "1") {
                var ctrl = new Controller();
                ctrl.RefreshSub(ctrl.Data.Subs[0]).GetAwaiter().GetResult();
                var sw = Stopwatch.StartNew();
                // The path kind comes from AV_PING_KIND and defaults to "proxy".
                ctrl.Ping(null, Environment.GetEnvironmentVariable("AV_PING_KIND") ?? "proxy").GetAwaiter().GetResult();
                P("=== пинг через прокси за " + sw.ElapsedMilliseconds / 1000 + " с");
                int alive = 0;
                foreach (var s in ctrl.Store.All().Where(x => x.Supported)) {
                    // A server with no ping entry gets -2; any negative value prints ✕ and is not
                    // counted as alive.
                    int m = ctrl.Data.Pings.TryGetValue(s.Id, out var pr) ? pr.Ms : -2;
                    if (m >= 0) alive++;
                    P("  " + (m >= 0 ? m + " мс" : "✕").PadRight(8) + s.Name + "  " + s.Address + ":" + s.Port);
                }
                P("живых " + alive + " из " + ctrl.Store.All().Count(x => x.Supported));
                return 0;
            }
            var C = new Controller();
            P("=== CALVOTOR app " + App.Version + " · проверка маршрута туннеля " + DateTime.Now.ToString("HH:mm:ss"));
            // Without a subscription there is nothing to test, so the run ends with code 2.
            if (C.Data.Subs.Count == 0) { P("нет подписок в профиле"); return 2; }
            C.RefreshSub(C.Data.Subs[0]).GetAwaiter().GetResult();
            // The first server of each of three countries, not just the first three of the
            // sorted list: fast servers are bunched together, so taking the top three
            // tested a single cluster of one country.
            var servers = C.Data.Subs[0].Servers.Where(s => s.Supported && s.Kind == "link" &&
                                                            s.Security == "reality" && s.Network == "tcp")
                           .GroupBy(s => Ui.SplitFlag(s.Name).flag).Select(g => g.First()).Take(3).ToList();

            // Writes one server's xray config and stops.
            // AV_WRITE_XRAY=<json-path>|<socks-port>[|server index or name part]
            var dump = Environment.GetEnvironmentVariable("AV_WRITE_XRAY");
            // Example: "C:\x.json|10808|2" writes servers[2] with ports 10808, 10809 and 10810. A
            // non-numeric third part instead picks the first server in the whole subscription
            // whose name contains it, not just the filtered three.
            if (dump != null && servers.Count > 0) {
                var parts = dump.Split('|');
                var s = new Settings { Mode = "proxy", Route = "global" };
                var srv = parts.Length > 2 && !int.TryParse(parts[2], out _)
                    ? C.Data.Subs[0].Servers.First(x => x.Name.Contains(parts[2]))
                    : servers[parts.Length > 2 ? int.Parse(parts[2]) : 0];
                File.WriteAllText(parts[0], Json.Stringify(XrayConfig.Build(srv, s,
                    new Ports { Socks = int.Parse(parts[1]), Http = int.Parse(parts[1]) + 1, Metrics = int.Parse(parts[1]) + 2 }, "none")));
                P("записан " + parts[0] + " для " + srv.Name + " " + srv.Address);
                return 0;
            }
            // The folder name includes the process id, so two harness runs never share config
            // files.
            var dir = Path.Combine(Path.GetTempPath(), "brasavel-chain-" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(dir);
            int failures = 0;
            foreach (var srv in servers) {
                P(""); P("--- " + srv.Name + " [" + srv.Label + "]");
                var s = new Settings { Mode = "proxy", Route = "global", SocksPort = 26808, HttpPort = 26809 };
                var ports = Net.PickPorts(s);
                // Steps from 26900 by two until both ports are free: tun is sing-box's SOCKS
                // inbound and tun + 1 is its DNS port, used by Resolve below.
                int tun = 26900; while (!Net.PortFree(tun, false) || !Net.PortFree(tun + 1, false)) tun += 2;
                var xp = Path.Combine(dir, "xray.json"); var sp = Path.Combine(dir, "sb.json");
                File.WriteAllText(xp, Json.Stringify(XrayConfig.Build(srv, s, ports, "none")));
                // sing-box is pointed at the core's SOCKS port, so traffic entering at tun flows
                // on through the core.
                File.WriteAllText(sp, Json.Stringify(SingBox.Build(new Settings { Mode = "tun" }, ports.Socks, "", tun)));
                Process xray = null, sb = null;
                try {
                    var sw = Stopwatch.StartNew();
                    xray = Start(Engine.Xray, "run -c \"" + xp + "\"");
                    sb = Start(Engine.SingBoxExe, "run -c \"" + sp + "\" -D \"" + dir + "\"");
                    // continue inside try still runs finally, so both children are killed and
                    // their logs printed before the next server.
                    if (!WaitPort(ports.Socks, 10000) || !WaitPort(tun, 10000)) { P("  ядро или туннель не поднялись"); failures++; continue; }
                    P("  ядро и маршрут готовы за " + sw.ElapsedMilliseconds + " мс");
                    // The core alone, without sing-box, gives a baseline for telling which layer
                    // fails.
                    P("  напрямую в ядро (для сравнения): ipify " + Curl("--socks5-hostname 127.0.0.1:" + ports.Socks + " https://api.ipify.org", 15));
                    int bad = 0;
                    // The timeline: the same sites through the core and directly, side by
                    // side, for about a minute.
                    if (Environment.GetEnvironmentVariable("AV_CHAIN_TIMELINE") == "1") {
                        var rotate = new[] { "https://www.youtube.com/generate_204", "https://t.me/",
                            "https://www.instagram.com/", "https://web.telegram.org/", "https://rutracker.org/",
                            "https://i.ytimg.com/vi/dQw4w9WgXcQ/hqdefault.jpg" };
                        // 36 steps over six URLs fetch each one six times. Both fetches run in
                        // parallel so their times are comparable, and Result waits for both. The
                        // return ends the whole check after the first server, though finally still
                        // runs.
                        for (int i = 0; i < 36; i++) {
                            var u = rotate[i % rotate.Length];
                            var ours = Task.Run(() => Curl("--socks5-hostname 127.0.0.1:" + ports.Socks + " " + u, 12));
                            var real = Task.Run(() => Curl(u, 12));
                            P("    " + DateTime.Now.ToString("HH:mm:ss") + " " + u.PadRight(50) + " наш: " + ours.Result.PadRight(28) + " система: " + real.Result);
                            System.Threading.Thread.Sleep(1500);
                        }
                        return 0;
                    }
                    foreach (var url in Sites) {
                        // Through the tunnel, but the name resolved THROUGH it as well.
                        // curl's --socks5-hostname cannot do that - it resolves via the
                        // SYSTEM resolver - so routing fakes came back «unknown host»
                        // while the installed app, which resolves inside the tunnel,
                        // was only slow.
                        var host = new Uri(url).Host;
                        var sw2 = Stopwatch.StartNew();
                        var ip = Resolve(host, tun + 1);
                        if (ip == null) { bad++; P("    " + url + " → DNS туннеля не ответил за " + sw2.ElapsedMilliseconds + " мс"); continue; }
                        int port = url.StartsWith("https") ? 443 : 80;
                        // --resolve pins the host to the tunnel-resolved address, and plain
                        // --socks5 sends that address to the proxy, so no system lookup takes part
                        // in the fetch.
                        var r = Curl("--resolve " + host + ":" + port + ":" + ip + " --socks5 127.0.0.1:" + tun + " " + url, 15);
                        P("    " + url + " → " + r + " (DNS " + sw2.ElapsedMilliseconds + " мс → " + ip + ")");
                        // After a failure, the same URL is tried through the core with proxy-side
                        // name resolution, to show whether the fault lies in the sing-box route or
                        // in the server.
                        if (r.StartsWith("НЕТ")) { bad++; P("        ядро по имени: " + Curl("--socks5-hostname 127.0.0.1:" + ports.Socks + " " + url, 15)); }
                    }
                    // Ten megabytes, past the 2 MB where a DPI tail-block usually bites.
                    // Resolved through the tunnel, or a filtered network answers the
                    // www-to-non-www redirect of the bare speed-test host.
                    var speedIp = Resolve("speedtest.tele2.net", tun + 1);
                    // The host is again pinned to the tunnel-resolved address for the 10 MB
                    // download over plain http.
                    var sp2 = new ProcessStartInfo("curl.exe",
                        "-s -o NUL -w \"%{speed_download}\" --max-time 25 --resolve speedtest.tele2.net:80:" + speedIp + " --socks5 127.0.0.1:" + tun + " http://speedtest.tele2.net/10MB.zip") {
                        UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                    using (var sc = Process.Start(sp2)) {
                        string o = sc.StandardOutput.ReadToEnd(); sc.WaitForExit();
                        // speed_download is in bytes per second, so 1,250,000 becomes 10.0 Mbit/s.
                        // An unparsable output leaves 0 and prints 0.0.
                        double.TryParse(o, NumberStyles.Float, CultureInfo.InvariantCulture, out double bps);
                        P("    скорость: " + (bps * 8 / 1e6).ToString("0.0") + " Мбит/с");
                    }
                    // A server counts as one failure however many of its sites failed; the speed
                    // result never affects the verdict.
                    if (bad > 0) failures++;
                } finally {
                    foreach (var p in new[] { sb, xray }) if (p != null) {
                        // Kill and wait errors are ignored so that cleanup of the second process
                        // and the log printing still happen.
                        try { if (!p.HasExited) p.Kill(); p.WaitForExit(2000); } catch { }
                        string log = logs[p].ToString().Trim();
                        // Splitting on newlines and taking the last eight lines keeps their
                        // original order through the double Reverse.
                        if (log != "") P("  журнал " + (p == xray ? "ядра" : "sing-box") + ":\n    " + string.Join("\n    ", log.Split('\n').Reverse().Take(8).Reverse()));
                        logs.Remove(p); p.Dispose();
                    }
                }
            }
            // Leftover files that cannot be deleted are ignored; they do not change the verdict.
            try { Directory.Delete(dir, true); } catch { }
            P(""); P(failures == 0 ? "=== ИТОГ: всё открылось" : "=== ИТОГ: серверов со сбоями " + failures);
            // Exit code 1 when any server had a startup failure or a failed site.
            return failures == 0 ? 0 : 1;
        }
    }

    /// What an import added, for the toast. Merged servers are not listed -
    /// they are the same server, not a new one.
    public class AddReport {
        /// <summary>
        /// Each pair holds a string key and a count that Total adds up.
        /// </summary>
        public List<KeyValuePair<string, int>> Subs = new List<KeyValuePair<string, int>>();
        public int Added;
        public List<KeyValuePair<string, string>> Errors = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Example: Subs ("a", 5) and ("b", 3) with Added 2 give a Total of 10; Errors never counts
        /// toward it.
        /// </summary>
        public int Total { get { return Subs.Sum(s => s.Value) + Added; } }
    }
}
