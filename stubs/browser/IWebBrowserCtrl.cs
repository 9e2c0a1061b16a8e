// Stand-in for com.sap.nw.nwbc.browser.api.IWebBrowserCtrl (the client's web browser control, which can't be had
// here): browser_com only tests whether an object is one.
namespace com.sap.nw.nwbc.browser.api
{
    public interface IWebBrowserCtrl
    {
    }
}
