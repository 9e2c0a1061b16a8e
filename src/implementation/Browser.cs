/*
 * Tracks the lifecycle state of one hosted browser session and relays the events that arrive for
 * it over a named-pipe channel to a BrowserWrapper on the UI thread. A BrowserManager and a
 * BrowserWrapper are attached through SetManager and the BrowserWrapper property. The created,
 * create-finished, destroyed and shutdown callbacks move the StateT value forward and create or
 * remove the CookieHandler cookie store kept under this browser id. OnDWebBrowserEvent2 dispatches
 * on the event name to a private handler, which reads named values from the message and calls the
 * matching Ev method on the wrapper. Handlers with out values such as cancel or a size call
 * UI.Thread.Run and then pack the values into the PipeAnswer; the others go through RunOrBeginRun
 * and leave the answer untouched.
 */
using com.sap.nw.nwbc.browser_com.api;
using com.sap.nw.nwbc.browser_com.implementation;
using com.sap.nw.nwbc.browser_com.implementation.controls;
using com.sap.nw.nwbc.pipelib.NamedPipes;
using com.sap.nw.nwbc.pipelib.NamedPipes.Utils;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.win32;
using com.sap.nw.nwbc.browser_com.implementation.cookies;
using com.sap.nw.nwbc.uiutil.api;
using System;
using System.Diagnostics;
using System.Text;

namespace com.sap.nw.nwbc.browser_com.implementation {

    /*#
     * The main function is to hold a part of the state (session-id, ready, alive, ...) for the associated
     * browser. Moreover, it implements the callback functions for Browser and WebBrowser2 events.
     */
    public class Browser : IBrowserListener, IBrowser
    {
        /// <summary>
        /// Session identifier, set by the constructor or the BrowserId setter and copied onto the
        /// wrapper whenever one is attached. IsAlive and the trace id are both derived from it.
        /// </summary>
        private String _browserId;
        /// <summary>
        /// Becomes true only in OnEventBrowserCreateFinished when the reported id matches, and
        /// nothing in this class sets it back to false.
        /// </summary>
        private bool _bReady;
        /// <summary>
        /// Main frame window handle delivered by OnEventBrowserCreated. It is stored before the
        /// state checks, so it is set even when the session is about to be destroyed.
        /// </summary>
        private IntPtr _hWndMainFrame;
        public bool IsReady
        {
            get { return _bReady; }
        }

        private BrowserWrapper _wrapper = null;
        private BrowserManager _manager = null;
        /// <summary>
        /// Cached copy of the wrapper's Handle, taken when BrowserWrapper is assigned and reset to
        /// IntPtr.Zero when the wrapper is cleared by the destroy or shutdown callbacks.
        /// </summary>
        private IntPtr _wrapperWndHandle;

        //#
        // This event is triggered when the browser's creation is finished. It is
        // related to the OnEventBrowserCreated-event which is triggered when the 
        // instance is created. 
        public event System.EventHandler<System.EventArgs> BrowserCreated;

        /// <summary>
        /// Only an id that passes IsSet moves the new instance to Starting; otherwise the state
        /// stays None. TryMarkForRestart depends on this, because it accepts nothing but Starting.
        /// </summary>
        public Browser(String browserId)
        {
            _browserId = browserId;
            if (browserId.IsSet())
            {
                SetState(StateT.Starting);
            }
        }

        /// <summary>
        /// Builds the bracketed tag used in log lines; for example, session id "42" gives "[#42]".
        /// </summary>
        public static String GetTraceId(String sessionId)
        {
            return "[#" + sessionId + "]";
        }

        private String TraceId
        {
            get
            {
                return GetTraceId(_browserId);
            }
        }

        /// <summary>
        /// Used by the log calls in the callbacks; with id "42" in state Starting it yields
        /// "{[#42], State='Starting'}".
        /// </summary>
        public override String ToString()
        {
            return "{" + TraceId + ", State='" + State + "'}";
        }

        /// <summary>
        /// Shown transitions in this class: Starting from the constructor, RestartWhenCreated from
        /// TryMarkForRestart, SessionCreated on a successful create event, Shutdown from OnShutdown
        /// and Destroyed on a successful destroy event. StartingAndSoonDestroyed is only read here,
        /// and because SetState is internal, other code in the assembly can set it.
        /// </summary>
        public enum StateT { None, Starting, StartingAndSoonDestroyed, RestartWhenCreated, SessionCreated, Shutdown, Destroying, Destroyed };
        Browser.StateT _state = StateT.None;
        internal Browser.StateT State
        {
            get
            {
                return _state;
            }
        }

        /// <summary>
        /// Takes the lock on this, the same monitor held by TryMarkForRestart and
        /// OnEventBrowserCreated. Monitors are reentrant, so those callers can call SetState while
        /// holding the lock without deadlocking. The log line runs before the assignment, so it
        /// shows both the old and the new value.
        /// </summary>
        internal void SetState(Browser.StateT newState)
        {
            lock (this)
            {
                Log.Debug("Changed state from ", State, " to '", newState, "'");
                _state = newState;
            }
        }

        /// <summary>
        /// URL stored by TryMarkForRestart and read later by the navigation task that
        /// OnEventBrowserCreated queues when the state is RestartWhenCreated.
        /// </summary>
        string _restartUrl = null;
        /// <summary>
        /// The check and the transition from Starting to RestartWhenCreated happen under one lock
        /// on this. A concurrent OnEventBrowserCreated, which also locks this, therefore sees
        /// either the old or the new state, never a half-set one. In any other state, such as
        /// SessionCreated, nothing changes and false is returned.
        /// </summary>
        internal Boolean TryMarkForRestart(String url)
        {
            Boolean marked;
            lock (this)
            {
                if (State == StateT.Starting)
                {
                    _restartUrl = url;
                    SetState(StateT.RestartWhenCreated);
                    marked = true;
                } else
                {
                    marked = false;
                }
            }
            // Runs outside the lock and is written whether or not the mark succeeded.
            Log.Debug("Marking SAPGUI session " + TraceId + " for restart with " + url);
            return marked;
        }

        /**
         * handle to browser window
         */
        public IntPtr WrapperWndHandle
        {
            get { return _wrapperWndHandle; }
        }

        public IntPtr MainFrameWindowHandle
        {
            get { return _hWndMainFrame; }
        }

        /**
         * browser ID
         */
        public String BrowserId
        {
            get { return _browserId; }
            // Pushes the new id to an attached wrapper so both agree. If no wrapper is attached
            // yet, the BrowserWrapper setter copies the id when one is assigned.
            set {
                _browserId = value;
                if (_wrapper != null)
                {
                    _wrapper.BrowserId = _browserId;
                }
            }
        }

        /**
         * process ID of process running the browser
         */
        public int ProcessId { get; set; }

        /**
         * This object is created by an explicit call. In this case we already need
         * a child window for the parent window where the OLE hosting is done. This
         * creation is done by the BrowserWrapper which actually implements the
         * creation of the whole stuff.
         */
        public BrowserWrapper BrowserWrapper
        {
            get { return _wrapper; }
            // Assigning null zeroes the cached handle; a non-null wrapper receives the current id.
            // The manager is not pushed here, so a wrapper gets the manager only if it is attached
            // before SetManager is called.
            set
            {
                _wrapper = value;
                _wrapperWndHandle = (_wrapper != null) ? _wrapper.Handle : IntPtr.Zero;
                if (_wrapper != null)
                {
                    _wrapper.BrowserId = _browserId;
                }
            }
        }

#region IBrowser members

        /// <summary>
        /// Depends only on whether the id is set and does not look at State, so its result changes
        /// only through the id.
        /// </summary>
        public bool IsAlive()
        {
            return _browserId.IsSet();
        }

#endregion

        /// <summary>
        /// Forwards the manager to the wrapper only if one is already attached. The destroy and
        /// shutdown paths later call back into this manager.
        /// </summary>
        public void SetManager(BrowserManager manager)
        {
            _manager = manager;
            if (_wrapper != null)
            {
                _wrapper.Manager = _manager;
            }
        }
        
#region CALLBACK functions

        /// <summary>
        /// Runs under the lock on this so that it cannot interleave with TryMarkForRestart. A
        /// session marked StartingAndSoonDestroyed is torn down here and the method returns early,
        /// so it never reaches SessionCreated. A session marked RestartWhenCreated has its
        /// navigation queued, and then falls through to the HRESULT check like a normal start.
        /// </summary>
        public virtual void OnEventBrowserCreated(String browserId, IBrowserEvent msg,
            IntPtr hWndMainFrame, HRESULT.T hr)
        {
            lock (this)
            {
                // The create event must belong to this instance; a mismatch trips the debug
                // assertion.
                Trace.Assert(browserId == BrowserId);
                _hWndMainFrame = hWndMainFrame;

                Log.Debug("*********************************************************");

                if (State == StateT.StartingAndSoonDestroyed)
                {
                    Log.Debug("Going to destroy marked session: " + this);
                    // The destroy call is queued on the UI thread, while the cookie store is
                    // removed at once on the calling thread.
                    UI.Thread.RunOrBeginRun(new Task(delegate { _manager.DestroyBrowser(browserId); }));
                    CookieHandler.Instance.RemoveCookieStore(browserId);
                    return;
                } else if (State == StateT.RestartWhenCreated)
                {
                    Log.Debug("Going to restart transaction in session: " + this);
                    // Navigates to the stored restart URL with all optional navigation arguments
                    // null. The work is queued on the UI thread before the state is set to
                    // SessionCreated below.
                    UI.Thread.RunOrBeginRun(new Task(delegate { Object flags = null, targetFrameName = null, postData = null, headers = null;
                        _manager.Navigate(browserId, _restartUrl, ref flags, ref targetFrameName, ref postData, ref headers); }));
                }

                // On failure the error is logged and the state is left as it was. For a
                // restart-marked session that means it stays RestartWhenCreated even though the
                // navigation has already been queued.
                if (HRESULT.SUCCEEDED(hr))
                {
                    SetState(StateT.SessionCreated);
                    Log.Debug("OnEventBrowserProcCreated: " + this);

                    /*#
                     * bring newly created process to the front to ensure that the command
                     * flow works
                     */
                    if (!Native.SetForegroundWindow(_hWndMainFrame))
                    {
                        Log.Debug("WARNING: SetForegroundWindow returned false topping SAPGUI window");
                    }
                } else
                {
                    Log.Error("Event SessionCreated " + this + " contained error code: " + hr);
                }

                Log.Debug("*********************************************************");
            }
        }

        /// <summary>
        /// Events for other ids are ignored. For a matching id the browser is marked ready and its
        /// cookie store is created; OnEventBrowserDestroyed and the soon-destroyed path of
        /// OnEventBrowserCreated remove that store. Subscribers to BrowserCreated are notified on
        /// the UI thread.
        /// </summary>
        public virtual void OnEventBrowserCreateFinished(String browserId)
        {
            if (_browserId == browserId)
            {
                _bReady = true;
                CookieHandler.Instance.CreateCookieStore(browserId);
                if (BrowserCreated != null)
                {
                    UI.Thread.RunOrBeginRun(new Task(delegate { BrowserCreated(this, new System.EventArgs()); }));
                }
            }
        }

        /// <summary>
        /// Received from the pipe and intentionally ignored.
        /// </summary>
        public virtual void OnEventSubscribedHotkeyPressed(String browserId, IBrowserEvent msg)
        {
        }

        /// <summary>
        /// Received from the pipe and intentionally ignored.
        /// </summary>
        public virtual void OnEventTabOut(String browserId, IBrowserEvent msg)
        {
        }

        /// <summary>
        /// Unlike OnEventBrowserCreated, this method does not take the lock on this. Only a
        /// successful HRESULT moves the state to Destroyed and removes the cookie store. In both
        /// cases the manager is told on the UI thread, and the wrapper is detached there, which
        /// also zeroes WrapperWndHandle.
        /// </summary>
        public virtual void OnEventBrowserDestroyed(String browserId, IBrowserEvent msg, HRESULT.T hr)
        {
            Trace.Assert(browserId == BrowserId);

            Log.Debug("*********************************************************");

            if (HRESULT.SUCCEEDED(hr))
            {
                SetState(StateT.Destroyed);
                Log.Debug("OnEventBrowserProcDestroyed: " + this);
                CookieHandler.Instance.RemoveCookieStore(browserId);
            } else
            {
                Log.Error("Event BrowserProcDestroyed " + this + " contained error code: " + hr);
            }
            UI.Thread.RunOrBeginRun(new Task( delegate { _manager.OnBrowserDestroyed(this); BrowserWrapper = null; }));

            Log.Debug("*********************************************************");
        }
        /// <summary>
        /// Passes the url and response strings from the message to CookieHandler for this browser
        /// id. The answer is not changed.
        /// </summary>
        public virtual void OnEventOnResponse(String browserId, IBrowserEvent msg, ref PipeAnswer answer, HRESULT.T hr)
        {
            string url;
            msg.GetValue("url", out url);
            string response;
            msg.GetValue("response", out response);
            CookieHandler.Instance.OnExternalResponse(browserId, url, response);
        }

        /**
         * avoid any callback of IWebBrowser2Events to upper layers (pure DispId interface)
         */
        public void OnDWebBrowserEvent2(String browserId, IBrowserEvent msg,
            HRESULT.T hr, ref PipeAnswer answer, ref Boolean bHandled)
        {
            // Starts from false, so an event name not listed below reports that it was not
            // handled.
            bHandled = false;

            string eventName = msg.GetEventName();
            // Matches on the exact, case-sensitive event name. Every listed case sets bHandled
            // after its handler returns, and a new event needs both a case and a handler.
            switch (eventName)
            {
                case "StatusTextChange":
                    OnStatusTextChanged(msg, ref answer);
                    bHandled = true;
                    break;
                case "ProgressChange":
                    OnProgressChange(msg, ref answer);
                    bHandled = true;
                    break;
                case "CommandStateChange":
                    OnCommandStateChange(msg, ref answer);
                    bHandled = true;
                    break;
                case "DownloadBegin":
                    OnDownloadBegin(msg, ref answer);
                    bHandled = true;
                    break;
                case "DownloadComplete":
                    OnDownloadComplete(msg, ref answer);
                    bHandled = true;
                    break;
                case "TitleChange":
                    OnTitleChange(msg, ref answer);
                    bHandled = true;
                    break;
                case "PropertyChange":
                    OnPropertyChange(msg, ref answer);
                    bHandled = true;
                    break;
                case "BeforeNavigate2":
                    OnBeforeNavigate2(msg, ref answer);
                    bHandled = true;
                    break;
                case "NewWindow2":
                    OnNewWindow2(msg, ref answer);
                    bHandled = true;
                    break;
                case "NavigateComplete2":
                    OnNavigateComplete2(msg, ref answer);
                    bHandled = true;
                    break;
                case "DocumentComplete":
                    OnDocumentComplete(msg, ref answer);
                    bHandled = true;
                    break;
                case "OnQuit":
                    OnOnQuit(msg, ref answer);
                    bHandled = true;
                    break;
                case "OnVisible":
                    OnOnVisible(msg, ref answer);
                    bHandled = true;
                    break;
                case "OnToolBar":
                    OnOnToolBar(msg, ref answer);
                    bHandled = true;
                    break;
                case "OnMenuBar":
                    OnOnMenuBar(msg, ref answer);
                    bHandled = true;
                    break;
                case "OnStatusBar":
                    OnOnStatusBar(msg, ref answer);
                    bHandled = true;
                    break;
                case "OnFullScreen":
                    OnOnFullScreen(msg, ref answer);
                    bHandled = true;
                    break;
                case "OnTheaterMode":
                    OnOnTheaterMode(msg, ref answer);
                    bHandled = true;
                    break;
                case "WindowSetResizable":
                    OnWindowSetResizable(msg, ref answer);
                    bHandled = true;
                    break;
                case "WindowSetLeft":
                    OnWindowSetLeft(msg, ref answer);
                    bHandled = true;
                    break;
                case "WindowSetTop":
                    OnWindowSetTop(msg, ref answer);
                    bHandled = true;
                    break;
                case "WindowSetWidth":
                    OnWindowSetWidth(msg, ref answer);
                    bHandled = true;
                    break;
                case "WindowSetHeight":
                    OnWindowSetHeight(msg, ref answer);
                    bHandled = true;
                    break;
                case "WindowClosing":
                    OnWindowClosing(msg, ref answer);
                    bHandled = true;
                    break;
                case "ClientToHostWindow":
                    OnClientToHostWindow(msg, ref answer);
                    bHandled = true;
                    break;
                case "SetSecureLockIcon":
                    OnSetSecureLockIcon(msg, ref answer);
                    bHandled = true;
                    break;
                case "FileDownload":
                    OnFileDownload(msg, ref answer);
                    bHandled = true;
                    break;
                case "NavigateError":
                    OnNavigateError(msg, ref answer);
                    bHandled = true;
                    break;
                case "PrintTemplateInstantiation":
                    OnPrintTemplateInstantiation(msg, ref answer);
                    bHandled = true;
                    break;
                case "PrintTemplateTeardown":
                    OnPrintTemplateTeardown(msg, ref answer);
                    bHandled = true;
                    break;
                case "UpdatePageStatus":
                    OnUpdatePageStatus(msg, ref answer);
                    bHandled = true;
                    break;
                case "PrivacyImpactedStateChange":
                    OnPrivacyImpactedStateChange(msg, ref answer);
                    bHandled = true;
                    break;
                case "NewWindow3":
                    OnNewWindow3(msg, ref answer);
                    bHandled = true;
                    break;
                case "OnScriptError":
                    OnOnScriptError(msg, ref answer);
                    bHandled = true;
                    break;
            }
        }

        /**
         * avoid any callback of IHTMLDocumentEvents2 to upper layers (pure DispId interface)
         */
        public void OnHtmlDocumentEvents2(String browserId, IBrowserEvent msg,
            HRESULT.T hr, ref PipeAnswer answer, ref Boolean bHandled)
        {
        }

        /// <summary>
        /// Runs on the calling thread: the state is set to Shutdown and the manager is notified
        /// before the wrapper is detached. The manager therefore still sees this browser with its
        /// wrapper attached.
        /// </summary>
        public virtual void OnShutdown(String browserId, String reason)
        {
            SetState(StateT.Shutdown);
            _manager.OnBrowserShutdown(this);
            Log.Debug("* Browser " + this + " was shutdown");
            BrowserWrapper = null;
        }

#endregion

#region EXPLICIT dispatch IWebBrowserCtrlEvents2



    /// <summary>
    /// Each wrapper call runs on the UI thread inside lock(_wrapper), which serializes it with the
    /// other handlers that lock the wrapper. The closure captures the local text value read from
    /// the message.
    /// </summary>
    private void OnStatusTextChanged(IBrowserEvent msg, ref PipeAnswer answer)
    {
        string text = "";
        msg.GetValue("text", out text);
        UI.Thread.RunOrBeginRun(new Task(delegate { lock (_wrapper) { _wrapper.EvStatusTextChange(text); } }));
    }

    /// <summary>
    /// Both values are read before queuing, so the UI-thread call uses the numbers from this
    /// message even if a later message arrives first.
    /// </summary>
    private void OnProgressChange(IBrowserEvent msg, ref PipeAnswer answer)
    {
        int progress = 0;
        msg.GetValue("progress", out progress);
        int progressMax = 0;
        msg.GetValue("progressMax", out progressMax);
            UI.Thread.RunOrBeginRun(new Task(delegate { lock (_wrapper) { _wrapper.EvProgressChange(progress, progressMax); } }));
        }

    /// <summary>
    /// Enable is passed by reference into the captured local, but any change the wrapper makes is
    /// not sent back, because the answer is not set.
    /// </summary>
    private void OnCommandStateChange(IBrowserEvent msg, ref PipeAnswer answer)
    {
        int command = 0;
        msg.GetValue("command", out command);
        bool enable = false;
        msg.GetValue("enable", out enable);
            UI.Thread.RunOrBeginRun(new Task(delegate { lock (_wrapper) { _wrapper.EvCommandStateChange(command, ref enable); } }));
        }

    /// <summary>
    /// Carries no parameters; only the notification itself is forwarded.
    /// </summary>
    private void OnDownloadBegin(IBrowserEvent msg, ref PipeAnswer answer)
    {
            UI.Thread.RunOrBeginRun(new Task(delegate { lock (_wrapper) { _wrapper.EvDownloadBegin(); } }));
        }

    private void OnDownloadComplete(IBrowserEvent msg, ref PipeAnswer answer)
    {
            UI.Thread.RunOrBeginRun(new Task(delegate { lock (_wrapper) { _wrapper.EvDownloadComplete(); } }));
        }

    /// <summary>
    /// Forwards the new title text read from the message.
    /// </summary>
    private void OnTitleChange(IBrowserEvent msg, ref PipeAnswer answer)
    {
        string text = "";
        msg.GetValue("text", out text);
            UI.Thread.RunOrBeginRun(new Task(delegate { lock (_wrapper) { _wrapper.EvTitleChange(text); } }));
        }

    /// <summary>
    /// Forwards the changed property name read from the message.
    /// </summary>
    private void OnPropertyChange(IBrowserEvent msg, ref PipeAnswer answer)
    {
        string property = "";
        msg.GetValue("property", out property);
            UI.Thread.RunOrBeginRun(new Task(delegate { lock (_wrapper) { _wrapper.EvPropertyChange(property); } }));
        }

    /// <summary>
    /// The pDisp value passed to the wrapper is always null here. A string postData is turned into
    /// UTF-8 bytes before the wrapper sees it; for example, "a=1" becomes a three-byte array.
    /// </summary>
    private void OnBeforeNavigate2(IBrowserEvent msg, ref PipeAnswer answer)
    {
        Object pDisp = null;
        Object url = null;
        msg.GetValue("url", out url);
        Object flags = null;
        msg.GetValue("flags", out flags);
        Object targetFrameName = null;
        msg.GetValue("targetFrameName", out targetFrameName);
        Object postData = null;
        msg.GetValue("postData", out postData);
        if (postData is String)
        {
            var encoding = new UTF8Encoding();
            postData = encoding.GetBytes(postData as String);
        }
        Object headers = null;
        msg.GetValue("headers", out headers);
        bool cancel = false;
        msg.GetValue("cancel", out cancel);
        // Run is used instead of RunOrBeginRun because the cancel value set by the wrapper is read
        // back on the lines below to build the answer.
        UI.Thread.Run(new Task(delegate
        {
            /*#
             * just pass on the call to the application specific part
             */
            lock (_wrapper)
            {
                _wrapper.EvBeforeNavigate2(pDisp, url, flags, targetFrameName, postData, headers, ref cancel);
            }
        }));
        /*#
         * send out parameters as answer
         */
        EncodedParameterMap outputs = new EncodedParameterMap();
        // bool.ToString yields "True" or "False", and the answer carries that text as the cancel
        // out value.
        outputs.Add("cancel", cancel.ToString());
        answer = new BrowserPipe.EventAnswer(msg.GetEventName(), HRESULT.T.S_OK,
            "out parameter", outputs);
    }

    /// <summary>
    /// The wrapper may supply a window object through pDisp and may set cancel. Only strings go
    /// into the parameter map, so for a browser control a fixed marker string is sent in place of
    /// the object.
    /// </summary>
    private void OnNewWindow2(IBrowserEvent msg, ref PipeAnswer answer)
    {
        Object pDisp = null;
        bool cancel;
        msg.GetValue("cancel", out cancel);
        UI.Thread.Run(new Task(delegate { _wrapper.EvNewWindow2(ref pDisp, ref cancel); }));
        /*#
         * send out parameters as answer
         */
        EncodedParameterMap outputs = new EncodedParameterMap();
                if (pDisp is com.sap.nw.nwbc.browser.api.IWebBrowserCtrl)
                {
            outputs.Add("pDisp", "Use IWebBrowser2::Application");
        }
        outputs.Add("cancel", cancel.ToString());
                answer = new BrowserPipe.EventAnswer(msg.GetEventName(), HRESULT.T.S_OK,
                    "out parameter", outputs);
        }

    /// <summary>
    /// The url is passed by reference, but any value the wrapper writes back is discarded, because
    /// no answer is built.
    /// </summary>
    private void OnNavigateComplete2(IBrowserEvent msg, ref PipeAnswer answer)
    {
        Object pDisp = null;
        Object url = null;
        msg.GetValue("url", out url);
            UI.Thread.RunOrBeginRun(new Task(delegate { lock (_wrapper) { _wrapper.EvNavigateComplete2(pDisp, ref url); } }));
        }

    private void OnDocumentComplete(IBrowserEvent msg, ref PipeAnswer answer)
    {
        Object pDisp = null;
        Object url = null;
        // Reads the key "Url" with a capital U, unlike the lowercase "url" used by the other
        // handlers, so the sender's key must match this spelling.
        msg.GetValue("Url", out url);
            UI.Thread.RunOrBeginRun(new Task(delegate { lock (_wrapper) { _wrapper.EvDocumentComplete(pDisp, ref url); } }));
        }

    /// <summary>
    /// This and the following queued handlers call the wrapper without locking it.
    /// </summary>
    private void OnOnQuit(IBrowserEvent msg, ref PipeAnswer answer)
    {
            UI.Thread.RunOrBeginRun(new Task(delegate { _wrapper.EvOnQuit(); }));
        }

    /// <summary>
    /// Forwards the visibility flag read from the message.
    /// </summary>
    private void OnOnVisible(IBrowserEvent msg, ref PipeAnswer answer)
    {
        bool visible;
        msg.GetValue("visible", out visible);
            UI.Thread.RunOrBeginRun(new Task(delegate { _wrapper.EvOnVisible(visible); }));
        }

    /// <summary>
    /// Forwards the toolbar flag read from the message.
    /// </summary>
    private void OnOnToolBar(IBrowserEvent msg, ref PipeAnswer answer)
    {
        bool toolBar;
        msg.GetValue("toolBar", out toolBar);
            UI.Thread.RunOrBeginRun(new Task(delegate { _wrapper.EvOnToolBar(toolBar); }));
        }

    /// <summary>
    /// Forwards the menu bar flag read from the message.
    /// </summary>
    private void OnOnMenuBar(IBrowserEvent msg, ref PipeAnswer answer)
    {
        bool menuBar;
        msg.GetValue("menuBar", out menuBar);
            UI.Thread.RunOrBeginRun(new Task(delegate { _wrapper.EvOnMenuBar(menuBar); }));
        }

    /// <summary>
    /// Forwards the status bar flag read from the message.
    /// </summary>
    private void OnOnStatusBar(IBrowserEvent msg, ref PipeAnswer answer)
    {
        bool statusBar;
        msg.GetValue("statusBar", out statusBar);
            UI.Thread.RunOrBeginRun(new Task(delegate { _wrapper.EvOnStatusBar(statusBar); }));
        }

    /// <summary>
    /// Forwards the full-screen flag read from the message.
    /// </summary>
    private void OnOnFullScreen(IBrowserEvent msg, ref PipeAnswer answer)
    {
        bool fullScreen = false;
        msg.GetValue("fullScreen", out fullScreen);
            UI.Thread.RunOrBeginRun(new Task(delegate { _wrapper.EvOnFullScreen(fullScreen); }));
        }

    /// <summary>
    /// Forwards the theater-mode flag read from the message.
    /// </summary>
    private void OnOnTheaterMode(IBrowserEvent msg, ref PipeAnswer answer)
    {
        bool theaterMode = false;
        msg.GetValue("theaterMode", out theaterMode);
            UI.Thread.RunOrBeginRun(new Task(delegate { _wrapper.EvOnTheaterMode(theaterMode); }));
        }

    /// <summary>
    /// Forwards the resizable flag read from the message.
    /// </summary>
    private void OnWindowSetResizable(IBrowserEvent msg, ref PipeAnswer answer)
    {
        bool resizable = false;
        msg.GetValue("resizable", out resizable);
            UI.Thread.RunOrBeginRun(new Task(delegate { _wrapper.EvWindowSetResizable(resizable); }));
        }

    /// <summary>
    /// The window position and size values are read as long and forwarded unchanged.
    /// </summary>
    private void OnWindowSetLeft(IBrowserEvent msg, ref PipeAnswer answer)
    {
        long left;
        msg.GetValue("left", out left);
            UI.Thread.RunOrBeginRun(new Task(delegate { _wrapper.EvWindowSetLeft(left); }));
        }

    private void OnWindowSetTop(IBrowserEvent msg, ref PipeAnswer answer)
    {
        long top;
        msg.GetValue("top", out top);
            UI.Thread.RunOrBeginRun(new Task(delegate { _wrapper.EvWindowSetTop(top); }));
        }

    private void OnWindowSetWidth(IBrowserEvent msg, ref PipeAnswer answer)
    {
        long width;
        msg.GetValue("width", out width);
            UI.Thread.RunOrBeginRun(new Task(delegate { _wrapper.EvWindowSetWidth(width); }));
        }

    private void OnWindowSetHeight(IBrowserEvent msg, ref PipeAnswer answer)
    {
        long height;
        msg.GetValue("height", out height);
            UI.Thread.RunOrBeginRun(new Task(delegate { _wrapper.EvWindowSetHeight(height); }));
        }

    /// <summary>
    /// Runs on the UI thread through Run so that the wrapper can set cancel, which is then returned
    /// as the single out value.
    /// </summary>
    private void OnWindowClosing(IBrowserEvent msg, ref PipeAnswer answer)
    {
        bool isChildWindow = false;
        msg.GetValue("isChildWindow", out isChildWindow);
        bool cancel = false;
        msg.GetValue("cancel", out cancel);
        UI.Thread.Run(new Task(delegate { _wrapper.EvWindowClosing(isChildWindow, ref cancel); }));
        EncodedParameterMap outputs = new EncodedParameterMap();
        outputs.Add("cancel", cancel.ToString());
        answer = new BrowserPipe.EventAnswer(msg.GetEventName(), HRESULT.T.S_OK,
            "out parameter", outputs);
    }

    /// <summary>
    /// The wrapper may adjust both dimensions in place. Both are returned as decimal strings; for
    /// example, 800 and 600 become "800" and "600".
    /// </summary>
    private void OnClientToHostWindow(IBrowserEvent msg, ref PipeAnswer answer)
    {
        long cx = 0;
        msg.GetValue("cx", out cx);
        long cy = 0;
        msg.GetValue("cy", out cy);
        UI.Thread.Run(new Task(delegate { _wrapper.EvClientToHostWindow(ref cx, ref cy); }));
        EncodedParameterMap outputs = new EncodedParameterMap();
        outputs.Add("cx", cx.ToString());
        outputs.Add("cy", cy.ToString());
        answer = new BrowserPipe.EventAnswer(msg.GetEventName(), HRESULT.T.S_OK,
            "out parameter", outputs);
    }

    /// <summary>
    /// Forwards the secure lock icon value, read as long, under the wrapper lock.
    /// </summary>
    private void OnSetSecureLockIcon(IBrowserEvent msg, ref PipeAnswer answer)
    {
        long secureLockIcon;
        msg.GetValue("secureLockIcon", out secureLockIcon);
            UI.Thread.RunOrBeginRun(new Task(delegate { lock (_wrapper) { _wrapper.EvSetSecureLockIcon(secureLockIcon); } }));
        }

    /// <summary>
    /// The wrapper gets activeDocument and cancel by reference, but only cancel is returned in the
    /// answer.
    /// </summary>
    private void OnFileDownload(IBrowserEvent msg, ref PipeAnswer answer)
    {
        bool activeDocument;
        bool cancel;
        msg.GetValue("activeDocument", out activeDocument);
        msg.GetValue("cancel", out cancel);
            UI.Thread.Run(new Task(delegate
        {
            lock (_wrapper)
            {
                _wrapper.EvFileDownload(ref activeDocument, ref cancel);
            }
        }));
        /*#
         * send out parameters as answer
         */
        EncodedParameterMap outputs = new EncodedParameterMap();
        outputs.Add("cancel", cancel.ToString());
        answer = new BrowserPipe.EventAnswer(msg.GetEventName(),
            HRESULT.T.S_OK, "out parameter", outputs);
    }

    /// <summary>
    /// The url, frame and statusCode are handed over as untyped objects by reference. Only cancel
    /// comes back to the caller, and pDisp is always null.
    /// </summary>
    private void OnNavigateError(IBrowserEvent msg, ref PipeAnswer answer)
    {
        Object pDisp = null;
        Object url;
        msg.GetValue("url", out url);
        Object frame;
        msg.GetValue("frame", out frame);
        Object statusCode;
        msg.GetValue("statusCode", out statusCode);
        bool cancel;
        msg.GetValue("cancel", out cancel);
        UI.Thread.Run(new Task(delegate { _wrapper.EvNavigateError(pDisp, ref url, ref frame, ref statusCode, ref cancel); }));
        /*#
         * send out parameters as answer
         */
        EncodedParameterMap outputs = new EncodedParameterMap();
        outputs.Add("cancel", cancel.ToString());
        answer = new BrowserPipe.EventAnswer(msg.GetEventName(), HRESULT.T.S_OK,
            "out parameter", outputs);
    }

    /// <summary>
    /// No values are read from the message, and the wrapper receives a null pDisp.
    /// </summary>
    private void OnPrintTemplateInstantiation(IBrowserEvent msg, ref PipeAnswer answer)
    {
        Object pDisp = null;
            UI.Thread.RunOrBeginRun(new Task(delegate { _wrapper.EvPrintTemplateInstantiation(pDisp); }));
        }

    /// <summary>
    /// No values are read from the message, and the wrapper receives a null pDisp.
    /// </summary>
    private void OnPrintTemplateTeardown(IBrowserEvent msg, ref PipeAnswer answer)
    {
        Object pDisp = null;
            UI.Thread.RunOrBeginRun(new Task(delegate { _wrapper.EvPrintTemplateTeardown(pDisp); }));
        }

    /// <summary>
    /// Page and done are passed by reference, but no answer is built, so any change the wrapper
    /// makes stays local.
    /// </summary>
    private void OnUpdatePageStatus(IBrowserEvent msg, ref PipeAnswer answer)
    {
        Object page;
        msg.GetValue("page", out page);
        Object done;
        msg.GetValue("done", out done);
        Object pDisp = null;
            UI.Thread.RunOrBeginRun(new Task(delegate { _wrapper.EvUpdatePageStatus(pDisp, ref page, ref done); }));
        }

    /// <summary>
    /// Forwards the privacy-impacted flag read from the message.
    /// </summary>
    private void OnPrivacyImpactedStateChange(IBrowserEvent msg, ref PipeAnswer answer)
    {
        bool impacted;
        msg.GetValue("impacted", out impacted);
            UI.Thread.RunOrBeginRun(new Task(delegate { _wrapper.EvPrivacyImpactedStateChange(impacted); }));
        }

    /// <summary>
    /// The key "urlContex" must match the sender's spelling exactly. The flags and both URL strings
    /// go to the wrapper by value, while pDisp and cancel come back the same way as in
    /// OnNewWindow2.
    /// </summary>
    private void OnNewWindow3(IBrowserEvent msg, ref PipeAnswer answer)
    {
        Object pDisp = null;
        bool cancel = false;
        msg.GetValue("cancel", out cancel);
        uint flags = 0;
        msg.GetValue("flags", out flags);
        string urlContex = "";
        msg.GetValue("urlContex", out urlContex);
        string url = "";
        msg.GetValue("url", out url);
            UI.Thread.Run(new Task(delegate { _wrapper.EvNewWindow3(ref pDisp, ref cancel, flags, urlContex, url); }));
        /*#
         * send out parameters as answer
         */
        EncodedParameterMap outputs = new EncodedParameterMap();
        if (pDisp is com.sap.nw.nwbc.browser.api.IWebBrowserCtrl)
        {
            outputs.Add("pDisp", "Use IWebBrowser2::Application");
        }
        outputs.Add("cancel", cancel.ToString());
        answer = new BrowserPipe.EventAnswer(msg.GetEventName(), HRESULT.T.S_OK,
            "out parameter", outputs);
    }

    /// <summary>
    /// Reads nothing from the message; the wrapper receives a null argument array by reference.
    /// </summary>
    private void OnOnScriptError(IBrowserEvent msg, ref PipeAnswer answer)
    {
            Array args = null;
            UI.Thread.RunOrBeginRun(new Task(delegate { _wrapper.EvOnScriptError(ref args); }));
        }
#endregion
    }
}
