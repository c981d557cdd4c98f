// Replacement of the launcher server, which can't be had here: an HttpListener on 127.0.0.1 that serves what
// the launcher asks for, computed from a build folder (build.json, users.txt, game/, java/).
// Start: Server.exe <build folder> <port>.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace RalvaTor.Stubs
{
    public static class LauncherServer
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public static void Main(string[] args)
        {
            Start(args[0], int.Parse(args[1]));
            Console.WriteLine("Launcher server on http://127.0.0.1:" + args[1] + " serving " + Path.GetFullPath(args[0]));
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(string build, int port)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            HashSet<string> tokens = new HashSet<string>();
            new Thread(delegate()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext c;
                    try { c = listener.GetContext(); }
                    catch (Exception) { return; }
                    try { Serve(build, tokens, c.Request, c.Response); }
                    catch (Exception e) { Reply(c.Response, 500, Encoding.UTF8.GetBytes(e.Message)); }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Serve(string build, HashSet<string> tokens, HttpListenerRequest q, HttpListenerResponse r)
        {
            string game = Path.Combine(build, "game"), path = q.Url.AbsolutePath;
            if (path == "/api/launcher/login")
            {
                foreach (string line in File.ReadAllLines(Path.Combine(build, "users.txt")))
                {
                    string[] u = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries); // login password nick
                    if (u.Length == 3 && u[0] == q.QueryString["user"] && u[1] == q.QueryString["pass"])
                    {
                        string token = Guid.NewGuid().ToString("N");
                        lock (tokens) tokens.Add(token);
                        Send(r, new Dictionary<string, object> { { "token", token }, { "nick", u[2] } });
                        return;
                    }
                }
                Reply(r, 403, Encoding.UTF8.GetBytes("bad login or password"));
                return;
            }
            string auth = q.Headers["Authorization"] ?? "";
            bool known;
            lock (tokens) known = auth.StartsWith("Bearer ") && tokens.Contains(auth.Substring(7));
            if (!known) Reply(r, 401, Encoding.UTF8.GetBytes("no token"));
            else if (path == "/api/launcher/manifest")
            {
                Dictionary<string, object> m = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(build, "build.json")));
                m["files"] = "files";
                m["pack"] = "pack.zip";
                m["packSha1"] = Sha1(Zip(game, ""));
                m["jre"] = "jre.zip";
                m["jreSha1"] = Sha1(Zip(Path.Combine(build, "java"), "jdk-21/"));
                Send(r, m);
            }
            else if (path == "/api/launcher/files")
                Send(r, new { files = Files(game).Select(f => new { path = f, size = new FileInfo(Path.Combine(game, f)).Length, sha1 = Sha1(File.ReadAllBytes(Path.Combine(game, f))) }) });
            else if (path == "/api/launcher/pack.zip") Reply(r, 200, Zip(game, ""));
            else if (path == "/api/launcher/jre.zip") Reply(r, 200, Zip(Path.Combine(build, "java"), "jdk-21/"));
            else if (path == "/api/launcher/file" && File.Exists(Path.Combine(game, q.QueryString["path"] ?? "")))
                Reply(r, 200, File.ReadAllBytes(Path.Combine(game, q.QueryString["path"])));
            else Reply(r, 404, Encoding.UTF8.GetBytes("not found"));
        }

        // Paths under dir with '/', in a fixed order, so the same files always give the same zip.
        private static IEnumerable<string> Files(string dir)
        {
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(dir.Length + 1).Replace('\\', '/')).OrderBy(f => f, StringComparer.Ordinal);
        }

        private static byte[] Zip(string dir, string root)
        {
            MemoryStream ms = new MemoryStream();
            using (ZipArchive a = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (string f in Files(dir)) a.CreateEntryFromFile(Path.Combine(dir, f), root + f);
            return ms.ToArray();
        }

        private static string Sha1(byte[] data)
        {
            using (SHA1 sha = SHA1.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        private static void Send(HttpListenerResponse r, object o)
        {
            r.ContentType = "application/json";
            Reply(r, 200, Encoding.UTF8.GetBytes(Json.Serialize(o)));
        }

        private static void Reply(HttpListenerResponse r, int status, byte[] body)
        {
            r.StatusCode = status;
            r.ContentLength64 = body.Length;
            r.OutputStream.Write(body, 0, body.Length);
            r.Close();
        }
    }
}
