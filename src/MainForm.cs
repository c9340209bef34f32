/*
 * Hosts a lessons website inside a WebView2 browser window and lays full-window panels over it for
 * the loading, offline, recorder-warning and forced-update states. The constructor builds the
 * controls, starts the browser asynchronously, and turns on capture exclusion. It also starts a
 * two-second UI-thread timer that scans process names and swaps the browser for a warning panel
 * while a listed name is running. Browser startup injects a page script, locks down settings,
 * routes new windows and permission prompts, and starts a background version check that can
 * replace the page with the update panel. If the browser runtime is missing, it is downloaded,
 * installed silently and startup runs again. These paths coordinate only through the Visible flags
 * of the shared webView and panels.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MissGardanixSollatroApp
{
    /// <summary>
    /// Main window. Every panel is docked to fill the client area, so which one the user sees
    /// depends only on the Visible flags and the BringToFront calls spread over the methods below.
    /// </summary>
    public class MainForm : Form
    {
        // ثوابت حماية الشاشة من تصوير وتسجيل الفيديو (DXGI / Desktop Duplication API)
        private const uint WDA_MONITOR = 0x00000001;
        /// <summary>
        /// Affinity values for SetWindowDisplayAffinity. The exclude value is always tried first,
        /// and the monitor value is applied only when that call reports failure.
        /// </summary>
        private const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;
        /// <summary>
        /// Win32 call that returns nonzero on success and zero on failure. SetLastError keeps the
        /// error code available through Marshal, but the callers here check only for the zero
        /// result.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint SetWindowDisplayAffinity(IntPtr hWnd, uint dwAffinity);

        // The site's address, read once; MISSGARDANIX_SITE_URL points the app at another server.
        private static readonly string SITE_URL = Environment.GetEnvironmentVariable("MISSGARDANIX_SITE_URL") ?? "https://lessons-portal.example";
        /// <summary>
        /// Loaded at startup and by the offline Retry button. Because it is plain concatenation, a
        /// SITE_URL ending in a slash gives a path with a double slash before login.
        /// </summary>
        private static readonly string START_URL = SITE_URL + "/login";

        /// <summary>
        /// Shared view state. Code running on background threads touches these controls only
        /// through Invoke, and startup and retry logic decide what shows by flipping their Visible
        /// flags.
        /// </summary>
        private WebView2 webView;
        private Panel offlinePanel;
        private Panel loadingPanel;
        private Label loadingLabel;
        private ProgressBar loadingBar;

        /// <summary>
        /// Warning screen controls. Each detection rewrites the badge and button text with the
        /// found process name, and the button stays disabled, so it only carries text.
        /// </summary>
        private Panel recorderWarningPanel;
        private Label lblRecorderTitle;
        private Label lblRecorderBadge;
        private Label lblRecorderDesc;
        private Button btnRecorderStatus;
        /// <summary>
        /// A WinForms timer, so Tick runs on the UI thread, and a slow process scan holds up
        /// painting and input for that long.
        /// </summary>
        private System.Windows.Forms.Timer processMonitorTimer;

        // لوحة وشاشة التحديث الإجباري للنسخة القديمة
        private Panel updatePanel;
        /// <summary>
        /// Update screen labels and button. CheckAppVersion rewrites lblUpdateVersion with the
        /// server's minimum version when an update is required.
        /// </summary>
        private Label lblUpdateTitle;
        private Label lblUpdateDesc;
        private Label lblUpdateVersion;
        private Button btnDownloadUpdate;

        // قائمة برامج التسجيل المحظورة
        private static readonly string[] BlacklistedRecorders = new string[]
        {
            "obs64", "obs32", "obs", "bdcam", "camtasia", "camrecorder", "fraps", "bandicam",
            "action", "icecreamscreenrecorder", "screencast", "screenrecorder",
            "snippingtool", "snipaste", "sharex", "lightshot", "recorder", "captura",
            "streamlabs", "mirillis", "loom", "screencastify", "flashback"
        };
        /// <summary>
        /// Target of the update button. It starts as the setup path on SITE_URL and is replaced on
        /// the UI thread by any download_url the version check returns.
        /// </summary>
        private string _pendingDownloadUrl = SITE_URL + "/app-setup.exe";
        /// <summary>
        /// Sent in the version-check query string, the check's user agent and the browser user
        /// agent, so the server sees the same number on every request.
        /// </summary>
        private const int APP_VERSION = 1; // رقم إصدار التطبيق الحالي المعتمد للمقارنة والتحديث

        /// <summary>
        /// Remembers whether the previous scan found a recorder, so the cleared handler runs once
        /// on the found-to-gone transition rather than on every quiet tick.
        /// </summary>
        private bool _lastRecorderDetected = false;

        /// <summary>
        /// Controls are built before the browser starts because InitWebView reads webView and
        /// offlinePanel. InitWebView returns at its first await, so capture protection and the
        /// timer are set up while the browser environment is still being created.
        /// </summary>
        public MainForm()
        {
            this.Text = "Miss gardanix sollatro";
            this.Width = 1280;
            this.Height = 820;
            this.MinimumSize = new System.Drawing.Size(960, 600);
            WindowState = FormWindowState.Maximized; // عرض كامل الشاشة افتراضياً للنسخة الكمبيوتر
            StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = System.Drawing.Color.FromArgb(15, 23, 42); // اللون الكحلي الفاخر لتطبيقات SaaS

            // تحميل أيقونة البرنامج (icon.ico)
            try
            {
                // The icon comes from an embedded resource. If the name is absent the stream is
                // null and the default icon stays, and any decode error is dropped by the empty
                // catch.
                using (Stream iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Resource.icon.ico"))
                {
                    if (iconStream != null)
                    {
                        this.Icon = new Icon(iconStream);
                    }
                }
            }
            catch { }

            InitComponents();
            InitWebView();
            // Reading Handle inside this call creates the window handle if it does not exist yet,
            // which also fires OnHandleCreated, so the affinity can be applied twice at startup.
            InitScreenCaptureProtection();
        }

        /// <summary>
        /// تفعيل وتكثيف حماية تسجيل الفيديوهات والصور بتقنية DXGI لمنع تسجيل أي برامج مشابهة مثل OBS Studio أو Camtasia.
        /// </summary>
        private void InitScreenCaptureProtection()
        {
            // A zero result means the exclude call failed, so the monitor mode is applied instead,
            // and its own result is not checked. Any exception is swallowed so that the timer
            // below still starts.
            try
            {
                // تطبيق WDA_EXCLUDEFROMCAPTURE لمنع التقاط النافذة بالكامل في كافة برامج التسجيل (OBS، Camtasia، إلخ)
                uint res = SetWindowDisplayAffinity(this.Handle, WDA_EXCLUDEFROMCAPTURE);
                if (res == 0)
                {
                    SetWindowDisplayAffinity(this.Handle, WDA_MONITOR);
                }
            }
            catch { }

            // تشغيل مؤقت مراقب لمسح العمليات النشطة وإيقاف عرض الفيديو فوراً
            processMonitorTimer = new System.Windows.Forms.Timer();
            // At 2000 ms, a listed program started just after a tick can run for up to about two
            // seconds before the next scan hides the browser.
            processMonitorTimer.Interval = 2000; // مسح كل ثانيتين للرصد الفوري
            processMonitorTimer.Tick += (sender, e) =>
            {
                CheckForRecordingSoftware();
            };
            processMonitorTimer.Start();
        }

        /// <summary>
        /// Decides only from the name string. The name is lowercased with the invariant culture,
        /// then checked against exact names and then a few prefix and substring patterns. Process
        /// names arrive without the .exe extension, so the entries are bare names. Example: 'Foo'
        /// becomes 'foo', matches neither test and returns false; null or empty returns false
        /// before any lowercasing.
        /// </summary>
        private static bool IsBlacklistedRecorder(string processName)
        {
            if (string.IsNullOrEmpty(processName)) return false;
            string p = processName.ToLowerInvariant();

            // الاسماء الصريحة الشاملة لكل البرامج القرصنة
            if (p == "obs64" || p == "obs32" || p == "obs" || p == "bdcam" || p == "bandicam" || 
                p == "camrecorder" || p == "camtasia" || p == "camtasiastudio" || p == "fraps" || 
                p == "sharex" || p == "lightshot" || p == "snippingtool" || p == "screensketch" || 
                p == "snipaste" || p == "captura" || p == "action" || p == "action_x64" || 
                p == "action_x86" || p == "loom" || p == "flashback" || p == "screencastify" ||
                p == "gamebar" || p == "bcastdvr" || p == "gamebarft" || p == "snagit" || 
                p == "snagit32" || p == "snagit64" || p == "fscapture" || p == "apowerrec" || p == "debut")
            {
                // An exact hit means the whole lowercased name equals one entry. A name that
                // merely contains an entry falls through to the pattern test below.
                return true;
            }

            // مطابقة الأنماط الاحترافية لعمليات وبرامج الـ OBS والمسجلات
            if (p.StartsWith("obs-") || p.StartsWith("obs_") || p.Contains("bandicam") || 
                p.Contains("camtasia") || p.Contains("streamlabs") || p.Contains("icecreamscreenrecorder"))
            {
                return true;
            }

            // Names matched by neither the exact list nor the patterns count as not recording.
            return false;
        }

        /// <summary>
        /// مسح وفحص جميع العمليات النشطة في النظام فوراً للكشف عن برامج التسجيل.
        /// عند اكتشافها يتم إخفاء متصفح الويب (webView) والفيديوهات عرضاً، والإبلاغ فوراً.
        /// </summary>
        private void CheckForRecordingSoftware()
        {
            // The whole scan is wrapped in a try, so a failure while listing processes leaves the
            // previous detection state untouched until the next tick.
            try
            {
                Process[] processes = Process.GetProcesses();
                string foundName = null;

                // The loop stops at the first listed name, so only one program is reported even
                // when several run. Each lookup has its own try because reading ProcessName throws
                // for a process that exited after the snapshot was taken.
                foreach (var p in processes)
                {
                    try
                    {
                        if (IsBlacklistedRecorder(p.ProcessName))
                        {
                            foundName = p.ProcessName;
                            break;
                        }
                    }
                    catch { }
                }

                // While a recorder keeps running, detection calls the handler on every tick,
                // pausing page video again each time; clearing fires once. Example: scans found,
                // found, none, none call detected twice and cleared once.
                if (foundName != null)
                {
                    _lastRecorderDetected = true;
                    HandleRecorderDetected(foundName);
                }
                else if (_lastRecorderDetected)
                {
                    _lastRecorderDetected = false;
                    HandleRecorderCleared();
                }
            }
            catch { }
        }

        /// <summary>
        /// عند كشف برنامج تسجيل: يخفي عارض الويب (WebView2) وما عليه من فيديوهات
        /// ويعرض لوحة تحذيرية احترافية باسم البرنامج المكتشف، معالجاً أمر إيقاف الفيديو
        /// داخل المتصفح ومزامنة حالته مع واجهة ويندوز في نفس الثانية لمنع تصوير الصفحة.
        /// </summary>
        private void HandleRecorderDetected(string recorderName)
        {
            try
            {
                // The timer ticks on the UI thread, so Invoke runs this block in place at once.
                // Invoke would also let the block reach the controls if the method were called
                // from another thread.
                this.Invoke(new MethodInvoker(() =>
                {
                    // تحديث اسم البرنامج في عناصر العرض التحذيرية
                    if (lblRecorderBadge != null)
                    {
                        lblRecorderBadge.Text = "🛑 البرنامج المكتشف: " + recorderName;
                    }
                    if (btnRecorderStatus != null)
                    {
                        btnRecorderStatus.Text = "أغلِق " + recorderName + " أولاً للاستئناف";
                    }

                    // إظهار لوحة التحذير وإخفاء مشغل المتصفح فوراً
                    if (recorderWarningPanel != null)
                    {
                        // BringToFront lifts the warning above any other visible panel, the update
                        // screen included.
                        recorderWarningPanel.Visible = true;
                        recorderWarningPanel.BringToFront();
                    }
                    if (webView != null)
                    {
                        webView.Visible = false;
                    }
                }));

                // إيقاف تشغيل جميع عناصر الفيديو داخل صفحة الويب وإرسال إشعار برمجي
                if (webView != null && webView.CoreWebView2 != null)
                {
                    // Escapes the name for a single-quoted JavaScript literal. Backslashes are
                    // doubled first so the backslashes added for quotes and line breaks are not
                    // doubled again. Example: a'b becomes a\'b and a\b becomes a\\b.
                    string safeName = (recorderName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
                    // Every video element on the page is paused, not only the playing one. The
                    // page may define onRecordingSoftwareDetected; the typeof check and the try
                    // keep the script from throwing when it does not.
                    string js = "try { var v = document.querySelectorAll('video'); v.forEach(function(el){ el.pause(); }); if (typeof onRecordingSoftwareDetected === 'function') onRecordingSoftwareDetected('" + safeName + "'); } catch(e){}";
                    // The returned task is not awaited, so script completion and script errors are
                    // never observed here. Before browser startup finishes, CoreWebView2 is null
                    // and only the panel swap above takes effect.
                    webView.CoreWebView2.ExecuteScriptAsync(js);
                }
            }
            catch { }
        }

        /// <summary>
        /// عند إغلاق جميع برامج التسجيل: يزيل لوحة التحذير ويعيد عرض المشغل فيرى الطالب دروسه مرة أخرى بسلاسة مطلقة.
        /// </summary>
        private void HandleRecorderCleared()
        {
            try
            {
                // The browser is shown again only when neither the offline nor the loading panel
                // is visible, so clearing a recorder does not cover a network-error screen or
                // runtime install progress.
                this.Invoke(new MethodInvoker(() =>
                {
                    if (recorderWarningPanel != null)
                    {
                        recorderWarningPanel.Visible = false;
                    }
                    if (webView != null && (offlinePanel == null || !offlinePanel.Visible) && (loadingPanel == null || !loadingPanel.Visible))
                    {
                        webView.Visible = true;
                    }
                }));

                if (webView != null && webView.CoreWebView2 != null)
                {
                    // Lets the page undo whatever its detection callback did. Videos paused
                    // earlier are not resumed from here.
                    string js = "try { if (typeof onRecordingSoftwareCleared === 'function') onRecordingSoftwareCleared(); } catch(e){}";
                    webView.CoreWebView2.ExecuteScriptAsync(js);
                }
            }
            catch { }
        }

        // إعادة تطبيق حماية التصوير عند إنشاء مقبض النافذة
        protected override void OnHandleCreated(EventArgs e)
        {
            // Runs for the first handle and for any later re-creation. Affinity belongs to one
            // window handle, and a new handle is a new window without it.
            base.OnHandleCreated(e);
            try
            {
                uint res = SetWindowDisplayAffinity(this.Handle, WDA_EXCLUDEFROMCAPTURE);
                if (res == 0)
                {
                    SetWindowDisplayAffinity(this.Handle, WDA_MONITOR);
                }
            }
            catch { }
        }

        /// <summary>
        /// Creates the browser and four overlay panels, each docked to fill, with every panel
        /// hidden at first. The panels share the dark form background, so swapping them reads as
        /// one screen changing content. Percentage rows above and below auto-sized rows center each
        /// panel's content vertically.
        /// </summary>
        private void InitComponents()
        {
            // WebView Container
            webView = new WebView2
            {
                Dock = DockStyle.Fill
            };
            this.Controls.Add(webView);

            // Loading Screen
            loadingPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(15, 23, 42),
                Visible = false
            };

            TableLayoutPanel loadingLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3
            };
            // The 45/55 split places the label slightly above center. The bar sits in the lower
            // percentage row, centered by its None anchor and pushed down by its top margin.
            loadingLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 45f));
            loadingLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            loadingLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 55f));

            loadingLabel = new Label
            {
                Text = "جاري تهيئة مشغل النظام لأول مرة على هذا الجهاز... يرجى الانتظار ثوانٍ معدودة",
                Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                ForeColor = Color.White,
                AutoSize = true,
                Anchor = AnchorStyles.None,
                TextAlign = ContentAlignment.MiddleCenter
            };

            loadingBar = new ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30,
                Size = new Size(340, 24),
                Anchor = AnchorStyles.None,
                Margin = new Padding(0, 15, 0, 0)
            };

            loadingLayout.Controls.Add(loadingLabel, 0, 1);
            loadingLayout.Controls.Add(loadingBar, 0, 2);
            loadingPanel.Controls.Add(loadingLayout);
            this.Controls.Add(loadingPanel);

            // Offline Panel
            offlinePanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(15, 23, 42),
                Visible = false
            };

            TableLayoutPanel offlineLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4
            };
            // Title and description take the two auto rows, and the retry button lands in the last
            // 60 percent row, centered there by its None anchor.
            offlineLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 40f));
            offlineLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            offlineLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            offlineLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 60f));

            Label offlineTitle = new Label
            {
                Text = "لا يوجد اتصال بالإنترنت",
                Font = new Font("Segoe UI", 18f, FontStyle.Bold),
                ForeColor = Color.White,
                AutoSize = true,
                Anchor = AnchorStyles.None
            };

            Label offlineDesc = new Label
            {
                Text = "يرجى التحقق من اتصال الواي فاي أو بيانات الهاتف والمحاولة مرة أخرى.",
                Font = new Font("Segoe UI", 11f, FontStyle.Regular),
                ForeColor = Color.FromArgb(148, 163, 184),
                AutoSize = true,
                Anchor = AnchorStyles.None,
                Margin = new Padding(0, 10, 0, 20)
            };

            Button btnRetry = new Button
            {
                Text = "🔄 إعادة المحاولة",
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(37, 99, 235),
                FlatStyle = FlatStyle.Flat,
                Size = new Size(180, 48),
                Anchor = AnchorStyles.None,
                Cursor = Cursors.Hand
            };
            btnRetry.FlatAppearance.BorderSize = 0;
            // If the browser finished starting, only the start page is loaded again. Otherwise the
            // whole startup runs again, including environment creation and the runtime-missing
            // check. The browser is shown first, so a failed navigation hides it again through
            // NavigationCompleted.
            btnRetry.Click += (s, e) =>
            {
                offlinePanel.Visible = false;
                webView.Visible = true;
                if (webView.CoreWebView2 != null)
                {
                    webView.CoreWebView2.Navigate(START_URL);
                }
                else
                {
                    InitWebView();
                }
            };

            offlineLayout.Controls.Add(offlineTitle, 0, 1);
            offlineLayout.Controls.Add(offlineDesc, 0, 2);
            offlineLayout.Controls.Add(btnRetry, 0, 3);
            offlinePanel.Controls.Add(offlineLayout);
            this.Controls.Add(offlinePanel);

            // Recording Software Warning Panel (Hidden by default)
            recorderWarningPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = System.Drawing.Color.FromArgb(15, 23, 42),
                Visible = false
            };

            TableLayoutPanel recorderLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                Padding = new Padding(20)
            };
            // A single 100 percent column lets the None-anchored controls center horizontally. The
            // 35 and 65 percent rows frame the three auto rows, and the button sits in the last
            // percentage row.
            recorderLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            recorderLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 35f));
            recorderLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            recorderLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            recorderLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            recorderLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 65f));

            lblRecorderTitle = new Label
            {
                Text = "⚠️ تم حظر عرض المحتوى: تم اكتشاف برنامج تسجيل نشط",
                Font = new Font("Segoe UI", 16f, FontStyle.Bold),
                ForeColor = System.Drawing.Color.White,
                AutoSize = true,
                Anchor = AnchorStyles.None,
                TextAlign = ContentAlignment.MiddleCenter
            };

            lblRecorderBadge = new Label
            {
                Text = "البرنامج المكتشف: obs64",
                Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                ForeColor = System.Drawing.Color.FromArgb(239, 68, 68),
                BackColor = System.Drawing.Color.FromArgb(30, 27, 46),
                AutoSize = true,
                Anchor = AnchorStyles.None,
                Padding = new Padding(15, 8, 15, 8),
                Margin = new Padding(0, 15, 0, 15),
                TextAlign = ContentAlignment.MiddleCenter
            };

            lblRecorderDesc = new Label
            {
                Text = "لحماية المحتوى التعليمي، تم إيقاف عرض المحتوى فوراً.\nيرجى إغلاق برنامج التسجيل بالكامل من جهازك لتتمكن من المتابعة.",
                Font = new Font("Segoe UI", 11f, FontStyle.Regular),
                ForeColor = System.Drawing.Color.FromArgb(148, 163, 184),
                AutoSize = true,
                Anchor = AnchorStyles.None,
                TextAlign = ContentAlignment.MiddleCenter,
                Margin = new Padding(0, 0, 0, 20)
            };

            // Disabled, so it only shows the instruction; the warning clears only when the timer
            // sees the process gone.
            btnRecorderStatus = new Button
            {
                Text = "أغلِق برنامج التسجيل أولاً للاستئناف",
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                ForeColor = System.Drawing.Color.White,
                BackColor = System.Drawing.Color.FromArgb(220, 38, 38),
                FlatStyle = FlatStyle.Flat,
                Size = new Size(320, 48),
                Anchor = AnchorStyles.None,
                Enabled = false
            };
            btnRecorderStatus.FlatAppearance.BorderSize = 0;

            recorderLayout.Controls.Add(lblRecorderTitle, 0, 1);
            recorderLayout.Controls.Add(lblRecorderBadge, 0, 2);
            recorderLayout.Controls.Add(lblRecorderDesc, 0, 3);
            recorderLayout.Controls.Add(btnRecorderStatus, 0, 4);
            recorderWarningPanel.Controls.Add(recorderLayout);
            this.Controls.Add(recorderWarningPanel);

            // Update Panel (Hidden by default)
            updatePanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = System.Drawing.Color.FromArgb(15, 23, 42),
                Visible = false
            };

            TableLayoutPanel updateLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                Padding = new Padding(25)
            };
            updateLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            updateLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 35f));
            updateLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            updateLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            updateLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            updateLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 65f));

            lblUpdateTitle = new Label
            {
                Text = "🚀 يتوفر تحديث جديد وهام لبرنامج الكمبيوتر",
                Font = new Font("Segoe UI", 18f, FontStyle.Bold),
                ForeColor = System.Drawing.Color.White,
                AutoSize = true,
                Anchor = AnchorStyles.None,
                TextAlign = ContentAlignment.MiddleCenter
            };

            // The initial text carries only the current version. CheckAppVersion rewrites the
            // whole label with the server's minimum.
            lblUpdateVersion = new Label
            {
                Text = "إصدارك الحالي: v" + APP_VERSION + "  |  الإصدار المطلوب: v...",
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                ForeColor = System.Drawing.Color.FromArgb(56, 189, 248),
                BackColor = System.Drawing.Color.FromArgb(30, 41, 59),
                AutoSize = true,
                Anchor = AnchorStyles.None,
                Padding = new Padding(16, 8, 16, 8),
                Margin = new Padding(0, 15, 0, 15),
                TextAlign = ContentAlignment.MiddleCenter
            };

            lblUpdateDesc = new Label
            {
                Text = "تم إطلاق تحديث جديد للبرنامج يحتوي على تحسينات أمنية وإصلاحات لمشغل الفيديو.\nيرجى تحميل الإصدار الجديد لتتمكن من متابعة الدروس والمحاضرات بأمان.",
                Font = new Font("Segoe UI", 11f, FontStyle.Regular),
                ForeColor = System.Drawing.Color.FromArgb(148, 163, 184),
                AutoSize = true,
                Anchor = AnchorStyles.None,
                TextAlign = ContentAlignment.MiddleCenter,
                Margin = new Padding(0, 0, 0, 25)
            };

            btnDownloadUpdate = new Button
            {
                Text = "⬇️ اضغط هنا لتحميل التحديث الجديد الآن",
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                ForeColor = System.Drawing.Color.White,
                BackColor = System.Drawing.Color.FromArgb(37, 99, 235),
                FlatStyle = FlatStyle.Flat,
                Size = new Size(340, 52),
                Cursor = Cursors.Hand,
                Anchor = AnchorStyles.None
            };
            btnDownloadUpdate.FlatAppearance.BorderSize = 0;
            // Opens the download link through the shell, which hands an http address to the
            // default browser. A launch failure is ignored and the update screen stays up.
            btnDownloadUpdate.Click += (s, ev) =>
            {
                try
                {
                    Process.Start(new ProcessStartInfo(_pendingDownloadUrl) { UseShellExecute = true });
                }
                catch { }
            };

            updateLayout.Controls.Add(lblUpdateTitle, 0, 1);
            updateLayout.Controls.Add(lblUpdateVersion, 0, 2);
            updateLayout.Controls.Add(lblUpdateDesc, 0, 3);
            updateLayout.Controls.Add(btnDownloadUpdate, 0, 4);
            updatePanel.Controls.Add(updateLayout);
            this.Controls.Add(updatePanel);
        }

        /// <summary>
        /// Being async void, exceptions after the first await never reach the caller, so the catch
        /// below is the only handler. The method may run again from Retry or after a runtime
        /// install, each time against the same webView control.
        /// </summary>
        private async void InitWebView()
        {
            try
            {
                // Browser profile data, including cookies and cache, lives in a per-user folder
                // under local application data, so the same profile is reused across restarts.
                string localDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MissGardanixSollatro", "UserData");
                // A null browser folder selects the installed runtime. This call is where a
                // missing runtime surfaces as an exception.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, localDataFolder);

                await webView.EnsureCoreWebView2Async(env);
                // Exclusion is also requested on the browser control's own window handle. Its
                // result is ignored and errors are swallowed.
                try
                {
                    // حماية محتوى عارض الويب من عمليات التصوير المباشر والالتقاط
                    SetWindowDisplayAffinity(webView.Handle, WDA_EXCLUDEFROMCAPTURE);
                }
                catch { }

                // حقن البانر الاحترافي ونقل التواريخ والأرقام (يحتفظ بالبيانات طوال فترة عرض الفيديو)
                string scriptSource = @"
(function() {
    window.__IS_SECURE_DESKTOP_APP__ = true;

    var lastClickedVideoInfo = { date: '', name: '', phone: '' };

    function updateOrInjectBanner(date, name, phone) {
        if (!date && lastClickedVideoInfo.date) date = lastClickedVideoInfo.date;
        if (!name && lastClickedVideoInfo.name) name = lastClickedVideoInfo.name;
        if (!phone && lastClickedVideoInfo.phone) phone = lastClickedVideoInfo.phone;

        var bladeDate = document.getElementById('playerTopDate');
        var bladeName = document.getElementById('playerTopStudentName');
        var bladePhone = document.getElementById('playerTopStudentPhone');
        if (bladeDate && bladeName && bladePhone) {
            var oldBanner = document.getElementById('injectedPlayerTopBanner');
            if (oldBanner) oldBanner.remove();
            if (date) bladeDate.textContent = date;
            if (name) bladeName.textContent = name;
            if (phone) bladePhone.textContent = phone;
            return;
        }

        var container = document.getElementById('videoContainerWrapper') || document.querySelector('.modal-body .ratio') || document.querySelector('.modal-body');
        if (!container) return;

        var banner = document.getElementById('injectedPlayerTopBanner');
        if (!banner) {
            banner = document.createElement('div');
            banner.id = 'injectedPlayerTopBanner';
            banner.className = 'position-absolute top-0 start-0 w-100 py-1 px-2 d-flex justify-content-center align-items-center pointer-events-none';
            banner.setAttribute('dir', 'rtl');
            banner.style.cssText = 'z-index: 44; background: linear-gradient(rgba(0,0,0,0.65), transparent); direction: rtl !important; pointer-events: none;';
            banner.innerHTML = 
                '<div class=""d-inline-flex flex-wrap align-items-center justify-content-center gap-2 px-2 py-1 rounded-pill shadow text-center"" dir=""rtl"" style=""direction: rtl !important; background: rgba(15, 23, 42, 0.78); border: 1px solid rgba(255, 255, 255, 0.25); backdrop-filter: blur(4px); font-size: 11.5px; font-family: \'Cairo\', sans-serif;"">' +
                    '<span class=""text-white fw-semibold d-inline-flex align-items-center gap-1"">' +
                        '<i class=""bi bi-play-circle-fill text-danger ms-1"" style=""font-size: 10px;""></i>' +
                        '<span>حصة بتاريخ</span>' +
                        '<bdi id=""injectedTopDate"" class=""text-warning font-monospace fw-bold"" dir=""ltr"">' + (date || '') + '</bdi>' +
                    '</span>' +
                    '<span class=""text-white-50"">|</span>' +
                    '<span class=""text-white d-inline-flex align-items-center gap-1"">' +
                        '<span>للطالب:</span>' +
                        '<strong id=""injectedTopName"" class=""fw-bold text-info"">' + (name || '') + '</strong>' +
                    '</span>' +
                    '<span class=""text-white-50"">|</span>' +
                    '<span class=""text-warning font-monospace fw-semibold d-inline-flex align-items-center gap-1"" dir=""ltr"">' +
                        '<i class=""bi bi-telephone-fill text-success ms-1"" style=""font-size: 9px;""></i>' +
                        '<bdi id=""injectedTopPhone"" dir=""ltr"">' + (phone || '') + '</bdi>' +
                    '</span>' +
                '</div>';
            container.appendChild(banner);
        } else {
            var dEl = document.getElementById('injectedTopDate');
            var nEl = document.getElementById('injectedTopName');
            var pEl = document.getElementById('injectedTopPhone');
            if (dEl && date) dEl.textContent = date;
            if (nEl && name) nEl.textContent = name;
            if (pEl && phone) pEl.textContent = phone;
        }
    }

    document.addEventListener('click', function(e) {
        var btn = e.target.closest('.play-protected-video-btn');
        if (!btn) return;

        var phone = btn.getAttribute('data-watermark-phone') || '';
        var name = btn.getAttribute('data-watermark-name') || '';
        var date = btn.getAttribute('data-date') || '';

        if (!date) {
            var tr = btn.closest('tr');
            if (tr) {
                var firstTd = tr.querySelector('td');
                if (firstTd) date = firstTd.textContent.trim();
            }
        }
        if (!date) {
            var card = btn.closest('.card');
            if (card) {
                var dEl = card.querySelector('.badge, .text-muted, time');
                if (dEl) date = dEl.textContent.trim();
            }
        }
        if (!date) {
            date = new Date().toISOString().slice(0, 10);
        }

        lastClickedVideoInfo = { date: date, name: name, phone: phone };

        setTimeout(function() { updateOrInjectBanner(date, name, phone); }, 80);
        setTimeout(function() { updateOrInjectBanner(date, name, phone); }, 350);
        setTimeout(function() { updateOrInjectBanner(date, name, phone); }, 900);
    }, true);
})();
";
                // The injected script runs in every new document before page scripts. It sets a
                // desktop-app flag on window and listens for clicks on play buttons in the capture
                // phase, so it sees them before page handlers on the target. It reads phone, name
                // and date from data attributes. For the date it falls back to the first cell of
                // the row, then a badge, muted text or time in the card, then today's UTC date as
                // YYYY-MM-DD.
                try
                {
                    // Banner filling is retried 80, 350 and 900 ms after a click because the
                    // player container may not exist yet. When the page has its own playerTop
                    // elements, they receive the text and the injected banner is removed.
                    // Otherwise a banner is appended to the first container found, or updated if
                    // it already exists. A registration failure is ignored and the app runs
                    // without the banner.
                    await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(scriptSource);
                }
                catch { }

                // Status bar, dev tools, default menus and the built-in error page are turned off.
                // With no error page, a failed load is shown only through the offline panel that
                // NavigationCompleted brings up.
                webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                webView.CoreWebView2.Settings.IsBuiltInErrorPageEnabled = false;
                // Appends rather than replaces, so the server sees the normal browser string plus
                // the app marker and version.
                webView.CoreWebView2.Settings.UserAgent = webView.CoreWebView2.Settings.UserAgent + " MissGardanixApp/Windows MissGardanixVersion/" + APP_VERSION;

                // Marks every context-menu request handled, on top of the disabled default menus.
                webView.CoreWebView2.ContextMenuRequested += (s, e) =>
                {
                    e.Handled = true;
                };

                webView.CoreWebView2.PermissionRequested += (s, e) =>
                {
                    // Camera and microphone are granted without asking, but only to the site's own
                    // origin. Other origins and every other permission kind are left to the
                    // default handling.
                    Uri origin;
                    // Origins compare scheme, host and port. Example: a camera request from a page
                    // under SITE_URL with any path passes, while the same host over another scheme
                    // or port is left to default handling.
                    if ((e.PermissionKind == CoreWebView2PermissionKind.Camera || e.PermissionKind == CoreWebView2PermissionKind.Microphone) &&
                        Uri.TryCreate(e.Uri, UriKind.Absolute, out origin) && origin.GetLeftPart(UriPartial.Authority) == new Uri(SITE_URL).GetLeftPart(UriPartial.Authority))
                    {
                        e.State = CoreWebView2PermissionState.Allow;
                    }
                };

                // Chat, phone and mail links, and any address whose text lacks the site host, are
                // kept out of the browser. They go to the shell only if IsExternalLaunchAllowed
                // accepts the scheme. Example: an https link to another host opens in the default
                // browser, and a javascript: link is dropped. Addresses that contain the host text
                // fall through to the default new-window handling.
                webView.CoreWebView2.NewWindowRequested += (s, e) =>
                {
                    string url = e.Uri;
                    if (url.StartsWith("whatsapp://") || url.Contains("wa.me") || url.StartsWith("tel:") || url.StartsWith("mailto:") || !url.Contains(new Uri(SITE_URL).Host))
                    {
                        e.Handled = true;
                        if (IsExternalLaunchAllowed(url))
                        {
                            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                        }
                    }
                };

                // A failed navigation swaps in the offline panel. A success hides it, but shows
                // the browser only when the update screen is not up, so a required update stays in
                // front after reloads.
                webView.CoreWebView2.NavigationCompleted += (s, e) =>
                {
                    if (!e.IsSuccess)
                    {
                        webView.Visible = false;
                        offlinePanel.Visible = true;
                    }
                    else
                    {
                        offlinePanel.Visible = false;
                        if (updatePanel == null || !updatePanel.Visible)
                        {
                            webView.Visible = true;
                        }
                    }
                };

                // فحص سريع لتاريخ إصدارات التحديث الإجباري بلوحة تحكم الموقع
                CheckAppVersion();

                // CheckAppVersion above runs on its own thread, so this page may start loading
                // before the update screen replaces it.
                webView.CoreWebView2.Navigate(START_URL);
            }
            catch (Exception ex)
            {
                // The runtime-missing exception can arrive wrapped, so the inner exception is
                // checked too. Any other startup failure shows the offline screen, whose Retry
                // starts the browser again.
                if (ex is Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException || (ex.InnerException != null && ex.InnerException is Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException))
                {
                    // Runs the installer on a background thread, which calls InitWebView again
                    // once setup ends.
                    InstallWebView2RuntimeAndRetry();
                }
                else
                {
                    webView.Visible = false;
                    offlinePanel.Visible = true;
                }
            }
        }

        /// <summary>
        /// Only the five listed schemes may go to the shell. Relative or unparsable strings, and
        /// any other scheme, are refused. Example: mailto passes, while a file address is rejected.
        /// </summary>
        private static bool IsExternalLaunchAllowed(string url)
        {
            Uri uri;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out uri)) return false;
            string scheme = uri.Scheme.ToLowerInvariant();
            return scheme == Uri.UriSchemeHttp || scheme == Uri.UriSchemeHttps || scheme == Uri.UriSchemeMailto ||
                   scheme == "tel" || scheme == "whatsapp";
        }

        /// <summary>
        /// فحص أحدث إصدار معتمد من خادم الموقع في الخلفية وعرض شاشة التحديث الإجباري عند الحاجة
        /// </summary>
        private void CheckAppVersion()
        {
            // The blocking request runs on a background thread, so it never stalls the UI and does
            // not keep the process alive at exit. Any exception, timeout or non-200 answer leaves
            // the app running as it is.
            new Thread(() =>
            {
                try
                {
                    string apiUrl = SITE_URL + "/api/app-version-check?platform=windows&version=" + APP_VERSION;
                    var request = (HttpWebRequest)WebRequest.Create(apiUrl);
                    request.Timeout = 5000;
                    request.UserAgent = "MissGardanixApp/Windows MissGardanixVersion/" + APP_VERSION;
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            using (var reader = new StreamReader(response.GetResponseStream()))
                            {
                                string resultJson = reader.ReadToEnd();
                                // The reply is searched as text, not parsed. update_required must
                                // appear exactly as quoted, with no space before true, or no
                                // update is assumed.
                                bool updateRequired = resultJson.Contains("\"update_required\":true");
                                if (updateRequired)
                                {
                                    // 2 is used when the key is absent. The key text is 23
                                    // characters, so start points just past its colon, and the
                                    // value runs to the next comma, or to the closing brace when
                                    // it is last. Example: "required_min_version":3, gives '3',
                                    // which parses to 3. A present but unparsable value makes
                                    // TryParse set minVer to 0.
                                    int minVer = 2;
                                    int minVerIdx = resultJson.IndexOf("\"required_min_version\":");
                                    if (minVerIdx >= 0)
                                    {
                                        int start = minVerIdx + 23;
                                        int endIdx = resultJson.IndexOf(",", start);
                                        if (endIdx < 0) endIdx = resultJson.IndexOf("}", start);
                                        if (endIdx > start)
                                        {
                                            int.TryParse(resultJson.Substring(start, endIdx - start).Trim(), out minVer);
                                        }
                                    }

                                    string dlUrl = SITE_URL + "/app-setup.exe";
                                    int downloadIdx = resultJson.IndexOf("\"download_url\":\"");
                                    if (downloadIdx >= 0)
                                    {
                                        int start = downloadIdx + 16;
                                        int endIdx = resultJson.IndexOf("\"", start);
                                        if (endIdx > start)
                                        {
                                            dlUrl = resultJson.Substring(start, endIdx - start).Replace("\\/", "/");
                                        }
                                    }

                                    // Invoke blocks this background thread until the UI work is
                                    // done. Stopping the page and hiding the browser leaves only
                                    // the update panel, and nothing in this class hides that panel
                                    // again.
                                    this.Invoke(new MethodInvoker(() =>
                                    {
                                        _pendingDownloadUrl = dlUrl;
                                        lblUpdateVersion.Text = "إصدارك الحالي: v" + APP_VERSION + "  |  الإصدار المطلوب: v" + minVer;
                                        
                                        if (webView != null)
                                        {
                                            webView.Visible = false;
                                            // Kept in a try because CoreWebView2 is still null if
                                            // the check answers before browser startup completes.
                                            try { webView.CoreWebView2.Stop(); } catch { }
                                        }
                                        if (offlinePanel != null) offlinePanel.Visible = false;
                                        if (updatePanel != null)
                                        {
                                            updatePanel.Visible = true;
                                            updatePanel.BringToFront();
                                        }
                                    }));
                                }
                            }
                        }
                    }
                }
                catch { }
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Shows the loading panel while a background thread downloads the setup program to the
        /// temp folder, runs it silently and waits for it to exit. On success it returns to the UI
        /// thread and runs InitWebView again, which comes back here if the runtime is still absent.
        /// Any failure hides the loading panel and offers to open the same link in the default
        /// browser.
        /// </summary>
        private void InstallWebView2RuntimeAndRetry()
        {
            webView.Visible = false;
            loadingPanel.Visible = true;
            new Thread(() =>
            {
                try
                {
                    string tempExePath = Path.Combine(Path.GetTempPath(), "MicrosoftEdgeWebview2Setup.exe");
                    using (WebClient wc = new WebClient())
                    {
                        // Writes to a fixed name in the temp folder, replacing any copy left by an
                        // earlier attempt.
                        wc.DownloadFile("https://go.microsoft.com/fwlink/p/?LinkId=2124703", tempExePath);
                    }
                    ProcessStartInfo psi = new ProcessStartInfo
                    {
                        FileName = tempExePath,
                        Arguments = "/silent /install",
                        UseShellExecute = true
                    };
                    var proc = Process.Start(psi);
                    // With shell execution, Start can return null when no new process is created,
                    // and then there is nothing to wait for.
                    if (proc != null)
                    {
                        proc.WaitForExit();
                    }
                    this.Invoke(new MethodInvoker(() =>
                    {
                        loadingPanel.Visible = false;
                        webView.Visible = true;
                        InitWebView();
                    }));
                }
                catch
                {
                    this.Invoke(new MethodInvoker(() =>
                    {
                        loadingPanel.Visible = false;
                        DialogResult dr = MessageBox.Show("يحتاج التطبيق إلى مشغل Microsoft Edge WebView2 المجاني.\nهل تود فتحه من موقع مايكروسوفت الآن؟", "Miss gardanix sollatro", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                        if (dr == DialogResult.Yes)
                        {
                            Process.Start(new ProcessStartInfo("https://go.microsoft.com/fwlink/p/?LinkId=2124703") { UseShellExecute = true });
                        }
                    }));
                }
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Returning true marks the key handled, so the form swallows F12, the three Ctrl+Shift
        /// shortcuts and Ctrl+U. F5 reloads only once the browser core exists; before that it falls
        /// through to default handling.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.F12 || keyData == (Keys.Control | Keys.Shift | Keys.I) || keyData == (Keys.Control | Keys.Shift | Keys.J) ||
                keyData == (Keys.Control | Keys.Shift | Keys.C) || keyData == (Keys.Control | Keys.U))
            {
                return true;
            }

            if (keyData == Keys.F5)
            {
                if (webView != null && webView.CoreWebView2 != null)
                {
                    webView.CoreWebView2.Reload();
                    return true;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
