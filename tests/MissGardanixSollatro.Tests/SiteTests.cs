/*
 * Runs MainForm against SiteListener to check the first page load, the offline screen and its
 * retry, and the forced update screen. VersionReplyRules feeds several version-check replies
 * through RequiredVersionShown, which starts a site with each reply, waits for the form's single
 * check and reads the version label if the update screen appeared.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using MissGardanixSollatroApp;
using Xunit;
using static MissGardanixSollatro.Tests.AppHarness;

namespace MissGardanixSollatro.Tests
{
    /// <summary>Start, offline screen and forced update, against the tests' own site.</summary>
    public class SiteTests
    {
        [Fact]
        public void StartOpensTheLoginPageWithTheAppUserAgent()
        {
            using (var site = new SiteListener())
            {
                Run(form =>
                {
                    var webView = Field<WebView2>(form, "webView");
                    WaitFor(() => webView.Text.Contains("Login"), "the login page");
                    // The log must hold a GET of /login whose user agent ends with the app's tag.
                    Assert.Contains(site.Requests, r => r.StartsWith("GET /login |") && r.EndsWith(" MissGardanixApp/Windows MissGardanixVersion/1"));
                    Assert.True(webView.Visible);
                    Assert.False(Field<Panel>(form, "offlinePanel").Visible);
                    Assert.Equal("Miss gardanix sollatro", form.Text);
                    // Samples the icon's centre pixel, expected to be the dark colour 15, 23, 42.
                    Assert.Equal(Color.FromArgb(15, 23, 42).ToArgb(), form.Icon.ToBitmap().GetPixel(16, 16).ToArgb());
                });
            }
        }

        [Fact]
        public void SiteDownShowsOfflineScreenAndRetryBringsTheBrowserBack()
        {
            Run(form =>
            {
                var webView = Field<WebView2>(form, "webView");
                var offlinePanel = Field<Panel>(form, "offlinePanel");
                // No SiteListener runs yet, so the port is closed and the first load fails.
                WaitFor(() => offlinePanel.Visible, "the offline screen");
                Assert.False(webView.Visible);
                Assert.Contains(offlinePanel.Controls[0].Controls.OfType<Label>(), l => l.Text == "لا يوجد اتصال بالإنترنت");

                using (var site = new SiteListener())
                {
                    // The offline panel's first child holds exactly one button, taken as Retry;
                    // the site is already up before the click.
                    offlinePanel.Controls[0].Controls.OfType<Button>().Single().PerformClick();
                    WaitFor(() => webView.Text.Contains("Login"), "the login page after Retry");
                    // One request only, since the failed first load never reached this listener.
                    Assert.Equal(1, site.Count("/login"));
                    Assert.False(offlinePanel.Visible);
                    Assert.True(webView.Visible);
                }
            });
        }

        [Fact]
        public void RequiredUpdateShowsUpdateScreenWithBothVersions()
        {
            // Slashes are escaped as \/ as the portal's JSON does; the check on
            // _pendingDownloadUrl shows the form unescapes them.
            string reply = "{\"update_required\":true,\"required_min_version\":3,\"download_url\":\"" + Site.Replace("/", "\\/") + "\\/app-setup.exe\"}";
            using (new SiteListener(reply))
            {
                Run(form =>
                {
                    var updatePanel = Field<Panel>(form, "updatePanel");
                    WaitFor(() => updatePanel.Visible, "the update screen");
                    // Gives the form time to fill the label after the panel shows.
                    Pump(300);
                    string versions = Field<Label>(form, "lblUpdateVersion").Text;
                    // The label shows the app's own v1 first and the required v3 at its end.
                    Assert.Contains("v1 ", versions);
                    Assert.EndsWith("v3", versions);
                    Assert.False(Field<WebView2>(form, "webView").Visible);
                    Assert.False(Field<Panel>(form, "offlinePanel").Visible);
                    Assert.Equal(Site + "/app-setup.exe", Field<string>(form, "_pendingDownloadUrl"));
                });
            }
        }

        [Fact]
        public void VersionReplyRules()
        {
            // Key order does not matter; a non-numeric minimum shows v0 and a missing one v2;
            // update_required false shows no update screen at all.
            Assert.EndsWith("v4", RequiredVersionShown("{\"update_required\":true,\"download_url\":\"x\",\"required_min_version\":4}"));
            Assert.EndsWith("v0", RequiredVersionShown("{\"update_required\":true,\"required_min_version\":\"four\",\"download_url\":\"x\"}"));
            Assert.EndsWith("v2", RequiredVersionShown("{\"update_required\":true}"));
            Assert.Null(RequiredVersionShown("{\"update_required\":false,\"required_min_version\":4}"));
        }

        /// <summary>The update screen's version label for a reply, or null when no update screen shows.</summary>
        private static string RequiredVersionShown(string reply)
        {
            string shown = null;
            using (var site = new SiteListener(reply))
            {
                Run(form =>
                {
                    // Waits for exactly one check carrying platform=windows and version=1, then
                    // pumps 700 ms so the form can act on the reply before the panel is read.
                    WaitFor(() => site.Count("/api/app-version-check?platform=windows&version=1") == 1, "the version check");
                    Pump(700);
                    if (Field<Panel>(form, "updatePanel").Visible) shown = Field<Label>(form, "lblUpdateVersion").Text;
                });
            }
            return shown;
        }
    }
}
