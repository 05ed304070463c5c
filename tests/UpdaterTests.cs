/*
 * Tests of updating: a release list with a signature that does not verify is refused by UpdateFlow, Stage fetches
 * the needed files by hash and checks them, Apply swaps them in with .old copies and rolls back,
 * and versions compare as numbers. UpdateServer is the local release server that every test
 * reaching Updater talks to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace System.Runtime.CompilerServices
{
    /// <summary>The C# compiler's marker for a module initializer; net48 does not define it.</summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace BrasaVel.Tests
{
    /// <summary>
    /// The release server on 127.0.0.1. Updater reads AV_UPDATE_URL once per process, so the
    /// module initializer starts the server and points the variable at it before any test runs,
    /// whichever test class reaches Updater first; it also runs TestBase's static constructor
    /// first, for the same reason (StageRoot follows AV_USERDATA). Files maps a request path to
    /// its body; null is a 404. Asked records the paths requested.
    /// </summary>
    static class UpdateServer
    {
        public static Func<string, byte[]> Files = p => null;
        public static readonly List<string> Asked = new List<string>();

        [ModuleInitializer]
        internal static void Start()
        {
            // TestBase points AV_USERDATA at the test folder, which Updater.StageRoot reads too
            RuntimeHelpers.RunClassConstructor(typeof(TestBase).TypeHandle);
            var http = new LocalHttp(p =>
            {
                lock (Asked) Asked.Add(p);
                var body = Files(p);
                return body == null ? (404, null, "") : (200, null, body);
            });
            Environment.SetEnvironmentVariable("AV_UPDATE_URL", http.Url + "/");
        }

        public static byte[] Gz(byte[] data)
        {
            var ms = new MemoryStream();
            using (var gz = new GZipStream(ms, CompressionMode.Compress)) gz.Write(data, 0, data.Length);
            return ms.ToArray();
        }

        public static string Sha(byte[] data)
        {
            using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(data).Select(x => x.ToString("x2")));
        }

        /// <summary>
        /// A release envelope as the server publishes it, with a signature of the release key's
        /// size that no key made.
        /// </summary>
        public static string JunkSigned(string manifest)
        {
            return Json.Stringify(Json.D("manifest", manifest, "sig", Convert.ToBase64String(new byte[384])));
        }
    }

    public class UpdaterTests : TestBase
    {
        static string FilesJson => Path.Combine(Updater.InstallDir, "files.json");

        static UpdFile F(string path, byte[] data) =>
            new UpdFile { Path = path, Hash = UpdateServer.Sha(data), Size = data.Length, Gz = UpdateServer.Gz(data).Length };

        /// <summary>Serves each file's gzip at f/&lt;hash&gt;.gz, as the release server lays them out.</summary>
        static void Serve(params byte[][] files)
        {
            var byUrl = files.ToDictionary(d => "/f/" + UpdateServer.Sha(d) + ".gz", UpdateServer.Gz);
            UpdateServer.Files = p => byUrl.TryGetValue(p, out var b) ? b : null;
        }

        [Fact]
        public void VersionsCompareAsNumbers()
        {
            Assert.True(Updater.Compare("1.40.9", "1.40.10") < 0);
            Assert.Equal(0, Updater.Compare("1.2", "1.2.0"));
        }

        [Fact]
        public async System.Threading.Tasks.Task ReleaseWithABadSignatureIsRefused()
        {
            var exe = Encoding.UTF8.GetBytes("new build");
            string manifest = Json.Stringify(Json.D("app", "CALVOTOR app", "version", "9.0.0",
                "files", Json.L(Json.D("p", "CALVOTOR app.exe", "h", UpdateServer.Sha(exe), "s", exe.Length))));
            string signed = UpdateServer.JunkSigned(manifest);
            Serve(exe);
            var files = UpdateServer.Files;
            UpdateServer.Files = p => p.StartsWith("/latest.json") ? Encoding.UTF8.GetBytes(signed) : files(p);
            File.WriteAllText(FilesJson, "{\"version\":\"2.3.1\",\"files\":[]}");
            try
            {
                var c = new Controller();
                var flow = new UpdateFlow(c);
                Updater.Paths = () => new IWebProxy[1];   // one attempt: the refusal does not depend on the path
                await flow.Run(true);

                Assert.Equal("error", flow.Phase);
                Assert.Equal("подпись обновления не сошлась", flow.Error);
                Assert.Null(c.Data.UpdateReady);
                Assert.False(Directory.Exists(Path.Combine(Updater.StageRoot, "9.0.0")));
            }
            finally { File.Delete(FilesJson); }
        }

        [Fact]
        public void StageFetchesNeededFilesByHash()
        {
            byte[] a = Encoding.UTF8.GetBytes("main program"), b = Encoding.UTF8.GetBytes(new string('x', 100000));
            var info = new UpdInfo { Version = "9.0.0", Raw = "manifest", Signed = "envelope" };
            info.Files.AddRange(new[] { F("CALVOTOR app.exe", a), F("core/xray.exe", b) });
            info.Need.AddRange(info.Files);
            Serve(a, b);
            Updater.Paths = () => new IWebProxy[1];
            lock (UpdateServer.Asked) UpdateServer.Asked.Clear();
            long done = -1, total = -1;

            Updater.Stage(info, (d, t) => { done = d; total = t; });

            string dir = Path.Combine(Updater.StageRoot, "9.0.0");
            Assert.Equal(a, File.ReadAllBytes(Path.Combine(dir, "CALVOTOR app.exe")));
            Assert.Equal(b, File.ReadAllBytes(Path.Combine(dir, "core", "xray.exe")));
            Assert.Equal("envelope", File.ReadAllText(Path.Combine(dir, "signed.json")));
            Assert.True(Updater.IsStaged(info));
            Assert.Equal(info.NeedBytes, total);
            Assert.Equal(total, done);
            Assert.Equal(info.Files.Select(f => "/f/" + f.Hash + ".gz"), UpdateServer.Asked);
        }

        [Fact]
        public void StageRefusesCorruptedFile()
        {
            var good = Encoding.UTF8.GetBytes("main program");
            Updater.Paths = () => new IWebProxy[1];
            string dir = Path.Combine(Updater.StageRoot, "9.0.0");
            var info = new UpdInfo { Version = "9.0.0", Raw = "manifest", Signed = "envelope" };
            info.Files.Add(F("CALVOTOR app.exe", good));
            info.Need.AddRange(info.Files);

            // same size, other bytes: the hash does not match
            var bad = Encoding.UTF8.GetBytes("main PROGRAM");
            UpdateServer.Files = p => UpdateServer.Gz(bad);
            var e = Assert.Throws<InvalidOperationException>(() => Updater.Stage(info, (d, t) => { }));
            Assert.Contains("пришёл испорченным", e.Message);
            Assert.False(File.Exists(Path.Combine(dir, "CALVOTOR app.exe")));
            Assert.False(File.Exists(Path.Combine(dir, "ready")));

            // longer than declared: stopped before it is all written
            UpdateServer.Files = p => UpdateServer.Gz(good.Concat(good).ToArray());
            e = Assert.Throws<InvalidOperationException>(() => Updater.Stage(info, (d, t) => { }));
            Assert.Contains("больше заявленного", e.Message);
            Assert.False(Updater.IsStaged(info));
        }

        /// <summary>Writes a file under root, making its folders.</summary>
        static void Put(string root, string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, path)));
            File.WriteAllText(Path.Combine(root, path), text);
        }

        static UpdFile F(string path, string text) => F(path, Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// A scratch folder inside the install folder: the release's files in these tests live
        /// there, and it goes away with files.json afterwards.
        /// </summary>
        static string Scratch()
        {
            string rel = "upd-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Directory.CreateDirectory(Path.Combine(Updater.InstallDir, rel));
            return rel;
        }

        static void Drop(string rel)
        {
            Directory.Delete(Path.Combine(Updater.InstallDir, rel), true);
            File.Delete(FilesJson);
        }

        [Fact]
        public void ApplySwapsFilesInKeepingOldCopies()
        {
            string rel = Scratch(), stage = Path.Combine(Store.Dir, "stage"), live = Path.Combine(Updater.InstallDir, rel);
            try
            {
                Put(Updater.InstallDir, rel + "/a.txt", "old a");
                Put(Updater.InstallDir, rel + "/same.txt", "same");
                File.WriteAllText(FilesJson, Json.Stringify(Json.D("version", "2.3.1", "files", Json.L(
                    Json.D("p", rel + "/a.txt", "h", F("", "old a").Hash), Json.D("p", rel + "/same.txt", "h", F("", "same").Hash)))));
                Put(stage, rel + "/a.txt", "new a");
                Put(stage, rel + "/sub/c.txt", "new c");
                File.WriteAllText(Path.Combine(stage, "ready"), "manifest");
                var info = new UpdInfo { Version = "9.0.0" };
                info.Files.AddRange(new[] { F(rel + "/a.txt", "new a"), F(rel + "/sub/c.txt", "new c"), F(rel + "/same.txt", "same") });

                Updater.FillNeed(info);
                Assert.Equal(new[] { rel + "/a.txt", rel + "/sub/c.txt" }, info.Need.Select(f => f.Path));
                Updater.Apply(info, stage);

                Assert.Equal("new a", File.ReadAllText(Path.Combine(live, "a.txt")));
                Assert.Equal("old a", File.ReadAllText(Path.Combine(live, "a.txt.old")));
                Assert.Equal("new c", File.ReadAllText(Path.Combine(live, "sub", "c.txt")));
                Assert.False(Directory.Exists(Path.Combine(Updater.InstallDir, ".pending")));
                var rec = Json.Parse(File.ReadAllText(FilesJson));
                Assert.Equal("9.0.0", Json.Str(rec, "version"));
                Assert.Equal(info.Files.Select(f => f.Path + " " + f.Hash), Json.Arr(Json.Get(rec, "files")).Select(x => Json.Str(x, "p") + " " + Json.Str(x, "h")));
            }
            finally { Drop(rel); }
        }

        [Fact]
        public void ApplyRollsBackWhenAFileCannotBePlaced()
        {
            string rel = Scratch(), stage = Path.Combine(Store.Dir, "stage"), live = Path.Combine(Updater.InstallDir, rel);
            try
            {
                Put(Updater.InstallDir, rel + "/a.txt", "old a");
                Directory.CreateDirectory(Path.Combine(live, "d.txt"));   // a folder stands where the new file must go
                Put(stage, rel + "/a.txt", "new a");
                Put(stage, rel + "/d.txt", "new d");
                File.WriteAllText(Path.Combine(stage, "ready"), "manifest");
                var info = new UpdInfo { Version = "9.0.0" };
                info.Files.AddRange(new[] { F(rel + "/a.txt", "new a"), F(rel + "/d.txt", "new d") });
                info.Need.AddRange(info.Files);

                Assert.ThrowsAny<IOException>(() => Updater.Apply(info, stage));
                Assert.Equal("old a", File.ReadAllText(Path.Combine(live, "a.txt")));
                Assert.False(File.Exists(Path.Combine(live, "a.txt.old")));
                Assert.False(File.Exists(FilesJson));

                // a staged file changed after the download is refused before any live file is touched
                Put(stage, rel + "/a.txt", "NEW A");
                Assert.Throws<Updater.Rejected>(() => Updater.Apply(info, stage));
                Assert.Equal("old a", File.ReadAllText(Path.Combine(live, "a.txt")));

                // a stage without its ready marker is not installed at all
                File.Delete(Path.Combine(stage, "ready"));
                Assert.Contains("скачано не полностью", Assert.Throws<InvalidOperationException>(() => Updater.Apply(info, stage)).Message);
            }
            finally { Drop(rel); }
        }
    }
}
