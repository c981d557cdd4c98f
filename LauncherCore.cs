/*
 * Installs, updates and launches a Java game client from a remote build server. Every request goes
 * through NewClient, which reads the shared static AuthToken, and any public method given a
 * non-empty token overwrites that token first. Each public step fetches the server manifest again
 * and works from it. EnsureInstalled picks a full zip install or a per-file sync, EnsureJava
 * unpacks a bundled runtime under root/jre, and Launch builds the JVM command line from those
 * installed files. Launch therefore needs both install steps to have finished, since it requires
 * the bundled javaw.exe and the libraries folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace RalvaTor
{
    public static class LauncherCore
    {
        /// <summary>
        /// Taken from the RALVATOR_URL environment variable when it is set, otherwise a built-in
        /// default, so the server can be switched without rebuilding. Every API and file URL below
        /// is built by appending to this value.
        /// </summary>
        public static readonly string BaseUrl = Environment.GetEnvironmentVariable("RALVATOR_URL") ?? "https://game-launcher.example";

        /// <summary>
        /// A JavaScriptSerializer turns JSON objects into Dictionary&lt;string, object&gt; and
        /// arrays into object[]. The casts throughout this class rely on those shapes.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>
        /// The key for the HMAC that BuildSession uses to sign each launch session.
        /// </summary>
        private const string SessionKey = "<session-key>";

        // --------- сеть ---------

        public static string AuthToken = "";

        /// <summary>
        /// Builds a fresh client for each request. Because it reads AuthToken at creation time, a
        /// token set by an earlier call is sent on every later request as well.
        /// </summary>
        private static WebClient NewClient()
        {
            WebClient c = new WebClient();
            c.Headers["User-Agent"] = "RalvaTor/1.1";
            if (!string.IsNullOrEmpty(AuthToken))
                c.Headers["Authorization"] = "Bearer " + AuthToken;
            return c;
        }

        /// <summary>
        /// Throws InvalidCastException if the top-level JSON is not an object. A non-empty token
        /// replaces the shared AuthToken before the request is made.
        /// </summary>
        public static Dictionary<string, object> GetJson(string url, string token = null)
        {
            if (!string.IsNullOrEmpty(token)) AuthToken = token;
            using (WebClient c = NewClient())
            {
                string body = c.DownloadString(url);
                return (Dictionary<string, object>)Json.DeserializeObject(body);
            }
        }

        /// <summary>
        /// Nothing is cached, so every caller (IsInstalled, EnsureInstalled, EnsureJava, Launch)
        /// makes its own request and may see a newer manifest.
        /// </summary>
        public static Dictionary<string, object> Manifest()
        {
            return GetJson(BaseUrl + "/api/launcher/manifest", null);
        }

        // --------- версия и установка ---------

        // Локальная версия лежит рядом с файлами игры (Ver.Json).
        public static string LocalVersion(string root)
        {
            // Returns null when Ver.Json is missing, unreadable, not an object or has no version
            // key. Callers then treat the folder as out of date.
            try
            {
                string p = Path.Combine(root, "Ver.Json");
                if (!File.Exists(p)) return null;
                Dictionary<string, object> v = (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(p));
                return v.ContainsKey("version") ? Convert.ToString(v["version"]) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// True only when the game files match the manifest and the bundled Java from EnsureJava is
        /// present.
        /// </summary>
        public static bool IsInstalled(string root)
        {
            Dictionary<string, object> m = Manifest();
            return HasGameFiles(root, m) && File.Exists(BundledJava(root));
        }

        private static bool HasGameFiles(string root, Dictionary<string, object> manifest)
        {
            // The indexers throw KeyNotFoundException if the manifest lacks mcVersion or version.
            // The local version must match the manifest string exactly, so a null LocalVersion
            // never matches.
            string mc = Convert.ToString(manifest["mcVersion"]);
            return Convert.ToString(manifest["version"]) == LocalVersion(root)
                && File.Exists(Path.Combine(root, "versions", mc, mc + ".jar"))
                && File.Exists(Path.Combine(root, "mods", "kimiko-privacy-1.5-privacy.jar"));
        }

        /// <summary>
        /// Reports progress through the callback and returns true on success. Failures surface as
        /// exceptions from the download, hash and path checks, not as a false return.
        /// </summary>
        public static bool EnsureInstalled(string root, Action<int, string> progress, string token = null)
        {
            if (!string.IsNullOrEmpty(token)) AuthToken = token;
            Dictionary<string, object> m = Manifest();
            string version = Convert.ToString(m["version"]);
            Directory.CreateDirectory(root);

            // Skips all network file work when the version, client jar and required mod jar
            // already match.
            if (HasGameFiles(root, m))
            {
                progress(100, "Files are up to date");
                return true;
            }

            // В чистую папку (или если список файлов не получен) ставим целиком из pack.zip,
            // иначе обновляем по списку файлов
            bool first = !File.Exists(Path.Combine(root, "Ver.Json"));
            // The manifest's files value is a path relative to the API base, for example
            // "filelist.json" gives BaseUrl + "/api/launcher/filelist.json".
            string listUrl = BaseUrl + "/api/launcher/" + Convert.ToString(m["files"]);
            Dictionary<string, object> list = null;
            if (!first)
            {
                // A failed list request switches to the full zip install rather than aborting the
                // update.
                try { list = GetJson(listUrl, token); }
                catch { first = true; }
            }
            if (first)
            {
                if (!DownloadZip(m, root, progress, token)) return false;
            }
            else
            {
                SyncFiles(list, root, progress, token);
            }

            // Ver.Json is written only after the install or sync succeeds. If a first install is
            // interrupted, no Ver.Json exists and the next run downloads the whole zip again. If
            // an update is interrupted, the old version stays and the next run syncs again.
            string local = "{\"version\":\"" + version + "\",\"minecraft\":\"" + m["mcVersion"] + "\",\"fabric\":\"" + m["fabricLoader"] + "\"}";
            File.WriteAllText(Path.Combine(root, "Ver.Json"), local);
            progress(100, "Ready");
            return true;
        }

        private static bool DownloadZip(Dictionary<string, object> manifest, string root, Action<int, string> progress, string token)
        {
            string url = BaseUrl + "/api/launcher/" + manifest["pack"];
            string zip = Path.Combine(root, "pack.zip");
            progress(5, "Downloading build...");
            // Maps download percent into the 5–85 band of overall progress. For example, p = 50
            // gives 5 + 50 * 80 / 100 = 45.
            Download(url, zip, delegate(int p) { progress(5 + p * 80 / 100, "Downloading build... " + p + "%"); }, token);
            // On a hash mismatch CheckSha1 deletes the zip and throws, so nothing is extracted.
            CheckSha1(zip, manifest, "packSha1");
            progress(88, "Extracting...");
            ExtractZip(zip, root);
            File.Delete(zip);
            return true;
        }

        private static void ExtractZip(string zipPath, string root)
        {
            using (ZipArchive a = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry entry in a.Entries)
                {
                    // Entries whose Name is empty are directory entries. Their folders are created
                    // when the files inside them are extracted.
                    if (string.IsNullOrEmpty(entry.Name)) continue; // папка
                    // Each entry path is resolved and checked by InsideRoot, so an entry such as
                    // "../x" throws instead of writing outside root. Existing files are
                    // overwritten.
                    string dest = InsideRoot(root, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    entry.ExtractToFile(dest, true);
                }
            }
        }

        private static void SyncFiles(Dictionary<string, object> fileList, string root, Action<int, string> progress, string token)
        {
            // Each list entry must carry path, size and sha1. Paths are relative to root and use
            // forward slashes.
            object[] files = (object[])fileList["files"];
            HashSet<string> keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int changed = 0;
            foreach (object o in files)
            {
                Dictionary<string, object> f = (Dictionary<string, object>)o;
                string rel = Convert.ToString(f["path"]);
                long size = Convert.ToInt64(f["size"]);
                string sha1 = Convert.ToString(f["sha1"]);
                // Every listed path is recorded, even unchanged ones, so the cleanup below keeps
                // it. The set ignores case, matching the case-insensitive file system.
                keep.Add(rel);

                string target = InsideRoot(root, rel);
                // The cheap size check runs first, so a file is hashed only when its length
                // already matches. The hash is compared case-sensitively against Sha1's lowercase
                // hex.
                if (File.Exists(target) && new FileInfo(target).Length == size && Sha1(target) == sha1) continue;

                changed++;
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                string part = target + ".part";
                progress(0, "Updating " + rel);
                // Downloads to a .part file so a failed or corrupt download never replaces a good
                // target.
                Download(BaseUrl + "/api/launcher/file?path=" + Uri.EscapeDataString(rel), part, null, token);
                if (Sha1(part) != sha1) throw new IOException("Hash mismatch: " + rel);
                if (File.Exists(target)) File.Delete(target);
                File.Move(part, target);
            }

            // всё лишнее из папок лоадера выкидываем (чужие папки не трогаем:
            // только то, что управляется лоадером: mods, libraries, versions, natives)
            string[] managed = { "mods", "libraries", "versions", "natives" };
            // For example, root "C:\Game\" becomes "C:\Game", and the file "C:\Game\mods\a.jar"
            // then yields rel "mods/a.jar". That is the form the keep set holds.
            string baseDir = root.TrimEnd('\\', '/');
            foreach (string d in managed)
            {
                string dir = Path.Combine(root, d);
                if (!Directory.Exists(dir)) continue;
                foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    string rel = file.Substring(baseDir.Length + 1).Replace('\\', '/');
                    // Any file under these four folders that the list does not name is deleted.
                    // Other folders under root are left alone.
                    if (!keep.Contains(rel)) File.Delete(file);
                }
            }
        }

        // --------- Java ---------

        // Системная Java из реестра или PATH; если не нашлась, возвращает null.
        public static string SystemJava()
        {
            // Registry problems are swallowed so that the PATH search still runs.
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\JavaSoft\\Java Runtime Environment"))
                {
                    if (key != null)
                    {
                        string cur = Convert.ToString(key.GetValue("CurrentVersion"));
                        using (Microsoft.Win32.RegistryKey k = key.OpenSubKey(cur ?? ""))
                        {
                            string home = k != null ? Convert.ToString(k.GetValue("JavaHome")) : null;
                            if (!string.IsNullOrEmpty(home))
                            {
                                string exe = Path.Combine(home, "bin", "javaw.exe");
                                if (File.Exists(exe)) return exe;
                            }
                        }
                    }
                }
            }
            catch { }

            string path = Environment.GetEnvironmentVariable("PATH");
            if (path != null)
            {
                // Entries are split on ';'. Any entry that makes Path.Combine or File.Exists throw
                // is skipped.
                foreach (string dir in path.Split(';'))
                {
                    try { string exe = Path.Combine(dir, "javaw.exe"); if (File.Exists(exe)) return exe; }
                    catch { }
                }
            }
            return null;
        }

        public static void EnsureJava(string root, Action<int, string> progress, string token = null)
        {
            if (!string.IsNullOrEmpty(token)) AuthToken = token;
            // Returns at once when the runtime already exists, so the manifest is not fetched.
            if (File.Exists(BundledJava(root))) return;

            Dictionary<string, object> m = Manifest();

            progress(0, "Installing Java 21...");
            Directory.CreateDirectory(root);
            string zip = Path.Combine(root, "jre.zip");
            Download(BaseUrl + "/api/launcher/" + m["jre"], zip, null, token);
            CheckSha1(zip, m, "jreSha1");

            // если в архиве одна корневая папка, вынимаем её содержимое
            string tmp = Path.Combine(root, "jre-temp");
            // Clears leftovers from an earlier interrupted run, which would otherwise make
            // ExtractToDirectory fail.
            if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
            ZipFile.ExtractToDirectory(zip, tmp);
            string[] subs = Directory.GetDirectories(tmp);
            // When the archive has exactly one top-level folder, its contents become root/jre.
            // Otherwise the extracted top level is used directly.
            string src = subs.Length == 1 ? subs[0] : tmp;

            string jre = Path.Combine(root, "jre");
            // An existing jre folder is removed so files from an older runtime do not mix with the
            // new one.
            if (Directory.Exists(jre)) Directory.Delete(jre, true);
            Directory.CreateDirectory(jre);
            foreach (string d in Directory.GetDirectories(src)) Directory.Move(d, Path.Combine(root, "jre", Path.GetFileName(d)));
            foreach (string f in Directory.GetFiles(src)) File.Move(f, Path.Combine(root, "jre", Path.GetFileName(f)));
            Directory.Delete(tmp, true);
            File.Delete(zip);
        }

        /// <summary>
        /// The single location that IsInstalled, EnsureJava and Launch all agree on for the bundled
        /// runtime.
        /// </summary>
        private static string BundledJava(string root) { return Path.Combine(root, "jre", "bin", "javaw.exe"); }

        // --------- сессия и запуск ---------

        public static string BuildSession(string token)
        {
            // Produces "ms:sig", where sig is the 64-character lowercase hex HMAC-SHA256 of
            // "ms|token". A null token is signed as an empty string.
            long ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            string payload = ms + "|" + (token ?? "");
            using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(SessionKey)))
            {
                byte[] sig = h.ComputeHash(Encoding.UTF8.GetBytes(payload));
                StringBuilder sb = new StringBuilder(sig.Length * 2);
                foreach (byte b in sig) sb.Append(b.ToString("x2"));
                return ms + ":" + sb.ToString();
            }
        }

        public static void Launch(string root, string nick, int ramMb, string token)
        {
            string java = BundledJava(root);
            if (!File.Exists(java)) throw new FileNotFoundException("Не найдена Java 21 в " + Path.Combine(root, "jre"));

            Dictionary<string, object> m = Manifest();
            string mc = Convert.ToString(m["mcVersion"]);

            // -cp из клиентского jar'а и всех библиотек
            StringBuilder cp = new StringBuilder();
            cp.Append(Path.Combine(root, "versions", mc, mc + ".jar"));
            // Throws DirectoryNotFoundException if the libraries folder is missing. Paths are
            // joined with ';', the Windows classpath separator.
            foreach (string jar in Directory.GetFiles(Path.Combine(root, "libraries"), "*.jar", SearchOption.AllDirectories))
                cp.Append(';').Append(jar);

            // Quotes and backslashes are stripped so the nick cannot end the quoted arguments it
            // is placed in.
            nick = (nick ?? "").Replace("\"", "").Replace("\\", "").Trim();
            string uuid = OfflineUuid(nick);

            StringBuilder args = new StringBuilder();
            args.Append("-Xmx").Append(ramMb).Append("M ");
            args.Append("\"-Dpepsi.nick=").Append(nick).Append("\" ");
            args.Append("\"-Dpepsi.token=").Append((token ?? "").Replace("\"", "")).Append("\" ");
            args.Append("-Dauth.session=").Append(BuildSession(token)).Append(" ");
            args.Append("\"-Djava.library.path=").Append(Path.Combine(root, "natives")).Append("\" ");
            args.Append("-cp \"").Append(cp).Append("\" ");
            args.Append(Convert.ToString(m["mainClass"])).Append(' ');
            args.Append("--username \"").Append(nick).Append("\" ");
            args.Append("--uuid ").Append(uuid).Append(' ');
            args.Append("--accessToken 0 --userType legacy ");
            args.Append("--version ").Append(mc).Append(' ');
            args.Append("--gameDir \"").Append(root).Append("\" ");
            args.Append("--assetsDir \"").Append(Path.Combine(root, "assets")).Append("\" ");
            args.Append("--assetIndex ").Append(Convert.ToString(m["assetIndex"]));

            // All arguments go into one string that the runtime splits on spaces outside quotes.
            // That is why each path is wrapped in quotes.
            ProcessStartInfo psi = new ProcessStartInfo(java, args.ToString());
            psi.WorkingDirectory = root;
            psi.UseShellExecute = false;
            psi.RedirectStandardError = true;
            Process p = Process.Start(psi);

            // javaw не показывает текст ошибки, когда не может запустить JVM,
            // например при нехватке памяти. Собираем stderr и смотрим чуть
            // позже, чтобы сообщить о падении Java
            StringBuilder stderr = new StringBuilder();
            p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e)
            {
                if (e.Data != null) { lock (stderr) { stderr.AppendLine(e.Data); } }
            };
            p.BeginErrorReadLine();
            // If the JVM is still running after 8 seconds, or exits with code 0 within them,
            // Launch returns normally and leaves the process running. Only a non-zero exit inside
            // that window is reported.
            if (p.WaitForExit(8000) && p.ExitCode != 0)
            {
                p.WaitForExit(); // lets the last lines of stderr arrive
                string err;
                lock (stderr) { err = stderr.ToString().Trim(); }
                // The stderr text is cut to 400 characters to keep the exception message short.
                if (err.Length > 400) err = err.Substring(0, 400);
                throw new IOException("Java завершилась с кодом " + p.ExitCode + (err.Length > 0 ? ": " + err : ""));
            }
        }

        // --------- хелперы ---------

        // офлайн-UUID, тот же алгоритм, что у Minecraft (MD5 от OfflinePlayer:имя)
        public static string OfflineUuid(string nick)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] b = md5.ComputeHash(Encoding.UTF8.GetBytes("OfflinePlayer:" + nick));
                // Sets the high nibble of byte 6 to 3 (a name-based MD5 UUID) and the top two bits
                // of byte 8 to 10 (the standard variant). This is the UUID version 3 layout.
                b[6] = (byte)((b[6] & 0x0f) | 0x30);
                b[8] = (byte)((b[8] & 0x3f) | 0x80);
                string h = BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
                // Splits the 32 hex digits into groups of 8-4-4-4-12.
                return h.Substring(0, 8) + "-" + h.Substring(8, 4) + "-" + h.Substring(12, 4) + "-" + h.Substring(16, 4) + "-" + h.Substring(20, 12);
            }
        }

        /// <summary>
        /// Returns lowercase hex without dashes, the form every hash comparison in this class
        /// expects.
        /// </summary>
        public static string Sha1(string path)
        {
            using (SHA1 sha = SHA1.Create())
            using (FileStream fs = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        private static string InsideRoot(string root, string rel)
        {
            string full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator stops a sibling such as "C:\Game2" from passing as inside
            // "C:\Game". The comparison ignores case, like Windows paths.
            string baseFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Bad path in build: " + rel);
            return full;
        }

        private static void CheckSha1(string path, Dictionary<string, object> manifest, string key)
        {
            // A missing or empty hash key skips verification, so the file is kept unchecked.
            if (!manifest.ContainsKey(key)) return;
            string want = Convert.ToString(manifest[key]).ToLowerInvariant();
            if (want.Length == 0) return;
            if (Sha1(path) != want)
            {
                File.Delete(path);
                throw new IOException("Файл повреждён при скачивании (" + key + "), попробуйте ещё раз");
            }
        }

        public static void Download(string url, string path, Action<int> onPercent, string token = null)
        {
            if (!string.IsNullOrEmpty(token)) AuthToken = token;
            using (WebClient c = NewClient())
            {
                if (onPercent != null) c.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs e) { onPercent(e.ProgressPercentage); };
                // Blocks until the file is written, which gives the callers a synchronous
                // download.
                c.DownloadFileTaskAsync(url, path).GetAwaiter().GetResult(); // only the async download raises DownloadProgressChanged
            }
        }
    }
}
