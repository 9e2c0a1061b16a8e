/*
 * Holds one browser as a UserControl and re-raises its events to the client. The constructor gives
 * only the InProcess style a docked WebBrowser. Navigate uses that WebBrowser when present and
 * otherwise hands the call to Manager under BrowserId, so both must be set before an
 * out-of-process navigation. Each Ev method raises its event with the null-conditional operator:
 * with no subscriber nothing happens. Ref arguments reach the handlers, so the caller of the Ev
 * method sees what they left.
 */
using System;
using System.Windows.Forms;
using com.sap.nw.nwbc.browser_com.api;

namespace com.sap.nw.nwbc.browser_com.implementation.controls
{
    /// <summary>
    ///   The control that holds a browser: in process its own WebBrowser, out of process the browser process's
    ///   frame window as a child window. Each DWebBrowserEvents2 event arrives at its Ev... method and is handed on
    ///   to the client as the event of the same name without "Ev"; a handler may change the ref values.
    /// </summary>
    public class BrowserWrapper : UserControl
    {
        /// <summary>
        /// A handler may change enable. With several handlers, each sees the value the previous one
        /// left, and the last one's value stands.
        /// </summary>
        public delegate void CommandStateChangeHandler(int command, ref bool enable);
        /// <summary>
        /// Only cancel is ref, so a handler can read the navigation details but not change them.
        /// </summary>
        public delegate void BeforeNavigate2Handler(object pDisp, object url, object flags, object targetFrameName, object postData, object headers, ref bool cancel);
        /// <summary>
        /// A handler can replace both pDisp and cancel.
        /// </summary>
        public delegate void NewWindow2Handler(ref object pDisp, ref bool cancel);
        /// <summary>
        /// Shared by NavigateComplete2 and DocumentComplete; the url is passed by ref.
        /// </summary>
        public delegate void UrlHandler(object pDisp, ref object url);
        public delegate void WindowClosingHandler(bool isChildWindow, ref bool cancel);
        /// <summary>
        /// The sizes are ref, so a handler can change them in place.
        /// </summary>
        public delegate void ClientToHostWindowHandler(ref long cx, ref long cy);
        public delegate void FileDownloadHandler(ref bool activeDocument, ref bool cancel);
        public delegate void NavigateErrorHandler(object pDisp, ref object url, ref object frame, ref object statusCode, ref bool cancel);
        public delegate void UpdatePageStatusHandler(object pDisp, ref object page, ref object done);
        /// <summary>
        /// Unlike NewWindow2, this handler also gets the flags and both urls, passed in by value.
        /// </summary>
        public delegate void NewWindow3Handler(ref object pDisp, ref bool cancel, uint flags, string urlContext, string url);
        /// <summary>
        /// The script error arguments come as one array that a handler may replace.
        /// </summary>
        public delegate void ScriptErrorHandler(ref Array args);

        /// <summary>
        /// Null for every style but InProcess.
        /// </summary>
        private readonly WebBrowser _webBrowser;

        public BrowserWrapper(BrowserStyle style)
        {
            // For other styles, the control starts empty.
            if (style == BrowserStyle.InProcess)
            {
                _webBrowser = new WebBrowser { Dock = DockStyle.Fill };
                Controls.Add(_webBrowser);
            }
        }

        /// <summary>
        ///   Id of the browser that this wrapper holds.
        /// </summary>
        public string BrowserId { get; set; }

        public BrowserManager Manager { get; set; }

        /// <summary>
        ///   Navigates the browser: in process its WebBrowser, out of process through the manager.
        /// </summary>
        public void Navigate(string url, ref object flags, ref object targetFrameName, ref object postData, ref object headers)
        {
            if (_webBrowser != null)
            {
                // In process, flags are not used, and the other values go through as-casts. A
                // targetFrameName that is not a string, postData that is not a byte array, or
                // headers that are not a string reach the WebBrowser as null.
                _webBrowser.Navigate(url, targetFrameName as string, postData as byte[], headers as string);
            }
            else
            {
                // Out of process, Manager and BrowserId must already be set, and the ref arguments
                // go through unchanged.
                Manager.Navigate(BrowserId, url, ref flags, ref targetFrameName, ref postData, ref headers);
            }
        }

        /// <summary>
        /// The events below carry the DWebBrowserEvents2 names, and each is raised only by its Ev
        /// method.
        /// </summary>
        public event Action<string> StatusTextChange;
        public event Action<int, int> ProgressChange;
        public event CommandStateChangeHandler CommandStateChange;
        public event Action DownloadBegin;
        public event Action DownloadComplete;
        public event Action<string> TitleChange;
        public event Action<string> PropertyChange;
        /// <summary>
        /// A handler that sets cancel hands true back to the caller of EvBeforeNavigate2.
        /// </summary>
        public event BeforeNavigate2Handler BeforeNavigate2;
        public event NewWindow2Handler NewWindow2;
        public event UrlHandler NavigateComplete2;
        public event UrlHandler DocumentComplete;
        public event Action OnQuit;
        public event Action<bool> OnVisible;
        public event Action<bool> OnToolBar;
        public event Action<bool> OnMenuBar;
        public event Action<bool> OnStatusBar;
        public event Action<bool> OnFullScreen;
        public event Action<bool> OnTheaterMode;
        public event Action<bool> WindowSetResizable;
        public event Action<long> WindowSetLeft;
        public event Action<long> WindowSetTop;
        public event Action<long> WindowSetWidth;
        public event Action<long> WindowSetHeight;
        /// <summary>
        /// As with the other cancel events, the value a handler leaves in cancel is returned
        /// through EvWindowClosing.
        /// </summary>
        public event WindowClosingHandler WindowClosing;
        public event ClientToHostWindowHandler ClientToHostWindow;
        public event Action<long> SetSecureLockIcon;
        public event FileDownloadHandler FileDownload;
        public event NavigateErrorHandler NavigateError;
        public event Action<object> PrintTemplateInstantiation;
        public event Action<object> PrintTemplateTeardown;
        public event UpdatePageStatusHandler UpdatePageStatus;
        public event Action<bool> PrivacyImpactedStateChange;
        public event NewWindow3Handler NewWindow3;
        public event ScriptErrorHandler OnScriptError;

        public void EvStatusTextChange(string text)
        {
            // Without subscribers, the null-conditional call does nothing.
            StatusTextChange?.Invoke(text);
        }

        public void EvProgressChange(int progress, int progressMax)
        {
            ProgressChange?.Invoke(progress, progressMax);
        }

        public void EvCommandStateChange(int command, ref bool enable)
        {
            // The handlers' changes to enable are written back to the caller's variable.
            CommandStateChange?.Invoke(command, ref enable);
        }

        public void EvDownloadBegin()
        {
            DownloadBegin?.Invoke();
        }

        public void EvDownloadComplete()
        {
            DownloadComplete?.Invoke();
        }

        public void EvTitleChange(string text)
        {
            TitleChange?.Invoke(text);
        }

        public void EvPropertyChange(string property)
        {
            PropertyChange?.Invoke(property);
        }

        public void EvBeforeNavigate2(object pDisp, object url, object flags, object targetFrameName, object postData, object headers, ref bool cancel)
        {
            // cancel keeps its value when nobody subscribes.
            BeforeNavigate2?.Invoke(pDisp, url, flags, targetFrameName, postData, headers, ref cancel);
        }

        public void EvNewWindow2(ref object pDisp, ref bool cancel)
        {
            // A handler may replace the new window's pDisp as well as cancel.
            NewWindow2?.Invoke(ref pDisp, ref cancel);
        }

        public void EvNavigateComplete2(object pDisp, ref object url)
        {
            // The url is passed by ref, so a handler can rewrite it for the caller.
            NavigateComplete2?.Invoke(pDisp, ref url);
        }

        public void EvDocumentComplete(object pDisp, ref object url)
        {
            DocumentComplete?.Invoke(pDisp, ref url);
        }

        public void EvOnQuit()
        {
            OnQuit?.Invoke();
        }

        public void EvOnVisible(bool visible)
        {
            OnVisible?.Invoke(visible);
        }

        public void EvOnToolBar(bool toolBar)
        {
            OnToolBar?.Invoke(toolBar);
        }

        public void EvOnMenuBar(bool menuBar)
        {
            OnMenuBar?.Invoke(menuBar);
        }

        public void EvOnStatusBar(bool statusBar)
        {
            OnStatusBar?.Invoke(statusBar);
        }

        public void EvOnFullScreen(bool fullScreen)
        {
            OnFullScreen?.Invoke(fullScreen);
        }

        public void EvOnTheaterMode(bool theaterMode)
        {
            OnTheaterMode?.Invoke(theaterMode);
        }

        public void EvWindowSetResizable(bool resizable)
        {
            WindowSetResizable?.Invoke(resizable);
        }

        public void EvWindowSetLeft(long left)
        {
            WindowSetLeft?.Invoke(left);
        }

        public void EvWindowSetTop(long top)
        {
            WindowSetTop?.Invoke(top);
        }

        public void EvWindowSetWidth(long width)
        {
            WindowSetWidth?.Invoke(width);
        }

        public void EvWindowSetHeight(long height)
        {
            WindowSetHeight?.Invoke(height);
        }

        public void EvWindowClosing(bool isChildWindow, ref bool cancel)
        {
            WindowClosing?.Invoke(isChildWindow, ref cancel);
        }

        public void EvClientToHostWindow(ref long cx, ref long cy)
        {
            // cx and cy come back as the last handler left them.
            ClientToHostWindow?.Invoke(ref cx, ref cy);
        }

        public void EvSetSecureLockIcon(long secureLockIcon)
        {
            SetSecureLockIcon?.Invoke(secureLockIcon);
        }

        public void EvFileDownload(ref bool activeDocument, ref bool cancel)
        {
            FileDownload?.Invoke(ref activeDocument, ref cancel);
        }

        public void EvNavigateError(object pDisp, ref object url, ref object frame, ref object statusCode, ref bool cancel)
        {
            // Every ref value, including statusCode and cancel, reaches the caller as the handlers
            // left it.
            NavigateError?.Invoke(pDisp, ref url, ref frame, ref statusCode, ref cancel);
        }

        public void EvPrintTemplateInstantiation(object pDisp)
        {
            PrintTemplateInstantiation?.Invoke(pDisp);
        }

        public void EvPrintTemplateTeardown(object pDisp)
        {
            PrintTemplateTeardown?.Invoke(pDisp);
        }

        public void EvUpdatePageStatus(object pDisp, ref object page, ref object done)
        {
            // page and done are passed to the handlers by ref.
            UpdatePageStatus?.Invoke(pDisp, ref page, ref done);
        }

        public void EvPrivacyImpactedStateChange(bool impacted)
        {
            PrivacyImpactedStateChange?.Invoke(impacted);
        }

        public void EvNewWindow3(ref object pDisp, ref bool cancel, uint flags, string urlContext, string url)
        {
            // flags, urlContext and url are read-only for the handlers; only pDisp and cancel flow
            // back.
            NewWindow3?.Invoke(ref pDisp, ref cancel, flags, urlContext, url);
        }

        public void EvOnScriptError(ref Array args)
        {
            // A handler may hand back a different array through args.
            OnScriptError?.Invoke(ref args);
        }
    }
}
