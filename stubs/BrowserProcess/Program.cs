// Stand-in for the browser process, the program that hosts the web browsers of the client and can't be had here.
// It speaks the client's pipe protocol: it connects to the event pipe named on its command line, sends back the token
// that its environment holds, serves its own command pipe, makes each browser's frame an X11 window, loads file: and
// http: pages itself (text, title, response headers) and reports them with the browser events. No rendering, no
// script engine.
// Each command is answered on the command pipe's thread; the events that it causes are sent afterwards by the
// work thread, so that a client that sends a command while it handles an event never waits in a circle.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using com.sap.nw.nwbc.pipelib.NamedPipes;
using com.sap.nw.nwbc.pipelib.NamedPipes.Utils;
using com.sap.nw.nwbc.util.win32;

namespace com.sap.nw.nwbc.browserprocess
{
    /// <summary>
    ///   A browser: its frame window, what it loaded and the properties it was set to.
    /// </summary>
    class Browser
    {
        public string Id;
        public IntPtr Frame;
        public string Url = "";
        public string Text;
        public volatile int Loads;
        public readonly ConcurrentDictionary<string, string> Properties = new ConcurrentDictionary<string, string>
        {
            ["Scrollbars"] = "auto", ["RegisterAsBrowser"] = "False", ["EnableElementEvents"] = "False",
            ["IgnoreScriptErrors"] = "False", ["ExtraHeaders"] = ""
        };
    }

    static class Program
    {
        private const int ProtocolVersion = 1;
        private const int ProductVersion = 1;
        private const int InetResourceNotFound = unchecked((int)0x800C0005);
        private static readonly PipeClient Events = new PipeClient();
        private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();
        private static readonly ConcurrentDictionary<string, Browser> Browsers = new ConcurrentDictionary<string, Browser>();
        private static readonly object Creating = new object();
        private static volatile bool _intercepting;

        static void Main(string[] args)
        {
            var commands = new CommandServer();
            commands.CreatePipe("NwbcBrowserCommands_");
            commands.WaitForClientMessages(true);
            Events.Open(args[0], 10000);
            Send(new PipeMessage("UpAndRunning"), "CommandPipe", commands.PipeName, "version", ProtocolVersion,
                "productVersion", ProductVersion, "token", Environment.GetEnvironmentVariable("NWBC_BROWSER_PIPE_TOKEN"));
            foreach (Action work in Work.GetConsumingEnumerable())
                work();
        }

        /// <summary>
        ///   Sends an event with its parameters (name, value, ...) and returns its answer; ends the program when the
        ///   event pipe is broken.
        /// </summary>
        static PipeMessage Send(PipeMessage ev, params object[] parameters)
        {
            for (int i = 0; i < parameters.Length; i += 2)
                ev.Parameters[(string)parameters[i]] = Convert.ToString(parameters[i + 1]);
            string text = Events.Send(ev);
            if (text == null)
                Environment.Exit(0);
            var answer = new PipeMessage { Text = text };
            answer.Parse();
            return answer;
        }

        static PipeMessage Send(Browser browser, string eventName, params object[] parameters)
        {
            return Send(new PipeMessage(eventName) { Parameters = { ["BrowserId"] = browser.Id } }, parameters);
        }

        static bool Flag(PipeMessage message, string name)
        {
            string value;
            return message.GetParameterValue(name, out value) && bool.Parse(value);
        }

        /// <summary>
        ///   Answers a command at once and returns the work that follows from it, if any.
        /// </summary>
        public static PipeAnswer Execute(PipeMessage command, out Action followUp)
        {
            followUp = null;
            var p = command.Parameters;
            string id;
            Browser browser = null;
            if (command.GetParameterValue("BrowserId", out id) && !Browsers.TryGetValue(id, out browser))
            {
                // the id may be the one whose BrowserCreated answer is being read right now
                if (Monitor.TryEnter(Creating, 10000))
                    Monitor.Exit(Creating);
                if (!Browsers.TryGetValue(id, out browser))
                    return new PipeAnswer(command.Name, HRESULT.T.E_FAIL, "no browser " + id, null);
            }
            var values = new EncodedParameterMap();
            switch (command.Name)
            {
                case "Init":
                    double fontSize = double.Parse(p["fontSize"], System.Globalization.CultureInfo.InvariantCulture);
                    if (!(fontSize > 0))
                        return new PipeAnswer(command.Name, HRESULT.T.E_INVALIDARG, "invalid font size " + fontSize, null);
                    break;
                case "Test":
                    values["token"] = p["token"];
                    break;
                case "CreateBrowser":
                    followUp = () => Create(new IntPtr(long.Parse(p["ParentWindow"])), p["Url"], null, null);
                    break;
                case "Navigate":
                case "Navigate2":
                    int load = browser.Loads;
                    followUp = () => Load(browser, load, p["url"], p["targetFrameName"], p["postData"], p["headers"]);
                    break;
                case "LocationURL":
                    if (p["mode"] == "Get")
                    {
                        values["value"] = browser.Url;
                        break;
                    }
                    load = browser.Loads;
                    followUp = () => Load(browser, load, p["value"], "", "", "");
                    break;
                case "ExecWB":
                    switch (int.Parse(p["cmdID"]))
                    {
                        case (int)Native.OLECMDID.OLECMDID_REFRESH:
                            load = browser.Loads;
                            followUp = () => Load(browser, load, browser.Url, "", "", "");
                            break;
                        case (int)Native.OLECMDID.OLECMDID_STOP:
                            browser.Loads++;
                            break;
                        case (int)Native.OLECMDID.OLECMDID_OPTICAL_ZOOM: // an empty pvaIn asks for the zoom
                            if (p["pvaIn"] != "")
                                browser.Properties["Zoom"] = p["pvaIn"];
                            values["pvaOut"] = browser.Properties.GetOrAdd("Zoom", "100");
                            break;
                        default:
                            return new PipeAnswer(command.Name, HRESULT.T.E_NOTIMPL, "command " + p["cmdID"] + " not supported", null);
                    }
                    break;
                case "Stop":
                    browser.Loads++;
                    break;
                case "GetScrollSize":
                    int width, height;
                    X11.GetSize(browser.Frame, out width, out height);
                    values["width"] = width.ToString();
                    values["height"] = height.ToString();
                    break;
                case "GetDocumentText":
                    values["text"] = browser.Text ?? "";
                    break;
                case "ExecScript":
                    if (browser.Text == null)
                        return new PipeAnswer(command.Name, HRESULT.T.E_FAIL, "no document", null);
                    break;
                case "Scrollbars":
                case "RegisterAsBrowser":
                case "EnableElementEvents":
                case "IgnoreScriptErrors":
                case "ExtraHeaders":
                    if (p["mode"] == "Set")
                        browser.Properties[command.Name] = p["value"];
                    values["value"] = browser.Properties[command.Name];
                    break;
                case "DestroyBrowser":
                    followUp = () => Destroy(browser);
                    break;
                case "StartHttpInterceptor":
                case "StopHttpInterceptor":
                    _intercepting = command.Name == "StartHttpInterceptor";
                    break;
                case "Shutdown":
                    followUp = () =>
                    {
                        Send(new PipeMessage("Shutdown"), "comment", p["reason"]);
                        Environment.Exit(0);
                    };
                    break;
                default:
                    return new PipeAnswer(command.Name, HRESULT.T.E_NOTIMPL, "unknown command", null);
            }
            return new PipeAnswer(command.Name, HRESULT.T.S_OK, "", values);
        }

        public static void Queue(Action work)
        {
            Work.Add(work);
        }

        /// <summary>
        ///   Makes a frame window (a child of the parent, else a top-level window), gets the browser's id from the
        ///   answer to BrowserCreated, loads the url and sends BrowserCreateFinished.
        /// </summary>
        static void Create(IntPtr parent, string url, string id, Browser opener)
        {
            int width, height;
            X11.GetSize(opener != null ? opener.Frame : parent, out width, out height);
            if (opener != null)
            {
                PipeMessage size = Send(opener, "ClientToHostWindow", "cx", width, "cy", height);
                int cx, cy;
                if (size.GetParameterValue("cx", out cx) && size.GetParameterValue("cy", out cy))
                {
                    width = cx;
                    height = cy;
                }
            }
            var browser = new Browser { Frame = X11.CreateWindow(parent, width, height) };
            lock (Creating)
            {
                var created = new PipeMessage("BrowserCreated") { Parameters = { ["async"] = "True" } };
                if (id != null)
                    created.Parameters["BrowserId"] = id;
                Send(created, "hWndMainFrame", browser.Frame.ToInt64()).GetParameterValue("BrowserId", out browser.Id);
                Browsers[browser.Id] = browser;
            }
            if (url.Length > 0)
                Load(browser, browser.Loads, url, "", "", "");
            Send(browser, "BrowserCreateFinished");
        }

        static void Destroy(Browser browser)
        {
            Browser removed;
            Browsers.TryRemove(browser.Id, out removed);
            X11.DestroyWindow(browser.Frame);
            Send(browser, "BrowserDestroyed");
        }

        /// <summary>
        ///   Loads a page and reports it, unless the browser was stopped since the load was asked for.
        ///   A target frame that is not this window opens a new window, named so unless it is _blank.
        /// </summary>
        static void Load(Browser browser, int load, string url, string targetFrameName, string postData, string headers)
        {
            if (load != browser.Loads)
                return;
            if (targetFrameName != "" && targetFrameName != "_self" && targetFrameName != "_top" && targetFrameName != "_parent")
            {
                if (!Flag(Send(browser, "NewWindow3", "url", url, "urlContex", browser.Url, "flags", 0, "cancel", false), "cancel"))
                    Create(IntPtr.Zero, url, targetFrameName == "_blank" ? null : targetFrameName, browser);
                return;
            }
            if (Flag(Send(browser, "BeforeNavigate2", "url", url, "flags", 0, "targetFrameName", targetFrameName,
                    "postData", postData, "headers", headers, "cancel", false), "cancel"))
                return;
            Send(browser, "DownloadBegin");
            string text, responseHeaders = null;
            int status;
            try
            {
                var uri = new Uri(url);
                if (uri.IsFile)
                {
                    text = File.ReadAllText(uri.LocalPath);
                    status = 200;
                }
                else if (uri.Scheme == "http")
                {
                    status = Get(uri, postData, browser.Properties["ExtraHeaders"] + "\r\n" + headers, out responseHeaders, out text);
                }
                else
                {
                    throw new IOException("scheme " + uri.Scheme + " not supported");
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is UriFormatException || e is UnauthorizedAccessException)
            {
                status = InetResourceNotFound;
                text = null;
            }
            if (_intercepting && responseHeaders != null)
                Send(browser, "OnResponse", "url", url, "response", responseHeaders);
            Send(browser, "DownloadComplete");
            if (status < 200 || status >= 400)
            {
                Send(browser, "NavigateError", "url", url, "frame", targetFrameName, "statusCode", status, "cancel", false);
                return;
            }
            if (load != browser.Loads)
                return;
            browser.Url = url;
            browser.Text = text;
            Match title = Regex.Match(text, "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            Send(browser, "TitleChange", "text", title.Success ? title.Groups[1].Value.Trim() : url);
            Send(browser, "NavigateComplete2", "url", url);
            Send(browser, "DocumentComplete", "Url", url);
        }

        /// <summary>
        ///   An HTTP/1.0 request; returns the status code, the header lines (each ending in CRLF) and the body.
        /// </summary>
        static int Get(Uri uri, string postData, string headerLines, out string responseHeaders, out string body)
        {
            var request = new StringBuilder((postData != "" ? "POST " : "GET ") + uri.PathAndQuery + " HTTP/1.0\r\nHost: " + uri.Authority + "\r\n");
            foreach (string line in headerLines.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                request.Append(line).Append("\r\n");
            if (postData != "")
                request.Append("Content-Length: ").Append(Encoding.UTF8.GetByteCount(postData)).Append("\r\n");
            request.Append("\r\n").Append(postData);
            using (var client = new TcpClient(uri.Host, uri.Port))
            using (NetworkStream stream = client.GetStream())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(request.ToString());
                stream.Write(bytes, 0, bytes.Length);
                string response = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                int end = response.IndexOf("\r\n\r\n");
                if (end < 0)
                    throw new IOException("no HTTP response from " + uri.Authority);
                responseHeaders = response.Substring(0, end + 2);
                body = response.Substring(end + 4);
                return int.Parse(responseHeaders.Split(' ')[1]);
            }
        }
    }

    /// <summary>
    ///   The command pipe: answers each command at once, then queues the work that follows from it.
    ///   The program ends when its client goes away.
    /// </summary>
    class CommandServer : PipeServer
    {
        private Action _followUp;

        protected override PipeMessage CreateNewMessage()
        {
            return new PipeMessage();
        }

        protected override PipeAnswer OnAnswerMessage(PipeMessage msg)
        {
            msg.Parse();
            return Program.Execute(msg, out _followUp);
        }

        protected override void OnMessageReceived(PipeMessage msg, ref PipeAnswer answer)
        {
            if (_followUp != null)
                Program.Queue(_followUp);
        }

        protected override void OnPipeBroken(int win32ErrorCode)
        {
            Environment.Exit(0);
        }
    }
}
