using System;
using System.Windows.Forms;
using com.sap.nw.nwbc.browser_com.implementation;
using com.sap.nw.nwbc.browser_com.implementation.controls;

namespace com.sap.nw.nwbc.browser_com.api {

  /// <summary>
  ///   Services used by the browser manager to get browsers and handle their wrappers.
  /// </summary>
  public interface IBrowserService {
    /// <summary>
    /// This returns the concrete Browser class, not IBrowser, for the given main frame window.
    /// </summary>
    Browser GetNewBrowser(IntPtr hWndMainFrame);

    /// <summary>
    /// Wrappers created here are released through DisposeWrapper.
    /// </summary>
    BrowserWrapper CreateWrapper(Control parent, BrowserStyle style);

    void DisposeWrapper(BrowserWrapper wrapper);

    /// <summary>
    /// The wrapper and its window handle are passed separately.
    /// </summary>
    void HideWrapper(BrowserWrapper wrapper, IntPtr wrapperHandle);

    void ReparentWrapper(BrowserWrapper wrapper, Control parent);
  }
}
