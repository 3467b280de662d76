/*
 * Brings a folder up to date from the manifest at the given URL. If a key file is passed, the
 * manifest's signature is checked first. When the folder has no readable version record, the
 * manifest's zip is installed before the per-file pass. Then each listed file that differs is
 * downloaded, and the version is recorded. It returns 0 on success and 1 on missing arguments or
 * any exception.
 */
using System;
using System.IO;

namespace CaldeVia.Example
{
    /// <summary>
    /// Brings a folder up to date from an update server, the way a launcher would:
    /// Example.exe &lt;manifest-url&gt; &lt;folder&gt; [public-key.xml]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Uso: Example.exe <url-del-manifest> <carpeta> [clave-publica.xml]");
                return 1;
            }
            try
            {
                var root = Directory.CreateDirectory(args[1]).FullName;
                // The third argument is read as the public key text, and only its presence selects
                // the signature-checked fetch.
                var m    = args.Length > 2 ? Updater.FetchSigned(args[0], File.ReadAllText(args[2]))
                                           : Updater.Fetch(args[0]);
                Console.WriteLine("Version: " + m.Version);

                string version; DateTime updated;
                var known = Updater.TryReadLocalVersion(root, out version, out updated);
                // The full zip is installed only on a folder with no known version, and only if
                // the manifest names a zip; its expected hash goes along.
                if (!known && !string.IsNullOrEmpty(m.ZipUrl))
                {
                    Updater.InstallFromZip(m.ZipUrl, root, m.ZipSha256, null);
                    Console.WriteLine("Instalado: " + m.ZipUrl);
                }
                // The recorded update time is local; files written up to then are taken unhashed.
                var trustBefore = known ? updated.ToUniversalTime() : (DateTime?)null;
                // On a fresh install trustBefore is null, so every existing file is compared
                // rather than taken on its timestamp.
                foreach (var f in Updater.ComputeNeeds(root, m, null, trustBefore))
                {
                    Updater.DownloadOne(m.BaseUrl, root, f, null);
                    Console.WriteLine("Descargado: " + f.Path);
                }
                // This runs only after every download succeeded, so a failure leaves the old
                // record and the next run compares again.
                Updater.WriteVersion(root, m.Version, args[0]);
                return 0;
            }
            catch (Exception e)
            {
                // GetBaseException reports the innermost cause rather than a wrapper.
                Console.Error.WriteLine("Error: " + e.GetBaseException().Message);
                return 1;
            }
        }
    }
}
