using System;
using System.Globalization;
using com.sap.nw.nwbc.pipelib.NamedPipes;
using com.sap.nw.nwbc.pipelib.NamedPipes.Utils;

namespace com.sap.nw.nwbc.browser_com.implementation.BrowserPipe
{
    /// <summary>
    ///   A command for the browser process, sent through the command pipe.
    /// </summary>
    class Command : PipeMessage
    {
        public Command(string name) : base(name)
        {
        }

        /// <summary>
        /// Sends the id under the parameter name "BrowserId".
        /// </summary>
        public Command(string name, string browserId) : base(name)
        {
            Add("BrowserId", browserId);
        }

        /// <summary>
        ///   Adds a parameter, formatted for any culture.
        /// </summary>
        public Command Add(string name, object value)
        {
            // The indexer overwrites a parameter of the same name. Invariant culture keeps 1.5 as
            // "1.5" in every locale. Enums go out by name, e.g. "Off", and a null value becomes an
            // empty string.
            Parameters[name] = Convert.ToString(value, CultureInfo.InvariantCulture);
            // Returns this so Add calls can be chained.
            return this;
        }
    }

    /// <summary>
    ///   The first command after the command pipe was opened: it sets up the browser process.
    /// </summary>
    class InitCommand : Command
    {
        public enum AccessibilityMode
        {
            Off
        }

        public InitCommand(string theme, double fontSize, AccessibilityMode accessibilityMode, bool highContrast, bool dpiAware)
            : base("Init")
        {
            Add("theme", theme).Add("fontSize", fontSize).Add("accessibilityMode", accessibilityMode)
                .Add("highContrast", highContrast).Add("dpiAware", dpiAware);
        }
    }

    /// <summary>
    ///   Tests the command pipe: the browser process sends the token back.
    /// </summary>
    class TestCommand : Command
    {
        /// <summary>
        /// Format "N" gives 32 hex digits without hyphens. A new token per instance means an answer
        /// to an earlier test fails Verify.
        /// </summary>
        private readonly string _token = Guid.NewGuid().ToString("N");

        public TestCommand() : base("Test")
        {
            Add("token", _token);
        }

        public bool Verify(CommandAnswer answer)
        {
            string token;
            // False if the token is missing or differs.
            return answer.GetParameterValue("token", out token) && token == _token;
        }
    }

    /// <summary>
    ///   The answer of the browser process to a command.
    /// </summary>
    class CommandAnswer : PipeAnswer
    {
        public bool GetHR(ref HRESULT.T hr)
        {
            int value;
            // On a missing "hr", hr keeps its value and false is returned.
            if (!GetParameterValue("hr", out value))
                return false;
            // Cast without a range check: any int is accepted as an HRESULT value.
            hr = (HRESULT.T)value;
            return true;
        }

        public bool GetErrorDescription(out string description)
        {
            return GetParameterValue("description", out description);
        }
    }

    /// <summary>
    ///   The answer to an event of the browser process.
    /// </summary>
    class EventAnswer : PipeAnswer
    {
        /// <summary>
        /// An answer without extra parameters passes null to the base.
        /// </summary>
        public EventAnswer(string eventName, HRESULT.T hr, string description)
            : base(eventName, hr, description, null)
        {
        }

        public EventAnswer(string eventName, HRESULT.T hr, string description, EncodedParameterMap parameters)
            : base(eventName, hr, description, parameters)
        {
        }
    }
}
