/*
 * Keeps track of browser objects in three lists: browsers still starting, browsers running, and
 * browsers marked for destruction. Callers can add to, look up in and remove from each list by
 * browser id. The starting and to-destroy lists can also be searched by main frame window handle.
 * Every add, search and removal locks the list it touches on that list object. A shutdown for one
 * process notifies every browser of that process in all three lists and then drops them, and while
 * it runs the add methods and RemoveBrowser do nothing.
 */
using System;
using System.Collections.Generic;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.win32;

namespace com.sap.nw.nwbc.browser_com.implementation
{
    class BrowserLists
    {
        /// <summary>
        /// Ignored while OnShutdown is running; otherwise appends under the list's lock. Nothing
        /// checks for duplicates, so adding the same browser twice stores it twice.
        /// </summary>
        internal void AddStartingBrowser(Browser browser)
        {
            if (_shuttingDown)
                return;

            Log.Debug("AddStartingBrowser: ", browser, " - #starting browsers=", _startingBrowsers.Count);
            lock (_startingBrowsers)
            {
                _startingBrowsers.Add(browser);
            }
        }

        /// <summary>
        /// Same rule as AddStartingBrowser, applied to the running list.
        /// </summary>
        internal void AddRunningBrowser(Browser browser)
        {
            if (_shuttingDown)
                return;

            Log.Debug("AddRunningBrowser: ", browser, " - #running browsers=", _runningBrowsers.Count);
            lock (_runningBrowsers)
            {
                _runningBrowsers.Add(browser);
            }
        }

        /// <summary>
        /// Same rule as AddStartingBrowser, applied to the list of browsers marked for destruction.
        /// </summary>
        internal void AddBrowserToDestroy(Browser browser)
        {
            if (_shuttingDown)
                return;

            Log.Debug("AddBrowserToDestroy: ", browser, " - #browsers to destroy= ", _browsersToDestroy.Count);
            lock (_browsersToDestroy)
            {
                _browsersToDestroy.Add(browser);
            }
        }

        /// <summary>
        /// Find* methods leave the browser in its list and FindAndRemove* methods take it out; all
        /// of them return null when no entry matches.
        /// </summary>
        internal Browser FindStartingBrowser(string browserId)
        {
            return FindAndRemoveBrowser(_startingBrowsers, browserId, false);
        }

        internal Browser FindAndRemoveStartingBrowser(string browserId)
        {
            return FindAndRemoveBrowser(_startingBrowsers, browserId, true);
        }

        /// <summary>
        /// Matches by window handle instead of id, using the parent and child window rules of the
        /// handle-based FindAndRemoveBrowser.
        /// </summary>
        internal Browser FindAndRemoveStartingBrowser(nint hwndMainFrame)
        {
            return FindAndRemoveBrowser(_startingBrowsers, hwndMainFrame, true);
        }
        internal Browser FindAndRemoveBrowserToDestroy(nint hwndMainFrame)
        {
            return FindAndRemoveBrowser(_browsersToDestroy, hwndMainFrame, true);
        }

        internal Browser FindAndRemoveBrowserToDestroy(string browserId)
        {
            return FindAndRemoveBrowser(_browsersToDestroy, browserId, true);
        }

        internal Browser FindAndRemoveRunningBrowser(string browserId)
        {
            return FindAndRemoveBrowser(_runningBrowsers, browserId, true);
        }

        internal Browser FindRunningBrowser(string browserId)
        {
            return FindAndRemoveBrowser(_runningBrowsers, browserId, false);
        }

        /// <summary>
        /// Searches the running list first, then starting, then to-destroy, and removes the browser
        /// only from the first list that holds its id. A browser present in two lists keeps its
        /// other entry. Returns null when nothing matches or while OnShutdown is running.
        /// </summary>
        internal Browser RemoveBrowser(string browserId)
        {
            if (_shuttingDown)
                return null;
            Browser removedBrowser = FindAndRemoveRunningBrowser(browserId);
            if (removedBrowser != null)
                Log.Debug("Removed running browser: ", removedBrowser, " - #running browsers=", _runningBrowsers.Count);

            if (removedBrowser == null)
            {
                removedBrowser = FindAndRemoveStartingBrowser(browserId);
                if (removedBrowser != null)
                    Log.Debug("Removed starting browser: ", removedBrowser, " - #starting browsers=", _startingBrowsers.Count);
            }

            if (removedBrowser == null)
            {
                removedBrowser = FindAndRemoveBrowserToDestroy(browserId);
                if (removedBrowser != null)
                    Log.Debug("Removed browser marked as to-destroy: ", removedBrowser, " - #browsers to destroy= ", _browsersToDestroy.Count);
            }
            return removedBrowser;
        }

        internal void DoShutdown(int processId, string reason)
        {
            OnShutdown(processId, reason);
        }

        /// <summary>
        /// Writes the list size and, if bLogItems is set, one numbered line per browser starting at
        /// #0. Nothing is written unless the trace level is at least Verbose.
        /// </summary>
        private static void LogVerbose(string title, ICollection<Browser> list, bool bLogItems)
        {
            if (LogInfrastructure.TraceLevel < TraceLevel.Verbose)
                return;
            Log.Verbose(title, list.Count);

            if (bLogItems)
            {
                int i = 0;
                foreach (var browser in list)
                {
                    Log.Verbose("\t#" + i + ": " + browser);
                    ++i;
                }
            }
        }

        /// <summary>
        /// The trace level check here skips the three calls when verbose tracing is off; each call
        /// still checks again on its own.
        /// </summary>
        private void LogVerbose(bool bLogItems)
        {
            if (LogInfrastructure.TraceLevel < TraceLevel.Verbose)
                return;
            LogVerbose("#starting browsers  : ", _startingBrowsers, bLogItems);
            LogVerbose("#browsers to destroy: ", _browsersToDestroy, bLogItems);
            LogVerbose("#running browsers   : ", _runningBrowsers, bLogItems);
        }

        /// <summary>
        /// Sets _shuttingDown for the whole run so the add methods and RemoveBrowser are ignored
        /// while lists are purged. Logs every list before and after, and handles running browsers
        /// first, then starting ones, then those marked for destruction.
        /// </summary>
        internal void OnShutdown(int processId, string reason)
        {
            using (new Footprint())
            {
                _shuttingDown = true;
                LogVerbose(true);
                OnShutdownAllBrowsers(_runningBrowsers, processId, reason);
                OnShutdownAllBrowsers(_startingBrowsers, processId, reason);
                OnShutdownAllBrowsers(_browsersToDestroy, processId, reason);
                LogVerbose(true);
                // Cleared at the end, so after one process has been shut down the lists accept
                // browsers again.
                _shuttingDown = false;
            }
        }

        /// <summary>
        /// Under the list's lock, calls OnShutdown on every browser whose ProcessId equals
        /// processId, passing that browser's own BrowserId, and then removes exactly those
        /// browsers. Browsers of other processes stay in the list, and a null list is ignored.
        /// </summary>
        private static void OnShutdownAllBrowsers(List<Browser> list, int processId, string reason)
        {
            if (list == null)
                return;
            lock (list)
            {
                foreach (var browser in list)
                {
                    if(browser.ProcessId==processId)
                        browser.OnShutdown(browser.BrowserId, reason);
                }

                // Removal happens after the loop rather than inside it, because changing a List<T>
                // while a foreach enumerates it throws.
                list.RemoveAll(browser => browser.ProcessId == processId);
            }
        }

        /// <summary>
        /// Id lookup in the to-destroy list that lets the caller choose whether the match is
        /// removed.
        /// </summary>
        Browser FindAndRemoveBrowserToDestroy(string browserId, bool bRemove)
        {
            return FindAndRemoveBrowser(_browsersToDestroy, browserId, bRemove);
        }
        /// <summary>
        /// Linear search under the list's lock for the first browser whose BrowserId equals
        /// browserId, using ordinal string equality. Later entries with the same id are left
        /// untouched.
        /// </summary>
        private static Browser FindAndRemoveBrowser(ICollection<Browser> list, string browserId, bool bRemove)
        {
            if (list == null)
                return null;
            lock (list)
            {
                foreach (var browser in list)
                {
                    if (browser.BrowserId == browserId)
                    {
                        // Removing inside the foreach works only because the method returns right
                        // away, before the enumerator advances again.
                        if (bRemove)
                            list.Remove(browser);
                        return browser;
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Finds the browser that owns a main frame window, and Native.GetParent decides which rule
        /// applies. With a nonzero parent, the window counts as being in a dialog, and the first
        /// browser for which Native.IsChild(WrapperWndHandle, hwndMainFrame) holds is chosen. With
        /// no parent, the first browser whose wrapper handle is still zero is chosen.
        /// </summary>
        private static Browser FindAndRemoveBrowser(ICollection<Browser> list, nint hwndMainFrame, bool bRemove)
        {
            if (list == null)
                return null;
            Browser foundBrowser = null;
            nint hWndDialog = Native.GetParent(hwndMainFrame);
            bool bInDialog = hWndDialog != 0;

            lock (list)
            {
                foreach (var browser in list)
                {
                    if (bInDialog)
                    {
                        // first enter this code path after the dialog was created
                        if (Native.IsChild(browser.WrapperWndHandle, hwndMainFrame) == false)
                        {
                            continue;
                        }
                        foundBrowser = browser;
                        break;
                    }
                    else
                    {
                        // SAPGUI 745 sometimes creates the InternetFrame while the browser is not yet finished
                        //            in that case, the wrapper0_wndhandle is still nint.Zero
                        // if during the nint.Zero case, there are at least 2 browsers,
                        // then I really have to differentiate .. 

                        if (browser.WrapperWndHandle != IntPtr.Zero)
                        {
                            continue;
                        }
                        // Example: for the list [A with handle 0x1234, B with handle 0, C with
                        // handle 0], A is skipped and B is picked. Because the list holds three
                        // entries, a warning is also logged; the check uses the list size, not the
                        // number of zero-handle browsers.
                        foundBrowser = browser;

                        // I saw this during load testing, means the main browser window was recreated
                        // at a time when a Dialog interaction appears to be in the flow.  Resulted in
                        // a new browser being created despite that I already have one for that InetFrame.  See SNC_ONDIALOG_PROBLEM_5
                        if (list.Count <= 1)
                        {
                            // A single entry cannot be confused with another, so no warning is
                            // written.
                            break;
                        }

                        Log.Debug("WARNING: I might have picked the wrong browser for ex-place SAPGUI window " + hwndMainFrame.ToString("X"));
                        break;
                    }
                }
            }
            // The removal takes the lock again after the search has released it, and List.Remove
            // takes out the first occurrence of the found browser.
            if (foundBrowser != null)
            {
                if (bRemove)
                    lock (list)
                        list.Remove(foundBrowser);
            }

            return foundBrowser;
        }

        /// <summary>
        /// True only between the start and the end of OnShutdown; read by the add methods and
        /// RemoveBrowser.
        /// </summary>
        private bool _shuttingDown;

        /// <summary>
        /// Each list object also serves as its own lock. This class never moves a browser from one
        /// list to another; callers do that by removing and adding.
        /// </summary>
        private readonly List<Browser> _startingBrowsers = new List<Browser>();
        private readonly List<Browser> _browsersToDestroy = new List<Browser>();
        private readonly List<Browser> _runningBrowsers = new List<Browser>();
    }

}
