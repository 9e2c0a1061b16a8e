/*
 * Tests the pipe handshake between an EventPipeServer and a separately started BrowserProcess.exe.
 * The server creates its pipe, passes the pipe name on the command line and a token in an
 * environment variable, then waits for initialization. The first test checks the versions and a
 * command round trip, then that killing the process raises the pipe-broken event. The second test
 * expects no initialization when the server is built with 0 or when the process gets a wrong
 * token.
 */
using System;
using System.Diagnostics;
using System.IO;
using com.sap.nw.nwbc.browser_com.api;
using com.sap.nw.nwbc.browser_com.implementation;
using com.sap.nw.nwbc.browser_com.implementation.BrowserPipe;
using com.sap.nw.nwbc.pipelib.NamedPipes;
using Xunit;
using static com.sap.nw.nwbc.browser_com.tests.Helpers;

namespace com.sap.nw.nwbc.browser_com.tests
{
    public class PipeTests
    {
        private static Process StartBrowserProcess(EventPipeServer server, string token)
        {
            // The pipe is created and the server starts waiting before the process starts, so
            // PipeName is set for the command line.
            server.CreatePipe("Test_");
            server.WaitForClientMessages(true);
            string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BrowserProcess.exe");
            var startInfo = new ProcessStartInfo(program, server.PipeName) { UseShellExecute = false };
            // EnvironmentVariables only takes effect with UseShellExecute set to false.
            startInfo.EnvironmentVariables[PipeManager.TokenVariable] = token;
            Process process = Process.Start(startInfo);
            // The wait's result is not used, so callers check Initialized themselves.
            server.WaitUntilInitialized(30000);
            return process;
        }

        [Fact]
        public void HandshakeOpensTheCommandPipeAndInitializesUntilThePipeBreaks()
        {
            var server = new EventPipeServer(new CommandPipeClient(), 12);
            string comment = null;
            // Only the internal pipe-broken event is handled, and its comment is kept.
            server.EventReceivedHandler += (IBrowserEvent msg, ref PipeAnswer answer) =>
            {
                if (msg.GetEventName() == EventPipeServer.InternalEventPipeBroken)
                    msg.GetValue("comment", out comment);
            };
            Process process = StartBrowserProcess(server, server.Token);

            Assert.True(server.Initialized);
            Assert.Equal(1, server.PipeProtocolVersion);
            Assert.Equal(1, server.CommandPipe.PipeProductVersion);
            var test = new TestCommand();
            var answer = new CommandAnswer();
            Assert.True(server.CommandPipe.SendMsg(test, ref answer));
            Assert.True(test.Verify(answer));

            // Killing the process breaks the pipe; Win32 error 109 is ERROR_BROKEN_PIPE.
            process.Kill();
            Assert.True(Wait(() => comment != null));
            Assert.Equal("Win32ErrorCode= 109", comment);
        }

        [Fact]
        public void IsNotInitializedWhenTheBrowserProcessRefusesInitOrSendsAWrongToken()
        {
            // This is the same setup as the first test but built with 0 instead of 12, and it is
            // expected not to initialize.
            var server = new EventPipeServer(new CommandPipeClient(), 0);
            Process process = StartBrowserProcess(server, server.Token);

            Assert.False(server.Initialized);
            process.Kill();

            var other = new EventPipeServer(new CommandPipeClient(), 12);
            var answer = new CommandAnswer();
            process = StartBrowserProcess(other, "not the token");
            Assert.False(other.Initialized);
            // A command sent through a server that never initialized fails.
            Assert.False(other.CommandPipe.SendMsg(new TestCommand(), ref answer));
            process.Kill();
        }
    }
}
