using System;
using System.IO;
using System.Linq;
using hc_appControl.Control_WindowAndProgram;
using hc_appControl.ControlMonitoring;

namespace hc_appCtrl2;

public partial class AppWindowCtrl
{
    /// <summary>Watches the folder of the program at path.</summary>
    public FolderWatcher StartMonitoring(string path) => new FolderWatcher(Path.GetDirectoryName(path)!);

    /// <summary>
    /// The given window while it is one; else the top window whose program is path (any when path
    /// is empty) and whose title and class are those given (any when empty).
    /// </summary>
    public IntPtr FindHandle(string path, string? title, string className, int winHandle, bool visibleOnly)
    {
        if (winHandle != 0 && _processInfo!.GetZOrder(winHandle) != -1)
            return (IntPtr)winHandle;

        return _processInfo!.GetWindowHandleAndZOrder(visibleOnly).OrderBy(w => w.Value).Select(w => w.Key)
            .FirstOrDefault(handle =>
                (string.IsNullOrEmpty(title) || WindowInfo.Title(handle) == title) &&
                (string.IsNullOrEmpty(className) || WindowInfo.ClassName(handle) == className) &&
                (string.IsNullOrEmpty(path) || string.Equals(path,
                    ProcessInfo.GetExecutablePathViaApi(ProcessInfo.GetWindowProcessId(handle)),
                    StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>The window and its Z order; a null Z order when it is no current window.</summary>
    public (IntPtr Handle, int? ZOrder) SearchWindow(IntPtr handle)
    {
        var zOrder = _processInfo!.GetZOrder(handle.ToInt32());
        return (handle, zOrder == -1 ? null : zOrder);
    }
}
