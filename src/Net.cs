/*
 * Small network measurements. Net picks free local ports for the core, times a plain TCP connect,
 * times an HTTP request made through a local SOCKS5 port (the watchdog's probe) and measures many
 * servers at once through a separate core started with XrayConfig.DelayTester. TlsPinger times a
 * TLS handshake straight to each server, with the server's own SNI, or the TCP connect of a server
 * without TLS.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BrasaVel
{
    public static class Net
    {
        /// <summary>
        /// The configured ports when free, else the next free ones above them; the metrics port is
        /// the next free one above the HTTP port. None of the three coincide.
        /// </summary>
        public static Ports PickPorts(Settings s)
        {
            int Free(int p, bool lan, params int[] taken)
            {
                while (taken.Contains(p) || !PortFree(p, lan)) p++;
                return p;
            }
            int socks = Free(s.SocksPort, s.AllowLan);
            int http = Free(s.HttpPort, s.AllowLan, socks);
            // The metrics listener is always on loopback.
            return new Ports { Socks = socks, Http = http, Metrics = Free(http + 1, false, socks) };
        }

        /// <summary>
        /// Tries to bind a listener: on all interfaces when lan, as the inbounds bind with AllowLan,
        /// else on loopback. A port outside 0..65535 throws.
        /// </summary>
        public static bool PortFree(int port, bool lan)
        {
            var l = new TcpListener(lan ? IPAddress.Any : IPAddress.Loopback, port);
            try { l.Start(); return true; }
            catch (SocketException) { return false; }
            finally { l.Stop(); }
        }

        /// <summary>Время TCP-соединения в мс; -1 — не соединилось или не уложилось в timeoutMs.</summary>
        public static async Task<int> TcpPing(string host, int port, int timeoutMs)
        {
            var sw = Stopwatch.StartNew();
            using (var c = new TcpClient())
            {
                var work = c.ConnectAsync(host, port);
                try
                {
                    if (await Task.WhenAny(work, Task.Delay(timeoutMs)) != work) return -1;
                    await work;
                    return (int)sw.ElapsedMilliseconds;
                }
                catch { return -1; }
            }
        }

        /// <summary>
        /// Connects to the local SOCKS5 port without auth, asks it for host:80 by name, sends a GET
        /// for path and returns the ms from the start until the first bytes of an HTTP answer
        /// ("HTTP/"), whatever its status. -1 on any failure or after timeoutMs; closing the
        /// client on timeout ends the pending reads.
        /// </summary>
        public static async Task<int> SocksHttpDelay(int socksPort, string host, string path, int timeoutMs)
        {
            var sw = Stopwatch.StartNew();
            using (var c = new TcpClient())
            {
                async Task<int> Run()
                {
                    await c.ConnectAsync(IPAddress.Loopback, socksPort);
                    var s = c.GetStream();
                    async Task<byte[]> Read(int n)
                    {
                        var b = new byte[n];
                        for (int got = 0; got < n; )
                        {
                            int k = await s.ReadAsync(b, got, n - got);
                            if (k == 0) throw new IOException("соединение закрыто");
                            got += k;
                        }
                        return b;
                    }
                    // Greeting: version 5, one method, "no authentication".
                    await s.WriteAsync(new byte[] { 5, 1, 0 }, 0, 3);
                    if ((await Read(2))[1] != 0) return -1;
                    // CONNECT to a domain name (address type 3) and port 80.
                    var name = Encoding.ASCII.GetBytes(host);
                    var req = new List<byte> { 5, 1, 0, 3, (byte)name.Length };
                    req.AddRange(name); req.Add(0); req.Add(80);
                    await s.WriteAsync(req.ToArray(), 0, req.Count);
                    var rep = await Read(4);
                    if (rep[1] != 0) return -1;
                    // The bound address that follows is skipped: IPv4, a name with its length
                    // byte, or IPv6, each followed by two port bytes.
                    await Read(rep[3] == 1 ? 6 : rep[3] == 4 ? 18 : (await Read(1))[0] + 2);
                    var http = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: " + host + "\r\nConnection: close\r\n\r\n");
                    await s.WriteAsync(http, 0, http.Length);
                    var head = await Read(5);
                    return Encoding.ASCII.GetString(head) == "HTTP/" ? (int)sw.ElapsedMilliseconds : -1;
                }
                var work = Run();
                try { return await Task.WhenAny(work, Task.Delay(timeoutMs)) == work ? await work : -1; }
                catch { return -1; }
            }
        }

        /// <summary>
        /// Measures every server through its own socks inbound of one extra core, with the
        /// watchdog's probe. Reports each server exactly once, also when the core fails to come up
        /// (then all get -1 and the failure is thrown after the reports).
        /// </summary>
        public static async Task ProxyDelayAll(IList<Server> servers, string xrayExe, string binDir, int basePort, Action<Server, int> onResult, int timeoutMs, int parallel)
        {
            var reported = new bool[servers.Count];
            Action<int, int> report = (i, ms) => { reported[i] = true; onResult(servers[i], ms); };
            // Servers without a main outbound get no inbound in DelayTester.
            var used = Enumerable.Range(0, servers.Count).Where(i => XrayConfig.MainOutbound(servers[i]) != null).ToList();
            Process p = null;
            string cfg = null;
            try
            {
                if (used.Count == 0) return;
                // The first block of Count consecutive free loopback ports at or above basePort.
                int b = basePort;
                for (int i = 0; i < servers.Count; i++)
                    if (!PortFree(b + i, false)) { b += i + 1; i = -1; }
                string dir = Path.Combine(Store.Dir, "run");
                Directory.CreateDirectory(dir);
                cfg = Path.Combine(dir, "delay-" + b + ".json");
                File.WriteAllText(cfg, Json.Stringify(XrayConfig.DelayTester(servers, b)), new UTF8Encoding(false));
                var psi = new ProcessStartInfo(xrayExe, "run -c \"" + cfg + "\"")
                {
                    UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = binDir,
                    RedirectStandardOutput = true, RedirectStandardError = true
                };
                psi.EnvironmentVariables["XRAY_LOCATION_ASSET"] = binDir;
                // The output is drained so the core never blocks on a full pipe; the last line
                // explains a failed start.
                string last = "";
                DataReceivedEventHandler keep = (s, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) last = e.Data; };
                p = new Process { StartInfo = psi };
                p.OutputDataReceived += keep;
                p.ErrorDataReceived += keep;
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();

                // Ready once every inbound accepts a connection; an exit or 10 s without that fails.
                var until = DateTime.Now.AddSeconds(10);
                foreach (int i in used)
                    while (await TcpPing("127.0.0.1", b + i, 500) < 0)
                    {
                        if (p.HasExited || DateTime.Now > until)
                            throw new InvalidOperationException("ядро для замера не запустилось" + (last != "" ? ": " + last : ""));
                        await Task.Delay(100);
                    }

                var gate = new SemaphoreSlim(Math.Max(1, parallel));
                await Task.WhenAll(used.Select(async i =>
                {
                    await gate.WaitAsync();
                    int ms;
                    try { ms = await SocksHttpDelay(b + i, "cp.cloudflare.com", "/generate_204", timeoutMs); }
                    finally { gate.Release(); }
                    report(i, ms);
                }));
            }
            finally
            {
                if (p != null)
                {
                    try { if (!p.HasExited) p.Kill(); await Task.Run(() => p.WaitForExit(3000)); } catch { }
                    p.Dispose();
                }
                try { if (cfg != null) File.Delete(cfg); } catch { }
                for (int i = 0; i < servers.Count; i++) if (!reported[i]) report(i, -1);
            }
        }
    }

    public static class TlsPinger
    {
        /// <summary>
        /// Up to 8 handshakes at once, 5 s each; the certificate is not checked, since only the
        /// time matters. onResult may be called from several threads.
        /// </summary>
        public static async Task PingAll(IList<Server> servers, Action<Server, int> onResult)
        {
            var gate = new SemaphoreSlim(8);
            async Task<int> One(Server s)
            {
                // A link is measured at its own address; a json config at its main outbound's
                // server (vnext, servers or the settings themselves).
                var o = s.Kind == "json" ? XrayConfig.MainOutbound(s) : s.Outbound;
                string host = s.Address; int port = s.Port;
                if (s.Kind == "json")
                {
                    var set = Json.Get(o, "settings");
                    var to = Json.Arr(Json.Get(set, "vnext")).Concat(Json.Arr(Json.Get(set, "servers"))).FirstOrDefault() ?? set;
                    host = Json.Str(to, "address"); port = Json.Int(to, "port");
                }
                if (string.IsNullOrEmpty(host) || port <= 0) return -1;
                var ss = Json.Get(o, "streamSettings");
                string sni = Json.Str(Json.Get(ss, "realitySettings"), "serverName");
                if (sni == "") sni = Json.Str(Json.Get(ss, "tlsSettings"), "serverName");
                if (sni == "") sni = host;
                // A server without TLS has no handshake to time: its plain TCP connect is timed.
                if (Json.Str(ss, "security", "none") == "none") return await Net.TcpPing(host, port, 5000);
                var sw = Stopwatch.StartNew();
                using (var c = new TcpClient())
                {
                    async Task<int> Run()
                    {
                        await c.ConnectAsync(host, port);
                        using (var ssl = new SslStream(c.GetStream(), false, (a, cert, chain, err) => true))
                            await ssl.AuthenticateAsClientAsync(sni);
                        return (int)sw.ElapsedMilliseconds;
                    }
                    var work = Run();
                    try { return await Task.WhenAny(work, Task.Delay(5000)) == work ? await work : -1; }
                    catch { return -1; }
                }
            }
            await Task.WhenAll(servers.Select(async s =>
            {
                await gate.WaitAsync();
                int ms;
                try { ms = await One(s); } finally { gate.Release(); }
                onResult(s, ms);
            }));
        }
    }
}
