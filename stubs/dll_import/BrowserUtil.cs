// Stand-in for com.sap.nw.nwbc.browser_com.api.dll_import.BrowserUtil, the import of a native COM HTTP interceptor
// that can't be had here. A plain stand-in: it does not watch any traffic; each response handed to it through
// HandResponse fires the response event of each started interceptor whose filter the response passes, and the cancel
// that a handler sets comes back to the caller.
using System;
using System.Collections.Generic;
using System.Linq;

namespace com.sap.nw.nwbc.browser_com.api.dll_import
{
    public static class BrowserUtil
    {
        [Flags]
        public enum ResponseFilterAttributes
        {
            Cookies = 0x01,
            Xml = 0x02,
            Html = 0x04,
            Css = 0x08,
            Javascript = 0x10,
            NoFilter = 0x20
        }

        public delegate void ResponseHandler(string url, string responseHeaders, ref bool cancel);

        public class HttpInterceptorClass
        {
            private static readonly List<HttpInterceptorClass> Started = new List<HttpInterceptorClass>();

            public int FilterAttributes { get; set; } = (int)ResponseFilterAttributes.NoFilter;

            public event ResponseHandler OnResponse;

            public void Start()
            {
                lock (Started)
                {
                    if (!Started.Contains(this))
                        Started.Add(this);
                }
            }

            public void Stop()
            {
                lock (Started)
                    Started.Remove(this);
            }

            /// <summary>
            ///   Hands a response that this process received (its url and its header lines) to each started interceptor;
            ///   true if a handler cancelled it.
            /// </summary>
            public static bool HandResponse(string url, string responseHeaders)
            {
                HttpInterceptorClass[] started;
                lock (Started)
                    started = Started.ToArray();
                bool cancelled = false;
                foreach (HttpInterceptorClass interceptor in started)
                {
                    bool cancel = false;
                    ResponseHandler handler = interceptor.OnResponse;
                    if (handler != null && interceptor.Passes(responseHeaders.ToLowerInvariant()))
                        handler(url, responseHeaders, ref cancel);
                    cancelled |= cancel;
                }
                return cancelled;
            }

            private bool Passes(string headers)
            {
                var filter = (ResponseFilterAttributes)FilterAttributes;
                string[] lines = headers.Split('\n');
                string contentType = lines.FirstOrDefault(line => line.StartsWith("content-type:")) ?? "";
                return filter.HasFlag(ResponseFilterAttributes.NoFilter)
                    || filter.HasFlag(ResponseFilterAttributes.Cookies) && lines.Any(line => line.StartsWith("set-cookie:"))
                    || filter.HasFlag(ResponseFilterAttributes.Xml) && contentType.Contains("xml")
                    || filter.HasFlag(ResponseFilterAttributes.Html) && contentType.Contains("html")
                    || filter.HasFlag(ResponseFilterAttributes.Css) && contentType.Contains("css")
                    || filter.HasFlag(ResponseFilterAttributes.Javascript) && contentType.Contains("javascript");
            }
        }
    }
}
