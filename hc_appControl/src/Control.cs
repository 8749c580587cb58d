/*
 * Starts, stops, brings to front and sends to back a configured set of external programs and their
 * windows. Start passes a list of controls to SetProgramList, which stops whatever runs and then
 * refills AppInfoList with one entry per control. That same list object is given to ControlExecute
 * and ControlMonitoring, so all three read and update the same entries. Activate finds a group's
 * windows by stored handle, then by title or class name, and restarts apps whose window is gone or
 * hung. It brings them forward on a watched thread, then pushes the other groups back and corrects
 * lost focus. IsStarting, IsStopping and IsActivating make overlapping calls return at once
 * instead of waiting.
 */
using hc_appControl.Control_WindowAndProgram;
using hc_appControl.Interface;
using hc_appControl.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace hc_appControl
{
    public class Control
    {
        public ControlExecute Execute { get; }
        public ControlWindow Window { get; }
        public ControlMonitoring Monitoring { get; }
        /// <summary>
        /// The caller's list from the last Start; it stays null until Start runs, and Activate and
        /// ActiveAppToBackground enumerate it directly, so they need a prior Start.
        /// </summary>
        public List<IControl> AppControlList { get; private set; }
        /// <summary>
        /// Only assigned in the constructor and then cleared and refilled in place, because Execute
        /// and Monitoring hold this same instance; replacing it would leave them reading a stale
        /// list.
        /// </summary>
        public List<IProcessWindowInfo> AppInfoList { get; private set; }
        /// <summary>
        /// These flags are plain booleans checked and set without locking; a second call while one
        /// is set logs and returns at once (false, or nothing for Activate) instead of queueing.
        /// </summary>
        public bool IsStarting { get; private set; }
        public bool IsStopping { get; private set; }
        public bool IsActivating { get; private set; }

        /// <summary>
        /// Raised with the activated group name once the background step of Activate has finished.
        /// </summary>
        public event EventHandler<string> ActivateAction;

        /// <summary>
        /// Carries a list of window infos for handlers.
        /// </summary>
        public class ControlEventArgs : EventArgs
        {
            public List<IProcessWindowInfo> AppInfoList { get; protected set; }
            public ControlEventArgs(List<IProcessWindowInfo> appInfoList)
            {
                AppInfoList = appInfoList;
            }
        }

        /// <summary>
        /// The same AppInfoList instance goes to both ControlExecute and ControlMonitoring, so
        /// entries they update are the ones Activate and Stop read here.
        /// </summary>
        public Control()
        {
            AppInfoList = new List<IProcessWindowInfo>();
            Execute = new ControlExecute(AppInfoList);
            Window = new ControlWindow();
            Monitoring = new ControlMonitoring(AppInfoList);
        }

        /// <summary>
        /// Returns false without doing anything when a start is already running or the list is null
        /// or empty; otherwise it returns the result of Execute.Execute.
        /// </summary>
        public async Task<bool> Start(List<IControl> appControlList)
        {
            if (IsStarting)
            {
                Logger.Write("### Start > is working not finished, wait for ready ###");
                return false;
            }

            if (appControlList == null || appControlList.Count == 0)
            {
                Logger.WriteError("### Start > ProgramList is null or Empty ###");
                return false;
            }

            // Set only after both checks pass.
            IsStarting = true;

            await SetProgramList(appControlList);

            //UWP Uri Replace Workaround => Windowssearch
            foreach (var v in appControlList.Where(ctr => ctr.IsUwpApp))
            {
                // This changes the caller's own control objects, so the changed strategy stays on
                // them for later starts.
                v.AppFoundStrategy = AppFoundStrategy.Process;
            }
            // By now AppControlList is the list just passed in; controls marked NoWindowControl
            // are left out here and started only through Activate.
            var result = await Execute.Execute(AppControlList.Where(ctrl => ctrl.NoWindowControl == false).ToList());

            IsStarting = false;
            return result;
        }
       
        private async Task SetProgramList(List<IControl> appControlList)
        {
            // A start first stops everything from the previous list; if a stop is already running,
            // Stop returns false and this continues anyway.
            await Stop();

            // The list of a previous start is emptied, unless it is the one given again.
            if (AppControlList != appControlList) AppControlList?.Clear();
            AppControlList = appControlList;

            // Cleared rather than replaced so ControlExecute and ControlMonitoring see the new
            // entries; each entry starts with only GroupName, Name and Path, with handle and
            // process data filled in later.
            AppInfoList?.Clear();
            foreach (var i in appControlList)
            {
                AppInfoList?.Add(new ProcessWindowInfo
                {
                    GroupName = i.GroupName,
                    Name = i.Name,
                    Path = i.Path
                });
            }

            Logger.Write("### SETProgramList > Erledigt ###");
        }
        
        /// <summary>
        /// Alle Programme und Fenster, die von appControl erzeugt wurden beenden
        /// </summary>
        /// <returns></returns>
        public async Task<bool> Stop()
        {
            // A second Stop while one runs returns false instead of waiting for the first to
            // finish.
            if (IsStopping)
            {
                Logger.Write("### Stop is working not finished > wait for ready ###");                
                return false;
            }
            IsStopping = true;

            var sw = Stopwatch.StartNew();
            Logger.Write("### Stop > Fenster schließen und Programme beenden ###");
            
            // Pending jobs are cancelled before windows are closed.
            Execute.Cancel();    //Alle Aufträge in den Executequeues löschen

            var task = new List<Task>();
            foreach (var windowInfo in AppInfoList)
            {
                // One task per entry; entries whose stored handle no longer names a window are
                // skipped.
                task.Add(Task.Run(() =>
                {
                    if (!WindowInfo.ExistWindowHandle(windowInfo.Handle))
                        return;
                    WindowControl.Close(windowInfo.Handle);

                    Logger.Write("Close Handel " + windowInfo.Handle + " | Fenster " + windowInfo.Title + " | Last ShowState " + windowInfo.ShowState);
                }));
            }

            // The method returns true only after every close task has finished.
            await Task.WhenAll(task);

            sw.Stop();
            Logger.Write("### Stop > Fenster und Programme beendet > Zeit " + sw.ElapsedMilliseconds + " ms ###");
            IsStopping = false;
            return true;
        }

        /// <summary>
        /// Start Background Window Monitoring
        /// </summary>
        public void StartMonitoring()
        {
            Monitoring.Start();
        }

        public void StopMonitoring()
        {
            Monitoring.Stop();
        }

        /// <summary>
        /// Setze Fenster in Vordergrund und Background Fenster in Hintergrund
        /// </summary>
        /// <param name="name"></param>
        /// <param name="activateAction"></param>
        /// <returns></returns>
        public async Task Activate(string name, Action<string, ActivateComplete> activateAction = null, bool blockBackgroundCtrl = false)
        {
            // The catch below resets IsActivating and rethrows, so a failure inside does not leave
            // later calls blocked.
            try
            {
                if (IsActivating)
                {
                    Logger.Write("Activate is working > wait for finish");
                    return;
                }
                IsActivating = true;

                //Setze Fenster in Vordergrund
                var task = new List<Task>();
                // Only controls whose GroupName equals name are brought forward; each must also
                // have an AppInfoList entry with the same Name, otherwise it is logged and
                // skipped.
                foreach (var control in AppControlList)
                {
                    if (control.GroupName == name)
                    {
                        //prüfe ob Gruppe oder App etc.
                        var winInfo = AppInfoList?.FirstOrDefault(i => i.Name == control.Name);
                        if (winInfo == null)
                        {
                            Logger.WriteError("Activate - foreground > \"" + control.Name + "\" not found in list");
                            continue;
                        }

                        if (control.NoWindowControl)
                        {
                            // Programs without window control are restarted synchronously here and
                            // not awaited with the others.
                            ExecuteNoWindowControl(winInfo, control);
                            continue;
                        }

                        task.Add(Activate(control, winInfo));
                    }
                }

                // All foreground activations of the group run at the same time and are awaited
                // together.
                await Task.WhenAll(task);

                IsActivating = false;

                // The callback can report four stages: Foreground here, then either Ready when
                // background handling is blocked, or Background and later FocusCorrection from the
                // continuation below.
                activateAction?.Invoke(name, ActivateComplete.Foreground);

                if (blockBackgroundCtrl)
                {
                    activateAction?.Invoke(name, ActivateComplete.Ready);
                    return;
                }

                //Setze Fenster in Hintergrung
                Task.WhenAll(AppControlList.Where(ctrl => ctrl.NoWindowControl == false && ctrl.GroupName != name)
                    .Select(control => new { control, winInfo = AppInfoList?.FirstOrDefault(i => i.Name == control.Name && i.WindowExist) })
                    .Where(t => t.winInfo != null)
                    .Where(t => this.Monitoring.IsMonitoring == false || (t.winInfo.ShowState != ShowFlag.Minimized && t.winInfo.IsHide == false))
                    .Select(t => Window.SetBackgroundWindow(t.control, t.winInfo))).ContinueWith(backgroundTask =>
                    {
                        //Überprüfe ob Gruppe der ersten App, mit aktuellem Gruppennamen übereinstimmt, wenn nicht AppFocus verloren
                        AppStartFocusLostCorrection(name).ContinueWith(focusTask => activateAction?.Invoke(name, ActivateComplete.FocusCorrection));
                        ActivateAction?.Invoke(this, name);
                        activateAction?.Invoke(name, ActivateComplete.Background);
                    });
            }
            catch (Exception)
            {
                IsActivating = false;
                throw;
            }
            IsActivating = false;
        }
        /// <summary>
        /// Setze Fenster in Hintergrund und Foreground Fenster in Hintergrund
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public async Task ActiveAppToBackground(string name)
        {
            //Setze Fenster in Hintergrung
            await Task.WhenAll(AppControlList.Where(ctrl => ctrl.NoWindowControl == false)
                .Select(control => new { control, winInfo = AppInfoList?.FirstOrDefault(i => i.Name == control.Name && i.WindowExist) })
                .Where(t => t.winInfo != null)
                .Where(t => Monitoring.IsMonitoring == false || (t.winInfo.ShowState != ShowFlag.Minimized && t.winInfo.IsHide == false))
                .Select(t => Window.SetBackgroundWindow(t.control, t.winInfo)));
        }

        /// <summary>
        /// If a process recorded for this entry is still running it is killed first, so every call
        /// leaves exactly one started process, and its data is written into the shared entry under
        /// the lock.
        /// </summary>
        private void ExecuteNoWindowControl(IProcessWindowInfo winInfo, IControl control)
        {
            if (winInfo.ProcessId > 0 && Process.GetProcesses().Any(ss => ss.Id == winInfo.ProcessId))
            {
                Logger.WriteError("ExecuteNoWindowControl > process kill before start");
                Process.GetProcessById(winInfo.ProcessId).Kill();
            }

            var proc = ControlExecute.ShellExecute(control);
            lock (this)
            {
                winInfo.ProcessId = proc.Id;
                winInfo.Path = control.Path;
                winInfo.ProcessExist = true;
                winInfo.ProcessName = proc.ProcessName;
                winInfo.Arguments = control.Arguments;
            }
        }
        
        /// <summary>
        /// Returns false only when the app had to be started and no entry was found afterwards;
        /// every other path returns true.
        /// </summary>
        public async Task<bool> Activate(IControl control, IProcessWindowInfo winInfo)
        {
            //HandEl exist => Alter befehl -> Prozess im Hintergrund gestartet 
            var findHandle = true;
            // One snapshot of all window handles serves both the stored-handle check and the title
            // or class name search.
            List<IntPtr> handles = WindowInfo.GetListAllWindowsHandle().ToList();
            if (!ExistHandle(winInfo, handles))
            {
                findHandle = false;
                // The stored handle is gone, so a process still known by ProcessIdViaWindow is
                // killed before a new window is looked for or started.
                if (winInfo.ProcessIdViaWindow > 0 && Process.GetProcesses().Any(ss => ss.Id == winInfo.ProcessIdViaWindow))
                {
                    Process.GetProcessById(winInfo.ProcessIdViaWindow).Kill();
                    Logger.WriteError("Activate > process kill before start");
                }

                //Über Title oder ClassName suchen
                var handle = ExistTitleOrClassName(control, handles);
                if (handle != IntPtr.Zero)      //Fenster über Title oder Classname gefunden
                {
                    // A window found by title or class name becomes the entry's new handle, so
                    // later calls find it by handle directly.
                    UpdateAppInfoList(control, winInfo, handle);
                    findHandle = true;
                }

            }
            // A known window that stays unresponsive past 5000 is closed and treated as missing,
            // which leads to a fresh start below.
            if (findHandle && WindowInfo.IsWinHung(winInfo.Handle, 5000))
            {
                Logger.WriteError("Activate > Hung > process kill");
                WindowControl.Close(winInfo.Handle);
                findHandle = false;
            }

            if (findHandle == false)
            {
                var info = await AppExecute(control);       //Window could not be found!
                // From here winInfo is the shared list entry found after the start.
                winInfo = info;
                if (winInfo == null)
                    return false;
            }

            // The lambda returns false when SetForeGroundWindow finishes in time and true when it
            // does not; only true reaches the log line below.
            if (await Task.Run(() =>    //Ein Docking ist absicht mit einem neuen Thread, da Window.SetForeGroundWindow block
            {
                var execThread = new Thread(() => Window.SetForeGroundWindow(control, winInfo.Handle));
                execThread.Start();
                // The loop runs j from 0 to 30, which is 31 checks of 100 ms each, so the
                // foreground thread gets about 3.1 seconds; the thread is not stopped when the
                // time runs out.
                for (int j = 0; j <= 30; j++)
                {
                    Thread.Sleep(100);
                    if (execThread.ThreadState == System.Threading.ThreadState.Stopped)
                        return false;
                }

                // On timeout the window is closed; the method still returns true.
                WindowControl.Close(winInfo.Handle);
                return true;
            }))
            {
                //Window has problem => kill and start again
                Thread.Sleep(100);
                Logger.Write("Set Window Error > can not Control > Kill Window an Start again " + control.Name);
            }


            return true;
        }

       private bool ExistHandle(IProcessWindowInfo winInfo, List<IntPtr> handleList)
        {
            //create stopwatch
            var timer = Stopwatch.StartNew();
            // Checks against the given snapshot instead of asking the window system again, and
            // logs how long the search took.
            if (handleList.Any(s => s == (IntPtr)winInfo.Handle))
            {
                ///stop stopwatch
                timer.Stop();
                Logger.Write("ExistWindow Handle noch vorhanden > Zeit " + timer.ElapsedMilliseconds + " ms ###");
                return true;
            }

            ///stop stopwatch
            timer.Stop();
            Logger.Write("ExistWindow Handle wurde nicht gefunden > Zeit " + timer.ElapsedMilliseconds + " ms ###");
            return false;
        }

        /// <summary>
        /// Same check, but asks WindowInfo for this one handle instead of using a snapshot.
        /// </summary>
        private bool ExistHandle(IProcessWindowInfo winInfo)
        {
            //create stopwatch
            var timer = Stopwatch.StartNew();
            if (WindowInfo.ExistWindowHandle(winInfo.Handle))
            {
                ///stop stopwatch
                timer.Stop();
                Logger.Write("### ExistWindow Handle noch vorhanden > Zeit " + timer.ElapsedMilliseconds + " ms ###");
                return true;
            }

            ///stop stopwatch
            timer.Stop();
            Logger.Write("### ExistWindow Handle wurde nicht gefunden > Zeit " + timer.ElapsedMilliseconds + " ms ###");
            return false;
        }
       
        private IntPtr ExistTitleOrClassName(IControl control, List<IntPtr> handleList)
        {
            //create stopwatch
            var timer = Stopwatch.StartNew();
            // A null list makes the method take its own fresh snapshot.
            if (handleList == null)
                handleList = WindowInfo.GetListAllWindowsHandle().ToList();

            // The search runs only when title or class name matching is switched on with text;
            // otherwise IntPtr.Zero comes back without a search.
            if (IsTitleOrClassNameEnabled(control))
            {
                var handle = ControlHelper.FoundHandleInListVia_ClassName_Title(control, handleList);
                if (handle != IntPtr.Zero)
                {
                    ///stop stopwatch
                    timer.Stop();
                    Logger.Write("### Handle wurde über Title oder ClassName gefunden > Zeit " + timer.ElapsedMilliseconds + " ms ###");
                    return handle;
                }
            }

            ///stop stopwatch
            timer.Stop();
            Logger.Write("### Handle wurde nicht gefunden > Zeit " + timer.ElapsedMilliseconds + " ms ###");
            return IntPtr.Zero;
        }

        /// <summary>
        /// Only processes started from control.Path whose main window is in handleList count,
        /// sorted newest first; with none it returns IntPtr.Zero, otherwise the newest one's main
        /// window handle. For example, with two matching processes started at 10:00 and 10:05, the
        /// one from 10:05 wins.
        /// </summary>
        public IntPtr ExistProcessMainWindow(IControl control, List<IntPtr> handleList)
        {
            var processes = ProcessInfo.GetProcessesFromProgramPath(control.Path)
                .Where(proc => handleList.Any(s => s == proc.MainWindowHandle))
                .OrderByDescending(proc => proc.StartTime)
                .ToList();
            if (processes.Count == 1)
            {
                Logger.Write("ExistProcessMainWindow > one processes found");
                return processes[0].MainWindowHandle;
            }

            if (processes.Count == 0)
            {
                Logger.Write("ExistProcessMainWindow > no processes found");
                return IntPtr.Zero;
            }

            Logger.Write("ExistProcessMainWindow > more processes found ");
            return processes[0].MainWindowHandle;
        }

        /// <summary>
        /// A fresh info is built from the found handle and given the old entry's Name and
        /// GroupName, then the copy helpers run under the lock with the existing shared entry as
        /// first argument and the fresh info as second.
        /// </summary>
        private void UpdateAppInfoList(IControl control, IProcessWindowInfo winInfo, IntPtr handle)
        {
            var info = ControlHelper.CreateProcessWindowInfo(handle);

            //Gruppenname etc. übernehmen
            info.Name = winInfo.Name;
            info.GroupName = winInfo.GroupName;

            Logger.Write("UpdateAppInfoList mit neuen Daten ###");
            lock (this)
            {
                ControlHelper.CopyValueIWindow(winInfo, info);
                ControlHelper.CopyValueIProcess(winInfo, info);
            }
        }

        /// <summary>
        /// Returns true when no entry of the group exists (after logging) or when the group's first
        /// window becomes foreground, and false on timeout.
        /// </summary>
        private async Task<bool> AppStartFocusLostCorrection(string name)
        {
            return await Task.Run(() =>
            {

                // A short pause before the first check.
                Thread.Sleep(100);
                // Only the first entry of the group is checked and focused.
                var app = AppInfoList.FirstOrDefault(ctrl => ctrl.GroupName == name);
                if (app == null)
                {
                    Logger.WriteError("AppStartFocusLostCorrection > \"" + name + "\" not found in list");
                    return true;
                }

                int counter = 0;
                while (WinApi.GetForegroundWindow() != app.Handle)    //focus lost correction
                {
                    WindowControl.AttachedThreadInputAction(() => WinApi.SetForegroundWindow(app.Handle) != 0, app.Handle);
                    Logger.Write($"AppStartFocusLostCorrection > ProcessName: {app.ProcessName} | Handle: {app.Handle}");
                    Thread.Sleep(100);
                    // The counter is tested before it is raised, so the loop allows 17 attempts;
                    // the 17th attempt is followed by its 100 ms wait and then false without a
                    // final check, about 1.8 seconds in all with the first pause.
                    if (counter++ > 15)
                    {
                        Logger.Write($"AppStartFocusLostCorrection fail > Timeout {app.ProcessName} | Handle: {app.Handle}");
                        return false;
                    }
                }
                return true;
            });
        }

        private async Task<IProcessWindowInfo> AppExecute(IControl control)
        {
            // Runs the control through ControlExecute, which writes into the shared AppInfoList,
            // so the entry found by Name afterwards is the one it updated.
            if (await Execute.Execute(control))
            {
                var info = AppInfoList?.FirstOrDefault(ss => ss.Name == control.Name);
                if (info == null)
                {
                    Logger.WriteError("ERROR nach Execute Fenster nicht gefunden > Zeit ");
                    return null;
                }

                return info;
            }
            return null;
        }

        private bool IsTitleOrClassNameEnabled(IControl control)
        {
            // These strings are used only for the log line. A flag counts only with its text set.
            string titleresult = "Titel nicht aktiviert";
            bool titleTargetFound = false;
            if (control.IsWindowTitleEnable)
            {
                titleresult = "Titel ist aktiviert";
                titleTargetFound = true;
                if (string.IsNullOrEmpty(control.Title))
                {
                    titleresult = titleresult + " aber kein Text";
                    titleTargetFound = false;
                }
            }

            string classnameresult = "ClassName nicht aktiviert";
            bool classnameTargetFound = false;
            if (control.IsWindowClassEnable)
            {
                classnameresult = "ClassName ist aktiviert";
                classnameTargetFound = true;
                if (string.IsNullOrEmpty(control.ClassName))
                {
                    classnameresult = classnameresult + " aber kein Text";
                    classnameTargetFound = false;
                }
            }

            Logger.Write(titleresult + " | " + classnameresult);
            // For example, title switched on with an empty Title and class name switched on with
            // text gives true through the class name.
            return titleTargetFound || classnameTargetFound;
        }
    }
}
