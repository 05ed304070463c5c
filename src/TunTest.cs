/*
 * Runs an end-to-end tunnel check and writes a plain-text report. Run opens the report writer,
 * which every helper shares through P, then RunInner drives a Controller through several steps:
 * connecting to servers from up to three countries and then back to the first, switching to smart
 * routing, and disconnecting. After each connection it waits for traffic through the tunnel,
 * probes a fixed site list with curl.exe, measures speed once and samples private memory of the
 * app and its cores. Connection failures and unopened sites are counted separately, and together
 * they decide the exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;

namespace BrasaVel
{
    // TUN-тест: прогоняет полную петлю подключения и проверяет, что сайты открываются.
    // Проверка через curl.exe.
    static class TunTest
    {
        /// <summary>
        /// Report writer opened by Run. Every helper writes through P, so none of them may run
        /// before Run sets it or after Run disposes it.
        /// </summary>
        static StreamWriter w;
        /// <summary>
        /// Counts sites that gave no HTTP status, summed over every Probe call, including the
        /// smart-route pass. It is static and never reset, so it starts at zero only once per
        /// process.
        /// </summary>
        static int failedSites;

        /// <summary>
        /// Flushes after every line, so the report keeps everything written before a crash or a
        /// hung step.
        /// </summary>
        static void P(string s) { w.WriteLine(s); w.Flush(); }

        /// <summary>
        /// Runs curl.exe hidden, bypassing any proxy, and returns its whole standard output. The
        /// timeout is cut to whole seconds: 12000 ms becomes --max-time 12, and anything under 1000
        /// ms becomes 0.
        /// </summary>
        static string Curl(string args, int timeoutMs)
        {
            var psi = new ProcessStartInfo("curl.exe", "-s --noproxy * --max-time " + timeoutMs / 1000 +
                " -A \"Mozilla/5.0 av-vpn-test\" " + args)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
            };
            using (var p = Process.Start(psi))
            {
                // Output is read to the end before waiting, so a full pipe cannot stall curl while
                // this thread waits for it to exit.
                var outp = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return outp;
            }
        }

        /// <summary>
        /// Returns either a line that starts with the HTTP status or an error line that starts with
        /// a letter. Probe relies on that first character to count failures.
        /// </summary>
        static string Get(string url, int timeoutMs = 12000)
        {
            // The body is discarded, and curl prints only the status and total time, for example
            // "200 0.345".
            string r = Curl("-o NUL -w \"%{http_code} %{time_total}\" " + url, timeoutMs);
            var parts = r.Split(' ');
            // Curl reports 000 when no response came, and empty output splits into a single part,
            // so both cases end up here.
            if (parts.Length < 2 || parts[0] == "000")
                return "ОШИБКА: нет ответа за " + timeoutMs / 1000 + " с";
            int ms = (int)(double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture) * 1000);
            // Seconds become milliseconds, so "200 0.345" gives "200 за 345 мс". For the ipify
            // address the URL is fetched a second time and its body, the visible IP, is appended.
            return parts[0] + " за " + ms + " мс" + (url.Contains("ipify") ? " → " + Curl(url, timeoutMs).Trim() : "");
        }

        // Скорость по массовой передаче, не по подключению.
        static string Speed()
        {
            // curl reports speed_download in bytes per second, averaged over the whole file.
            string r = Curl("-o NUL -w \"%{speed_download}\" http://speedtest.tele2.net/10MB.zip", 25000);
            // Bytes per second times 8, divided by a million, gives Mbit/s; for example, 1250000
            // gives 10.0. An unparsable or zero value is reported as a failed download.
            double bps;
            return double.TryParse(r, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out bps) && bps > 0
                ? (bps * 8 / 1000000).ToString("0.0") + " Мбит/с"
                : "ОШИБКА: не скачалось";
        }

        static void Probe()
        {
            string[] sites = { "https://api.ipify.org", "https://www.youtube.com/",
                "https://i.ytimg.com/vi/dQw4w9WgXcQ/hqdefault.jpg", "https://www.instagram.com/",
                "https://t.me/", "https://web.telegram.org/", "https://rutracker.org/" };
            foreach (var s in sites)
            {
                string r = Get(s, 10000);
                // A result not starting with a digit is Get's error text and counts as a failure.
                // An HTTP error status such as 403 still counts as opened.
                if (!char.IsDigit(r[0])) failedSites++;
                P("    " + s + " → " + r);
            }
        }

        // Память процесса, как её видит диспетчер задач: частный рабочий набор.
        static void Mem()
        {
            foreach (string name in new[] { "CALVOTOR app", "xray", "sing-box" })
            {
                foreach (var proc in Process.GetProcessesByName(name))
                {
                    try
                    {
                        // Cores count only when their executable lies under Engine.BinDir, so
                        // cores from elsewhere are skipped. Reading MainModule can throw, and the
                        // empty catch ignores that process.
                        if (name != "CALVOTOR app" && !proc.MainModule.FileName.StartsWith(Engine.BinDir, StringComparison.OrdinalIgnoreCase))
                            continue;
                        // Of the processes with the app's own name, only the current one is
                        // measured.
                        if (name == "CALVOTOR app" && proc.Id != Process.GetCurrentProcess().Id)
                            continue;
                        // Several processes sharing a name map to several counter instances, so
                        // InstanceName picks the one for this PID. Dividing by 1048576 gives MB.
                        using (var c = new PerformanceCounter("Process", "Working Set - Private",
                            proc.ProcessName == name ? InstanceName(proc) : name, true))
                            P("    память " + name + ": " + (c.NextValue() / 1048576).ToString("0.0") + " МБ");
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Windows names counter instances after the process and appends #1, #2 and so on for
        /// duplicates. The instance chosen is the one whose ID Process value equals the PID.
        /// </summary>
        static string InstanceName(Process p)
        {
            var cat = new PerformanceCounterCategory("Process");
            foreach (var inst in cat.GetInstanceNames().Where(i => i.StartsWith(p.ProcessName)))
            {
                using (var c = new PerformanceCounter("Process", "ID Process", inst, true))
                    if ((int)c.RawValue == p.Id) return inst;
            }
            // Falls back to the bare name when nothing matches, which then reads the first
            // instance of that name.
            return p.ProcessName;
        }

        /// <summary>
        /// Returns 0 when every connection and site succeeded, 1 when any failed, and 2 when there
        /// are no subscriptions or the run threw.
        /// </summary>
        public static int Run()
        {
            // Файл выбирает сам прогон (AV_TEST_OUT), иначе — папка профиля.
            w = new StreamWriter(Environment.GetEnvironmentVariable("AV_TEST_OUT")
                ?? Path.Combine(Store.Dir, "tun-test.txt"), false, new UTF8Encoding(true));
            // Blocks on the async run so the caller gets a plain exit code. The crash line is
            // written before finally closes the report.
            try { return RunInner().GetAwaiter().GetResult(); }
            catch (Exception ex) { P("СБОЙ ТЕСТА: " + ex); return 2; }
            finally { w.Dispose(); }
        }

        static async Task<int> RunInner()
        {
            var ctrl = new Controller { IsAdmin = Sys.IsAdmin() };
            // Прогон сам отвечает на вопрос о другом VPN — отменой.
            ctrl.FailedOver += (from, to) => P("  СТОРОЖ: «" + from.Name + "» замолчал → переключил на «" + to.Name + "»");
            ctrl.ConfirmOtherVpn = names => { P("  мешает другой VPN: " + string.Join(", ", names)); return "cancel"; };
            P("=== CALVOTOR app " + App.Version + " · TUN-тест " + DateTime.Now.ToString("HH:mm:ss") +
              " · права администратора: " + (ctrl.IsAdmin ? "да" : "НЕТ"));

            var others = Controller.OtherTunnels();
            P("другие туннели: " + (others.Count == 0 ? "нет" : string.Join(", ", others)));

            // Without a subscription there are no servers to test, so the run stops with code 2.
            if (ctrl.Data.Subs.Count == 0)
            {
                P("нет подписок в профиле");
                return 2;
            }
            await ctrl.RefreshSub(ctrl.Data.Subs[0]);
            // Candidates come from the first subscription after refreshing it: only supported link
            // servers using reality over tcp.
            var supported = ctrl.Data.Subs[0].Servers
                .Where(s => s.Supported && s.Kind == "link" && s.Security == "reality" && s.Network == "tcp").ToList();
            // Три сервера из разных стран; первый повторяется в конце, чтобы проверить
            // переключение обратно.
            var picks = supported.GroupBy(s => Ui.SplitFlag(s.Name).flag).Select(g => g.First()).Take(3).ToList();
            // Example: servers from countries A, A, B, C, D give picks A1, B, C, A1, which means
            // four passes. With no candidates the loop is skipped, and only the smart and
            // disconnect steps run.
            if (picks.Count > 0)
                picks.Add(picks[0]);

            P("серверы для теста: " + string.Join(" → ", picks.Select(s => s.Name)));
            ctrl.S.Mode = "tun";
            ctrl.S.Route = "global";
            int bad = 0;

            for (int i = 0; i < picks.Count; i++)
            {
                var s = picks[i];
                P("");
                P((i == 0 ? "--- подключение: " : "--- переключение на: ") + s.Name + " [" + s.Label + "]");
                var sw = Stopwatch.StartNew();
                try
                {
                    await ctrl.Select(s);
                    // Connect is called only when Select has not already left the engine with
                    // status on.
                    if (ctrl.Engine.Status != "on") await ctrl.Connect();
                }
                catch (Exception ex)
                {
                    P("  НЕ ПОДКЛЮЧИЛОСЬ за " + sw.ElapsedMilliseconds + " мс: " + ex.Message);
                    bad++;
                    // A pass that failed to connect is counted and skips the site probes.
                    continue;
                }
                P("  готово за " + sw.ElapsedMilliseconds + " мс, статус " + ctrl.Engine.Status);
                // Ждём первого ответа через туннель до двадцати секунд.
                var first = Stopwatch.StartNew();
                string probe = "";
                // Polls for up to 20 s with 4 s requests and 300 ms pauses, since the engine may
                // report on before traffic flows.
                while (first.Elapsed.TotalSeconds < 20)
                {
                    probe = Get("https://api.ipify.org", 4000);
                    if (probe.StartsWith("200"))
                        break;
                    await Task.Delay(300);
                }
                // The time shown runs from the start of Select, not from the first poll.
                P("  первый ответ через " + sw.ElapsedMilliseconds + " мс от нажатия: " + probe);
                // No 200 within the window counts as a connection failure, even though the engine
                // reported success.
                if (!probe.StartsWith("200")) bad++;
                Probe();
                // Speed is measured only on the first pass.
                if (i == 0) P("    скорость: " + Speed());
                Mem();
            }

            P("");
            P("--- «Умный» режим (Россия напрямую)");
            var sw2 = Stopwatch.StartNew();
            try
            {
                // A failure while switching to smart routing is counted with the connection
                // failures.
                await ctrl.SetSettings(x => x.Route = "smart", true);
                P("  готово за " + sw2.ElapsedMilliseconds + " мс");
                await Task.Delay(1000);
                Probe();
                // This result is printed but not counted, so a failing direct site does not change
                // the outcome.
                P("    https://ya.ru/ (напрямую) → " + Get("https://ya.ru/", 10000));
            }
            catch (Exception ex) { P("  ОШИБКА: " + ex.Message); bad++; }

            await ctrl.Disconnect();
            // The pause gives the tunnel time to come down before the plain-internet check.
            await Task.Delay(1500);
            P("");
            P("--- после отключения (должен быть обычный интернет)");
            P("    https://api.ipify.org → " + Get("https://api.ipify.org"));
            // Prints yes only when no other tunnel is listed and no adapter carrying the app's
            // name is up.
            P("    туннель снят: " + (Controller.OtherTunnels().Any() || NetworkInterface.GetAllNetworkInterfaces()
                .Any(n => n.Name.StartsWith("AV app ") && n.OperationalStatus == OperationalStatus.Up) ? "нет" : "да"));

            P("");
            P("журнал ядра и туннеля (последние строки):");
            // Prints at most the last 15 log lines; Math.Max keeps Skip at 0 for shorter logs.
            foreach (var l in ctrl.Engine.Logs.Skip(Math.Max(0, ctrl.Engine.Logs.Count - 15)))
                P("  " + l.T.ToString("HH:mm:ss") + " " + l.Text);
            P("сайтов не открылось: " + failedSites);
            P(bad == 0 && failedSites == 0 ? "=== ИТОГ: всё подключилось и открылось" :
                "=== ИТОГ: сбоев подключения " + bad + ", сайтов не открылось " + failedSites);
            // Both counters must be zero for exit code 0.
            return bad == 0 && failedSites == 0 ? 0 : 1;
        }
    }
}
