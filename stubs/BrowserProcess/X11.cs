// Part of the browser process stand-in: the X11 calls that make, measure and close its frame windows.
using System;
using System.Runtime.InteropServices;

namespace com.sap.nw.nwbc.browserprocess
{
    static class X11
    {
        private delegate int XErrorHandler(IntPtr display, IntPtr errorEvent);

        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(IntPtr name);

        [DllImport("libX11.so.6")]
        private static extern IntPtr XSetErrorHandler(XErrorHandler handler);

        [DllImport("libX11.so.6")]
        private static extern IntPtr XDefaultRootWindow(IntPtr display);

        [DllImport("libX11.so.6")]
        private static extern IntPtr XCreateSimpleWindow(IntPtr display, IntPtr parent, int x, int y, uint width,
            uint height, uint borderWidth, UIntPtr border, UIntPtr background);

        [DllImport("libX11.so.6")]
        private static extern int XMapWindow(IntPtr display, IntPtr window);

        [DllImport("libX11.so.6")]
        private static extern int XDestroyWindow(IntPtr display, IntPtr window);

        [DllImport("libX11.so.6")]
        private static extern int XGetGeometry(IntPtr display, IntPtr drawable, out IntPtr root, out int x, out int y,
            out uint width, out uint height, out uint borderWidth, out uint depth);

        [DllImport("libX11.so.6")]
        private static extern int XSync(IntPtr display, bool discard);

        /// <summary>
        ///   An X error (a parent window that is already gone, say) is logged instead of ending the program.
        /// </summary>
        private static readonly XErrorHandler LogXError = delegate
        {
            Console.Error.WriteLine("BrowserProcess: X error ignored");
            return 0;
        };

        private static readonly IntPtr Display;

        static X11()
        {
            XSetErrorHandler(LogXError);
            Display = XOpenDisplay(IntPtr.Zero);
        }

        /// <summary>
        ///   A mapped window, child of the parent, or top-level for parent 0.
        /// </summary>
        public static IntPtr CreateWindow(IntPtr parent, int width, int height)
        {
            lock (LogXError)
            {
                IntPtr window = XCreateSimpleWindow(Display, parent != IntPtr.Zero ? parent : XDefaultRootWindow(Display),
                    0, 0, (uint)Math.Max(width, 1), (uint)Math.Max(height, 1), 0, UIntPtr.Zero, new UIntPtr(0xFFFFFF));
                XMapWindow(Display, window);
                XSync(Display, false);
                return window;
            }
        }

        public static void DestroyWindow(IntPtr window)
        {
            lock (LogXError)
            {
                XDestroyWindow(Display, window);
                XSync(Display, false);
            }
        }

        /// <summary>
        ///   Size of the window; of the screen for window 0.
        /// </summary>
        public static void GetSize(IntPtr window, out int width, out int height)
        {
            lock (LogXError)
            {
                IntPtr root;
                int x, y;
                uint w, h, borderWidth, depth;
                XGetGeometry(Display, window != IntPtr.Zero ? window : XDefaultRootWindow(Display), out root, out x, out y,
                    out w, out h, out borderWidth, out depth);
                width = (int)w;
                height = (int)h;
            }
        }
    }
}
