/*
 * Drives a real MainForm from xUnit on one dedicated STA thread and stands up a local HTTP site
 * for it. The static constructor chooses a free loopback port, publishes it in
 * MISSGARDANIX_SITE_URL and starts the UI thread that drains UiWork. Run queues a test body onto
 * that thread and blocks the test's own thread until the body ends, so WaitFor and Pump, which
 * pump messages, belong inside that body. SiteListener serves on the same address and logs every
 * request for the tests to count.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MissGardanixSollatroApp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MissGardanixSollatro.Tests
{
    /// <summary>
    /// Runs MainForm as Program builds it, with the site setting pointed at a
    /// <see cref="SiteListener"/> on 127.0.0.1. All forms share one UI thread with a WinForms
    /// synchronization context, since Mono's context posts to the first thread that used it.
    /// </summary>
    static class AppHarness
    {
        public static readonly string Site;
        private static readonly BlockingCollection<Action> UiWork = new BlockingCollection<Action>();

        static AppHarness()
        {
            // Port 0 lets the OS choose a free port; the probe stops at once so a SiteListener can
            // bind it later, and while none runs, requests to Site are refused, which tests use as
            // a site that is down.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Site = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Environment.SetEnvironmentVariable("MISSGARDANIX_SITE_URL", Site);

            var ui = new Thread(() =>
            {
                // Continuations posted through this thread's synchronization context run back on
                // this thread, which owns every form the tests create.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                // Items run one at a time for the whole process; IsBackground keeps this thread
                // from holding the test run open.
                foreach (Action work in UiWork.GetConsumingEnumerable()) work();
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        public static void Run(Action<MainForm> test)
        {
            Exception error = null;
            var done = new ManualResetEventSlim();
            UiWork.Add(() =>
            {
                MainForm form = null;
                try
                {
                    form = new MainForm();
                    form.Show();
                    test(form);
                }
                catch (Exception e) { error = e; }
                finally
                {
                    if (form != null)
                    {
                        // processMonitorTimer is looked up by name, so renaming that field in
                        // MainForm breaks every test.
                        Field<System.Windows.Forms.Timer>(form, "processMonitorTimer").Stop();
                        form.Dispose();
                    }
                    done.Set();
                }
            });
            done.Wait();
            // Rethrows on the test's thread with the original stack trace, so xUnit reports the
            // real failure.
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>Pumps the form's messages until the condition holds.</summary>
        public static void WaitFor(Func<bool> condition, string what, int milliseconds = 15000)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.ElapsedMilliseconds > milliseconds) throw new TimeoutException("Timed out waiting for " + what);
                // DoEvents runs the form's queued messages, timer ticks and posted continuations;
                // the 20 ms sleep keeps the loop from spinning.
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static void Pump(int milliseconds)
        {
            var clock = Stopwatch.StartNew();
            // The extra second keeps WaitFor's own timeout from firing first: Pump(300) waits 300
            // ms under a 1300 ms limit.
            WaitFor(() => clock.ElapsedMilliseconds >= milliseconds, "time", milliseconds + 1000);
        }

        public static T Field<T>(object target, string name)
        {
            // A name that matches no private instance field makes GetField return null and this
            // line throw NullReferenceException.
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        public static object Call(Type type, object target, string name, params object[] args)
        {
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
            // Unwraps TargetInvocationException so the test sees the method's own exception; the
            // bare throw after it is never reached.
            try { return type.GetMethod(name, flags).Invoke(target, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        /// <summary>Event arguments of the browser, made as the browser makes them.</summary>
        public static T NewArgs<T>(params object[] values)
        {
            return (T)Activator.CreateInstance(typeof(T), BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, values, null);
        }

        /// <summary>Raises an event of the browser as a page's script would.</summary>
        public static void Raise(object source, string eventName, EventArgs args)
        {
            // Reads the delegate field behind the field-like event of that name, so the event
            // needs at least one handler, or the field is null and the call fails.
            var handler = (Delegate)source.GetType().GetField(eventName, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(source);
            try { handler.DynamicInvoke(source, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }

    /// <summary>The tests' own site: serves /login, and /api/app-version-check with a given reply.</summary>
    sealed class SiteListener : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<string> _requests = new List<string>();
        private readonly string _versionReply;

        public SiteListener(string versionReply = "{\"update_required\":false}")
        {
            _versionReply = versionReply;
            _listener.Prefixes.Add(AppHarness.Site + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>Each request as "METHOD path-and-query | User-Agent".</summary>
        public string[] Requests
        {
            // A copy taken under the lock, since the serving thread adds to the list while tests
            // read it.
            get { lock (_requests) return _requests.ToArray(); }
        }

        public int Count(string pathAndQuery)
        {
            // The trailing " |" makes the match exact: Count("/login") counts GET /login but not
            // GET /login?x=1.
            return Requests.Count(r => r.StartsWith("GET " + pathAndQuery + " |"));
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose closes the listener, which ends this thread.
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                string path = context.Request.Url.AbsolutePath;
                lock (_requests) _requests.Add(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery + " | " + context.Request.UserAgent);
                string body = path == "/login" ? "<html><head><title>Login</title></head><body></body></html>"
                            : path == "/api/app-version-check" ? _versionReply : null;
                context.Response.StatusCode = body == null ? 404 : 200;
                byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
