using System;
using System.Collections.Generic;
using System.Text;

namespace hc_appControl.Control_WindowAndProgram {
    /// <summary>Reads the top-level windows: the list in Z order, title, class and state.</summary>
    public static class WindowInfo {
        public static bool ExistWindowHandle(int handle) => handle != 0 && WinApi.IsWindow((IntPtr)handle);

        /// <summary>All top-level windows, the top of the Z order first.</summary>
        public static IEnumerable<IntPtr> GetListAllWindowsHandle() {
            var handles = new List<IntPtr>();
            WinApi.EnumWindows((hWnd, lParam) => {
                handles.Add(hWnd);
                return true;
            }, IntPtr.Zero);
            return handles;
        }

        /// <summary>Each top-level window with its place in the Z order, 0 at the top.</summary>
        public static IEnumerable<KeyValuePair<IntPtr, int>> GetListAllWindowsHandleAndZOrder() {
            var zOrder = 0;
            foreach (var handle in GetListAllWindowsHandle())
                yield return new KeyValuePair<IntPtr, int>(handle, zOrder++);
        }

        /// <summary>Whether the window does not answer a message within timeoutMs.</summary>
        public static bool IsWinHung(nint hWnd, int timeoutMs = 1000) {
            return WinApi.SendMessageTimeout(hWnd, WinApi.WM_NULL, IntPtr.Zero, IntPtr.Zero,
                WinApi.SMTO_ABORTIFHUNG, (uint)timeoutMs, out _) == IntPtr.Zero;
        }

        /// <summary>The window's text as filter, its show state, size, position and whether it is hidden.</summary>
        public static void State(IntPtr handle, out string filter, out ShowFlag showFlag, out System.Windows.Size size,
            out System.Windows.Point position, out bool isHide) {
            filter = Title(handle);
            showFlag = WinApi.IsIconic(handle) ? ShowFlag.Minimized
                : WinApi.IsZoomed(handle) ? ShowFlag.Maximized : ShowFlag.Unchanged;
            WinApi.GetWindowRect(handle, out var rect);
            size = new System.Windows.Size(Math.Max(0, rect.Right - rect.Left), Math.Max(0, rect.Bottom - rect.Top));
            position = new System.Windows.Point(rect.Left, rect.Top);
            isHide = !WinApi.IsWindowVisible(handle);
        }

        public static string Title(IntPtr handle) {
            var text = new StringBuilder(WinApi.GetWindowTextLength(handle) + 1);
            WinApi.GetWindowText(handle, text, text.Capacity);
            return text.ToString();
        }

        public static string ClassName(IntPtr handle) {
            var text = new StringBuilder(256);
            WinApi.GetClassName(handle, text, text.Capacity);
            return text.ToString();
        }
    }
}
