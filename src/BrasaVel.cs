/*
 * Moves the app's files from a per-user folder into Program Files, locks that tree so only the
 * system, administrators and the listed service SID can write to it, then lays down shortcuts and
 * a machine-wide uninstall entry. MoveFromLegacy runs these steps in order: copy into a staging
 * folder, swap it in, Secure, verify with IsProtected, PlaceShortcuts, Register. RemoveLegacy
 * later clears the old folder, but only when the caller runs from the new one. Registry work goes
 * through a 64-bit view of the local machine hive, with the current-user hive used only for
 * cleanup or as a fallback. Json wraps JavaScriptSerializer with lenient accessors over parsed
 * dictionaries, and ParseResult is a plain container filled elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Web.Script.Serialization;

namespace BrasaVel {
    public static class Install {
        public const string ExeName = "CALVOTOR app.exe";
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BrasaVel";

        public static readonly string ProgramDir
            = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CALVOTOR app");
        /// <summary>
        /// The earlier per-user install location; DropUserShortcuts matches taskbar pins against
        /// the exe inside it, and RemoveLegacy deletes it.
        /// </summary>
        public static readonly string LegacyDir
            = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
              "Programs", "CALVOTOR app");

        static string UserPrograms { get { return Environment.GetFolderPath(Environment.SpecialFolder.Programs); } }
        static string UserDesktop { get { return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); } }
        static string CommonPrograms { get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms); } }
        static string CommonDesktop { get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory); } }
        /// <summary>
        /// The current user's taskbar pins are stored here as .lnk files, which DropUserShortcuts
        /// scans.
        /// </summary>
        static string Pinned
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar");
        const string LnkName = "CALVOTOR app.lnk";

        // Иначе кажется, что галка погашена, когда ярлык просто создал другой пользователь этого компа.
        public static bool HasDesktopLnk
            => File.Exists(Path.Combine(UserDesktop, LnkName)) || File.Exists(Path.Combine(CommonDesktop, LnkName));

        /// <summary>
        /// Creates or overwrites the .lnk through the WScript.Shell COM object via dynamic; the
        /// ",0" suffix selects the first icon in assets\icon.ico next to the exe. Saving over an
        /// existing path is how pinned shortcuts get retargeted in place.
        /// </summary>
        static void Shortcut(string lnk, string exe) {
            dynamic wsh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            var s = wsh.CreateShortcut(lnk);
            s.TargetPath = exe;
            s.WorkingDirectory = Path.GetDirectoryName(exe);
            s.IconLocation = Path.Combine(Path.GetDirectoryName(exe), "assets", "icon.ico") + ",0";
            s.Description = "CALVOTOR app — super fast";
            s.Save();
        }

        /// <summary>
        /// Only reads the shortcut and never saves it; any COM failure yields null, which
        /// DropUserShortcuts treats as no match.
        /// </summary>
        static string Target(string lnk) {
            try {
                dynamic wsh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                dynamic s = wsh.CreateShortcut(lnk);
                return (string)s.TargetPath;
            } catch { return null; }
        }

        // Пользовательские ярлыки убираем всегда: машинный даёт тот же набор для всех аккаунтов.
        public static void PlaceShortcuts(string exe, bool desktop) {
            // The Start menu shortcut is always machine-wide, while the desktop one is created or
            // deleted according to the flag.
            Shortcut(Path.Combine(CommonPrograms, LnkName), exe);
            var c = Path.Combine(CommonDesktop, LnkName);
            if (desktop) Shortcut(c, exe); else if (File.Exists(c)) File.Delete(c);
            DropUserShortcuts(exe);
        }

        // Ярлык в закрепе таскбара помнит путь к exe: закреплённые на старую папку перенаправляем на новый exe.
        public static void DropUserShortcuts(string exe) {
            foreach (var lnk in new[] { Path.Combine(UserPrograms, LnkName), Path.Combine(UserDesktop, LnkName) }) {
                // Up to 10 attempts with a 500 ms pause, so a shortcut held open by the shell gets
                // about five seconds; delete errors are swallowed, and the file may remain after
                // the last attempt.
                for (int i = 0; i < 10 && File.Exists(lnk); i++) {
                    try { File.Delete(lnk); } catch { }
                    if (File.Exists(lnk)) System.Threading.Thread.Sleep(500);
                }
            }
            string legacy = Path.Combine(LegacyDir, ExeName);
            // Retargeting is best-effort: a failure to list the pinned folder or to rewrite one
            // pin is swallowed.
            try {
                if (Directory.Exists(Pinned))
                    foreach (var lnk in Directory.GetFiles(Pinned, "*.lnk")) {
                        string t = Target(lnk);
                        // Only pins whose target resolves to the exe in LegacyDir are rewritten;
                        // pins for other apps and unreadable shortcuts are skipped.
                        if (t == null || !Same(t, legacy)) continue;
                        try { Shortcut(lnk, exe); } catch { }
                    }
            } catch { }
        }

        /// <summary>
        /// Deletes machine and per-user Start menu and desktop shortcuts, each independently, so
        /// one failure does not stop the rest; taskbar pins are not touched.
        /// </summary>
        public static void RemoveShortcuts() {
            foreach (var p in new[] {
                Path.Combine(CommonPrograms, LnkName), Path.Combine(CommonDesktop, LnkName),
                Path.Combine(UserPrograms, LnkName), Path.Combine(UserDesktop, LnkName)})
                try { if (File.Exists(p)) File.Delete(p); } catch { }
        }

        // 64-битный вид: иначе 32-битный процесс уводит запись в WOW6432
        static Microsoft.Win32.RegistryKey Machine() {
            return Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
        }

        /// <summary>
        /// Writes the uninstall entry under the machine key, so the process needs write access to
        /// that hive, and then removes the per-user duplicate. The uninstall command quotes the exe
        /// path because it contains spaces.
        /// </summary>
        public static void Register(string dir, string version) {
            string exe = Path.Combine(dir, ExeName);
            using (var b = Machine())
            using (var k = b.CreateSubKey(UninstallKey)) {
                k.SetValue("DisplayName", "CALVOTOR app");
                k.SetValue("DisplayVersion", version);
                k.SetValue("Publisher", "CALVOTOR VPN");
                k.SetValue("DisplayIcon", Path.Combine(dir, "assets", "icon.ico"));
                k.SetValue("InstallLocation", dir);
                k.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
                k.SetValue("URLInfoAbout", "https://www.av-vpn.example");
                // Sums the size of every file under dir in bytes and divides by 1024 to get
                // kilobytes, e.g. 3,145,728 bytes gives 3072.
                k.SetValue("EstimatedSize", (int)(new DirectoryInfo(dir)
                    .EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) / 1024));
                k.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
            }
            DropUserEntry();
        }

        // Запись per-user из прежних версий показывала одно приложение дважды
        public static void DropUserEntry() {
            // With false, a missing key raises no error; any other failure is swallowed.
            try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }
        }

        /// <summary>
        /// Updates the machine entry if it exists and returns. Only when that entry is absent or
        /// cannot be opened does it fall back to the current-user entry. If neither exists, nothing
        /// is created.
        /// </summary>
        public static void SetVersion(string version) {
            try {
                using (var b = Machine())
                using (var k = b.OpenSubKey(UninstallKey, true))
                    if (k != null) { k.SetValue("DisplayVersion", version); return; }
            } catch { }
            try {
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(UninstallKey, true))
                    k?.SetValue("DisplayVersion", version);
            } catch { }
        }

        /// <summary>
        /// Any failure to open the key counts as not registered.
        /// </summary>
        public static bool MachineRegistered() {
            try {
                using (var b = Machine())
                using (var k = b.OpenSubKey(UninstallKey)) return k != null;
            } catch { return false; }
        }

        /// <summary>
        /// Removes both the machine and user entries and ignores failures, so it can run when
        /// either entry is already gone.
        /// </summary>
        public static void Unregister() {
            try { using (var b = Machine()) b.DeleteSubKeyTree(UninstallKey, false); } catch { }
            DropUserEntry();
        }

        // Каталог из from переезжает в Program Files.
        public static string MoveFromLegacy(string from, string version) {
            // If the exe is already in ProgramDir the copy is skipped, and a rerun only repeats
            // securing, shortcuts and registration.
            string exe = Path.Combine(ProgramDir, ExeName);
            if (!File.Exists(exe)) {
                // Files are staged in a sibling ".new" folder so ProgramDir is replaced only after
                // a complete copy; leftovers from an earlier attempt are cleared first.
                string tmp = ProgramDir + ".new";
                RemoveTree(tmp);
                Directory.CreateDirectory(tmp);
                // The prefix always ends in exactly one backslash so Substring yields a relative
                // path: with from "C:\A\B\" and src "C:\A\B\assets\icon.ico", rel is
                // "assets\icon.ico" and top is "assets".
                string prefix = Path.GetFullPath(from).TrimEnd('\\') + @"\";
                foreach (var src in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories)) {
                    var rel = src.Substring(prefix.Length);
                    string top = rel.Split('\\')[0];
                    // недокачанные обновления, журнал, рабочие файлы, старые резервные копии
                    if (top == ".update" || top == ".pending" || top == "logs" || top == "run"
                        || rel.EndsWith(".old", StringComparison.OrdinalIgnoreCase) || rel == "uninstall.ps1") continue;
                    var dst = Path.Combine(tmp, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(dst));
                    File.Copy(src, dst, true);
                }
                // A staging copy without the exe is discarded before ProgramDir is touched, so a
                // bad source leaves the existing install in place.
                if (!File.Exists(Path.Combine(tmp, ExeName))) { RemoveTree(tmp); throw new InvalidOperationException("в старой папке нет CALVOTOR app.exe"); }
                // Directory.Move fails when the destination exists, so the old tree is removed
                // first.
                RemoveTree(ProgramDir);
                Directory.Move(tmp, ProgramDir);
            }
            // Secure runs on every call, including when the copy was skipped. IsProtected then
            // checks the result, parent folder included; on failure it throws before any shortcut
            // or registry change.
            Secure(ProgramDir);
            if (!IsProtected(ProgramDir))
                throw new InvalidOperationException(ProgramDir + " доступна на запись не только администраторам — задачу с правами туда не ставлю");
            // HasDesktopLnk is read before PlaceShortcuts deletes the user copy, so an existing
            // desktop shortcut carries over as a machine-wide one.
            PlaceShortcuts(exe, HasDesktopLnk);
            Register(ProgramDir, version);
            return exe;
        }

        public static void RemoveLegacy(string runningFrom) {
            if (!Same(runningFrom, ProgramDir)) return; // установщик или --uninstall из другой копии оставляют старый след нетронутым
            if (!Directory.Exists(LegacyDir)) return;
            // Pins are retargeted to the new exe before the old folder they point into is deleted.
            try { DropUserShortcuts(Path.Combine(ProgramDir, ExeName)); } catch { }
            // The user entry is dropped only when the machine entry exists, so the app never
            // disappears from the installed programs list.
            if (MachineRegistered()) DropUserEntry();
            try { RemoveTree(LegacyDir); } catch { }
        }

        /// <summary>
        /// Locked accepts only these SIDs as owners or as holders of write-type rights.
        /// </summary>
        static readonly SecurityIdentifier[] Trusted = new[] {
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            new SecurityIdentifier("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464")}; // TrustedInstaller

        /// <summary>
        /// Compares full paths with trailing backslashes trimmed and case ignored, so "C:\X\"
        /// equals "c:\x". Invalid paths return false instead of throwing.
        /// </summary>
        public static bool Same(string a, string b) {
            try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        static bool IsTrusted(IdentityReference id) {
            var sid = id as SecurityIdentifier;
            // A name-form identity is never accepted; only SID objects are compared against the
            // list.
            return sid != null && Trusted.Contains(sid);
        }

        // Дерево принадлежит доверенным SID, без лишних прав на запись и без reparse point на пути —
        // иначе обычная учётка переписывает бинарь, из которого поднимается задача с правами.
        public static bool IsProtected(string dir) {
            try {
                if (!Directory.Exists(dir)) return false;
                // The parent folder must pass the same check, because write or delete-child rights
                // on it would let the folder itself be renamed or replaced.
                var parent = Path.GetDirectoryName(Path.GetFullPath(dir).TrimEnd('\\'));
                if (parent == null || !Locked(parent, true) || !Locked(dir, true)) return false;
                // The first subfolder or file that fails ends the scan with false, and any
                // exception, such as access denied or a file vanishing mid-scan, also yields
                // false.
                foreach (var d in Directory.EnumerateDirectories(dir, "*", SearchOption.AllDirectories))
                    if (!Locked(d, true)) return false;
                foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                    if (!Locked(f, false)) return false;
                return true;
            } catch { return false; }
        }

        static bool Locked(string path, bool dir) {
            // A reparse point anywhere on the path fails the check.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return false;
            var s = dir
                ? (FileSystemSecurity)Directory.GetAccessControl(path, AccessControlSections.Access | AccessControlSections.Owner)
                : File.GetAccessControl(path, AccessControlSections.Access | AccessControlSections.Owner);
            if (!IsTrusted(s.GetOwner(typeof(SecurityIdentifier)))) return false;
            // Both explicit and inherited rules are examined, with identities resolved as SIDs.
            foreach (FileSystemAccessRule r in s.GetAccessRules(true, true, typeof(SecurityIdentifier))) {
                // Deny entries only take rights away, so they are ignored.
                if (r.AccessControlType != AccessControlType.Allow) continue;
                // Inherit-only entries do not apply to this object; the children they reach are
                // checked on their own.
                if ((r.PropagationFlags & PropagationFlags.InheritOnly) != 0) continue;
                // Any Allow rule giving a write-type bit to an unlisted SID fails: Users with
                // ReadAndExecute passes, while Authenticated Users with Modify, which includes
                // WriteData, fails.
                if ((r.FileSystemRights & Writes) != 0 && !IsTrusted(r.IdentityReference)) return false;
            }
            return true;
        }

        /// <summary>
        /// Every right that lets a holder change contents, delete, or rewrite permissions or
        /// ownership, including the generic bits.
        /// </summary>
        const FileSystemRights Writes = FileSystemRights.WriteData | FileSystemRights.AppendData
            | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.Delete
            | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership
            | (FileSystemRights)0x10000000 | (FileSystemRights)0x40000000; // GENERIC_ALL, GENERIC_WRITE

        /// <summary>
        /// Replaces the root folder's owner and DACL with a fresh list. Inherited entries are
        /// dropped without being copied, SYSTEM and Administrators get full control, and Users and
        /// both app-package groups get read and execute, all inheriting to subfolders and files.
        /// </summary>
        public static void Secure(string dir) {
            var adm = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            var ds = new DirectorySecurity();
            void Allow(SecurityIdentifier sid, FileSystemRights r) {
                ds.AddAccessRule(new FileSystemAccessRule(sid, r,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
            }
            ds.SetOwner(adm);
            ds.SetAccessRuleProtection(true, false); // наследование снимаем, явные записи идут ниже
            Allow(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), FileSystemRights.FullControl);
            Allow(adm, FileSystemRights.FullControl);
            Allow(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.ReadAndExecute);
            Allow(new SecurityIdentifier("S-1-15-2-1"), FileSystemRights.ReadAndExecute); // ALL APPLICATION PACKAGES
            Allow(new SecurityIdentifier("S-1-15-2-2"), FileSystemRights.ReadAndExecute); // ALL RESTRICTED APPLICATION PACKAGES
            Directory.SetAccessControl(dir, ds);

            // наследуемое содержимое перевешиваем на администраторов: создатель
            // иначе остаётся владельцем файла внутри дерева, а владелец всегда может переписать права
            foreach (var d in Directory.EnumerateDirectories(dir, "*", SearchOption.AllDirectories)) {
                // Each subfolder and file gets Administrators as owner and has inheritance turned
                // back on, so the root's entries reach it.
                var s = new DirectorySecurity();
                s.SetOwner(adm);
                s.SetAccessRuleProtection(false, false);
                Directory.SetAccessControl(d, s);
            }
            foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)) {
                var s = new FileSecurity();
                s.SetOwner(adm);
                s.SetAccessRuleProtection(false, false);
                File.SetAccessControl(f, s);
            }
        }

        /// <summary>
        /// A missing folder is a no-op. A reparse point is removed non-recursively so the target's
        /// contents survive. Otherwise deletion is tried up to 10 times 400 ms apart, and the tenth
        /// failure's exception reaches the caller because the filter no longer matches.
        /// </summary>
        public static void RemoveTree(string dir) {
            if (!Directory.Exists(dir)) return;
            // reparse point удаляем как есть, не трогая содержимое цели
            if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) { Directory.Delete(dir); return; }
            for (int i = 0; ; i++) {
                try { Directory.Delete(dir, true); return; }
                catch when (i < 9) { System.Threading.Thread.Sleep(400); }
            }
        }
    }

    internal static class Json {
        /// <summary>
        /// Each call builds a new serializer with the length cap lifted to int.MaxValue and nesting
        /// allowed to 256 levels.
        /// </summary>
        static JavaScriptSerializer Make() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 256 }; }
        /// <summary>
        /// Untyped parsing yields Dictionary&lt;string, object&gt; for JSON objects, which Obj and
        /// the accessors below rely on.
        /// </summary>
        public static object Parse(string text) { return Make().DeserializeObject(text); }
        public static T Parse<T>(string text) { return Make().Deserialize<T>(text); }
        public static string Stringify(object o) { return Make().Serialize(o); }

        public static Dictionary<string, object> Obj(object o) { return o as Dictionary<string, object>; }
        // массивы — как IEnumerable<object>, как бы ни были размечены типы
        public static IEnumerable<object> Arr(object o) {
            // Strings are enumerable as characters, so they are excluded explicitly; values that
            // are not enumerable also give an empty sequence.
            if (o is string || o == null) return Enumerable.Empty<object>();
            return (o as System.Collections.IEnumerable)?.Cast<object>() ?? Enumerable.Empty<object>();
        }
        /// <summary>
        /// Returns def for a non-object, a missing key or a null value; numbers are formatted with
        /// the invariant culture, so 1.5 gives "1.5".
        /// </summary>
        public static string Str(object o, string key, string def = "") {
            var d = Obj(o);
            object v;
            return d != null && d.TryGetValue(key, out v) && v != null
                ? Convert.ToString(v, CultureInfo.InvariantCulture) : def;
        }
        public static int Int(object o, string key, int def = 0) {
            int n;
            // Works through Str, so both 443 and "443" yield 443, while "4.5", text or
            // out-of-range values yield def.
            return int.TryParse(Str(o, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : def;
        }
        public static object Get(object o, string key) {
            var d = Obj(o);
            object v;
            // A missing key and an explicit null both return null.
            return d != null && d.TryGetValue(key, out v) ? v : null;
        }

        // глубокая копия через сериализатор — ничего не просачивается обратно
        public static Dictionary<string, object> Clone(Dictionary<string, object> d) { return Obj(Parse(Stringify(d))); }

        /// <summary>
        /// Takes alternating keys and values: D("a", 1, "b", null, "c") gives {a: 1}, because null
        /// values are skipped and a trailing key without a value is ignored. A repeated key keeps
        /// its last value, and a non-string key throws.
        /// </summary>
        public static Dictionary<string, object> D(params object[] kv) {
            var r = new Dictionary<string, object>();
            for (int i = 0; i + 1 < kv.Length; i += 2)
                if (kv[i + 1] != null) r[(string)kv[i]] = kv[i + 1];
            return r;
        }
        public static List<object> L(params object[] items) { return new List<object>(items); }
    }

    /// <summary>
    /// Meta lookups ignore key case, and Errors keeps ordered pairs, so the same key may appear
    /// more than once.
    /// </summary>
    public class ParseResult {
        public List<Server> Servers = new List<Server>();
        public List<string> SubUrls = new List<string>();
        public Dictionary<string, string> Meta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<KeyValuePair<string, string>> Errors = new List<KeyValuePair<string, string>>();
    }
}
