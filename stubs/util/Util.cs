// Stand-in for com.sap.nw.nwbc.util (the client's utility library, which can't be had here):
// only the members that browser_com calls.
using System;
using System.Security;

namespace com.sap.nw.nwbc.util
{
    public static class StringExtensions
    {
        /// <summary>
        ///   True if the string is neither null nor empty.
        /// </summary>
        public static bool IsSet(this string text)
        {
            return !string.IsNullOrEmpty(text);
        }

        public static SecureString AsSecureString(this string text)
        {
            var secure = new SecureString();
            foreach (char c in text)
                secure.AppendChar(c);
            secure.MakeReadOnly();
            return secure;
        }
    }

    public static class DebugUtil
    {
        /// <summary>
        ///   Records an exception that the caller ignores on purpose.
        /// </summary>
        public static void IgnoreException(Exception exception, string comment)
        {
            trace.Log.Debug("Ignored exception: ", comment, ": ", exception.Message);
        }
    }
}
