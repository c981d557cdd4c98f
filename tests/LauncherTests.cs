/*
 * Drives the launcher end to end. A class fixture copies the sample build into a temp folder and
 * starts LauncherServer on it at a free loopback port. Each Window runs RalvaTor.exe as a child
 * process with its own application-data folder and talks to it line by line: stdin lines starting
 * "bridge " call the bridge, and the program prints "navigate: " and "script: " lines for what the
 * page is told. One test instead calls LauncherCore in this process, using a token from the login
 * endpoint. Because xUnit shares the fixture across the class, changes one test makes to the build
 * stay for the tests after it.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using RalvaTor.Stubs;
using Xunit;

namespace RalvaTor.Tests
{
    // The launcher server replacement on a copy of the sample build; LauncherCore in this process points at it too.
    public sealed class ServerFixture : IDisposable
    {
        /// <summary>
        /// Build is a fresh temp folder for each fixture; Url is assigned only once the port is
        /// known.
        /// </summary>
        public readonly string Build = TempDir(), Url;
        private readonly HttpListener server;

        public ServerFixture()
        {
            // CallerFilePath gives this source file's path at compile time, so the sample build is
            // found in the source tree next to the tests folder, not in the output folder.
            string sample = Path.Combine(Path.GetDirectoryName(SourceFile()), "..", "stubs", "build");
            foreach (string f in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(Build, f.Substring(sample.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            // Binding port 0 lets the system pick a free port, which is read and released just
            // before the server takes it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = LauncherServer.Start(Build, port);
            Url = "http://127.0.0.1:" + port;
            Environment.SetEnvironmentVariable("RALVATOR_URL", Url);
        }

        public static string TempDir()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ralvator-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        private static string SourceFile([CallerFilePath] string path = null) { return path; }

        public void Dispose() { server.Stop(); }
    }

    // RalvaTor.exe as a user starts it: the WebView2 stand-in prints what the page is told and takes the page's calls.
    public sealed class Window : IDisposable
    {
        public readonly string GameDir;
        private readonly Process process;
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();

        public Window(string url)
        {
            // Each window gets its own temp folder as application data, so what one test installs
            // never shows up in another.
            string appData = ServerFixture.TempDir();
            GameDir = Path.Combine(appData, ".ralvator");
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RalvaTor.exe"));
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = psi.RedirectStandardOutput = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.EnvironmentVariables["RALVATOR_URL"] = url;
            // GameDir assumes the program's application-data folder becomes appData through
            // XDG_CONFIG_HOME.
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = appData;
            process = Process.Start(psi);
            // Output lines are queued as they arrive; the null that marks the end of output is
            // dropped.
            process.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            // The window counts as ready once the program prints its navigate line.
            Expect("navigate: ");
        }

        public string Call(string line, string expected)
        {
            process.StandardInput.WriteLine(line);
            return Expect(expected);
        }

        public string Expect(string start)
        {
            string line;
            // Lines that don't match are thrown away, so each Expect consumes everything up to and
            // including its match. Each wait for the next line may take up to 60 seconds, so one
            // call can run longer than that in total.
            while (lines.TryTake(out line, 60000))
                if (line.StartsWith(start)) return line;
            throw new TimeoutException("no line starting with " + start);
        }

        public void Dispose() { process.Kill(); }
    }

    public class LauncherTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture fixture;

        public LauncherTests(ServerFixture fixture) { this.fixture = fixture; }

        [Fact]
        public void LogInRefusesBadInputThenSignsInAndOut()
        {
            using (Window w = new Window(fixture.Url))
            {
                // With nothing after the user name the password is missing, and the expected reply
                // is the one HandleLogin gives for empty input, before any request is made.
                Assert.Equal("script: message(\"Введите логин и пароль\")", w.Call("bridge Login alice", "script: message("));
                // The server answers 403 for an unknown pair, which HandleLogin turns into the
                // bad-credentials text.
                Assert.Equal("script: message(\"Неверный логин или пароль\")", w.Call("bridge Login alice wrong", "script: message("));
                // The nick comes from the matching users.txt line of the sample build, not from
                // the login name.
                Assert.Equal("script: showMain(\"Alice\")", w.Call("bridge Login alice secret", "script: showMain("));
                w.Call("bridge Logout", "script: showLogin()");
            }
            // Nothing listens on loopback port 1, so the request fails without a response and the
            // server-unavailable text follows.
            using (Window w = new Window("http://127.0.0.1:1"))
                Assert.StartsWith("script: message(\"Сервер недоступен: ", w.Call("bridge Login alice secret", "script: message("));
        }

        [Fact]
        public void PlayInstallsJavaAndTheBuildThenStartsTheGame()
        {
            using (Window w = new Window(fixture.Url))
            {
                w.Call("bridge Login alice secret", "script: showMain(");
                Assert.Equal("script: message(\"Игра запущена\")", w.Call("bridge Launch", "script: message("));
                Assert.True(File.Exists(Path.Combine(w.GameDir, "jre", "bin", "javaw.exe")));
                Assert.True(File.Exists(Path.Combine(w.GameDir, "natives", "lwjgl.dll")));
                string[] args = File.ReadAllLines(Path.Combine(w.GameDir, "javaw-args.txt"));
                Assert.Contains("-Dpepsi.nick=Alice", args);
                // Assert.Single with a value checks that exactly one argument equals
                // --accessToken.
                Assert.Single(args, "--accessToken");
                // The argument right after --uuid must be the offline UUID computed from the nick.
                Assert.Equal(LauncherCore.OfflineUuid("Alice"), args[Array.IndexOf(args, "--uuid") + 1]);
                // Cutting off the 14-character prefix "-Dpepsi.token=" leaves the token the game
                // received, and the manifest endpoint must still accept it.
                string token = args.Single(a => a.StartsWith("-Dpepsi.token=")).Substring(14);
                // The version recorded locally after the install must equal the one in the
                // server's manifest.
                Assert.Equal(LauncherCore.GetJson(fixture.Url + "/api/launcher/manifest", token)["version"], LauncherCore.LocalVersion(w.GameDir));
            }
        }

        [Fact]
        public void PlayUpdatesOnlyWhatChanged()
        {
            // Every change below goes into the shared fixture build, so it stays there for later
            // tests in the class.
            string game = Path.Combine(fixture.Build, "game"), loader = "libraries/net/fabricmc/fabric-loader/0.16.5/fabric-loader-0.16.5.jar";
            // Written before the first launch, so the client installs it and its later removal can
            // be checked.
            File.WriteAllText(Path.Combine(game, "mods", "old.jar"), "old");
            using (Window w = new Window(fixture.Url))
            {
                w.Call("bridge Login alice secret", "script: showMain(");
                Assert.Equal("script: message(\"Игра запущена\")", w.Call("bridge Launch", "script: message("));
                File.WriteAllText(Path.Combine(game, loader), "new loader");
                File.Delete(Path.Combine(game, "mods", "old.jar"));
                // Bumping the version in build.json changes the version in the manifest the next
                // launch reads.
                File.WriteAllText(Path.Combine(fixture.Build, "build.json"), File.ReadAllText(Path.Combine(fixture.Build, "build.json")).Replace("1.0.0", "1.0.1"));
                // A save that exists only on the client side must survive the update.
                Directory.CreateDirectory(Path.Combine(w.GameDir, "saves"));
                File.WriteAllText(Path.Combine(w.GameDir, "saves", "world.dat"), "mine");

                // Call skips any earlier progress lines, and the first "Updating" line, at 0, must
                // name the changed loader jar.
                Assert.Equal("script: progress(0,\"Updating " + loader + "\")", w.Call("bridge Launch", "script: progress(0,\"Updating"));
                // Expect keeps reading the same output after that progress line.
                Assert.Equal("script: message(\"Игра запущена\")", w.Expect("script: message("));
                Assert.Equal("new loader", File.ReadAllText(Path.Combine(w.GameDir, loader)));
                Assert.False(File.Exists(Path.Combine(w.GameDir, "mods", "old.jar")));
                Assert.True(File.Exists(Path.Combine(w.GameDir, "saves", "world.dat")));
                Assert.Equal("1.0.1", LauncherCore.LocalVersion(w.GameDir));

                // With nothing changed, the first progress line of a third launch must be the
                // up-to-date line at 100.
                Assert.Equal("script: progress(100,\"Files are up to date\")", w.Call("bridge Launch", "script: progress("));
            }
        }

        [Fact]
        public void LaunchReportsAJavaThatFails()
        {
            string root = Path.Combine(ServerFixture.TempDir(), ".ralvator");
            // Logs in straight over HTTP with another account from the sample users.txt, because
            // this test runs LauncherCore in the test process rather than through a window.
            string token = Convert.ToString(LauncherCore.GetJson(fixture.Url + "/api/launcher/login?user=bob&pass=hunter2")["token"]);
            // Progress reports are ignored here.
            LauncherCore.EnsureJava(root, delegate { }, token);
            LauncherCore.EnsureInstalled(root, delegate { }, token);
            // With the version jar deleted, Launch must throw an IOException whose message gives
            // Java's exit code 1 and its error line.
            File.Delete(Path.Combine(root, "versions", "1.21.1", "1.21.1.jar"));
            IOException e = Assert.Throws<IOException>(() => LauncherCore.Launch(root, "Bobby", 1024, token));
            Assert.Equal("Java завершилась с кодом 1: Error: Could not find or load main class net.fabricmc.loader.impl.launch.knot.KnotClient", e.Message);
        }

        [Fact]
        public void OfflineUuidAndSessionStampKeepTheirForm()
        {
            // Pins the exact UUID for a fixed name, so any change to how it is derived fails this
            // test.
            Assert.Equal("b50ad385-829d-3141-a216-7e7d7539ba7f", LauncherCore.OfflineUuid("Notch"));
            // Pins only the form of the session stamp: decimal digits, a colon, then 64 lowercase
            // hex digits.
            Assert.Matches("^[0-9]+:[0-9a-f]{64}$", LauncherCore.BuildSession("token"));
        }
    }
}
