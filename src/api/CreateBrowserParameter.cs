/*
 * Carries the parent control and start URL for BrowserManager.CreateBrowser.
 */
using System.Windows.Forms;

namespace com.sap.nw.nwbc.browser_com.api {
  public struct CreateBrowserParameter {
    public Control ParentWindow;
    public string Url;
  }
}
