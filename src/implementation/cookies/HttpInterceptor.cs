using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using com.sap.nw.nwbc.browser_com.api.dll_import;
using com.sap.nw.nwbc.util.config;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.browser_com.implementation.cookies
{
    /// <summary>
    /// Singleton implementation of HttpInterceptor, calls HttpInterceptor.dll methods & properties,
    /// copied from old implementation and added .Net events
    /// </summary>
    [Serializable]
    public sealed partial class HttpInterceptor
    {
        /// <summary>
        /// evemt args object for response event 
        /// </summary>
        public class HttpInterceptorResponseArgs : CancelEventArgs
        {
            public HttpInterceptorResponseArgs(string url, string response, ref bool cancel)
            {
                Url = url;
                Response = response;
                // The flag is only copied in. OnResponse writes the final Cancel value back to the
                // caller.
                Cancel = cancel;
            }
            public string Url { get; set; }
            public string Response { get; set; }
        }
        #region Singleton stuff

        /// <summary>
        /// Created once by the type initializer, before first use. Every caller shares this one
        /// native interceptor.
        /// </summary>
        private static readonly HttpInterceptor instance = new HttpInterceptor();
        private Boolean _bStarted = false;
        // ReSharper disable once EventNeverSubscribedTo.Local
        /// <summary>
        /// this event will be fired on http response
        /// </summary>
        public event EventHandler<HttpInterceptorResponseArgs> HttpInterceptorResponse;
        // ReSharper disable once InconsistentNaming
        private BrowserUtil.HttpInterceptorClass _interceptor;

        /// <summary>
        /// Singleton instance
        /// </summary>
        public static HttpInterceptor Instance { get { return instance; } }

        /// <summary>
        /// Avoid subclassing.
        /// </summary>
        private HttpInterceptor()
        {
            _interceptor = new BrowserUtil.HttpInterceptorClass();
        }

        /// <summary>
        /// dispose interceptor
        /// </summary>
        public void Dispose()
        {
            // Stop uses _interceptor, so it must run before the reference is cleared.
            Stop();
            _interceptor = null;
        }
        /// <summary>
        /// return true if started
        /// </summary>
        public Boolean IsStarted { get { return _bStarted; } }

        /// <summary>
        /// get set the http response filter attributes
        /// </summary>
        public int FilterAttributes
        {
            get { return _interceptor.FilterAttributes; }
            set {
                // The whole attribute mask is replaced. ResetFilter and SetCookieFilter overwrite
                // any flags set earlier rather than adding to them.
                _interceptor.FilterAttributes = value;
                LogFilter((BrowserUtil.ResponseFilterAttributes)value);
            }
        }

        /// <summary>
        /// reset filter to NoFilter
        /// </summary>
        public void ResetFilter()
        {
            FilterAttributes = (int)BrowserUtil.ResponseFilterAttributes.NoFilter;
        }

        /// <summary>
        /// set filter to cookie filter
        /// </summary>
        public void SetCookieFilter()
        {
            FilterAttributes = (int)BrowserUtil.ResponseFilterAttributes.Cookies;
        }

        /// <summary>
        /// according to existing documentation there are currently some problems with the cancel flag -
        /// see http://msdn.microsoft.com/en-us/library/dd370905(VS.85).aspx
        /// </summary>
        /// <param name="surl">URL of response</param>
        /// <param name="sresponseheaders">HTTP headers of response</param>
        /// <param name="cancel">flag if event should be canceled</param>
        [SuppressMessage("Microsoft.Performance", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "out parameter from COM must be checked for null")]
        private void OnResponse(string surl, string sresponseheaders, ref Boolean cancel)
        {
            // The delegate is copied first, so a handler removed on another thread between the
            // null check and the call cannot make the call fail.
            EventHandler<HttpInterceptorResponseArgs> evt = HttpInterceptorResponse;
            // The verbose setting is read again on every response.
            Boolean verbose = ConfigManager.Instance.ReadValue<bool>(ConfigEntry.WebbrowserLogVerbose);
            // A response without a URL reaches no handler, and the caller's cancel flag is left
            // unchanged.
            if(string.IsNullOrEmpty(surl)) {
                Log.Error("empty URL => ignore potential cookies in this response:\n------------------\n", sresponseheaders, "\n------------------");
                return;
            }
            if(verbose) {
                Log.Verbose("\r\nXXXXXXXX==> HTTP Response:", "\r\n\tURL=", surl, "\r\n\tHeaders=", sresponseheaders);
            }
            // Handlers may set e.Cancel. With no subscribers, the incoming flag is passed back
            // unchanged.
            HttpInterceptorResponseArgs e = new HttpInterceptorResponseArgs(surl, sresponseheaders, ref cancel);
            if(evt != null) {
                evt(this, e);
            }
            // The outcome is written back through the ref parameter to the native caller.
            cancel = e.Cancel;
        }
        /// <summary>
        /// log the currently selected filter for http responses
        /// </summary>
        /// <param name="filter">current selected filter</param>
        private static void LogFilter(BrowserUtil.ResponseFilterAttributes filter)
        {
            string sfilters = "HttpInterceptor: Current response filters are set => ";
            // Each flag is tested on its own, so several names can appear in one log line.
            if((filter & BrowserUtil.ResponseFilterAttributes.Cookies) == BrowserUtil.ResponseFilterAttributes.Cookies) {
                sfilters += " Cookies ";
            }
            if((filter & BrowserUtil.ResponseFilterAttributes.Xml) == BrowserUtil.ResponseFilterAttributes.Xml) {
                sfilters += " XML ";
            }
            if((filter & BrowserUtil.ResponseFilterAttributes.Html) == BrowserUtil.ResponseFilterAttributes.Html) {
                sfilters += " HTML ";
            }
            if((filter & BrowserUtil.ResponseFilterAttributes.Css) == BrowserUtil.ResponseFilterAttributes.Css) {
                sfilters += " CSS ";
            }
            if((filter & BrowserUtil.ResponseFilterAttributes.Javascript) == BrowserUtil.ResponseFilterAttributes.Javascript) {
                sfilters += " Javascript ";
            }
            if((filter & BrowserUtil.ResponseFilterAttributes.NoFilter) == BrowserUtil.ResponseFilterAttributes.NoFilter) {
                sfilters += " No Filter ";
            }
            Log.Verbose(sfilters);
        }

        #endregion
    }
}
