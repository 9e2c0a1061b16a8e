/*
 * Test support for the browser manager: a Service that records its callbacks in lists, static
 * helpers for waiting, pages, parent controls, browsers and event logs, and a loopback HTTP
 * server. Each Service list and each event list from Record is written under a lock on itself, so
 * tests that read them should take the same lock. Wait pumps window messages while it polls, so
 * work posted to the test thread can finish before a condition is checked. Test parallelization is
 * turned off for the whole assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using com.sap.nw.nwbc.browser_com.api;
using com.sap.nw.nwbc.browser_com.implementation;
using com.sap.nw.nwbc.browser_com.implementation.controls;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace com.sap.nw.nwbc.browser_com.tests
{
    /// <summary>
    ///   The client's part: makes wrappers in a parent control, records what the manager asks of it.
    /// </summary>
    class Service : IBrowserService, IPipeListener
    {
        /// <summary>
        /// Appended by HideWrapper, which only records the call and leaves the wrapper unchanged.
        /// </summary>
        public readonly List<BrowserWrapper> Hidden = new List<BrowserWrapper>();
        public readonly List<BrowserWrapper> Disposed = new List<BrowserWrapper>();
        public readonly List<Browser> NewBrowsers = new List<Browser>();
        public readonly List<string> Shutdowns = new List<string>();

        public Browser GetNewBrowser(IntPtr hWndMainFrame)
        {
            // The main frame handle is ignored, and each browser gets a null id and its own
            // NewProcess wrapper.
            var browser = new Browser(null) { BrowserWrapper = new BrowserWrapper(BrowserStyle.NewProcess) };
            lock (NewBrowsers)
                NewBrowsers.Add(browser);
            return browser;
        }

        public BrowserWrapper CreateWrapper(Control parent, BrowserStyle style)
        {
            // The wrapper takes the parent's size once, at creation, and does not follow later
            // resizes.
            return new BrowserWrapper(style) { Parent = parent, Size = parent.Size };
        }

        public void DisposeWrapper(BrowserWrapper wrapper)
        {
            // The wrapper is recorded before Dispose is called, so it is listed even if Dispose
            // throws.
            lock (Disposed)
                Disposed.Add(wrapper);
            wrapper.Dispose();
        }

        public void HideWrapper(BrowserWrapper wrapper, IntPtr wrapperHandle)
        {
            lock (Hidden)
                Hidden.Add(wrapper);
        }

        public void ReparentWrapper(BrowserWrapper wrapper, Control parent)
        {
            wrapper.Parent = parent;
        }

        public void OnPipesShutdown(int processId, string comment)
        {
            lock (Shutdowns)
                Shutdowns.Add(processId + ": " + comment);
        }
    }

    static class Helpers
    {
        /// <summary>
        ///   Waits for the condition, pumping window messages.
        /// </summary>
        public static bool Wait(Func<bool> condition, int milliseconds = 30000)
        {
            // The deadline is wall-clock time, and each pass sleeps 20 ms, so the 30000 ms default
            // allows at most about 1500 polls.
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            // The condition is checked once more after the loop, so one that becomes true right at
            // the deadline still counts.
            return condition();
        }

        /// <summary>
        ///   A file: url of a new page with the title and the body.
        /// </summary>
        public static string Page(string title, string body)
        {
            // The "N" format gives 32 hex digits with no hyphens, so each call writes a new file
            // in the temp folder.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".html");
            // Title and body are inserted as given, so either may hold markup.
            File.WriteAllText(path, "<html><head><title>" + title + "</title></head><body>" + body + "</body></html>");
            // AbsoluteUri turns the local path into an escaped file: url.
            return new Uri(path).AbsoluteUri;
        }

        public static Control Parent()
        {
            var parent = new UserControl { Size = new System.Drawing.Size(400, 300) };
            // CreateControl creates the window handle without showing the control.
            parent.CreateControl();
            return parent;
        }

        /// <summary>
        ///   Creates an out-of-process browser on the url and waits until it is ready.
        /// </summary>
        public static Browser Create(BrowserManager manager, string url, string browserId = null)
        {
            var browser = new Browser(browserId);
            // Each browser gets its own new 400 by 300 parent control.
            manager.CreateBrowser(new CreateBrowserParameter { ParentWindow = Parent(), Url = url }, browser, BrowserStyle.NewProcess);
            // The test fails if the browser is not ready after Wait's default 30 seconds.
            Assert.True(Wait(() => browser.IsReady), "browser not ready");
            return browser;
        }

        /// <summary>
        ///   Records the wrapper's TitleChange and DocumentComplete events as "title: ..." and "complete: url".
        /// </summary>
        public static List<string> Record(BrowserWrapper wrapper)
        {
            var events = new List<string>();
            wrapper.TitleChange += text => Add(events, "title: " + text);
            // The url arrives as an object by reference and is formatted with its ToString.
            wrapper.DocumentComplete += (object pDisp, ref object url) => Add(events, "complete: " + url);
            return events;
        }

        public static void Add(List<string> events, string entry)
        {
            lock (events)
                events.Add(entry);
        }

        public static bool Has(List<string> events, string entry)
        {
            // Polls for up to 30 seconds, reading the list under the same lock that Add takes.
            return Wait(() => { lock (events) return events.Contains(entry); });
        }
    }

    /// <summary>
    ///   Serves one HTTP response on 127.0.0.1 to each request and records the requests.
    /// </summary>
    sealed class HttpServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, which Url reads back after Start.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly List<string> Requests = new List<string>();

        public HttpServer(string response)
        {
            _listener.Start();
            // As a background thread, it does not keep the test process alive.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        using (TcpClient client = _listener.AcceptTcpClient())
                        using (NetworkStream stream = client.GetStream())
                        {
                            var request = new StringBuilder();
                            var buffer = new byte[4096];
                            // Reads only until the blank line that ends the headers, so any
                            // request body is ignored.
                            while (!request.ToString().Contains("\r\n\r\n"))
                                request.Append(Encoding.UTF8.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length)));
                            lock (Requests)
                                Requests.Add(request.ToString());
                            // The same text is written verbatim for every request, so it must be a
                            // complete HTTP response with its status line; the using blocks then
                            // close the connection.
                            byte[] bytes = Encoding.UTF8.GetBytes(response);
                            stream.Write(bytes, 0, bytes.Length);
                        }
                    }
                }
                catch (SocketException)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public string Url
        {
            get { return "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port + "/page"; }
        }

        public void Dispose()
        {
            // Stopping the listener makes the pending AcceptTcpClient throw SocketException, which
            // ends the accept thread.
            _listener.Stop();
        }
    }
}
