/*
 * Runs eight connection checks strictly one after another, each reported through a callback first
 * as "run" and then with its verdict and Russian text. The order matters because the first check
 * captures the HTTP Date header, which the clock check then compares against local UTC. Blocking
 * checks are moved to the thread pool with Task.Run, while the clock check runs inline and the
 * server check awaits its own pinger. Any exception escaping a check is turned into a "warn" step
 * carrying the exception message, so RunAll always reports all eight.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace BrasaVel
{
    /// <summary>
    /// A distinct type lets a catch block single out this case from other InvalidOperationException
    /// errors; its message is fixed.
    /// </summary>
    public class NeedAdminException : InvalidOperationException
    {
        public NeedAdminException() : base("Режиму TUN нужны права администратора") { }
    }

    public class DiagStep
    {
        /// <summary>
        /// Id and Title stay null in steps built by Step; the RunAll wrapper fills them in before
        /// reporting.
        /// </summary>
        public string Id, Title, State, Text;   // State: run | ok | warn | bad
    }

    // Перебор причин «почему не работает» — по шагу и с ответом по-русски.
    public static class Diag
    {
        /// <summary>
        /// Anchored only at the start and compared against process names without ".exe", so any
        /// name beginning with one of these words also matches.
        /// </summary>
        static readonly Regex OtherClients = new Regex(
            @"^(happ|mantaray|v2rayn|v2rayng|nekoray|nekobox|hiddify|clash|clash-verge|mihomo|sing-box|outline|amneziavpn|amnezia|wireguard|openvpn|openvpn-gui|protonvpn|windscribe|nordvpn|expressvpn|throne|karing)",
            RegexOptions.IgnoreCase);

        static DiagStep Step(string state, string text) { return new DiagStep { State = state, Text = text }; }

        static DiagStep Internet(out DateTime? serverDate)
        {
            serverDate = null;
            var sw = Stopwatch.StartNew();
            try
            {
                var req = (HttpWebRequest)WebRequest.Create("https://ya.ru/");
                // Proxy null sends the request directly, bypassing any system proxy. No redirects
                // are followed, so the first answer, whatever its status, decides the result
                // within 8 seconds.
                req.Method = "HEAD"; req.Proxy = null; req.Timeout = 8000; req.AllowAutoRedirect = false;
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    if (DateTime.TryParse(resp.Headers["Date"], out DateTime d)) serverDate = d.ToUniversalTime();
                    return Step("ok", "ya.ru без VPN отвечает за " + sw.ElapsedMilliseconds + " мс");
                }
            }
            catch (WebException e) when (e.Response is HttpWebResponse r)
            {
                // An HTTP error status still proves the host was reached, so it counts as success
                // and its Date header is used too.
                using (r) if (DateTime.TryParse(r.Headers["Date"], out DateTime d)) serverDate = d.ToUniversalTime();
                return Step("ok", "ya.ru без VPN отвечает за " + sw.ElapsedMilliseconds + " мс");
            }
            catch
            {
                return Step("bad", "ya.ru без VPN не отвечает — пропал сам интернет или его режет что-то на компьютере");
            }
        }

        static DiagStep Clock(DateTime? serverDate)
        {
            if (serverDate == null) return Step("warn", "не удалось сверить часы");
            // Positive means the local clock is ahead: local 12:02:30 against server 12:00:00
            // gives off = 150, beyond the 60-second limit. The Date header has one-second
            // resolution, so small offsets are approximate.
            double off = (DateTime.UtcNow - serverDate.Value).TotalSeconds;
            if (Math.Abs(off) > 60)
                return Step("bad", "часы компьютера ушли на " + Math.Round(off) + " с. Reality при таком расхождении не подключится — включите синхронизацию времени");
            return Step("ok", "расхождение " + Math.Abs(off).ToString("0.0") + " с — норма");
        }

        // Ищем чужие VPN-клиенты и туннельные адаптеры, ничего не закрывая.
        static DiagStep Conflicts()
        {
            var found = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    // Свой xray не считаем конфликтом
                    string exe = ""; try { exe = p.MainModule.FileName; } catch { }
                    if (exe.StartsWith(Engine.BinDir, StringComparison.OrdinalIgnoreCase)) continue;

                    if (OtherClients.IsMatch(p.ProcessName)) found.Add(p.ProcessName);
                    else if (p.ProcessName.Equals("xray", StringComparison.OrdinalIgnoreCase))
                    {
                        string path = ""; try { path = p.MainModule.FileName; } catch { }
                        // An xray process outside the own directory is flagged unless its path
                        // equals Engine.Xray exactly; an unreadable path is empty and is therefore
                        // flagged.
                        if (!string.Equals(path, Engine.Xray, StringComparison.OrdinalIgnoreCase))
                            found.Add("xray (чужой)");
                    }
                }
                catch { }
                finally { p.Dispose(); }
            }

            // Only adapters that are up and whose name or description contains a tunnel-like word
            // are reported; the client's own adapter names are excluded.
            var ifaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .Where(n => Regex.IsMatch(n.Name + " " + n.Description, @"tun|tap|wintun|wireguard|vpn", RegexOptions.IgnoreCase))
                .Where(n => !Regex.IsMatch(n.Name + " " + n.Description, @"BrasaVel|CALVOTOR app|AV app", RegexOptions.IgnoreCase))
                .Select(n => n.Name).ToList();

            // The SortedSet removes case-insensitive duplicates and sorts names, so ten instances
            // of one client are listed once.
            if (found.Count == 0 && ifaces.Count == 0) return Step("ok", "других VPN не видно");

            var parts = new List<string>();
            if (found.Count > 0) parts.Add("запущены: " + string.Join(", ", found));
            if (ifaces.Count > 0) parts.Add("адаптеры: " + string.Join(", ", ifaces));
            return Step("warn", string.Join("; ", parts) + ". Два VPN одновременно мешают друг другу — оставьте один");
        }

        static DiagStep Proxy(int ourPort)
        {
            var b = SysProxy.Read();
            // An empty AutoConfigURL means no PAC; ProxyEnable 0 with a PAC set still falls
            // through to the warning.
            if (b.ProxyEnable == 0 && b.AutoConfigURL == "") return Step("ok", "системный прокси не задан");
            if (b.ProxyEnable != 0 && b.ProxyServer == "127.0.0.1:" + ourPort)
                return Step("ok", "стоит наш прокси " + b.ProxyServer);

            // When both a PAC URL and a proxy server are set, the PAC URL is what the message
            // shows.
            string what = b.AutoConfigURL != "" ? "PAC " + b.AutoConfigURL : b.ProxyServer;
            return Step("warn", "задан чужой прокси: " + what + (Regex.IsMatch(what, @"1080[89]") ? " (похоже, Happ)" : "")
                              + ". При подключении запомним его и вернём, когда отключитесь");
        }

        // fake-ip: youtube.com → 198.18.x.x / 198.19.x.x
        static DiagStep FakeDns()
        {
            try
            {
                var ips = Dns.GetHostAddresses("youtube.com");
                // Any address among the answers in the 198.18/198.19 ranges fails the check, even
                // if real addresses also came back.
                var fake = ips.FirstOrDefault(x => Regex.IsMatch(x.ToString(), @"^198\.1[89]\."));
                if (fake != null) return Step("bad", "DNS отдаёт поддельный адрес " + fake + " — это fake-ip другого VPN. Закройте его");
                // An empty answer makes First throw, which ends in the same warning as a failed
                // lookup.
                return Step("ok", "youtube.com → " + ips.First());
            }
            catch { return Step("warn", "DNS не разрешил youtube.com"); }
        }

        static DiagStep Ipv6()
        {
            // Only global IPv6 addresses count; loopback adapters, link-local, site-local,
            // unique-local (fc00::/7) and Teredo addresses are ignored. Both outcomes are "ok" and
            // only the text differs.
            var any = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Any(u => u.Address.AddressFamily == AddressFamily.InterNetworkV6
                          && !u.Address.IsIPv6LinkLocal && !u.Address.IsIPv6SiteLocal
                          && !u.Address.IsIPv6Teredo && (u.Address.GetAddressBytes()[0] & 0xFE) != 0xFC);
            if (!any) return Step("ok", "IPv6 у провайдера нет — утекать нечему");
            return Step("ok", "IPv6 есть. В режиме TUN мы его закрываем — мимо туннеля не утечёт");
        }

        // Ping с DF: 1472 байт данных = пакет 1500, 1372 = 1400
        static DiagStep Mtu()
        {
            // AV_MTU_HOST, if set, replaces the address that is pinged.
            string host = Environment.GetEnvironmentVariable("AV_MTU_HOST") ?? "1.1.1.1";
            bool Ok(int size)
            {
                try
                {
                    using (var p = new Ping())
                    {
                        // The payload plus 28 bytes of IPv4 and ICMP headers makes the packet
                        // size. With DontFragment, an oversized packet fails instead of being
                        // split; the timeout is 1500 ms per attempt.
                        var r = p.Send(host, 1500, new byte[size], new PingOptions(64, true));
                        return r.Status == IPStatus.Success;
                    }
                }
                catch { return false; }
            }
            if (Ok(1472)) return Step("ok", "путь держит полные пакеты 1500 байт");
            // The smaller size is tried only after the full size fails, so "ok" means 1500 bytes
            // passed and this warning means only 1400 did.
            if (Ok(1372)) return Step("warn", "путь держит 1400 байт, но не 1500 — в TUN ядро режет пакеты само, в режиме прокси сайты могут «висеть»");
            return Step("warn", "большие пакеты не проходят вовсе (или " + host + " не отвечает на ping)");
        }

        // Серверы с TLS пингуем TLS-рукопожатием: голый TCP проходит и при блокировке по SNI.
        static async Task<DiagStep> Servers(List<Server> servers)
        {
            // Unsupported servers are neither pinged nor counted in the totals shown to the user.
            var sample = servers.Where(s => s.Supported).ToList();
            if (sample.Count == 0) return Step("warn", "серверов нет — добавьте подписку");

            var res = new List<int>();
            // The callback may run concurrently for several servers, so additions to the shared
            // list are locked. A negative ms marks a server that did not answer.
            await TlsPinger.PingAll(sample, (s, ms) => { lock (res) res.Add(ms); });
            var live = res.Where(x => x >= 0).ToList();
            if (live.Count == 0)
                return Step("bad", "ни один из " + sample.Count + " серверов не ответил — похоже, оператор закрыл адреса. Попробуйте «Белые списки»");
            // Example: five servers answering in 40, 75 and 120 ms and two silent give "warn" with
            // "3 из 5" and a best time of 40 ms; "ok" requires every sampled server to answer.
            return Step(live.Count == sample.Count ? "ok" : "warn",
                        "отвечают " + live.Count + " из " + sample.Count + ", лучший — " + live.Min() + " мс");
        }

        public static async Task RunAll(List<Server> servers, int ourPort, Action<DiagStep> onStep)
        {
            DateTime? date = null;

            // The "run" notice fires synchronously before the check starts. With a UI
            // SynchronizationContext, the result callback resumes on the caller's context after
            // the await.
            async Task<DiagStep> Do(string id, string title, Func<Task<DiagStep>> fn)
            {
                onStep(new DiagStep { Id = id, Title = title, State = "run" });
                try   { var s = await fn(); s.Id = id; s.Title = title; onStep(s); return s; }
                catch (Exception e) { var s = Step("warn", "проверка не удалась: " + e.Message); s.Id = id; s.Title = title; onStep(s); return s; }
            }

            // The out parameter writes into the captured local date, which is set by the time this
            // await completes; the clock check below depends on that order.
            await Do("net", "Интернет без VPN", () => Task.Run(() => Internet(out date)));
            await Do("clock", "Часы компьютера", () => Task.FromResult(Clock(date)));
            await Do("conflict", "Другие VPN", () => Task.Run(Conflicts));
            await Do("proxy", "Системный прокси", () => Task.Run(() => Proxy(ourPort)));
            await Do("dns", "Подмена DNS", () => Task.Run(FakeDns));
            await Do("ipv6", "IPv6", () => Task.Run(Ipv6));
            await Do("mtu", "Размер пакета (MTU)", () => Task.Run(Mtu));
            await Do("servers", "Серверы подписки", () => Servers(servers));
        }
    }
}
