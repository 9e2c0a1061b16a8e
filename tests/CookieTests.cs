/*
 * Checks cookie handling at two levels: through a browser process while the HTTP interceptor is
 * on, and directly on the CookieHandler, HttpInterceptor and CookieStore objects.
 * CookieHandler.Instance and HttpInterceptor.Instance are shared by all tests. Tests therefore
 * count stores relative to the starting count, remove their event handlers, and put the
 * interceptor back into its started state in finally blocks. Several tests show the rules a store
 * keeps: domain and path matching, secure and expired cookies, the order of results, and
 * deduplication.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using com.sap.nw.nwbc.browser_com.api.cookies;
using com.sap.nw.nwbc.browser_com.api.dll_import;
using com.sap.nw.nwbc.browser_com.implementation;
using com.sap.nw.nwbc.browser_com.implementation.cookies;
using Xunit;
using static com.sap.nw.nwbc.browser_com.tests.Helpers;

namespace com.sap.nw.nwbc.browser_com.tests
{
    public class CookieTests
    {
        /// <summary>
        /// The request URL for every add and lookup below. Its path directory /shop is the default
        /// cookie path.
        /// </summary>
        private static readonly Uri Shop = new Uri("http://app.example.com/shop/cart");

        private static string[] Names(List<Cookie> cookies)
        {
            return cookies.Select(cookie => cookie.Name).ToArray();
        }

        [Fact]
        public void KeepsTheCookiesOfBrowserResponsesWhileTheInterceptorIsOn()
        {
            var service = new Service();
            var manager = new BrowserManager(service, service, 12);
            var added = new List<string>();
            int changes = 0;
            EventHandler<CookieHandler.CookieAddedArgs> onAdded = (sender, e) => Add(added, e.CookieHeader);
            EventHandler onChanged = (sender, e) => changes++;
            CookieHandler.Instance.CookieAdded += onAdded;
            CookieHandler.Instance.CookieStoreChanged += onChanged;
            try
            {
                Browser browser = Create(manager, Page("One", "first"));
                var events = Record(browser.BrowserWrapper);
                object none = null;
                using (var server = new HttpServer("HTTP/1.0 200 OK\r\nSet-Cookie: a=1; path=/\r\nSet-Cookie: b=2\r\n\r\n<title>Cookies</title>"))
                {
                    Assert.True(manager.Navigate(browser.BrowserId, server.Url, ref none, ref none, ref none, ref none));
                    Assert.True(Has(events, "title: Cookies"));
                    // Before StartHttpInterceptor, the Set-Cookie lines in the response must not
                    // reach CookieAdded.
                    Assert.Empty(added);

                    events.Clear();
                    manager.StartHttpInterceptor();
                    Assert.True(manager.Navigate(browser.BrowserId, server.Url, ref none, ref none, ref none, ref none));
                    Assert.True(Has(events, "title: Cookies"));
                    // CookieAdded passes each raw Set-Cookie value, in response order. The cookies
                    // land both in the browser's own store and in the internal store.
                    Assert.Equal(new[] { "a=1; path=/", "b=2" }, added);
                    Assert.True(changes >= 2);
                    var uri = new Uri(server.Url);
                    ICookieStore store = CookieHandler.Instance.CookieStoreCollection.GetCookieStore(browser.BrowserId);
                    Assert.Equal(new[] { "a", "b" }, Names(store.GetCookiesForUrl(uri)).OrderBy(name => name));
                    Assert.Equal(new[] { "a", "b" }, Names(CookieHandler.Instance.GetInternalCookieStore().GetCookiesForUrl(uri)).OrderBy(name => name));
                    manager.StopHttpInterceptor();
                }
            }
            finally
            {
                CookieHandler.Instance.CookieAdded -= onAdded;
                CookieHandler.Instance.CookieStoreChanged -= onChanged;
                // Runs even when an assertion fails, so the handlers are removed and the browser
                // process is ended.
                manager.DoShutdown(manager.ProcessId, "test end");
            }
        }

        [Fact]
        public void KeepsCookiesPerStore()
        {
            CookieHandler handler = CookieHandler.Instance;
            // Relative to the starting count, because other tests add stores to the shared
            // handler.
            int stores = handler.CookieStoreCollection.Count;
            handler.CreateCookieStore("Store A");
            handler.Add("Store A", Shop, new CookieCollection
            {
                new Cookie("sap-x", "2", "/", "example.com"),
                new Cookie("sid", "1", "/shop", "app.example.com"),
                new Cookie("sap-y", "3", "/", "other.com")
            });
            ICookieStore store = handler.CookieStoreCollection.GetCookieStore("Store A");

            // The other.com cookie is not kept for Shop. Results come longest path first: sid
            // (/shop) before sap-x (/).
            Assert.Equal(new[] { "sid", "sap-x" }, Names(store.GetCookiesForUrl(Shop)));
            // The string result is read through NetworkCredential's Password property, which turns
            // a SecureString back into plain text. Each pair ends with "; ", including the last.
            Assert.Equal("sid=1; sap-x=2; ", new NetworkCredential("", store.GetCookiesForUrlAsString(Shop)).Password);
            Assert.Equal(2, store.GetCookiesForUrlAsContainer(Shop).GetCookies(Shop).Count);
            Assert.Equal(new[] { "sid" }, Names(store.GetNamedCookiesForUrl(Shop, "sid")));
            Assert.Equal(new[] { "sap-x" }, Names(store.GetPrefixCookiesForUrl(Shop, "sap-")));
            // The cast reaches the internal interface, which returns the stored data records
            // rather than Cookie objects.
            Assert.Equal(2, ((ICookieStoreInternal)store).GetCookieDatasForUrl(Shop).Count);
            Assert.Equal(stores + 1, handler.CookieStoreCollection.Count);

            // Renaming keeps the same store object under the new id and rewrites the ID of every
            // cookie data it holds.
            Assert.True(handler.ChangeId("Store A", "Store B"));
            Assert.Null(handler.CookieStoreCollection.GetCookieStore("Store A"));
            Assert.Same(store, handler.CookieStoreCollection.GetCookieStore("Store B"));
            Assert.All(((ICookieStoreInternal)store).GetAllCookies(), data => Assert.Equal("Store B", ((CookieData)data).ID));
            handler.RemoveCookieStore("Store B");
            Assert.Null(handler.CookieStoreCollection.GetCookieStore("Store B"));
            Assert.Equal("Browser #Internal", handler.GetInternalCookieStore().ID);

            // Adding to an id that no store has puts the cookie into the internal store.
            handler.Add("Store none", Shop, new CookieCollection { new Cookie("nostore", "1", "/", "app.example.com") });
            Assert.Single(handler.GetInternalCookieStore().GetNamedCookiesForUrl(Shop, "nostore"));
        }

        [Fact]
        public void InterceptsResponsesInProcessIntoTheInternalStore()
        {
            CookieHandler handler = CookieHandler.Instance;
            HttpInterceptor interceptor = HttpInterceptor.Instance;
            var responses = new List<string>();
            EventHandler<HttpInterceptor.HttpInterceptorResponseArgs> onResponse = (sender, e) =>
            {
                Add(responses, e.Url);
                // Cancels only the response whose URL ends in /b.
                e.Cancel = e.Url.EndsWith("/b");
            };
            interceptor.HttpInterceptorResponse += onResponse;
            try
            {
                Assert.True(interceptor.IsStarted);
                interceptor.SetCookieFilter();
                Assert.Equal((int)BrowserUtil.ResponseFilterAttributes.Cookies, interceptor.FilterAttributes);
                // With the cookie filter set, a response without Set-Cookie does not reach
                // HttpInterceptorResponse, which is why only /b is recorded at 823. HandResponse
                // returns true for /b, where the handler cancelled, and false for /d, where it did
                // not. The cookie from /b is stored even so.
                BrowserUtil.HttpInterceptorClass.HandResponse("http://in.example.com/a", "HTTP/1.1 200 OK\r\nContent-Type: text/html\r\n\r\n");
                Assert.True(BrowserUtil.HttpInterceptorClass.HandResponse("http://in.example.com/b", "HTTP/1.1 200 OK\r\nSet-Cookie: in=1; path=/\r\n\r\n"));
                Assert.Equal(new[] { "http://in.example.com/b" }, responses);
                Assert.Single(handler.GetInternalCookieStore().GetNamedCookiesForUrl(new Uri("http://in.example.com/"), "in"));

                // Stopping and starting through the handler restarts the interceptor with its
                // filter, so /d is raised and stored.
                handler.StopHttpInterception();
                Assert.False(interceptor.IsStarted);
                handler.StartHttpInterception();
                Assert.False(BrowserUtil.HttpInterceptorClass.HandResponse("http://in.example.com/d", "HTTP/1.1 200 OK\r\nSet-Cookie: again=1\r\n\r\n"));
                Assert.Single(handler.GetInternalCookieStore().GetNamedCookiesForUrl(new Uri("http://in.example.com/"), "again"));

                interceptor.ResetFilter();
                Assert.Equal((int)BrowserUtil.ResponseFilterAttributes.NoFilter, interceptor.FilterAttributes);
                // After Stop, /c is not raised: the count stays at 2, /b and /d.
                interceptor.Stop();
                Assert.False(interceptor.IsStarted);
                BrowserUtil.HttpInterceptorClass.HandResponse("http://in.example.com/c", "HTTP/1.1 200 OK\r\n\r\n");
                Assert.Equal(2, responses.Count);
            }
            finally
            {
                // Restores the started state that 818 expects at the start, since the interceptor
                // is shared.
                interceptor.Start();
                interceptor.HttpInterceptorResponse -= onResponse;
            }
        }

        [Fact]
        public void ParseCookieReadsTheAttributes()
        {
            // With no attributes, the domain is the host and the path is the directory of the
            // request path. Expires stays at MinValue for a session cookie.
            Cookie plain = CookieHandler.ParseCookie(Shop, "sid=abc");
            Assert.Equal("sid=abc app.example.com /shop", plain.Name + "=" + plain.Value + " " + plain.Domain + " " + plain.Path);
            Assert.Equal(DateTime.MinValue, plain.Expires);

            // Quotes are stripped from the value and the domain gains a leading dot. Max-Age=60
            // gives an expiry about a minute ahead, checked within a 50 to 70 second window.
            Cookie full = CookieHandler.ParseCookie(Shop, "sid=\"abc\"; Domain=example.com; Path=/; Secure; HttpOnly; Max-Age=60");
            Assert.Equal("abc .example.com / True True", full.Value + " " + full.Domain + " " + full.Path + " " + full.Secure + " " + full.HttpOnly);
            Assert.InRange(full.Expires, DateTime.Now.AddSeconds(50), DateTime.Now.AddSeconds(70));

            // A domain that the host does not belong to is ignored, and the cookie keeps the host
            // as its domain.
            Assert.Equal("app.example.com", CookieHandler.ParseCookie(Shop, "sid=abc; domain=other.com").Domain);
            // Both the dash-separated and the space-separated expires formats must be parsed.
            Assert.Equal(new DateTime(2030, 4, 29, 13, 57, 25), CookieHandler.ParseCookie(Shop, "a=b; expires=Mon, 29-Apr-2030 13:57:25 GMT").Expires);
            Assert.Equal(new DateTime(2030, 10, 3, 3, 4, 55), CookieHandler.ParseCookie(Shop, "a=b; Expires=Thu, 03 Oct 2030 03:04:55 GMT").Expires);
            // An unreadable expires gives a cookie that lasts about a day, checked between 23 and
            // 25 hours ahead. An unreadable max-age leaves a session cookie.
            Assert.InRange(CookieHandler.ParseCookie(Shop, "a=b; expires=soon").Expires, DateTime.Now.AddHours(23), DateTime.Now.AddHours(25));
            Assert.Equal(DateTime.MinValue, CookieHandler.ParseCookie(Shop, "a=b; max-age=never").Expires);
        }

        [Fact]
        public void StoreMatchesDomainPathSecurityAndExpiry()
        {
            var store = new CookieStore("Rules", true);
            foreach (var cookie in new[]
            {
                new Cookie("host", "1", "/", "app.example.com"),
                new Cookie("parent", "1", "/shop", ".example.com"),
                new Cookie("deep", "1", "/shop/cart", "app.example.com"),
                new Cookie("sibling", "1", "/", "other.example.com"),
                new Cookie("suffix", "1", "/", "p.example.com"),
                new Cookie("otherpath", "1", "/admin", "app.example.com"),
                new Cookie("secure", "1", "/", "app.example.com") { Secure = true },
                new Cookie("expired", "1", "/", "app.example.com") { Expires = DateTime.Now.AddDays(-1) }
            })
                store.Add(Shop, cookie, "");

            // Kept: deep (path /shop/cart), parent (/shop) and host (/), longest path first. Left
            // out: sibling (other host), suffix (its host is a plain string suffix of Shop's host
            // but not a domain of it), otherpath (path), secure (plain http) and expired.
            Assert.Equal(new[] { "deep", "parent", "host" }, Names(store.GetCookiesForUrl(Shop)));
            // Over https, the secure cookie is added after the others.
            Assert.Equal(new[] { "deep", "parent", "host", "secure" }, Names(store.GetCookiesForUrl(new Uri("https://app.example.com/shop/cart"))));
        }

        [Fact]
        public void StoreSkipsAnIdenticalCookieAndOverwritesAChangedOne()
        {
            var store = new CookieStore("Rules", true);
            int changes = 0;
            store.Changed += (sender, e) => changes++;
            CookieStore.AddResult first, same, changed;

            store.Add(Shop, new Cookie("a", "1", "/", "app.example.com"), "a=1", out first);
            // Name and domain are compared without case, so this cookie counts as the same as the
            // first and is skipped. The changed value then overwrites it. Changed fires on all
            // three adds, so changes reaches 3 even though one add was skipped.
            store.Add(Shop, new Cookie("A", "1", "/", "APP.example.com"), "A=1", out same);
            store.Add(Shop, new Cookie("a", "2", "/", "app.example.com"), "a=2", out changed);

            Assert.Equal(new[] { CookieStore.AddResult.Added, CookieStore.AddResult.Skipped, CookieStore.AddResult.Overwritten }, new[] { first, same, changed });
            Assert.Equal("2", store.GetCookiesForUrl(Shop).Single().Value);
            Assert.Equal(3, changes);
        }
    }
}
