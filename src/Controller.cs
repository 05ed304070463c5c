/*
 * Coordinates the stored client state with the proxy engine. It adds, refreshes and removes
 * subscriptions and manual servers, measures and races servers, and starts or stops the engine in
 * proxy or TUN mode. Each change to Store.Data is followed by Store.Save and usually by the
 * Changed event, so views can redraw. A loop started from the constructor probes the live tunnel
 * and, after repeated failures, either warns or calls FailOver, which retests candidates and
 * restarts the engine on the best one. Connect, Select and Fastest all reach Engine.Start through
 * one switching guard, so overlapping requests collapse into restarts with the latest selection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace BrasaVel {
  /// <summary>
  /// Events carry progress to views: Pinged for each measured server, RaceStarted, RaceLane and
  /// RaceWinner for the speed race, and SubBusy with a subscription id while it is fetched and null
  /// once the fetch ends.
  /// </summary>
  public class Controller {
    public event Action Changed;
    public event Action<string, string> Toast;
    public event Action<Server, int, string> Pinged;
    public event Action<List<Server>> RaceStarted;
    public event Action<Server, int, long> RaceLane;
    public event Action<Server, int, long> RaceWinner;
    public event Action<string> SubBusy;
    public event Action<Sub> SubRefreshed;
    public bool IsAdmin;
    /// <summary>
    /// Called by Connect with the names of other active tunnel adapters. The answer "retry"
    /// rechecks, "proxy" switches to proxy mode, and any other answer cancels. When it is unset,
    /// Connect cancels.
    /// </summary>
    public Func<List<string>, string> ConfirmOtherVpn;
    public State Data { get { return Store.Data; } }
    public Settings S { get { return Store.Data.Settings; } }
    public readonly Store Store = new Store();
    public readonly Engine Engine = new Engine();
    /// <summary>
    /// Set from engine status errors and cleared only when the status becomes "on" without an
    /// error; other statuses keep the previous message.
    /// </summary>
    public string LastError = "";

    public Controller() {
      // The port is kept only while a backup exists, so RecoverProxy can later tell whether the
      // system proxy was set by the engine.
      Engine.OnProxyBackup = (b, port) => {
        Data.ProxyBackup = b;
        Data.ProxyOwnedPort = b == null ? 0 : port;
        Store.Save(true);
      };
      Engine.StatusChanged += (st, err) => {
        if (err != null) LastError = err;
        else if (st == "on") LastError = "";
        if (Changed != null) Changed();
      };
      // Started without await; the loop runs for the controller's whole lifetime.
      Watch();
    }

    /// <summary>
    /// Server ids excluded from failover candidates until the stored time; Select and a successful
    /// recheck remove entries early.
    /// </summary>
    private readonly Dictionary<string, DateTime> deadUntil = new Dictionary<string, DateTime>();
    /// <summary>
    /// Subscription ids with a pending RetryLater, so a failure during that wait does not schedule
    /// a second retry.
    /// </summary>
    private readonly HashSet<string> retrying = new HashSet<string>();

    /// <summary>Раз в 20 с проверяем через VPN: отвечает ли интернет. Три раза подряд нет и автопереключение включено — переходим на другой сервер сами.</summary>
    private async Task Watch() {
      int bad = 0;
      while (true) {
        // After a first failure the wait drops to 5 s, so three failures in a row take about 20 +
        // 5 + 5 s plus probe time.
        await Task.Delay(bad > 0 ? 5000 : 20000);
        // Probing pauses and the counter resets while disconnected, during a failover, or within
        // 20 s of an engine start, giving a fresh core time to come up.
        if (Engine.Status != "on" || Engine.Ports == null || failingOver || (DateTime.Now - Engine.LastStart).TotalSeconds < 20) { bad = 0; continue; }
        // A negative result means the request through the local SOCKS port failed or took longer
        // than 8000 ms.
        int ms = await Net.SocksHttpDelay(Engine.Ports.Socks, "cp.cloudflare.com", "/generate_204", 8000);
        if (ms >= 0) { bad = 0; continue; }
        if (++bad < 3) continue;
        bad = 0;
        // The counter is already reset, so with auto-switch off the next warning needs three more
        // failures.
        if (!S.AutoSwitch) { Warn(); continue; }
        try { await FailOver(); } catch (Exception e) { Engine.Log("Сторож связи: " + e.Message, "info"); }
      }
    }

    private bool failingOver;
    private string warnedId;
    private DateTime warnedAt;

    /// <summary>
    /// Logs on every call, but the toast for the same server is shown at most once every two
    /// minutes.
    /// </summary>
    private void Warn() {
      var cur = Store.Find(Data.Selected);
      if (cur == null) return;
      Engine.Log("Сервер «" + cur.Name + "» не отвечает", "warn");
      if (warnedId == cur.Id && (DateTime.Now - warnedAt).TotalMinutes < 2) return;
      warnedId = cur.Id; warnedAt = DateTime.Now;
      Say("«" + cur.Name + "» сейчас не отвечает — выберите другой сервер.", "warn");
    }

    public static bool IsWhitelistProfile(Server s) {
      // Case-insensitive name match; a null name is treated as empty and never matches.
      return Regex.IsMatch(s.Name ?? "", "Белые списки|White|🥝", RegexOptions.IgnoreCase);
    }

    public async Task FailOver() {
      var current = Store.Find(Data.Selected);
      if (current == null) return;
      // Pauses Watch probes until the finally block clears it.
      failingOver = true;
      try {
        // Benches the current server for 10 minutes, so this and later failovers skip it.
        deadUntil[current.Id] = DateTime.Now.AddMinutes(10);
        Engine.Log("Сервер «" + current.Name + "» не отвечает — ищу живой", "info");
        // Servers with no ping or a failed ping (Ms below zero) sort last as int.MaxValue, and
        // only the 48 best-known are retested.
        var cand = Store.All().Where(s => s.Supported && s.Id != current.Id
          && !(deadUntil.TryGetValue(s.Id, out var d) && d > DateTime.Now))
          .OrderBy(s => { PingResult r; lock (Data.Pings) Data.Pings.TryGetValue(s.Id, out r); return r != null && r.Ms >= 0 ? r.Ms : int.MaxValue; })
          .Take(48).ToList();
        if (cand.Count == 0) return;
        var results = new List<KeyValuePair<Server, int>>();
        // Runs alongside the candidate test and is awaited afterwards, so the recheck adds no
        // extra wait.
        var recheck = Net.SocksHttpDelay(Engine.Ports.Socks, "cp.cloudflare.com", "/generate_204", 3000);
        await Net.ProxyDelayAll(cand, Engine.Xray, Engine.BinDir, 31000,
          (s, ms) => { lock (results) results.Add(new KeyValuePair<Server, int>(s, ms)); }, 3000, cand.Count);
        // Gives up if the user disconnected or picked another server during the test, so that
        // choice is not overridden.
        if (Engine.Status != "on" || Data.Selected != current.Id) return;
        if (await recheck >= 0) { deadUntil.Remove(current.Id); Engine.Log("«" + current.Name + "» снова отвечает — остаюсь", "info"); return; }
        bool special = IsWhitelistProfile(current);
        var alive = results.Where(r => r.Value >= 0).ToList();
        // Prefers a server of the same whitelist kind. If the current one is a "White" profile and
        // A (White, 120 ms) and B (90 ms) are alive, A wins; B is chosen only if no alive server
        // of the same kind exists.
        var best = alive.Where(r => IsWhitelistProfile(r.Key) == special).OrderBy(r => r.Value).FirstOrDefault();
        if (best.Key == null) best = alive.OrderBy(r => r.Value).FirstOrDefault();
        if (best.Key == null) { Engine.Log("Живых серверов не нашлось — остаюсь на «" + current.Name + "»", "info"); return; }
        // Selection is saved and announced before Engine.Start, so views already show the new
        // server while it starts.
        Data.Selected = best.Key.Id;
        Store.Save(false);
        Notify();
        await Engine.Start(best.Key, S);
        Engine.Log("Переключился на «" + best.Key.Name + "» (" + best.Value + " мс)", "info");
        Say("«" + current.Name + "» перестал отвечать — переключил на «" + best.Key.Name + "»", "warn");
        if (FailedOver != null) FailedOver(current, best.Key);
      } finally { failingOver = false; }
    }

    public event Action<Server, Server> FailedOver;

    private void Notify() { if (Changed != null) Changed(); }
    private void Say(string text, string kind = "") { if (Toast != null) Toast(text, kind); }

    /// <summary>Снимает зависший системный прокси. Если настройку поставили мы и ядро не осталось — возвращаем как было.</summary>
    public void RecoverProxy() {
      // Restores the saved settings in two cases: port -1 with a backup while the system proxy is
      // now disabled, or a positive port that SysProxy.IsOurs still recognises. Exceptions are
      // swallowed, and the backup record is cleared and saved either way, so each backup is used
      // at most once.
      try {
        if (Data.ProxyOwnedPort == -1 && Data.ProxyBackup != null && SysProxy.Read().ProxyEnable == 0) {
          SysProxy.Restore(Data.ProxyBackup); // мы выключали её — включаем обратно; «быть офлайн» там не сохраняем
        } else if (Data.ProxyOwnedPort > 0 && SysProxy.IsOurs(Data.ProxyOwnedPort)) {
          SysProxy.Restore(Data.ProxyBackup);
        }
      } catch {}
      Data.ProxyBackup = null;
      Data.ProxyOwnedPort = 0;
      Store.Save(true);
    }

    private static string WithFormat(string url, string format) {
      var b = new UriBuilder(url);
      var parts = (b.Query ?? "").TrimStart('?').Split('&').Where(p => p != "" && !p.StartsWith("fmt=")).ToList();
      if (format == "json") parts.Add("fmt=json");
      b.Query = string.Join("&", parts);
      return b.Uri.AbsoluteUri;
    }

    private async Task<int> RefreshInner(Sub sub) {
      if (SubBusy != null) SubBusy(sub.Id);
      try {
        var p = Engine.Ports;
        // Пробуем через ядро, потом напрямую, потом снова через ядро.
        IWebProxy[] chain = Engine.Status == "on" && p != null
          ? new IWebProxy[] { new WebProxy("127.0.0.1", p.Http), null, new WebProxy("127.0.0.1", p.Http) }
          : new IWebProxy[] { null, null };
        // Each failed attempt waits 1.5 s, including the last one. When the engine is not on, only
        // two direct attempts are made.
        SubFetch r = null; Exception last = null;
        foreach (var px in chain) {
          try { r = await Task.Run(() => Subs.Fetch(sub.Url, Subs.UserAgent, px)); break; }
          catch (Exception e) { last = e; await Task.Delay(1500); }
        }
        // Every attempt failed; the last exception goes to the catch below, which records it.
        if (r == null) throw last;
        sub.Meta = r.Meta;
        sub.Servers = r.Parsed.Servers;
        // Success means at least one parsed server, even if some lines failed. Otherwise the first
        // parse error text or the empty-feed message is stored.
        sub.Error = r.Parsed.Servers.Count > 0 ? "" : (r.Parsed.Errors.Count > 0 ? r.Parsed.Errors[0].Value : "подписка пустая");
        // ErrorAt changes only when an error is recorded; a successful refresh leaves the old
        // value.
        if (sub.Error != "") sub.ErrorAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        sub.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The feed title, or else the URL host, replaces the name only while it is auto-named or
        // blank; a name the user set keeps AutoName false and survives.
        if (sub.AutoName || sub.Name == "") {
          sub.Name = r.Meta.Title != "" ? r.Meta.Title : new Uri(sub.Url).Host;
          sub.AutoName = true;
        }
        if (SubRefreshed != null) SubRefreshed(sub);
        return r.Parsed.Servers.Count;
      } catch (Exception e) {
        sub.Error = e.Message;
        sub.ErrorAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Schedules one delayed retry unless one is already pending; the exception still reaches
        // the caller.
        if (!retrying.Contains(sub.Id)) RetryLater(sub);
        throw;
      } finally { Store.Save(false); if (SubBusy != null) SubBusy(null); Notify(); }
    }
    public Task<int> RefreshSub(Sub sub) { return RefreshInner(sub); }

    /// <summary>Одна повторная попытка минуту спустя, если немедленное обновление не удалось: временный сбой сети не оставляет подписку сломанной до следующего часов-периода. За время ожидания пользователь сам может дожать обновление — тогда делать нечего.</summary>
    private async Task RetryLater(Sub sub) {
      retrying.Add(sub.Id);
      try {
        await Task.Delay(60 * 1000);
        if (sub.Error != "" && Data.Subs.Contains(sub)) { try { await RefreshInner(sub); } catch { } }
      } finally { retrying.Remove(sub.Id); }
    }

    public async Task<(int, int)> RefreshAll() {
      int ok = 0, failed = 0;
      // Refreshes one by one over a copy of the list, so removals during the awaits do not break
      // the loop. For example, three subscriptions with one failure give (2, 1).
      foreach (var s in Data.Subs.ToList()) { try { await RefreshInner(s); ok++; } catch { failed++; } }
      return (ok, failed);
    }

    public async Task<Sub> AddSubscription(string url) {
      var existing = Data.Subs.FirstOrDefault(s => s.Url == url);
      // An exact URL match refreshes the existing entry instead of adding a duplicate.
      if (existing != null) { await RefreshInner(existing); return existing; }
      // Hashing the URL together with the current ticks gives a re-added URL a new id.
      var sub = new Sub { Id = Links.Sha(url + DateTime.UtcNow.Ticks), Url = url };
      Data.Subs.Add(sub);
      try { await RefreshInner(sub); }
      catch { Data.Subs.Remove(sub); Store.Save(false); Notify(); throw; }
      if (Data.Selected == null) { Data.Selected = sub.Servers.FirstOrDefault(s => s.Supported)?.Id; Store.Save(false); Notify(); }
      return sub;
    }

    /// <summary>
    /// Collects parse errors and per-URL subscription failures instead of stopping. Manual servers
    /// are deduplicated by Id, and Added counts only the new ones.
    /// </summary>
    public async Task<AddReport> AddText(string text) {
      var parsed = Links.ParseText(text);
      var rep = new AddReport();
      rep.Errors.AddRange(parsed.Errors);
      foreach (var url in parsed.SubUrls) {
        try { var s = await AddSubscription(url); rep.Subs.Add(new KeyValuePair<string, int>(s.Name, s.Servers.Count)); }
        catch (Exception e) { rep.Errors.Add(new KeyValuePair<string, string>(url, e.Message)); }
      }
      foreach (var s in parsed.Servers) if (!Data.Manual.Any(x => x.Id == s.Id)) { Data.Manual.Add(s); rep.Added++; }
      if (Data.Selected == null) Data.Selected = Data.Manual.FirstOrDefault(s => s.Supported)?.Id;
      Store.Save(false); Notify();
      return rep;
    }

    public async Task<int> SetSubFormat(Sub sub, string format) {
      // The new URL and format are stored before the refresh and stay even if the refresh throws.
      sub.Url = WithFormat(sub.Url, format);
      sub.Format = format;
      return await RefreshInner(sub);
    }

    public void RemoveSub(Sub sub) {
      Data.Subs.Remove(sub);
      // Clears the selection when it can no longer be resolved, for example when the selected
      // server belonged to this subscription.
      if (Store.Find(Data.Selected) == null) Data.Selected = null;
      Store.Save(false); Notify();
    }

    public void RemoveServer(Server s) {
      Data.Manual.RemoveAll(x => x.Id == s.Id);
      if (Data.Selected == s.Id) Data.Selected = null;
      Store.Save(false); Notify();
    }

    public async Task Connect() {
      var server = Store.Find(Data.Selected) ?? throw new InvalidOperationException("Сначала выберите сервер");
      if (!server.Supported) throw new InvalidOperationException(server.Why != "" ? server.Why : "Этот сервер ядро не запустит");
      if (S.Mode == "tun" && !IsAdmin) throw new NeedAdminException();
      // Чужой TUN-VPN заворачивает трафик мимо ядра: «online» есть, но соединений нет
      if (S.Mode == "tun") {
        var busy = OtherTunnels();
        if (busy.Count > 0) {
          var act = ConfirmOtherVpn != null ? ConfirmOtherVpn(busy) : "cancel";
          if (act == "retry") {
            // On "retry" the adapters are listed again; if any are still up, Connect throws. On
            // "proxy" the mode is switched and saved for good.
            busy = OtherTunnels();
            if (busy.Count > 0) throw new InvalidOperationException("Другой VPN всё ещё работает (" + string.Join(", ", busy) + "). Закройте его полностью — значок в трее → «Выход».");
          } else if (act == "proxy") { S.Mode = "proxy"; Store.Save(false); Notify(); }
          else throw new InvalidOperationException("Подключение отменено: сначала закройте другой VPN.");
        }
      }
      // A call made during a start only sets switchAgain and returns at once. If the user selects
      // A and then B while A starts, the running loop starts B next.
      if (switching) { switchAgain = true; return; }
      switching = true;
      try {
        do {
          switchAgain = false;
          // Falls back to the server checked above if the selection no longer resolves.
          server = Store.Find(Data.Selected) ?? server;
          await Engine.Start(server, S);
        } while (switchAgain);
      } finally { switching = false; }
    }

    /// <summary>Другой VPN, способный забрать на себя сетевой трафик: tun/tap-адаптер или свитчер вроде Happ</summary>
    public static List<string> OtherTunnels() {
      try {
        return NetworkInterface.GetAllNetworkInterfaces()
          .Where(n => n.OperationalStatus == OperationalStatus.Up && Regex.IsMatch(n.Name + " " + n.Description, @"tun|tap|wintun|wireguard|happ|vpn", RegexOptions.IgnoreCase))
          .Where(n => !Regex.IsMatch(n.Name + " " + n.Description, @"BrasaVel|AV app", RegexOptions.IgnoreCase))
          .Select(n => n.Name).ToList();
      } catch { return new List<string>(); }
    }
    public Task Disconnect() { return Engine.Stop(); }
    /// <summary>
    /// Statuses other than "on" and "off" make Toggle do nothing.
    /// </summary>
    public async Task Toggle() {
      if (Engine.Status == "on") await Disconnect();
      else if (Engine.Status == "off") await Connect();
    }
    /// <summary>
    /// Unbenches the chosen server. It reconnects when the engine is not off, which includes
    /// in-between states, or when a switch is running.
    /// </summary>
    public async Task Select(Server s) {
      deadUntil.Remove(s.Id);
      Data.Selected = s.Id;
      Store.Save(false); Notify();
      if ((Engine.Status != "off") || switching) await Connect();
    }

    private bool switching, switchAgain;

    public async Task SetSettings(Action<Settings> change, bool restartIfConnected = true) {
      // Only these connection-affecting fields are compared, so changing AutoSwitch, for example,
      // saves without restarting.
      var before = Json.Stringify(new object[] { S.Mode, S.Route, S.AllowLan, S.AppRules, S.DomainRules, S.SocksPort, S.HttpPort });
      change(S);
      Store.Save(false); Notify();
      var after = Json.Stringify(new object[] { S.Mode, S.Route, S.AllowLan, S.AppRules, S.DomainRules, S.SocksPort, S.HttpPort });
      if (restartIfConnected && before != after && Engine.Status == "on") await Connect();
    }

    public Task SetDomainRule(string host, string route) {
      // A null route removes the host's rule.
      return SetSettings(s => { if (route == null) s.DomainRules.Remove(host); else s.DomainRules[host] = route; });
    }
    public Task SetAppRule(string exe, string route) {
      // A null or "auto" route removes the app rule.
      return SetSettings(s => { if (route == null || route == "auto") s.AppRules.Remove(exe); else s.AppRules[exe] = route; });
    }

    private bool pinging;

    /// <summary>Проверка серверов через ядро или по TLS; не ответившие через ядро проверяются ещё раз.</summary>
    public async Task<int> Ping(string subId, string kind) {
      if (pinging) throw new InvalidOperationException("Проверка уже идёт");
      pinging = true;
      var servers = Store.AllWithSub().Where(kv => (subId == null || kv.Key == subId) && kv.Value.Supported).Select(kv => kv.Value).ToList();
      Action<Server, int> onResult = (s, ms) => { lock (Data.Pings) Data.Pings[s.Id] = new PingResult { Ms = ms, Kind = kind == "tcp" ? "tls" : kind, At = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }; if (Pinged != null) Pinged(s, ms, kind); };
      var failed = new List<Server>();
      Action<Server, int> onFinal = (s, ms) => { if (ms < 0) { lock (failed) failed.Add(s); } else onResult(s, ms); };
      try {
        if (kind == "proxy") {
          await Net.ProxyDelayAll(servers, Engine.Xray, Engine.BinDir, 31000, onFinal, 8000, 3);
          if (failed.Count > 0) await Net.ProxyDelayAll(failed, Engine.Xray, Engine.BinDir, 31000, onResult, 10000, 2);
        } else {
          await TlsPinger.PingAll(servers, onResult);
        }
      } finally { pinging = false; Store.Save(false); Notify(); }
      return servers.Count;
    }

    /// <summary>Гонка серверов по TLS: результаты приходят на дорожки по мере готовности, победитель выбирается и подключается.</summary>
    public async Task Fastest(string subId) {
      var servers = Store.AllWithSub().Where(kv => (subId == null || kv.Key == subId) && kv.Value.Supported).Select(kv => kv.Value).Take(80).ToList();
      if (servers.Count == 0) throw new InvalidOperationException("Нет серверов для гонки");
      if (RaceStarted != null) RaceStarted(servers);
      var sw = Stopwatch.StartNew();
      var results = new List<KeyValuePair<Server, int>>();
      await TlsPinger.PingAll(servers, (s, ms) => {
        lock (results) results.Add(new KeyValuePair<Server, int>(s, ms));
        lock (Data.Pings) Data.Pings[s.Id] = new PingResult { Ms = ms, Kind = "tls", At = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
        if (RaceLane != null) RaceLane(s, ms, sw.ElapsedMilliseconds);
      });
      var best = results.Where(r => r.Value >= 0).OrderBy(r => r.Value).FirstOrDefault();
      if (best.Key == null) throw new InvalidOperationException("Ни один сервер не ответил");
      Data.Selected = best.Key.Id; Store.Save(false);
      if (RaceWinner != null) RaceWinner(best.Key, best.Value, sw.ElapsedMilliseconds);
      Notify();
      await Connect();
    }
  }
}
