using System;
using System.Threading;

namespace hc_appControl.Control_WindowAndProgram {
    /// <summary>Shows, moves and closes top-level windows.</summary>
    public static class WindowControl {
        public static bool Close(nint hWnd) => WinApi.PostMessage(hWnd, WinApi.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);

        /// <summary>
        /// Runs the action with this thread's input attached to the window's thread, so that it may
        /// change the foreground.
        /// </summary>
        public static bool AttachedThreadInputAction(Func<bool> action, nint hWnd) {
            var windowThread = WinApi.GetWindowThreadProcessId((int)hWnd, out _);
            var thisThread = WinApi.GetCurrentThreadId();
            var attached = windowThread != thisThread && WinApi.AttachThreadInput(thisThread, windowThread, true);
            try {
                return action();
            }
            finally {
                if (attached) WinApi.AttachThreadInput(thisThread, windowThread, false);
            }
        }

        /// <summary>
        /// Hides the window, minimises or maximises it, or, for Unchanged, brings a minimised or
        /// hidden window back. True when the state alone was handled, false when the caller should
        /// still place the window.
        /// </summary>
        public static bool Restore(IntPtr hWnd, ShowFlag showFlag, bool hide) {
            if (hide) {
                WinApi.ShowWindow(hWnd, WinApi.SW_HIDE);
                return true;
            }

            switch (showFlag) {
                case ShowFlag.Minimized:
                case ShowFlag.Maximized:
                    WinApi.ShowWindow(hWnd, (int)showFlag);
                    return showFlag == ShowFlag.Minimized;
                default:
                    if (!WinApi.IsWindowVisible(hWnd)) WinApi.ShowWindow(hWnd, WinApi.SW_SHOW);
                    if (WinApi.IsIconic(hWnd)) WinApi.ShowWindow(hWnd, WinApi.SW_RESTORE);
                    Thread.Sleep(50);
                    return false;
            }
        }

        /// <summary>
        /// Sets size and position when sizeFlag says so, and puts the window on top (or top-most)
        /// when zOrder is given.
        /// </summary>
        public static bool Move(IntPtr hWnd, System.Windows.Size size, System.Windows.Point position,
            WinSizeFlag sizeFlag = WinSizeFlag.Unchanged, ZOrderFlag? zOrder = null) {
            var flags = sizeFlag == WinSizeFlag.Unchanged ? WinApi.SWP_NOSIZE | WinApi.SWP_NOMOVE : 0;
            if (zOrder == null) flags |= WinApi.SWP_NOZORDER;
            return WinApi.SetWindowPos(hWnd, zOrder == ZOrderFlag.TopMost ? WinApi.HWND_TOPMOST : WinApi.HWND_TOP,
                (int)position.X, (int)position.Y, (int)size.Width, (int)size.Height, flags);
        }
    }
}
