/*
 * Declares Windows WinINet cookie functions for reading and writing browser cookies by URL, plus
 * the flag that lets those calls include HttpOnly cookies.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace com.sap.nw.nwbc.browser_com.implementation.util
{
    public static class BrowserComHelper
    {
        //wininet.dll comes with the Windows OS
        [DllImport("wininet.dll", SetLastError = true)]
        static extern bool InternetSetCookie(string url, string cookieName, string cookieData);

        /// <summary>
        /// pcchCookieData is in/out: it passes the buffer size and comes back holding the length
        /// needed.
        /// </summary>
        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool InternetGetCookieEx(string pchURL, string pchCookieName, StringBuilder pchCookieData, [MarshalAs(UnmanagedType.U4)] ref int pcchCookieData, uint dwFlags, IntPtr lpReserved);

        /// <summary>
        /// Returns a uint cookie-state code rather than a bool.
        /// </summary>
        [DllImport("wininet.dll", SetLastError = true)]
        static extern uint InternetSetCookieEx(string url, string cookieName, string cookieData, uint dwFlags, IntPtr lpReserved);

        /// <summary>
        /// Pass in dwFlags to include HttpOnly cookies.
        /// </summary>
        private const uint INTERNET_COOKIE_HTTPONLY = 8192;
    }
}
