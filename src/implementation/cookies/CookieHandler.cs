namespace com.sap.nw.nwbc.browser_com.implementation.cookies
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Text;
    using com.sap.nw.nwbc.browser_com.api.cookies;
    using com.sap.nw.nwbc.config;
    using com.sap.nw.nwbc.util;
    using com.sap.nw.nwbc.util.trace;

    /// <summary>
    /// \brief Handles cookie processing
    /// 
    /// Collects Cookies
    /// </summary>
    [Serializable]
    public sealed class CookieHandler
    {
        /// <summary>
        /// A delegate method signature that is used by the WebControl.
        /// </summary>
        public delegate void SerializeCookieStore();

        #region C# EVENTS

        /// <summary>
        /// this gets fired whenever the CookieStore has changed (cookie added or removed)
        /// </summary>
        public event EventHandler CookieStoreChanged;

        /// <summary>
        /// Event that gets fired whenever a new cookie was set
        /// </summary>
        public event EventHandler<CookieAddedArgs> CookieAdded;

        #endregion

        #region Private members variable

        /// <summary>
        /// The ID of the internal cookie store.
        /// </summary>
        private const string InternalStoreId = "Browser #Internal";

        /// <summary>
        /// Cookie prefix used in comparison
        /// </summary>
        private const string c_cookiePrefix = "set-cookie:";

        // Cookie names for parsing

        private const string c_cookiePath = "path";

        /// <summary>
        /// The attribute constants are all lower case because ParseCookie lowercases each attribute
        /// name before matching.
        /// </summary>
        private const string c_cookieDomain = "domain";

        private const string c_cookieSecure = "secure";

        private const string c_cookieHttpOnly = "httponly";

        private const string c_cookieMaxAge = "max-age";

        private const string c_cookieExpires = "expires";

        private const string c_cookiePort = "port";

        private const string c_cookieComment = "comment";

        private const string c_cookieCommentUrl = "commenturl";

        private const string c_cookieDiscard = "discard";

        private const string c_cookieVersion = "version";

        /// <summary>
        /// The singleton instance.
        /// </summary>
        private static CookieHandler _instance;

        /// <summary>
        /// Holds all cookie stores
        /// </summary>
        private readonly CookieStoreCollection _cookieStoreCollection;

        /// <summary>
        /// whether to use the http interceptor
        /// </summary>
        private readonly bool _useHttpInterceptor = ((bool)NwbcConfiguration.Instance.GetSinglePropertyValue(CfgEnums.ACTIVATE_HTTP_INTERCEPTOR_COMPONENT))
                                                    && !((bool)NwbcConfiguration.Instance.GetSinglePropertyValue(CfgEnums.ACTIVATE_NWBC_TRACING));

        #endregion // Private members

        /// <summary>
        /// The standard Constructor. It creates the internal cookie store.
        /// </summary>
        private CookieHandler()
        {
            // The interceptor flag is read by a field initializer before this body runs. Both
            // configuration values must be bool or the cast throws, and interception is used only
            // when it is activated and tracing is off. The internal store is subscribed so its
            // changes reach CookieStoreChanged.
            var store = new CookieStore(InternalStoreId, _useHttpInterceptor);
            store.Changed += OnCookieStoreChanged;
            _cookieStoreCollection = new CookieStoreCollection();
            _cookieStoreCollection.AddCookieStore(store);

            // Starting here means the first access to Instance already routes intercepted
            // responses into the internal store.
            if (_useHttpInterceptor)
            {
                Log.Verbose("ActivateHttpInterceptorComponent value is true => Start HTTP Interceptor");

                // Start HTTP Interceptor
                StartHttpInterception();
            }
            else
            {
                Log.Verbose("ActivateHttpInterceptorComponent value is false => Use native IE cookie API to retreive browser cookies");
            }
        }

        /// <summary>
        /// Creates a singleton instance of the cookie manager and returns that for future reference
        /// </summary>
        public static CookieHandler Instance
        {
            get
            {
                // The instance is made on first access, which reads the configuration and may
                // start interception.
                if (_instance == null)
                {
                    _instance = new CookieHandler();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Starts the http interception.
        /// </summary>
        public void StartHttpInterception()
        {
            // Without this guard a second call would attach OnHttpInterceptorResponse again, and
            // every cookie of every response would be parsed and added twice.
            if (HttpInterceptor.Instance.IsStarted) return;
            HttpInterceptor.Instance.Start();
            HttpInterceptor.Instance.HttpInterceptorResponse += OnHttpInterceptorResponse;
        }

        /// <summary>
        /// Stops the http interception.
        /// </summary>
        public void StopHttpInterception()
        {
            if (!HttpInterceptor.Instance.IsStarted) return;
            HttpInterceptor.Instance.HttpInterceptorResponse -= OnHttpInterceptorResponse;
            HttpInterceptor.Instance.Stop();
        }

        /// <summary>
        /// Returns the cookie store collection.
        /// </summary>
        public CookieStoreCollection CookieStoreCollection { get { return _cookieStoreCollection; } }

        /// <summary>
        /// Creates a cookie store.
        /// No cookie store will be created if there is already one with that id.
        /// </summary>
        public void CreateCookieStore(string id)
        {
            // A duplicate id leaves the existing store and its subscription as they are, and no
            // second Changed handler is attached.
            if (_cookieStoreCollection.GetCookieStore(id) != null) return;

            var store = new CookieStore(id, _useHttpInterceptor);
            store.Changed += OnCookieStoreChanged;
            _cookieStoreCollection.AddCookieStore(store);
        }

        /// <summary>
        /// Removes the cookie store with the given id.
        /// </summary>
        public void RemoveCookieStore(string id)
        {
            // Unsubscribing before removal keeps a removed store from raising CookieStoreChanged.
            // The cast throws if the store under this id is not a CookieStore.
            var store = (CookieStore) _cookieStoreCollection.GetCookieStore(id);
            if (store == null) return; // a browser destroyed before its store was created
            store.Changed -= OnCookieStoreChanged;
            _cookieStoreCollection.Remove(id);
        }

        /// <summary>
        /// Change the id of a cookie store.
        /// </summary>
        public bool ChangeId(string oldId, string newId)
        {
            return _cookieStoreCollection.ChangeId(oldId, newId);
        }

        /// <summary>
        /// Returns the internal cookie store.
        /// </summary>
        public ICookieStore GetInternalCookieStore()
        {
            return _cookieStoreCollection.GetCookieStore(InternalStoreId);
        }

        /// <summary>
        /// Called from the WebControl when an ajax request has been processed for cookies
        /// </summary>
        /// <param name="id">WebControl.ID</param>
        /// <param name="url">url on ajax call</param>
        /// <param name="response">the response of the ajax call</param>
        public void OnExternalResponse(string id, string url, string response)
        {
            // A null id means the internal store. An unknown id yields a null store, and AddCookie
            // then puts the cookies into the internal store only.
            var iTargetCookieStore = CookieStoreFromId(id ?? InternalStoreId);
            ParseHttpResponseForCookies(iTargetCookieStore, response, url);
        }

        /// <summary>
        /// Adds a cookie to a cookie store.
        /// </summary>
        /// <param name="id">the id of the cookie store</param>
        /// <param name="url">the url of the destination</param>
        /// <param name="collection">the cookies</param>
        public void Add(string id, Uri url, CookieCollection collection)
        {
            // A null collection adds nothing and raises no event.
            if (collection == null)
            {
                return;
            }
            // a store that is not there (yet): the cookies go to the internal store, as those of responses do
            var iTargetCookieStore = CookieStoreFromId(id ?? InternalStoreId) ?? CookieStoreFromId(InternalStoreId);
            foreach (Cookie cookie in collection)
            {
                // Cookies added this way carry an empty header. An existing cookie with the same
                // name, path, domain and version is overwritten only when its value differs.
                iTargetCookieStore.Add(url, cookie, string.Empty);
            }
        }

        #region Event handling

        /// <summary>
        /// Called when we receive an HTTP response.
        /// </summary>
        void OnHttpInterceptorResponse (object sender, HttpInterceptor.HttpInterceptorResponseArgs e)
        {
            // Intercepted responses always go to the internal store, whichever browser made the
            // request.
            ICookieStore iCookieStore = CookieStoreFromId(InternalStoreId);
            ParseHttpResponseForCookies(iCookieStore, e.Response, e.Url);
        }

        /// <summary>
        /// Called when a cookie store has changed.
        /// </summary>
        private void OnCookieStoreChanged(object sender, EventArgs e)
        {
            if (CookieStoreChanged != null)
            {
                CookieStoreChanged(sender, e);
            }
        }

        /// <summary>
        /// Sends the CookieAdded event.
        /// </summary>
        private void FireCookieAdded(string url, string cookieHeader)
        {
            if (CookieAdded != null)
            {
                CookieAdded(this, new CookieAddedArgs(url, cookieHeader));
            }
        }

        #endregion

        #region methods that are storeName dependent

        /// <summary>
        /// Parses the http response and adds cookies to the cookie jar.
        /// </summary>
        private void ParseHttpResponseForCookies(ICookieStore iStore, string headers, string url)
        {
            var cookieList = new ArrayList();
            // url must be an absolute URI and headers must be non-null, otherwise this throws
            // before any cookie is added.
            Uri uri = new Uri(url);

            int start = 0;
            // Header lines are split on CRLF, and a line is examined only when a CRLF follows it.
            // A block that starts with CRLF yields no line at all. The match ignores case.
            // Example: "HTTP/1.1 200 OK\r\nSet-Cookie: a=1; path=/\r\n" gives the single entry
            // "a=1; path=/".
            int end = headers.IndexOf("\r\n");
            while (end > 0 && end < headers.Length)
            {
                string s = headers.Substring(start, end - start);
                if (s.ToLower().Contains(c_cookiePrefix))
                {
                    cookieList.Add(s.Substring(c_cookiePrefix.Length).TrimStart());
                }
                start = end + 2;
                end = headers.IndexOf("\r\n", start);
            }

            foreach (string sCookieHeader in cookieList)
            {
                var cookie = ParseCookie(uri, sCookieHeader);
                // CookieAdded fires with the raw header before the cookie is stored, once per
                // Set-Cookie line, even when the store then skips it as identical.
                FireCookieAdded(url, sCookieHeader);
                AddCookie(iStore, uri, cookie, sCookieHeader);
            }
        }

        /// <summary>
        /// Builds one Cookie from a Set-Cookie value without its prefix. The first pair with a
        /// non-empty name becomes the cookie name and value. Later pairs are attributes, and
        /// unknown ones are dropped.
        /// </summary>
        public static System.Net.Cookie ParseCookie(Uri uri, string setCookieHeaderCmd)
        {
            string name, val;

            var parser = new CookieParser(setCookieHeaderCmd);

            var cookie = new Cookie();
            // The defaults are the host, with no leading dot, and the folder of the request path.
            // "/a/b/page.html" gives "/a/b", and "/page" gives "/" because Math.Max keeps at least
            // one character.
            cookie.Domain = uri.Host;
            // the default path is the folder of the page
            cookie.Path = uri.AbsolutePath.Substring(0, Math.Max(1, uri.AbsolutePath.LastIndexOf('/')));

            while (parser.GetNextNameValue(out name, out val))
            { // Loop through all existing attributes of the cookie. The first
                // is name of the cookie itself and the rest are name-value pairs.

                if (!name.IsSet()) continue;
                if (!cookie.Name.IsSet())
                {
                    cookie.Name = name;
                    cookie.Value = val;
                }
                else
                {
                    // Lowercased so attribute names match in any case, e.g. "Path" and "PATH".
                    name = name.ToLower();
                    switch (name)
                    {
                        // Version is read but not applied to the cookie.
                        case c_cookieVersion:
                            break;
                        case c_cookieComment:
                            // Only the first comment counts. Here continue skips the rest of this
                            // pair just as break would.
                            if (cookie.Comment.IsSet())
                                continue;
                            cookie.Comment = val;
                            break;
                        case c_cookieCommentUrl:
                            if (cookie.CommentUri != null)
                                continue;
                            // A relative, malformed or missing value throws out of ParseCookie,
                            // and no further cookie of that response is processed.
                            cookie.CommentUri = new Uri(val);
                            break;
                        case c_cookieDiscard:
                            cookie.Discard = true;
                            break;
                        case c_cookieDomain:
                            // A domain that is neither the host nor a parent of it is ignored, so
                            // the cookie stays bound to the host.
                            if (!DomainMatchesHost(val, uri.Host))
                                break;
                            cookie.Domain = val;
                            // A leading dot marks a domain cookie: "example.com" becomes
                            // ".example.com".
                            if (cookie.Domain.Length > 0 && cookie.Domain[0] != '.')
                                cookie.Domain = "." + cookie.Domain;
                            break;
                        case c_cookieMaxAge:
                            // An Expires still at MinValue means no expiry has been set yet.
                            // Whichever of max-age and expires comes first wins.
                            if (cookie.Expires != DateTime.MinValue)
                                continue;
                            // When parsing fails, Expires stays MinValue, so a later expires
                            // attribute can still set it.
                            try
                            {
                                // TimeStamp is when this Cookie object was made, so max-age=3600
                                // expires one hour after parsing. uint.Parse rejects negative and
                                // non-numeric values.
                                cookie.Expires = cookie.TimeStamp.AddSeconds(uint.Parse(val));
                            }
                            catch (Exception ex)
                            {
                                DebugUtil.IgnoreException(ex, "Failed to convert: " + val);
                                // Max age is not necessarily a time in seconds, thus we need to ignore it
                                // Max age is a value in seconds or "Never". "Never" will not be converted but
                                // will cause a failure in uint.Parse and thus we ignore this.
                            }
                            break;
                        case c_cookieExpires:
                            if (cookie.Expires != DateTime.MinValue)
                                continue;
                            // Parse one of two possible formats here:
                            // Tue, 29-Apr-2003 13:57:25 GMT - old Netscape format CookieManager
                            // Thu, 03 Oct 1985 03:04:55 GMT - RFC 1123 format (proposed by
                            // Microsoft - http://www.microsoft.com/workshop/author/perhist/persisting.htm)
                            DateTime DT;
                            // "r" is the RFC 1123 pattern, and the second format is the dashed
                            // form shown above. Any other text gives an expiry one day from now
                            // rather than a session cookie.
                            if (DateTime.TryParseExact(val, new[] { "r", "ddd, dd'-'MMM'-'yyyy HH':'mm':'ss 'GMT'" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out DT))
                            {
                                cookie.Expires = DT;
                            }
                            else
                            {
                                //Fail gracefully
                                cookie.Expires = DateTime.Now.AddDays(1);
                            }
                            break;
                        case c_cookiePath:
                            // The path is taken as sent and replaces the folder default. A later
                            // path attribute replaces an earlier one.
                            cookie.Path = val;
                            break;
                        case c_cookieSecure:
                            cookie.Secure = true;
                            break;
                        case c_cookieHttpOnly:
                            cookie.HttpOnly = true;
                            break;
                        case c_cookiePort:
                            if (cookie.Port != null)
                                continue;
                            cookie.Port = val;
                            break;
                        default:
                            // Unknown attributes are ignored.
                            break;
                    }
                }

            }
            return cookie;
        }

        /// <summary>
        /// Returns true if the given cookie domain is the host itself or a parent domain of it.
        /// </summary>
        private static bool DomainMatchesHost(string domain, string host)
        {
            if (string.IsNullOrEmpty(domain) || string.IsNullOrEmpty(host)) return false;
            string d = domain[0] == '.' ? domain.Substring(1) : domain;
            if (d.Length == 0) return false;
            if (string.Equals(d, host, StringComparison.OrdinalIgnoreCase)) return true;
            var hostType = Uri.CheckHostName(host);
            // An IP address has no parent domains, so it matches only itself exactly.
            if (hostType == UriHostNameType.IPv4 || hostType == UriHostNameType.IPv6) return false;
            return host.EndsWith("." + d, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds a cookie to the given cookie store. If that is a store different
        /// from the internal one then the internal store is also updated.
        /// </summary>
        private void AddCookie(ICookieStore iStore, Uri uri, Cookie cookie, string sCookieHeader)
        {
            // With a null store the cookie goes only into the internal store. The internal store
            // itself gets it once. Any other store gets it, and so does the internal store.
            if (iStore != null)
            {
                iStore.Add(uri, cookie, sCookieHeader);
            }

            if (iStore == null || iStore.ID != InternalStoreId)
            {
                var iInternalStore = _cookieStoreCollection.GetCookieStore(InternalStoreId);
                if (iInternalStore != null)
                {
                    iInternalStore.Add(uri, cookie, sCookieHeader);
                }
            }
        }

        /// <summary>
        /// Finds the cookie store with the given id.
        /// </summary>
        private ICookieStore CookieStoreFromId(string id)
        {
            return _cookieStoreCollection.GetCookieStore(id);
        }

        #endregion

        public class CookieAddedArgs : EventArgs
        {
            public CookieAddedArgs(string url, string cookieHeader)
            {
                Url = url;
                CookieHeader = cookieHeader;
            }

            public string Url { get; set; }
            public string CookieHeader { get; set; }
        }
    }

    /// <summary>
    /// Represents a CookieParser. Will parse cookie sent from server inside an http response header.
    /// 
    /// http://tools.ietf.org/html/rfc2109
    /// set-cookie     =  "Set-Cookie:" cookies
    /// cookies        =  1#cookie
    /// cookie         =  "Name=Value" *( ";" set-cookie-av ) // resulting in "Name=Value; set-cookie-av; set-cookie-av..."
    /// set-cookie-av  =  "Comment" "=" value
    ///                      | "Domain" "=" value
    ///                      | "Max-Age" "=" value
    ///                      | "Path" "=" value
    ///                      | "Secure"
    ///                      | "HttpOnly"
    ///                      | "Version" "=" 1*DIGIT
    /// </summary>
    public class CookieParser
    {
        private string header;

        private int pos;

        private int length;  // cached for speed

        public CookieParser(string header)
            : this(header, 0)
        {
        }

        public CookieParser(string header, int position)
        {
            this.header = header;
            pos = position;
            // header must not be null, since its Length is read here. position lets parsing start
            // inside the header.
            length = header.Length;
        }

        /// <summary>
        /// Extracts the next name-value pair.
        /// </summary>
        /// <param name="name">the name</param>
        /// <param name="val">the value</param>
        /// <returns>Is there a return value?</returns>
        public bool GetNextNameValue(out string name, out string val)
        {
            // initialize
            name = null;
            val = null;
            // At the end of the header this returns false with both outputs null. Otherwise it
            // returns true even for an empty segment, so "a=1; ; b" yields the names "a", "" and
            // "b". Example: "a=1; Path=/; Secure" yields ("a","1"), ("Path","/") and ("Secure",
            // null).
            if (pos >= length) return false;

            name = GetCookieName();
            // Without '=' the value stays null, as for Secure or HttpOnly.
            if ((pos < header.Length) && (header[pos] == '='))
            {
                ++pos; // ignore '='
                val = GetCookieValue();
            }

            // Move over ';'
            if ((pos < length) && (header[pos] == ';'))
            {
                // Skipping ';' leaves pos on the whitespace before the next name, which
                // GetCookieName skips.
                ++pos;
            }

            return true;
        }

        /// <summary>
        /// fast forwards pos to the first non-whitespace character
        /// Returns as a string already whitespace trimmed.
        /// </summary>
        private string GetCookieName()
        {
            var endpos = pos;

            while ((endpos < length) && (char.IsWhiteSpace(header[endpos])))
            {
                endpos++;
            }

            int startpos = endpos;

            // The name ends at the first ';' or '=', so "a=b=c" gives the name "a" and the value
            // "b=c".
            while ((endpos < length) && (header[endpos] != ';') && (header[endpos] != '='))
            {
                endpos++;
            }

            pos = endpos;
            return header.Substring(startpos, endpos - startpos).Trim();
        }

        private string GetCookieValue()
        {
            // if pos > length
            if (pos >= length) return null;

            var endpos = pos;
            int startpos;

            // eat up all whitespace first
            while ((endpos < length) && (char.IsWhiteSpace(header[endpos])))
            {
                endpos++;
            }

            // the quote, quotes warp to the next one!
            if (endpos < length && header[endpos] == '"')
            {
                // For a quoted value, the text between the quotes is returned trimmed, and
                // anything after the closing quote up to ';' is dropped: "\"x y\"z; b" gives "x
                // y". Without a closing quote the value runs to the end of the header.
                startpos = endpos = endpos + 1;
                while ((endpos < length) && (header[endpos] != '"'))
                {
                    endpos++;
                }

                // skip any remainder
                int posMax = endpos;
                while ((posMax < length) && (header[posMax] != ';'))
                {
                    posMax++;
                }

                pos = posMax;
            }
            else
            {
                // when not in quotes, we look until the end is reached or a token delimiter, ';'
                startpos = endpos;
                while ((endpos < length) && (header[endpos] != ';'))
                {
                    endpos++;
                }

                // Unquoted values stop only at ';', so they may contain '=' and spaces.
                // Surrounding spaces are trimmed.
                pos = endpos;
            }

            return header.Substring(startpos, endpos - startpos).Trim();
        }

    }

    // this class is for sorting cookies by their path length
    public class PathComparer : IComparer<Cookie>
    {
        public int Compare(Cookie cookieA, Cookie cookieB)
        {
            // The longer path sorts first, so "/a/b" (length 4) comes before "/" (length 1). Equal
            // lengths compare as equal, and List.Sort keeps no fixed order among them.
            return cookieB.Path.Length - cookieA.Path.Length;
        }
    }

    /// <summary>
    /// Represents the implementation of a Cookie Data
    /// </summary>
    [Serializable]
    public class CookieData : ICookieData
    {
        /// <summary>
        /// Gets or sets a URL for this cookie.
        /// </summary>
        public Uri Uri { get { return _uri; } set { _uri = value; } }

        /// <summary>
        /// Gets or sets the object Cookie.
        /// </summary>
        public Cookie Cookie { get { return _cookie; } set { _cookie = value; } }

        /// <summary>
        /// Gets or sets the ID for this cookie.
        /// </summary>
        public string ID { get { return _id; } set { _id = value; } }

        /// <summary>
        /// Gets the cookie header
        /// </summary>
        public string CookieHeader { get; private set; }

        #region member variables

        /// <summary>
        /// The Url for this cookie.
        /// </summary>
        private Uri _uri;

        /// <summary>
        /// The Cookie for this object.
        /// </summary>
        private Cookie _cookie;

        /// <summary>
        /// The ID for this cookie.
        /// </summary>
        private string _id;

        #endregion

        #region constructors

        /// <summary>
        /// Initialize the new Cookie data
        /// </summary>
        /// <param name="uri">a URL for this cookie</param>
        /// <param name="cookie">the cookie</param>
        public CookieData(Uri uri, Cookie cookie)
        {
            _uri = uri;
            _cookie = cookie;
        }

        /// <summary>
        /// Initialize the new Cookie data
        /// </summary>
        /// <param name="uri">a URL for this cookie</param>
        /// <param name="cookie">the cookie</param>
        /// <param name="header">the ccokie header</param>
        public CookieData(Uri uri, Cookie cookie, string header)
        {
            _uri = uri;
            _cookie = cookie;
            CookieHeader = header;
        }

        #endregion

        /// <summary>
        /// Returns the text representation of the Control data object.
        /// </summary>
        public override string ToString()
        {
            string s = _cookie.Name + GetCookieValueForTracing(_cookie);
            s += " (";
            if (_cookie.Expired) s += ", EXPIRED";
            s += ", domain " + _cookie.Domain;
            s += ", path " + _cookie.Path;
            s += ", httpOnly=" + _cookie.HttpOnly;
            s += ", secure: " + _cookie.Secure;
            if (_cookie.Expires != DateTime.MinValue)
            {
                s += ", expire date: " + _cookie.Expires;
            }
            s += ", id: " + _id;
            s += ")";
            return s;
        }

        private static string GetCookieValueForTracing(Cookie cookie)
        {
            int n = cookie.Value.Length;
            string str = "[" + n + "]=";
            if (n == 0)
            {
                str += "<empty cookie>";
                return str;
            }

            int i, j;
            // HttpOnly or Secure values show at most 5 characters at each end. Length 12 gives
            // part 2, so "[12]=ab...yz". Length 3 gives part 0, raised to 1, so only the first and
            // last character show. Other values over 50 characters show 10 at each end, and
            // shorter ones are shown whole.
            if (cookie.HttpOnly || cookie.Secure)
            {
                int part = n / 5;
                i = Math.Min(5, part);  // max 5 chars
                i = Math.Max(1, i);     // min 1 char

                j = Math.Min(5, part);  // max 5 chars
                j = Math.Max(1, j);     // min 1 char
            }
            else if (n > 50)
            {
                j = i = 10;
            }
            else
            {
                str += cookie.Value;
                return str;
            }

            str += cookie.Value.Substring(0, i);
            str += "...";
            str += cookie.Value.Substring(Math.Max(0, n - j));

            return str;
        }
    }

    /// <summary>
    /// Class to manage a list of cookies that belong to the same logical group.
    /// </summary>
    [Serializable]
    public sealed class CookieStore : List<ICookieData>, ICookieStore, ICookieStoreInternal
    {
        /// <summary>
        /// The result of adding a cookie to the store.
        /// </summary>
        public enum AddResult
        {
            /// <summary>
            /// None is for a null cookie. Skipped means a cookie with the same identity already
            /// held the same value.
            /// </summary>
            None = 0,
            Added = 1,
            Overwritten = 2,
            Skipped = 3,
        }

        /// <summary>
        /// Maximum value for any cookie.
        /// </summary>
        internal const int MAX_COOKIE_LEN = 4096;

        /// <summary>
        /// Indicate that callback should be made for HTTP_ONLY cookie if applicable
        /// </summary>
        private const uint INTERNET_COOKIE_HTTPONLY = 0x00002000;

        /// <summary>
        /// Retrieve a cookie from the cookies collection
        /// </summary>
        /// <param name="pchURL">URL being queried</param>
        /// <param name="pchCookieName">Name of cookie for URL retrieved.  Null if ALL cookies are to be retrieved</param>
        /// <param name="pchCookieData">Buffer to hold the cookie data returned</param>
        /// <param name="pcchCookieData">Size of buffer pchCookieData</param>
        /// <param name="dwFlags">Bitwise flag indicating special processing when not NULL</param>
        /// <param name="lpReserved">RESERVED</param>
        /// <returns>true or false</returns>
        [DllImport("wininet.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool InternetGetCookieEx(
            string pchURL,
            string pchCookieName,
            StringBuilder pchCookieData,
            [MarshalAs(UnmanagedType.U4)] ref Int32 pcchCookieData,
            uint dwFlags,
            IntPtr lpReserved);

        #region Private members variable

        /// <summary>
        /// Hold true if the Http Interception component was used to activate
        /// the HttpInterceptor, otherwise false;
        /// </summary>
        private readonly bool _useInterceptor;

        /// <summary>
        /// The ID of this cookie store.
        /// </summary>
        private string _id = String.Empty;

        /// <summary>
        /// The event marked as Nonserialized.
        /// </summary>
        [NonSerialized]
        private EventHandler _changed;

        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        private CookieStore() { }

        /// <summary>
        /// Create a new cookie store with the given id. The id is not validated in any way.
        /// </summary>
        /// <param name="id">the id</param>
        /// <param name="useInterceptor">indicates if the Http Interceptor is used</param>
        public CookieStore(string id, bool useInterceptor)
        {
            _id = id;
            _useInterceptor = useInterceptor;
        }

        /// <summary>
        /// Adds a cookie to the store.
        /// If there is a cookie with the same name in the store then it will
        /// always be overwritten.
        /// </summary>
        /// <param name="uri">the associated uri</param>
        /// <param name="newCookie">the cookie to add</param>
        /// <param name="header">the cookie header</param>
        public void Add(Uri uri, Cookie newCookie, string header)
        {
            AddResult res;
            Add(uri, newCookie, header, out res);
        }

        /// <summary>
        /// Adds a cookie to the store.
        /// If there is a cookie with the same name in the store then it will
        /// always be overwritten.
        /// </summary>
        /// <param name="uri">the associated uri</param>
        /// <param name="newCookie">the cookie to add</param>
        /// <param name="header">the cookie header</param>
        /// <param name="res">the result</param>
        public void Add(Uri uri, Cookie newCookie, string header, out AddResult res)
        {
            using (new Footprint(null, "URL=", uri))
            {
                if (newCookie == null)
                {
                    res = AddResult.None;
                    return;
                }

                // Identity is the name and domain ignoring case, the exact path, and the version.
                // Value, expiry and flags are not part of it.
                int index = IndexOf(newCookie);

                // We first check if the cookie already exists
                // If it does, we remove the old one.

                if (index >= 0 && index < Count)
                {
                    // An overwrite keeps the entry's position and its original CookieHeader. Only
                    // Uri, Cookie and ID are replaced.
                    CookieData old = this[index];
                    if (old.Cookie.Value != newCookie.Value)
                    {
                        Log.Verbose("OVERWRITING Cookie: ", old.ToString());
                        old.Uri = uri;
                        old.Cookie = newCookie;
                        old.ID = _id;
                        Log.Verbose("              with: ", old.ToString());
                        res = AddResult.Overwritten;
                    }
                    else
                    {
                        Log.Verbose("SKIP identical cookie: ", newCookie.Name);
                        res = AddResult.Skipped;
                    }
                }
                else
                {
                    var cookie = new CookieData(uri, newCookie, header) { ID = _id };
                    Add(cookie);
                    Log.Verbose("ADDED new cookie: ", cookie.ToString());
                    res = AddResult.Added;
                }

                // Changed is raised for Added, Overwritten and Skipped alike, but not for a null
                // cookie, which returns earlier.
                OnChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Gets a cookie data from the store given an index value.
        /// </summary>
        /// <param name="index">index</param>
        /// <returns>cookie data</returns>
        private new CookieData this[int index]
        {
            get
            {
                // Every entry must be a CookieData. This cast, and the foreach loops that cast the
                // same way, throw InvalidCastException for any other ICookieData added through the
                // List base.
                return (CookieData)base[index];
            }
        }

        #region Method interface

        /// <summary>
        /// this gets fired whenever the cookie store has changed (cookie added, removed, etc.)
        /// </summary>
        public event EventHandler Changed
        {
            // Synchronized locks on this store for add and remove, while OnChanged reads _changed
            // without that lock. Because the field is NonSerialized, a deserialized store starts
            // with no subscribers.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _changed += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _changed -= value; }
        }

        /// <summary>
        /// A suggested Event that fires when Cookies are changed
        /// </summary>
        /// <param name="e">EventArgs</param>
        private void OnChanged(EventArgs e)
        {
            // Handlers run on the thread that called Add, before Add returns.
            if (_changed != null)
            {
                _changed(this, e);
            }
        }

        /// <summary>
        /// Returns all applicable cookies for the given url.
        /// </summary>
        public List<Cookie> GetCookiesForUrl(Uri uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }

            // Without the interceptor the cookies come from the WinINet cookie cache, and this
            // store's own list is not consulted.
            if (!_useInterceptor) return GetCookiesForUrlNative(uri);

            var cookies = new List<Cookie>();
            foreach (CookieData data in this)
            {
                Cookie cookie = data.Cookie;

                // Skip secure cookies for non-secure sites.
                if (cookie.Secure && (String.Compare(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase) != 0))
                {
                    continue; // Skip
                }

                // Expired cookies, and those whose domain or path do not match, are left out.
                if (!cookie.Expired && MatchUriDomainPath(uri, cookie))
                {
                    cookies.Add(cookie);
                }
            }

            // The longest path cookie comes first
            cookies.Sort(new PathComparer());
            return cookies;
        }

        /// <summary>
        /// Returns the cookies for an URL natively.
        /// Native in this context means using the windows internal cookie service.
        /// </summary>
        private List<Cookie> GetCookiesForUrlNative(Uri uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }

            var retValList = new List<Cookie>();
            int nDataSize = MAX_COOKIE_LEN;
            string urlValue = uri.ToString();
            // The first call passes no buffer, so WinINet writes the needed size into nDataSize.
            // One is added for the terminator before the second call fills the buffer. If either
            // call fails, the list stays empty. INTERNET_COOKIE_HTTPONLY includes HttpOnly
            // cookies.
            if (InternetGetCookieEx(urlValue, null, null, ref nDataSize, INTERNET_COOKIE_HTTPONLY, IntPtr.Zero))
            {
                nDataSize++;
                var sbCookieData = new StringBuilder(nDataSize);
                if (InternetGetCookieEx(urlValue, null, sbCookieData, ref nDataSize, INTERNET_COOKIE_HTTPONLY, IntPtr.Zero))
                {
                    string cookieDataGlobalString = sbCookieData.ToString();
                    // The data comes as "a=1; b=2", so splitting on spaces gives "a=1;" and "b=2",
                    // and the ';' is stripped from name and value. Only name and value survive:
                    // the domain is the host, and path, expiry and flags are unknown.
                    var cookieDataArray = cookieDataGlobalString.Split(' ');
                    foreach (string cookieData in cookieDataArray)
                    {
                        // Splitting with a count of 2 keeps any further '=' in the value. A pair
                        // without '=' gets an empty value.
                        var nameValue = cookieData.Split(new[] { '=' }, 2);
                        var newCookie = new Cookie
                                            {
                                                Name = nameValue[0].TrimEnd(';'),
                                                Value = nameValue.Length > 1 ? nameValue[1].Replace(";", "") : "",
                                                Domain = uri.Host
                                            };

                        retValList.Add(newCookie);
                    }
                }
            }
            return retValList;
        }

        public List<ICookieData> GetCookieDatasForUrl(Uri uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }
            // Unlike GetCookiesForUrl, this always reads the store's own list, whatever the
            // interceptor mode, and keeps expired and secure cookies.
            return new List<ICookieData>(this.Where(data => MatchUriDomainPath(uri, data.Cookie)).ToList());
        }

        public CookieContainer GetCookiesForUrlAsContainer(Uri uri)
        {
            var cookies = GetCookiesForUrl(uri);
            if (cookies == null) return null;

            var container = new CookieContainer();
            foreach (Cookie cookie in cookies)
            {
                container.Add(cookie);
            }

            return container;
        }

        public SecureString GetCookiesForUrlAsString(Uri uri)
        {
            var cookies = GetCookiesForUrl(uri);
            var sb = new StringBuilder();

            foreach (Cookie cookie in cookies)
            {
                // Gives "a=1; b=2; " with a trailing separator. No cookies gives an empty string.
                sb.Append(cookie.Name).Append("=").Append(cookie.Value).Append("; ");
            }

            return sb.ToString().AsSecureString();
        }

        public List<Cookie> GetNamedCookiesForUrl(Uri uri, string cookieName)
        {
            if (cookieName == null)
            {
                throw new ArgumentNullException("cookieName");
            }

            var allCookies = GetCookiesForUrl(uri);
            var retVal = new List<Cookie>();

            foreach (Cookie cookie in allCookies)
            {
                // Names compare case-sensitively here, though the store treats names that differ
                // only in case as the same cookie.
                if (cookie.Name == cookieName)
                {
                    retVal.Add(cookie);
                }
            }

            return retVal;
        }

        public List<Cookie> GetPrefixCookiesForUrl(Uri uri, string cookiePrefix)
        {
            if (cookiePrefix == null)
            {
                throw new ArgumentNullException("cookiePrefix");
            }

            var allCookies = GetCookiesForUrl(uri);
            var retVal = new List<Cookie>();

            foreach (Cookie cookie in allCookies)
            {
                // StartsWith(string) compares by the current culture.
                if (cookie.Name.StartsWith(cookiePrefix))
                {
                    retVal.Add(cookie);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Returns the cookie store for the given id.
        /// This method has to copy the store!
        /// </summary>
        public ICookieStore GetCookieStore(string id)
        {
            // The copy comes from the private constructor, so its interceptor flag is false and
            // its GetCookiesForUrl reads WinINet, not the copied list. It holds the same Cookie
            // objects, has no Changed subscribers, and takes only entries whose id matches
            // exactly.
            var store = new CookieStore { ID = id };
            foreach (CookieData cookieData in this)
            {
                if (cookieData.ID == id)
                {
                    store.Add(cookieData.Uri, cookieData.Cookie, cookieData.CookieHeader);
                }
            }
            return store;
        }

        /// <summary>
        /// Returns all cookies in the store.
        /// </summary>
        public List<ICookieData> GetAllCookies()
        {
            // Returns this store itself, not a copy. Changes made through the list raise no
            // Changed event.
            return this;
        }

        /// <summary>
        /// Gets or sets the ID of the cookie store.
        /// </summary>
        public string ID { get { return _id; } set { _id = value; } }

        /// <summary>
        /// Returns the string representation of the cookie store.
        /// </summary>
        string ICookieStore.ToString()
        {
            var s = ID + "\n\n";
            foreach (CookieData cookieData in this)
            {
                s += cookieData + "\n";
            }
            return s;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Compares the cookie with cookie c1, not considering version etc.
        /// </summary>
        /// <param name="c1">the cookie</param>
        /// <param name="other">other cookie to return</param>
        /// <returns>returns true if the cookies are identical; otherwise false.</returns>
        private static bool IdenticalCookies(Cookie c1, Cookie other)
        {
            // Name and domain ignore case but the path does not. "SID" and "sid" on the same path
            // are one cookie, while "/A" and "/a" are two.
            return String.Compare(c1.Name, other.Name, StringComparison.OrdinalIgnoreCase) == 0
                && (String.Compare(c1.Path, other.Path, StringComparison.Ordinal) == 0)
                && (String.Compare(c1.Domain, other.Domain, StringComparison.OrdinalIgnoreCase) == 0)
                && c1.Version == other.Version;
        }

        /// <summary>
        /// Finds the index of the compare cookie. Returns -1 if not found.
        /// </summary>
        private int IndexOf(Cookie comparand)
        {
            if (comparand == null)
            {
                throw new ArgumentNullException("comparand");
            }

            int i = 0;

            foreach (CookieData cookieData in this)
            {
                if (IdenticalCookies(cookieData.Cookie, comparand))
                {
                    return i;
                }
                i++;
            }

            return -1;
        }

        /// <summary>
        /// Returns true if the cookie matches the uri domain and the path.
        /// </summary>
        private static bool MatchUriDomainPath(Uri uri, Cookie cookie)
        {
            if (IsEqualOrSubDomain(cookie.Domain, uri.Host)
                && IsEqualOrRootPath(cookie.Path, uri.AbsolutePath))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns if the first given domain is the same as, or a subdomain of, the second domain.
        /// </summary>
        private static bool IsEqualOrSubDomain(string domainA, string domainB)
        {
            // Remove leading dots from domain names.
            if (domainA.Length > 0 && domainA[0] == '.') domainA = domainA.Substring(1);

            int lenA = domainA.Length;
            int lenB = domainB.Length;

            if (lenA > lenB)
            {
                return false;
            }
            if (lenA == lenB)
            {
                return (0 == String.Compare(domainA, domainB, true));
            }

            int pos = lenB - lenA;

            return (0 == String.Compare(domainB.Substring(pos), domainA, true)
                    && ('.' == domainB[pos - 1]));
        }

        /// <summary>
        /// Checks if the given path is rooted in the cookie path, or if both paths are equal.
        /// </summary>
        private static bool IsEqualOrRootPath(string cookiePath, string uriPath)
        {

            if (cookiePath == uriPath)
            {
                return true;
            }

            string strLongPath = uriPath;
            string strShortPath = cookiePath;

            // StartsWith alone would let "/a" match "/ab", and comparing whole segments rejects
            // that, while "/a" still matches "/a/b". A cookie path of "/" or "" has no segments
            // and matches every path. StartsWith compares by the current culture.
            if (strLongPath.StartsWith(strShortPath))
            {
                var aLongPathSegs = PathSegments(strLongPath);
                var aShortPathSegs = PathSegments(strShortPath);

                if (aShortPathSegs.Count == 0 ||
                    aLongPathSegs.Count == 0)
                {
                    //Root Path
                    return true;
                }

                for (int i = 0; i < aShortPathSegs.Count; i++)
                {
                    if ((string)aShortPathSegs[i] != (string)aLongPathSegs[i])
                        return false;
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns all path segments of a given path.
        /// </summary>
        private static ArrayList PathSegments(string path)
        {
            var segments = new ArrayList();
            // "/a/b/" gives ["a","b"], "a//b" gives ["a","","b"], and "/" gives no segments.
            path = path.Trim('/');
            if (path == string.Empty)
            {
                return segments;
            }

            int nPos = path.IndexOf('/');
            int startPos = 0;

            // Extract the path segments
            while (nPos >= 0)
            {
                segments.Add(path.Substring(startPos, nPos - startPos));
                startPos = nPos + 1;
                nPos = path.IndexOf('/', startPos);
            }

            segments.Add(path.Substring(startPos, path.Length - startPos));
            return segments;
        }

        #endregion
    }
}
