using System;
using System.Diagnostics.CodeAnalysis;
using com.sap.nw.nwbc.browser_com.implementation.controls;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.browser_com.api {
  /// <summary>
  ///   Interface for Browser communication class.
  /// </summary>
  public interface IBrowser {
    /// <summary>
    ///   Identifier of the process where the browser is located.
    /// </summary>
    /// <returns>Window handle of main frame.</returns>
    IntPtr MainFrameWindowHandle { get; }

    /// <summary>
    ///   Identifier to be used when sending actions to a browser process.
    /// </summary>
    /// <returns>Id string of the browser.</returns>
    string BrowserId { get; }

    /// <summary>
    /// This is the same implementation wrapper type that IBrowserService creates, disposes, hides
    /// and reparents, so this API interface depends on the implementation controls.
    /// </summary>
    BrowserWrapper BrowserWrapper { get; }

    /// <summary>
    /// Liveness is reported separately from IsReady, which has its own narrower conditions; check
    /// IsReady before relying on the loaded document.
    /// </summary>
    bool IsAlive();

    /// <summary>Used to store information if browser is ready.
    ///          Which means it has invoked the WebBrowser NavigateComplete2 event (at least he DocumentComplete)
    /// and the additional DocHandler was opened and established bwteen TIE and the frame work Browser.
    /// </summary>
    bool IsReady { get; }

    /// <summary>
    ///   Signal that the browser for this instance was created.
    /// </summary>
    event EventHandler<EventArgs> BrowserCreated;
  }
}
