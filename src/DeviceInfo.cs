/*
 * Builds, once per process, the set of device-description headers: OS build, locale,
 * architecture-tagged host name, a hardware model string and two identifiers derived from the
 * registry MachineGuid. Every reader catches its own failures and falls back to an alternative or
 * an empty string, so Headers never throws on a missing key or an unreadable file. Hwid and
 * MachineMark hash the same GUID in different ways: Hwid salts it and keeps 32 hex chars, while
 * MachineMark keeps the full unsalted 64-char digest. Hardware combines raw BIOS values through
 * Bad, Vendor, Join and Clean. IsOurs matches a URI's host against the listed domains.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BrasaVel
{
    // Чем представляется клиент. Панель собирает отсюда карточку устройства.
    public static class DeviceInfo
    {
        /// <summary>
        /// Null until the first Headers call; after that every caller gets this same dictionary
        /// instance, so the values are fixed for the process lifetime.
        /// </summary>
        static Dictionary<string, string> cache;

        // Заголовки шлём только на наши хосты.
        static readonly string[] OurHosts = { "service.example", "media.example", "billing.example" };

        public static bool IsOurs(Uri u)
        {
            // Matches the exact host or any subdomain, case-insensitively: "api.service.example"
            // passes, but "xservice.example" fails because the suffix test requires the leading
            // dot.
            return OurHosts.Any(h => u.Host.Equals(h, StringComparison.OrdinalIgnoreCase)
                                     || u.Host.EndsWith("." + h, StringComparison.OrdinalIgnoreCase));
        }

        public static Dictionary<string, string> Headers()
        {
            // Also returns a cached result that holds empty strings if the readers failed on the
            // first call; nothing rebuilds it later.
            if (cache != null) return cache;

            int build = Build();
            // Example: build 22631 gives relCode 11 and x-ver-os "11_10.0.22631", while 19045
            // gives "10_10.0.19045". The "10.0" part is always literal.
            int relCode = build >= 22000 ? 11 : 10;   // с 22000 — Windows 11
            string hw = Hardware();

            // Locale "ru-RU" becomes "ru_RU". With a model, x-device-model reads like "HOST_x86_64
            // | Foo Book 14"; Clean strips '|' from the model so that separator stays unambiguous.
            cache = new Dictionary<string, string>
            {
                ["x-hwid"]         = Hwid(),
                ["x-machine"]      = MachineMark(),
                // имя компьютера | модель
                ["x-device-model"] = hw == "" ? HostName() : HostName() + " | " + hw,
                ["x-device-os"]    = "Windows",
                ["x-ver-os"]       = relCode + "_10.0." + build,
                ["x-device-locale"]= System.Globalization.CultureInfo.CurrentCulture.Name.Replace('-', '_'),
                ["x-app-version"]  = App.Version,
            };
            return cache;
        }

        static string HostName()
        {
            string n; try { n = Dns.GetHostName(); } catch { n = Environment.MachineName; }
            // The suffix reflects the OS bitness, not the process's, so a 32-bit build on 64-bit
            // Windows still reports _x86_64.
            return n + (Environment.Is64BitOperatingSystem ? "_x86_64" : "_i386");
        }

        // GUID машины — его меняет переустановка Windows, а с ним и карточка на панели.
        // Если его нет — берём свой однажды и храним, чтобы карточка тоже не менялась.
        public static string Hwid()
        {
            try
            {
                // The explicit 64-bit view lets a 32-bit process read the real key instead of the
                // redirected WOW64 one.
                using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                          .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    var g = k?.GetValue("MachineGuid") as string;
                    // The "av-app:" prefix makes this value differ from MachineMark's hash of the
                    // same GUID.
                    if (!string.IsNullOrEmpty(g)) return Hash("av-app:" + g);
                }
            }
            catch { }

            try
            {
                string f = Path.Combine(Store.Dir, "hwid.txt");
                // The stored value is only used while the registry GUID is unavailable, so a GUID
                // that reappears switches the ID back to the registry-derived one.
                if (File.Exists(f)) return File.ReadAllText(f).Trim();
                string h = Hash(Guid.NewGuid().ToString());
                Directory.CreateDirectory(Store.Dir);
                // Written without trimming, but read back with Trim, so a hand-edited file with
                // trailing whitespace still yields the same ID. Any IO failure here ends with an
                // empty HWID.
                File.WriteAllText(f, h);
                return h;
            }
            catch { return ""; }
        }

        // Номер машины: SHA-256 от той же строки MachineGuid, что и HWID выше.
        // На панель уходит только хеш — по нему можно узнать, что этот компьютер уже был,
        // а сам номер оператору не отдаётся.
        //
        // В отличие от HWID не нужен фолбэк на свой GUID: нет GUID — нет номера.
        public static string MachineMark()
        {
            try
            {
                using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                          .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    var g = k?.GetValue("MachineGuid") as string;
                    // A missing or empty GUID gives an empty header value, never a substitute.
                    if (string.IsNullOrEmpty(g)) return "";
                    using (var s = SHA256.Create())
                        return BitConverter.ToString(s.ComputeHash(Encoding.UTF8.GetBytes(g)))
                                   .Replace("-", "").ToLowerInvariant();
                }
            }
            catch { return ""; }
        }

        static string Hash(string s)
        {
            // A SHA-256 digest is 64 hex chars; only the first 32 are kept, so Hwid values are
            // always 32 lowercase hex chars.
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s)))
                           .Replace("-", "").ToLowerInvariant().Substring(0, 32);
        }

        static int Build()
        {
            try
            {
                using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                          .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    // The registry holds the build as a string, hence TryParse; a missing key or
                    // non-numeric value falls through to the Environment value.
                    if (int.TryParse(k?.GetValue("CurrentBuildNumber") as string, out int b)) return b;
                }
            }
            catch { }
            return Environment.OSVersion.Version.Build;
        }

        // Заглушки, которые производители оставляют в BIOS вместо модели.
        static readonly string[] Junk = {
            "to be filled", "system product name", "system manufacturer", "default string",
            "o.e.m", "oem", "not applicable", "none", "x.x", "type1", "sku", "system version", "invalid",
        };

        /// <summary>
        /// Case-insensitive, so exact lookups ignore letter case; during the prefix scan in Vendor,
        /// the first enumerated key that prefixes the value wins.
        /// </summary>
        static readonly Dictionary<string, string> Vendors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["LENOVO"] = "Lenovo", ["ASUSTeK COMPUTER INC."] = "ASUS", ["Micro-Star International Co., Ltd."] = "MSI",
            ["Micro-Star International Co.,Ltd."] = "MSI", ["Hewlett-Packard"] = "HP", ["HP"] = "HP",
            ["Dell Inc."] = "Dell", ["Acer"] = "Acer", ["HUAWEI"] = "Huawei", ["HONOR"] = "Honor",
            ["Gigabyte Technology Co., Ltd."] = "Gigabyte", ["Apple Inc."] = "Apple",
            ["Microsoft Corporation"] = "Microsoft", ["TIMI"] = "Xiaomi", ["Samsung Electronics Co., Ltd."] = "Samsung",
            // Пустое значение: при точном совпадении вендора нет, в поиск по префиксу не идёт.
            ["Notebook"] = "",
            ["MECHREVO"] = "Mechrevo", ["Infinix"] = "Infinix", ["Thunderobot"] = "Thunderobot",
        };

        static bool Bad(string s)
        {
            // Matched as a case-insensitive substring anywhere in the value, not as a whole word.
            return string.IsNullOrWhiteSpace(s) || Junk.Any(j => s.ToLowerInvariant().Contains(j));
        }

        // Короткое имя производителя: точное совпадение, затем по префиксу, иначе первое слово.
        static string Vendor(string v)
        {
            v = (v ?? "").Trim();
            // An unknown maker such as "Foo Corp" misses both the lookup and the prefix scan and
            // becomes "Foo".
            if (Vendors.TryGetValue(v, out string known)) return known;
            foreach (var pair in Vendors)
                if (pair.Value != "" && v.StartsWith(pair.Key, StringComparison.OrdinalIgnoreCase))
                    return pair.Value;
            return v.Split(' ')[0];
        }

        static string Join(string vendor, string product)
        {
            product = (product ?? "").Trim();
            // Avoids doubling the vendor: ("Foo", "Foo Book 14") stays "Foo Book 14", and ("Foo",
            // "Book 14") becomes "Foo Book 14". An empty vendor yields just the trimmed product.
            if (vendor != "" && product.StartsWith(vendor, StringComparison.OrdinalIgnoreCase))
                return product;
            return (vendor + " " + product).Trim();
        }

        static string Hardware()
        {
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
                {
                    if (k == null) return "";

                    // Non-string values and absent names both become empty strings, which Bad then
                    // rejects.
                    string G(string n) { return (k.GetValue(n) as string ?? "").Trim(); }

                    string v = G("SystemManufacturer");
                    string p = G("SystemProductName");
                    string sv = G("SystemVersion");
                    string fam = G("SystemFamily");

                    if (!Bad(v) && !Bad(p))
                    {
                        // Outside the special-cased vendor, a product name of six characters or
                        // fewer is prefixed with SystemFamily when that contains letters: family
                        // "Book" with product "X1" gives "Book X1" before Join adds the vendor.
                        string vendor = Vendor(v);
                        // Lenovo пишет в SystemProductName код модели, а её название — в SystemVersion.
                        if (vendor == "Lenovo" && !Bad(sv) && sv.Any(char.IsLetter)) p = sv;
                        else if (p.Length <= 6 && !Bad(fam) && fam.Any(char.IsLetter)) p = fam + " " + p;
                        return Clean(Join(vendor, p));
                    }
                    string mv = G("BaseBoardManufacturer"), bp = G("BaseBoardProduct");
                    // Used only when the system manufacturer or product is junk; a junk board
                    // maker is dropped, leaving the board product alone after the Russian prefix.
                    // If both sources fail, the result is empty.
                    if (!Bad(bp)) return Clean("ПК на плате " + Join(Bad(mv) ? "" : Vendor(mv), bp));
                }
            }
            catch { }
            return "";
        }

        // Оставляем печатный ASCII без «|» и буквы, схлопываем пробелы, не длиннее 48 символов.
        static string Clean(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s)
                if ((c >= ' ' && c != '|' && c < 127) || char.IsLetter(c)) sb.Append(c);
            string t = Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
            // The cut happens after whitespace collapsing, so 48 counts visible characters and
            // single spaces.
            return t.Length <= 48 ? t : t.Substring(0, 48);
        }
    }
}
