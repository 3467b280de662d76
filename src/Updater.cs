/*
 * Keeps a local installation in step with a remote JSON manifest. The manifest is downloaded,
 * optionally checked against an RSA SHA-256 signature fetched from a sibling URL, and parsed into
 * an UpdateManifest. Listed files are compared on disk by size and SHA-256 to find which need
 * fetching. Those files are downloaded one at a time through a ".part" file that is hash-checked
 * before being moved into place; alternatively, a whole zip is hashed and extracted over the root.
 * Destination paths go through LocalPath, the launcher executable is swapped by a detached batch
 * script, and version.json records the installed version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace CaldeVia
{
    /// <summary>
    /// One manifest entry: a path relative to the install root using '/' separators, its expected
    /// byte length, and a hex SHA-256 that is compared case-insensitively everywhere.
    /// </summary>
    public sealed class UpdateFile
    {
        public string Path;
        public long   Size;
        public string Sha256;
    }

    /// <summary>
    /// Result of Parse, which fills the four string fields with Convert.ToString, so a missing or
    /// null JSON value becomes an empty string rather than null.
    /// </summary>
    public sealed class UpdateManifest
    {
        public string Version;
        public string BaseUrl;
        public string ZipUrl;
        public string ZipSha256;
        public List<UpdateFile> Files = new List<UpdateFile>();
    }

    public static class Updater
    {
        public const string LauncherName = "CaldeVia.exe";

        /// <summary>
        /// Appends "t=&lt;UTC ticks&gt;" so every request URL differs and caches are bypassed,
        /// using "&amp;" when the URL already has a query. For example, "h/manifest.txt?c=1"
        /// becomes "h/manifest.txt?c=1&amp;t=&lt;ticks&gt;". If Wait returns false after timeoutMs,
        /// TimeoutException is thrown. Download errors surface from task.Result wrapped in an
        /// AggregateException.
        /// </summary>
        public static UpdateManifest Fetch(string url, int timeoutMs = 25000)
        {
            var sep = url.Contains("?") ? "&" : "?";
            var uri = new Uri(url + sep + "t=" + DateTime.UtcNow.Ticks);
            using (var wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.UserAgent]  = "CaldeVia/1.0";
                wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                var task = wc.DownloadStringTaskAsync(uri);
                if (!task.Wait(timeoutMs))
                    throw new TimeoutException("El servidor de actualizaciones no respondio.");
                return Parse(task.Result);
            }
        }

        /// <summary>
        /// Fetches the manifest bytes and then its signature, using the same timeout and the same
        /// cache-busting suffix for each, which file: URLs do not get. Verification runs on the
        /// exact downloaded bytes before anything is parsed, so an unsigned or altered manifest
        /// never reaches Parse.
        /// </summary>
        public static UpdateManifest FetchSigned(string url, string publicKeyXml, int timeoutMs = 25000)
        {
            var localFile = url.StartsWith("file:", StringComparison.OrdinalIgnoreCase);
            var sep       = url.Contains("?") ? "&" : "?";
            var t         = localFile ? "" : (sep + "t=" + DateTime.UtcNow.Ticks);

            byte[] data; string sig;
            using (var wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.UserAgent]    = "CaldeVia/1.0";
                wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                var d = wc.DownloadDataTaskAsync(new Uri(url + t));
                if (!d.Wait(timeoutMs))
                    throw new TimeoutException("El servidor de actualizaciones no respondio.");
                data = d.Result;
                var s = wc.DownloadStringTaskAsync(new Uri(SignatureUrl(url) + t));
                if (!s.Wait(timeoutMs))
                    throw new TimeoutException("No se pudo descargar la firma del manifest.");
                sig = s.Result;
            }
            VerifySignature(data, sig, publicKeyXml);
            // The bytes are decoded as UTF-8 only after verification, so the text parsed is
            // exactly what was signed.
            return Parse(Encoding.UTF8.GetString(data));
        }

        /// <summary>
        /// Replaces the last case-insensitive "manifest.txt" with "manifest.sig" and keeps whatever
        /// follows it. For example, "h/a/manifest.txt?x=1" becomes "h/a/manifest.sig?x=1", while
        /// "h/m.json" becomes "h/m.json.sig".
        /// </summary>
        private static string SignatureUrl(string url)
        {
            var i = url.LastIndexOf("manifest.txt", StringComparison.OrdinalIgnoreCase);
            return i >= 0 ? (url.Substring(0, i) + "manifest.sig" + url.Substring(i + "manifest.txt".Length))
                          : (url + ".sig");
        }

        /// <summary>
        /// The signature is base64 text with surrounding whitespace trimmed. Malformed base64 and
        /// any exception raised inside VerifyData both end as CryptographicException. Exceptions
        /// from loading the key XML are not caught and propagate as thrown.
        /// </summary>
        private static void VerifySignature(byte[] data, string signatureBase64, string publicKeyXml)
        {
            byte[] sig;
            try { sig = Convert.FromBase64String(signatureBase64.Trim()); }
            catch { throw new CryptographicException("La firma del manifest esta corrupta."); }

            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(publicKeyXml);
                bool ok;
                // VerifyData hashes data with SHA-256 itself and checks a PKCS#1 v1.5 signature
                // against the public key loaded above.
                try { ok = rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1); }
                catch { ok = false; }
                if (!ok)
                    throw new CryptographicException("Manifest no firmado por Veltalio. Actualización rechazada.");
            }
        }

        private static UpdateManifest Parse(string json)
        {
            // MaxJsonLength is raised to 32 MiB of characters so that long file lists deserialize.
            var ser = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
            var raiz = ser.Deserialize<Dictionary<string, object>>(json);
            if (raiz == null) throw new InvalidDataException("Manifest vacio.");

            var m = new UpdateManifest
            {
                Version   = Convert.ToString(raiz.ContainsKey("version")     ? raiz["version"]     : ""),
                BaseUrl   = Convert.ToString(raiz.ContainsKey("base")        ? raiz["base"]        : ""),
                ZipUrl    = Convert.ToString(raiz.ContainsKey("zip")         ? raiz["zip"]         : ""),
                ZipSha256 = Convert.ToString(raiz.ContainsKey("zip_sha256")  ? raiz["zip_sha256"]  : "")
            };

            // A missing, null or non-list "files" value is rejected with the same message.
            if (!raiz.ContainsKey("files") || raiz["files"] == null)
                throw new InvalidDataException("El manifest no tiene lista de archivos.");

            var filesRaw = raiz["files"] as System.Collections.IList;
            if (filesRaw == null) throw new InvalidDataException("El manifest no tiene lista de archivos.");

            foreach (var f in filesRaw)
            {
                // Array elements that are not JSON objects are skipped. An object missing "path",
                // "size" or "sha256" throws KeyNotFoundException from the indexer.
                var d = f as Dictionary<string, object>;
                if (d == null) continue;
                m.Files.Add(new UpdateFile
                {
                    Path   = Convert.ToString(d["path"]),
                    Size   = Convert.ToInt64(d["size"]),
                    Sha256 = Convert.ToString(d["sha256"])
                });
            }
            return m;
        }

        /// <summary>
        /// Streams the file through SHA-256 and returns 64 lowercase hex characters, two per byte
        /// via "x2".
        /// </summary>
        public static string Hash(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
            {
                var h   = sha.ComputeHash(fs);
                var sb  = new StringBuilder(h.Length * 2);
                foreach (var b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// A file is kept only if it exists and its length equals Size. It is then kept without
        /// hashing when last written at or before trustBefore, otherwise only if its hash matches.
        /// A size mismatch forces a download even for old files. Progress fires on every 20th entry
        /// and on the last, so 45 files report at 20, 40 and 45. An empty list reports nothing and
        /// returns an empty list.
        /// </summary>
        public static List<UpdateFile> ComputeNeeds(string root, UpdateManifest m,
            Action<int, int> progress, DateTime? trustBefore = null)
        {
            var needs = new List<UpdateFile>();
            int i = 0;
            foreach (var f in m.Files)
            {
                i++;
                // LocalPath throws for entries that resolve outside root, which aborts the whole
                // scan.
                var local   = LocalPath(root, f.Path);
                bool ok     = File.Exists(local);
                if (ok)
                {
                    var info = new FileInfo(local);
                    if (info.Length != f.Size) ok = false;
                    else if (trustBefore != null && info.LastWriteTimeUtc <= trustBefore.Value) ok = true;
                    else if (!string.Equals(Hash(local), f.Sha256, StringComparison.OrdinalIgnoreCase)) ok = false;
                }
                if (!ok) needs.Add(f);
                if (progress != null && (i % 20 == 0 || i == m.Files.Count)) progress(i, m.Files.Count);
            }
            return needs;
        }

        /// <summary>
        /// Returns false with version null and updated MinValue when the file is missing, lacks
        /// "version", or reading throws. An "updated" value that cannot be parsed leaves updated at
        /// MinValue but still returns true.
        /// </summary>
        public static bool TryReadLocalVersion(string root, out string version, out DateTime updated)
        {
            version = null; updated = DateTime.MinValue;
            try
            {
                var file = Path.Combine(root, "version.json");
                if (!File.Exists(file)) return false;
                var ser = new JavaScriptSerializer();
                var raiz = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
                if (raiz == null || !raiz.ContainsKey("version")) return false;
                version = Convert.ToString(raiz["version"]);
                if (raiz.ContainsKey("updated")) DateTime.TryParse(Convert.ToString(raiz["updated"]), out updated);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Resolves root (or the current directory when root is empty) to a full path ending in a
        /// separator. The trailing separator stops "C:\app" from accepting "C:\app2\x". For
        /// example, "../x.dll" under "C:\app" resolves to "C:\x.dll", which fails the prefix check
        /// and throws. The returned value is the unnormalized combination, so a relative root
        /// yields a relative path.
        /// </summary>
        public static string LocalPath(string root, string relative)
        {
            var rel  = relative.Replace('/', Path.DirectorySeparatorChar);
            var dest = Path.Combine(root, rel);
            var baseDir = Path.GetFullPath(string.IsNullOrEmpty(root) ? "." : root);
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseDir += Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(Path.Combine(baseDir, rel));
            if (!full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Ruta fuera de la carpeta de instalacion: " + relative);
            return dest;
        }

        /// <summary>
        /// Escapes each segment but keeps the '/' separators, so "data/My File.pak" becomes
        /// "data/My%20File.pak".
        /// </summary>
        private static string EncodePath(string rel)
        {
            return string.Join("/", rel.Split('/').Select(Uri.EscapeDataString));
        }

        public static void DownloadOne(string baseUrl, string root, UpdateFile f, Action<long> onBytes)
        {
            DownloadTo(baseUrl, LocalPath(root, f.Path), f, onBytes);
        }

        /// <summary>
        /// Downloads to a uniquely named temp file. When the URL has no query and a hash is given,
        /// "?v=" plus the first 16 hash characters is appended, so a changed package gets a new
        /// URL. The hash check runs before extraction, and the temp file is deleted afterwards
        /// whether or not anything failed, with delete errors ignored.
        /// </summary>
        public static void InstallFromZip(string zipUrl, string root, string expectedSha256,
            Action<long, long> onProgress)
        {
            var tmp = Path.Combine(Path.GetTempPath(), "veltalio-client-" + Guid.NewGuid().ToString("N") + ".zip");
            try
            {
                var u = zipUrl;
                if (!u.Contains("?") && !string.IsNullOrEmpty(expectedSha256))
                    u = u + "?v=" + expectedSha256.Substring(0, Math.Min(16, expectedSha256.Length));

                using (var wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.UserAgent]    = "CaldeVia/1.0";
                    wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                    if (onProgress != null)
                        wc.DownloadProgressChanged += (s, e) => onProgress(e.BytesReceived,
                            e.TotalBytesToReceive);
                    // Wait has no timeout here; download errors arrive wrapped in an
                    // AggregateException.
                    wc.DownloadFileTaskAsync(new Uri(u), tmp).Wait();
                }

                if (!string.IsNullOrEmpty(expectedSha256))
                {
                    var got = Hash(tmp);
                    if (!string.Equals(got, expectedSha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("El paquete descargado no coincide con el manifest.");
                }

                ExtractZip(tmp, root);
            }
            finally
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        /// <summary>
        /// Directory entries, whose Name is empty, are skipped, and backslashes are normalized. A
        /// shared top-level folder is stripped, and the launcher is never written here; ReplaceSelf
        /// handles it instead. Read-only attributes are cleared before overwriting. If LocalPath
        /// throws part way through, files extracted earlier remain.
        /// </summary>
        private static void ExtractZip(string zipPath, string root)
        {
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                var prefix = DetectPrefix(zip);
                foreach (var e in zip.Entries)
                {
                    if (string.IsNullOrEmpty(e.Name)) continue;
                    var name = e.FullName.Replace('\\', '/');
                    if (prefix != null && name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        name = name.Substring(prefix.Length);
                    if (string.IsNullOrEmpty(name)) continue;
                    if (string.Equals(name, LauncherName, StringComparison.OrdinalIgnoreCase)) continue;

                    var dest = LocalPath(root, name);
                    var dir  = Path.GetDirectoryName(dest);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    if (File.Exists(dest))
                    {
                        try { File.SetAttributes(dest, FileAttributes.Normal); } catch { }
                    }
                    e.ExtractToFile(dest, true);
                }
            }
        }

        /// <summary>
        /// Takes the first segment plus slash of the first entry containing '/', and returns it
        /// only if every raw FullName starts with it. For example, "pkg/a.dll" and "pkg/d/b.pak"
        /// give "pkg/", but adding "readme.txt" gives null.
        /// </summary>
        private static string DetectPrefix(ZipArchive zip)
        {
            var first = zip.Entries.FirstOrDefault(e => e.FullName.Contains("/"));
            if (first == null) return null;
            var idx    = first.FullName.IndexOf('/');
            var prefix = first.FullName.Substring(0, idx + 1);
            return zip.Entries.All(e => e.FullName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                ? prefix : null;
        }

        /// <summary>
        /// The download goes to dest + ".part", with any stale part file removed first. Only after
        /// the hash matches is the existing dest made writable, deleted and replaced by a move, so
        /// dest never holds unverified bytes. A mismatching part file is deleted before throwing.
        /// onBytes receives the cumulative byte count for this file, not increments.
        /// </summary>
        public static void DownloadTo(string baseUrl, string dest, UpdateFile f, Action<long> onBytes)
        {
            var url = baseUrl.TrimEnd('/') + "/" + EncodePath(f.Path);
            var dir = Path.GetDirectoryName(dest);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            var part = dest + ".part";
            if (File.Exists(part)) File.Delete(part);

            using (var wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.UserAgent]  = "CaldeVia/1.0";
                wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                if (onBytes != null)
                    wc.DownloadProgressChanged += (s, e) => onBytes(e.BytesReceived);
                wc.DownloadFileTaskAsync(new Uri(url), part).Wait();
            }

            var got = Hash(part);
            if (!string.Equals(got, f.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(part);
                throw new InvalidDataException("SHA-256 no coincide: " + f.Path);
            }

            if (File.Exists(dest))
            {
                try { File.SetAttributes(dest, FileAttributes.Normal); } catch { }
                File.Delete(dest);
            }
            File.Move(part, dest);
        }

        /// <summary>
        /// Returns true only when the manifest lists the launcher at the root, exePath resolves to
        /// root's launcher, compared as full paths case-insensitively, the file exists, and its
        /// hash differs. A launcher run from anywhere else never self-updates.
        /// </summary>
        public static bool NeedsSelfUpdate(string root, string exePath, UpdateManifest m)
        {
            var mine = m.Files.FirstOrDefault(f =>
                string.Equals(f.Path, LauncherName, StringComparison.OrdinalIgnoreCase));
            if (mine == null) return false;

            var expected = Path.GetFullPath(Path.Combine(root, LauncherName));
            if (!string.Equals(Path.GetFullPath(exePath), expected, StringComparison.OrdinalIgnoreCase))
                return false;
            if (!File.Exists(exePath)) return false;
            return !string.Equals(Hash(exePath), mine.Sha256, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes a batch file with a fixed temp name. '%' is doubled so cmd does not expand
        /// variables inside the paths. The script waits about two seconds with three pings, moves
        /// newExe over exePath, starts it, and deletes itself via %~f0. It runs hidden and is not
        /// awaited, so the move can only succeed once the running launcher has released exePath.
        /// </summary>
        public static void ReplaceSelf(string newExe, string exePath)
        {
            var bat  = Path.Combine(Path.GetTempPath(), "veltalio_selfupdate.bat");
            var src  = newExe.Replace("%", "%%");
            var dst  = exePath.Replace("%", "%%");
            var cmds = new[] {
                "@echo off",
                "ping -n 3 127.0.0.1 >nul",
                "move /y \"" + src + "\" \"" + dst + "\" >nul",
                "start \"\" \"" + dst + "\"",
                "del \"%~f0\""
            };
            File.WriteAllText(bat, string.Join("\r\n", cmds), Encoding.Default);
            Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + bat + "\"")
            {
                WindowStyle      = ProcessWindowStyle.Hidden,
                CreateNoWindow   = true,
                UseShellExecute  = false
            });
        }

        /// <summary>
        /// Records the version, local time in sortable "s" format, and source. Any failure is
        /// swallowed, so writing version.json never fails an update. TryReadLocalVersion reads
        /// these keys back.
        /// </summary>
        public static void WriteVersion(string root, string version, string source)
        {
            try
            {
                var ser = new JavaScriptSerializer();
                var obj = new Dictionary<string, object> {
                    { "version", version }, { "updated", DateTime.Now.ToString("s") }, { "source", source }
                };
                File.WriteAllText(Path.Combine(root, "version.json"), ser.Serialize(obj), Encoding.UTF8);
            }
            catch { }
        }
    }
}
