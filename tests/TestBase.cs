/*
 * What every test shares: one data folder for the whole run (Store.Dir is read once per process
 * from AV_USERDATA), wiped before each test so every Store and Controller starts clean, and small
 * servers on 127.0.0.1 that play a subscription host or a proxy server's far end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using BrasaVel;

namespace BrasaVel.Tests
{
    public abstract class TestBase : IDisposable
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "brasavel-tests-" + Process.GetCurrentProcess().Id);

        static TestBase()
        {
            Environment.SetEnvironmentVariable("AV_USERDATA", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("AV_SCHTASKS_DIR", Path.Combine(Root, "tasks"));
        }

        protected TestBase()
        {
            // the system proxy is the engine's unless a test leaves it alone
            Environment.SetEnvironmentVariable("AV_TEST_NOSYSPROXY", null);
            Directory.CreateDirectory(Store.Dir);
            foreach (var f in Directory.GetFiles(Store.Dir)) File.Delete(f);
            foreach (var d in Directory.GetDirectories(Store.Dir)) Directory.Delete(d, true);
        }

        /// <summary>
        /// A Store made in the test writes Save(false) 300 ms later: let that land before the next
        /// test wipes the folder.
        /// </summary>
        public virtual void Dispose()
        {
            if (Directory.Exists(Store.LogDir)) Thread.Sleep(400);
        }

        /// <summary>Waits up to ms for cond, polling; true when it came.</summary>
        public static bool Until(Func<bool> cond, int ms = 10000)
        {
            var sw = Stopwatch.StartNew();
            while (!cond()) { if (sw.ElapsedMilliseconds > ms) return false; Thread.Sleep(50); }
            return true;
        }
    }

    /// <summary>
    /// A plain HTTP/1.1 server on 127.0.0.1: each request's path goes to the handler, which gives
    /// status, extra headers and body (a string, sent as UTF-8, or bytes). With the default handler it is a proxy server's far end
    /// that answers 204, as the watchdog's probe expects. Hits counts the requests.
    /// </summary>
    public class LocalHttp : IDisposable
    {
        readonly TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        readonly Func<string, (int status, Dictionary<string, string> headers, object body)> handle;
        public int Port => ((IPEndPoint)l.LocalEndpoint).Port;
        public string Url => "http://127.0.0.1:" + Port;
        public int Hits;
        public string LastHost = "";

        public LocalHttp(Func<string, (int, Dictionary<string, string>, object)> handler = null)
        {
            handle = handler ?? (p => (204, null, ""));
            l.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        void Loop()
        {
            while (true)
            {
                TcpClient c;
                try { c = l.AcceptTcpClient(); } catch { return; }
                new Thread(() => Serve(c)) { IsBackground = true }.Start();
            }
        }

        void Serve(TcpClient c)
        {
            using (c)
            try
            {
                var s = c.GetStream();
                var head = new StringBuilder();
                var b = new byte[1];
                while (!head.ToString().EndsWith("\r\n\r\n") && s.Read(b, 0, 1) == 1) head.Append((char)b[0]);
                var lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None);
                var parts = lines[0].Split(' ');
                if (parts.Length < 2) return;
                foreach (var h in lines) if (h.StartsWith("Host:", StringComparison.OrdinalIgnoreCase)) LastHost = h.Substring(5).Trim();
                Interlocked.Increment(ref Hits);
                var (status, headers, body) = handle(parts[1]);
                var data = body as byte[] ?? Encoding.UTF8.GetBytes((string)body ?? "");
                var resp = new StringBuilder("HTTP/1.1 " + status + " X\r\nContent-Length: " + data.Length + "\r\nConnection: close\r\n");
                if (headers != null) foreach (var kv in headers) resp.Append(kv.Key + ": " + kv.Value + "\r\n");
                var h2 = Encoding.UTF8.GetBytes(resp.Append("\r\n").ToString());
                s.Write(h2, 0, h2.Length);
                s.Write(data, 0, data.Length);
            }
            catch { }
        }

        public void Dispose() { l.Stop(); }
    }

    /// <summary>
    /// A TLS listener on 127.0.0.1 that completes the handshake with a throwaway self-signed
    /// certificate (made once per run with openssl) and closes.
    /// </summary>
    public class TlsFarEnd : IDisposable
    {
        static X509Certificate2 cert;
        readonly TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        public int Port => ((IPEndPoint)l.LocalEndpoint).Port;

        static X509Certificate2 Cert()
        {
            if (cert != null) return cert;
            string dir = Path.Combine(TestBase.Root, "tls");
            Directory.CreateDirectory(dir);
            string Run(string args)
            {
                var p = Process.Start(new ProcessStartInfo("openssl", args) { UseShellExecute = false, WorkingDirectory = dir, RedirectStandardError = true });
                string err = p.StandardError.ReadToEnd(); p.WaitForExit();
                return err;
            }
            Run("req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -days 2 -subj /CN=localhost");
            // the older PBE algorithms: Mono cannot read what OpenSSL 3 writes by default
            Run("pkcs12 -export -inkey k.pem -in c.pem -out c.pfx -passout pass:t -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
            return cert = new X509Certificate2(Path.Combine(dir, "c.pfx"), "t");
        }

        public TlsFarEnd()
        {
            var c = Cert();
            l.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient t;
                    try { t = l.AcceptTcpClient(); } catch { return; }
                    new Thread(() =>
                    {
                        using (t) using (var ssl = new SslStream(t.GetStream()))
                            try { ssl.AuthenticateAsServer(c, false, System.Security.Authentication.SslProtocols.Tls12, false); } catch { }
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() { l.Stop(); }
    }
}

namespace BrasaVel.Tests
{
    public static class Servers
    {
        /// <summary>
        /// A vless key at 127.0.0.1:port, read by Links.ParseText from its link; the query sets
        /// its security (none by default).
        /// </summary>
        public static Server Vless(string name, int port, string query = "security=none")
        {
            return Links.ParseText("vless://6f1c1a52-0d2c-4a4e-9b1e-2b8f3d2c6a11@127.0.0.1:" + port + "?" + query + "#" + name).Servers.Single();
        }
    }
}
