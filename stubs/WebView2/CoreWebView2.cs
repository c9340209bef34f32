// Stand-in for the WebView2 browser runtime's core API (Microsoft.Web.WebView2.Core), which does
// not run under Mono. Pages are fetched over HTTP; there is no HTML renderer and no script engine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    /// <summary>
    /// The real enum has more kinds, such as Geolocation and Notifications; this stub has only
    /// these three.
    /// </summary>
    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera }

    /// <summary>
    /// The real enum also has Deny; this stub has only Default and Allow.
    /// </summary>
    public enum CoreWebView2PermissionState { Default, Allow }

    public class CoreWebView2Environment
    {
        // A browser folder that does not exist stands for a machine without the runtime. Like the
        // real runtime, it always completes later, from the message loop.
        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            await Task.Yield();
            string folder = browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
            {
                throw new WebView2RuntimeNotFoundException("No browser runtime in " + folder);
            }
            if (userDataFolder != null)
            {
                Directory.CreateDirectory(userDataFolder);
            }
            return new CoreWebView2Environment();
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsBuiltInErrorPageEnabled { get; set; } = true;
        /// <summary>
        /// A fixed text here, where the real runtime starts from the browser's own user agent
        /// string.
        /// </summary>
        public string UserAgent { get; set; } = "Mozilla/5.0 (WebView2 stand-in)";
    }

    public class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        internal CoreWebView2PermissionRequestedEventArgs(CoreWebView2PermissionKind permissionKind, string uri)
        {
            PermissionKind = permissionKind;
            Uri = uri;
        }

        public CoreWebView2PermissionKind PermissionKind { get; }
        public string Uri { get; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess)
        {
            IsSuccess = isSuccess;
        }

        public bool IsSuccess { get; }
    }

    public class CoreWebView2
    {
        private readonly Control _control;
        private readonly List<string> _documentScripts = new List<string>();
        private int _navigation;
        private string _source;

        internal CoreWebView2(Control control)
        {
            _control = control;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs> ContextMenuRequested;
        // Raised only by a page's script, which nothing here runs.
#pragma warning disable CS0067
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning restore CS0067
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>
        /// The script is only stored and never run, unlike the real runtime, which runs it on each
        /// new document; the id returned is the list's count.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            _documentScripts.Add(javaScript);
            return Task.FromResult(_documentScripts.Count.ToString());
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            // Nothing runs: the script goes to standard output and the result is always the text
            // null, where the real runtime runs it in the page.
            Console.WriteLine("script: " + javaScript.Replace("\r", " ").Replace("\n", " "));
            return Task.FromResult("null");
        }

        public void Navigate(string uri)
        {
            int navigation = ++_navigation;
            _source = uri;
            string userAgent = Settings.UserAgent;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                bool isSuccess = false;
                string title = "";
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(uri);
                    request.UserAgent = userAgent;
                    using (var response = (HttpWebResponse)request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        title = Regex.Match(reader.ReadToEnd(), "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value.Trim();
                        isSuccess = (int)response.StatusCode >= 200 && (int)response.StatusCode < 300;
                    }
                }
                catch (Exception) { }

                try
                {
                    _control.BeginInvoke(new Action(() =>
                    {
                        // A later Navigate or a Stop drops this one.
                        if (navigation != _navigation) return;
                        _control.Text = uri + Environment.NewLine + title;
                        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(isSuccess));
                    }));
                }
                catch (InvalidOperationException) { } // the control is gone
            });
        }

        public void Reload()
        {
            Navigate(_source);
        }

        public void Stop()
        {
            _navigation++;
        }

        internal void RaiseContextMenuRequested()
        {
            ContextMenuRequested?.Invoke(this, new CoreWebView2ContextMenuRequestedEventArgs());
        }
    }
}
