/*
 * Receives per-browser notifications; BrowserManager hands out the matched Browser as this
 * listener when it assigns a browser id, so each callback carries that id.
 */
using System;
using com.sap.nw.nwbc.pipelib.NamedPipes;
using com.sap.nw.nwbc.pipelib.NamedPipes.Utils;

namespace com.sap.nw.nwbc.browser_com.api {

  /// <summary>
  ///   Receives the events of a browser.
  /// </summary>
  public interface IBrowserListener {
    void OnEventBrowserCreated(string browserId, IBrowserEvent msg, IntPtr hWndMainFrame, HRESULT.T hr);

    /// <summary>
    /// For in-process browsers BrowserManager calls this directly after adding the browser to the
    /// running list, with no preceding OnEventBrowserCreated.
    /// </summary>
    void OnEventBrowserCreateFinished(string browserId);

    void OnEventBrowserDestroyed(string browserId, IBrowserEvent msg, HRESULT.T hr);

    void OnEventOnResponse(string browserId, IBrowserEvent msg, ref PipeAnswer answer, HRESULT.T hr);

    void OnDWebBrowserEvent2(string browserId, IBrowserEvent msg, HRESULT.T hr, ref PipeAnswer answer, ref bool bHandled);

    void OnHtmlDocumentEvents2(string browserId, IBrowserEvent msg, HRESULT.T hr, ref PipeAnswer answer, ref bool bHandled);

    void OnShutdown(string browserId, string reason);
  }
}
