using System;
using System.Collections.Generic;
using System.Threading.Tasks;
namespace BrasaVel
{
    public static class Net
    {
        public static Ports PickPorts(Settings s) { throw new NotImplementedException(); }
        public static bool PortFree(int port, bool lan) { throw new NotImplementedException(); }
        public static Task<int> TcpPing(string host, int port, int timeoutMs) { throw new NotImplementedException(); }
        public static Task<int> SocksHttpDelay(int socksPort, string host, string path, int timeoutMs) { throw new NotImplementedException(); }
        public static Task ProxyDelayAll(IList<Server> servers, string xrayExe, string binDir, int basePort, Action<Server, int> onResult, int timeoutMs, int parallel) { throw new NotImplementedException(); }
    }
    public static class TlsPinger
    {
        public static Task PingAll(IList<Server> servers, Action<Server, int> onResult) { throw new NotImplementedException(); }
    }
}
