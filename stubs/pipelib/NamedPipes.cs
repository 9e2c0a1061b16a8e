// Stand-in for com.sap.nw.nwbc.pipelib.NamedPipes, SAP's named pipe library, which can't be had here:
// a small working replacement over System.IO.Pipes with only the members that browser_com calls.
// On the wire each message is one length-prefixed UTF-8 string: its name, a newline, its encoded parameters.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using com.sap.nw.nwbc.pipelib.NamedPipes.Utils;

namespace com.sap.nw.nwbc.pipelib.NamedPipes
{
    /// <summary>
    ///   A message sent through a pipe: a name and its parameters.
    /// </summary>
    public class PipeMessage
    {
        public PipeMessage()
        {
            Parameters = new EncodedParameterMap();
        }

        public PipeMessage(string name) : this()
        {
            Name = name;
        }

        public string Name { get; set; }

        public EncodedParameterMap Parameters { get; private set; }

        /// <summary>
        ///   The message as it was read from the pipe, until <see cref="Parse" /> decodes it.
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        ///   True once an answer to this message was written.
        /// </summary>
        public bool WasAnswered { get; set; }

        public virtual void Parse()
        {
            int newline = Text.IndexOf('\n');
            Name = Text.Substring(0, newline);
            Parameters = EncodedParameterMap.Decode(Text.Substring(newline + 1));
        }

        public string Encode()
        {
            return Name + "\n" + Parameters.Encode();
        }

        public bool GetParameterValue(string name, out string value)
        {
            return Parameters.TryGetValue(name, out value);
        }

        public bool GetParameterValue(string name, out int value)
        {
            string text;
            value = 0;
            return GetParameterValue(name, out text) && int.TryParse(text, out value);
        }
    }

    /// <summary>
    ///   The answer to a message: a message with a result code and its description.
    /// </summary>
    public class PipeAnswer : PipeMessage
    {
        public PipeAnswer()
        {
        }

        public PipeAnswer(string name, HRESULT.T hr, string description, EncodedParameterMap parameters) : base(name)
        {
            if (parameters != null)
            {
                foreach (var parameter in parameters)
                    Parameters[parameter.Key] = parameter.Value;
            }
            Parameters["hr"] = ((int)hr).ToString();
            Parameters["description"] = description;
        }
    }

    /// <summary>
    ///   Serves one named pipe: reads each message of its client and writes one answer to it.
    ///   An answer returned by <see cref="OnAnswerMessage" /> is written at once; then <see cref="OnMessageReceived" />
    ///   runs, and its answer is written only if the message was not answered yet.
    /// </summary>
    public abstract class PipeServer
    {
        private const int ErrorBrokenPipe = 109;
        private const int ErrorOperationAborted = 995;
        private NamedPipeServerStream _pipe;

        public string PipeName { get; private set; }

        public virtual void CreatePipe(string strPrefix)
        {
            PipeName = strPrefix + Process.GetCurrentProcess().Id + "_" + Guid.NewGuid().ToString("N");
            _pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1);
        }

        public virtual void WaitForClientMessages(bool bInNewThread)
        {
            if (bInNewThread)
                new Thread(Serve) { IsBackground = true, Name = PipeName }.Start();
            else
                Serve();
        }

        public void ClosePipe()
        {
            _pipe.Dispose();
        }

        protected abstract PipeMessage CreateNewMessage();

        protected virtual PipeAnswer OnAnswerMessage(PipeMessage msg)
        {
            return null;
        }

        protected virtual void OnMessageReceived(PipeMessage msg, ref PipeAnswer answer)
        {
        }

        protected virtual void OnPipeBroken(int win32ErrorCode)
        {
        }

        private void Serve()
        {
            int errorCode;
            try
            {
                _pipe.WaitForConnection();
                var reader = new BinaryReader(_pipe, Encoding.UTF8);
                var writer = new BinaryWriter(_pipe, Encoding.UTF8);
                while (true)
                {
                    PipeMessage msg = CreateNewMessage();
                    msg.Text = reader.ReadString();
                    PipeAnswer answer = OnAnswerMessage(msg);
                    if (answer != null)
                        Write(writer, msg, answer);
                    answer = null;
                    OnMessageReceived(msg, ref answer);
                    if (!msg.WasAnswered)
                        Write(writer, msg, answer ?? new PipeAnswer(msg.Name, HRESULT.T.S_OK, "", null));
                }
            }
            catch (EndOfStreamException)
            {
                errorCode = ErrorBrokenPipe;
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                errorCode = ErrorOperationAborted;
            }
            OnPipeBroken(errorCode);
        }

        private static void Write(BinaryWriter writer, PipeMessage msg, PipeAnswer answer)
        {
            writer.Write(answer.Encode());
            writer.Flush();
            msg.WasAnswered = true;
        }
    }

    /// <summary>
    ///   The client end of a named pipe: sends a message and waits for its answer.
    /// </summary>
    public class PipeClient
    {
        private readonly object _sending = new object();
        private NamedPipeClientStream _pipe;
        private BinaryReader _reader;
        private BinaryWriter _writer;

        public void Open(string pipeName, int millisecondsTimeout)
        {
            _pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            _pipe.Connect(millisecondsTimeout);
            _reader = new BinaryReader(_pipe, Encoding.UTF8);
            _writer = new BinaryWriter(_pipe, Encoding.UTF8);
        }

        public void Close()
        {
            if (_pipe != null)
                _pipe.Dispose();
        }

        /// <summary>
        ///   Sends the message and returns the text of its answer, or null when the pipe is closed or broken.
        /// </summary>
        public string Send(PipeMessage msg)
        {
            lock (_sending)
            {
                if (_writer == null)
                    return null;
                try
                {
                    _writer.Write(msg.Encode());
                    _writer.Flush();
                    return _reader.ReadString();
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    return null;
                }
            }
        }
    }
}
