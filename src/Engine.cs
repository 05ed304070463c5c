/*
 * Runs and supervises the proxy core processes for one chosen server. Start writes a config,
 * launches the xray core as a plain proxy and, in tun mode, a sing-box tunnel that forwards into
 * xray's socks port; it then either points the system proxy at xray or switches off a foreign one.
 * A one-slot semaphore serializes starts, stops and crash-driven shutdowns. A live tunnel whose
 * settings signature is unchanged is kept across server switches, and only xray is restarted.
 * While running, two timers poll the core's metrics endpoint for traffic speed and tail its access
 * log for connection records.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace BrasaVel
{
    // Ядро: xray, плюс sing-box в режиме TUN.
    public class Engine
    {
        /// <summary>
        /// Processes count as ours only if their executable path starts with this folder. Child
        /// processes also get it as their working directory and xray asset location.
        /// </summary>
        public static readonly string BinDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "core");
        public static readonly string Xray = Path.Combine(BinDir, "xray.exe");
        public static readonly string SingBoxExe = Path.Combine(BinDir, "sing-box.exe");

        /// <summary>
        /// Holds the generated config.json, tun.json and access.log, all rewritten on every Start.
        /// </summary>
        static readonly string RunDir = Path.Combine(Store.Dir, "run");
        static readonly string XrayLog = Path.Combine(Store.LogDir, "xray.log");

        Process proc;          // xray связки «tun» или «прокси»
        Timer statsTimer;
        Timer tailTimer;
        Process tunProc;       // sing-box; живёт между переключениями на другой сервер
        /// <summary>
        /// Cleared on every full stop, so the next Start always relaunches the tunnel.
        /// </summary>
        string tunSig;         // какие настройки TUN у поднятого туннеля
        /// <summary>
        /// Static and set before the attempt, so the adapter cleanup runs at most once per process
        /// even if it fails.
        /// </summary>
        static bool ghostsCleaned;

        /// <summary>
        /// Reset to default by every stop; a switch that keeps the tunnel leaves it untouched, so
        /// uptime keeps counting.
        /// </summary>
        public DateTime Since { get; private set; }
        public DateTime LastStart { get; private set; }
        /// <summary>
        /// Picked only on a full start and reused when the tunnel is kept, because sing-box still
        /// forwards to the old socks port.
        /// </summary>
        public Ports Ports { get; private set; }
        public string Mode { get; private set; }
        /// <summary>
        /// Non-null only while a change to the system proxy is ours to undo; StopInner restores it
        /// and clears it.
        /// </summary>
        public ProxyBackup Backup { get; private set; }

        public event Action<string, string> StatusChanged; // (status, error)
        public event Action<Traffic> TrafficTick;
        public event Action<List<Flow>> FlowsTick;
        public event Action<LogLine> LogAdded;
        public event Action<string> Stage; // короткая метка этапа запуска для окна

        /// <summary>
        /// Moves through "off", "starting", "on" and "stopping"; OnCrash acts only while it is
        /// "on".
        /// </summary>
        public string Status { get; private set; } = "off";
        /// <summary>
        /// Holds at most 400 entries, dropping the oldest; writers lock logGate.
        /// </summary>
        public readonly List<LogLine> Logs = new List<LogLine>();

        // копия системного прокси: порт нашего прокси, -1 — снят чужой, null — восстановлено
        public Action<ProxyBackup, int> OnProxyBackup = (b, p) => { };

        /// <summary>
        /// One permit. Start takes it without waiting and fails if it is busy, while Stop and the
        /// crash handler queue for it.
        /// </summary>
        readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        readonly object logGate = new object();

        /// <summary>
        /// Set by the constructor, so the most recently built engine receives logs from static
        /// helpers.
        /// </summary>
        public static Engine Instance;

        public Engine() { Instance = this; }

        /// <summary>
        /// Truncates text to 500 characters, keeps it in memory and appends it to the log file;
        /// file errors are swallowed so logging never throws.
        /// </summary>
        public void Log(string text, string level = "info")
        {
            var ll = new LogLine
            {
                T = DateTime.Now,
                Level = level,
                Text = text.Length > 500 ? text.Substring(0, 500) : text
            };
            lock (logGate)
            {
                Logs.Add(ll);
                if (Logs.Count > 400) Logs.RemoveAt(0);
                try
                {
                    // Once the file passes 1 << 20 = 1,048,576 bytes, it is copied over the single
                    // ".1" backup and started afresh.
                    if (File.Exists(XrayLog) && new FileInfo(XrayLog).Length > 1 << 20)
                    {
                        File.Copy(XrayLog, XrayLog + ".1", true);
                        File.Delete(XrayLog);
                    }
                    File.AppendAllText(XrayLog,
                        ll.T.ToString("yyyy-MM-dd HH:mm:ss") + "  " + level.ToUpperInvariant().PadRight(5) + " " + ll.Text + Environment.NewLine);
                }
                catch { }
            }
            // Raised after the lock is released, so slow handlers do not hold up other threads
            // that log.
            if (LogAdded != null) LogAdded(ll);
        }

        void Set(string status, string error = null)
        {
            Status = status;
            if (StatusChanged != null) StatusChanged(status, error);
        }

        // Процессы нашей папки ядра, оставшиеся от прошлой жизни программы — иначе новоподнятый
        // туннель стелет трафик в чужой мёртвый сокс-порт (всё и встанет, хоть лампочка и горит).
        [System.Runtime.InteropServices.DllImport("dnsapi.dll")]
        static extern bool DnsFlushResolverCache();

        /// <summary>
        /// Reading MainModule can throw for processes this one cannot inspect; those are skipped.
        /// Each kill waits up to 2 s for the process to exit.
        /// </summary>
        public static void KillOrphans()
        {
            foreach (string name in new[] { "xray", "sing-box" })
            foreach (var p in Process.GetProcessesByName(name))
            {
                try
                {
                    if (p.MainModule.FileName.StartsWith(BinDir, StringComparison.OrdinalIgnoreCase))
                    { p.Kill(); p.WaitForExit(2000); }
                }
                catch { }
                finally { p.Dispose(); }
            }
        }

        bool TunAlive { get { return tunProc != null && !tunProc.HasExited; } }

        /// <summary>
        /// Serialized by gate. On failure it tears everything down, reports "off" with the message
        /// and rethrows.
        /// </summary>
        public async Task Start(Server server, Settings settings)
        {
            // A second switch while one is running fails at once instead of queueing behind it.
            if (!await gate.WaitAsync(0)) throw new InvalidOperationException("ядро уже переключается, секунду");
            try
            {
                bool tun = settings.Mode == "tun";
                string sig = tun ? SingBox.Signature(settings) : null;

                // TUN переживает смену сервера туннелем: xray уехал — sing-box отцепился сегментом,
                // сайты отваливались на истёкшие коннекты; перетыкаем только выход в xray.
                bool keepTun = tun && TunAlive && sig == tunSig && Ports != null;
                if (keepTun) await StopXray();
                else await StopInner(true);
                Set("starting");

                if (!keepTun)
                {
                    // Run off the caller's thread because each orphan kill can block for up to 2
                    // s.
                    await Task.Run(() => KillOrphans());
                    Ports = Net.PickPorts(settings);
                }

                Directory.CreateDirectory(RunDir);
                var ports = Ports;
                Mode = settings.Mode;
                string access = Path.Combine(RunDir, "access.log");
                // Truncated so that tailing starts from empty; the tail timer resets its position
                // when the file shrinks.
                File.WriteAllText(access, "");

                // The JSON round trip gives a separate copy, so forcing "proxy" here leaves the
                // caller's settings in tun mode; the tunnel itself comes from sing-box.
                var xraySettings = Json.Parse<Settings>(Json.Stringify(settings));
                xraySettings.Mode = "proxy";
                var cfg = XrayConfig.Build(server, xraySettings, ports, access);
                string cfgPath = Path.Combine(RunDir, "config.json");
                File.WriteAllText(cfgPath, Json.Stringify(cfg), new UTF8Encoding(false));

                Log("Запуск: " + server.Name + " · " + (tun ? (keepTun ? "TUN (туннель уже поднят)" : "TUN") : "системный прокси") +
                    " · socks " + ports.Socks);

                // Waits up to 15 s for the "Xray … started" line in the process output.
                proc = await Launch(Xray, "run -c \"" + cfgPath + "\"", @"Xray \S+ started", 15000, "ядро");

                if (tun && !keepTun)
                {
                    Stage?.Invoke("поднимаю туннель…");
                    // Брошенные WinTun-адаптеры со статусом не OK иначе копятся от запуска к запуску.
                    await RemoveGhostAdapters();
                    // Gives a suffix from 100 to 999; the readiness check looks for an interface
                    // with exactly this name that is Up.
                    string ifName = "AV app " + new Random().Next(100, 1000);
                    string tunPath = Path.Combine(RunDir, "tun.json");
                    File.WriteAllText(tunPath, Json.Stringify(SingBox.Build(settings, ports.Socks, ifName)), new UTF8Encoding(false));
                    tunProc = await Launch(SingBoxExe, "run -c \"" + tunPath + "\" -D \"" + RunDir + "\"",
                        "sing-box started", 30000, "туннель", () => System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                            .Any(n => n.Name == ifName && n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up));
                    // Recorded only after the tunnel has launched, so a failed launch never looks
                    // reusable.
                    tunSig = sig;
                    FlushDns(); // уцелевший кэш «сайт → адрес» ведёт мимо туннеля в уже чужой интернет
                }

                // В TUN системный прокси не заводим: трафик попадает в туннель сам, а заведённый
                // прокси Windows отдаёт приложениям впереди туннеля → DNS мимо, мессенджеры отваливаются.
                // Чужой системный прокси (Happ и т.п.) в TUN снимаем — иначе он перехватывает трафик
                // раньше TUN и туннель «поднимается», но ничего не идёт.
                // При AV_TEST_NOSYSPROXY=1 системный прокси в режиме прокси не трогаем.
                if (tun || Environment.GetEnvironmentVariable("AV_TEST_NOSYSPROXY") != "1")
                {
                // In proxy mode, Enable returns the previous settings for later restore and the
                // callback receives our HTTP port. In tun mode a foreign proxy is switched off
                // only if no backup is already held, for example from an earlier kept-tunnel
                // start.
                if (!tun)
                {
                    Backup = SysProxy.Enable(ports.Http);
                    OnProxyBackup(Backup, ports.Http);
                }
                else if (Backup == null)
                {
                    // A null result means there was nothing to switch off, so no backup is taken.
                    var foreign = SysProxy.DisableForeign();
                    if (foreign != null)
                    {
                        Backup = foreign;
                        OnProxyBackup(Backup, -1);
                        Log("Чужой системный прокси " + (foreign.AutoConfigURL != "" ? foreign.AutoConfigURL : foreign.ProxyServer) + " выключен на время работы TUN", "info");
                    }
                }

                }
                if (!keepTun || Since == default(DateTime)) Since = DateTime.Now; // TUN не прерывался → счётчик времени тоже
                LastStart = DateTime.Now;
                // Started last, because it reads the metrics port and the freshly truncated access
                // log.
                StartTelemetry(access);
                Set("on");
            }
            catch (Exception ex)
            {
                // Silent, so the only status the user sees is the "off" with the error below.
                await StopInner(true);
                Set("off", ex.Message);
                throw;
            }
            finally { gate.Release(); }
        }

        // После подъёма или снятия туннеля сбрасываем кэш DNS Windows, чтобы старые ответы не вели мимо.
        static void FlushDns()
        {
            try { DnsFlushResolverCache(); } catch { }
        }

        /// <summary>
        /// Starts a child with its output redirected and waits until readyPattern appears,
        /// readyCheck succeeds, the process exits or limitMs runs out. Exit or timeout kills the
        /// child and throws with an explanation built from the last output lines.
        /// </summary>
        async Task<Process> Launch(string exe, string args, string readyPattern, int limitMs, string what,
            Func<bool> readyCheck = null)
        {
            var psi = new ProcessStartInfo
            {
                FileName = exe, Arguments = args,
                UseShellExecute = false, CreateNoWindow = true,
                WorkingDirectory = BinDir,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            // GOMEMLIMIT and GOGC are Go runtime settings: a soft memory limit and more frequent
            // garbage collection.
            psi.EnvironmentVariables["XRAY_LOCATION_ASSET"] = BinDir;
            psi.EnvironmentVariables["GOMEMLIMIT"] = "28MiB";
            psi.EnvironmentVariables["GOGC"] = "50";
            var ready = new TaskCompletionSource<bool>();
            var tail = new List<string>();
            var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
            // Keeps the last 20 lines for error messages and picks a level by keyword. A line
            // containing "failed" is an error even if it also carries "[Warning]".
            DataReceivedEventHandler onData = (s, e) =>
            {
                if (e.Data == null) return;
                lock (tail) { tail.Add(e.Data); if (tail.Count > 20) tail.RemoveAt(0); }
                Log((what == "туннель" ? "[туннель] " : "") + e.Data,
                    Regex.IsMatch(e.Data, "error|failed|fatal", RegexOptions.IgnoreCase) ? "error" :
                    Regex.IsMatch(e.Data, @"\[Warning\]|WARN") ? "warn" : "info");
                if (Regex.IsMatch(e.Data, readyPattern)) ready.TrySetResult(true);
            };
            p.OutputDataReceived += onData;
            p.ErrorDataReceived += onData;
            p.Exited += delegate
            {
                // An exit before readiness completes the wait with false, so Launch fails at once
                // instead of waiting out the limit.
                ready.TrySetResult(false);
                // During Launch the process is not yet stored in proc or tunProc, so an early exit
                // is reported by the throw below, not as a crash. Processes already cleared by a
                // stop are ignored the same way.
                if (proc == p || tunProc == p) OnCrash(what, p.ExitCode, tail);
            };
            p.Start();
            // Asynchronous reads begin only after Start; without them, no lines reach onData.
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();

            // Готовностью считается и успешная проверка (для туннеля — поднятый адаптер),
            // не дожидаясь нужной строки в логе.
            if (readyCheck != null)
                Task.Run(async () =>
                {
                    // Polls every 100 ms until the deadline or until ready; an exception from the
                    // check counts as not up.
                    DateTime until = DateTime.Now.AddMilliseconds(limitMs);
                    while (!ready.Task.IsCompleted && DateTime.Now < until)
                    {
                        bool up = false;
                        try { up = readyCheck(); } catch { }
                        if (up) { ready.TrySetResult(true); break; }
                        await Task.Delay(100);
                    }
                });

            var first = await Task.WhenAny(ready.Task, Task.Delay(limitMs));
            // Covers both failures: timeout (first is the delay) and exit (result false).
            if (first != ready.Task || !ready.Task.Result)
            {
                // The exit can be reported before the last lines are read; the parameterless wait
                // lets them arrive in tail.
                try { if (!p.HasExited) p.Kill(); if (p.WaitForExit(3000)) p.WaitForExit(); } catch { }
                string why;
                lock (tail) why = Explain(tail);
                // On timeout a fixed message replaces the explanation; on exit, the Explain text
                // is used alone.
                if (first != ready.Task)
                    why = what == "туннель"
                        ? "туннель не поднялся за " + (limitMs / 1000) + " с. Чаще всего мешает другой VPN со своим туннелем (Happ и т.п.) — закройте его или подключитесь через системный прокси"
                        : what + " не запустилось за " + (limitMs / 1000) + " с" + (tail.Count > 0 ? ": " + why : "");
                p.Dispose();
                throw new InvalidOperationException(why);
            }
            return p;
        }

        /// <summary>
        /// Maps known messages to short reasons. Otherwise it takes the last line mentioning an
        /// error, or failing that the last line, and strips everything up to "Failed to start: " or
        /// "FATAL[n] ". Example: "… FATAL[0000] start service: x" becomes "start service: x". An
        /// empty tail gives a fixed text.
        /// </summary>
        static string Explain(List<string> tail)
        {
            string joined = string.Join("\n", tail);
            if (Regex.IsMatch(joined, "Access is denied|Отказано в доступе|access denied", RegexOptions.IgnoreCase))
                return "TUN требует прав администратора";
            if (Regex.IsMatch(joined, "address already in use|Only one usage", RegexOptions.IgnoreCase))
                return "порт занят другой программой";
            string line = tail.LastOrDefault(l => Regex.IsMatch(l, "Failed|error|fatal", RegexOptions.IgnoreCase)) ?? tail.LastOrDefault();
            return Regex.Replace(line ?? "процесс завершился без объяснений", "^.*?(Failed to start: |FATAL\\[\\d+\\] )", "");
        }

        /// <summary>
        /// Always logs the exit. Only a running engine is then shut down, on a pool thread that
        /// waits for gate so it cannot interleave with Start or Stop.
        /// </summary>
        void OnCrash(string what, int code, List<string> tail)
        {
            string why;
            Log((what == "туннель" ? "Туннель" : "Ядро") + " остановилось (код " + code + ")", "error");
            if (Status != "on") return;
            lock (tail) why = Explain(tail);
            Task.Run(async () =>
            {
                await gate.WaitAsync();
                try { await StopInner(true); } finally { gate.Release(); }
                Set("off", (what == "туннель" ? "туннель остановился: " : "ядро остановилось: ") + why);
            });
        }

        /// <summary>
        /// Unlike Start, waits for a running switch to finish, and reports "stopping" then "off".
        /// </summary>
        public async Task Stop()
        {
            await gate.WaitAsync();
            try { await StopInner(false); }
            finally { gate.Release(); }
        }

        /// <summary>
        /// proc is cleared before the kill so the Exited handler does not treat this exit as a
        /// crash.
        /// </summary>
        async Task StopXray()
        {
            var p = proc;
            proc = null;
            StopTelemetry();
            await KillProc(p);
        }

        /// <summary>
        /// With gentle, first tries Ctrl+C for up to 5 s, then kills and waits up to 3 s. Errors
        /// are swallowed and the process is always disposed.
        /// </summary>
        static async Task KillProc(Process p, bool gentle = false)
        {
            if (p == null) return;
            try
            {
                bool done = !p.HasExited && gentle && await Task.Run(() => CtrlC(p));
                if (!done && !p.HasExited)
                {
                    p.Kill();
                    await Task.Run(() => p.WaitForExit(3000)); // отпустить файлы ядра до перезапуска
                }
            }
            catch { }
            p.Dispose();
        }

        /// <summary>
        /// A process can be attached to only one console at a time, so attaching and signalling
        /// must not overlap.
        /// </summary>
        static readonly object consoleGate = new object();

        // Консольным кнопкам отдельно от всех окон, а общий обработчик выключаем — иначе сами
        // же указанный CTRL-сигнал оборвал бы и нас.
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool AttachConsole(int pid);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool FreeConsole();
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool SetConsoleCtrlHandler(IntPtr handler, bool add);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool GenerateConsoleCtrlEvent(uint ev, uint group);

        /// <summary>
        /// Leaves any current console, attaches to the child's, stops reacting to Ctrl+C itself and
        /// sends Ctrl+C to every process on that console. It then waits 5 s and detaches. A false
        /// result, including a failed attach, makes KillProc fall back to Kill.
        /// </summary>
        static bool CtrlC(Process p)
        {
            lock (consoleGate) try
            {
                FreeConsole();
                if (!AttachConsole(p.Id)) return false;
                SetConsoleCtrlHandler(IntPtr.Zero, true);
                GenerateConsoleCtrlEvent(0u, 0u);
                bool exited = p.WaitForExit(5000);
                FreeConsole();
                SetConsoleCtrlHandler(IntPtr.Zero, false);
                return exited;
            }
            catch
            {
                try { FreeConsole(); } catch { }
                return false;
            }
        }

        // Брошенные адаптеры WinTun (статус не OK) убираем один раз за жизнь программы.
        static async Task RemoveGhostAdapters()
        {
            if (ghostsCleaned) return;
            ghostsCleaned = true;
            try
            {
                // Lists network devices whose instance id is a WinTun software device with a
                // status other than OK, removes each with pnputil and prints their friendly names.
                string cleanup =
                    "Get-PnpDevice -Class Net -ErrorAction SilentlyContinue | Where-Object { $_.InstanceId -like 'SWD\\WINTUN\\*' -and $_.Status -ne 'OK' } | ForEach-Object { pnputil.exe /remove-device $_.InstanceId | Out-Null; $_.FriendlyName }";

                // -EncodedCommand takes base64 of UTF-16LE text, which Encoding.Unicode produces,
                // so the script needs no shell quoting.
                string script = Convert.ToBase64String(Encoding.Unicode.GetBytes(cleanup));
                var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -EncodedCommand " + script)
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true
                };
                using (var p = Process.Start(psi))
                {
                    Task<string> read = p.StandardOutput.ReadToEndAsync();
                    await Task.Run(() => p.WaitForExit(10000));
                    // Names are logged only if the output was read completely within the 10 s
                    // wait.
                    if (read.IsCompleted && read.Result.Trim() != "" && Instance != null)
                        Instance.Log("Убраны брошенные адаптеры: " + string.Join(", ", read.Result.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)), "info");
                }
            }
            catch { }
        }

        /// <summary>
        /// Stops the tunnel first, so it no longer captures traffic when its socks target goes
        /// away. Then comes the DNS flush, xray, and finally the proxy restore.
        /// </summary>
        async Task StopInner(bool silent)
        {
            if (!silent && Status != "off") Set("stopping");
            bool full = tunProc != null;
            // Fields are cleared before the kill so the Exited handler's identity check fails and
            // no crash is reported.
            var t = tunProc; tunProc = null; tunSig = null;
            await KillProc(t, true);
            if (full) FlushDns();
            await StopXray();
            // The null backup tells the callback that the system proxy has been restored.
            if (Backup != null) { SysProxy.Restore(Backup); Backup = null; OnProxyBackup(null, 0); }
            Since = default(DateTime);
            if (!silent) Set("off");
        }

        // --- телеметрия ---

        static readonly Regex NonProxy = new Regex("^(direct|block|dns|dns-out|api|metrics|lb-.*|freedom|blackhole)$");

        /// <summary>
        /// Each call builds new timers with their own captured counters and file position, after
        /// disposing of the previous ones.
        /// </summary>
        void StartTelemetry(string accessLog)
        {
            StopTelemetry();
            // lastUp = -1 makes the first sample only a baseline, since there is no interval yet.
            long lastUp = -1, lastDown = 0;
            DateTime lastT = DateTime.Now;
            int busy = 0;
            statsTimer = new Timer(delegate
            {
                // Skips a tick while the previous request is still running.
                if (Interlocked.Exchange(ref busy, 1) == 1) return;
                try
                {
                    var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("http://127.0.0.1:" + Ports.Metrics + "/debug/vars");
                    // No proxy, because the system proxy may point at our own core. The 900 ms
                    // timeout stays under the 1 s period.
                    req.Proxy = null; req.Timeout = 900;
                    string body;
                    using (var resp = req.GetResponse())
                    using (var sr = new StreamReader(resp.GetResponseStream())) body = sr.ReadToEnd();
                    var j = Json.Obj(Json.Parse(body));
                    var outb = Json.Obj(Json.Get(Json.Get(j, "stats"), "outbound")) ?? new Dictionary<string, object>();
                    long up = 0, down = 0;
                    foreach (var kv in outb)
                    {
                        if (NonProxy.IsMatch(kv.Key)) continue;
                        up += Convert.ToInt64(Json.Get(kv.Value, "uplink") ?? 0L);
                        down += Convert.ToInt64(Json.Get(kv.Value, "downlink") ?? 0L);
                    }
                    var now = DateTime.Now;
                    if (lastUp >= 0)
                    {
                        // dt is floored at 0.2 s. Example: 1,250,000 more downlink bytes over 1 s
                        // gives 1,250,000 × 8 / 1e6 = 10 Mbit/s. Max(0, …) hides negative deltas
                        // when counters restart.
                        double dt = Math.Max(0.2, (now - lastT).TotalSeconds);
                        TrafficTick?.Invoke(new Traffic
                        {
                            Down = Math.Max(0, (down - lastDown) * 8 / 1e6 / dt),
                            Up = Math.Max(0, (up - lastUp) * 8 / 1e6 / dt),
                            TotalDown = down, TotalUp = up,
                            Observatory = Json.Obj(Json.Get(j, "observatory"))
                        });
                    }
                    lastUp = up; lastDown = down; lastT = now;
                }
                catch { }
                finally { Interlocked.Exchange(ref busy, 0); }
            }, null, 1000, 1000);

            long pos = 0;
            string rest = "";
            tailTimer = new Timer(delegate
            {
                try
                {
                    using (var fs = new FileStream(accessLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        // A shorter file means it was truncated by a new Start, so reading begins
                        // again from 0.
                        if (fs.Length < pos) pos = 0;
                        if (fs.Length == pos) return;
                        fs.Seek(pos, SeekOrigin.Begin);
                        // Reads at most 1 MiB per tick; the rest is read on later ticks.
                        var buf = new byte[Math.Min(fs.Length - pos, 1 << 20)];
                        int n = fs.Read(buf, 0, buf.Length);
                        pos += n;
                        var lines = (rest + Encoding.UTF8.GetString(buf, 0, n)).Split('\n');
                        // The piece after the last newline is incomplete and is carried into the
                        // next read.
                        rest = lines[lines.Length - 1];
                        var fresh = new List<Flow>();
                        // Only the newest 80 complete lines of each read are parsed, in their
                        // original order.
                        foreach (var ln in lines.Take(lines.Length - 1).Reverse().Take(80).Reverse())
                        {
                            var m = FlowRe.Match(ln);
                            if (!m.Success) continue;
                            // Group 6 is the outbound tag; anything except "direct" or "block"
                            // counts as going through the VPN.
                            string via = m.Groups[6].Value;
                            fresh.Add(new Flow
                            {
                                T = DateTime.Now, Net = m.Groups[1].Value,
                                Host = m.Groups[2].Value, Port = int.Parse(m.Groups[3].Value),
                                Via = via, Route = via == "direct" ? "direct" : via == "block" ? "block" : "vpn"
                            });
                        }
                        if (fresh.Count > 0) FlowsTick?.Invoke(fresh);
                    }
                }
                catch { }
            }, null, 700, 700);
        }

        void StopTelemetry()
        {
            if (statsTimer != null) { statsTimer.Dispose(); statsTimer = null; }
            if (tailTimer != null) { tailTimer.Dispose(); tailTimer = null; }
        }

        /// <summary>
        /// Example: "accepted tcp:HOST:443 [in -&gt; direct]" gives Net tcp, Host HOST, Port 443
        /// and Via direct; group 4 is the inbound tag and group 5 the arrow.
        /// </summary>
        static readonly Regex FlowRe = new Regex(@"accepted (tcp|udp):(.+?):(\d+) \[([^\]]*?)\s*(->|>>)\s*([^\]\s]+)\s*\]");
    }
}
