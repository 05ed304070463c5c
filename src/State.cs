/*
 * The stored state that Store writes to state.json: subscriptions with their servers, servers
 * added by hand, the selection, ping results, settings and the bookkeeping of the system proxy and
 * of updates. Plain public fields, so JavaScriptSerializer writes and reads them under these names.
 */
using System.Collections.Generic;

namespace BrasaVel
{
    public class State
    {
        /// <summary>
        /// 0 in a state.json written before versioning; Store migrates it and sets 2.
        /// </summary>
        public int Version;
        public List<Sub> Subs = new List<Sub>();
        public List<Server> Manual = new List<Server>();
        public string Selected;
        public Dictionary<string, PingResult> Pings = new Dictionary<string, PingResult>();
        public Settings Settings = new Settings();
        public ProxyBackup ProxyBackup;
        /// <summary>
        /// Our HTTP port while the system proxy is ours, -1 while a foreign one is switched off.
        /// </summary>
        public int ProxyOwnedPort;
        public string UpdateReady;
        public string UpdatedFrom;
        public List<string> UpdateNotes;
        public bool ResumeAfterUpdate;
        public string UpdateNotified;
        public bool TrayHinted;
    }

    public class Settings
    {
        public string Mode = "tun";        // tun | proxy
        public string Route = "global";    // global | smart
        public bool AllowLan;
        public Dictionary<string, string> AppRules = new Dictionary<string, string>();    // exe → direct | vpn
        public Dictionary<string, string> DomainRules = new Dictionary<string, string>(); // host → direct | vpn
        public int SocksPort = 20808, HttpPort = 20809;
        public string PingType = "tcp";    // tcp | proxy
        public bool AutoConnect, AutoSwitch = true, RefreshOnStart, Autostart, SortByPing;
    }

    public class Sub
    {
        public string Id, Url;
        public string Name = "";
        public bool AutoName;
        public string Format = "";
        public SubMeta Meta;
        public List<Server> Servers = new List<Server>();
        /// <summary>
        /// "" when the last refresh worked.
        /// </summary>
        public string Error = "";
        public long ErrorAt, UpdatedAt;    // unix ms
    }

    public class SubMeta
    {
        public string Title = "";
        public long Upload, Download, Total, Expire;
        public int Interval;               // hours
        public string SupportUrl = "", WebPageUrl = "", Announce = "", PingType = "";
    }

    public class Server
    {
        public string Id, Name = "", Label = "";
        public string Kind = "link";       // link | json
        public string Proto = "", Security = "", Network = "", Address = "";
        public int Port;
        public bool Supported;
        public string Why = "";
        public bool Notice, Balanced;
        public string Raw = "";
        /// <summary>
        /// The xray outbound of a link, or the whole xray config of a json server.
        /// </summary>
        public Dictionary<string, object> Outbound, Config;
    }

    public class PingResult
    {
        public int Ms;                     // -1: no answer
        public string Kind;
        public long At;                    // unix ms
    }
}
