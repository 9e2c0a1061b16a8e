/*
 * Starts the browser process and talks to it over two pipes. Commands go out through the command
 * pipe client held by the event pipe server, and events come back through that server's handlers.
 * InitPipes must run first: until it has set _eventPipe, every command fails without being sent. A
 * BrowserCreated event registers the listener for its browser id in OnEventAnswered, before the
 * answer goes back. OnEventReceived then routes each later event to that listener until
 * BrowserDestroyed removes it, while shutdown and broken-pipe events go to the pipe listener.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using com.sap.nw.nwbc.browser_com.api;
using com.sap.nw.nwbc.browser_com.implementation.BrowserPipe;
using com.sap.nw.nwbc.pipelib.NamedPipes;
using com.sap.nw.nwbc.pipelib.NamedPipes.Utils;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.config;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.win32;

namespace com.sap.nw.nwbc.browser_com.implementation
{
    /// <summary>
    ///   The client's side of the browser process: starts it, sends it one command per call through the command pipe,
    ///   and hands each event of its event pipe to the listener of the browser that the event names.
    /// </summary>
    class PipeManager
    {
        /// <summary>
        /// Start of the event pipe's name. The full name is passed to the browser process on its
        /// command line.
        /// </summary>
        private const string EventPipePrefix = "NwbcBrowserEvents_";
        /// <summary>
        /// Milliseconds that InitPipes waits for the browser process's handshake.
        /// </summary>
        private const int InitTimeout = 30000;
        /// <summary>
        ///   The environment variable that hands the event pipe's token to the browser process.
        /// </summary>
        public const string TokenVariable = "NWBC_BROWSER_PIPE_TOKEN";

        private readonly IPipeListener _pipeListener;
        private readonly INewBrowserListener _newBrowserListener;
        private readonly double _fontSize;
        /// <summary>
        /// Holds the listener for each browser id. Every access locks the dictionary, since it is
        /// filled in OnEventAnswered and read and emptied in OnEventReceived.
        /// </summary>
        private readonly Dictionary<string, IBrowserListener> _listeners = new Dictionary<string, IBrowserListener>();
        private Process _process;
        private EventPipeServer _eventPipe;

        public PipeManager(IPipeListener pipeListener, INewBrowserListener newBrowserListener, double fontSize)
        {
            _pipeListener = pipeListener;
            _newBrowserListener = newBrowserListener;
            _fontSize = fontSize;
        }

        /// <summary>
        ///   Id of the browser process; -1 before it was started.
        /// </summary>
        public int ProcessId
        {
            get { return _process != null ? _process.Id : -1; }
        }

        /// <summary>
        ///   Starts the browser process with a new event pipe, unless it is running, and waits for its handshake.
        /// </summary>
        public void InitPipes()
        {
            using (new Footprint("PipeManager.InitPipes"))
            {
                // Concurrent callers are serialized, so only one browser process is started.
                lock (this)
                {
                    // A running process is reused. One that has exited is replaced by a new
                    // process with a new event pipe.
                    if (_process != null && !_process.HasExited)
                        return;

                    var eventPipe = new EventPipeServer(new CommandPipeClient(), _fontSize);
                    // Handlers are attached before the pipe is created, so no event can arrive
                    // before they are in place.
                    eventPipe.EventAnsweredHandler += OnEventAnswered;
                    eventPipe.EventReceivedHandler += OnEventReceived;
                    eventPipe.CreatePipe(EventPipePrefix);
                    eventPipe.WaitForClientMessages(true);
                    // From here on, Send and Shutdown see the new pipe.
                    _eventPipe = eventPipe;

                    // The configured path is taken relative to the application folder.
                    // Path.Combine returns it unchanged when it is absolute.
                    string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                        ConfigManager.Instance.ReadValue<string>(ConfigEntry.BrowserProcessPath));
                    // The pipe name is the only argument. EnvironmentVariables only take effect
                    // with UseShellExecute off.
                    var startInfo = new ProcessStartInfo(program, eventPipe.PipeName) { UseShellExecute = false };
                    // The token goes through the environment rather than the command line.
                    startInfo.EnvironmentVariables[TokenVariable] = eventPipe.Token;
                    _process = Process.Start(startInfo);
                    Log.Debug("Started browser process ", _process.Id, ": ", program);

                    // On timeout only an error is logged: InitPipes returns normally and the
                    // process keeps running.
                    eventPipe.WaitUntilInitialized(InitTimeout);
                    if (!eventPipe.Initialized)
                        Log.Error("Browser process ", _process.Id, " was not initialized");
                }
            }
        }

        public void CreateBrowser(CreateBrowserParameter parameter)
        {
            // Without a parent form the handle is zero. It goes out as an Int64 so its text is the
            // same in 32-bit and 64-bit processes.
            IntPtr parentWindow = parameter.ParentWindow != null ? parameter.ParentWindow.Handle : IntPtr.Zero;
            Send(new Command("CreateBrowser").Add("ParentWindow", parentWindow.ToInt64()).Add("Url", parameter.Url));
        }

        public void StartHttpInterceptor()
        {
            Send(new Command("StartHttpInterceptor"));
        }

        public void StopHttpInterceptor()
        {
            Send(new Command("StopHttpInterceptor"));
        }

        public bool Navigate(string browserId, string url, ref object flags, ref object targetFrameName, ref object postData, ref object headers)
        {
            // The ref arguments are only read; nothing is written back to them.
            return Send(NavigateCommand("Navigate", browserId, url, flags, targetFrameName, postData, headers));
        }

        public bool Navigate2(string browserId, ref object url, ref object flags, ref object targetFrameName, ref object postData, ref object headers)
        {
            return Send(NavigateCommand("Navigate2", browserId, url, flags, targetFrameName, postData, headers));
        }

        public bool ExecWB(string browserId, Native.OLECMDID olecmdid, Native.OLECMDEXECOPT olecmdexecopt, ref object pvaIn, ref object pvaOut)
        {
            CommandAnswer answer;
            // pvaIn is sent as its invariant-culture text.
            var command = new Command("ExecWB", browserId).Add("cmdID", (int)olecmdid).Add("cmdExecOpt", (int)olecmdexecopt).Add("pvaIn", pvaIn);
            if (!Send(command, out answer))
                return false;
            string value;
            // pvaOut is replaced, by a string, only when the answer carries it.
            if (answer.GetParameterValue("pvaOut", out value))
                pvaOut = value;
            return true;
        }

        public bool GetScrollSize(string browserId, out int width, out int height)
        {
            CommandAnswer answer;
            width = height = 0;
            // After a failed send, both sizes stay 0.
            return Send(new Command("GetScrollSize", browserId), out answer)
                && answer.GetParameterValue("width", out width) && answer.GetParameterValue("height", out height);
        }

        public bool GetDocumentText(string browserId, out string text)
        {
            CommandAnswer answer;
            // Gives empty text, and false, when the command fails.
            text = "";
            return Send(new Command("GetDocumentText", browserId), out answer) && answer.GetParameterValue("text", out text);
        }

        public bool ExecScript(string browserId, string script)
        {
            return Send(new Command("ExecScript", browserId).Add("script", script));
        }

        public bool Stop(string browserId)
        {
            return Send(new Command("Stop", browserId));
        }

        public bool Scrollbars(string browserId, ref string scrollbars, PropertyMode mode)
        {
            return Property("Scrollbars", browserId, ref scrollbars, mode);
        }

        public bool LocationURL(string browserId, ref string url, PropertyMode mode)
        {
            return Property("LocationURL", browserId, ref url, mode);
        }

        public bool RegisterAsBrowser(string browserId, ref bool register, PropertyMode mode)
        {
            return Property("RegisterAsBrowser", browserId, ref register, mode);
        }

        public bool EnableElementEvents(string browserId, ref bool enable, PropertyMode mode)
        {
            return Property("EnableElementEvents", browserId, ref enable, mode);
        }

        public bool IgnoreScriptErrors(string browserId, ref bool ignore, PropertyMode mode)
        {
            return Property("IgnoreScriptErrors", browserId, ref ignore, mode);
        }

        /// <summary>
        ///   The extra headers of each request, one header line per element.
        /// </summary>
        public bool ExtraHeaders(string browserId, ref Array headers, PropertyMode mode)
        {
            // The array is joined into lines: {"A: 1","B: 2"} becomes "A: 1\r\nB: 2", and null
            // becomes an empty string.
            string lines = headers != null ? string.Join("\r\n", headers.Cast<object>()) : "";
            if (!Property("ExtraHeaders", browserId, ref lines, mode))
                return false;
            // The lines are split back into a string array with empty lines dropped. A Get
            // therefore returns the process's headers, and an empty value gives an empty array.
            headers = lines.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            return true;
        }

        public void DestroyBrowser(string browserId)
        {
            Send(new Command("DestroyBrowser", browserId));
        }

        /// <summary>
        ///   Tells the browser process to shut down and closes the pipes.
        /// </summary>
        public void Shutdown(string reason)
        {
            // The command goes out while the pipes are still open. The command pipe is then closed
            // before the event pipe.
            Send(new Command("Shutdown").Add("reason", reason));
            EventPipeServer eventPipe = _eventPipe;
            if (eventPipe != null)
            {
                eventPipe.CommandPipe.ClosePipe();
                eventPipe.ClosePipe();
            }
        }

        private static Command NavigateCommand(string name, string browserId, object url, object flags, object targetFrameName, object postData, object headers)
        {
            // Post data given as bytes is sent as its UTF-8 text; any other value is sent as its
            // invariant-culture text.
            var bytes = postData as byte[];
            return new Command(name, browserId).Add("url", url).Add("flags", flags).Add("targetFrameName", targetFrameName)
                .Add("postData", bytes != null ? System.Text.Encoding.UTF8.GetString(bytes) : postData).Add("headers", headers);
        }

        private bool Property(string name, string browserId, ref bool value, PropertyMode mode)
        {
            // The bool travels as "True" or "False". bool.Parse throws FormatException if the
            // returned value is neither, in any casing.
            string text = value.ToString();
            if (!Property(name, browserId, ref text, mode))
                return false;
            value = bool.Parse(text);
            return true;
        }

        /// <summary>
        ///   Sets the property to the value, or gets its value.
        /// </summary>
        private bool Property(string name, string browserId, ref string value, PropertyMode mode)
        {
            CommandAnswer answer;
            // The mode is sent by its enum name, and only Set adds the value.
            var command = new Command(name, browserId).Add("mode", mode);
            if (mode == PropertyMode.Set)
                command.Add("value", value);
            if (!Send(command, out answer))
                return false;
            // Only a Get replaces the caller's value with the answer's.
            if (mode == PropertyMode.Get)
                answer.GetParameterValue("value", out value);
            return true;
        }

        private bool Send(Command command)
        {
            CommandAnswer answer;
            return Send(command, out answer);
        }

        /// <summary>
        ///   Sends the command; true only for a success answer.
        /// </summary>
        private bool Send(Command command, out CommandAnswer answer)
        {
            answer = new CommandAnswer();
            EventPipeServer eventPipe = _eventPipe;
            // With no pipe yet, or no answer, the call fails without logging here.
            // CommandPipeClient logs a missing answer itself.
            if (eventPipe == null || !eventPipe.CommandPipe.SendMsg(command, ref answer))
                return false;
            // E_FAIL is the default, so an answer without hr counts as a failure and is logged
            // with that code.
            HRESULT.T hr = HRESULT.T.E_FAIL;
            if (answer.GetHR(ref hr) && HRESULT.SUCCEEDED(hr))
                return true;
            string description;
            answer.GetErrorDescription(out description);
            Log.Error("Command ", command.Name, " failed hr=", hr, ", ", description);
            return false;
        }

        /// <summary>
        ///   A new browser: its id goes back to the browser process in the answer, before the event is handled.
        /// </summary>
        private void OnEventAnswered(IBrowserEvent msg, ref EncodedParameterMap encodedParamMap)
        {
            // Only BrowserCreated carries data in its answer. For every other event, the answer's
            // parameters are left as they are.
            if (msg.GetEventName() != EventPipeServer.EventBrowserCreated)
                return;
            IntPtr hWndMainFrame;
            msg.GetValue("hWndMainFrame", out hWndMainFrame);
            IBrowserListener listener;
            // An id the process already chose is passed to SetNewBrowserId together with this
            // process's id; otherwise CreateNewBrowserId makes one. Either way, the returned id is
            // the one used from here on.
            string browserId = msg.BrowserID.IsSet()
                ? _newBrowserListener.SetNewBrowserId(msg.BrowserID, ProcessId, hWndMainFrame, out listener)
                : _newBrowserListener.CreateNewBrowserId(hWndMainFrame, out listener);
            lock (_listeners)
            {
                // The listener is registered before the answer is sent, so the following events
                // for this browser find it.
                _listeners[browserId] = listener;
            }
            // Rewriting the event's id makes OnEventReceived dispatch this same event under the
            // returned id.
            msg.BrowserID = browserId;
            // The answer's parameters become just the id, which sends the id back to the browser
            // process.
            encodedParamMap = new EncodedParameterMap { { "BrowserId", browserId } };
        }

        private void OnEventReceived(IBrowserEvent msg, ref PipeAnswer answer)
        {
            string eventName = msg.GetEventName();
            // Shutdown and a broken pipe concern the whole process. They go to the pipe listener
            // with the event's comment instead of to a browser.
            if (eventName == EventPipeServer.EventShutdown || eventName == EventPipeServer.InternalEventPipeBroken)
            {
                string comment;
                msg.GetValue("comment", out comment);
                _pipeListener.OnPipesShutdown(ProcessId, comment);
                return;
            }

            string browserId = msg.BrowserID;
            IBrowserListener listener;
            lock (_listeners)
            {
                // Events without an id, or for an id never registered or already destroyed, are
                // logged and dropped with the answer unchanged.
                if (browserId == null || !_listeners.TryGetValue(browserId, out listener))
                {
                    Log.Debug("Event ", eventName, " for unknown browser ", browserId);
                    return;
                }
            }

            HRESULT.T hr;
            msg.GetHR(out hr);
            bool bHandled = false;
            switch (eventName)
            {
                case EventPipeServer.EventBrowserCreated:
                    IntPtr hWndMainFrame;
                    msg.GetValue("hWndMainFrame", out hWndMainFrame);
                    listener.OnEventBrowserCreated(browserId, msg, hWndMainFrame, hr);
                    break;
                case EventPipeServer.EventBrowserCreateFinished:
                    listener.OnEventBrowserCreateFinished(browserId);
                    break;
                case EventPipeServer.EventBrowserDestroyed:
                    // The entry is removed before the listener runs, so later events for this id
                    // are dropped as unknown.
                    lock (_listeners)
                    {
                        _listeners.Remove(browserId);
                    }
                    listener.OnEventBrowserDestroyed(browserId, msg, hr);
                    break;
                case EventPipeServer.EventOnResponse:
                    listener.OnEventOnResponse(browserId, msg, ref answer, hr);
                    break;
                case EventPipeServer.EventHtmlDocument2:
                    listener.OnHtmlDocumentEvents2(browserId, msg, hr, ref answer, ref bHandled);
                    break;
                default:
                    // Every other event goes to the DWebBrowserEvents2 path, and only here is a
                    // false bHandled logged.
                    listener.OnDWebBrowserEvent2(browserId, msg, hr, ref answer, ref bHandled);
                    if (!bHandled)
                        Log.Debug("Event ", eventName, " not handled by ", Browser.GetTraceId(browserId));
                    break;
            }
        }
    }
}
