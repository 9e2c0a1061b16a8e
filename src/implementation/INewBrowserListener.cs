/*
 * Lets the pipe layer get a browser id and a listener for a new browser main frame; BrowserManager
 * implements it and passes itself to PipeManager.
 */
using System;
using com.sap.nw.nwbc.browser_com.api;
using com.sap.nw.nwbc.pipelib.NamedPipes;
using com.sap.nw.nwbc.pipelib.NamedPipes.Utils;

namespace com.sap.nw.nwbc.browser_com.implementation {

  public interface INewBrowserListener {
    string CreateNewBrowserId(IntPtr hWndMainFrame, out IBrowserListener newListener);
    string SetNewBrowserId(string browserId, int processId, IntPtr hWndMainFrame, out IBrowserListener newListener);
  }
}
