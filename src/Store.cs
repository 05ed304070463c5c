/*
 * Loads state.json once at startup into Data and keeps it in memory; callers change Data and then
 * call Save. If the file cannot be parsed, it is copied to .old and recovery is tried from .tmp,
 * .bak and newest-first state.json~RF*.TMP files. If none of these works, the subscription URLs
 * are pulled out of the raw text. Missing sections are then filled with defaults, old states are
 * migrated, and stale ping results are dropped. Writes can be debounced by 300 ms and go through a
 * temp file, with the previous file kept as .bak.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace BrasaVel
{
    /// <summary>
    /// Состояние читается один раз при старте и дальше живёт в памяти.
    /// </summary>
    public class Store
    {
        /// <summary>
        /// AV_USERDATA, if set, replaces the per-user application-data folder for all files, logs
        /// included.
        /// </summary>
        public static readonly string Dir = Environment.GetEnvironmentVariable("AV_USERDATA") ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AV app");
        public static readonly string LogDir = Path.Combine(Dir, "logs");

        public State Data { get; private set; }
        readonly string file = Path.Combine(Dir, "state.json");
        /// <summary>
        /// Serializes timer replacement and file writes, so a debounced write and an immediate one
        /// cannot touch state.tmp at the same time.
        /// </summary>
        readonly object gate = new object();
        Timer timer;

        public Store()
        {
            Directory.CreateDirectory(Dir);
            Directory.CreateDirectory(LogDir);
            string raw = null;
            // A missing file leaves raw null (fresh start); an unreadable or unparsable file
            // leaves raw set and Data null, which triggers recovery.
            try { raw = File.ReadAllText(file, Encoding.UTF8); Data = Json.Parse<State>(raw); }
            catch { Data = null; }
            // Битый state.json не затирается дефолтами тихо.
            if (Data == null && raw != null)
            {
                // Keeps the broken file before anything is saved over it; a failed copy does not
                // stop startup.
                try { File.Copy(file, file + ".old", true); } catch { }
                foreach (string f in new[] { file + ".tmp", file + ".bak" }
                    .Concat(Directory.GetFiles(Dir, "state.json~RF*.TMP").OrderByDescending(File.GetLastWriteTimeUtc)))
                    try
                    {
                        var s = Json.Parse<State>(File.ReadAllText(f, Encoding.UTF8));
                        // A candidate without a Subs list is rejected so recovery falls through to
                        // the next file.
                        if (s == null || s.Subs == null) continue;
                        Data = s;
                        // Clearing raw marks a successful recovery, so the URL scraping below is
                        // skipped.
                        raw = null;
                        Recovered = Path.GetFileName(f);
                        break;
                    }
                    catch { continue; }
                if (Data == null && raw != null)
                {
                    // Чистое восстановление невозможно, но ссылки подписок терять нельзя.
                    // Регекса по сырому тексту хватает — JSON при этом может не читаться совсем.
                    Data = new State();
                    // Duplicate URLs are added once; the Id is Links.Sha of the URL, so the same
                    // URL always gets the same Id.
                    foreach (Match m in Regex.Matches(raw, "\"Url\"\\s*:\\s*\"(https?://[^\"]+)\""))
                        if (!Data.Subs.Any(x => x.Url == m.Groups[1].Value))
                            Data.Subs.Add(new Sub { Id = Links.Sha(m.Groups[1].Value), Url = m.Groups[1].Value });
                }
            }
            Data = Data ?? new State();
            Data.Settings = Data.Settings ?? new Settings();
            Data.Settings.AppRules = Data.Settings.AppRules ?? new Dictionary<string, string>();
            Data.Settings.DomainRules = Data.Settings.DomainRules ?? new Dictionary<string, string>();
            Data.Pings = Data.Pings ?? new Dictionary<string, PingResult>();
            // Results with Kind "tcp" are always discarded on load; other kinds are kept.
            foreach (string k in Data.Pings.Where(kv => kv.Value?.Kind == "tcp").Select(kv => kv.Key).ToList()) Data.Pings.Remove(k);
            // Forces TUN mode, global route and no LAN access on any state below version 2,
            // overwriting whatever those settings held.
            if (Data.Version < 2) // миграция state.json без версии
            {
                Data.Settings.Mode = "tun";
                Data.Settings.Route = "global";
                Data.Settings.AllowLan = false;
                Data.Version = 2;
            }
            // Замеры серверов, которых больше нет, удаляются.
            var known = new HashSet<string>(All().Select(s => s.Id));
            foreach (string k in Data.Pings.Keys.Where(k => !known.Contains(k)).ToList()) Data.Pings.Remove(k);
            // A recovered state is written back at once, so the next start reads a good
            // state.json.
            if (Recovered != null) Save(true);
        }
        public string Recovered { get; private set; }

        /// <param name="now">немедленная запись; иначе — отложенная на 300 мс.</param>
        public void Save(bool now = false)
        {
            if (now) { Write(); return; }
            // Each call cancels the pending timer, so bursts collapse into one write; calls at 0
            // and 200 ms give a single write at about 500 ms. A failed write (a locked file, or a
            // list changed while it was serialized) is logged; the next Save writes again.
            lock (gate) { timer?.Dispose(); timer = new Timer(_ => { try { Write(); } catch (Exception e) { UpdateFlow.Log("состояние не записано: " + e.Message); } }, null, 300, Timeout.Infinite); }
        }
        /// <summary>
        /// UTF-8 без BOM, с принудительной записью на диск через временный файл
        /// и резервную копию прежнего.
        /// </summary>
        void Write()
        {
            lock (gate)
            {
                string tmp = file + ".tmp";
                // Serializes the live Data object, so changes made up to the moment of writing are
                // included.
                byte[] d = new UTF8Encoding(false).GetBytes(Json.Stringify(Data));
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                { fs.Write(d, 0, d.Length); fs.Flush(true); }
                // File.Replace swaps in the new file and keeps the old one as .bak, which recovery
                // then finds; the first save has nothing to replace and simply moves the file.
                if (File.Exists(file)) File.Replace(tmp, file, file + ".bak", true);
                else File.Move(tmp, file);
            }
        }

        public IEnumerable<KeyValuePair<string, Server>> AllWithSub()
        {
            // Subscription servers come first in subscription order, then manual ones under the
            // key "manual"; Find and SubIdOf therefore return the first match when Ids repeat.
            foreach (var s in Data.Subs) foreach (var x in s.Servers) yield return new KeyValuePair<string, Server>(s.Id, x);
            foreach (var x in Data.Manual) yield return new KeyValuePair<string, Server>("manual", x);
        }
        public List<Server> All() { return AllWithSub().Select(kv => kv.Value).ToList(); }
        /// <summary>
        /// A null id returns null without scanning; otherwise it is a linear search over a fresh
        /// list.
        /// </summary>
        public Server Find(string id) { return id == null ? null : All().FirstOrDefault(s => s.Id == id); }
        public string SubIdOf(string serverId)
        {
            return AllWithSub().Where(kv => kv.Value.Id == serverId).Select(kv => kv.Key).FirstOrDefault();
        }
        public Sub SubOf(string serverId)
        {
            // For a manual server sid is "manual", so a Sub is returned only if one has that Id;
            // an unknown server gives null.
            string sid = SubIdOf(serverId);
            return Data.Subs.FirstOrDefault(s => s.Id == sid);
        }
    }
}
