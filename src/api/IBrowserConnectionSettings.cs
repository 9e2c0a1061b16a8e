using System;

namespace com.sap.nw.nwbc.browser_com.api
{
  /// <summary>
  /// Interface for deliver additional Browser connection setting for Browser implementation. 
  /// </summary>
  public interface IBrowserConnectionSettings
  {
    /// <summary>
    /// This is the window handle the browser attaches to; the contract does not exclude
    /// IntPtr.Zero.
    /// </summary>
    IntPtr GetParentalHwnd();
    /// <summary>
    /// The contract does not say whether this may be null or empty.
    /// </summary>
    string GetDefaultUrl();
  }
}
