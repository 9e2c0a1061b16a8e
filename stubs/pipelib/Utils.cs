// Stand-in for com.sap.nw.nwbc.pipelib.NamedPipes.Utils (SAP's named pipe library, which can't be had here):
// the parameter map of a pipe message and the result codes, with only the members that browser_com calls.
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace com.sap.nw.nwbc.pipelib.NamedPipes.Utils
{
    /// <summary>
    ///   Parameters of a pipe message, encoded as url-encoded name=value pairs joined by '&amp;'.
    /// </summary>
    public class EncodedParameterMap : Dictionary<string, string>
    {
        public string Encode()
        {
            return string.Join("&", this.Select(p => WebUtility.UrlEncode(p.Key) + "=" + WebUtility.UrlEncode(p.Value)));
        }

        public static EncodedParameterMap Decode(string text)
        {
            var map = new EncodedParameterMap();
            foreach (string pair in text.Split(new[] { '&' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string[] nameValue = pair.Split('=');
                map[WebUtility.UrlDecode(nameValue[0])] = WebUtility.UrlDecode(nameValue[1]);
            }
            return map;
        }
    }

    /// <summary>
    ///   COM result codes.
    /// </summary>
    public static class HRESULT
    {
        public enum T
        {
            S_OK = 0,
            NOERROR = 0,
            E_NOTIMPL = unchecked((int)0x80004001),
            E_FAIL = unchecked((int)0x80004005),
            E_INVALIDARG = unchecked((int)0x80070057)
        }

        public const T SM_S_OK = T.S_OK;

        public static bool SUCCEEDED(T hr)
        {
            return (int)hr >= 0;
        }
    }
}
