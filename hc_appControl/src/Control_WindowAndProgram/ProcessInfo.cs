/*
 * Maps between windows, processes and program paths through the Win32 calls in WinApi.
 * GetExecutablePathViaApi returns an empty string whenever a process cannot be opened or queried.
 * The path searches compare that string for every running process, so processes it cannot read
 * never match a real path. The instance methods build on the static ones: a window handle gives
 * its owning process, a program path gives its processes sorted by start time, and a window gives
 * its rectangle and its Z order from WindowInfo.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace hc_appControl.Control_WindowAndProgram {
    public class ProcessInfo {
        public static int GetWindowProcessId(IntPtr handle) {
            WinApi.GetWindowThreadProcessId((int) handle, out var processId);
            return processId;
        }

        public static List<int> GetProcessIdFromProgramPath(string path) {
            var processes = Process.GetProcesses();
            var result = new List<int>();
            foreach (var process in processes) {
                // Neither side goes through ControlHelper.PathCorrection here, so the caller's
                // path must match the API's spelling exactly.
                if (GetExecutablePathViaApi(process.Id) == path) {
                    result.Add(process.Id);
                }
            }

            return result;
        }

        public static List<Process> GetProcessesFromProgramPath(string path) {
            var processes = Process.GetProcesses();
            var result = new List<Process>();
            foreach (var process in processes) {
                // Only the API path is corrected here, so callers must pass an already corrected
                // path, as FindProcessWithPath does.
                if (ControlHelper.PathCorrection(GetExecutablePathViaApi(process.Id)) == path) {
                    result.Add(process);
                }
            }

            return result;
        }

        public static string GetExecutablePathViaApi(int pid) {
            // The API reads size as the buffer length in characters, so paths longer than 1024
            // characters are not returned and the result is an empty string.
            var sb = new StringBuilder(1024);
            var hprocess = WinApi.OpenProcess(WinApi.ProcessAccessFlags.QueryLimitedInformation, false, pid);

            if (hprocess != IntPtr.Zero) {
                try {
                    var size = sb.Capacity;
                    if (WinApi.QueryFullProcessImageName(hprocess, 0, sb, ref size)) {
                        return sb.ToString();
                    }
                }
                finally {
                    // The handle is closed whether or not the query succeeds.
                    WinApi.CloseHandle(hprocess);
                }
            }

            return string.Empty;
        }

        public static string GetExecutablePath(int processId) {
            try {
                // Any exception, such as a process that has exited or one whose modules cannot be
                // read, is written to the console and becomes an empty string.
                return Process.GetProcessById(processId).Modules[0].FileName;
            }
            catch (Exception e) {
                Console.WriteLine(e);
                return string.Empty;
            }
        }

        public static int GetParentProcessId(int processId) {
            var handle = WinApi.OpenProcess(WinApi.ProcessAccessFlags.QueryLimitedInformation, false, processId);
            var pbi = new WinApi.PROCESS_BASIC_INFORMATION();
            try {
                // Information class 0 asks for PROCESS_BASIC_INFORMATION. The status is not
                // checked, so if OpenProcess or this call fails, pbi keeps its zeroed fields and
                // the method returns 0.
                WinApi.NtQueryInformationProcess(handle, 0, ref pbi, (uint) Marshal.SizeOf(pbi), out var returnLength);
            }
            finally {
                WinApi.CloseHandle(handle);
            }

            return (int) pbi.InheritedFromUniqueProcessId;
        }

        /// <summary>The process that owns the window; null when the handle is no window.</summary>
        public Process FindProcessWithWindowHandle(int handle, out int processId) {
            WinApi.GetWindowThreadProcessId(handle, out processId);
            try {
                // GetProcessById throws ArgumentException when the process has exited since the
                // window was queried.
                return processId == 0 ? null : Process.GetProcessById(processId);
            }
            catch (ArgumentException) {
                return null;
            }
        }

        /// <summary>
        /// The processes running the program at path, newest first. With onlyIfSingle a process is
        /// returned only when it is the one such process; without, the newest.
        /// </summary>
        public Process FindProcessWithPath(string path, out List<Process> processes, bool onlyIfSingle) {
            processes = GetProcessesFromProgramPath(ControlHelper.PathCorrection(path ?? ""))
                .OrderByDescending(p => p.StartTime).ToList();
            // With three matching processes, onlyIfSingle true gives null and onlyIfSingle false
            // gives the one started last.
            return onlyIfSingle ? (processes.Count == 1 ? processes[0] : null) : processes.FirstOrDefault();
        }

        /// <summary>The window's process, program and rectangle; pid stays 0 when it is no window.</summary>
        public void GetWindowInfo(IntPtr handle, out IntPtr pid, out string path, out int top, out int left,
                                  out int height, out int width) {
            pid = IntPtr.Zero;
            path = string.Empty;
            top = left = height = width = 0;
            // GetWindowRect gives screen coordinates. For example, Left 100 and Right 900 give a
            // width of 800.
            if (!WinApi.IsWindow(handle) || !WinApi.GetWindowRect(handle, out var rect)) return;
            pid = (IntPtr) GetWindowProcessId(handle);
            path = GetExecutablePathViaApi(pid.ToInt32());
            top = rect.Top;
            left = rect.Left;
            height = rect.Bottom - rect.Top;
            width = rect.Right - rect.Left;
        }

        /// <summary>Each top-level window with its place in the Z order, 0 at the top; visibleOnly leaves out hidden ones.</summary>
        public Dictionary<IntPtr, int> GetWindowHandleAndZOrder(bool visibleOnly) {
            return WindowInfo.GetListAllWindowsHandleAndZOrder().Where(w => !visibleOnly || WinApi.IsWindowVisible(w.Key))
                .ToDictionary(w => w.Key, w => w.Value);
        }

        /// <summary>The window's place in the Z order; -1 when it is no current window.</summary>
        public int GetZOrder(int handle) {
            // Each call enumerates all windows again.
            return GetWindowHandleAndZOrder(false).TryGetValue((IntPtr) handle, out var zOrder) ? zOrder : -1;
        }
    }
}
