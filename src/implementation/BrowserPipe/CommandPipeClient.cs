using com.sap.nw.nwbc.pipelib.NamedPipes;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.browser_com.implementation.BrowserPipe
{
    /// <summary>
    ///   Sends commands to the browser process through the command pipe that the browser process serves.
    /// </summary>
    class CommandPipeClient : IProtocolInfo
    {
        /// <summary>
        /// Connect timeout used for every OpenPipe call.
        /// </summary>
        private const int ConnectTimeout = 10000;
        private readonly PipeClient _pipe = new PipeClient();

        ///<inheritdoc />
        public int PipeProtocolVersion { get; set; }
        ///<inheritdoc />
        public int PipeProductVersion { get; set; }

        public void OpenPipe(string pipeName)
        {
            _pipe.Open(pipeName, ConnectTimeout);
        }

        public void ClosePipe()
        {
            _pipe.Close();
        }

        /// <summary>
        ///   Sends the command and reads its answer. False if the pipe is closed or broken.
        /// </summary>
        public bool SendMsg(PipeMessage msg, ref CommandAnswer answer)
        {
            // A null answer means the pipe is closed or broken; the caller's answer is left
            // untouched.
            string text = _pipe.Send(msg);
            if (text == null)
            {
                Log.Error("No answer to command ", msg.Name, ": the command pipe is closed");
                return false;
            }
            // Text must be set before Parse, which fills the answer's parameters from it.
            answer.Text = text;
            answer.Parse();
            return true;
        }
    }
}
