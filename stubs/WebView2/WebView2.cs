// Stand-in for the WebView2 control (NuGet Microsoft.Web.WebView2), which can't run off Windows. It renders
// nothing: it prints each page it is told to load and each script run in it, and takes the page's calls to
// host objects as lines on standard input ("bridge Login alice secret"), run on the UI thread as the real one does.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        internal readonly Dictionary<string, object> HostObjects = new Dictionary<string, object>();

        public void AddHostObjectToScript(string name, object rawObject) { HostObjects[name] = rawObject; }

        public void Navigate(string uri) { Console.WriteLine("navigate: " + uri); }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async()
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2();
                new Thread(ReadCalls) { IsBackground = true }.Start();
            }
            return Task.FromResult(0);
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Console.WriteLine("script: " + javaScript);
            return Task.FromResult("null");
        }

        private void ReadCalls()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                object target;
                if (words.Length < 2 || !CoreWebView2.HostObjects.TryGetValue(words[0], out target))
                {
                    Console.WriteLine("error: no host object for " + line);
                    continue;
                }
                BeginInvoke(new Action(delegate
                {
                    try
                    {
                        // Arguments left out at the end of the line are empty strings, as an empty field on the page.
                        System.Reflection.MethodInfo method = target.GetType().GetMethod(words[1]);
                        object[] args = new object[method.GetParameters().Length];
                        for (int i = 0; i < args.Length; i++) args[i] = i + 2 < words.Length ? words[i + 2] : "";
                        method.Invoke(target, args);
                    }
                    catch (Exception e) { Console.WriteLine("error: " + (e.InnerException ?? e).Message); }
                }));
            }
        }
    }
}
