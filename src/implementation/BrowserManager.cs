using System;
using System.Windows.Forms;
using com.sap.nw.nwbc.browser_com.api;
using com.sap.nw.nwbc.browser_com.implementation.controls;
using com.sap.nw.nwbc.pipelib.NamedPipes;
using com.sap.nw.nwbc.pipelib.NamedPipes.Utils;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.win32;

namespace com.sap.nw.nwbc.browser_com.implementation {
  /// <summary>
  ///   <para>
  ///     Manages the browsers of a browser/main process.
  ///   </para>
  ///   <para>
  ///     Initial a instance of this class is needed for const. Otherwise browsers can be created via TIE Thin Integration Extension)
  ///     caller and can not get a valid id.
  ///   </para>
  /// </summary>
  public class BrowserManager : IPipeListener, INewBrowserListener { // Caution: All messages from the window thread (remote thread) don't have a browserId. Only normal java script messages have it.

    /// <summary>
    /// One lock on _browserLists guards each lookup together with the pipe call that follows it.
    /// BrowserLists also locks each list internally.
    /// </summary>
    private readonly BrowserLists _browserLists = new BrowserLists();
    private readonly PipeManager _pipeManager;
    private          BrowserStyle _style;
    /// <summary>
    /// Static, so generated ids like "Browser #0" and "Browser #1" stay unique across all managers
    /// in this process.
    /// </summary>
    private static int _nBrowserCounter;
    private readonly IPipeListener _pipeListener;
    private readonly IBrowserService _browserService;

    public BrowserManager(IBrowserService browserService, IPipeListener pipeListener, double fontSize) {
      _browserService = browserService;
      _pipeListener = pipeListener;
      // PipeManager gets this instance twice: as the pipe listener and as the new-browser
      // listener.
      _pipeManager = new PipeManager(this, this, fontSize); // 'this' instance is also used as INewBrowserListener
    }

    /// <summary>
    ///   Create new controlled browser and start communication pipe.
    /// </summary>
    ///   <param name="parameter">Parameter used to create CreateBrowserParameter.</param>
    ///   <param name="browser">Instance of Browser<see cref="Browser" />.
    ///   <code>Browser.BrowserWrapper</code> must have valid <see cref="BrowserWrapper" /> browser wrapper
    ///   for call back handling. </param>
    ///   <param name="style">Style used to create the browser.</param>
    public void CreateBrowser(CreateBrowserParameter parameter, Browser browser, BrowserStyle style) {
      // Overwritten on every create, so the style of the most recent browser decides how
      // DestroyBrowser treats all browsers.
      _style = style;

      if ( _style == BrowserStyle.InProcess ) {
        CreateInProcBrowser(parameter, browser);
      }else {
        CreateExternalBrowser(parameter, browser);
      }
    }

    /// <summary>
    /// The browser is registered as starting before the pipe request is sent. CreateNewBrowserId or
    /// SetNewBrowserId must be able to find it by its frame window when the browser process
    /// answers.
    /// </summary>
    private void CreateExternalBrowser(CreateBrowserParameter parameter, Browser browser) {
      using ( new Footprint("BrowserManager.CreateBrowser", browser) ) {
        // In all cases call create won't be a blocking one. we get on create event via BrowserLists.OnBrowserCreated()
        _pipeManager.InitPipes();

        if ( parameter.ParentWindow != null ) {
          browser.BrowserWrapper = _browserService.CreateWrapper(parameter.ParentWindow, BrowserStyle.NewProcess);
          Log.Debug("Creating new out of process browser (parent ", parameter.ParentWindow.Handle.ToString("X"),
            " wrapper ", browser.BrowserWrapper.Handle.ToString("X"), ")");
          // The browser process is parented into the wrapper, not into the caller's window.
          parameter.ParentWindow = browser.BrowserWrapper;
        }else {
          Log.Debug("Creating new in process browser");
        }
        _browserLists.AddStartingBrowser(browser);
        _pipeManager.CreateBrowser(parameter);
      }
    }

    /// <summary>
    /// In-process browsers skip the starting list and the pipe and go straight to running. Every
    /// one gets the same fixed id, so id lookups return the first of them.
    /// </summary>
    private void CreateInProcBrowser(CreateBrowserParameter parameter, Browser browser) {
      using ( new Footprint("BrowserManager.CreateInProcBrowser", browser) ) {
        if ( parameter.ParentWindow != null ) {
          browser.BrowserWrapper = _browserService.CreateWrapper(parameter.ParentWindow, BrowserStyle.InProcess);
          browser.ProcessId = System.Diagnostics.Process.GetCurrentProcess().Id;
          browser.BrowserId = "Browser #Internal";
          Log.Debug("Creating new internal browser (parent ", parameter.ParentWindow.Handle.ToString("X"),
            " wrapper ", browser.BrowserWrapper.Handle.ToString("X"), ")");
          // OnEventBrowserCreated is not called in this case and not needed, so navigate here
          object flags = null;
          object targetFrameName = null;
          object postData = null;
          object headers = null;

          browser.BrowserWrapper.Navigate(parameter.Url, ref flags, ref targetFrameName, ref postData, ref headers);
        }else {
          Log.Debug("Creating new in process browser");
        }

        // If ParentWindow is null, BrowserId is not set here.
        _browserLists.AddRunningBrowser(browser);
        browser.OnEventBrowserCreateFinished(browser.BrowserId);
      }
    }

    public void StartHttpInterceptor() {
      using ( new Footprint("BrowserManager.StartHttpInterceptor") ) {
        _pipeManager.StartHttpInterceptor();
      }
    }

    public void StopHttpInterceptor() {
      using ( new Footprint("BrowserManager.StopHttpInterceptor") ) {
        _pipeManager.StopHttpInterceptor();
      }
    }

    /// <summary>
    /// The pipe call runs while the lock is held, so other manager calls wait for it. False means
    /// the browser is not running; the caller is expected to create a new one.
    /// </summary>
    public bool Navigate(string browserId, string url, ref object flags, ref object targetFrameName, ref object postData, ref object headers) {
      using ( new Footprint("BrowserManager.Navigate", Browser.GetTraceId(browserId), ", ", url) ) {
        Browser runningBrowser = null;
        lock (_browserLists) {
          runningBrowser = _browserLists.FindRunningBrowser(browserId);
          if ( runningBrowser != null ) {
            // The wrapper is made visible before navigating, because DestroyBrowser may have
            // hidden it.
            runningBrowser.BrowserWrapper.Visible = true;
            return _pipeManager.Navigate(browserId, url, ref flags, ref targetFrameName, ref postData, ref headers);
          }
          // Could happen when user already closed the last transaction window
          Log.Debug("Browser was already destroyed or shutdown and therefore reuse not possible => create a new browser ");
        } // Release lock
      }
      return false;
    }

    public bool Navigate2(string browserId, ref object url, ref object flags, ref object targetFrameName, ref object postData, ref object headers) {
      using ( new Footprint("BrowserManager.Navigate", Browser.GetTraceId(browserId), ", ", url) ) {
        lock (_browserLists) {
          Browser runningBrowser = _browserLists.FindRunningBrowser(browserId);
          if ( runningBrowser != null ) {
            runningBrowser.BrowserWrapper.Visible = true;
            return _pipeManager.Navigate2(browserId, ref url, ref flags, ref targetFrameName, ref postData, ref headers);
          }
        } // Release lock
      }
      return false;
    }

    public bool ExecWB(string browserId, Native.OLECMDID olecmdid, Native.OLECMDEXECOPT olecmdexecopt, ref object pvaIn, ref object pvaOut) {
      using ( new Footprint("BrowserManager.ExecWB", Browser.GetTraceId(browserId)) ) {
        lock (_browserLists) {
          Browser runningBrowser = _browserLists.FindRunningBrowser(browserId);
          if ( runningBrowser != null ) {
            return _pipeManager.ExecWB(browserId, olecmdid, olecmdexecopt, ref pvaIn, ref pvaOut);
          }
        } // Release lock
      }
      return false;
    }

    public bool GetScrollSize(string browserId, out int width, out int height) {
      using ( new Footprint("BrowserManager.GetScrollSize", Browser.GetTraceId(browserId)) ) {
        width = 0;
        height = 0;
        lock (_browserLists) {
          Browser runningBrowser = _browserLists.FindRunningBrowser(browserId);
          if ( runningBrowser != null ) {
            return _pipeManager.GetScrollSize(browserId, out width, out height);
          }
        } // Release lock
      }
      return false;
    }

    public bool GetDocumentText(string browserId, out string text) {
      using ( new Footprint("BrowserManager.GetDocumentText", Browser.GetTraceId(browserId)) ) {
        text = "";
        lock (_browserLists) {
          Browser runningBrowser = _browserLists.FindRunningBrowser(browserId);
          if ( runningBrowser != null ) {
            return _pipeManager.GetDocumentText(browserId, out text);
          }
        } // Release lock
      }
      return false;
    }

    public bool Scrollbars(string browserId, ref string scrollbars, PropertyMode mode) {
      using ( new Footprint("BrowserManager.Scrollbars", Browser.GetTraceId(browserId)) ) {
        lock (_browserLists) {
          Browser runningBrowser = _browserLists.FindRunningBrowser(browserId);
          if ( runningBrowser != null ) {
            return _pipeManager.Scrollbars(browserId, ref scrollbars, mode);
          }
        } // Release lock
      }
      return false;
    }

    public bool ExecScript(string browserId, string script) {
      using ( new Footprint("BrowserManager.ExecScript", Browser.GetTraceId(browserId), ", ", script) ) {
        lock (_browserLists) {
          Browser runningBrowser = _browserLists.FindRunningBrowser(browserId);
          if ( runningBrowser != null ) {
            return _pipeManager.ExecScript(browserId, script);
          }
        } // Release lock
      }
      return false;
    }

    public bool Stop(string browserId) {
      using ( new Footprint("BrowserManager.Stop", Browser.GetTraceId(browserId)) ) {
        lock (_browserLists) {
          Browser runningBrowser = _browserLists.FindRunningBrowser(browserId);
          if ( runningBrowser != null ) {
            return _pipeManager.Stop(browserId);
          }
        } // Release lock
      }
      return false;
    }

    public bool LocationURL(string browserId, ref string url, PropertyMode mode) {
      using ( new Footprint("BrowserManager.LocationURL", Browser.GetTraceId(browserId), ", ", url, ", ", mode.ToString()) ) {
        lock (_browserLists) {
          Browser runningBrowser = _browserLists.FindRunningBrowser(browserId);
          if ( runningBrowser != null ) {
            return _pipeManager.LocationURL(browserId, ref url, mode);
          }
        } // Release lock
      }
      return false;
    }

    public bool RegisterAsBrowser(string browserId, ref bool register, PropertyMode mode) {
      using ( new Footprint("BrowserManager.RegisterAsBrowser", Browser.GetTraceId(browserId), ", ", register, ", ", mode.ToString()) ) {
        lock (_browserLists) {
          Browser runningBrowser = _browserLists.FindRunningBrowser(browserId);
          if ( runningBrowser != null ) {
            return _pipeManager.RegisterAsBrowser(browserId, ref register, mode);
          }
        } // Release lock
      }
      return false;
    }

    public bool EnableElementEvents(string browserId, ref bool enable, PropertyMode mode) {
      using ( new Footprint("BrowserManager.EnableElementEvents", Browser.GetTraceId(browserId), ", ", enable, ", ", mode.ToString()) ) {
        lock (_browserLists) {
          Browser runningBrowser = _browserLists.FindRunningBrowser(browserId);
          if ( runningBrowser != null ) {
            return _pipeManager.EnableElementEvents(browserId, ref enable, mode);
          }
        } // Release lock
      }
      return false;
    }

    public bool IgnoreScriptErrors(string browserId, ref bool ignore, PropertyMode mode) {
      using ( new Footprint("BrowserManager.IgnoreScriptErrors", Browser.GetTraceId(browserId), ", ", ignore, ", ", mode.ToString()) ) {
        lock (_browserLists) {
          Browser runningBrowser = _browserLists.FindRunningBrowser(browserId);
          if ( runningBrowser != null ) {
            return _pipeManager.IgnoreScriptErrors(browserId, ref ignore, mode);
          }
        } // Release lock
      }
      return false;
    }

    public bool ExtraHeaders(string browserId, ref Array headers, PropertyMode mode) {
      using ( new Footprint("BrowserManager.ExtraHeaders", Browser.GetTraceId(browserId)) ) {
        lock (_browserLists) {
          Browser runningBrowser = _browserLists.FindRunningBrowser(browserId);
          if ( runningBrowser != null ) {
            return _pipeManager.ExtraHeaders(browserId, ref headers, mode);
          }
        } // Release lock
      }
      return false;
    }

    /// <summary>
    /// In process, the browser is destroyed synchronously and the wrapper is not hidden. Out of
    /// process, a running browser stays in the running list while the pipe destroys it.
    /// </summary>
    public void DestroyBrowser(string browserId) {
      using ( new Footprint("BrowserManager.DestroyBrowser", Browser.GetTraceId(browserId)) ) {
        Browser browserToDestroy = null;
        lock (_browserLists) {
          browserToDestroy = _browserLists.FindRunningBrowser(browserId);
          if ( _style == BrowserStyle.InProcess ) {
            // Directly call the callback function and destroy the browser
            if ( browserToDestroy != null ) {
              OnBrowserDestroyed(browserToDestroy);
            }
            return;
          }

          if ( browserToDestroy != null ) {
            Log.Debug("Destroying running browser process " + browserToDestroy);
            browserToDestroy.SetState(Browser.StateT.Destroying);
            _pipeManager.DestroyBrowser(browserId);
          }else {
            // Browser not created or already destroyed?
            browserToDestroy = _browserLists.FindAndRemoveStartingBrowser(browserId);
            if ( browserToDestroy != null ) {
              Log.Debug("Destroying starting browser process" + browserToDestroy);
              browserToDestroy.SetState(Browser.StateT.StartingAndSoonDestroyed);
              _browserLists.AddBrowserToDestroy(browserToDestroy);
            }
          }
        } // Release lock

        // if browserToDestroy is null could be already destroyed or not consumed yet
        if ( browserToDestroy != null && browserToDestroy.BrowserWrapper != null ) {
          _browserService.HideWrapper(browserToDestroy.BrowserWrapper, browserToDestroy.WrapperWndHandle);
        }
      }
    }

    /// <summary>
    /// The parent form is activated before the wrapper is disposed. The browser is then removed
    /// from whichever list holds its id.
    /// </summary>
    public void OnBrowserDestroyed(Browser browser) {
      // Window handle needs to be reset implicit by Pages (MobileBrowser / WebBrowserSap) because of naming clash
      if ( browser.BrowserWrapper != null && browser.BrowserWrapper.ParentForm != null ) {
        Native.SetActiveWindow(browser.BrowserWrapper.ParentForm.Handle);
      }

      if ( browser.BrowserWrapper != null ) {
        _browserService.DisposeWrapper(browser.BrowserWrapper);
      }
      _browserLists.RemoveBrowser(browser.BrowserId);
    }

    /// <summary>
    /// Only disposes the wrapper. List removal is done by BrowserLists.OnShutdown.
    /// </summary>
    public void OnBrowserShutdown(Browser browser) {
      if ( browser.BrowserWrapper != null ) {
        _browserService.DisposeWrapper(browser.BrowserWrapper);
      }
    }

    /// <summary>
    /// Browsers are notified before the pipes go down.
    /// </summary>
    public void DoShutdown(int processId, string reason) {
      // Call shutdown on browsers
      _browserLists.DoShutdown(processId, reason);

      // Let pipe manager do the other shutdown tasks
      _pipeManager.Shutdown(reason);
    }

    /// <summary>
    ///   Called from browser manager or native callers if the browser process is already terminated
    /// </summary>
    /// <param name="processId">ProcessId is used to lookup all running browsers with this PID.</param>
    /// <seealso cref="_browserLists" />
    public void OnShutdown(int processId, string reason) {
      _browserLists.OnShutdown(processId, reason);
    }

    public int ProcessId {
      // -1 stands for no pipe manager.
      get { return _pipeManager != null ? _pipeManager.ProcessId : -1; }
    }

    #region INewBrowserListener

    /// <summary>
    ///   The method is used to initial a new pipe and browser id for a newly created browser.
    ///   The method is called, when a browser from a predefund SAP-GUI Java process was used or just started.
    ///   The method is called for all browsers which are created initially for the process
    ///   and furthermore for all new created browsers (sessions after first session).
    /// </summary>
    /// <param name="hWndMainFrame">Main frame window handle of the new created browser</param>
    /// <param name="newListener">Listener of the new created browser</param>
    /// <returns>Newly generated browser id for the new created browser.</returns>
    public string CreateNewBrowserId(IntPtr hWndMainFrame, out IBrowserListener newListener) {
      // The counter advances on every call, even when a preset id is kept, so generated numbers
      // can skip.
      using ( new Footprint() ) { // only for tracing end of FCall
        Browser choosenBrowser = null;
        string browserId;
        lock (_browserLists) {

          browserId = "Browser #" + _nBrowserCounter++;
          // Check if we had an backend initiated browser through the url parameter
          // In that case this call will initialize it.
          choosenBrowser = _browserLists.FindAndRemoveStartingBrowser(hWndMainFrame) ?? _browserLists.FindAndRemoveBrowserToDestroy(hWndMainFrame);
          if ( choosenBrowser == null ) {
            Browser newBrowser = null;
            if ( _browserService != null ) {
              newBrowser = _browserService.GetNewBrowser(hWndMainFrame);
            }
            if ( newBrowser == null ) {
              newBrowser = new Browser(browserId);
            } else if ( !newBrowser.BrowserId.IsSet() ) {
              newBrowser.BrowserId = browserId;
            }
            choosenBrowser = newBrowser;
            
            Log.Debug("Unknown SAPGUI session started by backend or via /o" + newBrowser);
          }

          // Probably it was the connector which created the browser through an url parameter
          // In this case we don't store the id in TIE, so we need to take the id reported by the backend
          if ( !choosenBrowser.BrowserId.IsSet() ) {
            // Browser id was not already set, so use the generated one from the backend
            choosenBrowser.BrowserId = browserId;
          }

          // Uses the process id of this manager's pipe, not one passed in.
          choosenBrowser.ProcessId = ProcessId;
          choosenBrowser.SetManager(this);
          _browserLists.AddRunningBrowser(choosenBrowser);
        }
        newListener = choosenBrowser;
        return choosenBrowser.BrowserId;
      }
    }

    /// <summary>
    /// Same flow as CreateNewBrowserId, but the id and process id come from the caller and the
    /// counter is untouched.
    /// </summary>
    public string SetNewBrowserId(string browserId, int processId, IntPtr hWndMainFrame, out IBrowserListener newListener) {
      Browser choosenBrowser;
      using ( new Footprint() ) { // only for tracing end of FCall
        lock (_browserLists) {
          // Check if we had an backend initiated browser through the url parameter
          // In that case this call will initialize it.
          choosenBrowser = _browserLists.FindAndRemoveStartingBrowser(hWndMainFrame) ?? _browserLists.FindAndRemoveBrowserToDestroy(hWndMainFrame);
          if ( choosenBrowser == null ) {
            Browser newBrowser = null;
            if ( _browserService != null ) {
              newBrowser = _browserService.GetNewBrowser(hWndMainFrame);
            }
            if ( newBrowser == null ) {
              newBrowser = new Browser(browserId);
            } else if ( !newBrowser.BrowserId.IsSet() ) {
              newBrowser.BrowserId = browserId;
            }
            choosenBrowser = newBrowser;

            Log.Debug("Unknown SAPGUI session started by backend or via /o" + newBrowser);
          }

          // Probably it was the connector which created the browser through an url parameter
          // In this case we don't store the id in TIE, so we need to take the id reported by the backend
          if ( !choosenBrowser.BrowserId.IsSet() ) {
            // Browser id was not already set, so use the generated one from the backend
            choosenBrowser.BrowserId = browserId;
          }

          choosenBrowser.ProcessId = processId;
          choosenBrowser.SetManager(this);
          _browserLists.AddRunningBrowser(choosenBrowser);
        }
        newListener = choosenBrowser;
        return choosenBrowser.BrowserId;
      }
    }

    #endregion

    #region IPipeListener

    /// <summary>
    /// Without an outer listener, the browsers of that process are shut down here.
    /// </summary>
    void IPipeListener.OnPipesShutdown(int processId, string comment) {
      using( new Footprint() ) {
        if ( _pipeListener != null ) {
          _pipeListener.OnPipesShutdown(processId, comment);
        }else {
          // Nobody need to listen, but kill browsers ourself
          OnShutdown(processId, comment);
        }
      }
    }

    #endregion IPipeListener

  }
}
