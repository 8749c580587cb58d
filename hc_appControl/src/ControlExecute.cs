/*
 * Starts the programs described by IControl entries and waits for each one's window. It then
 * raises FoundWindowEvent and writes the window and process values into the matching AppInfoList
 * entry. Execute(List) runs the background-active controls one after another or in parallel. Each
 * Execute(IControl) picks a search function through SetHandleFindStrategy and runs it on the
 * thread pool. That function starts the program with ShellExecute and polls every SleepInLoop ms
 * until it gets a match, a cancellation or a timeout. The token source and the chosen function are
 * shared fields, so Cancel stops all running searches at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using hc_appControl.Control_WindowAndProgram;
using hc_appControl.Helper;
using hc_appControl.Interface;
using hc_appControl.Model;

namespace hc_appControl
{
    public class ControlExecute
    {
        /// <summary>
        /// Shared by every start: Cancel signals it, the search loops poll it through CancelLoop,
        /// and Execute(List) replaces it on each run.
        /// </summary>
        private CancellationTokenSource _executeSource;
        /// <summary>
        /// Set by SetHandleFindStrategy; parallel starts overwrite it, so each start reads it under
        /// the lock right after setting it.
        /// </summary>
        private Func<IControl, IProcessWindowInfo> _executeModeFunc;

        /// <summary>
        /// Milliseconds one start may search; CheckTimeout extends this when StartWaitForWindow is
        /// longer.
        /// </summary>
        public int TimeOut { get; set; } = 30000;
        public int SleepInLoop { get; set; } = 100;
        /// <summary>
        /// Forces one start at a time even when ExistDuplicate finds no overlapping controls.
        /// </summary>
        public bool LoadAppsSerial { get; set; }
        /// <summary>
        /// Handles already held by an entry here are skipped by the window search, and the entry
        /// with the same Name receives the values of a successful start.
        /// </summary>
        public List<IProcessWindowInfo> AppInfoList { get; set; }

        /// <summary>
        /// Raised before AppInfoList is updated, on the thread that continues after the await.
        /// </summary>
        public event EventHandler<IProcessWindowInfo> FoundWindowEvent;

        /// <summary>
        /// Apps started via control list 
        /// </summary>
        /// <param name="appInfoList">AppInfoList (all apps can directly be set from IProcessWindowInfo to IControl)</param>
        public ControlExecute(List<IProcessWindowInfo> appInfoList)
        {
            AppInfoList = appInfoList;
        }

        /// <summary>
        /// Returns true once all started tasks are done; their bool results are not inspected, so
        /// failures appear only in the log.
        /// </summary>
        public async Task<bool> Execute(List<IControl> controlList)
        {
            _executeSource = new CancellationTokenSource();
            var timer = Stopwatch.StartNew();
            // Serial mode runs when it is requested or when two controls could match the same new
            // window, so that only one search watches new windows at a time.
            var executeSerial = LoadAppsSerial || ControlHelper.ExistDuplicate(controlList);
            Logger.Write($"### start, apps with background active {(executeSerial ? "SERIAL" : "PARALLEL")} ###");
            var taskList = new List<Task>();
            foreach (var control in controlList)
            {
                // Controls with NoWindowControl are never started here, and of the rest only
                // ProgramStart.BackgroundActive ones get a task.
                if (control.NoWindowControl)
                {
                    continue;
                }
                if (control.ProgramStart == ProgramStart.BackgroundActive) taskList.Add(Execute(control));
                if (executeSerial && taskList.Count > 0)
                {
                    // In serial mode the task just added is awaited before the next control starts.
                    await taskList.Last();
                }
            }
            await Task.WhenAll(taskList);

            timer.Stop();
            Logger.Write($"### Start finish, apps with background active > duration {timer.ElapsedMilliseconds} ms ###");
            return true;
        }

        public void Cancel()
        {
            // Cancels the current source when one exists; each running search stops at its next
            // CancelLoop check and returns null.
            if ((AppInfoList == null || AppInfoList.Count == 0) && _executeSource == null) return;
            _executeSource?.Cancel();
        }

        public async Task<bool> Execute(IControl control)
        {
            // A direct call still gets a token source; an existing source that was already
            // cancelled makes this start fail at once.
            if (_executeSource == null) _executeSource = new CancellationTokenSource();


            var timer = Stopwatch.StartNew();
            IProcessWindowInfo executeInfo;
            try
            {
                // The token only keeps the delegate from starting; once it runs, the search
                // watches the token itself through CancelLoop.
                executeInfo = await Task.Run(
                    () =>
                    {
                        // _executeModeFunc is a field shared by all starts, so in parallel mode
                        // it is set and taken under the lock, before another start replaces it.
                        Func<IControl, IProcessWindowInfo> executeModeFunc;
                        lock (this)
                        {
                            SetHandleFindStrategy(control);
                            executeModeFunc = _executeModeFunc;
                        }
                        return executeModeFunc(control);
                    }, _executeSource.Token);
            }
            catch (Exception e)
            {
                timer.Stop();
                // Exceptions from the search end here, including TaskCanceledException and the
                // ArgumentOutOfRangeException for an unknown strategy.
                Logger.WriteError(
                    $"Execute error, name={control.Name}, duration={timer.ElapsedMilliseconds} ms, exeption={e.Message}, path={control.PathProgramViaWindow}");
                return false;
            }


            timer.Stop();
            // A null result means cancellation, a timeout or, for the Process strategy, no started
            // process.
            if (executeInfo == null)
            {
                Logger.Write(
                    $"Execute fail > name={control.Name}, duration={timer.ElapsedMilliseconds} ms, path={control.PathProgramViaWindow}");
                return false;
            }

            FoundWindowEvent?.Invoke(this, executeInfo);
            UpdateAppInfoList(executeInfo);
            Logger.Write(
                $"Execute successful > name={executeInfo.Name}, duration={timer.ElapsedMilliseconds} ms, path={executeInfo.PathProgramViaWindow}");
            return true;
        }

        /// <summary>
        /// Process polls the started process's main window handle; Handle and Title both search for
        /// newly appeared windows; any other value throws.
        /// </summary>
        public void SetHandleFindStrategy(IControl control)
        {
            switch (control.AppFoundStrategy)
            {
                case AppFoundStrategy.Process:
                    // Builds the result from the started Process, taking Name, Path and WorkingDir
                    // from the control passed to SetHandleFindStrategy.
                    _executeModeFunc = ctrl =>
                    {
                        var procExecTimer = Stopwatch.StartNew();


                        var process = ShellExecute(ctrl);
                        if (process == null) return null;

                        var executeInfo = new ProcessWindowInfo
                        {
                            Name = control.Name,
                            Path = control.Path,
                            WorkingDir = control.WorkingDir,
                            ProcessExist = true,
                            Process = process,
                            ProcessId = process.Id,
                            ProcessIdViaWindow = process.Id
                        };

                        // Each round checks for cancellation, reads MainWindowHandle, stops on a
                        // non-zero handle, checks the timeout, sleeps, then calls Refresh so that
                        // the next read is not served from the cached value.
                        while (true)
                        {
                            if (!CancelLoop(control)) return null;

                            try
                            {
                                // An exited process leaves Handle at 0, so polling goes on until
                                // timeout or cancellation.
                                if (process.HasExited) Console.WriteLine("Is Exited");
                                else
                                {
                                    executeInfo.Handle = (int) process.MainWindowHandle;
                                }
                            }
                            catch (Exception e)
                            {
                                // A failed read is logged and counts as no handle yet.
                                Logger.WriteError("Execute via Process", e);
                            }

                            if (executeInfo.Handle != 0)
                            {
                                ControlHelper.SetPropertyWindowInfo(executeInfo);
                                break;
                            }

                            if (!CheckTimeout(control, procExecTimer)) return null;

                            Thread.Sleep(SleepInLoop);
                            process.Refresh();
                        }


                        // Counts from before the program was started until the handle was read.
                        executeInfo.TimeToStart = (int) procExecTimer.ElapsedMilliseconds;
                        Logger.Write("SearchWindowAfterExecute " + control.Name + "> Add to Info List (StartWaitForWindow = 0) | gefunden nach " + procExecTimer.ElapsedMilliseconds + " ms");
                        return executeInfo;
                    };
                    break;
                case AppFoundStrategy.Handle:
                case AppFoundStrategy.Title:
                    _executeModeFunc = SearchWindowAfterExecute;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Takes a snapshot of all window handles and starts the program. Each round then looks
        /// only at handles not in handleCheckPoint and accepts those that pass ExistInAppInfoList,
        /// CheckFilter and the optional path check. With StartWaitForWindow at 0 or below it
        /// returns the first such window; otherwise it collects windows until that many ms have
        /// passed and returns the last one.
        /// </summary>
        private IProcessWindowInfo SearchWindowAfterExecute(IControl control)
        {
            // Taken before the start, so windows that already existed are never attributed to the
            // new program.
            var startupListOfHandles = WindowInfo.GetListAllWindowsHandle().ToList();
            var handleCheckPoint = new List<IntPtr>(startupListOfHandles);

            // A null process does not stop the search; the window's own process id is used
            // instead.
            var process = ShellExecute(control);

            var procExecTimer = Stopwatch.StartNew();

            var findAppList = new List<IProcessWindowInfo>();

            do
            {
                //Window handle should be not in the last list
                Thread.Sleep(SleepInLoop);
                if (!CancelLoop(control)) return null;

                // Rejected windows stay out of the checkpoint, so they are checked again in the
                // next round, for example once their title or size has been set.
                var handleForCheckPoint = WindowInfo.GetListAllWindowsHandle().Except(handleCheckPoint);
                foreach (var winHandle in handleForCheckPoint)
                {
                    // A handle owned by another entry is parked in the checkpoint so that it is
                    // not looked up again.
                    if (ExistInAppInfoList(winHandle))
                    {
                        // bereits existiert
                        handleCheckPoint.Add(winHandle);
                        continue;
                    }

                    var appInfo = ControlHelper.CreateProcessWindowInfo(winHandle);
                    // CheckFilter returns true to reject.
                    if (CheckFilter(control, appInfo)) continue;

                    ControlHelper.SetPropertiesProcessInfoViaWindow(appInfo);

                    // Only when CheckPath is set must the window's program path equal the
                    // control's.
                    if (control.CheckPath && !ControlHelper.CheckProgramPath(control, appInfo)) continue;

                    appInfo.Name = control.Name;
                    // ProcessId is the started process, which can differ from ProcessIdViaWindow
                    // when a launcher opens a window in another process; a start handed on to a
                    // running process has none, and then it is the window's.
                    appInfo.ProcessId = process?.Id ?? appInfo.ProcessIdViaWindow;
                    appInfo.ProcessExist = true;
                    appInfo.WindowExist = true;
                    appInfo.TimeToStart = (int) procExecTimer.ElapsedMilliseconds;
                    appInfo.Path = control.Path;
                    appInfo.WorkingDir = control.WorkingDir;

                    if (control.StartWaitForWindow <= 0)
                    {
                        // erste gefundene Fenster zurückgeben
                        return appInfo;
                    }

                    // In wait mode accepted handles go into the checkpoint and the base snapshot,
                    // so neither a later round nor a reset finds them again.
                    handleCheckPoint.Add(winHandle);
                    startupListOfHandles.Add(winHandle);

                    // Window are Found and waiting for increase window count
                    findAppList.Add(appInfo);
                }

                // Example: with StartWaitForWindow 2000, matches are collected until the first
                // round that ends after 2000 ms, and that round returns the newest one.
                if (control.StartWaitForWindow > 0 && procExecTimer.ElapsedMilliseconds > control.StartWaitForWindow)
                {
                    // keinen weitere Fenster innerhalb Zeitraum "WaitWindowCountIncrease" hinzugekommen
                    if (findAppList.Count > 0)
                    {
                        
                        foreach (var appInfo in findAppList)
                        {
                            Logger.Write("gefundene Titel: "+appInfo.Title+">>>"+appInfo.TimeToStart);
                        }
                        // gib das letzte IProcessWindowInfo zurück
                        Logger.Write("SearchWindowAfterExecute " + control.Name + "> Add to Info List (StartWaitForWindow = " + control.StartWaitForWindow + ") | gefundene Fenster " + (findAppList.Count) + " | gefunden nach " + procExecTimer.ElapsedMilliseconds + " ms");
                        return findAppList.Last();
                    }

                    // Reset CheckPath for new search
                    control.CheckPath = false;
                    // The CheckPath change above stays on the control after this start. Because
                    // StartWaitForWindow has already passed, the next round that accepts a window
                    // returns it.
                    handleCheckPoint = new List<IntPtr>(startupListOfHandles);
                }
            } while (CheckTimeout(control, procExecTimer));

            return null;
        }

        /// <summary>
        /// Returns true to reject a window: a title or class mismatch, a Filter regex that does not
        /// match, a size of zero or less, the title "false", or a hidden window.
        /// </summary>
        private static bool CheckFilter(IControl control, IProcessWindowInfo appInfo)
        {
            if (!ControlHelper.Exist_ClassName_Title(control, appInfo)) return true;
            if (!string.IsNullOrEmpty(control.Filter))
            {
                if (!Regex.IsMatch(appInfo.Filter, control.Filter)) return true;
            }

            if ((int) appInfo.Size.Width <= 0 || (int) appInfo.Size.Height <= 0 || appInfo.Title == "false" ||
                appInfo.IsHide) return true;
            return false;
        }

        private bool CancelLoop(IControl control)
        {
            if (!_executeSource.Token.IsCancellationRequested) return true;

            Logger.Write("SearchWindowAfterExecute " + control.Name + "> Benutzer Abbruch");
            return false;
        }

        /// <summary>
        /// Returns false once TimeOut ms have passed, unless StartWaitForWindow is at least
        /// TimeOut. Example: with TimeOut 30000 and StartWaitForWindow 45000, the search continues
        /// at 31000 ms and stops at 45001 ms.
        /// </summary>
        private bool CheckTimeout(IControl control, Stopwatch s)
        {
            if (s.ElapsedMilliseconds > TimeOut)
            {
                if ((control.StartWaitForWindow < TimeOut) || (s.ElapsedMilliseconds > control.StartWaitForWindow))
                {
                    s.Stop();
                    Logger.Write("SearchWindowAfterExecute "+control.Name+"> Timeout " + s.ElapsedMilliseconds + " > " +TimeOut);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Compares by the handle's int value; a null or empty list holds no handle.
        /// </summary>
        private bool ExistInAppInfoList(IntPtr handle)
        {
            if (AppInfoList == null || AppInfoList.Count <= 0) return false;
            lock (this)
            {
                return AppInfoList.Any(ss => ss.Handle == (int) handle);
            }
        }

        /// <summary>
        /// Copies the values into the first entry with the same Name; nothing happens when the list
        /// is null or empty.
        /// </summary>
        private void UpdateAppInfoList(IProcessWindowInfo appInfo)
        {
            if (AppInfoList == null || AppInfoList.Count <= 0) return;
            lock (this)
            {
                // update infoList IControl or from user
                var appI = AppInfoList.FirstOrDefault(ss => ss.Name == appInfo.Name);
                ControlHelper.CopyValueIWindow(appI, appInfo);
                ControlHelper.CopyValueIProcess(appI, appInfo);
            }
        }

        /// <summary>
        /// Returns the started Process, or null when Process.Start creates no new process.
        /// </summary>
        public static Process ShellExecute(IControl control)
        {
            if (control.IsUwpApp)
            {
                return Process.GetProcessById(StartUwpApp.LaunchApp(control.Path));
            }

            string workingDir = control.WorkingDir;
            // Example: with Path C:\Tools\app.exe and a missing WorkingDir, the program starts in
            // C:\Tools. GetDirectoryName returns null for a root path, and the initializer below
            // then throws.
            if (string.IsNullOrEmpty(control.WorkingDir) || !Directory.Exists(control.WorkingDir))
            {
                workingDir = Path.GetDirectoryName(control.Path);
            }

            var processStartInfo = new ProcessStartInfo(control.Path, control.Arguments)
            {
                UseShellExecute = true,
                WorkingDirectory = workingDir ?? throw new ArgumentNullException(nameof(workingDir)),
                WindowStyle = ProcessWindowStyle.Normal
            };
            
            // The window style is changed only for NoWindowControl starts; the checks run in order
            // and a later one wins, so BackgroundHide together with Minimized starts minimized.
            if (control.NoWindowControl)
            {
                if (control.BackgroundHide)
                {
                    processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                }
                if (control.WindowForegroundState == ShowFlag.Minimized)
                {
                    processStartInfo.WindowStyle = ProcessWindowStyle.Minimized;
                }
                if (control.WindowForegroundState == ShowFlag.Maximized)
                {
                    processStartInfo.WindowStyle = ProcessWindowStyle.Maximized;
                }
                if (control.WindowForegroundState == ShowFlag.Unchanged)
                {
                    processStartInfo.WindowStyle = ProcessWindowStyle.Normal;
                }
            }
            
            var proc = Process.Start(processStartInfo);
            if (proc == null) return null;

            // A Path that is not an existing file, such as a name the shell resolves, is replaced
            // with the started process's executable path, mapped from SysWOW64 to System32.
            if (!File.Exists(control.Path))
            {
                control.Path = ControlHelper.PathCorrection(ProcessInfo.GetExecutablePathViaApi(proc.Id));
            }

            ChildProcessTracker.AddProcess(proc);
            return proc;
        }
    }
}
