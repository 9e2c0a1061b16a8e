// Stand-in for com.sap.nw.nwbc.util.win32.Native (the client's Win32 imports, which can't be had here).
// Under Mono a control's Handle is an X11 window id, so the window tree is asked from X11; the foreground and
// active window are this program's own forms.
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace com.sap.nw.nwbc.util.win32
{
    public static class Native
    {
        public enum OLECMDID
        {
            OLECMDID_REFRESH = 22,
            OLECMDID_STOP = 23,
            OLECMDID_OPTICAL_ZOOM = 63
        }

        public enum OLECMDEXECOPT
        {
            OLECMDEXECOPT_DODEFAULT = 0,
            OLECMDEXECOPT_PROMPTUSER = 1,
            OLECMDEXECOPT_DONTPROMPTUSER = 2,
            OLECMDEXECOPT_SHOWHELP = 3
        }

        private delegate int XErrorHandler(IntPtr display, IntPtr errorEvent);

        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(IntPtr name);

        [DllImport("libX11.so.6")]
        private static extern IntPtr XSetErrorHandler(XErrorHandler handler);

        [DllImport("libX11.so.6")]
        private static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent,
            out IntPtr children, out uint count);

        [DllImport("libX11.so.6")]
        private static extern int XFree(IntPtr data);

        private static readonly XErrorHandler IgnoreXError = delegate { return 0; };
        private static readonly object DisplayLock = new object();
        private static IntPtr _display;

        /// <summary>
        ///   The parent window; 0 for a top-level window or an unknown one.
        /// </summary>
        public static IntPtr GetParent(IntPtr hWnd)
        {
            lock (DisplayLock)
            {
                if (_display == IntPtr.Zero)
                {
                    XSetErrorHandler(IgnoreXError);
                    _display = XOpenDisplay(IntPtr.Zero);
                }
                IntPtr root, parent, children;
                uint count;
                if (XQueryTree(_display, hWnd, out root, out parent, out children, out count) == 0)
                    return IntPtr.Zero;
                if (children != IntPtr.Zero)
                    XFree(children);
                return parent == root ? IntPtr.Zero : parent;
            }
        }

        public static bool IsChild(IntPtr hWndParent, IntPtr hWnd)
        {
            for (IntPtr parent = GetParent(hWnd); parent != IntPtr.Zero; parent = GetParent(parent))
            {
                if (parent == hWndParent)
                    return true;
            }
            return false;
        }

        public static bool SetForegroundWindow(IntPtr hWnd)
        {
            var form = Control.FromHandle(hWnd) as Form;
            if (form == null)
                return false;
            form.Activate();
            return true;
        }

        public static IntPtr GetForegroundWindow()
        {
            Form form = Form.ActiveForm;
            return form != null ? form.Handle : IntPtr.Zero;
        }

        /// <summary>
        ///   Activates the form and returns the window that was active before.
        /// </summary>
        public static IntPtr SetActiveWindow(IntPtr hWnd)
        {
            IntPtr previous = GetForegroundWindow();
            SetForegroundWindow(hWnd);
            return previous;
        }
    }
}
