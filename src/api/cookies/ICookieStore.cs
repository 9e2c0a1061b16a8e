using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Security;
using com.sap.nw.nwbc.browser_com.implementation.cookies;

namespace com.sap.nw.nwbc.browser_com.api.cookies {
  /// <summary>
  /// Collection of CookieStores
  /// </summary>
  public interface ICookieStoreCollection {

    /// <summary>
    /// Stores are later found, renamed and removed through their string ID, which each ICookieStore
    /// exposes as a settable property. This contract does not say what happens when the added
    /// store's ID is null or already present in the collection.
    /// </summary>
    void AddCookieStore(ICookieStore store);

    /// <summary>
    /// Get a cookie store based on an ID
    /// </summary>
    /// <param name="id">cookie store id</param>
    /// <returns>Cookie store instance</returns>
    ICookieStore GetCookieStore(string id);

    /// <summary>
    /// Change cookie store id
    /// </summary>
    /// <param name="oldId">old cookie store ID</param>
    /// <param name="newId">new cookie store ID</param>
    /// <returns>true if something was changed, false otherwise</returns>
    bool ChangeId(string oldId, string newId);

    /// <summary>
    /// Get all cookie stores
    /// </summary>
    List<ICookieStore> Items { get; }

    /// <summary>
    /// Get the count of cookies stores
    /// </summary>
    int Count { get; }

    /// <summary>
    /// Remove a cookie store based on an id
    /// </summary>
    /// <param name="id">cookie store to be removed</param>
    /// <returns>true if something was removed, false otherwise</returns>
    bool Remove(string id);

    /// <summary>
    /// Remove all cookie stores
    /// </summary>
    /// <returns>true if something was removed, false otherwise</returns>
    bool RemoveAll();
  }

  /// <summary>
  /// internal interface of CookieStore
  /// </summary>
  public interface ICookieStoreInternal {
    /// <summary>
    /// Get a cookie store based on an ID
    /// </summary>
    /// <param name="id">cookie store id</param>
    /// <returns>Cookie store instance</returns>
    ICookieStore GetCookieStore(string id);


    /// <summary>
    /// Get cookies for a certain url
    /// </summary>
    /// <remarks>Only to be used for internal matters</remarks>
    /// <param name="uri">URL to find cookies for</param>
    /// <returns>collection of CookieData instances. Can be empty, but never null</returns>
    List<ICookieData> GetCookieDatasForUrl(Uri uri);

    /// <summary>
    /// Get all cookies
    /// </summary>
    /// <remarks>Only to be used for internal matters</remarks>
    /// <returns>all cookies</returns>
    List<ICookieData> GetAllCookies();
  }

  /// <summary>
  /// An interface used to handle all cookies in a BWE scenario
  /// </summary>
  /// <remarks>
  ///  A user of this class can store a Cookie along with the URI it was granted by or with.
  ///  This class will map, store and provide access to cookies based on URI.
  /// </remarks>
  [SuppressMessage("Microsoft.Performance", "CA1716:IdentifiersShouldNotMatchKeywords", 
    MessageId = "ToString", Justification = "Testcase asserts on deriving string")]
  [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId="object", 
    Justification="Refactturing would cause even worst design issues in the code")]
  public interface ICookieStore {
    /// <summary>
    /// Add/Set cookie
    /// </summary>
    /// <param name="uri">Uri this cookie is granted by or in context of</param>
    /// <param name="newCookie">The cookie</param>
    /// <param name="cookieHeader">The as grated cookie header as it was received. Will be used for internal comparason</param>
    void Add(Uri uri, Cookie newCookie, string cookieHeader);

    /// <summary>
    /// Get all cookies from this store for a given uri
    /// </summary>
    /// <param name="uri">The uri</param>
    /// <returns>A list of cookies. Cannot be null</returns>
    List<Cookie> GetCookiesForUrl(Uri uri);

    /// <summary>
    /// Get all cookies from this store for a given uri in a header format string
    /// </summary>
    /// <param name="uri">The uri</param>
    /// <returns>A list of cookies in a header format string</returns>
    SecureString GetCookiesForUrlAsString(Uri uri);

    /// <summary>
    /// Get all cookies from this store for a given uri in a CookieContainer class
    /// </summary>
    /// <param name="uri">The uri</param>
    /// <returns>A list of cookies in a header format string</returns>
    CookieContainer GetCookiesForUrlAsContainer(Uri uri);

    /// <summary>
    /// Get all named cookies from this store for a given uri
    /// </summary>
    /// <param name="uri">The uri</param>
    /// <param name="cookieName">The cookie name</param>
    /// <returns>A list of cookies. Cannot be null</returns>
    List<Cookie> GetNamedCookiesForUrl(Uri uri, string cookieName);

    /// <summary>
    /// Get all cookies given as prefix from this store for a given uri
    /// </summary>
    /// <param name="uri">The uri</param>
    /// <param name="cookiePrefix">The cookie prefix</param>
    /// <returns>A list of cookies. Cannot be null</returns>
    List<Cookie> GetPrefixCookiesForUrl(Uri uri, string cookiePrefix);

    /// <summary>
    /// Get or set the store ID
    /// </summary>
    string ID { get; set; }

    /// <summary>
    /// Overwrite toString to print this as a Header
    /// </summary>
    /// <returns>People should never parse this, design not set yet</returns>
    string ToString();

    /// <summary>
    /// Notification that state has change (a cookie was added / changed)
    /// </summary>
    event EventHandler Changed;
  }
}
