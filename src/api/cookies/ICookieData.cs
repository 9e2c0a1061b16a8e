using System.Net;

namespace com.sap.nw.nwbc.browser_com.api.cookies {
  /// <summary>
  /// A cookie kept in a cookie store
  /// </summary>
  public interface ICookieData {
    /// <summary>
    /// The cookie
    /// </summary>
    Cookie Cookie { get; }
  }
}
