/*
 * Turns a message read from the event pipe into an event. Parse takes the async flag and the
 * browser id from the parsed parameters, and the GetValue overloads each read one parameter and
 * convert its text. Each getter returns false when the parameter is absent or its text does not
 * convert. In that case the string-based numeric and bool overloads leave 0 or false in the out
 * value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using com.sap.nw.nwbc.browser_com.api;
using com.sap.nw.nwbc.pipelib.NamedPipes;
using com.sap.nw.nwbc.pipelib.NamedPipes.Utils;

namespace com.sap.nw.nwbc.browser_com.implementation.BrowserPipe
{
    /// <summary>
    ///   An event of the browser process, read from the event pipe.
    ///   Its parameters "BrowserId", "async", "hr" and "description" are its header.
    /// </summary>
    class Event : PipeMessage, IBrowserEvent
    {
        /// <summary>
        ///   True if the event is answered as soon as it arrives, before it is handled.
        /// </summary>
        public bool IsAsync { get; private set; }

        public string BrowserID { get; set; }

        /// <summary>
        /// The base parse has to fill the parameters first, since both header values are read from
        /// them.
        /// </summary>
        public override void Parse()
        {
            base.Parse();
            bool isAsync;
            // A missing or unreadable async flag means the event is not async.
            IsAsync = GetValue("async", out isAsync) && isAsync;
            string browserId;
            GetParameterValue("BrowserId", out browserId);
            BrowserID = browserId;
        }

        public string GetEventName()
        {
            return Name;
        }

        public bool GetHR(out HRESULT.T value)
        {
            int hr;
            bool found = GetParameterValue("hr", out hr);
            // The cast runs whether or not hr was found, so the return value must be checked.
            value = (HRESULT.T)hr;
            return found;
        }

        public bool GetErrorDescription(out string value)
        {
            return GetParameterValue("description", out value);
        }

        public bool GetValue(string strParamName, out string value)
        {
            return GetParameterValue(strParamName, out value);
        }

        public bool GetValue(string strParamName, out int value)
        {
            return GetParameterValue(strParamName, out value);
        }

        public bool GetValue(string strParamName, out long value)
        {
            string text;
            value = 0;
            return GetParameterValue(strParamName, out text) && long.TryParse(text, out value);
        }

        public bool GetValue(string strParamName, out uint value)
        {
            string text;
            value = 0;
            return GetParameterValue(strParamName, out text) && uint.TryParse(text, out value);
        }

        public bool GetValue(string strParamName, out bool value)
        {
            string text;
            value = false;
            return GetParameterValue(strParamName, out text) && bool.TryParse(text, out value);
        }

        /// <summary>
        /// Parsed with the invariant culture, so "1.5" reads as 1.5 on any locale.
        /// </summary>
        public bool GetValue(string strParamName, out double value)
        {
            string text;
            value = 0;
            return GetParameterValue(strParamName, out text)
                && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// The handle is read as a long, so "65536" becomes 0x10000. A missing value gives
        /// IntPtr.Zero.
        /// </summary>
        public bool GetValue(string strParamName, out IntPtr value)
        {
            long handle;
            bool found = GetValue(strParamName, out handle);
            value = new IntPtr(handle);
            return found;
        }

        public bool GetValue(string strParamName, out object value)
        {
            string text;
            bool found = GetParameterValue(strParamName, out text);
            // No conversion is done: the out value is the raw parameter string.
            value = text;
            return found;
        }

        public Dictionary<string, string>.Enumerator GetParamEnumerator()
        {
            // Enumerates the live parameter dictionary, so the dictionary must not change while
            // the enumerator is in use.
            return Parameters.GetEnumerator();
        }
    }
}
