/*
 * Holds update data. UpdInfo describes a release with its full file list and the subset still
 * needed, and UpdFile gives each file's path, hash, size and compressed size.
 */
/*
 * Updates the installed program from a signed release list: Check downloads and verifies the list,
 * FillNeed keeps only files whose recorded hash or on-disk size differ, Stage downloads those into
 * a per-version folder, and Apply swaps them into the install folder with rollback. All network
 * calls go through Try, which walks the proxy list in Paths, so UpdateFlow can route downloads
 * through the running VPN engine. When the install folder is not writable, ApplyElevated starts an
 * elevated copy of the program that runs ApplyHelper on the same stage folder and reports back
 * through an exit code. UpdateFlow drives these steps on background tasks and exposes a phase
 * string, progress counters and a Changed event for the UI. It also records what a restarted
 * process needs to show release notes and reconnect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using System.Threading;

namespace BrasaVel
{
    public class UpdFile
    {
        public string Path = "";
        public string Hash = "";
        public long Size, Gz;
    }

    public class UpdInfo
    {
        public string Version = "";
        public string Date = "";
        public string Raw = "";
        public bool Critical;
        public string Signed = "";
        public List<string> Notes = new List<string>();
        public int Rollout = 100;
        public List<UpdFile> Files = new List<UpdFile>();
        public List<UpdFile> Need = new List<UpdFile>();
        // Объём к скачиванию: сжатый вариант, если он есть, иначе полный размер.
        public long NeedBytes
        {
            // Example: needed files of 1000 bytes with Gz 400 and 500 bytes with Gz 0 give 900.
            get { return Need.Sum(f => f.Gz > 0 ? f.Gz : f.Size); }
        }
    }

    /// <summary>
    /// Shared static state: BaseUrl, InstallDir, StageRoot and the replaceable Paths delegate are
    /// read by every step, so changing one affects checking, staging and applying together.
    /// </summary>
    public static class Updater
    {
        // Открытый ключ проверки подписи выпуска.
        const string KeyModulus =
            "0wEtxOo5rH78FkX3EhrGh7E1PIgAsfEFQmY4wOjJaJ0mrQjVM2z3aCShmfHfA8X74QpICnKM/tDBBGeg6Vna1QrmQNBIXMpEVhGpN/uOHHXnIdEiMMwuRKORiKWNuCxJiRtMs9HGLlvkhRncc56GHf0mE13c8ioEx9IfR4es70ZgriESiZc8FvytbjfBNoSfXqN" +
            "/35wo+LZOCMenuzwsw8Xs+tmOGT19JTmRQ34bLS0R5g0rV8BugEo1hsgWbVGa7Ku+3JTkotgPDbCTLnDi8tvEOUPIyBiSd1VAdb8IVLgPwZRlQV+D1ynlZw2eXcdmDcbQRtHo7OeoepX99MYNNPNC3L6B5Qxn2nSMjIcOtb8ZAogJ3TpgZ6sFIXCl1enxe/1cT1C" +
            "I38u2If+1Bil8cb3+MjAKDZa3n30P55ocI+mpTRmjpLvb+oxxm+KY8En3CAn46tzxBjdPgiu7upfE7VdQK2vQSSX1RlPDojqE2duRV5n8D1qmxmdyk1EwBRz9";
        /// <summary>
        /// Base64 public exponent used together with KeyModulus by Verify.
        /// </summary>
        const string KeyExponent = "AQAB";

        // Коды выхода помощника обновления.
        public const int HelperOk       = 0;
        public const int HelperBadSig   = 2;
        public const int HelperNotNewer = 3;
        public const int HelperRejected = 4;
        public const int HelperBusy     = 5;
        public const int HelperDenied   = 10;   // отказались дать права

        /// <summary>
        /// The AV_UPDATE_URL variable overrides the server, and trailing slashes are trimmed and
        /// one is added back, so "x//" and "x" both become "x/" before paths such as "latest.json"
        /// or "f/&lt;hash&gt;.gz" are appended.
        /// </summary>
        public static readonly string BaseUrl =
            (Environment.GetEnvironmentVariable("AV_UPDATE_URL")
                ?? "https://downloads.example/dl/windows/")
                .TrimEnd('/') + "/";

        /// <summary>
        /// Trailing separators are removed so Path.Combine and the ".old" and ".pending" names
        /// built from it stay consistent.
        /// </summary>
        public static readonly string InstallDir =
            AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');

        // При тестах с чужой папкой — рядом с ней, чтобы не смешивать.
        public static readonly string StageRoot =
            Environment.GetEnvironmentVariable("AV_USERDATA") != null
                ? Path.Combine(Store.Dir, "update")
                : Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                    "CALVOTOR app", "update");

        /// <summary>
        /// The installed-file record: hash per relative path. Apply rewrites it, and its absence
        /// turns updating off entirely through Enabled and Cleanup.
        /// </summary>
        static string FilesJson => Path.Combine(InstallDir, "files.json");

        /// <summary>
        /// Files can be replaced in-process only with admin rights or when Install.IsProtected
        /// reports the folder as unprotected; otherwise ApplyNow goes through ApplyElevated.
        /// </summary>
        public static bool CanApplyHere => Sys.IsAdmin() || !Install.IsProtected(InstallDir);

        /// <summary>
        /// Updating needs the files.json record beside the executable and is switched off whenever
        /// AV_UPDATE_OFF is set to any value.
        /// </summary>
        public static bool Enabled =>
            File.Exists(FilesJson)
            && Environment.GetEnvironmentVariable("AV_UPDATE_OFF") == null;

        //----------------------------------------------------------------
        #region проверка ключом

        public static bool Verify(string manifest, string sigB64)
        {
            // Any failure, such as a malformed base64 signature or key import error, is reported
            // as an invalid signature rather than thrown.
            try
            {
                using var rsa = new RSACng();
                rsa.ImportParameters(new RSAParameters
                {
                    Modulus  = Convert.FromBase64String(KeyModulus),
                    Exponent = Convert.FromBase64String(KeyExponent),
                });
                // The signature covers the exact UTF-8 bytes of the manifest string, so the
                // manifest must be verified before it is parsed and never re-serialised.
                return rsa.VerifyData(Encoding.UTF8.GetBytes(manifest),
                    Convert.FromBase64String(sigB64),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch { return false; }
        }

        // 1.40.0 < 1.40.1 < 1.40.10. Не по строке.
        public static int Compare(string a, string b)
        {
            // Each dot-separated part is parsed as an integer, and a part that does not parse
            // counts as 0, so "1.2" and "1.2.0" compare equal.
            int[] P(string v) => (v ?? "").Split('.')
                .Select(x => int.TryParse(x, NumberStyles.Integer,
                                          CultureInfo.InvariantCulture, out int n) ? n : 0).ToArray();
            int[] va = P(a), vb = P(b);
            // Missing trailing parts are treated as 0. Comparing "1.40.10" with "1.40.9" finds the
            // first difference at index 2 (10 - 9 = 1) and returns 1.
            for (int i = 0; i < Math.Max(va.Length, vb.Length); i++)
            {
                int d = (i < va.Length ? va[i] : 0) - (i < vb.Length ? vb[i] : 0);
                if (d != 0) return Math.Sign(d);
            }
            return 0;
        }

        // Процент по одному HWID: кому достанется обновление, стабильно.
        public static int Bucket()
        {
            // Hashing a fixed prefix with the device id gives every machine the same bucket on
            // every check, so a staged rollout does not flip between runs.
            try
            {
                using var sha = SHA256.Create();
                var h = sha.ComputeHash(Encoding.UTF8.GetBytes("av-app-rollout:" + DeviceInfo.Hwid()));
                // The first hash byte (0..255) scales to 0..99: byte 200 gives 20000 / 256 = 78.
                // Run admits the device when the bucket is below Rollout, so a rollout of 100
                // includes everyone and 0 includes no one unless the update is manual or critical.
                return h[0] * 100 / 256;
            }
            catch { return 0; }
        }

        #endregion

        //----------------------------------------------------------------
        #region выпуск

        // Сначала подпись, потом разбор. Чужой манифест сюда не доходит.
        public static UpdInfo ParseSigned(string body)
        {
            // The body is an envelope holding the manifest as a string plus its base64 signature;
            // only the string, not the envelope, is signed.
            var o = Json.Parse(body);
            string manifest = Json.Str(o, "manifest");
            if (manifest == "" || !Verify(manifest, Json.Str(o, "sig")))
                throw new InvalidOperationException("подпись обновления не сошлась");

            var m = Json.Parse(manifest);
            // Raw keeps the verified manifest text for the stage "ready" marker, and Signed keeps
            // the whole envelope so the stage folder can be re-verified later. Critical is true
            // only for the exact string "True", and Rollout defaults to 100 when absent.
            var info = new UpdInfo
            {
                Raw      = manifest,
                Signed   = body,
                Version  = Json.Str(m, "version"),
                Date     = Json.Str(m, "date"),
                Critical = Json.Str(m, "critical") == "True",
                Rollout  = Json.Int(m, "rollout", 100),
                Notes    = Json.Arr(Json.Get(m, "notes"))
                              .Select(x => Convert.ToString(x, CultureInfo.InvariantCulture))
                              .Where(x => !string.IsNullOrWhiteSpace(x)).ToList(),
            };
            // Только своё. Иначе подписанный старый выпуск — и назад.
            if (Json.Str(m, "app") != "CALVOTOR app" || info.Version == "")
                throw new InvalidOperationException("это не выпуск CALVOTOR app");

            foreach (var x in Json.Arr(Json.Get(m, "files")))
            {
                // A missing "s" or "z" parses as 0. Size is the unpacked length that downloads and
                // copies must match exactly, and Gz is used only to count progress.
                var f = new UpdFile
                {
                    Path = Json.Str(x, "p"),
                    Hash = Json.Str(x, "h").ToLowerInvariant(),
                    Size = long.Parse(Json.Str(x, "s", "0"), CultureInfo.InvariantCulture),
                    Gz   = long.Parse(Json.Str(x, "z", "0"), CultureInfo.InvariantCulture),
                };
                // Paths are combined with the install and stage folders, so anything containing
                // "..", a drive colon or a leading separator is rejected to keep writes inside
                // those folders.
                if (f.Path == "" || f.Path.Contains("..") || f.Path.Contains(":")
                    || f.Path.StartsWith("/") || f.Path.StartsWith("\\"))
                    throw new InvalidOperationException("в выпуске недопустимый путь: " + f.Path);
                // Hashes must be 64 hex characters, the lowercase SHA-256 form that Hex produces,
                // because downloads are fetched and checked by this string.
                if (f.Hash.Length != 64 || f.Hash.Any(c => !Uri.IsHexDigit(c)))
                    throw new InvalidOperationException("в выпуске недопустимый хэш");
                info.Files.Add(f);
            }
            // A release without the main executable is refused, since both the elevated helper and
            // Relaunch start that file.
            if (!info.Files.Any(f => f.Path == "CALVOTOR app.exe"))
                throw new InvalidOperationException("в выпуске нет CALVOTOR app.exe");
            return info;
        }

        /// <summary>
        /// Reads the installed path-to-hash record, matching paths case-insensitively. Any read or
        /// parse failure gives an empty map, which makes FillNeed treat every file as changed.
        /// </summary>
        static Dictionary<string, string> Installed()
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var f in Json.Arr(Json.Get(
                         Json.Parse(File.ReadAllText(FilesJson, Encoding.UTF8)), "files")))
                    d[Json.Str(f, "p")] = Json.Str(f, "h").ToLowerInvariant();
            }
            catch { }
            return d;
        }

        // Что реально изменилось. Не весь список, а разница с установленным.
        public static void FillNeed(UpdInfo info)
        {
            var have = Installed();
            // A file is needed when it is unrecorded, its recorded hash differs, its on-disk
            // length differs from Size, or it cannot be examined (for example, deleted). A file
            // with a matching hash but a different size is fetched again.
            info.Need = info.Files.Where(f =>
            {
                string dest = Path.Combine(InstallDir, f.Path);
                if (!have.TryGetValue(f.Path, out string h) || h != f.Hash) return true;
                try { return new FileInfo(dest).Length != f.Size; }
                catch { return true; }
            }).ToList();
        }

        // Пути к серверу; по умолчанию — две попытки напрямую.
        public static Func<IWebProxy[]> Paths = () => new IWebProxy[2];

        static HttpWebResponse Get(string url, IWebProxy px)
        {
            // Short timeouts and no keep-alive make a dead path fail quickly so Try can move to
            // the next one.
            var rq = (HttpWebRequest)WebRequest.Create(url);
            rq.UserAgent = Subs.UserAgent;
            rq.Timeout = 15000;
            rq.ReadWriteTimeout = 30000;
            rq.KeepAlive = false;
            rq.Proxy = px;
            // Гзип раскладываем сами, до HASH был бы мусор.
            rq.AutomaticDecompression = DecompressionMethods.None;
            return (HttpWebResponse)rq.GetResponse();
        }

        /// <summary>
        /// Returns the first successful attempt. A 404 stops at once, because another path will not
        /// produce the file. Other errors wait 1.2 seconds and try the next path.
        /// </summary>
        static T Try<T>(Func<IWebProxy, T> act)
        {
            Exception last = null;
            foreach (var px in Paths())
            {
                try { return act(px); }
                catch (WebException we) when (we.Response is HttpWebResponse h
                    && h.StatusCode == HttpStatusCode.NotFound)
                {
                    h.Dispose();
                    throw new InvalidOperationException("на сервере нет файла обновления");
                }
                catch (Exception e) { last = e; (e as WebException)?.Response?.Dispose(); Thread.Sleep(1200); }
            }
            // Errors that already carry a meaning, such as a bad signature or a corrupted file,
            // are passed on as they are; anything else is wrapped in a "no answer" message.
            if (last is InvalidOperationException) throw last;
            throw new InvalidOperationException("сервер обновлений не ответил: " + last?.Message);
        }

        /// <summary>
        /// Runs the whole fetch, verify and diff inside one attempt, so a bad signature on one path
        /// is remembered and the next path is still tried.
        /// </summary>
        public static UpdInfo Check() => Try(px =>
        {
            // The query string carries the built-in version, App.Version.
            using var rs = Get(BaseUrl + "latest.json?v=" + App.Version, px);
            using var sr = new StreamReader(rs.GetResponseStream(), Encoding.UTF8);
            var info = ParseSigned(sr.ReadToEnd());
            FillNeed(info);
            return info;
        });

        #endregion

        //----------------------------------------------------------------
        #region скачивание

        static string StageDir(UpdInfo info) => Path.Combine(StageRoot, info.Version);

        // Уже догружено и не испорчено. ready создаётся последним.
        public static bool IsStaged(UpdInfo info)
        {
            try
            {
                var dir = StageDir(info);
                var ready = Path.Combine(dir, "ready");
                // A stage counts only if the "ready" marker holds the same manifest text and every
                // needed file exists with the right size. Hashes are not re-read here, because
                // CopyChecked verifies them during Apply.
                return File.Exists(ready) && File.ReadAllText(ready, Encoding.UTF8) == info.Raw
                    && info.Need.All(f =>
                    {
                        string p = Path.Combine(dir, f.Path);
                        return File.Exists(p) && new FileInfo(p).Length == f.Size;
                    });
            }
            catch { return false; }
        }

        /// <summary>
        /// Progress is reported as (done, total) in the same units as NeedBytes. The callback runs
        /// on the download thread.
        /// </summary>
        public static void Stage(UpdInfo info, Action<long, long> progress)
        {
            // Folders of other versions are deleted best-effort; failures are ignored so a locked
            // leftover does not block this download.
            string dir = StageDir(info);
            // Старые папки предыдущих версий — чтобы не копились.
            try { foreach (var d in Directory.GetDirectories(StageRoot))
                    if (!d.Equals(dir, StringComparison.OrdinalIgnoreCase)) Directory.Delete(d, true); }
            catch { }
            Directory.CreateDirectory(dir);
            // Removing the marker first means an interrupted download never looks complete to
            // IsStaged or Apply.
            File.Delete(Path.Combine(dir, "ready"));

            long total = info.NeedBytes, done = 0;
            progress(0, total);
            var buf = new byte[65536];
            foreach (var f in info.Need)
            {
                string dest = Path.Combine(dir, f.Path);
                // A file left by an earlier partial run is kept only if both size and hash match;
                // it then counts as already downloaded.
                if (File.Exists(dest) && new FileInfo(dest).Length == f.Size
                    && HashOf(dest) == f.Hash)
                {
                    // Skipped files add their compressed size, or their unpacked size when Gz is
                    // 0, so the progress bar still reaches the total.
                    done += f.Gz > 0 ? f.Gz : f.Size;
                    progress(done, total);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                // Each retry restarts the count from this value, so bytes from a failed attempt
                // are not counted twice.
                long before = done;

                Try(px =>
                {
                    done = before;
                    // Files are fetched by content hash, so identical content is one URL whichever
                    // release or path lists it.
                    using var rs = Get(BaseUrl + "f/" + f.Hash + ".gz", px);
                    // Counting sits under the decompressor, so progress follows compressed bytes
                    // off the wire while the hash and size checks see the unpacked bytes.
                    using var cnt = new Counting(rs.GetResponseStream(),
                        n => { done += n; progress(done, total); });
                    using var gz = new GZipStream(cnt, CompressionMode.Decompress);
                    using var sha = SHA256.Create();
                    using (var fs = File.Create(dest + ".part"))
                    {
                        int n; long got = 0;
                        while ((n = gz.Read(buf, 0, buf.Length)) > 0)
                        {
                            fs.Write(buf, 0, n); sha.TransformBlock(buf, 0, n, null, 0);
                            got += n;
                            // Stops as soon as the output exceeds the declared size instead of
                            // writing an oversized stream to disk.
                            if (got > f.Size) throw new InvalidOperationException("файл больше заявленного");
                        }
                        sha.TransformFinalBlock(buf, 0, 0);
                        // A size or hash mismatch throws InvalidOperationException, which Try
                        // passes on after its attempts, leaving the .part file behind and dest
                        // untouched.
                        if (got != f.Size || Hex(sha.Hash) != f.Hash)
                            throw new InvalidOperationException("файл " + f.Path + " пришёл испорченным");
                    }
                    if (File.Exists(dest)) File.Delete(dest);
                    // Writing to .part and renaming only after verification keeps dest either
                    // absent or correct.
                    File.Move(dest + ".part", dest);
                    return true;
                });
            }
            // The signed envelope is saved before the marker, so whenever "ready" exists,
            // StagedAtStart and ApplyHelper can re-verify the release from this folder.
            File.WriteAllText(Path.Combine(dir, "signed.json"), info.Signed, new UTF8Encoding(false));
            File.WriteAllText(Path.Combine(dir, "ready"), info.Raw, new UTF8Encoding(false));
        }

        /// <summary>
        /// Read-only pass-through stream that reports each positive read count to the callback; it
        /// owns and disposes the inner stream.
        /// </summary>
        sealed class Counting : Stream
        {
            readonly Stream s; readonly Action<int> on;
            public Counting(Stream s, Action<int> on) { this.s = s; this.on = on; }
            public override int Read(byte[] b, int o, int c) { int n = s.Read(b, o, c); if (n > 0) on(n); return n; }
            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override long Seek(long o, SeekOrigin r) => throw new NotSupportedException();
            public override void SetLength(long v) => throw new NotSupportedException();
            public override void Write(byte[] b, int o, int c) => throw new NotSupportedException();
            protected override void Dispose(bool d) { if (d) s.Dispose(); base.Dispose(d); }
        }

        #endregion

        //----------------------------------------------------------------
        #region установка

        // Что догрузили при прошлом запуске и осталось новее запущенного.
        // null — когда ставить нечего: не та папка, не те права, всё старее.
        public static UpdInfo StagedAtStart(string version)
        {
            // The argument names a stage subfolder; null is also returned when updating is off or
            // files cannot be replaced here.
            if (!Enabled || string.IsNullOrEmpty(version) || !CanApplyHere) return null;
            try
            {
                // The saved envelope is verified again rather than trusted from the earlier run.
                var prev = ParseSigned(File.ReadAllText(
                    Path.Combine(StageRoot, version, "signed.json"), Encoding.UTF8));
                // Only releases newer than the built-in version App.Version are offered.
                if (Compare(prev.Version, App.Version) <= 0) return null;
                FillNeed(prev);
                // The installed files are diffed again, so a stage that is already fully installed
                // returns null.
                return prev.Need.Count > 0 && IsStaged(prev) ? prev : null;
            }
            catch { return null; }
        }

        // Сброшенный файл — догонять с начала, это не докачка.
        public class Rejected : InvalidOperationException
        {
            /// <summary>
            /// Thrown by CopyChecked when staged bytes no longer match the manifest. ApplyHelper
            /// turns it into HelperRejected, and ApplyNow then discards the whole stage so the
            /// download starts over.
            /// </summary>
            public Rejected(string m) : base(m) { }
        }

        /// <summary>
        /// Deletes every staged version; errors are ignored.
        /// </summary>
        public static void Drop()
        {
            try { Install.RemoveTree(StageRoot); } catch { }
        }

        // Помощник: выпуск не трогается, пока его не прочитали.
        public static int ApplyHelper(string stageDir)
        {
            // Runs in the elevated copy started by ApplyElevated; its return value becomes that
            // process's exit code.
            try
            {
                // Leftovers of a previous install are removed before anything new is written.
                Cleanup();
                UpdInfo info;
                try
                {
                    // The release is read from the stage folder's own signed.json and verified
                    // here, not taken from the process that requested elevation.
                    info = ParseSigned(File.ReadAllText(
                        Path.Combine(stageDir, "signed.json"), Encoding.UTF8));
                }
                catch { return HelperBadSig; }

                if (Compare(info.Version, App.Version) <= 0) return HelperNotNewer;
                FillNeed(info);
                // Nothing differs from what is installed, so this is reported as already
                // installed.
                if (info.Need.Count == 0) return HelperNotNewer;
                Apply(info, stageDir);
                // Rejected is caught before the general handler because it is also an
                // InvalidOperationException. Access and I/O errors usually mean files are in use
                // and map to HelperBusy.
                return HelperOk;
            }
            catch (Rejected) { return HelperRejected; }
            catch (UnauthorizedAccessException) { return HelperBusy; }
            catch (IOException) { return HelperBusy; }
            catch { return 1; }
        }

        // Запуск своей же копии с повышением прав.
        // Без этого файлы в Program Files не заменить: отказано доступу.
        public static int ApplyElevated(UpdInfo info)
        {
            // The stage folder is quoted because it may contain spaces.
            var psi = new ProcessStartInfo(
                Path.Combine(InstallDir, "CALVOTOR app.exe"),
                "--apply-update \"" + StageDir(info) + "\"")
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = InstallDir,
            };
            // Verb "runas" takes effect only with UseShellExecute and makes Windows ask for
            // elevation. Declining that prompt surfaces as Win32Exception and becomes
            // HelperDenied.
            try
            {
                using var p = Process.Start(psi);
                // Blocks until the helper finishes, so callers run this on a background task.
                p.WaitForExit();
                return p.ExitCode;
            }
            catch (System.ComponentModel.Win32Exception) { return HelperDenied; }
        }

        /// <summary>
        /// Unknown codes, including the generic 1, fall through to a message that shows the number.
        /// </summary>
        public static string HelperText(int code) => code switch
        {
            HelperDenied   => "Windows не дала разрешения — без него файлы в Program Files не заменить",
            HelperBadSig   => "подпись обновления не сошлась",
            HelperNotNewer => "эта версия уже установлена",
            HelperRejected => "скачанный файл изменён после проверки — обновление отклонено, скачаю заново",
            HelperBusy     => "файлы программы заняты или нет доступа",
            _              => "не получилось (код " + code + ")",
        };

        /// <summary>
        /// Lowercase two-digit hex, matching the lowercased manifest hashes so they can be compared
        /// as plain strings.
        /// </summary>
        static string Hex(byte[] h) => string.Concat(h.Select(x => x.ToString("x2")));

        static string HashOf(string file)
        {
            using var sha = SHA256.Create();
            using var fs = File.OpenRead(file);
            return Hex(sha.ComputeHash(fs));
        }

        // По одному файлу: старый в .old, новый на место. Из .old программа
        // управляется, пока не перезапустится. При сбое — назад с обоих сторон.
        public static void Apply(UpdInfo info, string stageDir = null)
        {
            // ApplyHelper passes the folder named on its command line; in-process callers use the
            // folder derived from the version.
            string stage = stageDir ?? StageDir(info);
            if (!File.Exists(Path.Combine(stage, "ready")))
                throw new InvalidOperationException("обновление скачано не полностью");

            string pend = Path.Combine(InstallDir, ".pending");
            // A leftover .pending folder from an interrupted run is cleared first.
            Install.RemoveTree(pend);

            // Replaced files in order, each with where its previous copy was moved (null when the
            // file is new), for rollback.
            var done = new List<(string live, string old)>();
            try
            {
                // Every needed file is verified and copied under the install folder before any
                // live file is touched, so a bad staged file aborts with nothing replaced.
                foreach (var f in info.Need)
                    CopyChecked(Path.Combine(stage, f.Path), Path.Combine(pend, f.Path), f);

                foreach (var f in info.Need)
                {
                    string src = Path.Combine(pend, f.Path);
                    string live = Path.Combine(InstallDir, f.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(live));
                    string old = null;
                    if (File.Exists(live))
                    {
                        old = live + ".old";
                        // Файл от прежнего обновления мог быть ещё занят —
                        // тогда под новым именем.
                        if (File.Exists(old)) { try { File.Delete(old); } catch { old = live + "." + DateTime.Now.Ticks + ".old"; } }
                        File.Move(live, old);
                    }
                    // If the new file cannot be moved in, the old one is moved back before
                    // rethrowing, and the file is not added to done.
                    try { File.Move(src, live); }
                    catch
                    {
                        if (old != null) File.Move(old, live);
                        throw;
                    }
                    done.Add((live, old));
                }
            }
            catch
            {
                // Undoes replacements newest first: the new file is deleted and its .old copy is
                // restored. A file that did not exist before is just deleted. Errors are ignored
                // so one stuck file does not stop the rest.
                for (int i = done.Count - 1; i >= 0; i--)
                {
                    try { File.Delete(done[i].live); if (done[i].old != null) File.Move(done[i].old, done[i].live); } catch { }
                }
                throw;
            }
            finally { try { Install.RemoveTree(pend); } catch { } }

            // The record lists every file of the release, not only the changed ones, so the next
            // FillNeed diffs against the complete new set.
            var arr = info.Files.Select(f => Json.D("p", f.Path, "h", f.Hash, "s", f.Size)).ToList();
            // The record and the version are written only after every file is in place; on failure
            // the old record still describes the restored files.
            File.WriteAllText(FilesJson, Json.Stringify(Json.D("version", info.Version, "files", arr)),
                new UTF8Encoding(false));
            Install.SetVersion(info.Version);
        }

        // На место — только то, что проверилось. На диск уходят те же байты,
        // по которым считался хеш.
        static void CopyChecked(string src, string dst, UpdFile f)
        {
            // Reads with FileShare.Read so the source cannot be written while it is read, and
            // writes and hashes the same buffer, so the bytes checked are the bytes installed.
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            var buf = new byte[65536];
            long got = 0;
            using var sha = SHA256.Create();
            using var fs = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var outFs = File.Create(dst);
            int n;
            while ((n = fs.Read(buf, 0, buf.Length)) > 0)
            {
                got += n;
                // Stops early when the file is longer than declared. For example, Size 100 and a
                // first read of 65536 bytes throws at once.
                if (got > f.Size) throw new Rejected($"файл {f.Path} изменён после скачивания");
                outFs.Write(buf, 0, n);
                sha.TransformBlock(buf, 0, n, null, 0);
            }
            sha.TransformFinalBlock(buf, 0, 0);
            // The destination is left half-written on failure, but Apply's finally removes the
            // whole .pending folder.
            if (got != f.Size || Hex(sha.Hash) != f.Hash)
                throw new Rejected($"файл {f.Path} изменён после скачивания");
        }

        // Убирает остатки прошлых установок: временные папки и файлы .old.
        public static void Cleanup()
        {
            // Runs only in a folder that holds files.json, so it never sweeps *.old files from an
            // arbitrary directory.
            if (!Directory.Exists(InstallDir) || !File.Exists(FilesJson)) return;
            foreach (var d in new[] { ".update", ".pending" })
                try { Install.RemoveTree(Path.Combine(InstallDir, d)); } catch { }
            try
            {
                // Each .old file is deleted on its own; files still in use stay until a later run.
                foreach (var f in Directory.EnumerateFiles(InstallDir, "*.old", SearchOption.AllDirectories))
                    try { File.Delete(f); } catch { }
            }
            catch { }
        }

        public static void Relaunch(bool hidden)
        {
            // The new process gets this process's id, plus "--hidden" when asked.
            string args = "--after-update " + Process.GetCurrentProcess().Id
                        + (hidden ? " --hidden" : "");
            // Without the shell the new process starts with this process's rights, not elevated.
            Process.Start(new ProcessStartInfo(
                Path.Combine(InstallDir, "CALVOTOR app.exe"), args)
            { UseShellExecute = false, WorkingDirectory = InstallDir });
        }

        #endregion
    }

    //----------------------------------------------------------------

    // Ход обновления. UI читает эти поля, ничего не запуская сам.
    public class UpdateFlow
    {
        /// <summary>
        /// Gives access to the VPN engine, the persisted data and the connect and disconnect calls.
        /// </summary>
        readonly Controller C;
        /// <summary>
        /// Progress counters written from the download thread and read by the UI when Changed
        /// fires.
        /// </summary>
        public long Done, Total;
        public DateTime CheckedAt;
        public UpdInfo Info { get; private set; }
        /// <summary>
        /// Raised on every phase change and on throttled progress, and can be raised on a
        /// background thread during downloads.
        /// </summary>
        public event Action Changed;

        // idle · checking · latest · downloading · ready · applying · error
        public string Phase { get; private set; } = "idle";
        /// <summary>
        /// Last error message; it is reset at the start of each Run.
        /// </summary>
        public string Error = "";

        public UpdateFlow(Controller c)
        {
            C = c;
            // Replaces the global Updater.Paths. While the engine is "on" and reports ports,
            // attempts go through its local HTTP proxy, then direct, then the proxy again;
            // otherwise there are two direct attempts.
            Updater.Paths = () =>
            {
                var p = C.Engine.Ports;
                if (C.Engine.Status != "on" || p == null)
                    return new IWebProxy[2];
                return new IWebProxy[]
                {
                    new WebProxy("127.0.0.1", p.Http), null,
                    new WebProxy("127.0.0.1", p.Http),
                };
            };
        }

        void Set(string phase) { Phase = phase; Changed?.Invoke(); }

        public async System.Threading.Tasks.Task Run(bool manual)
        {
            // Nothing starts if updating is off, a run is in progress, or an install has begun.
            if (!Updater.Enabled || busy || Phase == "applying") return;
            busy = true; Error = "";
            try
            {
                // Обычная проверка не затирает «готово» своим «идёт». Вручную — затирает.
                if (manual || Phase != "ready") Set("checking");
                var info = await System.Threading.Tasks.Task.Run(Updater.Check);
                CheckedAt = DateTime.Now;
                // An install begun during the check owns the phase and the stage.
                if (Phase == "applying") return;
                // need: the release is newer than the built-in App.Version and some file differs.
                // It is offered only when manual, critical, or this device's bucket falls within
                // the rollout percentage.
                bool need = Updater.Compare(info.Version, App.Version) > 0 && info.Need.Count > 0;
                bool newer = need && (manual || info.Critical
                    || Updater.Bucket() < info.Rollout);
                if (!newer)
                {
                    Info = null;
                    // Staged files are discarded only when nothing is needed; a release held back
                    // by the rollout keeps its stage for later.
                    if (!need) { C.Data.UpdateReady = null; Updater.Drop(); C.Store.Save(false); }
                    Set("latest");
                    return;
                }
                Info = info;

                // Already fully downloaded, so the phase becomes ready without another download.
                if (Updater.IsStaged(info)) { C.Data.UpdateReady = info.Version; C.Store.Save(false); Set("ready"); return; }

                Done = 0; Total = info.NeedBytes;
                Set("downloading");
                await System.Threading.Tasks.Task.Run(() => Updater.Stage(info,
                    (d, t) => { Done = d; Total = t;
                        // UI updates are throttled to one per 120 ms, with a final one when done
                        // reaches total, so large downloads do not flood the Changed handlers.
                        if ((DateTime.Now - lastTick).TotalMilliseconds > 120 || d >= t)
                        { lastTick = DateTime.Now; Changed?.Invoke(); } }));
                C.Data.UpdateReady = info.Version; C.Store.Save(false);
                Set("ready");
            }
            catch (Exception e)
            { Error = e.Message; Log("обновление: " + e.Message);
              // A failed check still ends in "ready" when the previously chosen release is fully
              // staged, so a network error does not hide a download that is already finished.
              if (Phase != "applying") Set(Info != null && Updater.IsStaged(Info) ? "ready" : "error"); }
            finally { busy = false; }
        }

        /// <summary>
        /// Guards against overlapping Run calls; it is cleared in finally whatever the outcome.
        /// </summary>
        bool busy;
        DateTime lastTick = DateTime.MinValue;

        // Ставит и перезапускает. false — не вышло, всё без изменений.
        public async System.Threading.Tasks.Task<bool> ApplyNow(bool hidden)
        {
            // Only a fully staged release can be installed.
            if (Info == null || Phase != "ready") return false;
            var info = Info; Set("applying");
            // Any status other than "off" counts as connected, and the connection is restored
            // after a failure or, through Finish, after restart.
            bool wasOn = C.Engine.Status != "off";
            try
            {
                if (wasOn) await C.Disconnect();
                if (Updater.CanApplyHere)
                    // От имени обычного пользователя.
                    await System.Threading.Tasks.Task.Run(() => Updater.Apply(info));
                else
                {
                    // В Program Files без прав не пишется: отдаём скачанное
                    // копии с запросом подтверждения.
                    int code = await System.Threading.Tasks.Task.Run(() => Updater.ApplyElevated(info));
                    // Подпись перепроверил помощник, а не мы — его слово и берём.
                    if (code == Updater.HelperRejected)
                        throw new Updater.Rejected(Updater.HelperText(code));
                    // Any other nonzero exit code becomes an ordinary failure that keeps the stage
                    // for another try.
                    if (code != Updater.HelperOk)
                        throw new InvalidOperationException(Updater.HelperText(code));
                }
            }
            catch (Exception e)
            {
                Error = "не получилось: " + e.Message;
                Log("обновление не встало: " + e);
                // Скачанный файл изменён — скачанное выбросить целиком: иначе кнопка
                // «Установить» повторит ровно то же и так же тихо упадёт.
                if (e is Updater.Rejected) { Updater.Drop(); Info = null; C.Data.UpdateReady = null; C.Store.Save(false); Set("error"); }
                else Set("ready");
                // Reconnect failures are ignored so they do not hide the update error.
                if (wasOn) try { await C.Connect(); } catch { }
                return false;
            }

            // The stage is deleted only after a successful install, then the resume data is saved
            // and the process restarts.
            Updater.Drop();
            Finish(C, info, wasOn);
            App.RestartForUpdate(hidden);
            return true;
        }

        // После замены — запись, чтобы новый процесс показал заметки и сам вернул VPN.
        public static void Finish(Controller c, UpdInfo info, bool resume)
        {
            // UpdatedFrom is the built-in version App.Version, the version running before the swap.
            c.Data.UpdateReady = null;
            c.Data.UpdatedFrom = App.Version;
            c.Data.UpdateNotes = info.Notes;
            c.Data.ResumeAfterUpdate = resume;
            c.Store.Save(true);
        }

        /// <summary>
        /// Appends a timestamped line to app.log; write errors are ignored so logging never breaks
        /// the update flow.
        /// </summary>
        public static void Log(string text)
        {
            try { File.AppendAllText(Path.Combine(Store.LogDir, "app.log"),
                DateTime.Now + "  " + text + Environment.NewLine); }
            catch { }
        }
    }

    // База экранов: нужна только изменения свойств.
    public abstract class Vm : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Raised only when Set changes a value, or explicitly through Raise.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void Set<T>(ref T field, T value,
            [System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            // Uses object.Equals, so setting the same value again raises nothing. CallerMemberName
            // fills in the calling property's name.
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// For properties whose value is computed rather than stored, so they have no field to pass
        /// to Set.
        /// </summary>
        protected void Raise(string name) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
