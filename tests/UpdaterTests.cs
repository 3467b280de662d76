/*
 * Tests Updater against a real HTTP server on the loopback address, which serves files from its
 * own temporary folder. xUnit builds a new UpdaterTests per test, so each test gets a fresh server
 * and an empty local folder, and both are deleted on Dispose. Helpers build manifest entries with
 * byte size and lowercase hex SHA-256, and zip archives in the server root whose entries hold
 * their own names as text. The tests pin down manifest parsing, signature checking, change
 * detection, hash-checked download, zip install, self-update and the version record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace CaldeVia.Tests
{
    /// <summary>The update server: a temp folder served over HTTP on 127.0.0.1.</summary>
    public sealed class Server : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps concurrent server instances from sharing a folder.
        /// </summary>
        public readonly string Root = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), "updater-server-" + Guid.NewGuid().ToString("N"))).FullName;
        public readonly string Url;
        private readonly HttpListener listener = new HttpListener();

        public Server()
        {
            // Binding port 0 makes the OS pick a free port; the probe is stopped so HttpListener
            // can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            // A background thread does not keep the test process alive if the listener is never
            // closed.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                // GetContext throws once Dispose closes the listener, which ends this loop.
                try { c = listener.GetContext(); } catch { return; }
                // Unescaping maps %20 back to a space, so "sub dir" requests find their folder.
                // Trimming the leading slash keeps Path.Combine from treating the path as rooted.
                var file = Path.Combine(Root, Uri.UnescapeDataString(c.Request.Url.AbsolutePath).TrimStart('/'));
                if (File.Exists(file))
                {
                    var bytes = File.ReadAllBytes(file);
                    c.Response.ContentLength64 = bytes.Length;
                    c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else c.Response.StatusCode = 404;
                // Close sends the response, whether it is the file or an empty 404.
                c.Response.Close();
            }
        }

        /// <summary>
        /// Creates any missing parent folders, then writes the text as UTF-8 without a byte order
        /// mark.
        /// </summary>
        public void Put(string rel, string text)
        {
            var path = Path.Combine(Root, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public void Dispose()
        {
            // The listener is closed first so the serving thread stops before its folder is
            // deleted.
            listener.Close();
            Directory.Delete(Root, true);
        }
    }

    public sealed class UpdaterTests : IDisposable
    {
        private readonly Server server = new Server();
        private readonly string dir = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), "updater-folder-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(dir, true);
        }

        private static string Sha(byte[] data)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// Size counts UTF-8 bytes, the same bytes File.WriteAllText produces, so "abc" gives Size
        /// 3 and matches a file written with that text.
        /// </summary>
        private static UpdateFile Entry(string path, string content)
        {
            var data = Encoding.UTF8.GetBytes(content);
            return new UpdateFile { Path = path, Size = data.Length, Sha256 = Sha(data) };
        }

        private string Zip(string name, params string[] entries)
        {
            var path = Path.Combine(server.Root, name);
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var e in entries)
                    using (var w = new StreamWriter(zip.CreateEntry(e).Open())) w.Write(e);
            // Returns the hash of the whole archive file, the form the install call expects.
            return Sha(File.ReadAllBytes(path));
        }

        [Fact]
        public void FetchReadsTheManifest()
        {
            // The files array also holds 7 and "x"; the test expects only the object entry to
            // survive, with size read as a long.
            server.Put("manifest.txt", "{\"version\":\"1.2\",\"base\":\"http://h/f\",\"zip\":\"http://h/c.zip\"," +
                "\"zip_sha256\":\"ab\",\"files\":[{\"path\":\"a.txt\",\"size\":3,\"sha256\":\"cd\"},7,\"x\"]}");
            var m = Updater.Fetch(server.Url + "manifest.txt");
            Assert.Equal(new[] { "1.2", "http://h/f", "http://h/c.zip", "ab" },
                new[] { m.Version, m.BaseUrl, m.ZipUrl, m.ZipSha256 });
            var f = Assert.Single(m.Files);
            Assert.Equal(new object[] { "a.txt", 3L, "cd" }, new object[] { f.Path, f.Size, f.Sha256 });

            // A manifest without a files array must be rejected as InvalidDataException.
            server.Put("manifest.txt", "{\"version\":\"1.2\"}");
            Assert.Throws<InvalidDataException>(() => Updater.Fetch(server.Url + "manifest.txt"));
        }

        [Fact]
        public void FetchSignedChecksTheSignature()
        {
            using (var rsa = new RSACryptoServiceProvider(1024))
            {
                var data = Encoding.UTF8.GetBytes("{\"version\":\"2\",\"files\":[]}");
                // The exact signed bytes are written, so the served body matches the signature.
                File.WriteAllBytes(Path.Combine(server.Root, "manifest.txt"), data);
                server.Put("manifest.sig", Convert.ToBase64String(
                    rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
                var key = rsa.ToXmlString(false);
                Assert.Equal("2", Updater.FetchSigned(server.Url + "manifest.txt", key).Version);

                // Changing the manifest without re-signing must fail, and so must a signature that
                // is not base64; both surface as CryptographicException.
                server.Put("manifest.txt", "{\"version\":\"3\",\"files\":[]}");
                Assert.Throws<CryptographicException>(() => Updater.FetchSigned(server.Url + "manifest.txt", key));
                server.Put("manifest.sig", "no es base64!");
                Assert.Throws<CryptographicException>(() => Updater.FetchSigned(server.Url + "manifest.txt", key));
            }
        }

        [Fact]
        public void ComputeNeedsListsMissingResizedAndChangedFiles()
        {
            // ok.txt matches; gone.txt is missing; size.txt has 4 bytes against 3; hash.txt has
            // the same 3 bytes of length but different content.
            var m = new UpdateManifest { Files = {
                Entry("ok.txt", "same"), Entry("gone.txt", "x"), Entry("size.txt", "abc"), Entry("hash.txt", "abc") } };
            File.WriteAllText(Path.Combine(dir, "ok.txt"), "same");
            File.WriteAllText(Path.Combine(dir, "size.txt"), "abcd");
            File.WriteAllText(Path.Combine(dir, "hash.txt"), "xyz");
            // Backdating every file by an hour puts them before the trust time used in the second
            // call.
            foreach (var f in Directory.GetFiles(dir)) File.SetLastWriteTimeUtc(f, DateTime.UtcNow.AddHours(-1));
            var seen = new List<string>();

            var needs = Updater.ComputeNeeds(dir, m, (i, n) => seen.Add(i + "/" + n));
            Assert.Equal(new[] { "gone.txt", "size.txt", "hash.txt" }, needs.Select(f => f.Path));
            // Four entries produce a single progress report of "4/4".
            Assert.Equal(new[] { "4/4" }, seen);

            // Files last written before the trust time are not hashed, so same-size hash.txt now
            // passes while the size mismatch is still caught.
            needs = Updater.ComputeNeeds(dir, m, null, DateTime.UtcNow);
            Assert.Equal(new[] { "gone.txt", "size.txt" }, needs.Select(f => f.Path));
        }

        [Fact]
        public void DownloadOneChecksTheHashBeforeReplacing()
        {
            // A space in the path exercises URL escaping and creation of the local subfolder.
            server.Put("files/sub dir/b.txt", "new");
            Updater.DownloadOne(server.Url + "files", dir, Entry("sub dir/b.txt", "new"), null);
            var local = Path.Combine(dir, "sub dir", "b.txt");
            Assert.Equal("new", File.ReadAllText(local));

            // A download whose hash differs must throw, keep the existing file, and leave no
            // ".part" file behind.
            File.WriteAllText(local, "old");
            Assert.Throws<InvalidDataException>(() =>
                Updater.DownloadOne(server.Url + "files", dir, Entry("sub dir/b.txt", "other"), null));
            Assert.Equal("old", File.ReadAllText(local));
            Assert.False(File.Exists(local + ".part"));
        }

        [Fact]
        public void InstallFromZipStripsTheSharedFolderAndSkipsTheLauncher()
        {
            // All entries share "client/", which the test expects to be stripped, and one is the
            // launcher, which must not be extracted.
            var sha = Zip("c.zip", "client/a.txt", "client/sub/b.txt", "client/" + Updater.LauncherName);
            // A mismatching archive hash must throw before anything is written, so the folder
            // stays empty.
            Assert.Throws<InvalidDataException>(() =>
                Updater.InstallFromZip(server.Url + "c.zip", dir, new string('0', 64), null));
            Assert.Empty(Directory.GetFileSystemEntries(dir));

            Updater.InstallFromZip(server.Url + "c.zip", dir, sha, null);
            // The content equals the entry name, which proves sub/b.txt came from
            // "client/sub/b.txt".
            Assert.Equal("client/sub/b.txt", File.ReadAllText(Path.Combine(dir, "sub", "b.txt")));
            Assert.True(File.Exists(Path.Combine(dir, "a.txt")));
            Assert.False(File.Exists(Path.Combine(dir, Updater.LauncherName)));

            // This archive has no shared folder and an entry that climbs out with "../"; it must
            // be rejected, and nothing written above the folder.
            var evil = Zip("evil.zip", "a.txt", "../x");
            Assert.Throws<InvalidDataException>(() => Updater.InstallFromZip(server.Url + "evil.zip", dir, evil, null));
            Assert.False(File.Exists(Path.Combine(dir, "..", "x")));
        }

        [Fact]
        public void NeedsSelfUpdateOnlyForAChangedLauncherInTheFolder()
        {
            var exe = Path.Combine(dir, Updater.LauncherName);
            var m   = new UpdateManifest { Files = { Entry(Updater.LauncherName, "new") } };
            File.WriteAllText(exe, "old");
            // Self-update is needed only when the exe lies in the updated folder and its content
            // differs from the launcher's entry.
            Assert.True(Updater.NeedsSelfUpdate(dir, exe, m));
            Assert.False(Updater.NeedsSelfUpdate(Path.Combine(dir, "other"), exe, m));
            File.WriteAllText(exe, "new");
            Assert.False(Updater.NeedsSelfUpdate(dir, exe, m));
        }

        [Fact]
        public void ReplaceSelfMovesTheNewExeOverTheOld()
        {
            // A space and a percent sign in the folder name test how the path is passed to the
            // replacement step.
            var exe   = Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "app 100%")).FullName, "app.exe");
            var fresh = exe + ".new";
            var bat   = Path.Combine(Path.GetTempPath(), "veltalio_selfupdate.bat");
            File.WriteAllText(exe, "old");
            File.WriteAllText(fresh, "new");
            Updater.ReplaceSelf(fresh, exe);
            // Replacement finishes after the call returns, so this polls for up to 100 × 100 ms =
            // 10 s for the new file and the temp script to disappear.
            for (int i = 0; i < 100 && (File.Exists(fresh) || File.Exists(bat)); i++) Thread.Sleep(100);
            Assert.Equal("new", File.ReadAllText(exe));
            Assert.False(File.Exists(fresh));
            Assert.False(File.Exists(bat));
        }

        [Fact]
        public void WriteVersionIsReadBack()
        {
            Assert.False(Updater.TryReadLocalVersion(dir, out _, out _));
            Updater.WriteVersion(dir, "1.5", "test");
            Assert.True(Updater.TryReadLocalVersion(dir, out var version, out var updated));
            Assert.Equal("1.5", version);
            // The update time reads back as local time, so it is compared with DateTime.Now.
            Assert.InRange(updated, DateTime.Now.AddMinutes(-1), DateTime.Now);
            // A corrupt version.json must make the read return false rather than throw.
            File.WriteAllText(Path.Combine(dir, "version.json"), "{no json");
            Assert.False(Updater.TryReadLocalVersion(dir, out _, out _));
        }
    }
}
