/*
 * Runs the server end of a named pipe on which a browser process sends events, and drives the
 * start-up handshake with that process. After CreatePipe and WaitForClientMessages, the
 * UpAndRunning event must carry the Token given to the browser process. Only then is the command
 * pipe named in that event opened and an InitCommand sent over it. On success or failure,
 * _eventInitialized is signalled so that WaitUntilInitialized returns. Other events are handed to
 * EventReceivedHandler subscribers, and for asynchronous ones EventAnsweredHandler subscribers may
 * add parameters to the answer. A Shutdown event or a broken pipe closes the command pipe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security;
using System.Threading;
using com.sap.nw.nwbc.browser_com.api;
using com.sap.nw.nwbc.pipelib.NamedPipes;
using com.sap.nw.nwbc.pipelib.NamedPipes.Utils;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.browser_com.implementation.BrowserPipe
{
    /// <summary>
    /// Serves IProtocolInfo with the protocol and product versions reported by the browser process
    /// in UpAndRunning.
    /// </summary>
    class EventPipeServer : PipeServer, IProtocolInfo 
    {
        /// <summary>
        /// Handshake progress. PipeCreated, ThreadListening and FinishedWaitingForMsg come from the
        /// setup calls, and the later states from UpAndRunning handling. Only InitSucceeded makes
        /// Initialized true.
        /// </summary>
        private enum StateT
        {
            None,
            PipeCreated,
            ThreadListening,
            FinishedWaitingForMsg,
            UpAndRunningRcvd,
            OpenedCmdPipe,
            InitSucceeded,
            InitFailed
        }

        #region eventNames
        /// <summary>
        /// Compared with the name carried by each incoming message. Of these, only Shutdown,
        /// UpAndRunning and Tested are acted on here; the rest reach subscribers unchanged.
        /// </summary>
        public const string EventShutdown = "Shutdown";
        public const string EventUpAndRunning = "UpAndRunning";
        public const string EventBrowserCreated = "BrowserCreated";
        public const string EventBrowserCreateFinished = "BrowserCreateFinished";
        public const string EventBrowserDestroyed = "BrowserDestroyed";

        public const string EventOnResponse = "OnResponse";
        public const string EventRequestEnded = "RequestEnded";
        public const string EventSubscribedHotkeyPressed = "SubscribedHotkeyPressed";
        public const string EventTabOut = "TabOut";
        public const string EventTested = "Tested";

        /// <summary>
        /// Never received from the pipe; OnPipeBroken builds a CPipeBrokenEvent with this name.
        /// </summary>
        public const string InternalEventPipeBroken = "PipeBroken";
        #endregion eventNames

        #region shellAndBrowserEvents
        /// <summary>
        /// None of these names is handled here; such messages reach subscribers through the default
        /// branch of OnMessageReceived.
        /// </summary>
        public const string EventStatusTextChange = "StatusTextChange";
        public const string EventProgressChange = "ProgressChange";
        public const string EventCommandStateChange = "CommandStateChange";
        public const string EventDownloadBegin = "DownloadBegin";
        public const string EventDownloadComplete = "DownloadComplete";
        public const string EventTitleChange = "TitleChange";
        public const string EventPropertyChange = "PropertyChange";

        public const string EventBeforeNavigate2 = "BeforeNavigate2";
        public const string EventNewWindow2 = "NewWindow2";
        public const string EventNavigateComplete2 = "NavigateComplete2";
        public const string EventDocumentComplete = "DocumentComplete";
        public const string EventOnQuit = "OnQuit";
        public const string EventOnVisible = "OnVisible";
        public const string EventOnToolBar = "OnToolBar";
        public const string EventOnMenuBar = "OnMenuBar";
        public const string EventOnStatusBar = "OnStatusBar";
        public const string EventOnFullScreen = "OnFullScreen";
        public const string EventOnTheaterMode = "OnTheaterMode";
        public const string EventWindowSetResizable = "WindowSetResizable";
        public const string EventWindowSetLeft = "WindowSetLeft";
        public const string EventWindowSetTop = "WindowSetTop";
        public const string EventWindowSetWidth = "WindowSetWidth";
        public const string EventWindowSetHeight = "WindowSetHeight";
        public const string EventWindowClosing = "WindowClosing";
        public const string EventClientToHostWindow = "ClientToHostWindow";
        public const string EventSetSecureLockIcon = "SetSecureLockIcon";
        public const string EventFileDownload = "FileDownload";
        public const string EventNavigateError = "NavigateError";
        public const string EventPrintTemplateInstantiation = "PrintTemplateInstantiation";
        public const string EventPrintTemplateTeardown = "PrintTemplateTeardown";
        public const string EventUpdatePageStatus = "UpdatePageStatus";
        public const string EventPrivacyImpactedStateChange = "PrivacyImpactedStateChange";

        public const string EventNewWindow3 = "NewWindow3";
        public const string EventOnScriptError = "OnScriptError";
        public const string EventHtmlDocument2 = "OnHtmlDocument2Event";
        #endregion shellAndBrowserEvents

        /// <summary>
        /// Passed unchanged as the first argument of InitCommand.
        /// </summary>
        private const string Theme = null;
        /// <summary>
        /// Starts unsignalled and, once set, stays set, so every later WaitUntilInitialized returns
        /// at once.
        /// </summary>
        private readonly ManualResetEvent _eventInitialized = new ManualResetEvent(false);

        #region eventHandling

        /// <summary>
        /// The command pipe client is opened only later, when UpAndRunning arrives; fontSize is
        /// used only as an InitCommand argument.
        /// </summary>
        public EventPipeServer(CommandPipeClient cmdPipe, double fontSize)
        {
            _commandPipeClient = cmdPipe;
            _fontSize = fontSize;
        }

        ///<inheritdoc />
        public int PipeProtocolVersion { get => _pipeProtocolVersion; set => _pipeProtocolVersion = value; }
        ///<inheritdoc />
        public int PipeProductVersion { get => _pipeProductVersion; set => _pipeProductVersion = value; }

        /// <summary>
        ///   The token that the browser process gets at its start and must send back with UpAndRunning.
        /// </summary>
        public string Token { get; } = Guid.NewGuid().ToString("N");

        public override void CreatePipe(string strPrefix)
        {
            base.CreatePipe(strPrefix);
            _state = StateT.PipeCreated;
        }

        /// <summary>
        /// After the base call returns, records ThreadListening when bInNewThread is set and
        /// FinishedWaitingForMsg otherwise.
        /// </summary>
        public override void WaitForClientMessages(bool bInNewThread)
        {
            base.WaitForClientMessages(bInNewThread);
            _state = bInNewThread ? StateT.ThreadListening : StateT.FinishedWaitingForMsg;
        }

        /// <summary>
        /// Blocks until the handshake ends either way or the timeout passes. The WaitOne result is
        /// dropped, so callers must read Initialized to learn the outcome. Example: with 5000 and
        /// no UpAndRunning within five seconds, it returns and Initialized is false.
        /// </summary>
        public void WaitUntilInitialized(int millisecondsTimeout)
        {
            _eventInitialized.WaitOne(millisecondsTimeout, false);
        }

        public bool Initialized
        {
            get { return (_state == StateT.InitSucceeded); }
        }

        /// <summary>
        /// Gives the base class an Event object into which each incoming message is read.
        /// </summary>
        protected override PipeMessage CreateNewMessage()
        {
            return  new Event();
        }
        public event EventReceivedHandler EventReceivedHandler;

        /// <summary>
        /// Copies the delegate into a local first, so a subscriber leaving between the null check
        /// and the call cannot lead to a null invocation. Subscribers may set answer.
        /// </summary>
        private void FireEventReceived(IBrowserEvent msg, ref PipeAnswer answer)
        {
            EventReceivedHandler tmp = EventReceivedHandler;
            if (tmp != null)
                tmp(msg, ref answer);
        }


        public event EventAnsweredHandler EventAnsweredHandler;

        /// <summary>
        /// Same pattern as FireEventReceived; a subscriber that assigns encodedParamMap adds
        /// parameters to the answer.
        /// </summary>
        private void FireEventAnswered(IBrowserEvent msg, ref EncodedParameterMap encodedParamMap)
        {
            EventAnsweredHandler tmp = EventAnsweredHandler;
            if (tmp != null)
                tmp(msg, ref encodedParamMap);
        }

        /// <summary>
        /// Answer with SM_S_OK, used whenever no handler supplied one.
        /// </summary>
        private PipeAnswer GetDefaultAnswer(IBrowserEvent ievent)
        {
            return new EventAnswer(ievent.GetEventName(), HRESULT.SM_S_OK, "event arrived");
        }

        /// <summary>
        /// Returns null for events that are not asynchronous. For asynchronous ones, Shutdown first
        /// closes the command pipe, and then EventAnsweredHandler subscribers get a chance to
        /// supply parameters. If one does, the answer carries them; otherwise the default answer is
        /// returned. EventReceivedHandler is not raised on this path.
        /// </summary>
        protected override PipeAnswer OnAnswerMessage(PipeMessage msgParam)
        {
            PipeAnswer answer = null;
            var msg = (Event) msgParam;
            // Parsed first; the event name and IsAsync are read afterwards.
            msg.Parse();
            string strEventName = msg.GetEventName();
            if (!msg.IsAsync)
            {
                return null;
            }
            // this is a local, asynchronous event
            switch (strEventName)
            {
                case EventShutdown:
                    Log.Debug("Closing command pipe");
                    _commandPipeClient.ClosePipe();
                    break;
                default:
                    break;
            }
            // Inform subscribers about the event and give them the ability to answer to the SAPGui with additional data
            EncodedParameterMap additionalParams = null;
            FireEventAnswered(msg, ref additionalParams);
            if (additionalParams != null)
            {
                answer = new EventAnswer(strEventName, HRESULT.SM_S_OK,"answer contains extra parameter", additionalParams);
            }
            if (answer == null)
                answer = GetDefaultAnswer(msg);

            System.Diagnostics.Trace.Assert(answer != null || msg.WasAnswered);

            return answer;
        }

        /// <summary>
        /// Calls the base handler first. UpAndRunning is handled here and Tested gets only the
        /// default answer. Shutdown closes the command pipe and then goes to subscribers, and every
        /// other event goes straight to subscribers. An answer still null at the end becomes the
        /// default answer.
        /// </summary>
        protected override void OnMessageReceived(PipeMessage msgParam, ref PipeAnswer answer)
        {
            base.OnMessageReceived(msgParam, ref answer);

            var msg = (Event)msgParam;
            string strEventName = msg.GetEventName();

            switch (strEventName)
            {
                case EventUpAndRunning:
                    // Set before the token check, so a rejected handshake passes through
                    // UpAndRunningRcvd before ending in InitFailed.
                    _state = StateT.UpAndRunningRcvd;
                    string strCommandPipeName;
                    msg.GetParameterValue("CommandPipe", out strCommandPipeName);
                    msg.GetParameterValue("version", out _pipeProtocolVersion);
                    msg.GetParameterValue("productVersion", out _pipeProductVersion);
                    string tokenAsString;
                    msg.GetParameterValue("token", out tokenAsString);
                    // A missing token parameter leaves this null, which OnEventUpAndRunning
                    // rejects.
                    SecureString tokenSentBack = tokenAsString?.AsSecureString();
                    // The versions are copied onto the command pipe client before it is opened and
                    // sent the InitCommand.
                    _commandPipeClient.PipeProtocolVersion = _pipeProtocolVersion;
                    _commandPipeClient.PipeProductVersion = _pipeProductVersion;
                    OnEventUpAndRunning(strCommandPipeName, _pipeProtocolVersion, _pipeProductVersion, tokenSentBack);
                    break;
                case EventTested:
                    break;
                case EventShutdown:
                    Log.Debug("Closing command pipe");
                    _commandPipeClient.ClosePipe();
                    FireEventReceived(msg, ref answer);
                    break;
                default:
                    FireEventReceived(msg, ref answer);
                    break;
            }

            if (answer == null)
                answer = GetDefaultAnswer(msg);
        }

        /// <summary>
        /// Closes the command pipe and raises a PipeBroken event whose comment parameter holds the
        /// error code; for code 5 the comment reads "Win32ErrorCode= 5". Any answer a subscriber
        /// sets is not used.
        /// </summary>
        protected override void OnPipeBroken(int win32ErrorCode)
        {
            base.OnPipeBroken(win32ErrorCode);
            // See SNC_WORKINGPLACE_18, this appears to magically avoid the Shutdown after SAPGUI closed.
            _commandPipeClient.ClosePipe();

            var evt = new CPipeBrokenEvent("Win32ErrorCode= " + win32ErrorCode);
            PipeAnswer answer = null;
            FireEventReceived(evt, ref answer);
        }

        public CommandPipeClient CommandPipe => _commandPipeClient;

        #endregion


        /// <summary>
        /// Sends a TestCommand over the command pipe and lets the command check the answer. Calls
        /// to this method are dropped unless the DEBUG symbol is defined.
        /// </summary>
        [Conditional("DEBUG")]
        void DebugTestPipeCommunication()
        {
            using (new Footprint("send Test command"))
            {
                var testCommand = new TestCommand();
                var answer = new CommandAnswer();
                _commandPipeClient.SendMsg(testCommand, ref answer);
                testCommand.Verify(answer);
            }
        }

        /// <summary>
        /// Rejects the handshake when the token is missing or differs from Token, and in that case
        /// never opens the command pipe. The SecureString is turned back into a plain string
        /// through NetworkCredential for an ordinal comparison. Otherwise opens the named command
        /// pipe and sends InitCommand with Theme, the font size, accessibility off and the two
        /// flags. InitSucceeded is set only if the answer carries a succeeding HRESULT, and every
        /// path ends by setting _eventInitialized.
        /// </summary>
        private void OnEventUpAndRunning(string strCommandPipeName, int pipeProtocolVersion, int productVersion, SecureString tokenSentBack)
        {
            if (tokenSentBack == null || new System.Net.NetworkCredential("", tokenSentBack).Password != Token)
            {
                Log.Error("UpAndRunning without the right token: command pipe not opened");
                _state = StateT.InitFailed;
                _eventInitialized.Set();
                return;
            }
            _commandPipeClient.OpenPipe(strCommandPipeName);
            _state = StateT.OpenedCmdPipe;
            Log.Debug("====> command pipe connected");

            var initCmd = new InitCommand(Theme, _fontSize, InitCommand.AccessibilityMode.Off, false, true);
            var cmdAns = new CommandAnswer();
            _commandPipeClient.SendMsg(initCmd, ref cmdAns);
            // If the answer holds no HRESULT, GetHR returns false, and the default hr is logged
            // with InitFailed.
            HRESULT.T hr = default(HRESULT.T);
            if (cmdAns.GetHR(ref hr) && HRESULT.SUCCEEDED(hr))
            {
                _state = StateT.InitSucceeded;
            }
            else
            {
                string errorDescription;
                cmdAns.GetErrorDescription(out errorDescription);
                Log.Error("InitCommmand failed hr=", hr, ", ", errorDescription);
                _state = StateT.InitFailed;
            }

            _eventInitialized.Set();
        }

        /// <summary>
        /// Event raised locally for subscribers when the pipe breaks. Only the "comment" parameter
        /// is available; every other GetValue returns false with a default value. GetHR reports
        /// NOERROR, and BrowserID reads as null.
        /// </summary>
        class CPipeBrokenEvent : IBrowserEvent
        {
            private readonly string _EventName;
            private readonly string _comment;

            public CPipeBrokenEvent(string comment)
            {
                _EventName = InternalEventPipeBroken;
                _comment = comment;
            }

            string IBrowserEvent.GetEventName()
            {
                return _EventName;
            }

            public string BrowserID
            {
                get { return null; }
                set { throw new Exception("Set BrowserID not supported"); }
            }

            bool IBrowserEvent.GetValue(string strParamName, out string value)
            {
                if (strParamName == "comment")
                {
                    value = _comment;
                    return true;
                }
                value = null;
                return false;
            }

            bool IBrowserEvent.GetValue(string strParamName, out int value)
            {
                value = -1;
                return false;
            }

            bool IBrowserEvent.GetValue(string strParamName, out long value)
            {
                value = -1;
                return false;
            }

            bool IBrowserEvent.GetValue(string strParamName, out uint value)
            {
                value = 0;
                return false;
            }
  
            bool IBrowserEvent.GetValue(string strParamName, out double value)
            {
                value = 0;
                return false;
            }

            bool IBrowserEvent.GetValue(string strParamName, out bool value)
            {
                value = false;
                return false;
            }

            bool IBrowserEvent.GetValue(string strParamName, out IntPtr value)
            {
                value = IntPtr.Zero;
                return false;
            }

            bool IBrowserEvent.GetValue(string strParamName, out object value)
            {
                value = null;
                return false;
            }

            bool IBrowserEvent.GetHR(out HRESULT.T value)
            {
                value = HRESULT.T.NOERROR;
                return true;
            }

            bool IBrowserEvent.GetErrorDescription(out string value)
            {
                value = "";
                return true;
            }

            public Dictionary<string, string>.Enumerator GetParamEnumerator()
            {
                throw new Exception("The method or operation is not implemented.");
            }
        }

        /// <summary>
        /// Opened on a valid UpAndRunning and closed on Shutdown or when the pipe breaks.
        /// </summary>
        private readonly CommandPipeClient _commandPipeClient;
        private readonly double _fontSize;
        /// <summary>
        /// Written by the setup calls and by the message handlers; read by Initialized.
        /// </summary>
        private StateT _state;

        /// <summary>
        /// Filled from the "version" and "productVersion" parameters of UpAndRunning.
        /// </summary>
        private int _pipeProtocolVersion;
        private int _pipeProductVersion;
    }
}
