using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using hc_appControl.Control_WindowAndProgram;
using hc_appControl.Interface;

namespace hc_appControl
{
    /// <summary>
    /// Moves program windows to the foreground or background using the settings of an IControl.
    /// </summary>
    public class ControlWindow
    {
        /// <summary>
        /// When true, background windows are no longer restored or moved. Windows that hang or are
        /// not meant to stay in the background are still closed.
        /// </summary>
        public bool NoSetProgramBackground { get; set; }

        /// <summary>
        /// Fenster / Programm Handle in den Vordergrund holen und setze es gemäß IControl HandleSetForeGroundWindow() geht nur einsetzen wenn eine Control_AppControl.Interface_IControl gefunden wurde.
        /// </summary>
        public bool SetForeGroundWindow(IControl control, nint handle)
        {
            // Returns false without touching any window when the control or handle is missing.
            // Otherwise it always returns true, whatever the result of Move.
            if (control == null || handle == IntPtr.Zero)
                return false;

            WindowControl.AttachedThreadInputAction(() =>
            {
                // The restore is done before Move and SetForegroundWindow, so that a minimised or
                // hidden window can be brought to the front.
                _ = WindowControl.Restore(handle, control.WindowForegroundState, false);

                // ForegroundOnTop keeps the window above all windows that are not topmost.
                // Otherwise it only goes to the top of the normal Z order.
                var onTop = control.ForegroundOnTop ? ZOrderFlag.TopMost : ZOrderFlag.Top;
                var result = WindowControl.Move(
                    handle,
                    control.Size,
                    control.Position,
                    control.WinSizeAndPositionFlag,  
                    onTop);

                WinApi.SetForegroundWindow(handle);
                Logger.Write("Set Window Active > Name: " + control.Name +
                             " | Pfad: " + control.Path +
                             " | Handle: " + handle + " | Result: " + result);

                return result;

            }, handle);
            return true;
        }

        /// <summary>
        /// Fenster/Programm in den im Hintergrund verschieben (nicht der richtige Ausdruck da nur default)
        /// </summary>
        /// <param name="appInfoList">aktiverende fenster</param>
        public bool SetBackgroundWindow(List<IControl> appControlList,
            List<IProcessWindowInfo> appInfoList, List<string> noControlList)
        {
            // The return value is always true. The outcome for each window is only logged.
            foreach (var aControl in appControlList)
            {
                // Controls whose GroupName is in noControlList are skipped completely, and their
                // windows are not changed.
                if (noControlList.Any(ss => ss == aControl.GroupName))
                {
                    // do nothing, do not change this window
                    continue;
                }
                
                var winInfo = appInfoList.FirstOrDefault(ss => ss.Name == aControl.Name && ss.WindowExist);
                if (winInfo == null)
                    continue;
                // Waits up to 5000 ms for a response, so this loop can block for several seconds
                // for each window that hangs.
                var isHung = WindowInfo.IsWinHung((IntPtr)winInfo.Handle, 5000);
                // The non-short-circuit | evaluates both sides. The window is closed if it must
                // not stay in the background or if it does not respond.
                if (!aControl.ProgramBackgroundAktive | isHung)
                {
                    // Alte Instanzen kann es hier eigentlich nicht mehr geben da die fenster direkt nach der Selektion geschlossen wurden.
                    
                    WindowControl.Close((IntPtr)winInfo.Handle);
                    var hungInfo = "";
                    var backgroundInfo = "";
                    if (isHung)
                        hungInfo = " Fenster reagiert nicht (isHung) ";

                    if (!aControl.ProgramBackgroundAktive)
                        backgroundInfo = " nicht im Hintergrund Aktive ";

                    Logger.Write("Close" + hungInfo + backgroundInfo + " > Name: " + aControl.Name +
                                 " | Pfad: " + aControl.Path + " | Handle: " + winInfo.Handle);

                }
                else if (!NoSetProgramBackground)
                {
                    WindowControl.AttachedThreadInputAction(() =>
                    {
                        // maximiertes, minizuertes und verstecktes Fenster werden wiederhergestllt - ohne SetWindow
                        // folder Code wird unebdingt benötigt da WinApi.SetForegroundWindow sonst keinen erfolg hat.
                        if (WindowControl.Restore((IntPtr)winInfo.Handle, aControl.WindowBackgroundState,
                                aControl.BackgroundHide))
                        {
                            Logger.Write(
                                "Set Window InActive without Move (min or unchanged) > Name: " + aControl.Name +
                                " | Pfad: " + aControl.Path + " | Handle: " + winInfo.Handle);
                            return true;
                        }

                        //nur wenn es im backgournd keine änderung ist werden size und position neu gesetzt.
                        Logger.Write("Set Window InActive > Name: " + aControl.Name + " | Pfad: " +
                                     aControl.Path +
                                     " | Handle: " + winInfo.Handle);
                        return WindowControl.Move((IntPtr)winInfo.Handle, aControl.Size, aControl.Position);
                    }, (IntPtr)winInfo.Handle);
                }
            }

            return true;
        }

        /// <summary>
        /// Fenster/Programm in den im Hintergrund verschieben/ malen (nicht der richtige Ausdruck da nur default)
        /// </summary>
        public async Task<bool> SetBackgroundWindow(IControl appControl, IProcessWindowInfo winInfo)
        {

            var isHung = WindowInfo.IsWinHung((IntPtr)winInfo.Handle, 5000);
            // Same rule as in the list overload: a window that does not respond, or one that is
            // not allowed in the background, is closed and false is returned.
            if (!appControl.ProgramBackgroundAktive | isHung)
            {

                // Alte Instanzen kann es hier eigentlich nicht mehr geben da die fenster direkt nach der Selektion geschlossen wurden.
                WindowControl.Close((IntPtr)winInfo.Handle);
                var hungInfo = "";
                var backgroundInfo = "";
                if (isHung)
                    hungInfo = " Fenster reagiert nicht (isHung) ";

                if (!appControl.ProgramBackgroundAktive)
                    backgroundInfo = " nicht im Hintergrund Aktive ";

                Logger.Write("Close" + hungInfo + backgroundInfo + " > Name: " + appControl.Name +
                             " | Pfad: " + appControl.Path + " | Handle: " + winInfo.Handle);
                return false;

            }

            if (NoSetProgramBackground)
                return false;

            await Task.Run(() =>
            {

                // The restore runs on its own thread, so that a window that blocks can be detected
                // by a timeout instead of stopping the caller.
                var thr = new  Thread(() =>
                {
                    WindowControl.AttachedThreadInputAction(() =>
                    {
                        // maximiertes, minizuertes und verstecktes Fenster werden wiederhergestllt - ohne SetWindow
                        // folder Code wird unebdingt benötigt da WinApi.SetForegroundWindow sonst keinen erfolg hat.
                        if (WindowControl.Restore((IntPtr)winInfo.Handle, appControl.WindowBackgroundState,
                                appControl.BackgroundHide))
                        {
                            Logger.Write(
                                "Set Window InActive without Move (min or unchanged) > Name: " + appControl.Name +
                                " | Pfad: " + appControl.Path + " | Handle: " + winInfo.Handle);
                            return true;
                        }

                        //nur wenn es im backgournd keine änderung ist werden size und position neu gesetzt.
                        Logger.Write("Set Window InActive > Name: " + appControl.Name + " | Pfad: " +
                                     appControl.Path +
                                     " | Handle: " + winInfo.Handle);
                        return WindowControl.Move((IntPtr)winInfo.Handle, appControl.Size, appControl.Position);
                    }, (IntPtr)winInfo.Handle);
                });

                thr.IsBackground = true; // a window that never answers keeps no process from ending
                thr.Start();
                var ix = 0;
                // Checks every 100 ms, 31 times, so about 3.1 seconds pass before the window is
                // treated as dead.
                do
                {
                    Thread.Sleep(100);
                    if (thr.ThreadState == System.Threading.ThreadState.Stopped)
                    {
                        // alles ok 
                        return false;
                    }

                    ix++;
                } while (ix != 31);

                // Wenn das Fenster nach 3 Sec nicht verschwunden ist wird es für Tot gehalten
                // und geschlossen.
                WindowControl.Close((IntPtr)winInfo.Handle);
                return true;
            });

            // Returns true whether the helper thread finished or the window was closed. The value
            // returned inside Task.Run is not used.
            return true;
        }
    }
}
