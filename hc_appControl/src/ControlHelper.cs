/*
 * Static helpers for ControlExecute. They start a program and decide whether two controls could
 * match the same window. They compare window titles and class names, where a trailing '*' can act
 * as a prefix pattern. They also fill IWindow and IProcess values from a window handle and its
 * process, and copy those values between objects. When a control enables neither a title nor a
 * class name, Exist_ClassName_Title accepts any window and the FoundHandle methods return
 * IntPtr.Zero.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using hc_appControl.Control_WindowAndProgram;
using hc_appControl.Interface;
using hc_appControl.Model;

namespace hc_appControl
{
    public class ControlHelper
    {
        /// <summary>
        /// Returns the process id and replaces Path in the same way as ControlExecute.ShellExecute
        /// when Path is not an existing file.
        /// </summary>
        public static int ShellExecute(IControl control)
        {
            var proc = Execute.ShellExecute(control.Path, control.Arguments, control.WorkingDir);
            if (!File.Exists(control.Path))
            {
                control.Path = PathCorrection(ProcessInfo.GetExecutablePathViaApi(proc.Id));
            }

            return proc.Id;
        }

        /// <summary>Compares the filter ProcessPath and WindowClass.</summary>

        public static bool ExistDuplicate(IEnumerable<IControl> controls)
        {
            // Each pair is compared in both orders. It counts when the two are not Equals, share a
            // program path and have matching title and class filters. Any exception, such as from
            // a null program path, is reported as a duplicate and so leads to serial mode.
            var dataList = controls.ToList();

            try
            {
                // existiert ein doppeltes eintrag ? 
                if (dataList.Any(data =>
                    dataList.Any(ctr
                        => !ctr.Equals(data)
                           && GetFilterViaProgramAndClassName(ctr).Equals(GetFilterViaProgramAndClassName(data))
                           && CompareFiltersAndConfirmMatch(GetFilterViaTitleAndClassName(ctr),
                               GetFilterViaTitleAndClassName(data))
                    ))) return true;
            }

            catch (Exception e)
            {
                Logger.WriteError(e.Message);
                return true;
            }

            return false;
        }

        /// <summary>
        /// PathProgramViaWindow if set, else Path, lowercased; null when both are missing.
        /// </summary>
        internal static string GetFilterViaProgramAndClassName(IControl ctr)
        {
            return !string.IsNullOrEmpty(ctr.PathProgramViaWindow)
                ? ctr.PathProgramViaWindow.ToLower()
                : ctr.Path?.ToLower();
        }

        /// <summary>
        /// Unset or disabled parts become '*'. Examples: title Editor with class Notepad gives
        /// EditorNotepad; title Edit* gives Edit*; no title gives * and ignores the class.
        /// </summary>
        internal static string GetFilterViaTitleAndClassName(IControl ctr)
        {
            var filter = !string.IsNullOrEmpty(ctr.Title) && ctr.IsWindowTitleEnable ? ctr.Title : "*";
            var className = !string.IsNullOrEmpty(ctr.ClassName) && ctr.IsWindowClassEnable ? ctr.ClassName : "*";

            return !filter.EndsWith("*") ? filter + className : filter;
        }

        /// <summary>
        /// Compares dataStr without trailing '*' against the same-length prefix of ctrStr. Example:
        /// EditorNotepad against Edit* compares Edit with Edit, which is true. With ctrStr * and
        /// dataStr EditorNotepad, EditorNotepad is compared with an empty string, which is false.
        /// </summary>
        internal static bool CompareFiltersAndConfirmMatch(string ctrStr, string dataStr)
        {
            // Control-Element
            var ctrl = dataStr.TrimEnd('*');

            // Vergleichswert aus min Länge von Data
            var minValue = ctrl.Length > ctrStr.Length ? ctrStr.Length : ctrl.Length;

            var ctrlMatch = ctrStr.Substring(0, minValue).TrimEnd('*');

            return ctrl.Equals(ctrlMatch);
        }

        /// <summary>
        /// Compare Control.Path, Program
        /// </summary>
        /// <param name="control">Control info</param>
        /// <param name="appInfo">for Compare</param>
        /// <returns>true = IProcessWindowInfo.PathProgram == control.AppProgram</returns>
        public static bool CheckProgramPath(IControl control, IWindow appInfo)
        {
            // The control's PathProgramViaWindow takes precedence over Path; both sides are
            // lowercased.
            if (!string.IsNullOrEmpty(control.PathProgramViaWindow))
            {
                return string.Equals(
                    appInfo.PathProgramViaWindow.ToLower(),
                    control.PathProgramViaWindow.ToLower());
            }

            return string.Equals(
                appInfo.PathProgramViaWindow.ToLower(),
                control.Path.ToLower());
        }

        /// <summary>
        /// True when no Filter is set or the window's Filter matches it as a regular expression.
        /// </summary>
        public static bool Filter(IControl control, IWindow win)
        {
            return (string.IsNullOrEmpty(control.Filter) || Regex.IsMatch(win.Filter, control.Filter));
        }

        /// <summary>
        /// True for a window with non-zero size, a title other than "false" and not hidden.
        /// </summary>
        public static bool WindowFilter(IWindow win)
        {
            return (int) win.Size.Width != 0 && (int) win.Size.Height != 0 && win.Title != "false" & !win.IsHide;
        }

        /// <summary>
        /// Create an instance ProcInfoViaWindow for property settings
        /// </summary>
        public static IProcessWindowInfo CreateProcessWindowInfo(IntPtr handle)
        {
            // Handle is set first because SetPropertyWindowInfo reads it.
            var appInfo = new ProcessWindowInfo
            {
                Handle = (int) handle,
                ProcessIdViaWindow = ProcessInfo.GetWindowProcessId(handle)
            };
            SetPropertyWindowInfo(appInfo);

            return appInfo;
        }

        /// <summary>
        /// Set properties of <see cref="IProcessWindowInfo"/> with ProcessByID
        /// </summary>
        /// <param name="program"></param>
        public static IProcessWindowInfo SetPropertiesProcessInfoViaWindow(IProcessWindowInfo program)
        {
            try
            {
                // Throws when the process has exited; the catch then returns the object with
                // whatever was set before.
                var proc = Process.GetProcessById(program.ProcessIdViaWindow);
                program.ProcessName = proc.ProcessName;
                program.SessionId = proc.SessionId;
                program.PathProgramViaWindow =
                    PathCorrection(ProcessInfo.GetExecutablePathViaApi(program.ProcessIdViaWindow));

                return program;
            }
            catch (Exception e)
            {
                Logger.WriteError("GetProcessInfo :" + e);
                return program;
            }
        }

        /// <summary>
        /// Set all Properties from <see cref="IWindow"/>
        /// </summary>
        /// <param name="window"></param>
        public static IWindow SetPropertyWindowInfo(IWindow window)
        {
            // WindowExist is set without checking the handle; the other values come from
            // WindowInfo queries on it.
            var windowHandle = (IntPtr) window.Handle;
            window.WindowExist = true;

            WindowInfo.State(windowHandle, out var filter, out var showState, out var size, out var position, out var isHide);
            window.Title = WindowInfo.Title(windowHandle);
            window.ClassName = WindowInfo.ClassName(windowHandle);
            window.Filter = filter;
            window.ShowState = showState;
            window.Size = size;
            window.Position = position;
            window.IsHide = isHide;
            window.IsHung = WindowInfo.IsWinHung(windowHandle);

            return window;
        }

        /// <summary>Prüft ob ein Eintrag im Dataliste vorhanden ist
        /// Kriterien |  Title  |  ClassName  |
        /// ----------|---------|-------------|-----------------
        /// Case (1)  | stimmt  |    stimmt   | return true (ja)
        /// Case (2)  | stimmt  | existi.nicht| return true (ja)
        /// Case (3)  | etxioert|    stimmt   | return true (ja)
        /// Case (4)  | stimmt  |    stimmt*  | return true (ja)
        /// Case (5)  |exist.nic|  exist.nic  | return false(nein)
        /// ----------|---------|-------------|-----------------
        /// control.Title.IsNullOrEmpty and window.Title.IsNullOrEmpty, then check the ClassNames.
        /// </summary>


        public static bool Exist_ClassName_Title(IControl control, IWindow appInfo)
        {
            // Only enabled criteria count, and the result is true unless a set one compares false.
            // Example: title Note* enabled and class disabled accepts a window titled Notepad and
            // rejects one titled Paint.
            string titleStr = null, classNameStr = null;
            if (control.IsWindowTitleEnable)
            {
                titleStr = control.Title;
            }

            if (control.IsWindowClassEnable)
            {
                classNameStr = control.ClassName;
            }

            if (string.IsNullOrEmpty(titleStr) && string.IsNullOrEmpty(classNameStr)) return true;

            var titleBool = CompareString(titleStr, appInfo.Title);
            var classBool = CompareString(classNameStr, appInfo.ClassName);

            if (titleBool == null && (classBool == null)) return true;
            if (titleBool == null && classBool == true) return true; // Case 2
            if (titleBool == true && classBool == null) return true; // Case 3
            if (titleBool == true && classBool == true) return true; // Case 1 or 4
            return false; // Case 5
        }

        /// <summary>
        /// Searches handleList, or all window handles when none is given, for the first match;
        /// IntPtr.Zero when no enabled criterion is set.
        /// </summary>
        public static IntPtr FoundHandleInListVia_ClassName_Title(IControl control, List<IntPtr> handleList = null)
        {
            string titleStr = null, classNameStr = null;
            if (control.IsWindowTitleEnable)
            {
                titleStr = control.Title;
            }

            if (control.IsWindowClassEnable)
            {
                classNameStr = control.ClassName;
            }
            

            if (string.IsNullOrEmpty(titleStr) && string.IsNullOrEmpty(classNameStr)) return IntPtr.Zero;
            if(handleList==null) handleList = WindowInfo.GetListAllWindowsHandle().ToList();

            return FoundHandleInListViaClassNameTitle(titleStr, classNameStr, handleList);
        }

        public static IntPtr FoundHandleInListVia_ClassName_Title(string title, string className)
        {
            if (string.IsNullOrEmpty(title)) title = null;
            if (string.IsNullOrEmpty(className)) className = null;
            if (string.IsNullOrEmpty(title) && string.IsNullOrEmpty(className)) return IntPtr.Zero;

            var winHandleList = WindowInfo.GetListAllWindowsHandle();

            return FoundHandleInListViaClassNameTitle(title, className, winHandleList);
        }

        /// <summary>
        /// Same as the previous overload, but over the given handles.
        /// </summary>
        public static IntPtr FoundHandleInListVia_ClassName_Title(string title, string className,
            IEnumerable<IntPtr> winHandleList)
        {
            if (string.IsNullOrEmpty(title)) title = null;
            if (string.IsNullOrEmpty(className)) className = null;
            if (string.IsNullOrEmpty(title) && string.IsNullOrEmpty(className)) return IntPtr.Zero;

            return FoundHandleInListViaClassNameTitle(title, className, winHandleList);
        }

        private static IntPtr FoundHandleInListViaClassNameTitle(string title, string className,
            IEnumerable<IntPtr> winHandleList)
        {
            // Returns the first handle in list order with no false result and at least one true
            // one.
            foreach (var winHandle in winHandleList)
            {
                // liefert null wenn controlStr leer ist
                var titleBool = CompareString(title, WindowInfo.Title(winHandle));
                var classBool = CompareString(className, WindowInfo.ClassName(winHandle));

                if (titleBool == null && classBool == true) return winHandle;
                if (titleBool == true && classBool == null) return winHandle;
                if (titleBool == true && classBool == true) return winHandle;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Returns null for an unset control string, false for an empty window string, and true on
        /// an exact, case-sensitive match. Otherwise a '*' acts as a prefix pattern only when its
        /// first occurrence is at index 2 or later: Note* matches Notepad, but A* matches only
        /// exactly.
        /// </summary>
        private static bool? CompareString(string controlStr, string windowStr)
        {
            if (string.IsNullOrEmpty(controlStr)) return null;
            if (string.IsNullOrEmpty(windowStr)) return false;
            if (string.Equals(controlStr, windowStr)) return true;

            if (controlStr.IndexOf("*", StringComparison.Ordinal) <= 1) return false;
            return windowStr.IndexOf(controlStr.TrimEnd('*'), StringComparison.Ordinal) == 0;
        }

        /// <summary>
        /// Example: C:\Windows\SysWOW64\notepad.exe becomes C:\Windows\System32\notepad.exe; the
        /// prefix test is ordinal, so its casing must match.
        /// </summary>
        public static string PathCorrection(string path)
        {
            var strSyswow64 = @"C:\Windows\SysWOW64\";
            if (path.IndexOf(strSyswow64, StringComparison.Ordinal) == 0)
                return @"C:\Windows\System32\" + path.Remove(0, strSyswow64.Length);
            return path;
        }

        /// <summary>
        /// With no source, the process values are reset to those of a new ProcessWindowInfo.
        /// </summary>
        public static void CopyValueIProcess(IProcess destProcInfo, IProcess sourceProcInfo = null)
        {
            if (sourceProcInfo == null) sourceProcInfo = new ProcessWindowInfo();
            destProcInfo.ProcessExist = sourceProcInfo.ProcessExist;
            destProcInfo.ProcessId = sourceProcInfo.ProcessId;
            destProcInfo.SessionId = sourceProcInfo.SessionId;
            destProcInfo.ProcessName = sourceProcInfo.ProcessName;
            destProcInfo.Path = sourceProcInfo.Path;
            destProcInfo.WorkingDir = sourceProcInfo.WorkingDir;
            destProcInfo.Arguments = sourceProcInfo.Arguments;
            
        }

        /// <summary>
        /// With no source, the values are reset from a new ProcessWindowInfo; IsHide and IsHung are
        /// left unchanged.
        /// </summary>
        public static void CopyValueIWindow(IWindow destWinInfo, IWindow sourceWinInfo = null)
        {
            if (sourceWinInfo == null) sourceWinInfo = new ProcessWindowInfo();

            destWinInfo.WindowExist = sourceWinInfo.WindowExist;
            destWinInfo.Handle = sourceWinInfo.Handle;
            destWinInfo.ClassName = sourceWinInfo.ClassName;
            destWinInfo.Title = sourceWinInfo.Title;
            destWinInfo.Position = sourceWinInfo.Position;
            destWinInfo.Size = sourceWinInfo.Size;
            destWinInfo.TimeToStart = sourceWinInfo.TimeToStart;
            destWinInfo.ZOrder = sourceWinInfo.ZOrder;
            destWinInfo.ShowState = sourceWinInfo.ShowState;
            destWinInfo.Filter = sourceWinInfo.Filter;
            destWinInfo.ProcessIdViaWindow = sourceWinInfo.ProcessIdViaWindow;
            destWinInfo.PathProgramViaWindow = sourceWinInfo.PathProgramViaWindow;
        }
    }
}
