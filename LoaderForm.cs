/*
 * Hosts the launcher's HTML page in a WebView2 window and registers a host object named bridge,
 * holding this form, through which the page's script reaches the Handle methods. Login keeps the
 * token and nick the server returns. Launch hands them to LauncherCore on a background thread,
 * which installs Java and the game files and then starts the game. Logout clears them. Every
 * result reaches the page only through Page, which turns a function name and its arguments into a
 * script call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace RalvaTor
{
    /// <summary>
    /// Главное окно: страница лаунчера в WebView2, её скрипт зовёт LorvivelBridge.
    /// </summary>
    public class LoaderForm : Form
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        private readonly WebView2 web = new WebView2();
        /// <summary>
        /// Game files live in a .ralvator folder under the user's application-data folder, and
        /// every LauncherCore call in HandleLaunch gets this same root.
        /// </summary>
        private readonly string gameDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".ralvator");
        private readonly int ramMb = 4096;
        private string token;
        private string nick;

        public LoaderForm()
        {
            Text = "RalvaTor";
            Width = 900;
            Height = 560;
            web.Dock = DockStyle.Fill;
            Controls.Add(web);
            Load += async delegate
            {
                // CoreWebView2 stays null until this await completes, so registering the bridge
                // and navigating must come after it.
                await web.EnsureCoreWebView2Async();
                // The bridge is registered before navigation, so the page's script can find it as
                // soon as the page loads.
                web.CoreWebView2.AddHostObjectToScript("bridge", new LorvivelBridge { Form = this });
                web.CoreWebView2.Navigate(new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.html")).AbsoluteUri);
            };
        }

        public void HandleLogin(string user, string pass)
        {
            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass))
            {
                Page("message", "Введите логин и пароль");
                return;
            }
            try
            {
                Dictionary<string, object> r = LauncherCore.GetJson(LauncherCore.BaseUrl + "/api/launcher/login?user=" + Uri.EscapeDataString(user) + "&pass=" + Uri.EscapeDataString(pass));
                token = Convert.ToString(r["token"]);
                nick = Convert.ToString(r["nick"]);
                Page("showMain", nick);
            }
            catch (WebException ex)
            {
                // Only a 403 reply counts as bad credentials. Any other status, or a WebException
                // with no response at all such as a refused connection, shows the
                // server-unavailable text with the exception's message.
                HttpWebResponse refusal = ex.Response as HttpWebResponse;
                Page("message", refusal != null && refusal.StatusCode == HttpStatusCode.Forbidden ? "Неверный логин или пароль" : "Сервер недоступен: " + ex.Message);
            }
        }

        public void HandleLaunch()
        {
            // Token and nick are copied before the thread starts, so a logout during a launch does
            // not change what that launch uses.
            string t = token, n = nick;
            Action<int, string> progress = delegate(int p, string text) { Page("progress", p, text); };
            new Thread(delegate()
            {
                try
                {
                    LauncherCore.EnsureJava(gameDir, progress, t);
                    LauncherCore.EnsureInstalled(gameDir, progress, t);
                    LauncherCore.Launch(gameDir, n, ramMb, t);
                    Page("message", "Игра запущена");
                }
                catch (Exception ex)
                {
                    Page("message", ex.Message);
                }
            }) { IsBackground = true }.Start();
        }

        public void HandleLogout()
        {
            token = nick = null;
            LauncherCore.AuthToken = "";
            Page("showLogin");
        }

        // Всё, что видит страница, идёт скриптом в ней, в потоке окна.
        private void Page(string function, params object[] args)
        {
            // Each argument is serialized to JSON, so Page("progress", 40, "Java") builds
            // progress(40,"Java") and Page("showLogin") builds showLogin().
            string script = function + "(" + string.Join(",", Array.ConvertAll(args, a => Json.Serialize(a))) + ")";
            // BeginInvoke queues the script on the window thread without waiting, which lets the
            // launch thread call Page; the script's own result is never awaited.
            BeginInvoke(new Action(delegate { web.ExecuteScriptAsync(script); }));
        }
    }
}
