/*
 * Checks MainForm's guards against screen recorders, outside links, developer keys and a missing
 * browser runtime, mostly by driving the form through AppHarness.Run and reaching its private
 * members by reflection. Scripts the form runs are seen on standard output, where the WebView2
 * stub writes each one, and browser events that only a page's script would fire are raised by hand
 * with AppHarness.Raise. The private rule methods IsBlacklistedRecorder and
 * IsExternalLaunchAllowed are also called directly with tables of inputs.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using MissGardanixSollatroApp;
using Xunit;
using static MissGardanixSollatro.Tests.AppHarness;

namespace MissGardanixSollatro.Tests
{
    /// <summary>Lock-down, outside links, recorder guard, missing runtime and keys.</summary>
    public class JobTests
    {
        [Fact]
        public void RecorderHidesTheBrowserUntilItEnds()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // A copy of sleep named obs64 gives a real process with a recorder's name that lives
            // as long as its argument says, here 60 seconds.
            File.Copy("/bin/sleep", Path.Combine(folder, "obs64"));
            TextWriter console = Console.Out;
            var output = new StringWriter();
            // Standard output is captured because the stub's ExecuteScriptAsync writes each script
            // there, so the text shows which scripts the form ran.
            Console.SetOut(output);
            try
            {
                using (new SiteListener())
                {
                    Run(form =>
                    {
                        var webView = Field<WebView2>(form, "webView");
                        var warning = Field<Panel>(form, "recorderWarningPanel");
                        WaitFor(() => webView.Text.Contains("Login"), "the login page");
                        Process recorder = Process.Start(Path.Combine(folder, "obs64"), "60");
                        try
                        {
                            WaitFor(() => warning.Visible, "the recorder warning");
                            Assert.EndsWith(": obs64", Field<Label>(form, "lblRecorderBadge").Text);
                            Assert.False(webView.Visible);
                            Assert.Contains("el.pause();", output.ToString());
                            Assert.Contains("onRecordingSoftwareDetected('obs64')", output.ToString());
                        }
                        finally
                        {
                            // Killed in finally so a failed assertion does not leave it running,
                            // and waited on so its exit has happened before the browser is
                            // expected back.
                            recorder.Kill();
                            recorder.WaitForExit();
                        }
                        WaitFor(() => !warning.Visible && webView.Visible, "the browser back");
                        Assert.Contains("onRecordingSoftwareCleared()", output.ToString());
                    });
                }
            }
            finally
            {
                // Restores the real console and removes the copied binary even when the test
                // fails.
                Console.SetOut(console);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void RecorderNameRules()
        {
            Func<string, bool> blacklisted = name => (bool)Call(typeof(MainForm), null, "IsBlacklistedRecorder", name);
            // These cases pin the rule down: matches ignore case and may sit inside a longer name,
            // as in mybandicam and streamlabs obs.
            foreach (string name in new[] { "OBS64", "obs", "ShareX", "Snagit64", "obs-studio", "obs_helper", "mybandicam", "TechSmithCamtasia2", "streamlabs obs", "icecreamscreenrecorder7" })
            {
                Assert.True(blacklisted(name), name);
            }
            // Near misses such as obsidian and sharex2 are rejected, as are null and the empty
            // string.
            foreach (string name in new[] { null, "", "recorder", "obsidian", "sharex2", "firefox" })
            {
                Assert.False(blacklisted(name), name);
            }
        }

        [Fact]
        public void BrowserIsLockedDown()
        {
            Run(form =>
            {
                var webView = Field<WebView2>(form, "webView");
                // No SiteListener runs here, so the page never loads; the test only needs the
                // browser object the form set up.
                WaitFor(() => webView.CoreWebView2 != null, "the browser");
                CoreWebView2 core = webView.CoreWebView2;
                Assert.False(core.Settings.IsStatusBarEnabled);
                Assert.False(core.Settings.AreDevToolsEnabled);
                Assert.False(core.Settings.AreDefaultContextMenusEnabled);
                Assert.False(core.Settings.IsBuiltInErrorPageEnabled);
                Assert.EndsWith(" MissGardanixApp/Windows MissGardanixVersion/1", core.Settings.UserAgent);

                var menu = NewArgs<CoreWebView2ContextMenuRequestedEventArgs>();
                Raise(core, "ContextMenuRequested", menu);
                // Handled true means the form suppressed the page's own context menu.
                Assert.True(menu.Handled);

                foreach (var kind in new[] { CoreWebView2PermissionKind.Camera, CoreWebView2PermissionKind.Microphone, CoreWebView2PermissionKind.UnknownPermission })
                {
                    var permission = NewArgs<CoreWebView2PermissionRequestedEventArgs>(kind, Site + "/");
                    Raise(core, "PermissionRequested", permission);
                    // Camera and microphone requests from the site are allowed, while
                    // UnknownPermission keeps Default and so is left to the browser.
                    Assert.Equal(kind == CoreWebView2PermissionKind.UnknownPermission ? CoreWebView2PermissionState.Default : CoreWebView2PermissionState.Allow, permission.State);
                }
                var foreign = NewArgs<CoreWebView2PermissionRequestedEventArgs>(CoreWebView2PermissionKind.Camera, "https://elsewhere.example/");
                Raise(core, "PermissionRequested", foreign);
                // The same camera request from another origin is not granted.
                Assert.Equal(CoreWebView2PermissionState.Default, foreign.State);
            });
        }

        [Fact]
        public void OutsideLinksLeaveTheBrowser()
        {
            Run(form =>
            {
                var webView = Field<WebView2>(form, "webView");
                WaitFor(() => webView.CoreWebView2 != null, "the browser");
                var onSite = NewArgs<CoreWebView2NewWindowRequestedEventArgs>(Site + "/lessons/5");
                Raise(webView.CoreWebView2, "NewWindowRequested", onSite);
                // Handled stays false, so an on-site link is left to the browser itself.
                Assert.False(onSite.Handled);

                // Mono here cannot hand an address to the shell: an allowed one shows its hand-off
                // as the exception of Process.Start.
                foreach (string url in new[] { "https://elsewhere.example/page", "tel:+201000000000", "mailto:help@elsewhere.example", "https://wa.me/201000000000", "javascript:alert(1)" })
                {
                    var args = NewArgs<CoreWebView2NewWindowRequestedEventArgs>(url);
                    Exception handOff = Record.Exception(() => Raise(webView.CoreWebView2, "NewWindowRequested", args));
                    Assert.True(args.Handled, url);
                    // javascript: is marked handled yet raises no exception, so it is swallowed
                    // without any launch attempt.
                    if (url.StartsWith("javascript:")) Assert.Null(handOff);
                    else Assert.IsType<Win32Exception>(handOff);
                }
            });
        }

        [Fact]
        public void ExternalLaunchRules()
        {
            Func<string, bool> allowed = url => (bool)Call(typeof(MainForm), null, "IsExternalLaunchAllowed", url);
            // Allowed: http and https in any letter case, mailto, tel and whatsapp.
            foreach (string url in new[] { "http://a.example/", "HTTPS://a.example/x", "mailto:a@a.example", "tel:+20100", "whatsapp://send?phone=20100" })
            {
                Assert.True(allowed(url), url);
            }
            // Script and file addresses, relative paths, the empty string and null are all
            // refused.
            foreach (string url in new[] { "javascript:alert(1)", "file:///etc/passwd", "lessons/5", "", null })
            {
                Assert.False(allowed(url), url);
            }
        }

        [Fact]
        public void DeveloperKeysAreSwallowedAndF5Reloads()
        {
            using (var site = new SiteListener())
            {
                Run(form =>
                {
                    WaitFor(() => Field<WebView2>(form, "webView").Text.Contains("Login"), "the login page");
                    // Calls the form's ProcessCmdKey directly; true means the key was consumed and
                    // not passed on.
                    Func<Keys, bool> press = keys => (bool)Call(typeof(MainForm), form, "ProcessCmdKey", new Message(), keys);
                    foreach (Keys keys in new[] { Keys.F12, Keys.Control | Keys.Shift | Keys.I, Keys.Control | Keys.Shift | Keys.J, Keys.Control | Keys.Shift | Keys.C, Keys.Control | Keys.U })
                    {
                        Assert.True(press(keys), keys.ToString());
                    }
                    // Still one login request after the swallowed keys, so none of them reloaded
                    // the page; F5 must then cause exactly a second one.
                    Assert.Equal(1, site.Count("/login"));
                    Assert.True(press(Keys.F5));
                    WaitFor(() => site.Count("/login") == 2, "the reload");
                });
            }
        }

        [Fact]
        public void MissingRuntimeShowsLoadingThenAsksToOpenTheDownloadPage()
        {
            // A folder that does not exist makes the stub's CreateAsync throw
            // WebView2RuntimeNotFoundException, as on a machine without the runtime.
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
            try
            {
                Run(form =>
                {
                    var webView = Field<WebView2>(form, "webView");
                    var loading = Field<Panel>(form, "loadingPanel");
                    bool loadingShown = false;
                    // Records whether the loading panel was ever shown while the browser was
                    // hidden, in case it is hidden again before the question appears.
                    loading.VisibleChanged += (s, e) => loadingShown |= loading.Visible && !webView.Visible;

                    // The question is modal, so a timer inside its loop reads and closes it.
                    Form question = null;
                    var closer = new Timer { Interval = 50 };
                    closer.Tick += (s, e) =>
                    {
                        // Any open form other than the main one is taken to be the question.
                        question = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                        if (question != null) question.Close();
                    };
                    closer.Start();
                    WaitFor(() => question != null, "the question");
                    closer.Dispose();
                    Assert.True(loadingShown);
                    Assert.Contains("MessageBox", question.GetType().FullName);
                    Assert.Equal("Miss gardanix sollatro", question.Text);
                    // The browser object is never created when the runtime is missing.
                    Assert.Null(webView.CoreWebView2);
                });
            }
            finally
            {
                // Clears the variable so later tests get a working runtime again.
                Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null);
            }
        }
    }
}
