/*
 * Runs BrowserManager end to end against a separate browser process. Each test creates browsers
 * through the manager, calls its by-id methods, and checks the events, states and side effects
 * that the Service object records. xUnit builds a new instance for every test, so each test gets
 * its own Service and manager, and Dispose shuts down any process that manager started. Results
 * that come from the other process arrive later, so the tests wait on a condition with Wait, and
 * event checks read the list that Record attaches to a wrapper. An id that no browser has must
 * make a call return false, not throw.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using com.sap.nw.nwbc.browser_com.api;
using com.sap.nw.nwbc.browser_com.implementation;
using com.sap.nw.nwbc.browser_com.implementation.BrowserPipe;
using com.sap.nw.nwbc.browser_com.implementation.cookies;
using com.sap.nw.nwbc.pipelib.NamedPipes;
using com.sap.nw.nwbc.pipelib.NamedPipes.Utils;
using com.sap.nw.nwbc.util.win32;
using Xunit;
using static com.sap.nw.nwbc.browser_com.tests.Helpers;

namespace com.sap.nw.nwbc.browser_com.tests
{
    public class BrowserManagerTests : IDisposable
    {
        /// <summary>
        /// One object is passed as both service arguments at 404 and records what the manager does
        /// to it: the Disposed, Hidden, NewBrowsers and Shutdowns lists that later assertions read.
        /// </summary>
        private readonly Service _service = new Service();
        private readonly BrowserManager _manager;
        /// <summary>
        /// A field, because ref arguments need a variable; the tests pass it for every optional
        /// argument they leave unset.
        /// </summary>
        private object _none;

        public BrowserManagerTests()
        {
            _manager = new BrowserManager(_service, _service, 12);
        }

        /// <summary>
        /// Shuts down only when a process was started. The in-process test leaves ProcessId at -1,
        /// so no shutdown is sent for it.
        /// </summary>
        public void Dispose()
        {
            if (_manager.ProcessId > 0)
                _manager.DoShutdown(_manager.ProcessId, "test end");
        }

        [Fact]
        public void CreatesAnOutOfProcessBrowserInItsWrapperAndReusesTheProcess()
        {
            var browser = new Browser(null);
            bool created = false;
            browser.BrowserCreated += (sender, e) => created = true;
            _manager.CreateBrowser(new CreateBrowserParameter { ParentWindow = Parent(), Url = Page("One", "first") }, browser, BrowserStyle.NewProcess);

            Assert.True(Wait(() => created));
            Assert.True(browser.IsReady);
            Assert.Equal(Browser.StateT.SessionCreated, browser.State);
            Assert.StartsWith("Browser #", browser.BrowserId);
            // The browser process's main frame window must be a direct child of the wrapper
            // control, as seen in the X11 window tree that Native.GetParent queries.
            Assert.Equal(browser.BrowserWrapper.Handle, Native.GetParent(browser.MainFrameWindowHandle));
            // Creating a browser also creates a cookie store under its id.
            Assert.NotNull(CookieHandler.Instance.CookieStoreCollection.GetCookieStore(browser.BrowserId));

            int processId = _manager.ProcessId;
            // The second browser must reuse the running process, so ProcessId stays the same while
            // the ids differ.
            Browser second = Create(_manager, Page("Two", "second"));
            Assert.Equal(processId, _manager.ProcessId);
            Assert.NotEqual(browser.BrowserId, second.BrowserId);
        }

        [Fact]
        public void CreatesAnInProcessBrowserAndDestroysItAtOnce()
        {
            var browser = new Browser(null);
            _manager.CreateBrowser(new CreateBrowserParameter { ParentWindow = Parent(), Url = Page("In", "process") }, browser, BrowserStyle.InProcess);

            // In-process browsers all get the fixed id "Browser #Internal", which is also the id
            // of the internal cookie store checked in CookieTests.
            Assert.Equal("Browser #Internal", browser.BrowserId);
            Assert.True(browser.IsReady);
            // The wrapper must hold exactly one control, a WinForms WebBrowser.
            Assert.IsType<WebBrowser>(Assert.Single(browser.BrowserWrapper.Controls.Cast<Control>()));
            // -1 shows that no browser process was started for an in-process browser.
            Assert.Equal(-1, _manager.ProcessId);

            _manager.DestroyBrowser(browser.BrowserId);
            // An in-process browser is disposed during the call itself, with no waiting. The
            // second DestroyBrowser then finds nothing and must not throw.
            Assert.Contains(browser.BrowserWrapper, _service.Disposed);
            Assert.True(browser.BrowserWrapper.IsDisposed);
            _manager.DestroyBrowser(browser.BrowserId); // already destroyed: nothing to do
        }

        [Fact]
        public void NavigatesARunningBrowser()
        {
            Browser browser = Create(_manager, Page("One", "first"));
            var events = Record(browser.BrowserWrapper);
            string url = Page("Two", "second");
            // Navigate2 takes its URL by ref object, so this URL is boxed ahead of time.
            object url2 = Page("Three", "third");

            // Each navigation is followed by a complete event for its URL and the new page's
            // title, both recorded at the wrapper.
            Assert.True(_manager.Navigate(browser.BrowserId, url, ref _none, ref _none, ref _none, ref _none));
            Assert.True(Has(events, "complete: " + url));
            Assert.Contains("title: Two", events);
            Assert.True(_manager.Navigate2(browser.BrowserId, ref url2, ref _none, ref _none, ref _none, ref _none));
            Assert.True(Has(events, "complete: " + url2));
            Assert.Contains("title: Three", events);
        }

        [Fact]
        public void ReadsFromARunningBrowser()
        {
            string url = Page("One", "first page");
            Browser browser = Create(_manager, url);
            string text, location = null;
            int width, height;

            Assert.True(_manager.GetDocumentText(browser.BrowserId, out text));
            Assert.Contains("<body>first page</body>", text);
            Assert.True(_manager.GetScrollSize(browser.BrowserId, out width, out height));
            // The scroll size sent back from the browser process must equal the wrapper's Size.
            Assert.Equal(browser.BrowserWrapper.Size, new System.Drawing.Size(width, height));
            Assert.True(_manager.LocationURL(browser.BrowserId, ref location, PropertyMode.Get));
            Assert.Equal(url, location);
        }

        [Fact]
        public void ActsOnARunningBrowser()
        {
            string url = Page("One", "first");
            Browser browser = Create(_manager, url);
            var events = Record(browser.BrowserWrapper);
            // The zoom goes out as a boxed int but comes back as the string "150". The answer's
            // parameters travel as strings, like the entries of EncodedParameterMap.
            object zoom = 150, zoomOut = null;

            Assert.True(_manager.ExecScript(browser.BrowserId, "document.title = 'x'"));
            Assert.True(_manager.ExecWB(browser.BrowserId, Native.OLECMDID.OLECMDID_REFRESH, Native.OLECMDEXECOPT.OLECMDEXECOPT_DODEFAULT, ref _none, ref _none));
            // A refresh reloads the same page, so a second complete event for the same URL is
            // expected.
            Assert.True(Has(events, "complete: " + url));
            Assert.True(_manager.ExecWB(browser.BrowserId, Native.OLECMDID.OLECMDID_OPTICAL_ZOOM, Native.OLECMDEXECOPT.OLECMDEXECOPT_DONTPROMPTUSER, ref zoom, ref zoomOut));
            Assert.Equal("150", zoomOut);
            Assert.True(_manager.Stop(browser.BrowserId));
        }

        [Fact]
        public void GetsAndSetsPropertiesOfRunningBrowsersOnly()
        {
            Browser browser = Create(_manager, Page("One", "first"));
            // Setters and getters share one ref variable per property. Each variable is cleared or
            // flipped before a Get, so the value that comes back must come from the browser.
            string id = browser.BrowserId, scrollbars = "no", url = Page("Two", "second");
            bool flag = true;
            Array headers = new[] { "X-Test: 1" };
            var events = Record(browser.BrowserWrapper);

            Assert.True(_manager.Scrollbars(id, ref scrollbars, PropertyMode.Set));
            // Cleared so that "no" can only come from the Get.
            scrollbars = null;
            Assert.True(_manager.Scrollbars(id, ref scrollbars, PropertyMode.Get));
            Assert.Equal("no", scrollbars);
            Assert.True(_manager.RegisterAsBrowser(id, ref flag, PropertyMode.Set));
            Assert.True(_manager.EnableElementEvents(id, ref flag, PropertyMode.Set));
            Assert.True(_manager.IgnoreScriptErrors(id, ref flag, PropertyMode.Set));
            // Set to false so that a true result proves the Get returned the value set before.
            flag = false;
            Assert.True(_manager.IgnoreScriptErrors(id, ref flag, PropertyMode.Get) && flag);
            Assert.True(_manager.LocationURL(id, ref url, PropertyMode.Set));
            Assert.True(Has(events, "complete: " + url));

            // The test server sends this fixed response and records each request it receives.
            using (var server = new HttpServer("HTTP/1.0 200 OK\r\nContent-Type: text/html\r\n\r\n<title>Served</title>"))
            {
                // The extra headers set here must go with the next navigation. The server must see
                // exactly one request, and it must carry the header line.
                Assert.True(_manager.ExtraHeaders(id, ref headers, PropertyMode.Set));
                Assert.True(_manager.Navigate(id, server.Url, ref _none, ref _none, ref _none, ref _none));
                Assert.True(Has(events, "title: Served"));
                Assert.Contains("\r\nX-Test: 1\r\n", server.Requests.Single());
            }

            // No browser has this id, so every call below must return false.
            const string gone = "Browser #gone";
            Assert.False(_manager.Navigate(gone, url, ref _none, ref _none, ref _none, ref _none));
            Assert.False(_manager.Navigate2(gone, ref _none, ref _none, ref _none, ref _none, ref _none));
            Assert.False(_manager.ExecWB(gone, Native.OLECMDID.OLECMDID_STOP, Native.OLECMDEXECOPT.OLECMDEXECOPT_DODEFAULT, ref _none, ref _none));
            Assert.False(_manager.GetScrollSize(gone, out int width, out int height));
            Assert.False(_manager.GetDocumentText(gone, out string text));
            Assert.False(_manager.Scrollbars(gone, ref scrollbars, PropertyMode.Get));
            Assert.False(_manager.ExecScript(gone, ""));
            Assert.False(_manager.Stop(gone));
            Assert.False(_manager.LocationURL(gone, ref url, PropertyMode.Get));
            Assert.False(_manager.RegisterAsBrowser(gone, ref flag, PropertyMode.Get));
            Assert.False(_manager.EnableElementEvents(gone, ref flag, PropertyMode.Get));
            Assert.False(_manager.IgnoreScriptErrors(gone, ref flag, PropertyMode.Get));
            Assert.False(_manager.ExtraHeaders(gone, ref headers, PropertyMode.Get));
        }

        [Fact]
        public void DeliversTheBrowserEventsAtTheWrapper()
        {
            Browser browser = Create(_manager, Page("One", "first"));
            var wrapper = browser.BrowserWrapper;
            var events = Record(wrapper);
            string url = Page("Two", "second"), missing = url.Replace(".html", "-missing.html");
            // Lambdas that have a ref parameter must type all of their parameters, hence the
            // explicit types.
            wrapper.BeforeNavigate2 += (object pDisp, object u, object flags, object frame, object postData, object headers, ref bool cancel) => Add(events, "before: " + u);
            wrapper.DownloadBegin += () => Add(events, "download begin");
            wrapper.DownloadComplete += () => Add(events, "download complete");
            wrapper.NavigateComplete2 += (object pDisp, ref object u) => Add(events, "navigated: " + u);
            wrapper.NavigateError += (object pDisp, ref object u, ref object frame, ref object status, ref bool cancel) => Add(events, "error: " + u + " " + status);

            wrapper.Navigate(url, ref _none, ref _none, ref _none, ref _none);
            Assert.True(Has(events, "complete: " + url));
            // Pins the exact order in which events reach the wrapper during one navigation.
            Assert.Equal(new[] { "before: " + url, "download begin", "download complete", "title: Two", "navigated: " + url, "complete: " + url }, events);
            events.Clear();
            wrapper.Navigate(missing, ref _none, ref _none, ref _none, ref _none);
            // A page that does not exist raises NavigateError with this status value, written as
            // an int.
            Assert.True(Has(events, "error: " + missing + " " + unchecked((int)0x800C0005)));
        }

        /// <summary>
        ///   Hands the event to the browser from another thread, as the event pipe does, and returns its answer.
        /// </summary>
        private static PipeAnswer Answer(Browser browser, string eventText)
        {
            // The text's first line is the event name and the second its parameters, in the
            // name=value&name=value form.
            var msg = new Event { Text = eventText };
            msg.Parse();
            PipeAnswer answer = null;
            bool handled = false;
            // Called from a separate thread so that the call does not come from the shown form's
            // thread, as with the event pipe. The answer is read only after the thread has ended.
            var thread = new Thread(() => browser.OnDWebBrowserEvent2(browser.BrowserId, msg, HRESULT.T.S_OK, ref answer, ref handled));
            thread.Start();
            Assert.True(Wait(() => !thread.IsAlive));
            return answer;
        }

        [Fact]
        public void SendsTheValueThatAHandlerSetBackToTheBrowserProcess()
        {
            using (var form = new Form())
            {
                form.Show(); // the handlers run on the window thread, as in the client
                Browser browser = Create(_manager, Page("One", "first"));
                var wrapper = browser.BrowserWrapper;
                var events = Record(wrapper);
                // Cancelling NewWindow3 must stop the "_blank" navigation at 594 from adopting a
                // new browser, which 599 checks.
                wrapper.NewWindow3 += (ref object pDisp, ref bool cancel, uint flags, string context, string u) => cancel = true;
                object blank = "_blank";
                string url = Page("Two", "second"), cancelled = Page("Cancelled", "cancelled");
                wrapper.BeforeNavigate2 += (object pDisp, object u, object flags, object frame, object postData, object headers, ref bool cancel) => cancel = cancelled.Equals(u);

                Assert.True(_manager.Navigate(browser.BrowserId, Page("Popup", "popup"), ref _none, ref blank, ref _none, ref _none));
                Assert.True(_manager.Navigate(browser.BrowserId, cancelled, ref _none, ref _none, ref _none, ref _none));
                Assert.True(_manager.Navigate(browser.BrowserId, url, ref _none, ref _none, ref _none, ref _none));
                Assert.True(Has(events, "complete: " + url));
                Assert.DoesNotContain("title: Cancelled", events);
                Assert.Empty(_service.NewBrowsers);

                // events that the browser process here does not send
                wrapper.NewWindow2 += (ref object pDisp, ref bool cancel) => cancel = true;
                wrapper.WindowClosing += (bool isChildWindow, ref bool cancel) => cancel = true;
                wrapper.FileDownload += (ref bool activeDocument, ref bool cancel) => cancel = true;
                wrapper.NavigateError += (object pDisp, ref object u, ref object frame, ref object status, ref bool cancel) => cancel = true;
                wrapper.ClientToHostWindow += (ref long cx, ref long cy) => { cx = 200; cy = 100; };
                // Each event is sent with cancel=False, and the answer must carry the True that
                // the handler set.
                foreach (string name in new[] { "NewWindow2", "WindowClosing", "FileDownload", "NavigateError" })
                    Assert.Equal(name + ": True", name + ": " + Answer(browser, name + "\ncancel=False").Parameters["cancel"]);
                // The handler overwrites the 640 by 480 sent, so the answer must hold 200 and 100.
                PipeAnswer size = Answer(browser, "ClientToHostWindow\ncx=640&cy=480");
                Assert.Equal("200 100", size.Parameters["cx"] + " " + size.Parameters["cy"]);
            }
        }

        [Fact]
        public void DestroysARunningBrowserInAnOpenWindow()
        {
            using (var form = new Form())
            {
                form.Show();
                var browser = new Browser(null);
                // The parent here is a shown form, not Parent().
                _manager.CreateBrowser(new CreateBrowserParameter { ParentWindow = form, Url = Page("One", "first") }, browser, BrowserStyle.NewProcess);
                Assert.True(Wait(() => browser.IsReady));
                var wrapper = browser.BrowserWrapper;
                string id = browser.BrowserId, text;

                _manager.DestroyBrowser(id);
                // The wrapper is hidden as soon as DestroyBrowser returns. Disposal, the Destroyed
                // state and the removal of the cookie store follow later, so the test waits for
                // them.
                Assert.Contains(wrapper, _service.Hidden);
                Assert.True(Wait(() => browser.State == Browser.StateT.Destroyed && _service.Disposed.Contains(wrapper)));
                Assert.Null(CookieHandler.Instance.CookieStoreCollection.GetCookieStore(id));
                // After destruction the browser drops its wrapper, and its id is no longer known
                // to the manager.
                Assert.Null(browser.BrowserWrapper);
                Assert.False(_manager.GetDocumentText(id, out text));
            }
        }

        [Fact]
        public void DestroysAStartingBrowserOnceItIsCreated()
        {
            // The id is given up front, so the cookie store can be checked under that name after
            // the browser is gone.
            var browser = new Browser("Browser #soon destroyed");
            _manager.CreateBrowser(new CreateBrowserParameter { ParentWindow = Parent(), Url = Page("One", "first") }, browser, BrowserStyle.TryReUseProcess);
            var wrapper = browser.BrowserWrapper;

            // DestroyBrowser comes before the browser is ready, so the browser is only marked
            // StartingAndSoonDestroyed. It is destroyed once creation finishes.
            _manager.DestroyBrowser(browser.BrowserId);
            Assert.Equal(Browser.StateT.StartingAndSoonDestroyed, browser.State);
            Assert.True(Wait(() => browser.State == Browser.StateT.Destroyed && _service.Disposed.Contains(wrapper)));
            Assert.Null(CookieHandler.Instance.CookieStoreCollection.GetCookieStore("Browser #soon destroyed"));
        }

        [Fact]
        public void ShutsDownTheBrowsersAndTheProcess()
        {
            Browser browser = Create(_manager, Page("One", "first"));
            var wrapper = browser.BrowserWrapper;
            Process process = Process.GetProcessById(_manager.ProcessId);
            var inProcess = new Browser(null);
            _manager.CreateBrowser(new CreateBrowserParameter { ParentWindow = Parent(), Url = Page("In", "process") }, inProcess, BrowserStyle.InProcess);

            // Shuts down only the browsers of the process with this id. They go to Shutdown at
            // once, while the in-process browser stays untouched until 661 destroys it.
            _manager.DoShutdown(process.Id, "closing");
            Assert.Equal(Browser.StateT.Shutdown, browser.State);
            Assert.Contains(wrapper, _service.Disposed);
            Assert.DoesNotContain(inProcess.BrowserWrapper, _service.Disposed);
            _manager.DestroyBrowser(inProcess.BrowserId); // still running: it is not of that process
            Assert.Contains(inProcess.BrowserWrapper, _service.Disposed);
            // The browser process must exit within 30 seconds, and the service then gets a
            // shutdown entry that starts with that process id.
            Assert.True(process.WaitForExit(30000));
            Assert.True(Wait(() => _service.Shutdowns.Count > 0));
            Assert.StartsWith(process.Id + ": ", _service.Shutdowns[0]);
        }

        [Fact]
        public void ShutsDownTheBrowsersOfABrowserProcessThatDied()
        {
            // This manager is separate from _manager, so Dispose does not touch it. Its process is
            // killed here, and its browsers must still reach Shutdown and be disposed.
            var manager = new BrowserManager(_service, null, 12);
            Browser browser = Create(manager, Page("One", "first"));
            var wrapper = browser.BrowserWrapper;

            Process.GetProcessById(manager.ProcessId).Kill();
            Assert.True(Wait(() => browser.State == Browser.StateT.Shutdown));
            Assert.Contains(wrapper, _service.Disposed);
        }

        [Fact]
        public void AdoptsTheWindowsThatTheBrowserProcessOpens()
        {
            Browser browser = Create(_manager, Page("One", "first"));
            object blank = "_blank", named = "Popup #named";
            string url = Page("Popup", "popup");

            Assert.True(_manager.Navigate(browser.BrowserId, url, ref _none, ref blank, ref _none, ref _none));
            Assert.True(_manager.Navigate(browser.BrowserId, url, ref _none, ref named, ref _none, ref _none));
            Assert.True(Wait(() => _service.NewBrowsers.Count == 2 && _service.NewBrowsers.All(b => b.IsReady)));

            foreach (Browser adopted in _service.NewBrowsers)
            {
                string text;
                // Adopted popups are top-level windows: GetParent returns zero for a top-level
                // window.
                Assert.Equal(IntPtr.Zero, Native.GetParent(adopted.MainFrameWindowHandle));
                Assert.True(_manager.GetDocumentText(adopted.BrowserId, out text));
                Assert.Contains("popup", text);
                _manager.DestroyBrowser(adopted.BrowserId);
                Assert.True(Wait(() => adopted.State == Browser.StateT.Destroyed));
            }
            Assert.Equal("Popup #named", _service.NewBrowsers[1].BrowserId);
        }
    }
}
