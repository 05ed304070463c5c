/*
 * Turns a chosen server and the user's settings into a nested dictionary config for the proxy
 * core. It also builds a separate config for measuring the latency of many servers. Build is the
 * entry point: it uses ForLink for servers given as a single outbound and ForJson for servers
 * given as a whole config, then rewrites TLS fingerprints through ShortHellos. Both paths share
 * the same inbound builders, the same user-rule prefix from UserRules and the same Telemetry
 * block. Rule order matters throughout because the core takes the first matching rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrasaVel {
    public static class XrayConfig {
        /// <summary>
        /// Destinations in these private, link-local, multicast, broadcast and loopback ranges
        /// always go direct in ForLink, after the user rules.
        /// </summary>
        static readonly string[] PrivateNets = {"10.0.0.0/8","172.16.0.0/12","192.168.0.0/16","169.254.0.0/16","224.0.0.0/4","255.255.255.255/32","127.0.0.0/8","fc00::/7","fe80::/10"};
        /// <summary>
        /// These domains go direct only when Route is "smart". The domain: prefix makes each entry
        /// cover its subdomains too.
        /// </summary>
        static readonly string[] RuDirect = {
            "domain:ru","domain:su","domain:xn--p1ai","domain:moscow","domain:ozon.ru","domain:o3.ru","domain:ozon.com","domain:ozone.ru","domain:ozon.by","domain:ozon.kz","domain:ozonusercontent.com","domain:ozonstatic.ru","domain:ozon-st.cdn.ngenix.net","domain:cdn1.ozone.ru","domain:cdn2.ozone.ru","domain:ozonvideo.ru","domain:ozonbank.ru","domain:wildberries.ru","domain:wildberries.com","domain:wb.ru","domain:wbbasket.ru","domain:wbstatic.net","domain:wbstatic.ru","domain:wbdl.ru","domain:wildberries.by","domain:wildberries.kz","domain:wildberries.am","domain:wildberries.uz","domain:wildberries.kg","domain:wildberries.ge","domain:alfabank.ru","domain:vtb.ru","domain:sberbank.ru","domain:tbank.ru","domain:tinkoff.ru","domain:gosuslugi.ru","domain:gov.ru","domain:government.ru","domain:gu-st.ru","domain:nalog.ru","domain:mos.ru","domain:cikrf.ru","domain:izbirkom.ru","domain:kremlin.ru","domain:auth-nsdi.ru","domain:res-nsdi.ru","domain:xn--80ajghhoc2aj1c8b.xn--p1ai","domain:yandex.ru","domain:yandex.com","domain:yandex.net","domain:yastatic.net","domain:ya.ru","domain:dzen.ru","domain:kinopoisk.ru","domain:vk.com","domain:vk.ru","domain:vk-portal.net","domain:userapi.com","domain:cdn-vk.ru","domain:mail.ru","domain:ok.ru","domain:okcdn.ru","domain:mradx.net","domain:max.ru","domain:oneme.ru","domain:avito.ru","domain:avito.st","domain:magnit.ru","domain:5ka.ru","domain:lenta.com","domain:lemanapro.ru","domain:lmru.tech","domain:pochta.ru","domain:auto.ru","domain:okko.tv","domain:premier.one","domain:rutube.ru","domain:rutubelist.ru","domain:kp.ru","domain:lenta.ru","domain:rbc.ru","domain:gazeta.ru","domain:rambler.ru","domain:47news.ru","domain:2gis.ru","domain:2gis.com","domain:gismeteo.ru","domain:gismeteo.com","domain:tutu.ru","domain:rzd.ru","domain:taximaxim.ru","domain:hh.ru","domain:t2.ru"
        };
        /// <summary>
        /// Case-insensitive fingerprint replacement table used by ShortHellos. Names not listed
        /// here are left unchanged.
        /// </summary>
        static readonly Dictionary<string,string> OnePacketHello = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){
            {"chrome","hellochrome_120"},{"firefox","hellofirefox_120"},{"safari","ios"},
            {"random","hellochrome_120"},{"randomized","hellochrome_120"},{"randomizednoalpn","hellochrome_120"},{"android","hellochrome_120"},
            {"hellochrome_131","hellochrome_120"},{"hellochrome_115_pq","hellochrome_120"}
        };

        /// <summary>
        /// Sniffing lets domain rules match traffic that arrives as a bare IP by reading the HTTP,
        /// TLS or QUIC host. A new dictionary is built on each call, so inbounds don't share one
        /// object.
        /// </summary>
        static Dictionary<string,object> Sniffing(){ return Json.D("enabled",true,"destOverride",Json.L("http","tls","quic"),"routeOnly",false); }
        static List<object> ProxyInbounds(Ports p, bool allowLan){
            // With AllowLan both listeners bind on all interfaces so other machines can use them;
            // otherwise they listen on loopback only.
            var addr = allowLan ? "0.0.0.0" : "127.0.0.1";
            return Json.L(
                Json.D("tag","socks","listen",addr,"port",p.Socks,"protocol","socks","settings",Json.D("auth","noauth","udp",true),"sniffing",Sniffing()),
                Json.D("tag","http","listen",addr,"port",p.Http,"protocol","http","settings",Json.D(),"sniffing",Sniffing())
            );
        }
        /// <summary>
        /// The tunnel claims both the IPv4 and IPv6 default routes. Tunnelled IPv6 is then dropped
        /// by the first rule in UserRules, and the core's DNS queries IPv4 only.
        /// </summary>
        static Dictionary<string,object> TunInbound(){
            return Json.D("tag","tun","protocol","tun","settings",Json.D(
                "name","BrasaVel",
                "desc","CALVOTOR app",
                "mtu",1500,
                "gateway",Json.L("172.19.0.1/30","fdfe:dcba:9876::1/126"),
                "dns",Json.L("1.1.1.1","8.8.8.8"),
                "autoSystemRoutingTable",Json.L("0.0.0.0/0","::/0"),
                "autoOutboundsInterface","auto"
            ),"sniffing",Sniffing());
        }
        /// <summary>
        /// Every routing rule built here gets type field.
        /// </summary>
        static Dictionary<string,object> Rule(params object[] kv){ var r = Json.D(kv); r["type"]="field"; return r; }
        /// <summary>
        /// Merges the target keys (outboundTag or balancerTag) into the rule in place and returns
        /// that same rule, so one target can serve several rules.
        /// </summary>
        static Dictionary<string,object> To(Dictionary<string,object> rule, Dictionary<string,object> target){ foreach (var kv in target) rule[kv.Key]=kv.Value; return rule; }

        /// <summary>
        /// Returns the rules that must precede every general rule, in this order: tun IPv6 block,
        /// tun DNS, app direct, app vpn, domain direct, domain vpn. The target is where vpn traffic
        /// goes: outboundTag proxy in ForLink, or a balancer or the first outbound's tag in
        /// ForJson.
        /// </summary>
        static List<object> UserRules(Settings s, Dictionary<string,object> target){
            var rules = new List<object>();
            if (s.Mode=="tun"){
                // IPv6 из tun блокируем.
                rules.Add(Rule("inboundTag",Json.L("tun"),"ip",Json.L("::/0"),"outboundTag","block"));
                // UDP port 53 traffic from the tunnel goes to the proxy target ahead of the app
                // rules, so DNS lookups from direct apps also leave through the server.
                rules.Add(To(Rule("inboundTag",Json.L("tun"),"network","udp","port","53"),target));
                // Правила приложений: первое совпадение побеждает, поэтому они
                // обязаны быть выше общих правил.
                var appDirect=s.AppRules.Where(kv=>kv.Value=="direct").Select(kv=>kv.Key).ToList();
                // Process rules are added only in tun mode. An empty list adds no rule at all.
                var appVpn=s.AppRules.Where(kv=>kv.Value=="vpn").Select(kv=>kv.Key).ToList();
                if (appDirect.Count>0) rules.Add(Rule("process",appDirect,"outboundTag","direct"));
                if (appVpn.Count>0) rules.Add(To(Rule("process",appVpn),target));
            }
            // Domain rules apply in every mode. A key such as example.org becomes
            // domain:example.org. Direct is added before vpn.
            var domainDirect = s.DomainRules.Where(kv=>kv.Value=="direct").Select(kv=>"domain:"+kv.Key).ToList();
            var domainVpn    = s.DomainRules.Where(kv=>kv.Value=="vpn").Select(kv=>"domain:"+kv.Key).ToList();
            if (domainDirect.Count>0) rules.Add(Rule("domain",domainDirect,"outboundTag","direct"));
            if (domainVpn.Count>0)    rules.Add(To(Rule("domain",domainVpn),target));
            return rules;
        }

        static void Telemetry(Dictionary<string,object> cfg, Ports p, string accessLog){
            // accessLog is passed through unchanged; Build's default value is "none".
            cfg["log"] = Json.D("loglevel","warning","access",accessLog,"dnsLog",false);
            cfg["stats"] = Json.D();
            // The empty stats object plus these flags counts uplink and downlink bytes per
            // outbound. The metrics listener exposes them on loopback at the Metrics port.
            cfg["policy"] = Json.D("system",Json.D("statsOutboundUplink",true,"statsOutboundDownlink",true));
            cfg["metrics"] = Json.D("tag","metrics","listen","127.0.0.1:"+p.Metrics);
        }

        static Dictionary<string,object> ForLink(Server server, Settings s, Ports p, string accessLog){
            var target = Json.D("outboundTag","proxy");
            var rules = UserRules(s,target);
            // General rules follow the user rules: bittorrent and private addresses go direct, and
            // in smart mode the domestic list does too. No catch-all rule is added, so unmatched
            // traffic falls to the first outbound, the proxy.
            rules.Add(Rule("protocol",Json.L("bittorrent"),"outboundTag","direct"));
            rules.Add(Rule("ip",PrivateNets.Cast<object>().ToList(),"outboundTag","direct"));
            if (s.Route=="smart") rules.Add(Rule("domain",RuDirect.Cast<object>().ToList(),"outboundTag","direct"));
            var inbounds = ProxyInbounds(p,s.AllowLan);
            // The tun inbound is placed first, and socks and http stay available for local apps.
            if (s.Mode=="tun") inbounds.Insert(0,TunInbound());
            // Any tag on the server's outbound is replaced by proxy, which the target relies on.
            var outbound = Json.Clone(server.Outbound); outbound["tag"]="proxy";
            var cfg = Json.D(
                "dns",Json.D("servers",Json.L("1.1.1.1","8.8.8.8"),"queryStrategy","UseIPv4"),
                "inbounds",inbounds,
                "outbounds",Json.L(outbound,Json.D("protocol","freedom","tag","direct"),Json.D("protocol","blackhole","tag","block")),
                "routing",Json.D("domainStrategy","AsIs","rules",rules)
            );
            Telemetry(cfg,p,accessLog);
            return cfg;
        }

        static Dictionary<string,object> ForJson(Server server, Settings s, Ports p, string accessLog){
            // конфиг: удаляем remarks, переопределяем routing
            var cfg = Json.Clone(server.Config); cfg.Remove("remarks");
            // Non-object entries in outbounds are dropped. Direct and block are added only when no
            // outbound already carries those tags, because UserRules routes to them.
            var outs = Json.Arr(Json.Get(cfg,"outbounds")).Select(Json.Obj).Where(o=>o!=null).ToList();
            if (!outs.Any(o=>Json.Str(o,"tag","")=="direct"))  outs.Add(Json.D("protocol","freedom","tag","direct"));
            if (!outs.Any(o=>Json.Str(o,"tag","")=="block"))   outs.Add(Json.D("protocol","blackhole","tag","block"));
            // Only an untagged first outbound is named proxy. An existing tag is kept and becomes
            // the target below.
            if (Json.Str(outs[0],"tag","")=="") outs[0]["tag"]="proxy";  // первый — основной
            cfg["outbounds"] = outs.Cast<object>().ToList();

            var routing = Json.Obj(Json.Get(cfg,"routing")) ?? Json.D();
            var rules = Json.Arr(Json.Get(routing,"rules")).Select(Json.Obj).Where(r=>r!=null).ToList();
            // автовыбор (балансер) либо первый proxy
            var mainRule = rules.FirstOrDefault(r=>Json.Str(r,"balancerTag","")!="" && !r.ContainsKey("domain") && !r.ContainsKey("ip") && !r.ContainsKey("inboundTag") && !r.ContainsKey("protocol") && !r.ContainsKey("port"));
            var target = mainRule!=null ? Json.D("balancerTag",Json.Str(mainRule,"balancerTag","")) : Json.D("outboundTag",Json.Str(outs[0],"tag",""));
            if (s.Mode=="tun"){
                // Правила конфига, привязанные к socks/http, распространяем и на tun.
                foreach (var r in rules){
                    // For example, inboundTag [socks] becomes [socks, tun], so the config's socks
                    // and http rules also apply to tunnelled traffic.
                    var tags = Json.Arr(Json.Get(r,"inboundTag")).Select(x=> x==null? null : x.ToString()).ToList();
                    if (tags.Contains("socks") || tags.Contains("http")){ tags.Add("tun"); r["inboundTag"]=tags.Cast<object>().ToList(); }
                }
            }
            // User rules go before the config's own rules so they win. The config's other routing
            // settings are kept.
            var rs = UserRules(s,target); rs.AddRange(rules);
            routing["rules"] = rs; cfg["routing"]=routing;

            // The config's own inbounds are replaced entirely by the app's listeners and ports.
            var inbounds = ProxyInbounds(p,s.AllowLan);
            if (s.Mode=="tun") inbounds.Insert(0,TunInbound());
            cfg["inbounds"]=inbounds;
            Telemetry(cfg,p,accessLog);
            return cfg;
        }

        /// <summary>
        /// Rewrites fingerprints in realitySettings and tlsSettings of each outbound in place. A
        /// reality block with no fingerprint counts as chrome and becomes hellochrome_120, while an
        /// empty TLS fingerprint stays empty. For example, random becomes hellochrome_120 and
        /// safari becomes ios.
        /// </summary>
        static void ShortHellos(IEnumerable<object> outbounds){
            foreach (var o in outbounds.Select(Json.Obj).Where(o=>o!=null)){
                var ss = Json.Obj(Json.Get(o,"streamSettings"));
                if (ss==null) continue;
                foreach (var key in new[]{"realitySettings","tlsSettings"}){
                    var t = Json.Obj(Json.Get(ss,key)); if (t==null) continue;
                    var fp = Json.Str(t,"fingerprint",""); if (fp=="" && key=="realitySettings") fp="chrome";
                    string ok; if (OnePacketHello.TryGetValue(fp,out ok)) t["fingerprint"]=ok;
                }
            }
        }

        public static Dictionary<string,object> Build(Server server, Settings s, Ports p, string accessLog="none"){
            // A null server throws with the fixed message; an unsupported server throws with its
            // Why text.
            if (server==null || !server.Supported) throw new InvalidOperationException(server?.Why ?? "сервер не выбран");
            var cfg = server.Kind=="json" ? ForJson(server,s,p,accessLog) : ForLink(server,s,p,accessLog);
            // Runs after either path, so links and full configs get the same fingerprint rewrite.
            ShortHellos(Json.Arr(Json.Get(cfg,"outbounds")));
            return cfg;
        }

        // Основной исходящий прокси сервера.
        public static Dictionary<string,object> MainOutbound(Server server){
            // For json servers the first outbound whose protocol is in Links.ProxyProtocols is
            // used. The result is null when none matches, and DelayTester skips such servers.
            if (server.Kind!="json") return Json.Clone(server.Outbound);
            return Json.Arr(Json.Get(server.Config,"outbounds")).Select(Json.Obj).Where(x=>x!=null && Links.ProxyProtocols.Contains(Json.Str(x,"protocol",""))).Select(Json.Clone).FirstOrDefault();
        }

        // Измеритель задержки: по socks-входу на сервер 127.0.0.1:(basePort+i)
        public static Dictionary<string,object> DelayTester(IList<Server> servers, int basePort){
            var ins = new List<object>(); var outs = new List<object>(); var rls = new List<object>();
            // Server i gets socks inbound in+i on port basePort+i, routed to outbound t+i. With
            // basePort 20000 and three servers the ports are 20000, 20001 and 20002. A skipped
            // server leaves its port unused, so ports still line up with list indexes.
            for (int i=0;i<servers.Count;i++){
                var o = MainOutbound(servers[i]); if (o==null) continue;
                o["tag"]="t"+i;
                ins.Add(Json.D("tag","in"+i,"listen","127.0.0.1","port",basePort+i,"protocol","socks","settings",Json.D("auth","noauth","udp",false)));
                outs.Add(o); rls.Add(Rule("inboundTag",Json.L("in"+i),"outboundTag","t"+i));
            }
            outs.Add(Json.D("protocol","blackhole","tag","block"));
            ShortHellos(outs);
            // Logging is off, and this config has no DNS, stats or sniffing.
            return Json.D("log",Json.D("loglevel","none"),"inbounds",ins,"outbounds",outs,"routing",Json.D("rules",rls));
        }
    }
}
