namespace com.sap.nw.nwbc.browser_com.implementation
{
    using com.sap.nw.nwbc.browser_com.api;
    using com.sap.nw.nwbc.util.trace;
    using System;
    using System.Diagnostics;

    /// <summary>
    /// this class holds all relevant settings for the WebControl, for example parental
    /// window handle, etc.
    /// </summary>
    internal class ConnectionSettings : IBrowserConnectionSettings
    {
        private readonly IntPtr _parentalHwnd = IntPtr.Zero;

        private readonly string _defaultUrl = string.Empty;

        /// <summary>
        /// create new connection settings
        /// </summary>
        /// <param name="parentalHwnd">parental windoem handle</param>
        /// <param name="defaultUrl">the default url of the control</param>
        public ConnectionSettings(IntPtr parentalHwnd, string defaultUrl)
        {
            _parentalHwnd = parentalHwnd;
            // Stored as given, without a null check, so GetDefaultUrl can return null.
            _defaultUrl = defaultUrl;
        }

        /// <summary>
        /// Returns the parental window handle of the WebControl
        /// </summary>
        /// <returns>parental window handle</returns>
        public IntPtr GetParentalHwnd()
        {
            return _parentalHwnd;
        }

        /// <summary>
        /// Returns the default ur
        /// </summary>
        /// <returns>the default url</returns>
        public string GetDefaultUrl()
        {
            return _defaultUrl;
        }

        /// <summary>
        /// to string
        /// </summary>
        /// <returns>the string representation</returns>
        public override string ToString()
        {
            // No separator precedes "DefaultUrl=": handle 0 and url "x" give "ParentalHwnd=
            // 0DefaultUrl= x". A null url appends nothing.
            return "ParentalHwnd= " + GetParentalHwnd() + "DefaultUrl= " + GetDefaultUrl();
        }

        /// <summary>
        /// To test the class itself
        /// </summary>
        private class TestClass
        {
            /// <summary>
            /// The Constructor
            /// </summary>
            public TestClass()
            {
                // The block is empty, so the Footprint is disposed right after it is created;
                // using makes sure Dispose runs.
                using (new Footprint())
                {
                }
            }

            /// <summary>
            /// do the test
            /// </summary>
            [Conditional("DEBUG")]
            static void DoTest()
            {
            }

        }

        #pragma warning disable 169
        /// <summary>
        /// Created during type initialization, so TestClass's constructor and its Footprint block
        /// run once per process rather than per ConnectionSettings instance.
        /// </summary>
        private static TestClass _tester = new TestClass();
        #pragma warning restore 169
    }
}
