/*
 * Runs a single window that shows the page of the url given as the first argument, with the
 * browser made by a BrowserManager and every wrapper's events printed to the console. Main builds
 * the form, the manager and an empty Browser, creates the browser when the form loads and, when
 * the form closes, destroys the browser and shuts the browser process down. BrowserService is
 * handed to the manager's constructor. Its methods build, hide, move and dispose BrowserWrapper
 * controls, and GetNewBrowser gives a window opened by the browser process a form of its own.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using com.sap.nw.nwbc.browser_com.api;
using com.sap.nw.nwbc.browser_com.implementation;
using com.sap.nw.nwbc.browser_com.implementation.controls;

namespace com.sap.nw.nwbc.browser_com.example
{
    /// <summary>
    ///   The caller's part: the wrappers that the browser manager asks for.
    /// </summary>
    class BrowserService : IBrowserService
    {
        /// <summary>
        ///   A window that the browser process opens by itself gets a window of its own, made on the window thread.
        /// </summary>
        public Browser GetNewBrowser(IntPtr hWndMainFrame)
        {
            Browser browser = null;
            // Invoke blocks until the delegate has run on the thread of the first open form, so
            // browser is already set when it is returned. At least one form must be open for this
            // to work.
            Application.OpenForms[0].Invoke((Action)delegate
            {
                var form = new Form { Text = "New window", Size = new Size(640, 480) };
                form.Show();
                // The wrapper fills the new form, and Print hooks the same console output onto it
                // as onto the main window.
                browser = new Browser(null) { BrowserWrapper = CreateWrapper(form, BrowserStyle.NewProcess) };
                Program.Print(browser.BrowserWrapper);
            });
            return browser;
        }

        public BrowserWrapper CreateWrapper(Control parent, BrowserStyle style)
        {
            return new BrowserWrapper(style) { Dock = DockStyle.Fill, Parent = parent };
        }

        public void DisposeWrapper(BrowserWrapper wrapper)
        {
            // A control has to be disposed on the thread that made it. From another thread the
            // call is posted to that thread and returns at once.
            if (wrapper.InvokeRequired)
                wrapper.BeginInvoke((Action)wrapper.Dispose);
            else
                wrapper.Dispose();
        }

        public void HideWrapper(BrowserWrapper wrapper, IntPtr wrapperHandle)
        {
            wrapper.Visible = false;
        }

        public void ReparentWrapper(BrowserWrapper wrapper, Control parent)
        {
            wrapper.Parent = parent;
        }
    }

    /// <summary>
    ///   Shows the page of the url given on the command line and prints the browser's events.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// WinForms needs a single-threaded apartment for its window thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: Example.exe url");
                return;
            }
            var form = new Form { Text = "browser_com example", Size = new Size(800, 600) };
            var manager = new BrowserManager(new BrowserService(), null, 12);
            var browser = new Browser(null);
            browser.BrowserCreated += (sender, e) => Console.WriteLine("BrowserCreated: " + browser.BrowserId);
            form.Load += (sender, e) =>
            {
                // Load runs once the form's window exists, so the form can serve as the parent
                // window.
                manager.CreateBrowser(new CreateBrowserParameter { ParentWindow = form, Url = args[0] }, browser, BrowserStyle.Default);
                Print(browser.BrowserWrapper);
            };
            form.FormClosing += (sender, e) =>
            {
                // The browser is destroyed before the browser process is told to shut down.
                manager.DestroyBrowser(browser.BrowserId);
                manager.DoShutdown(manager.ProcessId, "window closed");
                Console.WriteLine("Closed: browser " + browser.BrowserId + " destroyed, browser process shut down");
            };
            Application.Run(form);
        }

        /// <summary>
        ///   Prints the wrapper's events as they come, and the document text once the page is complete.
        /// </summary>
        public static void Print(BrowserWrapper wrapper)
        {
            // Handlers with ref parameters need explicitly typed lambda parameters.
            wrapper.BeforeNavigate2 += (object pDisp, object url, object flags, object frame, object postData, object headers, ref bool cancel) =>
                Console.WriteLine("BeforeNavigate2: " + url);
            wrapper.TitleChange += text => Console.WriteLine("TitleChange: " + text);
            wrapper.NavigateComplete2 += (object pDisp, ref object url) => Console.WriteLine("NavigateComplete2: " + url);
            wrapper.NavigateError += (object pDisp, ref object url, ref object frame, ref object statusCode, ref bool cancel) =>
                Console.WriteLine("NavigateError: " + url + " status " + statusCode);
            wrapper.DocumentComplete += (object pDisp, ref object url) =>
            {
                Console.WriteLine("DocumentComplete: " + url);
                string text;
                // Reads the text through a further call to the manager and prints it only when
                // that call succeeds.
                if (wrapper.Manager.GetDocumentText(wrapper.BrowserId, out text))
                    Console.WriteLine(text);
            };
        }
    }
}
